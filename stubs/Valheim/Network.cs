// Stand-in for the game's network layer (global namespace): ZNet, ZDO, ZDOMan, ZNetView, ZNetScene, ZPackage,
// ZRoutedRpc, ZRpc, ZNetPeer, ZDOVars, ZSyncAnimation, ZSyncTransform, ZSFX. A plain network with one machine:
// the world runs here (ZNet saves its files under saves/worlds), this machine is the server and the only client,
// and every RPC reaches the handler registered on it.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>The id of a networked object: the session that made it and a running number.</summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

/// <summary>A networked object's stored values, by the hash of their key and their type (a float and a string may share a key).</summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool Persistent;
    public bool Created;
    /// <summary>Goes up each time a value is set, so a reader can tell that something changed.</summary>
    public uint DataRevision;
    private readonly Dictionary<(int, Type), object> m_values = new Dictionary<(int, Type), object>();
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private int m_prefab;
    private long m_owner;
    internal bool m_valid = true;

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) => m_position = pos;
    public void SetRotation(Quaternion rot) => m_rotation = rot;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    private T Get<T>(int hash, T defaultValue) => m_values.TryGetValue((hash, typeof(T)), out object v) && v is T t ? t : defaultValue;
    private void Put<T>(int hash, T value)
    {
        m_values[(hash, typeof(T))] = value;
        DataRevision++;
    }

    public void Set(string name, int value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
    public bool GetByteArray(int hash, out byte[] value) { value = Get<byte[]>(hash, null); return value != null; }
}

/// <summary>Keeps every ZDO of the world, by id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1U;

    public ZDOMan(long sessionID) { s_sessionID = sessionID; instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), Created = true };
        zdo.SetPosition(position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_valid = false;
        ZNetScene.instance?.OnZDODestroyed(zdo);
    }

    /// <summary>Adds the ZDOs of a prefab to the list; all are given in one go, so the answer is always done.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        foreach (ZDO zdo in m_objectsByID.Values) if (zdo.GetPrefab() == hash) zdos.Add(zdo);
        index = m_objectsByID.Count;
        return true;
    }
}

/// <summary>The well-known ZDO keys, by hash.</summary>
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_dodgeinv = "dodgeinv".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_escape = "escape".GetStableHashCode();
    public static readonly int s_follow = "follow".GetStableHashCode();
    public static readonly int s_haveSaddleHash = "HaveSaddle".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_lastTime = "lastTime".GetStableHashCode();
    public static readonly int s_pickedTime = "picked_time".GetStableHashCode();
    public static readonly int s_picked = "picked".GetStableHashCode();
    public static readonly int s_plantTime = "plantTime".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_preSnow = "preSnow".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_roomData = "roomData".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
    public static readonly int s_state = "state".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_owner = "owner".GetStableHashCode();
}

/// <summary>Values written as bytes and read back in the same order; its bytes go to files and come back.</summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;
    private long m_read;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }
    public ZPackage(byte[] data) : this() => m_stream.Write(data, 0, data.Length);
    public byte[] GetArray() => m_stream.ToArray();
    /// <summary>Writes go to the end; reads go on from where the last read stopped.</summary>
    private BinaryWriter W { get { m_stream.Position = m_stream.Length; return m_writer; } }
    private T Next<T>(Func<BinaryReader, T> read)
    {
        m_stream.Position = m_read;
        T v = read(m_reader);
        m_read = m_stream.Position;
        return v;
    }
    public void Write(int v) => W.Write(v);
    public void Write(long v) => W.Write(v);
    public void Write(float v) => W.Write(v);
    public void Write(bool v) => W.Write(v);
    public void Write(string v) => W.Write(v);
    public void Write(byte[] v) { W.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { W.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(ZDOID v) { W.Write(v.UserID); m_writer.Write(v.ID); }
    public int ReadInt() => Next(r => r.ReadInt32());
    public long ReadLong() => Next(r => r.ReadInt64());
    public float ReadSingle() => Next(r => r.ReadSingle());
    public bool ReadBool() => Next(r => r.ReadBoolean());
    public string ReadString() => Next(r => r.ReadString());
    public byte[] ReadByteArray() => Next(r => r.ReadBytes(r.ReadInt32()));
    public Vector3 ReadVector3() => Next(r => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle()));
    public ZDOID ReadZDOID() => Next(r => new ZDOID(r.ReadInt64(), r.ReadUInt32()));
    public void SetPos(int pos) => m_read = pos;
}

/// <summary>Calls RPC handlers by name with the arguments given, as the registered delegate's parameters take them.</summary>
internal static class RpcCalls
{
    public static void Call(Delegate handler, object[] leading, object[] args)
    {
        if (handler == null) return;
        var all = new object[leading.Length + args.Length];
        leading.CopyTo(all, 0);
        args.CopyTo(all, leading.Length);
        handler.DynamicInvoke(all);
    }
}

/// <summary>A connection's RPC endpoint. Here a peer's endpoint is this machine's, so a call reaches the handler registered on it.</summary>
public class ZRpc
{
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly ZSocket m_socket;
    public ZRpc(ZSocket socket) { m_socket = socket; }
    public ZSocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket != null && m_socket.IsConnected();
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => m_functions[name.GetStableHashCode()] = f;
    public void Invoke(string method, params object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) RpcCalls.Call(f, new object[] { this }, parameters);
    }
}

/// <summary>The socket a peer talks through: it knows the name of the host on the other side.</summary>
public class ZSocket
{
    private readonly string m_hostName;
    public ZSocket(string hostName) { m_hostName = hostName; }
    public string GetHostName() => m_hostName;
    public bool IsConnected() => true;
}

/// <summary>A connected machine.</summary>
public class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public Vector3 m_refPos;
    public ZNetPeer(ZSocket socket, bool server) { m_socket = socket; m_rpc = new ZRpc(socket); }
}

/// <summary>RPCs routed to a machine by its uid: every uid is this machine, so the handler registered here runs.</summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0L;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    public ZRoutedRpc(bool server) { instance = this; }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate f))
            RpcCalls.Call(f, new object[] { ZDOMan.GetSessionID() }, parameters);
    }
}

/// <summary>The game's network session. Here it is always the server, with this machine as its only player.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    /// <summary>The world being played; the host sets it before ZNet wakes (a new world if none).</summary>
    private static World m_world;
    private static long s_uid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly List<PlayerInfo> m_players = new List<PlayerInfo>();
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;
    private double m_netTime;
    private Vector3 m_referencePosition;

    public struct PlayerInfo
    {
        public ZDOID m_characterID;
    }

    public static World World => m_world;
    public static void SetWorld(World world) => m_world = world;
    public static long GetUID() => s_uid;

    private void Awake()
    {
        instance = this;
        if (m_world == null) m_world = new World("world");
        s_uid = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1L;
        m_zdoMan = new ZDOMan(s_uid);
        m_routedRpc = new ZRoutedRpc(true);
        m_netTime = 2040.0;
    }

    private void Update() => m_netTime += Time.deltaTime;

    /// <summary>Saves the world in the saves' worlds folder: its time (.db) and its name, seed and id (.fwl).</summary>
    public void Save(bool sync)
    {
        string path = Path.Combine(SaveSystem.SaveRoot, "worlds", m_world.m_name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".db", BitConverter.GetBytes(m_netTime));
        var meta = new ZPackage();
        meta.Write(m_world.m_name);
        meta.Write(m_world.m_seedName);
        meta.Write(m_world.m_seed);
        meta.Write(m_world.m_uid);
        File.WriteAllBytes(path + ".fwl", meta.GetArray());
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>A machine connects: nobody does here, but the call is kept for the code that hooks it.</summary>
    private void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
    private void RPC_PeerInfo(ZRpc rpc) { }

    public bool IsServer() => true;
    public bool IsDedicated() => false;
    public bool IsAdmin(string hostName) => true;
    public World GetWorld() => m_world;
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => null;
    public List<PlayerInfo> GetPlayerList() => m_players;

    /// <summary>The ZDOs of the characters in the world.</summary>
    public List<ZDO> GetAllCharacterZDOS() => ZNetScene.instance != null ? ZNetScene.instance.GetCharacterZDOs() : new List<ZDO>();
    public void SetReferencePosition(Vector3 pos) => m_referencePosition = pos;
}

/// <summary>Ties a game object to its ZDO and its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public bool m_persistent = true;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();
    private readonly List<object> m_heldReferences = new List<object>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.SetRotation(transform.rotation);
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void HoldReferenceTo(SoftReferenceableAssets.IReferenceCounted reference) => m_heldReferences.Add(reference);

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = f;

    public void InvokeRPC(long targetID, string method, params object[] parameters)
        => HandleRoutedRPC(ZDOMan.GetSessionID(), method, parameters);
    public void InvokeRPC(string method, params object[] parameters)
        => HandleRoutedRPC(ZDOMan.GetSessionID(), method, parameters);

    internal void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate f)) RpcCalls.Call(f, new object[] { sender }, parameters);
    }

    /// <summary>Destroys the object and its ZDO.</summary>
    public void Destroy() => ZNetScene.instance?.Destroy(gameObject);

    internal void ResetZDO() => m_zdo = null;
}

/// <summary>Holds the prefabs of the game by name and hash, and the live networked objects by their ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    /// <summary>The game's prefabs, there before the scene wakes (as the scene's saved data is).</summary>
    public List<GameObject> m_prefabs = new List<GameObject>(VanillaPrefabs.NetPrefabs);
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>(VanillaPrefabs.OtherPrefabs);
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs) m_namedPrefabs[go.name.GetStableHashCode()] = go;
        foreach (GameObject go in m_nonNetViewPrefabs) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update() => RemoveObjects();

    /// <summary>
    /// Lets go of the instances whose ZDO is gone. An instance whose object was destroyed behind the scene's back (not
    /// through its Destroy) makes it fail, as the game's does when it reaches that object: the scene stops there.
    /// </summary>
    private void RemoveObjects()
    {
        var gone = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
        {
            if (kv.Value == null) throw new MissingReferenceException("The object of type 'ZNetView' has been destroyed but you are still trying to access it.");
            if (!kv.Key.IsValid()) gone.Add(kv.Key);
        }
        foreach (ZDO zdo in gone) m_instances.Remove(zdo);
    }

    /// <summary>Adds a prefab registered after wake-up (the mod's, through Jotunn).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab) && !m_nonNetViewPrefabs.Contains(prefab))
            (prefab.GetComponent<ZNetView>() != null ? m_prefabs : m_nonNetViewPrefabs).Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView view))
        {
            m_instances.Remove(zdo);
            if (view != null) UnityEngine.Object.Destroy(view.gameObject);
        }
    }

    internal List<ZDO> GetCharacterZDOs()
    {
        var zdos = new List<ZDO>();
        foreach (KeyValuePair<ZDO, ZNetView> kv in m_instances)
            if (kv.Value != null && kv.Value.GetComponent<Character>() != null) zdos.Add(kv.Key);
        return zdos;
    }

    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) ? v : null;

    /// <summary>Destroys a networked object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    public bool IsAreaReady(Vector3 point) => true;
}

/// <summary>Syncs an animator's parameters to the other machines: here it keeps them, and passes triggers and speed
/// on to the animator it drives.</summary>
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private void Awake() => m_animator = GetComponentInChildren<Animator>();
    public static int GetHash(string name) => name.GetStableHashCode();
    public void SetFloat(int hash, float value) => m_floats[hash] = value;
    public void SetTrigger(string name) { if (m_animator != null) m_animator.SetTrigger(name); }
    public void SetSpeed(float speed) { if (m_animator != null) m_animator.speed = speed; }
}

/// <summary>Syncs a transform; here the transform is already the one shown.</summary>
public class ZSyncTransform : MonoBehaviour
{

    /// <summary>Writes the transform to the ZDO at once.</summary>
    public void SyncNow()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        view.GetZDO().SetPosition(transform.position);
        view.GetZDO().SetRotation(transform.rotation);
    }
}

/// <summary>A sound effect object; its clips are played on its audio source.</summary>
public class ZSFX : MonoBehaviour
{
    public AudioClip[] m_audioClips = new AudioClip[0];
    public float m_minPitch = 1f;
    public float m_maxPitch = 1f;
    public float m_minVol = 1f;
    public float m_maxVol = 1f;
    public float m_minDelay;
    public float m_maxDelay;
    private float m_volumeModifier = 1f;
    private float m_pitchModifier = 1f;
    private float m_delay;
    private AudioSource m_audioSource;

    private void Awake()
    {
        m_audioSource = GetComponent<AudioSource>();
        m_delay = UnityEngine.Random.Range(m_minDelay, m_maxDelay);
    }

    /// <summary>Plays one of its clips, at a pitch and volume in its ranges.</summary>
    public void Play()
    {
        if (m_audioSource == null || m_audioClips.Length == 0) return;
        m_audioSource.clip = m_audioClips[UnityEngine.Random.Range(0, m_audioClips.Length)];
        m_audioSource.pitch = UnityEngine.Random.Range(m_minPitch, m_maxPitch) * m_pitchModifier;
        m_audioSource.volume = UnityEngine.Random.Range(m_minVol, m_maxVol) * m_volumeModifier;
        m_audioSource.Play();
    }
}
