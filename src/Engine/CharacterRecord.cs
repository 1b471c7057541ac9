/*
 * Holds the per-character state that the quest engine reads and writes. This covers live quests
 * with their objective counters, completion history with repeat cooldowns, flags, and the shelf of
 * offered chain quests. It also holds at most one outstanding hand-in token and the grants that
 * have been issued but not yet acknowledged. GrantLine is the shared unit of an item or XP grant,
 * used both for grants and for what a hand-in takes. Every keyed collection compares ids
 * ordinally, so ids that differ only in case are distinct.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// <summary>One live quest in a player's journal.</summary>
    internal sealed class ActiveQuest
    {
        internal string Id;
        internal int Version;
        internal string Title;
        /// <summary>
        /// Progress counters keyed by objective id; an objective not yet touched has no entry.
        /// </summary>
        internal Dictionary<string, int> Objectives = new Dictionary<string, int>(StringComparer.Ordinal);
        internal DateTime AcceptedUtc;
        internal string GiverNpc;
        internal string GiverName;
        internal bool Ready;             // objectives met, waiting for hand-in
        internal DateTime? ExpiresUtc;

        internal int Counter(string objectiveId)
        {
            // An objective with no entry reads as zero rather than failing.
            return Objectives.TryGetValue(objectiveId, out int c) ? c : 0;
        }
    }

    internal sealed class DoneRecord
    {
        /// <summary>
        /// Times this quest has been completed; HasCompleted treats zero as never completed.
        /// </summary>
        internal int Count;
        internal DateTime FirstUtc;
        internal DateTime LastUtc;
        internal DateTime? NextUtc;      // repeat cooldown
    }

    /// <summary>One granted item or XP line.</summary>
    internal sealed class GrantLine
    {
        internal GrantKind Kind;
        internal string Name;       // item prefab or skill name
        /// <summary>
        /// Defaults to one, so a line built without a count grants a single unit.
        /// </summary>
        internal int Count = 1;
        internal int Quality = 1;
        internal double Amount;     // XP amount
        internal bool Keep;         // item is marked keep
        /// <summary>The count is exact rather than a floor.</summary>
        internal bool Exact;
    }

    /// <summary>A reward the server has granted and keeps until the client
    /// acknowledges it.</summary>
    internal sealed class Grant
    {
        internal string Id;              // unique per character
        internal string QuestId;
        internal DateTime CreatedUtc;
        /// <summary>
        /// The concrete lines the client applies for this grant.
        /// </summary>
        internal List<GrantLine> Lines = new List<GrantLine>();
    }

    /// <summary>One quest kept 'for later' with the giver that offers it.</summary>
    internal sealed class ChainOffer
    {
        internal string QuestId;
        internal string AtGiver;
    }

    /// <summary>A hand-in that has been granted on the server and not yet
    /// confirmed received, with the lines it takes away.</summary>
    internal sealed class TurnInToken
    {
        internal string Token;
        internal string QuestId;
        internal string NpcId;
        internal DateTime IssuedUtc;
        internal List<GrantLine> Takes = new List<GrantLine>();
        internal int Choice;             // the authored branch the player took
    }

    /// <summary>Everything the server knows about one character.</summary>
    internal sealed class CharacterRecord
    {
        /// <summary>
        /// The key is fixed at construction; the first-seen and last-seen times are left for the
        /// creator to set.
        /// </summary>
        internal CharacterRecord(string key) { Key = key; }

        internal string Key;
        internal DateTime FirstSeenUtc;
        internal DateTime LastSeenUtc;
        internal string Name = "";
        /// <summary>
        /// Live quests keyed by quest id; IsActive is a lookup here.
        /// </summary>
        internal readonly Dictionary<string, ActiveQuest> Active = new Dictionary<string, ActiveQuest>(StringComparer.Ordinal);
        /// <summary>Completed quests, keyed by quest id.</summary>
        internal readonly Dictionary<string, DoneRecord> Done = new Dictionary<string, DoneRecord>(StringComparer.Ordinal);
        internal readonly HashSet<string> Flags = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The character's quest shelf.</summary>
        internal readonly List<ChainOffer> ChainOffers = new List<ChainOffer>();
        /// <summary>
        /// A single field, so a character holds at most one hand-in awaiting confirmation at a
        /// time.
        /// </summary>
        internal TurnInToken TurnIn;
        /// <summary>The quest this player has asked the HUD to track.</summary>
        internal string Tracked;

        /// <summary>
        /// Grants keyed by their minted id; acknowledged grants are removed, so every entry here is
        /// still awaiting acknowledgement.
        /// </summary>
        internal readonly Dictionary<string, Grant> Grants = new Dictionary<string, Grant>(StringComparer.Ordinal);
        /// <summary>How many grants have ever been issued to this key, which is
        /// what mints ids — not Grants.Count, which pruning lowers.</summary>
        internal int GrantSeq;

        internal bool IsActive(string questId) { return Active.ContainsKey(questId); }
        /// <summary>
        /// A Done entry with a Count of zero does not count as completed.
        /// </summary>
        internal bool HasCompleted(string questId) { return Done.TryGetValue(questId, out var d) && d.Count > 0; }

        /// <summary>
        /// Null when the quest has never been recorded as done.
        /// </summary>
        internal DoneRecord DoneOf(string questId) { return Done.TryGetValue(questId, out var d) ? d : null; }
        /// <summary>Anything worth counting that should not stop the world: an
        /// orphan kill, a count for a quest that is gone. Counted rather than
        /// thrown.</summary>
        internal readonly Dictionary<string, int> Anomalies = new Dictionary<string, int>(StringComparer.Ordinal);

        internal void NoteAnomaly(string what)
        {
            // A missing key leaves n at zero, so the first note of a kind stores 1.
            Anomalies.TryGetValue(what, out int n);
            Anomalies[what] = n + 1;
        }

        /// <summary>Kill timestamps, oldest first, for the rate limit.</summary>
        internal readonly Queue<DateTime> RecentKills = new Queue<DateTime>();

        internal ChainOffer FindOffer(string questId)
        {
            // A linear scan that returns the first offer for the quest; later duplicates are never
            // found, and null means there is none.
            foreach (var o in ChainOffers) if (o.QuestId == questId) return o;
            return null;
        }
    }
}
