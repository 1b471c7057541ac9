/*
 * Holds the outcome of checking one quest for one character, and the pass or fail result, with its
 * reason, that requirement checks return.
 */
namespace QuestMod.Quests.Engine
{
    // What one quest looks like to one character: which bucket it is in, and the
    // reason behind it when it has one.
    internal sealed class OfferView
    {
        internal OfferState State;
        internal string Reason;
        internal int SecondsLeft;
    }

    internal sealed class RequirementResult
    {
        internal bool Pass;
        internal string Reason;

        /// <summary>
        /// One instance is shared by every passing check, so callers must not change its fields.
        /// </summary>
        internal static readonly RequirementResult Passed = new RequirementResult { Pass = true };

        internal static RequirementResult Fail(string reason)
        {
            return new RequirementResult { Pass = false, Reason = reason };
        }
    }
}
