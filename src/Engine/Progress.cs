/*
 * Turns game happenings into progress on a character's active quests. OnTalk, OnKill and OnOutside
 * pick which objective a happening counts for, and Advance writes the clamped counter and
 * recomputes readiness. Talks and kills walk active quests oldest first and advance at most one
 * objective per quest, but can advance several quests at once, while an outside grant targets one
 * named objective. Each event reports the new count and whether that step made the quest ready, so
 * callers can react to the change alone.
 */
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    internal sealed class ProgressEvent
    {
        internal string QuestId;
        internal string ObjectiveId;
        internal int Have;
        internal int Need;
        internal bool NowReady;     // true only on the transition to ready
    }

    /// <summary>
    /// Pure state, so the whole set of rules is testable without a game to run
    /// them in. Nothing here reads a pack, an inventory or a clock: the
    /// adapters work out what happened and the engine says what it means.
    /// </summary>
    internal static class Progress
    {
        internal static bool IsMet(ObjectiveDef o, ActiveQuest a)
        {
            return a.Counter(o.Id) >= o.Need;
        }

        /// <summary>Whole-quest readiness, from COUNTERS and never from the pack.</summary>
        internal static bool ComputeReady(QuestDef q, ActiveQuest a)
        {
            bool any = false, all = true, some = false;
            foreach (var o in q.Objectives)
            {
                if (o.IsSettledAtTurnIn) continue;   // AtTurnIn settles on handing in
                any = true;
                bool met = IsMet(o, a);
                all = all && met;
                some = some || met;
            }
            if (!any) return true;   // nothing to count down to: a hand-in quest
            // Example: with two counted objectives and one met, Any mode is ready and All mode is
            // not.
            return q.Mode == ObjectiveMode.Any ? some : all;
        }

        /// <summary>
        /// Talking to the questgiver. At most ONE objective per quest counts a
        /// talk, so a single visit never skips a step: objectives are taken in
        /// list order and the first one that is still open takes the visit and
        /// is filled.
        /// </summary>
        internal static List<ProgressEvent> OnTalk(Catalog catalog, CharacterRecord c, NpcInfo npc)
        {
            var events = new List<ProgressEvent>();
            foreach (var a in OrderedActive(c))
            {
                var q = catalog.Find(a.Id);
                if (q == null || !q.Enabled) continue;
                foreach (var o in q.Objectives)
                {
                    if (o.Kind != ObjectiveKind.Talk) continue;
                    if (IsMet(o, a)) continue;
                    if (!catalog.TargetMatches(o.Target, npc)) continue;
                    // A talk fills the objective in one step by setting its counter straight to
                    // Need.
                    events.Add(Advance(q, a, o, o.Need));
                    break;   // one objective per talk
                }
            }
            return events;
        }

        /// <summary>
        /// A creature was slain. The first open kill objective for its prefab
        /// whose minimum stars it meets counts one.
        /// </summary>
        internal static List<ProgressEvent> OnKill(Catalog catalog, CharacterRecord c, string prefab, int stars)
        {
            var events = new List<ProgressEvent>();
            foreach (var a in OrderedActive(c))
            {
                var q = catalog.Find(a.Id);
                if (q == null || !q.Enabled) continue;
                foreach (var o in q.Objectives)
                {
                    if (o.Kind != ObjectiveKind.Kill) continue;
                    if (IsMet(o, a)) continue;
                    // The prefab must match exactly, letter case included, and the creature needs
                    // at least MinStars.
                    if (!string.Equals(o.Prefab, prefab, System.StringComparison.Ordinal)) continue;
                    if (stars < o.MinStars) continue;
                    events.Add(Advance(q, a, o, a.Counter(o.Id) + 1));
                    break;   // one objective per kill
                }
            }
            return events;
        }

        /// <summary>
        /// An outside event added points for THIS player's active quest.
        /// Returns null when nothing changed, so a replay costs nothing and
        /// says nothing.
        /// </summary>
        internal static ProgressEvent OnOutside(Catalog catalog, CharacterRecord c,
            string questId, string objectiveId, int amount)
        {
            // Any failed check returns null: a non-positive amount, a quest the character has not
            // accepted, a missing or disabled quest, a wrong objective kind, or an objective
            // already met.
            if (amount <= 0 || questId == null) return null;
            if (!c.Active.TryGetValue(questId, out var a)) return null;
            var q = catalog.Find(questId);
            if (q == null || !q.Enabled) return null;
            var o = q.FindObjective(objectiveId);
            if (o == null || o.Kind != ObjectiveKind.Outside) return null;
            if (IsMet(o, a)) return null;
            // Summed as a long so a huge amount cannot overflow; a counter of 3 plus an amount of
            // 5 with Need 6 is clamped to 6.
            long sum = (long)a.Counter(o.Id) + amount;
            int to = sum > o.Need ? o.Need : (int)sum;
            return Advance(q, a, o, to);
        }

        /// <summary>
        /// Move an objective to a counter, fold readiness over the whole quest,
        /// and say whether THIS event is what made it ready.
        /// </summary>
        private static ProgressEvent Advance(QuestDef q, ActiveQuest a, ObjectiveDef o, int to)
        {
            // Readiness before the change is kept so NowReady is true only on a false-to-true
            // step, not on later events for a quest already ready.
            var before = a.Ready;
            // Clamps again so no caller can push a counter past Need.
            int done = to > o.Need ? o.Need : to;
            a.Objectives[o.Id] = done;
            a.Ready = ComputeReady(q, a);
            return new ProgressEvent
            {
                QuestId = q.Id, ObjectiveId = o.Id,
                Have = done, Need = o.Need,
                NowReady = a.Ready && !before
            };
        }

        /// <summary>
        /// Earliest accepted first, so where one kind targets two quests the
        /// older one gets the point and the wording is stable.
        /// </summary>
        private static List<ActiveQuest> OrderedActive(CharacterRecord c)
        {
            // Sorts a copy, leaving c.Active itself unchanged.
            var list = new List<ActiveQuest>(c.Active.Values);
            list.Sort((x, y) =>
            {
                int r = x.AcceptedUtc.CompareTo(y.AcceptedUtc);
                // Ties on acceptance time fall back to ordinal id order, so equal times sort the
                // same way on every call.
                return r != 0 ? r : string.CompareOrdinal(x.Id, y.Id);
            });
            return list;
        }
    }
}
