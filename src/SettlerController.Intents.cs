using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController
    {
        private bool SearchPost(GameObject storage, float reach,
            float verticalReach, bool ignoreContainers, out Vector3 post)
        {
            // A false return leaves post at the chest itself.
            post = storage.transform.position;
            var candidates = StoragePostCandidates(storage.transform.position,
                Mathf.Max(1.2f, reach * 0.75f));
            candidates.Sort((left, right) => Utils.DistanceXZ(transform.position, left)
                .CompareTo(Utils.DistanceXZ(transform.position, right)));
            // Further out is tried too - a room can be too small in one spot and
            // roomy half a metre away.
            var further = reach * 0.9f;
            // The further ring is added only when it is clearly wider than the first. With a first
            // radius of 1.2 and a reach of 2, further is 1.8, above 1.4, so it is added.
            if (further > Mathf.Max(1.2f, reach * 0.75f) + 0.2f)
            {
                // Each direction is listed as full, 0.6 and 0.35 radius in turn, so keeping every
                // third index keeps only the outer point. That adds 12 places, appended unsorted
                // and so tried after all the nearer ones.
                candidates.AddRange(StoragePostCandidates(storage.transform.position, further)
                    .Where((_, i) => i % 3 == 0));
            }
            // What goes wrong is remembered per reason, not kept for whichever
            // failure came last.
            var nearest = Vector3.zero;
            var called = false;
            var reachable = false;
            var unreachable = 0;
            var attempts = 0;
            var tried = string.Empty;
            var noFloor = 0;
            var cramped = 0;
            string whyItWasCramped = null;
            var onFurniture = 0;
            string furniture = null;
            var outside = 0;
            var blocked = 0;
            var nearestBlocked = float.MaxValue;
            string blockedBy = null;
            foreach (var candidate in candidates)
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out var walkPoint))
                {
                    noFloor++;
                    // Ground that is there but leaves no room for a body is told
                    // apart from no ground at all, with what cramps the first one.
                    if (CivilPathPlanner.TestGround(candidate, out var groundY))
                    {
                        cramped++;
                        whyItWasCramped ??= $"{candidate.x:0.0},{groundY:0.0},{candidate.z:0.0} " +
                            $"pressed by {CivilPathPlanner.WhatCrampsAt(new Vector3(candidate.x, groundY, candidate.z), transform)}";
                    }
                    continue;
                }
                if (CivilPathPlanner.StandsOnFurniture(walkPoint, out var resting))
                {
                    onFurniture++;
                    furniture ??= resting;
                    continue;
                }
                if (!PostAllowed(walkPoint, storage.transform.position))
                {
                    outside++;
                    continue;
                }

                // Reach is judged from chest height above the standing place to
                // the nearest surface of the chest.
                var higher = walkPoint + Vector3.up * ChestHeight;
                var target = InteractionPoint(storage, higher);
                // Probing is side-effect free on the chest, but the name the
                // resolver last gave up with must come from a real attempt.
                _lastInteractBlocker = null;
                if (!CanInteractWithPointFrom(walkPoint, target, storage, reach,
                    verticalReach, ignoreContainers))
                {
                    blocked++;
                    // Only the closest refusal's reason is kept, measured across the ground to the
                    // chest centre.
                    var against = Utils.DistanceXZ(walkPoint, storage.transform.position);
                    if (against < nearestBlocked)
                    {
                        nearestBlocked = against;
                        blockedBy = _lastInteractBlocker ?? "out of range";
                    }
                    continue;
                }

                if (WasUnreached(walkPoint))
                {
                    // A place already tried and failed is passed over without
                    // using up the budget, and remembered for the report.
                    unreachable++;
                    called = true;
                    if (tried.Length < 200) tried += $" {walkPoint.x:0.0},{walkPoint.y:0.0},{walkPoint.z:0.0}";
                    continue;
                }

                // Candidates are sorted nearest the resident first, so this keeps the nearest
                // usable place of the inner rings.
                if (!reachable)
                {
                    nearest = walkPoint;
                    reachable = true;
                }

                // At most six places get a route check. The first usable place is already kept as
                // the fallback, so the seventh ends the search.
                if (attempts >= StoragePostRouteQueries)
                    break;

                attempts++;

                // Judging every candidate with pathfinding is expensive, so only
                // a few are asked for a route.
                if (_ai == null || CivilPathPlanner.HasRoute(
                    transform.position, walkPoint, _ai.m_pathAgentType))
                {
                    post = walkPoint;
                    return true;
                }
            }
            // Every route check failed or the budget ran out, and the nearest usable place is
            // still returned as success.
            if (reachable)
            {
                Diagnostics.Navigation($"Innangard[ai]: {PanelName} found no reachable " +
                    $"standing place at {storage.name}; using the nearest one anyway" +
                    (unreachable > 0 ? $" ({unreachable} already tried and passed over)" : string.Empty));
                post = nearest;
                return true;
            }
            // With nothing reachable, this means every place that passed the checks had already
            // failed before.
            if (called)
                Diagnostics.Log($"Innangard[storage]: {PanelName} has tried all {unreachable} standing place(s) " +
                    $"at {storage.name} and could use it from none " +
                    $"({storage.transform.position.y - transform.position.y:0.0}m above its " +
                    $"feet); giving it up for now - tried at{tried}; " +
                    $"of {candidates.Count} judged {noFloor} had no ground or no room " +
                    $"({cramped} cramped{(whyItWasCramped != null ? ", first at " + whyItWasCramped : string.Empty)}), " +
                    $"{onFurniture} on furniture{(furniture != null ? " (" + furniture + ")" : string.Empty)}, " +
                    $"{outside} outside, {blocked} could not reach (nearest " +
                    $"{(nearestBlocked < float.MaxValue ? nearestBlocked.ToString("0.00") : "-")}m, " +
                    $"{blockedBy ?? "nothing"})");
            else
                Diagnostics.Log($"Innangard[storage]: {PanelName} judged {candidates.Count} standing place(s) " +
                    $"at {storage.name} and kept none - {noFloor} had no ground or no room " +
                    $"({cramped} of them a floor too cramped for a body), " +
                    $"{onFurniture} on furniture{(furniture != null ? " (" + furniture + ")" : string.Empty)}, " +
                    $"{outside} lay outside the settlement, {blocked} could not reach the lid " +
                    $"(chest {storage.transform.position.y - transform.position.y:0.0}m above its " +
                    $"feet, nearest refusal was " +
                    $"{(nearestBlocked < float.MaxValue ? nearestBlocked.ToString("0.00") : "-")}m " +
                    $"out, blocked by {blockedBy ?? "nothing"})");
            return false;
        }

        /// <summary>
        /// From where this resident stands, why it can and cannot use a chest,
        /// and whether it could from where the player stands.
        /// </summary>
        internal List<string> ExplainReach(GameObject storage, Vector3 playerAt)
        {
            static string At(Vector3 z) => $"({z.x:0.0}, {z.y:0.0}, {z.z:0.0})";

            var lines = new List<string>();
            var here = transform.position;
            var box = storage.transform.position;
            lines.Add($"{PanelName} stands at {At(here)}; the chest is at {At(box)}, " +
                $"{Utils.DistanceXZ(here, box):0.0} m across and {box.y - here.y:0.0} m above its feet.");

            lines.Add($"Can {PanelName} use it from where it stands now: {CanReachStorage(storage)}");

            _lastInteractBlocker = null;
            // When standing there is not allowed, the reach test is skipped, so the blocker stays
            // null and the placement is given as the reason.
            var playerPost = PostAllowed(playerAt, box);
            var fromPlayer = playerPost && CanInteractWithPointFrom(playerAt,
                InteractionPoint(storage, playerAt + Vector3.up * ChestHeight),
                storage, StorageReach, StorageVerticalReach, true);
            lines.Add("From where you stand, a resident " +
                (fromPlayer ? "COULD use it."
                    : "could NOT use it: " + (playerPost
                        ? _lastInteractBlocker ?? "out of reach"
                        : "standing there is not allowed (on a roof, or the wrong side of the wall)")));

            // Whether a route leads to where the player stands, by the navmesh
            // and by the planner.
            var navTo = _ai == null
                || CivilPathPlanner.HasRoute(here, playerAt, _ai.m_pathAgentType);
            var plannerTo = CivilPathPlanner.TryBuildPath(here, playerAt, transform,
                $"{PanelName} (inn.reach)", out var detour, false);
            lines.Add($"Route from {PanelName} to where you stand: " +
                $"navmesh {(navTo ? "yes" : "no")}, " +
                $"planner {(plannerTo ? $"yes, {detour?.Count ?? 0} waypoint(s)" : "no")}.");

            // The candidates themselves - how far out and at what height. A chest on
            // a ledge can have every one of its 36 places refused, and "blocked"
            // with nothing said about them is no answer at all.
            var candidates = StoragePostCandidates(box,
                Mathf.Max(1.2f, StorageReach * 0.75f));
            candidates.Sort((left, right) => Utils.DistanceXZ(here, left)
                .CompareTo(Utils.DistanceXZ(here, right)));
            var noFloor = 0;
            var notAllowed = 0;
            var canSee = 0;
            var cannot = 0;
            string whyNot = null;
            var showing = new List<string>();
            foreach (var candidate in candidates)
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, transform, out var walkPoint))
                { noFloor++; continue; }
                if (!PostAllowed(walkPoint, box))
                { notAllowed++; continue; }
                _lastInteractBlocker = null;
                if (!CanInteractWithPointFrom(walkPoint,
                    InteractionPoint(storage, walkPoint + Vector3.up * ChestHeight),
                    storage, StorageReach, StorageVerticalReach, true))
                {
                    cannot++;
                    whyNot ??= _lastInteractBlocker ?? "out of reach";
                    continue;
                }
                var given = $"  place {At(walkPoint)}, " +
                    $"{Utils.DistanceXZ(walkPoint, box):0.0} m from the chest, " +
                    $"{box.y - walkPoint.y:0.0} m below it" +
                    (WasUnreached(walkPoint) ? ", already tried and failed" : string.Empty);
                // Only the first six usable places get the two route checks; the count and list
                // include the rest.
                if (canSee < 6)
                {
                    canSee++;
                    var naviWay = _ai == null
                        || CivilPathPlanner.HasRoute(here, walkPoint, _ai.m_pathAgentType);
                    var planWay = CivilPathPlanner.TryBuildPath(here, walkPoint,
                        transform, $"{PanelName} (inn.reach)", out var plan, false);
                    given += $": navmesh {(naviWay ? "yes" : "no")}, " +
                        $"planner {(planWay ? $"yes ({plan?.Count ?? 0} waypoints)" : "NO ROUTE")}";
                }
                showing.Add(given);
            }
            lines.Add($"Standing places round the chest: {candidates.Count} judged - " +
                $"{noFloor} no floor, {notAllowed} not allowed, " +
                $"{cannot} cannot reach the lid{(whyNot != null ? $" (first blocked by {whyNot})" : string.Empty)}, " +
                $"{showing.Count} usable:");
            // At most ten places are listed, though the header counts all of them.
            lines.AddRange(showing.Take(10));
            return lines;
        }

        private static List<Vector3> StoragePostCandidates(Vector3 centre,
            float radius)
        {
            // Twelve directions 30 degrees apart, with three rings each. With radius 2 the rings
            // are at 2, 1.2 and 0.7 m, 36 places in all.
            var standings = new List<Vector3>(36);
            for (var i = 0; i < 12; i++)
            {
                var angle = i * 30f * Mathf.Deg2Rad;
                var outward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                standings.Add(centre + outward * radius);
                // A chest crowded by furniture can leave no room at the full
                // radius, so nearer rings are offered too.
                standings.Add(centre + outward * (radius * 0.6f));
                standings.Add(centre + outward * (radius * 0.35f));
            }
            return standings;
        }

        internal static Vector3 SurfacePoint(Collider surface, Vector3 from)
        {
            // Only a convex mesh has its own.
            if (surface is MeshCollider { convex: false })
                return surface.bounds.ClosestPoint(from);
            return surface.ClosestPoint(from);
        }

        /// <summary>
        /// This gives the chest surface nearest a point. A point inside a convex collider returns
        /// itself, at distance zero.
        /// </summary>
        private static Vector3 InteractionPoint(GameObject target, Vector3 from)
        {
            var point = target.transform.position;
            var distance = Vector3.Distance(from, point);
            // Inactive children are fetched and then filtered, so only enabled solid colliders on
            // active objects count. If none is nearer than the pivot, the pivot is returned.
            foreach (var collider in target.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || collider.isTrigger || !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                    continue;
                var surface = SurfacePoint(collider, from);
                var surfaceDistance = Vector3.Distance(from, surface);
                if (surfaceDistance >= distance) continue;
                point = surface;
                distance = surfaceDistance;
            }
            return point;
        }

        private bool AllowCivilRun(bool requestedRun, Vector3 toward)
        {
            NoteWhereBound(toward);
            if (ThreatMovement || Follower.FollowerCopiesPlayerRun)
                return true;
            // A field worker runs only when its target is more than 12 m off.
            if (FieldWorkerRunning)
                return Utils.DistanceXZ(transform.position, toward) > FieldWorkerRunsFrom;
            // Where walking pace applies, a settler walks.
            var walking = WalkingPaceRules;
            // A requested run far enough off keeps a short jog window open
            // towards that point; anything else closes it.
            if (walking)
            {
                // A run asked for 15 m off opens no window. One asked for 25 m off opens 1.2 s of
                // it, and further requests within 2 m of that point keep renewing it until the
                // resident is within 8 m.
                var jogging = Time.time < _errandJogUntil &&
                    Utils.DistanceXZ(toward, _errandJogTo) < 2f;
                if (requestedRun && Utils.DistanceXZ(transform.position, toward) >
                    (jogging ? ErrandJogUntilWithin : ErrandJogFrom))
                {
                    _errandJogUntil = Time.time + ErrandJogLease;
                    _errandJogTo = toward;
                }
                else
                    _errandJogUntil = 0f;
            }
            // Under walking-pace rules this is false even for a requested run; the jog window is
            // kept only in the two fields.
            return requestedRun && !walking;
        }

        private void NoteWhereBound(Vector3 toward)
        {
            // A target less than 1 m from the last noted one reuses the earlier village test.
            if ((toward - _boundFor).sqrMagnitude < 1f) return;
            _boundFor = toward;
            _boundOut = !InsideTheVillage(toward);
        }

        /// <summary>
        /// True only while the target lies outside the village and is still more than 12 m off.
        /// </summary>
        private bool HeadingOutOfTheVillage =>
            _boundOut && Utils.DistanceXZ(transform.position, _boundFor) > 12f;

        internal static void ReportFollowedPlayerAttacked(Player player, Character attacker)
        {
            // Only the instance that owns the settler's network object acts, and only for
            // followers of this player that are not passive.
            if (player == null || attacker == null || attacker == player) return;
            var playerId = player.GetPlayerID();
            foreach (var settler in Instances)
            {
                if (settler == null || !settler.IsValidSettler || settler.IsRespawning ||
                    settler.CurrentRole != SettlerRole.Follower ||
                    settler.Follower.CurrentFollowerMode != FollowerMode.Following ||
                    settler.Follower.CurrentFollowerCombatMode == FollowerCombatMode.Passive ||
                    settler.Follower.FollowerTargetId != playerId || !settler._nview.IsOwner())
                    continue;
                settler._ai?.EngageAttacker(attacker);
            }
        }

        private bool CombatOwnsMovement =>
            _ai != null && _ai.HasHostileTarget();

        // ---------------------------------------------------------------------
        //  Intents
        // ---------------------------------------------------------------------

        // Whether the intent arbiter is used; on when the option is not bound.
        internal static bool IntentsEnabled =>
            InnConfig.UseIntents == null || InnConfig.UseIntents.Value;

        /// <summary>
        /// The last job proposal had a destination the movement driver was
        /// not heading for.
        /// </summary>
        internal bool HasUndrivenDestination => _undrivenDestination;

        private void EnterProducer(IntentKind kind, string source)
        {
            _producerKind = kind;
            _producerSource = source;
            _producerStatus = null;
        }

        /// <summary>
        /// Proposes a job's intent while a producer is active, noting whether
        /// the movement driver is actually heading for its destination.
        /// </summary>
        private void ProposeFromJobContext(in SettlerIntent intent)
        {
            // Proposals made outside an EnterProducer bracket are dropped, which is why each
            // producer call below is closed with EnterProducer(None).
            if (_producerKind == IntentKind.None) return;
            // Within 0.5 m of the driver's target counts as driven. Without a destination or an AI
            // body the flag keeps its previous value.
            if (intent.HasDestination && _ai != null)
            {
                var arriving = _ai.TryGetMoveTarget(out var heading)
                    && Utils.DistanceXZ(heading, intent.Destination) <= 0.5f;
                _undrivenDestination = !arriving;
            }
            _intents.Propose(intent);
        }

        private void NoteProducerStatus(string statusKey)
        {
            _producerStatus = statusKey;
            _intents.NoteStatus(_producerKind, statusKey, _producerSource);
        }

        private void LeaveCampLeisure()
        {
            if (!_campLeisure) return;
            _campLeisure = false;
            // Its rhythm belongs to camp; a field gang asking for camp again
            // must not inherit a sit that looked fifty seconds away.
            Leisure.Reset();
            // A sit begun while camp leisure owned the body is Leisure's too.
            Seats.StopWaitingSit();
        }

        // Whether this body is kept waiting in camp, and the status it shows
        // there: wounded, or waiting.
        private bool KeptInCamp(SettlerRole role, out string status)
        {
            status = null;
            if (role == SettlerRole.Follower || !Utangard.HomeIs(Home) ||
                !Utangard.GoesOut(role)) return false;
            status = Utangard.Wounded(_nview.GetZDO())
                ? "$inn_doing_wounded" : "$inn_doing_camp_waiting";
            return true;
        }

        private void RunIntentTick(SettlerRole effectiveRole, bool hasBed, bool requiresSleep)
        {
            // One tick is one decision: a job that does not propose this tick
            // forfeits its turn rather than keeping an old one open.
            _intents.BeginTick();
            var now = Time.time;
            bool? thoughtDriven = null;

            // What each producer proposes; the arbiter, not the order of the
            // calls below, decides what runs.
            ProposeCombatIntent();
            ProposeFireEscapeIntent();
            ProposeShelterIntent();
            var emergency = _intents.HasProposal(IntentKind.Survive)
                || _intents.HasProposal(IntentKind.Fight)
                || _intents.HasProposal(IntentKind.Shelter);
            // Against a threat the cook puts out its own fire, once as the
            // danger begins.
            if (emergency && !_dangerBegun && _current is Innangard.Jobs.CookJob)
                Innangard.Jobs.CookJob.ClearTheFire(this, "a call to arms");
            // This is remembered across ticks, so the fire is cleared on the first emergency tick,
            // and again only after a tick without danger.
            _dangerBegun = emergency;
            bool reportedIncident = false;
            if (!emergency)
            {
                EnterProducer(IntentKind.Work, "grave");
                // An incident report short-circuits grave recovery for this tick.
                reportedIncident = Presence.TryReportIncident() ||
                    Presence.TryRecoverGrave();
                // Closing the bracket makes any later proposal outside a producer count for
                // nothing.
                EnterProducer(IntentKind.None, null);
            }
            var rested = false;
            // A resident with a pose owed stays put for it, and the needs
            // routine below skips it.
            var posing = !reportedIncident && !emergency
                && Emotes.PauseWanted;
            if (posing) _intents.Propose(SettlerIntent.Stay(IntentKind.Rest,
                statusKey: null, source: "gesture"));
            var aboard = _helmShip != null;
            // Past reach of home the walk back can be longer than the need is
            // comfortable, so a body out on the road is not sent home for it.
            var atSite = RoadCrewOf != 0L || CaravanOf != ZDOID.None
                || DistanceTo(Home) > TooFarToWalkHome;
            // Prune the borrowed axe/pick set down to what the body still has.
            if (!atSite && RoadBorrowedTools != 0)
            {
                // Bit 1 is an axe and bit 2 a pickaxe. With 3 borrowed and only the axe left, have
                // is 1, so the set becomes 1.
                var have = (FindAxe() != null ? 1 : 0) |
                    (FindPickaxe() != null ? 2 : 0);
                if ((RoadBorrowedTools & ~have) != 0)
                    RoadBorrowedTools &= have;
            }
            if (!reportedIncident && !emergency && !aboard && !atSite && !posing)
            {
                EnterProducer(IntentKind.Rest, "needs");
                rested = Needs.RunNeedsRoutine(effectiveRole, hasBed,
                    requiresSleep);
                EnterProducer(IntentKind.None, null);
            }
            // Which branch the tick went to, for the road report below.
            string branch = null;
            if (!reportedIncident && !rested && !emergency && !posing)
            {
                if (requiresSleep && !hasBed && !atSite)
                {
                    branch = "no bed";
                    EnterProducer(IntentKind.Rest, "bed");
                    NoteProducerStatus("$inn_doing_need_bed");
                    _campLeisure = true;
                    Leisure.PassTheTime("$inn_doing_need_bed");
                    EnterProducer(IntentKind.None, null);
                }
                else
                {
                    EnterProducer(IntentKind.Work, RoleSource(effectiveRole));
                    // One work step runs per tick, in this order: gear, unloading, camp, then the
                    // job itself.
                    if (TryRestockGear())
                        branch = "gear";
                    else if (TryUnloadAfterMeal())
                        branch = "unload";
                    else if (KeptInCamp(effectiveRole, out var campStatus))
                    {
                        branch = "camp";
                        NoteProducerStatus(campStatus);
                        _campLeisure = true;
                        Leisure.PassTheTime(campStatus);
                    }
                    else
                    {
                        // Camp leisure is left before the job ticks, so a camp sit or rhythm does
                        // not follow into work.
                        LeaveCampLeisure();
                        _current.Tick(this);
                    }
                    EnterProducer(IntentKind.None, null);
                }
            }
            else branch = emergency ? "danger" : reportedIncident ? "grave"
                : posing ? "gesture" : "needs";

            // The attention budget's question: was there thinking this tick.
            // Danger and incidents are not; the needs routine is; otherwise
            // Leisure and Follower say whether they drove an errand.
            if (emergency || reportedIncident)
                thoughtDriven = false;
            else if (rested)
                thoughtDriven = true;
            else if (!posing)
                thoughtDriven = Leisure.DrivenSince(now)
                    || Follower.AtEaseSince(now);
            Hands.NoteThink(thoughtDriven);

            // Heartbeat for a party that is out and yet not working, throttled.
            if (branch != null && RoadCrewOf != 0L && Diagnostics.Enabled &&
                Time.time >= _nextRoadTickReport)
            {
                _nextRoadTickReport = Time.time + 10f;
                Diagnostics.Log($"Innangard[road]: {PanelName} is out with a party but the tick went to " +
                    $"'{branch}' — {DistanceTo(Home):0}m from home, night={EnvMan.IsNight()}, " +
                    $"hostile={_ai.HasHostileTarget()}, alert={SettlementAlertActive}");
            }

            // One last look at the threat picture before the arbiter rules.
            ProposeCombatIntent();
            // With no proposal at all the body idles.
            if (!_intents.HasAnyProposal) _intents.Propose(SettlerIntent.Stay(IntentKind.Idle,
                "$inn_doing_nothing_asked", "idle"));
            var decided = _intents.Resolve(ActiveIntentStillValid());
            // A held weapon the inventory no longer carries comes off the hands.
            if (_body != null && _inv != null)
            {
                var held = _body.GetCurrentWeapon();
                // Weapons with no drop prefab and the unarmed item are never checked. The log is
                // throttled to once per 10 s, but hands are emptied every time.
                if (held != null && held.m_dropPrefab != null &&
                    held.m_shared.m_name != "Unarmed" &&
                    !StillCarries(held))
                {
                    if (Time.time >= _nextGearComplaint)
                    {
                        _nextGearComplaint = Time.time + 10f;
                        Diagnostics.Log($"Innangard[gear]: {PanelName} was holding {held.m_shared.m_name}, " +
                            "which it no longer carries; emptied its hands");
                    }
                    _body.HideHandItems();
                }
            }
            // Somewhere to be, a fight, a flight or shelter overrides sleeping,
            // sitting and being attached.
            if (decided.HasDestination || decided.Kind == IntentKind.Fight ||
                decided.Kind == IntentKind.Survive || decided.Kind == IntentKind.Shelter)
            {
                // Sleep, sitting and attachment are released before ApplyIntent so the body is
                // free to move. StopSleep is called whatever the flag says; only the log depends
                // on it.
                if (Rest._sleeping)
                {
                    Diagnostics.Log($"Innangard[bed]: {PanelName} was still asleep with somewhere to be ({decided.Kind}); woke it");
                }
                Rest.StopSleep();
                if (Meals._mealSitting)
                {
                    Diagnostics.Log($"Innangard[bed]: {PanelName} was still seated with somewhere to be ({decided.Kind}); stood it up");
                    Seats.StopWaitingSit();
                }
                if (_body != null && _body.IsAttached())
                {
                    Diagnostics.Log($"Innangard[bed]: {PanelName} was still attached to something with somewhere to be ({decided.Kind}); released it");
                    _body.AttachStop();
                }
            }
            ApplyIntent(in decided);
            WatchForBeingStuck(in decided);
        }

        private void ResetForNewJob()
        {
            _body?.HideHandItems();
            _intents.Clear();
            _approachTarget = null;
            _facing = null;
            _undrivenDestination = false;
            _hasRetreatPoint = false;
            _hasFireEscapePoint = false;
            _sneakUntil = 0f;
            _ai?.ClearMove();
            _ai?.ClearHostileTarget();
            _ai?.SetNavigationOverride(false);
            // A sit begun under the old job does not follow the body into the
            // new one.
            Seats.StopWaitingSit();
            // Scan delays from the old job would otherwise carry over into the
            // new one.
            ForceDropScan();
            ForceChopScan();
            ForceForageScan();
            ForcePreyScan();
            // Zeroed timers make the next check of each one run at once.
            Presence.NextGraveCheck = 0f;
            Presence.GraveGiveUpUntil = 0f;
            // Storage give-ups and set-asides from the old job are forgotten.
            _gearStorageGiveUpUntil = 0f;
            _storageUnreachableUntil = 0f;
            _setAsideUntil.Clear();
            _setAsideStrikes.Clear();
            _storagePostFailures.Clear();
        }

        private void ProposeCombatIntent()
        {
            // With no hostile target, any flight ends here.
            if (_ai == null || !_ai.HasHostileTarget())
            {
                EndFlight(null);
                return;
            }
            var threat = _ai.CurrentHostileTarget;
            // An unarmed or wounded resident flees to a retreat point instead of fighting.
            if (FindWeapon() == null || WoundedRetreatActive)
            {
                var away = ResolveRetreatPoint(threat);
                BeginFlight(threat, away);
                _intents.Propose(SettlerIntent.Move(IntentKind.Survive, away,
                    1.5f, true, "$inn_status_fleeing", "retreat", 2f));
                return;
            }
            // Armed and not wounded: any flight ends and the settler fights.
            EndFlight(threat);
            _intents.Propose(SettlerIntent.Combat(IntentKind.Fight, threat,
                statusKey: "$inn_status_fighting", source: "combat"));
        }

        private void BeginFlight(Character threat, Vector3 retreat)
        {
            _fledFrom = threat;
            // This is refreshed on every fleeing tick, so the 60 s keep-clear time runs from the
            // last tick of the flight, not the first.
            _keepClearUntil = Time.time + KeepClearSeconds;
            // Only the start of a flight is logged; later ticks only move the threat and the
            // deadline.
            if (_fleeing) return;
            _fleeing = true;
            if (Diagnostics.Enabled && threat != null)
                Diagnostics.Log($"Innangard[flee]: {PanelName} ({CurrentRole}) runs from {threat.name} " +
                    $"at {Utils.DistanceXZ(transform.position, threat.transform.position):0.0}m " +
                    $"({(WoundedRetreatActive ? "wounded" : "unarmed")}) to a point " +
                    $"{DistanceTo(retreat):0}m off, {Utils.DistanceXZ(retreat, threat.transform.position):0}m from it " +
                    $"({(ActiveFollowTarget != null ? "its player" : Utils.DistanceXZ(retreat, Home) < 2f ? "home" : "away from it")})");
        }

        /// <summary>
        /// _fledFrom stays set after the flight ends, so TooNearFledThreat keeps work away from the
        /// creature until the keep-clear time runs out.
        /// </summary>
        private void EndFlight(Character stillHeld)
        {
            if (!_fleeing) return;
            _fleeing = false;
            if (!Diagnostics.Enabled) return;
            var threat = _fledFrom;
            var why = stillHeld != null ? "it has a weapon now and turns to fight"
                : threat == null ? "the creature is gone"
                : threat.IsDead() ? "the creature is dead"
                : $"it let the creature go at {Utils.DistanceXZ(transform.position, threat.transform.position):0.0}m";
            // The 20 m and 60 s in this message are written out by hand and match
            // TooNearFledThreat and BeginFlight; they must change together.
            Diagnostics.Log($"Innangard[flee]: {PanelName} stops running from {(threat != null ? threat.name : "?")} - " +
                $"{why}; " + $"{(threat != null && !threat.IsDead()
                    ? $"work within {20f:0}m of it is refused for {60f:0}s"
                    : "work resumes")}");
        }

        /// <summary>
        /// Whether a point lies within 20 m of a creature this resident fled
        /// from in the last minute, while that creature still lives.
        /// </summary>
        internal bool TooNearFledThreat(Vector3 point)
        {
            var threat = _fledFrom;
            if (threat == null || Time.time >= _keepClearUntil) return false;
            // A dead threat is forgotten at once rather than waiting out the keep-clear time.
            if (threat.IsDead()) { _fledFrom = null; return false; }
            return Utils.DistanceXZ(point, threat.transform.position) < KeepClearRadius;
        }
    }
}
