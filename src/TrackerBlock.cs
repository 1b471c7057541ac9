/*
 * Holds one tracker block: a quest's id, title, status line and ready flag, the objectives that
 * fit, and how many were cut.
 */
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
