/*
 * Holds the value types passed between spot search and map handling: flat points and circles, the
 * limits of a search, a SpotResult that records either the spot found or how many tries each check
 * rejected, two exception types for bad or too-new data, and SpotPointIndex, a grid that answers
 * "is anything within this distance" by looking only at nearby cells.
 */
using System;
using System.Collections.Generic;
namespace QuestMod.Quests.Treasure
{
    /// <summary>What a treasure request asks of the server; the byte after the (2, 20) header.</summary>
    internal enum TreasureOp : byte { Read = 1, Blow = 2, Open = 3 }

    /// <summary>How the client shows a treasure note; the byte after the (2, 21) header, 1 to 4.</summary>
    internal enum TreasureShow : byte { Spot = 1, Notice = 2, Center = 3, Spent = 4 }

    /// <summary>Why a tried spot was turned down; SpotResult counts each by its integer.</summary>
    internal enum SpotReject { NearStart, WrongBiome, BoundaryRisk, TooWet, TooSteep, NearBuilding, NearLocation, TooClose }

    /// <summary>The terrain questions the spot search asks (GameTerrain answers them from the game).</summary>
    internal interface ISpotTerrain
    {
        string BiomeAt(float x, float z);
        float HeightAt(float x, float z);
        float WaterLevel { get; }
    }

    /// <summary>The world as the treasure book sees it (GameTreasureWorld is the game's).</summary>
    internal interface ITreasureWorld
    {
        SpotResult FindSpot(int level, ulong seed, IList<SpotPoint> inUse);
        Engine.Position? PlayerAt(string key);
        bool ItemExists(string prefab);
        int TierOfUnknown(string prefab, Engine.Position site, out bool boss);
        bool RaiseChest(ChestRecord chest, int guardians);
        void RemoveChest(ChestRecord chest);
        bool GuardiansAlive(string chestId);
    }

    /* The shapes treasure maps move between. */

    internal struct SpotPoint
    {
        internal float X;
        internal float Z;

        internal SpotPoint(float x, float z)
        {
            X = x;
            Z = z;
        }

        /// <summary>
        /// Ignores height and measures only in the X–Z plane.
        /// </summary>
        internal float FlatDistanceTo(float x, float z)
        {
            float dx = X - x;
            float dz = Z - z;
            return (float)Math.Sqrt(dx * dx + dz * dz);
        }
    }

    internal struct SpotCircle
    {
        internal float X;
        internal float Z;
        internal float Radius;

        internal SpotCircle(float x, float z, float radius)
        {
            X = x;
            Z = z;
            Radius = radius;
        }
    }

    /// <summary>
    /// How a spot's walk through the world is allowed to end.
    /// </summary>
    sealed class SpotLimits
    {
        /// <summary>The search never goes above this many tries, whatever a config says.</summary>
        internal const int HardMaxTries = 20000;

        /// <summary>Metres between a spot and the ground samples taken around it.</summary>
        internal const float Reach = 3f;

        /// <summary>How far from the centre of the world a spot may be.</summary>
        internal float WorldRadius = 10000f;

        /// <summary>How far a spot keeps clear of the start point.</summary>
        internal float StartClear = 250f;

        /// <summary>The distance kept clear of anything built.</summary>
        internal float BuildingClear = 150f;

        /// <summary>How many ground points are sampled before the spot is declared missing.</summary>
        internal int Tries = 1500;

        /// <summary>The distance kept clear of a different biome on every side.</summary>
        internal float BiomeMargin = 8f;

        /// <summary>Metres a point must stand above the water.</summary>
        internal float DryMargin = 1f;

        /// <summary>The same margin, used for a swamp spot.</summary>
        internal float SwampDryMargin = 0.3f;

        /// <summary>How many times <see cref="Tries"/> a swamp spot may spend.</summary>
        internal int SwampTriesFactor = 3;

        /// <summary>The steepest slope a spot may have.</summary>
        internal float MaxSlopeDegrees = 25f;

        /// <summary>The distance kept clear of a named game location.</summary>
        internal float LocationMargin = 20f;

        /// <summary>Minimum distance between treasure spots.</summary>
        internal float SpotSpacing = 60f;
    }

    /// <summary>One spot, or the record of why there is none: how many tries it spent and
    /// how many points each check rejected.</summary>
    sealed class SpotResult
    {
        internal bool Found;
        internal float X;
        internal float Z;
        internal float Y;
        internal int Tries;
        internal ulong Seed;
        /// <summary>
        /// Holds one counter per SpotReject value, indexed by the value's integer; Describe turns
        /// each index back into its name.
        /// </summary>
        internal readonly int[] Rejected = new int[Enum.GetValues(typeof(SpotReject)).Length];

        /// <summary>
        /// Produces text such as "no spot for a level 2 map in 1500 tries (rejected: ...)", with
        /// each reason in lower case followed by its count.
        /// </summary>
        internal string Describe(int level)
        {
            System.Text.StringBuilder text = new System.Text.StringBuilder();
            text.Append(Found ? "spot found for a level " : "no spot for a level ")
                .Append(level.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(" map");
            if (Found)
            {
                text.Append(" at ").Append(X.ToString("0", System.Globalization.CultureInfo.InvariantCulture))
                    .Append(' ').Append(Z.ToString("0", System.Globalization.CultureInfo.InvariantCulture));
            }
            text.Append(" in ").Append(Tries.ToString(System.Globalization.CultureInfo.InvariantCulture))
              .Append(" tries (rejected: ");
            for (int i = 0; i < Rejected.Length; i++)
            {
                if (i > 0)
                {
                    text.Append(", ");
                }
                text.Append(((SpotReject)i).ToString().ToLowerInvariant()).Append(' ')
                    .Append(Rejected[i].ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
            return text.Append(')').ToString();
        }
    }

    internal sealed class TreasureFormatException : Exception
    {
        internal TreasureFormatException(string message) : base(message) { }
    }

    internal sealed class TreasureTooNewException : Exception
    {
        internal TreasureTooNewException(string message) : base(message) { }
    }

    /// <summary>
    /// Where every recorded spot sits, bucketed into 128 metre cells, so a nearness check looks
    /// only at the cells around a point.
    /// </summary>
    internal sealed class SpotPointIndex
    {
        private const float Cell = 128f;
        private readonly Dictionary<long, List<SpotPoint>> _cells = new Dictionary<long, List<SpotPoint>>();

        internal int Count { get; private set; }

        /// <summary>
        /// cx goes into the high 32 bits and cz, as unsigned, into the low 32, so a negative cz
        /// cannot spill into cx: cx 1 and cz -1 give 0x1FFFFFFFF.
        /// </summary>
        private static long Key(int cx, int cz)
        {
            return ((long)cx << 32) ^ (uint)cz;
        }

        internal void Add(float x, float z)
        {
            // Floor, not a cast, so negative coordinates land in the right cell: x -10 gives cell
            // -1, where truncation would give 0.
            long key = Key((int)Math.Floor(x / Cell), (int)Math.Floor(z / Cell));
            List<SpotPoint> bucket;
            if (!_cells.TryGetValue(key, out bucket))
            {
                _cells[key] = bucket = new List<SpotPoint>();
            }
            bucket.Add(new SpotPoint(x, z));
            // Counts each addition, duplicates included.
            Count++;
        }

        /// <summary>True when anything was added closer than the given distance in flat terms.</summary>
        internal bool AnyWithin(float x, float z, float distance)
        {
            if (Count == 0)
            {
                return false;
            }
            // Covers every cell that touches the square around the point: x 100 with a distance of
            // 150 spans cells -1 to 1.
            int minX = (int)Math.Floor((x - distance) / Cell);
            int maxX = (int)Math.Floor((x + distance) / Cell);
            int minZ = (int)Math.Floor((z - distance) / Cell);
            int maxZ = (int)Math.Floor((z + distance) / Cell);
            for (int cx = minX; cx <= maxX; cx++)
            {
                for (int cz = minZ; cz <= maxZ; cz++)
                {
                    List<SpotPoint> bucket;
                    if (_cells.TryGetValue(Key(cx, cz), out bucket))
                    {
                        foreach (SpotPoint point in bucket)
                        {
                            // The test is strictly less than, so a point exactly at the distance
                            // does not count as near.
                            if (point.FlatDistanceTo(x, z) < distance)
                            {
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }
    }
}
