// Stand-in for the game's network and world-object layer (ZNet, ZNetPeer, ZRpc, ZPackage, ZDO,
// ZDOID, ZDOMan, ZNetView, ZNetScene, World), which can't be had here. Everything runs in this
// process: a ZPackage writes its values and reads them back, a ZRpc hands each call to the handler
// its other end registered under that name, a ZDO keeps its values, and the ZNet started by
// StartLocal serves one world to the local player, with peers joined through Connect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's networking in memory: packages are binary streams read back from position
/// zero, RPC calls go straight to the handler the paired end registered, and ZDOs live in one
/// dictionary keyed by ZDOID. Every ZNet here shares one UID, so objects created through ZDOMan
/// carry that owner.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _writer.Write(data); SetPos(0); }

    public void Write(byte v) => _writer.Write(v);
    public void Write(int v) => _writer.Write(v);
    public void Write(long v) => _writer.Write(v);
    public void Write(bool v) => _writer.Write(v);
    public void Write(float v) => _writer.Write(v);
    public void Write(string v) => _writer.Write(v ?? "");
    public byte ReadByte() => _reader.ReadByte();
    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public bool ReadBool() => _reader.ReadBoolean();
    public float ReadSingle() => _reader.ReadSingle();
    public string ReadString() => _reader.ReadString();
    public void SetPos(int pos) => _stream.Position = pos;
    public int GetPos() => (int)_stream.Position;
    public int Size() => (int)_stream.Length;
    public byte[] GetArray() => _stream.ToArray();
}

public interface ISocket
{
    string GetHostName();
}

public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> _handlers = new Dictionary<string, Action<ZRpc, object[]>>();

    /// <summary>The other end of the connection, whose handlers this end's calls reach.</summary>
    public ZRpc Remote;

    public void Register<T>(string name, Action<ZRpc, T> handler) => _handlers[name] = (rpc, a) => handler(rpc, (T)a[0]);

    /// <summary>
    /// Calls the remote handler at once, on this thread, whereas the game's ZRpc serializes the
    /// call and sends it over the connection. Each ZPackage argument is copied so that the receiver
    /// reads it from position zero.
    /// </summary>
    public void Invoke(string method, params object[] parameters)
    {
        if (Remote == null || !Remote._handlers.TryGetValue(method, out var handler)) return;
        for (int i = 0; i < parameters.Length; i++)
            if (parameters[i] is ZPackage pkg) parameters[i] = new ZPackage(pkg.GetArray());
        handler(Remote, parameters);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public bool m_ready = true;
    public bool IsReady() => m_ready;
}

public class World
{
    public string m_name = "";
    public string m_worldName = "";
    public long m_uid;
    public int m_seed;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public static World World { get; private set; }
    private static long _uid = 1;
    private bool _server, _dedicated;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();
    private ZNetPeer _serverPeer;

    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
    }

    /// <summary>The host's part: a world served by this process, as the game's start does.</summary>
    public static ZNet StartLocal(World world, bool dedicated)
    {
        var go = new GameObject("_NetworkManager");
        instance = go.AddComponent<ZNet>();
        instance._server = true; instance._dedicated = dedicated;
        World = world;
        return instance;
    }

    /// <summary>Joins a client to this server: each side gets a peer whose RPC reaches the other.</summary>
    public ZNet Connect(long uid, string playerName, ISocket socket)
    {
        var client = new GameObject("_NetworkManager").AddComponent<ZNet>();
        var toClient = new ZNetPeer { m_rpc = new ZRpc(), m_socket = socket, m_uid = uid, m_playerName = playerName };
        var toServer = new ZNetPeer { m_rpc = new ZRpc(), m_socket = socket, m_uid = GetUID() };
        toClient.m_rpc.Remote = toServer.m_rpc; toServer.m_rpc.Remote = toClient.m_rpc;
        _peers.Add(toClient); client._peers.Add(toServer); client._serverPeer = toServer;
        OnNewConnection(toClient);
        ZNet self = instance; instance = client; client.OnNewConnection(toServer); instance = self;
        return client;
    }

    /// <summary>
    /// Always 1 here, for the server and every client alike, unlike the game, where each process
    /// has its own session ID.
    /// </summary>
    public static long GetUID() => _uid;
    /// <summary>
    /// Gives wall-clock UTC time here; the game's ZNet.GetTime gives the world's network time
    /// instead.
    /// </summary>
    public DateTime GetTime() => DateTime.UtcNow;
    public double GetTimeSeconds() => (GetTime() - DateTime.UnixEpoch).TotalSeconds;

    /// <summary>A console line sent to the server, run there by its console.</summary>
    public void RemoteCommand(string command) => global::Console.instance?.TryRunCommand(command);
    public bool IsServer() => _server;
    public bool IsDedicated() => _dedicated;
    public List<ZNetPeer> GetPeers() => new List<ZNetPeer>(_peers);
    public ZNetPeer GetServerPeer() => _serverPeer;
    public ZRpc GetServerRPC() => _serverPeer?.m_rpc;
    /// <summary>The host names of the server's admins, one per line of the world's adminlist.txt.</summary>
    public readonly List<string> m_adminList = new List<string>();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public ZNetPeer GetPeer(ZRpc rpc) => _peers.Find(p => p.m_rpc == rpc);
    public ZNetPeer GetPeer(long uid) => _peers.Find(p => p.m_uid == uid);

    public List<PlayerInfo> GetPlayerList()
    {
        var list = new List<PlayerInfo>();
        if (!_dedicated && Player.m_localPlayer != null)
            list.Add(new PlayerInfo { m_name = Player.m_localPlayer.GetPlayerName(), m_characterID = Player.m_localPlayer.GetZDOID() });
        foreach (ZNetPeer p in _peers) list.Add(new PlayerInfo { m_name = p.m_playerName, m_characterID = p.m_characterID });
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) { _peers.Remove(peer); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown() { if (instance == this) { instance = null; World = null; } }
}

public struct ZDOID : IEquatable<ZDOID>
{
    private static readonly List<long> m_userIDs = new List<long>();
    public static readonly ZDOID None = default;
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID; ID = id;
        if (userID != 0 && !m_userIDs.Contains(userID)) m_userIDs.Add(userID);
    }

    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

public static class ZDOVars
{
    /// <summary>
    /// These are plain strings here, whereas the game's ZDOVars holds int hashes of these names and
    /// its ZDO keys its values by those hashes.
    /// </summary>
    public const string s_playerID = "playerID", s_playerName = "playerName", s_level = "level", s_attackers = "attackers",
        s_addedDefaultItems = "addedDefaultItems", s_creator = "creator";
}

public class ZDO
{
    private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
    public ZDOID m_uid;
    public int m_prefab;
    public long m_owner;
    public Vector3 m_position;
    public Quaternion m_rotation = Quaternion.identity;
    public ObjectType Type;
    public bool Persistent, Distant;
    internal bool m_valid = true;

    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public void SetRotation(Quaternion r) => m_rotation = r;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public void Set(string name, object value) => _values[name] = value;
    public long GetLong(string name, long def = 0) => _values.TryGetValue(name, out object v) ? Convert.ToInt64(v) : def;
    public int GetInt(string name, int def = 0) => _values.TryGetValue(name, out object v) ? Convert.ToInt32(v) : def;
    public bool GetBool(string name, bool def = false) => _values.TryGetValue(name, out object v) ? Convert.ToBoolean(v) : def;
    public string GetString(string name, string def = "") => _values.TryGetValue(name, out object v) ? Convert.ToString(v) : def;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint _next;
    public Action<ZDO> m_onZDODestroyed;

    public static long GetSessionID() => ZNet.GetUID();

    public ZDO CreateNewZDO(Vector3 position, int prefabHash) => CreateNewZDO(new ZDOID(GetSessionID(), ++_next), position, prefabHash);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = uid, m_position = position, m_prefab = prefabHash, m_owner = uid.UserID };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>A peer's objects arriving: a count, then each one's owner, id, position and prefab; the unknown ones are created.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var uid = new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt());
            var position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
            int prefab = pkg.ReadInt();
            if (!m_objectsByID.ContainsKey(uid)) CreateNewZDO(uid, position, prefab);
        }
    }

    public void SetDirtySector(ZDO zdo) { }

    /// <summary>Adds the objects of one prefab to the list, 400 per call from where the last call stopped; true once all are seen.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        var all = new List<ZDO>(m_objectsByID.Values);
        int end = Math.Min(all.Count, index + 400);
        for (; index < end; index++) if (all[index].m_prefab == hash) zdos.Add(all[index]);
        return index >= all.Count;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (!m_objectsByID.Remove(zdo.m_uid)) return;
        m_onZDODestroyed?.Invoke(zdo);
        zdo.m_valid = false;
    }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO.ObjectType m_type;
    public bool m_persistent, m_syncInitialScale;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZNet.GetUID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }

    public bool HasPrefab(int hash) => m_namedPrefabs.ContainsKey(hash);
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject p) ? p : null;
    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public static class StringExtensionMethods
{
    /// <summary>A hash of a name that stays the same from run to run.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h = 5381;
            foreach (char c in s) h = h * 33 ^ c;
            return h;
        }
    }
}
