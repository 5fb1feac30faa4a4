// Stand-in for the game's networking: ZDOs (the shared state of networked objects), packages,
// RPCs and peers, ZNet, ZNetView and ZNetScene. The network is two in-process ends of a ZRpc: an
// Invoke writes its arguments to a ZPackage and the other end's ZNet reads them in its next update
// and calls the handler registered there.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0, 0);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID o) => this == o;
    public override bool Equals(object o) => o is ZDOID z && this == z;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>The saved, shared state of one networked object: its prefab, place, owner and values.</summary>
public class ZDO
{
    public ZDOID m_uid;
    private int prefab;
    private Vector3 position;
    private Quaternion rotation = Quaternion.identity;
    private long owner;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();

    internal ZDO(ZDOID uid, int prefab, Vector3 position, long owner)
    {
        m_uid = uid;
        this.prefab = prefab;
        this.position = position;
        this.owner = owner;
    }

    public int GetPrefab() => prefab;
    public void SetPrefab(int hash) => prefab = hash;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 p) => position = p;
    public Quaternion GetRotation() => rotation;
    public void SetRotation(Quaternion q) => rotation = q;
    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public bool HasOwner() => owner != 0;

    private T Get<T>(string name, T defaultValue) => values.TryGetValue(name, out object v) && v is T t ? t : defaultValue;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, long value) => values[name] = value;
    public void Set(string name, bool value) => values[name] = value;
    public void Set(string name, string value) => values[name] = value;
    public void Set(string name, Vector3 value) => values[name] = value;
    public void Set(string name, Quaternion value) => values[name] = value;
    public void Set(string name, ZDOID value) => values[name] = value;
    public float GetFloat(string name, float defaultValue = 0) => Get(name, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => Get(name, defaultValue);
    public long GetLong(string name, long defaultValue = 0) => Get(name, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Get(name, defaultValue);
    public ZDOID GetZDOID(string name) => Get(name, ZDOID.None);
}

/// <summary>Holds every ZDO of the world.</summary>
public class ZDOMan
{
    public static ZDOMan instance { get; private set; }
    private static long sessionID;
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private uint nextId = 1;

    public ZDOMan(long sessionId)
    {
        sessionID = sessionId;
        instance = this;
    }

    public static long GetSessionID() => sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, nextId++), prefabHash, position, sessionID);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : objects.TryGetValue(id, out ZDO z) ? z : null;
    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);
    public IEnumerable<ZDO> GetAllZDOs() => objects.Values.ToList();
    public bool Contains(ZDO zdo) => objects.ContainsKey(zdo.m_uid);
}

/// <summary>A written message: values in order, read back in the same order.</summary>
public class ZPackage
{
    private MemoryStream stream = new MemoryStream();
    private BinaryWriter writer;
    private BinaryReader reader;

    public ZPackage()
    {
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public ZPackage(byte[] data) : this()
    {
        writer.Write(data);
        stream.Position = 0;
    }

    public void Write(int v) => writer.Write(v);
    public void Write(uint v) => writer.Write(v);
    public void Write(long v) => writer.Write(v);
    public void Write(float v) => writer.Write(v);
    public void Write(double v) => writer.Write(v);
    public void Write(bool v) => writer.Write(v);
    public void Write(string v) => writer.Write(v ?? "");
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(v.w); }
    public void Write(ZDOID v) { writer.Write(v.UserID); writer.Write(v.ID); }
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public uint ReadUInt() => reader.ReadUInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public double ReadDouble() => reader.ReadDouble();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
    public byte[] ReadByteArray() => reader.ReadBytes(reader.ReadInt32());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public byte[] GetArray() => stream.ToArray();
    public void SetPos(int pos) => stream.Position = pos;
    public int Size() => (int)stream.Length;

    /// <summary>Writes one RPC argument by its type, as ZRpc and the routed RPCs send them.</summary>
    internal void WriteObject(object o)
    {
        switch (o)
        {
            case int i: Write(i); break;
            case uint u: Write(u); break;
            case long l: Write(l); break;
            case float f: Write(f); break;
            case double d: Write(d); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            case ZDOID z: Write(z); break;
            case byte[] a: Write(a); break;
            case ZPackage p: Write(p); break;
            case Enum e: Write(Convert.ToInt32(e)); break;
            default: throw new ArgumentException("Can't send " + o?.GetType().Name + " in an RPC");
        }
    }

    internal object ReadObject(Type type)
    {
        if (type == typeof(int)) return ReadInt();
        if (type == typeof(uint)) return ReadUInt();
        if (type == typeof(long)) return ReadLong();
        if (type == typeof(float)) return ReadSingle();
        if (type == typeof(double)) return ReadDouble();
        if (type == typeof(bool)) return ReadBool();
        if (type == typeof(string)) return ReadString();
        if (type == typeof(Vector3)) return ReadVector3();
        if (type == typeof(Quaternion)) return ReadQuaternion();
        if (type == typeof(ZDOID)) return ReadZDOID();
        if (type == typeof(byte[])) return ReadByteArray();
        if (type == typeof(ZPackage)) return ReadPackage();
        if (type.IsEnum) return Enum.ToObject(type, ReadInt());
        throw new ArgumentException("Can't read " + type.Name + " from an RPC");
    }
}

/// <summary>One end of a connection. Handlers get the arguments read back from the package.</summary>
public class ZRpc
{
    public class RpcMethod
    {
        public delegate void Method(ZRpc rpc);
        internal readonly Delegate handler;
        internal readonly Type[] types;
        internal RpcMethod(Delegate handler, params Type[] types) { this.handler = handler; this.types = types; }
    }

    private readonly Dictionary<string, RpcMethod> methods = new Dictionary<string, RpcMethod>();
    private ZRpc other;
    internal readonly Queue<(string, byte[])> incoming = new Queue<(string, byte[])>();
    internal ZNet owner;
    private bool connected = true;

    /// <summary>Two connected ends, one for each side.</summary>
    public static (ZRpc, ZRpc) CreatePair()
    {
        var a = new ZRpc();
        var b = new ZRpc();
        a.other = b;
        b.other = a;
        return (a, b);
    }

    public void Register(string name, RpcMethod.Method f) => methods[name] = new RpcMethod(f);
    public void Register<T>(string name, Action<ZRpc, T> f) => methods[name] = new RpcMethod(f, typeof(T));
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => methods[name] = new RpcMethod(f, typeof(T), typeof(U));
    public void Unregister(string name) => methods.Remove(name);

    public void Invoke(string method, params object[] parameters)
    {
        if (!connected || other == null || !other.connected) return;
        var pkg = new ZPackage();
        foreach (object p in parameters) pkg.WriteObject(p);
        other.incoming.Enqueue((method, pkg.GetArray()));
    }

    public bool IsConnected() => connected && other != null && other.connected;
    public void Close() => connected = false;

    /// <summary>Calls the handlers for what arrived; the owning ZNet does this in its update.</summary>
    public void Receive()
    {
        while (incoming.Count > 0 && connected)
        {
            (string name, byte[] data) = incoming.Dequeue();
            if (!methods.TryGetValue(name, out RpcMethod m)) continue;
            var pkg = new ZPackage(data);
            object[] args = new object[m.types.Length + 1];
            args[0] = this;
            for (int i = 0; i < m.types.Length; i++) args[i + 1] = pkg.ReadObject(m.types[i]);
            m.handler.DynamicInvoke(args);
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public string m_playerName = "";
    public bool m_server;
    internal bool ready;

    public ZNetPeer(ZRpc rpc, bool server)
    {
        m_rpc = rpc;
        m_server = server;
    }

    public bool IsReady() => ready;
}

public class World
{
    public string m_name;
    public long m_uid;
    public string m_seedName = "stand-in";
    public World(string name, long uid) { m_name = name; m_uid = uid; }
}

/// <summary>
/// The connection manager of one side. The world's ZNet is the server; a peer connected with
/// ConnectClient gets a ZNet of its own, and while its messages are handled that ZNet is
/// ZNet.instance, so the mod's code sees the side it runs on.
/// </summary>
public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull }

    private static ZNet m_instance;
    public static ZNet instance => m_instance;

    /// <summary>Set by the world boot before ZNet wakes.</summary>
    internal static World m_startWorld;
    internal static bool m_startAsServer = true;

    private World m_world;
    private bool m_isServer = true;
    private ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private ZDOMan m_zdoMan;
    private long m_sessionID;
    private DateTime m_worldTime = new DateTime(2026, 1, 1);
    public string m_playerName = "Player";

    private void Awake()
    {
        m_instance = this;
        m_isServer = m_startAsServer;
        m_world = m_startWorld;
        m_sessionID = new System.Random().Next(1, int.MaxValue);
        // Only a server ZNet creates a ZDOMan here, so a client ZNet in the same process reads the
        // server's ZDOs under the server's session ID. In the game, every ZNet, client or server,
        // has its own ZDOMan, and ZDOs are synced from the server.
        if (m_isServer) m_zdoMan = new ZDOMan(m_sessionID);
    }

    public bool IsServer() => m_isServer;
    /// <summary>
    /// In this stub this is always false, whereas the game's ZNet returns true when it runs as a
    /// dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public List<ZNetPeer> GetPeers() => m_peers.Where(p => p.IsReady()).ToList();
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public ConnectionStatus GetConnectionStatus() => m_connectionStatus;
    public static ConnectionStatus GetConnectionStatusStatic() => m_instance != null ? m_instance.m_connectionStatus : ConnectionStatus.None;
    public World GetWorld() => m_world;
    public long GetUID() => m_sessionID;

    /// <summary>The world clock; it runs with the game's frames.</summary>
    public DateTime GetTime() => m_worldTime;
    /// <summary>
    /// Each ZNet keeps its own clock here, starting from the same fixed point and advanced by frame
    /// time in Update. In the game, the server's time is saved with the world and sent to clients.
    /// </summary>
    public double GetTimeSeconds() => (m_worldTime - new DateTime(2026, 1, 1)).TotalSeconds;

    private void Update()
    {
        m_worldTime = m_worldTime.AddSeconds(Time.deltaTime);
        RunAs(this, () =>
        {
            foreach (ZNetPeer peer in m_peers.ToList()) peer.m_rpc.Receive();
        });
    }

    /// <summary>Runs the action with this side as ZNet.instance, as code on that side sees it.</summary>
    public static void RunAs(ZNet side, Action action)
    {
        ZNet before = m_instance;
        m_instance = side;
        try { action(); }
        finally { if (m_instance == side) m_instance = before; }
    }

    /// <summary>
    /// Connects a new client to this server through two in-process ends; both sides' updates
    /// carry the handshake on. Returns the client's ZNet.
    /// </summary>
    public ZNet ConnectClient()
    {
        ZNet client = CreateClient();
        (ZRpc serverEnd, ZRpc clientEnd) = ZRpc.CreatePair();
        Connect(serverEnd);
        client.Connect(clientEnd);
        return client;
    }

    /// <summary>A client's ZNet, in this process beside the world's, not yet connected.</summary>
    public static ZNet CreateClient()
    {
        ZNet before = m_instance;
        m_startAsServer = false;
        try { return new GameObject("ZNet (client)").AddComponent<ZNet>(); }
        finally { m_startAsServer = true; m_instance = before; }
    }

    /// <summary>A connection reaches this side on the given end: a client on a server, the server on a client.</summary>
    public ZNetPeer Connect(ZRpc end)
    {
        end.owner = this;
        var peer = new ZNetPeer(end, !m_isServer);
        m_peers.Add(peer);
        RunAs(this, () => OnNewConnection(peer));
        return peer;
    }

    private void OnNewConnection(ZNetPeer peer)
    {
        peer.m_rpc.Register("Disconnect", RPC_Disconnect);
        peer.m_rpc.Register<int>("Error", RPC_Error);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        if (m_isServer)
        {
            peer.m_rpc.Register("ServerHandshake", RPC_ServerHandshake);
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connecting;
            peer.m_rpc.Register("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    private void RPC_ServerHandshake(ZRpc rpc) => rpc.Invoke("ClientHandshake");

    private void RPC_ClientHandshake(ZRpc rpc) => SendPeerInfo(rpc);

    private void SendPeerInfo(ZRpc rpc)
    {
        var pkg = new ZPackage();
        pkg.Write(m_sessionID);
        pkg.Write(GameVersion.Current.ToString());
        pkg.Write(m_playerName);
        rpc.Invoke("PeerInfo", pkg);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null || !rpc.IsConnected()) return;
        peer.m_uid = pkg.ReadLong();
        string version = pkg.ReadString();
        peer.m_playerName = pkg.ReadString();
        // Only the game version is compared here. The game's server also checks the password, the
        // ban list and whether it is full before it accepts a peer, which is what ErrorPassword,
        // ErrorBanned and ErrorFull report.
        if (version != GameVersion.Current.ToString())
        {
            rpc.Invoke("Error", ConnectionStatus.ErrorVersion);
            return;
        }
        peer.ready = true;
        if (m_isServer)
        {
            SendPeerInfo(rpc);
        }
        else
        {
            m_connectionStatus = ConnectionStatus.Connected;
        }
    }

    private void RPC_Error(ZRpc rpc, int error)
    {
        m_connectionStatus = (ConnectionStatus)error;
        Debug.Log("Got connection error msg " + m_connectionStatus);
    }

    private void RPC_Disconnect(ZRpc rpc)
    {
        ZNetPeer peer = m_peers.FirstOrDefault(p => p.m_rpc == rpc);
        if (peer == null) return;
        if (peer.m_server) m_connectionStatus = ConnectionStatus.ErrorDisconnected;
        Disconnect(peer);
    }

    public void Disconnect(ZNetPeer peer)
    {
        m_peers.Remove(peer);
        peer.m_rpc.Close();
    }

    public void Shutdown()
    {
        foreach (ZNetPeer peer in m_peers.ToList()) Disconnect(peer);
    }

    private void OnDestroy()
    {
        if (m_instance == this) m_instance = null;
    }
}

/// <summary>The link between a networked object and its ZDO, and the object's routed RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public static bool m_forceDisableInit;
    internal static ZDO m_initZDO;

    private ZDO m_zdo;
    private readonly Dictionary<string, (Delegate, Type[])> m_functions = new Dictionary<string, (Delegate, Type[])>();
    public bool m_persistent = true;

    private void Awake()
    {
        if (m_forceDisableInit)
        {
            Destroy(this);
            return;
        }
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
            transform.position = m_zdo.GetPosition();
            transform.rotation = m_zdo.GetRotation();
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null) ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.Contains(m_zdo);
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);

    internal void ResetZDO() => m_zdo = null;

    public void Register(string name, Action<long> f) => m_functions[name] = (f, new Type[0]);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (f, new[] { typeof(T) });
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name] = (f, new[] { typeof(T), typeof(U) });
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name] = (f, new[] { typeof(T), typeof(U), typeof(V) });
    public void Unregister(string name) => m_functions.Remove(name);

    public void InvokeRPC(string method, params object[] parameters) => InvokeRPC(m_zdo != null ? m_zdo.GetOwner() : Everybody, method, parameters);

    /// <summary>Routed to this object on the target (everybody here is this world); the arguments travel in a package.</summary>
    public void InvokeRPC(long targetPeerID, string method, params object[] parameters)
    {
        if (!IsValid() || !m_functions.TryGetValue(method, out var f)) return;
        var pkg = new ZPackage();
        foreach (object p in parameters) pkg.WriteObject(p);
        pkg.SetPos(0);
        object[] args = new object[f.Item2.Length + 1];
        args[0] = ZDOMan.GetSessionID();
        for (int i = 0; i < f.Item2.Length; i++) args[i + 1] = pkg.ReadObject(f.Item2[i]);
        f.Item1.DynamicInvoke(args);
    }

    /// <summary>Removes the object and its ZDO, for good.</summary>
    public void Destroy()
    {
        ZNetScene.instance.Destroy(gameObject);
    }
}

/// <summary>The prefabs that networked objects are made from, and the objects made from ZDOs.</summary>
public class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;
    public static ZNetScene instance => s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly HashSet<ZDO> m_seen = new HashSet<ZDO>();

    private void Awake()
    {
        s_instance = this;
        foreach (GameObject prefab in m_prefabs.Concat(m_nonNetViewPrefabs))
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject g) ? g : null;

    internal void AddInstance(ZDO zdo, ZNetView view)
    {
        m_instances[zdo] = view;
        m_seen.Add(zdo);
    }
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v.gameObject : null;

    /// <summary>Destroys the object; a networked one loses its ZDO too, so it is gone from the world.</summary>
    public void Destroy(GameObject go)
    {
        if (go == null) return;
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }

    private void Update() => CreateDestroyObjects();

    /// <summary>
    /// Makes objects for ZDOs that this scene has not had yet (loaded or sent from elsewhere), and
    /// removes objects whose ZDO is gone. An object destroyed only here is not made again.
    /// </summary>
    private void CreateDestroyObjects()
    {
        foreach (var pair in m_instances.ToList())
        {
            if (pair.Value == null || !ZDOMan.instance.Contains(pair.Key))
            {
                m_instances.Remove(pair.Key);
                if (pair.Value != null) UnityEngine.Object.Destroy(pair.Value.gameObject);
            }
        }
        foreach (ZDO zdo in ZDOMan.instance.GetAllZDOs())
        {
            if (m_seen.Contains(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (prefab == null) continue;
            ZNetView.m_initZDO = zdo;
            Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            ZNetView.m_initZDO = null;
        }
    }
}
