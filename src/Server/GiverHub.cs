/*
 * Bundles the three registries so the loop reaches them through one object. Instance wraps each
 * registry's own singleton, while the constructor lets a caller supply its own and replaces any
 * null with a fresh registry.
 */
namespace QuestMod.Quests.Server;

// Everything giver-facing in one place the loop needs: the giver, area and
// outside-quest registries. The process singleton is what the game runs on.
internal sealed class GiverHub
{
    internal readonly GiverRegistry Givers;
    internal readonly OutsideQuestRegistry Outside;
    internal readonly AreaRegistry Areas;

    internal GiverHub(GiverRegistry givers, OutsideQuestRegistry outside, AreaRegistry areas = null)
    {
        Givers = givers ?? new GiverRegistry();
        Outside = outside ?? new OutsideQuestRegistry();
        Areas = areas ?? new AreaRegistry();
    }

    internal static readonly GiverHub Instance =
        new GiverHub(GiverRegistry.Instance, OutsideQuestRegistry.Instance, AreaRegistry.Instance);
}
