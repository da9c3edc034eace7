/*
 * Chooses where a settler stands on each side of a door and how it walks to the near side, and
 * starts a recovery route when the settler cannot reach its requested target. Door results are
 * cached per door and side in `_portalMemo`; `_portalSideUnreachable` holds failures and
 * `_gateNavmeshAskedAt` holds navmesh throttles, each keyed by instance id. A portal search
 * samples mirrored point pairs around the door plane and ranks them by a cheap estimate. It then
 * pays for real path searches on only a few of them, under an 8 ms wall-clock cap. Recovery runs
 * through `TryBeginRecoveryRoute`, which wraps the core search with gating, a slot-wait check and
 * a growing backoff. The core falls back from a full search to a pulled-back goal, then a ladder,
 * then a door handoff.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Builds up to 20 candidate pairs (4 distances × 5 sideways offsets), keeps those that
        /// land on walkable ground on the correct sides, and sorts them by estimate. It then
        /// searches approach paths in that order and keeps the first that passes every check. It
        /// returns false early when a spread search is pending, is waiting for a slot, or yields
        /// only a partial approach. In that case `approachPending` tells the caller whether to poll
        /// again.
        /// </summary>
        private bool TryBuildDoorPortal(Door door, Vector3 normal, float orientation, Vector3 finalTarget, float budgetCeiling, out Vector3 bestEntry, out Vector3 bestExit, out List<Vector3> bestApproach, out float bestScore, out bool approachPending, out bool bestViaNavmesh, bool spreadSearch = false)
        {
            Vector3 doorPosition = door.transform.position;
            bestEntry = default(Vector3);
            bestExit = default(Vector3);
            bestApproach = null;
            bestScore = float.MaxValue;
            approachPending = false;
            bestViaNavmesh = false;
            // A single start time caps both the sampling loop and the search loop at 8 ms of real
            // time combined.
            double started = Time.realtimeSinceStartupAsDouble;

            // Horizontal axis along the width of the doorway, at right angles to the normal. The
            // sill offsets slide both points of a pair sideways along the threshold.
            Vector3 sill = Vector3.Cross(Vector3.up, normal).normalized;
            float[] distances = { 1.35f, 1.85f, 2.4f, 3f };
            float[] sillOffsets = { 0f, 0.65f, -0.65f, 1.15f, -1.15f };
            List<PortalCandidate> candidates = new List<PortalCandidate>();
            for (int distanceIndex = 0; distanceIndex < distances.Length; distanceIndex++)
            {
                if ((Time.realtimeSinceStartupAsDouble - started) * 1000.0 >= 8.0) break;
                for (int sillIndex = 0; sillIndex < sillOffsets.Length; sillIndex++)
                {
                    if ((Time.realtimeSinceStartupAsDouble - started) * 1000.0 >= 8.0) break;
                    // Both points share one sill offset and mirror each other through the door
                    // plane. For example, with orientation 1, distance 1.35 and offset 0.65, A is
                    // door + normal·1.35 + sill·0.65 and B is door − normal·1.35 + sill·0.65.
                    Vector3 rawSideA = doorPosition + normal * orientation * distances[distanceIndex] + sill * sillOffsets[sillIndex];
                    Vector3 rawSideB = doorPosition - normal * orientation * distances[distanceIndex] + sill * sillOffsets[sillIndex];
                    Vector3 sideA;
                    Vector3 sideB;
                    // Each point must project onto walkable ground on its own side (`+orientation`
                    // for A, `-orientation` for B), or the pair is dropped.
                    if (!TryFindPortalPoint(rawSideA, doorPosition, normal, orientation, out sideA)
                        || !TryFindPortalPoint(rawSideB, doorPosition, normal, -orientation, out sideB)) continue;

                    float confinementPenalty = DoorPortalLanePenalty(sideA, sideB, doorPosition, normal);
                    // The estimate is only used for ordering: straight-line distance to the entry,
                    // plus exit-to-target distance, plus 0.35 per metre of sideways offset, plus
                    // the lane penalty. An offset of ±1.15 adds about 0.40.
                    candidates.Add(new PortalCandidate { Entry = sideA, Exit = sideB, Estimate = Utils.DistanceXZ(transform.position, sideA) + Utils.DistanceXZ(sideB, finalTarget) + Mathf.Abs(sillOffsets[sillIndex]) * 0.35f + confinementPenalty });
                }
            }

            int built = 0;
            int searched = 0;
            List<Vector3> evaluatedEntries = new List<Vector3>();
            foreach (PortalCandidate candidate in candidates.OrderBy(item => item.Estimate))
            {
                // The counters only advance for candidates that pass the endpoint and lane checks,
                // so rejected candidates cost time but not search slots.
                if ((Time.realtimeSinceStartupAsDouble - started) * 1000.0 >= 8.0 || built >= 2 || searched >= 4) break;
                if (CivilPathPlanner.BudgetUsedMilliseconds >= budgetCeiling) break;
                bool duplicate = false;
                // Different distance/offset samples can project onto the same spot. An entry
                // within 0.15 m horizontally of one already tried is skipped.
                for (int index = 0; index < evaluatedEntries.Count; index++)
                {
                    if (Utils.DistanceXZ(evaluatedEntries[index], candidate.Entry) < 0.15f) { duplicate = true; break; }
                }
                if (duplicate) continue;
                evaluatedEntries.Add(candidate.Entry);

                Collider entryObstacle;
                Collider exitObstacle;
                // Passing the same point as start and end checks only the standing spot itself,
                // not a path.
                bool entryClear = DoorPassage.IsPassageClear(m_character, door, candidate.Entry, candidate.Entry, out entryObstacle);
                bool exitClear = DoorPassage.IsPassageClear(m_character, door, candidate.Exit, candidate.Exit, out exitObstacle);
                if (!entryClear || !exitClear)
                {
                    // The blocker reported is the entry's obstacle unless the entry was clear.
                    TraceNavigation("door-endpoint-rejected", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(candidate.Entry) + " exit=" + NavigationDiagnostics.V(candidate.Exit) + " blocker=" + DoorPassage.Describe(entryClear ? exitObstacle : entryObstacle), 1f);
                    continue;
                }

                Collider laneObstacle;
                // The entry-to-exit lane is only checked while the door is not shut, so a closed
                // leaf does not count as the blocker.
                if (!DoorIsShut(door) && !DoorPassage.IsPassageClear(m_character, door, candidate.Entry, candidate.Exit, out laneObstacle))
                {
                    TraceNavigation("door-lane-rejected", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(candidate.Entry) + " exit=" + NavigationDiagnostics.V(candidate.Exit) + " blocker=" + DoorPassage.Describe(laneObstacle), 1f);
                    continue;
                }
                built++;
                searched++;

                bool viaNavmesh = false;
                List<Vector3> toEntry;
                bool approachReady;
                // Outer gates with a palisade between the settler and its target try a throttled
                // navmesh route first (see `TryGateOutNavmeshApproach`).
                if (TryGateOutNavmeshApproach(door, candidate.Entry, finalTarget, out toEntry))
                {
                    approachReady = true;
                    viaNavmesh = true;
                }
                else if (spreadSearch)
                {
                    // Without frame budget this returns false with `approachPending` still false,
                    // so the caller sees a plain failure.
                    if (!CivilPathPlanner.HasFrameBudget(transform))
                        return false;
                    // The search may run over several frames. While it is pending the method
                    // returns false with `approachPending` set, so the caller polls again later.
                    approachReady = CivilPathPlanner.TryBuildPathInTurns(transform.position, candidate.Entry, transform, NavigationActor + " (door approach)", out toEntry, out approachPending, true);
                    if (approachPending) return false;
                    // Waiting for a search slot proves nothing about this side, so it returns
                    // without marking the side unreachable.
                    if (!approachReady && CivilPathPlanner.LastAskWaitedForSlot) return false;
                    if (!approachReady)
                    {
                        // The side is blocked longer when the search proved it unreachable than
                        // when it merely ran out of time.
                        RememberPortalSideUnreachable(door, orientation, CivilPathPlanner.LastSearchProvedUnreachable ? ProvenUnreachableSeconds : SearchTimedOutSeconds);

                        // Navmesh fallback applies when the door is an outer gate with a palisade
                        // in the way, or when the exit is at least 1.5 m closer to the target than
                        // the settler is. The assignment inside the condition rate-limits asks.
                        // The route is kept only if its length is at most max(ceiling, 8 ×
                        // straight distance); an entry 5 m away allows 40 m or the ceiling.
                        if ((IsOuterGate(door) && PalisadeBetween(transform.position, finalTarget) || Utils.DistanceXZ(candidate.Exit, finalTarget) <= Utils.DistanceXZ(transform.position, finalTarget) - 1.5f) && Time.time >= _nextNavmeshApproachAsk && (_nextNavmeshApproachAsk = Time.time + NavmeshApproachAskEvery) > 0f && CivilPathPlanner.TryNavmeshRoute(transform.position, candidate.Entry, m_pathAgentType, out List<Vector3> navmeshRoute) && CivilPathPlanner.PathLength(navmeshRoute, transform.position) <= Mathf.Max(NavmeshApproachCeiling, Utils.DistanceXZ(transform.position, candidate.Entry) * 8f))
                        {
                            toEntry = navmeshRoute;
                            approachReady = true;
                            viaNavmesh = true;
                            TraceNavigation("door-approach-navmesh", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(candidate.Entry) + " points=" + NavigationDiagnostics.Route(toEntry), 1f);
                        }
                    }
                }
                else
                {
                    // Non-spread mode builds the approach synchronously in this call.
                    approachReady = CivilPathPlanner.TryBuildPath(transform.position, candidate.Entry, transform, NavigationActor + " (door approach)", out toEntry, true, 6f);
                }
                if (approachReady)
                {
                    Collider routeObstacle;
                    // Planner routes are re-checked for physical obstruction; navmesh routes skip
                    // this check. A rejection undoes `built` but not `searched`, so it still uses
                    // one of the four searches.
                    if (!viaNavmesh && !RouteTurn.IsPathClear(m_character, transform.position, toEntry, out routeObstacle))
                    {
                        TraceNavigation("door-approach-rejected", NavigationDiagnostics.DoorInfo(door) + " blocker=" + DoorPassage.Describe(routeObstacle) + " entry=" + NavigationDiagnostics.V(candidate.Entry) + " points=" + NavigationDiagnostics.Route(toEntry), 1f);
                        RememberPortalSideUnreachable(door, orientation, ApproachRejectedSeconds);
                        built--;
                        continue;
                    }

                    Vector3 reached = toEntry[toEntry.Count - 1];
                    // `shortBy` is how far the route's last waypoint stops from the entry,
                    // measured horizontally.
                    float shortBy = Utils.DistanceXZ(reached, candidate.Entry);
                    // A planner route is partial when it ends more than 1.5 m short horizontally,
                    // or off by more than `ArrivalHeight` vertically.
                    if (!viaNavmesh && (shortBy > 1.5f || Mathf.Abs(reached.y - candidate.Entry.y) > ArrivalHeight))
                    {
                        // While a door or recovery route is already active, a partial approach
                        // ends the search outright.
                        if (_doorRoute != null || _recoveryRoute != null)
                        {
                            TraceNavigation("door-approach-partial-rejected", NavigationDiagnostics.DoorInfo(door) + " remaining=" + NavigationDiagnostics.F(shortBy), 1f);
                            return false;
                        }
                        float closerBefore;
                        closerBefore = Utils.DistanceXZ(transform.position, candidate.Entry);
                        // A partial route may fall short by up to max(4 m, 40% of the straight
                        // distance). For example, an entry 20 m away allows 8 m; one 5 m away
                        // allows 4 m.
                        if (shortBy > Mathf.Max(4f, closerBefore * 0.4f))
                        {
                            TraceNavigation("door-approach-partial-poor", NavigationDiagnostics.DoorInfo(door) + " remaining=" + NavigationDiagnostics.F(shortBy) + " of=" + NavigationDiagnostics.F(closerBefore), 1f);
                            RememberPortalSideUnreachable(door, orientation, ApproachRejectedSeconds);
                            return false;
                        }

                        // Remember the prefix as a fallback, but only if it gets closer than a prefix already held.
                        if (_partialDoor == null || shortBy < _partialRemaining)
                        {
                            _partialDoor = door;
                            _partialPoints = toEntry;
                            _partialRemaining = shortBy;
                        }
                        TraceNavigation("door-approach-partial", NavigationDiagnostics.DoorInfo(door) + " remaining=" + NavigationDiagnostics.F(shortBy) + " points=" + NavigationDiagnostics.Route(toEntry), 1f);
                        // A usable partial also ends the search with false. Only the stored prefix
                        // fields carry it forward.
                        return false;
                    }

                    bestEntry = candidate.Entry;
                    bestExit = candidate.Exit;
                    bestApproach = toEntry;
                    // The real score uses the approach path's walked length instead of the
                    // straight line, and drops the sill-offset term used in the estimate.
                    bestScore = CivilPathPlanner.PathLength(toEntry, transform.position) + Utils.DistanceXZ(candidate.Exit, finalTarget) + DoorPortalLanePenalty(candidate.Entry, candidate.Exit, doorPosition, normal);
                    bestViaNavmesh = viaNavmesh;
                    // Candidates are visited in ascending estimate, so the first accepted one is
                    // the lowest-estimated pair that passes.
                    break;
                }
            }
            // True only when some candidate was accepted and its score set.
            return bestScore < float.MaxValue;
        }

        /// <summary>
        /// Stores one result per door and side, where orientation 0 counts as +1. A new call
        /// overwrites the old entry. The time and position recorded here let `TryRecallPortal`
        /// expire it.
        /// </summary>
        private void RememberPortal(Door door, float orientation, bool built, Vector3 entry, Vector3 exit, List<Vector3> approach, float score, bool viaNavmesh)
        {
            if (door == null) return;
            _portalMemo[(door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1)] = new PortalMemo { At = Time.time, From = transform.position, Built = built, Entry = entry, Exit = exit, Approach = approach, Score = score, ViaNavmesh = viaNavmesh };
        }

        /// <summary>
        /// Returns a memo only while it is younger than `PortalMemoSeconds` and the settler has
        /// moved no more than `PortalMemoMove` since it was stored; otherwise the memo is deleted.
        /// A fresh memo is returned whatever its `Built` flag, so callers must read `built`.
        /// </summary>
        private bool TryRecallPortal(Door door, float orientation, out Vector3 entry, out Vector3 exit, out List<Vector3> approach, out float score, out bool viaNavmesh, out bool built)
        {
            entry = default(Vector3);
            exit = default(Vector3);
            approach = null;
            score = float.MaxValue;
            viaNavmesh = false;
            built = false;
            if (door == null) return false;
            (int, int) key = (door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1);
            PortalMemo memo;
            if (!_portalMemo.TryGetValue(key, out memo)) return false;
            if (Time.time - memo.At > PortalMemoSeconds || Utils.DistanceXZ(memo.From, transform.position) > PortalMemoMove) { _portalMemo.Remove(key); return false; }
            entry = memo.Entry; exit = memo.Exit; approach = memo.Approach; score = memo.Score; viaNavmesh = memo.ViaNavmesh; built = memo.Built;
            return true;
        }

        /// <summary>
        /// Only for outer gates with a palisade between the settler and its target. Each door is
        /// asked at most once per `GateNavmeshAskEvery`.
        /// </summary>
        private bool TryGateOutNavmeshApproach(Door door, Vector3 entry, Vector3 finalTarget, out List<Vector3> waypoints)
        {
            waypoints = null;
            if (door == null || !IsOuterGate(door) || !PalisadeBetween(transform.position, finalTarget)) return false;
            int id = door.gameObject.GetInstanceID();
            float last;
            if (_gateNavmeshAskedAt.TryGetValue(id, out last) && Time.time - last < GateNavmeshAskEvery) return false;
            // The table is emptied outright once it holds more than 32 doors, which keeps its size
            // bounded.
            if (_gateNavmeshAskedAt.Count > 32) _gateNavmeshAskedAt.Clear();
            // The time is stamped before the query, so failed asks are throttled as well.
            _gateNavmeshAskedAt[id] = Time.time;

            List<Vector3> route;
            // The route is refused when empty, or when it is longer than max(ceiling, 8 × straight
            // distance), so large detours are not taken.
            if (!CivilPathPlanner.TryNavmeshRoute(transform.position, entry, m_pathAgentType, out route)
                || route == null || route.Count == 0
                || CivilPathPlanner.PathLength(route, transform.position) > Mathf.Max(NavmeshApproachCeiling, Utils.DistanceXZ(transform.position, entry) * 8f))
                return false;

            waypoints = route;
            TraceNavigation("door-approach-navmesh-first", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(entry) + " points=" + NavigationDiagnostics.Route(waypoints), 1f);
            return true;
        }

        /// <summary>
        /// Stores where the settler stood and when the block ends. `PortalSideProvenUnreachable`
        /// drops the entry once that time passes or the settler moves away.
        /// </summary>
        private void RememberPortalSideUnreachable(Door door, float orientation, float seconds = ProvenUnreachableSeconds)
        {
            if (door == null) return;

            // Keyed by side as well as door: an unsigned key would merge both sides of the threshold.
            _portalSideUnreachable[(door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1)] = (transform.position, Time.time + seconds);
        }

        /// <summary>
        /// Stale entries are deleted lazily when read here. A move beyond `ProvenUnreachableMove`
        /// clears the block even before it expires.
        /// </summary>
        private bool PortalSideProvenUnreachable(Door door, float orientation)
        {
            if (door == null) return false;

            (int, int) key = (door.gameObject.GetInstanceID(), orientation < 0f ? -1 : 1);
            (Vector3, float) memory;
            if (!_portalSideUnreachable.TryGetValue(key, out memory)) return false;
            if (Time.time >= memory.Item2 || Utils.DistanceXZ(memory.Item1, transform.position) > ProvenUnreachableMove)
            {
                _portalSideUnreachable.Remove(key);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Projects the desired point onto walkable ground, then accepts it only if it lies on the
        /// expected side of the door plane, at least 0.45 m from it, and within 2.5 m of the door's
        /// height. `Mathf.Sign` returns only ±1, so `expectedSide` must be exactly 1 or −1 to ever
        /// match.
        /// </summary>
        private bool TryFindPortalPoint(Vector3 desired, Vector3 doorPosition, Vector3 normal, float expectedSide, out Vector3 point)
        {
            point = desired;
            if (!CivilPathPlanner.TryProjectWalkPoint(desired, transform, out point, true)) return false;

            Vector3 delta = point - doorPosition;
            delta.y = 0f;

            return Mathf.Sign(Vector3.Dot(normal, delta)) == expectedSide
                && Mathf.Abs(Vector3.Dot(normal, delta)) >= 0.45f
                && Mathf.Abs(point.y - doorPosition.y) <= 2.5f;
        }

        /// <summary>
        /// When the door's synced state integer is non-zero, only its forward axis is offered.
        /// Otherwise the normal comes from the largest leaf collider; with no leaf, both forward
        /// and right are offered. At most two normals are returned.
        /// </summary>
        private static IEnumerable<Vector3> DoorPortalNormals(Door door)
        {
            List<Vector3> normals = new List<Vector3>();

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

            float sizeAxisZero = WorldExtent(leaf, Vector3.right, leaf.size.x);
            float sizeAxisTwo = WorldExtent(leaf, Vector3.forward, leaf.size.z);
            // The thinner horizontal extent is the direction a walker crosses. For example, a leaf
            // 2 m along x and 0.2 m along z yields `leaf.transform.forward`.
            Vector3 blockedNormal = sizeAxisZero <= sizeAxisTwo ? leaf.transform.right : leaf.transform.forward;
            AddPortalNormal(normals, blockedNormal);
            return normals;
        }

        /// <summary>
        /// Scans child boxes, including inactive ones. Triggers and boxes shorter than
        /// `DoorLeafMinimumHeight` in world units are skipped. It picks the largest horizontal
        /// footprint; on a tie the first found is kept, and it returns null when none qualifies.
        /// </summary>
        internal static BoxCollider LargestDoorLeaf(Door door)
        {
            BoxCollider largest = null;
            float largestArea = 0f;
            BoxCollider[] boxes = door.GetComponentsInChildren<BoxCollider>(true);
            for (int index = 0; index < boxes.Length; index++)
            {
                BoxCollider box = boxes[index];
                if (box == null || box.isTrigger || WorldExtent(box, Vector3.up, box.size.y) < DoorLeafMinimumHeight) continue;

                float area = WorldExtent(box, Vector3.right, box.size.x) * WorldExtent(box, Vector3.forward, box.size.z);
                if (area <= largestArea) continue;

                largest = box;
                largestArea = area;
            }

            return largest;
        }

        /// <summary>
        /// Applies the box transform's rotation and scale to a local axis. A local size of 2 under
        /// an effective scale of 1.5 gives 3.
        /// </summary>
        internal static float WorldExtent(BoxCollider box, Vector3 axis, float size)
        {
            return box.transform.TransformVector(axis * size).magnitude;
        }

        /// <summary>
        /// Flattens the vector and drops it if its horizontal length is under about 0.32. It also
        /// drops it if it lies within roughly 20° of a normal already held, counting opposite
        /// directions as the same.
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
        /// Refuses only when this door was the last one crossed, the crossing was within
        /// `ReverseCrossingGuardSeconds`, and the settler would now enter from the opposite side.
        /// </summary>
        private bool JustCrossedBack(Door door, float entrySide)
        {
            if (door == null || _lastCrossedDoorId == 0 || Time.time - _lastCrossedAt > ReverseCrossingGuardSeconds) return false;
            if (door.gameObject.GetInstanceID() != _lastCrossedDoorId) return false;

            // A committed leg is built to cross one physical doorway from both sides.
            // Keep refusing immediate back-and-forth physics in ordinary navigation,
            // but let a contested post-confirmation return trip run its handoff and
            // timeout instead of being mistaken for stale residency.
            if (door == _pressedAgainst && Time.time < _pressedAgainstUntil) return false;

            // For example, if the last crossing entered from side +1 and this one enters from −1,
            // it is refused.
            if (Mathf.Approximately(entrySide, -_lastCrossedEntrySide))
            {
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " refused to re-cross " + door.gameObject.name + " straight back");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses distance from the frithstone as a ring test. It is true when the settler and the
        /// destination lie on opposite sides of the door's radius, each by more than 1.25 m. For
        /// example, with the door at 20 m, the settler at 15 and the target at 30 it is true; with
        /// the settler at 19.5 it is false.
        /// </summary>
        private bool CrossesSettlementBoundary(Frithstone frithstone, Vector3 doorPosition, Vector3 finalTarget)
        {
            if (frithstone == null) return false;

            Vector3 boundary = frithstone.transform.position;
            float doorSide = Utils.DistanceXZ(boundary, doorPosition);
            float currentSide = Utils.DistanceXZ(boundary, transform.position);
            float destinationSide = Utils.DistanceXZ(boundary, finalTarget);
            return (currentSide < doorSide - 1.25f && destinationSide > doorSide + 1.25f)
                || (currentSide > doorSide + 1.25f && destinationSide < doorSide - 1.25f);
        }

        /// <summary>
        /// When the last planner ask only waited for a slot, it flags that and delays the next
        /// recovery search by `SlotWaitSeconds` instead of counting a failure.
        /// </summary>
        private bool WaitedForSearchSlot()
        {
            if (!CivilPathPlanner.LastAskWaitedForSlot) return false;

            _recoveryWaitedForSlot = true;
            _nextRecoveryRouteSearch = Time.time + SlotWaitSeconds;
            return true;
        }

        /// <summary>
        /// Re-checked at most every 2 s. The radius is `SomebodyNear` while the controller is
        /// assembling a caravan, and `WholeRange` otherwise.
        /// </summary>
        private bool NobodyNear
        {
            get
            {
                if (Time.time - _nobodyNearCheckedAt >= 2f)
                {
                    _nobodyNearCheckedAt = Time.time;
                    bool assembling = _controller != null && _controller.CaravanOf != ZDOID.None;
                    _nobodyNear = !Player.IsPlayerInRange(transform.position, assembling ? SomebodyNear : SettlerSimulation.WholeRange);
                }

                return _nobodyNear;
            }
        }

        private bool TryBeginRecoveryRoute(bool routeWanders = false, bool unreachableVerticalGoal = false)
        {
            if (PlannerResting) return false;

            if (NavAnswersFirst) return false;

            if (NobodyNear) return false;

            // This snapshot shows whether the core armed a new cooldown; only a changed,
            // still-future cooldown counts as a failed search below.
            float cooling = _nextRecoveryRouteSearch;
            _recoveryWaitedForSlot = false;
            bool scored;
            using (AiPhases.Scope phase = AiPhases.Measure("recovery"))
            {
                scored = TryBeginRecoveryRouteCore(routeWanders, unreachableVerticalGoal);
            }

            if (_recoveryWaitedForSlot)
            {
                // Waiting for an exclusive keeper slot is not this requested point's route failure.
                _recoveryWaitedForSlot = false;
                return false;
            }

            if (scored)
            {
                // A true result can also come from a ladder or door handoff. The failure count
                // resets only when a recovery route was actually set.
                if (_recoveryRoute != null)
                {
                    _recoveryFailures = 0;
                    NotePlannerSuccess();
                }
                return true;
            }

            // The workfront point proved unreachable. Back off so a stuck settler does not trigger a full route search
            // every few frames and stall the loaded-zone simulation.
            if (_nextRecoveryRouteSearch != cooling && _nextRecoveryRouteSearch > Time.time && _requestedTarget.HasValue)
            {
                // A failure at a moved point starts over; repeated failures at the same point grow the cooldown.
                Vector3 scoredFor = _requestedTarget.Value;
                if (Utils.DistanceXZ(scoredFor, _recoveryFailedFor) > 2f) _recoveryFailures = 0;
                _recoveryFailedFor = scoredFor;
                _recoveryFailures++;
                NotePlannerFailure();
                if (_recoveryFailures > 1)
                {
                    // With failures at 2 the backoff is 2 s, at 3 it is 4 s, and at 4 or more it
                    // is 6 s, capped by `RecoveryBackoffCeiling`. It only ever lengthens the
                    // existing cooldown.
                    float backoff = Mathf.Min(2f * Mathf.Min(_recoveryFailures - 1, 3), RecoveryBackoffCeiling);
                    _nextRecoveryRouteSearch = Mathf.Max(_nextRecoveryRouteSearch, Time.time + backoff);
                }
            }
            return false;
        }

        private bool TryBeginRecoveryRouteCore(bool routeWanders = false, bool unreachableVerticalGoal = false)
        {
            // Only one door or recovery route runs at a time, and a requested target plus an
            // expired cooldown are both required.
            if (_doorRoute != null || _recoveryRoute != null || !_requestedTarget.HasValue || Time.time < _nextRecoveryRouteSearch) return false;

            Vector3 wanted = _requestedTarget.Value;
            bool verticalPracticalGoal = Mathf.Abs(wanted.y - transform.position.y) > ArrivalHeight;
            // A level goal under 3 m away with no structure between needs no recovery.
            if (!unreachableVerticalGoal && !verticalPracticalGoal && Utils.DistanceXZ(transform.position, wanted) < 3f && !HasStructuralObstructionTowards(wanted)) return false;

            if (!CivilPathPlanner.HasFrameBudget(transform)) return false;

            // The 2 s cooldown is armed before any search, so every later early return leaves it
            // in place.
            _nextRecoveryRouteSearch = Time.time + 2f;

            // Without wandering, a vertical goal, an obstruction or water in the way there is
            // nothing to recover around. The cooldown set above still applies.
            if (!routeWanders && !unreachableVerticalGoal && !verticalPracticalGoal && !HasStructuralObstructionTowards(wanted) && !WaterBetween(wanted)) return false;
            List<Vector3> waypoints = null;
            bool searchedFull = false;
            bool searchedPartially = false;

            // Submerged land gets no full search. Once a goal has failed its full
            // search, stay on the bounded partial search for a while.
            bool alreadyRefused = Time.time < _fullRouteRefusedUntil
                && Vector3.Distance(_fullRouteRefusedGoal, wanted) < 0.5f;
            bool foundFull = !WorkArea.Submerged(wanted) && !alreadyRefused
                && TryRouteTo(wanted, " (recovery)", out waypoints, out searchedFull);
            // A pending/queued full search has not disproved the point.
            if (!foundFull && !searchedFull && WaitedForSearchSlot()) return false;
            // Here the full search failed outright rather than being pending, so the refusal is
            // remembered for 2 s and a goal pulled back from the target is tried instead.
            if (!foundFull && !searchedFull)
            {
                // Only remember a failed FULL search.
                if (!WorkArea.Submerged(wanted) && !alreadyRefused)
                {
                    _fullRouteRefusedGoal = wanted;
                    _fullRouteRefusedUntil = Time.time + 2f;
                }

                foundFull = TryRouteShortOf(wanted, out waypoints, out searchedPartially);
                if (!foundFull && !searchedPartially && WaitedForSearchSlot()) return false;
            }
            if (!foundFull)
            {
                // A pending poll is not a route failure: the result is reported on a later frame.
                if (searchedFull || searchedPartially)
                {
                    // A pending search clears the cooldown so the next call polls it at once.
                    // `_recoverySearchingUntil` marks a half-second searching window.
                    _nextRecoveryRouteSearch = 0f;
                    _recoverySearchingUntil = Time.time + 0.5f;
                    return false;
                }

                // For a goal more than 2.5 m above or below, a ladder route is tried before a
                // door.
                if (Mathf.Abs(wanted.y - transform.position.y) > 2.5f && TryBeginLadderRoute(wanted)) return true;

                // If the planner reported a shut door in the way, the failure is handed to a door
                // route through that door.
                if (CivilPathPlanner.LastShutDoorInTheWay != null)
                {
                    Door blocker = CivilPathPlanner.LastShutDoorInTheWay;
                    if (TryBeginDoorRoute(blocker))
                    {
                        TraceNavigation("recovery-door-handoff", "blocker=shut " + blocker.gameObject.name + " requested=" + NavigationDiagnostics.P(_requestedTarget) + " selected=" + NavigationDiagnostics.DoorInfo(_doorRoute != null ? _doorRoute.Door : null), 1f);
                        return true;
                    }
                }

                return false;
            }
            _recoverySearchingUntil = 0f;

            // A route ending more than 2.5 m off the goal's height gives way to a ladder route
            // when one can start.
            if (waypoints != null && waypoints.Count > 0 && Mathf.Abs(waypoints[waypoints.Count - 1].y - wanted.y) > 2.5f && TryBeginLadderRoute(wanted)) return true;

            // Do not let a recovery route leave the settlement's declared area.
            if (LeavesSettlement(wanted, waypoints))
            {
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " rejected a recovery route that left the settlement");
                return false;
            }

            if (waypoints != null && waypoints.Count > 0)
            {
                Vector3 terminal = waypoints[waypoints.Count - 1];
                float remaining = Utils.DistanceXZ(terminal, wanted);
                // A partial route is refused as a dead end when it stops beyond the stop distance
                // plus 1 m but within `DeadEndShortOf`, at about the goal's height, with structure
                // between. For example, a stop distance of 0.5 gives a threshold of 1.9 m.
                if (remaining > Mathf.Max(_requestedStopDistance, 0.9f) + 1f
                    && remaining <= DeadEndShortOf
                    && Mathf.Abs(terminal.y - wanted.y) <= 1.5f
                    && ProbeStructuralObstructionFrom(terminal, wanted, remaining, true, out string ahead))
                {
                    // The stall report is throttled to once per 5 s.
                    if (Diagnostics.Enabled && Time.time >= _nextDeadEndReport)
                    {
                        _nextDeadEndReport = Time.time + 5f;
                        Diagnostics.Log($"Innangard[stall]: {NavigationActor} refused a partial route that ends at {terminal.x:0.0},{terminal.y:0.0},{terminal.z:0.0}, {remaining:0.0}m short of its errand at {wanted.x:0.0},{wanted.y:0.0},{wanted.z:0.0} with {ahead} between - a dead end behind a wall (resident at {transform.position.x:0.0},{transform.position.y:0.0},{transform.position.z:0.0})");
                    }
                    return false;
                }
            }

            // An obstacle along the route that is a door hands off to a door route; any other
            // obstacle rejects the route.
            if (!RouteTurn.IsPathClear(m_character, transform.position, waypoints, out Collider routeObstacle)) {
                Door blocker = DoorKind.Of(routeObstacle);
                if (blocker != null && TryBeginDoorRoute(blocker)) {
                    TraceNavigation("recovery-door-handoff", "blocker=" + DoorPassage.Describe(routeObstacle) + " requested=" + NavigationDiagnostics.P(_requestedTarget) + " selected=" + NavigationDiagnostics.DoorInfo(_doorRoute != null ? _doorRoute.Door : null), 1f);
                    return true;
                }
                TraceNavigation("recovery-route-rejected", "blocker=" + DoorPassage.Describe(routeObstacle) + " points=" + NavigationDiagnostics.Route(waypoints), 1f);
                return false;
            }
            // Commits the route: it expires after `RouteLifetime`, aims at the first waypoint with
            // a 0.45 stop distance, and restarts progress tracking.
            _recoveryRoute = new WaypointRoute { Points = waypoints, ExpiresAt = Time.time + RouteLifetime(waypoints, transform.position) };
            _moveTarget = waypoints[0];
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(transform.position, _moveTarget.Value);
            _stopDistance = 0.45f;
            _run = _requestedRun;
            _pathFailing = false;
            ResetProgress(_moveTarget);
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " following physical recovery " +
                "route (" + waypoints.Count + " waypoint(s))");
            return true;
        }

        private static float RouteLifetime(List<Vector3> waypoints, Vector3 from)
        {
            // For example, a 20 m path gets 38 s. A 2 m path computes 11 s and clamps to 12, and a
            // 30 m path computes 53 s and clamps to 45.
            return Mathf.Clamp(CivilPathPlanner.PathLength(waypoints, from) * 1.5f + 8f, 12f, 45f);
        }

        /// <summary>
        /// `pending` reports a search still running over later frames, not a failure.
        /// </summary>
        private bool TryRouteTo(Vector3 goal, string label, out List<Vector3> waypoints, out bool pending)
        {
            return CivilPathPlanner.TryBuildPathInTurns(transform.position, goal, transform, NavigationActor + label, out waypoints, out pending, true);
        }

        /// <summary>
        /// Moves the goal back toward the settler by max(0.9, requested stop distance), keeping the
        /// goal's height. For example, a target 10 m east with stop distance 0.5 yields a goal 0.9
        /// m west of it.
        /// </summary>
        private bool TryRouteShortOf(Vector3 wanted, out List<Vector3> waypoints, out bool pending)
        {
            waypoints = null;
            pending = false;

            Vector3 back = transform.position - wanted;
            back.y = 0f;
            // If the settler stands within about 0.32 m horizontally of the target there is no
            // direction to pull back along.
            if (back.sqrMagnitude < 0.1f) return false;

            Vector3 goal = wanted + back.normalized * Mathf.Max(0.9f, _requestedStopDistance);
            goal.y = wanted.y;
            if (Utils.DistanceXZ(goal, transform.position) < 0.5f) return false;

            return TryRouteTo(goal, " (recovery, pulled back)", out waypoints, out pending);
        }

        /// <summary>
        /// Applies only while the settler is inside the settlement area. At night any target
        /// outside is refused. By day, a target outside is allowed, but for a target inside, every
        /// waypoint must stay inside too.
        /// </summary>
        private bool LeavesSettlement(Vector3 target, List<Vector3> waypoints)
        {
            if (_controller == null || !_controller.InSettlementArea(transform.position)) return false;

            if (EnvMan.IsNight() && !_controller.InSettlementArea(target))
            {
                Diagnostics.Log($"Innangard[curfew]: {_controller.PanelName} will not leave the settlement after dark");
                return true;
            }

            if (waypoints == null || !_controller.InSettlementArea(target)) return false;
            for (int index = 0; index < waypoints.Count; index++)
            {
                if (!_controller.InSettlementArea(waypoints[index])) return true;
            }

            return false;
        }
    }
}
