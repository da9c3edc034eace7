// Stand-in for ZSyncAnimation, a type of the game: sets a character's animator values (and would share them over the network).
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    public void SetFloat(int hash, float value)
    {
        if (m_animator != null) m_animator.SetFloat(hash, value);
    }

    public void SetFloat(string name, float value) => SetFloat(GetHash(name), value);

    public void SetBool(int hash, bool value)
    {
        if (m_animator != null) m_animator.SetBool(hash, value);
    }

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);

    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(name);
    }
}
