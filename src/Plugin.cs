/*
 * The class that BepInEx loads. Awake sets the log and whether this is a dedicated server, binds the
 * settings, applies every Harmony patch of the assembly and starts the parts that nothing else
 * starts; Update and OnGUI tick and draw the parts that need a frame.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using QuestMod.Configuration;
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
            Log.LogInfo("loaded" + (Headless ? " (dedicated server)" : "") + ".");
        }
    }
}
