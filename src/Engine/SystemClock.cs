/*
 * Supplies the machine's current UTC time to the engine through IClock, shared as one instance.
 */
using System;

namespace QuestMod.Quests.Engine
{
    // The real clock. The engine asks for the time only through IClock, which
    // is what makes it testable.
    internal sealed class SystemClock : IClock
    {
        internal static readonly SystemClock Instance = new SystemClock();

        public DateTime UtcNow { get { return DateTime.UtcNow; } }
    }
}
