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
}
