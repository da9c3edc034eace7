/*
 * Holds a settler's per-instance state and exposes its networked settings as properties. Getters
 * read the settler's ZDO, directly or through SettlerPersistence, and return fixed defaults
 * whenever the net view is not valid. Setters write only when the view is valid and
 * Ownership.Take(_nview) returns true. Helper objects such as Watch, Follower and Meals are built
 * lazily around this controller. Area tests decide whether a point belongs to the settlement.
 * MaintainHullCollisions keeps the body from colliding with the ship it rides and publishes that
 * hull's id on the settler's ZDO.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using Innangard.Jobs;
using Innangard.Trade;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        internal ZNetView _nview;
        internal Humanoid _body;
        internal SettlerAI _ai;
        internal SettlerInventory _container;
        private SettlerWatch _watch;
        /// <summary>
        /// Each helper of this kind is constructed on first read with this controller and then kept
        /// for the controller's lifetime, so every caller shares one instance.
        /// </summary>
        internal SettlerWatch Watch => _watch ?? (_watch = new SettlerWatch(this));
        private SettlerSeats _seats;
        internal SettlerSeats Seats => _seats ?? (_seats = new SettlerSeats(this));
        private SettlerFollower _follower;
        internal SettlerFollower Follower => _follower ?? (_follower = new SettlerFollower(this));
        private SettlerLook _look;
        internal SettlerLook Look => _look ?? (_look = new SettlerLook(this));
        private SettlerCompany _company;
        internal SettlerCompany Company => _company ?? (_company = new SettlerCompany(this));
        private SettlerLeisure _leisure;
        internal SettlerLeisure Leisure => _leisure ?? (_leisure = new SettlerLeisure(this));
        private SettlerMeals _meals;
        internal SettlerMeals Meals => _meals ?? (_meals = new SettlerMeals(this));
        private SettlerRest _rest;
        internal SettlerRest Rest => _rest ?? (_rest = new SettlerRest(this));
        private SettlerNeeds _needs;
        internal SettlerNeeds Needs => _needs ?? (_needs = new SettlerNeeds(this));
        private SettlerPresence _presence;
        internal SettlerPresence Presence => _presence ?? (_presence = new SettlerPresence(this));
        internal Inventory _inv;
        internal ISettlerJob _current;
        private ISettlerJob _roadCrew;
        private ISettlerJob _caravan;
        /// <summary>
        /// The next* fields are absolute Time.time deadlines; a step runs once Time.time reaches
        /// its deadline, and the step then pushes the deadline forward by its interval.
        /// </summary>
        private float _nextThink = 0f;
        private float _nextEquip = 0f;
        private float _nextSwing = 0f;
        private float _nextReclaimLog = 0f, _nextShipReclaimLog = 0f;
        internal float _nextWaitPositionComplaint = 0f;
        internal const float ThinkStep = 0.3f;
        private const float ThinkInterval = 0.3f;
        private const float EquipInterval = 2f;
        internal SettlerWork.Refusal _lastRefusal = SettlerWork.Refusal.None;
        private float _nextFrithstoneCheck = 0f;
        private const float FrithstoneCheckInterval = 5f;
        private bool _alertCached = false;
        /// <summary>
        /// The ship whose colliders currently ignore this body, or null when none;
        /// MaintainHullCollisions compares the current ship against it to decide when to swap.
        /// </summary>
        private Ship _hullIgnoredOn;
        private Ship _deckShip;
        private Vector3 _deckLocal;
        private float _nextHullMarkCheck;
        private const float DefaultSwingInterval = 1.6f;
        private float _lastTreeScan;
        private float _storageUnreachableUntil;
        private float _homeUnreachableUntil;
        private const float EnclosedRescueSeconds = 12f;
        internal GameObject _approachTarget;
        private Vector3 _approachPoint;
        private Vector3 _approachTargetPosition;
        private GameObject _storagePostTarget;
        private Vector3 _storagePostTargetPosition;
        private Vector3 _storagePost;
        private bool _storagePostValid;
        private float _storagePostExpires;
        /// <summary>
        /// Cached result of Anchors(), stamped with _anchorsTime.
        /// </summary>
        internal List<WorkAnchor> _anchors;
        private float _anchorsTime;
        private Vector3 _stuckFrom;
        private float _stuckSince;
        private Vector3 _stillFrom;
        private float _stillSince;
        /// <summary>
        /// Goal and deadline of the travel being watched for a stuck settler; null when no goal is
        /// being measured.
        /// </summary>
        private Vector3? _stuckTravelGoal;
        private float _stuckTravelUntil;
        private Vector3? _stuckMeasuredGoal;
        private const float StuckTravelGrace = 10f;
        internal bool _equipmentNormalized;
        private bool _rpcsRegistered;
        private bool _wasNetworkOwner;
        private bool _deathHandled;
        private float _nextDiag;
        private float _nextRoadTickReport;
        private bool _woundedRetreat;
        private IntentKind _producerKind;
        private string _producerSource;
        private string _producerStatus;
        private const float RetreatStandoff = 18f;
        private Vector3 _retreatPoint;
        private bool _hasRetreatPoint;
        private bool _breachCached;
        private float _nextGearRestock;
        private float _nextGearComplaint;
        private float _nextHandComplaint;
        private float _gearStorageGiveUpUntil;
        private bool _emptyHandsReported;
        /// <summary>
        /// Direction to face until _facingUntil.
        /// </summary>
        private Vector3? _facing;
        private float _facingUntil;
        internal float _blockUntil;
        private int _blocksTaken;
        private float _lastBlockedAt;
        internal float _parryUntil;
        private float _nextParryAttempt;
        private float _sneakUntil;
        private float _lastMineScan;
        internal float _lastDropScan;
        private float _nextBlacklistPrune;
        private float _lastForageScan;
        private float _lastPreyScan;
        private float _healedFraction;
        private float _lastDamageTime;
        private const float AmmoRestockInterval = 60f;
        private float _nextAmmoRestock;
        private float _ammoStorageGiveUpUntil;
        private const float MinimumVisualScale = 0.75f;
        private const float MaximumVisualScale = 1.3f;
        private static bool _unexpectedRootScaleLogged;
        /// <summary>
        /// The visual root whose scale is adjusted, with the base scale captured once so that
        /// adjustments are applied to the original size.
        /// </summary>
        private Transform _residentVisualRoot;
        private Vector3 _residentVisualBaseScale;
        private bool _residentVisualScaleCaptured;
        private float _nextMomentLine;
        private bool _wasAlerted;
        private bool _undrivenDestination;
        private bool _hasFireEscapePoint;
        private Vector3 _fireEscapePoint;
        private const float SettlementCoreRadius = 24f;
        private const float LitterCollectionMargin = 18f;
        private const int LongestName = 24;
        private const int MostOfAnyCrop = 10000;
        private ISettlerJob _proposedJob;
        private const float PostHeadroom = 1.1f;
        private const float RootedIsStuck = 20f;
        private const float WedgeShove = 2f;
        private float _nextUnstick;
        private float _rootedSince;
        private float _nextRootedReport;
        private Animator _attachBoolsOf;
        private float _animatorHeldSince;
        private const float AnimatorHoldIsStale = 3f;
        internal bool _castingLine;
        internal Ship _helmShip;
        private float _nextTookNothingReport;
        private const float StationsOfTheSettlement = 40f;
        private const float StationSetAsideSeconds = 60f;
        private float _handInGiveUpUntil;
        private float _smithCheckedAt;
        private bool _smithHere;
        internal const float PortalFollowRange = 80f;
        private float _nextWorkstationMigration;
        private const int DefaultWatchStart = 6;
        private const int DefaultWatchEnd = 22;
        private float _nextFriendlyRepair;
        private float _toolInUseUntil;
        private const float ToolInUseSeconds = 6f;
        private float _emptyHandsSince;
        private float _nextEquipRefusalReport;
        private string _lastInteractBlocker;
        private const float ChestHeight = 1.05f;
        private Vector3 _lastAsked;
        private float _lastHopAt;
        private float _ditherRunStartedAt;
        private int _ditherRun;
        private float _nextDitherReport;
        private const float DitherQuietGap = 10f;
        private bool _errandRefused;
        private const float StoragePostHold = 4f;
        private const float StoragePostMaxHold = 25f;
        private float _storagePostDeadline;
        private const float UnreachedPostMemory = 90f;
        private const float UnreachedPostRadius = 0.6f;
        private const int StoragePostFailuresBeforeGivingUp = 4;
        private const float SameFloor = 1.2f;
        private float _nextStationNote;
        private float _storagePostAskedAt;
        private float _storagePostGraceEnds;
        private const float StoragePostHuntGrace = 60f;
        private const float StoragePostResumedAfter = 3f;
        private const int StoragePostRouteQueries = 6;
        private const float FieldWorkerRunsFrom = 12f;
        private const float FireEscapeSearchRadius = 7f;
        private const float AbandonedIntentSeconds = 8f;
        private GameObject _lastCombatApproach;
        private float _nextCombatApproachReport;
        private const float AtTheFrithstone = 4f;
        private const float TooFarToWalkHome = 150f;
        private const float RescuedAgainWithin = 120f;
        private const float BelowTheHull = 1f;
        private const float AboveTheHull = 3f;
        private const float SameExchangeSeconds = 3f;
        private const float TurnDegreesPerSecond = 120f;
        private float _nextWallSwingReport;
        private const float TreeSetAsideSeconds = 20f;
        private const float DropSetAsideSeconds = 15f;
        private const float LooseWoodReach = 30f;
        private bool _litterWaiting;
        internal const float WithinAShortWalk = 12f;
        private const float UnreachableStorageSeconds = 60f;
        private float _nextOutOfReachDropNote;
        private const float CollectableReachHeight = 2.2f;
        internal const float FelledTimberMargin = 12f;
        private const float AskAgainNow = -999f;
        private float _nextAnchorDump;
        private float _nextForageReport;
        private int _forageSeen;
        private int _forageUnpickable;
        private int _forageOutside;
        private int _forageFarm;
        private int _forageNotAllowed;
        private int _forageInvalidLocation;
        internal const float GameStrayMargin = 15f;
        private const float SetAsideSeconds = 30f;
        private const float SetAsideStrikesLapse = 1200f;
        private const float LongestSetAside = 900f;
        private const float UnderfootRadius = 4f;
        private const string FarmCargoMark = "inn_farm_cargo";
        private const string SortCargoMark = "inn_sort_cargo";
        private Container _depositChoice;
        private Container _farmCargoChoice;
        private float _nextOutOfReachNote;
        private int _fullChestStreak;
        private float _fullChestStreakAt;
        private float _nextOutgrownCheck;
        private int _leftForAnotherChest;
        private const float NoHealingForSeconds = 8f;
        private bool _owesUnload;
        private float _unloadUntil;
        private float _nextGearClassReport;
        /// <summary>
        /// Picks the ship the settler is bound to: the manned helm first, then the remembered deck
        /// ship, then whatever the body stands on. As owner, it writes that hull's ZDOID, or
        /// ZDOID.None, under inn_aboard_hull. This happens when the ship changes or at most once
        /// per second, and the write is skipped when the stored id already matches. It then swaps
        /// which ship's colliders the body ignores.
        /// </summary>
        private void MaintainHullCollisions()
        {
            var body = _body;
            var ship = _helmShip != null ? _helmShip
                       : _deckShip != null ? _deckShip
                       : (body != null ? body.GetStandingOnShip() : null);
            // Only the network owner writes the mark; other peers still manage their local
            // collision pairs below.
            if (Valid && _nview.IsOwner()
                && (ship != _hullIgnoredOn || Time.time >= _nextHullMarkCheck))
            {
                _nextHullMarkCheck = Time.time + 1f;
                var sNv = ship != null ? ship.m_nview : null;
                ZDOID hullId = sNv != null && sNv.IsValid()
                    ? sNv.GetZDO().m_uid : ZDOID.None;
                if (_nview.GetZDO().GetZDOID("inn_aboard_hull") != hullId)
                    _nview.GetZDO().Set("inn_aboard_hull", hullId);
            }
            // The same ship, or still no ship, leaves the ignored pairs untouched, so the collider
            // walk does not repeat every frame.
            if (ship == _hullIgnoredOn) return;
            // Restore first: SetHullCollisions refuses to ignore new pairs while _helmIgnored
            // still holds entries. For example, stepping from ship A onto ship B re-enables every
            // A pair and then ignores the B pairs.
            SetHullCollisions(null, false);
            _hullIgnoredOn = ship;
            if (ship != null) SetHullCollisions(ship, true);
        }
        /// <summary>
        /// With ignore false, it re-enables every recorded pair and empties the list. With ignore
        /// true, it disables collisions between every non-trigger collider of the body and every
        /// non-trigger collider of the ship, including inactive children, and records each pair so
        /// it can be undone.
        /// </summary>
        private void SetHullCollisions(Ship ship, bool ignore)
        {
            if (!ignore)
            {
                // Pairs whose colliders have since been destroyed are skipped, but the list is
                // still cleared.
                foreach (var (c, s) in _helmIgnored)
                    if (c != null && s != null) Physics.IgnoreCollision(c, s, false);
                _helmIgnored.Clear();
                return;
            }
            // A non-empty list means pairs are already ignored, so a second call cannot
            // double-record. A body with 3 solid colliders on a ship with 20 records 60 pairs.
            if (ship == null || _body == null || _helmIgnored.Count > 0) return;
            foreach (Collider c in _body.GetComponentsInChildren<Collider>(true))
            {
                if (c == null || c.isTrigger) continue;
                foreach (Collider s in ship.GetComponentsInChildren<Collider>(true))
                {
                    if (s == null || s.isTrigger) continue;
                    Physics.IgnoreCollision(c, s, true);
                    _helmIgnored.Add((c, s));
                }
            }
        }
        /// <summary>
        /// True only when the route is still moving and the rescue deadline has passed; every other
        /// combination returns false.
        /// </summary>
        internal static bool ShouldDeferStuckRescueForRoute(
            bool routeMovingAlong, bool rescueDeadlineReached)
        {
            return routeMovingAlong && rescueDeadlineReached;
        }
        /// <summary>
        /// Falls back to 3.2 when the config entry is absent.
        /// </summary>
        internal static float StorageReach =>
            InnConfig.StorageReach != null ? InnConfig.StorageReach.Value : 3.2f;
        // Horizontal reach and chest height answer different questions: chests
        // on timber walkways, roofs or a second floor are rarely within 2 m of
        // the settler's ankles even when they are within arm's reach. Never
        // narrow the long-standing storage range.
        internal static float StorageVerticalReach =>
            InnConfig.StorageVerticalReach != null ? InnConfig.StorageVerticalReach.Value : 3f;
        /// <summary>
        /// Without a valid view, this reports SettlerFlags.All instead of reading the persisted
        /// mask.
        /// </summary>
        internal SettlerFlags Flags
        {
            get
            {
                if (!Valid) return SettlerFlags.All;
                return (SettlerFlags)SettlerPersistence.Of(_nview.GetZDO()).Flags;
            }
        }
        /// <summary>
        /// Zero-valued ZDOID.None means the settler belongs to no caravan. A set that fails the
        /// validity or ownership check is dropped without notice.
        /// </summary>
        internal ZDOID CaravanOf
        {
            get { return Valid ? _nview.GetZDO().GetZDOID("inn_caravan_of") : ZDOID.None; }
            set { if (Valid && Ownership.Take(_nview)) _nview.GetZDO().Set("inn_caravan_of", value); }
        }
        /// <summary>
        /// Stored as an int under inn_caravan_lane; a missing key reads as 0 cast to the lane. Only
        /// an invalid view yields Lane.Start.
        /// </summary>
        internal Innangard.Trade.Caravan.Lane CaravanLane
        {
            get
            {
                return Valid
                    ? (Innangard.Trade.Caravan.Lane)_nview.GetZDO().GetInt("inn_caravan_lane", 0)
                    : Innangard.Trade.Caravan.Lane.Start;
            }
            set
            {
                if (Valid && Ownership.Take(_nview))
                    _nview.GetZDO().Set("inn_caravan_lane", (int)value);
            }
        }
        /// <summary>
        /// 0 means the settler is on no road crew; writes follow the same ownership rule as
        /// CaravanOf.
        /// </summary>
        internal long RoadCrewOf
        {
            get { return Valid ? _nview.GetZDO().GetLong("inn_road_crew", 0L) : 0L; }
            set { if (Valid && Ownership.Take(_nview)) _nview.GetZDO().Set("inn_road_crew", value); }
        }
        /// <summary>
        /// A bit mask read by IsBorrowedRoadTool: bit 1 marks a lent chopping tool and bit 2 a lent
        /// pickaxe.
        /// </summary>
        internal int RoadBorrowedTools
        {
            get { return Valid ? _nview.GetZDO().GetInt("inn_road_borrowed", 0) : 0; }
            set { if (Valid && Ownership.Take(_nview)) _nview.GetZDO().Set("inn_road_borrowed", value); }
        }
        /// <summary>
        /// An item counts as borrowed only after the settler has left the road crew (RoadCrewOf is
        /// 0) and a lent bit is set. A settler's own trade is exempt. With tools = 3, a Miner
        /// holding a pure pickaxe fails the chop test and is exempt from the pickaxe test, so the
        /// result is false. A Farmer holding the same pickaxe gets true.
        /// </summary>
        private bool IsBorrowedRoadTool(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null || RoadCrewOf != 0L) return false;
            int tools = RoadBorrowedTools;
            if (tools == 0) return false;
            if ((tools & 1) != 0 && item.m_shared.m_damages.m_chop > 0f
                && Role != SettlerRole.Lumberjack)
                return true;
            return (tools & 2) != 0 && item.m_shared.m_damages.m_pickaxe > 0f
                && Role != SettlerRole.Miner;
        }
        /// <summary>
        /// Without a valid view, every duty is reported enabled.
        /// </summary>
        internal CaretakerDuties EnabledCaretakerDuties
        {
            get
            {
                return Valid
                    ? (CaretakerDuties)SettlerPersistence.Of(_nview.GetZDO()).CaretakerDuties
                    : CaretakerDuties.All;
            }
        }
        /// <summary>
        /// A stored value that is not a defined LumberjackWorkMode falls back to CutTrees, as does
        /// an invalid view.
        /// </summary>
        internal LumberjackWorkMode LumberjackMode
        {
            get
            {
                if (!Valid) return LumberjackWorkMode.CutTrees;
                int raw = SettlerPersistence.Of(_nview.GetZDO()).LumberjackMode;
                return System.Enum.IsDefined(typeof(LumberjackWorkMode), raw)
                    ? (LumberjackWorkMode)raw : LumberjackWorkMode.CutTrees;
            }
        }
        /// <summary>
        /// An invalid view yields "*", which CropCatalog.PermissionEnabled then interprets.
        /// </summary>
        internal string FarmerCropPermissions
        {
            get { return Valid ? SettlerPersistence.Of(_nview.GetZDO()).FarmerCrops : "*"; }
        }
        /// <summary>
        /// Only Sowing, Reaping or Both are accepted from the ZDO; any other stored value reads as
        /// Both.
        /// </summary>
        internal FarmerDuties FarmerMode
        {
            get
            {
                if (!Valid) return FarmerDuties.Both;
                var mode = (FarmerDuties)SettlerPersistence.Of(_nview.GetZDO()).FarmerMode;
                return mode == FarmerDuties.Sowing || mode == FarmerDuties.Reaping
                    || mode == FarmerDuties.Both ? mode : FarmerDuties.Both;
            }
        }
        /// <summary>
        /// These are bit tests, not equality tests, so a combined mode passes each check whose bit
        /// it carries.
        /// </summary>
        internal bool FarmerCanPlant { get { return (FarmerMode & FarmerDuties.Sowing) != 0; } }
        internal bool FarmerCanHarvest { get { return (FarmerMode & FarmerDuties.Reaping) != 0; } }
        internal bool FarmerMarkersConfigured
        {
            get { return Valid && SettlerPersistence.Of(_nview.GetZDO()).FarmerMarkersConfigured; }
        }
        private List<ZDOID> _farmerMarkerIds;
        private float _farmerMarkerIdsUntil;
        /// <summary>
        /// Returns a fresh empty list when markers are unconfigured. Otherwise it resolves the
        /// stored marker ids against the current farm markers for this home and owner, and caches
        /// the result for 2 seconds. Callers receive the cached list itself.
        /// </summary>
        internal List<ZDOID> FarmerMarkerIds
        {
            get
            {
                if (!Valid || !FarmerMarkersConfigured) return new List<ZDOID>();
                if (_farmerMarkerIds == null || Time.time >= _farmerMarkerIdsUntil)
                {
                    _farmerMarkerIds = SettlementRoutes.Resolve(
                        _nview, "inn_farmer_markers", "inn_farmer_markers_id",
                        FarmMarker.MarkersFor(Home, OwnerId).Select(SettlementRoutes.Of), "farm");
                    _farmerMarkerIdsUntil = Time.time + 2f;
                }
                return _farmerMarkerIds;
            }
        }
        /// <summary>
        /// Empty string without a valid view.
        /// </summary>
        internal string FarmerStockTargets
        {
            get { return Valid ? SettlerPersistence.Of(_nview.GetZDO()).FarmerStockTargets : string.Empty; }
        }
        internal Humanoid Char => _body;
        internal SettlerAI Ai => _ai;
        internal Inventory Inv => _inv;
        internal Vector3 Position => transform.position;
        internal Character Body => _body;
        /// <summary>
        /// The ground the settler is claiming: the active intent's destination when intents are on
        /// and one is set, otherwise where it stands now.
        /// </summary>
        internal Vector3 TakenGround
        {
            get
            {
                if (IntentsEnabled)
                {
                    var i = _intents.Active;
                    if (i.HasDestination) return i.Destination;
                }
                return Position;
            }
        }
        /// <summary>
        /// Humanoid is the agent type used when no AI component is present.
        /// </summary>
        internal Pathfinding.AgentType PathAgentType =>
            _ai != null ? _ai.m_pathAgentType : Pathfinding.AgentType.Humanoid;
        /// <summary>
        /// HomeOr returns the stored home or the current position when none is stored; an invalid
        /// view also falls back to the current position.
        /// </summary>
        internal Vector3 Home => Valid
            ? SettlerPersistence.Of(_nview.GetZDO()).HomeOr(transform.position)
            : transform.position;
        /// <summary>
        /// Never below 8 m, whatever the config says; a configured 5 becomes 8.
        /// </summary>
        internal float WorkRadius
        {
            get { return UnityEngine.Mathf.Max(8f, InnConfig.WorkRadius.Value); }
        }
        /// <summary>
        /// Three tests run in order. First, anything within min(WorkRadius, 24) of home is inside.
        /// Next, a known footprint gives the final answer. Last, the plain WorkRadius circle
        /// decides. With WorkRadius 40, a point 20 m out is inside at once. A point 30 m out is
        /// decided by the footprint when it is loaded, and otherwise counts as inside because it is
        /// within 40 m.
        /// </summary>
        internal bool InSettlementArea(Vector3 point)
        {
            if (Vector3.Distance(point, Home) <= Mathf.Min(WorkRadius, SettlementCoreRadius))
                return true;
            // Once the footprint answers, its verdict stands even for points inside the WorkRadius
            // circle.
            if (SettlementFootprint.TryContains(Home, point, out bool geometric))
                return geometric;
            // Unknown terrain during early scene load: keep the conservative
            // old radius until snapshots arrive.
            return Vector3.Distance(point, Home) <= WorkRadius;
        }

        /// <summary>
        /// Widens the settlement area for picking up items. Points beyond SettlementScanRadius, or
        /// where the footprint cannot answer, are rejected. Otherwise it probes 24 points around
        /// the candidate: 3 rings of 8 directions 45° apart. The point counts if any probe lies
        /// inside the footprint. With WorkRadius 40, the margin is 18 and the rings sit at 6, 12
        /// and 18 m.
        /// </summary>
        internal bool InSettlementCollectionArea(Vector3 point)
        {
            if (InSettlementArea(point)) return true;
            float margin;
            // Only whether the footprint can answer matters here; the point itself has already
            // failed InSettlementArea.
            if (Vector3.Distance(point, Home) > SettlementScanRadius
                || !SettlementFootprint.TryContains(Home, point, out bool inside))
                return false;
            margin = Mathf.Min(WorkRadius, LitterCollectionMargin);
            for (int ring = 1; ring <= 3; ring++)
            {
                float d = margin * ring / 3f;
                for (int slot = 0; slot < 8; slot++)
                {
                    float angle = slot * (Mathf.PI / 4f);
                    if (SettlementFootprint.ContainsPoint(
                            Home, point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * d))
                        return true;
                }
            }
            return false;
        }

        private static bool IsSettlementLitter(ItemDrop.ItemData item)
        {
            // A null item or missing shared data is never litter.
            if (item?.m_shared == null) return false;
            // Raw consumables are food, not rubbish.
            switch (item.m_shared.m_itemType)
            {
                case ItemDrop.ItemData.ItemType.Material:
                case ItemDrop.ItemData.ItemType.Misc:
                case ItemDrop.ItemData.ItemType.Trophy:
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// With the footprint enabled, the radius is WorkRadius plus the margin (8 when unset) plus
        /// 48. WorkRadius 40 gives 96 m. Without the footprint, it is WorkRadius alone.
        /// </summary>
        internal float SettlementScanRadius
            => SettlementFootprint.Enabled
                ? WorkRadius + (InnConfig.FootprintMargin != null
                    ? InnConfig.FootprintMargin.Value : 8f) + 48f
                : WorkRadius;
        /// <summary>
        /// Nearly every property here checks this first and returns a default instead of touching
        /// the ZDO.
        /// </summary>
        internal bool Valid => _nview != null && _nview.IsValid();
        /// <summary>
        /// The persisted settlement owner, 0 when none; this differs from NetworkOwnerId, which is
        /// the peer currently holding the ZDO.
        /// </summary>
        internal long OwnerId => Valid ? SettlerPersistence.Of(_nview.GetZDO()).OwnerId : 0L;
        internal bool IsRespawning
            => Valid && SettlerPersistence.Of(_nview.GetZDO()).Respawning;
        internal long SettlementOwnerId => OwnerId;
        internal long NetworkOwnerId => Valid ? _nview.GetZDO().GetOwner() : 0L;
        /// <summary>
        /// Idle is returned while the view is invalid.
        /// </summary>
        internal SettlerRole Role => Valid
            ? (SettlerRole)SettlerPersistence.Of(_nview.GetZDO()).Role
            : SettlerRole.Idle;
        internal ZDOID MyZdoid => Valid ? _nview.GetZDO().m_uid : ZDOID.None;
        internal string StableIdentity
            => Valid ? SettlerPersistence.Of(_nview.GetZDO()).Identity : string.Empty;
        internal string PanelName => DisplayName;

        internal SettlerRole CurrentRole => Role;
        /// <summary>
        /// True when the Frithstone found for this home and owner has intake for the current role,
        /// or when the ZDO holds a storage link; an invalid view has none.
        /// </summary>
        internal bool HasStorage
        {
            get
            {
                if (!Valid) return false;
                var f = Frithstone.FindFor(Home, OwnerId);
                return (f != null && f.Intake.AnyFor(CurrentRole))
                    || StorageLink.GetId(_nview.GetZDO()) != ZDOID.None;
            }
        }
        internal bool IsValidSettler => Valid;
        internal IReadOnlyList<WorkAnchor> WorkAnchors => Anchors();
        internal Vector3 HomePosition => Home;
        internal ZDOID PersistentId => MyZdoid;

        /// <summary>
        /// Builds multi-line debug text in this order: name and role label, localized status,
        /// navigation state, then threat and intent lines when present. The distance is omitted
        /// when the AI reports a negative value, and navigation shows "-" without an AI.
        /// </summary>
        internal string OverlayText()
        {
            string nav = _ai != null ? _ai.NavigationState : "-";
            float target = _ai != null ? _ai.DistanceToMoveTarget : -1f;
            string targetText = target >= 0 ? string.Format(" {0:0.0}m", target) : string.Empty;
            Character hostile = _ai != null ? _ai.CurrentHostileTarget : null;
            string threat = hostile != null ? "\n! " + hostile.m_name : string.Empty;
            string intent = IntentsEnabled ? _intents.DescribeForOverlay() : string.Empty;
            if (intent.Length > 0) intent = "\n" + intent;
            return PanelName + "  [" + RoleLabel(EffectiveRole) + "]\n"
                + Localization.instance.Localize(CurrentStatusText ?? string.Empty)
                + "\n" + nav + targetText + threat + intent;
        }

        /// <summary>
        /// None means the trait has not been resolved yet.
        /// </summary>
        private SettlerTrait _traitCache;
        /// <summary>
        /// The first non-None result is cached and never re-read. A stored trait is used when
        /// positive and defined. Otherwise one is drawn from a seed built from the identity hash
        /// XOR the ZDOID hash. Only the owner stores the drawn trait; other peers just cache it
        /// locally.
        /// </summary>
        internal SettlerTrait Trait
        {
            get
            {
                if (_traitCache != SettlerTrait.None) return _traitCache;
                if (!Valid) return SettlerTrait.None;
                var zdo = _nview.GetZDO();
                int raw = SettlerPersistence.Of(zdo).Trait;
                if (raw > 0 && System.Enum.IsDefined(typeof(SettlerTrait), raw))
                    return _traitCache = (SettlerTrait)raw;
                var drawn = SettlerTraits.FromSeed(
                    StableIdentity.GetHashCode() ^ MyZdoid.GetHashCode());
                if (_nview.IsOwner())
                    SettlerPersistence.Of(zdo).Trait = (int)drawn; // the trait is theirs for good
                return _traitCache = drawn;
            }
        }
        /// <summary>
        /// Both skill readers return 0 without a valid view.
        /// </summary>
        internal int SkillLevel(SettlerRole role)
            => Valid ? SettlerSkills.Level(_nview.GetZDO(), role) : 0;
        internal float SkillProgress(SettlerRole role)
            => Valid ? SettlerSkills.ProgressToNext(_nview.GetZDO(), role) : 0f;
        // What the settler did today, added to what they knew already.
        internal void GainWorkSkill(float amount)
        {
            // Only the owner records skill, credited to EffectiveRole. An off-shift guard
            // therefore trains Idle, and a following settler trains Follower.
            if (!Valid || !_nview.IsOwner()) return;
            var role = EffectiveRole;
            // On a true result from Gain, the new level arrives in now; the settler logs it and
            // speaks its skill-up line.
            if (SettlerSkills.Gain(_nview.GetZDO(), role, amount, out int now))
            {
                Diagnostics.Log(string.Format("Innangard[skill]: {0} reached {1} level {2}",
                    PanelName, RoleLabel(role), now));
                SayMoment("skill_up");
            }
        }
        /// <summary>
        /// Scales work by the skill level in the role the settler is actually performing.
        /// </summary>
        private float RoleSkillMultiplier
            => SettlerSkills.Multiplier(SkillLevel(EffectiveRole));
        /// <summary>
        /// Combat skill is kept under its own key rather than under a role.
        /// </summary>
        internal int CombatLevel
            => Valid ? SettlerSkills.Level(_nview.GetZDO(), "inn_skill_combat") : 0;
        internal float CombatProgress
            => Valid ? SettlerSkills.ProgressToNext(_nview.GetZDO(), "inn_skill_combat") : 0f;
        // Drawing a blade, throwing a spear, firing an arrow: that is what this
        // is.
        internal void GainCombatSkill(float amount)
        {
            if (!Valid || !_nview.IsOwner()) return;
            if (SettlerSkills.Gain(_nview.GetZDO(), "inn_skill_combat", amount, out int now))
            {
                Diagnostics.Log(string.Format("Innangard[skill]: {0} reached combat level {1}", PanelName, now));
                SayMoment("skill_up");
            }
        }
        /// <summary>
        /// A stored 0 or less means unset. Then hunters default to Ranged, and other settlers
        /// follow PreferRangedWeapons, defaulting to Melee. Stored values are shifted by one, so 1,
        /// 2 and 3 cast to 0, 1 and 2, and anything larger is clamped to 2.
        /// </summary>
        internal WeaponMode CurrentWeaponMode
        {
            get
            {
                int raw = Valid ? SettlerPersistence.Of(_nview.GetZDO()).WeaponMode : 0;
                // The old default steers clear of the ranged arc. A hunter
                // deliberately specialises in bows and crossbows.
                if (raw <= 0)
                {
                    if (Role == SettlerRole.Hunter) return WeaponMode.Ranged;
                    return InnConfig.PreferRangedWeapons != null
                        && InnConfig.PreferRangedWeapons.Value
                            ? WeaponMode.Ranged : WeaponMode.Melee;
                }
                return (WeaponMode)Mathf.Clamp(raw - 1, 0, 2);
            }
        }
        /// <summary>
        /// True only once a mode has been chosen explicitly, that is, when the stored value is
        /// positive.
        /// </summary>
        internal bool WeaponModeConfigured
            => Valid && SettlerPersistence.Of(_nview.GetZDO()).WeaponMode > 0;
        /// <summary>
        /// Id 0 means nobody is being followed; otherwise Player.GetPlayer looks the player up by
        /// that id.
        /// </summary>
        internal Player FollowedPlayer
        {
            get
            {
                if (Follower.FollowerTargetId == 0) return null;
                return Player.GetPlayer(Follower.FollowerTargetId);
            }
        }
        /// <summary>
        /// Non-null only while the role is Follower and the mode is Following; a paused follower
        /// returns null here.
        /// </summary>
        internal Player ActiveFollowTarget
        {
            get
            {
                if (Role != SettlerRole.Follower
                    || Follower.CurrentFollowerMode != FollowerMode.Following) return null;
                return FollowedPlayer;
            }
        }
        /// <summary>
        /// Any one of the three conditions frees the settler from pace matching: a threat, copying
        /// the player's run, or belonging to a caravan.
        /// </summary>
        internal bool PacingExempt =>
            ThreatMovement || Follower.FollowerCopiesPlayerRun || CaravanOf != ZDOID.None;
        private bool ThreatMovement => SettlementAlertActive
            || (_ai != null && _ai.HasHostileTarget());
        /// <summary>
        /// The five field roles move at working pace unless the settler is in a caravan, resting or
        /// sneaking.
        /// </summary>
        private bool FieldWorkerRunning =>
            // A road caravan keeps its humans together. Separate working gaits
            // are appropriate for free workers, not for an escorted convoy.
            CaravanOf == ZDOID.None && !Rest._restMovement && !IsSneaking
            && (EffectiveRole == SettlerRole.Lumberjack
                || EffectiveRole == SettlerRole.Miner
                || EffectiveRole == SettlerRole.Forager
                || EffectiveRole == SettlerRole.Hunter
                || EffectiveRole == SettlerRole.Farmer);
        internal Player PacedPlayer => ActiveFollowTarget;
        /// <summary>
        /// Walking is forced unless a threat, field work or player-pace matching permits a
        /// different gait.
        /// </summary>
        internal bool ShouldForceWalk =>
            !ThreatMovement && !FieldWorkerRunning && !Follower.FollowerMatchesPlayerPace;
        /// <summary>
        /// Rechecks at most every 0.25 s and returns the cached answer in between. The alert holds
        /// when this home's Frithstone has an alert, an attack or an active clan raid, or when
        /// SettlementAlarm reports a raid near home.
        /// </summary>
        internal bool SettlementAlertActive
        {
            get
            {
                if (Time.time - _alertCheckedAt < 0.25f) return _alertCached;
                _alertCheckedAt = Time.time;
                Vector3 center = Home;
                Frithstone f = Frithstone.FindFor(center, OwnerId);
                _alertCached = f != null && (f.Alarm.Alert || f.Alarm.UnderAttack || f.ClanRaidActive)
                    || SettlementAlarm.RaidNear(center);
                return _alertCached;
            }
        }
        /// <summary>
        /// Only players qualify, only for settlers that may join the defence, and only when this
        /// home's Frithstone lists them as clan raid attackers.
        /// </summary>
        internal bool IsRaidPlayerThreat(Character candidate)
        {
            if (!(candidate is Player player) || !MayJoinDefence) return false;
            Frithstone f = Frithstone.FindFor(Home, OwnerId);
            return f != null && f.IsClanRaidAttacker(player);
        }
        /// <summary>
        /// Active following wins, a manned helm keeps the stored role, and a guard off shift counts
        /// as Idle.
        /// </summary>
        private SettlerRole EffectiveRole
        {
            get
            {
                if (ActiveFollowTarget != null) return SettlerRole.Follower;
                if (_helmShip != null) return Role;
                return Role == SettlerRole.Guard && !Watch.IsGuardOnShift
                    ? SettlerRole.Idle : Role;
            }
        }
        /// <summary>
        /// Empty unless respawning; otherwise the persisted respawn time is formatted for display.
        /// </summary>
        internal string RespawnStatusText => !IsRespawning
            ? string.Empty
            : SettlerPresence.FormatRespawnStatus(
                SettlerPersistence.Of(_nview.GetZDO()).RespawnAt);
        /// <summary>
        /// False when there is no local player; otherwise the local player's id is checked with
        /// CanManage.
        /// </summary>
        internal bool LocalPlayerCanManage => Player.m_localPlayer != null
                                           && CanManage(Player.m_localPlayer.GetPlayerID());
    }
}
