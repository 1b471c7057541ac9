/*
 * Drives QuestEngine through one kill quest from start to finish: the offer in the dialog,
 * accepting, kill credit, the hand-in with its reward grants, and repeat cooldowns. Each test gets
 * a fresh engine from the boars pack, built through EngineTests.Load with an extra JSON fragment
 * spliced in, and a fresh CharacterRecord. The engine reads time only through the Clock field, so
 * a test moves time on by changing Now. NoFacts.Instance is passed wherever the engine asks for
 * world facts.
 */
using System;
using System.Linq;
using QuestMod.Quests.Engine;
using Xunit;

namespace QuestMod.Tests
{
    public class FlowTests
    {
        /// <summary>
        /// Time stays fixed until a test sets Now, and the engine only sees it through UtcNow.
        /// </summary>
        sealed class Clock : IClock { public DateTime Now = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc); public DateTime UtcNow { get { return Now; } } }

        /// <summary>
        /// The extra text lands after the objectives array and inside the quest object, so it must
        /// begin with a comma, as in ,"repeat":"1h". An empty string leaves the quest plain.
        /// </summary>
        static string Pack(string extra) =>
            "{\"givers\":{\"smith\":{\"name\":\"Smith\",\"npc\":\"smith\"}},\"quests\":[{\"id\":\"boars\",\"title\":\"Boars\",\"giver\":\"smith\"," +
            "\"objectives\":[{\"kill\":{\"creature\":\"Boar\",\"count\":2}}]" + extra + "}]}";

        static readonly NpcInfo Smith = new NpcInfo { Id = "smith" };
        /// <summary>
        /// This is an instance field and xUnit makes a new instance for each test, so a clock moved
        /// in one test does not carry into another.
        /// </summary>
        readonly Clock clock = new Clock();

        /// <summary>
        /// Only the catalog and the clock are supplied. The other three constructor arguments are
        /// null.
        /// </summary>
        QuestEngine Engine(string extra) => new QuestEngine(EngineTests.Load(Pack(extra)).Catalog, null, clock, null, null);

        [Fact]
        public void A_quest_is_offered_accepted_progressed_and_turned_in_for_its_reward()
        {
            var engine = Engine(",\"rewards\":[{\"coins\":5}]");
            var c = new CharacterRecord("p1");
            Assert.Contains(engine.BuildDialog(c, Smith, NoFacts.Instance).Entries, e => e.QuestId == "boars" && e.State == "offer");
            Assert.True(engine.Accept(c, "boars", Smith, NoFacts.Instance).Ok);
            // Denied holds a reason key rather than a bool, so the test checks the exact refusal
            // before any kill has been made.
            Assert.Equal("qst_eng_unfinished", engine.TurnIn(c, "boars", Smith, 0, NoFacts.Instance).Denied);
            engine.Kill(c, "Boar", 0, NoFacts.Instance);
            engine.Kill(c, "Boar", 0, NoFacts.Instance);
            // The pack asks for 2 kills, so the quest turns Ready only after the second Boar.
            Assert.True(c.Active["boars"].Ready);

            // Coins move items, so the hand-in waits for the server's answer with the token.
            var o = engine.TurnIn(c, "boars", Smith, 0, NoFacts.Instance);
            Assert.NotNull(o.Take);
            // A token other than the one TurnIn handed out is refused, and the real token still
            // completes the quest afterwards.
            Assert.Equal("qst_eng_handin_invalid", engine.Taken(c, "wrong", true, null, NoFacts.Instance).Denied);
            Assert.True(engine.Taken(c, o.Take.Token, true, null, NoFacts.Instance).Ok);
            Assert.True(c.HasCompleted("boars"));
            Assert.Contains(c.Grants.Values.SelectMany(g => g.Lines), l => l.Kind == GrantKind.Item && l.Name == "Coins" && l.Count == 5);
        }

        [Fact]
        public void Kill_credit_counts_only_the_wanted_creature()
        {
            var engine = Engine("");
            var c = new CharacterRecord("p1");
            engine.Accept(c, "boars", Smith, NoFacts.Instance);
            engine.Kill(c, "Neck", 0, NoFacts.Instance);
            engine.Kill(c, "Boar", 0, NoFacts.Instance);
            // The Neck kill adds nothing, so the objective counts sum to 1, all from the single
            // Boar.
            Assert.Equal(1, c.Active["boars"].Objectives.Values.Sum());
            Assert.False(c.Active["boars"].Ready);
        }

        [Fact]
        public void A_repeatable_quest_waits_out_its_cooldown_and_a_one_off_is_closed()
        {
            // The loop runs once with a 1h repeat and once without. Two hours after the hand-in,
            // only the repeatable version may be accepted again.
            foreach (var (extra, repeats) in new[] { (",\"repeat\":\"1h\"", true), ("", false) })
            {
                var engine = Engine(extra);
                var c = new CharacterRecord("p1");
                engine.Accept(c, "boars", Smith, NoFacts.Instance);
                engine.Kill(c, "Boar", 0, NoFacts.Instance); engine.Kill(c, "Boar", 0, NoFacts.Instance);
                // This pack has no rewards, so TurnIn completes at once instead of returning a
                // Take token as in the coin test.
                Assert.True(engine.TurnIn(c, "boars", Smith, 0, NoFacts.Instance).Ok);
                Assert.True(c.HasCompleted("boars"));
                Assert.False(engine.Accept(c, "boars", Smith, NoFacts.Instance).Ok);
                clock.Now = clock.Now.AddHours(2);
                Assert.Equal(repeats, engine.Accept(c, "boars", Smith, NoFacts.Instance).Ok);
            }
        }

        [Fact]
        public void Accept_is_refused_by_another_npc_and_when_already_held()
        {
            var engine = Engine("");
            var c = new CharacterRecord("p1");
            // Any NPC other than the quest's giver, smith, is refused with its own reason key.
            Assert.Equal("qst_eng_not_giver", engine.Accept(c, "boars", new NpcInfo { Id = "baker" }, NoFacts.Instance).Denied);
            Assert.True(engine.Accept(c, "boars", Smith, NoFacts.Instance).Ok);
            Assert.Equal("qst_eng_have_it", engine.Accept(c, "boars", Smith, NoFacts.Instance).Denied);
        }
    }
}
