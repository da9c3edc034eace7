// Stand-in for UnityEngine.Physics, a type of the Unity engine: casts, overlaps and checks test each enabled collider on
// an active object by its world bounds (an axis-aligned box; there is no ground or other geometry), filtered by the
// layer mask and the trigger rule; which collider pairs ignore each other is kept.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;

        static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

        // Every collider made; the destroyed ones leave when the scene is next read.
        static readonly List<Collider> s_Colliders = new List<Collider>();
        // Those on active objects, found again once a collider is added or an object turns active or inactive.
        static readonly List<Collider> s_Active = new List<Collider>();
        static bool s_Changed;

        // One collider as the queries of a frame see it.
        struct Entry
        {
            internal Collider collider;
            internal int layerBit;
            internal Bounds bounds;
            internal Vector3 min, max;
        }

        // The active colliders' layers and world bounds, worked out once a frame (and again after a change or
        // SyncTransforms), as the engine moves its physics scene once a simulation step.
        static Entry[] s_Scene = new Entry[64];
        static int s_SceneCount;
        static int s_SceneFrame = -1;

        public static bool queriesHitTriggers { get; set; } = true;

        internal static void Add(Collider collider)
        {
            s_Colliders.Add(collider);
            Changed();
        }

        internal static void Changed()
        {
            s_Changed = true;
            s_SceneFrame = -1;
        }

        static Entry[] Scene()
        {
            if (s_SceneFrame == Time.frameCount) return s_Scene;
            s_SceneFrame = Time.frameCount;
            if (s_Changed)
            {
                s_Changed = false;
                s_Colliders.RemoveAll(c => c.m_Destroyed || c.gameObject == null);
                s_Active.Clear();
                foreach (Collider c in s_Colliders)
                    if (c.gameObject.activeInHierarchy) s_Active.Add(c);
            }
            s_Active.RemoveAll(c => c.m_Destroyed);
            if (s_Scene.Length < s_Active.Count) s_Scene = new Entry[s_Active.Count * 2];
            s_SceneCount = s_Active.Count;
            for (int i = 0; i < s_SceneCount; i++)
            {
                Collider c = s_Active[i];
                Bounds bounds = c.bounds;
                s_Scene[i] = new Entry { collider = c, layerBit = 1 << c.gameObject.layer, bounds = bounds, min = bounds.min, max = bounds.max };
            }
            return s_Scene;
        }

        // Whether a query with this trigger rule sees the collider as it is now.
        static bool Seen(Collider c, QueryTriggerInteraction triggers) =>
            !c.m_Destroyed && c.enabled && c.m_GameObject.activeInHierarchy
            && (!c.isTrigger || triggers == QueryTriggerInteraction.Collide || triggers == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        static Collider[] Overlapping(int layerMask, QueryTriggerInteraction triggers, Func<Bounds, bool> touches)
        {
            var found = new List<Collider>();
            Entry[] scene = Scene();
            for (int i = 0; i < s_SceneCount; i++)
                if ((layerMask & scene[i].layerBit) != 0 && touches(scene[i].bounds) && Seen(scene[i].collider, triggers))
                    found.Add(scene[i].collider);
            return found.ToArray();
        }

        // Where a ray enters the box from lo to hi within maxDistance, and the face it enters by. A ray starting inside
        // meets nothing, unless it is a sweep: then the box is met at distance 0, with no point and the normal against it.
        internal static bool Enter(in Vector3 lo, in Vector3 hi, in Vector3 origin, in Vector3 direction, float maxDistance, bool sweep,
            out float distance, out Vector3 normal)
        {
            distance = 0f;
            normal = default;
            if (origin.x >= lo.x && origin.x <= hi.x && origin.y >= lo.y && origin.y <= hi.y && origin.z >= lo.z && origin.z <= hi.z)
            {
                normal = -direction;
                return sweep;
            }
            float far = maxDistance;
            int axis = -1;
            if (!Slab(origin.x, direction.x, lo.x, hi.x, 0, ref distance, ref far, ref axis)
                || !Slab(origin.y, direction.y, lo.y, hi.y, 1, ref distance, ref far, ref axis)
                || !Slab(origin.z, direction.z, lo.z, hi.z, 2, ref distance, ref far, ref axis) || axis < 0)
                return false;
            normal[axis] = direction[axis] > 0f ? -1f : 1f;
            return true;
        }

        // One axis of the slab test: narrows [near, far] to where the ray lies between lo and hi on it.
        static bool Slab(float origin, float direction, float lo, float hi, int i, ref float near, ref float far, ref int axis)
        {
            if (direction > -1e-7f && direction < 1e-7f) return origin >= lo && origin <= hi;
            float t0 = (lo - origin) / direction, t1 = (hi - origin) / direction;
            if (t0 > t1) (t0, t1) = (t1, t0);
            if (t0 > near)
            {
                near = t0;
                axis = i;
            }
            if (t1 < far) far = t1;
            return near <= far;
        }

        // A ray from origin against every box grown by `grow` on each side (a sphere or capsule sweep when grown): the
        // nearest hit, and every hit into `all` when given.
        static bool Cast(Vector3 origin, Vector3 direction, Vector3 grow, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers, List<RaycastHit> all, out RaycastHit nearest)
        {
            nearest = default;
            direction = direction.normalized;
            bool sweep = grow != Vector3.zero, any = false;
            Entry[] scene = Scene();
            for (int i = 0; i < s_SceneCount; i++)
            {
                ref Entry e = ref scene[i];
                float distance;
                Vector3 normal;
                if ((layerMask & e.layerBit) == 0
                    || !Enter(e.min - grow, e.max + grow, origin, direction, maxDistance, sweep, out distance, out normal)
                    || !Seen(e.collider, triggers))
                    continue;
                Vector3 point = sweep && distance == 0f ? Vector3.zero : origin + direction * distance - Vector3.Scale(normal, grow);
                var hit = new RaycastHit { m_Collider = e.collider, point = point, normal = normal, distance = distance };
                all?.Add(hit);
                if (!any || distance < nearest.distance) nearest = hit;
                any = true;
            }
            return any;
        }

        static RaycastHit[] CastAll(Vector3 origin, Vector3 direction, Vector3 grow, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers)
        {
            var all = new List<RaycastHit>();
            Cast(origin, direction, grow, maxDistance, layerMask, triggers, all, out _);
            return all.ToArray();
        }

        static int Fill<T>(IList<T> found, T[] results)
        {
            int count = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < count; i++) results[i] = found[i];
            return count;
        }

        // The size along each world axis of a box whose turned sides are x, y and z.
        internal static Vector3 Span(Vector3 x, Vector3 y, Vector3 z) => Vector3.Max(x, -x) + Vector3.Max(y, -y) + Vector3.Max(z, -z);

        // A capsule's half size along each axis, from the middle of its two end spheres.
        static Vector3 CapsuleGrow(Vector3 point1, Vector3 point2, float radius) =>
            Vector3.Max(point1 - point2, point2 - point1) * 0.5f + Vector3.one * radius;

        // Whether the segment between two points comes within the radius of the box (of the box grown by it).
        static bool Touches(Bounds box, Vector3 from, Vector3 to, float radius)
        {
            Vector3 grow = Vector3.one * radius, along = to - from;
            float length = along.magnitude;
            box.Expand(grow * 2f);
            return box.Contains(from) || length > 0f && Enter(box.min, box.max, from, along / length, length, false, out _, out _);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, direction, Vector3.zero, maxDistance, layerMask, queryTriggerInteraction);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = Mathf.Infinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            CastAll(origin, direction, Vector3.one * radius, maxDistance, layerMask, queryTriggerInteraction);

        // The capsule sweeps from the middle of its end spheres.
        public static int CapsuleCastNonAlloc(Vector3 point1, Vector3 point2, float radius, Vector3 direction, RaycastHit[] results,
            float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(CastAll((point1 + point2) * 0.5f, direction, CapsuleGrow(point1, point2, radius), maxDistance, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(layerMask, queryTriggerInteraction, box => box.SqrDistance(position) <= radius * radius);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);

        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Overlapping(layerMask, queryTriggerInteraction, box => Touches(box, point0, point1, radius));

        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);

        // The turned box's own axis-aligned bounds stand for it.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Vector3 x = orientation * new Vector3(halfExtents.x, 0f, 0f), y = orientation * new Vector3(0f, halfExtents.y, 0f),
                z = orientation * new Vector3(0f, 0f, halfExtents.z);
            var query = new Bounds(center, Span(x, y, z) * 2f);
            return Overlapping(layerMask, queryTriggerInteraction, box => box.Intersects(query));
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layermask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (ignore) s_Ignored.Add(Pair(collider1, collider2));
            else s_Ignored.Remove(Pair(collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider collider1, Collider collider2) => s_Ignored.Contains(Pair(collider1, collider2));

        static (int, int) Pair(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // Transforms moved since the frame began are seen by the next query.
        public static void SyncTransforms() => s_SceneFrame = -1;
    }
}
