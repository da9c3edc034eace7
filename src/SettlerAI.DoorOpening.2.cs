/*
 * Lets a settler open doors on its way, remember the ones it opened, and shut them again once it
 * has crossed or walked off; during a settlement alert it also shuts doors left standing open
 * nearby. TryOpenDoor records each door it opens in _openedDoors with the side the settler started
 * on, and MaintainOpenedDoors compares that side with the current one to decide when to close. The
 * _nextDoorTry cooldown is shared by opening and stray-closing, and _lastClosed/_lastClosedAt link
 * a close to a quick reopen. The rest emits rate-limited navigation diagnostics, probes door lanes
 * from the console, and turns ladders and step-ladder pieces into one-way travel legs.
 */
using System.Diagnostics;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Returns true when the settler may keep heading through the door: it is already open, it
        /// is on cooldown, or the interact was accepted. Returns false when the door should not be
        /// used.
        /// </summary>
        private bool TryOpenDoor(Door door)
        {
            if (!LiveDoor(door))
            {
                TraceNavigation("door-open-refused", "reason=invalid-door " + NavigationDiagnostics.DoorInfo(door), 2f);

                return false;
            }

            // The hostile check runs before the already-open check. An open door therefore still
            // reports false while an enemy stands within the radius.
            if (HostileNearDoor(door, ActiveHostileDoorRadius))
            {
                TraceNavigation("door-open-refused", "reason=hostile-nearby radius=" + NavigationDiagnostics.F(ActiveHostileDoorRadius) + " " + NavigationDiagnostics.DoorInfo(door), 2f);

                return false;
            }

            // Never press "E" on a door that is already open: that toggles it CLOSED again.
            if (!DoorIsShut(door))
            {
                return true;
            }

            if (!door.CanInteract())
            {
                TraceNavigation("door-open-refused", "reason=cannot-interact " + NavigationDiagnostics.DoorInfo(door), 2f);

                return false;
            }

            // During the cooldown nothing is sent but true is returned. The caller keeps waiting
            // at the door instead of treating it as blocked.
            if (Time.time < _nextDoorTry)
            {
                TraceNavigation("door-open-wait", "cooldown=" + NavigationDiagnostics.F(_nextDoorTry - Time.time) + " " + NavigationDiagnostics.DoorInfo(door), 2f);

                return true;
            }

            // m_character is a `Character`. The actual creature is usually a
            // `Humanoid`, but core doors require that runtime shape.
            var hand = m_character as Humanoid;
            if (hand == null)
            {
                TraceNavigation("door-open-refused", "reason=not-humanoid " + NavigationDiagnostics.DoorInfo(door), 2f);

                return false;
            }

            // The cooldown is set before Interact, so a refused interact also waits 0.35 s before
            // the next try.
            _nextDoorTry = Time.time + 0.35f;
            var outward = transform.position - door.transform.position;
            // Unity's Mathf.Sign gives 1 for zero or positive and -1 for negative. Example:
            // forward (0,0,1) with the settler at door+(0,0,-2) gives a dot of -2, so the side is
            // -1.
            var inwardSide = Mathf.Sign(Vector3.Dot(door.transform.forward, outward));
            Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " opening a door");
            var accepted = door.Interact(hand, false, false);
            if (!accepted)
            {
                TraceNavigation("door-open-refused", "reason=interact-failed " + NavigationDiagnostics.DoorInfo(door), 2f);

                return false;
            }

            TraceNavigation("door-open-sent", NavigationDiagnostics.DoorInfo(door), 0f);
            // Only one entry is kept per door. Reopening a door that is already tracked keeps its
            // original OpenedAt and StartingSide.
            if (!_openedDoors.Exists(delegate (OpenedDoor entry) { return entry.Door == door; }))
            {
                // A door reopened shortly after we shut it is held open for a few
                // seconds instead of being closed again right away.
                var reopened = door == _lastClosed && Time.time - _lastClosedAt < 4f;
                // A reopen within 4 s of our own close gets HoldUntil = now+3. Otherwise HoldUntil
                // is 0, which Time.time has already passed, so there is no hold.
                if (reopened)
                {
                    Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " has opened that door again within " + string.Format("{0:0.0}s of shutting it; leaving it open", Time.time - _lastClosedAt));
                }

                _openedDoors.Add(new OpenedDoor { Door = door, OpenedAt = Time.time, StartingSide = inwardSide,
                    HoldUntil = reopened ? Time.time + 3f : 0f });
            }

            return true;
        }

        /// <summary>
        /// Drains the whole list, walking backwards so RemoveAt(i) never shifts an entry not yet
        /// visited. Each entry is removed before it is checked, so doors that cannot be closed are
        /// dropped too.
        /// </summary>
        internal void CloseOpenedDoors()
        {
            if (_openedDoors.Count == 0) return;
            var player = m_character as Humanoid;
            for (var i = _openedDoors.Count - 1; i >= 0; i--)
            {
                var door = _openedDoors[i].Door;
                _openedDoors.RemoveAt(i);
                // A ZDO door state of 0 is read as shut everywhere in this code. Interacting with
                // a door that is not shut toggles it closed.
                if (!LiveDoor(door) || door.m_canNotBeClosed || player == null ||
                    door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0 || !door.CanInteract()) continue;
                try
                {
                    // An exception from one door is logged and the loop goes on to the rest.
                    door.Interact(player, false, false);
                }
                catch (System.Exception exception)
                {
                    Diagnostics.Log("Innangard[ai]: could not close a door on the way out: " + exception.Message);
                }
            }
        }

        /// <summary>
        /// 8 m normally. Under a navigation override or while fleeing, the configured
        /// SurviveHostileGate value is used, or 4 m if that config entry is missing.
        /// </summary>
        private float ActiveHostileDoorRadius
        {
            get
            {
                if (!_navigationOverride && !FleeingThroughDoors)
                {
                    return 8f;
                }

                // Fleeing is a bounded route decision, not an instruction to smash through
                // a hostile body standing in the doorway.
                return InnConfig.SurviveHostileGate == null ? 4f : InnConfig.SurviveHostileGate.Value;
            }
        }

        /// <summary>
        /// While fleeing, an enemy only counts if it is also closer to the door than the settler's
        /// own distance plus 1 m. Example: settler 3 m away, enemy at 3.5 m counts (3.5 &lt; 4);
        /// enemy at 4.2 m is ignored. When not fleeing, selfDistance is MaxValue, so only the
        /// radius matters.
        /// </summary>
        private bool HostileNearDoor(Door door, float radius)
        {
            var doorPosition = door.transform.position;
            var selfDistance = FleeingThroughDoors ? Utils.DistanceXZ(transform.position, doorPosition) : float.MaxValue;
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == m_character || character.IsDead() || !BaseAI.IsEnemy(m_character, character)) continue;
                var distance = Utils.DistanceXZ(character.transform.position, doorPosition);
                if (distance > radius || distance >= selfDistance + 1f) continue;
                return true;
            }

            return false;
        }

        private bool FleeingThroughDoors
        {
            get
            {
                return Time.time < _fleeingUntil;
            }
        }

        /// <summary>
        /// Times the work under the "door.opened" phase of AiPhases.
        /// </summary>
        private void MaintainOpenedDoors()
        {
            using (AiPhases.Measure("door.opened")) MaintainOpenedDoorsCore();
        }
        private void MaintainOpenedDoorsCore()
        {
            // Runs at most once every 0.25 s.
            if (Time.time < _nextDoorMaintenance) return;
            _nextDoorMaintenance = Time.time + 0.25f;
            var alerted = _controller != null && _controller.SettlementAlertActive;
            // During an alert, stray doors are handled first, even when this settler tracks no
            // doors of its own.
            if (alerted) CloseStrayOpenDoors();
            if (_openedDoors.Count == 0) return;
            var player = m_character as Humanoid;
            for (var i = _openedDoors.Count - 1; i >= 0; i--)
            {
                var opened = _openedDoors[i];
                var door = opened.Door;
                // The door is checked again after the loop reads it, because its object or network
                // view may be gone.
                if (door == null || door.m_nview == null || !door.m_nview.IsValid())
                {
                    // A destroyed gate must not leave a task node holding a live object
                    // reference and appearing to be engaged with the building.
                    _openedDoors.RemoveAt(i);
                    continue;
                }
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                {
                    // Already shut (by the player or another NPC).
                    _openedDoors.RemoveAt(i);
                    continue;
                }
                // Deliberately held open for now.
                if (!alerted && Time.time < opened.HoldUntil) continue;
                // Minimum time a door stays open before it may be closed: 0.35 s when alerted, 0.8
                // s otherwise.
                if (player == null || door.m_canNotBeClosed
                    || Time.time - opened.OpenedAt < (alerted ? 0.35f : 0.8f)) continue;

                var side = transform.position - door.transform.position;
                var distance = Utils.DistanceXZ(transform.position, door.transform.position);
                var sideNow = Mathf.Sign(Vector3.Dot(door.transform.forward, side));
                // Example: started on side -1, now on +1 and 1.5 m away (beyond 1.35), so the
                // settler has passed through. A default StartingSide of 0 never counts as passed.
                var passedThrough = opened.StartingSide != 0f && sideNow != 0f
                    && sideNow != opened.StartingSide && distance > (alerted ? 0.9f : 1.35f);
                // Distance alone is not enough: a walker blows past the 1.35m
                // done-zone in one tick and would close the gate mid-passage.
                // Meanwhile never hold MORE than a short grace past that zone —
                // a lingering settler held a "closed" door open for a whole minute.
                var walkedAway = Time.time - opened.OpenedAt > (alerted ? 2f : 6f)
                    && distance > (alerted ? 0.9f : 1.35f);
                // Closing waits while any non-enemy is within MaxCrowdDeflection or any settler's
                // door route uses this door.
                if ((passedThrough || walkedAway) && !CharacterNearDoor(door, MaxCrowdDeflection)
                    && !AnyoneRoutedThrough(door) && door.CanInteract())
                {
                    Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " closing a door");
                    // Recorded before Interact so that TryOpenDoor can spot a reopen within 4 s
                    // and hold the door.
                    _lastClosed = door;
                    _lastClosedAt = Time.time;
                    door.Interact(player, false, false);
                    // If it actually shut, we're done with it. If the interact failed,
                    // retry next pass. No long per-door give-up: the door may still be
                    // on our path, and we must not strand ourselves outside.
                    if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                    {
                        _openedDoors.RemoveAt(i);
                    }
                    // Otherwise leave it in the list; the next pass retries.
                }
            }
        }

        /// <summary>
        /// Checks every valid settler controller, this one included, for a door route through this
        /// door.
        /// </summary>
        private static bool AnyoneRoutedThrough(Door door)
        {
            foreach (var other in SettlerController.Instances)
            {
                if (other != null && other.IsValidSettler && other.Ai != null && other.Ai.IsRoutedThrough(door)) return true;
            }
            return false;
        }

        internal bool IsRoutedThrough(Door door)
        {
            return _doorRoute != null && _doorRoute.Door == door;
        }

        /// <summary>
        /// Shuts at most one door per call, then returns. It uses the same 0.35 s _nextDoorTry
        /// cooldown as TryOpenDoor, so opening and stray-closing pace each other.
        /// </summary>
        private void CloseStrayOpenDoors()
        {
            var player = m_character as Humanoid;
            if (player == null || Time.time < _nextDoorTry) return;
            var doors = SceneObjectCache.Get<Door>(1f);
            for (var i = 0; i < doors.Length; i++)
            {
                var door = doors[i];
                if (!LiveDoor(door) || door.m_canNotBeClosed) continue;
                // Doors we deliberately opened for alerted bodies are handled by
                // MaintainOpenedDoors; this path only covers ones that were already open
                // when the alert came, or that nothing of ours is using.
                if (_doorRoute != null && _doorRoute.Door == door) continue;
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0) continue;
                // Doors beyond AlertedDoorCloseRange on the ground plane are left alone.
                if (Utils.DistanceXZ(transform.position, door.transform.position) > AlertedDoorCloseRange) continue;
                // Doors tracked in _openedDoors belong to MaintainOpenedDoors' timing and are
                // skipped here.
                if (_openedDoors.Exists(delegate (OpenedDoor entry) { return entry.Door == door; })) continue;
                // A door must not be closed on somebody still in the gap.
                if (CharacterNearDoor(door, AlertedDoorHeldRadius)) continue;
                if (!door.CanInteract()) continue;
                _nextDoorTry = Time.time + 0.35f;
                Diagnostics.Navigation("Innangard[ai]: " + NavigationActor + " shut a gate left standing open");
                door.Interact(player, false, false);
                return;
            }
        }

        /// <summary>
        /// Picks the nearest door within reach that is open, closable, interactable, not on any
        /// settler's route and not occupied by a friendly body. With a controller, the door must
        /// also be inside the settlement area. standAt is the door's own position, or zero when the
        /// method returns false.
        /// </summary>
        internal bool TryFindOpenSettlementDoor(float reach, out Vector3 standAt)
        {
            standAt = Vector3.zero;
            Door best = null;
            var bestDistance = float.MaxValue;
            var doors = SceneObjectCache.Get<Door>(1f);
            for (var i = 0; i < doors.Length; i++)
            {
                var door = doors[i];
                if (LiveDoor(door) && !door.m_canNotBeClosed && !AnyoneRoutedThrough(door) && door.CanInteract() && door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0
                    && (_controller == null || _controller.InSettlementArea(door.transform.position)))
                {
                    var opening = Utils.DistanceXZ(transform.position, door.transform.position);
                    // Using >= keeps the earlier door when two are at the same distance.
                    if (opening > reach || opening >= bestDistance
                        || CharacterNearDoor(door, AlertedDoorHeldRadius)) continue;
                    bestDistance = opening;
                    best = door;
                }
            }

            if (best == null) return false;
            standAt = best.transform.position;
            return true;
        }

        /// <summary>
        /// Counts only living non-enemies other than this settler, strictly inside the radius;
        /// enemies are the business of HostileNearDoor.
        /// </summary>
        private bool CharacterNearDoor(Door door, float radius)
        {
            foreach (var character in Character.GetAllCharacters())
            {
                if (character == null || character == m_character || character.IsDead()) continue;
                if (BaseAI.IsEnemy(m_character, character)) continue;
                if (Utils.DistanceXZ(character.transform.position, door.transform.position) < radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Prefix for every trace event: actor name, Unity instance ID, transform id, and the ZDO
        /// uid or "invalid" when there is no valid view.
        /// </summary>
        private string DiagnosticIdentity
        {
            get
            {
                return "npc=" + NavigationDiagnostics.Q(NavigationActor) +
                    " npcId=" + GetInstanceID() +
                    " moverId=" + NavigationDiagnostics.Id(transform) +
                    " zdo=" + (m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid.ToString() : "invalid");
            }
        }

        /// <summary>
        /// Makes the next CaptureNavigation emit a report regardless of its 0.5 s timer, and
        /// requests a probe.
        /// </summary>
        internal void ForceNavigationCapture()
        {
            _diagForce = true;
            _diagProbe = true;
        }

        /// <summary>
        /// An interval of 0 always emits. A positive interval allows one event per settler and kind
        /// per interval. Kinds starting with "wrong-floor" also request a probe on the next
        /// capture.
        /// </summary>
        private void TraceNavigation(string kind, string data, float interval = 0.0f)
        {
            if (!NavigationDiagnostics.Enabled) return;
            if (interval > 0.0f && !NavigationDiagnostics.Permit(GetInstanceID() + ":" + kind, interval)) return;
            NavigationDiagnostics.Event(kind, DiagnosticIdentity + " pos=" + NavigationDiagnostics.V(transform.position) + " " + data);
            if (kind.StartsWith("wrong-floor", System.StringComparison.Ordinal)) _diagProbe = true;
        }

        /// <summary>
        /// Every request is counted, and changes are counted when the errand differs. A same-errand
        /// nudge is traced only when it shifts more than 0.25 m, at most once every 2 s. Example: a
        /// same-errand shift of 0.2 m is counted but not traced.
        /// </summary>
        private void TraceNavigationRequest(Vector3 point, float stop, bool run, float shifted, bool same, bool routed)
        {
            if (!NavigationDiagnostics.Enabled) return;
            _diagRequests++;
            if (!same) _diagChanges++;
            if (same && (shifted <= 0.25f || !NavigationDiagnostics.Permit(GetInstanceID() + ":nudge", 2f))) return;
            TraceNavigation("target", "old=" + NavigationDiagnostics.P(_requestedTarget) + " new=" + NavigationDiagnostics.V(point) +
                " shift=" + NavigationDiagnostics.F(shifted) + " sameErrand=" + same +
                " keepRoute=" + (same && routed) + " stop=" + NavigationDiagnostics.F(stop) + " run=" + run, 0.25f);
        }

        /// <summary>
        /// Diagnostics must never break the AI tick, so errors are swallowed and reported at most
        /// once per 15 s per settler.
        /// </summary>
        private void CaptureNavigation(float dt, Vector3 desired, Vector3 paced, long began)
        {
            try { CaptureNavigationCore(dt, desired, paced, began); }
            catch (System.Exception exception)
            {
                if (NavigationDiagnostics.Permit(GetInstanceID() + ":diagnostic-error", 15f))
                    NavigationDiagnostics.Event("diagnostic-error", "npcId=" + GetInstanceID() + " error=" + NavigationDiagnostics.Q(exception.ToString()));
            }
        }

        private void CaptureNavigationCore(float dt, Vector3 desired, Vector3 paced, long began)
        {
            if (m_character == null) return;
            var realtime = Time.realtimeSinceStartup;
            // began is a Stopwatch timestamp. Example: 150,000 ticks at a frequency of 10,000,000
            // gives 15 ms, which is over 12 ms, so it is traced at most once per second; over 40
            // ms is traced every time with the phase report.
            var elapsedMs = (float)((Stopwatch.GetTimestamp() - began) * 1000.0 / Stopwatch.Frequency);
            _diagAiMs += elapsedMs;
            _diagWorstMs = Mathf.Max(_diagWorstMs, elapsedMs);
            _diagTicks++;
            var applied = m_character.GetMoveDir();
            // Counts ticks where the applied move direction differs from the paced one by more
            // than 0.05 (the square root of 0.0025).
            if ((applied - paced).sqrMagnitude > 0.0025f) _diagCrowdTicks++;
            if (elapsedMs > 40.0f) TraceNavigation("slow-ai", "ms=" + NavigationDiagnostics.F(elapsedMs) + AiPhases.Report());
            else if (elapsedMs > 12.0f) TraceNavigation("slow-ai", "ms=" + NavigationDiagnostics.F(elapsedMs), 1f);
            // On the first call, the position and time baselines are seeded and an initial probe
            // is requested.
            if (!_diagStarted)
            {
                _diagStarted = true;
                _diagAnchor = _diagPosition = transform.position;
                _diagSampleAt = _diagStillAt = realtime;
                _diagProbe = true;
            }
            // The stillness clock restarts whenever the settler moves more than 0.3 m from its
            // last anchor.
            if (Utils.DistanceXZ(transform.position, _diagAnchor) > 0.3f)
            {
                _diagAnchor = transform.position;
                _diagStillAt = realtime;
            }
            // The reporting below runs at most every 0.5 s of real time unless forced.
            if (realtime < _diagNext && !_diagForce) return;
            _diagNext = realtime + 0.5f;
            var state = NavigationState;
            // Any change in mode, door route, approach step, detour step or path-failure flag
            // gives a "state-change" event and full route dumps. Otherwise a "snapshot" is emitted
            // every 2 s.
            var signature = state + ":" + (_doorRoute == null ? "none" : NavigationDiagnostics.Id(_doorRoute.Door) + ":" + _doorRoute.Crossing + ":" + _doorRoute.ApproachIndex) +
                ":" + (_recoveryRoute == null ? -1 : _recoveryRoute.Index) + ":" + _pathFailing;
            var changed = signature != _diagState;
            if (changed || _diagForce || realtime - _diagSampleAt >= 2.0f)
            {
                // The clamp keeps the speed division from dividing by zero on a very short window.
                var sampleSeconds = Mathf.Max(0.001f, realtime - _diagSampleAt);
                var speedXZ = Utils.DistanceXZ(transform.position, _diagPosition) / sampleSeconds;
                var body = m_character.GetComponent<Rigidbody>();
                var route = "";
                if (_doorRoute != null)
                {
                    var gate = _doorRoute;
                    route = " " + NavigationDiagnostics.DoorInfo(gate.Door) + " entry=" + NavigationDiagnostics.V(gate.Entry) +
                        " exit=" + NavigationDiagnostics.V(gate.Exit) + " crossing=" + gate.Crossing +
                        " approachIndex=" + gate.ApproachIndex + " approachCount=" + (gate.Approach == null ? 0 : gate.Approach.Count) +
                        " expiresIn=" + NavigationDiagnostics.F(gate.ExpiresAt - Time.time) +
                        " openedAgo=" + NavigationDiagnostics.F(Time.time - gate.OpenedAt) +
                        " pastPlaneAgo=" + NavigationDiagnostics.F(Time.time - gate.PastPlaneAt);
                    if (changed || _diagForce) NavigationDiagnostics.Event("door-route", DiagnosticIdentity + route + " points=" + NavigationDiagnostics.Route(gate.Approach));
                }
                if (_recoveryRoute != null)
                {
                    route += " detourIndex=" + _recoveryRoute.Index + " detourCount=" + (_recoveryRoute.Points == null ? 0 : _recoveryRoute.Points.Count) +
                        " detourExpiresIn=" + NavigationDiagnostics.F(_recoveryRoute.ExpiresAt - Time.time);
                    if (changed || _diagForce) NavigationDiagnostics.Event("detour-route", DiagnosticIdentity + route + " points=" + NavigationDiagnostics.Route(_recoveryRoute.Points));
                }
                var kind = changed ? "state-change" : "snapshot";
                TraceNavigation(kind, "mode=" + state + " previous=" + NavigationDiagnostics.Q(_diagState) +
                    " role=" + (_controller != null ? _controller.CurrentRole.ToString() : "none") +
                    " owner=" + (m_nview != null && m_nview.IsValid() && m_nview.IsOwner()) +
                    " watched=" + (_controller == null || SettlerSimulation.Watched(_controller)) +
                    " lightweight=" + _walkingUnwatched +
                    " requested=" + NavigationDiagnostics.P(_requestedTarget) + " waypoint=" + NavigationDiagnostics.P(_moveTarget) +
                    " dxz=" + (_moveTarget == null ? "none" : NavigationDiagnostics.F(Utils.DistanceXZ(transform.position, _moveTarget.Value))) +
                    " dy=" + (_moveTarget == null ? "none" : NavigationDiagnostics.F(_moveTarget.Value.y - transform.position.y)) +
                    " speedXZ=" + NavigationDiagnostics.F(speedXZ) + " velocity=" + (body == null ? "none" : NavigationDiagnostics.V(body.linearVelocity)) +
                    " desired=" + NavigationDiagnostics.V(desired) + " paced=" + NavigationDiagnostics.V(paced) + " applied=" + NavigationDiagnostics.V(applied) +
                    " grounded=" + m_character.IsOnGround() + " water=" + m_character.InWater() +
                    " independentStill=" + NavigationDiagnostics.F(realtime - _diagStillAt) +
                    " bodyStill=" + NavigationDiagnostics.F(Time.time - _bodyMovedAt) +
                    " progressAgo=" + NavigationDiagnostics.F(Time.time - _progressTime) +
                    " progressBest=" + NavigationDiagnostics.F(_progressDistance) + " driver=" + _driveLastKind + " stop=" + NavigationDiagnostics.F(_stopDistance) +
                    " run=" + _run + " hold=" + _holdPosition +
                    " retryIn=" + NavigationDiagnostics.F(_nextPathRetry - Time.time) +
                    " doorSearchIn=" + NavigationDiagnostics.F(_nextDoorRouteSearch - Time.time) +
                    " yielding=" + (Time.time < _yieldUntil) +
                    " yieldPoint=" + NavigationDiagnostics.V(_yieldPoint) +
                    " playerYieldAgo=" + NavigationDiagnostics.F(Time.time - _playerYieldSince) +
                    " navCorners=" + (m_path == null ? 0 : m_path.Count) +
                    " requests=" + _diagRequests + " changes=" + _diagChanges +
                    " clears=" + _diagClears + " resets=" + _diagResets + " ticks=" + _diagTicks + " crowdTicks=" + _diagCrowdTicks +
                    " aiMs=" + NavigationDiagnostics.F(_diagAiMs) + " aiWorstMs=" + NavigationDiagnostics.F(_diagWorstMs) +
                    " dt=" + NavigationDiagnostics.F(dt) + route);
                if (changed || _diagForce) NavigationDiagnostics.Event("vanilla-route", DiagnosticIdentity + " points=" + NavigationDiagnostics.Route(m_path));
                // The counters reset after each emitted report, so every report covers only its
                // own sample window.
                _diagState = signature;
                _diagSampleAt = realtime;
                _diagPosition = transform.position;
                _diagCrowdTicks = _diagTicks = _diagResets = _diagClears = _diagChanges = _diagRequests = 0;
                _diagWorstMs = _diagAiMs = 0.0f;
            }
            // A settler with a move target that has not moved 0.3 m for 3 s asks for a probe, but
            // no sooner than 12 s after the last successful one.
            if (_moveTarget != null && realtime - _diagStillAt >= 3.0f && realtime >= _diagNextProbe) _diagProbe = true;
            // A failed probe, or a missing controller, leaves the request set, so it is retried on
            // the next call.
            if (_diagProbe && _controller != null && NavigationDiagnostics.Probe(transform, m_character, _controller.PathAgentType, DiagnosticIdentity, _requestedTarget, _moveTarget, false))
            {
                _diagProbe = false;
                _diagNextProbe = realtime + 12.0f;
            }
            // The force flag covers exactly one capture.
            _diagForce = false;
        }
        /// <summary>
        /// For up to three nearest live open doors within 40 m, tests three lanes: the centre and
        /// 0.65 m to each side. Each lane finds ground points 1.85 m out along the first portal
        /// normal, then asks DoorPassage whether the span is clear. Results go to the console and
        /// the trace.
        /// </summary>
        internal void TestDoorPassages()
        {
            foreach (var nearby in SceneObjectCache.Get<Door>(1f).Where(LiveDoor).Where(d => Vector3.Distance(transform.position, d.transform.position) < 40f).OrderBy(d => Vector3.Distance(transform.position, d.transform.position)).Take(3))
            {
                if (DoorIsShut(nearby))
                {
                    Console.instance?.Print("Passage: " + NavigationDiagnostics.DoorInfo(nearby) + " closed; skipped");
                    continue;
                }
                var normal = DoorPortalNormals(nearby).First();
                var lateral = Vector3.Cross(Vector3.up, normal).normalized;
                foreach (var side in new[] { 0f, .65f, -.65f })
                {
                    var around = nearby.transform.position + lateral * side;
                    // The non-short-circuit & runs both searches, so both out points are always
                    // assigned and printed.
                    var grounded = TryFindPortalPoint(around + normal * 1.85f, nearby.transform.position, normal, 1, out var inside)
                        & TryFindPortalPoint(around - normal * 1.85f, nearby.transform.position, normal, -1, out var outside);
                    Collider blocker = null;
                    var clear = grounded && DoorPassage.IsClear(m_character, nearby, inside, outside, out blocker);
                    var text = NavigationDiagnostics.DoorInfo(nearby) + " lane=" + NavigationDiagnostics.F(side) + " ground=" + grounded + " clear=" + clear + " entry=" + NavigationDiagnostics.V(inside) + " exit=" + NavigationDiagnostics.V(outside) + " blocker=" + (clear ? "none" : DoorPassage.Describe(blocker));
                    Console.instance?.Print("Passage: " + text);
                    TraceNavigation("door-passage-probe", text);
                }
            }
        }
        /// <summary>
        /// Results are cached per piece. The foot is the piece position; the top is the highest
        /// ledge pushed 0.5 m further along the flattened ascent and raised 0.35 m. Example: low
        /// (0,0,0) and high (0,2,1) give an ascent of (0,0,1) and a top of (0,2.35,1.5).
        /// </summary>
        private static bool TryStepLadderEnds(Piece piece, out StepLadderEnds ends)
        {
            if (StepLadderGeometry.TryGetValue(piece, out ends)) return true;
            // The ledges this ladder is built from; their lowest and highest
            // points fold into one ladder's foot and top.
            var legs = piece.GetComponentsInChildren<AutoJumpLedge>();
            if (legs.Length == 0) return false;
            var low = legs[0].transform.position;
            var high = low;
            for (var i = 1; i < legs.Length; i++)
            {
                var point = legs[i].transform.position;
                if (point.y < low.y) low = point;
                if (point.y > high.y) high = point;
            }
            var ascent = high - low;
            ascent.y = 0f;
            // When the lowest and highest ledges are under 0.1 m apart horizontally, the piece's
            // own forward is used as the climb direction.
            if (ascent.sqrMagnitude < 0.01f)
            {
                ascent = piece.transform.forward;
                ascent.y = 0f;
            }
            ascent = ascent.normalized;
            ends = new StepLadderEnds
            {
                Foot = piece.transform.position,
                Top = high + ascent * 0.5f + Vector3.up * 0.35f
            };
            // The cache is cleared completely once it holds 256 pieces, which bounds its size.
            if (StepLadderGeometry.Count >= 256) StepLadderGeometry.Clear();
            StepLadderGeometry[piece] = ends;
            return true;
        }

        /// <summary>
        /// Lazily yields two one-way legs per active ladder that has a target, and per active
        /// step-ladder piece whose ends resolve. For step pieces, foot-to-top is always marked Up.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<LadderLeg> LadderLegs()
        {
            var ladders = SceneObjectCache.Get<Ladder>(2f);
            for (var i = 0; i < ladders.Length; i++)
            {
                var ladder = ladders[i];
                if (ladder == null || ladder.m_targetPos == null || !ladder.gameObject.activeInHierarchy) continue;
                var foot = ladder.transform.position;
                var top = ladder.m_targetPos.position;
                // Each leg is one direction of travel, so every ladder yields two legs.
                yield return new LadderLeg { Ladder = ladder, Enter = foot, Leave = top, Up = top.y > foot.y };
                yield return new LadderLeg { Ladder = ladder, Enter = top, Leave = foot, Up = foot.y > top.y };
            }

            foreach (var piece in CivilPathPlanner.StepLadderPieces())
            {
                if (piece == null || !piece.gameObject.activeInHierarchy || !TryStepLadderEnds(piece, out var ends)) continue;
                yield return new LadderLeg { Step = piece, Enter = ends.Foot, Leave = ends.Top, Up = true };
                yield return new LadderLeg { Step = piece, Enter = ends.Top, Leave = ends.Foot, Up = false };
            }
        }
    }
}
