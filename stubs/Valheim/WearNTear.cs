// Stand-in for WearNTear, a type of the game: a building piece's health (in its ZDO), damage, repair, support and
// its destruction, which drops the piece's resources.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class WearNTear : MonoBehaviour
{
    public float m_health = 100f;
    public Piece m_piece;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_piece = GetComponent<Piece>();
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        m_nview.Register("RPC_Remove", RPC_Remove);
    }

    public float GetHealth() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetFloat(ZDOVars.s_health, m_health) : m_health;

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        ApplyDamage(hit.GetTotalDamage() + hit.m_damage.m_chop + hit.m_damage.m_pickaxe, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ApplyDamage(float damage, HitData hitData = null)
    {
        float health = GetHealth();
        if (health <= 0f || damage <= 0f)
            return false;
        health -= damage;
        m_nview.GetZDO().Set(ZDOVars.s_health, health);
        if (health <= 0f)
            Destroy(hitData);
        return true;
    }

    public bool Repair()
    {
        if (m_nview == null || !m_nview.IsValid() || GetHealth() >= m_health)
            return false;
        m_nview.GetZDO().Set(ZDOVars.s_health, m_health);
        return true;
    }

    // Supported when standing on the ground, or on another piece close below it.
    public bool HaveSupport()
    {
        // In this stub, support is only a fixed distance test against every other piece. In the
        // game, it comes from a stability value that each building material passes down through
        // the pieces connected to it.
        Vector3 at = transform.position;
        if (!Heightmap.GetHeight(at, out float ground) || at.y - ground <= 1f)
            return true;
        foreach (Piece other in Piece.s_allPieces)
        {
            if (other == null || other.gameObject == gameObject || other.GetComponent<WearNTear>() == null)
                continue;
            Vector3 below = other.transform.position;
            if (below.y < at.y && at.y - below.y <= 4f && Utils.DistanceXZ(below, at) <= 2f)
                return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Remove(long sender)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        Destroy(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData = null, bool blockDrop = false)
    {
        if (!blockDrop && m_piece != null)
            m_piece.DropResources(hitData);
        GetComponent<Container>()?.OnDestroyed();
        m_nview.GetZDO().Set(ZDOVars.s_health, 0f);
        m_nview.Destroy();
    }
}
