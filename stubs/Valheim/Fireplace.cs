// Stand-in for Fireplace, a type of the game: a fire that burns fuel (kept in its ZDO) over time and can be refuelled.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Fireplace : MonoBehaviour
{
    public string m_name = "Fire";
    public float m_startFuel = 3f;
    public float m_maxFuel = 10f;
    public float m_secPerFuel = 3f;
    public bool m_infiniteFuel;
    public bool m_canRefill = true;
    public ItemDrop m_fuelItem;
    public GameObject m_enabledObject;
    public SmokeSpawner m_smokeSpawner;
    public bool m_checkWaterLevel;
    public float m_coverCheckOffset = 0.5f;
    public bool m_blocked;
    public bool m_wet;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        if (m_nview.IsOwner() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, -1f) == -1f)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, m_startFuel);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    // Burns fuel as time passes, and finds out whether the fire is smothered, under water or rained on.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        m_blocked = m_smokeSpawner != null && m_smokeSpawner.IsBlocked();
        WaterVolume water = null;
        Vector3 at = m_enabledObject != null ? m_enabledObject.transform.position : transform.position;
        bool underWater = m_checkWaterLevel && Floating.IsUnderWater(at, ref water);
        Cover.GetCoverForPoint(transform.position + Vector3.up * m_coverCheckOffset, out float cover, out bool underRoof, 0.5f);
        m_wet = EnvMan.IsWet() && !underRoof;
        if (m_nview.IsOwner() && !m_infiniteFuel)
        {
            // Fuel burns by frame time, and only while this runs, unlike the game, which burns by
            // the time passed since the last update it stored.
            float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            if (fuel > 0f)
                m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Max(0f, fuel - Time.deltaTime / m_secPerFuel));
        }
        if (m_enabledObject != null)
            m_enabledObject.SetActive(IsBurning() && !underWater);
    }

    public bool IsBurning()
    {
        if (m_blocked || m_wet)
            return false;
        return m_infiniteFuel || (m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f);
    }

    public void AddFuel(float fuel)
    {
        if (!m_nview.IsOwner())
            return;
        float now = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        m_nview.GetZDO().Set(ZDOVars.s_fuel, Mathf.Clamp(now + fuel, 0f, m_maxFuel));
    }

    private void RPC_AddFuel(long sender) => AddFuel(1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        float fuel = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        string text = m_infiniteFuel ? m_name : m_name + " ( $piece_fire_fuel " + Mathf.Ceil(fuel) + "/" + (int)m_maxFuel + " )";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
