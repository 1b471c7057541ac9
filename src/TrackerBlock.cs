/*
 * Holds one tracker block: a quest's id, title, status line and ready flag, the objectives that
 * fit, and how many were cut.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests;

/// <summary>
/// One pinned quest as the quest tracker shows it. Plain data, built from a journal and a pin set.
/// </summary>
internal sealed class TrackerBlock
{
    public string Id = "";
    public string Title = "";
    public string Status = "";          // "Ready - hand in to ...", "Time left: 10 min", or ""
    public bool Ready;
    public List<QuestObjective> Objectives = new();
    public int More;                    // objectives cut off for want of room
}

/// <summary>
/// Builds the tracker's blocks: the pinned quests of a journal, in the journal's order, retired
/// ones left out, each with at most MaxObjectives objectives, and at most MaxBlocks blocks.
/// </summary>
internal static class QuestTracker
{
    public const int MaxBlocks = 8;
    public const int MaxObjectives = 4;

    /// <summary>The blocks to draw; <paramref name="leftOut"/> counts the pinned quests that did not fit.</summary>
    public static List<TrackerBlock> Build(QuestJournal journal, Func<string, bool> isPinned, out int leftOut)
    {
        var blocks = new List<TrackerBlock>();
        leftOut = 0;
        if (journal == null || isPinned == null) return blocks;
        foreach (JournalQuest q in journal.Active)
        {
            if (q == null || q.IsRetired || !isPinned(q.Id)) continue;
            if (blocks.Count == MaxBlocks) { leftOut++; continue; }
            var block = new TrackerBlock { Id = q.Id, Title = q.Title, Ready = q.IsReady };
            block.Status = q.IsReady
                ? (string.IsNullOrEmpty(q.TurnInName) ? QuestText.Say("qst_ready_to_hand_in") : QuestText.Say("qst_track_ready_to", q.TurnInName))
                : q.TimeLeftS >= 0 ? QuestText.Say("qst_time_left", QuestText.Duration(q.TimeLeftS)) : "";
            for (int i = 0; i < q.Objectives.Count; i++)
            {
                if (i < MaxObjectives) block.Objectives.Add(q.Objectives[i]);
                else block.More++;
            }
            blocks.Add(block);
        }
        return blocks;
    }
}
