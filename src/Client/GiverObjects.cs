/*
 * Two Harmony patches put the client's giver marks to use for the local player. Both resolve the
 * object under aim to a marked giver id through its ZNetView's ZDO and GiverClient.IdOfZdo. The
 * Hud.UpdateCrosshair postfix appends a use-key line built from QuestingQuestAPI. The
 * Player.Interact prefix passes plain use presses at a marked giver to QuestingQuestAPI.Talk, and
 * skips the game's own handling only when that returns true. Both catch every exception and share
 * one flag, so at most one warning is logged between them.
 */
using HarmonyLib;
using UnityEngine;

namespace QuestMod.Quests.Client
{
    /// <summary>
    /// A marked giver under the crosshair: the hover text gets a line naming what
    /// the use key does there, and the use key talks to the giver.
    ///
    /// Never decides: the use hook asks `QuestingQuestAPI.Talk`, and whenever that
    /// does not answer, the game handles the key as usual.
    /// </summary>
    internal static class GiverObjects
    {
        /// <summary>
        /// Shared by both patches: once either one has logged a failure, no later failure from
        /// either is logged.
        /// </summary>
        private static bool _warned;

        /// <summary>The marked giver id of the object, if any. Null when nothing is
        /// aimed at or nothing is marked.</summary>
        private static string GiverOf(GameObject go)
        {
            // With no marks at all, the component lookup is skipped.
            if (go == null || GiverClient.Count == 0) return null;
            // Searches upward from the aimed object, so a child object still finds the ZNetView on
            // a parent.
            var nv = go.GetComponentInParent<ZNetView>();
            var zdo = nv != null && nv.IsValid() ? nv.GetZDO() : null;
            return zdo == null ? null : GiverClient.IdOfZdo(zdo.m_uid.UserID, zdo.m_uid.ID);
        }

        /// <summary>
        /// Appends the verb line to the game's own hover text. Null when the giver
        /// has no action here -- nothing is drawn, and vanilla's line stands as it
        /// is. `localize` is injectable so the composition is testable without the
        /// game's localization table.
        /// </summary>
        internal static string Compose(string existing, string giver, System.Func<string, string> localize)
        {
            // Example: existing text "Trader", verb "Talk" and no help line give "Trader", a
            // newline, then the key line ending in "Talk". An empty existing text gives the added
            // line alone.
            if (giver == null) return null;
            string verb = QuestingQuestAPI.UseVerb(giver);
            // A null verb adds nothing, and the caller keeps the game's text.
            if (verb == null) return null;
            string line = "[<color=yellow><b>$KEY_Use</b></color>] " + verb;
            string help = QuestingQuestAPI.HoverLine(giver);
            if (!string.IsNullOrEmpty(help)) line += "\n" + help;
            // Only the added line goes through localize; the existing text is kept as given.
            line = localize != null ? localize(line) : line;
            return (string.IsNullOrEmpty(existing) ? "" : existing + "\n") + line;
        }

        /// <summary>
        /// A marked giver's use key: talks when `QuestingQuestAPI.Talk` answers,
        /// and lets every other use through -- including when this guard fails.
        /// </summary>
        [HarmonyPatch(typeof(Player), "Interact")]
        internal static class InteractPatch
        {
            /// <summary>Prefix return: TRUE = let the game handle the use; FALSE = ours.</summary>
            [HarmonyPrefix]
            private static bool Prefix(Player __instance, GameObject go, bool hold, bool alt)
            {
                // Any exception in the guard falls through to return true, so the game handles the
                // key.
                try
                {
                    // A held or alt use is another key's business, and a player
                    // mid-swing is not asking a quest question.
                    if (hold || alt || __instance == null || __instance != Player.m_localPlayer ||
                        __instance.InAttack() || __instance.InDodge()) return true;

                    string giver = GiverOf(go);
                    // Returning false from a Harmony prefix skips Player.Interact, so the press is
                    // consumed only when Talk reports that it handled it.
                    if (giver != null && QuestingQuestAPI.Talk(giver)) return false;
                }
                catch (System.Exception ex) // a broken guard must never block the game
                {
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log?.LogWarning("quests: a marked object's use key failed (non-fatal, logged once). Reason: " + ex.Message);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// The hover line. Runs AFTER `Hud.UpdateCrosshair`, so the appended wording
        /// follows the game's own hover text, and turns the crosshair yellow when a
        /// line was added. Leaves everything untouched when there is no hover label,
        /// nothing is marked, or the text viewer is up.
        /// </summary>
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        internal static class HoverPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Hud __instance, Player player)
            {
                try
                {
                    // Cheap checks come first. While the text viewer is up, the hover text stays
                    // as the game set it.
                    if (GiverClient.Count == 0 || player == null || __instance == null ||
                        __instance.m_hoverName == null || TextViewerUp()) return;
                    string giver = GiverOf(player.GetHoverObject());
                    // Composed from the text the game's own UpdateCrosshair has just set in this
                    // call.
                    string refined = Compose(__instance.m_hoverName.text, giver,
                        s => Localization.instance.Localize(s));
                    if (refined == null) return;
                    __instance.m_hoverName.text = refined;
                    // The crosshair turns yellow only when a line was added.
                    __instance.m_crosshair.color = Color.yellow;
                }
                catch (System.Exception ex) // a broken hover line must never break the game's
                {
                    if (!_warned)
                    {
                        _warned = true;
                        Plugin.Log?.LogWarning("quests: a marked object's hover line failed (non-fatal, logged once). Reason: " + ex.Message);
                    }
                }
            }

            /// <summary>The reading window owns the screen while it is up.</summary>
            private static bool TextViewerUp()
            {
                return TextViewer.instance != null && TextViewer.instance.IsVisible();
            }
        }
    }
}
