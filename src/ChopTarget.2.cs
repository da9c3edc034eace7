/*
 * Wraps one of three choppable kinds, a standing tree, a fallen log or a stump, behind one target
 * so callers can aim, read health and apply hits without branching on the kind. Each constructor
 * sets at most one backing reference, and every accessor uses the first non-null one in tree, log,
 * stump order. Aiming uses the largest usable collider, found once and cached. Static helpers
 * decide whether a Destructible counts as a stump and whether player-placed pieces sit on or near
 * a tree.
 */
using System;
using UnityEngine;

namespace Innangard
{
    internal sealed class ChopTarget
    {
        private readonly TreeBase _tree;
        private readonly TreeLog _log;
        private readonly Destructible _stump;

        private Collider _aimCollider;
        private bool _aimColliderResolved;

        internal readonly string TreeName;

        private const float BuiltOnMargin = 0.5f;
        /// <summary>
        /// Covers both solid and non-solid build pieces for the overlap test.
        /// </summary>
        private static readonly int BuiltLayers = LayerMask.GetMask("piece", "piece_nonsolid");

        internal ChopTarget(TreeBase tree)
        {
            _tree = tree;
            // TreeName stays null for logs and stumps, so IsStandingTree is false for them.
            TreeName = tree != null ? CropCatalog.CleanPrefabName(tree.gameObject.name) : null;
        }

        internal bool IsStandingTree => TreeName != null;

        internal ChopTarget(TreeLog log) => _log = log;

        internal ChopTarget(Destructible stump) => _stump = stump;

        internal bool IsLog => _log != null;

        internal bool IsStump => _stump != null;

        internal GameObject GameObject
            => _tree != null ? _tree.gameObject
                : _log != null ? _log.gameObject
                : _stump != null ? _stump.gameObject : null;

        /// <summary>
        /// Zero stands for a missing or destroyed object.
        /// </summary>
        internal int InstanceId
            => GameObject != null ? GameObject.GetInstanceID() : 0;

        /// <summary>
        /// Needs a live object, since a null GameObject throws here.
        /// </summary>
        internal Vector3 Center
            => GameObject.transform.position;

        internal int MinToolTier
            => _tree != null ? _tree.m_minToolTier
                : _log != null ? _log.m_minToolTier
                : _stump != null ? _stump.m_minToolTier : 0;

        internal bool IsValid()
        {
            GameObject go = GameObject;
            // Trees flagged by NeverCut are rejected even while alive.
            return go != null && go.activeInHierarchy
                   && (_tree == null || !SettlementMarks.NeverCut(_tree));
        }

        internal Vector3 ClosestPoint(Vector3 from)
        {
            GameObject go = GameObject;
            if (go == null) return from;

            Collider col = ResolveAimCollider(go);
            // Without a usable collider, the object's pivot is the aim point.
            if (col == null) return go.transform.position;

            // Collider.ClosestPoint only works on convex mesh colliders, so concave meshes fall
            // back to their bounding box.
            if (col is MeshCollider mesh && !mesh.convex)
                return col.ClosestPointOnBounds(from);
            return col.ClosestPoint(from);
        }

        private Collider ResolveAimCollider(GameObject go)
        {
            // A cached collider that Unity has destroyed compares as null, which forces a fresh
            // scan.
            if (_aimColliderResolved && _aimCollider != null) return _aimCollider;
            _aimColliderResolved = true;
            _aimCollider = null;

            float bestVolume = -1f;
            foreach (Collider col in go.GetComponentsInChildren<Collider>(false))
            {
                if (col == null || col.isTrigger || !col.enabled) continue;
                Vector3 s = col.bounds.size;
                float volume = s.x * s.y * s.z;
                // The strict comparison keeps the first collider on ties, and the starting value
                // of -1 lets even a zero-volume collider win. Sizes of 1x2x3 (volume 6) and then
                // 2x2x2 (volume 8) pick the second.
                if (volume <= bestVolume) continue;
                _aimCollider = col;
                bestVolume = volume;
            }

            return _aimCollider;
        }

        internal float ReadHealth()
        {
            ZNetView nview = _tree != null ? _tree.m_nview
                : _log != null ? _log.m_nview
                : _stump != null ? _stump.m_nview : null;
            float max = _tree != null ? _tree.m_health
                : _log != null ? _log.m_health
                : _stump != null ? _stump.m_health : 0f;

            // Without a valid network view, full health is reported. Otherwise the synced value is
            // used, defaulting to full when it is unset.
            if (nview == null || !nview.IsValid()) return max;
            return nview.GetZDO().GetFloat(ZDOVars.s_health, max);
        }

        internal void Damage(HitData hit)
        {
            // Only the first non-null target is hit, and an empty target does nothing.
            if (_tree != null) _tree.Damage(hit);
            else if (_log != null) _log.Damage(hit);
            else _stump?.Damage(hit);
        }

        internal static bool IsTreeStump(Destructible destructible)
        {
            if (destructible == null) return false;

            // Trees and logs that are also Destructible are excluded before the name check.
            if (destructible.GetComponent<TreeBase>() != null) return false;
            if (destructible.GetComponent<TreeLog>() != null) return false;

            string name = MaterialFilters.PrefabName(destructible.gameObject).ToLowerInvariant();
            return name.Contains("stub") || name.Contains("stump");
        }

        internal static bool CarriesSomethingBuilt(TreeBase tree)
        {
            if (tree == null) return false;

            Bounds profile = default;
            bool any = false;
            foreach (Collider col in tree.GetComponentsInChildren<Collider>())
            {
                if (col == null || col.isTrigger) continue;
                // The first collider seeds the union so that the origin-centred default bounds are
                // never included.
                if (!any) { profile = col.bounds; any = true; }
                else profile.Encapsulate(col.bounds);
            }
            if (!any) return false;

            // The axis-aligned box grows 0.5 on every side, so extents (1,4,1) become
            // (1.5,4.5,1.5).
            Vector3 half = profile.extents + Vector3.one * BuiltOnMargin;
            foreach (Collider col in Physics.OverlapBox(profile.center, half,
                                                        Quaternion.identity, BuiltLayers))
            {
                Piece piece = col != null ? col.GetComponentInParent<Piece>() : null;
                // Only pieces placed by a player count. Other pieces in the box are ignored.
                if (piece != null && piece.IsPlacedByPlayer()) return true;
            }

            return false;
        }
    }
}
