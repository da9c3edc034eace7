// Stand-in for ImpactEffect, a type of the game: damages what a moving object hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;
    public float m_minVelocity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision info)
    {
        if (info == null || info.relativeVelocity.magnitude < m_minVelocity) return;
        Character struck = info.collider != null ? info.collider.GetComponentInParent<Character>() : null;
        if (struck == null) return;
        HitData hit = new HitData { m_damage = m_damages };
        struck.Damage(hit);
    }
}
