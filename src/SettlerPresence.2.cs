/*
 * Handles what follows a settler's death. A new body is created and hidden until its respawn
 * deadline passes and its chest is bound, then it is placed beside the Frithstone and whatever was
 * turned off is restored. Dropped cargo goes into a tombstone. The dead settler's place of death
 * is carried to a guard, and the settler's own grave, or settler graves no one claims, are emptied
 * into a pack. Persisted state lives on the settler's ZDO through SettlerPersistence. In-memory
 * timers such as NextGraveCheck, GraveGiveUpUntil, GraveWalkSince and _reportGiveUpAt carry
 * progress across repeated calls, because each method does one step and returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard;

/// <summary>
/// A settler between bodies, and the dead one's possessions coming home with him.
/// </summary>
internal sealed class SettlerPresence
{
    private const float GraveIsHere = 4f;

    /// <summary>Where he is carried to - beside the Frithstone, never into it.</summary>
    private static readonly Vector3 BesideTheFrithstone = Vector3.right * 2.2f + Vector3.up * 0.5f;

    /// <summary>How far from home a grave may lie and still be recovered.</summary>
    private const float GraveRecoveryRange = 64f;

    /// <summary>
    /// The owning controller; every method reads its components, ZDO, inventory and position
    /// through this reference.
    /// </summary>
    private readonly SettlerController _settler;
    /// <summary>
    /// True from EnterRespawnDormancy until Reappear. It stops a second snapshot, which would
    /// record the already-disabled state as original and leave him hidden after Reappear.
    /// </summary>
    private bool _respawnHidden;
    /// <summary>
    /// Each renderer mapped to its enabled flag from before hiding. SweepDormantRenderers adds
    /// renderers found later, with the value true.
    /// </summary>
    private Dictionary<Renderer, bool> _hiddenRenderers;
    /// <summary>
    /// Each collider mapped to its enabled flag from before hiding; Reappear restores these values.
    /// </summary>
    private Dictionary<Collider, bool> _hiddenColliders;
    /// <summary>
    /// The AI's enabled flag at hiding time, restored in Reappear.
    /// </summary>
    private bool _aiWasEnabled;
    /// <summary>
    /// The Character component's enabled flag at hiding time. It is written only when both body and
    /// rigidbody exist.
    /// </summary>
    private bool _bodyWasEnabled;
    /// <summary>
    /// The rigidbody's kinematic flag before dormancy forced it to true.
    /// </summary>
    private bool _bodyWasKinematic;
    /// <summary>
    /// The Time.time before which SweepDormantRenderers does nothing; it is pushed 0.5 s ahead on
    /// each sweep.
    /// </summary>
    private float _nextDormantSweep;

    /// <summary>The replacement's ZDO, written by TryCreateRespawnReplacement.</summary>
    internal ZDO PendingRespawnZdo;

    /// <summary>
    /// The Time.time before which TryRecoverGrave returns false at once. It is moved ahead by 10,
    /// 20 or 30 s depending on how the last attempt ended.
    /// </summary>
    internal float NextGraveCheck;
    /// <summary>
    /// While Time.time is below this, WalkToGrave refuses to walk. It is set 240 s ahead after
    /// walking patience runs out, 30 s ahead after a blocked path, and cleared to zero once the
    /// grave is in reach.
    /// </summary>
    internal float GraveGiveUpUntil;

    /// <summary>When this body started walking to the grave it found. Zero while he is at it.</summary>
    internal float GraveWalkSince;

    /// <summary>How long walking is allowed before concluding he cannot get there.</summary>
    private const float GraveWalkPatience = 45f;

    /// <summary>How long to stay clear of a grave that had to be left behind.</summary>
    private const float GraveUnreachableRest = 240f;

    /// <summary>How long to hold a finding before concluding it cannot be acted on.</summary>
    private const float ReportPatience = 60f;

    /// <summary>How close the guard has to be for the finding to be handed over.</summary>
    private const float WithinEarshotOfAGuard = 3f;

    /// <summary>When to stop trying to get the finding to anyone - decided once.</summary>
    private float _reportGiveUpAt;

    /// <summary>
    /// A ZDO bool set by MarkSettlerGrave; IsSettlerGrave checks it before falling back to owner
    /// names.
    /// </summary>
    internal const string SettlerGraveKey = "inn_settler_grave";

    internal SettlerPresence(SettlerController settler)
    {
        _settler = settler;
    }

    /// <summary>
    /// The status shown while a settler is standing by - the time left until he is back.
    /// </summary>
    internal static string FormatRespawnStatus(long deadline)
    {
        // Ticks are 100 ns, so a deadline 90.2 s away gives 90.2 and rounds up to 91 seconds. A
        // deadline already passed is clamped to 0.
        int remaining = (int)Math.Ceiling(Math.Max(0L, deadline - DateTime.UtcNow.Ticks) / (double)TimeSpan.TicksPerSecond);
        // 91 seconds becomes "01:31". Minutes are not capped, so 7500 seconds shows "125:00".
        string left = string.Format("{0:00}:{1:00}", remaining / 60, remaining % 60);
        // The localized template receives the mm:ss text as its {0} argument.
        return string.Format(Localization.instance.Localize("$inn_doing_back_in"), left);
    }

    /// <summary>
    /// Keeps a respawning settler hidden until his time is up and his chest is bound, then
    /// brings him back beside the Frithstone.
    /// </summary>
    internal void MaintainRespawn()
    {
        // This runs on every call, but only the first call snapshots because of _respawnHidden.
        // The throttled sweep then hides renderers switched on since.
        EnterRespawnDormancy();
        SweepDormantRenderers();
        // RespawnAt is stored as UTC ticks, so it compares directly with DateTime.UtcNow.Ticks.
        long deadline = SettlerPersistence.Of(_settler._nview.GetZDO()).RespawnAt;
        // He waits while the deadline is still ahead, or while he has a container that is not yet
        // bound. A settler with no container waits only on time.
        if (deadline > DateTime.UtcNow.Ticks
            || (_settler._container != null && !_settler._container.Bound))
        {
            return;
        }

        // He is moved while still kinematic and with colliders off, so the body is at the
        // Frithstone when Reappear switches things back on.
        PlaceAt(_settler.Home + BesideTheFrithstone);
        Reappear();
        if (_settler._body != null)
        {
            // He comes back at full health.
            _settler._body.SetHealth(_settler._body.GetMaxHealth());
        }

        // Clearing Respawning and setting RespawnAt to zero removes the persisted respawn state.
        // Later logic reading the ZDO then treats him as present.
        SettlerPersistence settler = SettlerPersistence.Of(_settler._nview.GetZDO());
        settler.Respawning = false;
        settler.RespawnAt = 0L;
        _settler._equipmentNormalized = false;
        _settler.SetStatus("$inn_doing_back_again");
        Diagnostics.Log("Innangard[respawn]: " + _settler.PanelName + " returned at the Frithstone");
    }

    /// <summary>
    /// Moves him, his ZDO and his body's rigidbody to the given position.
    /// </summary>
    private void PlaceAt(Vector3 position)
    {
        // Transform, ZDO and rigidbody are all set. A rigidbody left behind would pull the
        // transform back on the next physics step, and the ZDO is what is shared and saved.
        _settler.transform.position = position;
        _settler._nview.GetZDO().SetPosition(position);
        Character body = _settler._body;
        if (body == null || body.m_body == null)
        {
            return;
        }

        body.m_body.position = position;
        // Velocity is only zeroed on a non-kinematic body, because Unity does not support setting
        // the velocity of a kinematic rigidbody.
        if (!body.m_body.isKinematic)
        {
            body.m_body.linearVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Hides him: every renderer and collider in his hierarchy, his AI and his body, each
    /// remembered as it was so Reappear can put it back.
    /// </summary>
    internal void EnterRespawnDormancy()
    {
        // This makes the method idempotent; later calls must not overwrite the first snapshot.
        if (_respawnHidden)
        {
            return;
        }

        // Passing true includes inactive children, so their renderers and colliders are recorded
        // and restored too. The dictionary holds component references, so each one appears once.
        _hiddenRenderers = _settler.GetComponentsInChildren<Renderer>(true).ToDictionary(renderer => renderer, renderer => renderer.enabled);
        _hiddenColliders = _settler.GetComponentsInChildren<Collider>(true).ToDictionary(collider => collider, collider => collider.enabled);
        foreach (Renderer renderer in _hiddenRenderers.Keys)
        {
            renderer.enabled = false;
        }

        foreach (Collider collider in _hiddenColliders.Keys)
        {
            collider.enabled = false;
        }

        // There is no AI to restore when _ai is null, and Reappear checks the same condition.
        if (_settler._ai != null)
        {
            _aiWasEnabled = _settler._ai.enabled;
            _settler._ai.enabled = false;
        }

        Character body = _settler._body;
        // Without both body and rigidbody, the body fields keep earlier values. Reappear restores
        // them only under this same condition.
        if (body != null && body.m_body != null)
        {
            _bodyWasEnabled = _settler._body.enabled;
            _bodyWasKinematic = body.m_body.isKinematic;
            if (!body.m_body.isKinematic)
            {
                body.m_body.linearVelocity = Vector3.zero;
            }

            // A kinematic, disabled body is neither pushed by physics nor driven by character
            // logic while hidden.
            body.m_body.isKinematic = true;
            _settler._body.enabled = false;
        }

        _respawnHidden = true;
    }

    /// <summary>
    /// Renderers switched on after dormancy began are turned off again, at most every 0.5 s. New
    /// ones are recorded as originally enabled so Reappear shows them, while known ones keep their
    /// recorded value.
    /// </summary>
    private void SweepDormantRenderers()
    {
        if (!_respawnHidden || _hiddenRenderers == null || Time.time < _nextDormantSweep)
        {
            return;
        }

        _nextDormantSweep = Time.time + 0.5f;
        foreach (Renderer renderer in _settler.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer != null && renderer.enabled)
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
    /// Puts back exactly what EnterRespawnDormancy turned off, each thing to the state it was
    /// in when he went - not to "on", which would re-enable whatever the game had disabled.
    /// </summary>
    private void Reappear()
    {
        // With no snapshot taken, the dictionaries may be null and there is nothing to restore.
        if (!_respawnHidden)
        {
            return;
        }

        foreach (KeyValuePair<Renderer, bool> pair in _hiddenRenderers)
        {
            // Unity's overloaded == treats a destroyed component as null, so parts removed while
            // he was hidden are skipped.
            if (pair.Key != null)
            {
                pair.Key.enabled = pair.Value;
            }
        }

        foreach (KeyValuePair<Collider, bool> pair in _hiddenColliders)
        {
            if (pair.Key != null)
            {
                pair.Key.enabled = pair.Value;
            }
        }

        if (_settler._ai != null)
        {
            _settler._ai.enabled = _aiWasEnabled;
        }

        Character body = _settler._body;
        // This mirrors the check in EnterRespawnDormancy, so the body fields are only applied when
        // they were recorded.
        if (body != null && body.m_body != null)
        {
            body.m_body.isKinematic = _bodyWasKinematic;
            _settler._body.enabled = _bodyWasEnabled;
        }

        _respawnHidden = false;
    }

    /// <summary>
    /// One death, one sack - the standard tombstone at the settler's moment of death, made
    /// only when cargo was actually dropped.
    ///
    /// If cargo is present, a failed create/populate returns overall failure and the
    /// caller retains everything for a subsequent pass.
    /// </summary>
    internal bool TryCreateDeathCargoGrave(IReadOnlyCollection<ItemDrop.ItemData> cargoItems,
        out ZDOID graveId, out Vector3 gravePosition)
    {
        graveId = ZDOID.None;
        gravePosition = Vector3.zero;
        // With no cargo, the method reports success with ZDOID.None and a zero position, meaning
        // no grave was needed.
        if (cargoItems == null || cargoItems.Count == 0)
        {
            return true;
        }

        GameObject graveObject = null;
        try
        {
            // It uses the game's player tombstone prefab through Jotunn's PrefabManager; if the
            // prefab is missing, no grave can be made.
            GameObject prefab = PrefabManager.Instance?.GetPrefab("Player_tombstone");
            if (prefab == null)
            {
                return false;
            }

            // The grave spawns at the body's centre point, or 0.7 m above his root when there is
            // no body.
            Vector3 spawnPosition = _settler._body != null
                ? _settler._body.GetCenterPoint() : _settler.transform.position + Vector3.up * 0.7f;
            graveObject = UnityEngine.Object.Instantiate(prefab, spawnPosition, _settler.transform.rotation);
            TombStone tombStone = graveObject?.GetComponent<TombStone>();
            Container container = graveObject?.GetComponent<Container>();
            ZNetView nview = graveObject?.GetComponent<ZNetView>();
            Inventory inventory = container?.GetInventory();
            // Every component is needed, and the view must be valid and owned so its ZDO can be
            // written. Otherwise the half-made instance is removed.
            if (tombStone == null || container == null || inventory == null || nview == null
                || !nview.IsValid() || !nview.IsOwner())
            {
                DestroyDeathGrave(graveObject);
                return false;
            }

            // Stored unequipped.
            foreach (ItemDrop.ItemData carried in cargoItems)
            {
                // Clones go into the grave, so the ItemData objects in cargoItems are not put into
                // the grave inventory.
                ItemDrop.ItemData cargo = carried.Clone();
                cargo.m_equipped = false;
                // Each item first tries its old grid slot, then any free slot. One item that fits
                // nowhere discards the whole grave, so it is all or nothing.
                if (!inventory.AddItem(cargo, cargo.m_gridPos) && !inventory.AddItem(cargo))
                {
                    DestroyDeathGrave(graveObject);
                    return false;
                }
            }

            // The tombstone records the settler's panel name as owner name, which IsSettlerGrave's
            // name fallback can match.
            tombStone.Setup(_settler.PanelName, _settler.OwnerId);
            MarkSettlerGrave(nview);
            container.Save();
            // These outputs are assigned only on the success path; every failure path leaves
            // ZDOID.None and a zero position.
            graveId = nview.GetZDO().m_uid;
            gravePosition = spawnPosition;
            return true;
        }
        catch (Exception exception)
        {
            Jotunn.Logger.LogWarning(
                $"Innangard: could not create {_settler.PanelName}'s cargo grave: {exception.Message}");
            // If Instantiate itself threw, graveObject is still null, and DestroyDeathGrave
            // returns on null.
            DestroyDeathGrave(graveObject);
            return false;
        }
    }

    private static void DestroyDeathGrave(GameObject graveObject)
    {
        if (graveObject == null)
        {
            return;
        }

        // An owned, valid view is destroyed through the network so its ZDO goes too. Anything else
        // is only destroyed as a local Unity object.
        ZNetView view = graveObject.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && view.IsOwner())
        {
            view.Destroy();
            return;
        }

        UnityEngine.Object.Destroy(graveObject);
    }

    /// <summary>
    /// True for what he wears and wields - the gear kept across a respawn.
    /// </summary>
    internal static bool IsRespawnEquipment(ItemDrop.ItemData item)
    {
        // Worn and wielded categories return true; any other type, such as Material or Consumable,
        // returns false.
        if (item == null)
        {
            return false;
        }

        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Tool:
            case ItemDrop.ItemData.ItemType.Shoulder:
            case ItemDrop.ItemData.ItemType.Shield:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon:
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.Trinket:
            case ItemDrop.ItemData.ItemType.Hands:
            case ItemDrop.ItemData.ItemType.Attach_Atgeir:
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.Utility:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                return true;
        }

        return false;
    }

    /// <summary>
    /// This copies equipment into a temporary inventory of the same size, 8 by 4 when he has none,
    /// keeping grid positions. Clones that do not fit at their position are dropped and not
    /// counted: of five equipment items with one failing, retainedCount is 4. The Base64 package is
    /// what TryCreateRespawnReplacement stores and loads.
    /// </summary>
    internal string SerializeRespawnEquipment(out int retainedCount)
    {
        int width = _settler._inv != null ? _settler._inv.GetWidth() : 8;
        int height = _settler._inv != null ? _settler._inv.GetHeight() : 4;
        Inventory retained = new Inventory("Innangard respawn", null, width, height);
        retainedCount = 0;
        if (_settler._inv != null)
        {
            foreach (ItemDrop.ItemData item in _settler._inv.GetAllItems().Where(IsRespawnEquipment))
            {
                ItemDrop.ItemData retainedItem = item.Clone();
                if (retained.AddItem(retainedItem, retainedItem.m_gridPos))
                {
                    retainedCount++;
                }
            }
        }

        ZPackage package = new ZPackage();
        retained.Save(package);
        return package.GetBase64();
    }

    internal bool TryCreateRespawnReplacement(string inventoryData)
    {
        // The replacement is a fresh instance of the settler prefab, placed at the same spot
        // beside the Frithstone that MaintainRespawn uses.
        GameObject prefab = PrefabManager.Instance?.GetPrefab("Innangard_Settler");
        if (prefab == null)
        {
            return false;
        }

        Vector3 home = _settler.Home;
        Vector3 spawnPosition = home + BesideTheFrithstone;
        GameObject replacement = UnityEngine.Object.Instantiate(prefab, spawnPosition, _settler.transform.rotation);
        ZNetView replacementView = replacement?.GetComponent<ZNetView>();
        SettlerController replacementController = replacement?.GetComponent<SettlerController>();
        // An invalid view or missing controller leaves nothing usable, so the instance is
        // destroyed locally and the call fails.
        if (replacementView == null || !replacementView.IsValid() || replacementController == null)
        {
            if (replacement != null)
            {
                UnityEngine.Object.Destroy(replacement);
            }

            return false;
        }

        ZDO oldZdo = _settler._nview.GetZDO();
        ZDO newZdo = replacementView.GetZDO();
        // The old ZDO's persisted identity and configuration are copied before respawn fields are
        // set. Inherit does not touch RespawnAt or Respawning.
        Inherit(oldZdo, newZdo, home);
        // The serialized equipment goes into the standard items key, so the replacement's stored
        // inventory matches it.
        newZdo.Set(ZDOVars.s_items, inventoryData);
        SettlerPersistence inn = SettlerPersistence.Of(newZdo);
        // The deadline is at least one minute ahead: a setting of 0 gives 1 minute, 5 gives 5.
        inn.RespawnAt = DateTime.UtcNow.AddMinutes(Mathf.Max(1, InnConfig.RespawnMinutes.Value)).Ticks;
        inn.Respawning = true;
        newZdo.SetPosition(spawnPosition);
        if (replacementController._inv != null)
        {
            // The live inventory is loaded from the same data as the ZDO.
            replacementController._inv.Load(new ZPackage(inventoryData));
        }

        // The new body is hidden at once; its own MaintainRespawn keeps it hidden until the
        // deadline.
        replacementController.Presence.EnterRespawnDormancy();
        // The new ZDO is kept on this, the old body's, presence.
        PendingRespawnZdo = newZdo;
        return true;
    }

    private void Inherit(ZDO oldZdo, ZDO newZdo, Vector3 home)
    {
        // Skills are flushed first so the old ZDO holds current values before the skill floats are
        // copied below.
        SettlerSkills.Flush(oldZdo);
        SettlerPersistence oldInn = SettlerPersistence.Of(oldZdo);
        SettlerPersistence newInn = SettlerPersistence.Of(newZdo);
        newInn.OwnerId = _settler.OwnerId;
        newInn.Home = home;
        newInn.Name = _settler.DisplayName;
        newInn.Identity = _settler.StableIdentity;
        newInn.Role = (int)_settler.Role;
        newInn.Flags = (int)_settler.Flags;
        newInn.CaretakerDuties = (int)_settler.EnabledCaretakerDuties;
        newInn.LumberjackMode = (int)_settler.LumberjackMode;
        newInn.FarmerCrops = _settler.FarmerCropPermissions;
        newInn.FarmerMode = (int)_settler.FarmerMode;
        newInn.FarmerMarkersConfigured = _settler.FarmerMarkersConfigured;
        newInn.FarmerMarkers = oldInn.FarmerMarkers;
        newZdo.Set("inn_farmer_markers_id", oldZdo.GetString("inn_farmer_markers_id", string.Empty));
        newInn.FarmerStockTargets = _settler.FarmerStockTargets;
        newInn.GuardShiftStart = oldInn.GuardShiftStart;
        newInn.GuardShiftEnd = oldInn.GuardShiftEnd;
        newInn.GuardShiftSet = oldInn.GuardShiftSet;
        newInn.GuardRoundConfigured = oldInn.GuardRoundConfigured;
        newInn.GuardRound = oldInn.GuardRound;
        newInn.FollowerCombatMode = oldInn.FollowerCombatMode;
        newInn.Radius = oldInn.Radius;
        // Each role's skill float is copied under that role's key, followed by the combat skill.
        foreach (SettlerRole role in (SettlerRole[])Enum.GetValues(typeof(SettlerRole)))
        {
            CopyFloat(oldZdo, newZdo, SettlerSkills.Key(role));
        }

        CopyFloat(oldZdo, newZdo, "inn_skill_combat");
        // A zero trait is not copied, so the replacement keeps whatever trait its own ZDO already
        // has.
        if (oldInn.Trait != 0)
        {
            newInn.Trait = oldInn.Trait;
        }

        newInn.WeaponMode = oldInn.WeaponMode;

        // Deliberately fresh state: workstation, bed and follower target named world
        // objects of the old body.
        newInn.Workstation = ZDOID.None;
        newInn.Bed = ZDOID.None;
        newInn.FollowerTarget = 0L;
        newInn.FollowerTargetName = string.Empty;
        newInn.FollowerMode = 0;
        // With the follower target cleared, the wait position is set to home.
        newInn.FollowerWaitPosition = home;
        // Appearance, storage assignment and needs are copied by their own types' helpers.
        SettlerLook.CopyAppearanceState(oldZdo, newZdo);
        StorageLink.CopyAssignment(oldZdo, newZdo);
        SettlerController.CopyNeedsState(oldZdo, newZdo);
    }

    private static void CopyFloat(ZDO from, ZDO to, string key)
    {
        // Only positive values are written, so a zero or negative skill leaves the new ZDO at its
        // default.
        float value = from.GetFloat(key, 0f);
        if (value > 0f)
        {
            to.Set(key, value);
        }
    }

    /// <summary>
    /// The finding, delivered: walks to the nearest guard of the settlement and, once within
    /// earshot, tells the company where it was killed, has the guard answer and raises the
    /// watch at that place. Gives up when no guard is there or none can be reached in time.
    /// </summary>
    internal bool TryReportIncident()
    {
        if (!_settler.Valid)
        {
            return false;
        }

        // FellAt is the persisted place of death; it is cleared here or in ForgetIncident.
        ZDO z = _settler._nview.GetZDO();
        SettlerPersistence sn = SettlerPersistence.Of(z);
        Vector3 fell = sn.FellAt;
        // Zero is no finding.
        if (fell.sqrMagnitude <= 1f)
        {
            return false;
        }

        // The patience starts when the finding can first be acted on.
        if (_reportGiveUpAt <= 0f)
        {
            _reportGiveUpAt = Time.time + ReportPatience;
        }

        SettlerController guard = NearestGuard();
        // With no guard, or after 60 s without delivering, the finding is dropped for good.
        if (guard == null || Time.time > _reportGiveUpAt)
        {
            ForgetIncident(guard == null ? "there is no guard in the settlement to tell" : "it could not get to a guard");
            return false;
        }
        // Beyond 3 m he walks toward the guard and reports busy with true, even on the pass where
        // a blocked path makes him forget the finding.
        if (_settler.DistanceTo(guard.Position) > WithinEarshotOfAGuard)
        {
            _settler.SetStatus("$inn_doing_report_incident");
            // The last two arguments pass a source path and method name to GoTo.
            _settler.GoTo(guard.Position, 2.4f, true, SettlerWork.TargetKind.WorkTarget, "/src/Innangard/Settler/SettlerPresence.cs", "TryReportIncident");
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
        guard.Company.PublishSocialLine("$inn_line_watch_answer_" + UnityEngine.Random.Range(1, 3));
        SettlementWatchCall.Raise(_settler.Home, _settler.OwnerId, fell, _settler.PanelName);

        // The finding is cleared only after the line is published and the watch is raised, so a
        // delivered finding is not reported twice.
        sn = SettlerPersistence.Of(z);
        sn.FellAt = Vector3.zero;
        _reportGiveUpAt = 0f;
        return true;
    }

    private static string IncidentLine()
    {
        // The report line is chosen from 1 to 3; 4 is excluded.
        return "$inn_line_report_killed_" + UnityEngine.Random.Range(1, 4);
    }

    private void ForgetIncident(string why)
    {
        // Clearing FellAt and the deadline makes TryReportIncident return false until a new
        // finding is written.
        SettlerPersistence sn = SettlerPersistence.Of(_settler._nview.GetZDO());
        sn.FellAt = Vector3.zero;
        _reportGiveUpAt = 0f;
        Diagnostics.Log("Innangard[watch]: " + _settler.PanelName
            + " gave up reporting where it was killed - " + why);
    }

    /// <summary>
    /// The closest OTHER guard in this settlement that is not respawning.
    /// </summary>
    private SettlerController NearestGuard()
    {
        // A guard counts as in the same settlement when its home is within 1 m of this settler's
        // home. Respawning and invalid settlers, and the settler itself, are skipped.
        SettlerController guard = null;
        float best = float.MaxValue;
        foreach (SettlerController candidate in SettlerController.Instances)
        {
            if (candidate == null || candidate == _settler || !candidate.IsValidSettler || candidate.IsRespawning)
            {
                continue;
            }

            if (candidate.Role != SettlerRole.Guard
                || Vector3.Distance(candidate.Home, _settler.Home) > 1f)
            {
                continue;
            }

            float d = _settler.DistanceTo(candidate.Position);
            if (d < best)
            {
                best = d;
                guard = candidate;
            }
        }

        return guard;
    }

    /// <summary>
    /// Follow the death record back to the grave and empty it.
    /// Returns true while the settler still owes the world this walk.
    /// </summary>
    internal bool TryRecoverGrave()
    {
        // NextGraveCheck throttles the whole method; false means he owes no walk this pass.
        if (!_settler.Valid || _settler._inv == null || Time.time < NextGraveCheck)
        {
            return false;
        }

        ZDO z = _settler._nview.GetZDO();
        SettlerPersistence sn = SettlerPersistence.Of(z);
        ZDOID graveId = sn.Grave;
        if (graveId == ZDOID.None)
        {
            return false;
        }

        // The recorded grave position is read, with home as the fallback value.
        Vector3 gravePosition = sn.GravePositionOr(_settler.Home);
        // Recovery is for the settler's own place in the world.
        if (Utils.DistanceXZ(gravePosition, _settler.Home) > GraveRecoveryRange)
        {
            ForgetGrave("too far from home");
            return false;
        }

        Container grave = FindGrave(graveId, gravePosition);
        if (grave == null)
        {
            // When the grave cannot be found, the record is kept and another look is taken in 20
            // s.
            NextGraveCheck = Time.time + 20f;
            return false;
        }

        if (!_settler.CanReachGrave(grave.gameObject))
        {
            return WalkToGrave(grave);
        }

        // Once in reach, both walking timers are cleared, so a later walk starts with fresh
        // patience.
        GraveGiveUpUntil = 0f;
        GraveWalkSince = 0f;
        _settler.Hold();
        _settler.SetStatus("$inn_status_recover_grave");
        return EmptyGrave(grave);
    }

    private bool WalkToGrave(Container grave)
    {
        // While the rest period from an earlier failure runs, no walking happens and the next
        // check is 20 s away.
        if (Time.time < GraveGiveUpUntil)
        {
            NextGraveCheck = Time.time + 20f;
            return false;
        }

        // Zero marks "not walking". The first call starts the clock: from a start at t=100,
        // walking continues until t=145, then he leaves it alone until t=385.
        if (GraveWalkSince <= 0f)
        {
            GraveWalkSince = Time.time;
        }
        else if (Time.time - GraveWalkSince > GraveWalkPatience)
        {
            GraveWalkSince = 0f;
            GraveGiveUpUntil = Time.time + GraveUnreachableRest;
            NextGraveCheck = Time.time + 20f;
            Vector3 at = grave.transform.position;
            Diagnostics.Log("Innangard[grave]: " + _settler.PanelName + " could not get within reach of its grave "
                + $"at {at.x:0},{at.y:0},{at.z:0} in {GraveWalkPatience:0}s of walking "
                + $"({_settler.DistanceTo(at):0.0}m off now); leaving it for {GraveUnreachableRest / 60f:0} minutes");
            return false;
        }

        _settler.ApproachStorage(grave.gameObject, false);
        // A blocked path gives a shorter 30 s rest, and he stops where he is.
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

    private bool EmptyGrave(Container grave)
    {
        // Taking ownership lets this peer change the grave's inventory and save it.
        if (!grave.m_nview.IsOwner())
        {
            grave.m_nview.ClaimOwnership();
        }

        Inventory loot = grave.GetInventory();
        if (loot == null)
        {
            ForgetGrave("grave has no inventory");
            // A grave without an inventory is forgotten; true still reports the pass as spent on
            // the grave.
            return true;
        }

        int moved = 0;
        // This iterates a copy because RemoveItem changes the inventory's own list.
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(loot.GetAllItems()))
        {
            if (item == null)
            {
                continue;
            }

            ItemDrop.ItemData clone = item.Clone();
            // Stored unequipped rather than trying to re-fit grave state.
            clone.m_equipped = false;
            // It stops at the first item his pack cannot take, leaving that item and the rest in
            // the grave.
            if (!_settler._inv.AddItem(clone))
            {
                break;
            }

            loot.RemoveItem(item);
            moved++;
        }
        // Partly emptied, the grave is saved and retried in 10 s. Fully emptied, it is destroyed
        // and forgotten.
        grave.Save();

        if (moved > 0)
        {
            Diagnostics.Log($"Innangard[grave]: {_settler.PanelName} recovered {moved} item(s) from its own grave");
        }

        if (loot.NrOfItems() == 0)
        {
            DestroyDeathGrave(grave.gameObject);
            ForgetGrave("emptied");
            _settler.SayMoment("grave");
        }
        else
        {
            NextGraveCheck = Time.time + 10f;
        }

        return true;
    }

    /// <summary>
    /// The nearest settler-made sack in this settlement that stands for no settler.
    /// </summary>
    internal Container FindNearestAbandonedGrave(HashSet<int> excluded = null)
    {
        // Graves whose instance ids are in excluded are skipped. Of the rest, the closest
        // abandoned grave inside his settlement area wins.
        Container nearest = null;
        float best = float.MaxValue;
        foreach (Container grave in SceneObjectCache.Get<Container>(1f))
        {
            if (excluded != null && excluded.Contains(grave.GetInstanceID()))
            {
                continue;
            }

            if (!IsAbandonedGrave(grave) || !_settler.InSettlementArea(grave.transform.position))
            {
                continue;
            }

            float d = _settler.DistanceTo(grave.transform.position);
            if (d < best)
            {
                best = d;
                nearest = grave;
            }
        }

        return nearest;
    }

    /// <summary>
    /// Puts one abandoned grave's contents in the caretaker's pack. True when something was
    /// taken or the grave is empty and gone.
    /// </summary>
    internal bool TryRecoverAbandonedGrave(Container grave)
    {
        // The grave is checked again here, since it may have been claimed or emptied since it was
        // found.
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

        Inventory loot = grave.GetInventory();
        // An empty grave is simply removed, which counts as success.
        if (loot == null || loot.NrOfItems() == 0)
        {
            DestroyDeathGrave(grave.gameObject);
            return true;
        }

        int moved = 0;
        foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(loot.GetAllItems()))
        {
            if (item == null)
            {
                continue;
            }

            ItemDrop.ItemData clone = item.Clone();
            clone.m_equipped = false;
            // As with his own grave, transfer stops at the first item that does not fit.
            if (!_settler._inv.AddItem(clone))
            {
                break;
            }

            loot.RemoveItem(item);
            moved++;
        }
        grave.Save();

        if (moved > 0)
        {
            Diagnostics.Log(
                $"Innangard[grave]: caretaker {_settler.PanelName} recovered {moved} item(s) from an abandoned grave");
        }

        if (loot.NrOfItems() == 0)
        {
            DestroyDeathGrave(grave.gameObject);
        }

        // True when anything moved or the grave is now empty; false when a full pack took nothing.
        return moved > 0 || loot.NrOfItems() == 0;
    }

    /// <summary>
    /// Marks a sack as settler-made.
    /// </summary>
    internal static void MarkSettlerGrave(ZNetView view)
    {
        // The mark is written only through a valid view; otherwise the call does nothing.
        if (view != null && view.IsValid())
        {
            view.GetZDO().Set(SettlerGraveKey, true);
        }
    }

    /// <summary>
    /// A settler-made sack with something in it that no living settler's death record names.
    /// </summary>
    private static bool IsAbandonedGrave(Container grave)
    {
        if (grave == null || !grave.gameObject.activeInHierarchy
            || grave.m_nview == null || !grave.m_nview.IsValid()
            || grave.GetComponent<TombStone>() == null || !IsSettlerGrave(grave))
        {
            return false;
        }

        // A grave still named by any valid settler's death record belongs to that settler and is
        // not abandoned.
        ZDOID self = grave.m_nview.GetZDO().m_uid;
        foreach (SettlerController settler in SettlerController.Instances)
        {
            if (settler == null || !settler.IsValidSettler || settler._nview == null || !settler._nview.IsValid())
            {
                continue;
            }

            if (SettlerPersistence.Of(settler._nview.GetZDO()).Grave == self)
            {
                return false;
            }
        }

        // A missing inventory gives null, and null > 0 is false, so such graves are not abandoned.
        return grave.GetInventory()?.NrOfItems() > 0;
    }

    /// <summary>
    /// A human player's sack vs a settler's - true for settler-made sacks only: those
    /// carrying the mark, or whose owner name is a settler's and no player's.
    /// </summary>
    internal static bool IsSettlerGrave(Container grave)
    {
        TombStone tombStone = grave?.GetComponent<TombStone>();
        ZNetView view = grave != null ? grave.m_nview : null;
        if (tombStone == null || view == null || !view.IsValid())
        {
            return false;
        }

        ZDO zdo = view.GetZDO();
        // The mark decides at once. Names are checked only for graves without it.
        if (zdo.GetBool(SettlerGraveKey, false))
        {
            return true;
        }

        // A sack without the mark names its settler only as its owner.
        string ownerName = zdo.GetString(ZDOVars.s_ownerName, string.Empty);
        if (string.IsNullOrEmpty(ownerName))
        {
            return false;
        }

        // A player name match rules the grave out before settler names are tried, so a player
        // sharing a settler's name keeps the grave as theirs.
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

        // This compares against every listed settler instance's panel and display names, without
        // the validity checks used elsewhere.
        foreach (SettlerController settler in SettlerController.Instances)
        {
            if (settler != null && (ownerName == settler.PanelName || ownerName == settler.DisplayName))
            {
                return true;
            }
        }

        return false;
    }

    private Container FindGrave(ZDOID graveId, Vector3 gravePosition)
    {
        // Lookup by ZDO id comes first, through the scene's instance map.
        Container byId = ZNetScene.instance != null
            ? ZNetScene.instance.FindInstance(graveId)?.GetComponent<Container>()
            : null;
        if (byId != null)
        {
            return byId;
        }

        // A by-position fallback. Distance in XZ because the grave settles, so its height
        // is not the number that was recorded.
        foreach (Container container in SceneObjectCache.Get<Container>(1f))
        {
            // The fallback takes the first settler grave within 4 m horizontally, not the nearest
            // one.
            if (container == null || container.m_nview == null || !container.m_nview.IsValid()
                || container.GetComponent<TombStone>() == null || !IsSettlerGrave(container)
                || Utils.DistanceXZ(container.transform.position, gravePosition) > 4f)
            {
                continue;
            }

            // The by-position log line is limited to once per ReportPatience, 60 s.
            if (Time.time >= _nextGraveByPositionReport)
            {
                _nextGraveByPositionReport = Time.time + ReportPatience;
                Diagnostics.Log($"Innangard[grave]: {_settler.PanelName} found its grave by position rather than by id");
            }

            return container;
        }

        return null;
    }

    /// <summary>
    /// The next time a by-position find may be logged.
    /// </summary>
    private float _nextGraveByPositionReport;

    private void ForgetGrave(string reason)
    {
        // The persisted record is only cleared by the ZDO's owner. The 30 s pause below applies
        // either way, so a non-owner simply waits.
        if (_settler.Valid && _settler._nview.IsOwner())
        {
            SettlerPersistence sn = SettlerPersistence.Of(_settler._nview.GetZDO());
            sn.Grave = ZDOID.None;
            sn.GravePosition = Vector3.zero;
        }

        NextGraveCheck = Time.time + 30f;
        Diagnostics.Log("Innangard[grave]: " + _settler.PanelName + " stopped looking for its grave (" + reason + ")");
    }
}
