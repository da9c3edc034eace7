using System;
using Innangard;

using UnityEngine;

namespace Innangard.Jobs
{
    // A settler may follow its own player - clock them in with "Follow me",
    // one click. While following it delegates to Valheim's own follow AI:
    // being a settler does not change how well it follows. What it adds is
    // making sure it is never lost - if the vanilla follower stops closing it
    // is fetched.
    internal sealed class FollowerJob : ISettlerJob
    {
        public SettlerRole Role { get { return SettlerRole.Follower; } }

        private const float RunDistance = 10f;
        private const float TeleportDistance = 65f;
        private const float FormationReach = 25f;
        private const float SlotRunDistance = 3f;
        private const float CaughtUp = 4f;
        // Running towards a player it cannot reach is failing. Once its 3D
        // distance has not shrunk for this long - and it is not in or just out
        // of a fight - the route to the player is looked at.
        private const float LostGroundSeconds = 8f;
        // Even with a route open, this long without closing brings it over.
        private const float StuckAnywaySeconds = 30f;
        private float _fallingBehindSince;
        private float _lastFightTime;
        private const float FightGraceSeconds = 6f;
        private float _routeCheckedAt;
        private const float RouteRecheckSeconds = 3f;
        private Ship _boardedShip;
        private float _nextBoarding;

        // A blocked walk to the formation slot hands over to vanilla follow
        // for a while.
        private float _formationPausedUntil;
        private const float BoardingRetrySeconds = 2f;

        // The closest gap seen since it last caught up.
        private float _closest = float.MaxValue;

        // Route checks are rationed; the last answer is kept between them.
        private bool _routeOpen = true;
        private bool RouteLooksOpen(SettlerController s, Player target)
        {
            // The route is asked for at most once every 3 s, and the cached answer is returned
            // between asks. _routeCheckedAt starts at zero, so the first call normally asks.
            if (Time.time - _routeCheckedAt >= RouteRecheckSeconds) { _routeCheckedAt = Time.time; _routeOpen = CivilPathPlanner.HasRoute(s.Position, target.transform.position, s.PathAgentType); }
            return _routeOpen;
        }

        /// <summary>
        /// Clearing the pause lets a new follower try its formation slot at once instead of waiting
        /// out a pause left from an earlier spell.
        /// </summary>
        public void Enter(SettlerController s)
        {
            _formationPausedUntil = 0f;
            s.Seats.StopWaitingSit();
        }

        public void Exit(SettlerController s) { s.Follower.LeaveVanillaFollow(); }

        // While a ship carries the player the settler boards it and keeps a
        // seat aboard. Once the player has left the ship, a settler still
        // aboard is brought over to them.
        private bool SailWith(SettlerController s, Player target)
        {
            Ship ship = SettlerController.ShipCarrying(target);
            if (ship == null)
            {
                // If the player is ashore and the settler is still aboard, it is teleported to
                // them. _nextBoarding limits this to one try every 2 s; the same timer also spaces
                // boarding attempts.
                if (s.ShipAboard() != null && Time.time >= _nextBoarding) { _nextBoarding = Time.time + BoardingRetrySeconds; s.Seats.StopWaitingSit(); s.Follower.TeleportFollowerNear(target); }
                _boardedShip = null;
                return false;
            }
            // While the player is on a ship, vanilla follow is dropped. Boarding, seating and
            // TickAboard move the settler instead.
            s.Follower.LeaveVanillaFollow();
            if (!s.IsAboard(ship))
            {
                // Between boarding attempts it holds still, so a failed BoardShip is retried after
                // 2 s rather than every tick.
                if (Time.time < _nextBoarding)
                {
                    s.Hold();
                    s.SetStatus("$inn_doing_alongside_boarding");
                    return true;
                }
                _nextBoarding = Time.time + BoardingRetrySeconds;
                s.BoardShip(ship, target);
                _boardedShip = ship;
                s.SetStatus("$inn_doing_alongside_aboard");
                return true;
            }
            _boardedShip = ship;
            if (!s.Seats.SitAboard(ship)) { s.Hold(); }
            s.Follower.TickAboard(ship, target);
            s.SetStatus("$inn_doing_alongside_aboard");
            return true;
        }

        /// <summary>
        /// Order matters: ship first, then eating, then the stuck check, then the hard teleport,
        /// then formation. Each step that acts returns, so only one of them runs per tick.
        /// </summary>
        public void Tick(SettlerController s)
        {
            FollowerMode mode = s.Follower.CurrentFollowerMode;
            Player followed = s.FollowedPlayer;

            if (mode == FollowerMode.Following && followed != null)
            {
                if (SailWith(s, followed)) return;

                // While a threat is in sight it does not stop to eat, and a
                // fight only just over still keeps it out of formation.
                bool threatened = s.Ai.HasHostileTarget();
                if (threatened) _lastFightTime = Time.time;
                // A fight counts as recent for 6 s after the last tick that had a hostile target.
                // Formation and idle chatter wait until then.
                bool recentlyFought = threatened || (Time.time - _lastFightTime) < FightGraceSeconds;
                if (!threatened && s.Meals.TryFollowerEatForHealing()) return;

                float gap = s.DistanceTo3D(followed.transform.position);

                // Running after a player who can never be reached is the bug
                // this guards against: a chase that is not closing is not a
                // chase. Progress is measured against the closest gap seen.
                Vector3 formation;
                // Progress means beating the best gap by more than 1.5 m. For example, with
                // _closest at 20 m, a gap of 18.4 m resets the timer but 18.6 m does not. Anything
                // within 4 m always counts as caught up.
                if (gap <= CaughtUp || gap < _closest - 1.5f) { _closest = gap; _fallingBehindSince = Time.time; }
                else if (!recentlyFought && Time.time - _fallingBehindSince > LostGroundSeconds)
                {
                    float stuckFor = Time.time - _fallingBehindSince;
                    bool routeOpen = RouteLooksOpen(s, followed);
                    if (!routeOpen || stuckFor > StuckAnywaySeconds)
                    {
                        // No way through, or a way it has not managed to walk
                        // for long enough: bring it over.
                        Diagnostics.Log("Innangard[follower]: " + s.PanelName + " had not closed on its player for " + stuckFor.ToString("0") + "s at " + gap.ToString("0.0") + "m (" + (routeOpen ? "way through open, legs stuck" : "no way through") + "); brought it over");
                        s.Follower.TeleportFollowerNear(followed);
                        // Forgetting the closest gap makes the first gap after the teleport count
                        // as fresh progress.
                        _closest = float.MaxValue;
                        _fallingBehindSince = Time.time;
                        return;
                    }
                }

                // At 65 m it is teleported even during a fight. This check runs after the stuck
                // test, so the stuck test logs first when both apply.
                if (gap >= TeleportDistance) { s.Follower.TeleportFollowerNear(followed); return; }

                formation = s.Follower.FollowerFormationPosition(followed);
                // Under water is not a formation slot. A diving owner can move
                // along the surface while the follower keeps the slot's height;
                // "close enough" in planar XZ then leaves the settler standing
                // on the sea floor while the player talks at it from the waves.
                if (!recentlyFought && gap < FormationReach && SettlerFollower.CompanySize(followed) >= 2 && !WorkArea.Submerged(formation) && Time.time >= _formationPausedUntil)
                {
                    // Walk to the slot and then stand still: left to vanilla
                    // follow, a company of settlers shimmers in place beside
                    // the player.
                    s.Follower.LeaveVanillaFollow();
                    float slotDistance = Utils.DistanceXZ(s.Position, formation);
                    // Run only when the player runs or the slot is far off;
                    // close slots are walked.
                    if (slotDistance > 1.2f)
                    {
                        bool run = followed.IsRunning() || slotDistance > SlotRunDistance;
                        s.GoTo(formation, 0.6f, run, SettlerWork.TargetKind.Escort);
                        // A blocked path to the slot hands over to vanilla follow for 3 s
                        // (RouteRecheckSeconds), and then formation is tried again.
                        if (s.Ai.PathBlocked) { _formationPausedUntil = Time.time + RouteRecheckSeconds; s.Follower.EnterVanillaFollow(followed); }
                    }
                    else s.Hold();
                }
                else
                    // Far off, in or just out of a fight, alone with the player,
                    // or the slot under water - vanilla Following for each.
                    s.Follower.EnterVanillaFollow(followed);

                if (threatened)
                {
                    s.Follower.NoteCombatOrMove();
                    s.SetStatus(s.FindWeapon() != null ? "$inn_doing_alongside_defending" : "$inn_doing_need_weapon");
                }
                else
                {
                    // Atmosphere follows the body: nothing is said while the
                    // settler is still fighting for its breath, and the line,
                    // like the sit-down, waits until it has stopped.
                    if (!recentlyFought) { s.Follower.TickRoadAtmosphere(followed); s.Follower.TickFollowingIdle(followed); } else s.Follower.NoteCombatOrMove();
                    s.SetStatus(gap >= RunDistance ? "$inn_doing_alongside_hurrying" : "$inn_doing_alongside_walking");
                }
                return;
            }

            if (mode == FollowerMode.Waiting)
            {
                s.Follower.LeaveVanillaFollow();
                Vector3 post = s.Follower.FollowerWaitPosition;
                // It keeps 1.8 m of slack around the wait post so that small drift does not
                // restart the walk.
                if (s.DistanceTo(post) > 1.8f)
                {
                    s.Follower.ResetWaitingIdle();
                    s.GoTo(post, 1.1f, false, SettlerWork.TargetKind.WaitPost);
                    if (s.Ai.PathBlocked) s.Hold();
                }
                else
                {
                    s.Hold();
                    s.Follower.TickWaitingIdle();
                }
                s.SetStatus("$inn_doing_alongside_holding_spot");
                return;
            }

            // Every branch below is neither following a known player nor waiting, so vanilla
            // follow is always dropped first.
            s.Follower.LeaveVanillaFollow();
            // A following settler whose player is still connected but not yet
            // found waits where it is rather than going home.
            if (mode == FollowerMode.Following && SettlerController.IsPlayerConnected(s.Follower.FollowerTargetId))
            {
                s.Hold();
                s.SetStatus("$inn_doing_alongside_awaiting_player");
                return;
            }
            s.ReturnHomeIfIdle();
            // Within 4 m of home, the status tells whether it still belongs to a player or is
            // unclaimed.
            s.SetStatus(s.DistanceTo(s.Home) > 4f ? "$inn_doing_alongside_going_home" : (mode == FollowerMode.Following ? "$inn_doing_alongside_awaiting_player" : "$inn_doing_alongside_unclaimed"));
        }
    }
}
