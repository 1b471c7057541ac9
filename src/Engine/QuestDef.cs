/*
 * Holds one quest definition: its texts, giver and turn-in group ids, objectives, rewards,
 * requirement tree, and effect lists per trigger, with defaults set at construction. Its helpers
 * scan objectives and rewards. EffectiveTurnIn picks the group list that Catalog.TakesInAt matches
 * an NPC against.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    internal sealed class QuestDef
    {
        internal string Id;
        internal string Title;
        internal SourcePos Pos;
        /// <summary>
        /// Version starts at 1.
        /// </summary>
        internal int Version = 1;
        internal QuestText Text = new QuestText();
        internal List<string> GiverIds = new List<string>();
        internal List<string> TurnInIds = new List<string>();
        internal string Layer;
        internal List<ObjectiveDef> Objectives = new List<ObjectiveDef>();
        internal RepeatDef Repeat = new RepeatDef();
        internal List<RewardDef> Rewards = new List<RewardDef>();
        // effects, by trigger
        internal List<ActionDef> OnAccept = new List<ActionDef>();
        internal List<ActionDef> OnComplete = new List<ActionDef>();
        internal List<ActionDef> OnAbandon = new List<ActionDef>();
        internal List<ActionDef> OnFail = new List<ActionDef>();
        internal List<ActionDef> OnDeath = new List<ActionDef>();
        internal string TurnInHint;
        internal bool AutoComplete;
        internal ObjectiveMode Mode;
        internal RequirementDef Requires;      // null = nothing gated
        internal Visibility Visibility;
        internal int TimeLimitSeconds;
        internal bool FailOnDeath;
        internal string NextId;
        internal Handoff Handoff;
        internal AutoAccept AutoAccept;
        internal string AutoAcceptArea;
        internal bool Enabled = true;
        internal string Town;
        internal string Credit;
        internal string OutsideOwner;
        internal bool Secret;
        internal OnChange OnChange;
        internal Dictionary<string, string> Import = new Dictionary<string, string>();
        internal string ChainId;
        internal int ChainIndex;
        internal string DisabledReason;
        internal List<string> Tags = new List<string>();
        internal List<string> RenamedFrom = new List<string>();

        /// <summary>
        /// True when any objective is a Collect objective.
        /// </summary>
        internal bool HasCollectObjective() { foreach (var o in Objectives) if (o.IsSettledAtTurnIn) return true; return false; }
        /// <summary>
        /// Recurses through nested options by way of RewardDef.HasItems.
        /// </summary>
        internal bool OffersItems() { foreach (var r in Rewards) if (r.HasItems()) return true; return false; }
        internal ObjectiveDef FindObjective(string id)
        {
            // Compares ids ordinally and returns the first match, or null when none matches.
            foreach (var o in Objectives) if (o.Id == id) return o;
            return null;
        }

        /// <summary>
        /// With TurnInIds empty and GiverIds [smith], turn-in happens at smith; the list itself is
        /// returned, not a copy.
        /// </summary>
        internal IReadOnlyList<string> EffectiveTurnIn() { return TurnInIds.Count > 0 ? TurnInIds : GiverIds; }
    }
}
