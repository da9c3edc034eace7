// Stand-in for Pickable, a type of the game: something growing that is picked for an item; picked state and time are
// kept in its ZDO, and it grows back after its respawn time (or goes, with none).
using System;
using UnityEngine;

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public GameObject m_hideWhenPicked;
    public ZNetView m_nview;
    public bool m_picked;
    public long m_pickedTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        m_picked = m_nview.GetZDO().GetBool("picked");
        m_pickedTime = m_nview.GetZDO().GetLong("picked_time", 0L);
        SetEnabled(!m_picked);
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    // Grows back once the respawn time has passed since it was picked.
    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !m_picked || m_respawnTimeMinutes <= 0f || ZNet.instance == null)
            return;
        if ((ZNet.instance.GetTime() - new DateTime(m_pickedTime)).TotalMinutes >= m_respawnTimeMinutes)
            SetPicked(false);
    }

    public bool GetPicked() => m_picked;

    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !m_picked;

    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (repeat || !CanBePicked())
            return false;
        ItemDrop item = m_itemPrefab != null ? m_itemPrefab.GetComponent<ItemDrop>() : null;
        if (item != null)
            ItemDrop.DropItem(item.m_itemData, m_amount, transform.position + Vector3.up * 0.2f, Quaternion.identity);
        m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", true);
        return true;
    }

    private void RPC_SetPicked(long sender, bool picked)
    {
        if (!m_nview.IsOwner())
            return;
        SetPicked(picked);
        if (picked && m_respawnTimeMinutes <= 0f)
            m_nview.Destroy();
    }

    public void SetPicked(bool picked)
    {
        m_picked = picked;
        if (picked && ZNet.instance != null)
            m_pickedTime = ZNet.instance.GetTime().Ticks;
        SetEnabled(!picked);
        if (m_nview == null || !m_nview.IsValid())
            return;
        m_nview.GetZDO().Set("picked", picked);
        m_nview.GetZDO().Set("picked_time", m_pickedTime);
    }

    public void SetEnabled(bool enabled)
    {
        if (m_hideWhenPicked != null)
            m_hideWhenPicked.SetActive(enabled);
    }
}
