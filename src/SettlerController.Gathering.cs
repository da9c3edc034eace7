using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Innangard.Jobs;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The settlement's own helpers: harvesting inside the settlement and on its land.
    /// Their work goes through the same Interact and Destroy calls the player uses, so
    /// the rules the game applies to the player apply to theirs without special cases.
    /// </summary>
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// The nearest pickable the forager may harvest.
        /// </summary>
        internal bool TryFindForageTarget(out Pickable target)
        {
            target = null;
            // Returns false only when no scan was due. After a scan it returns true even when
            // target is null, so callers must check target.
            if (!ScanDue(ref _lastForageScan)) return false;
            using var perf = Perf.Measure("forager/scan");
            var anchors = Anchors();
            Pickable best = null;
            float bestDistance = float.MaxValue;
            Pickable[] pickables = SceneObjectCache.Get<Pickable>(1f);
            // IsForageTarget adds to these counters, so they are cleared per scan and feed only
            // the report below.
            _forageSeen = _forageUnpickable = _forageOutside = _forageFarm = _forageNotAllowed = _forageInvalidLocation = 0;
            _forageReady = 0;
            // When the cook's table is short, nutritious food is preferred.
            bool tableShort = TableIsShort();

            // Does the citizen have ground of their own inside the work area?
            bool haveDrawnArea = false;
            // Index 0 never counts as drawn ground. Only a later anchor that is not forbidden
            // makes a drawn area, and InDrawnArea skips index 0 the same way.
            for (int i = 1; i < anchors.Count; i++) haveDrawnArea |= !anchors[i].Forbidden;
            foreach (Pickable pickable in pickables)
            {
                if (!IsForageTarget(pickable, anchors)) continue;
                bool inDrawnArea = haveDrawnArea && InDrawnArea(pickable.transform.position, anchors);
                // With a drawn area, sundries outside it are left alone.
                if (haveDrawnArea && !inDrawnArea
                    && MaterialFilters.ForageFlag(pickable.gameObject) == SettlerFlags.Sundries) continue;
                // A target counts as ready once it passes the filters, even if it loses on
                // distance or the stores are full.
                _forageReady++;
                float distance = Vector3.Distance(transform.position, pickable.transform.position);
                // The weights multiply together. A 20m nutritious pick on a short table, inside
                // the drawn area and within 8m of the last pick, scores 20 × 0.35 × 0.35 × 0.6 ≈
                // 1.47m. bestDistance and the logged distance are this weighted figure, not metres
                // walked.
                if (tableShort
                    && pickable.m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData is { } ingredient
                    && SettlerMeals.IsNutritiousFood(ingredient)) distance *= ForageFoodFirst;
                // Inside the drawn area counts as closer.
                if (inDrawnArea) distance *= ForageDrawnFirst;
                // Prefer ground near the last pick.
                if (_lastForagePick.HasValue
                    && Utils.DistanceXZ(_lastForagePick.Value, pickable.transform.position) <= SamePatch) distance *= SamePatchFirst;
                // The room check runs only for a candidate that would win, so losing candidates
                // cost no storage lookup. A tie keeps the one found first.
                if (distance >= bestDistance) continue;
                // Skip what the stores have no room for.
                string shared = pickable.m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                // When no item name can be read, the room check is skipped and the target stays
                // eligible.
                if (shared != null && !StoresHaveRoomFor(shared)) continue;
                best = pickable;
                bestDistance = distance;
            }
            target = best;
            if (best != null)
            {
                Diagnostics.Log($"Innangard[forage]: target {MaterialFilters.PrefabName(best.gameObject)} " +
                    $"at {bestDistance:0.0}m (anchors={anchors.Count})");
            }
            else if (Time.time >= _nextForageReport)
            {
                _nextForageReport = Time.time + 20f;
                Diagnostics.Log($"Innangard[forage]: nothing to pick - {pickables.Length} pickable(s) in the world, " +
                    $"{_forageSeen} passed the first look, {_forageUnpickable} already picked or not pickable, " +
                    $"{_forageInvalidLocation} with invalid world coordinates, " +
                    $"{_forageOutside} outside the work area ({anchors.Count} anchor(s)), " +
                    $"{_forageFarm} in a farm field or cultivated, " +
                    $"{_forageNotAllowed} not in this resident's allowed materials");
                if (Time.time >= _nextAnchorDump)
                {
                    _nextAnchorDump = Time.time + 20f;
                    var lines = new System.Text.StringBuilder();
                    for (int i = 0; i < anchors.Count; i++)
                    {
                        if (lines.Length > 0) lines.Append(", ");
                        lines.Append($"{(anchors[i].Forbidden ? "KEEP OUT " : "")}r{anchors[i].Radius:0}m @{Utils.DistanceXZ(anchors[i].Position, Home):0}m from Frithstone");
                    }
                    Diagnostics.Log("Innangard[forage]: the anchors are - " + lines);
                }
            }
            return true;
        }

        /// <summary>Where the last pick happened - where the hand might look again.</summary>
        private Vector3? _lastForagePick;

        /// <summary>
        /// Remember where the citizen last picked, so targets near it are preferred.
        /// </summary>
        internal void NoteForagePick(Vector3 at) => _lastForagePick = at;

        private static bool InDrawnArea(Vector3 point, List<WorkAnchor> anchors)
        {
            for (int i = 1; i < anchors.Count; i++)
                if (!anchors[i].Forbidden
                    && Utils.DistanceXZ(point, anchors[i].Position) <= anchors[i].Radius) return true;
            return false;
        }

        /// <summary>The citizen's read of the cook's table, refreshed at most every 15 seconds:
        /// Short when the cook still lacks something, Bare when fewer meals are stored than
        /// the household needs.</summary>
        private float _tableAskedAt = -999f;
        private bool _tableShort, _tableBare;

        internal bool TableIsShort()
        {
            AskTheTable();
            return _tableShort;
        }

        internal bool TableIsBare()
        {
            AskTheTable();
            return _tableBare;
        }

        private void AskTheTable()
        {
            // The field starts at -999, so the first call always asks the cook. After that the
            // answer lasts 15 seconds.
            if (Time.time - _tableAskedAt < 15f) return;
            _tableAskedAt = Time.time;
            CookJob.Need need = CookJob.NeedFor(this);
            _tableShort = need.Short > 0;
            _tableBare = need.Stored < CookJob.Household(this);
        }

        /// <summary>
        /// How many targets the last forage scan found ready to pick.
        /// </summary>
        internal int ForageReadyCount => _forageReady;

        /// <summary>
        /// Whether a pickable may be foraged by this citizen, counting each reason it may not.
        /// </summary>
        private bool IsForageTarget(Pickable pickable, List<WorkAnchor> anchors)
        {
            if (pickable == null || !pickable.gameObject.activeInHierarchy || pickable.m_nview == null
                || !pickable.m_nview.IsValid() || pickable.GetPicked() || !pickable.CanBePicked()
                || IsSetAside(pickable.gameObject.GetInstanceID()))
            {
                _forageUnpickable++;
                return false;
            }
            // Seen is counted before the location, area, farm and material checks, so it includes
            // every later rejection.
            _forageSeen++;

            // Skip points that are not plausible navigation targets.
            Vector3 p = pickable.transform.position;
            if (!SettlerAI.IsPlausibleNavigationTarget(p))
            {
                _forageInvalidLocation++;
                if (NavigationDiagnostics.Enabled
                    && NavigationDiagnostics.Permit("forage-invalid:" + pickable.GetInstanceID(), 30f))
                    NavigationDiagnostics.Event("forage-target-rejected",
                        "npc=" + NavigationDiagnostics.Q(PanelName)
                        + " prefab=" + NavigationDiagnostics.Q(MaterialFilters.PrefabName(pickable.gameObject))
                        + " point=" + NavigationDiagnostics.V(p));
                return false;
            }

            if (!WorkArea.Contains(p, anchors))
            {
                _forageOutside++;
                return false;
            }

            // Farm fields and cultivated crops are left to the farmer.
            if (InsideFarmField(p)) { _forageFarm++; return false; }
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
            // Leave what the settlement already has enough of.
            if (pickable.m_itemPrefab?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name
                is { Length: > 0 } item && ForageStockMet(item))
            {
                // A met stock goes into the not-allowed counter, so the report shows both reasons
                // under one number.
                _forageNotAllowed++;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the settlement wants no more of an item, cached for a few seconds per item.
        /// </summary>
        private bool ForageStockMet(string sharedName)
        {
            // Key holds the expiry time and Value the answer, each kept for 5 seconds per item
            // name.
            if (_forageStockMet.TryGetValue(sharedName, out var cached) && Time.time < cached.Key)
                return cached.Value;
            // The known flag is dropped here, so any false from WantsMore counts as stock met.
            // WorthGathering refuses only when the item is known.
            bool out_ = !SettlementProduction.WantsMore(this, sharedName, out _);
            _forageStockMet[sharedName] = new KeyValuePair<float, bool>(Time.time + 5f, out_);
            return out_;
        }

        private bool InsideFarmField(Vector3 point)
        {
            foreach (FarmMarker marker in FarmMarker.Instances)
            {
                // Vector3.Distance includes height, unlike the flat DistanceXZ used for anchors.
                if (marker != null && marker.IsValid && marker.BelongsTo(Home, OwnerId)
                    && Vector3.Distance(marker.Position, point) <= marker.Radius) return true;
            }
            return false;
        }

        /// <summary>Harvest through the game's own path, so the resource respawns.</summary>
        internal bool PickHarvest(Pickable pickable)
        {
            if (pickable == null || pickable.m_nview == null || !pickable.m_nview.IsValid()
                || pickable.GetPicked()) return false;
            // The resident must own the net view before interacting. If ownership cannot be taken,
            // nothing is picked.
            if (!Ownership.Take(pickable.m_nview)) return false;
            if (Player.m_localPlayer == null) return false;
            // The resident is the actor.
            bool ok = pickable.Interact(_body, false, false);
            Diagnostics.Log($"Innangard[forage]: pick {MaterialFilters.PrefabName(pickable.gameObject)} " +
                $"ok={ok}");
            return ok;
        }

        private static float MaxEngage => InnConfig.MaxEngageDistance?.Value ?? 60f;

        /// <summary>
        /// The nearest creature the hunter may pursue. When nothing is within pursuit range,
        /// the nearest one farther away inside the work area is remembered (see
        /// <see cref="TryFarGame"/>) for a deliberate hunt.
        /// </summary>
        internal bool TryFindPrey(out Character target)
        {
            target = null;
            if (!ScanDue(ref _lastPreyScan)) return false;
            var anchors = Anchors();
            Character best = null;
            float bestDistance = float.MaxValue;
            int outside = 0, past = 0, aside = 0;
            // The closest creature refused for lying outside the grounds: named in the report.
            Character nearestRefused = null;
            float refusedDistance = 0f;
            Character farOne = null;
            float farDistance = float.MaxValue;
            foreach (Character creature in SceneObjectCache.Get<Character>(0.5f))
            {
                // A creature that is not prey in kind is dropped before any counting, so it
                // appears in no report figure.
                if (!IsPreyKind(creature)) continue;
                float distance = Vector3.Distance(transform.position, creature.transform.position);
                // Set aside counts apart from those outside the grounds.
                if (IsSetAside(creature.gameObject.GetInstanceID())) { aside++; continue; }
                // IsPrey allows a 15m margin past the work area. A far hunt below needs margin 0,
                // so a far target must lie strictly inside.
                if (!IsPrey(creature, anchors))
                {
                    outside++;
                    if (nearestRefused == null || distance < refusedDistance)
                    {
                        nearestRefused = creature;
                        refusedDistance = distance;
                    }
                    continue;
                }
                // When the setting is missing, MaxEngage falls back to 60m.
                if (distance > MaxEngage)
                {
                    // Past the normal pursuit range: a candidate for a deliberate hunt, not
                    // for an endless chase.
                    past++;
                    if (distance < farDistance && WithinWorkArea(creature.transform.position, anchors, 0f))
                    {
                        farOne = creature;
                        farDistance = distance;
                    }
                    continue;
                }
                if (distance >= bestDistance) continue;
                best = creature;
                bestDistance = distance;
            }
            target = best;
            // Far game is kept only when nothing is in pursuit range, and cleared otherwise. The
            // time is stamped on every scan.
            _farGame = best == null ? farOne : null;
            _farGameSeenAt = Time.time;
            if (best != null)
            {
                Diagnostics.Log($"Innangard[hunt]: prey {MaterialFilters.PrefabName(best.gameObject)} " +
                    $"at {bestDistance:0.0}m (anchors={anchors.Count})");
            }
            else if (Diagnostics.Enabled && (outside > 0 || past > 0 || aside > 0)
                && Time.time >= _nextTookNothingReport)
            {
                // At most every 30 seconds.
                _nextTookNothingReport = Time.time + 30f;
                string refusal = nearestRefused == null
                    ? "none"
                    : $"{MaterialFilters.PrefabName(nearestRefused.gameObject)} at {refusedDistance:0.0}m " +
                      $"({nearestRefused.transform.position.x:0}/{nearestRefused.transform.position.z:0})";
                Diagnostics.Log($"Innangard[hunt]: {PanelName} took nothing - {outside} outside its " +
                    $"grounds, {past} past {MaxEngage:0}m, {aside} set aside as unreachable; " +
                    "grounds=" + DescribeAnchors(anchors) + "; nearest refused: " + refusal);
            }
            return true;
        }

        internal bool TryFarGame(out Character game)
        {
            game = _farGame;
            // The remembered creature lasts 3 seconds and is checked again for death and
            // set-aside, since either may have changed after the scan.
            return game != null && Time.time - _farGameSeenAt < 3f
                && !game.IsDead() && !IsSetAside(game.gameObject.GetInstanceID());
        }

        internal static float EngageDistance => MaxEngage;

        private static string DescribeAnchors(List<WorkAnchor> anchors)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < anchors.Count; i++)
                sb.Append(i == 0 ? "" : ", ")
                    .Append(anchors[i].Forbidden ? "keep-out " : "")
                    .Append($"{anchors[i].Position.x:0}/{anchors[i].Position.z:0} r{anchors[i].Radius:0}");
            return sb.ToString();
        }

        internal bool IsPrey(Character candidate) => IsPrey(candidate, Anchors());

        /// <summary>
        /// A valid quarry anywhere, regardless of this citizen's work area.
        /// </summary>
        internal bool IsPreyKind(Character candidate)
        {
            if (candidate == null || candidate.IsDead() || candidate.IsPlayer()
                || candidate.IsTamed() || candidate.m_boss
                || candidate.GetComponent<SettlerController>() != null) return false;
            if (TamingSanctuary.ProtectedAt(candidate, Home)) return false;
            SettlerFlags flag = MaterialFilters.PreyFlag(candidate.gameObject);
            if (flag == SettlerFlags.None || (Flags & flag) == 0) return false;
            // Event creatures are left alone.
            MonsterAI monster = candidate.GetComponent<MonsterAI>();
            return monster == null || !monster.IsEventCreature();
        }

        private bool IsPrey(Character candidate, List<WorkAnchor> anchors)
        {
            // The resident's own body is excluded here. IsPreyKind has no such check.
            if (candidate == null || candidate == _body || candidate.IsDead()
                || !candidate.gameObject.activeInHierarchy
                || candidate.IsPlayer() || candidate.IsTamed() || candidate.m_boss
                || IsSetAside(candidate.gameObject.GetInstanceID())
                || !WithinWorkArea(candidate.transform.position, anchors, GameStrayMargin)) return false;
            if (TamingSanctuary.ProtectedAt(candidate, Home)) return false;
            SettlerFlags flag = MaterialFilters.PreyFlag(candidate.gameObject);
            if (flag == SettlerFlags.None || (Flags & flag) == 0) return false;
            if (candidate.GetComponent<SettlerController>() != null) return false;
            // Event creatures are left alone.
            MonsterAI monster = candidate.GetComponent<MonsterAI>();
            return monster == null || !monster.IsEventCreature();
        }

        /// <summary>Prey that could not be reached is set aside for a while, not for good.</summary>
        internal void BlacklistPrey(Character prey) => SetAside(prey?.gameObject);

        /// <summary>Same treatment for a forage target that could not be reached.</summary>
        internal void BlacklistForageTarget(Pickable pickable) => SetAside(pickable?.gameObject);

        private void SetAside(GameObject what)
        {
            if (what != null) SetAside(what.GetInstanceID(), SetAsideSeconds, LongestSetAside);
        }

        /// <summary>
        /// Set aside for a caller's own number of seconds, doubling with each repeated
        /// strike up to <paramref name="longest"/>. Returns the time actually set aside.
        /// </summary>
        internal float SetAsideFor(GameObject what, float seconds, float longest = 900f)
            => what != null ? SetAside(what.GetInstanceID(), seconds, longest) : 0f;

        internal void ForgetSetAside(GameObject what)
        {
            if (what == null) return;
            var id = what.GetInstanceID();
            _setAsideStrikes.Remove(id);
            _setAsideUntil.Remove(id);
        }

        /// <summary>
        /// The base time doubles for each strike still inside SetAsideStrikesLapse of the last one,
        /// and an older strike starts the count again. With seconds 30 and longest 900 the lengths
        /// are 30, 60, 120, 240, 480, then 900 instead of 960. The exponent stops at 10, and the
        /// cap is never below the base, so seconds 60 with longest 30 still gives 60.
        /// </summary>
        private float SetAside(int instanceId, float seconds, float longest = 900f)
        {
            var strikes = 0;
            if (_setAsideStrikes.TryGetValue(instanceId, out SetAsideStrikes recorded)
                && Time.time - recorded.Last < SetAsideStrikesLapse)
                strikes = recorded.Count;
            _setAsideStrikes[instanceId] = new SetAsideStrikes { Count = strikes + 1, Last = Time.time };
            float effective = Mathf.Min(seconds * Mathf.Pow(2f, Mathf.Min(strikes, 10)),
                Mathf.Max(seconds, longest));
            _setAsideUntil[instanceId] = Time.time + effective;
            // strikes counts earlier strikes, so this logs from the fourth give-up in a row
            // onwards.
            if (strikes >= 3 && Diagnostics.Enabled)
                Diagnostics.Log($"Innangard[work]: {PanelName} has given up on the same thing {strikes + 1} times running; " +
                    $"leaving it {effective:0}s");
            return effective;
        }

        /// <summary>Timber or seeds the woodcutter may claim.</summary>
        private bool IsWoodcutterDrop(ItemDrop drop)
        {
            string shared = drop.m_itemData.m_shared.m_name;
            // Because of the grouping, a seed is taken whatever the material flags say. Timber
            // needs its flag allowed.
            return ((WoodNames.Contains(shared) || TreeYields.IsKnownWood(shared) || TreeYields.IsTreeDrop(shared))
                       && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(shared)))
                || TreeCatalog.IsSeed(drop.m_itemData);
        }

        internal void CollectNearbyWood() => CollectNearbyWhere(drop => IsWoodcutterDrop(drop));

        internal void CollectNearbyOre() => CollectNearbyWhere(drop =>
            (OreNames.Contains(drop.m_itemData.m_shared.m_name) || MineTarget.IsRockDrop(drop.m_itemData.m_shared.m_name))
            && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)));

        /// <summary>Collection restricted to the given item names.</summary>
        private void CollectNearby(HashSet<string> names) => CollectNearbyWhere(drop =>
            names.Contains(drop.m_itemData.m_shared.m_name)
            && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)));

        /// <summary>
        /// Pick up loose items lying on the ground within four metres, one unit at a time,
        /// while the pack has room and the stores can take them.
        /// </summary>
        internal void CollectNearbyWhere(Func<ItemDrop, bool> accept)
        {
            // Collection stops unless the pack has a free slot, even if a partly filled stack
            // could take the item.
            if (_inv == null || accept == null || !HasSpaceForWood()) return;
            int mask = LayerMask.GetMask("item");
            foreach (Collider hit in Physics.OverlapSphere(transform.position, UnderfootRadius, mask))
            {
                Rigidbody rb = hit.attachedRigidbody;
                // The collider may sit on a child object, so the ItemDrop is looked up on the
                // attached rigidbody when there is one.
                var drop = rb != null ? rb.GetComponent<ItemDrop>() : hit.GetComponent<ItemDrop>();
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid()
                    || drop.m_itemData == null) continue;
                if (IsSetAside(drop.gameObject.GetInstanceID())) continue;
                // Room is checked for a single unit because each drop gives up only one unit per
                // call. A stack of five takes five calls.
                if (!accept(drop) || !_inv.CanAddItem(drop.m_itemData, 1)
                    || !StoresHaveRoomFor(drop.m_itemData.m_shared.m_name)) continue;
                // The clone holds one unit, so the pack never shares the drop's own item data.
                ItemDrop.ItemData unit = drop.m_itemData.Clone();
                unit.m_stack = 1;
                // The unit is added only when RemoveOne succeeds, so nothing is doubled when the
                // removal fails.
                if (drop.RemoveOne()) _inv.AddItem(unit);
            }
        }

        /// <summary>
        /// The woodcutter's errand rule, per the design: make the store trip when there is
        /// wood to deposit and the run is worth it - it is night (nothing can be felled until
        /// day), or the pack is full, or there is a real load to carry. There is no flat
        /// allowance to fill first.
        /// </summary>
        internal bool ShouldHaulNow()
        {
            int deposit = DepositableCount();
            if (deposit <= 0) return false;
            // A full pack or night is enough to haul any load above zero.
            if (!HasSpaceForWood()) return true;                        // full: no room for timber
            if (EnvMan.IsNight()) return true;                          // dark: work is at a stop
            int threshold = InnConfig.DepositThreshold?.Value ?? 0;     // a real load
            // A threshold of 0 or a missing setting turns off the load rule. With 20, a deposit of
            // 20 triggers the trip.
            return threshold > 0 && deposit >= threshold;
        }

        /// <summary>True while the pack has a free slot.</summary>
        internal bool HasSpaceForWood()
        {
            // Occupied slots are compared with the grid size. A slot holding a partial stack still
            // counts as taken.
            return _inv != null && _inv.NrOfItems() < _inv.GetWidth() * _inv.GetHeight();
        }

        /// <summary>Worth walking for: not refused by the settlement's production wants, and
        /// the stores have room for it. Without a name, whether the stores have an empty slot.</summary>
        internal bool WorthGathering(string sharedName = null)
        {
            if (sharedName != null
                && !SettlementProduction.WantsMore(this, sharedName, out bool known) && known) return false;
            return StoresHaveRoomFor(sharedName);
        }

        /// <summary>
        /// Say a line to a player close by, at most once a minute, facing them.
        /// </summary>
        internal void TellNearbyPlayer(string lineKey, int variants)
        {
            if (!Valid || !_nview.IsOwner() || Time.time < _nextTellAt) return;
            Player nearby = Player.GetClosestPlayer(transform.position, TellRange);
            if (nearby == null) return;
            // The minute's cooldown starts only when a player was found, so an empty check does
            // not delay the next line.
            _nextTellAt = Time.time + TellEvery;
            FaceTowards(nearby.transform.position);
            // The integer Random.Range excludes its upper bound, so the suffix runs from 1 to
            // variants.
            Company.PublishSocialLine(lineKey + UnityEngine.Random.Range(1, variants + 1));
        }

        /// <summary>
        /// Rest with a status saying whether the stores are full or there is stock enough.
        /// </summary>
        internal void IdleForStores(string sharedName, Action<string> rest)
        {
            bool storesFull = !StoresHaveRoomFor(sharedName);
            rest(storesFull ? "$inn_status_cook_storage_full" : "$inn_status_stock_enough");
            TellNearbyPlayer(storesFull ? "$inn_line_stores_full_" : "$inn_line_stock_enough_", 3);
        }

        // -------------------------------------------------------------- the room check

        /// <summary>
        /// Whether any storage this citizen works with can take the item: an empty slot, or
        /// a stack of it that is not yet full. Cached for ten seconds.
        /// </summary>
        internal bool StoresHaveRoomFor(string sharedName)
        {
            // The whole cache is cleared every 10 seconds, not one entry at a time.
            if (Time.time >= _roomCheckedAt)
            {
                _roomFor.Clear();
                _roomCheckedAt = Time.time + RoomCheckEvery;
            }
            // A null name is cached under the empty key. For it only empty slots count, and chest
            // sort rules are not consulted.
            string key = sharedName ?? string.Empty;
            if (_roomFor.TryGetValue(key, out bool cached)) return cached;

            using var measure = Perf.Measure("resident/storesroom");
            var taking = TakingWork(AllRoleStorage());
            // With no storage taking work, the answer is always true.
            bool room = taking.Count == 0;   // storeless: the wood piles take, in RoundTrip
            foreach (Container stand in taking)
            {
                Inventory inv = stand?.GetInventory();
                if (inv == null) continue;
                // A chest whose sort rules refuse the item is skipped, even if it has empty slots.
                if (sharedName != null && ChestSortRules.Refuses(stand, sharedName)) continue;
                if (inv.GetEmptySlots() > 0) { room = true; break; }
                if (sharedName != null && inv.GetAllItems().Any(item => item != null
                    && item.m_shared != null && item.m_shared.m_name == sharedName
                    && item.m_stack < item.m_shared.m_maxStackSize))
                { room = true; break; }
            }
            _roomFor[key] = room;
            return room;
        }

        /// <summary>
        /// Take one free-lying item into the pack: take ownership, add it, and destroy the
        /// world object.
        /// </summary>
        internal bool TryPickup(ItemDrop drop, bool farmCargo = false)
        {
            if (!LiesLoose(drop) || _inv == null || ZNetScene.instance == null) return false;
            ItemDrop.ItemData item = drop.m_itemData;
            // Room for the whole stack is checked before ownership is taken, so a full pack leaves
            // the drop alone.
            if (!_inv.CanAddItem(item, item.m_stack)) return false;
            if (!Ownership.Take(drop.m_nview)) return false;
            // The item is gone from the world with the Destroy below: everything measured
            // from it is captured first.
            ItemDrop.ItemData kept = item.Clone();
            int count = item.m_stack;
            string prefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : Utils.GetPrefabName(drop.gameObject);
            // Marks from earlier trips are removed from the copy, so only the farm mark below can
            // carry into the pack.
            StripCargoMarks(kept);
            if (farmCargo) kept.m_customData[FarmCargoMark] = "1";
            // [skill:profession] A skilled hand gathers some extra units, added only when
            // the pack can hold them.
            int bonus = YieldBonusFor(drop, count);
            // The extra is cloned before the add, so it carries the same marks and custom data as
            // kept.
            ItemDrop.ItemData extra = bonus > 0 ? kept.Clone() : null;
            bool added = farmCargo ? AddKeepingMark(kept) : _inv.AddItem(kept);
            // If the add fails, the drop stays in the world. It is destroyed only after the item
            // is safely in the pack.
            if (!added) return false;
            ZNetScene.instance.Destroy(drop.gameObject);
            if (extra != null)
            {
                // The bonus is capped at one stack. Max(1, …) keeps a max stack of 0 from allowing
                // nothing. A bonus of 70 with a stack of 50 adds 50.
                int bonusUnits = Mathf.Min(bonus, Mathf.Max(1, extra.m_shared.m_maxStackSize));
                extra.m_stack = bonusUnits;
                // Bonus units that do not fit are dropped without counting, so count credits only
                // what was really added.
                if (_inv.CanAddItem(extra, bonusUnits))
                    if (farmCargo ? AddKeepingMark(extra) : _inv.AddItem(extra))
                        count += bonusUnits;
            }
            // Cooks and fishermen are not credited; a farmer only for farm cargo.
            switch (Role)
            {
                case SettlerRole.Cook:
                    break;
                case SettlerRole.Fisherman:
                    break;
                default:
                    // Every other role is always credited. A farmer is credited only when the item
                    // is farm cargo.
                    if (farmCargo || Role != SettlerRole.Farmer) NoteYield(prefab, count);
                    break;
            }
            return true;
        }

        /// <summary>
        /// [skill:profession] The extra units for a citizen at its trade, only for a drop
        /// spawned in the last 90 seconds close to where the citizen last worked (16m, or
        /// 60m for a hunter).
        /// </summary>
        private int YieldBonusFor(ItemDrop drop, int count)
        {
            // A bonus setting of zero, or a missing one, turns off extra yield entirely.
            if ((InnConfig.SkillYieldBonus?.Value ?? 0f) <= 0f) return 0;
            if (!AtItsTrade) return 0;
            SettlerRole trade = Role;
            float near;
            switch (trade)
            {
                case SettlerRole.Lumberjack: case SettlerRole.Miner:
                case SettlerRole.Farmer: case SettlerRole.Forager: near = 16f; break;
                case SettlerRole.Hunter: near = 60f; break;
                default: return 0;
            }
            // All three limits must hold: worked within 90 seconds, the drop spawned within 90
            // seconds, and it lies within the role's range of the last work spot.
            if (Time.time - _lastWorkAt > OwnWorkSeconds || drop.GetTimeSinceSpawned() > 90 || Utils.DistanceXZ(drop.transform.position, _lastWorkWhere) > near) return 0;
            return YieldExtra(trade, count);
        }

        /// <summary>
        /// The extra units a skilled hand gathers across a count. Fractions carry over in
        /// the citizen's stored owed amount.
        /// </summary>
        internal int YieldExtra(SettlerRole trade, int count)
        {
            if (!Valid) return 0;
            ZDO zdo = _nview.GetZDO();
            // The fraction owed lives on the ZDO, so leftover parts carry from one pickup to the
            // next.
            float owed = zdo.GetFloat("inn_yield_owed", 0f);
            float before = owed;
            int extra = SettlerSkills.YieldExtra(SkillLevel(trade), count, ref owed);
            // Written only when the owed amount changed.
            if (!Mathf.Approximately(owed, before)) zdo.Set("inn_yield_owed", owed);
            return extra;
        }

        /// <summary>
        /// At its trade: not on a road crew or caravan, not respawning, and doing the work of
        /// its own role.
        /// </summary>
        private bool AtItsTrade => Valid && RoadCrewOf == 0 && CaravanOf == ZDOID.None
            && !IsRespawning && EffectiveRole == Role;

        /// <summary>
        /// Credit what the citizen brought in to its trade, while it is at its trade.
        /// </summary>
        internal void NoteYield(string prefab, int amount)
        {
            if (AtItsTrade) AwayYield.Brought(_nview.GetZDO(), Role, prefab, amount);
        }

        /// <summary>
        /// Add marked cargo, merging only into stacks that carry the same mark, then into an
        /// empty slot, and otherwise through the inventory's own add.
        /// </summary>
        private bool AddKeepingMark(ItemDrop.ItemData carried)
        {
            int cap = carried.m_shared.m_maxStackSize;
            foreach (ItemDrop.ItemData unit in _inv.GetAllItems())
            {
                if (carried.m_stack <= 0) break;
                // Merging skips the item itself, other names or qualities, full stacks and stacks
                // without the farm mark.
                if (unit == carried || unit.m_shared.m_name != carried.m_shared.m_name
                    || unit.m_quality != carried.m_quality || unit.m_stack >= cap
                    || unit.m_customData == null || !unit.m_customData.ContainsKey(FarmCargoMark)) continue;
                // With cap 50, a stack of 45 and 10 carried, 5 are merged and 5 remain.
                int take = Mathf.Min(cap - unit.m_stack, carried.m_stack);
                unit.m_stack += take;
                carried.m_stack -= take;
            }
            // A full merge changes stacks in place, so the inventory is told directly before
            // returning.
            if (carried.m_stack <= 0) { _inv.Changed(false, false); return true; }
            Vector2i empty = _inv.FindEmptySlot(false);
            // An explicit empty slot keeps the marked units apart from unmarked stacks. The plain
            // add is used only when no slot is free.
            if (empty.x >= 0 && _inv.AddItem(carried, empty)) return true;
            bool added = _inv.AddItem(carried);
            _inv.Changed(false, false);
            return added;
        }

        // ----------------------------------------------- the settlement's own loads

        /// <summary>True for anything this resident is carrying because they are moving a
        /// load to its store rather than owning it.</summary>
        internal static bool IsLoad(ItemDrop.ItemData item)
            => item?.m_customData != null
                && (item.m_customData.ContainsKey(FarmCargoMark)
                    || item.m_customData.ContainsKey(SortCargoMark));

        /// <summary>Mark an item this controller is handing to a store, so it is treated
        /// as the errand's cargo.</summary>
        internal static void MarkAsCargoToStore(ItemDrop.ItemData item)
        {
            // An item with no custom data is left unmarked.
            if (item?.m_customData != null) item.m_customData[FarmCargoMark] = "1";
        }

        /// <summary>Remove every cargo and origin mark from an item.</summary>
        internal static void StripCargoMarks(ItemDrop.ItemData item)
        {
            if (item?.m_customData == null) return;
            item.m_customData.Remove(FarmCargoMark);
            item.m_customData.Remove(SortCargoMark);
            // Origin marks are removed as well, so a stripped item no longer reads as given by a
            // player.
            item.m_customData.Remove("inn_landed");
            item.m_customData.Remove("inn_given");
        }

        /// <summary>
        /// True for an item marked as handed over by a player.
        /// </summary>
        internal static bool GivenByPlayer(ItemDrop.ItemData item)
            => item?.m_customData != null && item.m_customData.ContainsKey("inn_given");

        /// <summary>Whether this citizen is carrying anything a player handed them that
        /// <paramref name="kind"/> accepts, and that is not a load.</summary>
        private bool CarriesGiven(Func<ItemDrop.ItemData, bool> kind)
            => _inv != null && _inv.GetAllItems().Any(item
                => GivenByPlayer(item) && !IsLoad(item) && kind(item));

        /// <summary>How many units the citizen is carrying with the farm cargo mark.</summary>
        internal int FarmCargoCount() => CarriedWithMark(FarmCargoMark).Sum(item => item.m_stack);
    }
}
