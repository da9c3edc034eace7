using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard;

/// <summary>
/// One thing a mining settler can take a swing at, seen as a single target with
/// <see cref="ChopTarget"/>. Two shapes read as one: a <see cref="MineRock5"/> deposit made of
/// separately damaged parts, and a loose boulder.
///
/// The part hit is the nearest exposed, usable one, its point found by a ray from the miner
/// towards that part's surface; the bound stays the fallback for a part with no resolvable surface.
/// </summary>
internal sealed class MineTarget
{
    /// <summary>
    /// Shared by every target and only ever added to, so a name seen on any drop table stays a rock
    /// drop for the rest of the process.
    /// </summary>
    private static readonly HashSet<string> RockDrops = new(System.StringComparer.Ordinal);
    private readonly MineRock5 _vein;
    private readonly Destructible _boulder;
    private Collider _selectedCollider;

    // Parts excluded from targeting until the stored time.
    private readonly Dictionary<Collider, float> _passedOver = new();

    internal MineTarget(MineRock5 vein)
    {
        _vein = vein;
        // A null vein passes a null table, which NoteDrops ignores.
        NoteDrops(vein != null ? vein.m_dropItems : null);
    }

    internal MineTarget(Destructible boulder)
    {
        _boulder = boulder;
        NoteDrops(boulder != null ? boulder.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed : null);
    }

    /// <summary>
    /// Whether an item's shared name is one that a mined target's drop table was seen to produce.
    /// </summary>
    internal static bool IsRockDrop(string shared) => shared != null && RockDrops.Contains(shared);

    /// <summary>
    /// Records the shared item names a target's drop table can produce.
    /// </summary>
    private static void NoteDrops(DropTable table)
    {
        if (table?.m_drops == null)
        {
            return;
        }

        foreach (DropTable.DropData drop in table.m_drops)
        {
            // Any missing link in this chain gives null, and null or empty names are not recorded.
            var shared = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name : null;
            if (!string.IsNullOrEmpty(shared))
            {
                RockDrops.Add(shared);
            }
        }
    }

    internal bool IsVein => _vein != null;

    internal GameObject GameObject => _vein != null ? _vein.gameObject :
        _boulder != null ? _boulder.gameObject : null;

    internal int InstanceId => GameObject != null ? GameObject.GetInstanceID() : 0;

    internal Vector3 Center => GameObject.transform.position;

    internal int MinToolTier => _vein != null ? _vein.m_minToolTier :
        _boulder != null ? _boulder.m_minToolTier : 0;

    internal bool IsValid()
    {
        var go = GameObject;
        if (go == null || !go.activeInHierarchy)
        {
            return false;
        }

        // A vein is judged only by its living, exposed parts that are not passed over. A boulder
        // needs positive health and at least one exposed collider.
        return _vein != null ? AnyAreaWorthHitting() :
            _boulder != null && ReadHealth() > 0f && HasExposedCollider(go);
    }

    /// <summary>
    /// Whether a destructible counts as a rock to mine: a listed extra deposit only has to take
    /// pickaxe damage; any other must take pickaxe damage while being immune to slash and chop.
    /// </summary>
    internal static bool IsMineableRock(Destructible destructible)
    {
        // A listed extra deposit skips the slash and chop immunity test, so it still counts if
        // those damage types also hurt it.
        if (InnConfig.ExtraDepositList.Any && ChopTarget.Listed(InnConfig.ExtraDepositList, destructible.gameObject))
        {
            return destructible.m_damages.m_pickaxe != HitData.DamageModifier.Immune
                && destructible.m_damages.m_pickaxe != HitData.DamageModifier.VeryResistant;
        }

        var damage = destructible.m_damages;
        return damage.m_pickaxe != HitData.DamageModifier.Immune
            && damage.m_pickaxe != HitData.DamageModifier.VeryResistant
            && damage.m_slash == HitData.DamageModifier.Immune
            && damage.m_chop == HitData.DamageModifier.Immune;
    }

    /// <summary>
    /// The nearest surface point of an exposed, living part; that part is remembered as the one to
    /// strike.
    /// </summary>
    internal Vector3 ClosestPoint(Vector3 from)
    {
        // Cleared first, so a search that finds no part leaves nothing selected, and a later
        // Damage on a vein then does nothing.
        _selectedCollider = null;
        Vector3 best = from;
        float distance = float.MaxValue;
        if (_vein != null && _vein.m_hitAreas != null)
        {
            foreach (var collider in LiveAreaColliders())
            {
                Vector3 point = SurfacePoint(collider, from);
                var gap = Vector3.Distance(point, from);
                if (gap < distance)
                {
                    _selectedCollider = collider;
                    best = point;
                    distance = gap;
                }
            }

            // A vein with no live part returns the miner's own position; a boulder falls back to
            // its centre instead.
            return _selectedCollider != null ? best : from;
        }

        var go = GameObject;
        if (go == null)
        {
            return from;
        }

        var colliders = go.GetComponentsInChildren<Collider>();
        foreach (var collider in colliders)
        {
            if (!IsUsableCollider(collider) || !IsExposed(collider))
            {
                continue;
            }

            Vector3 point = SurfacePoint(collider, from);
            var gap = Vector3.Distance(point, from);
            if (gap < distance)
            {
                _selectedCollider = collider;
                best = point;
                distance = gap;
            }
        }

        return _selectedCollider != null ? best : go.transform.position;
    }

    /// <summary>
    /// The health left in the target. For a vein this is the sum of its living parts' health.
    /// </summary>
    internal float ReadHealth()
    {
        if (_boulder != null)
        {
            ZNetView nview = _boulder.m_nview;
            // The synced health is preferred, with the local value as the default when the view is
            // missing, invalid or holds no entry.
            return nview != null && nview.IsValid()
                ? nview.GetZDO().GetFloat(ZDOVars.s_health, _boulder.m_health)
                : _boulder.m_health;
        }

        if (_vein == null || _vein.m_hitAreas == null)
        {
            return 0f;
        }

        float total = 0f;
        foreach (MineRock5.HitArea area in _vein.m_hitAreas)
        {
            // Parts at zero or below are left out so they cannot lower the total.
            if (area.m_health > 0f)
            {
                total += area.m_health;
            }
        }

        return total;
    }

    internal void Damage(HitData hit)
    {
        if (_vein != null)
        {
            // This goes through LiveAreaColliders, so a part passed over since it was selected
            // takes no hit until ClosestPoint picks another.
            if (IsSelectedColliderLive())
            {
                // Keep this to the part that was selected, without a radius that could reach
                // the deposit's other parts.
                hit.m_hitCollider = _selectedCollider;
                hit.m_radius = 0f;
                _vein.Damage(hit);
            }

            return;
        }

        if (_boulder != null)
        {
            // This can be null if ClosestPoint was never called or found no exposed part.
            hit.m_hitCollider = _selectedCollider;
            _boulder.Damage(hit);
        }
    }

    private bool AnyAreaWorthHitting()
    {
        foreach (Collider _ in LiveAreaColliders())
        {
            // One living part is enough.
            return true;
        }

        return false;
    }

    private bool IsSelectedColliderLive()
    {
        if (_selectedCollider == null)
        {
            return false;
        }

        foreach (var collider in LiveAreaColliders())
        {
            if (collider == _selectedCollider)
            {
                return true;
            }
        }

        return false;
    }

    private IEnumerable<Collider> LiveAreaColliders()
    {
        if (_vein == null || _vein.m_hitAreas == null)
        {
            yield break;
        }

        foreach (MineRock5.HitArea area in _vein.m_hitAreas)
        {
            if (area != null && area.m_health > 0f && IsUsableCollider(area.m_collider)
                && IsExposed(area.m_collider) && !IsPassedOver(area.m_collider))
            {
                yield return area.m_collider;
            }
        }
    }

    /// <summary>
    /// The expiry uses game time, and expired entries stay in the dictionary.
    /// </summary>
    private bool IsPassedOver(Collider part) => _passedOver.TryGetValue(part, out float seconds) && Time.time < seconds;

    /// <summary>Excludes the selected exposed part from retargeting for a short time.</summary>
    internal bool PassOverSelectedPart(float seconds)
    {
        if (_selectedCollider != null)
        {
            // Passing over the same part again replaces its earlier expiry.
            _passedOver[_selectedCollider] = Time.time + seconds;
        }

        // False when no other live part remains, including when the passed-over part was the last.
        return AnyAreaWorthHitting();
    }

    private static bool HasExposedCollider(GameObject go)
    {
        foreach (var collider in go.GetComponentsInChildren<Collider>())
        {
            if (IsUsableCollider(collider) && IsExposed(collider))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsUsableCollider(Collider collider)
        => collider != null && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy;

    private static bool IsExposed(Collider collider)
    {
        // With no zone system every part counts as exposed.
        if (ZoneSystem.instance == null)
        {
            return true;
        }

        var ground = ZoneSystem.instance.GetGroundHeight(collider.bounds.center);
        // The top must clear the ground by more than 5 cm. For example, ground 10.00 with a top at
        // 10.04 counts as buried.
        return collider.bounds.max.y > ground + 0.05f;
    }

    private static Vector3 SurfacePoint(Collider collider, Vector3 from)
    {
        Vector3 offset = collider.bounds.center - from;
        // The ray is skipped when the miner is within about 0.03 units of the centre, where its
        // direction would be meaningless.
        if (offset.sqrMagnitude > 0.001f)
        {
            var ray = new Ray(from, offset.normalized);
            // This reaches the centre plus the half-diagonal plus a 0.5 margin. For example, an
            // offset of 4 and extents of magnitude 1.5 give 6.0.
            var maximum = offset.magnitude + collider.bounds.extents.magnitude + 0.5f;
            if (collider.Raycast(ray, out RaycastHit hit, maximum))
            {
                return hit.point;
            }
        }

        // MeshCollider.ClosestPoint is valid only on convex meshes.
        return collider is MeshCollider { convex: false } ? collider.bounds.ClosestPoint(from) : collider.ClosestPoint(from);
    }
}
