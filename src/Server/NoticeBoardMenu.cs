/*
 * Keeps the notice board in or out of the hammer's build menu according to the server's admin
 * answer held in ServerSaysAdmin. Apply edits the hammer's live piece table through
 * NoticeBoardRules.MenuFor and sets the board piece's m_enabled flag. When either of those
 * changed, it refreshes the local player's recipe and piece lists. The Harmony postfix runs Apply
 * after each ObjectDB.CopyOtherDB, and Forget clears the answer so the board drops out until the
 * server answers again.
 */
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace QuestMod.Quests.Server
{
    /// <summary>
    /// Shows the notice board in the hammer's build menu only to a player the server says is an admin.
    /// The switch is flipped after ObjectDB.CopyOtherDB (the patch below), when the game has built the
    /// piece tables, and again whenever the server's answer changes.
    /// </summary>
    internal static class NoticeBoardMenu
    {
        /// <summary>What the server said about this player; null while it is not known.</summary>
        internal static bool? ServerSaysAdmin { get; set; }

        /// <summary>
        /// The hammer's own piece table, not a copy of it. Null while ObjectDB holds no hammer
        /// (main menu).
        /// </summary>
        internal static PieceTable HammerTable()
        {
            // ObjectDB.instance is null before the game has loaded its item database, so the
            // lookup is guarded instead of throwing.
            GameObject hammer = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
            if (hammer == null) return null;
            var item = hammer.GetComponent<ItemDrop>();
            // Any missing link in ItemDrop.m_itemData.m_shared yields null, which makes Apply
            // return without touching anything.
            return item != null ? item.m_itemData?.m_shared?.m_buildPieces : null;
        }

        /// <summary>Flip the switch and, if that changed the menu, refresh the local player's lists.
        /// Called by the patch below on the game's CopyOtherDB and whenever the server's answer changes.</summary>
        internal static void Apply()
        {
            try
            {
                GameObject board = NoticeBoardPrefab.Prefab;
                PieceTable table = HammerTable();
                // With no prefab or no table there is nothing to toggle yet; Apply runs again on
                // the next CopyOtherDB.
                if (board == null || table == null) return;

                Piece piece = board.GetComponent<Piece>();
                // An unknown answer (null) counts as not admin, so the board stays hidden until
                // the server confirms.
                bool show = ServerSaysAdmin.GetValueOrDefault();

                // The table is what the hammer reads when it opens; the piece's m_enabled is what an
                // open menu reads. A change to either one refreshes the player's lists.
                bool table_said = NoticeBoardRules.MenuFor(table.m_pieces, board, ServerSaysAdmin);
                // Computed before the assignment below, so it records whether m_enabled really
                // changed.
                bool enable_said = piece != null && piece.m_enabled != show;
                if (piece != null) piece.m_enabled = show;
                // When neither the table nor the flag moved, the player's lists are left alone and
                // nothing is logged.
                if (!table_said && !enable_said) return;

                Player player = Player.m_localPlayer;
                if (player != null)
                {
                    player.UpdateKnownRecipesList();
                    player.UpdateAvailablePiecesList();
                }
                Plugin.Log?.LogInfo("notice board: " + (show ? "in" : "out of") + " the hammer's build menu (the server says this player is "
                    + (ServerSaysAdmin == null ? "not known yet" : (show ? "an admin" : "not an admin")) + ").");
            }
            catch (System.Exception err)
            {
                // Any failure is reduced to a warning, so it does not propagate through the
                // postfix into the game's CopyOtherDB call.
                Plugin.Log?.LogWarning("notice board: the build menu could not be updated (non-fatal). Reason: " + err.Message);
            }
        }

        internal static void Forget()
        {
            // Resetting to null before Apply takes the board out of the table and disables the
            // piece, the same as for a non-admin.
            ServerSaysAdmin = null;
            Apply();
        }

        /// <summary>
        /// ObjectDB.CopyOtherDB is the game's own step that builds the recipe and piece lists, so the
        /// switch is flipped again after it.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        internal static class CopyPatch
        {
            [HarmonyPostfix]
            static void Postfix() { NoticeBoardMenu.Apply(); }
        }
    }
}
