// Stand-in for the game's own assembly (global namespace), which these machines cannot have: only
// the members that the plug-in and the host program call, doing their work in memory. The world
// is one server with no network: objects (ZDOs) live in ZDOMan and are found over 64 m zones,
// routed calls run the server's registered handlers and are handed to the host for each player
// they are for, and ZNetScene holds the prefabs that the plug-in's layouts and defaults name.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that stays the same across runs and machines (32-bit FNV-1a).</summary>
    public static int GetStableHashCode(this string s)
    {
        uint h = 2166136261;
        foreach (char c in s) h = (h ^ c) * 16777619;
        return (int)h;
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public bool Equals(Vector2i o) => x == o.x && y == o.y;
    public override bool Equals(object o) => o is Vector2i v && Equals(v);
    public override int GetHashCode() => x * 73856093 ^ y;
}

/// <summary>How many zones around a centre zone a search covers. The third value is kept as the
/// caller gives it; the stand-in has no use for it.</summary>
public struct SimulationDistance
{
    public int m_area, m_distantArea;
    public bool m_flag;
    public SimulationDistance(int area, int distantArea, bool flag) { m_area = area; m_distantArea = distantArea; m_flag = flag; }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_text = "text".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { Portal = 1 }
}

/// <summary>A network object: position, rotation, prefab, owner and fields keyed by the stable
/// hash of their name.</summary>
public sealed class ZDO
{
    public enum ObjectType { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid;
    private readonly Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private int _prefab;
    private long _owner;
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    internal ZDO(ZDOID uid, Vector3 position) { m_uid = uid; _position = position; }

    public bool Persistent { get; set; }
    public ObjectType Type { get; set; }
    public bool Distant { get; set; }

    public Vector3 GetPosition() => _position;
    public Quaternion GetRotation() => _rotation;
    public void SetRotation(Quaternion rotation) => _rotation = rotation;
    public int GetPrefab() => _prefab;
    public void SetPrefab(int prefab) => _prefab = prefab;
    public long GetOwner() => _owner;
    public void SetOwner(long owner) => _owner = owner;

    public void Set(string name, string value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, float value) => _values[name.GetStableHashCode()] = value;
    public void Set(int hash, string value) => _values[hash] = value;
    public void Set(int hash, long value) => _values[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => _values[hash] = value;

    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out var v) && v is T t ? t : defaultValue;

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => _connections[type] = target;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => _connections.TryGetValue(type, out var id) ? id : ZDOID.None;
}

public sealed class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint _nextID;
    /// <summary>Every object of the world by its id.</summary>
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(s_sessionID, ++_nextID), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);
    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    /// <summary>Nothing to push: with no network, every player sees the server's objects as they are.</summary>
    public void ForceSendZDO(ZDOID id) { }

    /// <summary>Objects in the zones within area.m_area of sector on both axes; the stand-in has no
    /// distant objects, so the second list stays as it is.</summary>
    public void FindSectorObjects(Vector2i sector, SimulationDistance area, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (var zdo in m_objectsByID.Values)
        {
            var zone = ZoneSystem.GetZone(zdo.GetPosition());
            if (Math.Abs(zone.x - sector.x) <= area.m_area && Math.Abs(zone.y - sector.y) <= area.m_area) sectorObjects.Add(zdo);
        }
    }
}

public sealed class ZNetPeer
{
    public long m_uid;
    public string m_playerName;
    public string m_hostName;
    public ZDOID m_characterID;
}

public sealed class ZNet
{
    public static ZNet instance;
    private readonly string _worldName;
    private readonly bool _server;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>Host names of the server's admins.</summary>
    public readonly List<string> m_adminList = new List<string>();

    public ZNet(string worldName, bool server) { _worldName = worldName; _server = server; instance = this; }

    public bool IsServer() => _server;
    public string GetWorldName() => _worldName;
    public double GetTimeSeconds() => Time.time;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public List<ZNetPeer> GetPeers() => m_peers;
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
}

/// <summary>Routed calls: the server runs its own handler for a call meant for everybody or for
/// it, and hands the call to the host for each other player it is meant for.</summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<string, Delegate> _functions = new Dictionary<string, Delegate>();
    /// <summary>Where a call for a player goes: the host hands it to that player's game.</summary>
    public Action<ZNetPeer, ZDOID, string, object[]> m_toPlayer;

    public ZRoutedRpc() { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => _functions[name] = f;
    public void Register<T1, T2, T3, T4>(string name, Action<long, T1, T2, T3, T4> f) => _functions[name] = f;

    public void InvokeRoutedRPC(long target, string method, params object[] parameters)
        => InvokeRoutedRPC(target, ZDOID.None, method, parameters);

    public void InvokeRoutedRPC(long target, ZDOID targetZDO, string method, params object[] parameters)
        => Route(ZDOMan.GetSessionID(), target, targetZDO, method, parameters);

    /// <summary>A call from sender, the server or a player, as it reaches the server.</summary>
    public void Route(long sender, long target, ZDOID targetZDO, string method, params object[] parameters)
    {
        if ((target == Everybody || target == ZDOMan.GetSessionID()) && _functions.TryGetValue(method, out var f))
            f.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
        foreach (var peer in ZNet.instance.GetPeers().ToList())
            if (peer.m_uid != sender && (target == Everybody || target == peer.m_uid)) m_toPlayer?.Invoke(peer, targetZDO, method, parameters);
    }
}

public sealed class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    public ZDO.ObjectType m_type;
    public bool m_distant;
}

public sealed class Piece : MonoBehaviour { }
public sealed class WearNTear : MonoBehaviour { }
public sealed class ItemStand : MonoBehaviour { }
public sealed class Fireplace : MonoBehaviour { }

/// <summary>The game's prefabs that the plug-in places or names, by the stable hash of their name.</summary>
public sealed class ZNetScene
{
    public static ZNetScene instance;
    private readonly Dictionary<int, GameObject> _prefabs = new Dictionary<int, GameObject>();

    private static readonly string[] Pieces =
    {
        "Piece_grausten_floor_4x4", "blackmarble_tile_floor_2x2", "blackmarble_tile_wall_2x4", "piece_blackmarble_throne",
        "jute_carpet", "darkwood_wolf", "darkwood_raven", "bar_gold_stack", "portal_wood", "piece_chest_blackmetal",
        "blackmarble_base_1", "sign", "itemstandh", "piece_groundtorch_mist", "piece_dvergr_lantern",
    };
    private static readonly string[] Items =
    {
        "TrophyEikthyr", "TrophyTheElder", "TrophyBonemass", "TrophyDragonQueen", "TrophyGoblinKing",
        "TrophySeekerQueen", "TrophyFader", "TrophyWrithan",
    };

    public ZNetScene()
    {
        instance = this;
        foreach (var name in Pieces.Concat(Items))
        {
            var prefab = new GameObject(name);
            prefab.AddComponent<ZNetView>().m_persistent = true;
            if (Pieces.Contains(name)) { prefab.AddComponent<Piece>(); prefab.AddComponent<WearNTear>(); }
            if (name == "itemstandh") prefab.AddComponent<ItemStand>();
            if (name == "piece_groundtorch_mist" || name == "piece_dvergr_lantern") prefab.AddComponent<Fireplace>();
            _prefabs[name.GetStableHashCode()] = prefab;
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => _prefabs.TryGetValue(hash, out var prefab) ? prefab : null;
}

public struct SoftReference<T>
{
    public string Name;
    public SoftReference(string name) { Name = name; }
}

public sealed class ZoneSystem
{
    public static ZoneSystem instance;

    public sealed class ZoneLocation { public SoftReference<GameObject> m_prefab; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; }

    public readonly Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    private readonly List<string> _globalKeys = new List<string>();

    public ZoneSystem()
    {
        instance = this;
        ZRoutedRpc.instance.Register<string>("SetGlobalKey", RPC_SetGlobalKey);
    }

    public bool LocationsGenerated { get; set; }

    /// <summary>The 64 m zone that holds a point; zone (0, 0) spans -32 to 32 m.</summary>
    public static Vector2i GetZone(Vector3 point)
        => new Vector2i(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));

    public List<string> GetGlobalKeys() => new List<string>(_globalKeys);

    /// <summary>A player's game sends a world key. Kept from inlining: a Harmony prefix binds to its
    /// parameters by name.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_SetGlobalKey(long sender, string name)
    {
        if (!_globalKeys.Contains(name)) _globalKeys.Add(name);
    }
}
