// Stand-in for SmokeSpawner, a type of the game: lets a fire's smoke out; blocked when something solid sits right above it.
using UnityEngine;

public partial class SmokeSpawner : MonoBehaviour
{
    public float m_testHeight = 0.8f;

    public bool IsBlocked() => Physics.Raycast(transform.position, Vector3.up, m_testHeight);
}
