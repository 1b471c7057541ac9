/*
 * The mod's start. For now it holds the log and the headless flag that the files read.
 */
using BepInEx.Logging;

namespace QuestMod
{
    internal sealed class Plugin
    {
        internal static ManualLogSource Log = new ManualLogSource("QuestMod");
        internal static bool Headless;
    }
}
