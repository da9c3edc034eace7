// Stand-in for Attack, a type of the game: one weapon's attack, started by a humanoid; a projectile attack looses its projectile.
using System.Runtime.CompilerServices;
using UnityEngine;

[System.Serializable]
public partial class Attack
{
    public enum AttackType { Horizontal, Vertical, Projectile, None, Area, TriggerProjectile }

    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public bool m_bowDraw;
    public float m_attackDrawPercentage;
    public GameObject m_attackProjectile;
    public float m_projectileVel = 10f;
    public float m_projectileVelMin = 2f;
    public AnimationCurve m_drawVelocityCurve;
    public float m_projectileAccuracy = 10f;
    public float m_attackRange = 1.5f;
    public float m_attackHeight = 1f;
    public float m_attackOffset;
    public string m_attackOriginJoint = "";
    public bool m_hitTerrain = true;

    public Humanoid m_character;
    public BaseAI m_baseAI;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammoItem;

    public Attack Clone() => (Attack)MemberwiseClone();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, Rigidbody body, ZSyncAnimation zanim, CharacterAnimEvent animEvent,
        VisEquipment visEquipment, ItemDrop.ItemData weapon, Attack previousAttack, float timeSinceLastAttack,
        float attackDrawPercentage)
    {
        m_character = character;
        m_baseAI = character.GetComponent<BaseAI>();
        m_weapon = weapon;
        m_attackDrawPercentage = attackDrawPercentage;
        if (m_attackType == AttackType.Projectile)
        {
            m_ammoItem = character.GetAmmoItem();
        }
        // No animation plays, so the attack triggers at once.
        OnAttackTrigger();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir)
    {
        Transform t = m_character.transform;
        spawnPoint = m_character.GetCenterPoint() + t.forward * 0.5f;
        aimDir = t.forward;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger()
    {
        if (m_attackType != AttackType.Projectile) return;
        GameObject prefab = m_attackProjectile;
        Attack ammoAttack = m_ammoItem?.m_shared?.m_attack;
        if (prefab == null && ammoAttack != null) prefab = ammoAttack.m_attackProjectile;
        if (prefab == null) return;
        GetProjectileSpawnPoint(out Vector3 spawnPoint, out Vector3 aimDir);
        float speed = m_bowDraw ? Mathf.Lerp(m_projectileVelMin, m_projectileVel, m_attackDrawPercentage) : m_projectileVel;
        // The shot flies straight along the character's facing, and m_projectileAccuracy is never
        // read; in the game, the accuracy value scatters each shot by a random angle.
        GameObject shot = Object.Instantiate(prefab, spawnPoint, Quaternion.LookRotation(aimDir));
        HitData hit = new HitData();
        if (m_weapon != null) hit.m_damage = m_weapon.GetDamage();
        if (m_ammoItem != null) hit.m_damage.Add(m_ammoItem.GetDamage());
        hit.SetAttacker(m_character);
        Projectile projectile = shot.GetComponent<Projectile>();
        if (projectile != null) projectile.Setup(m_character, aimDir * speed, -1f, hit, m_weapon, m_ammoItem);
    }
}
