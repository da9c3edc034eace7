/*
 * Gathers loose produce from the fields and picks ripe field crops, one errand step per Tick. The
 * searches, NearestFallenProduce and FindRipest, run during Tick's once-a-second search and set
 * _loose, or _ripe and _ripeField. Collect and Harvest then carry those errands forward on each
 * Tick until they finish or are dropped. Targets are held through GroundClaims, and candidates
 * taken by another farmer (TakenFrom) are passed over. A ripe crop whose path was blocked is
 * skipped for UnreachableFor seconds.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Jobs
{
    // Gathering what the fields dropped, and picking the ripe crops.
    internal sealed partial class FarmerJob : ISettlerJob
    {
        /// <summary>
        /// Only the item layer, so the queries see loose drops and not plants.
        /// </summary>
        static readonly int ItemLayer = LayerMask.GetMask("item");
        /// <summary>
        /// Static buffer for the non-allocating overlap queries, shared by every farmer and by
        /// GardenProduce. A query fills at most 256 colliders, and the contents hold only until the
        /// next query.
        /// </summary>
        static readonly Collider[] DropHits = new Collider[256];
        /// <summary>
        /// Static cache, shared by every farmer, of FamilyDrops per configured crop.
        /// </summary>
        static readonly Dictionary<CropKind, HashSet<string>> DropFamilies = new();

        bool Collect(SettlerController s, List<FarmMarker> harvestable)
        {
            // With no loose target there is nothing to gather, and Tick moves on to its next step.
            if (_loose == null) return false;
            // Garden produce was found by its own sweep; field produce must
            // still lie in one of the fields.
            if (!_looseFromGarden && !IsFieldProduce(_loose, harvestable)) { _loose = null; return false; }
            var position = _loose.transform.position;
            // If GroundClaims will not hold the item for this farmer, the errand is dropped.
            if (!GroundClaims.Hold(_loose, s, s.DistanceTo3D(position))) { _loose = null; return false; }
            // Within PickupReach the item is picked up at once. Setting _searchAt to 0 lets the
            // next Tick search again without waiting.
            if (s.DistanceTo3D(position) <= PickupReach)
            {
                s.Hold();
                // The claim is released before the pickup.
                GroundClaims.Release(_loose, s);
                s.TryPickup(_loose, true);
                _loose = null;
                _searchAt = 0f;
                return true;
            }
            // Arrived but still out of reach: an item no walk will get to.
            if (s.ArrivedOnTheFlat(position, DrawerApproach))
            {
                // An item that cannot be reached is blacklisted on the settler, and the next
                // search waits SearchEvery seconds.
                s.BlacklistDrop(_loose);
                _loose = null;
                _searchAt = UnityEngine.Time.time + SearchEvery;
                return false;
            }
            // The farmer runs when more than 8 away and walks otherwise.
            s.GoTo(position, DrawerApproach, run: s.DistanceTo(position) > 8f, SettlerWork.TargetKind.Field);
            // A blocked path is handled the same way as arriving without reach: blacklist the item
            // and pause the search.
            if (s.Ai.PathBlocked)
            {
                s.BlacklistDrop(_loose);
                _loose = null;
                _searchAt = UnityEngine.Time.time + SearchEvery;
                return false;
            }
            s.SetStatus("$inn_doing_farmer_collect");
            return true;
        }

        /// <summary>
        /// Carries the ripe-crop errand one step: it checks that the errand is still wanted, walks
        /// within HarvestReach, then picks. It returns false only when the errand was dropped.
        /// </summary>
        bool Harvest(SettlerController s)
        {
            if (_ripe == null) return false;
            // All of this is checked again each Tick, because the field, the permissions or the
            // plant can change during the walk. The field must be valid and enabled, its crop
            // allowed, and the pickable active, unpicked, pickable, of the field's cycle family
            // and still inside the field.
            bool stillWanted = _ripeField != null && _ripeField.IsValid &&
                s.FarmerCanHarvest &&
                s.FarmerMarkerEnabled(_ripeField) &&
                s.FarmerCropEnabled(_ripeField.Crop) &&
                _ripe.gameObject.activeInHierarchy &&
                !_ripe.GetPicked() &&
                _ripe.CanBePicked() &&
                IsSameCropFamily(_ripe, _ripeField.Crop) &&
                InField(_ripeField, _ripe.transform.position);
            if (!stillWanted)
            {
                ForgetHarvestErrand();
                return false;
            }
            var where = _ripe.transform.position;
            if (!GroundClaims.Hold(_ripe, s, s.DistanceTo3D(where)))
            {
                ForgetHarvestErrand();
                return false;
            }
            if (s.DistanceTo(where) > HarvestReach)
            {
                s.GoTo(where, 1.4f, run: s.DistanceTo(where) > 8f, SettlerWork.TargetKind.Field);
                if (s.Ai.PathBlocked)
                {
                    // A blocked path marks the crop unreachable for UnreachableFor seconds, so
                    // FindRipest passes over it.
                    CouldNotReach(_ripe.gameObject);
                    ForgetHarvestErrand();
                    return false;
                }
                s.SetStatus("$inn_doing_farmer_move_harvest");
                return true;
            }
            s.Hold();
            // The errand ends whether PickHarvest succeeds or not. Only a successful pick updates
            // the index, wears nothing and earns skill.
            if (s.PickHarvest(_ripe))
            {
                FieldHarvestIndex.Picked(_ripeField, _ripe);
                s.PlayInteractionGesture();
                s.Cues.Line(SettlerRole.Farmer, "a crop lifted");
                // Cached stock answers are dropped so the next survey counts the new produce.
                ForgetStockAnswers();
                s.GainWorkSkill(1f);
            }
            ForgetHarvestErrand();
            // A short pause comes before the next search, and _plantSearchAt set to 0 lets
            // planting be looked for without its usual wait.
            _searchAt = UnityEngine.Time.time + PauseAfterHarvest;
            _plantSearchAt = 0f;
            s.SetStatus("$inn_doing_farmer_harvest");
            return true;
        }

        /// <summary>
        /// Finds the nearest loose drop of any field's cycle family within the field's column,
        /// widened by BouncedOverTheEdge. The drop must not be set aside or taken by another
        /// farmer, and its whole stack must fit the farmer's inventory. This function does not
        /// claim the drop; Collect does.
        /// </summary>
        static ItemDrop NearestFallenProduce(SettlerController s, List<FarmMarker> harvestable)
        {
            ItemDrop nearest = null;
            float nearestDistance = float.MaxValue;
            if (s.Inv == null) return null;
            foreach (var field in harvestable)
            {
                if (field?.Crop == null) continue;
                Column(field, BouncedOverTheEdge, out var bottom, out var top, out float reach);
                int hits = Physics.OverlapCapsuleNonAlloc(bottom, top, reach, DropHits, ItemLayer);
                for (int i = 0; i < hits; i++)
                {
                    var hit = DropHits[i];
                    if (hit == null) continue;
                    var body = hit.attachedRigidbody;
                    // The ItemDrop sits on the rigidbody's object when there is one, and otherwise
                    // on the collider's own object.
                    var drop = body != null ? body.GetComponent<ItemDrop>() : hit.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    float distance = s.DistanceTo3D(drop.transform.position);
                    // Distance is checked first, so the costlier tests run only for candidates
                    // nearer than the best found so far.
                    if (distance >= nearestDistance ||
                        !IsFieldProduce(drop, harvestable) ||
                        s.IsSetAside(drop.gameObject.GetInstanceID()) ||
                        GroundClaims.TakenFrom(drop, s, distance) ||
                        !s.Inv.CanAddItem(drop.m_itemData, drop.m_itemData.m_stack)) continue;
                    nearest = drop;
                    nearestDistance = distance;
                }
            }
            return nearest;
        }

        // Any half of the field's crop cycle is produce of the field.
        static bool IsFieldProduce(ItemDrop drop, List<FarmMarker> harvestable)
        {
            // A drop that LiesLoose rejects is never field produce.
            if (!SettlerController.LiesLoose(drop)) return false;
            string name = null;
            for (int i = 0; i < harvestable.Count; i++)
            {
                var f = harvestable[i];
                if (f?.Crop == null || !InField(f, drop.transform.position, BouncedOverTheEdge)) continue;
                // The name is worked out lazily, and only once some field's widened column holds
                // the drop. The drop prefab's name is preferred to the scene object's name.
                name ??= CropCatalog.CleanPrefabName(
                    drop.m_itemData.m_dropPrefab != null
                        ? drop.m_itemData.m_dropPrefab.name
                        : drop.gameObject.name);
                // The drop counts as produce as soon as any field containing it lists the name
                // among its family's drops.
                if (FamilyDrops(f.Crop).Contains(name)) return true;
            }
            return false;
        }

        /// <summary>
        /// Gathers the drop prefabs of every catalog crop in the configured crop's cycle and stores
        /// the set in DropFamilies for later calls.
        /// </summary>
        static HashSet<string> FamilyDrops(CropKind configured)
        {
            if (DropFamilies.TryGetValue(configured, out var drops)) return drops;
            drops = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var crop in CropCatalog.All())
            {
                if (CropCatalog.IsCycleCrop(configured, crop)) drops.UnionWith(crop.DropPrefabs);
            }
            DropFamilies[configured] = drops;
            return drops;
        }

        /// <summary>
        /// Scans the ripe lists of all harvestable fields for the nearest pickable that has not
        /// been unreachable lately, is not taken by another farmer, and is not forbidden by the
        /// keep-out anchors. The winner is claimed. The counters serve only the diagnostic line.
        /// </summary>
        void FindRipest(SettlerController s, List<FarmMarker> harvestable, out Pickable nearest, out FarmMarker itsField)
        {
            nearest = null;
            itsField = null;
            float nearestDistance = float.MaxValue;
            List<WorkAnchor> keepOut = null;
            int ripe = 0;
            int unreachable = 0;
            int claimed = 0;
            int forbidden = 0;
            foreach (var field in harvestable)
            {
                if (field?.Crop == null) continue;
                var ripeHere = FieldHarvestIndex.RipeIn(field);
                ripe += ripeHere.Count;
                for (int i = 0; i < ripeHere.Count; i++)
                {
                    var pickable = ripeHere[i];
                    float distance = s.DistanceTo3D(pickable.transform.position);
                    if (CannotReachLately(pickable.gameObject))
                    {
                        unreachable++;
                    }
                    else if (GroundClaims.TakenFrom(pickable, s, distance))
                    {
                        claimed++;
                    }
                    else
                    {
                        // Keep-out anchors are fetched lazily, once a candidate has passed the
                        // cheaper checks.
                        keepOut ??= KeepOut(s);
                        if (WorkArea.Forbidden(pickable.transform.position, keepOut))
                        {
                            forbidden++;
                        }
                        else if (distance < nearestDistance)
                        {
                            nearest = pickable;
                            itsField = field;
                            nearestDistance = distance;
                        }
                    }
                }
            }
            if (nearest != null)
            {
                GroundClaims.Hold(nearest, s, nearestDistance);
                return;
            }
            // When ripe crops existed but none was chosen, a throttled diagnostic line says how
            // many fell to each reason.
            if (ripe > 0 && Diagnostics.Enabled && UnityEngine.Time.time >= _nextPassedOverReport)
            {
                _nextPassedOverReport = UnityEngine.Time.time + BadPlantSpotFor;
                Diagnostics.Log($"Innangard[farm]: {s.PanelName} picked none of {ripe} ripe crop(s) in " +
                    $"{harvestable.Count} field(s) - {unreachable} with no way to them lately, " +
                    $"{claimed} another farmer's, {forbidden} inside a keep-out circle");
            }
        }

        /// <summary>
        /// Remembers an object as unreachable until UnreachableFor seconds from now. Past 64
        /// entries the whole map is emptied, which drops entries that have not yet expired as well.
        /// </summary>
        void CouldNotReach(GameObject what)
        {
            if (what == null) return;
            if (_unreachableUntil.Count > 64) _unreachableUntil.Clear();
            _unreachableUntil[what.GetInstanceID()] = UnityEngine.Time.time + UnreachableFor;
        }

        bool CannotReachLately(GameObject what)
        {
            // The Count check skips the lookup when nothing is recorded. An entry only blocks
            // until its time passes.
            return _unreachableUntil.Count > 0 &&
                _unreachableUntil.TryGetValue(what.GetInstanceID(), out float until) &&
                UnityEngine.Time.time < until;
        }

        void ForgetHarvestErrand()
        {
            // The claim is released under _who, the settler recorded by Enter and Tick.
            if (_ripe != null && _who != null) GroundClaims.Release(_ripe, _who);
            _ripe = null;
            _ripeField = null;
        }

        /// <summary>
        /// Per-frame cache for Held, keyed by item name. _heldAt holds the Time.time it belongs to,
        /// or -1 before the first read.
        /// </summary>
        readonly Dictionary<string, int> _heldNow = [];
        float _heldAt = -1f;
    }
}
