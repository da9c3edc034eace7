/*
 * Decides what a settler may forage or hunt, picks up loose drops, and carries goods into
 * settlement chests. Forage and prey candidates pass through a chain of checks, and each rejection
 * is tallied under one reason counter for diagnostics. Objects that cannot be reached are set
 * aside by instance id, and each repeat within the lapse doubles the wait. Farm cargo is tagged
 * with FarmCargoMark in item custom data so it can later be found and deposited. Chests are ranked
 * by ChestSortRules.Precision, lower meaning a firmer claim, and the previous choice stays until
 * another chest claims the goods more firmly. Networked objects are claimed with Ownership.Take
 * before they are picked, taken or filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController
    {
        /// <summary>
        /// Cheapest checks run first, and each rejection bumps exactly one counter, so the counters
        /// split the rejected targets by the first reason that applied. _forageSeen counts only
        /// pickables that got past the validity gate. Farm fields and cultivated crops both count
        /// as _forageFarm, and a met stock target is counted as _forageNotAllowed.
        /// </summary>
        private bool IsForageTarget(Pickable pickable, List<WorkAnchor> anchors)
        {
            // Invalid network views, already picked or unpickable objects, and anything currently
            // set aside are all counted together as unpickable.
            if (pickable == null || !pickable.gameObject.activeInHierarchy || pickable.m_nview == null || !pickable.m_nview.IsValid()
                || pickable.GetPicked() || !pickable.CanBePicked() || IsSetAside(pickable.gameObject.GetInstanceID()))
            {
                _forageUnpickable++;
                return false;
            }

            _forageSeen++;
            Vector3 position = pickable.transform.position;
            if (!SettlerAI.IsPlausibleNavigationTarget(position))
            {
                _forageInvalidLocation++;
                // The Permit key carries this pickable's instance id, so throttling of the
                // rejection event is per object rather than global.
                if (NavigationDiagnostics.Enabled
                    && NavigationDiagnostics.Permit("forage-invalid:" + pickable.GetInstanceID(), 30f))
                {
                    NavigationDiagnostics.Event("forage-target-rejected",
                        "npc=" + NavigationDiagnostics.Q(PanelName) + " prefab=" + NavigationDiagnostics.Q(MaterialFilters.PrefabName(pickable.gameObject))
                        + " point=" + NavigationDiagnostics.V(position));
                }
                return false;
            }

            // Lies outside the settler's work anchors, with no extra margin.
            if (!WorkArea.Contains(position, anchors))
            {
                _forageOutside++;
                return false;
            }
            if (InsideFarmField(position))
            {
                _forageFarm++;
                return false;
            }
            // A cultivated crop is refused even outside any defined field, so sown plants are
            // never foraged as wild.
            if (CropCatalog.IsCultivated(MaterialFilters.PrefabName(pickable.gameObject)))
            {
                _forageFarm++;
                return false;
            }
            if (!MaterialFilters.Allowed(Flags, MaterialFilters.ForageFlag(pickable.gameObject)))
            {
                _forageNotAllowed++;
                return false;
            }
            // The null-conditional chain yields null when the pickable has no item prefab or
            // ItemDrop, and the stock check is then skipped rather than refusing the target.
            string sharedName = pickable.m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(sharedName) && ForageStockMet(sharedName))
            {
                _forageNotAllowed++;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Caches the production answer per item name. The pair's Key is an expiry time and its
        /// Value the cached result. Example: a check at Time.time 100 stores expiry 105, a call at
        /// 103 returns the cached value, and a call at 106 asks SettlementProduction again.
        /// </summary>
        private bool ForageStockMet(string sharedName)
        {
            if (_forageStockMet.TryGetValue(sharedName, out var cached) && Time.time < cached.Key)
            {
                return cached.Value;
            }
            // Stock counts as met once the settlement no longer wants more of this item.
            bool met = !SettlementProduction.WantsMore(this, sharedName, out _);
            _forageStockMet[sharedName] = new KeyValuePair<float, bool>(Time.time + 5f, met);
            return met;
        }

        // A plain strawberry in a strawberry field is still a strawberry a farmer
        // meant to be grown. Defining a field is how the player draws that line.
        private bool InsideFarmField(Vector3 point)
        {
            // Only markers belonging to this settler's home and owner count. Vector3.Distance is
            // three-dimensional, so a height difference also counts toward the radius.
            foreach (FarmMarker marker in FarmMarker.Instances)
            {
                if (marker != null && marker.IsValid && marker.BelongsTo(Home, OwnerId)
                    && Vector3.Distance(marker.Position, point) <= marker.Radius)
                {
                    return true;
                }
            }
            return false;
        }

        // Take an already-identified resource the same way the player does; no
        // scanning here. The object is claimed first so the pick is made by its owner.
        internal bool PickHarvest(Pickable pickable)
        {
            if (pickable == null || pickable.m_nview == null || !pickable.m_nview.IsValid() || pickable.GetPicked())
            {
                return false;
            }
            // The network object is claimed before interacting. A failed claim ends the attempt
            // without picking.
            if (!Ownership.Take(pickable.m_nview))
            {
                return false;
            }
            if (Player.m_localPlayer == null)
            {
                return false;
            }
            // The settler's own body is passed as the interacting character, with neither repeat
            // nor alternate use.
            bool picked = pickable.Interact(_body, repeat: false, alt: false);
            Diagnostics.Log("Innangard[forage]: pick " + MaterialFilters.PrefabName(pickable.gameObject) + " " + $"ok={picked}");
            return picked;
        }

        // Beyond this distance, and outside his grounds, prey is not worth walking to.
        private static float MaxEngage =>
            InnConfig.MaxEngageDistance != null ? InnConfig.MaxEngageDistance.Value : 60f;
        /// <summary>
        /// Returns false only when a scan is not yet due. True means a scan ran, and target may
        /// still be null. Among the candidates that pass, the nearest to the settler is chosen.
        /// </summary>
        internal bool TryFindPrey(out Character target)
        {
            target = null;
            // ScanDue takes the prey-scan timestamp by reference.
            if (!ScanDue(ref _lastPreyScan))
            {
                return false;
            }
            // Rebuilt every call; held across calls it would go stale silently.
            List<WorkAnchor> anchors = Anchors();
            // The refusal counters and the nearest refused candidate exist only to explain an
            // empty result in the log.
            Character best = null;
            float bestDistance = float.MaxValue;
            int refusedOutside = 0;   // someone else's forest
            int refusedRange = 0;     // ours, but further than he will walk
            int refusedAside = 0;     // set aside as unreachable
            Character nearestRefused = null;
            float nearestRefusedDistance = 0f;
            foreach (Character candidate in SceneObjectCache.Get<Character>(0.5f))
            {
                // Kinds this settler never hunts are skipped before any counting, so the refusal
                // tallies cover huntable kinds only.
                if (!IsPreyKind(candidate))
                {
                    continue;
                }
                float reach = Vector3.Distance(transform.position, candidate.transform.position);
                // Checked here as well as inside IsPrey, so that a set-aside creature is counted
                // as set aside rather than as outside the grounds.
                if (IsSetAside(candidate.gameObject.GetInstanceID()))
                {
                    refusedAside++;
                    continue;
                }
                if (!IsPrey(candidate, anchors))
                {
                    // Counted rather than silent: without this the most common reason
                    // for a hunter standing still was invisible.
                    refusedOutside++;
                    if (nearestRefused == null || reach < nearestRefusedDistance)
                    {
                        nearestRefused = candidate;
                        nearestRefusedDistance = reach;
                    }
                    continue;
                }
                // Distance only matters outside the grounds. Example: prey 80 m away inside an
                // anchor is accepted. Prey 80 m away that IsPrey admitted only through its 15 m
                // margin is refused for range when MaxEngage is 60.
                if (reach > MaxEngage && !WithinWorkArea(candidate.transform.position, anchors, 0f))
                {
                    refusedRange++;
                    continue;
                }
                // Strict less-than, so on equal distances the first candidate found is kept.
                if (reach < bestDistance)
                {
                    best = candidate;
                    bestDistance = reach;
                }
            }
            target = best;
            if (best != null)
            {
                Diagnostics.Log("Innangard[hunt]: prey " + MaterialFilters.PrefabName(best.gameObject)
                    + " " + $"at {bestDistance:0.0}m (anchors={anchors.Count})");
            }
            else if (Diagnostics.Enabled && (refusedOutside > 0 || refusedRange > 0 || refusedAside > 0)
                && Time.time >= _nextTookNothingReport)
            {
                // Keeps the "took nothing" report to at most one every 30 seconds of game time.
                _nextTookNothingReport = Time.time + 30f;
                string nearest = nearestRefused == null ? "none"
                    : MaterialFilters.PrefabName(nearestRefused.gameObject) + " at "
                        + $"{nearestRefusedDistance:0.0}m "
                        + $"({nearestRefused.transform.position.x:0}/{nearestRefused.transform.position.z:0})";
                Diagnostics.Log($"Innangard[hunt]: {PanelName} took nothing - {refusedOutside} outside its "
                    + $"grounds, {refusedRange} past {MaxEngage:0}m, {refusedAside} set aside as unreachable; "
                    + "grounds=" + DescribeAnchors(anchors) + "; nearest refused: " + nearest);
            }
            // True here means a scan happened, whether or not anything was found.
            return true;
        }

        /// <summary>
        /// Formats anchors as x/z and radius, comma separated, prefixing keep-out zones. Example:
        /// "120/-40 r30, keep-out 100/-20 r10".
        /// </summary>
        private static string DescribeAnchors(List<WorkAnchor> anchors)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < anchors.Count; i++)
            {
                sb.Append(i == 0 ? string.Empty : ", ");
                sb.Append(anchors[i].Forbidden ? "keep-out " : string.Empty)
                  .Append($"{anchors[i].Position.x:0}/{anchors[i].Position.z:0} r{anchors[i].Radius:0}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Builds a fresh anchor list on every call.
        /// </summary>
        internal bool IsPrey(Character candidate) => IsPrey(candidate, Anchors());

        // The indifferent half of IsPrey, on its own: is this kind one this settler
        // hunts at all, wherever it stands.
        internal bool IsPreyKind(Character candidate)
        {
            // Players, tamed creatures, bosses, the dead and other settlers are never prey. Unlike
            // the private IsPrey, this ignores position, activity and set-aside state.
            if (candidate == null || candidate.IsDead() || candidate.IsPlayer() || candidate.IsTamed()
                || candidate.m_boss || candidate.GetComponent<SettlerController>() != null)
            {
                return false;
            }
            // Nothing the sanctuary protects is ever prey, whatever its flags or its
            // owner happen to say.
            if (TamingSanctuary.ProtectedAt(candidate, Home))
            {
                return false;
            }
            SettlerFlags flag = MaterialFilters.PreyFlag(candidate.gameObject);
            // A kind with no prey flag, or one whose flag this settler lacks, is not hunted.
            if (flag == SettlerFlags.None || (Flags & flag) == 0)
            {
                return false;
            }
            var monster = candidate.GetComponent<MonsterAI>();
            // Creatures without MonsterAI count as prey, and event creatures do not.
            return monster == null || !monster.IsEventCreature();
        }

        /// <summary>
        /// The full test: the kind rules plus the settler's own body, active state, set-aside
        /// state, and standing within the work area widened by 15 units.
        /// </summary>
        private bool IsPrey(Character candidate, List<WorkAnchor> anchors)
        {
            if (candidate == null || candidate == _body || candidate.IsDead() || !candidate.gameObject.activeInHierarchy
                || candidate.IsPlayer() || candidate.IsTamed() || candidate.m_boss
                || IsSetAside(candidate.gameObject.GetInstanceID())
                || !WithinWorkArea(candidate.transform.position, anchors, 15f))
            {
                return false;
            }
            if (TamingSanctuary.ProtectedAt(candidate, Home))
            {
                return false;
            }
            SettlerFlags flag = MaterialFilters.PreyFlag(candidate.gameObject);
            if (flag == SettlerFlags.None || (Flags & flag) == 0)
            {
                return false;
            }
            if (candidate.GetComponent<SettlerController>() != null)
            {
                return false;
            }
            var monster = candidate.GetComponent<MonsterAI>();
            return monster == null || !monster.IsEventCreature();
        }

        /// <summary>
        /// Both blacklists go through SetAside with a 30-second base, so repeated blacklisting
        /// lengthens the wait.
        /// </summary>
        internal void BlacklistPrey(Character prey) => SetAside(prey?.gameObject);
        internal void BlacklistForageTarget(Pickable pickable) => SetAside(pickable?.gameObject);

        private void SetAside(GameObject what)
        {
            if (what != null)
            {
                SetAside(what.GetInstanceID(), 30f);
            }
        }

        internal void SetAsideFor(GameObject what, float seconds)
        {
            if (what != null)
            {
                SetAside(what.GetInstanceID(), seconds);
            }
        }

        // Returns how long it was actually set aside for - which for anything caught
        // more than once is a great deal longer than was asked for.
        private float SetAside(int instanceId, float seconds)
        {
            // Giving up on the same thing again and again is what made him freeze up
            // rather than forage, so each repeat within the lapse doubles the wait.
            int strikes = 0;
            // A remembered strike counts only if the last one fell within SetAsideStrikesLapse.
            // Otherwise the count restarts, and this call records a count of 1.
            if (_setAsideStrikes.TryGetValue(instanceId, out var remembered)
                && Time.time - remembered.Last < SetAsideStrikesLapse)
            {
                strikes = remembered.Count;
            }
            _setAsideStrikes[instanceId] = new SetAsideStrikes { Count = strikes + 1, Last = Time.time };

            // Doubling is the point - but only up to a ceiling, which is never shorter
            // than what was asked for.
            float duration = Mathf.Min(seconds * Mathf.Pow(2f, Mathf.Min(strikes, 10)),
                Mathf.Max(seconds, LongestSetAside));
            // Expiry is stored as an absolute Time.time, so the wait is measured in game time.
            _setAsideUntil[instanceId] = Time.time + duration;
            // Logged from the fourth consecutive strike onward.
            if (strikes >= 3 && Diagnostics.Enabled)
            {
                Diagnostics.Log($"Innangard[work]: {PanelName} has given up on the same thing "
                    + $"{strikes + 1} times running; leaving it {duration:0}s");
            }
            return duration;
        }

        internal void CollectNearbyWood()
        {
            // Wood is taken only when its flag is allowed. Tree seeds are taken whatever the flags
            // say.
            CollectNearbyWhere(drop =>
                (WoodNames.Contains(drop.m_itemData.m_shared.m_name)
                    && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)))
                || TreeCatalog.IsSeed(drop.m_itemData));
        }

        internal void CollectNearbyOre()
        {
            CollectNearby(OreNames);
        }

        private void CollectNearby(HashSet<string> names)
        {
            CollectNearbyWhere(drop => names.Contains(drop.m_itemData.m_shared.m_name)
                && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)));
        }

        /// <summary>
        /// Picks up one item from each matching drop within 4 units on the "item" physics layer,
        /// per call. Nothing is taken when the inventory is missing or its slots are all occupied.
        /// </summary>
        internal void CollectNearbyWhere(Func<ItemDrop, bool> accept)
        {
            if (_inv == null || accept == null || !HasSpaceForWood())
            {
                return;
            }
            const float pickupRange = 4f;
            int mask = LayerMask.GetMask("item");
            foreach (Collider hit in Physics.OverlapSphere(transform.position, pickupRange, mask))
            {
                Rigidbody body = hit.attachedRigidbody;
                // The drop's ItemDrop is read from the attached rigidbody when there is one,
                // otherwise from the collider itself.
                ItemDrop drop = body != null ? body.GetComponent<ItemDrop>() : hit.GetComponent<ItemDrop>();
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData == null
                    || IsSetAside(drop.gameObject.GetInstanceID()) || !accept(drop) || !_inv.CanAddItem(drop.m_itemData, 1))
                {
                    continue;
                }
                // A one-item copy is made before RemoveOne, and it is added to the inventory only
                // once the drop has given up that unit.
                ItemDrop.ItemData one = drop.m_itemData.Clone();
                one.m_stack = 1;
                if (!drop.RemoveOne())
                {
                    continue;
                }
                _inv.AddItem(one);
            }
        }

        /// <summary>
        /// The checks run in a fixed order: nothing to deposit never hauls, then a full pack or
        /// nightfall always hauls, then the threshold decides. A threshold of 0 or a missing
        /// setting turns that last rule off. Example: with threshold 50, carrying 60 hauls and
        /// carrying 40 waits.
        /// </summary>
        internal bool ShouldHaulNow()
        {
            int wood = DepositableCount();
            if (wood <= 0)
            {
                return false;
            }

            if (!HasSpaceForWood())
            {
                return true;
            }

            if (EnvMan.IsNight())
            {
                return true;
            }

            int threshold = InnConfig.DepositThreshold != null ? InnConfig.DepositThreshold.Value : 0;
            return threshold > 0 && wood >= threshold;
        }

        internal bool HasSpaceForWood()
        {
            // Compares occupied item entries with grid cells, so this is about free slots, not the
            // size or kind of the next item.
            return _inv != null && _inv.NrOfItems() < _inv.GetWidth() * _inv.GetHeight();
        }

        internal int FarmCargoCount()
        {
            // Total units, not stacks, carrying the farm cargo mark.
            return CarriedWithMark(FarmCargoMark).Sum(item => item.m_stack);
        }

        internal static bool IsLoad(ItemDrop.ItemData item)
        {
            // Either mark makes an item a load. Items with no custom data never do.
            return item?.m_customData != null
                && (item.m_customData.ContainsKey(FarmCargoMark) || item.m_customData.ContainsKey(SortCargoMark));
        }

        internal static void MarkAsCargoToStore(ItemDrop.ItemData item)
        {
            if (item?.m_customData != null)
            {
                // Sets only the farm mark. Items with null custom data are left unmarked.
                item.m_customData[FarmCargoMark] = "1";
            }
        }

        internal static void StripCargoMarks(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null)
            {
                return;
            }
            // Removes both cargo marks and the landed marker. Each Remove is harmless when its key
            // is absent.
            item.m_customData.Remove(FarmCargoMark);
            item.m_customData.Remove(SortCargoMark);
            // Dropped at a visitor's device: it should not still look like something to
            // put away.
            item.m_customData.Remove("inn_landed");
        }

        // Strawberries and turnips collected while harvesting do not stay in the farmer's pack:
        // they belong in the settlement's storage rather than in his bag.
        internal bool TryPickup(ItemDrop drop, bool farmCargo = false)
        {
            // Takes the whole stack or nothing. Capacity is checked for the full stack before the
            // drop is claimed.
            if (!LiesLoose(drop) || _inv == null || ZNetScene.instance == null)
            {
                return false;
            }
            ItemDrop.ItemData source = drop.m_itemData;
            if (!_inv.CanAddItem(source, source.m_stack))
            {
                return false;
            }
            if (!Ownership.Take(drop.m_nview))
            {
                return false;
            }
            ItemDrop.ItemData carried = source.Clone();
            // Marks saved on the dropped item ride the clone; none of them are this
            // settler's to keep.
            StripCargoMarks(carried);
            // The farm mark is reapplied only when the caller asks for it, after every inherited
            // mark has been stripped.
            if (farmCargo)
            {
                carried.m_customData[FarmCargoMark] = "1";
            }
            if (!(farmCargo ? AddKeepingMark(carried) : _inv.AddItem(carried)))
            {
                return false;
            }
            // The world drop is destroyed only after the copy was added, so a failed add leaves it
            // lying where it was.
            ZNetScene.instance.Destroy(drop.gameObject);
            return true;
        }

        // Merging into a stack is only allowed where the result still carries the mark.
        private bool AddKeepingMark(ItemDrop.ItemData carried)
        {
            // First tops up existing stacks with the same name and quality that already carry the
            // farm mark, up to the max stack size. Example: max 50, marked stacks of 45 and 48,
            // carrying 10: 5 then 2 are merged, and 3 remain for a free slot.
            int max = carried.m_shared.m_maxStackSize;
            foreach (ItemDrop.ItemData slot in _inv.GetAllItems())
            {
                if (carried.m_stack <= 0)
                {
                    break;
                }
                if (slot == carried || slot.m_shared.m_name != carried.m_shared.m_name
                    || slot.m_quality != carried.m_quality || slot.m_stack >= max || slot.m_customData == null
                    || !slot.m_customData.ContainsKey(FarmCargoMark))
                {
                    continue;
                }
                int add = Mathf.Min(max - slot.m_stack, carried.m_stack);
                // Stacks are changed directly here, which is why Changed is called by hand once
                // everything is merged.
                slot.m_stack += add;
                carried.m_stack -= add;
            }
            if (carried.m_stack <= 0)
            {
                _inv.Changed(false, false);
                return true;
            }
            var free = _inv.FindEmptySlot(false);
            if (free.x >= 0 && _inv.AddItem(carried, free))
            {
                return true;
            }
            // Fallback when there is no empty slot or adding at that slot fails.
            bool ok = _inv.AddItem(carried);
            _inv.Changed(false, false);
            return ok;
        }

        /// <summary>
        /// Moves every farm-marked stack that this chest would take, after claiming the chest.
        /// Returns true if at least one stack moved.
        /// </summary>
        internal bool DepositFarmCargo(Container storage)
        {
            if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null)
            {
                return false;
            }
            if (!Ownership.Take(storage.m_nview))
            {
                return false;
            }
            Inventory inside = storage.GetInventory();
            if (inside == null)
            {
                return false;
            }
            bool moved = false;
            // Iterates a snapshot, because moving stacks changes the inventory being enumerated.
            foreach (ItemDrop.ItemData carried in CarriedWithMark(FarmCargoMark).ToList())
            {
                if (!WouldTake(storage, carried))
                {
                    continue;
                }
                // Marks are stripped so none enter the chest. A copy of the custom data is kept so
                // the marks can be restored if the move fails, leaving the stack still marked as
                // cargo.
                var held = carried.m_customData != null
                    ? new Dictionary<string, string>(carried.m_customData) : null;
                StripCargoMarks(carried);
                if (!MoveIntoChest(storage, inside, carried))
                {
                    carried.m_customData = held ?? carried.m_customData;
                    continue;
                }
                moved = true;
            }
            // Both inventories are flagged as changed only when something actually moved.
            if (moved)
            {
                inside.Changed(false, false);
                _inv.Changed(false, false);
            }
            return moved;
        }

        // Two clear slots or fewer count as a full pack.
        internal bool PackIsFull()
        {
            // Two or fewer free slots count as full.
            return _inv != null && _inv.GetEmptySlots() <= 2;
        }

        // At least half of the pack is taken.
        internal bool PackIsMostlyFull()
        {
            // Example: a 32-cell pack with 16 or fewer empty slots counts as mostly full.
            return _inv != null && _inv.GetEmptySlots() * 2 <= _inv.GetWidth() * _inv.GetHeight();
        }

        internal bool HasDepositableItems()
        {
            return _inv != null && _inv.GetAllItems().Any(IsDepositable);
        }

        internal int DepositableCount()
        {
            return _inv == null
                ? 0
                : _inv.GetAllItems().Where(IsDepositable).Sum(item => item.m_stack);
        }

        internal Container ResolveStorage()
        {
            var candidates = ResolveRoleStorageCandidates();
            // Prefers the first candidate that takes work. If every candidate refuses, it falls
            // back to the first candidate anyway.
            return TakingWork(candidates).FirstOrDefault() ?? candidates.FirstOrDefault();
        }

        private static List<Container> TakingWork(List<Container> chests)
        {
            return chests.Where(chest => !SettlementIntake.RefusesWork(chest)).ToList();
        }

        internal Container ResolveStorageHolding(string sharedName)
        {
            var candidates = ResolveRoleStorageCandidates();

            // Searches the nearest chest holding the item among usable candidates, then among all
            // role storage including set-aside chests, then settles for any first candidate.
            return NearestHolding(candidates, sharedName)
                ?? NearestHolding(AllRoleStorage(), sharedName)
                ?? candidates.FirstOrDefault();
        }

        private Container NearestHolding(List<Container> source, string sharedName)
        {
            Container best = null;
            float bestDistance = float.MaxValue;
            foreach (Container chest in source)
            {
                if (CountOf(chest?.GetInventory(), sharedName) <= 0)
                {
                    continue;
                }
                float distance = DistanceTo(chest.transform.position);
                // Strict comparison, so among equally distant chests the first one seen wins.
                if (distance >= bestDistance)
                {
                    continue;
                }
                best = chest;
                bestDistance = distance;
            }
            return best;
        }

        // Everywhere a role can list, whether or not this settler is allowed to fetch from it.
        internal int SettlementItemCount(string sharedName)
        {
            int count = 0;
            // Uses AllRoleStorage, so set-aside chests are counted too.
            foreach (Container chest in AllRoleStorage())
            {
                count += CountOf(chest?.GetInventory(), sharedName);
            }
            return count;
        }

        // Which storage this load should go to: the chest that claims the carried goods most
        // firmly, keeping the previous choice unless another chest claims them more firmly.
        private Container ResolveDepositStorage()
        {
            // Candidates that refuse work or cannot take any carried depositable stack are
            // skipped. The rest are ranked by FirmestClaimOn, where lower is firmer.
            var candidates = ResolveRoleStorageCandidates();
            Container emptiest = null;
            int emptiestUnsuited = int.MaxValue;
            bool choiceEligible = false;
            int choiceUnsuited = int.MaxValue;

            candidates = TakingWork(candidates);
            foreach (Container chest in candidates)
            {
                if (!CanAcceptCarriedCargo(chest, farmCargoOnly: false))
                {
                    continue;
                }
                int unsuited = FirmestClaimOn(chest);
                if (chest == _depositChoice)
                {
                    choiceEligible = true;
                    choiceUnsuited = unsuited;
                }
                // Ties keep the earlier chest.
                if (emptiest == null || unsuited < emptiestUnsuited)
                {
                    emptiestUnsuited = unsuited;
                    emptiest = chest;
                }
            }

            // The previous choice survives a tie. Example: previous chest at 2 and another at 2
            // keeps the previous one, while another at 1 replaces it.
            if (choiceEligible && choiceUnsuited <= emptiestUnsuited)
            {
                return _depositChoice;
            }
            // When nothing qualifies, the remembered choice is cleared and the first work-taking
            // candidate, if any, is returned.
            _depositChoice = emptiest;
            return emptiest ?? candidates.FirstOrDefault();
        }

        // How firmly a chest claims what this settler is carrying, measured over the
        // depositable stacks it would take.
        private int FirmestClaimOn(Container storage)
        {
            // int.MaxValue stands for no claim at all: no store, no inventory, or no depositable
            // stack it would take.
            int firmest = int.MaxValue;
            if (storage == null || _inv == null)
            {
                return firmest;
            }
            foreach (ItemDrop.ItemData carried in _inv.GetAllItems())
            {
                if (carried == null || carried.m_stack <= 0 || !IsDepositable(carried)
                    || !WouldTake(storage, carried))
                {
                    continue;
                }
                int precision = ChestSortRules.Precision(storage, carried.m_shared.m_name);
                if (precision < firmest)
                {
                    firmest = precision;
                }
            }
            return firmest;
        }

        /// <summary>
        /// Reports whether some other work-taking chest has a lower precision for this item and
        /// would take the stack. A catch-all chest is compared against the settlement intake list,
        /// falling back to role candidates; any other chest is compared against role candidates
        /// only.
        /// </summary>
        private bool SomewhereFirmerWants(ItemDrop.ItemData carried, Container notThisOne)
        {
            string item = carried.m_shared.m_name;
            int ownPrecision = ChestSortRules.Precision(notThisOne, item);

            List<Container> otherAuthorities;
            if (!ChestSortRules.IsCatchAll(notThisOne))
            {
                otherAuthorities = ResolveRoleStorageCandidates();
            }
            else
            {
                otherAuthorities = Frithstone.FindFor(Home, OwnerId)?.Intake.ForTradeThenTheRest(this)
                    ?? ResolveRoleStorageCandidates();
            }
            foreach (Container chest in otherAuthorities)
            {
                if (chest == null || chest == notThisOne || SettlementIntake.RefusesWork(chest))
                {
                    continue;
                }
                if (ChestSortRules.Precision(chest, item) >= ownPrecision)
                {
                    continue;
                }
                if (WouldTake(chest, carried))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A chest takes a stack only if its sort rules do not refuse the item, it has not refused
        /// that item recently, and it has room for the whole stack.
        /// </summary>
        private bool WouldTake(Container storage, ItemDrop.ItemData carried)
        {
            Inventory inside = storage?.GetInventory();
            if (inside == null || carried?.m_shared == null || ChestSortRules.Refuses(storage, carried.m_shared.m_name))
            {
                return false;
            }
            if (WasRefusedBy(storage, carried.m_shared.m_name))
            {
                return false;
            }
            return inside.CanAddItem(carried, carried.m_stack);
        }

        private static string RefusalKey(Container storage, string sharedName)
        {
            // Key is the chest's instance id and the item name joined by "|", so refusals are
            // tracked per chest and per item.
            return storage.GetInstanceID() + "|" + sharedName;
        }

        private bool WasRefusedBy(Container storage, string sharedName)
        {
            // Returns early when no refusals are recorded at all.
            if (_refusedUntil.Count == 0 || storage == null)
            {
                return false;
            }
            string key = RefusalKey(storage, sharedName);
            if (!_refusedUntil.TryGetValue(key, out float until))
            {
                return false;
            }
            if (Time.time < until)
            {
                return true;
            }
            // Expired refusals are removed only when they are looked up.
            _refusedUntil.Remove(key);
            return false;
        }

        private bool MoveIntoChest(Container storage, Inventory inside, ItemDrop.ItemData carried)
        {
            int before = carried.m_stack;
            inside.MoveItemToThis(_inv, carried);

            // A success is judged by the stack leaving the pack, not by any answer from
            // the chest.
            if (!_inv.ContainsItem(carried) || carried.m_stack < before)
            {
                return true;
            }
            // Owned and correct, and refused anyway: another mod restricts that chest. Say
            // so, and leave it well alone for a while.
            _refusedUntil[RefusalKey(storage, carried.m_shared.m_name)] = Time.time + 60f;
            Diagnostics.Log($"Innangard[storage]: {storage.name} refused {carried.m_shared.m_name} " +
                "although it had room - another mod restricts that chest");
            return false;
        }

        /// <summary>
        /// Ranks chests per farm-marked stack. The best chest is the one with the lowest precision
        /// for any single stack it would take, and the previous choice is judged by its own lowest
        /// precision.
        /// </summary>
        internal Container ResolveFarmCargoStorage()
        {
            var candidates = ResolveRoleStorageCandidates();
            Container firmestOnce = null;
            int weakestFitOnce = int.MaxValue;
            bool choiceEligibleOnce = false;
            int weakestFitOfChoice = int.MaxValue;
            candidates = TakingWork(candidates);
            foreach (Container chest in candidates)
            {
                Inventory inside = chest?.GetInventory();
                if (inside == null || _inv == null)
                {
                    continue;
                }
                foreach (ItemDrop.ItemData carried in CarriedWithMark(FarmCargoMark))
                {
                    if (!WouldTake(chest, carried))
                    {
                        continue;
                    }
                    int fit = ChestSortRules.Precision(chest, carried.m_shared.m_name);
                    if (chest == _farmCargoChoice)
                    {
                        choiceEligibleOnce = true;
                        weakestFitOfChoice = Mathf.Min(weakestFitOfChoice, fit);
                    }
                    if (firmestOnce == null || fit < weakestFitOnce)
                    {
                        weakestFitOnce = fit;
                        firmestOnce = chest;
                    }
                }
            }
            // Sticky unless another chest fits what he is carrying better.
            if (choiceEligibleOnce && weakestFitOfChoice <= weakestFitOnce)
            {
                return _farmCargoChoice;
            }
            // The remembered choice is cleared when nothing fits, and the first work-taking
            // candidate is returned as a fallback.
            _farmCargoChoice = firmestOnce;
            return firmestOnce ?? candidates.FirstOrDefault();
        }

        /// <summary>
        /// Prefers the settlement intake list, ordered trade first. Otherwise it uses the linked
        /// storage unless that is a trade chest. Set-aside chests are not filtered out.
        /// </summary>
        private List<Container> AllRoleStorage()
        {
            if (!Valid)
            {
                return new List<Container>();
            }
            var share = Frithstone.FindFor(Home, OwnerId)?.Intake.ForTradeThenTheRest(this);
            if (share != null && share.Count > 0)
            {
                return share;
            }
            Container byLink = StorageLink.Resolve(_nview.GetZDO(), this);
            return byLink != null && !TradeChest.Is(byLink) ? new List<Container> { byLink } : new List<Container>();
        }

        private List<Container> ResolveRoleStorageCandidates()
        {
            if (!Valid)
            {
                return new List<Container>();
            }
            var share = Frithstone.FindFor(Home, OwnerId)?.Intake.ForTradeThenTheRest(this);
            if (share != null && share.Count > 0)
            {
                // Minus what has been set aside as unreachable, unless that leaves nothing.
                List<Container> usable = share.Where(container =>
                        container != null && !IsSetAside(container.gameObject.GetInstanceID()))
                    .ToList();
                return usable.Count > 0 ? usable : share;
            }
            Container linked = StorageLink.Resolve(_nview.GetZDO(), this);
            // An unset link or a trade chest yields an empty list.
            return linked == null || TradeChest.Is(linked) ? new List<Container>() : new List<Container> { linked };
        }

        // The eligibility test of a store, stated once: it must take at least one of the
        // stacks he is carrying.
        private bool CanAcceptCarriedCargo(Container storage, bool farmCargoOnly)
        {
            if (storage?.GetInventory() == null || _inv == null)
            {
                return false;
            }
            foreach (ItemDrop.ItemData carried in _inv.GetAllItems())
            {
                bool wanted = carried != null && carried.m_stack > 0
                    && carried.m_customData != null && carried.m_customData.ContainsKey(FarmCargoMark);
                // With farmCargoOnly, only farm-marked stacks count. Otherwise only depositable
                // stacks count. Either way the chest must take at least one of them.
                if ((farmCargoOnly ? wanted : IsDepositable(carried)) && WouldTake(storage, carried))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Trade intake chests come first, then tagged intake chests that take work, then the
        /// linked storage. Unlike the role lists, this last fallback is not checked with
        /// TradeChest.Is.
        /// </summary>
        internal List<Container> ResolveIntakeStorages()
        {
            if (!Valid)
            {
                return new List<Container>();
            }
            Frithstone keep = Frithstone.FindFor(Home, OwnerId);
            var tradeFirst = keep?.Intake.ForTrade(this);
            if (tradeFirst != null && tradeFirst.Count > 0)
            {
                return tradeFirst;
            }
            var tagged = keep?.Intake.Chests(this);
            tagged = tagged != null ? TakingWork(tagged) : null;
            if (tagged != null && tagged.Count > 0)
            {
                return tagged;
            }
            Container linked = StorageLink.Resolve(_nview.GetZDO(), this);
            return linked != null ? new List<Container> { linked } : new List<Container>();
        }

        internal int InventoryItemCount(string sharedName)
        {
            return CountOf(_inv, sharedName);
        }

        // The recorded summary, counted. No store, no count.
        internal static int CountIn(Container storage, string sharedName)
        {
            // Reads the recorded contents summary rather than the live inventory. A missing
            // summary or a null name counts as zero.
            ChestContents.Summary summary = ChestContents.Of(storage);
            return summary == null || sharedName == null ? 0 : summary.Count(sharedName);
        }

        internal int StorageItemCount(Container storage, string sharedName)
        {
            // Counts the chest's live inventory.
            return CountOf(storage?.GetInventory(), sharedName);
        }

        private static int CountOf(Inventory held, string sharedName)
        {
            // A missing inventory or empty name counts as zero. Otherwise units are summed across
            // every stack with that shared name.
            if (held == null || string.IsNullOrEmpty(sharedName))
            {
                return 0;
            }
            return held.GetAllItems().Where(item => item != null && item.m_shared.m_name == sharedName)
                .Sum(item => item.m_stack);
        }
    }
}
