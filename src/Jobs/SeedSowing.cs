using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Choosing what happens on the ground — are there seed mouths in the store, should this row of ground be planted, and is
    /// it our own private wood or somebody else's tree farm and out of bounds — belongs here, apart from walking up to 
    /// somewhere and from the tool in hand.
    /// </summary>
    internal sealed class SeedSowing
    {
        /// <summary>How many spots one scan of a field tries.</summary>
        private const int CandidatesPerTick = 8;
        /// <summary>
        /// The step counter is reduced modulo this before it reaches FindPlantPoint, so the value
        /// passed there always lies in 0..96 however far the cursor has run.
        /// </summary>
        private const int SpreadPeriod = 97;
        /// <summary>Close enough to plant from.</summary>
        private const float PlantingReach = 1.7f;
        /// <summary>A pause after a planting before sorting anything else out; a breath, not a night's rest.</summary>
        private const float SettleAfterPlanting = 0.75f;
        /// <summary>How long to stop reconsidering a ground whose way there a wall has stopped.</summary>
        private const float PauseAfterBlockedPath = 3f;
        /// <summary>How long to wait before trying again when the way to a store is blocked.</summary>
        private const float PauseAfterUnreachableStore = 5f;
        /// <summary>What a trip for seedmouths is reckoned to cover.</summary>
        private const int SeedsPerTrip = 8;

        /// <summary>How close is close enough to reach the store from: work scratch, not a reach anybody is measured with.</summary>
        private const float DrawerReach = 2.75f;
        /// <summary>
        /// Shorter than DrawerReach, so the settler stops well inside the distance CanReach is then
        /// tested against.
        /// </summary>
        private const float DrawerApproach = 1.2f;

        /// <summary>
        /// The current choice: the seed kind and its spot are always set and cleared together. The
        /// rest are the time before the next search and a counter that every candidate advances.
        /// </summary>
        private TreeKind _kind;
        private Vector3? _spot;
        private float _searchAt;
        private int _cursor;

        /// <summary>A grove goes in as a grove and not as one tree far from the last. A settler who has made one good 
        /// spot stops going back into the woodland for every tree after it.</summary>
        private const float CopseRadius = 12f;
        /// <summary>
        /// A grove is 4 to 9 plantings, because Random.Range on ints excludes its upper bound
        /// (hence the +1 below). Misses count 8 per failed scan, so 40 ends a grove after five
        /// scans that find nothing.
        /// </summary>
        private const int CopseLeast = 4;
        private const int CopseMost = 9;
        private const int CopseGivesUpAfter = 40;
        private Vector3? _copse;
        private int _copseLeft;
        private int _copseMisses;

        /// <summary>How the wild is laid out, as a coarse noise.</summary>
        private const float WoodScale = 0.022f;
        /// <summary>
        /// Added to both scaled coordinates, so each place always reads the same point of the noise
        /// and the same ground is always as thick or thin.
        /// </summary>
        private const float WoodOffset = 3171.7f;

        /// <summary>How far a spot must stay from any built piece.</summary>
        private const float BuildingClearance = 6f;
        /// <summary>How far beyond a farm's radius a spot must stay.</summary>
        private const float FieldClearance = 4f;

        /// <summary>
        /// A full restart that also drops the grove, the search throttle and the cursor. The
        /// grove's own counters need no clearing, since starting a new grove sets them.
        /// </summary>
        internal void Reset()
        {
            Forget();
            _copse = null;
            _searchAt = 0f;
            _cursor = 0;
        }

        /// <summary>
        /// Drops only the current seed and spot. The grove and the throttle survive, so the next
        /// search carries on the same grove.
        /// </summary>
        internal void Forget()
        {
            _kind = null;
            _spot = null;
        }

        /// <summary>
        /// A spot that has gone bad is dropped before any walking, and a new one is chosen only
        /// when none is held.
        /// </summary>
        internal void Tick(SettlerController s, Action<SettlerController, string> rest)
        {
            s.Seats.StopWaitingSit();

            if (_spot.HasValue && !StillGood(s, _spot.Value))
                Forget();

            if (!_spot.HasValue && !ChooseSpot(s,rest))
                return;

            Vector3 to = _spot.Value;

            if (s.DistanceTo(to) > PlantingReach) {
                // Runs while more than 8 away and walks the last stretch.
                s.GoTo(to, 1.1f, s.DistanceTo(to) > 8f, SettlerWork.TargetKind.WorkTarget);
                if (s.Ai.PathBlocked) {
                    Forget();
                    // A blocked way drops the spot and holds off searching for 3 s, so the settler
                    // does not pick the same unreachable ground every tick.
                    _searchAt = Time.time + PauseAfterBlockedPath;
                }
                else {
                    s.SetStatus( "$inn_doing_lumber_replant");
                }
                return;
            }

            s.Hold();

            // A tree does not belong inside our own raised walls just because a tool-holding settler is standing there.
            if (!FarEnoughFromHome(s, to)) {
                Forget();
                _searchAt = Time.time + SettleAfterPlanting;
                s.SetStatus( "$inn_doing_lumber_find_plant_space");
                return;
            }

            // Payment, gesture and the grove's count happen only when the tree was made. A refused
            // placement costs nothing and does not use up the grove. The grove ends when its count
            // reaches zero.
            if (TreeCatalog.Create(_kind, to, s.SettlementOwnerId)) {
                TreeCatalog.Pay(s, _kind);
                s.PlayInteractionGesture();
                if (_copse != null && --_copseLeft <= 0) _copse = null;
                Diagnostics.Log("Innangard[lumber]: planted " + _kind.SaplingPrefabName + " in seed mode");
            }
            else {
                Diagnostics.Log($"Innangard[lumber]: seed-mode placement refused at {to}");
            }

            // The spot is given up after every attempt, made or refused, and the next search waits
            // 0.75 s.
            Forget();
            _searchAt = Time.time + SettleAfterPlanting;
            s.SetStatus( "$inn_doing_lumber_replant");
        }

        // Still carrying the seed, and the spot is still inside the work area, away from home and outside the town.
        private bool StillGood(SettlerController s, Vector3 spot) => _kind != null && TreeCatalog.Carries(s.Inv, _kind) && s.IsInWorkArea(spot) && FarEnoughFromHome(s, spot) && OutsideTheTown(s, spot);

        /// <summary>
        /// False whenever there is no spot to walk to yet, including while seeds are being fetched;
        /// the fetch goes on across later ticks.
        /// </summary>
        private bool ChooseSpot(SettlerController s, Action<SettlerController, string> rest)
        {
            // Searching is throttled so that settlers free at the same moment do not all scan every tick.
            if (!CarryingUsableSeed(s)) {
                // With no usable seed, this is the throttle the blocked-store pause sets, so a
                // settler facing an unreachable store waits 5 s before trying again.
                if (Time.time < _searchAt) {
                    s.Hold();
                    s.SetStatus( "$inn_doing_lumber_fetch_seeds");
                    return false;
                }
                // Rests only when no kind can be fetched at all. A fetch in progress also returns
                // false here, but without resting.
                if (!FetchSeeds(s))
                    rest(s, "$inn_doing_lumber_no_seeds");
                return false;
            }

            if (Time.time < _searchAt) {
                s.Hold();
                s.SetStatus("$inn_doing_lumber_find_plant_space");
                return false;
            }
            // Set before searching, so a failed search is not retried within the second; a
            // planting later overwrites it.
            _searchAt = Time.time + 1f;
            Search(s);
            if (_spot == null) {
                rest(s, "$inn_doing_lumber_find_plant_space");
                return false;
            }
            return true;
        }

        private bool CarryingUsableSeed(SettlerController s)
        {
            foreach (var kind in TreeCatalog.CarriedOptions(s.Inv))
                if (MaterialFilters.Allowed(s.Flags, kind.Allows)) return true;
            return false;
        }

        /// <summary>A grove keeps going until it is finished, and only a good while through it does a settler go looking for a new one elsewhere.</summary>
        private void Search(SettlerController s)
        {
            // With no ground to sow, the grove is dropped too, so it does not outlive the grounds
            // it was started in.
            var grounds = SowingGrounds(s);
            if (grounds.Count == 0) {
                _copse = null; 
                return;
            }

            foreach (var kind in TreeCatalog.CarriedOptions(s.Inv)) {
                if (!MaterialFilters.Allowed(s.Flags, kind.Allows)) continue;
                // Each kind that finds nothing in the grove adds 8 misses. When they reach 40 the
                // grove is dropped mid-loop, and later kinds in the same search may start a new
                // one.
                if (_copse != null) {
                    if (InCopse(s, kind)) return;
                    _copseMisses += CandidatesPerTick;
                    if (_copseMisses >= CopseGivesUpAfter) _copse = null;
                    continue;
                }
                if (StartCopse(s, kind, grounds)) return;
            }
        }

        private bool InCopse(SettlerController s, TreeKind kind)
        {
            for (int i = 0; i < CandidatesPerTick; i++) {
                // Advanced on every candidate, so successive scans pass different steps to
                // FindPlantPoint.
                int step = _cursor++;
                // The square root of a uniform value spreads samples evenly over the disc's area:
                // a quarter of the draws land within 6 of the centre, not half.
                float r = CopseRadius * Mathf.Sqrt(UnityEngine.Random.value);
                float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 sample = _copse.Value + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
                if (Fits(s, kind, sample, step, out Vector3 spot)) {
                    _kind = kind; 
                    _spot = spot; 
                    _copseMisses = 0;
                    return true;
                }
            }
            return false;
        }

        private bool StartCopse(SettlerController s, TreeKind kind, List<WorkAnchor> grounds)
        {
            Vector3 near = s.transform.position;
            Vector3? best = null; float bestDistance = float.MaxValue;
            for (int i = 0; i < CandidatesPerTick; i++) {
                int step = _cursor++;
                // Candidates rotate through the grounds one per step, so several grounds share
                // each scan.
                var ground = grounds[step % grounds.Count];
                // Scatter across the whole wild, not the part nearest the settler: the nearest part is where the last good spot was.
                Vector3 sample = ScatterIn(ground, grounds.Count == 1 && ground.Position == s.Home);
                // IsWoodland is a random draw, so the same point may pass one time and fail the
                // next.
                if (!IsWoodland(sample) || !Fits(s, kind, sample, step, out Vector3 spot)) 
                    continue;

                // Of the candidates that fit, the one nearest the settler becomes both the grove's
                // centre and its first spot.
                float d = Utils.DistanceXZ(spot, near);
                if (d < bestDistance) { bestDistance = d; best = spot; }
            }
            if (best == null) return false;

            _copse = best;
            _copseLeft = UnityEngine.Random.Range(CopseLeast, CopseMost + 1);
            _copseMisses = 0;
            _kind = kind; _spot = best;
            Diagnostics.Log($"Innangard[lumber]: {s.PanelName} starts a copse of {_copseLeft} at {best.Value.x:0}, {best.Value.z:0}");
            return true;
        }

        /// <summary>Whether one candidate at this point is acceptable: outside the town, outside every farm, with elbow room, and somewhere there is ground. Shared by the copse and the single spot.</summary>
        private bool Fits(SettlerController s, TreeKind kind, Vector3 site, int step, out Vector3 found)
        {
            // Set even on failure; callers read it only when the result is true.
            found = site;
            // The raw sample is screened before FindPlantPoint is asked.
            if (!OutsideTheTown(s, site)) 
                return false;

            var spot = TreeCatalog.FindPlantPoint(site, kind, step % SpreadPeriod);
            // The point returned can differ from the sample, so every test is redone on it.
            if (spot == null || !s.IsInWorkArea(spot.Value) || !FarEnoughFromHome(s, spot.Value) || !OutsideTheTown(s, spot.Value) || !RoomAmongTrees(spot.Value, kind)) 
                return false;

            found = spot.Value; 
            return true;
        }

        /// <summary>Every ground a settler can put a tree in past the first; the first only when there is no other.</summary>
        private static List<WorkAnchor> SowingGrounds(SettlerController s)
        {
            // Anchor 0 is left out while any unforbidden other anchor exists. As the fallback it
            // is used even if forbidden. Null or empty anchors give an empty list.
            var list = new List<WorkAnchor>();
            var all = s.WorkAnchors;
            if (all == null || all.Count == 0) return list;

            for (int i = 1; i < all.Count; i++)
                if (!all[i].Forbidden) 
                    list.Add(all[i]);

            if (list.Count == 0) 
                list.Add(all[0]);

            return list;
        }

        /// <summary>A uniform point in a ground's round; around home the inner part of the round is left out.</summary>
        private static Vector3 ScatterIn(WorkAnchor ground, bool aroundHome)
        {
            // Around home the radius runs from 0.35 to 1 of the ground's radius, evenly by area:
            // with a radius of 40, from 14 to 40.
            float inner = aroundHome ? 0.35f : 0f;
            float r = ground.Radius * Mathf.Sqrt(UnityEngine.Random.Range(inner * inner, 1f));
            float a = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
            return ground.Position + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * r;
        }

        /// <summary>A plain wildwood of its own coarse scale: where the wild is thick and where it is thin.</summary>
        private static float Woodiness(Vector3 at) => Mathf.PerlinNoise(at.x * WoodScale + WoodOffset, at.z * WoodScale + WoodOffset);

        /// <summary>
        /// Woodiness at or below 0.3 passes 5% of the time and at or above 0.72 always; at 0.51 it
        /// passes 52.5%.
        /// </summary>
        private static bool IsWoodland(Vector3 at) => UnityEngine.Random.value < Mathf.SmoothStep(0.05f, 1f, Mathf.InverseLerp(0.3f, 0.72f, Woodiness(at)));

        /// <summary>Elbow room from every plant and tree; where the wild is thicker, the next one is allowed closer.</summary>
        private static bool RoomAmongTrees(Vector3 at, TreeKind kind)
        {
            // Room is at least 2, times 3 in the thinnest wild down to 1.5 in the thickest, times
            // a jitter of 0.85 to 1.25. With spacing 2 it runs 5.1 to 7.5 where woodiness is 0,
            // and 2.55 to 3.75 where it is 1.
            float room = Mathf.Max(2f, kind.Spacing) * Mathf.Lerp(3f, 1.5f, Woodiness(at)) * UnityEngine.Random.Range(0.85f, 1.25f);

            foreach (var plant in SceneObjectCache.Get<Plant>(0.5f))
                if (plant && Utils.DistanceXZ(plant.transform.position, at) < room) return false;

            foreach (var tree in SceneObjectCache.Get<TreeBase>(0.75f))
                if (tree && Utils.DistanceXZ(tree.transform.position, at) < room) return false;

            return true;
        }

        /// <summary>Outside the settlement's footprint, clear of every farm, and away from anything built.</summary>
        private static bool OutsideTheTown(SettlerController s, Vector3 at)
        {
            if (Innangard.SettlementFootprint.ContainsPoint(s.Home, at)) return false;

            foreach (var farm in Innangard.FarmMarker.Instances)
                if (farm && Utils.DistanceXZ(farm.transform.position, at) <= farm.Radius + FieldClearance) return false;

            // The sphere is centred 1 up from the spot. The shared buffer holds 32 hits, and any
            // beyond that are not seen.
            int n = Physics.OverlapSphereNonAlloc(at + Vector3.up, BuildingClearance, PieceHits, PieceLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                var col = PieceHits[i];
                // Pieces that are plants are skipped, so saplings do not count as buildings; their
                // distance is RoomAmongTrees' concern.
                if (col && !col.GetComponentInParent<Plant>() && col.GetComponentInParent<Piece>()) return false;
            }
            return true;
        }

        private static readonly int PieceLayers = LayerMask.GetMask("piece", "piece_nonsolid");
        private static readonly Collider[] PieceHits = new Collider[32];

        /// <summary>
        /// A tree too near <see cref="SettlerController.Home"/> lands inside the settlement's walls. Refused unless the radius is 
        /// configured to zero, which turns the check off.
        /// </summary>
        private static bool FarEnoughFromHome(SettlerController s, Vector3 point)
        {
            // A negative setting is treated as zero, which turns the check off.
            float clearance = Mathf.Max(0f, InnConfig.LumberjackFrithstoneClearance.Value);
            return clearance <= 0f || Utils.DistanceXZ(point, s.Home) >= clearance;
        }

        // ---- seeds ---------------------------------------------------------

        private bool FetchSeeds(SettlerController s)
        {
            // The settler's preferred store, which FindSupply tries first.
            var from = s.ResolveStorage();

            foreach (var kind in TreeCatalog.All()) {
                if (!MaterialFilters.Allowed(s.Flags, kind.Allows)) continue;
                // A kind with no costs is never fetched for.
                if (kind.Costs.Count == 0)  continue;

                // Every cost not already carried must be on hand somewhere; the first one short is what gets fetched.
                string mouth = null; 
                Container source = null; 
                ItemDrawerBridge.Target drawer = null;
                bool allFound = true;
                // Only the first short cost sets the source; later short costs just have to exist
                // somewhere. If nothing is short, mouth stays null and the kind is skipped.
                foreach (var cost in kind.Costs) {
                    if (s.InventoryItemCount(cost.Key) >= cost.Value) continue;
                    var withIt = SettlementStorage.FindSupply(s, from, cost.Key);
                    var withItInDrawer = ItemDrawerBridge.FindSupply(s, cost.Key);
                    if (!withIt && withItInDrawer == null) { allFound = false; break; }
                    if (mouth == null) { mouth = cost.Key; source = withIt; drawer = withItInDrawer; }
                }
                if (!allFound || mouth == null) continue;

                int perPlanting = kind.Costs.First(cost => cost.Key == mouth).Value;
                // Eight plantings' worth: a cost of 2 per planting asks for 16.
                int wanted = SeedsPerTrip * perPlanting;   // a trip's worth, not all there is in the store

                // The drawer wins when there is no chest, or when it is nearer than the chest.
                bool inADrawer = drawer != null && (!source || s.DistanceTo(drawer.Position) < s.DistanceTo(source.transform.position));
                if (!(inADrawer ? ItemDrawerBridge.CanReach(s, drawer, DrawerReach) : s.CanReachStorage(source.gameObject))) {
                    if (inADrawer) s.Approach(drawer.GameObject, DrawerApproach, true); else s.ApproachStorage(source.gameObject, true);
                    // A blocked way returns false, so the caller rests, and the store is not tried
                    // again for 5 s.
                    if (s.Ai.PathBlocked) {
                        s.Hold();
                        _searchAt = Time.time + PauseAfterUnreachableStore;
                        return false;
                    }
                    s.SetStatus("$inn_doing_lumber_fetch_seeds");
                    // True while still walking; the withdrawal happens on a later tick once in
                    // reach.
                    return true;
                }

                s.Hold();
                // Never asks for more than the source holds.
                int grant = inADrawer ? Mathf.Min(wanted, drawer.Amount) : Mathf.Min(wanted, s.StorageItemCount(source, mouth));
                int take = inADrawer ? ItemDrawerBridge.Withdraw(s.Inv, drawer, mouth, grant) : s.WithdrawAvailableFromStorage(source, mouth, grant, false);
                if (take > 0)
                    Diagnostics.Log($"Innangard[lumber]: fetched {take} x {mouth} for seed mode ({kind.SaplingPrefabName})"); 
                if (take <= 0) {
                    _searchAt = Time.time + PauseAfterUnreachableStore;
                    return false;
                }
                s.SetStatus("$inn_doing_lumber_fetch_seeds");
                // True once something came out; the next tick sees what is carried.
                return true;
            }
            return false;
        }
    }
}
