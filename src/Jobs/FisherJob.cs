/*
 * Runs one settler's fishing cycle as a state machine advanced once per Tick: find a rod and a
 * usable boat, walk to it and take the helm, pick a fishing ground by sampling rings of water
 * around the boat, fish there until night or a full hold, sail back to a mooring and haul the
 * catch to storage. Moorings come from deep-water building pieces in the settlement, or failing
 * that from open water beside a shore. The static Claimed map, shared by every fisher, keeps crews
 * apart. Timers kept as Time.time deadlines throttle scans, log reports and the give-up rules on
 * each leg.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Sails a boat from the settlement out to open water, holds it there and fishes from the deck,
    /// then brings it back to its mooring and stores the catch.
    /// </summary>
    internal sealed class FisherJob : ISettlerJob
    {
        /// <summary>
        /// The legs run in declared order, and Unload leads back to Moor; losing the boat or the
        /// helm from any leg also drops back to Moor.
        /// </summary>
        private enum Leg
        {
            Moor,
            Board,
            SailOut,
            Fish,
            SailHome,
            Unload,
        }

        /// <summary>How near a target the boat must come to count as arrived.</summary>
        private const float ArriveWithin = 9f;

        /// <summary>How near the hull the fisher must stand to take the helm.</summary>
        private const float BoardWithin = 3.4f;

        /// <summary>The least water (in metres) a fishing ring is allowed to sit over.</summary>
        private const float MinFishingDepth = 3f;

        /// <summary>The nearest ring, in metres from the boat.</summary>
        private const float MinFishingDistance = 20f;

        /// <summary>How far around a ring point the water must stay deep enough for a route.</summary>
        private const float ShoreClearance = 18f;

        /// <summary>The spacing between rings, and how near a given-up ground still counts as it.</summary>
        private const float GroundStep = 7f;

        /// <summary>How much shallower than the boat's own water the first stretch of a route may run.</summary>
        private const float RouteSamplingError = 0.8f;

        /// <summary>The least water a routed fishing course may sit over.</summary>
        private const float RouteDepth = 2.6f;

        /// <summary>The room kept clear of obstacles along a route.</summary>
        private const float RouteClearance = 3f;

        /// <summary>The room a fishing ground must have clear of obstacles.</summary>
        private const float GroundClearance = 6f;

        /// <summary>How far apart two fishers keep their grounds.</summary>
        private const float CrewSpacing = 20f;

        /// <summary>How long to walk toward a boat before giving up on reaching it.</summary>
        private const float BoardPatienceSeconds = 45f;

        /// <summary>How far off the mooring the boat stands before running straight in again.</summary>
        private const float StandoffDistance = 25f;

        /// <summary>The most times the helmsman will bring the ship back around to the mooring before anchoring.</summary>
        private const int MostReapproaches = 4;

        /// <summary>
        /// How long a boat that cannot be brought to its mooring waits there before trying again.
        /// </summary>
        private const float AnchorAndWaitSeconds = 60f;

        /// <summary>The least water a boat can float in.</summary>
        private const float WadingDepth = 1.8f;

        /// <summary>How far from the boat a route may run over the boat's own shallower water.</summary>
        private const float LeavingClearance = 8f;

        /// <summary>How near the hull a landing must be to walk onto it first.</summary>
        private const float JettyStep = 6f;

        /// <summary>The longest a fisher will sail towards a ground before choosing another.</summary>
        private const float SailPatienceSeconds = 90f;

        /// <summary>How far from open water to look for a shore.</summary>
        private const float StepAshore = 3.4f;

        /// <summary>The most a shore may stand above the water and still count as one.</summary>
        private const float ClimbAshore = 2.5f;

        /// <summary>
        /// Shared by every fisher: each settler's current fishing ground, written when a ground is
        /// picked and removed only when the job exits.
        /// </summary>
        private static readonly Dictionary<SettlerController, Vector3> Claimed = new Dictionary<SettlerController, Vector3>();

        /// <summary>
        /// Static, so one report every 120 seconds covers all fishers that find no berth.
        /// </summary>
        private static float _nextBerthReport;

        private Leg _leg;
        private Ship _ship;
        private Vector3 _moor;
        private Vector3 _landing;
        private bool _hasLanding;
        private Vector3 _ground;
        private bool _hasGround;
        private float _nextCatch;
        private int _caught;
        private float _nextScan;
        private float _boardingSince;
        private float _sailingSince;
        private float _nextReport;
        private Vector3 _boardAim;
        private float _nextBoardAim;
        private Vector3 _standoff;
        private bool _hasStandoff;
        private int _reapproaches;
        private float _anchoredUntil;
        private Vector3 _seekWater;
        private bool _hasSeekWater;
        /// <summary>
        /// A point far from any hull, so the first BoardTick after a boat is chosen always computes
        /// a fresh boarding aim.
        /// </summary>
        private Vector3 _aimedAtHull = new Vector3(float.MaxValue, 0f, float.MaxValue);
        /// <summary>
        /// The tally of rejected candidate spots from the last failed ground search, kept only for
        /// the periodic log.
        /// </summary>
        private string _lastPickRefusals = string.Empty;
        /// <summary>
        /// Grounds abandoned after SailPatienceSeconds, each with the time it may be tried again;
        /// expired entries are pruned at the start of every ground search.
        /// </summary>
        private readonly List<(Vector3 spot, float until)> _givenUp = new List<(Vector3 spot, float until)>();

        public FisherJob() {}

        public SettlerRole Role => SettlerRole.Fisherman;

        /// <summary>
        /// A settler already at a helm resumes by sailing home with that boat; with no mooring
        /// found, the boat's own position becomes the place to return to.
        /// </summary>
        public void Enter(SettlerController s) {
            _leg = s.HelmShip != null ? Leg.SailHome : Leg.Moor;
            _ship = s.HelmShip;
            _hasLanding = _ship != null && TryFindMooring(s, _ship, out _moor, out _landing);
            if (_ship != null && !_hasLanding) {
                _moor = _ship.transform.position;
            }
            _hasGround = false;
            _caught = 0;
            _givenUp.Clear();
            _hasStandoff = false;
            _reapproaches = 0;
            _anchoredUntil = 0f;
            _hasSeekWater = false;
        }

        /// <summary>
        /// Leaves the settler off the helm, out of the water and out of Claimed, so no later fisher
        /// is kept away from a ground this one no longer holds.
        /// </summary>
        public void Exit(SettlerController s) {
            s.MaySwim = false;
            s._castingLine = false;
            s.StopHelm("its job changed out from under it");
            Claimed.Remove(s);
            _ship = null;
            _leg = Leg.Moor;
        }

        /// <summary>
        /// A hostile target suspends every leg and leaves its state untouched, so fishing resumes
        /// where it stopped once the threat is gone. Swimming is allowed only while walking out to
        /// a boat.
        /// </summary>
        public void Tick(SettlerController s) {
            s._castingLine = false;
            if (s.Ai != null && s.Ai.HasHostileTarget()) {
                s.SetStatus("$inn_status_fisher_alert");
                return;
            }
            s.MaySwim = _leg == Leg.Board;
            switch (_leg) {
            case Leg.Moor:
                MoorTick(s);
                break;
            case Leg.Board:
                BoardTick(s);
                break;
            case Leg.SailOut:
                SailOutTick(s);
                break;
            case Leg.Fish:
                FishTick(s);
                break;
            case Leg.SailHome:
                SailHomeTick(s);
                break;
            case Leg.Unload:
                UnloadTick(s);
                break;
            }
        }

        /// <summary>
        /// A spot is crowded when it lies within CrewSpacing of another valid settler's claimed
        /// ground, or of any boat steered by another helmsman; the settler's own claim and own boat
        /// are never counted.
        /// </summary>
        private static bool CrowdedBySomeoneElse(SettlerController s, Vector3 candidate) {
            foreach (KeyValuePair<SettlerController, Vector3> claim in Claimed) {
                if (claim.Key != null && claim.Key != s && claim.Key.IsValidSettler && Utils.DistanceXZ(candidate, claim.Value) < CrewSpacing) {
                    return true;
                }
            }
            foreach (IMonoUpdater updater in Ship.Instances) {
                Ship ship = updater as Ship;
                if (ship != null) {
                    SettlerController helmsman = ShipHelm.HelmsmanOf(ship);
                    if (helmsman != null && helmsman != s && Utils.DistanceXZ(candidate, ship.transform.position) < CrewSpacing) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Aboard a boat the settler holds position instead of using the ordinary idle rest.
        /// </summary>
        private static void WaitWhereItIs(SettlerController s, string status) {
            if (s.ShipAboard() != null) {
                s.Hold();
                s.SetStatus(status);
                return;
            }
            HarvestJob.RestWhenIdle(s, status);
        }

        /// <summary>
        /// Scans at most every 5 seconds. A missing rod is restocked from storage first, and the
        /// boat search waits until a rod is in hand.
        /// </summary>
        private void MoorTick(SettlerController s) {
            if (Time.time < _nextScan) {
                WaitWhereItIs(s, "$inn_status_fisher_no_raft");
                return;
            }
            _nextScan = Time.time + 5f;
            if (s.FindRod() == null) {
                if (s.TryRestockGear()) {
                    return;
                }
                if (Time.time >= _nextReport) {
                    _nextReport = Time.time + 30f;
                    Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " has no fishing rod and found none in the settlement's chests");
                }
                WaitWhereItIs(s, "$inn_status_fisher_no_rod");
                return;
            }
            Ship nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (IMonoUpdater updater in Ship.Instances) {
                Ship ship = updater as Ship;
                // Skips hulls without controls, boats marked for a sea voyage, and boats already
                // steered by someone else.
                if (ship == null || ship.m_shipControlls == null || Innangard.Trade.SeaVoyage.Marked(ship)) {
                    continue;
                }
                SettlerController helmsman = ShipHelm.HelmsmanOf(ship);
                if (helmsman != null && helmsman != s) {
                    continue;
                }
                Vector3 at = ship.transform.position;
                // A boat qualifies when the settler is on it or holds it, when it is inside the
                // settlement area, or when it lies within FishingRange plus CrewSpacing of home
                // (60 m with the default 40 m range). Among those, the nearest to the settler
                // wins.
                if (s.IsAboard(ship) || ShipHelm.HeldBy(ship, s) || s.InSettlementArea(at) || Utils.DistanceXZ(at, s.Home) <= FishingRange() + CrewSpacing) {
                    float distance = Utils.DistanceXZ(s.Position, at);
                    if (distance < nearestDistance) {
                        nearestDistance = distance;
                        nearest = ship;
                    }
                }
            }
            if (nearest == null) {
                if (Time.time >= _nextReport) {
                    _nextReport = Time.time + 30f;
                    Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " has no raft inside the settlement to fish from");
                }
                WaitWhereItIs(s, "$inn_status_fisher_no_raft");
                return;
            }
            _ship = nearest;
            _hasLanding = TryFindMooring(s, nearest, out _moor, out _landing);
            if (!_hasLanding) {
                _moor = nearest.transform.position;
            }
            // Registers the chosen boat with the settlement's home and mooring, the same pair
            // later passed to Fetch when the boat cannot be reached.
            SettlementBoats.Remember(nearest, s.Home, _moor);
            _hasGround = false;
            _boardingSince = Time.time;
            // Resets the hull sentinel so BoardTick recomputes its aim at once for the new boat.
            _aimedAtHull = new Vector3(float.MaxValue, 0f, float.MaxValue);
            _leg = Leg.Board;
        }

        /// <summary>
        /// Walks the settler to the closest point on the hull and takes the helm on arrival.
        /// </summary>
        private void BoardTick(SettlerController s) {
            if (_ship == null) {
                _leg = Leg.Moor;
                return;
            }
            Vector3 hull = _ship.transform.position;
            // The boarding aim is recomputed at most every half second, and only after the hull
            // has drifted more than 1 m from where it was last measured.
            if (Time.time >= _nextBoardAim && Utils.DistanceXZ(hull, _aimedAtHull) > 1f) {
                _nextBoardAim = Time.time + 0.5f;
                _aimedAtHull = hull;
                _boardAim = ShipHelm.ClosestHull(_ship, s.Position);
            }
            Vector3 aim = _boardAim;
            Vector3 walkTo = aim;
            // A landing within JettyStep of the boarding point is walked to first, so the settler
            // reaches the boat along the jetty. Once within 1.6 m of the landing it heads for the
            // hull itself; a zero landing counts as none.
            if (_hasLanding && _landing != Vector3.zero && Utils.DistanceXZ(_landing, aim) <= JettyStep && s.DistanceTo(_landing) > 1.6f) {
                walkTo = _landing;
            }
            // Taking the helm can fail; the boat is then dropped and the search starts over.
            if (s.DistanceTo(aim) <= BoardWithin) {
                if (s.StartHelm(_ship)) {
                    _sailingSince = Time.time;
                    _leg = Leg.SailOut;
                    return;
                }
                _ship = null;
                _leg = Leg.Moor;
                return;
            }
            float waited = Time.time - _boardingSince;
            // Gives up after BoardPatienceSeconds, or after 2 seconds when the path is blocked and
            // swimming is not allowed. The boat is handed to Fetch and the next scan is pushed 20
            // seconds out.
            if ((s.Ai.PathBlocked && !s.MaySwim && waited > 2f) || waited > BoardPatienceSeconds) {
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " cannot walk to the raft " + string.Format("({0:0.0}m away after {1:0}s, ", s.DistanceTo(aim), waited) + (s.Ai.PathBlocked ? "no path" : "out of patience") + "); it may be moored off shore");
                SettlementBoats.Fetch(_ship, s.Home, "a fisherman could not walk to it");
                _ship = null;
                _leg = Leg.Moor;
                _nextScan = Time.time + 20f;
                return;
            }
            // The hull is approached to within 2.2 m; the landing, a tighter waypoint, to within
            // 1.1 m.
            s.GoTo(walkTo, walkTo == aim ? 2.2f : 1.1f, false, SettlerWork.TargetKind.Vessel);
            s.SetStatus("$inn_status_fisher_board");
        }

        /// <summary>
        /// Each tick either sails toward deeper water to search again, picks a ground, or steers to
        /// the picked one.
        /// </summary>
        private void SailOutTick(SettlerController s) {
            if (!StillAtHelm(s)) {
                return;
            }
            // While seeking deeper water, a fresh ground search waits until the boat is within
            // ArriveWithin of that water or SailPatienceSeconds have passed.
            if (!_hasGround && _hasSeekWater) {
                float toSeek = ShipHelm.Steer(_ship, _seekWater, false);
                s.SetStatus("$inn_status_fisher_sail");
                if (toSeek <= ArriveWithin || Time.time - _sailingSince > SailPatienceSeconds) {
                    _hasSeekWater = false;
                    _sailingSince = Time.time;
                }
                return;
            }
            if (!_hasGround && !PickFishingGround(s)) {
                // A boat in less than WadingDepth of water with no ground in reach first tries to
                // shove off before holding still.
                if (ShipHelm.WaterDepth(_ship.transform.position) < WadingDepth && ShipHelm.ShoveOff(_ship, s, "beached with no fishing ground in reach", false)) {
                    s.SetStatus("$inn_status_fisher_sail");
                    return;
                }
                // Steering at its own position with the final flag set holds the boat in place;
                // the same call keeps it still while fishing and while anchored.
                ShipHelm.Steer(_ship, _ship.transform.position, true);
                s.SetStatus("$inn_status_fisher_no_water");
                if (Time.time >= _nextReport) {
                    _nextReport = Time.time + 30f;
                    Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " found no water deep enough to fish within the work area" + string.Format(" (boat in {0:0.0}m; refused {1})", ShipHelm.WaterDepth(_ship.transform.position), _lastPickRefusals));
                }
                return;
            }
            float toGround = ShipHelm.Steer(_ship, _ground, false);
            s.SetStatus("$inn_status_fisher_sail");
            // The first catch is scheduled one full catch delay after arrival, not immediately.
            if (toGround <= ArriveWithin) {
                _nextCatch = Time.time + CatchDelay(s);
                _leg = Leg.Fish;
                return;
            }
            // The unreachable ground is barred for another SailPatienceSeconds, and the sailing
            // clock restarts for the next pick.
            if (Time.time - _sailingSince > SailPatienceSeconds) {
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " could not reach its fishing ground in " + string.Format("{0:0}s; leaving it alone for as long again and choosing another", SailPatienceSeconds));
                _givenUp.Add((_ground, Time.time + SailPatienceSeconds));
                _hasGround = false;
                _sailingSince = Time.time;
            }
        }

        /// <summary>
        /// Holds the boat still and casts, checking each tick whether to turn home before trying
        /// for a fish.
        /// </summary>
        private void FishTick(SettlerController s) {
            if (!StillAtHelm(s)) {
                return;
            }
            ShipHelm.Steer(_ship, _ship.transform.position, true);
            s._castingLine = true;
            s.SetStatus("$inn_status_fisher_fish");
            string reason = null;
            // Reasons are checked in order: night first, then a full hold, then an inventory with
            // no empty slot; the first that applies is logged.
            if (EnvMan.IsNight()) {
                reason = "night";
            } else if (_caught >= MaxCatch(s)) {
                reason = string.Format("hold full at {0} of {1}", _caught, MaxCatch(s));
            } else if (s.Inv == null || s.Inv.GetEmptySlots() <= 0) {
                reason = "no room in its pack";
            }
            if (reason != null) {
                Diagnostics.Log(string.Format("Innangard[fisher]: {0} is turning for home - {1} ({2} aboard)", s.PanelName, reason, _caught));
                _sailingSince = Time.time;
                _leg = Leg.SailHome;
                return;
            }
            if (Time.time < _nextCatch) {
                return;
            }
            // The next catch is scheduled before the fish is stowed, so one failed stow ends the
            // trip without retrying.
            _nextCatch = Time.time + CatchDelay(s);
            string fish = PickFish(_ship.transform.position);
            // A null result means the fish could not be stowed, which sends the boat home.
            if (s.Inv.AddItem(fish, 1, 1, 0, 0L, string.Empty, false, true) != null) {
                _caught++;
                s.GainWorkSkill(2f);
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " landed a " + fish + string.Format(" ({0} aboard)", _caught));
                return;
            }
            Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " could not stow a " + fish + "; heading home");
            _sailingSince = Time.time;
            _leg = Leg.SailHome;
        }

        /// <summary>
        /// Sails to a standoff point when one is set, otherwise straight to the mooring; arrival
        /// stops the helm and leads to unloading.
        /// </summary>
        private void SailHomeTick(SettlerController s) {
            if (!StillAtHelm(s)) {
                return;
            }
            s.SetStatus("$inn_status_fisher_home");
            // While anchored after repeated failed approaches, the boat only holds position until
            // the anchor time ends.
            if (Time.time < _anchoredUntil) {
                ShipHelm.Steer(_ship, _ship.transform.position, true);
                return;
            }
            Vector3 target = _hasStandoff ? _standoff : _moor;
            float toTarget = ShipHelm.Steer(_ship, target, false);
            float offMooring = Utils.DistanceXZ(_ship.transform.position, _moor);
            if (_hasStandoff && toTarget <= ArriveWithin) {
                _hasStandoff = false;
                _sailingSince = Time.time;
                Diagnostics.Log(string.Format("Innangard[fisher]: {0} is at its standoff, {1:0.0}m off the mooring; running in", s.PanelName, offMooring));
            }
            // Counts as moored within ArriveWithin of the mooring, or within 27 m when the helm
            // reports shallows holding it off.
            if (offMooring <= ArriveWithin || (ShipHelm.HeldOffByShallows(_ship) && offMooring <= 27f)) {
                ShipHelm.Steer(_ship, _ship.transform.position, true);
                s.StopHelm("moored; going ashore to unload");
                StepOntoTheJetty(s);
                _reapproaches = 0;
                _hasStandoff = false;
                _leg = Leg.Unload;
                return;
            }
            // After 180 seconds without arriving, the settler goes ashore if the water under it is
            // shallow or it is beside the landing; otherwise it counts another approach.
            if (Time.time - _sailingSince > 180f) {
                float depth = ShipHelm.WaterDepth(s.Position);
                bool shallow = depth <= WadingDepth;
                bool byLanding = _hasLanding && _landing != Vector3.zero && Utils.DistanceXZ(s.Position, _landing) <= ArriveWithin;
                if (shallow || byLanding) {
                    Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " could not sail back to its mooring; going ashore" + string.Format(" from {0:0.0}m of water, {1:0.0}m off the mooring", depth, offMooring));
                    s.StopHelm("gave up sailing home");
                    StepOntoTheJetty(s);
                    _reapproaches = 0;
                    _hasStandoff = false;
                    _leg = Leg.Unload;
                    return;
                }
                _reapproaches++;
                // After MostReapproaches failed approaches the boat anchors for
                // AnchorAndWaitSeconds. The sailing clock is set that far ahead, so the next
                // 180-second limit starts counting only when the wait ends.
                if (_reapproaches > MostReapproaches) {
                    Diagnostics.Log("Innangard[fisher]: " + s.PanelName + string.Format(" could not make its mooring in {0} approaches;", _reapproaches - 1) + string.Format(" anchoring {0:0.0}m off in {1:0.0}m of water and waiting {2:0}s rather than swimming", offMooring, depth, AnchorAndWaitSeconds));
                    _anchoredUntil = Time.time + AnchorAndWaitSeconds;
                    _reapproaches = 0;
                    _hasStandoff = false;
                    _sailingSince = Time.time + AnchorAndWaitSeconds;
                    return;
                }
                // The standoff lies StandoffDistance from the mooring along the boat's bearing
                // from it. With the mooring at the origin and the boat at (30, 0), the standoff is
                // (25, 0). A boat within 1 m of the mooring falls back to the direction from the
                // mooring toward home.
                Vector3 away = _ship.transform.position - _moor;
                away.y = 0f;
                if (away.sqrMagnitude < 1f) {
                    away = -(_moor - s.Home);
                    away.y = 0f;
                }
                // A direction of almost zero length, which normalize cannot turn into a usable
                // heading, falls back to world forward.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
                _standoff = _moor + away * StandoffDistance;
                _standoff.y = _moor.y;
                _hasStandoff = true;
                _sailingSince = Time.time;
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + string.Format(" could not close its mooring ({0:0.0}m off, {1:0.0}m of water);", offMooring, depth) + string.Format(" standing off {0:0}m for a straight approach, try {1} of {2}", StandoffDistance, _reapproaches, MostReapproaches));
            }
        }

        /// <summary>
        /// Places the settler directly onto the landing, slightly above its top, but only when a
        /// landing exists and lies within ArriveWithin; otherwise the settler stays where it left
        /// the helm.
        /// </summary>
        private void StepOntoTheJetty(SettlerController s) {
            if (!_hasLanding || _landing == Vector3.zero) {
                return;
            }
            if (Utils.DistanceXZ(s.Position, _landing) > ArriveWithin) {
                return;
            }
            Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " stepped off onto the jetty rather than " + string.Format("into {0:0.0}m of water", ShipHelm.WaterDepth(s.Position)));
            s.PlaceBodyAt(_landing + Vector3.up * 0.35f);
        }

        /// <summary>
        /// Keeps hauling while anything depositable remains. Once empty it clears the catch count
        /// and boat, so the next Moor scan chooses a boat afresh.
        /// </summary>
        private void UnloadTick(SettlerController s) {
            if (s.DepositableCount() > 0) {
                if (!s.HaulToStorage("$inn_status_fisher_unload")) {
                    WaitWhereItIs(s, "$inn_status_fisher_unload");
                }
                return;
            }
            _caught = 0;
            _ship = null;
            _leg = Leg.Moor;
        }

        /// <summary>
        /// Any mismatch between the remembered boat and the settler's actual helm drops the boat
        /// and the ground and returns to Moor.
        /// </summary>
        private bool StillAtHelm(SettlerController s) {
            if (_ship == null || s.HelmShip != _ship) {
                s.StopHelm("lost track of its ship");
                _ship = null;
                _hasGround = false;
                _leg = Leg.Moor;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Samples rings from MinFishingDistance out to FishingRange in GroundStep steps, 12 spokes
        /// each at 30° apart, and takes the first spot that passes every check. Nearer rings win,
        /// and within a ring spoke 0 on the +x axis comes first. With the default 40 m range the
        /// radii are 20, 27 and 34 m, 36 spots in all.
        /// </summary>
        private bool PickFishingGround(SettlerController s) {
            Vector3 boat = _ship.transform.position;
            _givenUp.RemoveAll(entry => Time.time >= entry.until);
            int shallow = 0;
            int shoreBound = 0;
            int rocky = 0;
            int crowded = 0;
            int givenUp = 0;
            int noRoute = 0;
            float deepest = -1f;
            Vector3 deepestSpot = boat;
            for (float radius = MinFishingDistance; radius <= Mathf.Max(MinFishingDistance, FishingRange()); radius += GroundStep) {
                for (int spoke = 0; spoke < 12; spoke++) {
                    float angle = spoke * 30f * Mathf.Deg2Rad;
                    Vector3 spot = boat + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                    spot.y = 30f;
                    // Checks run in order: depth, open water around, obstacles, crowding, given-up
                    // and route. Each rejection counts under the first check that failed, for the
                    // refusal log.
                    float depth = ShipHelm.WaterDepth(spot);
                    if (depth < MinFishingDepth) {
                        shallow++;
                        // Only spots rejected for shallowness or a near shore are tracked as the
                        // deepest fallback, since those are about water rather than the way there.
                        if (depth > deepest) {
                            deepest = depth;
                            deepestSpot = spot;
                        }
                    } else if (!OpenWaterAround(spot)) {
                        shoreBound++;
                        if (depth > deepest) {
                            deepest = depth;
                            deepestSpot = spot;
                        }
                    } else if (!ShipHelm.ClearOfObstacles(spot, GroundClearance)) {
                        rocky++;
                    } else if (CrowdedBySomeoneElse(s, spot)) {
                        crowded++;
                    } else if (RecentlyGivenUp(spot)) {
                        givenUp++;
                    } else if (RouteIsWater(boat, spot, out float shallowest)) {
                        _ground = spot;
                        _hasGround = true;
                        // Claims the ground in the shared map, so other fishers' searches treat it
                        // as crowded.
                        Claimed[s] = spot;
                        Diagnostics.Log(string.Format("Innangard[fisher]: {0} took a ground {1:0.0}m out", s.PanelName, Utils.DistanceXZ(boat, spot)) + string.Format(" in {0:0.00}m of water; shallowest on the way {1:0.00}m", ShipHelm.WaterDepth(spot), shallowest) + string.Format(" (route accepts {0:0.00}m and deeper)", RouteDepth));
                        return true;
                    } else {
                        noRoute++;
                    }
                }
            }
            _lastPickRefusals = string.Format("{0} shallow, {1} shore-bound, {2} rocky, {3} crowded, {4} given up, {5} without a route", shallow, shoreBound, rocky, crowded, givenUp, noRoute);
            float here = ShipHelm.WaterDepth(boat);
            // Sails toward the deepest rejected spot only if it is more than 0.2 m deeper than the
            // water under the boat and more than 5 m away. Otherwise the search simply fails and
            // is repeated on later ticks.
            if (deepest > here + 0.2f && Utils.DistanceXZ(deepestSpot, boat) > 5f) {
                _seekWater = deepestSpot;
                _hasSeekWater = true;
                _sailingSince = Time.time;
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + string.Format(" found no water deep enough within {0:0}m of the boat", FishingRange()) + string.Format(" (deepest {0:0.0}m, here {1:0.0}m); sailing towards it to look again", deepest, here));
            }
            return false;
        }

        /// <summary>
        /// Any given-up entry within GroundStep of the candidate bars it, so neighbouring ring
        /// points near an abandoned ground are skipped too.
        /// </summary>
        private bool RecentlyGivenUp(Vector3 candidate) {
            foreach ((Vector3 spot, float until) entry in _givenUp) {
                if (Utils.DistanceXZ(entry.spot, candidate) <= GroundStep) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Requires at least RouteDepth of water at all eight points ShoreClearance from the spot,
        /// one every 45°.
        /// </summary>
        private static bool OpenWaterAround(Vector3 point) {
            for (int i = 0; i < 8; i++) {
                float angle = i * 45f * Mathf.Deg2Rad;
                if (ShipHelm.WaterDepth(point + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * ShoreClearance) < RouteDepth) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Samples the straight line every 4 m or less, skipping the start and including the end.
        /// Every sample must clear obstacles and have enough depth. The shallowest depth seen is
        /// reported even when the route fails.
        /// </summary>
        private static bool RouteIsWater(Vector3 from, Vector3 to, out float shallowest) {
            shallowest = float.MaxValue;
            float length = Utils.DistanceXZ(from, to);
            int steps = Mathf.Max(1, Mathf.CeilToInt(length / 4f));
            float startDepth = ShipHelm.WaterDepth(from);
            // Within LeavingClearance of the boat the route may be shallower, so a boat in shallow
            // water can still leave. The limit is startDepth − 0.8, kept between 1.3 and
            // RouteDepth. A boat in 1.8 m needs 1.3 m there; one in 4 m needs the full 2.6 m.
            float nearDepth = Mathf.Min(RouteDepth, Mathf.Max(1.3f, startDepth - RouteSamplingError));
            for (int i = 1; i <= steps; i++) {
                Vector3 point = Vector3.Lerp(from, to, (float)i / steps);
                float depth = ShipHelm.WaterDepth(point);
                if (depth < shallowest) {
                    shallowest = depth;
                }
                // On a 20 m route, 5 samples land at 4, 8, 12, 16 and 20 m, so only the first two
                // use the eased depth.
                float needed = Utils.DistanceXZ(from, point) <= LeavingClearance ? nearDepth : RouteDepth;
                if (depth < needed || !ShipHelm.ClearOfObstacles(point, RouteClearance)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Chooses between two item names by the biome under the boat, with odds of 60% in ocean,
        /// 45% in swamp or black forest and 25% elsewhere for the rarer fish.
        /// </summary>
        private static string PickFish(Vector3 where) {
            Heightmap.Biome biome = Heightmap.FindBiome(where);
            if (biome == Heightmap.Biome.Ocean) {
                return UnityEngine.Random.value < 0.6f ? "Fish3" : "Fish1";
            }
            if (biome == Heightmap.Biome.Swamp || biome == Heightmap.Biome.BlackForest) {
                return UnityEngine.Random.value < 0.45f ? "Fish2" : "Fish1";
            }
            return UnityEngine.Random.value < 0.25f ? "Fish2" : "Fish1";
        }

        /// <summary>
        /// Base seconds from config (default 40), divided by the skill multiplier floored at 0.5,
        /// then scaled by a random 0.7–1.3. With a multiplier of 2 the wait runs 14–26 s; a
        /// multiplier of 0.2 is floored, giving 56–104 s.
        /// </summary>
        private static float CatchDelay(SettlerController s) {
            float seconds = InnConfig.FisherCatchSeconds != null ? InnConfig.FisherCatchSeconds.Value : 40f;
            float skill = SettlerSkills.Multiplier(s.SkillLevel(SettlerRole.Fisherman));
            return seconds / Mathf.Max(0.5f, skill) * UnityEngine.Random.Range(0.7f, 1.3f);
        }

        private static int MaxCatch(SettlerController s) {
            // Falls back to 6 fish when the config entry is absent.
            return InnConfig.FisherMaxCatch != null ? InnConfig.FisherMaxCatch.Value : 6;
        }

        private static float FishingRange() {
            // Falls back to 40 m when the config entry is absent. This bounds the ring search, the
            // boat search radius and the mooring leash.
            return InnConfig.FisherRange != null ? InnConfig.FisherRange.Value : 40f;
        }

        /// <summary>
        /// Prefers a building piece over deep water and falls back to open water beside a shore. It
        /// returns false with both outputs left at zero when neither exists.
        /// </summary>
        private static bool TryFindMooring(SettlerController s, Ship boat, out Vector3 moor, out Vector3 landing) {
            moor = Vector3.zero;
            landing = Vector3.zero;
            Vector3 home = s.Home;
            float leash = FishingRange();
            float beam = BeamOf(boat);
            List<Piece> overWater = new List<Piece>();
            foreach (Piece piece in SceneObjectCache.Get<Piece>(1f)) {
                if (piece == null) {
                    continue;
                }
                Vector3 at = piece.transform.position;
                // Candidates must be within the leash of home, inside the settlement area, and
                // over at least WadingDepth of water.
                if (Utils.DistanceXZ(at, home) <= leash && s.InSettlementArea(at) && ShipHelm.WaterDepth(at) >= WadingDepth) {
                    overWater.Add(piece);
                }
            }
            // Sorts deepest water first, breaking ties by nearness to home.
            overWater.Sort((one, other) => {
                int byDepth = ShipHelm.WaterDepth(other.transform.position).CompareTo(ShipHelm.WaterDepth(one.transform.position));
                if (byDepth == 0) {
                    return Utils.DistanceXZ(one.transform.position, home).CompareTo(Utils.DistanceXZ(other.transform.position, home));
                }
                return byDepth;
            });
            Piece jetty = null;
            float jettyDistance = float.MaxValue;
            int unreachable = 0;
            // The first piece in that order whose top can be reached on foot becomes the jetty;
            // later pieces are not checked.
            foreach (Piece piece in overWater) {
                if (!CivilPathPlanner.HasRoute(s.Position, TopOf(piece), s.PathAgentType)) {
                    unreachable++;
                } else {
                    jetty = piece;
                    jettyDistance = Utils.DistanceXZ(piece.transform.position, home);
                    break;
                }
            }
            if (jetty == null && unreachable > 0) {
                Diagnostics.Log(string.Format("Innangard[fisher]: {0} found {1} thing(s) built over ", s.PanelName, unreachable) + "deep water and could not walk out to any of them; looking for a shore instead");
            }
            // A jetty with no deep enough berth beside it still falls through to the shore search,
            // with no landing set.
            if (jetty != null && TryLieAlongside(jetty.transform.position, home, beam, out moor)) {
                landing = TopOf(jetty);
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " will moor at the seaward end of the " + string.Format("settlement's own building, {0:0}m from the stone, in ", jettyDistance) + string.Format("{0:0.0}m of water", ShipHelm.WaterDepth(moor)));
                return true;
            }
            if (TryNearestOpenWater(s, home, leash, out moor)) {
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " found nothing built over water; mooring " + string.Format("{0:0}m off the stone in {1:0.0}m of water, ", Utils.DistanceXZ(moor, home), ShipHelm.WaterDepth(moor)) + "at the shore so it can be stepped onto");
                return true;
            }
            if (Time.time >= _nextBerthReport) {
                _nextBerthReport = Time.time + 120f;
                Diagnostics.Log("Innangard[fisher]: " + s.PanelName + " found nowhere in the settlement to keep " + string.Format("a boat - nothing built over {0:0.0}m of water within {1:0}m of the ", WadingDepth, leash) + "stone, and no shore deep enough beside it either. Run a floor out over deeper water.");
            }
            return false;
        }

        /// <summary>
        /// Looks at eight points StepAshore away for ground at or just above water level, no more
        /// than ClimbAshore above it, so the settler can step onto it.
        /// </summary>
        private static bool HasAShore(Vector3 water) {
            for (int i = 0; i < 8; i++) {
                float angle = i * 45f * Mathf.Deg2Rad;
                float depth = ShipHelm.WaterDepth(water + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * StepAshore);
                if (depth <= 0f && depth > -ClimbAshore) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the top of the first child collider's bounds as the standing height, keeping the
        /// piece's own height when it has no collider.
        /// </summary>
        private static Vector3 TopOf(Piece piece) {
            Vector3 top = piece.transform.position;
            Collider collider = piece.GetComponentInChildren<Collider>();
            if (collider != null) {
                top.y = collider.bounds.max.y;
            }
            return top;
        }

        /// <summary>
        /// The horizontal half-diagonal of the first collider's bounds. Extents of 1.5 and 4 give
        /// about 4.27 m; a boat with no collider gives 0.
        /// </summary>
        private static float BeamOf(Ship boat) {
            if (boat == null) {
                return 0f;
            }
            Collider collider = boat.GetComponentInChildren<Collider>();
            if (collider == null) {
                return 0f;
            }
            return new Vector2(collider.bounds.extents.x, collider.bounds.extents.z).magnitude;
        }

        /// <summary>
        /// Tries one beam's length seaward of the jetty (away from home), then to either side,
        /// taking the first with WadingDepth of water. A zero beam, or a jetty right over home,
        /// tests the jetty spot itself.
        /// </summary>
        private static bool TryLieAlongside(Vector3 jetty, Vector3 home, float berth, out Vector3 moor) {
            moor = jetty;
            Vector3 outward = jetty - home;
            outward.y = 0f;
            if (berth <= 0f || outward.sqrMagnitude < 0.01f) {
                return ShipHelm.WaterDepth(jetty) >= WadingDepth;
            }
            outward.Normalize();
            Vector3 side = Vector3.Cross(outward, Vector3.up);
            foreach (Vector3 direction in new[] { outward, side, -side }) {
                Vector3 spot = jetty + direction * berth;
                if (ShipHelm.WaterDepth(spot) >= WadingDepth) {
                    moor = spot;
                    return true;
                }
            }
            return false;
        }

        private static bool TryNearestOpenWater(SettlerController s, Vector3 home, float leash, out Vector3 moor) {
            moor = Vector3.zero;
            // Searches rings around home from radius WadingDepth out to the leash in 2 m steps.
            // Each ring has max(8, round(radius)) evenly spaced points, so a 21.8 m ring has 22.
            // The first spot with enough water, inside the settlement and beside a shore is taken.
            for (float radius = WadingDepth; radius <= leash; radius += 2f) {
                int count = Mathf.Max(8, Mathf.RoundToInt(radius));
                for (int i = 0; i < count; i++) {
                    float angle = i * (360f / count) * Mathf.Deg2Rad;
                    Vector3 spot = home + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                    if (ShipHelm.WaterDepth(spot) >= WadingDepth && s.InSettlementArea(spot) && HasAShore(spot)) {
                        moor = spot;
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
