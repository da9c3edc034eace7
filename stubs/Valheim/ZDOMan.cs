// Stand-in for ZDOMan, a type of the game: holds, creates, finds and destroys the world's ZDOs, one store for the
// games held in this process (see ZNet.RunAs, which sets the running game's session id).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZDOMan
{
    public static ZDOMan instance;
    internal static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public Action<ZDO> m_onZDODestroyed;
    // ZDOs changed since the last Update (what a client would send to the server).
    public readonly HashSet<ZDO> m_clientChangeQueue = new HashSet<ZDO>();
    public ZPackage m_saveData;
    private readonly Dictionary<ZDO, uint> m_seenRevision = new Dictionary<ZDO, uint>();
    private uint m_nextUid = 1u;

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id))
            id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[id] = zdo;
        // Set through SetPrefab, as a new object's kind is: whoever watches for kinds sees it appear.
        zdo.SetPrefab(prefabHash);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        if (id.IsNone())
            return null;
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsValid() || !m_objectsByID.Remove(zdo.m_uid))
            return;
        m_onZDODestroyed?.Invoke(zdo);
        m_clientChangeQueue.Remove(zdo);
        m_seenRevision.Remove(zdo);
        zdo.Reset();
    }

    // Walks all ZDOs of one prefab a page at a time; true once the walk has passed the last one.
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        const int PageSize = 400;
        int hash = prefab.GetStableHashCode();
        List<ZDO> all = new List<ZDO>(m_objectsByID.Values);
        int end = Math.Min(index + PageSize, all.Count);
        for (int i = index; i < end; i++)
        {
            if (all[i].GetPrefab() == hash)
                zdos.Add(all[i]);
        }
        index = end;
        return index >= all.Count;
    }

    public int GetClientChangeQueue() => m_clientChangeQueue.Count;

    // The games here share this one store, so nothing needs sending: the ZDO simply counts as sent.
    public void ForceSendZDO(long peerID, ZDOID id)
    {
        ZDO zdo = GetZDO(id);
        if (zdo != null)
        {
            m_clientChangeQueue.Remove(zdo);
            m_seenRevision[zdo] = zdo.DataRevision;
        }
    }

    // Gathers what changed since the last call; with one store for all games the changes are sent nowhere.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        m_clientChangeQueue.Clear();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (!m_seenRevision.TryGetValue(zdo, out uint seen) || seen != zdo.DataRevision)
            {
                m_clientChangeQueue.Add(zdo);
                m_seenRevision[zdo] = zdo.DataRevision;
            }
        }
    }

    // Snapshots every persistent ZDO into m_saveData, as the world save would.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PrepareSave()
    {
        ZPackage pkg = new ZPackage();
        List<ZDO> persistent = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.Persistent)
                persistent.Add(zdo);
        }
        pkg.Write(persistent.Count);
        foreach (ZDO zdo in persistent)
            zdo.Save(pkg);
        m_saveData = pkg;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown()
    {
        m_objectsByID.Clear();
        m_clientChangeQueue.Clear();
        m_seenRevision.Clear();
        if (instance == this)
            instance = null;
    }
}
