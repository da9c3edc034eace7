/*
 * A partial of the settler controller that holds per-settler state, shared lookup tables and
 * several routines: gear scoring over the carried inventory, bow-ammo restocking, the test for
 * which settlement storage a settler may use, handing over inventory on departure, copying needs
 * state between ZDOs, and keeping the visual scale. Ammo restocking runs as a chain of calls:
 * TryRestockAmmo checks the configured supply and the cooldown, FindAmmoSource picks the chest or
 * drawer with the largest matching stack, and the settler either walks toward it or withdraws on
 * arrival. The timestamps _nextAmmoRestock and _ammoStorageGiveUpUntil are shared across those
 * calls and decide when the next try may run. On departure, the inventory goes into a grave when
 * one can be made, otherwise it is scattered on the ground.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;

internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
{
    /// <summary>
    /// Keyed by role, so a settler holds at most one job object per role.
    /// </summary>
    private readonly Dictionary<SettlerRole, Jobs.ISettlerJob> _jobs = [];

    /// <summary>
    /// Starts at positive infinity, a point no finite position equals or lies near.
    /// </summary>
    internal Vector3 _lastRefusedWaitPosition = Vector3.positiveInfinity;

    private readonly List<(Collider, Collider)> _helmIgnored = [];
    private float _stuckBest = float.MaxValue;
    private readonly Dictionary<int, float> _setAsideUntil = [];
    internal readonly IntentArbiter _intents = new();
    private int _breachFrame = -1;
    /// <summary>
    /// Negative-infinity timestamps make the first elapsed-time check against Time.time see an
    /// unbounded interval.
    /// </summary>
    private float _alertCheckedAt = float.NegativeInfinity;
    private int[] _attachBoolHashes = [];
    private string[] _attachBoolNames = [];
    private string _ditherFrom = string.Empty;
    private float _storagePostBestLeft = float.MaxValue;
    private readonly List<(Vector3, float)> _unreachedPosts = [];
    private readonly Dictionary<int, SetAsideStrikes> _storagePostFailures = [];
    private float _rescuedAt = float.NegativeInfinity;
    private float _litterCheckedAt = float.NegativeInfinity;
    /// <summary>
    /// The ordinal comparer matches keys by exact characters, with no culture or case folding.
    /// </summary>
    private readonly Dictionary<string, KeyValuePair<float, bool>> _forageStockMet = new(StringComparer.Ordinal);
    private readonly Dictionary<int, SetAsideStrikes> _setAsideStrikes = [];
    private readonly Dictionary<string, float> _refusedUntil = new(StringComparer.Ordinal);
    private readonly Dictionary<SettlerRole, (float, bool)> _toolWantedSeen = [];
    private readonly Dictionary<ItemDrop.ItemData.ItemType, (float, bool)> _lightArmourSeen = [];

    internal static readonly List<SettlerController> Instances = [];

    private static readonly HashSet<string> WoodNames = ["$item_wood", "$item_finewood",
        "$item_roundlog", "$item_ancientbark", "$item_yggdrasilwood", "$item_ashwood",
        "$item_elderbark"];
    internal static readonly HashSet<string> OreNames = ["$item_stone", "$item_copperore", "$item_tinore",
        "$item_silverore", "$item_obsidian", "$item_ironscrap", "$item_flametalore"];
    private static readonly string[] LegacyBuildingWorkerKeys = ["inn_building_worker_0", "inn_building_worker_1", "inn_building_worker_2"];

    /// <summary>
    /// Animator parameter hashes are computed once when the type loads and are shared by every
    /// instance.
    /// </summary>
    private static readonly int ForwardSpeedHash = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int SidewaySpeedHash = ZSyncAnimation.GetHash("sideway_speed");
    private static readonly int TurnSpeedHash = ZSyncAnimation.GetHash("turn_speed");

    private static readonly float[] InteractEyeHeights = [1.05f, 1.6f, 0.55f];

    /// <summary>
    /// Resolved by name once; Unity returns -1 if no layer has that name.
    /// </summary>
    private static readonly int GraveGroundLayer = LayerMask.NameToLayer("terrain");

    private static readonly Dictionary<SettlerRole, string> RoleSources = BuildRoleSources();
    /// <summary>
    /// One static buffer of 16 hits, shared across all instances.
    /// </summary>
    private static readonly RaycastHit[] BuiltHits = new RaycastHit[16];
    private static readonly string[] AnimalProductWords = ["meat", "hide", "pelt", "leather", "feather", "trophy", "bonefragments", "entrails"];

    private bool IsEquippedUsableWeapon(ItemDrop.ItemData item) { return item != null && item.m_equipped && IsUsableWeapon(item); }
    /// <summary>
    /// Items without durability pass whatever their durability value is; the rest need durability
    /// above zero. IsUnbroken below applies the same test.
    /// </summary>
    internal static bool HasDurability(ItemDrop.ItemData item) { return !item.m_shared.m_useDurability || item.m_durability > 0; }
    internal static bool IsUnbroken(ItemDrop.ItemData item) { return !item.m_shared.m_useDurability || item.m_durability > 0; }

    private float BestHeavyOfType(ItemDrop.ItemData.ItemType type)
    {
        // DefaultIfEmpty(0f) gives Max a value when no heavy piece of this type is carried, so the
        // result is 0 instead of an exception; a null inventory also gives 0.
        return _inv == null ? 0f : _inv.GetAllItems().Where(item => item != null && item.m_shared != null && item.m_shared.m_itemType == type && IsHeavyArmour(item)).Select(item => item.GetArmor()).DefaultIfEmpty(0f).Max();
    }

    private float BestArmorOfType(ItemDrop.ItemData.ItemType type)
    {
        if (_inv == null) return 0f;
        var best = 0f;
        foreach (var item in _inv.GetAllItems())
            if (item?.m_shared != null && item.m_shared.m_itemType == type && FitsGearClass(item))
                best = Mathf.Max(best, item.GetArmor() + ClassBias(item.m_shared));
        return best;
    }

    private float BestBlockPower()
    {
        if (_inv == null) return 0f;
        var best = 0f;
        foreach (var item in _inv.GetAllItems())
            if (item?.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                best = Mathf.Max(best, item.GetBaseBlockPower());
        return best;
    }

    /// <summary>Restocks the bow: if reserve ammo is low and storage or a drawer nearby
    /// holds the kind we use, walk there and take up to the configured supply.</summary>
    internal bool TryRestockAmmo()
    {
        // When the config entry is missing, the supply is 0 and restocking stays off.
        var want = InnConfig.ArrowSupply != null ? InnConfig.ArrowSupply.Value : 0;
        if (want <= 0 || Time.time < _nextAmmoRestock) return false;
        var bow = FindBow();
        // Restocking starts only below a third of the supply (integer division, at least 1). With
        // a supply of 20 the threshold is 6, so 6 or more arrows in reserve skip the restock. With
        // a supply of 2, the threshold is 1.
        if (bow == null || AmmoCount(bow) >= Mathf.Max(1, want / 3))
            return NothingToRestock();
        FindAmmoSource(bow.m_shared.m_ammoType, out var src, out var drawer, out var ammo);
        if (src == null && drawer == null)
            return NothingToRestock();
        // Out of reach means the settler walks; that still returns true while the approach
        // continues.
        if (!AtAmmoSource(src, drawer))
            return WalkToAmmo(src, drawer);
        // Arriving clears any earlier give-up window.
        _ammoStorageGiveUpUntil = 0f;
        Hold();
        // Requests only the shortfall: a supply of 20 with 5 held asks for 15.
        var taken = src != null
            ? WithdrawAvailableFromStorage(src, ammo, want - AmmoCount(bow), false, null, 0)
            : ItemDrawerBridge.Withdraw(_inv, drawer, ammo, want - AmmoCount(bow));
        // The 60-second cooldown applies whatever amount was taken, including zero, so an empty
        // source is not polled every frame.
        _nextAmmoRestock = Time.time + 60f;
        if (taken > 0)
            Diagnostics.Log($"Innangard[guard]: {PanelName} took {taken} x {ammo}");
        SetStatus("$inn_doing_fetch_arrows");
        return true;
    }

    private bool NothingToRestock()
    {
        // This shared exit pushes the next attempt 60 seconds out and reports that no restock is
        // in progress.
        _nextAmmoRestock = Time.time + 60f;
        return false;
    }

    private bool AtAmmoSource(Container storage, ItemDrawerBridge.Target drawer)
    {
        // A chest is tested with storage reach; only when there is no chest is the drawer tested
        // within 2.75 units.
        return storage != null ? CanReachStorage(storage.gameObject) : ItemDrawerBridge.CanReach(this, drawer, 2.75f);
    }

    private bool WalkToAmmo(Container storage, ItemDrawerBridge.Target drawer)
    {
        // While the give-up window from a blocked path is open, no new approach starts.
        if (Time.time < _ammoStorageGiveUpUntil) return NothingToRestock();
        if (storage != null) ApproachStorage(storage.gameObject, false);
        else Approach(drawer.GameObject, SameFloor, false);
        // A blocked path gives up on walking for 15 seconds and on restocking for 60, and the
        // settler holds position.
        if (_ai.PathBlocked)
        {
            _ammoStorageGiveUpUntil = Time.time + 15f;
            _nextAmmoRestock = Time.time + 60f;
            Hold();
            return false;
        }
        SetStatus("$inn_doing_fetch_arrows");
        return true;
    }

    private void FindAmmoSource(string ammoType, out Container bestStorage, out ItemDrawerBridge.Target bestDrawer, out string bestAmmo)
    {
        bestStorage = null;
        bestDrawer = null;
        bestAmmo = null;
        if (string.IsNullOrEmpty(ammoType)) return;
        // Because most starts at 0 and the comparison is strict, empty stacks are never picked
        // and, on a tie, the first source found is kept.
        var most = 0;
        foreach (var storage in SceneObjectCache.Get<Container>(1f))
        {
            if (!IsUsableSettlementStorage(storage)) continue;
            var inv = storage.GetInventory();
            if (inv == null) continue;
            foreach (var item in inv.GetAllItems())
                if (IsAmmoFor(item, ammoType) && item.m_stack > most)
                {
                    most = item.m_stack;
                    bestStorage = storage;
                    // Only one of the two out sources is ever set; a chest win clears the drawer
                    // and a drawer win clears the chest.
                    bestDrawer = null;
                    bestAmmo = item.m_shared.m_name;
                }
        }
        // Drawers are compared against the same running maximum, so a drawer replaces a chest only
        // when its amount is strictly larger.
        foreach (var drawer in ItemDrawerBridge.FindTargets(this))
        {
            var item = drawer.ItemTemplate();
            if (!drawer.IsValid || drawer.Amount <= most || !IsAmmoFor(item, ammoType)) continue;
            most = drawer.Amount;
            bestStorage = null;
            bestDrawer = drawer;
            bestAmmo = item.m_shared.m_name;
        }
    }

    private static bool IsAmmoFor(ItemDrop.ItemData item, string ammoType)
    {
        // The item matches only with a positive stack, the Ammo item type and an ammo-type string
        // equal to the one the bow uses.
        return item != null && item.m_stack > 0 && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Ammo && item.m_shared.m_ammoType == ammoType;
    }

    /// <summary>One predicate for resident storage reads and pulls.</summary>
    internal bool IsUsableSettlementStorage(Container storage)
    {
        // Each check can reject on its own; a chest qualifies only after passing all of them,
        // ending with the owner's access and ward rights.
        if (storage == null || !ChestSortRules.IsStationaryPlayerChest(storage)) return false;
        if (Innangard.Trade.TradeChest.Is(storage)) return false;
        if (ChestSortRules.LeftAlone(storage)) return false;
        // The component's in-use state and the synced ZDO flag are both read; either one marks the
        // chest busy.
        if (storage.IsInUse() || storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1) return false;
        if (!InSettlementArea(storage.transform.position)) return false;
        var id = storage.gameObject.GetInstanceID();
        // Set-aside marks are keyed by the Unity instance ID of the chest's GameObject.
        if (IsSetAside(id)) return false;
        return storage.CheckAccess(OwnerId) && WardAdmitsOwner(storage.transform.position);
    }

    private bool WardAdmitsOwner(Vector3 point)
    {
        // Every enabled ward covering the point must either be created by the owner or permit
        // them; one refusal rejects, and with no ward covering the point the result is true. A
        // ward without a piece counts as creator 0.
        foreach (var area in PrivateArea.m_allAreas)
        {
            if (area == null || !area.IsEnabled() || !area.IsInside(point, 0)) continue;
            if ((area.m_piece != null ? area.m_piece.GetCreator() : 0L) != OwnerId && !area.IsPermitted(OwnerId)) return false;
        }
        return true;
    }

    internal int SettlementHarmOn(int day)
    {
        var frithstone = Frithstone.FindFor(Home, OwnerId);
        // With no Frithstone found for this home and owner, the harm count is 0.
        return frithstone != null ? frithstone.Alarm.HarmOn(day) : 0;
    }

    internal bool HasShelteredFire()
    {
        // The roof test samples a point one unit above Home. It then needs a valid fireplace
        // within 12 units of Home that has fuel above zero in its ZDO.
        Cover.GetCoverForPoint(Home + Vector3.up, out _, out var isRoofed, 0.5f);
        return isRoofed && SceneObjectCache.Get<Fireplace>(1.5f).Any(fire => fire != null && fire.m_nview != null && fire.m_nview.IsValid() && Vector3.Distance(fire.transform.position, Home) <= 12f && fire.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f) > 0f);
    }

    internal bool HasRoleEquipment(SettlerRole role)
    {
        // Guard and Follower both need only a weapon; roles not listed here count as equipped.
        return role switch
        {
            SettlerRole.Lumberjack => FindAxe() != null,
            SettlerRole.Miner => FindPickaxe() != null,
            SettlerRole.Guard => FindWeapon() != null,
            SettlerRole.Builder => FindHammer() != null,
            SettlerRole.Follower => FindWeapon() != null,
            SettlerRole.Farmer => FindCultivator() != null,
            _ => true
        };
    }

    /// <summary>A leaving settler's inventory lands at The Frithstone.
    /// Best effort and diagnosed — a settler must never linger because this step failed.</summary>
    internal void LeaveInventoryAtFrithstone()
    {
        // An empty or absent inventory leaves nothing behind. Otherwise the grave is tried first
        // and the ground scatter is the fallback.
        if (_inv == null || _inv.NrOfItems() == 0) return;
        if (TryLeaveSack())
            return;
        ScatterAtFrithstone();
    }

    /// <summary>Leaves every carried item in a normal Valheim grave instead of spilling around
    /// The Frithstone. The ground scatter remains only when the grave cannot be created.</summary>
    private bool TryLeaveSack()
    {
        GameObject created = null;
        try
        {
            // If the player prefab or its tombstone template is missing, the method returns false
            // before anything on the settler changes.
            var graveTemplate = ZNetScene.instance?.GetPrefab("Player")?.GetComponent<Player>()?.m_tombstone;
            if (graveTemplate == null) return false;
            // Unequipping happens before the grave exists, so if the grave then fails the items
            // stay unequipped and are scattered instead.
            _body.UnequipAllItems();
            var position = Home + Vector3.up * 0.8f;
            created = UnityEngine.Object.Instantiate(graveTemplate, position, Quaternion.identity);
            var container = created.GetComponent<Container>();
            var tombstone = created.GetComponent<TombStone>();
            if (container == null || tombstone == null)
            {
                // A spawned object lacking a container or tombstone is destroyed, so no unusable
                // grave is left, and the scatter runs.
                UnityEngine.Object.Destroy(created);
                return false;
            }
            // All carried items move from the settler's inventory into the grave's.
            container.GetInventory().MoveAll(_inv);
            tombstone.Setup(DisplayName, OwnerId);
            SettlerPresence.MarkSettlerGrave(created.GetComponent<ZNetView>());
            return true;
        }
        catch (Exception ex)
        {
            // An exception only logs a warning; the false result sends the inventory to the ground
            // scatter.
            Jotunn.Logger.LogWarning($"Innangard: departure sack failed: {ex.Message}");
            return false;
        }
    }

    private void ScatterAtFrithstone()
    {
        // Drops run over a copied list, and the inventory is then cleared in one call after every
        // item has been dropped.
        foreach (var item in _inv.GetAllItems().ToList())
        {
            // Each item lands at a random point within 0.8 units of Home, 0.8 units up.
            var jitter = UnityEngine.Random.insideUnitCircle * 0.8f;
            ItemDrop.DropItem(item, item.m_stack,
                Home + new Vector3(jitter.x, 0.8f, jitter.y), Quaternion.identity);
        }

        _inv.RemoveAll();
    }

    /// <summary>Copies a settler's needs, mood and day markers from one ZDO to another,
    /// clearing any meal in progress on the destination.</summary>
    internal static void CopyNeedsState(ZDO source, ZDO destination)
    {
        var persistence = SettlerPersistence.Of(destination);
        persistence.NeedsStarted = SettlerPersistence.Of(source).NeedsStarted;
        persistence = SettlerPersistence.Of(destination); persistence.Happiness = SettlerPersistence.Of(source).Happiness;
        persistence = SettlerPersistence.Of(destination); persistence.MoraleReasons = SettlerPersistence.Of(source).MoraleReasons;
        // An unset judged day on the source is written as -1.
        persistence = SettlerPersistence.Of(destination); persistence.NeedsJudgedDay = SettlerPersistence.Of(source).NeedsJudgedDayOr(-1);
        persistence = SettlerPersistence.Of(destination); persistence.UnhappyDays = SettlerPersistence.Of(source).UnhappyDays;
        string[] ints = ["inn_dinner_day", "inn_dinner_missed_day",
            "inn_breakfast_day", "inn_breakfast_missed_day",
            "inn_sleep_started_day", "inn_slept_day", "inn_healed_day",
            "inn_sleep_missed_day", "inn_seated_meal_day",
            "inn_social_meal_day", "inn_threat_day", "inn_socialized_day",
            "inn_fav_meal_day", "inn_mixed_meal_day",
            "inn_night_skipped_day", "inn_night_lived_day"];
        persistence = SettlerPersistence.Of(destination); persistence.MixedMealIngredients = SettlerPersistence.Of(source).MixedMealIngredients;
        foreach (var key in ints)
            destination.Set(key, source.GetInt(key, -1));
        persistence = SettlerPersistence.Of(destination); persistence.SleepStartedAt = SettlerPersistence.Of(source).SleepStartedAt;
        persistence = SettlerPersistence.Of(destination); persistence.LastFood = SettlerPersistence.Of(source).LastFood;
        persistence = SettlerPersistence.Of(destination); persistence.FavouriteFood = SettlerPersistence.Of(source).FavouriteFood;
        persistence = SettlerPersistence.Of(destination); persistence.FavouriteKnown = SettlerPersistence.Of(source).FavouriteKnown;
        // The meal fields are zeroed last, so the destination never resumes a meal that started on
        // the source.
        persistence = SettlerPersistence.Of(destination); persistence.MealKind = 0;
        persistence = SettlerPersistence.Of(destination); persistence.MealEnd = 0L;
        persistence = SettlerPersistence.Of(destination); persistence.MealSearchUntil = 0L;
    }

    /// <summary>Settler.VisualScale renders through the resident's Humanoid Visual INSTANCE.
    /// The root scale is kept at one.</summary>
    private void MaintainVisualScale()
    {
        var rootScale = transform.localScale;
        // An outside change to the root scale is undone every call, but the warning is logged only
        // once per instance.
        if (!Approximately(rootScale, Vector3.one))
        {
            if (!_unexpectedRootScaleLogged)
            {
                _unexpectedRootScaleLogged = true;
                var configured = InnConfig.VisualScale != null ? InnConfig.VisualScale.Value : 1f;
                Jotunn.Logger.LogWarning($"Innangard[scale]: detected external resident root scale " +
                    $"{rootScale.x:0.###}, {rootScale.y:0.###}, {rootScale.z:0.###}; " +
                    $"normalized it before applying Settler.VisualScale {configured:0.##}");
            }
            transform.localScale = Vector3.one;
        }

        if (_residentVisualRoot == null)
        {
            // The Humanoid's visual is preferred; otherwise a child named "Visual" is used, and
            // the result is cached.
            _residentVisualRoot = _body != null && _body.m_visual != null ? _body.m_visual.transform : transform.Find("Visual");
        }
        if (_residentVisualRoot == null)
            return;
        if (!_residentVisualScaleCaptured)
        {
            // The base scale is captured only once, so scaling never compounds. With a base of 1
            // and a setting of 1.2 the target stays 1.2 on every call, never 1.44.
            _residentVisualBaseScale = _residentVisualRoot.localScale;
            _residentVisualScaleCaptured = true;
        }
        var desired = InnConfig.VisualScale != null ? InnConfig.VisualScale.Value : 1f;
        // Out-of-range settings are clamped to the allowed visual scale limits before use.
        desired = Mathf.Clamp(desired, MinimumVisualScale, MaximumVisualScale);
        var target = _residentVisualBaseScale * desired;
        // The transform is written only when it differs from the target.
        if (!Approximately(_residentVisualRoot.localScale, target))
            _residentVisualRoot.localScale = target;
    }

    private static bool Approximately(Vector3 first, Vector3 second)
    {
        // Component-wise, each axis compared with Unity's float tolerance.
        return Mathf.Approximately(first.x, second.x) &&
               Mathf.Approximately(first.y, second.y) &&
               Mathf.Approximately(first.z, second.z);
    }

    /// <summary>One line of small talk: a sharp or temper word when the mood calls for it, a like
    /// or a favourite when it doesn't, word of the work, else the usual talk.</summary>
    internal string PickChatterLine() =>
        SettlerChatter.Pick(Happiness, Needs.MoraleReasonKeys(), Trait, EffectiveRole, SkillLevel(EffectiveRole));

    /// <summary>The settler pipes up when something worth saying has just happened around him.
    /// At most every 45s per settler, and only in company. Owner client only.</summary>
    internal void SayMoment(string moment)
    {
        // Only the owner client of a valid settler speaks, only with social rest enabled, and only
        // once the 45-second wait has ended.
        if (!Valid || !_nview.IsOwner() || !SocialRestEnabled || Time.time < _nextMomentLine) return;
        // The cooldown starts only after the coin toss passes, so a skipped chance does not delay
        // the next moment.
        if (UnityEngine.Random.value > 0.5f) return;
        _nextMomentLine = Time.time + 45f;
        Company.PublishSocialLine(SettlerChatter.Moment(moment));
    }

    /// <summary>
    /// The values are explicit, so each reason keeps its number if members are reordered.
    /// </summary>
    internal enum ChopSearchBlock
    {
        None = 0,
        Nothing = 1,
        OutsideArea = 2,
        TierTooLow = 3,
        MaterialFiltered = 4,
        BuiltOn = 5,
        AllBlacklisted = 6,
    }

    private struct ChopSearchCount
    {
        internal int Timber;
        internal int Seen;
        internal int InArea;
        internal int TierOk;
        internal int AllowedOk;
        internal int Usable;
        internal int BuiltOn;
        internal float Nearest;
    }

    internal enum GearClass
    {
        Fighter = 0,
        Skirmisher = 1,
        Civilian = 2,
    }

    /// <summary>
    /// A strike count and the time of the last strike, used as the values of _setAsideStrikes and
    /// _storagePostFailures.
    /// </summary>
    private struct SetAsideStrikes
    {
        internal int Count;
        internal float Last;
    }
}
