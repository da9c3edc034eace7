using System.Collections.Generic;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs;

/// <summary>
/// A settler in a player's road crew. It keeps up with that player and clears the
/// trees and rocks in the way.
/// </summary>
internal sealed class RoadCrewJob : ISettlerJob
{
    /// <summary>
    /// Within this distance of its slot the settler stands still.
    /// </summary>
    private const float CloseEnough = 1.2f;

    // Within this distance of the player the crewman may take on something to clear;
    // beyond it, it runs to catch up.
    private const float RunPast = 12f;

    // An obstacle is let go once the player is this far from it.
    private const float LetGoPast = 24f;

    // Beyond LostAt the crewman drops what it was clearing; beyond StrayedAt it is
    // reported as having strayed from the crew.
    private const float LostAt = 80f;
    private const float StrayedAt = 25f;
    /// <summary>
    /// Beyond this the settler walks to the obstacle, stopping at 2.3 m, which is inside swing
    /// reach.
    /// </summary>
    private const float SwingReach = 3.5f;

    // Swings in a row that do no damage before the obstacle is given up.
    private const int SwingsBeforeGivingUp = 3;
    private const float BetweenScans = 1.5f;
    /// <summary>
    /// After this long with no leader, the settler leaves the crew and goes home.
    /// </summary>
    private const float WaitsForALeader = 120f;

    private float _nextComplaint;
    private RoadObstacle _inTheWay;
    private float _nextScan;
    private float _nextSweepReport;
    private float _leaderMissingSince;
    private bool _saidToolBroken;
    private bool _swingPending;
    private float _healthBeforeSwing;
    private int _uselessSwings;

    public SettlerRole Role => SettlerRole.Idle;

    public void Enter(SettlerController s)
    {
        _nextComplaint = 0f;
        LetGo();
        // Clearing the list on Enter and Exit lets a new stint retry obstacles given up before.
        _givenUp.Clear();
    }

    public void Exit(SettlerController s)
    {
        LetGo();
        _givenUp.Clear();
    }

    /// <summary>
    /// This leaves _nextScan and the given-up list alone.
    /// </summary>
    private void LetGo()
    {
        _inTheWay = null;
        _swingPending = false;
        _uselessSwings = 0;
    }

    // Obstacles this crewman has given up on.
    private readonly HashSet<int> _givenUp = new HashSet<int>();

    public void Tick(SettlerController s)
    {
        var leader = RoadCrew.LeaderOf(s);
        if (leader == null)
        {
            LetGo();
            // The road has ended or the leader logged out. Time out rather than wait
            // forever, and go back home.
            if (_leaderMissingSince <= 0f) _leaderMissingSince = Time.time;
            else if (Time.time - _leaderMissingSince >= WaitsForALeader)
            {
                Diagnostics.Log($"Innangard[road]: {s.PanelName} waited {WaitsForALeader:0}s on the road " +
                                "with nobody to work with; leaving the party and going back to its craft");
                RoadCrew.SendHome(s);
                return;
            }
            s.SetStatus("$inn_status_road_crew_waiting");
            return;
        }
        // When the leader reappears, the wait restarts from zero.
        _leaderMissingSince = 0f;

        float d = Utils.DistanceXZ(s.Position, leader.transform.position);
        // While strayed, this reports at most once every 15 s.
        if (d > StrayedAt && Time.time >= _nextComplaint)
        {
            _nextComplaint = Time.time + 15f;
            Diagnostics.Log(
                $"Innangard[road]: {s.PanelName} is {d:0}m from the road gang, " +
                $"doing '{s.CurrentStatusText}', {Utils.DistanceXZ(s.Position, s.Home):0}m from home" +
                (_inTheWay != null ? ", clearing a " + _inTheWay.Kind : ""));
        }
        // Past 80 m Clear is called with mayStartSomething false, so no new obstacle is taken on
        // either.
        if (d > LostAt) LetGo();

        // Clearing comes before following. An obstacle already taken on is kept past RunPast until
        // the player is LetGoPast from it.
        if (Clear(s, leader, d <= RunPast)) return;

        s.SetStatus(d > LostAt ? "$inn_status_road_crew_behind" : "$inn_status_road_crew");
        var crew = RoadCrew.With(leader.GetPlayerID());
        int slot = crew.IndexOf(s);
        // A settler missing from the crew list takes slot 0.
        var at = RoadCrew.SlotFor(slot >= 0 ? slot : 0, crew.Count, leader);
        if (Utils.DistanceXZ(s.Position, at) <= CloseEnough) return;
        s.GoTo(at, CloseEnough, showRunLabel: d > RunPast, SettlerWork.TargetKind.Escort);
    }

    /// <summary>
    /// Opens one thing in the way of the line, if there is one and the settler is carrying
    /// anything that will move it. Returns true while the settler should stay on it.
    /// </summary>
    private bool Clear(SettlerController s, Player player, bool mayStartSomething)
    {
        // If the setting is missing, clearing stays on.
        if (InnConfig.RoadCrewClearing != null && !InnConfig.RoadCrewClearing.Value)
        {
            LetGo();
            return false;
        }

        var axe = s.FindAxe();
        var pick = s.FindPickaxe();

        // Tell this once rather than on every re-scan.
        if (axe == null && pick == null)
        {
            if (!_saidToolBroken)
            {
                _saidToolBroken = true;
                bool broken = s.HasBrokenTool();
                Diagnostics.Log($"Innangard[road]: {s.PanelName} has nothing to clear with " +
                                (broken ? "- its tools are worn through" : "- it never carried an axe or a pick"));
                // The centre message goes only to the local player.
                if (player != null && player == Player.m_localPlayer)
                    player.Message(MessageHud.MessageType.Center,
                        string.Format(Localization.instance.Localize(
                            broken ? "$inn_road_tool_broken" : "$inn_road_tool_none"), s.PanelName));
            }
            LetGo();
            return false;
        }
        // Resetting the flag here means losing the tools again is reported again.
        _saidToolBroken = false;

        if (_inTheWay != null)
        {
            // Drop an obstacle that is gone or that the player has walked away from.
            if (!_inTheWay.IsValid() || Utils.DistanceXZ(player.transform.position, _inTheWay.Centre) > LetGoPast)
            {
                LetGo();
                // This rescans at once rather than waiting BetweenScans.
                _nextScan = 0f;
            }
        }

        if (_inTheWay == null)
        {
            if (!mayStartSomething || Time.time < _nextScan) return false;
            _nextScan = Time.time + BetweenScans;
            _inTheWay = RoadObstacle.Find(s, player, axe, pick, _givenUp, out var sweep);
            if (_inTheWay == null)
            {
                if (Time.time >= _nextSweepReport)
                {
                    _nextSweepReport = Time.time + 15f;
                    Diagnostics.Log($"Innangard[road]: {s.PanelName} finds nothing on the line — {sweep} " +
                                    $"givenUp={_givenUp.Count} axe={axe != null} pick={pick != null}");
                }
                return false;
            }
            _swingPending = false;
            _uselessSwings = 0;
            Diagnostics.Log($"Innangard[road]: {s.PanelName} takes on a {_inTheWay.Kind} on the line " +
                            $"({Utils.DistanceXZ(s.Position, _inTheWay.Centre):0}m off)");
        }

        var tool = _inTheWay.NeedsAxe ? axe : pick;
        if (tool == null)
        {
            // A missing tool is not added to the given-up list, so the obstacle can be found
            // again.
            LetGo();
            return false;
        }

        s.EquipTool(tool);
        var point = _inTheWay.ClosestPoint(s.Position);
        float dist = s.DistanceTo(point);

        if (dist > SwingReach)
        {
            s.GoTo(point, 2.3f, showRunLabel: true, SettlerWork.TargetKind.Escort);
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log($"Innangard[road]: {_inTheWay.Kind} on the line is unreachable " +
                                $"(dist={dist:0.0}), leaving it");
                GiveUp();
                return false;
            }
            s.SetStatus(_inTheWay.NeedsAxe ? "$inn_doing_move_tree" : "$inn_doing_move_rock");
            return true;
        }

        s.SetStatus("$inn_status_road_clearing");
        // The obstacle is kept while the settler waits for the swing or attack to finish.
        if (!s.CanSwing() || s.Char.InAttack()) return true;

        // The previous swing is judged by its effect before swinging again.
        if (_swingPending)
        {
            float now = _inTheWay.ReadHealth();
            // Any health drop of more than 0.01 counts as damage.
            if (now < _healthBeforeSwing - 0.01f)
            {
                _uselessSwings = 0;
            }
            else
            {
                // The swing did no damage, so apply the hit directly.
                _inTheWay.ApplyManual(s, tool, point);
                if (!_inTheWay.IsValid())
                {
                    // It has gone. Let go and rescan at once, so the next one is cut in
                    // the same pass rather than one BetweenScans later.
                    LetGo();
                    _nextScan = 0f;
                    return true;
                }
                // Only a swing and a direct hit that both do nothing count as useless. Three in a
                // row give the obstacle up.
                if (_inTheWay.ReadHealth() < now - 0.01f) _uselessSwings = 0;
                else if (++_uselessSwings >= SwingsBeforeGivingUp)
                {
                    Diagnostics.Log($"Innangard[road]: {s.PanelName} cannot break the " +
                                    $"{_inTheWay.Kind} on the line with what it carries, leaving it");
                    GiveUp();
                    return false;
                }
            }
            _swingPending = false;
        }

        // Health is recorded before the swing and judged on the next tick once the settler can
        // swing again.
        _healthBeforeSwing = _inTheWay.ReadHealth();
        s.FaceAndSwing(point, axeAnim: _inTheWay.NeedsAxe);
        // Durability is spent for every swing, whether or not it does damage.
        s.SpendDurability(tool);
        _swingPending = true;
        return true;
    }

    private void GiveUp()
    {
        // Find skips this InstanceId until the job is entered or exited again.
        if (_inTheWay != null) _givenUp.Add(_inTheWay.InstanceId);
        LetGo();
        // Unlike a cleared obstacle, giving up waits BetweenScans before the next scan.
        _nextScan = Time.time + BetweenScans;
    }
}
