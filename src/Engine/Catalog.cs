/*
 * Stores quests and giver groups, each both in a list in load order and in an ordinal,
 * case-sensitive dictionary by id. It answers which groups, quests and talk targets match a given
 * NPC. Adding and replacing always write to both collections together so lookups and iteration
 * stay in step. Matching resolves a group id through FindGiver and then GiverDef.Matches, and ids
 * with no loaded group are skipped. Label helpers turn group ids into display text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuestMod.Quests.Engine
{
    // The loaded catalog: quests and giver groups by id, in load order.
    internal sealed class Catalog
    {
        internal static readonly Catalog Empty = new Catalog();

        /// <summary>
        /// Ids are compared ordinally with case, so "Smith" and "smith" are different quests,
        /// whereas NPC ids elsewhere match ignoring case.
        /// </summary>
        readonly Dictionary<string, QuestDef> _quests = new Dictionary<string, QuestDef>(StringComparer.Ordinal);
        readonly Dictionary<string, GiverDef> _givers = new Dictionary<string, GiverDef>(StringComparer.Ordinal);
        /// <summary>
        /// Holds the same objects as the dictionaries, in the order first added; a replacement
        /// takes over the old entry's slot.
        /// </summary>
        internal readonly List<QuestDef> Quests = new List<QuestDef>();
        internal readonly List<GiverDef> Givers = new List<GiverDef>();
        internal DiagnosticList Diagnostics = new DiagnosticList();
        internal string Revision = "";
        internal int SyntaxErrors;

        /// <summary>
        /// Recounted by a full scan on every read.
        /// </summary>
        internal int EnabledCount { get { int n = 0; foreach (var q in Quests) if (q.Enabled) n++; return n; } }

        // Enabled quests counted by credit, sorted case-insensitively.
        internal string CreditSummary()
        {
            // Credits that differ only in case share one count, so enabled credits alpha, ALPHA
            // and beta give two entries with counts 2 and 1, sorted alphabetically and joined with
            // ", ".
            var counts = new SortedDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var q in Quests)
            {
                if (!q.Enabled || string.IsNullOrEmpty(q.Credit)) continue;
                // For a credit not seen yet, TryGetValue leaves n at 0, so the first quest stores
                // 1.
                counts.TryGetValue(q.Credit, out int n);
                counts[q.Credit] = n + 1;
            }
            var parts = new List<string>();
            foreach (var kv in counts) parts.Add(kv.Key + " x" + kv.Value.ToString(CultureInfo.InvariantCulture));
            return string.Join(", ", parts);
        }

        internal bool AddQuest(QuestDef quest)
        {
            // A duplicate id returns false and leaves the first quest in place in both
            // collections.
            if (_quests.ContainsKey(quest.Id)) return false;
            _quests.Add(quest.Id, quest); Quests.Add(quest); return true;
        }
        internal bool AddGiver(GiverDef giver)
        {
            if (_givers.ContainsKey(giver.Id)) return false;
            _givers.Add(giver.Id, giver); Givers.Add(giver); return true;
        }
        // Replace by id in both the list and the lookup, keeping the list position.
        internal void ReplaceQuest(QuestDef quest)
        {
            // Uses ordinal ==, the same comparison the dictionary uses, so both collections agree
            // on which entry is replaced.
            int i = Quests.FindIndex(q => q.Id == quest.Id);
            // An unknown id is appended at the end through AddQuest, not inserted.
            if (i < 0) { AddQuest(quest); return; }
            Quests[i] = quest; _quests[quest.Id] = quest;
        }
        internal void ReplaceGiver(GiverDef giver)
        {
            int i = Givers.FindIndex(g => g.Id == giver.Id);
            if (i < 0) { AddGiver(giver); return; }
            Givers[i] = giver; _givers[giver.Id] = giver;
        }

        /// <summary>
        /// A null id returns null instead of reaching the dictionary, which would throw on a null
        /// key.
        /// </summary>
        internal QuestDef Find(string id) { QuestDef q; return id != null && _quests.TryGetValue(id, out q) ? q : null; }
        internal GiverDef FindGiver(string id) { GiverDef g; return id != null && _givers.TryGetValue(id, out g) ? g : null; }

        /// <summary>
        /// Returns matching groups in load order, and an empty list for a null NPC; unbound groups
        /// never appear.
        /// </summary>
        internal List<GiverDef> GiversMatching(NpcInfo npc)
        {
            var list = new List<GiverDef>();
            if (npc == null) return list;
            foreach (var g in Givers) if (g.Matches(npc)) list.Add(g);
            return list;
        }

        // A quest offers by its givers' matches, takes in by its turn_in list or its givers if
        // it named none. The two resolve the same way; only the list differs.
        internal bool NpcMatchesAny(NpcInfo npc, IReadOnlyList<string> giverIds)
        {
            // giverIds itself must not be null, since the foreach would throw; the first matching
            // group ends the search.
            if (npc == null) return false;
            foreach (string id in giverIds)
            {
                GiverDef g = FindGiver(id);
                if (g != null && g.Matches(npc)) return true;
            }
            return false;
        }

        internal bool OffersFrom(QuestDef quest, NpcInfo npc) { return NpcMatchesAny(npc, quest.GiverIds); }
        /// <summary>
        /// Uses EffectiveTurnIn, so a quest with no turn-in ids is taken in by the same groups that
        /// offer it.
        /// </summary>
        internal bool TakesInAt(QuestDef quest, NpcInfo npc) { return NpcMatchesAny(npc, quest.EffectiveTurnIn()); }

        internal bool TargetMatches(TargetRef target, NpcInfo npc)
        {
            if (target == null || npc == null) return false;
            // Only the first set field is checked, in the order NPC id, role, then giver; a target
            // with both Npc "x" and a Giver compares only "x", ignoring case.
            if (target.Npc != null) return string.Equals(target.Npc, npc.Id, StringComparison.OrdinalIgnoreCase);
            if (target.Role.HasValue) return target.Role.Value.Matches(npc);
            if (target.Giver != null) { GiverDef g = FindGiver(target.Giver); return g != null && g.Matches(npc); }
            return false;
        }

        internal string GiverName(string giverId)
        {
            GiverDef g = FindGiver(giverId);
            // An unknown id returns the id text itself, and a null id returns "".
            return g == null ? (giverId ?? "") : g.DisplayName();
        }
        // The first loaded group's name, else its first role; empty when nothing here exists.
        internal string GiverLabel(IReadOnlyList<string> giverIds)
        {
            // Ids that are not loaded are skipped, and so is a loaded group with neither name nor
            // roles, so this can return "" where GiverName would fall back to NPC ids or the group
            // id.
            if (giverIds == null) return "";
            foreach (string id in giverIds)
            {
                GiverDef g = FindGiver(id);
                if (g == null) continue;
                if (!string.IsNullOrEmpty(g.Name)) return g.Name;
                if (g.Roles.Count > 0) return g.Roles[0].ToString();
            }
            return "";
        }
        internal string GiverNames(IReadOnlyList<string> giverIds)
        {
            // Only the first id is named; for ids [a, b] the result is GiverName(a).
            if (giverIds == null || giverIds.Count == 0) return "";
            return GiverName(giverIds[0]);
        }
    }
}
