/*
 * Handles doors on and around a settler's path and turns navmesh answers that cross a door into
 * door routes, sharing per-door touch times and crossing reservations with every other settler.
 * TryShutDoorInTheWay shuts an open door that stands across the way ahead, unless another settler
 * is using it. TryBeginNavDoorRoute uses TryNavDoorPortal to find an entry point on the near side
 * of the gate and an exit point on the far side, then sets the move target to the first point of
 * the approach. When a navmesh route stalls, it is dropped and asked for again; a second stall
 * near the same spot refuses the navmesh and clears the search timers so the recovery and door
 * planners get the errand. Failed door searches count toward resting the planner and push the next
 * search of the same place further out.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Runs at most every 0.4 s and never while a door crossing is underway. It looks along the
        /// flat direction to the move target, closes the first eligible door whose passage toward a
        /// point up to 2.2 m ahead is blocked, and stops there.
        /// </summary>
        void TryShutDoorInTheWay() {
            if (Time.time < _nextShutProbe || !_moveTarget.HasValue || m_character == null) return;
            if (_doorRoute != null && _doorRoute.Crossing) return;
            _nextShutProbe = Time.time + 0.4f;
            Vector3 pos = base.transform.position;
            Vector3 toGoal = _moveTarget.Value - pos;
            toGoal.y = 0f;
            float goalDist = toGoal.magnitude;
            if (goalDist < 0.3f) return;
            Vector3 dir = toGoal / goalDist;
            float reach = Mathf.Min(goalDist, 2.2f);
            Vector3 ahead = pos + dir * reach;
            // The ahead point climbs or falls in proportion to how far along the goal it lies:
            // with the goal 5 m off, reach is 2.2 m and its height is 44% of the way to the
            // goal's.
            ahead.y = Mathf.Lerp(pos.y, _moveTarget.Value.y, reach / goalDist);

            Door near = null;
            // The sphere sits 1.1 m ahead and 1 m up. Hits land in the shared ShutProbeHits
            // buffer, so count is capped by that buffer's length.
            int count = Physics.OverlapSphereNonAlloc(pos + dir * 1.1f + Vector3.up, AtTheDoorRange, ShutProbeHits, DoorProbeMask);
            for (int i = 0; i < count; i++) {
                Door door = DoorKind.Of(ShutProbeHits[i]);
                // Only open, live doors that can be closed are considered; the check against near
                // skips a door met again straight after another of its own colliders.
                if (door == null || door == near || !LiveDoor(door) || DoorIsShut(door) || door.m_canNotBeClosed) continue;
                if (!SettlerNavMesh.Passable(door)) continue;
                near = door;
                // The door this settler is about to cross is left open while it stands within 1.2
                // m of that door's entry point.
                if (_doorRoute != null && _doorRoute.Door == door && Utils.DistanceXZ(pos, _doorRoute.Entry) < 1.2f) continue;
                if (SomebodyElseRoutedThrough(door)) continue;
                if (DoorPassage.IsClear(m_character, door, pos, ahead, out Collider passageSurface)) continue;
                // A blocked passage only counts when a surface was reported and that surface is
                // leaf-like, so a door blocked by something else is not shut.
                if (passageSurface == null) continue;
                if (!SettlerNavMesh.LeafLike(passageSurface)) continue;
                // A recently touched door is usually the same doorway at the other
                // end of the route, not a new interruption beside this settler.
                int doorId = door.gameObject.GetInstanceID();
                if (DoorTouchedAt.TryGetValue(doorId, out float recentlyTouchedAt) && Time.time - recentlyTouchedAt < 4f) continue;
                // An unexpired crossing reservation held by another settler leaves the door alone.
                if (DoorCrossingReservations.TryGetValue(doorId, out DoorCrossingReservation reservation) && Time.time < reservation.ExpiresAt && reservation.OwnerInstanceId != GetInstanceID()) continue;
                Humanoid human = m_character as Humanoid;
                if (human == null || !door.CanInteract()) continue;
                door.Interact(human, false, false);
                // The touch time recorded here makes this door count as busy for a few seconds in
                // this settler's checks and in every other settler's.
                DoorTouchedAt[doorId] = Time.time;
                // The door is dropped from this settler's list of doors it opened, since that list
                // should no longer track it.
                _openedDoors.RemoveAll(entry => entry.Door == door);
                // After shutting a door the next probe waits 1.5 s instead of 0.4 s.
                _nextShutProbe = Time.time + 1.5f;
                NavDoorsShut++;
                Diagnostics.Navigation($"Innangard[nav]: {NavigationActor} shut {door.gameObject.name}, which stood open across its way");
                return;
            }
        }
        // Another settler is routed through this door: shutting it under a body
        // walking through it is the collision this coordination exists to prevent.
        bool SomebodyElseRoutedThrough(Door door) {
            // Every registered settler is checked, skipping invalid ones, those without an AI, and
            // this one.
            foreach (SettlerController other in SettlerController.Instances) {
                if (other == null || !other.IsValidSettler) continue;
                if (other.Ai == null || other.Ai == this || !other.Ai.IsRoutedThrough(door)) continue;
                return true;
            }
            return false;
        }
        /// <summary>
        /// True when another settler holds an unexpired reservation, or when the door was touched
        /// in the last 3 s and another settler is routed through it. A null door is never taken.
        /// </summary>
        bool DoorwayTaken(Door door) {
            if (door == null) return false;
            int id = door.gameObject.GetInstanceID();
            if (DoorCrossingReservations.TryGetValue(id, out DoorCrossingReservation reservation)
                && Time.time < reservation.ExpiresAt && reservation.OwnerInstanceId != GetInstanceID()) return true;
            return DoorTouchedAt.TryGetValue(id, out float touchedAt)
                && Time.time - touchedAt < 3f
                && SomebodyElseRoutedThrough(door);
        }

        /// <summary>
        /// True when any door within 2.8 m across and 2.5 m up or down was touched in the last 3 s,
        /// by this settler or any other, or is reserved by another settler.
        /// </summary>
        bool BusyDoorBeside() {
            Vector3 pos = base.transform.position;
            foreach (Door other in SceneObjectCache.Get<Door>(1f)) {
                if (other == null || Utils.DistanceXZ(other.transform.position, pos) > 2.8f) continue;
                if (Mathf.Abs(other.transform.position.y - pos.y) > 2.5f) continue;
                int id = other.gameObject.GetInstanceID();
                if (DoorTouchedAt.TryGetValue(id, out float at) && Time.time - at < 3f) return true;
                if (DoorCrossingReservations.TryGetValue(id, out DoorCrossingReservation reservation)
                    && Time.time < reservation.ExpiresAt && reservation.OwnerInstanceId != GetInstanceID()) return true;
            }
            return false;
        }
        /// <summary>
        /// For example, a 50 m route lives 50 × 1.2 + 10 = 70 s, while a 2 m route gives 12.4 s and
        /// is raised to 15 s.
        /// </summary>
        static float NavRouteLifetime(List<Vector3> waypoints, Vector3 from) {
            // Route length times 1.2 plus 10, clamped to 15..240.
            return Mathf.Clamp(CivilPathPlanner.PathLength(waypoints, from) * 1.2f + 10f, 15f, 240f);
        }

        // Turns a navmesh answer whose leg crosses a door into a door route:
        // the settler walks the approach up to the door's entry point, then
        // crosses to its exit point.
        bool TryBeginNavDoorRoute(SettlerNavMesh.Gate gate, int doorLeg, Vector3 wanted) {
            Door door = gate.Door;
            Vector3 pos = base.transform.position;
            int id = door.gameObject.GetInstanceID();
            // While the door is cooling down after a failed try, the next navmesh ask comes no
            // later than 1.5 s from now, and navmesh-first is held until min(retryAfter, now + 3
            // s) + 0.4 s. With the retry 10 s away, that means asking again in 1.5 s and holding
            // navmesh-first for 3.4 s.
            if (_doorRetryAfter.TryGetValue(id, out float retryAfter) && Time.time < retryAfter) {
                _nextNavRouteAsk = Mathf.Min(retryAfter, Time.time + 1.5f);
                _navFirstUntil = Mathf.Max(_navFirstUntil, Mathf.Min(retryAfter, Time.time + 3f) + 0.4f);
                return false;
            }
            // A door that cannot be used, or has a hostile near it, delays the next ask by 2 s.
            if (!UsableGateway(door) || HostileNearDoor(door, ActiveHostileDoorRadius)) {
                _nextNavRouteAsk = Time.time + 2f;
                return false;
            }
            // The per-errand door count starts again when the goal moves more than 3 m or a minute
            // has passed since the count began.
            if (Vector3.Distance(_navDoorsFor, wanted) > 3f || Time.time - _navDoorsSince > 60f) {
                _navDoorsFor = wanted;
                _navDoorsSince = Time.time;
                _navDoorsThisErrand = 0;
            }
            // One errand is sent through at most eight doors; past that the
            // old planners take it over.
            if (_navDoorsThisErrand >= NavDoorsPerErrand) {
                // The navmesh is refused for this goal, from this position, for NavGivenUpSeconds.
                _navRefusedGoal = wanted;
                _navRefusedFrom = pos;
                _navRefusedUntil = Time.time + NavGivenUpSeconds;
                NavRoutesGivenUp++;
                Diagnostics.Log($"Innangard[nav]: {NavigationActor} has been sent through {_navDoorsThisErrand} doors on one errand; " +
                    "the old planners take it from here");
                return false;
            }
            // The side is taken from where the door leg starts, which is the previous point or the
            // settler itself. It is +1 when that start lies on the side Through points toward.
            Vector3 cameFrom = doorLeg > 0 ? _navPoints[doorLeg - 1] : pos;
            float side = Vector3.Dot(gate.Through, cameFrom - gate.Centre) >= 0f ? 1f : -1f;
            if (!TryNavDoorPortal(door, gate, side, out Vector3 entry, out Vector3 exit)) {
                _nextNavRouteAsk = Time.time + 2f;
                return false;
            }
            // Depth is the signed distance from the door plane, measured positive toward the
            // approach side.
            float entryDepth = Vector3.Dot(entry - gate.Centre, gate.Through) * side;
            List<Vector3> approach = new List<Vector3>(doorLeg);
            for (int i = 0; i < doorLeg && i < _navPoints.Count; i++) {
                Vector3 p = _navPoints[i];
                float depth = Vector3.Dot(p - gate.Centre, gate.Through) * side;
                // The approach is cut at the first point within 0.9 m of the entry, or at the
                // first point within 3 m of the gate that lies more than 0.1 m nearer the door
                // plane than the entry. Keeping such points would walk the settler past its entry,
                // so later points are dropped too.
                if (Utils.DistanceXZ(p, entry) < 0.9f || (depth < entryDepth - 0.1f && Utils.DistanceXZ(p, gate.Centre) < 3f)) break;
                approach.Add(p);
            }
            // Expiry is the walk to the entry times 1.5 plus 14 s, clamped to 18–240 s. For
            // example, a 10 m approach gives 29 s.
            _doorRoute = new DoorRoute {
                Door = door, Entry = entry, Exit = exit, Normal = gate.Through, EntrySide = side,
                Approach = approach,
                ExpiresAt = Time.time + Mathf.Clamp((CivilPathPlanner.PathLength(approach, pos) +
                    (approach.Count > 0 ? Vector3.Distance(approach[approach.Count - 1], entry) : Vector3.Distance(pos, entry))) * 1.5f + 14f, 18f, 240f),
                FromNavmesh = true, From = pos, HasFrom = true
            };
            _doorApproachSearchPending = false;
            // With no approach points left, the settler heads straight for the entry.
            _moveTarget = approach.Count > 0 ? approach[0] : entry;
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(pos, _moveTarget.Value);
            _stopDistance = 0.55f;
            _run = _requestedRun;
            _pathFailing = false;
            ResetProgress(_moveTarget.Value);
            _navDoorsThisErrand++;
            NavDoorRoutesBegun++;
            if (NavigationDiagnostics.Enabled) {
                TraceNavigation("nav-door-route", NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(entry) +
                    " exit=" + NavigationDiagnostics.V(exit) + " requested=" + NavigationDiagnostics.V(wanted) +
                    " points=" + NavigationDiagnostics.Route(approach), 0.5f);
            }
            return true;
        }

        bool TryNavDoorPortal(Door door, SettlerNavMesh.Gate gate, float side, out Vector3 entry, out Vector3 exit) {
            entry = default;
            exit = default;
            // Portals are cached per door and per side, so the two crossing directions never share
            // an entry.
            var key = (door.gameObject.GetInstanceID(), side < 0f ? -1 : 1);
            bool shut = DoorIsShut(door);
            // A cached pair is reused for 4 s regardless of whether the door has since opened or
            // shut.
            if (_navPortals.TryGetValue(key, out var cached) && Time.time - cached.Item1 < 4f) {
                entry = cached.Item2;
                exit = cached.Item3;
                return true;
            }
            // The cache is emptied outright once it holds more than 64 pairs.
            if (_navPortals.Count > 64) _navPortals.Clear();
            Vector3 sideways = Vector3.Cross(Vector3.up, gate.Through).normalized;
            // Reaches are tried in order, and each is tried with every sideways offset. A nonzero
            // offset must stay 0.15 m inside the gate's half-width, and the first pair that passes
            // every check wins.
            for (int stage = 0; stage < NavPortalReaches.Length; stage++) {
                for (int branch = 0; branch < NavPortalSideways.Length; branch++) {
                    float sidewaysOffset = NavPortalSideways[branch];
                    if (sidewaysOffset != 0f && Mathf.Abs(sidewaysOffset) > gate.HalfWidth - 0.15f) continue;
                    Vector3 plannedEntry = gate.Centre + gate.Through * side * NavPortalReaches[stage] + sideways * sidewaysOffset;
                    Vector3 plannedExit = gate.Centre - gate.Through * side * NavPortalReaches[stage] + sideways * sidewaysOffset;
                    // The entry is sought on the approach side and the exit is mirrored onto the
                    // far side; both must resolve to usable points.
                    if (!TryFindPortalPoint(plannedEntry, gate.Centre, gate.Through, side, out Vector3 approachedEntry)) continue;
                    if (!TryFindPortalPoint(plannedExit, gate.Centre, gate.Through, -side, out Vector3 leavingExit)) continue;
                    // Each side alone first, then the crossing between them,
                    // unless the door is shut.
                    if (!DoorPassage.IsPassageClear(m_character, door, approachedEntry, approachedEntry, out _)) continue;
                    if (!DoorPassage.IsPassageClear(m_character, door, leavingExit, leavingExit, out _)) continue;
                    if (!shut && !DoorPassage.IsPassageClear(m_character, door, approachedEntry, leavingExit, out _)) continue;
                    entry = approachedEntry;
                    exit = leavingExit;
                    _navPortals[key] = (Time.time, entry, exit);
                    return true;
                }
            }
            return false;
        }

        // A place the settler was held at before is remembered as a pinch
        // ahead of it. Met once, it may just be the settler.
        void NoteHeldHere(Vector3 here, Vector3 towards) {
            if (SettlerNavMesh.HeldHereBefore(here, GetInstanceID())) ClosePlaceAhead(here, towards);
        }
        /// <summary>
        /// Marks a pinch 0.5 m ahead of here toward the target. Nothing is marked when the target
        /// lies within 0.2 m across, since there is no direction to go by.
        /// </summary>
        void ClosePlaceAhead(Vector3 here, Vector3 towards) {
            Vector3 ahead = towards - here; ahead.y = 0f;
            if (ahead.sqrMagnitude < 0.04f) return;
            SettlerNavMesh.NotePinch(here + ahead.normalized * 0.5f, true);
        }
        // Drops the navmesh route: the requested target, stop distance and
        // gait come back, and the navmesh may be asked again at once.
        void DropNavRoute() {
            _onLadderLeg = false;
            _recoveryRoute = null;
            _moveTarget = _requestedTarget;
            _stopDistance = _requestedStopDistance;
            _run = _requestedRun;
            _pathFailing = false;
            _nextNavRouteAsk = 0f;
            ResetProgress(null);
        }
        // A settler that got nowhere on its navmesh route asks again from
        // where it stands. A second stall near the same spot within a few
        // seconds refuses the navmesh for a while and lets the old planners
        // take the errand.
        void NavRouteStalled(WaypointRoute route) {
            Vector3 pos = base.transform.position;
            // A stall counts as the second one when the previous stall came less than 25 s ago and
            // within 1.5 m of here.
            bool twice = Time.time - _navStallAt < 25f && Utils.DistanceXZ(_navStallSpot, pos) < 1.5f;
            _navStallSpot = pos;
            _navStallAt = Time.time;
            // The corner is the route's current point, or the settler's own position once the
            // route has run out. It is read before the route is dropped.
            Vector3 corner = route.Index < route.Points.Count ? route.Points[route.Index] : pos;
            DropNavRoute();
            ResetBodyTracking();
            if (!twice) {
                NavRoutesReasked++;
                NoteHeldHere(pos, corner);
                Diagnostics.Navigation($"Innangard[nav]: {NavigationActor} stopped getting anywhere on its navmesh route at " +
                    $"{pos.x:0.0},{pos.y:0.0},{pos.z:0.0}, {Utils.DistanceXZ(pos, corner):0.0}m from its next corner" +
                    $"{(_noseBlocker != null ? " against " + _noseBlocker : string.Empty)}; asking again from here");
                return;
            }
            // The refusal is keyed to the requested target, or to the stalled corner when no
            // target was requested.
            _navRefusedGoal = _requestedTarget ?? corner;
            _navRefusedFrom = pos;
            _navRefusedUntil = Time.time + NavGivenUpSeconds;
            // The old planners get the next chance before the mesh is asked
            // again from this corner.
            _nextRecoveryRouteSearch = 0f;
            _nextDoorRouteSearch = 0f;
            NavRoutesGivenUp++;
            ClosePlaceAhead(pos, corner);
            Diagnostics.Log($"Innangard[nav]: {NavigationActor} gave up its navmesh route - held twice at " +
                $"{pos.x:0.0},{pos.y:0.0},{pos.z:0.0}, {Utils.DistanceXZ(pos, corner):0.0}m from the corner at " +
                $"{corner.x:0.0},{corner.y:0.0},{corner.z:0.0}{(_noseBlocker != null ? " against " + _noseBlocker : string.Empty)}; " +
                "the old planners take the errand from here");
        }
        // ---- Own walking plan inside the settlement ------------------------
        bool WantsOwnRoute(Vector3 goingTo, float away) {
            // No own plan is made while a door or recovery route is active, or when the settler
            // has no controller.
            if (_controller == null || _doorRoute != null || _recoveryRoute != null) return false;
            Vector3 dest = _requestedTarget ?? goingTo;
            // A short move with nothing built in the way needs no plan of its own.
            if (away < 6f && !HasStructuralObstructionTowards(dest)) return false;
            // Both ends must sit in the settlement area.
            return _controller.InSettlementArea(base.transform.position)
                   && _controller.InSettlementArea(dest);
        }
        /// <summary>
        /// For example, a recovery route with no door route and 8 s or more without waypoint
        /// progress gives true; at 7.9 s it gives false.
        /// </summary>
        internal static bool ShouldHandoffRecoveryToDoor(bool recoveryRouteActive, bool doorRouteActive, float secondsWithoutWaypointProgress) => recoveryRouteActive && !doorRouteActive && secondsWithoutWaypointProgress >= 8f;
        // A recovery walk that made no progress for a while hands over to the
        // door planner; if no door route begins, the recovery walk is kept.
        bool TryHandoffRecoveryToDoor() {
            if (!ShouldHandoffRecoveryToDoor(_recoveryRoute != null, _doorRoute != null, Time.time - _lastRouteProgress)
                || !_requestedTarget.HasValue || Time.time < _nextRecoveryDoorSearch) return false;
            // The next handoff attempt is 5 s away whether this one succeeds or not.
            _nextRecoveryDoorSearch = Time.time + 5f;
            WaypointRoute stalled = _recoveryRoute;
            // The recovery route is cleared while the door search runs and is put back if no door
            // route begins.
            _recoveryRoute = null;
            if (TryBeginDoorRoute(null)) {
                // A successful start may still leave _doorRoute null while a search is pending,
                // and the trace records that case.
                TraceNavigation("recovery-door-handoff", "requested=" + NavigationDiagnostics.P(_requestedTarget) +
                    (_doorRoute != null ? " " + NavigationDiagnostics.DoorInfo(_doorRoute.Door) : " pending=True"), 2f);
                return true;
            }
            _recoveryRoute = stalled;
            return false;
        }
        bool PlannerResting { get { return Time.time < _plannerRestUntil; } }
        // Six failed searches within twenty seconds rest the planner for six.
        void NotePlannerFailure() {
            // Once the window has lapsed, the count and the window start again from this failure.
            if (Time.time - _plannerFailuresSince > PlannerFailureWindow) {
                _plannerFailuresSince = Time.time;
                _plannerFailures = 0;
            }
            // Reaching the limit starts a rest and restarts the count.
            if (++_plannerFailures < PlannerFailuresBeforeRest) return;
            _plannerFailures = 0;
            _plannerFailuresSince = Time.time;
            _plannerRestUntil = Time.time + PlannerRestSeconds;
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " has had 6 searches fail in a row; leaving the planner alone for a few seconds");
        }
        /// <summary>
        /// Success clears the count but leaves the window start as it was.
        /// </summary>
        void NotePlannerSuccess() {
            _plannerFailures = 0;
        }
        bool TryBeginDoorRoute(Door requiredDoor = null) {
            // No search runs while the planner is resting, while navmesh answers come first, or
            // when NobodyNear holds.
            if (PlannerResting || NavAnswersFirst || NobodyNear) return false;
            float searchBefore = _nextDoorRouteSearch;
            bool begun;
            using (AiPhases.Measure("hunt")) {
                begun = TryBeginDoorRouteCore(requiredDoor);
            }
            if (begun) {
                // A start with no route is a pending search, so it neither clears the failure
                // counts nor counts as a success.
                if (_doorRoute != null) {
                    _doorHuntFailures = 0;
                    NotePlannerSuccess();
                }
                return true;
            }
            // The search pushed its own next attempt out: it failed. Repeated
            // failures for the same place back off further each time.
            if (_nextDoorRouteSearch != searchBefore && _nextDoorRouteSearch > Time.time && _requestedTarget.HasValue) {
                Vector3 wanted = _requestedTarget.Value;
                // A failure for a place more than 2 m from the last failed one starts the count
                // over.
                if (Utils.DistanceXZ(wanted, _doorHuntFailedFor) > 2f) _doorHuntFailures = 0;
                _doorHuntFailedFor = wanted;
                _doorHuntFailures++;
                NotePlannerFailure();
                if (_doorHuntFailures > 1) {
                    // The backoff doubles from the second failure on: 1.8 s, 3.6 s and 7.2 s, then
                    // 14.4 s from the fifth onward, always capped at DoorHuntBackoffCeiling. It
                    // only ever lengthens the wait the search already set.
                    float backoff = Mathf.Min(0.9f * (1 << Mathf.Min(_doorHuntFailures - 1, 4)), DoorHuntBackoffCeiling);
                    _nextDoorRouteSearch = Mathf.Max(_nextDoorRouteSearch, Time.time + backoff);
                }
            }
            return false;
        }
    }
}
