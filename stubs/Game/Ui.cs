// Stand-in for the game's menus, input and hover interfaces (Menu, ZInput, TextInput, StoreGui,
// PieceTable, Hoverable, Interactable), which can't be had here: the pause menu shows and hides,
// ZInput reads the keys and wheel that the host presses for a frame.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private bool _shown;

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance._shown;
    public static bool IsActive() => IsVisible();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Show() { _shown = true; }
    public void Hide() { _shown = false; }
}

public static class ZInput
{
    /// <summary>The keys and buttons down this frame, and the wheel's turn; the host sets them.</summary>
    public static readonly HashSet<string> Down = new HashSet<string>();
    public static float Wheel;

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetButtonDown(string name) => Down.Contains(name);
    public static float GetMouseScrollWheel() => Internal_GetMouseScrollWheel();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static float Internal_GetMouseScrollWheel() => Wheel;
}

public class TextInput : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class StoreGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;

    private void Awake() { instance = this; }
    public bool IsVisible() => m_visible;
}

public class Chat : MonoBehaviour
{
    public class InputField { public bool isFocused; }

    public static Chat instance;
    public InputField m_input = new InputField();

    private void Awake() { instance = this; }
    public bool HasFocus() => m_input.isFocused;
}
