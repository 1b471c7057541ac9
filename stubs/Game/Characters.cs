// Stand-in for the game's creatures, player and prefab lists (Character, Humanoid, Player, ItemDrop,
// Piece, Pickable, ObjectDB), which can't be had here: plain objects that keep what is set on them.
// A Character's OnDeath is where the game's death handling runs; it destroys the creature's ZDO.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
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
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public string m_name = "";
    public long m_playerID;
    public override bool IsPlayer() => true;
    public string GetPlayerName() => m_name;
    public long GetPlayerID() => m_playerID;
    public ZDOID GetZDOID() { ZNetView nview = GetComponent<ZNetView>(); return nview != null && nview.IsValid() ? nview.GetZDO().m_uid : ZDOID.None; }
}

public class ItemDrop : MonoBehaviour
{
}

public class Piece : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { instance = this; }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p.name == name);
}
