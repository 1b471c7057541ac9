using System.IO;
using QuestMod.Configuration;
using Xunit;

// The game's objects are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestMod.Tests
{
    public class HostTests
    {
        /// <summary>Starts the mod through the host with the given typed lines and returns what it printed.</summary>
        internal static string Start(string world, params string[] lines)
        {
            var output = new StringWriter();
            var before = System.Console.Out;
            System.Console.SetOut(output);
            try { QuestMod.Host.Program.Run(world, new StringReader(string.Join("\n", lines))); }
            finally { System.Console.SetOut(before); }
            return output.ToString();
        }

        [Fact]
        public void The_host_loads_the_plugin_with_its_settings_and_runs_typed_lines()
        {
            string world = Path.Combine(Path.GetTempPath(), "questmod-host-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(world);
            File.WriteAllText(Path.Combine(world, Plugin.Guid + ".cfg"), "[1 - Quests]\nTest Quests = true\n");
            string said = Start(world, "nope now", "quest_check");
            Assert.Contains("loaded", said);
            Assert.Contains("Unknown command nope", said);
            Assert.Contains("all offline checks passed", said);
            Assert.True(QuestConfig.TestQuests.Value);
        }
    }
}
