// Stand-in for the game's network and world: ZNet, ZDOs, packages, RPCs, zones, environment, map and text (global namespace; Splatform).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Splatform;
using UnityEngine;

/// <summary>
/// Builds a test session in which ZNet.StartServer or StartClient first calls Stop and then creates
/// fresh ZDOMan, ZRoutedRpc, ZoneSystem, EnvMan and Minimap singletons, which Stop later destroys
/// and clears together with the ZNetView table. Connect adds a peer, registers the PeerInfo
/// handler, records its own PeerInfo as sent, and then feeds the peer a PeerInfo package as if the
/// remote side had answered, so the peer is ready at once and shows up in GetPlayerList on a
/// server. Outgoing RPCs on ZRpc, ZRoutedRpc and ZNetView are recorded or run locally rather than
/// sent. Incoming calls go through ZRpc.Call, which copies packages, converts primitive arguments
/// to the handler's parameter types, and rethrows the handler's own exception. ZNetView.Awake
/// creates a ZDO through ZDOMan.instance, unless disabled, and indexes the view by its ZDOID.
/// </summary>
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public static ZNet instance;

    public List<string> AdminList = new List<string>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public string m_hostName = "localhost";

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private bool m_isServer;
    private string m_worldName = "";
    private double m_timeBase;

    public static ZNet StartServer(string worldName, long sessionID = 1L)
    {
        return Create(worldName, true, sessionID);
    }

    public static ZNet StartClient(string worldName, long sessionID = 2L, string serverHostName = "server", long serverID = 1L)
    {
        ZNet net = Create(worldName, false, sessionID);
        net.Connect(serverHostName, serverID, "", Vector3.zero, true);
        return net;
    }

    private static ZNet Create(string worldName, bool server, long sessionID)
    {
        Stop();
        ZDOMan.instance = new ZDOMan(sessionID);
        ZRoutedRpc.instance = new ZRoutedRpc();
        ZNet net = new GameObject("_NetworkManager").AddComponent<ZNet>();
        instance = net;
        net.m_isServer = server;
        net.m_worldName = worldName ?? "";
        net.m_timeBase = -Time.time;
        ZoneSystem.instance = new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        EnvMan.instance = new GameObject("_EnvMan").AddComponent<EnvMan>();
        Minimap.instance = new GameObject("_Minimap").AddComponent<Minimap>();
        Minimap.instance.Setup();
        return net;
    }

    public static void Stop()
    {
        if (instance != null) UnityEngine.Object.Destroy(instance.gameObject);
        if (ZoneSystem.instance != null) UnityEngine.Object.Destroy(ZoneSystem.instance.gameObject);
        if (EnvMan.instance != null) UnityEngine.Object.Destroy(EnvMan.instance.gameObject);
        if (Minimap.instance != null) UnityEngine.Object.Destroy(Minimap.instance.gameObject);
        instance = null;
        ZoneSystem.instance = null;
        EnvMan.instance = null;
        Minimap.instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
        ZNetView.ClearInstances();
    }

    public ZNetPeer Connect(string hostName, long uid, string playerName = "", Vector3 position = default, bool server = false)
    {
        ZNetPeer peer = new ZNetPeer(new ZRpc(hostName), server);
        m_peers.Add(peer);
        OnNewConnection(peer);
        ZPackage info = new ZPackage();
        info.Write(uid);
        info.Write(playerName ?? "");
        info.Write(position);
        info.Write(new ZDOID(uid, 1u));
        peer.m_rpc.Receive("PeerInfo", info);
        return peer;
    }

    // Host side: the running world goes on as a client of a server peer, or as the server again,
    // so a test can play either side without a restart.
    public ZNetPeer BecomeClient(string serverHostName = "server", long serverID = 1L)
    {
        m_isServer = false;
        return Connect(serverHostName, serverID, "", Vector3.zero, true);
    }

    public void BecomeServer()
    {
        m_isServer = true;
        m_peers.RemoveAll(p => p.m_server);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
    }

    // The game leaves a world (logout, quit) by destroying its ZNet.
    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        ZPackage info = new ZPackage();
        Player local = Player.m_localPlayer;
        info.Write(ZDOMan.GetSessionID());
        info.Write(local != null ? local.GetPlayerName() : "");
        info.Write(local != null ? local.transform.position : Vector3.zero);
        info.Write(local != null ? local.GetZDOID() : ZDOID.None);
        peer.m_rpc.Invoke("PeerInfo", info);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.Find(p => p.m_rpc == rpc);
        if (peer == null) return;
        peer.m_uid = pkg.ReadLong();
        peer.m_playerName = pkg.ReadString();
        peer.m_refPos = pkg.ReadVector3();
        peer.m_characterID = pkg.ReadZDOID();
        peer.m_ready = true;
    }

    public bool IsServer() { return m_isServer; }

    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZRpc GetServerRPC()
    {
        if (m_isServer) return null;
        ZNetPeer server = m_peers.Find(p => p.m_server);
        return server != null ? server.m_rpc : null;
    }

    public bool IsAdmin(string hostName) { return AdminList.Contains(hostName); }

    public List<PlayerInfo> GetPlayerList()
    {
        if (!m_isServer) return m_players;
        m_players.Clear();
        Player local = Player.m_localPlayer;
        if (local != null)
            m_players.Add(new PlayerInfo { m_name = local.GetPlayerName(), m_host = m_hostName, m_characterID = local.GetZDOID(), m_position = local.transform.position });
        foreach (ZNetPeer peer in m_peers)
            if (peer.IsReady())
                m_players.Add(new PlayerInfo { m_name = peer.m_playerName, m_host = peer.m_rpc.GetSocket().GetHostName(), m_characterID = peer.m_characterID, m_position = peer.m_refPos });
        return m_players;
    }

    public string GetWorldName() { return m_worldName; }

    public double GetTimeSeconds() { return m_timeBase + Time.time; }

    public void SetTimeSeconds(double seconds) { m_timeBase = seconds - Time.time; }

    public DateTime GetTime() { return new DateTime(TimeSpan.FromSeconds(Math.Max(0.0, GetTimeSeconds())).Ticks); }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    public Vector3 m_refPos;
    public bool m_server;
    public bool m_ready;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    public bool IsReady() { return m_ready; }
}

public interface ISocket
{
    string GetHostName();
}

public class ZSocket : ISocket
{
    private readonly string m_hostName;

    public ZSocket(string hostName) { m_hostName = hostName; }

    public string GetHostName() { return m_hostName; }
}

public class ZRpc
{
    public readonly List<(string Method, object[] Args)> Sent = new List<(string Method, object[] Args)>();

    private readonly ISocket m_socket;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public ZRpc(string hostName) { m_socket = new ZSocket(hostName); }

    public ISocket GetSocket() { return m_socket; }

    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name] = f; }

    /// <summary>
    /// Nothing goes out on a network here, unlike the game's ZRpc, which sends the call to the
    /// remote peer. The call is only appended to Sent, and each ZPackage argument is copied, so
    /// later writes to the caller's package leave the record unchanged.
    /// </summary>
    public void Invoke(string method, params object[] args)
    {
        Sent.Add((method, Copy(args)));
    }

    public bool Receive(string method, params object[] args)
    {
        Delegate f;
        if (!m_functions.TryGetValue(method, out f)) return false;
        Call(f, this, args);
        return true;
    }

    internal static object[] Copy(object[] args)
    {
        object[] copy = new object[args != null ? args.Length : 0];
        for (int i = 0; i < copy.Length; i++)
            copy[i] = args[i] is ZPackage p ? new ZPackage(p.GetArray()) : args[i];
        return copy;
    }

    internal static void Call(Delegate f, object sender, object[] args)
    {
        ParameterInfo[] ps = f.Method.GetParameters();
        object[] copy = Copy(args);
        object[] all = new object[copy.Length + 1];
        all[0] = sender;
        for (int i = 0; i < copy.Length; i++)
        {
            object a = copy[i];
            Type t = i + 1 < ps.Length ? ps[i + 1].ParameterType : null;
            if (a != null && t != null && !t.IsInstanceOfType(a) && t.IsPrimitive && a is IConvertible)
                a = Convert.ChangeType(a, t);
            all[i + 1] = a;
        }
        try { f.DynamicInvoke(all); }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    public readonly List<(long Target, string Method, object[] Args)> Sent = new List<(long Target, string Method, object[] Args)>();

    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }

    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name] = f; }

    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZNetView.Everybody, methodName, parameters);
    }

    /// <summary>
    /// No message is routed to other peers here, unlike the game. A call for any target other than
    /// this session, Everybody included, is only recorded in Sent. A handler registered on this
    /// instance runs at once when the target is this session or Everybody, so an Everybody call is
    /// both recorded and run locally.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        if (targetPeerID != me) Sent.Add((targetPeerID, methodName, ZRpc.Copy(parameters)));
        if (targetPeerID == me || targetPeerID == ZNetView.Everybody) Receive(me, methodName, parameters);
    }

    public bool Receive(long sender, string methodName, params object[] parameters)
    {
        Delegate f;
        if (!m_functions.TryGetValue(methodName, out f)) return false;
        ZRpc.Call(f, sender, parameters);
        return true;
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public byte[] GetArray() { return m_stream.ToArray(); }

    public void Write(string data) { m_writer.Write(data ?? ""); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(byte data) { m_writer.Write(data); }

    public void Write(byte[] data)
    {
        m_writer.Write(data.Length);
        m_writer.Write(data);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(ZPackage pkg) { Write(pkg.GetArray()); }

    public string ReadString() { return m_reader.ReadString(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public byte ReadByte() { return m_reader.ReadByte(); }

    public byte[] ReadByteArray()
    {
        int n = m_reader.ReadInt32();
        if (n < 0 || n > m_stream.Length - m_stream.Position) throw new EndOfStreamException("Bad byte array length " + n);
        return m_reader.ReadBytes(n);
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Vector3(x, y, z);
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        float w = m_reader.ReadSingle();
        return new Quaternion(x, y, z, w);
    }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        uint id = m_reader.ReadUInt32();
        return new ZDOID(user, id);
    }

}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default(ZDOID);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool IsNone() { return UserID == 0L && ID == 0u; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public bool Equals(ZDOID other) { return this == other; }
    public override bool Equals(object obj) { return obj is ZDOID other && this == other; }
    public override int GetHashCode() { return UserID.GetHashCode() * 397 ^ ID.GetHashCode(); }
    public override string ToString() { return UserID + ":" + ID; }
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType
    {
        None,
        Portal,
        SyncTransform,
        Spawned
    }
}

public class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid;

    internal ZDOMan m_man;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    internal ZDO(ZDOMan man, ZDOID uid, Vector3 position)
    {
        m_man = man;
        m_uid = uid;
        m_position = position;
    }

    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }

    public bool IsValid() { return m_man != null; }

    public Vector3 GetPosition() { return m_position; }
    public void SetPosition(Vector3 pos) { m_position = pos; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public Vector2s GetSector() { return ZoneSystem.GetZone(m_position); }

    public int GetPrefab() { return m_prefab; }

    public void SetPrefab(int prefab)
    {
        m_prefab = prefab;
        if (m_man != null) m_man.UpdatePortal(this);
    }

    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }
    public bool IsOwner() { return m_owner != 0L && m_owner == ZDOMan.GetSessionID(); }

    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type)
    {
        ZDOID id;
        return m_connections.TryGetValue(type, out id) ? id : ZDOID.None;
    }

    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) m_connections.Remove(type);
        else m_connections[type] = target;
    }

    private static T Get<T>(Dictionary<int, T> map, int hash, T defaultValue)
    {
        T value;
        return map.TryGetValue(hash, out value) ? value : defaultValue;
    }

    public void Set(int hash, float value) { m_floats[hash] = value; }
    public void Set(int hash, int value) { m_ints[hash] = value; }
    public void Set(int hash, long value) { m_longs[hash] = value; }
    public void Set(int hash, bool value) { m_ints[hash] = value ? 1 : 0; }
    public void Set(int hash, string value) { m_strings[hash] = value; }
    public void Set(int hash, Vector3 value) { m_vec3[hash] = value; }
    public void Set(int hash, Quaternion value) { m_quats[hash] = value; }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; }

    public void Set(string name, float value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, int value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, long value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, bool value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, string value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Vector3 value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, Quaternion value) { Set(name.GetStableHashCode(), value); }
    public void Set(string name, byte[] value) { Set(name.GetStableHashCode(), value); }

    public float GetFloat(int hash, float defaultValue = 0f) { return Get(m_floats, hash, defaultValue); }
    public int GetInt(int hash, int defaultValue = 0) { return Get(m_ints, hash, defaultValue); }
    public long GetLong(int hash, long defaultValue = 0L) { return Get(m_longs, hash, defaultValue); }
    public bool GetBool(int hash, bool defaultValue = false) { return Get(m_ints, hash, defaultValue ? 1 : 0) != 0; }
    public string GetString(int hash, string defaultValue = "") { return Get(m_strings, hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Get(m_vec3, hash, defaultValue); }
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) { return Get(m_quats, hash, defaultValue); }
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) { return Get(m_byteArrays, hash, defaultValue); }

    public float GetFloat(string name, float defaultValue = 0f) { return GetFloat(name.GetStableHashCode(), defaultValue); }
    public int GetInt(string name, int defaultValue = 0) { return GetInt(name.GetStableHashCode(), defaultValue); }
    public long GetLong(string name, long defaultValue = 0L) { return GetLong(name.GetStableHashCode(), defaultValue); }
    public bool GetBool(string name, bool defaultValue = false) { return GetBool(name.GetStableHashCode(), defaultValue); }
    public string GetString(string name, string defaultValue = "") { return GetString(name.GetStableHashCode(), defaultValue); }
    public Vector3 GetVec3(string name, Vector3 defaultValue) { return GetVec3(name.GetStableHashCode(), defaultValue); }
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) { return GetQuaternion(name.GetStableHashCode(), defaultValue); }
    public byte[] GetByteArray(string name, byte[] defaultValue = null) { return GetByteArray(name.GetStableHashCode(), defaultValue); }
}

public class ZDOMan
{
    public static ZDOMan instance;

    private static readonly HashSet<int> s_portalPrefabs = new HashSet<int>
    {
        "portal_wood".GetStableHashCode(),
        "portal_stone".GetStableHashCode(),
        "portal".GetStableHashCode()
    };

    private readonly long m_sessionID;
    private uint m_nextUid = 1u;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly List<ZDO> m_portalObjects = new List<ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public static long GetSessionID() { return instance != null ? instance.m_sessionID : 0L; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(this, new ZDOID(m_sessionID, m_nextUid++), position);
        m_objectsByID[zdo.m_uid] = zdo;
        zdo.SetOwner(m_sessionID);
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_objectsByID.Remove(zdo.m_uid);
        m_portalObjects.Remove(zdo);
        zdo.m_man = null;
    }

    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        if (index == 0)
        {
            int hash = prefab.GetStableHashCode();
            foreach (ZDO zdo in m_objectsByID.Values)
                if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        }
        index++;
        return true;
    }

    internal void UpdatePortal(ZDO zdo)
    {
        bool portal = s_portalPrefabs.Contains(zdo.GetPrefab());
        if (portal && !m_portalObjects.Contains(zdo)) m_portalObjects.Add(zdo);
        else if (!portal) m_portalObjects.Remove(zdo);
    }

    private void FindObjects(Vector2i sector, List<ZDO> objects)
    {
        foreach (ZDO zdo in m_objectsByID.Values)
            if (zdo.GetSector() == sector) objects.Add(zdo);
    }

    private List<ZDO> GetPortals() { return m_portalObjects; }
}

public class ZNetView : MonoBehaviour
{
    public static bool m_forceDisableInit;
    public static long Everybody = 0L;

    private static readonly Dictionary<ZDOID, ZNetView> s_instances = new Dictionary<ZDOID, ZNetView>();

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private readonly Dictionary<string, Delegate> m_functions = new Dictionary<string, Delegate>();

    private void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        m_zdo.Persistent = m_persistent;
        m_zdo.Distant = m_distant;
        m_zdo.Type = m_type;
        s_instances[m_zdo.m_uid] = this;
    }

    private void OnDestroy()
    {
        ZNetView found;
        if (m_zdo != null && s_instances.TryGetValue(m_zdo.m_uid, out found) && ReferenceEquals(found, this))
            s_instances.Remove(m_zdo.m_uid);
    }

    public static ZNetView Find(ZDOID id)
    {
        ZNetView view;
        if (!s_instances.TryGetValue(id, out view)) return null;
        return view != null && view.IsValid() ? view : null;
    }

    public static ZNetView Find(ZDO zdo)
    {
        if (zdo == null) return null;
        ZNetView view = Find(zdo.m_uid);
        return view != null && view.m_zdo == zdo ? view : null;
    }

    internal static void ClearInstances() { s_instances.Clear(); }

    public ZDO GetZDO() { return m_zdo; }

    public bool IsValid() { return m_zdo != null && m_zdo.IsValid(); }

    public bool IsOwner() { return m_zdo != null && m_zdo.IsOwner(); }

    public void ClaimOwnership()
    {
        if (m_zdo != null && !m_zdo.IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Destroy()
    {
        if (m_zdo != null)
        {
            s_instances.Remove(m_zdo.m_uid);
            if (ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(m_zdo);
            m_zdo = null;
        }
        UnityEngine.Object.Destroy(gameObject);
    }

    public void Register<T>(string name, Action<long, T> f) { m_functions[name] = f; }

    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name] = f; }

    /// <summary>
    /// Other peers never receive these calls in this stub, unlike the game, which routes them over
    /// the network. Only a handler registered on this view runs, and only when the target is
    /// Everybody or this session. A call to any other target is dropped without a record.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        long me = ZDOMan.GetSessionID();
        Delegate f;
        if ((targetID == Everybody || targetID == me) && m_functions.TryGetValue(method, out f))
            ZRpc.Call(f, me, parameters);
    }
}

public struct Vector2i : IEquatable<Vector2i>
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }

    public static bool operator ==(Vector2i a, Vector2i b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2i a, Vector2i b) { return !(a == b); }
    public bool Equals(Vector2i other) { return this == other; }
    public override bool Equals(object obj) { return obj is Vector2i other && this == other; }
    public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public struct Vector2s : IEquatable<Vector2s>
{
    public short x;
    public short y;

    public Vector2s(short x, short y)
    {
        this.x = x;
        this.y = y;
    }

    public static implicit operator Vector2s(Vector2i v) { return new Vector2s((short)v.x, (short)v.y); }

    public static bool operator ==(Vector2s a, Vector2s b) { return a.x == b.x && a.y == b.y; }
    public static bool operator !=(Vector2s a, Vector2s b) { return !(a == b); }
    public bool Equals(Vector2s other) { return this == other; }
    public override bool Equals(object obj) { return obj is Vector2s other && this == other; }
    public override int GetHashCode() { return x * 73856093 ^ y * 19349663; }
    public override string ToString() { return "(" + x + ", " + y + ")"; }
}

public class ZoneSystem : MonoBehaviour
{
    public const float c_ZoneSize = 64f;

    public static ZoneSystem instance;

    public float m_groundHeight;

    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake() { instance = this; }

    public static Vector2i GetZone(Vector3 point)
    {
        int x = (int)Math.Floor((point.x + c_ZoneSize / 2f) / c_ZoneSize);
        int y = (int)Math.Floor((point.z + c_ZoneSize / 2f) / c_ZoneSize);
        return new Vector2i(x, y);
    }

    /// <summary>
    /// The point is ignored and every position gives m_groundHeight, unlike the game, which looks
    /// up the terrain height under the point.
    /// </summary>
    public float GetGroundHeight(Vector3 p) { return m_groundHeight; }

    /// <summary>
    /// This always succeeds and gives m_groundHeight, whereas the game's version looks below the
    /// given point and can return false where nothing solid is found.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

    public bool GetGlobalKey(string name) { return m_globalKeys.Contains(name.ToLowerInvariant()); }
    public void SetGlobalKey(string name) { m_globalKeys.Add(name.ToLowerInvariant()); }
    public void RemoveGlobalKey(string name) { m_globalKeys.Remove(name.ToLowerInvariant()); }
}

public class EnvSetup
{
    public string m_name = "";
    public float m_fogDensity;
    public GameObject[] m_psystems;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;

    public long m_dayLengthSec = 1800L;
    public List<EnvSetup> m_environments = new List<EnvSetup> { new EnvSetup { m_name = "Clear" } };

    private string m_forceEnv = "";
    private EnvSetup m_currentEnv;

    private void Awake() { instance = this; }

    private void Update()
    {
        EnvSetup env = m_environments.Find(e => e.m_name == m_forceEnv);
        if (env == null && m_environments.Count > 0) env = m_environments[0];
        if (env != null) SetEnv(env, 1f, 0f, 0f, 0f, Time.deltaTime);
    }

    public void SetForceEnvironment(string name) { m_forceEnv = name ?? ""; }

    public EnvSetup GetCurrentEnvironment()
    {
        if (m_currentEnv == null && m_environments.Count > 0) m_currentEnv = m_environments[0];
        return m_currentEnv;
    }

    public int GetDay(double time) { return (int)(time / m_dayLengthSec); }

    public float GetDayFraction()
    {
        if (ZNet.instance == null) return 0f;
        double t = ZNet.instance.GetTimeSeconds();
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }

    private void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        if (m_currentEnv != null && m_currentEnv != env) SetParticleArrayEnabled(m_currentEnv.m_psystems, false);
        m_currentEnv = env;
        RenderSettings.fogDensity = env.m_fogDensity;
        RenderSettings.fog = env.m_fogDensity > 0f;
        SetParticleArrayEnabled(env.m_psystems, true);
    }

    private void SetParticleArrayEnabled(GameObject[] psystems, bool enabled)
    {
        if (psystems == null) return;
        foreach (GameObject go in psystems)
            if (go != null) go.SetActive(enabled);
    }
}

public class Minimap : MonoBehaviour
{
    public class PinData
    {
        public string m_name;
        public PinType m_type;
        public Vector3 m_pos;
        public Sprite m_icon;
        public bool m_save;
        public bool m_checked;
        public long m_ownerID;
        public bool m_doubleSize;
        public PlatformUserID m_author;
    }

    public enum PinType
    {
        Icon0,
        Icon1,
        Icon2,
        Icon3,
        Icon4,
        Death,
        Bed,
        Shout,
        None,
        Boss,
        Player,
        RandomEvent,
        Ping,
        EventArea
    }

    public static Minimap instance;

    public int m_textureSize = 256;
    public bool m_mapOpen;
    public Vector3 m_mapCenter;
    public float m_worldPerPixel = 1f;

    private BitArray m_explored;
    private Texture2D m_fogTexture;
    private readonly List<PinData> m_pins = new List<PinData>();

    private void Awake()
    {
        instance = this;
        Setup();
    }

    internal void Setup()
    {
        if (m_explored != null && m_explored.Length == m_textureSize * m_textureSize) return;
        m_explored = new BitArray(m_textureSize * m_textureSize);
        m_fogTexture = new Texture2D(m_textureSize, m_textureSize, TextureFormat.RGBA32, false);
    }

    private void Update()
    {
        if (m_mapOpen && Input.GetMouseButtonDown(0)) OnMapLeftClick();
    }

    private bool ExploreOthers(int x, int y)
    {
        int i = y * m_textureSize + x;
        if (i < 0 || i >= m_explored.Length || m_explored[i]) return false;
        m_explored[i] = true;
        return true;
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L, PlatformUserID author = default)
    {
        PinData pin = new PinData
        {
            m_name = name,
            m_type = type,
            m_pos = pos,
            m_save = save,
            m_checked = isChecked,
            m_ownerID = ownerID,
            m_author = author
        };
        m_pins.Add(pin);
        return pin;
    }

    public void RemovePin(PinData pin) { m_pins.Remove(pin); }

    private Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        float x = m_mapCenter.x + (mousePos.x - Screen.width / 2f) * m_worldPerPixel;
        float z = m_mapCenter.z + (mousePos.y - Screen.height / 2f) * m_worldPerPixel;
        return new Vector3(x, 0f, z);
    }

    private float PinInteractRadius
    {
        get { return 12f * m_worldPerPixel; }
    }

    private void OnMapLeftClick()
    {
        Vector3 p = ScreenToWorldPoint(Input.mousePosition);
        PinData best = null;
        float bestDistance = PinInteractRadius;
        foreach (PinData pin in m_pins)
        {
            float d = Utils.DistanceXZ(pin.m_pos, p);
            if (d <= bestDistance)
            {
                bestDistance = d;
                best = pin;
            }
        }
        if (best != null) best.m_checked = !best.m_checked;
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private static readonly Regex s_token = new Regex(@"\$([A-Za-z0-9_]+)");

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>
    {
        { "msg_noteleport", "You can't teleport with these items" }
    };

    private string m_language = "English";

    public string GetSelectedLanguage() { return m_language; }

    public void SetLanguage(string language) { m_language = language; }

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text ?? "";
        return s_token.Replace(text, m =>
        {
            string key = m.Groups[1].Value;
            string word;
            if (m_words.TryGetValue(key, out word)) return word;
            if (!key.StartsWith("item_", StringComparison.Ordinal)) return key;
            string name = key.Substring(5).Replace('_', ' ');
            return name.Length > 0 ? char.ToUpperInvariant(name[0]) + name.Substring(1) : name;
        });
    }
}

public class Chat : MonoBehaviour
{
    public static Chat instance;

    public bool m_hasFocus;

    private void Awake() { instance = this; }

    public bool HasFocus() { return m_hasFocus; }
}

public class Menu : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class Console : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

public class TextInput : MonoBehaviour
{
    public static bool m_visible;

    public static bool IsVisible() { return m_visible; }
}

// Each frame the mist emits a particle into its system.
public class ParticleMist : MonoBehaviour
{
    private ParticleSystem m_ps;

    private void Awake() { m_ps = GetComponent<ParticleSystem>(); }

    private void Update()
    {
        if (m_ps != null) m_ps.particleCount++;
    }
}

public class MistEmitter : MonoBehaviour
{
    private ParticleSystem m_psystem;

    private void Awake() { m_psystem = GetComponent<ParticleSystem>(); }

    private void Update()
    {
        if (m_psystem != null) m_psystem.particleCount++;
    }
}

public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 5381;
            foreach (char c in str) hash = (hash << 5) + hash ^ c;
            return hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() { return Camera.main; }
}

namespace Splatform
{
    public struct PlatformUserID
    {
        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public string m_platform;
        public string m_userID;

        public override string ToString() { return m_platform + "_" + m_userID; }
    }

    public class PlatformUser
    {
        public PlatformUserID PlatformUserID { get; set; }
    }

    public class DistributionPlatform
    {
        public PlatformUser LocalUser { get; set; } = new PlatformUser { PlatformUserID = new PlatformUserID("Local", "1") };
    }

    public static class PlatformManager
    {
        public static DistributionPlatform DistributionPlatform { get; set; } = new DistributionPlatform();
    }
}
