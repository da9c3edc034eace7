// Stand-in for Destructible, a type of the game: a breakable world object (stump, boulder) with health in its ZDO,
// damage taken through its modifiers, and what it leaves when broken.
using UnityEngine;

public partial class Destructible : MonoBehaviour
{
    public float m_health = 1f;
    public int m_minToolTier;
    public HitData.DamageModifiers m_damages;
    public GameObject m_spawnWhenDestroyed;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    public void Damage(HitData hit)
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || hit.m_toolTier < m_minToolTier)
            return;
        // Only chop and pickaxe meet the modifiers here; other kinds count in full, unlike the
        // game, which weighs each kind by its own.
        float damage = Modified(hit.GetTotalDamage(), HitData.DamageModifier.Normal)
            + Modified(hit.m_damage.m_chop, m_damages.m_chop)
            + Modified(hit.m_damage.m_pickaxe, m_damages.m_pickaxe);
        if (damage <= 0f)
            return;
        ZDO zdo = m_nview.GetZDO();
        float health = zdo.GetFloat(ZDOVars.s_health, m_health) - damage;
        zdo.Set(ZDOVars.s_health, health);
        if (health <= 0f)
            Destroy();
    }

    private static float Modified(float damage, HitData.DamageModifier modifier)
    {
        switch (modifier)
        {
            case HitData.DamageModifier.Immune:
            case HitData.DamageModifier.Ignore: return 0f;
            case HitData.DamageModifier.VeryResistant: return damage * 0.25f;
            case HitData.DamageModifier.Resistant: return damage * 0.5f;
            case HitData.DamageModifier.Weak: return damage * 1.5f;
            case HitData.DamageModifier.VeryWeak: return damage * 2f;
            default: return damage;
        }
    }

    private void Destroy()
    {
        Vector3 at = transform.position;
        DropOnDestroyed drops = GetComponent<DropOnDestroyed>();
        // Each entry drops once, unlike the game's rolled drop table.
        if (drops != null && drops.m_dropWhenDestroyed != null)
            foreach (DropTable.DropData drop in drops.m_dropWhenDestroyed.m_drops)
                if (drop.m_item != null)
                    Instantiate(drop.m_item, at + Vector3.up * 0.5f, Quaternion.identity);
        if (m_spawnWhenDestroyed != null)
            Instantiate(m_spawnWhenDestroyed, at, transform.rotation);
        m_nview.Destroy();
    }
}
