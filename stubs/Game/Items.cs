// Stand-in for the game's items, containers, map, messages, terrain and world generator (ItemDrop,
// Inventory, Container, Minimap, MessageHud, InventoryGui, TerrainOp, WorldGenerator, Heightmap),
// which can't be had here: an Inventory holds items, a Container holds an Inventory, the map keeps
// its pins, a message and a tooltip are shown in the game's texts (Localize), and the world
// generator is a plain one (biomes in rings around the centre, gentle hills) that lets the treasure
// search run.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    protected internal override void Cloned() { m_itemData = m_itemData.Clone(); m_itemData.m_shared = m_itemData.m_shared.Copy(); }

    /// <summary>Puts the item into the world as a new object of its prefab at the position.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        ItemDrop drop = go.GetComponent<ItemDrop>() ?? go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        return drop;
    }

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torso, Misc, Shoulder, Utility, Tool }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;
        public float m_durability = 100f;
        public int m_worldLevel;

        /// <summary>
        /// Always 100 in this stub, whatever the quality; the game works it out from the item's
        /// shared data and its quality.
        /// </summary>
        public float GetMaxDurability() => 100f;
        /// <summary>
        /// Always null in this stub; the game returns the sprite of the item's variant.
        /// </summary>
        public Sprite GetIcon() => null;
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public class SharedData
        {
            public string m_name = "", m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1, m_maxQuality = 1, m_value, m_variants;
            public float m_weight = 1f;
            public bool m_teleportable = true, m_questItem, m_useDurability;
            public Skills.SkillType m_skillType;
            public PieceTable m_buildPieces;
            internal SharedData Copy() => (SharedData)MemberwiseClone();
        }

        /// <summary>
        /// Returns only the localized description in this stub; the game's tooltip also lists the
        /// item's stats.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride = -1, bool appending = false)
            => Localization.instance.Localize(item.m_shared.m_description);
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> _items = new List<ItemDrop.ItemData>();
    private readonly int _width = 8, _height = 4;

    public List<ItemDrop.ItemData> GetAllItems() => _items;
    /// <summary>
    /// Adds the item with no room check and returns nothing, unlike the game, whose version returns
    /// false when the item does not fit.
    /// </summary>
    public void AddItem(ItemDrop.ItemData item) => _items.Add(item);
    public int GetWidth() => _width;
    public int GetHeight() => _height;
    public bool ContainsItem(ItemDrop.ItemData item) => _items.Contains(item);

    /// <summary>Adds the amount of the named item, filling its stacks first, then empty slots; null when it does not all fit or the item is unknown.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, bool pickedUp, bool notify)
    {
        ItemDrop drop = ObjectDB.instance?.GetItemPrefab(name)?.GetComponent<ItemDrop>();
        if (drop == null) return null;
        int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize), room = 0;
        List<ItemDrop.ItemData> same = _items.FindAll(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name && i.m_quality == quality);
        foreach (ItemDrop.ItemData i in same) room += max - i.m_stack;
        room += (_width * _height - _items.Count) * max;
        if (room < stack) return null;
        ItemDrop.ItemData last = null;
        foreach (ItemDrop.ItemData i in same)
        {
            int put = Math.Min(stack, max - i.m_stack);
            i.m_stack += put; stack -= put;
            if (put > 0) last = i;
        }
        for (; stack > 0; stack -= max)
        {
            last = drop.m_itemData.Clone();
            last.m_dropPrefab = drop.gameObject;
            last.m_stack = Math.Min(stack, max);
            last.m_quality = quality;
            last.m_worldLevel = Game.m_worldLevel;
            _items.Add(last);
        }
        return last;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!_items.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack == 0) _items.Remove(item);
        return true;
    }
}

public enum PlayerStatType { Deaths = 0 }

public class DropTable
{
}

public class Container : MonoBehaviour, Interactable
{
    public enum PrivacySetting { Private, Group, Public }

    public string m_name = "Container";
    public PlayerStatType m_discoverStat;
    public PrivacySetting m_privacy = PrivacySetting.Private;
    public bool m_checkGuardStone = true, m_autoDestroyEmpty;
    public DropTable m_defaultItems = new DropTable();
    public GameObject m_destroyedLootPrefab;
    private Inventory m_inventory = new Inventory();

    public Inventory GetInventory() => m_inventory;
    protected internal override void Cloned() => m_inventory = new Inventory();

    /// <summary>A player opens the container; mods hang on it to open their own chests.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool hold, bool alt) => !hold;
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class Minimap : MonoBehaviour
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }

    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
    }

    public static Minimap instance;
    public List<PinData> m_pins = new List<PinData>();
    public Vector3 m_shownPoint;

    private void Awake() { instance = this; }

    public enum MapMode { None, Small, Large }
    public MapMode m_mode = MapMode.Small;

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) => m_pins.Remove(pin);
    public void ShowPointOnMap(Vector3 point) => m_shownPoint = point;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() { instance = this; }

    /// <summary>
    /// Prints the localized text to the console in this stub; the game shows it on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => System.Console.WriteLine("[" + type + "] " + Localization.instance.Localize(text));
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public bool m_visible;

    private void Awake() { instance = this; }

    public static bool IsVisible() => instance != null && instance.m_visible;
    public void Hide() => m_visible = false;
}

public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;

    /// <summary>A dig or level at this object's place; mods hang on it to see where the ground was changed.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }
}

public class WorldGenerator
{
    public static WorldGenerator instance;
    private readonly float _phase;

    public WorldGenerator(int seed) { _phase = seed % 1000; }

    /// <summary>
    /// The ocean level and water flag are ignored in this stub, and the biome depends only on the
    /// distance from the centre: a point at 3000, 0 is Swamp. The game reads its own noise maps
    /// instead.
    /// </summary>
    public Heightmap.Biome GetBiome(float x, float z, float oceanLevel = 0.02f, bool waterAlwaysOcean = false)
    {
        double r = Math.Sqrt(x * x + z * z);
        return r < 1000 ? Heightmap.Biome.Meadows : r < 2500 ? Heightmap.Biome.BlackForest : r < 3500 ? Heightmap.Biome.Swamp
            : r < 5000 ? Heightmap.Biome.Plains : r < 6500 ? Heightmap.Biome.Mountain : r < 8000 ? Heightmap.Biome.Mistlands
            : r < 10000 ? Heightmap.Biome.AshLands : Heightmap.Biome.Ocean;
    }

    /// <summary>
    /// A fixed wave around 36 with an amplitude of 4, so every height in this stub lies between 32
    /// and 40, unlike the game's terrain.
    /// </summary>
    public float GetHeight(float x, float z) => 36f + 4f * (float)(Math.Sin((x + _phase) / 60.0) * Math.Cos((z - _phase) / 60.0));
}
