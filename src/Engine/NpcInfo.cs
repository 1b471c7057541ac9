/*
 * Carries the id, role, town, name and position of one NPC for the matching code.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    // An NPC as matching sees it.
    public sealed class NpcInfo
    {
        public string Id;
        public string Role = "";
        public string Town = "";
        public string Name = "";
        public float X, Y, Z;
        public bool HasPosition = true;
        /// <summary>
        /// Extra town names that a role's town may also match; null counts as none.
        /// </summary>
        internal HashSet<string> OpenSets;

        /// <summary>
        /// MemberwiseClone is shallow, so the copy shares the same OpenSets set.
        /// </summary>
        public NpcInfo Clone() { return (NpcInfo)MemberwiseClone(); }
        public override string ToString() { return Id + " (" + Role + "@" + Town + ")"; }
    }
}
