// Stand-in for Projectile, a type of the game: a loosed arrow or bolt carrying a blow to what it hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Projectile : MonoBehaviour
{
    public Character m_owner;
    public HitData.DamageTypes m_damage;
    public bool m_noDamageFriendly = true;
    public Vector3 m_vel;
    public float m_gravity;
    public ItemDrop.ItemData m_weapon;
    public ItemDrop.ItemData m_ammo;
    public bool m_didHit;
    public float m_ttl = 4f;

    // Flies along its arc (the physics stand-in meets nothing on the way) until its time runs out.
    private void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        m_vel += Vector3.down * (m_gravity * dt);
        transform.position += m_vel * dt;
        m_ttl -= dt;
        if (m_ttl <= 0f) Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner;
        m_vel = velocity;
        m_weapon = item;
        m_ammo = ammo;
        if (hitData != null) m_damage = hitData.m_damage;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        Character struck = collider != null ? collider.GetComponentInParent<Character>() : null;
        if (struck != null && (!m_noDamageFriendly || BaseAI.IsEnemy(m_owner, struck)))
        {
            HitData hit = new HitData { m_damage = m_damage, m_point = hitPoint, m_dir = m_vel.normalized };
            hit.SetAttacker(m_owner);
            struck.Damage(hit);
        }
        Destroy(gameObject);
    }
}
