/*
 * Deterministic IRandom for loot rolls. Seed folds a world seed, a serial and a level into one
 * 64-bit starting state. Each NextUInt64 call advances that state and mixes it into the output
 * that NextDouble and Next reduce.
 */
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Treasure
{
    // SplitMix64: the same seed always gives the same sequence.
    internal sealed class SeededRandom : IRandom
    {
        private ulong _state;

        internal SeededRandom(ulong seed)
        {
            _state = seed;
        }

        internal ulong NextUInt64()
        {
            unchecked
            {
                ulong z = _state += 0x9E3779B97F4A7C15UL;
                z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
                z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
                return z ^ (z >> 31);
            }
        }

        // 53 bits fill a double's mantissa.
        public double NextDouble()
        {
            // Keeping the top 53 bits and scaling by 2^-53 gives a value in [0, 1).
            return (NextUInt64() >> 11) * (1.0d / unchecked(1UL << 53));
        }

        // Modulo bias on a range this small is negligible.
        public int Next(int maxExclusive)
        {
            // A bound of 1 or less returns 0 without advancing the state.
            return maxExclusive <= 1 ? 0 : (int)(NextUInt64() % (ulong)maxExclusive);
        }

        internal static ulong Seed(long worldSeed, long serial, int level)
        {
            unchecked
            {
                ulong h = 14695981039346656037UL;
                // The parts are folded in order, so swapping worldSeed and serial gives a
                // different seed.
                foreach (long part in new[] { worldSeed, serial, level })
                {
                    h = (h ^ (ulong)part) * 0x100000001B3UL;
                    h ^= h >> 29;
                    h *= 0xBF58476D1CE4E5B9UL;
                }
                return h;
            }
        }
    }
}
