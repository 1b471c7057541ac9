/*
 * Answers what an npc is and where it stands by merging entries from the Compiled hook with givers
 * kept in the quest store, which are listed whether or not they are spawned. Compiled entries win
 * on a case-insensitive id match. Stored givers are turned into npcs by Bound, which attaches the
 * current open sets and fills in a missing set. Every hook defaults to returning nothing, so a
 * directory with no hooks assigned serves stored givers alone.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// <summary>
    /// The single place that answers "what is this npc, and where is it".
    /// Folding the stored givers in here means a questgiver KEEPS its place,
    /// name, set and dialogue after it despawns.
    /// </summary>
    internal sealed class NpcDirectory
    {
        // a stored giver as an npc. A giver stored without a set is placed in
        // the set that covers where it was bound, or where it was stored when
        // no bound position is known.
        private NpcInfo Bound(BoundGiver b)
        {
            NpcInfo n = b.ToNpc();
            n.OpenSets = OpenSets();
            // A set of "-" counts as none. Example: a giver stored at X 10, Z 20 with a bound
            // position at X 50, Z 60 is looked up with SetAt(50, 60), and a null answer becomes an
            // empty set.
            if (string.IsNullOrEmpty(b.Town) || b.Town == "-")
            {
                float sx = b.X, sz = b.Z;
                // A hook that throws leaves the giver in no set rather than failing the lookup.
                try
                {
                    Position? place = BoundPosition(b);
                    if (place != null) { sx = place.Value.X; sz = place.Value.Z; }
                    n.Town = SetAt(sx, sz) ?? "";
                }
                catch (Exception) { n.Town = ""; }
            }
            return n;
        }

        internal Func<IEnumerable<NpcInfo>> Compiled = () => Array.Empty<NpcInfo>();
        internal Func<string, Position?> LivePosition = id => null;
        internal Func<BoundGiver, Position?> BoundPosition = b => null;
        internal Func<HashSet<string>> OpenSets = () => null;
        internal Func<float, float, string> SetAt = (x, z) => null;
        private readonly QuestStore _store;

        internal NpcDirectory(QuestStore store) { _store = store; }

        internal NpcInfo Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            // the compiled registry wins where it has the npc, then the stored
            // giver it was sitting on.
            foreach (var n in Compiled())
                if (n != null && string.Equals(n.Id, id, StringComparison.OrdinalIgnoreCase)) return n;
            if (_store != null && _store.BoundGivers.TryGetValue(id, out var b)) return Bound(b);
            return null;
        }

        internal IEnumerable<NpcInfo> All()
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Compiled entries come first and claim their ids, so a stored giver sharing an id in
            // any letter case is skipped, and compiled entries with no id are dropped.
            foreach (var n in Compiled())
                if (n != null && !string.IsNullOrEmpty(n.Id) && seen.Add(n.Id)) yield return n;
            if (_store == null) yield break;
            // a giver that is no longer spawned still belongs on the map
            foreach (var b in _store.BoundGivers.Values)
                if (seen.Add(b.NpcId)) yield return Bound(b);
        }

        internal string NameOf(string id)
        {
            var n = Find(id);
            // Falls back to the id itself, or to an empty string for a null id.
            return n != null && !string.IsNullOrEmpty(n.Name) ? n.Name : (id ?? "");
        }

        internal Position? PositionOf(NpcInfo npc)
        {
            if (npc == null) return null;
            Position? live = null;
            try
            {
                // the bound position does not need the npc to be present.
                if (_store != null && _store.BoundGivers.TryGetValue(npc.Id, out var b))
                    live = BoundPosition(b);
                else live = LivePosition(npc.Id);
            }
            catch (Exception) { }
            // A missing hook answer, or a hook that throws, falls back to the npc's own
            // coordinates; a stored giver never consults LivePosition.
            if (live.HasValue) return live;
            if (!npc.HasPosition) return null;
            return new Position(npc.X, npc.Y, npc.Z);
        }

        internal bool HasCompiled
        {
            get { foreach (var n in Compiled()) if (n != null) return true; return false; }
        }
    }
}
