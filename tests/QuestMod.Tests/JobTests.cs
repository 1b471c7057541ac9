/*
 * Runs the quest server's jobs end to end through the host. It feeds the host typed console lines
 * with actions run in between, using HostTests.Start and HostTests.World. Each test makes its own
 * world folder, usually holding the two-quest pack from Quests as quests/smith.json. It then
 * checks either the printed output or the server state, reached through QuestSources.Server and
 * QuestServer.Session. The helpers build game objects the way a player meets them: Place puts an
 * object and its network object at a spot, Spawn rebuilds a game object from an existing network
 * object, and AtTheSmith binds a sign as the smith and talks to it. TreasureTests reuses these
 * helpers.
 */
using System;
using System.IO;
using System.Linq;
using QuestMod.Quests;
using QuestMod.Quests.Engine;
using QuestMod.Quests.Server;
using UnityEngine;
using Xunit;
using static QuestMod.Tests.HostTests;

namespace QuestMod.Tests
{
    /// <summary>The quest server's jobs, each through the host as a player would meet them.</summary>
    public class JobTests
    {
        /// <summary>
        /// wood is a collect quest of 10 paying 5 coins, and boars is a kill quest of 2 with no
        /// reward. Tests change the pack by string replacement, as the quest sets test does to add
        /// a town.
        /// </summary>
        internal const string Quests = "{\"givers\":{\"smith\":{\"name\":\"Smith\",\"npc\":\"smith\"}},\"quests\":[" +
            "{\"id\":\"wood\",\"title\":\"Wood\",\"giver\":\"smith\",\"text\":{\"offer\":\"Wood, please.\"},\"objectives\":[{\"collect\":{\"item\":\"Wood\",\"count\":10}}],\"rewards\":[{\"coins\":5}]}," +
            "{\"id\":\"boars\",\"title\":\"Boars\",\"giver\":\"smith\",\"text\":{\"offer\":\"Boars!\"},\"objectives\":[{\"kill\":{\"creature\":\"Boar\",\"count\":2}}]}]}";

        /// <summary>An object placed at the spot, with its network object.</summary>
        internal static GameObject Place(string prefab, Vector3 at)
        {
            var go = new GameObject(prefab);
            go.transform.position = at;
            // The network object is keyed by the stable hash of the prefab name. Other code here
            // finds objects the same way, for example the notice board by NoticeBoardPrefab.Hash.
            go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode());
            return go;
        }

        /// <summary>The object the game's scene makes from a network object: its prefab's copy, woken.</summary>
        internal static GameObject Spawn(ZDO zdo)
        {
            // The prefab must be registered with ZNetScene. The copy then gets the existing
            // network object in place of its own, and Awake is sent only after that, so the
            // components wake with that network object already set.
            GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(zdo.GetPrefab()), zdo.GetPosition(), Quaternion.identity);
            go.GetComponent<ZNetView>().m_zdo = zdo;
            go.SendMessage("Awake");
            return go;
        }

        /// <summary>
        /// A bare lambda has no type inside a params object[] list, so this gives it the Action
        /// type. The host's reader runs any Action it meets before returning the next typed line.
        /// </summary>
        internal static Action Do(Action a) => a;

        /// <summary>The player looks at a sign and binds it as the smith, then talks to him.</summary>
        internal static object[] AtTheSmith(params object[] then) => new object[]
        {
            Do(() => Player.m_localPlayer.m_hovering = Place("sign", new Vector3(1, 0, 1))),
            "quest_bind smith", "quest_talk smith",
        }.Concat(then).ToArray();

        internal static string Journal() => QuestSources.Server.JournalJson();

        [Fact]
        public void The_server_writes_its_starter_files_and_reads_changed_and_reloaded_ones_reporting_mistakes()
        {
            string world = World("");
            // The quests folder that World made is deleted, so this start has to write its starter
            // files.
            Directory.Delete(Path.Combine(world, "QuestyMcTreasureface", "quests"));
            string folder = Path.Combine(world, "QuestyMcTreasureface");
            // The bad file is written before quest_reload. It is then deleted, and after a wait of
            // 5.2 seconds the last quest_check is expected to count the starter quests again.
            string said = Start(world, "quest_check",
                Do(() => File.WriteAllText(Path.Combine(folder, "quests", "bad.json"), "{\"quests\":[{\"title\":\"no id\"}]}")),
                "quest_reload",
                Do(() => { File.Delete(Path.Combine(folder, "quests", "bad.json")); System.Threading.Thread.Sleep(5200); }),
                "quest_check");
            Assert.True(File.Exists(Path.Combine(folder, "quests", "first-steps.json")));
            Assert.True(File.Exists(Path.Combine(folder, "quest-sets.example.json")));
            Assert.Contains("quest_reload:", said);
            Assert.Contains("a quest needs an 'id'", said);
            // Only the output after the last report of the sources is searched, so the count comes
            // from the check made once bad.json is gone.
            Assert.Contains("2 quests on", said.Substring(said.LastIndexOf("quest_check: the sources")));
        }

        [Fact]
        public void Quest_sets_lists_the_sets_and_the_mistakes_of_the_file()
        {
            // The wood quest is given the town vale so the vale set has a quest to match. The
            // set's colour field is the mistake the output must name.
            string world = World("", "quests/smith.json", Quests.Replace("\"id\":\"wood\",", "\"id\":\"wood\",\"town\":\"vale\","),
                "quest-sets.json", "{\"format\":1,\"sets\":[{\"set\":\"vale\",\"town\":\"vale\",\"colour\":1}]}");
            string said = Start(world, "quest_sets");
            Assert.Contains("the field \"colour\" is not one this version knows", said);
        }

        [Fact]
        public void A_bound_giver_talks_through_the_channel_and_is_unbound()
        {
            // These actions run between the bind and the unbind, so the store holds exactly one
            // bound giver while they run and none after quest_unbind.
            string said = Start(World("", "quests/smith.json", Quests), AtTheSmith(
                Do(() => Assert.Contains("\"wood\"", QuestSources.Server.DialogJson())),
                Do(() => Assert.Single(QuestServer.Session.Disk.Store.BoundGivers)),
                "quest_unbind smith",
                Do(() => Assert.Empty(QuestServer.Session.Disk.Store.BoundGivers))));
            Assert.Contains("Bound sign as 'smith'", said);
        }

        [Fact]
        public void The_test_book_talks_and_advances()
        {
            // test_gather is accepted directly through the server between the talk and advance
            // lines. The final check must then list it as active.
            string said = Start(World("[1 - Quests]\nTest Quests = true\n"), "quest_test talk",
                Do(() => QuestSources.Server.Accept("test_gather")), "quest_test advance", "quest_check");
            Assert.Contains("The Test Giver", said);
            Assert.Contains("test_gather  [active]", said);
        }

        [Fact]
        public void A_creature_killed_by_the_player_moves_a_kill_quest_on()
        {
            string said = Start(World("", "quests/smith.json", Quests), AtTheSmith(
                Do(() => QuestSources.Server.Accept("boars")), "quest_check", KillBoar, "quest_check"));
            Assert.Contains("kills: 1 counted", said);
        }

        [Fact]
        public void A_kill_quest_made_ready_by_the_players_kills_shows_its_objective_done_in_the_dialog()
        {
            // Nothing is typed between the two KillBoar actions, so both run back to back before
            // the next quest_check. The dialog is read after a fresh talk and must show the kill
            // objective done, with have 2 of need 2.
            Start(World("", "quests/smith.json", Quests), AtTheSmith(
                Do(() => QuestSources.Server.Accept("boars")), "quest_check", KillBoar, KillBoar, "quest_check", "quest_talk smith", "quest_check",
                Do(() => Assert.Contains("\"kind\":\"kill\",\"label\":\"Boar\",\"have\":2,\"need\":2,\"done\":true", QuestSources.Server.DialogJson()))));
        }

        /// <summary>The player kills a boar.</summary>
        private static readonly Action KillBoar = () =>
        {
            // Player is recorded as an attacker on the boar's network object before OnDeath is
            // called, so the death names the player among its attackers.
            GameObject boar = Place("Boar", new Vector3(2, 0, 2));
            boar.GetComponent<ZNetView>().m_zdo.Set(ZDOVars.s_attackers + "Player", true);
            boar.AddComponent<Character>().OnDeath();
        };

        [Fact]
        public void The_notice_board_is_placed_shows_its_hover_talks_on_use_and_is_removed()
        {
            string said = Start(World("", "quests/smith.json", Quests), "quest_board_place smith",
                Do(() =>
                {
                    // The board is found by its prefab hash among all network objects, then woken
                    // as a game object so the player can hover over it.
                    Player.m_localPlayer.m_hovering = Spawn(ZDOMan.instance.m_objectsByID.Values.First(z => z.GetPrefab() == NoticeBoardPrefab.Hash));
                    System.Threading.Thread.Sleep(1100); // the server sends a giver's marks at most once a second
                }), "quest_check", "quest_check",
                Do(() => Assert.StartsWith("Notice board\n", Hud.instance.m_hoverName.text)),
                Do(() => Player.m_localPlayer.Interact(Player.m_localPlayer.GetHoverObject(), false, false)), "quest_check",
                Do(() => Assert.Contains("\"wood\"", QuestSources.Server.DialogJson())),
                "quest_board_remove",
                Do(() => Assert.DoesNotContain(ZDOMan.instance.m_objectsByID.Values, z => z.GetPrefab() == NoticeBoardPrefab.Hash)));
            Assert.Contains("Notice board placed and bound as the giver smith", said);
        }

        [Fact]
        public void A_notice_board_built_by_the_host_is_bound_as_a_giver_and_stands_in_the_hammer_menu()
        {
            // The board object is placed directly, with no bind command. By the next check it must
            // be bound as a giver, and the board prefab must be listed among the hammer's pieces.
            Start(World("", "quests/smith.json", Quests),
                Do(() => Place(NoticeBoardPrefab.Name, new Vector3(3, 0, 3))), "quest_check",
                Do(() => Assert.Single(QuestServer.Session.Disk.Store.BoundGivers)),
                Do(() => Assert.Contains(NoticeBoardPrefab.Prefab, NoticeBoardMenu.HammerTable().m_pieces)));
        }

        [Fact]
        public void The_quest_state_is_saved_with_the_world_and_read_back_at_the_next_start()
        {
            string world = World("", "quests/smith.json", Quests);
            Start(world, AtTheSmith(Do(() => QuestSources.Server.Accept("boars")), "quest_check"));
            string said = Start(world, "quest_check");
            Assert.Contains("boars  [active]", said);

            // Another world's file, met again from its older backup, is moved aside beside the first one.
            string path = Path.Combine(world, "other.json");
            var now = DateTime.UtcNow;
            // The file is saved for world a, version 1, and copied to .bak. Opening the same path
            // twice as world b, version 2 must leave two files whose names start with
            // other.json.world-1.
            StoreFile.Open(path, "a", 1, now).Save(now, out _);
            File.Copy(path, path + ".bak");
            StoreFile.Open(path, "b", 2, now);
            StoreFile.Open(path, "b", 2, now);
            Assert.Equal(2, Directory.GetFiles(world, "other.json.world-1*").Length);
        }

        [Fact]
        public void Another_mods_quests_are_posted_on_a_notice_board_and_counted_by_its_reports_within_the_coin_ceiling()
        {
            // other.hunt pays 10 coins and other.rich pays 5000, which is over the ceiling of
            // 1000, so only the first may appear in the board's dialog. Both count progress
            // through an outside objective with id t1.
            const string Theirs = "{\"givers\":{\"other.board\":{\"role\":\"Board\"}},\"quests\":[" +
                "{\"id\":\"other.hunt\",\"title\":\"Hunt\",\"giver\":\"other.board\",\"objectives\":[{\"id\":\"t1\",\"label\":\"Trolls\",\"outside\":2}],\"rewards\":[{\"coins\":10}]}," +
                "{\"id\":\"other.rich\",\"title\":\"Rich\",\"giver\":\"other.board\",\"objectives\":[{\"id\":\"t1\",\"label\":\"Gold\",\"outside\":1}],\"rewards\":[{\"coins\":5000}]}]}";
            // Registered for the process, as another mod does: gone again after this test.
            try
            {
                // quest_reload follows the registration so the server reads the other mod's
                // quests. The board is then placed with the role Board, the role the other mod's
                // giver asks for, before anyone talks to it.
                string said = Start(World("", "quests/smith.json", Quests),
                    Do(() => Assert.True(QuestingQuestAPI.RegisterQuests("other", "other.", () => Theirs))), "quest_reload",
                    "quest_board_place board1 Board", "quest_talk board1", "quest_check",
                    Do(() => Assert.DoesNotContain("other.rich", QuestSources.Server.DialogJson())),
                    Do(() => QuestSources.Server.Accept("other.hunt")), "quest_check",
                    Do(() => Assert.True(QuestingQuestAPI.ReportProgress("other", ZNet.GetUID(), "other.hunt", "t1", 1))),
                    Do(() => Assert.False(QuestingQuestAPI.ReportProgress("other", ZNet.GetUID(), "other.hunt", "nope", 1))));
                Assert.Contains("other.hunt  [offer]", said);
                Assert.Contains("the quest pays 5000 coins in all, above the ceiling of 1000", said);
            }
            finally { QuestingQuestAPI.UnregisterQuests("other"); }
        }

        /// <summary>
        /// Gives the joining client a fixed host name.
        /// </summary>
        private sealed class Socket : ISocket { public string GetHostName() => "Steam_7"; }

        [Fact]
        public void A_joining_player_gets_the_quest_channel_and_is_answered()
        {
            int answers = 0;
            string said = Start(World("[1 - Quests]\nTest Quests = true\n"), "quest_check",
                Do(() =>
                {
                    // Connects a second peer with uid 7, counts every reply the server sends on
                    // QuestMod_S2C, and sends a Hello request on QuestMod_C2S.
                    ZNet client = ZNet.instance.Connect(7, "Bo", new Socket());
                    client.GetServerRPC().Register<ZPackage>("QuestMod_S2C", (rpc, pkg) => answers++);
                    client.GetServerRPC().Invoke("QuestMod_C2S", ChannelTests.Request(QuestRequest.Hello, ""));
                }), "quest_check",
                Do(() => Assert.True(answers > 0)));
            // Only the even-numbered matches are kept. They must read 1 and then 2, the player
            // count before and after the join.
            var players = System.Text.RegularExpressions.Regex.Matches(said, @"test book: \d+ quests, (\d) player").Select(m => m.Groups[1].Value);
            Assert.Equal("1 2", string.Join(" ", players.Where((p, i) => i % 2 == 0)));
        }
    }
}
