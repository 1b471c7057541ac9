/*
 * Plain data holders for one objective and one reward as the client sees them. Their strings start
 * as "", and count and quality start at 1, so readers get values rather than nulls when a field is
 * not set.
 */
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    /// <summary>One objective as the client sees it.</summary>
    internal sealed class ClientObjective
    {
        internal string Id = "";
        internal string Kind = "";
        internal string Target = "";
        internal string Label = "";
        internal int Need = 1;
        internal int Stars;
        internal bool Keep;
        internal int Quality = 1;
        internal bool Exact;
        internal string Who = "";
    }

    /// <summary>One reward as the client sees it.</summary>
    internal sealed class ClientReward
    {
        internal string Kind = "";
        internal string Prefab = "";
        internal string Skill = "";
        internal double Amount;
        internal int Count = 1;
        internal int Quality = 1;
        /// <summary>
        /// Starts at 100, the same scale as a percentage.
        /// </summary>
        internal double Chance = 100;
        internal string Label = "";
        /// <summary>
        /// Created with the reward and never replaced, so it is never null. Nested rewards reuse
        /// the same shape.
        /// </summary>
        internal readonly List<ClientReward> Options = new List<ClientReward>();
    }
}
