// Stand-in for Ship, a type of the game: a boat with a speed setting and rudder; each fixed step its owner pushes it
// by oars or sail and wind, and it keeps track of the players aboard (inside its float collider).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class Ship : MonoBehaviour, IMonoUpdater
{
    public enum Speed
    {
        Stop,
        Back,
        Slow,
        Half,
        Full
    }

    // The order the speed setting steps through when the player pushes forward or back.
    private static readonly Speed[] Gears = { Speed.Back, Speed.Stop, Speed.Slow, Speed.Half, Speed.Full };

    // The stand-in world keeps no wind direction: the wind always blows towards +z.
    private static readonly Vector3 WindDir = Vector3.forward;

    public static List<IMonoUpdater> Instances { get; } = new List<IMonoUpdater>();

    public Rigidbody m_body;
    public BoxCollider m_floatCollider;
    public ShipControlls m_shipControlls;
    public List<Player> m_players = new List<Player>();
    public Speed m_speed = Speed.Stop;
    public float m_rudderValue;
    public float m_backwardForce = 50f;
    public float m_sailForceFactor = 0.1f;
    public float m_stearForce = 0.5f;
    public float m_rudderSpeed = 0.5f;
    public float m_waterDrag = 0.5f;
    public GameObject m_sailObject;
    public Transform m_rudder;
    public float m_rudderRotationMax = 30f;
    public ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
        if (m_shipControlls == null)
            m_shipControlls = GetComponentInChildren<ShipControlls>();
        Instances.Add(this);
    }

    private void OnDestroy() => Instances.Remove(this);

    private void FixedUpdate() => CustomFixedUpdate(Time.fixedDeltaTime);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate(float fixedDeltaTime)
    {
        if (m_nview == null || !m_nview.IsValid())
            return;
        UpdatePlayersAboard();
        bool controlled = HaveControllingPlayer();
        UpdateControlls(fixedDeltaTime);
        UpdateSail(fixedDeltaTime, controlled);
        UpdateRudder(fixedDeltaTime, controlled);
        if (!m_nview.IsOwner() || m_body == null || m_body.isKinematic)
            return;
        // A ship nobody sails stops.
        if (m_players.Count == 0 && !controlled)
            m_speed = Speed.Stop;
        float wind = EnvMan.instance != null ? EnvMan.instance.GetWindIntensity() : 0f;
        float push = 0f;
        switch (m_speed)
        {
            case Speed.Back: push = -m_backwardForce; break;
            case Speed.Slow: push = m_backwardForce; break;
            case Speed.Half: push = m_sailForceFactor * 0.5f * wind * GetWindAngleFactor(); break;
            case Speed.Full: push = m_sailForceFactor * wind * GetWindAngleFactor(); break;
        }
        Vector3 velocity = m_body.linearVelocity + transform.forward * push * fixedDeltaTime;
        velocity *= Mathf.Clamp01(1f - m_waterDrag * fixedDeltaTime);
        m_body.linearVelocity = velocity;
        // No physics engine moves bodies here, so the ship moves itself.
        m_body.position += velocity * fixedDeltaTime;
        float turn = m_rudderValue * m_stearForce * Vector3.Dot(velocity, transform.forward) * fixedDeltaTime;
        transform.rotation = Quaternion.Euler(0f, turn, 0f) * transform.rotation;
    }

    // The owner writes speed and rudder to the ZDO; every other peer reads them from it.
    private void UpdateControlls(float dt)
    {
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            zdo.Set(ZDOVars.s_forward, (int)m_speed);
            zdo.Set("rudder", m_rudderValue);
        }
        else
        {
            m_speed = (Speed)zdo.GetInt(ZDOVars.s_forward, 0);
            m_rudderValue = zdo.GetFloat("rudder", 0f);
        }
    }

    // The sail is set at half and full speed.
    private void UpdateSail(float dt, bool haveControllingPlayer)
    {
        if (m_sailObject != null)
            m_sailObject.SetActive(m_speed == Speed.Half || m_speed == Speed.Full);
    }

    private void UpdateRudder(float dt, bool haveControllingPlayer)
    {
        if (m_rudder != null)
            m_rudder.localRotation = Quaternion.Euler(0f, m_rudderValue * m_rudderRotationMax, 0f);
    }

    private void UpdatePlayersAboard()
    {
        m_players.Clear();
        if (m_floatCollider == null)
            return;
        foreach (Player player in Player.GetAllPlayers())
        {
            if (player == null)
                continue;
            Vector3 local = m_floatCollider.transform.InverseTransformPoint(player.transform.position) - m_floatCollider.center;
            Vector3 half = m_floatCollider.size * 0.5f;
            if (Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.z) <= half.z && local.y > -half.y - 1f && local.y < half.y + 3f)
                m_players.Add(player);
        }
    }

    // Gears up (z > 0.5) or down (z < -0.5) one step, and turns the rudder by x.
    public void ApplyControlls(Vector3 dir)
    {
        int gear = System.Array.IndexOf(Gears, m_speed);
        if (dir.z > 0.5f)
            gear = Mathf.Min(gear + 1, Gears.Length - 1);
        else if (dir.z < -0.5f)
            gear = Mathf.Max(gear - 1, 0);
        m_speed = Gears[gear];
        m_rudderValue = Mathf.Clamp(m_rudderValue + dir.x * m_rudderSpeed * Time.fixedDeltaTime, -1f, 1f);
    }

    // 1 with the wind straight behind, 0 sailing straight into it.
    public float GetWindAngleFactor() => Mathf.Clamp01((Vector3.Dot(WindDir, transform.forward) + 1f) * 0.5f);

    public bool IsPlayerInBoat(Player player) => m_players.Contains(player);

    public bool HasPlayerOnboard() => m_players.Count > 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveControllingPlayer()
    {
        long user = m_shipControlls != null ? m_shipControlls.GetUser() : 0L;
        return user != 0L && m_players.Exists(player => player.GetPlayerID() == user);
    }

    public static Ship GetLocalShip()
    {
        foreach (IMonoUpdater updater in Instances)
            if (updater is Ship ship && ship != null && ship.m_players.Contains(Player.m_localPlayer))
                return ship;
        return null;
    }
}
