// Stand-in for CookingStation, a type of the game: slots of food cooking over a fire; slots, fuel and the cooking
// clock live in its ZDO, and time passed since the last update (also while unloaded) is cooked in one go.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CookingStation : MonoBehaviour
{
    [Serializable]
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
    }

    public enum Status
    {
        NotDone,
        Done,
        Burnt
    }

    public string m_name = "";
    public Transform[] m_slots = new Transform[0];
    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public bool m_requireFire = true;
    public Transform[] m_fireCheckPoints;
    public float m_fireCheckRadius = 0.25f;
    public bool m_useFuel;
    public ItemDrop m_fuelItem;
    public int m_maxFuel = 10;
    public int m_secPerFuel = 5000;
    public bool m_canOvercookItems = true;
    public ItemDrop m_overCookedItem;
    public Transform m_spawnPoint;
    public EffectList m_pickEffector = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        // Only adding an item and adding fuel are registered here; the game's station also takes
        // RPCs for removing done items and for showing slot visuals.
        m_nview.Register<string, bool>("RPC_AddItem", RPC_AddItem);
        m_nview.Register("RPC_AddFuel", RPC_AddFuel);
    }

    private void Update()
    {
        if (m_nview != null && m_nview.IsValid())
            UpdateCooking();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCooking()
    {
        if (!m_nview.IsOwner() || ZNet.instance == null)
            return;
        ZDO zdo = m_nview.GetZDO();
        DateTime now = ZNet.instance.GetTime();
        long start = zdo.GetLong(ZDOVars.s_startTime, 0L);
        zdo.Set(ZDOVars.s_startTime, now.Ticks);
        if (start <= 0L)
            return;
        float dt = (float)(now - new DateTime(start)).TotalSeconds;
        if (dt <= 0f || !IsFireLit())
            return;
        if (m_useFuel)
        {
            float fuel = GetFuel();
            if (fuel <= 0f)
                return;
            SetFuel(Mathf.Max(0f, fuel - dt / m_secPerFuel));
        }
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out float cookedTime, out Status status, out bool cheated);
            if (string.IsNullOrEmpty(item) || status == Status.Burnt)
                continue;
            ItemConversion conversion = GetItemConversion(item);
            cookedTime += dt;
            if (conversion == null)
            {
                // A cooked piece left on: it burns after its own cook time once more.
                ItemConversion from = m_conversion.Find(c => c != null && c.m_to != null && c.m_to.gameObject.name == item);
                if (m_canOvercookItems && from != null && m_overCookedItem != null && cookedTime > from.m_cookTime * 2f)
                    SetSlot(i, m_overCookedItem.gameObject.name, 0f, Status.Burnt, cheated, 0L);
                else
                    SetSlot(i, item, cookedTime, status, cheated, 0L);
            }
            else if (m_canOvercookItems && m_overCookedItem != null && cookedTime > conversion.m_cookTime * 2f)
                SetSlot(i, m_overCookedItem.gameObject.name, 0f, Status.Burnt, cheated, 0L);
            else if (cookedTime > conversion.m_cookTime)
                SetSlot(i, conversion.m_to.gameObject.name, cookedTime, Status.Done, cheated, 0L);
            else
                SetSlot(i, item, cookedTime, Status.NotDone, cheated, 0L);
        }
    }

    public void GetSlot(int slot, out string itemName, out float cookedTime, out Status status, out bool cheated)
    {
        ZDO zdo = m_nview.GetZDO();
        itemName = zdo.GetString("slot" + slot, "");
        cookedTime = zdo.GetFloat("slotTime" + slot, 0f);
        status = (Status)zdo.GetInt("slotStatus" + slot, 0);
        cheated = zdo.GetBool("slotCheated" + slot);
    }

    /// <summary>
    /// Only the slot fields of the ZDO are written, and nothing appears on the slot's transform,
    /// unlike the game, where the cooking food is shown on the station.
    /// </summary>
    public void SetSlot(int slot, string itemName, float cookedTime, Status status, bool cheated, long lastUpdate)
    {
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("slot" + slot, itemName);
        zdo.Set("slotTime" + slot, cookedTime);
        zdo.Set("slotStatus" + slot, (int)status);
        zdo.Set("slotCheated" + slot, cheated);
    }

    public int GetFreeSlot()
    {
        for (int i = 0; i < m_slots.Length; i++)
            if (m_nview.GetZDO().GetString("slot" + i, "") == "")
                return i;
        return -1;
    }

    public bool HaveDoneItem()
    {
        for (int i = 0; i < m_slots.Length; i++)
        {
            GetSlot(i, out string item, out _, out Status status, out _);
            if (item != "" && status != Status.NotDone)
                return true;
        }
        return false;
    }

    public ItemConversion GetItemConversion(string itemName) =>
        m_conversion.Find(c => c != null && c.m_from != null && c.m_from.gameObject.name == itemName);

    public float GetFuel() => m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

    private void SetFuel(float fuel) => m_nview.GetZDO().Set(ZDOVars.s_fuel, fuel);

    // Lit when a burning area reaches one of the fire check points; a station needing no fire is always lit.
    public bool IsFireLit()
    {
        if (!m_requireFire)
            return true;
        if (m_fireCheckPoints == null)
            return false;
        foreach (Transform point in m_fireCheckPoints)
            if (point != null && EffectArea.IsPointInsideArea(point.position, EffectArea.Type.Burning, m_fireCheckRadius) != null)
                return true;
        return false;
    }

    private void RPC_AddItem(long sender, string itemName, bool cheated)
    {
        int slot = GetFreeSlot();
        if (!m_nview.IsOwner() || slot < 0 || GetItemConversion(itemName) == null)
            return;
        SetSlot(slot, itemName, 0f, Status.NotDone, cheated, 0L);
    }

    private void RPC_AddFuel(long sender)
    {
        if (m_nview.IsOwner())
            SetFuel(Mathf.Min(m_maxFuel, GetFuel() + 1f));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        // The text is just the name and, with fuel, the fuel rounded up over the maximum. For
        // example, 2.3 of 10 shows "( 3/10 )". In the game, the hover text also lists the use
        // prompts.
        string text = m_name + (m_useFuel ? " ( " + Mathf.Ceil(GetFuel()) + "/" + m_maxFuel + " )" : "");
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
