/*
 * Holds one requirement node with its text, its names, names paired with levels, and child nodes
 * for combined requirements.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    internal sealed class RequirementDef
    {
        internal RequirementKind Kind;
        internal SourcePos Pos;
        internal string Text;
        internal List<string> Names = new List<string>();
        internal List<KeyValuePair<string, int>> Levels = new List<KeyValuePair<string, int>>();
        internal List<RequirementDef> Children = new List<RequirementDef>();

        // Quests that must have happened for this requirement to hold.
        internal void CollectQuestDependencies(List<string> into)
        {
            switch (Kind)
            {
                case RequirementKind.Completed: case RequirementKind.Active:
                case RequirementKind.OnCooldown: case RequirementKind.ObjectivesDone:
                    into.AddRange(Names);
                    return;
                case RequirementKind.All:
                    foreach (var c in Children) c.CollectQuestDependencies(into);
                    return;
                default:
                    return;
            }
        }
    }
}
