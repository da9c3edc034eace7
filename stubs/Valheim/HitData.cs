// Stand-in for HitData, a type of the game: one blow, with its damage split by kind and who struck it.
using UnityEngine;

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    /// <summary>
    /// This stub lists only a few hit types; the game's HitType has many more, such as Fall and
    /// Drowning.
    /// </summary>
    public enum HitType { Undefined, PlayerHit, EnemyHit, Projectile, Impact, Structural }

    [System.Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
    }

    [System.Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        // Chop and pickaxe only hurt trees and rocks, so they are not counted against creatures.
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Add(DamageTypes other)
        {
            m_damage += other.m_damage;
            m_blunt += other.m_blunt;
            m_slash += other.m_slash;
            m_pierce += other.m_pierce;
            m_chop += other.m_chop;
            m_pickaxe += other.m_pickaxe;
            m_fire += other.m_fire;
            m_frost += other.m_frost;
            m_lightning += other.m_lightning;
            m_poison += other.m_poison;
            m_spirit += other.m_spirit;
        }

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public short m_toolTier;
    public bool m_ignorePVP;
    public bool m_dodgeable;
    public float m_backstabBonus = 1f;
    public float m_radius;
    public Collider m_hitCollider;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    public bool HaveAttacker() => !m_attacker.IsNone();

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    // Armour takes off its value from a big blow, and a growing share of a small one.
    public void ApplyArmor(float ac)
    {
        float total = GetTotalDamage();
        if (total <= 0f || ac <= 0f) return;
        float left = ac < total / 2f ? total - ac : total * total / (4f * ac);
        m_damage.Modify(left / total);
    }
}
