/*
 * Issues, trims and acknowledges the grants in a character's Grants table. Create mints an id from
 * GrantSeq and stores the grant, pruning the oldest ones when more than MaxUnacked are held. Ack
 * removes the grants the client confirms, and Unacked lists the rest, oldest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace QuestMod.Quests.Engine
{
    /// <summary>
    /// The server-side ledger of grants for one character. Pure: it mints ids, keeps and
    /// prunes ones, and acknowledges. It never touches the world.
    /// </summary>
    internal static class GrantLedger
    {
        /// <summary>Oldest first; when exceeded, the oldest unacknowledged grants are pruned.</summary>
        internal const int MaxUnacked = 200;

        /// <summary>Record a granted reward before it is sent, so a lost send can be re-offered
        /// under the SAME id. The id mints from the character's own GrantSeq and is never
        /// recomputed.</summary>
        internal static Grant Create(CharacterRecord c, string questId, List<GrantLine> lines, DateTime now)
        {
            // Incremented before use, so the first grant is g-000001; D6 pads to six digits, and
            // sequence numbers above 999999 simply print longer.
            c.GrantSeq++;
            var g = new Grant
            {
                Id = "g-" + c.GrantSeq.ToString("D6", CultureInfo.InvariantCulture),
                QuestId = questId ?? "",
                CreatedUtc = now,
                Lines = new List<GrantLine>(lines),
            };
            c.Grants[g.Id] = g;
            if (c.Grants.Count > MaxUnacked)
            {
                var unacked = Unacked(c);
                // Every stored grant is unacknowledged, so with 201 held, the single oldest by
                // creation time is dropped.
                for (int i = 0; i < unacked.Count - MaxUnacked; i++) c.Grants.Remove(unacked[i].Id);
            }
            return g;
        }

        /// <summary>Acknowledge grants by id; expired or unknown ids are skipped silently. Returns
        /// what was actually removed.</summary>
        internal static List<string> Ack(CharacterRecord c, IEnumerable<string> ids)
        {
            var removed = new List<string>();
            foreach (var id in ids)
            {
                if (id == null) continue;
                if (c.Grants.Remove(id)) removed.Add(id);
            }
            return removed;
        }

        /// <summary>Every grant still awaiting acknowledgement, oldest first.</summary>
        internal static List<Grant> Unacked(CharacterRecord c)
        {
            var list = new List<Grant>(c.Grants.Values);
            list.Sort((a, b) =>
            {
                int n = a.CreatedUtc.CompareTo(b.CreatedUtc);
                // Grants created at the same instant fall back to ordinal id order, which matches
                // issue order while ids stay at six digits.
                return n != 0 ? n : string.CompareOrdinal(a.Id, b.Id);
            });
            return list;
        }
    }
}
