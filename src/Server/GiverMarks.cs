/*
 * Works out which marker each giver shows one player and packages the result. Compute reads the
 * player's active, undelivered, available and chained quests against the catalog, gives each giver
 * one kind by fixed priority, attaches its stored pin and sorts by id. Cap trims an oversized list
 * to the givers nearest the player. MarkTable turns a list into a signature string, so an
 * unchanged set can be spotted by plain string comparison.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server;

/// <summary>
/// One giver's mark. ZdoUser and ZdoId enter the signature only when HasZdo is set.
/// </summary>
internal sealed class MarkEntry
{
    internal string Id = "";
    internal byte Kind;
    internal bool HasZdo;
    internal long ZdoUser;
    internal uint ZdoId;
}

// The full set of marks a player earns now, and a signature so the server
// knows whether the set changed.
internal sealed class MarkTable
{
    internal readonly List<MarkEntry> Entries;
    internal readonly string Signature;

    internal MarkTable(List<MarkEntry> entries)
    {
        Entries = entries ?? new List<MarkEntry>();
        // The signature is taken once here, so it reflects the entries as they stood at
        // construction.
        Signature = SignatureOf(Entries);
    }

    // What "this player earns nothing right now" looks like.
    internal static readonly MarkTable Empty = new MarkTable(new List<MarkEntry>());
    /// <summary>
    /// Both this and Empty.Signature sign an empty list, so comparing against either spots a player
    /// with no marks.
    /// </summary>
    internal static readonly string EmptySignature = SignatureOf(new List<MarkEntry>());

    internal static string SignatureOf(List<MarkEntry> entries)
    {
        var sb = new StringBuilder(entries.Count * 24);
        foreach (var e in entries)
        {
            // Each entry becomes one line. For example, id "smith" with kind 2, pinned at user 7
            // and id 42, gives "smith|2|7/42" plus a newline; without a pin it gives "smith|2".
            sb.Append(e.Id).Append('|').Append((int)e.Kind);
            if (e.HasZdo) sb.Append('|').Append(e.ZdoUser).Append('/').Append(e.ZdoId);
            sb.Append('\n');
        }
        return sb.ToString();
    }
}

// Computing a player's marks. Pure over its inputs, so the logic is
// testable with strings.
internal static class GiverMarks
{
    internal const int MaxEntries = 1024;

    // The marks themselves, one per distinct giver id, priority Ready > Talk >
    // Offer > Progress. Availability goes through Eligibility.Check.
    internal static List<MarkEntry> Compute(Catalog catalog, CharacterRecord c, IEnumerable<NpcInfo> npcs,
        IFacts facts, DateTime now, QuestStore store)
    {
        var result = new List<MarkEntry>();
        if (catalog == null || c == null || npcs == null) return result;

        var ready = new List<QuestDef>();
        var progress = new List<QuestDef>();
        var todeliver = new List<ObjectiveDef>();
        // Deliver objectives are gathered from every enabled active quest, ready or not, as long
        // as the objective is not yet met.
        foreach (var kv in c.Active)
        {
            var def = catalog.Find(kv.Value.Id);
            if (def == null || !def.Enabled) continue;
            if (kv.Value.Ready) ready.Add(def); else progress.Add(def);
            foreach (var o in def.Objectives)
                if (o.Kind == ObjectiveKind.Deliver && !Progress.IsMet(o, kv.Value))
                    todeliver.Add(o);
        }
        var available = new List<QuestDef>();
        foreach (var def in catalog.Quests)
        {
            if (!def.Enabled || catalog.Find(def.Id) != def) continue; // first enabled wins
            // Only quests the player could start right now count toward Offer marks.
            if (Eligibility.Check(catalog, def, c, facts, now).State == OfferState.Offer)
                available.Add(def);
        }
        // Chain offers waiting at a named giver whose quest is available.
        var chained = new List<ChainOffer>();
        foreach (var off in c.ChainOffers)
        {
            var def = catalog.Find(off.QuestId);
            // A chain offer with no named giver could match no npc, so it is skipped before the
            // eligibility check.
            if (def == null || !def.Enabled || string.IsNullOrEmpty(off.AtGiver)) continue;
            if (Eligibility.Check(catalog, def, c, facts, now).State == OfferState.Offer)
                chained.Add(off);
        }

        // Ids are deduplicated case-insensitively, so "Smith" and "smith" yield one mark, taken
        // from whichever npc comes first; ids over 240 characters are dropped.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var npc in npcs)
        {
            if (npc == null || string.IsNullOrEmpty(npc.Id) || npc.Id.Length > 240) continue;
            if (!seen.Add(npc.Id)) continue;
            // The first matching tier settles the kind: a ready turn-in beats an open delivery,
            // which beats a new or chained offer, which beats an in-progress quest this giver
            // gives or takes. An npc that offers one quest and takes in a ready one therefore
            // shows Ready.
            byte kind = GiverKind.None;
            foreach (var q in ready)
                if (catalog.TakesInAt(q, npc)) { kind = GiverKind.Ready; break; }
            if (kind == GiverKind.None)
                foreach (var o in todeliver)
                    if (catalog.TargetMatches(o.Target, npc)) { kind = GiverKind.Talk; break; }
            if (kind == GiverKind.None)
                foreach (var d in available)
                    if (catalog.OffersFrom(d, npc)) { kind = GiverKind.Offer; break; }
            if (kind == GiverKind.None)
                foreach (var co in chained)
                    if (catalog.NpcMatchesAny(npc, new[] { co.AtGiver })) { kind = GiverKind.Offer; break; }
            if (kind == GiverKind.None)
                foreach (var q in progress)
                    if (catalog.OffersFrom(q, npc) || catalog.TakesInAt(q, npc)) { kind = GiverKind.Progress; break; }
            // A giver with nothing relevant gets no entry at all, rather than a None entry.
            if (kind == GiverKind.None) continue;
            var entry = new MarkEntry { Id = npc.Id, Kind = kind };
            BoundGiver bound;
            if (store != null && store.BoundGivers.TryGetValue(npc.Id, out bound))
            {
                // Only a real pin is offered to the client.
                if (bound.ZdoUser != 0 || bound.ZdoId != 0) { entry.HasZdo = true; entry.ZdoUser = bound.ZdoUser; entry.ZdoId = bound.ZdoId; }
            }
            result.Add(entry);
        }
        // Deterministic order so the signature is stable across recomputes.
        result.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
        return result;
    }

    // Keeps only the [MaxEntries] marks nearest the player; marks with no
    // known place sort last. The result is ordered by id.
    internal static List<MarkEntry> Cap(List<MarkEntry> list, Func<string, Position?> placeOf, Position? player)
    {
        // A list of 1024 or fewer comes back as the same instance, not a copy, in its incoming
        // order.
        if (list.Count <= MaxEntries) return list;
        var keyed = new List<KeyValuePair<float, MarkEntry>>(list.Count);
        foreach (var m in list)
        {
            // float.MaxValue sorts entries after every real distance when the player or the giver
            // has no place. Ties, including all such entries, fall back to ordinal id order, so
            // the cut is deterministic.
            float key = float.MaxValue;
            var place = player != null && placeOf != null ? placeOf(m.Id) : null;
            if (place != null)
            {
                float dx = place.Value.X - player.Value.X, dz = place.Value.Z - player.Value.Z;
                // Squared horizontal distance is enough to order the entries; y is ignored.
                key = dx * dx + dz * dz;
            }
            keyed.Add(new KeyValuePair<float, MarkEntry>(key, m));
        }
        keyed.Sort((a, b) =>
        {
            if (a.Key == b.Key) return string.CompareOrdinal(a.Value.Id, b.Value.Id);
            return a.Key.CompareTo(b.Key);
        });
        var result = new List<MarkEntry>(MaxEntries);
        // Only the first 1024 entries after sorting survive, and the rest are dropped.
        for (int i = 0; i < MaxEntries; i++) result.Add(keyed[i].Value);
        result.Sort((x, y) => string.CompareOrdinal(x.Id, y.Id));
        return result;
    }
}
