/*
 * Groups the texts a quest shows for its offer, refusal, progress, completion and notice.
 */
namespace QuestMod.Quests.Engine
{
    internal sealed class QuestText
    {
        internal string Offer;
        internal string Refuse;
        internal string Progress;
        internal string Complete;
        internal string Notice;
    }
}
