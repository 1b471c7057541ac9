namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// The treasure-map switches: logging, the on switch, drop chances, digging, the chest's timer, guardians, the map
    /// lock, loot, and the spot limits.
    /// </summary>
    internal sealed class TreasureSettings
    {
        /// <summary>Copy the treasure lines to the server's log.</summary>
        internal bool Log;

        /// <summary>False sells no map anywhere and drops none.</summary>
        internal bool Enabled = true;

        /// <summary>The chance per kill that a map drops, in percent.</summary>
        internal double DropPercent = 1.0;

        /// <summary>The chance per boss kill that a map drops, in percent.</summary>
        internal double BossDropPercent = 25.0;

        /// <summary>How far from the spot a digger may be.</summary>
        internal float DigDistance = 6f;

        /// <summary>The number of swings it takes to dig up a treasure.</summary>
        internal int DigBlows = 6;

        /// <summary>Minutes a raised chest's timer runs.</summary>
        internal double ChestMinutes = 180f;

        /// <summary>The multiplier on each guardian's health.</summary>
        internal double GuardianScale = 1.0;

        /// <summary>The level from which a map is locked.</summary>
        internal int LockToLevel = 6;

        /// <summary>The multiplier on the roll counts.</summary>
        internal double LootScale = 1.0;

        /// <summary>Idols enter the pools the rolls read.</summary>
        internal bool LootIdols = true;

        /// <summary>The busy-spot limits.</summary>
        internal readonly SpotLimits Spot = new SpotLimits();
    }
}
