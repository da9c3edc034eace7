using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs;

/// <summary>
/// Keeps a settler in its own place in a caravan's line while the wagon travels, has it put its load into the
/// trade chest when the wagon stops, and gets it out of the caravan once the caravan is gone.
/// </summary>
internal sealed class CaravanJob : ISettlerJob
{
    public SettlerRole Role => SettlerRole.Idle;
    private const float CloseEnough = 1.5f;

    /// <summary>the settler steers at this far along their own line rather than at their own place, so their pace
    /// has a target ahead of them</summary>
    private const float AimAhead = 4f;

    /// <summary>whether this one has been checked against its place in the line yet — the first time, a settler
    /// that is not close to it is put straight onto it</summary>
    private bool _lined;

    /// <summary>past this far from its own place (and not walking back from a stop) a settler is put straight back
    /// onto the road rather than walked there</summary>
    private const float LiftPast = 40f;

    /// <summary>rate-limit for the "put back on the road" log line</summary>
    private float _nextComplaint;

    /// <summary>since when this settler has found its caravan gone: a caravan that has finished is removed a little
    /// later, and for that interval the settler waits where it is; past it they are sent home.</summary>
    private float _lostSince;

    /// <summary>how long a settler may be in a caravan that is no longer there before they are got out of it</summary>
    private const float GoneAfter = 20f;

    /// <summary>the closest this settler has got to its place in the line — a push that is not getting it nearer
    /// is lifted onto that place instead</summary>
    private float _closestGot = float.MaxValue;

    /// <summary>since when the settler has got no nearer its place</summary>
    private float _stuckSince;

    /// <summary>how long a push can get no nearer before the settler is put where they belong</summary>
    private const float StuckAfter = 20f;

    /// a settler who has lost its caravan within this far of its own stone is left where it is; further off it is
    /// carried home
    private const float NearEnoughHome = 40f;

    /// <summary>when the unloading began for this settler; its turn at the chest is counted from it</summary>
    private float _unloadBegan;

    /// <summary>the trade chest this settler puts its load in, found through the stone at the far end of the
    /// lane</summary>
    private Container _dock;

    /// <summary>when a chest was last looked for, so that a settler with nowhere to be is not searching every frame</summary>
    private float _dockLookedAt;

    /// <summary>when this one came within reach of its chest</summary>
    private float _atDockSince;

    /// <summary>whether this one has had its own load put in, or has tried and found no way to the chest — either
    /// way they take their place in the line rather than waiting at the chest</summary>
    private bool _unloaded;
    private const float TurnApart = 6f;   // a turn, in seconds, between one settler and the next

    /// <summary>how long a settler stays at the chest once it can reach it</summary>
    private const float AtDockSeconds = 8f;

    /// <summary>how long after its turn came a settler may keep walking to a chest it cannot yet reach before it
    /// gives up and waits on the line</summary>
    private const float DockWalkPatience = 75f;

    /// <summary>how long after a stop a settler is walking back to its place: during this time it is not put back
    /// onto the road, and it may catch up at <see cref="CatchUpPace"/></summary>
    private const float WalkingBackFor = 90f;
    private float _walkingBackUntil;

    /// <summary>a settler walking back that is further than this from its place is given at least
    /// <see cref="CatchUpPace"/></summary>
    private const float CatchUpPast = 6f;
    private const float CatchUpPace = 3f;   // the least pace of a settler catching up

    // whatever pace this settler had when they came into a caravan, given back when they are let out of it
    private float _ownPace = -1f;

    public void Enter(SettlerController s)
    {
        // Every timer and sentinel is reset so a reused job starts each caravan fresh; _unloaded
        // is reset later, when a stop begins.
        _lostSince = 0f;
        _nextComplaint = 0f;
        _closestGot = float.MaxValue;
        _stuckSince = 0f;
        _lined = false;
        _unloadBegan = 0f;
        _walkingBackUntil = 0f;
        _dock = null;
        if (s?.Char != null)
        {
            // If Char is missing, any pace recorded earlier is kept; the -1 start value means none
            // was recorded.
            _ownPace = s.Char.m_walkSpeed;
        }
    }

    public void Exit(SettlerController s)
    {
        Innangard.Trade.SeaCrew.Leave(s);
        GiveBackItsOwnPace(s);
    }

    /// <summary>
    /// a settler who has had no caravan for more than the interval above is carried home, unless it is already
    /// near its own stone.
    /// </summary>
    private static void SendItHome(SettlerController s)
    {
        // A settler within 40m of its stone stays where it is; further off it is placed just above
        // the stone.
        if (s == null || s.DistanceTo(s.Home) <= NearEnoughHome) return;
        Diagnostics.Log(
            "Innangard[caravan]: " + s.PanelName + " lost its caravan " + string.Format("{0:0}", s.DistanceTo(s.Home))
            + "m from its own stone; carried it home");
        s.Follower.PlaceFollowerAt(s.Home + Vector3.up * 0.35f);
    }

    private void GiveBackItsOwnPace(SettlerController s)
    {
        // With no recorded pace (still -1), walk speed and walk mode are left untouched.
        if (_ownPace > 0f && s?.Char != null)
        {
            s.Char.m_walkSpeed = _ownPace;
            s.Char.SetWalk(false);
        }
    }

    /// <summary>
    /// The stop: in turn, by their place in the line, each settler walks to the trade chest of the far stone,
    /// stays at it for a while, and then takes its place in the line at the end of the route.
    /// </summary>
    private void Unload(
        SettlerController s,
        Innangard.Trade.TradeRoute.Record route,
        Innangard.Trade.Caravan.Lane lane,
        int place)
    {
        s.SetStatus("$inn_status_caravan_unloading");
        // 0 means this settler's stop has not begun, so the first Unload call of each stop sets up
        // its turn.
        if (_unloadBegan <= 0f)
        {
            _unloadBegan = Time.time;
            _unloaded = false;
            _atDockSince = 0f;
            // A chest from an earlier stop is dropped, and a zero look time lets the first search
            // run at once.
            _dock = null;
            _dockLookedAt = 0f;
            // standing with a pace raised for the road is walking at a running speed; put it back while at the chest
            if (_ownPace > 0f && s.Char != null)
            {
                s.Char.m_walkSpeed = _ownPace;
                s.Char.SetWalk(true);
            }
        }

        // in turns: place 0 starts when the stop does, and each place behind is another few seconds
        float at = Time.time - _unloadBegan - place * TurnApart;

        // walk to the chest and stay at it once there; a settler who cannot get there (blocked, or not within the
        // patience) stands in line rather than blocking everyone behind them
        Container dock = _unloaded || at < 0f ? null : DockAt(s, route, lane);
        // With TurnApart 6, the settler at place 2 gets no chest until 12s after the stop began;
        // at 15s its 'at' is 3.
        if (dock != null)
        {
            if (s.CanReachStorage(dock.gameObject))
            {
                if (_atDockSince <= 0f)
                {
                    _atDockSince = Time.time;
                    Diagnostics.Log(
                        $"Innangard[caravan]: {s.PanelName} is at the trade chest of {FrithstoneRegistry.NameOf(Innangard.Trade.Caravan.SentBy(route, Innangard.Trade.Caravan.Other(lane)))}"
                            + $" with its load ({at:0}s after its turn came)");
                }
                // stopped at the chest and facing it
                s.Hold();
                s.FaceTowards(dock.transform.position);
                s.Cues.AtChest(dock);
                // The 8s at the chest count from first reaching it, not from its turn; once done,
                // later ticks skip the chest and go to the line.
                if (Time.time - _atDockSince >= AtDockSeconds)
                {
                    _unloaded = true;
                }
                return;
            }
            s.ApproachStorage(dock.gameObject);
            // Patience counts from this settler's turn, not from its first step, so a late start
            // leaves it less walking time.
            if (!s.Ai.PathBlocked && at < DockWalkPatience)
            {
                return;
            }
            Diagnostics.Log(
                "Innangard[caravan]: " + s.PanelName + " could not get to the trade chest "
                + string.Format("{0:0}m off ", Utils.DistanceXZ(s.Position, dock.transform.position))
                + (s.Ai.PathBlocked ? "(" + s.Ai.PathBlockedWhy + ")" : string.Format("in {0:0}s", DockWalkPatience))
                + "; waiting on the line");
            // Marked done although it never reached the chest, so it is not tried again for the
            // rest of this stop.
            _unloaded = true;
        }

        // otherwise the settler is walked to its place in the line at the end of the route
        Vector3 behind = Innangard.Trade.CaravanCrew.PlaceInLine(
            route, route.Length, Innangard.Trade.Caravan.WalksFromLineStart(lane, Innangard.Trade.Caravan.Phase.Outbound), place);
        if (Utils.DistanceXZ(s.Position, behind) > CloseEnough)
        {
            // A smaller arrival radius than CloseEnough, so the settler ends well inside the 1.5m
            // band and then holds.
            s.GoTo(behind, 0.6f, run: false, SettlerWork.TargetKind.Escort);
        }
        else
        {
            s.Hold();
        }
    }

    /// <summary>
    /// The trade chest a settler should put their load in while the wagon stops: of the trade chests of the stone
    /// that sent the other lane, the one nearest to the settler.
    /// </summary>
    private Container DockAt(SettlerController s, Innangard.Trade.TradeRoute.Record route, Innangard.Trade.Caravan.Lane lane)
    {
        // a chest found is kept while it is valid; otherwise one is looked for at most every three seconds
        if (_dock != null && _dock.m_nview != null && _dock.m_nview.IsValid())
        {
            return _dock;
        }
        _dock = null;
        // Between searches this returns null, so Unload sends the settler to its line place in the
        // meantime.
        if (Time.time - _dockLookedAt < 3f)
        {
            return null;
        }
        _dockLookedAt = Time.time;

        // The chest belongs to the stone at the other end, the one that sent the opposite lane.
        ZDOID far = Innangard.Trade.Caravan.SentBy(route, Innangard.Trade.Caravan.Other(lane));
        foreach (Frithstone f in Frithstone.Instances)
        {
            // Only the first matching stone is searched; with no match, or no chests on it, _dock
            // stays null.
            if (f == null || f.PersistentId != far) continue;
            float best = float.MaxValue;
            foreach (var c in Innangard.Trade.TradeChest.Of(f))
            {
                float distance = Utils.DistanceXZ(c.transform.position, s.Position);  // the chest nearest this settler
                // On equal distance the chest found first is kept.
                if (distance < best)
                {
                    best = distance;
                    _dock = c;
                }
            }
            break;
        }
        return _dock;
    }

    public void Tick(SettlerController s)
    {
        // a settler the sea crew is handling does nothing else this tick
        if (Innangard.Trade.SeaCrew.Tick(s))
        {
            return;
        }
        TradeRoute.Record route = Innangard.Trade.TradeRoute.ById(CaravanCrew.Of(s));
        Innangard.Trade.Caravan.Lane lane = s.CaravanLane;
        Innangard.Trade.Caravan.Phase phase = route == null ? Innangard.Trade.Caravan.Phase.None : Innangard.Trade.Caravan.PhaseOf(route, lane);

        // a caravan that is gone or over: the settler waits for a while, then is let out of the caravan and sent home
        if (route == null || phase == Innangard.Trade.Caravan.Phase.None)
        {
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
            Diagnostics.Log(
                "Innangard[caravan]: " + s.PanelName + " has no caravan to walk with "
                + (route == null ? "(its route is gone)" : "(the caravan is over)") + string.Format(" after {0:0}s; back to its craft", GoneAfter));
            GiveBackItsOwnPace(s);
            s.CaravanOf = ZDOID.None;
            _lostSince = 0f;
            SendItHome(s);
            return;
        }
        // Any tick that finds the caravan resets the wait, so the 20s must pass without a break.
        _lostSince = 0f;

        // the seat this settler has in the line
        int n = Mathf.Max(0, Innangard.Trade.CaravanCrew.With(route.Id, lane).IndexOf(s));

        // at a stop: unload, in turn
        if (phase == Innangard.Trade.Caravan.Phase.Unloading)
        {
            // A settler missing from its crew list gets IndexOf -1, which becomes place 0, sharing
            // the front turn.
            Unload(s, route, lane, n);
            return;
        }
        // A start time still set after the phase has left Unloading marks the first tick after the
        // stop.
        if (_unloadBegan > 0f)
        {
            // the stop is over for this settler: the next thing is the walk back to the line
            _unloadBegan = 0f;
            _dock = null;
            _walkingBackUntil = Time.time + WalkingBackFor;
            // The gap jumps after a stop, so the best-gap record from before it would be
            // meaningless.
            _closestGot = float.MaxValue;
            _stuckSince = 0f;
        }

        // this settler's own place in the line
        bool fromLineStart = Innangard.Trade.Caravan.WalksFromLineStart(lane, phase);
        float progress = Innangard.Trade.Caravan.ProgressOf(route, lane);
        Vector3 own = Innangard.Trade.CaravanCrew.PlaceInLine(route, progress, fromLineStart, n);
        float gap = Utils.DistanceXZ(s.Position, own);

        // first sight of the line: a settler not already at its place is put onto it
        if (!_lined)
        {
            // Only the very first tick may snap the settler onto its place; later gaps go through
            // the stuck and lift checks.
            _lined = true;
            if (gap > CloseEnough)
            {
                s.Follower.PlaceFollowerAt(own + Vector3.up * 0.35f);
                s.SetStatus("$inn_status_caravan_walking");
                return;
            }
        }

        // a push that has not got the settler any nearer for a while is given up, and the settler is put onto its place
        if (gap > CloseEnough && gap >= _closestGot - 0.5f)
        {
            // Gaining less than 0.5m on the best gap still counts as stuck: best 10m, now 9.7m,
            // the timer keeps running.
            if (_stuckSince <= 0f)
            {
                _stuckSince = Time.time;
            }
            else if (Time.time - _stuckSince >= StuckAfter)
            {
                Diagnostics.Log($"Innangard[caravan]: {s.PanelName} got no nearer its place for {StuckAfter:0}s ({gap:0}m off); lifting it onto the line");
                s.Follower.PlaceFollowerAt(own + Vector3.up * 0.35f);
                _stuckSince = 0f;
                _closestGot = float.MaxValue;
                s.SetStatus("$inn_status_caravan_walking");
                return;
            }
        }
        else
        {
            _stuckSince = 0f;
            // The best gap is only recorded when it improves by more than 0.5m or the settler is
            // within CloseEnough.
            _closestGot = gap;
        }

        // While walking back from a stop, only the stuck check can lift a settler, however far
        // behind it is.
        if (gap > LiftPast && Time.time >= _walkingBackUntil)
        {
            if (Time.time >= _nextComplaint)
            {
                // Only the log line is rate-limited; the settler is put back every time this
                // branch is taken.
                _nextComplaint = Time.time + 20.0f; // at most once every twenty seconds
                Diagnostics.Log($"Innangard[caravan]: {s.PanelName} was {gap:0}m off its place "
                    + "in the line; put back on the road");
            }
            s.Follower.PlaceFollowerAt(own + Vector3.up * 0.35f);
            s.SetStatus("$inn_status_caravan_walking");
            return;
        }

        // paced in the line: the wagon's own pace at this point along the route, at least the catch-up pace for a
        // settler far behind while walking back from a stop, and never more than the settler's run speed
        if (s.Char != null)
        {
            float pace = Innangard.Trade.Caravan.SpeedAt(route, progress);
            if (gap > CatchUpPast && Time.time < _walkingBackUntil)
            {
                pace = Mathf.Max(pace, CatchUpPace);
            }
            // A run speed of zero or less leaves the pace uncapped.
            if (s.Char.m_runSpeed > 0f)
            {
                pace = Mathf.Min(pace, s.Char.m_runSpeed);
            }
            s.Char.m_walkSpeed = pace;
            s.Char.SetWalk(true);
        }

        // steered at a place a little past their own along the line, capped at the end of the route
        float aimed = Mathf.Min(Mathf.Max(0f, progress - n * 2.2f) + AimAhead, Mathf.Max(0f, route.Length - n * 2.2f));
        // Seats are 2.2m apart. With n 2, progress 50 and length 100, aimed is 45.6 + 4 = 49.6; at
        // progress 99 it is capped at 95.6. Walking from the far end it is mirrored as length
        // minus aimed.
        float along = fromLineStart ? aimed : route.Length - aimed;
        // The clamp keeps the point on the route, whatever length and progress hold.
        Vector3 aim = Innangard.Trade.CaravanCrew.At(route, Mathf.Clamp(along, 0f, route.Length));
        s.GoTo(aim, CloseEnough, run: false, SettlerWork.TargetKind.Escort);
        s.SetStatus("$inn_status_caravan_walking");
    }
}
