/*
 * Plain data classes for quest objectives and rewards, whose string fields start empty so they can
 * be read without null checks.
 */
using System.Collections.Generic;

namespace QuestMod.Quests;

// What the managed renderer stands on. Objective kinds and reward kinds stay strings on the model,
// not enums, so a kind the window does not know still reads.
/// <summary>One line of a quest's record: an account of the progress made.</summary>
internal sealed class QuestObjective
{
    public string Id = "";
    public string Kind = "";
    public string Label = "";
    public int Have;
    public int Need;
    public bool Done;

    // A line with no kind is a raw counter.
    public bool IsRawCounter => Kind.Length == 0;
    // A raw counter has no completion to speak of.
    public float Fraction
    {
        get
        {
            if (IsRawCounter)
            {
                return 0f;
            }
            // Without a positive need, the fraction follows Done alone: 1 when done, else 0.
            if (Need <= 0)
            {
                return Done ? 1f : 0f;
            }
            // Clamped to 0..1. For example, have 3 of need 4 gives 0.75, and have 6 of need 4
            // gives 1.
            float f = (float)Have / Need;
            return f < 0f ? 0f : f > 1f ? 1f : f;
        }
    }
}

/// <summary>A quest's reward: coins, a skill, a named object, or a choice of any of these.</summary>
internal sealed class QuestReward
{
    public string Kind = "";
    public string Label = "";
    public string Prefab = "";
    /// <summary>
    /// Count starts at 1 and Chance at 100, so a reward whose data leaves them out is one item that
    /// is always given.
    /// </summary>
    public int Count = 1;
    public int Amount; // "coins" and "skill" carry their amount here
    public string Skill = "";
    public int Chance = 100;
    public List<QuestReward> Options = new();

    /// <summary>
    /// A choose reward's alternatives are kept in Options, which starts as an empty list.
    /// </summary>
    public bool IsChoose => Kind == "choose";
}
