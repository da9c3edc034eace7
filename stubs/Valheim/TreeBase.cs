// Stand-in for TreeBase, a type of the game: a standing tree; chopped down (health in its ZDO) it leaves a stub and
// a falling log.
using UnityEngine;

public partial class TreeBase : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    public DropTable m_dropWhenDestroyed = new DropTable();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (!Felling.Chopped(m_nview, m_health, m_minToolTier, hit, m_dropWhenDestroyed, transform, 1f))
            return;
        if (m_stubPrefab != null)
            Instantiate(m_stubPrefab, transform.position, transform.rotation);
        if (m_logPrefab != null)
            Instantiate(m_logPrefab, transform.position, transform.rotation);
        m_nview.Destroy();
    }
}
