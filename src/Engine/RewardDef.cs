/*
 * Describes one quest reward, which may hold nested options that are rewards in their turn.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    internal sealed class RewardDef
    {
        internal const string CoinsPrefab = "Coins";

        internal RewardKind Kind;
        internal SourcePos Pos;
        internal string Prefab;
        internal int Count = 1;
        internal int Quality = 1;
        internal string Skill;
        internal double Amount;
        internal double Percent;
        internal int Minutes;
        internal string Name;
        internal string Label;
        internal List<RewardDef> Options = new List<RewardDef>();
        internal double Chance = 100.0;
        internal double Weight = 1.0;

        internal bool HasItems()
        {
            // True when this reward's kind is the zero value of RewardKind, or when any nested
            // option at any depth is.
            if (Kind == default(RewardKind)) return true;
            foreach (var o in Options) if (o.HasItems()) return true;
            return false;
        }
    }
}
