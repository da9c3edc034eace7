using System;
using System.Collections.Generic;
using HarmonyLib;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.AI;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        // Picks a point the settler can stand on within reach of this storage,
        // tallying why each cell is refused.
        private bool SearchPost(GameObject storage, float reach,
            float verticalReach, bool ignoreContainers, out Vector3 post)
        {
            post = storage.transform.position;
            List<Vector3> candidates = StoragePostCandidates(storage.transform.position,
                Mathf.Max(SameFloor, reach * MinimumVisualScale));
            // Candidates are tried nearest to the settler first. The first one that is accepted
            // and has a route is taken, so the order decides the post.
            candidates.Sort((left, right) => Utils.DistanceXZ(transform.position, left)
                .CompareTo(Utils.DistanceXZ(transform.position, right)));

            // One step further out, thinned to a third.
            float farRing = reach * 0.9f;
            // The far ring is added only when it lies more than 0.2 beyond the near ring.
            // Otherwise it would repeat cells already judged. For example, with reach 3, SameFloor
            // 1 and scale 0.5, the near ring is at 1.5 and the far ring at 2.7, so it is added.
            if (farRing > Mathf.Max(SameFloor, reach * MinimumVisualScale) + 0.2f)
                candidates.AddRange(StoragePostCandidates(storage.transform.position, farRing)
                    .Where((_, i) => i % 3 == 0));

            // This holds the first cell from which the storage could be reached, whether or not it
            // has a route. It is the fallback used when no cell has a route.
            Vector3 firstReachedButRefused = default;
            bool sawRefused = false;
            bool sawUnreached = false;
            int unreachedAlreadyTried = 0;
            int accepted = 0;
            // The cells usually lead to the same one or two doors; a handful is
            // far more than enough to see why a settler refuses.
            const int maxAcceptedCases = 6;
            // The list of already-tried places is capped once it reaches 200 characters, which
            // keeps the log line bounded.
            string unreachedList = string.Empty;

            // Why each candidate is refused: a reach with no explanation is a
            // log a player can only read as "broken".
            int noFloor = 0;
            int cramped = 0;
            int furniture = 0;
            int disallowed = 0;
            int unreachable = 0;
            string crampedFirst = null;
            string nearestFurniture = null;
            string nearestBlocker = null;
            float nearestBlockerGap = float.MaxValue;

            foreach (Vector3 candidate in candidates)
            {
                // A candidate that does not project onto walkable ground counts as no floor. It
                // counts as cramped as well when ground exists there but there is no room to
                // stand.
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out Vector3 walk, false))
                {
                    noFloor++;
                    if (CivilPathPlanner.TestGround(candidate, out float groundY))
                    {
                        cramped++;
                        // Only the first cramped cell is described, because WhatCrampsAt is asked
                        // once and not for every cell.
                        crampedFirst = crampedFirst ?? string.Format("{0:0.0},{1:0.0},{2:0.0} pressed by ",
                            candidate.x, groundY, candidate.z) + CivilPathPlanner.WhatCrampsAt(
                            new Vector3(candidate.x, groundY, candidate.z), transform);
                    }
                    continue;
                }
                if (CivilPathPlanner.StandsOnFurniture(walk, out string piece))
                {
                    furniture++;
                    nearestFurniture = nearestFurniture ?? piece;
                    continue;
                }
                if (!PostAllowed(walk, storage.transform.position))
                {
                    disallowed++;
                    continue;
                }

                Vector3 chestPoint = walk + Vector3.up * ChestHeight;
                Vector3 reachPoint = InteractionPoint(storage, chestPoint);

                // The field is cleared before each check so that any blocker read afterwards
                // belongs to this candidate only.
                _lastInteractBlocker = null;
                if (!CanInteractWithPointFrom(walk, reachPoint, storage,
                        reach, verticalReach, ignoreContainers))
                {
                    unreachable++;
                    // The blocker kept for the log is the one at the refused cell nearest the
                    // storage, not the one met first in the loop.
                    float gap = Utils.DistanceXZ(walk, storage.transform.position);
                    if (gap < nearestBlockerGap)
                    {
                        nearestBlockerGap = gap;
                        nearestBlocker = _lastInteractBlocker ?? "out of range";
                    }
                    continue;
                }

                // A place this settler already found out it cannot use for
                // this storage: count it and note where, then move on.
                if (WasUnreached(walk))
                {
                    unreachedAlreadyTried++;
                    sawUnreached = true;
                    if (unreachedList.Length < 200)
                        unreachedList += string.Format(" {0:0.0},{1:0.0},{2:0.0}",
                            walk.x, walk.y, walk.z);
                    continue;
                }

                // This is set before the cap and route checks, so any reachable cell not already
                // tried becomes the fallback even if it has no route.
                if (!sawRefused)
                {
                    firstReachedButRefused = walk;
                    sawRefused = true;
                }
                // At most six reachable cells get a route query. The seventh ends the loop, and
                // the fallback is used.
                if (accepted >= maxAcceptedCases)
                    break;
                accepted++;
                // Without an AI there is no agent type to query, so the first accepted cell is
                // taken as it is.
                if (_ai == null || CivilPathPlanner.HasRoute(transform.position, walk,
                        _ai.m_pathAgentType))
                {
                    post = walk;
                    return true;
                }
                // The agent cannot walk there: try the next candidate.
            }
            // Reaching here with sawRefused true means no accepted cell had a route. The fallback
            // may be a place the settler cannot walk to.
            if (sawRefused)
            {
                // No candidate had a route, but the storage was within reach
                // from at least one cell: use the nearest such cell anyway.
                Diagnostics.Navigation("Innangard[ai]: " + PanelName +
                    " found no reachable standing place at " + storage.name +
                    "; using the nearest one anyway" +
                    (unreachedAlreadyTried > 0
                        ? string.Format(" ({0} already tried and passed over)",
                            unreachedAlreadyTried)
                        : string.Empty));
                post = firstReachedButRefused;
                return true;
            }
            // Every usable cell counts only as "already tried": give the
            // storage up for now.
            if (sawUnreached)
            {
                Diagnostics.Log(string.Format("Innangard[storage]: {0} has tried all {1} standing place(s) at {2} ",
                    PanelName, unreachedAlreadyTried, storage.name) +
                    string.Format("and could use it from none ({0:0.0}m above its feet); giving it up for now",
                        storage.transform.position.y - transform.position.y) +
                    string.Format(" - tried at{0}; of {1} judged {2} had no ground or no room ({3} cramped{4}), {5} on furniture{6}, {7} outside, {8} could not reach (nearest {9}m, {10})",
                        unreachedList, candidates.Count, noFloor, cramped,
                        crampedFirst != null ? ", first at " + crampedFirst : string.Empty,
                        furniture, nearestFurniture != null ? " (" + nearestFurniture + ")" : string.Empty,
                        disallowed, unreachable,
                        nearestBlockerGap < float.MaxValue ? nearestBlockerGap.ToString("0.00") : "-",
                        nearestBlocker ?? "nothing"));
                return false;
            }
            // No candidate was kept: report every reason, not just one, so the
            // log shows what each of them said.
            Diagnostics.Log(string.Format("Innangard[storage]: {0} judged {1} standing place(s) at {2} and kept none - {3} had no ground or no room ({4} of them a floor too cramped for a body), {5} on furniture{6}, {7} lay outside the settlement, {8} could not reach the lid (chest {9:0.0}m above its feet, nearest refusal was {10}m out, blocked by {11})",
                PanelName, candidates.Count, storage.name,
                noFloor, cramped, furniture, nearestFurniture != null
                    ? " (" + nearestFurniture + ")" : string.Empty, disallowed, unreachable,
                storage.transform.position.y - transform.position.y,
                nearestBlockerGap < float.MaxValue ? nearestBlockerGap.ToString("0.00") : "-",
                nearestBlocker ?? "nothing"));
            return false;
        }

        // Read only. Says, for one named chest, where this settler stands, how it
        // judges the distance, and whether the same chain is used when run again.
        internal List<string> ExplainReach(GameObject storage, Vector3 playerAt)
        {
            // Positions are written to one decimal so the lines stay short enough to read in a
            // chat or console panel.
            string At(Vector3 p) => string.Format("({0:0.0}, {1:0.0}, {2:0.0})", p.x, p.y, p.z);
            List<string> lines = new List<string>();
            Vector3 here = transform.position;
            Vector3 chestStanding = storage.transform.position;
            lines.Add(PanelName + " stands at " + At(here) +
                "; the chest is at " + At(chestStanding) + ", " +
                string.Format("{0:0.0} m across and {1:0.0} m above its feet.",
                    Utils.DistanceXZ(here, chestStanding), chestStanding.y - here.y));

            // This checks the settler's current spot, which is separate from the candidate search
            // below.
            lines.Add("Can " + PanelName + " use it from where it stands now: "
                + CanReachStorage(storage));

            // From where the player stood just now: the blocker the chain
            // prints is the first one walked, not the one nearest the door.
            _lastInteractBlocker = null;
            // The player's spot is judged by the same allowed-place and reach chain a settler's
            // post would be. The call passes ignoreContainers as true, as every candidate check
            // here does.
            bool playerMayStand = PostAllowed(playerAt, chestStanding);
            // The short-circuit skips the reach check when standing there is not allowed, so the
            // blocker is left null for that case.
            bool fromPlayer = playerMayStand && CanInteractWithPointFrom(playerAt,
                InteractionPoint(storage, playerAt + Vector3.up * ChestHeight), storage,
                StorageReach, StorageVerticalReach, true);
            lines.Add("From where you stand, a resident " + (fromPlayer
                ? "COULD use it."
                : "could NOT use it: " + (playerMayStand
                    ? (_lastInteractBlocker ?? "out of reach")
                    : "standing there is not allowed (on a roof, or the wrong side of the wall)")));

            // The route the settler would have to walk to where the player
            // stands: a door round the corner is the commonest reason a chest
            // is near and still unusable.
            bool routeExists = _ai == null || CivilPathPlanner.HasRoute(here, playerAt,
                _ai.m_pathAgentType);
            // The planner is asked separately from the navmesh, because the two can disagree. The
            // settler relies on the navmesh for its post, while the planner is reported for
            // comparison.
            bool plannerRoute = CivilPathPlanner.TryBuildPath(here, playerAt, transform,
                PanelName + " (inn.reach)",
                out List<Vector3> route, false, 30f);
            lines.Add("Route from " + PanelName + " to where you stand: navmesh " +
                (routeExists ? "yes" : "no") + ", planner " +
                (plannerRoute ? string.Format("yes, {0} waypoint(s)", route?.Count ?? 0) : "no") + ".");

            // These use the same ring, sort and order as SearchPost with StorageReach, so what is
            // reported matches the way a settler judges this chest. The far ring and the furniture
            // check are not applied here.
            List<Vector3> rejected = StoragePostCandidates(chestStanding,
                Mathf.Max(SameFloor, StorageReach * MinimumVisualScale));
            rejected.Sort((left, right) => Utils.DistanceXZ(here, left)
                .CompareTo(Utils.DistanceXZ(here, right)));
            int noFloor = 0, disallowed = 0, unreached = 0, accepted = 0;
            string blocker = null;
            List<string> usable = new List<string>();
            foreach (Vector3 candidate in rejected)
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out Vector3 walk, false))
                {
                    noFloor++;
                    continue;
                }
                if (!PostAllowed(walk, chestStanding)) { disallowed++; continue; }
                _lastInteractBlocker = null;
                if (!CanInteractWithPointFrom(walk, InteractionPoint(storage,
                        walk + Vector3.up * ChestHeight), storage,
                        StorageReach, StorageVerticalReach, true))
                {
                    unreached++;
                    // Only the first blocker in nearest-to-settler order is kept, unlike
                    // SearchPost, which keeps the one nearest the chest.
                    if (blocker == null) blocker = _lastInteractBlocker ?? "out of reach";
                    continue;
                }
                string line = string.Format("  place {0}, {1:0.0} m from the chest, {2:0.0} m below it",
                    At(walk), Utils.DistanceXZ(walk, chestStanding),
                    chestStanding.y - walk.y) + (WasUnreached(walk)
                        ? ", already tried and failed" : string.Empty);
                // Only the first six usable places get route queries, mirroring SearchPost's cap.
                // Building paths is costly.
                if (accepted < 6)
                {
                    accepted++;
                    // Whether the navmesh and the planner find a way to this place.
                    bool navmesh = _ai == null || CivilPathPlanner.HasRoute(here, walk,
                        _ai.m_pathAgentType);
                    bool plannerPath = CivilPathPlanner.TryBuildPath(here, walk, transform,
                        PanelName + " (inn.reach)",
                        out List<Vector3> path, false, 30f);
                    line += ": navmesh " + (navmesh ? "yes" : "no") + ", planner "
                        + (plannerPath ? string.Format("yes ({0} waypoints)", path?.Count ?? 0) : "NO ROUTE");
                }
                usable.Add(line);
            }
            lines.Add(string.Format("Standing places round the chest: {0} judged - {1} no floor, {2} not allowed, ",
                rejected.Count, noFloor, disallowed) +
                string.Format("{0} cannot reach the lid{1}, ", unreached,
                    blocker != null ? " (first blocked by " + blocker + ")" : string.Empty) +
                string.Format("{0} usable:", usable.Count));
            // At most ten usable places are listed. The count in the line above still covers all
            // of them.
            lines.AddRange(usable.Take(10));
            return lines;
        }

        // The places a settler could stand on about a storage: twelve
        // directions round it, each at three distances. Deterministic, so the
        // same storage is judged the same way every time.
        private static List<Vector3> StoragePostCandidates(Vector3 centre, float radius)
        {
            // Twelve directions at three radii each make 36 points. For example, direction index 3
            // is at 90 degrees, which is +z from the centre.
            List<Vector3> candidates = new List<Vector3>(36);
            for (int i = 0; i < 12; i++)
            {
                float angle = i * 30f * Mathf.Deg2Rad;
                Vector3 outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                candidates.Add(centre + outward * radius);
                // The middle ring scales by UnreachedPostRadius. The inner ring at 0.35 of the
                // radius catches places close against the chest.
                candidates.Add(centre + outward * (radius * UnreachedPostRadius));
                candidates.Add(centre + outward * (radius * 0.35f));
            }
            return candidates;
        }

        internal static Vector3 SurfacePoint(Collider surface, Vector3 from)
        {
            // ClosestPoint does not work on non-convex MeshColliders: judge
            // those by their bounds, which is approximate but cheap.
            if (surface is MeshCollider { convex: false })
                return surface.bounds.ClosestPoint(from);
            return surface.ClosestPoint(from);
        }

        private static Vector3 InteractionPoint(GameObject target, Vector3 from)
        {
            // The nearest point on any solid, enabled collider of the target,
            // or its pivot when none is nearer.
            Vector3 best = target.transform.position;
            // The pivot is the starting best, so a collider counts only if some point on it is
            // strictly nearer.
            float bestDistance = Vector3.Distance(from, best);
            foreach (Collider collider in target.GetComponentsInChildren<Collider>(true))
            {
                // Triggers, disabled colliders and inactive children cannot be touched, and they
                // would give a point the settler cannot use.
                if (collider == null || collider.isTrigger || !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                    continue;
                Vector3 point = SurfacePoint(collider, from);
                float distance = Vector3.Distance(from, point);
                if (distance < bestDistance)
                {
                    best = point;
                    bestDistance = distance;
                }
            }
            return best;
        }

        private bool AllowCivilRun(bool requestedRun, Vector3 toward)
        {
            // Threat movement and copying the player's run always run, even under forced walking.
            if (ThreatMovement || Follower.FollowerCopiesPlayerRun)
                return true;
            // A field worker runs only while more than 12 away in the horizontal plane, and
            // ignores requestedRun.
            if (FieldWorkerRunning)
                return Utils.DistanceXZ(transform.position, toward) > 12f;

            // Forced walking replaces the run decision only.
            return requestedRun && !ShouldForceWalk;
        }

        // ------------------------------------------------------------------
        // FOLLOWER COMBAT. A follower that owns its ZDO and is following this
        // player in a non-passive combat mode engages whoever attacked him.
        // ------------------------------------------------------------------
        internal static void ReportFollowedPlayerAttacked(Player player, Character attacker)
        {
            // Self-attacks and missing parties are ignored.
            if (player == null || attacker == null || attacker == player)
                return;
            long playerId = player.GetPlayerID();
            foreach (SettlerController controller in Instances)
            {
                if (controller == null || !controller.IsValidSettler ||
                    controller.IsRespawning ||
                    controller.CurrentRole != SettlerRole.Follower ||
                    controller.Follower.CurrentFollowerMode != FollowerMode.Following ||
                    controller.Follower.CurrentFollowerCombatMode == FollowerCombatMode.Passive ||
                    controller.Follower.FollowerTargetId != playerId ||
                    !controller._nview.IsOwner())
                {
                    continue;
                }
                controller._ai?.EngageAttacker(attacker);
            }
        }

        private bool CombatOwnsMovement => _ai != null && _ai.HasHostileTarget();

        internal static bool IntentsEnabled =>
            InnConfig.UseIntents == null || InnConfig.UseIntents.Value;
        internal bool HasUndrivenDestination => _undrivenDestination;

        private void EnterProducer(IntentKind kind, string source)
        {
            _producerKind = kind;
            _producerSource = source;
            _producerStatus = null;
        }

        private void ProposeFromJobContext(in SettlerIntent intent)
        {
            if (_producerKind == IntentKind.None)
                return;
            // A destination counts as undriven when the AI has no move target, or when its target
            // is more than 0.5 away from the proposed destination.
            if (intent.HasDestination && _ai != null)
                _undrivenDestination = !_ai.TryGetMoveTarget(out Vector3 current) ||
                    Utils.DistanceXZ(current, intent.Destination) > 0.5f;
            _intents.Propose(intent);
        }

        private void NoteProducerStatus(string statusKey)
        {
            _producerStatus = statusKey;
            _intents.NoteStatus(_producerKind, statusKey, _producerSource);
        }

        // Exactly one job iteration. Producers publish proposals; the arbiter
        // is the only writer of settler movement.
        private void RunIntentTick(SettlerRole effectiveRole, bool hasBed, bool requiresSleep)
        {
            // Proposals from the previous tick are cleared first, so every producer below must
            // propose again to stay alive.
            _intents.BeginTick();

            // The three protective producers run first. Any of them suppresses grave duty, needs
            // and work for this tick.
            ProposeCombatIntent();
            ProposeFireEscapeIntent();
            ProposeShelterIntent();

            bool protecting = _intents.HasProposal(IntentKind.Survive) ||
                              _intents.HasProposal(IntentKind.Fight) ||
                              _intents.HasProposal(IntentKind.Shelter);

            bool duty = false;
            if (!protecting)
            {
                // Each producer call is bracketed by EnterProducer, so Hold and the proposals
                // inside it are tagged with the right kind and source. The tag is reset afterwards
                // so nothing leaks.
                EnterProducer(IntentKind.Work, "grave");
                duty = Presence.TryReportIncident() || Presence.TryRecoverGrave();
                EnterProducer(IntentKind.None, null);
            }

            bool needsHandled = false;
            // Aboard a ship at the helm: the settler stays where it is.
            bool riding = _helmShip != null;
            // Out with a road party or a caravan, or too far to walk home.
            bool away = RoadCrewOf != 0L || CaravanOf != ZDOID.None || DistanceTo(Home) > TooFarToWalkHome;
            // Back home, a borrowed tool that is no longer carried is no
            // longer counted as borrowed.
            if (!away && RoadBorrowedTools != 0)
            {
                // The bits are 1 for an axe and 2 for a pickaxe. A bit is cleared only when its
                // tool is gone. For example, borrowed 3 with only the axe held leaves 1.
                int stillHeld = (FindAxe() != null ? 1 : 0) | (FindPickaxe() != null ? 2 : 0);
                if ((RoadBorrowedTools & ~stillHeld) != 0)
                    RoadBorrowedTools &= stillHeld;
            }
            if (!duty && !protecting && !riding && !away)
            {
                EnterProducer(IntentKind.Rest, "needs");
                needsHandled = Needs.RunNeedsRoutine(effectiveRole, hasBed, requiresSleep);
                EnterProducer(IntentKind.None, null);
            }

            string jobBlocked = null;
            if (!duty && !needsHandled && !protecting)
            {
                // A settler that needs sleep with no bed does no work at all. Away settlers are
                // exempt, because they are not home to use a bed.
                if (requiresSleep && !hasBed && !away)
                {
                    jobBlocked = "no bed";
                    EnterProducer(IntentKind.Rest, "bed");
                    NoteProducerStatus("$inn_doing_need_bed");
                    Hold();
                    ReturnHomeIfIdle();
                    EnterProducer(IntentKind.None, null);
                }
                else
                {
                    EnterProducer(IntentKind.Work, RoleSource(effectiveRole));
                    // Restocking gear and unloading after a meal take the place of the role's job
                    // for this tick.
                    if (TryRestockGear())
                        jobBlocked = "gear";
                    else if (TryUnloadAfterMeal())
                        jobBlocked = "unload";
                    else
                        _current.Tick(this);
                    EnterProducer(IntentKind.None, null);
                }
            }
            else
                jobBlocked = protecting ? "danger" : duty ? "grave" : "needs";

            // A settler out with a road party whose tick went to something
            // else: say what, so a real stall shows.
            if (jobBlocked != null && RoadCrewOf != 0L && Diagnostics.Enabled &&
                Time.time >= _nextRoadTickReport)
            {
                // Reports are throttled to one every ten seconds per settler.
                _nextRoadTickReport = Time.time + 10f;
                Diagnostics.Log("Innangard[road]: " + PanelName + " is out with a party but the tick went to " +
                    string.Format("'{0}' — {1:0}m from home, night={2}, ", jobBlocked, DistanceTo(Home), EnvMan.IsNight()) +
                    string.Format("hostile={0}, alert={1}", _ai.HasHostileTarget(), SettlementAlertActive));
            }

            // Combat is proposed again after the job ran, because work code may have acquired a
            // hostile target during this tick.
            ProposeCombatIntent();
            // An idle stay is proposed when nothing else was, so the resolver always has a
            // candidate.
            if (!_intents.HasAnyProposal)
                _intents.Propose(SettlerIntent.Stay(IntentKind.Idle, "$inn_doing_nothing_asked", "idle", 0f));
            SettlerIntent selected = _intents.Resolve(ActiveIntentStillValid());

            // A tool the settler no longer carries must not stay in its hands.
            if (_body != null && _inv != null)
            {
                ItemDrop.ItemData weapon = _body.GetCurrentWeapon();
                // Unarmed and items without a drop prefab are never emptied from the hands.
                if (weapon != null && weapon.m_dropPrefab != null &&
                    weapon.m_shared.m_name != "Unarmed" && !StillCarries(weapon))
                {
                    if (Time.time >= _nextGearComplaint)
                    {
                        _nextGearComplaint = Time.time + 10f;
                        Diagnostics.Log("Innangard[gear]: " + PanelName + " was holding " + weapon.m_shared.m_name + ", which it no longer carries; emptied its hands");
                    }
                    _body.HideHandItems(false, true);
                }
            }

            // A settler heading out, defending, or sheltering has somewhere
            // to be: wake it, stand it up from a seat and release whatever it
            // is attached to before it moves.
            if (selected.HasDestination || selected.Kind == IntentKind.Fight ||
                selected.Kind == IntentKind.Survive || selected.Kind == IntentKind.Shelter)
            {
                if (Rest._sleeping)
                    Diagnostics.Log(string.Format("Innangard[bed]: {0} was still asleep with somewhere to be ({1}); woke it", PanelName, selected.Kind));
                Rest.StopSleep();
                if (Meals._mealSitting)
                {
                    Diagnostics.Log(string.Format("Innangard[bed]: {0} was still seated with somewhere to be ({1}); stood it up", PanelName, selected.Kind));
                    Seats.StopWaitingSit();
                }
                if (_body != null && _body.IsAttached())
                {
                    Diagnostics.Log(string.Format("Innangard[bed]: {0} was still attached to something with somewhere to be ({1}); released it", PanelName, selected.Kind));
                    _body.AttachStop();
                }
            }

            ApplyIntent(in selected);
            WatchForBeingStuck(in selected);
        }

        // A real change of job voids every job-local estimate.
        private void ResetForNewJob()
        {
            // Emptying the hands first means a tool from the old job is not carried into the new
            // one.
            _body?.HideHandItems(false, true);
            _intents.Clear();
            _approachTarget = null;
            _facing = null;
            _undrivenDestination = false;
            _hasRetreatPoint = false;
            _hasFireEscapePoint = false;
            _sneakUntil = 0f;
            // The null-conditional calls leave a settler without an AI reset on every other field.
            _ai?.ClearMove();
            _ai?.ClearHostileTarget();
            _ai?.SetNavigationOverride(false);
            Seats.StopWaitingSit();
            // The forced scans make each finder search again at once instead of waiting on the old
            // job's timers.
            ForceDropScan();
            ForceChopScan();
            ForceForageScan();
            ForcePreyScan();
            Presence.NextGraveCheck = 0f;
            Presence.GraveGiveUpUntil = 0f;
            _gearStorageGiveUpUntil = 0f;
            _storageUnreachableUntil = 0f;
            _setAsideUntil.Clear();
            _setAsideStrikes.Clear();
            _storagePostFailures.Clear();
        }

        private void ProposeCombatIntent()
        {
            if (_ai == null || !_ai.HasHostileTarget())
                return;
            Character threat = _ai.CurrentHostileTarget;
            // The settler flees when it has no weapon or is wounded, and fights otherwise.
            if (FindWeapon() == null || WoundedRetreatActive)
                _intents.Propose(SettlerIntent.Move(IntentKind.Survive, ResolveRetreatPoint(threat),
                    1.5f, true, "$inn_status_fleeing", "retreat", 2f));
            else
                _intents.Propose(SettlerIntent.Combat(IntentKind.Fight, threat,
                    "$inn_status_fighting", "combat", 0f));
        }

        // Hold one clear escape destination while fleeing; fresh threat data
        // is read every eligible tick.
        private Vector3 ResolveRetreatPoint(Character threat)
        {
            // The old retreat point is kept only while fleeing is still the active intent and the
            // threat stays at least 10.8 from it. This stops the flee target from jittering every
            // tick.
            if (_hasRetreatPoint && _intents.Active.Kind == IntentKind.Survive && (threat == null ||
                Utils.DistanceXZ(_retreatPoint, threat.transform.position) >= 10.8f))
                return _retreatPoint;

            Vector3 fallback = Home;
            Vector3 awayFromThreat = threat != null ? (transform.position - threat.transform.position) : transform.forward;
            awayFromThreat.y = 0f;
            // A threat standing almost on top of the settler gives no usable direction, so the
            // settler's forward direction is used instead.
            Vector3 direction = awayFromThreat.sqrMagnitude > 0.01f ? awayFromThreat.normalized : transform.forward;
            Player followed = ActiveFollowTarget;
            // A follower runs to 3 past its player. A home within 8 of the threat is abandoned for
            // a point 16 further along the escape line.
            Vector3 preferred = followed != null
                ? followed.transform.position + direction * 3f
                : threat != null && Utils.DistanceXZ(fallback, threat.transform.position) < 8f
                    ? transform.position + direction * 16f
                    : fallback;
            _retreatPoint = PushClearOfThreat(threat, preferred, direction);
            _hasRetreatPoint = true;
            return _retreatPoint;
        }

        // The chosen place may be no safer than where the settler already
        // stands: displace it along the escape line once.
        private Vector3 PushClearOfThreat(Character threat, Vector3 candidate, Vector3 away)
        {
            if (threat == null)
                return candidate;
            Vector3 threatAt = threat.transform.position;
            float distance = Utils.DistanceXZ(candidate, threatAt);
            // The candidate is pushed out to exactly 18 from the threat. For example, a candidate
            // 5 away is moved 13 further out.
            if (distance >= 18f)
                return candidate;
            Vector3 horizontal = candidate - threatAt;
            horizontal.y = 0f;
            Vector3 direction = horizontal.sqrMagnitude > 0.01f ? horizontal.normalized : away;
            return candidate + direction * (18f - distance);
        }

        private void ProposeFireEscapeIntent()
        {
            // Leaving the fire drops the stored point, so the next fire gets a fresh search.
            if (_body == null || !CivilPathPlanner.IsBurning(transform.position))
            {
                _hasFireEscapePoint = false;
                return;
            }
            // Keep one escape point while the settler is still burning and has
            // not reached it.
            if (!_hasFireEscapePoint || DistanceTo(_fireEscapePoint) < MinimumVisualScale)
            {
                if (!TryFindFireEscapePoint(out _fireEscapePoint))
                    return;
                _hasFireEscapePoint = true;
            }
            _intents.Propose(SettlerIntent.Move(IntentKind.Survive, _fireEscapePoint, 0.5f,
                true, "$inn_status_burning", "fire", 1.5f));
        }

        private bool TryFindFireEscapePoint(out Vector3 point)
        {
            Vector3 origin = transform.position;
            // The rings are at 2.5, 4.75 and 7. The first dry, walkable cell in ring order wins.
            for (float radius = 2.5f; radius <= 7f; radius += 2.25f)
            {
                for (int direction = 0; direction < 12; direction++)
                {
                    float angle = direction * 30f * Mathf.Deg2Rad;
                    Vector3 candidate = origin + new Vector3(
                        Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    // The true argument differs from the post search. Submerged points are
                    // refused, even though water puts fire out.
                    if (!CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out Vector3 outside, true) ||
                        WorkArea.Submerged(outside))
                        continue;
                    point = outside;
                    Diagnostics.Log(string.Format(
                        "Innangard[fire]: {0} is burning; stepping {1:0.0}m clear",
                        PanelName, radius));
                    return true;
                }
            }
            point = origin;
            return false;
        }

        // An active settlement threat cannot be overruled by a lower-priority
        // household job. A settler that may join the defence does not shelter.
        private void ProposeShelterIntent()
        {
            // A settler already fighting, or at a helm, is left to those. Without a hold point it
            // falls back to home with a wider stop distance of 3.
            if (!SettlementAlertActive || MayJoinDefence ||
                (_ai != null && _ai.HasHostileTarget()) ||
                _helmShip != null)
                return;
            // A settler following a player stays with him.
            if (ActiveFollowTarget != null)
                return;
            if (SettlementThreatMap.TryFindHoldPoint(this, out Vector3 holdPoint))
                _intents.Propose(SettlerIntent.Move(IntentKind.Shelter, holdPoint, 1.5f,
                    true, "$inn_status_sheltering", "shelter", 3f));
            else
                _intents.Propose(SettlerIntent.Move(IntentKind.Shelter, Home, 3f,
                    true, "$inn_status_sheltering", "shelter", 3f));
        }

        private bool ActiveIntentStillValid()
        {
            SettlerIntent active = _intents.Active;
            if (active.IsNone)
                return false;
            // An active intent that its producer proposed again always stays.
            if (_intents.HasProposal(active.Kind))
                return true;
            // Retained only for a short while after its producer stops
            // proposing it. Combat is valid while its target lives.
            if (_intents.ActiveAge > 8f)
                return false;
            if (active.Target != null)
                return !active.Target.IsDead() &&
                    _ai != null && _ai.CurrentHostileTarget == active.Target;
            // A destination is still usable until arrival.
            return active.HasDestination && DistanceTo(active.Destination) >
                Mathf.Max(active.StopDistance, UnreachedPostRadius);
        }

        private void ApplyIntent(in SettlerIntent intent)
        {
            _undrivenDestination = false;
            // Stored fire and retreat points survive only across Survive ticks. Any other intent
            // discards them, so the next escape picks fresh points.
            if (intent.Kind != IntentKind.Survive)
                _hasFireEscapePoint = false;
            if (intent.Kind != IntentKind.Survive)
                _hasRetreatPoint = false;
            // The navigation override is on only for fleeing and sheltering.
            _ai?.SetNavigationOverride(intent.Kind == IntentKind.Survive ||
                intent.Kind == IntentKind.Shelter);
            // Fight issues no move, because the AI's combat drives movement itself.
            if (intent.Kind == IntentKind.Fight)
            {
                SetStatusInternal(intent.StatusKey);
                return;
            }
            if (intent.Kind == IntentKind.Shelter)
            {
                SetStatusInternal(intent.StatusKey);
                if (intent.HasDestination)
                {
                    // A new approach must not inherit the previous post's
                    // final-arrival bearing.
                    _facing = null;
                    StandUpToMove();
                    _ai?.MoveTo(intent.Destination, intent.StopDistance, intent.Run);
                }
                return;
            }
            if (intent.Kind == IntentKind.Survive)
            {
                SetStatusInternal(intent.StatusKey);
                if (intent.HasDestination)
                {
                    _facing = null;
                    StandUpToMove();
                    _ai?.MoveTo(intent.Destination, intent.StopDistance, intent.Run);
                }
                return;
            }
            // Any non-protective intent drops a hostile target that combat left behind, so work
            // does not keep chasing it.
            if (_ai != null && _ai.HasHostileTarget())
                _ai.ClearHostileTarget();

            if (intent.IsNone)
                return;
            if (intent.HasDestination)
            {
                // Every new destination begins without an inherited post bearing;
                // arrival code may then orient toward its approach target.
                _facing = null;
                StandUpToMove();
                _ai?.MoveTo(intent.Destination, intent.StopDistance, intent.Run);
            }
            else
            {
                _approachTarget = null;
                _ai?.ClearMove();
            }

            if (!string.IsNullOrEmpty(intent.StatusKey))
                SetStatusInternal(intent.StatusKey);
        }

        private static Dictionary<SettlerRole, string> BuildRoleSources()
        {
            Dictionary<SettlerRole, string> sources =
                new Dictionary<SettlerRole, string>();
            foreach (SettlerRole role in Enum.GetValues(typeof(SettlerRole)))
                sources[role] = role.ToString().ToLowerInvariant();
            return sources;
        }

        private static string RoleSource(SettlerRole role)
        {
            // Roles not in the table fall back to "work" as their source.
            return RoleSources.TryGetValue(role, out string source) ? source : "work";
        }

        // Reports, at most every ten seconds and once per target, an approach
        // made while combat owned movement.
        private void NoteCombatApproach(GameObject target)
        {
            if (target == _lastCombatApproach || Time.time < _nextCombatApproachReport)
                return;
            _lastCombatApproach = target;
            _nextCombatApproachReport = Time.time + 10f;
            Diagnostics.Log("Innangard[move]: " + PanelName + " approached " +
                MaterialFilters.PrefabName(target) +
                " while combat owned movement (GoTo would have refused)");
        }

        internal void Hold()
        {
            // Holding clears the errand refusal flag in every branch, including the ones that
            // return early.
            _errandRefused = false;
            // Holding is a completed producer decision. Only the arbiter may
            // forward it; combat's ownership is proposed/released independently.
            if (IntentsEnabled && _producerKind != IntentKind.None)
            {
                _approachTarget = null;
                ProposeFromJobContext(SettlerIntent.Stay(_producerKind, _producerStatus,
                    _producerSource, 0f));
                return;
            }
            // Combat keeps its movement, so a hold from job code does not clear the AI's move.
            if (CombatOwnsMovement)
                return;

            _approachTarget = null;
            // This direct path assumes _ai is set, unlike the null-conditional calls elsewhere.
            _ai.ClearMove();
        }

        internal void ReturnHomeIfIdle()
        {
            Rest.UseRestMovement();
            // Far from home with nothing to do, not at a helm, not aboard a
            // ship, not with a road party and not following anyone: take it
            // home rather than have it walk the whole way.
            if (Time.time >= _homeUnreachableUntil && DistanceTo(Home) > TooFarToWalkHome &&
                _helmShip == null && ShipAboard() == null && RoadCrewOf == 0 &&
                ActiveFollowTarget == null)
            {
                Diagnostics.Log(string.Format("Innangard[ai]: {0} was {1:0}m from its ", PanelName, DistanceTo(Home)) +
                    "Frithstone with nothing to do and no way to walk it; carried home");
                _ai?.ClearMove();
                Rest.StopSleep();
                Seats.StopWaitingSit();
                // The settler is placed slightly above the home point, so it is set on the surface
                // rather than inside it.
                Follower.PlaceFollowerAt(Home + Vector3.up * 0.35f);
                Hold();
                return;
            }
            // Unreachable home: stop retrying for a while so a settler does
            // not replan the long route every couple of seconds.
            if (Time.time < _homeUnreachableUntil)
            {
                Hold();
                return;
            }
            // Within 4 of home the settler just holds. Otherwise it walks with a stop distance of
            // 2.
            if (DistanceTo(Home) > 4f)
            {
                GoTo(Home, 2f, false, SettlerWork.TargetKind.WorkTarget);
                // A blocked path starts a 15-second cooldown. During it the settler holds in place
                // before trying the walk home again.
                if (_ai != null && _ai.PathBlocked)
                {
                    _homeUnreachableUntil = Time.time + 15f;
                    Hold();
                    Diagnostics.Navigation("Innangard[ai]: " + PanelName + " cannot reach the Frithstone; waiting in place");
                }
            }
            else
                Hold();
        }
    }
}
