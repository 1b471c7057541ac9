/*
 * Builds the quest_check report and passes it, line by line, to the say callback. Run first lists
 * every source, the server, the settings and the windows. When QuestSources.Current is not null,
 * Live then parses that source's journal and dialog JSON and lists their quests. Last,
 * QuestSelfTest runs with its output filtered, and its failure count picks the closing line.
 */
using System;
using BepInEx.Configuration;
using QuestMod.Configuration;
using QuestMod.Quests.Server;

namespace QuestMod.Quests;

/// <summary>
/// quest_check (FB-227): everything a player needs to know about whether the quests are
/// reaching them, said into their own log where it is already being read: each source,
/// the server, the settings, the windows, what the source in use says right now, and the
/// reader's offline self-test.
/// </summary>
internal static class QuestCheck
{
    /// <summary>
    /// Says, line by line, what each source is doing, the settings and windows, what the source in use says,
    /// and the failures of the offline self-test.
    /// </summary>
    public static void Run(Action<string> say)
    {
        // The sources first, each saying what it is doing.
        say("quest_check: the sources");
        foreach (IQuestSource source in QuestSources.Every)
        {
            // Padding to 13 lines the source names up with the fixed labels below; "server" plus
            // seven spaces is also 13 characters.
            say("  " + source.Name.PadRight(13) + ": " + source.Describe());
        }
        say("  server       : " + QuestServer.Describe()); // the dedicated server's, all of it - FB-239
        say("  settings     : Quest Windows " + OnOff(QuestConfig.QuestWindowsOn)
            + ", Pinned Quests On Screen " + OnOff(QuestConfig.Tracker)
            + ", journal key " + QuestConfig.JournalKey.Value
            + ", Test Quests " + OnOff(QuestConfig.TestQuests) + " (the server's)");
        say("  windows      : " + QuestWindows.Describe());

        IQuestSource source_ = QuestSources.Current;
        if (source_ != null)
        {
            say("quest_check: what " + source_.Name + " says right now");
            Live(source_, say);
        }

        // The self-test too, so a player reporting a problem can say whether the reader is intact
        // without the network at all (FB-222). Only its failures and its summary are repeated.
        say("quest_check: offline");
        // A line is passed on when it contains FAIL or starts with the self-test's heading.
        // Passing checks are dropped, and only the returned count decides the closing line.
        int failures = QuestSelfTest.Run(line =>
        {
            if (line.IndexOf("FAIL", StringComparison.Ordinal) >= 0 || line.StartsWith("questcheck (offline)", StringComparison.Ordinal))
            {
                say(line);
            }
        });
        // For example, 2 failures print "quest_check: 2 offline check(s) FAILED - see above."
        say(failures == 0
            ? "quest_check: all offline checks passed."
            : $"quest_check: {failures} offline check(s) FAILED - see above.");
    }

    private static void Live(IQuestSource source, Action<string> say)
    {
        // The journal has three exclusive outcomes: not arrived, ready but with no text, or a
        // parse that either succeeds or gives its reason.
        if (!source.Ready)
        {
            say("  journal      : not arrived");
        }
        else if (source.JournalJson() is not string json)
        {
            say("  journal      : Ready, but the source gave no text");
        }
        else if (QuestJson.TryParseJournal(json, out QuestJournal read, out string why))
        {
            say(
                $"  journal      : read - {json.Length} characters, {read.Active.Count} active of {read.MaxActive}, {read.Done.Count} finished, {QuestPins.Count} pinned"
            );
            foreach (JournalQuest quest in read.Active)
            {
                say(
                    $"                 {quest.Id}  [{quest.State}]  \"{quest.Title}\"  {quest.Objectives.Count} objective(s){(QuestPins.IsPinned(quest.Id) ? "  PINNED" : "")}"
                );
            }
        }
        else
        {
            say("  journal      : NOT READABLE - " + why);
            say("                 (the quest windows switch themselves off when this happens)");
        }

        // The dialog is asked for separately, so it is reported even when the journal has not
        // arrived.
        if (source.DialogJson() is not string dialog)
        {
            say("  dialog       : none open");
        }
        else if (QuestJson.TryParseDialog(dialog, out QuestDialog managed, out string why2))
        {
            say(
                $"  dialog       : read - {dialog.Length} characters, {managed.NpcName} ({managed.NpcId}), {managed.Entries.Count} entr{(managed.Entries.Count == 1 ? "y" : "ies")}"
            );
            foreach (DialogEntry entry in managed.Entries)
            {
                string choice =
                    entry.Chooser != null ? $", a choice of {entry.Chooser.Options.Count}" : "";
                say(
                    $"                 {entry.QuestId}  [{entry.State}]  \"{entry.Title}\"{choice}{(entry.Credit.Length > 0 ? ", by " + entry.Credit : "")}"
                );
            }
        }
        else
        {
            say("  dialog       : NOT READABLE - " + why2);
        }
    }

    /// <summary>
    /// A missing config entry reads as off.
    /// </summary>
    private static string OnOff(ConfigEntry<bool> entry) => entry != null && entry.Value ? "on" : "off";
}
