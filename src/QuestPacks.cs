/*
 * Holds the content pack in use in a static field that defaults to NoPack, whose members count
 * nothing, refuse every take and grant with one reason key, and report no grant as applied.
 */
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests;

/// <summary>
/// Content packs know about the game's quests, and the game must not know about them (FB-224).
/// The quest module declares what it needs done to an inventory and checks that it got it. A
/// pack that can satisfy one fills <see cref="Current"/>; without one, Current stays NoPack so a
/// game with no pack loads unchanged.
/// </summary>
internal static class QuestPacks
{
    /// <summary>The content pack in use, or NoPack.</summary>
    internal static IQuestPack Current = NoPack.Instance;
}

/// <summary>
/// What the quest module needs done to an inventory: count an item, take what a step asks for
/// (only when every take and every possible reward fits), apply a grant once, and tell whether a
/// grant was applied.
/// </summary>
internal interface IQuestPack
{
    int Count(string prefab, int quality, bool exact);
    bool TryTake(IList<GrantLine> takes, IList<GrantLine> mayGive, out string reason);
    bool Apply(Grant grant, out string reason);
    bool WasApplied(string grantId);
}

/// <summary>A game with no content pack: nothing to count, nothing to apply.</summary>
internal sealed class NoPack : IQuestPack
{
    /// <summary>
    /// The shared instance. It holds no state, so one instance serves every caller.
    /// </summary>
    internal static readonly NoPack Instance = new();

    public int Count(string prefab, int quality, bool exact) => 0;

    public bool TryTake(
        IList<GrantLine> takes,
        IList<GrantLine> mayGive,
        out string reason
    )
    {
        // TryTake and Apply both fail with this one reason key and do nothing to any inventory.
        reason = "qst_pack_none";
        return false;
    }

    public bool Apply(Grant grant, out string reason)
    {
        reason = "qst_pack_none";
        return false;
    }

    /// <summary>
    /// No grant id, known or not, is ever reported as applied.
    /// </summary>
    public bool WasApplied(string grantId) => false;
}
