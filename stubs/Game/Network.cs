// Stand-in for the game's network layer (global namespace) in host mode: one process is the server and the
// local player's client. ZDOID, ZDO, ZDOVars, ZPackage, ZDOMan, ZNet, ZNetPeer, ZNetView, ZNetScene,
// ZoneSystem, ZSyncAnimation and the string helpers the game adds.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            // These constants and steps give different values from the game's own stable hash, so
            // hashes made here, including the ZDOVars keys, will not match keys in data the game
            // wrote.
            uint hash = 2166136261;
            foreach (char c in text) { hash ^= c; hash *= 16777619; }
            return (int)hash;
        }
    }

    public static string RemoveRichTextTags(this string text) => Regex.Replace(text ?? "", "<[^>]*>", "");
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object other) => other is ZDOID id && Equals(id);
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_aggravated = "aggravated".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
}

/// <summary>A network object's data: typed values by key hash, its owner and its position.</summary>
public sealed class ZDO
{
    private readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> longs = new Dictionary<int, long>();
    private readonly Dictionary<int, string> strings = new Dictionary<int, string>();
    private readonly Dictionary<int, Vector3> vectors = new Dictionary<int, Vector3>();
    private readonly Dictionary<int, ZDOID> ids = new Dictionary<int, ZDOID>();
    private int prefab;
    private long owner;
    private Vector3 position;
    public ZDOID m_uid;

    public int GetPrefab() => prefab;
    public void SetPrefab(int value) => prefab = value;
    public long GetOwner() => owner;
    public void SetOwner(long value) => owner = value;
    public bool IsOwner() => owner == ZNet.GetUID();
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 value) => position = value;

    /// <summary>
    /// Each setter here only stores the value in its dictionary. The game's ZDO also raises its
    /// data revision so that the change is sent to peers, and nothing here does that.
    /// </summary>
    public void Set(string key, float value) => floats[key.GetStableHashCode()] = value;
    public void Set(string key, int value) => ints[key.GetStableHashCode()] = value;
    public void Set(string key, long value) => longs[key.GetStableHashCode()] = value;
    public void Set(string key, bool value) => ints[key.GetStableHashCode()] = value ? 1 : 0;
    public void Set(string key, string value) => strings[key.GetStableHashCode()] = value;
    public void Set(string key, Vector3 value) => vectors[key.GetStableHashCode()] = value;
    public void Set(string key, ZDOID value) => ids[key.GetStableHashCode()] = value;
    public void Set(int hash, float value) => floats[hash] = value;
    public void Set(int hash, int value) => ints[hash] = value;
    public void Set(int hash, long value) => longs[hash] = value;
    public void Set(int hash, bool value) => ints[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => strings[hash] = value;

    public float GetFloat(string key, float defaultValue = 0f) => GetFloat(key.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public int GetInt(string key, int defaultValue = 0) => GetInt(key.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public long GetLong(string key, long defaultValue = 0L) => GetLong(key.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => longs.TryGetValue(hash, out long v) ? v : defaultValue;
    public bool GetBool(string key, bool defaultValue = false) => GetBool(key.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public string GetString(string key, string defaultValue = "") => GetString(key.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public Vector3 GetVec3(string key, Vector3 defaultValue) => vectors.TryGetValue(key.GetStableHashCode(), out Vector3 v) ? v : defaultValue;
    public ZDOID GetZDOID(string key) => ids.TryGetValue(key.GetStableHashCode(), out ZDOID v) ? v : ZDOID.None;
}

/// <summary>A binary package of values, read back in the order written.</summary>
public sealed class ZPackage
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
    public void SetPos(int position) => stream.Position = position;
    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(float value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value ?? "");
    public void Write(Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
    public void Write(ZDOID value) { writer.Write(value.UserID); writer.Write(value.ID); }
    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public float ReadSingle() => reader.ReadSingle();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(reader.ReadInt64(), reader.ReadUInt32());
}

public sealed class ZDOMan
{
    private readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();
    private readonly long sessionID;
    private uint nextId;
    public static ZDOMan instance { get; private set; }

    public ZDOMan(long sessionID) { this.sessionID = sessionID; instance = this; }

    public ZDO CreateNewZDO(Vector3 position, int prefab)
    {
        var zdo = new ZDO { m_uid = new ZDOID(sessionID, ++nextId) };
        zdo.SetPrefab(prefab);
        zdo.SetOwner(sessionID);
        zdo.SetPosition(position);
        objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo != null && objects.ContainsKey(zdo.m_uid)) HandleDestroyedZDO(zdo.m_uid);
    }

    /// <summary>Removes a destroyed object's data; patches that run before it can still read it.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid) => objects.Remove(uid);

    /// <summary>Adds the objects of one prefab from the index on; true once the scan is complete.</summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        // One call gathers every match, sorted by ID, and returns true. The game's version scans
        // only part of the world's sectors per call and returns false until the scan is done, so a
        // caller's loop ends here after its first pass.
        ZDO[] matching = objects.Values.Where(z => z.GetPrefab() == hash).OrderBy(z => z.m_uid.ID).ToArray();
        zdos.AddRange(matching.Skip(index));
        index = matching.Length;
        return true;
    }

    internal static void Close() => instance = null;
}

public sealed class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;
    /// <summary>Packages handed to this peer's connection, by RPC name.</summary>
    public readonly List<KeyValuePair<string, ZPackage>> m_sent = new List<KeyValuePair<string, ZPackage>>();
    public bool IsReady() => true;
}

public sealed class ZNet : MonoBehaviour
{
    private static long uid;
    private readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    public static ZNet instance { get; private set; }
    /// <summary>True for the host; a client session (set by a test) has the server as a peer.</summary>
    public bool m_isServer = true;
    public long m_worldUID;

    private void Awake()
    {
        instance = this;
        uid = Math.Abs((long)Guid.NewGuid().GetHashCode()) + 1;
        new ZDOMan(uid);
    }

    public static long GetUID() => uid;
    public bool IsServer() => m_isServer;
    public long GetWorldUID() => m_worldUID;
    public List<ZNetPeer> GetPeers() => peers.ToList();
    public ZNetPeer GetPeer(long peerUID) => peers.FirstOrDefault(p => p.m_uid == peerUID);
    public ZNetPeer GetServerPeer() => m_isServer ? null : peers.FirstOrDefault(p => p.m_server);
    public void AddPeer(ZNetPeer peer) => peers.Add(peer);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Disconnect(ZNetPeer peer) => peers.Remove(peer);

    /// <summary>Ends the session: the scene's instances, the objects' data and the network go away.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        foreach (ZNetPeer peer in peers.ToArray()) Disconnect(peer);
        if (ZNetScene.instance) Destroy(ZNetScene.instance.gameObject);
        Destroy(gameObject);
    }

    private void OnDestroy()
    {
        if (instance != this) return;
        instance = null;
        ZDOMan.Close();
    }
}

public sealed class ZNetView : MonoBehaviour
{
    [NonSerialized] private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance == null || !ZNetScene.instance) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
        ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void Update()
    {
        if (IsValid() && IsOwner()) m_zdo.SetPosition(transform.position);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo.m_uid);
    }

    public bool IsValid() => m_zdo != null && ZDOMan.instance?.GetZDO(m_zdo.m_uid) == m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZNet.GetUID()); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
}

public static class Utils
{
    public static string GetPrefabName(GameObject go)
    {
        string name = go.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }
}

public sealed class ZNetScene : MonoBehaviour
{
    private readonly Dictionary<int, GameObject> namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDOID, ZNetView> instances = new Dictionary<ZDOID, ZNetView>();
    public static ZNetScene instance { get; private set; }
    /// <summary>The game's prefabs; the host fills the list before the scene wakes.</summary>
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) AddPrefab(prefab);
        foreach (GameObject prefab in Jotunn.Managers.PrefabManager.Instance.Registered) AddPrefab(prefab);
    }

    private void OnDestroy()
    {
        foreach (ZNetView view in instances.Values.ToArray()) if (view) Destroy(view.gameObject);
        if (instance == this) instance = null;
    }

    /// <summary>Registers a prefab unless its name is taken.</summary>
    internal bool AddPrefab(GameObject prefab) => namedPrefabs.TryAdd(prefab.name.GetStableHashCode(), prefab);
    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo.m_uid] = view;
    internal void RemoveInstance(ZDOID id) => instances.Remove(id);

    public GameObject GetPrefab(int hash) => namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject FindInstance(ZDOID id) => instances.TryGetValue(id, out ZNetView view) && view ? view.gameObject : null;

    /// <summary>Destroys the object's network data (its handlers still able to read it), then the object.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            instances.Remove(zdo.m_uid);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}

public sealed class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance { get; private set; }
    public float m_waterLevel = 30f;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Animation sync; nothing is animated in this host, so its parameters go nowhere.</summary>
public sealed class ZSyncAnimation : MonoBehaviour
{
    /// <summary>
    /// The body is empty, so the value goes nowhere. The game's version sets the animator parameter
    /// and syncs it to other clients.
    /// </summary>
    public void SetBool(string name, bool value) { }
}
