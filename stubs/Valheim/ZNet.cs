// Stand-in for ZNet, a type of the game: one peer that is the server. Awake makes the world's ZDOMan and
// ZRoutedRpc; Update advances the network time.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public ZDOID m_characterID;
        public Vector3 m_position;
    }

    public struct SimulationDistance
    {
        public int NearSimulationDistance;
    }

    public static ZNet instance;
    public static World m_world;

    public bool m_dedicated;
    public double m_netTime;
    public Vector3 m_referencePosition = Vector3.zero;
    public int m_nearSimulationDistance = 2;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public readonly List<string> m_adminList = new List<string>();
    public ZDOID LocalPlayerCharacterID { get; private set; } = ZDOID.None;

    public ZRoutedRpc m_routedRpc;
    public ZDOMan m_zdoMan;
    private bool m_saving;

    public void Awake()
    {
        instance = this;
        if (m_world == null)
            m_world = new World("World");
        WorldGenerator.Initialize(m_world);
        m_routedRpc = new ZRoutedRpc(true);
        // Any non-zero id: this session's peer id and the owner of what it creates.
        m_zdoMan = new ZDOMan(new System.Random().NextInt64(1L, long.MaxValue));
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan?.Update(Time.deltaTime);
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => true;
    public bool IsDedicated() => m_dedicated;
    public string GetWorldName() => m_world?.m_name ?? string.Empty;

    public bool LocalPlayerIsAdminOrHost() => IsServer();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);

    public double GetTimeSeconds() => m_netTime;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public void SetNetTime(double time) => m_netTime = time;

    // Remote peers only: the server itself is not among them.
    public List<ZNetPeer> GetPeers() => m_peers;

    public List<ZNetPeer> GetConnectedPeers() => m_peers.FindAll(peer => peer.IsReady());

    public ZNetPeer GetPeer(long uid) => m_peers.Find(peer => peer.m_uid == uid);

    // This peer is the server, so it has no server peer.
    public ZNetPeer GetServerPeer() => null;

    public void SetCharacterID(ZDOID id) => LocalPlayerCharacterID = id;

    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    // Where the local character stands, or else the position last set.
    public Vector3 GetReferencePosition()
    {
        GameObject character = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(LocalPlayerCharacterID) : null;
        return character != null ? character.transform.position : m_referencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance() =>
        new SimulationDistance { NearSimulationDistance = m_nearSimulationDistance };

    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> players = new List<PlayerInfo>();
        ZDO local = ZDOMan.instance?.GetZDO(LocalPlayerCharacterID);
        if (local != null)
        {
            players.Add(new PlayerInfo
            {
                m_name = local.GetString(ZDOVars.s_playerName),
                m_characterID = LocalPlayerCharacterID,
                m_position = local.GetPosition()
            });
        }
        foreach (ZNetPeer peer in GetConnectedPeers())
        {
            players.Add(new PlayerInfo { m_name = peer.m_playerName, m_characterID = peer.m_characterID, m_position = peer.m_refPos });
        }
        return players;
    }

    public bool IsSaving() => m_saving;

    // Saves the world's ZDOs (into ZDOMan.m_saveData) before the session ends.
    public void Save()
    {
        m_saving = true;
        m_zdoMan?.PrepareSave();
        m_saving = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Shutdown()
    {
        Save();
        m_zdoMan?.ShutDown();
        m_zdoMan = null;
        m_routedRpc = null;
        ZRoutedRpc.instance = null;
        if (instance == this)
            instance = null;
    }
}
