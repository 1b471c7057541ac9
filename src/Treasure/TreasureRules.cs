/*
 * Holds the treasure game's fixed tables and the functions that read them: tiers for creatures,
 * bosses and biomes, map and chest prefab names, localization keys, guardian counts, and drop and
 * chain chances. Every level-indexed lookup goes through ClampLevel, so a level out of range reads
 * the level 0 or level 6 row instead of throwing. RollLoot has a set order of work. It draws
 * coins, gems, materials, meads, upgrade items and, on level 6, an artifact from the caller's
 * IRandom. Repeated names are merged through Add, and entries are chosen through Pick.
 * AllLootNames and AllGuardianNames flatten the same tables into name sets.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Treasure
{
    // Level 0..6 is the prefab suffix of a map and its chest; a level's tier is the
    // level + 1, and it picks the matching name, biome and guardian tables.
    internal static class TreasureRules
    {
        /// <summary>
        /// MaxLevel is the highest level index.
        /// </summary>
        internal const int MaxLevel = 6;
        /// <summary>
        /// Levels counts levels 0..6. Every per-level array below has exactly this many rows, so
        /// adding a level means growing all of them together with MaxLevel.
        /// </summary>
        internal const int Levels = 7;

        internal const double GuardianDelaySeconds = 2d;
        internal const double UoLootChance = 0.01d;

        /// <summary>
        /// Adds the fixed delay to the time passed in. A chest that appeared at 100.0 has guardians
        /// due at 102.0.
        /// </summary>
        internal static double GuardianDueAt(double appearedAt)
        {
            return appearedAt + GuardianDelaySeconds;
        }

        // Localization keys for the treasure messages.
        internal const string KeyReadShown = "qst_tr_read_shown";
        internal const string KeyBlank = "qst_tr_blank";
        internal const string KeyOff = "qst_tr_off";
        internal const string KeyDigBegin = "qst_tr_dig_begin";
        internal const string KeyOnTop = "qst_tr_on_top";
        internal const string KeyFound = "qst_tr_found";
        internal const string KeyMoved = "qst_tr_moved";
        internal const string KeyBlocked = "qst_tr_blocked";
        internal const string KeyChestUp = "qst_tr_chest_up";
        internal const string KeyTooFar = "qst_tr_too_far";
        internal const string KeyNoActive = "qst_tr_no_active";
        internal const string KeyNotYours = "qst_tr_not_yours";
        internal const string KeyGuarded = "qst_tr_guarded";
        internal const string KeyGone = "qst_tr_gone";
        internal const string KeyChestFar = "qst_tr_chest_far";
        internal const string KeyOpened = "qst_tr_opened";
        internal const string KeyGotMap = "qst_tr_got_map";
        internal const string KeyCloseMiss = "qst_tr_close_miss";
        internal const string KeyBusy = "qst_tr_busy";

        /// <summary>
        /// Name and biome keys line up with levels by index, so entry n belongs to map level n.
        /// </summary>
        private static readonly string[] NameKeys = {
            "qst_tr_map_0", "qst_tr_map_1", "qst_tr_map_2", "qst_tr_map_3", "qst_tr_map_4", "qst_tr_map_5", "qst_tr_map_6",
        };
        private static readonly string[] BiomeKeys = {
            "qst_tr_biome_0", "qst_tr_biome_1", "qst_tr_biome_2", "qst_tr_biome_3", "qst_tr_biome_4", "qst_tr_biome_5", "qst_tr_biome_6",
        };

        /// <summary>
        /// Row n lists the guardian prefabs for level n. Each name in row n has tier n + 1 in
        /// CreatureTiers.
        /// </summary>
        private static readonly string[][] GuardianPools = {
            new[] { "Greyling", "Skeleton_Meadows_noarcher", "Greyling" },
            new[] { "Greydwarf", "Greydwarf_Elite", "Greydwarf_Shaman", "Skeleton_NoArcher" },
            new[] { "Draugr", "Draugr_Elite", "Wraith", "Skeleton_Swamps_noarcher", "Draugr" },
            new[] { "Wolf", "Fenring", "StoneGolem", "Ulv", "Skeleton_Mountains_noarcher" },
            new[] { "Goblin", "GoblinBrute", "GoblinShaman", "Deathsquito", "Goblin" },
            new[] { "Seeker", "SeekerBrute", "Dverger", "Tick", "Seeker" },
            new[] { "Charred_Melee", "Charred_Archer", "Charred_Twitcher", "Asksvin", "Charred_Mage" },
        };

        // Which tier a creature belongs to.
        private static readonly Dictionary<string, int> CreatureTiers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            // Tier 1
            { "Greyling", 1 }, { "Skeleton_Meadows", 1 }, { "Skeleton_Meadows_noarcher", 1 },
            // Tier 2
            { "Greydwarf", 2 }, { "Greydwarf_Elite", 2 }, { "Greydwarf_Shaman", 2 }, { "Troll", 2 },
            { "Troll_sleeping", 2 }, { "TentaRoot_wild", 2 }, { "Skeleton", 2 }, { "Skeleton_NoArcher", 2 },
            { "Ghost", 2 }, { "Ghost_sleeping", 2 }, { "Ghost_old", 2 },
            { "Skeleton_Hildir", 2 }, { "Skeleton_Hildir_nochest", 2 },
            // Tier 3
            { "Draugr", 3 }, { "Draugr_sleeping", 3 }, { "Draugr_Ranged", 3 }, { "Draugr_Ranged_sleeping", 3 },
            { "Draugr_Elite", 3 }, { "Draugr_Elite_sleeping", 3 }, { "Wraith", 3 }, { "Blob", 3 },
            { "BlobElite", 3 }, { "Abomination", 3 }, { "Writhan", 3 }, { "Skeleton_Swamps", 3 },
            { "Skeleton_Swamps_noarcher", 3 }, { "Skeleton_Poison", 3 }, { "Surtling", 3 }, { "Serpent", 3 },
            // Tier 4
            { "Wolf", 4 }, { "Ulv", 4 }, { "Fenring", 4 }, { "Fenring_Cultist", 4 }, { "Hatchling", 4 },
            { "StoneGolem", 4 }, { "BlobFrost", 4 }, { "Skeleton_Mountains", 4 }, { "Skeleton_Mountains_noarcher", 4 },
            { "Fenring_Cultist_Hildir", 4 }, { "Fenring_Cultist_Hildir_nochest", 4 },
            // Tier 5
            { "Goblin", 5 }, { "GoblinArcher", 5 }, { "GoblinShaman", 5 }, { "GoblinBrute", 5 },
            { "GoblinDeepNorth", 5 }, { "Deathsquito", 5 }, { "Unbjorn", 5 }, { "BlobTar", 5 },
            { "GoblinBrute_Hildir", 5 }, { "GoblinShaman_Hildir", 5 }, { "GoblinShaman_Hildir_nochest", 5 },
            { "GoblinBruteBros", 5 }, { "GoblinBruteBros_nochest", 5 },
            // Tier 6
            { "Seeker", 6 }, { "SeekerBrute", 6 }, { "SeekerBrood", 6 }, { "Gjall", 6 }, { "Tick", 6 },
            { "Dverger", 6 }, { "DvergerMage", 6 }, { "DvergerMageFire", 6 }, { "DvergerMageIce", 6 },
            { "DvergerMageSupport", 6 }, { "TheHive", 6 }, { "BogWitchKvastur", 6 },
            // Tier 7
            { "Charred_Melee", 7 }, { "Charred_Archer", 7 }, { "Charred_Twitcher", 7 }, { "Charred_Mage", 7 },
            { "Charred_Melee_Dyrnwyn", 7 }, { "Asksvin", 7 }, { "Asksvin_hatchling", 7 }, { "Volture", 7 },
            { "BlobLava", 7 }, { "BonemawSerpent", 7 }, { "FallenValkyrie", 7 }, { "Morgen", 7 },
            { "Morgen_NonSleeping", 7 }, { "DvergerAshlands", 7 },
            { "Greydwarf_Frozen", 7 }, { "Greydwarf_Shaman_Frozen", 7 }, { "Skeleton_DeepNorth", 7 },
            { "Elaking", 7 }, { "ElakingLantern", 7 }, { "ElakingMole", 7 }, { "JotunWarrior", 7 },
            { "JotunWarriorDualWield", 7 }, { "JotunWitch", 7 }, { "Barka", 7 }, { "TrollFrost", 7 },
            { "DvergerDeepNorth", 7 }, { "BlobMork", 7 }, { "Frysling", 7 }, { "FallenWarrior", 7 }, { "Ghost_Void", 7 },
        };

        // The bosses and their tiers.
        private static readonly Dictionary<string, int> BossTiers = new Dictionary<string, int>(StringComparer.Ordinal)
        {
            { "Eikthyr", 1 }, { "gd_king", 2 }, { "Bonemass", 3 }, { "Dragon", 4 }, { "GoblinKing", 5 },
            { "SeekerQueen", 6 }, { "Fader", 7 }, { "FrozenKing_p3", 7 }, { "Hive", 6 },
        };

        // Critters, passive or special creatures and training dummies that never
        // count towards a map.
        private static readonly HashSet<string> NoMaps = new HashSet<string>(StringComparer.Ordinal)
        {
            "Boar", "Boar_piggy", "Chicken", "Hen", "Deer", "Deer_White", "Hare", "Seal", "Seal_Pup",
            "Moose", "Moose_calf", "Lox", "Lox_Calf", "Wolf_cub", "Bjorn", "Bjorn_sleeping", "Bat", "Bat_Swamp",
            "Neck", "Leech", "Leech_cave", "ShadowPerson", "BlobMorkMini", "FrostWisp", "Mistile",
            "FrozenKing", "FrozenKing_p2", "TrainingDummy", "piece_TrainingDummy", "DvergerTest",
        };

        // Per-level loot tables, indexed by level 0..6.
        private static readonly int[][] CoinRange =
        {
            new[] { 25, 60 }, new[] { 100, 200 }, new[] { 150, 300 }, new[] { 250, 450 },
            new[] { 350, 600 }, new[] { 500, 800 }, new[] { 700, 1200 },
        };
        /// <summary>
        /// These arrays count picks per category, not item amounts. Level 3 makes three gem picks,
        /// four material picks and three mead picks, and each pick may merge into an earlier line.
        /// </summary>
        private static readonly int[] GemStacks = { 2, 2, 3, 3, 4, 5, 6 };
        private static readonly int[] MaterialStacks = { 2, 3, 3, 4, 4, 5, 5 };
        private static readonly int[] MeadStacks = { 1, 2, 2, 3, 3, 3, 3 };
        private static readonly string[][] GemPools =
        {
            new[] { "AmberPearl", "Amber" },
            new[] { "Amber", "AmberPearl", "Ruby" },
            new[] { "Amber", "AmberPearl", "Ruby", "SilverNecklace" },
            new[] { "Ruby", "Amber", "AmberPearl", "SilverNecklace", "Crystal" },
            new[] { "Ruby", "AmberPearl", "SilverNecklace", "Crystal", "Obsidian" },
            new[] { "Ruby", "SilverNecklace", "GemstoneBlue", "GemstoneGreen", "GemstoneRed" },
            new[] { "GemstoneRed", "GemstoneBlue", "GemstoneGreen", "Ruby", "SilverNecklace" },
        };
        /// <summary>
        /// Each entry is name:least:most with invariant integers. RollLoot and AllLootNames cut the
        /// name at the first colon, and RollLoot parses both bounds, so every entry needs both
        /// colons.
        /// </summary>
        private static readonly string[][] MaterialPools =
        {
            new[] { "Flint:8:20", "Resin:8:20", "LeatherScraps:6:15", "DeerHide:3:8", "Feathers:10:25",
                "Coal:8:20", "Stone:15:40", "Wood:20:50", "ArrowFlint:10:25" },
            new[] { "Copper:4:10", "Tin:4:10", "Bronze:3:8", "BronzeNails:10:25", "Coal:10:25",
                "FineWood:10:25", "ElderBark:10:25", "GreydwarfEye:10:25", "TrollHide:2:6", "Root:6:15",
                "ArrowBronze:10:25" },
            new[] { "Iron:4:10", "IronNails:10:25", "Chain:1:3", "Ooze:6:15", "Bloodbag:6:15",
                "Guck:4:10", "WitheredBone:4:10", "Entrails:6:15", "SurtlingCore:2:5",
                "ArrowIron:10:25", "ArrowPoison:10:25" },
            new[] { "Silver:4:10", "WolfPelt:3:8", "WolfFang:3:8", "WolfClaw:3:8", "FreezeGland:4:10",
                "Obsidian:8:20", "Crystal:3:8", "DragonTear:1:3", "Chain:1:3",
                "ArrowSilver:10:20", "ArrowObsidian:10:25", "ArrowFrost:10:20" },
            new[] { "BlackMetal:3:8", "BlackMetalScrap:3:8", "Flax:10:25", "Barley:10:25", "Tar:6:15",
                "Needle:4:10", "LoxPelt:2:5", "LinenThread:8:20", "GoblinTotem:2:6",
                "ArrowNeedle:10:25", "BoltBlackmetal:8:20" },
            new[] { "Eitr:3:8", "Sap:6:15", "Softtissue:4:10", "YggdrasilWood:6:15", "Carapace:4:10",
                "Mandible:2:6", "Chitin:4:10", "JuteBlue:4:10", "BlackCore:1:2",
                "ArrowCarapace:10:25", "BoltCarapace:8:20" },
            new[] { "FlametalNew:2:5", "CharredBone:4:10", "MoltenCore:1:3", "SulfurStone:4:10", "Grausten:6:15",
                "CelestialFeather:1:3", "MorgenSinew:1:3", "BonemawSerpentScale:2:6",
                "ArrowCharred:10:25", "BoltCharred:8:20", "AncientCoin:10:30" },
        };
        /// <summary>
        /// Mead amounts are rolled as 1..3 per pick and are not scaled by the loot multiplier.
        /// </summary>
        private static readonly string[][] MeadPools =
        {
            new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadTasty" },
            new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadTasty", "MeadPoisonResist" },
            new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadPoisonResist", "MeadFrostResist" },
            new[] { "MeadHealthMedium", "MeadStaminaMedium", "MeadFrostResist", "MeadLightfoot" },
            new[] { "MeadHealthMedium", "MeadStaminaMedium", "MeadStrength", "MeadLightfoot" },
            new[] { "MeadHealthMajor", "MeadStaminaMedium", "MeadEitrMinor", "MeadHealthLingering" },
            new[] { "MeadHealthMajor", "MeadStaminaLingering", "MeadEitrLingering", "MeadHealthLingering", "MeadBzerker" },
        };
        // Upgrade items per level, and the chance that one comes from the next level up.
        private static readonly int[] IdolStacks = { 1, 2, 2, 3, 3, 4, 4 };
        /// <summary>
        /// IdolBonus[n] is the chance, per upgrade-item pick on level n, that the item comes from
        /// index n + 1. On level 6 that index is 7.
        /// </summary>
        private static readonly double[] IdolBonus = { 0.15, 0.15, 0.15, 0.25, 0.25, 0.25, 0.25 };
        /// <summary>
        /// Rolled only on level 6, at most one per chest.
        /// </summary>
        private static readonly string[] Artifacts =
        {
            "AncientGemstoneBlack", "AncientGemstoneGreen", "AncientGemstoneOrange", "AncientGemstonePurple",
        };

        // The creatures that guard a chest of the given level.
        internal static IReadOnlyList<string> GuardianPool(int level)
        {
            // Returns the table row itself, typed as a read-only list. A level of 9 reads the
            // level 6 row.
            return GuardianPools[ClampLevel(level)];
        }

        internal static string NameKey(int level)
        {
            return NameKeys[ClampLevel(level)];
        }

        internal static string BiomeKey(int level)
        {
            return BiomeKeys[ClampLevel(level)];
        }

        /// <summary>
        /// ClampLevel(-2) is 0 and ClampLevel(9) is 6. Every array lookup in this class relies on
        /// it to stay inside its seven rows.
        /// </summary>
        internal static int ClampLevel(int level)
        {
            return level < 0 ? 0 : (level > MaxLevel ? MaxLevel : level);
        }

        // The level is kept in the map's prefab name.
        internal static string MapPrefab(int level)
        {
            // MapPrefab(3) gives "QuestMod_TreasureMap_3". Invariant formatting keeps the name the
            // same under any current culture.
            return "QuestMod_TreasureMap_" + ClampLevel(level).ToString(CultureInfo.InvariantCulture);
        }

        internal static string ChestPrefab(int level)
        {
            // Uses the same suffix scheme as MapPrefab, but LevelOfPrefab only recognises the map
            // prefix, so chest names give -1 there.
            return "QuestMod_TreasureChest_" + ClampLevel(level).ToString(CultureInfo.InvariantCulture);
        }

        // -1 for anything that is not a treasure map prefab.
        internal static int LevelOfPrefab(string prefab)
        {
            const string prefix = "QuestMod_TreasureMap_";
            // Only the map prefix followed by exactly one character passes, so
            // "QuestMod_TreasureMap_12" fails on length.
            if (prefab == null || !prefab.StartsWith(prefix, StringComparison.Ordinal) || prefab.Length != prefix.Length + 1)
            {
                return -1;
            }
            // Subtracting '0' turns a digit character into its value. Any other character lands
            // outside 0..MaxLevel, and '7' gives 7, which is also rejected.
            int digit = prefab[prefix.Length] - '0';
            return digit < 0 || digit > MaxLevel ? -1 : digit;
        }

        internal static int TierOfLevel(int level)
        {
            // TierOfLevel(0) is 1 and TierOfLevel(6) is 7.
            return ClampLevel(level) + 1;
        }

        // 0 for an unknown biome.
        internal static int TierOfBiome(string biome)
        {
            // Matching is exact and case-sensitive, so "meadows" falls to the default of 0.
            switch (biome)
            {
                case "Meadows": return 1;
                case "BlackForest": return 2;
                case "Swamp": return 3;
                case "Mountain": return 4;
                case "Plains": return 5;
                case "Mistlands": return 6;
                case "AshLands": return 7;
                case "DeepNorth": return 7;
                default: return 0;
            }
        }

        // A level fits a biome of the same tier.
        internal static bool BiomeFitsLevel(string biome, int level)
        {
            // An unknown biome has tier 0, which never equals a level's tier of 1..7, so it fits
            // no level. Both AshLands and DeepNorth fit level 6.
            return TierOfBiome(biome) == TierOfLevel(level);
        }

        // Three guardians on level 0, none on level 1, four on every other level.
        internal static int GuardianCount(int level)
        {
            // Clamping first means a negative level counts as level 0 and gets three guardians.
            level = ClampLevel(level);
            if (level == 1)
            {
                return 0;
            }
            return level == 0 ? 3 : 4;
        }

        internal static int GuardiansFor(int level, double scale)
        {
            // Rounds halves away from zero. Level 2 with scale 0.625 gives 2.5, which becomes 3.
            // Level 1 stays 0 at any scale.
            return (int)Math.Round(GuardianCount(level) * scale, MidpointRounding.AwayFromZero);
        }

        internal static bool GuardiansLock(int level, int lockToLevel)
        {
            // A negative lockToLevel turns locking off. With lockToLevel 2, levels 0 to 2 lock and
            // level 3 does not. Level 9 is clamped to 6 first.
            return lockToLevel >= 0 && ClampLevel(level) <= lockToLevel;
        }

        // 0 for a creature that never counts towards a map, -1 for an unknown one.
        internal static int CreatureTier(string prefab)
        {
            if (string.IsNullOrEmpty(prefab))
            {
                return 0;
            }
            // NoMaps is checked before the tier tables, so a name listed there gives 0 even if a
            // table also has it.
            if (NoMaps.Contains(prefab))
            {
                return 0;
            }
            int tier;
            if (CreatureTiers.TryGetValue(prefab, out tier))
            {
                return tier;
            }
            // Bosses are looked up only after CreatureTiers, so a name in both tables takes its
            // creature tier.
            if (BossTiers.TryGetValue(prefab, out tier))
            {
                return tier;
            }
            // Name patterns are tested only after both tables miss. "Greydwarf_Summoned" gives 0,
            // but a listed name keeps its tier even if it matches a pattern.
            if (prefab.StartsWith("Aspect_", StringComparison.Ordinal)
                || prefab.EndsWith("_spiritcaller", StringComparison.Ordinal)
                || prefab.EndsWith("_Summoned", StringComparison.Ordinal)
                || prefab.EndsWith("_Friendly", StringComparison.Ordinal)
                || prefab.EndsWith("_aspect", StringComparison.Ordinal)
                || prefab.EndsWith("_Fader", StringComparison.Ordinal)
                || prefab.StartsWith("staff_", StringComparison.Ordinal)
                || prefab.StartsWith("Tendril", StringComparison.Ordinal)
                || prefab == "TentaRoot" || prefab == "BlobAspect"
                || prefab.StartsWith("BDS_", StringComparison.Ordinal))
            {
                return 0;
            }
            // An unknown creature, such as one added by another mod.
            return -1;
        }

        internal static bool IsBossPrefab(string prefab)
        {
            // The null test comes first because Dictionary.ContainsKey throws on a null key.
            return prefab != null && BossTiers.ContainsKey(prefab);
        }

        // A boss kill yields a map one level above that of its tier's creatures.
        internal static int LevelForKill(int tier, bool boss)
        {
            // A tier 3 creature gives level 2 and a tier 3 boss gives level 3. A tier 7 boss
            // clamps to 6, and a non-boss tier of 0 or below clamps to 0.
            return ClampLevel(boss ? tier : tier - 1);
        }

        internal static double DropChance(double percent, double bossPercent, bool boss, int creatureLevel, double starBonus = 0.4d)
        {
            // The percentages are turned into a probability, so 2 becomes 0.02.
            double chance = (boss ? bossPercent : percent) / 100d;
            // Each level above the first adds starBonus times the base chance.
            if (!boss && creatureLevel > 1)
            {
                // With percent 2, creatureLevel 3 and the default bonus of 0.4, the result is 0.02
                // × (1 + 0.8) = 0.036. Bosses skip this step.
                chance *= 1d + starBonus * (creatureLevel - 1);
            }
            // The result is held within 0..1 whatever the inputs.
            return chance < 0d ? 0d : (chance > 1d ? 1d : chance);
        }

        // Only a level 0 chest can chain into another map.
        internal static double ChainChance(int level)
        {
            // The level is not clamped here, so any level other than 0, including negatives, gives
            // 0.
            return level == 0 ? 0.75 : 0d;
        }

        // An upgrade item's name: "Upgrader", the index, then Armor or Weapon.
        internal static string IdolName(int index, bool armour)
        {
            // IdolName(3, true) gives "Upgrader3Armor".
            return "Upgrader" + index.ToString(CultureInfo.InvariantCulture) + (armour ? "Armor" : "Weapon");
        }

        private static int Range(IRandom rng, int least, int most)
        {
            // Both bounds are inclusive. Range(rng, 25, 60) calls Next(36) and yields 25..60.
            return least + rng.Next(most - least + 1);
        }

        // Rolls a chest's loot, scaled by the multiplier and limited to items that exist.
        internal static List<LootLine> RollLoot(
            int level,
            IRandom rng,
            double multiplier,
            bool idols,
            Func<string, bool> exists)
        {
            level = ClampLevel(level);
            // The same seed and the same answers from exists give the same loot. Changing the
            // order or number of draws below changes every later result for that seed.
            var lines = new List<LootLine>();
            if (multiplier <= 0d)
            {
                // A zero or negative multiplier falls back to 1, so scaling never wipes out
                // amounts.
                multiplier = 1d;
            }
            // A null exists callback treats every name as available. pearl checks a material entry
            // by the part before its first colon.
            Func<string, bool> has = name => exists == null || exists(name);
            Func<string, bool> pearl = s => has(s.Substring(0, s.IndexOf(':')));
            // Math.Round rounds halves to even here, and any amount is raised to at least 1. A
            // base of 2 with multiplier 0.25 gives 0.5, which rounds to 0 and is then raised to 1.
            Func<int, int> scaled = n => Math.Max(1, (int)Math.Round(n * multiplier));

            if (has("Coins"))
            {
                // Example: on level 0 a roll of 40 with multiplier 1.5 gives 60 coins.
                lines.Add(new LootLine { Item = "Coins", Amount = scaled(Range(rng, CoinRange[level][0], CoinRange[level][1])) });
            }

            // Crystal and Obsidian come in larger stacks than the other gems.
            var gems = GemPools[level];
            for (int i = 0; i < GemStacks[level]; i++)
            {
                // A pick can be null when no gem in the row exists. That iteration then adds
                // nothing.
                string gem = Pick(gems, rng, has);
                if (gem != null)
                {
                    bool shard = gem == "Crystal" || gem == "Obsidian";
                    // Before scaling, Crystal and Obsidian give 2..5 per pick and other gems give
                    // 1..2.
                    Add(lines, gem, scaled(Range(rng, shard ? 2 : 1, shard ? 5 : 2)));
                }
            }

            // Materials carry their own amount range as name:least:most.
            var materials = MaterialPools[level];
            for (int i = 0; i < MaterialStacks[level]; i++)
            {
                string pick = Pick(materials, rng, pearl);
                if (pick != null)
                {
                    string[] p = pick.Split(':');
                    // The bounds come from the entry string, so "Chain:1:3" yields 1..3 before
                    // scaling.
                    Add(lines, p[0], scaled(Range(rng, Int32.Parse(p[1], CultureInfo.InvariantCulture), Int32.Parse(p[2], CultureInfo.InvariantCulture))));
                }
            }

            var meads = MeadPools[level];
            for (int i = 0; i < MeadStacks[level]; i++)
            {
                string mead = Pick(meads, rng, has);
                if (mead != null)
                {
                    Add(lines, mead, Range(rng, 1, 3));
                }
            }

            // Upgrade items stack by name; some come from the next level up.
            if (idols)
            {
                for (int i = 0; i < IdolStacks[level]; i++)
                {
                    // NextDouble and then Next(2) are drawn on every iteration whether or not the
                    // item exists, so the draw count here depends only on IdolStacks. On level 6 a
                    // bonus pick reads index 7.
                    int pool = level + (rng.NextDouble() < IdolBonus[level] && level < 7 ? 1 : 0);
                    // A draw of 0 gives the Armor form and a draw of 1 gives Weapon.
                    string idol = IdolName(pool, rng.Next(2) == 0);
                    if (has(idol))
                    {
                        bool stacked = false;
                        // Upgrade items merge only with earlier upgrade lines, never with lines
                        // that came from Add.
                        foreach (LootLine line in lines)
                        {
                            if (line.Idol && line.Item == idol)
                            {
                                line.Amount += 1;
                                stacked = true;
                                break;
                            }
                        }
                        if (!stacked)
                        {
                            lines.Add(new LootLine { Item = idol, Amount = 1, Idol = true });
                        }
                    }
                }
            }

            if (level == 6)
            {
                // Pick draws from the random source only on this level, so levels 0..5 end their
                // draws after the upgrade items.
                string artifact = Pick(Artifacts, rng, has);
                if (artifact != null)
                {
                    lines.Add(new LootLine { Item = artifact, Amount = 1 });
                }
            }

            return lines;
        }

        /// <summary>
        /// Merges into the first non-upgrade line with the same name, keeping lines in first-seen
        /// order. Otherwise it appends a new line.
        /// </summary>
        private static void Add(List<LootLine> lines, string item, int amount)
        {
            foreach (LootLine line in lines)
            {
                if (!line.Idol && line.Item == item)
                {
                    line.Amount += amount;
                    return;
                }
            }
            lines.Add(new LootLine { Item = item, Amount = amount });
        }

        // Up to eight random picks, then the first entry that exists.
        private static string Pick(string[] pool, IRandom rng, Func<string, bool> has)
        {
            // An empty or null pool returns null without drawing.
            if (pool == null || pool.Length == 0)
            {
                return null;
            }
            // Up to eight uniform draws. The number consumed depends on has, so which items exist
            // shifts all later rolls.
            for (int probe = 0; probe < 8; probe++)
            {
                string pick = pool[rng.Next(pool.Length)];
                if (has(pick))
                {
                    return pick;
                }
            }
            // If all eight draws miss, the first existing entry in list order is used. If none
            // exists, the result is null.
            foreach (string pick in pool)
            {
                if (has(pick))
                {
                    return pick;
                }
            }
            return null;
        }

        // Every item name the rolls can produce.
        internal static IEnumerable<string> AllLootNames()
        {
            // Coins is always included, even though RollLoot adds it only when it exists. The set
            // removes names shared between levels.
            var names = new HashSet<string>(StringComparer.Ordinal) { "Coins" };
            foreach (string[] pool in GemPools)
            {
                foreach (string name in pool)
                {
                    names.Add(name);
                }
            }
            foreach (string[] pool in MaterialPools)
            {
                foreach (string pick in pool)
                {
                    names.Add(pick.Substring(0, pick.IndexOf(':')));
                }
            }
            foreach (string[] pool in MeadPools)
            {
                foreach (string mead in pool)
                {
                    names.Add(mead);
                }
            }
            // The loop runs from 0 to Levels inclusive, so it covers indices 0..7. That is sixteen
            // names, matching the index 7 that a level 6 bonus pick can reach.
            for (int i = 0; i <= Levels; i++)
            {
                names.Add(IdolName(i, true));
                names.Add(IdolName(i, false));
            }
            foreach (string artifact in Artifacts)
            {
                names.Add(artifact);
            }
            return names;
        }

        internal static IEnumerable<string> AllGuardianNames()
        {
            // Names repeated within or across rows appear once.
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (string[] pool in GuardianPools)
            {
                foreach (string creature in pool)
                {
                    names.Add(creature);
                }
            }
            return names;
        }
    }
}
