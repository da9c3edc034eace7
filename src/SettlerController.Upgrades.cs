/*
 * Scores a candidate item as a gear upgrade for this settler, restocks a bow's ammunition from
 * settlement storage, decides which chests a settler may use, and hands off or drops a settler's
 * belongings and saved state. GearUpgradeValue rejects items that would displace a gift, then
 * compares armour, block power, tool tier or combat damage against the best matching item already
 * in `_inv`, giving a positive score only for a gain. TryRestockAmmo is throttled by
 * `_nextAmmoRestock`: it finds the largest matching ammo stack, walks there through WalkToAmmo and
 * withdraws once in reach. LeaveInventoryAtFrithstone tries a tombstone sack at Home and falls
 * back to scattering the items there. CopyNeedsState moves needs, morale, day markers and feast
 * progress from one ZDO to another.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;
using Innangard.Jobs;
using Innangard.Trade;

namespace Innangard {
internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
{
    private readonly Dictionary<SettlerRole, ISettlerJob> _jobs = new Dictionary<SettlerRole, ISettlerJob>();
    private float _lastWorkAt = -1000f;
    internal Vector3 _lastRefusedWaitPosition = Vector3.positiveInfinity;
    private readonly List<(Collider, Collider)> _helmIgnored = new List<(Collider, Collider)>();
    private float _stuckBest = float.MaxValue;
    private readonly Dictionary<int, float> _setAsideUntil = new Dictionary<int, float>();

    private static readonly string[] LegacyBuildingWorkerKeys =
        {"inn_building_worker_0", "inn_building_worker_1", "inn_building_worker_2"};
    private static readonly HashSet<string> WoodNames = new HashSet<string> { "$item_wood", "$item_finewood", "$item_roundlog", "$item_ancientbark", "$item_yggdrasilwood", "$item_blackwood", "$item_elderbark" };
    internal static readonly HashSet<string> OreNames = new HashSet<string> { "$item_stone", "$item_copperore", "$item_tinore", "$item_silverore", "$item_obsidian", "$item_ironscrap", "$item_flametalore" };
    private static readonly int ForwardSpeedHash = ZSyncAnimation.GetHash("forward_speed");
    private static readonly int SidewaySpeedHash = ZSyncAnimation.GetHash("sideway_speed");
    private static readonly int TurnSpeedHash = ZSyncAnimation.GetHash("turn_speed");
    private static readonly float[] InteractEyeHeights = { 1.05f, 1.6f, 0.55f };

    private static readonly int GraveGroundLayer = LayerMask.NameToLayer("terrain");

    private static readonly Dictionary<SettlerRole, string> RoleSources = BuildRoleSources();

    /// <summary>
    /// Static, so one sixteen-slot raycast buffer is shared by every settler instance.
    /// </summary>
    private static readonly RaycastHit[] BuiltHits = new RaycastHit[16];

    private static readonly string[] AnimalProductWords = { "meat", "hide", "pelt", "leather", "feather", "trophy", "bonefragments", "entrails" };

    /// <summary>
    /// Three delays in seconds, in rising order.
    /// </summary>
    private static readonly float[] ToolReturnPutOffSteps = { 120f, 600f, 1800f };

    internal readonly IntentArbiter _intents = new IntentArbiter();
    private int _breachFrame = -1;
    private float _alertCheckedAt = float.NegativeInfinity;
    private float _insideVillageCheckedAt = float.NegativeInfinity;
    private int[] _attachBoolHashes = Array.Empty<int>();
    private string[] _attachBoolNames = Array.Empty<string>();
    private string _ditherFrom = string.Empty;
private float _storagePostBestLeft = float.MaxValue;
    private readonly List<(Vector3 position, float left)> _unreachedPosts = new();
    private readonly Dictionary<int, SetAsideStrikes> _storagePostFailures = new();
private Vector3 _boundFor = new Vector3(float.MaxValue, 0f, 0f);
private float _rescuedAt = float.NegativeInfinity;
    private float _litterCheckedAt = float.NegativeInfinity;
    private readonly Dictionary<string, KeyValuePair<float, bool>> _forageStockMet = new(StringComparer.Ordinal);
    private readonly Dictionary<int, SetAsideStrikes> _setAsideStrikes = new();
private readonly Dictionary<string, bool> _roomFor = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed ordinally by string; holds the time to try again and how many times the return has
    /// already been put off.
    /// </summary>
    private readonly Dictionary<string, (float retryAt, int deferrals)> _toolReturnPutOff =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Cached answers, each paired with the time after which it must be worked out again.
    /// </summary>
    private readonly Dictionary<SettlerRole, (float retryAt, bool wanted)> _toolWantedSeen = new();
    private readonly Dictionary<ItemDrop.ItemData.ItemType, (float retryAt, bool value)> _lightArmourSeen = new();

    internal static readonly List<SettlerController> Instances=new();

    /// <summary>
    /// Only armour, shields, bows and non-tool weapons can collide with a gift: each is checked
    /// against carried items that CarriesGiven accepts for the same slot, same item type for armour
    /// and shields, any bow for bows, any non-bow non-tool weapon for melee. Tools and everything
    /// else return false.
    /// </summary>
    private bool ReplacesAGift(ItemDrop.ItemData candidate) {
        ItemDrop.ItemData.ItemType type=candidate.m_shared.m_itemType;
        if(IsArmourPiece(candidate)||type==ItemDrop.ItemData.ItemType.Shield)
            return CarriesGiven(item=>item.m_shared.m_itemType==type);
        if(IsBow(candidate))
            return CarriesGiven(item=>IsBow(item));
        if(IsWeaponType(candidate)&&!IsWorkTool(candidate))
            return CarriesGiven(item=>IsWeaponType(item)&&!IsBow(item)&&!IsWorkTool(item));
        return false;
    }

    internal float GearUpgradeFor(ItemDrop.ItemData candidate)=>GearUpgradeValue(candidate);

    /// <summary>
    /// Diagnostic text; times are printed as seconds remaining, so they go negative once the moment
    /// has passed.
    /// </summary>
    internal string GearFetchState() {
        return string.Format("autoEquip={0} nextLook={1:0}s giveUp={2:0}s ",InnConfig.AutoEquipFromStorage?.Value,_nextGearRestock-Time.time,_gearStorageGiveUpUntil-Time.time) +
               string.Format("anotherTradesTool={0} smithMending={1}",CarriesAnotherTradesTool(),_current is SmithJob);
    }

    private float GearUpgradeValue(ItemDrop.ItemData candidate) {
        // Null, empty-stack, or worn-out items with durability score nothing.
        if(candidate?.m_shared==null||candidate.m_stack<=0||candidate.m_shared.m_useDurability&&candidate.m_durability<=0f) return 0f;
        ItemDrop.ItemData.SharedData shared=candidate.m_shared;
        // An item that would push out a gift is never worth taking, however much better it is.
        if(ReplacesAGift(candidate)) return 0f;
        // Outside the settler's gear class, only heavy armour that HeavyFallbackAllowed accepts is
        // scored, against the best heavy piece of the same type with no class bias; e.g. a
        // candidate of armour 28 against a carried best of 20 scores 8.
        if(!FitsGearClass(candidate)) {
            if(!IsHeavyArmour(candidate)||!HeavyFallbackAllowed(candidate)) return 0f;
            return Mathf.Max(0f,candidate.GetArmor()-BestHeavyOfType(shared.m_itemType));
        }
        switch(shared.m_itemType) {
            case ItemDrop.ItemData.ItemType.Helmet:
            case ItemDrop.ItemData.ItemType.Chest:
            case ItemDrop.ItemData.ItemType.Legs:
            case ItemDrop.ItemData.ItemType.Shoulder:
                // The class bias is applied to the candidate and, inside BestArmorOfType, to
                // carried pieces, so both sides are compared the same way. Fighter, candidate
                // armour 20 with movement modifier -0.05 gives 23; against a best of 18 it scores
                // 5.
                return Mathf.Max(0f,candidate.GetArmor()+ClassBias(shared)-BestArmorOfType(shared.m_itemType));
            case ItemDrop.ItemData.ItemType.Shield:
                // Shields count half the block-power gain: block 40 against a carried 30 scores 5.
                return Mathf.Max(0f,candidate.GetBaseBlockPower()-BestBlockPower())*0.5f;
        }

        // Axes and pickaxes are judged by tool tier, for their own trade or for anyone on a road
        // crew.
        if(IsAxe(candidate)&&(Role==SettlerRole.Lumberjack||RoadCrewOf!=0L))
            return ToolUpgrade(candidate,FindAxe());
        if(shared.m_damages.m_pickaxe>0f&&(Role==SettlerRole.Miner||RoadCrewOf!=0L))
            return ToolUpgrade(candidate,FindPickaxe());
        // Hammer, cultivator and rod score a flat 25 only when the role has none yet; a better one
        // never counts as an upgrade.
        if(shared.m_name=="$item_hammer")
            return Role==SettlerRole.Builder&&FindHammer()==null?25f:0f;
        if(CropCatalog.IsCultivatingTool(candidate))
            return Role==SettlerRole.Farmer&&FindCultivator()==null?25f:0f;
        if(IsRod(candidate))
            return Role==SettlerRole.Fisherman&&FindRod()==null?25f:0f;
        // A hunter with no bow scores a bow at 40; otherwise only the gain in combat damage
        // counts.
        if(IsBow(candidate)&&Role==SettlerRole.Hunter) {
            ItemDrop.ItemData bow=FindBow();
            if(bow==null) return 40f;
            return Mathf.Max(0f,CombatDamage(candidate)-CombatDamage(bow));
        }
        // From here on only usable weapons can score.
        if(!IsWeaponType(candidate)||!IsUsableWeapon(candidate)) return 0f;
        // Bows and work tools that their own trade still wants are left for that trade.
        if((IsBow(candidate)||IsWorkTool(candidate))&&ToolWantedByItsTrade(candidate)) return 0f;
        // Settlers other than hunters and Fighter class keep to melee once they carry a melee
        // weapon.
        if(IsBow(candidate)&&Role!=SettlerRole.Hunter&&Gear!=GearClass.Fighter&&FindMeleeWeapon()!=null) return 0f;
        // A lumberjack carrying an axe takes no other melee weapon; axes for lumberjacks were
        // already scored above.
        if(!IsBow(candidate)&&Role==SettlerRole.Lumberjack&&FindAxe()!=null) return 0f;
        // A bow with no matching ammo in reach of AmmoCount is worth nothing.
        if(IsBow(candidate)&&AmmoCount(candidate)<=0) return 0f;

        // Bows compare against the carried bow; melee weapons against the strongest usable carried
        // weapon that is not a bow, work tool or load.
        ItemDrop.ItemData held=IsBow(candidate)
            ? FindBow()
            : _inv.GetAllItems()
                .Where(item=>IsUsableWeapon(item)&&!IsBow(item)&&!IsWorkTool(item)&&!IsLoad(item))
                .OrderByDescending(item=>CombatDamage(item))
                .FirstOrDefault();
        // Work tools that got this far never score as weapons.
        if(IsWorkTool(candidate)) return 0f;
        float heldDamage=CombatDamage(held);
        float candidateDamage=CombatDamage(candidate);
        // Only a strict damage gain counts: 34 against a held 30 scores 4, equal damage scores 0.
        return candidateDamage>heldDamage?candidateDamage-heldDamage:0f;
    }

    /// <summary>
    /// Having no tool is worth 30; otherwise 10 plus 5 per tier gained, so tier 3 over tier 1
    /// scores 20, and a same or lower tier scores 0.
    /// </summary>
    private float ToolUpgrade(ItemDrop.ItemData candidate,ItemDrop.ItemData held) {
        if(held==null) return 30f;
        int candidateTier=candidate.m_shared.m_toolTier;
        int heldTier=held.m_shared.m_toolTier;
        return candidateTier>heldTier?10f+(candidateTier-heldTier)*5f:0f;
    }

    /// <summary>
    /// The bias turns the movement modifier into armour points. At -0.05, Fighter gains 3 (0.05 × 60)
    /// and Skirmisher loses 5 (0.05 × 100). Other classes ignore it.
    /// </summary>
    private float ClassBias(ItemDrop.ItemData.SharedData shared) {
        switch(Gear) {
            case GearClass.Fighter: return -shared.m_movementModifier*60f;
            case GearClass.Skirmisher: return shared.m_movementModifier*100f;
            default: return 0f;
        }
    }

    /// <summary>
    /// DefaultIfEmpty(0) keeps Max from throwing when no heavy piece of that type is carried.
    /// </summary>
    private float BestHeavyOfType(ItemDrop.ItemData.ItemType type) {
        if(_inv==null) return 0f;
        return _inv.GetAllItems()
            .Where(item=>item?.m_shared!=null&&item.m_shared.m_itemType==type&&IsHeavyArmour(item))
            .Select(item=>item.GetArmor())
            .DefaultIfEmpty(0f)
            .Max();
    }

    /// <summary>
    /// Only pieces that fit the gear class count, each with its class bias; starting at 0 means a
    /// piece whose biased score is negative counts as nothing.
    /// </summary>
    private float BestArmorOfType(ItemDrop.ItemData.ItemType type) {
        if(_inv==null) return 0f;
        float best=0f;
        foreach(ItemDrop.ItemData item in _inv.GetAllItems())
            if(item?.m_shared!=null&&item.m_shared.m_itemType==type&&FitsGearClass(item))
                best=Mathf.Max(best,item.GetArmor()+ClassBias(item.m_shared));
        return best;
    }

    /// <summary>
    /// The strongest base block power among carried shields, or 0 with none.
    /// </summary>
    private float BestBlockPower() {
        if(_inv==null) return 0f;
        float best=0f;
        foreach(ItemDrop.ItemData item in _inv.GetAllItems())
            if(item?.m_shared!=null&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Shield)
                best=Mathf.Max(best,item.GetBaseBlockPower());
        return best;
    }

    /// <summary>
    /// Returns true while this tick is spent on the restock, walking or withdrawing, and false when
    /// the caller should do something else.
    /// </summary>
    internal bool TryRestockAmmo() {
        // A missing or non-positive ArrowSupply turns restocking off.
        int supply=InnConfig.ArrowSupply!=null?InnConfig.ArrowSupply.Value:0;
        if(supply<=0||Time.time<_nextAmmoRestock) return false;
        ItemDrop.ItemData bow=FindBow();
        // Restocks only below a third of the supply, never below 1: supply 60 starts at fewer than
        // 20 arrows, while supply 2 gives a threshold of 1, so only an empty quiver.
        if(bow==null||AmmoCount(bow)>=Mathf.Max(1,supply/3)) return NothingToRestock();
        FindAmmoSource(bow.m_shared.m_ammoType,out Container storage,out ItemDrawerBridge.Target drawer,out string ammoName);
        if(storage==null&&drawer==null) return NothingToRestock();
        // The settler walks until it is in reach before withdrawing anything.
        if(!AtAmmoSource(storage,drawer)) return WalkToAmmo(storage,drawer);
        // Reaching a source clears any give-up window left from a blocked path.
        _ammoStorageGiveUpUntil=0f;
        Hold();
        // Asks for the shortfall up to the full supply: supply 60 with 15 held asks for 45.
        int taken=storage!=null
            ? WithdrawAvailableFromStorage(storage,ammoName,supply-AmmoCount(bow),false,null,0)
            : ItemDrawerBridge.Withdraw(_inv,drawer,ammoName,supply-AmmoCount(bow));
        // The next check is pushed back whether or not anything was taken.
        _nextAmmoRestock=Time.time+AmmoRestockInterval;
        if(taken>0)
            Diagnostics.Log($"Innangard[guard]: {PanelName} took {taken} x {ammoName}");
        SetStatus("$inn_doing_fetch_arrows");
        return true;
    }

    /// <summary>
    /// Delays the next look by one interval and returns false so the caller moves on.
    /// </summary>
    private bool NothingToRestock() {
        _nextAmmoRestock=Time.time+AmmoRestockInterval;
        return false;
    }

    /// <summary>
    /// Drawers count as reached within 2.75; chests use the settler's usual storage reach.
    /// </summary>
    private bool AtAmmoSource(Container storage,ItemDrawerBridge.Target drawer) {
        if(storage==null) return ItemDrawerBridge.CanReach(this,drawer,2.75f);
        return CanReachStorage(storage.gameObject);
    }

    private bool WalkToAmmo(Container storage,ItemDrawerBridge.Target drawer) {
        // During a give-up window the walk is not tried again.
        if(Time.time<_ammoStorageGiveUpUntil) return NothingToRestock();
        if(storage!=null) ApproachStorage(storage.gameObject,false);
        else Approach(drawer.GameObject,1.2f,false);
        // A blocked path starts a 15-second give-up and stops the settler rather than leaving it
        // walking.
        if(_ai.PathBlocked) {
            _ammoStorageGiveUpUntil=Time.time+15f;
            _nextAmmoRestock=Time.time+AmmoRestockInterval;
            Hold();
            return false;
        }
        SetStatus("$inn_doing_fetch_arrows");
        return true;
    }

    /// <summary>
    /// Picks the single largest matching stack, chests first and drawers after; a drawer wins only
    /// when strictly larger. Each new best clears the other out value, so at most one of storage
    /// and drawer is set. bestStack starts at 0, so stacks of zero are never picked, and an empty
    /// ammo type leaves all three null.
    /// </summary>
    private void FindAmmoSource(string ammoType,out Container bestStorage,out ItemDrawerBridge.Target bestDrawer,out string bestAmmo) {
        bestStorage=null; bestDrawer=null; bestAmmo=null;
        if(string.IsNullOrEmpty(ammoType)) return;
        int bestStack=0;
        foreach(Container storage in SceneObjectCache.Get<Container>(1f)) {
            if(!IsUsableSettlementStorage(storage)) continue;
            Inventory inventory=storage.GetInventory();
            if(inventory==null) continue;
            foreach(ItemDrop.ItemData item in inventory.GetAllItems()) {
                if(IsAmmoFor(item,ammoType)&&item.m_stack>bestStack) {
                    bestStack=item.m_stack;
                    bestStorage=storage;
                    bestDrawer=null;
                    bestAmmo=item.m_shared.m_name;
                }
            }
        }
        foreach(ItemDrawerBridge.Target drawer in ItemDrawerBridge.FindTargets(this)) {
            ItemDrop.ItemData template=drawer.ItemTemplate();
            if(drawer.IsValid&&drawer.Amount>bestStack&&IsAmmoFor(template,ammoType)) {
                bestStack=drawer.Amount;
                bestStorage=null;
                bestDrawer=drawer;
                bestAmmo=template.m_shared.m_name;
            }
        }
    }

    private static bool IsAmmoFor(ItemDrop.ItemData item,string ammoType)=>
        item!=null&&item.m_stack>0&&item.m_shared.m_itemType==ItemDrop.ItemData.ItemType.Ammo&&item.m_shared.m_ammoType==ammoType;

    /// <summary>
    /// Each check rejects: not a fixed player chest, a trade chest, a chest left alone, open or
    /// flagged in use, outside the settlement, set aside, or shut to the owner by access or a ward.
    /// </summary>
    internal bool IsUsableSettlementStorage(Container storage) {
        if(storage==null||!ChestSortRules.IsStationaryPlayerChest(storage)) return false;
        if(TradeChest.Is(storage)) return false;
        if(ChestSortRules.LeftAlone(storage)) return false;
        // The ZDO flag catches use by another peer that IsInUse alone may not show.
        if(storage.IsInUse()||storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse,0)==1) return false;
        if(!InSettlementArea(storage.transform.position)) return false;
        if(IsSetAside(storage.gameObject.GetInstanceID())) return false;
        return storage.CheckAccess(OwnerId)&&WardAdmitsOwner(storage.transform.position);
    }

    /// <summary>
    /// Any enabled ward covering the point vetoes it unless the owner built it or is permitted;
    /// with no covering ward the point is allowed.
    /// </summary>
    private bool WardAdmitsOwner(Vector3 point) {
        foreach(PrivateArea ward in PrivateArea.m_allAreas) {
            if(ward==null||!ward.IsEnabled()||!ward.IsInside(point,0f)) continue;
            long creator=ward.m_piece!=null?ward.m_piece.GetCreator():0L;
            if(creator!=OwnerId&&!ward.IsPermitted(OwnerId)) return false;
        }
        return true;
    }

    /// <summary>
    /// With no frithstone for this home and owner the harm count is 0.
    /// </summary>
    internal int SettlementHarmOn(int day) {
        Frithstone stone=Frithstone.FindFor(Home,OwnerId);
        return stone==null?0:stone.Alarm.HarmOn(day);
    }

    /// <summary>
    /// Roles not listed need no equipment and always report true.
    /// </summary>
    internal bool HasRoleEquipment(SettlerRole role) {
        switch(role) {
            case SettlerRole.Lumberjack: return FindAxe()!=null;
            case SettlerRole.Miner: return FindPickaxe()!=null;
            case SettlerRole.Guard: return FindWeapon()!=null;
            case SettlerRole.Builder: return FindHammer()!=null;
            case SettlerRole.Follower: return FindWeapon()!=null;
            case SettlerRole.Farmer: return FindCultivator()!=null;
            default: return true;
        }
    }

    /// <summary>
    /// Nothing happens on an empty inventory; the sack is tried first and scattering is the
    /// fallback.
    /// </summary>
    internal void LeaveInventoryAtFrithstone() {
        if(_inv==null||_inv.NrOfItems()==0) return;
        if(TryLeaveSack()) return;
        ScatterAtFrithstone();
    }

    /// <summary>
    /// Borrows the player prefab's tombstone; any failure returns false so the caller scatters
    /// instead.
    /// </summary>
    private bool TryLeaveSack() {
        try {
            GameObject tombstonePrefab=ZNetScene.instance?.GetPrefab("Player")?.GetComponent<Player>()?.m_tombstone;
            if(tombstonePrefab==null) return false;
            // Unequips first so equipped items move with the rest.
            _body.UnequipAllItems();
            GameObject sack=UnityEngine.Object.Instantiate(tombstonePrefab,Home+Vector3.up*0.8f,Quaternion.identity);
            Container container=sack.GetComponent<Container>();
            TombStone tombStone=sack.GetComponent<TombStone>();
            // Without both components the sack cannot hold or show the items, so it is destroyed
            // and the fallback runs.
            if(container==null||tombStone==null) {
                UnityEngine.Object.Destroy(sack);
                return false;
            }
            // Cargo marks are stripped before the move so the items leave as plain belongings.
            foreach(ItemDrop.ItemData item in _inv.GetAllItems()) StripCargoMarks(item);
            container.GetInventory().MoveAll(_inv);
            tombStone.Setup(DisplayName,OwnerId);
            SettlerPresence.MarkSettlerGrave(sack.GetComponent<ZNetView>());
            return true;
        } catch(Exception e) {
            Jotunn.Logger.LogWarning("Innangard: departure sack failed: "+e.Message);
            return false;
        }
    }

    /// <summary>
    /// Iterates a copy, drops each stack within 0.8 of Home and 0.8 above it, then clears the
    /// inventory so the dropped items are not also kept.
    /// </summary>
    private void ScatterAtFrithstone() {
        foreach(ItemDrop.ItemData item in _inv.GetAllItems().ToList()) {
            Vector2 offset=UnityEngine.Random.insideUnitCircle*0.8f;
            StripCargoMarks(item);
            ItemDrop.DropItem(item,item.m_stack,Home+new Vector3(offset.x,0.8f,offset.y),Quaternion.identity);
        }
        _inv.RemoveAll();
    }

    /// <summary>
    /// Copies needs, morale and carried-over records, then resets any meal in progress so the
    /// destination starts without one.
    /// </summary>
    internal static void CopyNeedsState(ZDO source,ZDO destination) {
        SettlerPersistence to=SettlerPersistence.Of(destination);
        SettlerPersistence from=SettlerPersistence.Of(source);
        to.NeedsStarted=from.NeedsStarted;
        to.Happiness=from.Happiness;
        to.MoraleReasons=from.MoraleReasons;
        to.NeedsJudgedDay=from.NeedsJudgedDayOr(-1);
        to.UnhappyDays=from.UnhappyDays;
        Newcomers.CarryOver(source,destination);
        SettlerSaga.CarryOver(source,destination);
        SettlerBonds.CarryOver(source,destination);
        SettlerQuirks.CarryOver(source,destination);
        UtangardRations.CarryOver(source,destination);
        to.MixedMealIngredients=from.MixedMealIngredients;
        string[] dayKeys={
            "inn_dinner_day","inn_dinner_missed_day","inn_breakfast_day","inn_breakfast_missed_day",
            "inn_sleep_started_day","inn_slept_day","inn_healed_day","inn_sleep_missed_day",
            "inn_seated_meal_day","inn_social_meal_day","inn_threat_day","inn_socialized_day",
            "inn_mixed_meal_day","inn_night_skipped_day","inn_night_lived_day"};
        // Missing day markers are copied as -1 rather than skipped, so stale values on the
        // destination are overwritten.
        foreach(string key in dayKeys) destination.Set(key,source.GetInt(key,-1));
        to.SleepStartedAt=from.SleepStartedAt;
        to.LastFood=from.LastFood;
        to.MealKind=0;
        to.MealEnd=0L;
        to.MealSearchUntil=0L;
        // Feast progress is copied only if the source joined a feast; portions and drink restart
        // at zero.
        long feastJoined=source.GetLong("inn_feast_joined",0L);
        if(feastJoined>0L) {
            destination.Set("inn_feast_joined",feastJoined);
            destination.Set("inn_feast_joined_day",source.GetInt("inn_feast_joined_day",int.MinValue));
            destination.Set("inn_feast_points",source.GetInt("inn_feast_points",0));
            destination.Set("inn_feast_paid",source.GetInt("inn_feast_paid",0));
            destination.Set("inn_feast_portions",0);
            destination.Set("inn_feast_drink",0);
        }
    }

/// <summary>
/// Forces the root back to scale one, logging only the first time, then scales the visual child
/// from its first-seen scale by the clamped configured factor. Capturing the base once keeps
/// repeated calls from compounding: base 1 with factor 1.2 stays 1.2, not 1.44.
/// </summary>
private void MaintainVisualScale() {
        Vector3 rootScale=transform.localScale;
        if(!Approximately(rootScale,Vector3.one)) {
            if(!_unexpectedRootScaleLogged) {
                _unexpectedRootScaleLogged=true;
                float configured=InnConfig.VisualScale != null ? InnConfig.VisualScale.Value : 1f;
                Jotunn.Logger.LogWarning("Innangard[scale]: detected external resident root scale " +
                                         string.Format("{0:0.###}, {1:0.###}, {2:0.###}; ",rootScale.x,rootScale.y,rootScale.z) +
                                         string.Format("normalized it before applying Settler.VisualScale {0:0.##}",configured));
            }
            transform.localScale=Vector3.one;
        }

        if(_residentVisualRoot==null)
            _residentVisualRoot=_body!=null&&_body.m_visual!=null?_body.m_visual.transform:transform.Find("Visual");
        if(_residentVisualRoot==null) return;
        if(!_residentVisualScaleCaptured) { _residentVisualBaseScale=_residentVisualRoot.localScale; _residentVisualScaleCaptured=true; }
        float configuredScale=InnConfig.VisualScale != null ? InnConfig.VisualScale.Value : 1f;
        float residentScale=Mathf.Clamp(configuredScale,MinimumVisualScale,MaximumVisualScale);
        Vector3 want=_residentVisualBaseScale*residentScale;
        // Writes only when the scale differs, so steady frames leave the transform untouched.
        if(!Approximately(_residentVisualRoot.localScale,want)) _residentVisualRoot.localScale=want;
    }

    /// <summary>
    /// Compares each axis with Mathf.Approximately rather than exact float equality.
    /// </summary>
    private static bool Approximately(Vector3 first,Vector3 second) {
        return Mathf.Approximately(first.x,second.x)&&Mathf.Approximately(first.y,second.y)&&Mathf.Approximately(first.z,second.z);
    }

    internal string PickChatterLine()=>SettlerChatter.Pick(this,EffectiveRole);

    internal void SayMoment(string moment) {
        // Only the owner speaks, only with social rest enabled, at most once every 45 seconds, and
        // then on half of the calls.
        if(!Valid||!_nview.IsOwner()||!SocialRestEnabled||Time.time<_nextMomentLine||UnityEngine.Random.value>.5f)return;
        _nextMomentLine=Time.time+45f; Company.PublishSocialLine(SettlerChatter.Moment(moment));
    }

    private bool IsWieldedWeapon(ItemDrop.ItemData item) => item!=null&&item.m_equipped&&IsUsableWeapon(item);

    /// <summary>
    /// Items that do not use durability always count as unbroken.
    /// </summary>
    internal static bool IsUnbroken(ItemDrop.ItemData item) => !item.m_shared.m_useDurability||item.m_durability>0f;
    internal static bool HasDurabilityLeft(ItemDrop.ItemData item) => !item.m_shared.m_useDurability||item.m_durability>0f;
}
}
