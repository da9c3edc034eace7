// Stand-in for Vagon, a type of the game: a cart, listed while it exists, moved through its rigidbody.
using System.Collections.Generic;
using UnityEngine;

public partial class Vagon : MonoBehaviour
{
    public static List<Vagon> m_instances = new List<Vagon>();

    public Rigidbody m_body;

    private void Awake()
    {
        m_body = GetComponent<Rigidbody>();
        m_instances.Add(this);
    }

    private void OnDestroy() => m_instances.Remove(this);
}
