// Stand-in for Character, a type of the game: a living creature with health, faction, movement (no physics:
// it slides along its move direction each fixed frame) and damage handling.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Character : MonoBehaviour, Hoverable
{
    public enum Faction
    {
        Players = 0,
        AnimalsVeg = 1,
        ForestMonsters = 2,
        MistlandsMonsters = 9,
        Dverger = 10
    }

    public static readonly int s_animatorTagSitting = Animator.StringToHash("sitting");
    public static readonly int s_animatorTagFreeze = Animator.StringToHash("freeze");

    private static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public string m_group = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public int m_level = 1;
    public float m_health = 10f;
    public float m_maxHealth = 10f;
    public float m_walkSpeed = 1.6f;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;

    public ZNetView m_nview;
    public ZSyncAnimation m_zanim;
    public Animator m_animator;
    public Rigidbody m_body;
    public CapsuleCollider m_collider;
    public GameObject m_visual;
    public Transform m_eye;
    public BaseAI m_baseAI;

    public Vector3 m_moveDir;
    public Vector3 m_lookDir = Vector3.forward;
    public Vector3 m_currentVel;
    public bool m_run;
    public bool m_walk;
    public bool m_crouch;
    public bool m_blocking;
    public bool m_tamed;
    public bool m_attached;
    public bool m_attachedToShip;
    public HitData m_lastHit;
    public Rigidbody m_lastGroundBody;
    public float m_groundForceTimer;
    public Action m_onDeath;
    public Action<float, Character> m_onDamaged;
    protected bool m_dead;
    private bool m_turn;

    public static List<Character> GetAllCharacters() => s_characters;

    // Dungeon interiors sit high above the world.
    public static bool InInterior(Vector3 position) => position.y > 5000f;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_animator = GetComponentInChildren<Animator>();
        m_body = GetComponent<Rigidbody>();
        m_collider = GetComponent<CapsuleCollider>();
        m_baseAI = GetComponent<BaseAI>();
        // The prefab's health is what a fresh character has, and its maximum until something sets another.
        m_maxHealth = m_health;
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
    }

    protected virtual void FixedUpdate()
    {
        if (m_dead || m_attached) return;
        float speed = m_run ? m_runSpeed : m_walk || m_crouch ? m_walkSpeed : m_speed;
        Vector3 vel = CanMove() ? m_moveDir * speed : Vector3.zero;
        ApplyGroundForce(ref vel, vel);
        m_currentVel = vel;
        transform.position += vel * Time.fixedDeltaTime;
        if (m_turn)
        {
            transform.rotation = Quaternion.LookRotation(m_lookDir);
            m_turn = false;
        }
    }

    public virtual string GetHoverText() => m_name;

    public virtual string GetHoverName() => m_name;

    public virtual float GetRandomSkillFactor(Skills.SkillType skill) => 1f;

    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public BaseAI GetBaseAI() => m_baseAI;

    public GameObject GetVisual() => m_visual;

    public int GetLevel() => m_level;

    public bool IsBoss() => m_boss;

    public Faction GetFaction() => m_faction;

    public virtual bool IsPlayer() => false;

    // The tamed state lives on the ZDO once there is one (it outlasts the loaded creature).
    public bool IsTamed() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetBool(ZDOVars.s_tamed, m_tamed) : m_tamed;

    public void SetTamed(bool tamed)
    {
        m_tamed = tamed;
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_tamed, tamed);
    }

    /// <summary>
    /// Health lives only in this field, so it is lost once the creature unloads; the game keeps it
    /// in the ZDO.
    /// </summary>
    public float GetHealth() => m_health;

    public void SetHealth(float health) => m_health = Mathf.Min(health, m_maxHealth);

    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        if (m_health > health) m_health = health;
    }

    public bool IsDead() => m_dead;

    /// <summary>
    /// This is always one unit above the feet, whatever the collider's size; the game takes the
    /// centre of the collider's bounds.
    /// </summary>
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;

    public Vector3 GetEyePoint() => m_eye != null ? m_eye.position : transform.position + Vector3.up * 1.6f;

    public float GetRadius() => m_collider != null ? m_collider.radius : 0.5f;

    public Vector3 GetVelocity() => m_currentVel;

    public Vector3 GetMoveDir() => m_moveDir;

    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;

    public Vector3 GetLookDir() => m_lookDir;

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        dir.y = 0f;
        if (dir.sqrMagnitude <= 0.0001f) return;
        m_lookDir = dir.normalized;
        m_turn = true;
    }

    public Vector3 GetAimDir(Vector3 fromPoint) => m_lookDir;

    public void SetRun(bool run) => m_run = run;

    public void SetWalk(bool walk) => m_walk = walk;

    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f;

    public bool IsWalking() => m_walk && m_moveDir.sqrMagnitude > 0.01f;

    public bool IsCrouching() => m_crouch;

    public void SetCrouch(bool crouch) => m_crouch = crouch;

    public bool CanMove() => !m_dead && !m_attached;

    // No physics: a character never jumps, swims, flies or stands in liquid, and always has ground underfoot.
    public void Jump(bool force = false)
    {
    }

    public bool IsOnGround() => true;

    public bool IsSwimming() => false;

    public bool InWater() => false;

    public bool InLava() => false;

    public bool InLiquidKneeDepth() => false;

    public bool IsFlying() => false;

    public bool IsStaggering() => false;

    public bool InInterior() => InInterior(transform.position);

    public bool IsAttached() => m_attached;

    public virtual bool IsTeleporting() => false;

    public Ship GetStandingOnShip() => m_lastGroundBody != null ? m_lastGroundBody.GetComponent<Ship>() : null;

    // Nothing animates: no attack, dodge, emote or cutscene runs for long, and the animator is in no state.
    public virtual bool InAttack() => false;

    public virtual bool InDodge() => false;

    public virtual bool InCutscene() => false;

    public virtual bool InEmote() => false;

    public virtual bool InMinorAction() => false;

    public virtual bool IsSitting() => false;

    public virtual bool IsDrawingBow() => false;

    public virtual void StopEmote()
    {
    }

    public int GetCurrentAnimHash() => 0;

    public int GetNextOrCurrentAnimHash() => 0;

    public virtual bool IsBlocking() => m_blocking;

    public virtual float GetBodyArmor() => 0f;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool arg4 = false)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        // The game routes this through the owner's RPC; here the one peer owns everything.
        RPC_Damage(0L, hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        // Only blocking and armor change the hit here; the game also applies the creature's own
        // damage modifiers, backstab bonus and stagger before health drops.
        if (m_dead || hit == null) return;
        Character attacker = hit.GetAttacker();
        // Players are hurt by other players only when the hit says to ignore the PvP setting.
        if (IsPlayer() && attacker != null && !BaseAI.IsEnemy(attacker, this) && !hit.m_ignorePVP) return;
        if (this is Humanoid humanoid) humanoid.BlockAttack(hit, attacker);
        hit.ApplyArmor(GetBodyArmor());
        ApplyDamage(hit, true, true, HitData.DamageModifier.Normal);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        // showDamageText, triggerEffects and mod are ignored, so no damage numbers or hit effects
        // appear and health simply drops by the total; the game shows both.
        if (m_dead) return;
        float damage = hit.GetTotalDamage();
        if (damage <= 0f) return;
        m_lastHit = hit;
        m_health -= damage;
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (m_health <= 0f) OnDeath();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_onDeath?.Invoke();
        if (m_nview != null && m_nview.IsValid() && ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void RaiseSkill(Skills.SkillType skill, float value = 1f)
    {
        Skills skills = GetComponent<Skills>();
        if (skills != null) skills.RaiseSkill(skill, value);
    }

    // A character standing on a moving body is carried with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyGroundForce(ref Vector3 vel, Vector3 targetVel)
    {
        if (m_lastGroundBody != null && m_groundForceTimer > 0f) vel += m_lastGroundBody.linearVelocity;
        if (m_groundForceTimer > 0f) m_groundForceTimer -= Time.fixedDeltaTime;
    }
}
