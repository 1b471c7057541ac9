/*
 * Defines the byte codes a giver's mark travels as, and folds them into a coarser display mark in
 * which Ready and Talk share one value.
 */
namespace QuestMod.Quests.Server;

// The mark a giver is wearing for a player, sent as one byte.
internal static class GiverKind
{
    internal const byte None = 0;
    internal const byte Offer = 1;
    internal const byte Ready = 2;
    internal const byte Progress = 3;
    internal const byte Talk = 4;

    /// <summary>
    /// Offer maps to 1, Ready and Talk to 2, and Progress to 3; None and any other byte, such as 9,
    /// map to 0.
    /// </summary>
    internal static int Mark(byte kind)
    {
        switch (kind)
        {
            case Offer: return QuestingQuestAPI.MarkOffer;
            case Ready:
            case Talk: return QuestingQuestAPI.MarkReady;
            case Progress: return QuestingQuestAPI.MarkInProgress;
            default: return QuestingQuestAPI.MarkNone;
        }
    }

    // Whether this kind names a mark at all.
    internal static bool HasWork(byte kind)
    {
        return kind >= Offer && kind <= Talk;
    }
}
