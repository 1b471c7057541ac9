/*
 * Stand-in for the shared SharedUI theme library (not its code): the theme's colours and text styles,
 * built for the screen's height by Apply, its scale S, and the frame pieces, which paint nothing
 * here (see UnityEngine/GUI.cs).
 */
using UnityEngine;

namespace SharedUI
{
    public static class GiltFrameTheme
    {
        public static readonly Color Parchment = new Color(0.92f, 0.87f, 0.74f), Muted = new Color(0.66f, 0.62f, 0.53f),
                                     Gold = new Color(0.85f, 0.68f, 0.32f), GoldBright = new Color(1f, 0.84f, 0.45f);

        public static GUIStyle Header, SubTitle, Key, Note, Footer, Button, Primary, Row;
        private static float _scale;

        /// <summary>The interface scale: 1 on a 1080-pixel-high screen.</summary>
        public static float S(float v) => v * (_scale > 0f ? _scale : Screen.height / 1080f);

        /// <summary>Builds the styles again when the screen's scale changed; each build is a new set of instances.</summary>
        public static void Apply()
        {
            var scale = Screen.height / 1080f;
            if (Header != null && Mathf.Approximately(scale, _scale)) { return; }
            _scale = scale;
            GUIStyle Text(int size, Color colour) => new GUIStyle { fontSize = Mathf.RoundToInt(size * scale), normal = { textColor = colour } };
            Header = Text(18, Gold);
            SubTitle = Text(16, Gold);
            Key = Text(14, Parchment);
            Note = Text(12, Muted);
            Footer = Text(12, Muted);
            Button = Text(14, Parchment);
            Primary = Text(14, GoldBright);
            Row = Text(14, Parchment);
        }

        public static Color Metal(float brightness) => new Color(0.55f * brightness, 0.45f * brightness, 0.3f * brightness);

        /// <summary>The window's inside, below its title bar and within its frame.</summary>
        public static Rect Body(Rect window) => new Rect(window.x + S(14f), window.y + S(40f), window.width - S(28f), window.height - S(72f));
        public static Rect FooterLine(Rect window) => new Rect(window.x + S(14f), window.yMax - S(28f), window.width - S(28f), S(20f));

        public static void DrawWindow(Rect window, string title) { }
        public static void DrawFill(Rect r, Color colour) { }
        public static void DrawOutline(Rect r, Color colour, float width) { }
        public static void DrawInset(Rect r) { }
        public static void DrawSelection(Rect r) { }
        public static void DrawDot(Rect r, Color colour) { }
        public static void DrawShadowed(Rect r, string text, GUIStyle style) { }
    }

    /// <summary>Which windows want the cursor and hold the game's input; the cursor shows while any wants it.</summary>
    public static class UIFocus
    {
        private static readonly System.Collections.Generic.HashSet<string> Cursors = new System.Collections.Generic.HashSet<string>(),
                                                                           Blocks = new System.Collections.Generic.HashSet<string>();

        public static bool BlocksGameInput => Blocks.Count > 0;

        public static void SetWantsCursor(string id, bool wants)
        {
            if (wants) Cursors.Add(id); else Cursors.Remove(id);
            Cursor.visible = Cursors.Count > 0;
        }

        public static void SetBlocksGameInput(string id, bool blocks)
        {
            if (blocks) Blocks.Add(id); else Blocks.Remove(id);
        }
    }
}
