// Stand-in for Bed, a type of the game: a bed owned by a player (owner id and name in its ZDO), with a spawn point.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Bed : MonoBehaviour
{
    public Transform m_spawnPoint;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public long GetOwner() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetLong(ZDOVars.s_owner, 0L) : 0L;

    public string GetOwnerName() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetString(ZDOVars.s_ownerName, "") : "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string owner = GetOwnerName();
        string text = owner.Length == 0 ? "$piece_bed_unclaimed" : owner + "'s $piece_bed";
        return Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
