using System;
using System.Collections.Generic;
using BepInEx.Logging;
using QuestMod.Configuration;
using QuestMod.UI;
using SharedUI;
using UnityEngine;
using static SharedUI.GiltFrameTheme;

namespace QuestMod.Quests
{
    /// <summary>
    /// The two quest windows (dialog, journal), drawn from the documents the held quest source
    /// provides. The journal's pinned quests are also projected into blocks for the tracker.
    /// </summary>
    internal static class QuestWindows
    {
        // ---------------------------------------------------------------- constants + session state

        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("QuestyMcTreasureface.Quests");

        // How often the held source's journal and dialog documents are re-read while the
        // windows are being drawn.
        private const float ReadInterval = 0.4f;

        // A refused claim waits this long before asking again (another mod owns the quest UI).
        private const float ClaimRetrySeconds = 2f;

        // The two windows' stable ids, under which they are registered.
        public const string DialogId = "QuestMod.Dialog";
        public const string JournalId = "QuestMod.Journal";

        private static readonly QuestWindow DialogWin = new QuestWindow(DialogId, DialogSize,
                                                                        () => QuestConfig.DialogX, () => QuestConfig.DialogY, false);
        private static readonly QuestWindow JournalWin = new QuestWindow(JournalId, JournalSize,
                                                                         () => QuestConfig.JournalX, () => QuestConfig.JournalY, false);

        // ---------------------------------------------------------------- session

        // The source the UI is drawing for, or null.
        private static IQuestSource _held;

        /// <summary>We have taken the source and are drawing its windows.</summary>
        private static bool _claimed;

        /// <summary>Turned off for the rest of the session: a fault is reported once, not every
        /// frame.</summary>
        private static bool _failed;

        /// <summary>
        /// When our claim on the source was last refused (another mod holds it), the earliest
        /// moment to ask again.
        /// </summary>
        private static float _claimRetryAt;

        /// <summary>The mod that last refused our claim, so "held by X" is reported once, not
        /// every retry; null when nothing has refused.</summary>
        private static string _refusedBy;

        private static QuestJournal _journal;

        /// <summary>
        /// The documents the current contents were parsed from; a document is parsed again only
        /// when it has changed.
        /// </summary>
        private static string _journalText;

        private static QuestDialog _dialog;
        private static string _dialogText;

        private static bool _journalOpen;

        /// <summary>Which of the journal's two lists is showing.</summary>
        private static bool _showFinished;

        /// <summary>The id of the quest shown in the detail pane, or null for the default.</summary>
        private static string _selected;

        /// <summary>The quest whose abandon was pressed once; a second press abandons it.</summary>
        private static string _armedAbandon;

        private static float _nextRead;

        /// <summary>Read now rather than at the next interval: the windows were just claimed, or
        /// the source reported a change.</summary>
        private static bool _readNow;

        private static bool _hooked;

        // ---------------------------------------------------------------- per-window behaviour

        /// <summary>Per quest, which of its reward options is selected. An index a document
        /// shrank away is clamped when the row is drawn.</summary>
        private static readonly Dictionary<string, int> Picked = new Dictionary<string, int>(StringComparer.Ordinal);

        /// <summary>Per quest, the refusal line of the answer just given, shown back to the
        /// player.</summary>
        private static readonly Dictionary<string, string> Refused = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>
        /// Work queued by a button press and run once the window has been drawn, so the rows
        /// being drawn do not change under it.
        /// </summary>
        private static readonly Queue<Action> Pending = new Queue<Action>();

        // ---- pinned-block cache (the tracker reads the projected blocks every draw)

        private static readonly List<TrackerBlock> NoBlocks = new List<TrackerBlock>();
        private static List<TrackerBlock> _blocks = NoBlocks;
        private static int _blocksMore;
        private static bool _blocksDirty = true;
        private static string _blocksLanguage;

        // ------------------------------------------------------------------ the watchdog

        /// <summary>
        /// After this long open without a draw, the window is closed: our OnGUI has stopped being
        /// reached, and a window left up then keeps the cursor and the keyboard while the drawing
        /// that would give them back never happens.
        /// </summary>
        private const float WatchdogSeconds = 1.5f;
        private const int WatchdogFrames = 20;
        private static float _lastDrawAt = -10f;
        private static int _lastDrawFrame = -100;
        private static float _openSince = -1f;
        private static int _openFrame;
        private static int _watchdogTrips;

        /// <summary>The frame the journal last toggled, so the toggle cannot fire twice in
        /// one frame (the hotkey and the source's own request can both arrive on the same press).</summary>
        private static int _toggledFrame = -1;

        /// <summary>The frame the list last took a wheel step.</summary>
        private static int _wheelFrame = -1;

        // ------------------------------------------------------------------ the shared look

        // Built once, and again when the theme's button style changes underneath them.
        private static GUIStyle _body, _bodyMuted, _quote;
        private static GUIStyle _line, _lineDone;
        private static GUIStyle _count, _tag, _tagReady, _tagLocked;
        private static GUIStyle _option, _hint;
        private static GUIStyle _entryTitle, _rowText, _rowBright;
        private static GUIStyle _themeMark;

        private static readonly Color Green = new Color(0.53f, 0.82f, 0.47f, 1f);
        private static readonly Color Red = new Color(0.88f, 0.45f, 0.42f, 1f);

        // The window callbacks, created once.
        private static readonly Action DialogHeaderCallback = DialogHeader;
        private static readonly Action DialogBodyCallback = DialogBody;
        private static readonly Action JournalHeaderCallback = JournalHeader;
        private static readonly Action JournalBodyCallback = JournalBody;
        private static readonly Action JournalButtonsCallback = JournalButtons;

        static QuestWindows()
        {
            QuestWindowRegistry.Register(DialogWin.Id, () => DialogShown, CloseAll, true, false, false, null, "window", false);
            QuestWindowRegistry.Register(JournalWin.Id, () => JournalWinShown, CloseAll, true, true, false, null, "window", false);
        }


        // -------------------------------------------------------------- status + state

        /// <summary>True while this mod currently holds the source and is drawing its windows.</summary>
        public static bool Active => _claimed && !_failed;

        /// <summary>The journal list window is up (the dialog, when up, covers it).</summary>
        private static bool JournalShown => _journalOpen && _journal != null;

        /// <summary>True when one of this mod's windows is on screen right now and drawn by it.</summary>
        public static bool WindowOpen => Active && (_dialog != null || JournalShown);

        /// <summary>The dialog pop-out this session: there is an npc to speak with and the dialog has not been closed.</summary>
        private static bool DialogShown => Active && _dialog != null && DialogWin.IsOpen;

        /// <summary>The journal list pop-out on its own: open, with no dialog covering it.</summary>
        private static bool JournalWinShown => Active && JournalShown && _dialog == null && JournalWin.IsOpen;

        /// <summary>Our tracker gathers our pinned quests' blocks -- empty unless we are drawing them. Rebuilt when the pins, the journal or the language change. The caller must NOT mutate the returned list.</summary>
        public static List<TrackerBlock> PinnedBlocks
        {
            get
            {
                if (!Active || _journal == null)
                {
                    return NoBlocks;
                }
                if (_blocksDirty || _blocksLanguage != QText.Language)
                {
                    _blocks = QuestTracker.Build(_journal, QuestPins.IsPinned, out _blocksMore);
                    _blocksDirty = false;
                    _blocksLanguage = QText.Language;
                }
                return _blocks;
            }
        }

        /// <summary>Pinned quests the cap cut out of the view.</summary>
        public static int PinnedOverflow => _blocksDirty ? 0 : _blocksMore;

        /// <summary>
        /// Where the window is on screen, whichever of our windows is up. Zero when our UI is
        /// not what is drawing.
        /// </summary>
        public static Rect PanelRect => WindowOpen ? (DialogWin.IsOpen ? DialogWin.Rect : JournalWin.IsOpen ? JournalWin.Rect : default) : default;

        /// <summary>The journal document, fully expanded -- or null.</summary>
        internal static string JournalTextForApi => Active ? QuestMod.Quests.Engine.EngineText.ResolveDocument(_journalText) : null;
        /// <summary>The dialog currently on screen, fully expanded -- or null.</summary>
        internal static string DialogTextForApi => Active && _dialog != null
                                                       ? QuestMod.Quests.Engine.EngineText.ResolveDocument(_dialogText) : null;

        /// <summary>The npc the dialog speaks from, or null.</summary>
        internal static string DialogNpcForApi => Active && _dialog != null ? _dialog.NpcId : null;

        /// <summary>
        /// True while the journal document is actually loaded -- distinct from <c>Active</c>,
        /// and from <c>JournalOpenForApi</c>, which is the window's visibility.
        /// </summary>
        internal static bool JournalReadyForApi => Active && _journal != null;
        /// <summary>True while the journal list is currently showing, regardless of what sits on top of it.</summary>
        internal static bool JournalOpenForApi => Active && JournalShown;
        /// <summary>Bumped whenever the pins or the journal they are read against change.</summary>
        internal static int PinsRevision { get; private set; }

        // ---------------------------------------------------------------- the components themselves

        internal static QuestWindow DialogWindow => DialogWin;
        internal static QuestWindow JournalWindow => JournalWin;

        /// <summary>What is drawn and from where, for the status line.</summary>
        public static string Describe()
        {
            var who = !QuestConfig.QuestWindowsOn.Value ? "switched off"
                : _failed ? "FAILED this session (see the log)"
                : _claimed ? "drawing, from " + (_held != null ? _held.Name : "nothing")
                : _refusedBy != null ? "not drawing: the quest UI is held by " + _refusedBy
                : QuestSources.Current == null ? "not drawing: no quest source in this world" : "waiting";
            return string.Format("{0}; journal {1}, {2} pinned; ", who,
                                 _journal != null ? _journal.Active.Count + " active, " + _journal.Done.Count + " finished" : "not read",
                                 QuestPins.Count) + "dialog " + (_dialog != null ? "open with " + _dialog.NpcName : "closed")
                                 + "; journal window " + (JournalShown ? "open" : "closed");
        }

        // ---------------------------------------------------------------- lifecycle

        /// <summary>
        /// Called from the plugin's Update. Fault-isolated: a throw disables the windows and
        /// reports once.
        /// </summary>
        public static void Tick()
        {
            try { TickCore(); }
            catch (Exception ex) { Fail("Tick", ex); }

            // The windows are synced every frame whatever the source work above decided, so a
            // faulted Tick still gets its closing half (closing a window needs no source).
            try { SyncWindows(); }
            catch (Exception ex) { Fail("the windows", ex); }
        }

        private static void TickCore()
        {
            QuestSources.Tick();
            HookEvents();
            var source = QuestSources.Current;

            var wanted = !_failed && QuestConfig.QuestWindowsOn != null && QuestConfig.QuestWindowsOn.Value
                         && source != null;

            if (_claimed)
            {
                if (!wanted || source != _held)
                {
                    Unclaim(wanted ? "the quest source changed" : "no longer wanted");
                }
            }
            if (wanted && !_claimed)
            {
                TryClaim(source);
            }
            if (!_claimed)
            {
                return;
            }

            var player = Player.m_localPlayer;
            if (player == null || player.IsDead() || player.InCutscene())
            {
                if (_journalOpen || _dialog != null)
                {
                    CloseAll();
                }
                return;
            }

            // 1. Pins track field state (game facts), then read them.
            if (QuestPins.Sync(player))
            {
                _blocksDirty = true;
                PinsRevision++;
                if (_journal != null)
                {
                    QuestPins.Prune(_journal);
                }
            }

            var now = Time.unscaledTime;
            if (_readNow || now >= _nextRead)
            {
                _readNow = false;
                _nextRead = now + ReadInterval;
                Refresh();
                if (_failed || !_claimed)
                {
                    return;
                }
            }

            HandleJournalKeys();

            // The journal can only be shown once it could be read.
            if (_journalOpen && _journal == null)
            {
                _journalOpen = false;
            }

            Watchdog(now);
        }

        /// <summary>
        /// The windows' whole life, in one place: open exactly while they have something to show.
        /// </summary>
        private static void SyncWindows()
        {
            var wantDialog = Active && _dialog != null;
            var wantJournal = Active && JournalShown && _dialog == null;
            if (!wantDialog && DialogWin.IsOpen) { DialogWin.Close(); }
            if (!wantJournal && JournalWin.IsOpen) { JournalWin.Close(); }
            if (wantDialog && !DialogWin.IsOpen) { DialogWin.Open(); }
            if (wantJournal && !JournalWin.IsOpen) { JournalWin.Open(); }
        }

        /// <summary>
        /// Proof, every tick, that OnGUI is still reaching the open window. As soon as a window is
        /// up the clock starts, and it must be stamped again within seconds -- and also within a
        /// number of frames, so a stretch with no frames at all cannot close a window that was
        /// being drawn. Close it rather than leave it on screen: an invisible window keeps the
        /// cursor and the keyboard.
        /// </summary>
        private static void Watchdog(float now)
        {
            if (!WindowOpen)
            {
                _openSince = -1f;
                return;
            }
            if (_openSince < 0f)
            {
                _openSince = now;
                _openFrame = Time.frameCount;
            }
            var lastDrawn = Mathf.Max(_openSince, _lastDrawAt);
            if (now - lastDrawn <= WatchdogSeconds)
            {
                return;
            }
            if (Time.frameCount - Math.Max(_openFrame, _lastDrawFrame) < WatchdogFrames)
            {
                return;
            }

            _openSince = -1f;
            _watchdogTrips++;
            Log.LogWarning(string.Format("quests: a quest window was open for {0}+ frames over {1:F1} s without being drawn"
                                         + " (something earlier in OnGUI is probably failing), so it was closed to give the"
                                         + " cursor and the keyboard back (trip {2} of 3).",
                                         WatchdogFrames, WatchdogSeconds, _watchdogTrips));
            CloseAll();
            if (_watchdogTrips >= 3)
            {
                Fail("the watchdog", new InvalidOperationException(
                    "the quest windows were open but never drawn, three times in a row"));
            }
        }

        private static void Drawn()
        {
            _lastDrawAt = Time.unscaledTime;
            _lastDrawFrame = Time.frameCount;
            _watchdogTrips = 0;
        }

        /// <summary>Nothing about a world may survive into the next one.</summary>
        public static void ResetSession()
        {
            try
            {
                if (_claimed)
                {
                    Unclaim("the world ended");
                }
                ClearState();
            }
            catch (Exception ex) { Log.LogWarning("quests: reset failed (non-fatal). Reason: " + ex.Message); }
        }

        private static void TryClaim(IQuestSource source)
        {
            if (Time.unscaledTime < _claimRetryAt)
            {
                return;
            }
            if (source.Acquire())
            {
                _held = source;
                _claimed = true;
                _refusedBy = null;
                _readNow = true;
                Log.LogInfo("quests: drawing the quest windows, from " + source.Name + ".");
                return;
            }

            _claimRetryAt = Time.unscaledTime + ClaimRetrySeconds;
            var holder = source.HeldBy;
            if (_refusedBy != (holder ?? "another mod"))
            {
                _refusedBy = holder ?? "another mod";
                Log.LogInfo("quests: the quest UI of " + source.Name + " is held by " + _refusedBy
                            + ", so the quest windows are left to it.");
            }
        }

        private static void Unclaim(string why)
        {
            if (_claimed)
            {
                try { _held?.Release(); } catch (Exception) { }
                Log.LogInfo("quests: the quest windows stopped (" + why + ").");
            }
            _claimed = false;
            _held = null;
            ClearState();
        }

        private static void ClearState()
        {
            _journal = null;
            _journalText = null;
            _dialog = null;
            _dialogText = null;
            _journalOpen = false;
            _showFinished = false;
            _selected = null;
            _armedAbandon = null;
            _readNow = false;
            Picked.Clear();
            Refused.Clear();
            Pending.Clear();

            QuestPins.Reset();
            _blocks = NoBlocks;
            _blocksMore = 0;
            _blocksDirty = true;
            PinsRevision++;
            _journalListScroll = Vector2.zero;
            DialogWin.Close();
            JournalWin.Close();
        }

        private static void Fail(string where, Exception ex)
        {
            if (_failed)
            {
                return;
            }
            _failed = true;
            Log.LogError("quests: the quest windows failed in " + where + " and are off for this session. Reason: " + ex);
            try { Unclaim("a fault"); } catch (Exception) { }
        }

        /// <summary>
        /// Subscribes once to every source's notices; only those of the held source are acted on.
        /// </summary>
        private static void HookEvents()
        {
            if (_hooked)
            {
                return;
            }
            _hooked = true;

            foreach (var candidate in QuestSources.Every)
            {
                var source = candidate;
                source.Changed += () => { if (source == _held) { _readNow = true; } };
                source.DialogChanged += npc => { if (source == _held) { OnDialogChanged(npc); } };
                source.JournalRequested += () => { if (source == _held) { OnJournalRequested(); } };
            }
        }

        private static void OnDialogChanged(string npcId)
        {
            _readNow = true;
            if (npcId == null && _dialog != null)
            {
                // The source closed the dialog in play. Drop it the same way the source already did.
                _dialog = null;
                _dialogText = null;
                Picked.Clear();
                Refused.Clear();
            }
        }

        private static void OnJournalRequested()
        {
            if (!Active || _dialog != null)
            {
                return;
            }
            ToggleJournal();
        }

        private static void ToggleJournal()
        {
            if (_toggledFrame == Time.frameCount)
            {
                return;
            }
            _toggledFrame = Time.frameCount;

            if (_journalOpen)
            {
                CloseAll();
                return;
            }

            _readNow = true;
            if (_journal == null)
            {
                Tell(QuestMod.Quests.QText.L("qst_no_journal"));
                return;
            }
            if (_dialog != null)
            {
                return; // the dialog belongs to the npc, not the journal
            }
            _journalOpen = true;
            _armedAbandon = null;
        }

        /// <summary>Toggles the journal on a request from outside this mod, through the same guards; false when this mod is not drawing.</summary>
        internal static bool ToggleJournalFromOutside()
        {
            if (!Active)
            {
                return false;
            }
            ToggleJournal();
            return true;
        }

        private static void Tell(string text)
        {
            try
            {
                var player = Player.m_localPlayer;
                if (player != null)
                {
                    player.Message(MessageHud.MessageType.TopLeft, text);
                }
            }
            catch (Exception) { }
        }

        // ------------------------------------------------------------------ input

        private static void HandleJournalKeys()
        {
            var ours = QuestConfig.JournalKey != null && QuestConfig.JournalKey.Value.IsDown();
            var theirs = _journalOpen && _held != null && _held.SourceJournalKeyPressed();
            if (!ours && !theirs)
            {
                return;
            }
            if (_dialog != null)
            {
                return;
            }
            // Never while chatting; and opening only while no menu, console or other window
            // has the input -- closing must still work from an open journal.
            if (TypingInChat()) { return; }
            if (!_journalOpen && !InputFree()) { return; }

            ToggleJournal();
        }

        private static bool InputFree()
        {
            try
            {
                if (Console.IsVisible() || TextInput.IsVisible() || Menu.IsVisible()) { return false; }
                if (Chat.instance != null && Chat.instance.HasFocus()) { return false; }
                if (InventoryGui.IsVisible() || Minimap.IsOpen() || StoreGui.IsVisible()) { return false; }
                return true;
            }
            catch (Exception) { return false; }
        }

        private static bool TypingInChat()
        {
            try
            {
                return Chat.instance != null && Chat.instance.m_input != null
                       && Chat.instance.m_input.isFocused;
            }
            catch (Exception) { return false; }
        }

        // ------------------------------------------------------------------ reading

        private static void Refresh()
        {
            var held = _held;
            if (held == null)
            {
                return;
            }

            var text = held.JournalJson();
            if (text != _journalText)
            {
                _journalText = text;
                if (text == null)
                {
                    _journal = null;
                    _blocksDirty = true;
                    PinsRevision++;
                }
                else
                {
                    if (QuestJson.TryParseJournal(text, out var journal, out var problem))
                    {
                        _journal = journal;
                        _blocksDirty = true;
                        PinsRevision++;
                        QuestPins.Prune(journal);
                    }
                    else { Fail("reading the journal", new FormatException(problem)); return; }
                }
            }

            var dialogText = held.DialogJson();
            if (dialogText != _dialogText)
            {
                var wasOpen = _dialog != null;
                _dialogText = dialogText;
                if (dialogText == null)
                {
                    // Closed in play.
                    _dialog = null;
                }
                else if (QuestJson.TryParseDialog(dialogText, out var model, out var problem))
                {
                    if (!wasOpen || _dialog.NpcId != model.NpcId)
                    {
                        OnDialogOpened();
                    }
                    _dialog = model;
                }
                else { Fail("reading the dialog", new FormatException(problem)); return; }
            }
        }

        private static void OnDialogOpened()
        {
            // The list window and the dialog pop-out are never up together.
            _journalOpen = false;
            _armedAbandon = null;
            Picked.Clear();
            Refused.Clear();

            if (DialogWin.IsOpen)
            {
                DialogWin.Open();
            }
        }

        private static void CloseAll()
        {
            _journalOpen = false;
            _armedAbandon = null;
            if (_dialog != null)
            {
                _dialog = null;
                _dialogText = null;
                _held?.CloseDialog();
            }
            Picked.Clear();
            Refused.Clear();

            DialogWin.Close();
            JournalWin.Close();
        }

        // ------------------------------------------------------------------ scrolling

        /// <summary>
        /// The list's own wheel: a scroll event over the viewport, or else the registry's wheel
        /// request, taken at most once per frame while the cursor is over the viewport.
        /// </summary>
        private static float TakeListWheel(Rect viewport)
        {
            var e = Event.current;
            if (e == null) { return 0f; }
            if (e.type == EventType.ScrollWheel && viewport.Contains(e.mousePosition))
            {
                var y = Mathf.Sign(e.delta.y) * S(54f);
                e.Use();
                _wheelFrame = Time.frameCount;
                return y;
            }
            if (e.type != EventType.Repaint || _wheelFrame == Time.frameCount || !Cursor.visible)
            {
                return 0f;
            }
            var request = QuestWindowRegistry.Wheel;
            if (Mathf.Approximately(request, 0f) || !viewport.Contains(e.mousePosition))
            {
                return 0f;
            }
            _wheelFrame = Time.frameCount;
            return -Mathf.Sign(request) * S(54f);
        }

        // ------------------------------------------------------------------ drawing

        public static void Draw()
        {
            if (!Active)
            {
                SafeSync();
                return;
            }
            try
            {
                SyncWindows();
                if (!WindowOpen) { return; }

                QuestConfig.ApplyTheme();
                EnsureStyles();

                if (_dialog != null && DialogWin.IsOpen) { DrawDialog(); Drawn(); }
                else if (JournalShown && JournalWin.IsOpen) { DrawJournal(); Drawn(); }

                while (Pending.Count > 0)
                {
                    var action = Pending.Dequeue();
                    try { action(); }
                    catch (Exception ex) { Log.LogWarning("quests: a window action failed (non-fatal). Reason: " + ex.Message); }
                }
            }
            catch (Exception ex) { Fail("Draw", ex); }
        }

        private static void SafeSync()
        {
            try { SyncWindows(); } catch (Exception) { }
        }

        private static void EnsureStyles()
        {
            if (_body != null && _themeMark == GiltFrameTheme.Button) { return; }
            _themeMark = GiltFrameTheme.Button;

            _body = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.UpperLeft, true);
            _bodyMuted = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperLeft, true);
            _quote = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperLeft, true);
            _quote.fontStyle = FontStyle.Italic;

            _line = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.UpperLeft, true);
            _lineDone = Plain(GiltFrameTheme.Key, Green, TextAnchor.UpperLeft, true);

            _count = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperRight, false);
            _tag = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperRight, false);
            _tagReady = Plain(GiltFrameTheme.Key, GiltFrameTheme.Gold, TextAnchor.UpperRight, false);
            _tagReady.fontStyle = FontStyle.Bold;
            _tagLocked = Plain(GiltFrameTheme.Key, Red, TextAnchor.UpperRight, false);

            _option = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.MiddleLeft, true);
            _hint = Plain(GiltFrameTheme.Key, GiltFrameTheme.Muted, TextAnchor.UpperCenter, true);

            _entryTitle = Plain(GiltFrameTheme.SubTitle, GiltFrameTheme.Gold, TextAnchor.UpperLeft, true);
            _rowText = Plain(GiltFrameTheme.Key, GiltFrameTheme.Parchment, TextAnchor.MiddleLeft, false);
            _rowBright = Plain(GiltFrameTheme.Key, GiltFrameTheme.GoldBright, TextAnchor.MiddleLeft, false);
        }

        /// <summary>A copy of <paramref name="source"/> in one colour, anchor and wrap; rich text off, and clipped when it does not wrap.</summary>
        private static GUIStyle Plain(GUIStyle source, Color colour, TextAnchor anchor, bool wrap)
        {
            return new GUIStyle(source)
            {
                richText = false,
                wordWrap = wrap,
                alignment = anchor,
                clipping = wrap ? TextClipping.Overflow : TextClipping.Clip,
                normal = { textColor = colour }
            };
        }

        // ------------------------------------------------------------------ the two layouts

        /// <summary>The content width beside the scrollbar.</summary>
        private static float ContentWidth(QuestWindow window)
        {
            var inner = GiltFrameTheme.Body(new Rect(0, 0, window.Rect.width, window.Rect.height));
            var scroll = Mathf.Max(S(18f),
                                   GUI.skin.verticalScrollbar.fixedWidth + 2f);
            return Mathf.Max(S(120f), inner.width - scroll);
        }

        /// <summary>A layout button at least <paramref name="least"/> wide, and wide enough for its text.</summary>
        private static bool SizedButton(string text, string tip, GUIStyle style, float least)
        {
            var content = new GUIContent(text, tip);
            var width = Mathf.Max(least, style.CalcSize(content).x + 16f);
            return GUILayout.Button(content, style, GUILayout.Width(width));
        }

        /// <summary>One entry's objectives with their counts right-aligned, and a progress bar under each that counts to more than one.</summary>
        private static void DrawObjectives(Flow f, List<QuestObjective> objectives)
        {
            var dot = S(9f);
            var indent = dot + S(8f);

            foreach (var o in objectives)
            {
                var label = o.Label.Length > 0 ? o.Label : o.Id;
                var count = QuestText.Count(o);
                var countStyle = o.Done ? _lineDone : _line;
                var countWidth = Mathf.Ceil(_count.CalcSize(new GUIContent(count)).x) + S(8f);
                var labelWidth = f.Width - indent - countWidth;
                var labelHeight = Mathf.Max(f.TextHeight(label, countStyle, labelWidth), S(16f));

                if (f.Drawing)
                {
                    GiltFrameTheme.DrawDot(new Rect(f.X + 2f, f.Y + (S(16f) - dot) * 0.5f + 1, dot, dot),
                                           o.Done ? Green : GiltFrameTheme.Metal(0.45f));
                    GUI.Label(new Rect(f.X + indent, f.Y, labelWidth, labelHeight), label, countStyle);
                    GUI.Label(new Rect(f.X + f.Width - countWidth, f.Y, countWidth, labelHeight), count, _count);
                }
                f.Y += labelHeight;

                // A raw counter has no goal to show progress against; anything else needing more than one gets a bar.
                if (!o.IsRawCounter && o.Need > 1)
                {
                    var bar = Mathf.Max(3f, S(3f));
                    if (f.Drawing)
                    {
                        var track = new Rect(f.X + indent, f.Y + 1, f.Width - indent - countWidth, bar);
                        GiltFrameTheme.DrawFill(track, new Color(0f, 0f, 0f, 0.45f));
                        GiltFrameTheme.DrawFill(new Rect(track.x, track.y, track.width * o.Fraction, track.height),
                                                o.Done ? Green : GiltFrameTheme.Metal(0.85f));
                    }
                    f.Y += bar + 3f;
                }
                else
                {
                    f.Y += 3f;
                }
            }
        }

        /// <summary>The quest's rewards on one line; nothing shows when there is nothing to say.
        /// <paramref name="suppressChoose"/> drops a <c>choose</c> reward from the line (the dialog lays the options out right below it).</summary>
        private static void DrawRewardLine(Flow f, List<QuestReward> rewards, bool suppressChoose)
        {
            var line = QuestText.RewardsLine(rewards, suppressChoose);
            if (line.Length == 0) { return; }

            f.Gap(S(4f));
            f.Text(QuestText.Say("qst_reward_line", line), _bodyMuted);
        }

        private static GUIStyle TagStyle(string state)
        {
            return state == "ready" || state == "report" ? _tagReady
                   : state == "locked" || state == "retired" ? _tagLocked : _tag;
        }

        /// <summary>The dialog's size, capped to the screen.</summary>
        private static Vector2 DialogSize()
        {
            var maxW = Mathf.Min(S(600f), Screen.width * 0.94f);
            var maxH = Mathf.Min(S(560f), Screen.height * 0.9f);
            return new Vector2(maxW, maxH);
        }

        // -------------------------------------------------------------------- the dialog

        private static void DrawDialog()
        {
            var dialog = _dialog;
            if (dialog == null) { return; }

            var header = QuestText.Plain(dialog.NpcName.Length > 0 ? dialog.NpcName : QuestMod.Quests.QText.L("qst_title_quests")).ToUpperInvariant();
            if (DialogWin.Draw(header, DialogHeaderCallback, DialogBodyCallback, null, null,
                               "qst_ui_close", "qst_ui_footer", "qst_ui_close_tip"))
            {
                CloseAll();
            }
        }

        private static void DialogHeader()
        {
            var dialog = _dialog;
            if (dialog == null || dialog.PlayerTitle.Length == 0) { return; }
            GUILayout.Label(QuestMod.Quests.QText.L("qst_greeting", dialog.PlayerTitle), _bodyMuted);
            GUILayout.Space(S(4f));
        }

        // Lay out once to measure, then draw into the room it asked for, from the same pass.
        private static void DialogBody()
        {
            var dialog = _dialog;
            if (dialog == null) { return; }

            var width = ContentWidth(DialogWin);
            var height = LayDialog(dialog, new Flow(width, drawing: false));
            var at = GUILayoutUtility.GetRect(width, Mathf.Max(1, height));
            if (Event.current.type == EventType.Layout) { return; }

            LayDialog(dialog, new Flow(width, true, at.x, at.y));
        }

        private static float LayDialog(QuestDialog d, Flow f)
        {
            var top = f.Y;
            if (d.Entries.Count == 0)
            {
                f.Gap(S(6f));
                f.Text(d.NothingText.Length > 0 ? QuestMod.Quests.Engine.EngineText.Resolve(d.NothingText) : "...", _body);
                return f.Y - top;
            }
            for (var i = 0; i < d.Entries.Count; i++)
            {
                if (i > 0) { f.Rule(); }
                LayEntry(d.Entries[i], f);
            }
            return f.Y + S(6f) - top;
        }

        private static void LayEntry(DialogEntry e, Flow f)
        {
            f.Gap(S(4f));

            var tag = e.State == "progress" ? QuestText.Say("qst_tag_progress")
                      : e.State == "report" ? QuestText.Say("qst_ready_to_hand_in")
                      : e.State == "locked" ? QuestText.Say("qst_tag_locked") : "";
            f.Pair(e.Title, _entryTitle, tag, TagStyle(e.State));

            if (e.State == "locked")
            {
                // Only the reason it is locked.
                f.Text(QuestMod.Quests.Engine.EngineText.Resolve(e.Reason), _bodyMuted);
                return;
            }

            if (e.State == "cooldown")
            {
                f.Text(QuestText.Say("qst_cooldown", QuestText.Duration(e.TimeLeftS)), _bodyMuted);
                return;
            }

            f.Gap(S(2f));
            f.Text(e.Text, _body);

            if (e.Objectives.Count > 0)
            {
                f.Gap(S(6f));
                DrawObjectives(f, e.Objectives);
            }

            DrawRewardLine(f, e.Rewards, suppressChoose: true);

            var chooser = e.Choice ? e.Chooser : null;
            var choice = 0;
            if (chooser != null && chooser.Options.Count > 0 && e.State != "progress")
            {
                int picked;
                choice = Math.Min(Picked.TryGetValue(e.QuestId, out picked) ? picked : 0, chooser.Options.Count - 1);

                f.Gap(S(6f));
                f.Text(QuestMod.Quests.QText.L("qst_choose_reward"), _bodyMuted);
                for (var i = 0; i < chooser.Options.Count; i++)
                {
                    if (DrawOption(f, QuestText.Reward(chooser.Options[i]), choice == i))
                    {
                        var index = i;
                        var quest = e.QuestId;
                        Pending.Enqueue(() => { Picked[quest] = index; });
                    }
                }
            }

            if (e.Credit.Length > 0)
            {
                f.Gap(S(4f));
                f.Text(QuestText.Credit(e.Credit), _quote);
            }

            f.Gap(S(8f));
            var buttonH = S(34f);
            if (e.State == "offer")
            {
                var accept = QuestMod.Quests.QText.L("qst_accept");
                var decline = QuestMod.Quests.QText.L("qst_decline");
                var gap = S(10f);

                var w = Mathf.Max(S(150f),
                                  Mathf.Max(ButtonWidth(accept, GiltFrameTheme.Primary), ButtonWidth(decline, GiltFrameTheme.Button)));
                w = Mathf.Min(w, (f.Width - gap) * 0.5f);

                if (f.Button(accept, GiltFrameTheme.Primary, w, buttonH, tip: QuestMod.Quests.QText.L("qst_accept_tip")))
                {
                    var quest = e.QuestId;
                    Pending.Enqueue(() => _held?.Accept(quest));
                }
                var save = f.X;
                f.X += w + gap;
                if (f.Button(decline, GiltFrameTheme.Button, w, buttonH, tip: QuestMod.Quests.QText.L("qst_decline_tip")))
                {
                    var quest = e.QuestId;
                    var line = e.Refuse;
                    Pending.Enqueue(() =>
                    {
                        if (line.Length > 0) { Refused[quest] = line; }
                        _held?.Decline(quest);
                    });
                }
                f.X = save;
                f.Y += buttonH;
            }
            else if (e.State == "report")
            {
                var complete = QuestMod.Quests.QText.L("qst_complete");
                var w = Mathf.Min(Mathf.Max(S(150f), ButtonWidth(complete, GiltFrameTheme.Primary)), f.Width);
                var tip = QuestMod.Quests.QText.L(e.AllObjectivesDone ? "qst_complete_tip" : "qst_complete_wait_tip");
                if (f.Button(complete, GiltFrameTheme.Primary, w, buttonH, e.AllObjectivesDone, tip))
                {
                    var quest = e.QuestId;
                    var choice0 = chooser != null ? choice : 0;
                    Pending.Enqueue(() => _held?.TurnIn(quest, choice0));
                }
                f.Y += buttonH;
            }

            // The last refusal, in-voice, where the choice is being made.
            string refusal;
            if (Refused.TryGetValue(e.QuestId, out refusal))
            {
                f.Gap(S(6f));
                f.Text("\"" + refusal + "\"", _quote);
            }

        }

        private static float ButtonWidth(string text, GUIStyle style)
        {
            return Mathf.Ceil(style.CalcSize(new GUIContent(text)).x) + 16f;
        }

        /// <summary>A choice: marked and selected, never coloured to suggest which to take.</summary>
        private static bool DrawOption(Flow f, string text, bool selected)
        {
            var dot = S(12f);
            var indent = dot + S(12f);
            var height = Mathf.Max(S(24f), Mathf.Ceil(_option.CalcHeight(new GUIContent(text), f.Width - indent)) + 6f);

            var pressed = false;
            if (f.Drawing)
            {
                var row = new Rect(f.X, f.Y, f.Width, height);
                pressed = GUI.Button(row, new GUIContent(string.Empty, QuestMod.Quests.QText.L("qst_reward_pick_tip"))
                                                , GiltFrameTheme.Row);
                if (selected) { GiltFrameTheme.DrawSelection(row); }
                var mark = new Rect(f.X + S(6f), f.Y + (height - dot) * 0.5f, dot, dot);
                GiltFrameTheme.DrawDot(mark, GiltFrameTheme.Muted);
                if (selected)
                {
                    // Drawn in, not a font glyph: the cell is there whatever font shipped.
                    var inset = dot * 0.28f;
                    GiltFrameTheme.DrawDot(new Rect(mark.x + inset, mark.y + inset, dot - inset * 2f, dot - inset * 2f),
                                           GiltFrameTheme.GoldBright);
                }
                GUI.Label(new Rect(f.X + indent + S(4f), f.Y, f.Width - indent - S(4f), height), text, _option);
            }
            f.Y += height + 2f;
            return pressed;
        }

        // --------------------------------------------------------------- the journal

        private static Vector2 JournalSize()
        {
            var maxW = Mathf.Min(S(780f), Screen.width * 0.95f);
            var maxH = Mathf.Min(S(560f), Screen.height * 0.9f);
            return new Vector2(maxW, maxH);
        }

        private static void DrawJournal()
        {
            var title = QuestText.Plain(QuestMod.Quests.QText.L("qst_title_journal")).ToUpperInvariant();
            if (JournalWin.Draw(title, JournalHeaderCallback, JournalBodyCallback, null, JournalButtonsCallback,
                                "qst_ui_close", JournalFooter(), "qst_ui_close_tip"))
            {
                CloseAll();
            }
        }

        /// <summary>The hint under the active list.</summary>
        private static string PinHintText { get { return QuestMod.Quests.QText.L("qst_pin_hint"); } }

        /// <summary>The list column's width: a third of the content, never below its floor.</summary>
        private static float JournalListWidth(float contentW)
        {
            return Mathf.Max(S(210f), contentW * 0.33f);
        }

        private static void JournalHeader()
        {
            var journal = _journal;
            if (journal == null) { return; }

            var tabH = S(28f);
            var listW = JournalListWidth(ContentWidth(JournalWin));
            var half = Mathf.Floor((listW - 4f) * 0.5f);
            var activeText = QuestText.Say("qst_tab_active", journal.Active.Count + (journal.MaxActive > 0 ? "/" + journal.MaxActive : ""));
            var doneText = QuestText.Say("qst_tab_finished", journal.Done.Count);
            var activeContent = new GUIContent(activeText, QuestMod.Quests.QText.L("qst_tab_active_tip"));
            var doneContent = new GUIContent(doneText, QuestMod.Quests.QText.L("qst_tab_finished_tip"));
            var t1 = _showFinished ? GiltFrameTheme.Button : GiltFrameTheme.Primary;
            var t2 = _showFinished ? GiltFrameTheme.Primary : GiltFrameTheme.Button;
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(activeContent, t1, GUILayout.Width(Mathf.Max(half, t1.CalcSize(activeContent).x + 16f)), GUILayout.Height(tabH)) && _showFinished)
            {
                Pending.Enqueue(() => { _showFinished = false; _journalListScroll = Vector2.zero; });
            }
            GUILayout.Space(4f);
            if (GUILayout.Button(doneContent, t2, GUILayout.Width(Mathf.Max(half, t2.CalcSize(doneContent).x + 16f)), GUILayout.Height(tabH)) && !_showFinished)
            {
                Pending.Enqueue(() => { _showFinished = true; _journalListScroll = Vector2.zero; });
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(S(6f));
        }

        private static void JournalBody()
        {
            var journal = _journal;
            if (journal == null) { return; }

            var contentW = ContentWidth(JournalWin);
            var gap = S(12f);
            var listW = JournalListWidth(contentW);
            var detW = Mathf.Max(S(100f), contentW - listW - gap);
            var hintHeight = _showFinished ? 0f : Mathf.Ceil(_hint.CalcHeight(new GUIContent(PinHintText), listW)) + S(6f);
            var inner = GiltFrameTheme.Body(new Rect(0, 0, JournalWin.Rect.width, JournalWin.Rect.height));
            var listH = Mathf.Max(S(160f), inner.height - S(90f) - hintHeight);

            // Measure the detail once, at its own width, and size the content to the
            // longer of the two columns.
            var sel = journal.Find(JournalSelectedId(journal));
            var detH = sel != null ? LayJournalQuest(sel, journal, new Flow(detW, false)) : S(70f);
            var height = Mathf.Max(listH + hintHeight, detH);
            var at = GUILayoutUtility.GetRect(contentW, Mathf.Max(1, height));
            if (Event.current.type == EventType.Layout) { return; }

            DrawJournalList(journal, new Rect(at.x, at.y, listW, listH), hintHeight);
            GiltFrameTheme.DrawFill(new Rect(at.x + listW + gap * 0.5f, at.y, 1f, height), GiltFrameTheme.Metal(0.3f));
            DrawJournalDetail(journal, sel, new Rect(at.x + listW + gap, at.y, detW, height));
        }

        private static Vector2 _journalListScroll;

        private static void DrawJournalList(QuestJournal j, Rect viewport, float hintH)
        {
            GiltFrameTheme.DrawInset(viewport);

            var rowH = S(30f);
            var n = _showFinished ? j.Done.Count : j.Active.Count;
            var content = new Rect(0, 0, viewport.width - S(18f), Mathf.Max(n * rowH, viewport.height - 4f));
            _journalListScroll.y += TakeListWheel(viewport);

            _journalListScroll.y = Mathf.Clamp(_journalListScroll.y, 0f, Mathf.Max(0, content.height - viewport.height));
            _journalListScroll = GUI.BeginScrollView(viewport, _journalListScroll, content);

            if (n == 0)
            {
                var msg = _showFinished ? QuestMod.Quests.QText.L("qst_none_finished") : QuestMod.Quests.QText.L("qst_none_active");
                GUI.Label(new Rect(6f, 6f, content.width - 12f, S(60f)), msg, _bodyMuted);
            }
            else if (_showFinished)
            {
                for (int i = 0; i < j.Done.Count; i++)
                {
                    var d = j.Done[i];
                    var row = new Rect(0, i * rowH, content.width, rowH);
                    GUI.Label(new Rect(row.x + 8f, row.y, row.width - 16f, row.height),
                              d.Times > 1 ? QuestText.Say("qst_done_times", d.Title, d.Times) : d.Title, _rowText);
                }
            }
            else
            {
                var selected = JournalSelectedId(j);
                var cb = S(14f);
                for (int i = 0; i < j.Active.Count; i++)
                {
                    var q = j.Active[i];
                    var row = new Rect(0, i * rowH, content.width, rowH);
                    var isSel = q.Id == selected;
                    var pinnable = !q.IsRetired;
                    var on = pinnable && QuestPins.IsPinned(q.Id);

                    // The left strip toggles the pin; the rest of the row selects the quest for the detail pane.
                    var tipPin = QuestMod.Quests.QText.L(on ? "qst_tick_unpin_tip" : "qst_tick_pin_tip");
                    if (pinnable && GUI.Button(new Rect(row.x, row.y, S(32f), row.height), new GUIContent(string.Empty, tipPin), GUIStyle.none))
                    {
                        var pin = q.Id; Pending.Enqueue(() => TogglePin(pin));
                    }
                    if (GUI.Button(row, GUIContent.none, GiltFrameTheme.Row))
                    {
                        var id = q.Id; Pending.Enqueue(() => { _selected = id; _armedAbandon = null; });
                    }
                    if (isSel) { GiltFrameTheme.DrawSelection(row); }
                    if (pinnable)
                    {
                        // The box is drawn in, and toggled by a click on the row's left strip.
                        DrawCheckbox(new Rect(row.x + S(9f), row.y + (row.height - cb) * 0.5f, cb, cb), on);
                    }
                    var chip = q.IsReady ? QuestText.Say("qst_mark_ready") : q.IsRetired ? QuestText.Say("qst_mark_gone") : "";
                    var chipW = chip.Length > 0 ? Mathf.Ceil(_tag.CalcSize(new GUIContent(chip)).x) + 8f : 0f;
                    var labelX = row.x + S(32f);
                    GUI.Label(new Rect(labelX, row.y, row.width - (labelX - row.x) - chipW - 6f, row.height), q.Title, isSel ? _rowBright : _rowText);
                    if (chip.Length > 0) { GUI.Label(new Rect(row.xMax - chipW - 4f, row.y + 5f, chipW, row.height - 5f), chip, TagStyle(q.State)); }
                }
            }

            GUI.EndScrollView();

            if (!_showFinished)
            {
                GUI.Label(new Rect(viewport.x, viewport.yMax + S(4f), viewport.width, hintH - S(4f)), PinHintText, _hint);
            }

        }

        /// <summary>The checkbox: gold on dark when on, a dark inset box when off.</summary>
        private static void DrawCheckbox(Rect r, bool on)
        {
            GiltFrameTheme.DrawFill(r, new Color(0f, 0f, 0f, 0.55f));
            GiltFrameTheme.DrawOutline(r, GiltFrameTheme.Metal(on ? 1f : 0.65f), 1f);
            if (!on) { return; }
            var p = Mathf.Max(3f, r.width * 0.24f);
            GiltFrameTheme.DrawFill(new Rect(r.x + p, r.y + p, r.width - p * 2f, r.height - p * 2f), GiltFrameTheme.GoldBright);
        }

        /// <summary>A pin's one path -- used by both the list's left strip and the detail pane's button, so they can never drift apart; bumps the revision so the tracker redraws now.</summary>
        private static void TogglePin(string questId)
        {
            QuestPins.Toggle(questId);
            _blocksDirty = true;
            PinsRevision++;
        }

        // Recomputed only when the language or the keys change, not every frame.
        private static string _footerText;
        private static string _footerFor;

        private static string JournalFooter()
        {
            var ours = QuestConfig.JournalKey != null ? QuestConfig.JournalKey.Value.ToString() : null;
            var theirs = _held?.SourceJournalKeyText();
            var key = QuestMod.Quests.QText.Language + "|" + ours + "|" + theirs;
            if (_footerText == null || key != _footerFor)
            {
                _footerFor = key;
                _footerText = QuestMod.Quests.QText.L("qst_journal_footer", JournalKeysText(ours, theirs));
            }
            return _footerText;
        }

        // "Esc or H", from whatever is actually bound -- our own key and the source's, once
        // each when they are the same key.
        private static string JournalKeysText(string ours, string theirs)
        {
            var keys = new List<string>(3);
            if (!string.IsNullOrEmpty(ours) && ours != "Not set") { keys.Add(ours); }
            if (!string.IsNullOrEmpty(theirs) && theirs != "Not set" && !keys.Contains(theirs)) { keys.Add(theirs); }
            keys.Add("Esc");
            return keys.Count == 1 ? keys[0]
                   : QuestMod.Quests.QText.L("qst_keys_or", string.Join(", ", keys.GetRange(0, keys.Count - 1).ToArray()), keys[keys.Count - 1]);
        }

        private static string JournalSelectedId(QuestJournal j)
        {
            if (j.Find(_selected) != null) { return _selected; }
            return j.Active.Count > 0 ? j.Active[0].Id : null;
        }

        private static void DrawJournalDetail(QuestJournal j, JournalQuest q, Rect area)
        {
            if (q == null)
            {
                GUI.Label(new Rect(area.x, area.y + S(8f), area.width, S(60f)), j.Active.Count == 0 ? QuestMod.Quests.QText.L("qst_find_work") : QuestMod.Quests.QText.L("qst_pick"), _bodyMuted);
                return;
            }
            LayJournalQuest(q, j, new Flow(area.width, true, area.x, area.y));
        }

        /// <summary>The selected quest's own buttons: pin (unless it is retired) and a two-press abandon.</summary>
        private static void JournalButtons()
        {
            var journal = _journal;
            if (journal == null) { return; }
            var q = journal.Find(JournalSelectedId(journal));
            if (q == null) { return; }
            var quest = q.Id;
            var buttonW = S(130f);

            if (!q.IsRetired)
            {
                var pinned = QuestPins.IsPinned(quest);
                if (SizedButton(pinned ? QuestMod.Quests.QText.L("qst_unpin") : QuestMod.Quests.QText.L("qst_pin"),
                                pinned ? QuestMod.Quests.QText.L("qst_unpin_tip") : QuestMod.Quests.QText.L("qst_pin_tip"),
                                pinned ? GiltFrameTheme.Primary : GiltFrameTheme.Button, buttonW))
                {
                    Pending.Enqueue(() => TogglePin(quest));
                }
                GUILayout.Space(S(6f));
            }

            var armed = _armedAbandon == quest;
            if (SizedButton(armed ? QuestMod.Quests.QText.L("qst_abandon_again") : QuestMod.Quests.QText.L("qst_abandon")
                             , armed ? QuestMod.Quests.QText.L("qst_abandon_again_tip") : QuestMod.Quests.QText.L("qst_abandon_tip")
                             , armed ? GiltFrameTheme.Primary : GiltFrameTheme.Button, buttonW))
            {
                Pending.Enqueue(() =>
                {
                    if (_armedAbandon == quest) { _armedAbandon = null; _held?.Abandon(quest); }
                    else { _armedAbandon = quest; }
                });
            }
        }

        /// <summary>Lays out the selected quest's detail, drawing it when the flow draws; returns its height.</summary>
        private static float LayJournalQuest(JournalQuest q, QuestJournal j, Flow f)
        {
            var top = f.Y;
            f.Gap(S(2f));

            var chip = q.IsReady ? QuestText.Say("qst_ready_to_hand_in")
                       : q.IsRetired ? QuestText.Say("qst_tag_gone")
                       : QuestPins.IsPinned(q.Id) ? QuestText.Say("qst_tag_pinned") : "";
            f.Pair(q.Title, _entryTitle, chip, TagStyle(q.State == "active" ? "" : q.State));

            if (q.GiverName.Length > 0)
            {
                f.Gap(S(2f));
                f.Text(q.GiverTown.Length > 0 ? QuestText.Say("qst_given_by_town", q.GiverName, q.GiverTown) : QuestText.Say("qst_given_by", q.GiverName), _bodyMuted);
            }
            else if (q.GiverNpc.Length > 0)
            {
                f.Gap(S(2f));
                f.Text(QuestText.Say("qst_given_by_unknown"), _bodyMuted);
            }

            if (q.TurnInName.Length > 0)
            {
                f.Text(q.TurnInHint.Length > 0 ? QuestText.Say("qst_hand_in_to_hint", q.TurnInName, q.TurnInHint) : QuestText.Say("qst_hand_in_to", q.TurnInName), _bodyMuted);
            }

            if (q.Text.Length > 0)
            {
                f.Gap(S(6f));
                f.Text(QuestMod.Quests.Engine.EngineText.Resolve(q.Text), _body);
            }

            if (q.Objectives.Count > 0)
            {
                f.Gap(S(8f));
                DrawObjectives(f, q.Objectives);
            }

            DrawRewardLine(f, q.Rewards, false);

            if (q.TimeLeftS >= 0)
            {
                f.Gap(S(4f));
                f.Text(QuestText.Say("qst_time_left", QuestText.Duration(q.TimeLeftS)), _bodyMuted);
            }
            if (q.Credit.Length > 0)
            {
                f.Gap(S(4f));
                f.Text(QuestText.Credit(q.Credit), _quote);
            }

            return f.Y + S(6f) - top;
        }

        // --------------------------------------------------------------------- flow

        /// <summary>One column of the dialog or the journal, laid out top to bottom; the measuring pass and the drawing pass run the same code, so what is measured is what is drawn.</summary>
        private sealed class Flow
        {
            public float X, Y;
            public float Width;
            public bool Drawing;

            public Flow(float width, bool drawing, float x = 0f, float y = 0f)
            {
                Width = width;
                Drawing = drawing;
                X = x;
                Y = y;
            }

            public void Gap(float h) => Y += h;

            public float TextHeight(string text, GUIStyle style, float width)
            {
                return string.IsNullOrEmpty(text) ? 0f : Mathf.Ceil(style.CalcHeight(new GUIContent(text), width));
            }

            public float Text(string text, GUIStyle style, float indent = 0f)
            {
                if (string.IsNullOrEmpty(text)) { return 0f; }
                var width = Width - indent;
                var height = TextHeight(text, style, width);
                if (Drawing) { GUI.Label(new Rect(X + indent, Y, width, height), text, style); }
                Y += height;
                return height;
            }

            /// <summary>A line with its count or state at the right, the two heights shared so they stay on one.</summary>
            public void Pair(string left, GUIStyle leftStyle, string right, GUIStyle rightStyle, float indent = 0f)
            {
                var rightW = string.IsNullOrEmpty(right) ? 0f : Mathf.Ceil(rightStyle.CalcSize(new GUIContent(right)).x) + S(8f);
                var width = Width - indent - rightW;
                var height = Mathf.Max(TextHeight(left, leftStyle, width),
                                       string.IsNullOrEmpty(right) ? 0f : Mathf.Ceil(rightStyle.CalcHeight(new GUIContent(right), rightW)));
                if (Drawing)
                {
                    if (!string.IsNullOrEmpty(left)) { GUI.Label(new Rect(X + indent, Y, width, height), left, leftStyle); }
                    if (!string.IsNullOrEmpty(right)) { GUI.Label(new Rect(X + Width - rightW, Y, rightW, height), right, rightStyle); }
                }
                Y += height;
            }

            public bool Button(string label, GUIStyle style, float width, float height, bool enabled = true, string tip = null)
            {
                var pressed = false;
                if (Drawing)
                {
                    var save = GUI.enabled;
                    GUI.enabled = save && enabled;
                    pressed = GUI.Button(new Rect(X, Y, width, height), new GUIContent(label, tip ?? string.Empty), style);
                    GUI.enabled = save;
                }
                return pressed;
            }

            public void Rule()
            {
                if (Drawing) { GiltFrameTheme.DrawFill(new Rect(X, Y + S(4f), Width, 1f), GiltFrameTheme.Metal(0.3f)); }
                Y += S(9f);
            }
        }
    }
}
