// Stand-in for ShipControlls, a type of the game: a ship's helm; the player using it (kept in the ship's ZDO) steers.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ShipControlls : MonoBehaviour
{
    public Ship m_ship;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
    public float m_maxUseRange = 10f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponentInParent<ZNetView>();
        if (m_ship == null)
            m_ship = GetComponentInParent<Ship>();
    }

    public long GetUser() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong("user", 0L) : 0L;

    // Takes the helm, or lets it go when the one holding it uses it again.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alternate)
    {
        if (repeat || !(character is Player player) || m_nview == null || !m_nview.IsValid())
            return false;
        if (Vector3.Distance(player.transform.position, transform.position) > m_maxUseRange)
            return false;
        long user = GetUser();
        long id = player.GetPlayerID();
        if (user != 0L && user != id)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_inuse");
            return false;
        }
        m_nview.GetZDO().Set("user", user == id ? 0L : id);
        return true;
    }
}
