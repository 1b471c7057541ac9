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

        // Every quest this requirement or any nested one names, each with this node's position.
        internal void CollectQuestReferences(List<KeyValuePair<string, SourcePos>> into)
        {
            switch (Kind)
            {
                case RequirementKind.Completed: case RequirementKind.NotCompleted:
                case RequirementKind.Active: case RequirementKind.NotActive:
                case RequirementKind.OnCooldown: case RequirementKind.NotOnCooldown:
                case RequirementKind.ObjectivesDone: case RequirementKind.NotObjectivesDone:
                    foreach (var n in Names) into.Add(new KeyValuePair<string, SourcePos>(n, Pos));
                    return;
            }
            foreach (var c in Children) c.CollectQuestReferences(into);
        }

        // Skills named by skill, skill_below and title, at any depth.
        internal void CollectSkills(List<string> into)
        {
            if (Kind == RequirementKind.Skill || Kind == RequirementKind.SkillBelow || Kind == RequirementKind.Title)
                foreach (var l in Levels) into.Add(l.Key);
            foreach (var c in Children) c.CollectSkills(into);
        }

        // Items named by has_item and no_item, at any depth.
        internal void CollectItems(List<string> into)
        {
            if (Kind == RequirementKind.HasItem || Kind == RequirementKind.NoItem)
                foreach (var l in Levels) into.Add(l.Key);
            foreach (var c in Children) c.CollectItems(into);
        }

        // True when this or a nested requirement rests on what the player's game reports: skills,
        // player keys or items.
        internal bool UsesClientFacts()
        {
            switch (Kind)
            {
                case RequirementKind.Skill: case RequirementKind.SkillBelow:
                case RequirementKind.PlayerKey: case RequirementKind.NoPlayerKey:
                case RequirementKind.HasItem: case RequirementKind.NoItem:
                    return true;
            }
            foreach (var c in Children) if (c.UsesClientFacts()) return true;
            return false;
        }
    }
}
