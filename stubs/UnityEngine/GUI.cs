/*
 * Stand-in for Unity's immediate-mode GUI (not Unity's code): there is no screen here, so nothing is
 * painted. Rects, colours and styles hold their values, text is measured at half its font size per
 * character, windows run their callback, and a button reports a mouse press inside it on the
 * current event.
 */
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color yellow => new Color(1, 0.92f, 0.016f);
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight }
    public enum FontStyle { Normal, Bold, Italic }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { MouseDown, MouseUp, MouseDrag, ScrollWheel, Repaint, Layout }

    public class Font { }

    public class Texture2D
    {
        private readonly Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; _pixels = new Color[width * height]; }
        public int width { get; }
        public int height { get; }
        public void SetPixel(int x, int y, Color c) => _pixels[y * width + x] = c;
        public void Apply() { }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public class GUIContent
    {
        public string text, tooltip;
        public GUIContent(string text, string tooltip = "") { this.text = text; this.tooltip = tooltip; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyleState
    {
        public Color textColor = Color.white;
        public Texture2D background;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public Font font;
        public int fontSize = 14;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public float fixedWidth;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; clipping = other.clipping; padding = other.padding;
            fixedWidth = other.fixedWidth;
        }
        public static GUIStyle none => new GUIStyle();

        /// <summary>
        /// Text is measured as half the font size per character, unlike Unity, which measures the
        /// font's glyphs.
        /// </summary>
        private float CharWidth => fontSize * 0.5f;
        private float LineHeight => fontSize * 1.2f;

        public Vector2 CalcSize(GUIContent content) =>
            new Vector2((content.text ?? "").Length * CharWidth + padding.left + padding.right, LineHeight + padding.top + padding.bottom);

        public float CalcHeight(GUIContent content, float width)
        {
            var perLine = Math.Max(1, (int)((width - padding.left - padding.right) / CharWidth));
            var lines = wordWrap ? Math.Max(1, ((content.text ?? "").Length + perLine - 1) / perLine) : 1;
            return lines * LineHeight + padding.top + padding.bottom;
        }
    }

    public class GUISkin
    {
        public GUIStyle verticalScrollbar = new GUIStyle { fixedWidth = 12f };
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption(float value) { Value = value; }
        internal float Value { get; }
    }

    public class Event
    {
        public static Event current = new Event();
        public EventType type = EventType.Repaint;
        public EventType rawType => _raw;
        private EventType _raw = EventType.Repaint;
        public Vector2 mousePosition, delta;
        public int button;
        /// <summary>
        /// Use changes the type to Layout here, unlike Unity, which sets EventType.Used. rawType
        /// then keeps the type from before the call.
        /// </summary>
        public void Use() { _raw = type; type = EventType.Layout; }
    }

    public static class Screen
    {
        public static int width = 1920, height = 1080;
    }

    public static class Cursor
    {
        public static bool visible;
    }

    public static class Input
    {
        /// <summary>The keys pressed this frame; the host sets them.</summary>
        public static readonly System.Collections.Generic.HashSet<KeyCode> KeysDown = new System.Collections.Generic.HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => KeysDown.Contains(key);
        /// <summary>
        /// This stub is true only while the current GUI event is a press of that button, unlike
        /// Unity, which reports whether the button is held.
        /// </summary>
        public static bool GetMouseButton(int button) => Event.current.type == EventType.MouseDown && Event.current.button == button;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin = new GUISkin();
        public static Color color = Color.white;
        public static bool enabled = true;
        public static string tooltip = "";

        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }

        /// <summary>
        /// This stub reports a click on the press inside the rect, unlike Unity, which fires on the
        /// release.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            var e = Event.current;
            if (!enabled || e.type != EventType.MouseDown || !position.Contains(e.mousePosition)) { return false; }
            e.Use();
            return true;
        }

        /// <summary>
        /// The callback runs at once and the rect comes back unmoved, unlike Unity, which draws the
        /// window later in the frame and can move it.
        /// </summary>
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            func(id);
            return clientRect;
        }

        public static void DragWindow(Rect position) { }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height) => new Rect(0, 0, width, height);
    }

    /// <summary>Thrown to end the current GUI pass.</summary>
    public class ExitGUIException : Exception { }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(height);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption(expand ? 1 : 0);

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { }
        /// <summary>
        /// Never true in this stub, unlike Unity, which returns true when clicked.
        /// </summary>
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => false;
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, GUIStyle horizontalScrollbar,
                                              GUIStyle verticalScrollbar, GUIStyle background, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }
}
