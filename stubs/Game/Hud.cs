// Stand-in for the game's HUD and text localization (Hud, Localization), which can't be had here:
// the HUD's crosshair update, each frame, sets the hover text of what the player looks at, and
// SetupLanguage starts a language with no words (the game's own are not here), AddWord adds one, and
// Localize replaces each $key it knows with its words, leaving the others as they are.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public HudText m_hoverName = new HudText(), m_crosshair = new HudText();

    public bool m_userHidden;

    private void Awake() { instance = this; }

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;

    private void Update() => UpdateCrosshair(Player.m_localPlayer, 0f);

    /// <summary>Runs each frame with the local player: the hover text of what the player looks at; mods hang on it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCrosshair(Player player, float bowDrawPercentage)
        => m_hoverName.text = player?.GetHoverObject()?.GetComponent<Hoverable>()?.GetHoverText() ?? "";
}

/// <summary>A line of the HUD: its text and colour.</summary>
public class HudText
{
    public string text = "";
    public Color color = Color.white;
}

public class Localization
{
    public static Localization instance = new Localization();
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();

    public void AddWord(string key, string text) => _words[key] = text;

    /// <summary>The game sets a language's texts up here (at its start); mods add their words as a postfix.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language) { _words.Clear(); return true; }

    public string Localize(string text)
        => text == null ? "" : Regex.Replace(text, @"\$([A-Za-z0-9_]+)", m => _words.TryGetValue(m.Groups[1].Value, out string w) ? w : m.Value);
}
