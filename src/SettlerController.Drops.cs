using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Whether any ground litter lies within the settlement's collection area. Cached for two seconds.
        /// </summary>
        internal bool LitterWaiting()
        {
            // The answer can be up to two seconds old. A drop set aside or taken meanwhile still
            // counts until the next refresh.
            if (Time.time - _litterCheckedAt < 2f) return _litterWaiting;
            _litterCheckedAt = Time.time;
            _litterWaiting = false;

            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                if (!LiesLoose(drop) || !IsGroundLitter(drop.m_itemData)) continue;
                // This checks neither reach, nor the work rules, nor room in the inventory. So it
                // can report litter that FindNearestCaretakerDrop will not return.
                Vector3 at = drop.transform.position;
                if (IsSetAside(drop.gameObject.GetInstanceID())
                    || WorkArea.Submerged(at)
                    || !InSettlementCollectionArea(at)) continue;
                _litterWaiting = true;
                break;
            }
            return _litterWaiting;
        }

        /// <summary>
        /// Nearest piece of litter a caretaker can carry whole, held for him so no other man goes for it.
        /// <paramref name="kind"/> is the kind of task the work rules are asked about.
        /// </summary>
        internal ItemDrop FindNearestCaretakerDrop(SettlerWork.TargetKind kind = SettlerWork.TargetKind.WorkTarget)
        {
            // Within a second of the last drop scan this returns null, so null can mean "not now"
            // as well as "nothing there".
            if (Time.time - _lastDropScan < 1f || _inv == null) return null;
            _lastDropScan = Time.time;

            ItemDrop found = null;
            float foundD = float.MaxValue;
            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                if (!LiesLoose(drop) || !IsGroundLitter(drop.m_itemData)) continue;

                Vector3 p = drop.transform.position;
                // A man does not carry things out of the water.
                if (IsSetAside(drop.gameObject.GetInstanceID()) || WorkArea.Submerged(p)
                    || !WithinReach(p) || !InSettlementCollectionArea(p) || !SettlerWork.WouldAccept(this, p, kind)
                    || !_inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) continue;

                float d = Vector3.Distance(transform.position, p);
                // The claim check runs only for a drop nearer than the best so far. Passing the
                // man's own distance lets GroundClaims weigh it against whoever else holds the
                // drop.
                if (d < foundD && !GroundClaims.TakenFrom(drop, this, d)) { found = drop; foundD = d; }
            }

            // Only the final winner is held, so drops passed over during the scan stay free for
            // other men.
            if (found != null) GroundClaims.Hold(found, this, foundD);
            return found;
        }

        /// <summary>
        /// Loose litter lying within reach of both the given point and the man, picked up until the given
        /// count is reached.
        /// </summary>
        internal int GatherLitterAround(Vector3 at, float reach, int most)
        {
            // With no inventory, or a count of zero or less, nothing is picked up.
            if (_inv == null || most <= 0) return 0;

            int taken = 0;
            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                // The count is checked first, so no more than the given number are picked up.
                if (taken >= most) break;
                if (!LiesLoose(drop) || !IsGroundLitter(drop.m_itemData)) continue;

                Vector3 p = drop.transform.position;
                // The drop must be within reach of both the given point and the man. A drop
                // claimed by someone else is left alone.
                if (Vector3.Distance(p, at) > reach || DistanceTo3D(p) > reach
                    || IsSetAside(drop.gameObject.GetInstanceID()) || !InSettlementCollectionArea(p)
                    || GroundClaims.TakenFrom(drop, this, Vector3.Distance(transform.position, p))
                    || !_inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) continue;

                // Only a pickup that succeeds counts toward the number.
                if (TryPickup(drop, false)) taken++;
            }
            return taken;
        }

        /// <summary>
        /// Nearest game drop within the engage reach; failing that, anything depositable.
        /// </summary>
        internal ItemDrop FindNearestGameDrop()
        {
            // anyFloor lets game be taken inside other settlements' areas as well. The reach is
            // the larger of MaxEngage and GameDropReach.
            ItemDrop direct = FindNearestDropWhere(d => IsAnimalProduct(d.m_itemData), reach: Mathf.Max(MaxEngage, GameDropReach), anyFloor: true);
            if (direct != null) return direct;

            // FindNearestGameDrop's first call has just stamped _lastDropScan, and
            // FindNearestDropWhere returns null within a second of that stamp. Clearing it here
            // lets the fallback scan run at all.
            _lastDropScan = 0f;
            // A reach of 0 confines the fallback to the work area or 12 m around him.
            return FindNearestDropWhere(d => IsDepositable(d.m_itemData), reach: 0f);
        }

        /// <summary>
        /// Nearest game drop within the engage reach, and nothing else.
        /// </summary>
        internal ItemDrop FindNearestGameOnly()
        {
            return FindNearestDropWhere(d => IsAnimalProduct(d.m_itemData),
                reach: Mathf.Max(MaxEngage, GameDropReach), anyFloor: true);
        }

        /// <summary>
        /// The stray game drop a hunter travels to: the nearest drop that is game and has no hunter near it
        /// already. Without the check, two men turned out together arrive at the same drop instead of splitting.
        /// </summary>
        internal ItemDrop FindStrayGameDrop()
        {
            // The throttle is cleared so every call scans. FindNearestDropWhere sets the stamp
            // again.
            _lastDropScan = 0f;
            return FindNearestDropWhere(d =>
                    IsAnimalProduct(d.m_itemData) && !HunterNear(d.transform.position),
                reach: GameDropReach, anyFloor: true);
        }

        /// <summary>
        /// Whether any hunter is already using the hunting ground around this point.
        /// </summary>
        private static bool HunterNear(Vector3 point)
        {
            foreach (SettlerController s in Instances)
            {
                if (s == null || !s.IsValidSettler || s.IsRespawning) continue;
                if (s.EffectiveRole != SettlerRole.Hunter) continue;
                // Distance is measured horizontally only. Any hunter within 40 m counts.
                if (Utils.DistanceXZ(s.transform.position, point) <= HunterSeesToItWithin) return true;
            }
            return false;
        }

        internal static bool IsAnimalProduct(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null) return false;
            // A trophy counts whatever its name.
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy) return true;
            string name = item.m_shared.m_name;
            for (int i = 0; i < AnimalProductWords.Length; i++)
            {
                // Matching is by substring, case ignored, so a word found anywhere in the name is
                // enough.
                if (name.IndexOf(AnimalProductWords[i], System.StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// What a caretaker walks over to pick up after the settlement, asked as a drop task.
        /// </summary>
        internal ItemDrop FindNearestLitterDrop()
        {
            // The same scan is used, but the work rules are asked about a drop task rather than a
            // work target.
            return FindNearestCaretakerDrop(SettlerWork.TargetKind.Drop);
        }

        /// <summary>
        /// A dropped item that is genuinely lying on the ground and can be picked up — as opposed to a
        /// placed piece or a feast.
        /// </summary>
        internal static bool LiesLoose(ItemDrop drop)
        {
            // Pieces and feasts carry ItemDrop too, but they are not loose items.
            return drop != null && drop.m_nview != null && drop.m_nview.IsValid()
                   && drop.m_itemData != null && !drop.IsPiece()
                   && drop.GetComponent<Feast>() == null;
        }

        /// <summary>
        /// Food ready to eat: anything consumable.
        /// </summary>
        internal static bool IsCookedProduce(ItemDrop.ItemData item) =>
            item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;

        /// <summary>
        /// Nearest dropped item whose name is in the given set and that the material filters allow.
        /// </summary>
        private ItemDrop FindNearestDrop(HashSet<string> names)
        {
            // The default arguments give reach 0, so only the work area or 12 m around him count.
            return FindNearestDropWhere(d => names.Contains(d.m_itemData.m_shared.m_name)
                                             && MaterialFilters.Allowed(Flags, MaterialFilters.ItemFlag(d.m_itemData.m_shared.m_name)));
        }

        internal bool Swimming => _body != null && _body.IsSwimming();

        /// <summary>
        /// Whether he is allowed into water, as his AI is told.
        /// </summary>
        internal bool MaySwim
        {
            // With no AI he counts as not allowed, and setting the value has no effect.
            get { return _ai != null && _ai.MaySwim; }
            set { if (_ai != null) _ai.MaySwim = value; }
        }

        internal bool Wading => _body != null && _body.InLiquidKneeDepth();

        /// <summary>
        /// Moving no faster than the given speed.
        /// </summary>
        internal bool StandingStill(float metresPerSecond)
        {
            Character body = _body;
            // The vector magnitude includes vertical speed, so a man who is falling does not count
            // as still.
            return body != null && body.m_currentVel.magnitude <= metresPerSecond;
        }

        /// <summary>
        /// Whether he may pick something up at this point. Outside any settlement area he may; inside one
        /// only where a palisade stands between it and his own settlement's stone.
        /// </summary>
        internal bool MayTakeFromTheGround(Vector3 where)
        {
            // A caretaker's work is clearing the ground.
            if (Role == SettlerRole.Caretaker) return true;
            // Ground outside every settlement area is always open.
            if (!InSettlementArea(where)) return true;
            Frithstone own = Frithstone.FindFor(HomePosition, SettlementOwnerId);
            // If his own settlement's stone is not found, the answer is no.
            return own != null && SettlerAI.PalisadeBetween(own.transform.position, where);
        }

        /// <summary>
        /// Nearest loose item he has room for that the given test accepts — within the reach or the work area
        /// around it when a reach is given, otherwise inside the work area or close by.
        /// </summary>
        internal ItemDrop FindNearestDropWhere(System.Func<ItemDrop, bool> accept,
            bool anywhere = false, float reach = 0f,
            bool anyFloor = false)
        {
            // _lastDropScan is shared with FindNearestCaretakerDrop, so either scan holds the
            // other off for a second. Nothing is found while HasSpaceForWood is false, whatever
            // the test would accept.
            if (Time.time - _lastDropScan < 1f || _inv == null || accept == null || !HasSpaceForWood()) return null;
            _lastDropScan = Time.time;

            List<WorkAnchor> anchors = Anchors();
            ItemDrop nearest = null;
            float nearestD = float.MaxValue;

            foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0.5f))
            {
                // With anywhere or anyFloor set, Collectable skips MayTakeFromTheGround.
                // Set-aside, water, reach and room are still checked.
                if (!LiesLoose(drop) || !Collectable(drop, anywhere || anyFloor) || !accept(drop)) continue;

                Vector3 p = drop.transform.position;
                float d = Vector3.Distance(transform.position, p);
                if (d >= nearestD) continue;

                // There are two ways in. With a reach above 0, the drop must lie within that
                // distance, or within the work area widened by it, and pass the harvest rules.
                // Otherwise it must be in the work area or within 12 m and pass the drop rules.
                // With anywhere set, neither place nor rules are checked. With reach 0 only the
                // second way applies.
                if ((reach > 0f && (d <= reach || WithinWorkArea(p, anchors, reach))
                        && SettlerWork.WouldAccept(this, p, SettlerWork.TargetKind.Harvest))
                    || ((anywhere || WorkArea.Contains(p, anchors) || d <= 12f)
                        && (anywhere || SettlerWork.WouldAccept(this, p, SettlerWork.TargetKind.Drop))))
                {
                    nearest = drop;
                    nearestD = d;
                }
            }

            if (nearest != null)
                Diagnostics.Log($"Innangard[work]: resource drop at {nearestD:0.0}m");
            return nearest;
        }

        /// <summary>
        /// Why a particular drop is or is not collectable right now.
        /// </summary>
        internal string DescribeLooseDrop(ItemDrop drop)
        {
            // "?" means there is no drop or no item to describe.
            if (drop == null || drop.m_itemData == null) return "?";
            Vector3 at = drop.transform.position;
            // room checks space for one item and fullStack for the whole stack. Calling
            // WithinReach here may also write the caretaker's out-of-reach note.
            return $"loose={LiesLoose(drop)} collectable={Collectable(drop)} mayTake={MayTakeFromTheGround(at)} " +
                   $"inCollectionArea={InSettlementCollectionArea(at)} setAside={IsSetAside(drop.gameObject.GetInstanceID())} " +
                   $"submerged={WorkArea.Submerged(at)} reach={WithinReach(at)} room={_inv != null && _inv.CanAddItem(drop.m_itemData, 1)} " +
                   $"workArea={IsInWorkArea(at)} accept={SettlerWork.WouldAccept(this, at, SettlerWork.TargetKind.Drop)} " +
                   $"type={drop.m_itemData.m_shared.m_itemType} litter={IsSettlementLitter(drop.m_itemData)} " +
                   $"acceptWork={SettlerWork.WouldAccept(this, at, SettlerWork.TargetKind.WorkTarget)} fullStack={_inv != null && _inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)} " +
                   $"claimed={GroundClaims.TakenFrom(drop, this, Vector3.Distance(transform.position, at))}";
        }

        private bool Collectable(ItemDrop drop, bool ownWork = false)
        {
            if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid() || drop.m_itemData == null)
                return false;
            Vector3 p = drop.transform.position;
            if (ownWork || MayTakeFromTheGround(p))
            {
                // Room for a single item is enough here, whereas the caretaker scans need room for
                // the whole stack.
                if (!IsSetAside(drop.gameObject.GetInstanceID()) && !WorkArea.Submerged(p) && WithinReach(p)
                    && _inv.CanAddItem(drop.m_itemData, 1))
                    return StoresHaveRoomFor(drop.m_itemData.m_shared.m_name);
            }
            return false;
        }

        /// <summary>
        /// Whether from here a man can be close enough to pick this up: within reach of where he can
        /// actually stand. Coordinate distance is not that distance.
        /// </summary>
        internal bool WithinReach(Vector3 where)
        {
            if (!CivilPathPlanner.TryProjectWalkPoint(where, transform, out Vector3 standAt))
            {
                NoteOutOfReachDrop(where, "nowhere to stand near it - " + (CivilPathPlanner.TestGround(where, out float under)
                    ? $"floor at {under:0.0} pressed by {CivilPathPlanner.WhatCrampsAt(new Vector3(where.x, under, where.z), transform)}"
                    : "no floor found under it"));
                return false;
            }
            // Only height above the standing point is limited. A drop lying below it is never
            // rejected here.
            if (where.y - standAt.y > CollectableReachHeight)
            {
                NoteOutOfReachDrop(where, $"{where.y - standAt.y:0.0}m above the ground at {standAt.x:0.0},{standAt.y:0.0},{standAt.z:0.0}");
                return false;
            }
            return true;
        }

        /// <summary>
        /// At most once a minute, a caretaker logs a drop he cannot reach and why.
        /// </summary>
        private void NoteOutOfReachDrop(Vector3 where, string why)
        {
            // The minute is shared by all drops this man looks at, so other unreachable drops in
            // that minute go unlogged.
            if (Role != SettlerRole.Caretaker || !Diagnostics.Enabled || Time.time < _nextOutOfReachDropNote) return;
            _nextOutOfReachDropNote = Time.time + 60f;
            Diagnostics.Log($"Innangard[caretaker]: {PanelName} leaves a drop at {where.x:0.0},{where.y:0.0},{where.z:0.0} - {why}");
        }

        /// <summary>
        /// Whether this one has been set aside recently.
        /// </summary>
        internal bool IsSetAside(int instanceId)
        {
            // An expired entry may remain in the table until pruned, but it no longer counts.
            return _setAsideUntil.TryGetValue(instanceId, out float until) && Time.time < until;
        }

        /// <summary>
        /// Every thirty seconds, lets go of set-aside verdicts that have run out and of strike records
        /// that have not been added to for the lapse time.
        /// </summary>
        private void PruneBlacklist()
        {
            // When both tables are empty the prune time is not advanced, so the first call after a
            // new entry prunes at once.
            if (Time.time < _nextBlacklistPrune || (_setAsideUntil.Count == 0 && _setAsideStrikes.Count == 0)) return;
            _nextBlacklistPrune = Time.time + 30f;
            // Keys are gathered first and removed afterwards, because a Dictionary cannot be
            // changed while it is being enumerated.
            List<int> lapsed = null;
            foreach (KeyValuePair<int, float> kv in _setAsideUntil)
                if (Time.time >= kv.Value) (lapsed = lapsed ?? new List<int>()).Add(kv.Key);
            if (lapsed != null) foreach (int id in lapsed) _setAsideUntil.Remove(id);

            if (_setAsideStrikes.Count > 0)
            {
                List<int> cold = null;
                foreach (KeyValuePair<int, SetAsideStrikes> kv in _setAsideStrikes)
                    if (Time.time - kv.Value.Last >= SetAsideStrikesLapse)
                        (cold = cold ?? new List<int>()).Add(kv.Key);
                if (cold != null) foreach (int id in cold) _setAsideStrikes.Remove(id);
            }
        }

        /// <summary>
        /// Looks for something to chop. True when a scan actually ran.
        /// </summary>
        internal bool TryFindChopTarget(ItemDrop.ItemData axe, out ChopTarget target)
        {
            // The result says whether a scan ran, not whether a target was found. True with a null
            // target means the scan found nothing.
            target = FindNearestChopTarget(axe, out bool scanned);
            return scanned;
        }

        private static bool WithinWorkArea(Vector3 point, List<WorkAnchor> anchors, float margin)
        {
            // A point under water never counts as inside.
            if (WorkArea.Submerged(point)) return false;
            bool inside = false;
            for (int i = 0; i < anchors.Count; i++)
            {
                // A forbidden anchor vetoes the point even if another anchor has already matched
                // it. Its radius is not widened by the margin.
                if (anchors[i].Forbidden)
                {
                    // Inside a forbidden anchor nothing counts.
                    if (Utils.DistanceXZ(point, anchors[i].Position) <= anchors[i].Radius) return false;
                    continue;
                }
                // Only allowed anchors are widened. With radius 20 and margin 12, a point 32 m
                // away horizontally still counts.
                if (Utils.DistanceXZ(point, anchors[i].Position) <= anchors[i].Radius + margin)
                    inside = true;
            }
            return inside;
        }

        private ChopTarget FindNearestChopTarget(ItemDrop.ItemData axe, out bool scanned)
        {
            // Each call to ScanDue passes the field it throttles, so the tree scan keeps its own
            // one-second clock.
            scanned = ScanDue(ref _lastTreeScan);
            if (!scanned) return null;

            List<WorkAnchor> anchors = Anchors();

            // With no axe the tier is 0, so only targets needing tier 0 pass.
            int tier = axe?.m_shared.m_toolTier ?? 0;
            ChopSearchCount counted = default(ChopSearchCount);

            // This must be set before the three searches below, because GivesWantedWood reads it
            // through Choppable and NearestStanding.
            _woodsForSearch = WantedWoods();

            ChopTarget felled = NearestFelled(anchors, tier, ref counted);

            ChopTarget stumpTarget = NearestStump(anchors, tier, ref counted, out float stump);
            ChopTarget freeTarget = NearestStanding(anchors, tier, ref counted, out float free);
            // A stump wins if there is no standing tree, if it lies within 15 m, or if it is no
            // farther than the tree. A stump at 14 m beats a tree at 5 m, but a stump at 18 m
            // loses to a tree at 10 m.
            ChopTarget found = stumpTarget != null && (freeTarget == null || stump <= 15f || stump <= free)
                ? stumpTarget : freeTarget;

            // A felled log wins unless the nearest stump or standing tree is more than twenty metres nearer.
            if (felled != null)
            {
                float lyingD = DistanceTo(felled.Center);
                // If neither a stump nor a standing tree was found, both distances are
                // float.MaxValue and the log is taken. A log at 30 m beats a tree at 14 m because
                // 30 <= 34. A log at 35 m does not.
                float nearestStandingD = found == null ? float.MaxValue : Mathf.Min(stump, free);
                if (found == null || lyingD <= nearestStandingD + 20f)
                    found = felled;
            }
            ReportChopSearch(found, counted, anchors.Count, tier);
            return found;
        }

        /// <summary>
        /// Whether a felled log is hung — jammed clear of the ground — rather than lying on it: the lowest
        /// solid collider on it sits more than <see cref="HungUpClearance"/> above the ground.
        /// </summary>
        private static bool HungUp(TreeLog log)
        {
            // Every collider on it, child pieces included.
            Collider[] solid = log.GetComponentsInChildren<Collider>();
            float groundedBottom = float.MaxValue;
            foreach (Collider c in solid)
                if (c != null && c.enabled && !c.isTrigger) groundedBottom = Mathf.Min(groundedBottom, c.bounds.min.y);

            // Without solid colliders or a ground height, the log is treated as lying on the
            // ground.
            if (groundedBottom == float.MaxValue || ZoneSystem.instance == null
                || !ZoneSystem.instance.GetGroundHeight(log.transform.position, out float ground)) return false;

            // Ground is read under the log's transform position, not under its lowest collider.
            return groundedBottom - ground > HungUpClearance;
        }

        /// <summary>
        /// Nearest felled log in the work area that is not hung up.
        /// </summary>
        private ChopTarget NearestFelled(List<WorkAnchor> anchors, int tier, ref ChopSearchCount counted)
        {
            ChopTarget best = null;
            float bestD = float.MaxValue;

            foreach (TreeLog log in SceneObjectCache.Get<TreeLog>(0.75f))
            {
                if (log == null || !Choppable(log.gameObject, log.m_minToolTier, tier)
                    || !WithinWorkArea(log.transform.position, anchors, FelledTimberMargin)) continue;
                // This is counted before the hung-up check, so hung logs count toward Timber and
                // logsOK even though they are never chosen.
                counted.Timber++;
                // A log jammed clear of the ground is passed over.
                if (HungUp(log)) continue;

                float d = Vector3.Distance(transform.position, log.transform.position);
                if (d >= bestD) continue;
                best = new ChopTarget(log);
                bestD = d;
            }
            // NearestFelled runs first on a fresh count, and a Nearest of 0 is taken as "not yet
            // set". Without this, the default 0 would win every Min.
            counted.Nearest = Mathf.Min(counted.Nearest == 0f ? float.MaxValue : counted.Nearest, bestD);
            return best;
        }

        /// <summary>
        /// Nearest stump or listed tree in the work area — and, with brush clearing switched on, brush
        /// inside the settlement area.
        /// </summary>
        private ChopTarget NearestStump(List<WorkAnchor> anchors, int tier, ref ChopSearchCount counted, out float nearestAway)
        {
            ChopTarget best = null;
            float bestD = float.MaxValue;
            // Listed trees are considered only when the list has entries.
            bool listed = InnConfig.ExtraTreeList.Any;
            bool brush = InnConfig.LumberjackClearBrush != null && InnConfig.LumberjackClearBrush.Value;

            foreach (Destructible d in SceneObjectCache.Get<Destructible>(0.75f))
            {
                if (d == null) continue;
                bool inMyWood;
                // Stumps and listed trees go through Choppable's material and wanted-wood tests.
                // Brush skips those tests but must lie inside a settlement area. Both kinds count
                // toward Timber.
                if (ChopTarget.IsTreeStump(d) || (listed && ChopTarget.IsListedTree(d)))
                    inMyWood = Choppable(d.gameObject, d.m_minToolTier, tier)
                               && WorkArea.Contains(d.transform.position, anchors);
                else
                    inMyWood = brush && ChopTarget.IsBrush(d) && d.gameObject.activeInHierarchy
                               && d.m_minToolTier <= tier
                               && !IsSetAside(d.gameObject.GetInstanceID())
                               && InSettlementArea(d.transform.position)
                               && WorkArea.Contains(d.transform.position, anchors);
                if (!inMyWood) continue;
                counted.Timber++;

                float dist = Vector3.Distance(transform.position, d.transform.position);
                if (dist >= bestD) continue;
                best = new ChopTarget(d);
                bestD = dist;
            }
            counted.Nearest = Mathf.Min(counted.Nearest, bestD);
            nearestAway = bestD;
            return best;
        }

        private bool Choppable(GameObject what, int minToolTier, int tier) =>
            what.activeInHierarchy && minToolTier <= tier && !IsSetAside(what.gameObject.GetInstanceID())
            && MaterialFilters.Allowed(Flags, MaterialFilters.TreeFlag(what))
            && GivesWantedWood(what);

        /// <summary>
        /// Nearest standing tree in the work area, counting how the candidates fall out for the report.
        /// </summary>
        private ChopTarget NearestStanding(List<WorkAnchor> anchors, int tier, ref ChopSearchCount counted, out float nearestAway)
        {
            ChopTarget best = null;
            float bestD = float.MaxValue;

            foreach (TreeBase tree in SceneObjectCache.Get<TreeBase>(0.75f))
            {
                if (tree == null || !tree.gameObject.activeInHierarchy) continue;
                // Each counter below counts only candidates that passed every earlier test.
                // ResolveChopBlock reads this funnel to name the step that stopped the search.
                counted.Seen++;
                if (!WorkArea.Contains(tree.transform.position, anchors)) continue;
                counted.InArea++;
                if (tree.m_minToolTier > tier) continue;
                counted.TierOk++;
                if (!MaterialFilters.Allowed(Flags, MaterialFilters.TreeFlag(tree.gameObject))) continue;
                counted.AllowedOk++;
                if (!GivesWantedWood(tree.gameObject)) continue;
                counted.WantedOk++;
                if (IsSetAside(tree.gameObject.GetInstanceID()) || SettlementMarks.NeverCut(tree)) continue;
                counted.Usable++;

                // The built-on test runs only for trees nearer than the best so far, so BuiltOn
                // counts just those, not every tree with something built on it.
                float d = Vector3.Distance(transform.position, tree.transform.position);
                if (d >= bestD) continue;

                // A tree that is carrying something built on it is left standing.
                if (ChopTarget.CarriesSomethingBuilt(tree))
                {
                    counted.BuiltOn++;
                    continue;
                }
                best = new ChopTarget(tree);
                bestD = d;
            }
            counted.Nearest = Mathf.Min(counted.Nearest, bestD);
            nearestAway = bestD;
            return best;
        }

        /// <summary>
        /// Whether this tree yields any wood the settlement currently wants. With no list made, every tree does.
        /// </summary>
        private bool GivesWantedWood(GameObject what)
        {
            // WantedWoods never returns null, so when no wood is wanted only trees with no known
            // yields pass.
            if (_woodsForSearch == null) return true;
            string[] yields = TreeYields.Of(what);
            if (yields.Length == 0) return true;                       // unknown prefab: assume wood
            for (int i = 0; i < yields.Length; i++)
                if (_woodsForSearch.Contains(yields[i])) return true;  // any product wanted wants the tree
            return false;
        }

        /// <summary>
        /// Which wood names this settlement wants more of and has a store with room for. Without a named
        /// demand, plain wood and woods that are not vanilla are wanted.
        /// </summary>
        internal HashSet<string> WantedWoods()
        {
            // Wood names are compared exactly, case included.
            var wanted = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (string name in TreeYields.AllWoods())
            {
                bool demanded = SettlementProduction.WantsMore(this, name, out bool named);
                // With a named demand, only woods that are demanded pass. Without one, a vanilla
                // wood passes only if it is "$item_wood", and any non-vanilla wood passes. Either
                // way the stores must have room for it.
                if ((named ? !demanded : name != "$item_wood" && TreeYields.IsVanillaWood(name)) || !StoresHaveRoomFor(name)) continue;
                wanted.Add(name);
            }
            return wanted;
        }

        // Records what blocked the chop search and logs how it came out.
        private void ReportChopSearch(ChopTarget found, SettlerController.ChopSearchCount counted, int anchors, int tier)
        {
            // If any log or stump counted, or a target was found, ResolveChopBlock is told that
            // timber exists.
            LastChopBlock = ResolveChopBlock(found != null || counted.Timber > 0, counted.Seen, counted.InArea,
                counted.TierOk, counted.AllowedOk, counted.WantedOk, counted.BuiltOn);
            // This is true only when the block was the axe's tier.
            LastSearchTierBlocked = LastChopBlock == SettlerController.ChopSearchBlock.TierTooLow;

            if (found == null)
            {
                Diagnostics.Log($"Innangard[lumber]: no target — logsOK={counted.Timber} " +
                                $"trees seen={counted.Seen} inArea={counted.InArea} " +
                                $"tierOK(axeTier={tier})={counted.TierOk} allowedOK={counted.AllowedOk} wantedOK={counted.WantedOk} " +
                                $"usable={counted.Usable} builtOn={counted.BuiltOn} anchors={anchors} [{LastChopBlock}]");
                return;
            }
            string kind = found.IsLog ? "LOG" : found.IsStump ? "STUMP" : "tree";
            Diagnostics.Log($"Innangard[lumber]: target {kind} at {counted.Nearest:0.0}m " +
                            $"(logsOK={counted.Timber}, anchors={anchors})");
        }

        private bool ScanDue(ref float last)
        {
            if (Time.time - last < 1f) return false;
            last = Time.time;
            return true;
        }

        /// <summary>
        /// Makes the next forage scan due at once instead of waiting out its interval.
        /// </summary>
        internal void ForceForageScan() => _lastForageScan = AskAgainNow;

        /// <summary>As ForceForageScan, for the prey scan.</summary>
        internal void ForcePreyScan() => _lastPreyScan = AskAgainNow;
    }
}
