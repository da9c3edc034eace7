using System.Collections.Generic;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// What a settler does once it has joined someone's road crew: follow the
    /// leader, keep up, and clear whatever is on the line they are walked
    /// along.
    ///
    /// <para>Following puts the settler at its own slot beside the leader
    /// (<c>RoadCrew.SlotFor</c>) rather than on the leader's own spot, and it
    /// runs while the leader is far off.</para>
    ///
    /// <para>Clearing is a separate, optional feature, and it needs two
    /// things: the settler must carry an axe or a pick
    /// (<c>SettlerController.FindAxe</c>), and the road-crew clearing setting
    /// must be on. Either one missing means the settler follows and takes no
    /// notice of the road itself. When both hold, the settler keeps up with
    /// the leader and stops to hit whatever is sitting on the road it
    /// follows, and carries on once it is open.</para>
    /// </summary>
    internal sealed class RoadCrewJob : ISettlerJob
    {
        /// <summary>At the crew slot beside the leader — close, not on top.</summary>
        private const float CloseEnough = 1.2f;
        /// <summary>Run, rather than walk, while the leader is this far off.</summary>
        private const float RunPast = 12f;
        /// <summary>
        /// Beyond this the settler has lost the party: it drops whatever it
        /// was clearing and heads back to its slot.
        /// </summary>
        private const float LostAt = 80f;
        /// <summary>
        /// Still with the party, but far enough adrift to be worth a
        /// diagnostic. Logged, never acted on.
        /// </summary>
        private const float StrayedAt = 25f;
        /// <summary>Reach inside which the settler can actually land a swing.</summary>
        private const float SwingReach = 3.5f;
        /// <summary>
        /// Swings in a row that did the obstacle no damage before the settler
        /// decides it cannot break this one with what it carries and walks on.
        /// </summary>
        private const int SwingsBeforeGivingUp = 3;
        /// <summary>Space between scans for another obstacle on the line.</summary>
        private const float BetweenScans = 1.5f;
        /// <summary>
        /// Give up on an obstacle once the leader is this far from it; the
        /// line has moved on for good.
        /// </summary>
        private const float LetGoPast = 24f;
        /// <summary>
        /// How long a settler with nobody to follow waits before it leaves
        /// the party and goes back home.
        /// </summary>
        private const float WaitsForALeader = 120f;

        /// <summary>
        /// Throttles the complaint about straying from the crew, so the log
        /// does not get one line per settler per tick.
        /// </summary>
        private float _nextComplaint;

        /// <summary>What this settler is clearing right now, and when it next looks.</summary>
        private RoadObstacle _inTheWay;
        /// <summary>
        /// Earliest time the next scan for an obstacle may run. Zero lets the next eligible tick
        /// scan at once.
        /// </summary>
        private float _nextScan;

        /// <summary>
        /// When the settler may next report that its scan found nothing, so
        /// it says so now and then rather than every tick.
        /// </summary>
        private float _nextSweepReport;

        /// <summary>
        /// When this settler first found its leader missing. Reset every time
        /// one is found.
        /// </summary>
        private float _leaderMissingSince;

        /// <summary>Whether this settler has already said it has no tool — said once, not every scan.</summary>
        private bool _saidToolBroken;
        /// <summary>
        /// Set after a swing is started and read on a later tick, once the swing animation has had
        /// a chance to land its damage.
        /// </summary>
        private bool _swingPending;

        /// <summary>
        /// The obstacle's health before this settler's last swing, so the
        /// next tick can tell a stroke that actually did something from one
        /// that did not.
        /// </summary>
        private float _healthBeforeSwing;

        /// <summary>Swings in a row with no damage reported, on <c>_inTheWay</c>.</summary>
        private int _uselessSwings;

        /// <summary>
        /// Reports the idle role, so whatever keys off the role treats a crew member as having no
        /// trade work of its own.
        /// </summary>
        public SettlerRole Role { get { return SettlerRole.Idle; } }

        public void Enter(SettlerController s)
        {
            // Zero makes the first straying complaint due at once.
            _nextComplaint = 0f;
            LetGo();
            // Emptied on entry too, so a settler rejoining a crew may try obstacles it gave up on
            // last time.
            _givenUp.Clear();
        }

        public void Exit(SettlerController s)
        {
            // A new assignment must not inherit the old one's keepout.
            LetGo();
            _givenUp.Clear();
        }

        /// <summary>Drop the current obstacle and the swing in hand.</summary>
        private void LetGo()
        {
            // The give-up list and the scan timer are left alone, so a dropped obstacle still
            // stays barred until the job ends.
            _inTheWay = null;
            _swingPending = false;
            _uselessSwings = 0;
        }

        public void Tick(SettlerController s)
        {
            Player leader = RoadCrew.LeaderOf(s);
            if (leader == null)
            {
                LetGo();
                // Zero means "not waiting". A missing leader only starts the clock here, and the
                // settler is sent home once the wait passes WaitsForALeader (120s).
                if (_leaderMissingSince <= 0f)
                    _leaderMissingSince = Time.time;
                else if (Time.time - _leaderMissingSince >= WaitsForALeader)
                {
                    // A crew with nobody in charge of it is not waiting, it
                    // is finished.
                    Diagnostics.Log($"Innangard[road]: {s.PanelName} waited {WaitsForALeader:0}s on the road " +
                        "with nobody to work with; leaving the party and going back to its craft");
                    RoadCrew.SendHome(s);
                    return;
                }
                s.SetStatus("$inn_status_road_crew_waiting");
                return;
            }
            // Any tick that finds a leader restarts the wait in full, so the 120s has to be spent
            // without a leader the whole way through.
            _leaderMissingSince = 0f;

            float distToLeader = Utils.DistanceXZ(s.Position, leader.transform.position);
            // Still with the party even though adrift: only logged.
            if (distToLeader > StrayedAt && Time.time >= _nextComplaint)
            {
                // At most one straying line every 15s per settler.
                _nextComplaint = Time.time + 15f;
                Diagnostics.Log($"Innangard[road]: {s.PanelName} is {distToLeader:0}m from the road gang, " +
                    $"doing '{s.CurrentStatusText}', {Utils.DistanceXZ(s.Position, s.Home):0}m from home" +
                    (_inTheWay != null ? $", clearing a {_inTheWay.Kind}" : string.Empty));
            }
            // Lost the party, not just fallen a way behind: drop the obstacle and go back.
            if (distToLeader > LostAt)
                LetGo();

            // New obstacles are only taken on while within RunPast (12m) of the leader. A settler
            // that has fallen further behind keeps hitting what it already has, but catches up
            // before it looks for more.
            if (Clear(s, leader, distToLeader <= RunPast))
                return;

            // Past LostAt the obstacle was already dropped above, so Clear returned false and the
            // settler falls through to following with the "behind" status.
            s.SetStatus(distToLeader > LostAt ? "$inn_status_road_crew_behind" : "$inn_status_road_crew");

            List<SettlerController> crew = RoadCrew.With(leader.GetPlayerID());
            int slot = crew.IndexOf(s);
            // A settler missing from the crew list still gets slot 0 rather than an index of -1.
            Vector3 spot = RoadCrew.SlotFor(slot >= 0 ? slot : 0, crew.Count, leader);
            if (Utils.DistanceXZ(s.Position, spot) <= CloseEnough)
                return;

            // Runs only beyond RunPast. The same CloseEnough is used as the arrival radius, so a
            // settler already inside it does not re-path.
            s.GoTo(spot, CloseEnough, distToLeader > RunPast, SettlerWork.TargetKind.Escort);
        }

        /// <summary>
        /// Clear the obstacle this settler is on — or, if it is not on one and
        /// may take one on, find one on the road — hit by hit, until it is
        /// through, out of reach, or the leader has walked off.
        /// </summary>
        private bool Clear(SettlerController s, Player player, bool mayStartSomething)
        {
            // A missing setting counts as on. Only an explicit false turns clearing off.
            if (InnConfig.RoadCrewClearing != null && !InnConfig.RoadCrewClearing.Value)
            {
                LetGo();
                return false;
            }

            ItemDrop.ItemData axe = s.FindAxe();
            ItemDrop.ItemData pick = s.FindPickaxe();
            if (axe == null && pick == null)
            {
                if (!_saidToolBroken)
                {
                    _saidToolBroken = true;
                    bool worn = s.HasBrokenTool();
                    Diagnostics.Log($"Innangard[road]: {s.PanelName} has nothing to clear with " +
                        (worn ? "- its tools are worn through" : "- it never carried an axe or a pick"));
                    // The local leader is also told on screen.
                    if (player != null && player == Player.m_localPlayer)
                        player.Message(MessageHud.MessageType.Center,
                            string.Format(
                                Localization.instance.Localize(worn ? "$inn_road_tool_broken" : "$inn_road_tool_none"),
                                s.PanelName));
                }
                LetGo();
                return false;
            }
            // Reset once a tool turns up again, so losing every tool a second time is reported
            // again.
            _saidToolBroken = false;

            // Drop an obstacle that is gone or that the leader has left well behind.
            if (_inTheWay != null
                && (!_inTheWay.IsValid() || Utils.DistanceXZ(player.transform.position, _inTheWay.Centre) > LetGoPast))
            {
                LetGo();
                // Scans again straight away instead of waiting out BetweenScans.
                _nextScan = 0f;
            }

            if (_inTheWay == null)
            {
                // The scan timer is set before the search, so a miss waits BetweenScans (1.5s)
                // before the next try.
                if (!mayStartSomething || Time.time < _nextScan) return false;
                _nextScan = Time.time + BetweenScans;
                RoadObstacle.Sweep sweep;
                _inTheWay = RoadObstacle.Find(s, player, axe, pick, _givenUp, out sweep);
                if (_inTheWay == null)
                {
                    // Said now and then, not once per settler per scan.
                    if (Time.time >= _nextSweepReport)
                    {
                        _nextSweepReport = Time.time + 15f;
                        Diagnostics.Log($"Innangard[road]: {s.PanelName} finds nothing on the line — {sweep} " +
                            $"givenUp={_givenUp.Count} axe={axe != null} pick={pick != null}");
                    }
                    return false;
                }
                // A fresh obstacle must not inherit the pending swing or the miss count of the
                // last one.
                _swingPending = false;
                _uselessSwings = 0;
                Diagnostics.Log(
                    $"Innangard[road]: {s.PanelName} takes on a {_inTheWay.Kind} on the line " +
                    $"({Utils.DistanceXZ(s.Position, _inTheWay.Centre):0}m off)");
            }

            // Trees want an axe, stones want a pick; without the right one
            // this obstacle is not one it can touch.
            ItemDrop.ItemData tool = _inTheWay.NeedsAxe ? axe : pick;
            // A tree found with only a pick, or a rock with only an axe, is dropped without being
            // marked as given up, so a later scan can offer it again.
            if (tool == null)
            {
                LetGo();
                return false;
            }
            s.EquipTool(tool);

            // Walk up to it until it is inside a swing's reach.
            Vector3 point = _inTheWay.ClosestPoint(s.Position);
            float dist = s.DistanceTo(point);
            if (dist > SwingReach)
            {
                // The arrival radius of 2.3 is inside SwingReach (3.5), so walking stops where a
                // swing can land.
                s.GoTo(point, 2.3f, run: true, kind: SettlerWork.TargetKind.Escort);
                if (s.Ai.PathBlocked)
                {
                    Diagnostics.Log($"Innangard[road]: {_inTheWay.Kind} on the line is unreachable " +
                        $"(dist={dist:0.0}), leaving it");
                    // An unreachable obstacle goes on the give-up list, so the next scan does not
                    // pick it straight back.
                    GiveUp();
                    return false;
                }
                s.SetStatus(_inTheWay.NeedsAxe ? "$inn_doing_move_tree" : "$inn_doing_move_rock");
                return true;
            }

            s.SetStatus("$inn_status_road_clearing");
            // While the settler cannot swing or is mid-attack, this still returns true, so
            // following does not pull it away from the obstacle.
            if (!s.CanSwing() || s.Char.InAttack()) return true;

            if (_swingPending)
            {
                // If the last swing did no damage on its own, apply the hit
                // directly, and count it as useless when even that does
                // nothing.
                float before = _inTheWay.ReadHealth();
                // The 0.01 margin keeps float noise in the health reading from counting as damage.
                if (before < _healthBeforeSwing - 0.01f) _uselessSwings = 0;
                else
                {
                    // Applied only when the animated swing changed nothing, so a swing that did
                    // land is never counted twice.
                    _inTheWay.ApplyManual(s, tool, point);
                    if (!_inTheWay.IsValid())
                    {
                        // It broke.
                        LetGo();
                        _nextScan = 0f;
                        return true;
                    }
                    if (_inTheWay.ReadHealth() < before - 0.01f) _uselessSwings = 0;
                    else if (++_uselessSwings >= SwingsBeforeGivingUp)
                    {
                        // Too much for what the settler carries: leave it.
                        Diagnostics.Log($"Innangard[road]: {s.PanelName} cannot break the " +
                            $"{_inTheWay.Kind} on the line with what it carries, leaving it");
                        GiveUp();
                        return false;
                    }
                }
                // Cleared here so that a swing ending without a return always counts as resolved
                // before the next one starts.
                _swingPending = false;
            }
            // Recorded before swinging, so the next tick can compare health against it. Durability
            // is spent once for each swing started.
            _healthBeforeSwing = _inTheWay.ReadHealth();
            s.FaceAndSwing(point, _inTheWay.NeedsAxe);
            s.SpendDurability(tool);
            _swingPending = true;
            return true;
        }

        /// <summary>
        /// Stop clearing this obstacle for good: it is remembered so the scan
        /// does not offer it again while this job lasts.
        /// </summary>
        private void GiveUp()
        {
            if (_inTheWay != null)
            {
                // Kept by instance id only, so this barring lasts just as long as the job does.
                _givenUp.Add(_inTheWay.InstanceId);
            }
            LetGo();
            _nextScan = Time.time + BetweenScans;
        }

        /// <summary>
        /// Obstacles this settler has given up on, by instance id. Cleared
        /// when the job starts or ends.
        /// </summary>
        private readonly HashSet<int> _givenUp = new HashSet<int>();
    }
}
