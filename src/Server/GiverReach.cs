/*
 * Decides whether a player stands close enough to a giver and turns each refusal into a message;
 * GiverGame supplies the positions and the range.
 */
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server;

// The proximity guard on talking to a giver, pure so the rule is testable
// without the game.
internal static class GiverReach
{
    internal const float DefaultRange = 8f;
    internal const float MinRange = 3f;
    internal const float MaxRange = 30f;

    internal static ReachVerdict Check(Position? player, Position? giver, float range)
    {
        if (player == null) return ReachVerdict.PlayerPlaceUnknown;
        if (giver == null) return ReachVerdict.GiverPlaceUnknown;
        float dx = player.Value.X - giver.Value.X, dz = player.Value.Z - giver.Value.Z;
        // Squared horizontal distances are compared. With range 8, a player at dx 6 and dz 8
        // (distance 10) is TooFar. The negated test also treats a NaN distance as TooFar.
        if (!(dx * dx + dz * dz <= range * range)) return ReachVerdict.TooFar;
        return ReachVerdict.Ok;
    }

    internal static string Why(ReachVerdict v)
    {
        switch (v)
        {
            case ReachVerdict.PlayerPlaceUnknown: return "the server cannot place this player";
            case ReachVerdict.GiverPlaceUnknown: return "the server does not know where this giver stands";
            case ReachVerdict.TooFar: return "too far from the giver";
            // Ok, and any verdict not listed, maps to an empty reason.
            default: return "";
        }
    }
}
