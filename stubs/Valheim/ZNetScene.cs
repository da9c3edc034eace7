// Stand-in for ZNetScene, a type of the game: holds the networked prefabs by name hash and the live instance of
// each ZDO; makes objects for ZDOs in the active area around the reference position and drops those out of it.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs)
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public void AddInstance(ZDO zdo, ZNetView nview) => m_instances[zdo] = nview;
    public void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);

    public ZNetView FindInstance(ZDO zdo) =>
        zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view != null ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view != null ? view.gameObject : null;
    }

    // Removes the object and (when this peer owns it) its ZDO.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view != null ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            if (zdo.IsOwner())
                ZDOMan.instance.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null)
            return null;
        ZNetView.m_useInitZDO = true;
        ZNetView.m_initZDO = zdo;
        GameObject go = Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.m_useInitZDO = false;
        ZNetView.m_initZDO = null;
        return go;
    }

    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone)
    {
        int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        return Mathf.Abs(zone.x - refCenterZone.x) <= area && Mathf.Abs(zone.y - refCenterZone.y) <= area;
    }

    public static bool InActiveArea(Vector3 point, Vector3 refPoint) =>
        InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(refPoint));

    // The ground is always there, so an area is ready once its zone is loaded.
    public bool IsAreaReady(Vector3 point) => ZoneSystem.instance == null || ZoneSystem.instance.IsZoneLoaded(point);

    public void Update()
    {
        if (ZDOMan.instance == null || ZNet.instance == null)
            return;
        Vector2i center = ZoneSystem.GetZone(ZNet.instance.GetReferencePosition());
        List<ZDO> wanted = new List<ZDO>();
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (!m_instances.ContainsKey(zdo) && InActiveArea(zdo.GetSector(), center))
                wanted.Add(zdo);
        }
        foreach (ZDO zdo in wanted)
            CreateObject(zdo);

        List<ZNetView> leaving = new List<ZNetView>();
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances)
        {
            ZNetView view = pair.Value;
            if (view == null)
                continue;
            // The owner's transform is what the ZDO records (the game's ZSyncTransform).
            if (pair.Key.IsOwner())
            {
                pair.Key.SetPosition(view.transform.position);
                pair.Key.SetRotation(view.transform.rotation);
            }
            if (!pair.Key.Distant && !InActiveArea(pair.Key.GetSector(), center))
                leaving.Add(view);
        }
        // Out of the area the object goes away and its ZDO stays.
        foreach (ZNetView view in leaving)
        {
            m_instances.Remove(view.GetZDO());
            view.ResetZDO();
            Object.Destroy(view.gameObject);
        }
    }
}
