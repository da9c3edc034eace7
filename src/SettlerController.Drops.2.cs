/*
 * Finds and claims work for a settler: rocks to mine, timber to chop, plants to forage and loose
 * items to carry, plus the tool animation, durability cost and direct damage for manual pick and
 * chop hits. Each search is throttled to once a second by its own timestamp (_lastMineScan,
 * _lastTreeScan, _lastForageScan, _lastDropScan). The Force*Scan methods move a timestamp to
 * AskAgainNow instead. Every search skips objects in the shared _setAsideUntil table, which the
 * Blacklist* methods fill for 15 or 20 seconds and PruneBlacklist empties of lapsed entries.
 * Searches leave diagnostic results in fields such as LastMineTierBlocked and LastChopBlock, and
 * in log lines.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>How quick at their work this settler is: the trait's work speed
        /// (<see cref="SettlerTraits.WorkSpeed"/>) times the role's skill multiplier.</summary>
        internal float SwingSpeedMultiplier =>
            SettlerTraits.WorkSpeed(Trait) * RoleSkillMultiplier;

        /// <summary>Equips the tool, turns the settler towards <paramref name="point"/> and
        /// plays the given animation, or the tool's own attack animation when none is given.</summary>
        internal void AnimateToolUse(ItemDrop.ItemData tool, Vector3 point, string animation = null)
        {
            // Skill is gained before the null checks, so a call with no tool or no body still
            // counts as work.
            GainWorkSkill(1f);

            if (tool == null || _body == null)
                return;

            EquipTool(tool);
            // The look direction is measured from the eye point. The 0.001 guard skips normalising
            // a near-zero vector when the target sits at the eyes.
            Vector3 toPoint = point - _body.GetEyePoint();
            if (toPoint.sqrMagnitude > 0.001f)
                _body.SetLookDir(toPoint.normalized, 0f);

            // The vertical part is dropped so the body only turns about the vertical axis. A point
            // straight above or below gives a zero vector and leaves the rotation unchanged.
            Vector3 flat = new Vector3(point.x - base.transform.position.x, 0f, point.z - base.transform.position.z);
            if (flat.sqrMagnitude > 0.001f)
                base.transform.rotation = Quaternion.LookRotation(flat);

            // An explicit animation wins; otherwise the tool's attack animation is used. A tool
            // with no m_attack yields null here, and no trigger is set.
            string anim = string.IsNullOrEmpty(animation) ? tool.m_shared.m_attack?.m_attackAnimation : animation;
            if (!string.IsNullOrEmpty(anim))
                _body.m_zanim.SetTrigger(anim);
        }

        /// <summary>
        /// Each use drains at least 0.1 and never goes below zero. For example, 5 durability with a
        /// drain of 0 becomes 4.9, and 0.05 with a drain of 1 becomes 0. Tools without
        /// m_useDurability, or a settler without an inventory, are left untouched.
        /// </summary>
        internal void SpendDurability(ItemDrop.ItemData tool)
        {
            if (tool != null && tool.m_shared.m_useDurability && _inv != null)
            {
                tool.m_durability = Mathf.Max(0f, tool.m_durability - Mathf.Max(0.1f, tool.m_shared.m_useDurabilityDrain));
                _inv.Changed(fromEquipmentSlot: false, fromHotbarSlot: false);
                // A broken tool is taken out of the settler's hands.
                if (tool.m_durability <= 0f)
                    _body.UnequipItem(tool, triggerEquipEffects: false);
            }
        }

        /// <summary>
        /// The result means "a scan ran", not "a target was found". Within a second of the last
        /// scan it returns false with a null target. Otherwise it returns true, and the target may
        /// still be null.
        /// </summary>
        internal bool TryFindMineTarget(ItemDrop.ItemData pick, out MineTarget target)
        {
            target = null;
            if (Time.time - _lastMineScan < 1f)
                return false;
            _lastMineScan = Time.time;

            // Every boulder in the work area that the resident is allowed to touch and
            // the pick can crack.
            List<WorkAnchor> anchors = Anchors();
            // Without a pick the tier is 0, so only rocks whose minimum tier is 0 pass.
            int pickTier = pick != null ? pick.m_shared.m_toolTier : 0;
            float bestDistance = float.MaxValue;
            // rocksInArea counts valid, allowed, in-area rocks before the tier test, and tierOk
            // counts those that also pass it. Together they feed LastMineTierBlocked.
            int rocksInArea = 0;
            int tierOk = 0;

            foreach (MineRock5 boulder in SceneObjectCache.Get<MineRock5>(MinimumVisualScale))
            {
                if (boulder == null || !boulder.gameObject.activeInHierarchy)
                    continue;
                // Set-aside rocks, rocks whose material flag the settler's Flags forbid, and rocks
                // outside the anchors' work area are skipped before a MineTarget is built.
                if (IsSetAside(boulder.gameObject.GetInstanceID())
                    || !MaterialFilters.Allowed(Flags, MaterialFilters.RockFlag(boulder.gameObject))
                    || !WorkArea.Contains(boulder.transform.position, anchors))
                    continue;

                MineTarget candidate = new MineTarget(boulder);
                if (!candidate.IsValid())
                    continue;
                rocksInArea++;
                // A rock needing a better pick still counts as in the area, which is how a tier
                // block is told apart from an empty area.
                if (boulder.m_minToolTier > pickTier)
                    continue;
                tierOk++;
                float distance = Vector3.Distance(base.transform.position, boulder.transform.position);
                // The strict comparison keeps the first of two equally distant rocks.
                if (distance < bestDistance)
                {
                    target = candidate;
                    bestDistance = distance;
                }
            }

            // Other mineable rocks are only searched when no boulder qualifies.
            if (target == null)
            {
                // Here bestDistance is still float.MaxValue, because target is null, so any
                // qualifying rock becomes the candidate. Rocks must also pass
                // MineTarget.IsMineableRock.
                foreach (Destructible rock in SceneObjectCache.Get<Destructible>(MinimumVisualScale))
                {
                    if (rock == null || !rock.gameObject.activeInHierarchy || !MineTarget.IsMineableRock(rock))
                        continue;
                    if (IsSetAside(rock.gameObject.GetInstanceID())
                        || !MaterialFilters.Allowed(Flags, MaterialFilters.RockFlag(rock.gameObject))
                        || !WorkArea.Contains(rock.transform.position, anchors))
                        continue;

                    MineTarget candidate = new MineTarget(rock);
                    if (!candidate.IsValid())
                        continue;
                    rocksInArea++;
                    if (rock.m_minToolTier > pickTier)
                        continue;
                    tierOk++;
                    float distance = Vector3.Distance(base.transform.position, rock.transform.position);
                    if (distance < bestDistance)
                    {
                        target = candidate;
                        bestDistance = distance;
                    }
                }
            }

            // Why nothing was found. "Tier blocked" is a different condition from "nothing
            // here" and the fix differs - better pick, same request.
            LastMineTierBlocked = target == null && tierOk == 0 && rocksInArea > 0;
            // Every rock that passes the tier test replaces an infinite distance, so tierOk above
            // zero always yields a target. The flag therefore reduces to "no target, but rocks in
            // the area". For example, three rocks of tier 2 against a tier-1 pick give inArea=3,
            // tierOK=0 and TIER-BLOCKED.
            if (target == null)
                Diagnostics.Log(
                    $"Innangard[mine]: no target — inArea={rocksInArea} tierOK(pickTier={pickTier})={tierOk}"
                    + (LastMineTierBlocked ? " [TIER-BLOCKED]" : ""));
            else
                Diagnostics.Log($"Innangard[mine]: target {(target.IsVein ? "VEIN" : "boulder")} {MaterialFilters.PrefabName(target.GameObject)} at {bestDistance:0.0}m");
            // True even when nothing was found, so callers must check target for null.
            return true;
        }

        /// <summary>
        /// Sets the timestamp that the one-second check in TryFindMineTarget compares against.
        /// </summary>
        internal void ForceMineScan() { _lastMineScan = AskAgainNow; }

        /// <summary>
        /// Builds the hit directly rather than through an attack. The damage is the configured
        /// PickDamage, raised to at least 1, times the role skill multiplier. A PickDamage of 0.5
        /// with a multiplier of 1.2 gives max(1, 0.5) × 1.2 = 1.2. With no pick, the tool tier is
        /// 0.
        /// </summary>
        internal void ApplyManualPick(MineTarget target, ItemDrop.ItemData pick, Vector3 point)
        {
            if (target == null || !target.IsValid())
                return;
            // The hit direction runs from the settler's position to the struck point.
            HitData hit = new HitData { m_point = point, m_dir = (point - base.transform.position).normalized, m_toolTier = pick != null ? (short)pick.m_shared.m_toolTier : (short)0 };
            hit.m_damage.m_pickaxe = Mathf.Max(1f, InnConfig.PickDamage.Value) * RoleSkillMultiplier;
            hit.SetAttacker(_body);
            target.Damage(hit);
        }

        /// <summary>
        /// Mirrors ApplyManualPick, using ChopDamage and the axe's tier as chop damage.
        /// </summary>
        internal void ApplyManualChop(ChopTarget target, ItemDrop.ItemData axe, Vector3 point)
        {
            if (target == null || !target.IsValid())
                return;
            HitData hit = new HitData { m_point = point, m_dir = (point - base.transform.position).normalized, m_toolTier = axe != null ? (short)axe.m_shared.m_toolTier : (short)0 };
            hit.m_damage.m_chop = Mathf.Max(1f, InnConfig.ChopDamage.Value) * RoleSkillMultiplier;
            hit.SetAttacker(_body);
            target.Damage(hit);
        }

        /// <summary>
        /// Only valid targets are set aside, here for 20 seconds, under the target's InstanceId.
        /// </summary>
        internal void BlacklistTarget(ChopTarget target)
        {
            if (target != null && target.IsValid())
                SetAside(target.InstanceId, 20f);
        }

        internal void BlacklistMineTarget(MineTarget target)
        {
            if (target != null && target.IsValid())
                SetAside(target.InstanceId, 20f);
        }

        /// <summary>
        /// Drops are set aside for 15 seconds, keyed by their GameObject instance id.
        /// </summary>
        internal void BlacklistDrop(ItemDrop drop)
        {
            if (drop != null)
                SetAside(drop.gameObject.GetInstanceID(), 15f);
        }

        internal void ForceDropScan() { _lastDropScan = AskAgainNow; }

        internal void ForceChopScan() { _lastTreeScan = AskAgainNow; }

        /// <summary>
        /// A drop qualifies three ways: as built-in wood allowed by the material filter, as a seed
        /// whatever the filter says, or through the caller's optional extra test. Reach is 30 m, so
        /// drops that near, or within 30 m of a claimed area, can be taken as harvest.
        /// </summary>
        internal ItemDrop FindNearestWoodDrop(Func<ItemDrop, bool> additionalYield = null)
        {
            HashSet<string> builtinWood = WoodNames;
            // Seeds pass even though no resource setting names them.
            return FindNearestDropWhere(drop =>
                (builtinWood.Contains(drop.m_itemData.m_shared.m_name)
                    && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)))
                || TreeCatalog.IsSeed(drop.m_itemData) || (additionalYield != null && additionalYield(drop)), reach: 30f);
        }

        /// <summary>
        /// Uses the default options: no extra reach, and only drops inside the work area or within
        /// 12 m.
        /// </summary>
        internal ItemDrop FindNearestOreDrop()
        {
            return FindNearestDrop(OreNames);
        }

        // The answer is cached for two seconds rather than rescanned on every call.
        internal bool LitterWaiting()
        {
            // Reads the remembered answer while under two seconds old, using _litterCheckedAt.
            if (Time.time - _litterCheckedAt < 2f)
                return _litterWaiting;
            _litterCheckedAt = Time.time;

            // Cleared before the scan so it reads false when no drop qualifies. The loop stops at
            // the first drop that does.
            _litterWaiting = false;
            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                if (!LiesLoose(drop) || !IsGroundLitter(drop.m_itemData))
                    continue;
                Vector3 at = drop.transform.position;
                // Unlike FindNearestCaretakerDrop, there is no reach, inventory-room or claim test
                // here, so this can report litter that this settler would not pick up.
                if (IsSetAside(drop.gameObject.GetInstanceID()) || WorkArea.Submerged(at) || !InSettlementCollectionArea(at))
                    continue;
                _litterWaiting = true;
                break;
            }
            return _litterWaiting;
        }

        /// <summary>
        /// Shares _lastDropScan with FindNearestDropWhere, so a call to either one makes the other
        /// return null for a second. Without an inventory it returns null at once.
        /// </summary>
        internal ItemDrop FindNearestCaretakerDrop(SettlerWork.TargetKind kind = SettlerWork.TargetKind.WorkTarget)
        {
            if (Time.time - _lastDropScan < 1f || _inv == null)
                return null;
            _lastDropScan = Time.time;

            ItemDrop found = null;
            float best = float.MaxValue;
            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                if (!LiesLoose(drop) || !IsGroundLitter(drop.m_itemData))
                    continue;
                Vector3 at = drop.transform.position;
                if (IsSetAside(drop.gameObject.GetInstanceID())
                    || WorkArea.Submerged(at)
                    || !WithinReach(at) || !InSettlementCollectionArea(at)
                    || !SettlerWork.WouldAccept(this, at, kind) || !_inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack))
                    continue;
                float distance = Vector3.Distance(base.transform.position, at);
                // A drop another settler has already claimed is left to them.
                if (distance < best && !GroundClaims.TakenFrom(drop, this, distance))
                {
                    found = drop;
                    best = distance;
                }
            }
            // The chosen drop is claimed with its distance, so other settlers' TakenFrom checks
            // can compare against it.
            if (found != null)
                GroundClaims.Hold(found, this, best);
            return found;
        }

        internal ItemDrop FindNearestGameDrop()
        {
            // Animal products are searched with MaxEngage reach and anyFloor set, so
            // MayTakeFromTheGround is skipped for them.
            ItemDrop animalProduct = FindNearestDropWhere(drop => IsAnimalProduct(drop.m_itemData), anywhere: false,
                reach: MaxEngage, anyFloor: true);
            if (animalProduct != null)
                return animalProduct;
            // Nothing of the game's: let the deposit search run in the same heartbeat.
            _lastDropScan = 0f;
            // Uses default reach 0, so a depositable drop must lie in the work area or within 12 m
            // and be accepted as a Drop target.
            return FindNearestDropWhere(drop => IsDepositable(drop.m_itemData), anywhere: false);
        }

        /// <summary>Trophies, and items whose name holds one of the animal-product words.</summary>
        internal static bool IsAnimalProduct(ItemDrop.ItemData item)
        {
            // A missing item or shared data is never an animal product.
            if (item?.m_shared == null) return false;
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return true;
            string name = item.m_shared.m_name;
            // The match is a case-insensitive substring test, so a word anywhere in the item's
            // name counts.
            foreach (string word in AnimalProductWords)
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        internal ItemDrop FindNearestLitterDrop()
        {
            // Same search as for caretakers, but accepted under TargetKind.Drop instead of
            // WorkTarget.
            return FindNearestCaretakerDrop(SettlerWork.TargetKind.Drop);
        }

        /// <summary>Lying on the ground rather than anyone's; placed pieces and feasts
        /// do not count.</summary>
        internal static bool LiesLoose(ItemDrop drop)
        {
            // Requires a valid network view and item data, rules out placed pieces, and rules out
            // anything carrying a Feast component.
            return drop != null && drop.m_nview != null && drop.m_nview.IsValid() && drop.m_itemData != null
                && !drop.IsPiece() && drop.GetComponent<Feast>() == null;
        }

        internal static bool IsCookedProduce(ItemDrop.ItemData item)
        {
            // Every consumable counts. The item and its shared data must be non-null, since
            // neither is checked.
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
        }

        ItemDrop FindNearestDrop(HashSet<string> names)
        {
            // The drop must be named in the given set and allowed by this settler's material
            // filter.
            return FindNearestDropWhere(drop => names.Contains(drop.m_itemData.m_shared.m_name)
                && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(drop.m_itemData.m_shared.m_name)));
        }

        internal bool Swimming => _body != null && _body.IsSwimming();

        internal bool MaySwim
        {
            get => _ai != null && _ai.MaySwim;
            // Without an AI component, the value reads false and assignments are dropped.
            set { if (_ai != null) _ai.MaySwim = value; }
        }

        internal bool Wading => _body != null && _body.InLiquidKneeDepth();

        /// <summary>Moving no faster than <paramref name="metresPerSecond"/>.</summary>
        internal bool StandingStill(float metresPerSecond)
        {
            // Reads _body once, so the null check and the velocity read use the same reference.
            Character body = _body;
            return body != null && body.m_currentVel.magnitude <= metresPerSecond;
        }

        /// <summary>
        /// Caretakers take anything. Outside the settlement area, anything may be taken. Inside it,
        /// a drop is taken only if a Frithstone is found for the home position and owner and a
        /// palisade lies between it and the drop; without a Frithstone the answer is false.
        /// </summary>
        internal bool MayTakeFromTheGround(Vector3 where)
        {
            // Caretakers may take loose items anywhere.
            if (Role == SettlerRole.Caretaker)
                return true;
            if (!InSettlementArea(where))
                return true;
            // Inside the settlement only what lies beyond a palisade from the
            // settlement's Frithstone may be taken.
            Frithstone artifact = Frithstone.FindFor(HomePosition, SettlementOwnerId);
            return artifact != null && SettlerAI.PalisadeBetween(artifact.transform.position, where);
        }

        /// <summary>
        /// All ground searches except the caretaker one pass through here. They share _lastDropScan
        /// and the HasSpaceForWood check, which stops every caller, not only wood searches.
        /// </summary>
        internal ItemDrop FindNearestDropWhere(Func<ItemDrop, bool> accept, bool anywhere = false, float reach = 0f,
            bool anyFloor = false)
        {
            if (Time.time - _lastDropScan < 1f || _inv == null || accept == null || !HasSpaceForWood())
                return null;

            _lastDropScan = Time.time;
            List<WorkAnchor> anchors = Anchors();
            ItemDrop found = null;
            float best = float.MaxValue;
            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                // When anywhere or anyFloor is set, Collectable skips the MayTakeFromTheGround
                // test.
                if (!LiesLoose(drop) || !Collectable(drop, anywhere || anyFloor) || !accept(drop))
                    continue;

                // Measured from the settler.
                Vector3 point = drop.transform.position;
                float crow = Vector3.Distance(base.transform.position, point);
                // Drops no nearer than the best so far are skipped before the costlier reach and
                // acceptance tests. Ties keep the earlier drop.
                if (crow >= best)
                    continue;

                // A drop is reachable when reach is set, it lies within that straight-line
                // distance or within the work area widened by it, and SettlerWork accepts it as a
                // Harvest target. With reach 30, a drop 25 m away is reachable if accepted.
                bool reachable = reach > 0f && (crow <= reach || WithinWorkArea(point, anchors, reach))
                    && SettlerWork.WouldAccept(this, point, SettlerWork.TargetKind.Harvest);
                // Otherwise, unless anywhere is set, it must lie in the work area or within 12 m,
                // and must be accepted as a Drop target.
                if (!reachable)
                {
                    if (!anywhere && !WorkArea.Contains(point, anchors) && crow > 12f)
                        continue;
                    if (!anywhere && !SettlerWork.WouldAccept(this, point, SettlerWork.TargetKind.Drop))
                        continue;
                }

                found = drop;
                best = crow;
            }

            if (found != null)
                Diagnostics.Log($"Innangard[work]: resource drop at {best:0.0}m");
            return found;
        }

        /// <summary>A diagnostic line listing each test a loose drop is checked against.</summary>
        internal string DescribeLooseDrop(ItemDrop drop)
        {
            // Missing drops or item data give "?" instead of the field list.
            if (drop == null || drop.m_itemData == null)
                return "?";
            Vector3 at = drop.transform.position;
            // Runs the same tests the searches use, including WithinReach, which may log for
            // caretakers. Room is reported both for one item and for the whole stack.
            return $"loose={LiesLoose(drop)} collectable={Collectable(drop)} mayTake={MayTakeFromTheGround(at)} "
                + $"inCollectionArea={InSettlementCollectionArea(at)} setAside={IsSetAside(drop.gameObject.GetInstanceID())} "
                + $"submerged={WorkArea.Submerged(at)} reach={WithinReach(at)} room={_inv != null && _inv.CanAddItem(drop.m_itemData, 1)} "
                + $"workArea={IsInWorkArea(at)} accept={SettlerWork.WouldAccept(this, at, SettlerWork.TargetKind.Drop)} "
                + $"type={drop.m_itemData.m_shared.m_itemType} litter={IsSettlementLitter(drop.m_itemData)} "
                + $"acceptWork={SettlerWork.WouldAccept(this, at, SettlerWork.TargetKind.WorkTarget)} "
                + $"fullStack={_inv != null && _inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)} "
                + $"claimed={GroundClaims.TakenFrom(drop, this, Vector3.Distance(base.transform.position, at))}";
        }

        /// <summary>
        /// ownWork skips only the MayTakeFromTheGround test. _inv must be non-null;
        /// FindNearestDropWhere checks that before calling. Only room for a single item is
        /// required.
        /// </summary>
        bool Collectable(ItemDrop drop, bool ownWork = false)
        {
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData == null)
                return false;
            Vector3 at = drop.transform.position;
            if (!ownWork && !MayTakeFromTheGround(at)) return false;
            if (IsSetAside(drop.gameObject.GetInstanceID()) || WorkArea.Submerged(at)
                || !WithinReach(at))
                return false;
            return _inv.CanAddItem(drop.m_itemData, 1);
        }

        /// <summary>Whether a settler could walk to what is lying <paramref name="where"/> and
        /// stand near enough to take it.</summary>
        internal bool WithinReach(Vector3 where)
        {
            // Projects a walkable standing point near the drop. On failure, the log note says
            // whether any floor was found and, if so, what crowds that spot.
            if (!CivilPathPlanner.TryProjectWalkPoint(where, base.transform, out Vector3 stood, false))
            {
                NoteOutOfReachDrop(where, "nowhere to stand near it - "
                    + (CivilPathPlanner.TestGround(where, out float floorY)
                        ? $"floor at {floorY:0.0} pressed by {CivilPathPlanner.WhatCrampsAt(new Vector3(where.x, floorY, where.z), base.transform)}"
                        : "no floor found under it"));
                return false;
            }
            // Height is measured from the standing point, so drops at or below it always pass. A
            // drop at y 5.2 over a stand point at y 3.0 is 2.2 m up, and is rejected whenever
            // CollectableReachHeight is below 2.2.
            float height = where.y - stood.y;
            if (height > CollectableReachHeight)
            {
                NoteOutOfReachDrop(where, $"{height:0.0}m above the ground at {stood.x:0.0},{stood.y:0.0},{stood.z:0.0}");
                return false;
            }
            return true;
        }

        /// <summary>Logs, for caretakers only and at most once a minute, why a drop was
        /// left lying.</summary>
        void NoteOutOfReachDrop(Vector3 where, string why)
        {
            // Only caretakers with diagnostics on are logged, and the 60-second gate is shared by
            // all drops, so most reasons go unlogged.
            if (Role != SettlerRole.Caretaker || !Diagnostics.Enabled || Time.time < _nextOutOfReachDropNote)
                return;
            _nextOutOfReachDropNote = Time.time + 60f;
            Diagnostics.Log($"Innangard[caretaker]: {PanelName} leaves a drop at {where.x:0.0},{where.y:0.0},{where.z:0.0} - {why}");
        }

        internal bool IsSetAside(int instanceId)
        {
            // Lapsed entries stay in the table until PruneBlacklist runs, but read as not set
            // aside once Time.time passes their expiry.
            return _setAsideUntil.TryGetValue(instanceId, out float until) && Time.time < until;
        }

        /// <summary>
        /// Runs at most every 30 seconds. When both tables are empty, it returns without moving the
        /// next prune time.
        /// </summary>
        void PruneBlacklist()
        {
            if (Time.time < _nextBlacklistPrune || (_setAsideUntil.Count == 0 && _setAsideStrikes.Count == 0))
                return;
            _nextBlacklistPrune = Time.time + 30f;

            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<int> lapsed = null;
            foreach (KeyValuePair<int, float> entry in _setAsideUntil)
            {
                if (Time.time >= entry.Value)
                {
                    lapsed = lapsed ?? new List<int>();
                    lapsed.Add(entry.Key);
                }
            }
            if (lapsed != null)
                foreach (int key in lapsed)
                    _setAsideUntil.Remove(key);

            if (_setAsideStrikes.Count > 0)
            {
                List<int> forgotten = null;
                foreach (KeyValuePair<int, SetAsideStrikes> entry in _setAsideStrikes)
                {
                    // Strike records are forgotten once SetAsideStrikesLapse has passed since
                    // their Last time.
                    if (Time.time - entry.Value.Last >= SetAsideStrikesLapse)
                    {
                        forgotten = forgotten ?? new List<int>();
                        forgotten.Add(entry.Key);
                    }
                }
                if (forgotten != null)
                    foreach (int key in forgotten)
                        _setAsideStrikes.Remove(key);
            }
        }

        /// <summary>
        /// Like TryFindMineTarget, the result says whether a scan ran, not whether a target was
        /// found.
        /// </summary>
        internal bool TryFindChopTarget(ItemDrop.ItemData axe, out ChopTarget target)
        {
            bool scanned;
            target = FindNearestChopTarget(axe, out scanned);
            return scanned;
        }

        /// <summary>
        /// Keep-out anchors veto a point inside their plain radius, whatever their order, because
        /// the loop goes on after a claim matches. Claims count out to radius plus margin. With
        /// margin 12, a point 28 m from a claim of radius 20 is inside, since 28 ≤ 32. A point 8 m
        /// from a keep-out of radius 10 is outside even so.
        /// </summary>
        static bool WithinWorkArea(Vector3 point, List<WorkAnchor> anchors, float margin)
        {
            if (WorkArea.Submerged(point))
                return false;
            bool withinClaim = false;
            for (int i = 0; i < anchors.Count; i++)
            {
                // A "keep out" area outranks every claim, the margin included.
                if (anchors[i].Forbidden)
                {
                    if (Utils.DistanceXZ(point, anchors[i].Position) <= anchors[i].Radius)
                        return false;
                    continue;
                }
                if (Utils.DistanceXZ(point, anchors[i].Position) <= anchors[i].Radius + margin)
                    withinClaim = true;
            }
            return withinClaim;
        }

        /// <summary>
        /// Felled logs are sought with a 12 m margin around the claims, while stumps and standing
        /// trees must lie inside the work area itself.
        /// </summary>
        ChopTarget FindNearestChopTarget(ItemDrop.ItemData axe, out bool scanned)
        {
            scanned = ScanDue(ref _lastTreeScan);
            if (!scanned)
                return null;

            List<WorkAnchor> anchors = Anchors();
            int tier = axe != null ? axe.m_shared.m_toolTier : 0;
            ChopSearchCount counted = default(ChopSearchCount);
            ChopTarget felled = NearestFelled(anchors, tier, ref counted);
            ChopTarget stump = NearestStump(anchors, tier, ref counted, out float stumpAway);
            ChopTarget standing = NearestStanding(anchors, tier, ref counted, out float standingAway);
            // Between a stump and a standing tree the nearer wins, and the stump wins a tie.
            ChopTarget found = stump != null && (standing == null || stumpAway <= standingAway) ? stump : standing;
            if (felled != null)
            {
                float away = DistanceTo(felled.Center);
                // The missing one of the two distances is float.MaxValue, so Min picks the one
                // that was found.
                float nearest = found == null ? float.MaxValue : Mathf.Min(stumpAway, standingAway);
                // A log is preferred unless it is more than 20 m farther than the nearest stump or
                // tree. With a stump at 15 m, a tree at 10 m and a log at 28 m, 28 ≤ 30, so the
                // log is chosen.
                if (found == null || away <= nearest + 20f)
                    found = felled;
            }

            ReportChopSearch(found, counted, anchors.Count, tier);
            return found;
        }

        ChopTarget NearestFelled(List<WorkAnchor> anchors, int tier, ref ChopSearchCount counted)
        {
            ChopTarget found = null;
            float best = float.MaxValue;
            foreach (TreeLog log in SceneObjectCache.Get<TreeLog>(MinimumVisualScale))
            {
                if (log == null || !Choppable(log.gameObject, log.m_minToolTier, tier)
                    || !WithinWorkArea(log.transform.position, anchors, 12f))
                    continue;
                // Timber counts every log that passes, not only the nearest.
                counted.Timber++;
                float distance = Vector3.Distance(base.transform.position, log.transform.position);
                if (distance < best)
                {
                    found = new ChopTarget(log);
                    best = distance;
                }
            }
            // counted starts as a default struct with Nearest 0, and this is the first of the
            // three searches, so 0 is read as "nothing yet" instead of as a real distance.
            counted.Nearest = Mathf.Min(counted.Nearest == 0f ? float.MaxValue : counted.Nearest, best);
            return found;
        }

        ChopTarget NearestStump(List<WorkAnchor> anchors, int tier, ref ChopSearchCount counted, out float nearestAway)
        {
            ChopTarget found = null;
            float best = float.MaxValue;
            foreach (Destructible stump in SceneObjectCache.Get<Destructible>(MinimumVisualScale))
            {
                if (!ChopTarget.IsTreeStump(stump) || !Choppable(stump.gameObject, stump.m_minToolTier, tier)
                    || !WorkArea.Contains(stump.transform.position, anchors))
                    continue;
                // Stumps add to the same Timber count as logs.
                counted.Timber++;
                float distance = Vector3.Distance(base.transform.position, stump.transform.position);
                if (distance < best)
                {
                    found = new ChopTarget(stump);
                    best = distance;
                }
            }
            counted.Nearest = Mathf.Min(counted.Nearest, best);
            nearestAway = best;
            return found;
        }

        /// <summary>
        /// Counts each standing tree through a funnel (Seen, InArea, TierOk, AllowedOk, Usable) for
        /// ReportChopSearch to say where the search stopped.
        /// </summary>
        ChopTarget NearestStanding(List<WorkAnchor> anchors, int tier, ref ChopSearchCount counted, out float nearestAway)
        {
            ChopTarget found = null;
            float best = float.MaxValue;
            foreach (TreeBase tree in SceneObjectCache.Get<TreeBase>(MinimumVisualScale))
            {
                if (tree == null || !tree.gameObject.activeInHierarchy)
                    continue;
                counted.Seen++;
                if (!WorkArea.Contains(tree.transform.position, anchors))
                    continue;
                counted.InArea++;
                if (tree.m_minToolTier > tier)
                    continue;
                counted.TierOk++;
                if (!MaterialFilters.Allowed(Flags, MaterialFilters.TreeFlag(tree.gameObject)))
                    continue;
                counted.AllowedOk++;
                if (IsSetAside(tree.gameObject.GetInstanceID()) || SettlementMarks.NeverCut(tree))
                    continue;
                counted.Usable++;
                float distance = Vector3.Distance(base.transform.position, tree.transform.position);
                // Trees no nearer than the current best skip the built-on test, so BuiltOn counts
                // only built-on trees that would have been the best so far, not all of them.
                if (distance >= best)
                    continue;
                if (ChopTarget.CarriesSomethingBuilt(tree))
                    counted.BuiltOn++;
                else
                {
                    found = new ChopTarget(tree);
                    best = distance;
                }
            }
            counted.Nearest = Mathf.Min(counted.Nearest, best);
            nearestAway = best;
            return found;
        }

        bool Choppable(GameObject what, int minToolTier, int tier)
        {
            // The object must be active, within the tool tier, not set aside, and allowed by the
            // tree material flag.
            return what.activeInHierarchy && minToolTier <= tier && !IsSetAside(what.GetInstanceID())
                && MaterialFilters.Allowed(Flags, MaterialFilters.TreeFlag(what));
        }

        void ReportChopSearch(ChopTarget found, ChopSearchCount counted, int anchors, int tier)
        {
            // The first argument says whether any log, stump or tree was usable.
            // LastSearchTierBlocked follows from whichever block is resolved.
            LastChopBlock = ResolveChopBlock(found != null || counted.Timber > 0, counted.Seen, counted.InArea, counted.TierOk, counted.AllowedOk, counted.BuiltOn);
            LastSearchTierBlocked = LastChopBlock == ChopSearchBlock.TierTooLow;

            if (found == null)
            {
                Diagnostics.Log($"Innangard[lumber]: no target — logsOK={counted.Timber} "
                    + $"trees seen={counted.Seen} inArea={counted.InArea} "
                    + $"tierOK(axeTier={tier})={counted.TierOk} allowedOK={counted.AllowedOk} "
                    + $"usable={counted.Usable} builtOn={counted.BuiltOn} anchors={anchors} [{LastChopBlock}]");
                return;
            }

            string kind = found.IsLog ? "LOG" : found.IsStump ? "STUMP" : "tree";
            // counted.Nearest is the least distance over all three searches. When a log wins over
            // a nearer stump or tree, the logged distance is not the log's own.
            Diagnostics.Log($"Innangard[lumber]: target {kind} at {counted.Nearest:0.0}m "
                + $"(logsOK={counted.Timber}, anchors={anchors})");
        }

        /// <summary>
        /// Takes the timestamp by reference, so it both checks and stamps the field given. It
        /// returns true, and records the time, once at least a second has passed.
        /// </summary>
        bool ScanDue(ref float last)
        {
            if (Time.time - last < 1f)
                return false;
            last = Time.time;
            return true;
        }

        internal void ForceForageScan() { _lastForageScan = AskAgainNow; }

        internal void ForcePreyScan() { _lastPreyScan = AskAgainNow; }

        /// <summary>
        /// Returns whether a scan ran. The _forage* counters are zeroed before the loop, and
        /// IsForageTarget is the only call between that and the report below.
        /// </summary>
        internal bool TryFindForageTarget(out Pickable target)
        {
            target = null;
            if (!ScanDue(ref _lastForageScan))
                return false;

            List<WorkAnchor> anchors = Anchors();
            Pickable found = null;
            float best = float.MaxValue;
            Pickable[] pickables = SceneObjectCache.Get<Pickable>(1f);
            _forageSeen = 0;
            _forageUnpickable = 0;
            _forageOutside = 0;
            _forageFarm = 0;
            _forageNotAllowed = 0;
            _forageInvalidLocation = 0;
            foreach (Pickable pickable in pickables)
            {
                if (!IsForageTarget(pickable, anchors))
                    continue;
                float distance = Vector3.Distance(base.transform.position, pickable.transform.position);
                if (distance < best)
                {
                    found = pickable;
                    best = distance;
                }
            }

            target = found;
            if (found != null)
            {
                Diagnostics.Log($"Innangard[forage]: target {MaterialFilters.PrefabName(found.gameObject)} "
                    + $"at {best:0.0}m (anchors={anchors.Count})");
            }
            else if (Time.time >= _nextForageReport)
            {
                _nextForageReport = Time.time + 20f;
                Diagnostics.Log($"Innangard[forage]: nothing to pick - {pickables.Length} pickable(s) in the world, {_forageSeen} passed the first look, "
                    + $"{_forageUnpickable} already picked or not pickable, {_forageInvalidLocation} with invalid world coordinates, {_forageOutside} outside the work area ({anchors.Count} anchor(s)), "
                    + $"{_forageFarm} in a farm field or cultivated, {_forageNotAllowed} not in this resident's allowed materials");
                if (Time.time >= _nextAnchorDump)
                {
                    _nextAnchorDump = Time.time + 20f;
                    StringBuilder list = new StringBuilder();
                    for (int i = 0; i < anchors.Count; i++)
                    {
                        if (list.Length > 0)
                            list.Append(", ");
                        // Each anchor is shown as an optional KEEP OUT mark, its radius and its
                        // horizontal distance from Home.
                        list.Append($"{(anchors[i].Forbidden ? "KEEP OUT " : string.Empty)}r{anchors[i].Radius:0}m @{Utils.DistanceXZ(anchors[i].Position, Home):0}m from Frithstone");
                    }
                    Diagnostics.Log("Innangard[forage]: the anchors are - " + list.ToString());
                }
            }
            // True whenever a scan ran, found or not.
            return true;
        }
    }
}
