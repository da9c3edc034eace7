// Stand-in for ZSyncAnimation, a type of the game: sets a character's animator values and shares them through its ZDO.
using UnityEngine;

public partial class ZSyncAnimation : MonoBehaviour
{
    public Animator m_animator;
    private ZNetView m_nview;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>();
        m_nview = GetComponent<ZNetView>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    private ZDO SharedZDO() => m_nview != null && m_nview.IsValid() && m_nview.IsOwner() ? m_nview.GetZDO() : null;

    public void SetFloat(int hash, float value) => SharedZDO()?.Set(hash, value);

    public void SetBool(string name, bool value)
    {
        int hash = GetHash(name);
        if (m_animator != null) m_animator.SetBool(hash, value);
        SharedZDO()?.Set(hash, value);
    }

    public void SetTrigger(string name)
    {
        if (m_animator != null) m_animator.SetTrigger(GetHash(name));
    }
}
