// Stand-in for TombStone, a type of the game: the grave holding a dead player's items.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class TombStone : MonoBehaviour
{
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Setup(string ownerName, long ownerUID)
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        m_nview.GetZDO().Set("ownerName", ownerName);
        m_nview.GetZDO().Set("owner", ownerUID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GiveBoost()
    {
        // The game lends the looter a status effect; there are no status effects here, so the looter is told.
        Player player = Player.m_localPlayer;
        if (player != null) player.Message(MessageHud.MessageType.Center, "$msg_tombstone_boost");
    }
}
