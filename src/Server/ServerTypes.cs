/*
 * The small verdicts and values that the quest server's rules hand back to their callers.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Server
{
    /// <summary>GiverReach.Check: whether a player stands near enough to a giver.</summary>
    internal enum ReachVerdict { Ok, PlayerPlaceUnknown, GiverPlaceUnknown, TooFar }

    /// <summary>The answer to one death report.</summary>
    internal enum KillStatus { Counted, Waiting, Refused }

    /// <summary>Who made a notice board: this server itself, a connected peer, or nobody known.</summary>
    internal enum BoardCaller { Unknown, Host, Peer }

    /// <summary>What becomes of a notice board found in the world.</summary>
    internal enum BoardVerdict { Keep, Admit, Remove }

    /// <summary>NoticeBoardRules.AddOnce: what registering a prefab under its hash did.</summary>
    internal enum PrefabAdd { Added, AlreadyOurs, Collision, Refused }

    /// <summary>One circle of ground that belongs to a quest set.</summary>
    internal sealed class SetArea
    {
        internal float X, Z, Radius;
        internal string Owner = "";    // the mod that registered it, empty for quest-sets.json
        internal string Label = "";
    }

    /// <summary>What the kill registry reads from the world: a creature by its ZDO, and the players.</summary>
    internal interface IKillWorld
    {
        CreatureView Look(long zdoUser, uint zdoId);
        IEnumerable<PlayerView> Online();
        PlayerView Player(string key);
    }

    /// <summary>Which book the server serves: none, the quest files, or the test book.</summary>
    internal enum QuestBookMode { Off, Files, Test }

    /// <summary>A player's request, the kind byte of a client frame.</summary>
    internal enum QuestRequest : byte
    {
        Hello = 0, Refresh = 1, OpenDialog = 2, CloseDialog = 3, Accept = 4, Decline = 5,
        Abandon = 6, TurnIn = 7, Track = 8, TestAdvance = 9, Taken = 11, Ack = 12, Kill = 13, Treasure = 20
    }

    /// <summary>The kind byte of a server frame.</summary>
    internal enum ServerFrame : byte { State = 1, Take = 2, Grants = 3, Marks = 20, Treasure = 21 }

    /// <summary>What QuestChannelServer.Handle made of a player's frame.</summary>
    internal enum RequestStatus { Handled, NoPlayer, OverBudget, TooLarge, WrongProtocol, Unreadable }

    /// <summary>What QuestChannelClient.Handle made of a server frame.</summary>
    internal enum ServerFrameStatus { State, Take, Grants, Marks, Treasure, WrongProtocol, Unreadable }

    /// <summary>QuestRules.Resolve: whether a player has a key to keep a record under.</summary>
    internal enum KeyStatus { NoPlatform, Ready, NotReady }

    internal sealed class KeyResult
    {
        public KeyStatus Status;
        public string Key;
    }

    /// <summary>The two documents of a state frame.</summary>
    internal sealed class StateDocs
    {
        public bool Available;
        public string Journal;
        public string Dialog;
    }

    /// <summary>Writes one frame's payload.</summary>
    internal delegate void FrameWriter(IFrameWriter w);

    internal interface IFrameWriter : Engine.IPackageWriter
    {
        void WriteByte(byte value);
    }

    internal interface IFrameReader : Engine.IPackageReader
    {
        byte ReadByte();
    }

    /// <summary>What a server serves to its players: the quest files or the test book.</summary>
    internal interface IQuestBook
    {
        string Name { get; }
        int QuestCount { get; }
        string JournalJson(string player);
        string DialogJson(string player);
        bool OpenDialog(string player, string giverId);
        bool CloseDialog(string player);
        bool Accept(string player, string questId);
        bool Decline(string player, string questId);
        bool Abandon(string player, string questId);
        bool TurnIn(string player, string questId, int rewardChoice);
        bool Track(string player, string questId, bool on);
        void Forget(string player);
        Engine.TakeRequest PendingTake(string player);
        bool Taken(string player, string token, bool ok, string reason);
        List<Engine.Grant> UnackedGrants(string player);
        int Ack(string player, IEnumerable<string> ids);
    }

    /// <summary>A book that knows where each player's givers stand, for their marks.</summary>
    internal interface IGiverMarkSource
    {
        MarkTable MarksFor(string player);
    }
}
