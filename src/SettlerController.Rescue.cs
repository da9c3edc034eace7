/*
 * Handles a settler's escapes and recoveries. It picks a retreat spot away from a threat, finds
 * walkable ground out of a fire, and shelters the settler during a settlement alert. Proposals go
 * into _intents, ActiveIntentStillValid decides whether the active intent lingers, and ApplyIntent
 * turns the chosen intent into status and movement. ApplyIntent drops the cached fire-escape and
 * retreat points whenever a non-Survive intent is applied, so those caches only last across
 * consecutive Survive intents. WatchForBeingStuck runs two clocks, one since the last progress
 * toward a goal and one since the settler last moved 1.5 m, and lifts the settler when either runs
 * out. The rest tells which ship a settler or player is aboard and places a settler on a deck as
 * crew.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Splatform.Common;
using GuiUtils;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Keeps the cached retreat point while a Survive intent is active and the threat is absent
        /// or at least 10.8 m from that point. Otherwise it picks a new spot: 3 m past the follow
        /// target along the flee direction, or 16 m from the settler if the threat is within 8 m of
        /// Home, or Home itself. It then pushes that spot clear of the threat and caches it.
        /// Example: no follow target and a threat 5 m from Home gives the settler's position plus
        /// 16 m along the flee direction.
        /// </summary>
        private Vector3 ResolveRetreatPoint(Character threat)
        {
            if (_hasRetreatPoint && _intents.Active.Kind == IntentKind.Survive &&
                (threat == null || Utils.DistanceXZ(_retreatPoint, threat.transform.position) >= 10.8f))
                return _retreatPoint;
            Vector3 home = Home;
            Vector3 away = threat != null
                ? base.transform.position - threat.transform.position
                : base.transform.forward;
            // Flattening keeps the flee direction horizontal, so a threat above or below cannot
            // tilt the point into the ground or the air.
            away.y = 0f;
            // A squared length of 0.01 is a length of 0.1 m. When the threat stands almost on the
            // settler the difference is too short to normalise reliably, so the settler's facing
            // is used instead.
            Vector3 direction = away.sqrMagnitude > 0.01f ? away.normalized : base.transform.forward;
            Player followTarget = ActiveFollowTarget;
            Vector3 preferred = followTarget != null
                ? followTarget.transform.position + direction * 3f
                : threat != null && Utils.DistanceXZ(home, threat.transform.position) < 8f
                    ? base.transform.position + direction * 16f
                    : home;
            _retreatPoint = PushClearOfThreat(threat, preferred, direction);
            _hasRetreatPoint = true;
            return _retreatPoint;
        }

        /// <summary>
        /// Leaves the candidate alone when it is already RetreatStandoff or more from the threat on
        /// the ground plane. Otherwise it moves the candidate outward along the line from the
        /// threat by the shortfall, so it ends exactly at the standoff distance. Example: with a
        /// standoff of 12 and the candidate 4 m off, it moves 8 m outward. The candidate's height
        /// is kept.
        /// </summary>
        private Vector3 PushClearOfThreat(Character threat, Vector3 candidate, Vector3 away)
        {
            if (threat == null)
                return candidate;
            Vector3 threatPosition = threat.transform.position;
            float current = Utils.DistanceXZ(candidate, threatPosition);
            if (current >= RetreatStandoff)
                return candidate;
            Vector3 outward = candidate - threatPosition;
            outward.y = 0f;
            // If the candidate sits on the threat, the line from the threat has no direction, so
            // the caller's flee direction is used.
            Vector3 direction = outward.sqrMagnitude > 0.01f ? outward.normalized : away;
            return candidate + direction * (RetreatStandoff - current);
        }

        /// <summary>
        /// Proposes a Survive move only while the settler has a body and its own position is
        /// burning. Any other case forgets the escape point, so the next fire starts a fresh
        /// search.
        /// </summary>
        private void ProposeFireEscapeIntent()
        {
            if (_body == null || !CivilPathPlanner.IsBurning(base.transform.position))
            {
                _hasFireEscapePoint = false;
                return;
            }
            // A cached escape point is reused until the settler comes within 0.75 m of it. If it
            // is still burning there, it searches again from where it now stands.
            if (!_hasFireEscapePoint || DistanceTo(_fireEscapePoint) < 0.75f)
            {
                // When no escape point is found, nothing is proposed this tick and the cache flag
                // stays as it was.
                if (!TryFindFireEscapePoint(out _fireEscapePoint))
                    return;
                _hasFireEscapePoint = true;
            }
            SettlerIntent intent = SettlerIntent.Move(
                IntentKind.Survive, _fireEscapePoint, 0.5f, true,
                "$inn_status_burning", "fire", 1.5f);
            _intents.Propose(intent);
        }

        /// <summary>
        /// Searches rings outward from the settler: 2.5 m, 4.75 m, 7 m and so on, in 2.25 m steps
        /// up to FireEscapeSearchRadius. Each ring has 12 bearings. The first bearing that projects
        /// onto walkable ground and is not underwater wins, so the nearest ring is preferred. On
        /// failure the out value is the start position and the result is false.
        /// </summary>
        private bool TryFindFireEscapePoint(out Vector3 point)
        {
            Vector3 start = base.transform.position;
            for (float distance = 2.5f;
                 distance <= FireEscapeSearchRadius;
                 distance += 2.25f)
            {
                for (int bearing = 0; bearing < 12; bearing++)
                {
                    // PI/6 is 30 degrees, so the bearings cover a full circle starting along +x;
                    // bearing 3 is +z.
                    float angle = bearing * (Mathf.PI / 6f);
                    Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                    if (!CivilPathPlanner.TryProjectWalkPoint(
                            start + offset, base.transform, out Vector3 candidate, true) ||
                        WorkArea.Submerged(candidate))
                    {
                        continue;
                    }
                    point = candidate;
                    Diagnostics.Log(
                        $"Innangard[fire]: {PanelName} is burning; stepping " +
                        $"{distance:0.0}m clear");
                    return true;
                }
            }
            point = start;
            return false;
        }

        /// <summary>
        /// Shelters only during a settlement alert. It does nothing when the settler may join the
        /// defence, already has a hostile target, is at a helm, or is following a player.
        /// </summary>
        private void ProposeShelterIntent()
        {
            if (!SettlementAlertActive ||
                MayJoinDefence ||
                (_ai != null && _ai.HasHostileTarget()) ||
                _helmShip != null)
                return;
            if (ActiveFollowTarget != null)
                return;
            // The status text differs depending on SettlementAlertOnlyCalled; both paths use the
            // same shelter kind and source.
            string status = SettlementAlertOnlyCalled ? "$inn_status_sheltering_alert" : "$inn_status_sheltering";
            // A hold point from the threat map is used with a 1.5 m stop distance. Without one the
            // settler runs to Home with a looser 3 m stop distance.
            if (SettlementThreatMap.TryFindHoldPoint(this, out Vector3 point))
            {
                SettlerIntent intent = SettlerIntent.Move(
                    IntentKind.Shelter, point, 1.5f, true, status, "shelter",
                    3f);
                _intents.Propose(intent);
                return;
            }
            SettlerIntent home = SettlerIntent.Move(
                IntentKind.Shelter, Home, 3f, true, status, "shelter",
                3f);
            _intents.Propose(home);
        }

        /// <summary>
        /// An intent still being proposed this round stays valid. One no longer proposed lingers
        /// only until it is older than AbandonedIntentSeconds. Until then it needs a live target
        /// that is still the AI's hostile target, or a destination farther than its stop distance.
        /// That distance is never less than 0.6 m, so a 0.5 stop distance is treated as 0.6.
        /// </summary>
        private bool ActiveIntentStillValid()
        {
            SettlerIntent active = _intents.Active;
            if (active.IsNone)
                return false;
            if (_intents.HasProposal(active.Kind))
                return true;
            if (_intents.ActiveAge > AbandonedIntentSeconds)
                return false;
            if (active.Target != null)
                return !active.Target.IsDead() && _ai != null && _ai.CurrentHostileTarget == active.Target;
            return active.HasDestination && DistanceTo(active.Destination) > Mathf.Max(active.StopDistance, 0.6f);
        }

        /// <summary>
        /// The branch order matters. Fight only updates the status and leaves movement alone.
        /// Shelter and Survive drive movement themselves. Every other kind first drops any hostile
        /// target, then moves or stops.
        /// </summary>
        private void ApplyIntent(in SettlerIntent intent)
        {
            _undrivenDestination = false;
            if (intent.Kind != IntentKind.Survive)
                _hasFireEscapePoint = false;
            if (intent.Kind != IntentKind.Survive)
                _hasRetreatPoint = false;
            // The navigation override is on for Survive and Shelter and switched off for every
            // other kind, including Fight.
            _ai?.SetNavigationOverride(intent.Kind is IntentKind.Survive or IntentKind.Shelter);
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
                    // The 0.5 m slack above the stop distance counts a settler as sheltered when
                    // it has almost arrived. Only a settler that is not yet sheltered is stood up
                    // and has its facing cleared. MoveTo is still issued either way, so the
                    // settler keeps its place.
                    bool sheltered = DistanceTo(intent.Destination) <= intent.StopDistance + 0.5f;
                    if (!sheltered)
                    {
                        _facing = null;
                        StandUpToMove();
                    }
                    _ai?.MoveTo(intent.Destination, intent.StopDistance, intent.Run);
                    Battle.Sheltering(sheltered);
                }
                return;
            }
            if (intent.Kind == IntentKind.Survive)
            {
                SetStatusInternal(intent.StatusKey);
                if (intent.HasDestination)
                {
                    // Survive always stands the settler up and clears its facing before moving,
                    // even when it is already close, because escaping comes first.
                    _facing = null;
                    StandUpToMove();
                    _ai?.MoveTo(intent.Destination, intent.StopDistance, intent.Run);
                }
                return;
            }
            // Any kind other than Fight, Shelter or Survive drops a lingering hostile target,
            // including an empty intent.
            if (_ai != null && _ai.HasHostileTarget())
                _ai.ClearHostileTarget();
            if (intent.IsNone)
                return;
            if (intent.HasDestination)
            {
                _facing = null;
                StandUpToMove();
                _ai?.MoveTo(intent.Destination, intent.StopDistance, intent.Run);
            }
            else
            {
                // A lower-priority proposal retires an approach as well as stopping
                // it; the next one must walk its own path, not resume the old one.
                _approachTarget = null;
                _ai?.ClearMove();
            }
            // An empty status key leaves the current status in place rather than blanking it.
            if (!string.IsNullOrEmpty(intent.StatusKey))
                SetStatusInternal(intent.StatusKey);
        }

        /// <summary>
        /// Maps every SettlerRole value to its lower-case enum name. These names serve as intent
        /// source tags.
        /// </summary>
        private static Dictionary<SettlerRole, string> BuildRoleSources()
        {
            Dictionary<SettlerRole, string> sources = new();
            foreach (SettlerRole role in (SettlerRole[])Enum.GetValues(typeof(SettlerRole)))
                sources[role] = role.ToString().ToLowerInvariant();
            return sources;
        }

        /// <summary>
        /// A role missing from the map falls back to the generic "work" source.
        /// </summary>
        private static string RoleSource(SettlerRole role) =>
            RoleSources.TryGetValue(role, out string source) ? source : "work";

        /// <summary>
        /// Logs a combat-time approach at most once every 10 s. The same target is not logged twice
        /// in a row, however much time passes.
        /// </summary>
        private void NoteCombatApproach(GameObject target)
        {
            if (target == _lastCombatApproach || Time.time < _nextCombatApproachReport) return;
            _lastCombatApproach = target;
            _nextCombatApproachReport = Time.time + 10f;
            Diagnostics.Log(
                $"Innangard[move]: {PanelName} approached " +
                $"{MaterialFilters.PrefabName(target)} while combat owned movement " +
                "(GoTo would have refused)");
        }
        // One consistent idle stance: stay on the spot.
        internal void Hold()
        {
            // Clearing _errandRefused lets the next errand be tried afresh. When intents are on
            // and a job producer is active, holding becomes a Stay proposal through the job
            // context rather than a direct stop, so it competes with other proposals.
            _errandRefused = false;
            if (IntentsEnabled && _producerKind != IntentKind.Idle)
            {
                _approachTarget = null;
                SettlerIntent intent = SettlerIntent.Stay(
                    _producerKind, _producerStatus, _producerSource,
                    0f);
                ProposeFromJobContext(in intent);
                return;
            }
            // While combat owns movement, holding must not cancel the combat AI's path.
            if (CombatOwnsMovement)
                return;
            _approachTarget = null;
            _ai.ClearMove();
        }

        // If idle and the Frithstone is far, head back to it.
        internal void ReturnHomeIfIdle()
        {
            // The checks run in order. First, a settler too far to walk is carried home, unless it
            // is at a helm, aboard a ship, in a road crew or following someone. Second, a route
            // remembered as failed keeps the settler holding. Third, a settler farther than
            // AtTheFrithstone walks home. A settler already there just holds.
            Rest.UseRestMovement();
            // The carry-home check is skipped during the 15 s failed-route window, so a blocked
            // settler waits instead of being carried at once.
            if (Time.time >= _homeUnreachableUntil &&
                DistanceTo(Home) > TooFarToWalkHome &&
                _helmShip == null &&
                ShipAboard() == null &&
                RoadCrewOf == 0L &&
                ActiveFollowTarget == null)
            {
                Diagnostics.Log(
                    $"Innangard[ai]: {PanelName} was {DistanceTo(Home):0}m from its " +
                    "Frithstone with nothing to do and no way to walk it; carried home");
                _ai?.ClearMove();
                Rest.StopSleep();
                Seats.StopWaitingSit();
                // The 0.35 m lift sets the settler down just above the ground at Home rather than
                // inside it.
                Follower.PlaceFollowerAt(Home + Vector3.up * 0.35f);
                Hold();
                return;
            }
            if (Time.time < _homeUnreachableUntil)
            {
                // A failed route is remembered for 15s. Without this return the
                // loop could reject it, reset its patience, and apply it again.
                Hold();
                return;
            }
            if (DistanceTo(Home) > AtTheFrithstone)
            {
                // Walks, not runs, with a 2 m stop distance. PathBlocked is read right after this
                // call, so a route that fails to plan is caught on the same tick.
                GoTo(
                    Home,
                    2f,
                    false,
                    SettlerWork.TargetKind.WorkTarget);
                if (_ai != null && _ai.PathBlocked)
                {
                    _homeUnreachableUntil = Time.time + 15f;
                    Hold();
                    Diagnostics.Navigation(
                        $"Innangard[ai]: {PanelName} cannot reach the " +
                        "Frithstone; waiting in place");
                }
            }
            else
            {
                Hold();
            }
        }

        /// <summary>
        /// Records every call as a rescue. A second rescue within RescuedAgainWithin goes straight
        /// to the target point instead of searching nearby. Otherwise it tries steps of 5, 10, 25
        /// and 50 m toward the target, each capped at the full distance. Each step is tried at six
        /// angles. The first point that is walkable, dry and still routes to the target wins;
        /// failing all, the settler goes to the projected target itself.
        /// </summary>
        private Vector3 NearestWayOut(Vector3 towards)
        {
            bool again = Time.time - _rescuedAt <= RescuedAgainWithin;
            _rescuedAt = Time.time;
            if (again)
            {
                Diagnostics.Log(
                    $"Innangard[rescue]: {PanelName} is stuck again within " +
                    "120s of the last lift; taking it all the way back " +
                    "rather than setting it down beside the same trouble");
                return CivilPathPlanner.TryProjectWalkPoint(towards, base.transform, out Vector3 projected, false)
                    ? projected
                    : towards;
            }
            float[] reaches = { 5f, 10f, 25f, 50f };
            Vector3 start = base.transform.position;
            Vector3 toward = towards - start;
            toward.y = 0f;
            Vector3 direction = toward.sqrMagnitude > 0.01f ? toward.normalized : base.transform.forward;
            float whole = Utils.DistanceXZ(start, towards);
            foreach (float reach in reaches)
            {
                // Capping by the full distance means that with 18 m to go, the steps are 5, 10, 18
                // and 18. When the target is under 5 m away, every step probes the same ring.
                float step = Mathf.Min(reach, whole);
                for (int turn = 0; turn < 6; turn++)
                {
                    // Integer division pairs the turns: 0, -30, +30, -60, +60 and -90 degrees.
                    // This tries straight ahead first, then widens alternately to each side.
                    float angle = (turn + 1) / 2 * 30f * (turn % 2 == 0 ? 1f : -1f);
                    Vector3 probe = start + Quaternion.Euler(0f, angle, 0f) * direction * step;
                    if (CivilPathPlanner.TryProjectWalkPoint(probe, base.transform, out Vector3 candidate, false) &&
                        !WorkArea.Submerged(candidate) &&
                        CivilPathPlanner.HasRoute(candidate, towards, _ai.m_pathAgentType))
                    {
                        Diagnostics.Log(
                            $"Innangard[rescue]: lifted {PanelName} {step:0}m rather than all the way back");
                        return candidate;
                    }
                }
            }
            return CivilPathPlanner.TryProjectWalkPoint(towards, base.transform, out Vector3 fallback, false)
                ? fallback
                : towards;
        }

        private void WatchForBeingStuck(in SettlerIntent intent)
        {
            // Only the owning client, with a live body, measures progress. The other clients leave
            // the trackers untouched.
            if (!Valid || !_nview.IsOwner() || _body == null)
                return;
            // A settler at a helm, attached, sitting, asleep, at a meal or waiting seated without
            // a destination is not watched. Every tracker is reset, so time spent like this never
            // counts toward a rescue.
            if (_helmShip != null ||
                _body.IsAttached() ||
                _body.IsSitting() ||
                Rest._sleeping ||
                Meals._mealSitting ||
                (Seats._waitingSitting && !intent.HasDestination))
            {
                // This is logged at most every 30 s, and only when such a settler still has a
                // destination and is actually moving.
                if (intent.HasDestination && _body != null &&
                    _body.GetMoveDir().sqrMagnitude > 0.01f &&
                    Time.time >= _nextStuckExcuseReport)
                {
                    _nextStuckExcuseReport = Time.time + 30f;
                    Diagnostics.Log(
                        $"Innangard[rescue]: {PanelName} is walking and not watched for being stuck - " +
                        $"helm={_helmShip != null} attached={_body.IsAttached()} sitting={_body.IsSitting()} " +
                        $"asleep={Rest._sleeping} mealSitting={Meals._mealSitting} " +
                        $"waitingSitting={Seats._waitingSitting}");
                }
                _stuckTravelGoal = null;
                _stuckMeasuredGoal = null;
                _stuckFrom = base.transform.position;
                _stuckBest = float.MaxValue;
                _stuckSince = Time.time;
                _stillFrom = base.transform.position;
                _stillSince = Time.time;
                return;
            }
            // Without the config entry, patience defaults to 60 s. A value of zero or less turns
            // rescues off further down.
            float patience = InnConfig.StuckRescueSeconds != null ? InnConfig.StuckRescueSeconds.Value : 60f;
            // Caravan members are never watched; all trackers reset just as for the excused
            // states.
            if (CaravanOf != ZDOID.None)
            {
                _stuckTravelGoal = null;
                _stuckMeasuredGoal = null;
                _stuckFrom = base.transform.position;
                _stuckBest = float.MaxValue;
                _stuckSince = Time.time;
                _stillFrom = base.transform.position;
                _stillSince = Time.time;
                return;
            }
            // Each destination is remembered for StuckTravelGrace, so a brief gap with no
            // destination still measures progress toward it.
            if (intent.HasDestination)
            {
                _stuckTravelGoal = intent.Destination;
                _stuckTravelUntil = Time.time + StuckTravelGrace;
            }
            bool recentTravel = _stuckTravelGoal.HasValue && Time.time <= _stuckTravelUntil;
            // The anchor is the player being followed, else the road-crew leader, else Home.
            Player leader = ActiveFollowTarget ?? Innangard.Trade.RoadCrew.LeaderOf(this);
            Vector3 anchor = leader != null ? leader.transform.position : Home;
            float fromAnchor = Utils.DistanceXZ(base.transform.position, anchor);
            Character foe = intent.Kind == IntentKind.Fight && _ai != null ? _ai.HostileTarget : null;
            float workRadius = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            // Marooned means farther from the anchor than both the core radius and the work
            // radius, not fighting, and outside any work area. Such a settler is watched even with
            // nothing to do.
            bool marooned = fromAnchor > Mathf.Max(SettlementCoreRadius, workRadius) &&
                            foe == null &&
                            !IsInWorkArea(base.transform.position);
            bool walledIn = Time.time < _homeUnreachableUntil;
            // An idle settler that is near home and not rooted, marooned or walled in is not
            // watched. The reset below keeps its clocks from building up.
            bool watched = intent.HasDestination || recentTravel ||
                           intent.Kind == IntentKind.Fight || intent.Kind == IntentKind.Survive ||
                           marooned || walledIn || RootedTooLong;
            if (patience <= 0f || !watched)
            {
                _stuckTravelGoal = null;
                _stuckMeasuredGoal = null;
                if (NavigationDiagnostics.Permit("rescue-idle:" + GetInstanceID(), 10f))
                {
                    NavigationDiagnostics.Event(
                        "rescue-reset",
                        $"npc={NavigationDiagnostics.Q(PanelName)} npcId={GetInstanceID()} " +
                        $"pos={NavigationDiagnostics.V(base.transform.position)} " +
                        $"reason={(patience <= 0f ? "disabled" : "no-destination")} intent={intent.Kind} " +
                        $"rooted={RootedTooLong} marooned={marooned} walledIn={walledIn}");
                }
                _stuckFrom = base.transform.position;
                _stuckBest = float.MaxValue;
                _stuckSince = Time.time;
                _stillFrom = base.transform.position;
                _stillSince = Time.time;
                return;
            }
            // Goal priority: the current destination, then the recent travel goal, then the
            // intent's target unless marooned, then the foe, then the anchor.
            Vector3 goal = intent.HasDestination
                ? intent.Destination
                : recentTravel
                    ? _stuckTravelGoal.Value
                    : intent.Target != null && !marooned
                        ? intent.Target.transform.position
                        : foe != null
                            ? foe.transform.position
                            : anchor;
            // A goal that moves more than 3 m restarts the progress measure, so chasing a moving
            // target is judged afresh rather than against a stale best distance.
            if (!_stuckMeasuredGoal.HasValue || Vector3.Distance(_stuckMeasuredGoal.Value, goal) > 3f)
            {
                _stuckMeasuredGoal = goal;
                _stuckBest = float.MaxValue;
                _stuckFrom = base.transform.position;
                _stuckSince = Time.time;
            }
            float closing = Utils.DistanceXZ(base.transform.position, goal);
            if (NavigationDiagnostics.Permit("rescue-watch:" + GetInstanceID(), 5f))
            {
                NavigationDiagnostics.Event(
                    "rescue-watch",
                    $"npc={NavigationDiagnostics.Q(PanelName)} npcId={GetInstanceID()} " +
                    $"pos={NavigationDiagnostics.V(base.transform.position)} " +
                    $"goal={NavigationDiagnostics.V(goal)} intent={intent.Kind} " +
                    $"hasDestination={intent.HasDestination} recentTravel={recentTravel} " +
                    $"closing={NavigationDiagnostics.F(closing)} " +
                    $"dy={NavigationDiagnostics.F(goal.y - base.transform.position.y)} " +
                    $"best={NavigationDiagnostics.F(_stuckBest)} " +
                    $"noProgressSeconds={NavigationDiagnostics.F(Time.time - _stuckSince)} " +
                    $"stationarySeconds={NavigationDiagnostics.F(Time.time - _stillSince)} " +
                    $"patience={NavigationDiagnostics.F(patience)} rooted={RootedTooLong} " +
                    $"marooned={marooned} walledIn={walledIn}");
            }
            // Arrival needs both 3 m on the ground plane and at most 1.9 m of height difference.
            // Standing under or over the goal on another floor does not count.
            bool arrived = closing <= 3f && Mathf.Abs(goal.y - base.transform.position.y) <= 1.9f;
            // A fighter within 30 m of its foe counts as arrived, since circling in combat is not
            // being stuck.
            if (foe != null && closing <= 30f)
                arrived = true;
            if (Watch.OnWatchPost && Utils.DistanceXZ(base.transform.position, Watch.WatchPostSpot) <= 3f)
                arrived = true;
            // Arrival restarts both clocks and records the current distance as the best so far.
            if (arrived)
            {
                _stuckFrom = _stillFrom = base.transform.position;
                _stillSince = _stuckSince = Time.time;
                _stuckBest = closing;
                return;
            }
            // The stillness clock restarts only after 1.5 m of movement, so shuffling in place
            // still counts as standing still.
            if (Utils.DistanceXZ(base.transform.position, _stillFrom) > 1.5f)
            {
                _stillFrom = base.transform.position;
                _stillSince = Time.time;
            }
            // Being shut in counts only for settlers that may not swim. It triggers a rescue no
            // matter how much patience remains.
            bool shutIn = !MaySwim && CivilPathPlanner.EnclosedFor(base.transform) >= EnclosedRescueSeconds;
            bool wedged = Time.time - _stillSince >= patience || shutIn;
            // While the AI reports movement along a route, the shared helper may grant grace. Both
            // clocks then restart from here, but never for a shut-in settler.
            if (!shutIn &&
                ShouldDeferStuckRescueForRoute(
                    _ai != null && (_ai.RouteMovingAlong || _ai.RouteHeadwayLately),
                    wedged || Time.time - _stuckSince >= patience))
            {
                _stuckMeasuredGoal = goal;
                _stuckBest = closing;
                _stillFrom = _stuckFrom = base.transform.position;
                _stuckSince = _stillSince = Time.time;
                if (NavigationDiagnostics.Permit("rescue-route-grace:" + GetInstanceID(), 10f))
                {
                    NavigationDiagnostics.Event(
                        "rescue-route-grace",
                        $"npc={NavigationDiagnostics.Q(PanelName)} npcId={GetInstanceID()} " +
                        $"goal={NavigationDiagnostics.V(goal)} closing={NavigationDiagnostics.F(closing)}");
                }
                return;
            }
            // Progress needs the distance to beat the best so far by more than 2 m. Example: a
            // best of 20 m needs a reading under 18 m.
            if (!wedged && closing < _stuckBest - 2f)
            {
                _stuckBest = closing;
                _stuckFrom = base.transform.position;
                _stuckSince = Time.time;
                return;
            }
            // Without wedging, a rescue waits until a full patience period has passed with no 2 m
            // gain.
            if (!wedged && Time.time - _stuckSince < patience)
                return;
            Vector3 stuckAt = base.transform.position;
            if (NavigationDiagnostics.Enabled)
            {
                NavigationDiagnostics.Event(
                    "rescue-trigger",
                    $"npc={NavigationDiagnostics.Q(PanelName)} npcId={GetInstanceID()} " +
                    $"pos={NavigationDiagnostics.V(stuckAt)} goal={NavigationDiagnostics.V(goal)} " +
                    $"intent={intent.Kind} wedged={wedged} closing={NavigationDiagnostics.F(closing)} " +
                    $"noProgressSeconds={NavigationDiagnostics.F(Time.time - _stuckSince)} " +
                    $"stationarySeconds={NavigationDiagnostics.F(Time.time - _stillSince)}");
            }
            // Drift is how far the settler wandered since its last progress. The midpoint of that
            // stretch marks where the trouble was.
            float drift = Utils.DistanceXZ(_stuckFrom, stuckAt);
            Vector3 midpoint = (_stuckFrom + stuckAt) * 0.5f;
            // All trackers reset before the settler is moved, so the new spot starts with fresh
            // clocks.
            _stuckTravelGoal = null;
            _stuckMeasuredGoal = null;
            _stuckFrom = stuckAt;
            _stuckBest = float.MaxValue;
            _stuckSince = Time.time;
            _stillFrom = stuckAt;
            _stillSince = Time.time;
            string why = shutIn
                ? $" is shut in - every route search from where it stands has ended within a few square metres for {CivilPathPlanner.EnclosedFor(base.transform):0}s"
                : wedged
                    ? $" never left the spot it was standing on for {patience:0}s"
                    : $" got no closer to where it was going for {patience:0}s";
            Diagnostics.Log("Innangard[rescue]: " + PanelName + why + $" (drifted {drift:0.0}m); carried it back");
            // The enclosure record is cleared so the move does not carry the old shut-in time with
            // it.
            CivilPathPlanner.ForgetEnclosure(base.transform);
            // Only settlers with no leader, within 200 m of Home and outside the settlement at
            // both ends of the drift, record a hazard. The radius is half the drift plus 5 m; a 10
            // m drift gives 10 m.
            if (leader == null &&
                Utils.DistanceXZ(stuckAt, Home) <= 200f &&
                !InSettlementArea(stuckAt) &&
                !InSettlementArea(midpoint))
            {
                SettlementHazards.Remember(Home, OwnerId, midpoint, drift * 0.5f + 5f);
            }
            _ai?.ClearMove();
            _ai?.ClearHostileTarget();
            Rest.StopSleep();
            Seats.StopWaitingSit();
            // A settler with a leader is placed near that player. Otherwise it goes to a way out
            // toward its anchor, lifted 0.35 m off the ground.
            if (leader != null)
                Follower.TeleportFollowerNear(leader);
            else
                Follower.PlaceFollowerAt(NearestWayOut(anchor) + Vector3.up * 0.35f);
            SayMoment("rescued");
        }

        /// <summary>
        /// Returns the first afloat ship the settler counts as aboard, or null. The order follows
        /// Ship.Instances.
        /// </summary>
        internal Ship ShipAboard()
        {
            foreach (Ship ship in AfloatNow())
            {
                if (IsAboard(ship)) return ship;
            }
            return null;
        }

        /// <summary>
        /// Trusts the game's own standing-on-ship check first. Only then does it scan every afloat
        /// ship for a player inside its boat volume.
        /// </summary>
        internal static Ship ShipCarrying(Player player)
        {
            if (player == null) return null;
            Ship standing = player.GetStandingOnShip();
            if (standing != null) return standing;
            foreach (Ship ship in AfloatNow())
            {
                if (ship.IsPlayerInBoat(player)) return ship;
            }
            return null;
        }

        /// <summary>
        /// Ship.Instances holds updaters. The type test picks out ships, and Unity's null check
        /// skips any that were destroyed.
        /// </summary>
        private static IEnumerable<Ship> AfloatNow()
        {
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                if (updater is Ship ship && ship != null) yield return ship;
            }
        }

        /// <summary>
        /// Standing on the deck counts. So does being inside the hull box with no margin, which
        /// catches a settler sitting or clipped into the ship.
        /// </summary>
        internal bool IsAboard(Ship ship)
        {
            if (ship == null) return false;
            if (_body != null && _body.GetStandingOnShip() == ship)
                return true;
            return InsideHull(ship, transform.position, 0f);
        }

        /// <summary>
        /// Converts the position into the float collider's space around its centre. The horizontal
        /// checks shrink the box by the margin, while the vertical check extends it by BelowTheHull
        /// below and AboveTheHull above. Example: a 4 m wide box with no margin accepts |x| up to
        /// 2. A ship without a float collider never contains anyone.
        /// </summary>
        private static bool InsideHull(Ship ship, Vector3 position, float margin)
        {
            BoxCollider collider = ship.m_floatCollider;
            if (collider == null) return false;
            Vector3 local = collider.transform.InverseTransformPoint(position) - collider.center;
            Vector3 half = collider.size * 0.5f;
            return Mathf.Abs(local.x) <= half.x - margin &&
                   Mathf.Abs(local.z) <= half.z - margin &&
                   local.y > -half.y - BelowTheHull && local.y < half.y + AboveTheHull;
        }

        /// <summary>
        /// Runs only on the owning client. It stops the settler, then writes the ship-space point
        /// as a world position to the transform, the network object and the rigidbody so they
        /// agree. Velocity is zeroed only when the body is not kinematic. Storing the ship and
        /// local point marks the settler as deck crew, and the hull collisions are refreshed last.
        /// </summary>
        internal void BoardCrew(Ship ship, Vector3 local)
        {
            if (!Valid || !_nview.IsOwner() || ship == null) return;
            Hold();
            StandUpToMove();
            _ai?.ClearMove();
            Vector3 world = ship.transform.TransformPoint(local);
            transform.position = world;
            _nview.GetZDO().SetPosition(world);
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = world;
                if (!_body.m_body.isKinematic)
                    _body.m_body.linearVelocity = Vector3.zero;
            }
            _deckShip = ship;
            _deckLocal = local;
            _deckCrew = true;
            MaintainHullCollisions();
            Diagnostics.Log($"Innangard[sea]: {PanelName} went aboard {ship.gameObject.name} as a deckhand");
        }

        /// <summary>
        /// True only for deck crew on this very ship; a helmsman on it is not counted.
        /// </summary>
        internal bool OnCrewDeck(Ship ship) => _deckCrew && _deckShip == ship;

        /// <summary>
        /// Leaves the helm and then the deck. Each step runs only if that post is held, so it is
        /// harmless to call for a settler holding neither.
        /// </summary>
        internal void LeaveCrewPost(string why)
        {
            if (_helmShip != null) StopHelm(why);
            if (_deckCrew) LeaveDeck(why);
        }
    }
}
