using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>What a caravan lane does when nobody sends it by hand: on its schedule the server sends it
/// once there is enough worth carrying, and a lane may bring the far end's spare goods home with it.</summary>
internal static class CaravanRuns
{
    /// <summary>Seconds between two looks at every route's schedule.</summary>
    private const float BetweenTicks = 15f;

    /// <summary>
    /// This starts at 0, so the first call looks at once.
    /// </summary>
    private static float _nextTick;

    /// <summary>How much of a load counts as worth leaving for.</summary>
    private static float FullEnough { get => Mathf.Clamp01(InnConfig.CaravanFullLoadAt?.Value ?? 0.9f); }

    /// <summary>How the caravan is to leave on its own, whoever ticks.</summary>
    internal enum Schedule { ByHand = 0, WhenFull = 1, Daily = 2 }

    /// <summary>How a lane of this route runs, for the UIs. A lane that has never been set reads
    /// <see cref="Schedule.ByHand"/>, the conservative choice for a run that would otherwise leave by
    /// itself.</summary>
    internal static Schedule ScheduleOf(TradeRoute.Record route, Caravan.Lane lane)
    {
        ZDO? zdo = Caravan.Zdo(route);
        int raw = zdo == null ? 0 : zdo.GetInt(Caravan.Key("inn_caravan_sched", lane), 0);
        // A stored value outside the enum reads as ByHand, so a corrupt value never makes a lane
        // leave on its own.
        return raw is >= (int)Schedule.ByHand and <= (int)Schedule.Daily ? (Schedule)raw : Schedule.ByHand;
    }

    /// <summary>Switches how one lane leaves, on the route's record.</summary>
    internal static bool SetSchedule(TradeRoute.Record route, Caravan.Lane lane, Schedule schedule)
    {
        ZDO? zdo = Caravan.Zdo(route);
        // Nothing is written, and false is returned, when the route has no record or it can't be
        // taken.
        if (zdo == null || !Ownership.TakeAbandoned(zdo)) return false;
        zdo.Set(Caravan.Key("inn_caravan_sched", lane), (int)schedule);
        Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane now runs {schedule}");
        return true;
    }

    /// <summary>Whether one lane brings a load back from the far end. Off unless it has been turned
    /// on.</summary>
    internal static bool BringsBack(TradeRoute.Record route, Caravan.Lane lane)
    {
        ZDO? zdo = Caravan.Zdo(route);
        return zdo != null && zdo.GetInt(Caravan.Key("inn_caravan_backhaul", lane), 0) == 1;
    }

    /// <summary>Switches the bring-home on one lane, on the route's record.</summary>
    internal static bool SetBringsBack(TradeRoute.Record route, Caravan.Lane lane, bool on)
    {
        ZDO? zdo = Caravan.Zdo(route);
        if (zdo == null || !Ownership.TakeAbandoned(zdo)) return false;
        zdo.Set(Caravan.Key("inn_caravan_backhaul", lane), on ? 1 : 0);
        Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane {(on ? "brings" : "no longer brings")} a load back");
        return true;
    }

    /// <summary>Whether a lane is loaded with home rather than a trip out. The phase roles do not change -
    /// <see cref="TradeRoute.Record.FromWhere"/> is still where it sets out from - so anything that walks
    /// a crew or burns wear asks this.</summary>
    internal static bool CarryingBack(TradeRoute.Record route, Caravan.Lane lane)
    {
        ZDO? zdo = Caravan.Zdo(route);
        return zdo != null && zdo.GetInt(Caravan.Key("inn_caravan_carryback", lane), 0) == 1;
    }

    /// <summary>What a lane out of <paramref name="farEnd"/> is loaded with on the way home: the goods that
    /// far settlement offers for trade, past what it has reserved, fitted by weight to the lane's capacity -
    /// or nothing when the lane is not bringing home or that dock has nothing to spare. What fits is taken
    /// from the dock at once.</summary>
    internal static string ReturnLoad(TradeRoute.Record route, ZDO routeZdo, Caravan.Lane lane, ZDOID farEnd)
    {
        if (route == null || routeZdo == null || !BringsBack(route, lane) || farEnd == ZDOID.None) return string.Empty;
        FrithstoneRegistry.Record? far = FrithstoneRegistry.Find(farEnd);
        if (far == null) return string.Empty;

        // What this far end offers to trade, past what it has reserved.
        Dictionary<string, int> earnings = NetBalance.LeaveReserved(ZDOMan.instance.GetZDO(farEnd), RemoteDock.Offer(far, false));
        // By weight, against the lane's recorded capacity or, without one, the caravan's own.
        float intake = routeZdo.GetFloat(Caravan.Key("inn_caravan_capacity", lane), 0f);
        // A missing, zero or negative recorded capacity falls back to the caravan's own.
        if (intake <= 0f) intake = Caravan.Capacity(route, lane);

        Dictionary<string, int> load = TradeGoods.FitByWeight(earnings, intake);
        if (load.Count == 0) { Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane found nothing on {far.Name}'s dock to bring back"); return string.Empty; }

        // Only as much as fits is withdrawn: the rest stays with that settlement.
        bool accountable = ZNet.instance != null && ZNet.instance.IsServer();
        // Take can hand over less than asked. The load written out is what was really taken.
        Dictionary<string, int> taken = RemoteDock.Take(far, load, accountable, false);
        if (taken.Count == 0) return string.Empty;

        Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane loaded {TradeGoods.Total(taken)} goods ({TradeGoods.WeightOf(taken):0} kg of {intake:0}) at {far.Name} to bring back");
        return TradeGoods.Write(taken);
    }

    internal static void Tick()
    {
        if (Time.time < _nextTick || ZNet.instance == null || ZDOMan.instance == null) return;
        if (!TradeFeature.Enabled) return;
        // The timer is reset before the server check, so clients also wait between looks. TestPace
        // shortens the wait but never lengthens it: at pace 3 the wait is 5 s.
        _nextTick = Time.time + BetweenTicks / Mathf.Max(1f, Caravan.TestPace);
        if (!ZNet.instance.IsServer()) return;     // the server decides for every route

        foreach (TradeRoute.Record route in TradeRoute.All())
        {
            foreach (Caravan.Lane lane in Caravan.Lanes)
            {
                Schedule schedule = ScheduleOf(route, lane);
                if (schedule == Schedule.ByHand) continue;
                // A lane already on the road is not sent again until its run has ended.
                if (Caravan.PhaseOf(route, lane) != Caravan.Phase.None) continue;   // already on its way
                TrySend(route, lane, schedule);
            }
        }
    }

    /// <summary>Sends a lane on its scheduled run, when there is something worth sending and the far
    /// barrel can take it.</summary>
    private static void TrySend(TradeRoute.Record route, Caravan.Lane lane, Schedule schedule)
    {
        ZDOID from = Caravan.SentBy(route, lane);
        ZDOID far = Caravan.SentBy(route, Caravan.Other(lane));
        FrithstoneRegistry.Record? building = FrithstoneRegistry.Find(from);
        if (building == null || far == ZDOID.None || !TradeChest.Somewhere(far)) return;   // Nobody to send or receive a settlement's goods
        if (OutpostShip.FeedsHungryOutpost(route, lane)) return;

        ZDO? routeZdo = Caravan.Zdo(route);
        // By weight, against the caravan's capacity.
        float intake = Caravan.Capacity(route, lane);
        Dictionary<string, int> fit = TradeGoods.FitByWeight(NetBalance.LeaveReserved(ZDOMan.instance.GetZDO(from), RemoteDock.Offer(building, false)), intake);
        if (fit.Count == 0) return;

        float weight = TradeGoods.WeightOf(fit);
        bool whenFull = schedule == Schedule.WhenFull;

        // When full: wait until a full load has gathered. Daily settles for something worth taking,
        // but leaves at most once a day per lane.
        if (whenFull && weight < intake * FullEnough) return;

        if (schedule == Schedule.Daily)
        {
            long leftAt = routeZdo!.GetLong(Caravan.Key("inn_caravan_left", lane), 0L);
            // Without an environment manager, a day is taken as 1800 s.
            float dayLength = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;
            // A leftAt of 0 means the lane has never left. The wait is one day length divided by
            // the pace: 1800 s at pace 2 is 900 s.
            if (leftAt > 0L && Caravan.Now() - leftAt < dayLength / Mathf.Max(1f, Caravan.TestPace)) return;
        }

        // Drawn past what this settlement has reserved, so a lane does not leave with goods promised elsewhere.
        Dictionary<string, int> taken = RemoteDock.Take(building, fit, true, false);
        if (taken.Count == 0) return;

        string load = TradeGoods.Write(taken);
        // If dispatch fails, the goods already taken go back to the sending ledger so they are not
        // lost.
        if (!Caravan.Dispatch(route, from, load, string.Empty)) { Caravan.HandBack(ZDOMan.instance.GetZDO(from), load); return; }

        Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane left on its own ({schedule}) from {building.Name} with {TradeGoods.Total(taken)} goods, {TradeGoods.WeightOf(taken):0} kg of {intake:0}");
    }
}
