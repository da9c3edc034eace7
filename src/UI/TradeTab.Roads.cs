/*
 * Lists and drives the road cards on the trade tab's first page. ShowTargets picks the registered
 * places worth a card and sorts them nearest first. It fills one pooled RoadRow per place,
 * recording each place's id in _shownTargets and its road, or null, in _shownRoutes at the same
 * index. The card buttons come back through handlers such as Act, SendCaravan, ToggleRoad,
 * ToggleVia and ClearVias, which read the open stone and the local player again and check the slot
 * is still in range before acting. New roads come from RouteSurveyor, whose callback lays the road
 * or records a failed overland link on the stone's ZDO, and LandJoins pre-filters candidates with
 * a cached coarse flood fill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    internal sealed partial class TradeTab
    {
        /// <summary>
        /// Button widths for the via picker and its clear button on every road card, used by
        /// MakeRoadRow.
        /// </summary>
        private const float ViaWidth = 150f;
        private const float ViaClearWidth = 90f;
        /// <summary>
        /// ZDO key on a stone holding the comma-separated settlement codes of places whose overland
        /// survey found no link; NoOverland reads it and RememberNoOverland adds to it through
        /// SharedRoads.
        /// </summary>
        private const string ZdoNoOverland = "inn_no_overland_code";
        /// <summary>
        /// Each flood-fill cell in LandJoins is 48 world units square, and the checked box reaches
        /// LandMargin beyond both points on every side.
        /// </summary>
        private const float LandCell = 48f;
        private const float LandMargin = 1500f;
        /// <summary>
        /// Cap on the flood-fill grid; a larger box is assumed joined without sampling. Two points
        /// 10000 apart in x and z give 272 by 272, about 74000 cells, which is checked, while 21000
        /// apart give 501 by 501, about 251000, which is not.
        /// </summary>
        private const int MostLandCells = 250000;

        /// <summary>
        /// Flood-fill answers by rounded endpoint pair, static so every tab shares them; the key
        /// keeps direction, so from A to B and from B to A are filled and stored separately.
        /// </summary>
        private static readonly Dictionary<string, bool> LandJoined = new Dictionary<string, bool>(StringComparer.Ordinal);
        /// <summary>
        /// The road behind each shown card, index-aligned with _shownTargets and the pool's slots;
        /// null where a place has a card but no laid road.
        /// </summary>
        private readonly List<TradeRoute.Record> _shownRoutes = new List<TradeRoute.Record>();
        /// <summary>
        /// A player's own fold choice per FoldKey. A missing key means the card takes its default
        /// from how busy the road is; Build empties this, so choices last until the tab is built
        /// again.
        /// </summary>
        private readonly Dictionary<string, bool> _roadOpen = new Dictionary<string, bool>(StringComparer.Ordinal);

        /// <summary>
        /// Counts the crew members RoadCrew holds for the local player; without a player the answer
        /// is 0, and the crew section then treats nobody as out.
        /// </summary>
        private static int Out()
        {
            Player player = Player.m_localPlayer;
            return player != null ? RoadCrew.With(player.GetPlayerID()).Count : 0;
        }

        /// <summary>
        /// One button both ways: with any crew out it sends them all off, otherwise it gathers a
        /// crew at the open stone. Nothing happens with trade off, no open stone or no local
        /// player.
        /// </summary>
        private static void TakeOrSend()
        {
            if (!TradeFeature.Enabled)
            {
                return;
            }
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null)
            {
                return;
            }
            // Crew already out comes first, so pressing the button never gathers a second crew on
            // top of one that is out.
            if (Out() > 0)
            {
                int back = RoadCrew.Scatter(player.GetPlayerID());
                Say(string.Format(Localization.instance.Localize("$inn_trade_gang_sent"), back));
                return;
            }
            // WhyNotGather gives a localization key when gathering is barred here, or null when it
            // may go ahead; the key is shown as a warning.
            string why = RoadCrew.WhyNotGather(stone);
            if (why != null)
            {
                Say(Localization.instance.Localize(why), true);
                return;
            }
            int took = RoadCrew.Gather(stone, player);
            // Zero gathered reads as a warning with the nobody message rather than a count of 0.
            Say(took > 0 ? string.Format(Localization.instance.Localize("$inn_trade_gang_took"), took)
                         : Localization.instance.Localize("$inn_trade_gang_nobody"),
                warning: took <= 0);
        }

        /// <summary>
        /// Rebuilds the road cards for a stone and returns how many it shows; the roads closure in
        /// Build uses the count to swap in the none note and to hide the way-out section when there
        /// are no cards.
        /// </summary>
        private int ShowTargets(Frithstone stone)
        {
            _shownTargets.Clear();
            _shownRoutes.Clear();
            if (_targets == null)
            {
                return 0;
            }
            // With no stone, distances are taken from the world origin and the stone id is
            // ZDOID.None, so the listing still runs.
            Vector3 here = stone != null ? stone.transform.position : Vector3.zero;
            ZDOID mine = stone != null ? stone.PersistentId : ZDOID.None;
            Player player = Player.m_localPlayer;
            long actor = player != null ? player.GetPlayerID() : 0;
            bool feature = TradeFeature.Enabled;
            // At a Utangard stone every place counts as wild below, which lets the land test run
            // even for places recorded as having no overland link.
            bool outpost = Utangard.IsAt(stone);

            // A place shows where a road is laid, or where land joins the two and no failed
            // survey is remembered (which Utangard does not keep).
            List<FrithstoneRegistry.Record> places = new List<FrithstoneRegistry.Record>();
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                bool wild = outpost || Utangard.Is(record.Id);
                // A place is listed when it is not this stone, has a name, and either already has
                // a road from here or joins by land. The no-overland record only bars the land
                // test for places outside Utangard. Because of the short-circuit order, LandJoins
                // and its flood fill run only for places with no road and no such record.
                if (record.Id != mine && record.Name.Length > 0
                    && (TradeRoute.Between(mine, record.Id) != null
                        || (wild || !NoOverland(stone, record.SettlementCode)) && LandJoins(here, record.Position)))
                {
                    places.Add(record);
                }
            }
            // Nearest first by flat XZ distance; card slot i then stands for places[i] for the
            // rest of this refresh.
            places.Sort((one, other) => Utils.DistanceXZ(here, one.Position).CompareTo(Utils.DistanceXZ(here, other.Position)));
            // Laid roads are counted in a pass of their own before any card is filled, because a
            // card's fold default needs to know whether its road is the only laid one.
            int laid = 0;
            foreach (FrithstoneRegistry.Record record in places)
            {
                TradeRoute.Record route = TradeRoute.Between(mine, record.Id);
                _shownRoutes.Add(route);
                if (route != null)
                {
                    laid++;
                }
            }
            for (int i = 0; i < places.Count; i++)
            {
                _shownTargets.Add(places[i].Id);
                // Row i of the pool holds card i; its buttons were bound to slot i when
                // MakeRoadRow made it.
                RoadRow card = _targets.At(i);
                TradeRoute.Record route = _shownRoutes[i];
                // Without a road the lane is Start and the phase None, so phase-driven labels fall
                // back to their send or idle forms.
                Trade.Caravan.Lane lane = route != null ? Trade.Caravan.LaneFor(route, mine) : Trade.Caravan.Lane.Start;
                Trade.Caravan.Phase phase = route == null ? Trade.Caravan.Phase.None : Trade.Caravan.PhaseOf(route, lane);
                // A caravan on either lane counts; AnythingOut is also what bars forgetting the
                // road in Act.
                bool caravanOut = route != null && Trade.Caravan.AnythingOut(route);
                card.Card.Name.text = NameAndWhere(places[i].Name, places[i].Where(here));
                ShowCounted(stone, places[i].Id, card.Card.Counted, route != null);
                card.Card.Status.Say(RoadStatus(route, lane, mine, places[i], caravanOut));
                // Managing a road needs the right over both places, checked here for the hints and
                // again in every handler.
                bool mayManage = RouteAccess.CanManageBoth(actor, mine, places[i].Id);
                InnangardGui.Say(card.Way, route != null ? "$inn_trade_route_forget" : "$inn_trade_route_survey");
                // The first barring reason wins, in this order: not the player's, a caravan out,
                // trade off, a survey already running. The last two only apply with no road, so
                // forgetting a laid road stays possible with trade off. Null leaves the button
                // usable.
                string wayWhy = !mayManage ? "$inn_trade_route_not_yours"
                              : caravanOut ? "$inn_trade_route_caravan_out"
                              : route == null && !feature ? "$inn_trade_off_hint"
                              : route == null && RouteSurveyor.Working ? "$inn_trade_route_busy" : null;
                Why(card.Way, wayWhy == null, wayWhy);
                // The goods button exists only for a laid road.
                card.Goods.gameObject.SetActive(route != null);
                // While this lane's caravan is in any phase the button calls it back, otherwise it
                // sends one.
                InnangardGui.Say(card.Goods, phase != Trade.Caravan.Phase.None ? "$inn_trade_caravan_call" : "$inn_trade_caravan_send");
                // Calling back is allowed only while the caravan is outbound; unloading or
                // returning gives the too-late hint, matching what SendCaravan says if pressed. No
                // reason is given without a road, since the button is hidden then.
                string goodsWhy = route == null ? null
                                : !feature ? "$inn_trade_off_hint"
                                : !mayManage ? "$inn_trade_route_not_yours"
                                : phase != Trade.Caravan.Phase.None && phase != Trade.Caravan.Phase.Outbound ? "$inn_trade_caravan_too_late" : null;
                Why(card.Goods, goodsWhy == null, goodsWhy);
                // A laid road folds. It opens by default when it is the only one, or something
                // runs on it or is set for it, unless the player has turned it himself.
                bool foldable = route != null && feature;
                bool open = false;
                if (foldable)
                {
                    // The first count is discarded; only animals on the road feed the default.
                    Trade.PackAnimals.Count(route, lane, out int _, out int animals);
                    // For example, a card is open by default if its road is the sole laid one, its
                    // caravan is in any phase, it has animals on the road, it runs on WhenFull or
                    // Daily, or it brings goods back.
                    bool busy = laid == 1 || phase != Trade.Caravan.Phase.None || animals > 0
                                || Trade.CaravanRuns.ScheduleOf(route, lane) != Trade.CaravanRuns.Schedule.ByHand
                                || Trade.CaravanRuns.BringsBack(route, lane);
                    // A stored choice overrides the default in both directions, so a busy road the
                    // player closed stays closed.
                    open = _roadOpen.TryGetValue(FoldKey(mine, places[i].Id), out bool turned) ? turned : busy;
                }
                // Via points are read for the pair even without a road, since they also steer the
                // first survey that Act starts.
                List<Vector3> vias = Trade.RouteVias.Now(Zdo(stone), places[i].SettlementCode);
                // Armed means map picking is currently set for this stone and place; the Via
                // button shows it as chosen.
                bool armed = Trade.RouteVias.IsArmed(mine, places[i].SettlementCode);
                // The via row is hidden unless the player may manage both places and trade is on.
                card.ViaRow.SetActive(mayManage && feature);
                InnangardGui.Chosen(card.Via, armed);
                Why(card.ViaClear, vias.Count > 0, "$inn_via_none");
                // The note counts the picked via points, with a different key once a road is laid;
                // it is blank with none.
                card.ViaNote.text = vias.Count == 0 ? string.Empty
                    : string.Format(Localization.instance.Localize(route != null ? "$inn_via_count_again" : "$inn_via_count"),
                                    vias.Count);
                // The card remembers what it shows, so ToggleRoad can flip exactly that, default
                // or not.
                card.Open = open;
                Fold(card.Card, foldable, open);
                // Run settings are only read and drawn for open cards.
                card.Runs.SetActive(open);
                if (open)
                {
                    ShowRuns(card, route, lane, mayManage, "$inn_trade_route_not_yours");
                }
            }
            // Pool rows past the last place are hidden rather than removed.
            _targets.HideFrom(places.Count);
            return places.Count;
        }

        /// <summary>
        /// Keys a fold choice by the open stone then the other place, as in "A&gt;B"; opening from
        /// B gives "B&gt;A", so each side keeps its own choice.
        /// </summary>
        private static string FoldKey(ZDOID mine, ZDOID other)
        {
            return mine.ToString() + ">" + other.ToString();
        }

        /// <summary>Turns a road card's fold over and remembers it for the pair of places.</summary>
        private void ToggleRoad(int slot)
        {
            // The open stone is read again, since the click can come after the panel has moved to
            // another stone.
            Frithstone stone = InnangardGui.OpenFor;
            // The slot must exist in both the shown list and the pool before its card is read.
            if (stone == null || _targets == null || slot < 0 || slot >= _shownTargets.Count || slot >= _targets.Count)
            {
                return;
            }
            RoadRow card = _targets.At(slot);
            // Flips what the card shows, which may still be the busy default, and from then on the
            // stored choice overrides the default for this pair.
            bool now = !card.Open;
            {
                ZDOID id = _shownTargets[slot];
                _roadOpen[FoldKey(stone.PersistentId, id)] = now;
            }
            // Redrawn at once so the fold and run settings change on the click rather than at the
            // next refresh.
            ShowTargets(stone);
        }

        /// <summary>What a card's status line says of its road: unsurveyed, the caravans on it,
        /// or its length, how much is built, what lies in no-build ground and its load.</summary>
        private static string RoadStatus(TradeRoute.Record route, Trade.Caravan.Lane lane, ZDOID mine,
                                         FrithstoneRegistry.Record other, bool caravanOut)
        {
            if (route == null)
            {
                return Localization.instance.Localize("$inn_trade_card_unsurveyed");
            }
            // A caravan out on either lane replaces the length line with what the caravans are
            // doing.
            if (caravanOut)
            {
                return OnTheRoad(route, mine, other.Name);
            }
            int metres = Mathf.RoundToInt(route.Length);
            // A path road is described by length only, with a key chosen by whether the other
            // place is in Utangard; other roads add the built percent from Built.
            string land = TradeRoute.IsPath(route)
                ? string.Format(Localization.instance.Localize(Utangard.Is(other.Id) ? "$inn_trade_route_outpost" : "$inn_trade_route_outpost_home"), metres)
                : string.Format(Localization.instance.Localize("$inn_trade_route_have"), metres, Built(route));
            if (!TradeRoute.IsPath(route))
            {
                // Metres of the road lying in no-build ground; the name given back is not used
                // here.
                float touching = Trade.NoBuildZones.MetresInside(route, out string who);
                // Under a metre counts as none. When there is ground to report it takes the place
                // of the load, so the status shows either the no-build metres or the load, not
                // both.
                if (touching >= 1f)
                {
                    return land + "  ·  " + string.Format(Localization.instance.Localize("$inn_trade_route_nobuild"), Mathf.RoundToInt(touching));
                }
            }
            // The load is this lane's caravan capacity rounded to a whole number.
            string freight = string.Format(Localization.instance.Localize("$inn_runs_load"), Mathf.RoundToInt(Trade.Caravan.Capacity(route, lane)));
            return land + "  ·  " + freight;
        }

        /// <summary>How much of a road is built or paved, in percent.</summary>
        private static int Built(TradeRoute.Record route)
        {
            // A road with no segments reads 0 percent, which also keeps the division below from
            // dividing by zero.
            if (route.Segments.Length == 0)
            {
                return 0;
            }
            int done = 0;
            for (int i = 0; i < route.Segments.Length; i++)
            {
                Trade.TradeRoute.Stretch state = route.StateOf(i);
                // Built and paved both count as done; other stretch states do not.
                if (state == Trade.TradeRoute.Stretch.Built || state == Trade.TradeRoute.Stretch.Paved)
                {
                    done++;
                }
            }
            // For example 7 of 10 stretches gives 70, and 2 of 3 gives 66.67, which rounds to 67.
            return Mathf.RoundToInt(100f * done / route.Segments.Length);
        }

        /// <summary>What this place's caravan on a road is doing, and the other place's.</summary>
        private static string OnTheRoad(TradeRoute.Record route, ZDOID mine, string theirName)
        {
            // This place's lane is found from the road itself for the stone given.
            Trade.Caravan.Lane lane = Trade.Caravan.LaneFor(route, mine);
            string doing = Doing(route, lane);
            string theirs = Theirs(route, Trade.Caravan.Other(lane), theirName);
            // Joins the two parts with a dot, dropping whichever is empty; both empty gives an
            // empty line.
            return theirs.Length == 0 ? doing : (doing.Length == 0 ? theirs : doing + "  ·  " + theirs);
        }

        /// <summary>The other place's caravan: coming here and when, or gone home.</summary>
        private static string Theirs(TradeRoute.Record route, Trade.Caravan.Lane lane, string theirName)
        {
            Trade.Caravan.Phase phase = Trade.Caravan.PhaseOf(route, lane);
            // With no caravan on the other lane the part is empty and OnTheRoad leaves it out.
            if (phase == Trade.Caravan.Phase.None)
            {
                return string.Empty;
            }
            // An outpost run picks its own pair of keys. Outbound shows the other place and the
            // time to arrival; any other phase is shown as gone home.
            bool back = Trade.Caravan.IsOutpostRun(route, lane);
            return phase == Trade.Caravan.Phase.Outbound
                ? string.Format(Localization.instance.Localize(back ? "$inn_trade_run_incoming" : "$inn_trade_caravan_incoming"), theirName,
                                Spell(Trade.Caravan.SecondsToArrival(route, lane)))
                : string.Format(Localization.instance.Localize(back ? "$inn_trade_run_theirs_home" : "$inn_trade_caravan_theirs_home"), theirName);
        }

        /// <summary>What this place's own caravan on a road carries, and how long it has left.</summary>
        private static string Doing(TradeRoute.Record route, Trade.Caravan.Lane lane)
        {
            Trade.Caravan.Phase phase = Trade.Caravan.PhaseOf(route, lane);
            // An idle lane says nothing.
            if (phase == Trade.Caravan.Phase.None)
            {
                return string.Empty;
            }
            // The cargo count is the total of all goods lines on the lane.
            int cargo = TradeGoods.Total(Trade.Caravan.CargoOf(route, lane));
            // An outpost run only tells out and back: outbound counts down to arrival, any later
            // phase counts down the time left.
            if (Trade.Caravan.IsOutpostRun(route, lane))
            {
                return phase == Trade.Caravan.Phase.Outbound
                    ? string.Format(Localization.instance.Localize("$inn_trade_run_out"), cargo, Spell(Trade.Caravan.SecondsToArrival(route, lane)))
                    : string.Format(Localization.instance.Localize("$inn_trade_run_back"), cargo, Spell(Trade.Caravan.SecondsLeft(route, lane)));
            }
            string key;
            // Ordinary caravans: unloading and returning have their own keys, while outbound and
            // any other phase fall to the out key. Every key gets the cargo and the time left.
            switch (phase)
            {
                case Trade.Caravan.Phase.Unloading:
                    {
                        key = "$inn_trade_caravan_unloading";
                        break;
                    }
                case Trade.Caravan.Phase.Returning:
                    {
                        key = "$inn_trade_caravan_back";
                        break;
                    }
                default:
                    {
                        key = "$inn_trade_caravan_out";
                        break;
                    }
            }
            return string.Format(Localization.instance.Localize(key), cargo, Spell(Trade.Caravan.SecondsLeft(route, lane)));
        }

        /// <summary>A span of seconds in hours and minutes, minutes and seconds, or seconds.</summary>
        private static string Spell(double seconds)
        {
            // Negative spans read as zero. Rounding comes first, so 59.6 seconds becomes 60 and
            // prints as one minute and zero seconds.
            int total = Mathf.Max(0, Mathf.RoundToInt((float)seconds));
            // For example 3725 seconds gives 1 hour and 2 minutes, the 125 left over being 2 whole
            // minutes; the seconds are dropped in this form.
            if (total >= 3600)
            {
                return string.Format(Localization.instance.Localize("$inn_time_hm"), total / 3600, total % 3600 / 60);
            }
            // For example 75 seconds gives 1 minute and 15 seconds.
            if (total >= 60)
            {
                return string.Format(Localization.instance.Localize("$inn_time_ms"), total / 60, total % 60);
            }
            return string.Format(Localization.instance.Localize("$inn_time_s"), total);
        }

        /// <summary>
        /// The goods button: sends a caravan when this lane is idle, calls it back while outbound,
        /// and refuses in any later phase. confirmed is set only by the confirmation callback
        /// below.
        /// </summary>
        private void SendCaravan(int slot, bool confirmed = false)
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (!TradeFeature.Enabled || stone == null || player == null || slot < 0 || slot >= _shownTargets.Count)
            {
                return;
            }
            // The road is looked up fresh instead of taken from _shownRoutes, so one laid or
            // forgotten since the last refresh is seen as it is now.
            TradeRoute.Record route = TradeRoute.Between(stone.PersistentId, _shownTargets[slot]);
            if (route == null)
            {
                return;
            }
            // Missing rights are reported as a warning, unlike the silent returns above.
            if (!RouteAccess.CanManageBoth(player.GetPlayerID(), route))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }
            // The lane is this stone's end of the road; sending or recalling acts only on it.
            Trade.Caravan.Lane lane = Trade.Caravan.LaneFor(route, stone.PersistentId);
            Trade.Caravan.Phase phase = Trade.Caravan.PhaseOf(route, lane);
            switch (phase)
            {
                case Trade.Caravan.Phase.Outbound:
                    {
                        // Calling an outpost run back asks first.
                        bool outpost = Trade.Caravan.IsOutpostRun(route, lane);
                        if (outpost && !confirmed)
                        {
                            // The question is answered later, after refreshes may have reordered
                            // the cards, so the callback goes ahead only if the slot still shows
                            // the same place.
                            ZDOID expected = _shownTargets[slot];
                            Ask(string.Format(Localization.instance.Localize("$inn_trade_run_recall_confirm"),
                                              FrithstoneRegistry.NameOf(expected)),
                                "$inn_trade_run_recall_yes",
                                () =>
                            {
                                if (slot < _shownTargets.Count && _shownTargets[slot] == expected)
                                {
                                    SendCaravan(slot, true);
                                }
                            });
                            return;
                        }
                        // An ordinary caravan is called back at once without asking; Abandon gets
                        // the player's id.
                        Trade.Caravan.Abandon(route, lane, player.GetPlayerID());
                        Say(Localization.instance.Localize(outpost ? "$inn_trade_run_called" : "$inn_trade_caravan_called"));
                        return;
                    }
                case Trade.Caravan.Phase.None:
                    {
                        // Sending needs a dock at this stone and a trade chest at the other place,
                        // each reported as a warning naming which end lacks it.
                        if (!Trade.Caravan.HasADock(stone))
                        {
                            Say(Localization.instance.Localize("$inn_trade_caravan_no_dock_here"), true);
                            return;
                        }
                        if (!TradeChest.Somewhere(_shownTargets[slot]))
                        {
                            Say(string.Format(Localization.instance.Localize("$inn_trade_caravan_no_dock_there"),
                                              FrithstoneRegistry.NameOf(_shownTargets[slot])), true);
                            return;
                        }
                        // Goods are picked by weight up to this stone's lane capacity and handed
                        // to Send, which gives back what it actually put on the caravan, or null
                        // when nothing went.
                        Dictionary<string, int> load = Trade.Caravan.LoadByWeight(stone, Trade.Caravan.Capacity(route, stone.PersistentId));
                        Dictionary<string, int> put = Trade.Caravan.Send(route, stone, load, string.Empty);
                        if (put == null)
                        {
                            Say(Localization.instance.Localize("$inn_trade_caravan_nothing"), true);
                            return;
                        }
                        // Loading again with no limit counts what is still waiting in the dock; 0
                        // picks the all-sent message, anything more picks one of the partly-sent
                        // keys, the path form for path roads.
                        int left = TradeGoods.Total(Trade.Caravan.Load(stone, int.MaxValue));
                        Say(string.Format(Localization.instance.Localize(left <= 0 ? "$inn_trade_caravan_sent"
                                : TradeRoute.IsPath(route) ? "$inn_trade_caravan_sent_some_path" : "$inn_trade_caravan_sent_some"),
                            TradeGoods.Total(put), left, Mathf.RoundToInt(TradeGoods.WeightOf(put))));
                        // FrithLore.Tell is called with this lore key on each successful send.
                        FrithLore.Tell("inn_lore_cart");
                        return;
                    }
                // Unloading or returning caravans cannot be called back.
                default:
                    {
                        Say(Localization.instance.Localize("$inn_trade_caravan_too_late"), true);
                        return;
                    }
            }
        }

        /// <summary>A road card's survey button: surveys a new road, or forgets a laid one
        /// after asking.</summary>
        private void Act(int slot, bool confirmed = false)
        {
            // The open stone and player are read again since the call may come from a confirmation
            // answered later.
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || slot < 0 || slot >= _shownTargets.Count)
            {
                return;
            }
            FrithstoneRegistry.Record target = FrithstoneRegistry.Find(_shownTargets[slot]);
            if (target == null)
            {
                return;
            }
            ZDOID mine = stone.PersistentId;
            // The right over both places is checked before anything else, so a player without it
            // learns nothing about the road's state.
            if (!RouteAccess.CanManageBoth(player.GetPlayerID(), mine, target.Id))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }
            TradeRoute.Record route = TradeRoute.Between(mine, target.Id);
            // With trade off only forgetting a laid road goes ahead; surveying a new one returns
            // without a message.
            if (!TradeFeature.Enabled && route == null)
            {
                return;
            }
            // A caravan out on either lane bars forgetting the road.
            if (route != null && Trade.Caravan.AnythingOut(route))
            {
                Say(Localization.instance.Localize("$inn_trade_route_caravan_out"), true);
                return;
            }
            if (route == null)
            {
                // Before a new survey, the two are too close when either stone's area covers the
                // other's position; both directions are asked.
                if (Frithstone.CoversPointAt(stone.transform.position, target.Position)
                    || Frithstone.CoversPointAt(target.Position, stone.transform.position))
                {
                    Say(string.Format(Localization.instance.Localize("$inn_trade_route_too_close"), target.Name), true);
                    return;
                }
            }
            if (route != null)
            {
                if (!confirmed)
                {
                    ZDOID expected = target.Id;
                    // The question changes when any stretch of the road is already built.
                    Ask(string.Format(Localization.instance.Localize(TradeRoute.AnythingBuilt(route) ? "$inn_trade_route_forget_built_confirm" : "$inn_trade_route_forget_confirm"),
                                      target.Name),
                        "$inn_trade_confirm_yes",
                        () =>
                    {
                        if (slot < _shownTargets.Count && _shownTargets[slot] == expected)
                        {
                            Act(slot, true);
                        }
                    });
                    return;
                }
                // Forget can fail; the player is told to try again and the road stays.
                if (!TradeRoute.Forget(route.Id))
                {
                    Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                    return;
                }
                // The map overlay is told to forget after each change to the laid roads, here and
                // after laying.
                RouteMapOverlay.Forget();
                Say(string.Format(Localization.instance.Localize("$inn_trade_route_gone"), target.Name));
                return;
            }
            // Only one survey runs at a time, across all cards.
            if (RouteSurveyor.Working)
            {
                Say(Localization.instance.Localize("$inn_trade_route_busy"), true);
                return;
            }
            // These values are taken now for the callback, which fires when the survey ends.
            string fromName = Trade.SettlementName.Of(stone);
            string toName = target.Name;
            Vector3 start = stone.transform.position;
            ZDOID there = target.Id;
            string thereCode = target.SettlementCode;
            // _surveying drives the live note Build shows, and _surveyingSea false makes that note
            // watch RouteSurveyor.
            _surveying = string.Format(Localization.instance.Localize("$inn_trade_route_working"), toName);
            _surveyingSea = false;
            Say(_surveying);
            RouteSurveyor.Begin(stone, start, target.Position, fromName, toName,
                survey =>
                {
                    if (survey.Result == RouteSurveyor.Verdict.Ok)
                    {
                        // The road is kept only if Lay accepts it; refusal is reported as not the
                        // player's and returns before Answer, so the working note is then cleared
                        // by the live closure once the surveyor stops rather than by Answer.
                        if (!TradeRoute.Lay(mine, there, start, target.Position, start, survey.Points, survey.Length, survey.Segments))
                        {
                            Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                            return;
                        }
                        FrithLore.Tell("inn_lore_way");
                        RouteMapOverlay.Forget();
                    }
                    else if (survey.Result == RouteSurveyor.Verdict.NoLink)
                    {
                        // Remembered, so the place is not offered again overland.
                        RememberNoOverland(stone, thereCode);
                    }
                    // Every other verdict, and success after laying, is reported by Answer.
                    Answer(survey, toName);
                },
                Trade.RouteVias.Now(Zdo(stone), thereCode));
        }

        /// <summary>Arms or disarms picking places on the map for a road to go by.</summary>
        private void ToggleVia(int slot)
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || slot < 0 || slot >= _shownTargets.Count)
            {
                return;
            }
            FrithstoneRegistry.Record target = FrithstoneRegistry.Find(_shownTargets[slot]);
            if (target == null || !RouteAccess.CanManageBoth(player.GetPlayerID(), stone.PersistentId, target.Id))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }
            // A second press on an armed card disarms the picking instead of arming it again.
            if (Trade.RouteVias.IsArmed(stone.PersistentId, target.SettlementCode))
            {
                Trade.RouteVias.Disarm();
                Say(Localization.instance.Localize("$inn_via_disarmed"));
                return;
            }
            Trade.RouteVias.Arm(stone.PersistentId, target.SettlementCode);
            Say(string.Format(Localization.instance.Localize("$inn_via_armed"), target.Name));
            Vector3 from = stone.transform.position;
            // The map opens halfway between the stone and the place, or on the stone when the
            // place's position is the zero vector.
            Vector3 middle = target.Position != Vector3.zero ? Vector3.Lerp(from, target.Position, 0.5f) : from;
            // The armed message goes out twice, as a notice and in the middle of the screen,
            // before the panel closes and the map opens.
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                string.Format(Localization.instance.Localize("$inn_via_armed"), target.Name), 0, null, false);
            InnangardGui.CloseIfOpen();
            Trade.RouteVias.OpenMapAt(middle);
        }

        /// <summary>
        /// Clears every via point for the pair by saving an empty list under the place's settlement
        /// code; a player without the right is turned away here without a message.
        /// </summary>
        private void ClearVias(int slot)
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            ZDO zdo = Zdo(stone);
            if (zdo == null || player == null || slot < 0 || slot >= _shownTargets.Count)
            {
                return;
            }
            FrithstoneRegistry.Record target = FrithstoneRegistry.Find(_shownTargets[slot]);
            if (target == null || !RouteAccess.CanManageBoth(player.GetPlayerID(), stone.PersistentId, target.Id))
            {
                return;
            }
            Trade.RouteVias.Save(zdo, target.SettlementCode, new List<Vector3>(), player.GetPlayerID());
            Say(Localization.instance.Localize("$inn_via_cleared"));
        }

        /// <summary>
        /// Turns a survey verdict into one message and clears the working note. Without a local
        /// player it returns at once and leaves the note for the live closure to clear.
        /// </summary>
        private static void Answer(RouteSurveyor.Survey survey, string to)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }
            _surveying = string.Empty;
            string said;
            switch (survey.Result)
            {
                case RouteSurveyor.Verdict.Ok:
                    {
                        said = string.Format(Localization.instance.Localize("$inn_trade_route_found"),
                                             to, Mathf.RoundToInt(survey.Length), survey.Segments);
                        break;
                    }
                case RouteSurveyor.Verdict.TooLarge:
                    {
                        said = string.Format(Localization.instance.Localize("$inn_trade_route_toofar"), to);
                        break;
                    }
                case RouteSurveyor.Verdict.NoStart:
                // No ground at the start or at the end gives the same message.
                case RouteSurveyor.Verdict.NoEnd:
                    {
                        said = string.Format(Localization.instance.Localize("$inn_trade_route_noground"), to);
                        break;
                    }
                case RouteSurveyor.Verdict.WalledIn:
                    {
                        // When the survey names what walls it in, that name is used; otherwise the
                        // target's name.
                        said = string.Format(Localization.instance.Localize("$inn_trade_route_nogate"),
                                             survey.About.Length > 0 ? survey.About : to);
                        break;
                    }
                case RouteSurveyor.Verdict.BadVia:
                    {
                        // The failing via is reported by the index the survey gives.
                        said = string.Format(Localization.instance.Localize("$inn_trade_route_badvia"), survey.ViaIndex);
                        break;
                    }
                case RouteSurveyor.Verdict.Unseen:
                    {
                        said = string.Format(Localization.instance.Localize("$inn_trade_route_unseen"),
                                             survey.About.Length > 0 ? survey.About : to);
                        break;
                    }
                // NoLink and any other verdict fall here.
                default:
                    {
                        said = string.Format(Localization.instance.Localize("$inn_trade_route_nolink"), to);
                        break;
                    }
            }
            // Every verdict but Ok is shown as a warning.
            Say(said, survey.Result != RouteSurveyor.Verdict.Ok);
        }

        /// <summary>Whether dry land joins two points, by a coarse flood fill over the world's
        /// heights; remembered per pair, and assumed where the area is too large to check.</summary>
        private static bool LandJoins(Vector3 from, Vector3 to)
        {
            WorldGenerator world = WorldGenerator.instance;
            // No world generator means no heights to sample, and the land is assumed to join; this
            // answer is not cached.
            if (world == null)
            {
                return true;
            }
            // The key rounds both points to whole units and keeps direction: from x 100.4, z -20.6
            // to x 5000, z 300 gives "100,-21>5000,300".
            string key = Mathf.RoundToInt(from.x) + "," + Mathf.RoundToInt(from.z) + ">"
                       + Mathf.RoundToInt(to.x) + "," + Mathf.RoundToInt(to.z);
            if (LandJoined.TryGetValue(key, out bool known))
            {
                return known;
            }
            // The grid covers the box around both points grown by LandMargin on each side. Points
            // 1000 apart on x and 200 on z give 4000/48 = 83.3, so 84+1 = 85 cells wide, and
            // 3200/48 = 66.7, so 67+1 = 68 deep, 5780 cells in all.
            float minX = Mathf.Min(from.x, to.x) - LandMargin;
            float minZ = Mathf.Min(from.z, to.z) - LandMargin;
            int width = Mathf.CeilToInt((Mathf.Max(from.x, to.x) + LandMargin - minX) / LandCell) + 1;
            int depth = Mathf.CeilToInt((Mathf.Max(from.z, to.z) + LandMargin - minZ) / LandCell) + 1;
            // Too big a box is taken as joined and not cached, so the size check runs again each
            // time.
            if (width * depth > MostLandCells)
            {
                return true;
            }
            // A sampled height above 25 counts as dry land; each cell is sampled at its corner in
            // world coordinates.
            const float shore = 25f;
            bool Land(int cellX, int cellZ)
            {
                return world.GetHeight(minX + cellX * LandCell, minZ + cellZ * LandCell) > shore;
            }
            // Both points are snapped to their nearest cell.
            int startX = Mathf.RoundToInt((from.x - minX) / LandCell);
            int startZ = Mathf.RoundToInt((from.z - minZ) / LandCell);
            int endX = Mathf.RoundToInt((to.x - minX) / LandCell);
            int endZ = Mathf.RoundToInt((to.z - minZ) / LandCell);
            bool[] seen = new bool[width * depth];
            Queue<int> waiting = new Queue<int>();
            // The fill starts from every dry cell within two cells of the start, a 5 by 5 block,
            // so a start that falls on a wet sample can still set off from dry ground around it;
            // with no dry cell there the queue stays empty and the answer is false.
            for (int dx = -2; dx <= 2; dx++)
            {
                for (int dz = -2; dz <= 2; dz++)
                {
                    int x = startX + dx;
                    int z = startZ + dz;
                    if (x >= 0 && z >= 0 && x < width && z < depth && !seen[x + z * width] && Land(x, z))
                    {
                        seen[x + z * width] = true;
                        waiting.Enqueue(x + z * width);
                    }
                }
            }
            bool joined = false;
            // A breadth-first fill that stops at the first dry cell within two cells of the end,
            // the same reach as the seeding.
            while (waiting.Count > 0 && !joined)
            {
                int cell = waiting.Dequeue();
                int x = cell % width;
                int z = cell / width;
                if (Mathf.Abs(x - endX) <= 2 && Mathf.Abs(z - endZ) <= 2)
                {
                    joined = true;
                    break;
                }
                // Only the four straight neighbours count, so land meeting only at a corner does
                // not join.
                for (int step = 0; step < 4; step++)
                {
                    int nextX = x + (step == 0 ? 1 : step == 1 ? -1 : 0);
                    int nextZ = z + (step == 2 ? 1 : step == 3 ? -1 : 0);
                    if (nextX >= 0 && nextZ >= 0 && nextX < width && nextZ < depth && !seen[nextX + nextZ * width])
                    {
                        // A neighbour is marked seen before its height is read, so each cell, wet
                        // or dry, is sampled at most once.
                        seen[nextX + nextZ * width] = true;
                        if (Land(nextX, nextZ))
                        {
                            waiting.Enqueue(nextX + nextZ * width);
                        }
                    }
                }
            }
            // Both a found and a missing link are cached under the key.
            LandJoined[key] = joined;
            return joined;
        }

        /// <summary>
        /// Whether the stone has recorded no overland link to the place with the given settlement
        /// code. An empty code or a stone without a ZDO reads as not recorded.
        /// </summary>
        private static bool NoOverland(Frithstone stone, string other)
        {
            ZDO zdo = Zdo(stone);
            if (zdo == null || string.IsNullOrEmpty(other))
            {
                return false;
            }
            string codes = zdo.GetString(ZdoNoOverland, string.Empty);
            if (codes.Length == 0)
            {
                return false;
            }
            // Matching is exact on each comma-separated code: with "ab,cd" stored, "cd" matches
            // and "c" does not.
            foreach (string code in codes.Split(','))
            {
                if (code == other)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Records a failed overland link once: an existing entry, an empty code, no ZDO or no
        /// player leaves the record alone, and the write goes through SharedRoads with the player's
        /// id.
        /// </summary>
        private static void RememberNoOverland(Frithstone stone, string other)
        {
            ZDO zdo = Zdo(stone);
            Player player = Player.m_localPlayer;
            if (zdo == null || player == null || string.IsNullOrEmpty(other) || NoOverland(stone, other))
            {
                return;
            }
            SharedRoads.RememberNoOverland(zdo, ZdoNoOverland, other, player.GetPlayerID());
        }
    }
}
