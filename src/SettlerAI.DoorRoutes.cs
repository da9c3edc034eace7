/*
 * Decides whether a resident must walk through a door to reach `_requestedTarget`, and if so picks
 * the door and the side to enter from. It first settles any door approach left pending from an
 * earlier frame. It then throttles itself, gathers usable gateway doors in range and level, and
 * judges up to six of them. Each door is judged per portal normal and side, from a remembered
 * portal or a freshly built one. The result is written into `_doorRoute`, `_recoveryRoute` or the
 * movement fields. A `true` return means a door approach owns this frame (route chosen,
 * measurement pending, or recovery started); `false` leaves navigation to other means.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    sealed partial class SettlerAI : MonsterAI
    {
        bool TryBeginDoorRouteCore(Door requiredDoor = null)
        {
            // Cleared on entry so that a later `true` return reflects only what happened during
            // this call.
            _doorApproachRecoveryStarted = false;
            // Partial routes are not portable across calls - they are re-measured against the
            // current position each time through here.
            _partialDoor = null;
            // Remaining distance starts at MaxValue so that any measured partial approach compares
            // as shorter.
            _partialPoints = null;
            _partialRemaining = float.MaxValue;
            // A pending approach search gets `DoorApproachPendingPatience` seconds from the moment
            // it first went pending; past that it is dropped and searching pauses.
            if (_doorApproachSearchPending
                && Time.time - _doorApproachPendingSince > DoorApproachPendingPatience)
            {
                // Still nothing usable after the one reconsideration it gets per stop.
                _doorApproachSearchPending = false;
                // Same 0.9 s back-off used after every real search, so an expired wait does not
                // trigger an immediate rescan.
                _nextDoorRouteSearch = Time.time + 0.9f;
                TraceNavigation("door-approach-pending-expired",
                    "waited=" + NavigationDiagnostics.F(Time.time - _doorApproachPendingSince), 1f);
                return false;
            }
            // Returning `true` with no planning budget keeps other movement from starting while
            // the pending measurement waits for a frame that has budget.
            if (_doorApproachSearchPending && !CivilPathPlanner.HasFrameBudget(transform))
            {
                // A pending search keeps this frame even when there is no budget to continue it.
                _doorApproachRecoveryStarted = true;
                return true;
            }
            // A route through a door, or the recovery window, owns this frame - a new wall search
            // would discard what is in progress.
            if (_doorRoute != null || !_requestedTarget.HasValue
                || (!_doorApproachSearchPending && Time.time < _nextDoorRouteSearch)
                || Time.time < _recoverySearchingUntil) return false;
            // Safe to read: the `HasValue` check above has already returned `false` when there is
            // no requested target.
            Vector3 finalTarget = _requestedTarget.Value;
            float finalDist = Utils.DistanceXZ(transform.position, finalTarget);
            // Within 2 m and with nothing structural in between, the resident can step there
            // directly, so no door is needed.
            if (finalDist < 2f
                && !HasStructuralObstructionTowards(finalTarget)) return false;
            // A submerged target is never routed through a door.
            if (WorkArea.Submerged(finalTarget)) return false;
            // The budget is checked before the throttle below is stamped, so a frame without
            // budget does not cost the resident a 0.9 s wait.
            if (!CivilPathPlanner.HasFrameBudget(transform)) return false;
            // Stamped before the search itself, so a search that finds nothing still waits 0.9 s
            // before the next try.
            _nextDoorRouteSearch = Time.time + 0.9f;
            PruneDoorRetries();

            // Only open a gate when the wall really separates the two points; otherwise a
            // distant target behind a gate would get anyone near the stone to swing it.
            bool crossingNecessary = HasStructuralObstructionTowards(finalTarget)
                || requiredDoor != null
                || !CivilPathPlanner.HasRoute(transform.position, finalTarget, m_pathAgentType);
            bool directAlreadyReachable =
                CivilPathPlanner.HasRoute(transform.position, finalTarget, m_pathAgentType);
            // When no crossing is needed, or `CrossingBudgetSpent` says so, the call ends before
            // any candidate work.
            if (!crossingNecessary || CrossingBudgetSpent(finalTarget)) return false;

            // Confirmed best: a checked-out portal that won on score and, for the first four such
            // winners, also has a planner route from its exit to the target.
            Door bestDoor = null;
            Vector3 bestEntry = default(Vector3);
            Vector3 bestExit = default(Vector3);
            Vector3 bestNormal = default(Vector3);
            float bestSide = 0f;
            List<Vector3> bestPath = null;
            float bestScore = float.MaxValue;
            bool bestConfigured = false;
            int approaches = 0;
            bool recoveryPlanningExceeded = false;
            int recoveryEvaluated = 0;

            // Fallback best: the lowest-scoring checked-out portal whether or not anything is
            // known about going on from its exit.
            Door partialBestDoor = null;
            Vector3 partialBestEntry = default(Vector3);
            Vector3 partialBestExit = default(Vector3);
            Vector3 partialBestNormal = default(Vector3);
            float partialBestSide = 0f;
            List<Vector3> partialBestPath = null;
            float partialBestScore = float.MaxValue;
            bool partialBestConfigured = false;
            bool partialBestLocal = false;
            // Counts onward-route checks; only the first four candidates that beat `bestScore` are
            // checked.
            int routeChecks = 0;

            // Planner counters are snapshot here so that the failure report can print only what
            // this search consumed.
            double searchStarted = Time.realtimeSinceStartupAsDouble;
            float planningSpent = CivilPathPlanner.BudgetUsedMilliseconds;
            float directSpent = CivilPathPlanner.DirectMillisecondsUsed;
            float searchSpent = CivilPathPlanner.SearchMillisecondsUsed;
            // Example: 10 m to a walled target gives clamp(28, 40, 60) = 40 m; unwalled gives
            // clamp(28, 20, 60) = 28 m; 50 m away caps at 60 m.
            float searchRadius = Mathf.Clamp(finalDist + 18f,
                HasStructuralObstructionTowards(finalTarget) ? 40f : 20f, 60f);
            // A target on another level widens the band of doors worth judging.
            float doorBand =
                Mathf.Abs(finalTarget.y - transform.position.y) > 5f ? WideDoorBand : 10f;
            // Read once, where the resident already knows which stone is his.
            Frithstone frithstone = _controller != null
                ? Frithstone.FindFor(_controller.HomePosition, _controller.SettlementOwnerId) : null;
            // Only a stone whose gateways are configured contributes saved IDs; otherwise no door
            // counts as configured and the boundary bonuses below never apply.
            HashSet<ZDOID> configuredIds = frithstone != null && frithstone.Gateways.Configured
                ? new HashSet<ZDOID>(frithstone.Gateways.SavedIds)
                : new HashSet<ZDOID>();
            // Decided once, from where the resident stands, rather than from where the target is.
            bool startedInside = frithstone != null && _controller != null
                && _controller.InSettlementArea(transform.position);
            // Inside, the stone's own gateways are the candidates; outside, every loaded door is.
            List<Door> candidates = (startedInside
                    ? frithstone.Gateways.Doors
                    : SceneObjectCache.Get<Door>(1f)).ToList();
            // Near home means inside the area, or within the work radius plus `LeavingGateRadius`
            // of home.
            bool nearHome = frithstone != null && _controller != null
                && (startedInside || Utils.DistanceXZ(transform.position, _controller.HomePosition)
                    <= InnConfig.WorkRadius.Value + LeavingGateRadius);
            // Leaving: starting inside with the errand outside, or near home with the palisade
            // between the resident and the errand.
            bool leaving = startedInside && !_controller.InSettlementArea(finalTarget)
                || nearHome && PalisadeBetween(transform.position, finalTarget);
            // Captured once so that `CloseAtHand` measures from where the search started.
            Vector3 here = transform.position;
            if (requiredDoor != null && !candidates.Contains(requiredDoor)) candidates.Add(requiredDoor);
            // A candidate must have a live, valid net view, have `m_canNotBeClosed` set, and
            // answer `CanInteract`; the same test is repeated per door in the loop below.
            bool UsableGateway(Door candidate) => candidate != null
                && candidate.gameObject != null
                && candidate.m_nview != null && candidate.m_nview.IsValid()
                && candidate.m_canNotBeClosed
                && candidate.CanInteract();
            bool CloseAtHand(Door candidate) =>
                Utils.DistanceXZ(here, candidate.transform.position) <= AlertedDoorCloseRange;
            // Radius and vertical band are measured from the resident, not the target.
            List<Door> searchDoors = candidates.Where(UsableGateway)
                .Where(candidate => Utils.DistanceXZ(transform.position,
                    candidate.transform.position) <= searchRadius)
                .Where(candidate => Mathf.Abs(candidate.transform.position.y -
                    transform.position.y) <= doorBand)
                .ToList();
            // Widening is tried only when nothing was found, no door is demanded and the band is
            // still the narrow one, so it runs at most once.
            if (searchDoors.Count == 0 && requiredDoor == null && doorBand < WideDoorBand)
            {
                // A gateway on another floor is usually the whole answer to "there is no usable
                // door here".
                searchDoors = candidates.Where(UsableGateway)
                    .Where(candidate => Utils.DistanceXZ(transform.position,
                        candidate.transform.position) <= searchRadius)
                    .Where(candidate => Mathf.Abs(candidate.transform.position.y -
                        transform.position.y) <= WideDoorBand)
                    .ToList();
                if (searchDoors.Count > 0)
                {
                    // The widened band is kept for the per-door level check in the loop, which
                    // would otherwise discard these same doors.
                    doorBand = WideDoorBand;
                    Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} found no doors on" +
                        $" its own level; judging {searchDoors.Count} on the terraces above" +
                        " and below");
                }
            }
            // Breaks the empty result down only for logging. The categories are checked in order
            // (unusable, then set aside, then out of range or level), so each door lands in at
            // most one.
            if (searchDoors.Count == 0 && Diagnostics.Enabled)
            {
                int totalDoors = 0, notUsable = 0, retryingObject = 0, rangeOrLevel = 0;
                foreach (Door candidate in candidates)
                {
                    totalDoors++;
                    if (!UsableGateway(candidate)) { notUsable++; continue; }
                    if (_doorRetryAfter.TryGetValue(candidate.gameObject.GetInstanceID(), out float age)
                        && Time.time < age)
                    {
                        retryingObject++;
                        continue;
                    }
                    if (Utils.DistanceXZ(transform.position, candidate.transform.position)
                            > searchRadius
                        || Mathf.Abs(candidate.transform.position.y - transform.position.y) > doorBand)
                        rangeOrLevel++;
                }
                Diagnostics.Log($"Innangard[ai]: {NavigationActor} had no doors to judge - {totalDoors} in the world, {notUsable} unusable, {retryingObject} set aside by this resident, {rangeOrLevel} out of reach (radius {searchRadius:0.0}m)");
            }
            // When any candidate lies inside the settlement area, only those are judged and
            // outside doors are ignored entirely for this search.
            List<Door> settlementDoors = searchDoors.Where(candidate => candidate != null
                && _controller != null
                && _controller.InSettlementArea(candidate.transform.position)).ToList();
            // The settlement's own doors first, nearest by the walk through them to the target.
            foreach (Door door in (settlementDoors.Count > 0 ? settlementDoors : searchDoors)
                .OrderBy(candidate =>
                    Utils.DistanceXZ(transform.position, candidate.transform.position)
                    + Utils.DistanceXZ(candidate.transform.position, finalTarget)).Take(6))
            {
                if (!CivilPathPlanner.HasFrameBudget(transform))
                {
                    recoveryPlanningExceeded = true;
                    break;
                }
                // Between candidates, stop once the search has used more than its share and take
                // the best already found. Never before the first door has been judged.
                if (recoveryEvaluated > 0 && ((Time.realtimeSinceStartupAsDouble - searchStarted)
                    * 1000.0 >= HuntBudgetMilliseconds
                    || CivilPathPlanner.BudgetUsedMilliseconds - planningSpent >= HuntBudgetMilliseconds
                    || CivilPathPlanner.BudgetUsedMilliseconds >= FrameBudgetMilliseconds))
                {
                    recoveryPlanningExceeded = true;
                    break;
                }
                // Unusable doors and doors with hostiles within `ActiveHostileDoorRadius` are
                // skipped without being set aside.
                if (!UsableGateway(door) || HostileNearDoor(door, ActiveHostileDoorRadius)) continue;
                int doorId = door.gameObject.GetInstanceID();
                // `_doorRetryAfter` holds per-door times (keyed by instance ID) before which this
                // resident will not reconsider the door.
                if (_doorRetryAfter.TryGetValue(doorId, out float blockedUntil)
                    && Time.time < blockedUntil) continue;
                Vector3 doorPosition = door.transform.position;
                bool closeAtHand = CloseAtHand(door);
                // Doors close at hand and the demanded door are exempt from the radius and level
                // limits here.
                if (!closeAtHand && door != requiredDoor
                    && Utils.DistanceXZ(transform.position, doorPosition) > searchRadius)
                    continue;
                if (!closeAtHand && door != requiredDoor
                    && Mathf.Abs(doorPosition.y - transform.position.y) > doorBand)
                    continue;
                ZDO gateZdo = door.m_nview.GetZDO();
                // Configured means the door's ZDO ID is among the stone's saved gateways.
                bool configured = gateZdo != null && configuredIds.Contains(gateZdo.m_uid);
                // Compared after the door is judged to tell whether it yielded any approach at
                // all.
                int approachesBefore = approaches;
                bool doorWallTimedOut = false;
                recoveryEvaluated++;
                // Each door gets its own `DoorJudgementBudgetMilliseconds` slice, measured from
                // this point across all of its normals and sides.
                float doorPlanningStarted = CivilPathPlanner.BudgetUsedMilliseconds;
                foreach (Vector3 normal in DoorPortalNormals(door))
                {
                    // Only a configured gateway between the stone's inside and an outside target
                    // can fix the entry side from the stone's position.
                    bool crossingSettlementLine = configured
                        && CrossesSettlementBoundary(frithstone, doorPosition, finalTarget);
                    // Sign of the resident's offset along this normal: +1 on the side the normal
                    // points to, −1 on the other.
                    float measuredSide = Mathf.Sign(Vector3.Dot(normal,
                        transform.position - doorPosition));
                    if (measuredSide == 0f) measuredSide = 1f;

                    bool ownerOutside = crossingSettlementLine && frithstone != null;
                    IEnumerable<float> candidateSides;
                    if (ownerOutside)
                    {
                        // Which side the stone is on, measured from the door; a resident walking
                        // inward enters on the stone's side, one walking outward on the other.
                        float ownerSide = Utils.DistanceXZ(doorPosition + normal, frithstone.transform.position)
                            < Utils.DistanceXZ(doorPosition - normal, frithstone.transform.position) ? 1f : -1f;
                        // The resident is treated as walking inward when already nearer the stone
                        // than the door is.
                        bool walkingInward = Utils.DistanceXZ(transform.position,
                            frithstone.transform.position)
                            < Utils.DistanceXZ(doorPosition, frithstone.transform.position);
                        // Only one side is tried in this case: the stone's side when walking
                        // inward, the opposite side when walking outward.
                        candidateSides = new[] { walkingInward ? ownerSide : -ownerSide };
                    }
                    else
                    {
                        // Measured side first, then the other.
                        candidateSides = new[] { measuredSide, -measuredSide };
                    }
                    bool gatePointProbed = false;
                    foreach (float trySide in candidateSides)
                    {
                    // Once a portal on the measured side has checked out, the opposite side is not
                    // tried. It is reached only when the near side gave nothing.
                    if (gatePointProbed && !Mathf.Approximately(trySide, measuredSide)) continue;
                    // What came out of this gate moments ago is not where to go back in.
                    if (JustCrossedBack(door, trySide)
                        || PortalSideProvenUnreachable(door, trySide)) continue;
                    // This resident's remembered portal first, a new measurement otherwise.
                    bool retry = false;
                    // A portal remembered by this resident is reused. Only when there is none is
                    // one built, with a deadline at the end of this door's budget slice.
                    if (!TryRecallPortal(door, trySide, out Vector3 entry, out Vector3 exit,
                            out List<Vector3> path, out float spent, out bool portalIsLocal,
                            out bool checkedOut))
                    {
                    checkedOut = TryBuildDoorPortal(door, normal, trySide, finalTarget,
                        doorPlanningStarted + DoorJudgementBudgetMilliseconds, out entry, out exit, out path, out spent,
                        out retry, out portalIsLocal, true);
                    // Failures are remembered too (`checkedOut` false), so a dead side is not
                    // rebuilt next time. A pending result is not remembered, because it is not yet
                    // known.
                    if (!retry) RememberPortal(door, trySide, checkedOut, entry, exit, path, spent, portalIsLocal);
                    }
                    // The pending time is recorded only on the first pending result, so patience
                    // runs from the start of the wait rather than from the latest retry.
                    if (retry)
                    {
                        // The measurement is still under way: stand still and ask again next
                        // frame rather than walking a detour in the meantime.
                        if (!_doorApproachSearchPending) _doorApproachPendingSince = Time.time;
                        _doorApproachSearchPending = true;
                        // Both timers are zeroed so that the next call resumes the search at once
                        // instead of waiting out the 0.9 s throttle.
                        _nextDoorRouteSearch = 0f;
                        _nextUnwatchedBlockedRouteTry = 0f;
                        StopMoving();
                        _doorApproachRecoveryStarted = true;
                        TraceNavigation("door-approach-search-pending",
                            NavigationDiagnostics.DoorInfo(door) + " entry=" + NavigationDiagnostics.V(entry), 1f);
                        return true;
                    }
                    _doorApproachSearchPending = false;
                    // The flag was cleared at the top of this call, so if it is set now the
                    // approach started during this call and owns the frame.
                    if (_doorApproachRecoveryStarted) return true;
                    if (checkedOut)
                    {
                    approaches++;
                    if (Mathf.Approximately(trySide, measuredSide)) gatePointProbed = true;

                    // The walk to the entry, plus a penalty for changing level unless the
                    // door is close at hand.
                    float score = spent
                        + (closeAtHand ? 0f : Mathf.Abs(transform.position.y - doorPosition.y) * 3f);
                    // A leaver pays for coming out of a door back onto the settlement's ground.
                    if (leaving && !closeAtHand && _controller.InSettlementArea(exit))
                        score += LeavingInnerDoorCost;
                    // The far side of a door is only a fallback when its side was not decided.
                    if (!ownerOutside && !Mathf.Approximately(trySide, measuredSide))
                        score += 1000f;
                    // A door already open is slightly cheaper.
                    if (gateZdo != null && gateZdo.GetInt(ZDOVars.s_state, 0) != 0) score -= 1.5f;
                    // A configured gateway that actually crosses the settlement line earns −14;
                    // other configured gateways earn −2.
                    if (configured)
                        score -= CrossesSettlementBoundary(frithstone, doorPosition, finalTarget) ? 14f : 2f;
                    // What walking out of this entry into the world costs, without the leaving fare.
                    float world = score - (leaving && !closeAtHand
                        && _controller.InSettlementArea(exit) ? LeavingInnerDoorCost : 0f);
                    // Straight-line distance from the exit to the target, ignoring walls.
                    float oldTarget = Utils.DistanceXZ(exit, finalTarget);
                    // With a direct path available, a crossing whose far side is no nearer the
                    // errand is not worth taking.
                    bool backTowardErrand = directAlreadyReachable
                        && oldTarget > finalDist - Mathf.Max(3f, finalDist * 0.15f);
                    // Doors that are neither close, configured nor required are passed over when
                    // they lead away from the errand or cost far more than going direct.
                    if (!closeAtHand && !configured && door != requiredDoor
                        && (backTowardErrand
                        || world > finalDist + 30f && (world >= 1000f || oldTarget > finalDist * 0.5f)))
                    {
                        // Rate-limited to one report every 5 s per resident.
                        if (Diagnostics.Enabled && Time.time >= _nextAwayCrossingReport)
                        {
                            _nextAwayCrossingReport = Time.time + 5f;
                            Diagnostics.Log($"Innangard[door]: {NavigationActor} passed over " +
                                $"{door.gameObject.name} at {doorPosition.x:0.0},{doorPosition.z:0.0} - " +
                                $"it would cost {world:0.0} against a direct {finalDist:0.0}m " +
                                $"and its far side is {oldTarget:0.0}m from the errand");
                        }
                        continue;
                    }

                    if (score < bestScore)
                    {
                        // The fallback is updated only for candidates that also beat the confirmed
                        // best, so its score never exceeds `bestScore`.
                        if (partialBestDoor == null || score < partialBestScore)
                        {
                            partialBestDoor = door;
                            partialBestEntry = entry;
                            partialBestExit = exit;
                            partialBestNormal = normal;
                            partialBestSide = trySide;
                            partialBestPath = path;
                            partialBestScore = score;
                            partialBestConfigured = configured;
                            partialBestLocal = portalIsLocal;
                        }
                        // Only the first four candidates are checked for a route onward from
                        // their exit; later ones are taken on their score.
                        if (routeChecks < 4)
                        {
                            routeChecks++;
                            // A checked candidate with no route from its exit stays only as the
                            // fallback; `continue` moves on to the next side.
                            if (!CivilPathPlanner.HasRoute(exit, finalTarget, m_pathAgentType))
                                continue;
                        }
                        bestDoor = door;
                        bestEntry = entry;
                        bestExit = exit;
                        bestNormal = normal;
                        bestSide = trySide;
                        bestPath = path;
                        bestScore = score;
                        bestConfigured = configured;
                    }
                    }
                    // Running out of frame budget ends both side loops and the door loop, and
                    // flags the whole search as cut short.
                    if (!CivilPathPlanner.HasFrameBudget(transform))
                    {
                        doorWallTimedOut = true;
                        recoveryPlanningExceeded = true;
                        break;
                    }
                    // Exhausting this door's slice ends only this door; the next candidate gets a
                    // fresh slice.
                    if (CivilPathPlanner.BudgetUsedMilliseconds - doorPlanningStarted >= DoorJudgementBudgetMilliseconds)
                    {
                        doorWallTimedOut = true;
                        break;
                    }
                    }
                    // Same two budget checks, repeated at the normal level so that a break from
                    // the side loop also leaves the normal loop.
                    if (!CivilPathPlanner.HasFrameBudget(transform))
                    {
                        doorWallTimedOut = true;
                        recoveryPlanningExceeded = true;
                        break;
                    }
                    if (CivilPathPlanner.BudgetUsedMilliseconds - doorPlanningStarted >= DoorJudgementBudgetMilliseconds)
                    {
                        doorWallTimedOut = true;
                        break;
                    }
                }
                // A door that produced no usable approach at all is set aside briefly.
                if (approaches == approachesBefore && !doorWallTimedOut)
                    _doorRetryAfter[doorId] = Time.time + 3f;
            }

            // A free detour beats an intrusive gate by default, but when the ground between
            // the resident and the target is structurally blocked a gate is the point of it.
            bool targetWalled = HasStructuralObstructionTowards(finalTarget);
            // Example: 20 m to the target allows a fallback cost of 50 when walled, but only 30
            // when a detour is plausible.
            float doorCost = targetWalled ? finalDist + 30f : finalDist * 1.5f;
            // Reach requires the fallback's exit to be at least 1.5 m nearer the target than the
            // resident is now.
            bool bestCanReach = partialBestDoor != null
                && Utils.DistanceXZ(partialBestExit, finalTarget) <= finalDist - 1.5f;
            // A fallback door close at hand may cost up to finalDist + 240 and still be kept.
            bool bestCanBypass = partialBestDoor != null
                && CloseAtHand(partialBestDoor)
                && partialBestScore <= finalDist + 240f;
            // When a direct route exists, a fallback whose exit is further from the target than
            // the resident is gets dropped, unless it is close at hand.
            if (bestDoor == null && partialBestDoor != null && !bestCanBypass
                && Utils.DistanceXZ(partialBestExit, finalTarget) > finalDist
                && CivilPathPlanner.HasRoute(transform.position, finalTarget, m_pathAgentType))
            {
                Diagnostics.Log($"Innangard[door]: {NavigationActor} left {partialBestDoor.gameObject.name} alone - " +
                    $"its far side is {Utils.DistanceXZ(partialBestExit, finalTarget):0.0}m from the errand, " +
                    $"further than the {finalDist:0.0}m from here");
                partialBestDoor = null;
            }
            // A fallback dearer than `doorCost` is dropped unless its portal is local and reaches
            // nearer, or it is close at hand.
            if (bestDoor == null && partialBestDoor != null && partialBestScore > doorCost
                && !(partialBestLocal && bestCanReach)
                && !(bestCanBypass))
            {
                Diagnostics.Log($"Innangard[door]: {NavigationActor} left {partialBestDoor.gameObject.name} alone - " +
                    $"nothing shown to come out of it and it would cost {partialBestScore:0.0} against a direct {finalDist:0.0}m" +
                    (targetWalled ? " (through a wall)" : ""));
                partialBestDoor = null;
            }
            // No crossing was shown to continue to the errand; the best-scoring one is taken anyway.
            if (bestDoor == null && partialBestDoor != null)
            {
                Diagnostics.Log($"Innangard[door]: {NavigationActor} found no crossing it could " +
                    $"continue from; taking {partialBestDoor.gameObject.name} anyway");
                // Fields are copied one by one, but `partialBestLocal` has no counterpart in the
                // confirmed set.
                bestDoor = partialBestDoor;
                bestEntry = partialBestEntry;
                bestExit = partialBestExit;
                bestNormal = partialBestNormal;
                bestSide = partialBestSide;
                bestPath = partialBestPath;
                bestScore = partialBestScore;
                bestConfigured = partialBestConfigured;
            }
            // `_partialDoor` was cleared at the top, so a value here was recorded during this
            // search. The same door recorded again within `PartialRepeatWindow` means the last
            // partial walk gained nothing.
            if (bestDoor == null && _partialDoor != null
                && _partialDoor.gameObject.GetInstanceID() == _lastPartialDoorId
                && Time.time - _lastPartialAt < PartialRepeatWindow)
            {
                _doorRetryAfter[_lastPartialDoorId] = Time.time + PartialRepeatSetAside;
                Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} already walked a partial route " +
                    $"toward {_partialDoor.gameObject.name} and is no nearer its entry " +
                    $"({_partialRemaining:0.0}m left); setting it aside");
                _partialDoor = null;
                _partialPoints = null;
            }
            // A recorded partial approach becomes a plain waypoint route only when neither a door
            // route nor a recovery route is already active, so neither is overwritten.
            if (bestDoor == null && _partialDoor != null
                && _partialPoints != null
                && _partialPoints.Count > 0
                && _doorRoute == null
                && _recoveryRoute == null)
            {
                Door usableDoor = _partialDoor;
                List<Vector3> usablePoints = _partialPoints;
                // Door ID and time are kept for the repeat check above on a later call.
                _lastPartialDoorId = usableDoor.gameObject.GetInstanceID();
                _lastPartialAt = Time.time;
                // The partial fields are cleared before use, so the same partial route cannot be
                // taken twice from this state.
                _partialDoor = null;
                _partialPoints = null;
                _recoveryRoute = new WaypointRoute
                {
                    Points = usablePoints,
                    ExpiresAt = Time.time + RouteLifetime(usablePoints, transform.position)
                };
                _moveTarget = usablePoints[0];
                _lastRouteProgress = Time.time;
                _lastRouteDistance = Utils.DistanceXZ(transform.position, _moveTarget.Value);
                // Tighter stop distance than the 0.55 used for door routes.
                _stopDistance = 0.45f;
                _run = _requestedRun;
                _pathFailing = false;
                _doorApproachRecoveryStarted = true;
                _doorApproachSearchPending = false;
                ResetProgress(_moveTarget.Value);
                Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} taking a partial route " +
                    $"toward door {usableDoor.gameObject.name} (closing {_partialRemaining:0.0}m " +
                    "to its entry)");
                return true;
            }
            // All counters are reported as deltas from the snapshots taken before the search. The
            // probe figure is wall time not spent inside the planner, floored at zero.
            if (bestDoor == null)
            {
                _doorApproachSearchPending = false;
                float planningMilliseconds = CivilPathPlanner.BudgetUsedMilliseconds - planningSpent;
                float directMilliseconds = CivilPathPlanner.DirectMillisecondsUsed - directSpent;
                float searchMilliseconds = CivilPathPlanner.SearchMillisecondsUsed - searchSpent;
                float searchWallMilliseconds = (float)((Time.realtimeSinceStartupAsDouble
                    - searchStarted) * 1000.0);
                Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} found no usable " +
                    $"door route (loaded={searchDoors.Count}, " +
                    $"configured-boundary={settlementDoors.Count}" +
                    $"{(recoveryPlanningExceeded ? ", budget exhausted" : "")}" +
                    $", doors={recoveryEvaluated}, search={planningMilliseconds:0.0}ms" +
                    $" (grid={searchMilliseconds:0.0}ms" +
                    $" straight={directMilliseconds:0.0}ms), probe={Mathf.Max(0f, searchWallMilliseconds - planningMilliseconds):0.0}ms)");
                return false;
            }
            // A crossing soon after the last one is refused unless the walk since then got the
            // resident nearer the target.
            float lastDistance = Utils.DistanceXZ(_crossedFrom, finalTarget);
            float nowDistance = Utils.DistanceXZ(transform.position, finalTarget);
            if (Time.time - _crossedDoorAt < 8f && nowDistance >= lastDistance - 1f)
            {
                Diagnostics.Log($"Innangard[door]: {NavigationActor} refused another crossing at " +
                    $"{bestDoor.gameObject.name} - {Time.time - _crossedDoorAt:0.0}s since the last " +
                    $"one and no nearer for it ({lastDistance:0.0}m then, {nowDistance:0.0}m now)");
                // The refused door is set aside for 8 s, matching the window, and searching pauses
                // for 0.9 s.
                _doorRetryAfter[bestDoor.gameObject.GetInstanceID()] = Time.time + 8f;
                _nextDoorRouteSearch = Time.time + 0.9f;
                return false;
            }

            _doorApproachSearchPending = false;
            // The approach path goes straight to the route. Expiry is 1.5 s per metre plus 10 s,
            // clamped: a 20 m walk gives 40 s, a 2 m walk gives 13, raised to 14.
            _doorRoute = new DoorRoute
            {
                Door = bestDoor,
                Entry = bestEntry,
                Exit = bestExit,
                Normal = bestNormal,
                EntrySide = bestSide,
                Approach = bestPath,
                ExpiresAt = Time.time + Mathf.Clamp(
                    CivilPathPlanner.PathLength(bestPath,
                        transform.position) * 1.5f + 10f, 14f, 180f)
            };
            // The progress baseline uses the first waypoint when a path exists, else the entry,
            // which is the same point `_moveTarget` takes below.
            _lastRouteProgress = Time.time;
            _lastRouteDistance = Utils.DistanceXZ(transform.position,
                bestPath != null && bestPath.Count > 0 ? bestPath[0] : bestEntry);
            if (NavigationDiagnostics.Enabled)
                TraceNavigation("door-selected",
                    NavigationDiagnostics.DoorInfo(bestDoor) + " entry=" + NavigationDiagnostics.V(bestEntry) +
                    " exit=" + NavigationDiagnostics.V(bestExit) + " lane=" +
                    NavigationDiagnostics.F(DoorPortalLaneOffset(bestEntry, bestExit,
                        bestDoor.transform.position, bestNormal)) +
                    " requested=" + NavigationDiagnostics.P(_requestedTarget) + " score=" + NavigationDiagnostics.F(bestScore) +
                    " points=" + NavigationDiagnostics.Route(bestPath), 0f);
            if (Diagnostics.Enabled)
            {
                float doorWallMetres = CivilPathPlanner.PathLength(bestPath, transform.position);
                float doorFarMetres = Utils.DistanceXZ(bestExit, finalTarget);
                // True when this choice comes within 8 s of the last crossing, which adds that
                // crossing's details to the log line.
                bool justCrossedBack = UnityEngine.Time.time - _crossedDoorAt < 8f;
                Diagnostics.Log($"Innangard[door]: {NavigationActor} chose {bestDoor.gameObject.name} - walk to entry " +
                    $"{doorWallMetres:0.0}m (measured), exit to errand {doorFarMetres:0.0}m (straight line, " +
                    $"ignores walls), score {bestScore:0.0} against a direct {finalDist:0.0}m" +
                    (justCrossedBack
                        ? $"; {Time.time - _crossedDoorAt:0.0}s after crossing {_crossedDoorName}, " +
                          $"{(bestDoor.gameObject.GetInstanceID() == _crossedDoorId ? "THE SAME DOOR" : "a different door")}, " +
                          $"{Utils.DistanceXZ(transform.position, _crossedFrom):0.0}m from where it came out"
                        : ""));
            }
            _moveTarget = bestPath != null && bestPath.Count > 0
                ? bestPath[0] : bestEntry;
            // The resident walks to the first approach point (or the entry) and stops within 0.55
            // m, running only if the request asked for it.
            _stopDistance = 0.55f;
            _run = _requestedRun;
            _pathFailing = false;
            ResetProgress(_moveTarget.Value);
            Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} routing via door " + bestDoor.gameObject.name +
                $" (detour={bestScore - finalDist:0.0}m, " +
                $"configured={bestConfigured})");
            // A new door route owns the frame; the detour in the log is the final score minus the
            // direct distance.
            return true;
        }
    }
}
