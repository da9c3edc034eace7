using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        internal bool DepositFarmCargo(Container storage)
        {
            if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null) return false;
            // Ownership is taken before the chest's inventory is read or changed. Without it
            // nothing is moved.
            if (!Ownership.Take(storage.m_nview)) return false;
            var inside = storage.GetInventory();
            if (inside == null) return false;
            var changed = false;
            // ToList: a merge changes the resident's own list, and item collections are never enumerated across
            // anything that can modify them
            foreach (var carried in CarriedWithMark(FarmCargoMark).ToList())
            {
                // WouldTake asks for room for the whole carried stack, so a chest that could take
                // only part of it is skipped.
                if (!WouldTake(storage, carried)) continue;
                // The marks are copied before they are stripped, so a load that does not move is
                // put back as farm cargo and is still found by the next pass.
                var staleData = carried.m_customData != null ? new Dictionary<string, string>(carried.m_customData) : null;
                StripCargoMarks(carried);
                if (MoveIntoChest(storage, inside, carried)) changed = true;
                else carried.m_customData = staleData ?? carried.m_customData;
            }
            if (changed)
            {
                // Restacking runs once, after every move, rather than per item.
                TradeGoods.Restack(storage);
                inside.Changed();
                _inv.Changed();
            }
            return changed;
        }

        internal bool PackIsFull() => _inv != null && _inv.GetEmptySlots() <= 2;

        // Most of the way to that: half the pack spent
        internal bool PackIsMostlyFull() => _inv != null && _inv.GetEmptySlots() * 2 <= _inv.GetWidth() * _inv.GetHeight();

        internal bool HasDepositableItems() => _inv != null && _inv.GetAllItems().Any(IsDepositable);

        // The same classification counted
        internal int DepositableCount() => _inv == null
            ? 0
            : _inv.GetAllItems().Where(IsDepositable).Sum(item => item.m_stack);

        internal Container ResolveStorage()
        {
            var chests = ResolveRoleStorageCandidates();
            // A chest that takes work is preferred. A chest refusing work is returned only when no
            // other chest exists.
            return TakingWork(chests).FirstOrDefault() ?? chests.FirstOrDefault();
        }

        // A chest whose settlement entry marked it as refusing work (the keep-things marker) is left out of every pick
        // that would put something into it, whatever the contents say it holds: keeping everything and working from
        // it are not the same chest's business. A marked chest that is ALL there is still stands in as the last
        // resort.
        private static List<Container> TakingWork(List<Container> chests)
        {
            return chests.Where(chest => !SettlementIntake.RefusesWork(chest)).ToList();
        }

        // The nearest chest already holding this kind of thing, among the candidates first and then among every
        // chest of the settlement.
        internal Container ResolveStorageHolding(string sharedName)
        {
            var chests = ResolveRoleStorageCandidates();
            // The candidates are searched first, then every settlement chest. If neither holds the
            // item, the first candidate is returned.
            return NearestHolding(chests, sharedName) ?? NearestHolding(AllRoleStorage(), sharedName) ?? chests.FirstOrDefault();
        }

        private Container NearestHolding(List<Container> source, string sharedName)
        {
            Container best = null;
            var bestDistance = float.MaxValue;
            foreach (var chest in source)
            {
                // A null chest yields a null inventory and a count of 0, so it is skipped before
                // its transform is read.
                if (CountOf(chest?.GetInventory(), sharedName) <= 0) continue;
                var distance = DistanceTo(chest.transform.position);
                // On equal distance the chest met first is kept.
                if (distance < bestDistance) { bestDistance = distance; best = chest; }
            }
            return best;
        }

        internal int SettlementItemCount(string sharedName)
        {
            var total = 0;
            foreach (var chest in AllRoleStorage()) total += CountOf(chest?.GetInventory(), sharedName);
            return total;
        }

        internal Container ResolveDepositStorage()
        {
            var chests = ResolveRoleStorageCandidates();

            // How firm a claim each chest raises is decided ONCE, and that decision is here and nowhere else, so this
            // and everything downstream of it agree about what was chosen.
            Container best = null;
            // Lower is firmer, and int.MaxValue means no claim.
            var bestPrecision = int.MaxValue;
            var incumbentChosen = false;
            var incumbentPrecision = int.MaxValue;
            // Chests refusing work are removed before the loop. From here on, chests holds only
            // working chests.
            chests = TakingWork(chests);
            foreach (var chest in chests)
            {
                if (!CanAcceptCarriedCargo(chest, false)) continue;
                var precision = FirmestClaimOn(chest);
                if (chest == _depositChoice) { incumbentChosen = true; incumbentPrecision = precision; }
                if (best == null || precision < bestPrecision) { bestPrecision = precision; best = chest; }
            }
            // This is true only when working chests exist but none takes anything carried. With no
            // working chests it stays false, and the result is null.
            _depositNowhere = best == null && chests.Count > 0;
            if (best != null)
            {
                // A chest where something carried belongs and no firmer home wants it is a stop: the current choice
                // is kept while it still is one, otherwise the nearest stop is chosen
                if (incumbentChosen && IsDepositStop(_depositChoice)) return _depositChoice;
                Container stay = null;
                var stayDistance = float.MaxValue;
                foreach (var chest in chests)
                {
                    // int.MaxValue means nothing carried would be taken here. Such a chest can
                    // never be a stop.
                    if (chest == null || FirmestClaimOn(chest) == int.MaxValue) continue;
                    // Only horizontal distance counts; height difference is ignored.
                    var distance = Utils.DistanceXZ(transform.position, chest.transform.position);
                    // Distance is tested first. IsDepositStop walks the whole pack and may walk
                    // every settlement chest. On equal distance the earlier chest is kept.
                    if (distance >= stayDistance || !IsDepositStop(chest)) continue;
                    stay = chest;
                    stayDistance = distance;
                }
                // The nearest stop wins over a firmer claim. Precision decides only when no chest
                // is a stop at all.
                if (stay != null) { _depositChoice = stay; return stay; }

                // Sticky above everything except a firmer claim: a chest that has once been carried to is carried to
                // again above an equal one, so changing its mind needs a reason
                if (incumbentChosen && incumbentPrecision <= bestPrecision) return _depositChoice;
            }
            _depositChoice = best;
            // When no chest accepts, the choice is cleared but the first working chest is still
            // returned.
            return best ?? chests.FirstOrDefault();
        }

        private bool IsDepositStop(Container storage)
        {
            if (storage == null || _inv == null) return false;
            foreach (var carried in _inv.GetAllItems())
            {
                if (carried is not { m_stack: > 0 }) continue;
                if (!IsDepositable(carried) || !WouldTake(storage, carried)) continue;
                // One carried item that would be taken here, with no firmer home wanting it, is
                // enough to make this chest a stop.
                if (!SomewhereFirmerWants(carried, storage)) return true;
            }
            return false;
        }

        // What this chest claims as its own, for the chosen-chest comparison above: the tightest of what each carried
        // thing would claim it for. Int.MaxValue when nothing would be taken here.
        private int FirmestClaimOn(Container storage)
        {
            var result = int.MaxValue;
            if (storage == null || _inv == null) return result;
            foreach (var carried in _inv.GetAllItems())
            {
                if (carried is not { m_stack: > 0 }) continue;
                if (!IsDepositable(carried) || !WouldTake(storage, carried)) continue;
                var precision = ChestSortRules.Precision(storage, carried.m_shared.m_name);
                if (precision < result) result = precision;
            }
            return result;
        }

        // A home somewhere in the settlement that places something more firmly than this chest does and would take it.
        private bool SomewhereFirmerWants(ItemDrop.ItemData carried, Container notThisOne)
        {
            var name = carried.m_shared.m_name;
            // Lower precision is a firmer claim. Another chest must be strictly firmer than this
            // one to count.
            var most = ChestSortRules.Precision(notThisOne, name);
            List<Container> somewhere;
            // A catch-all chest is compared against the settlement's whole list, set-aside chests
            // included. Something a specific chest wants therefore does not make the catch-all a
            // stop while that chest is set aside.
            if (!ChestSortRules.IsCatchAll(notThisOne))
            {
                somewhere = ResolveRoleStorageCandidates();
            }
            else
            {
                somewhere = Frithstone.FindFor(Home, OwnerId)?.Intake.ForTradeThenTheRest(this) ?? ResolveRoleStorageCandidates();
            }
            foreach (var other in somewhere)
                if (other != null && other != notThisOne && !SettlementIntake.RefusesWork(other)
                    && ChestSortRules.Precision(other, name) < most && WouldTake(other, carried))
                    return true;
            return false;
        }

        private bool WouldTake(Container storage, ItemDrop.ItemData carried)
        {
            var inside = storage?.GetInventory();
            // Whatever a chest has already been seen to take and put back is not taken again
            return inside != null && carried?.m_shared != null
                && !ChestSortRules.Refuses(storage, carried.m_shared.m_name)
                && !WasRefusedBy(storage, carried.m_shared.m_name)
                && inside.CanAddItem(carried, carried.m_stack);
        }

        // Whether any chest, this one included, has already given this thing back: one register for the check, put in
        // ChestRefusals where every path sees it
        private static bool WasRefusedBy(Container storage, string sharedName) => ChestRefusals.Refused(storage, sharedName);

        // Returns whether anything actually moved. Whatever does not move is left carried.
        private bool MoveIntoChest(Container storage, Inventory inside, ItemDrop.ItemData carried)
        {
            var before = carried.m_stack;
            // Room is read before the move, because the move changes the carried stack.
            var free = inside.CanAddItem(carried, before);
            using (ChestRefusals.Hush()) inside.MoveItemToThis(_inv, carried);
            // A partial move counts as moved. For example, 20 carried with 12 taken leaves a stack
            // of 8, which is below 20, so this returns true.
            if (_inv.ContainsItem(carried) && carried.m_stack >= before)
            {
                // What did not fit although the chest said it had room is remembered, so later looks at this chest
                // do not offer it the same thing again
                if (free) ChestRefusals.Note(storage, carried.m_shared.m_name);
                Diagnostics.Log($"Innangard[storage]: {storage.name} refused {carried.m_shared.m_name} {(free ? "although it had room - another mod restricts that chest" : "- no room for it")}");
                return false;
            }
            return true;
        }

        internal Container ResolveFarmCargoStorage()
        {
            var chests = ResolveRoleStorageCandidates();
            Container best = null;
            var bestScore = int.MaxValue;
            var incumbentChosen = false;
            var incumbentScore = int.MaxValue;
            chests = TakingWork(chests);
            foreach (var chest in chests)
            {
                if (chest?.GetInventory() == null || _inv == null) continue;
                foreach (var carried in CarriedWithMark(FarmCargoMark))
                {
                    if (!WouldTake(chest, carried)) continue;
                    var precision = ChestSortRules.Precision(chest, carried.m_shared.m_name);
                    // The incumbent's score is the firmest claim across every carried farm item it
                    // would take.
                    if (chest == _farmCargoChoice) { incumbentChosen = true; incumbentScore = Mathf.Min(incumbentScore, precision); }
                    if (best == null || precision < bestScore) { bestScore = precision; best = chest; }
                }
            }
            // As in ResolveDepositStorage: the incumbent stays unless something else raises a firmer claim
            if (incumbentChosen && incumbentScore <= bestScore) return _farmCargoChoice;
            _farmCargoChoice = best;
            return best ?? chests.FirstOrDefault();
        }

        // Every chest of this hamlet, for what does not refuse whatever is carried: where each kind of thing goes is
        // claimed by that kind's own rule.
        private List<Container> AllRoleStorage()
        {
            var result = new List<Container>();
            if (!Valid) return result;
            // A frithstone has decided each hamlet's chests; without one the linked chest is used
            var hamlet = Frithstone.FindFor(Home, OwnerId);
            var fromDecision = hamlet?.Intake.ForTradeThenTheRest(this);
            // An empty decision list falls back to the linked chest, just as a missing frithstone
            // does.
            if (fromDecision != null && fromDecision.Count > 0) return fromDecision;
            var link = StorageLink.Resolve(_nview.GetZDO(), this);
            // A linked trade chest is never returned here.
            if (link != null && !TradeChest.Is(link)) result.Add(link);
            return result;
        }

        private List<Container> ResolveRoleStorageCandidates()
        {
            var result = new List<Container>();
            if (!Valid) return result;

            // A frithstone marks what belongs in a settlement; kept-things chests are NOT left out here
            var hamlet = Frithstone.FindFor(Home, OwnerId);
            var fromDecision = hamlet?.Intake.ForTradeThenTheRest(this);
            if (fromDecision != null && fromDecision.Count > 0)
            {
                // Chests set aside for the moment are skipped, unless every chest is
                var kept = fromDecision.Where(container => container != null && !IsSetAside(container.gameObject.GetInstanceID())).ToList();
                // If every chest is set aside, the full list is returned instead of nothing.
                return kept.Count > 0 ? kept : fromDecision;
            }

            var link = StorageLink.Resolve(_nview.GetZDO(), this);
            if (link == null || TradeChest.Is(link)) return result;
            result.Add(link);
            return result;
        }

        private bool CanAcceptCarriedCargo(Container storage, bool farmCargoOnly)
        {
            if ((storage != null ? storage.GetInventory() : null) == null || _inv == null) return false;
            foreach (var carried in _inv.GetAllItems())
            {
                // The farm-cargo test checks the stack count itself; the other path leaves that to
                // IsDepositable.
                var cargo = carried != null && carried.m_stack > 0 && carried.m_customData != null && carried.m_customData.ContainsKey(FarmCargoMark);
                if ((farmCargoOnly ? cargo : IsDepositable(carried)) && WouldTake(storage, carried)) return true;
            }
            return false;
        }

        // Used by the tool and fruit refill paths and by the carved-chest inspection: the hamlet's trade chests when
        // there are any, its ordinary chests that take work otherwise, and the linked chest when there is neither.
        internal List<Container> ResolveIntakeStorages()
        {
            var result = new List<Container>();
            if (!Valid) return result;

            var hamlet = Frithstone.FindFor(Home, OwnerId);
            var intake = hamlet?.Intake.ForTrade(this);
            if (intake != null && intake.Count > 0) return intake;
            intake = hamlet?.Intake.Chests(this);
            intake = intake != null ? TakingWork(intake) : null;
            if (intake != null && intake.Count > 0) return intake;

            var link = StorageLink.Resolve(_nview.GetZDO(), this);
            // Here the linked chest is returned even when it is a trade chest.
            return link != null ? new List<Container> { link } : result;
        }

        internal int InventoryItemCount(string sharedName)
        {
            return CountOf(_inv, sharedName);
        }

        internal static int CountIn(Container storage, string sharedName)
        {
            var summary = ChestContents.Of(storage);
            // A chest without a summary, or no name, counts as 0.
            if (summary == null || sharedName == null) return 0;
            return summary.Count(sharedName);
        }

        internal int StorageItemCount(Container storage, string sharedName)
        {
            return CountOf(storage?.GetInventory(), sharedName);
        }

        private static int CountOf(Inventory held, string sharedName)
        {
            // An empty name counts as 0 rather than matching anything.
            if (held == null || string.IsNullOrEmpty(sharedName)) return 0;
            return held.GetAllItems().Where(item => item != null && item.m_shared.m_name == sharedName).Sum(item => item.m_stack);
        }

        internal int WithdrawFromStorage(Container storage, string sharedName, int requested, bool sortingCargo = false, string prefabName = null, int quality = 0)
        {
            if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null || requested <= 0) return 0;
            if (!Ownership.Take(storage.m_nview)) return 0;

            var storageInventory = storage.GetInventory();
            // With a prefab name, quality must also match, and a quality of 0 is read as 1.
            var source = storageInventory != null ? storageInventory.GetAllItems().FirstOrDefault(item => item != null && item.m_shared.m_name == sharedName && item.m_stack > 0 && (string.IsNullOrEmpty(prefabName) || (item.m_dropPrefab != null && item.m_dropPrefab.name == prefabName && item.m_quality == Mathf.Max(1, quality)))) : null;
            if (source == null) return 0;

            // For example, 10 free in matching stacks plus 2 empty slots with a max stack of 50
            // gives 110.
            var freeCapacity = _inv.FindFreeStackSpace(sharedName, source.m_worldLevel) + _inv.GetEmptySlots() * source.m_shared.m_maxStackSize;
            // The amount is capped by what was asked, by what the chest stack holds, and by the
            // room in the pack.
            var amount = Mathf.Min(requested, Mathf.Min(source.m_stack, freeCapacity));
            if (amount <= 0) return 0;

            var withdrawn = source.Clone();
            withdrawn.m_stack = amount;
            // A carried item is never "equipped", so a source that somehow was is not given away with the bit set
            withdrawn.m_equipped = false;
            // Only stamped in when the caller says this is taken for sorting
            if (sortingCargo) withdrawn.m_customData[SortCargoMark] = "1";
            // The pile is added to the pack before it is removed from the chest. If the removal
            // fails, the same amount is taken back out of the pack by name.
            if (!_inv.CanAddItem(withdrawn, amount) || !_inv.AddItem(withdrawn)) return 0;

            if (!storageInventory.RemoveItem(source, amount))
            {
                _inv.RemoveItem(sharedName, amount);
                return 0;
            }

            storageInventory.Changed();
            _inv.Changed();
            Cues.AtChest(storage);
            Diagnostics.Log($"Innangard[storage]: {PanelName} withdrew {amount} x {sharedName}");
            return amount;
        }

        // Takes what a chest can actually spare, one carried pile at a time, WITHOUT reading its contents first.
        internal int WithdrawAvailableFromStorage(Container storage, string sharedName, int requested, bool sortingCargo = false, string prefabName = null, int quality = 0)
        {
            var total = 0;
            while (total < requested)
            {
                // Each call takes from one matching chest stack only. For 30 requested from stacks
                // of 20 and 15, the calls move 20 and then 10. The loop ends on the first call
                // that moves nothing.
                var moved = WithdrawFromStorage(storage, sharedName, requested - total, sortingCargo, prefabName, quality);
                if (moved <= 0) break;
                total += moved;
            }
            return total;
        }

        internal bool ConsumeInventoryItem(string sharedName) => ConsumeInventoryItem(sharedName, out _);

        // Whether what was consumed was a cheated creation
        internal bool ConsumeInventoryItem(string sharedName, out bool cheated)
        {
            cheated = false;
            if (_inv == null) return false;
            var item = _inv.GetAllItems().FirstOrDefault(candidate => candidate != null && candidate.m_shared.m_name == sharedName && candidate.m_stack > 0);
            if (item != null)
            {
                cheated = item.m_cheated;
                // Only one item is removed, from the first matching stack.
                return _inv.RemoveItem(item, 1);
            }
            return false;
        }

        // Which item a resident is carrying for sorting, if any, without handing it over
        internal string FindSortingCargoName() => CarriedWithMark(SortCargoMark).FirstOrDefault()?.m_shared.m_name;

        // The mark is only true while what is carried is going somewhere. Pass a name to forget only one kind of
        // thing or no name to forget the lot; nothing here changes what is carried, only how what is carried is read
        // back later
        internal int ForgetSortingCargo(string sharedName)
        {
            var forgotten = 0;
            foreach (var carried in CarriedWithMark(SortCargoMark).ToList())
            {
                // A null or empty name forgets every marked pile.
                if (!string.IsNullOrEmpty(sharedName) && carried.m_shared.m_name != sharedName) continue;
                carried.m_customData.Remove(SortCargoMark);
                forgotten++;
            }
            if (forgotten > 0) _inv?.Changed();
            return forgotten;
        }

        // What a resident is carrying for sorting is turned into cargo to be stored
        internal void HandOverSortingCargo()
        {
            var moved = false;
            foreach (var carried in CarriedWithMark(SortCargoMark).ToList())
            {
                carried.m_customData.Remove(SortCargoMark);
                MarkAsCargoToStore(carried);
                moved = true;
            }
            if (moved) _inv.Changed();
        }

        private IEnumerable<ItemDrop.ItemData> CarriedWithMark(string mark)
        {
            return _inv == null
                ? Enumerable.Empty<ItemDrop.ItemData>()
                : _inv.GetAllItems().Where(item => item != null && item.m_stack > 0 && item.m_customData != null && item.m_customData.ContainsKey(mark));
        }

        // Up to a stack straight into the chest the settlement said it belonged in, in one piece when the chest has the
        // room. If the chest's own inventory gives it back on the spot, the load is reported undone rather than as
        // things put away.
        internal int DepositInventoryItem(Container storage, string sharedName, int requested)
        {
            if (storage == null || storage.m_nview == null || !storage.m_nview.IsValid() || _inv == null || string.IsNullOrEmpty(sharedName) || requested <= 0 || ChestRefusals.Refused(storage, sharedName)) return 0;
            // Equipped items are never deposited here.
            var carried = CarriedWithMark(SortCargoMark).FirstOrDefault(item => !item.m_equipped && item.m_shared.m_name == sharedName);
            var inside = storage.GetInventory();
            if (carried == null || inside == null) return 0;
            // Stacks with room first, then every free space.
            var fits = inside.FindFreeStackSpace(sharedName, carried.m_worldLevel) + inside.GetEmptySlots() * carried.m_shared.m_maxStackSize;
            var amount = Mathf.Min(requested, Mathf.Min(carried.m_stack, fits));
            if (amount <= 0) return 0;

            // Ownership is taken only once there is something to move.
            if (!Ownership.Take(storage.m_nview)) return 0;
            var bundle = carried.Clone();
            bundle.m_stack = amount;
            bundle.m_equipped = false;
            StripCargoMarks(bundle);
            // The item leaves the pack before the chest add is tried. If the add fails, the clone
            // goes back into the pack.
            if (!_inv.RemoveItem(carried, amount)) return 0;

            var accepted = inside.CanAddItem(bundle, bundle.m_stack);
            bool moved;
            using (ChestRefusals.Hush()) moved = inside.AddItem(bundle);
            if (!moved)
            {
                if (accepted) ChestRefusals.Note(storage, bundle.m_shared.m_name);
                // The clone's marks were stripped, so the sorting mark is put back. Without it,
                // the returned pile would no longer be read as sorting cargo.
                bundle.m_customData[SortCargoMark] = "1";
                _inv.AddItem(bundle);
                _inv.Changed();
                return 0;
            }
            // What entered a chest is one kind once more, which is what every enumeration and total of chest contents
            // reads it as: not two stacks kept apart for the mark's sake alone
            TradeGoods.Restack(storage);
            inside.Changed();
            _inv.Changed();
            Cues.AtChest(storage);
            Diagnostics.Log($"Innangard[caretaker]: sorted {amount} x {sharedName}");
            return amount;
        }

        // Puts everything away where the settlement's contents say it goes while carrying something to keep. Returns
        // false when there is no chest at all and the resident should carry on with whatever it was doing instead
        internal bool HaulToStorage(string walkingReason = null)
        {
            var storage = ResolveDepositStorage();
            if (storage == null) { SetStatus("$inn_doing_no_chest"); return false; }
            if (!CanReachStorage(storage.gameObject))
            {
                NoteOutOfReach(storage);
                // Inside the out-of-reach window the resident waits, and true is still returned so
                // nothing else takes over.
                if (Time.time < _storageUnreachableUntil) { Hold(); SetStatus("$inn_doing_chest_out_of_reach"); return true; }
                ApproachStorage(storage.gameObject, true);
                if (_ai.PathBlocked)
                {
                    // The chest is not tried again for 6 seconds and is set aside.
                    _storageUnreachableUntil = Time.time + 6f;
                    SetAside(storage.gameObject);
                    Hold(); SetStatus("$inn_doing_chest_out_of_reach");
                    return true;
                }
                SetStatus(walkingReason ?? "$inn_doing_carrying_in");
                return true;
            }

            // Reaching the chest clears the out-of-reach window.
            _storageUnreachableUntil = 0;
            // Something in use belongs to someone else for the moment: the chest is set aside briefly and tried again
            if (storage.IsInUse() || (storage.m_nview != null && storage.m_nview.IsValid() && storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1))
            {
                SetAside(storage.gameObject.GetInstanceID(), 10f, LongestSetAside);
                Hold(); SetStatus(walkingReason ?? "$inn_doing_carrying_in");
                return true;
            }

            Hold();
            // Dropping the load needs four things at once: nothing moved, nothing was left for
            // another chest, something depositable is still carried, and this peer owns the chest.
            // Failing any of them counts as putting away.
            if (DepositInto(storage) == 0 && _leftForAnotherChest == 0 && DepositableCount() > 0
                && storage.m_nview != null && storage.m_nview.IsValid() && storage.m_nview.IsOwner())
            {
                if (Time.time - _fullChestStreakAt > 60f) _fullChestStreak = 0;
                _fullChestStreakAt = Time.time;
                // This chest is set aside and another one asked first; only the third refusal in a row, or a
                // settlement with nowhere for the load at all, has it set down beside the chest
                if (!_depositNowhere && ++_fullChestStreak < 3)
                {
                    SetAside(storage.gameObject.GetInstanceID(), 120f, LongestSetAside);
                    Hold(); SetStatus(walkingReason ?? "$inn_doing_carrying_in");
                    return true;
                }
                _fullChestStreak = 0;
                DropLoadAt(storage.transform.position);
                SetStatus("$inn_status_storage_full");
            }
            else SetStatus("$inn_doing_putting_away");
            return true;
        }

        private void NoteOutOfReach(Container container)
        {
            // This logs at most once every 10 seconds, and only with diagnostics on.
            if (!Diagnostics.Enabled || Time.time < _nextOutOfReachNote) return;
            _nextOutOfReachNote = Time.time + 10f;
            var resident = transform.position;
            var chest = container.transform.position;
            var post = PostAllowed(resident, chest);
            // The blocker is cleared first, so the log reports what this sight check found.
            _lastInteractBlocker = null;
            var sight = CanInteractFrom(resident, container.gameObject, StorageReach, StorageVerticalReach, true);
            var id = container.m_nview != null && container.m_nview.IsValid() ? container.m_nview.GetZDO().m_uid : ZDOID.None;
            Diagnostics.Log($"Innangard[storage]: {PanelName} cannot use {container.name} {id} yet - chest at {chest.x:0.0},{chest.y:0.0},{chest.z:0.0}, "
                + $"resident at {resident.x:0.0},{resident.y:0.0},{resident.z:0.0}, {Utils.DistanceXZ(resident, chest):0.00}m across and {chest.y - resident.y:0.00}m up "
                + $"(reach {StorageReach:0.0}m/{StorageVerticalReach:0.0}m); standing place allowed={post}, sight line={sight}"
                + (sight ? string.Empty : " blocked by " + (_lastInteractBlocker ?? "distance"))
                + (_storagePostValid && _storagePostTarget == container.gameObject ? $"; sent to stand at {_storagePost.x:0.0},{_storagePost.y:0.0},{_storagePost.z:0.0}, {Utils.DistanceXZ(resident, _storagePost):0.00}m from it" : "; no standing place chosen")
                + $"; path blocked={(_ai != null && _ai.PathBlocked)}");
        }

        // The load is set down a little way from the chest, towards home, and each thrown stack is set aside the way a
        // set-down thing always is.
        private void DropLoadAt(Vector3 storage)
        {
            var dropAt = storage;
            var awayFromChest = Home - storage;
            awayFromChest.y = 0;
            // The drop point is 0.9 m from the chest, horizontally towards home. When home is
            // within 0.1 m of the chest horizontally, the resident's facing is used instead.
            dropAt += (awayFromChest.sqrMagnitude > 0.01f ? awayFromChest.normalized : transform.forward) * 0.9f;
            // The point moved may be off the walkable ground (a chest against a wall), so it is projected onto it
            if (CivilPathPlanner.TryProjectWalkPoint(dropAt, transform, out var landed)) dropAt = landed;
            var worth = 0;
            // ToList is needed because each stack is removed from the pack inside the loop.
            foreach (var carried in _inv.GetAllItems().Where(IsDepositable).ToList())
            {
                StripCargoMarks(carried);
                var thrown = ItemDrop.DropItem(carried, carried.m_stack, dropAt + Vector3.up * 0.4f, Quaternion.identity);
                if (thrown != null) SetAside(thrown.gameObject.GetInstanceID(), DropOutOfReachSeconds, LongestSetAside);
                _inv.RemoveItem(carried);
                // This counts stacks, not items.
                worth++;
            }
            if (worth > 0) Diagnostics.Log($"Innangard[haul]: {PanelName} found every chest full and set {worth} stack(s) down beside one");
        }

        // A named kind out of the resident's pack and into one particular chest, whatever else is in that chest. Every
        // kind other than the named one stays carried
        internal int DepositNamedInto(Container storage, string sharedName)
        {
            if (storage?.m_nview == null || !storage.m_nview.IsValid() || _inv == null || !Ownership.Take(storage.m_nview)) return 0;
            var inside = storage.GetInventory();
            if (inside == null) return 0;
            var moved = 0;
            // ToList is needed because MoveIntoChest changes the pack during the loop.
            foreach (var carried in _inv.GetAllItems().Where(item => item?.m_shared != null && !item.m_equipped && item.m_shared.m_name == sharedName).ToList())
            {
                var before = carried.m_stack;
                var staleData = carried.m_customData != null ? new Dictionary<string, string>(carried.m_customData) : null;
                StripCargoMarks(carried);
                // Only what left the pack is counted. For example, 20 before with 8 still carried
                // adds 12, and a pile no longer carried adds all 20.
                if (MoveIntoChest(storage, inside, carried)) moved += before - (_inv.ContainsItem(carried) ? carried.m_stack : 0);
                else carried.m_customData = staleData ?? carried.m_customData;
            }
            if (moved > 0) { inside.Changed(); _inv.Changed(); }
            return moved;
        }
    }
}
