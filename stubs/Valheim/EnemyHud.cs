// Stand-in for EnemyHud, a type of the game: decides which characters get a health bar.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class EnemyHud : MonoBehaviour
{
    public static EnemyHud instance;

    public float m_maxShowDistance = 10f;

    public void Awake() => instance = this;

    // Shown when visible and near the reference position.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TestShow(Character c, bool isVisible)
    {
        if (c == null || !isVisible || ZNet.instance == null)
            return false;
        return Vector3.Distance(c.transform.position, ZNet.instance.GetReferencePosition()) <= m_maxShowDistance;
    }
}
