// Stand-in for RandomEvent, a type of the game: one random event, where it is and how far it reaches.
using UnityEngine;

public partial class RandomEvent
{
    public string m_name;
    public Vector3 m_pos;
    public float m_eventRange = 96f;
}
