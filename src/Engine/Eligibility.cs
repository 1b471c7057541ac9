/*
 * Decides what one quest is to one character and why. Check walks fixed steps from disabled and
 * active, through closed repeats and the requirement gate, to cooldown and offer. Evaluate judges
 * the requirement tree recursively against the character's own journal and an IFacts source, and
 * returns reasons as text tokens or EngineText messages. Any fact the source cannot answer yet
 * fails with the not-checkable token instead of passing or being guessed. Explain and Describe
 * render the same evaluation as an indented English tree for inspecting why a quest is withheld.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace QuestMod.Quests.Engine
{
    internal static class Eligibility
    {
        /// <summary>
        /// This reason is returned for any requirement whose fact came back null, for example every
        /// fact while NoFacts is in use.
        /// </summary>
        private const string NotYet = "qst_eng_not_checkable";

        // What this quest is to this character right now, and why.
        internal static OfferView Check(Catalog catalog, QuestDef quest, CharacterRecord c, IFacts facts, DateTime now)
        {
            if (!quest.Enabled)
            {
                return new OfferView { State = OfferState.Hidden, Reason = quest.DisabledReason };
            }
            // An active quest is reported before its repeat and requirement state, so its own
            // requirements are not rechecked while it runs.
            if (c.IsActive(quest.Id))
            {
                return new OfferView { State = OfferState.Active };
            }

            int left;
            RepeatState repeat = Repeats.StateOf(quest, c.DoneOf(quest.Id), now, out left);
            // Closed is decided before the gate, so a finished never-repeating quest shows Closed
            // whatever its requirements say.
            if (repeat == RepeatState.Closed)
            {
                return new OfferView { State = OfferState.Closed };
            }

            RequirementResult gate = quest.Requires == null
                ? RequirementResult.Passed
                : Evaluate(catalog, quest.Requires, c, facts, now);
            // Requirements are judged before cooldown: a quest that fails them shows Locked, or
            // Hidden when its visibility is Hidden, even while it is also cooling down.
            if (!gate.Pass)
            {
                OfferState state = quest.Visibility == Visibility.Hidden ? OfferState.Hidden : OfferState.Locked;
                return new OfferView { State = state, Reason = gate.Reason };
            }
            if (repeat == RepeatState.Waiting)
            {
                return new OfferView { State = OfferState.Cooldown, SecondsLeft = left };
            }
            return new OfferView { State = OfferState.Offer };
        }

        // Whether one requirement holds, and the sentence a person is shown when
        // it does not. Everything not answerable from the character's own journal
        // is read from the facts.
        internal static RequirementResult Evaluate(Catalog catalog, RequirementDef r, CharacterRecord c, IFacts facts, DateTime now)
        {
            switch (r.Kind)
            {
                // All stops at the first failing child and returns that child's own result, so the
                // reason shown is the first failure in list order; with no children it passes.
                case RequirementKind.All:
                    foreach (RequirementDef child in r.Children)
                    {
                        RequirementResult childResult = Evaluate(catalog, child, c, facts, now);
                        if (!childResult.Pass)
                        {
                            return childResult;
                        }
                    }
                    return RequirementResult.Passed;

                // Any passes on the first passing child; if none pass, the non-empty child reasons
                // are combined by EngineText.Any, and with no children, or no child reasons, it
                // fails with the any-none token.
                case RequirementKind.Any:
                    List<string> reasons = new List<string>();
                    foreach (RequirementDef child in r.Children)
                    {
                        RequirementResult childResult = Evaluate(catalog, child, c, facts, now);
                        if (childResult.Pass)
                        {
                            return RequirementResult.Passed;
                        }
                        if (!string.IsNullOrEmpty(childResult.Reason))
                        {
                            reasons.Add(childResult.Reason);
                        }
                    }
                    return RequirementResult.Fail(reasons.Count == 0
                        ? "qst_eng_req_any_none"
                        : EngineText.Any(reasons));

                // Each listed id must be completed; the first one that is not fails with its
                // title, or the bare id when the catalog does not know it. With no names the
                // requirement passes, and the other name lists below behave the same way.
                case RequirementKind.Completed:
                    foreach (string id in r.Names)
                    {
                        if (!c.HasCompleted(id))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_finished", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.NotCompleted:
                    foreach (string id in r.Names)
                    {
                        if (c.HasCompleted(id))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_not_finished", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.Active:
                    foreach (string id in r.Names)
                    {
                        if (!c.IsActive(id))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_active", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.NotActive:
                    foreach (string id in r.Names)
                    {
                        if (c.IsActive(id))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_not_active", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                // OnCooldown fails for a quest that is unknown, never done, available again or
                // closed, since IsOnCooldown is true only while the quest is Waiting.
                case RequirementKind.OnCooldown:
                    foreach (string id in r.Names)
                    {
                        if (!IsOnCooldown(catalog, id, c, now))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_cooldown", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.NotOnCooldown:
                    foreach (string id in r.Names)
                    {
                        if (IsOnCooldown(catalog, id, c, now))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_not_cooldown", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                // A quest that is not active at all fails here, while NotObjectivesDone below lets
                // it pass.
                case RequirementKind.ObjectivesDone:
                    foreach (string id in r.Names)
                    {
                        ActiveQuest q;
                        if (!c.Active.TryGetValue(id, out q) || !q.Ready)
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_objs_done", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.NotObjectivesDone:
                    foreach (string id in r.Names)
                    {
                        ActiveQuest q;
                        if (c.Active.TryGetValue(id, out q) && q.Ready)
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_not_objs_done", Title(catalog, id)));
                        }
                    }
                    return RequirementResult.Passed;

                // Flags come from the character's own record, not from the facts, so they never
                // fail as not checkable.
                case RequirementKind.Flag:
                    foreach (string f in r.Names)
                    {
                        if (!c.Flags.Contains(f))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req", f));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.NoFlag:
                    foreach (string f in r.Names)
                    {
                        if (c.Flags.Contains(f))
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_no_flag", f));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.WorldKey:
                    foreach (string key in r.Names)
                    {
                        bool? set = facts.WorldKey(key);
                        if (set != true)
                        {
                            return RequirementResult.Fail(set == null ? NotYet : EngineText.Make("qst_eng_req", key));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.NoWorldKey:
                    foreach (string key in r.Names)
                    {
                        bool? set = facts.WorldKey(key);
                        // Any answer other than false fails, so an unknown key fails NoWorldKey
                        // with the not-checkable token instead of counting as absent.
                        if (set != false)
                        {
                            return RequirementResult.Fail(set == null ? NotYet : EngineText.Make("qst_eng_req_no_world", key));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.PlayerKey:
                    foreach (string key in r.Names)
                    {
                        bool? set = facts.PlayerKey(key);
                        if (set != true)
                        {
                            return RequirementResult.Fail(set == null ? NotYet : EngineText.Make("qst_eng_req", key));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.NoPlayerKey:
                    foreach (string key in r.Names)
                    {
                        bool? set = facts.PlayerKey(key);
                        if (set != false)
                        {
                            return RequirementResult.Fail(set == null ? NotYet : EngineText.Make("qst_eng_req_no_player", key));
                        }
                    }
                    return RequirementResult.Passed;

                // Skill and Title share one test, a level of at least the required value, and
                // differ only in the message: Title names a tier through TierToken, while Skill
                // names the number.
                case RequirementKind.Skill:
                case RequirementKind.Title:
                    foreach (KeyValuePair<string, int> need in r.Levels)
                    {
                        int? level = facts.SkillLevel(need.Key);
                        if (level == null)
                        {
                            return RequirementResult.Fail(NotYet);
                        }
                        if (level.Value < need.Value)
                        {
                            return RequirementResult.Fail(r.Kind == RequirementKind.Title
                                // A tier word, not a bare number.
                                ? EngineText.Make("qst_eng_req_tier", Arg.Token(TierToken(need.Value)), need.Key)
                                : EngineText.Make("qst_eng_req_skill", need.Key, need.Value));
                        }
                    }
                    return RequirementResult.Passed;

                // The level must be strictly under the limit: with a limit of 50, level 49 passes
                // and 50 fails.
                case RequirementKind.SkillBelow:
                    foreach (KeyValuePair<string, int> limit in r.Levels)
                    {
                        int? level = facts.SkillLevel(limit.Key);
                        if (level == null)
                        {
                            return RequirementResult.Fail(NotYet);
                        }
                        if (level.Value >= limit.Value)
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_skill_too_high", limit.Key));
                        }
                    }
                    return RequirementResult.Passed;

                case RequirementKind.HasItem:
                    foreach (KeyValuePair<string, int> need in r.Levels)
                    {
                        int? count = facts.ItemCount(need.Key);
                        if (count == null)
                        {
                            return RequirementResult.Fail(NotYet);
                        }
                        if (count.Value < need.Value)
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_req_items", need.Value, need.Key));
                        }
                    }
                    return RequirementResult.Passed;

                // NoItem fails once the count reaches the limit, so a limit of 1 requires the
                // character to carry none.
                case RequirementKind.NoItem:
                    foreach (KeyValuePair<string, int> limit in r.Levels)
                    {
                        int? count = facts.ItemCount(limit.Key);
                        if (count == null)
                        {
                            return RequirementResult.Fail(NotYet);
                        }
                        if (count.Value >= limit.Value)
                        {
                            return RequirementResult.Fail(EngineText.Make("qst_eng_no_item", limit.Key));
                        }
                    }
                    return RequirementResult.Passed;

                // The comparison is ordinal and case-sensitive against r.Text, and an unknown
                // season fails as not checkable.
                case RequirementKind.Season:
                    string season = facts.Season;
                    return season == null
                        ? RequirementResult.Fail(NotYet)
                        : season == r.Text
                            ? RequirementResult.Passed
                            : RequirementResult.Fail(EngineText.Make("qst_eng_req_season", r.Text));

                // A kind with no case here fails instead of passing, so a requirement this code
                // cannot judge withholds the quest.
                default:
                    return RequirementResult.Fail("qst_eng_req_unknown");
            }
        }

        /// <summary>
        /// True only while the quest is Waiting; an id missing from the catalog or never completed
        /// counts as not on cooldown.
        /// </summary>
        private static bool IsOnCooldown(Catalog catalog, string questId, CharacterRecord c, DateTime now)
        {
            QuestDef quest = catalog.Find(questId);
            DoneRecord done = c.DoneOf(questId);
            if (quest == null || done == null)
            {
                return false;
            }
            int left;
            return Repeats.StateOf(quest, done, now, out left) == RepeatState.Waiting;
        }

        private static string Title(Catalog catalog, string id)
        {
            QuestDef quest = catalog.Find(id);
            // Falls back to the raw id, so a reason still names something when the catalog lacks
            // the quest.
            return quest == null ? id : quest.Title;
        }

        // The tier token for a skill level: below 40 is the first tier, then one
        // tier per ten levels, capped at the last.
        internal static string TierToken(int level)
        {
            // Integer division truncates toward zero: level 35 gives 0, 45 gives 1, 25 also gives
            // 0, 15 gives -1, which is clamped to 0, and 200 gives 17, which is clamped to the
            // last index, 9.
            int tier = (level - 30) / 10;
            if (tier < 0)
            {
                tier = 0;
            }
            if (tier >= Tiers.Length)
            {
                tier = Tiers.Length - 1;
            }
            return Tiers[tier];
        }

        /// <summary>
        /// With ten tokens, every level from 120 upward shares the last tier, and 119 is the top of
        /// the one before it.
        /// </summary>
        private static readonly string[] Tiers =
        {
            "qst_eng_tier_0", "qst_eng_tier_1", "qst_eng_tier_2", "qst_eng_tier_3", "qst_eng_tier_4",
            "qst_eng_tier_5", "qst_eng_tier_6", "qst_eng_tier_7", "qst_eng_tier_8", "qst_eng_tier_9"
        };

        // Why a quest is not offered, word for word what the engine decided,
        // printed as an indented tree.
        internal static void Explain(Catalog catalog, RequirementDef r, CharacterRecord c, IFacts facts, DateTime now, int depth, StringBuilder into)
        {
            // Each node is evaluated on its own, so the subtree under an All or Any is evaluated
            // again at every level, and every child is printed even after an Any has passed or an
            // All has failed.
            RequirementResult result = Evaluate(catalog, r, c, facts, now);
            string indent = new string(' ', depth * 2);
            into.Append(indent).Append(result.Pass ? "[ok]   " : "[FAIL] ").Append(Describe(r));
            // A failing All or Any only carries a child's reason, which that child's own line
            // already prints, so the reason is left off the group line.
            if (!result.Pass && !string.IsNullOrEmpty(result.Reason)
                && r.Kind != RequirementKind.All && r.Kind != RequirementKind.Any)
            {
                into.Append("  - ").Append(EngineText.English(result.Reason));
            }
            into.AppendLine();

            if (r.Kind == RequirementKind.All || r.Kind == RequirementKind.Any)
            {
                foreach (RequirementDef child in r.Children)
                {
                    Explain(catalog, child, c, facts, now, depth + 1, into);
                }
            }
        }

        internal static string Describe(RequirementDef r)
        {
            switch (r.Kind)
            {
                case RequirementKind.All:
                    return "all of";
                case RequirementKind.Any:
                    return "any of";
                case RequirementKind.Skill:
                case RequirementKind.SkillBelow:
                case RequirementKind.Title:
                case RequirementKind.HasItem:
                case RequirementKind.NoItem:
                    List<string> parts = new List<string>();
                    foreach (KeyValuePair<string, int> p in r.Levels)
                    {
                        // The invariant culture keeps the numbers free of locale-specific
                        // formatting.
                        parts.Add(p.Key + " " + p.Value.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    return KindWord(r.Kind) + ": " + string.Join(", ", parts);
                case RequirementKind.Season:
                    return "season: " + r.Text;
                default:
                    return KindWord(r.Kind) + ": " + string.Join(", ", r.Names);
            }
        }

        // The kind's name, lowered, with an underscore before each inner capital.
        private static string KindWord(RequirementKind kind)
        {
            // For example, NotOnCooldown becomes not_on_cooldown; the length check keeps a leading
            // capital from producing a leading underscore.
            StringBuilder word = new StringBuilder();
            string name = kind.ToString();
            for (int i = 0; i < name.Length; i++)
            {
                char ch = name[i];
                if (char.IsUpper(ch) && word.Length > 0)
                {
                    word.Append('_');
                }
                word.Append(char.ToLowerInvariant(ch));
            }
            return word.ToString();
        }
    }
}
