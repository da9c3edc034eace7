// Stand-in for ZNet, a type of the game: this game is the server, and each of its peers is another player's game
// held in the same process (one world, one ZDOMan), which RunAs runs code in. Awake makes the world's ZDOMan and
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
    public ZDOID LocalPlayerCharacterID => m_running != null ? m_running.m_characterID : m_characterID;

    public ZRoutedRpc m_routedRpc;
    public ZDOMan m_zdoMan;
    private bool m_saving;
    private ZDOID m_characterID = ZDOID.None;
    // This server as its peers know it, and the peer whose game runs now (null: the server's own).
    private readonly ZNetPeer m_serverPeer = new ZNetPeer { m_server = true };
    private ZNetPeer m_running;

    public void Awake()
    {
        instance = this;
        if (m_world == null)
            m_world = new World("World");
        WorldGenerator.Initialize(m_world);
        m_routedRpc = new ZRoutedRpc(true);
        // Any non-zero id: this session's peer id and the owner of what it creates.
        m_serverPeer.m_uid = new System.Random().NextInt64(1L, long.MaxValue);
        m_zdoMan = new ZDOMan(m_serverPeer.m_uid);
    }

    public void Update()
    {
        m_netTime += Time.deltaTime;
        m_zdoMan?.Update(Time.deltaTime);
    }

    public static long GetUID() => ZDOMan.GetSessionID();

    public bool IsServer() => m_running == null;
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

    public ZNetPeer GetServerPeer() => IsServer() ? null : m_serverPeer;

    // A peer's game tells the server its character.
    public void SetCharacterID(ZDOID id)
    {
        if (m_running != null)
            m_running.m_characterID = id;
        else
            m_characterID = id;
    }

    // Runs code in the game of the peer with this uid (the server's own game for the server's uid): meanwhile the
    // session's id, the local character and player, and who is server are that game's.
    public void RunAs(long uid, Action act)
    {
        if (uid == ZDOMan.GetSessionID())
        {
            act();
            return;
        }
        ZNetPeer running = m_running;
        long session = ZDOMan.GetSessionID();
        Player local = Player.m_localPlayer;
        m_running = uid == m_serverPeer.m_uid ? null : GetPeer(uid);
        ZDOMan.s_sessionID = uid;
        GameObject body = ZNetScene.instance?.FindInstance(LocalPlayerCharacterID);
        Player.m_localPlayer = body != null ? body.GetComponent<Player>() : null;
        try
        {
            act();
        }
        finally
        {
            m_running = running;
            ZDOMan.s_sessionID = session;
            Player.m_localPlayer = local;
        }
    }

    public void SetReferencePosition(Vector3 position) => m_referencePosition = position;

    // Where the local character stands, or else the position last set.
    public Vector3 GetReferencePosition()
    {
        GameObject character = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(LocalPlayerCharacterID) : null;
        return character != null ? character.transform.position : m_referencePosition;
    }

    public SimulationDistance GetSyncedSimulationDistance() =>
        new SimulationDistance { NearSimulationDistance = m_nearSimulationDistance };

    // The server's list, as its peers get it too: its own character, then each peer's.
    public List<PlayerInfo> GetPlayerList()
    {
        List<PlayerInfo> players = new List<PlayerInfo>();
        ZDO local = ZDOMan.instance?.GetZDO(m_characterID);
        if (local != null)
        {
            players.Add(new PlayerInfo
            {
                m_name = local.GetString(ZDOVars.s_playerName),
                m_characterID = m_characterID,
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
