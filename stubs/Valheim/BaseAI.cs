// Stand-in for BaseAI, a type of the game: a creature's brain, stepped each fixed frame by its owner; it steers
// its character straight at points (no navmesh here), follows, and picks foes by faction.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public Character m_character;
    public ZNetView m_nview;
    public Pathfinding.AgentType m_pathAgentType = Pathfinding.AgentType.Humanoid;

    public float m_viewRange = 50f;
    public float m_moveMinAngle = 10f;
    public bool m_smoothMovement = true;
    public float m_randomMoveInterval = 5f;
    public float m_randomMoveRange = 4f;
    public bool m_avoidFire;
    public bool m_afraidOfFire;
    public List<Vector3> m_path = new List<Vector3>();
    public Vector3 m_patrolPoint;
    public bool m_patrol;
    protected bool m_alerted;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
    }

    protected virtual void FixedUpdate()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        UpdateAI(Time.fixedDeltaTime);
    }

    public virtual bool UpdateAI(float dt)
    {
        return m_character != null && !m_character.IsDead();
    }

    public virtual Character GetTargetCreature() => null;

    public bool IsAlerted() => m_alerted;

    public virtual void SetAlerted(bool alert) => m_alerted = alert;

    public void SetPatrolPoint(Vector3 point)
    {
        m_patrol = true;
        m_patrolPoint = point;
    }

    public void StopMoving()
    {
        m_path.Clear();
        m_character.SetMoveDir(Vector3.zero);
    }

    public void MoveTowards(Vector3 dir, bool run)
    {
        dir.y = 0f;
        m_character.SetRun(run);
        m_character.SetMoveDir(dir.normalized);
        m_character.SetLookDir(dir);
    }

    // Walks (or runs) straight at the point; true once within the stop distance.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.magnitude <= Mathf.Max(dist, 0.1f))
        {
            StopMoving();
            return true;
        }
        m_path.Clear();
        m_path.Add(point);
        MoveTowards(delta, run);
        return false;
    }

    public bool MoveAndAvoid(float dt, Vector3 point, float radius, bool run) => MoveTo(dt, point, radius, run);

    public void LookAt(Vector3 point) => m_character.SetLookDir(point - transform.position);

    // No geometry blocks a view: a creature sees what is in range.
    public bool CanSeeTarget(Character target) =>
        target != null && Vector3.Distance(transform.position, target.transform.position) <= m_viewRange;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        Character.Faction fa = a.GetFaction();
        Character.Faction fb = b.GetFaction();
        if (fa == fb) return false;
        // Tamed creatures side with the players; animals are nobody's enemy.
        if (a.IsTamed() && fb == Character.Faction.Players || b.IsTamed() && fa == Character.Faction.Players) return false;
        return fa != Character.Faction.AnimalsVeg && fb != Character.Faction.AnimalsVeg;
    }

    // The nearest living enemy in view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Character FindEnemy()
    {
        Character best = null;
        float bestDistance = m_viewRange;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsDead() || !IsEnemy(m_character, c)) continue;
            float d = Vector3.Distance(transform.position, c.transform.position);
            if (d < bestDistance)
            {
                bestDistance = d;
                best = c;
            }
        }
        return best;
    }
}
