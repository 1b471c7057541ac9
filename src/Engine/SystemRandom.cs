/*
 * Provides randomness through IRandom, plus an IFacts that answers every question with unknown.
 */
using System;

namespace QuestMod.Quests.Engine
{
    internal sealed class SystemRandom : IRandom
    {
        /// <summary>
        /// Seeding from a fresh Guid's hash keeps instances made at the same moment from sharing
        /// the time-based default seed.
        /// </summary>
        private readonly Random _random = new Random(Guid.NewGuid().GetHashCode());

        public double NextDouble() { return _random.NextDouble(); }

        public int Next(int maxExclusive)
        {
            // Random.Next throws for a negative bound, so any bound of 1 or less returns 0
            // instead.
            return maxExclusive > 1 ? _random.Next(maxExclusive) : 0;
        }
    }

    // Used before a world is loaded, where nothing in the world can be true yet.
    // Anything that asks still gets "unknown" rather than a guess.
    internal sealed class NoFacts : IFacts
    {
        internal static readonly NoFacts Instance = new NoFacts();

        public bool? WorldKey(string key) { return null; }
        public int? SkillLevel(string skill) { return null; }
        public bool? PlayerKey(string key) { return null; }
        public int? ItemCount(string prefab) { return null; }
        public string Season { get { return null; } }
    }
}
