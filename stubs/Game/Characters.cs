// Stand-in for the game's creatures, player and prefab lists (Character, Humanoid, Player, Piece,
// Pickable, ObjectDB, MonsterAI...), which can't be had here: plain objects that keep what is set on them.
// A Character's OnDeath is where the game's death handling runs; it destroys the creature's ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned, Undefined }

    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public float m_health = 10f;
    public int m_level = 1;
    public bool m_tamed;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => m_tamed;
    public int GetLevel() => m_level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        ZNetView nview = GetComponent<ZNetView>();
        if (nview != null && nview.IsValid()) ZDOMan.instance?.DestroyZDO(nview.GetZDO());
    }
}

public class Humanoid : Character
{
    protected readonly Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData RightItem { get; set; }
    public Inventory GetInventory() => m_inventory;
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true) { item.m_equipped = false; if (RightItem == item) RightItem = null; }

    /// <summary>The game uses an item here; mods hang on it to give items their own use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui) => false;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public GameObject m_hovering;
    private readonly Skills m_skills = new Skills();
    public Skills GetSkills() => m_skills;
    public void RaiseSkill(Skills.SkillType skill, float value = 1f) => m_skills.RaiseSkill(skill, value);
    public GameObject GetHoverObject() => m_hovering;
    /// <summary>The use key on an object: the first Interactable on it handles the use.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(GameObject go, bool hold, bool alt) => go?.GetComponent<Interactable>()?.Interact(this, hold, alt);
    public string m_name = "";
    public long m_playerID;
    public override bool IsPlayer() => true;
    public bool m_attacking, m_dodging, m_dead, m_cutscene;
    public bool InAttack() => m_attacking;
    public bool InDodge() => m_dodging;
    public bool IsDead() => m_dead;
    public bool InCutscene() => m_cutscene;
    /// <summary>The player's own keys, as a quest reward sets and clears them.</summary>
    public readonly HashSet<string> m_uniques = new HashSet<string>();
    public void AddUniqueKey(string name) => m_uniques.Add(name);
    public void RemoveUniqueKey(string name) => m_uniques.Remove(name);
    public void UpdateKnownRecipesList() { }
    public void UpdateAvailablePiecesList() { }
    public string GetPlayerName() => m_name;
    public long GetPlayerID() => m_playerID;
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) => MessageHud.instance?.ShowMessage(type, msg);
    public ZDOID GetZDOID() { ZNetView nview = GetComponent<ZNetView>(); return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None; }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public class Requirement { }

    public bool m_enabled = true;
    public string m_name = "", m_description = "", m_dlc = "";
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
    public GameObject m_craftingStation;
    public bool m_canBeRemoved = true, m_clipGround, m_noInWater, m_groundPiece, m_allowedInDungeons;
    public int m_comfort;
    public GameObject m_placeEffect;
    public Sprite m_icon;
}

public class WearNTear : MonoBehaviour
{
}

public class RandomSpawn : MonoBehaviour
{
}

public class Beacon : MonoBehaviour
{
}

public class MonsterAI : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}

/// <summary>The game session: the world level that new items take.</summary>
public class Game : MonoBehaviour
{
    public static int m_worldLevel;
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) { m_items = new List<GameObject>(other.m_items); }

    public void UpdateRegisters() { }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}
