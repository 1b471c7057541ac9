/*
 * Keeps one player's journal: the catalog revision it was built against, the tracked quest id, a
 * MaxActive value that defaults to 10, active quests with their per-objective counts, and finished
 * quests with a times count and a cooldown.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    // The per-player journal: active quests and finished records.
    internal sealed class JournalState
    {
        internal string CatalogRev = "";
        internal string Tracked = "";
        internal int MaxActive = 10;
        internal readonly List<JournalQuest> Active = new List<JournalQuest>();
        internal readonly List<JournalDone> Done = new List<JournalDone>();
    }

    internal sealed class JournalQuest
    {
        internal string Id;
        internal string State = "active";
        internal int Version;
        internal string Title = "";
        internal string GiverNpc = "";
        internal string GiverName = "";
        internal string TurnInName = "";
        internal string TurnInHint = "";
        internal int TimeLeftSeconds = -1;         // -1 = untimed
        /// <summary>
        /// Pairs of a string key and an integer, kept in list order.
        /// </summary>
        internal readonly List<KeyValuePair<string, int>> Objectives = new List<KeyValuePair<string, int>>();
    }

    internal sealed class JournalDone
    {
        internal string Id;
        internal int Times;
        internal int CooldownSeconds = -1;
    }
}
