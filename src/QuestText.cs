/*
 * Words quest data for display through the shared text table. Say picks the English or localized
 * string for a key, and the public helpers build durations, rewards, objective counts and credit
 * lines from the model objects. Reward calls itself through Join for the options of random and
 * choose rewards.
 */
using System;
using System.Collections.Generic;

namespace QuestMod.Quests
{
    // Text-making shared by everything that shows a quest or a reward, so the
    // same reward is worded the same way everywhere. EnglishOnly picks the
    // English text over the localized one.
    internal static class QuestText
    {
        internal static bool EnglishOnly;

        internal static string Say(string key, params object[] words)
            => EnglishOnly ? QText.En(key, words) : QText.L(key, words);

        public static string Duration(int seconds)
        {
            // A negative value reads as 0 seconds.
            if (seconds < 0) seconds = 0;

            // For example, 3600 gives hours only, 3660 gives 1 hour and 1 minute, and 900 gives 15
            // minutes, since seconds are dropped from 600 up; 125 gives 2 minutes 5 seconds, and
            // 45 gives seconds alone.
            if (seconds >= 3600)
            {
                int hours = seconds / 3600;
                int mins = (seconds % 3600) / 60;
                return mins == 0 ? Say("qst_dur_h", hours) : Say("qst_dur_h_min", hours, mins);
            }

            if (seconds >= 600) return Say("qst_dur_min", seconds / 60);

            if (seconds >= 60)
            {
                int secs = seconds % 60;
                int mins = seconds / 60;
                return secs == 0 ? Say("qst_dur_min", mins) : Say("qst_dur_min_s", mins, secs);
            }

            return Say("qst_dur_s", seconds);
        }

        public static string Reward(QuestReward r)
        {
            if (r == null) return "";

            string body;
            switch (r.Kind)
            {
                case "item":
                {
                    // The label wins over the prefab name; with neither, the item is worded
                    // without a count.
                    string name = r.Label.Length > 0 ? r.Label : r.Prefab;
                    body = name.Length == 0 ? Say("qst_reward_an_item") : Say("qst_reward_item", r.Count, name);
                    break;
                }
                case "skill_xp":
                {
                    string name = r.Label.Length > 0 ? r.Label : r.Skill;
                    body = name.Length == 0 ? Say("qst_reward_xp") : Say("qst_reward_skill_xp", name);
                    break;
                }
                case "flag":
                    // Kind is never empty after parsing, so a flag, key or boost without a label
                    // shows its kind as its text.
                    body = r.Label.Length > 0 ? r.Label : r.Kind;
                    break;
                case "key":
                    body = r.Label.Length > 0 ? r.Label : r.Kind;
                    break;
                case "boost":
                    body = r.Label.Length > 0 ? r.Label : r.Kind;
                    break;
                case "random":
                    // Each option is worded through Reward, including its own chance, and the
                    // pieces are joined with " / ".
                    body = r.Options.Count == 0 ? Say("qst_reward_surprise") : Say("qst_reward_random", Join(r.Options, " / "));
                    break;
                case "choose":
                    body = r.Options.Count == 0 ? Say("qst_reward_choice") : Say("qst_reward_choose", Join(r.Options, " / "));
                    break;
                default:
                    body = Say("qst_reward_something");
                    break;
            }

            // A chance below 100 wraps the whole text, so a chance of 25 gives the chance wording
            // with the body and 25.
            return r.Chance >= 100 ? body : Say("qst_reward_chance", body, r.Chance);
        }

        private static string Join(List<QuestReward> list, string separator)
        {
            List<string> parts = new List<string>(list.Count);
            foreach (QuestReward r in list) parts.Add(Reward(r));
            return string.Join(separator, parts);
        }

        // The rewards comma-joined on one line; with skipChoose, a `choose`
        // reward is left out.
        public static string RewardsLine(List<QuestReward> rewards, bool skipChoose)
        {
            List<string> kept = new List<string>();
            foreach (QuestReward r in rewards)
            {
                // Only top-level choose rewards are left out; one nested in a random reward's
                // options is still worded.
                if (skipChoose && r.IsChoose) continue;
                string text = Reward(r);
                // An empty piece is left out, so no stray commas appear.
                if (text.Length > 0) kept.Add(text);
            }
            return kept.Count == 0 ? "" : string.Join(", ", kept);
        }

        /// <summary>
        /// A raw counter shows only Have, such as "7"; otherwise it shows Have and Need, such as
        /// "3/5", in invariant digits.
        /// </summary>
        public static string Count(QuestObjective o)
            => o.IsRawCounter
                ? o.Have.ToString(System.Globalization.CultureInfo.InvariantCulture)
                : o.Have.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    + "/" + o.Need.ToString(System.Globalization.CultureInfo.InvariantCulture);

        public static string ObjectiveLine(QuestObjective o)
        {
            string label = o.Label.Length > 0 ? o.Label : o.Id;
            // The label falls back to the id; with both empty the line is the count alone,
            // otherwise it is the label, two spaces, then the count.
            return label.Length == 0 ? Count(o) : label + "  " + Count(o);
        }

        public static string Plain(string s)
            => string.IsNullOrEmpty(s) ? "" : s.Replace("<", "").Replace(">", "");

        public static string Credit(string credit)
            => string.IsNullOrEmpty(credit) ? "" : Say("qst_credit", credit);
    }
}
