// Stand-in for UnityEngine.Object, the base of every engine object: a name, an id, Instantiate and Destroy,
// and `== null` / `if (obj)` false once destroyed.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Object
    {
        static int s_nextId;
        // Destroy waits for the end of the frame (or for its delay); DestroyImmediate does not.
        static readonly List<(Object target, float at)> s_pendingDestroy = new List<(Object, float)>();

        readonly int m_InstanceID = --s_nextId;
        internal string m_Name = string.Empty;
        internal bool m_Destroyed;

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value;
                else m_Name = value;
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        static bool Alive(Object o) => (object)o != null && !o.m_Destroyed;

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = !Alive(x), yNull = !Alive(y);
            if (xNull || yNull) return xNull && yNull || ReferenceEquals(x, y);
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => Alive(exists);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);
        public override int GetHashCode() => m_InstanceID;
        public override string ToString() => Alive(this) ? $"{name} ({GetType().FullName})" : "null";

        public static void Destroy(Object obj, float t = 0f)
        {
            if (!Alive(obj)) return;
            s_pendingDestroy.Add((obj, Time.time + t));
        }

        /// <summary>
        /// allowDestroyingAssets is ignored here and nothing is treated as an asset, while the
        /// engine refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (Alive(obj)) obj.DestroyNow();
        }

        // Marks this object destroyed; GameObject and Component also take themselves out of the scene.
        internal virtual void DestroyNow() => m_Destroyed = true;

        // End of a frame: runs every Destroy whose time has come.
        internal static void FlushDestroys()
        {
            for (int i = 0; i < s_pendingDestroy.Count; i++)
            {
                var (target, at) = s_pendingDestroy[i];
                if (at > Time.time) continue;
                s_pendingDestroy.RemoveAt(i--);
                if (Alive(target)) target.DestroyNow();
            }
        }

        public static T Instantiate<T>(T original) where T : Object => ObjectCopy.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => ObjectCopy.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            ObjectCopy.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            ObjectCopy.Instantiate(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            ObjectCopy.Instantiate(original, parent, false, position, rotation);

        // Active objects only, like the engine's default.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in GameObject.s_All.ToArray())
            {
                if (!Alive(go) || !go.activeInHierarchy) continue;
                if (go is T whole) { found.Add(whole); continue; }
                foreach (Component c in go.m_Components)
                    if (c is T t && Alive(c)) found.Add(t);
            }
            if (sortMode == FindObjectsSortMode.InstanceID) found.Sort((a, b) => a.GetInstanceID().CompareTo(b.GetInstanceID()));
            return found.ToArray();
        }
    }
}
