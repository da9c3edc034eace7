/*
 * Fills the sea part of the routes page: sea cards for coastal or charted places, far cards for
 * places a shipment plan reaches in two or more hops, a harbour line and a hull picker. As with
 * roads, ShowSeaTargets and ShowFarTargets rebuild slot lists (_shownSeaTargets, _shownFar) that
 * the card buttons index into, while the buttons themselves sit in _seaButtons, _shipButtons and
 * _farButtons, filled by the pool factories in Build. Charting goes through SeaSurveyor, whose
 * callback lays the route or adds the pair to the static NoSeaWay set so that place stops being
 * offered uncharted. Chart and Sail take their stone and target or route as arguments instead of
 * reading the open panel.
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
        /// Width of the hull picker button Build places in the ship row.
        /// </summary>
        private const float PickWidth = 140f;

        /// <summary>
        /// Pairs, by SeaPair, whose charting found no harbour there or no link; an uncharted
        /// coastal place in this set gets no sea card. Static, so it holds for every tab, and it is
        /// only added to here.
        /// </summary>
        private static readonly HashSet<string> NoSeaWay = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// The far cards' send buttons by slot, padded with nulls until the pool makes that slot.
        /// </summary>
        private readonly List<Button> _farButtons = new List<Button>();
        private RowPool<PlaceCard> _farTargets;
        private RowPool<PlaceCard> _seaTargets;
        private Text _seaNone;
        /// <summary>
        /// Far place ids, index-aligned with the far card slots.
        /// </summary>
        private readonly List<ZDOID> _shownFar = new List<ZDOID>();
        private readonly List<ZDOID> _shownSeaTargets = new List<ZDOID>();
        /// <summary>
        /// The chart and send buttons of each sea card by slot, padded the same way as the far
        /// buttons.
        /// </summary>
        private readonly List<Button> _seaButtons = new List<Button>();
        private readonly List<Button> _shipButtons = new List<Button>();

        /// <summary>Whether the sea is worth a section here: a coastal place, ships of its
        /// own, or a sea route already charted.</summary>
        private static bool SeaMatters(Frithstone stone)
        {
            // A missing stone has no sea section.
            if (stone == null)
            {
                return false;
            }
            if (Harbour.IsCoastal(stone.transform.position) || Harbour.ShipsOf(stone).Count > 0)
            {
                return true;
            }
            // The registry scan only runs for an inland stone with no ships, to find a charted
            // route that still makes the section worth showing.
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                if (record.Id != stone.PersistentId && SeaRoute.Between(stone.PersistentId, record.Id) != null)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Goods waiting here on their way to somewhere else, a line each.</summary>
        private static string PassingThrough(Frithstone stone)
        {
            // Empty when nothing waits, and Build hides the note on an empty string.
            List<string> lines = new List<string>();
            // Each waiting entry gives the place the goods are bound for and how many there are.
            foreach ((string place, int count) in Shipment.Waiting(stone != null ? stone.PersistentId : ZDOID.None))
            {
                lines.Add(string.Format(Localization.instance.Localize("$inn_ship_waiting"), count, place));
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Rebuilds the far cards and returns how many it shows; a place appears only when
        /// Shipment.Plan finds a plan of two or more hops.
        /// </summary>
        private int ShowFarTargets(Frithstone stone)
        {
            _shownFar.Clear();
            if (_farTargets == null || stone == null)
            {
                return 0;
            }
            ZDOID mine = stone.PersistentId;
            Player player = Player.m_localPlayer;
            long actor = player != null ? player.GetPlayerID() : 0;
            bool feature = TradeFeature.Enabled;
            int at = 0;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                if (record.Id == mine || record.Name.Length == 0)
                {
                    continue;
                }
                List<Shipment.Hop> plan = Shipment.Plan(mine, record.Id);
                if (plan == null || plan.Count < 2)
                {
                    continue; // a near place has its own road; an unreachable one, nothing
                }
                _shownFar.Add(record.Id);
                PlaceCard card = _farTargets.At(at);
                // Far cards do not fold.
                Fold(card, false, false);
                card.Name.text = NameAndWhere(record.Name, record.Where(stone.transform.position));
                // The counted remark is shown only for a place with the same owner as this stone.
                ShowCounted(stone, record.Id, card.Counted, record.OwnerId == stone.OwnerId);
                // The status gives the plan as Shipment describes it and the time for the whole
                // plan from this stone.
                card.Status.Say(string.Format(Localization.instance.Localize("$inn_ship_via"),
                    Shipment.Describe(plan), Spell(Shipment.Seconds(mine, plan))));
                // Sending needs the right over every hop's place; one hop without it bars the
                // button.
                bool own = true;
                foreach (Shipment.Hop hop in plan)
                {
                    own &= RouteAccess.CanManage(actor, hop.Id);
                }
                // The button exists only once the pool has made this slot.
                if (at < _farButtons.Count && _farButtons[at] != null)
                {
                    // Trade off is named before ownership.
                    Why(_farButtons[at], feature && own, !feature ? "$inn_trade_off_hint" : "$inn_ship_not_yours");
                }
                at++;
            }
            _farTargets.HideFrom(at);
            return at;
        }

        /// <summary>
        /// Sends a shipment to the far place in the slot; Shipment.Send gives the message and
        /// whether it is a warning, and an empty message is not shown.
        /// </summary>
        private void ShipFar(int slot)
        {
            Frithstone stone = InnangardGui.OpenFor;
            if (!TradeFeature.Enabled || stone == null || slot < 0 || slot >= _shownFar.Count)
            {
                return;
            }
            string said = Shipment.Send(stone, _shownFar[slot], out bool warning);
            if (said.Length > 0)
            {
                Say(said, warning);
            }
        }

        /// <summary>
        /// Directional pair key "one|other": a failure charting from B to A is kept apart from A to
        /// B.
        /// </summary>
        private static string SeaPair(ZDOID one, ZDOID other)
        {
            return one.ToString() + "|" + other.ToString();
        }

        /// <summary>
        /// The harbour's state in one line; ready comes out true only when a free ship exists, and
        /// Build tints the line muted then and in the warning colour otherwise.
        /// </summary>
        private static string HarbourLine(Frithstone stone, out bool ready)
        {
            ready = false;
            if (stone == null)
            {
                return string.Empty;
            }
            // No ships at all and all ships busy have different lines.
            if (Harbour.ShipsOf(stone).Count == 0)
            {
                return Localization.instance.Localize("$inn_sea_harbour_none");
            }
            List<Ship> free = Harbour.FreeShips(stone);
            if (free.Count == 0)
            {
                return Localization.instance.Localize("$inn_sea_harbour_busy");
            }
            ready = true;
            // Names the first free ship and its capacity, with the count of free ships.
            return string.Format(Localization.instance.Localize("$inn_sea_harbour_ship"),
                                 Harbour.NameOf(free[0]), Harbour.Capacity(free[0]), free.Count);
        }

        /// <summary>
        /// Rebuilds the sea cards and returns how many it shows, nearest first.
        /// </summary>
        private int ShowSeaTargets(Frithstone stone)
        {
            _shownSeaTargets.Clear();
            if (_seaTargets == null)
            {
                return 0;
            }
            Vector3 here = stone != null ? stone.transform.position : Vector3.zero;
            ZDOID mine = stone != null ? stone.PersistentId : ZDOID.None;
            Player player = Player.m_localPlayer;
            long actor = player != null ? player.GetPlayerID() : 0;
            List<FrithstoneRegistry.Record> places = new List<FrithstoneRegistry.Record>();
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                // A place is listed when it is not this stone, has a name, and either is coastal
                // without a recorded failure from here, or already has a charted route, which
                // shows even if the pair was recorded.
                if (record.Id != mine && record.Name.Length > 0
                    && (Harbour.IsCoastal(record.Position) && !NoSeaWay.Contains(SeaPair(mine, record.Id))
                        || SeaRoute.Between(mine, record.Id) != null))
                {
                    places.Add(record);
                }
            }
            places.Sort((one, other) => Utils.DistanceXZ(here, one.Position).CompareTo(Utils.DistanceXZ(here, other.Position)));
            List<Ship> free = Harbour.FreeShips(stone);
            // Speed comes from the first free ship's prefab, or 7 with none free; it only feeds
            // the round-trip time on charted cards.
            float speed = free.Count > 0 ? Harbour.SpeedOf(Utils.GetPrefabName(free[0].gameObject)) : 7f;
            bool feature = TradeFeature.Enabled;
            for (int i = 0; i < places.Count; i++)
            {
                _shownSeaTargets.Add(places[i].Id);
                PlaceCard card = _seaTargets.At(i);
                SeaRoute.Record route = SeaRoute.Between(mine, places[i].Id);
                bool shipOut = route != null && SeaVoyage.AnythingOut(route);
                // Uncharted, a ship out on either lane, or the route's length and round trip, in
                // that order.
                string line = route == null ? Localization.instance.Localize("$inn_sea_card_uncharted")
                            : shipOut ? AtSea(route, mine, places[i].Name)
                            : string.Format(Localization.instance.Localize("$inn_sea_route_have"),
                                            Mathf.RoundToInt(route.Length), Spell(SeaVoyage.RoundTrip(route, speed)));
                // Sea cards do not fold.
                Fold(card, false, false);
                card.Name.text = NameAndWhere(places[i].Name, places[i].Where(here));
                ShowCounted(stone, places[i].Id, card.Counted, route != null);
                card.Status.Say(line);
                bool mayManage = RouteAccess.CanManageBoth(actor, mine, places[i].Id);
                // A pool-made button may not exist yet for a slot, so each is checked.
                if (i < _seaButtons.Count && _seaButtons[i] != null)
                {
                    InnangardGui.Say(_seaButtons[i], route != null ? "$inn_sea_forget" : "$inn_sea_survey");
                    // The first barring reason wins: not the player's, a ship out, trade off, a
                    // chart already running. The last two only apply with no route, so a charted
                    // route can be forgotten with trade off.
                    string chartWhy = !mayManage ? "$inn_trade_route_not_yours"
                                    : shipOut ? "$inn_sea_ship_out"
                                    : route == null && !feature ? "$inn_trade_off_hint"
                                    : route == null && SeaSurveyor.Working ? "$inn_sea_busy" : null;
                    Why(_seaButtons[i], chartWhy == null, chartWhy);
                }
                if (i < _shipButtons.Count && _shipButtons[i] != null)
                {
                    // The phase is this stone's lane; None without a route.
                    SeaVoyage.Phase phase = route == null ? SeaVoyage.Phase.None : SeaVoyage.PhaseOf(route, SeaVoyage.LaneFor(route, mine));
                    _shipButtons[i].gameObject.SetActive(route != null);
                    InnangardGui.Say(_shipButtons[i], phase != SeaVoyage.Phase.None ? "$inn_sea_call" : "$inn_sea_send");
                    // A free ship is needed only to send from idle; an outbound ship can be called
                    // back, and any later phase is too late.
                    string shipWhy = route == null ? null
                                   : !feature ? "$inn_trade_off_hint"
                                   : !mayManage ? "$inn_trade_route_not_yours"
                                   : phase == SeaVoyage.Phase.None && free.Count == 0 ? "$inn_sea_no_ship"
                                   : phase != SeaVoyage.Phase.None && phase != SeaVoyage.Phase.Outbound ? "$inn_sea_too_late" : null;
                    Why(_shipButtons[i], shipWhy == null, shipWhy);
                }
            }
            _seaTargets.HideFrom(places.Count);
            return places.Count;
        }

        /// <summary>What this place's ship on a sea route is doing, and the other place's.</summary>
        private static string AtSea(SeaRoute.Record route, ZDOID mine, string theirName)
        {
            // Same joining as OnTheRoad: the parts are dotted together and an empty part is
            // dropped.
            Trade.Caravan.Lane lane = SeaVoyage.LaneFor(route, mine);
            string sailing = Sailing(route, lane);
            string theirs = TheirShip(route, Trade.Caravan.Other(lane), theirName);
            return theirs.Length == 0 ? sailing : (sailing.Length == 0 ? theirs : sailing + "  ·  " + theirs);
        }

        /// <summary>
        /// What this stone's ship on the lane is doing, in one line; empty when the lane is idle.
        /// </summary>
        private static string Sailing(SeaRoute.Record route, Trade.Caravan.Lane lane)
        {
            SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, lane);
            if (phase == SeaVoyage.Phase.None)
            {
                return string.Empty;
            }
            // A boarding line, when SeaVoyage gives one, is shown as it is, with the supply prefix
            // for a pickup.
            string boarding = SeaVoyage.BoardingLine(route, lane);
            bool pickup = SeaVoyage.IsPickup(route, lane);
            if (boarding.Length > 0)
            {
                return pickup ? Localization.instance.Localize("$inn_sea_supply_prefix") + boarding : boarding;
            }
            if (pickup)
            {
                // The sender is the end of the route whose lane is this one, and there is the
                // opposite end, named in the pickup line.
                ZDOID sender = SeaVoyage.LaneFor(route, route.From) == lane ? route.From : route.To;
                string there = FrithstoneRegistry.NameOf(sender == route.From ? route.To : route.From);
                int load = TradeGoods.Total(SeaVoyage.CargoOf(route, lane));
                // A pickup tells out and back with the cargo: outbound counts down to arrival, any
                // later phase counts down the time left.
                return phase == SeaVoyage.Phase.Outbound
                    ? string.Format(Localization.instance.Localize("$inn_sea_supply_out"), there, load,
                                    Spell(SeaVoyage.SecondsToArrival(route, lane)))
                    : string.Format(Localization.instance.Localize("$inn_sea_supply_back"), there, load,
                                    Spell(SeaVoyage.SecondsLeft(route, lane)));
            }
            string key;
            // Other voyages: unloading and returning have their own keys, outbound and anything
            // else use the out key; each names the hull, the cargo and the time left.
            switch (phase)
            {
                case SeaVoyage.Phase.Unloading:
                    {
                        key = "$inn_sea_unloading";
                        break;
                    }
                case SeaVoyage.Phase.Returning:
                    {
                        key = "$inn_sea_back";
                        break;
                    }
                default:
                    {
                        key = "$inn_sea_out";
                        break;
                    }
            }
            return string.Format(Localization.instance.Localize(key), Harbour.NameOf(SeaVoyage.HullOf(route, lane)),
                                 TradeGoods.Total(SeaVoyage.CargoOf(route, lane)), Spell(SeaVoyage.SecondsLeft(route, lane)));
        }

        private static string TheirShip(SeaRoute.Record route, Trade.Caravan.Lane lane, string theirName)
        {
            // Outbound shows the other place and the time to arrival; any other phase reads as
            // gone home, and an idle lane says nothing.
            SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, lane);
            if (phase == SeaVoyage.Phase.None)
            {
                return string.Empty;
            }
            return phase == SeaVoyage.Phase.Outbound
                ? string.Format(Localization.instance.Localize("$inn_sea_incoming"), theirName,
                                Spell(SeaVoyage.SecondsToArrival(route, lane)))
                : string.Format(Localization.instance.Localize("$inn_sea_theirs_home"), theirName);
        }

        /// <summary>A sea card's chart button: charts a new sea route, or forgets a charted
        /// one after asking.</summary>
        private void ChartSea(int slot, bool confirmed = false)
        {
            // The stone, player and slot are read again, since a confirmation can call this later.
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (stone == null || player == null || slot < 0 || slot >= _shownSeaTargets.Count)
            {
                return;
            }
            FrithstoneRegistry.Record target = FrithstoneRegistry.Find(_shownSeaTargets[slot]);
            if (target == null)
            {
                return;
            }
            ZDOID mine = stone.PersistentId;
            // Rights over both places come first.
            if (!RouteAccess.CanManageBoth(player.GetPlayerID(), mine, target.Id))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }
            SeaRoute.Record route = SeaRoute.Between(mine, target.Id);
            // With trade off only forgetting a charted route is possible.
            if (!TradeFeature.Enabled && route == null)
            {
                return;
            }
            if (route != null)
            {
                // A ship out on either lane bars forgetting the route.
                if (SeaVoyage.AnythingOut(route))
                {
                    Say(Localization.instance.Localize("$inn_sea_ship_out"), true);
                    return;
                }
                if (!confirmed)
                {
                    // The callback goes ahead only if the slot still shows the same place.
                    ZDOID expected = target.Id;
                    Ask(string.Format(Localization.instance.Localize("$inn_sea_forget_confirm"), target.Name),
                        "$inn_trade_confirm_yes",
                        () =>
                    {
                        if (slot < _shownSeaTargets.Count && _shownSeaTargets[slot] == expected)
                        {
                            ChartSea(slot, true);
                        }
                    });
                    return;
                }
                if (!SeaRoute.Forget(route.Id))
                {
                    Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                    return;
                }
                RouteMapOverlay.Forget();
                Say(string.Format(Localization.instance.Localize("$inn_sea_gone"), target.Name));
                return;
            }
            // One sea chart at a time.
            if (SeaSurveyor.Working)
            {
                Say(Localization.instance.Localize("$inn_sea_busy"), true);
                return;
            }
            // _surveyingSea true makes the live note in Build watch SeaSurveyor.
            _surveying = string.Format(Localization.instance.Localize("$inn_sea_working"), target.Name);
            _surveyingSea = true;
            Say(_surveying);
            // The answer clears the note and shows the result with its warning flag.
            Chart(stone, target, (said, warning) =>
            {
                _surveying = string.Empty;
                Say(said, warning);
            });
        }

        /// <summary>Surveys a sea route from a stone to a place and lays it where one is
        /// found; a place with no harbour or no link is remembered as having no sea way.</summary>
        internal static void Chart(Frithstone stone, FrithstoneRegistry.Record target, Action<string, bool> answer)
        {
            // Taken now for the callback, which fires when the chart ends.
            ZDOID mine = stone.PersistentId;
            Vector3 at = stone.transform.position;
            SeaSurveyor.Begin(stone, at, target.Position, Trade.SettlementName.Of(stone), target.Name, survey =>
            {
                string said;
                switch (survey.Result)
                {
                    case SeaSurveyor.Verdict.Ok:
                        {
                            // A refusal from Lay is reported as not the player's; the pair is not
                            // added to NoSeaWay then.
                            if (!SeaRoute.Lay(mine, target.Id, at, target.Position, survey.Points, survey.Length))
                            {
                                answer(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                                return;
                            }
                            RouteMapOverlay.Forget();
                            said = string.Format(Localization.instance.Localize("$inn_sea_found"),
                                                 target.Name, Mathf.RoundToInt(survey.Length));
                            break;
                        }
                    // No harbour at this end and too great a distance are reported without
                    // recording the pair, so the place is still offered; no harbour there and any
                    // other failure record it.
                    case SeaSurveyor.Verdict.NoHarbourHere:
                        {
                            said = Localization.instance.Localize("$inn_sea_no_harbour_here");
                            break;
                        }
                    case SeaSurveyor.Verdict.NoHarbourThere:
                        {
                            NoSeaWay.Add(SeaPair(mine, target.Id));
                            said = string.Format(Localization.instance.Localize("$inn_sea_no_harbour_there"), target.Name);
                            break;
                        }
                    case SeaSurveyor.Verdict.TooLarge:
                        {
                            said = string.Format(Localization.instance.Localize("$inn_sea_too_far"), target.Name);
                            break;
                        }
                    default:
                        {
                            NoSeaWay.Add(SeaPair(mine, target.Id));
                            said = string.Format(Localization.instance.Localize("$inn_sea_no_link"), target.Name);
                            break;
                        }
                }
                // Every verdict but Ok is a warning.
                answer(said, survey.Result != SeaSurveyor.Verdict.Ok);
            });
        }

        /// <summary>
        /// The ship button for a sea card: asks first only to call back an outbound ship that is
        /// fetching supplies, then leaves the rest to Sail.
        /// </summary>
        private void SendShip(int slot, bool confirmed = false)
        {
            Frithstone stone = InnangardGui.OpenFor;
            if (!TradeFeature.Enabled || stone == null || slot < 0 || slot >= _shownSeaTargets.Count)
            {
                return;
            }
            SeaRoute.Record route = SeaRoute.Between(stone.PersistentId, _shownSeaTargets[slot]);
            if (!confirmed && route != null)
            {
                // Calling back a ship out to fetch supplies asks first.
                Trade.Caravan.Lane lane = SeaVoyage.LaneFor(route, stone.PersistentId);
                if (SeaVoyage.PhaseOf(route, lane) == SeaVoyage.Phase.Outbound && SeaVoyage.IsPickup(route, lane))
                {
                    // The callback goes ahead only if the slot still shows the same place.
                    ZDOID expected = _shownSeaTargets[slot];
                    Ask(string.Format(Localization.instance.Localize("$inn_sea_supply_recall_confirm"),
                                      FrithstoneRegistry.NameOf(expected)),
                        "$inn_sea_supply_recall_yes",
                        () =>
                    {
                        if (slot < _shownSeaTargets.Count && _shownSeaTargets[slot] == expected)
                        {
                            SendShip(slot, true);
                        }
                    });
                    return;
                }
            }
            // With no route Sail returns an empty string and nothing is said.
            string said = Sail(stone, route, out bool warning);
            if (said.Length > 0)
            {
                Say(said, warning);
            }
        }

        /// <summary>Sends a free ship out on a sea route, or calls an outbound one back;
        /// returns what to say, and whether it is a warning.</summary>
        internal static string Sail(Frithstone stone, SeaRoute.Record route, out bool warning)
        {
            // Every path is a warning unless it sets this false, which only a successful recall or
            // send does.
            warning = true;
            Player player = Player.m_localPlayer;
            if (stone == null || route == null || player == null)
            {
                return string.Empty;
            }
            // This check uses SeaRoute.CanManage on the route itself.
            if (!SeaRoute.CanManage(player.GetPlayerID(), route))
            {
                return Localization.instance.Localize("$inn_trade_route_not_yours");
            }
            Trade.Caravan.Lane lane = SeaVoyage.LaneFor(route, stone.PersistentId);
            SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, lane);
            switch (phase)
            {
                case SeaVoyage.Phase.Outbound:
                    {
                        // Whether the ship is still boarding is read before the recall, so the
                        // message fits the state it was called back from.
                        bool boarding = SeaVoyage.Boarding(route, lane, out double _, out int _, out int _);
                        if (!SeaVoyage.Recall(route, lane, player.GetPlayerID()))
                        {
                            return Localization.instance.Localize("$inn_trade_route_try_again");
                        }
                        warning = false;
                        return Localization.instance.Localize(boarding ? "$inn_sea_called_boarding" : "$inn_sea_called");
                    }
                case SeaVoyage.Phase.None:
                    {
                        if (!Trade.Caravan.HasADock(stone))
                        {
                            return Localization.instance.Localize("$inn_trade_caravan_no_dock_here");
                        }
                        // The other place is whichever end of the route this stone is not.
                        ZDOID there = route.From == stone.PersistentId ? route.To : route.From;
                        if (!TradeChest.Somewhere(there))
                        {
                            return string.Format(Localization.instance.Localize("$inn_trade_caravan_no_dock_there"),
                                                 FrithstoneRegistry.NameOf(there));
                        }
                        List<Ship> free = Harbour.FreeShips(stone);
                        if (free.Count == 0)
                        {
                            return Localization.instance.Localize("$inn_sea_no_ship");
                        }
                        // The first ship in the free list sails.
                        Ship ship = free[0];
                        // On failure Send gives a reason key in why, which is localized and
                        // returned.
                        Dictionary<string, int> put = SeaVoyage.Send(route, stone, ship, out string why, string.Empty);
                        if (put == null)
                        {
                            return Localization.instance.Localize(why);
                        }
                        // Counts what still waits in the dock with no limit; more than 0 picks the
                        // partly-sent message.
                        int left = TradeGoods.Total(Trade.Caravan.Load(stone, int.MaxValue));
                        warning = false;
                        return string.Format(Localization.instance.Localize(left > 0 ? "$inn_sea_sent_some" : "$inn_sea_sent"),
                                             Harbour.NameOf(ship), TradeGoods.Total(put), left);
                    }
                default:
                    {
                        return Localization.instance.Localize("$inn_sea_too_late");
                    }
            }
        }

        /// <summary>Steps the preferred hull to the next kind this harbour has, and after the
        /// last back to any.</summary>
        private static void PickShip()
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            ZDO zdo = Zdo(stone);
            if (stone == null || player == null || zdo == null)
            {
                return;
            }
            // Only a manager of this stone may change its preferred hull.
            if (!RouteAccess.CanManage(player.GetPlayerID(), stone.PersistentId))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }
            List<string> kinds = Harbour.KindsOf(stone);
            int preferred = Harbour.PreferredHull(zdo);
            // current stays -1 when the preference is 0 or not among this harbour's kinds, so the
            // next press starts from the first kind.
            int current = -1;
            for (int i = 0; i < kinds.Count; i++)
            {
                if (kinds[i].GetStableHashCode() == preferred)
                {
                    current = i;
                }
            }
            // For example with kinds A and B: any goes to A, A goes to B, and B steps past the end
            // to 0, which reads as any.
            int next = current + 1;
            long hull = next < kinds.Count ? kinds[next].GetStableHashCode() : 0L;
            // The choice is written to the stone's ZDO under "inn_sea_ship" with the player's id.
            ZdoWrites.Set(zdo, "inn_sea_ship", hull, player.GetPlayerID());
            Say(string.Format(Localization.instance.Localize("$inn_sea_pick_done"),
                              hull != 0L ? Harbour.NameOf(kinds[next]) : Localization.instance.Localize("$inn_sea_pick_any")));
        }
    }
}
