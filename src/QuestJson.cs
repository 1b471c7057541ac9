/*
 * Parses the two JSON replies, journal and dialog, into the model objects. Each public TryParse
 * first calls TryRoot, which rejects empty text, non-JSON, a non-object root and any "v" other
 * than 1. The reader helpers (Str, Int, Bool, Child, Array, Objects) then read fields one by one
 * and do not throw on a missing or mistyped field. Objectives and Rewards are shared by both
 * parsers, and Rewards calls itself for nested options. Any exception still raised inside a parser
 * is caught and returned as an error message with a null result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests
{
    // Turns the server's quest replies into the objects above.
    //
    // These documents cross an RPC, so they cannot be trusted to be well formed.
    // Every text field is cut to its maximum and cleaned of control characters,
    // every list stops at its maximum, and a field of the wrong type reads as
    // its fallback. An entry without an id is skipped.
    internal static class QuestJson
    {
        /// <summary>
        /// Compared with the root's "v"; a missing "v" reads as 0 and is refused.
        /// </summary>
        public const int SupportedVersion = 1;

        // Maximum characters kept from a multi-line text field.
        private const int MaxText = 6000;

        // Maximum characters kept from a single line.
        private const int MaxShort = 240;

        private const int MaxActive = 100;
        private const int MaxDone = 400;
        private const int MaxEntries = 40;
        private const int MaxObjectives = 24;
        private const int MaxRewards = 24;
        private const int MaxOptions = 24;
        /// <summary>
        /// How many levels below the top reward list are still read for options; see Rewards.
        /// </summary>
        private const int MaxRewardDepth = 3;

        // ------------------------------------------------------------------ journal
        public static bool TryParseJournal(string json, out QuestJournal journal, out string error)
        {
            journal = null;
            JObject root;
            if (!TryRoot(json, out root, out error)) return false;

            try
            {
                QuestJournal j = new QuestJournal();
                // A negative cap reads as 0.
                j.MaxActive = Math.Max(0, Int(root, "maxActive", 0));
                j.Tracked = Str(root, "tracked", MaxShort);

                // At most 100 objects are looked at, and an id-less one still uses up a slot,
                // because Objects counts an object before the id check runs.
                foreach (JObject q in Objects(root, "active", MaxActive))
                {
                    string id = Str(q, "id", MaxShort);
                    if (id.Length == 0) continue;

                    // A giver or turnIn that is missing or not an object gives null, and every Str
                    // on null reads as "", so those fields come out empty.
                    JObject giver = Child(q, "giver");
                    JObject turnIn = Child(q, "turnIn");

                    string title = Str(q, "title", MaxShort);
                    // The clock counts only when timeLeftS is a JSON number; a string such as "30"
                    // leaves TimeLeftS at -1, even though Int would parse it.
                    bool hasClock = q.TryGetValue("timeLeftS", StringComparison.Ordinal, out JToken clockToken)
                        && IsNumber(clockToken);

                    // A giver's display name that only repeats his handle is dropped.
                    string giverNpc = Str(giver, "npc", MaxShort);
                    string giverName = Str(giver, "name", MaxShort);
                    // For example, npc "smith" and name " Smith" match, so GiverName becomes
                    // empty.
                    if (giverName.Length > 0 && string.Equals(giverName.Trim(), giverNpc.Trim(),
                            StringComparison.OrdinalIgnoreCase))
                        giverName = "";

                    JournalQuest jq = new JournalQuest
                    {
                        Id = id,
                        Title = title.Length > 0 ? title : id,
                        State = State(Str(q, "state", 24), "active", "ready", "retired"),
                        GiverNpc = giverNpc,
                        GiverName = giverName,
                        GiverTown = Str(giver, "town", MaxShort),
                        TurnInName = Str(turnIn, "name", MaxShort),
                        TurnInHint = Str(turnIn, "hint", MaxShort),
                        Text = Str(q, "text", MaxText),
                        Credit = Str(q, "credit", MaxShort),
                        TimeLeftS = hasClock ? Math.Max(0, Int(q, "timeLeftS", 0)) : -1,
                        Objectives = Objectives(q),
                        Rewards = Rewards(Array(q, "rewards"), 0),
                    };
                    j.Active.Add(jq);
                }

                foreach (JObject d in Objects(root, "done", MaxDone))
                {
                    string id = Str(d, "id", MaxShort);
                    if (id.Length == 0) continue;
                    string title = Str(d, "title", MaxShort);
                    // Times is at least 1: a missing, zero or negative count reads as 1.
                    j.Done.Add(new DoneQuest
                    {
                        Id = id,
                        Title = title.Length > 0 ? title : id,
                        Times = Math.Max(1, Int(d, "times", 1)),
                    });
                }

                journal = j;
                return true;
            }
            catch (Exception e)
            {
                // Only exceptions raised inside the parse land here; the out journal stays null.
                error = "the journal could not be read: " + e.Message;
                return false;
            }
        }

        // ------------------------------------------------------------------- dialog
        public static bool TryParseDialog(string json, out QuestDialog dialog, out string error)
        {
            dialog = null;
            JObject root;
            if (!TryRoot(json, out root, out error)) return false;

            try
            {
                // An npc that is absent or not an object leaves all four Npc fields empty.
                JObject npc = Child(root, "npc");
                QuestDialog d = new QuestDialog
                {
                    NpcId = Str(npc, "id", MaxShort),
                    NpcName = Str(npc, "name", MaxShort),
                    NpcRole = Str(npc, "role", MaxShort),
                    NpcTown = Str(npc, "town", MaxShort),
                    PlayerTitle = Str(root, "playerTitle", MaxShort),
                    NothingText = Str(root, "nothingText", MaxText),
                };

                foreach (JObject e in Objects(root, "entries", MaxEntries))
                {
                    string quest = Str(e, "quest", MaxShort);
                    if (quest.Length == 0) continue;
                    string title = Str(e, "title", MaxShort);

                    // Unlike the journal, the state is lowercased but kept whatever it is, and a
                    // missing or non-numeric clock reads as 0 rather than -1.
                    d.Entries.Add(new DialogEntry
                    {
                        QuestId = quest,
                        State = Str(e, "state", 24).ToLowerInvariant(),
                        Title = title.Length > 0 ? title : quest,
                        Reason = Str(e, "reason", MaxText),
                        TimeLeftS = Math.Max(0, Int(e, "timeLeftS", 0)),
                        Text = Str(e, "text", MaxText),
                        Refuse = Str(e, "refuse", MaxText),
                        Credit = Str(e, "credit", MaxShort),
                        Choice = Bool(e, "choice", false),
                        Choices = Math.Max(0, Int(e, "choices", 0)),
                        Objectives = Objectives(e),
                        Rewards = Rewards(Array(e, "rewards"), 0),
                    });
                }

                dialog = d;
                return true;
            }
            catch (Exception e)
            {
                error = "the dialog could not be read: " + e.Message;
                return false;
            }
        }

        // ----------------------------------------------------------------- helpers

        private static bool TryRoot(string json, out JObject root, out string error)
        {
            root = null;
            error = null;

            if (string.IsNullOrEmpty(json)) { error = "nothing to read"; return false; }

            try
            {
                // A valid but non-object root, such as an array or a bare number, makes the
                // as-cast give null, which is handled just below.
                root = JToken.Parse(json) as JObject;
            }
            catch (Exception e)
            {
                error = "not JSON: " + e.Message;
                return false;
            }

            if (root == null) { error = "not a JSON object"; return false; }

            // Int also accepts a numeric string, so "v":"1" passes, and "v":1.4 rounds to 1 and
            // passes too.
            int v = Int(root, "v", 0);
            if (v != SupportedVersion)
            {
                // Cleared so that a refused document is not handed back through the out parameter.
                root = null;
                error = "version " + v.ToString(CultureInfo.InvariantCulture)
                      + " is not understood (this reader reads "
                      + SupportedVersion.ToString(CultureInfo.InvariantCulture) + ")";
                return false;
            }
            return true;
        }

        private static List<QuestObjective> Objectives(JObject parent)
        {
            List<QuestObjective> list = new List<QuestObjective>();
            foreach (JObject o in Objects(parent, "objectives", MaxObjectives))
            {
                // Negative counts read as 0 before Done is worked out.
                int have = Math.Max(0, Int(o, "have", 0));
                int need = Math.Max(0, Int(o, "need", 0));
                // An explicit "done" wins; otherwise have 3, need 3 counts as done, while have 5,
                // need 0 does not, because need must be positive.
                list.Add(new QuestObjective
                {
                    Id = Str(o, "id", MaxShort),
                    Kind = Str(o, "kind", 24).ToLowerInvariant(),
                    Label = Str(o, "label", MaxShort),
                    Have = have,
                    Need = need,
                    Done = o.ContainsKey("done") ? Bool(o, "done", false) : (need > 0 && have >= need),
                });
            }
            return list;
        }

        private static List<QuestReward> Rewards(JArray array, int depth)
        {
            List<QuestReward> list = new List<QuestReward>();
            if (array == null) return list;

            foreach (JToken t in array)
            {
                // The cap counts only kept rewards: 24 at the top and 24 per options list, so a
                // non-object or kind-less token does not use up a slot.
                if (list.Count >= (depth == 0 ? MaxRewards : MaxOptions)) break;
                JObject r = t as JObject;
                if (r == null) continue;

                string kind = Str(r, "kind", 24).ToLowerInvariant();
                // A reward without a kind is skipped entirely, so Kind is never empty further on.
                if (kind.Length == 0) continue;

                // Count is at least 1 and Amount at least 0; Chance defaults to 100 and is held
                // within 0..100, so 150 reads as 100 and -5 as 0.
                QuestReward x = new QuestReward
                {
                    Kind = kind,
                    Label = Str(r, "label", MaxShort),
                    Prefab = Str(r, "prefab", MaxShort),
                    Count = Math.Max(1, Int(r, "count", 1)),
                    Skill = Str(r, "skill", MaxShort),
                    Amount = Math.Max(0, Int(r, "amount", 0)),
                    Chance = Math.Min(100, Math.Max(0, Int(r, "chance", 100))),
                };
                // Options are read at depths 0 to 2, so the top list can nest three levels of
                // options; at depth 3 the options field is not read and Options keeps its default.
                if (depth < MaxRewardDepth) x.Options = Rewards(Array(r, "options"), depth + 1);
                list.Add(x);
            }
            return list;
        }

        // An unknown state keeps the safe reading rather than being guessed at.
        private static string State(string value, string fallback, params string[] known)
        {
            // Lowercasing first makes the match case-insensitive: "Ready" gives "ready", while
            // "done" gives the fallback.
            string s = value.ToLowerInvariant();
            foreach (string k in known) if (s == k) return s;
            return fallback;
        }

        /// <summary>
        /// A key that exists but holds a non-object value also gives null.
        /// </summary>
        private static JObject Child(JObject parent, string key)
        {
            JToken t;
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out t)) return null;
            return t as JObject;
        }

        private static JArray Array(JObject parent, string key)
        {
            JToken t;
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out t)) return null;
            return t as JArray;
        }

        // The objects of an array, stopping at `max` of them; a non-object is skipped.
        private static IEnumerable<JObject> Objects(JObject parent, string key, int max)
        {
            JArray arr = Array(parent, key);
            if (arr == null) yield break;

            // n counts objects only, and the check runs before yielding: with max 2, the third
            // object ends the loop, and skipped non-objects never count.
            int n = 0;
            foreach (JToken t in arr)
            {
                JObject o = t as JObject;
                if (o == null) continue;
                if (n++ >= max) yield break;
                yield return o;
            }
        }

        // Only a real number counts as one; a boolean or a string does not.
        private static bool IsNumber(JToken t)
        {
            return t != null && (t.Type == JTokenType.Integer || t.Type == JTokenType.Float);
        }

        private static string Str(JObject parent, string key, int max)
        {
            JToken t;
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out t)) return "";

            switch (t.Type)
            {
                case JTokenType.String:
                    // Clean cuts before it cleans, so the result can end up shorter than max once
                    // control characters are dropped and the ends trimmed.
                    return Clean((string)t, max);
                case JTokenType.Integer:
                case JTokenType.Float:
                    // A number becomes its invariant text, so an id of 42 reads as "42"; booleans,
                    // arrays and objects read as "".
                    return Clean(Convert.ToString(((JValue)t).Value, CultureInfo.InvariantCulture), max);
                default:
                    return "";
            }
        }

        private static int Int(JObject parent, string key, int fallback)
        {
            JToken t;
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out t)) return fallback;

            switch (t.Type)
            {
                case JTokenType.Integer:
                    return ClampToInt(((JValue)t).Value);
                case JTokenType.Float:
                {
                    // Saturates at the int range; NaN keeps the fallback.
                    double d = (double)t;
                    // Math.Round rounds halves to even, so 2.5 reads as 2 and 3.5 as 4; 3e9
                    // saturates to int.MaxValue.
                    return double.IsNaN(d) ? fallback : d >= int.MaxValue ? int.MaxValue
                         : d <= int.MinValue ? int.MinValue : (int)Math.Round(d);
                }
                // The string is parsed as an invariant integer, which allows surrounding spaces: "
                // 12 " reads 12, while "12.5" gives the fallback.
                case JTokenType.String:
                {
                    int i;
                    return int.TryParse((string)t, NumberStyles.Integer, CultureInfo.InvariantCulture, out i)
                        ? i : fallback;
                }
                default:
                    return fallback;
            }
        }

        // An out-of-range value saturates instead of wrapping.
        private static int ClampToInt(object boxed)
        {
            // Json.NET boxes integer tokens as long, or as BigInteger past the long range; a long
            // is clamped, so 5000000000 gives int.MaxValue.
            if (boxed is int) return (int)boxed;
            if (boxed is long) { long v = (long)boxed; return v > int.MaxValue ? int.MaxValue : v < int.MinValue ? int.MinValue : (int)v; }
            if (boxed != null && boxed.GetType().Name == "BigInteger")
                return int.MaxValue;
            // Any other boxed type goes through Convert, and a failed conversion gives 0.
            try { return Convert.ToInt32(boxed, CultureInfo.InvariantCulture); }
            catch (Exception) { return 0; }
        }

        private static bool Bool(JObject parent, string key, bool fallback)
        {
            JToken t;
            if (parent == null || !parent.TryGetValue(key, StringComparison.Ordinal, out t)) return fallback;

            switch (t.Type)
            {
                case JTokenType.Boolean:
                    return (bool)t;
                case JTokenType.Integer:
                    // Reads the same key again through Int, so a huge integer saturates instead of
                    // wrapping; any non-zero value, such as 2 or -1, is true.
                    return Int(parent, key, 0) != 0;
                case JTokenType.String:
                {
                    // Only "true" or "false", in any case and after trimming, count; "yes" or "1"
                    // gives the fallback.
                    string s = ((string)t).Trim();
                    if (string.Equals(s, "true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (string.Equals(s, "false", StringComparison.OrdinalIgnoreCase)) return false;
                    return fallback;
                }
                default:
                    return fallback;
            }
        }

        // Cuts to `max`, drops control characters other than newline, turns each
        // tab into a space and trims the result.
        private static string Clean(string s, int max)
        {
            if (string.IsNullOrEmpty(s)) return "";
            if (s.Length > max) s = s.Substring(0, max);

            // kept stays null while nothing is dropped, so a string with no control characters is
            // returned without building a new one.
            StringBuilder kept = null;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                bool space = c == '\t';
                // Carriage return, other control characters below space, and DEL are dropped;
                // newline is kept and tab is replaced, so "a\tb\rc" becomes "a bc".
                bool drop = c < ' ' && c != '\n' && !space || c == '\x7f' || space;

                if (drop)
                {
                    // On the first dropped character, the builder is seeded with the i characters
                    // kept so far.
                    if (kept == null) kept = new StringBuilder(s, 0, i, s.Length);
                    if (space) kept.Append(' ');
                }
                else if (kept != null)
                {
                    kept.Append(c);
                }
            }
            // Trim runs last, so a tab at either end turns into a space and is then removed.
            return (kept != null ? kept.ToString() : s).Trim();
        }
    }
}
