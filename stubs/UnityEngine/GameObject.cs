// Stand-in for UnityEngine.GameObject, a type of the Unity engine: a named object with a Transform, components and an
// active flag; adding a script to an active object wakes it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        // Every GameObject not yet destroyed.
        internal static readonly List<GameObject> s_All = new List<GameObject>();

        internal readonly List<Component> m_Components = new List<Component>();
        bool m_ActiveSelf = true;
        bool m_Dying;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, typeof(Transform), false) { }

        public GameObject(string name, params Type[] components) : this(name, FindTransformType(components), false)
        {
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        // A bare object: its Transform and nothing else; Instantiate fills it before anything wakes.
        internal GameObject(string name, Type transformType, bool unused)
        {
            m_Name = name;
            var t = (Transform)Activator.CreateInstance(transformType, true);
            t.m_GameObject = this;
            m_Components.Add(t);
            transform = t;
            s_All.Add(this);
        }

        static Type FindTransformType(Type[] components) =>
            Array.Find(components ?? Type.EmptyTypes, t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);

        public Transform transform { get; private set; }
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is kept as the layer in this stub, unlike Unity, which accepts only layers 0 to
        /// 31 and logs an error for others.
        /// </summary>
        public int layer { get; set; }
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && (transform.m_Parent == null || transform.m_Parent.m_GameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) Refresh();
        }

        // Tells the scripts here and below, and the physics scene, that the active state may have changed.
        internal void Refresh()
        {
            Physics.Changed();
            foreach (Component c in m_Components.ToArray())
                if (c is MonoBehaviour behaviour) behaviour.Refresh();
            foreach (Transform child in transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) child.m_GameObject.Refresh();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Attributes other than RequireComponent are ignored in this stub, so a second component
        /// of a type marked DisallowMultipleComponent is still added, where Unity refuses it and
        /// returns null.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type type in new[] { required.m_Type0, required.m_Type1, required.m_Type2 })
                    if (type != null && GetComponent(type) == null) AddComponent(type);
            Component component = Attach(componentType);
            if (component is MonoBehaviour behaviour) behaviour.Refresh();
            return component;
        }

        // Puts a new component here without waking it; a Transform kind replaces the Transform.
        internal Component Attach(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType, true);
            component.m_GameObject = this;
            // Any Transform kind, a plain Transform included, replaces the current Transform in
            // this stub, while Unity refuses to add a second plain Transform and returns null.
            if (component is Transform replacement)
            {
                Transform old = transform;
                replacement.TakeOver(old);
                m_Components[m_Components.IndexOf(old)] = replacement;
                old.m_Destroyed = true;
                transform = replacement;
            }
            else m_Components.Add(component);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T found) return found;
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (type.IsInstanceOfType(c)) return c;
            return null;
        }

        public T[] GetComponents<T>()
        {
            var found = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t) found.Add(t);
            return found.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(includeInactive, found, true);
            return found.Count > 0 ? found[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(includeInactive, found, false);
            return found.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            Collect(includeInactive, results, false);
        }

        // Depth first, this object first.
        bool Collect<T>(bool includeInactive, List<T> found, bool firstOnly)
        {
            if (!includeInactive && !activeInHierarchy) return false;
            foreach (Component c in m_Components)
                if (c is T t)
                {
                    found.Add(t);
                    if (firstOnly) return true;
                }
            foreach (Transform child in transform.m_Children)
                if (child.m_GameObject.Collect(includeInactive, found, firstOnly) && firstOnly) return true;
            return false;
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                {
                    T found = t.m_GameObject.GetComponent<T>();
                    if (found != null) return found;
                }
            return default;
        }

        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.activeInHierarchy)
                {
                    Component found = t.m_GameObject.GetComponent(type);
                    if (found != null) return found;
                }
            return null;
        }

        // Goes with its children and components: scripts get OnDisable and OnDestroy.
        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Dying) return;
            m_Dying = true;
            foreach (Transform child in transform.m_Children.ToArray())
                child.m_GameObject.DestroyNow();
            for (int i = m_Components.Count - 1; i >= 0; i--)
                if (m_Components[i] is MonoBehaviour behaviour) behaviour.Retire();
            foreach (Component c in m_Components) c.m_Destroyed = true;
            transform.Detach();
            s_All.Remove(this);
            m_Destroyed = true;
        }
    }
}
