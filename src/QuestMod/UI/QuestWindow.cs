/*
 * Runs one movable IMGUI window around header, body and button callbacks supplied by the caller.
 * Open sizes the window and restores its position from config entries. Draw is called every frame:
 * it runs queued changes, draws through GUI.Window with DrawWindow as the callback, and saves a
 * moved position once the left button is up. The callback receives only an id, so Draw stores its
 * arguments in fields that DrawWindow reads. Exceptions from callbacks and queued changes are
 * logged rather than propagated, except IMGUI's ExitGUIException.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using QuestMod.Configuration;
using QuestMod.Quests;
using UnityEngine;

namespace QuestMod.UI
{
    /// One draggable QuestMod window: its position lives in config entries passed in
    /// by the caller, it draws the shared GiltFrameTheme chrome, an optional status
    /// line, a Close button bottom-right, a footer line and a floating hover tooltip.
    internal sealed class QuestWindow
    {
        readonly string _id;
        /// <summary>
        /// IMGUI window id, taken from the hash of the id string.
        /// </summary>
        readonly int _guiId;
        /// <summary>
        /// These delegates are called on each use, so size and config entries are read fresh;
        /// _legacyFractions makes saved values of 1 or less read as fractions.
        /// </summary>
        readonly Func<Vector2> _designSize;
        readonly Func<ConfigEntry<float>> _x;
        readonly Func<ConfigEntry<float>> _y;
        readonly bool _legacyFractions;

        Rect _rect;
        bool _open;
        /// <summary>
        /// Set when GUI.Window moved the rect, cleared when the position is saved.
        /// </summary>
        bool _positionDirty;
        bool _closeClicked;
        Vector2 _bodyScroll;
        /// <summary>
        /// The frame on which IMGUI delivered a ScrollWheel event to this window; ScrollBodyByWheel
        /// skips that frame so the body is not scrolled twice.
        /// </summary>
        int _imguiWheelFrame = -1;
        // Queued changes: run at the top of the next draw.
        readonly List<Action> _queued = new List<Action>();
        // Captured per draw for the window function.
        Action _header, _body, _buttons;
        string _title, _status, _closeKey, _footerKey, _closeTipKey;

        /// The last tooltip text painted, and the frame it was painted on.
        internal static string LastTipDrawn;
        internal static int LastTipFrame = -1;

        /// designSize is capped to the screen; a missing or negative saved position
        /// centres the window.
        public QuestWindow(string id, Func<Vector2> designSize,
            Func<ConfigEntry<float>> x, Func<ConfigEntry<float>> y, bool legacyFractions = false)
        {
            _id = id;
            _guiId = id.GetHashCode();
            _designSize = designSize;
            _x = x;
            _y = y;
            _legacyFractions = legacyFractions;
        }

        public string Id { get { return _id; } }
        public Rect Rect { get { return _rect; } }
        public bool IsOpen { get { return _open; } }

        /// GUIContent carrying a native hover tooltip.
        public static GUIContent Tip(string text, string tip)
        {
            return new GUIContent(text, tip);
        }

        public void Open()
        {
            // Reopening starts from the top of the body, with no pending click, move or queued
            // change.
            _bodyScroll = Vector2.zero;
            _positionDirty = false;
            _closeClicked = false;
            _queued.Clear();
            Vector2 size = Size();
            _rect.width = size.x;
            _rect.height = size.y;
            // Each axis comes from its config entry, and FitToScreen then keeps the window on
            // screen.
            _rect.x = Saved(_x(), Screen.width, size.x);
            _rect.y = Saved(_y(), Screen.height, size.y);
            FitToScreen();
            _open = true;
            QuestWindowRegistry.Opening(_id);
        }

        public void Close()
        {
            if (!_open) return;
            _open = false;
            // A pending move is saved before the queue is dropped.
            SavePositionIfMoved();
            _queued.Clear();
        }

        /// The change runs at the top of the next draw.
        public void Queue(Action change)
        {
            if (change != null) _queued.Add(change);
        }

        public void RunQueued()
        {
            if (_queued.Count == 0) return;
            // Runs a copy and clears first, so changes queued while running wait for the next
            // draw; a failing change is logged and the rest still run.
            Action[] pending = _queued.ToArray();
            _queued.Clear();
            foreach (Action change in pending)
                try { change(); }
                catch (Exception e)
                {
                    if (Plugin.Log != null)
                        Plugin.Log.LogError("window " + _id +
                            ": a queued change failed (non-fatal). " + e);
                }
        }

        /// Per-frame draw; returns true when the Close button was clicked.
        public bool Draw(string title, Action header, Action body, string status,
            Action buttons = null, string closeKey = "qst_ui_close", string footerKey = "qst_ui_footer",
            string closeTipKey = "qst_ui_close_tip")
        {
            if (!_open) return false;
            // Stored for DrawWindow, which GUI.Window calls with only an id.
            _title = title;
            _header = header;
            _body = body;
            _status = status;
            _buttons = buttons;
            _closeKey = closeKey;
            _footerKey = footerKey;
            _closeTipKey = closeTipKey;

            RunQueued();
            // A queued change may have closed the window.
            if (!_open) return false;
            // The Close button sets this inside an earlier GUI.Window callback, so a click is
            // returned by the following Draw; clearing it reports each click once.
            bool clicked = _closeClicked;
            _closeClicked = false;
            // Applies any change in design size or screen size before drawing.
            FitToScreen();
            ScrollBodyByWheel();
            Rect beforeWindow = _rect;
            _rect = GUI.Window(_guiId, _rect, DrawWindow, GUIContent.none,
                GUIStyle.none);
            // GUI.Window returns the dragged rect; a move is clamped and marked for saving.
            if (_rect.x != beforeWindow.x || _rect.y != beforeWindow.y)
            {
                FitToScreen();
                _positionDirty = true;
            }
            // Saving waits until the left button is up, so a drag does not write config every
            // frame.
            if (_positionDirty && !Input.GetMouseButton(0))
                SavePositionIfMoved();
            return clicked;
        }

        void ScrollBodyByWheel()
        {
            Event e = Event.current;
            // Runs once per frame on Repaint, and not on a frame where IMGUI already scrolled the
            // view itself.
            if (e == null || e.type != EventType.Repaint ||
                _imguiWheelFrame == Time.frameCount) return;
            float turns = QuestWindowRegistry.Wheel;
            if (Mathf.Abs(turns) < 0.0001f || !_rect.Contains(e.mousePosition)) return;
            // 400 pixels per unit of wheel, with positive values scrolling up: −0.1 moves down 40;
            // the top stops at 0.
            _bodyScroll.y = Mathf.Max(0f, _bodyScroll.y - turns * 400f);
        }

        void DrawWindow(int id)
        {
            // Cleared so only this window's controls can supply the tooltip drawn below.
            GUI.tooltip = String.Empty;
            Rect local = new Rect(0f, 0f, _rect.width, _rect.height);
            if (Event.current != null &&
                Event.current.type == EventType.ScrollWheel)
                _imguiWheelFrame = Time.frameCount;

            SharedUI.GiltFrameTheme.DrawWindow(local, _title ?? "");

            GUILayout.BeginArea(SharedUI.GiltFrameTheme.Body(local));
            GUILayout.BeginVertical();
            Safe(_header);
            // The body scroll view takes the remaining height, so the buttons and the
            // footer stay in place whatever the content.
            _bodyScroll = GUILayout.BeginScrollView(_bodyScroll, false, false,
                GUIStyle.none, GUI.skin.verticalScrollbar, GUIStyle.none,
                GUILayout.ExpandHeight(true));
            Safe(_body);
            GUILayout.EndScrollView();
            if (!string.IsNullOrEmpty(_status))
            {
                GUILayout.Space(4f);
                GUILayout.Label(_status, StatusStyle);
            }
            GUILayout.Space(4f);
            GUILayout.BeginHorizontal();
            Safe(_buttons);
            GUILayout.FlexibleSpace();
            if (!string.IsNullOrEmpty(_closeKey))
            {
                GUIContent closeContent = new GUIContent(
                    QText.L(_closeKey),
                    QText.L(string.IsNullOrEmpty(_closeTipKey) ? "qst_ui_close_tip" : _closeTipKey));
                // At least S(140) wide, or the label's width plus 16 when that is larger.
                float width = Mathf.Max(SharedUI.GiltFrameTheme.S(140f),
                    SharedUI.GiltFrameTheme.Button.CalcSize(closeContent).x + 16f);
                if (GUILayout.Button(closeContent,
                    SharedUI.GiltFrameTheme.Button, GUILayout.Width(width)))
                    _closeClicked = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
            GUILayout.EndArea();
            // The footer is drawn outside the layout area, on the theme's footer line.
            if (!string.IsNullOrEmpty(_footerKey))
                GUI.Label(SharedUI.GiltFrameTheme.FooterLine(local),
                    QText.L(_footerKey), SharedUI.GiltFrameTheme.Footer);

            // Drawn after all controls, so the tooltip paints on top of them.
            DrawFloatingTooltip(local);

            // Registered last, so controls drawn earlier take their clicks first and the rest of
            // the window acts as a drag handle.
            GUI.DragWindow(new Rect(0f, 0f, local.width, local.height));
        }

        static GUIStyle _statusStyle;
        static GUIStyle StatusStyle
        {
            get
            {
                // Rebuilt when the theme's Key font or size changes; wrapping lets a long status
                // take several lines.
                if (_statusStyle == null ||
                    _statusStyle.font != SharedUI.GiltFrameTheme.Key.font ||
                    _statusStyle.fontSize != SharedUI.GiltFrameTheme.Key.fontSize)
                    _statusStyle = new GUIStyle(SharedUI.GiltFrameTheme.Key)
                { wordWrap = true };
                return _statusStyle;
            }
        }

        void Safe(Action draw)
        {
            if (draw == null) return;
            // ExitGUIException is rethrown because IMGUI uses it to abort the current GUI pass;
            // other errors are logged and the window keeps drawing.
            try { draw(); }
            catch (ExitGUIException) { throw; }
            catch (Exception e)
            {
                if (Plugin.Log != null) Plugin.Log.LogWarning("window " + _id + ": " + e.Message);
            }
        }

        static GUIStyle _tooltipStyle;

        static void DrawFloatingTooltip(Rect win)
        {
            // LastTipDrawn and LastTipFrame change only on Repaint, the pass that actually paints.
            if (string.IsNullOrEmpty(GUI.tooltip)) return;
            if (Event.current.type == EventType.Repaint)
            {
                LastTipDrawn = GUI.tooltip;
                LastTipFrame = Time.frameCount;
            }
            // Built lazily, and rebuilt if the background texture is gone.
            if (_tooltipStyle == null || _tooltipStyle.normal.background == null)
            {
                // Opaque dark fill behind the tooltip text.
                Texture2D bg = new Texture2D(1, 1);
                bg.SetPixel(0, 0, new Color(0.100f, 0.080f, 0.050f, 0.97f));
                bg.Apply();
                _tooltipStyle = new GUIStyle(SharedUI.GiltFrameTheme.Note)
                {
                    wordWrap = true,
                    padding = new RectOffset(9, 9, 7, 7),
                    normal = { background = bg, textColor = new Color(0.92f, 0.87f, 0.74f, 1f) }
                };
            }
            GUIContent content = new GUIContent(GUI.tooltip);
            // S(300) wide, but kept 24 pixels narrower than the window.
            float width = Mathf.Min(SharedUI.GiltFrameTheme.S(300f), win.width - 24f);
            float height = _tooltipStyle.CalcHeight(content, width);
            Vector2 mouse = Event.current.mousePosition;
            // Placed below-right of the cursor. With a 480-wide window, a 300-wide tip and the
            // mouse at x 400, xMax 716 passes 472, so x becomes 172. If it passes the bottom, it
            // flips above the cursor.
            Rect at = new Rect(mouse.x + 16f, mouse.y + 24f, width, height);
            if (at.xMax > win.width - 8f) at.x = Mathf.Max(8f, win.width - 8f - width);
            if (at.yMax > win.height - 8f) at.y = mouse.y - height - 10f;
            GUI.Label(at, content, _tooltipStyle);
        }

        Vector2 Size()
        {
            // Defaults to 480×420 without a size delegate. Each axis is capped to the screen, but
            // the cap is never below 200: 800 on a 640-wide screen gives 640.
            Vector2 size = _designSize != null ? _designSize() : new Vector2(480f, 420f);
            return new Vector2(
                Mathf.Min(size.x, Mathf.Max(200f, Screen.width)),
                Mathf.Min(size.y, Mathf.Max(200f, Screen.height)));
        }

        float Saved(ConfigEntry<float> entry, float screen, float size)
        {
            float saved = entry != null ? entry.Value : -1f;
            // Centring example: a 1920 screen and width 480 give x = 720.
            if (saved < 0f) return (screen - size) * 0.5f;
            // Values still stored as 0..1 fractions are read as the window's centre.
            if (_legacyFractions && saved <= 1f) return saved * screen - size * 0.5f;
            return saved;
        }

        void FitToScreen()
        {
            // Skips clamping while the screen reports no size.
            if (Screen.width < 1 || Screen.height < 1) return;
            Vector2 size = Size();
            _rect.width = size.x;
            _rect.height = size.y;
            _rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - _rect.width));
            _rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - _rect.height));
        }

        void SavePositionIfMoved()
        {
            if (!_positionDirty) return;
            _positionDirty = false;
            ConfigEntry<float> xEntry = _x();
            ConfigEntry<float> yEntry = _y();
            if (xEntry == null || yEntry == null) return;
            // Stored as whole pixels; in legacy mode a floor of 2 keeps a saved value from reading
            // back as a fraction on the next Open.
            float rx = Mathf.Round(_rect.x);
            float ry = Mathf.Round(_rect.y);
            if (_legacyFractions) { rx = Mathf.Max(2f, rx); ry = Mathf.Max(2f, ry); }
            // Writes only values that changed.
            if (xEntry.Value != rx) xEntry.Value = rx;
            if (yEntry.Value != ry) yEntry.Value = ry;
        }
    }
}
