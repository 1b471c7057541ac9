/*
 * Runs every whole-catalog check once all quest files are read, then works out each quest's
 * Enabled flag from the diagnostics. Validate checks each quest and each giver against the catalog
 * and an IGameIndex, then runs the cross-catalog passes for giver use, renames and requirement
 * cycles. All of these write into the catalog's own diagnostic list. Only after every check has
 * run are quests switched off: first each quest with an error for its id, then, repeating until
 * nothing changes, each quest whose requires names a switched-off quest. Checks that need the
 * game's lists read index flags such as PrefabsAvailable, SkillsAvailable and NpcListIsComplete.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests.Engine
{
    /// <summary>
    /// Checks the loaded quests against each other and against the game index, and
    /// leaves each quest enabled or switched off.
    ///
    /// This is where "fail at load, not during play" is kept: a quest that names an
    /// item that does not exist, or an NPC that is not in the game, is found here,
    /// with its position, and is switched off with the reason -- it is never
    /// discovered by a player standing on a doorstep.
    ///
    /// Every rule fires outside play. A check that cannot be answered yet (because
    /// the game's lists are not there) is skipped or only warned about.
    /// </summary>
    internal static class Validator
    {
        /// <summary>
        /// Counts handed back to the caller. Errors and Warnings are read from the catalog's
        /// diagnostic list, so they include anything recorded there before Validate ran.
        /// </summary>
        internal sealed class Summary
        {
            internal int Quests, Enabled, Givers, Errors, Warnings;

            public override string ToString()
            {
                return string.Format("{0} quests, {1} givers, {2} errors, {3} warnings",
                    Quests, Givers, Errors, Warnings);
            }
        }

        /// <summary>The whole-catalog checks. Call once, after every file is read.</summary>
        internal static Summary Validate(Catalog catalog, IGameIndex index)
        {
            // The checks write into the catalog's own list, so the enable step below sees every
            // error recorded on it, including ones added before this call.
            var diags = catalog.Diagnostics;

            // Each quest is checked on its own. Inside CheckQuest, the 'no objectives' rule looks
            // at errors already recorded for that quest, so the rules before it decide whether it
            // fires.
            foreach (var q in catalog.Quests) CheckQuest(catalog, q, index, diags);
            foreach (var g in catalog.Givers) CheckGiver(g, index, diags);

            // The cross-catalog passes run after the single checks. FindCycles puts an error on
            // each quest on a requires cycle, so those quests are switched off below, and then so
            // is everything that requires them.
            CheckReachability(catalog, diags);
            CheckRenames(catalog, diags);
            FindCycles(catalog, diags);

            // Switch off everything with an error, then everything that depends on
            // it by a chain of `requires`.
            foreach (var q in catalog.Quests)
            {
                // Each flag is set afresh from the diagnostics, so a quest with no error is
                // enabled here even if it was off before. The reason points the reader to 'vq why'
                // with this id.
                q.Enabled = !diags.HasErrorFor(q.Id);
                q.DisabledReason = q.Enabled ? null : "it has errors (see vq why " + q.Id + ")";
            }
            // Repeats until a whole pass changes nothing, because a quest can be switched off
            // after a quest that requires it was already visited in the same pass. Example: list
            // order C, B, A, where C requires B, B requires A, and A has an error. Pass one
            // switches off B, pass two switches off C, and pass three changes nothing. The loop
            // always ends, since Enabled only moves from true to false here.
            bool changed = true;
            while (changed)
            {
                changed = false;
                foreach (var q in catalog.Quests)
                {
                    if (!q.Enabled || q.Requires == null) continue;
                    var names = new List<string>();
                    q.Requires.CollectQuestDependencies(names);
                    foreach (var n in names)
                    {
                        // A dependency name that Find does not resolve to a quest is skipped by
                        // this step.
                        var dep = catalog.Find(n);
                        if (dep != null && !dep.Enabled)
                        {
                            q.Enabled = false;
                            q.DisabledReason = "it requires '" + n + "', which is switched off";
                            // Each switch-off adds an error, so it counts in Errors. The break
                            // stops at the first switched-off dependency, so only that one is
                            // named in the reason.
                            diags.Error(q.Pos, q.Id, "switched off because it requires '" + n + "', which is switched off");
                            changed = true;
                            break;
                        }
                    }
                }
            }

            // Enabled is read after the propagation loop, so it reflects both direct errors and
            // dependency switch-offs.
            return new Summary
            {
                Quests = catalog.Quests.Count,
                Givers = catalog.Givers.Count,
                Errors = diags.Errors,
                Warnings = diags.Warnings,
                Enabled = catalog.EnabledCount
            };
        }

        // ----------------------------------------------------------------- quests

        private static void CheckQuest(Catalog catalog, QuestDef q, IGameIndex index, DiagnosticList diags)
        {
            // Giver and turn-in ids must name givers in the catalog; each missing id is its own
            // error.
            foreach (var g in q.GiverIds)
                if (catalog.FindGiver(g) == null)
                    diags.Error(q.Pos, q.Id, "the giver '" + g + "' is not defined");

            foreach (var g in q.TurnInIds)
                if (catalog.FindGiver(g) == null)
                    diags.Error(q.Pos, q.Id, "the turn_in giver '" + g + "' is not defined");

            // A next that names the quest itself gets its own error just below, separate from the
            // missing-quest rule.
            if (q.NextId != null && catalog.Find(q.NextId) == null)
                diags.Error(q.Pos, q.Id, "'next' names the quest '" + q.NextId + "', which does not exist");

            if (q.NextId == q.Id)
                diags.Error(q.Pos, q.Id, "'next' names the quest itself");

            // Fires only when no earlier rule has put an error on this quest, so a quest already
            // in error is not also told that it has no objectives. It is switched off either way.
            if (q.Objectives.Count == 0 && !diags.HasErrorFor(q.Id))
                diags.Error(q.Pos, q.Id, "the quest has no objectives");

            if (q.Mode == ObjectiveMode.Any && q.HasCollectObjective())
                diags.Error(q.Pos, q.Id,
                    "'objective_mode: any' cannot be used with a collect objective (the items are taken at the turn-in)");

            if (q.AutoComplete && q.HasCollectObjective())
                diags.Warn(q.Pos, q.Id,
                    "'auto_complete' is ignored for a quest with a collect objective: it is turned in at the NPC");

            // The search for a quest that hands over to this one is only needed when neither a
            // giver nor auto_accept can start it.
            if (q.GiverIds.Count == 0 && q.AutoAccept == AutoAccept.None)
                CheckOrphan(catalog, q, diags);

            if (string.IsNullOrWhiteSpace(q.Text.Offer) && q.GiverIds.Count > 0)
                diags.Warn(q.Pos, q.Id, "no text.offer: players are shown the title only");

            // enter_area is always an error here, whatever else the quest says.
            if (q.AutoAccept == AutoAccept.EnterArea)
                diags.Error(q.Pos, q.Id,
                    "'auto_accept: enter_area' comes with the places and areas of phase Q3");

            // A negative delay only matters when the quest can repeat; with Never set the check is
            // skipped.
            if (!q.Repeat.Never && q.Repeat.AfterSeconds < 0)
                diags.Error(q.Pos, q.Id, "'repeat' cannot be negative");

            // Objectives.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var o in q.Objectives)
            {
                if (!seen.Add(o.Id))
                    diags.Error(o.Pos, q.Id, "two objectives are called '" + o.Id + "'");
                // Every objective is still checked after a duplicate id is found.
                CheckObjective(catalog, q, o, index, diags);
            }

            if (q.Requires != null) CheckRequirement(catalog, q, q.Requires, index, diags);

            foreach (var r in q.Rewards) CheckReward(q, r, index, diags);

            // The five action lists share one check; the label says which list a diagnostic came
            // from.
            CheckActions(catalog, q, q.OnAccept, "on_accept", index, diags);
            CheckActions(catalog, q, q.OnComplete, "on_complete", index, diags);
            CheckActions(catalog, q, q.OnAbandon, "on_abandon", index, diags);
            CheckActions(catalog, q, q.OnFail, "on_fail", index, diags);
            CheckActions(catalog, q, q.OnDeath, "on_death", index, diags);

            if (q.FailOnDeath)
                diags.Warn(q.Pos, q.Id,
                    "'fail_on_death' is read but not enforced yet (the player's own death is reported in a later phase)");
        }

        /// <summary>
        /// Warns only when no quest in the catalog, this one included, names this quest as next or
        /// gives it through give_quest in any of its five action lists. The first hand-over found
        /// ends the search.
        /// </summary>
        private static void CheckOrphan(Catalog catalog, QuestDef q, DiagnosticList diags)
        {
            // Reached if another quest hands the player over to it.
            foreach (var other in catalog.Quests)
            {
                if (other.NextId == q.Id) return;
                if (HasGiveQuest(other.OnAccept, q.Id) || HasGiveQuest(other.OnComplete, q.Id) ||
                    HasGiveQuest(other.OnAbandon, q.Id) || HasGiveQuest(other.OnFail, q.Id) ||
                    HasGiveQuest(other.OnDeath, q.Id)) return;
            }
            diags.Warn(q.Pos, q.Id,
                "nobody offers this quest: it has no giver, no auto_accept, and no quest hands over to it");
        }

        /// <summary>
        /// Compares the action's Text with the quest id using string equality, which is
        /// case-sensitive.
        /// </summary>
        private static bool HasGiveQuest(List<ActionDef> actions, string id)
        {
            foreach (var a in actions)
                if (a.Kind == ActionKind.GiveQuest && a.Text == id) return true;
            return false;
        }

        private static void CheckObjective(Catalog catalog, QuestDef q, ObjectiveDef o,
                                           IGameIndex index, DiagnosticList diags)
        {
            // A kind the index does not run is an error. NotYet is then set on the last entry of
            // diags.Items, right after the Error call. The remaining checks still run for this
            // objective.
            if (!index.IsKindActive(o.Kind))
            {
                diags.Error(o.Pos, q.Id, "the objective '" + o.Id + "' is a "
                    + ObjectiveDef.KindName(o.Kind) + " objective, which this version of the mod cannot run yet");
                diags.Items[diags.Items.Count - 1].NotYet = true;
            }

            switch (o.Kind)
            {
                case ObjectiveKind.Talk:
                case ObjectiveKind.Deliver:
                    // Talk and Deliver are the only kinds whose target is checked.
                    CheckTarget(catalog, q, o, o.Target, index, diags);
                    break;
            }

            if (o.Kind == ObjectiveKind.Outside && string.IsNullOrWhiteSpace(o.Label))
                diags.Error(o.Pos, q.Id, "the outside objective '" + o.Id + "' needs a 'label': nothing else can say what it counts");

            switch (o.Kind)
            {
                case ObjectiveKind.Kill:
                    CheckPrefab(q, o.Pos, o.Prefab, PrefabKind.Character, "creature", index, diags);
                    // A kill area is accepted, but only with a warning.
                    if (o.Area != null)
                        diags.Warn(o.Pos, q.Id, "the kill area '" + o.Area + "' is not enforced yet: kills count everywhere");
                    break;
                case ObjectiveKind.Loot:
                    CheckPrefab(q, o.Pos, o.Prefab, PrefabKind.Character, "creature", index, diags);
                    break;
                case ObjectiveKind.Collect:
                case ObjectiveKind.Craft:
                    CheckPrefab(q, o.Pos, o.Prefab, PrefabKind.ItemDrop, "item", index, diags);
                    break;
                case ObjectiveKind.Deliver:
                    // A deliver objective may name no item; only an item that is given is checked.
                    if (o.Prefab != null) CheckPrefab(q, o.Pos, o.Prefab, PrefabKind.ItemDrop, "item", index, diags);
                    break;
                case ObjectiveKind.Harvest:
                    CheckPrefab(q, o.Pos, o.Prefab, PrefabKind.Pickable, "pickable", index, diags);
                    break;
                case ObjectiveKind.Build:
                    CheckPrefab(q, o.Pos, o.Prefab, PrefabKind.Piece, "piece", index, diags);
                    break;
                case ObjectiveKind.Reach:
                    // Place and area names are not gated on the index being ready: an unknown name
                    // is an error straight away.
                    if (o.Place != null && !index.HasPlace(o.Place))
                        diags.Error(o.Pos, q.Id, "the place '" + o.Place + "' is not known");
                    if (o.Area != null && !index.HasArea(o.Area))
                        diags.Error(o.Pos, q.Id, "the area '" + o.Area + "' is not known");
                    break;
                case ObjectiveKind.Skill:
                    CheckSkill(q, o.Pos, o.Skill, index, diags);
                    break;
            }
        }

        private static void CheckTarget(Catalog catalog, QuestDef q, ObjectiveDef o,
                                        TargetRef t, IGameIndex index, DiagnosticList diags)
        {
            // Only the first of giver, NPC or role that is set gets checked: a giver returns
            // before the NPC check, and an NPC before the role check.
            if (t == null || t.IsEmpty) return;

            if (t.Giver != null)
            {
                if (catalog.FindGiver(t.Giver) == null)
                    diags.Error(o.Pos, q.Id, "the objective '" + o.Id + "' names the giver '" + t.Giver + "', which is not defined");
                return;
            }
            if (t.Npc != null)
            {
                if (!index.HasNpc(t.Npc))
                {
                    string msg = "the NPC '" + t.Npc + "' is not in the NPC list";
                    // A missing NPC is an error only once the index reports its NPC list complete;
                    // before that it is a warning, since the NPC may still appear.
                    if (index.NpcListIsComplete) diags.Error(o.Pos, q.Id, msg);
                    else diags.Warn(o.Pos, q.Id, msg + " (it may not be placed yet)");
                }
                return;
            }
            if (t.Role != null && !index.HasRole(t.Role.Value.Role, t.Role.Value.Town))
            {
                string msg = string.Format("no NPC has the role '{0}'", t.Role);
                if (index.NpcListIsComplete) diags.Error(o.Pos, q.Id, msg);
                else diags.Warn(o.Pos, q.Id, msg + " (none may be placed yet)");
            }
        }

        /// <summary>
        /// A prefab name is checked only once the game's lists have been read, and
        /// one that is not in the game is an error then: in the title screen there
        /// may be no ObjectDB at all yet, and an "unknown item" would be wrong, not
        /// helpful.
        /// </summary>
        private static void CheckPrefab(QuestDef q, SourcePos pos, string name, PrefabKind kind,
                                        string what, IGameIndex index, DiagnosticList diags)
        {
            // An empty name has nothing to check, and names are only judged once the index has its
            // prefab lists. The kind appears in the message by its enum name.
            if (string.IsNullOrEmpty(name) || !index.PrefabsAvailable) return;
            if (index.IsPrefab(name, kind)) return;

            diags.Error(pos, q.Id, string.Format("'{0}' is not a {1}: no prefab of that name has a {2} in this game",
                                                 name, what, kind));
        }

        private static void CheckSkill(QuestDef q, SourcePos pos, string skill, IGameIndex index, DiagnosticList diags)
        {
            if (string.IsNullOrEmpty(skill) || !index.SkillsAvailable) return;
            // An unknown skill is reported with Warn, not Error.
            if (!index.IsSkill(skill))
                diags.Warn(pos, q.Id, "the skill '" + skill + "' is not defined here (the mod that adds it may be missing on this server)");
        }

        private static void CheckRequirement(Catalog catalog, QuestDef q, RequirementDef r,
                                             IGameIndex index, DiagnosticList diags)
        {
            // Each quest reference carries its own position, so a missing one is reported where it
            // is written. Skills and items below are reported at the requirement's own position.
            var refs = new List<KeyValuePair<string, SourcePos>>();
            r.CollectQuestReferences(refs);
            foreach (var kv in refs)
                if (catalog.Find(kv.Key) == null)
                    diags.Error(kv.Value, q.Id, "'requires' names the quest '" + kv.Key + "', which does not exist");

            var skills = new List<string>();
            r.CollectSkills(skills);
            foreach (var s in skills) CheckSkill(q, r.Pos, s, index, diags);

            var items = new List<string>();
            r.CollectItems(items);
            foreach (var it in items) CheckPrefab(q, r.Pos, it, PrefabKind.ItemDrop, "item", index, diags);

            // Reported with Info: a note, neither an error nor a warning.
            if (r.UsesClientFacts())
                diags.Info(r.Pos, q.Id, "a requirement uses facts the player's game reports (skills, keys, items): they are self-declared, like titles");
        }

        private static void CheckReward(QuestDef q, RewardDef r, IGameIndex index, DiagnosticList diags)
        {
            switch (r.Kind)
            {
                case RewardKind.Item:
                    CheckPrefab(q, r.Pos, r.Prefab, PrefabKind.ItemDrop, "item", index, diags);
                    break;
                case RewardKind.SkillXp:
                    CheckSkill(q, r.Pos, r.Skill, index, diags);
                    break;
                case RewardKind.SkillBoost:
                    CheckSkill(q, r.Pos, r.Skill, index, diags);
                    // A skill boost gets its skill checked plus a warning that the reward is
                    // skipped.
                    diags.Warn(r.Pos, q.Id, "'skill_boost' is not given yet: the reward is skipped");
                    break;
                case RewardKind.RandomOne:
                case RewardKind.ChooseOne:
                    // Options are checked by recursion, so options nested inside other options are
                    // checked at any depth.
                    foreach (var option in r.Options) CheckReward(q, option, index, diags);
                    break;
                default:
                    break;
            }
        }

        private static void CheckActions(Catalog catalog, QuestDef q, List<ActionDef> actions, string where,
                                         IGameIndex index, DiagnosticList diags)
        {
            foreach (var a in actions)
            {
                // An action that is not run yet is still checked below, so a bad reference in it
                // is still an error.
                if (!a.IsActive)
                    diags.Warn(a.Pos, q.Id, "'" + ActionDef.KindName(a.Kind) + "' in " + where + " is not run yet: it is skipped");

                switch (a.Kind)
                {
                    case ActionKind.GiveQuest:
                    case ActionKind.CompleteQuest:
                    case ActionKind.AbandonQuest:
                        // give_quest, complete_quest and abandon_quest must each name a quest that
                        // exists.
                        if (catalog.Find(a.Text) == null)
                            diags.Error(a.Pos, q.Id, "'" + ActionDef.KindName(a.Kind) + "' in " + where
                                + " names the quest '" + a.Text + "', which does not exist");
                        break;
                    case ActionKind.GiveItem:
                    case ActionKind.TakeItem:
                        CheckPrefab(q, a.Pos, a.Prefab, PrefabKind.ItemDrop, "item", index, diags);
                        break;
                }
            }
        }

        // ----------------------------------------------------------------- givers

        private static void CheckGiver(GiverDef g, IGameIndex index, DiagnosticList diags)
        {
            // An unbound giver is not checked against the NPC list at all.
            if (g.Unbound) return;

            foreach (var n in g.Npcs)
            {
                if (!index.HasNpc(n))
                {
                    string msg = "the giver '" + g.Id + "' names the NPC '" + n + "', which is not in the NPC list";
                    // These diagnostics carry no quest id: they belong to the giver, at the
                    // giver's position.
                    if (index.NpcListIsComplete) diags.Error(g.Pos, null, msg);
                    else diags.Warn(g.Pos, null, msg + " (it may not be placed or bound yet)");
                }
            }
            foreach (var r in g.Roles)
            {
                // Same error-or-warning rule as for NPCs, decided by NpcListIsComplete.
                if (!index.HasRole(r.Role, r.Town))
                {
                    string msg = string.Format("the giver '{0}' has the role '{1}', and no NPC has it", g.Id, r);
                    if (index.NpcListIsComplete) diags.Error(g.Pos, null, msg);
                    else diags.Warn(g.Pos, null, msg + " (none may be placed or bound yet)");
                }
            }
        }

        private static void CheckReachability(Catalog catalog, DiagnosticList diags)
        {
            // A giver counts as used when any quest lists it as giver or turn-in. An unused giver
            // with no Offers gets only an Info note, and nothing is switched off.
            foreach (var g in catalog.Givers)
            {
                bool used = false;
                foreach (var q in catalog.Quests)
                    if (q.GiverIds.Contains(g.Id) || q.TurnInIds.Contains(g.Id)) used = true;
                if (!used && g.Offers.Count == 0)
                    diags.Info(g.Pos, null, "the giver '" + g.Id + "' offers no quest");
            }
        }

        private static void CheckRenames(Catalog catalog, DiagnosticList diags)
        {
            // A renamed_from id that is still a live quest is an error; listing the quest's own id
            // is allowed.
            foreach (var q in catalog.Quests)
                foreach (var old in q.RenamedFrom)
                    if (catalog.Find(old) != null && old != q.Id)
                        diags.Error(q.Pos, q.Id, "'renamed_from' names '" + old + "', which is a quest that exists: one id cannot be both");
        }

        /// <summary>
        /// A quest that is required, directly or through a chain, by itself.
        /// </summary>
        private static void FindCycles(Catalog catalog, DiagnosticList diags)
        {
            // Builds one dependency list per quest id from its requires. If two quests share an
            // id, the later one's list replaces the earlier one.
            var edges = new Dictionary<string, List<string>>(StringComparer.Ordinal);
            foreach (var q in catalog.Quests)
            {
                var deps = new List<string>();
                if (q.Requires != null) q.Requires.CollectQuestDependencies(deps);
                edges[q.Id] = deps;
            }

            var state = new Dictionary<string, int>(StringComparer.Ordinal); // absent unseen, 1 on path, 2 done
            var onCycle = new HashSet<string>(StringComparer.Ordinal);

            // Each quest not reached by an earlier walk starts a depth-first walk with a fresh
            // path.
            foreach (var id in edges.Keys)
                if (!state.ContainsKey(id)) Visit(id, edges, state, new List<string>(), onCycle);

            // onCycle is a set, so a quest on several cycles gets only one error.
            foreach (var id in onCycle)
            {
                var q = catalog.Find(id);
                if (q != null) diags.Error(q.Pos, id, "the quest requires itself through a chain of 'requires', so it can never be offered");
            }
        }

        private static void Visit(string id, Dictionary<string, List<string>> edges,
                                  Dictionary<string, int> state, List<string> path, HashSet<string> onCycle)
        {
            // Depth-first walk: state is 1 while id is on the current path and 2 once all its
            // dependencies are finished, and a dependency still at 1 is a back edge. Example: A
            // requires B and B requires A. Visit(A) gives path [A], Visit(B) gives [A, B], and B's
            // dependency A is at 1, so LastIndexOf(A) is 0 and both A and B go into onCycle. A
            // quest that requires itself marks only itself. Recursion goes as deep as the chain is
            // long.
            state[id] = 1;
            path.Add(id);

            List<string> deps;
            if (edges.TryGetValue(id, out deps))
            {
                foreach (var dep in deps)
                {
                    if (!edges.ContainsKey(dep)) continue; // unknown: reported elsewhere
                    int s;
                    if (!state.TryGetValue(dep, out s)) Visit(dep, edges, state, path, onCycle);
                    else if (s == 1)
                    {
                        // Found a back edge: everything from `dep` to here is a cycle.
                        for (int i = path.LastIndexOf(dep); i >= 0 && i < path.Count; i++) onCycle.Add(path[i]);
                    }
                }
            }

            // Popping id keeps the path to the current chain only. State 2 means a finished quest
            // is neither walked nor flagged again when another quest reaches it.
            path.RemoveAt(path.Count - 1);
            state[id] = 2;
        }
    }
}
