/*
 * Turns JSON scalars into text and parses that text as flags, whole numbers, finite numbers and
 * durations, all in invariant culture, so a value written as a string or as a JSON number reads
 * the same. It also checks identifiers and measures case-insensitive edit distance between names,
 * which the field map uses to suggest a misspelled field.
 */
using System;
using System.Globalization;
using Newtonsoft.Json.Linq;

namespace QuestMod.Quests.Engine
{
    // The conversions the compiler applies, kept in one place so every field reads the same way.
    internal static class JsonText
    {
        internal static bool IsNull(JToken node)
        {
            // Only a JSON null or undefined value counts; a C# null, a block or a list is not null
            // here.
            return node is JValue v && (v.Type == JTokenType.Null || v.Type == JTokenType.Undefined);
        }

        // The written form of a scalar: numbers never lose their invariant-culture shape, booleans read true/false.
        internal static string Of(JToken node)
        {
            // Blocks and lists have no written form and give null, which the Take methods treat as
            // a type error; a value holding nothing gives the empty string.
            var v = node as JValue;
            if (v == null) return null;
            if (v.Value == null) return "";
            if (v.Value is bool b) return b ? "true" : "false";
            // The round-trip format keeps every digit, so 0.1 stays "0.1" and 3.0 becomes "3",
            // which TryInt then accepts.
            if (v.Value is double d) return d.ToString("R", CultureInfo.InvariantCulture);
            return Convert.ToString(v.Value, CultureInfo.InvariantCulture);
        }

        internal static bool TryBool(string text, out bool value)
        {
            // Four spellings are accepted each way, ignoring case and surrounding spaces; anything
            // else, null included, fails with value false.
            switch ((text ?? "").Trim().ToLowerInvariant())
            {
                case "true": case "yes": case "on": case "1": value = true; return true;
                case "false": case "no": case "off": case "0": value = false; return true;
                default: value = false; return false;
            }
        }

        internal static bool TryInt(string text, out int value)
        {
            return int.TryParse((text ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
        }

        internal static bool TryDouble(string text, out double value)
        {
            // NaN and infinity parse as text but are refused, so every accepted value is finite.
            return double.TryParse((text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                && !double.IsNaN(value) && !double.IsInfinity(value);
        }

        // Durations are authored as numbers plus a letter: 1d, 6h, 45m, 30s, and tiny compounds like 1d12h.
        internal static bool TryDuration(string text, out int seconds)
        {
            seconds = 0;
            if (string.IsNullOrWhiteSpace(text)) return false;
            // Spaces are dropped, so "1d 12h" reads like "1d12h".
            string s = text.Trim().ToLowerInvariant().Replace(" ", "");
            double total = 0;
            int i = 0;
            bool any = false;
            while (i < s.Length)
            {
                int start = i;
                while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                // Each part must start with a digit or point, so a leading sign or a unit with no
                // number fails, and negative durations cannot be written.
                if (i == start) return false;
                double number;
                if (!double.TryParse(s.Substring(start, i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return false;
                // A lone number without a unit means seconds.
                double unit = 1;
                // Only a sole part may omit its unit: "90" is 90 seconds, but "1m30" fails because
                // its unitless part follows another.
                if (i < s.Length)
                {
                    char unitChar = s[i];
                    if (unitChar == 's') unit = 1;
                    else if (unitChar == 'm') unit = 60;
                    else if (unitChar == 'h') unit = 3600;
                    else if (unitChar == 'd') unit = 86400;
                    else return false;
                    i++;
                }
                else if (any) return false;
                // Example: "1d12h" adds 1 × 86400 and 12 × 3600 for 129600; "1.5h" gives 5400.
                total += number * unit;
                any = true;
            }
            if (!any || total < 0 || total > int.MaxValue) return false;
            // Fractions are rounded, so "0.4s" gives 0; totals beyond the int range were refused
            // just above.
            seconds = (int)Math.Round(total);
            return true;
        }

        internal static bool IsValidId(string id)
        {
            // An id is 1 to 80 characters of lowercase ASCII letters, digits, underscore, point or
            // hyphen; uppercase is refused, not folded.
            if (string.IsNullOrEmpty(id) || id.Length > 80) return false;
            foreach (char c in id)
                if (!(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9') && c != '_' && c != '.' && c != '-') return false;
            return true;
        }

        /// <summary>
        /// Case-insensitive Levenshtein distance kept in two rolling rows: "nmae" against "name"
        /// costs 2, since a swap counts as two substitutions.
        /// </summary>
        internal static int Distance(string a, string b)
        {
            a = a ?? ""; b = b ?? "";
            var prev = new int[b.Length + 1];
            var cur = new int[b.Length + 1];
            for (int j = 0; j <= b.Length; j++) prev[j] = j;
            for (int i = 1; i <= a.Length; i++)
            {
                cur[0] = i;
                for (int j = 1; j <= b.Length; j++)
                {
                    int cost = char.ToLowerInvariant(a[i - 1]) == char.ToLowerInvariant(b[j - 1]) ? 0 : 1;
                    cur[j] = Math.Min(Math.Min(cur[j - 1] + 1, prev[j] + 1), prev[j - 1] + cost);
                }
                // After the swap prev holds the row just filled, which is why the result is read
                // from prev; with an empty a it is still the first row, giving b's length.
                var t = prev; prev = cur; cur = t;
            }
            return prev[b.Length];
        }
    }
}
