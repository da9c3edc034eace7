// Stand-in for ImpactEffect, a type of the game: damages what a moving object hits.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ImpactEffect : MonoBehaviour
{
    public HitData.DamageTypes m_damages;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision info)
    {
        Character struck = info != null && info.collider != null ? info.collider.GetComponentInParent<Character>() : null;
        if (struck == null) return;
        HitData hit = new HitData { m_damage = m_damages };
        struck.Damage(hit);
    }
}
