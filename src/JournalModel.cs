/*
 * Holds the parsed quest data that the rest of the mod reads. QuestJson fills a QuestJournal with
 * JournalQuest and DoneQuest rows, and fills a QuestDialog with DialogEntry rows; QuestText and
 * QuestPins then read these objects. The objects hold no parsing logic. Their defaults (empty
 * strings, empty lists, State "active", TimeLeftS -1) are what a row shows when the server left a
 * field out. Lookups go by quest id, matched exactly and case-sensitively.
 */
using System.Collections.Generic;

namespace QuestMod.Quests
{
    // One quest as this player holds it, copied off the server's journal.
    // `State` is "active" while the objectives are being worked, "ready" once
    // it is only waiting on a turn-in, and "retired" once that happened.
    internal sealed class JournalQuest
    {
        /// <summary>
        /// Never empty once parsed: a journal row without an id is skipped, and Title falls back to
        /// the id.
        /// </summary>
        public string Id = "";
        public string Title = "";
        public string State = "active";

        public string GiverNpc = "";
        /// <summary>
        /// Left empty when the server's name only repeated GiverNpc, ignoring case and surrounding
        /// spaces.
        /// </summary>
        public string GiverName = "";
        public string GiverTown = "";
        public string TurnInName = "";
        public string TurnInHint = "";

        public string Text = "";
        public string Credit = "";

        // Seconds left on the quest's clock, or -1 when the server sent none.
        public int TimeLeftS = -1;

        public List<QuestObjective> Objectives = new List<QuestObjective>();
        public List<QuestReward> Rewards = new List<QuestReward>();

        /// <summary>
        /// After parsing, State always holds one of the three values, because an unknown state
        /// reads as "active".
        /// </summary>
        public bool IsReady { get { return State == "ready"; } }
        public bool IsRetired { get { return State == "retired"; } }
    }

    // A quest already done, and how many times.
    internal sealed class DoneQuest
    {
        public string Id = "";
        public string Title = "";
        public int Times;
    }

    internal sealed class QuestJournal
    {
        /// <summary>
        /// In server order, at most 100 rows; Done holds at most 400.
        /// </summary>
        public List<JournalQuest> Active = new List<JournalQuest>();
        public List<DoneQuest> Done = new List<DoneQuest>();

        // The server's cap on how many quests can be followed at once.
        public int MaxActive;

        // The quest the server says is being tracked ('' for none). A pointer
        // back into Active, not a second copy of any of it.
        public string Tracked = "";

        /// <summary>
        /// Returns the first Active quest whose Id matches exactly, case included; returns null for
        /// a null or empty id, or when none matches.
        /// </summary>
        public JournalQuest Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (JournalQuest q in Active)
                if (string.Equals(q.Id, id, System.StringComparison.Ordinal))
                    return q;
            return null;
        }

        /// <summary>
        /// Null when Tracked is empty or names a quest no longer in Active, so callers must check
        /// for null.
        /// </summary>
        public JournalQuest TrackedQuest { get { return Find(Tracked); } }
    }

    // A row in an NPC's dialog list: one quest he knows of, with the state the
    // server gave it (for example "available", "active", "turnIn", "done",
    // "cooldown" or "locked").
    internal sealed class DialogEntry
    {
        public string QuestId = "";
        /// <summary>
        /// Lowercased by the parser but not limited to known values, unlike JournalQuest.State, so
        /// an unexpected state string passes through unchanged.
        /// </summary>
        public string State = "";
        public string Title = "";
        public string Reason = "";   // for a locked row: what is missing, as the server worded it

        // Seconds left on the quest's clock, 0 for no clock.
        public int TimeLeftS;

        public string Text = "";
        public string Refuse = "";
        public string Credit = "";

        public List<QuestObjective> Objectives = new List<QuestObjective>();
        public List<QuestReward> Rewards = new List<QuestReward>();

        // The first reward of the "choose" kind, or null.
        public QuestReward Chooser {
            get {
                // Searches only the top-level rewards; a choose reward nested inside another
                // reward's options is not found.
                foreach (QuestReward r in Rewards)
                    if (r.IsChoose) return r;
                return null;
            }
        }

        // True when no objective is left open (also when there are none).
        public bool AllObjectivesDone {
            get {
                foreach (QuestObjective o in Objectives)
                    if (!o.Done) return false;
                return true;
            }
        }

        // A "locked" or "cooldown" row carries no body to show, only its reason.
        public bool HasBody { get { return State != "locked" && State != "cooldown"; } }

        // The server's "choices" count, never below 0.
        public int Choices;

        // The server's "choice" flag.
        public bool Choice;
    }

    internal sealed class QuestDialog
    {
        public string NpcId = "";
        public string NpcName = "";
        public string NpcRole = "";
        public string NpcTown = "";

        public string PlayerTitle = "";
        public string NothingText = "";

        /// <summary>
        /// At most 40 entries, each with a non-empty QuestId; Title falls back to that id.
        /// </summary>
        public List<DialogEntry> Entries = new List<DialogEntry>();
    }
}
