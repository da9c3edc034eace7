/*
 * Moves a settler's pack into settlement chests, handles his death, heals him slowly, counts
 * routine days for sleep credit, and fetches and returns gear. Deposits run each stack through
 * IsDepositable, then WouldTake, then SomewhereFirmerWants, and only then MoveIntoChest. Gear
 * trips share the 45-second _nextGearRestock backoff and the 20-second _gearStorageGiveUpUntil
 * window for unreachable chests. Refused tool returns are remembered in _toolReturnPutOff with a
 * widening wait. On death the order matters: the bed is released before equipment is serialised,
 * and the replacement is queued before the cargo grave, so the grave can be recorded on the
 * pending respawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Innangard.Jobs;
using UnityEngine;

namespace Innangard;

internal sealed partial class SettlerController
{
    /// <summary>
    /// Returns the number of stacks moved, not the number of items. An invalid net view, or a
    /// failed Ownership.Take, returns zero before any item is touched.
    /// </summary>
    internal int DepositInto(Container storage)
    {
        if (storage.m_nview == null || !storage.m_nview.IsValid()) return 0;
        if (!Ownership.Take(storage.m_nview)) return 0;
        Inventory inv = storage.GetInventory();
        int deposited = 0;
        int elsewhere = 0;
        // The filtered items are copied to a list first, so the loop can move stacks out of _inv
        // while it walks them.
        foreach (ItemDrop.ItemData item in _inv.GetAllItems().Where(IsDepositable).ToList())
        {
            if (!WouldTake(storage, item)) continue;

            // The stack stays in the pack for the chest it belongs in, and is
            // counted so the log says why.
            if (SomewhereFirmerWants(item, storage))
            {
                elsewhere++;
                continue;
            }

            // This is a copy rather than a reference, so it can put the marks back if the move
            // fails, whatever StripCargoMarks does to the dictionary. When the item has no custom
            // data, the copy is null and the restore keeps the item's current value.
            Dictionary<string, string> cargoOrigin = item.m_customData != null
                ? new Dictionary<string, string>(item.m_customData)
                : null;
            StripCargoMarks(item);
            if (MoveIntoChest(storage, inv, item)) { deposited++; continue; }
            // The item stays where it was - take its marks back with it.
            item.m_customData = cargoOrigin ?? item.m_customData;
        }

        // Overwritten on every call, so it only ever reflects the chest visited last.
        _leftForAnotherChest = elsewhere;
        // The coming and going at a given chest is the readable sign of a
        // settlement at work, and the only one a distant camera can make out.
        if (deposited > 0) Cues.AtChest(storage);
        if (elsewhere > 0)
        {
            Diagnostics.Log($"Innangard[storage]: {PanelName} left {elsewhere} " +
                $"stack(s) in its pack at {storage.name} - another chest is for them");
        }
        // Called on every deposit, but throttled inside, so it does real work at most once a
        // minute.
        PutAwayOutgrownAt(storage);
        return deposited;
    }

    /// <summary>
    /// Followers never put outgrown gear away. SyncEquipment runs only when at least one item
    /// actually went into the chest.
    /// </summary>
    internal void PutAwayOutgrownAt(Container storage)
    {
        if (storage == null || Role == SettlerRole.Follower ||
            Time.time < _nextOutgrownCheck) return;
        // The timer moves forward before the attempt, so an attempt that puts nothing away still
        // waits the full 60 seconds.
        _nextOutgrownCheck = Time.time + 60f;
        if (PutAwayOutgrown(storage, logTheSet: true) > 0) SyncEquipment();
    }

    /// <summary>
    /// Any ammo counts as litter here, whatever the role. The ammo test uses null-conditional
    /// access, so a null item falls through to false.
    /// </summary>
    private static bool IsGroundLitter(ItemDrop.ItemData item) =>
        IsSettlementLitter(item) || item?.m_shared?.m_itemType == ItemDrop.ItemData.ItemType.Ammo;

    /// <summary>
    /// Equipped items are never deposited. Ammo, settlement litter and borrowed road tools go to a
    /// chest for every role, and the trade's own raw drops go for lumberjacks and miners. Anything
    /// else depends on the item type and the role. For example, a Cook holding a Fish returns true,
    /// while a Lumberjack holding a Fish returns false. Weapons, armour and other unlisted types
    /// fall to false and stay in the pack.
    /// </summary>
    private bool IsDepositable(ItemDrop.ItemData item)
    {
        if (item == null || item.m_equipped) return false;
        // FindBow skips bows with no durability left, so a settler carrying only a broken bow
        // counts as bowless, and his arrows go to a chest.
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && FindBow() == null) return true;
        if (IsSettlementLitter(item)) return true;
        if (IsBorrowedRoadTool(item)) return true;
        // && binds tighter than ||, so these are two separate role-and-drop pairs.
        if (Role == SettlerRole.Lumberjack && TreeYields.IsTreeDrop(item.m_shared.m_name)
            || Role == SettlerRole.Miner && MineTarget.IsRockDrop(item.m_shared.m_name))
            return true;
        // A Guard gives up consumables only when his persisted MealKind is zero. With an invalid
        // net view, he keeps them.
        return item.m_shared.m_itemType switch
        {
            ItemDrop.ItemData.ItemType.Consumable => Role == SettlerRole.Guard
                ? (_nview != null && _nview.IsValid()
                   ? SettlerPersistence.Of(_nview.GetZDO()).MealKind == 0 : false)
                : Role == SettlerRole.Forager || Role == SettlerRole.Hunter
                  || Role == SettlerRole.Fisherman || Role == SettlerRole.Cook,
            ItemDrop.ItemData.ItemType.Fish => Role == SettlerRole.Forager
                || Role == SettlerRole.Hunter || Role == SettlerRole.Fisherman
                || Role == SettlerRole.Cook || Role == SettlerRole.Caretaker,
            ItemDrop.ItemData.ItemType.Material or ItemDrop.ItemData.ItemType.Trophy =>
                Role == SettlerRole.Forager || Role == SettlerRole.Hunter
                || Role == SettlerRole.Fisherman || Role == SettlerRole.Guard
                || Role == SettlerRole.Follower || Role == SettlerRole.Smith,
            _ => false,
        };
    }

    /// <summary>
    /// Any role value not listed here shows the idle label.
    /// </summary>
    private static string LocalizeRole(SettlerRole role) => Localization.instance.Localize(role switch
    {
        SettlerRole.Lumberjack => "$inn_trade_lumberjack",
        SettlerRole.Guard => "$inn_trade_guard",
        SettlerRole.Caretaker => "$inn_trade_caretaker",
        SettlerRole.Miner => "$inn_trade_miner",
        SettlerRole.Follower => "$inn_trade_follower",
        SettlerRole.Farmer => "$inn_trade_farmer",
        SettlerRole.Cook => "$inn_trade_cook",
        SettlerRole.Forager => "$inn_trade_forager",
        SettlerRole.Hunter => "$inn_trade_hunter",
        SettlerRole.Builder => "$inn_role_builder",
        SettlerRole.Fisherman => "$inn_role_fisherman",
        SettlerRole.Smith => "$inn_trade_smith",
        _ => "$inn_trade_idle",
    });

    /// <summary>
    /// Runs once per death, on the owning client only. Its steps are: record the saga, free a
    /// road-crew place, raise alarms and mourning, close doors, end the job, release the bed, queue
    /// the respawn, then split the pack into equipment and cargo.
    /// </summary>
    private void OnSettlerDeath()
    {
        if (!Valid || !_nview.IsOwner() || _deathHandled || IsRespawning) return;
        // Set before any side effect, so a second call during the same death returns at the guard
        // above.
        _deathHandled = true;
        // The attacker is null when there is no body or no last hit. NameOf receives that null as
        // it is.
        Saga.Record(SagaKind.Died, SettlerSaga.NameOf(_body != null ? _body.m_lastHit?.GetAttacker() : null));

        // One who fell out with a work party holds no place in it any more.
        if (RoadCrewOf != 0)
        {
            Diagnostics.Log($"Innangard[road]: {PanelName} fell while out with a work " +
                "party; its place is free again");
            Trade.RoadCrew.SendHome(this);
        }

        SettlementAlarm.ReportHarm(Home, 3);
        SettlerBattleCues.Fallen(this);
        SettlerBonds.Mourn(this);

        // fellAtHome holds when the position is outside InSettlementArea. nearFields narrows that
        // to within 15 units of the work area, and only then is the fall position stored on the
        // replacement below.
        bool fellAtHome = !InSettlementArea(transform.position);
        bool nearFields = fellAtHome && IsInWorkArea(transform.position, margin: 15f);
        // A guard who falls with fellAtHome false alerts the frithstone found for his home. One
        // with fellAtHome true is only logged.
        if (Role == SettlerRole.Guard && !fellAtHome)
        {
            var stone = Frithstone.FindFor(Home, OwnerId);
            stone?.Alarm.NoteGuardFell(PanelName);
        }
        else if (Role == SettlerRole.Guard)
        {
            Diagnostics.Log(
                $"Innangard[defense]: {PanelName} fell at " +
                $"{transform.position.x:0}/{transform.position.z:0}, outside the " +
                "settlement - the frith holds");
        }

        // A dead man closes no doors behind him, so the ones he opened are
        // closed now.
        _ai?.CloseOpenedDoors();
        _current?.Exit(this);
        // Before the record is serialised: a stale bed reference must not
        // travel with it.
        try { Rest.ReleaseBed(); }
        catch (Exception ex) { Jotunn.Logger.LogWarning($"Innangard: bed release on death failed: {ex.Message}"); }

        // Both values keep their defaults if serialising or queueing throws. A false
        // replacementQueued later causes the retained equipment to be dropped on the ground.
        int retained = 0;
        bool replacementQueued = false;
        try
        {
            // The equipment spec must be built before the replacement is created, because it is
            // passed into that call.
            string equipmentSpec = Presence.SerializeRespawnEquipment(out retained);
            replacementQueued = Presence.TryCreateRespawnReplacement(equipmentSpec);
        }
        catch (Exception ex) { Jotunn.Logger.LogWarning($"Innangard: respawn scheduling failed: {ex.Message}"); }

        if (replacementQueued && nearFields && Presence.PendingRespawnZdo != null)
            SettlerPersistence.Of(Presence.PendingRespawnZdo).FellAt = transform.position;

        if (_inv != null)
        {
            // all excludes nulls. cargo is everything that is not respawn equipment. cargoItems
            // counts units, with each stack counted as at least one: a stack of 20 wood plus a
            // stack reporting 0 gives 21.
            List<ItemDrop.ItemData> all = _inv.GetAllItems().Where(item => item != null).ToList();
            List<ItemDrop.ItemData> cargo = all.Where(item => !SettlerPresence.IsRespawnEquipment(item)).ToList();
            int cargoItems = cargo.Sum(item => Mathf.Max(1, item.m_stack));
            bool cargoReturnable = false;
            try
            {
                // The settlement's cargo does not disappear with the man. Keep
                // the equipment in the ordinary death inventory, but leave the
                // cargo in a grave at the fall for the replacement to fetch.
                cargoReturnable = Presence.TryCreateDeathCargoGrave(cargo, out ZDOID graveId, out Vector3 grave);
                // The grave is tied to the respawn record only when all four conditions hold.
                // Otherwise the log names which of them failed.
                if (cargoReturnable && replacementQueued && Presence.PendingRespawnZdo != null &&
                    graveId != ZDOID.None)
                {
                    SettlerPersistence.Of(Presence.PendingRespawnZdo).Grave = graveId;
                    SettlerPersistence.Of(Presence.PendingRespawnZdo).GravePosition = grave;
                    Diagnostics.Log($"Innangard[grave]: {PanelName} will come back for {cargoItems} " +
                        $"item(s) at {grave.x:0}/{grave.z:0}");
                }
                else if (cargoItems > 0)
                {
                    Diagnostics.Log($"Innangard[grave]: {PanelName} left {cargoItems} item(s) behind with no way " +
                        $"to return (grave={cargoReturnable} respawn={replacementQueued} " +
                        $"record={Presence.PendingRespawnZdo != null} id={graveId != ZDOID.None})");
                }

                // Cargo is dropped loose only when no grave was made. Equipment is dropped only
                // when no replacement will carry it. With both a grave and a queued respawn,
                // nothing lands on the ground.
                if (!cargoReturnable) DropDeathItems(cargo);
                if (!replacementQueued)
                    DropDeathItems(all.Where(SettlerPresence.IsRespawnEquipment));
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning($"Innangard: death inventory recovery failed: {ex.Message}");
            }
            finally
            {
                // Runs even when recovery throws, so the pack is always emptied and the items now
                // in the grave or on the ground do not also remain in it.
                _inv.RemoveAll();
            }

            // These strings only shape the log line; the item handling above is already complete.
            string cargoResult = cargoItems <= 0
                ? "no cargo"
                : cargoReturnable
                    ? $"{cargoItems} cargo items left in a tombstone"
                    : $"{cargoItems} cargo items dropped without a tombstone";
            string queueResult = replacementQueued
                ? $"respawn queued for {InnConfig.RespawnMinutes.Value} minutes"
                : "replacement spawn failed; retained equipment dropped";
            Diagnostics.Log($"Innangard[death]: {PanelName} died; {retained} equipment items retained, " +
                $"{cargoResult}, {queueResult}");
        }
        else
        {
            string queueResult = replacementQueued
                ? $"respawn queued for {InnConfig.RespawnMinutes.Value} minutes"
                : "replacement spawn failed; retained equipment dropped";
            Diagnostics.Log($"Innangard[death]: {PanelName} died; {retained} equipment items retained, " +
                $"{queueResult}");
        }
    }

    /// <summary>
    /// Each item is dropped separately. A failure on one is logged, and the remaining items still
    /// drop.
    /// </summary>
    private void DropDeathItems(System.Collections.Generic.IEnumerable<ItemDrop.ItemData> items)
    {
        foreach (ItemDrop.ItemData item in items.Where(item => item != null))
        {
            try
            {
                // A random point within 0.5 units horizontally, raised 0.7, so the drops do not
                // all appear on a single spot.
                Vector2 offset = UnityEngine.Random.insideUnitCircle * 0.5f;
                // see StripCargoMarks
                StripCargoMarks(item);
                ItemDrop.DropItem(item, item.m_stack,
                    transform.position + new Vector3(offset.x, 0.7f, offset.y), Quaternion.identity);
            }
            catch (Exception ex)
            {
                // m_shared may be null on the item that failed, so the log falls back to a fixed
                // name.
                string name = item.m_shared != null ? item.m_shared.m_name : "unknown item";
                Jotunn.Logger.LogWarning($"Innangard: could not drop {name} from {PanelName}'s death inventory: {ex.Message}");
            }
        }
    }

    internal void ReleaseWorkstation()
    {
        // Clears both the workstation id and the role remembered with it in the persisted record.
        // Does nothing when the controller is not valid.
        if (Valid) { ZDO zdo = _nview.GetZDO(); SettlerPersistence.Of(zdo).Workstation = ZDOID.None; SettlerPersistence.Of(zdo).WorkstationPreviousRole = 0; }
    }

    /// <summary>
    /// HealthRegen is read as points per minute. Fractions are gathered across frames, and only
    /// whole points are applied. Example: at 6 per minute and a 0.02 s frame, each frame adds
    /// 0.002, so after 500 frames (10 s) one point is restored and the remainder carries over.
    /// </summary>
    private void MaintainHealthRegen()
    {
        float regen = InnConfig.HealthRegen?.Value ?? 0f;
        if (regen <= 0f || !CanHealNow()) return;

        float max = _body.GetMaxHealth();
        float current = _body.GetHealth();
        // Resetting at full health stops a leftover fraction from being applied the moment he is
        // next hurt.
        if (current >= max) { _healedFraction = 0f; return; }

        _healedFraction += regen * Time.deltaTime / 60f;
        if (_healedFraction < 1f) return;
        // Floor plus subtraction keeps only the fractional part for later frames. Min keeps the
        // result from going past maximum health.
        float restore = Mathf.Floor(_healedFraction);
        _healedFraction -= restore;
        _body.SetHealth(Mathf.Min(max, current + restore));
    }

    /// <summary>
    /// No healing within NoHealingForSeconds of the last damage, during a settlement alert, or
    /// while the AI has a hostile target. A missing AI counts as having no target.
    /// </summary>
    private bool CanHealNow() => _body != null && !IsRespawning && !_body.IsDead() &&
                                 Time.time - _lastDamageTime >= NoHealingForSeconds &&
                                 !SettlementAlertActive &&
                                 (_ai == null || !_ai.HasHostileTarget());

    /// <summary>
    /// Every live controller is credited with the same day number, computed once before the loop.
    /// Null entries are skipped.
    /// </summary>
    internal static void CreditSkippedNight()
    {
        int day = SkippedNightDay();
        foreach (var controller in Instances)
            if (controller != null) controller.Rest.CreditNightSleep(day);
    }

    /// <summary>
    /// At night or in the afternoon, the day comes from the server clock shifted back by 0.15 of a
    /// day, plus one. Example: with a day length of 1800 s and a time of 4000 s, (4000 − 270) /
    /// 1800 = 2.07, which truncates to 2, giving day 3. At other times, or without the needed
    /// instances, it falls back to CurrentRoutineDay.
    /// </summary>
    internal static int SkippedNightDay()
    {
        if (EnvMan.instance == null || ZNet.instance == null || EnvMan.instance.m_dayLengthSec <= 0 ||
            (!EnvMan.IsNight() && !EnvMan.IsAfternoon()))
            return CurrentRoutineDay();

        double day = EnvMan.instance.m_dayLengthSec;
        return (int)((ZNet.instance.GetTimeSeconds() - day * 0.15) / day) + 1;
    }

    internal int RoutineDay() => CurrentRoutineDay();

    /// <summary>
    /// Returns zero without EnvMan. Otherwise it starts from EnvMan's day and day fraction,
    /// corrects the day against the server clock, and from three quarters of the day onward counts
    /// it as the next day.
    /// </summary>
    internal static int CurrentRoutineDay()
    {
        if (EnvMan.instance == null) return 0;
        int day = EnvMan.instance.GetDay();
        float dayFraction = EnvMan.instance.GetDayFraction();
        if (ZNet.instance != null && EnvMan.instance.m_dayLengthSec > 0)
        {
            float cycleFraction = (float)(ZNet.instance.GetTimeSeconds() % EnvMan.instance.m_dayLengthSec /
                                          EnvMan.instance.m_dayLengthSec);
            // When EnvMan's fraction and the server cycle fraction lie on opposite halves of the
            // day, the day is moved one step toward the server cycle. Example: a fraction of 0.6
            // against a cycle of 0.1 decrements the day.
            if (dayFraction > 0.5f && cycleFraction < 0.5f) day--;
            else if (dayFraction < 0.5f && cycleFraction > 0.5f) day++;
        }
        // Example: day 5 at fraction 0.8, with a cycle of 0.8, needs no correction and returns 6.
        return dayFraction >= 0.75f ? day + 1 : day;
    }

    // The best usable bow in the pack, if any: one the player handed him
    // comes first, then the one with the most combat damage.
    internal ItemDrop.ItemData FindBow()
    {
        // A bow with durability in use and none left is skipped, as is any bow marked as a load.
        // With no pack, the result is null.
        Inventory inv = _inv;
        if (inv == null) return null;
        return inv.GetAllItems()
            .Where(item => item != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow &&
                           !IsLoad(item) &&
                           (!item.m_shared.m_useDurability || item.m_durability > 0f))
            .OrderByDescending(item => GivenByPlayer(item) ? 1 : 0)
            .ThenByDescending(CombatDamage)
            .FirstOrDefault();
    }

    // True when he has a bow but no arrows to loose from it.
    internal bool HasBowWithoutAmmo()
    {
        ItemDrop.ItemData bow = FindBow();
        // With no bow at all, this is false; it is not true merely because arrows are missing.
        return bow != null && AmmoCount(bow) <= 0;
    }

    // After a meal, what he carries is owed to a chest for a while.
    internal void UnloadAfterMeal()
    {
        // Not a follower, and not while away with a caravan or a work party.
        if (Role == SettlerRole.Follower || CaravanOf != ZDOID.None || RoadCrewOf != 0) return;
        // Only opens a 120-second window. TryUnloadAfterMeal does the hauling and closes it.
        _owesUnload = true;
        _unloadUntil = Time.time + 120f;
    }

    /// <summary>
    /// Returns true while a haul is under way. The flag is cleared on timeout, when nothing
    /// depositable is left, when his role or duty changes, when the haul is refused, or once the
    /// pack is emptied.
    /// </summary>
    private bool TryUnloadAfterMeal()
    {
        if (!_owesUnload) return false;
        // Role, caravan and work party are checked again because they can change during the
        // 120-second window.
        if (Time.time > _unloadUntil || DepositableCount() <= 0 || Role == SettlerRole.Follower ||
            CaravanOf != ZDOID.None || RoadCrewOf != 0)
        {
            _owesUnload = false;
            return false;
        }
        // A smith with mending to do keeps at it.
        if (_current is SmithJob mending && mending.WouldMend(this)) return false;
        Seats.StopWaitingSit();
        if (!HaulToStorage("$inn_status_unload_after_meal")) { _owesUnload = false; return false; }
        // The flag stays set while depositable items remain, so the next call hauls again.
        if (DepositableCount() <= 0)
        {
            _owesUnload = false;
            Diagnostics.Log($"Innangard[needs]: {PanelName} put its pack down after the meal");
        }
        return true;
    }

    /// <summary>
    /// Returns true whenever it has given him something to do this tick, such as walking to a chest
    /// or collecting. Most false returns arm the 45-second backoff.
    /// </summary>
    internal bool TryRestockGear()
    {
        if (InnConfig.AutoEquipFromStorage == null || !InnConfig.AutoEquipFromStorage.Value ||
            Time.time < _nextGearRestock || _inv == null || _body == null) return false;
        if (_current is SmithJob mending && mending.WouldMend(this)) return false;
        // Away with a caravan or a work party, beyond the work radius, no
        // gear is fetched.
        if ((RoadCrewOf != 0 || CaravanOf != ZDOID.None) &&
            DistanceTo(Home) > (InnConfig.WorkRadius?.Value ?? 30f))
        {
            _nextGearRestock = Time.time + 45f;
            return false;
        }

        // First: another trade's tool, and spare weapons, go back to a chest.
        if (CarriesAnotherTradesTool() && ReturnAnotherTradesTool()) return true;

        // Both outputs are needed. Either one being null means no upgrade this round.
        FindGearUpgrade(out Container storage, out ItemDrop.ItemData item);
        if (storage == null || item == null) { _nextGearRestock = Time.time + 45f; return false; }
        // While the 20-second give-up window runs, an unreachable chest is skipped without
        // walking.
        if (!CanReachStorage(storage.gameObject))
        {
            if (Time.time < _gearStorageGiveUpUntil)
            {
                _nextGearRestock = Time.time + 45f;
                return false;
            }
            // PathBlocked is read right after the approach is issued, so a chest with no path is
            // noticed on the same call.
            ApproachStorage(storage.gameObject);
            // No way there, or a set-aside chest: give up on it for a while.
            if (_ai.PathBlocked || IsSetAside(storage.gameObject.GetInstanceID()))
            {
                _gearStorageGiveUpUntil = Time.time + 20f;
                _nextGearRestock = Time.time + 45f;
                Hold();
                return false;
            }
            SetStatus("$inn_status_fetch_gear");
            return true;
        }
        // Reaching the chest clears the give-up window.
        _gearStorageGiveUpUntil = 0f;

        Hold();
        _nextGearRestock = Time.time + 45f;
        // A full pack is emptied into the chest first to make room for the
        // withdrawal.
        string withdrawName = item.m_shared.m_name;
        // DepositInto may also trigger PutAwayOutgrownAt, which is throttled to once a minute.
        if (_inv.GetEmptySlots() <= 0) DepositInto(storage);

        // Passes the chosen item's prefab name and quality along with its name.
        string withdrawPrefab = item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        if (WithdrawFromStorage(storage, withdrawName, 1, prefabName: withdrawPrefab,
            quality: item.m_quality) > 0)
        {
            // Zeroing _nextEquip lets the next equipment pass run without waiting.
            _nextEquip = 0f;
            SyncEquipment();
            Diagnostics.Log($"Innangard[equip]: {PanelName} collected {withdrawName} from storage");
            // The chest that had one of these may have the rest of the set.
            TakeTheRestOfTheSet(storage);
            // Outgrown gear goes back into the same chest after the set is taken.
            if (PutAwayOutgrown(storage, logTheSet: false) > 0) SyncEquipment();
        }
        // Still returns true when nothing was withdrawn. The backoff armed above keeps him from
        // retrying at once.
        SetStatus("$inn_status_fetch_gear");
        return true;
    }

    // Takes another trade's tools, and spare weapons, back to the best
    // settlement chest that will take them.
    private bool ReturnAnotherTradesTool()
    {
        // Items whose return is put off are left out of the list, and spares count only while
        // their own key is not put off.
        List<ItemDrop.ItemData> going = ToolsToReturn();
        bool spares = !ToolReturnPutOff(SpareWeaponsKey) && CarriesSpareWeapons();
        Container storage = ChestForReturn(going, spares);
        // With no chest at all, every item and the spares key are put off, each moving to its next
        // stage.
        if (storage == null)
        {
            foreach (ItemDrop.ItemData item in going)
                PutOffToolReturn(item.m_shared.m_name, "no settlement chest will take it - full, or its rules refuse it");
            if (spares) PutOffToolReturn(SpareWeaponsKey, "no settlement chest has room for its spare weapons");
            _nextGearRestock = Time.time + 45f;
            return false;
        }
        if (!CanReachStorage(storage.gameObject))
        {
            if (Time.time < _gearStorageGiveUpUntil)
                return false;

            ApproachStorage(storage.gameObject);
            if (_ai.PathBlocked || IsSetAside(storage.gameObject.GetInstanceID()))
            {
                _gearStorageGiveUpUntil = Time.time + 20f;
                _nextGearRestock = Time.time + 45f;
                Hold();
                return false;
            }
            // A null item tells NoteToolReturn that only spare weapons are going.
            NoteToolReturn(storage, going.FirstOrDefault());
            SetStatus("$inn_status_return_tool");
            return true;
        }
        _gearStorageGiveUpUntil = 0f;
        Hold();

        // The actual putting away happens in PutAwayOutgrown. going only decides which chest to
        // use and what to record afterwards.
        int returned = PutAwayOutgrown(storage, logTheSet: true);
        if (returned > 0)
        {
            SyncEquipment();
            Diagnostics.Log($"Innangard[equip]: {PanelName} put back a tool its trade does " +
                "not use, for the trade that does");
        }
        else _nextGearRestock = Time.time + 45f;     // failed - arm the backoff

        // What the chest would not take is put off; what it took is forgotten.
        foreach (var item in going)
        {
            // Removing the entry on success means a later refusal starts again at stage 1.
            if (_inv.ContainsItem(item)) PutOffToolReturn(item.m_shared.m_name, $"{storage.name} would not take it");
            else _toolReturnPutOff.Remove(item.m_shared.m_name);
        }
        if (spares && returned == 0) PutOffToolReturn(SpareWeaponsKey, $"{storage.name} would not take its spare weapons");
        return returned > 0;
    }

    // Whether one named call to the trip above has been declined recently.
    private bool ToolReturnPutOff(string key) =>
        key != null && _toolReturnPutOff.TryGetValue(key, out (float until, int stage) offer) && Time.time < offer.until;

    // Declines the named call for a while, widening by the stage of
    // fruitlessness.
    private void PutOffToolReturn(string key, string why)
    {
        // The stage grows from the previous entry even after its wait has expired. Once the stage
        // passes the array length, the last wait repeats.
        int stage = _toolReturnPutOff.TryGetValue(key, out (float until, int stage) offer) ? offer.stage + 1 : 1;
        float wait = ToolReturnPutOffSteps[Mathf.Min(stage, ToolReturnPutOffSteps.Length) - 1];
        // Only a successful return removes the entry, so repeated refusals keep widening the wait.
        _toolReturnPutOff[key] = (Time.time + wait, stage);
        Diagnostics.Log($"Innangard[equip]: {PanelName} ({Role}) keeps " +
            $"{(key == SpareWeaponsKey ? "its spare weapons" : key)} - {why}; " +
            $"asked again in {wait:0}s");
    }

    // Everything that belongs at a chest: another trade's tool, and gear out
    // of this settler's gear class, unless its return is put off.
    private List<ItemDrop.ItemData> ToolsToReturn() =>
        _inv.GetAllItems().Where(item => item?.m_shared != null && !IsLoad(item) &&
                                         (NotItsTool(item) || OutOfGearClass(item)) &&
                                         !ToolReturnPutOff(item.m_shared.m_name)).ToList();

    // The chest whose sort rules fit the items going back most precisely,
    // the nearest among equals. With only spares to return, any chest with
    // an empty slot will do.
    private Container ChestForReturn(List<ItemDrop.ItemData> going, bool spares)
    {
        // Lower precision wins, and distance breaks ties. Example: chest A at precision 2 and 10 m
        // loses to chest B at precision 1 and 30 m.
        Container best = null;
        int bestPrecision = int.MaxValue;
        float bestDistance = float.MaxValue;
        foreach (var container in TakingWork(ResolveRoleStorageCandidates()))
        {
            if (container?.GetInventory() == null) continue;
            int precision = int.MaxValue;
            bool taken = false;
            foreach (var item in going)
            {
                if (!WouldTake(container, item)) continue;
                taken = true;
                // A chest's precision is the best, meaning lowest, value over the items it would
                // take.
                precision = Mathf.Min(precision, ChestSortRules.Precision(container, item.m_shared.m_name));
            }
            if (!taken)
            {
                // When any tool is going, a chest that takes none of them is skipped, even if the
                // spares would fit. A spares-only chest needs at least one empty slot.
                if (going.Count > 0 || !spares || container.GetInventory().GetEmptySlots() <= 0)
                    continue;
                precision = int.MaxValue;
            }

            float distance = DistanceTo(container.transform.position);
            bool better = best == null || precision < bestPrecision ||
                precision == bestPrecision && distance < bestDistance;
            if (better)
            {
                best = container;
                bestPrecision = precision;
                bestDistance = distance;
            }
        }
        return best;
    }

    /// <summary>
    /// Exposes NotItsTool under this name.
    /// </summary>
    internal bool IsAnotherTradesTool(ItemDrop.ItemData item) => NotItsTool(item);

    // Logged once per item and chest, then not again for ten minutes.
    private void NoteToolReturn(Container storage, ItemDrop.ItemData what)
    {
        // Only the last key is remembered, so alternating between two items or chests logs every
        // time.
        if (!Diagnostics.Enabled || _inv == null) return;
        string key = $"{what?.m_shared?.m_name}|{storage.GetInstanceID()}";
        if (key == _lastToolReturnNote && Time.time < _nextToolReturnNote) return;
        _lastToolReturnNote = key;
        _nextToolReturnNote = Time.time + 600f;

        // A null item means a spares-only trip.
        string why = what == null
            ? "more weapons than one to fight with"
            : NotItsTool(what)
                ? "a tool its trade does not use"
                : $"out of a {Gear}'s gear";
        var at = storage.transform.position;
        Diagnostics.Log($"Innangard[equip]: {PanelName} ({Role}) takes {(what?.m_shared?.m_name ?? "a spare weapon")} back to {storage.name} " +
            $"at {at.x:0},{at.z:0} - {why}");
    }

    // Takes further upgrades from the same chest, best first, up to eight
    // and while the pack has room.
    private void TakeTheRestOfTheSet(Container storage)
    {
        // Each round scans the chest again and takes the item with the highest GearUpgradeValue
        // above zero. It stops after 8 items, when the pack is full, when nothing scores above
        // zero, or when a withdrawal fails. SyncEquipment runs after each take, before the next
        // scan.
        Inventory chest = storage?.GetInventory();
        if (chest == null) return;
        for (int taken = 0; taken < 8 && _inv.GetEmptySlots() > 0; taken++)
        {
            ItemDrop.ItemData next = null;
            float bestValue = 0f;
            foreach (var stored in chest.GetAllItems())
            {
                float value = GearUpgradeValue(stored);
                if (value > bestValue) { bestValue = value; next = stored; }
            }
            if (next == null) return;

            string name = next.m_shared.m_name;
            string prefab = next.m_dropPrefab != null ? next.m_dropPrefab.name : null;
            if (WithdrawFromStorage(storage, name, 1, prefabName: prefab,
                quality: next.m_quality) <= 0) return;
            SyncEquipment();
            Diagnostics.Log($"Innangard[equip]: {PanelName} also collected {name} from the same chest");
        }
    }
}
