/*
 * Works out how a settler gets through doors and how it recovers when a plain walk to its goal
 * will not do. TryBuildDoorPortal samples paired standing points on both sides of a door along a
 * crossing axis from DoorPortalNormals, ranks them, and plans a walk to the entry side by navmesh,
 * by a planner search spread over frames, or by an immediate search. Results and failures are kept
 * per door and side in _portalMemo and _portalSideUnreachable, and each expires after a few
 * seconds or once the settler has moved. TryBeginRecoveryRoute wraps TryBeginRecoveryRouteCore,
 * which plans a waypoint route to the requested target and falls back to a pulled-back goal, a
 * ladder route or a door route, with back-off timers between searches. The roof, water and swim
 * checks sample along a line or path and cache the answer for half a second.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Looks for a pair of standing points either side of a door, one to enter from and one to leave on, and plans the walk
        /// to the entry point. The nearest candidates are tried first, and the search gives up on its own time and the planner's budget.
        /// </summary>
        private bool TryBuildDoorPortal(Door door, Vector3 normal, float orientation, Vector3 finalTarget, float budgetCeiling,
            out Vector3 bestEntry, out Vector3 bestExit, out List<Vector3> bestApproach, out float bestScore, out bool approachPending,
            out bool bestViaNavmesh, bool spreadSearch = false)
        {
            Vector3 doorPosition = door.transform.position;
            // bestScore stays at float.MaxValue until a full approach is accepted, and the final
            // return tests exactly that.
            bestEntry = bestExit = default;
            bestApproach = null;
            bestScore = float.MaxValue;
            approachPending = false;
            bestViaNavmesh = false;
            double startedAt = Time.realtimeSinceStartupAsDouble;
            // The time limit is 8 ms of real time, so it does not depend on game time scale.
            bool OutOfTime() => (Time.realtimeSinceStartupAsDouble - startedAt) * 1000d >= 8d;

            // A horizontal axis along the door face, so each candidate can be shifted sideways
            // from the door's centre line.
            Vector3 lateral = Vector3.Cross(Vector3.up, normal).normalized;
            // Four depths times five sideways offsets give at most 20 entry and exit pairs.
            float[] depths = { 1.35f, 1.85f, 2.4f, 3f };
            float[] offsets = { 0f, 0.65f, -0.65f, 1.15f, -1.15f };
            var candidates = new List<PortalCandidate>();
            foreach (float depth in depths)
            {
                if (OutOfTime()) break;
                foreach (float offset in offsets)
                {
                    if (OutOfTime()) break;
                    // The entry lies on the orientation side and the exit is its mirror on the far
                    // side at the same offset; with orientation 1, depth 1.35 and offset 0.65,
                    // entry is door + normal*1.35 + lateral*0.65 and exit is door - normal*1.35 +
                    // lateral*0.65.
                    Vector3 entryWanted = doorPosition + normal * orientation * depth + lateral * offset;
                    Vector3 exitWanted = doorPosition - normal * orientation * depth + lateral * offset;
                    Vector3 entry, exit;
                    // Both points must project onto walkable ground on their own side, and the
                    // exit is only searched when the entry succeeded.
                    if (!TryFindPortalPoint(entryWanted, doorPosition, normal, orientation, out entry)
                        || !TryFindPortalPoint(exitWanted, doorPosition, normal, -orientation, out exit)) continue;
                    float lanePenalty = DoorPortalLanePenalty(entry, exit, doorPosition, normal);
                    // The estimate is straight-line walking distance plus a small charge for being
                    // off-centre; for example 10 m to the entry, 5 m from the exit to the target
                    // and offset 1.15 give 15.4025 plus the lane penalty.
                    candidates.Add(new PortalCandidate
                    {
                        Entry = entry,
                        Exit = exit,
                        Estimate = Utils.DistanceXZ(transform.position, entry) + Utils.DistanceXZ(exit, finalTarget) + Mathf.Abs(offset) * 0.35f + lanePenalty
                    });
                }
            }

            // approachesTried caps approach attempts at four; approachesBuilt caps them at two,
            // but it is handed back when an approach is rejected as blocked.
            int approachesBuilt = 0;
            int approachesTried = 0;
            var triedEntries = new List<Vector3>();
            foreach (PortalCandidate candidate in candidates.OrderBy(item => item.Estimate))
            {
                if (OutOfTime() || approachesBuilt >= 2 || approachesTried >= 4) break;
                if (CivilPathPlanner.BudgetUsedMilliseconds >= budgetCeiling) break;
                // Different depths and offsets can project onto the same walk point, so entries
                // within 0.15 m of one already tried are skipped.
                if (triedEntries.Any(tried => Utils.DistanceXZ(tried, candidate.Entry) < 0.15f)) continue;
                triedEntries.Add(candidate.Entry);

                Collider entryBlocker, exitBlocker, laneBlocker;
                // Passing the same point as both ends checks only that the standing spot is free.
                bool entryClear = DoorPassage.IsPassageClear(m_character, door, candidate.Entry, candidate.Entry, out entryBlocker);
                bool exitClear = DoorPassage.IsPassageClear(m_character, door, candidate.Exit, candidate.Exit, out exitBlocker);
                if (!entryClear || !exitClear)
                {
                    TraceNavigation("door-endpoint-rejected", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(candidate.Entry)
                        + " exit=" + NavigationDiagnostics.V(candidate.Exit) + " blocker=" + DoorPassage.Describe(entryClear ? exitBlocker : entryBlocker), 1f);
                    continue;
                }
                // The lane from entry to exit is only checked when the door is not shut.
                if (!DoorIsShut(door) && !DoorPassage.IsPassageClear(m_character, door, candidate.Entry, candidate.Exit, out laneBlocker))
                {
                    TraceNavigation("door-lane-rejected", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(candidate.Entry)
                        + " exit=" + NavigationDiagnostics.V(candidate.Exit) + " blocker=" + DoorPassage.Describe(laneBlocker), 1f);
                    continue;
                }

                approachesBuilt++;
                approachesTried++;
                bool viaNavmesh = false;
                bool built;
                List<Vector3> approach;
                // An outer gate with the palisade in the way is tried on the navmesh first; see
                // TryGateOutNavmeshApproach.
                if (TryGateOutNavmeshApproach(door, candidate.Entry, finalTarget, out approach))
                {
                    built = true;
                    viaNavmesh = true;
                }
                else if (spreadSearch)
                {
                    // Returning false with approachPending set tells the caller the search
                    // continues on later frames, and no other candidate is tried meanwhile.
                    if (!CivilPathPlanner.HasFrameBudget(transform)) return false;
                    built = CivilPathPlanner.TryBuildPathInTurns(transform.position, candidate.Entry, transform, NavigationActor + " (door approach)", out approach, out approachPending, true);
                    if (approachPending) return false;
                    if (!built)
                    {
                        // A side the planner proved unreachable is avoided for 30 s, otherwise for
                        // 8 s.
                        RememberPortalSideUnreachable(door, orientation, CivilPathPlanner.LastSearchProvedUnreachable ? 30f : 8f);
                        // Asking the navmesh is worthwhile only for an outer gate with the
                        // palisade between, or when the exit is at least 1.5 m nearer the target
                        // than the settler is now.
                        bool worthAskingNavmesh = (IsOuterGate(door) && PalisadeBetween(transform.position, finalTarget))
                            || Utils.DistanceXZ(candidate.Exit, finalTarget) <= Utils.DistanceXZ(transform.position, finalTarget) - 1.5f;
                        if (worthAskingNavmesh && Time.time >= _nextNavmeshApproachAsk)
                        {
                            // The navmesh fallback is asked at most once every 4 s across all
                            // doors.
                            _nextNavmeshApproachAsk = Time.time + 4f;
                            List<Vector3> navmeshRoute;
                            // The route is capped at the larger of NavmeshApproachCeiling and
                            // eight times the straight distance, so an entry 5 m away allows 40 m
                            // unless the ceiling is higher.
                            if (CivilPathPlanner.TryNavmeshRoute(transform.position, candidate.Entry, m_pathAgentType, out navmeshRoute)
                                && CivilPathPlanner.PathLength(navmeshRoute, transform.position) <= Mathf.Max(NavmeshApproachCeiling, Utils.DistanceXZ(transform.position, candidate.Entry) * 8f))
                            {
                                approach = navmeshRoute;
                                built = true;
                                viaNavmesh = true;
                                TraceNavigation("door-approach-navmesh", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(candidate.Entry)
                                    + " points=" + NavigationDiagnostics.Route(approach), 1f);
                            }
                        }
                    }
                }
                else
                {
                    built = CivilPathPlanner.TryBuildPath(transform.position, candidate.Entry, transform, NavigationActor + " (door approach)", out approach, true, 6f);
                }
                // A failed build still counts toward both approach limits.
                if (!built) continue;

                Collider approachBlocker;
                // Navmesh routes skip the physical clearance check.
                if (!viaNavmesh && !RouteTurn.IsPathClear(m_character, transform.position, approach, out approachBlocker))
                {
                    TraceNavigation("door-approach-rejected", NavigationDiagnostics.DoorInfo(door) + " blocker=" + DoorPassage.Describe(approachBlocker)
                        + " entry=" + NavigationDiagnostics.V(candidate.Entry) + " points=" + NavigationDiagnostics.Route(approach), 1f);
                    // A blocked approach bars this side for 12 s, and the built count is handed
                    // back so another candidate can still be built.
                    RememberPortalSideUnreachable(door, orientation, 12f);
                    approachesBuilt--;
                    continue;
                }

                Vector3 arrival = approach[approach.Count - 1];
                float remaining = Utils.DistanceXZ(arrival, candidate.Entry);
                // A navmesh route is accepted even if it stops short of the entry.
                if (!viaNavmesh && (remaining > 1.5f || Mathf.Abs(arrival.y - candidate.Entry.y) > ArrivalHeight))
                {
                    // The walk ends short of the door: never good enough while already on a route, and only worth
                    // remembering as a partial approach when it covers most of the way.
                    if (_doorRoute != null || _recoveryRoute != null)
                    {
                        TraceNavigation("door-approach-partial-rejected", NavigationDiagnostics.DoorInfo(door) + " remaining=" + NavigationDiagnostics.F(remaining), 1f);
                        return false;
                    }
                    // With the 4 m floor, a short walk can end up to 4 m from the door and still
                    // be kept as partial.
                    float whole = Utils.DistanceXZ(transform.position, candidate.Entry);
                    if (remaining > Mathf.Max(4f, whole * GetsGoingOver))
                    {
                        TraceNavigation("door-approach-partial-poor", NavigationDiagnostics.DoorInfo(door) + " remaining=" + NavigationDiagnostics.F(remaining)
                            + " of=" + NavigationDiagnostics.F(whole), 1f);
                        RememberPortalSideUnreachable(door, orientation, 12f);
                        return false;
                    }
                    // Across calls only the partial approach with the smallest remaining gap is
                    // kept.
                    if (_partialDoor == null || remaining < _partialRemaining)
                    {
                        _partialDoor = door;
                        _partialPoints = approach;
                        _partialRemaining = remaining;
                    }
                    TraceNavigation("door-approach-partial", NavigationDiagnostics.DoorInfo(door) + " remaining=" + NavigationDiagnostics.F(remaining)
                        + " points=" + NavigationDiagnostics.Route(approach), 1f);
                    // Every partial outcome ends the search for this door without trying the
                    // remaining candidates.
                    return false;
                }

                bestEntry = candidate.Entry;
                bestExit = candidate.Exit;
                bestApproach = approach;
                // The score uses the planned path length rather than the straight-line estimate;
                // the first full approach wins, even if a later one would score lower.
                bestScore = CivilPathPlanner.PathLength(approach, transform.position) + Utils.DistanceXZ(candidate.Exit, finalTarget)
                    + DoorPortalLanePenalty(candidate.Entry, candidate.Exit, doorPosition, normal);
                bestViaNavmesh = viaNavmesh;
                break;
            }
            return bestScore < float.MaxValue;
        }

        /// <summary>
        /// Entries are keyed by door instance and side, with orientation below zero counted as -1
        /// and anything else as 1; the time and position are stored so a recall can discard stale
        /// entries.
        /// </summary>
        private void RememberPortal(Door door, float orientation, bool built, Vector3 entry, Vector3 exit, List<Vector3> approach, float score, bool viaNavmesh)
        {
            if (door == null) return;
            _portalMemo[(door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1)] =
                new PortalMemo { At = Time.time, From = transform.position, Built = built, Entry = entry, Exit = exit, Approach = approach, Score = score, ViaNavmesh = viaNavmesh };
        }

        /// <summary>
        /// Gives back a memo for up to 3 s while the settler stays within 2 m of where it was
        /// stored; a memo with Built false still returns true, so callers read the cached failure
        /// through built.
        /// </summary>
        private bool TryRecallPortal(Door door, float orientation, out Vector3 entry, out Vector3 exit, out List<Vector3> approach, out float score, out bool viaNavmesh, out bool built)
        {
            entry = exit = default;
            approach = null;
            score = float.MaxValue;
            viaNavmesh = false;
            built = false;
            if (door == null) return false;
            (int id, int side) key = (door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1);
            PortalMemo memo;
            if (!_portalMemo.TryGetValue(key, out memo)) return false;
            if (Time.time - memo.At > 3f || Utils.DistanceXZ(memo.From, transform.position) > 2f)
            {
                _portalMemo.Remove(key);
                return false;
            }
            entry = memo.Entry; exit = memo.Exit; approach = memo.Approach; score = memo.Score; viaNavmesh = memo.ViaNavmesh; built = memo.Built;
            return true;
        }

        /// <summary>
        /// Tries a navmesh route to the entry only for an outer gate with the palisade between the
        /// settler and the target. The ask time is stored before querying, so even a failed query
        /// holds the same door back for 2 s, and the map is cleared outright once it exceeds 32
        /// doors to bound its size. The route must be non-empty and within the same length cap as
        /// the fallback in TryBuildDoorPortal.
        /// </summary>
        private bool TryGateOutNavmeshApproach(Door door, Vector3 entry, Vector3 finalTarget, out List<Vector3> waypoints)
        {
            waypoints = null;
            if (door == null || !IsOuterGate(door) || !PalisadeBetween(transform.position, finalTarget)) return false;
            int key = door.gameObject.GetInstanceID();
            float askedAt;
            if (_gateNavmeshAskedAt.TryGetValue(key, out askedAt) && Time.time - askedAt < 2f) return false;
            if (_gateNavmeshAskedAt.Count > 32) _gateNavmeshAskedAt.Clear();
            _gateNavmeshAskedAt[key] = Time.time;
            List<Vector3> route;
            if (!CivilPathPlanner.TryNavmeshRoute(transform.position, entry, m_pathAgentType, out route) || route == null || route.Count == 0
                || CivilPathPlanner.PathLength(route, transform.position) > Mathf.Max(NavmeshApproachCeiling, Utils.DistanceXZ(transform.position, entry) * 8f)) return false;
            waypoints = route;
            TraceNavigation("door-approach-navmesh-first", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(entry)
                + " points=" + NavigationDiagnostics.Route(waypoints), 1f);
            return true;
        }

        /// <summary>
        /// Stores the settler's position with an expiry time, so the mark lapses either by time or
        /// by movement, as PortalSideProvenUnreachable checks.
        /// </summary>
        private void RememberPortalSideUnreachable(Door door, float orientation, float seconds = 30f)
        {
            if (door == null) return;
            _portalSideUnreachable[(door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1)] =
                (transform.position, Time.time + seconds);
        }

        /// <summary>
        /// A mark holds until its expiry and only while the settler is within 2.5 m of where it was
        /// made; lapsed marks are removed here.
        /// </summary>
        private bool PortalSideProvenUnreachable(Door door, float orientation)
        {
            if (door == null) return false;
            (int id, int side) key = (door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1);
            (Vector3 from, float expiresAt) memo;
            if (!_portalSideUnreachable.TryGetValue(key, out memo)) return false;
            if (Time.time >= memo.expiresAt || Utils.DistanceXZ(memo.from, transform.position) > 2.5f)
            {
                _portalSideUnreachable.Remove(key);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Projects the desired point onto walkable ground and accepts it only on the expected
        /// side, at least 0.45 m from the door plane and within 2.5 m of door height. Mathf.Sign
        /// returns only 1 or -1, so expectedSide must be exactly one of those values to pass.
        /// </summary>
        private bool TryFindPortalPoint(Vector3 desired, Vector3 doorPosition, Vector3 normal, float expectedSide, out Vector3 point)
        {
            point = desired;
            if (!CivilPathPlanner.TryProjectWalkPoint(desired, transform, out point, true)) return false;
            Vector3 delta = point - doorPosition; delta.y = 0f;
            return Mathf.Sign(Vector3.Dot(normal, delta)) == expectedSide
                && Mathf.Abs(Vector3.Dot(normal, delta)) >= 0.45f
                && Mathf.Abs(point.y - doorPosition.y) <= 2.5f;
        }

        private static IEnumerable<Vector3> DoorPortalNormals(Door door)
        {
            var normals = new List<Vector3>();
            // An open door uses its own forward axis. A closed one uses the thinner horizontal axis of its largest leaf,
            // and without a leaf both horizontal axes of the door are offered.
            if (door.m_nview != null && door.m_nview.IsValid() && door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
            {
                AddPortalNormal(normals, door.transform.forward);
                return normals;
            }
            BoxCollider leaf = LargestDoorLeaf(door);
            if (leaf == null)
            {
                AddPortalNormal(normals, door.transform.forward);
                AddPortalNormal(normals, door.transform.right);
                return normals;
            }
            // The thinner horizontal axis of the leaf is taken as the crossing direction; a leaf 2
            // m wide in x and 0.2 m thick in z gives 2 > 0.2, so leaf.transform.forward is used.
            float sideExtent = WorldExtent(leaf, Vector3.right, leaf.size.x);
            float thicknessExtent = WorldExtent(leaf, Vector3.forward, leaf.size.z);
            AddPortalNormal(normals, sideExtent <= thicknessExtent ? leaf.transform.right : leaf.transform.forward);
            return normals;
        }

        /// <summary>
        /// Picks the non-trigger box, inactive children included, that stands at least 0.75 m tall
        /// and has the largest horizontal footprint in world units; on equal area the first found
        /// is kept, and null means no box qualified.
        /// </summary>
        private static BoxCollider LargestDoorLeaf(Door door)
        {
            BoxCollider best = null;
            float bestArea = 0f;
            foreach (BoxCollider box in door.GetComponentsInChildren<BoxCollider>(true))
            {
                if (box == null || box.isTrigger || WorldExtent(box, Vector3.up, box.size.y) < 0.75f) continue;
                float area = WorldExtent(box, Vector3.right, box.size.x) * WorldExtent(box, Vector3.forward, box.size.z);
                if (area <= bestArea) continue;
                best = box; bestArea = area;
            }
            return best;
        }

        /// <summary>
        /// Scales the local axis by the box size through the transform, so parent scale and
        /// rotation are included in the world length.
        /// </summary>
        private static float WorldExtent(BoxCollider box, Vector3 axis, float size)
        {
            return box.transform.TransformVector(axis * size).magnitude;
        }

        /// <summary>
        /// Flattens the candidate and drops it when little horizontal part is left (squared length
        /// under 0.1 before normalising). It also drops it when it lies within about 20 degrees of
        /// an existing normal in either direction, so forward and backward count as the same axis.
        /// </summary>
        private static void AddPortalNormal(ICollection<Vector3> normals, Vector3 candidate)
        {
            candidate.y = 0f;
            if (candidate.sqrMagnitude < 0.1f) return;
            candidate.Normalize();
            if (normals.Any(existing => Mathf.Abs(Vector3.Dot(existing, candidate)) > 0.94f)) return;
            normals.Add(candidate);
        }

        /// <summary>
        /// Whether going through this door from <paramref name="entrySide"/> would take the settler straight back through
        /// the door it crossed within the last few seconds.
        /// </summary>
        private bool JustCrossedBack(Door door, float entrySide)
        {
            // An id of 0 means no door has been crossed, and the refusal only applies within 6 s
            // of the last crossing.
            if (door == null || _lastCrossedDoorId == 0 || Time.time - _lastCrossedAt > 6f) return false;
            if (door.gameObject.GetInstanceID() != _lastCrossedDoorId) return false;
            // Pressed against this door just now: going back through it is allowed.
            if (door == _pressedAgainst && Time.time < _pressedAgainstUntil) return false;
            // Entering from the side opposite to the previous entry side means going back the way
            // the settler came.
            if (Mathf.Approximately(entrySide, -_lastCrossedEntrySide))
            {
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " refused to re-cross " + door.gameObject.name + " straight back");
                return true;
            }
            return false;
        }

        /// <summary>
        /// Whether the door lies on the ring around the frithstone between this settler and the target, one of them inside it
        /// and the other outside. Measured in the XZ plane like the rest of navigation.
        /// </summary>
        private bool CrossesSettlementBoundary(Frithstone frithstone, Vector3 doorPosition, Vector3 finalTarget)
        {
            // Each side needs a 1.25 m margin from the door's distance to the centre; with the
            // door 20 m out and the settler at 15 m, a target at 25 m crosses, but one at 21 m
            // does not.
            if (frithstone == null) return false;
            Vector3 center = frithstone.transform.position;
            float doorDistance = Utils.DistanceXZ(center, doorPosition);
            float selfDistance = Utils.DistanceXZ(center, transform.position);
            float targetDistance = Utils.DistanceXZ(center, finalTarget);
            return (selfDistance < doorDistance - 1.25f && targetDistance > doorDistance + 1.25f)
                || (selfDistance > doorDistance + 1.25f && targetDistance < doorDistance - 1.25f);
        }

        /// <summary>
        /// Only a route that sets _recoveryRoute resets the failure count; ladder and door handoffs
        /// also return true without it.
        /// </summary>
        private bool TryBeginRecoveryRoute(bool routeWanders = false, bool unreachableVerticalGoal = false)
        {
            if (PlannerResting) return false;
            // Noting whether a search was spent is what lets a route that was found cost nothing more;
            // only a search that came up empty holds the next one back.
            float nextSearchBefore = _nextRecoveryRouteSearch;
            bool result;
            using (AiPhases.Scope _phase = AiPhases.Measure("recovery")) { result = TryBeginRecoveryRouteCore(routeWanders, unreachableVerticalGoal); }
            if (result) { if (_recoveryRoute != null) { _recoveryFailures = 0; NotePlannerSuccess(); } return true; }
            // A failure is counted only when the core call moved the back-off into the future,
            // which it does once a search is spent; a pending search resets it to 0 and is not
            // counted.
            if (_nextRecoveryRouteSearch != nextSearchBefore && _nextRecoveryRouteSearch > Time.time && _requestedTarget.HasValue)
            {
                Vector3 failed = _requestedTarget.Value;
                // Failures at a goal more than 2 m from the previous one start counting again from
                // zero.
                if (Utils.DistanceXZ(failed, _recoveryFailedFor) > 2f) _recoveryFailures = 0;
                _recoveryFailedFor = failed;
                _recoveryFailures++;
                NotePlannerFailure();                   // the planner-wide watcher, counted independently of the per-goal memory below
                // From the second consecutive failure at one goal the retry waits longer, two seconds more per failure up to six.
                if (_recoveryFailures > 1) _nextRecoveryRouteSearch = Mathf.Max(_nextRecoveryRouteSearch, Time.time + Mathf.Min(2f * Mathf.Min(_recoveryFailures - 1, 3), 6f));
            }
            return false;
        }

        private bool TryBeginRecoveryRouteCore(bool routeWanders = false, bool unreachableVerticalGoal = false)
        {
            // Nothing is planned while a door or recovery route is being followed, with no target,
            // or before the back-off time.
            if (_doorRoute != null || _recoveryRoute != null || !_requestedTarget.HasValue || Time.time < _nextRecoveryRouteSearch)
                return false;

            Vector3 goal = _requestedTarget.Value;
            bool verticalDifference = Mathf.Abs(goal.y - transform.position.y) > ArrivalHeight;
            // A near goal on the same level with nothing built in the way needs no recovery route.
            if (!unreachableVerticalGoal && !verticalDifference && Utils.DistanceXZ(transform.position, goal) < 3f
                && !HasStructuralObstructionTowards(goal)) return false;
            // Without frame budget the call returns before the back-off is moved, so the caller
            // counts no failure.
            if (!CivilPathPlanner.HasFrameBudget(transform)) return false;
            // Backed off BEFORE the search is spent, not only after it fails.
            _nextRecoveryRouteSearch = Time.time + 2f;

            // Returning here leaves the back-off set above in place.
            if (!routeWanders && !unreachableVerticalGoal && !verticalDifference && !HasStructuralObstructionTowards(goal)
                && !WaterBetween(goal)) return false;

            List<Vector3> waypoints = null;
            // A goal under water, or one whose full search just failed, skips the full search.
            bool refused = WorkArea.Submerged(goal)
                || (Time.time < _fullRouteRefusedUntil && Vector3.Distance(_fullRouteRefusedGoal, goal) < 0.5f);
            bool pending = false;
            // The full search is spread over frames, and pending means it has not finished.
            bool found = !refused && TryRouteTo(goal, " (recovery)", out waypoints, out pending);
            if (!found && !pending)
            {
                // Only a full search that actually ran and failed is remembered, for 2 s, for
                // goals within 0.5 m.
                if (!refused)
                {
                    _fullRouteRefusedGoal = goal;
                    _fullRouteRefusedUntil = Time.time + 2f;
                }
                // The pulled-back goal is tried only when the full search did not stay pending.
                found = TryRouteShortOf(goal, out waypoints, out pending);
            }
            if (!found)
            {
                // A search still running across frames is asked again at once.
                if (pending)
                {
                    // Zeroing the back-off lets the next call resume the pending search at once,
                    // and the flag marks half a second of searching.
                    _nextRecoveryRouteSearch = 0f;
                    _recoverySearchingUntil = Time.time + 0.5f;
                    return false;
                }
                // A goal more than 2.5 m above or below the settler is offered to the ladder
                // route.
                if (Mathf.Abs(goal.y - transform.position.y) > 2.5f && TryBeginLadderRoute(goal)) return true;
                // The planner's last shut door in the way gets a door-route handoff.
                if (CivilPathPlanner.LastShutDoorInTheWay != null)
                {
                    Door blocker = CivilPathPlanner.LastShutDoorInTheWay;
                    if (TryBeginDoorRoute(blocker))
                    {
                        TraceNavigation("recovery-door-handoff", "blocker=shut " + blocker.gameObject.name
                            + " requested=" + NavigationDiagnostics.P(_requestedTarget) + " selected=" + NavigationDiagnostics.DoorInfo(_doorRoute?.Door), 1f);
                        return true;
                    }
                }
                return false;
            }
            _recoverySearchingUntil = 0f;
            // A route that ends more than 2.5 m off the goal's height also hands over to a ladder
            // route.
            if (waypoints != null && waypoints.Count > 0 && Mathf.Abs(waypoints[waypoints.Count - 1].y - goal.y) > 2.5f
                && TryBeginLadderRoute(goal)) return true;

            if (LeavesSettlement(goal, waypoints))
            {
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " rejected a recovery route that left the settlement");
                return false;
            }

            Collider blocking;
            // A route blocked by something inside a door becomes a door route; any other blocker
            // rejects the route.
            if (!RouteTurn.IsPathClear(m_character, transform.position, waypoints, out blocking))
            {
                Door routeDoor = blocking != null ? blocking.GetComponentInParent<Door>() : null;
                if (routeDoor != null && TryBeginDoorRoute(routeDoor))
                {
                    TraceNavigation("recovery-door-handoff", "blocker=" + DoorPassage.Describe(blocking)
                        + " requested=" + NavigationDiagnostics.P(_requestedTarget) + " selected=" + NavigationDiagnostics.DoorInfo(_doorRoute?.Door), 1f);
                    return true;
                }
                TraceNavigation("recovery-route-rejected", "blocker=" + DoorPassage.Describe(blocking) + " points=" + NavigationDiagnostics.Route(waypoints), 1f);
                return false;
            }

            // The route expires after RouteLifetime, and following starts at the first waypoint
            // with fresh progress tracking.
            _recoveryRoute = new WaypointRoute { Points = waypoints, ExpiresAt = Time.time + RouteLifetime(waypoints, transform.position) };
            _moveTarget = waypoints[0];
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(transform.position, _moveTarget.Value);
            _stopDistance = 0.45f;
            _run = _requestedRun;
            _pathFailing = false;
            ResetProgress(_moveTarget.Value);
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " following physical recovery " + $"route ({waypoints.Count} waypoint(s))");
            return true;
        }

        /// <summary>
        /// Allows 1.5 s per metre plus 8 s, clamped to 12 to 45 s; 10 m gives 23 s, 2 m gives 12 s,
        /// and 30 m gives 45 s.
        /// </summary>
        private static float RouteLifetime(List<Vector3> waypoints, Vector3 from)
        {
            return Mathf.Clamp(CivilPathPlanner.PathLength(waypoints, from) * 1.5f + 8f, 12f, 45f);
        }

        /// <summary>
        /// The one wrapper recovery routes are planned through, spread over frames by the planner.
        /// </summary>
        private bool TryRouteTo(Vector3 goal, string label, out List<Vector3> waypoints, out bool pending)
        {
            return CivilPathPlanner.TryBuildPathInTurns(transform.position, goal, transform, NavigationActor + label, out waypoints, out pending, true);
        }

        /// <summary>
        /// Plans to a point on the settler's own approach to the goal rather than to the goal itself, pulled back by at least
        /// the requested stop distance, so the route ends where it can be arrived at.
        /// </summary>
        private bool TryRouteShortOf(Vector3 wanted, out List<Vector3> waypoints, out bool pending)
        {
            // The point is moved along the horizontal line from the goal toward the settler, by
            // the larger of 0.9 m and the requested stop distance, and kept at goal height. A
            // settler at (10,0,0) with the goal at the origin and a stop distance of 0.5 gives
            // (0.9,0,0). It fails when the settler is within about 0.32 m of the goal
            // horizontally.
            waypoints = null;
            pending = false;
            Vector3 approach = transform.position - wanted;
            approach.y = 0f;
            if (approach.sqrMagnitude < 0.1f) return false;
            Vector3 pulledBack = wanted + approach.normalized * Mathf.Max(0.9f, _requestedStopDistance);
            pulledBack.y = wanted.y;
            return TryRouteTo(pulledBack, " (recovery, pulled back)", out waypoints, out pending);
        }

        /// <summary>
        /// Applies only while the settler is inside the settlement area. At night any target
        /// outside is refused; by day a target outside is allowed, and a route is refused only when
        /// its target is inside but some waypoint leaves the area.
        /// </summary>
        private bool LeavesSettlement(Vector3 target, List<Vector3> waypoints)
        {
            if (_controller == null || !_controller.InSettlementArea(transform.position)) return false;
            if (EnvMan.IsNight() && !_controller.InSettlementArea(target))
            {
                Diagnostics.Log("Innangard[curfew]: " + _controller.PanelName + " will not leave the settlement after dark");
                return true;
            }
            if (waypoints == null || !_controller.InSettlementArea(target)) return false;
            for (int i = 0; i < waypoints.Count; i++)
            {
                if (!_controller.InSettlementArea(waypoints[i])) return true;
            }
            return false;
        }

        /// <summary>
        /// Reuses the last answer for 0.5 s while both ends stay within 0.75 m of the checked ones.
        /// </summary>
        private bool RoofBetween(Vector3 target)
        {
            // The line is sampled once a metre, and never more than RoofMostSamples times.
            if (_roofLineValid
                && Time.time - _roofLineCheckedAt < 0.5f
                && Utils.DistanceXZ(_roofLineTarget, target) < 0.75f
                && Utils.DistanceXZ(_roofLineOrigin, transform.position) < 0.75f)
                return _roofLineCached;

            _roofLineValid = true;
            _roofLineCheckedAt = Time.time;
            _roofLineTarget = target;
            _roofLineOrigin = transform.position;
            _roofLineCached = false;

            Vector3 from = transform.position;
            // Only interior points are tested, each snapped to ground height: 3.4 m gives 4
            // samples and tests the 25%, 50% and 75% points, while anything under 1 m tests none
            // and returns false.
            int samples = Mathf.Min(Mathf.CeilToInt(Utils.DistanceXZ(from, target) / 1f), RoofMostSamples);
            for (int i = 1; i < samples; i++)
            {
                Vector3 point = Vector3.Lerp(from, target, i / (float)samples);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground)) point.y = ground;
                if (!CivilPathPlanner.StandsOnARoof(point)) continue;
                _roofLineCached = true;
                break;
            }
            return _roofLineCached;
        }

        private bool WaterBetween(Vector3 target)
        {
            // Uses the same half-second, 0.75 m cache rule as RoofBetween.
            if (_waterValid && Time.time - _waterCheckedAt < 0.5f
                && Utils.DistanceXZ(_waterTarget, target) < 0.75f
                && Utils.DistanceXZ(_waterOrigin, transform.position) < 0.75f) return _waterCached;
            _waterValid = true; _waterCheckedAt = Time.time; _waterTarget = target; _waterOrigin = transform.position;
            _waterCached = ProbeWaterBetween(target);
            return _waterCached;
        }

        private bool ProbeWaterBetween(Vector3 target)
        {
            // Gives false while already swimming and for targets under 4 m away.
            if (m_character == null || m_character.IsSwimming()) return false;
            Vector3 from = transform.position;
            if (Utils.DistanceXZ(from, target) < 4f) return false;
            // Samples every 2 m of interior line: 9 m gives 5 steps and tests 4 points, each at
            // ground height.
            int steps = Mathf.CeilToInt(Utils.DistanceXZ(from, target) / 2f);
            for (int i = 1; i < steps; i++)
            {
                Vector3 point = Vector3.Lerp(from, target, i / (float)steps);
                if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(point, out float ground)) point.y = ground;
                if (WorkArea.Submerged(point)) return true;
            }
            return false;
        }

        private bool VanillaRouteSwims()
        {
            // The early returns come before the cache, so a cached true is never returned while
            // swimming is allowed or the path is empty.
            if (MaySwim || m_path == null || m_path.Count == 0 || m_character == null || m_character.IsSwimming()) return false;
            // The path is rescanned at most every 0.5 s, and the refusal is logged once per
            // rescan.
            if (Time.time - _swimCheckedAt < 0.5f) return _swimCached;
            _swimCheckedAt = Time.time;
            _swimCached = false;
            for (int i = 0; i < m_path.Count; i++)
            {
                if (!WorkArea.Submerged(m_path[i])) continue;
                _swimCached = true;
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " refused a vanilla route that went through the water");
                break;
            }
            return _swimCached;
        }
    }
}
