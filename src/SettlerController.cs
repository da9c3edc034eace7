/*
 * Keeps one settler's runtime state and exposes its settings, which are read from and written to
 * the settler's networked ZDO. Most getters first check Valid and fall back to a fixed default
 * (All, CutTrees, Both, zero, ZDOID.None or the current position) when the view is gone. Setters
 * write only after Ownership.Take succeeds on the view, and otherwise drop the value silently. The
 * helper components are created lazily on first access. MaintainHullCollisions tracks which ship
 * the settler is on, publishes that hull's id, and switches collision ignoring between the body
 * and the hull through SetHullCollisions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Jobs;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        internal const float ThinkStep = 0.3f;
        private const float ThinkInterval = 0.3f;
        private const float EquipInterval = 2f;
        private const float FrithstoneCheckInterval = 5f;
        private const float DefaultSwingInterval = 1.6f;

        internal ZNetView _nview;
        internal Humanoid _body;
        internal SettlerAI _ai;
        internal SettlerInventory _container;
        SettlerWatch _watch;
        SettlerSeats _seats;
        SettlerFollower _follower;
        SettlerLook _look;
        SettlerCompany _company;
        SettlerEmotes _emotes;
        SettlerBattleCues _battle;
        SettlerWorkCues _cues;
        SettlerLeisure _leisure;
        SettlerGait _gait;
        SettlerHands _hands;
        SettlerMeals _meals;
        SettlerRest _rest;
        SettlerNeeds _needs;
        SettlerPresence _presence;
        SettlerSaga _saga;
        SettlerBonds _bonds;
        SettlerVoice _voice;
        SettlerQuirks _quirks;
        internal Inventory _inv;

        internal Innangard.Jobs.ISettlerJob _current;
        Innangard.Jobs.ISettlerJob _roadCrew;
        Innangard.Jobs.ISettlerJob _caravan;
        float _nextThink;
        float _nextEquip;
        float _nextSwing;
        float _nextReclaimLog;
        internal SettlerWork.Refusal _lastRefusal = SettlerWork.Refusal.None;
        float _nextShipReclaimLog;
        internal float _nextWaitPositionComplaint;
        Ship _hullIgnoredOn;
        Ship _deckShip;
        Vector3 _deckLocal;
        bool _deckCrew;
        float _nextHullMarkCheck;
        float _lastTreeScan;
        float _storageUnreachableUntil;
        float _homeUnreachableUntil;
        const float EnclosedRescueSeconds = 12f;

        /// <summary>
        /// True only when both inputs are true. Example: the route is still moving along but the
        /// rescue deadline is not reached gives false, because nothing is due to be deferred yet.
        /// </summary>
        internal static bool ShouldDeferStuckRescueForRoute(bool routeMovingAlong, bool rescueDeadlineReached)
            => routeMovingAlong && rescueDeadlineReached;
        internal GameObject _approachTarget;
        Vector3 _approachPoint;
        Vector3 _approachTargetPosition;
        GameObject _storagePostTarget;
        Vector3 _storagePostTargetPosition;
        Vector3 _storagePost;
        bool _storagePostValid;
        float _storagePostExpires;
        internal List<WorkAnchor> _anchors;
        float _anchorsTime;
        Vector3 _stuckFrom;
        float _stuckSince;
        Vector3 _stillFrom;
        float _stillSince;
        Vector3? _stuckTravelGoal;
        float _stuckTravelUntil;
        Vector3? _stuckMeasuredGoal;
        const float StuckTravelGrace = 10f;
        internal bool _equipmentNormalized;
        bool _rpcsRegistered;
        bool _wasNetworkOwner;
        bool _deathHandled;
        float _nextDiag;
        float _nextRoadTickReport;
        bool _woundedRetreat;
        IntentKind _producerKind;
        string _producerSource;
        string _producerStatus;
        const float RetreatStandoff = 18f;
        Vector3 _retreatPoint;
        bool _hasRetreatPoint;
        bool _breachCached;
        float _nextGearRestock;
        float _nextGearComplaint;
        float _nextHandComplaint;
        float _gearStorageGiveUpUntil;
        float _nextFrithstoneCheck;
        bool _alertCached;
        bool _alertOnlyCalledCached;
        bool _emptyHandsReported;
        Vector3? _facing;
        float _facingUntil;
        internal float _blockUntil;
        int _blocksTaken;
        float _lastBlockedAt;
        internal float _parryUntil;
        float _nextParryAttempt;
        float _sneakUntil;
        float _lastMineScan;
        internal float _lastDropScan;
        float _nextBlacklistPrune;
        float _lastForageScan;
        float _lastPreyScan;
        float _healedFraction;
        float _lastDamageTime;
        const float AmmoRestockInterval = 60f;
        float _nextAmmoRestock;
        float _ammoStorageGiveUpUntil;
        const float MinimumVisualScale = 0.75f;
        const float MaximumVisualScale = 1.3f;
        static bool _unexpectedRootScaleLogged;
        Transform _residentVisualRoot;
        Vector3 _residentVisualBaseScale;
        bool _residentVisualScaleCaptured;
        float _nextMomentLine;
        bool _wasAlerted;
        bool _undrivenDestination;
        bool _hasFireEscapePoint;
        Vector3 _fireEscapePoint;
        List<ZDOID> _farmerMarkerIds;
        float _farmerMarkerIdsUntil;
        /// <summary>
        /// Sets the inner circle that InSettlementArea accepts without consulting the footprint.
        /// The circle uses the smaller of WorkRadius and this value, so with WorkRadius 30 it is 24
        /// m.
        /// </summary>
        const float SettlementCoreRadius = 24f;
        /// <summary>
        /// Caps the probe distance in InSettlementCollectionArea. That method uses the smaller of
        /// WorkRadius and this value as its frontier.
        /// </summary>
        const float LitterCollectionMargin = 18f;
        const float UnwalledVillageRadius = 14f;
        bool _insideVillageCached;
        float _errandJogUntil;
        Vector3 _errandJogTo;
        const float ErrandJogFrom = 20f;
        const float ErrandJogUntilWithin = 8f;
        const float ErrandJogLease = 1.2f;
        const int LongestName = 24;
        const int MostOfAnyCrop = 10000;
        Innangard.Jobs.ISettlerJob _proposedJob;
        const float PostHeadroom = 1.1f;
        const float RootedIsStuck = 20f;
        const float WedgeShove = 2f;
        float _nextUnstick;
        float _rootedSince;
        float _nextRootedReport;
        Animator _attachBoolsOf;
        float _animatorHeldSince;
        const float AnimatorHoldIsStale = 3f;
        internal bool _castingLine;
        internal Ship _helmShip;
        internal const int SkirmishMost = 2;
        internal const float SkirmishRadius = 12f;
        const float SettlementSkirmishReach = 60f;
        float _nextTookNothingReport;
        const float StationsOfTheSettlement = 40f;
        const float StationSetAsideSeconds = 60f;
        float _handInGiveUpUntil;
        float _smithCheckedAt;
        bool _smithHere;
        internal const float PortalFollowRange = 80f;
        float _nextWorkstationMigration;
        const int DefaultWatchStart = 6;
        const int DefaultWatchEnd = 22;
        float _nextFriendlyRepair;
        float _toolInUseUntil;
        const float ToolInUseSeconds = 6f;
        float _bladeLatchUntil;
        float _emptyHandsSince;
        float _nextEquipRefusalReport;
        string _lastInteractBlocker;
        const float ChestHeight = 1.05f;
        Vector3 _lastAsked;
        float _lastHopAt;
        float _ditherRunStartedAt;
        int _ditherRun;
        float _nextDitherReport;
        const float DitherQuietGap = 10f;
        bool _errandRefused;
        const float StoragePostHold = 4f;
        const float StoragePostMaxHold = 25f;
        float _storagePostDeadline;
        const float UnreachedPostMemory = 90f;
        const float UnreachedPostRadius = 0.6f;
        const int StoragePostFailuresBeforeGivingUp = 4;
        const float SameFloor = 1.2f;
        float _nextStationNote;
        float _storagePostAskedAt;
        float _storagePostGraceEnds;
        const float StoragePostHuntGrace = 60f;
        const float StoragePostResumedAfter = 3f;
        const int StoragePostRouteQueries = 6;
        const float FieldWorkerRunsFrom = 12f;
        bool _boundOut;
        bool _campLeisure;
        bool _dangerBegun;
        Character _fledFrom;
        float _keepClearUntil;
        bool _fleeing;
        float _nextKeepClearReport;
        const float KeepClearRadius = 20f;
        const float KeepClearSeconds = 60f;
        const float FireEscapeSearchRadius = 7f;
        const float AbandonedIntentSeconds = 8f;
        GameObject _lastCombatApproach;
        float _nextCombatApproachReport;
        const float AtTheFrithstone = 4f;
        const float TooFarToWalkHome = 150f;
        const float RescuedAgainWithin = 120f;
        float _nextStuckExcuseReport;
        const float BelowTheHull = 1f;
        const float AboveTheHull = 3f;
        const float SameExchangeSeconds = 3f;
        const float TurnDegreesPerSecond = 120f;
        float _nextWallSwingReport;
        const int SecondaryFromLevel = 25;
        const float SecondaryShare = 0.15f;
        float _nextMineWhy;
        const float TreeSetAsideSeconds = 20f;
        const float DropSetAsideSeconds = 15f;
        const float DropOutOfReachSeconds = 300f;
        const float LooseWoodReach = 30f;
        bool _litterWaiting;
        const float GameDropReach = 100f;
        const float HunterSeesToItWithin = 40f;
        internal const float WithinAShortWalk = 12f;
        const float UnreachableStorageSeconds = 60f;
        float _nextOutOfReachDropNote;
        const float CollectableReachHeight = 2.2f;
        internal const float FelledTimberMargin = 12f;
        const float HungUpClearance = 2.5f;
        HashSet<string> _woodsForSearch;
        const float AskAgainNow = -999f;
        const float ForageFoodFirst = 0.35f;
        const float ForageDrawnFirst = 0.35f;
        const float SamePatch = 8f;
        const float SamePatchFirst = 0.6f;
        float _nextAnchorDump;
        float _nextForageReport;
        int _forageSeen;
        int _forageReady;
        int _forageUnpickable;
        int _forageOutside;
        int _forageFarm;
        int _forageNotAllowed;
        int _forageInvalidLocation;
        Character _farGame;
        float _farGameSeenAt;
        internal const float GameStrayMargin = 15f;
        const float SetAsideSeconds = 30f;
        const float SetAsideStrikesLapse = 1200f;
        const float LongestSetAside = 900f;
        const float UnderfootRadius = 4f;
        const float TellRange = 8f;
        const float TellEvery = 60f;
        float _nextTellAt;
        const float RoomCheckEvery = 10f;
        float _roomCheckedAt;
        Vector3 _lastWorkWhere;
        const float OwnWorkSeconds = 90f;
        const string FarmCargoMark = "inn_farm_cargo";
        const string SortCargoMark = "inn_sort_cargo";
        Container _depositChoice;
        Container _farmCargoChoice;
        bool _depositNowhere;
        float _nextOutOfReachNote;
        int _fullChestStreak;
        float _fullChestStreakAt;
        float _nextOutgrownCheck;
        int _leftForAnotherChest;
        const float NoHealingForSeconds = 8f;
        bool _owesUnload;
        float _unloadUntil;
        const string SpareWeaponsKey = "\u0001spare weapons";
        float _nextToolReturnNote;
        string _lastToolReturnNote;
        float _nextGearClassReport;

        /// <summary>
        /// Each helper is built on first access and the same instance is returned afterwards, so a
        /// helper that is never used is never created. Its backing field stays null until then,
        /// which means other code should go through these properties rather than the fields.
        /// </summary>
        internal SettlerWatch Watch => _watch ?? (_watch = new SettlerWatch(this));
        internal SettlerSeats Seats => _seats ?? (_seats = new SettlerSeats(this));
        internal SettlerFollower Follower => _follower ?? (_follower = new SettlerFollower(this));
        internal SettlerLook Look => _look ?? (_look = new SettlerLook(this));
        internal SettlerCompany Company => _company ?? (_company = new SettlerCompany(this));
        internal SettlerEmotes Emotes => _emotes ?? (_emotes = new SettlerEmotes(this));
        internal SettlerBattleCues Battle => _battle ?? (_battle = new SettlerBattleCues(this));
        internal SettlerWorkCues Cues => _cues ?? (_cues = new SettlerWorkCues(this));
        internal SettlerLeisure Leisure => _leisure ?? (_leisure = new SettlerLeisure(this));
        internal SettlerGait Gait => _gait ?? (_gait = new SettlerGait(this));
        internal SettlerHands Hands => _hands ?? (_hands = new SettlerHands(this));
        internal SettlerMeals Meals => _meals ?? (_meals = new SettlerMeals(this));
        internal SettlerRest Rest => _rest ?? (_rest = new SettlerRest(this));
        internal SettlerNeeds Needs => _needs ?? (_needs = new SettlerNeeds(this));
        internal SettlerPresence Presence => _presence ?? (_presence = new SettlerPresence(this));
        internal SettlerSaga Saga => _saga ?? (_saga = new SettlerSaga(this));
        internal SettlerBonds Bonds => _bonds ?? (_bonds = new SettlerBonds(this));
        /// <summary>
        /// Unlike the other helpers, the voice is constructed without a reference back to this
        /// controller.
        /// </summary>
        internal SettlerVoice Voice => _voice ?? (_voice = new SettlerVoice());
        internal SettlerQuirks Quirks => _quirks ?? (_quirks = new SettlerQuirks(this));

        /// <summary>
        /// Picks the hull in priority order: the ship being steered, then the deck ship, then
        /// whatever ship the body is standing on. It publishes that hull's id and reapplies
        /// collision ignoring only when the hull has changed.
        /// </summary>
        void MaintainHullCollisions()
        {
            Character body = _body;
            Ship hull = _helmShip != null ? _helmShip
                : _deckShip != null ? _deckShip
                : body != null ? body.GetStandingOnShip() : null;
            // Only the network owner writes the mark. A change of hull forces an immediate check,
            // and otherwise the check runs at most once per second.
            if (Valid && _nview.IsOwner() && (hull != _hullIgnoredOn || Time.time >= _nextHullMarkCheck))
            {
                _nextHullMarkCheck = Time.time + 1f;
                ZNetView hullView = hull != null ? hull.m_nview : null;
                // With no hull, or a hull whose view is invalid, the id is ZDOID.None, so stepping
                // off a ship clears the published mark.
                ZDOID hullId = hullView != null && hullView.IsValid() ? hullView.GetZDO().m_uid : ZDOID.None;
                // Compares before setting, so an unchanged hull id causes no ZDO write.
                if (_nview.GetZDO().GetZDOID("inn_aboard_hull") != hullId)
                    _nview.GetZDO().Set("inn_aboard_hull", hullId);
            }
            // When the hull is unchanged, the existing ignored pairs are kept and the collision
            // work is skipped.
            if (hull == _hullIgnoredOn) return;
            // The old pairs must be restored first. Enabling refuses to run while any recorded
            // pair remains, so skipping this step would leave the new hull colliding with the
            // settler.
            SetHullCollisions(null, false);
            _hullIgnoredOn = hull;
            if (hull != null) SetHullCollisions(hull, true);
        }

        /// <summary>
        /// With ignore false, re-enables every recorded collider pair, skipping any collider that
        /// has since been destroyed, clears the record and ignores the ship argument. With ignore
        /// true, pairs every non-trigger collider on the body with every non-trigger collider on
        /// the ship, inactive ones included. Example: 3 body colliders and 40 hull colliders make
        /// 120 recorded pairs.
        /// </summary>
        void SetHullCollisions(Ship ship, bool ignore)
        {
            if (!ignore)
            {
                foreach (var pair in _helmIgnored)
                    if (pair.Item1 != null && pair.Item2 != null)
                        Physics.IgnoreCollision(pair.Item1, pair.Item2, false);
                _helmIgnored.Clear();
                return;
            }
            // A non-empty record means pairs from an earlier hull are still applied. Returning
            // here stops a second hull's pairs from being stacked on top of them.
            if (ship == null || _body == null || _helmIgnored.Count > 0) return;
            foreach (Collider own in _body.GetComponentsInChildren<Collider>(true))
            {
                // Trigger colliders are skipped on both sides, so only solid contacts are
                // suppressed.
                if (own == null || own.isTrigger) continue;
                foreach (Collider part in ship.GetComponentsInChildren<Collider>(true))
                {
                    if (part == null || part.isTrigger) continue;
                    Physics.IgnoreCollision(own, part, true);
                    _helmIgnored.Add((own, part));
                }
            }
        }

        internal static float StorageReach
        {
            // Falls back to 3.2 when the config entry is not bound. The vertical reach below falls
            // back to 3 in the same way.
            get => InnConfig.StorageReach == null ? 3.2f : InnConfig.StorageReach.Value;
        }
        internal static float StorageVerticalReach
        {
            get => InnConfig.StorageVerticalReach == null ? 3f : InnConfig.StorageVerticalReach.Value;
        }
        internal SettlerFlags Flags
        {
            // A settler whose view is invalid reports every flag as set.
            get => !Valid ? SettlerFlags.All : (SettlerFlags)SettlerPersistence.Of(_nview.GetZDO()).Flags;
        }
        internal ZDOID CaravanOf
        {
            get => Valid ? _nview.GetZDO().GetZDOID("inn_caravan_of") : ZDOID.None;
            // Writes the caravan id together with a key derived from looking up its trade route,
            // so the two stored values are set in the same call.
            set
            {
                if (Valid && Ownership.Take(_nview))
                {
                    _nview.GetZDO().Set("inn_caravan_of", value);
                    _nview.GetZDO().Set("inn_caravan_of_key",
                        Innangard.Trade.CaravanCrew.KeyOf(Innangard.Trade.TradeRoute.ById(value)));
                }
            }
        }
        internal long CrewVoyage
        {
            get => Valid ? _nview.GetZDO().GetLong("inn_crew_voyage", 0L) : 0L;
            set { if (Valid && Ownership.Take(_nview)) _nview.GetZDO().Set("inn_crew_voyage", value); }
        }
        internal int CrewPost
        {
            // Read-only here; this member only reads the crew post and never writes it.
            get => Valid ? _nview.GetZDO().GetInt("inn_crew_post", 0) : 0;
        }
        internal Innangard.Trade.Caravan.Lane CaravanLane
        {
            get => Valid ? (Innangard.Trade.Caravan.Lane)_nview.GetZDO().GetInt("inn_caravan_lane", 0) : Innangard.Trade.Caravan.Lane.Start;
            set { if (Valid && Ownership.Take(_nview)) _nview.GetZDO().Set("inn_caravan_lane", (int)value); }
        }
        internal long RoadCrewOf
        {
            get => Valid ? _nview.GetZDO().GetLong("inn_road_crew", 0L) : 0L;
            set { if (Valid && Ownership.Take(_nview)) _nview.GetZDO().Set("inn_road_crew", value); }
        }
        internal int RoadBorrowedTools
        {
            get => Valid ? _nview.GetZDO().GetInt("inn_road_borrowed", 0) : 0;
            set { if (Valid && Ownership.Take(_nview)) _nview.GetZDO().Set("inn_road_borrowed", value); }
        }
        /// <summary>
        /// A settler currently on a road crew never counts a tool as borrowed. Bit 1 marks a
        /// borrowed chopping tool and bit 2 a borrowed pickaxe, and a tool counts as borrowed only
        /// when the role would not normally carry it. Example: with borrowed = 3, a Miner holding
        /// an axe gives true, while the same Miner holding a pickaxe gives false.
        /// </summary>
        bool IsBorrowedRoadTool(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || RoadCrewOf != 0L) return false;
            int borrowed = RoadBorrowedTools;
            if (borrowed == 0) return false;
            if ((borrowed & 1) != 0 && item.m_shared.m_damages.m_chop > 0f && Role != SettlerRole.Lumberjack) return true;
            return (borrowed & 2) != 0 && item.m_shared.m_damages.m_pickaxe > 0f && Role != SettlerRole.Miner;
        }
        internal CaretakerDuties EnabledCaretakerDuties
        {
            get => Valid ? (CaretakerDuties)SettlerPersistence.Of(_nview.GetZDO()).CaretakerDuties : CaretakerDuties.All;
        }
        /// <summary>
        /// The stored int is checked with Enum.IsDefined, so any value outside the enum reads as
        /// CutTrees rather than an undefined mode.
        /// </summary>
        internal LumberjackWorkMode LumberjackMode
        {
            get
            {
                if (!Valid) return LumberjackWorkMode.CutTrees;
                int mode = SettlerPersistence.Of(_nview.GetZDO()).LumberjackMode;
                return Enum.IsDefined(typeof(LumberjackWorkMode), mode) ? (LumberjackWorkMode)mode : LumberjackWorkMode.CutTrees;
            }
        }
        internal string FarmerCropPermissions
        {
            get => !Valid ? "*" : SettlerPersistence.Of(_nview.GetZDO()).FarmerCrops;
        }
        internal FarmerDuties FarmerMode
        {
            get
            {
                // Only the three named modes pass through. Any other stored value is treated as
                // Both.
                if (!Valid) return FarmerDuties.Both;
                var mode = (FarmerDuties)SettlerPersistence.Of(_nview.GetZDO()).FarmerMode;
                return mode == FarmerDuties.Sowing || mode == FarmerDuties.Reaping || mode == FarmerDuties.Both
                    ? mode : FarmerDuties.Both;
            }
        }
        /// <summary>
        /// These test single bits, so Both grants both duties only through the Sowing and Reaping
        /// bits it combines.
        /// </summary>
        internal bool FarmerCanPlant => (FarmerMode & FarmerDuties.Sowing) != 0;
        internal bool FarmerCanHarvest => (FarmerMode & FarmerDuties.Reaping) != 0;
        internal bool FarmerMarkersConfigured => Valid && SettlerPersistence.Of(_nview.GetZDO()).FarmerMarkersConfigured;
        /// <summary>
        /// Returns a new empty list when farm markers are not configured. Otherwise the markers for
        /// this Home and owner are resolved through SettlementRoutes and the result is cached for 2
        /// seconds. Within that window every caller gets the same list instance.
        /// </summary>
        internal List<ZDOID> FarmerMarkerIds
        {
            get
            {
                if (!Valid || !FarmerMarkersConfigured) return new List<ZDOID>();
                if (_farmerMarkerIds == null || Time.time >= _farmerMarkerIdsUntil)
                {
                    _farmerMarkerIds = SettlementRoutes.Resolve(_nview, "inn_farmer_markers", "inn_farmer_markers_id",
                        FarmMarker.MarkersFor(Home, OwnerId).Select(SettlementRoutes.Of), "farm");
                    _farmerMarkerIdsUntil = Time.time + 2f;
                }
                return _farmerMarkerIds;
            }
        }
        internal string FarmerStockTargets
        {
            get => Valid ? SettlerPersistence.Of(_nview.GetZDO()).FarmerStockTargets : string.Empty;
        }
        internal Humanoid Char => _body;
        internal SettlerAI Ai => _ai;
        internal Inventory Inv => _inv;
        internal Vector3 Position => transform.position;
        internal Character Body => _body;
        // Ground already sworn to though not yet stood on: its destination while walking.
        internal Vector3 TakenGround
        {
            get
            {
                // Falls back to the current position when intents are off or the active intent has
                // no destination.
                if (IntentsEnabled && _intents.Active.HasDestination) return _intents.Active.Destination;
                return Position;
            }
        }
        internal Pathfinding.AgentType PathAgentType => _ai != null ? _ai.m_pathAgentType : Pathfinding.AgentType.Humanoid;
        /// <summary>
        /// Uses the stored home, or the current position when none is stored or the view is
        /// invalid.
        /// </summary>
        internal Vector3 Home => Valid ? SettlerPersistence.Of(_nview.GetZDO()).HomeOr(transform.position) : transform.position;
        /// <summary>
        /// The configured radius is floored at 8 m.
        /// </summary>
        internal float WorkRadius => Mathf.Max(8f, InnConfig.WorkRadius.Value);
        /// <summary>
        /// Three stages. The core circle always counts. A known footprint decides next. Without a
        /// footprint, the plain WorkRadius circle decides. Example with WorkRadius 30: a point 20 m
        /// out is inside via the 24 m core. A point 28 m out is inside only if the footprint
        /// contains it, or, when no footprint answers, because 28 ≤ 30.
        /// </summary>
        internal bool InSettlementArea(Vector3 point)
        {
            if (Vector3.Distance(point, Home) <= Mathf.Min(WorkRadius, SettlementCoreRadius)) return true;
            if (SettlementFootprint.TryContains(Home, point, out bool inside)) return inside;
            return Vector3.Distance(point, Home) <= WorkRadius;
        }

        /// <summary>Work/duty membership extended by a short, bounded collection frontier only. Not passability.</summary>
        internal bool InSettlementCollectionArea(Vector3 point)
        {
            if (InSettlementArea(point)) return true;
            // Points beyond the scan radius are rejected, as are points where no footprint
            // answers. Reaching the probes means a footprint exists and excludes this point,
            // because a containing footprint would already have made InSettlementArea true.
            if (Vector3.Distance(point, Home) > SettlementScanRadius
                || !SettlementFootprint.TryContains(Home, point, out bool inside))
                return false;
            // Probes 3 rings of 8 bearings, 45° apart, at one, two and three thirds of the
            // frontier. Example: WorkRadius 30 gives a frontier of 18 and rings at 6, 12 and 18 m.
            // The point counts if any of the 24 probes lands inside the footprint.
            float frontier = Mathf.Min(WorkRadius, LitterCollectionMargin);
            for (int step = 1; step <= 3; step++)
            {
                float distance = frontier * step / 3f;
                for (int slot = 0; slot < 8; slot++)
                {
                    float bearing = slot * Mathf.PI / 4f;
                    Vector3 probe = point + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * distance;
                    if (SettlementFootprint.ContainsPoint(Home, probe)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only materials, trophies and misc items count. A null item, or one with no shared data,
        /// is not litter.
        /// </summary>
        static bool IsSettlementLitter(ItemDrop.ItemData item)
            => item?.m_shared != null && (item.m_shared.m_itemType is ItemDrop.ItemData.ItemType.Material
                or ItemDrop.ItemData.ItemType.Trophy or ItemDrop.ItemData.ItemType.Misc);

        /// <summary>
        /// With the footprint enabled, the radius is WorkRadius plus the margin (8 when the entry
        /// is unbound) plus 48. Example: 30 + 8 + 48 = 86 m. With the footprint disabled it is just
        /// WorkRadius.
        /// </summary>
        internal float SettlementScanRadius => SettlementFootprint.Enabled
            ? WorkRadius + (InnConfig.FootprintMargin != null ? InnConfig.FootprintMargin.Value : 8f) + 48f
            : WorkRadius;
        internal IReadOnlyList<WorkAnchor> WorkAnchors => Anchors();
        /// <summary>
        /// Nearly every settings getter here checks this first and returns its fallback when the
        /// view is missing or invalid.
        /// </summary>
        internal bool Valid => _nview != null && _nview.IsValid();
        internal long OwnerId => Valid ? SettlerPersistence.Of(_nview.GetZDO()).OwnerId : 0L;
        internal bool IsRespawning => Valid && SettlerPersistence.Of(_nview.GetZDO()).Respawning;
        internal long SettlementOwnerId => OwnerId;
        /// <summary>
        /// This is the ZDO's current network owner, which is distinct from OwnerId, the persisted
        /// settlement owner.
        /// </summary>
        internal long NetworkOwnerId => !Valid ? 0L : _nview.GetZDO().GetOwner();
        internal SettlerRole Role => !Valid ? SettlerRole.Idle : (SettlerRole)SettlerPersistence.Of(_nview.GetZDO()).Role;
        internal ZDOID MyZdoid => Valid ? _nview.GetZDO().m_uid : ZDOID.None;
        internal string StableIdentity => !Valid ? string.Empty : SettlerPersistence.Of(_nview.GetZDO()).Identity;
        internal string PanelName => DisplayName;
        internal SettlerRole CurrentRole => Role;
        internal bool HasStorage
        {
            get
            {
                // Looks up the frithstone by Home and owner on every call, with no caching.
                if (!Valid) return false;
                // The settlement's shared drop-off for this role, or the settler's linked chest.
                Frithstone fs = Frithstone.FindFor(Home, OwnerId);
                return (fs != null && fs.Intake.AnyFor(CurrentRole)) || StorageLink.GetId(_nview.GetZDO()) != ZDOID.None;
            }
        }
        internal bool IsValidSettler => Valid;
        internal Vector3 HomePosition => Home;
        internal ZDOID PersistentId => MyZdoid;
        /// <summary>
        /// Builds the overlay text line by line: name and role, the localized status, then the
        /// navigation state. The distance is appended only when it is not the -1 sentinel. The
        /// threat and intent lines are added only when present.
        /// </summary>
        internal string OverlayText()
        {
            string navigation = _ai != null ? _ai.NavigationState : "-";
            float target = _ai != null ? _ai.DistanceToMoveTarget : -1f;
            string distance = target >= 0f ? $" {target:0.0}m" : string.Empty;
            Character h = _ai != null ? _ai.CurrentHostileTarget : null;
            string threat = h != null ? "\n! " + h.m_name : string.Empty;
            string intent = IntentsEnabled ? _intents.DescribeForOverlay() : string.Empty;
            if (intent.Length != 0) intent = "\n" + intent;
            return PanelName + "  [" + RoleLabel(EffectiveRole) + "]\n"
                + Localization.instance.Localize(CurrentStatusText ?? string.Empty) + "\n"
                + navigation + distance + threat + intent;
        }
        internal SettlerTrait Trait
        {
            get
            {
                // SettlerTrait.None doubles as the not-yet-cached marker, so the lookup repeats
                // until some other trait is found.
                if (_traitCache != SettlerTrait.None) return _traitCache;
                if (!Valid) return SettlerTrait.None;
                var zdo = _nview.GetZDO();
                SettlerPersistence p = SettlerPersistence.Of(zdo);
                int stored = p.Trait;
                // A stored value is used only if it is positive and defined in the enum. Anything
                // else falls through to derivation.
                if (stored > 0 && Enum.IsDefined(typeof(SettlerTrait), stored))
                    return _traitCache = (SettlerTrait)stored;
                // Derived once from the identity and the ZDOID, then stored by the owner.
                var derived = SettlerTraits.FromSeed(StableIdentity.GetHashCode() ^ MyZdoid.GetHashCode());
                // Only the network owner persists the derived trait. Other peers derive the same
                // seed from the identity and ZDOID and cache it locally.
                if (_nview.IsOwner()) { p = SettlerPersistence.Of(zdo); p.Trait = (int)derived; }
                return _traitCache = derived;
            }
        }
        SettlerTrait _traitCache;
        internal int SkillLevel(SettlerRole role) => Valid ? SettlerSkills.Level(_nview.GetZDO(), role) : 0;
        internal float SkillProgress(SettlerRole role) => Valid ? SettlerSkills.ProgressToNext(_nview.GetZDO(), role) : 0f;
        /// <summary>
        /// Runs only on the owner. It records when and where work last happened even if no level is
        /// gained. SettlerSkills.Gain returns true on a level-up along with the new level, and the
        /// saga then records the step from level - 1 to level.
        /// </summary>
        internal void GainWorkSkill(float amount)
        {
            if (!Valid || !_nview.IsOwner()) return;
            _lastWorkAt = Time.time;
            _lastWorkWhere = transform.position;
            SettlerRole role = EffectiveRole;
            if (SettlerSkills.Gain(_nview.GetZDO(), role, amount, out int level))
            {
                Saga.NoteSkill(SettlerSaga.SkillId(role), level - 1, level);
                Diagnostics.Log($"Innangard[skill]: {PanelName} reached {RoleLabel(role)} level {level}");
                SayMoment("skill_up");
            }
        }
        /// <summary>
        /// Scales by the skill of the effective role rather than the stored Role.
        /// </summary>
        float RoleSkillMultiplier => SettlerSkills.Multiplier(SkillLevel(EffectiveRole));
        /// <summary>
        /// Combat skill is stored under its own string key, separate from the role-based skills.
        /// </summary>
        internal int CombatLevel => Valid ? SettlerSkills.Level(_nview.GetZDO(), "inn_skill_combat") : 0;
        internal float CombatProgress => Valid ? SettlerSkills.ProgressToNext(_nview.GetZDO(), "inn_skill_combat") : 0f;
    }
}
