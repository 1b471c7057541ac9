/*
 * Holds engine option defaults: ten active quests, a 600-second token grace and a text key for
 * NothingText.
 */
namespace QuestMod.Quests.Engine
{
    /// <summary>
    /// Options for the engine, kept as a small value so tests can construct
    /// exactly what they need.
    /// </summary>
    internal sealed class EngineOptions
    {
        internal int MaxActive = 10;
        internal int TokenGraceSeconds = 600;
        internal string NothingText = "qst_eng_nothing";
    }
}
