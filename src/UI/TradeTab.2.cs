using System;
using System.Collections.Generic;
using Innangard.Core;
using Innangard.Trade;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>The Trade tab: name this settlement and survey roads to the rest.
    ///
    /// Nobody can be asked to build a road they cannot name, so naming comes first and is
    /// free — it works with Trade off in the world as well, so the settlements that join a
    /// world early are already on the map when the first cart is ready to go.</summary>
    internal sealed class TradeTab : IPanelTab
    {
        private const float DeedWidth = 250f;
        private const float SurveyWidth = 160f;

        private readonly List<Action<Frithstone>> _live = new List<Action<Frithstone>>();
        private readonly List<ZDOID> _shownTargets = new List<ZDOID>();
        private readonly List<Button> _targetButtons = new List<Button>();
        private readonly List<Button> _caravanButtons = new List<Button>();
        private RowPool<RowWidget> _targets;

        private static string _notice = string.Empty;
        private static bool _noticeIsAWarning;
        private static float _noticeUntil;
        private const float NoticeLasts = 12f;

        /// <summary>
        /// Notices are static, so a message from a survey that answers late still shows on
        /// whichever tab instance is refreshed next, for NoticeLasts seconds (12).
        /// </summary>
        private static void Say(string text, bool warning = false)
        {
            // A null text is stored as empty, which the notice feed treats as nothing to show.
            _notice = text ?? string.Empty;
            _noticeIsAWarning = warning;
            _noticeUntil = Time.time + NoticeLasts;
        }

        // The question a press is waiting on. Throwing a route away must never happen because
        // a finger slipped, so it is put back in front of them first.
        private GameObject _confirm;
        private Text _confirmText;
        private Action _confirmYes;

        // The settlement the box was opened to answer for. If the box is still up when the feed
        // turns to another, the question has no business on their screen any more.
        private Frithstone _confirmAt;

        private void BuildConfirm(RectTransform body)
        {
            RectTransform shade = new GameObject("inn_trade_confirm", typeof(RectTransform)).GetComponent<RectTransform>();
            shade.gameObject.layer = 5; // UI
            shade.SetParent(body, false);
            InnangardGui.Fill(shade);
            shade.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.7f);

            RectTransform box = new GameObject("inn_trade_confirm_box", typeof(RectTransform)).GetComponent<RectTransform>();
            box.gameObject.layer = 5; // UI
            box.SetParent(shade, false);
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            box.sizeDelta = new Vector2(600f, 230f);
            box.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.1f, 0.08f, 0.97f);

            _confirmText = InnangardGui.Write(box, string.Empty, 18, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleCenter);
            InnangardGui.Fill(_confirmText.rectTransform);
            _confirmText.rectTransform.offsetMin = new Vector2(20f, 70f);
            _confirmText.rectTransform.offsetMax = new Vector2(-20f, -16f);

            GUIManager.Instance.CreateButton(Localization.instance.Localize("$inn_trade_confirm_yes"), box,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(-120f, 40f), 210f, 40f)
                .GetComponent<Button>().onClick.AddListener(() =>
                {
                    // The action is copied out before CloseConfirm clears _confirmYes; invoking
                    // after closing means a yes that opens a new question is not shut again by
                    // this close.
                    Action yes = _confirmYes;
                    CloseConfirm();
                    yes?.Invoke();
                });

            GUIManager.Instance.CreateButton(Localization.instance.Localize("$inn_trade_confirm_no"), box,
                    new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(120f, 40f), 210f, 40f)
                .GetComponent<Button>().onClick.AddListener(CloseConfirm);

            _confirm = shade.gameObject;
            _confirm.SetActive(false);

            _live.Add(stone =>
            {
                // Only while the box is up and the refreshed settlement differs from the one asked
                // for; a refresh for the same settlement leaves the question standing.
                if (_confirm != null && _confirm.activeSelf && stone != _confirmAt)
                {
                    CloseConfirm();
                }
            });
        }

        private void Ask(string question, Action yes)
        {
            // Before Build has run there is no box, and the action is dropped rather than carried
            // out unasked.
            if (_confirm == null)
            {
                return;
            }

            _confirmYes = yes;
            // Remembered so a later refresh for another settlement can close this question instead
            // of answering it there.
            _confirmAt = InnangardGui.OpenFor;
            _confirmText.text = question;
            // Moved last among its siblings so the shade draws over every section built before it
            // and catches presses aimed at them.
            _confirm.transform.SetAsLastSibling();
            _confirm.SetActive(true);
        }

        private void CloseConfirm()
        {
            _confirmYes = null;
            _confirmAt = null;
            if (_confirm != null)
            {
                _confirm.SetActive(false);
            }
        }

        // ---- Shipping across at all -------------------------------------------------

        /// <summary>What is waiting in dock here to be carried on — how many crates and
        /// where they are bound. Empty when nothing is waiting.</summary>
        private static string PassingThrough(Frithstone stone)
        {
            List<string> said = new List<string>();
            // With no settlement open, ZDOID.None is asked for, giving whatever Waiting returns
            // for it.
            foreach ((string hop, int crates) in Shipment.Waiting(stone != null ? stone.PersistentId : ZDOID.None))
            {
                said.Add(string.Format(Localization.instance.Localize("$inn_ship_waiting"), crates, hop));
            }

            return string.Join("\n", said);
        }

        private void ShowFarTargets(Frithstone stone)
        {
            _shownFar.Clear();
            if (_farTargets == null || stone == null)
            {
                return;
            }

            ZDOID mine = stone.PersistentId;
            Player player = Player.m_localPlayer;
            long who = player != null ? player.GetPlayerID() : 0L;

            // Every settlement that can only be reached over more than one hop.
            int shown = 0;
            foreach (FrithstoneRegistry.Record found in FrithstoneRegistry.All())
            {
                // Unnamed settlements and this one are never offered as targets, here or in the
                // road and sea lists.
                if (found.Id == mine || found.Name.Length == 0)
                {
                    continue;
                }

                List<Shipment.Hop> route = Shipment.Plan(mine, found.Id);
                // Only routes of two or more hops are listed here; a single hop is the direct road
                // or sea route above.
                if (route == null || route.Count < 2)
                {
                    continue;
                }

                _shownFar.Add(found.Id);

                string every = Shipment.Describe(route);
                _farTargets.At(shown).Say(found.Name + "   <color=#c8c8c8>"
                    + string.Format(Localization.instance.Localize("$inn_ship_via"), every, Spell(Shipment.Seconds(mine, route)))
                    + "</color>");

                // Every settlement along the way has to be one this player may manage.
                bool their = true;
                foreach (Shipment.Hop hop in route)
                {
                    // Every hop must be manageable by this player, not just the ends, or the send
                    // button stays disabled.
                    their &= RouteAccess.CanManage(who, hop.Id);
                }

                // Rows can outnumber buttons before the pool has made one for this slot; the check
                // keeps from indexing past the list.
                if (shown < _farButtons.Count && _farButtons[shown] != null)
                {
                    InnangardGui.Usable(_farButtons[shown], TradeFeature.Enabled && their);
                }

                shown++;
            }

            // Rows past the last one filled are hidden, so a shorter list after a refresh leaves
            // no stale names.
            _farTargets.HideFrom(shown);
            _farNone.gameObject.SetActive(shown == 0);
        }

        private Text _farNone;
        private readonly List<ZDOID> _shownFar = new List<ZDOID>();
        private readonly List<Button> _farButtons = new List<Button>();
        private RowPool<RowWidget> _farTargets;

        private void ShipFar(int slot)
        {
            Frithstone bridge = InnangardGui.OpenFor;
            if (!TradeFeature.Enabled || bridge == null || slot < 0 || slot >= _shownFar.Count)
            {
                return;
            }

            string said = Shipment.Send(bridge, _shownFar[slot], out bool warning);
            if (said.Length > 0)
            {
                Say(said, warning);
            }
        }

        // ---- The sea --------------------------------------------------------------

        /// <summary>What is resting by this hall and whether it can go anywhere now.</summary>
        private static string HarbourLine(Frithstone stone, out bool ready)
        {
            ready = false;
            if (stone == null)
            {
                return string.Empty;
            }

            // Ships exist but none is free, told apart from having no ships at all.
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
            // Names the first free ship, its capacity, and how many are free.
            return string.Format(Localization.instance.Localize("$inn_sea_harbour_ship"),
                Harbour.NameOf(free[0]), Harbour.Capacity(free[0]), free.Count);
        }

        private void ShowSeaTargets(Frithstone stone)
        {
            _shownSeaTargets.Clear();
            if (_seaTargets == null)
            {
                return;
            }

            Vector3 at = stone != null ? stone.transform.position : Vector3.zero;
            ZDOID mine = stone != null ? stone.PersistentId : ZDOID.None;
            Player player = Player.m_localPlayer;
            long who = player != null ? player.GetPlayerID() : 0L;

            List<FrithstoneRegistry.Record> others = new List<FrithstoneRegistry.Record>();
            foreach (FrithstoneRegistry.Record found in FrithstoneRegistry.All())
            {
                if (found.Id != mine && found.Name.Length > 0)
                {
                    others.Add(found);
                }
            }

            others.Sort((one, other) => Utils.DistanceXZ(at, one.Position)
                .CompareTo(Utils.DistanceXZ(at, other.Position)));

            // The hull a voyage would put to sea next — how long a round trip takes is
            // decided by it.
            List<Ship> free = Harbour.FreeShips(stone);
            // With no free ship the round trip is worked out at a speed of 7.
            float speed = free.Count > 0 ? Harbour.SpeedOf(Utils.GetPrefabName(free[0].gameObject)) : 7f;
            bool buildingOn = TradeFeature.Enabled;

            for (int i = 0; i < others.Count; i++)
            {
                _shownSeaTargets.Add(others[i].Id);

                RowWidget row = _seaTargets.At(i);
                SeaRoute.Record route = SeaRoute.Between(mine, others[i].Id);

                // The chart is saved for both ends, so who is asking does not change what
                // is there to say — but somebody who only manages their own end is still
                // stopped from using it.
                bool away = route != null && SeaVoyage.AnythingOut(route);
                string describes = route == null
                    ? others[i].Where(at)
                    : away
                        ? AtSea(route, mine, others[i].Name)
                        : string.Format(Localization.instance.Localize("$inn_sea_route_have"),
                            Mathf.RoundToInt(route.Length), Spell(SeaVoyage.RoundTrip(route, speed)));

                row.Say(others[i].Name + "   <color=#c8c8c8>" + describes + "</color>");

                bool theirs = RouteAccess.CanManageBoth(who, mine, others[i].Id);
                if (i < _seaButtons.Count && _seaButtons[i] != null)
                {
                    InnangardGui.Say(_seaButtons[i],
                        route != null ? "$inn_sea_forget" : "$inn_sea_survey");
                    // Surveying a new chart also waits for any sea survey already running;
                    // forgetting one does not.
                    InnangardGui.Usable(_seaButtons[i], buildingOn && theirs && !away
                        && (route != null || !SeaSurveyor.Working));
                }

                if (i < _shipButtons.Count && _shipButtons[i] != null)
                {
                    SeaVoyage.Phase phase = route == null ? SeaVoyage.Phase.None
                        : SeaVoyage.PhaseOf(route, SeaVoyage.LaneFor(route, mine));
                    // The send button is hidden, not just disabled, until a chart exists.
                    _shipButtons[i].gameObject.SetActive(route != null);
                    InnangardGui.Say(_shipButtons[i], phase == SeaVoyage.Phase.None ? "$inn_sea_send" : "$inn_sea_call");
                    InnangardGui.Usable(_shipButtons[i], buildingOn && theirs
                        && (phase == SeaVoyage.Phase.None ? free.Count > 0 : phase == SeaVoyage.Phase.Outbound));
                }
            }

            _seaTargets.HideFrom(others.Count);
        }

        /// <summary>What is out on a sea route: this settlement's own voyage and, beside
        /// it, the other settlement's.</summary>
        /// <param name="route">The settlement's chart.</param>
        /// <param name="mine">This settlement — which end of the voyage is at it.</param>
        /// <param name="theirName">The other end's name, for what is next to arrive.</param>
        private static string AtSea(SeaRoute.Record route, ZDOID mine, string theirName)
        {
            Caravan.Lane ours = SeaVoyage.LaneFor(route, mine);
            string leg = Sailing(route, ours);

            // The voyage runs both ways, so what is out towards this hall may be another
            // settlement's ship rather than this one's.
            string next = TheirShip(route, Caravan.Other(ours), theirName);
            if (next.Length == 0)
            {
                return leg;
            }

            return leg.Length == 0 ? next : leg + "  ·  " + next;
        }

        private static string Sailing(SeaRoute.Record route, Caravan.Lane lane)
        {
            SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, lane);
            if (phase == SeaVoyage.Phase.None)
            {
                return string.Empty;
            }

            string key = phase == SeaVoyage.Phase.Unloading ? "$inn_sea_unloading"
                : phase == SeaVoyage.Phase.Returning ? "$inn_sea_back" : "$inn_sea_out";

            return string.Format(Localization.instance.Localize(key),
                Harbour.NameOf(SeaVoyage.HullOf(route, lane)),
                TradeGoods.Total(SeaVoyage.CargoOf(route, lane)),
                Spell(SeaVoyage.SecondsLeft(route, lane)));
        }

        /// <summary>What is heading the other way, in somebody else's hull.</summary>
        private static string TheirShip(SeaRoute.Record route, Caravan.Lane lane, string theirName)
        {
            SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, lane);
            if (phase == SeaVoyage.Phase.None)
            {
                return string.Empty;
            }

            return phase == SeaVoyage.Phase.Outbound
                ? string.Format(Localization.instance.Localize("$inn_sea_incoming"),
                    theirName, Spell(SeaVoyage.SecondsToArrival(route, lane)))
                : string.Format(Localization.instance.Localize("$inn_sea_theirs_home"), theirName);
        }

        /// <summary>Charts the route, or forgets a chart there already is. Nothing here
        /// pays out or moves a hull — it only points at where a ship could go.</summary>
        private void ChartSea(int slot, bool confirmed = false)
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (!TradeFeature.Enabled || stone == null || player == null || slot < 0 || slot >= _shownSeaTargets.Count)
            {
                return;
            }

            FrithstoneRegistry.Record target = FrithstoneRegistry.Find(_shownSeaTargets[slot]);
            if (target == null)
            {
                return;
            }

            ZDOID mine = stone.PersistentId;
            if (!RouteAccess.CanManageBoth(player.GetPlayerID(), mine, target.Id))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }

            // Forgetting a chart is asked before the press that throws it away counts.
            SeaRoute.Record existing = SeaRoute.Between(mine, target.Id);
            if (existing != null)
            {
                // Same rule at sea: nothing is forgotten while a hull on either lane is out.
                if (SeaVoyage.AnythingOut(existing))
                {
                    Say(Localization.instance.Localize("$inn_sea_ship_out"), true);
                    return;
                }

                if (!confirmed)
                {
                    ZDOID expected = target.Id;
                    Ask(string.Format(Localization.instance.Localize("$inn_sea_forget_confirm"), target.Name),
                        () => { if (slot < _shownSeaTargets.Count && _shownSeaTargets[slot] == expected) { ChartSea(slot, true); } });
                    return;
                }

                if (!SeaRoute.Forget(existing.Id))
                {
                    Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                    return;
                }

                RouteMapOverlay.Forget();
                Say(string.Format(Localization.instance.Localize("$inn_sea_gone"), target.Name), false);
                return;
            }

            if (SeaSurveyor.Working)
            {
                Say(Localization.instance.Localize("$inn_sea_busy"), true);
                return;
            }

            Say(string.Format(Localization.instance.Localize("$inn_sea_working"), target.Name), false);
            Chart(stone, target, (said, warning) => Say(said, warning));
        }

        /// <summary>Walks the channel and records what it finds, announcing the answer through
        /// <paramref name="answer"/> when it has one. Shared with the Far Roads board so the
        /// chart comes out identical to one surveyed from the stone itself.</summary>
        internal static void Chart(Frithstone stone, FrithstoneRegistry.Record target, Action<string, bool> answer)
        {
            ZDOID mine = stone.PersistentId;
            Vector3 at = stone.transform.position;

            SeaSurveyor.Begin(stone, at, target.Position, SettlementName.Of(stone), target.Name,
                survey =>
                {
                    string said;
                    switch (survey.Result)
                    {
                        case SeaSurveyor.Verdict.Ok:
                            if (!SeaRoute.Lay(mine, target.Id, at, target.Position, survey.Points, survey.Length))
                            {
                                answer(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                                return;
                            }

                            RouteMapOverlay.Forget();
                            said = string.Format(Localization.instance.Localize("$inn_sea_found"),
                                target.Name, Mathf.RoundToInt(survey.Length));
                            break;

                        case SeaSurveyor.Verdict.NoHarbourHere:
                            said = Localization.instance.Localize("$inn_sea_no_harbour_here");
                            break;

                        // Said by name: it is the far end that stopped this walk.
                        case SeaSurveyor.Verdict.NoHarbourThere:
                            said = string.Format(Localization.instance.Localize("$inn_sea_no_harbour_there"), target.Name);
                            break;

                        case SeaSurveyor.Verdict.TooLarge:
                            said = string.Format(Localization.instance.Localize("$inn_sea_too_far"), target.Name);
                            break;

                        default:
                            said = string.Format(Localization.instance.Localize("$inn_sea_no_link"), target.Name);
                            break;
                    }

                    answer(said, survey.Result != SeaSurveyor.Verdict.Ok);
                });
        }

        /// <summary>Sends a hull out on the charted route to the settlement shown on this
        /// slot, or recalls the one already at sea.</summary>
        private void SendShip(int slot)
        {
            Frithstone stone = InnangardGui.OpenFor;
            if (!TradeFeature.Enabled || stone == null || slot < 0 || slot >= _shownSeaTargets.Count)
            {
                return;
            }

            SeaRoute.Record route = SeaRoute.Between(stone.PersistentId, _shownSeaTargets[slot]);
            string said = Sail(stone, route, out bool warning);
            if (said.Length > 0)
            {
                Say(said, warning);
            }
        }

        /// <summary>Puts a hull out to the route, or recalls one already at sea. Shared with
        /// the Far Roads board.</summary>
        internal static string Sail(Frithstone stone, SeaRoute.Record route, out bool warning)
        {
            // Every early return is a warning until a send or recall succeeds.
            warning = true;
            Player player = Player.m_localPlayer;
            // An empty string means nothing is said at all; callers skip Say for it.
            if (stone == null || route == null || player == null)
            {
                return string.Empty;
            }

            if (!SeaRoute.CanManage(player.GetPlayerID(), route))
            {
                return Localization.instance.Localize("$inn_trade_route_not_yours");
            }

            Caravan.Lane ours = SeaVoyage.LaneFor(route, stone.PersistentId);
            SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, ours);

            // A hull out on the crossing is recalled with the same button that sent it.
            if (phase == SeaVoyage.Phase.Outbound)
            {
                // A recall that fails is reported as try again, with the warning flag still set.
                if (!SeaVoyage.Recall(route, ours, player.GetPlayerID()))
                {
                    return Localization.instance.Localize("$inn_trade_route_try_again");
                }

                warning = false;
                return Localization.instance.Localize("$inn_sea_called");
            }

            if (phase != SeaVoyage.Phase.None)
            {
                return Localization.instance.Localize("$inn_sea_too_late");
            }

            // Both ends need a chest to trade from.
            if (!Caravan.HasADock(stone))
            {
                return Localization.instance.Localize("$inn_trade_caravan_no_dock_here");
            }

            // The far end is whichever of From and To is not this settlement, so the check works
            // from either end of the chart.
            ZDOID far = route.From == stone.PersistentId ? route.To : route.From;
            if (!TradeChest.Somewhere(far))
            {
                return string.Format(Localization.instance.Localize("$inn_trade_caravan_no_dock_there"),
                    FrithstoneRegistry.NameOf(far));
            }

            List<Ship> free = Harbour.FreeShips(stone);
            if (free.Count == 0)
            {
                return Localization.instance.Localize("$inn_sea_no_ship");
            }

            Ship leaving = free[0];
            // A null result means nothing was sent, and failed holds the key to say why.
            Dictionary<string, int> sent = SeaVoyage.Send(route, stone, leaving, out string failed, "");
            if (sent == null)
            {
                return Localization.instance.Localize(failed);
            }

            // Named only when there was any, so a plain voyage reads exactly as it always has.
            int crafted = TradeGoods.Total(Caravan.Load(stone, int.MaxValue));
            warning = false;
            return string.Format(Localization.instance.Localize(crafted > 0 ? "$inn_sea_sent_some" : "$inn_sea_sent"),
                Harbour.NameOf(leaving), TradeGoods.Total(sent), crafted);
        }

        private static int Out()
        {
            Player player = Player.m_localPlayer;
            return player != null ? RoadCrew.With(player.GetPlayerID()).Count : 0;
        }

        /// <summary>Gathers the crew at this settlement, or sends the ones already
        /// out on their way.</summary>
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

            // While any of this player's crew are out, the same button scatters them instead of
            // gathering more.
            if (Out() > 0)
            {
                int scattered = RoadCrew.Scatter(player.GetPlayerID());
                Say(string.Format(Localization.instance.Localize("$inn_trade_gang_sent"), scattered), false);
                return;
            }

            int taken = RoadCrew.Gather(stone, player);
            Say(taken > 0
                    ? string.Format(Localization.instance.Localize("$inn_trade_gang_took"), taken)
                    : Localization.instance.Localize("$inn_trade_gang_nobody"),
                taken <= 0);
        }

        private void ShowTargets(Frithstone stone)
        {
            _shownTargets.Clear();
            if (_targets == null)
            {
                return;
            }

            Vector3 at = stone != null ? stone.transform.position : Vector3.zero;
            ZDOID mine = stone != null ? stone.PersistentId : ZDOID.None;
            Player player = Player.m_localPlayer;
            long who = player != null ? player.GetPlayerID() : 0L;

            List<FrithstoneRegistry.Record> others = new List<FrithstoneRegistry.Record>();
            foreach (FrithstoneRegistry.Record found in FrithstoneRegistry.All())
            {
                if (found.Id == mine || found.Name.Length == 0)
                {
                    continue;
                }

                others.Add(found);
            }

            others.Sort((one, other) => Utils.DistanceXZ(at, one.Position)
                .CompareTo(Utils.DistanceXZ(at, other.Position)));

            for (int i = 0; i < others.Count; i++)
            {
                _shownTargets.Add(others[i].Id);

                RowWidget row = _targets.At(i);
                TradeRoute.Record route = TradeRoute.Between(mine, others[i].Id);

                string describes = route != null
                    ? string.Format(Localization.instance.Localize("$inn_trade_route_have"),
                        Mathf.RoundToInt(route.Length), Built(route))
                    : others[i].Where(at);

                // With a cart out on the route, where that cart is says more than the route.
                if (route != null && Caravan.AnythingOut(route))
                {
                    // Replaces the route length and percent line while any cart, on either lane,
                    // is out.
                    describes = OnTheRoad(route, mine, others[i].Name);
                }

                row.Say(others[i].Name + "   <color=#c8c8c8>" + describes + "</color>");

                if (i < _targetButtons.Count && _targetButtons[i] != null)
                {
                    bool away = route != null && Caravan.AnythingOut(route);
                    bool theirs = RouteAccess.CanManageBoth(who, mine, others[i].Id);

                    InnangardGui.Say(_targetButtons[i], route != null ? "$inn_trade_route_forget" : "$inn_trade_route_survey");
                    InnangardGui.Usable(_targetButtons[i], !away && theirs && TradeFeature.Enabled);
                }

                if (i < _caravanButtons.Count && _caravanButtons[i] != null)
                {
                    Caravan.Phase phase = route == null
                        ? Caravan.Phase.None
                        : Caravan.PhaseOf(route, Caravan.LaneFor(route, mine));

                    // Hidden until the road is surveyed, as at sea.
                    _caravanButtons[i].gameObject.SetActive(route != null);
                    InnangardGui.Say(_caravanButtons[i], phase == Caravan.Phase.None ? "$inn_trade_caravan_send" : "$inn_trade_caravan_call");
                    // A cart can be sent when idle or called back while outbound; unloading or
                    // returning leaves the button disabled.
                    bool reachable = (phase == Caravan.Phase.None || phase == Caravan.Phase.Outbound)
                        && RouteAccess.CanManageBoth(who, mine, others[i].Id);

                    InnangardGui.Usable(_caravanButtons[i], reachable && TradeFeature.Enabled);
                }
            }

            _targets.HideFrom(others.Count);
        }

        /// <summary>How much of a route is built, as a whole number of percent.</summary>
        private static int Built(TradeRoute.Record route)
        {
            // A route with no segments reads as 0 percent rather than dividing by zero.
            if (route.Segments.Length == 0)
            {
                return 0;
            }

            int done = 0;
            for (int i = 0; i < route.Segments.Length; i++)
            {
                TradeRoute.Stretch state = route.StateOf(i);
                if (state == TradeRoute.Stretch.Built || state == TradeRoute.Stretch.Paved)
                {
                    done++;
                }
            }

            // Built and paved stretches both count. Example: 3 of 8 segments done gives 37.5,
            // rounded to 38.
            return Mathf.RoundToInt(100f * done / route.Segments.Length);
        }

        /// <summary>What is out on a route: the cart this settlement owns, and — alongside it
        /// rather than instead — another settlement's cart. What the other one is doing is
        /// what <see cref="Theirs"/> is there for.</summary>
        private static string OnTheRoad(TradeRoute.Record route, ZDOID mine, string theirName)
        {
            Caravan.Lane ours = Caravan.LaneFor(route, mine);
            string leg = Doing(route, ours);

            string next = Theirs(route, Caravan.Other(ours), theirName);
            if (next.Length == 0)
            {
                return leg;
            }

            return leg.Length == 0 ? next : leg + "  ·  " + next;
        }

        /// <summary>What the other settlement's cart is doing on this route.</summary>
        private static string Theirs(TradeRoute.Record route, Caravan.Lane lane, string theirName)
        {
            Caravan.Phase phase = Caravan.PhaseOf(route, lane);
            if (phase == Caravan.Phase.None)
            {
                return string.Empty;
            }

            return phase == Caravan.Phase.Outbound
                ? string.Format(Localization.instance.Localize("$inn_trade_caravan_incoming"), theirName,
                    Spell(Caravan.SecondsToArrival(route, lane)))
                : string.Format(Localization.instance.Localize("$inn_trade_caravan_theirs_home"), theirName);
        }

        /// <summary>What one leg of a route is doing with itself right now — a plain line,
        /// because most of the time nobody is looking at a clock.</summary>
        private static string Doing(TradeRoute.Record route, Caravan.Lane lane)
        {
            Caravan.Phase phase = Caravan.PhaseOf(route, lane);
            if (phase == Caravan.Phase.None)
            {
                return string.Empty;
            }

            int gone = TradeGoods.Total(Caravan.CargoOf(route, lane));
            string key = phase == Caravan.Phase.Unloading ? "$inn_trade_caravan_unloading"
                : phase == Caravan.Phase.Returning ? "$inn_trade_caravan_back"
                : "$inn_trade_caravan_out";

            return string.Format(Localization.instance.Localize(key), gone,
                Spell(Caravan.SecondsLeft(route, lane)));
        }

        /// <summary>A length of time, said the one way the panel says them: hours and
        /// minutes, minutes and seconds, or seconds on their own.</summary>
        private static string Spell(double seconds)
        {
            // Negative times show as zero. Example: 3725 seconds gives 1 hour 2 minutes, with the
            // leftover 5 seconds dropped; 125 gives 2 minutes 5 seconds.
            int left = Mathf.Max(0, Mathf.RoundToInt((float)seconds));
            if (left >= 3600)
            {
                return string.Format(Localization.instance.Localize("$inn_time_hm"), left / 3600, (left % 3600) / 60);
            }

            if (left >= 60)
            {
                return string.Format(Localization.instance.Localize("$inn_time_ms"), left / 60, left % 60);
            }

            return string.Format(Localization.instance.Localize("$inn_time_s"), left);
        }

        /// <summary>Sends the cart for the settlement shown on this slot, or calls back the
        /// one already going out to it.</summary>
        private void SendCaravan(int slot)
        {
            Frithstone stone = InnangardGui.OpenFor;
            Player player = Player.m_localPlayer;
            if (!TradeFeature.Enabled || stone == null || player == null || slot < 0 || slot >= _shownTargets.Count)
            {
                return;
            }

            TradeRoute.Record route = TradeRoute.Between(stone.PersistentId, _shownTargets[slot]);
            if (route == null)
            {
                return;
            }

            if (!RouteAccess.CanManageBoth(player.GetPlayerID(), route))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }

            Caravan.Lane of = Caravan.LaneFor(route, stone.PersistentId);
            Caravan.Phase phase = Caravan.PhaseOf(route, of);

            // A cart out on its way is recalled with the same button that sent it.
            if (phase == Caravan.Phase.Outbound)
            {
                // Unlike at sea, the result of the recall is not checked before the called-back
                // line is said.
                Caravan.Abandon(route, of, player.GetPlayerID());
                Say(Localization.instance.Localize("$inn_trade_caravan_called"), false);
                return;
            }

            if (phase != Caravan.Phase.None)
            {
                Say(Localization.instance.Localize("$inn_trade_caravan_too_late"), true);
                return;
            }

            // There has to be a chest at this settlement to load from.
            if (!Caravan.HasADock(stone))
            {
                Say(Localization.instance.Localize("$inn_trade_caravan_no_dock_here"), true);
                return;
            }

            // And one at the far end to unload into.
            if (!TradeChest.Somewhere(_shownTargets[slot]))
            {
                Say(string.Format(Localization.instance.Localize("$inn_trade_caravan_no_dock_there"),
                    FrithstoneRegistry.NameOf(_shownTargets[slot])), true);
                return;
            }

            // Up to a full cart's worth — less when the chest holds less, which is the point.
            Dictionary<string, int> emptied = Caravan.Load(stone, Caravan.Capacity(route));
            Dictionary<string, int> gone = Caravan.Send(route, stone, emptied, "");
            // Null means nothing went out, told as nothing to send.
            if (gone == null)
            {
                Say(Localization.instance.Localize("$inn_trade_caravan_nothing"), true);
                return;
            }

            // Named the same way <see cref="Sail"/> names its load.
            int crafted = TradeGoods.Total(Caravan.Load(stone, int.MaxValue));
            Say(string.Format(Localization.instance.Localize(crafted > 0
                    ? "$inn_trade_caravan_sent_some" : "$inn_trade_caravan_sent"),
                TradeGoods.Total(gone), crafted), false);

            FrithLore.Tell("inn_lore_cart");
        }

        private void Act(int slot, bool confirmed = false)
        {
            if (!TradeFeature.Enabled)
            {
                return;
            }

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

            if (!RouteAccess.CanManageBoth(player.GetPlayerID(), mine, target.Id))
            {
                Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                return;
            }

            TradeRoute.Record existing = TradeRoute.Between(mine, target.Id);
            // A route with a cart on it cannot be forgotten or resurveyed; this is checked before
            // confirming so the question is never asked for something that would be refused.
            if (existing != null && Caravan.AnythingOut(existing))
            {
                Say(Localization.instance.Localize("$inn_trade_route_caravan_out"), true);
                return;
            }

            if (existing != null)
            {
                if (!confirmed)
                {
                    ZDOID expected = target.Id;
                    string question = string.Format(
                        Localization.instance.Localize(TradeRoute.AnythingBuilt(existing)
                            ? "$inn_trade_route_forget_built_confirm" : "$inn_trade_route_forget_confirm"),
                        target.Name);

                    Ask(question, () =>
                    {
                        // Same guard as the sea chart: the row under this slot may now show
                        // another settlement after a refresh re-sorts by distance, so the route is
                        // only forgotten if the slot still holds the one named in the question.
                        if (slot < _shownTargets.Count && _shownTargets[slot] == expected)
                        {
                            // Called again with confirmed set, so every earlier check (access,
                            // cart out) is repeated against the state at the moment of the yes.
                            Act(slot, true);
                        }
                    });

                    return;
                }

                if (!TradeRoute.Forget(existing.Id))
                {
                    Say(Localization.instance.Localize("$inn_trade_route_try_again"), true);
                    return;
                }

                // The patches on the minimap are this player's copy of the way — forgetting the
                // route has to take them off too, and the overlay watches nothing.
                RouteMapOverlay.Forget();
                Say(string.Format(Localization.instance.Localize("$inn_trade_route_gone"), target.Name), false);
                return;
            }

            if (RouteSurveyor.Working)
            {
                Say(Localization.instance.Localize("$inn_trade_route_busy"), true);
                return;
            }

            string from = SettlementName.Of(stone);
            string to = target.Name;
            Vector3 at = stone.transform.position;
            ZDOID there = target.Id;

            Say(string.Format(Localization.instance.Localize("$inn_trade_route_working"), to), false);

            RouteSurveyor.Begin(stone, at, target.Position, from, to, survey =>
            {
                // It is saved before it is announced as saved, so a line that says the chart is
                // there is never followed by one that says it could not be kept.
                if (survey.Result == RouteSurveyor.Verdict.Ok)
                {
                    // The start position is passed twice.
                    if (!TradeRoute.Lay(mine, there, at, target.Position, at, survey.Points,
                        survey.Length, survey.Segments))
                    {
                        Say(Localization.instance.Localize("$inn_trade_route_not_yours"), true);
                        return;
                    }

                    FrithLore.Tell("inn_lore_way");

                    // The map overlay was drawing the last route, and would have carried on
                    // drawing it because nothing here asked it to stop.
                    RouteMapOverlay.Forget();
                }

                Answer(survey, to);
            });
        }

        private static void Answer(RouteSurveyor.Survey survey, string to)
        {
            // The survey answers later; with no local player by then, nothing is said.
            if (Player.m_localPlayer == null)
            {
                return;
            }

            string said;
            switch (survey.Result)
            {
                case RouteSurveyor.Verdict.Ok:
                    said = string.Format(Localization.instance.Localize("$inn_trade_route_found"),
                        to, Mathf.RoundToInt(survey.Length), survey.Segments);
                    break;

                case RouteSurveyor.Verdict.TooLarge:
                    said = string.Format(Localization.instance.Localize("$inn_trade_route_toofar"), to);
                    break;

                case RouteSurveyor.Verdict.NoStart:
                case RouteSurveyor.Verdict.NoEnd:
                    said = string.Format(Localization.instance.Localize("$inn_trade_route_noground"), to);
                    break;

                case RouteSurveyor.Verdict.WalledIn:
                    said = Localization.instance.Localize("$inn_trade_route_walled");
                    break;

                default:
                    said = string.Format(Localization.instance.Localize("$inn_trade_route_nolink"), to);
                    break;
            }

            Say(said, survey.Result != RouteSurveyor.Verdict.Ok);
        }

        public string LabelKey { get { return "$inn_tend_tab_trade"; } }

        public bool Available { get { return true; } }

        public void Build(RectTransform body)
        {
            // Build may run again on a fresh body; clearing the feeds and the old box keeps stale
            // widgets from being refreshed or asked through.
            _live.Clear();
            _confirm = null;

            RectTransform column = InnangardGui.Scroller(body, 10f);
            RectTransform settlement = Section(column, "$inn_trade_settlement");

            // Empty before anything has been named — naming costs nothing to change.
            RowWidget name = InnangardGui.Row(settlement, string.Empty, 34f);
            _live.Add(stone => name.Say(Named(stone)));
            name.Button("$inn_trade_name_change", DeedWidth, () =>
            {
                Frithstone at = InnangardGui.OpenFor;
                if (at == null)
                {
                    return;
                }

                // The panel closes before the name prompt opens, so the two are never on screen
                // together.
                InnangardGui.CloseIfOpen();
                SettlementName.Ask(at);
            });

            // The proof that the name is not only this player's saying so.
            Text nameFound = InnangardGui.Note(settlement, string.Empty);
            _live.Add(stone =>
            {
                ZDO at = Zdo(stone);
                // Shown only for a named settlement whose name WasFound confirms; a bare name
                // shows nothing here.
                bool found = at != null && SettlementName.Of(at).Length > 0 && SettlementName.WasFound(at);
                nameFound.text = found ? Localization.instance.Localize("$inn_trade_name_found") : string.Empty;
            });

            InnangardGui.Note(settlement, Localization.instance.Localize("$inn_trade_name_desc"));

            RowWidget pin = InnangardGui.Row(settlement, "$inn_trade_name_pin", 32f);
            Button pinned = pin.Button("$inn_off", 90f, () =>
            {
                Frithstone stone = InnangardGui.OpenFor;
                ZDO home = Zdo(stone);
                Player player = Player.m_localPlayer;
                // Nothing is sent without a valid ZDO and a local player; the request flips
                // whatever pin state the ZDO holds now.
                if (home != null && player != null)
                {
                    stone.RequestSettlementPin(player.GetPlayerID(), !SettlementName.Pinned(home));
                }
            });
            // Zdo gives null for a closed or invalid stone, and the switch reads from that.
            _live.Add(stone => InnangardGui.Switched(pinned, SettlementName.Pinned(Zdo(stone))));

            Text known = InnangardGui.Note(settlement, string.Empty);
            _live.Add(stone => known.text = string.Format(
                Localization.instance.Localize("$inn_trade_settlements_known"), Elsewhere(stone)));

            Text notice = InnangardGui.Note(settlement, string.Empty);
            _live.Add(stone =>
            {
                // Shown only while the clock is short of _noticeUntil; the text is kept after that
                // but not drawn.
                bool show = Time.time < _noticeUntil && !string.IsNullOrEmpty(_notice);
                notice.text = show ? _notice : string.Empty;
                notice.color = _noticeIsAWarning ? InnangardGui.Warning : InnangardGui.Muted;
            });

            // ---- Roads -----------------------------------------------------------------
            // What can be done sits on top, in the same order a cart does it: point at a
            // settlement and survey, then send. The crew sits underneath.
            RectTransform roads = InnangardGui.Section(column, "$inn_trade_routes");
            RectTransform controls = InnangardGui.Card(roads, 4f);
            // Decided once at Build; turning Trade on later does not remove this note until the
            // tab is built again.
            if (!TradeFeature.Enabled)
            {
                InnangardGui.Note(controls, Localization.instance.Localize("$inn_trade_not_ready"))
                    .color = InnangardGui.Warning;
            }
            InnangardGui.Note(controls, Localization.instance.Localize("$inn_trade_routes_desc"));

            RectTransform targets = InnangardGui.Card(roads, 4f);
            _targets = new RowPool<RowWidget>(targets, parent =>
            {
                // Taken before the row is made, so slot equals this row's index in the pool; the
                // lambdas capture that fixed number, not a shared counter.
                int slot = _targets.Count;
                RowWidget row = InnangardGui.Row(parent, string.Empty, 34f);
                Button survey = row.Button("$inn_trade_route_survey", SurveyWidth, () => Act(slot));

                // The second button sends a cart down the route, or calls it back.
                Button send = row.Button("$inn_trade_caravan_send", SurveyWidth, () => SendCaravan(slot));

                // Both button lists grow together, padded with null, so an index from the pool is
                // always in range for each and the two stay aligned.
                while (_targetButtons.Count <= slot)
                {
                    _targetButtons.Add(null);
                    _caravanButtons.Add(null);
                }

                _targetButtons[slot] = survey;
                _caravanButtons[slot] = send;
                return row;
            }, made => made.Root.gameObject);
            _live.Add(ShowTargets);

            RectTransform crewSection = InnangardGui.Card(roads, 4f);
            RowWidget crew = InnangardGui.Row(crewSection, "$inn_trade_gang", 32f);
            Button take = crew.Button("$inn_trade_gang_take", DeedWidth, TakeOrSend);
            _live.Add(stone =>
            {
                int out_ = Out();
                crew.Say(string.Format(Localization.instance.Localize(out_ > 0 ? "$inn_trade_gang_out" : "$inn_trade_gang_none"), out_));
                InnangardGui.Say(take, out_ > 0 ? "$inn_trade_gang_send" : "$inn_trade_gang_take");
                // Kept usable only while Trade is on, whichever way the button reads.
                InnangardGui.Usable(take, TradeFeature.Enabled);
            });
            InnangardGui.Note(crewSection, Localization.instance.Localize("$inn_trade_gang_desc"));

            RectTransform sea = InnangardGui.Section(column, "$inn_sea_section");

            // What is in the harbour here, one line for all of it.
            RectTransform harbourCard = InnangardGui.Card(sea, 4f);
            Text harbour = InnangardGui.Note(harbourCard, string.Empty);
            _live.Add(stone =>
            {
                harbour.text = HarbourLine(stone, out bool ready);
                // Muted only when a free ship is ready; no harbour or every ship busy shows as a
                // warning.
                harbour.color = ready ? InnangardGui.Muted : InnangardGui.Warning;
            });
            InnangardGui.Note(harbourCard, Localization.instance.Localize("$inn_sea_desc"));

            RectTransform targetsCard = InnangardGui.Card(sea, 4f);
            _seaTargets = new RowPool<RowWidget>(targetsCard, parent =>
            {
                // Same slot capture and padding as the road rows, for the sea buttons.
                int slot = _seaTargets.Count;
                RowWidget built = InnangardGui.Row(parent, string.Empty, 34f);
                Button survey = built.Button("$inn_sea_survey", SurveyWidth, () => ChartSea(slot));

                // The voyage itself, shown once the route is charted.
                Button send = built.Button("$inn_sea_send", SurveyWidth, () => SendShip(slot));
                while (_seaButtons.Count <= slot)
                {
                    _seaButtons.Add(null);
                    _shipButtons.Add(null);
                }

                _seaButtons[slot] = survey;
                _shipButtons[slot] = send;
                return built;
            }, made => made.Root.gameObject);
            _live.Add(ShowSeaTargets);

            // ---- Shipping over more than one hop ---------------------------------------
            RectTransform shipping = InnangardGui.Section(column, "$inn_ship_section");
            RectTransform hullCard = InnangardGui.Card(shipping, 4f);
            InnangardGui.Note(hullCard, Localization.instance.Localize("$inn_ship_desc"));

            // What is waiting here to be carried on.
            Text passing = InnangardGui.Note(hullCard, string.Empty);
            _live.Add(stone => passing.text = PassingThrough(stone));

            RectTransform targetsCard2 = InnangardGui.Card(shipping, 4f);
            _farNone = InnangardGui.Note(targetsCard2, Localization.instance.Localize("$inn_ship_none"));
            _farTargets = new RowPool<RowWidget>(targetsCard2, parent =>
            {
                // Same slot capture as the other pools, for the far-shipping buttons.
                int slot = _farTargets.Count;
                RowWidget row = InnangardGui.Row(parent, string.Empty, 34f);
                Button send = row.Button("$inn_ship_send", SurveyWidth, () => ShipFar(slot));
                while (_farButtons.Count <= slot)
                {
                    _farButtons.Add(null);
                }
                _farButtons[slot] = send;
                return row;
            }, made => made.Root.gameObject);
            _live.Add(ShowFarTargets);

            // Built last so the shade sits above every section made before it.
            BuildConfirm(body);
        }

        /// <summary>Called by the panel when the tab is opened for a settlement.</summary>
        public void Opened(Frithstone frithstone)
        {
            Refresh(frithstone);
        }

        /// <summary>Repaints every line this tab owns from the stone.</summary>
        public void Refresh(Frithstone frithstone)
        {
            // Feeds run in the order Build added them; the confirm check was added last, so it
            // runs after every row has been repainted.
            foreach (Action<Frithstone> feed in _live)
            {
                feed(frithstone);
            }
        }

        private readonly List<ZDOID> _shownSeaTargets = new List<ZDOID>();
        private readonly List<Button> _seaButtons = new List<Button>();
        private readonly List<Button> _shipButtons = new List<Button>();
        private RowPool<RowWidget> _seaTargets;

        private static string Named(Frithstone stone)
        {
            string name = SettlementName.Of(stone);
            return name.Length > 0 ? name : Localization.instance.Localize("$inn_trade_name_pending");
        }

        /// <summary>How many named settlements this client knows besides this one.</summary>
        private static int Elsewhere(Frithstone stone)
        {
            ZDOID mine = stone != null ? stone.PersistentId : ZDOID.None;
            int others = 0;

            foreach (FrithstoneRegistry.Record found in FrithstoneRegistry.All())
            {
                // Counts the same settlements the road and sea lists offer: named ones other than
                // this.
                if (found.Id != mine && found.Name.Length > 0)
                {
                    others++;
                }
            }

            return others;
        }

        private static ZDO Zdo(Frithstone stone)
        {
            ZNetView net = stone != null ? stone.Net : null;
            // Null for a missing stone, a missing view, or one that is no longer valid, so callers
            // need only one null check.
            return net != null && net.IsValid() ? net.GetZDO() : null;
        }

        private static RectTransform Section(RectTransform column, string titleKey)
        {
            return InnangardGui.Card(InnangardGui.Section(column, titleKey), 4f);
        }

    }
}
