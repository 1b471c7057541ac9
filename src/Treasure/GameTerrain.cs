/*
 * Answers the spot search's terrain questions from the game's world generator: the biome name, the
 * generated height and the water level at a point. BiomeAt and HeightAt read
 * WorldGenerator.instance directly, so they need a generated world; only the water level has a
 * fallback.
 */
using UnityEngine;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// The game's world generator seen through the spot search's terrain interface.
    /// </summary>
    internal sealed class GameTerrain : ISpotTerrain
    {
        /// <summary>The biome's name at a point.</summary>
        public string BiomeAt(float x, float z)
        {
            // Any biome value not named here gives "Other".
            switch (WorldGenerator.instance.GetBiome(x, z))
            {
                case Heightmap.Biome.Meadows: return "Meadows";
                case Heightmap.Biome.BlackForest: return "BlackForest";
                case Heightmap.Biome.Swamp: return "Swamp";
                case Heightmap.Biome.Mountain: return "Mountain";
                case Heightmap.Biome.Plains: return "Plains";
                case Heightmap.Biome.Mistlands: return "Mistlands";
                case Heightmap.Biome.AshLands: return "AshLands";
                case Heightmap.Biome.DeepNorth: return "DeepNorth";
                case Heightmap.Biome.Ocean: return "Ocean";
                default: return "Other";
            }
        }

        /// <summary>The generated terrain height at a point.</summary>
        public float HeightAt(float x, float z)
        {
            return WorldGenerator.instance.GetHeight(x, z);
        }

        /// <summary>The zone system's water level, 30 without one.</summary>
        public float WaterLevel
        {
            get { return ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f; }
        }
    }

    /// <summary>
    /// The ground as the game has it now, where the zone system can read it.
    /// </summary>
    internal sealed class LiveGround
    {
        /// <summary>The live ground height at a point, null where it can't be read.</summary>
        internal float? TryHeightAt(float x, float z)
        {
            return ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z), out float height) ? height : (float?)null;
        }

        /// <summary>The live height when it is sane, else the generated one.</summary>
        internal float HeightAt(float x, float z, float generated)
        {
            return TreasureGround.Pick(generated, TryHeightAt(x, z));
        }
    }
}
