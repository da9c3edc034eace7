// Stand-in for PlayerProfile, a type of the game: the saved character (name, id, where it logged out).
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PlayerProfile
{
    public string m_playerName = "";
    public long m_playerID;
    public Vector3 m_logoutPoint;
    public bool m_haveLogoutPoint;

    public void SetLogoutPoint(Vector3 point)
    {
        m_logoutPoint = point;
        m_haveLogoutPoint = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveLogoutPoint()
    {
        Player player = Player.m_localPlayer;
        if (player != null && !player.IsDead()) SetLogoutPoint(player.transform.position);
    }
}
