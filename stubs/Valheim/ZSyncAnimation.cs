// Stand-in for ZSyncAnimation, a type of the game: sets a character's animator parameters; floats travel in
// the character's ZDO, as the game syncs them.
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    private ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    public static int GetHash(string name) => name.GetStableHashCode();

    public void SetBool(string name, bool value)
    {
        if (m_animator != null)
            m_animator.SetBool(Animator.StringToHash(name), value);
    }

    public void SetTrigger(string name)
    {
        if (m_animator != null)
            m_animator.SetTrigger(Animator.StringToHash(name));
    }

    public void SetFloat(int hash, float value)
    {
        if (m_nview != null && m_nview.IsValid())
            m_nview.GetZDO().Set(hash, value);
    }
}
