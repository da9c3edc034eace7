/*
 * Runs one settler's caretaker work as a per-tick priority ladder. Each tick it first carries on
 * any chore in hand, returns sorting cargo, empties a full pack, recovers graves, picks up litter,
 * hauls, takes honey and runs the daily fire round, and only then lets a throttled survey choose
 * new work. The survey scores candidate offers from three sources: tidying chests into drawers or
 * better chests, fuelling and loading smelters, and feeding fires. The lowest score wins, and
 * Begin turns it into the current chore with a network claim on its target. Pursue then moves that
 * chore forward one step per tick (fetch, walk, feed or put away), chaining further deliveries
 * through the consignment list. Abandon is the one place that drops the chore, its claim, the
 * round and its slot reservations, so every path that stops work goes through it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Debug = Innangard.Diagnostics;

namespace Innangard.Jobs
{
    /// <summary>
    /// Supplies fires and production machines, sorts what lies in the settlement's chests into the
    /// chests and item drawers it belongs in, and picks up what was left lying about.
    /// Works out of the settlement's chests and items stored in item drawers; needs nothing of its own.
    /// </summary>
    internal sealed class CaretakerJob : ISettlerJob
    {
        public SettlerRole Role => SettlerRole.Caretaker;

        /// <summary>How often the whole job is thought through, in seconds.</summary>
        private const float SurveyEvery = 2f;

        /// <summary>At most how often "found nothing to do" is said.</summary>
        private const float IdleReportEvery = 15f;

        /// <summary>How long the survey may go unrun before that is reported.</summary>
        private const float SurveyOverdueAfter = 30f;

        /// <summary>Once the survey has been passed over for this long the loose rounds stand aside
        /// so the fires and machines are looked at.</summary>
        private const float SurveyForcedAfter = 20f;

        /// <summary>How long emptying the chests is allowed to take over.</summary>
        private const float TidyYieldsAfter = 300f;

        /// <summary>The same budget while the chest plan is being resorted.</summary>
        private const float ResortYieldsAfter = 60f;

        /// <summary>How long after a pickup what was picked up is still hauled to storage first.</summary>
        private const float CarryPickupsFor = 120f;

        /// <summary>
        /// Set by Begin when a sorting offer is taken on, and cleared by Survey once a full tidy
        /// pass finds nothing out of place. While it is set, _tidyingSince measures the time
        /// against TidyYieldsAfter or ResortYieldsAfter to decide whether sorting still goes ahead
        /// of machines and fires.
        /// </summary>
        private bool _tidying;
        /// <summary>
        /// True when the last tick picked something up and the pack still has room. It keeps a
        /// mostly full pack from being emptied in the middle of a litter round; only a full pack
        /// interrupts gathering.
        /// </summary>
        private bool _gathering;
        private float _tidyingSince;
        /// <summary>
        /// Stamped by Begin whenever a fire or machine chore starts, and by Enter. Survey lets
        /// waiting litter keep machines and fires out of the survey only while less than
        /// MachinesStarveAfter has passed since this time.
        /// </summary>
        private float _lastMachineChoreAt;

        /// <summary>How long litter may keep the machines from being looked at.</summary>
        private const float MachinesStarveAfter = 300f;

        /// <summary>Working reach to a machine.</summary>
        private const float MachineReach = 2.8f;
        private const float MachineApproach = 2.24f;

        /// <summary>Working reach to an item drawer.</summary>
        private const float DrawerReach = 3.55f;
        /// <summary>Where the walk toward an item drawer aims, inside <see cref="DrawerReach"/>.</summary>
        private const float DrawerApproach = 1.68f;
        /// <summary>A machine or fire with no more than this fraction of its maximum left counts as low.</summary>
        private const float RunsLowAt = 0.35f;

        /// <summary>Fill a fire or machine up to this share of full.</summary>
        private const float FilledTo = 0.75f;

        /// <summary>At most this many items are taken out of a chest at once for a fire or machine.</summary>
        private const int MostCarriedAtOnce = 5;

        /// <summary>How long a claim lasts - renewed while the target is worked on.</summary>
        private const float ClaimSeconds = 45f;

        /// <summary>When the route to a target cannot be taken, how long the survey stands aside.</summary>
        private const float BlockedPathPause = 8f;

        /// <summary>How long the survey stands aside when nothing could be taken out of storage.</summary>
        private const float EmptyHandedPause = 5f;

        /// <summary>How long a blocked return of sorting cargo waits before trying the route again.</summary>
        private const float StorageRetryAfter = 15f;

        /// <summary>Working reach to a pickup, in metres.</summary>
        private const float PickupReach = 2.5f;

        /// <summary>Working reach to a crafting station.</summary>
        private const float StationReach = 2.5f;
        /// <summary>How long a caretaker works at the station before its tools are mended.</summary>
        private const float RepairDwell = 2.5f;
        /// <summary>How long mending stands aside when the station cannot be reached.</summary>
        private const float RepairRetryAfter = 3f;

        /// <summary>How much a metre of walking weighs in an offer's score.</summary>
        private const float RangeWeight = 0.001f;
        /// <summary>Score bonus for goods lying in a chest that was told what it holds.</summary>
        private const float StraysFirst = -15f;

        /// <summary>The one chore being carried out right now.</summary>
        private Chore _chore = Chore.Nothing;
        /// <summary>The fireplace, smelter or chest the worker is walking to, or being worked on.</summary>
        private GameObject _target;
        /// <summary>The claim on <see cref="_target"/>, renewed while work on it goes on, and who took it.</summary>
        private ZNetView _claimHeld;
        /// <summary>
        /// The persistent id used both to take and release the station claim and as the key for
        /// this worker's slot and take reservations in SettlementChores. ForgetOwnReservations and
        /// Promise use it, so it must be set before any Promise call.
        /// </summary>
        private ZDOID _claimant;

        /// <summary>What to put into the machine or chest.</summary>
        private string _wantedItem;
        /// <summary>The exact item being sorted into a drawer.</summary>
        private string _wantedPrefab;
        /// <summary>
        /// Used with _wantedPrefab to check that the drawer target still matches and to withdraw
        /// only stacks of exactly this prefab and quality. It is zero for every chore that is not a
        /// drawer sort.
        /// </summary>
        private int _wantedQuality;
        /// <summary>What to smelt - the prefab name of the machine's own ore item.</summary>
        private string _orePrefab;

        /// <summary>The drawer this stack is being put in.</summary>
        private ItemDrawerBridge.Target _drawerTarget;
        /// <summary>A drawer the fetch should take the stack from.</summary>
        private ItemDrawerBridge.Target _sourceDrawer;
        /// <summary>The chest a sort is being carried from.</summary>
        private Container _sourceChest;
        /// <summary>How much of the chore is left.</summary>
        private int _remaining;

        /// <summary>How many kinds one trip carries before it comes home.</summary>
        private const int MostKindsPerTrip = 8;
        /// <summary>How many extra chests one trip empties at most.</summary>
        private const int MostStopsPerTrip = 6;
        /// <summary>
        /// Counts the extra chests emptied on the current trip. Begin and Abandon reset it, and
        /// TryCollectFromAnother raises it and stops adding stops at MostStopsPerTrip.
        /// </summary>
        private int _stopsThisTrip;
        /// <summary>How long past the start of a trip chest-gathering may go on while other work waits.</summary>
        private const float MostSecondsCollecting = 45f;

        /// <summary>When the current trip started, for <see cref="MostSecondsCollecting"/>.</summary>
        private float _roundStartedAt;

        /// <summary>Counters read only from tests and a debugger.</summary>
        internal static int CargoReturns;
        /// <summary>
        /// Raised once per consignment kind that CollectHere drops at a chest it is visiting, and
        /// MostStopsSeen keeps the largest _stopsThisTrip ever reached. Both are static, so they
        /// add up across all caretakers.
        /// </summary>
        internal static int DroppedOnTheWay;
        internal static int MostStopsSeen;

        /// <summary>Score bias for goods landed on the dock.</summary>
        private const float DockFirst = -20f;
        /// <summary>
        /// Set by Survey while it looks at the settlement's dock chests, and reset by
        /// ClearSurveyCounts. _dockStuck is raised when a dock holds landed goods but no sorting
        /// offer came out of it, and it drives SayTheDockIsStuck.
        /// </summary>
        private bool _sawDock;
        private bool _dockStuck;

        /// <summary>How long a chest that would not take something is passed over.</summary>
        private const float RefusedFor = 60f;

        /// <summary>An item lying loose that the caretaker is walking to pick up.</summary>
        private ItemDrop _loose;

        /// <summary>An abandoned grave the caretaker is walking to recover.</summary>
        private Container _grave;

        /// <summary>
        /// The earliest time the next survey may run. Zero means the next tick that reaches the
        /// survey runs it at once; blocked routes and empty-handed fetches push it forward by their
        /// pauses.
        /// </summary>
        private float _surveyAt;

        // Chest tidying runs one container at a time across frames.
        private List<Container> _tidyPlan;
        /// <summary>
        /// The position in _tidyPlan of the next chest to examine, so that a tidy pass spread over
        /// several ticks picks up where the last one stopped.
        /// </summary>
        private int _tidyIndex;
        /// <summary>
        /// The best sorting offer found so far in the unfinished pass. It is merged into the
        /// survey's result only once the whole plan has been examined, so a half pass never wins on
        /// a partial view.
        /// </summary>
        private Offer _tidyBest;
        private bool _tidyFound;
        /// <summary>
        /// True while a tidy pass is part way through the plan. Survey and ConsiderTidying read it
        /// to decide whether to resume or to rebuild the plan and clear the tallies.
        /// </summary>
        private bool _tidyActive;
        /// <summary>
        /// Raised when Survey returned early because the tidy pass ran out of time. Tick then sets
        /// _surveyAt back to zero so the pass resumes on the very next tick instead of waiting out
        /// SurveyEvery.
        /// </summary>
        private bool _surveyPending;
        /// <summary>
        /// Static and restarted at the start of every ConsiderTidying call, so every caretaker
        /// measures its own slice against the same one-millisecond budget.
        /// </summary>
        private static readonly System.Diagnostics.Stopwatch TidyClock = new System.Diagnostics.Stopwatch();
        private const float TidyBudgetMilliseconds = 1f;
        /// <summary>
        /// A pass left untouched for longer than this is thrown away and rebuilt from scratch,
        /// since chest contents may have changed in the meantime; -100 for _tidyTouched makes the
        /// first comparison always count as stale.
        /// </summary>
        private const float TidyResumeWithin = 3f;
        private float _tidyTouched = -100f;
        /// <summary>Set when a survey found work the settlement could supply nothing for.</summary>
        private bool _sawShortage;
        /// <summary>An item a machine went unfed of because production holds it back.</summary>
        private string _heldBack;

        /// <summary>When the round last had nothing to do and said so - see <see cref="ReportIdle"/>.</summary>
        private float _idleReportAt;
        /// <summary>When the survey last ran, for <see cref="NoteSurveyPostponed"/>.</summary>
        private float _surveyLastRan;

        /// <summary>When the survey was last passed over to say so - see <see cref="NoteSurveyPostponed"/>.</summary>
        private float _postponedReportAt;

        /// <summary>True while the pack is being emptied into the settlement's chests.</summary>
        private bool _emptyingPack;

        // The morning round of the fires: one round a day, keyed on the in-game day.
        private bool _fireRoundOpen;
        /// <summary>
        /// Starts at int.MinValue so that the first real in-game day differs from it and opens a
        /// round.
        /// </summary>
        private int _fireRoundDay = int.MinValue;
        /// <summary>How many fires this worker has fed on today's round.</summary>
        private int _fireRoundFed;
        /// <summary>How low a fire may read and still be topped up on the round.</summary>
        private const float RoundTopsUpBelow = 0.6f;
        /// <summary>The most fires one round will feed.</summary>
        private const int MostFiresPerRound = 60;

        /// <summary>
        /// Tallies from the latest survey or fire round, read only by the idle explanation in
        /// Nothing and by the fire round's log lines.
        /// </summary>
        private int _sawSmelters;
        private int _sawFires;
        /// <summary>Of the fires just looked at: how many are this settlement's, how many of those are
        /// running low, and how many of the low ones are short of fuel in the settlement's storage.</summary>
        private int _firesOurs;
        private int _firesRunningLow;
        private int _firesUnsupplied;
        /// <summary>Of the chests the survey saw: how many held something no chest has room for.</summary>
        private int _sortHomeless;
        /// <summary>Whether the chests marked for the homeless item were all full.</summary>
        private bool _homelessAllFull;
        /// <summary>The homeless warning is logged at most this often.</summary>
        private static float _nextHomelessReport;
        /// <summary>
        /// Empty means no homeless item has been seen in this survey. Otherwise it holds the first
        /// one found, which is shown in the idle status line.
        /// </summary>
        private string _homelessName = string.Empty;
        /// <summary>The item that was needed and could not be had, and what needed it, when
        /// <see cref="_sawShortage"/> is set.</summary>
        private string _shortItem;
        /// <summary>
        /// _repairDoneAt is zero while no dwell at the station has started. The two paused-until
        /// times hold back mending and cargo return after a blocked route.
        /// </summary>
        private string _shortFor;
        private float _repairDoneAt;
        private float _repairPausedUntil;
        private float _returnPausedUntil;

        /// <summary>The smelter worker only fuels and loads machines.</summary>
        private readonly bool _furnaces;
        /// <summary>
        /// Used both as the interval between furnace surveys and as the interval between looks for
        /// finished products at the output points.
        /// </summary>
        private const float FurnaceSurveyEvery = 3f;

        /// <summary>
        /// The product drop the furnace worker is collecting. _itemMask is static and resolved
        /// lazily on the first product search, then reused by every instance.
        /// </summary>
        private ItemDrop _product;
        private float _nextProductLook;
        private static int _itemMask;

        /// <summary>
        /// The time of the last Tick. Tick compares it with the current time to discount long gaps
        /// in which the job was not ticked at all.
        /// </summary>
        private float _lastTickAt;
        private const int MostPickedInOneStoop = 16;
        /// <summary>
        /// Starts at negative infinity so that no pickup counts as recent before the first one.
        /// Both litter pickups and honey taking stamp it.
        /// </summary>
        private float _lastPickupAt = float.NegativeInfinity;

        /// <summary>How long a stop may go without getting nearer before it is left.</summary>
        private const float StopStallSeconds = 20f;
        /// <summary>The longest a fetch may take before its source is set aside.</summary>
        private const float FetchMostSeconds = 75f;
        /// <summary>
        /// A source given up on by FetchGoingNowhere is set aside for this long. The fields after
        /// it track the fetch and the current stop for stall detection.
        /// </summary>
        private const float FetchSetAsideSeconds = 180f;
        private GameObject _fetchFrom;
        private float _fetchSince;
        private float _fetchClosest;
        private float _fetchClosestAt;
        private GameObject _stallStop;
        private float _stallStopClosest;
        private float _stallStopSince;
        /// <summary>How far off another chest may be to be emptied on the same trip.</summary>
        private const float NextSourceWithin = 24f;

        /// <summary>
        /// The drawer targets cached for the current frame. _drawersFrame is -1 so that the first
        /// call always fetches them.
        /// </summary>
        private List<ItemDrawerBridge.Target> _drawers;
        private int _drawersFrame = -1;

        private const float DockComplaintEvery = 40f;
        private float _dockComplaintAt;

        /// <summary>
        /// Caches where the carried sorting cargo named _returnItem goes back to. ReturnTarget
        /// reuses it while the item is unchanged, the chest is valid and the chest is not refused.
        /// </summary>
        private Container _returnTo;
        private string _returnItem;

        /// <summary>
        /// The hive currently being walked to, when the next hive search may run, when the next
        /// "none worth it" log may appear, and when the current hive was chosen, which is used for
        /// HiveGiveUpAfter.
        /// </summary>
        private Beehive _hive;
        private float _nextHiveLook;
        private float _nextHiveReport;
        private float _hiveSince;
        private const float HiveLookEvery = 20f;
        private const float HiveReach = 2.4f;
        private const float HiveGiveUpAfter = 60f;
        private const float HiveNearby = 10f;

        /// <summary>Goods the round has taken on, each bound for its chest.</summary>
        private readonly List<Consignment> _load = new List<Consignment>();
        /// <summary>Chests that would not take something, by instance id, until their time runs out.</summary>
        private readonly Dictionary<int, float> _refused = new Dictionary<int, float>();
        /// <summary>Graves whose route was blocked, by instance id, until their time runs out.</summary>
        private readonly Dictionary<int, float> _unreachableGraves = new Dictionary<int, float>();

        /// <summary>
        /// Helper sub-tasks that Tick hands the tick to. While they report Busy they go ahead of
        /// cargo return; otherwise they get another chance only after the survey.
        /// </summary>
        private readonly DockStock _outpostFood = new DockStock(true);
        private readonly NetStage _netStage = new NetStage();

        /// <summary>
        /// A shared, non-allocating hit buffer. OverlapSphereNonAlloc fills at most its 24 entries,
        /// so colliders beyond that near one output point are not examined on that look.
        /// </summary>
        private static readonly Collider[] ProductHits = new Collider[24];
        /// <summary>
        /// Static and cleared at the start of each FindSortingOffer call, so each item name is
        /// considered once per chest, using the first stack met.
        /// </summary>
        private static readonly HashSet<string> SeenThisChest = new HashSet<string>(System.StringComparer.Ordinal);
        /// <summary>
        /// The leading prefixes that Readable strips from prefab names before turning them into
        /// display text.
        /// </summary>
        private static readonly string[] ValheimPrefixes = { "item_", "piece_" };

        /// <summary>
        /// The parameterless constructor builds the general caretaker; the furnace-only worker is
        /// built with true.
        /// </summary>
        internal CaretakerJob() : this(false) { }

        internal CaretakerJob(bool furnaces)
        {
            // Fixed for the life of the job. When true, Does only admits machine fuel and machine
            // input, whatever duties the settler has switched on.
            _furnaces = furnaces;
        }

        /// <summary>Whether other work is waiting - low fires or litter on the ground.</summary>
        private bool OtherWorkWaiting(SettlerController s)
            => _firesRunningLow > 0 || s.CaretakerDutyEnabled(CaretakerDuties.Gathering) && s.LitterWaiting();

        /// <summary>Whether this worker takes on a category of work - every enabled category for the
        /// general caretaker; the smelter worker takes machine fuel and machine input only.</summary>
        private bool Does(SettlerController s, CaretakerDuties duty)
            => _furnaces ? duty == CaretakerDuties.MachineFuel || duty == CaretakerDuties.MachineInput
                         : s.CaretakerDutyEnabled(duty);

        /// <summary>The machines the settlement's metalwork runs: the fuelled ones, and those that make coal.</summary>
        private static bool SmithsMachine(Smelter smelter)
        {
            if (smelter == null || smelter.m_conversion == null) return false;
            if (smelter.m_maxFuel > 0 && smelter.m_fuelItem != null) return true;
            // A machine with no fuel slot still counts when any of its conversions produces an
            // item whose prefab is named Coal. Any other unfuelled machine is left to other jobs.
            foreach (var conversion in smelter.m_conversion)
                if (conversion?.m_to != null && conversion.m_to.gameObject.name == "Coal") return true;
            return false;
        }

        /// <summary>Whether the furnace worker is occupied.</summary>
        internal bool FurnaceBusy => _chore != Chore.Nothing || _product != null;

        /// <summary>The item a machine went unfed of for lack of, or null.</summary>
        internal string FurnaceShortOf => _sawShortage ? _shortItem : null;

        /// <summary>Let go of everything tracked, so another worker may take it.</summary>
        internal void FurnaceLeave(SettlerController s)
        {
            // The ground claim on the product is released before Abandon, so another worker can
            // take the drop at once.
            if (_product != null) { GroundClaims.Release(_product, s); _product = null; }
            Abandon();
        }

        /// <summary>One tick of a machine's caretaker. Returns whether the caretaker is still on with it
        /// this tick - <c>false</c> lets the pool take it by whatever else it can do.</summary>
        internal bool FurnaceTick(SettlerController s, Container chest)
        {
            if (_chore != Chore.Nothing)
            {
                s.Seats.StopWaitingSit();
                // Kept before Abandon clears _wantedItem, so the stacks carried for the dropped
                // chore can still be found by name and marked as cargo to store.
                string leaving = _wantedItem;
                if (Pursue(s, chest)) return true;
                // Pursue could not go on. The chore, its claim and its reservations are let go
                // before the leftovers are dealt with.
                Abandon();
                // What was carried for the chore just left goes back to storage.
                if (!string.IsNullOrEmpty(leaving) && s.Inv != null)
                    foreach (var it in s.Inv.GetAllItems())
                        if (it?.m_shared != null && it.m_shared.m_name == leaving)
                            SettlerController.MarkAsCargoToStore(it);
            }
            // The finished product comes off the machine's output point first.
            if (CollectProduct(s)) return true;
            // Returning false hands the worker back to the pool. This happens when there is no
            // storage or while the furnace survey is not yet due again.
            if (chest == null || Time.time < _surveyAt) return false;
            _surveyAt = Time.time + FurnaceSurveyEvery;
            if (!SurveyFurnaces(s)) return false;
            s.Seats.StopWaitingSit();
            // The first step is taken in the same tick. If it fails at once, the chore stays set
            // and the next FurnaceTick pursues it again, then abandons it.
            Pursue(s, chest);
            return true;
        }

        /// <summary>Looks over the settlement's metalwork machines for fuel or ore to bring.</summary>
        private bool SurveyFurnaces(SettlerController s)
        {
            // Cleared first so that FurnaceShortOf and the held-back item reflect only this pass
            // over the machines.
            ClearSurveyCounts();
            Offer best = default;
            var found = false;
            var chests = SettlementStorage.Managed(s);
            foreach (var smelter in SceneObjectCache.Get<Smelter>(1f))
            {
                if (!SmithsMachine(smelter) || !IsOurs(s, smelter)) continue;
                // Machines already claimed by another worker are skipped before they are counted,
                // so two furnace workers never pick the same machine.
                if (!Unclaimed(s, smelter.gameObject)) continue;
                _sawSmelters++;
                var view = ViewOn(smelter);
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                var range = Vector3.Distance(s.Position, smelter.transform.position);
                ConsiderSmelterFuel(s, chests, smelter, zdo, range, ref best, ref found);
                ConsiderSmelterOre(s, chests, smelter, zdo, range, ref best, ref found);
            }
            // Begin can still fail when the claim is lost between the survey and the take. In that
            // case the worker is reported as having nothing to do.
            if (found && Begin(s, best))
            {
                Debug.Log($"Innangard[smith]: {s.PanelName} goes to the furnaces - {_chore} at " +
                          $"{_target?.name}, {_remaining} x {_wantedItem}");
                return true;
            }
            return false;
        }

        /// <summary>Takes the machine's finished product off the ground at its output point.</summary>
        private bool CollectProduct(SettlerController s)
        {
            // A new product is looked for only when the current one is gone or no longer valid on
            // the network, and at most once per FurnaceSurveyEvery.
            if (_product == null || _product.m_nview == null || !_product.m_nview.IsValid())
            {
                _product = null;
                if (Time.time < _nextProductLook) return false;
                _nextProductLook = Time.time + FurnaceSurveyEvery;
                _product = FindProduct(s);
                if (_product == null) return false;
                // Stops any current walk so that the next step starts from where the worker
                // stands.
                s.Hold();
            }
            var at = _product.transform.position;
            // Claimed before walking in, so two workers do not go for the same product.
            if (!GroundClaims.Hold(_product, s, s.DistanceTo(at)))
            {
                // Another worker holds the product, so the target is dropped. The next look may
                // choose a different drop.
                _product = null;
                return false;
            }
            s.Seats.StopWaitingSit();
            // Measured in 3D - an output point can be well above the ground.
            if (s.DistanceTo3D(at) <= PickupReach)
            {
                // Within reach, the pickup is tried once. A drop that cannot be picked up is
                // blacklisted so that FindProduct skips it from then on.
                s.Hold();
                if (!s.TryPickup(_product))
                    s.BlacklistDrop(_product);
                GroundClaims.Release(_product, s);
                _product = null;
                // Set to zero so that the next tick looks for the next product straight away
                // instead of waiting out the interval.
                _nextProductLook = 0f;
                s.SetStatus("$inn_doing_caretaker_collect");
                return true;
            }
            // The worker runs when the drop is more than 8 m off in the horizontal distance, and
            // walks otherwise.
            s.GoTo(at, 1.2f, run: s.DistanceTo(at) > 8f);
            // A product with no route to it is set aside for a worker that can reach it.
            if (s.Ai.PathBlocked)
            {
                Debug.Log($"Innangard[smith]: {s.PanelName} set aside {_product.m_itemData?.m_shared.m_name} " +
                          $"by a furnace {s.DistanceTo(at):0.0}m away - {s.Ai.PathBlockedWhy}");
                // The drop is blacklisted and its claim released, so this worker will not try the
                // same unreachable drop again.
                s.BlacklistDrop(_product);
                GroundClaims.Release(_product, s);
                _product = null;
                return false;
            }
            s.SetStatus("$inn_doing_caretaker_collect");
            return true;
        }

        /// <summary>The nearest loose item around a machine's output point that the machine makes.</summary>
        private ItemDrop FindProduct(SettlerController s)
        {
            if (s.Inv == null) return null;
            // Resolved once and stored in the static mask; every later product search reuses it.
            if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
            ItemDrop best = null;
            var bestRange = float.MaxValue;
            foreach (var smelter in SceneObjectCache.Get<Smelter>(1f))
            {
                if (!SmithsMachine(smelter) || !IsOurs(s, smelter)) continue;
                // Falls back to the machine's own position when it has no output point set.
                var at = smelter.m_outputPoint != null ? smelter.m_outputPoint.position : smelter.transform.position;
                // Examines item colliders within 3 m of the output point, limited by the shared
                // 24-entry buffer.
                var count = Physics.OverlapSphereNonAlloc(at, 3f, ProductHits, _itemMask);
                for (var i = 0; i < count; i++)
                {
                    // A collider may belong to a child of the drop, so the ItemDrop is looked up
                    // on its parents.
                    var drop = ProductHits[i] != null ? ProductHits[i].GetComponentInParent<ItemDrop>() : null;
                    if (drop == null || !SettlerController.LiesLoose(drop) || s.IsSetAside(drop.gameObject.GetInstanceID()))
                        continue;
                    // Drops whose whole stack would not fit in the pack are skipped rather than
                    // half taken.
                    if (!s.Inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) continue;
                    // Only what the machine makes - its fuel and its ore stay where they are.
                    var name = drop.m_itemData.m_shared.m_name;
                    // Only items that are the output of one of this machine's own conversions
                    // count. Fuel and ore lying by the machine are never chosen.
                    var productOfThis = false;
                    foreach (var conversion in smelter.m_conversion)
                        if (conversion?.m_to != null && conversion.m_to.m_itemData.m_shared.m_name == name)
                        {
                            productOfThis = true;
                            break;
                        }
                    if (!productOfThis) continue;
                    var r = s.DistanceTo(drop.transform.position);
                    // Keeps the nearest qualifying drop across all machines, measured from the
                    // worker.
                    if (r < bestRange) { bestRange = r; best = drop; }
                }
            }
            return best;
        }

        /// <summary>A new worker must not inherit a trip in progress.</summary>
        public void Enter(SettlerController s)
        {
            // Clears any chore, claim, round and reservations left from an earlier worker.
            Abandon();
            _refused.Clear();
            _loose = null;
            _grave = null;
            _unreachableGraves.Clear();
            // Zero lets the first survey run on the first tick. Stamping _surveyLastRan at the
            // current time keeps the survey from counting as overdue or forced for its first 20
            // seconds.
            _surveyAt = 0f;
            _surveyLastRan = Time.time;
            // Counts as a machine chore just now, so waiting litter may keep the machines out of
            // the survey for at most MachinesStarveAfter from here.
            _lastMachineChoreAt = Time.time;
            _tidying = false;
            _sawShortage = false;
            _shortItem = _shortFor = string.Empty;
        }

        public void Exit(SettlerController s)
        {
            s.Seats.StopWaitingSit();
            Abandon();
            // Sorting cargo still in the pack is handed over on exit, so it is not left marked as
            // this job's.
            s.HandOverSortingCargo();
            _loose = null;
            _grave = null;
        }

        public void Tick(SettlerController s)
        {
            // Time that passed while this job was not ticked at all does not count as the survey
            // falling behind.
            if (_lastTickAt > 0f && Time.time - _lastTickAt > SurveyOverdueAfter)
                _surveyLastRan += Time.time - _lastTickAt;
            // Stamped after the gap check. For example, with the last tick at 100 s and now at 160
            // s, the 60 s gap is over 30 s, so a survey last run at 95 s now counts as run at 155
            // s and is not forced.
            _lastTickAt = Time.time;

            List<Container> intakeChests;
            Container chest;
            using (Perf.Measure("caretaker/resolve"))
            {
                intakeChests = s.ResolveIntakeStorages();
                // The first intake storage is used when there is one, and the general storage
                // otherwise; it may still be null. Many later branches need this chest and are
                // skipped without it.
                chest = intakeChests.FirstOrDefault() ?? s.ResolveStorage();
                intakeChests = Inboxes(intakeChests);
            }

            // A broken hammer is handed in or mended before anything else.
            if (s.CaretakerDutyEnabled(CaretakerDuties.Mending) && s.FindHammer() == null &&
                s.HasBrokenHammer())
            {
                s.Seats.StopWaitingSit();
                // The rest of the tick waits only while handing in or mending actually took the
                // tick. Otherwise it goes on without a hammer.
                if (s.HandInBrokenGear() || MendHammer(s))
                {
                    NoteSurveyPostponed(s, "mending its hammer");
                    return;
                }
            }

            // A chore in hand carries out its next leg before any new work is taken on.
            if (_chore != Chore.Nothing)
            {
                s.Seats.StopWaitingSit();
                // Switching a duty off mid-chore drops that chore at once, with its claim.
                var enabled = s.CaretakerDutyEnabled(DutyFor(_chore));
                // The chore is only pursued while some supply is in sight: a chest, a chosen
                // source drawer, the item already in the pack, or drawer stock of it. Otherwise
                // CarryOn is tried.
                if (!enabled)
                {
                    Abandon();
                }
                else if ((chest != null || _sourceDrawer != null || s.InventoryItemCount(_wantedItem) > 0 ||
                          ItemDrawerBridge.HasSupply(s, _wantedItem)) &&
                    Pursue(s, chest))
                {
                    NoteSurveyPostponed(s, $"still on {_chore}");
                    return;
                }
                // Could not continue: go on with the rest of the round, if there is one.
                else if (CarryOn(s))
                {
                    NoteSurveyPostponed(s, "going on with the rest of the round");
                    return;
                }
                else
                {
                    // Neither the chore nor the rest of the round could go on. Clearing it leaves
                    // _chore as Nothing so the rest of this tick can take on new work.
                    Abandon();
                }
            }

            // A helper that is already busy takes the tick ahead of everything below, including
            // cargo return.
            if (_outpostFood.Busy && _outpostFood.Tick(s)) { s.Seats.StopWaitingSit(); return; }
            if (_netStage.Busy && _netStage.Tick(s)) { s.Seats.StopWaitingSit(); return; }

            // Sorting cargo goes back before anything new is gathered.
            if (!string.IsNullOrEmpty(s.FindSortingCargoName()))
            {
                s.Seats.StopWaitingSit();
                // ReturnSortingCargo returns true even while it only waits or walks. Carried cargo
                // therefore blocks all later work until it is put back or forgotten.
                if (ReturnSortingCargo(s, chest))
                {
                    CargoReturns++;
                    NoteSurveyPostponed(s, "putting sorting cargo back");
                    return;
                }
            }

            // Ticked again even when not busy, so it can start new carrying here, ahead of pack
            // emptying and litter.
            if (_netStage.Tick(s))
            {
                s.Seats.StopWaitingSit();
                NoteSurveyPostponed(s, "carrying for the trade network");
                return;
            }

            // A mostly full pack is emptied into the chests; gathering with room left carries on.
            if (!s.HasDepositableItems())
                _emptyingPack = false;
            else if (s.PackIsMostlyFull())
                _emptyingPack = true;
            // Hysteresis: emptying starts only once the pack is mostly full. While the last tick
            // was gathering, it is called off again unless the pack is completely full.
            if (_gathering && !s.PackIsFull())
                _emptyingPack = false;
            if (chest != null && _emptyingPack)
            {
                s.Seats.StopWaitingSit();
                // The tick is taken only while hauling finds something to do. Once it returns
                // false, emptying stops until the pack is mostly full again.
                if (s.HaulToStorage(null))
                {
                    NoteSurveyPostponed(s, "emptying its pack into the settlement's chests");
                    return;
                }
                _emptyingPack = false;
            }

            // Once the survey has been passed over too long, the loose rounds stand aside for it.
            var surveyForced = Time.time - _surveyLastRan > SurveyForcedAfter;
            // Graves are recovered only when the survey is not forced, there is storage and the
            // gathering duty is on.
            if (!surveyForced && chest != null && s.CaretakerDutyEnabled(CaretakerDuties.Gathering) &&
                CollectAbandonedGrave(s))
            {
                NoteSurveyPostponed(s, "recovering an abandoned grave");
                return;
            }

            bool dropped;
            // Picking up litter has the same three conditions as graves, and each pickup step ends
            // the tick.
            using (Perf.Measure("caretaker/collectloose"))
            {
                dropped = !surveyForced && chest != null && s.CaretakerDutyEnabled(CaretakerDuties.Gathering)
                          && CollectLoose(s);
            }
            // Taken from this tick's result, so gathering counts as going on only while the last
            // step picked up or walked to litter and the pack has room.
            _gathering = dropped && !s.PackIsFull();
            if (dropped) { NoteSurveyPostponed(s, "picking up what was left lying about"); return; }

            // Within 120 s of a pickup or of taking honey, carried goods are still hauled even
            // when the survey is forced, so fresh pickups go to storage first.
            var recentPickup = Time.time - _lastPickupAt < CarryPickupsFor;
            if ((!surveyForced || recentPickup) && chest != null && s.HasDepositableItems())
            {
                s.Seats.StopWaitingSit();
                if (s.HaulToStorage(null))
                {
                    NoteSurveyPostponed(s, "hauling what it carries to storage");
                    return;
                }
            }

            // Hives are skipped on a forced tick. TendHives itself also checks the gathering duty
            // and pack room.
            if (!surveyForced && chest != null && TendHives(s))
            {
                s.Seats.StopWaitingSit();
                NoteSurveyPostponed(s, "taking the honey from a hive");
                return;
            }

            using (Perf.Measure("caretaker/fireround"))
            {
                // The daily fire round goes ahead of the survey even on a forced tick. Each leg it
                // carries out ends the tick.
                if (FireRound(s, chest)) return;
            }

            if (surveyForced)
            {
                // Zero makes the survey below run on this very tick.
                _surveyAt = 0f;
                Debug.Log($"Innangard[caretaker]: {s.PanelName} has not surveyed for " +
                          $"{Time.time - _surveyLastRan:0}s - the loose round stands aside for one tick " +
                          "so the fires and machines are looked at");
            }

            if (Time.time >= _surveyAt)
            {
                _surveyAt = Time.time + SurveyEvery;
                // Stamped before the survey, so an early return caused by an unfinished tidy pass
                // still counts as the survey having run.
                _surveyLastRan = Time.time;
                bool something;
                using (Perf.Measure("caretaker/survey"))
                {
                    something = Survey(s, chest, intakeChests);
                }

                if (_surveyPending)
                {
                    _surveyPending = false;
                    // Zero makes the next tick resume the unfinished tidy pass at once instead of
                    // waiting SurveyEvery.
                    _surveyAt = 0f;
                }

                if (something)
                {
                    s.Seats.StopWaitingSit();
                    // The first leg of the new chore is taken straight away; its result is not
                    // needed because the chore stays set either way.
                    Pursue(s, chest);
                    return;
                }
            }

            // The loose item the round stood aside from is walked to now the survey has run.
            if (surveyForced && _loose != null && _loose.m_nview != null && _loose.m_nview.IsValid())
            {
                // The loose item chosen before the forced survey is still claimed. Walking on
                // toward it here keeps the claim from going stale.
                var atDrop = _loose.transform.position;
                s.GoTo(atDrop, 1.2f, run: s.DistanceTo(atDrop) > 8f);
                s.SetStatus("$inn_doing_caretaker_collect");
                return;
            }

            // The helpers get another turn, this time able to start work, only once the survey
            // found nothing.
            if (_outpostFood.Tick(s)) { s.Seats.StopWaitingSit(); return; }
            if (_netStage.Tick(s)) { s.Seats.StopWaitingSit(); return; }
            {
                // The idle status is chosen in this order: no chest, a supply shortage, a
                // held-back item, a homeless item (with whether its marked chests are all full),
                // then plain idle.
                var status = chest == null ? "$inn_doing_no_chest"
                    : _sawShortage ? ShortageStatus()
                    : _heldBack != null ? SmithJob.HeldBackStatus(_heldBack)
                    : _homelessName.Length > 0 ? (_homelessAllFull ? "$inn_status_caretaker_home_full " : "$inn_status_caretaker_no_home ") + _homelessName
                    : "$inn_doing_caretaker_idle";
                s.Leisure.PassTheTime(status);
            }
        }

        /// <summary>Walks to the nearest dropped item and picks it up, with what lies around it.</summary>
        private bool CollectLoose(SettlerController s)
        {
            // A new drop is searched for only when the current one is gone or invalid; Hold stops
            // the walk at once when a new one is found.
            if (_loose == null || _loose.m_nview == null || !_loose.m_nview.IsValid())
            {
                _loose = s.FindNearestCaretakerDrop(SettlerWork.TargetKind.WorkTarget);
                if (_loose != null) s.Hold();
            }
            if (_loose == null) return false;

            var at = _loose.transform.position;
            // The drop is claimed on every tick of the approach. When another worker holds it,
            // this worker lets it go and searches again on a later tick.
            if (!GroundClaims.Hold(_loose, s, s.DistanceTo(at)))
            {
                _loose = null;
                return false;
            }

            s.Seats.StopWaitingSit();
            // Reach is measured in three dimensions, so a drop on a shelf above or below the
            // worker is not counted as reached.
            if (s.DistanceTo3D(at) <= PickupReach)
            {
                s.Hold();
                // A failed pickup blacklists the drop. A successful one also sweeps up to
                // MostPickedInOneStoop more items within PickupReach and stamps the pickup time
                // for hauling.
                if (!s.TryPickup(_loose))
                {
                    s.BlacklistDrop(_loose);
                }
                else
                {
                    _lastPickupAt = Time.time;
                    s.GatherLitterAround(at, PickupReach, MostPickedInOneStoop);
                }
                GroundClaims.Release(_loose, s);
                _loose = null;
                s.ForceDropScan(); // straight to the next piece, without waiting out the rescan interval
                s.SetStatus("$inn_doing_caretaker_collect");
                return true;
            }

            s.GoTo(at, 1.2f, run: s.DistanceTo(at) > 8f);
            // An unreachable drop is logged, blacklisted and released, so the next tick goes for a
            // different one.
            if (s.Ai.PathBlocked)
            {
                Debug.Log($"Innangard[caretaker]: {s.PanelName} set aside {_loose.m_itemData?.m_shared.m_name} " +
                          $"{s.DistanceTo(at):0.0}m away - {s.Ai.PathBlockedWhy}");
                s.BlacklistDrop(_loose);
                GroundClaims.Release(_loose, s);
                _loose = null;
                return false;
            }
            s.SetStatus("$inn_doing_caretaker_collect");
            return true;
        }

        /// <summary>Walks to the nearest abandoned grave and recovers it; a grave out of reach is
        /// passed over for a while.</summary>
        private bool CollectAbandonedGrave(SettlerController s)
        {
            // Expired entries are pruned on every call, so the dictionary holds only graves still
            // being passed over.
            foreach (var id in _unreachableGraves.Where(entry => Time.time >= entry.Value).Select(entry => entry.Key).ToList())
                _unreachableGraves.Remove(id);

            // A new grave is searched for only when the current one is gone, inactive or invalid.
            // Graves currently marked unreachable are excluded from the search.
            if (_grave == null || !_grave.gameObject.activeInHierarchy || _grave.m_nview == null || !_grave.m_nview.IsValid())
            {
                _grave = s.Presence.FindNearestAbandonedGrave(_unreachableGraves.Keys.ToHashSet());
                if (_grave == null) return false;
            }

            var at = _grave.transform.position;
            s.Seats.StopWaitingSit();
            if (!s.CanReachGrave(_grave.gameObject))
            {
                // Runs when the grave is more than 8 m off. The step counts as done for this tick
                // as long as the route is open.
                s.ApproachStorage(_grave.gameObject, s.DistanceTo(at) > 8f);
                if (!s.Ai.PathBlocked)
                {
                    s.SetStatus("$inn_status_recover_grave");
                    return true;
                }
                Debug.Log($"Innangard[grave]: caretaker {s.PanelName} cannot reach abandoned grave: {s.Ai.PathBlockedWhy}");
                // The grave is passed over for 30 seconds and then becomes eligible again.
                _unreachableGraves[_grave.GetInstanceID()] = Time.time + 30f;
                _grave = null;
                return false;
            }

            s.Hold();
            // A recovery rescans for drops straight away, since the grave's contents may now be
            // lying on the ground.
            if (s.Presence.TryRecoverAbandonedGrave(_grave))
            {
                _grave = null;
                s.ForceDropScan();
                s.SetStatus("$inn_status_recover_grave");
                return true;
            }
            // A failed recovery drops the grave and returns false, so the tick goes on to litter;
            // the next call searches for a grave again.
            _grave = null;
            return false;
        }

        /// <summary>Whether a fetch from <paramref name="source"/> has stopped getting anywhere; if so,
        /// the source is set aside for a while.</summary>
        private bool FetchGoingNowhere(SettlerController s, GameObject source)
        {
            // Worked example: starting 40 m from a chest, each approach counts as progress while
            // the range shrinks by more than 0.5 m or the route is still moving. The fetch gives
            // up after 20 s without progress, or 75 s in total, whichever comes first.
            var range = Vector3.Distance(s.Position, source.transform.position);
            if (_fetchFrom != source)
            {
                // A new source restarts both clocks and the closest range, so switching sources
                // never carries an old stall over.
                _fetchFrom = source;
                _fetchSince = Time.time;
                _fetchClosest = range;
                _fetchClosestAt = Time.time;
                return false;
            }
            if (range < _fetchClosest - 0.5f || s.Ai.RouteMovingAlong)
            {
                _fetchClosest = Mathf.Min(_fetchClosest, range);
                _fetchClosestAt = Time.time;
            }
            if (Time.time - _fetchClosestAt < StopStallSeconds && Time.time - _fetchSince < FetchMostSeconds)
                return false;
            Debug.Log($"Innangard[caretaker]: {s.PanelName} gave up fetching {_wantedItem} from {source.name} " +
                      $"({range:0.0}m off after {Time.time - _fetchSince:0}s) on {_chore}; another chest for " +
                      $"{FetchSetAsideSeconds:0}s");
            // The source is set aside for FetchSetAsideSeconds, so FindSupply picks another chest
            // for the following tries.
            s.SetAsideFor(source, FetchSetAsideSeconds, 900f);
            // Cleared so that a later fetch from the same source starts its timing afresh.
            _fetchFrom = null;
            return true;
        }

        /// <summary>Whether the walk to the current stop has stopped getting nearer.</summary>
        private bool StoppedGettingAnywhere(SettlerController s)
        {
            // Unlike a fetch, a stop has no total time cap. Only 20 seconds without getting
            // nearer, while the route is not moving, ends it.
            var range = Vector3.Distance(s.Position, _target.transform.position);
            if (_stallStop != _target)
            {
                _stallStop = _target;
                _stallStopClosest = range;
                _stallStopSince = Time.time;
                return false;
            }
            if (range < _stallStopClosest - 0.5f || s.Ai.RouteMovingAlong)
            {
                _stallStopClosest = Mathf.Min(_stallStopClosest, range);
                _stallStopSince = Time.time;
                return false;
            }
            if (Time.time - _stallStopSince < StopStallSeconds) return false;
            // Cleared so that if the same target is chosen again later it starts with fresh stall
            // timing.
            _stallStop = null;
            return true;
        }

        /// <summary>Carries the current chore one step further. Returns false when it cannot go on.</summary>
        private bool Pursue(SettlerController s, Container chest)
        {
            // The claim is renewed on every step, so it lasts ClaimSeconds past the last tick
            // spent on the chore.
            StationClaim.Renew(_claimHeld, _claimant, ClaimSeconds);
            var collecting = _chore == Chore.CollectMore;
            // A collecting stop carries no item and no amount, so the remaining count is only
            // checked for the other chores.
            if (_target == null || !_target.activeInHierarchy || !collecting && _remaining <= 0) return false;
            if (!TargetStillValid(s)) return false;

            // Goods are fetched only when the pack holds none of the wanted item. With some
            // already carried, the worker goes straight to the target.
            if (!collecting && s.InventoryItemCount(_wantedItem) <= 0)
            {
                var supply = Fetch(s, chest);
                // InHand falls through, so the walk toward the target starts in the same tick as
                // the withdrawal.
                if (supply == Supply.OnTheWay) return true;
                if (supply == Supply.GaveUp) return false;
            }

            // Chests use the storage reach check, drawers use DrawerReach, and fires and machines
            // use MachineReach.
            var toChest = _chore == Chore.SortToChest || _chore == Chore.CollectMore;
            var inReach = _chore == Chore.SortToDrawer ? ItemDrawerBridge.CanReach(s, _drawerTarget, DrawerReach)
                : toChest ? s.CanReachStorage(_target)
                : s.CanReachStation(_target, MachineReach);
            if (!inReach)
            {
                if (StoppedGettingAnywhere(s))
                {
                    Debug.Log($"Innangard[caretaker]: {s.PanelName} got no nearer {_target.name} for " +
                              $"{StopStallSeconds:0}s ({Vector3.Distance(s.Position, _target.transform.position):0.0}m off) " +
                              $"on {_chore}; leaving that stop");
                    return false;
                }
                if (toChest)
                    s.ApproachStorage(_target, true);
                else if (_chore == Chore.SortToDrawer)
                    s.Approach(_target, DrawerApproach, true);
                else
                    s.ApproachStation(_target, MachineReach, true);
                if (s.Ai.PathBlocked)
                {
                    // A blocked route holds back the next survey for BlockedPathPause, so the same
                    // target is not chosen again straight away.
                    _surveyAt = Time.time + BlockedPathPause;
                    return false;
                }
                s.SetStatus(StatusFor(_chore));
                return true;
            }

            // Once in reach the worker stops and checks the target again, since its state may have
            // changed during the walk.
            s.Hold();
            if (!TargetStillValid(s)) return false;
            if (collecting) return CollectHere(s);
            if (!IsSorting(_chore)) return Feed(s);
            return PutAway(s);
        }

        /// <summary>Puts what is carried into the target chest or drawer.</summary>
        private bool PutAway(SettlerController s)
        {
            // A chest delivery loops until the chest stops taking; a drawer gets one deposit of
            // the exact prefab and quality.
            var put = _chore == Chore.SortToChest
                ? DepositAll(s, _target.GetComponent<Container>(), _wantedItem, _remaining)
                : ItemDrawerBridge.Deposit(s.Inv, _drawerTarget, _wantedItem, _wantedPrefab, _wantedQuality, _remaining);
            // A drawer that takes nothing ends the chore. A chest that takes nothing still goes on
            // to the rerouting below.
            if (put <= 0 && _chore != Chore.SortToChest) return false;
            if (put > 0)
            {
                _remaining -= put;
                // Called with the target's Container, which is null when the target is a drawer.
                s.PutAwayOutgrownAt(_target.GetComponent<Container>());
                s.SetStatus("$inn_doing_caretaker_sort");
                s.GainWorkSkill(1f);
            }

            // The chest would not take the rest: try another one.
            if (_remaining > 0 && _chore == Chore.SortToChest && s.InventoryItemCount(_wantedItem) > 0)
            {
                var into = _target.GetComponent<Container>();
                // The chest is refused for RefusedFor first, so Elsewhere and later offers do not
                // choose it again.
                Refuse(_target);
                var other = Elsewhere(s, _wantedItem, into, out var fits, out var stackSize);
                Debug.Log("Innangard[caretaker]: " + (into != null ? into.name : null) + " would not take " +
                          $"{_remaining} x {_wantedItem} - " +
                          (other != null ? "trying " + other.name + " instead" : "no other chest will have it"));
                if (other != null)
                {
                    // The rest becomes a consignment of the round, and its overflow slots are
                    // reserved in the other chest.
                    _load.Add(new Consignment { To = other, ItemName = _wantedItem, Amount = _remaining });
                    Promise(other, _remaining, fits, stackSize);
                }
                // Set to zero whether or not another chest was found. Without one, the leftovers
                // stay in the pack for hauling or cargo return.
                _remaining = 0;
            }

            if (_remaining <= 0 && _chore == Chore.SortToChest)
            {
                // A finished chest delivery may turn into a collecting stop at a nearby chest. In
                // that case the round goes on from there.
                TryCollectFromAnother(s, _target.GetComponent<Container>());
                if (_chore == Chore.CollectMore) return true;
            }
            // With nothing left, the nearest remaining consignment becomes the chore; when there
            // is none, everything is let go.
            if (_remaining <= 0 && !NextDelivery(s)) Abandon();
            return true;
        }

        /// <summary>When a sorting stop cannot be finished, goes on with the rest of the round.</summary>
        private bool CarryOn(SettlerController s)
        {
            // Only sorting chores have a round to carry on with. Fire and machine chores return
            // false and are abandoned by the caller.
            if (!IsSorting(_chore)) return false;
            var here = _target != null ? _target.GetComponent<Container>() : null;
            // The stop that could not be finished is refused for a while, so neither the rest of
            // the round nor rerouting picks it again.
            if (_target != null) Refuse(_target);
            if (_chore == Chore.SortToChest && _remaining > 0 && !string.IsNullOrEmpty(_wantedItem) &&
                s.InventoryItemCount(_wantedItem) > 0)
            {
                var other = Elsewhere(s, _wantedItem, here, out var fits, out var stackSize);
                if (other != null)
                {
                    _load.Add(new Consignment { To = other, ItemName = _wantedItem, Amount = _remaining });
                    Promise(other, _remaining, fits, stackSize);
                }
            }
            // Returns false when nothing is left to deliver, and the caller then abandons the
            // chore.
            if (_load.Count == 0) return false;
            Debug.Log($"Innangard[caretaker]: {s.PanelName} could not finish {_chore} at " +
                      $"{(here != null ? here.name : "a chest")}; going on with {_load.Count} part(s) of the round");
            _chore = Chore.Nothing;
            // The failed stop is cleared before NextDelivery so that it is not itself added to the
            // round.
            _remaining = 0;
            return NextDelivery(s);
        }

        private static int DepositAll(SettlerController s, Container into, string itemName, int amount)
        {
            // Repeats because one deposit may move less than asked. Stops at the first call that
            // moves nothing and reports the total moved.
            var moved = 0;
            while (moved < amount)
            {
                var put = s.DepositInventoryItem(into, itemName, amount - moved);
                if (put <= 0) break;
                moved += put;
            }
            return moved;
        }

        /// <summary>Another chest for a carried item, other than <paramref name="notThisOne"/>.</summary>
        private Container Elsewhere(SettlerController s, string itemName, Container notThisOne, out int fits, out int stackSize)
        {
            fits = 0;
            stackSize = 0;
            var carried = s.Inv?.GetAllItems().FirstOrDefault(item =>
                item?.m_shared != null && !item.m_equipped && item.m_shared.m_name == itemName);
            if (carried == null) return null;
            // Uses the maximum stack of the first unequipped carried stack, which Promise needs to
            // turn overflow into slots.
            stackSize = carried.m_shared.m_maxStackSize;
            return HomeFor(s, carried, SettlementStorage.Managed(s), s.ResolveIntakeStorages(), notThisOne, out fits);
        }

        private void Refuse(GameObject chest)
        {
            // Expired refusals are pruned on each new refusal, so the dictionary holds only live
            // entries.
            if (chest == null) return;
            foreach (var id in _refused.Where(seen => Time.time >= seen.Value).Select(seen => seen.Key).ToList())
                _refused.Remove(id);
            _refused[chest.GetInstanceID()] = Time.time + RefusedFor;
        }

        private bool Refused(GameObject chest)
            => chest != null && _refused.TryGetValue(chest.GetInstanceID(), out var until) && Time.time < until;

        /// <summary>Speaks for the slots a delivery will fill beyond the free stack space.</summary>
        private void Promise(Container into, int amount, int fits, int stackSize)
        {
            // Worked example: amount 120 with 30 fitting into existing stacks and a stack size of
            // 50 leaves 90 extra, so ceil(90/50) = 2 empty slots are reserved.
            var extra = amount - fits;
            if (into == null || extra <= 0 || stackSize <= 0) return;
            SettlementChores.WillFill(into, Mathf.CeilToInt((float)extra / stackSize), _claimant);
        }

        /// <summary>
        /// Slots promised by any worker count against free space, so two workers do not plan to
        /// fill the same empty slot.
        /// </summary>
        private int PromisedSlots(Container into) => SettlementChores.SlotsSpokenFor(into, _claimant);

        private void ForgetOwnReservations() => SettlementChores.Release(_claimant);

        /// <summary>Takes the nearest remaining consignment of the round as the next chore.</summary>
        private bool NextDelivery(SettlerController s)
        {
            // Walks the list backwards so that RemoveAt does not skip entries. Stale, open or
            // unmanaged destinations are dropped along the way.
            Consignment next = null;
            var nearest = float.MaxValue;
            for (var i = _load.Count - 1; i >= 0; i--)
            {
                var c = _load[i];
                if (c == null || c.Amount <= 0 || c.To == null || c.To.m_nview == null || !c.To.m_nview.IsValid() ||
                    SettlementStorage.InUse(c.To) || !SettlementStorage.IsManaged(s, c.To, false))
                {
                    _load.RemoveAt(i);
                    continue;
                }
                // A refused destination is rerouted to another home, with a fresh slot promise
                // there; when there is none, that part of the round is dropped.
                if (Refused(c.To.gameObject))
                {
                    var other = Elsewhere(s, c.ItemName, c.To, out var fits, out var stackSize);
                    if (other == null)
                    {
                        _load.RemoveAt(i);
                        continue;
                    }
                    Promise(other, c.Amount, fits, stackSize);
                    c.To = other;
                }
                var range = Vector3.Distance(s.Position, c.Where);
                if (range < nearest)
                {
                    nearest = range;
                    next = c;
                }
            }
            // Returns false when no consignment survives, which leaves the caller to abandon the
            // chore.
            if (next == null) return false;

            _load.Remove(next);
            var view = ViewOf(next.To.gameObject);
            // When the claim cannot be taken, the search recurses. The consignment has already
            // been removed, so each call shortens the list and the recursion ends.
            if (view == null || !StationClaim.Take(view, s.PersistentId, ClaimSeconds))
                return NextDelivery(s);
            // The old claim is released only after the new one is held, so this worker always
            // holds at most one claim.
            if (_claimHeld != null) StationClaim.Release(_claimHeld, _claimant);
            _claimHeld = view;
            _claimant = s.PersistentId;
            _target = next.To.gameObject;
            _chore = Chore.SortToChest;
            _wantedItem = next.ItemName;
            // Drawer fields are cleared because rounds deliver only to chests. _sourceChest is
            // kept for TargetStillValid.
            _wantedPrefab = null;
            _wantedQuality = 0;
            _drawerTarget = null;
            _remaining = next.Amount;
            Debug.Log($"Innangard[caretaker]: next in the round - {_remaining} x {_wantedItem}, " +
                      $"{_load.Count} kind(s) still aboard");
            return true;
        }

        /// <summary>Puts one unit into the fire or machine.</summary>
        private bool Feed(SettlerController s)
        {
            // When no unit could be taken from the pack, the count is left as it is and the chore
            // goes on to the next tick.
            if (!s.ConsumeInventoryItem(_wantedItem, out var consumedFlag)) return true;
            switch (_chore)
            {
                case Chore.FeedFire:
                    // A fireplace is given one unit of fuel directly. Smelters are fed through
                    // their network RPCs so the machine's owner applies the change.
                    _target.GetComponent<Fireplace>()?.AddFuel(1f);
                    break;
                case Chore.FuelSmelter:
                    ViewOn(_target.GetComponent<Smelter>())?.InvokeRPC("RPC_AddFuel");
                    break;
                case Chore.LoadSmelter:
                    // The ore prefab name comes from the conversion chosen at the survey, and the
                    // flag comes from consuming the item.
                    ViewOn(_target.GetComponent<Smelter>())?.InvokeRPC("RPC_AddOre", _orePrefab, consumedFlag);
                    break;
            }
            s.GainWorkSkill(1f);
            s.FaceTowards(_target.transform.position);
            s.Cues.Gesture(_target.name);
            // One unit per tick. When the count reaches zero, a line is spoken and the chore is
            // abandoned, which releases the claim.
            _remaining--;
            s.SetStatus(StatusFor(_chore));
            if (_remaining <= 0)
            {
                s.Cues.Line(SettlerRole.Caretaker, "a fire or furnace fed");
                Abandon();
            }
            return true;
        }

        /// <summary>Fetches the wanted item from a chest or drawer.</summary>
        private Supply Fetch(SettlerController s, Container chest)
        {
            var sorting = IsSorting(_chore);
            // A sort always fetches from the chest the offer named. Other chores ask storage for
            // any chest holding the item.
            var source = sorting ? _sourceChest : SettlementStorage.FindSupply(s, chest, _wantedItem);
            // A chest source drops any drawer. A drawer is looked up only when there is no chest
            // and the current drawer no longer holds the item.
            if (source != null)
                _sourceDrawer = null;
            else if (!sorting && (_sourceDrawer == null || !_sourceDrawer.Holds(_wantedItem)))
                _sourceDrawer = ItemDrawerBridge.FindSupply(s, _wantedItem);

            if (source == null && _sourceDrawer == null)
            {
                // No chest and no drawer holds the item, so the shortage is noted for the status
                // line and the fetch gives up.
                NoteShortage();
                return Supply.GaveUp;
            }

            var inReach = source != null ? s.CanReachStorage(source.gameObject)
                                         : ItemDrawerBridge.CanReach(s, _sourceDrawer, DrawerReach);
            if (!inReach)
            {
                // A fetch that has stalled or run too long sets the source aside, and the survey
                // then pauses for BlockedPathPause.
                if (FetchGoingNowhere(s, source != null ? source.gameObject : _sourceDrawer.GameObject))
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    return Supply.GaveUp;
                }
                if (source != null)
                    s.ApproachStorage(source.gameObject, true);
                else
                    s.Approach(_sourceDrawer.GameObject, DrawerApproach, true);
                if (s.Ai.PathBlocked)
                {
                    _surveyAt = Time.time + BlockedPathPause;
                    return Supply.GaveUp;
                }
                s.SetStatus(sorting ? "$inn_doing_caretaker_sort_fetch" : "$inn_doing_caretaker_fetch");
                return Supply.OnTheWay;
            }

            // Reached the source, so the stall tracking is reset for the next fetch.
            _fetchFrom = null;
            s.Hold();
            // A sort takes its whole remaining amount. A feed takes at most five, for example 12
            // wanted gives 5, and always at least one.
            var count = sorting ? _remaining : Mathf.Clamp(_remaining, 1, MostCarriedAtOnce);
            // Only a drawer sort restricts the withdrawal to an exact prefab and quality.
            var taken = source != null
                ? s.WithdrawAvailableFromStorage(source, _wantedItem, count, sorting,
                    _chore == Chore.SortToDrawer ? _wantedPrefab : null,
                    _chore == Chore.SortToDrawer ? _wantedQuality : 0)
                : ItemDrawerBridge.Withdraw(s.Inv, _sourceDrawer, _wantedItem, count);
            if (taken <= 0)
            {
                NoteShortage();
                // Nothing could be taken, so the survey waits EmptyHandedPause before trying
                // again.
                _surveyAt = Time.time + EmptyHandedPause;
                s.SetStatus(sorting ? "$inn_doing_caretaker_sort" : ShortageStatus());
                return Supply.GaveUp;
            }
            if (sorting && source != null)
            {
                // While at the source chest, other out-of-place kinds are taken for the same trip,
                // and a nearby chest may be added as a stop.
                TopUp(s, source);
                TryCollectFromAnother(s, source);
            }
            return Supply.InHand;
        }

        /// <summary>While the pack has room, empties a nearby chest with goods out of place before delivering.</summary>
        private void TryCollectFromAnother(SettlerController s, Container justEmptied)
        {
            // No extra stop is added for a drawer sort, or when the pack is mostly full, the round
            // carries eight kinds, six stops are reached, or 45 seconds have passed while fires or
            // litter wait.
            if (_chore == Chore.SortToDrawer || s.PackIsMostlyFull() || _load.Count >= MostKindsPerTrip ||
                _stopsThisTrip >= MostStopsPerTrip ||
                Time.time - _roundStartedAt > MostSecondsCollecting && OtherWorkWaiting(s))
                return;

            var chests = SettlementStorage.Managed(s);
            var intake = Inboxes(s.ResolveIntakeStorages());
            Container nextChest = null;
            var nextRange = float.MaxValue;
            // These tallies count why chests were passed over; they are used only in the log line.
            var heldByOthers = 0;
            var turnedAway = 0;
            var inOrder = 0;
            var tooFar = 0;
            foreach (var other in chests)
            {
                // The chest just emptied, the trip's source chest and trade chests are never
                // chosen as the next stop.
                if (other == null || other == justEmptied || other == _sourceChest || Innangard.Trade.TradeChest.Is(other))
                    continue;
                if (Refused(other.gameObject)) { turnedAway++; continue; }
                if (!Unclaimed(s, other.gameObject)) { heldByOthers++; continue; }
                var range = Vector3.Distance(s.Position, other.transform.position);
                // Chests more than 24 m away are never added to a trip.
                if (range > NextSourceWithin) { tooFar++; continue; }
                // Anything no nearer than the best so far is skipped before the costly offer
                // check.
                if (range >= nextRange) continue;
                // A chest counts only when FindSortingOffer finds something in it to move; the
                // offer itself is discarded.
                if (!FindSortingOffer(s, other, intake, chests, out _))
                {
                    inOrder++;
                    continue;
                }
                nextRange = range;
                nextChest = other;
            }
            if (nextChest == null) return;

            // Not worth it when a delivery of the round is nearer than the next chest.
            var stillDelivering = _chore == Chore.SortToChest && _remaining > 0 && _target != null;
            // Starts from the current delivery target when one is still owed, and otherwise from
            // infinity, so only consignments are compared.
            var nearestDelivery = stillDelivering ? Vector3.Distance(s.Position, _target.transform.position) : float.MaxValue;
            foreach (var c in _load)
                if (c?.To != null && c.Amount > 0)
                    nearestDelivery = Mathf.Min(nearestDelivery, Vector3.Distance(s.Position, c.Where));
            // Worked example: a delivery 12 m away against the next chest 18 m away means the
            // delivery goes first and no stop is added.
            if (nearestDelivery <= nextRange) return;

            // The delivery in hand becomes a consignment so that it is not lost when the chore
            // switches to collecting.
            if (stillDelivering)
            {
                var into = _target.GetComponent<Container>();
                if (into != null)
                    _load.Add(new Consignment { To = into, ItemName = _wantedItem, Amount = _remaining });
            }
            // Collecting carries no item. Pursue therefore skips the fetch and walks straight to
            // the chest.
            _wantedItem = null;
            _stopsThisTrip++;
            MostStopsSeen = Mathf.Max(MostStopsSeen, _stopsThisTrip);
            _chore = Chore.CollectMore;
            _target = nextChest.gameObject;
            _sourceChest = nextChest;
            _remaining = 0;
            Debug.Log($"Innangard[caretaker]: {s.PanelName} has room left; emptying {nextChest.name} {nextRange:0}m " +
                      $"away before it delivers (passed over: {inOrder} with nothing out of place, {heldByOthers} " +
                      $"held by somebody else, {turnedAway} that turned something away, {tooFar} too far)");
        }

        /// <summary>At a chest visited on the way: leaves what the round carries for it, takes what is
        /// out of place, and moves on.</summary>
        private bool CollectHere(SettlerController s)
        {
            var here = _target != null ? _target.GetComponent<Container>() : null;
            // With no container at the stop, the round goes straight on to the next delivery.
            if (here == null) return NextDelivery(s);

            // Drop-offs are skipped while the chest is open. Collecting from it still goes ahead
            // below.
            if (!SettlementStorage.InUse(here))
            {
                for (var i = _load.Count - 1; i >= 0; i--)
                {
                    var c = _load[i];
                    if (c == null || c.To != here || c.Amount <= 0) continue;
                    var left = 0;
                    // Keeps depositing until the chest stops taking or the consignment is met,
                    // adding up the total left here.
                    var moved = s.DepositInventoryItem(here, c.ItemName, c.Amount);
                    while (moved > 0 && c.Amount > 0)
                    {
                        left += moved;
                        c.Amount -= moved;
                        moved = c.Amount > 0 ? s.DepositInventoryItem(here, c.ItemName, c.Amount) : 0;
                    }
                    // A consignment is dropped once it is met or the pack holds none of its item.
                    // A partial one stays for a later stop.
                    if (c.Amount <= 0 || s.InventoryItemCount(c.ItemName) <= 0)
                        _load.RemoveAt(i);
                    if (left > 0)
                    {
                        DroppedOnTheWay++;
                        s.GainWorkSkill(1f);
                        Debug.Log($"Innangard[caretaker]: {s.PanelName} left {left} x {c.ItemName} at {here.name} " +
                                  "while collecting there");
                    }
                }
            }

            var kindsBefore = _load.Count;
            TopUp(s, here);
            // A chest that yielded nothing new is refused for a while, so later trips do not stop
            // there again.
            if (_load.Count == kindsBefore) Refuse(_target);
            // Reset before TryCollectFromAnother so that a newly set CollectMore can be told apart
            // from the finished stop.
            _chore = Chore.Nothing;
            TryCollectFromAnother(s, here);
            if (_chore == Chore.CollectMore) return true;
            return NextDelivery(s);
        }

        /// <summary>No chest is worked as an inbox.</summary>
        private static List<Container> Inboxes(List<Container> intake) => new List<Container>();

        /// <summary>Whether there is still room for a stack of this item in the chest, counting slots
        /// already promised to deliveries.</summary>
        private bool HasRoomFor(Container into, ItemDrop.ItemData item)
        {
            var inv = into.GetInventory();
            if (inv == null) return false;
            // Worked example: 3 empty slots with 2 already promised leave 1 spare slot. With a
            // stack size of 50 and no open stack space, that gives 50 > 0, so there is room.
            var spare = Mathf.Max(0, inv.GetEmptySlots() - PromisedSlots(into));
            return inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel)
                 + spare * item.m_shared.m_maxStackSize > 0;
        }

        /// <summary>Takes other out-of-place kinds from the same chest for the same trip.</summary>
        private void TopUp(SettlerController s, Container source)
        {
            var inv = source.GetInventory();
            if (inv == null || s.Inv == null) return;
            var chests = SettlementStorage.Managed(s);
            var intake = Inboxes(s.ResolveIntakeStorages());
            // Starts at 1 so that the kind already being carried counts toward MostKindsPerTrip.
            var kinds = 1;
            // Iterates over a copy, because withdrawing changes the chest's item list.
            foreach (var item in new List<ItemDrop.ItemData>(inv.GetAllItems()))
            {
                if (kinds >= MostKindsPerTrip) break;
                // Stops the whole top-up as soon as s.HasSpaceForWood() reports no room.
                if (!s.HasSpaceForWood()) return;
                if (item?.m_shared == null || !ChestSortRules.IsSortable(item) || item.m_shared.m_name == _wantedItem) continue;
                // From a trade chest, only items carrying the landed mark are taken.
                if (Innangard.Trade.TradeChest.Is(source) && !Landed(item)) continue;
                var name = item.m_shared.m_name;
                var home = HomeFor(s, item, chests, intake, source, out var fits);
                if (home == null) continue;
                // Lower precision values mean a more precise home. A kind is taken only when its
                // new home is strictly more precise than the way the source already holds it;
                // int.MaxValue means the source does not hold it.
                if (!intake.Contains(source) && ChestSortRules.Precision(home, name) >= ChestSortRules.HoldsAlready(source, name))
                    continue;
                // Takes every unit of that kind the chest holds; the amount actually withdrawn
                // becomes the consignment.
                var taken = s.WithdrawAvailableFromStorage(source, name, SettlerController.CountIn(source, name), true, null, 0);
                if (taken <= 0) continue;
                Promise(home, taken, fits, item.m_shared.m_maxStackSize);
                kinds++;
                _load.Add(new Consignment { To = home, ItemName = name, Amount = taken });
                Debug.Log($"Innangard[caretaker]: also took {taken} x {name} for the same trip");
            }
        }

        /// <summary>The best chest with room for an item: the most precise home first, then stack
        /// space over empty slots, then the nearest.</summary>
        private Container HomeFor(SettlerController s, ItemDrop.ItemData item, List<Container> chests, List<Container> intake,
            Container notThisOne, out int fits)
        {
            Container best = null;
            var bestScore = float.MaxValue;
            var bestPrecision = int.MaxValue;
            fits = 0;
            foreach (var into in chests)
            {
                if (into == notThisOne || intake.Contains(into) || Innangard.Trade.TradeChest.Is(into) ||
                    Refused(into.gameObject) || !Unclaimed(s, into.gameObject))
                    continue;
                var precision = ChestSortRules.Precision(into, item.m_shared.m_name);
                // int.MaxValue means this chest is no home for the item. Chests less precise than
                // the best so far are never considered.
                if (precision == int.MaxValue || precision > bestPrecision) continue;
                var inv = into.GetInventory();
                if (inv == null) continue;
                var stackSpace = inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel);
                var freeSlots = inv.GetEmptySlots() - PromisedSlots(into);
                // Chests with no stack space and no unpromised empty slot are skipped.
                if (stackSpace + Mathf.Max(0, freeSlots) * item.m_shared.m_maxStackSize <= 0) continue;
                // Worked example: both at precision 2, chest A with no stack space 10 m away
                // scores 1.01, while chest B with stack space 30 m away scores 0.03 and wins.
                var score = (stackSpace > 0 ? 0f : 1f) + Vector3.Distance(s.Position, into.transform.position) * RangeWeight;
                // A more precise chest always takes over. At equal precision, the lower score
                // wins.
                if (precision < bestPrecision || score < bestScore)
                {
                    bestPrecision = precision;
                    bestScore = score;
                    best = into;
                    fits = stackSpace;
                }
            }
            return best;
        }

        private void NoteShortage()
        {
            // A sort to a chest never reports a shortage. Other chores record the first missing
            // item and what needed it.
            _sawShortage = _chore != Chore.SortToChest;
            if (_sawShortage) RememberShortage(_wantedItem, _target);
        }

        /// <summary>Whether the current chore's target still wants what is being brought.</summary>
        private bool TargetStillValid(SettlerController s)
        {
            // A sort whose pack is empty and whose source is no longer managed is dropped, unless
            // the source is a trade chest; collecting stops are exempt from this.
            if (IsSorting(_chore) && _chore != Chore.CollectMore && s.InventoryItemCount(_wantedItem) <= 0 &&
                !SettlementStorage.IsManaged(s, _sourceChest, false) && !Innangard.Trade.TradeChest.Is(_sourceChest))
                return false;

            switch (_chore)
            {
                case Chore.SortToChest:
                {
                    var into = _target.GetComponent<Container>();
                    // A chest delivery stays valid only while the chest is managed, networked and
                    // not open.
                    return SettlementStorage.IsManaged(s, into, false) && into != null && into.m_nview != null &&
                           into.m_nview.IsValid() && !SettlementStorage.InUse(into);
                }
                case Chore.CollectMore:
                {
                    var from = _target.GetComponent<Container>();
                    return SettlementStorage.IsManaged(s, from, false) && !SettlementStorage.InUse(from);
                }
                case Chore.SortToDrawer:
                    // A drawer stays valid only while it still matches the exact prefab and
                    // quality being carried.
                    return _drawerTarget != null && _drawerTarget.Matches(_wantedPrefab, _wantedQuality);
                case Chore.FeedFire:
                {
                    var fire = _target.GetComponent<Fireplace>();
                    var view = ViewOn(fire);
                    // Fuel is rounded up before the comparison. For example, with a maximum of 6,
                    // 5.2 rounds to 6, which is not below 6, so the fire counts as full.
                    return fire != null && view != null && view.IsValid() &&
                           Mathf.CeilToInt(view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f)) < fire.m_maxFuel;
                }
                case Chore.FuelSmelter:
                {
                    var smelter = _target.GetComponent<Smelter>();
                    var view = ViewOn(smelter);
                    // A smelter still takes fuel while there is room for at least one whole unit.
                    return smelter != null && view != null && view.IsValid() &&
                           view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) <= smelter.m_maxFuel - 1f;
                }
                case Chore.LoadSmelter:
                {
                    var smelter = _target.GetComponent<Smelter>();
                    var view = ViewOn(smelter);
                    // Ore stays wanted while the queue is below the maximum and the machine still
                    // converts the chosen ore prefab.
                    if (smelter == null || view == null || !view.IsValid() ||
                        view.GetZDO().GetInt(ZDOVars.s_queued, 0) >= smelter.m_maxOre)
                        return false;
                    return smelter.m_conversion.Any(c => c != null && c.m_from != null && c.m_from.gameObject.name == _orePrefab);
                }
                default:
                    return false;
            }
        }

        /// <summary>Looks for the next chore: tidying the chests, then machines, fires and the dock.</summary>
        private bool Survey(SettlerController s, Container chest, List<Container> intake)
        {
            intake = Inboxes(intake);
            // Tallies are kept while a tidy pass is being resumed within TidyResumeWithin, so the
            // counts cover the whole pass.
            if (!_tidyActive || Time.time - _tidyTouched > TidyResumeWithin)
                ClearSurveyCounts();
            if (chest == null && ItemDrawerBridge.FindTargets(s).Count == 0)
            {
                ReportIdle(s, "no intake chest, no storage and no drawers");
                return false;
            }

            Offer best = default;
            var found = false;
            var chests = SettlementStorage.Managed(s);
            // The time sorting may keep precedence: 60 s while the chest plan is being resorted,
            // and 300 s otherwise.
            var budget = ChestPlan.Resorting(s) ? ResortYieldsAfter : TidyYieldsAfter;
            var tidiedLongEnough = _tidying && Time.time - _tidyingSince >= budget;
            // Waiting litter keeps machines and fires out of the survey, but only for
            // MachinesStarveAfter after the last machine chore began.
            var litterFirst = s.CaretakerDutyEnabled(CaretakerDuties.Gathering) && s.LitterWaiting() &&
                              Time.time - _lastMachineChoreAt < MachinesStarveAfter;
            var tidiedFirst = false;
            if (!tidiedLongEnough)
            {
                tidiedFirst = true;
                // An unfinished pass returns at once and sets _surveyPending, so Tick resumes it
                // on the next tick.
                if (!ConsiderTidying(s, intake, chests, ref best, ref found))
                {
                    _surveyPending = true;
                    return false;
                }
                // A complete pass that found nothing out of place ends the tidying spell.
                if (!found)
                {
                    _tidying = false;
                    Debug.Log($"Innangard[caretaker]: {s.PanelName} has the chests in order after " +
                              $"{Time.time - _tidyingSince:0}s");
                }
            }

            foreach (var smelter in SceneObjectCache.Get<Smelter>(1f))
            {
                // Machines are looked at only when tidying offered nothing and litter is not
                // first. Claimed machines are skipped before they are counted.
                if (found || litterFirst || !IsOurs(s, smelter) || !Unclaimed(s, smelter.gameObject)) continue;
                _sawSmelters++;
                var view = ViewOn(smelter);
                if (view == null || !view.IsValid()) continue;
                var zdo = view.GetZDO();
                var range = Vector3.Distance(s.Position, smelter.transform.position);
                ConsiderSmelterFuel(s, chests, smelter, zdo, range, ref best, ref found);
                ConsiderSmelterOre(s, chests, smelter, zdo, range, ref best, ref found);
            }

            // Fires use the ordinary RunsLowAt threshold here; the daily round uses the higher
            // RoundTopsUpBelow.
            if (!found && !litterFirst && s.CaretakerDutyEnabled(CaretakerDuties.Fires))
                ConsiderFires(s, chests, ref best, ref found, RunsLowAt);

            // Landed goods on the dock are always considered with a bias of -20, so they can
            // outrank any machine or fire offer found above.
            if (s.CaretakerDutyEnabled(CaretakerDuties.Sorting))
            {
                foreach (var dock in Innangard.Trade.TradeChest.Of(Frithstone.FindFor(s.Home, s.OwnerId)))
                {
                    _sawDock = true;
                    if (FindSortingOffer(s, dock, intake, chests, out var offer, DockFirst, true))
                        Prefer(ref best, ref found, offer);
                    else if (Landed(dock) > 0)
                        _dockStuck = true;
                }
            }

            // When the tidy budget has run out, tidying still gets a pass here, but only after
            // machines, fires and the dock offered nothing.
            if (!found && !tidiedFirst && !ConsiderTidying(s, intake, chests, ref best, ref found))
            {
                _surveyPending = true;
                return false;
            }

            SayTheDockIsStuck(s);
            if (!found) ReportIdle(s, Nothing(s, intake));
            // Even a found offer can fail in Begin when its claim is lost, and then the survey
            // reports nothing to do.
            return found && Begin(s, best);
        }

        /// <summary>Works through the settlement's chests for goods out of place, within a time budget
        /// per tick. Returns false while the pass is not finished.</summary>
        private bool ConsiderTidying(SettlerController s, List<Container> intake, List<Container> chests, ref Offer best, ref bool found)
        {
            using (Perf.Measure("caretaker/survey.tidy"))
            {
                // With sorting switched off, the pass counts as finished at once and offers
                // nothing.
                if (!s.CaretakerDutyEnabled(CaretakerDuties.Sorting))
                {
                    _tidyActive = false;
                    return true;
                }
                // The plan is rebuilt with intake chests first and then every other managed chest
                // once. The partial best of any stale pass is discarded.
                if (!_tidyActive || Time.time - _tidyTouched > TidyResumeWithin)
                {
                    _tidyPlan = new List<Container>(intake.Count + chests.Count);
                    _tidyPlan.AddRange(intake);
                    foreach (var c in chests)
                        if (!intake.Contains(c)) _tidyPlan.Add(c);
                    _tidyIndex = 0;
                    _tidyBest = default;
                    _tidyFound = false;
                    _tidyActive = true;
                }
                // Touching the plan here keeps it alive for the next TidyResumeWithin seconds.
                _tidyTouched = Time.time;
                TidyClock.Restart();
                while (_tidyIndex < _tidyPlan.Count)
                {
                    var c = _tidyPlan[_tidyIndex++];
                    if (c != null && FindSortingOffer(s, c, intake, chests, out var offer))
                        Prefer(ref _tidyBest, ref _tidyFound, offer);
                    // The budget is checked only while more chests remain, so the last chest
                    // always completes the pass. After 1 ms the pass returns false and resumes
                    // from _tidyIndex next tick.
                    if (_tidyIndex < _tidyPlan.Count && TidyClock.Elapsed.TotalMilliseconds >= TidyBudgetMilliseconds)
                        return false;
                }
                _tidyActive = false;
                // The pass's best offer joins the survey's offers only now that every chest has
                // been seen.
                if (_tidyFound) Prefer(ref best, ref found, _tidyBest);
                _tidyBest = default;
                _tidyFound = false;
                _tidyPlan = null;
                return true;
            }
        }

        private void ConsiderSmelterFuel(SettlerController s, List<Container> chests, Smelter smelter, ZDO zdo, float range,
            ref Offer best, ref bool found)
        {
            // Machines without a fuel slot are skipped, as is any worker that does not do machine
            // fuel.
            if (!Does(s, CaretakerDuties.MachineFuel) || smelter.m_maxFuel <= 0 || smelter.m_fuelItem == null) return;
            var fuel = zdo.GetFloat(ZDOVars.s_fuel, 0f);
            // Worked example: with a maximum fuel of 20, the machine counts as low at 7 or below.
            if (fuel > smelter.m_maxFuel * RunsLowAt) return;
            var fuelName = smelter.m_fuelItem.m_itemData.m_shared.m_name;
            // With no supply anywhere in storage, the shortage is recorded with the fuel's prefab
            // name and no offer is made.
            if (!SettlementStorage.HasSupply(s, chests, fuelName))
            {
                _sawShortage = true;
                RememberShortage(fuelName, smelter.gameObject, smelter.m_fuelItem.gameObject.name);
                return;
            }
            // Production may hold fuel back. With no spare, the item is recorded as held back
            // together with how much was wanted.
            var spare = SettlementProduction.Spare(s, fuelName);
            // Worked example: a maximum of 20 with 3 in the machine wants ceil(15 - 3) = 12 units.
            var wanted = Mathf.CeilToInt(smelter.m_maxFuel * FilledTo - fuel);
            if (spare <= 0)
            {
                if (_heldBack == null) _heldBack = fuelName;
                SettlementProduction.NoteHeldBack(s, fuelName, wanted);
                return;
            }
            // An empty machine scores 0, and one with fuel scores from 1 upward by its fill level,
            // so empty machines are served first. The amount is capped by spare stock and is at
            // least 1.
            Prefer(ref best, ref found, new Offer
            {
                Target = smelter.gameObject,
                Kind = Chore.FuelSmelter,
                ItemName = fuelName,
                Amount = Mathf.Max(1, Mathf.Min(spare, wanted)),
                Score = (fuel <= 0f ? 0f : 1f + fuel / smelter.m_maxFuel) + range * RangeWeight
            });
        }

        private void ConsiderSmelterOre(SettlerController s, List<Container> chests, Smelter smelter, ZDO zdo, float range,
            ref Offer best, ref bool found)
        {
            // Skipped for workers without machine input and for machines without ore capacity or
            // conversions.
            if (!Does(s, CaretakerDuties.MachineInput) || smelter.m_maxOre <= 0 || smelter.m_conversion == null ||
                smelter.m_conversion.Count == 0)
                return;
            // Worked example: with a maximum of 10 ore, the machine counts as low with 3 or fewer
            // queued.
            var queued = zdo.GetInt(ZDOVars.s_queued, 0);
            if (queued > smelter.m_maxOre * RunsLowAt) return;

            // Keep on with what is already queued; otherwise the first ore there is a spare supply of.
            var alreadyQueued = queued > 0 ? zdo.GetString(ZDOVars.s_item0, "") : string.Empty;
            // Keeping to the ore already queued avoids mixing inputs. For an empty queue, the
            // first conversion with both stock and spare is chosen.
            var conversion = !string.IsNullOrEmpty(alreadyQueued)
                ? smelter.m_conversion.FirstOrDefault(c => c != null && c.m_from != null && c.m_from.gameObject.name == alreadyQueued)
                : smelter.m_conversion.FirstOrDefault(c => c != null && c.m_from != null &&
                    SettlementStorage.HasSupply(s, chests, c.m_from.m_itemData.m_shared.m_name) &&
                    SettlementProduction.Spare(s, c.m_from.m_itemData.m_shared.m_name) > 0);
            // Worked example: ceil(10 × 0.75) = 8 minus 2 queued gives 6 wanted.
            var wanted = Mathf.CeilToInt(smelter.m_maxOre * FilledTo) - queued;

            // No usable conversion: when some ore is stocked but held back by production, that is
            // noted; otherwise the first conversion's ore is recorded as a shortage.
            if (conversion?.m_from == null)
            {
                var stocked = smelter.m_conversion.FirstOrDefault(c => c != null && c.m_from != null &&
                    SettlementStorage.HasSupply(s, chests, c.m_from.m_itemData.m_shared.m_name));
                if (stocked != null)
                {
                    if (_heldBack == null) _heldBack = stocked.m_from.m_itemData.m_shared.m_name;
                    SettlementProduction.NoteHeldBack(s, stocked.m_from.m_itemData.m_shared.m_name, wanted);
                    return;
                }
                _sawShortage = true;
                var any = smelter.m_conversion.FirstOrDefault(c => c != null && c.m_from != null);
                RememberShortage(any?.m_from?.m_itemData?.m_shared?.m_name, smelter.gameObject,
                    any != null && any.m_from != null ? any.m_from.gameObject.name : null);
                return;
            }

            var oreName = conversion.m_from.m_itemData.m_shared.m_name;
            if (!SettlementStorage.HasSupply(s, chests, oreName))
            {
                _sawShortage = true;
                RememberShortage(oreName, smelter.gameObject, conversion.m_from.gameObject.name);
                return;
            }
            var productName = conversion.m_to?.m_itemData?.m_shared?.m_name;
            // No ore is loaded when production reports it wants no more of the product.
            if (!string.IsNullOrEmpty(productName) && !SettlementProduction.WantsMore(s, productName, out _)) return;
            var spare = SettlementProduction.Spare(s, oreName);
            if (spare <= 0)
            {
                if (_heldBack == null) _heldBack = oreName;
                SettlementProduction.NoteHeldBack(s, oreName, wanted);
                return;
            }
            // An empty queue scores 0.25, so an empty machine's fuel at 0 goes ahead of its ore.
            // Any queued ore scores 1.25 or more.
            Prefer(ref best, ref found, new Offer
            {
                Target = smelter.gameObject,
                Kind = Chore.LoadSmelter,
                ItemName = oreName,
                OrePrefab = conversion.m_from.gameObject.name,
                Amount = Mathf.Max(1, Mathf.Min(spare, wanted)),
                Score = (queued <= 0 ? 0.25f : 1.25f + (float)queued / smelter.m_maxOre) + range * RangeWeight
            });
        }

        /// <summary>
        /// The threshold is a parameter so that the daily round can look at the same fires with a
        /// higher cutoff.
        /// </summary>
        private void ConsiderFires(SettlerController s, List<Container> chests, ref Offer best, ref bool found, float lowAt = RunsLowAt)
        {
            using (Perf.Measure("caretaker/survey.fires"))
            {
                foreach (var fire in SceneObjectCache.Get<Fireplace>(1f))
                {
                    // Counts every fire the cache returns, including ones that are not the
                    // settlement's, for the idle report.
                    _sawFires++;
                    // Fires with infinite fuel, fires that cannot be refilled and fires without a
                    // fuel item are never fed.
                    if (!IsOurs(s, fire) || !Unclaimed(s, fire.gameObject) || fire.m_infiniteFuel || !fire.m_canRefill ||
                        fire.m_fuelItem == null || fire.m_maxFuel <= 0f)
                        continue;
                    var view = ViewOn(fire);
                    if (view == null || !view.IsValid()) continue;
                    _firesOurs++;
                    var fuel = view.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
                    // Worked example: with a maximum of 10 at the 0.35 threshold, the fire counts
                    // as low at 3.5 fuel or below.
                    if (fuel > fire.m_maxFuel * lowAt) continue;
                    _firesRunningLow++;
                    var fuelName = fire.m_fuelItem.m_itemData.m_shared.m_name;
                    if (!SettlementStorage.HasSupply(s, chests, fuelName))
                    {
                        _firesUnsupplied++;
                        _sawShortage = true;
                        RememberShortage(fuelName, fire.gameObject, fire.m_fuelItem.gameObject.name);
                        continue;
                    }
                    var range = Vector3.Distance(s.Position, fire.transform.position);
                    // Worked example: 2 fuel in a fire with a maximum of 10, 30 m away, wants
                    // ceil(7.5 - 2) = 6 and scores 10 + 0.2 + 0.03 = 10.23. The base of 10 puts
                    // fires behind any machine offer at a similar range.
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
        }

        private List<ItemDrawerBridge.Target> DrawersThisFrame(SettlerController s)
        {
            // The drawer list is fetched once per frame and shared by every FindSortingOffer call
            // in that frame.
            if (_drawers == null || _drawersFrame != Time.frameCount)
            {
                _drawers = ItemDrawerBridge.FindTargets(s);
                _drawersFrame = Time.frameCount;
            }
            return _drawers;
        }

        /// <summary>The best move of something out of <paramref name="inbox"/> into a drawer or a chest
        /// that is a better home for it.</summary>
        private bool FindSortingOffer(SettlerController s, Container inbox, List<Container> intake, List<Container> chests,
            out Offer offer, float bias = 0f, bool landedOnly = false)
        {
            offer = default;
            var inv = inbox != null ? inbox.GetInventory() : null;
            // An open chest is never sorted from.
            if (inv == null || SettlementStorage.InUse(inbox)) return false;
            var found = false;
            // Strays in a chest that was told what it holds, and is not a catch-all, get a -15
            // bonus so they are moved out first.
            var strays = !intake.Contains(inbox) && ChestSortRules.WasToldWhatItHolds(inbox) && !ChestSortRules.IsCatchAll(inbox)
                ? StraysFirst : 0f;
            var drawers = DrawersThisFrame(s);
            var homeless = false;
            SeenThisChest.Clear();
            var homelessName = string.Empty;
            var homelessFull = 0;

            foreach (var item in inv.GetAllItems())
            {
                if (item == null || item.m_stack <= 0 || item.m_equipped || !ChestSortRules.IsSortable(item)) continue;
                if (landedOnly && !Landed(item)) continue;
                var name = item.m_shared.m_name;
                // Only the first stack of each name is considered per chest; other stacks of it
                // are left to the withdrawal.
                if (!SeenThisChest.Add(name)) continue;
                // heldAt is how precisely this chest already holds the item, or int.MaxValue when
                // it does not.
                var heldAt = intake.Contains(inbox) ? int.MaxValue : ChestSortRules.HoldsAlready(inbox, name);
                var belongsHere = heldAt != int.MaxValue;
                // Kinds the worker already carries are skipped, so new sorting never mixes with
                // cargo in the pack.
                if (s.InventoryItemCount(name) > 0) continue;
                // Units that other workers have already reserved to take from this chest are
                // subtracted.
                var available = SettlerController.CountIn(inbox, name) - SettlementChores.BeingTakenFrom(inbox, name, s.PersistentId);
                if (available <= 0) continue;

                var placed = false;
                foreach (var drawer in drawers)
                {
                    // Drawers are offered only for items that do not belong where they lie. Drawer
                    // offers get a further -10, so drawers go ahead of chests.
                    if (belongsHere || !ItemDrawerBridge.CanStore(item, drawer) || !Unclaimed(s, drawer.GameObject)) continue;
                    placed = true;
                    Prefer(ref offer, ref found, new Offer
                    {
                        Target = drawer.GameObject,
                        From = inbox,
                        Drawer = drawer,
                        Kind = Chore.SortToDrawer,
                        ItemName = name,
                        ItemPrefab = item.m_dropPrefab.name,
                        ItemQuality = item.m_quality,
                        Amount = Mathf.Min(item.m_stack, available),
                        Score = bias + strays - 10f + Vector3.Distance(s.Position, drawer.Position) * RangeWeight
                    });
                }

                // The most precise home with room, and how many more precise ones are full.
                var bestPrecision = int.MaxValue;
                // fullAhead counts full chests that are more precise than the best chest with room
                // so far, and it resets whenever a better chest with room is found.
                var fullAhead = 0;
                foreach (var into in chests)
                {
                    if (into == inbox || intake.Contains(into) || Innangard.Trade.TradeChest.Is(into) ||
                        Refused(into.gameObject) || !Unclaimed(s, into.gameObject))
                        continue;
                    var precision = ChestSortRules.Precision(into, name);
                    if (!HasRoomFor(into, item))
                    {
                        if (precision < bestPrecision) fullAhead++;
                    }
                    else if (precision < bestPrecision)
                    {
                        bestPrecision = precision;
                        fullAhead = 0;
                    }
                }
                // An item that belongs here stays unless a strictly more precise chest with room
                // exists.
                if (belongsHere && bestPrecision >= heldAt) continue;

                foreach (var into in chests)
                {
                    if (into == inbox || intake.Contains(into) || Innangard.Trade.TradeChest.Is(into) ||
                        Refused(into.gameObject) || !Unclaimed(s, into.gameObject))
                        continue;
                    var intoInv = into.GetInventory();
                    // Only chests at exactly the best precision are offered.
                    if (intoInv == null || bestPrecision == int.MaxValue ||
                        ChestSortRules.Precision(into, name) != bestPrecision) continue;
                    var fits = intoInv.FindFreeStackSpace(name, item.m_worldLevel);
                    var spare = Mathf.Max(0, intoInv.GetEmptySlots() - PromisedSlots(into));
                    // Worked example: 40 available, 10 stack space, 1 unpromised empty slot at a
                    // stack of 50 gives min(40, 60) = 40.
                    var amount = Mathf.Min(available, fits + spare * item.m_shared.m_maxStackSize);
                    if (amount <= 0) continue;
                    placed = true;
                    Prefer(ref offer, ref found, new Offer
                    {
                        Target = into.gameObject,
                        From = inbox,
                        Kind = Chore.SortToChest,
                        ItemName = name,
                        Amount = amount,
                        Fits = fits,
                        StackSize = item.m_shared.m_maxStackSize,
                        Score = bias + strays + (fits > 0 ? 0f : 1f) + Vector3.Distance(s.Position, into.transform.position) * RangeWeight
                    });
                }
                // A kind with neither a drawer nor a chest is homeless. The first such kind in the
                // chest is remembered along with its full count.
                if (!placed)
                {
                    homeless = true;
                    if (homelessName.Length == 0)
                    {
                        homelessName = name;
                        homelessFull = fullAhead;
                    }
                }
            }

            // The first homeless kind across the survey feeds the status line. The log line is
            // rate-limited by a static time shared by all caretakers.
            if (homeless)
            {
                _sortHomeless++;
                if (_homelessName.Length == 0)
                {
                    _homelessName = homelessName;
                    _homelessAllFull = homelessFull > 0;
                }
                if (Time.time >= _nextHomelessReport)
                {
                    _nextHomelessReport = Time.time + 60f;
                    Debug.Log("Innangard[caretaker]: " + homelessName + " in " + inbox.name +
                              " belongs in no chest this settlement has room in - mark a chest for it, or empty one" +
                              (homelessFull > 0 ? $" ({homelessFull} chest(s) marked for it, all full)" : string.Empty));
                }
            }
            return found;
        }

        /// <summary>Why the survey found nothing, for the idle report.</summary>
        private string Nothing(SettlerController s, List<Container> intake)
            => $"{_sawSmelters} machine(s) of the settlement's wanted nothing; " +
               $"{_sawFires} fire(s) in reach, {_firesOurs} the settlement's, " +
               $"{_firesRunningLow} of those running low, {_firesUnsupplied} with no fuel in store; " +
               (_sawDock ? _dockStuck ? "a dock with a load nobody can house" : "a dock, empty" : "no dock") + "; " +
               $"{intake.Count} intake chest(s) with nothing to sort, " +
               $"{_sortHomeless} of them holding something no chest has room for; duties: " +
               "fires " + OnOff(s, CaretakerDuties.Fires) + ", sorting " + OnOff(s, CaretakerDuties.Sorting) +
               ", machine fuel " + OnOff(s, CaretakerDuties.MachineFuel) +
               ", machine input " + OnOff(s, CaretakerDuties.MachineInput);

        /// <summary>
        /// Written in capitals when off, so disabled duties stand out in the idle report.
        /// </summary>
        private static string OnOff(SettlerController s, CaretakerDuties duty)
            => s.CaretakerDutyEnabled(duty) ? "on" : "OFF";

        /// <summary>Whether an item was landed on the dock.</summary>
        private static bool Landed(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.ContainsKey("inn_landed");

        /// <summary>How many landed sortable items a dock chest is holding.</summary>
        private static int Landed(Container dock)
        {
            // Adds up whole stacks of sortable items that carry the landed mark; Survey uses the
            // total to tell an empty dock from a stuck one.
            var inv = dock != null ? dock.GetInventory() : null;
            if (inv == null) return 0;
            var total = 0;
            foreach (var item in inv.GetAllItems())
                if (item != null && item.m_stack > 0 && ChestSortRules.IsSortable(item) && Landed(item))
                    total += item.m_stack;
            return total;
        }

        /// <summary>Resets the tallies the idle-round explanation reads.</summary>
        private void ClearSurveyCounts()
        {
            // Resets every tally the idle report, the shortage status and the held-back status
            // read.
            _sawDock = _dockStuck = false;
            _sortHomeless = 0; _homelessName = string.Empty; _homelessAllFull = false;
            _sawShortage = false; _heldBack = null; _shortItem = _shortFor = string.Empty;
            _sawSmelters = 0; _sawFires = 0; _firesOurs = _firesRunningLow = _firesUnsupplied = 0;
        }

        /// <summary>The morning round of the settlement's fires: once each in-game day, every fire
        /// below <see cref="RoundTopsUpBelow"/> is topped up. Returns whether it carried out a leg.</summary>
        private bool FireRound(SettlerController s, Container chest)
        {
            // With fires switched off, the round never opens.
            if (!s.CaretakerDutyEnabled(CaretakerDuties.Fires)) return false;
            // Without an environment manager, the day stays the same, so no new round opens.
            var day = EnvMan.instance != null ? EnvMan.instance.GetDay() : _fireRoundDay;
            // A new day opens the round and resets the count of fires fed.
            if (day != _fireRoundDay)
            {
                _fireRoundDay = day;
                _fireRoundOpen = true;
                _fireRoundFed = 0;
            }
            if (!_fireRoundOpen) return false;
            // After 60 fires the round closes for the day.
            if (_fireRoundFed >= MostFiresPerRound)
            {
                _fireRoundOpen = false;
                return false;
            }
            // Clears the tallies so that the round's log line counts only this look.
            ClearSurveyCounts();
            Offer best = default;
            var found = false;
            // Uses the 0.6 threshold, so fires too full for the survey's 0.35 cutoff are still
            // topped up once a day.
            ConsiderFires(s, SettlementStorage.Managed(s), ref best, ref found, RoundTopsUpBelow);
            // The round closes for the day when no fire wants fuel.
            if (!found)
            {
                if (_fireRoundFed > 0)
                    Debug.Log($"Innangard[caretaker]: {s.PanelName} finished its morning round - {_fireRoundFed} fire(s) fed");
                _fireRoundOpen = false;
                return false;
            }
            s.Seats.StopWaitingSit();
            Debug.Log($"Innangard[caretaker]: {s.PanelName} on its morning round of the fires - " +
                      $"{_firesRunningLow} of {_firesOurs} want fuel, {_fireRoundFed} fed so far");
            // Counted before Begin, so a leg that fails to start still counts toward the cap.
            _fireRoundFed++;
            // The first leg is taken straight away; true ends the tick.
            return Begin(s, best) && Pursue(s, chest);
        }

        /// <summary>Says, now and then, that the survey is behind while doing something else.</summary>
        private void NoteSurveyPostponed(SettlerController s, string by)
        {
            // Silent until the survey is 30 s overdue, then at most once every 15 s.
            if (Time.time - _surveyLastRan < SurveyOverdueAfter || Time.time < _postponedReportAt) return;
            _postponedReportAt = Time.time + IdleReportEvery;
            Debug.Log("Innangard[caretaker]: " + s.PanelName + " has not surveyed for " +
                      $"{Time.time - _surveyLastRan:0}s - {by}. Machines and fires are only looked at " +
                      "when this tick reaches the survey.");
        }

        /// <summary>Says, at most once per <see cref="IdleReportEvery"/>, why the round found nothing.</summary>
        private void ReportIdle(SettlerController s, string because)
        {
            // Rate-limited to once every 15 s per worker.
            if (Time.time < _idleReportAt) return;
            _idleReportAt = Time.time + IdleReportEvery;
            Debug.Log($"Innangard[caretaker]: {s.PanelName} found nothing to do - {because}");
        }

        /// <summary>Says, at most once per <see cref="DockComplaintEvery"/>, that the dock holds a load
        /// no chest will take.</summary>
        private void SayTheDockIsStuck(SettlerController s)
        {
            // Says so only when the last survey marked the dock as stuck, and at most once every
            // 40 s.
            if (!_dockStuck || Time.time < _dockComplaintAt) return;
            _dockComplaintAt = Time.time + DockComplaintEvery;
            s.SetStatus("$inn_status_caretaker_dock_full");
            s.SayMoment("dock_full");
            Debug.Log("Innangard[caretaker]: " + s.PanelName +
                      " has a caravan's load on the dock and no chest in the settlement will take any of it");
        }

        private static void Prefer(ref Offer best, ref bool found, Offer offer)
        {
            // Strictly lower scores win, so on a tie the first offer found is kept.
            if (!found || offer.Score < best.Score)
            {
                best = offer;
                found = true;
            }
        }

        /// <summary>Claims the offer's target and takes the offer on as the current chore.</summary>
        private bool Begin(SettlerController s, Offer offer)
        {
            // Targets without a network view cannot be claimed and are refused at once.
            var view = ViewOf(offer.Target);
            if (view == null) return false;
            // When SettlementSorting.TakeIt returns true for a chest sort, the offer is not taken
            // on.
            if (offer.Kind == Chore.SortToChest && offer.From != null &&
                SettlementSorting.TakeIt(s, offer.From, offer.Target.GetComponent<Container>(), offer.ItemName, offer.Amount))
                return false;
            if (offer.Kind == Chore.SortToChest)
                SettlementSorting.Walked(s, offer.Amount);
            // The old chore is let go before claiming. If the claim then fails, the worker is left
            // with no chore at all.
            Abandon();
            if (!StationClaim.Take(view, s.PersistentId, ClaimSeconds)) return false;
            // The units to take from the source are reserved so that other workers subtract them
            // in FindSortingOffer.
            if ((offer.Kind == Chore.SortToChest || offer.Kind == Chore.SortToDrawer) && offer.From != null)
                SettlementChores.WillTake(offer.From, offer.ItemName, offer.Amount, s.PersistentId);

            // A first sorting offer starts the tidying spell. Any other chore taken during the
            // spell restarts the spell's clock, so sorting gets a full budget again afterwards.
            if (IsSorting(offer.Kind))
            {
                if (!_tidying)
                {
                    _tidying = true;
                    _tidyingSince = Time.time;
                    Debug.Log("Innangard[caretaker]: " + s.PanelName +
                              " has started on the chests and will see them through before anything else");
                }
            }
            else if (_tidying)
            {
                _tidyingSince = Time.time;
                Debug.Log($"Innangard[caretaker]: {s.PanelName} stood aside from the chests for {offer.Kind}; " +
                          "back to them after it");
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
            // A new chore starts a new trip, with no stops and a fresh collecting clock.
            _stopsThisTrip = 0;
            _roundStartedAt = Time.time;
            // Only fire and machine chores stamp the time that waiting litter is measured against.
            if (_chore == Chore.FeedFire || _chore == Chore.FuelSmelter || _chore == Chore.LoadSmelter)
                _lastMachineChoreAt = Time.time;
            // The loose item being walked to is forgotten, so the litter round searches again
            // later.
            _loose = null;
            // Only chest sorts reserve overflow slots, using the offer's stack space and stack
            // size.
            if (_chore == Chore.SortToChest)
                Promise(offer.Target.GetComponent<Container>(), offer.Amount, offer.Fits, offer.StackSize);
            Debug.Log($"Innangard[caretaker]: target={_chore} item={_wantedItem} amount={_remaining}");
            return true;
        }

        /// <summary>Gives up the current chore, its claim, the round and any promised slots.</summary>
        private void Abandon()
        {
            // Released with the claimant that took it, and only when a claim is held.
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
            // The round is cleared, but goods already carried stay in the pack for hauling or
            // cargo return.
            _load.Clear();
            // Every slot and take reservation of this worker is released as well.
            ForgetOwnReservations();
        }

        /// <summary>Where carried sorting cargo goes back to: its home chest, else an intake chest
        /// that does not refuse it, else the given one.</summary>
        private Container ReturnTarget(SettlerController s, string carrying, Container intakeChest)
        {
            // The cached target is reused while the carried item is unchanged, the chest is valid
            // and the chest is not refused.
            if (_returnItem == carrying && _returnTo != null && _returnTo.m_nview != null && _returnTo.m_nview.IsValid() &&
                !Refused(_returnTo.gameObject))
                return _returnTo;
            _returnItem = carrying;
            // Tries a home chest first, then the first intake storage that does not refuse the
            // item, then the given intake chest.
            _returnTo = Elsewhere(s, carrying, null, out _, out _);
            if (_returnTo == null)
                _returnTo = s.ResolveIntakeStorages().FirstOrDefault(into => into != null && !ChestSortRules.Refuses(into, carrying))
                            ?? intakeChest;
            return _returnTo;
        }

        /// <summary>Carries sorting cargo back to a chest.</summary>
        private bool ReturnSortingCargo(SettlerController s, Container intakeChest)
        {
            var carrying = s.FindSortingCargoName();
            if (string.IsNullOrEmpty(carrying)) return false;
            var into = ReturnTarget(s, carrying, intakeChest);
            // With nowhere to go, the worker stands still. It still returns true, so the rest of
            // the tick waits.
            if (into == null)
            {
                s.Hold();
                s.SetStatus("$inn_doing_no_chest");
                return true;
            }
            if (!s.CanReachStorage(into.gameObject))
            {
                // After a blocked route, the worker waits out StorageRetryAfter before trying the
                // route again.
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
            // Reached the chest, so the retry pause is cleared.
            _returnPausedUntil = 0f;
            s.Hold();
            // An open chest is waited on; the worker holds and tries again next tick.
            if (SettlementStorage.InUse(into))
            {
                s.SetStatus("$inn_doing_caretaker_sort_return");
                return true;
            }
            // Puts back every carried unit of the item at once.
            var put = s.DepositInventoryItem(into, carrying, int.MaxValue);
            s.SetStatus("$inn_doing_caretaker_sort_return");
            if (put <= 0)
            {
                // When the chest takes none, the cache is cleared and the stacks are made ordinary
                // cargo, so return cannot block the tick forever.
                _returnTo = null;
                var forgotten = s.ForgetSortingCargo(carrying);
                Debug.Log($"Innangard[caretaker]: {s.PanelName} could not put {carrying} back - {into.name} would not " +
                          $"take any of it; {forgotten} stack(s) are ordinary cargo now");
            }
            return true;
        }

        /// <summary>Walks to the nearest crafting station and mends the tools there.</summary>
        private bool MendHammer(SettlerController s)
        {
            // After a blocked route, mending stands aside for RepairRetryAfter.
            if (Time.time < _repairPausedUntil) return false;
            var station = s.FindNearestCraftingStation();
            if (station == null) return false;
            if (!s.CanReachStation(station.gameObject, StationReach))
            {
                s.ApproachStation(station.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    // The station is reported as out of reach, and false lets the tick go on to
                    // other work.
                    s.StationOutOfReach(station);
                    _repairPausedUntil = Time.time + RepairRetryAfter;
                    return false;
                }
                // Walking resets the dwell, so it always starts at arrival.
                _repairDoneAt = 0f;
                s.SetStatus("$inn_doing_repair");
                return true;
            }
            s.Hold();
            // The first tick in reach starts the 2.5 s dwell. The first tick after it ends repairs
            // all tools and resets the timer.
            if (_repairDoneAt <= 0f)
            {
                _repairDoneAt = Time.time + RepairDwell;
            }
            else if (Time.time >= _repairDoneAt)
            {
                s.RepairAllTools(station);
                _repairDoneAt = 0f;
            }
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        /// <summary>Keeps the first shortage of a survey for the status line.</summary>
        private void RememberShortage(string itemName, GameObject target, string prefabName = null)
        {
            // Only the first shortage of a survey is kept; ClearSurveyCounts empties it.
            if (!string.IsNullOrEmpty(_shortItem)) return;
            // The prefab name is preferred when given, since it reads better once it has been
            // through Readable.
            _shortItem = Readable(string.IsNullOrEmpty(prefabName) ? itemName : prefabName);
            _shortFor = Readable(target != null ? target.name : "production machine");
        }

        private string ShortageStatus()
        {
            // Without a recorded item, the localised no-supplies status is used; otherwise a plain
            // English line is built.
            if (string.IsNullOrEmpty(_shortItem)) return "$inn_doing_caretaker_no_supplies";
            if (!string.IsNullOrEmpty(_shortFor)) return "Missing " + _shortItem + " for " + _shortFor;
            return "Missing " + _shortItem;
        }

        /// <summary>A prefab or item name as a player would say it.</summary>
        private static string Readable(string raw)
        {
            // Empty input reads as "supplies".
            if (string.IsNullOrEmpty(raw)) return "supplies";
            // Strips the clone suffix and the leading token marker before the prefix check.
            raw = raw.Replace("(Clone)", string.Empty).Trim().TrimStart('$');
            // Each prefix is stripped at most once, in list order.
            foreach (var prefix in ValheimPrefixes)
                if (raw.StartsWith(prefix))
                    raw = raw.Substring(prefix.Length);
            // A fixed table maps some lowercase names to display names; every other name goes
            // through SplitWords.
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
            // Worked example: "BlackMetal_bar" becomes "Black Metal bar" because of the capital
            // and the underscore, then lower case, then a capital first letter: "Black metal bar".
            var words = new System.Text.StringBuilder(raw.Length + 8);
            for (var i = 0; i < raw.Length; i++)
            {
                var ch = raw[i];
                if (ch == '_' || ch == '-')
                {
                    words.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(ch) && raw[i - 1] != ' ') words.Append(' ');
                words.Append(ch);
            }
            var text = words.ToString().Trim().ToLowerInvariant();
            // A name made only of separators reads as "supplies".
            if (text.Length == 0) return "supplies";
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Collecting counts as sorting, so it shares the sorting duty, the tidying spell and
        /// CarryOn.
        /// </summary>
        private static bool IsSorting(Chore chore)
            => chore == Chore.SortToChest || chore == Chore.SortToDrawer || chore == Chore.CollectMore;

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
                    // No chore maps to every duty.
                    return CaretakerDuties.All;
            }
        }

        /// <summary>
        /// The status shown while walking or working on each chore.
        /// </summary>
        private static string StatusFor(Chore chore)
        {
            switch (chore)
            {
                case Chore.FeedFire: return "$inn_doing_caretaker_fire";
                case Chore.CollectMore: return "$inn_doing_caretaker_collect_more";
                case Chore.SortToChest:
                case Chore.SortToDrawer: return "$inn_doing_caretaker_sort";
                case Chore.FuelSmelter: return "$inn_doing_caretaker_fuel";
                case Chore.LoadSmelter: return "$inn_doing_caretaker_input";
                default: return "$inn_doing_caretaker_idle";
            }
        }

        /// <summary>Takes the honey from the settlement's hives - half-full ones, or any close by.</summary>
        private bool TendHives(SettlerController s)
        {
            // Without the gathering duty, with a full pack or with no inventory, the current hive
            // is forgotten.
            if (!s.CaretakerDutyEnabled(CaretakerDuties.Gathering) || s.PackIsFull() || s.Inv == null)
            {
                _hive = null;
                return false;
            }

            // A hive is given up when it is no longer worth the walk or 60 s have passed since it
            // was chosen, and the next look waits HiveLookEvery.
            if (_hive != null && (!HiveWorthIt(s, _hive) || Time.time - _hiveSince > HiveGiveUpAfter))
            {
                if (Time.time - _hiveSince > HiveGiveUpAfter)
                    Debug.Log($"Innangard[caretaker]: {s.PanelName} could not get to the hive at " +
                              $"{_hive.transform.position.x:0},{_hive.transform.position.z:0} in {HiveGiveUpAfter:0}s; " +
                              "leaving it for now");
                _hive = null;
                _nextHiveLook = Time.time + HiveLookEvery;
            }

            if (_hive == null)
            {
                // Hives are searched for at most once per HiveLookEvery.
                if (Time.time < _nextHiveLook) return false;
                _nextHiveLook = Time.time + HiveLookEvery;
                var nearest = float.MaxValue;
                var loaded = 0;
                var ours = 0;
                var honey = 0;
                foreach (var hive in SceneObjectCache.GetOnPieces<Beehive>(10f))
                {
                    // "loaded" counts every hive the cache returns, while "ours" and "honey" cover
                    // only the settlement's hives, for the log.
                    loaded++;
                    if (hive != null && IsOurs(s, hive))
                    {
                        ours++;
                        honey += hive.m_nview != null && hive.m_nview.IsValid() ? hive.GetHoneyLevel() : 0;
                    }
                    if (!HiveWorthIt(s, hive)) continue;
                    var range = s.DistanceTo(hive.transform.position);
                    if (range < nearest)
                    {
                        nearest = range;
                        _hive = hive;
                    }
                }
                if (_hive == null)
                {
                    if (Time.time >= _nextHiveReport)
                    {
                        _nextHiveReport = Time.time + 120f;
                        Debug.Log($"Innangard[caretaker]: {s.PanelName} looked at the hives - {loaded} loaded, " +
                                  $"{ours} the settlement's, {honey} honey in those; none worth the walk yet " +
                                  $"(half a hive, or any within {HiveNearby:0}m)");
                    }
                    return false;
                }
                // Starts the give-up clock for this hive.
                _hiveSince = Time.time;
                Debug.Log($"Innangard[caretaker]: {s.PanelName} goes to the hive at " +
                          $"{_hive.transform.position.x:0},{_hive.transform.position.z:0}, {nearest:0}m off, " +
                          $"for {_hive.GetHoneyLevel()} honey");
            }

            var at = _hive.transform.position;
            // Reach is 2.4 m horizontally, and the height difference may be at most 2.5 m.
            if (Utils.DistanceXZ(s.Position, at) > HiveReach || Mathf.Abs(s.Position.y - at.y) > 2.5f)
            {
                s.GoTo(at, 1.4f, run: false);
                s.SetStatus("$inn_doing_caretaker_collect");
                return true;
            }
            s.FaceTowards(at);
            TakeHoney(s, _hive);
            _hive = null;
            // Looks again in 2 s, so several ready hives are emptied one after another.
            _nextHiveLook = Time.time + 2f;
            s.SetStatus("$inn_doing_caretaker_collect");
            return true;
        }

        private static bool HiveWorthIt(SettlerController s, Beehive hive)
        {
            if (hive == null || hive.m_nview == null || !hive.m_nview.IsValid() || hive.m_honeyItem == null || !IsOurs(s, hive))
                return false;
            var level = hive.GetHoneyLevel();
            if (level <= 0) return false;
            // Worked example: with a maximum of 4, a level of 2 is worth the walk; any level above
            // zero qualifies within 10 m.
            return level * 2 >= hive.m_maxHoney || s.DistanceTo(hive.transform.position) <= HiveNearby;
        }

        private void TakeHoney(SettlerController s, Beehive hive)
        {
            var view = hive.m_nview;
            // Ownership is taken so that the honey level written below is accepted.
            if (!view.IsOwner()) view.ClaimOwnership();
            var level = hive.GetHoneyLevel();
            if (level <= 0) return;
            var honeyPrefab = hive.m_honeyItem.gameObject.name;
            var taken = 0;
            // Added one at a time, stopping at the first unit that does not fit, so only what fits
            // is taken.
            for (var i = 0; i < level; i++)
            {
                if (s.Inv.AddItem(honeyPrefab, 1, 1, 0, 0L, "", new Vector2i(-1, -1), false, false, false) == null) break;
                taken++;
            }
            if (taken <= 0)
            {
                Debug.Log($"Innangard[caretaker]: {s.PanelName} had no room for the honey; left in the hive");
                return;
            }
            // Only the honey actually taken is removed from the hive.
            view.GetZDO().Set(ZDOVars.s_level, level - taken);
            if (hive.m_spawnPoint != null)
                hive.m_spawnEffect.Create(hive.m_spawnPoint.position, Quaternion.identity);
            s.Cues.Gesture(hive.m_name);
            // Counts as a pickup, so the honey is hauled even when the survey is forced.
            _lastPickupAt = Time.time;
            Debug.Log($"Innangard[caretaker]: {s.PanelName} took {taken} x {hive.m_honeyItem.m_itemData.m_shared.m_name} from the hive" +
                      (taken < level ? $" ({level - taken} left: the pack is full)" : string.Empty));
        }

        /// <summary>Whether a piece is a player-placed piece in this settlement that is not switched off.</summary>
        private static bool IsOurs(SettlerController s, Component piece)
        {
            // Inactive pieces, pieces outside the settlement area and pieces marked off are never
            // the settlement's.
            if (piece == null || !piece.gameObject.activeInHierarchy || !s.InSettlementArea(piece.transform.position))
                return false;
            if (SettlementMarks.StationOff(piece)) return false;
            var placed = piece.GetComponent<Piece>() ?? piece.GetComponentInParent<Piece>();
            // The Piece is looked up on the component or its parents, and it must have been placed
            // by a player.
            return placed != null && placed.IsPlacedByPlayer();
        }

        /// <summary>
        /// Looks on the component first, then on its parents.
        /// </summary>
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
            var view = ViewOf(target);
            // Free means unclaimed, or claimed by this settler.
            return view != null && StationClaim.IsFree(view, s.PersistentId);
        }

        /// <summary>Goods the round carries for one chest.</summary>
        private sealed class Consignment
        {
            /// <summary>
            /// Callers check To before reading Where, which reads the chest's position.
            /// </summary>
            internal Container To;
            internal string ItemName;
            internal int Amount;
            internal Vector3 Where => To.transform.position;
        }

        /// <summary>
        /// Nothing is the only state in which Tick may take on new work.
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

        private struct Offer
        {
            internal GameObject Target;
            internal Container From;
            internal Chore Kind;
            internal string ItemName;
            internal string ItemPrefab;
            internal int ItemQuality;
            internal string OrePrefab;
            internal ItemDrawerBridge.Target Drawer;
            internal int Amount;
            /// <summary>
            /// Fits and StackSize are used only by chest sorts, to promise overflow slots in Begin.
            /// </summary>
            internal int Fits;
            internal int StackSize;
            /// <summary>
            /// Lower wins. Biases are about -20 for the dock, -15 for strays and -10 for drawers;
            /// machines score 0–2.25 and fires start at 10, plus 0.001 per metre.
            /// </summary>
            internal float Score;
        }

        private enum Supply
        {
            /// <summary>
            /// InHand lets Pursue go on to the target in the same tick; OnTheWay ends the step;
            /// GaveUp ends the chore.
            /// </summary>
            InHand,
            OnTheWay,
            GaveUp
        }
    }
}
