// Stand-in for Plant, a type of the game: a sapling or crop that grows into one of its grown forms after its grow
// time, if healthy (right biome, cultivated ground when needed); planting time is kept in its ZDO.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Plant : MonoBehaviour
{
    public enum Status
    {
        Healthy,
        WrongBiome,
        NotCultivated
    }

    public float m_growTime = 10f;
    public float m_growRadius = 1f;
    public bool m_needCultivatedGround;
    public Heightmap.Biome m_biome;
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public ZNetView m_nview;
    public Status m_status;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null || ZNet.instance == null)
            return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetLong("plantTime", 0L) == 0L)
            m_nview.GetZDO().Set("plantTime", ZNet.instance.GetTime().Ticks);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null)
            return;
        double since = TimeSincePlanted();
        UpdateHealth(since);
        if (m_status == Status.Healthy && since > m_growTime && m_grownPrefabs.Length > 0)
            Grow();
    }

    public double TimeSincePlanted()
    {
        long planted = m_nview.GetZDO().GetLong("plantTime", ZNet.instance.GetTime().Ticks);
        return (ZNet.instance.GetTime() - new DateTime(planted)).TotalSeconds;
    }

    /// <summary>
    /// This stub sets the status from biome and cultivation only, so m_growRadius goes unused here;
    /// the game's Plant also checks for sunlight and for free space within its grow radius, giving
    /// statuses such as NoSun and NotEnoughSpace.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHealth(double timeSincePlanted)
    {
        Vector3 at = transform.position;
        Heightmap ground = Heightmap.FindHeightmap(at);
        if (m_biome != Heightmap.Biome.None && (Heightmap.FindBiome(at) & m_biome) == 0)
            m_status = Status.WrongBiome;
        else if (m_needCultivatedGround && ground != null && !ground.IsCultivated(at))
            m_status = Status.NotCultivated;
        else
            m_status = Status.Healthy;
    }

    public Status GetStatus() => m_status;

    private void Grow()
    {
        GameObject grown = m_grownPrefabs[UnityEngine.Random.Range(0, m_grownPrefabs.Length)];
        if (grown != null)
            Instantiate(grown, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}
