/*
 * Drives one settler in the caretaker role through a fixed ladder of work on every tick. The
 * ladder runs: mend or hand in a broken hammer, carry on the chore in hand, put back sorting
 * cargo, empty a full pack, recover graves and loose drops, do a once-a-day round of the fires,
 * and run a survey every two seconds. The survey scores smelters, fires, dock cargo and misplaced
 * chest contents and begins the lowest-scoring offer. A chore lives in the underscore fields,
 * which Begin or NextDelivery fill and Abandon clears, and Pursue advances it through Fetch and
 * then Feed, PutAway or CollectHere. Sorting rounds hold several deliveries in _load and may
 * detour to empty nearby chests. Station claims and promised chest slots are shared with other
 * settlers and are let go in Abandon.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Keeps the settlement's workshops running: feeds its fires, fuels and loads its smelters,
    /// sorts what lies in the managed chests and on the dock into the chests it belongs in,
    /// picks up loose drops and abandoned graves, and mends a broken hammer. Each of these is a
    /// duty that can be switched off on its own.
    /// </summary>
    internal sealed class CaretakerJob : ISettlerJob
    {
        public SettlerRole Role => SettlerRole.Caretaker;

        /// <summary>How long between surveys of fires, smelters and chests.</summary>
        private const float SurveyEvery = 2f;

        /// <summary>
        /// How quiet must a stretch be before the idle report is allowed again. Saying the
        /// same thing every two seconds is what a busy log looks like, and nobody reads it.
        /// </summary>
        private const float IdleReportEvery = 15f;

        /// <summary>
        /// How long the survey may go without running before that is reported.
        /// </summary>
        private const float SurveyOverdueAfter = 30f;

        /// <summary>
        /// How long the loose-picking round may starve the survey before the survey is run at
        /// once.
        /// </summary>
        private const float SurveyForcedAfter = 20f;
        /// <summary>Whether the settler is working through the chests, seeing them through
        /// before anything else.</summary>
        private bool _tidying;
        /// <summary>Whether the last tick was spent picking up loose drops with room left in
        /// the pack.</summary>
        private bool _gathering;
        /// <summary>
        /// When the sorting run began, or last stood aside for other work.
        /// </summary>
        private float _tidyingSince;
        /// <summary>
        /// How long a sorting run keeps first claim before machines and fires are looked at
        /// first again.
        /// </summary>
        private const float TidyYieldsAfter = 300f;
        /// <summary>
        /// How long after a pickup the pack is still hauled to storage even while the survey
        /// is overdue.
        /// </summary>
        private const float CarryPickupsFor = 120f;
        /// <summary>When a loose drop was last picked up.</summary>
        private float _lastPickupAt = float.NegativeInfinity;
        /// <summary>When a fire or machine chore was last begun.</summary>
        private float _lastMachineChoreAt;
        /// <summary>How long after the last machine chore waiting litter may keep the
        /// machines and fires out of the survey.</summary>
        private const float MachinesStarveAfter = 300f;

        /// <summary>
        /// Machines are both approached and tested at MachineReach. Drawers are approached to
        /// DrawerApproach, well inside DrawerReach, so the reach test passes once the walk ends.
        /// </summary>
        private const float MachineReach = 2.8f;
        private const float MachineApproach = 2.24f;
        private const float DrawerReach = 3.55f;
        private const float DrawerApproach = 1.68f;
        /// <summary>A machine is re-fed when its fuel (or queued items) falls to this
        /// fraction of maximum, topping it up to <see cref="FilledTo"/>.</summary>
        private const float RunsLowAt = 0.35f;
        /// <summary>
        /// Worked example: with m_maxFuel 20, fuel 6 is at or below 20 × 0.35 = 7, so the smelter
        /// is offered and the amount is ceil(20 × 0.75 − 6) = 9. Fetch then brings at most
        /// MostCarriedAtOnce of those 9 per trip.
        /// </summary>
        private const float FilledTo = 0.75f;
        /// <summary>How much fuel or ore one trip fetches for a fire or machine.</summary>
        private const int MostCarriedAtOnce = 5;
        /// <summary>
        /// Pursue renews the claim for this long on every step, so the claim lapses only after the
        /// settler has stopped pursuing the chore for 45 seconds.
        /// </summary>
        private const float ClaimSeconds = 45f;
        /// <summary>
        /// Set as a delay on _surveyAt when a walk is blocked or stalls, so the next survey does
        /// not at once offer the same unreachable target again.
        /// </summary>
        private const float BlockedPathPause = 8f;
        /// <summary>
        /// Set as a delay on _surveyAt when the settler reached a supply and could withdraw
        /// nothing.
        /// </summary>
        private const float EmptyHandedPause = 5f;
        /// <summary>
        /// While a return chest is out of reach, ReturnSortingCargo holds the settler in place for
        /// this long before trying the walk again.
        /// </summary>
        private const float StorageRetryAfter = 15f;
        /// <summary>
        /// Pickup is tested with the 3D distance. StationReach and the two repair times belong to
        /// MendHammer's walk to a crafting bench and its dwell there.
        /// </summary>
        private const float PickupReach = 2.5f;
        private const float StationReach = 2.5f;
        private const float RepairDwell = 2.5f;
        private const float RepairRetryAfter = 3f;
        /// <summary>
        /// Distance counts for very little: 100 m adds only 0.1 to a score. It breaks ties between
        /// offers of the same class but cannot overturn the whole-number class terms (0 or 1 for
        /// stack room, −10 for drawers, 10 for fires, −15 and −20 biases).
        /// </summary>
        private const float RangeWeight = 0.001f;
        /// <summary>Score bias that puts items lying in a chest marked for something else
        /// ahead of other sorting.</summary>
        private const float StraysFirst = -15f;
        /// <summary>
        /// The chore in hand is the group of fields from here through _remaining. Begin and
        /// NextDelivery set them together and Abandon resets all of them; _chore == Nothing means
        /// none of the others is meaningful.
        /// </summary>
        private Chore _chore;
        private GameObject _target;
        /// <summary>
        /// The network view claimed for the current target, with the id it was claimed under.
        /// Release must use the same pair, and _claimant also keys this settler's slot promises in
        /// SettlementChores.
        /// </summary>
        private ZNetView _claimHeld;
        private ZDOID _claimant;
        /// <summary>
        /// _wantedItem is the shared item name used for inventory counts and deposits. The prefab
        /// and quality are set only for drawer deliveries and are matched against the drawer.
        /// </summary>
        private string _wantedItem;
        private string _wantedPrefab;
        private int _wantedQuality;
        /// <summary>
        /// Prefab name of the ore being loaded. It is sent with RPC_AddOre and rechecked against
        /// the smelter's conversions in TargetStillValid.
        /// </summary>
        private string _orePrefab;
        private ItemDrawerBridge.Target _drawerTarget;
        /// <summary>
        /// The drawer the current chore fetches its supply from.
        /// </summary>
        private ItemDrawerBridge.Target _sourceDrawer;
        /// <summary>
        /// Chest a sorting chore takes from. It stays null for fire and machine chores, whose
        /// supply Fetch looks up again on each call.
        /// </summary>
        private Container _sourceChest;
        /// <summary>
        /// Units still to deliver or feed. A CollectMore stop keeps it at 0, which is why Pursue
        /// exempts that chore from the zero check.
        /// </summary>
        private int _remaining;
        private ItemDrop _loose;
        /// <summary>The abandoned grave the settler is walking to recover.</summary>
        private Container _grave;
        /// <summary>
        /// Earliest time of the next survey. Zero makes the next tick survey, and the blocked and
        /// empty-handed pauses push it forward.
        /// </summary>
        private float _surveyAt;
        /// <summary>
        /// Item names already weighed in the chest being looked at.
        /// </summary>
        private static readonly System.Collections.Generic.HashSet<string> SeenThisChest =
            new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Stripped from the front of a key by Readable, in this order.
        /// </summary>
        private static readonly string[] ValheimPrefixes = { "item_", "piece_" };

        /// <summary>
        /// How many kinds of item one trip may carry for delivery.
        /// </summary>
        private const int MostKindsPerTrip = 8;

        /// <summary>
        /// How many extra chests this trip has collected from.
        /// </summary>
        private int _stopsThisTrip;

        /// <summary>
        /// How many chests one trip may pass through collecting.
        /// </summary>
        private const int MostStopsPerTrip = 6;

        /// <summary>
        /// How long a round may keep collecting from more chests while other work is waiting.
        /// </summary>
        private const float MostSecondsCollecting = 45f;
        /// <summary>
        /// Stamped by Begin. After MostSecondsCollecting, TryCollectFromAnother stops adding stops
        /// if fires are low or litter is waiting.
        /// </summary>
        private float _roundStartedAt;

        /// <summary>Counts kept for this session, so the state can be read from a dump
        /// without tailing the log.</summary>
        internal static int CargoReturns;
        /// <summary>
        /// DroppedOnTheWay counts each consignment from which something was left at a chest while
        /// collecting there. MostStopsSeen is the highest _stopsThisTrip reached this session.
        /// </summary>
        internal static int DroppedOnTheWay;
        internal static int MostStopsSeen;

        /// <summary>
        /// Score bias that puts a caravan's landed cargo on the dock ahead of other sorting.
        /// </summary>
        private const float DockFirst = -20f;

        /// <summary>
        /// Whether the survey found a dock at all.
        /// </summary>
        private bool _sawDock;

        /// <summary>
        /// Whether the dock holds landed cargo that no chest will take.
        /// </summary>
        private bool _dockStuck;
        /// <summary>How long a chest that turned something away is passed over.</summary>
        private const float RefusedFor = 60f;

        /// <summary>
        /// Set by the survey or by a failed fetch for a fire or machine. It makes the idle status
        /// show the first remembered shortage.
        /// </summary>
        private bool _sawShortage;
        private float _idleReportAt;
        /// <summary>
        /// When the survey last ran. Tick compares it against SurveyForcedAfter to force a survey,
        /// and NoteSurveyPostponed compares it against SurveyOverdueAfter to log the delay.
        /// </summary>
        private float _surveyLastRan;
        private float _postponedReportAt;
        /// <summary>
        /// Latch set once the pack is mostly full and held until nothing depositable is left.
        /// Without it, hauling would stop as soon as the pack dropped just under the mostly-full
        /// line.
        /// </summary>
        private bool _emptyingPack;
        /// <summary>
        /// Counts from the last survey or fire round, reset by ClearSurveyCounts and read by
        /// Nothing for the idle log.
        /// </summary>
        private int _sawSmelters;
        private int _sawFires;
        private int _firesOurs;
        private int _firesRunningLow;
        private int _firesUnsupplied;
        private int _sortHomeless;
        private bool _homelessAllFull;
        /// <summary>
        /// Static, so one homeless-item log line per RefusedFor is shared by every caretaker
        /// instance rather than kept per settler.
        /// </summary>
        private static float _nextHomelessReport;
        private string _shortItem;
        private string _shortFor;
        /// <summary>
        /// _repairDoneAt is 0 while no dwell is running. _repairPausedUntil keeps MendHammer from
        /// trying again right after a blocked walk.
        /// </summary>
        private float _repairDoneAt;
        private float _repairPausedUntil;
        private float _returnPausedUntil;
        /// <summary>
        /// Time of the previous tick, used to discount long gaps between ticks from the survey
        /// clock.
        /// </summary>
        private float _lastTickAt;
        /// <summary>
        /// A walk that gets no nearer for StopStallSeconds, or a fetch still under way after
        /// FetchMostSeconds, is given up. The fetch source is then set aside for
        /// FetchSetAsideSeconds.
        /// </summary>
        private const float StopStallSeconds = 20f;
        private const float FetchMostSeconds = 75f;
        private const float FetchSetAsideSeconds = 180f;
        /// <summary>
        /// State for FetchGoingNowhere: the source being walked to, when that walk began, and the
        /// closest distance reached with when it was reached.
        /// </summary>
        private GameObject _fetchFrom;
        private float _fetchSince;
        private float _fetchClosest;
        private float _fetchClosestAt;
        /// <summary>
        /// State for StoppedGettingAnywhere, kept apart from the fetch state so walking to a supply
        /// and walking to the target do not reset each other.
        /// </summary>
        private GameObject _stallStop;
        private float _stallStopClosest;
        private float _stallStopSince;
        /// <summary>How far away another chest may be to be collected from on the same trip.</summary>
        private const float NextSourceWithin = 24f;
        /// <summary>
        /// Drawer list cached for one frame by DrawersThisFrame. The frame starts at −1 so the
        /// first call always looks them up.
        /// </summary>
        private List<ItemDrawerBridge.Target> _drawers;
        /// <summary>
        /// Throttle for the stuck-dock message, at most once every 40 seconds.
        /// </summary>
        private const float DockComplaintEvery = 40f;
        private float _dockComplaintAt;
        /// <summary>
        /// Cached return chest for sorting cargo, valid only while _returnItem names the same
        /// cargo.
        /// </summary>
        private Container _returnTo;
        private string _returnItem;

        /// <summary>Every delivery aboard, with the chest it is going to.</summary>
        private readonly List<Consignment> _load = new List<Consignment>();
        /// <summary>Chests that turned something away, by instance id, with when they may be
        /// tried again.</summary>
        private readonly Dictionary<int, float> _refused = new Dictionary<int, float>();

        /// <summary>
        /// Graves that could not be reached, by instance id, with when they may be tried again.
        /// </summary>
        private readonly Dictionary<int, float> _unreachableGraves =
            new Dictionary<int, float>();
        /// <summary>The day of the last morning round of the fires.</summary>
        private int _fireRoundDay = int.MinValue;
        /// <summary>
        /// First item name a survey found with no chest to go to. Empty means none, and the idle
        /// status reads it.
        /// </summary>
        private string _homelessName = string.Empty;
        private int _drawersFrame = -1;

        /// <summary>
        /// Says, now and then, that a caravan's load is on the dock and no chest in the
        /// settlement will take any of it.
        /// </summary>
        private void SayTheDockIsStuck(SettlerController s)
        {
            // _dockStuck is recomputed by each survey after ClearSurveyCounts, so the message
            // repeats only while the stuck load stays on the dock.
            if (!_dockStuck || Time.time < _dockComplaintAt) return;
            _dockComplaintAt = Time.time + DockComplaintEvery;
            s.SetStatus("$inn_status_caretaker_dock_full");
            s.SayMoment("dock_full");
            Diagnostics.Log("Innangard[caretaker]: " + s.PanelName +
                " has a caravan's load on the dock and no chest in the settlement will take any of it");
        }

        /// <summary>
        /// Whether fires are running low or litter waits to be gathered.
        /// </summary>
        private bool OtherWorkWaiting(SettlerController s)
        {
            // Only the settlement's own fires are counted.
            return _firesRunningLow > 0 ||
                   s.CaretakerDutyEnabled(CaretakerDuties.Gathering) && s.LitterWaiting();
        }

        /// <summary>
        /// Abandon lets go of any claim left from an earlier stint. _surveyAt = 0 makes the first
        /// tick survey.
        /// </summary>
        public void Enter(SettlerController s)
        {
            Abandon();
            _refused.Clear();
            _loose = null;
            _grave = null;
            _unreachableGraves.Clear();
            _surveyAt = 0f;
            // Both clocks start at now. Left at 0, the survey would look overdue at once
            // (Time.time − 0 > 20) and machines would seem never to have been served.
            _surveyLastRan = Time.time;
            _lastMachineChoreAt = Time.time;
            _tidying = false;
            _sawShortage = false;
            _shortItem = string.Empty;
            _shortFor = string.Empty;
        }

        /// <summary>
        /// Abandon runs before the cargo hand-over, so claims and promised slots are let go while
        /// the job is still active.
        /// </summary>
        public void Exit(SettlerController s)
        {
            s.Seats.StopWaitingSit();
            Abandon();
            s.HandOverSortingCargo();
            _loose = null;
            _grave = null;
        }

        public void Tick(SettlerController s)
        {
            // A long stall between ticks is not counted against the survey.
            if (_lastTickAt > 0f && Time.time - _lastTickAt > SurveyOverdueAfter)
            {
                _surveyLastRan += Time.time - _lastTickAt;
            }
            _lastTickAt = Time.time;

            // The intake list and the chosen chest are worked out again on each tick, so chests
            // added or removed take effect at once.
            var intakeChests = s.ResolveIntakeStorages();
            // Named intake chests win; otherwise the settler's own home chest.
            var chest = intakeChests.FirstOrDefault() ?? s.ResolveStorage();

            intakeChests = Inboxes(intakeChests);

            // A broken hammer with no whole one is handed in or mended first.
            if (s.CaretakerDutyEnabled(CaretakerDuties.Mending) && s.FindHammer() == null && s.HasBrokenHammer())
            {
                s.Seats.StopWaitingSit();
                // HandInBrokenGear is tried first, and MendHammer runs only if nothing was handed
                // in. If both return false, the tick falls through to the rest of the ladder.
                if (s.HandInBrokenGear() || MendHammer(s))
                {
                    NoteSurveyPostponed(s, "mending its hammer");
                    return;
                }
            }

            // The chore in hand is carried through first - but only while it can still be
            // carried through.
            if (_chore != Chore.Nothing)
            {
                s.Seats.StopWaitingSit();
                if (!s.CaretakerDutyEnabled(DutyFor(_chore)))
                {
                    // A duty switched off mid-chore: the settler stops at once rather
                    // than walking on even though the survey would no longer send it.
                    Abandon();
                }
                else
                {
                    // Pursue is called only when a supply could exist: a chest, a drawer already
                    // chosen, the item in the pack, or a drawer holding it. Otherwise busy is
                    // false without pursuing.
                    bool busy = (chest != null || _sourceDrawer != null ||
                                 s.InventoryItemCount(_wantedItem) > 0 ||
                                ItemDrawerBridge.HasSupply(s, _wantedItem)) && Pursue(s, chest);
                    if (busy)
                    {
                        NoteSurveyPostponed(s, $"still on {_chore}");
                        return;
                    }
                    else if (CarryOn(s))
                    {
                        NoteSurveyPostponed(s, "going on with the rest of the round");
                        return;
                    }
                    else
                    {
                        Abandon();
                    }
                }
            }

            // Sorting cargo still carried goes back before anything else.
            if (!string.IsNullOrEmpty(s.FindSortingCargoName()))
            {
                s.Seats.StopWaitingSit();
                // CargoReturns goes up on every tick spent returning cargo, so it counts ticks
                // rather than trips.
                if (ReturnSortingCargo(s, chest))
                {
                    CargoReturns++;
                    NoteSurveyPostponed(s, "putting sorting cargo back");
                    return;
                }
            }

            // A mostly full pack is emptied into the settlement's chests, unless gathering
            // still has room in it.
            if (!s.HasDepositableItems()) _emptyingPack = false;
            else if (s.PackIsMostlyFull()) _emptyingPack = true;
            if (_gathering && !s.PackIsFull()) _emptyingPack = false;
            if (chest != null && _emptyingPack)
            {
                s.Seats.StopWaitingSit();
                if (s.HaulToStorage(null))
                {
                    NoteSurveyPostponed(s, "emptying its pack into the settlement's chests");
                    return;
                }
                // No chest takes what is carried: the pack is not held to go on emptying.
                _emptyingPack = false;
            }

            // Graves and loose drops are picked up only while the survey is not overdue.
            bool surveyOverdue = Time.time - _surveyLastRan > SurveyForcedAfter;
            if (!surveyOverdue && chest != null && s.CaretakerDutyEnabled(CaretakerDuties.Gathering) &&
                CollectAbandonedGrave(s)) { NoteSurveyPostponed(s, "recovering an abandoned grave"); return; }
            bool collectingLoose = !surveyOverdue && chest != null &&
                                   s.CaretakerDutyEnabled(CaretakerDuties.Gathering) && CollectLoose(s);
            // Feeds the next tick's latch: a pack still gathering with room is not forced to
            // empty.
            _gathering = collectingLoose && !s.PackIsFull();
            if (collectingLoose) { NoteSurveyPostponed(s, "picking up what was left lying about"); return; }

            // Shortly after a pickup the pack is hauled to storage even while the survey is
            // overdue.
            bool stepOutRunning = Time.time - _lastPickupAt < CarryPickupsFor;
            if ((!surveyOverdue || stepOutRunning) && chest != null && s.HasDepositableItems())
            {
                s.Seats.StopWaitingSit();
                if (s.HaulToStorage(null)) { NoteSurveyPostponed(s, "hauling what it carries to storage"); return; }
            }

            // One morning round of the fires once a day: then only a fire that is actually
            // running low is served.
            if (FireRound(s, chest)) return;

            // An overdue survey is run on this tick.
            if (surveyOverdue)
            {
                // Clearing _surveyAt makes the survey below run on this tick whatever its timer
                // says.
                _surveyAt = 0f;
                Diagnostics.Log($"Innangard[caretaker]: {s.PanelName} has not surveyed for " +
                    $"{Time.time - _surveyLastRan:0}s - the loose round stands aside for one " +
                    "tick so the fires and machines are looked at");
            }
            if (Time.time >= _surveyAt)
            {
                _surveyAt = Time.time + SurveyEvery;
                _surveyLastRan = Time.time;
                // True means Begin has set a chore. Pursue then takes its first step on the same
                // tick, so no tick is lost walking.
                if (Survey(s, chest, intakeChests))
                {
                    s.Seats.StopWaitingSit();
                    Pursue(s, chest);
                    return;
                }
            }

            // A drop already picked out keeps the settler walking toward it.
            if (surveyOverdue && _loose != null
                && _loose.m_nview != null && _loose.m_nview.IsValid())
            {
                var there = _loose.transform.position;
                s.GoTo(there, 1.2f,
                    s.DistanceTo(there) > 8f,
                    SettlerWork.TargetKind.WorkTarget);
                s.SetStatus("$inn_doing_caretaker_collect");
            }
            else
            {
                // Idle frame: nothing to carry, nothing needed, nothing to see through.
                string idle = chest == null ? "$inn_doing_no_chest"
                    : _sawShortage ? ShortageStatus()
                    : _homelessName.Length > 0
                        ? (_homelessAllFull ? "$inn_status_caretaker_home_full "
                                            : "$inn_status_caretaker_no_home ") + _homelessName
                    : "$inn_doing_caretaker_idle";
                s.Leisure.PassTheTime(idle);
            }
        }

        private bool CollectLoose(SettlerController s)
        {
            // The current drop is kept while its network view is valid; otherwise the nearest one
            // is looked up again.
            if (_loose == null || _loose.m_nview == null || !_loose.m_nview.IsValid())
            {
                _loose = s.FindNearestCaretakerDrop(SettlerWork.TargetKind.WorkTarget);
                if (_loose != null) s.Hold();
            }
            if (_loose == null) return false;

            var there = _loose.transform.position;
            // A drop another settler has claimed is left to it.
            if (!GroundClaims.Hold(_loose, s, s.DistanceTo(there))) { _loose = null; return false; }
            s.Seats.StopWaitingSit();
            if (s.DistanceTo3D(there) <= PickupReach)
            {
                s.Hold();
                // A failed pickup blacklists the drop. A successful one stamps _lastPickupAt,
                // which opens the CarryPickupsFor haul window in Tick.
                if (!s.TryPickup(_loose, false)) s.BlacklistDrop(_loose);
                else _lastPickupAt = Time.time;
                GroundClaims.Release(_loose, s);
                _loose = null;
                // Anything the pickup left behind in range is what the next trip is for.
                s.ForceDropScan();
                s.SetStatus("$inn_doing_caretaker_collect");
                return true;
            }

            // The settler is asked to run when more than 8 m away. A blocked path blacklists the
            // drop and releases its claim, so the next call picks a different one.
            s.GoTo(there, 1.2f, s.DistanceTo(there) > 8f,
                SettlerWork.TargetKind.WorkTarget);
            if (s.Ai.PathBlocked)
            {
                Diagnostics.Log($"Innangard[caretaker]: {s.PanelName} set aside " +
                    $"{_loose.m_itemData?.m_shared.m_name} " +
                    $"{s.DistanceTo(there):0.0}m away - {s.Ai.PathBlockedWhy}");
                s.BlacklistDrop(_loose);
                GroundClaims.Release(_loose, s);
                _loose = null;
                return false;
            }
            s.SetStatus("$inn_doing_caretaker_collect");
            return true;
        }

        /// <summary>
        /// Walks to the settlement's nearest abandoned grave and recovers it. A grave that
        /// cannot be reached is passed over for a while and the reason is logged once.
        /// </summary>
        private bool CollectAbandonedGrave(SettlerController s)
        {
            // Expired entries are copied to a list before removal, because removing from the
            // dictionary while enumerating it would throw.
            foreach (int dead in _unreachableGraves
                     .Where(entry => Time.time >= entry.Value)
                     .Select(entry => entry.Key)
                     .ToList())
                _unreachableGraves.Remove(dead);

            // A grave that was deactivated or lost its network view is replaced by the nearest one
            // not listed as unreachable.
            if (_grave == null || !_grave.gameObject.activeInHierarchy ||
                _grave.m_nview == null || !_grave.m_nview.IsValid())
            {
                _grave = s.Presence.FindNearestAbandonedGrave(_unreachableGraves.Keys.ToHashSet());
                if (_grave == null) return false;
            }

            var there = _grave.transform.position;
            s.Seats.StopWaitingSit();
            // While out of reach the settler keeps approaching. Only a blocked path puts the grave
            // on the unreachable list, for SurveyOverdueAfter (30 s).
            if (!s.CanReachGrave(_grave.gameObject))
            {
                s.ApproachStorage(_grave.gameObject, s.DistanceTo(there) > 8f);
                if (!s.Ai.PathBlocked) { s.SetStatus("$inn_status_recover_grave"); return true; }
                Diagnostics.Log($"Innangard[grave]: caretaker {s.PanelName} cannot reach " +
                    $"abandoned grave: {s.Ai.PathBlockedWhy}");
                _unreachableGraves[_grave.GetInstanceID()] =
                    Time.time + SurveyOverdueAfter;
                _grave = null;
                return false;
            }

            s.Hold();
            // The grave reference is cleared on success and on failure. A failed recovery returns
            // false so the tick goes on to loose drops.
            if (s.Presence.TryRecoverAbandonedGrave(_grave))
            {
                _grave = null;
                s.ForceDropScan();
                s.SetStatus("$inn_status_recover_grave");
                return true;
            }

            _grave = null;
            return false;
        }

        /// <summary>
        /// True when the walk toward whatever is being fetched is not getting anywhere: no
        /// nearer for a while, or on the way for too long. The source is then set aside.
        /// </summary>
        private bool FetchGoingNowhere(SettlerController s, GameObject source)
        {
            // Two clocks run here. _fetchClosestAt resets on progress, meaning more than 0.5 m
            // nearer or the route still moving. _fetchSince counts the whole walk. Example: 20 s
            // without progress, or 75 s in all, sets the source aside for 180 s.
            float to = Vector3.Distance(s.Position, source.transform.position);
            if (_fetchFrom != source) // a new destination
            {
                // The first call for a source only starts the clocks, so it never gives up on that
                // call.
                _fetchFrom = source;
                _fetchSince = Time.time;
                _fetchClosest = to;
                _fetchClosestAt = Time.time;
                return false;
            }
            if (to < _fetchClosest - 0.5f || s.Ai.RouteMovingAlong) // closing or re-routing: making progress
            {
                _fetchClosest = Mathf.Min(_fetchClosest, to);
                _fetchClosestAt = Time.time;
            }

            if (Time.time - _fetchClosestAt < StopStallSeconds &&
                Time.time - _fetchSince < FetchMostSeconds) return false;

            Diagnostics.Log($"Innangard[caretaker]: {s.PanelName} gave up fetching " +
                $"{_wantedItem} from {source.name} ({to:0.0}m off after " +
                $"{Time.time - _fetchSince:0}s) on {_chore}; another chest for " +
                $"{FetchSetAsideSeconds:0}s");
            s.SetAsideFor(source, FetchSetAsideSeconds);
            _fetchFrom = null;
            return true;
        }

        /// <summary>
        /// True when the walk toward the chore's target has got no nearer for a while. The
        /// clock follows the settler, not the destination.
        /// </summary>
        private bool StoppedGettingAnywhere(SettlerController s)
        {
            // Like FetchGoingNowhere but with no overall time limit. It gives up only after
            // StopStallSeconds with no progress, then clears _stallStop so the next target starts
            // fresh.
            float to = Vector3.Distance(s.Position, _target.transform.position);
            if (_stallStop != _target)
            {
                _stallStop = _target;
                _stallStopClosest = to;
                _stallStopSince = Time.time;
                return false;
            }
            if (to < _stallStopClosest - 0.5f || s.Ai.RouteMovingAlong)
            {
                _stallStopClosest = Mathf.Min(_stallStopClosest, to);
                _stallStopSince = Time.time;
                return false;
            }
            if (Time.time - _stallStopSince < StopStallSeconds) return false;
            _stallStop = null;
            return true;
        }

        /// <summary>
        /// Carries the chore in hand one step further: fetches its supply, walks to its target
        /// and does the work there. False when the chore can no longer be carried out.
        /// </summary>
        private bool Pursue(SettlerController s, Container chest)
        {
            // The claim is renewed before any check, so it stays alive on every tick the chore is
            // pursued.
            StationClaim.Renew(_claimHeld, _claimant, ClaimSeconds);
            bool collecting = _chore == Chore.CollectMore;
            if (_target == null || !_target.activeInHierarchy || !collecting && _remaining <= 0) return false;
            if (!TargetStillValid(s)) return false;

            // Supply is fetched only while the pack has none of the item. A fetch that returns
            // InHand falls through to walking to the target on the same tick.
            if (!collecting && s.InventoryItemCount(_wantedItem) <= 0)
            {
                Supply supply = Fetch(s, chest);
                if (supply == Supply.OnTheWay) return true;
                if (supply == Supply.GaveUp) return false;
            }

            // Chests (delivery and collection) use the storage reach, drawers use DrawerReach, and
            // fires and smelters use MachineReach.
            bool atStorage = _chore == Chore.SortToChest || _chore == Chore.CollectMore;
            bool inReach = _chore == Chore.SortToDrawer
                ? ItemDrawerBridge.CanReach(s, _drawerTarget, DrawerReach)
                : atStorage ? s.CanReachStorage(_target) : s.CanReachStation(_target, MachineReach);
            if (!inReach)
            {
                if (StoppedGettingAnywhere(s))
                {
                    Diagnostics.Log($"Innangard[caretaker]: {s.PanelName} got no nearer {_target.name} for " +
                        $"{StopStallSeconds:0}s ({Vector3.Distance(s.Position, _target.transform.position):0.0}m off) " +
                        $"on {_chore}; leaving that stop");
                    return false;
                }
                if (atStorage) s.ApproachStorage(_target, true);
                else if (_chore == Chore.SortToDrawer) s.Approach(_target, DrawerApproach, true);
                else s.ApproachStation(_target, MachineReach, true);
                // A blocked path delays the next survey by 8 s and returns false, so Tick hands
                // over to CarryOn or Abandon.
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    return false;
                }
                s.SetStatus(StatusFor(_chore));
                return true;
            }

            s.Hold();
            // Checked again here because the fetch earlier in this call can change what is
            // carried, which the sorting validity test depends on.
            if (!TargetStillValid(s)) return false;
            if (collecting) return CollectHere(s);
            if (!IsSorting(_chore)) return Feed(s);
            return PutAway(s);
        }

        private bool PutAway(SettlerController s)
        {
            // Chests are filled through DepositAll. Drawers go through the bridge with the prefab
            // and quality the offer named.
            int stored = _chore == Chore.SortToChest
                ? DepositAll(s, _target.GetComponent<Container>(), _wantedItem, _remaining)
                : ItemDrawerBridge.Deposit(s.Inv, _drawerTarget, _wantedItem, _wantedPrefab, _wantedQuality, _remaining);
            // A drawer that takes nothing ends the step with false. A chest that takes nothing
            // goes on to the overflow handling below.
            if (stored <= 0 && _chore != Chore.SortToChest) return false;
            if (stored > 0)
            {
                _remaining -= stored;
                s.PutAwayOutgrownAt(_target.GetComponent<Container>());
                s.SetStatus("$inn_doing_caretaker_sort");
                s.GainWorkSkill(1f);
            }
            // Worked example: 30 given, the chest takes 18. The chest is refused for 60 s, and the
            // other 12 become a consignment to the next home with its slots promised. _remaining
            // is then zeroed so this stop counts as done.
            if (_remaining > 0 && _chore == Chore.SortToChest && s.InventoryItemCount(_wantedItem) > 0)
            {
                // The chest took less than it was given: the rest goes to another chest.
                Container full = _target.GetComponent<Container>();
                Refuse(_target);
                Container other = Elsewhere(s, _wantedItem, full, out int fits, out int stackSize);
                Diagnostics.Log("Innangard[caretaker]: " + full?.name + " would not take " +
                    $"{_remaining} x {_wantedItem} - " +
                    (other != null ? "trying " + other.name + " instead" : "no other chest will have it"));
                if (other != null)
                {
                    _load.Add(new Consignment { To = other, ItemName = _wantedItem, Amount = _remaining });
                    Promise(other, _remaining, fits, stackSize);
                }
                _remaining = 0;
            }
            // A finished chest delivery may detour to empty a nearby chest. If
            // TryCollectFromAnother switched the chore to CollectMore, that stop is pursued next.
            if (_remaining <= 0 && _chore == Chore.SortToChest)
            {
                TryCollectFromAnother(s, _target.GetComponent<Container>());
                if (_chore == Chore.CollectMore) return true;
            }
            if (_remaining <= 0 && !NextDelivery(s)) Abandon();
            return true;
        }

        /// <summary>
        /// A sorting stop that could not be finished hands the rest of its load on to the
        /// next delivery of the round.
        /// </summary>
        private bool CarryOn(SettlerController s)
        {
            // Only sorting chores can carry on. The stuck chest is refused first so that neither
            // Elsewhere nor NextDelivery send anything back to it.
            if (!IsSorting(_chore)) return false;
            Container stuck = _target != null ? _target.GetComponent<Container>() : null;
            if (_target != null) Refuse(_target);
            if (_chore == Chore.SortToChest && _remaining > 0 && !string.IsNullOrEmpty(_wantedItem) &&
                s.InventoryItemCount(_wantedItem) > 0)
            {
                Container other = Elsewhere(s, _wantedItem, stuck, out int fits, out int stackSize);
                if (other != null)
                {
                    _load.Add(new Consignment { To = other, ItemName = _wantedItem, Amount = _remaining });
                    Promise(other, _remaining, fits, stackSize);
                }
            }
            if (_load.Count == 0) return false;
            Diagnostics.Log($"Innangard[caretaker]: {s.PanelName} could not finish {_chore} at " +
                $"{(stuck != null ? stuck.name : "a chest")}; going on with {_load.Count} part(s) of the round");
            // The chore is cleared before NextDelivery. NextDelivery releases the old claim itself
            // once it has taken the next one.
            _chore = Chore.Nothing;
            _remaining = 0;
            return NextDelivery(s);
        }

        private static int DepositAll(SettlerController s, Container into, string itemName, int amount)
        {
            int stored = 0;
            // Repeats while each call stores something, so partial deposits add up. Example:
            // amount 60, calls store 50 then 10, and the result is 60.
            while (stored < amount)
            {
                int more = s.DepositInventoryItem(into, itemName, amount - stored);
                if (more <= 0) break;
                stored += more;
            }
            return stored;
        }

        /// <summary>Another chest for a carried item, other than <paramref name="notThisOne"/>.</summary>
        private Container Elsewhere(SettlerController s, string itemName, Container notThisOne,
            out int fits, out int stackSize)
        {
            fits = 0;
            stackSize = 0;
            // The first unequipped carried stack of that name supplies the stack size and world
            // level. With nothing carried, the result is null and both outs stay 0.
            ItemDrop.ItemData carried = s.Inv?.GetAllItems().FirstOrDefault(item =>
                item?.m_shared != null && !item.m_equipped && item.m_shared.m_name == itemName);
            if (carried == null) return null;
            stackSize = carried.m_shared.m_maxStackSize;
            return HomeFor(s, carried, SettlementStorage.Managed(s), s.ResolveIntakeStorages(), notThisOne, out fits);
        }

        private void Refuse(GameObject chest)
        {
            if (chest == null) return;
            // Expired entries are pruned on each write, so the dictionary holds only chests still
            // within their 60 s.
            foreach (int gone in _refused
                     .Where(seen => Time.time >= seen.Value)
                     .Select(seen => seen.Key)
                     .ToList())
                _refused.Remove(gone);
            _refused[chest.GetInstanceID()] = Time.time + RefusedFor;
        }

        private bool Refused(GameObject chest)
        {
            return chest != null && _refused.TryGetValue(chest.GetInstanceID(), out float until) &&
                   Time.time < until;
        }

        /// <summary>Speaks for the slots a delivery will fill beyond the room in its stacks.</summary>
        private void Promise(Container into, int amount, int fits, int stackSize)
        {
            // Only slots beyond existing stack room are promised. Example: amount 70, fits 20,
            // stack 50 gives an overflow of 50, so 1 slot; amount 71 gives 2 slots.
            int overflow = amount - fits;
            if (into == null || overflow <= 0 || stackSize <= 0) return;
            SettlementChores.WillFill(into, Mathf.CeilToInt((float)overflow / stackSize), _claimant);
        }

        private int PromisedSlots(Container into)
        {
            return SettlementChores.SlotsSpokenFor(into, _claimant);
        }

        private void ForgetOwnReservations()
        {
            SettlementChores.Release(_claimant);
        }

        /// <summary>
        /// The nearest delivery still aboard becomes the chore. Deliveries whose chest is gone
        /// or no longer managed are dropped; one whose chest refused is sent elsewhere.
        /// </summary>
        private bool NextDelivery(SettlerController s)
        {
            Consignment last = null;
            float lastDistance = float.MaxValue;
            // Walking backward lets RemoveAt drop dead entries without skipping any. Entries for
            // gone, in-use or unmanaged chests are discarded, and refused ones are rerouted or
            // discarded.
            for (int i = _load.Count - 1; i >= 0; i--)
            {
                Consignment item = _load[i];
                if (item == null || item.Amount <= 0 ||
                    item.To == null || item.To.m_nview == null || !item.To.m_nview.IsValid() ||
                    SettlementStorage.InUse(item.To) || !SettlementStorage.IsManaged(s, item.To))
                {
                    _load.RemoveAt(i);
                    continue;
                }
                if (Refused(item.To.gameObject))
                {
                    Container other = Elsewhere(s, item.ItemName, item.To, out int fits, out int stackSize);
                    if (other == null)
                    {
                        _load.RemoveAt(i);
                        continue;
                    }
                    Promise(other, item.Amount, fits, stackSize);
                    item.To = other;
                }
                // Of the entries that survive, the one whose chest is nearest the settler becomes
                // the next stop.
                float d = Vector3.Distance(s.Position, item.Where);
                if (d < lastDistance)
                {
                    lastDistance = d;
                    last = item;
                }
            }

            if (last == null) return false;
            _load.Remove(last);

            var view = ViewOf(last.To.gameObject);
            // Another settler took this chest in the meantime: the next one in the round.
            if (view == null || !StationClaim.Take(view, s.PersistentId,
                    ClaimSeconds))
                return NextDelivery(s);
            // The previous claim is let go only after the new one is held.
            if (_claimHeld != null) StationClaim.Release(_claimHeld, _claimant);
            _claimHeld = view;
            _claimant = s.PersistentId;
            _target = last.To.gameObject;
            _chore = Chore.SortToChest;
            _wantedItem = last.ItemName;
            // A chest delivery clears the drawer fields left from any earlier chore.
            _wantedPrefab = null;
            _wantedQuality = 0;
            _drawerTarget = null;
            _remaining = last.Amount;
            Diagnostics.Log($"Innangard[caretaker]: next in the round - {_remaining} x {_wantedItem}, " +
                            $"{_load.Count} kind(s) still aboard");
            return true;
        }

        private bool Feed(SettlerController s)
        {
            // One unit per call. If nothing could be consumed the chore is kept, and the next
            // Pursue sees an empty pack and fetches again.
            if (!s.ConsumeInventoryItem(_wantedItem, out bool addFlag)) return true;
            switch (_chore)
            {
                case Chore.FeedFire:
                    _target.GetComponent<Fireplace>()?.AddFuel(1f);
                    break;
                case Chore.FuelSmelter:
                    // Fuel and ore go through RPCs on the smelter's network view. Ore is named by
                    // prefab, and the flag from ConsumeInventoryItem is sent with it.
                    ViewOn(_target.GetComponent<Smelter>())?.InvokeRPC("RPC_AddFuel");
                    break;
                case Chore.LoadSmelter:
                    ViewOn(_target.GetComponent<Smelter>())?.InvokeRPC("RPC_AddOre", _orePrefab, addFlag);
                    break;
            }
            s.GainWorkSkill(1f);
            _remaining--;
            s.SetStatus(StatusFor(_chore));
            // Example: Amount 5 is fed over five calls. The chore is abandoned on the fifth,
            // releasing the claim.
            if (_remaining <= 0) Abandon();
            return true;
        }

        /// <summary>
        /// Gets the chore's supply into the pack: from the chest being sorted, or from the
        /// settlement's storage or a drawer for fires and machines.
        /// </summary>
        private Supply Fetch(SettlerController s, Container chest)
        {
            // Sorting takes only from the offer's chest. Machines search storage on each call and
            // fall back to a drawer, keeping the current drawer while it still holds the item.
            bool sorting = IsSorting(_chore);
            Container source = sorting ? _sourceChest : SettlementStorage.FindSupply(s, chest, _wantedItem);
            if (source != null)
            {
                _sourceDrawer = null;
            }
            else if (!sorting && (_sourceDrawer == null || !_sourceDrawer.Holds(_wantedItem)))
            {
                _sourceDrawer = ItemDrawerBridge.FindSupply(s, _wantedItem);
            }
            // With nowhere to fetch from, a fire or machine chore records a shortage. Chest
            // sorting does not (see NoteShortage).
            if (source == null && _sourceDrawer == null)
            {
                NoteShortage();
                return Supply.GaveUp;
            }

            bool inReach = source != null
                ? s.CanReachStorage(source.gameObject)
                : ItemDrawerBridge.CanReach(s, _sourceDrawer, DrawerReach);
            if (!inReach)
            {
                if (FetchGoingNowhere(s, source != null ? source.gameObject : _sourceDrawer.GameObject))
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    return Supply.GaveUp;
                }
                if (source != null) s.ApproachStorage(source.gameObject, true);
                else s.Approach(_sourceDrawer.GameObject, DrawerApproach, true);
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    return Supply.GaveUp;
                }
                s.SetStatus(sorting ? "$inn_doing_caretaker_sort_fetch" : "$inn_doing_caretaker_fetch");
                return Supply.OnTheWay;
            }

            _fetchFrom = null;
            s.Hold();
            // Sorting takes everything left to deliver, while fires and machines take 1 to 5.
            // Example: _remaining 9 means 5 this trip and 4 on the next.
            int wanted = sorting ? _remaining : Mathf.Clamp(_remaining, 1, MostCarriedAtOnce);
            // Prefab and quality filters apply only when the withdrawal is headed for a drawer.
            int taken = source != null
                ? s.WithdrawAvailableFromStorage(source, _wantedItem, wanted, sorting,
                    _chore == Chore.SortToDrawer ? _wantedPrefab : null,
                    _chore == Chore.SortToDrawer ? _wantedQuality : 0)
                : ItemDrawerBridge.Withdraw(s.Inv, _sourceDrawer, _wantedItem, wanted);
            if (taken <= 0)
            {
                NoteShortage();
                _surveyAt = Time.time + EmptyHandedPause;
                s.SetStatus(sorting ? "$inn_doing_caretaker_sort" : ShortageStatus());
                return Supply.GaveUp;
            }
            // After a sorting withdrawal, other misplaced kinds in the same chest are taken along,
            // and a nearby chest may be added as a stop.
            if (sorting && source != null)
            {
                TopUp(s, source);
                TryCollectFromAnother(s, source);
            }
            return Supply.InHand;
        }

        /// <summary>
        /// With room left in the pack, a nearby chest with something out of place is emptied
        /// before the deliveries are made - unless a delivery is nearer than that chest.
        /// </summary>
        private void TryCollectFromAnother(SettlerController s, Container justEmptied)
        {
            // No detour for drawer deliveries, a mostly full pack, 8 kinds aboard or 6 stops made.
            // After 45 s, a waiting low fire or litter also stops it.
            if (_chore == Chore.SortToDrawer || s.PackIsMostlyFull() || _load.Count >= MostKindsPerTrip ||
                _stopsThisTrip >= MostStopsPerTrip ||
                Time.time - _roundStartedAt > MostSecondsCollecting && OtherWorkWaiting(s))
                return;

            List<Container> chests = SettlementStorage.Managed(s);
            List<Container> intake = Inboxes(s.ResolveIntakeStorages());
            Container nearest = null;
            float nearestDistance = float.MaxValue;
            int held = 0;
            int refused = 0;
            int inOrder = 0;
            int tooFar = 0;
            foreach (Container other in chests)
            {
                if (other == null || other == justEmptied || other == _sourceChest || TradeChest.Is(other)) continue;
                if (Refused(other.gameObject)) { refused++; continue; }
                if (!Unclaimed(s, other.gameObject)) { held++; continue; }
                float d = Vector3.Distance(s.Position, other.transform.position);
                if (d > NextSourceWithin) { tooFar++; continue; }
                // The cheap distance checks come before FindSortingOffer, which walks every item.
                // Its homeless counting still adds to the survey figures.
                if (d >= nearestDistance) continue;
                if (!FindSortingOffer(s, other, intake, chests, out Offer _, 0f, false)) { inOrder++; continue; }
                nearestDistance = d;
                nearest = other;
            }
            if (nearest == null) return;

            bool delivering = _chore == Chore.SortToChest && _remaining > 0 && _target != null;
            float nextDrop = delivering ? Vector3.Distance(s.Position, _target.transform.position) : float.MaxValue;
            foreach (Consignment item in _load)
            {
                if (item?.To != null && item.Amount > 0)
                    nextDrop = Mathf.Min(nextDrop, Vector3.Distance(s.Position, item.Where));
            }
            // The detour is taken only if the chest is strictly nearer than the current target and
            // every pending drop.
            if (nextDrop <= nearestDistance) return;

            // The delivery in hand is moved into _load so it is not lost when the chore becomes
            // CollectMore.
            if (delivering)
            {
                Container into = _target.GetComponent<Container>();
                if (into != null)
                    _load.Add(new Consignment { To = into, ItemName = _wantedItem, Amount = _remaining });
            }
            // A collection stop has no item or amount of its own. What it picks up is added by
            // TopUp.
            _wantedItem = null;
            _stopsThisTrip++;
            MostStopsSeen = Mathf.Max(MostStopsSeen, _stopsThisTrip);
            _chore = Chore.CollectMore;
            _target = nearest.gameObject;
            _sourceChest = nearest;
            _remaining = 0;
            Diagnostics.Log("Innangard[caretaker]: " + s.PanelName + " has room left; emptying " +
                $"{nearest.name} {nearestDistance:0}m away before it delivers (passed over: " +
                $"{inOrder} with nothing out of place, {held} held by somebody " +
                $"else, {refused} that turned something away, {tooFar} too far)");
        }

        /// <summary>
        /// At a chest the round collects from: whatever aboard belongs here is left, and
        /// what is out of place here is taken along.
        /// </summary>
        private bool CollectHere(SettlerController s)
        {
            Container here = _target != null ? _target.GetComponent<Container>() : null;
            if (here == null) return NextDelivery(s);

            // Drops for this chest happen only while nobody else is using it. Each consignment
            // addressed here is deposited until it is used up or a call stores nothing.
            if (!SettlementStorage.InUse(here))
            {
                for (int i = _load.Count - 1; i >= 0; i--)
                {
                    Consignment item = _load[i];
                    if (item == null || item.To != here || item.Amount <= 0) continue;
                    int left = 0;
                    int stored = s.DepositInventoryItem(here, item.ItemName, item.Amount);
                    while (stored > 0 && item.Amount > 0)
                    {
                        left += stored;
                        item.Amount -= stored;
                        stored = item.Amount > 0 ? s.DepositInventoryItem(here, item.ItemName, item.Amount) : 0;
                    }
                    // A consignment is removed once delivered or once none of its item is left
                    // aboard. A partial one keeps its reduced Amount.
                    if (item.Amount <= 0 || s.InventoryItemCount(item.ItemName) <= 0) _load.RemoveAt(i);
                    if (left > 0)
                    {
                        DroppedOnTheWay++;
                        s.GainWorkSkill(1f);
                        Diagnostics.Log($"Innangard[caretaker]: {s.PanelName} left {left} x " + item.ItemName +
                            " at " + here.name + " while collecting there");
                    }
                }
            }

            // If TopUp added nothing, the chest is refused for 60 s. That also keeps it out of
            // HomeFor and sorting offers for that time.
            int before = _load.Count;
            TopUp(s, here);
            if (_load.Count == before) Refuse(_target);
            _chore = Chore.Nothing;
            TryCollectFromAnother(s, here);
            if (_chore == Chore.CollectMore) return true;
            return NextDelivery(s);
        }

        private static List<Container> Inboxes(List<Container> intake)
        {
            return new List<Container>();
        }

        private bool HasRoomFor(Container into, ItemDrop.ItemData item)
        {
            Inventory inventory = into.GetInventory();
            if (inventory == null) return false;
            // Slots promised for this chest are taken from its empty slots. Example: 2 empty, 1
            // promised, stack 50, 10 stack space gives 10 + 50 > 0, so there is room.
            int freeSlots = Mathf.Max(0, inventory.GetEmptySlots() - PromisedSlots(into));
            return inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) +
                   freeSlots * item.m_shared.m_maxStackSize > 0;
        }

        /// <summary>
        /// Takes along, from the chest just reached, every other kind that has a better home,
        /// up to <see cref="MostKindsPerTrip"/> kinds.
        /// </summary>
        private void TopUp(SettlerController s, Container source)
        {
            Inventory inventory = source.GetInventory();
            if (inventory == null || s.Inv == null) return;
            List<Container> chests = SettlementStorage.Managed(s);
            List<Container> intake = Inboxes(s.ResolveIntakeStorages());
            // Starts at 1 so the chore's own item counts as a kind, leaving at most 7 extra kinds.
            int kinds = 1;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (kinds >= MostKindsPerTrip) break;
                // The pass stops as soon as HasSpaceForWood reports false.
                if (!s.HasSpaceForWood()) return;
                if (item?.m_shared == null || !ChestSortRules.IsSortable(item) || item.m_shared.m_name == _wantedItem) continue;
                // From the dock, only items that arrived with a caravan are taken.
                if (TradeChest.Is(source) && !Landed(item)) continue;
                Container home = HomeFor(s, item, chests, intake, source, out int fits);
                if (home == null) continue;
                // Outside intake, a kind is taken only when its home has a strictly lower
                // precision value than how this chest already holds it.
                if (!intake.Contains(source) &&
                    ChestSortRules.Precision(home, item.m_shared.m_name) >=
                    ChestSortRules.HoldsAlready(source, item.m_shared.m_name)) continue;
                // The whole count in the chest is requested. The promise and consignment use what
                // was actually taken.
                int taken = s.WithdrawAvailableFromStorage(source, item.m_shared.m_name,
                    SettlerController.CountIn(source, item.m_shared.m_name), true, null, 0);
                if (taken <= 0) continue;
                Promise(home, taken, fits, item.m_shared.m_maxStackSize);
                kinds++;
                _load.Add(new Consignment { To = home, ItemName = item.m_shared.m_name, Amount = taken });
                Diagnostics.Log($"Innangard[caretaker]: also took {taken} x {item.m_shared.m_name} " +
                                "for the same trip");
            }
        }

        /// <summary>
        /// The chest an item belongs in: the most precise mark for it with room, then a
        /// stack to join, then the nearest.
        /// </summary>
        private Container HomeFor(SettlerController s, ItemDrop.ItemData item, List<Container> chests,
            List<Container> intake, Container notThisOne, out int fits)
        {
            Container best = null;
            float bestScore = float.MaxValue;
            int bestPrecision = int.MaxValue;
            fits = 0;
            foreach (Container chest in chests)
            {
                // Intake chests, the dock, refused chests and chests claimed by others are never
                // chosen as a home.
                if (chest == notThisOne || intake.Contains(chest) || TradeChest.Is(chest) ||
                    Refused(chest.gameObject) || !Unclaimed(s, chest.gameObject)) continue;
                int precision = ChestSortRules.Precision(chest, item.m_shared.m_name);
                // int.MaxValue means the chest is not marked for the item. A chest less precise
                // than the best so far is skipped.
                if (precision == int.MaxValue || precision > bestPrecision) continue;
                Inventory inventory = chest.GetInventory();
                if (inventory == null) continue;
                int stackRoom = inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
                int freeSlots = inventory.GetEmptySlots() - PromisedSlots(chest);
                if (stackRoom + Mathf.Max(0, freeSlots) * item.m_shared.m_maxStackSize <= 0) continue;
                // Joining a stack scores 0, a fresh slot 1, plus distance. A lower precision value
                // always wins; among equals, the lower score wins. Example: two chests at
                // precision 2, the nearer one with stack room scoring 0.01 beats a slot-only one
                // at 1.005.
                float score = (stackRoom > 0 ? 0f : 1f) +
                              Vector3.Distance(s.Position, chest.transform.position) * RangeWeight;
                if (precision < bestPrecision || score < bestScore)
                {
                    bestPrecision = precision;
                    bestScore = score;
                    best = chest;
                    fits = stackRoom;
                }
            }
            return best;
        }

        private void NoteShortage()
        {
            // Chest deliveries never raise a shortage. Fires, machines and drawer sorting do.
            _sawShortage = _chore != Chore.SortToChest;
            if (_sawShortage) RememberShortage(_wantedItem, _target);
        }

        private bool TargetStillValid(SettlerController s)
        {
            // A sorting chore with nothing carried is dropped when its source is neither managed
            // nor the dock.
            if (IsSorting(_chore) && _chore != Chore.CollectMore && s.InventoryItemCount(_wantedItem) <= 0 &&
                !SettlementStorage.IsManaged(s, _sourceChest) && !TradeChest.Is(_sourceChest))
                return false;

            switch (_chore)
            {
                case Chore.SortToChest:
                {
                    Container into = _target.GetComponent<Container>();
                    return SettlementStorage.IsManaged(s, into) && into != null && into.m_nview != null &&
                           into.m_nview.IsValid() && !SettlementStorage.InUse(into);
                }
                case Chore.CollectMore:
                {
                    Container from = _target.GetComponent<Container>();
                    return SettlementStorage.IsManaged(s, from) && !SettlementStorage.InUse(from);
                }
                case Chore.SortToDrawer:
                    return _drawerTarget != null && _drawerTarget.Matches(_wantedPrefab, _wantedQuality);
                case Chore.FeedFire:
                {
                    Fireplace fire = _target.GetComponent<Fireplace>();
                    ZNetView view = ViewOn(fire);
                    // Fuel is rounded up. Example: max 10, fuel 9.2, ceil 10 is not below 10, so
                    // the fire counts as full.
                    return fire != null && view != null && view.IsValid() &&
                           Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) < fire.m_maxFuel;
                }
                case Chore.FuelSmelter:
                {
                    Smelter smelter = _target.GetComponent<Smelter>();
                    ZNetView view = ViewOn(smelter);
                    // Valid while at least one whole unit of fuel still fits.
                    return smelter != null && view != null && view.IsValid() &&
                           view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= smelter.m_maxFuel - 1f;
                }
                case Chore.LoadSmelter:
                {
                    Smelter smelter = _target.GetComponent<Smelter>();
                    ZNetView view = ViewOn(smelter);
                    // Valid while the queue is below m_maxOre and the ore prefab is still among
                    // the smelter's conversions.
                    if (smelter == null || view == null || !view.IsValid() ||
                        view.GetZDO().GetInt(ZDOVars.s_queued, 0) >= smelter.m_maxOre)
                        return false;
                    return smelter.m_conversion.Any(c =>
                        c != null && c.m_from != null && c.m_from.gameObject.name == _orePrefab);
                }
                default:
                    return false;
            }
        }

        /// <summary>
        /// Looks over the chests, machines, fires and the dock and begins the best chore
        /// found. A sorting run keeps first claim for <see cref="TidyYieldsAfter"/>; waiting
        /// litter keeps machines and fires out for <see cref="MachinesStarveAfter"/> after the
        /// last machine chore.
        /// </summary>
        private bool Survey(SettlerController s, Container chest, List<Container> intake)
        {
            intake = Inboxes(intake);
            // Counts and shortage fields start empty, so the idle report and status describe this
            // survey only.
            ClearSurveyCounts();
            if (chest == null && ItemDrawerBridge.FindTargets(s).Count == 0)
            {
                ReportIdle(s, "no intake chest, no storage and no drawers");
                return false;
            }

            Offer best = default(Offer);
            bool found = false;
            List<Container> chests = SettlementStorage.Managed(s);
            // tidyingTooLong lets machines and fires be weighed before the chests once a run
            // passes 300 s. gatheringFirst keeps them out while litter waits and a machine chore
            // ran within 300 s.
            bool tidyingTooLong = _tidying && Time.time - _tidyingSince >= TidyYieldsAfter;
            bool gatheringFirst = s.CaretakerDutyEnabled(CaretakerDuties.Gathering) && s.LitterWaiting() &&
                                  Time.time - _lastMachineChoreAt < MachinesStarveAfter;
            bool tidiedFirst = false;
            // While the run has first claim, tidying is weighed before machines. Finding nothing
            // ends the run and logs its length.
            if (!tidyingTooLong)
            {
                tidiedFirst = true;
                ConsiderTidying(s, intake, chests, ref best, ref found);
                if (!found && _tidying)
                {
                    _tidying = false;
                    Diagnostics.Log("Innangard[caretaker]: " + s.PanelName + " has the chests in order " +
                        $"after {Time.time - _tidyingSince:0}s");
                }
            }

            foreach (Smelter smelter in SceneObjectCache.Get<Smelter>(1f))
            {
                // Once anything is found, every remaining smelter is passed over, so the
                // settlement-owned smelters the survey looked at count toward _sawSmelters only
                // until the first find.
                if (found || gatheringFirst || !IsOurs(s, smelter) || !Unclaimed(s, smelter.gameObject)) continue;
                _sawSmelters++;
                ZNetView view = ViewOn(smelter);
                if (view == null || !view.IsValid()) continue;
                ZDO zdo = view.GetZDO();
                float range = Vector3.Distance(s.Position, smelter.transform.position);
                ConsiderSmelterFuel(s, chests, smelter, zdo, range, ref best, ref found);
                ConsiderSmelterOre(s, chests, smelter, zdo, range, ref best, ref found);
            }

            if (!found && !gatheringFirst && s.CaretakerDutyEnabled(CaretakerDuties.Fires))
                ConsiderFires(s, chests, ref best, ref found);

            // The dock is weighed even after another offer was found. Its −20 bias lets landed
            // cargo win over most other offers through Prefer.
            if (s.CaretakerDutyEnabled(CaretakerDuties.Sorting))
            {
                foreach (Container dock in TradeChest.Of(Frithstone.FindFor(s.Home, s.OwnerId)))
                {
                    _sawDock = true;
                    if (FindSortingOffer(s, dock, intake, chests, out Offer landed, DockFirst, true))
                        Prefer(ref best, ref found, landed);
                    else if (Landed(dock) > 0)
                        _dockStuck = true;
                }
            }

            // A run that has yielded is weighed only after machines and fires found nothing.
            if (!found && !tidiedFirst) ConsiderTidying(s, intake, chests, ref best, ref found);
            SayTheDockIsStuck(s);
            if (!found) ReportIdle(s, Nothing(s, intake));
            // Begin can still refuse the offer, in which case this survey begins nothing.
            return found && Begin(s, best);
        }

        private void ConsiderTidying(SettlerController s, List<Container> intake, List<Container> chests,
            ref Offer best, ref bool found)
        {
            // Intake chests are weighed first and every other managed chest after, with no bias.
            if (!s.CaretakerDutyEnabled(CaretakerDuties.Sorting)) return;
            foreach (Container inbox in intake)
            {
                if (FindSortingOffer(s, inbox, intake, chests, out Offer offer, 0f, false))
                    Prefer(ref best, ref found, offer);
            }
            foreach (Container other in chests)
            {
                if (!intake.Contains(other) && FindSortingOffer(s, other, intake, chests, out Offer offer, 0f, false))
                    Prefer(ref best, ref found, offer);
            }
        }

        private void ConsiderSmelterFuel(SettlerController s, List<Container> chests, Smelter smelter, ZDO zdo,
            float range, ref Offer best, ref bool found)
        {
            if (!s.CaretakerDutyEnabled(CaretakerDuties.MachineFuel) || smelter.m_maxFuel <= 0 ||
                smelter.m_fuelItem == null)
                return;
            float fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // Fuel at or below 35% of maximum qualifies. The score is 0 for an empty smelter,
            // otherwise 1 plus the fill fraction, so empty smelters come first.
            if (fuel > smelter.m_maxFuel * RunsLowAt) return;
            string fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            if (!SettlementStorage.HasSupply(s, chests, fuelName))
            {
                _sawShortage = true;
                RememberShortage(fuelName, smelter.gameObject, smelter.m_fuelItem.gameObject.name);
                return;
            }
            Prefer(ref best, ref found, new Offer
            {
                Target = smelter.gameObject,
                Kind = Chore.FuelSmelter,
                ItemName = fuelName,
                Amount = Mathf.Max(1, Mathf.CeilToInt(smelter.m_maxFuel * FilledTo - fuel)),
                Score = (fuel <= 0f ? 0f : 1f + fuel / smelter.m_maxFuel) + range * RangeWeight
            });
        }

        private void ConsiderSmelterOre(SettlerController s, List<Container> chests, Smelter smelter, ZDO zdo,
            float range, ref Offer best, ref bool found)
        {
            if (!s.CaretakerDutyEnabled(CaretakerDuties.MachineInput) || smelter.m_maxOre <= 0 ||
                smelter.m_conversion == null || smelter.m_conversion.Count == 0)
                return;
            // Example: m_maxOre 10, queued 3 (at most 3.5). The amount is ceil(7.5) − 3 = 5 and
            // the score 1.25 + 0.3 plus distance.
            int queued = zdo.GetInt(ZDOVars.s_queued, 0);
            if (queued > smelter.m_maxOre * RunsLowAt) return;

            // What is already queued is topped up with the same; otherwise any ore in store.
            string alreadyQueued = queued > 0 ? zdo.GetString(ZDOVars.s_item0, "") : string.Empty;
            Smelter.ItemConversion conversion = !string.IsNullOrEmpty(alreadyQueued)
                ? smelter.m_conversion.FirstOrDefault(c =>
                    c != null && c.m_from != null && c.m_from.gameObject.name == alreadyQueued)
                : smelter.m_conversion.FirstOrDefault(c =>
                    c != null && c.m_from != null &&
                    SettlementStorage.HasSupply(s, chests, c.m_from.m_itemData.m_shared.m_name));
            // No usable conversion: the first conversion's ore is named in the shortage.
            if (conversion?.m_from == null)
            {
                _sawShortage = true;
                Smelter.ItemConversion any = smelter.m_conversion.FirstOrDefault(c => c != null && c.m_from != null);
                RememberShortage(any?.m_from?.m_itemData?.m_shared?.m_name, smelter.gameObject,
                    any?.m_from?.gameObject.name);
                return;
            }

            string oreName = conversion.m_from.m_itemData.m_shared.m_name;
            // The queued-ore path was chosen without a supply check, so supply is checked here.
            if (!SettlementStorage.HasSupply(s, chests, oreName))
            {
                _sawShortage = true;
                RememberShortage(oreName, smelter.gameObject, conversion.m_from.gameObject.name);
                return;
            }
            string product = conversion.m_to?.m_itemData?.m_shared?.m_name;
            // Loading is skipped when production reports no more of the product wanted.
            if (!string.IsNullOrEmpty(product) && !SettlementProduction.WantsMore(s, product, out bool _)) return;

            Prefer(ref best, ref found, new Offer
            {
                Target = smelter.gameObject,
                Kind = Chore.LoadSmelter,
                ItemName = oreName,
                OrePrefab = conversion.m_from.gameObject.name,
                Amount = Mathf.Max(1, Mathf.CeilToInt(smelter.m_maxOre * FilledTo) - queued),
                Score = (queued <= 0 ? 0.25f : 1.25f + queued / (float)smelter.m_maxOre) + range * RangeWeight
            });
        }

        private void ConsiderFires(SettlerController s, List<Container> chests, ref Offer best, ref bool found)
        {
            foreach (Fireplace fire in SceneObjectCache.Get<Fireplace>(1f))
            {
                // _sawFires counts every fire in the cache before any filter. _firesOurs counts
                // only the settlement's refillable ones with a valid view.
                _sawFires++;
                if (!IsOurs(s, fire) || !Unclaimed(s, fire.gameObject) || fire.m_infiniteFuel ||
                    !fire.m_canRefill || fire.m_fuelItem == null || fire.m_maxFuel <= 0f)
                    continue;
                ZNetView view = ViewOn(fire);
                if (view == null || !view.IsValid()) continue;
                _firesOurs++;
                float fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                if (fuel > fire.m_maxFuel * RunsLowAt) continue;
                _firesRunningLow++;
                string fuelName = fire.m_fuelItem.m_itemData.m_shared.m_name;
                if (!SettlementStorage.HasSupply(s, chests, fuelName))
                {
                    _firesUnsupplied++;
                    _sawShortage = true;
                    RememberShortage(fuelName, fire.gameObject, fire.m_fuelItem.gameObject.name);
                    continue;
                }
                float range = Vector3.Distance(s.Position, fire.transform.position);
                Prefer(ref best, ref found, new Offer
                {
                    Target = fire.gameObject,
                    Kind = Chore.FeedFire,
                    ItemName = fuelName,
                    Amount = Mathf.Max(1, Mathf.CeilToInt(fire.m_maxFuel * FilledTo - fuel)),
                    Score = 10f + fuel / fire.m_maxFuel + range * RangeWeight
                });
            }
        }

        private List<ItemDrawerBridge.Target> DrawersThisFrame(SettlerController s)
        {
            // Drawer lookup runs once per frame at most, however many chests FindSortingOffer
            // weighs in that frame.
            if (_drawers == null || _drawersFrame != Time.frameCount)
            {
                _drawers = ItemDrawerBridge.FindTargets(s);
                _drawersFrame = Time.frameCount;
            }
            return _drawers;
        }

        /// <summary>
        /// The best sorting chore out of one chest: each kind in it that belongs in a drawer,
        /// or in a chest marked more precisely for it than this one, with room there. Kinds
        /// with nowhere to go are counted and reported.
        /// </summary>
        private bool FindSortingOffer(SettlerController s, Container inbox, List<Container> intake,
            List<Container> chests, out Offer offer, float bias = 0f, bool landedOnly = false)
        {
            offer = default(Offer);
            Inventory inventory = inbox?.GetInventory();
            // A chest someone is using offers nothing this time.
            if (inventory == null || SettlementStorage.InUse(inbox)) return false;

            bool found = false;
            // A marked chest that is not a catch-all gets the −15 stray bias, so items in a chest
            // marked for something else are moved first.
            float strays = !intake.Contains(inbox) && ChestSortRules.WasToldWhatItHolds(inbox) &&
                           !ChestSortRules.IsCatchAll(inbox) ? StraysFirst : 0f;
            List<ItemDrawerBridge.Target> drawers = DrawersThisFrame(s);
            bool homeless = false;
            // Static and cleared per chest, so each kind is weighed once per chest however many
            // stacks it has.
            SeenThisChest.Clear();
            string homelessName = string.Empty;
            int homelessFull = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item == null || item.m_stack <= 0 || item.m_equipped || !ChestSortRules.IsSortable(item)) continue;
                if (landedOnly && !Landed(item)) continue;
                if (!SeenThisChest.Add(item.m_shared.m_name)) continue;
                // Intake chests hold nothing by mark (int.MaxValue), so everything in them is out
                // of place.
                int heldHere = intake.Contains(inbox)
                    ? int.MaxValue
                    : ChestSortRules.HoldsAlready(inbox, item.m_shared.m_name);
                bool belongsHere = heldHere != int.MaxValue;
                // Kinds the settler already carries are skipped, so an offer never mixes with
                // cargo of the same name.
                if (s.InventoryItemCount(item.m_shared.m_name) > 0) continue;
                // Units other settlers are already taking from this chest are subtracted.
                int available = SettlerController.CountIn(inbox, item.m_shared.m_name) -
                                SettlementChores.BeingTakenFrom(inbox, item.m_shared.m_name, s.PersistentId);
                if (available <= 0) continue;

                bool placed = false;
                foreach (ItemDrawerBridge.Target drawer in drawers)
                {
                    // Only kinds that do not belong in this chest go to a drawer, scored with −10.
                    if (belongsHere || !ItemDrawerBridge.CanStore(item, drawer) || !Unclaimed(s, drawer.GameObject)) continue;
                    placed = true;
                    Prefer(ref offer, ref found, new Offer
                    {
                        Target = drawer.GameObject,
                        From = inbox,
                        Drawer = drawer,
                        Kind = Chore.SortToDrawer,
                        ItemName = item.m_shared.m_name,
                        ItemPrefab = item.m_dropPrefab.name,
                        ItemQuality = item.m_quality,
                        Amount = Mathf.Min(item.m_stack, available),
                        Score = bias + strays - 10f + Vector3.Distance(s.Position, drawer.Position) * RangeWeight
                    });
                }

                // The first pass finds the most precise mark among chests with room. fullAtBest
                // counts full chests marked more precisely than the best found so far, and resets
                // whenever a better chest with room appears.
                int bestPrecision = int.MaxValue;
                int fullAtBest = 0;
                foreach (Container other in chests)
                {
                    if (other == inbox || intake.Contains(other) || TradeChest.Is(other) ||
                        Refused(other.gameObject) || !Unclaimed(s, other.gameObject)) continue;
                    int precision = ChestSortRules.Precision(other, item.m_shared.m_name);
                    if (!HasRoomFor(other, item))
                    {
                        if (precision < bestPrecision) fullAtBest++;
                    }
                    else if (precision < bestPrecision)
                    {
                        bestPrecision = precision;
                        fullAtBest = 0;
                    }
                }
                // Already where it belongs best.
                if (belongsHere && bestPrecision >= heldHere) continue;

                // The second pass offers one delivery per chest at the best precision. Example: 80
                // available, 10 stack room plus 1 free slot of 50 means 60 are offered.
                foreach (Container other in chests)
                {
                    if (other == inbox || intake.Contains(other) || TradeChest.Is(other) ||
                        Refused(other.gameObject) || !Unclaimed(s, other.gameObject)) continue;
                    Inventory room = other.GetInventory();
                    if (room == null || bestPrecision == int.MaxValue ||
                        ChestSortRules.Precision(other, item.m_shared.m_name) != bestPrecision) continue;
                    int stackRoom = room.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
                    int freeSlots = Mathf.Max(0, room.GetEmptySlots() - PromisedSlots(other));
                    int fits = stackRoom + freeSlots * item.m_shared.m_maxStackSize;
                    int amount = Mathf.Min(available, fits);
                    if (amount <= 0) continue;
                    placed = true;
                    Prefer(ref offer, ref found, new Offer
                    {
                        Target = other.gameObject,
                        From = inbox,
                        Kind = Chore.SortToChest,
                        ItemName = item.m_shared.m_name,
                        Amount = amount,
                        Fits = stackRoom,
                        StackSize = item.m_shared.m_maxStackSize,
                        Score = bias + strays + (stackRoom > 0 ? 0f : 1f) +
                                Vector3.Distance(s.Position, other.transform.position) * RangeWeight
                    });
                }
                // A kind with no drawer and no chest is homeless. The first one found in a chest
                // is remembered with its full-chest count for the status and the log.
                if (placed) continue;
                homeless = true;
                if (homelessName.Length == 0)
                {
                    homelessName = item.m_shared.m_name;
                    homelessFull = fullAtBest;
                }
            }

            if (homeless)
            {
                _sortHomeless++;
                if (_homelessName.Length == 0)
                {
                    _homelessName = homelessName;
                    _homelessAllFull = homelessFull > 0;
                }
                // Shares the static timer, so the log line appears at most once every RefusedFor
                // across all caretakers.
                if (Time.time >= _nextHomelessReport)
                {
                    _nextHomelessReport = Time.time + RefusedFor;
                    Diagnostics.Log("Innangard[caretaker]: " + homelessName + " in " + inbox.name +
                        " belongs in no chest this settlement has room in - mark a chest for it, or empty one" +
                        (homelessFull > 0 ? $" ({homelessFull} chest(s) marked for it, all full)" : string.Empty));
                }
            }
            return found;
        }

        /// <summary>Why the survey found nothing to do, for the idle report.</summary>
        private string Nothing(SettlerController s, List<Container> intake)
        {
            // Built from the counts the survey left. The fire counts stay 0 when fires were not
            // weighed this survey.
            return $"{_sawSmelters} machine(s) of the settlement's wanted nothing; " +
                   $"{_sawFires} fire(s) in reach, {_firesOurs} the settlement's, " +
                   $"{_firesRunningLow} of those running low, {_firesUnsupplied} with no fuel in store; " +
                   (_sawDock ? _dockStuck ? "a dock with a load nobody can house" : "a dock, empty" : "no dock") +
                   "; " +
                   $"{intake.Count} intake chest(s) with nothing to sort, " +
                   $"{_sortHomeless} of them holding something no chest has room for; duties: " +
                   "fires " + OnOff(s, CaretakerDuties.Fires) +
                   ", sorting " + OnOff(s, CaretakerDuties.Sorting) +
                   ", machine fuel " + OnOff(s, CaretakerDuties.MachineFuel) +
                   ", machine input " + OnOff(s, CaretakerDuties.MachineInput);
        }

        private static string OnOff(SettlerController s, CaretakerDuties duty)
        {
            return s.CaretakerDutyEnabled(duty) ? "on" : "OFF";
        }

        /// <summary>Whether an item came in with a caravan.</summary>
        private static bool Landed(ItemDrop.ItemData item)
        {
            // Caravan items are recognised only by that custom-data key.
            return item?.m_customData != null && item.m_customData.ContainsKey("inn_landed");
        }

        /// <summary>How many caravan items lie sortable on a dock.</summary>
        private static int Landed(Container dock)
        {
            Inventory inventory = dock != null ? dock.GetInventory() : null;
            if (inventory == null) return 0;
            int count = 0;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // Counts units rather than stacks, limited to sortable landed items.
                if (item != null && item.m_stack > 0 && ChestSortRules.IsSortable(item) && Landed(item))
                    count += item.m_stack;
            }
            return count;
        }

        private void ClearSurveyCounts()
        {
            _sawDock = false;
            _dockStuck = false;
            _sortHomeless = 0;
            _homelessName = string.Empty;
            _homelessAllFull = false;
            _sawShortage = false;
            _shortItem = string.Empty;
            _shortFor = string.Empty;
            _sawSmelters = 0;
            _sawFires = 0;
            _firesOurs = 0;
            _firesRunningLow = 0;
            _firesUnsupplied = 0;
        }

        /// <summary>
        /// Once a day, when the day turns, the fires running low are served before anything
        /// else.
        /// </summary>
        private bool FireRound(SettlerController s, Container chest)
        {
            // Without EnvMan the day equals the stored one, so no round runs. _fireRoundDay starts
            // at int.MinValue and Enter does not reset it, so the first day seen triggers a round.
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : _fireRoundDay;
            if (day == _fireRoundDay || !s.CaretakerDutyEnabled(CaretakerDuties.Fires)) return false;
            _fireRoundDay = day;
            // Counts are cleared first, so the morning log shows this round's low and owned fire
            // figures.
            ClearSurveyCounts();
            Offer best = default(Offer);
            bool found = false;
            ConsiderFires(s, SettlementStorage.Managed(s), ref best, ref found);
            if (!found) return false;
            s.Seats.StopWaitingSit();
            Diagnostics.Log("Innangard[caretaker]: " + s.PanelName + " is doing its morning round of the " +
                $"fires - {_firesRunningLow} of {_firesOurs} running low");
            // The day is marked as done even if Begin or Pursue fails, so at most one round runs
            // per day.
            return Begin(s, best) && Pursue(s, chest);
        }

        private void NoteSurveyPostponed(SettlerController s, string by)
        {
            // Logged only once the survey is 30 s overdue, and then at most every 15 s.
            if (Time.time - _surveyLastRan < SurveyOverdueAfter || Time.time < _postponedReportAt) return;
            _postponedReportAt = Time.time + IdleReportEvery;
            Diagnostics.Log("Innangard[caretaker]: " + s.PanelName + " has not surveyed for " +
                $"{Time.time - _surveyLastRan:0}s - {by}. Machines and fires are only looked at " +
                "when this tick reaches the survey.");
        }

        private void ReportIdle(SettlerController s, string because)
        {
            if (Time.time < _idleReportAt) return;
            _idleReportAt = Time.time + IdleReportEvery;
            Diagnostics.Log("Innangard[caretaker]: " + s.PanelName + " found nothing to do - " + because);
        }

        /// <summary>Keeps the offer with the lower score.</summary>
        private static void Prefer(ref Offer best, ref bool found, Offer offer)
        {
            // Ties keep the earlier offer, so order of weighing breaks equal scores.
            if (!found || offer.Score < best.Score)
            {
                best = offer;
                found = true;
            }
        }

        /// <summary>Claims the offer's target and makes the offer the chore in hand.</summary>
        private bool Begin(SettlerController s, Offer offer)
        {
            ZNetView view = ViewOf(offer.Target);
            if (view == null) return false;
            // When SettlementSorting.TakeIt returns true for a chest delivery, the offer is not
            // begun here.
            if (offer.Kind == Chore.SortToChest && offer.From != null &&
                SettlementSorting.TakeIt(s, offer.From, offer.Target.GetComponent<Container>(), offer.ItemName, offer.Amount))
                return false;
            if (offer.Kind == Chore.SortToChest) SettlementSorting.Walked(s, offer.Amount);
            // Abandon runs before the claim is taken. If Take then fails, the settler is left with
            // no chore and no load.
            Abandon();
            if (!StationClaim.Take(view, s.PersistentId, ClaimSeconds)) return false;
            // The units to be taken are registered against the source, which FindSortingOffer
            // subtracts through BeingTakenFrom.
            if ((offer.Kind == Chore.SortToChest || offer.Kind == Chore.SortToDrawer) && offer.From != null)
                SettlementChores.WillTake(offer.From, offer.ItemName, offer.Amount, s.PersistentId);

            // A sorting chore opens a tidying run if none is open. A non-sorting chore during a
            // run restarts its 300 s clock, so the run keeps first claim once it resumes.
            if (IsSorting(offer.Kind))
            {
                if (!_tidying)
                {
                    _tidying = true;
                    _tidyingSince = Time.time;
                    Diagnostics.Log("Innangard[caretaker]: " + s.PanelName +
                        " has started on the chests and will see them through before anything else");
                }
            }
            else if (_tidying)
            {
                _tidyingSince = Time.time;
                Diagnostics.Log("Innangard[caretaker]: " + s.PanelName + " stood aside from the chests for " +
                    $"{offer.Kind}; back to them after it");
            }

            _claimHeld = view;
            _claimant = s.PersistentId;
            _target = offer.Target;
            _chore = offer.Kind;
            _wantedItem = offer.ItemName;
            _wantedPrefab = offer.ItemPrefab;
            _wantedQuality = offer.ItemQuality;
            _orePrefab = offer.OrePrefab;
            _drawerTarget = offer.Drawer;
            _sourceDrawer = null;
            _sourceChest = offer.From;
            _remaining = offer.Amount;
            _stopsThisTrip = 0;
            _roundStartedAt = Time.time;
            // Only fire and machine chores stamp this, which limits how long litter can keep them
            // out of the survey.
            if (_chore == Chore.FeedFire || _chore == Chore.FuelSmelter || _chore == Chore.LoadSmelter)
                _lastMachineChoreAt = Time.time;
            _loose = null;
            // Only the offer's first chest delivery promises slots here. Later ones promise in
            // PutAway, CarryOn, NextDelivery and TopUp.
            if (_chore == Chore.SortToChest)
                Promise(offer.Target.GetComponent<Container>(), offer.Amount, offer.Fits, offer.StackSize);
            Diagnostics.Log($"Innangard[caretaker]: target={_chore} item={_wantedItem} amount={_remaining}");
            return true;
        }

        private void Abandon()
        {
            // Everything is cleared, including the whole load and all promised slots, so any chore
            // can start from here.
            if (_claimHeld != null)
            {
                StationClaim.Release(_claimHeld, _claimant);
                _claimHeld = null;
            }
            _chore = Chore.Nothing;
            _target = null;
            _wantedItem = null;
            _wantedPrefab = null;
            _wantedQuality = 0;
            _orePrefab = null;
            _drawerTarget = null;
            _sourceDrawer = null;
            _sourceChest = null;
            _remaining = 0;
            _stopsThisTrip = 0;
            _load.Clear();
            ForgetOwnReservations();
        }

        /// <summary>Where carried sorting cargo goes back to: its home, else an intake chest
        /// that does not refuse it, else the given one.</summary>
        private Container ReturnTarget(SettlerController s, string carrying, Container intakeChest)
        {
            // The cached chest is reused while it is the same cargo, still networked and not
            // refused.
            if (_returnItem == carrying && _returnTo != null && _returnTo.m_nview != null &&
                _returnTo.m_nview.IsValid() && !Refused(_returnTo.gameObject))
                return _returnTo;
            _returnItem = carrying;
            _returnTo = Elsewhere(s, carrying, null, out int _, out int _);
            if (_returnTo == null)
            {
                // Without a home, the first intake chest that does not refuse the item is used,
                // then the chest passed in.
                _returnTo = s.ResolveIntakeStorages().FirstOrDefault(into =>
                                into != null && !ChestSortRules.Refuses(into, carrying)) ?? intakeChest;
            }
            return _returnTo;
        }

        private bool ReturnSortingCargo(SettlerController s, Container intakeChest)
        {
            string carrying = s.FindSortingCargoName();
            if (string.IsNullOrEmpty(carrying)) return false;
            Container into = ReturnTarget(s, carrying, intakeChest);
            // Returns true even with nowhere to go, so Tick stops at this rung while the cargo is
            // still flagged.
            if (into == null)
            {
                s.Hold();
                s.SetStatus("$inn_doing_no_chest");
                return true;
            }
            if (!s.CanReachStorage(into.gameObject))
            {
                if (Time.time < _returnPausedUntil)
                {
                    s.Hold();
                    s.SetStatus("$inn_doing_chest_out_of_reach");
                    return true;
                }
                s.ApproachStorage(into.gameObject, true);
                if (s.Ai.PathBlocked)
                {
                    _returnPausedUntil = Time.time + StorageRetryAfter;
                    s.Hold();
                    s.SetStatus("$inn_doing_chest_out_of_reach");
                    return true;
                }
                s.SetStatus("$inn_doing_caretaker_sort_return");
                return true;
            }

            _returnPausedUntil = 0f;
            s.Hold();
            // While another settler uses the chest, the settler waits beside it.
            if (SettlementStorage.InUse(into))
            {
                s.SetStatus("$inn_doing_caretaker_sort_return");
                return true;
            }
            int stored = s.DepositInventoryItem(into, carrying, int.MaxValue);
            s.SetStatus("$inn_doing_caretaker_sort_return");
            // A chest that takes none of it ends the cargo flag, so the settler is not stuck on
            // this rung for good.
            if (stored <= 0)
            {
                // Nothing went in: the cargo stops being sorting cargo.
                _returnTo = null;
                int stacks = s.ForgetSortingCargo(carrying);
                Diagnostics.Log("Innangard[caretaker]: " + s.PanelName + " could not put " + carrying + " back - " +
                    $"{into.name} would not take any of it; {stacks} stack(s) are ordinary cargo now");
            }
            return true;
        }

        /// <summary>Walks to the nearest crafting station and repairs the tools there after a
        /// short dwell.</summary>
        private bool MendHammer(SettlerController s)
        {
            // Returning false while paused or without a bench lets Tick fall through to the chore
            // in hand.
            if (Time.time < _repairPausedUntil) return false;
            CraftingStation bench = s.FindNearestCraftingStation();
            if (bench == null) return false;
            if (!s.CanReachStation(bench.gameObject, StationReach))
            {
                s.ApproachStation(bench.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    s.StationOutOfReach(bench);
                    _repairPausedUntil = Time.time + RepairRetryAfter;
                    return false;
                }
                // Walking resets the dwell, so the 2.5 s are counted only from arrival.
                _repairDoneAt = 0f;
                s.SetStatus("$inn_doing_repair");
                return true;
            }
            s.Hold();
            // The first tick in reach starts the dwell and a later tick repairs. Example: arrive
            // at t = 10 and the repair runs on the first tick at or after 12.5.
            if (_repairDoneAt <= 0f)
            {
                _repairDoneAt = Time.time + RepairDwell;
            }
            else if (Time.time >= _repairDoneAt)
            {
                s.RepairAllTools(bench);
                _repairDoneAt = 0f;
            }
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        /// <summary>Keeps the first shortage of a survey for the status line.</summary>
        private void RememberShortage(string itemName, GameObject target, string prefabName = null)
        {
            // Only the first shortage per survey is kept. ClearSurveyCounts empties it for the
            // next survey.
            if (!string.IsNullOrEmpty(_shortItem)) return;
            // The prefab name is preferred when given, as it maps through Readable's known names.
            _shortItem = Readable(string.IsNullOrEmpty(prefabName) ? itemName : prefabName);
            _shortFor = Readable(target != null ? target.name : "production machine");
        }

        private string ShortageStatus()
        {
            if (string.IsNullOrEmpty(_shortItem)) return "$inn_doing_caretaker_no_supplies";
            if (!string.IsNullOrEmpty(_shortFor)) return "Missing " + _shortItem + " for " + _shortFor;
            return "Missing " + _shortItem;
        }

        /// <summary>
        /// Turns a prefab or item key into readable words: the "(Clone)" suffix and the game's
        /// prefixes go, known pieces and ores get their names, the rest is split into words.
        /// </summary>
        private static string Readable(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "supplies";
            // "(Clone)", surrounding space and a leading "$" go first, then each listed prefix if
            // present.
            raw = raw.Replace("(Clone)", string.Empty).Trim().TrimStart('$');
            foreach (string prefix in ValheimPrefixes)
            {
                if (raw.StartsWith(prefix)) raw = raw.Substring(prefix.Length);
            }
            switch (raw.ToLowerInvariant())
            {
                case "fire_pit": return "Campfire";
                case "charcoal_kiln": return "Charcoal kiln";
                case "blastfurnace": return "Blast furnace";
                case "spinningwheel": return "Spinning wheel";
                case "piece_oven":
                case "oven": return "Stone oven";
                case "copperore": return "Copper ore";
                case "tinore": return "Tin ore";
                case "ironore": return "Iron ore";
                case "silverore": return "Silver ore";
                case "flametalore": return "Flametal ore";
                case "blackmetalscrap": return "Black metal scrap";
                case "roundlog": return "Core wood";
                default: return SplitWords(raw);
            }
        }

        private static string SplitWords(string raw)
        {
            // Underscores and dashes become spaces, and a capital gets a space before it. Example:
            // "StoneCutter_big" becomes "stone cutter big", shown as "Stone cutter big".
            var words = new StringBuilder(raw.Length + 8);
            for (int i = 0; i < raw.Length; i++)
            {
                char c = raw[i];
                if (c == '_' || c == '-')
                {
                    words.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && raw[i - 1] != ' ') words.Append(' ');
                words.Append(c);
            }
            string text = words.ToString().Trim().ToLowerInvariant();
            // A key made only of separators falls back to "supplies".
            if (text.Length == 0) return "supplies";
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        private static bool IsSorting(Chore chore)
        {
            // Collection stops count as sorting, so they follow the sorting duty and the CarryOn
            // path.
            return chore == Chore.SortToChest || chore == Chore.SortToDrawer || chore == Chore.CollectMore;
        }

        private static CaretakerDuties DutyFor(Chore chore)
        {
            switch (chore)
            {
                case Chore.SortToChest:
                case Chore.SortToDrawer:
                case Chore.CollectMore:
                    return CaretakerDuties.Sorting;
                case Chore.FeedFire:
                    return CaretakerDuties.Fires;
                case Chore.FuelSmelter:
                    return CaretakerDuties.MachineFuel;
                case Chore.LoadSmelter:
                    return CaretakerDuties.MachineInput;
                default:
                    // Chore.Nothing maps to All.
                    return CaretakerDuties.All;
            }
        }

        private static string StatusFor(Chore chore)
        {
            switch (chore)
            {
                case Chore.FeedFire:
                    return "$inn_doing_caretaker_fire";
                case Chore.CollectMore:
                    return "$inn_doing_caretaker_collect_more";
                case Chore.SortToChest:
                case Chore.SortToDrawer:
                    return "$inn_doing_caretaker_sort";
                case Chore.FuelSmelter:
                    return "$inn_doing_caretaker_fuel";
                case Chore.LoadSmelter:
                    return "$inn_doing_caretaker_input";
                default:
                    return "$inn_doing_caretaker_idle";
            }
        }

        /// <summary>Whether a piece is an active, player-built piece in the settlement area
        /// that has not been switched off.</summary>
        private static bool IsOurs(SettlerController s, Component piece)
        {
            // A piece outside the settlement area, switched off, or not placed by a player is
            // never served.
            if (piece == null || !piece.gameObject.activeInHierarchy || !s.InSettlementArea(piece.transform.position))
                return false;
            if (SettlementMarks.StationOff(piece)) return false;
            // Piece and network view are looked for on the object and then its parents, since the
            // component found may sit on a child.
            Piece built = piece.GetComponent<Piece>() ?? piece.GetComponentInParent<Piece>();
            return built != null && built.IsPlacedByPlayer();
        }

        private static ZNetView ViewOn(Component piece)
        {
            if (piece == null) return null;
            return piece.GetComponent<ZNetView>() ?? piece.GetComponentInParent<ZNetView>();
        }

        private static ZNetView ViewOf(GameObject target)
        {
            if (target == null) return null;
            return target.GetComponent<ZNetView>() ?? target.GetComponentInParent<ZNetView>();
        }

        private static bool Unclaimed(SettlerController s, GameObject target)
        {
            ZNetView view = ViewOf(target);
            // A target with no network view can never be claimed, so it never counts as free.
            return view != null && StationClaim.IsFree(view, s.PersistentId);
        }

        /// <summary>One delivery aboard: how much of which item goes into which chest.</summary>
        private sealed class Consignment
        {
            internal Container To;
            internal string ItemName;
            internal int Amount;
            /// <summary>
            /// Reads To directly; NextDelivery and TryCollectFromAnother check To before using it.
            /// </summary>
            internal Vector3 Where => To.transform.position;
        }

        /// <summary>
        /// Nothing is the idle state. Each of the others maps to one duty in DutyFor.
        /// </summary>
        private enum Chore
        {
            Nothing,
            SortToChest,
            SortToDrawer,
            CollectMore,
            FeedFire,
            FuelSmelter,
            LoadSmelter
        }

        /// <summary>
        /// A chore the survey could begin; the lower score is preferred.
        /// </summary>
        private struct Offer
        {
            /// <summary>
            /// Fits and StackSize are used only by chest deliveries to size their slot promise.
            /// Drawer, ItemPrefab and ItemQuality are used only by drawer deliveries.
            /// </summary>
            internal GameObject Target;
            internal Container From;
            internal Chore Kind;
            internal string ItemName;
            internal string ItemPrefab;
            internal int ItemQuality;
            internal string OrePrefab;
            internal ItemDrawerBridge.Target Drawer;
            internal int Amount;
            internal int Fits;
            internal int StackSize;
            internal float Score;
        }

        /// <summary>
        /// InHand lets Pursue go on this tick, OnTheWay keeps the chore while walking, and GaveUp
        /// fails the step.
        /// </summary>
        private enum Supply { InHand, OnTheWay, GaveUp }
    }
}
