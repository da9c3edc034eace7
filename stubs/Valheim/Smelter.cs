// Stand-in for Smelter, a type of the game: ore queued and fuel kept in its ZDO; each product takes its time and fuel,
// then drops at the output point.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Smelter : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
    }

    public string m_name = "Smelter";
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 3;
    public int m_fuelPerProduct = 1;
    public int m_maxOre = 10;
    public float m_secPerProduct = 10f;
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public Transform m_outputPoint;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        m_nview.Register<string, bool>("RPC_AddOre", RPC_AddOre);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    // Works the first ore of the queue while there is fuel for it.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
        if (queued <= 0 || (m_maxFuel > 0 && fuel < m_fuelPerProduct))
            return;
        // The timer advances only by frame time while the owner runs Update; time spent away is
        // never added.
        float timer = zdo.GetFloat("bakeTimer", 0f) + Time.deltaTime;
        if (timer < m_secPerProduct)
        {
            zdo.Set("bakeTimer", timer);
            return;
        }
        zdo.Set("bakeTimer", 0f);
        string ore = zdo.GetString(ZDOVars.s_item0, "");
        for (int i = 1; i < queued; i++)
            zdo.Set("item" + (i - 1), zdo.GetString("item" + i, ""));
        zdo.Set("item" + (queued - 1), "");
        zdo.Set(ZDOVars.s_queued, queued - 1);
        if (m_maxFuel > 0)
            zdo.Set(ZDOVars.s_fuel, fuel - m_fuelPerProduct);
        ItemConversion conversion = m_conversion.Find(c => c != null && c.m_from != null && c.m_from.gameObject.name == ore);
        if (conversion?.m_to != null)
        {
            Vector3 at = m_outputPoint != null ? m_outputPoint.position : transform.position;
            ItemDrop.DropItem(conversion.m_to.m_itemData, 1, at, Quaternion.identity);
        }
    }

    private void RPC_AddOre(long sender, string name, bool cheated)
    {
        // cheated and sender are not read.
        if (!m_nview.IsOwner() || !m_conversion.Exists(c => c != null && c.m_from != null && c.m_from.gameObject.name == name))
            return;
        ZDO zdo = m_nview.GetZDO();
        int queued = zdo.GetInt(ZDOVars.s_queued, 0);
        if (queued >= m_maxOre)
            return;
        zdo.Set("item" + queued, name);
        zdo.Set(ZDOVars.s_queued, queued + 1);
    }

    private void RPC_AddFuel(long sender)
    {
        if (!m_nview.IsOwner())
            return;
        float fuel = m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        // Fuel rises by one per call up to m_maxFuel; no fuel item is taken from anyone here.
        if (fuel < m_maxFuel)
            m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel + 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddOre()
    {
        int queued = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_queued, 0) : 0;
        string text = m_name + " ( " + queued + "/" + m_maxOre + " )";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string OnHoverAddFuel()
    {
        float fuel = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) : 0f;
        string text = m_name + " ( " + Mathf.Ceil(fuel) + "/" + m_maxFuel + " )";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
