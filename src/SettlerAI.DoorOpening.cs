using System;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerAI : MonsterAI
    {
        /// <summary>
        /// Says once in a while what a body that has been asked to move and is not is up
        /// against: what stands in front of it, at the waist or at the shins, and which leg
        /// of its way it is on.
        /// </summary>
        private void NoteSnagCore()
        {
            // A note is made only with diagnostics on, a move target set, tracking started, 8s
            // since the last note, and no movement for at least 3s.
            if (!Diagnostics.Enabled || !_moveTarget.HasValue || !_bodyTracked
                || m_character == null || Time.time < _nextSnagNote
                || Time.time - _bodyMovedAt < 3f)
            {
                return;
            }
            if (HasHostileTarget())
            {
                return; // stopping to fight is not failing to go
            }

            Vector3 dir = m_character.GetMoveDir();
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f)
            {
                return; // it has stopped of its own accord for some reason nobody asked about
            }
            // The 8s timer starts only once a note will be written, so a fight or a deliberate
            // stop does not use up the window.
            _nextSnagNote = Time.time + 8f;

            dir.Normalize();
            Vector3 position = transform.position;
            Vector3 target = _moveTarget.Value;
            string ahead = "nothing within 0,8m";
            // The capsule runs from 0.45m to 1.5m above the feet, radius 0.3m, swept 0.8m forward.
            // Hits beyond the size of SnagHits are not seen.
            int hits = Physics.CapsuleCastNonAlloc(position + Vector3.up * 0.45f,
                position + Vector3.up * 1.5f, 0.3f, dir, SnagHits, 0.8f,
                CivilPathPlanner.ObstacleMask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            for (int i = 0; i < hits; i++)
            {
                RaycastHit h = SnagHits[i];
                // Hits on the body's own colliders are skipped. The rest arrive in no set order,
                // so the nearest is kept by distance.
                if (h.collider == null || h.collider.transform.IsChildOf(transform)
                    || h.distance >= nearest)
                {
                    continue;
                }
                nearest = h.distance;
                Piece piece = h.collider.GetComponentInParent<Piece>();
                string what = piece != null ? piece.gameObject.name :
                    h.collider.transform.root.name;
                // Measured from the feet, so a positive value is how far the obstacle rises above
                // them.
                float top = h.collider.bounds.max.y - position.y;
                ahead = $"{what} [{LayerMask.LayerToName(h.collider.gameObject.layer)}] " +
                    $"{h.distance:0.00}m ahead, top {top:0.00}m above the feet";
            }
            // The waist-height cast above sees a low step as clear ground. Look again at the
            // shin, where a curb stands, and say what is there.
            if (hits == 0 || nearest == float.MaxValue)
            {
                if (LowStepAhead(position, dir, out float rise, out string obstacle))
                {
                    ahead += $"; at the shins: {obstacle}, a {rise:0.00}m step";
                }
                else if (ClosestAhead(position + Vector3.up * 0.2f, dir, 0.7f,
                        out RaycastHit low))
                {
                    Piece lp = low.collider.GetComponentInParent<Piece>();
                    ahead += $"; at the shins: {(lp != null ? lp.gameObject.name : low.collider.transform.root.name)} {low.distance:0.00}m ahead";
                }
            }

            string leg = _doorRoute != null ? "door route" :
                _recoveryRoute != null ? $"recovery route waypoint {_recoveryRoute.Index + 1}/{_recoveryRoute.Points.Count}" :
                $"navmesh ({m_path?.Count ?? 0} corner(s))";
            Diagnostics.Log($"Innangard[snag]: {NavigationActor} pressing on and still for " +
                $"{Time.time - _bodyMovedAt:0.0}s at {position.x:0.0},{position.y:0.0},{position.z:0.0}, " +
                $"heading {Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg:0} deg to {target.x:0.0},{target.y:0.0},{target.z:0.0} " +
                $"({Utils.DistanceXZ(position, target):0.0}m, {target.y - position.y:0.0}m up); " +
                $"in front: {ahead}; moving by {leg}; yielding to a player={_playerYieldSince > 0f}; path failing={_pathFailing}");
        }

        /// <summary>
        /// Starts watching the body's movement afresh from where it stands now.
        /// </summary>
        private void ResetBodyTracking()
        {
            _bodyTracked = true;
            _lastBodyPosition = transform.position;
            // Resetting the moved-at time restarts the 3s stillness wait in NoteSnagCore.
            _bodyMovedAt = Time.time;
            _routeAnchor = transform.position;
            _routeAnchorAt = Time.time;
        }

        /// <summary>
        /// Opens the nearest closed door in front of the body that lies on its way to its
        /// target, probing at most every 0.4s.
        /// </summary>
        private void TryOpenDoorAhead()
        {
            using (AiPhases.Scope _ = AiPhases.Measure("door.ahead"))
            {
                TryOpenDoorAheadCore();
            }
        }

        private void TryOpenDoorAheadCore()
        {
            // While an opening cooldown runs, no probe is made and the probe timer is left as it
            // was.
            if (Time.time < _nextDoorTry || Time.time < _nextDoorProbe)
            {
                return;
            }
            // The probe timer is set before the target check, so a body with no target still
            // probes at most every 0.4s.
            _nextDoorProbe = Time.time + 0.4f;
            if (!_moveTarget.HasValue)
            {
                return;
            }

            Vector3 target = _requestedTarget ?? _moveTarget.Value;
            Vector3 toTarget = target - transform.position;
            toTarget.y = 0f;
            // A target within 0.2m (0.04 squared) is treated as reached.
            if (toTarget.sqrMagnitude < 0.04f)
            {
                return;
            }
            Vector3 toward = toTarget.normalized;
            float remaining = toTarget.magnitude;
            bool alerted = _controller != null && _controller.SettlementAlertActive;

            // A sphere in front of the body's own front half.
            Vector3 center = transform.position + transform.forward * 1.35f + Vector3.up * 1f;
            // A radius of 1.55m around a centre 1.35m ahead covers from about 0.2m behind the feet
            // to 2.9m in front.
            Collider[] nearby = Physics.OverlapSphere(center, 1.55f, DoorProbeMask);
            Door nearest = null;
            float nearestDist = float.MaxValue;
            Door blocking = null;
            float blockingAway = float.MaxValue;
            string skipReason = null;
            foreach (Collider col in nearby)
            {
                Door door = DoorKind.Of(col);
                if (door == null || door.m_nview == null || !door.m_nview.IsValid())
                {
                    continue;
                }
                // A non-zero state is read as open throughout, so only doors reading 0 are
                // candidates to open.
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) != 0)
                {
                    continue;
                }
                float away = Utils.DistanceXZ(transform.position, door.transform.position);

                // While the settlement is under attack, only the door it is routed through
                // is opened.
                if (alerted && (_doorRoute == null || _doorRoute.Door != door))
                {
                    NoteDoorPassedOver(door, away, "the settlement is under attack and this is not the door it is routed through", ref blocking, ref blockingAway, ref skipReason);
                    continue;
                }

                // The route's own door, or one on the leg vanilla is walking, is opened however
                // far it is. Everything else has to be close by and across the way to the errand.
                bool ownDoor = _doorRoute != null && _doorRoute.Door == door;
                bool onVanillaLeg = !ownDoor && DoorOnVanillaLeg(door);
                if (!ownDoor && !onVanillaLeg)
                {
                    Vector3 to = door.transform.position - transform.position;
                    to.y = 0f;
                    float distance = to.magnitude;

                    // A door within 0.05m is skipped here so that the division by distance in the
                    // alignment test below never sees zero.
                    if (distance > OpportunisticDoorRange || distance <= 0.05f)
                    {
                        NoteDoorPassedOver(door, away, $"it is {distance:0.0}m off and only {OpportunisticDoorRange:0.0}m is close enough", ref blocking, ref blockingAway, ref skipReason);
                        continue;
                    }
                    // It is at the destination, or further along than we are heading.
                    if (distance > remaining + 0.5f)
                    {
                        NoteDoorPassedOver(door, away, $"it is {distance:0.0}m off and the errand is only {remaining:0.0}m - the door is past it", ref blocking, ref blockingAway, ref skipReason);
                        continue;
                    }
                    // With nothing built in the way, the door is beside the way rather than
                    // across it.
                    if (!HasStructuralObstructionTowards(target))
                    {
                        NoteDoorPassedOver(door, away, "nothing built stands between it and where it is going, so the door is beside the way rather than across it", ref blocking, ref blockingAway, ref skipReason);
                        continue;
                    }

                    // This is the cosine between the way to the door and the way to the target. At
                    // 0.8 the door must lie within about 37 degrees of straight ahead.
                    float alignment = Vector3.Dot(to / distance, toward);
                    // Someone standing right at the door has nothing to route around; further
                    // off, the door has to lie ahead.
                    if (distance > AtTheDoorRange && alignment < 0.8f)
                    {
                        NoteDoorPassedOver(door, away, $"it lies {alignment:0.00} square to the way it is going, under the 0,80 wanted, and at {distance:0.0}m it is not near enough to forgive that", ref blocking, ref blockingAway, ref skipReason);
                        continue;
                    }
                }

                float dist = Utils.DistanceXZ(transform.position, door.transform.position);
                if (dist < nearestDist)
                {
                    nearest = door;
                    nearestDist = dist;
                }
            }

            if (nearest != null)
            {
                TryOpenDoor(nearest);
                return;
            }
            // Only the nearest passed-over door is named, and at most every 4s.
            if (blocking != null && Time.time >= _nextDoorSkipReport)
            {
                _nextDoorSkipReport = Time.time + 4f;
                Diagnostics.Navigation($"Innangard[door]: {NavigationActor} left {blocking.gameObject.name} shut {blockingAway:0.0}m away - {skipReason}; errand {remaining:0.0}m off, " +
                    $"on a door route={(_doorRoute != null ? _doorRoute.Door?.gameObject.name ?? "yes" : "no")}");
            }
        }

        /// <summary>
        /// Whether one of the first two legs of the path vanilla is walking runs straight
        /// through this door, at its level.
        /// </summary>
        private bool DoorOnVanillaLeg(Door door)
        {
            // While a door or recovery route is being walked, or the path is failing, m_path is
            // not the way the body is going, so it gives no door.
            if (_doorRoute != null || _recoveryRoute != null || _pathFailing
                || m_path == null || m_path.Count == 0)
            {
                return false;
            }
            Vector3 position = transform.position;
            Vector3 at = door.transform.position;
            if (Utils.DistanceXZ(position, at) > OpportunisticDoorRange)
            {
                return false;
            }
            Vector2 doorXZ = new Vector2(at.x, at.z);
            Vector2 from = new Vector2(position.x, position.z);
            // Only two legs are checked: body to the first corner, then first corner to second.
            // The clamped projection finds the nearest point of each leg to the door, and a
            // zero-length leg uses its start.
            for (int i = 0; i < m_path.Count && i < 2; i++)
            {
                Vector2 to = new Vector2(m_path[i].x, m_path[i].z);
                Vector2 along = to - from;
                float t = along.sqrMagnitude < 0.0001f
                    ? 0f
                    : Mathf.Clamp01(Vector2.Dot(doorXZ - from, along) / along.sqrMagnitude);
                // On the leg, and at its level - a door across the rail from someone on the
                // quay has stair corners either side of it but is no route across.
                if (Vector2.Distance(from + along * t, doorXZ) <= DoorOnLegWithin
                    && Mathf.Abs(at.y - m_path[i].y) <= 2.5f)
                {
                    return true;
                }
                from = to;
            }
            return false;
        }

        /// <summary>Keeps the nearest door that was passed over, and why - noted, not
        /// logged, so the log names only that one.</summary>
        private static void NoteDoorPassedOver(Door door, float away, string why,
            ref Door nearest, ref float nearestAway, ref string reason)
        {
            // Strictly nearer only, so on a tie the first door passed over keeps its reason.
            if (away < nearestAway)
            {
                nearest = door;
                nearestAway = away;
                reason = why;
            }
        }

        private bool TryOpenDoor(Door door)
        {
            // Windows are never opened as doors.
            if (!LiveDoor(door) || DoorKind.IsWindow(door))
            {
                TraceNavigation("door-open-refused", "reason=invalid-door " + NavigationDiagnostics.DoorInfo(door), 2f);
                return false;
            }
            // A door with an enemy at it stays shut.
            float hostileGate = ActiveHostileDoorRadius;
            if (HostileNearDoor(door, hostileGate))
            {
                TraceNavigation("door-open-refused", "reason=hostile-nearby radius=" + NavigationDiagnostics.F(hostileGate) + " " + NavigationDiagnostics.DoorInfo(door), 2f);
                return false;
            }
            if (DoorIsShut(door))
            {
                if (!door.CanInteract())
                {
                    TraceNavigation("door-open-refused", "reason=cannot-interact " + NavigationDiagnostics.DoorInfo(door), 2f);
                    return false;
                }
                if (Time.time < _nextDoorTry)
                {
                    TraceNavigation("door-open-wait", "cooldown=" + NavigationDiagnostics.F(_nextDoorTry - Time.time) + " " + NavigationDiagnostics.DoorInfo(door), 2f);
                    // Returning true here lets the caller treat the wait as progress rather than a
                    // refusal.
                    return true; // still walking toward the one we are already opening
                }
                Humanoid user = m_character as Humanoid;
                if (user == null)
                {
                    TraceNavigation("door-open-refused", "reason=not-humanoid " + NavigationDiagnostics.DoorInfo(door), 2f);
                    return false;
                }
                // The cooldown is set before Interact, so a failed attempt also waits 0.35s before
                // the next one.
                _nextDoorTry = Time.time + 0.35f;
                // Which side of the door they are standing on as they open it.
                Vector3 fromDoor = transform.position - door.transform.position;
                // The side is taken before opening. MaintainOpenedDoorsCore compares it later to
                // tell whether the body went through.
                float startingSide = Mathf.Sign(Vector3.Dot(door.transform.forward, fromDoor));
                Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} opening a door");
                if (!door.Interact(user, false, false))
                {
                    TraceNavigation("door-open-refused", "reason=interact-failed " + NavigationDiagnostics.DoorInfo(door), 2f);
                    return false;
                }
                TraceNavigation("door-open-sent", NavigationDiagnostics.DoorInfo(door));

                // Clearing the whole table past 256 entries bounds its size, at the cost of
                // forgetting every recorded touch at once.
                if (DoorTouchedAt.Count > 256)
                {
                    DoorTouchedAt.Clear();
                }
                DoorTouchedAt[door.gameObject.GetInstanceID()] = Time.time;

                // Each door has at most one entry. Reopening a door already tracked keeps its
                // first OpenedAt and starting side.
                if (!_openedDoors.Exists(entry => entry.Door == door))
                {
                    // A door this settler shut moments ago and now opens again is held open
                    // a little longer.
                    bool backtracking = door == _lastClosed && Time.time - _lastClosedAt < DoorChurnWindow;
                    if (backtracking)
                    {
                        Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} has opened that door again within " +
                            $"{Time.time - _lastClosedAt:0.0}s of shutting it; leaving it open");
                    }
                    _openedDoors.Add(new OpenedDoor
                    {
                        Door = door,
                        OpenedAt = Time.time,
                        StartingSide = startingSide,
                        HoldUntil = backtracking ? Time.time + DoorHeldOpen : 0f,
                    });
                }
                return true;
            }
            // Already open - the gap itself is what is being walked through.
            return true;
        }

        /// <summary>
        /// Closes every door this body opened that is still open and can be closed, forgetting
        /// them all.
        /// </summary>
        internal void CloseOpenedDoors()
        {
            if (_openedDoors.Count == 0)
            {
                return;
            }
            Humanoid user = m_character as Humanoid;
            // Each entry is removed before any check, so every door is forgotten here whether or
            // not it ends up shut.
            for (int i = _openedDoors.Count - 1; i >= 0; i--)
            {
                Door door = _openedDoors[i].Door;
                _openedDoors.RemoveAt(i);
                if (!LiveDoor(door) || door.m_canNotBeClosed || user == null
                    || door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0
                    || !door.CanInteract())
                {
                    continue;
                }
                // A throw on one door is logged and the rest are still tried. The entry is already
                // gone either way.
                try
                {
                    door.Interact(user, false, false);
                }
                catch (Exception ex)
                {
                    Diagnostics.Log("Innangard[ai]: could not close a door on the way out: " + ex.Message);
                }
            }
        }

        /// <summary>How close a hostile has to stand to a door for it to stay shut - the
        /// configured gate radius while fleeing or overridden, 8m otherwise.</summary>
        private float ActiveHostileDoorRadius
        {
            get
            {
                // Outside an override or a flight, an enemy within 8m keeps a door shut.
                if (!_navigationOverride && !FleeingThroughDoors)
                {
                    return HostileDoorBlockRadius;
                }

                // With no config entry, 4m is used.
                return InnConfig.SurviveHostileGate != null
                    ? InnConfig.SurviveHostileGate.Value : 4f;
            }
        }

        /// <summary>
        /// Whether a living enemy is within the given radius of the door.
        /// </summary>
        private bool HostileNearDoor(Door door, float radius)
        {
            Vector3 where = door.transform.position;
            // On a sortie, the doors stay usable while only a few hostiles are about.
            if (Time.time < _skirmishSortieUntil && !FleeingThroughDoors
                && _controller != null
                && SettlementAlarm.HostilesNear(
                    _controller.HomePosition, where, Mathf.Max(radius, SettlerController.SkirmishRadius)) <= SettlerController.SkirmishMost)
            {
                return false;
            }
            // Fleeing, only an enemy about as close to the door as this body counts.
            float sure = FleeingThroughDoors
                ? Utils.DistanceXZ(transform.position, where) : float.MaxValue;
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == m_character || candidate.IsDead())
                {
                    continue;
                }
                if (!BaseAI.IsEnemy(m_character, candidate))
                {
                    continue;
                }
                // An enemy exactly at the radius still counts.
                if (Utils.DistanceXZ(candidate.transform.position, where) > radius)
                {
                    continue;
                }
                // When fleeing, an enemy counts only if it is no more than 1m further from the
                // door than this body. For example, with the body 3m from the door, an enemy at
                // 3.8m keeps it shut and one at 4.2m does not. The radius test above still applies
                // first.
                if (Utils.DistanceXZ(candidate.transform.position, where) >= sure + FleeLeadAtDoor)
                {
                    continue;
                }
                return true;
            }
            return false;
        }

        /// <summary>True while the body is running back through its doors.</summary>
        private bool FleeingThroughDoors
        {
            get { return Time.time < _fleeingUntil; }
        }

        /// <summary>
        /// A settler with no weapon, or one falling back wounded, flees rather than fights.
        /// </summary>
        private bool FleesRatherThanFights
        {
            get
            {
                return _controller != null
                    && (_controller.FindWeapon() == null
                        || _controller.WoundedRetreatActive);
            }
        }

        /// <summary>
        /// Closes the doors this body opened once it has gone through them or stood clear
        /// long enough, unless a friendly is at the door or someone is routed through it.
        /// While the settlement is alerted, it also shuts a gate left standing open.
        /// </summary>
        private void MaintainOpenedDoors()
        {
            using (AiPhases.Scope _ = AiPhases.Measure("door.opened"))
            {
                MaintainOpenedDoorsCore();
            }
        }

        private void MaintainOpenedDoorsCore()
        {
            if (Time.time < _nextDoorMaintenance)
            {
                return;
            }
            // At most one pass every 0.25s.
            _nextDoorMaintenance = Time.time + 0.25f;
            bool alerted = _controller != null && _controller.SettlementAlertActive;
            if (alerted)
            {
                // Stray gates are shut even when this body has opened nothing itself.
                CloseStrayOpenDoors();
            }
            if (_openedDoors.Count == 0)
            {
                return;
            }

            Humanoid user = m_character as Humanoid;
            // The loop runs backwards so that RemoveAt does not shift entries still to be visited.
            for (int i = _openedDoors.Count - 1; i >= 0; i--)
            {
                OpenedDoor entry = _openedDoors[i];
                Door door = entry.Door;
                if (door == null || door.m_nview == null || !door.m_nview.IsValid())
                {
                    _openedDoors.RemoveAt(i);
                    continue;
                }
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                {
                    _openedDoors.RemoveAt(i);
                    continue; // someone has shut it already
                }
                // A hold is ignored while alerted, so a backtracked door can be shut at once
                // during an attack.
                if (!alerted && Time.time < entry.HoldUntil)
                {
                    // Held open for now, but not during an attack.
                    continue;
                }
                if (user == null || door.m_canNotBeClosed)
                {
                    continue;
                }
                // A short grace after opening before it may be shut again.
                if (Time.time - entry.OpenedAt < (alerted ? 0.35f : 0.8f))
                {
                    continue;
                }

                Vector3 fromDoor = transform.position - door.transform.position;
                float distance = Utils.DistanceXZ(transform.position, door.transform.position);
                float sideNow = Mathf.Sign(Vector3.Dot(door.transform.forward, fromDoor));
                // Side is the sign of the offset along the door's forward axis, taken against the
                // one recorded on opening. A change of sign means the body crossed the door's
                // plane, and the distance test keeps a body still leaning in the frame from
                // counting as through.
                bool passedThrough = entry.StartingSide != 0f && sideNow != 0f
                    && sideNow != entry.StartingSide
                    // and it has to have got there rather than been walked round
                    && distance > (alerted ? 0.9f : 1.35f);
                // The body stands clear once the door has been open 6s (2s when alerted) and the
                // body is more than 1.35m (0.9m) from it, whichever side it is on.
                bool standingClear = Time.time - entry.OpenedAt > (alerted ? 2f : 6f)
                    && distance > (alerted ? 0.9f : 1.35f);
                // Not through yet, a friendly at the door, or a route still going through it.
                if ((!passedThrough && !standingClear)
                    || CharacterNearDoor(door, 0.85f)
                    || AnyoneRoutedThrough(door))
                {
                    continue;
                }
                if (!door.CanInteract())
                {
                    continue;
                }
                // The entry is cleared only once the door reads shut; otherwise it is offered
                // again on the next pass.
                Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} closing a door");
                // This is recorded even if the door fails to shut, so reopening within 4s is
                // treated as backtracking either way.
                _lastClosed = door;
                _lastClosedAt = Time.time;
                door.Interact(user, false, false);
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                {
                    _openedDoors.RemoveAt(i);
                }
            }
        }

        /// <summary>True while any valid settler's door route passes through this door.</summary>
        private static bool AnyoneRoutedThrough(Door door)
        {
            foreach (SettlerController c in SettlerController.Instances)
            {
                if (c == null || !c.IsValidSettler || c.Ai == null)
                {
                    continue;
                }
                if (c.Ai.IsRoutedThrough(door))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>True while this settler's current door route passes through the given door.</summary>
        internal bool IsRoutedThrough(Door door)
        {
            return _doorRoute != null && _doorRoute.Door == door;
        }

        /// <summary>
        /// With settlement alerts on, shuts one open door near the body that it did not open
        /// itself and is not routed through, when no friendly stands at it.
        /// </summary>
        private void CloseStrayOpenDoors()
        {
            Humanoid user = m_character as Humanoid;
            if (user == null || Time.time < _nextDoorTry)
            {
                return;
            }
            Door[] doors = SceneObjectCache.Get<Door>(1f);
            for (int i = 0; i < doors.Length; i++)
            {
                Door door = doors[i];
                if (!LiveDoor(door) || door.m_canNotBeClosed)
                {
                    continue;
                }
                if (_doorRoute != null && _doorRoute.Door == door)
                {
                    continue;
                }
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                {
                    continue;
                }
                // Only doors close to the body.
                if (Utils.DistanceXZ(transform.position, door.transform.position) > AlertedDoorCloseRange)
                {
                    continue;
                }
                // Doors this body opened are left to their own timing and side rules.
                if (_openedDoors.Exists(entry => entry.Door == door))
                {
                    continue; // MaintainOpenedDoorsCore tracks this one
                }
                if (CharacterNearDoor(door, AlertedDoorHeldRadius))
                {
                    continue;
                }
                if (!door.CanInteract())
                {
                    continue;
                }
                // This shares the opening cooldown, so shutting a gate also holds off opening one
                // for 0.35s.
                _nextDoorTry = Time.time + 0.35f;
                Diagnostics.Navigation($"Innangard[ai]: {NavigationActor} shut a gate left standing open");
                door.Interact(user, false, false);
                // At most one gate is shut per call.
                return;
            }
        }

        /// <summary>
        /// The nearest open, closable door within reach and inside the settlement that nobody
        /// is routed through and no friendly stands at.
        /// </summary>
        internal bool TryFindOpenSettlementDoor(float reach, out Vector3 standAt)
        {
            standAt = Vector3.zero;
            Door nearest = null;
            float nearestDist = float.MaxValue;
            foreach (Door door in SceneObjectCache.Get<Door>(1f))
            {
                if (!LiveDoor(door) || door.m_canNotBeClosed)
                {
                    continue;
                }
                if (AnyoneRoutedThrough(door))
                {
                    continue;
                }
                if (!door.CanInteract())
                {
                    continue;
                }
                if (door.m_nview.GetZDO().GetInt(ZDOVars.s_state, 0) == 0)
                {
                    continue;
                }
                // A door in this settlement, not a door that happens to be near the body.
                if (_controller != null && !_controller.InSettlementArea(door.transform.position))
                {
                    continue;
                }
                float dist = Utils.DistanceXZ(transform.position, door.transform.position);
                // A tie with the current nearest keeps the earlier door.
                if (dist > reach || dist >= nearestDist)
                {
                    continue;
                }
                if (CharacterNearDoor(door, 1.2f))
                {
                    continue;
                }
                nearestDist = dist;
                nearest = door;
            }
            if (nearest == null)
            {
                return false;
            }
            standAt = nearest.transform.position;
            return true;
        }

        private bool CharacterNearDoor(Door door, float radius)
        {
            foreach (Character candidate in Character.GetAllCharacters())
            {
                if (candidate == null || candidate == m_character || candidate.IsDead())
                {
                    continue;
                }
                // Only friendlies count as standing in the way.
                if (BaseAI.IsEnemy(m_character, candidate))
                {
                    continue;
                }
                // This is a strict test, so a friendly exactly at the radius does not count.
                if (Utils.DistanceXZ(candidate.transform.position, door.transform.position) < radius)
                {
                    return true;
                }
            }
            return false;
        }

        private string DiagnosticIdentity
        {
            get
            {
                return "npc=" + NavigationDiagnostics.Q(NavigationActor)
                    + " npcId=" + GetInstanceID()
                    + " moverId=" + NavigationDiagnostics.Id(transform)
                    + " zdo=" + (m_nview != null && m_nview.IsValid()
                        ? m_nview.GetZDO().m_uid.ToString() : "invalid");
            }
        }

        internal void ForceNavigationCapture()
        {
            _diagForce = true;
            _diagProbe = true;
        }

        private void TraceNavigation(string kind, string data, float interval = 0f)
        {
            if (!NavigationDiagnostics.Enabled)
            {
                return;
            }
            // The rate limit is kept per instance and per kind, so one busy kind does not silence
            // another.
            if (interval > 0f && !NavigationDiagnostics.Permit(GetInstanceID() + ":" + kind, interval))
            {
                return;
            }
            NavigationDiagnostics.Event(kind, DiagnosticIdentity
                + " pos=" + NavigationDiagnostics.V(transform.position)
                + " " + data);
            // A wrong-floor event arms a probe for the next capture.
            if (kind.StartsWith("wrong-floor", StringComparison.Ordinal))
            {
                _diagProbe = true;
            }
        }

        private void TraceNavigationRequest(Vector3 point, float stop, bool run, float shifted, bool same, bool routed)
        {
            if (!NavigationDiagnostics.Enabled)
            {
                return;
            }
            _diagRequests++;
            if (!same)
            {
                _diagChanges++;
            }
            // && binds before ||, so any change of errand is logged. The same errand is logged
            // only when nudged over 0.25m, and at most every 2s.
            if (!same || shifted > 0.25f && NavigationDiagnostics.Permit(GetInstanceID() + ":nudge", 2f))
            {
                TraceNavigation("target", "old=" + NavigationDiagnostics.P(_requestedTarget)
                    + " new=" + NavigationDiagnostics.V(point)
                    + " shift=" + NavigationDiagnostics.F(shifted)
                    + " sameErrand=" + same
                    + " keepRoute=" + (same && routed)
                    + " stop=" + NavigationDiagnostics.F(stop)
                    + " run=" + run,
                    0.25f);
            }
        }

        private void CaptureNavigation(float dt, Vector3 desired, Vector3 paced, long began)
        {
            try
            {
                // Failures here are reported, not thrown, so a diagnostic fault never stops
                // movement. The report goes out at most every 15s per instance.
                CaptureNavigationCore(dt, desired, paced, began);
            }
            catch (Exception ex)
            {
                if (NavigationDiagnostics.Permit(GetInstanceID() + ":diagnostic-error", 15f))
                {
                    NavigationDiagnostics.Event("diagnostic-error", "npcId=" + GetInstanceID()
                        + " error=" + NavigationDiagnostics.Q(ex.ToString()));
                }
            }
        }
    }
}
