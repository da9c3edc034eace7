using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// One chop "thing": a standing TreeBase, a fallen-but-unsplit TreeLog, or a
    /// leftover stump or other <see cref="Destructible"/> (stubs, brush, and extra
    /// resource trees explicitly listed in <see cref="InnConfig.ExtraTreeList"/>).
    /// All of them take hits through a <c>Damage(HitData)</c> call, so one loop can
    /// chop them.
    /// </summary>
    internal sealed class ChopTarget
    {
        private readonly TreeBase _tree;
        private readonly TreeLog _log;
        private readonly Destructible _stump;
        // Lazily resolved collider for aiming: the enabled, non-trigger collider with
        // the largest bounds volume. If none exists the base point is used.
        private UnityEngine.Collider _aimCollider;
        private bool _aimColliderResolved;

        // Stable per-prefab name captured once at construction, so the view can draw
        // a worked tree's name without a lookup once per target per frame.
        internal readonly string TreeName;

        // Extra room, in metres, around a tree's collider bounds when checking for
        // placed build pieces.
        private const float BuiltOnMargin = 0.5f;

        // Computed once at construction for the same reason. IsStandingTree tells a
        // standing tree apart from logs and stumps.
        internal ChopTarget(TreeBase tree) { _tree = tree; TreeName = tree != null ? CropCatalog.CleanPrefabName(tree.gameObject.name) : null; }
        /// <summary>
        /// Only the TreeBase constructor sets TreeName. A log or stump target, or one built from a
        /// null tree, is never a standing tree.
        /// </summary>
        internal bool IsStandingTree => TreeName != null;

        internal ChopTarget(TreeLog log) { _log = log; }
        internal ChopTarget(Destructible stump) { _stump = stump; }

        internal bool IsLog => _log != null;
        internal bool IsStump => _stump != null;
        internal GameObject GameObject =>
            _tree != null ? _tree.gameObject : _log != null ? _log.gameObject : _stump != null ? _stump.gameObject : null;
        /// <summary>
        /// 0 means the target's GameObject is gone.
        /// </summary>
        internal int InstanceId => GameObject != null ? GameObject.GetInstanceID() : 0;
        /// <summary>
        /// Reads the transform without a null check, so call this only while GameObject is
        /// non-null.
        /// </summary>
        internal Vector3 Center => GameObject.transform.position;
        internal int MinToolTier =>
            _tree != null ? _tree.m_minToolTier :
            _log != null ? _log.m_minToolTier :
            _stump != null ? _stump.m_minToolTier : 0;

        internal bool IsValid()
        {
            var go = GameObject;
            // Only standing trees are checked against NeverCut. Logs and stumps are always valid
            // while active.
            return go != null && go.activeInHierarchy &&
                   (_tree == null || !SettlementMarks.NeverCut(_tree));
        }

        /// <summary>The nearest point of this target's geometry to <paramref name="from"/>,
        /// for range gating and the progress plate. A tree's GameObject origin is its
        /// base, so measuring to it isn't how close you feel you're standing.
        /// We prefer the aim collider; if none exists we fall back to the base point.
        /// A concave mesh collider is measured against its bounds instead, since
        /// <c>ClosestPoint</c> does not support it.</summary>
        internal Vector3 ClosestPoint(Vector3 from)
        {
            var go = GameObject;
            if (go == null) return from;

            var collider = ResolveAimCollider(go);
            if (collider == null) return go.transform.position;

            if (collider is MeshCollider meshCollider && !meshCollider.convex)
                return collider.ClosestPointOnBounds(from);
            return collider.ClosestPoint(from);
        }

        // Picks the enabled, non-trigger collider with the largest bounds volume and
        // caches it; a missing result is looked up again on the next call.
        private Collider ResolveAimCollider(GameObject go)
        {
            // A cached collider that has been destroyed compares equal to null under Unity's
            // overloaded ==, so it is looked up again rather than returned.
            if (_aimColliderResolved && _aimCollider != null) return _aimCollider;

            _aimColliderResolved = true;
            _aimCollider = null;
            // Starts below zero so a flat collider with zero volume, such as bounds of 2 x 0 x 2,
            // still wins over having no collider at all.
            float bestReach = -1f;
            foreach (var collider in go.GetComponentsInChildren<Collider>(false))
            {
                if (collider == null || collider.isTrigger || !collider.enabled) continue;
                Vector3 size = collider.bounds.size;
                float reach = size.x * size.y * size.z;
                if (reach > bestReach) { _aimCollider = collider; bestReach = reach; }
            }
            return _aimCollider;
        }

        /// <summary>Remaining health, read straight from the <c>ZNetView</c>'s ZDO.
        /// If the view is missing or no longer valid, the target's configured
        /// health is returned instead.</summary>
        internal float ReadHealth()
        {
            var nview = _tree != null ? _tree.m_nview :
                        _log != null ? _log.m_nview :
                        _stump != null ? _stump.m_nview : null;
            float maxHealth = _tree != null ? _tree.m_health :
                              _log != null ? _log.m_health :
                              _stump != null ? _stump.m_health : 0f;
            if (nview == null || !nview.IsValid()) return maxHealth;
            // A ZDO that has never stored a health value reads as full health.
            return nview.GetZDO().GetFloat(ZDOVars.s_health, maxHealth);
        }

        internal void Damage(HitData hit)
        {
            if (_tree != null) _tree.Damage(hit);
            else if (_log != null) _log.Damage(hit);
            else _stump?.Damage(hit);
        }

        /// <summary>A tree leftover — a stub or stump that is neither a
        /// <see cref="TreeBase"/> nor a <see cref="TreeLog"/>. Detected by name
        /// (<c>stub</c> or <c>stump</c> in the prefab name).</summary>
        internal static bool IsTreeStump(Destructible destructible)
        {
            // Trees and logs are rejected before the name test, so a tree whose prefab name
            // contains "stump" is never counted as a leftover.
            if (destructible == null ||
                destructible.GetComponent<TreeBase>() != null ||
                destructible.GetComponent<TreeLog>() != null) return false;
            // Lower-casing with the invariant culture keeps "Stub" and "STUMP" matching under any
            // locale.
            string name = MaterialFilters.PrefabName(destructible.gameObject).ToLowerInvariant();
            return name.Contains("stub") || name.Contains("stump");
        }

        internal static bool Listed(ConfigList list, GameObject go)
            => go != null && list.Contains(MaterialFilters.PrefabName(go));

        /// <summary>A config-listed resource tree that is NOT a <see cref="TreeBase"/>
        /// (and not a TreeLog). Skips Destructibles whose chop damage modifier is
        /// Immune or Ignore, since chopping can't work on those.</summary>
        internal static bool IsListedTree(Destructible destructible)
        {
            if (destructible == null ||
                destructible.GetComponent<TreeBase>() != null ||
                destructible.GetComponent<TreeLog>() != null) return false;
            var chopMod = destructible.m_damages.m_chop;
            if (chopMod == HitData.DamageModifier.Immune ||
                chopMod == HitData.DamageModifier.Ignore) return false;
            return Listed(InnConfig.ExtraTreeList, destructible.gameObject);
        }

        /// <summary>A brush shrub — a Destructible named "bush" or "shrub", with no
        /// berries (no "berr" in the name and no <see cref="Pickable"/> child), not a
        /// tree or log, and not immune to chopping. A shrub placed by the player as a
        /// build piece is skipped so the player's decor stays safe.</summary>
        internal static bool IsBrush(Destructible destructible)
        {
            if (destructible == null) return false;
            string name = MaterialFilters.PrefabName(destructible.gameObject).ToLowerInvariant();
            if (!name.Contains("bush") && !name.Contains("shrub")) return false;
            // "berr" catches both "berry" and "berries".
            if (name.Contains("berr") ||
                destructible.GetComponent<TreeBase>() != null ||
                destructible.GetComponent<TreeLog>() != null ||
                destructible.GetComponentInChildren<Pickable>() != null ||
                destructible.m_damages.m_chop == HitData.DamageModifier.Immune ||
                destructible.m_damages.m_chop == HitData.DamageModifier.Ignore) return false;
            // Player-placed shrubs are build pieces.
            var piece = destructible.GetComponent<Piece>();
            // A shrub without a Piece component is wild and always counts as brush.
            return piece == null || !piece.IsPlacedByPlayer();
        }

        // Physics.OverlapBox query layers for "something built sits under this tree's
        // spread": the "piece" and "piece_nonsolid" layers.
        private static readonly int BuiltLayers = LayerMask.GetMask("piece", "piece_nonsolid");

        /// <summary>Never-chop guard: a <see cref="TreeBase"/> whose combined collider
        /// bounds, grown by <see cref="BuiltOnMargin"/> metres, box-overlap any piece
        /// placed by the player. Any overlap at all counts.</summary>
        internal static bool CarriesSomethingBuilt(TreeBase tree)
        {
            if (tree == null) return false;
            // The default Bounds is a zero box at the world origin. Encapsulating into it would
            // stretch the box to the origin, so the first collider's bounds replace it instead.
            var bounds = default(Bounds);
            bool have = false;
            foreach (var collider in tree.GetComponentsInChildren<Collider>())
            {
                // Unlike the aim collider search, disabled colliders still count toward the spread
                // here.
                if (collider == null || collider.isTrigger) continue;
                if (!have) { bounds = collider.bounds; have = true; }
                else bounds.Encapsulate(collider.bounds);
            }
            if (!have) return false;
            // Extents are half sizes. Bounds of 2 x 10 x 2 give extents (1, 5, 1), and with the
            // margin the half extents become (1.5, 5.5, 1.5), a 3 x 11 x 3 query box.
            Vector3 halfExtents = bounds.extents + Vector3.one * BuiltOnMargin;
            // An identity rotation keeps the box axis-aligned, which matches the world-space
            // bounds it was built from.
            foreach (var hit in Physics.OverlapBox(bounds.center, halfExtents, Quaternion.identity, BuiltLayers))
            {
                // The hit collider may sit on a child of the piece, so the Piece is searched for
                // upward.
                var piece = hit != null ? hit.GetComponentInParent<Piece>() : null;
                if (piece != null && piece.IsPlacedByPlayer()) return true;
            }
            return false;
        }
    }
}
