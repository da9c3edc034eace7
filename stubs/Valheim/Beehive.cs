// Stand-in for Beehive, a type of the game: a hive that makes honey over time, its level kept in its ZDO.
using UnityEngine;

public partial class Beehive : MonoBehaviour
{
    public string m_name = "";
    public ItemDrop m_honeyItem;
    public int m_maxHoney = 4;
    public float m_secPerUnit = 10f;
    public Transform m_spawnPoint;
    public EffectList m_spawnEffect = new EffectList();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    private void Update()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner())
            return;
        ZDO zdo = m_nview.GetZDO();
        int level = GetHoneyLevel();
        if (level >= m_maxHoney)
            return;
        float made = zdo.GetFloat("product", 0f) + Time.deltaTime;
        if (made >= m_secPerUnit)
        {
            made = 0f;
            zdo.Set(ZDOVars.s_level, level + 1);
        }
        zdo.Set("product", made);
    }

    public int GetHoneyLevel() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt(ZDOVars.s_level, 0) : 0;
}
