/*
 * Enforces the server's rules on quests that other mods supply. OutsideLimits holds the on/off
 * switch, the coin ceiling and the excluded owners, and ParseOwners turns a comma list into a
 * case-insensitive set. OutsideRules.Apply walks a loaded Catalog in two passes: first the givers,
 * to find owners whose giver ids miss their prefix, then every quest. It tells registered quests
 * from file quests by the "outside:" source name and adds an error to the catalog's diagnostics
 * for each breach. CheckReward and CheckActions handle the per-reward and per-action checks.
 */
using System;
using System.Collections.Generic;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// The server's limits on quests other mods register: on/off, the coin ceiling per quest, and the
    /// owners left out.
    /// </summary>
    internal sealed class OutsideLimits
    {
        internal const int DefaultCoinCeiling = 1000;

        /// <summary>A comma-separated list of owner names, compared without case. Empty entries and
        /// surrounding spaces dropped.</summary>
        internal static HashSet<string> ParseOwners(string text)
        {
            var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Null, empty or all-space text gives an empty set, so no owner is left out.
            if (string.IsNullOrWhiteSpace(text)) return set;
            // For example, " a, ,B ,A" gives {a, B}: the blank entry is skipped, and "A" is a
            // case-insensitive duplicate of "a".
            foreach (string raw in text.Split(','))
            {
                string name = raw.Trim();
                if (name.Length > 0) set.Add(name);
            }
            return set;
        }

        internal bool Enabled = true;
        internal int CoinCeiling = DefaultCoinCeiling;
        /// <summary>
        /// Compared without case, the same as the sets ParseOwners builds.
        /// </summary>
        internal HashSet<string> OffOwners = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks the quests a registered mod supplies before they are loaded.
    /// </summary>
    internal static class OutsideRules
    {
        /// <summary>Every registered quest must use its owner's id prefix, pay coins only (within the
        /// ceiling) and hold only messages and notices in its actions; a quest from a file may neither
        /// take an owner's prefix nor hold an outside objective. Findings are reported as errors.</summary>
        internal static void Apply(Catalog catalog, IDictionary<string, string> prefixes,
                                   OutsideLimits limits)
        {
            DiagnosticList diags = catalog.Diagnostics;
            // Only the ceiling is read from limits here, and null limits fall back to the default
            // of 1000 coins.
            int ceiling = limits != null ? limits.CoinCeiling : OutsideLimits.DefaultCoinCeiling;

            // Giver prefix mismatches are collected first and then reported on each of the owner's quests.
            var bad_giver = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (GiverDef g in catalog.Givers)
            {
                string owner = OwnerOf(g.Pos.File);
                string prefix;
                // Only the first mismatching giver of each owner is kept as the message.
                if (owner != null && prefixes.TryGetValue(owner, out prefix)
                    && !g.Id.StartsWith(prefix, StringComparison.Ordinal))
                    if (!bad_giver.ContainsKey(owner)) bad_giver[owner] =
                        "the document defines the giver '" + g.Id + "', whose id must start with the owner's prefix '" + prefix + "'";
            }

            foreach (QuestDef q in catalog.Quests)
            {
                string owner = OwnerOf(q.Pos.File);
                // A null owner means the source name does not start with "outside:", so the quest
                // is judged as a file quest.
                if (owner == null)
                {
                    // A quest from a file may not take an owner's prefix.
                    foreach (KeyValuePair<string, string> claimed in prefixes)
                        if (q.Id.StartsWith(claimed.Value, StringComparison.Ordinal))
                            diags.Error(q.Pos, q.Id,
                                "the id starts with '" + claimed.Value + "', which belongs to " + claimed.Key
                                + "'s quests: a quest from a file cannot take it");
                    foreach (ObjectiveDef o in q.Objectives)
                        if (o.Kind == ObjectiveKind.Outside)
                            diags.Error(o.Pos, q.Id, "the objective '" + o.Id
                                + "' is an outside objective, which only a quest another mod registers can hold: nothing in a file can count it");
                    continue;
                }
                q.OutsideOwner = owner;
                // Empty means absent: the quest is credited to whoever registered it.
                if (string.IsNullOrEmpty(q.Credit)) q.Credit = owner;
                string who = "(" + owner + ") ";

                string prefix;
                // An owner missing from prefixes gets an empty prefix, which skips the id check.
                if (!prefixes.TryGetValue(owner, out prefix)) prefix = "";
                if (prefix.Length > 0 && !q.Id.StartsWith(prefix, StringComparison.Ordinal))
                    diags.Error(q.Pos, q.Id, who + "the quest id must start with the owner's prefix '" + prefix + "'");

                string gg;
                if (bad_giver.TryGetValue(owner, out gg)) diags.Error(q.Pos, q.Id, who + gg);

                int coins = 0;
                // Coins from every reward, including every option of a choice, are summed before
                // the comparison; for example, 600 plus a OneOf of 300 or 200 totals 1100, which
                // is above the default 1000.
                foreach (RewardDef r in q.Rewards) CheckReward(q, r, who, diags, ref coins);
                if (coins > ceiling) diags.Error(q.Pos, q.Id, string.Format(
                    "{0}the quest pays {1} coins in all, above the ceiling of {2} that this server allows a registered quest",
                    who, coins, ceiling));

                // All five action lists are checked the same way, and each error names its list.
                CheckActions(q, q.OnAccept, "on_accept", who, diags);
                CheckActions(q, q.OnComplete, "on_complete", who, diags);
                CheckActions(q, q.OnAbandon, "on_abandon", who, diags);
                CheckActions(q, q.OnFail, "on_fail", who, diags);
                CheckActions(q, q.OnDeath, "on_death", who, diags);
            }
        }

        /// <summary>"outside:owner" -> "owner", null for any other source.</summary>
        internal static string OwnerOf(string sourceName)
        {
            // For example, "outside:myMod" gives "myMod", while a null source or a file name gives
            // null.
            if (sourceName == null || !sourceName.StartsWith(OutsideQuestRegistry.SourcePrefix, StringComparison.Ordinal)) return null;
            return sourceName.Substring(OutsideQuestRegistry.SourcePrefix.Length);
        }

        static void CheckReward(QuestDef q, RewardDef r, string who, DiagnosticList diags, ref int coins)
        {
            switch (r.Kind)
            {
                case RewardKind.Item:
                    // Only the exact, case-sensitive prefab name "Coins" counts. A negative count
                    // adds nothing, and the sum is clamped at int.MaxValue instead of wrapping.
                    if (r.Prefab == "Coins")
                        coins = (int)Math.Min(int.MaxValue, (long)coins + Math.Max(0, r.Count));
                    else diags.Error(r.Pos.IsKnown ? r.Pos : q.Pos, q.Id, who
                        + "a registered quest may pay coins only, not '" + r.Prefab
                        + "': its mod gives anything else itself when the quest is completed");
                    break;
                // Choice rewards are checked through each of their options, so one non-coin option
                // is enough for an error.
                case RewardKind.OneOf:
                case RewardKind.PickN:
                    foreach (RewardDef sub in r.Options) CheckReward(q, sub, who, diags, ref coins);
                    break;
                default:
                    // Any other reward kind is refused outright, reported at the reward's position
                    // when it is known and at the quest's otherwise.
                    diags.Error(r.Pos.IsKnown ? r.Pos : q.Pos, q.Id, who
                        + "a registered quest may pay coins only, not a " + r.Kind + " reward: its mod gives anything else itself when the quest is completed");
                    break;
            }
        }


        /// <summary>A registered quest's actions may be messages and notices only.</summary>
        static void CheckActions(QuestDef q, List<ActionDef> actions, string name, string who, DiagnosticList diags)
        {
            // Anything other than Message or Notice is an error, placed at the action's position
            // when it is known.
            foreach (ActionDef a in actions)
                if (a.Kind != ActionKind.Message && a.Kind != ActionKind.Notice)
                    diags.Error(a.Pos.IsKnown ? a.Pos : q.Pos, q.Id, who + "'" + name
                        + "' may hold messages and notices only in a registered quest, not '" + a.Kind + "'");
        }
    }
}
