/*
 * Holds the fixed sink depth and lean of a raised chest, and chooses between a live and a
 * generated ground height.
 */
using System;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// The ground under a raised chest: which height to trust, how deep the chest is sunk and how far it leans.
    /// </summary>
    internal static class TreasureGround
    {
        // A chest is sunk 0.4 m into the ground and leans 15.6 degrees.
        internal const float ChestSunkMetres = 0.4f;
        internal const float ChestLeanDegrees = 15.6f;

        internal static float ChestLean() { return ChestLeanDegrees; }

        internal static float ChestSunk() { return ChestSunkMetres; }

        // The foot a chest should raise at for a ground height: sunk into it.
        internal static float ChestFootHeight(float ground)
        {
            // Example: ground 30.8 m puts the foot at 30.4 m.
            return ground - ChestSunkMetres;
        }

        // The live height when it is a sane number, else the generated one.
        internal static float Pick(float generated, float? live)
        {
            // A live value that is NaN, infinite or at least 100000 in magnitude is rejected; a
            // live value of 1e6, for example, falls back to the generated height.
            if (live.HasValue && !float.IsNaN(live.Value) && !float.IsInfinity(live.Value) && Math.Abs(live.Value) < 100000f)
                return live.Value;
            return generated;
        }
    }
}
