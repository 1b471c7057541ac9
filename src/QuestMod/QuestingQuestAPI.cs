/*
 * Exposes the quest mod to other mods through one static class: reads of the journal, dialog and
 * giver marks, a claim on who draws the pinned-quest tracker, and registration of outside givers,
 * areas and quests, handed on to QuestWindows, QuestTrackerReadout, GiverHub, GiverClient and
 * GiverGame. Nearly every entry point wraps its work in Guard or a try/catch, so a failure returns
 * false, null, zero or MarkNone and is logged at most once through Fault. The pinned claim is
 * shared state. ClaimPinned and MeasurePinned keep it alive, and DropSilentClaim drops it once
 * both its seconds and frame limits run out, as does WorldEnded. Tick must be called repeatedly:
 * it compares stamps of the current answers with the last ones and raises Changed, MarksChanged
 * and DialogChanged only on a difference, while _raising stops a handler from re-entering it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using QuestMod;
using QuestMod.Quests;
using QuestMod.Quests.Client;
using QuestMod.Quests.Server;
using QuestMod.UI;

namespace QuestMod
{
    /// <summary>Public API for other mods. Optional — if this mod is not installed, nobody notices.
    ///
    /// The quest mod decides whether a quest is accepted, ready, in progress or done; a giver
    /// registered from outside only shows a mark and opens the dialog.
    ///
    /// Everything here is safe to call from outside: a read that cannot be answered gives the
    /// empty answer for that read instead of throwing.</summary>
    public static class QuestingQuestAPI
    {
        /// <summary>Goes up only when a name means something different.</summary>
        public const int ApiVersion = 1;

        /// <summary>The codes MarkFor returns.</summary>
        public const int MarkNone = 0;
        public const int MarkOffer = 1;
        public const int MarkReady = 2;
        public const int MarkInProgress = 3;

        /// <summary>The client's own view of the journal as JSON. Null where it cannot be read.</summary>
        public static string GetJournalJson()
        {
            // Guard returns null both on a headless process and when the read throws, so a caller
            // cannot tell those apart from an unreadable journal.
            return Guard(() => QuestWindows.JournalTextForApi);
        }

        /// <summary>The player's own open quest dialog as JSON. Null where no dialog is open.</summary>
        public static string GetDialogJson()
        {
            return Guard(() => QuestWindows.DialogTextForApi);
        }
        /// <summary>Capabilities, so a mod built against a name a given Quest Mod does not have
        /// degrades instead of throwing. Never throws itself.</summary>
        public static bool Has(string feature)
        {
            // A fixed list of seven names; any other string, including null, gives false, since ==
            // on strings does not throw on null.
            return feature == "journal" || feature == "pinned" || feature == "givers"
                || feature == "marks" || feature == "quests" || feature == "outside-tasks"
                || feature == "areas";
        }

        /// <summary>True where the journal can be opened and read.</summary>
        public static bool Ready { get { return Guard(() => QuestWindows.JournalReadyForApi); } }

        /// <summary>Whether the quest mod's answers changed since the last one you read. Raised from
        /// the tick only when something changed; a subscriber that throws is logged once and the
        /// other subscribers still run. The dialog has its own event, DialogChanged.</summary>
        public static event Action Changed;

        /// <summary>The quest dialog changed — opened, closed, moved to a different NPC, or its
        /// content changed. Carries the NPC key the answer is for, null where no dialog is open.</summary>
        public static event Action<string> DialogChanged;

        /// <summary>True where the journal can be opened.</summary>
        public static bool JournalAvailable { get { return Guard(() => QuestWindows.JournalReadyForApi); } }

        /// <summary>Whether the journal window is open now.</summary>
        public static bool JournalOpen { get { return Guard(() => QuestWindows.JournalOpenForApi); } }

        /// <summary>Opens the quest journal, and closes it when it is already open. Returns false
        /// where the journal is not available.</summary>
        public static bool ToggleJournal()
        {
            // The && short-circuits, so ToggleJournalFromOutside is called only when the journal
            // is ready; a throw from either read becomes false through Guard.
            return Guard(() => QuestWindows.JournalReadyForApi && QuestWindows.ToggleJournalFromOutside());
        }

        /// <summary>The journal button's label in the active language, "Journal" where it cannot be
        /// looked up.</summary>
        public static string JournalLabel { get { return Guard(() => QText.L("qst_title_journal")) ?? "Journal"; } }

        /// <summary>The journal button's hover text in the active language, empty where it cannot be
        /// looked up.</summary>
        public static string JournalTip { get { return Guard(() => QText.L("qst_ui_journal_tip")) ?? ""; } }

        /// <summary>Lets another mod draw the pinned-quest tracker. Stands until ReleasePinned is
        /// called or the owner stops asking. Owner identifies the caller.
        ///
        /// One owner at a time: while another owner holds it, this says no. Between worlds this
        /// says no as well.</summary>
        public static bool ClaimPinned(string owner)
        {
            // Owner must be 1 to 64 characters; a 65-character name is refused before any state is
            // touched.
            if (string.IsNullOrEmpty(owner) || owner.Length > 64) return false;
            if (Plugin.Headless) return false;
            if (ZNet.instance == null) return false;              // between worlds there is nothing to draw
            DropSilentClaim();                                    // a held claim whose owner went quiet is dropped first
            if (_pinnedOwner != null && _pinnedOwner != owner) return false;   // another mod holds it
            // Logged only when the claim is newly taken; the same owner claiming again every frame
            // just refreshes its time and frame below.
            if (_pinnedOwner == null) Plugin.Log?.LogInfo("QuestingQuestAPI: the pinned quests are now drawn by " + owner + ".");
            _pinnedOwner = owner;
            // DropSilentClaim reads both stamps; a claim that stops being refreshed here or in
            // MeasurePinned is dropped once more than 2 seconds and at least 10 frames have
            // passed.
            _pinnedAskedAt = Time.unscaledTime; _pinnedAskedFrame = Time.frameCount;
            return true;
        }

        /// <summary>Hands the pinned quests back. Only the owner that holds them may do so.</summary>
        public static void ReleasePinned(string owner)
        {
            // Releasing with nothing held, or under another owner's name, changes nothing and logs
            // nothing.
            if (_pinnedOwner == null) return;
            if (_pinnedOwner != owner) return;          // not yours
            _pinnedOwner = null;
            Plugin.Log?.LogInfo("QuestingQuestAPI: " + owner + " gave the pinned quests back.");
        }

        /// <summary>Who holds the pinned quests now — null when nobody. A claim whose owner went
        /// silent is dropped first.</summary>
        public static string PinnedOwner { get { DropSilentClaim(); return _pinnedOwner; } }

        /// <summary>The tracker panel's label in the active language, "Pinned quests" where it cannot
        /// be looked up.</summary>
        public static string PinnedLabel { get { return Guard(() => QText.L("qst_hud_preview_title")) ?? "Pinned quests"; } }

        /// <summary>How much room the pinned quests need. Asking keeps a held claim alive.</summary>
        public static Vector2 MeasurePinned(float scale, bool preview)
        {
            try
            {
                // Refreshed before the headless and world checks, so even a call that answers zero
                // keeps the claim alive; DrawPinned does not refresh it, so an owner that only
                // draws and never measures or claims again is dropped.
                if (_pinnedOwner != null) { _pinnedAskedAt = Time.unscaledTime; _pinnedAskedFrame = Time.frameCount; }
                if (Plugin.Headless) return Vector2.zero;
                if (ZNet.instance == null) return Vector2.zero;
                if (!QuestWindows.Active) return Vector2.zero;    // nothing to show
                // A caller can size the box it later passes to DrawPinned from this answer, using
                // the same scale and preview flag.
                return QuestTrackerReadout.Measure(scale, preview);
            }
            catch (Exception ex) { Fault("MeasurePinned", ex); return Vector2.zero; }
        }

        /// <summary>Draws the pinned quests into the given box; the quest mod draws the content itself.</summary>
        public static void DrawPinned(float x, float y, float width, float height, float scale, bool preview)
        {
            try
            {
                // Draws whoever holds the claim; the checks mirror MeasurePinned, so a zero-size
                // answer there goes with no drawing here.
                if (Plugin.Headless) return;
                if (ZNet.instance == null) return;
                if (!QuestWindows.Active) return;                 // nothing to show
                QuestTrackerReadout.Paint(x, y, width, height, scale, preview, false);
            }
            catch (Exception ex) { Fault("DrawPinned", ex); }
        }

        /// <summary>Shows a group of NPCs this mod does not own as quest givers. Owner identifies the
        /// caller. Replaced wholesale: register again with the full group after a change.</summary>
        public static bool RegisterGivers(string owner, Func<string> peopleJson, Func<string, float[]> positionOf)
        {
            // Registration is handed to GiverHub; a throw is logged once under this name and
            // reported as false, the same as a refused registration.
            try { return GiverHub.Instance.Givers.Register(owner, peopleJson, positionOf); }
            catch (Exception ex) { Fault("RegisterGivers", ex); return false; }
        }

        /// <summary>Registers this owner's areas. Owner identifies the caller.</summary>
        public static bool RegisterAreas(string owner, string areasJson)
        {
            // Also passes whether this process is the server, read at the time of the call.
            try { return GiverHub.Instance.Areas.Register(owner, areasJson, GiverGame.IsServerProcess()); }
            catch (Exception ex) { Fault("RegisterAreas", ex); return false; }
        }

        /// <summary>Stops showing the givers registered by this owner.</summary>
        public static bool UnregisterGivers(string owner)
        {
            try { return GiverHub.Instance.Givers.Unregister(owner); }
            catch (Exception ex) { Fault("UnregisterGivers", ex); return false; }
        }

        /// <summary>Tells the quest mod that this owner's givers changed.</summary>
        public static void GiversChanged(string owner)
        {
            try { GiverHub.Instance.Givers.Changed(owner); }
            catch (Exception ex) { Fault("GiversChanged", ex); }
        }

        /// <summary>Opens the quest dialog for a registered giver.</summary>
        public static bool Talk(string giverId)
        {
            try
            {
                if (Plugin.Headless) return false;
                // The second argument is true only when the quest windows are active and the
                // server quest source is available; GiverClient receives OpenDialog as the way to
                // open the dialog.
                return GiverClient.Talk(giverId, QuestWindows.Active && QuestSources.Server.Available,
                    QuestSources.Server.OpenDialog);
            }
            catch (Exception ex) { Fault("Talk", ex); return false; }
        }

        /// <summary>Whether a registered giver has anything for the player.</summary>
        public static bool HasWork(string giverId)
        {
            // Headless short-circuits before GiverClient is touched; unlike most calls here, a
            // throw is swallowed without logging.
            try { return !Plugin.Headless && GiverClient.HasWork(giverId); }
            catch (Exception) { return false; }
        }

        // The words an outside giver shows, indexed by the giver's kind; looked up again only
        // when the language changes.
        private static string _stamp = "";
        /// <summary>
        /// EnsureWords never fills slot 0 and fills slots 1 to 4; a kind of 5 or more that passes
        /// HasWork throws IndexOutOfRangeException, which HoverLine and UseVerb catch and turn into
        /// null.
        /// </summary>
        private static readonly string[] Hover = new string[5];
        private static readonly string[] Verbs = new string[5];
        private static string _wordsFor;                       // the language those were looked up in

        /// <summary>
        /// Looks the words up again only when QText.Language differs from the last language used;
        /// _wordsFor starts null, so the first call with any non-null language fills the arrays.
        /// </summary>
        private static void EnsureWords()
        {
            string now = QText.Language;
            // ReferenceEquals is a fast path for the same string instance; == then compares
            // contents, so an equal language held in a new string still skips the lookup.
            if (ReferenceEquals(_wordsFor, now) || _wordsFor == now) return;
            _wordsFor = now;
            Hover[GiverKind.Offer] = QText.L("qst_giver_hover_offer");
            Hover[GiverKind.Ready] = QText.L("qst_giver_hover_ready");
            Hover[GiverKind.Progress] = QText.L("qst_giver_hover_progress");
            Hover[GiverKind.Talk] = QText.L("qst_giver_hover_talk");
            Verbs[GiverKind.Offer] = QText.L("qst_giver_verb_quests");
            Verbs[GiverKind.Ready] = QText.L("qst_giver_verb_handin");
            Verbs[GiverKind.Progress] = Verbs[GiverKind.Offer];
            Verbs[GiverKind.Talk] = Verbs[GiverKind.Offer];
        }

        /// <summary>The hover text for a giver in the active language. Null where the giver has
        /// nothing to offer.</summary>
        public static string HoverLine(string giverId)
        {
            try
            {
                if (Plugin.Headless) return null;
                // The kind decides whether there is work and also indexes Hover; for example, a
                // kind of 2 gives the qst_giver_hover_ready text.
                byte kind = GiverClient.KindOf(giverId);
                if (!GiverKind.HasWork(kind)) return null;
                EnsureWords();
                return Hover[kind];
            }
            catch (Exception) { return null; }
        }

        /// <summary>The use verb for a giver in the active language (Quests / Hand in). Null for the
        /// same cases as HoverLine.</summary>
        public static string UseVerb(string giverId)
        {
            try
            {
                if (Plugin.Headless) return null;
                byte kind = GiverClient.KindOf(giverId);
                if (!GiverKind.HasWork(kind)) return null;
                EnsureWords();
                // EnsureWords sets kinds 3 and 4 to the same verb as kind 1, while kind 2 gives
                // the hand-in verb.
                return Verbs[kind];
            }
            catch (Exception) { return null; }
        }

        /// <summary>What the quest mod shows on a giver's mark: MarkNone, MarkOffer, MarkReady or
        /// MarkInProgress.</summary>
        public static int MarkFor(string giverId)
        {
            // The code comes straight from GiverClient.MarkOf and is read against the Mark
            // constants above; headless or a throw gives MarkNone (0).
            try { return Plugin.Headless ? MarkNone : GiverClient.MarkOf(giverId); }
            catch (Exception) { return MarkNone; }   // could not read it: no mark
        }

        /// <summary>Whether MarkFor's answers changed since the last one you read. Raised from the
        /// tick only when the revision changed; a subscriber that throws is logged once.</summary>
        public static event Action MarksChanged;

        /// <summary>
        /// The last GiverClient.RefinedRevision seen by Tick; it starts at 0, so MarksChanged first
        /// fires when the revision reads as anything other than 0.
        /// </summary>
        private static int _marksRevision;

        /// <summary>Another mod's quests on the quest mod's boards. Owner identifies the caller; quest
        /// ids carry the given prefix. Replaced wholesale: register again with the list after a change.</summary>
        public static bool RegisterQuests(string owner, string idPrefix, Func<string> questsJson)
        {
            // Owner, prefix and quest source go to GiverHub's outside registry; a throw is logged
            // once and gives false.
            try { return GiverHub.Instance.Outside.Register(owner, idPrefix, questsJson); }
            catch (Exception ex) { Fault("RegisterQuests", ex); return false; }
        }

        /// <summary>Stops showing the outside quests registered by this owner.</summary>
        public static bool UnregisterQuests(string owner)
        {
            try { return GiverHub.Instance.Outside.Unregister(owner); }
            catch (Exception ex) { Fault("UnregisterQuests", ex); return false; }
        }

        /// <summary>Tells the quest mod that this owner's outside quests changed.</summary>
        public static void QuestsChanged(string owner)
        {
            try { GiverHub.Instance.Outside.Changed(owner); }
            catch (Exception ex) { Fault("QuestsChanged", ex); }
        }

        /// <summary>Counts progress on a task of one of this owner's outside quests for a player.
        /// Returns false where nothing was counted.</summary>
        public static bool ReportProgress(string owner, long peerUid, string questId, string taskId, int amount)
        {
            // The peer uid picks the player and the amount is handed on as given; a throw is
            // logged once and counts as nothing counted.
            try { return GiverGame.Report(owner, peerUid, questId, taskId, amount); }
            catch (Exception ex) { Fault("ReportProgress", ex); return false; }
        }

        /// <summary>Whether another mod holds the pinned quests, a silent claim dropped first.</summary>
        internal static bool PinnedHeldByAHost { get { DropSilentClaim(); return _pinnedOwner != null; } }

        /// <summary>Compares the current answers with the last ones and raises the matching event
        /// for each that changed.</summary>
        internal static void Tick()
        {
            if (_raising) return;                                   // a listener re-asking during a raise
            string stamp, npc;
            int marks;
            try
            {
                string j = QuestWindows.JournalTextForApi;
                // The stamp joins readiness, the journal text's hash, the pin revision, the
                // language, the claim owner and the giver revision, so a change in any one field
                // makes it differ; a language switch alone alters only that field and still raises
                // Changed.
                stamp = (QuestWindows.JournalReadyForApi ? "1" : "0") + "|" + (j == null ? 0 : j.GetHashCode()) + "|"
                      + QuestWindows.PinsRevision + "|" + QText.Language + "|" + _pinnedOwner + "|" + GiverClient.Revision;
                npc = QuestWindows.DialogNpcForApi;
            }
            catch (Exception) { return; }
            // The stamp always contains "|", so it never equals the initial empty _stamp, and the
            // first successful Tick always raises Changed.
            if (!ReferenceEquals(stamp, _stamp) && stamp != _stamp)
            {
                _stamp = stamp;
                Raise(Changed, "Changed");
            }
            // Marks follow their own revision, so MarksChanged can fire without Changed and the
            // other way round.
            marks = GiverClient.RefinedRevision;
            if (marks != _marksRevision)
            {
                _marksRevision = marks;
                Raise(MarksChanged, "MarksChanged");
            }
            // The open dialog is watched like the rest: its NPC and its content.
            string dialog = npc == null ? null : QuestWindows.DialogTextForApi;
            // With no dialog the stamp is null, and _dialogNpc also starts null, so DialogChanged
            // does not fire until a dialog opens; closing it later raises the event with npc null.
            string dialogStamp = npc == null ? null : npc + "|" + (dialog == null ? 0 : dialog.GetHashCode());
            if (!ReferenceEquals(dialogStamp, _dialogNpc) && dialogStamp != _dialogNpc)
            {
                _dialogNpc = dialogStamp;
                // Handlers get only the NPC key, not the stamp, so a content change raises the
                // event again with the same key.
                RaiseDialog(npc);
            }
        }

        /// <summary>
        /// Holds the last dialog stamp, meaning the NPC and the content hash, not just the NPC key.
        /// </summary>
        private static string _dialogNpc;
        /// <summary>
        /// Unscaled time of the last claim or measure, so the game's time scale does not affect the
        /// silence check.
        /// </summary>
        private static float _pinnedAskedAt;

        /// <summary>How long a claim may go without being asked before it is dropped.</summary>
        private const float ClaimSilenceSeconds = 2f;

        /// <summary>Frames that must pass as well as the seconds, so a stopped clock alone never
        /// drops a claim.</summary>
        private const int ClaimSilenceFrames = 10;
        /// <summary>
        /// Frame count of the last claim or measure, compared against ClaimSilenceFrames.
        /// </summary>
        private static int _pinnedAskedFrame;

        /// <summary>Drops the claim of an owner that stopped asking, so this mod's own tracker draws
        /// the pinned quests again. While the user has hidden the HUD, the claim is kept.</summary>
        private static void DropSilentClaim()
        {
            if (_pinnedOwner == null) return;
            // Any throw while reading the HUD or the clock returns with the claim still held.
            try
            {
                // While the user hides the HUD, both stamps are refreshed, so after unhiding the
                // owner gets a full fresh window instead of being dropped at once.
                if (Hud.IsUserHidden()) { _pinnedAskedAt = Time.unscaledTime; _pinnedAskedFrame = Time.frameCount; return; }
                // A claim is dropped only when more than 2 seconds and at least 10 frames have
                // passed: asked at 10.0 s on frame 600 and checked at 12.5 s on frame 605, it is
                // kept; checked at 12.5 s on frame 610, it is dropped.
                if (Time.unscaledTime - _pinnedAskedAt <= ClaimSilenceSeconds) return;
                if (Time.frameCount - _pinnedAskedFrame < ClaimSilenceFrames) return;
            }
            catch (Exception) { return; }
            Plugin.Log?.LogInfo("QuestingQuestAPI: " + _pinnedOwner + " stopped asking for the pinned quests, so this mod draws them again.");
            _pinnedOwner = null;
        }

        /// <summary>The mod that holds the pinned quests — see ClaimPinned.</summary>
        private static string _pinnedOwner;

        /// <summary>Held across a raise, so a listener that asks in its own handler does not raise
        /// the same event again.</summary>
        private static bool _raising;

        /// <summary>
        /// Throw counts per subscriber delegate; delegate equality compares target and method, so
        /// the count follows the same subscriber across raises.
        /// </summary>
        private static readonly Dictionary<Delegate, int> Throws = new Dictionary<Delegate, int>();
        /// <summary>
        /// Keys already logged. Fault uses the place name, while RaiseQuestEvent uses an "event:"
        /// prefix with kind and assembly, so each is warned about once per session.
        /// </summary>
        private static readonly HashSet<string> Faulted = new HashSet<string>();

        /// <summary>A player accepted one of the outside quests.</summary>
        public static event Action<long, string> QuestAccepted;

        /// <summary>A player completed one of the outside quests.</summary>
        public static event Action<long, string> QuestCompleted;

        /// <summary>A player abandoned one of the outside quests.</summary>
        public static event Action<long, string> QuestAbandoned;

        /// <summary>Raises one of the quest events. A subscriber that throws costs only itself and is
        /// dropped for the session once it has thrown five times.</summary>
        internal static void RaiseQuestEvent(string kind, long peerUid, string questId)
        {
            // Any kind other than accepted, completed or abandoned picks no event and returns
            // silently.
            Action<long, string> handlers = kind == "accepted" ? QuestAccepted
                : kind == "completed" ? QuestCompleted : kind == "abandoned" ? QuestAbandoned : null;
            if (handlers == null) return;
            foreach (Delegate d in handlers.GetInvocationList())   // one at a time: one subscriber's failure must cost only itself
            {
                try { ((Action<long, string>)(object)d).Invoke(peerUid, questId); }
                catch (Exception ex)
                {
                    Throws.TryGetValue(d, out int n); Throws[d] = ++n;   // 0 on the first time
                    // The subscriber's assembly name identifies it in the log; the once-only key
                    // combines kind and assembly, so two failing subscribers from one assembly
                    // share one warning.
                    string where = d.Method.DeclaringType?.Assembly.GetName().Name ?? "a subscriber";
                    if (Faulted.Add("event:" + kind + ":" + where))
                        Plugin.Log?.LogWarning("QuestingQuestAPI: a subscriber from " + where + " threw on quest " + kind + " (non-fatal, logged once). Reason: " + ex.Message);
                    // On the fifth throw n reaches 5 and the delegate is unsubscribed; the final
                    // else only ever sees abandoned, because any other kind returned earlier.
                    if (n >= 5)
                    {
                        if (kind == "accepted") QuestAccepted -= (Action<long, string>)(object)d;
                        else if (kind == "completed") QuestCompleted -= (Action<long, string>)(object)d;
                        else QuestAbandoned -= (Action<long, string>)(object)d;
                        Plugin.Log?.LogWarning("QuestingQuestAPI: the subscriber from " + where + " threw 5 times and is left out for the session.");
                    }
                }
            }
        }

        /// <summary>Drops the claim on the pinned quests when the world ends, logging it if one stood.</summary>
        internal static void WorldEnded()
        {
            // ClaimPinned refuses while ZNet.instance is null, so no new claim can stand until a
            // world is loaded again.
            if (_pinnedOwner != null) Plugin.Log?.LogInfo("QuestingQuestAPI: the world ended; " + _pinnedOwner + "'s claim on the pinned quests is dropped.");
            _pinnedOwner = null;
        }

        /// <summary>One listener at a time, its own throw logged.</summary>
        private static void Raise(Action handlers, string name)
        {
            // Delegates are invoked one by one from GetInvocationList, so one handler's throw does
            // not stop the rest; unlike RaiseQuestEvent, a failing handler is never removed.
            if (handlers == null) return;
            // While set, a Tick called from a handler returns at once; finally clears it even if
            // the loop throws.
            _raising = true;
            try
            {
                foreach (Delegate d in handlers.GetInvocationList())
                {
                    try { ((Action)(object)d).Invoke(); }
                    catch (Exception ex) { Fault(name + " listener", ex); }
                }
            }
            finally { _raising = false; }
        }

        private static void RaiseDialog(string npc)
        {
            // The event is copied to a local before the null check, so the list that gets invoked
            // is the one that was checked.
            Action<string> handlers = DialogChanged;
            if (handlers == null) return;
            _raising = true;
            try
            {
                foreach (Delegate d in handlers.GetInvocationList())
                {
                    try { ((Action<string>)(object)d).Invoke(npc); }
                    catch (Exception ex) { Fault("DialogChanged listener", ex); }
                }
            }
            finally { _raising = false; }
        }

        /// <summary>Logged once per place, as a warning; a failing call never propagates.</summary>
        private static void Fault(string where, Exception ex)
        {
            // HashSet.Add returns false for a place already logged, so later failures there stay
            // silent; the warning carries only ex.Message.
            if (Faulted.Add(where))
                Plugin.Log?.LogWarning("QuestingQuestAPI: " + where + " failed (non-fatal, logged once). Reason: " + ex.Message);
        }

        /// <summary>A read that throws, or runs on a headless process, gives the default answer.</summary>
        private static T Guard<T>(Func<T> read)
        {
            // default(T) is null for strings and false for bools, which is why the label
            // properties add ?? fallbacks and the bool properties read false on failure.
            try { return Plugin.Headless ? default(T) : read(); }
            catch (Exception) { return default(T); }
        }
    }
}
