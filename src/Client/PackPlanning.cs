/*
 * Plans a change to a copy of the pack without touching the game. Count sums the matching stacks.
 * Plan first checks every removing take and then every kept take against a per-stack array of what
 * is left, and then fits the gives into the slots that the remaining stacks leave. The result is a
 * PackPlan that either carries removals indexed by pack position, or a problem with a name and
 * counts to show. A failed plan carries no removals. A stack matches by exact name, and by exact
 * quality or at least that quality.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Client
{
    /// <summary>Why a plan can't be carried out: nothing, an item that is missing, or no room.</summary>
    internal enum PackProblem { None, Missing, NoRoom }

    /// <summary>One planned removal: how many to take from the stack at this index of the planned list.</summary>
    internal sealed class PackRemoval
    {
        internal int Index;
        internal int Amount;
    }

    /// <summary>A planned change to the pack: a named reason when there is one, and these changes to
    ///  apply, nothing else, when there is not.</summary>
    internal sealed class PackPlan
    {
        /// <summary>
        /// None means the plan may be carried out; Missing and NoRoom choose the reason key below.
        /// </summary>
        internal PackProblem Problem;
        internal string Name = "";
        /// <summary>
        /// Have and Need are set only by a failing plan; NoRoom sets Have to 0 and Need to the
        /// give's full count.
        /// </summary>
        internal int Have;
        internal int Need;
        /// <summary>
        /// Each removal's index points into the pack list that was planned, so it only means
        /// something against that same list and order.
        /// </summary>
        internal readonly List<PackRemoval> Removals = new List<PackRemoval>();

        internal bool Ok { get { return Problem == PackProblem.None; } }

        internal string ReasonKey
        {
            get
            {
                if (Problem == PackProblem.Missing) return "qst_pack_missing";
                if (Problem == PackProblem.NoRoom) return "qst_pack_full";
                return "";
            }
        }

        /// <summary>The words to put into the reason, for the two reasons that need them, in the order
        ///  the text takes them, with the name already where the text shows it.</summary>
        internal object[] ReasonWords(Func<string, string> label)
        {
            string name = label != null ? label(Name) : Name;
            // For Missing the words are the amount held, the name and the amount needed, for
            // example 3, name, 5.
            if (Problem == PackProblem.Missing) return new object[] { Have, name, Need };
            if (Problem == PackProblem.NoRoom) return new object[] { name };
            return new object[0];
        }
    }

    internal static class PackPlanning
    {
        /// <summary>How many of what asks for it are in the pack: exactly that quality, or that quality
        ///  or better.</summary>
        internal static int Count(IList<PackStack> pack, string name, int quality, bool exact)
        {
            int have = 0;
            foreach (var stack in pack)
            {
                // Empty or negative stacks are skipped so they cannot lower the total.
                if (stack.Stack <= 0) continue;
                if (Fits(stack, name, quality, exact)) have += stack.Stack;
            }
            return have;
        }

        /// <summary>The removals that make the change, or the reason it cannot be done: the takes are
        ///  counted one after another against what the earlier ones left (two amounts of the same
        ///  requirement need twice as much), nothing is removed unless they all pass, and the gives
        ///  must fit into the room that is left after the takes.</summary>
        internal static PackPlan Plan(IList<PackStack> pack, int totalSlots,
                                      IList<PackTake> takes, IList<PackGive> gives)
        {
            var plan = new PackPlan();
            var left = new int[pack.Count];
            // Starts as each stack's amount, clamped at zero; each take lowers it, so a later take
            // sees only what earlier takes left.
            for (int i = 0; i < pack.Count; i++) left[i] = Math.Max(0, pack[i].Stack);
            var removed = new int[pack.Count];

            // Taken first and whole, in the order of the pack, each against what the earlier takes left.
            if (takes != null)
            {
                foreach (var t in takes)
                {
                    if (t == null || t.Keep || t.Count <= 0) continue;
                    int have = HaveLeft(pack, left, t);
                    // Example: two takes of 5 of one item against 8 in the pack; the first leaves
                    // 3, the second finds 3 < 5 and fails with Have 3, Need 5.
                    if (have < t.Count) return Fail(plan, PackProblem.Missing, t.Name, have, t.Count);
                    int need = t.Count;
                    // Removes from stacks in the order of the pack list, so the caller's ordering
                    // decides which stacks are used up first.
                    for (int i = 0; i < pack.Count && need > 0; i++)
                    {
                        if (left[i] <= 0 || !Fits(pack[i], t.Name, t.Quality, t.Exact)) continue;
                        int take = Math.Min(left[i], need);
                        left[i] -= take;
                        removed[i] += take;
                        need -= take;
                    }
                }
                // A kept take is only counted, against what the removals leave.
                foreach (var t in takes)
                {
                    // Kept takes are checked only after all removals, so an item that is both
                    // removed and kept must be there in both amounts together.
                    if (t == null || !t.Keep || t.Count <= 0) continue;
                    int have = HaveLeft(pack, left, t);
                    if (have < t.Count) return Fail(plan, PackProblem.Missing, t.Name, have, t.Count);
                }
            }

            // What stays, then the gives on top of it, judged against the pack's real capacity.
            var kept = new List<PackStack>();
            for (int i = 0; i < pack.Count; i++)
            {
                // Stacks emptied by the takes no longer occupy a slot.
                if (left[i] <= 0) continue;
                var s = pack[i];
                s.Stack = left[i];
                kept.Add(s);
            }
            // free counts the slots still empty after the takes.
            int free = totalSlots - kept.Count;
            if (gives != null)
            {
                foreach (var g in gives)
                {
                    if (g == null || g.Count <= 0) continue;
                    int maxStack = Math.Max(1, g.MaxStack);
                    int give = g.Count;
                    // A thing fills what is already there of it before a single empty slot is claimed.
                    for (int i = 0; i < kept.Count && give > 0; i++)
                    {
                        var s = kept[i];
                        int cap = Math.Max(s.MaxStack, 1);
                        // Skips stacks that cannot grow: unstackable (cap 1), another name or
                        // quality, or already full.
                        if (cap <= 1 || s.Name != g.Name || s.Quality != g.Quality || s.Stack >= cap) continue;
                        int add = Math.Min(cap - s.Stack, give);
                        s.Stack += add;
                        give -= add;
                        kept[i] = s;
                    }
                    // Example: 25 left over with a max stack of 10 needs (25 + 9) / 10 = 3 new
                    // slots holding 10, 10 and 5; an unstackable item needs one slot each.
                    int slots = maxStack <= 1 ? give : (give + maxStack - 1) / maxStack;
                    if (slots > free) return Fail(plan, PackProblem.NoRoom, g.Name, 0, g.Count);
                    // New stacks are added to kept, so a later give of the same item can top them
                    // up.
                    free -= slots;
                    for (int i = 0; i < slots; i++)
                    {
                        int part = Math.Min(maxStack, give);
                        kept.Add(new PackStack { Name = g.Name, Quality = g.Quality, Stack = part, MaxStack = maxStack });
                        give -= part;
                    }
                }
            }

            // Removals are built only after every check passed, one per stack with its summed
            // amount.
            for (int i = 0; i < pack.Count; i++)
                if (removed[i] > 0) plan.Removals.Add(new PackRemoval { Index = i, Amount = removed[i] });
            return plan;
        }

        private static PackPlan Fail(PackPlan plan, PackProblem problem, string name, int have, int need)
        {
            plan.Problem = problem;
            plan.Name = name ?? "";
            plan.Have = have;
            plan.Need = need;
            // Clearing keeps a failed plan free of removals, so a caller cannot carry out part of
            // it.
            plan.Removals.Clear();
            return plan;
        }

        private static int HaveLeft(IList<PackStack> pack, int[] left, PackTake t)
        {
            int have = 0;
            for (int i = 0; i < pack.Count; i++)
                if (left[i] > 0 && Fits(pack[i], t.Name, t.Quality, t.Exact)) have += left[i];
            return have;
        }

        private static bool Fits(PackStack s, string name, int quality, bool exact)
        {
            // Names compare with ordinal string equality; exact wants equal quality, otherwise any
            // quality at or above the one asked.
            return s.Name == name && (exact ? s.Quality == quality : s.Quality >= quality);
        }
    }
}
