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
        if (!Felling.Chopped(m_nview, m_health, m_minToolTier, hit, m_dropWhenDestroyed, transform, 0.5f))
            return;
        if (m_subLogPrefab != null)
            Instantiate(m_subLogPrefab, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}
