// Stand-in for Ladder, a type of the game: takes whoever uses it within reach up to its target point.
using UnityEngine;

public partial class Ladder : MonoBehaviour
{
    public Transform m_targetPos;
    public float m_useDistance = 2f;

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null || m_targetPos == null)
            return false;
        if (Vector3.Distance(character.transform.position, transform.position) > m_useDistance)
            return false;
        character.transform.position = m_targetPos.position;
        character.transform.rotation = m_targetPos.rotation;
        return true;
    }
}
