// Stand-in for ZDO, a type of the game: one networked object's record, a typed key/value store keyed by name hash.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
        Solid,
        Terrain
    }

    public ZDOID m_uid = ZDOID.None;
    public int m_prefab;
    public long m_owner;
    public Vector3 m_position = Vector3.zero;
    public Quaternion m_rotation = Quaternion.identity;

    public readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    public readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    public readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    public readonly Dictionary<int, Vector3> m_vec3 = new Dictionary<int, Vector3>();
    public readonly Dictionary<int, Quaternion> m_quats = new Dictionary<int, Quaternion>();
    public readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public readonly Dictionary<int, ZDOID> m_zdoids = new Dictionary<int, ZDOID>();

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
    }

    public bool Persistent { get; set; } = true;
    public bool Distant { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    public uint OwnerRevision { get; set; }

    public bool IsValid() => !m_uid.IsNone();

    // Called by ZDOMan when the object is destroyed: the record no longer stands for anything.
    public void Reset()
    {
        m_uid = ZDOID.None;
        m_owner = 0L;
        m_prefab = 0;
        m_ints.Clear();
        m_longs.Clear();
        m_floats.Clear();
        m_strings.Clear();
        m_vec3.Clear();
        m_quats.Clear();
        m_byteArrays.Clear();
        m_zdoids.Clear();
    }

    public void SetType(ObjectType type) => Type = type;

    public int GetPrefab() => m_prefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPrefab(int prefab)
    {
        if (m_prefab == prefab)
            return;
        m_prefab = prefab;
        IncreaseDataRevision();
    }

    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);

    public void SetPosition(Vector3 pos)
    {
        if (m_position == pos)
            return;
        m_position = pos;
        IncreaseDataRevision();
    }

    public void SetRotation(Quaternion rot)
    {
        if (m_rotation == rot)
            return;
        m_rotation = rot;
        IncreaseDataRevision();
    }

    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();

    public void SetOwner(long uid)
    {
        if (m_owner == uid)
            return;
        m_owner = uid;
        OwnerRevision++;
    }

    public void IncreaseDataRevision() => DataRevision++;

    private void Put<T>(Dictionary<int, T> map, int hash, T value)
    {
        if (map.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value))
            return;
        map[hash] = value;
        IncreaseDataRevision();
    }

    private static T Take<T>(Dictionary<int, T> map, int hash, T defaultValue) =>
        map.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(m_strings, hash, value);
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(m_vec3, hash, value);
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Put(m_quats, hash, value);
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);

    public void Set(int hash, byte[] bytes)
    {
        m_byteArrays[hash] = bytes;
        IncreaseDataRevision();
    }

    public void Set(string name, ZDOID id) => Set(name.GetStableHashCode(), id);
    public void Set(int hash, ZDOID id) => Put(m_zdoids, hash, id);

    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => m_ints.TryGetValue(hash, out int value) ? value != 0 : defaultValue;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(m_vec3, hash, defaultValue);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => Take(m_quats, hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_byteArrays, hash, defaultValue);
    public ZDOID GetZDOID(string name) => GetZDOID(name.GetStableHashCode());
    public ZDOID GetZDOID(int hash) => Take(m_zdoids, hash, ZDOID.None);

    // The values (not the id, owner or place) as the network sends them.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(Persistent);
        pkg.Write(Distant);
        pkg.Write((int)Type);
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        pkg.Write(m_ints.Count);
        foreach (KeyValuePair<int, int> pair in m_ints) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_longs.Count);
        foreach (KeyValuePair<int, long> pair in m_longs) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_floats.Count);
        foreach (KeyValuePair<int, float> pair in m_floats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_strings.Count);
        foreach (KeyValuePair<int, string> pair in m_strings) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_vec3.Count);
        foreach (KeyValuePair<int, Vector3> pair in m_vec3) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_quats.Count);
        foreach (KeyValuePair<int, Quaternion> pair in m_quats) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_byteArrays.Count);
        foreach (KeyValuePair<int, byte[]> pair in m_byteArrays) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_zdoids.Count);
        foreach (KeyValuePair<int, ZDOID> pair in m_zdoids) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deserialize(ZPackage pkg)
    {
        Persistent = pkg.ReadBool();
        Distant = pkg.ReadBool();
        Type = (ObjectType)pkg.ReadInt();
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadQuaternion();
        m_ints.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_ints[pkg.ReadInt()] = pkg.ReadInt();
        m_longs.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_longs[pkg.ReadInt()] = pkg.ReadLong();
        m_floats.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_floats[pkg.ReadInt()] = pkg.ReadSingle();
        m_strings.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_strings[pkg.ReadInt()] = pkg.ReadString();
        m_vec3.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_vec3[pkg.ReadInt()] = pkg.ReadVector3();
        m_quats.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_quats[pkg.ReadInt()] = pkg.ReadQuaternion();
        m_byteArrays.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_byteArrays[pkg.ReadInt()] = pkg.ReadByteArray();
        m_zdoids.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_zdoids[pkg.ReadInt()] = pkg.ReadZDOID();
        IncreaseDataRevision();
    }

    // The saved form: id, place, then the values (see ZDOMan.PrepareSave).
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_position);
        Serialize(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg, int version)
    {
        m_uid = pkg.ReadZDOID();
        m_position = pkg.ReadVector3();
        Deserialize(pkg);
    }

    // The stand-in writes one save form only, so an old save reads like a current one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadOldFormat(ZPackage pkg, int version)
    {
        Load(pkg, version);
    }

    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}
