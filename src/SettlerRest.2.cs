using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Innangard
{
// -----------------------------------------------------------------------------
// SettlerRest - where a settler sleeps, and whether it slept.
//
// RestTick finds a bed, walks to a standing point beside it, and StartSleep
// lays the body on the bed's m_spawnPoint and sets `attach_bed` - vanilla's
// own bed animation.
// -----------------------------------------------------------------------------
internal sealed class SettlerRest
{
    /// <summary>
    /// Value written into the bed's owner field to mark a settler's claim. Unowned treats it like
    /// zero, so a marked bed still counts as free for settlers, but any other owner value counts as
    /// a player's bed.
    /// </summary>
    internal const long BedOwnerMarker = 424242L;
    /// <summary>
    /// World time a settler must have lain abed since its first stamp of the day before the night
    /// is credited. 60000 ms is 60 s.
    /// </summary>
    private const long MinimumSleepMilliseconds = 60000L;
    private const float BedReach = 2.4f;
    private const float ArmsLength = 0.72f;

    private readonly SettlerController _settler;

    private Bed _bed;            // claimed via SettlerPersistence.Bed
    private Transform _sleepPoint; // Bed.m_spawnPoint - vanilla bed sleep spot

    // Access point beside a claimed bed. `_accessBedPosition` invalidates the
    // cache when the bed moves.
    private Bed _accessBed;
    private Vector3 _accessPoint;
    private Vector3 _accessBedPosition;
    private bool _accessImpossible;
    private float _nextBedSearch;
    private float _nextAccessSearch;
    private float _unreachableUntil;
    private float _nextBedFailureLog;
    private float _nextAccessFailureLog;
    private float _nextRestFailureLog;
    internal bool _sleeping = false;
    internal float _sleepWantedUntil = 0f;
    internal bool _restMovement;

    // Reach from the Frithstone within which a bed already marked as the
    // settler's own is still taken.
    private const float OwnBedReach = 150f;
    private float _nextRefusedBedLog;
    // _lastAccessPoint remembers the last accepted access point so a
    // momentary cache miss does not immediately yank the walk target back
    // onto the bed itself; it is used for KeepLastAccessPointFor seconds.
    private Vector3 _lastAccessPoint;
    private const float KeepLastAccessPointFor = 20f;
    private float _lastAccessPointAt = -1000f;

    internal SettlerRest(SettlerController settler)
    {
        _settler = settler;
    }

    // ---- bed ---------------------------------------------------------------

    internal bool HasBed { get { return _bed != null; } }

    internal Bed ClaimedBed { get { return _bed; } }


    // The search radius limits how far from the Frithstone a bed may be to
    // count as this settler's.
    internal static float SearchRadius
    {
        // Falls back to 30 m when the config entry is not bound.
        get { return InnConfig.BedSearchRadius == null ? 30.0f : InnConfig.BedSearchRadius.Value; }
    }

    /// <summary>
    /// Reach is measured from the Frithstone, or the bed lies inside the
    /// settlement area.
    /// </summary>
    private bool WithinReach(Bed bed)
    {
        return WithinReachOf(_settler, bed);
    }

    internal static bool WithinReachOf(SettlerController settler, Bed bed)
    {
        if (settler == null || bed == null) return false;
        Vector3 position = bed.transform.position;
        return Vector3.Distance(position, settler.Home) <= SearchRadius
            || settler.InSettlementArea(position);
    }

    internal void UseRestMovement()
    {
        _restMovement = true;
    }

    // Each resident sleeps in a bed it owns, recorded by name as well as by
    // id.
    internal bool EnsureBed()
    {
        // A live bed that nobody else holds is kept without searching. The next branch runs only
        // when the live bed now belongs to someone else.
        if (Alive(_bed) && !SomebodyElses(_bed.m_nview.GetZDO()))
            return true;
        if (_bed != null && Alive(_bed))
        {
            // The settler's bed was given away. Find another rather than
            // sleeping on someone else's mattress.
            Diagnostics.Log("Innangard[bed]: " + _settler.PanelName
                + "'s bed was given to somebody else; looking for another");
            SettlerPersistence persistence =
                SettlerPersistence.Of(_settler._nview.GetZDO());
            // The saved link is dropped and the search timer reset, so a new bed is sought on this
            // same call rather than after the throttle.
            persistence.Bed = ZDOID.None;
            _nextBedSearch = 0f;
        }
        _bed = null;
        if (Time.time < _nextBedSearch)
            return false;
        // Searches are throttled to one every 5 s while the settler has no bed.
        _nextBedSearch = Time.time + 5f;

        SettlerPersistence state = SettlerPersistence.Of(_settler._nview.GetZDO());
        ZDOID remembered = state.Bed;
        if (remembered != ZDOID.None && ZNetScene.instance != null)
        {
            Bed recalled = ResolveBed(remembered);
            if (recalled == null && Diagnostics.Enabled
                && Time.time >= _nextRefusedBedLog)
            {
                _nextRefusedBedLog = Time.time + 30.0f;
                Diagnostics.Log("Innangard[bed]: " + _settler.PanelName
                    + "'s saved bed " + remembered.ToString()
                    + " is not loaded or no longer a bed");
            }
            // The remembered id is tried first and may be any bed in reach. A null result is
            // rejected inside TryTake by Alive.
            if (TryTake(recalled, byNameOnly: false))
                return true;
        }

        // The second pass accepts only beds whose owner name equals this settler's DisplayName,
        // which recovers the link when the saved id no longer resolves.
        foreach (Bed bed in SceneObjectCache.Get<Bed>(1.5f))
        {
            if (TryTake(bed, byNameOnly: true))
                return true;
        }

        // Otherwise claim the nearest unowned bed in reach.
        float bestDistance;
        Bed freeBed = FindClaimableBed(out bestDistance);
        if (freeBed == null)
        {
            if (Time.time >= _nextBedFailureLog)
            {
                _nextBedFailureLog = Time.time + 30.0f;
                Diagnostics.Log("Innangard[bed]: " + _settler.PanelName
                    + " could not restore or " + "find a free bed; saved="
                    + remembered.ToString());
            }
            return false;
        }
        ClaimBed(freeBed, bestDistance, "claimed a bed");
        FrithLore.TellOwner("inn_lore_mark", _settler.OwnerId);
        return true;
    }

    // The nearest claimable, unowned bed in reach - sheltered beds first -
    // that has a usable standing point beside it.
    private Bed FindClaimableBed(out float bestDistance)
    {
        Vector3 reference = _settler.Home;
        Bed best = null;
        bool bestSheltered = false;
        bestDistance = float.MaxValue;
        foreach (Bed bed in SceneObjectCache.Get<Bed>(1.5f))
        {
            if (!Alive(bed) || !Claimable(bed))
                continue;
            if (!WithinReach(bed))
                continue;
            float distance = Vector3.Distance(bed.transform.position, reference);
            // Once a sheltered bed is held, an equal or farther bed cannot beat it. It is skipped
            // before the ZDO and approach checks run.
            if (bestSheltered && distance >= bestDistance)
                continue;
            ZDO zdo = bed.m_nview.GetZDO();
            if (zdo == null || !Unowned(zdo) || !Unspoken(zdo)) continue;
            bool sheltered = SettlerLodging.Sheltered(bed);
            // HasUsableApproach projects up to sixteen walk points, so it runs last and only for a
            // bed that would otherwise win. Sheltered beats unsheltered regardless of distance.
            // Among equals, the nearer one wins.
            if ((best == null
                    || (sheltered && !bestSheltered)
                    || (sheltered == bestSheltered && distance < bestDistance))
                && HasUsableApproach(bed))
            {
                best = bed;
                bestSheltered = sheltered;
                bestDistance = distance;
            }
        }

        return best;
    }

    // Only active beds placed by a player, and not on a ship or cart.
    internal static bool Claimable(Bed bed)
    {
        if (bed == null || !bed.gameObject.activeInHierarchy) return false;
        if (bed.GetComponentInParent<Ship>() != null
            || bed.GetComponentInParent<Vagon>() != null)
            return false;
        Piece piece = bed.GetComponent<Piece>() ?? bed.GetComponentInParent<Piece>();
        return piece != null && piece.IsPlacedByPlayer();
    }

    // Free if nobody owns the bed or only a settler's mark is on it.
    internal static bool Unowned(ZDO zdo)
    {
        long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
        // Zero means nobody owns the bed. The marker means only a settler's mark is on it.
        return owner == 0L || owner == BedOwnerMarker;
    }

    // Unowned is not the same as unspoken: another resident's claim still
    // holds while that resident walks.
    private bool Unspoken(ZDO zdo)
    {
        string declaredIdentity = SettlerPersistence.Of(zdo).ClaimIdentity;
        if (!string.IsNullOrEmpty(declaredIdentity))
            return declaredIdentity == _settler.StableIdentity;
        ZDOID claimant = SettlerPersistence.Of(zdo).Claim;
        return claimant == ZDOID.None || claimant == _settler.MyZdoid
            || !StillWalking(claimant);
    }

    private void NoteRefusedBed(Bed bed, string why)
    {
        if (!Diagnostics.Enabled || Time.time < _nextRefusedBedLog) return;
        _nextRefusedBedLog = Time.time + 30.0f;
        Vector3 p = bed.transform.position;
        Diagnostics.Log("Innangard[bed]: " + _settler.PanelName + " cannot take the bed at "
            + p.x.ToString("0") + "," + p.y.ToString("0") + "," + p.z.ToString("0") + " - "
            + why + " (" + Vector3.Distance(p, _settler.Home).ToString("0") + "m from the Frithstone)");
    }

    // A bed is taken if it is in reach and not claimed by someone else.
    // byNameOnly requires the settler's own owner mark on the bed.
    private bool TryTake(Bed bed, bool byNameOnly)
    {
        if (!Alive(bed))
            return false;
        ZDO zdo = bed.m_nview.GetZDO();
        bool mark =
            zdo.GetLong(ZDOVars.s_owner, 0L) == BedOwnerMarker
            && string.Equals(zdo.GetString(ZDOVars.s_ownerName, string.Empty),
                _settler.DisplayName, StringComparison.Ordinal);
        bool eligible = !byNameOnly || mark;
        // A bed carrying this settler's own mark may lie up to OwnBedReach (150 m) from the
        // Frithstone, even outside SearchRadius. Any other bed must be within reach.
        bool nearFrithstone = WithinReach(bed)
            || (eligible && Vector3.Distance(bed.transform.position, _settler.Home) <= OwnBedReach);
        if (!nearFrithstone)
        {
            // A refusal is logged only for a bed that was a candidate, so the name scan stays
            // quiet about other beds.
            if (eligible) NoteRefusedBed(bed, "out of reach");
            return false;
        }
        if (byNameOnly && !mark)
            return false;
        if (!Unowned(zdo))
        {
            NoteRefusedBed(bed, "owned by a player");
            return false;
        }
        string declaredIdentity = SettlerPersistence.Of(zdo).ClaimIdentity;
        ZDOID claimant = SettlerPersistence.Of(zdo).Claim;
        // A stored identity overrides the claimant id. The id can change between sessions, while
        // StableIdentity is what persists the claim.
        if (!string.IsNullOrEmpty(declaredIdentity))
        {
            // Named claim: the identity decides.
            if (declaredIdentity != _settler.StableIdentity)
            {
                NoteRefusedBed(bed, "marked for another resident");
                return false;
            }
        }
        else
        {
            // Without the settler's own mark, only a bed nobody holds is taken.
            if (!byNameOnly && !mark && claimant != _settler.MyZdoid
                && (zdo.GetLong(ZDOVars.s_owner, 0L) != 0L || claimant != ZDOID.None))
            {
                return false;
            }
            // A claim by another resident still holds only while that resident is a valid settler
            // that is not respawning. A stale claim is taken over.
            if (claimant != ZDOID.None && claimant != _settler.MyZdoid
                && StillWalking(claimant))
                return false;
        }
        Mark(bed, zdo);
        Diagnostics.Log("Innangard[bed]: " + _settler.PanelName + " restored bed link "
            + zdo.m_uid.ToString());
        return true;
    }

    // A player gives the settler a bed.
    internal bool AssignBed(Bed bed)
    {
        if (!Alive(bed) || !Claimable(bed))
            return false;
        ZDO zdo = bed.m_nview.GetZDO();
        if (zdo == null || !Unowned(zdo))
            return false;
        // Giving the same bed again is a no-op and does not release and re-mark it.
        if (_bed == bed && OursByMark(zdo))
            return true;
        // A player's assignment replaces any earlier bed and forces ownership, so the claim is
        // written even when another peer owned the bed.
        ReleaseBed();
        Mark(bed, zdo, force: true);
        Diagnostics.Log("Innangard[bed]: " + _settler.PanelName
            + " was given the bed " + zdo.m_uid.ToString() + " by a player");
        return true;
    }

    internal void ClaimBed(Bed bed, float distance, string action)
    {
        Mark(bed, bed.m_nview.GetZDO());
        Diagnostics.Navigation("Innangard[bed]: " + _settler.PanelName + " " + action + " at "
            + distance.ToString("0.0") + "m");
    }

    private void Mark(Bed bed, ZDO zdo, bool force = false)
    {
        // Nothing is written unless this peer owns the bed's ZDO. Without force, ownership is
        // requested through Ownership.Take and may fail, leaving the bed unclaimed for now.
        if (!Own(bed, force))
            return;
        SettlerPersistence mark =
            SettlerPersistence.Of(zdo); mark.Claim = _settler.MyZdoid;
        mark = SettlerPersistence.Of(zdo);
        mark.ClaimIdentity = _settler.StableIdentity;
        // Owner and owner name are set to the marker and display name, which is how the by-name
        // pass and Unowned recognise the claim later.
        zdo.Set(ZDOVars.s_owner, BedOwnerMarker);
        zdo.Set(ZDOVars.s_ownerName, _settler.DisplayName);

        mark = SettlerPersistence.Of(_settler._nview.GetZDO());
        mark.Bed = zdo.m_uid;
        _bed = bed;
        // The access cache belonged to the previous bed, so it is cleared. Any earlier unreachable
        // timeout is also lifted.
        _accessBed = null;
        _unreachableUntil = 0f;
    }

    // Re-apply the settler's name to the owner name of its claimed bed.
    internal void UpdateClaimedBedName()
    {
        Bed bed = _bed ?? ResolveBed(SettlerPersistence.Of(_settler._nview.GetZDO()).Bed);
        if (!Alive(bed))
            return;
        ZDO zdo = bed.m_nview.GetZDO();
        // The name is rewritten only on a bed still carrying this settler's claim.
        if (!OursByMark(zdo))
            return; // released or claimed by someone else; leave alone
        if (!Own(bed))
            return;
        zdo.Set(ZDOVars.s_owner, BedOwnerMarker);
        zdo.Set(ZDOVars.s_ownerName, _settler.DisplayName);
    }

    // Another actor holds this bed - a player, or another resident that
    // still walks.
    private bool SomebodyElses(ZDO zdo)
    {
        if (zdo == null) return false;
        if (!Unowned(zdo))
            return true;
        string declaredIdentity = SettlerPersistence.Of(zdo).ClaimIdentity;
        if (!string.IsNullOrEmpty(declaredIdentity))
            return declaredIdentity != _settler.StableIdentity;
        ZDOID claimant = SettlerPersistence.Of(zdo).Claim;
        return claimant != ZDOID.None && claimant != _settler.MyZdoid
            && StillWalking(claimant);
    }

    // The bed carries this settler's claim.
    private bool OursByMark(ZDO zdo)
    {
        string declaredIdentity = SettlerPersistence.Of(zdo).ClaimIdentity;
        if (!string.IsNullOrEmpty(declaredIdentity))
            return declaredIdentity == _settler.StableIdentity;
        return SettlerPersistence.Of(zdo).Claim == _settler.MyZdoid;
    }

    // Release the mattress so another resident can take it.
    internal void ReleaseBed()
    {
        _bed = null;
        _accessBed = null;

        ZDO settlerZdo = _settler._nview.GetZDO();
        SettlerPersistence release = SettlerPersistence.Of(settlerZdo);
        ZDOID bedId = release.Bed;
        // The settler's link is cleared before the bed is resolved, so it is dropped even when the
        // bed is not loaded.
        SettlerPersistence.Of(settlerZdo).Bed = ZDOID.None;

        Bed bed = ResolveBed(bedId);
        if (!Alive(bed))
            return;
        // Ownership is forced so the claim fields below can be cleared. The mark check still keeps
        // a player's bed untouched.
        Own(bed, force: true);
        ZDO zdo = bed.m_nview.GetZDO();
        // Clear ONLY this resident's claim - never a player's bed.
        if (!OursByMark(zdo) || !Unowned(zdo))
            return;
        SettlerPersistence claimMark = SettlerPersistence.Of(zdo);
        claimMark.Claim = ZDOID.None;
        claimMark = SettlerPersistence.Of(zdo);
        claimMark.ClaimIdentity = string.Empty;
        zdo.Set(ZDOVars.s_owner, 0L);
        zdo.Set(ZDOVars.s_ownerName, string.Empty);
    }

    internal static Bed ResolveBed(ZDOID id)
    {
        if (id == ZDOID.None || ZNetScene.instance == null)
            return null;
        GameObject go = ZNetScene.instance.FindInstance(id);
        if (go == null)
            return null;
        return go.GetComponent<Bed>() ?? go.GetComponentInChildren<Bed>(true);
    }

    // A claim only counts while its resident is a valid settler that is not
    // respawning.
    private static bool StillWalking(ZDOID claimant)
    {
        if (claimant == ZDOID.None || ZNetScene.instance == null)
            return false;
        GameObject go = ZNetScene.instance.FindInstance(claimant);
        if (go == null)
            return false;
        SettlerController other =
            go.GetComponent<SettlerController>()
            ?? go.GetComponentInChildren<SettlerController>(true);
        return other != null && other.IsValidSettler
            && !other.IsRespawning;
    }

    private static bool Alive(Bed bed)
    {
        return bed != null && bed.m_nview != null && bed.m_nview.IsValid();
    }

    private static bool Own(Bed bed, bool force = false)
    {
        // Without force, Ownership.Take decides; its result gates every write to the bed's ZDO.
        if (bed.m_nview.IsOwner()) return true;
        if (force)
        {       // deliberate ownership only, e.g. when a resident is given a bed
            bed.m_nview.ClaimOwnership();
            return bed.m_nview.IsOwner();
        }
        return Ownership.Take(bed.m_nview);
    }


    // ---- where in the bed -------------------------------------------------

    // A bed's rest point is m_spawnPoint. The sleeper must first be able to
    // interact with the bed from a standing point beside it.
    private void LogLostNight(ZDO zdo, bool startedToday, long startedAt)
    {
        if (!startedToday || startedAt <= 0L)
            return;

        long elapsed = SettlerController.WorldTimeMilliseconds - startedAt;
        Diagnostics.Log("Innangard[needs]: " + _settler.PanelName
            + " lost the night after "
            + (elapsed / 1000.0f).ToString("0.0") + "s abed, short of "
            + (MinimumSleepMilliseconds / 1000).ToString() + "s");
    }

    private bool TryGetAccessPoint(out Vector3 accessPoint)
    {
        accessPoint = default(Vector3);
        if (_bed == null)
            return false;

        // The cached point is rechecked every call; a fresh search runs at
        // most every 0.9s.
        if (CachedPointStillGood())
        {
            accessPoint = _accessPoint;
            _accessImpossible = false;
            _lastAccessPoint = _accessPoint;
            _lastAccessPointAt = Time.time;
            return true;
        }
        _accessBed = null;
        if (Time.time < _nextAccessSearch)
            return false;
        // On a miss, a new ring search runs at most every 0.9 s. In between, the call returns
        // false and WaitForAnAccessPoint takes over.
        _nextAccessSearch = Time.time + 0.9f;

        Vector3 best = default(Vector3);
        float bestScore = float.MaxValue;
        int usableCount = 0;
        foreach (Vector3 outside in ApproachRing(_bed))
        {
            Vector3 standing;
            if (!CivilPathPlanner.TryProjectWalkPoint(outside,
                    _settler.transform, out standing))
                continue;
            if (!_settler.PostAllowed(standing, _bed.transform.position)
                || !CanReachBedFrom(standing))
                continue;
            usableCount++;
            // Walk distance plus a small pull toward the bed's sleep spot.
            float distance = Utils.DistanceXZ(_settler.transform.position,
                standing)
                + Vector3.Distance(standing,
                    SleepSpot(_bed)) * 0.15f;
            if (distance < bestScore)
            {
                best = standing;
                bestScore = distance;
            }
        }

        if (usableCount == 0)
        {
            // With no usable ring point, WaitForAnAccessPoint sends the settler home instead of
            // walking onto the bed.
            _accessImpossible = true;
            if (Time.time >= _nextAccessFailureLog)
            {
                _nextAccessFailureLog = Time.time + 15.0f;
                Diagnostics.Navigation("Innangard[bed]: " + _settler.PanelName
                    + " found no safe standing point beside the assigned bed");
            }
            return false;
        }
        _accessBed = _bed;
        _accessBedPosition = _bed.transform.position;
        _accessPoint = best;
        accessPoint = best;
        _lastAccessPoint = best;
        _lastAccessPointAt = Time.time;
        _accessImpossible = false;
        Diagnostics.Navigation("Innangard[bed]: " + _settler.PanelName
            + " selected a safe bed access "
            + "point (" + usableCount + " candidate(s), "
            + bestScore.ToString("0.0") + " score)");
        return true;
    }

    private bool CachedPointStillGood()
    {
        Vector3 projected;
        return _accessBed == _bed
            && Vector3.Distance(_accessBedPosition,
                _bed.transform.position) <= 0.2f
            && CanReachBedFrom(_accessPoint)
            && CivilPathPlanner.TryProjectWalkPoint(_accessPoint,
                _settler.transform, out projected)
            && Utils.DistanceXZ(projected, _accessPoint) <= 0.35f;
    }

    // Any point on the ring from which the bed can be reached will do.
    private bool HasUsableApproach(Bed bed)
    {
        foreach (Vector3 outside in ApproachRing(bed))
        {
            Vector3 standing;
            if (!CivilPathPlanner.TryProjectWalkPoint(outside,
                    _settler.transform, out standing))
                continue;
            if (!_settler.PostAllowed(standing, bed.transform.position)
                || !_settler.CanInteractFrom(standing, bed.gameObject,
                    BedReach, 0.0f))
                continue;
            return true;
        }
        return false;
    }

    // Bounds of the solid part of the bed: the union of its enabled,
    // non-trigger colliders, with a 1.8/0.8/2.2 box as fallback.
    private static Bounds Solid(Bed bed)
    {
        Bounds bounds = new Bounds(bed.transform.position,
            new Vector3(1.8f, 0.8f, 2.2f));
        bool found = false;
        Collider[] colliders = bed.GetComponentsInChildren<Collider>(true);
        foreach (Collider collider in colliders)
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
                continue;
            if (found)
                bounds.Encapsulate(collider.bounds);
            else
            {
                bounds = collider.bounds;
                found = true;
            }
        }
        return bounds;
    }

    // Sixteen candidates at 22.5 degree intervals around the bed. Each point
    // lies on the XZ bounds ray and clears the bounds by 0.72m, so the bed
    // stays within the settler's 2.4m bed reach.
    private static List<Vector3> ApproachRing(Bed bed)
    {
        Bounds solid = Solid(bed);
        List<Vector3> ring = new List<Vector3>(16);
        // Worked example with the fallback box (extents 0.9 x, 1.1 z). At 0° the point is 1.1 +
        // 0.72 = 1.82 m from the centre along z. At 90° it is 0.9 + 0.72 = 1.62 m along x. At 45°,
        // x gives 0.9 / 0.707 = 1.27 and z gives 1.56, so the point is 1.27 + 0.72 = 1.99 m out.
        for (int i = 0; i < 16; i++)
        {
            float radians = i * 22.5f * Mathf.Deg2Rad;
            Vector3 direction = new Vector3(Mathf.Sin(radians), 0.0f,
                Mathf.Cos(radians));
            // Each axis reach is the distance along the ray to that face of the box, and the
            // nearer face wins. The 0.001 guard keeps a zero component from dividing by zero; it
            // yields MaxValue instead.
            float xReach = Mathf.Abs(direction.x) > 0.001f
                ? solid.extents.x / Mathf.Abs(direction.x) : float.MaxValue;
            float zReach = Mathf.Abs(direction.z) > 0.001f
                ? solid.extents.z / Mathf.Abs(direction.z) : float.MaxValue;
            Vector3 point = solid.center
                + direction * (Mathf.Min(xReach, zReach) + 0.72f);
            // The point is flattened to the bed's base height so that the walk-point projection
            // starts from the floor, not from the collider centre.
            point.y = bed.transform.position.y;
            ring.Add(point);
        }
        return ring;
    }

    /// <summary>
    /// Where a resting body should lie: the bed's spawn point, or the bed
    /// itself when it has none.
    /// </summary>
    private static Vector3 SleepSpot(Bed bed)
    {
        if (bed.m_spawnPoint != null)
            return bed.m_spawnPoint.position;
        return bed.transform.position;
    }

    private bool CanReachBedFrom(Vector3 standingPoint)
    {
        return _bed != null && _settler.CanInteractFrom(standingPoint,
            _bed.gameObject, BedReach, 0.0f);
    }

    internal void RestTick()
    {
        UseRestMovement();
        // The wish to sleep lasts 3 s past each tick, so it lapses soon after RestTick stops being
        // called.
        _sleepWantedUntil = Time.time + 3.0f;
        _settler.SetStatus("$inn_doing_asleep");
        if (_sleeping)
            return;
        Transform bedPoint = _bed != null ? _bed.m_spawnPoint : null;
        if (bedPoint == null)
        {
            if (Time.time >= _nextRestFailureLog)
            {
                _nextRestFailureLog = Time.time + 15.0f;
                Diagnostics.Navigation("Innangard[bed]: " + _settler.PanelName
                    + " has no bed sleep "
                    + "point (bed claimed=" + (_bed != null).ToString()
                    + "); cannot sleep");
            }
            _settler.ReturnHomeIfIdle();
            return;
        }
        // If the bed can already be reached from where the settler stands, the settler sleeps
        // without walking to an access point.
        if (CanReachBedFrom(_settler.transform.position))
        {
            StartSleep(bedPoint);
            return;
        }
        // Set after a blocked path; for 8 s the settler goes home instead of retrying.
        if (Time.time < _unreachableUntil)
        {
            _settler.ReturnHomeIfIdle();
            return;
        }

        Vector3 accessPoint;
        if (!TryGetAccessPoint(out accessPoint))
        {
            WaitForAnAccessPoint();
            return;
        }
        float accessDeltaY =
            Mathf.Abs(_settler.transform.position.y - accessPoint.y);
        // The settler must be within 0.72 m (XZ and Y together) and within 1.14 m in height of the
        // point. Otherwise it keeps walking.
        if (_settler.DistanceTo(accessPoint) > ArmsLength || accessDeltaY > 1.14f)
        {
            WalkToAccessPoint(accessPoint);
            return;
        }
        StartSleep(bedPoint);
    }

    // No access point yet: walk toward the last one found, or the bed itself.
    private void WaitForAnAccessPoint()
    {
        if (_accessImpossible)
        {
            _settler.ReturnHomeIfIdle();
            return;
        }
        // The last accepted point is reused for up to 20 s. After that, the settler heads for the
        // bed position itself.
        _settler.GoTo(_lastAccessPointAt > Time.time - KeepLastAccessPointFor
            ? _lastAccessPoint : _bed.transform.position, 1.5f, false,
            SettlerWork.TargetKind.Bed);
        if (Time.time >= _nextRestFailureLog)
        {
            _nextRestFailureLog = Time.time + 15.0f;
            Diagnostics.Navigation("Innangard[bed]: " + _settler.PanelName
                + " waiting on a bed access "
                + "point; walking to the bed ("
                + _settler.DistanceTo(_bed.transform.position).ToString("0.0") + "m)");
        }
    }

    // A blocked path gives up for eight seconds and sends the settler home.
    private void WalkToAccessPoint(Vector3 accessPoint)
    {
        _settler.GoTo(accessPoint, 0.5f, false,
            SettlerWork.TargetKind.Bed);
        if (!_settler._ai.PathBlocked)
            return;
        if (Time.time >= _nextRestFailureLog)
        {
            _nextRestFailureLog = Time.time + 15.0f;
            Diagnostics.Navigation("Innangard[bed]: " + _settler.PanelName
                + " cannot reach its bed "
                + "access point (" + _settler.DistanceTo(accessPoint).ToString("0.0")
                + "m away); retrying in 8s");
        }
        // The cached point is cleared, so the next attempt after the timeout searches the ring
        // again.
        _accessBed = null;
        _unreachableUntil = Time.time + 8.0f;
        _settler.ReturnHomeIfIdle();
    }

    internal void StartSleep(Transform point)
    {
        _unreachableUntil = 0f;
        _settler.Company.StopSocialRest();
        // Going to bed releases a meal seat for the next sitter.
        _settler.Meals.ReleaseMealSeat();
        // Stamps the start time only on the first sleep of the day, so lying down again does not
        // restart the sleep timer.
        MarkSleepStarted();
        _sleeping = true;
        _sleepPoint = point;
        _settler.Hold();

        // Gravity is turned off so the body stays on the mattress between MaintainSleep snaps.
        if (Body.m_body != null)
            Body.m_body.useGravity = false;
        Place(point.position, point.rotation);

        // attach_bed only - vanilla does not set lying_down for bed sleep.
        Body.m_zanim.SetBool("attach_bed", true);
        Diagnostics.Navigation("Innangard[bed]: " + _settler.PanelName
            + " reached the bed and went to sleep");
    }

    internal void StopSleep()
    {
        // Animator and gravity are reset unconditionally, before the early
        // return.
        if (_settler._body != null && Body.m_zanim != null)
            Body.m_zanim.SetBool("attach_bed", false);
        if (_settler._body != null && Body.m_body != null
            && !Body.m_body.useGravity)
            Body.m_body.useGravity = true;
        if (!_sleeping)
            return;
        _sleeping = false;
        _sleepPoint = null;
        // The body is lifted 0.3 m before gravity returns, so it does not start inside the bed's
        // collider.
        Vector3 standingPoint = _settler.transform.position + Vector3.up * 0.3f;
        _settler.transform.position = standingPoint;
        if (Body.m_body != null)
        {
            Body.m_body.position = standingPoint;
            Still();
        }
        Diagnostics.Log("Innangard[bed]: " + _settler.PanelName + " woke up");
    }

    // Called while `_sleeping`; the snap keeps the settler on the bed.
    internal void MaintainSleep()
    {
        if (_sleepPoint == null)
        {
            StopSleep();
            return;
        }
        if (Body.m_body != null && Body.m_body.useGravity)
            Body.m_body.useGravity = false;
        Place(_sleepPoint.position, _sleepPoint.rotation);
    }

    private void Place(Vector3 position, Quaternion rotation)
    {
        _settler.transform.position = position;
        _settler.transform.rotation = rotation;
        Still();
    }

    private void Still()
    {
        // Velocity is written only on a non-kinematic body.
        if (!Body.m_body.isKinematic)
            Body.m_body.linearVelocity = Vector3.zero;
    }

    private Character Body { get { return _settler._body; } }

    // One stamp per game day, persisted on the settler's ZDO.
    internal void MarkSleepStarted()
    {
        int today = _settler.RoutineDay();
        ZDO zdo = _settler._nview.GetZDO();
        // The stamp is written once per routine day. Later calls that day keep the first start
        // time.
        if (SettlerPersistence.Of(zdo).SleepStartedDay == today) return;
        SettlerPersistence.Of(zdo).SleepStartedDay = today;
        SettlerPersistence.Of(zdo).SleepStartedAt =
            SettlerController.WorldTimeMilliseconds;
    }

    // The night's sleep counted complete. A settled tally is not re-armed,
    // and every path ends the sleep so a stuck body wakes.
    internal void CompleteSleep(int day, bool morning)
    {
        ZDO zdo = _settler._nview.GetZDO();

        SettlerPersistence persistence = SettlerPersistence.Of(zdo);
        // When the night was already credited, only the morning heal is still owed, and it is
        // guarded by HealedDay.
        if (persistence.SleptDay == day)
        {
            if (morning && SettlerPersistence.Of(zdo).HealedDay != day)
                Heal(zdo, day);
            StopSleep();
            return;
        }
        // A night already reported as lost is not reconsidered that day.
        if (SettlerPersistence.Of(zdo).SleepMissedDay == day)
        {
            StopSleep();
            return;
        }

        // A night lost to an early wake is not credited, and is reported
        // once in the morning.
        bool startedToday = persistence.SleepStartedDay == day;
        long startedAt = persistence.SleepStartedAt;
        // Example: a start stamp at 1,000,000 ms with the world at 1,065,000 ms gives 65 s, which
        // is at least 60 s, so the night is credited.
        if (startedToday && startedAt > 0L
            && SettlerController.WorldTimeMilliseconds - startedAt >= MinimumSleepMilliseconds)
        {
            persistence.SleptDay = day;
            // Healing and the "woke well" line happen only in the morning. A credit earlier in the
            // night waits for the morning branch above.
            if (morning)
            {
                Heal(zdo, day);
                _settler.SayMoment("woke_well");
            }
            Diagnostics.Log("Innangard[needs]: " + _settler.PanelName
                + " completed sleep and recovered health");
        }
        else if (morning && persistence.NightLivedDay == day)
        {
            LogLostNight(zdo, startedToday, startedAt);
            persistence.SleepMissedDay = day;
            _settler.SayMoment("woke_badly");
        }
        StopSleep();
    }

    // Edge-gated once a day, like every other need's repair.
    private void Heal(ZDO zdo, int day)
    {
        // Health is restored to its maximum. HealedDay limits this to once per day.
        _settler._body.SetHealth(_settler._body.GetMaxHealth());
        SettlerPersistence.Of(zdo).HealedDay = day;
        _settler.SetStatus("$inn_doing_woke_rested");
    }

    // A skipped night counts as slept for settlers the owner simulates;
    // SleptDay makes repeated passes no-ops.
    internal void CreditNightSleep(int today)
    {
        // Only the owning peer credits the night, and never for a follower or a respawning
        // settler.
        if (!_settler.Valid || !_settler._nview.IsOwner()
            || _settler.IsRespawning || _settler.Role == SettlerRole.Follower
            || EnvMan.instance == null)
            return;
        ZDO zdo = _settler._nview.GetZDO();
        SettlerPersistence persistence = SettlerPersistence.Of(zdo);

        // Recorded before the HasBed test.
        persistence.NightSkippedDay = today;
        // When RequireBed is on, a settler without a bed gets no credit and no heal.
        if (InnConfig.RequireBed.Value && !HasBed)
            return;
        persistence = SettlerPersistence.Of(zdo);
        if (persistence.SleptDay != today)
        {
            persistence = SettlerPersistence.Of(zdo);
            persistence.SleptDay = today;
            persistence = SettlerPersistence.Of(zdo);
            // HealedDay is set together with SleptDay, so the morning path does not heal a second
            // time.
            persistence.HealedDay = today;
            if (_settler._body != null)
                _settler._body.SetHealth(_settler._body.GetMaxHealth());
            Diagnostics.Log("Innangard[needs]: " + _settler.PanelName
                + " passed the skipped night in its bed");
        }
        // The sleep is ended even when the night was already credited, so a body still lying down
        // wakes.
        StopSleep();
    }
}
}
