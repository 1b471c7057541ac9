/*
 * Engine messages travel as tokens: a key starting with the engine prefix, followed by
 * '|'-separated arguments, each led by a one-letter tag. Resolve splits a token and turns each
 * argument into a word: 'd' is a duration in seconds, 'k' is a nested token resolved one level
 * deeper, and 't' is plain text. It then looks the key up in the journal language or in English.
 * ResolveDocument walks a JSON answer, rewrites its reason, nothingText and text strings this way,
 * and caches the last result. JournalJson builds the journal document, whose text fields may hold
 * such tokens. NoticeText turns one notice into a line of text according to its kind.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    /// <summary>Engine texts follow the journal language and fall back to English.</summary>
    internal static class EngineText
    {
        /// <summary>
        /// Every token starts with this. LooksLikeToken tests for it, and ResolveDocument scans for
        /// it after a quote.
        /// </summary>
        internal const string Prefix = "qst_eng_";
        /// <summary>
        /// Resolve folds all arguments of this key into one joined word before looking the key up.
        /// </summary>
        internal const string AnyKey = "qst_eng_req_any";
        /// <summary>
        /// Join uses this key pairwise: the text so far plus the next word.
        /// </summary>
        internal const string ListKey = "qst_eng_list";

        // A pile of 'any of', and a pile of piles of them, still ends. It never goes deeper than this.
        private const int MaxDepth = 6;

        // The last full document that was translated, kept so a steady answer is not unwrapped again.
        private static string _docIn;
        private static string _docOut;
        /// <summary>
        /// The language the cached output was made in. A change of QText.Language makes the cache
        /// miss.
        /// </summary>
        private static string _docLanguage;

        /// <summary>
        /// With no arguments the bare key is itself a full token. Otherwise the result is
        /// key|wire|wire. TryParse reads a backslash inside an argument as escaping the next
        /// character, so a literal '|' in a Wire value has to arrive escaped, or it splits the
        /// argument.
        /// </summary>
        internal static string Make(string key, params Arg[] args)
        {
            if (args == null || args.Length == 0) return key;
            var sb = new StringBuilder(key);
            foreach (Arg a in args) sb.Append('|').Append(a.Wire);
            return sb.ToString();
        }

        /// <summary>
        /// An empty sequence yields the bare key. Resolve then finds no pieces, Join returns "",
        /// and the key is said with one empty word.
        /// </summary>
        internal static string Any(IEnumerable<string> reasons)
        {
            var args = new List<Arg>();
            foreach (string r in reasons) args.Add(Arg.Token(r));
            return Make(AnyKey, args.ToArray());
        }

        /// <summary>
        /// Null and empty are never tokens, and the prefix comparison is ordinal, so case matters.
        /// </summary>
        internal static bool LooksLikeToken(string text)
        {
            return !string.IsNullOrEmpty(text) && text.StartsWith(Prefix, StringComparison.Ordinal);
        }

        /// <summary>Say one reason in the journal language.</summary>
        internal static string Resolve(string text) { return Resolve(text, false, 0); }

        /// <summary>Tell one reason in English, whatever language the journal is in.</summary>
        internal static string English(string text) { return Resolve(text, true, 0); }

        /// <summary>
        /// Returns the input unchanged when it is not a token, when it fails TryParse, when the key
        /// is unknown or when anything throws. Depth starts at 0 and refuses only above MaxDepth,
        /// so up to seven nested levels are resolved and deeper ones stay raw.
        /// </summary>
        private static string Resolve(string text, bool english, int depth)
        {
            if (!LooksLikeToken(text) || depth > MaxDepth) return text;
            try
            {
                string key;
                List<string> pieces;
                if (!TryParse(text, out key, out pieces)) return text;
                var words = new List<object>(pieces.Count);
                foreach (string piece in pieces)
                {
                    // An empty piece counts as empty text, so "key||x" gives an empty first word.
                    char tag = piece.Length > 0 ? piece[0] : 't';
                    string value = piece.Length > 0 ? piece.Substring(1) : "";
                    switch (tag)
                    {
                        case 'd':
                            int seconds;
                            // NumberStyles.None accepts digits only: "d90" becomes Duration(90),
                            // while "d-5" or an overflowing number stays the raw text after the
                            // tag.
                            words.Add(int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out seconds) ? Duration(seconds, english) : value);
                            break;
                        case 'k':
                            // A nested token is resolved in the same language mode, one level
                            // deeper.
                            words.Add(Resolve(value, english, depth + 1));
                            break;
                        case 't':
                            words.Add(value);
                            break;
                        default:
                            // An unknown tag keeps the whole piece, tag letter included.
                            words.Add(piece);
                            break;
                    }
                }
                // For example, words A, B and C become Say(ListKey, Say(ListKey, A, B), C), which
                // is passed as the single argument.
                if (key == AnyKey) words = new List<object> { Join(words, english) };
                return Say(key, english, words.ToArray());
            }
            catch (Exception) { return text; }
        }

        /// <summary>Answers that hold several reasons.</summary>
        internal static string ResolveDocument(string json)
        {
            // Only a JSON string that starts with the prefix can hold a token, so a document
            // without one is returned without parsing.
            if (string.IsNullOrEmpty(json) || json.IndexOf("\"" + Prefix, StringComparison.Ordinal) < 0) return json;
            // The cache hits only for the very same string instance, not equal content, and only
            // in the same language.
            if (ReferenceEquals(json, _docIn) && _docLanguage == QText.Language) return _docOut;
            string output = json;
            try
            {
                // A scalar root has no properties to rewrite and is returned as is.
                var root = JToken.Parse(json) as JContainer;
                if (root == null) return json;
                bool changed = false;
                // The descendants are copied to a list first, because assigning property.Value
                // changes the tree being walked.
                foreach (JProperty property in root.Descendants().OfType<JProperty>().ToList())
                {
                    if (property.Value.Type != JTokenType.String) continue;
                    if (property.Name != "reason" && property.Name != "nothingText" && property.Name != "text") continue;
                    string current = (string)property.Value;
                    // This is always in the journal language; ResolveDocument has no English mode.
                    string translated = Resolve(current);
                    if (string.Equals(current, translated, StringComparison.Ordinal)) continue;
                    property.Value = translated;
                    changed = true;
                }
                // The document is written again, compactly, only when a value changed. Otherwise
                // the original string goes out untouched.
                if (changed) output = root.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception) { output = json; }
            _docIn = json;
            _docOut = output;
            _docLanguage = QText.Language;
            return output;
        }

        /// <summary>
        /// Folds left through ListKey. One word is returned as is; none gives "".
        /// </summary>
        private static string Join(List<object> words, bool english)
        {
            if (words.Count == 0) return "";
            string acc = words[0].ToString();
            for (int i = 1; i < words.Count; i++)
                acc = Say(ListKey, english, acc, words[i]);
            return acc;
        }

        /// <summary>
        /// The journal language goes through Quests.QuestText.Say and English through QText.En, with the
        /// same key and words.
        /// </summary>
        private static string Say(string key, bool english, params object[] words)
        {
            if (!english) return Quests.QuestText.Say(key, words);
            return QText.En(key, words);
        }

        /// <summary>
        /// Quests.QuestText.Duration follows the shared EnglishOnly flag. The flag is set for the call and
        /// restored in finally, even if the call throws.
        /// </summary>
        private static string Duration(int seconds, bool english)
        {
            if (!english) return Quests.QuestText.Duration(seconds);
            bool was = Quests.QuestText.EnglishOnly;
            Quests.QuestText.EnglishOnly = true;
            try { return Quests.QuestText.Duration(seconds); }
            finally { Quests.QuestText.EnglishOnly = was; }
        }

        /// <summary>
        /// Splits on unescaped '|'. The loop runs one step past the end, so the last piece is
        /// flushed. The key is never unescaped. For example, "qst_eng_x|tA\|B" gives key qst_eng_x
        /// and one piece "tA|B". A trailing lone backslash is kept as it is.
        /// </summary>
        private static bool TryParse(string text, out string key, out List<string> pieces)
        {
            key = null;
            pieces = new List<string>();
            var current = new StringBuilder();
            bool first = true;
            for (int i = 0; i <= text.Length; i++)
            {
                if (i == text.Length || text[i] == '|')
                {
                    if (first) { key = current.ToString(); first = false; }
                    else pieces.Add(current.ToString());
                    current.Clear();
                    continue;
                }
                char ch = text[i];
                if (!first && ch == '\\' && i + 1 < text.Length) current.Append(text[++i]);
                else current.Append(ch);
            }
            // A key that is only the prefix, or longer but not made of a-z, 0-9 and '_', or
            // missing from QText.English, rejects the whole token.
            if (key == null || key.Length <= Prefix.Length) return false;
            foreach (char ch in key)
            {
                if ((ch < 'a' || ch > 'z') && (ch < '0' || ch > '9') && ch != '_') return false;
            }
            return QText.English.ContainsKey(key);
        }
    }

    /// <summary>The shape that goes to the journal.</summary>
    internal static class JournalJson
    {
        /// <summary>
        /// The root holds v, maxActive, tracked (null when empty), active and done. A quest is
        /// unknown when the catalog lacks it and it is not retired. Unknown and retired quests take
        /// their title and goals from the saved journal, and get no rewards.
        /// </summary>
        internal static string Build(ClientCatalog cat, JournalState j, ILabeler lab, Func<string, int> itemCount, int elapsedSeconds)
        {
            var root = new JObject();
            root["v"] = 1;
            root["maxActive"] = j.MaxActive;
            root["tracked"] = string.IsNullOrEmpty(j.Tracked) ? (JToken)null : j.Tracked;

            var active = new JArray();
            foreach (JournalQuest jq in j.Active)
            {
                ClientQuest q = cat.Find(jq.Id);
                bool unknown = q == null && jq.State != "retired";   // the catalog no longer holds this quest
                var counts = new Dictionary<string, int>(StringComparer.Ordinal);
                foreach (var kv in jq.Objectives) counts[kv.Key] = kv.Value;
                string state = jq.State;

                var o = new JObject();
                o["id"] = jq.Id;
                o["title"] = q != null && state != "retired" ? q.Title : jq.Title;
                o["state"] = state;
                o["giver"] = new JObject { ["npc"] = Nullable(jq.GiverNpc), ["name"] = Nullable(jq.GiverName), ["town"] = Nullable(q != null ? q.Town : null) };
                o["turnIn"] = new JObject { ["npc"] = null, ["name"] = Nullable(jq.TurnInName), ["hint"] = Nullable(jq.TurnInHint) };
                // Retired quests get a bare engine token, which ResolveDocument later translates
                // through the "text" property. A known quest shows its progress text when it has
                // one, and otherwise its offer text.
                o["text"] = state == "retired" ? EngineText.Make("qst_eng_retired") :
                            unknown ? "" :
                            (q.Progress.Length > 0 ? q.Progress : q.Offer);
                o["objectives"] = (state == "retired" || unknown) ? RawObjectives(jq) : ApiJson.Objectives(q, counts, lab, itemCount, true);
                // A negative saved time means no timer and gives null. Otherwise elapsed time,
                // with negative values taken as 0, is subtracted, with a floor at 0. For example,
                // 300 left and 120 elapsed gives 180; 500 elapsed gives 0.
                o["timeLeftS"] = jq.TimeLeftSeconds < 0 ? (JToken)null : Math.Max(0, jq.TimeLeftSeconds - Math.Max(0, elapsedSeconds));
                o["rewards"] = (state == "retired" || unknown) ? (JToken)new JArray() : ApiJson.Rewards(q.Rewards, lab);
                // Credit is written only for a known, unretired quest that has one.
                if (state != "retired" && q != null && q.Credit.Length > 0) o["credit"] = q.Credit;
                active.Add(o);
            }
            root["active"] = active;

            var done = new JArray();
            foreach (JournalDone jd in j.Done)
            {
                ClientQuest q = cat.Find(jd.Id);
                // Done entries fall back to the bare id, not a saved title, when the catalog lacks
                // the quest.
                done.Add(new JObject { ["id"] = jd.Id, ["title"] = q != null ? q.Title : jd.Id, ["times"] = jd.Times });
            }
            root["done"] = done;
            return ApiJson.Compact(root);
        }

        private static JToken Nullable(string s) { return string.IsNullOrEmpty(s) ? (JToken)null : s; }

        // Goals as the journal saved them, for quests the catalog does not describe.
        private static JArray RawObjectives(JournalQuest jq)
        {
            var arr = new JArray();
            foreach (var kv in jq.Objectives)
            {
                // Without a definition the saved count is all there is, so it fills both have and
                // need, the id serves as label, and the goal is not marked done.
                arr.Add(new JObject { ["id"] = kv.Key, ["kind"] = "", ["label"] = kv.Key, ["have"] = kv.Value, ["need"] = kv.Value, ["done"] = false });
            }
            return arr;
        }
    }

    /// <summary>One notice, in the journal language.</summary>
    internal static class NoticeText
    {
        /// <summary>
        /// The title falls back to the quest id. Known kinds build a sentence from a fixed key, and
        /// any other kind resolves the notice's own text as a token.
        /// </summary>
        internal static string Format(Notice n, ClientCatalog cat, ILabeler lab)
        {
            ClientQuest q = cat.Find(n.QuestId);
            string title = q != null ? q.Title : n.QuestId;
            switch (n.Kind)
            {
                case "accepted":
                    if (q != null && q.Credit.Length > 0) return Quests.QuestText.Say("qst_eng_n_accepted_by", title, q.Credit);
                    return Quests.QuestText.Say("qst_eng_n_accepted", title);

                case "progress":
                    ClientObjective o = q != null ? q.FindObjective(n.ObjectiveId) : null;
                    // A missing quest or objective falls back to the raw objective id as the
                    // label.
                    string label = o != null ? ApiJson.Label(o, lab) : n.ObjectiveId;
                    return Quests.QuestText.Say("qst_eng_n_progress", label, n.Have, n.Need);

                case "ready":
                    // Auto-completing quests say done. Otherwise the notice names the turn-in
                    // person when the quest has one.
                    if (q != null && q.AutoComplete) return Quests.QuestText.Say("qst_eng_n_done", title);
                    if (q != null && !string.IsNullOrEmpty(q.TurnInName)) return Quests.QuestText.Say("qst_eng_n_ready_to", title, q.TurnInName);
                    return Quests.QuestText.Say("qst_eng_n_ready", title);

                case "completed":
                    return Quests.QuestText.Say("qst_eng_n_completed", title);

                case "failed":
                    return Quests.QuestText.Say("qst_eng_n_failed", title);

                case "abandoned":
                    return Quests.QuestText.Say("qst_eng_n_abandoned", title);

                default:
                    // Null text becomes "", and text that is not a token is returned unchanged.
                    return EngineText.Resolve(n.Text ?? "");
            }
        }
    }
}
