/*
 * Decides from two journal JSON documents, read through the RawJournal and CountedJournal
 * delegates, whether each quest the raw journal calls ready is, in the counted one, still waiting
 * for collect items. LowersReady reads both documents, reuses the last verdict while neither text
 * has changed, and otherwise calls Judge. GiverClient uses the answer to lower a ready mark. Clear
 * drops the memo, and GiverClient.Clear calls it. An unset delegate, an empty document, a parse
 * failure or any unexpected shape yields false.
 */
using System;

namespace QuestMod.Quests.Client
{
    /// <summary>
    /// The one question the client may still answer locally about a giver mark:
    /// is a server Ready really something the player can hand in now? The answer
    /// comes from the two journal documents the client already holds.
    ///
    /// Pure analysis, no game refs, never throws: every path that cannot prove a
    /// Ready is still pending keeps the server's Ready.
    /// </summary>
    internal static class MarkRefine
    {
        /// <summary>Read-only taps: the raw journal document and the counted one.</summary>
        internal static System.Func<string> RawJournal;
        /// <summary>
        /// If either delegate is unset, LowersReady returns false.
        /// </summary>
        internal static System.Func<string> CountedJournal;

        // Memo keyed on the DOCUMENTS, not a clock: the verdict is only recomputed
        // when either document's text changed.
        private static string _raw;
        /// <summary>
        /// The last two texts seen and the verdict Judge gave for them.
        /// </summary>
        private static string _counted;
        private static bool _verdict;

        /// <summary>True only when the journals show that every quest the raw
        /// journal calls ready is still waiting for items.</summary>
        internal static bool LowersReady()
        {
            try
            {
                var raw = RawJournal;
                var counted = CountedJournal;
                // Unset taps return false without touching the memo.
                if (raw == null || counted == null) return false;

                string r = raw();
                string c = counted();
                // An empty text sets the verdict to false and drops the stored texts, so the next
                // non-empty pair is judged afresh.
                if (string.IsNullOrEmpty(r) || string.IsNullOrEmpty(c)) { Clear(); return false; }

                // Judge runs only when a text differs from the stored one; otherwise the memo
                // answers.
                if (!Same(r, _raw) || !Same(c, _counted)) _verdict = Judge(r, c);
                _raw = r;
                _counted = c;
                return _verdict;
            }
            catch (Exception) { return false; }
        }

        /// <summary>Forgets the memo (character switch / document cleared).</summary>
        internal static void Clear() { _raw = null; _counted = null; _verdict = false; }

        private static bool Same(string a, string b)
        {
            // Compares by reference first, then by length, then by ordinal content.
            return ReferenceEquals(a, b) || (a != null && b != null
                && a.Length == b.Length && string.Equals(a, b, StringComparison.Ordinal));
        }

        /// <summary>
        /// Pure core. True when both documents list the same quests, the raw one
        /// calls at least one of them ready, and every such quest is, in the counted
        /// document, still "active" with an unfinished collect objective that names
        /// an item. Any quest the counted document calls ready, any objective
        /// without a kind, or any unfinished talk objective keeps the server's Ready.
        /// Fail-closed in every unreadable shape: false keeps the server's Ready.
        /// </summary>
        internal static bool Judge(string rawJson, string countedJson)
        {
            try
            {
                // Both documents must parse to objects holding an active array, and the two arrays
                // must be the same length; anything else returns false.
                if (string.IsNullOrEmpty(rawJson) || string.IsNullOrEmpty(countedJson)) return false;
                var raw = Newtonsoft.Json.Linq.JToken.Parse(rawJson) as Newtonsoft.Json.Linq.JObject;
                if (raw == null) return false;
                var counted = Newtonsoft.Json.Linq.JToken.Parse(countedJson) as Newtonsoft.Json.Linq.JObject;
                if (counted == null) return false;
                var rawA = raw["active"] as Newtonsoft.Json.Linq.JArray;
                if (rawA == null) return false;
                var cntA = counted["active"] as Newtonsoft.Json.Linq.JArray;
                if (cntA == null || rawA.Count != cntA.Count) return false;

                var ready = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                var every = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
                foreach (var qt in rawA)
                {
                    var o = qt as Newtonsoft.Json.Linq.JObject;
                    if (o == null) return false;
                    string id = Str(o, "id");
                    // An empty or repeated id in the raw list returns false.
                    if (id.Length == 0 || !every.Add(id)) return false;
                    if (Str(o, "state") == "ready") ready.Add(id);
                }
                // With no quest ready there is nothing to lower.
                if (ready.Count == 0) return false;

                int matched = 0;
                foreach (var qt in cntA)
                {
                    var o = qt as Newtonsoft.Json.Linq.JObject;
                    if (o == null) return false;
                    string id = Str(o, "id");
                    string state = Str(o, "state");
                    // Each counted quest must also appear in the raw list.
                    if (!every.Contains(id)) return false; // the two lists are not the same quests
                    // A retired quest is skipped along with its objectives. A raw-ready quest that
                    // is retired here is never matched, so the result becomes false.
                    if (state == "retired") continue;
                    // A quest the counted document calls ready, whether or not raw does, keeps the
                    // Ready.
                    if (state == "ready") return false;

                    var objs = o["objectives"] as Newtonsoft.Json.Linq.JArray;
                    if (objs == null) return false;
                    bool items = false;
                    foreach (var qo in objs)
                    {
                        var ro = qo as Newtonsoft.Json.Linq.JObject;
                        if (ro == null) return false;
                        string kind = Str(ro, "kind").ToLowerInvariant();
                        var dv = ro["done"] as Newtonsoft.Json.Linq.JValue;
                        // done counts only as a JSON true; a missing, null or string value counts
                        // as unfinished.
                        bool done = dv != null && dv.Type == Newtonsoft.Json.Linq.JTokenType.Boolean && (bool)dv;

                        if (kind.Length == 0) return false;
                        // An unfinished talk objective in any non-retired quest, ready or not,
                        // ends the walk with false.
                        if (kind == "talk" && !done) return false;
                        if (kind == "collect" && !done && Str(ro, "item").Length > 0) items = true;
                    }

                    if (ready.Contains(id))
                    {
                        // Example: raw active holds a (ready) and b (active). Counted holds a,
                        // active, with an unfinished collect naming item x, and b with only done
                        // objectives. ready is {a}, a sets items and makes matched 1, and b is not
                        // in ready, so the result is true and the Ready is lowered.
                        if (state != "active" || !items) return false;
                        matched++;
                    }
                }
                // True only when the number of matches equals the number of raw-ready quests.
                return matched == ready.Count;
            }
            catch (Exception) { return false; }
        }

        private static string Str(Newtonsoft.Json.Linq.JObject o, string key)
        {
            // A missing key or a non-string value reads as empty, which the rules above treat as
            // unreadable or not matching.
            var v = o[key] as Newtonsoft.Json.Linq.JValue;
            return v != null && v.Type == Newtonsoft.Json.Linq.JTokenType.String ? (string)v : "";
        }
    }
}
