/*
 * Handles a settler's death and return. A cargo tombstone holds what it carried, and a replacement
 * settler object inherits its persisted state, keeps only its equipment, and stays hidden until a
 * respawn deadline in its ZDO passes. While hidden, the enabled state of renderers, colliders, AI
 * and body is saved and disabled; MaintainRespawn restores it and places the settler beside the
 * Frithstone once the deadline is reached. Afterwards the settler may walk to the nearest guard of
 * its settlement to report where it fell, and recover items from its own grave or from abandoned
 * settler graves. Grave recovery is throttled through NextGraveCheck, GraveWalkSince and
 * GraveGiveUpUntil, which TryRecoverGrave, WalkToGrave, EmptyGrave and ForgetGrave all read and
 * push forward.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Splatform;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Innangard
{
    internal sealed class SettlerPresence
    {
        /// <summary>
        /// Horizontal distance from Home beyond which a recorded grave is forgotten instead of
        /// sought.
        /// </summary>
        private const float GraveRecoveryRange = 64f;
        /// <summary>
        /// Horizontal radius around the recorded grave position in which a settler tombstone is
        /// taken as this settler's grave when lookup by id fails.
        /// </summary>
        private const float GraveIsHere = 4f;
        /// <summary>
        /// Seconds of walking allowed before the grave is left alone; GraveUnreachableRest is the
        /// rest that follows, 240 s, logged as 4 minutes.
        /// </summary>
        private const float GraveWalkPatience = 45f;
        private const float GraveUnreachableRest = 240f;
        /// <summary>
        /// Seconds allowed to reach a guard with a report; also reused as the minimum gap between
        /// "found by position" log lines.
        /// </summary>
        private const float ReportPatience = 60f;
        private const float WithinEarshotOfAGuard = 3f;
        /// <summary>
        /// ZDO bool set on tombstones created for settlers, checked first by IsSettlerGrave so no
        /// name matching is needed for them.
        /// </summary>
        internal const string SettlerGraveKey = "inn_settler_grave";

        private readonly SettlerController _settler;
        /// <summary>
        /// True from EnterRespawnDormancy until Reappear; capturing twice would record the
        /// already-disabled states and Reappear would then leave everything off.
        /// </summary>
        private bool _respawnHidden;
        /// <summary>
        /// Original enabled flags keyed by component, written back by Reappear; renderers found
        /// later by the sweep are added as enabled.
        /// </summary>
        private Dictionary<Renderer, bool> _hiddenRenderers;
        private Dictionary<Collider, bool> _hiddenColliders;
        private bool _aiWasEnabled;
        private bool _bodyWasEnabled;
        private bool _bodyWasKinematic;
        /// <summary>
        /// Time.time before which SweepDormantRenderers skips its rescan.
        /// </summary>
        private float _nextDormantSweep;
        /// <summary>
        /// Set to the replacement settler's ZDO by TryCreateRespawnReplacement.
        /// </summary>
        internal ZDO PendingRespawnZdo;
        /// <summary>
        /// Time.time before which TryRecoverGrave returns false at once.
        /// </summary>
        internal float NextGraveCheck;
        internal float GraveGiveUpUntil;
        /// <summary>
        /// Time.time when the current walk to the grave started; zero means no walk is being timed.
        /// </summary>
        internal float GraveWalkSince;
        /// <summary>
        /// Deadline for delivering a report; zero means no report timer is running.
        /// </summary>
        private float _reportGiveUpAt;
        private float _nextGraveByPositionReport;

        internal SettlerPresence(SettlerController settler)
        {
            _settler = settler;
        }

        /// <summary>
        /// Converts the remaining ticks (100 ns each) to whole seconds, rounded up and clamped at
        /// zero, then formats mm:ss. Example: 905,000,000 ticks left is 90.5 s, rounded to 91,
        /// shown as "01:31". Minutes are not capped, so an hour shows "60:00".
        /// </summary>
        internal static string FormatRespawnStatus(long deadline)
        {
            int remaining = (int)Math.Ceiling(Math.Max(0L, deadline - DateTime.UtcNow.Ticks) / 10000000.0);
            string clock = string.Format("{0:00}:{1:00}", remaining / 60, remaining % 60);
            return string.Format(Localization.instance.Localize("$inn_doing_back_in"), clock);
        }

        /// <summary>
        /// A null ZDO gives an empty string; otherwise the deadline and away kind are read with
        /// defaults of zero.
        /// </summary>
        internal static string FormatAwayStatus(ZDO zdo)
        {
            if (zdo == null)
            {
                return string.Empty;
            }
            return FormatAwayStatus(zdo.GetLong("inn_respawn_at", 0L), zdo.GetInt("inn_away_kind", 0));
        }

        /// <summary>
        /// Expedition, Migrating and Fallen each use their own localized template with the same
        /// mm:ss countdown; any other kind, including zero, falls back to the respawn text.
        /// </summary>
        internal static string FormatAwayStatus(long deadline, int awayKind)
        {
            string key;
            switch ((Utangard.Away)awayKind)
            {
                case Utangard.Away.Expedition:
                    key = "$inn_doing_on_expedition";
                    break;
                case Utangard.Away.Migrating:
                    key = "$inn_doing_migrating";
                    break;
                case Utangard.Away.Fallen:
                    key = "$inn_doing_fallen";
                    break;
                default:
                    return FormatRespawnStatus(deadline);
            }
            int remaining = (int)Math.Ceiling(Math.Max(0L, deadline - DateTime.UtcNow.Ticks) / 10000000.0);
            return string.Format(Localization.instance.Localize(key), string.Format("{0:00}:{1:00}", remaining / 60, remaining % 60));
        }

        /// <summary>
        /// Keeps the settler hidden while respawning and releases it once the stored deadline is
        /// reached. Each call reapplies dormancy (a no-op once hidden) and runs the throttled
        /// renderer sweep before checking the deadline, so nothing can reappear during the wait. On
        /// release it moves, shows, fully heals and clears the respawn fields, resets the away kind
        /// and sets a returned status.
        /// </summary>
        internal void MaintainRespawn()
        {
            EnterRespawnDormancy();
            SweepDormantRenderers();
            SettlerPersistence state = SettlerPersistence.Of(_settler._nview.GetZDO());
            long deadline = state.RespawnAt;
            // Waits while the deadline is in the future, and also while a container exists that is
            // not yet Bound.
            if (deadline > DateTime.UtcNow.Ticks || (_settler._container != null && !_settler._container.Bound))
            {
                return;
            }
            // Home offset by BesideTheFrithstone: 2.2 along world right and 0.5 up.
            PlaceAt(_settler.Home + BesideTheFrithstone);
            Reappear();
            if (_settler._body != null)
            {
                _settler._body.SetHealth(_settler._body.GetMaxHealth());
            }
            state = SettlerPersistence.Of(_settler._nview.GetZDO());
            state.Respawning = false;
            state.RespawnAt = 0L;
            // Away kind zero makes FormatAwayStatus fall back to the plain respawn text.
            _settler._nview.GetZDO().Set("inn_away_kind", 0);
            _settler._equipmentNormalized = false;
            _settler.SetStatus("$inn_doing_back_again");
            Diagnostics.Log($"Innangard[respawn]: {_settler.PanelName} returned at the Frithstone");
        }

        /// <summary>
        /// Moves the transform, the ZDO and the rigidbody together so all three agree on the new
        /// spot. Velocity is zeroed only on a non-kinematic body, as kinematic bodies are not
        /// driven by velocity.
        /// </summary>
        private void PlaceAt(Vector3 position)
        {
            _settler.transform.position = position;
            _settler._nview.GetZDO().SetPosition(position);
            Character body = _settler._body;
            if (!(body == null) && !(body.m_body == null))
            {
                body.m_body.position = position;
                if (!body.m_body.isKinematic)
                {
                    body.m_body.linearVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Saves and disables every renderer and collider under the settler, including inactive
        /// ones, then the AI and the Character. The rigidbody's velocity is zeroed before it is
        /// made kinematic so it cannot drift or fall while hidden. The _respawnHidden check makes
        /// repeated calls harmless.
        /// </summary>
        internal void EnterRespawnDormancy()
        {
            if (!_respawnHidden)
            {
                _hiddenRenderers = _settler.GetComponentsInChildren<Renderer>(true).ToDictionary((Renderer renderer) => renderer, (Renderer renderer) => renderer.enabled);
                _hiddenColliders = _settler.GetComponentsInChildren<Collider>(true).ToDictionary((Collider collider) => collider, (Collider collider) => collider.enabled);
                foreach (Renderer renderer in _hiddenRenderers.Keys)
                {
                    renderer.enabled = false;
                }
                foreach (Collider collider in _hiddenColliders.Keys)
                {
                    collider.enabled = false;
                }
                if (_settler._ai != null)
                {
                    _aiWasEnabled = _settler._ai.enabled;
                    _settler._ai.enabled = false;
                }
                Character body = _settler._body;
                if (!(body == null) && !(body.m_body == null))
                {
                    _bodyWasEnabled = _settler._body.enabled;
                    // Kinematic state is saved before being forced on, so Reappear can restore a
                    // body that was dynamic.
                    _bodyWasKinematic = body.m_body.isKinematic;
                    if (!body.m_body.isKinematic)
                    {
                        body.m_body.linearVelocity = Vector3.zero;
                    }
                    body.m_body.isKinematic = true;
                    _settler._body.enabled = false;
                }
                _respawnHidden = true;
            }
        }

        /// <summary>
        /// At most every 0.5 s, rescans child renderers and turns off any that became enabled
        /// during dormancy. Renderers not seen before are recorded as originally enabled, so
        /// Reappear switches them on.
        /// </summary>
        private void SweepDormantRenderers()
        {
            if (!_respawnHidden || _hiddenRenderers == null || Time.time < _nextDormantSweep)
            {
                return;
            }
            // Throttle: the next rescan is allowed 0.5 s from now.
            _nextDormantSweep = Time.time + 0.5f;
            foreach (Renderer renderer in _settler.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer == null) && renderer.enabled)
                {
                    if (!_hiddenRenderers.ContainsKey(renderer))
                    {
                        _hiddenRenderers[renderer] = true;
                    }
                    renderer.enabled = false;
                }
            }
        }

        /// <summary>
        /// Writes back each recorded flag, skipping components that were destroyed meanwhile, and
        /// restores AI, Character and kinematic state only if dormancy was entered.
        /// </summary>
        private void Reappear()
        {
            if (_respawnHidden)
            {
                foreach (KeyValuePair<Renderer, bool> hiddenRenderer in _hiddenRenderers)
                {
                    if (hiddenRenderer.Key != null)
                    {
                        hiddenRenderer.Key.enabled = hiddenRenderer.Value;
                    }
                }
                foreach (KeyValuePair<Collider, bool> hiddenCollider in _hiddenColliders)
                {
                    if (hiddenCollider.Key != null)
                    {
                        hiddenCollider.Key.enabled = hiddenCollider.Value;
                    }
                }
                if (_settler._ai != null)
                {
                    _settler._ai.enabled = _aiWasEnabled;
                }
                Character body = _settler._body;
                if (!(body == null) && !(body.m_body == null))
                {
                    body.m_body.isKinematic = _bodyWasKinematic;
                    _settler._body.enabled = _bodyWasEnabled;
                }
                _respawnHidden = false;
            }
        }

        /// <summary>
        /// Spawns a Player_tombstone at the body's centre point, or 0.7 above the transform when
        /// there is no body, and fills it with copies of the cargo. Returns true with ZDOID.None
        /// and a zero position when there is no cargo, so callers can tell "nothing to bury" from
        /// failure. Any failure, including an exception, removes the partly built grave and returns
        /// false.
        /// </summary>
        internal bool TryCreateDeathCargoGrave(IReadOnlyCollection<ItemDrop.ItemData> cargoItems, out ZDOID graveId, out Vector3 gravePosition)
        {
            graveId = ZDOID.None;
            gravePosition = Vector3.zero;
            if (cargoItems == null || cargoItems.Count == 0)
            {
                return true;
            }
            GameObject graveObject = null;
            try
            {
                GameObject prefab = PrefabManager.Instance?.GetPrefab("Player_tombstone");
                if (prefab == null)
                {
                    return false;
                }
                Vector3 position = ((_settler._body != null) ? _settler._body.GetCenterPoint() : (_settler.transform.position + Vector3.up * 0.7f));
                graveObject = Object.Instantiate<GameObject>(prefab, position, _settler.transform.rotation);
                TombStone tombStone = graveObject?.GetComponent<TombStone>();
                Container container = graveObject?.GetComponent<Container>();
                ZNetView view = graveObject?.GetComponent<ZNetView>();
                Inventory inventory = container?.GetInventory();
                // The grave needs all four components and a valid, locally owned view; otherwise
                // it is torn down at once rather than left half-made.
                if (tombStone == null || container == null || inventory == null || view == null || !view.IsValid() || !view.IsOwner())
                {
                    DestroyDeathGrave(graveObject);
                    return false;
                }
                foreach (ItemDrop.ItemData cargoItem in cargoItems)
                {
                    // Clones go into the grave with the equipped flag cleared and cargo marks
                    // stripped; the settler's own item objects are not moved.
                    ItemDrop.ItemData itemData = cargoItem.Clone();
                    itemData.m_equipped = false;
                    SettlerController.StripCargoMarks(itemData);
                    // Tries the item's original grid slot first, then any free slot; if neither
                    // works the whole grave is discarded, so cargo is buried all or not at all.
                    if (!inventory.AddItem(itemData, itemData.m_gridPos) && !inventory.AddItem(itemData))
                    {
                        DestroyDeathGrave(graveObject);
                        return false;
                    }
                }
                tombStone.Setup(_settler.PanelName, _settler.OwnerId);
                // The mark lets IsSettlerGrave recognise this tombstone without relying on the
                // owner name passed to Setup.
                MarkSettlerGrave(view);
                container.Save();
                graveId = view.GetZDO().m_uid;
                gravePosition = position;
                return true;
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning("Innangard: could not create " + _settler.PanelName + "'s cargo grave: " + e.Message);
                DestroyDeathGrave(graveObject);
                return false;
            }
        }

        /// <summary>
        /// Uses a networked destroy when the view is valid and locally owned, otherwise destroys
        /// only the local GameObject.
        /// </summary>
        private static void DestroyDeathGrave(GameObject graveObject)
        {
            if (graveObject == null)
            {
                return;
            }
            ZNetView view = graveObject.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                view.Destroy();
            }
            else
            {
                Object.Destroy(graveObject);
            }
        }

        /// <summary>
        /// Item types a settler keeps across respawn; every other type, such as materials or
        /// consumables, and a null item return false.
        /// </summary>
        internal static bool IsRespawnEquipment(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return false;
            }
            ItemDrop.ItemData.ItemType itemType = item.m_shared.m_itemType;
            switch (itemType)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.Hands:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.Utility:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                case ItemDrop.ItemData.ItemType.Trinket:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Copies clones of equipment items into a scratch inventory the size of the settler's, or
        /// 8 by 4 when it has none, and returns it as a base64 ZPackage. Each item keeps its grid
        /// position; when AddItem at that slot returns false the item is neither saved nor counted
        /// in retainedCount.
        /// </summary>
        internal string SerializeRespawnEquipment(out int retainedCount)
        {
            int w = ((_settler._inv != null) ? _settler._inv.GetWidth() : 8);
            int h = ((_settler._inv != null) ? _settler._inv.GetHeight() : 4);
            Inventory inventory = new Inventory("Innangard respawn", null, w, h);
            retainedCount = 0;
            if (_settler._inv != null)
            {
                foreach (ItemDrop.ItemData item in _settler._inv.GetAllItems().Where(IsRespawnEquipment))
                {
                    ItemDrop.ItemData itemData = item.Clone();
                    if (inventory.AddItem(itemData, itemData.m_gridPos))
                    {
                        retainedCount++;
                    }
                }
            }
            ZPackage package = new ZPackage();
            inventory.Save(package);
            return package.GetBase64();
        }

        /// <summary>
        /// Spawns a fresh settler object beside the Frithstone to stand in for the dead one. It
        /// inherits state from the current ZDO, gets the serialized equipment both as stored item
        /// data and in its live inventory, and enters dormancy straight away so it stays hidden
        /// until MaintainRespawn releases it. Returns false, destroying any spawned object, when
        /// the prefab is missing or the new view or controller is unusable.
        /// </summary>
        internal bool TryCreateRespawnReplacement(string inventoryData)
        {
            GameObject prefab = PrefabManager.Instance?.GetPrefab("Innangard_Settler");
            if (prefab == null)
            {
                return false;
            }
            Vector3 home = _settler.Home;
            Vector3 spawnPosition = home + BesideTheFrithstone;
            GameObject replacement = Object.Instantiate<GameObject>(prefab, spawnPosition, _settler.transform.rotation);
            ZNetView view = replacement?.GetComponent<ZNetView>();
            SettlerController replacementController = replacement?.GetComponent<SettlerController>();
            if (view == null || !view.IsValid() || replacementController == null)
            {
                if (replacement != null)
                {
                    Object.Destroy(replacement);
                }
                return false;
            }
            ZDO oldZdo = _settler._nview.GetZDO();
            ZDO newZdo = view.GetZDO();
            Inherit(oldZdo, newZdo, home);
            newZdo.Set(ZDOVars.s_items, inventoryData);
            SettlerPersistence state = SettlerPersistence.Of(newZdo);
            // Deadline is RespawnMinutes with a floor of one: a setting of 0 or -3 gives 1 minute,
            // 5 gives 5 minutes.
            state.RespawnAt = DateTime.UtcNow.AddMinutes((float)Mathf.Max(1, InnConfig.RespawnMinutes.Value)).Ticks;
            state.Respawning = true;
            // For a home matching Utangard.HomeIs, the deadline becomes Utangard.DeathSeconds()
            // from now and the same value is passed to Utangard.Fell.
            if (Utangard.HomeIs(home))
            {
                double seconds = Utangard.DeathSeconds();
                state.RespawnAt = DateTime.UtcNow.AddSeconds(seconds).Ticks;
                Utangard.Fell(newZdo, seconds);
            }
            newZdo.SetPosition(spawnPosition);
            if (replacementController._inv != null)
            {
                replacementController._inv.Load(new ZPackage(inventoryData));
            }
            replacementController.Presence.EnterRespawnDormancy();
            PendingRespawnZdo = newZdo;
            return true;
        }

        /// <summary>
        /// Builds the new ZDO from the old one and the live controller. SettlerSkills.Flush runs
        /// first, so skill floats copied below are read from oldZdo after the flush. Identity,
        /// role, flags and work settings come from the controller; markers, shifts, rounds, radius
        /// and combat modes come from the old ZDO. Workstation, bed and follower target are cleared
        /// and the follower wait position is set to home.
        /// </summary>
        private void Inherit(ZDO oldZdo, ZDO newZdo, Vector3 home)
        {
            SettlerSkills.Flush(oldZdo);
            SettlerPersistence from = SettlerPersistence.Of(oldZdo);
            SettlerPersistence to = SettlerPersistence.Of(newZdo);
            to.OwnerId = _settler.OwnerId;
            to.Home = home;
            to.Name = _settler.DisplayName;
            to.Identity = _settler.StableIdentity;
            to.Role = (int)_settler.Role;
            to.Flags = (int)_settler.Flags;
            to.CaretakerDuties = (int)_settler.EnabledCaretakerDuties;
            to.LumberjackMode = (int)_settler.LumberjackMode;
            to.FarmerCrops = _settler.FarmerCropPermissions;
            to.FarmerMode = (int)_settler.FarmerMode;
            to.FarmerMarkersConfigured = _settler.FarmerMarkersConfigured;
            to.FarmerMarkers = from.FarmerMarkers;
            newZdo.Set("inn_farmer_markers_id", oldZdo.GetString("inn_farmer_markers_id", string.Empty));
            to.FarmerStockTargets = _settler.FarmerStockTargets;
            to.GuardShiftStart = from.GuardShiftStart;
            to.GuardShiftEnd = from.GuardShiftEnd;
            to.GuardShiftSet = from.GuardShiftSet;
            to.GuardRoundConfigured = from.GuardRoundConfigured;
            to.GuardRound = from.GuardRound;
            to.FollowerCombatMode = from.FollowerCombatMode;
            to.Radius = from.Radius;
            // One skill float per SettlerRole value, plus the combat skill.
            SettlerRole[] values = (SettlerRole[])Enum.GetValues(typeof(SettlerRole));
            foreach (SettlerRole role in values)
            {
                CopyFloat(oldZdo, newZdo, SettlerSkills.Key(role));
            }
            CopyFloat(oldZdo, newZdo, "inn_skill_combat");
            // A zero trait is not copied, so the new ZDO keeps whatever trait it already had.
            if (from.Trait != 0)
            {
                to.Trait = from.Trait;
            }
            to.WeaponMode = from.WeaponMode;
            to.Workstation = ZDOID.None;
            to.Bed = ZDOID.None;
            to.FollowerTarget = 0L;
            to.FollowerTargetName = string.Empty;
            to.FollowerMode = 0;
            to.FollowerWaitPosition = home;
            SettlerLook.CopyAppearanceState(oldZdo, newZdo);
            StorageLink.CopyAssignment(oldZdo, newZdo);
            SettlerController.CopyNeedsState(oldZdo, newZdo);
        }

        /// <summary>
        /// Copies only positive values; zero or negative leaves the key unset on the target.
        /// </summary>
        private static void CopyFloat(ZDO from, ZDO to, string key)
        {
            float value = from.GetFloat(key, 0f);
            if (value > 0f)
            {
                to.Set(key, value);
            }
        }

        /// <summary>
        /// Walks to the nearest guard of the same settlement and reports where the settler fell.
        /// Returns true while walking or on delivery, and false when there is nothing to report or
        /// the report is dropped. The 60 s timer starts on the first call with an incident; no
        /// guard, or the timer running out, clears the incident.
        /// </summary>
        internal bool TryReportIncident()
        {
            if (!_settler.Valid)
            {
                return false;
            }
            ZDO zdo = _settler._nview.GetZDO();
            SettlerPersistence state = SettlerPersistence.Of(zdo);
            Vector3 fellAt = state.FellAt;
            // A FellAt within 1 unit of the world origin counts as no incident, matching the
            // Vector3.zero written when a report is cleared.
            if (fellAt.sqrMagnitude <= 1f)
            {
                return false;
            }
            if (_reportGiveUpAt <= 0f)
            {
                _reportGiveUpAt = Time.time + ReportPatience;
            }
            SettlerController guard = NearestGuard();
            if (guard == null || Time.time > _reportGiveUpAt)
            {
                ForgetIncident((guard == null) ? "there is no guard in the settlement to tell" : "it could not get to a guard");
                return false;
            }
            if (_settler.DistanceTo(guard.Position) > WithinEarshotOfAGuard)
            {
                _settler.SetStatus("$inn_doing_report_incident");
                _settler.GoTo(guard.Position, 2.4f, true, SettlerWork.TargetKind.WorkTarget);
                // A blocked path drops the incident but still returns true for this call.
                if (_settler._ai.PathBlocked)
                {
                    ForgetIncident("it could not reach " + guard.PanelName);
                }
                return true;
            }
            _settler.Hold();
            _settler.FaceTowards(guard.Position);
            _settler.SetStatus("$inn_doing_report_incident");
            _settler.Company.PublishSocialLine(IncidentLine());
            // Integer Random.Range excludes its upper bound, so the guard's answer uses suffix 1
            // or 2.
            guard.Company.PublishSocialLine("$inn_line_watch_answer_" + UnityEngine.Random.Range(1, 3));
            // Raises the watch call with the settlement's home, owner and fall position, then
            // clears FellAt and the timer so the report is made once.
            SettlementWatchCall.Raise(_settler.Home, _settler.OwnerId, fellAt, _settler.PanelName);
            state = SettlerPersistence.Of(zdo);
            state.FellAt = Vector3.zero;
            _reportGiveUpAt = 0f;
            return true;
        }

        private static string IncidentLine()
        {
            // Suffix is 1, 2 or 3.
            return "$inn_line_report_killed_" + UnityEngine.Random.Range(1, 4);
        }

        /// <summary>
        /// Clears the incident and its timer, and logs the reason.
        /// </summary>
        private void ForgetIncident(string why)
        {
            SettlerPersistence state = SettlerPersistence.Of(_settler._nview.GetZDO());
            state.FellAt = Vector3.zero;
            _reportGiveUpAt = 0f;
            Diagnostics.Log("Innangard[watch]: " + _settler.PanelName + " gave up reporting where it was killed - " + why);
        }

        /// <summary>
        /// Picks the closest other valid, non-respawning guard whose Home is within 1 unit of this
        /// settler's Home; null if there is none.
        /// </summary>
        private SettlerController NearestGuard()
        {
            SettlerController result = null;
            float nearest = float.MaxValue;
            foreach (SettlerController instance in SettlerController.Instances)
            {
                if (!(instance == null) && !(instance == _settler) && instance.IsValidSettler && !instance.IsRespawning && instance.Role == SettlerRole.Guard && !(Vector3.Distance(instance.Home, _settler.Home) > 1f))
                {
                    float distance = _settler.DistanceTo(instance.Position);
                    if (distance < nearest)
                    {
                        nearest = distance;
                        result = instance;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Recovers items from the settler's own recorded grave. Returns false when throttled, when
        /// no grave is recorded, when it is too far from home (and so forgotten), or when it is not
        /// found (rechecked in 20 s). If the grave is out of reach, walking is delegated to
        /// WalkToGrave; once it is in reach the timers reset and EmptyGrave does the transfer.
        /// </summary>
        internal bool TryRecoverGrave()
        {
            if (!_settler.Valid || _settler._inv == null || Time.time < NextGraveCheck)
            {
                return false;
            }
            ZDO zdo = _settler._nview.GetZDO();
            ZDOID grave = SettlerPersistence.Of(zdo).Grave;
            if (grave == ZDOID.None)
            {
                return false;
            }
            // Falls back to Home when no grave position is stored.
            Vector3 gravePosition = SettlerPersistence.Of(zdo).GravePositionOr(_settler.Home);
            if (Utils.DistanceXZ(gravePosition, _settler.Home) > GraveRecoveryRange)
            {
                ForgetGrave("too far from home");
                return false;
            }
            // A grave not found by id or position is kept on record and retried after 20 s.
            Container container = FindGrave(grave, gravePosition);
            if (container == null)
            {
                NextGraveCheck = Time.time + 20f;
                return false;
            }
            if (!_settler.CanReachGrave(container.gameObject))
            {
                return WalkToGrave(container);
            }
            GraveGiveUpUntil = 0f;
            GraveWalkSince = 0f;
            _settler.Hold();
            _settler.SetStatus("$inn_status_recover_grave");
            return EmptyGrave(container);
        }

        /// <summary>
        /// Times the walk to an unreachable grave. Example: the walk starts at t=100; at t=146, 45
        /// s have passed, so it gives up until t=386 and rechecks from t=166. Each recheck before
        /// 386 only pushes the next check 20 s on. A blocked path gives a shorter 30 s rest.
        /// </summary>
        private bool WalkToGrave(Container grave)
        {
            if (Time.time < GraveGiveUpUntil)
            {
                NextGraveCheck = Time.time + 20f;
                return false;
            }
            if (GraveWalkSince <= 0f)
            {
                GraveWalkSince = Time.time;
            }
            else if (Time.time - GraveWalkSince > GraveWalkPatience)
            {
                GraveWalkSince = 0f;
                GraveGiveUpUntil = Time.time + GraveUnreachableRest;
                NextGraveCheck = Time.time + 20f;
                Vector3 position = grave.transform.position;
                Diagnostics.Log($"Innangard[grave]: {_settler.PanelName} could not get within reach of its grave at {position.x:0},{position.y:0},{position.z:0} in {GraveWalkPatience:0}s of walking ({_settler.DistanceTo(position):0.0}m off now); leaving it for {GraveUnreachableRest / 60f:0} minutes");
                return false;
            }
            _settler.ApproachStorage(grave.gameObject, false);
            if (_settler._ai.PathBlocked)
            {
                GraveWalkSince = 0f;
                GraveGiveUpUntil = Time.time + 30f;
                NextGraveCheck = Time.time + 20f;
                _settler.Hold();
                return false;
            }
            _settler.SetStatus("$inn_status_recover_grave");
            return true;
        }

        /// <summary>
        /// Claims the grave if needed and moves items one at a time into the settler's inventory,
        /// stopping at the first that does not fit. An emptied grave is destroyed, forgotten and
        /// recorded in the saga; otherwise another pass is due in 10 s. Always returns true.
        /// </summary>
        private bool EmptyGrave(Container grave)
        {
            if (!grave.m_nview.IsOwner())
            {
                grave.m_nview.ClaimOwnership();
            }
            Inventory inventory = grave.GetInventory();
            if (inventory == null)
            {
                ForgetGrave("grave has no inventory");
                return true;
            }
            int recovered = 0;
            // Iterates over a copy so RemoveItem does not change the collection being enumerated.
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (item != null)
                {
                    ItemDrop.ItemData itemData = item.Clone();
                    itemData.m_equipped = false;
                    // The clone is added before the original is removed, so a full inventory
                    // leaves the item in the grave rather than losing it.
                    if (!_settler._inv.AddItem(itemData))
                    {
                        break;
                    }
                    inventory.RemoveItem(item);
                    recovered++;
                }
            }
            grave.Save();
            if (recovered > 0)
            {
                Diagnostics.Log($"Innangard[grave]: {_settler.PanelName} recovered {recovered} item(s) " + "from its own grave");
            }
            if (inventory.NrOfItems() == 0)
            {
                DestroyDeathGrave(grave.gameObject);
                ForgetGrave("emptied");
                _settler.Saga.Record(SagaKind.RecoveredGrave, null, 0);
                _settler.SayMoment("grave");
            }
            else
            {
                NextGraveCheck = Time.time + 10f;
            }
            return true;
        }

        /// <summary>
        /// Scans cached containers for abandoned settler graves inside the settlement, skipping
        /// instance IDs in excluded. The comparison takes only strictly closer graves, so on a tie
        /// the first one found is kept.
        /// </summary>
        internal Container FindNearestAbandonedGrave(HashSet<int> excluded = null)
        {
            Container result = null;
            float nearest = float.MaxValue;
            foreach (Container item in SceneObjectCache.Get<Container>(1f))
            {
                if (excluded != null && excluded.Contains(item.GetInstanceID()))
                {
                    continue;
                }
                if (!IsAbandonedGrave(item) || !_settler.InSettlementArea(item.transform.position))
                {
                    continue;
                }
                float distance = _settler.DistanceTo(item.transform.position);
                if (!(distance >= nearest))
                {
                    nearest = distance;
                    result = item;
                }
            }
            return result;
        }

        /// <summary>
        /// Lets a caretaker empty any abandoned settler grave. Returns true when something was
        /// moved or the grave ended empty and was destroyed. Returns false when the grave is
        /// invalid, or when nothing fit while items remain, such as with a full inventory.
        /// </summary>
        internal bool TryRecoverAbandonedGrave(Container grave)
        {
            if (!_settler.Valid || _settler._inv == null || !IsAbandonedGrave(grave))
            {
                return false;
            }
            ZNetView view = grave.m_nview;
            if (view == null || !view.IsValid())
            {
                return false;
            }
            if (!view.IsOwner())
            {
                view.ClaimOwnership();
            }
            Inventory inventory = grave.GetInventory();
            // A grave with no inventory or no items is simply removed.
            if (inventory == null || inventory.NrOfItems() == 0)
            {
                DestroyDeathGrave(grave.gameObject);
                return true;
            }
            int recovered = 0;
            foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(inventory.GetAllItems()))
            {
                if (item != null)
                {
                    ItemDrop.ItemData itemData = item.Clone();
                    itemData.m_equipped = false;
                    if (!_settler._inv.AddItem(itemData))
                    {
                        break;
                    }
                    inventory.RemoveItem(item);
                    recovered++;
                }
            }
            grave.Save();
            if (recovered > 0)
            {
                Diagnostics.Log($"Innangard[grave]: caretaker {_settler.PanelName} recovered {recovered} item(s) from an abandoned grave");
            }
            if (inventory.NrOfItems() == 0)
            {
                DestroyDeathGrave(grave.gameObject);
            }
            if (recovered <= 0)
            {
                return inventory.NrOfItems() == 0;
            }
            return true;
        }

        /// <summary>
        /// Sets SettlerGraveKey on a valid view; null or invalid views are ignored.
        /// </summary>
        internal static void MarkSettlerGrave(ZNetView view)
        {
            if (!(view == null) && view.IsValid())
            {
                view.GetZDO().Set(SettlerGraveKey, true);
            }
        }

        /// <summary>
        /// A tombstone with a valid view counts as a settler grave if it carries the mark.
        /// Otherwise its owner name decides: an empty name or the name of the local player or any
        /// player means not a settler grave; a name equal to any settler's PanelName or DisplayName
        /// means it is one.
        /// </summary>
        internal static bool IsSettlerGrave(Container grave)
        {
            TombStone tombStone = grave?.GetComponent<TombStone>();
            ZNetView view = ((grave != null) ? grave.m_nview : null);
            if (tombStone == null || view == null || !view.IsValid())
            {
                return false;
            }
            ZDO zdo = view.GetZDO();
            if (zdo.GetBool(SettlerGraveKey, false))
            {
                return true;
            }
            string ownerName = zdo.GetString(ZDOVars.s_ownerName, string.Empty);
            if (string.IsNullOrEmpty(ownerName))
            {
                return false;
            }
            if (Player.m_localPlayer != null && ownerName == Player.m_localPlayer.GetPlayerName())
            {
                return false;
            }
            foreach (Player player in Player.GetAllPlayers())
            {
                if (player != null && ownerName == player.GetPlayerName())
                {
                    return false;
                }
            }
            foreach (SettlerController instance in SettlerController.Instances)
            {
                if (!(instance == null) && (ownerName == instance.PanelName || ownerName == instance.DisplayName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Abandoned means an active, valid settler tombstone that no valid settler lists as its
        /// Grave and that still holds at least one item.
        /// </summary>
        private static bool IsAbandonedGrave(Container grave)
        {
            if (grave == null || !grave.gameObject.activeInHierarchy || grave.m_nview == null || !grave.m_nview.IsValid() || grave.GetComponent<TombStone>() == null || !IsSettlerGrave(grave))
            {
                return false;
            }
            ZDOID uid = grave.m_nview.GetZDO().m_uid;
            foreach (SettlerController instance in SettlerController.Instances)
            {
                if (!(instance == null) && instance.IsValidSettler && !(instance._nview == null) && instance._nview.IsValid() && SettlerPersistence.Of(instance._nview.GetZDO()).Grave == uid)
                {
                    return false;
                }
            }
            if (grave.GetInventory() != null)
            {
                return grave.GetInventory().NrOfItems() > 0;
            }
            return false;
        }

        /// <summary>
        /// Looks the grave up by ZDOID in ZNetScene first, then falls back to any settler tombstone
        /// within GraveIsHere horizontally of the recorded position. The fallback logs at most once
        /// per ReportPatience seconds.
        /// </summary>
        private Container FindGrave(ZDOID graveId, Vector3 gravePosition)
        {
            Container found = ((ZNetScene.instance != null) ? ZNetScene.instance.FindInstance(graveId)?.GetComponent<Container>() : null);
            if (found != null)
            {
                return found;
            }
            foreach (Container item in SceneObjectCache.Get<Container>(1f))
            {
                if (item == null || item.m_nview == null || !item.m_nview.IsValid() || item.GetComponent<TombStone>() == null || !IsSettlerGrave(item) || !(Utils.DistanceXZ(item.transform.position, gravePosition) <= GraveIsHere))
                {
                    continue;
                }
                if (Time.time >= _nextGraveByPositionReport)
                {
                    _nextGraveByPositionReport = Time.time + ReportPatience;
                    Diagnostics.Log("Innangard[grave]: " + _settler.PanelName + " found its grave by position rather than by id");
                }
                return item;
            }
            return null;
        }

        /// <summary>
        /// Clears the recorded grave only when this side owns the settler's ZDO, but always delays
        /// the next check by 30 s and logs the reason.
        /// </summary>
        private void ForgetGrave(string reason)
        {
            if (_settler.Valid && _settler._nview.IsOwner())
            {
                SettlerPersistence state = SettlerPersistence.Of(_settler._nview.GetZDO());
                state.Grave = ZDOID.None;
                state.GravePosition = Vector3.zero;
            }
            NextGraveCheck = Time.time + 30f;
            Diagnostics.Log($"Innangard[grave]: {_settler.PanelName} stopped looking for its grave " + $"({reason})");
        }

        /// <summary>
        /// Offset from Home where a settler is placed on respawn: 2.2 along world right and 0.5 up.
        /// </summary>
        private static readonly Vector3 BesideTheFrithstone = Vector3.right * 2.2f + Vector3.up * 0.5f;
    }
}
