/*
 * Tests treasure hunts through the host, along with the treasure rules on their own. Dig builds
 * the lines a hunt needs: give a level 0 map, read it so the minimap shows its point, and move the
 * player 3 m from that point holding a pickaxe. Then, for each blow, it waits 520 ms, drops a
 * terrain op on the point and checks the status. Chest and KillGuardians find the raised chest and
 * the guardians among the network objects and bring them to life with JobTests.Spawn. The last
 * test checks the rules, spot choice, coin splitting and reading the treasure file from its
 * backup.
 */
using System;
using System.Linq;
using QuestMod.Quests.Treasure;
using UnityEngine;
using Xunit;
using static QuestMod.Tests.HostTests;
using static QuestMod.Tests.JobTests;

namespace QuestMod.Tests
{
    /// <summary>Treasure hunts through the host: the map, the dig, the chest and the treasure file.</summary>
    public class TreasureTests
    {
        private static Player Me => Player.m_localPlayer;

        /// <summary>
        /// Returns the first inventory item that TreasureItems reads as level 0. First throws when
        /// none is held, so this is only called after quest_treasure_give 0.
        /// </summary>
        private static ItemDrop.ItemData Map() => Me.GetInventory().GetAllItems().First(i => TreasureItems.LevelOf(i) == 0);

        /// <summary>The player reads a map, walks to its spot with a pickaxe and digs.</summary>
        internal static object[] Dig(params object[] then) => Dig(7, then);

        /// <summary>
        /// The other overload digs 7 blows by default. The settings test passes 2 to match a Dig
        /// Blows setting of 2.
        /// </summary>
        internal static object[] Dig(int blows, params object[] then) => new object[]
        {
            "quest_treasure_give 0", "quest_treasure_status",
            Do(() => Me.UseItem(Me.GetInventory(), Map(), true)), "quest_treasure_status",
            Do(() =>
            {
                // The player stands 3 m along x from the shown map point, while each blow's
                // terrain op is placed on the point itself.
                Me.transform.position = Minimap.instance.m_shownPoint + new Vector3(3, 0, 0);
                Me.RightItem = new ItemDrop.ItemData { m_shared = { m_name = "$item_pickaxe_antler", m_skillType = Skills.SkillType.Pickaxes } };
            }),
        }.Concat(Enumerable.Range(0, blows).SelectMany(_ => new object[]
        {
            Do(() => { System.Threading.Thread.Sleep(520); var op = new GameObject("mud"); op.transform.position = Minimap.instance.m_shownPoint; op.AddComponent<TerrainOp>(); }),
            "quest_treasure_status",
        })).Concat(then).ToArray();

        /// <summary>The chest the dig raised.</summary>
        internal static GameObject Chest() => Spawn(ZDOMan.instance.m_objectsByID.Values.First(z => z.GetPrefab() == TreasureRules.ChestPrefab(0).GetStableHashCode()));

        /// <summary>The player kills every guardian standing.</summary>
        internal static readonly Action KillGuardians = () =>
        {
            // Any network object with a non-empty guardian field counts as a guardian. Each one is
            // marked as attacked by the player, spawned and killed.
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString(TreasureChest.KeyGuardian) != "").ToList())
            {
                zdo.Set(ZDOVars.s_attackers + "Player", true);
                Spawn(zdo).GetComponent<Character>().OnDeath();
            }
        };

        [Fact]
        public void A_map_is_read_dug_up_and_its_guarded_chest_opened_and_the_hunt_is_read_back_at_the_next_start()
        {
            string world = World("");
            GameObject chest = null;
            // Opening the chest before the guardians die is refused. After a 3 second wait and the
            // kills, a second open gives the treasure. A second start on the same world must then
            // read back one dug map.
            string said = Start(world, Dig(
                Do(() => chest = Chest()), Do(() => Me.Interact(chest, false, false)), "quest_treasure_status",
                Do(() => System.Threading.Thread.Sleep(3000)), "quest_treasure_status", KillGuardians, "quest_treasure_status",
                Do(() => Me.Interact(chest, false, false)), "quest_treasure_status"));
            Assert.Contains("The treasure is marked on your map", said);
            Assert.Contains("You dug up a buried chest!", said);
            Assert.Contains("You must first kill the guardians", said);
            Assert.Contains("You take the treasure from the chest.", said);
            Assert.Matches(@"\d map\(s\) recorded, 1 dug", Start(world, "quest_treasure_status"));
        }

        [Fact]
        public void The_maps_and_chests_are_registered_and_a_map_tooltip_tells_its_level()
        {
            Start(World(""), "quest_treasure_give 0", "quest_treasure_status",
                Do(() => Assert.NotNull(ObjectDB.instance.GetItemPrefab(TreasureRules.MapPrefab(6)))),
                Do(() => Assert.NotNull(ZNetScene.instance.GetPrefab(TreasureRules.ChestPrefab(6)))),
                Do(() => Assert.EndsWith("\n" + TreasureClient.TooltipLine(0), ItemDrop.ItemData.GetTooltip(Map(), 1, false, 0))),
                Do(() =>
                {
                    // A database filled by copying one without the maps gets them too.
                    var game = new GameObject("db");
                    // The object is inactive, so Unity runs no Awake on the two databases. to is
                    // filled only by CopyOtherDB from a database holding just DeerHide, and it
                    // must still end up with the level 6 map.
                    game.SetActive(false);
                    ObjectDB from = game.AddComponent<ObjectDB>(), to = game.AddComponent<ObjectDB>();
                    from.m_items.Add(ObjectDB.instance.GetItemPrefab("DeerHide"));
                    to.CopyOtherDB(from);
                    Assert.NotNull(to.GetItemPrefab(TreasureRules.MapPrefab(6)));
                }));
        }

        [Fact]
        public void The_treasure_commands_answer_and_say_what_is_wrong_with_a_line()
        {
            // Each line is a command whose answer gets checked, including ones with a missing or
            // bad argument and a player name no one has. The asserts pick out one answer per
            // command.
            string said = Start(World(""), "quest_treasure", "quest_treasure_give", "quest_treasure_give 1 Nobody",
                "quest_treasure_chest 0", "quest_treasure_guards 0", "quest_treasure_status", "quest_treasure_spots",
                "quest_treasure_clear", "quest_treasure_unlock", "quest_treasure_at status");
            Assert.Contains("6 blows within 6 m", said);
            Assert.Contains("give a level from 0 to 6", said);
            Assert.Contains("no connected player is called 'Nobody'", said);
            Assert.Contains("anyone may open it", said);
            Assert.Contains("brought 3 guardian(s) of level 0", said);
            Assert.Contains("1 chest object(s), 3 guardian(s) standing", said);
            Assert.Contains("level 6: spot found", said);
            Assert.Contains("removed 1 chest(s) and 3 guardian(s)", said);
            Assert.Contains("the treasure file was not read-only", said);
        }

        [Fact]
        public void The_treasure_settings_are_in_force()
        {
            // Each setting goes into its own world's settings file. With maps off no map is made,
            // and with Dig Blows set to 2, two blows raise the chest.
            Assert.Contains("no map made: Off", Start(World("[5 - Treasure Maps]\nTreasure Maps = false\n"), "quest_treasure_give 0"));
            Assert.Contains("You dug up a buried chest!", Start(World("[5 - Treasure Maps]\nDig Blows = 2\n"), Dig(2)));
        }

        /// <summary>
        /// Terrain that is flat at height 40 above water at 30 everywhere, with one biome at every
        /// point.
        /// </summary>
        private sealed class Plain : ISpotTerrain
        {
            public string Biome = "Meadows";
            public string BiomeAt(float x, float z) => Biome;
            public float HeightAt(float x, float z) => 40f;
            public float WaterLevel => 30f;
        }

        [Fact]
        public void Treasure_rules_spots_grants_and_the_file_hold()
        {
            // A map prefab's level reads back as 3, while a chest prefab gives -1. With a factor
            // of 0.625, level 2 gets 3 guardians, and level 1 with a factor of 5 gets none.
            // GuardiansLock holds for 2 and 2 but not for 3 and 2.
            Assert.Equal(3, TreasureRules.LevelOfPrefab(TreasureRules.MapPrefab(3)));
            Assert.Equal(-1, TreasureRules.LevelOfPrefab(TreasureRules.ChestPrefab(3)));
            Assert.Equal(3, TreasureRules.GuardiansFor(2, 0.625));
            Assert.Equal(0, TreasureRules.GuardiansFor(1, 5));
            Assert.True(TreasureRules.GuardiansLock(2, 2));
            Assert.False(TreasureRules.GuardiansLock(3, 2));

            var start = new SpotPoint(0, 0);
            // Two choices made with the same inputs land on the same spot, so the choice repeats
            // for equal inputs. Ocean at every point gives no spot.
            SpotResult a = SpotChooser.Choose(new Plain(), 0, 7, start, new SpotPointIndex(), null, null, null);
            SpotResult b = SpotChooser.Choose(new Plain(), 0, 7, start, new SpotPointIndex(), null, null, null);
            Assert.True(a.Found);
            Assert.Equal((a.X, a.Z), (b.X, b.Z));
            Assert.False(SpotChooser.Choose(new Plain { Biome = "Ocean" }, 0, 7, start, new SpotPointIndex(), null, null, null).Found);

            // 120 coins, split with the size of 50 from the lambda, give one grant of stacks 50,
            // 50 and 20.
            var chunks = TreasureGrants.Split(new[] { new LootLine { Item = "Coins", Amount = 120 } }, _ => 50);
            Assert.Equal(new[] { 50, 50, 20 }, chunks.Single().Select(l => l.Count));

            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "questmod-tr-" + System.Guid.NewGuid().ToString("N"), "w.json");
            var snap = new TreasureSnapshot { Serial = 4 };
            snap.Maps.Add(new MapRecord { Id = "m1", Level = 2, X = 5, Z = 6 });
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            // The main file is broken and the .bak holds a valid snapshot, so Open must read map
            // m1 and serial 4 from the backup.
            System.IO.File.WriteAllText(path, "{ broken");
            System.IO.File.WriteAllText(path + ".bak", TreasureJson.Write(snap, "w", 9, System.DateTime.UtcNow));
            TreasureFile file = TreasureFile.Open(path, "w", 9);
            Assert.Equal("m1", file.Loaded.Maps.Single().Id);
            Assert.Equal(4, file.Loaded.Serial);
        }
    }
}
