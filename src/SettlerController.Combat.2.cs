using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        private Vector3 NearestWayOut(Vector3 towards)
        {
            // A second rescue within 120 seconds of the last one counts as a repeat. The stamp is
            // updated on every call, so two lifts 100s apart and a third 100s later are all
            // repeats.
            bool repeat = Time.time - _rescuedAt <= 120f;
            _rescuedAt = Time.time;
            if (repeat)
            {
                Diagnostics.Log("Innangard[rescue]: " + PanelName + " is stuck again within "
                                + $"{120f:0}s of the last "
                                + "lift; taking it all the way back rather than setting it down beside "
                                + "the same trouble");
                // On a repeat lift the NPC goes straight to the target point itself, with no
                // nearby spot tried first.
                return CivilPathPlanner.TryProjectWalkPoint(towards, transform, out Vector3 spot, false)
                    ? spot : towards;
            }
            // The distances are tried from nearest to farthest, so the smallest lift that leaves a
            // route open wins.
            float[] ranges = { 5f, 10f, StoragePostMaxHold, 50f };
            Vector3 pos = transform.position;
            Vector3 away = towards - pos;
            away.y = 0f;
            // When the NPC already stands almost on top of the target (under 0.1m flat), there is
            // no usable direction, so its facing is used instead.
            Vector3 outward = away.sqrMagnitude > 0.01f ? away.normalized : transform.forward;
            float available = Utils.DistanceXZ(pos, towards);
            foreach (float wanted in ranges)
            {
                // The step is never longer than the flat distance to the target, so a spot is
                // never picked beyond where the NPC is going. With the target 8m away, the 10m and
                // longer rings all collapse to 8m.
                float range = Mathf.Min(wanted, available);
                for (int i = 0; i < 6; i++)
                {
                    // Integer division pairs the tries into a fan around the outward direction.
                    // For i = 0..5 the angles are 0, -30, 30, -60, 60 and -90 degrees, so straight
                    // ahead is tried first and then alternating sides.
                    float angle = (i + 1) / 2 * 30f * (i % 2 == 0 ? 1f : -1f);
                    Vector3 dir = Quaternion.Euler(0f, angle, 0f) * outward;
                    if (!CivilPathPlanner.TryProjectWalkPoint(pos + dir * range, transform,
                            out Vector3 spot, false) || WorkArea.Submerged(spot))
                        continue;
                    // A spot only counts if a route from it to the target exists. Otherwise the
                    // NPC would be set down into another dead end.
                    if (!CivilPathPlanner.HasRoute(spot, towards, _ai.m_pathAgentType)) continue;
                    Diagnostics.Log($"Innangard[rescue]: lifted {PanelName} {range:0}m rather than "
                                    + $"all the way back");
                    return spot;
                }
            }
            // When no ring gives a usable spot, the target itself is used, projected onto walkable
            // ground when possible.
            return CivilPathPlanner.TryProjectWalkPoint(towards, transform, out Vector3 any, false)
                ? any : towards;
        }

        /// <summary>Lifts an NPC out of a spot it has stopped making progress from: standing still,
        /// or getting no closer to where it is going, for longer than the configured patience, or
        /// shut in where every route search ends at once.</summary>
        private void WatchForBeingStuck(in SettlerIntent intent)
        {
            if (!Valid || !_nview.IsOwner() || _body == null) return;
            // While steering, attached, sitting, sleeping or seated at a meal the NPC is meant to
            // be still. All timers and baselines are reset, so the time spent here never counts
            // toward a rescue once it moves again.
            if (_helmShip != null || _body.IsAttached() || _body.IsSitting() || Rest._sleeping
                || Meals._mealSitting || Seats._waitingSitting)
            {
                _stuckTravelGoal = null;
                _stuckMeasuredGoal = null;
                _stuckFrom = transform.position;
                _stuckBest = float.MaxValue;
                _stuckSince = Time.time;
                _stillFrom = transform.position;
                _stillSince = Time.time;
                return;
            }
            float patience = InnConfig.StuckRescueSeconds != null ? InnConfig.StuckRescueSeconds.Value : 60f;
            // A caravan member is moved with its caravan, so it is never judged stuck on its own.
            // The watch is reset the same way.
            if (CaravanOf != ZDOID.None)
            {
                _stuckTravelGoal = null;
                _stuckMeasuredGoal = null;
                _stuckFrom = transform.position;
                _stuckBest = float.MaxValue;
                _stuckSince = Time.time;
                _stillFrom = transform.position;
                _stillSince = Time.time;
                return;
            }
            if (intent.HasDestination)
            {
                // A destination is remembered for 10 seconds after the intent stops naming one. A
                // brief gap in the intent therefore does not drop the goal being measured.
                _stuckTravelGoal = intent.Destination;
                _stuckTravelUntil = Time.time + 10f;
            }
            bool recentTravel = _stuckTravelGoal.HasValue && Time.time <= _stuckTravelUntil;
            Player followed = ActiveFollowTarget ?? Innangard.Trade.RoadCrew.LeaderOf(this);
            Vector3 holder = followed != null ? followed.transform.position : Home;
            float holderDist = Utils.DistanceXZ(transform.position, holder);
            Character hostile = intent.Kind == IntentKind.Fight && _ai != null
                ? _ai.HostileTarget : null;
            // Marooned means farther from its player or home than both the core radius and the
            // work radius, outside every work area, and not fighting. Such an NPC is always
            // expected to be heading somewhere.
            bool marooned = holderDist > Mathf.Max(SettlementCoreRadius,
                    InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f)
                && hostile == null && !IsInWorkArea(transform.position);
            bool walledIn = Time.time < _homeUnreachableUntil;
            bool needsArrival = intent.HasDestination || recentTravel
                || intent.Kind == IntentKind.Fight || intent.Kind == IntentKind.Survive
                || marooned || walledIn || RootedTooLong;
            // With rescue turned off (patience zero or below) or nothing to reach, both clocks
            // restart here. A later goal then starts with a full patience.
            if (patience <= 0f || !needsArrival)
            {
                _stuckTravelGoal = null;
                _stuckMeasuredGoal = null;
                if (NavigationDiagnostics.Permit("rescue-idle:" + GetInstanceID(), 10f))
                    NavigationDiagnostics.Event("rescue-reset",
                        "npc=" + NavigationDiagnostics.Q(PanelName)
                        + " npcId=" + GetInstanceID()
                        + " pos=" + NavigationDiagnostics.V(transform.position)
                        + " reason=" + (patience <= 0f ? "disabled" : "no-destination")
                        + " intent=" + intent.Kind
                        + " rooted=" + RootedTooLong
                        + " marooned=" + marooned
                        + " walledIn=" + walledIn);
                _stuckFrom = transform.position;
                _stuckBest = float.MaxValue;
                _stuckSince = Time.time;
                _stillFrom = transform.position;
                _stillSince = Time.time;
                return;
            }
            // The goal is picked in priority order: the intent's destination, then the remembered
            // recent destination, then the intent's target (not when marooned), then the hostile,
            // then the player or home.
            Vector3 goal = intent.HasDestination ? intent.Destination
                : recentTravel ? _stuckTravelGoal.Value
                : intent.Target != null && !marooned ? intent.Target.transform.position
                : hostile != null ? hostile.transform.position : holder;
            // If the goal moves more than 3m, the progress measure starts over. Otherwise a chase
            // after a wandering target would be judged against a stale best distance.
            if (!_stuckMeasuredGoal.HasValue
                || Vector3.Distance(_stuckMeasuredGoal.Value, goal) > 3f)
            {
                _stuckMeasuredGoal = goal;
                _stuckBest = float.MaxValue;
                _stuckFrom = transform.position;
                _stuckSince = Time.time;
            }
            float closing = Utils.DistanceXZ(transform.position, goal);
            if (NavigationDiagnostics.Permit("rescue-watch:" + GetInstanceID(), 5f))
                NavigationDiagnostics.Event("rescue-watch",
                    "npc=" + NavigationDiagnostics.Q(PanelName)
                    + " npcId=" + GetInstanceID()
                    + " pos=" + NavigationDiagnostics.V(transform.position)
                    + " goal=" + NavigationDiagnostics.V(goal)
                    + " intent=" + intent.Kind
                    + " hasDestination=" + intent.HasDestination
                    + " recentTravel=" + recentTravel
                    + " closing=" + NavigationDiagnostics.F(closing)
                    + " dy=" + NavigationDiagnostics.F(goal.y - transform.position.y)
                    + " best=" + NavigationDiagnostics.F(_stuckBest)
                    + " noProgressSeconds=" + NavigationDiagnostics.F(Time.time - _stuckSince)
                    + " stationarySeconds=" + NavigationDiagnostics.F(Time.time - _stillSince)
                    + " patience=" + NavigationDiagnostics.F(patience)
                    + " rooted=" + RootedTooLong
                    + " marooned=" + marooned
                    + " walledIn=" + walledIn);
            // Arrival needs both 3m flat and 1.9m of height. A goal on the floor above or below
            // does not count as reached.
            bool arrived = closing <= 3f && Mathf.Abs(goal.y - transform.position.y) <= 1.9f;
            // A fighter within 30m of its foe counts as arrived, since circling in combat is not
            // being stuck.
            if (hostile != null && closing <= 30f) arrived = true;
            if (Watch.OnWatchPost && Utils.DistanceXZ(transform.position, Watch.WatchPostSpot) <= 3f)
                arrived = true;
            if (arrived)
            {
                // On arrival both the stationary clock and the progress clock restart, and the
                // best distance becomes the current one.
                _stillFrom = _stuckFrom = transform.position;
                _stillSince = _stuckSince = Time.time;
                _stuckBest = closing;
                return;
            }
            // Moving more than 1.5m flat counts as not standing still. Shuffling on the spot keeps
            // the stationary clock running.
            if (Utils.DistanceXZ(transform.position, _stillFrom) > 1.5f)
            {
                _stillFrom = transform.position;
                _stillSince = Time.time;
            }
            // A settler shut in by walls cannot walk out of this: every route search from where it
            // stands ends straight away, so it is lifted out without waiting on its patience.
            bool walled = CivilPathPlanner.EnclosedFor(transform) >= 12f;
            // A rescue is due once the NPC has stood still for the full patience, or at once when
            // it is walled in.
            bool needRescue = Time.time - _stillSince >= patience || walled;
            // An NPC that is walking along a planned route is not wedged just because no
            // goal-distance progress has been made yet.
            if (!walled)
            {
                // The second argument also counts the case where only the no-progress clock has
                // run out.
                bool deferRescue = ShouldDeferStuckRescueForRoute(_ai != null && _ai.RouteMovingAlong,
                    needRescue || Time.time - _stuckSince >= patience);
                if (deferRescue)
                {
                    // While deferring, every baseline is taken from the current position, so the
                    // patience starts over once the route ends.
                    _stuckMeasuredGoal = goal;
                    _stuckBest = closing;
                    _stuckFrom = _stillFrom = transform.position;
                    _stuckSince = _stillSince = Time.time;
                    if (NavigationDiagnostics.Permit("rescue-route-grace:" + GetInstanceID(), 10f))
                        NavigationDiagnostics.Event("rescue-route-grace",
                            "npc=" + NavigationDiagnostics.Q(PanelName)
                            + " npcId=" + GetInstanceID()
                            + " goal=" + NavigationDiagnostics.V(goal)
                            + " closing=" + NavigationDiagnostics.F(closing));
                    return;
                }
            }
            if (!needRescue)
            {
                // The distance falling is what breaks a rut - not the body having moved somewhere.
                // Only getting 2m closer counts as progress.
                if (closing < _stuckBest - 2f)
                {
                    _stuckBest = closing;
                    _stuckFrom = transform.position;
                    _stuckSince = Time.time;
                    return;
                }
                // Returning here is the only path where the no-progress clock alone has not yet
                // run out.
                if (Time.time - _stuckSince < patience) return; // given time to get closer
            }
            Vector3 here = transform.position;
            if (NavigationDiagnostics.Enabled)
                NavigationDiagnostics.Event("rescue-trigger",
                    "npc=" + NavigationDiagnostics.Q(PanelName)
                    + " npcId=" + GetInstanceID()
                    + " pos=" + NavigationDiagnostics.V(here)
                    + " goal=" + NavigationDiagnostics.V(goal)
                    + " intent=" + intent.Kind
                    + " wedged=" + needRescue
                    + " closing=" + NavigationDiagnostics.F(closing)
                    + " noProgressSeconds=" + NavigationDiagnostics.F(Time.time - _stuckSince)
                    + " stationarySeconds=" + NavigationDiagnostics.F(Time.time - _stillSince));
            // How far the NPC wandered since its last progress. The hazard is centred halfway
            // between that point and here.
            float carried = Utils.DistanceXZ(_stuckFrom, here);
            Vector3 blockedAt = (_stuckFrom + here) * 0.5f;
            _stuckTravelGoal = null;
            _stuckMeasuredGoal = null;
            _stuckFrom = here;
            _stuckBest = float.MaxValue;
            _stuckSince = Time.time;
            _stillFrom = here;
            _stillSince = Time.time;
            Diagnostics.Log("Innangard[rescue]: " + PanelName
                + (walled ? $" is shut in - every route search from where it stands has ended within a few square metres for {CivilPathPlanner.EnclosedFor(transform):0}s"
                   : needRescue ? $" never left the spot it was standing on for {patience:0}s"
                   : $" got no closer to where it was going for {patience:0}s")
                + $" (drifted {carried:0.0}m); carried it back");
            // A trap near home but outside the settlement is remembered as a hazard around the
            // spot where the NPC got stuck.
            CivilPathPlanner.ForgetEnclosure(transform);
            // A hazard is only recorded for an NPC that is not following, is within 200m of home,
            // and whose stuck spot and drift midpoint both lie outside the settlement. The radius
            // grows with the drift: drifting 10m gives 10m, and no drift gives 5m.
            if (followed == null && Utils.DistanceXZ(here, Home) <= 200f
                && !InSettlementArea(here) && !InSettlementArea(blockedAt))
                SettlementHazards.Remember(Home, OwnerId, blockedAt,
                    carried * 0.5f + 5f);
            // Movement, hostility, sleep and waiting seats are all cleared before the move.
            // Nothing then carries the NPC straight back to the old spot.
            _ai?.ClearMove();
            _ai?.ClearHostileTarget();
            Rest.StopSleep();
            Seats.StopWaitingSit();
            // A follower is put back beside its player; anyone else is set down at the nearest
            // way out toward home.
            if (followed != null) Follower.TeleportFollowerNear(followed);
            else Follower.PlaceFollowerAt(NearestWayOut(holder) + Vector3.up * 0.35f);
            SayMoment("rescued");
        }

        /// <summary>The ship this NPC is aboard, if any.</summary>
        internal Ship ShipAboard()
        {
            foreach (Ship ship in AfloatNow()) if (IsAboard(ship)) return ship;
            return null;
        }

        /// <summary>The ship a player is currently aboard - standing on it, or afloat with them
        /// inside.</summary>
        internal static Ship ShipCarrying(Player player)
        {
            if (player == null) return null;
            Ship own = player.GetStandingOnShip();
            // A player standing on a ship wins over the boat-volume search.
            if (own != null) return own;
            foreach (Ship ship in AfloatNow()) if (ship.IsPlayerInBoat(player)) return ship;
            return null;
        }

        /// <summary>Valheim's live ship list. Ship.Instances is a list of IMonoUpdater, so it has to
        /// be filtered back to Ship before its fields are reachable.</summary>
        private static IEnumerable<Ship> AfloatNow()
        {
            foreach (IMonoUpdater updater in Ship.Instances)
                if (updater is Ship ship && ship != null) yield return ship;
        }

        /// <summary>Standing on its deck, or simply within its float collider box.</summary>
        internal bool IsAboard(Ship ship)
        {
            if (ship == null) return false;
            if (_body != null && _body.GetStandingOnShip() == ship) return true;
            return InsideHull(ship, transform.position, 0f);
        }

        /// <summary>Whether a world point is inside a ship's float collider box, shrunk sideways by
        /// the margin, with a metre of slack below the box and three above it.</summary>
        private static bool InsideHull(Ship ship, Vector3 position, float margin)
        {
            BoxCollider box = ship.m_floatCollider;
            if (box == null) return false;
            // The point is taken into the collider's local space and made relative to its centre,
            // so the size comparisons work however the ship pitches or turns.
            Vector3 local = box.transform.InverseTransformPoint(position) - box.center;
            Vector3 half = box.size * 0.5f;
            // The margin only shrinks the sides. Height allows 1m below the box and 3m above it,
            // so a body standing on deck still counts.
            return Mathf.Abs(local.x) <= half.x - margin
                && Mathf.Abs(local.z) <= half.z - margin
                && local.y > -half.y - 1f
                && local.y < half.y + 3f;
        }

        /// <summary>Puts the NPC on a ship's deck: placed there, moving with it, standing still.</summary>
        internal void BoardShip(Ship ship, Player target)
        {
            if (!Valid || !_nview.IsOwner() || ship == null || target == null) return;
            // The boarding point is dropped onto the ship's own surface before anything is moved.
            Vector3 deck = DeckUnder(ship, SettlerFollower.DeckPosition(ship, target));
            Hold();
            StandUpToMove();
            transform.position = deck;
            // The ZDO position is set together with the transform, so the new place is the one
            // that is synced.
            _nview.GetZDO().SetPosition(deck);
            if (_body != null && _body.m_body != null)
            {
                _body.m_body.position = deck;
                // Velocity can only be written to a non-kinematic body. The ship's velocity is
                // matched, so the body does not slide off on the first frame.
                if (!_body.m_body.isKinematic)
                    _body.m_body.linearVelocity = ship.m_body != null
                        ? ship.m_body.linearVelocity : UnityEngine.Vector3.zero;
            }
            _deckShip = ship;
            // The spot is stored in the ship's local space, so MaintainDeck can follow the ship as
            // it moves and turns.
            _deckLocal = ship.transform.InverseTransformPoint(deck);
            Diagnostics.Log("Innangard[follower]: " + PanelName + " boarded "
                + ship.gameObject.name + " with " + target.GetPlayerName());
        }

        /// <summary>Keeps an NPC on the deck spot it boarded at, every tick it is aboard, with its
        /// gravity off and its movement stopped, and lets go of the deck once it should no longer
        /// ride.</summary>
        private void MaintainDeck()
        {
            if (_deckShip == null) return;
            Player target = FollowedPlayer;
            // The checks run in order and the first reason that applies is the one logged. A null
            // result means the NPC stays aboard.
            string reason = _helmShip != null ? "took the helm"
                : !Valid || IsRespawning ? "is not in the world"
                : Role != SettlerRole.Follower ? "is no longer a follower"
                : _deckShip.m_nview == null || !_deckShip.m_nview.IsValid() ? "the ship is gone"
                : target == null || !_deckShip.IsPlayerInBoat(target) ? "its player is not aboard"
                : null;
            if (reason != null) { LeaveDeck(reason); return; }
            // At a meal the seat holds the body, so the deck pin is not applied.
            if (Meals._mealSitting) return;
            Vector3 deck = _deckShip.transform.TransformPoint(_deckLocal);
            transform.position = deck;
            Character body = _body;
            if (body == null) return;
            if (body.m_body != null)
            {
                body.m_body.position = deck;
                if (!body.m_body.isKinematic) body.m_body.linearVelocity = Vector3.zero;
                // Gravity is switched off while pinned, and LeaveDeck gives it back. Without that
                // the body would sink through the deck between ticks.
                body.m_body.useGravity = false;
            }
            body.m_currentVel = Vector3.zero;
            body.m_moveDir = Vector3.zero;
            ZSyncAnimation anim = body.m_zanim;
            if (anim != null)
            {
                // Zeroing the animation speeds stops the walk cycle while the body rides along.
                anim.SetFloat(ForwardSpeedHash, 0f);
                anim.SetFloat(SidewaySpeedHash, 0f);
                anim.SetFloat(TurnSpeedHash, 0f);
            }
        }

        /// <summary>Ends the deck relationship, logs why, and gives the body its gravity back
        /// unless it is sitting at a meal. Does nothing when there is no deck.</summary>
        private void LeaveDeck(string why)
        {
            if (_deckShip == null) return;
            Diagnostics.Log("Innangard[follower]: " + PanelName + " left the deck of "
                + (_deckShip != null ? _deckShip.gameObject.name : "a ship") + " - " + why);
            _deckShip = null;
            Character body = _body;
            // At a meal gravity stays off; the seat owns the body.
            if (body != null && body.m_body != null && !Meals._mealSitting) body.m_body.useGravity = true;
        }

        /// <summary>The first surface of the ship found looking down onto a boarding point, or the
        /// point itself when no part of the ship is hit.</summary>
        private static Vector3 DeckUnder(Ship ship, Vector3 point)
        {
            // The ray starts 1.5m above the point and reaches 4m, so it covers 2.5m below the
            // point.
            RaycastHit[] hits = Physics.RaycastAll(point + Vector3.up * 1.5f, Vector3.down, 4f,
                Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            Vector3 top = point;
            foreach (RaycastHit h in hits)
            {
                // RaycastAll returns hits in no set order, so the nearest hit that belongs to this
                // ship is chosen here.
                if (h.collider == null || h.collider.GetComponentInParent<Ship>() != ship) continue;
                // The 0.05m lift keeps the feet from starting inside the deck collider.
                if (h.distance < best) { best = h.distance; top = h.point + Vector3.up * 0.05f; }
            }
            return top;
        }

        /// <summary>Turns the NPC toward a point without a target and without walking there.</summary>
        internal void FaceTowards(Vector3 point)
        {
            if (_body == null || _ai == null || _ai.HasHostileTarget()) return;
            Vector3 d = new Vector3(point.x - transform.position.x, 0f,
                                    point.z - transform.position.z);
            // A point less than 0.1m away flat gives no usable direction, so the call is ignored.
            if (d.sqrMagnitude < 0.01f) return;
            _facing = d.normalized;
            _facingUntil = Time.time + 1f; // a moving player re-points it; a vanished one lets go
        }

        /// <summary>Feels a blow that connected with this NPC's guard. Enough taken within a few
        /// seconds of each other break the guard for a while.</summary>
        internal void NoteBlockedHit()
        {
            // Blows more than 3 seconds apart start the count again.
            if (Time.time - _lastBlockedAt > 3f) _blocksTaken = 0;
            _lastBlockedAt = Time.time;
            GainCombatSkill(Time.time < _parryUntil ? 12f : 6f);  // a parry proves the skill far faster than a shield does
            _parryUntil = 0f;                  // a parry either landed or did not - it never carries over
            // Level-scaled: a fresh levy crumbles where a veteran line holds yard by yard.
            int holdsFor = SettlerSkills.GuardBlows(CombatLevel);
            // The count is raised before the comparison. With GuardBlows at 3, the third blow
            // within the window breaks the guard.
            if (++_blocksTaken < holdsFor) return;
            _blocksTaken = 0;
            Watch._guardBrokenUntil = Time.time + SettlerSkills.GuardRecovery(CombatLevel);
            Diagnostics.Log($"Innangard[block]: {PanelName} lost its guard after {holdsFor} blows");
        }

        /// <summary>Raises the guard against a blow already on its way. Whether it is timed well
        /// enough to count as a parry depends on combat skill (SettlerSkills.ParryChance).</summary>
        internal void TryParry()
        {
            if (_body == null || !Watch.HasGuard || Time.time < Watch._guardBrokenUntil
                || _body.InAttack() || Time.time < _nextParryAttempt) return;
            _nextParryAttempt = Time.time + 0.6f;
            _blockUntil = Time.time + 0.6f;
            if (UnityEngine.Random.value > SettlerSkills.ParryChance(CombatLevel)) return;
            _parryUntil = Time.time + 0.35f;
            Diagnostics.Log("Innangard[block]: " + PanelName + " timed its guard against an incoming blow");
        }

        /// <summary>Asks the NPC to creep rather than walk for the next second; callers repeat it
        /// for as long as they want it.</summary>
        internal void Sneak()
        {
            _sneakUntil = Time.time + 1f;
        }

        /// <summary>Keeps the body's crouch in step with whether the NPC is sneaking, and never
        /// while it sleeps or sits at a meal.</summary>
        private void MaintainSneak()
        {
            if (_body == null) return;
            // Crouching is never wanted while sleeping or sitting at a meal, even when sneaking
            // was asked for.
            bool want = IsSneaking && !Rest._sleeping && !Meals._mealSitting;
            // SetCrouch is only called on a change, not every tick.
            if (want != _body.IsCrouching()) _body.SetCrouch(want);
        }

        /// <summary>Keeps turning toward the point set by FaceTowards until the window runs out, or
        /// the NPC sleeps, sits at a meal or gets a hostile target.</summary>
        private void MaintainFacing()
        {
            if (_facing == null) return;
            if (Time.time >= _facingUntil || Rest._sleeping || Meals._mealSitting ||
                (_ai != null && _ai.HasHostileTarget()))
            {
                _facing = null;
                return;
            }
            Vector3 d = _facing.Value;
            _body.SetLookDir(d, 0f); // the head already tracked it - this is the turn of the body
            // The body turns at most 120 degrees per second, so a turn never snaps.
            transform.rotation = Quaternion.RotateTowards(transform.rotation,
                                                          Quaternion.LookRotation(d),
                                                          120f * Time.deltaTime);
        }

        /// <summary>True once the gap after the previous swing has passed.</summary>
        internal bool CanSwing() => Time.time >= _nextSwing;

        /// <summary>Any built piece carrying WearNTear between the eye and a point. Colliders of the
        /// target itself do not count. The piece's name is returned for the caller's report.</summary>
        private static bool BuiltBetween(Vector3 eye, Vector3 point, Character target,
            out string what)
        {
            what = null;
            Vector3 delta = point - eye;
            float len = delta.magnitude;
            // Under 0.3m there is no direction worth casting along.
            if (len < 0.3f) return false;  // on top of the thing - there is nothing to be between
            int count = Physics.RaycastNonAlloc(eye, delta / len, BuiltHits, len,
                LayerMask.GetMask("piece"), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Collider col = BuiltHits[i].collider;
                // Colliders belonging to the target are skipped, so a built target such as a
                // structure creature does not block itself.
                if (col == null || (target != null && col.transform.IsChildOf(target.transform))) continue;
                Piece piece = col.GetComponentInParent<Piece>();
                // Only pieces with WearNTear count, so decorations and pieces that cannot be
                // damaged do not stop a blow.
                if (piece != null && piece.GetComponent<WearNTear>() != null) { what = piece.gameObject.name; return true; }
            }
            return false;
        }

        /// <summary>Whether a piece carrying WearNTear stands between this NPC's eye and the
        /// target's centre - the bar to a melee strike.</summary>
        internal bool BladeWalledFrom(Character target)
        {
            return target != null && _body != null
                && BuiltBetween(_body.GetEyePoint(), target.GetCenterPoint(), target, out _);
        }

        /// <summary>Faces a point and swings the equipped weapon once. A melee blow at a creature
        /// with a built piece in the way is held back and tried again shortly.</summary>
        /// <param name="target">The creature being struck, or none for work.</param>
        internal void FaceAndSwing(Vector3 point, bool allowTerrainHit = true,
            Character target = null)
        {
            Vector3 toPoint = point - _body.GetEyePoint();
            if (toPoint.sqrMagnitude > 0.001f) _body.SetLookDir(toPoint.normalized);
            Vector3 flat = new Vector3(point.x - transform.position.x, 0f, point.z - transform.position.z);
            if (flat.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation,
                                                              Quaternion.LookRotation(flat),
                                                              40f);
            ItemDrop.ItemData weapon = _body.GetCurrentWeapon();
            bool fighting = target != null;
            // A melee blow cannot land through a built piece, so it is held and judged again after
            // a short wait rather than wasted. Bows are not held back.
            if (fighting && weapon != null && weapon.m_shared.m_itemType
                    != ItemDrop.ItemData.ItemType.Bow)
            {
                if (BuiltBetween(_body.GetEyePoint(), point, target, out string struck))
                {
                    // A held blow is judged again after 0.5 seconds rather than after a full swing
                    // interval.
                    _nextSwing = Time.time + 0.5f;
                    if (Diagnostics.Enabled && Time.time >= _nextWallSwingReport)
                    {
                        _nextWallSwingReport = Time.time + 5f;
                        Diagnostics.Log("Innangard[combat]: " + PanelName + " holds its blow at "
                            + target.name + " - " + struck + " is in the way");
                    }
                    return;
                }
            }
            // A fighting swing is shortened by combat level. A 1.5s interval with a multiplier of
            // 1.2 becomes 1.25s. Work swings are never shortened this way.
            _nextSwing = Time.time + SwingInterval(weapon) / (fighting ? SettlerSkills.Multiplier(CombatLevel) : 1f);
            if (fighting) GainCombatSkill(4.0f);
            else GainWorkSkill(1.0f);
            // With terrain hits disallowed, the weapon's attack is kept off the ground for this one
            // swing and restored afterwards.
            Attack atk = weapon != null ? weapon.m_shared.m_attack : null;
            bool mineralSwing = atk != null ? atk.m_hitTerrain : false;
            bool strikeTarget = atk != null && !allowTerrainHit;
            // The weapon's shared attack is changed for this one swing only.
            if (strikeTarget) atk.m_hitTerrain = false;
            bool started;
            // The finally block puts the terrain flag back even if StartAttack throws, so the
            // shared item data is never left changed.
            try { started = _body.StartAttack(target, false); }
            finally { if (strikeTarget) atk.m_hitTerrain = mineralSwing; }
            if (weapon != null && weapon.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow)
            {
                Vector3 toTarget = toPoint.sqrMagnitude > 0.001f ? toPoint.normalized : transform.forward;
                Vector3 aim = _body.GetLookDir(); // live view direction at release
                Vector3 pre = _body.GetAimDir(_body.GetEyePoint()); // the aim direction from the eye
                Diagnostics.Log($"Innangard[shot]: started={started} "
                    + $"target={(target != null ? target.name : "none")} "
                    + $"dist={Vector3.Distance(_body.GetEyePoint(), point):0.0} "
                    + $"aimOff={Vector3.Angle(toTarget, aim):0.0}deg "
                    + $"preReleaseOff={Vector3.Angle(toTarget, pre):0.0}deg "
                    + $"mode={CurrentWeaponMode} blade={(FindMeleeWeapon() != null ? "yes" : "none")} "
                    + $"targetHp={(target != null ? target.GetHealth() : 0f):0} "
                    + $"ammo={AmmoCount(weapon)}");
            }
            else Diagnostics.Log($"Innangard[work]: swing StartAttack={started} terrain={allowTerrainHit} "
                + $"fighting={fighting} weapon={(weapon != null ? weapon.m_shared.m_name : "none")} "
                + $"owns={(FindWeapon() != null ? FindWeapon().m_shared.m_name : "none")}");
        }

        /// <summary>Seconds between swings with a weapon: its own AI attack interval, or a default
        /// by weapon skill when it has none, divided by the swing speed and kept between half a
        /// second and four.</summary>
        internal float SwingInterval(ItemDrop.ItemData weapon)
        {
            if (weapon?.m_shared == null) return DefaultSwingInterval;
            float spread = weapon.m_shared.m_aiAttackInterval;
            // An interval of 0.05s or less is treated as unset, and a default by skill is used
            // instead.
            if (spread <= 0.05f)
            {
                spread = weapon.m_shared.m_skillType switch
                {
                    Skills.SkillType.Knives => 0.95f,
                    Skills.SkillType.Swords => 1.35f,
                    Skills.SkillType.Axes => 1.5f,
                    Skills.SkillType.Spears => 1.5f,
                    Skills.SkillType.Clubs => 1.7f,
                    Skills.SkillType.Polearms => 2.1f,
                    Skills.SkillType.Bows => 2.0f,
                    Skills.SkillType.Crossbows => 2.6f,
                    Skills.SkillType.Pickaxes => 1.8f,
                    _ => DefaultSwingInterval,
                };
                // Two-handed melee weapons recover a little slower.
                if (IsTwoHandedWeapon(weapon) && weapon.m_shared.m_itemType
                    != ItemDrop.ItemData.ItemType.Bow)
                    spread += 0.25f;
            }
            // The speed multiplier is floored at 0.25, and the result is kept between 0.5 and 4
            // seconds. A 1.5s interval at speed 0.1 becomes 1.5/0.25 = 6, clamped to 4. At speed 2
            // it becomes 0.75.
            return Mathf.Clamp(spread / Mathf.Max(0.25f, SwingSpeedMultiplier),
                               0.5f, 4f);
        }
    }
}
