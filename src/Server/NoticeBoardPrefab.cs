/*
 * Builds the notice board's prefab once, keeps it under a hidden holder that outlives scene
 * changes, and adds it to each world's prefab registry on host and clients alike, so that objects
 * carrying the board's hash can spawn everywhere. The model comes from an embedded asset bundle
 * that is read once. If the bundle is missing or unreadable, boxes listed by NoticeBoardRules
 * stand in as colliders. Build attaches a ZNetView, a Piece borrowing the base game's sign effects
 * and icon, and the NoticeBoard component. Register runs on every ZNetScene.Awake through a
 * postfix. NoticeBoard supplies the hover label and turns down any use or item.
 */
using System;
using System.Diagnostics;
using HarmonyLib;
using QuestMod.Quests.Engine;
using UnityEngine;

namespace QuestMod.Quests.Server;

/// <summary>
/// The notice board, built and registered: the prefab every client needs to spawn one (the bundled
/// model when it loads; a set of plain boxes otherwise), its components, and its place in the
/// world's registry — on a client too, or the named spawn never possible there.
/// </summary>
internal static class NoticeBoardPrefab
{
    /// <summary>
    /// Null until the prefab is built, and null again once Unity has destroyed it.
    /// </summary>
    internal static GameObject Prefab => Alive(_prefab) ? _prefab : null;
    internal const string Name = "QuestMod_NoticeBoard";

    /// <summary>The name's stable hash: the id the world's registry and every ZDO know the board by.</summary>
    internal static int Hash => StringExtensionMethods.GetStableHashCode(Name);

    /// <summary>
    /// Built is "art" or "boxes" once Build has run, and empty before. Warning stays empty when the
    /// bundle opened.
    /// </summary>
    internal static string Built { get; private set; } = "";
    internal static string Warning { get; private set; } = "";
    private static GameObject _holder, _prefab;
    private static AssetBundle _bundle;
    /// <summary>
    /// The bundle is read at most once per process, even after a failed attempt.
    /// </summary>
    private static bool _bundleTried;
    private static Sprite _icon;
    /// <summary>
    /// Lets Register log once per scene instance; repeat Awake calls on the same scene stay quiet.
    /// </summary>
    private static ZNetScene _saidFor;                    // the last world this board was registered with

    /// <summary>
    /// The first test catches a true null reference; the second uses Unity's overloaded equality,
    /// which also reports destroyed objects as null.
    /// </summary>
    private static bool Alive(UnityEngine.Object o) => o is not null && o != null;   // the game's objects may be dead once a world unloads

    private static Transform Holder
    {
        get
        {
            if (Alive(_holder))
            {
                return _holder.transform;
            }
            _holder = new GameObject("QuestMod_BoardPrefabs");
            // The prefab sits under an inactive parent, so the template neither shows nor runs in
            // the scene. The prefab root itself stays active, so instances spawned from it in the
            // world are active.
            _holder.SetActive(false);                    // a hidden template: only instances in the world are visible
            // The holder survives scene loads, so later worlds reuse the same prefab.
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            return _holder.transform;
        }
    }

    /// <summary>The bundled model, once; null when absent or corrupt (the board then stands as boxes). Announced once.</summary>
    private static GameObject LoadArt()
    {
        if (!_bundleTried)
        {
            _bundleTried = true;
            Stopwatch sw = Stopwatch.StartNew();
            // ReadBundle receives a factory for the embedded resource stream and returns the
            // bytes, or null with a reason that becomes Warning.
            byte[] rd = NoticeBoardRules.ReadBundle(() =>
                typeof(NoticeBoardPrefab).Assembly.GetManifestResourceStream("QuestMod.Assets.questmod_noticeboard"), out string reason);
            if (rd == null)
            {
                Warning = reason;
            }
            else
            {
                try
                {
                    _bundle = AssetBundle.LoadFromMemory(rd);
                    // A failed LoadFromMemory yields no usable bundle rather than throwing, which
                    // is why both this check and the catch are needed.
                    if (!Alive(_bundle))
                    {
                        Warning = $"the notice board's art ({rd.Length} bytes) did not open as a bundle: the board stands as plain boxes (solid, a giver, no model).";
                    }
                    else
                    {
                        Plugin.Log?.LogInfo($"notice board: the art bundle embedded in QuestMod.dll opened in {sw.ElapsedMilliseconds} ms ({rd.Length / 1.048576e6f:0.0} MB, {_bundle.GetAllAssetNames().Length} assets).");
                    }
                }
                catch (Exception e)
                {
                    Warning = $"the notice board's art could not be opened ({e.Message}): the board stands as plain boxes (solid, a giver, no model).";
                }
            }
            // Inside the once-only block, so a failure is logged a single time.
            if (Warning.Length > 0)
            {
                Plugin.Log?.LogWarning("notice board: " + Warning);
            }
        }
        // Later calls skip the load. They reuse the open bundle and fetch the icon again only if
        // it has died.
        if (!Alive(_bundle))
        {
            return null;
        }
        try
        {
            if (!Alive(_icon))
            {
                _icon = _bundle.LoadAsset<Sprite>("icon_QuestMod_NoticeBoard");
            }
            return _bundle.LoadAsset<GameObject>("QuestMod_NoticeBoard");
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning($"notice board: the prefab could not be read from its bundle ({e.Message}): plain boxes instead.");
            return null;
        }
    }

    /// <summary>The prefab: the bundled model as a child when it loads, a set of plain box colliders otherwise. One object: everything under one ZNetView.</summary>
    private static void Build(ZNetScene zs)
    {
        // Once the prefab is alive nothing is rebuilt, and every later world gets the same object.
        if (Alive(_prefab))
        {
            return;
        }
        GameObject art = LoadArt();
        int piece = LayerMask.NameToLayer("piece");
        var root = new GameObject(Name);
        root.transform.SetParent(Holder, false);
        root.layer = piece;
        var nv = root.AddComponent<ZNetView>();
        // Persistent and of Default type, matching the ZDO settings that NoticeBoardNet.Author
        // gives a placed board.
        nv.m_persistent = true;
        nv.m_type = ZDO.ObjectType.Default;
        nv.m_syncInitialScale = false;                   // the model's own scale rides under the root
        if (art != null)
        {
            // The model is placed at the root's origin with no rotation, so the root's position
            // and yaw alone decide where it stands.
            GameObject model = UnityEngine.Object.Instantiate(art, root.transform, false);
            model.name = "NB";
            model.transform.localPosition = Vector3.zero;
            model.transform.localRotation = Quaternion.identity;
            // The piece layer on every model object, like the plain boxes below.
            foreach (Transform t in model.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.layer = piece;
            }
            Built = "art";
        }
        else
        {
            var cols = new GameObject("colliders");
            cols.transform.SetParent(root.transform, false);
            cols.layer = piece;
            // Each entry is read as the box centre (x, y, z) followed by its size (width, height,
            // depth).
            foreach (float[] b in NoticeBoardRules.Boxes)
            {
                var c = new GameObject("box");
                c.transform.SetParent(cols.transform, false);
                c.layer = piece;
                c.transform.localPosition = new Vector3(b[0], b[1], b[2]);
                c.AddComponent<BoxCollider>().size = new Vector3(b[3], b[4], b[5]);
            }
            Built = "boxes";
        }
        var piecec = root.AddComponent<Piece>();             // its name, description and icon
        piecec.m_name = "$qst_board_name";
        piecec.m_description = "$qst_board_desc";
        piecec.m_category = Piece.PieceCategory.Misc;
        // Placing it needs no resources and no crafting station.
        piecec.m_resources = new Piece.Requirement[0];
        piecec.m_craftingStation = null;
        piecec.m_canBeRemoved = false;
        piecec.m_enabled = false;
        piecec.m_clipGround = true;
        piecec.m_noInWater = true;
        piecec.m_groundPiece = false;
        piecec.m_allowedInDungeons = false;
        piecec.m_comfort = 0;
        piecec.m_dlc = "";
        GameObject signPrefab = zs != null ? zs.GetPrefab("sign") : null;    // base game's, present in every install: its build noise
        Piece signPiece = signPrefab != null ? signPrefab.GetComponent<Piece>() : null;
        if (signPiece != null)
        {
            piecec.m_placeEffect = signPiece.m_placeEffect;
        }
        piecec.m_icon = Alive(_icon) ? _icon : signPiece != null ? signPiece.m_icon : null;  // the bundle's own icon first, the sign's otherwise
        // RunRemove recognises a board by this component on the hovered object's ZNetView.
        root.AddComponent<NoticeBoard>();
        _prefab = root;
        Plugin.Log?.LogInfo($"notice board: prefab {Name} built from {(Built == "art" ? "the embedded bundle" : "the hand-over's boxes (no art)")}, icon {(Alive(_icon) ? $"{_icon.texture.width} x {_icon.texture.height} from the bundle" : "the sign's")}.");
    }

    /// <summary>Into the world's own registry (by name + by hash, so <c>ZNetScene.GetPrefab(int)</c> resolves it on every client and peer). Once per world: the same world's later Awake calls find nothing to add.</summary>
    internal static void Register(ZNetScene zs)
    {
        try
        {
            // A scene without registry lists is skipped, and nothing is built for it.
            if (zs == null || zs.m_namedPrefabs == null || zs.m_prefabs == null)
            {
                return;
            }
            Build(zs);                                   // late binding: the registry's own prefabs (sign) all exist by Awake
            if (!Alive(_prefab))
            {
                return;
            }
            // Added by name and by hash only when the hash is free. A Collision result means
            // another prefab holds the hash, and nothing is replaced.
            PrefabAdd r = NoticeBoardRules.AddOnce(zs.m_namedPrefabs, zs.m_prefabs, Hash, _prefab);
            // The result is logged once per scene instance.
            if (_saidFor != zs)
            {
                _saidFor = zs;
                if (r == PrefabAdd.Collision)
                {
                    Plugin.Log?.LogError($"notice board: another object already holds the name {Name}'s hash: the board is NOT registered (nothing was overwritten).");
                }
                else
                {
                    Plugin.Log?.LogInfo($"notice board: {Name} registered with the world's objects ({r}).");
                }
            }
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"notice board: could not register the board (non-fatal: no board can stand in this world). Reason: {e}");
        }
    }

    // Every world: after the scene's own prefab list is complete, host and client both.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
    internal static class SceneAwakePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ZNetScene __instance)
        {
            // Runs on every scene Awake, on host and client, after the scene has filled its own
            // prefab lists.
            Register(__instance);
        }
    }
}

/// <summary>The board piece's hover label; it takes no interaction and no items.</summary>
internal sealed class NoticeBoard : MonoBehaviour, Hoverable, Interactable
{
    /// <summary>
    /// Empty when no localization is loaded yet.
    /// </summary>
    public string GetHoverText() => Localization.instance != null ? Localization.instance.Localize("$qst_board_name") : "";

    /// <summary>The same label as the hover text.</summary>
    public string GetHoverName() => GetHoverText();

    /// <summary>Zero: no extra hover offset.</summary>
    public float GetHoverOffset() => 0f;

    /// <summary>Returns false: using the board does nothing.</summary>
    public bool Interact(Humanoid user, bool hold, bool alt) => false;

    /// <summary>
    /// No item is accepted.
    /// </summary>
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}
