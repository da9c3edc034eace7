// Stand-in for ZSyncAnimation, a type of the game: sets a character's animator parameters.
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetBool(string name, bool value)
    {
        if (m_animator != null)
            m_animator.SetBool(name, value);
    }

    public void SetBool(int hash, bool value)
    {
        if (m_animator != null)
            m_animator.SetBool(hash, value);
    }

    public void SetFloat(int hash, float value)
    {
        if (m_animator != null)
            m_animator.SetFloat(hash, value);
    }

    public void SetTrigger(string name)
    {
        if (m_animator != null)
            m_animator.SetTrigger(name);
    }
}
