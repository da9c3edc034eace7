// Stand-in for Pickable, a type of the game: something growing that is picked for an item; picked state and time are
// kept in its ZDO, and it grows back after its respawn time (or goes, with none).
using System;
using UnityEngine;

public partial class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        m_nview.Register<bool>("RPC_SetPicked", RPC_SetPicked);
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || !GetPicked() || m_respawnTimeMinutes <= 0f || ZNet.instance == null)
            return;
        DateTime pickedAt = new DateTime(m_nview.GetZDO().GetLong("picked_time", 0L));
        if ((ZNet.instance.GetTime() - pickedAt).TotalMinutes >= m_respawnTimeMinutes)
            m_nview.InvokeRPC(ZNetView.Everybody, "RPC_SetPicked", false);
    }

    public bool GetPicked() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool("picked");

    public bool CanBePicked() => m_nview != null && m_nview.IsValid() && !GetPicked();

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
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("picked", picked);
        if (picked && ZNet.instance != null)
            zdo.Set("picked_time", ZNet.instance.GetTime().Ticks);
        if (picked && m_respawnTimeMinutes <= 0f)
            m_nview.Destroy();
    }
}
