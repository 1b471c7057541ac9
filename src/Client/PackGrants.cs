/*
 * Builds the key that records one grant for one character in one world, and runs a grant's apply
 * callback at most once per key through a ClientLedger. The ledger is checked first, and only a
 * call that returns true is marked as applied, so a false result or a thrown exception leaves the
 * key free for a later retry.
 */
using System;
using QuestMod.Quests.Engine;

namespace QuestMod.Quests.Client
{
    /// <summary>What Once did with a grant: applied it now, found it applied before, or could not apply it now.</summary>
    internal enum GrantResult { Applied, Repeat, NotNow }

    internal static class PackGrants
    {
        /// <summary>
        /// The key under which PlayerPack stores the serialized ledger in the character's custom
        /// data.
        /// </summary>
        internal const string DataKey = "questmod.grants.applied";

        /// <summary>The id that remembers one grant of one character in one world: the world's uid is
        ///  added so the same character started over in a new world gets its rewards again. A grant
        ///  without an id gets no id: there is no way to remember it.</summary>
        internal static string ScopedId(long worldUid, string grantId)
        {
            if (string.IsNullOrEmpty(grantId)) return "";
            // For example, uid 255 and id "a,b" give "ff:a_b"; the hex digits are formatted with
            // the invariant culture.
            return worldUid.ToString("x", System.Globalization.CultureInfo.InvariantCulture) + ":" +
                   grantId.Replace(',', '_');
        }

        /// <summary>The global rule, decided without the game: a grant that was never there is applied
        ///  once and remembered; a grant that is remembered already applies nothing; a grant that is
        ///  denied, or that crashes, is not remembered, so it is retried the next time.</summary>
        internal static GrantResult Once(ClientLedger ledger, string scopedId, Func<bool> apply)
        {
            // A null ledger or an empty key reports NotNow without calling apply.
            if (ledger == null || string.IsNullOrEmpty(scopedId)) return GrantResult.NotNow;
            if (ledger.Has(scopedId)) return GrantResult.Repeat;
            bool applied;
            try
            {
                applied = apply();
            }
            catch (Exception)
            {
                applied = false;
            }
            if (!applied) return GrantResult.NotNow;
            ledger.MarkApplied(scopedId);
            return GrantResult.Applied;
        }
    }
}
