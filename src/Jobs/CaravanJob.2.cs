using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// A member of a standing caravan company walks with it. There is no fixed
    /// destination: every member's place is computed from where the caravan is
    /// along its route and the member's rank in the crew, and this job walks the
    /// member toward that point, paced to the caravan's speed.
    ///
    /// The point is re-read every tick, so when the caravan moves the whole line
    /// moves along the one road. When the caravan is gone for good the member
    /// leaves the company and is carried home if it is far from it.
    /// </summary>
    internal sealed class CaravanJob : ISettlerJob
    {
        public SettlerRole Role { get { return SettlerRole.Idle; } }

        private const float CloseEnough = 1.5f;
        // How far ahead of the caravan's position a member aims.
        private const float AimAhead = 4f;
        // The member's own walk speed when it entered this job, given back when
        // it leaves.
        private float _ownPace = -1f;
        private void GiveBackItsOwnPace(SettlerController s)
        {
            // _ownPace is -1 until Enter records a speed, so a member with no recorded pace keeps
            // its current walk speed.
            if (_ownPace > 0f && s?.Char != null)
            {
                s.Char.m_walkSpeed = _ownPace;
                s.Char.SetWalk(false);
            }
        }
        // Whether the member has been placed onto the line since it entered.
        private bool _lined;
        // The nearest this member has been to its place while closing in.
        private float _closestGot = float.MaxValue;
        // When it stopped getting nearer its place.
        private float _stuckSince;
        private const float StuckAfter = 20f;
        private const float GoneAfter = 20f;
        // When the caravan stopped being known.
        private float _lostSince;
        // The earliest time another "off its place" note may be logged.
        private float _nextComplaint;
        // Beyond this from its place a member is put back at once.
        private const float LiftPast = 40f;
        // Beyond this from its home a member without a caravan is carried home.
        private const float NearEnoughHome = 40f;

        public void Enter(SettlerController s)
        {
            _lostSince = 0f;
            _nextComplaint = 0f;
            _closestGot = float.MaxValue;
            _stuckSince = 0f;
            _lined = false;
            // Remember its own pace so it can be given back on leaving.
            if (s?.Char != null)
            {
                _ownPace = s.Char.m_walkSpeed;
            }
        }

        public void Exit(SettlerController s)
        {
            GiveBackItsOwnPace(s);
        }

        // Put a member that lost its caravan back at its home, unless it is
        // already near it.
        private static void SendItHome(SettlerController s)
        {
            // A member within NearEnoughHome of its home is left where it stands.
            if (s == null || s.DistanceTo(s.Home) <= NearEnoughHome)
            {
                return;
            }
            Diagnostics.Log("Innangard[caravan]: " + s.PanelName + " lost its caravan " + string.Format("{0:0}m from its own stone; carried it home", s.DistanceTo(s.Home)));
            // The member is placed 0.35 m above the point, as in every other placement in this
            // job.
            s.Follower.PlaceFollowerAt(s.Home + Vector3.up * 0.35f);
        }

        public void Tick(SettlerController s)
        {
            var route = TradeRoute.ById(CaravanCrew.Of(s));
            var lane = s.CaravanLane;
            var phase = (route == null) ? Caravan.Phase.None : Caravan.PhaseOf(route, lane);
            if (route == null || phase == Caravan.Phase.None)
            {
                // A caravan that is briefly unknown has not necessarily gone:
                // the member holds where it is for GoneAfter seconds, and walks
                // on if the caravan is known again. Only after that does it
                // leave the company.
                if (_lostSince <= 0f)
                {
                    _lostSince = Time.time;
                }
                if (Time.time - _lostSince < GoneAfter)
                {
                    s.Hold();
                    s.SetStatus("$inn_status_caravan_walking");
                    return;
                }
                Diagnostics.Log("Innangard[caravan]: " + s.PanelName + " has no caravan to walk with " + (route == null ? "(its route is gone)" : "(the caravan is over)") + string.Format(" after {0:0}s; back to its craft", GoneAfter));
                GiveBackItsOwnPace(s);
                // Clearing CaravanOf takes the member out of the company. Its pace is given back
                // before this and before any carry home.
                s.CaravanOf = ZDOID.None;
                // Reset so that a later caravan starts a fresh GoneAfter wait.
                _lostSince = 0f;
                SendItHome(s);
                return;
            }
            // Known again: the caravan did not go.
            _lostSince = 0f;
            // While unloading the company stands still.
            if (phase == Caravan.Phase.Unloading)
            {
                s.Hold();
                s.SetStatus("$inn_status_caravan_unloading");
                return;
            }
            bool forward = Caravan.WalksFromLineStart(lane, phase);
            // A member missing from the crew list gets IndexOf -1, which is clamped to rank 0, the
            // front of the line.
            int rank = Mathf.Max(0, CaravanCrew.With(route.Id, lane).IndexOf(s));
            float offset = Caravan.ProgressOf(route, lane);
            Vector3 place = CaravanCrew.PlaceInLine(route, offset, forward, rank);

            float distance = Utils.DistanceXZ(s.Position, place);
            // This runs once per Enter. Later ticks rely on the stuck and LiftPast checks to keep
            // the member on the line.
            if (!_lined)
            {
                _lined = true;
                // On the first tick each member is carried onto its place in the
                // line, so the caravan sets out as one line. A member already on
                // its place keeps it.
                if (distance > CloseEnough)
                {
                    s.Follower.PlaceFollowerAt(place + Vector3.up * 0.35f);
                    s.SetStatus("$inn_status_caravan_walking");
                    return;
                }
            }
            // A member off its place that gets no nearer is lifted onto the line
            // after StuckAfter seconds.
            if (distance > CloseEnough && distance >= _closestGot - 0.5f)
            {
                if (_stuckSince <= 0f)
                {
                    _stuckSince = Time.time;
                }
                else if (Time.time - _stuckSince >= StuckAfter)
                {
                    Diagnostics.Log("Innangard[caravan]: " + s.PanelName + " got no nearer its place for " + string.Format("{0:0}s ({1:0}m off); lifting it onto the line", StuckAfter, distance));
                    s.Follower.PlaceFollowerAt(place + Vector3.up * 0.35f);
                    // Both trackers are cleared after a lift, so the member gets a full StuckAfter
                    // again from its new spot.
                    _stuckSince = 0f;
                    _closestGot = float.MaxValue;
                    s.SetStatus("$inn_status_caravan_walking");
                    return;
                }
            }
            else
            {
                _stuckSince = 0f;
                // _closestGot only moves here, so it holds the last real gain and not any later
                // drift away.
                _closestGot = distance;
            }
            // A member who has fallen too far behind is put back on the line.
            // The log note is rate-limited.
            if (distance > LiftPast)
            {
                if (Time.time >= _nextComplaint)
                {
                    // Logs at most one note every 20 s. A member lifted every tick for a minute
                    // gives about three notes.
                    _nextComplaint = Time.time + 20f;
                    Diagnostics.Log(string.Format("Innangard[caravan]: {0} was {1:0}m off its place ", s.PanelName, distance) + "in the line; put back on the road");
                }
                s.Follower.PlaceFollowerAt(place + Vector3.up * 0.35f);
                s.SetStatus("$inn_status_caravan_walking");
                return;
            }

            // Pace the member to the caravan's speed at this point, but never
            // faster than its own run speed, and aim a little ahead along the road.
            float share;
            Vector3 aim;
            if (s.Char != null)
            {
                float pace = Caravan.SpeedAt(route, offset);
                // A run speed of zero or less leaves the caravan's pace uncapped.
                if (s.Char.m_runSpeed > 0f) pace = Mathf.Min(pace, s.Char.m_runSpeed);
                s.Char.m_walkSpeed = pace;
                s.Char.SetWalk(true);
            }
            // The aim is the member's own place in the line, a little further along; PlaceInLine
            // handles either direction. The clamp keeps the aim on the route near either end.
            share = offset + AimAhead;
            aim = CaravanCrew.PlaceInLine(route, Mathf.Clamp(share, 0f, route.Length), forward, rank);
            s.GoTo(aim, CloseEnough, false, SettlerWork.TargetKind.Escort);
            s.SetStatus("$inn_status_caravan_walking");
        }
    }
}
