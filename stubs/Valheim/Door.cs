// Stand-in for Door, a type of the game: a door whose open state (0 shut, 1 or -1 open to a side) is kept in its ZDO.
using UnityEngine;

public partial class Door : MonoBehaviour
{
    public string m_name = "door";
    public ItemDrop m_keyItem;
    public bool m_canNotBeClosed;
    public float m_openDelay = 0.5f;
    public ZNetView m_nview;
    public float m_lastUseTime;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_lastUseTime = -m_openDelay;
        if (m_nview != null && m_nview.GetZDO() != null)
            m_nview.Register<bool>("UseDoor", RPC_UseDoor);
    }

    // A door can be used again once its last swing is over, unless it is open for good.
    public bool CanInteract()
    {
        if (m_nview == null || !m_nview.IsValid())
            return false;
        if (m_canNotBeClosed && m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0)
            return false;
        return Time.time - m_lastUseTime >= m_openDelay;
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || !CanInteract())
            return false;
        if (m_keyItem != null && (character == null || character.GetInventory().CountItems(m_keyItem.m_itemData.m_shared.m_name) == 0))
        {
            character?.Message(MessageHud.MessageType.Center, "$msg_door_needkey");
            return true;
        }
        // The door swings away from the user.
        bool forward = character == null || Vector3.Dot(transform.forward, character.transform.position - transform.position) < 0f;
        m_nview.InvokeRPC("UseDoor", forward);
        return true;
    }

    private void RPC_UseDoor(long uid, bool forward)
    {
        if (!m_nview.IsOwner() || !CanInteract())
            return;
        ZDO zdo = m_nview.GetZDO();
        zdo.Set(ZDOVars.s_state, zdo.GetInt(ZDOVars.s_state) == 0 ? (forward ? 1 : -1) : 0);
        m_lastUseTime = Time.time;
    }
}
