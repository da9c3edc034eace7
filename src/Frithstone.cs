/*
 * Drives one settlement stone in Valheim: it registers the settlement's network RPCs on the
 * stone's ZNetView, runs the settlement's subsystems once a second, answers hover and use, and
 * decides which points and settlers belong to the place. UI code on any client calls the Request
 * methods. These either invoke an RPC on this stone's view or, for clan business, hand the request
 * to ClanNetwork addressed to the clan root's id. The RPC handlers act only where this machine
 * owns the stone's ZDO, and only after authenticating the sender and checking settlement or clan
 * permission. State that all clients share lives on the stone's ZDO, such as the recruit count,
 * the dock flag, the pockets of incoming goods and the clan link flags; per-instance fields hold
 * throttle timers and last-seen states. The static Instances list, filled in Awake and emptied in
 * OnDestroy, backs the nearest-stone searches that decide where a resident lives.
 */
using System.Collections.Generic;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Implements the game's Interactable and Hoverable interfaces, so a player looking at the
    /// stone sees GetHoverText and pressing use calls Interact.
    /// </summary>
    internal sealed class Frithstone : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// A home within 6 m of a stone belongs to that stone: FindFor searches this radius, and
        /// HomesResident accepts any home this close without further checks.
        /// </summary>
        internal const float SameFrithstone = 6f;

        /// <summary>
        /// A resident within this many metres of the Frithstone is at home whatever the stored
        /// home area says: the stone stands in the middle of the place they live, and the area
        /// is a work boundary, not a wall.
        /// </summary>
        private const float BareCircle = 18f;

        /// <summary>
        /// Update runs TickInner at most once per this many seconds. TakeInWhatACaravanLeft also
        /// uses it to bring the next stock note forward to the following tick.
        /// </summary>
        private const float BetweenTicks = 1f;

        /// <summary>
        /// Where a recruited settler steps out, ahead of the stone. A touch more than a metre,
        /// so that the character is not instantiated inside the stone itself.
        /// </summary>
        private const float ArrivesAhead = 2.2f;

        /// <summary>
        /// Vertical lift, in metres, added to the recruit's spawn point together with ArrivesAhead.
        /// </summary>
        private const float ArrivesAbove = 0.2f;

        /// <summary>
        /// The stone's network view. Almost every member checks that it is non-null and valid
        /// before reading the ZDO, and does nothing when it is not.
        /// </summary>
        private ZNetView _nview;
        // The piece holds the creator, who owns the settlement.
        private Piece _piece;
        /// <summary>
        /// Time.time at which Update next lets TickInner run.
        /// </summary>
        private float _nextTick;
        /// <summary>
        /// Set just before RoadMemory.Compact runs, so compaction happens at most once per loaded
        /// instance, and is not retried if the call throws.
        /// </summary>
        private bool _roadsCompacted;
        /// <summary>
        /// The four helpers below are built on first read by their properties and then kept for the
        /// life of this component.
        /// </summary>
        private SettlementIntake _intake;
        private SettlementAlarm _alarm;
        private SettlementGateways _gateways;
        private SettlementRounds _rounds;

        // The night-fire the prefab names: the settlement announcing itself. Found once and
        // thereafter only switched.
        internal string GlowName;
        /// <summary>
        /// The child object whose name equals GlowName. It stays null until
        /// ShowWhetherAnyoneLivesHere finds it.
        /// </summary>
        private GameObject _glow;
        /// <summary>
        /// Whether the glow was last switched on, so SetActive is called only when occupancy
        /// changes.
        /// </summary>
        private bool _lit;
        /// <summary>
        /// Every live Frithstone on this machine: added in Awake and removed in OnDestroy. Nearest
        /// walks only this list, so a stone that is not loaded here can never be found by FindFor,
        /// NearestTo or AdoptionCandidateFor.
        /// </summary>
        internal static readonly List<Frithstone> Instances = new List<Frithstone>();
        /// <summary>
        /// TellTheStory stays silent for a founder more than 20 m from the stone.
        /// </summary>
        private const float StoryReach = 20f;
        /// <summary>
        /// _frithWasBroken and _frithWasAttacked hold the last states SayWhetherTheFrithHolds saw;
        /// _frithWatched turns true after its first look.
        /// </summary>
        private bool _frithWasBroken;
        private bool _frithWatched;
        private const float FrithNewsReach = 2f;
        private bool _frithWasAttacked;
        /// <summary>
        /// Minimum number of seconds between two log lines about a caravan delivery that could not
        /// be taken in.
        /// </summary>
        private const float IncomingReportEvery = 60f;
        /// <summary>
        /// Reset to zero after any successful take-in, so the next stall is logged at once.
        /// </summary>
        private float _nextIncomingReport;
        /// <summary>
        /// The supply and needs notes run again only after this time, normally 10 s after the last
        /// run.
        /// </summary>
        private float _nextHeldNote;
        /// <summary>
        /// GetHoverText re-evaluates MayOpen at most once a second. Until this time it reuses
        /// _hoverMayOpen.
        /// </summary>
        private float _hoverAskedUntil;
        /// <summary>
        /// ZDO flag set when the owner unlinks the settlement from its clan. While it is true,
        /// JoinOwnersClan never relinks the settlement.
        /// </summary>
        private const string ZdoLeftOwnersClan = "inn_clan_left_on_purpose";
        /// <summary>
        /// JoinOwnersClan looks for the owner's clan at most once every 30 s.
        /// </summary>
        private float _nextOwnClanLook;

        internal ZNetView Net
        {
            get { return _nview; }
        }

        /// <summary>
        /// Returns ZDOID.None when the view is missing or invalid, so logs and comparisons have a
        /// value even then.
        /// </summary>
        internal ZDOID PersistentId
        {
            get { return _nview != null && _nview.IsValid() ? _nview.GetZDO().m_uid : ZDOID.None; }
        }

        /// <summary>
        /// True only on the machine that owns the stone's ZDO. Most writes to the ZDO in this class
        /// are gated on it.
        /// </summary>
        internal bool IsNetworkOwner
        {
            get { return _nview != null && _nview.IsValid() && _nview.IsOwner(); }
        }

        /// <summary>
        /// The piece's creator id, or 0 when the stone has no piece or no creator. ClaimFounder
        /// fills a 0. Nearest and HomesResident treat an owner of 0 as matching anyone.
        /// </summary>
        internal long OwnerId
        {
            get { return _piece != null ? _piece.GetCreator() : 0L; }
        }

        /// <summary>
        /// Built on first read and never null after that; the same holds for Alarm, Gateways and
        /// Rounds.
        /// </summary>
        internal SettlementIntake Intake
        {
            get { return _intake ?? (_intake = new SettlementIntake(this)); }
        }

        internal SettlementAlarm Alarm
        {
            get { return _alarm ?? (_alarm = new SettlementAlarm(this)); }
        }

        internal SettlementGateways Gateways
        {
            get { return _gateways ?? (_gateways = new SettlementGateways(this)); }
        }

        internal SettlementRounds Rounds
        {
            get { return _rounds ?? (_rounds = new SettlementRounds(this)); }
        }

        /// <summary>
        /// Price of the next recruit, from the recruit count and the tier stored on the ledger ZDO.
        /// Reading it may write the count through Recruited when none is stored yet.
        /// </summary>
        internal int RecruitCost
        {
            get { return InnConfig.RecruitmentCost(Recruited(), SettlementTier.Of(LedgerZdo)); }
        }

        internal bool HasLedgerView
        {
            get { return _nview != null && _nview.IsValid(); }
        }

        /// <summary>
        /// Null when the view is missing or invalid. HasLedgerView answers the same question
        /// without fetching the ZDO.
        /// </summary>
        internal ZDO LedgerZdo
        {
            get { return HasLedgerView ? _nview.GetZDO() : null; }
        }

        /// <summary>
        /// Registers every handler before any request can reach it, then tells the registry to
        /// rebuild and joins Instances. A stone whose view is invalid still joins Instances, but it
        /// registers no handlers and Nearest skips it.
        /// </summary>
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _piece = GetComponent<Piece>();
            if (_nview != null && _nview.IsValid())
            {
                _nview.Register<long>("inn_ToggleSettlementAlert", RPC_ToggleAlert);
                _nview.Register<long>("inn_HoldFeast", RPC_HoldFeast);
                _nview.Register("inn_SignalDefenseThreat", RPC_SignalDefenseThreat);
                _nview.Register<int, int>("inn_ReportHarm", RPC_ReportHarm);
                // The roster snapshot handler is a lambda that passes this stone, the sender and
                // the text to RosterSnapshot.Receive.
                _nview.Register<string>("inn_RosterSnapshot", delegate (long sender, string text)
                {
                    RosterSnapshot.Receive(this, sender, text);
                });
                _nview.Register<long, int, string>("inn_SetPatrolRoute", RPC_SetPatrolRoute);
                _nview.Register<long, ZDOID>("inn_SetIntakeStorage", RPC_SetIntakeStorage);
                _nview.Register<long, ZDOID, int>("inn_SetIntakeStorageRoles", RPC_SetIntakeStorageRoles);
                _nview.Register<long, int, string>("inn_SetGatewayDoors", RPC_SetGatewayDoors);
                _nview.Register<long, string, int>("inn_LedgerSet", RPC_LedgerSet);
                _nview.Register<long, string, int>("inn_ReserveSet", RPC_ReserveSet);
                _nview.Register<long, string, int>("inn_ImportSet", RPC_ImportSet);
                _nview.Register<long, string, ZPackage>("inn_DealPropose", RPC_DealPropose);
                _nview.Register<long, string, ZPackage>("inn_DealAccept", RPC_DealAccept);
                _nview.Register<long, string>("inn_KnownRecipes", RPC_KnownRecipes);
                _nview.Register<long, string>("inn_AreaSet", RPC_AreaSet);
                _nview.Register<long, string>("inn_SetSettlementName", RPC_SetSettlementName);
                _nview.Register<long, int>("inn_SetSettlementPin", RPC_SetSettlementPin);
                _nview.Register<long, int>("inn_SetChestPlan", RPC_SetChestPlan);
                _nview.Register<long, long, int, string>(
                    "inn_SetSettlementTitle", RPC_SetSettlementTitle);
                _nview.Register<long, string>("inn_CreateClan", RPC_CreateClan);
                _nview.Register<long, string>("inn_RenameClan", RPC_RenameClan);
                _nview.Register<long, long, int, string>(
                    "inn_SetClanMember", RPC_SetClanMember);
                _nview.Register<long, long, string>("inn_InviteClanMember", RPC_InviteClanMember);
                _nview.Register<long, int, string>("inn_AnswerClanInvitation", RPC_AnswerClanInvitation);
                _nview.Register<long>("inn_LeaveClan", RPC_LeaveClan);
                _nview.Register<long, string>("inn_ClanJoinRequest", RPC_ClanJoinRequest);
                _nview.Register<long>("inn_CancelClanJoinRequest", RPC_CancelClanJoinRequest);
                _nview.Register<long>("inn_ClanUnlink", RPC_ClanUnlink);
                _nview.Register<long>("inn_ClaimFounder", RPC_ClaimFounder);
                // SettlementTidings registers its own handlers on the same view.
                SettlementTidings.Register(this, _nview);
            }
            FrithstoneRegistry.Invalidate();
            // The Contains check keeps a stone from being listed twice.
            if (!Instances.Contains(this)) Instances.Add(this);
        }

        /// <summary>
        /// Drops the stone from Instances first, so no nearest-stone search finds it again. Then,
        /// if the ZDO is still valid, lets SettlementCode remember it as vacated, and makes the
        /// registry rebuild.
        /// </summary>
        private void OnDestroy()
        {
            Instances.Remove(this);
            if (_nview != null && _nview.IsValid())
                Innangard.Trade.SettlementCode.RememberVacated(_nview.GetZDO());
            FrithstoneRegistry.Invalidate();
        }

        /// <summary>
        /// Throttles work to one TickInner per BetweenTicks. At 60 frames per second that is one
        /// tick in every sixty frames, and each tick is timed under its own perf scope.
        /// </summary>
        private void Update()
        {
            if (Time.time < _nextTick) return;
            _nextTick = Time.time + BetweenTicks;
            using (Perf.Scope __perf = Perf.Measure("frithstone.tick")) TickInner();
        }

        /// <summary>
        /// Runs the settlement's per-second work in a fixed order. It runs on every client that has
        /// the stone loaded; each step that writes checks for itself whether this machine owns the
        /// ZDO.
        /// </summary>
        private void TickInner()
        {
            // On the owner, a clan record that exists but has no id is given one. The registry is
            // rebuilt only when EnsureId reports a change.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner())
            {
                var ownerZdo = _nview.GetZDO();
                if (ClanRoster.Exists(ownerZdo)
                    && string.IsNullOrEmpty(ClanRoster.IdOf(ownerZdo))
                    && ClanRoster.EnsureId(ownerZdo))
                    FrithstoneRegistry.Invalidate();
                // The owner of a stone that holds a clan record publishes that clan's network
                // snapshot each tick.
                if (ClanRoster.Exists(ownerZdo))
                    ClanNetwork.TickSnapshot(ownerZdo);
            }
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/dock+caravan"))
            {
                // Both steps return at once unless this machine owns the ZDO and trade is enabled.
                NoteWhetherItHasADock();
                TakeInWhatACaravanLeft();
            }
            // The place's running stock: kept fresh the way the dock flag is, by the Frithstone
            // that owns it.
            if (Innangard.Trade.TradeFeature.Enabled && IsNetworkOwner && Time.time >= _nextHeldNote)
            {
                // Runs every 10 s. TakeInWhatACaravanLeft pulls this forward to the next tick
                // after a delivery, so new stock is noted soon.
                _nextHeldNote = Time.time + 10f;
                using (Perf.Scope _p = Perf.Measure("frithstone.tick/supply+needs"))
                {
                    Innangard.Trade.SupplyOrders.NoteHeld(this);
                    Innangard.Trade.NetNeeds.Note(this);
                }
            }
            SettlementNews.Register();
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/tier"))
                SettlementTier.Tick(this);
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/tidings"))
                SettlementTidings.Tick(this);
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/utangard"))
                Utangard.Tick(this);
            // Throttled inside to once every 30 s, and only on the owner.
            JoinOwnersClan();
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/roster"))
                RosterSnapshot.Tick(this);
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/dormant"))
            {
                // Dormant settlers whose time has run out are woken first. Then followers whose
                // leader disconnected and residents who strayed are recalled.
                DormantSettlerRegistry.WakeExpired(this);
                DormantSettlerRegistry.RecallDisconnectedFollowers(this);
                DormantSettlerRegistry.RecallStrayedResidents(this);
            }
            // Ordered after the wake above, and only where trade is on.
            if (Innangard.Trade.TradeFeature.Enabled)
                DormantSettlerRegistry.RecallStrandedWorkParty(this);
            // The migration of farmer targets runs only on the owner and only while the ledger is
            // enabled.
            if (SettlementLedger.Enabled && IsNetworkOwner)
                SettlementLedger.MigrateFarmerTargets(this, _nview.GetZDO());
            // Road memory is compacted once per loaded instance, and only on the owner.
            if (IsNetworkOwner && !_roadsCompacted)
            {
                _roadsCompacted = true;
                Innangard.Trade.RoadMemory.Compact(_nview.GetZDO());
            }
            // The settlement name is made sure of only on the owner and only while naming is
            // enabled.
            if (IsNetworkOwner && Innangard.Trade.TradeFeature.Naming)
                Innangard.Trade.SettlementName.Ensure(_nview.GetZDO());
            // The wall is repaired only in quiet times: not while the alarm is up and not while
            // the place is under attack.
            if (IsNetworkOwner && !Alarm.Alert && !Alarm.UnderAttack)
                using (Perf.Scope _p = Perf.Measure("frithstone.tick/frith"))
                    Alarm.RepairFrith();
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/recipes"))
                SettlementRecipes.Share(this);
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/feast"))
                SettlementFeast.Tick(this);
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/chestplan"))
                ChestPlan.Tick(this);
            using (Perf.Scope _p = Perf.Measure("frithstone.tick/say"))
            {
                // These three touch only the local player's screen and the glow, so they run on
                // every client, owner or not.
                SayWhetherTheFrithHolds();
                TellTheStory();
                ShowWhetherAnyoneLivesHere();
            }
        }

        /// <summary>
        /// The economy and the population, said once, to the one who founded the place, when he has
        /// learnt enough to need it.
        /// </summary>
        private void TellTheStory()
        {
            // Only the founder's own client, within StoryReach of the stone, hears this lore.
            var near = Player.m_localPlayer;
            if (near == null || OwnerId != near.GetPlayerID()
                || Vector3.Distance(near.transform.position, transform.position) > StoryReach) return;
            FrithLore.Tell("inn_lore_stone");
            var folk = Residents();
            if (folk.Count > 0) FrithLore.Tell("inn_lore_recruit");
            // Trade lore waits for a resident who has a role other than Idle.
            if (folk.Exists(resident => resident != null && resident.Role != SettlerRole.Idle))
                FrithLore.Tell("inn_lore_trade");
            // Told is checked first so the registry scan in OwnsAnotherStone is skipped once the
            // hearth line has been given.
            if (!FrithLore.Told("inn_lore_hearth") && OwnsAnotherStone())
                FrithLore.Tell("inn_lore_hearth");
            // Likewise, the player scan is skipped once the household line has been told.
            if (!FrithLore.Told("inn_lore_household") && SomebodyElseIsHere(near))
                FrithLore.Tell("inn_lore_household");
        }

        /// <summary>
        /// Counts registry records with this stone's owner id and stops at the second. This stone
        /// is normally one of them, so a second record means another stone. With an owner id of 0,
        /// every unowned record matches.
        /// </summary>
        private bool OwnsAnotherStone()
        {
            int seen = 0;
            foreach (var record in FrithstoneRegistry.All())
                if (record.OwnerId == OwnerId && ++seen > 1)
                    return true;
            return false;
        }

        /// <summary>
        /// Any other loaded player within the work radius counts, using 30 m when the config entry
        /// is absent. The owner himself is skipped by reference.
        /// </summary>
        private bool SomebodyElseIsHere(Player owner)
        {
            var reach = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            foreach (var player in Player.GetAllPlayers())
                if (player != null && player != owner
                    && Vector3.Distance(player.transform.position, transform.position) <= reach)
                    return true;
            return false;
        }

        /// <summary>
        /// Says, on the screen and once per change, whether the wall is standing - and whether the
        /// settlement is under attack or on alert.
        /// </summary>
        private void SayWhetherTheFrithHolds()
        {
            // GuardFell is the wall's state. An attack, a raid or a bare alert all count as
            // attacked.
            var broken = Alarm.GuardFell;
            var attacked = Alarm.UnderAttack || Alarm.Raid || Alarm.Alert;
            if (!_frithWatched)
            {
                // Arriving at a wall already down is not news: the first look only records the state.
                _frithWatched = true;
                _frithWasBroken = broken;
                _frithWasAttacked = attacked;
                return;
            }
            // When both states change in the same tick, the attack line comes before the wall
            // line, and each change is announced exactly once.
            if (attacked != _frithWasAttacked)
            {
                _frithWasAttacked = attacked;
                // An attack or a raid gets the attack line; an alert without either gets the alert
                // line; the end of all three gets the line that the attack is over.
                var closing = Alarm.UnderAttack || Alarm.Raid;
                Announce(attacked
                    ? (closing ? "$inn_frith_attack_screen" : "$inn_frith_alert_screen")
                    : "$inn_frith_attack_over_screen");
                if (attacked) FrithLore.Tell("inn_lore_watch");
            }
            if (broken != _frithWasBroken)
            {
                _frithWasBroken = broken;
                Announce(broken ? "$inn_frith_broken_screen" : "$inn_frith_whole_screen");
                if (broken) FrithLore.Tell("inn_lore_broken");
            }
        }

        /// <summary>
        /// Puts a line in the middle of the screen, and only to the people it concerns: those near
        /// the stone, or its owner wherever he is.
        /// </summary>
        private void Announce(string key)
        {
            // Does nothing when there is no local player or no message HUD.
            var near = Player.m_localPlayer;
            if (near == null || MessageHud.instance == null) return;
            var reach = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            // The reach is twice the work radius. With the default 30 m, a player 61 m away who is
            // not the owner sees nothing, while the owner sees the line at any distance.
            if (Vector3.Distance(near.transform.position, transform.position) > reach * 2f
                && OwnerId != near.GetPlayerID()) return;
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                Localization.instance.Localize(key));
            // Each shown line is also written to the diagnostics log, localized.
            Diagnostics.Log("Innangard[defense]: said on screen: "
                + Localization.instance.Localize(key));
        }

        /// <summary>
        /// Finds the glow child once by name, searching inactive children too. If no child has that
        /// name, GlowName is cleared so the search is not repeated every tick.
        /// </summary>
        private void ShowWhetherAnyoneLivesHere()
        {
            if (_glow == null)
            {
                if (string.IsNullOrEmpty(GlowName)) return;
                foreach (var transform in GetComponentsInChildren<Transform>(true))
                    if (transform.name == GlowName) { _glow = transform.gameObject; break; }
                if (_glow == null) { GlowName = null; return; }
                // Starting _lit from the child's current state avoids a needless SetActive on the
                // first check.
                _lit = _glow.activeSelf;
            }
            // The glow is on exactly while the dormant registry counts at least one settler for
            // this stone.
            var occupied = DormantSettlerRegistry.CountForFrithstone(this) > 0;
            if (occupied != _lit)
            {
                _lit = occupied;
                _glow.SetActive(occupied);
            }
        }

        /// <summary>
        /// Whether the settlement has a trade chest. Only the Frithstone's owner writes it.
        /// </summary>
        private void NoteWhetherItHasADock()
        {
            // Runs only on the owner and only while trade is enabled. It writes
            // inn_settlement_dock only when the value differs, so an unchanged state costs no ZDO
            // write. The dock lore is told only when the flag turns true.
            if (!IsNetworkOwner || !Innangard.Trade.TradeFeature.Enabled) return;
            var zdo = _nview.GetZDO();
            var docked = Innangard.Trade.TradeChest.Of(this).Count > 0;
            if (zdo.GetBool("inn_settlement_dock", false) != docked)
            {
                zdo.Set("inn_settlement_dock", docked);
                if (docked) FrithLore.Tell("inn_lore_dock");
                Diagnostics.Log("Innangard[caravan]: settlement " + PersistentId
                    + (docked ? " has a trade chest" : " has no trade chest any more"));
            }
        }

        /// <summary>
        /// Delivers the goods held in one pocket of the settlement's record into its chests, and
        /// keeps in the pocket whatever did not fit.
        /// </summary>
        private void TakeIn(ZDO zdo, string pocket, bool landed)
        {
            // An empty pocket returns at once. Deliver returns whatever was left over; the pocket
            // is rewritten and the take-in logged only when something actually moved.
            var aboard = zdo.GetString(pocket, string.Empty);
            if (string.IsNullOrEmpty(aboard)) return;
            var kept = Innangard.Trade.TradeGoods.Deliver(aboard, SettledDocks(), landed);
            if (kept != aboard)
            {
                zdo.Set(pocket, kept);
                Diagnostics.Log("Innangard[caravan]: " + PersistentId + " took in \"" + aboard + "\""
                    + " from the " + (landed ? "delivery" : "load that came back") + (string.IsNullOrEmpty(kept) ? " in full"
                    : "; \"" + kept + "\" is kept"));
            }
        }

        /// <summary>
        /// The trade chests that may be unloaded into now: a chest not seen on the previous pass
        /// waits one pass before anything is put into it.
        /// </summary>
        private List<Container> SettledDocks()
        {
            // A chest is returned only if its id was also seen on the previous call, so a new
            // chest waits one call. Example: the last call saw A and B and this one sees A and C;
            // A is returned, C is logged and held, and _docksSeen becomes {A, C}. Each call is a
            // pass: within one tick TakeIn calls this before TakeInWhatACaravanLeft does, whenever
            // its pocket is not empty.
            var docks = Innangard.Trade.Caravan.UnloadsInto(this);
            var ready = new List<Container>();
            var seen = new HashSet<ZDOID>();
            foreach (var dock in docks)
            {
                var id = dock.m_nview != null && dock.m_nview.IsValid() ? dock.m_nview.GetZDO().m_uid : ZDOID.None;
                // A chest without a valid ZDO is skipped and not remembered.
                if (id == ZDOID.None) continue;
                seen.Add(id);
                if (_docksSeen.Contains(id))
                {
                    ready.Add(dock);
                    continue;
                }
                Diagnostics.Log("Innangard[caravan]: " + PersistentId + " has a trade chest " + id
                    + " that was not here a moment ago; nothing is unloaded into it until it has settled");
            }
            // The seen set is replaced, not added to, so a chest that vanishes for one call and
            // comes back must wait again.
            _docksSeen.Clear();
            _docksSeen.UnionWith(seen);
            return ready;
        }

        /// <summary>
        /// Takes in what came back from the sea and what a caravan delivered, into the settlement's
        /// chests. A delivery that cannot be taken in is reported at most once a minute.
        /// </summary>
        private void TakeInWhatACaravanLeft()
        {
            // Owner only and trade only. Goods that came back from the sea are taken in first,
            // through TakeIn, and then the caravan's delivery.
            if (!IsNetworkOwner || !Innangard.Trade.TradeFeature.Enabled) return;
            var zdo = _nview.GetZDO();
            TakeIn(zdo, "inn_settlement_returned", false);
            var incoming = zdo.GetString("inn_settlement_incoming", string.Empty);
            if (string.IsNullOrEmpty(incoming)) return;
            var into = SettledDocks();
            // The last argument is false for an Utangard settlement and true otherwise.
            var kept = Innangard.Trade.TradeGoods.Deliver(incoming, into, !Utangard.Is(zdo));
            // When nothing moved, the delivery stays whole, and the stall is logged at most once
            // per IncomingReportEvery, which is 60 s.
            if (kept == incoming)
            {
                if (Time.time >= _nextIncomingReport)
                {
                    _nextIncomingReport = Time.time + IncomingReportEvery;
                    Diagnostics.Log("Innangard[caravan]: " + PersistentId + " is holding \"" + incoming
                        + "\" from a caravan and cannot take it in - " + (into.Count == 0
                            ? "the settlement has no chest to put it in"
                            : into.Count + " chest(s) and no room in any of them"));
                }
                return;
            }
            // After any progress the report timer is reset, so a later stall is logged at once.
            _nextIncomingReport = 0f;
            zdo.Set("inn_settlement_incoming", kept);
            // The moment the goods were taken in.
            zdo.Set("inn_settlement_takein_at", ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L);
            // Brings the supply and needs notes forward to the next tick, so the goods just
            // delivered are counted soon.
            _nextHeldNote = Time.time + BetweenTicks;
            Diagnostics.Log("Innangard[caravan]: " + PersistentId + " took in the delivery \"" + incoming
                + "\"" + (string.IsNullOrEmpty(kept) ? " in full" : "; \"" + kept + "\" would not fit and is kept"));
        }

        /// <summary>
        /// Tests a point against a stone position without needing an instance. Distances are on the
        /// XZ plane, so height does not matter. First anything within BareCircle is covered;
        /// otherwise a drawn footprint decides; otherwise the larger of BareCircle and the work
        /// radius. With the default 30 m and no footprint, a point 25 m away is covered and one 31
        /// m away is not.
        /// </summary>
        internal static bool CoversPointAt(Vector3 stone, Vector3 point)
        {
            // The ground right around the stone always belongs to the place.
            var distance = Utils.DistanceXZ(stone, point);
            if (distance <= BareCircle) return true;
            if (SettlementFootprint.TryContains(stone, point, out var inBoundary)) return inBoundary;
            // Without a drawn boundary, the work radius is the place it has.
            var radius = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            return distance <= Mathf.Max(BareCircle, radius);
        }

        /// <summary>
        /// Same test from this stone, with a minimum radius the caller chooses. The minimum is
        /// checked before the footprint: with a minimumRadius of 40, any point up to 40 m away is
        /// covered, even one a drawn boundary leaves out.
        /// </summary>
        internal bool CoversPoint(Vector3 point, float minimumRadius = BareCircle)
        {
            // Small settlements must never be smaller than the place their Frithstone stands
            // on: a resident in the middle of his own ground, a few metres from the stone, is
            // at home even when the owner has chosen a very tight radius.
            var distance = Utils.DistanceXZ(transform.position, point);
            if (distance <= minimumRadius) return true;
            // The boundary the owner drew is the area's own domain while it exists; the circle
            // below is no more than the ground nobody has bounded.
            if (SettlementFootprint.TryContains(transform.position, point, out var inBoundary))
                return inBoundary;
            var radius = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            return distance <= Mathf.Max(minimumRadius, radius);
        }

        /// <summary>
        /// Collects the loaded settlers whose home this stone claims through HomesResident, sorted
        /// by panel name in the current culture, ignoring case. Settlers the local player may not
        /// manage are left out, even when they live here.
        /// </summary>
        internal List<SettlerController> Residents()
        {
            var found = new List<SettlerController>();
            foreach (var resident in SettlerController.Instances)
            {
                if (resident == null || !resident.IsValidSettler || !resident.LocalPlayerCanManage) continue;
                if (!HomesResident(resident.HomePosition, resident.OwnerId)) continue;
                found.Add(resident);
            }
            found.Sort((left, right) => string.Compare(
                left.PanelName, right.PanelName, System.StringComparison.CurrentCultureIgnoreCase));
            return found;
        }

        /// <summary>
        /// Direct settlement permission, decided by SettlementPermission from the owner, the
        /// requester and the stone's position.
        /// </summary>
        internal bool CanManage(long requesterId)
        {
            return SettlementPermission.Allows(OwnerId, requesterId, transform.position);
        }

        /// <summary>
        /// The sender must first authenticate as the requester. Then direct settlement permission
        /// is enough; failing that, the action's clan permission is tried. An action that
        /// PermissionForAction does not map gets None, and then only CanManage can allow it.
        /// </summary>
        private bool CanManageRequest(long sender, long requesterId, string action)
        {
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, action)) return false;
            if (CanManage(requesterId)) return true;
            var permission = PermissionForAction(action);
            return permission != ClanRoster.Permission.None
                && SettlementPermission.AllowsClanAction(
                    OwnerId, requesterId, transform.position, permission);
        }

        /// <summary>
        /// Maps the action strings the handlers pass to the clan permission that can stand in for
        /// settlement permission. A handler's string must match a case here exactly, or the clan
        /// path is closed to it.
        /// </summary>
        private static ClanRoster.Permission PermissionForAction(string action)
        {
            switch (action)
            {
                case "settlement alert change":
                    return ClanRoster.Permission.DefendSettlements;
                case "settlement stock target change":
                case "settlement intake assignment":
                case "settlement intake role change":
                    return ClanRoster.Permission.ManageTrade;
                case "settlement title change":
                case "settlement patrol route change":
                case "settlement chest plan change":
                case "settlement name change":
                case "settlement map pin change":
                case "settlement gateway change":
                case "settlement work area change":
                case "settlement feast":
                    return ClanRoster.Permission.ManageSettlements;
            }
            return ClanRoster.Permission.None;
        }

        /// <summary>
        /// Adds the ownership test to CanManageRequest, so a change is applied only on the machine
        /// that owns the stone's ZDO.
        /// </summary>
        private bool MayApply(long sender, long requesterId, string action)
        {
            return _nview != null && _nview.IsValid() && _nview.IsOwner()
                && CanManageRequest(sender, requesterId, action);
        }

        public string GetHoverName()
        {
            return Localization.instance.Localize("$inn_piece_frithstone");
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Shows the settlement name above the piece name when naming is on and a name exists. The
        /// use prompt is added when MayOpen allows it, checked at most once a second; without a
        /// local player the prompt is always shown.
        /// </summary>
        public string GetHoverText()
        {
            var name = Innangard.Trade.TradeFeature.Naming ? Innangard.Trade.SettlementName.Of(this) : string.Empty;
            var label = name.Length > 0
                ? name + "\n" + Localization.instance.Localize("$inn_piece_frithstone")
                : Localization.instance.Localize("$inn_piece_frithstone");
            var player = Player.m_localPlayer;
            if (player != null && Time.time >= _hoverAskedUntil)
            {
                _hoverAskedUntil = Time.time + 1.0f;
                // The two access details are discarded; here only whether the stone opens at all
                // matters.
                _hoverMayOpen = MayOpen(player.GetPlayerID(), out _, out _);
            }
            return player == null || _hoverMayOpen
                ? label + Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] $inn_tend_stone")
                : label;
        }

        /// <summary>
        /// Whether this player may open the Frithstone at all. Not whether he may change it: a
        /// member who is not a settlement's steward still reads the record and may open the clan.
        /// </summary>
        private bool MayOpen(long playerId, out bool settlementAccess, out bool stewardAccess)
        {
            // settlementAccess is full settlement permission. stewardAccess is the clan's
            // ManageSettlements permission and is computed only as an alternative, so it is false
            // whenever settlementAccess is true. Clan members and invited players may also open,
            // and so may any player once the settlement has a clan record at all.
            settlementAccess = CanManage(playerId);
            var clan = ClanDataZdo;
            var inClan = ClanRoster.IsMember(clan, playerId)
                || ClanRoster.IsInvited(clan, playerId);
            // A bare clan record - one not yet written by its founding - still opens, so that
            // its founder can be given his clan; ClanRoster.IsMember says nobody is in it.
            var clanExists = ClanRoster.Exists(clan);
            stewardAccess = !settlementAccess && SettlementPermission.AllowsClanAction(
                OwnerId, playerId, transform.position, ClanRoster.Permission.ManageSettlements);
            return settlementAccess || stewardAccess || inClan || clanExists;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a tap by the local player does anything; holding use is ignored.
            var player = user as Player;
            if (hold || player == null || player != Player.m_localPlayer) return false;
            if (_nview == null || !_nview.IsValid()) return false;
            var playerId = player.GetPlayerID();
            // An unowned stone is claimed for the player first. On the ZDO owner the claim is
            // immediate; elsewhere it goes by RPC, and OwnerId may still read 0 for the checks
            // that follow.
            if (OwnerId == 0L && playerId != 0L)
                ClaimFounder(playerId);
            // A refusal still returns true, so the use counts as handled. The log names the
            // creator as read from the piece and as read from the ZDO, side by side.
            if (!MayOpen(playerId, out var settlementManager, out var stewardManager))
            {
                player.Message(MessageHud.MessageType.Center, "$inn_frith_not_yours");
                var ownerFromZdo = _nview != null && _nview.IsValid() ? _nview.GetZDO().GetLong(ZDOVars.s_creator, 0L) : 0L;
                Diagnostics.Log($"Innangard[frithstone]: refused to open - stone's creator={OwnerId} "
                    + $"(on the ZDO: {ownerFromZdo}), asking player={player.GetPlayerID()} "
                    + $"\"{player.GetPlayerName()}\", policy={SettlementPermission.Policy}");
                return true;
            }
            // The founder opening a stone that knows no recipes yet shares them at once.
            if (OwnerId == playerId && SettlementRecipes.Known(this).Count == 0)
                SettlementRecipes.Share(this, immediate: true);
            // Opens one of three panels: full management, the steward panel, or the clan panel for
            // anyone else MayOpen let in.
            if (settlementManager)
                Innangard.UI.InnangardGui.Toggle(this);
            else if (stewardManager)
                Innangard.UI.InnangardGui.ToggleSteward(this);
            else
                Innangard.UI.InnangardGui.ToggleClan(this);
            return true;
        }

        /// <summary>
        /// Does nothing unless the stone is unowned and the id is nonzero. The ZDO owner sets the
        /// creator, rebuilds the registry and shares recipes directly; any other client asks the
        /// owner by RPC.
        /// </summary>
        private void ClaimFounder(long playerId)
        {
            if (_nview == null || !_nview.IsValid() || _piece == null || playerId == 0L || OwnerId != 0L)
                return;
            if (_nview.IsOwner())
            {
                _piece.SetCreator(playerId, Splatform.PlatformUserID.None);
                FrithstoneRegistry.Invalidate();
                SettlementRecipes.Share(this, immediate: true);
                Diagnostics.Log($"Innangard[frithstone]: unowned Frithstone claimed by founder {playerId}");
                return;
            }
            _nview.InvokeRPC("inn_ClaimFounder", playerId);
        }

        /// <summary>
        /// Repeats the unowned and nonzero checks, authenticates the sender, and takes ZDO
        /// ownership before writing; if any check fails nothing is claimed. Unlike the local path,
        /// this one does not share recipes.
        /// </summary>
        private void RPC_ClaimFounder(long sender, long requesterId)
        {
            if (_nview == null || !_nview.IsValid() || _piece == null || OwnerId != 0L || requesterId == 0L
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "frithstone founder claim") || !Ownership.Take(_nview)) return;
            _piece.SetCreator(requesterId, Splatform.PlatformUserID.None);
            FrithstoneRegistry.Invalidate();
            Diagnostics.Log($"Innangard[frithstone]: unowned Frithstone claimed by founder {requesterId}");
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// The order matters: check Utangard, coins and prefab; take ownership; spawn; and charge
        /// only after the spawned view proves valid, so a failed spawn costs nothing.
        /// </summary>
        internal void Recruit(Player player)
        {
            if (player == null || _nview == null || !_nview.IsValid()) return;
            if (Utangard.Is(_nview.GetZDO()))
            {
                player.Message(MessageHud.MessageType.Center, "$inn_utangard_no_recruit");
                return;
            }
            var inventory = player.GetInventory();
            // forceRefresh recounts the dormant settlers, so the price reflects every recruit that
            // can be counted and not only the stored number.
            var existing = Recruited(forceRefresh: true);
            var cost = InnConfig.RecruitmentCost(existing, SettlementTier.Of(_nview.GetZDO()));
            if (inventory.CountItems("$item_coins", -1, true) < cost)
            {
                Message(player, "$inn_coins_short", cost);
                return;
            }
            var prefab = PrefabManager.Instance.GetPrefab("Innangard_Settler");
            if (prefab == null)
            {
                player.Message(MessageHud.MessageType.Center, "$inn_piece_absent");
                return;
            }
            // Take ownership of the stone before spawning, so the count written below is ours.
            if (!Ownership.Take(_nview))
            {
                player.Message(MessageHud.MessageType.Center, "$inn_nobody_came");
                return;
            }
            // The newcomer steps out just ahead of the stone, facing the way it faces.
            var position = transform.position + transform.forward * ArrivesAhead + Vector3.up * ArrivesAbove;
            var instance = Object.Instantiate(prefab, position, Quaternion.LookRotation(transform.forward));
            var characterView = instance.GetComponent<ZNetView>();
            if (characterView == null || !characterView.IsValid())
            {
                // Do not charge for a recruit who never stepped out.
                if (instance != null) Object.Destroy(instance);
                player.Message(MessageHud.MessageType.Center, "$inn_nobody_came");
                return;
            }
            inventory.RemoveItem("$item_coins", cost, -1, true);
            // SettlerNames.Next is given the stone's ZDO and the names of the settlers already
            // counted for this stone.
            var name = SettlerNames.Next(_nview.GetZDO(), DormantSettlerRegistry.NamesForFrithstone(this));
            var zdo = characterView.GetZDO();
            // An unowned stone gives the recruit to the paying player.
            zdo.Set("inn_owner", OwnerId != 0L ? OwnerId : player.GetPlayerID());
            zdo.Set("inn_home", transform.position);
            zdo.Set("inn_name", name);
            zdo.Set("inn_role", (int)SettlerRole.Builder);
            // The trait seed mixes the hash of the new ZDO's id with the count before this
            // recruit. A hash of 1234 with 3 existing recruits gives 1234 ^ 3 = 1233.
            zdo.Set("inn_trait", (int)SettlerTraits.FromSeed(zdo.m_uid.GetHashCode() ^ existing));
            Newcomers.Stamp(zdo);
            // The stored count grows by one: with 3 existing recruits, 4 is written.
            StoreRecruited(existing + 1);
            DormantSettlerRegistry.Invalidate();
            Message(player, "$inn_newcomer", name);
            SettlementTidings.Note(this, TidingKind.Newcomer, name, position);
        }

        /// <summary>
        /// Returns the stored recruit count. When none is stored yet (-1), it seeds the count from
        /// the dormant registry. With forceRefresh it recounts and only ever raises the stored
        /// value: stored 5 and counted 3 returns 5; stored 5 and counted 7 stores and returns 7.
        /// </summary>
        private int Recruited(bool forceRefresh = false)
        {
            var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
            if (zdo == null) return 0;
            var stored = zdo.GetInt("inn_recruitment_count", -1);
            if (stored < 0)
            {
                var initial = DormantSettlerRegistry.CountForFrithstone(this, forceRefresh);
                StoreRecruited(initial);
                return initial;
            }
            if (!forceRefresh) return stored;
            var count = DormantSettlerRegistry.CountForFrithstone(this, forceRefresh: true);
            if (count <= stored) return stored;
            StoreRecruited(count);
            return count;
        }

        private void StoreRecruited(int count)
        {
            // Writes only after taking ownership, and clamps to zero, so a negative count is
            // stored as 0.
            if (_nview == null || !_nview.IsValid() || !Ownership.Take(_nview)) return;
            _nview.GetZDO().Set("inn_recruitment_count", Mathf.Max(0, count));
        }

        /// <summary>
        /// Chest ids that SettledDocks saw on its previous call.
        /// </summary>
        private readonly HashSet<ZDOID> _docksSeen = new HashSet<ZDOID>();
        /// <summary>
        /// Starts true, so the use prompt shows before the first MayOpen check.
        /// </summary>
        private bool _hoverMayOpen = true;
        /// <summary>
        /// Request methods run on the UI's client and send the requester's id. The handler on the
        /// owner authenticates it and checks permission before anything changes.
        /// </summary>
        internal void RequestSettlementName(long requesterId, string name)
        {
            if (_nview != null && _nview.IsValid()) _nview.InvokeRPC("inn_SetSettlementName", requesterId, name);
        }

        private void RPC_SetSettlementName(long sender, long requesterId, string name)
        {
            if (MayApply(sender, requesterId, "settlement name change"))
                Innangard.Trade.SettlementName.ApplySet(_nview.GetZDO(), name);
        }

        internal void RequestSettlementPin(long requesterId, bool shown)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_SetSettlementPin", requesterId, shown ? 1 : 0);
        }

        /// <summary>
        /// Packs three flags into one int: on is bit 1, handOver is bit 2 and putBack is bit 4.
        /// Asking for on and putBack sends 5, which RPC_SetChestPlan unpacks back into the three
        /// flags.
        /// </summary>
        internal void RequestChestPlan(long requesterId, bool on, bool handOver = false, bool putBack = false)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_SetChestPlan", requesterId,
                    (on ? 1 : 0) | (handOver ? 2 : 0) | (putBack ? 4 : 0));
        }

        private void RPC_SetChestPlan(long sender, long requesterId, int on)
        {
            if (MayApply(sender, requesterId, "settlement chest plan change"))
                ChestPlan.ApplySwitch(this, (on & 1) != 0, (on & 2) != 0, (on & 4) != 0);
        }

        private void RPC_SetSettlementTitle(long sender, long requesterId,
            long subjectId, int title, string name)
        {
            // Titles first pass the settlement permission check like other roster edits, and then
            // require the requester to be the founder himself.
            if (!MayApply(sender, requesterId, "settlement title change")) return;
            // Authorized by the same settlement permission as every other roster edit - but
            // only the founder gives and takes titles, and he holds no title.
            if (requesterId != OwnerId)
            {
                Diagnostics.Log($"Innangard[roster]: {requesterId} may manage this settlement but is "
                    + "not its founder; only the founder gives and takes titles");
                return;
            }
            // Never the founder - titles are for the people beneath him - and of the bits,
            // only the two the roster knows.
            if (subjectId == 0L || subjectId == OwnerId) return;
            // Rejects a negative title and any bit outside Leader and Steward, so a forged request
            // cannot set other titles.
            if (title < 0 || (title & ~(int)(SettlementRoster.Title.Leader | SettlementRoster.Title.Steward)) != 0) return;
            // A steward must be a member of the clan.
            var granted = (SettlementRoster.Title)title;
            // Leader needs no clan; Steward requires that the subject is a member of the
            // settlement's clan.
            if ((granted & SettlementRoster.Title.Steward) != 0
                && !ClanRoster.IsMember(ClanDataZdo, subjectId)) return;
            SettlementRoster.Apply(_nview.GetZDO(), subjectId, granted, name);
        }

        /// <summary>
        /// A null name is sent as an empty string.
        /// </summary>
        internal void RequestTitle(long requesterId, long subjectId,
            SettlementRoster.Title title, string name)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_SetSettlementTitle",
                    requesterId, subjectId, (int)title, name ?? string.Empty);
        }

        internal ClanRoster.Rank ClanRankOf(long playerId)
        {
            return ClanRoster.RankOf(ClanDataZdo, playerId);
        }

        /// <summary>
        /// Resolves the clan record. It takes the settlement's linked clan id if there is one, and
        /// otherwise its own clan id. The registry's root for that id is accepted only when its ZDO
        /// is loaded, valid and still carries that id; otherwise the result is null.
        /// </summary>
        internal ZDO ClanDataZdo
        {
            get
            {
                var zdo = _nview != null && _nview.IsValid() ? _nview.GetZDO() : null;
                var clanId = ClanRoster.SettlementClanIdOf(zdo);
                if (clanId.Length == 0) clanId = ClanRoster.IdOf(zdo);
                var record = FrithstoneRegistry.ClanRoot(clanId);
                var found = record != null && ZDOMan.instance != null
                    ? ZDOMan.instance.GetZDO(record.Id) : null;
                return found != null && found.IsValid()
                    && ClanRoster.IdOf(found) == clanId ? found : null;
            }
        }

        /// <summary>
        /// True while ClanNetwork reports a clan raid active at this settlement; false when the
        /// view is invalid.
        /// </summary>
        internal bool ClanRaidActive
        {
            get { return _nview != null && _nview.IsValid()
                && ClanNetwork.IsClanRaidActiveAtSettlement(_nview.GetZDO()); }
        }

        internal bool IsClanRaidAttacker(Player player)
        {
            return _nview != null && _nview.IsValid()
                && ClanNetwork.IsRaidParticipantThreatAtSettlement(_nview.GetZDO(), player);
        }

        /// <summary>
        /// ZDOID.None when there is no clan. Every clan Request method below that uses it sends
        /// nothing in that case.
        /// </summary>
        internal ZDOID ClanRootId
        {
            get
            {
                var zdo = ClanDataZdo;
                var record = zdo != null ? FrithstoneRegistry.ClanRoot(ClanRoster.IdOf(zdo)) : null;
                return record != null ? record.Id : ZDOID.None;
            }
        }

        /// <summary>
        /// The clan's founder may always manage it. Anyone else needs a rank whose permissions
        /// include InviteMembers; id 0 or a missing clan never may.
        /// </summary>
        internal bool CanManageClan(long playerId)
        {
            var zdo = ClanDataZdo;
            if (playerId == 0L || !ClanRoster.Exists(zdo)) return false;
            return playerId == ClanRoster.FounderOf(zdo)
                || (ClanRoster.PermissionsFor(ClanRoster.RankOf(zdo, playerId))
                    & ClanRoster.Permission.InviteMembers) != 0;
        }

        internal bool IsClanMember(long playerId)
        {
            return ClanRoster.IsMember(ClanDataZdo, playerId);
        }

        internal void RequestCreateClan(long requesterId, string name)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_CreateClan", requesterId, name ?? string.Empty);
        }

        /// <summary>
        /// Clan requests go to ClanNetwork addressed to the clan root, not through this stone's own
        /// RPCs, since the root may belong to another stone.
        /// </summary>
        internal void RequestClanMember(long requesterId, long subjectId, ClanRoster.Rank rank, string name)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestSetMember(root, requesterId, subjectId, rank, name);
        }

        internal void RequestClanInvite(long requesterId, long subjectId, string name)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestInvite(root, requesterId, subjectId, name);
        }

        internal void RequestClanInvitationAnswer(long requesterId, bool accept, string name)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestInvitationAnswer(root, requesterId, accept, name);
        }

        internal void RequestClanMembershipApplication(
            long requesterId, bool requested, string name)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestMembershipApplication(root, requesterId, name, requested);
        }

        internal void RequestClanMembershipApplicationDecision(
            long requesterId, long subjectId, bool approve)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestMembershipApplicationDecision(
                    root, requesterId, subjectId, approve);
        }

        internal void RequestLeaveClan(long requesterId)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestLeave(root, requesterId);
        }

        internal void RequestNominateClanSuccessor(long requesterId, long successorId)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestNominateSuccessor(root, requesterId, successorId);
        }

        internal void RequestAcceptClanSuccession(long requesterId)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestAcceptSuccession(root, requesterId);
        }

        internal void RequestClanAlliance(long requesterId, string targetClanId)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestAllianceOffer(root, requesterId, targetClanId);
        }

        internal void RequestClanWar(long requesterId, string targetClanId)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestWarOffer(root, requesterId, targetClanId);
        }

        /// <summary>
        /// Answers and endings address the root the caller names, not this stone's own clan root.
        /// </summary>
        internal void RequestClanWarResponse(
            long requesterId, ZDOID sourceRootId, string otherClanId, bool accept)
        {
            if (sourceRootId != ZDOID.None)
                ClanNetwork.RequestWarResponse(
                    sourceRootId, requesterId, otherClanId, accept);
        }

        internal void RequestEndClanWar(
            long requesterId, ZDOID sourceRootId, string otherClanId)
        {
            if (sourceRootId != ZDOID.None)
                ClanNetwork.RequestEndWar(sourceRootId, requesterId, otherClanId);
        }

        internal void RequestStartClanRaid(long requesterId, string otherClanId, string settlementCode)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestStartRaid(root, requesterId, otherClanId, settlementCode);
        }

        internal void RequestEndClanRaid(long requesterId, ZDOID raidRootId, string otherClanId)
        {
            if (raidRootId != ZDOID.None)
                ClanNetwork.RequestEndRaid(raidRootId, requesterId, otherClanId);
        }

        internal void RequestClanWarParticipation(long requesterId, bool enabled)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestWarParticipation(root, requesterId, enabled);
        }

        internal void RequestClanAllianceResponse(
            long requesterId, ZDOID sourceRootId, string targetClanId, bool accept)
        {
            if (sourceRootId != ZDOID.None)
                ClanNetwork.RequestAllianceResponse(
                    sourceRootId, requesterId, targetClanId, accept);
        }

        internal void RequestEndClanAlliance(
            long requesterId, ZDOID sourceRootId, string otherClanId)
        {
            if (sourceRootId != ZDOID.None)
                ClanNetwork.RequestEndAlliance(sourceRootId, requesterId, otherClanId);
        }

        internal void RequestClanTradeSharing(long requesterId, ZDOID rootId, string otherClanId, bool enabled)
        {
            if (rootId != ZDOID.None)
                ClanNetwork.RequestTradeSharing(rootId, requesterId, otherClanId, enabled);
        }

        /// <summary>
        /// Overload that uses this stone's clan root.
        /// </summary>
        internal void RequestClanDefenseCall(long requesterId, ZDOID settlementId, int action)
        {
            RequestClanDefenseCall(requesterId, ClanRootId, settlementId, action);
        }

        internal void RequestClanDefenseCall(long requesterId, ZDOID root, ZDOID settlementId, int action)
        {
            if (root != ZDOID.None && settlementId != ZDOID.None)
                ClanNetwork.RequestDefenseCall(root, settlementId, requesterId, action);
        }

        /// <summary>
        /// A null clan id is sent as an empty string.
        /// </summary>
        internal void RequestJoinClan(long requesterId, string clanId)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_ClanJoinRequest",
                    requesterId, clanId ?? string.Empty);
        }

        internal void RequestCancelClanJoin(long requesterId)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_CancelClanJoinRequest", requesterId);
        }

        internal void RequestUnlinkClan(long requesterId)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_ClanUnlink", requesterId);
        }

        internal void RequestApproveClanJoin(
            long requesterId, string settlementCode, string clanId)
        {
            var root = ClanRootId;
            if (root != ZDOID.None)
                ClanNetwork.RequestApproveJoin(root, requesterId, settlementCode, clanId);
        }

        /// <summary>
        /// Only the settlement's authenticated owner may ask. The target root must be loaded and
        /// valid, must carry that clan id, and must hold a clan. The settlement must have no clan
        /// record of its own and no clan link yet.
        /// </summary>
        private void RPC_ClanJoinRequest(long sender, long requesterId, string clanId)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || requesterId != OwnerId
                || !NetworkRequest.AuthenticatePlayer(
                    sender, requesterId, "settlement clan join request")) return;
            var record = FrithstoneRegistry.ClanRoot(clanId);
            var root = record != null && ZDOMan.instance != null
                ? ZDOMan.instance.GetZDO(record.Id) : null;
            var ownZdo = _nview.GetZDO();
            if (root == null || !root.IsValid() || ClanRoster.IdOf(root) != clanId
                || !ClanRoster.Exists(root) || ClanRoster.Exists(ownZdo)
                || ClanRoster.SettlementClanIdOf(ownZdo).Length > 0) return;
            // A settlement code is made first, since the link event below records the place by its
            // code.
            if (Innangard.Trade.SettlementCode.Of(ownZdo).Length == 0)
                Innangard.Trade.SettlementCode.Ensure(ownZdo);
            // The Jarl already is the Jarl: his place joins at once, without a request to
            // approve.
            if (requesterId == ClanRoster.FounderOf(root))
            {
                if (ClanRoster.ApplyClanLink(ownZdo, clanId))
                {
                    FrithstoneRegistry.Invalidate();
                    var placeCode = Innangard.Trade.SettlementCode.Of(ownZdo);
                    // The event goes into the clan's log only where this machine also owns the
                    // root's ZDO.
                    if (root.IsOwner())
                        ClanRoster.AppendEvent(
                            root, requesterId, requesterId, "village-linked", placeCode);
                    Diagnostics.Log(
                        $"Innangard[clan]: settlement {placeCode} joined its Jarl's clan {clanId} directly");
                }
                return;
            }
            // Anyone other than the Jarl leaves a join request on the settlement's ZDO, and the
            // registry rebuilds only if one was written.
            if (ClanRoster.ApplyJoinRequest(ownZdo, requesterId, clanId))
                FrithstoneRegistry.Invalidate();
        }

        /// <summary>
        /// Owner only; the registry rebuilds only when a request was actually cleared.
        /// </summary>
        private void RPC_CancelClanJoinRequest(long sender, long requesterId)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || requesterId != OwnerId
                || !NetworkRequest.AuthenticatePlayer(
                    sender, requesterId, "cancel settlement clan join request")) return;
            if (ClanRoster.ClearJoinRequest(_nview.GetZDO(), requesterId))
                FrithstoneRegistry.Invalidate();
        }

        /// <summary>
        /// Owner only. A settlement whose owner founded the linked clan cannot be unlinked here. A
        /// successful unlink sets ZdoLeftOwnersClan, so JoinOwnersClan will not relink it.
        /// </summary>
        private void RPC_ClanUnlink(long sender, long requesterId)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || requesterId != OwnerId
                || !NetworkRequest.AuthenticatePlayer(
                    sender, requesterId, "settlement clan unlink")) return;
            var clan = ClanDataZdo;
            if (ClanRoster.Exists(clan) && ClanRoster.FounderOf(clan) == requesterId) return;
            if (ClanRoster.ClearClanLink(_nview.GetZDO()))
            {
                _nview.GetZDO().Set(ZdoLeftOwnersClan, true);
                FrithstoneRegistry.Invalidate();
            }
        }

        /// <summary>
        /// Quietly returns the settlement to the clan its owner founded. The owner's own unlink is
        /// remembered, so an explicit departure from that clan is not undone here.
        /// </summary>
        private void JoinOwnersClan()
        {
            // Owner only, and at most every 30 s. It skips an unowned stone, one that holds a clan
            // record or already has a link, and one flagged as having left on purpose.
            if (!IsNetworkOwner || Time.time < _nextOwnClanLook) return;
            _nextOwnClanLook = Time.time + 30.0f;
            var zdo = _nview.GetZDO();
            var owner = OwnerId;
            if (owner == 0L || ClanRoster.Exists(zdo) || ClanRoster.SettlementClanIdOf(zdo).Length > 0
                || zdo.GetBool(ZdoLeftOwnersClan, false)) return;
            foreach (var record in FrithstoneRegistry.All())
            {
                // A candidate root is another stone whose clan record id is 32 characters long and
                // equal to its clan id.
                if (record.Id == PersistentId || record.ClanRecordId.Length != 32
                    || record.ClanId != record.ClanRecordId) continue;
                var root = ZDOMan.instance != null
                    ? ZDOMan.instance.GetZDO(record.Id) : null;
                // The root's live ZDO must confirm the id and must have been founded by this
                // settlement's owner.
                if (root == null || !root.IsValid() || !ClanRoster.Exists(root)
                    || ClanRoster.IdOf(root) != record.ClanRecordId
                    || ClanRoster.FounderOf(root) != owner) continue;
                if (Innangard.Trade.SettlementCode.Of(zdo).Length == 0)
                    Innangard.Trade.SettlementCode.Ensure(zdo);
                if (ClanRoster.ApplyClanLink(zdo, record.ClanRecordId))
                {
                    FrithstoneRegistry.Invalidate();
                    var placeCode = Innangard.Trade.SettlementCode.Of(zdo);
                    if (root.IsOwner())
                        ClanRoster.AppendEvent(
                            root, owner, owner, "village-linked", placeCode);
                    Diagnostics.Log($"Innangard[clan]: {Innangard.Trade.SettlementName.Of(this)}"
                        + $" belongs to the Jarl of {record.ClanName}; joined that clan on its own");
                }
                // Stops after the first matching root, whether or not the link was written.
                return;
            }
        }

        internal void RequestRenameClan(long requesterId, string name)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_RenameClan", requesterId, name ?? string.Empty);
        }

        /// <summary>
        /// Runs only on the stone that holds the clan record itself, so ClanDataZdo must be this
        /// stone's own ZDO. The registry rebuilds only when ClanRoster.Rename reports a change.
        /// </summary>
        private void RPC_RenameClan(long sender, long requesterId, string name)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || !ClanRoster.Exists(_nview.GetZDO())
                || ClanDataZdo != _nview.GetZDO()
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan rename")) return;
            if (ClanRoster.Rename(_nview.GetZDO(), requesterId, name))
                FrithstoneRegistry.Invalidate();
        }

        /// <summary>
        /// Owner only. It is refused when the settlement is already linked to a clan or the
        /// requester belongs to any clan.
        /// </summary>
        private void RPC_CreateClan(long sender, long requesterId, string name)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || requesterId != OwnerId
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan founding")) return;
            var zdo = _nview.GetZDO();
            if (!string.IsNullOrEmpty(ClanRoster.SettlementClanIdOf(zdo))
                || ClanRoster.IsMemberOfAnyClan(requesterId)) return;
            if (ClanRoster.Create(zdo, requesterId, name))
                FrithstoneRegistry.Invalidate();
        }

        /// <summary>
        /// Runs only on the stone holding the clan record. The founder is never the subject, and
        /// the rank must be defined in the enum. The founder is treated as Jarl whatever the roster
        /// says.
        /// </summary>
        private void RPC_SetClanMember(long sender, long requesterId,
            long subjectId, int requestedRank, string name)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || !ClanRoster.Exists(_nview.GetZDO()) || ClanDataZdo != _nview.GetZDO()
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan membership change")
                || subjectId == 0L || subjectId == ClanRoster.FounderOf(_nview.GetZDO())
                || !System.Enum.IsDefined(typeof(ClanRoster.Rank), requestedRank)) return;
            var rank = (ClanRoster.Rank)requestedRank;
            var founder = ClanRoster.FounderOf(_nview.GetZDO());
            var requesterRank = requesterId == founder
                ? ClanRoster.Rank.Jarl : ClanRankOf(requesterId);
            var subjectRank = ClanRankOf(subjectId);
            // The founder may assign roles without AssignRoles in his rank's permissions.
            var founderSpokeNatively = requesterId == founder;
            var permissions = ClanRoster.PermissionsFor(requesterRank);
            var canManageMembers = founderSpokeNatively
                || ((permissions & ClanRoster.Permission.AssignRoles)
                    != ClanRoster.Permission.None);
            // Rank None on someone who is not a member cancels an invitation: this needs
            // InviteMembers and an outstanding invitation, and no one may do it to himself. On a
            // member it removes him: this needs RemoveMembers, a subject rank the requester may
            // manage, and not oneself.
            if (rank == ClanRoster.Rank.None)
            {
                if (subjectRank == ClanRoster.Rank.None)
                {
                    if (requesterId == subjectId
                        || (permissions & ClanRoster.Permission.InviteMembers)
                            == ClanRoster.Permission.None
                        || !ClanRoster.IsInvited(_nview.GetZDO(), subjectId)) return;
                    if (ClanRoster.DeclineInvitation(_nview.GetZDO(), subjectId))
                        ClanRoster.AppendEvent(_nview.GetZDO(), requesterId, subjectId,
                            "invite-cancelled", name);
                    return;
                }
                if ((permissions & ClanRoster.Permission.RemoveMembers)
                    == ClanRoster.Permission.None || requesterId == subjectId
                    || !ClanRoster.MayManageRank(requesterRank, subjectRank)) return;
            }
            else
            {
                // Any other rank needs an existing member, never grants Jarl, and requires the
                // right to manage both the subject's current rank and the rank being given.
                if (subjectRank == ClanRoster.Rank.None) return;
                if (rank == ClanRoster.Rank.Jarl) return;
                if (!canManageMembers) return;
                if (!ClanRoster.MayManageRank(requesterRank, subjectRank)
                    || !ClanRoster.MayAssignRank(requesterRank, rank)) return;
            }
            // The event is logged only when SetMember reports a change.
            if (ClanRoster.SetMember(_nview.GetZDO(), subjectId, rank, name))
                ClanRoster.AppendEvent(_nview.GetZDO(), requesterId, subjectId,
                    rank == ClanRoster.Rank.None ? "member-removed" : "rank-assigned", name);
        }

        private void RPC_InviteClanMember(long sender, long requesterId,
            long subjectId, string name)
        {
            // The invitee must be nonzero, online and not the requester. The requester must be a
            // member of the clan on this stone, with a rank that grants InviteMembers.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "clan invitation")
                || subjectId == 0L || subjectId == requesterId
                || !IsOnlinePlayer(subjectId)) return;
            var zdo = _nview.GetZDO();
            if (ClanRoster.Exists(zdo) && ClanRoster.IsMember(zdo, requesterId)
                && (ClanRoster.PermissionsFor(ClanRoster.RankOf(zdo, requesterId))
                    & ClanRoster.Permission.InviteMembers) != ClanRoster.Permission.None
                && ClanRoster.Invite(zdo, requesterId, subjectId, name))
                ClanRoster.AppendEvent(zdo, requesterId, subjectId, "member-invited", name);
        }

        /// <summary>
        /// Scans the network player list. The local player matches by character ZDOID and player id
        /// directly; others match by the player id stored on their character ZDO. Returns false
        /// when ZNet or ZDOMan is absent.
        /// </summary>
        private static bool IsOnlinePlayer(long playerId)
        {
            if (playerId == 0L || ZNet.instance == null || ZDOMan.instance == null) return false;
            foreach (var player in ZNet.instance.GetPlayerList())
            {
                if (Player.m_localPlayer != null
                    && Player.m_localPlayer.GetZDOID() == player.m_characterID
                    && Player.m_localPlayer.GetPlayerID() == playerId)
                    return true;
                // A player whose character ZDO is not loaded on this machine does not match.
                var record = ZDOMan.instance.GetZDO(player.m_characterID);
                if (record != null && record.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                    return true;
            }
            return false;
        }

        private void RPC_AnswerClanInvitation(long sender, long requesterId,
            int answer, string name)
        {
            // The requester must hold an outstanding invitation. An answer of 0 declines it and
            // logs the decline; other answer values change nothing in this handler.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || !NetworkRequest.AuthenticatePlayer(
                    sender, requesterId, "clan invitation response")) return;
            var zdo = _nview.GetZDO();
            if (!ClanRoster.IsInvited(zdo, requesterId)) return;
            if (answer == 0 && ClanRoster.DeclineInvitation(zdo, requesterId))
                ClanRoster.AppendEvent(zdo, requesterId, requesterId,
                    "invitation-declined", string.Empty);
        }

        private void RPC_LeaveClan(long sender, long requesterId)
        {
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()
                || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "leave clan")) return;
            // The founder cannot leave. Any other member leaves by being set to rank None, and the
            // departure is logged.
            var zdo = _nview.GetZDO();
            if (requesterId == ClanRoster.FounderOf(zdo)
                || !ClanRoster.IsMember(zdo, requesterId)) return;
            if (ClanRoster.SetMember(zdo, requesterId, ClanRoster.Rank.None, string.Empty))
                ClanRoster.AppendEvent(zdo, requesterId, requesterId, "member-left", string.Empty);
        }

        private void RPC_SetSettlementPin(long sender, long requesterId, int shown)
        {
            // Any nonzero value shows the pin.
            if (MayApply(sender, requesterId, "settlement map pin change"))
                Innangard.Trade.SettlementName.ApplyPin(_nview.GetZDO(), shown != 0);
        }

        internal void RequestAreaSet(long requesterId, string payload)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_AreaSet", requesterId, payload);
        }

        private void RPC_AreaSet(long sender, long requesterId, string payload)
        {
            if (MayApply(sender, requesterId, "settlement work area change"))
                SettlementAreas.ApplySet(_nview.GetZDO(), payload);
        }

        internal void RequestLedgerSet(long requesterId, string sharedName, int target)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_LedgerSet", requesterId, sharedName, target);
        }

        internal void RequestKnownRecipes(long requesterId, string payload)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_KnownRecipes", requesterId, payload);
        }

        private void RPC_KnownRecipes(long sender, long requesterId, string payload)
        {
            // The settlement's taught list may be set by its owner only, so it cannot be handed
            // to a place its owner has not chosen to hand it to.
            if (_nview != null && _nview.IsValid() && _nview.IsOwner()
                && requesterId == OwnerId
                && NetworkRequest.AuthenticatePlayer(sender, requesterId, "settlement recipe knowledge"))
                SettlementRecipes.Apply(_nview.GetZDO(), payload);
        }

        /// <summary>
        /// The flag travels as 1 or 0; the handler takes any nonzero value as on.
        /// </summary>
        internal void RequestImportSet(long requesterId, string sharedName, bool on)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_ImportSet", requesterId, sharedName, on ? 1 : 0);
        }

        /// <summary>
        /// give and want travel in one ZPackage, written in the order the handler reads them; null
        /// values become empty strings.
        /// </summary>
        internal void RequestDealPropose(long requesterId, string toCode, string give, string want)
        {
            if (_nview != null && _nview.IsValid())
            {
                var package = new ZPackage();
                package.Write(give ?? string.Empty);
                package.Write(want ?? string.Empty);
                _nview.InvokeRPC("inn_DealPropose", requesterId, toCode ?? string.Empty, package);
            }
        }

        /// <summary>
        /// Writes the deal id and then want; RPC_DealAccept reads an int and then a string, in that
        /// order.
        /// </summary>
        internal void RequestDealAccept(long requesterId, string fromCode, int id, string want)
        {
            if (_nview != null && _nview.IsValid())
            {
                var package = new ZPackage();
                package.Write(id);
                package.Write(want ?? string.Empty);
                _nview.InvokeRPC("inn_DealAccept", requesterId, fromCode ?? string.Empty, package);
            }
        }

        private void RPC_DealPropose(long sender, long requesterId, string toCode, ZPackage package)
        {
            // Deals use the stock-target permission. The result of Propose is passed to Deals.Tell
            // with the sender and the sent-message key.
            if (!MayApply(sender, requesterId, "settlement stock target change")) return;
            var give = package.ReadString();
            var want = package.ReadString();
            Innangard.Trade.Deals.Tell(sender, Innangard.Trade.Deals.Propose(this, requesterId, toCode, give, want), "$inn_deal_sent");
        }

        private void RPC_DealAccept(long sender, long requesterId, string fromCode, ZPackage package)
        {
            if (!MayApply(sender, requesterId, "settlement stock target change")) return;
            var id = package.ReadInt();
            var want = package.ReadString();
            Innangard.Trade.Deals.Tell(sender, Innangard.Trade.Deals.Accept(this, requesterId, fromCode, id, want), "$inn_deal_accepted");
        }

        private void RPC_ImportSet(long sender, long requesterId, string sharedName, int on)
        {
            if (MayApply(sender, requesterId, "settlement stock target change"))
                Innangard.Trade.SupplyOrders.ApplyImport(_nview.GetZDO(), sharedName, on != 0);
        }

        private void RPC_LedgerSet(long sender, long requesterId, string sharedName, int target)
        {
            if (MayApply(sender, requesterId, "settlement stock target change"))
                SettlementLedger.ApplySet(_nview.GetZDO(), sharedName, target);
        }

        internal void RequestReserveSet(long requesterId, string sharedName, int reserve)
        {
            if (_nview != null && _nview.IsValid())
                _nview.InvokeRPC("inn_ReserveSet", requesterId, sharedName, reserve);
        }

        /// <summary>
        /// Uses its own action string, which PermissionForAction does not map, so only direct
        /// settlement permission lets this through.
        /// </summary>
        private void RPC_ReserveSet(long sender, long requesterId, string sharedName, int reserve)
        {
            if (MayApply(sender, requesterId, "settlement stock reserve change"))
                SettlementLedger.ApplySetReserve(_nview.GetZDO(), sharedName, reserve);
        }

        private void RPC_ToggleAlert(long sender, long requesterId)
        {
            if (MayApply(sender, requesterId, "settlement alert change"))
                Alarm.Toggle();
        }

        /// <summary>
        /// A refused feast is answered only from the ZDO owner, with the message that the sender
        /// has no right.
        /// </summary>
        private void RPC_HoldFeast(long sender, long requesterId)
        {
            if (MayApply(sender, requesterId, "settlement feast"))
            {
                SettlementFeast.Start(this, sender);
                return;
            }
            if (IsNetworkOwner)
                SettlementFeast.Answer(sender, false, new SettlementNews.Part("$inn_feast_no_right"));
        }

        private void RPC_SetPatrolRoute(long sender, long requesterId, int configured, string encodedRoute)
        {
            if (MayApply(sender, requesterId, "settlement patrol route change"))
                Rounds.Apply(configured, encodedRoute);
        }

        private void RPC_SetGatewayDoors(long sender, long requesterId, int configured, string encodedDoors)
        {
            if (MayApply(sender, requesterId, "settlement gateway change"))
                Gateways.Apply(configured, encodedDoors);
        }

        private void RPC_SetIntakeStorage(long sender, long requesterId, ZDOID containerId)
        {
            // An assignment by container alone grants every intake role.
            SetIntake(sender, requesterId, containerId, IntakeRoles.All, "settlement intake assignment");
        }

        private void RPC_SetIntakeStorageRoles(long sender, long requesterId, ZDOID containerId, int requestedRoles)
        {
            // The requested roles are masked to IntakeRoles.All, so unknown bits are dropped.
            SetIntake(sender, requesterId, containerId, (IntakeRoles)(requestedRoles & (int)IntakeRoles.All),
                "settlement intake role change");
        }

        private void SetIntake(long sender, long requesterId, ZDOID containerId, IntakeRoles roles, string action)
        {
            // This path takes ownership instead of requiring it. It then needs a stationary player
            // chest, found on the instance or any of its children, including inactive ones, that
            // the requester may open and whose in-range intake is this stone's.
            if (_nview == null || !_nview.IsValid() || !CanManageRequest(sender, requesterId, action)
                || ZNetScene.instance == null || !Ownership.Take(_nview)) return;
            var instance = ZNetScene.instance.FindInstance(containerId);
            var container = (instance != null ? instance.GetComponent<Container>()
                ?? instance.GetComponentInChildren<Container>(true) : null);
            if (!ChestSortRules.IsStationaryPlayerChest(container)
                || !container.CheckAccess(requesterId)
                || SettlementIntake.WithinRange(container, requesterId) != Intake) return;
            Intake.Apply(container, roles);
        }

        /// <summary>
        /// Carries no requester, so no permission is checked; only the owner holds the alarm.
        /// </summary>
        private void RPC_SignalDefenseThreat(long sender)
        {
            if (IsNetworkOwner)
                Alarm.Hold();
        }

        /// <summary>
        /// A report that something harmed a resident of this settlement.
        /// <para/>
        /// The day is the reporter's, not the host's: a report naming another day is logged and
        /// taken as today.
        /// </summary>
        private void RPC_ReportHarm(long sender, int day, int severity)
        {
            if (!IsNetworkOwner) return;
            var today = SettlerController.CurrentRoutineDay();
            if (day != today)
            {
                Diagnostics.Log($"Innangard[morale]: a report of harm on day {day} arrived on day "
                    + $"{today}; taken as today");
                day = today;
            }
            // The severity is passed to the alarm unchanged.
            Alarm.NoteHarm(day, severity);
        }

        /// <summary>
        /// The nearest stone within 6 m of a home whose owner matches, or where either owner id is
        /// 0.
        /// </summary>
        internal static Frithstone FindFor(Vector3 home, long ownerId)
        {
            return Nearest(home, ownerId, SameFrithstone);
        }

        /// <summary>
        /// The nearest Frithstone this owner may use, at any distance.
        /// </summary>
        internal static Frithstone NearestTo(Vector3 point, long ownerId)
        {
            return Nearest(point, ownerId, float.MaxValue);
        }

        /// <summary>
        /// The nearest Frithstone within the rehome radius that may adopt a resident whose own
        /// stone is gone; none when the radius is not positive.
        /// </summary>
        internal static Frithstone AdoptionCandidateFor(Vector3 home, long ownerId)
        {
            // Uses 24 m when the config entry is absent.
            var reach = InnConfig.RehomeRadius != null ? InnConfig.RehomeRadius.Value : 24.0f;
            if (reach <= 0.0f) return null;
            return Nearest(home, ownerId, reach);
        }

        /// <summary>
        /// Whether this resident belongs to this settlement: his home lies at the stone, or no
        /// stone stands at his home and this is the stone that would adopt him.
        /// </summary>
        internal bool HomesResident(Vector3 home, long residentOwner)
        {
            // Owner ids must match unless either is 0. Example: a home 4 m from this stone is
            // home. A home 10 m away is adopted only if no stone lies within 6 m of it and this
            // stone is the nearest within the rehome radius.
            if (residentOwner != 0L && OwnerId != 0L && residentOwner != OwnerId) return false;
            if (Vector3.Distance(home, transform.position) <= SameFrithstone) return true;
            return FindFor(home, residentOwner) == null
                && AdoptionCandidateFor(home, residentOwner) == this;
        }

        /// <summary>
        /// A linear scan of Instances that skips invalid views and stones of other owners, an owner
        /// id of 0 on either side matching. A distance equal to the best so far is skipped, so
        /// among equal distances the earlier stone in the list wins; stones at 10 m and 12 m yield
        /// the one at 10 m.
        /// </summary>
        private static Frithstone Nearest(Vector3 point, long ownerId, float maxDistance)
        {
            Frithstone nearest = null;
            var best = float.MaxValue;
            for (var i = 0; i < Instances.Count; i++)
            {
                var stone = Instances[i];
                if (stone == null || stone._nview == null || !stone._nview.IsValid()) continue;
                var stoneOwner = stone.OwnerId;
                if (ownerId != 0L && stoneOwner != 0L && stoneOwner != ownerId) continue;
                var distance = Vector3.Distance(stone.transform.position, point);
                if (distance > maxDistance || distance >= best) continue;
                nearest = stone;
                best = distance;
            }
            return nearest;
        }

        /// <summary>
        /// Localizes the key, then fills its single placeholder with arg.
        /// </summary>
        private static void Message(Player player, string key, object arg)
        {
            player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize(key), arg));
        }
    }
}
