/*
 * States whether a quest repeats and after how many seconds; a new instance defaults to never
 * repeating.
 */
namespace QuestMod.Quests.Engine
{
    internal sealed class RepeatDef
    {
        internal const int SecondsPerGameDay = 1800;

        internal bool Never = true;
        internal int AfterSeconds;

        internal static RepeatDef After(int seconds)
        {
            // Negative delays clamp to zero, so After(-5) repeats after 0 seconds.
            return new RepeatDef { Never = false, AfterSeconds = seconds < 0 ? 0 : seconds };
        }
    }
}
