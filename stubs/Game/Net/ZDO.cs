// Stand-in for the game's ZDO (one replicated world record) and ZDOExtraData.
// A record keeps typed values by name hash, its prefab, position, rotation, sector, owner and
// flags, and counts revisions: every change of data raises DataRevision, every change of owner
// raises OwnerRevision, which is what ZDOMan compares to decide what a peer still has to receive.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }

    public ZDOID m_uid = ZDOID.None;

    /// <summary>The manager holding this record (null once destroyed).</summary>
    internal ZDOMan m_zdoMan;
    private bool m_valid;
    private int m_prefab;
    private Vector3 m_position;
    private Vector2s m_sector;
    private Quaternion m_rotation = Quaternion.identity;
    private long m_owner;
    private bool m_persistent;
    private bool m_distant;
    private ObjectType m_type;

    private Dictionary<int, float> m_floats;
    private Dictionary<int, Vector3> m_vec3;
    private Dictionary<int, Quaternion> m_quats;
    private Dictionary<int, int> m_ints;
    private Dictionary<int, long> m_longs;
    private Dictionary<int, string> m_strings;
    private Dictionary<int, byte[]> m_byteArrays;
    private Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections;

    internal ZDO(ZDOMan man, ZDOID id, Vector3 position)
    {
        m_zdoMan = man; m_uid = id; m_valid = true;
        m_position = position; m_sector = ZDOMan.GetSector(position);
    }

    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    /// <summary>Set by the scene while an instance of this record exists.</summary>
    public bool Created { get; set; }

    public bool Persistent
    {
        get => m_persistent;
        set { if (m_persistent == value) return; m_persistent = value; IncreaseDataRevision(); }
    }

    public bool Distant { get => m_distant; set => SetDistant(value); }

    public ObjectType Type
    {
        get => m_type;
        set { if (m_type == value) return; m_type = value; IncreaseDataRevision(); }
    }

    public bool IsValid() => m_valid;
    internal void Invalidate() { m_valid = false; m_zdoMan = null; }

    private long SessionID => m_zdoMan != null ? m_zdoMan.m_sessionID : ZDOMan.GetSessionID();

    // ---- revisions ----

    public void IncreaseDataRevision()
    {
        DataRevision++;
        m_zdoMan?.ZDOChanged(this);
    }

    public void IncreaseOwnerRevision()
    {
        OwnerRevision++;
        m_zdoMan?.ZDOChanged(this);
    }

    // ---- owner ----

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == SessionID;

    /// <summary>Gives the record to <paramref name="uid"/> (0 releases it) and raises the owner revision.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwner(long uid)
    {
        if (m_owner == uid) return;
        SetOwnerInternal(uid);
        IncreaseOwnerRevision();
    }

    /// <summary>Sets the owner without counting a revision (used when applying received data).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOwnerInternal(long uid) => m_owner = uid;

    // ---- prefab, position, rotation, flags ----

    public int GetPrefab() => m_prefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab) return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    internal void SetPrefabInternal(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;
    public Vector2s GetSector() => m_sector;

    /// <summary>Moves the record; a change counts as a data change.</summary>
    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos) return;
        InternalSetPosition(pos);
        IncreaseDataRevision();
    }

    /// <summary>Moves the record and its sector membership without counting a revision.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalSetPosition(Vector3 pos)
    {
        if (m_position.Equals(pos)) return;
        m_position = pos;
        Vector2s sector = ZDOMan.GetSector(pos);
        if (sector == m_sector) return;
        Vector2s old = m_sector;
        m_sector = sector;
        m_zdoMan?.ZDOSectorChanged(this, old);
    }

    public Quaternion GetRotation() => m_rotation;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotation(Quaternion rot)
    {
        if (m_rotation.Equals(rot)) return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetDistant(bool distant)
    {
        if (m_distant == distant) return;
        m_distant = distant;
        IncreaseDataRevision();
    }

    // ---- getters ----

    public float GetFloat(int hash, float defaultValue = 0f) => m_floats != null && m_floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public bool GetFloat(int hash, out float value) { value = 0f; return m_floats != null && m_floats.TryGetValue(hash, out value); }

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => m_vec3 != null && m_vec3.TryGetValue(hash, out Vector3 v) ? v : defaultValue;

    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => m_quats != null && m_quats.TryGetValue(hash, out Quaternion v) ? v : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => m_ints != null && m_ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public bool GetInt(int hash, out int value) { value = 0; return m_ints != null && m_ints.TryGetValue(hash, out value); }

    /// <summary>Booleans are kept as ints (non-zero is true).</summary>
    public bool GetBool(int hash, bool defaultValue = false) => m_ints != null && m_ints.TryGetValue(hash, out int v) ? v != 0 : defaultValue;
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => m_longs != null && m_longs.TryGetValue(hash, out long v) ? v : defaultValue;

    public string GetString(int hash, string defaultValue = "") => m_strings != null && m_strings.TryGetValue(hash, out string v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);

    /// <summary>The stored array itself (callers must not change it).</summary>
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays != null && m_byteArrays.TryGetValue(hash, out byte[] v) ? v : defaultValue;

    /// <summary>The record this one is linked to by <paramref name="type"/> (a portal's target), or None.</summary>
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) =>
        m_connections != null && m_connections.TryGetValue(type, out ZDOID target) ? target : ZDOID.None;

    /// <summary>Links this record to <paramref name="target"/> (None removes the link).</summary>
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        if (target.IsNone()) { if (m_connections != null && m_connections.Remove(type)) IncreaseDataRevision(); return; }
        if (Put(ref m_connections, type, target)) IncreaseDataRevision();
    }

    // ---- setters (each counts a data revision when the value changes) ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, float value) { if (Put(ref m_floats, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Vector3 value) { if (Put(ref m_vec3, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, Quaternion value) { if (Put(ref m_quats, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, int value) { if (Put(ref m_ints, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, bool value) { if (Put(ref m_ints, hash, value ? 1 : 0)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, long value) { if (Put(ref m_longs, hash, value)) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, string value) { if (Put(ref m_strings, hash, value ?? "")) IncreaseDataRevision(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Set(int hash, byte[] bytes)
    {
        if (bytes == null) { if (RemoveByteArray(hash)) IncreaseDataRevision(); return; }
        m_byteArrays ??= new Dictionary<int, byte[]>();
        if (m_byteArrays.TryGetValue(hash, out byte[] old) && old.AsSpan().SequenceEqual(bytes)) return;
        m_byteArrays[hash] = bytes;
        IncreaseDataRevision();
    }

    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);

    internal void SetLongInternal(int hash, long value) => Put(ref m_longs, hash, value);

    private static bool Put<K, T>(ref Dictionary<K, T> map, K hash, T value)
    {
        map ??= new Dictionary<K, T>();
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        map[hash] = value;
        return true;
    }

    // ---- removal (the caller counts the revision, as with a raw change) ----

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveFloat(int hash) => m_floats != null && m_floats.Remove(hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveVec3(int hash) => m_vec3 != null && m_vec3.Remove(hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveQuaternion(int hash) => m_quats != null && m_quats.Remove(hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveInt(int hash) => m_ints != null && m_ints.Remove(hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveBool(int hash) => m_ints != null && m_ints.Remove(hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveLong(int hash) => m_longs != null && m_longs.Remove(hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveString(int hash) => m_strings != null && m_strings.Remove(hash);
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemoveByteArray(int hash) => m_byteArrays != null && m_byteArrays.Remove(hash);

    // ---- network form ----

    /// <summary>
    /// The record's data as sent to peers: byte flags (1 persistent, 2 distant), byte type, int
    /// prefab, rotation, then the float, Vector3, Quaternion, int, long, string and byte-array
    /// values, each as an int count followed by (int hash, value) pairs, then the links as an int
    /// count of (byte type, ZDOID target).
    /// </summary>
    public void Serialize(ZPackage pkg)
    {
        pkg.Write((byte)((m_persistent ? 1 : 0) | (m_distant ? 2 : 0)));
        pkg.Write((byte)m_type);
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        WriteValues(pkg);
    }

    /// <summary>Replaces the record's data with what <see cref="Serialize"/> wrote.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        byte flags = pkg.ReadByte();
        m_persistent = (flags & 1) != 0;
        m_distant = (flags & 2) != 0;
        m_type = (ObjectType)pkg.ReadByte();
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        ReadValues(pkg);
    }

    private void WriteValues(ZPackage pkg)
    {
        WriteMap(pkg, m_floats, (p, v) => p.Write(v));
        WriteMap(pkg, m_vec3, (p, v) => p.Write(v));
        WriteMap(pkg, m_quats, (p, v) => p.Write(v));
        WriteMap(pkg, m_ints, (p, v) => p.Write(v));
        WriteMap(pkg, m_longs, (p, v) => p.Write(v));
        WriteMap(pkg, m_strings, (p, v) => p.Write(v));
        WriteMap(pkg, m_byteArrays, (p, v) => p.Write(v));
        pkg.Write(m_connections?.Count ?? 0);
        if (m_connections != null) foreach (KeyValuePair<ZDOExtraData.ConnectionType, ZDOID> pair in m_connections) { pkg.Write((byte)pair.Key); pkg.Write(pair.Value); }
    }

    private void ReadValues(ZPackage pkg)
    {
        m_floats = ReadMap(pkg, p => p.ReadSingle());
        m_vec3 = ReadMap(pkg, p => p.ReadVector3());
        m_quats = ReadMap(pkg, p => p.ReadQuaternion());
        m_ints = ReadMap(pkg, p => p.ReadInt());
        m_longs = ReadMap(pkg, p => p.ReadLong());
        m_strings = ReadMap(pkg, p => p.ReadString());
        m_byteArrays = ReadMap(pkg, p => p.ReadByteArray());
        int connections = pkg.ReadInt();
        if (connections < 0 || connections > pkg.Size() - pkg.GetPos()) throw new System.IO.InvalidDataException("Invalid ZDO connection count.");
        m_connections = null;
        for (int i = 0; i < connections; i++) { var type = (ZDOExtraData.ConnectionType)pkg.ReadByte(); (m_connections ??= new Dictionary<ZDOExtraData.ConnectionType, ZDOID>())[type] = pkg.ReadZDOID(); }
    }

    private static void WriteMap<T>(ZPackage pkg, Dictionary<int, T> map, Action<ZPackage, T> write)
    {
        pkg.Write(map?.Count ?? 0);
        if (map == null) return;
        foreach (KeyValuePair<int, T> pair in map) { pkg.Write(pair.Key); write(pkg, pair.Value); }
    }

    private static Dictionary<int, T> ReadMap<T>(ZPackage pkg, Func<ZPackage, T> read)
    {
        int count = pkg.ReadInt();
        if (count < 0 || count > pkg.Size() - pkg.GetPos()) throw new System.IO.InvalidDataException("Invalid ZDO value count.");
        if (count == 0) return null;
        var map = new Dictionary<int, T>(count);
        for (int i = 0; i < count; i++) { int key = pkg.ReadInt(); map[key] = read(pkg); }
        return map;
    }

    // ---- save form ----

    /// <summary>The record as written into a world save: position, owner-independent data (see <see cref="Serialize"/>).</summary>
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_position);
        Serialize(pkg);
    }

    /// <summary>Reads a record saved by <see cref="Save"/> (the current save format).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, Version.World version)
    {
        InternalSetPosition(pkg.ReadVector3());
        byte flags = pkg.ReadByte();
        m_persistent = (flags & 1) != 0;
        m_distant = (flags & 2) != 0;
        m_type = (ObjectType)pkg.ReadByte();
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        ReadValues(pkg);
    }

    /// <summary>
    /// Reads a record of the first save format: position, int prefab, rotation, bool persistent,
    /// then the float, int, long and string values (int count, then hash/value pairs).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadOldFormat(ZPackage pkg, Version.World version)
    {
        InternalSetPosition(pkg.ReadVector3());
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        m_persistent = pkg.ReadBool();
        m_floats = ReadMap(pkg, p => p.ReadSingle());
        m_ints = ReadMap(pkg, p => p.ReadInt());
        m_longs = ReadMap(pkg, p => p.ReadLong());
        m_strings = ReadMap(pkg, p => p.ReadString());
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab + " at " + m_position;
}

/// <summary>Access to the values of this process's records by id, and the kinds of link between records.</summary>
public static partial class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1 }

    /// <summary>Sets a value of the record <paramref name="zid"/> directly: no revision is counted, so peers are not sent it.</summary>
    public static void Set(ZDOID zid, int hash, long value) => ZDOMan.instance?.GetZDO(zid)?.SetLongInternal(hash, value);
}
