/*
 * Decides from a quest's repeat rule and a character's completion record whether the quest was
 * never done, is closed for good, is available again, or is still cooling down, and how long
 * remains.
 */
using System;

namespace QuestMod.Quests.Engine
{
    // When a quest may be taken again, and when it can never be.
    internal static class Repeats
    {
        // How the character's relationship with a quest stands right now.
        // 'secondsLeft' is only meaningful for Waiting.
        internal static RepeatState StateOf(QuestDef quest, DoneRecord done, DateTime now, out int secondsLeft)
        {
            secondsLeft = 0;
            // A missing record or a zero count is checked before Never, so a never-repeating quest
            // stays NeverDone until its first completion.
            if (done == null || done.Count <= 0)
            {
                return RepeatState.NeverDone;
            }
            if (quest.Repeat.Never)
            {
                return RepeatState.Closed;
            }

            DateTime available = done.LastUtc.AddSeconds(quest.Repeat.AfterSeconds);
            if (now >= available)
            {
                return RepeatState.Available;
            }
            double left = (available - now).TotalSeconds;
            // Rounds up, so 12.3 seconds left reports 13, never 0, while Waiting; a gap beyond int
            // range is clamped to int.MaxValue.
            secondsLeft = left > int.MaxValue ? int.MaxValue : (int)Math.Ceiling(left);
            return RepeatState.Waiting;
        }

        // When a completion now would make the quest available again. Null for a
        // quest that never repeats.
        internal static DateTime? NextAvailable(QuestDef quest, DateTime completedUtc)
        {
            return quest.Repeat.Never ? (DateTime?)null : completedUtc.AddSeconds(quest.Repeat.AfterSeconds);
        }
    }
}
