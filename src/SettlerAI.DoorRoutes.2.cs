/*
 * Chooses a door for a settler to walk through when its requested target can't be reached
 * directly, and starts that walk. The method first handles a background portal search still
 * pending from an earlier pass, then applies throttles and checks whether a door is needed at all.
 * It gathers nearby doors, judges at most six of them side by side under per-pass and per-door
 * time budgets, and keeps the best-scoring portal with a proven onward route, plus a fallback
 * scored without that proof. When nothing qualifies, it may fall back to a partial route.
 * Otherwise it commits a DoorRoute and the first move target. Calls share many fields, including
 * the pending-search flags, the search throttle and the per-door retry table.
 */
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UObject = UnityEngine.Object;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Returns true when it has taken over movement: it committed a door or partial route,
        /// submitted or is waiting on a background search, or something raised the recovery flag
        /// during the pass. Returns false when the caller should keep or choose another plan.
        /// </summary>
        private bool TryBeginDoorRouteCore(Door requiredDoor = null)
        {
            // Cleared so that only a partial route or recovery flag set during this pass is acted
            // on below.
            _doorApproachRecoveryStarted = false;
            _partialDoor = null; _partialPoints = null; _partialRemaining = float.MaxValue;
            // A background search waited on for more than 1.5 seconds is abandoned, and searching
            // stops for 0.9 seconds so the next pass does not submit it again at once.
            if (_doorApproachSearchPending && Time.time - _doorApproachPendingSince > 1.5f)
            {
                _doorApproachSearchPending = false; _nextDoorRouteSearch = Time.time + 0.9f;
                TraceNavigation("door-approach-pending-expired",
                    "waited=" + NavigationDiagnostics.F(Time.time - _doorApproachPendingSince), 1f);
                return false;
            }
            // Returning true here keeps the caller from starting other recovery while the
            // background search is still waiting for a frame with spare budget.
            if (_doorApproachSearchPending && !CivilPathPlanner.HasFrameBudget(transform))
            {
                // Keep the submitted direct walk alive. A missed frame budget is not proof that a door route
                // failed, so never slip into a stuck-recovery search while the background job lives.
                _doorApproachRecoveryStarted = true;
                return true;
            }
            // A pending search skips the 0.9-second throttle so its result is collected as soon as
            // it lands. An existing door route, a missing target or an active recovery search
            // still block it.
            if (_doorRoute != null || _requestedTarget == null ||
                (!_doorApproachSearchPending && Time.time < _nextDoorRouteSearch) || Time.time < _recoverySearchingUntil) { return false; }
            Vector3 finalTarget = _requestedTarget.Value;
            float directDistance = Utils.DistanceXZ(transform.position, finalTarget);
            // Within 2m and with no wall in the way, the settler can simply walk there.
            if (directDistance < 2f && !HasStructuralObstructionTowards(finalTarget))
            {
                return false;
            }
            if (WorkArea.Submerged(finalTarget)) { return false; }
            if (!CivilPathPlanner.HasFrameBudget(transform)) { return false; }
            // The throttle is set before any costly work, so a pass that ends early still waits
            // 0.9 seconds before the next try.
            _nextDoorRouteSearch = Time.time + 0.9f;
            PruneDoorRetries();
            // A door is only worth the work when a wall blocks the way, the caller named a door,
            // or the planner finds no direct route.
            bool neededForField = HasStructuralObstructionTowards(finalTarget) || requiredDoor != null ||
                !CivilPathPlanner.HasRoute(transform.position, finalTarget, m_pathAgentType);
            if (!neededForField || CrossingBudgetSpent(finalTarget)) { return false; }
            // The best candidate needs an onward route from its exit proven, unless the proof
            // quota is used up. The retrieval fields hold the lowest-scoring portal whether or not
            // such a proof exists.
            Door bestDoor = null;
            Vector3 bestEntry = default(Vector3), bestExit = default(Vector3), bestNormal = default(Vector3);
            List<Vector3> bestApproach = null;
            float bestEntrySide = 0f, bestScore = float.MaxValue;
            bool bestConfigured = false;
            Door retrievalDoor = null;
            Vector3 retrievalEntry = default(Vector3), retrievalExit = default(Vector3), retrievalNormal = default(Vector3);
            float retrievalEntrySide = 0f, retrievalScore = float.MaxValue;
            List<Vector3> retrievalApproach = null;
            bool retrievalConfigured = false, retrievalImmediate = false;
            // Caps onward-route proofs at four per pass. Once they are spent, a lower score wins
            // without proof.
            int routeProofs = 0;
            int crossingsTried = 0;
            bool searchBudgetSpent = false;
            int portalsJudged = 0;
            // Baselines for the 12ms pass envelope and for the timings reported when no route is
            // found.
            double scoringTime = Time.realtimeSinceStartupAsDouble;
            float budgetBefore = CivilPathPlanner.BudgetUsedMilliseconds;
            float directBefore = CivilPathPlanner.DirectMillisecondsUsed;
            float searchBefore = CivilPathPlanner.SearchMillisecondsUsed;
            // Example: direct 10m plus an acquire radius giving 25m becomes 40m when a wall is in
            // the way and stays 25m otherwise. The result never exceeds 60m.
            float searchRadius = Mathf.Clamp(directDistance + SettlementSelfAcquireRadius,
                HasStructuralObstructionTowards(finalTarget) ? 40f : 20f, 60f);
            // When the target is more than 5m above or below, doors within 16m of height are
            // allowed. Otherwise the defensive threat radius sets the band.
            float doorBand = Mathf.Abs(finalTarget.y - transform.position.y) > 5f ? 16f : DefensiveThreatRadius;
            Frithstone frithstone = _controller != null ? Frithstone.FindFor(_controller.HomePosition, _controller.SettlementOwnerId) : null;
            HashSet<ZDOID> configuredIds = frithstone != null && frithstone.Gateways.Configured
                ? new HashSet<ZDOID>(frithstone.Gateways.SavedIds) : new HashSet<ZDOID>();
            // Inside its own settlement the settler only considers that settlement's gateway
            // doors. Elsewhere it considers every door from the scene cache.
            bool awareOfOwnGate = frithstone != null && _controller != null && _controller.InSettlementArea(transform.position);
            List<Door> knownDoors = (awareOfOwnGate ? frithstone.Gateways.Doors : SceneObjectCache.Get<Door>(1f)).ToList();
            // Leaving means heading out of the settlement area, or to a point with a palisade in
            // between. Inner doors then get an extra cost in scoring.
            bool leaving = awareOfOwnGate && (!_controller.InSettlementArea(finalTarget) || PalisadeBetween(transform.position, finalTarget));
            Vector3 here = transform.position;
            // The settlement's tower door, judged from inside the area, skips the radius and
            // height checks, pays no height penalty, and gets a wider detour allowance as a
            // fallback.
            bool IsTowerFrithstoneGate(Door door)
            {
                return frithstone != null && _controller != null && _controller.InSettlementArea(here) &&
                    ReferenceEquals(door, frithstone.Gateways.TowerDoor);
            }
            // A door named by the caller is added to the list even when it is not among the known
            // doors.
            if (requiredDoor != null && !knownDoors.Contains(requiredDoor)) { knownDoors.Add(requiredDoor); }
            List<Door> candidates = knownDoors.Where(UsableGateway)
                .Where(d => Utils.DistanceXZ(transform.position, d.transform.position) <= searchRadius)
                .Where(d => Mathf.Abs(d.transform.position.y - transform.position.y) <= doorBand).ToList();
            // When nothing is in range on the settler's own level, the search is widened once to
            // twice the radius and a 16m height band. This is skipped when a door was named or the
            // band is already 16m.
            if (candidates.Count == 0 && requiredDoor == null && doorBand < 16f)
            {
                float wideBand = 16f;
                candidates = knownDoors.Where(UsableGateway).Where(d => Utils.DistanceXZ(transform.position, d.transform.position) <= searchRadius * 2f)
                    .Where(d => Mathf.Abs(d.transform.position.y - transform.position.y) <= wideBand).ToList();
                if (candidates.Count > 0)
                {
                    doorBand = wideBand;
                    Diagnostics.Navigation(string.Format("Innangard[ai]: {0} found no doors on its own level; judging {1} on the terraces above and below",
                        NavigationActor, candidates.Count));
                }
            }
            // Counts why each known door was rejected, for the log only. Doors are counted in the
            // first reason that applies.
            if (candidates.Count == 0 && Diagnostics.Enabled)
            {
                int worldDoors = 0, unusable = 0, resting = 0, miles = 0;
                foreach (Door door in knownDoors)
                {
                    worldDoors += 1;
                    if (!UsableGateway(door)) { unusable += 1; continue; }
                    float retry;
                    if (_doorRetryAfter.TryGetValue(door.gameObject.GetInstanceID(), out retry) && Time.time < retry) { resting += 1; continue; }
                    if (Utils.DistanceXZ(transform.position, door.transform.position) > searchRadius ||
                        Mathf.Abs(door.transform.position.y - transform.position.y) > doorBand) { miles += 1; }
                }
                Diagnostics.Log(string.Format("Innangard[ai]: {0} had no doors to judge - {1} in the world, {2} unusable, {3} set aside by this resident, {4} out of reach (radius {5:0.0}m)",
                    NavigationActor, worldDoors, unusable, resting, miles, searchRadius));
            }
            // Doors that cross the settlement boundary toward the target are judged on their own,
            // excluding all others, whenever there is at least one.
            List<Door> frithstoneGates = candidates.Where(d => CrossesSettlementBoundary(frithstone, d.transform.position, finalTarget)).ToList();
            // Ranked by height gap to the target plus three quarters of the flat distance.
            // Example: a door 2m below the target and 20m away ranks 2 + 15 = 17. Only the first
            // six are judged.
            foreach (Door candidate in (frithstoneGates.Count > 0 ? frithstoneGates : candidates)
                .OrderBy(d => Mathf.Abs(d.transform.position.y - finalTarget.y) + Utils.DistanceXZ(d.transform.position, finalTarget) * 0.75f)
                .Take(6))
            {
                // Running out of frame budget ends the pass and marks the search budget spent. The
                // failure log reports this.
                if (!CivilPathPlanner.HasFrameBudget(transform))
                {
                    searchBudgetSpent = true;
                    break;
                }
                // Only the pass's first door may overrun the envelope.
                if (crossingsTried > 0 &&
                    ((Time.realtimeSinceStartupAsDouble - scoringTime) * 1000.0 >= 12.0 ||
                        CivilPathPlanner.BudgetUsedMilliseconds - budgetBefore >= 12f ||
                        CivilPathPlanner.BudgetUsedMilliseconds >= FrameBudgetMilliseconds))
                {
                    searchBudgetSpent = true;
                    break;
                }
                // Doors with an active hostile nearby, or still under a retry delay, are skipped
                // without counting as tried.
                if (!UsableGateway(candidate) || HostileNearDoor(candidate, ActiveHostileDoorRadius)) { continue; }
                int retryKey = candidate.gameObject.GetInstanceID();
                float retryAt;
                if (_doorRetryAfter.TryGetValue(retryKey, out retryAt) && Time.time < retryAt) { continue; }
                Vector3 doorPosition = candidate.transform.position;
                bool towerFrithstoneGate = IsTowerFrithstoneGate(candidate);
                // Candidates are checked again against the radius and band that may have been
                // widened above. The tower gate and the named door are exempt.
                if (!towerFrithstoneGate && candidate != requiredDoor &&
                    (Utils.DistanceXZ(transform.position, doorPosition) > searchRadius ||
                     Mathf.Abs(doorPosition.y - transform.position.y) > doorBand))
                { continue; }
                ZDO candidateZdo = candidate.m_nview.GetZDO();
                bool configured = candidateZdo != null && configuredIds.Contains(candidateZdo.m_uid);
                // Compared after the door's portals are judged. If none was found, the door is set
                // aside.
                int judgedBeforeDoor = portalsJudged;
                bool doorBudgetSpent = false;
                crossingsTried += 1;
                // Each door gets about 16ms of planner budget. The same limit is passed as a
                // deadline to portal building.
                float doorBudgetBefore = CivilPathPlanner.BudgetUsedMilliseconds;
                foreach (Vector3 normal in DoorPortalNormals(candidate))
                {
                    // A saved gateway that crosses the boundary toward the target may only be
                    // entered from one side.
                    bool disallowInnerEntry = configured && CrossesSettlementBoundary(frithstone, doorPosition, finalTarget);
                    // Positive when the settler stands on the side the normal points to. Exactly
                    // zero is treated as that side.
                    float askingEntrySide = Mathf.Sign(Vector3.Dot(normal, transform.position - doorPosition));
                    if (askingEntrySide == 0f) { askingEntrySide = 1f; }
                    IEnumerable<float> sides;
                    bool structurallyWarded = disallowInnerEntry && frithstone != null;
                    if (structurallyWarded)
                    {
                        // primaryLocal is the side of the door facing the frithstone. A settler
                        // nearer the frithstone than the door is enters from that side, and one
                        // farther away enters from the other. Only that single side is tried.
                        float primaryLocal = Utils.DistanceXZ(doorPosition + normal, frithstone.transform.position) < Utils.DistanceXZ(doorPosition - normal, frithstone.transform.position) ? 1f : -1f;
                        bool local = Utils.DistanceXZ(transform.position, frithstone.transform.position) <
                            Utils.DistanceXZ(doorPosition, frithstone.transform.position);
                        sides = new[] { local ? primaryLocal : -primaryLocal };
                    }
                    else { sides = new[] { askingEntrySide, -askingEntrySide }; }
                    // After a portal from the settler's own side is found, the opposite side is
                    // skipped for later normals.
                    bool triedPrimarySide = false;
                    foreach (float entrySide in sides)
                    {
                        if (triedPrimarySide && !Mathf.Approximately(entrySide, askingEntrySide)) { continue; }
                        // Sides the settler just came back through, or that were proven
                        // unreachable, are skipped.
                        if (JustCrossedBack(candidate, entrySide) || PortalSideProvenUnreachable(candidate, entrySide)) { continue; }
                        Vector3 entry, exit; List<Vector3> inside; float insideDistance; bool found; bool pending = false; bool immediate;
                        // A remembered result is used first. A freshly built result is remembered
                        // unless it is still pending, so failures are cached too.
                        bool recalled = TryRecallPortal(candidate, entrySide, out entry, out exit, out inside, out insideDistance, out immediate, out found);
                        if (!recalled)
                        {
                            found = TryBuildDoorPortal(candidate, normal, entrySide, finalTarget, doorBudgetBefore + 16f, out entry, out exit, out inside, out insideDistance, out pending, out immediate, true);
                            if (!pending) { RememberPortal(candidate, entrySide, found, entry, exit, inside, insideDistance, immediate); }
                        }
                        // The portal grid is still being built in the background. The settler
                        // stops and the pass ends with true, so the next call picks up the result.
                        if (pending)
                        {
                            // The grid completes as a bounded background job. Re-evaluate doors after the proof lands.
                            if (!_doorApproachSearchPending) { _doorApproachPendingSince = Time.time; }
                            _doorApproachSearchPending = true;
                            _nextDoorRouteSearch = 0f;
                            _nextUnwatchedBlockedRouteTry = 0f;
                            StopMoving();
                            _doorApproachRecoveryStarted = true;
                            TraceNavigation("door-approach-search-pending", NavigationDiagnostics.DoorInfo(candidate) + " entry=" + NavigationDiagnostics.V(entry), 1f);
                            return true;
                        }
                        _doorApproachSearchPending = false;
                        // Raised by a call made during this side's evaluation, since it was
                        // cleared at the start. The method then ends, reporting that movement is
                        // taken over.
                        if (_doorApproachRecoveryStarted) { return true; }
                        if (found)
                        {
                            portalsJudged += 1;
                            if (Mathf.Approximately(entrySide, askingEntrySide)) { triedPrimarySide = true; }
                            // Score is the walk to the entry plus three times the height gap.
                            // Example: 12m inside and the door 2m above gives 18. The tower gate
                            // pays no height term.
                            float score = insideDistance + (towerFrithstoneGate ? 0f : Mathf.Abs(transform.position.y - doorPosition.y) * 3f);
                            if (leaving && !towerFrithstoneGate && _controller.InSettlementArea(exit)) { score += LeavingInnerDoorCost; }
                            // Entering from the far side costs 1000 unless the side was forced by
                            // the boundary rule. An open door earns 1.5 off, a saved gateway 2
                            // off, and a saved boundary crossing 14 off.
                            if (!structurallyWarded && !Mathf.Approximately(entrySide, askingEntrySide)) { score += 1000f; }
                            if (candidateZdo != null && candidateZdo.GetInt(ZDOVars.s_state, 0) != 0) { score -= 1.5f; }
                            if (configured) { score -= CrossesSettlementBoundary(frithstone, doorPosition, finalTarget) ? 14f : 2f; }
                            if (score < bestScore)
                            {
                                // The fallback is updated before the onward proof, so a door whose
                                // onward route fails can still be used below.
                                if (retrievalDoor == null || score < retrievalScore)
                                {
                                    retrievalDoor = candidate; retrievalEntry = entry; retrievalExit = exit; retrievalNormal = normal;
                                    retrievalEntrySide = entrySide; retrievalApproach = inside; retrievalScore = score;
                                    retrievalConfigured = configured; retrievalImmediate = immediate;
                                }
                                // A walkable entry is still not proof of a useful result. Keep the proof of a route
                                // onward from the exit small and bounded.
                                if (routeProofs < 4)
                                {
                                    routeProofs += 1;
                                    if (!CivilPathPlanner.HasRoute(exit, finalTarget, m_pathAgentType)) { continue; }
                                }
                                bestDoor = candidate; bestEntry = entry; bestExit = exit; bestNormal = normal; bestEntrySide = entrySide;
                                bestApproach = inside; bestScore = score; bestConfigured = configured;
                            }
                        }
                        // The budget checks run after each side and again after each normal, so a
                        // spent budget ends both loops.
                        if (!CivilPathPlanner.HasFrameBudget(transform)) { doorBudgetSpent = true; searchBudgetSpent = true; break; }
                        if (CivilPathPlanner.BudgetUsedMilliseconds - doorBudgetBefore >= 16f) { doorBudgetSpent = true; break; }
                    }
                    if (!CivilPathPlanner.HasFrameBudget(transform)) { doorBudgetSpent = true; searchBudgetSpent = true; break; }
                    if (CivilPathPlanner.BudgetUsedMilliseconds - doorBudgetBefore >= 16f) { doorBudgetSpent = true; break; }
                }
                // A door that produced no portal, with budget left over, waits 3 seconds before it
                // is judged again. A door cut short by the budget is not penalised.
                if (portalsJudged == judgedBeforeDoor && !doorBudgetSpent) { _doorRetryAfter[retryKey] = Time.time + 3f; }
            }
            bool throughAWall = HasStructuralObstructionTowards(finalTarget);
            // Example: direct 20m allows a 30m fallback score, or 50m through a wall.
            float maxDetour = throughAWall ? directDistance + 30f : directDistance * 1.5f;
            // A fallback that would cost too much is dropped, unless it crosses at once and comes
            // out at least 1.5m nearer the target, or it is the tower gate within direct + 240.
            bool retrievalExitIsNearerThanEntry = retrievalDoor != null &&
                Utils.DistanceXZ(retrievalExit, finalTarget) <= directDistance - 1.5f;
            bool retrievalTowerGate = retrievalDoor != null && IsTowerFrithstoneGate(retrievalDoor) &&
                retrievalScore <= directDistance + 240f;
            if (bestDoor == null && retrievalDoor != null && retrievalScore > maxDetour &&
                !(retrievalImmediate && retrievalExitIsNearerThanEntry) && !retrievalTowerGate)
            {
                Diagnostics.Log("Innangard[door]: " + NavigationActor + " left " + retrievalDoor.gameObject.name + " alone - " +
                    string.Format("nothing shown to come out of it and it would cost {0:0.0} against a direct {1:0.0}m", retrievalScore, directDistance) +
                    (throughAWall ? " (through a wall)" : string.Empty));
                retrievalDoor = null;
            }
            // With no door whose onward route was proven, the fallback is taken as the chosen
            // door.
            if (bestDoor == null && retrievalDoor != null)
            {
                Diagnostics.Log("Innangard[door]: " + NavigationActor + " found no crossing it could continue from; taking " +
                    retrievalDoor.gameObject.name + " anyway");
                bestDoor = retrievalDoor;
                bestEntry = retrievalEntry;
                bestExit = retrievalExit;
                bestNormal = retrievalNormal;
                bestEntrySide = retrievalEntrySide;
                bestApproach = retrievalApproach;
                bestScore = retrievalScore;
                bestConfigured = retrievalConfigured;
            }
            // The same partial door offered again within 40 seconds of last taking it means the
            // settler made no progress. The door waits 20 seconds and the partial route is
            // dropped.
            if (bestDoor == null && _partialDoor != null &&
                _partialDoor.gameObject.GetInstanceID() == _lastPartialDoorId &&
                Time.time - _lastPartialAt < 40f)
            {
                _doorRetryAfter[_lastPartialDoorId] = Time.time + 20f;
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " already walked a partial route toward " +
                    string.Format("{0} and is no nearer its entry ({1:0.0}m left); setting it aside", _partialDoor.gameObject.name, _partialRemaining));
                _partialDoor = null; _partialPoints = null;
            }
            // A partial route recorded during this pass is walked as a recovery route, but only
            // when no door or recovery route is already active.
            if (bestDoor == null && _partialDoor != null && _partialPoints != null && _partialPoints.Count > 0 &&
                _doorRoute == null && _recoveryRoute == null)
            {
                Door partialDoor = _partialDoor; List<Vector3> points = _partialPoints;
                _lastPartialDoorId = partialDoor.gameObject.GetInstanceID(); _lastPartialAt = Time.time;
                _partialDoor = null; _partialPoints = null;
                // The recovery route gets a lifetime derived from its length, and the first point
                // becomes the move target with a 0.45m stop distance.
                _recoveryRoute = new WaypointRoute { Points = points, ExpiresAt = Time.time + RouteLifetime(points, transform.position) };
                _moveTarget = points[0]; _lastRouteProgress = Time.time; _lastRouteDistance = Utils.DistanceXZ(transform.position, _moveTarget.Value);
                _stopDistance = 0.45f; _run = _requestedRun; _pathFailing = false; _doorApproachRecoveryStarted = true; _doorApproachSearchPending = false;
                ResetProgress(_moveTarget.Value);
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " taking a partial route toward door " +
                    string.Format("{0} (closing {1:0.0}m to its entry)", partialDoor.gameObject.name, _partialRemaining));
                return true;
            }
            // Nothing usable was found. The log breaks the time spent into grid search, straight
            // checks and the rest of the pass.
            if (bestDoor == null)
            {
                _doorApproachSearchPending = false;
                float elapsed = CivilPathPlanner.BudgetUsedMilliseconds - budgetBefore;
                float directElapsed = CivilPathPlanner.DirectMillisecondsUsed - directBefore;
                float searchElapsed = CivilPathPlanner.SearchMillisecondsUsed - searchBefore;
                float callElapsed = (float)((Time.realtimeSinceStartupAsDouble - scoringTime) * 1000.0);
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " found no usable " +
                    string.Format("door route (loaded={0}, ", candidates.Count) +
                    string.Format("configured-boundary={0}", frithstoneGates.Count) +
                    (searchBudgetSpent ? ", budget exhausted" : string.Empty) +
                    string.Format(", doors={0}, search={1:0.0}ms (grid={2:0.0}ms straight={3:0.0}ms), probe={4:0.0}ms)",
                        crossingsTried, elapsed, searchElapsed, directElapsed, Mathf.Max(0f, callElapsed - elapsed)));
                return false;
            }
            // Do not walk the boundary back and forth. Crossing again within eight seconds without getting any
            // nearer the errand means the same door came back as the shortest exit; set it aside instead.
            float forErrand = Utils.DistanceXZ(_crossedFrom, finalTarget);
            float afterCrossing = Utils.DistanceXZ(transform.position, finalTarget);
            if (Time.time - _crossedDoorAt < 8f && afterCrossing >= forErrand - 1f)
            {
                Diagnostics.Log("Innangard[door]: " + NavigationActor + " refused another crossing at " +
                    string.Format("{0} - {1:0.0}s since the last one and ", bestDoor.gameObject.name, Time.time - _crossedDoorAt) +
                    string.Format("no nearer for it ({0:0.0}m then, {1:0.0}m now)", forErrand, afterCrossing));
                _doorRetryAfter[bestDoor.gameObject.GetInstanceID()] = Time.time + 8f;
                // Without this it may win the same shortest-exit contest on the very next pass and swing the
                // resident back and forth across its own doorway.
                _nextDoorRouteSearch = Time.time + 0.9f;
                return false;
            }
            _doorApproachSearchPending = false;
            // Expiry is 1.5 times the approach length plus the defensive radius, kept between the
            // alerted close range and 180 seconds. Example: a 20m approach gives 30 plus the
            // radius.
            _doorRoute = new DoorRoute
            {
                Door = bestDoor,
                Entry = bestEntry,
                Exit = bestExit,
                Normal = bestNormal,
                EntrySide = bestEntrySide,
                Approach = bestApproach,
                ExpiresAt = Time.time + Mathf.Clamp(CivilPathPlanner.PathLength(bestApproach, transform.position) * 1.5f + DefensiveThreatRadius, AlertedDoorCloseRange, 180f)
            };
            _lastRouteProgress = Time.time;
            // Progress is measured toward the first approach point, or toward the entry when there
            // is none.
            _lastRouteDistance = Utils.DistanceXZ(transform.position, bestApproach.Count > 0 ? bestApproach[0] : bestEntry);
            if (NavigationDiagnostics.Enabled)
            {
                TraceNavigation("door-selected", NavigationDiagnostics.DoorInfo(bestDoor) +
                    " entry=" + NavigationDiagnostics.V(bestEntry) + " exit=" + NavigationDiagnostics.V(bestExit) +
                    " lane=" + NavigationDiagnostics.F(DoorPortalLaneOffset(bestEntry, bestExit, bestDoor.transform.position, bestNormal)) + " requested=" + NavigationDiagnostics.P(_requestedTarget) +
                    " score=" + NavigationDiagnostics.F(bestScore) + " points=" + NavigationDiagnostics.Route(bestApproach), 0f);
            }
            if (Diagnostics.Enabled)
            {
                float measured = CivilPathPlanner.PathLength(bestApproach, transform.position);
                float fromExit = Utils.DistanceXZ(bestExit, finalTarget);
                bool justCrossed = Time.time - _crossedDoorAt < 8f;
                Diagnostics.Log(string.Format("Innangard[door]: {0} chose {1} - walk to entry {2:0.0}m (measured), exit to errand {3:0.0}m (straight line, ignores walls), score {4:0.0} against a direct {5:0.0}m",
                    NavigationActor, bestDoor.gameObject.name, measured, fromExit, bestScore, directDistance) +
                    (justCrossed ? string.Format("; {0:0.0}s after crossing {1}, {2}, {3:0.0}m from where it came out",
                        Time.time - _crossedDoorAt, _crossedDoorName,
                        bestDoor.gameObject.GetInstanceID() == _crossedDoorId ? "THE SAME DOOR" : "a different door",
                        Utils.DistanceXZ(transform.position, _crossedFrom)) : string.Empty));
            }
            // The walk starts at the first approach point, or at the entry when there is none. The
            // 0.55m stop distance is looser than the partial route's 0.45m.
            _moveTarget = (bestApproach != null && bestApproach.Count > 0) ? bestApproach[0] : bestEntry;
            _stopDistance = 0.55f; _run = _requestedRun; _pathFailing = false;
            ResetProgress(_moveTarget.Value);
            // Detour is the score minus the direct distance, so it includes the height, side and
            // gateway adjustments.
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " routing via door " + bestDoor.gameObject.name + " " +
                string.Format("(detour={0:0.0}m, ", bestScore - directDistance) +
                string.Format("configured={0})", bestConfigured));
            return true;
        }
    }
}
