// Stand-in for the game's networked world (the game's global types ZDO, ZDOID, ZPackage, ZDOMan,
// ZNet, ZNetPeer, ZRpc): a server holding its objects (ZDOs with prefab, position, rotation, owner
// and values), its peers and admins, world time, and the world file it saves and loads. Only what the mod and the host example call.
// Methods the mod patches are kept out of inlining so the patches reach them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

/// <summary>
/// Keeps the networked world in memory and writes it to a world file. ZNet.SaveWorld writes the
/// world time and the generated zones, then ZDOMan.Save writes each persistent ZDO's id, prefab,
/// kind, distant flag and link, and ZDO.Serialize adds its owner, pose and values. LoadWorld and
/// ZDOMan.Load read the same fields back in the same order, so the writing and reading sides must
/// change together. ZDOMan hands out ids from one counter under the server's session id, and it
/// keeps that id in a static field, so ZNet.GetUID and the owner check in DestroyZDO use the id of
/// whichever ZDOMan was built last. Peers talk through ZRpc over an in-process socket, and a kick
/// closes that socket and drops the peer.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static ZDOID None = default;

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>Bytes the game sends and stores.</summary>
public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>()) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream, Encoding.UTF8, true);
        reader = new BinaryReader(stream, Encoding.UTF8, true);
    }

    public byte[] GetArray() => stream.ToArray();
    public void Write(int value) => writer.Write(value);
    public void Write(ushort value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(byte[] value) { writer.Write(value.Length); writer.Write(value); }
    public void Write(double value) => writer.Write(value);
    public int ReadInt() => reader.ReadInt32();
    public double ReadDouble() => reader.ReadDouble();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Spawned }
}

public class ZDOConnection
{
    public ZDOConnection(ZDOExtraData.ConnectionType type, ZDOID target) { m_type = type; m_target = target; }

    public ZDOExtraData.ConnectionType m_type;
    public ZDOID m_target;
}

/// <summary>One object of the world as the server keeps it.</summary>
public class ZDO
{
    public enum ObjectType { Default }

    public ZDOID m_uid;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private long owner;
    private ZDOConnection connection;
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> bytes = new Dictionary<int, byte[]>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; this.position = position; }

    public bool Persistent { get; set; }
    public ObjectType Type { get; set; }
    public bool Distant { get; set; }

    public int GetPrefab() => prefab;
    public void SetPrefab(int prefab) => this.prefab = prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 position) => this.position = position;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion rotation) => this.rotation = rotation;
    public long GetOwner() => owner;
    public bool HasOwner() => owner != 0L;
    public void SetOwner(long uid) => owner = uid;
    public ZDOConnection GetConnection() => connection;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => connection = new ZDOConnection(type, target);

    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => bytes.TryGetValue(hash, out byte[] v) ? v : defaultValue;
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, int value, bool okForNotOwner = false) => ints[hash] = value;
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => strings[hash] = value;
    public void Set(int hash, byte[] value) => bytes[hash] = value;

    /// <summary>The object as it travels: owner, place and every value.</summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(owner);
        pkg.Write(position.x); pkg.Write(position.y); pkg.Write(position.z);
        pkg.Write(rotation.x); pkg.Write(rotation.y); pkg.Write(rotation.z); pkg.Write(rotation.w);
        pkg.Write(floats.Count); foreach (var p in floats) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(longs.Count); foreach (var p in longs) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(ints.Count); foreach (var p in ints) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(strings.Count); foreach (var p in strings) { pkg.Write(p.Key); pkg.Write(p.Value); }
        pkg.Write(bytes.Count); foreach (var p in bytes) { pkg.Write(p.Key); pkg.Write(p.Value); }
    }

    /// <summary>Takes the state a peer sent for this object.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg) => Read(pkg);

    /// <summary>The same state read back from the world file.</summary>
    internal void Read(ZPackage pkg)
    {
        owner = pkg.ReadLong();
        position = new Vector3(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        rotation = new Quaternion(pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle(), pkg.ReadSingle());
        floats.Clear(); longs.Clear(); ints.Clear(); strings.Clear(); bytes.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) floats[pkg.ReadInt()] = pkg.ReadSingle();
        for (int n = pkg.ReadInt(); n > 0; n--) longs[pkg.ReadInt()] = pkg.ReadLong();
        for (int n = pkg.ReadInt(); n > 0; n--) ints[pkg.ReadInt()] = pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--) strings[pkg.ReadInt()] = pkg.ReadString();
        for (int n = pkg.ReadInt(); n > 0; n--) bytes[pkg.ReadInt()] = pkg.ReadByteArray();
    }
}

/// <summary>Value keys objects carry, by the stable hash of their names.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_inUse = "inUse".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_location = "location".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_aliveTime = "alive_time".GetStableHashCode();
}

public struct SimulationDistance
{
    public SimulationDistance(int area, int distantArea, bool includeDistant) { Area = area; DistantArea = distantArea; IncludeDistant = includeDistant; }

    public int Area { get; }
    public int DistantArea { get; }
    public bool IncludeDistant { get; }
}

/// <summary>Every object of the world, by id. The server's own session id owns what it makes.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long sessionID;
    private uint nextID;

    public ZDOMan(long sessionID)
    {
        ZDOMan.sessionID = sessionID;
        instance = this;
    }

    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public static long GetSessionID() => sessionID;

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, ++nextID), position) { Persistent = true };
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>The persistent objects as the world file keeps them: the last id given (never given again), then each one's id, prefab, kind, link and state.</summary>
    internal void Save(ZPackage pkg)
    {
        List<ZDO> kept = m_objectsByID.Values.Where(z => z.Persistent).ToList();
        pkg.Write((int)nextID);
        pkg.Write(kept.Count);
        foreach (ZDO zdo in kept)
        {
            ZDOConnection link = zdo.GetConnection();
            pkg.Write(zdo.m_uid.UserID); pkg.Write((int)zdo.m_uid.ID); pkg.Write(zdo.GetPrefab()); pkg.Write((int)zdo.Type); pkg.Write(zdo.Distant ? 1 : 0);
            pkg.Write((int)(link?.m_type ?? ZDOExtraData.ConnectionType.None)); pkg.Write(link?.m_target.UserID ?? 0L); pkg.Write((int)(link?.m_target.ID ?? 0u));
            zdo.Serialize(pkg);
        }
    }

    internal void Load(ZPackage pkg)
    {
        nextID = (uint)pkg.ReadInt();
        for (int n = pkg.ReadInt(); n > 0; n--)
        {
            var zdo = new ZDO(new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt()), Vector3.zero) { Persistent = true };
            zdo.SetPrefab(pkg.ReadInt());
            zdo.Type = (ZDO.ObjectType)pkg.ReadInt();
            zdo.Distant = pkg.ReadInt() != 0;
            var type = (ZDOExtraData.ConnectionType)pkg.ReadInt();
            var target = new ZDOID(pkg.ReadLong(), (uint)pkg.ReadInt());
            if (type != ZDOExtraData.ConnectionType.None) zdo.SetConnection(type, target);
            zdo.Read(pkg);
            m_objectsByID[zdo.m_uid] = zdo;
        }
    }

    /// <summary>Only an object this server owns, or no one does, can be destroyed here.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || zdo.HasOwner() && zdo.GetOwner() != sessionID) return;
        m_objectsByID.Remove(zdo.m_uid);
        if (ZNetScene.instance != null && ZNetScene.instance.m_instances.TryGetValue(zdo, out ZNetView view))
            UnityEngine.Object.Destroy(view.gameObject);
    }

    /// <summary>The objects in the zones within the distance's area of a zone (the distant ones within its distant area).</summary>
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.GetPosition());
            int reach = Math.Max(Math.Abs(zone.x - sector.x), Math.Abs(zone.y - sector.y));
            if (reach <= distance.Area && (!zdo.Distant || distantSectorObjects == null)) sectorObjects.Add(zdo);
            else if (zdo.Distant && distantSectorObjects != null && reach <= distance.DistantArea) distantSectorObjects.Add(zdo);
        }
    }
}

public interface ISocket
{
    string GetHostName();
    bool IsConnected();
    void Close();
}

/// <summary>A peer's connection inside the host process: its host name is the peer's platform id.</summary>
public class LoopbackSocket : ISocket
{
    private readonly string hostName;
    private bool connected = true;

    public LoopbackSocket(string hostName) { this.hostName = hostName; }

    public string GetHostName() => hostName;
    public bool IsConnected() => connected;
    public void Close() => connected = false;
}

/// <summary>Calls between the server and one peer. What the server calls on the peer is handed to Received.</summary>
public class ZRpc
{
    private readonly ISocket socket;

    public ZRpc(ISocket socket) { this.socket = socket; }

    public event Action<string, object[]> Received;

    public ISocket GetSocket() => socket;
    public bool IsConnected() => socket.IsConnected();
    /// <summary>
    /// Unlike the game's ZRpc, which packs the method name's hash and the arguments into a package
    /// and sends it over the socket, this stub sends nothing and raises Received in-process with
    /// the raw arguments, and only while the socket reports connected.
    /// </summary>
    public void Invoke(string method, params object[] parameters) { if (IsConnected()) Received?.Invoke(method, parameters); }
}

public class ZNetPeer
{
    public ZNetPeer(ISocket socket, long uid, string playerName)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_uid = uid;
        m_playerName = playerName;
    }

    public long m_uid;
    public string m_playerName;
    public ZRpc m_rpc;
    public ISocket m_socket;
    public ZDOID m_characterID;
    public Vector3 m_refPos;

    public Vector3 GetRefPos() => m_refPos;
    public bool IsReady() => m_rpc != null && m_rpc.IsConnected() && !m_characterID.IsNone();
}

public class World
{
    public World(string name, FileHelpers.FileSource fileSource) { m_name = name; m_fileSource = fileSource; }

    public string m_name;
    public FileHelpers.FileSource m_fileSource;
}

/// <summary>The game's network: a server with its peers, admin list, world and world time.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public static World World { get; set; }

    public List<string> m_adminList = new List<string>();
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool m_isServer = true;
    public bool m_dedicated = true;
    public double m_netTime;
    public Vector3 m_referencePosition;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static long GetUID() => ZDOMan.GetSessionID();

    private static string WorldFile => Path.Combine(SaveSystem.GetWorldsSaveRootPath(World.m_fileSource), World.m_name + ".db");

    /// <summary>Writes the world file: the world time, the generated zones and the persistent objects.</summary>
    public void SaveWorld()
    {
        var pkg = new ZPackage();
        pkg.Write(m_netTime);
        pkg.Write(ZoneSystem.instance.m_generatedZones.Count);
        foreach (Vector2s zone in ZoneSystem.instance.m_generatedZones) { pkg.Write(zone.x); pkg.Write(zone.y); }
        ZDOMan.instance.Save(pkg);
        File.WriteAllBytes(WorldFile, pkg.GetArray());
    }

    /// <summary>Reads the world file back, if the world was saved before.</summary>
    public bool LoadWorld()
    {
        if (!File.Exists(WorldFile)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(WorldFile));
        m_netTime = pkg.ReadDouble();
        for (int n = pkg.ReadInt(); n > 0; n--) ZoneSystem.instance.m_generatedZones.Add(new Vector2s(pkg.ReadInt(), pkg.ReadInt()));
        ZDOMan.instance.Load(pkg);
        return true;
    }
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;
    public double GetTimeSeconds() => m_netTime;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);
    public List<ZNetPeer> GetPeers() => m_peers;
    public bool ListContainsId(List<string> list, string id) => list.Contains(id);
    public bool IsAdmin(string hostName) => ListContainsId(m_adminList, hostName);
    public void RemotePrint(ZRpc rpc, string text) => rpc?.Invoke("RemotePrint", text);
    public Vector3 GetReferencePosition() => m_referencePosition;

    /// <summary>A peer asks the server to kick someone: only an admin may.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Kick(ZRpc rpc, string user)
    {
        if (!IsAdmin(rpc.GetSocket().GetHostName()))
        {
            RemotePrint(rpc, "You are not admin");
            return;
        }
        RemotePrint(rpc, "Kicking user " + user);
        Kick(user);
    }

    /// <summary>Disconnects the peer of that name or host name; the console says who went.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kick(string user)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_playerName == user || p.m_socket.GetHostName() == user);
        if (peer == null)
        {
            global::Console.instance?.Print("No player named " + user);
            return;
        }
        peer.m_socket.Close();
        m_peers.Remove(peer);
        global::Console.instance?.Print("Kicked " + peer.m_playerName);
    }
}
