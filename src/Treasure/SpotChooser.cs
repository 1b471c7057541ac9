/*
 * Picks a chest spot by rejection sampling. Choose draws seeded random points over a disc around
 * the world centre and checks each one in turn: distance from the start, biome at the point and at
 * four points around it, dryness, slope, nearby buildings, named locations, and other spots. It
 * returns the first point that passes, or a SpotResult that counts what each check rejected.
 * GuardianSpot is a separate helper that finds dry ground near a chest.
 */
using System;
using System.Collections.Generic;
namespace QuestMod.Quests.Treasure
{
    /* Where a map's chest is meant to be: which biome it asks, what the ground there is like,
       what else is there, how far off it may be, and how long the search may go on for. The
       game supplies height and biome through the ISpotTerrain; this file decides. */
    static class SpotChooser
    {
        internal static SpotResult Choose(ISpotTerrain terrain, int level, ulong seed,
            SpotPoint start, SpotPointIndex buildings, IList<SpotCircle> places, IList<SpotPoint> inUse,
            SpotLimits limits)
        {
            if (terrain == null)
            {
                throw new ArgumentNullException("terrain");
            }
            // Null limits fall back to the defaults, and the level is clamped before it is used.
            limits = limits ?? new SpotLimits();
            level = TreasureRules.ClampLevel(level);
            SpotResult result = new SpotResult { Seed = seed };
            // The same seed, terrain and inputs always give the same sequence of points and so the
            // same result.
            SeededRandom random = new SeededRandom(seed);
            // A level counts as swamp when its tier is the swamp biome's tier; swamp spots get
            // more tries and a lower dry margin.
            bool swamp = TreasureRules.TierOfLevel(level) == TreasureRules.TierOfBiome("Swamp");
            // Worked out in long before capping: 1500 tries with a factor of 3 gives 4500. The
            // result is then held between 1 and HardMaxTries, so zero or negative tries still give
            // one attempt.
            long budget = (long)limits.Tries * (swamp ? Math.Max(1, limits.SwampTriesFactor) : 1);
            int tries = (int)Math.Max(1L, Math.Min(budget, SpotLimits.HardMaxTries));
            float water = terrain.WaterLevel;
            // Turns the angle into a rise over run: 25 degrees gives about 0.466.
            float maxSlope = (float)Math.Tan(limits.MaxSlopeDegrees * Math.PI / 180.0);
            const float reach = SpotLimits.Reach;
            for (int i = 0; i < tries; i++)
            {
                result.Tries = i + 1;
                double angle = random.NextDouble() * Math.PI * 2.0;
                // Taking the square root spreads the points evenly over the disc's area; without
                // it, points would bunch near the centre.
                double distance = Math.Sqrt(random.NextDouble()) * limits.WorldRadius;
                float x = (float)(Math.Cos(angle) * distance);
                float z = (float)(Math.Sin(angle) * distance);
                // The cheap distance test comes before any terrain lookup.
                if (start.FlatDistanceTo(x, z) < limits.StartClear)
                {
                    result.Rejected[(int)SpotReject.NearStart]++;
                    continue;
                }
                if (!TreasureRules.BiomeFitsLevel(terrain.BiomeAt(x, z), level))
                {
                    result.Rejected[(int)SpotReject.WrongBiome]++;
                    continue;
                }
                float margin = limits.BiomeMargin;
                // Rejects a point that has a different biome within BiomeMargin to any of its four
                // sides.
                if (!TreasureRules.BiomeFitsLevel(terrain.BiomeAt(x + margin, z), level) ||
                    !TreasureRules.BiomeFitsLevel(terrain.BiomeAt(x - margin, z), level) ||
                    !TreasureRules.BiomeFitsLevel(terrain.BiomeAt(x, z + margin), level) ||
                    !TreasureRules.BiomeFitsLevel(terrain.BiomeAt(x, z - margin), level))
                {
                    result.Rejected[(int)SpotReject.BoundaryRisk]++;
                    continue;
                }
                float height = terrain.HeightAt(x, z);
                float north = terrain.HeightAt(x + reach, z);
                float south = terrain.HeightAt(x - reach, z);
                float east = terrain.HeightAt(x, z + reach);
                float west = terrain.HeightAt(x, z - reach);
                // All five samples must stand above the water by the margin: 1 m normally, 0.3 m
                // in swamp.
                float dryMargin = water + (swamp ? limits.SwampDryMargin : limits.DryMargin);
                if (height < dryMargin || north < dryMargin || south < dryMargin ||
                    east < dryMargin || west < dryMargin)
                {
                    result.Rejected[(int)SpotReject.TooWet]++;
                    continue;
                }
                // Central differences over 2×Reach, that is 6 m: north 10 and south 8 give 0.333
                // on X. With level east–west ground, the slope magnitude of 0.333 is under 0.466,
                // so the point passes.
                float slopeX = (north - south) / (2f * reach);
                float slopeZ = (east - west) / (2f * reach);
                if (Math.Sqrt(slopeX * slopeX + slopeZ * slopeZ) > maxSlope)
                {
                    result.Rejected[(int)SpotReject.TooSteep]++;
                    continue;
                }
                if (buildings != null && buildings.AnyWithin(x, z, limits.BuildingClear))
                {
                    result.Rejected[(int)SpotReject.NearBuilding]++;
                    continue;
                }
                if (InPlace(places, x, z, limits.LocationMargin))
                {
                    result.Rejected[(int)SpotReject.NearLocation]++;
                    continue;
                }
                // A plain linear scan over the spots in use, unlike the grid used for buildings.
                if (Near(inUse, x, z, limits.SpotSpacing))
                {
                    result.Rejected[(int)SpotReject.TooClose]++;
                    continue;
                }
                result.Found = true;
                result.X = x;
                result.Z = z;
                // Y is the ground height at the centre sample.
                result.Y = height;
                return result;
            }
            // With no spot found, Tries equals the full budget.
            return result;
        }

        private static bool InPlace(IList<SpotCircle> places, float x, float z, float margin)
        {
            if (places == null)
            {
                return false;
            }
            for (int i = 0; i < places.Count; i++)
            {
                SpotCircle place = places[i];
                float dx = place.X - x;
                float dz = place.Z - z;
                float limit = place.Radius + margin;
                if (dx * dx + dz * dz < limit * limit)
                {
                    return true;
                }
            }
            return false;
        }

        private static bool Near(IList<SpotPoint> spots, float x, float z, float distance)
        {
            if (spots == null)
            {
                return false;
            }
            for (int i = 0; i < spots.Count; i++)
            {
                if (spots[i].FlatDistanceTo(x, z) < distance)
                {
                    return true;
                }
            }
            return false;
        }

        /* A place a guardian can be set down on: the first of ten random points five to nine
           metres from the chest that stands above the water by the margin, else the first such
           point on rings three to fifteen metres out, else the chest itself. */
        internal static bool GuardianSpot(float cx, float cz, Func<float, float, float> ground, float water,
            float margin, Func<double> dice, out float gx, out float gz)
        {
            // A point counts only if its ground is at least water plus margin.
            float top = water + margin;
            for (int i = 0; i < 10; i++)
            {
                double angle = dice() * Math.PI * 2.0;
                double distance = 5.0 + dice() * 4.0;
                gx = cx + (float)(Math.Cos(angle) * distance);
                gz = cz + (float)(Math.Sin(angle) * distance);
                if (ground(gx, gz) >= top)
                {
                    return true;
                }
            }
            // The fallback is fixed, not random: rings 3 to 15 m out, 16 points each 22.5 degrees
            // apart, 208 points in all, and the first dry one is used.
            for (int ring = 3; ring <= 15; ring++)
            {
                for (int i = 0; i < 16; i++)
                {
                    double angle = i * Math.PI * 2.0 / 16.0;
                    gx = cx + (float)(Math.Cos(angle) * ring);
                    gz = cz + (float)(Math.Sin(angle) * ring);
                    if (ground(gx, gz) >= top)
                    {
                        return true;
                    }
                }
            }
            // Returns false but still sets the chest's own coordinates, so the caller always has a
            // place to use.
            gx = cx;
            gz = cz;
            return false;
        }
    }
}
