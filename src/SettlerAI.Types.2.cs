/*
 * Picks and drives a ladder leg when the settler must change level to reach a goal, and declares
 * the state and nested types the rest of the settler's steering uses. TryBeginLadderRoute scores
 * the legs from LadderLegs(), stores the winner in _ladderLeg, sets _onLadderLeg and a 45 s
 * deadline, then heads for the leg's foot directly or along a recovery route. MaintainLadderLeg is
 * then polled; it abandons the leg when the ladder is gone or the deadline passes, and hands over
 * to UseLadder once the foot is in reach. UseLadder climbs through the game's own ladder
 * interaction or by moving the body to the landing, then clears all routes and points back at the
 * requested target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard;

/// <summary>
/// The settler's steering on top of the vanilla monster AI: doors, ladders
/// and recovery routes towards the requested target.
/// </summary>
internal sealed partial class SettlerAI : MonsterAI
{
    /// <summary>
    /// Targets the settler skips, each paired with the time until which it is skipped.
    /// </summary>
    private readonly List<IgnoredTarget> _ignoredTargets = new List<IgnoredTarget>();
    private readonly List<OpenedDoor> _openedDoors = new List<OpenedDoor>();
    /// <summary>
    /// Per-key times before which a door is not retried.
    /// </summary>
    private readonly Dictionary<int, float> _doorRetryAfter = new Dictionary<int, float>();
    private float _lastClosedAt = float.NegativeInfinity;
    /// <summary>
    /// Starts at an x of float.MaxValue, a position no real corner will have, so nothing counts as
    /// being aligned yet.
    /// </summary>
    private Vector3 _aligningCorner = new Vector3(float.MaxValue, 0, 0);
    private float _lastRouteDistance = float.MaxValue;
    private float _movingSince = -1f;
    /// <summary>
    /// Cached portal results keyed by a pair of ints, each holding when and from where it was
    /// worked out.
    /// </summary>
    private readonly Dictionary<(int, int), PortalMemo> _portalMemo = new Dictionary<(int, int), PortalMemo>();
    private readonly Dictionary<(int, int), (Vector3, float)> _portalSideUnreachable = new Dictionary<(int, int), (Vector3, float)>();
    private readonly Dictionary<int, float> _gateNavmeshAskedAt = new Dictionary<int, float>();

    /// <summary>
    /// Returns true only when a ladder leg was taken, either climbed at once or with a move target
    /// set towards its foot; false means the caller keeps its own steering. Searches are throttled
    /// to one every 4 s and never run while a leg is already in progress.
    /// </summary>
    private bool TryBeginLadderRoute(Vector3 goal)
    {
        if (_onLadderLeg || Time.time < _nextLadderSearch)
            return false;
        _nextLadderSearch = Time.time + 4f;

        Vector3 here = transform.position;
        float climb = Mathf.Abs(goal.y - here.y);
        LadderLeg best = default(LadderLeg);
        bool found = false;
        float bestCost = float.MaxValue;
        foreach (LadderLeg leg in LadderLegs())
        {
            // The foot must be on the settler's own level, within 2.5 m vertically.
            if (Mathf.Abs(leg.Enter.y - here.y) > 2.5f)
                continue;
            // Leaving the ladder must end at least 1.5 m closer in height to the goal than now.
            // Example: here at y 10, goal at y 20, climb 10, so the leg's top must be within 8.5 m
            // of 20, that is between 11.5 and 28.5. A climb under 1.5 m rejects every leg.
            if (Mathf.Abs(leg.Leave.y - goal.y) > climb - 1.5f)
                continue;
            float toFoot = Utils.DistanceXZ(here, leg.Enter);
            if (toFoot > 40f)
                continue;
            // Legs built from a step piece rather than a ladder are only taken when their foot is
            // within 12 m; other legs allow up to 40 m.
            if (leg.Step != null && toFoot > 12f)
                continue;
            // Cost is the horizontal walk to the foot plus the horizontal distance from the top to
            // the goal, e.g. a foot 10 m away and a top 5 m from the goal cost 15; the cheapest
            // leg wins.
            float cost = toFoot + Utils.DistanceXZ(leg.Leave, goal);
            if (cost < bestCost)
            {
                bestCost = cost;
                best = leg;
                found = true;
            }
        }

        if (!found)
        {
            // Reports at most once every 30 s, walking the legs again only to name the nearest
            // foot and why it fell outside the limits.
            if (Diagnostics.Enabled && Time.time >= _nextLadderReport)
            {
                _nextLadderReport = Time.time + 30f;
                int legs = 0;
                string nearest = "none in the scene";
                float nearestDistance = float.MaxValue;
                foreach (LadderLeg leg in LadderLegs())
                {
                    legs++;
                    float distance = Utils.DistanceXZ(here, leg.Enter);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = string.Format("nearest leg {0:0.0},{1:0.0},{2:0.0} -> {3:0.0} ({4:0.0}m off, ", leg.Enter.x, leg.Enter.y, leg.Enter.z, leg.Leave.y, distance)
                            + string.Format("{0:0.0}m off this level, leaves {1:0.0}m from the errand's level against {2:0.0} now)", Mathf.Abs(leg.Enter.y - here.y), Mathf.Abs(leg.Leave.y - goal.y), climb);
                    }
                }
                Diagnostics.Log(string.Format("Innangard[ai]: {0} found no ladder towards an errand at {1:0.0} from {2:0.0} - ", NavigationActor, goal.y, here.y)
                    + string.Format("{0} ladder leg(s) loaded; {1}", legs, nearest));
            }
            return false;
        }

        Vector3 foot = best.Enter;
        // Snaps the foot onto walkable ground when the projected point stays within 2.5 m of it
        // vertically; otherwise the raw foot position is used.
        if (CivilPathPlanner.TryProjectWalkPoint(best.Enter, transform, out Vector3 projected, false) && Mathf.Abs(projected.y - best.Enter.y) <= 2.5f)
            foot = projected;

        _ladderLeg = best;
        _onLadderLeg = true;
        // MaintainLadderLeg abandons the leg once this 45 s deadline passes.
        _ladderLegUntil = Time.time + 45f;
        Diagnostics.Log("Innangard[ai]: " + NavigationActor + " takes the ladder " + (best.Up ? "up" : "down") + " at "
            + string.Format("{0:0.0},{1:0.0},{2:0.0} to {3:0.0} for an errand at {4:0.0} ", best.Enter.x, best.Enter.y, best.Enter.z, best.Leave.y, goal.y)
            + string.Format("({0:0.0}m to its foot)", Utils.DistanceXZ(here, best.Enter)));

        // Already at the foot, so climb straight away.
        if (InLadderReach())
            return UseLadder();

        // A route to the foot becomes the recovery route and its first point the move target; when
        // routing fails or yields no points the settler walks straight at the foot.
        if (TryRouteTo(foot, " (ladder)", out List<Vector3> route, out _) && route != null && route.Count > 0)
        {
            _recoveryRoute = new WaypointRoute { Points = route, ExpiresAt = Time.time + 45f };
            _moveTarget = route[0];
        }
        else
        {
            _moveTarget = foot;
        }
        // A small stop distance so the settler closes right up to the foot, where InLadderReach
        // can succeed.
        _stopDistance = 0.3f;
        _pathFailing = false;
        ResetProgress(_moveTarget.Value);
        return true;
    }

    /// <summary>
    /// For a real ladder, reach is the 3D distance to the foot against the ladder's use distance,
    /// never less than 1 m; for a step piece, the settler must be within 1.5 m both horizontally
    /// and vertically. A dead leg is never in reach.
    /// </summary>
    private bool InLadderReach()
    {
        if (!_ladderLeg.Alive)
            return false;
        Ladder ladder = _ladderLeg.Ladder;
        if (ladder == null)
        {
            return Utils.DistanceXZ(transform.position, _ladderLeg.Enter) < 1.5f
                && Mathf.Abs(transform.position.y - _ladderLeg.Enter.y) < 1.5f;
        }
        float reach = Mathf.Max(ladder.m_useDistance, 1f);
        return Vector3.Distance(transform.position, _ladderLeg.Enter) < reach;
    }

    /// <summary>
    /// Returns true only when this call climbed; false otherwise, including when it gave up,
    /// leaving movement to the caller.
    /// </summary>
    private bool MaintainLadderLeg()
    {
        if (!_onLadderLeg)
            return false;
        if (!_ladderLeg.Alive || Time.time > _ladderLegUntil)
        {
            Diagnostics.Log(string.Format("Innangard[ai]: {0} gave up on the ladder at {1:0.0},{2:0.0}", NavigationActor, _ladderLeg.Enter.x, _ladderLeg.Enter.z));
            _onLadderLeg = false;
            // After giving up, no new ladder search starts for 20 s.
            _nextLadderSearch = Time.time + 20f;
            return false;
        }
        if (InLadderReach())
            return UseLadder();
        // Without a recovery route nothing else steers to the foot, so it becomes the move target
        // directly.
        if (_recoveryRoute == null)
        {
            _moveTarget = _ladderLeg.Enter;
            _stopDistance = 0.3f;
        }
        return false;
    }

    /// <summary>
    /// Ends the leg before climbing so MaintainLadderLeg will not act on it again.
    /// </summary>
    private bool UseLadder()
    {
        _onLadderLeg = false;
        Vector3 from = transform.position;
        Vector3 top = _ladderLeg.Leave;
        // The game's own climb is used only when the leg's top lies within 0.05 m of the ladder's
        // target point, so the ladder itself carries the settler where the leg expects.
        bool vanillaLadder = _ladderLeg.Ladder != null && _ladderLeg.Ladder.m_targetPos != null
            && Vector3.Distance(_ladderLeg.Leave, _ladderLeg.Ladder.m_targetPos.position) < 0.05f;
        Humanoid climber = vanillaLadder ? m_character as Humanoid : null;
        if (vanillaLadder && (object)climber != null)
        {
            _ladderLeg.Ladder.Interact(climber, false, false);
        }
        else
        {
            // Otherwise the body is moved to the top, snapped to walkable ground when that stays
            // within 2.5 m vertically.
            Vector3 landing = top;
            if (CivilPathPlanner.TryProjectWalkPoint(top, transform, out Vector3 projected, false) && Mathf.Abs(projected.y - top.y) <= 2.5f)
                landing = projected;
            transform.position = landing;
            // Pushes the moved transform into the physics scene so later queries in the same frame
            // see the new position.
            Physics.SyncTransforms();
        }

        _recoveryRoute = null;
        _doorRoute = null;
        _moveTarget = _requestedTarget;
        // Zeroed timers let the next recovery-route and ladder searches run at once from the new
        // level.
        _nextRecoveryRouteSearch = 0f;
        _nextLadderSearch = 0f;
        _pathFailing = false;
        ResetProgress(_moveTarget);
        ResetBodyTracking();
        Diagnostics.Log(string.Format("Innangard[ai]: {0} used the ladder from {1:0.0} to {2:0.0}", NavigationActor, from.y, transform.position.y));
        return true;
    }

    /// <summary>
    /// Side factor for lane seeking, starting at 1.
    /// </summary>
    private float _laneSeekSide = 1f;
    /// <summary>
    /// Offsets in degrees, alternating sides and widening from 40 to 75.
    /// </summary>
    private static readonly float[] LaneSeekAngles = new float[] { 40f, -40f, 75f, -75f };
    /// <summary>
    /// The default raycast layers plus the building, terrain, vehicle and blocker layers.
    /// </summary>
    private static readonly int ShotSightMask = Physics.DefaultRaycastLayers | UnityEngine.LayerMask.GetMask("piece","piece_nonsolid","static_solid","terrain","vehicle","blocker","pathblocker");
    private static readonly int DoorProbeMask = UnityEngine.LayerMask.GetMask("piece", "piece_nonsolid", "Default");
    /// <summary>
    /// Static hit buffers shared by every settler, sized per query, so physics queries fill them
    /// instead of allocating.
    /// </summary>
    private static readonly RaycastHit[] ObstructionHits = new RaycastHit[32];
    private static readonly RaycastHit[] ShotSightHits = new RaycastHit[64];
    private static readonly Collider[] ShotSightOverlaps = new Collider[32];
    private static readonly RaycastHit[] PalisadeHits = new RaycastHit[32];
    private static readonly RaycastHit[] SnagHits = new RaycastHit[16];
    private static readonly RaycastHit[] LedgeHits = new RaycastHit[16];
    /// <summary>
    /// Heights at which obstruction probes are cast.
    /// </summary>
    private static readonly float[] ObstructionProbeHeights = new float[] { 0.6f, 1.3f };
    /// <summary>
    /// Static, so one table shared by all settlers; each entry records the owner's instance id, an
    /// expiry time and the last position seen.
    /// </summary>
    private static readonly Dictionary<int, DoorCrossingReservation> DoorCrossingReservations = new Dictionary<int, DoorCrossingReservation>();

    private sealed class DoorCrossingReservation
    {
        internal int OwnerInstanceId;
        internal float ExpiresAt;
        internal Vector3 LastPosition;
    }
    /// <summary>
    /// Static set of names, shared by all settlers.
    /// </summary>
    private static readonly HashSet<string> DescribedBows = new HashSet<string>();

    private readonly struct IgnoredTarget
    {
        internal readonly Character Target;
        internal readonly float Until;
        internal IgnoredTarget(Character target, float until)
        {
            this.Target = target;
            this.Until = until;
        }
    }

    /// <summary>
    /// A door the settler opened, with when it opened, the side it started on and a time to hold it
    /// until.
    /// </summary>
    private sealed class OpenedDoor
    {
        internal Door Door;
        internal float OpenedAt;
        internal float StartingSide;
        internal float HoldUntil;
    }

    /// <summary>
    /// Progress through one door: entry and exit points either side of the plane given by Normal,
    /// an approach path with its current index, timers for opening and passing the plane, and
    /// counters for lane replans and entry recentres.
    /// </summary>
    private sealed class DoorRoute
    {
        internal Door Door;
        internal Vector3 Entry;
        internal Vector3 Exit;
        internal Vector3 Normal;
        internal float EntrySide;
        internal List<Vector3> Approach;
        internal int ApproachIndex;
        internal bool Crossing;
        internal float ExpiresAt;
        internal float OpenedAt;
        internal float PastPlaneAt;
        internal bool QueueReported;
        internal int LaneReplans;
        internal int EntryRecentres;
        internal bool CrossViaEntry;
        internal float CrossViaEntrySince;
        internal float NextLaneReplanAt;
    }

    private sealed class PortalCandidate
    {
        internal Vector3 Entry;
        internal Vector3 Exit;
        internal float Estimate;
    }

    /// <summary>
    /// Outcome of driving an approach: none was needed, one is in progress, or routing failed.
    /// </summary>
    private enum ApproachResult
    {
        NotNeeded,
        Driving,
        RoutingFailed
    }

    /// <summary>
    /// A cached portal evaluation stored in _portalMemo, with when and from where it was made,
    /// whether one was built, its entry, exit, approach path and score.
    /// </summary>
    private struct PortalMemo
    {
        internal float At;
        internal Vector3 From;
        internal bool Built;
        internal Vector3 Entry;
        internal Vector3 Exit;
        internal List<Vector3> Approach;
        internal float Score;
        internal bool ViaNavmesh;
    }

    /// <summary>
    /// A list of points walked in order from Index until ExpiresAt; ladder routes are given 45 s.
    /// </summary>
    private sealed class WaypointRoute
    {
        internal List<Vector3> Points;
        internal int Index;
        internal float ExpiresAt;
        internal bool SteepGroundEscape;
    }

    /// <summary>
    /// One way across a level change: either a real Ladder or a step Piece, with foot Enter, top
    /// Leave and whether it goes up.
    /// </summary>
    private struct LadderLeg
    {
        internal Ladder Ladder;
        internal Piece Step;
        internal Vector3 Enter;
        internal Vector3 Leave;
        internal bool Up;
        /// <summary>
        /// Prefers the ladder's transform, falls back to the step's, and is null when neither is
        /// set.
        /// </summary>
        internal Transform Root { get { return this.Ladder != null ? this.Ladder.transform : (this.Step != null ? this.Step.transform : null); } }
        /// <summary>
        /// A leg is alive only while its root exists and is active in the hierarchy.
        /// </summary>
        internal bool Alive { get { var root = this.Root; return root != null && root.gameObject.activeInHierarchy; } }
    }

    private struct StepLadderEnds
    {
        internal Vector3 Foot;
        internal Vector3 Top;
    }

    /// <summary>
    /// Static cache of foot and top points per step piece, shared by all settlers.
    /// </summary>
    private static readonly Dictionary<Piece, StepLadderEnds> StepLadderGeometry = new Dictionary<Piece, StepLadderEnds>();
}
