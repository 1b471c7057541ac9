/*
 * Wraps one JSON object so the compiler can read fields by name, converting each to text, number,
 * flag, duration or word list through JsonText and reporting wrong types or out-of-range values to
 * the shared context. Every lookup records the key as asked, and a lookup that finds the field
 * records it as used. Finish, called after all reads, reports each field never used and suggests
 * the nearest asked name. A map may borrow listed keys from a fallback map, which then records the
 * use on itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    // A block of named fields that remembers which ones the compiler has looked at, so anything unread can be reported.
    internal sealed class JsonMap
    {
        /// <summary>
        /// Own fields by exact, case-sensitive name; _order keeps file order so reports follow the
        /// file.
        /// </summary>
        private readonly Dictionary<string, JProperty> _entries = new Dictionary<string, JProperty>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();
        /// <summary>
        /// _asked holds every name looked up, found or not, and is the pool of suggestions; _used
        /// holds only names found on this block.
        /// </summary>
        private readonly HashSet<string> _asked = new HashSet<string>(StringComparer.Ordinal);
        private readonly HashSet<string> _used = new HashSet<string>(StringComparer.Ordinal);
        private readonly JsonContext _ctx;
        /// <summary>
        /// Consulted only for names in _fallbackKeys and only when this block lacks the field.
        /// </summary>
        private JsonMap _fallback;
        private HashSet<string> _fallbackKeys;
        internal readonly JObject Node;

        private JsonMap(JObject node, JsonContext ctx)
        {
            Node = node; _ctx = ctx;
            foreach (var prop in node.Properties())
            {
                _entries[prop.Name] = prop;
                _order.Add(prop.Name);
            }
        }

        internal static JsonMap Of(JToken node, JsonContext ctx, string what)
        {
            var obj = node as JObject;
            if (obj == null)
            {
                // An explicit JSON null quietly means no block; any other non-object, including a
                // missing token, is reported.
                if (node == null || !JsonText.IsNull(node))
                    ctx.Error(node, what + " must be a block of named fields, not " + Describe(node));
                return null;
            }
            return new JsonMap(obj, ctx);
        }

        internal static string Describe(JToken node)
        {
            if (node is JObject) return "a block";
            if (node is JArray) return "a list";
            if (node is JValue v) return JsonText.IsNull(node) ? "nothing" : "the text '" + Clip(JsonText.Of(node)) + "'";
            return "something else";
        }

        private static string Clip(string text)
        {
            text = text ?? "";
            // Long text is cut to 37 characters plus "...", so quoted values stay at most 40
            // characters.
            return text.Length <= 40 ? text : text.Substring(0, 37) + "...";
        }

        internal IReadOnlyList<string> Keys { get { return _order; } }
        internal int Count { get { return _order.Count; } }
        internal JsonContext Context { get { return _ctx; } }

        internal void SetFallback(JsonMap fallback, HashSet<string> keys)
        {
            _fallback = fallback;
            _fallbackKeys = keys;
        }

        /// <summary>
        /// Marking used happens before any type check, so a field with a bad value is reported once
        /// for its value and not again by Finish.
        /// </summary>
        private bool TryGet(string key, out JProperty p)
        {
            _asked.Add(key);
            if (_entries.TryGetValue(key, out p)) { _used.Add(key); return true; }
            // An own field wins even when its value is null, so writing null here hides the
            // fallback's value; a field found through the fallback is marked used on the fallback,
            // not on this block.
            return _fallback != null && _fallbackKeys != null && _fallbackKeys.Contains(key) && _fallback.TryGet(key, out p);
        }

        /// <summary>
        /// Has and HasOwn only record the name as asked; a field checked this way and never taken
        /// is still reported by Finish unless MarkUsed is called.
        /// </summary>
        internal bool Has(string key)
        {
            _asked.Add(key);
            if (_entries.ContainsKey(key)) return true;
            return _fallback != null && _fallbackKeys != null && _fallbackKeys.Contains(key) && _fallback.Has(key);
        }

        internal bool HasOwn(string key)
        {
            _asked.Add(key);
            return _entries.ContainsKey(key);
        }

        internal JToken Take(string key)
        {
            JProperty p;
            // Absent and explicit null both give null; TakePresent tells them apart.
            return TryGet(key, out p) && !JsonText.IsNull(p.Value) ? p.Value : null;
        }

        // The field's value as written, null included, whenever the field is present.
        internal bool TakePresent(string key, out JToken value)
        {
            JProperty p;
            if (!TryGet(key, out p)) { value = null; return false; }
            value = p.Value;
            return true;
        }

        /// <summary>
        /// Returns the whole property, not its value, so errors can point at the field name; only
        /// own fields are searched and the name is not recorded as asked.
        /// </summary>
        internal JToken KeyNode(string key)
        {
            JProperty p;
            return _entries.TryGetValue(key, out p) ? (JToken)p : null;
        }

        /// <summary>
        /// Lets a caller that reads a field some other way keep Finish from reporting it; names not
        /// on this block are only recorded as asked.
        /// </summary>
        internal void MarkUsed(string key)
        {
            _asked.Add(key);
            if (_entries.ContainsKey(key)) _used.Add(key);
        }

        internal string TakeString(string key)
        {
            JToken t = Take(key);
            if (t == null) return null;
            // Any scalar is accepted and rendered by JsonText.Of, so 5 and true come back as "5"
            // and "true"; blocks and lists are errors.
            if (!(t is JValue)) { _ctx.Error(t, "'" + key + "' must be text, not " + Describe(t)); return null; }
            return JsonText.Of(t);
        }

        internal int? TakeInt(string key, int min = int.MinValue, int max = int.MaxValue)
        {
            JToken t = Take(key);
            if (t == null) return null;
            string s = JsonText.Of(t);
            int value;
            // Numbers written as text parse too, so 12 and "12" both give 12 and 3.0 gives 3, but
            // 3.5 fails; bounds are inclusive, and every failure reports and returns null, so the
            // caller sees the field as unset.
            if (s == null || !JsonText.TryInt(s, out value)) { _ctx.Error(t, "'" + key + "' must be a whole number, not " + Describe(t)); return null; }
            if (value < min || value > max) { _ctx.Error(t, string.Format("'{0}' must be between {1} and {2}, not {3}", key, min, max, value)); return null; }
            return value;
        }

        internal double? TakeDouble(string key, double min = double.MinValue, double max = double.MaxValue)
        {
            JToken t = Take(key);
            if (t == null) return null;
            string s = JsonText.Of(t);
            double value;
            if (s == null || !JsonText.TryDouble(s, out value)) { _ctx.Error(t, "'" + key + "' must be a number, not " + Describe(t)); return null; }
            if (value < min || value > max) { _ctx.Error(t, "'" + key + "' must be between " + min.ToString(CultureInfo.InvariantCulture) + " and " + max.ToString(CultureInfo.InvariantCulture) + ", not " + value.ToString(CultureInfo.InvariantCulture)); return null; }
            return value;
        }

        internal bool? TakeBool(string key)
        {
            JToken t = Take(key);
            if (t == null) return null;
            string s = JsonText.Of(t);
            bool value;
            // Text such as "yes" or "off" is accepted as well as JSON true and false.
            if (s == null || !JsonText.TryBool(s, out value)) { _ctx.Error(t, "'" + key + "' must be true or false, not " + Describe(t)); return null; }
            return value;
        }

        internal int? TakeDuration(string key)
        {
            JToken t = Take(key);
            if (t == null) return null;
            string s = JsonText.Of(t);
            int value;
            // A bare JSON number such as 90 reads as 90 seconds, since a lone number carries no
            // unit.
            if (s == null || !JsonText.TryDuration(s, out value)) { _ctx.Error(t, "'" + key + "' must be a duration such as 30s, 5m, 2h or 1d, not " + Describe(t)); return null; }
            return value;
        }

        // A list of words, where a single word stands in for a list of one.
        internal List<string> TakeStringList(string key)
        {
            JToken t = Take(key);
            if (t == null) return null;
            return ReadStringList(t, key, _ctx);
        }

        internal static List<string> ReadStringList(JToken n, string what, JsonContext ctx)
        {
            var result = new List<string>();
            if (n is JValue)
            {
                // A single scalar becomes a one-item list and JSON null an empty one.
                if (!JsonText.IsNull(n)) result.Add(JsonText.Of(n));
                return result;
            }
            var arr = n as JArray;
            if (arr != null)
            {
                // Non-scalar items are reported and skipped while the rest are kept, so ["a", {},
                // "b"] yields a and b plus one error.
                foreach (JToken item in arr)
                    if (!(item is JValue)) ctx.Error(item, "'" + what + "' lists words, not " + Describe(item));
                    else result.Add(JsonText.Of(item));
                return result;
            }
            // A block reports an error yet still returns an empty list, not null.
            ctx.Error(n, "'" + what + "' must be a word or a list of words, not " + Describe(n));
            return result;
        }

        // Any field nothing above asked for is almost always a misspelling, so it is reported together with the closest field name.
        internal void Finish(string context)
        {
            foreach (string key in _order)
            {
                if (_used.Contains(key)) continue;
                var node = _entries[key];
                string nearest = null;
                // Only names within edit distance 2 are offered; best tightens as closer names are
                // found, so the first name seen at the smallest distance wins.
                int best = 3;
                foreach (string asked in _asked)
                {
                    int d = JsonText.Distance(key, asked);
                    if (d < best) { best = d; nearest = asked; }
                }
                _ctx.Error(node, "'" + key + "' is not a field of " + context + (nearest != null ? " (did you mean '" + nearest + "'?)" : ""));
            }
        }

        // Which of these keys appear on the block, without treating them as used.
        internal List<string> PresentOf(IEnumerable<string> keys)
        {
            // Each name is recorded as asked, so it can still serve as a suggestion, but the
            // fallback is ignored and no field is marked used, so Finish reports it unless it is
            // taken.
            var result = new List<string>();
            foreach (string key in keys)
            {
                _asked.Add(key);
                if (_entries.ContainsKey(key)) result.Add(key);
            }
            return result;
        }
    }
}
