/*
 * Tests the server's rules without the game. The covered rules are kill credit through
 * KillRegistry over a fake world, the set file parser, giver reach, book and file naming, player
 * keys, and giver binding and notice boards in a QuestStore. World answers KillRegistry's
 * questions from two plain collections, keyed the way KillRules.KeyOf builds keys. A test
 * therefore sets up creatures and players and changes their state between calls.
 */
using System.Collections.Generic;
using System.Linq;
using QuestMod.Quests.Engine;
using QuestMod.Quests.Server;
using Xunit;

namespace QuestMod.Tests
{
    public class ServerRuleTests
    {
        /// <summary>
        /// Look returns null for any creature not put in Creatures, and Player returns null for an
        /// unknown key.
        /// </summary>
        sealed class World : IKillWorld
        {
            public readonly Dictionary<string, CreatureView> Creatures = new Dictionary<string, CreatureView>();
            public readonly List<PlayerView> Players = new List<PlayerView>();
            public CreatureView Look(long zdoUser, uint zdoId) => Creatures.TryGetValue(KillRules.KeyOf(zdoUser, zdoId), out var c) ? c : null;
            public IEnumerable<PlayerView> Online() => Players;
            public PlayerView Player(string key) => Players.FirstOrDefault(p => p.Key == key);
        }

        [Fact]
        public void A_creature_seen_dying_credits_the_player_near_it_once_and_a_false_report_is_refused()
        {
            var world = new World();
            world.Players.Add(new PlayerView { Key = "p1", Name = "Ann", Peer = 5, At = new Position(10, 0, 0) });
            world.Players.Add(new PlayerView { Key = "far", Name = "Bo", Peer = 6, At = new Position(5000, 0, 0) });
            double now = 100;
            // The registry reads time through this lambda, so assigning now moves its clock.
            var kills = new KillRegistry(world, () => now);
            var report = new KillReport { Prefab = "Boar", ZdoUser = 1, ZdoId = 2 };

            // The key 1:2 matches the report's ZdoUser 1 and ZdoId 2. p1 is listed as an attacker
            // and stands 10 from the site, while far stands 5000 away.
            world.Creatures["1:2"] = new CreatureView { Prefab = "Boar", Site = new Position(0, 0, 0), Attackers = { "p1" } };
            // The first report waits until the creature is seen gone. A repeat of it, and a report
            // naming the wrong prefab for the same object, are both refused.
            Assert.Equal(KillStatus.Waiting, kills.Report("p1", report).Status);
            Assert.Equal(KillStatus.Refused, kills.Report("p1", report).Status);
            Assert.Equal(KillStatus.Refused, kills.Report("p1", new KillReport { Prefab = "Neck", ZdoUser = 1, ZdoId = 2 }).Status);

            world.Creatures["1:2"].Gone = true; world.Creatures["1:2"].GoneAt = 101;
            now = 102;
            // At time 102, Tick finds the creature gone at 101 and credits only p1, the attacker
            // near the site, and not the far player.
            var credits = kills.Tick().Credits;
            Assert.Equal(new[] { "p1" }, credits.Select(c => c.Player));
        }

        [Fact]
        public void The_set_file_reads_its_sets_and_reports_each_mistake()
        {
            // Three sets are parsed: set01 is valid, set02 has a negative radius and set03 has an
            // unknown colour field. Each mistake gives its own message, and the cut-off text also
            // yields messages rather than an exception.
            var file = SetFile.Parse("{\"format\":1,\"sets\":[{\"set\":\"set01\",\"town\":\"harbourtown\"}," +
                                     "{\"set\":\"set02\",\"area\":{\"x\":1,\"z\":2,\"radius\":-5}},{\"set\":\"set03\",\"colour\":\"red\"}]}", "quest-sets.json");
            Assert.Contains(file.Entries, e => e.Set == "set01" && e.Towns.Contains("harbourtown"));
            Assert.Contains(file.Messages, m => m.Contains("radius"));
            Assert.Contains(file.Messages, m => m.Contains("colour"));
            Assert.NotEmpty(SetFile.Parse("{\"sets\": [", "quest-sets.json").Messages);
        }

        [Fact]
        public void A_giver_is_in_reach_only_near_and_at_a_known_place()
        {
            // Height is not counted here. (6,50,0) is 6 away across x and z and passes a reach of
            // 8, while (6,0,8) is 10 away and fails. A null giver position gives
            // GiverPlaceUnknown.
            Assert.Equal(ReachVerdict.Ok, GiverReach.Check(new Position(0, 0, 0), new Position(6, 50, 0), 8));
            Assert.Equal(ReachVerdict.TooFar, GiverReach.Check(new Position(0, 0, 0), new Position(6, 0, 8), 8));
            Assert.Equal(ReachVerdict.GiverPlaceUnknown, GiverReach.Check(new Position(0, 0, 0), null, 8));
        }

        [Fact]
        public void Serving_rules_choose_the_book_name_the_save_and_leave_the_users_files_alone()
        {
            // A true test flag forces the Test book whatever mode is set. Otherwise the configured
            // mode is kept.
            Assert.Equal(QuestBookMode.Test, ServeRules.Choose(true, QuestBookMode.Off));
            Assert.Equal(QuestBookMode.Files, ServeRules.Choose(false, QuestBookMode.Files));
            // A slash becomes an underscore and a blank name becomes world. Owners are trimmed,
            // blank entries are dropped, and A is dropped as a repeat of a in another case, so the
            // first spelling stays.
            Assert.Equal("a_b", ServeRules.SafeFileName("a/b"));
            Assert.Equal("world", ServeRules.SafeFileName("  "));
            Assert.Equal(new[] { "a", "B" }, OutsideLimits.ParseOwners(" a, ,B ,A").ToArray());

            string folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "questmod-rules-" + System.Guid.NewGuid().ToString("N"), "quests");
            // EnsureStarter writes only when no starter is present, returning true the first time
            // and false the second. An existing sets example is left as the user wrote it, and no
            // problem is reported.
            Assert.True(ServeRules.EnsureStarter(folder, "{}", out _));
            Assert.False(ServeRules.EnsureStarter(folder, "{}", out _));
            System.IO.File.WriteAllText(ServeRules.SetsExamplePathOf(folder), "mine");
            Assert.False(ServeRules.EnsureSetsExample(folder, "theirs", out string problem));
            Assert.Null(problem);
            Assert.Equal("mine", System.IO.File.ReadAllText(ServeRules.SetsExamplePathOf(folder)));
        }

        [Fact]
        public void A_players_key_needs_a_platform_and_per_character_a_vouched_character()
        {
            // A blank platform id fails. Without the per-character flag the key is p: plus the
            // trimmed id. With the flag, a character id of 0 is NotReady and 42 adds :42 to the
            // key.
            Assert.Equal(KeyStatus.NoPlatform, QuestRules.Resolve(" ", 42, true).Status);
            Assert.Equal("p:abc", QuestRules.Resolve(" abc ", 0, false).Key);
            Assert.Equal(KeyStatus.NotReady, QuestRules.Resolve("abc", 0, true).Status);
            Assert.Equal("p:abc:42", QuestRules.Resolve("abc", 42, true).Key);
            // The third value comes back only when the first two agree. Otherwise the result is 0.
            Assert.Equal(9, QuestRules.CharacterIdFrom(5, 5, 9));
            Assert.Equal(0, QuestRules.CharacterIdFrom(5, 6, 9));
        }

        [Fact]
        public void Binding_moves_a_name_between_objects_and_boards_answer_admins_and_their_own_piece_only()
        {
            var store = new QuestStore();
            // An id with a space and a capital is refused. Binding baker to the same object, 1 and
            // 2, that smith holds moves the binding, so only baker remains.
            Assert.False(BoundGiverRules.Bind(store, "Bad Id", "", "", "", "sign", 1, 2, 0, 0, 0, out _));
            Assert.True(BoundGiverRules.Bind(store, "smith", "", "", "", "sign", 1, 2, 0, 0, 0, out _));
            Assert.True(BoundGiverRules.Bind(store, "baker", "", "", "", "sign", 1, 2, 0, 0, 0, out _));
            Assert.Equal(new[] { "baker" }, store.BoundGivers.Keys.ToArray());

            // Only the admin placement succeeds. The host's Remove at 1 and 3, the pair the Place
            // lambda returns, reports b1 as dropped, while a plain sign is refused as not a board.
            Assert.Equal("qst_board_not_admin", NoticeBoardRules.Place(store, BoardCaller.Peer, false, "b1", "", "", "", () => new long[] { 1, 3 }, 0, 0, 0).Key);
            Assert.True(NoticeBoardRules.Place(store, BoardCaller.Peer, true, "b1", "", "", "", () => new long[] { 1, 3 }, 0, 0, 0).Ok);
            Assert.Equal("qst_board_not_board", NoticeBoardRules.Remove(store, BoardCaller.Host, false, "sign", 1, 2, out _).Key);
            Assert.True(NoticeBoardRules.Remove(store, BoardCaller.Host, false, NoticeBoardRules.PrefabName, 1, 3, out var dropped).Ok);
            Assert.Equal(new[] { "b1" }, dropped);
        }
    }
}
