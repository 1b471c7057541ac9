/*
 * Decides whether a quest turn-in fits the backpack by replaying it on a list copied from the
 * pack. First every take must be present, then takes not marked Keep are removed from matching
 * stacks in list order, and then gives are packed into top-ups and new slots. The result is Ok, a
 * shortfall naming the missing item with have and need, or NoRoom naming the give that did not
 * fit.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// <summary>
    /// One item a stage asks for; a Keep take must be present but is not removed.
    /// </summary>
    internal sealed class PackTake
    {
        internal string Name;
        internal int Count;          // amount WANTED for the stage
        internal bool Exact;         // exact quality only
        internal bool Keep;          // left in the pack after turn-in
        internal int Quality = 1;
    }

    internal sealed class PackGive
    {
        internal string Name;
        internal int Count;
        internal int Quality = 1;
        internal int MaxStack = 1;
    }

    internal sealed class PackFit
    {
        internal bool Ok;
        internal string MissingName;   // set when the take cannot be met
        internal int Have;
        internal int Need;
        internal bool NoRoom;          // set instead, when space runs out
    }

    internal static class PackPlanner
    {
        /// <summary>
        /// Can this turn-in be done without dropping anything onto the ground?
        /// Runs over a copy of the pack and never touches the real one: the
        /// caller asks BEFORE taking, so a refusal needs no rollback at all.
        /// </summary>
        internal static PackFit Check(IList<PackStack> pack, int totalSlots,
            IList<PackTake> takes, IList<PackGive> gives)
        {
            var sim = new List<PackStack>(pack);

            // pass one: every take is present in full. A pack short of its
            // materials is the ordinary "not yet", reported as such.
            foreach (var t in takes)
            {
                int have = 0;
                foreach (var s in sim)
                    if (Matches(s, t)) have += s.Stack;
                // Stock is summed over every matching stack, so quality-2 and quality-3 stacks of
                // 4 each meet a non-exact take of 7 at quality 2.
                if (have < t.Count)
                    return new PackFit { MissingName = t.Name, Have = have, Need = t.Count };
            }
            // pass two: take what the stages ask for. Done as a full pass so a
            // later check is not fooled by stock about to be spent.
            foreach (var t in takes)
            {
                if (t.Keep) continue;
                int left = t.Count;
                for (int i = 0; i < sim.Count && left > 0; i++)
                {
                    var s = sim[i];
                    if (!Matches(s, t)) continue;
                    int use = Math.Min(s.Stack, left);
                    s.Stack -= use; left -= use; sim[i] = s;
                }
                if (left > 0)
                    return new PackFit { MissingName = t.Name, Have = t.Count - left, Need = t.Count };
                // Emptied stacks are dropped so they count as neither stock nor used slots.
                sim.RemoveAll(s => s.Stack <= 0);
            }
            // a stack kept elsewhere takes no slot, so it is cleared before counting
            sim.RemoveAll(s => s.Elsewhere);

            // room for the gives. Top up existing stacks of the same kind first
            // and start new ones at MaxStack, and count whole slots.
            int freeSlots = totalSlots - sim.Count;
            foreach (var g in gives)
            {
                // A MaxStack below 1 is treated as 1, so every new slot holds at least one item.
                int cap = Math.Max(1, g.MaxStack);
                int left = g.Count;
                for (int i = 0; i < sim.Count && left > 0; i++)
                {
                    var s = sim[i];
                    if (s.Name != g.Name || s.Quality != g.Quality) continue;
                    // Example: a stack of 7 with MaxStack 10 has room for 3 more of the same name
                    // and quality.
                    int room = Math.Max(s.MaxStack, 1) - s.Stack;
                    if (room <= 0) continue;
                    int add = Math.Min(room, left);
                    s.Stack += add; left -= add; sim[i] = s;
                }
                // Rounds up to whole slots: 25 left with a cap of 10 needs (25 + 9) / 10 = 3
                // slots, filled as 10, 10 and 5.
                int need = (left + cap - 1) / cap;
                if (need > freeSlots)
                    return new PackFit { NoRoom = true, MissingName = g.Name, Need = g.Count };
                freeSlots -= need;
                for (int k = 0; k < need; k++)
                {
                    int add = Math.Min(cap, left);
                    sim.Add(new PackStack
                    {
                        Name = g.Name, Quality = g.Quality, Stack = add, MaxStack = cap
                    });
                    left -= add;
                }
            }
            return new PackFit { Ok = true };
        }

        private static bool Matches(PackStack s, PackTake t)
        {
            if (s.Name != t.Name) return false;
            // Exact takes need the same quality; others accept that quality or better.
            return t.Exact ? s.Quality == t.Quality : s.Quality >= t.Quality;
        }
    }
}
