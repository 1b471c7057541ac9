/*
 * Lays out and paints a translucent overlay of pinned quest blocks, and lets the player drag it to
 * a new spot. Measure builds a per-frame list of positioned text and dot items in the shared Items
 * list, cached by frame, scale and preview flag. Paint draws that list at a screen position, so it
 * depends on Measure's latest layout. Draw runs every frame: it checks host, config and game HUD
 * state, measures, places the panel from saved screen fractions, handles dragging and paints. A
 * finished drag writes the panel's right edge and top edge back to config as rounded screen
 * fractions.
 */
using System;
using System.Collections.Generic;
using QuestMod.Configuration;
using QuestMod.Quests;
using UnityEngine;

namespace QuestMod.UI
{
    /// The pinned-quest readout: small translucent overlay, one block per pinned
    /// quest — title, objectives with progress counts, live status line.
    /// It can be dragged while the cursor is free; its place is stored as screen fractions.
    internal static class QuestTrackerReadout
    {
        /// <summary>
        /// Scaled copies of theme styles, rebuilt by EnsureStyles; _source is the theme Header
        /// instance they were copied from, so a replaced theme can be noticed.
        /// </summary>
        static GUIStyle _head, _line, _done, _count, _status, _ready, _source;
        static float _scale = float.NaN;
        /// <summary>
        /// The panel's screen rect from the latest Draw, reset to an empty rect on any frame the
        /// tracker is not shown.
        /// </summary>
        internal static Rect LastRect { get; private set; }
        static bool _dragging;
        /// <summary>
        /// _grab is the cursor's offset from the panel's top-left at the moment of grabbing;
        /// _dragRect is the live rect during a drag, which Place uses instead of the saved
        /// fractions.
        /// </summary>
        static Vector2 _grab;
        static Rect _dragRect;
        static Vector2 _size;
        static bool _layoutPreview;
        /// <summary>
        /// Sample block for the layout preview, cached together with the language it was localized
        /// in.
        /// </summary>
        static List<TrackerBlock> _previewBlocks;
        static string _previewLanguage;

        static readonly Color DoneGreen = new Color(0.53f, 0.82f, 0.47f, 1f);
        static readonly Color PanelColour = new Color(0.075f, 0.065f, 0.051f, 1f);
        /// <summary>
        /// Items shared by Measure and Paint; every At is relative to the panel's top-left corner.
        /// </summary>
        static readonly List<Item> Items = new List<Item>();
        /// <summary>
        /// Measure's cache key: the NaN scale and frame -1 never match, so the first call always
        /// lays out.
        /// </summary>
        static int _layoutFrame = -1;
        static float _layoutScale = float.NaN;
        /// <summary>
        /// Dot items use At and DotColour; all other items use At, Text and Style.
        /// </summary>
        struct Item
        {
            public Rect At;
            public string Text;
            public GUIStyle Style;
            public bool Dot;
            public Color DotColour;
        }

        static List<TrackerBlock> PreviewBlocks
        {
            get
            {
                // Rebuilt when the language changes, so the preview text follows the current
                // language.
                if (_previewBlocks == null || _previewLanguage != QText.Language)
                {
                    TrackerBlock block = new TrackerBlock
                    {
                        Title = QText.L("qst_hud_preview_title")
                    };
                    block.Objectives.Add(new QuestObjective
                    {
                        Id = "tick",
                        Kind = "talk",
                        Label = QText.L("qst_hud_preview_objective"),
                        Have = 0,
                        Need = 1
                    });
                    _previewBlocks = new List<TrackerBlock> { block };
                    _previewLanguage = QText.Language;
                }
                return _previewBlocks;
            }
        }

        internal static Vector2 Measure(float scale, bool preview)
        {
            // Clamping happens before the cache check, so out-of-range scales reuse the layout of
            // their clamped value.
            scale = Mathf.Clamp(scale, 0.5f, 3f);
            // Draw and Paint both call Measure in the same frame, so the second call returns the
            // cached size and Items.
            if (_layoutFrame == Time.frameCount && Mathf.Approximately(_layoutScale, scale) &&
                _layoutPreview == preview)
                return _size;
            _layoutFrame = Time.frameCount;
            _layoutScale = scale;
            _layoutPreview = preview;

            // A zero size means nothing to draw; Paint and Draw both return early on it.
            Items.Clear();
            _size = Vector2.zero;
            List<TrackerBlock> blocks = QuestWindows.PinnedBlocks;
            // Overflow is the number of pinned quests without a block here, reported by a note at
            // the bottom.
            int overflow = QuestWindows.PinnedOverflow;
            if (blocks.Count == 0)
            {
                // With nothing pinned, only the layout preview shows a sample.
                if (!preview) return _size;
                blocks = PreviewBlocks;
                overflow = 0;
            }

            // The theme is applied before EnsureStyles, so a replaced Header style is detected and
            // the styles are rebuilt.
            QuestConfig.ApplyTheme();
            EnsureStyles(scale);
            string overflowNote = overflow > 0
                ? QText.L("qst_hud_more_pinned", overflow) : "";
            // Spacing goes through Px, so it follows both theme scaling and tracker scale in whole
            // pixels.
            float pad = Px(7f, scale);
            float textGap = Px(10f, scale);
            float dotSize = Px(8f, scale);
            float dotGap = Px(6f, scale);
            float minWidth = Px(150f, scale);
            float maxWidth = Px(320f, scale);
            float blockGap = Px(8f, scale);
            float lineHeight = TextHeight(_line) + Px(2f, scale);
            float titleHeight = TextHeight(_head) + Px(3f, scale);

            // First pass finds the natural width: the widest title, objective row (dot, gap,
            // label, gap, count), status or note, never below minWidth, then capped at maxWidth.
            // With unit theme scaling and scale 1, a widest row of 260 gives width 260, and a
            // 400-wide title gives 320.
            float natural = minWidth;
            foreach (TrackerBlock block in blocks)
            {
                natural = Mathf.Max(natural, TextWidth(_head, block.Title));
                foreach (QuestObjective objective in block.Objectives)
                    natural = Mathf.Max(natural,
                        dotSize + dotGap + TextWidth(_line, Label(objective)) +
                        textGap + TextWidth(_count, QuestText.Count(objective)));
                if (block.Status.Length > 0)
                    natural = Mathf.Max(natural, TextWidth(_status, block.Status));
            }
            if (overflowNote.Length > 0)
                natural = Mathf.Max(natural, TextWidth(_status, overflowNote));
            float width = Mathf.Min(natural, maxWidth);
            // Second pass places items top-down; y is the running bottom edge, starting below the
            // top pad.
            float x = pad;
            float y = pad;
            for (int index = 0; index < blocks.Count; index++)
            {
                TrackerBlock block = blocks[index];
                Items.Add(new Item
                {
                    At = new Rect(x, y, width, titleHeight),
                    Text = Fit(block.Title, _head, width),
                    Style = _head
                });
                y += titleHeight;
                foreach (QuestObjective objective in block.Objectives)
                {
                    string count = QuestText.Count(objective);
                    float countWidth = TextWidth(_count, count);
                    // The label gets whatever remains after the dot, gap and count, with a floor
                    // of Px(20).
                    float labelWidth = Mathf.Max(
                        Px(20f, scale),
                        width - (dotSize + dotGap) - textGap - countWidth);
                    Items.Add(new Item
                    {
                        At = new Rect(x + 1f, y + (lineHeight - dotSize) * 0.5f,
                            dotSize, dotSize),
                        Dot = true,
                        DotColour = objective.Done
                            ? DoneGreen
                            : SharedUI.GiltFrameTheme.Metal(0.55f)
                    });
                    Items.Add(new Item
                    {
                        At = new Rect(x + dotSize + dotGap, y, labelWidth, lineHeight),
                        Text = Fit(Label(objective), _line, labelWidth),
                        Style = objective.Done ? _done : _line
                    });
                    Items.Add(new Item
                    {
                        At = new Rect(x + width - countWidth, y, countWidth, lineHeight),
                        Text = count,
                        Style = _count
                    });
                    y += lineHeight;
                }
                // More counts objectives this block does not list; the line sits under the label
                // column.
                if (block.More > 0)
                {
                    Items.Add(new Item
                    {
                        At = new Rect(x + dotSize + dotGap, y, width, lineHeight),
                        Text = QText.L("qst_hud_more", block.More),
                        Style = _status
                    });
                    y += lineHeight;
                }
                if (block.Status.Length > 0)
                {
                    // A ready quest's status uses the bold gold style.
                    GUIStyle style = block.Ready ? _ready : _status;
                    Items.Add(new Item
                    {
                        At = new Rect(x, y, width, lineHeight),
                        Text = Fit(block.Status, style, width),
                        Style = style
                    });
                    y += lineHeight;
                }
                // The gap goes only between blocks, not after the last one.
                if (index < blocks.Count - 1)
                    y += blockGap;
            }
            if (overflowNote.Length > 0)
            {
                y += blockGap;
                Items.Add(new Item
                {
                    At = new Rect(x, y, width, lineHeight),
                    Text = overflowNote,
                    Style = _status
                });
                y += lineHeight;
            }
            // y already includes the top pad and every row, so only the bottom pad is added; the
            // width gets a pad on each side.
            _size = new Vector2(pad * 2f + width, y + pad);
            return _size;
        }

        internal static void Paint(float x, float y, float width, float height,
            float scale, bool preview, bool outline)
        {
            Vector2 metrics = Measure(scale, preview);
            if (metrics.x <= 0f || metrics.y <= 0f) return;
            Color oldColor = GUI.color;
            Rect panel = new Rect(x, y, metrics.x, metrics.y);
            // Falls back to 0.45 when the config entry is missing; at 0.01 or below, neither fill
            // nor frame is drawn.
            float opacity = QuestConfig.TrackerOpacity != null
                ? Mathf.Clamp01(QuestConfig.TrackerOpacity.Value) : 0.45f;
            if (opacity > 0.01f)
            {
                SharedUI.GiltFrameTheme.DrawFill(panel,
                    new Color(PanelColour.r, PanelColour.g, PanelColour.b, opacity));
                // Frame brightness follows opacity: 0.45 gives Metal(0.14).
                SharedUI.GiltFrameTheme.DrawOutline(panel,
                    SharedUI.GiltFrameTheme.Metal(0.2f * opacity + 0.05f), 1f);
            }
            // Draw asks for this outline while the cursor is free, and it brightens during a drag.
            if (outline)
                SharedUI.GiltFrameTheme.DrawOutline(panel,
                    SharedUI.GiltFrameTheme.Metal(_dragging ? 0.8f : 0.35f), 1f);
            for (int index = 0; index < Items.Count; index++)
            {
                Item item = Items[index];
                // Offsets the panel-relative item rects to the given position.
                Rect at = new Rect(x + item.At.x, y + item.At.y, item.At.width, item.At.height);
                if (item.Dot)
                    SharedUI.GiltFrameTheme.DrawDot(at, item.DotColour);
                else
                    SharedUI.GiltFrameTheme.DrawShadowed(at, item.Text, item.Style);
            }
            // Restores the colour captured on entry, so drawing after the readout starts from the
            // same GUI colour.
            GUI.color = oldColor;
        }

        /// Called every frame; does nothing unless the tracker is on and there is
        /// something to show.
        public static void Draw()
        {
            // Cleared first, so every early return leaves LastRect empty.
            LastRect = default(Rect);
            if (QuestingQuestAPI.PinnedHeldByAHost)
            {
                // A host holds the readout now. Do not leave a half-dragged rect behind
                // for when the API releases it.
                _dragging = false;
                return;
            }
            if (QuestConfig.Tracker == null || !QuestConfig.Tracker.Value) return;

            // Hidden with the game's HUD, and while the menu or the map is open.
            if (Hud.IsUserHidden() || Menu.IsVisible() || Minimap.IsOpen())
            {
                _dragging = false;
                return;
            }

            float scale = Mathf.Clamp(QuestConfig.TrackerScale.Value, 0.5f, 3f);
            Vector2 metrics = Measure(scale, false);
            // A zero width means nothing is pinned; any running drag is dropped.
            if (metrics.x <= 0f) { _dragging = false; return; }
            Rect rect = Place(metrics.x, metrics.y);
            HandleDrag(ref rect);
            LastRect = rect;
            Paint(rect.x, rect.y, rect.width, rect.height, scale, false,
                Cursor.visible);
        }

        /// <summary>
        /// During a drag, the panel follows _dragRect. Otherwise TrackerX is the screen fraction of
        /// the right edge and the panel extends left from it, while TrackerY is the top. For
        /// example, X 0.95 on a 1920-wide screen with width 260 gives x = 1824 − 260 = 1564.
        /// </summary>
        static Rect Place(float w, float h)
        {
            if (_dragging)
                return Clamp(new Rect(_dragRect.x, _dragRect.y, w, h));
            float x = Mathf.Clamp01(QuestConfig.TrackerX.Value) * Screen.width - w;
            float y = Mathf.Clamp01(QuestConfig.TrackerY.Value) * Screen.height;
            return Clamp(new Rect(x, y, w, h));
        }

        /// <summary>
        /// Keeps the whole rect on screen; a rect larger than the screen is pinned at 0.
        /// </summary>
        static Rect Clamp(Rect r)
        {
            r.x = Mathf.Clamp(r.x, 0f, Mathf.Max(0f, Screen.width - r.width));
            r.y = Mathf.Clamp(r.y, 0f, Mathf.Max(0f, Screen.height - r.height));
            return r;
        }

        /// Grab-drag with a free cursor, read straight from the event. A quest window
        /// under the cursor keeps the grab unless a drag is already running; hiding the
        /// cursor or releasing the button ends the drag and stores the position.
        static void HandleDrag(ref Rect r)
        {
            Event e = Event.current;
            if (e == null) return;
            // Grabbing needs a free cursor. An open quest window under the cursor blocks a new
            // grab but not a drag already running.
            bool grab = Cursor.visible &&
                !(QuestWindows.WindowOpen && QuestWindows.PanelRect.Contains(e.mousePosition) && !_dragging);
            if (!grab)
            {
                // Hiding the cursor mid-drag ends the drag and saves where the panel is.
                if (_dragging && !Cursor.visible) EndDrag(r);
                return;
            }

            // A left press inside the panel starts the drag; Use stops other controls from also
            // taking the press.
            if (e.type == EventType.MouseDown && e.button == 0 &&
                r.Contains(e.mousePosition))
            {
                _dragging = true;
                _grab = e.mousePosition - new Vector2(r.x, r.y);
                _dragRect = r;
                e.Use();
            }
            else if (_dragging && e.type == EventType.MouseDrag)
            {
                // Moves with the cursor while keeping the original grab offset.
                r.x = e.mousePosition.x - _grab.x;
                r.y = e.mousePosition.y - _grab.y;
                r = Clamp(r);
                _dragRect = r;
                e.Use();
            }
            else if (_dragging &&
                (e.rawType == EventType.MouseUp || !Input.GetMouseButton(0)))
            {
                // rawType still reports MouseUp after another control used the event, and the
                // button check ends a drag whose MouseUp never reached this code.
                EndDrag(r);
            }
        }

        static void EndDrag(Rect r)
        {
            _dragging = false;
            // Guards the divisions below against a zero-sized screen.
            if (Screen.width < 1 || Screen.height < 1) return;
            // Right edge 1824 on 1920 stores 0.95, and top 54 on 1080 stores 0.05; both are
            // rounded to three decimals.
            float fractionX = Mathf.Round(
                Mathf.Clamp01(r.xMax / Screen.width) * 1000f) / 1000f;
            float fractionY = Mathf.Round(
                Mathf.Clamp01(r.y / Screen.height) * 1000f) / 1000f;
            // Writes only changed values, so a click without movement leaves config untouched.
            if (!Mathf.Approximately(QuestConfig.TrackerX.Value, fractionX))
                QuestConfig.TrackerX.Value = fractionX;
            if (!Mathf.Approximately(QuestConfig.TrackerY.Value, fractionY))
                QuestConfig.TrackerY.Value = fractionY;
        }

        static void EnsureStyles(float scale)
        {
            // Rebuilds only when the theme's Header instance was replaced or the scale changed.
            if (_head != null && _source == SharedUI.GiltFrameTheme.Header &&
                Mathf.Approximately(_scale, scale)) return;
            _source = SharedUI.GiltFrameTheme.Header;
            _scale = scale;
            _head = Scaled(SharedUI.GiltFrameTheme.Header, scale);
            _line = Scaled(SharedUI.GiltFrameTheme.Key, scale);
            _done = Scaled(SharedUI.GiltFrameTheme.Key, scale);
            _count = Scaled(SharedUI.GiltFrameTheme.Key, scale);
            _status = Scaled(SharedUI.GiltFrameTheme.Key, scale);
            _ready = Scaled(SharedUI.GiltFrameTheme.Key, scale);
            // Rich text is off, so angle brackets in quest text show as typed.
            foreach (GUIStyle style in new[] { _head, _line, _done, _count, _status, _ready })
                style.richText = false;
            _line.normal.textColor = SharedUI.GiltFrameTheme.Parchment;
            _done.normal.textColor = DoneGreen;
            _count.alignment = TextAnchor.MiddleRight;
            _status.fontStyle = FontStyle.Italic;
            _ready.normal.textColor = SharedUI.GiltFrameTheme.GoldBright;
            _ready.fontStyle = FontStyle.Bold;
        }

        static GUIStyle Scaled(GUIStyle source, float scale)
        {
            // Font size is scaled with a minimum of 8 (14 at 0.5 gives 7, raised to 8). Wrapping
            // is off, so Fit alone controls line length.
            return new GUIStyle(source)
            {
                fontSize = Mathf.Max(8, Mathf.RoundToInt(source.fontSize * scale)),
                wordWrap = false, clipping = TextClipping.Overflow
            };
        }

        static float Px(float v, float scale)
        {
            return Mathf.Round(SharedUI.GiltFrameTheme.S(v) * scale);
        }

        static float TextHeight(GUIStyle style)
        {
            // "Ag" covers ascenders and descenders, so the row height does not depend on the text.
            return Mathf.Ceil(style.CalcSize(new GUIContent("Ag")).y);
        }

        static float TextWidth(GUIStyle style, string text)
        {
            return Mathf.Ceil(style.CalcSize(new GUIContent(text)).x);
        }

        static string Label(QuestObjective o)
        {
            // Falls back to the objective's Id when its label is empty.
            return o.Label.Length > 0 ? o.Label : o.Id;
        }

        /// <summary>
        /// Returns fitting text unchanged; null becomes empty. Otherwise it binary-searches the
        /// longest prefix that still fits with "..." appended. mid rounds up so low = mid always
        /// advances, and trailing spaces are trimmed before the dots. If even one character does
        /// not fit, "..." alone is returned, even when wider than maxWidth.
        /// </summary>
        static string Fit(string text, GUIStyle style, float maxWidth)
        {
            if (string.IsNullOrEmpty(text) || TextWidth(style, text) <= maxWidth)
                return text ?? "";
            const string tail = "...";
            int low = 0, high = text.Length;
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                if (TextWidth(style, text.Substring(0, mid) + tail) <= maxWidth)
                    low = mid;
                else
                    high = mid - 1;
            }
            return low > 0 ? text.Substring(0, low).TrimEnd() + tail : tail;
        }
    }
}
