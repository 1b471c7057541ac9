using System.IO;
using QuestMod.Configuration;
using Xunit;

// The game's objects are static, as in the game: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuestMod.Tests
{
    public class HostTests
    {
        /// <summary>Starts the mod through the host with the given typed lines, and actions run between them, and returns what it printed.</summary>
        internal static string Start(string world, params object[] steps)
        {
            var output = new StringWriter();
            var before = System.Console.Out;
            System.Console.SetOut(output);
            try { QuestMod.Host.Program.Run(world, new Steps(steps)); }
            finally { System.Console.SetOut(before); }
            return output.ToString();
        }

        /// <summary>A world folder of its own, with the given settings lines and quest files (name, text).</summary>
        internal static string World(string settings, params string[] files)
        {
            string world = Path.Combine(Path.GetTempPath(), "questmod-host-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(world, "QuestyMcTreasureface", "quests"));
            File.WriteAllText(Path.Combine(world, Plugin.Guid + ".cfg"), settings);
            for (int i = 0; i + 1 < files.Length; i += 2) File.WriteAllText(Path.Combine(world, "QuestyMcTreasureface", files[i]), files[i + 1]);
            return world;
        }

        /// <summary>Typed lines for the host; an action in the list runs when the host asks for the line after it.</summary>
        private sealed class Steps : TextReader
        {
            private readonly System.Collections.Generic.Queue<object> _steps;
            internal Steps(object[] steps) { _steps = new System.Collections.Generic.Queue<object>(steps); }
            public override string ReadLine()
            {
                while (_steps.Count > 0 && _steps.Peek() is System.Action a) { _steps.Dequeue(); a(); }
                return _steps.Count > 0 ? (string)_steps.Dequeue() : null;
            }
        }

        [Fact]
        public void The_host_loads_the_plugin_with_its_settings_and_runs_typed_lines()
        {
            string world = World("[1 - Quests]\nTest Quests = true\n");
            string said = Start(world, "nope now", "quest_check");
            Assert.Contains("loaded", said);
            Assert.Contains("Unknown command nope", said);
            Assert.Contains("all offline checks passed", said);
            Assert.True(QuestConfig.TestQuests.Value);
        }

        [Fact]
        public void Started_with_batchmode_the_host_is_a_dedicated_server_whose_console_answers_the_mods_commands()
        {
            var start = new System.Diagnostics.ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
            foreach (string arg in new[] { typeof(QuestMod.Host.Program).Assembly.Location, World(""), "-batchmode" }) start.ArgumentList.Add(arg);
            using var host = System.Diagnostics.Process.Start(start);
            host.StandardInput.WriteLine("quest_sets");
            host.StandardInput.Close();
            string said = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Assert.Contains("loaded (dedicated server)", said);
            Assert.Contains("quest sets: the quests use", said);
        }
    }
}
