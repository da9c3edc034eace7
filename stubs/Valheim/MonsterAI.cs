// Stand-in for MonsterAI, a type of the game: a creature that hunts the nearest enemy and attacks it in range,
// or follows its leader, or keeps to its patrol point.
using System.Collections.Generic;
using UnityEngine;

public partial class MonsterAI : BaseAI
{
    public float m_alertRange = 20f;
    public float m_fleeIfLowHealth;
    public bool m_fleeIfNotAlerted;
    public bool m_fleeIfHurtWhenTargetCantBeReached = true;
    public bool m_attackPlayerObjects = true;
    public bool m_eventCreature;
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();

    public Character m_targetCreature;
    public StaticTarget m_targetStatic;
    public Vector3 m_lastKnownTargetPos;
    public float m_timeSinceSensedTargetCreature;
    public float m_timeSinceAttacking;
    protected GameObject m_follow;

    public bool IsEventCreature() => m_eventCreature;

    public override Character GetTargetCreature() => m_targetCreature;

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        m_targetStatic = null;
    }

    public GameObject GetFollowTarget() => m_follow;

    public void SetFollowTarget(GameObject go) => m_follow = go;

    /// <summary>
    /// The flee settings, m_consumeItems and m_targetStatic are never acted on here; the game's
    /// monster AI also flees when hurt or alone, eats items from its consume list and attacks
    /// static targets.
    /// </summary>
    public override bool UpdateAI(float dt)
    {
        if (!base.UpdateAI(dt)) return false;
        m_timeSinceSensedTargetCreature += dt;
        m_timeSinceAttacking += dt;

        if (m_targetCreature == null || m_targetCreature.IsDead())
        {
            m_targetCreature = FindEnemy();
            if (m_targetCreature != null &&
                Vector3.Distance(transform.position, m_targetCreature.transform.position) <= m_alertRange)
                SetAlerted(true);
        }

        if (m_targetCreature != null && CanSeeTarget(m_targetCreature))
        {
            m_lastKnownTargetPos = m_targetCreature.transform.position;
            m_timeSinceSensedTargetCreature = 0f;
        }

        Humanoid humanoid = m_character as Humanoid;
        ItemDrop.ItemData weapon = humanoid != null ? humanoid.GetCurrentWeapon() : null;
        if (m_targetCreature != null && weapon != null)
        {
            float range = weapon.m_shared.m_aiAttackRange;
            if (MoveTo(dt, m_targetCreature.transform.position, range, true))
            {
                LookAt(m_targetCreature.GetCenterPoint());
                if (m_timeSinceAttacking >= weapon.m_shared.m_aiAttackInterval &&
                    humanoid.StartAttack(m_targetCreature, false))
                    m_timeSinceAttacking = 0f;
            }
            return true;
        }

        if (m_follow != null)
        {
            float distance = Vector3.Distance(transform.position, m_follow.transform.position);
            MoveTo(dt, m_follow.transform.position, 3f, distance > 10f);
            return true;
        }

        if (m_patrol) MoveTo(dt, m_patrolPoint, 2f, false);
        else StopMoving();
        return true;
    }
}
