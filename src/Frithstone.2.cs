/*
 * Ties one placed hearth to the settlers, chests, alarm and clan records around it, and turns
 * requests from the panels into changes on its networked ZDO. Every copy of the stone ticks once a
 * second. The network owner keeps clan ids, the dock flag, caravan goods, road counts and names in
 * order, while each client works out its own announcements, lore and glow. Panel requests go out
 * as "inn_*" RPCs and are applied only on the owner, after the sender is authenticated and a
 * permission or founder check passes; clan requests go to ClanNetwork instead, addressed by the
 * clan's root stone. The static Instances list, kept by Awake and OnDestroy, is what Nearest,
 * FindFor and AdoptionCandidateFor search to match homes to stones.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A Frith-stone: a settlement hearth. Every home near it belongs to it; it
    /// runs the settlement's tick, takes in what caravans bring, and answers the
    /// requests made of the settlement and its clan.
    /// </summary>
    internal sealed class Frithstone : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>A home this near a stone always belongs to it.</summary>
        internal const float SameFrithstone = 6f;

        /// <summary>
        /// The soft fallback where nobody has mapped a build area. A measured
        /// enclosure still decides, beyond this, as soon as one exists.
        /// </summary>
        private const float BareCircle = 18f;
        /// <summary>
        /// Seconds between ticks, measured against Time.time in Update; each copy of the stone
        /// keeps its own schedule.
        /// </summary>
        private const float BetweenTicks = 1f;

        /// <summary>
        /// Where a newcomer arrives: ahead of the stone and just above it.
        /// </summary>
        private const float ArrivesAhead = 2.2f;
        /// <summary>
        /// Together with ArrivesAhead this gives the spawn point in Recruit: a stone at the origin
        /// facing +Z places a newcomer at (0, 0.2, 2.2).
        /// </summary>
        private const float ArrivesAbove = 0.2f;

        /// <summary>
        /// May be missing or invalid, so every member below checks it before calling GetZDO.
        /// </summary>
        private ZNetView _nview;
        private Piece _piece;
        /// <summary>
        /// Starts at zero, so the first Update after the stone loads runs a tick at once.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Held on the component, not on the ZDO, so the compaction runs again each time the stone
        /// is loaded and owned.
        /// </summary>
        private bool _roadsCompacted;
        /// <summary>
        /// These four helpers are created lazily by their properties and live as long as this
        /// component.
        /// </summary>
        private SettlementIntake _intake;
        private SettlementAlarm _alarm;
        private SettlementGateways _gateways;
        private SettlementRounds _rounds;

        /// <summary>
        /// The cap's lit smoke, named by the stone's model. Matched by NAME
        /// rather than wired by a prefab reference, because the object is
        /// visual: a stone authored without glow still registers, and one that
        /// has lost the child still works - it only stops glowing.
        /// </summary>
        internal string GlowName;
        /// <summary>
        /// Found once by ShowWhetherAnyoneLivesHere; _lit mirrors the state last set on it, so
        /// SetActive is called only when that state changes.
        /// </summary>
        private GameObject _glow;
        private bool _lit;

        /// <summary>
        /// How near the owner must stand for the stone to tell its story.
        /// </summary>
        private const float StoryReach = 20f;
        /// <summary>
        /// State for SayWhetherTheFrithHolds: _frithWatched stays false until the first tick
        /// records a baseline, and the two other flags hold the last seen states.
        /// </summary>
        private bool _frithWasBroken, _frithWatched, _frithWasAttacked;
        private const float FrithNewsReach = 2f;

        /// <summary>
        /// When the last full-chest warning went out, so a stone whose chest has
        /// no room does not repeat itself every few seconds forever.
        /// </summary>
        private float _nextIncomingReport;
        /// <summary>
        /// Seconds, in Time.time, between repeats of the same full-chest warning.
        /// </summary>
        private const float IncomingReportEvery = 60f;

        /// <summary>The stone's network view.</summary>
        internal ZNetView Net { get { return _nview; } }

        /// <summary>
        /// ZDOID.None whenever the view is missing or invalid; the caravan log lines print this
        /// value.
        /// </summary>
        internal ZDOID PersistentId
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None; }
        }

        /// <summary>
        /// Only the owner writes ZDO fields, so most tick steps and every RPC handler check this or
        /// the same three conditions.
        /// </summary>
        internal bool IsNetworkOwner
        {
            get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); }
        }

        /// <summary>
        /// The Piece's creator, or 0 with no Piece. Nearest, HomesResident and OwnsAnotherStone
        /// compare against this, and 0 on either side counts as matching any owner.
        /// </summary>
        internal long OwnerId
        {
            get { return _piece != null ? _piece.GetCreator() : 0L; }
        }

        /// <summary>The settlement's intake storage.</summary>
        internal SettlementIntake Intake
        {
            get { return _intake ?? (_intake = new SettlementIntake(this)); }
        }

        /// <summary>The settlement's alarm.</summary>
        internal SettlementAlarm Alarm
        {
            get { return _alarm ?? (_alarm = new SettlementAlarm(this)); }
        }

        /// <summary>The settlement's gateway doors.</summary>
        internal SettlementGateways Gateways
        {
            get { return _gateways ?? (_gateways = new SettlementGateways(this)); }
        }

        /// <summary>The guards' patrol round.</summary>
        internal SettlementRounds Rounds
        {
            get { return _rounds ?? (_rounds = new SettlementRounds(this)); }
        }
        /// <summary>
        /// What recruiting someone here costs right now, from how many this stone
        /// has already settled. A rule, not a shop: see <c>InnConfig</c>.
        /// </summary>
        internal int RecruitCost
        {
            // Uses Recruited(false), so the panel reads the stored count without a recount, except
            // the first time when nothing is stored yet. Recruit recounts with force, so the price
            // it charges can be higher than the one shown here.
            get { return InnConfig.RecruitmentCost(Recruited(false)); }
        }

        /// <summary>
        /// With no valid view, LedgerZdo returns null, and callers must check for it.
        /// </summary>
        internal bool HasLedgerView
        {
            get { return _nview != null && _nview.IsValid(); }
        }

        internal ZDO LedgerZdo
        {
            get { return HasLedgerView ? _nview.GetZDO() : null; }
        }

        // Awake fires on client and server alike, so this is the one place every
        // stone registers - including the ones you walk past that someone else built.
        private void Awake()
        {
            // Both components are read before registration, because the handlers and OwnerId
            // depend on them.
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();

            // A stone without a valid view receives no RPCs, but it still joins Instances and the
            // registry below.
            if (_nview != null && _nview.IsValid())
            {
                _nview.Register<long>("inn_ToggleSettlementAlert", RPC_ToggleAlert);
                _nview.Register("inn_SignalDefenseThreat", RPC_SignalDefenseThreat);
                _nview.Register<int, int>("inn_ReportHarm", RPC_ReportHarm);
                _nview.Register<long, int, string>("inn_SetPatrolRoute", RPC_SetPatrolRoute);
                _nview.Register<long, ZDOID>("inn_SetIntakeStorage", RPC_SetIntakeStorage);
                _nview.Register<long, ZDOID, int>("inn_SetIntakeStorageRoles", RPC_SetIntakeStorageRoles);
                _nview.Register<long, int, string>("inn_SetGatewayDoors", RPC_SetGatewayDoors);
                _nview.Register<long, string, int>("inn_LedgerSet", RPC_LedgerSet);
                _nview.Register<long, string>("inn_KnownRecipes", RPC_KnownRecipes);
                _nview.Register<long, string>("inn_AreaSet", RPC_AreaSet);
                _nview.Register<long, string>("inn_SetSettlementName", RPC_SetSettlementName);
                _nview.Register<long, int>("inn_SetSettlementPin", RPC_SetSettlementPin);
                _nview.Register<long, long, int, string>("inn_SetSettlementTitle", RPC_SetSettlementTitle);
                _nview.Register<long, string>("inn_CreateClan", RPC_CreateClan);
                _nview.Register<long, long, int, string>("inn_SetClanMember", RPC_SetClanMember);
                _nview.Register<long, long, string>("inn_InviteClanMember", RPC_InviteClanMember);
                _nview.Register<long, int, string>("inn_AnswerClanInvitation", RPC_AnswerClanInvitation);
                _nview.Register<long>("inn_LeaveClan", RPC_LeaveClan);
                _nview.Register<long, string>("inn_ClanJoinRequest", RPC_ClanJoinRequest);
                _nview.Register<long>("inn_CancelClanJoinRequest", RPC_CancelClanJoinRequest);
                _nview.Register<long>("inn_ClanUnlink", RPC_ClanUnlink);
            }
            // Marks the registry stale so the next lookup sees this stone.
            FrithstoneRegistry.Invalidate();
            // Guards against a double entry if Awake somehow runs twice on the same component.
            if (!Instances.Contains(this))
            {
                Instances.Add(this);
            }
        }

        // Instances is maintained in Awake / OnDestroy rather than rebuilt on a
        // hot path: a GameObject.Find per resident per tick was the kind of
        // quiet O(settlers) cost this mod is trying to avoid.
        internal static readonly List<Frithstone> Instances = new List<Frithstone>();

        private void OnDestroy()
        {
            // Leaving the list first means Nearest and FindFor no longer return a stone that is
            // being destroyed.
            Instances.Remove(this);
            if (_nview != null && _nview.IsValid())
            {
                // The ZDO is handed over while the view is still valid, before the registry is
                // told the stone is gone.
                Innangard.Trade.SettlementCode.RememberVacated(_nview.GetZDO());
            }
            FrithstoneRegistry.Invalidate();
        }

        private void Update()
        {
            // Throttles the tick; with BetweenTicks at 1, a game running at 60 frames a second
            // ticks once every 60 frames or so.
            if (Time.time < _nextTick)
            {
                return;
            }
            _nextTick = Time.time + BetweenTicks;
            // The Perf scope is disposed when the using block ends, so the measurement covers
            // exactly one TickInner.
            using (Perf.Scope _ = Perf.Measure("frithstone.tick"))
            {
                TickInner();
            }
        }

        private void TickInner()
        {
            // Only the owner may write clan data. A clan with no id gets one, and the registry is
            // invalidated only when EnsureId reports a write, so lookups by clan id see the new
            // id.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                ZDO clanRoot = _nview.GetZDO();
                if (ClanRoster.Exists(clanRoot) && String.IsNullOrEmpty(ClanRoster.IdOf(clanRoot)) &&
                    ClanRoster.EnsureId(clanRoot))
                {
                    FrithstoneRegistry.Invalidate();
                }
                // Runs after the id check in the same tick, so a snapshot is never taken for a
                // clan whose id was just written in a later step.
                if (ClanRoster.Exists(clanRoot)) { ClanNetwork.TickSnapshot(clanRoot); }
            }
            // The dock flag is refreshed before goods are taken in, so the ZDO flag matches the
            // chests used in this same tick.
            NoteWhetherItHasADock();
            TakeInWhatACaravanLeft();

            // These calls have no owner check here; they run on every client that has the stone
            // loaded.
            DormantSettlerRegistry.WakeExpired(this);
            DormantSettlerRegistry.RecallDisconnectedFollowers(this);
            DormantSettlerRegistry.RecallStrayedResidents(this);
            if (Innangard.Trade.TradeFeature.Enabled) { DormantSettlerRegistry.RecallStrandedWorkParty(this); }
            // The ledger migration writes to the stone's ZDO, so it is gated on ownership as well
            // as on the ledger being enabled.
            if (SettlementLedger.Enabled && IsNetworkOwner)
            {
                SettlementLedger.MigrateFarmerTargets(this, _nview.GetZDO());
            }
            if (IsNetworkOwner && !_roadsCompacted)
            {
                // Once per stone: compacting the road counts kept on its ZDO.
                _roadsCompacted = true;
                Innangard.Trade.RoadMemory.Compact(_nview.GetZDO());
            }
            // Naming is ensured every owner tick; SettlementName.Ensure is handed the ZDO each
            // time.
            if (IsNetworkOwner && Innangard.Trade.TradeFeature.Naming)
            {
                Innangard.Trade.SettlementName.Ensure(_nview.GetZDO());
            }
            // Only the ordinary state is repaired here; an alert or an active
            // assault is left as it is.
            if (IsNetworkOwner && !Alarm.Alert && !Alarm.UnderAttack)
            {
                Alarm.RepairFrith();
            }
            // After the owner-only steps come the ones every client runs for itself: recipe
            // sharing, on-screen news, lore and the glow.
            SettlementRecipes.Share(this);
            SayWhetherTheFrithHolds();
            TellTheStory();
            ShowWhetherAnyoneLivesHere();
        }

        /// <summary>
        /// The piece's own reasons, delivered once apiece and never again. The
        /// owner is the only audience: settlers will not say any of it aloud,
        /// so the stone has to, the first time it is properly looked at.
        /// </summary>
        private void TellTheStory()
        {
            // Only the stone's owner hears the story, and only within StoryReach (20 m). A stone
            // with OwnerId 0 never matches, unless GetPlayerID also returns 0.
            Player me = Player.m_localPlayer;
            if (me == null || OwnerId != me.GetPlayerID() ||
                Vector3.Distance(me.transform.position, transform.position) > StoryReach)
            {
                return;
            }

            FrithLore.Tell("inn_lore_stone");

            // Residents() already keeps only settlers the local player may manage, so the recruit
            // and trade lore depend on the viewer's rights.
            System.Collections.Generic.List<SettlerController> residents = Residents();
            if (residents.Count > 0)
            {
                FrithLore.Tell("inn_lore_recruit");
            }
            // Any resident with a role other than General unlocks the trade lore; an empty list or
            // a list of only General settlers does not.
            if (residents.Exists(delegate (SettlerController resident)
            { return resident != null && resident.Role != SettlerRole.General; }))
            {
                FrithLore.Tell("inn_lore_trade");
            }
            // The Told check comes first, so the registry scan and the player scan are skipped
            // once the lore has been given.
            if (!FrithLore.Told("inn_lore_hearth") && OwnsAnotherStone())
            {
                FrithLore.Tell("inn_lore_hearth");
            }
            if (!FrithLore.Told("inn_lore_household") && SomebodyElseIsHere(me))
            {
                FrithLore.Tell("inn_lore_household");
            }
        }

        private bool OwnsAnotherStone()
        {
            // Counts registry records with this stone's owner, this stone included, and returns at
            // the second. With three stones owned by the same player, it stops at the second
            // match. Zero owners match each other too.
            int mine = 0;
            foreach (FrithstoneRegistry.Record stone in FrithstoneRegistry.All())
            {
                if (stone.OwnerId == OwnerId && ++mine > 1)
                {
                    return true;
                }
            }
            return false;
        }

        private bool SomebodyElseIsHere(Player owner)
        {
            // Falls back to 30 m when the config entry has not been bound.
            float radius = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            foreach (Player player in Player.GetAllPlayers())
            {
                // Any player other than the owner inside the work radius counts, whether or not
                // they are in the owner's clan.
                if (player != null && player != owner &&
                    Vector3.Distance(player.transform.position, transform.position) <= radius)
                {
                    return true;
                }
            }
            return false;
        }

        private void SayWhetherTheFrithHolds()
        {
            // Two separate states: a fallen guard counts as broken, and an assault, raid or raised
            // alert counts as attacked. Each is announced only when it changes.
            bool broken = Alarm.GuardFell;
            bool attacked = Alarm.UnderAttack || Alarm.Raid || Alarm.Alert;

            // The first tick only records the current state, so a stone that loads mid-assault or
            // already broken does not announce it as news.
            if (!_frithWatched)
            {
                _frithWatched = true;
                _frithWasBroken = broken;
                _frithWasAttacked = attacked;
                return;
            }
            // Example: going from quiet to UnderAttack shows the attack message. An Alert with no
            // assault or raid shows the alert message, and dropping all three shows the
            // attack-over message.
            if (attacked != _frithWasAttacked)
            {
                _frithWasAttacked = attacked;
                bool threatened = Alarm.UnderAttack || Alarm.Raid;
                Announce(attacked
                    ? threatened ? "$inn_frith_attack_screen" :
                                   "$inn_frith_alert_screen"
                    : "$inn_frith_attack_over_screen");
                if (attacked)
                {
                    FrithLore.Tell("inn_lore_watch");
                }
            }
            // Checked after the attack state, so a tick where both change shows two messages, with
            // the broken/whole one last.
            if (broken != _frithWasBroken)
            {
                _frithWasBroken = broken;
                Announce(broken ? "$inn_frith_broken_screen" :
                                  "$inn_frith_whole_screen");
                if (broken)
                {
                    FrithLore.Tell("inn_lore_broken");
                }
            }
        }

        /// <summary>
        /// Only ever called on the machine it was spoken on, so every client
        /// delivers its own copy - which is what gives every screen the news.
        /// Shown to the owner, and to anyone near the stone.
        /// </summary>
        private void Announce(string key)
        {
            // Runs on each client with its own local player, so every machine decides for itself
            // whether to show the line.
            Player me = Player.m_localPlayer;
            if (me == null || MessageHud.instance == null)
            {
                return;
            }
            float radius = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            // Twice the work radius, so 60 m with the default of 30. The owner sees the message at
            // any distance.
            bool near = Vector3.Distance(me.transform.position, transform.position) <= radius * 2f;
            bool mine = OwnerId == me.GetPlayerID();
            if (!near && !mine)
            {
                return;
            }
            // Localised on the receiving client, so each player reads it in their own language.
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Localization.instance.Localize(key), 0, null, false, true);
            Diagnostics.Log("Innangard[defense]: said on screen: " +
                            Localization.instance.Localize(key));
        }

        /// <summary>
        /// Lights the stone's cap smoke while anyone lives here, going dark
        /// again once the place stands empty. Turning a child object on or off
        /// runs on each client, which is all a cosmetic change needs.
        /// </summary>
        private void ShowWhetherAnyoneLivesHere()
        {
            // The lookup runs only until a child is found, or until GlowName is cleared after a
            // failed search.
            if (_glow == null)
            {
                if (String.IsNullOrEmpty(GlowName))
                {
                    return;
                }
                // Passing true includes inactive children, which is needed because the smoke
                // object is normally switched off while the stone is empty.
                foreach (Transform t in GetComponentsInChildren<Transform>(true))
                {
                    if (t.name == GlowName)
                    {
                        _glow = t.gameObject;
                        break;
                    }
                }
                if (_glow == null)
                {
                    GlowName = null; // this model has no smoke; stop looking
                    return;
                }
                // Seeds _lit from how the model was authored, so the first comparison below
                // switches the object only if it disagrees with the count.
                _lit = _glow.activeSelf;
            }

            // Any settler counted for this stone lights it, and the glow goes dark again when the
            // count reaches zero.
            bool lived = DormantSettlerRegistry.CountForFrithstone(this, false) > 0;
            if (lived != _lit)
            {
                _lit = lived;
                _glow.SetActive(lived);
            }
        }

        /// <summary>
        /// Tells this stone's ZDO whether it has a trade chest, read by whatever
        /// is holding a load for it - possibly on another machine that cannot cast
        /// this component - rather than by calling into it.
        /// </summary>
        private void NoteWhetherItHasADock()
        {
            // Only the owner writes the flag, and only while trade is enabled; with trade off, the
            // flag keeps whatever value it last had.
            if (!IsNetworkOwner || !Innangard.Trade.TradeFeature.Enabled)
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            bool hasDock = Innangard.Trade.TradeChest.Of(this).Count > 0;
            // Written only when it differs, so the ZDO changes, the lore and the log line each
            // happen once per change, not every tick.
            if (zdo.GetBool("inn_settlement_dock", false) != hasDock)
            {
                zdo.Set("inn_settlement_dock", hasDock);
                if (hasDock)
                {
                    FrithLore.Tell("inn_lore_dock");
                }
                Diagnostics.Log("Innangard[caravan]: settlement " + PersistentId +
                                (hasDock ? " has a trade chest" : " has no trade chest any more"));
            }
        }

        /// <summary>Whether each dock has been READ yet, so a chest is not used on the
        /// strength of a value synchronised only a moment ago.</summary>
        private readonly HashSet<ZDOID> _docksSeen = new HashSet<ZDOID>();

        /// <summary>
        /// The trade chests that may be unloaded into.
        ///
        /// A dock that was not here the time before is left out: there is no proof
        /// a loader that cannot see it has room to leave anything there, and a
        /// placement that has not settled could be past Valheim's own range limit.
        /// </summary>
        private List<Container> SettledDocks()
        {
            // Caravan.UnloadsInto supplies the candidate chests; this method only filters them by
            // whether they were seen on the previous call.
            List<Container> cast = Innangard.Trade.Caravan.UnloadsInto(this);
            List<Container> accepted = new List<Container>();
            HashSet<ZDOID> now = new HashSet<ZDOID>();

            foreach (Container chest in cast)
            {
                // A chest without a valid view has no id; it is skipped and not remembered, so it
                // must be seen twice once its view is valid.
                ZDOID id = chest.m_nview != null && chest.m_nview.IsValid()
                    ? chest.m_nview.GetZDO().m_uid : ZDOID.None;
                if (id == ZDOID.None)
                {
                    continue;
                }
                now.Add(id);

                // Example: chest A first appears on a call and is only logged and recorded. On the
                // next call it is accepted. If it is gone on a third call, it drops out of
                // _docksSeen and must again be seen on two calls in a row.
                if (_docksSeen.Contains(id))
                {
                    accepted.Add(chest); // seen on an earlier pass: safe to put things in
                }
                else
                {
                    Diagnostics.Log("Innangard[caravan]: " + PersistentId +
                        " has a trade chest " + id +
                        " that was not here a moment ago; nothing is unloaded into it until it has settled");
                }
            }

            // Only the chests present NOW are known; one that has come and gone
            // is forgotten, and will have to be seen twice again before it is used.
            _docksSeen.Clear();
            _docksSeen.UnionWith(now);
            return accepted;
        }

        /// <summary>
        /// Takes in what a caravan left here, into a real container, and only then.
        ///
        /// A load that does not find room in any trade chest stays on the ZDO as it
        /// was; the goods are never cleared until a chest has actually accepted
        /// them.
        /// </summary>
        private void TakeInWhatACaravanLeft()
        {
            if (!IsNetworkOwner || !Innangard.Trade.TradeFeature.Enabled)
            {
                return;
            }

            ZDO zdo = _nview.GetZDO();
            // Goods that came back are handled before new deliveries, and with landed set to
            // false.
            TakeIn(zdo, "inn_settlement_returned", false);

            // An empty pocket returns before SettledDocks runs, so that call does not advance
            // _docksSeen.
            string carried = zdo.GetString("inn_settlement_incoming", string.Empty);
            if (string.IsNullOrEmpty(carried))
            {
                return;
            }
            List<Container> docks = SettledDocks();
            // Deliver returns the part that did not fit, and the remainder is all that is written
            // back, so goods leave the ZDO only once a chest has taken them.
            string kept = Innangard.Trade.TradeGoods.Deliver(carried, docks, true);
            // String equality here means nothing at all was taken. The warning is then throttled
            // to one per IncomingReportEvery.
            if (kept == carried)
            {
                if (Time.time >= _nextIncomingReport)
                {
                    _nextIncomingReport = Time.time + IncomingReportEvery;
                    Diagnostics.Log("Innangard[caravan]: " + PersistentId +
                        " is holding \"" + carried + "\" from a caravan and cannot take it in - " +
                        (docks.Count == 0 ? "the settlement has no chest to put it in"
                                          : docks.Count + " chest(s) and no room in any of them"));
                }
                return;
            }
            // Any progress clears the throttle, so the next stall is reported at once.
            _nextIncomingReport = 0f;

            // An empty string after a full delivery clears the pocket, and the next tick returns
            // early on it.
            zdo.Set("inn_settlement_incoming", kept);
            Diagnostics.Log("Innangard[caravan]: " + PersistentId + " took in the delivery \"" + carried + "\"" +
                            (string.IsNullOrEmpty(kept) ? " in full" : "; \"" + kept + "\" would not fit and is kept"));
        }

        private void TakeIn(ZDO zdo, string pocket, bool landed)
        {
            // Applies the same keep-what-did-not-fit rule to any named ZDO pocket. The landed flag
            // is passed to Deliver and also picks the wording of the log line.
            string pending = zdo.GetString(pocket, string.Empty);
            if (string.IsNullOrEmpty(pending))
            {
                return;
            }
            string kept = Innangard.Trade.TradeGoods.Deliver(pending, SettledDocks(), landed);
            // Nothing taken means no write and no log, so a blocked pocket stays silent here,
            // unlike the incoming one.
            if (kept == pending)
            {
                return;
            }
            zdo.Set(pocket, kept);
            Diagnostics.Log("Innangard[caravan]: " + PersistentId + " took in \"" + pending + "\" from the " +
                            (landed ? "delivery" : "load that came back") + (string.IsNullOrEmpty(kept)
                                ? " in full" : "; \"" + kept + "\" is kept"));
        }

        internal bool CoversPoint(Vector3 point, float minimumRadius = BareCircle)
        {
            // Example with the defaults: a point 10 m away is covered outright. At 25 m with no
            // measured footprint, it is covered because 25 ≤ max(18, 30). At 35 m it is not. When
            // a footprint exists, its answer replaces the radius test beyond the minimum circle.
            float d = Utils.DistanceXZ(transform.position, point);
            if (d <= minimumRadius)
            {
                return true;
            }

            bool enclosed;
            // TryContains returning false means no enclosure could be consulted, not that the
            // point is outside; only then does the work radius decide.
            if (SettlementFootprint.TryContains(transform.position, point, out enclosed))
            {
                return enclosed;
            }

            float work = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            return d <= Mathf.Max(minimumRadius, work);
        }


        /// <summary>Who this stone is home to, among the settlers the local player
        /// may manage, sorted by name.</summary>
        internal List<SettlerController> Residents()
        {
            List<SettlerController> mine = new List<SettlerController>();
            foreach (SettlerController c in SettlerController.Instances)
            {
                // HomesResident applies the same owner and adoption rules used elsewhere, so a
                // settler between two stones appears in only one stone's list.
                if (c != null && c.IsValidSettler && c.LocalPlayerCanManage &&
                    HomesResident(c.HomePosition, c.OwnerId))
                {
                    mine.Add(c);
                }
            }
            // Case-insensitive in the current culture, so "alpha" sorts before "Beta".
            mine.Sort(delegate(SettlerController left, SettlerController right)
            {
                return string.Compare(left.PanelName, right.PanelName,
                    StringComparison.CurrentCultureIgnoreCase);
            });
            return mine;
        }

        /// <summary>
        /// Whether <paramref name="requesterId"/> may manage this settlement, as
        /// <c>SettlementPermission</c> decides from its founder and position. The
        /// one answer, used both to fill a request in and to decide which panel
        /// the stone opens.
        /// </summary>
        internal bool CanManage(long requesterId)
        {
            return SettlementPermission.Allows(OwnerId, requesterId, transform.position);
        }

        /// <summary>Authenticates the sender before any permission is evaluated.</summary>
        private bool CanManageRequest(long sender, long requesterId, string action)
        {
            // Authentication comes first, so a sender claiming another player's id is refused
            // before any permission is looked up for that id.
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, action))
            {
                return false;
            }
            // Founder-level permission, as SettlementPermission decides it, allows every action.
            // Clan ranks are only consulted when it fails.
            if (CanManage(requesterId))
            {
                return true;
            }
            ClanRoster.Permission required = PermissionForAction(action);
            // An action mapped to None can never be unlocked by a clan rank.
            return required != ClanRoster.Permission.None &&
                   SettlementPermission.AllowsClanAction(OwnerId, requesterId, transform.position, required);
        }

        /// <summary>
        /// Action labels must match exactly the strings passed by the RPC handlers; a label missing
        /// from this switch falls to the default and gets no clan permission.
        /// </summary>
        private static ClanRoster.Permission PermissionForAction(string action)
        {
            switch (action)
            {
                case "settlement alert change": return ClanRoster.Permission.DefendSettlements;
                case "settlement stock target change":
                case "settlement intake assignment":
                case "settlement intake role change":
                    return ClanRoster.Permission.ManageTrade;
                case "settlement title change":
                case "settlement patrol route change":
                case "settlement name change":
                case "settlement map pin change":
                case "settlement gateway change":
                case "settlement work area change": return ClanRoster.Permission.ManageSettlements;
                default: return ClanRoster.Permission.None;
            }
        }

        private bool MayApply(long sender, long requesterId, string action)
        {
            // Requires this machine to own the stone, so a copy that receives the RPC without
            // owning it does nothing, and the change is applied once, on the owner.
            return _nview != null && _nview.IsValid() && _nview.IsOwner() &&
                   CanManageRequest(sender, requesterId, action);
        }

        // --- Hoverable / Interactable ------------------------------------------

        public string GetHoverName()
        {
            return Localization.instance.Localize("$inn_piece_frithstone");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        public string GetHoverText()
        {
            // With naming enabled and a name set, the name goes on a line above the piece name;
            // otherwise only the piece name and the use prompt are shown.
            string named = Innangard.Trade.TradeFeature.Naming ? Innangard.Trade.SettlementName.Of(this) : string.Empty;
            return (named.Length > 0 ? named + "\n" + Localization.instance.Localize("$inn_piece_frithstone") : Localization.instance.Localize("$inn_piece_frithstone"))
                + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $inn_tend_stone");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            // Holding the key does nothing, and only the local player's own interaction opens a
            // panel on this machine.
            if (hold || player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            if (_nview == null || !_nview.IsValid())
            {
                return false;
            }

            long playerId = player.GetPlayerID();
            // Four answers decide which panel opens, in priority order: full management, clan
            // stewardship, clan membership or invitation, and the mere existence of a clan on this
            // stone's clan data.
            bool managesSettlement = CanManage(playerId);
            ZDO clanZdo = ClanDataZdo;
            bool clanParticipant = ClanRoster.IsMember(clanZdo, playerId) ||
                                   ClanRoster.IsInvited(clanZdo, playerId);
            bool ownsClanPlace = ClanRoster.Exists(clanZdo);
            bool clanSteward = !managesSettlement && SettlementPermission.AllowsClanAction(
                OwnerId, playerId, transform.position, ClanRoster.Permission.ManageSettlements);
            if (!managesSettlement && !clanSteward && !clanParticipant && !ownsClanPlace)
            {
                // A refusal still returns true, so the interaction counts as handled. The log
                // compares the Piece's creator with the creator stored on the ZDO.
                player.Message(MessageHud.MessageType.Center, "$msg_cantopen");
                long creator = _nview != null && _nview.IsValid()
                    ? _nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
                Diagnostics.Log("Innangard[frithstone]: refused to open - stone's creator=" + OwnerId +
                    " (on the ZDO: " + creator + "), asking player=" + player.GetPlayerID() +
                    " \"" + player.GetPlayerName() + "\", policy=" + SettlementPermission.Policy);
                return true;
            }
            // A manager always gets the full panel even if also a clan member; a steward gets the
            // steward panel; everyone else let through gets the clan panel.
            if (managesSettlement)
            {
                Innangard.UI.InnangardGui.Toggle(this);
            }
            else if (clanSteward)
            {
                Innangard.UI.InnangardGui.ToggleSteward(this);
            }
            else
            {
                Innangard.UI.InnangardGui.ToggleClan(this);
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Recruiting: a newcomer is called to the stone for coins.
        /// 
        /// The price rises with every settler this stone has settled, and the
        /// coins are taken from the player's own inventory only once the
        /// newcomer has actually arrived.
        /// </summary>
        internal void Recruit(Player player)
        {
            if (player == null || _nview == null || !_nview.IsValid())
            {
                return;
            }

            Inventory inventory = player.GetInventory();
            // Forces a recount, so the price reflects settlers gained since the count was stored.
            // The same number seeds the trait and becomes the next stored count.
            int recruited = Recruited(true);
            int cost = InnConfig.RecruitmentCost(recruited);
            // Only coins are checked here; the message shows the full cost, formatted into the
            // localised text.
            if (inventory.CountItems("$item_coins", -1, true) < cost)
            {
                Message(player, "$inn_coins_short", cost);
                return;
            }

            GameObject prefab = PrefabManager.Instance.GetPrefab("Innangard_Settler");
            if (prefab == null)
            {
                player.Message(MessageHud.MessageType.Center, "$inn_piece_absent");
                return;
            }

            // Take ownership of the stone before the newcomer is spawned.
            if (!Ownership.Take(_nview))
            {
                player.Message(MessageHud.MessageType.Center, "$inn_nobody_came");
                return;
            }

            Vector3 spawn = transform.position + transform.forward * ArrivesAhead + Vector3.up * ArrivesAbove;
            GameObject instance = UnityEngine.Object.Instantiate(prefab, spawn,
                                                                 Quaternion.LookRotation(transform.forward));
            ZNetView nv = instance.GetComponent<ZNetView>();
            // If the spawned settler has no valid view, it is destroyed and the coins are never
            // touched.
            if (nv == null || !nv.IsValid())
            {
                if (instance != null)
                {
                    UnityEngine.Object.Destroy(instance);
                }
                player.Message(MessageHud.MessageType.Center, "$inn_nobody_came");
                return;
            }

            // Coins leave the inventory only after the newcomer exists, which is the order the
            // summary promises.
            inventory.RemoveItem("$item_coins", cost, -1, true);
            // Names already used at this stone are passed in, so SettlerNames.Next can avoid them.
            string name = SettlerNames.Next(_nview.GetZDO(), DormantSettlerRegistry.NamesForFrithstone(this));

            ZDO zdo = nv.GetZDO();
            // A stone with no creator gives the settler to the recruiting player, so the settler
            // is never left with owner 0.
            zdo.Set("inn_owner", OwnerId != 0L ? OwnerId : player.GetPlayerID());
            zdo.Set("inn_home", transform.position);
            zdo.Set("inn_name", name);
            zdo.Set("inn_role", 3);
            // Character is sampled once, here, seeded by the recruit's ZDO and
            // by how many this stone had settled before them.
            zdo.Set("inn_trait", (int)SettlerTraits.FromSeed(zdo.m_uid.GetHashCode() ^ recruited));
            // Example: with 4 settled before, the trait is seeded with 4, and 5 is stored, raising
            // the next price.
            StoreRecruited(recruited + 1);
            DormantSettlerRegistry.Invalidate();
            Message(player, "$inn_newcomer", name);
        }
        /// <summary>How many settlers this stone has settled, kept on its own ZDO.
        /// Counted once and stored, and a HIGHER count found later replaces it.</summary>
        private int Recruited(bool forceRefresh)
        {
            // Returns 0 with no valid view, so RecruitCost then prices the first recruit.
            ZDO zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null)
            {
                return 0;
            }
            // -1 marks "never stored", since 0 is a real count for a new stone.
            int stored = zdo.GetInt("inn_recruitment_count", -1);
            if (stored < 0)
            {
                int counted = DormantSettlerRegistry.CountForFrithstone(this, forceRefresh);
                StoreRecruited(counted);
                return counted;
            }
            if (!forceRefresh)
            {
                return stored;
            }
            int here = DormantSettlerRegistry.CountForFrithstone(this, true);
            // The stored count only grows. Stored 4 with 6 counted stores and returns 6; stored 4
            // with 3 counted (settlers gone) still returns 4, so losing settlers does not lower
            // the price.
            if (here <= stored)
            {
                return stored;
            }
            StoreRecruited(here);
            return here;
        }

        private void StoreRecruited(int count)
        {
            // Writing requires taking ownership. If that fails, nothing is stored, and the next
            // call with nothing stored counts again. Negative counts are clamped to 0.
            if (_nview == null || !_nview.IsValid() || !Ownership.Take(_nview))
            {
                return;
            }
            _nview.GetZDO().Set("inn_recruitment_count", Mathf.Max(0, count));
        }


        /// <summary>A client asks a stone for a new settlement name; the stone's
        /// owner checks the request before applying it.</summary>
        internal void RequestSettlementName(long requesterId, string name)
        {
            if (_nview != null && _nview.IsValid())
            {
                // Sent without checks; the owner's handler decides whether to apply it.
                _nview.InvokeRPC("inn_SetSettlementName", requesterId, name);
            }
        }

        private void RPC_SetSettlementName(long sender, long requesterId, string name)
        {
            // The action label chooses which clan permission can stand in for full management.
            if (MayApply(sender, requesterId, "settlement name change"))
            {
                Innangard.Trade.SettlementName.ApplySet(_nview.GetZDO(), name);
            }
        }

        /// <summary>
        /// Asks a stone to change whether it shows a map pin. Like the name,
        /// this follows the same ownership-and-permission path.
        /// </summary>
        internal void RequestSettlementPin(long requesterId, bool shown)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC("inn_SetSettlementPin", requesterId, shown ? 1 : 0);
            }
        }

        // Only the founder gives and takes titles, and never their own; a
        // steward's title goes only to a member of the clan.
        private void RPC_SetSettlementTitle(long sender, long requesterId, long subjectId,
                                            int title, string name)
        {
            // Passing MayApply is not enough: the check below narrows titles to the founder alone,
            // even for a clan steward who may change the name.
            if (!MayApply(sender, requesterId, "settlement title change"))
            {
                return;
            }
            if (requesterId != OwnerId)
            {
                Diagnostics.Log("Innangard[roster]: " + requesterId +
                    " may manage this settlement but is not its founder; " +
                    "only the founder gives and takes titles");
                return;
            }
            // Subject 0 and the founder are silently ignored; no log is written for them.
            if (subjectId == 0L || subjectId == OwnerId)
            {
                return;
            }
            // Only values 0 to 3 pass: 5 & ~3 is 4, which is not zero, so 5 is refused, and
            // negative values are refused outright.
            if (title < 0 || (title & ~3) != 0)
            {
                return;
            }
            SettlementRoster.Title role = (SettlementRoster.Title)title;
            // Any title containing the Steward flag needs the subject to be a member of this
            // stone's clan; with no clan data, no steward can be named.
            if ((role & SettlementRoster.Title.Steward) != 0 &&
                !ClanRoster.IsMember(ClanDataZdo, subjectId))
            {
                return;
            }

            SettlementRoster.Apply(_nview.GetZDO(), subjectId, role, name);
        }

        /// <summary>Asks a stone to change a title in its settlement roster.</summary>
        internal void RequestTitle(long requesterId, long subjectId,
                                   SettlementRoster.Title title, string name)
        {
            if (_nview != null && _nview.IsValid())
            {
                // A null name is sent as an empty string, so the RPC always carries a string
                // argument.
                _nview.InvokeRPC("inn_SetSettlementTitle", requesterId, subjectId,
                                 (int)title, name ?? string.Empty);
            }
        }

        internal ClanRoster.Rank ClanRankOf(long playerId)
        {
            return ClanRoster.RankOf(ClanDataZdo, playerId);
        }

        internal ZDO ClanDataZdo
        {
            get
            {
                // The clan this stone is linked to wins; when there is none, the stone's own clan
                // id is used, so a clan's root stone resolves to itself.
                ZDO own = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                string clanId = ClanRoster.SettlementClanIdOf(own);
                if (clanId.Length == 0)
                {
                    clanId = ClanRoster.IdOf(own);
                }
                FrithstoneRegistry.Record root = FrithstoneRegistry.ClanRoot(clanId);
                ZDO zdo = root != null && ZDOMan.instance != null
                    ? ZDOMan.instance.GetZDO(root.Id) : null;
                // The root's ZDO must be loaded, valid, and still carry the same clan id;
                // otherwise the result is null and every caller treats the stone as having no
                // clan.
                return zdo != null && zdo.IsValid() && ClanRoster.IdOf(zdo) == clanId
                    ? zdo : null;
            }
        }

        internal bool ClanRaidActive
        {
            get { return _nview != null && _nview.IsValid() && ClanNetwork.IsClanRaidActiveAtSettlement(_nview.GetZDO()); }
        }
        internal bool IsClanRaidAttacker(Player player)
        {
            return _nview != null && _nview.IsValid() && ClanNetwork.IsRaidParticipantThreatAtSettlement(_nview.GetZDO(), player);
        }
        internal ZDOID ClanRootId
        {
            get
            {
                ZDO clan = ClanDataZdo;
                // Resolved again from the clan ZDO's own id, so a stale link yields ZDOID.None,
                // and the clan requests below do nothing.
                FrithstoneRegistry.Record root = clan != null ? FrithstoneRegistry.ClanRoot(ClanRoster.IdOf(clan)) : null;
                return root == null ? ZDOID.None : root.Id;
            }
        }

        internal bool CanManageClan(long playerId)
        {
            // A founder can always manage; anyone else needs a rank whose permissions include
            // InviteMembers. Player 0 and a missing clan always give false.
            ZDO clan = ClanDataZdo;
            if (playerId == 0L || !ClanRoster.Exists(clan))
            {
                return false;
            }
            if (playerId == ClanRoster.FounderOf(clan))
            {
                return true;
            }
            ClanRoster.Rank rank = ClanRoster.RankOf(clan, playerId);
            return (ClanRoster.PermissionsFor(rank) &
                    ClanRoster.Permission.InviteMembers) != 0;
        }

        internal bool IsClanMember(long playerId)
        {
            return ClanRoster.IsMember(ClanDataZdo, playerId);
        }

        internal void RequestCreateClan(long requesterId, string name)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC("inn_CreateClan", requesterId, name ?? string.Empty);
            }
        }

        internal void RequestClanMember(long requesterId, long subjectId,
                                        ClanRoster.Rank rank, string name)
        {
            // Clan requests are addressed to the clan's root stone, not to this one, so they work
            // from any linked settlement; without a resolvable root they are dropped here.
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestSetMember(root, requesterId, subjectId, rank, name);
            }
        }

        internal void RequestClanInvite(long requesterId, long subjectId, string name)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestInvite(root, requesterId, subjectId, name);
            }
        }

        internal void RequestClanInvitationAnswer(long requesterId, bool accept, string name)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestInvitationAnswer(root, requesterId, accept, name);
            }
        }

        internal void RequestClanMembershipApplication(long requesterId, bool requested, string name)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestMembershipApplication(root, requesterId, name, requested);
            }
        }

        internal void RequestClanMembershipApplicationDecision(long requesterId, long subjectId,
                                                               bool approve)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestMembershipApplicationDecision(root, requesterId, subjectId,
                                                                 approve);
            }
        }

        internal void RequestLeaveClan(long requesterId)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestLeave(root, requesterId);
            }
        }

        internal void RequestNominateClanSuccessor(long requesterId, long successorId)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestNominateSuccessor(root, requesterId, successorId);
            }
        }

        internal void RequestAcceptClanSuccession(long requesterId)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestAcceptSuccession(root, requesterId);
            }
        }

        internal void RequestClanAlliance(long requesterId, string targetClanId)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestAllianceOffer(root, requesterId, targetClanId);
            }
        }


        internal void RequestClanWar(long requesterId, string targetClanId)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestWarOffer(root, requesterId, targetClanId);
            }
        }

        internal void RequestClanWarResponse(long requesterId, ZDOID sourceRootId,
                                             string otherClanId, bool accept)
        {
            // These take the root from the caller, because the war or alliance record may belong
            // to another clan's root.
            if (sourceRootId != ZDOID.None)
            {
                ClanNetwork.RequestWarResponse(sourceRootId, requesterId, otherClanId, accept);
            }
        }

        internal void RequestEndClanWar(long requesterId, ZDOID sourceRootId, string otherClanId)
        {
            if (sourceRootId != ZDOID.None)
            {
                ClanNetwork.RequestEndWar(sourceRootId, requesterId, otherClanId);
            }
        }


        internal void RequestStartClanRaid(long requesterId, string otherClanId, string settlementCode)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestStartRaid(root, requesterId, otherClanId, settlementCode);
            }
        }

        internal void RequestEndClanRaid(long requesterId, ZDOID raidRootId, string otherClanId)
        {
            if (raidRootId != ZDOID.None)
            {
                ClanNetwork.RequestEndRaid(raidRootId, requesterId, otherClanId);
            }
        }

        internal void RequestClanWarParticipation(long requesterId, bool enabled)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestWarParticipation(root, requesterId, enabled);
            }
        }

        internal void RequestClanAllianceResponse(long requesterId, ZDOID sourceRootId,
                                                  string targetClanId, bool accept)
        {
            if (sourceRootId != ZDOID.None)
            {
                ClanNetwork.RequestAllianceResponse(sourceRootId, requesterId, targetClanId, accept);
            }
        }

        internal void RequestEndClanAlliance(long requesterId, ZDOID sourceRootId, string otherClanId)
        {
            if (sourceRootId != ZDOID.None)
            {
                ClanNetwork.RequestEndAlliance(sourceRootId, requesterId, otherClanId);
            }
        }

        internal void RequestClanTradeSharing(long requesterId, ZDOID rootId,
                                              string otherClanId, bool enabled)
        {
            if (rootId != ZDOID.None)
            {
                ClanNetwork.RequestTradeSharing(rootId, requesterId, otherClanId, enabled);
            }
        }

        internal void RequestClanDefenseCall(long requesterId, ZDOID settlementId, int action)
        {
            // Uses this stone's clan root; the overload below lets the caller name another root.
            RequestClanDefenseCall(requesterId, ClanRootId, settlementId, action);
        }

        internal void RequestClanDefenseCall(long requesterId, ZDOID root,
                                             ZDOID settlementId, int action)
        {
            // Both ids must be real, or no call is made.
            if (root != ZDOID.None && settlementId != ZDOID.None)
            {
                ClanNetwork.RequestDefenseCall(root, settlementId, requesterId, action);
            }
        }

        internal void RequestJoinClan(long requesterId, string clanId)
        {
            if (_nview != null && _nview.IsValid())
            {
                // Sent to this stone's owner, not to the clan root; the handler checks that the
                // requester founded this settlement.
                _nview.InvokeRPC("inn_ClanJoinRequest", requesterId, clanId ?? string.Empty);
            }
        }

        internal void RequestCancelClanJoin(long requesterId)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC("inn_CancelClanJoinRequest", requesterId);
            }
        }

        internal void RequestUnlinkClan(long requesterId)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC("inn_ClanUnlink", requesterId);
            }
        }

        internal void RequestApproveClanJoin(long requesterId, string settlementCode, string clanId)
        {
            ZDOID root = ClanRootId;
            if (root != ZDOID.None)
            {
                ClanNetwork.RequestApproveJoin(root, requesterId, settlementCode, clanId);
            }
        }

        private void RPC_ClanJoinRequest(long sender, long requesterId, string clanId)
        {
            // Only the settlement's founder may ask, and only on the machine that owns the stone.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                requesterId != OwnerId ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "settlement clan join request"))
            {
                return;
            }
            FrithstoneRegistry.Record root = FrithstoneRegistry.ClanRoot(clanId);
            ZDO clan = root != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(root.Id) : null;
            ZDO settlement = _nview.GetZDO();
            // The target clan must be loaded with a matching id. This settlement must not be a
            // clan root and must not already be linked, so a stone belongs to at most one clan.
            if (clan == null || !clan.IsValid() || ClanRoster.IdOf(clan) != clanId ||
                !ClanRoster.Exists(clan) || ClanRoster.Exists(settlement) ||
                ClanRoster.SettlementClanIdOf(settlement).Length > 0)
            {
                return;
            }
            // A settlement code is ensured before linking, because the approval below and
            // ClanNetwork identify the settlement by that code.
            if (Innangard.Trade.SettlementCode.Of(settlement).Length == 0)
            {
                Innangard.Trade.SettlementCode.Ensure(settlement);
            }
            // When the requester founded the clan too, the request is filed and then approved at
            // once through the clan root, with no second step.
            if (requesterId == ClanRoster.FounderOf(clan))
            {
                if (ClanRoster.ApplyJoinRequest(settlement, requesterId, clanId))
                {
                    FrithstoneRegistry.Invalidate();
                    ClanNetwork.RequestApproveJoin(root.Id, requesterId,
                        Innangard.Trade.SettlementCode.Of(settlement), clanId);
                }
                return;
            }
            // Otherwise the request is only filed, and someone at the clan root has to approve it.
            if (ClanRoster.ApplyJoinRequest(settlement, requesterId, clanId))
            {
                FrithstoneRegistry.Invalidate();
            }
        }

        private void RPC_CancelClanJoinRequest(long sender, long requesterId)
        {
            // Cancelling and unlinking have the same gate: owner machine, settlement founder,
            // authenticated sender. The registry is invalidated only when something was actually
            // cleared.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner() &&
                requesterId == OwnerId &&
                NetworkRequest.AuthenticatePlayer(sender, requesterId, "cancel settlement clan join request") &&
                ClanRoster.ClearJoinRequest(_nview.GetZDO(), requesterId))
            {
                FrithstoneRegistry.Invalidate();
            }
        }

        private void RPC_ClanUnlink(long sender, long requesterId)
        {
            if (_nview != null && _nview.IsValid() && _nview.IsOwner() &&
                requesterId == OwnerId &&
                NetworkRequest.AuthenticatePlayer(sender, requesterId, "settlement clan unlink") &&
                ClanRoster.ClearClanLink(_nview.GetZDO()))
            {
                FrithstoneRegistry.Invalidate();
            }
        }

        private void RPC_CreateClan(long sender, long requesterId, string name)
        {
            // Only the stone's founder may found a clan here.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                requesterId != OwnerId ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan founding"))
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // A stone already linked to a clan, or a founder who belongs to any clan, cannot found
            // another; each player is in at most one.
            if (!String.IsNullOrEmpty(ClanRoster.SettlementClanIdOf(zdo)) ||
                ClanRoster.IsMemberOfAnyClan(requesterId))
            {
                return;
            }
            if (ClanRoster.Create(zdo, requesterId, name))
            {
                FrithstoneRegistry.Invalidate();
            }
        }

        private void RPC_SetClanMember(long sender, long requesterId, long subjectId,
                                       int requestedRank, string name)
        {
            // Works only on the clan's root stone, because ClanDataZdo must resolve to this very
            // ZDO. The founder can never be changed, and the rank must be a defined enum value.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                !ClanRoster.Exists(_nview.GetZDO()) || ClanDataZdo != _nview.GetZDO() ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan membership change") ||
                subjectId == 0L || subjectId == ClanRoster.FounderOf(_nview.GetZDO()) ||
                !Enum.IsDefined(typeof(ClanRoster.Rank), requestedRank))
            {
                return;
            }
            ClanRoster.Rank rank = (ClanRoster.Rank)requestedRank;
            long founder = ClanRoster.FounderOf(_nview.GetZDO());
            // The founder always acts as Jarl, whatever the roster holds.
            ClanRoster.Rank actorRank = requesterId == founder
                ? ClanRoster.Rank.Jarl
                : ClanRankOf(requesterId);
            ClanRoster.Rank subjectRank = ClanRankOf(subjectId);
            bool actorIsFounder = requesterId == founder;
            ClanRoster.Permission actorPermissions = ClanRoster.PermissionsFor(actorRank);
            bool mayAssignSelectedRank = actorIsFounder ||
                                         (actorPermissions & ClanRoster.Permission.AssignRoles) != 0;
            // Rank None has two meanings: for a non-member, it withdraws a pending invitation
            // (never one's own, and only with InviteMembers); for a member, it removes them.
            if (rank == ClanRoster.Rank.None)
            {
                if (subjectRank == ClanRoster.Rank.None)
                {
                    if (requesterId != subjectId &&
                        (actorPermissions & ClanRoster.Permission.InviteMembers) != 0 &&
                        ClanRoster.IsInvited(_nview.GetZDO(), subjectId))
                    {
                        if (ClanRoster.DeclineInvitation(_nview.GetZDO(), subjectId))
                        {
                            ClanRoster.AppendEvent(_nview.GetZDO(), requesterId, subjectId,
                                "invite-cancelled", name);
                        }
                        return;
                    }
                    return;
                }
                // Removal needs RemoveMembers and a rank the actor may manage, and never targets
                // the actor; leaving goes through RPC_LeaveClan.
                if ((actorPermissions & ClanRoster.Permission.RemoveMembers) == 0 ||
                    requesterId == subjectId ||
                    !ClanRoster.MayManageRank(actorRank, subjectRank))
                {
                    return;
                }
            }
            else if (subjectRank == ClanRoster.Rank.None)
            {
                return;
            }
            else
            {
                // Nobody is made Jarl this way. The actor needs AssignRoles (or to be founder) and
                // must be allowed to manage both the subject's current rank and the new one.
                if (rank == ClanRoster.Rank.Jarl ||
                    !mayAssignSelectedRank ||
                    !ClanRoster.MayManageRank(actorRank, subjectRank) ||
                    !ClanRoster.MayAssignRank(actorRank, rank))
                {
                    return;
                }
            }
            // The event is written only when SetMember reports a change, so a request that changes
            // nothing leaves no history entry.
            if (ClanRoster.SetMember(_nview.GetZDO(), subjectId, rank, name))
            {
                ClanRoster.AppendEvent(_nview.GetZDO(), requesterId, subjectId,
                    rank == ClanRoster.Rank.None ? "member-removed" : "rank-assigned", name);
            }
        }

        private void RPC_InviteClanMember(long sender, long requesterId, long subjectId,
                                          string name)
        {
            // Self-invites, player 0 and players not found online are refused before any clan data
            // is read.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan invitation") ||
                subjectId == 0L || subjectId == requesterId || !IsOnlinePlayer(subjectId))
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // The requester must be a member of the clan kept on this very ZDO and hold
            // InviteMembers; the event is logged only if Invite succeeds.
            if (ClanRoster.Exists(zdo) && ClanRoster.IsMember(zdo, requesterId) &&
                (ClanRoster.PermissionsFor(ClanRoster.RankOf(zdo, requesterId)) &
                 ClanRoster.Permission.InviteMembers) != 0 &&
                ClanRoster.Invite(zdo, requesterId, subjectId, name))
            {
                ClanRoster.AppendEvent(zdo, requesterId, subjectId, "member-invited", name);
            }
        }

        private static bool IsOnlinePlayer(long playerId)
        {
            // Looks through the server's player list, so only connected players count.
            if (playerId == 0L || ZNet.instance == null || ZDOMan.instance == null) { return false; }
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                // The local player is matched by character ZDOID and player id without a ZDO
                // lookup.
                if (Player.m_localPlayer != null &&
                    Player.m_localPlayer.GetZDOID() == info.m_characterID &&
                    Player.m_localPlayer.GetPlayerID() == playerId)
                {
                    return true;
                }

                // Others are matched through their character ZDO's player id, so a player whose
                // character ZDO is not loaded on this machine is not found.
                ZDO character = ZDOMan.instance.GetZDO(info.m_characterID);
                if (character != null &&
                    character.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                {
                    return true;
                }
            }
            return false;
        }

        private void RPC_AnswerClanInvitation(long sender, long requesterId,
                                              int answer, string name)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan invitation response"))
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // Requests from players with no pending invitation are ignored.
            if (!ClanRoster.IsInvited(zdo, requesterId))
            {
                return;
            }
            // An answer of 0 declines, and an event is written only if the invitation was actually
            // removed.
            if (answer == 0 && ClanRoster.DeclineInvitation(zdo, requesterId))
            {
                ClanRoster.AppendEvent(zdo, requesterId, requesterId, "invitation-declined",
                    string.Empty);
            }
        }

        private void RPC_LeaveClan(long sender, long requesterId)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "leave clan"))
            {
                return;
            }
            ZDO zdo = _nview.GetZDO();
            // The founder cannot leave, and a non-member has nothing to leave.
            if (requesterId == ClanRoster.FounderOf(zdo) ||
                !ClanRoster.IsMember(zdo, requesterId))
            {
                return;
            }
            if (ClanRoster.SetMember(zdo, requesterId, ClanRoster.Rank.None, string.Empty))
            {
                ClanRoster.AppendEvent(zdo, requesterId, requesterId, "member-left",
                    string.Empty);
            }
        }
        private void RPC_SetSettlementPin(long sender, long requesterId, int shown)
        {
            if (MayApply(sender, requesterId, "settlement map pin change"))
            {
                // Any non-zero value shows the pin, and 0 hides it.
                Innangard.Trade.SettlementName.ApplyPin(_nview.GetZDO(), shown != 0);
            }
        }

        internal void RequestAreaSet(long requesterId, string payload)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC("inn_AreaSet", requesterId, payload);
            }
        }

        private void RPC_AreaSet(long sender, long requesterId, string payload)
        {
            if (MayApply(sender, requesterId, "settlement work area change"))
            {
                // The payload goes to SettlementAreas unread; this handler only decides whether it
                // is applied.
                SettlementAreas.ApplySet(_nview.GetZDO(), payload);
            }
        }

        internal void RequestLedgerSet(long requesterId, string sharedName, int target)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC("inn_LedgerSet", requesterId, sharedName, target);
            }
        }

        internal void RequestKnownRecipes(long requesterId, string payload)
        {
            if (_nview != null && _nview.IsValid())
            {
                _nview.InvokeRPC("inn_KnownRecipes", requesterId, payload);
            }
        }

        private void RPC_KnownRecipes(long sender, long requesterId, string payload)
        {
            // Recipe knowledge has no clan permission behind it: only the stone's founder,
            // authenticated, can set it.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner() && requesterId == OwnerId &&
                NetworkRequest.AuthenticatePlayer(sender, requesterId, "settlement recipe knowledge"))
            {
                SettlementRecipes.Apply(_nview.GetZDO(), payload);
            }
        }

        private void RPC_LedgerSet(long sender, long requesterId, string sharedName, int target)
        {
            if (MayApply(sender, requesterId, "settlement stock target change"))
            {
                // The stock target goes to the ledger only after the ManageTrade check in
                // CanManageRequest.
                SettlementLedger.ApplySet(_nview.GetZDO(), sharedName, target);
            }
        }

        private void RPC_ToggleAlert(long sender, long requesterId)
        {
            if (MayApply(sender, requesterId, "settlement alert change"))
            {
                // Toggle flips the alarm, so two accepted requests in a row return it to where it
                // was.
                Alarm.Toggle();
            }
        }

        private void RPC_SetPatrolRoute(long sender, long requesterId,
                                        int configured, string encodedRoute)
        {
            if (MayApply(sender, requesterId, "settlement patrol route change"))
            {
                // Clan stewards reach these through ManageSettlements; the encoded route and doors
                // are read by Rounds and Gateways.
                Rounds.Apply(configured, encodedRoute);
            }
        }

        private void RPC_SetGatewayDoors(long sender, long requesterId,
                                         int configured, string encodedDoors)
        {
            if (MayApply(sender, requesterId, "settlement gateway change"))
            {
                Gateways.Apply(configured, encodedDoors);
            }
        }

        private void RPC_SetIntakeStorage(long sender, long requesterId, ZDOID containerId)
        {
            // Assigning a chest without roles gives it every intake role.
            SetIntake(sender, requesterId, containerId, IntakeRoles.All,
                      "settlement intake assignment");
        }

        private void RPC_SetIntakeStorageRoles(long sender, long requesterId,
                                               ZDOID containerId, int requestedRoles)
        {
            // Masking with 2047 clears every bit above the eleventh before the cast, so unknown
            // high bits never reach Intake.
            SetIntake(sender, requesterId, containerId, (IntakeRoles)(requestedRoles & 2047),
                      "settlement intake role change");
        }

        private void SetIntake(long sender, long requesterId, ZDOID containerId,
                               IntakeRoles roles,
                               string action)
        {
            // Unlike MayApply, this takes ownership of the stone rather than requiring it, so any
            // machine receiving the request can apply it once the permission check passes.
            if (_nview == null || !_nview.IsValid() ||
                !CanManageRequest(sender, requesterId, action) ||
                ZNetScene.instance == null ||
                !Ownership.Take(_nview))
            {
                return;
            }

            GameObject pieceObject = ZNetScene.instance.FindInstance(containerId);
            // The container may sit on the found object or on any child, including inactive ones.
            Container requested = pieceObject != null
                ? pieceObject.GetComponent<Container>() ??
                  pieceObject.GetComponentInChildren<Container>(true)
                : null;
            // The chest must be a stationary player chest that the requester can open, and the
            // intake it falls under by range must be this stone's own, so a chest cannot be
            // claimed for a farther stone.
            if (ChestSortRules.IsStationaryPlayerChest(requested) &&
                requested.CheckAccess(requesterId) &&
                SettlementIntake.WithinRange(requested, requesterId) == Intake)
            {
                Intake.Apply(requested, roles);
            }
        }


        /// <summary>A settler's alarm call: the stone's owner holds the alarm.</summary>
        private void RPC_SignalDefenseThreat(long sender)
        {
            // No sender check here; any call that reaches the owner holds the alarm.
            if (!IsNetworkOwner)
            {
                return;
            }
            Alarm.Hold();
        }

        /// <summary>
        /// A settler's report of harm, noted by the stone's owner only. A report
        /// that arrives on a later day than it was made - the normal case, since
        /// reporting a death means a settler reconnecting - is taken as today's.
        /// </summary>
        private void RPC_ReportHarm(long sender, int day, int severity)
        {
            if (!IsNetworkOwner)
            {
                return;
            }
            // Example: harm reported on day 12 that arrives on day 14 is noted as day 14, with the
            // mismatch logged.
            int today = SettlerController.CurrentRoutineDay();
            if (day != today)
            {
                Diagnostics.Log("Innangard[morale]: a report of harm on day " + day +
                                " arrived on day " + today + "; taken as today");
                day = today; // taken as fresh rather than forgiven: this settlement has suffered
            }
            Alarm.NoteHarm(day, severity);
        }
        /// <summary>The stone a home belongs to: the owner's nearest within
        /// <see cref="SameFrithstone"/>.</summary>
        internal static Frithstone FindFor(Vector3 home, long ownerId)
        {
            // 6 m: only a stone of a compatible owner this close claims the home outright.
            return Nearest(home, ownerId, SameFrithstone);
        }

        /// <summary>The stone closest to <paramref name="point"/>, whether or not
        /// it is close enough to anyone's home to count.</summary>
        internal static Frithstone NearestTo(Vector3 point, long ownerId)
        {
            // No distance limit, so any loaded stone of a compatible owner can be returned; null
            // only when there is none.
            return Nearest(point, ownerId, float.MaxValue);
        }

        internal static Frithstone AdoptionCandidateFor(Vector3 home, long ownerId)
        {
            // Defaults to 24 m when the config entry is not bound; a configured radius of 0 or
            // less turns adoption off.
            float radius = InnConfig.RehomeRadius != null ? InnConfig.RehomeRadius.Value : 24f;
            return radius <= 0f ? null : Nearest(home, ownerId, radius);
        }

        /// <summary>Adopt only when the stone is closest to a home within the
        /// configured settlement radius. A residence between two stones cannot
        /// switch allegiance merely because its owner ID matches.</summary>
        internal bool HomesResident(Vector3 home, long residentOwner)
        {
            // A worker and a stone with different owners never match; an
            // unowned worker or stone matches any.
            if (residentOwner != 0L && OwnerId != 0L && residentOwner != OwnerId)
            {
                return false;
            }
            // Within 6 m this stone takes the home even if another compatible stone is closer.
            if (Vector3.Distance(home, transform.position) <= SameFrithstone)
            {
                return true;
            }
            // Otherwise the home is adopted only if no stone claims it at 6 m and this stone is
            // the nearest within the rehome radius, so two stones never both adopt the same home.
            return FindFor(home, residentOwner) == null && AdoptionCandidateFor(home, residentOwner) == this;
        }

        private static Frithstone Nearest(Vector3 point, long ownerId, float maxDistance)
        {
            Frithstone nearest = null;
            float nearestDistance = float.MaxValue;
            for (int i = 0; i < Instances.Count; i++)
            {
                Frithstone stone = Instances[i];
                // Stones without a valid view are skipped, so a stone being torn down is never
                // chosen.
                if (stone == null || stone._nview == null || !stone._nview.IsValid())
                {
                    continue;
                }
                long stoneOwner = stone.OwnerId;
                // Same owner rule as HomesResident: a 0 on either side matches any owner.
                if (ownerId != 0L && stoneOwner != 0L && stoneOwner != ownerId)
                {
                    continue;
                }
                float distance = Vector3.Distance(stone.transform.position, point);
                // Strict less-than keeps the earlier entry in Instances when two stones are the
                // same distance away.
                if (distance <= maxDistance && distance < nearestDistance)
                {
                    nearest = stone;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        private static void Message(Player player, string key, object arg)
        {
            // The localised text is a format string, and the argument fills its first placeholder,
            // such as the cost or the newcomer's name.
            player.Message(MessageHud.MessageType.Center,
                String.Format(Localization.instance.Localize(key), arg));
        }
    }
}
