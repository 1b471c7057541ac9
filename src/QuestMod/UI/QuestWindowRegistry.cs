/*
 * Tracks each registered quest window through its own IsOpen and Close delegates and decides which
 * windows must be put away. Register stores one entry per id. Opening runs as a window opens: a
 * holding window of the same group refuses it, or else the group's other open windows are closed.
 * Tick runs once per frame: it closes windows that are not allowed over the pause menu, large map
 * or inventory, sets cursor and input focus for each modal window, and closes the newest modal
 * window on Escape. The Escape frame and the per-frame wheel reading are static fields shared with
 * the two Harmony patches, which block Menu.Show and empty the scroll wheel for the game.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using SharedUI;
using UnityEngine;

namespace QuestMod.UI;

/// <summary>
/// Keeps the quest windows together: which is open, which came open last, and what each may be drawn over.
/// A modal quest window frees the cursor and holds back game input while it is open. Opening a window puts
/// the other windows of its group away, except its parent and its children. The pause menu, the large map
/// and the inventory put away a window that is not allowed over them. Escape or the joystick's menu button
/// puts away the newest modal window.
/// </summary>
internal static class QuestWindowRegistry
{
    /// <summary>
    /// One registered window: its delegates, the rules it was registered with, and the bookkeeping
    /// that Opening and Tick keep for it.
    /// </summary>
    private sealed class Entry
    {
        public string Id;
        // The window this one was opened from; opening one of the two leaves the other open.
        public string Parent;
        public string Group;
        public bool Holds;

        /// <summary>
        /// Modal windows claim the cursor and game input in Tick and count for AnyModalOpen.
        /// WithInventory and WithMap let a window stay open over the inventory or the large map.
        /// </summary>
        public bool Modal,
            WithInventory,
            WithMap;
        public Func<bool> IsOpen;
        public Action Close;
        // The order in which the windows came open; 0 while the window is closed.
        public int OpenedAt;
        /// <summary>
        /// The open state Tick saw on its previous pass, so it can spot a window that came open
        /// without going through Opening.
        /// </summary>
        public bool WasOpen;
    }

    private static readonly List<Entry> _all = new();

    /// <summary>
    /// Source of the OpenedAt stamps. It only rises, so a larger stamp means a later opening.
    /// </summary>
    private static int _opened;

    /// <summary>
    /// Register a window. Registering an id again replaces the earlier entry.
    /// </summary>
    /// <param name="id">A name of your own, for example "journal".</param>
    /// <param name="isOpen">True while the window is open.</param>
    /// <param name="close">Put the window away.</param>
    public static void Register(
        string id,
        Func<bool> isOpen,
        Action close,
        bool modal = true,
        bool withInventory = false,
        bool withMap = false,
        // A window that holds stays open when another window of its group is opened, and the newcomer is put away instead.
        string parent = null,
        string group = "window",
        bool holds = false
    )
    {
        if (string.IsNullOrEmpty(id) || isOpen == null || close == null)
        {
            throw new ArgumentException("A window needs an id, an IsOpen and a Close.");
        }
        // Removing by id before adding keeps at most one entry per id, so Find returns the newest
        // registration. The replacement starts with no stamp and WasOpen false.
        _all.RemoveAll(e => e.Id == id);
        _all.Add(
            new Entry
            {
                Id = id,
                IsOpen = isOpen,
                Close = close,
                Modal = modal,
                WithInventory = withInventory,
                WithMap = withMap,
                Parent = parent,
                Group = group ?? "window",
                Holds = holds,
            }
        );
    }

    /// <summary>
    /// Records that a window is being opened and puts away the other open windows of its group, except its
    /// parent and its children. Returns false, and puts the opening window away, when an open window of the
    /// group holds.
    /// </summary>
    public static bool Opening(string id)
    {
        // An id nobody registered is never refused, and nothing is closed for it.
        Entry opening = Find(id);
        if (opening == null)
        {
            return true;
        }

        // An open window of the same group that holds wins over the one being opened.
        foreach (Entry other in _all.ToArray())
        {
            if (other.Id == id)
            {
                continue;
            }
            if (other.Group != opening.Group)
            {
                continue;
            }
            // The parent and the children of the opening window are skipped here and in the
            // closing loop below. For example, a details window registered with parent "journal"
            // leaves the journal open, and the journal leaves details open.
            if (other.Id == opening.Parent || other.Parent == id)
            {
                continue;
            }
            if (!other.Holds || !Open(other))
            {
                continue;
            }
            // The first open holding window found wins. The newcomer is closed, the rest are left
            // alone, and the newcomer gets no OpenedAt stamp.
            SafeClose(opening);
            return false;
        }
        // The stamp is given only once no holding window has refused the opening, which makes this
        // the newest window for Tick's Escape handling.
        opening.OpenedAt = ++_opened;

        // The loop runs over a copy, so a Close delegate that registers a window does not change
        // the list being walked.
        foreach (Entry other in _all.ToArray())
        {
            if (other.Id == id)
            {
                continue;
            }
            if (other.Group != opening.Group)
            {
                continue;
            }
            if (other.Id == opening.Parent || other.Parent == id)
            {
                continue;
            }

            // Only windows that report themselves open are closed. A holding window that was open
            // would already have refused the opening above.
            if (Open(other))
            {
                SafeClose(other);
            }
        }

        return true;
    }

    /// <summary>Whether the window with this id is currently open. False for a window nobody registered.</summary>
    public static bool IsOpen(string id)
    {
        Entry e = Find(id);
        return e != null && Open(e);
    }

    /// <summary>
    /// True while a modal quest window is open.
    /// </summary>
    public static bool AnyModalOpen
    {
        get
        {
            foreach (Entry e in _all)
            {
                if (e.Modal && Open(e))
                {
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// True while the pause menu must not open: a modal window is open, or Escape put one away this frame or
    /// the frame before, so the same press does not also reach the menu.
    /// </summary>
    public static bool SwallowsMenu => AnyModalOpen || Time.frameCount - _escFrame <= 1;

    /// <summary>Called when a window was put away by Escape, so the same press does not open the pause menu.</summary>
    public static void ClosedByEsc() => _escFrame = Time.frameCount;

    /// <summary>The frame on which Escape last put a window away.</summary>
    private static int _escFrame = -10;

    /// <summary>
    /// Puts the quest windows away when the pause menu is open, or when the large map or the inventory is open
    /// and the window is not allowed over it, keeps the cursor and input state of the modal windows, and lets
    /// Escape put the newest modal window away.
    /// </summary>
    public static void Tick()
    {
        // Everything in the frame is wrapped, so a throwing game call or window logs one error
        // instead of escaping the frame.
        try
        {
            bool pause = false,
                map = false,
                inventory = false;
            // The game's state is read in its own try. If these reads throw, the flags stay false
            // and the windows are still ticked, only without the pause, map or inventory rules.
            try
            {
                if (Menu.instance != null && Menu.IsActive())
                {
                    pause = true;
                }
                if (Minimap.instance != null && Minimap.instance.m_mode == Minimap.MapMode.Large)
                {
                    map = true;
                }
                if (InventoryGui.IsVisible())
                {
                    inventory = true;
                }
            }
            catch (Exception) { }

            // The modal window that came open last.
            Entry top = null;
            foreach (Entry e in _all.ToArray())
            {
                bool nowOpen = Open(e);
                // A window shown without going through Opening gets its stamp on the first Tick
                // that sees it open. A stamp already given by Opening is kept.
                if (nowOpen && !e.WasOpen && e.OpenedAt == 0)
                {
                    e.OpenedAt = ++_opened;
                }
                if (nowOpen)
                {
                    // A window open over something it is not allowed over is put away.
                    if (pause || ((map && !e.WithMap) || (inventory && !e.WithInventory)))
                    {
                        SafeClose(e);
                        // Open is asked again rather than assumed false, because the Close
                        // delegate may leave the window open.
                        nowOpen = Open(e);
                    }
                }
                if (!nowOpen)
                {
                    // Clearing the stamp lets a window that opens again get a fresh, larger stamp.
                    e.OpenedAt = 0;
                }
                e.WasOpen = nowOpen;

                if (e.Modal)
                {
                    // UIFocus is told about every modal id on every frame, open or not, so a modal
                    // window that closed gives up its cursor and input claim on the next Tick.
                    UIFocus.SetWantsCursor(e.Id, nowOpen);
                    UIFocus.SetBlocksGameInput(e.Id, nowOpen);
                    // The largest stamp among open modal windows wins. For example, a journal
                    // stamped 3 and a details window stamped 5 make the details window the top.
                    if (nowOpen && (top == null || e.OpenedAt > top.OpenedAt))
                    {
                        top = e;
                    }
                }
            }

            // Escape puts the newest window away, and not every one at once. The joystick's menu button is the same press.
            if (
                top != null
                && (
                    ZInput.GetKeyDown(KeyCode.Escape, true)
                    || ZInput.GetButtonDown("JoyMenu")
                )
            )
            {
                // The frame is recorded before closing, so SwallowsMenu stays true for this frame
                // and the next, covering a Menu.Show reached later by the same press.
                _escFrame = Time.frameCount;
                SafeClose(top);
            }
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError(
                $"windows: the per-frame rules failed (non-fatal). {ex}"
            );
        }
    }

    /// <summary>For the log: every window and whether it is open.</summary>
    internal static IEnumerable<KeyValuePair<string, bool>> State()
    {
        // This is a lazy enumerator: each window's IsOpen is called only as its pair is read.
        foreach (Entry e in _all)
        {
            yield return new KeyValuePair<string, bool>(e.Id, Open(e));
        }
    }

    /// <summary>Puts every open window away.</summary>
    public static void CloseAll()
    {
        foreach (Entry e in _all.ToArray())
        {
            if (Open(e))
            {
                SafeClose(e);
            }
        }
    }

    /// <summary>
    /// Linear search on the exact id. Returns null when no entry matches.
    /// </summary>
    private static Entry Find(string id)
    {
        foreach (Entry e in _all)
        {
            if (e.Id == id)
            {
                return e;
            }
        }
        return null;
    }

    /// <summary>
    /// Every open check in the registry goes through here, so an IsOpen delegate that throws counts
    /// as closed everywhere.
    /// </summary>
    private static bool Open(Entry e)
    {
        try
        {
            return e.IsOpen();
        }
        catch (Exception)
        {
            return false; // a window that has gone away is not a window that is open
        }
    }

    /// <summary>
    /// A failing Close is logged and swallowed, so the loops that close several windows go on to
    /// the rest.
    /// </summary>
    private static void SafeClose(Entry e)
    {
        try
        {
            e.Close();
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogError(
                $"windows: closing {e.Id} failed (non-fatal). {ex}"
            );
        }
    }

    // The wheel as it was read this frame, before a modal window emptied it for the game. If nothing has
    // read the wheel yet this frame, it is read here.
    public static float Wheel
    {
        get
        {
            // Reading the wheel runs WheelPatch's postfix, which stamps _wheelFrame and stores
            // this frame's value for the return below.
            if (_wheelFrame != Time.frameCount)
            {
                ZInput.GetMouseScrollWheel();
            }
            // Zero when no reading has been recorded for the current frame.
            return _wheelFrame == Time.frameCount ? _wheel : 0f;
        }
    }
    /// <summary>
    /// Starts at -1, so it matches no frame until the first reading.
    /// </summary>
    private static int _wheelFrame = -1;
    private static float _wheel;

    // Keeps the pause menu from opening while a modal quest window is open, or on the frames right after
    // Escape put one away.
    [HarmonyPatch(typeof(Menu), "Show")]
    internal static class MenuShowPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            try
            {
                return !SwallowsMenu;
            }
            catch (Exception)
            {
                return true; // an exception here is not a reason to take the pause menu away
            }
        }
    }

    // Records the wheel for Wheel, and empties it for the game while a modal quest window is open.
    [HarmonyPatch(typeof(ZInput), "Internal_GetMouseScrollWheel")]
    internal static class WheelPatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref float __result)
        {
            try
            {
                // The first sample of a frame is kept, else the largest.
                if (_wheelFrame != Time.frameCount || Mathf.Abs(__result) > Mathf.Abs(_wheel))
                {
                    // For example, samples of 0.1 and then -0.3 in one frame keep -0.3, and a
                    // later 0.2 in that frame still leaves -0.3.
                    _wheel = __result;
                    _wheelFrame = Time.frameCount;
                }
                if (AnyModalOpen)
                {
                    // The value is emptied only after it has been recorded, so Wheel still sees
                    // the real scroll while the game receives none.
                    __result = 0f;
                }
            }
            catch (Exception) { }
        }
    }
}
