// Stand-in for Chair, a type of the game: a seat a player sits down on at its attach point.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Chair : MonoBehaviour
{
    public string m_name = "Chair";
    public float m_useDistance = 2f;
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = m_name + "\n[$KEY_Use] $piece_use";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }

    // Sits the player down when the seat is in reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold || !(human is Player player) || m_attachPoint == null)
            return false;
        if (Vector3.Distance(player.transform.position, m_attachPoint.position) > m_useDistance)
        {
            player.Message(MessageHud.MessageType.Center, "$msg_cantreach");
            return false;
        }
        player.transform.position = m_attachPoint.position;
        player.transform.rotation = m_attachPoint.rotation;
        return true;
    }
}
