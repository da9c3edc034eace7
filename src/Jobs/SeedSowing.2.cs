using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Planting an acorn, pine cone or beech seed where the wood was taken:
    /// fetching seeds from storage or a drawer, searching the work area for a
    /// free spot, walking there and planting.
    /// </summary>
    internal sealed class SeedSowing
    {
        /// <summary>Points tested per seed kind per search, so a frame pays a bounded amount.</summary>
        private const int CandidatesPerTick = 8;
        /// <summary>Candidates per distance ring.</summary>
        private const int PointsPerRing = 16;
        /// <summary>Distance added per ring, so coverage is of space rather than of one radius.</summary>
        private const float RingSpacing = 8f;
        /// <summary>
        /// Period of the variation handed to the plant-point search for each
        /// step of the spiral.
        /// </summary>
        private const int SpreadPeriod = 97;
        /// <summary>How near the chosen spot a settler must stand to put the seed in.</summary>
        private const float PlantingReach = 1.7f;
        /// <summary>How long a settler waits at a spot it has just used or refused.</summary>
        private const float SettleAfterPlanting = 0.75f;
        /// <summary>
        /// How long to wait before searching again when the path to a spot
        /// was blocked.
        /// </summary>
        private const float PauseAfterBlockedPath = 3f;
        /// <summary>How long a settler leaves a storage it cannot reach.</summary>
        private const float PauseAfterUnreachableStore = 5f;
        /// <summary>
        /// How many seeds one fetch carries, so a sowing pass replants a
        /// whole run of gaps instead of walking to storage once per tree.
        /// </summary>
        private const int SeedsPerTrip = 8;
        /// <summary>How near an item drawer a settler must stand to draw its seeds.</summary>
        private const float DrawerReach = 2.75f;
        /// <summary>The point a settler approaches a drawer to, well inside <see cref="DrawerReach"/>.</summary>
        private const float DrawerApproach = 1.2f;

        /// <summary>The seed kind and the spot this job is about to plant.</summary>
        private TreeKind _kind;
        /// <summary>
        /// Null means no spot has been chosen. _kind and _spot are always set and cleared together.
        /// </summary>
        private Vector3? _spot;
        /// <summary>When the next search is allowed — a miss is not re-asked every tick.</summary>
        private float _searchAt;
        /// <summary>
        /// First step of the next bounded scan — the search is spread over
        /// several ticks rather than walking every candidate in one call.
        /// </summary>
        private int _cursor;

        /// <summary>Drop the spot and restart the search. Called when a job ends.</summary>
        internal void Reset()
        {
            Forget();
            _searchAt = 0f;
            _cursor = 0;
        }

        /// <summary>
        /// Drop the target but keep the search position: the next spot
        /// continues the spiral where this one was found rather than
        /// re-walking the area from its centre.
        /// </summary>
        internal void Forget()
        {
            // _cursor is kept, so the spiral carries on from where it was.
            _kind = null;
            _spot = null;
        }

        /// <summary>
        /// One frame's worth of sowing. <c>rest</c> is called when there is
        /// nothing to sow.
        /// </summary>
        internal void Tick(SettlerController s, Action<SettlerController, string> rest)
        {
            // A settler that is sowing must not stay sitting in a seat.
            s.Seats.StopWaitingSit();

            // The spot is rechecked each tick: seeds can run out, or the work area and the home
            // clearance can change after it was chosen.
            if (_spot.HasValue && !StillGood(s, _spot.Value))
            {
                // The spot is no longer usable — look again, continuing the
                // spiral from where this spot was found.
                Forget();
            }

            // When no spot is chosen, ChooseSpot has already set the status or rested, so nothing
            // further is done this tick.
            if (!_spot.HasValue && !ChooseSpot(s, rest))
                return;

            Vector3 spot = _spot.Value;
            if (s.DistanceTo(spot) > PlantingReach)
            {
                // Aims 0.6 short of PlantingReach, so arrival lands inside the 1.7 reach. Runs
                // only when more than 8m away.
                s.GoTo(spot, PlantingReach - 0.6f, run: s.DistanceTo(spot) > 8f,
                       kind: SettlerWork.TargetKind.WorkTarget);
                if (s.Ai.PathBlocked)
                {
                    Forget();
                    _searchAt = Time.time + PauseAfterBlockedPath;
                    return;
                }
                s.SetStatus("$inn_doing_lumber_replant");
                return;
            }

            s.Hold();
            if (!FarEnoughFromHome(s, spot))
            {
                Forget();
                // A short pause stops the search from running again on the very same tick.
                _searchAt = Time.time + SettleAfterPlanting;
                s.SetStatus("$inn_doing_lumber_find_plant_space");
                return;
            }
            if (TreeCatalog.Create(_kind, spot, s.SettlementOwnerId))
            {
                // A seed is consumed only when placement succeeded. A refused spot costs no seed.
                s.ConsumeInventoryItem(_kind.SeedName);
                s.PlayInteractionGesture();
                Diagnostics.Log($"Innangard[lumber]: planted {_kind.SaplingPrefabName} in seed mode");
            }
            else
            {
                Diagnostics.Log($"Innangard[lumber]: seed-mode placement refused at {spot}");
            }
            // Either way the spot is dropped and the search resumes from _cursor, so a refused
            // spot is stepped past rather than retried.
            Forget();
            _searchAt = Time.time + SettleAfterPlanting;
            s.SetStatus("$inn_doing_lumber_replant");
        }

        private bool StillGood(SettlerController s, Vector3 spot)
        {
            return _kind != null && s.InventoryItemCount(_kind.SeedName) > 0
                && s.IsInWorkArea(spot) && FarEnoughFromHome(s, spot);
        }

        /// <summary>Pick a spot to plant at, or decide to rest. True when one is chosen.</summary>
        private bool ChooseSpot(SettlerController s, Action<SettlerController, string> rest)
        {
            // No seed carried: fetch some, or rest when there are none.
            if (!CarryingUsableSeed(s))
            {
                // _searchAt also holds back fetching, for example for 5s after a storage could not
                // be reached.
                if (Time.time < _searchAt)
                {
                    s.Hold();
                    s.SetStatus("$inn_doing_lumber_fetch_seeds");
                }
                else if (!FetchSeeds(s))
                    rest(s, "$inn_doing_lumber_no_seeds");
                // Returns false even while fetching: a settler with no seeds in hand never moves
                // on to planting this tick.
                return false;
            }

            if (Time.time < _searchAt)
            {
                s.Hold();
                s.SetStatus("$inn_doing_lumber_find_plant_space");
                return false;
            }

            // Costs a one-second wait between searches, whether the search finds a spot or not.
            _searchAt = Time.time + 1f;
            Search(s);
            if (_spot == null)
            {
                rest(s, "$inn_doing_lumber_find_plant_space");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether one of the allowed seed kinds is in this settler's carry
        /// right now.
        /// </summary>
        private bool CarryingUsableSeed(SettlerController s)
        {
            // Null is passed as the second argument to CarriedOptions, the same as in Search.
            foreach (TreeKind kind in TreeCatalog.CarriedOptions(s.Inv, null))
            {
                if (MaterialFilters.Allowed(s.Flags, kind.Allows)) return true;
            }
            return false;
        }

        /// <summary>
        /// Find the next spot a settler carrying seeds can plant, walking
        /// the outward spiral resumed from the position the last search
        /// reached.
        /// </summary>
        /// <remarks>
        /// `_cursor` is a *step* number walking the spiral rather than an
        /// index into the anchor list, so a settler refused at a spot has
        /// somewhere else to look.
        /// </remarks>
        private void Search(SettlerController s)
        {
            IReadOnlyList<WorkAnchor> anchors = s.WorkAnchors;
            // With no anchors there is nowhere to search and _spot stays null, so the caller
            // rests.
            if (anchors == null || anchors.Count == 0) return;
            foreach (TreeKind kind in TreeCatalog.CarriedOptions(s.Inv, null))
            {
                if (!MaterialFilters.Allowed(s.Flags, kind.Allows)) continue;
                // Each allowed kind gets up to 8 steps of its own, so one search may advance the
                // cursor by 8 for every kind carried.
                for (int i = 0; i < CandidatesPerTick; i++)
                {
                    // _cursor only grows, and RingPoint wraps it through modulo.
                    int step = _cursor++;
                    Vector3? spot = TreeCatalog.FindPlantPoint(RingPoint(anchors, step), kind, step % SpreadPeriod);
                    if (spot.HasValue && s.IsInWorkArea(spot.Value)
                        && FarEnoughFromHome(s, spot.Value))
                    {
                        _kind = kind;
                        _spot = spot;
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// The step'th candidate around a work anchor: the anchor itself,
        /// then rings of <see cref="PointsPerRing"/> points, walked outward
        /// up to the anchor's own radius.
        /// </summary>
        private static Vector3 RingPoint(IReadOnlyList<WorkAnchor> anchors, int step)
        {
            // Steps rotate through the anchors first. With 3 anchors, steps 0 to 2 are each
            // anchor's centre, and step 3 is the first ring point of anchor 0.
            WorkAnchor anchor = anchors[step % anchors.Count];
            int lap = step / anchors.Count;
            if (lap == 0) return anchor.Position;
            // Stays RingSpacing short of the anchor radius but never below 8. A radius of 30 gives
            // 22, which makes 2 rings of 16 points.
            float radius = Mathf.Max(RingSpacing, anchor.Radius - RingSpacing);
            int rings = Mathf.Max(1, Mathf.FloorToInt(radius / RingSpacing));
            // Wraps within the anchor's own rings. Ring 0 lies at 8m, and ring 1 at 16m up to the
            // radius, after which the pattern starts over.
            int ring = (lap - 1) % (rings * PointsPerRing);
            int outer = ring / PointsPerRing + 1;
            float angle = (ring % PointsPerRing) * Mathf.PI * 2f / PointsPerRing;
            float distance = Mathf.Min(radius, outer * RingSpacing);
            Vector3 offset = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
            return anchor.Position + offset;
        }

        /// <summary>
        /// Whether a planting point keeps the configured clearance from the
        /// settler's home. A clearance of 0 or less allows any point.
        /// </summary>
        private static bool FarEnoughFromHome(SettlerController s, Vector3 point)
        {
            // A negative setting is treated as 0, which turns the clearance check off.
            float clearance = Mathf.Max(0f, InnConfig.LumberjackFrithstoneClearance.Value);
            return clearance <= 0f || Utils.DistanceXZ(point, s.Home) >= clearance;
        }
        /// <summary>
        /// Fetch seeds from the nearer of a storage box or an item drawer
        /// that holds an allowed kind. True while fetching.
        /// </summary>
        private bool FetchSeeds(SettlerController s)
        {
            Container preferred = s.ResolveStorage();
            // Kinds are tried in the order All returns them, and the first kind with any supply
            // wins even if a later one lies nearer.
            foreach (TreeKind kind in TreeCatalog.All())
            {
                if (!MaterialFilters.Allowed(s.Flags, kind.Allows)) continue;
                Container storage = SettlementStorage.FindSupply(s, preferred, kind.SeedName);
                ItemDrawerBridge.Target drawer = ItemDrawerBridge.FindSupply(s, kind.SeedName);
                if (storage == null && drawer == null) continue;
                // Whichever of the two supplies is nearer.
                bool useDrawer = drawer != null
                    && (storage == null || s.DistanceTo(drawer.Position) < s.DistanceTo(storage.transform.position));
                if (!(useDrawer ? ItemDrawerBridge.CanReach(s, drawer, DrawerReach)
                                : s.CanReachStorage(storage.gameObject)))
                {
                    if (useDrawer) s.Approach(drawer.GameObject, DrawerApproach, run: true);
                    else s.ApproachStorage(storage.gameObject, run: true);
                    if (s.Ai.PathBlocked)
                    {
                        // Only the search timer is pushed back, so the next tick holds for 5s
                        // before trying to fetch again.
                        s.Hold();
                        _searchAt = Time.time + PauseAfterUnreachableStore;
                        return false;
                    }
                    s.SetStatus("$inn_doing_lumber_fetch_seeds");
                    return true;
                }
                s.Hold();
                // Takes at most 8 seeds, never more than the source holds.
                int want = useDrawer
                    ? Mathf.Min(SeedsPerTrip, drawer.Amount)
                    : Mathf.Min(SeedsPerTrip, s.StorageItemCount(storage, kind.SeedName));
                int moved = useDrawer
                    ? ItemDrawerBridge.Withdraw(s.Inv, drawer, kind.SeedName, want)
                    : s.WithdrawAvailableFromStorage(storage, kind.SeedName, want);
                if (moved > 0) Diagnostics.Log($"Innangard[lumber]: fetched {moved} x {kind.SeedName} for seed mode");
                if (moved <= 0)
                {
                    _searchAt = Time.time + PauseAfterUnreachableStore;
                    return false;
                }
                s.SetStatus("$inn_doing_lumber_fetch_seeds");
                // Returns true once seeds have moved, so this tick does not fall through to
                // resting.
                return true;
            }
            return false;
        }
    }
}
