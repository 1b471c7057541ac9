// Stand-in for the mod loader and the game: loads the plugin as BepInEx does (a GameObject with the
// plugin component, whose Awake runs at once), starts the game's console, then hands each line typed
// on standard input to the console, with one frame (Update, OnGUI) before it. The world's folder,
// where the settings and quest files lie, is the first argument, else QUESTMOD_WORLD, else ./world.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using UnityEngine;

namespace QuestMod.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Run(args.Length > 0 ? args[0] : Environment.GetEnvironmentVariable("QUESTMOD_WORLD") ?? "world", System.Console.In);
            return 0;
        }

        public static void Run(string worldFolder, TextReader input)
        {
            string world = Path.GetFullPath(worldFolder);
            Directory.CreateDirectory(world);
            Paths.ConfigPath = world;

            var manager = new GameObject("BepInEx_Manager");
            foreach (Type t in Assembly.Load("QuestMod").GetTypes())
                if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(t);

            global::Console.instance = new global::Console();
            Terminal.InitTerminal();

            string line;
            while ((line = input.ReadLine()) != null)
            {
                manager.SendMessage("Update");
                manager.SendMessage("OnGUI");
                global::Console.instance.TryRunCommand(line.Trim());
            }
        }
    }
}
