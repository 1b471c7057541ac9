/*
 * Checks that QuestLoader parses and validates quest packs against a small game index, and that
 * its diagnostics and catalog match what the JSON says. Load builds the index that each pack is
 * checked against: Boar as a character, Coins as an item drop and one NPC, smith. It then hands
 * the JSON to the loader as one source named a.json.
 */
using System.Linq;
using QuestMod.Quests.Engine;
using Xunit;

namespace QuestMod.Tests
{
    public class EngineTests
    {
        /// <summary>
        /// FlowTests builds its engine from the catalog returned here, so the creatures, items and
        /// NPC in this index decide what any pack in either test class may name without an error.
        /// </summary>
        internal static LoadResult Load(string json)
        {
            var index = new SimpleGameIndex();
            index.Prefabs["Boar"] = PrefabKind.Character;
            index.Prefabs["Coins"] = PrefabKind.ItemDrop;
            index.Npcs.Add(new NpcInfo { Id = "smith" });
            return QuestLoader.Load(new[] { new QuestSource("a.json", json) }, index);
        }

        [Fact]
        public void A_pack_is_read_and_validated()
        {
            var r = Load("{\"givers\":{\"smith\":{\"name\":\"Smith\"}},\"quests\":[{\"id\":\"boars\",\"title\":\"Boars\",\"giver\":\"smith\"," +
                         "\"objectives\":[{\"kill\":{\"creature\":\"Boar\",\"count\":3}}],\"rewards\":[{\"coins\":5}]}]}");
            Assert.Equal(0, r.Diagnostics.Errors);
            Assert.NotNull(r.Catalog.Find("boars"));

            // A chain whose first step can't be read still gates the first step that can.
            r = Load("{\"givers\":{\"smith\":{\"name\":\"Smith\"}},\"chains\":[{\"chain\":\"hunt\",\"giver\":\"smith\",\"requires\":{\"completed\":[\"boars\"]}," +
                     "\"steps\":[5,{\"id\":\"hunt2\",\"title\":\"Hunt\",\"objectives\":[{\"kill\":{\"creature\":\"Boar\",\"count\":1}}]}]}]}");
            var gate = new System.Collections.Generic.List<string>();
            // CollectQuestDependencies appends to the list it is given rather than returning one,
            // so the list starts empty and must end holding only the chain's single requirement.
            r.Catalog.Find("hunt2").Requires.CollectQuestDependencies(gate);
            Assert.Equal(new[] { "boars" }, gate);
        }

        [Fact]
        public void A_requirement_naming_a_missing_quest_is_reported()
        {
            var r = Load("{\"givers\":{\"smith\":{\"name\":\"Smith\"}},\"quests\":[{\"id\":\"boars\",\"title\":\"Boars\",\"giver\":\"smith\"," +
                         "\"requires\":{\"completed\":[\"nope\"]}," +
                         "\"objectives\":[{\"kill\":{\"creature\":\"Boar\",\"count\":3}}]}]}");
            // Only the error severity and the quoted id are matched, so the wording around 'nope'
            // may change without breaking this check.
            Assert.Contains(r.Diagnostics.Items, d => d.Severity == Severity.Error && d.Message.Contains("'nope'"));
        }
    }
}
