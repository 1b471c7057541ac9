/*
 * Holds one parsed entry of the quest-sets file: its set name, its position for messages, its town
 * names and its areas.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Server
{
    // One line of quest-sets.json: a set, and the names of the towns whose districts it is for.
    internal sealed class SetEntry
    {
        internal int Index;     // zero-based, for "set 5 of 5"
        internal int Line;      // one-based, for the warning
        /// <summary>
        /// Defaults to empty rather than null.
        /// </summary>
        internal string Set = "";
        // The names exactly as the file spells them.
        internal readonly List<string> Towns = new List<string>();
        // The areas of the set.
        internal readonly List<SetArea> Areas = new List<SetArea>();
    }
}
