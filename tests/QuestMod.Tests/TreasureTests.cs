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

        private static ItemDrop.ItemData Map() => Me.GetInventory().GetAllItems().First(i => TreasureItems.LevelOf(i) == 0);

        /// <summary>The player reads a map, walks to its spot with a pickaxe and digs.</summary>
        internal static object[] Dig(params object[] then) => new object[]
        {
            "quest_treasure_give 0", "quest_treasure_status",
            Do(() => Me.UseItem(Me.GetInventory(), Map(), true)), "quest_treasure_status",
            Do(() =>
            {
                Me.transform.position = Minimap.instance.m_shownPoint + new Vector3(3, 0, 0);
                Me.RightItem = new ItemDrop.ItemData { m_shared = { m_name = "$item_pickaxe_antler", m_skillType = Skills.SkillType.Pickaxes } };
            }),
        }.Concat(Enumerable.Range(0, 7).SelectMany(_ => new object[]
        {
            Do(() => { System.Threading.Thread.Sleep(520); var op = new GameObject("mud"); op.transform.position = Minimap.instance.m_shownPoint; op.AddComponent<TerrainOp>(); }),
            "quest_treasure_status",
        })).Concat(then).ToArray();

        /// <summary>The chest the dig raised, as the game's scene makes it from its network object.</summary>
        internal static GameObject Chest()
        {
            ZDO zdo = ZDOMan.instance.m_objectsByID.Values.First(z => z.GetPrefab() == TreasureRules.ChestPrefab(0).GetStableHashCode());
            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), Quaternion.identity);
            chest.GetComponent<ZNetView>().m_zdo = zdo;
            chest.SendMessage("Awake");
            return chest;
        }

        /// <summary>The player kills every guardian standing.</summary>
        internal static readonly Action KillGuardians = () =>
        {
            foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values.Where(z => z.GetString(TreasureChest.KeyGuardian) != "").ToList())
            {
                GameObject guardian = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), Quaternion.identity);
                guardian.GetComponent<ZNetView>().m_zdo = zdo;
                zdo.Set(ZDOVars.s_attackers + "Player", true);
                guardian.GetComponent<Character>().OnDeath();
            }
        };

        [Fact]
        public void A_map_is_read_dug_up_and_its_guarded_chest_opened_and_the_hunt_is_read_back_at_the_next_start()
        {
            string world = World("");
            GameObject chest = null;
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
                Do(() => Assert.EndsWith("\n" + TreasureClient.TooltipLine(0), ItemDrop.ItemData.GetTooltip(Map(), 1, false, 0))));
        }
    }
}
