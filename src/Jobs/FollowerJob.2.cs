/*
 * Runs a follower settler one tick at a time. It holds a set wait spot, follows its player, or
 * goes home or waits when there is no player to follow. While following, Tick tries these steps in
 * order and stops at the first that takes over: the ship handling in SailWith, eating to heal, a
 * rescue teleport when the settler is stuck, a teleport when it is too far away, and finally
 * walking to a formation slot or using vanilla follow. Progress, fight and boarding times are kept
 * in fields between ticks, so one instance's state carries from tick to tick.
 */
using UnityEngine;

namespace Innangard.Jobs;

internal sealed class FollowerJob : ISettlerJob
{
    public SettlerRole Role => SettlerRole.Follower;

    /// <summary>
    /// Used only to pick the status text: under 10 m reads as walking, anything further as
    /// hurrying.
    /// </summary>
    private const float RunDistance = 10f;

    /// <summary>
    /// At 65 m or more from its player the follower is teleported beside it, whether or not it was
    /// still closing in.
    /// </summary>
    private const float TeleportDistance = 65f;

    private const float FormationReach = 25f;

    private const float SlotRunDistance = 3f;

    /// <summary>
    /// Within 4 m the follower counts as caught up, and its progress record and timer are reset
    /// every tick.
    /// </summary>
    private const float CaughtUp = 4f;

    /// <summary>
    /// After 8 s without closing in, the route is checked. A missing route brings an immediate
    /// teleport, and after 30 s the settler is teleported even with a route.
    /// </summary>
    private const float LostGroundSeconds = 8f;

    private const float StuckAnywaySeconds = 30f;

    private const float RouteRecheckSeconds = 3f;

    /// <summary>
    /// Combat mode lasts for 6 s after the last hostile target, which keeps stuck rescues and
    /// formation slots off during that time.
    /// </summary>
    private const float FightGraceSeconds = 6f;

    /// <summary>
    /// The time progress towards the player was last made; the stuck check measures from here.
    /// </summary>
    private float _fallingBehindSince;

    private float _lastFightTime;

    private float _routeCheckedAt;

    private bool _routeOpen = true;

    /// <summary>
    /// Caches the path planner's answer and refreshes it at most every 3 s, so stuck ticks do not
    /// query the planner every frame. Until the first check it reports an open route.
    /// </summary>
    private bool RouteLooksOpen(SettlerController s, Player target)
    {
        if (Time.time - _routeCheckedAt >= 3f)
        {
            _routeCheckedAt = Time.time;
            _routeOpen = CivilPathPlanner.HasRoute(s.Position, target.transform.position, s.PathAgentType);
        }

        return _routeOpen;
    }

    public void Enter(SettlerController s)
    {
        s.Seats.StopWaitingSit();
    }

    public void Exit(SettlerController s)
    {
        s.Follower.LeaveVanillaFollow();
    }

    private Ship _boardedShip;

    /// <summary>
    /// Boarding and landing attempts are spaced 2 s apart by this time stamp.
    /// </summary>
    private float _nextBoarding;

    /// <summary>
    /// The nearest 3D distance reached since the last reset. MaxValue means nothing has been
    /// recorded yet, so the first tick always counts as progress.
    /// </summary>
    private float _closest = float.MaxValue;

    private const float BoardingRetrySeconds = 2f;

    /// <summary>
    /// Aboard whatever ship its player is boarding.
    /// </summary>
    /// <returns>True when the sailing has the settler for this cycle.</returns>
    private bool SailWith(SettlerController s, Player target)
    {
        Ship ship = SettlerController.ShipCarrying(target);
        if (ship == null)
        {
            // The player is ashore but the settler is still on a ship, so it is teleported next to
            // the player, at most once per retry interval.
            if (s.ShipAboard() != null && Time.time >= _nextBoarding)
            {
                // Ashore again.
                _nextBoarding = Time.time + BoardingRetrySeconds;
                s.Seats.StopWaitingSit();
                s.Follower.TeleportFollowerNear(target);
            }

            _boardedShip = null;
            return false;
        }

        // Vanilla follow is dropped while a ship is involved, so it does not pull against boarding
        // or sitting.
        s.Follower.LeaveVanillaFollow();
        if (!s.IsAboard(ship))
        {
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
        // With no seat taken, the settler stands still on deck.
        if (!s.Seats.SitAboard(ship))
        {
            s.Hold();
        }

        s.SetStatus("$inn_doing_alongside_aboard");
        return true;
    }

    public void Tick(SettlerController s)
    {
        FollowerMode mode = s.Follower.CurrentFollowerMode;
        Player target = s.FollowedPlayer;
        if (mode == FollowerMode.Waiting)
        {
            s.Follower.LeaveVanillaFollow();
            Vector3 holdSpot = s.Follower.FollowerWaitPosition;
            // The settler walks back only when more than 1.8 m off and aims for 1.1 m. The margin
            // keeps small drift from starting a new walk.
            if (s.DistanceTo(holdSpot) > 1.8f)
            {
                s.GoTo(holdSpot, 1.1f, false, SettlerWork.TargetKind.WaitPost);
                if (s.Ai.PathBlocked)
                {
                    s.Hold();
                }
            }
            else
            {
                s.Hold();
            }

            s.SetStatus("$inn_doing_alongside_holding_spot");
        }
        else if (mode == FollowerMode.Following && target != null)
        {
            if (SailWith(s, target))
            {
                return;
            }

            // A swinging sword counts, but once the clash has passed the settler still
            // turns back towards its player instead of standing where the fighting was.
            bool fighting = s.Ai.HasHostileTarget();
            if (fighting)
            {
                _lastFightTime = Time.time;
            }

            bool combatMode = fighting || Time.time - _lastFightTime < FightGraceSeconds;
            // The settler eats only when no hostile target is set, and a tick spent eating does
            // nothing else.
            if (!fighting && s.Meals.TryFollowerEatForHealing())
            {
                return;
            }

            float distance = s.DistanceTo3D(target.transform.position);
            // Innangard: a far ground settler that has stopped getting closer is stuck in
            // a crevice. Vanilla Follow never fires LostTarget to rescue it, so it can
            // stand there indefinitely — the player sees the companion slow and idle.
            if (distance > CaughtUp && distance >= _closest - 1.5f)
            {
                if (!combatMode && Time.time - _fallingBehindSince > LostGroundSeconds)
                {
                    float held = Time.time - _fallingBehindSince;
                    bool routeOpen = RouteLooksOpen(s, target);
                    if (!routeOpen || held > StuckAnywaySeconds)
                    {
                        Diagnostics.Log($"Innangard[follower]: {s.PanelName} had not closed on its player for {held:0}s at {distance:0.0}m ({(routeOpen ? "way through open, legs stuck" : "no way through")}); brought it over");
                        s.Follower.TeleportFollowerNear(target);
                        // Both trackers are reset after the teleport so the next tick starts a
                        // fresh measurement.
                        _closest = float.MaxValue;
                        _fallingBehindSince = Time.time;
                        return;
                    }
                }
            }
            else
            {
                _closest = distance;
                _fallingBehindSince = Time.time;
            }

            if (distance >= TeleportDistance)
            {
                s.Follower.TeleportFollowerNear(target);
                return;
            }

            Vector3 slot = s.Follower.FollowerFormationPosition(target);
            // Formation needs all of these: no combat mode, under 25 m from the player, at least
            // two in the company, a slot that is not under water, and an unblocked path. Failing
            // any one falls back to vanilla follow.
            if (!combatMode && distance < FormationReach && SettlerFollower.CompanySize(target) >= 2 && !WorkArea.Submerged(slot) && !s.Ai.PathBlocked)
            {
                // Holding a kept spot for as long as the follower stays near its player,
                // so the followers hold apart instead of piling into one spot.
                // A blocked route drops back to vanilla at once.
                s.Follower.LeaveVanillaFollow();
                float slotDistance = Utils.DistanceXZ(s.Position, slot);
                if (slotDistance > 1.2f)
                {
                    // The settler runs when its player runs or when the slot is more than 3 m
                    // away.
                    bool run = target.IsRunning() || slotDistance > SlotRunDistance;
                    s.GoTo(slot, 0.6f, run, SettlerWork.TargetKind.WaitPost);
                }
                else
                {
                    s.Hold();
                }
            }
            else
            {
                // Vanilla follow, kept as the fallback.
                s.Follower.EnterVanillaFollow(target);
            }

            if (fighting)
            {
                s.SetStatus(s.FindWeapon() != null ? "$inn_doing_alongside_defending" : "$inn_doing_need_weapon");
            }
            else
            {
                s.SetStatus(distance < RunDistance ? "$inn_doing_alongside_walking" : "$inn_doing_alongside_hurrying");
            }
        }
        else
        {
            s.Follower.LeaveVanillaFollow();
            // Reached when waiting is not active and no followed player is present. If the claimed
            // player is still connected the settler waits where it is; otherwise it goes home.
            if (mode == FollowerMode.Following
                && SettlerController.IsPlayerConnected(s.Follower.FollowerTargetId))
            {
                s.Hold();
                s.SetStatus("$inn_doing_alongside_awaiting_player");
            }
            else
            {
                s.ReturnHomeIfIdle();
                // Beyond 4 m from home the status reads as going home; closer in, it shows waiting
                // or unclaimed by mode.
                s.SetStatus(s.DistanceTo(s.Home) > 4f
                    ? "$inn_doing_alongside_going_home"
                    : mode == FollowerMode.Following ? "$inn_doing_alongside_awaiting_player" : "$inn_doing_alongside_unclaimed");
            }
        }
    }
}
