/*
 * Builds seven treasure map items and seven hoard chests on demand by cloning donor prefabs, then
 * adds them to the ObjectDB item list and the ZNetScene prefab registry. Harmony postfixes on
 * ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake call the two Register overloads. Each
 * overload first calls EnsureBuilt to fill any still-empty slot in the shared Maps and Chests
 * arrays. A slot whose donor is missing stays null and is tried again on the next registration,
 * and chests are only built once a scene is available. LevelOf reads a level back from a carried
 * map's prefab name or item name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QuestMod.Quests.Treasure
{
    /// <summary>
    /// Builds the treasure maps and hoard chests as clones of the game's own prefabs and
    /// registers them with the object database and the scene's prefab registry.
    /// </summary>
    internal static class TreasureItems
    {
        /// <summary>
        /// Chest donors per level, tried in order; the first one present with a Container is cloned.
        /// </summary>
        private static readonly string[][] ChestDonors =
        {
            new[] { "TreasureChest_meadows_buried", "TreasureChest_meadows", "TreasureChest_meadows_01", "piece_chest_wood" },
            new[] { "TreasureChest_blackforest", "TreasureChest_meadows", "piece_chest_wood" },
            new[] { "TreasureChest_swamp", "TreasureChest_sunkencrypt", "piece_chest" },
            new[] { "TreasureChest_mountains", "TreasureChest_mountaincave", "piece_chest" },
            new[] { "TreasureChest_heath", "TreasureChest_plains_stone", "piece_chest_blackmetal" },
            new[] { "TreasureChest_dvergrtown", "TreasureChest_dvergrtower", "piece_chest_blackmetal" },
            new[] { "Morkhalla_ChestAncient", "TreasureChest_ashland_stone", "piece_chest_blackmetal" },
        };

        /// <summary>
        /// Maps are cloned from the world's own <c>DeerHide</c> item.
        /// </summary>
        internal const string MapDonor = "DeerHide";
        /// <summary>
        /// The map prefabs, indexed by level 0–6, each null until BuildMap succeeds for that level.
        /// </summary>
        private static readonly GameObject[] Maps = new GameObject[7];

        /// <summary>The hoard chests, one per level.</summary>
        private static readonly GameObject[] Chests = new GameObject[7];

        /// <summary>
        /// Stored without the leading "$", which is prepended when the description is assigned.
        /// </summary>
        internal const string DescriptionKey = "qst_tr_map_desc";
        internal const string ChestNameKey = "qst_tr_chest_name";
        /// <summary>
        /// Includes the "$", so a level-3 map gets the shared name "$qst_tr_map_3", which is the
        /// form LevelOf parses.
        /// </summary>
        private const string NameHead = "$qst_tr_map_";

        /// <summary>
        /// Inactive holder that keeps the cloned prefabs for the whole session.
        /// </summary>
        private static GameObject _box;

        internal static GameObject MapPrefab(int level)
        {
            // The level passes through TreasureRules.ClampLevel before indexing, and the slot can
            // still be null if that prefab was never built.
            return Maps[TreasureRules.ClampLevel(level)];
        }

        internal static GameObject ChestPrefab(int level)
        {
            return Chests[TreasureRules.ClampLevel(level)];
        }

        internal static void Register(ObjectDB db)
        {
            try
            {
                // An ObjectDB with no items yet is skipped, because it cannot supply the map
                // donor.
                if (db == null || db.m_items == null || db.m_items.Count == 0)
                {
                    return;
                }
                // ZNetScene.instance may be null here, and then only maps can be built.
                EnsureBuilt(db, ZNetScene.instance);
                var added = false;
                foreach (var m in Maps)
                {
                    if (m == null)
                    {
                        continue;
                    }
                    var hash = m.name.GetStableHashCode();
                    // A map is skipped if it is already present by reference, or if any item has
                    // the same stable name hash, so repeated Awake or CopyOtherDB calls add no
                    // duplicates.
                    if (!db.m_items.Contains(m) && !db.m_items.Any(i => i != null && i.name.GetStableHashCode() == hash))
                    {
                        db.m_items.Add(m);
                        added = true;
                    }
                }
                if (added)
                {
                    // Only rebuilds the lookup tables when a map was actually added.
                    db.UpdateRegisters();
                }
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"treasure: could not register the map items: {ex}");
            }
        }

        /// <summary>
        /// Registers maps and chests with the scene's prefab registry, overriding any stale
        /// entry under the same name hash.
        /// </summary>
        internal static void Register(ZNetScene zns)
        {
            try
            {
                if (zns == null || zns.m_prefabs == null || zns.m_prefabs.Count == 0)
                {
                    return;
                }
                EnsureBuilt(ObjectDB.instance, zns);
                var added = 0;
                // Maps come first, then chests, so up to 14 prefabs are handled.
                foreach (var prefab in Maps.Concat(Chests))
                {
                    if (prefab == null)
                    {
                        continue;
                    }
                    if (!zns.m_prefabs.Contains(prefab))
                    {
                        zns.m_prefabs.Add(prefab);
                    }
                    // Assigning by hash replaces any earlier prefab registered under the same
                    // name, so lookups resolve to these clones.
                    zns.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
                    // Counts each non-null prefab handled in this pass, whether or not it was
                    // newly added to m_prefabs.
                    added++;
                }
                Plugin.Log?.LogInfo(
                    $"treasure: registered {added} of {14} prefabs with the world's objects ({Maps.Count(m => m != null)} maps, {Chests.Count(c => c != null)} chests)");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError($"treasure: could not register the treasure prefabs: {ex}");
            }
        }

        private static GameObject Box()
        {
            if (_box == null)
            {
                // Clones made under an inactive parent are themselves inactive in the hierarchy,
                // so their components do not start running while they serve as prefabs.
                _box = new GameObject("QuestMod_TreasurePrefabs");
                _box.SetActive(false);
                // Keeps the holder and its clones alive across scene loads for the whole session.
                UnityEngine.Object.DontDestroyOnLoad(_box);
            }
            return _box;
        }

        private static GameObject Donor(ObjectDB db, ZNetScene zns, string name)
        {
            // Looks in the item database first and falls back to the scene registry; either
            // argument may be null.
            var go = db != null ? db.GetItemPrefab(name) : null;
            if (go == null && zns != null)
            {
                go = zns.GetPrefab(name);
            }
            return go;
        }

        /// <summary>
        /// Levels whose missing-chest warning has already been logged.
        /// </summary>
        private static readonly HashSet<int> WarnedChest = new HashSet<int>();

        /// <summary>
        /// Destroys every component of type <typeparamref name="T"/> on the clone and its children.
        /// </summary>
        private static void Strip<T>(GameObject go) where T : Component
        {
            // Passing true also reaches components on inactive children.
            foreach (var c in go.GetComponentsInChildren<T>(true))
            {
                if (c != null)
                {
                    // Immediate destruction removes the components before the clone is registered
                    // or used.
                    UnityEngine.Object.DestroyImmediate(c);
                }
            }
        }

        /// <summary>
        /// The level of a treasure map. The prefab name wins over the item name; a map whose
        /// drop link is gone still carries its level in the name.
        /// </summary>
        internal static int LevelOf(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return -1;
            }
            if (item.m_dropPrefab != null)
            {
                var fromPrefab = TreasureRules.LevelOfPrefab(item.m_dropPrefab.name);
                if (fromPrefab >= 0)
                {
                    return fromPrefab;
                }
            }
            var name = item.m_shared.m_name ?? "";
            // The name must be exactly the prefix plus one character, which rules out multi-digit
            // suffixes.
            if (name.Length == NameHead.Length + 1 && name.StartsWith(NameHead, StringComparison.Ordinal))
            {
                // The character minus '0' gives its digit value: '4' gives 4, '9' gives 9 and is
                // rejected below, and a non-digit falls outside 0–6 and is rejected too.
                var digit = name[NameHead.Length] - '0';
                if (digit >= 0 && digit <= 6)
                {
                    return digit;
                }
            }
            return -1;
        }

        private static void EnsureBuilt(ObjectDB db, ZNetScene zns)
        {
            // Only empty slots are built, so repeated calls are cheap and fill in whatever became
            // available since the last call.
            for (var i = 0; i < 7; i++)
            {
                if (Maps[i] == null)
                {
                    Maps[i] = BuildMap(db, zns, i);
                }
                if (Chests[i] == null && zns != null)
                {
                    Chests[i] = BuildChest(zns, i);
                }
            }
            // Logged once, and only after all 14 prefabs exist.
            if (!_builtLogged && Maps.All(m => m != null) && Chests.All(c => c != null))
            {
                _builtLogged = true;
                Plugin.Log?.LogInfo("treasure: the treasure prefabs are built: maps from " + MapDonor + "; chests from " + string.Join(", ", ChestMade));
            }
        }

        private static bool _builtLogged;
        /// <summary>
        /// The donor name actually used for each level's chest, used only in the build log.
        /// </summary>
        private static readonly string[] ChestMade = new string[7];
        private static bool _warnedMap;

        private static GameObject BuildMap(ObjectDB db, ZNetScene zns, int level)
        {
            var donor = Donor(db, zns, MapDonor);
            // The clone needs an ItemDrop to carry the item data that is rewritten below.
            if (donor == null || donor.GetComponent<ItemDrop>() == null)
            {
                // Said once.
                if (!_warnedMap)
                {
                    _warnedMap = true;
                    Plugin.Log?.LogInfo($"treasure: this ObjectDB ({db?.m_items?.Count ?? 0} items) has no {MapDonor}: the treasure maps wait for one that has");
                }
                // Returning null leaves the slot empty, so a later ObjectDB that has the donor can
                // still build it.
                return null;
            }
            // The false argument means the clone takes its transform values relative to the holder
            // rather than keeping the donor's world position.
            var go = UnityEngine.Object.Instantiate(donor, Box().transform, false);
            go.name = TreasureRules.MapPrefab(level);
            var drop = go.GetComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            // Invariant culture keeps the level digit in ASCII, which LevelOf relies on.
            shared.m_name = NameHead + level.ToString(CultureInfo.InvariantCulture);
            shared.m_description = "$" + DescriptionKey;
            shared.m_itemType = ItemDrop.ItemData.ItemType.Misc;
            // Single stack and single quality make every map a separate, plain item.
            shared.m_maxStackSize = 1;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.1f;
            shared.m_value = 0;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            shared.m_variants = 0;
            shared.m_useDurability = false;
            drop.m_itemData.m_stack = 1;
            drop.m_itemData.m_quality = 1;
            return go;
        }
        private static GameObject BuildChest(ZNetScene zns, int level)
        {
            GameObject donor = null;
            string used = null;
            // Tried in listed order. For level 2, TreasureChest_swamp is used if present with a
            // Container, otherwise TreasureChest_sunkencrypt, then piece_chest.
            foreach (var name in ChestDonors[level])
            {
                var candidate = zns.GetPrefab(name);
                // The Container may sit on a child object, including an inactive one.
                if (candidate != null && candidate.GetComponentInChildren<Container>(true) != null)
                {
                    donor = candidate;
                    used = name;
                    break;
                }
            }
            if (donor == null)
            {
                // HashSet.Add returns true only the first time, so each level warns once.
                if (WarnedChest.Add(level))
                {
                    Plugin.Log?.LogWarning($"treasure: none of {string.Join(", ", ChestDonors[level])} is in this game with a Container: the level {level} chest waits");
                }
                return null;
            }

            var go = UnityEngine.Object.Instantiate(donor, Box().transform, false);
            go.name = TreasureRules.ChestPrefab(level);
            Strip<WearNTear>(go);
            Strip<Piece>(go);
            Strip<RandomSpawn>(go);
            Strip<Beacon>(go);

            // Found again on the clone, where the donor check guarantees a Container exists.
            var container = go.GetComponentInChildren<Container>(true);
            container.m_name = "$" + ChestNameKey;
            container.m_discoverStat = (PlayerStatType)206;
            // Public privacy and no guard-stone check let any player open the chest.
            container.m_privacy = Container.PrivacySetting.Public;
            container.m_checkGuardStone = false;
            // The chest is not removed automatically once it is emptied.
            container.m_autoDestroyEmpty = false;
            // An empty default table, never null.
            container.m_defaultItems = new DropTable();
            container.m_destroyedLootPrefab = null;
            // Added after the Container is configured.
            go.AddComponent<TreasureChest>();
            // Recorded only once building has succeeded.
            ChestMade[level] = used;
            return go;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        internal static class AwakePatch
        {
            /// <summary>
            /// Runs after the game's Awake, when the item list is filled.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                Register(__instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class CopyPatch
        {
            /// <summary>
            /// Covers ObjectDB instances populated by copying from another database.
            /// </summary>
            private static void Postfix(ObjectDB __instance)
            {
                Register(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        internal static class SceneAwakePatch
        {
            /// <summary>
            /// Registers maps and chests once the scene's prefab list exists.
            /// </summary>
            private static void Postfix(ZNetScene __instance)
            {
                Register(__instance);
            }
        }
    }
}
