/*
 * Answers the engine's fact questions on the server through one shared, stateless Instance. Only
 * WorldKey reads the world, from the zone system's global keys. Every per-player fact returns
 * null, so none of them is answered here.
 */
namespace QuestMod.Quests.Server
{
    using QuestMod.Quests.Engine;

    /// <summary>
    /// <see cref="IFacts"/> against the world this process hosts, evaluated for one player.
    /// Everything that knows where a fact lives is here, so the engine cannot tell it is Unity
    /// that answers.
    /// </summary>
    internal sealed class ServerFacts : IFacts
    {
        internal static readonly ServerFacts Instance = new ServerFacts();

        /// <summary>World-wide, once per world: the global keys of the zone system.</summary>
        public bool? WorldKey(string key)
        {
            ZoneSystem zs = ZoneSystem.instance;
            // Null, not false, while no zone system exists, so an unknown fact is kept apart from
            // a key that is not set.
            return zs == null ? (bool?)null : zs.GetGlobalKey(key);
        }

        /// <summary>This player's level. Not answered on the server.</summary>
        public int? SkillLevel(string skill)
        {
            return null;
        }

        /// <summary>This player's key. Not answered on the server.</summary>
        public bool? PlayerKey(string key)
        {
            return null;
        }

        /// <summary>This player's inventory. Not answered on the server.</summary>
        public int? ItemCount(string prefab)
        {
            return null;
        }

        /// <summary>The season the player is in. Not answered on the server.</summary>
        public string Season { get { return null; } }
    }
}
