// Stand-in for TreeLog, a type of the game: a fallen log; chopped up (health in its ZDO) it drops wood and may split
// into smaller logs.
using UnityEngine;

public partial class TreeLog : MonoBehaviour
{
    public float m_health = 60f;
    public int m_minToolTier;
    public GameObject m_subLogPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier || hit.m_damage.m_chop <= 0f)
            return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - hit.m_damage.m_chop;
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f)
            return;
        Vector3 at = transform.position;
        foreach (DropTable.DropData drop in m_dropWhenDestroyed.m_drops)
            if (drop.m_item != null)
                Instantiate(drop.m_item, at + Vector3.up * 0.5f, Quaternion.identity);
        if (m_subLogPrefab != null)
            Instantiate(m_subLogPrefab, at, transform.rotation);
        m_nview.Destroy();
    }
}
