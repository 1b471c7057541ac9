/*
 * Turns a quest's authored reward definitions into concrete grant lines and flags for one player.
 * Resolve passes each reward to Add, which first rolls the reward's Chance and then maps it by
 * kind. RandomOne and ChooseOne each pick one nested option and pass it through AddUnchanced, so
 * the option is not rolled a second time. The random source and the choice are passed in, so the
 * result depends only on them and on the rewards.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// <summary>How a quest's authored Rewards resolve into concrete grants for
    /// one player. ChooseOne defers to the player's choice, RandomOne picks by
    /// weight; everything else resolves to what it says.</summary>
    internal sealed class ResolvedRewards
    {
        /// <summary>
        /// Item, XP and key lines in the order they were resolved; flags are kept apart in Flags.
        /// </summary>
        internal readonly List<GrantLine> Lines = new List<GrantLine>();
        internal readonly List<string> Flags = new List<string>();
        /// <summary>
        /// True as soon as any line is an item; an empty result, or one with only XP or key lines,
        /// gives false.
        /// </summary>
        internal bool HasItems { get { foreach (var l in Lines) if (l.Kind == GrantKind.Item) return true; return false; } }
    }

    internal static class RewardResolver
    {
        /// <summary>Number of choices waiting on the player.</summary>
        internal static int ChoiceCount(QuestDef quest)
        {
            // Only the first ChooseOne reward is counted; a quest with none, or whose ChooseOne
            // has an empty option list, reports zero.
            foreach (var r in quest.Rewards)
                if (r.Kind == RewardKind.ChooseOne) return r.Options.Count;
            return 0;
        }

        /// <summary>Resolve every authored reward for one player. <paramref name="choice"/>
        /// is their choice for ChooseOne rewards (-1 = not chosen yet).
        /// <paramref name="rng"/> drives RandomOne and Chance.</summary>
        internal static ResolvedRewards Resolve(IEnumerable<RewardDef> rewards, IRandom rng, int choice)
        {
            var into = new ResolvedRewards();
            // One result object is shared by every Add call, so all rewards accumulate into the
            // same lists.
            foreach (var r in rewards) Add(r, rng, choice, into);
            return into;
        }

        private static void Add(RewardDef r, IRandom rng, int choice, ResolvedRewards into)
        {
            // The reward is kept when a draw in [0,100) falls below Chance: Chance 25 passes for
            // draws from 0 to just under 25, about one time in four. A Chance of 100 or more takes
            // no random draw at all, while a Chance of 0 or less is always dropped.
            if (r.Chance < 100 && rng.NextDouble() * 100 >= r.Chance) return;
            // Kinds without a case here add nothing to the result.
            switch (r.Kind)
            {
                case RewardKind.Item:
                    // Count and Quality below one are raised to one, so an authored 0 still grants
                    // a single item of quality 1.
                    into.Lines.Add(new GrantLine { Kind = GrantKind.Item, Name = r.Prefab,
                        Count = Math.Max(1, r.Count), Quality = Math.Max(1, r.Quality) });
                    break;
                case RewardKind.SkillXp:
                    into.Lines.Add(new GrantLine { Kind = GrantKind.SkillXp, Name = r.Skill, Amount = r.Amount });
                    break;
                case RewardKind.Flag:
                    // A flag named twice within one resolution is kept once.
                    if (!into.Flags.Contains(r.Name)) into.Flags.Add(r.Name);
                    break;
                case RewardKind.PlayerKey:
                    into.Lines.Add(new GrantLine { Kind = GrantKind.KeyAdd, Name = r.Name });
                    break;
                case RewardKind.RandomOne:
                {
                    var pick = PickWeighted(r.Options, rng);
                    // An empty option list gives no pick and so adds nothing.
                    if (pick != null) AddUnchanced(pick, rng, choice, into);
                    break;
                }
                case RewardKind.ChooseOne:
                    // A choice of -1, or one past the end of the options, adds nothing and leaves
                    // this reward unresolved until a valid choice is supplied.
                    if (choice >= 0 && choice < r.Options.Count) AddUnchanced(r.Options[choice], rng, choice, into);
                    break;
            }
        }

        // A nested pick has already survived its parent's roll, so it is
        // resolved at 100%.
        private static void AddUnchanced(RewardDef r, IRandom rng, int choice, ResolvedRewards into)
        {
            // An option already at 100% or more is added as it stands; otherwise a copy is made,
            // so the authored definition keeps its own Chance.
            if (r.Chance >= 100) { Add(r, rng, choice, into); return; }
            Add(CloneWithFullChance(r), rng, choice, into);
        }

        private static RewardDef CloneWithFullChance(RewardDef r)
        {
            // A field-by-field copy; the Options list is shared with the original, not duplicated.
            return new RewardDef
            {
                Kind = r.Kind, Pos = r.Pos, Prefab = r.Prefab, Count = r.Count,
                Quality = r.Quality, Skill = r.Skill, Amount = r.Amount, Percent = r.Percent,
                Minutes = r.Minutes, Name = r.Name, Label = r.Label, Options = r.Options,
                Chance = 100, Weight = r.Weight,
            };
        }

        private static RewardDef PickWeighted(List<RewardDef> options, IRandom rng)
        {
            double total = 0;
            // Negative weights count as zero.
            foreach (var o in options) total += Math.Max(0, o.Weight);
            // When no option has a positive weight, the pick falls back to a uniform random
            // option, and an empty list yields null.
            if (total <= 0 || options.Count == 0) return options.Count > 0 ? options[rng.Next(options.Count)] : null;
            double roll = rng.NextDouble() * total;
            foreach (var o in options)
            {
                // Subtracts each weight in turn until the roll drops below zero. For example,
                // weights 1 and 3 give a total of 4, and a roll of 2.5 becomes 1.5 and then -1.5,
                // which picks the second option.
                roll -= Math.Max(0, o.Weight);
                if (roll < 0) return o;
            }
            // Reached only if rounding leaves the roll at or above zero after the last weight; the
            // last option is taken.
            return options[options.Count - 1];
        }
    }
}
