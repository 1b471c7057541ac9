/*
 * Looks up player-facing messages by key and fills the numbered placeholders with the given words.
 * The lookup tries the dictionary for the current language set through SetCurrent, then the merged
 * English one, and finally falls back to the key itself. English is built once from QEnglish's
 * areas during static initialization, and _current starts as that same dictionary, so lookups work
 * before any language is set. FromWire goes the other way: it matches a server message against the
 * English texts of the qst_wire_ keys, pulls out the placeholder words, and reissues the message
 * through L in the current language. A postfix of the game's SetupLanguage adds every key to the
 * game's own texts, so the names the mod gives the game's objects read as words.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using HarmonyLib;

namespace QuestMod.Quests
{
    /// <summary>
    /// Player messages, kept apart from English hard-coded at the display. The English areas are merged into one
    /// dictionary, which is the fallback for a key the current language lacks.
    /// </summary>
    public static class QText
    {
        /// <summary>
        /// The server's words over the wire are the English ones, so a client in another language shows them in
        /// it: each wire message is matched against its English text, and a match is shown in the current language.
        /// Built once.
        /// </summary>
        private static List<(string Key, Regex Re)> _wire;
        private static Dictionary<string, string> MergeEnglish()
        {
            var merged = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (Dictionary<string, string> area in QEnglish.Areas)
            {
                foreach (KeyValuePair<string, string> pair in area)
                {
                    if (merged.ContainsKey(pair.Key)) { Plugin.Log?.LogWarning("Localization: the English key '" + pair.Key + "' is defined twice; the first one stands."); }
                    else { merged[pair.Key] = pair.Value; }
                }
            }
            return merged;
        }

        /// <summary>The English messages, in areas, merged in order.</summary>
        public static readonly Dictionary<string, string> English = MergeEnglish();

        /// <summary>
        /// This must stay below English, because static initializers run in text order; placed
        /// above it, this would be set to null.
        /// </summary>
        private static Dictionary<string, string> _current = English;
        public static string Language { get; private set; } = "English";

        internal static void SetCurrent(string language, Dictionary<string, string> words)
        {
            Language = language ?? "English";
            // A null dictionary falls back to English. A non-null one replaces it whole, and L
            // still reaches English for the keys it lacks.
            _current = words ?? English;
        }

        /// <summary>A message in the player's language, the words put in where $1, $2… stand.</summary>
        public static string L(string key, params object[] words)
        {
            if (key == null) { return string.Empty; }
            string text;
            // Lookup order is current language, then English, then the key itself, so a missing
            // message shows its key rather than nothing.
            if (!_current.TryGetValue(key, out text) && !English.TryGetValue(key, out text)) { text = key; }
            return Insert(text, words);
        }

        /// <summary>A message in English whatever the player's language.</summary>
        public static string En(string key, params object[] words)
        {
            string text;
            return Insert(English.TryGetValue(key, out text) ? text : key, words);
        }

        /// <summary>A count with its own phrasing, the number $1 always put first.</summary>
        public static string Count(string stem, int n, params object[] words)
        {
            var all = new object[(words != null ? words.Length : 0) + 1];
            all[0] = n;
            if (words != null) { Array.Copy(words, 0, all, 1, words.Length); }
            // An n of 1 picks the _one key, and every other value, 0 included, picks _many.
            // Count("x", 3, "wolf") looks up x_many with the words 3 and "wolf".
            return L(stem + (n == 1 ? "_one" : "_many"), all);
        }

        private static string Insert(string text, object[] words)
        {
            if (words == null) { return text; }
            // This goes from the last word down, so that with ten or more words $10 is filled
            // before $1 could claim its first two characters.
            for (int i = words.Length - 1; i >= 0; i--) { text = text.Replace("$" + (i + 1), Word(words[i])); }
            return text;
        }

        private static string Word(object w)
        {
            if (w == null) { return string.Empty; }
            var formattable = w as IFormattable;
            // The invariant culture keeps numbers the same in every language, so 2.5 stays "2.5".
            if (formattable != null) { return formattable.ToString(null, CultureInfo.InvariantCulture); }
            return w.ToString();
        }

        public static string FromWire(string text)
        {
            if (string.IsNullOrEmpty(text)) { return text; }
            try
            {
                if (_wire == null)
                {
                    var built = new List<(string Key, Regex Re)>();
                    foreach (KeyValuePair<string, string> pair in English)
                    {
                        if (!pair.Key.StartsWith("qst_wire_", StringComparison.Ordinal)) { continue; }
                        string pattern = "^" + Regex.Escape(pair.Value) + "$";
                        // Each escaped $1 to $9 becomes a lazy named group, and the ^ and $
                        // anchors make the whole message have to fit the template.
                        for (int i = 1; i <= 9; i++) { pattern = pattern.Replace(Regex.Escape("$" + i), "(?<w" + i + ">.+?)"); }
                        built.Add((pair.Key, new Regex(pattern, RegexOptions.CultureInvariant)));
                    }
                    _wire = built;
                }

                foreach ((string key, Regex re) in _wire)
                {
                    Match m = re.Match(text);
                    if (!m.Success) { continue; }
                    var words = new List<object>();
                    // This takes groups from w1 on and stops at the first one that did not match.
                    for (int i = 1; i <= 9 && m.Groups["w" + i].Success; i++) { words.Add(m.Groups["w" + i].Value); }
                    return L(key, words.ToArray());
                }
            }
            catch (Exception e) { Plugin.Log?.LogWarning("Localization: A message from the server was shown as sent: " + e.Message); }
            // Any failure, in building or in matching, leaves the message as the server sent it.
            // If building failed, _wire stays null and the next call tries to build again.
            return text;
        }

        /// <summary>The names the mod hands the game ($qst_board_name, $qst_tr_map_0…) read as words: each time the game sets its texts up, the mod's are added.</summary>
        [HarmonyPatch(typeof(Localization), "SetupLanguage")]
        internal static class SetupLanguagePatch
        {
            [HarmonyPostfix]
            private static void Postfix(Localization __instance)
            {
                foreach (string key in English.Keys) { __instance.AddWord(key, L(key)); }
            }
        }
    }
}
