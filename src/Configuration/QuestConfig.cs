/*
 * The mod's settings, bound once from the plugin's settings file by Bind. Each part reads its entry
 * where it needs it, and treats an entry that is still null, before Bind, as its own default.
 */
using BepInEx.Configuration;
using QuestMod.Quests.Server;
using UnityEngine;

namespace QuestMod.Configuration
{
    /// <summary>
    /// Holds each setting as a static entry. Every field is null until Bind has run, and
    /// Plugin.Awake calls Bind before it applies its patches or starts any other part.
    /// </summary>
    internal static class QuestConfig
    {
        /// <summary>
        /// Section headings of the settings file, whose leading digits fix their order when sorted
        /// by name. A written value is found by its section and key together, so renaming either
        /// leaves an old file's value unread and puts the entry back at its default.
        /// </summary>
        internal const string Quests = "1 - Quests", Windows = "2 - Quest Windows", Pinned = "3 - Pinned Quests",
                              Outside = "4 - Outside Quests", Treasure = "5 - Treasure Maps";

        internal static ConfigEntry<QuestBookMode> QuestBook;
        internal static ConfigEntry<bool> TestQuests;
        internal static ConfigEntry<float> GiverRange;
        internal static ConfigEntry<float> KillRange;
        internal static ConfigEntry<double> KillWait;

        internal static ConfigEntry<bool> QuestWindowsOn;
        internal static ConfigEntry<KeyboardShortcut> JournalKey;
        internal static ConfigEntry<float> DialogX, DialogY, JournalX, JournalY;

        internal static ConfigEntry<bool> Tracker;
        internal static ConfigEntry<float> TrackerX, TrackerY, TrackerScale, TrackerOpacity;

        internal static ConfigEntry<bool> OutsideQuests;
        internal static ConfigEntry<int> OutsideCoinCeiling;
        internal static ConfigEntry<string> OutsideOwnersOff;

        internal static ConfigEntry<bool> TreasureOn, TreasureLootIdols, TreasureLog, TreasureOpenMap;
        internal static ConfigEntry<double> TreasureDropPercent, TreasureBossDropPercent, TreasureChestMinutes, TreasureGuardianScale, TreasureLootScale;
        internal static ConfigEntry<float> TreasureDigDistance, TreasureStartClear, TreasureBuildingClear;
        internal static ConfigEntry<int> TreasureDigBlows, TreasureLockToLevel, TreasureTries;
        internal static ConfigEntry<string> TreasurePinIcon;

        /// <summary>
        /// Called once from Plugin.Awake with the plugin's own ConfigFile. It must run before any
        /// part reads a field, because a field read earlier is still null.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // The default comes from ServeRules.DefaultBook, so that value, not this line, decides
            // the book of a fresh settings file. A written value is read as one of the enum's
            // names: Off, Files or Test.
            QuestBook = config.Bind(Quests, "Quest Book", QuestMod.Quests.Server.ServeRules.DefaultBook, "Which quests the server serves: Files (the world's quest files), Test (the built-in test quests) or Off.");
            TestQuests = config.Bind(Quests, "Test Quests", false, "The server serves the built-in test quests (quest_test talk / advance). For testing only.");
            // Bind is given no acceptable range, so the 3 to 30 in the description is not enforced
            // here: a file that says 100 hands 100 to whoever reads the entry.
            GiverRange = config.Bind(Quests, "Giver Range", 8f, "How near, in metres, a player must stand to talk to a quest giver (3 to 30).");
            KillRange = config.Bind(Quests, "Kill Range", 100f, "How near, in metres, a player must be to a creature's death to get the kill.");
            KillWait = config.Bind(Quests, "Kill Wait", 8d, "Longest wait, in seconds, for a kill report before it is refused.");

            QuestWindowsOn = config.Bind(Windows, "Quest Windows", true, "Draw the quest journal and the giver dialog.");
            // Bound as a KeyboardShortcut and written in the file by key name; the default is the
            // J key alone.
            JournalKey = config.Bind(Windows, "Journal Key", new KeyboardShortcut(KeyCode.J), "Opens and closes the quest journal.");
            // The four window positions are fractions of the screen, so 0.5 and 0.5 centre a
            // window at any resolution: on 1920 by 1080 that is 960 across and 540 down.
            DialogX = config.Bind(Windows, "Dialog X", 0.5f, "The dialog's position across the screen, as a fraction.");
            DialogY = config.Bind(Windows, "Dialog Y", 0.5f, "The dialog's position down the screen, as a fraction.");
            JournalX = config.Bind(Windows, "Journal X", 0.5f, "The journal's position across the screen, as a fraction.");
            JournalY = config.Bind(Windows, "Journal Y", 0.5f, "The journal's position down the screen, as a fraction.");

            Tracker = config.Bind(Pinned, "Pinned Quests On Screen", true, "Show the pinned quests' objectives on screen.");
            // Anchors the panel by its right edge. At 0.98 on a screen 1920 wide, that edge sits
            // at about 1882 pixels, so a wider panel reaches further left.
            TrackerX = config.Bind(Pinned, "X", 0.98f, "The right edge of the pinned quests, as a fraction of the screen's width.");
            TrackerY = config.Bind(Pinned, "Y", 0.25f, "The top of the pinned quests, as a fraction of the screen's height.");
            // Like the giver range, the 0.5 to 3 here and the 0 to 1 of the opacity exist only in
            // the descriptions; Bind checks neither.
            TrackerScale = config.Bind(Pinned, "Scale", 1f, "The text size of the pinned quests (0.5 to 3).");
            TrackerOpacity = config.Bind(Pinned, "Opacity", 0.45f, "The opacity of the panel behind the pinned quests (0 to 1).");

            OutsideQuests = config.Bind(Outside, "Outside Quests", true, "The server takes quests that other mods register.");
            OutsideCoinCeiling = config.Bind(Outside, "Coin Ceiling", 1000, "The most coins one outside quest may give.");
            OutsideOwnersOff = config.Bind(Outside, "Owners Off", "", "Comma-separated names of mods whose quests are left out.");

            TreasureOn = config.Bind(Treasure, "Treasure Maps", true, "Creatures drop treasure maps; off sells and drops none.");
            // The value is a percent, not a fraction. The default 1 stands for a chance of 0.01
            // per kill, and the boss default of 25 for one in four.
            TreasureDropPercent = config.Bind(Treasure, "Drop Percent", 1d, "The chance per kill that a map drops, in percent.");
            TreasureBossDropPercent = config.Bind(Treasure, "Boss Drop Percent", 25d, "The chance per boss kill that a map drops, in percent.");
            TreasureDigDistance = config.Bind(Treasure, "Dig Distance", 6f, "How far from the spot, in metres, a digger may be.");
            TreasureDigBlows = config.Bind(Treasure, "Dig Blows", 6, "The number of swings it takes to dig up a treasure.");
            TreasureChestMinutes = config.Bind(Treasure, "Chest Minutes", 180d, "Minutes a raised chest's timer runs.");
            TreasureGuardianScale = config.Bind(Treasure, "Guardian Scale", 1d, "The multiplier on each guardian's health.");
            TreasureLockToLevel = config.Bind(Treasure, "Lock To Level", 6, "The map level from which a map is locked.");
            TreasureLootScale = config.Bind(Treasure, "Loot Scale", 1d, "The multiplier on the loot's roll counts.");
            TreasureLootIdols = config.Bind(Treasure, "Loot Idols", true, "Idols enter the loot pools.");
            TreasureLog = config.Bind(Treasure, "Log", false, "Copy the treasure lines to the server's log.");
            TreasureStartClear = config.Bind(Treasure, "Start Clear", 250f, "How far, in metres, a spot keeps clear of the start point.");
            TreasureBuildingClear = config.Bind(Treasure, "Building Clear", 150f, "How far, in metres, a spot keeps clear of anything built.");
            TreasureTries = config.Bind(Treasure, "Tries", 1500, "How many ground points are sampled before a spot is declared missing.");
            TreasurePinIcon = config.Bind(Treasure, "Pin Icon", "Hildir1", "The map pin icon that marks a treasure spot.");
            TreasureOpenMap = config.Bind(Treasure, "Open Map", true, "Reading a map opens the map at its spot.");
        }

        /// <summary>Applies the shared window theme before the windows take their styles from it.</summary>
        internal static void ApplyTheme() => SharedUI.GiltFrameTheme.Apply();
    }
}
