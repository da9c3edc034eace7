// Stand-in for ZNetPeer, a type of the game: a connected peer as the server knows it (here another player's game
// held in the same process, see ZNet.RunAs).
using UnityEngine;

public partial class ZNetPeer
{
    public ISocket m_socket;
    public long m_uid;
    public bool m_server;
    public Vector3 m_refPos = Vector3.zero;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";

    public bool IsReady() => m_uid != 0L;
}
