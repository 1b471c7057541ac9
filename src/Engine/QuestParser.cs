/*
 * Turns one quest's json object from a layer file into a QuestDef, reading each known key in turn
 * and reporting mistakes through the shared JsonContext. ReadQuest drives the pass: it checks the
 * id first, then hands each section to its own reader for text, objectives, requirements, repeat
 * rules, rewards and the five action hooks. Requirement groups and reward options are read by
 * recursing into the same readers. Apart from a missing or disallowed id, a mistake is reported
 * and reading carries on, so one pass reports as much as it can and a partly filled quest is still
 * returned.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    /// <summary>
    /// Reads one quest definition out of a layer file, only as it is written.
    /// Everything it reports is reported against the quest it is reading.
    /// </summary>
    internal static class QuestParser
    {
        // ------------------------------------------------------------------ top level

        /// <summary>Reads one quest from the json object that holds it. Null when the id is missing or unusable.</summary>
        internal static QuestDef ReadQuest(JsonMap map, JsonContext ctx, string layerName)
        {
            // The raw id is read first; idNode falls back to the quest object itself when no key
            // node is found, so an id error still has somewhere to point.
            string id = map.TakeString("id");
            JToken idNode = map.KeyNode("id") ?? map.Node;
            // A missing id ends the read at once with null, before any other key is read.
            if (id == null)
            {
                ctx.Error(map.Node, "a quest needs an 'id'");
                return null;
            }
            // Trimming comes before validation and before the id is stored, so " boar_hunt " is
            // accepted and kept as "boar_hunt".
            id = id.Trim();
            // The context holds this id from here on, so every error raised by the readers below
            // is raised while it is set; it goes back to null when the id turns out to be
            // disallowed.
            ctx.QuestId = id;
            if (!JsonText.IsValidId(id))
            {
                ctx.Error(idNode, "the id '" + id + "' is not allowed: use lower case letters, digits, underscore, dot and minus (at most 80)");
                ctx.QuestId = null;
                return null;
            }

            // From here on the quest is always returned, whatever else gets reported; Pos records
            // where the object sits in the file and Layer the layer name passed in.
            QuestDef q = new QuestDef { Id = id, Pos = ctx.Pos(map.Node), Layer = layerName };
            // Version falls back to 1 when TakeInt yields null; the range given is 1 to 1000000.
            q.Version = map.TakeInt("version", 1, 1000000) ?? 1;
            q.Title = map.TakeString("title");
            // A blank title counts as missing and only draws a warning; the id is then used as the
            // title.
            if (string.IsNullOrWhiteSpace(q.Title))
            {
                ctx.Warn(map.Node, "the quest has no 'title'; its id is shown instead");
                q.Title = id;
            }
            // A bare string here becomes just the offer text (see ReadText).
            JToken text = map.Take("text");
            if (text != null) q.Text = ReadText(text, ctx);
            // Giver and turn-in ids go through IdList, so they come back trimmed and
            // de-duplicated, and an absent key gives an empty list rather than null.
            q.GiverIds = IdList(map.TakeStringList("giver"));
            q.TurnInIds = IdList(map.TakeStringList("turn_in"));
            q.TurnInHint = map.TakeString("turn_in_hint");
            q.AutoComplete = map.TakeBool("auto_complete") ?? false;

            // ReadObjectives handles both the 'objectives' list and an objective kind written
            // directly on the quest; a quest with neither gets an error but is still returned
            // without objectives.
            ReadObjectives(map, q, ctx);

            // The word switches for objective_mode, visibility, handoff and on_change share one
            // pattern: the word is trimmed and matched case-insensitively, and an unknown word is
            // reported while the field keeps the value QuestDef starts with.
            string mode = map.TakeString("objective_mode");
            if (mode != null)
            {
                switch (mode.Trim().ToLowerInvariant())
                {
                    case "all": q.Mode = ObjectiveMode.All; break;
                    case "any": q.Mode = ObjectiveMode.Any; break;
                    default: ctx.Error(map.Node, "'objective_mode' must be all or any, not '" + mode + "'"); break;
                }
            }

            // The requires block becomes one All node whose children are the individual checks;
            // see ReadRequires.
            JToken requires = map.Take("requires");
            if (requires != null) q.Requires = ReadRequires(requires, ctx, "'requires'");

            string visibility = map.TakeString("visibility");
            if (visibility != null)
            {
                switch (visibility.Trim().ToLowerInvariant())
                {
                    case "hidden": q.Visibility = Visibility.Hidden; break;
                    case "locked": q.Visibility = Visibility.Locked; break;
                    case "always": q.Visibility = Visibility.Always; break;
                    default: ctx.Error(map.Node, "'visibility' must be hidden, locked or always, not '" + visibility + "'"); break;
                }
            }

            // TakePresent tells whether the key is written and hands over its node; ReadRepeat
            // turns a null or json null node into a RepeatDef that never repeats.
            JToken repeat;
            if (map.TakePresent("repeat", out repeat)) q.Repeat = ReadRepeat(repeat, ctx);

            // Durations are in seconds; an absent time_limit means 0, and fail_on_death means
            // false.
            q.TimeLimitSeconds = map.TakeDuration("time_limit") ?? 0;
            q.FailOnDeath = map.TakeBool("fail_on_death") ?? false;
            // Rewards may be one reward block or a list of them; see ReadRewards.
            JToken rewards = map.Take("rewards");
            if (rewards != null) q.Rewards = ReadRewards(rewards, ctx, "'rewards'");
            // Each hook is set to a list, empty when its key is absent and never null.
            q.OnAccept = ReadActionsOn(map, "on_accept", ctx);
            q.OnComplete = ReadActionsOn(map, "on_complete", ctx);
            q.OnAbandon = ReadActionsOn(map, "on_abandon", ctx);
            q.OnFail = ReadActionsOn(map, "on_fail", ctx);
            q.OnDeath = ReadActionsOn(map, "on_death", ctx);
            // next is stored trimmed, and only when it has non-blank text; otherwise NextId keeps
            // its starting value.
            string next = map.TakeString("next");
            if (!string.IsNullOrWhiteSpace(next)) q.NextId = next.Trim();
            string handoff = map.TakeString("handoff");
            if (handoff != null)
            {
                switch (handoff.Trim().ToLowerInvariant())
                {
                    case "offer": q.Handoff = Handoff.Offer; break;
                    case "auto": q.Handoff = Handoff.Auto; break;
                    // The word false is accepted as a synonym for none.
                    case "none": case "false": q.Handoff = Handoff.None; break;
                    default: ctx.Error(map.Node, "'handoff' must be offer, auto or none, not '" + handoff + "'"); break;
                }
            }
            JToken autoAccept;
            // auto_accept is read only when it is written and not json null; otherwise AutoAccept
            // keeps its starting value.
            if (map.TakePresent("auto_accept", out autoAccept) && autoAccept != null && !JsonText.IsNull(autoAccept))
                ReadAutoAccept(autoAccept, q, ctx);

            // Tags fall back to an empty list, but unlike the giver ids they are kept as written,
            // with no trimming and no removal of duplicates.
            q.Tags = map.TakeStringList("tags") ?? new List<string>();
            q.Town = map.TakeString("town");
            q.Secret = map.TakeBool("secret") ?? false;
            string credit = map.TakeString("credit");
            // credit is stored trimmed and only when it has non-blank text.
            if (!string.IsNullOrWhiteSpace(credit)) q.Credit = credit.Trim();
            string onChange = map.TakeString("on_change");
            if (onChange != null)
            {
                switch (onChange.Trim().ToLowerInvariant())
                {
                    case "keep": q.OnChange = OnChange.Keep; break;
                    case "restart": q.OnChange = OnChange.Restart; break;
                    case "complete": q.OnChange = OnChange.Complete; break;
                    case "abandon": q.OnChange = OnChange.Abandon; break;
                    default: ctx.Error(map.Node, "'on_change' must be keep, restart, complete or abandon, not '" + onChange + "'"); break;
                }
            }
            // renamed_from goes through IdList like giver, so it is trimmed and has no duplicates.
            q.RenamedFrom = IdList(map.TakeStringList("renamed_from"));
            JToken import = map.Take("import");
            // ReadImport copies the import block's keys into q.Import.
            if (import != null) ReadImport(import, q, ctx);
            return q;
        }

        /// <summary>
        /// Builds a trimmed, de-duplicated copy in first-seen order, and null input or blank
        /// entries add nothing. Matching is ordinal after trimming, so [" Herald ", "Herald", "",
        /// "herald"] becomes ["Herald", "herald"].
        /// </summary>
        private static List<string> IdList(List<string> words)
        {
            List<string> ids = new List<string>();
            if (words == null) return ids;
            foreach (string word in words)
            {
                string id = (word ?? "").Trim();
                if (id.Length > 0 && !ids.Contains(id)) ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// A bare scalar sets only the offer text, and the other four texts stay unset; a block may
        /// set offer, refuse, progress, complete and notice. When JsonMap.Of gives null, an empty
        /// QuestText is still returned.
        /// </summary>
        private static QuestText ReadText(JToken node, JsonContext ctx)
        {
            QuestText text = new QuestText();
            JValue v = node as JValue;
            if (v != null) { text.Offer = JsonText.Of(v); return text; }
            JsonMap map = JsonMap.Of(node, ctx, "'text'");
            if (map == null) return text;
            text.Offer = map.TakeString("offer");
            text.Refuse = map.TakeString("refuse");
            text.Progress = map.TakeString("progress");
            text.Complete = map.TakeString("complete");
            text.Notice = map.TakeString("notice");
            map.Finish("the quest's text");
            return text;
        }

        /// <summary>
        /// Every path returns a RepeatDef. new RepeatDef() means no repeating and
        /// RepeatDef.After(seconds) means a cooldown, and every error path also falls back to no
        /// repeating.
        /// </summary>
        private static RepeatDef ReadRepeat(JToken node, JsonContext ctx)
        {
            if (node == null || JsonText.IsNull(node)) return new RepeatDef();
            JValue v = node as JValue;
            if (v != null)
            {
                // In scalar form, an empty word, never or once (in any case) means no repeat; any
                // other word must parse as a duration.
                string word = (JsonText.Of(v) ?? "").Trim();
                if (word.Length == 0 || string.Equals(word, "never", StringComparison.OrdinalIgnoreCase) || string.Equals(word, "once", StringComparison.OrdinalIgnoreCase))
                    return new RepeatDef();
                int seconds;
                if (JsonText.TryDuration(word, out seconds)) return RepeatDef.After(seconds);
                ctx.Error(node, "'repeat' must be never or a block such as { \"after\": \"30m\" }, not '" + word + "'");
                return new RepeatDef();
            }
            JsonMap map = JsonMap.Of(node, ctx, "'repeat'");
            if (map == null) return new RepeatDef();
            // All three block keys are read before Finish and before any decision is made.
            int? after = map.TakeDuration("after");
            double? gameDays = map.TakeDouble("game_days", 0d, 100000d);
            bool? never = map.TakeBool("never");
            map.Finish("'repeat'");
            // never: true wins outright and is checked before the both-keys rule, so { "never":
            // true, "after": "1h" } gives no repeat and no error.
            if (never == true) return new RepeatDef();
            if (after != null && gameDays != null)
            {
                ctx.Error(node, "'repeat' takes 'after' or 'game_days', not both");
                return new RepeatDef();
            }
            if (after != null) return RepeatDef.After(after.Value);
            if (gameDays != null)
            {
                // A game day counts as 1800 seconds here: game_days 2 gives 3600 and game_days
                // 0.25 gives 450. The result is rounded, and clamped to int.MaxValue before the
                // cast.
                double seconds = gameDays.Value * 1800d;
                return RepeatDef.After(seconds > int.MaxValue ? int.MaxValue : (int)System.Math.Round(seconds));
            }
            // This is reached by a block with neither key, or one where both readers yielded null.
            ctx.Error(node, "'repeat' needs 'after' (a duration such as 30m) or 'game_days', or write \"repeat\": \"never\"");
            return new RepeatDef();
        }

        /// <summary>
        /// Sets AutoAccept from either a word or an enter_area block; on an error the quest's
        /// AutoAccept is left as it was.
        /// </summary>
        private static void ReadAutoAccept(JToken node, QuestDef q, JsonContext ctx)
        {
            JValue v = node as JValue;
            if (v != null)
            {
                // The word is trimmed and lower-cased, so First_Spawn works, and none, false or an
                // empty word all switch auto-accept off.
                string word = (JsonText.Of(v) ?? "").Trim().ToLowerInvariant();
                if (word == "first_spawn") q.AutoAccept = AutoAccept.FirstSpawn;
                else if (word == "none" || word == "false" || word.Length == 0) q.AutoAccept = AutoAccept.None;
                else ctx.Error(node, "'auto_accept' must be first_spawn or { \"enter_area\": \"<area>\" }, not '" + word + "'");
                return;
            }
            JsonMap map = JsonMap.Of(node, ctx, "'auto_accept'");
            if (map == null) return;
            string area = map.TakeString("enter_area");
            map.Finish("'auto_accept'");
            // The area is stored trimmed; a block without enter_area is reported and leaves
            // AutoAccept unchanged.
            if (area != null) { q.AutoAccept = AutoAccept.EnterArea; q.AutoAcceptArea = area.Trim(); }
            else ctx.Error(node, "'auto_accept' must be first_spawn or { \"enter_area\": \"<area>\" }");
        }

        /// <summary>
        /// Copies each key of the import block into q.Import as text. Scalar values go through
        /// JsonText.Of, and objects or arrays are stored as an empty string. Every key is accepted
        /// here.
        /// </summary>
        private static void ReadImport(JToken node, QuestDef q, JsonContext ctx)
        {
            JsonMap map = JsonMap.Of(node, ctx, "'import'");
            if (map == null) return;
            foreach (string key in map.Keys)
            {
                JValue v = map.Take(key) as JValue;
                q.Import[key] = v != null ? JsonText.Of(v) : "";
            }
        }

        // ------------------------------------------------------------------ objectives

        /// <summary>The keys that name an objective kind.</summary>
        private static readonly string[] ObjectiveKinds = { "talk", "kill", "collect", "deliver", "loot", "craft", "harvest", "build", "reach", "skill", "escort", "outside" };

        /// <summary>
        /// Accepts two shapes: an 'objectives' list, or one objective kind key written directly on
        /// the quest, which becomes an objective with id o1. When both are written, an error is
        /// reported and the list is read, because the direct branch runs only when 'objectives' is
        /// absent.
        /// </summary>
        private static void ReadObjectives(JsonMap map, QuestDef q, JsonContext ctx)
        {
            JToken objectives = map.Take("objectives");
            List<string> straight = map.PresentOf(ObjectiveKinds);
            if (objectives != null && straight.Count > 0)
                ctx.Error(map.KeyNode(straight[0]) ?? map.Node, "a quest has either 'objectives' or one objective written straight into it ('" + straight[0] + "'), not both");

            if (objectives == null && straight.Count > 0)
            {
                // The common single-step quest reads flat: one objective kind at the top.
                if (straight.Count > 1)
                    ctx.Error(map.KeyNode(straight[1]) ?? map.Node, "several objectives need an 'objectives' list; only one can be written straight into the quest");
                // Only the first direct kind is read; a second one was reported above and is not
                // read.
                ObjectiveDef def = new ObjectiveDef { Id = "o1", Pos = ctx.Pos(map.KeyNode(straight[0]) ?? map.Node) };
                // The key comes from ObjectiveKinds, and ReadKindBody dispatches on the Kind set
                // here, not on the key string.
                ObjectiveDef.TryParseKind(straight[0], out def.Kind);
                ReadKindBody(straight[0], map.Take(straight[0]), def, ctx);
                q.Objectives.Add(def);
                return;
            }
            if (objectives == null)
            {
                ctx.Error(map.Node, "the quest has no objectives: add an 'objectives' list");
                return;
            }
            JArray list = objectives as JArray;
            if (list == null)
            {
                ctx.Error(objectives, "'objectives' must be a list, not " + JsonMap.Describe(objectives));
                return;
            }
            // seen holds the valid ids already used in this quest, compared ordinally.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            // unnamed counts every element, including ones that are not objects or get rejected,
            // so a missing id becomes the element's 1-based position. The third element without an
            // id is o3 even if the second was dropped, and it clashes with an explicit "o3"
            // elsewhere in the list.
            int unnamed = 0;
            foreach (JToken element in list)
            {
                // A mistake inside one objective must not stop the reading of the ones after it.
                unnamed++;
                JsonMap m = JsonMap.Of(element, ctx, "an objective");
                if (m == null) continue;
                string id = m.TakeString("id");
                string label = m.TakeString("label");
                List<string> kinds = m.PresentOf(ObjectiveKinds);
                // With zero kind keys or several, the element is reported, finished and skipped,
                // and no ObjectiveDef is added for it.
                if (kinds.Count != 1)
                {
                    ctx.Error(element, kinds.Count == 0
                        ? "an objective needs one of: " + string.Join(", ", ObjectiveKinds)
                        : "an objective takes only one kind, not " + string.Join(" and ", kinds));
                    m.Finish("an objective");
                    continue;
                }
                // An explicit id is trimmed; the label is kept as written.
                ObjectiveDef def = new ObjectiveDef { Id = id != null ? id.Trim() : ("o" + unnamed.ToString(System.Globalization.CultureInfo.InvariantCulture)), Label = label, Pos = ctx.Pos(element) };
                ObjectiveDef.TryParseKind(kinds[0], out def.Kind);
                // An objective with a disallowed or duplicate id is still read and added after the
                // error. Only valid ids go into seen, so two identical bad ids give two "not
                // allowed" errors rather than a duplicate error.
                if (!JsonText.IsValidId(def.Id))
                    ctx.Error(m.KeyNode("id") ?? element, "the objective id '" + def.Id + "' is not allowed: use lower case letters, digits, underscore, dot and minus");
                else if (!seen.Add(def.Id))
                    ctx.Error(m.KeyNode("id") ?? element, "two objectives of this quest are called '" + def.Id + "'");
                ReadKindBody(kinds[0], m.Take(kinds[0]), def, ctx);
                m.Finish("an objective");
                q.Objectives.Add(def);
            }
            // This error fires only for a literal []; when every element was rejected, each
            // already has its own error and no extra one is added.
            if (q.Objectives.Count == 0 && list.Count == 0)
                ctx.Error(objectives, "the quest has no objectives: the list is empty");
        }

        /// <summary>
        /// Reads the body of one objective. The body is either the object that belongs to its
        /// kind or, where there is only the one natural detail, just that detail written bare.
        /// </summary>
        private static void ReadKindBody(string kind, JToken body, ObjectiveDef o, JsonContext ctx)
        {
            // With no body there is no node to point at, so the error is raised with a null node.
            if (body == null)
            {
                ctx.Error(null, "'" + kind + "' needs its fields");
                return;
            }
            // Dispatch is on o.Kind. Collect and craft share ReadCollect, and harvest and build
            // share ReadCounted with different prefab keys, pickable and piece.
            switch (o.Kind)
            {
                case ObjectiveKind.Talk: o.Target = ReadTarget(body, ctx, "'talk'"); break;
                case ObjectiveKind.Kill: ReadKill(body, o, ctx); break;
                case ObjectiveKind.Collect: ReadCollect(body, o, ctx, "collect", "a collect objective"); break;
                case ObjectiveKind.Craft: ReadCollect(body, o, ctx, "craft", "a craft objective"); break;
                case ObjectiveKind.Deliver: ReadDeliver(body, o, ctx); break;
                case ObjectiveKind.Loot: ReadLoot(body, o, ctx); break;
                case ObjectiveKind.Harvest: ReadCounted(body, o, ctx, "pickable", "a harvest objective"); break;
                case ObjectiveKind.Build: ReadCounted(body, o, ctx, "piece", "a build objective"); break;
                case ObjectiveKind.Reach: ReadReach(body, o, ctx); break;
                case ObjectiveKind.Skill: ReadSkill(body, o, ctx); break;
                case ObjectiveKind.Escort: ReadEscort(body, o, ctx); break;
                case ObjectiveKind.Outside: ReadOutside(body, o, ctx); break;
            }
        }

        /// <summary>
        /// A bare string names a giver, and a block must name exactly one of giver, npc or role. A
        /// TargetRef is returned on every path, so after an error the caller still gets one, empty.
        /// </summary>
        private static TargetRef ReadTarget(JToken node, JsonContext ctx, string what)
        {
            TargetRef t = new TargetRef();
            JValue v = node as JValue;
            if (v != null)
            {
                string word = (JsonText.Of(v) ?? "").Trim();
                if (word.Length == 0) ctx.Error(node, what + " needs somebody to talk to");
                else t.Giver = word;
                return t;
            }
            JsonMap m = JsonMap.Of(node, ctx, what);
            if (m == null) return t;
            string giver = m.TakeString("giver");
            string npc = m.TakeString("npc");
            string role = m.TakeString("role");
            m.Finish(what);
            // named counts each key whose text is not null, blank or not.
            int named = (giver != null ? 1 : 0) + (npc != null ? 1 : 0) + (role != null ? 1 : 0);
            if (named != 1) { ctx.Error(node, what + " needs exactly one of giver, npc or role"); return t; }
            if (giver != null) t.Giver = giver.Trim();
            else if (npc != null) t.Npc = npc.Trim();
            else
            {
                RoleRef r;
                // RoleRef.TryParse decides whether the text fits the Role@town or bare Role form;
                // the text is passed untrimmed.
                if (RoleRef.TryParse(role, out r)) t.Role = r;
                else ctx.Error(node, "the role '" + role + "' is not understood: write Role@town (for example Herald@meadowstead) or just Role");
            }
            return t;
        }

        /// <summary>
        /// A bare value is parsed as an invariant-culture integer from 1 to 100000: "12" sets Count
        /// 12, while 0, 1.5 or a word is reported and Count is left unchanged. The block form takes
        /// count, defaulting to 1.
        /// </summary>
        private static void ReadOutside(JToken node, ObjectiveDef o, JsonContext ctx)
        {
            JValue v = node as JValue;
            if (v != null)
            {
                int n;
                if (int.TryParse((JsonText.Of(v) ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n) && n >= 1 && n <= 100000) o.Count = n;
                else ctx.Error(node, "an outside objective's count must be a whole number from 1 to 100000");
                return;
            }
            JsonMap m = JsonMap.Of(node, ctx, "'outside'");
            if (m == null) return;
            o.Count = m.TakeInt("count", 1, 100000) ?? 1;
            m.Finish("an outside objective");
        }

        /// <summary>
        /// A bare string is the creature prefab and nothing else. The block form also takes count
        /// (default 1), min_stars (0 to 10, default 0) and an optional area.
        /// </summary>
        private static void ReadKill(JToken node, ObjectiveDef o, JsonContext ctx)
        {
            JValue v = node as JValue;
            if (v != null) { o.Prefab = (JsonText.Of(v) ?? "").Trim(); return; }
            JsonMap m = JsonMap.Of(node, ctx, "'kill'");
            if (m == null) return;
            o.Prefab = (m.TakeString("creature") ?? "").Trim();
            if (o.Prefab.Length == 0) ctx.Error(node, "a kill objective needs a 'creature' (the prefab name, for example Boar)");
            o.Count = m.TakeInt("count", 1, 100000) ?? 1;
            o.MinStars = m.TakeInt("min_stars", 0, 10) ?? 0;
            o.Area = m.TakeString("area");
            m.Finish("a kill objective");
        }

        /// <summary>
        /// Shared by collect and craft: key only names the block for JsonMap.Of, and the prefab
        /// always comes from 'item'. Quality and min_quality stay null when absent, unlike count,
        /// which defaults to 1; keep defaults to false.
        /// </summary>
        private static void ReadCollect(JToken node, ObjectiveDef o, JsonContext ctx, string key, string what)
        {
            JValue v = node as JValue;
            if (v != null) { o.Prefab = (JsonText.Of(v) ?? "").Trim(); return; }
            JsonMap m = JsonMap.Of(node, ctx, "'" + key + "'");
            if (m == null) return;
            o.Prefab = (m.TakeString("item") ?? "").Trim();
            if (o.Prefab.Length == 0) ctx.Error(node, what + " needs an 'item' (the prefab name, for example DeerHide)");
            o.Count = m.TakeInt("count", 1, 100000) ?? 1;
            o.Quality = m.TakeInt("quality", 1, 10);
            o.MinQuality = m.TakeInt("min_quality", 1, 10);
            o.Keep = m.TakeBool("keep") ?? false;
            m.Finish(what);
        }

        /// <summary>
        /// Shared by harvest and build, with key naming the field that holds the prefab, so for
        /// build { "piece": "Wall", "count": 4 } sets Prefab Wall and Count 4.
        /// </summary>
        private static void ReadCounted(JToken node, ObjectiveDef o, JsonContext ctx, string key, string what)
        {
            JValue v = node as JValue;
            if (v != null) { o.Prefab = (JsonText.Of(v) ?? "").Trim(); return; }
            JsonMap m = JsonMap.Of(node, ctx, what);
            if (m == null) return;
            o.Prefab = (m.TakeString(key) ?? "").Trim();
            if (o.Prefab.Length == 0) ctx.Error(node, what + " needs a '" + key + "' (the prefab name)");
            o.Count = m.TakeInt("count", 1, 100000) ?? 1;
            m.Finish(what);
        }

        /// <summary>
        /// Only the block form is read. 'to' goes through ReadTarget, so it may be a bare giver or
        /// a giver/npc/role block. item and count are applied after Finish and only when present,
        /// leaving Prefab and Count untouched otherwise; then a parcel or a prefab must be set.
        /// </summary>
        private static void ReadDeliver(JToken node, ObjectiveDef o, JsonContext ctx)
        {
            JsonMap m = JsonMap.Of(node, ctx, "'deliver'");
            if (m == null) return;
            JToken to = m.Take("to");
            if (to == null) ctx.Error(node, "a deliver objective needs 'to' (who it goes to)");
            else o.Target = ReadTarget(to, ctx, "'to'");
            o.Parcel = m.TakeString("parcel");
            string item = m.TakeString("item");
            int? count = m.TakeInt("count", 1, 100000);
            m.Finish("a deliver objective");
            if (item != null) o.Prefab = item.Trim();
            if (count != null) o.Count = count.Value;
            if (o.Parcel == null && o.Prefab == null) ctx.Error(node, "a deliver objective needs a 'parcel' (text) or an 'item'");
        }

        /// <summary>
        /// Only the block form is read. Both 'from' (the creature prefab, stored in Prefab) and a
        /// non-blank token are needed; chance defaults to 100 and chance_per_star to 0, each with 0
        /// to 100 as its range, and min_stars defaults to 0.
        /// </summary>
        private static void ReadLoot(JToken node, ObjectiveDef o, JsonContext ctx)
        {
            JsonMap m = JsonMap.Of(node, ctx, "'loot'");
            if (m == null) return;
            o.Prefab = (m.TakeString("from") ?? "").Trim();
            if (o.Prefab.Length == 0) ctx.Error(node, "a loot objective needs 'from' (the creature that drops it)");
            o.Token = m.TakeString("token");
            if (string.IsNullOrWhiteSpace(o.Token)) ctx.Error(node, "a loot objective needs a 'token' (the name of what is gathered)");
            o.Count = m.TakeInt("count", 1, 100000) ?? 1;
            o.Chance = m.TakeDouble("chance", 0d, 100d) ?? 100d;
            o.ChancePerStar = m.TakeDouble("chance_per_star", 0d, 100d) ?? 0d;
            o.MinStars = m.TakeInt("min_stars", 0, 10) ?? 0;
            m.Finish("a loot objective");
        }

        /// <summary>
        /// Exactly one of place, area or at must locate the spot. With at, a radius is also needed,
        /// because an absent radius reads as 0.
        /// </summary>
        private static void ReadReach(JToken node, ObjectiveDef o, JsonContext ctx)
        {
            JsonMap m = JsonMap.Of(node, ctx, "'reach'");
            if (m == null) return;
            o.Place = m.TakeString("place");
            o.Area = m.TakeString("area");
            // 'at' takes two or three numbers: the first is x and the last is z, so a middle y is
            // dropped, and [100, 30, -250] gives AtX 100 and AtZ -250. A non-numeric element
            // leaves coords shorter than the array, which is reported, and AtX is then not set, so
            // with no place or area the check below reports a second error.
            JToken at = m.Take("at");
            if (at != null)
            {
                JArray pair = at as JArray;
                List<double> coords = new List<double>();
                if (pair != null)
                    foreach (JToken t in pair)
                    {
                        JValue v = t as JValue;
                        double n;
                        if (v != null && JsonText.TryDouble(JsonText.Of(v), out n)) coords.Add(n);
                    }
                if (pair == null || coords.Count != pair.Count || (coords.Count != 2 && coords.Count != 3))
                    ctx.Error(at, "'at' must be [x, z] (or [x, y, z]) in metres");
                else { o.AtX = coords[0]; o.AtZ = coords[coords.Count - 1]; }
            }
            o.Radius = m.TakeDouble("radius", 1d, 100000d) ?? 0d;
            string spot = m.TakeString("name");
            // 'name' fills Label only when the objective has none, so a label from the list form
            // takes precedence.
            if (spot != null && o.Label == null) o.Label = spot;
            // pin is read and its value discarded.
            m.TakeBool("pin");
            // stay defaults to 0 seconds.
            o.StaySeconds = m.TakeDuration("stay") ?? 0;
            m.Finish("a reach objective");
            int named = (o.Place != null ? 1 : 0) + (o.Area != null ? 1 : 0) + (o.AtX != null ? 1 : 0);
            if (named != 1) ctx.Error(node, "a reach objective needs exactly one of 'place', 'area' or 'at'");
            if (o.AtX != null && o.Radius <= 0d) ctx.Error(node, "a reach objective with 'at' needs a 'radius'");
        }

        /// <summary>
        /// Both skill and level are needed; a missing level reads as 0 and is reported.
        /// </summary>
        private static void ReadSkill(JToken node, ObjectiveDef o, JsonContext ctx)
        {
            JsonMap m = JsonMap.Of(node, ctx, "'skill'");
            if (m == null) return;
            o.Skill = (m.TakeString("skill") ?? "").Trim();
            if (o.Skill.Length == 0) ctx.Error(node, "a skill objective needs a 'skill'");
            o.Level = m.TakeInt("level", 1, 1000) ?? 0;
            if (o.Level <= 0) ctx.Error(node, "a skill objective needs a 'level'");
            m.Finish("a skill objective");
        }

        /// <summary>
        /// npc_template is optional. 'to' here is an area name rather than a target as in deliver.
        /// The escort's own time_limit is read and discarded.
        /// </summary>
        private static void ReadEscort(JToken node, ObjectiveDef o, JsonContext ctx)
        {
            JsonMap m = JsonMap.Of(node, ctx, "'escort'");
            if (m == null) return;
            o.NpcTemplate = m.TakeString("npc_template");
            o.ToArea = m.TakeString("to");
            m.TakeDuration("time_limit");
            m.Finish("an escort objective");
            if (string.IsNullOrWhiteSpace(o.ToArea)) ctx.Error(node, "an escort objective needs 'to' (an area)");
        }

        // ------------------------------------------------------------------ 'requires'

        private static readonly string[] ListRequirements = { "completed", "not_completed", "active", "not_active", "on_cooldown", "not_on_cooldown", "objectives_done", "not_objectives_done", "flag", "no_flag", "world_key", "no_world_key", "player_key", "no_player_key" };

        /// <summary>
        /// Maps a ListRequirements key to its kind. It is called only with entries of that array,
        /// so no_player_key is the one key that lands on the default branch.
        /// </summary>
        private static RequirementKind ListKind(string key)
        {
            switch (key)
            {
                case "completed": return RequirementKind.Completed;
                case "not_completed": return RequirementKind.NotCompleted;
                case "active": return RequirementKind.Active;
                case "not_active": return RequirementKind.NotActive;
                case "on_cooldown": return RequirementKind.OnCooldown;
                case "not_on_cooldown": return RequirementKind.NotOnCooldown;
                case "objectives_done": return RequirementKind.ObjectivesDone;
                case "not_objectives_done": return RequirementKind.NotObjectivesDone;
                case "flag": return RequirementKind.Flag;
                case "no_flag": return RequirementKind.NoFlag;
                case "world_key": return RequirementKind.WorldKey;
                case "no_world_key": return RequirementKind.NoWorldKey;
                case "player_key": return RequirementKind.PlayerKey;
                default: return RequirementKind.NoPlayerKey;
            }
        }

        /// <summary>
        /// Reads a requirement expression: a block whose keys are the requirements (all true)
        /// and the lists any/all, which take more blocks.
        /// </summary>
        internal static RequirementDef ReadRequires(JToken node, JsonContext ctx, string what)
        {
            // The root All node is made before the block is checked, so a value that is not a
            // block still yields an empty All requirement. Children are appended in a fixed order
            // regardless of their order in the file: the list keys in ListRequirements order, then
            // skill, skill_below, has_item, no_item, title, season, any and all.
            JsonMap m = JsonMap.Of(node, ctx, what);
            RequirementDef root = new RequirementDef { Kind = RequirementKind.All, Pos = ctx.Pos(node) };
            if (m == null) return root;
            foreach (string key in ListRequirements)
            {
                JToken n = m.Take(key);
                if (n == null) continue;
                RequirementDef r = new RequirementDef { Kind = ListKind(key), Pos = ctx.Pos(m.KeyNode(key)) };
                r.Names = JsonMap.ReadStringList(n, key, ctx);
                // Names are trimmed in place; null entries become empty strings rather than being
                // dropped.
                for (int i = 0; i < r.Names.Count; i++) r.Names[i] = (r.Names[i] ?? "").Trim();
                // An empty list is reported, but the requirement is still added with no names.
                if (r.Names.Count == 0) ctx.Error(n, "'" + key + "' needs at least one name");
                root.Children.Add(r);
            }
            ReadLevelRequirement(m, "skill", RequirementKind.Skill, root, ctx);
            ReadLevelRequirement(m, "skill_below", RequirementKind.SkillBelow, root, ctx);
            ReadLevelRequirement(m, "has_item", RequirementKind.HasItem, root, ctx);
            ReadLevelRequirement(m, "no_item", RequirementKind.NoItem, root, ctx);
            // An explicit level wins over tier. { "skill": "Swords", "tier": "Karl" } gets 50 from
            // TryTierLevel and adds a Title requirement for (Swords, 50); an unknown tier leaves
            // want at 0, so nothing is added.
            JToken title = m.Take("title");
            if (title != null)
            {
                JsonMap tm = JsonMap.Of(title, ctx, "'title'");
                if (tm != null)
                {
                    string skill = (tm.TakeString("skill") ?? "").Trim();
                    string tier = tm.TakeString("tier");
                    int? level = tm.TakeInt("level", 1, 1000);
                    tm.Finish("a title requirement");
                    int want = level ?? 0;
                    if (level == null)
                    {
                        if (tier == null || !TryTierLevel(tier, out want))
                            ctx.Error(title, "'title' needs a 'tier' that is one of Thrall, Freedman, Karl, Bondi, Drengr, Huscarl, Hersir, Thane, Jarl, Einherjar (not '" + tier + "')");
                    }
                    if (skill.Length == 0) ctx.Error(title, "'title' needs a 'skill'");
                    else if (want > 0)
                    {
                        RequirementDef r = new RequirementDef { Kind = RequirementKind.Title, Pos = ctx.Pos(m.KeyNode("title")) };
                        r.Levels.Add(new KeyValuePair<string, int>(skill, want));
                        root.Children.Add(r);
                    }
                }
            }
            // The season is stored trimmed and lower-cased in Text.
            string season = m.TakeString("season");
            if (season != null)
                root.Children.Add(new RequirementDef { Kind = RequirementKind.Season, Text = season.Trim().ToLowerInvariant(), Pos = ctx.Pos(m.KeyNode("season")) });
            // any and all nest: each list element is read by ReadRequires into its own All node
            // under the group node.
            ReadGroup(m, "any", RequirementKind.Any, root, ctx);
            ReadGroup(m, "all", RequirementKind.All, root, ctx);
            m.Finish(what);
            return root;
        }

        /// <summary>
        /// Reads a block of name-to-number entries, used for skills and items alike, into one
        /// requirement of Levels pairs. Each value must read as a whole number of 0 or more; a bad
        /// entry is reported and skipped while the rest are kept. The requirement is added even
        /// when no entry is left, after that is reported.
        /// </summary>
        private static void ReadLevelRequirement(JsonMap m, string key, RequirementKind kind, RequirementDef into, JsonContext ctx)
        {
            JToken n = m.Take(key);
            if (n == null) return;
            JsonMap entries = JsonMap.Of(n, ctx, "'" + key + "'");
            if (entries == null) return;
            RequirementDef r = new RequirementDef { Kind = kind, Pos = ctx.Pos(m.KeyNode(key)) };
            foreach (string skill in entries.Keys)
            {
                string text = entries.TakeString(skill);
                int level;
                if (text == null || !JsonText.TryInt(text, out level) || level < 0)
                    ctx.Error(entries.KeyNode(skill), "'" + key + "' gives '" + skill + "' a whole number, not '" + text + "'");
                else r.Levels.Add(new KeyValuePair<string, int>(skill.Trim(), level));
            }
            if (r.Levels.Count == 0) ctx.Error(n, "'" + key + "' needs at least one entry");
            into.Children.Add(r);
        }

        /// <summary>
        /// Each child block is read by ReadRequires, so a group element can hold its own any or
        /// all. A value that is not a list is reported and adds no group; an empty list is reported
        /// but still adds an empty group node.
        /// </summary>
        private static void ReadGroup(JsonMap m, string key, RequirementKind kind, RequirementDef into, JsonContext ctx)
        {
            JToken n = m.Take(key);
            if (n == null) return;
            JArray a = n as JArray;
            if (a == null) { ctx.Error(n, "'" + key + "' must be a list of requirement blocks"); return; }
            RequirementDef r = new RequirementDef { Kind = kind, Pos = ctx.Pos(m.KeyNode(key)) };
            foreach (JToken e in a) r.Children.Add(ReadRequires(e, ctx, "a requirement in '" + key + "'"));
            if (r.Children.Count == 0) ctx.Error(n, "'" + key + "' needs at least one entry");
            into.Children.Add(r);
        }

        // ------------------------------------------------------------------ rewards

        private static readonly string[] RewardKinds = { "item", "coins", "skill_xp", "skill_boost", "flag", "player_key", "random_one", "choose_one" };

        /// <summary>
        /// A list yields its readable rewards in order, with rejected ones dropped; any other value
        /// is read as one reward. The result is never null.
        /// </summary>
        internal static List<RewardDef> ReadRewards(JToken node, JsonContext ctx, string what)
        {
            List<RewardDef> all = new List<RewardDef>();
            JArray several = node as JArray;
            if (several != null)
            {
                foreach (JToken n in several)
                {
                    RewardDef r = ReadReward(n, ctx);
                    if (r != null) all.Add(r);
                }
                return all;
            }
            RewardDef one = ReadReward(node, ctx);
            if (one != null) all.Add(one);
            return all;
        }

        /// <summary>
        /// chance, weight and label are taken before the kind check, defaulting to 100, 1 and none.
        /// Exactly one RewardKinds key must be present, or the block is reported and null returned.
        /// Option lists recurse through this method, so each option carries its own chance and
        /// weight.
        /// </summary>
        private static RewardDef ReadReward(JToken node, JsonContext ctx)
        {
            JsonMap m = JsonMap.Of(node, ctx, "a reward");
            if (m == null) return null;
            List<string> kinds = m.PresentOf(RewardKinds);
            double chance = m.TakeDouble("chance", 0d, 100d) ?? 100d;
            double weight = m.TakeDouble("weight", 0d, 1000000d) ?? 1d;
            string label = m.TakeString("label");
            if (kinds.Count != 1)
            {
                ctx.Error(node, kinds.Count == 0
                    ? "a reward needs one of: " + string.Join(", ", RewardKinds)
                    : "a reward takes only one kind, not " + string.Join(" and ", kinds));
                m.Finish("a reward");
                return null;
            }
            RewardDef r = new RewardDef { Pos = ctx.Pos(node), Chance = chance, Weight = weight, Label = string.IsNullOrWhiteSpace(label) ? null : label.Trim() };
            JToken body = m.Take(kinds[0]);
            switch (kinds[0])
            {
                case "item": r.Kind = RewardKind.Item; ReadItemReward(body, r, ctx); break;
                case "coins":
                    // coins is shorthand for an Item reward of prefab Coins. Its body must be a
                    // bare whole number from 1 to 10000000, so { "coins": 25 } gives Count 25.
                    r.Kind = RewardKind.Item; r.Prefab = "Coins";
                    JValue cv = body as JValue; int cn;
                    if (cv != null && JsonText.TryInt(JsonText.Of(cv), out cn) && cn >= 1 && cn <= 10000000) r.Count = cn;
                    else ctx.Error(body ?? node, "'coins' must be a whole number of coins");
                    break;
                case "skill_xp": r.Kind = RewardKind.SkillXp; ReadSkillReward(body, r, ctx, false); break;
                case "skill_boost": r.Kind = RewardKind.SkillBoost; ReadSkillReward(body, r, ctx, true); break;
                // Flag and player key names come from JsonText.Of on the body, trimmed; a missing
                // body or a blank name is reported.
                case "flag": r.Kind = RewardKind.Flag; r.Name = JsonText.Of(body)?.Trim(); if (string.IsNullOrEmpty(r.Name)) ctx.Error(body ?? node, "'flag' needs a flag name"); break;
                case "player_key": r.Kind = RewardKind.PlayerKey; r.Name = JsonText.Of(body)?.Trim(); if (string.IsNullOrEmpty(r.Name)) ctx.Error(body ?? node, "'player_key' needs a key name"); break;
                case "random_one":
                case "choose_one":
                    // Both selection kinds read a list of reward blocks into Options; rejected
                    // options are dropped, and a list left with none is reported.
                    r.Kind = kinds[0] == "random_one" ? RewardKind.RandomOne : RewardKind.ChooseOne;
                    JArray options = body as JArray;
                    if (options == null) ctx.Error(body ?? node, "'" + kinds[0] + "' must be a list of rewards");
                    else foreach (JToken o in options) { RewardDef opt = ReadReward(o, ctx); if (opt != null) r.Options.Add(opt); }
                    if (options != null && r.Options.Count == 0) ctx.Error(body, "'" + kinds[0] + "' needs at least one reward");
                    break;
            }
            m.Finish("a reward");
            return r;
        }

        /// <summary>
        /// A bare string is the prefab and leaves Count and Quality as RewardDef starts them. The
        /// block form needs a prefab and defaults count and quality to 1.
        /// </summary>
        private static void ReadItemReward(JToken body, RewardDef r, JsonContext ctx)
        {
            JValue v = body as JValue;
            if (v != null) { r.Prefab = (JsonText.Of(v) ?? "").Trim(); if (r.Prefab.Length == 0) ctx.Error(body, "'item' needs a prefab name"); return; }
            JsonMap m = JsonMap.Of(body, ctx, "'item'");
            if (m == null) return;
            r.Prefab = (m.TakeString("prefab") ?? "").Trim();
            if (r.Prefab.Length == 0) ctx.Error(body, "an item reward needs a 'prefab'");
            r.Count = m.TakeInt("count", 1, 10000000) ?? 1;
            r.Quality = m.TakeInt("quality", 1, 10) ?? 1;
            m.Finish("an item reward");
        }

        /// <summary>
        /// boost chooses which fields apply: skill_boost needs percent (1 to 1000) and minutes (1
        /// to 100000), skill_xp an amount from 0.01 up. A missing value reads as 0 and is reported.
        /// </summary>
        private static void ReadSkillReward(JToken body, RewardDef r, JsonContext ctx, bool boost)
        {
            JsonMap m = JsonMap.Of(body, ctx, boost ? "'skill_boost'" : "'skill_xp'");
            if (m == null) return;
            r.Skill = (m.TakeString("skill") ?? "").Trim();
            if (r.Skill.Length == 0) ctx.Error(body, "a skill reward needs a 'skill'");
            if (boost)
            {
                r.Percent = m.TakeDouble("percent", 1d, 1000d) ?? 0d;
                r.Minutes = m.TakeInt("minutes", 1, 100000) ?? 0;
                if (r.Percent <= 0d || r.Minutes <= 0) ctx.Error(body, "a skill_boost needs 'percent' and 'minutes'");
                m.Finish("a skill_boost reward");
            }
            else
            {
                r.Amount = m.TakeDouble("amount", 0.01, 100000d) ?? 0d;
                if (r.Amount <= 0d) ctx.Error(body, "a skill_xp reward needs an 'amount'");
                m.Finish("a skill_xp reward");
            }
        }

        // ------------------------------------------------------------------ actions

        /// <summary>The keys that name an action kind.</summary>
        private static readonly string[] ActionKinds = { "message", "notice", "add_pin", "ping", "give_quest", "set_flag", "clear_flag", "player_key_add", "player_key_remove", "add_player_key", "remove_player_key", "give_item", "take_item", "complete_quest", "abandon_quest", "spawn", "teleport" };

        /// <summary>
        /// Returns an empty list when the hook key is absent, so the caller gets a list either way.
        /// </summary>
        private static List<ActionDef> ReadActionsOn(JsonMap map, string key, JsonContext ctx)
        {
            JToken node = map.Take(key);
            return node != null ? ReadActions(node, ctx, "'" + key + "'") : new List<ActionDef>();
        }

        /// <summary>
        /// A list yields its readable actions in order, with rejected ones dropped; any other value
        /// is read as one action.
        /// </summary>
        internal static List<ActionDef> ReadActions(JToken node, JsonContext ctx, string what)
        {
            List<ActionDef> all = new List<ActionDef>();
            JArray several = node as JArray;
            if (several != null)
            {
                foreach (JToken n in several) { ActionDef a = ReadAction(n, ctx); if (a != null) all.Add(a); }
                return all;
            }
            ActionDef one = ReadAction(node, ctx);
            if (one != null) all.Add(one);
            return all;
        }

        /// <summary>
        /// Exactly one ActionKinds key must be present, or the block is reported and null returned.
        /// </summary>
        private static ActionDef ReadAction(JToken node, JsonContext ctx)
        {
            JsonMap m = JsonMap.Of(node, ctx, "an action");
            if (m == null) return null;
            List<string> kinds = m.PresentOf(ActionKinds);
            if (kinds.Count != 1)
            {
                ctx.Error(node, kinds.Count == 0
                    ? "an action needs one of: " + string.Join(", ", ActionKinds)
                    : "an action takes only one kind, not " + string.Join(" and ", kinds));
                m.Finish("an action");
                return null;
            }
            // add_player_key and remove_player_key are rewritten to player_key_add and
            // player_key_remove before parsing, so both spellings give the same kind and messages
            // use the rewritten name.
            string name = kinds[0] == "add_player_key" ? "player_key_add" : (kinds[0] == "remove_player_key" ? "player_key_remove" : kinds[0]);
            ActionKind kind;
            ActionDef.TryParseKind(name, out kind);
            ActionDef a = new ActionDef { Kind = kind, Pos = ctx.Pos(node) };
            // The body is taken before Finish; the switch below works only on that token, so
            // finishing the block first costs it nothing.
            JToken body = m.Take(kinds[0]);
            m.Finish("an action");
            switch (kind)
            {
                case ActionKind.Message:
                case ActionKind.Notice:
                    a.Text = JsonText.Of(body);
                    if (string.IsNullOrEmpty(a.Text)) ctx.Error(body ?? node, "'" + name + "' needs the text to show");
                    break;
                case ActionKind.SetFlag: case ActionKind.ClearFlag:
                case ActionKind.PlayerKeyAdd: case ActionKind.PlayerKeyRemove:
                    a.Text = JsonText.Of(body)?.Trim();
                    if (string.IsNullOrEmpty(a.Text)) ctx.Error(body ?? node, "'" + name + "' needs a name");
                    break;
                case ActionKind.GiveQuest: case ActionKind.CompleteQuest: case ActionKind.AbandonQuest:
                    ReadQuestRef(body, a, ctx, name);
                    break;
                case ActionKind.GiveItem: case ActionKind.TakeItem:
                    ReadActionItem(body, a, ctx, name);
                    break;
                // Every other kind, such as add_pin, ping, spawn and teleport, shares
                // ReadPlaceBody.
                default:
                    ReadPlaceBody(body, a, ctx, name);
                    break;
            }
            return a;
        }

        /// <summary>
        /// A bare string is the quest id; the block form takes id and force, and force defaults to
        /// false. Both forms report an empty id.
        /// </summary>
        private static void ReadQuestRef(JToken body, ActionDef a, JsonContext ctx, string name)
        {
            JValue v = body as JValue;
            if (v != null) { a.Text = (JsonText.Of(v) ?? "").Trim(); if (a.Text.Length == 0) ctx.Error(body, "'" + name + "' needs a quest id"); return; }
            JsonMap m = JsonMap.Of(body, ctx, "'" + name + "'");
            if (m == null) return;
            a.Text = (m.TakeString("id") ?? "").Trim();
            a.Force = m.TakeBool("force") ?? false;
            m.Finish("'" + name + "'");
            if (a.Text.Length == 0) ctx.Error(body, "'" + name + "' needs a quest 'id'");
        }

        /// <summary>
        /// A bare string gives the prefab and leaves Count as ActionDef starts it; the block form
        /// defaults count to 1 and needs a prefab.
        /// </summary>
        private static void ReadActionItem(JToken body, ActionDef a, JsonContext ctx, string name)
        {
            JValue v = body as JValue;
            if (v != null) { a.Prefab = (JsonText.Of(v) ?? "").Trim(); return; }
            JsonMap m = JsonMap.Of(body, ctx, "'" + name + "'");
            if (m == null) return;
            a.Prefab = (m.TakeString("prefab") ?? "").Trim();
            a.Count = m.TakeInt("count", 1, 10000000) ?? 1;
            m.Finish("'" + name + "'");
            if (a.Prefab.Length == 0) ctx.Error(body, "'" + name + "' needs a 'prefab'");
        }

        /// <summary>
        /// One reader serves the place-style actions. The block fields are place, name (stored as
        /// Label), creature, stars (0 to 10, default 0) and at, while near and allow_ore are read
        /// and their values discarded.
        /// </summary>
        private static void ReadPlaceBody(JToken body, ActionDef a, JsonContext ctx, string name)
        {
            // A single word is a place name.
            JValue v = body as JValue;
            if (v != null) { a.Place = (JsonText.Of(v) ?? "").Trim(); return; }
            JsonMap m = JsonMap.Of(body, ctx, "'" + name + "'");
            if (m == null) return;
            a.Place = m.TakeString("place");
            a.Label = m.TakeString("name");
            a.Prefab = m.TakeString("creature");
            a.Stars = m.TakeInt("stars", 0, 10) ?? 0;
            m.TakeString("near");
            // Non-numeric elements are skipped and fewer than two numbers leave AtX and AtZ unset;
            // otherwise the first is x and the last z, so [1, "a", 2] gives x 1 and z 2.
            JArray at = m.Take("at") as JArray;
            if (at != null)
            {
                List<double> c = new List<double>();
                foreach (JToken n in at) { JValue vv = n as JValue; double d; if (vv != null && JsonText.TryDouble(JsonText.Of(vv), out d)) c.Add(d); }
                if (c.Count >= 2) { a.AtX = c[0]; a.AtZ = c[c.Count - 1]; }
            }
            m.TakeBool("allow_ore");
            m.Finish("'" + name + "'");
        }

        /// <summary>
        /// Tier words with the level each one gives, rising by 10 from thrall at 30 to einherjar at
        /// 120. The keys are lower case with no spaces or hyphens, to match what TryTierLevel
        /// compares.
        /// </summary>
        private static readonly KeyValuePair<string, int>[] Tiers = {
            new KeyValuePair<string, int>("thrall", 30),
            new KeyValuePair<string, int>("freedman", 40),
            new KeyValuePair<string, int>("karl", 50),
            new KeyValuePair<string, int>("bondi", 60),
            new KeyValuePair<string, int>("drengr", 70),
            new KeyValuePair<string, int>("huscarl", 80),
            new KeyValuePair<string, int>("hersir", 90),
            new KeyValuePair<string, int>("thane", 100),
            new KeyValuePair<string, int>("jarl", 110),
            new KeyValuePair<string, int>("einherjar", 120)
        };

        internal static bool TryTierLevel(string word, out int level)
        {
            // Spaces and hyphens are removed and the word lower-cased before a linear search, so
            // "Hus-carl" and "HUSCARL" both give 80. Null is treated as an empty word and fails,
            // and on failure level is 0.
            string tier = (word ?? "").Replace(" ", "").Replace("-", "").ToLowerInvariant();
            foreach (KeyValuePair<string, int> pair in Tiers)
                if (pair.Key == tier) { level = pair.Value; return true; }
            level = 0;
            return false;
        }

        /// <summary>
        /// An ordinal, case-sensitive set of top-level quest keys. It holds every key ReadQuest
        /// reads except id, title, text, objectives and the objective kinds, next, renamed_from and
        /// import.
        /// </summary>
        internal static readonly HashSet<string> DefaultableKeys = new HashSet<string>(StringComparer.Ordinal)
        {
            "town", "visibility", "giver", "turn_in", "turn_in_hint", "repeat", "tags", "secret",
            "objective_mode", "on_change", "handoff", "time_limit", "fail_on_death", "requires",
            "auto_complete", "version", "auto_accept", "on_accept", "on_complete", "on_abandon",
            "on_fail", "on_death", "rewards", "credit"
        };
    }
}
