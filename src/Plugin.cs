/*
 * The class that BepInEx loads. Awake sets the log and whether this is a dedicated server, binds the
 * settings, applies every Harmony patch of the assembly and starts the parts that nothing else
 * starts (on a dedicated server, where no terminal is set up, the console commands); Update and
 * OnGUI tick and draw the parts that need a frame.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using QuestMod.Configuration;
using QuestMod.Quests;
using QuestMod.Quests.Client;
using QuestMod.Quests.Server;
using QuestMod.UI;
using UnityEngine;

namespace QuestMod
{
    [BepInPlugin(Guid, "QuestMod", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        internal const string Guid = "questmod";

        internal static ManualLogSource Log;
        /// <summary>True on a dedicated server, where nothing is drawn.</summary>
        internal static bool Headless;

        private void Awake()
        {
            Log = Logger;
            Headless = Application.isBatchMode;
            QuestConfig.Bind(Config);
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            QuestPacks.Current = new PlayerPack();
            if (Headless)
            {
                QuestCommands.RegisterNow();
                NoticeBoardNet.RegisterNow();
                Quests.Treasure.TreasureCommands.RegisterNow();
            }
            Log.LogInfo("loaded" + (Headless ? " (dedicated server)" : "") + ".");
        }

        /// <summary>The world of the last frame: when it ends, the server's and the client's session end with it.</summary>
        private ZNet _world;

        private void Update()
        {
            if (_world != null && _world != ZNet.instance)
            {
                QuestServer.Reset();
                QuestWindows.ResetSession();
                QuestSources.Reset();
                NoticeBoardNet.Reset();
                QuestingQuestAPI.WorldEnded();
            }
            _world = ZNet.instance;
            QuestServer.Tick();
            NoticeBoardNet.ServerTick();
            if (Headless) return;
            NoticeBoardNet.ClientTick();
            QuestWindows.Tick();
            QuestWindowRegistry.Tick();
            QuestingQuestAPI.Tick();
        }

        private void OnGUI()
        {
            if (Headless) return;
            QuestTrackerReadout.Draw();
            QuestWindows.Draw();
        }
    }
}
