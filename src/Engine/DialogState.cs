/*
 * Collects the NPC's id, name, role and town, a NothingText, and one entry per quest with a state,
 * reason, seconds left, choice count, title and text. NPC fields start as empty strings, while
 * entry fields start null.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    // What an NPC's dialog lists.
    internal sealed class DialogState
    {
        internal string NpcId = "";
        internal string NpcName = "";
        internal string NpcRole = "";
        internal string NpcTown = "";
        internal string NothingText = "";
        internal readonly List<DialogEntry> Entries = new List<DialogEntry>();
    }

    internal sealed class DialogEntry
    {
        internal string QuestId;
        internal string State;
        internal string Reason;
        internal int SecondsLeft;
        internal int Choices;
        internal string Title;
        internal string Text;
    }
}
