/*
 * Turns treasure rewards into grants in a player's ledger in the quest book. Split expands loot
 * into stack-sized lines and chunks them, Give records one chunk under a tag, and GiveMap and
 * GiveLoot build the lines for a map or a chest. The "treasure:map:" and "treasure:chest:" tags
 * name the source of each grant.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;
using QuestMod.Quests.Server;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// What the treasure GIVES, in the ledger: the map, and the chest's loot in chunks. Each give is recorded under a tag naming the map or the chest.
    /// </summary>
    internal static class TreasureGrants
    {
        // The most lines in one grant; longer loot is split into more grants.
        internal const int LinesPerGrant = 60;

        internal static string MapTag(string mapId) { return "treasure:map:" + mapId; }
        internal static string ChestTag(string chestId) { return "treasure:chest:" + chestId; }

        // The loot table, expanded into lines by the item's stack size, then chunked into grants of at most LinesPerGrant lines.
        internal static List<List<GrantLine>> Split(IList<LootLine> loot, Func<string, int> maxStack)
        {
            var lines = new List<GrantLine>();
            foreach (var l in loot)
            {
                // A stack below 1 counts as 1. An amount of 0 or less still gives one line of 1,
                // and quality is raised to at least 1.
                var stack = Math.Max(1, maxStack != null ? maxStack(l.Item) : 1);
                var left = Math.Max(1, l.Amount);
                while (left > 0)
                {
                    var n = Math.Min(left, stack);
                    lines.Add(new GrantLine { Kind = GrantKind.Item, Name = l.Item, Count = n, Quality = Math.Max(1, l.Quality) });
                    left -= n;
                }
            }
            var chunks = new List<List<GrantLine>>();
            for (var i = 0; i < lines.Count; i += LinesPerGrant)
                chunks.Add(lines.GetRange(i, Math.Min(LinesPerGrant, lines.Count - i)));
            return chunks;
        }

        // One give, recorded in the player's ledger under the tag. Returns false when there is nothing to record.
        internal static bool Give(EngineQuestBook book, string player, string tag, List<GrantLine> lines)
        {
            if (book == null || string.IsNullOrEmpty(player) || lines == null || lines.Count == 0) return false;
            var now = DateTime.UtcNow;
            GrantLedger.Create(book.Store.GetOrCreate(player, null, now), tag, lines, now);
            // Touch is called only after the grant is created.
            book.Touch();
            return true;
        }

        // The map: one map item, by the map's level, tagged with the map's id.
        internal static bool GiveMap(EngineQuestBook book, string player, MapRecord map)
        {
            if (map == null) return false;
            return Give(book, player, MapTag(map.Id), new List<GrantLine>
            {
                new GrantLine { Kind = GrantKind.Item, Name = TreasureRules.MapPrefab(map.Level), Count = 1 },
            });
        }

        // The chest: its loot, every chunk under the chest's tag.
        internal static bool GiveLoot(EngineQuestBook book, string player, string chestId, IList<LootLine> loot, Func<string, int> maxStack)
        {
            if (book == null || string.IsNullOrEmpty(player) || loot == null) return false;
            var chunks = Split(loot, maxStack);
            // Empty loot gives no chunks and returns false.
            if (chunks.Count == 0) return false;
            foreach (var c in chunks)
                if (!Give(book, player, ChestTag(chestId), c)) return false;
            return true;
        }
    }
}
