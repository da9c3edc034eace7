// Stand-in for UnityEngine.Component, a type of the Unity engine: a part of a GameObject; looks up its siblings,
// children and parents.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_GameObject.GetComponentInParent(type, includeInactive);

        // The engine keeps a GameObject's Transform until the GameObject goes.
        internal override void DestroyNow()
        {
            // A Transform whose GameObject still lives is skipped silently here, whereas Unity
            // logs an error saying a Transform can't be destroyed.
            if (m_Destroyed || this is Transform && m_GameObject != null && !m_GameObject.m_Destroyed) return;
            if (this is MonoBehaviour behaviour) behaviour.Retire();
            m_GameObject?.m_Components.Remove(this);
            m_Destroyed = true;
        }
    }
}
