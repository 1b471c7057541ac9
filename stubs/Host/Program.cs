// Stand-in for the mod loader and the game: loads the plugin as BepInEx does (a GameObject with the
// plugin component, whose Awake runs at once), starts the game's console and a local world served by
// this process with one local player, then hands each line typed on standard input to the console,
// with one frame (Update, OnGUI) before it; at the end the world is saved and shut down. The world's
// folder, where the settings, quest files and saves lie, is the first argument, else
// QUESTMOD_WORLD, else ./world. Started with -batchmode, it does a dedicated server's part: a
// dedicated world with no local player, and no InitTerminal (typed lines still go to the console).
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
            Run(Array.Find(args, a => a != "-batchmode") ?? Environment.GetEnvironmentVariable("QUESTMOD_WORLD") ?? "world", System.Console.In);
            return 0;
        }

        public static void Run(string worldFolder, TextReader input)
        {
            string world = Path.GetFullPath(worldFolder);
            Directory.CreateDirectory(world);
            Paths.ConfigPath = world;
            SaveSystem.WorldsRoot = world;

            var manager = new GameObject("BepInEx_Manager");
            foreach (Type t in Assembly.Load("QuestMod").GetTypes())
                if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.GetCustomAttribute<BepInPlugin>() != null) manager.AddComponent(t);

            Localization.instance.SetupLanguage("English");
            global::Console.instance = new global::Console();
            bool dedicated = Application.isBatchMode;
            if (!dedicated) Terminal.InitTerminal();

            ZNet net = StartWorld(Path.GetFileName(world), dedicated, out GameObject game);
            string line;
            while ((line = input.ReadLine()) != null)
            {
                Frame(manager, game);
                global::Console.instance.TryRunCommand(line.Trim());
            }
            Frame(manager, game);
            net.Save(true);
            net.Shutdown();
            Frame(manager, game);
        }

        private static void Frame(GameObject manager, GameObject game)
        {
            Time.frameCount++;
            game.SendMessage("Update");
            manager.SendMessage("Update");
            manager.SendMessage("OnGUI");
            Input.KeysDown.Clear();
            ZInput.Down.Clear();
            ZInput.Wheel = 0f;
        }

        /// <summary>The game's world start: the network, the object and prefab lists, the map and HUD, and the local player (none on a dedicated server).</summary>
        private static ZNet StartWorld(string name, bool dedicated, out GameObject game)
        {
            var world = new World { m_name = name, m_worldName = name, m_uid = name.GetStableHashCode(), m_seed = name.GetStableHashCode() };
            ZNet net = ZNet.StartLocal(world, dedicated);
            ZDOMan.instance = new ZDOMan();
            WorldGenerator.instance = new WorldGenerator(world.m_seed);
            game = new GameObject("_GameMain");
            game.SetActive(false);
            ObjectDB db = game.AddComponent<ObjectDB>();
            ZNetScene scene = game.AddComponent<ZNetScene>();
            game.AddComponent<ZoneSystem>();
            game.AddComponent<Minimap>();
            game.AddComponent<MessageHud>();
            game.AddComponent<Hud>();
            game.AddComponent<Menu>();
            // The game's own prefabs that the quest files and the mod name, as its scene holds them before Awake.
            foreach (string item in new[] { "Wood", "Stone", "Coins", "DeerHide", "Hammer" })
            {
                var prefab = new GameObject(item);
                prefab.AddComponent<ItemDrop>().m_itemData = new ItemDrop.ItemData { m_dropPrefab = prefab, m_shared = { m_name = "$item_" + item.ToLowerInvariant(), m_maxStackSize = 50 } };
                db.m_items.Add(prefab);
                scene.m_prefabs.Add(prefab);
            }
            db.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new GameObject("_HammerPieceTable").AddComponent<PieceTable>();
            GameObject Networked(string prefabName)
            {
                var prefab = new GameObject(prefabName);
                prefab.AddComponent<ZNetView>();
                scene.m_prefabs.Add(prefab);
                return prefab;
            }
            foreach (string chest in new[] { "piece_chest_wood", "piece_chest", "piece_chest_blackmetal" })
            {
                GameObject prefab = Networked(chest);
                prefab.AddComponent<Piece>();
                prefab.AddComponent<Container>();
            }
            Networked("sign").AddComponent<Piece>();
            foreach (string creature in new[] { "Boar", "Greyling", "Skeleton_Meadows_noarcher" })
                Networked(creature).AddComponent<Character>();
            game.SetActive(true);
            if (dedicated) return net;

            var body = new GameObject("Player");
            var view = body.AddComponent<ZNetView>();
            view.m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            Player player = body.AddComponent<Player>();
            player.m_name = "Player";
            player.m_playerID = ZNet.GetUID();
            Player.m_localPlayer = player;
            return net;
        }
    }
}
