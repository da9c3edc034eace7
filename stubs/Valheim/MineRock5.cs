// Stand-in for MineRock5, a type of the game: a large ore vein in parts (hit areas), each with its own health kept
// in the ZDO; a part mined out drops ore and goes, and the vein goes with its last part.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class MineRock5 : MonoBehaviour
{
    [Serializable]
    public class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public float m_health = 2f;
    public int m_minToolTier;
    public DropTable m_dropItems = new DropTable();
    public List<HitArea> m_hitAreas = new List<HitArea>();
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_hitAreas.Count == 0)
            foreach (Collider collider in GetComponentsInChildren<Collider>())
                if (collider.gameObject != gameObject)
                    m_hitAreas.Add(new HitArea { m_collider = collider, m_health = m_health });
        if (m_nview == null || m_nview.GetZDO() == null)
            return;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            m_hitAreas[i].m_health = m_nview.GetZDO().GetFloat("health" + i, m_health);
            if (m_hitAreas[i].m_health <= 0f && m_hitAreas[i].m_collider != null)
                m_hitAreas[i].m_collider.gameObject.SetActive(false);
        }
    }

    // Damages the part struck (the hit collider's, else the one nearest the hit point).
    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier || hit.m_damage.m_pickaxe <= 0f)
            return;
        int index = -1;
        float nearest = float.MaxValue;
        for (int i = 0; i < m_hitAreas.Count; i++)
        {
            HitArea area = m_hitAreas[i];
            if (area.m_health <= 0f || area.m_collider == null)
                continue;
            if (area.m_collider == hit.m_hitCollider)
            {
                index = i;
                break;
            }
            float distance = area.m_collider.bounds.SqrDistance(hit.m_point);
            if (distance < nearest)
            {
                nearest = distance;
                index = i;
            }
        }
        if (index < 0)
            return;
        HitArea struck = m_hitAreas[index];
        struck.m_health -= hit.m_damage.m_pickaxe;
        m_nview.GetZDO().Set("health" + index, struck.m_health);
        if (struck.m_health > 0f)
            return;
        Vector3 at = struck.m_collider.bounds.center;
        foreach (DropTable.DropData drop in m_dropItems.m_drops)
            if (drop.m_item != null)
                Instantiate(drop.m_item, at, Quaternion.identity);
        struck.m_collider.gameObject.SetActive(false);
        if (m_hitAreas.TrueForAll(area => area.m_health <= 0f))
            m_nview.Destroy();
    }
}
