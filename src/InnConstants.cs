/*
 * Gathers the fixed names and numbers that the mod's parts share. There are flag sets for
 * caretaker duties, farmer duties and intake roles, and plain enums for follower commands, modes
 * and combat stance and for the language setting. One static class holds string constants, which
 * fall into prefab names, ZDO value keys and RPC names. The code that writes a value or sends a
 * call and the code that reads or receives it meet only through the same string. A constant
 * therefore has to be used on both sides rather than retyped. Nothing here holds state or runs.
 */
using System;

namespace Innangard;

/// <summary>
/// Each duty owns one bit, so any mix of duties fits in one int. For example, Mending | Fires is 1
/// | 4 = 5, and it is tested with (duties &amp; Fires) != 0.
/// </summary>
[Flags]
internal enum CaretakerDuties
{
    /// <summary>
    /// None is 0, the empty set. Enum.HasFlag(None) is true for every value, so a check for a duty
    /// has to name that duty's own bit.
    /// </summary>
    None = 0,
    Mending = 1 << 0,
    Sorting = 1 << 1,
    Fires = 1 << 2,
    MachineFuel = 1 << 3,
    MachineInput = 1 << 4,
    Gathering = 1 << 5,
    /// <summary>
    /// All is every bit above: 1+2+4+8+16+32 = 63. A new duty takes the next free bit, 1 &lt;&lt;
    /// 6, and must be added here as well, or All will leave it out.
    /// </summary>
    All = Mending | Sorting | Fires | MachineFuel | MachineInput | Gathering
}

/// <summary>
/// There are two bits, so the only sets are 0 through 3. Both is the same value, 3, as Sowing |
/// Reaping, not a third duty, so a switch case on Both also catches a set built from the two bits.
/// </summary>
[Flags]
internal enum FarmerDuties
{
    None = 0,
    Sowing = 1 << 0,
    Reaping = 1 << 1,
    Both = Sowing | Reaping
}

/// <summary>
/// Numbering starts at 1, so default(FollowerCommand), which is 0, is none of the three commands.
/// </summary>
internal enum FollowerCommand
{
    FollowMe = 1,
    WaitHere = 2,
    ReturnHome = 3
}

/// <summary>
/// Returning is 0, so default(FollowerMode), or any 0 cast to this type, means Returning.
/// </summary>
internal enum FollowerMode
{
    Returning = 0,
    Following = 1,
    Waiting = 2
}

/// <summary>
/// Values are set by hand, so moving a member does not change the number it stands for. Defensive,
/// at 0, is the default.
/// </summary>
internal enum FollowerCombatMode
{
    Defensive = 0,
    Aggressive = 1,
    Passive = 2
}

/// <summary>
/// There is one bit per role: eleven roles, from 1 &lt;&lt; 0 = 1 up to 1 &lt;&lt; 10 = 1024. The
/// named sets below are unions of those bits, not roles of their own.
/// </summary>
[Flags]
internal enum IntakeRoles
{
    None = 0,
    Lumberjack = 1 << 0,
    Miner = 1 << 1,
    Farmer = 1 << 2,
    Forager = 1 << 3,
    Hunter = 1 << 4,
    Fisherman = 1 << 5,
    Cook = 1 << 6,
    Builder = 1 << 7,
    Guard = 1 << 8,
    Follower = 1 << 9,
    Smith = 1 << 10,
    /// <summary>
    /// Each Legacy set adds to the one before it. LegacyAll is 1+2+4+8+16 = 31, with Fisherman it
    /// is 31+32 = 63, with Cook and Builder it is 63+64+128 = 255, and with Guard it is 255+256 =
    /// 511.
    /// </summary>
    LegacyAll = Lumberjack | Miner | Farmer | Forager | Hunter,
    LegacyAllWithFisherman = LegacyAll | Fisherman,
    LegacyAllWithBuilder = LegacyAllWithFisherman | Cook | Builder,
    LegacyAllWithFollower = LegacyAllWithBuilder | Guard,
    /// <summary>
    /// All adds Follower and Smith: 511+512+1024 = 2047, every bit from 0 to 10. A role given a new
    /// bit stays outside All until it is added here.
    /// </summary>
    All = LegacyAllWithFollower | Follower | Smith
}

internal static class InnConstants
{
    internal const string PluginGuid = "com.talritor.innangard";
    internal const string PluginName = "Innangard";
    internal const string PluginVersion = "0.4.2";

    /// <summary>
    /// Valheim keys a networked object's prefab by a hash of its name. Renaming one of these
    /// strings leaves objects already saved under the old name with no matching prefab.
    /// </summary>
    internal const string FrithstonePrefabName = "Innangard_Frithstone";
    internal const string PatrolPointPrefabName = "Innangard_PatrolPoint";
    internal const string WatchPostPrefabName = "Innangard_WatchPost";
    internal const string FarmMarkerPrefabName = "Innangard_FarmMarker";
    internal const string SettlerShelterPrefabName = "Innangard_Shelter";
    internal const string SettlerLodgePrefabName = "Innangard_Lodge";
    // A blueprint's raising point, from which its ghosts are built.
    internal const string SiteStakePrefabName = "Innangard_SiteStake";
    internal const string SettlerPrefabName = "Innangard_Settler";
    internal const string TradeRoutePrefabName = "Innangard_TradeRoute";
    internal const string SeaRoutePrefabName = "Innangard_SeaRoute";
    internal const string TradeChestPrefabName = "Innangard_TradeChest";
    /// <summary>
    /// Unlike the names above, these two carry no Innangard_ prefix; they are the game's own Player
    /// and Player_tombstone prefabs.
    /// </summary>
    internal const string SettlerBasePrefab = "Player";
    internal const string PlayerTombstonePrefabName = "Player_tombstone";

    /// <summary>
    /// Each Zdo value is stored and found by its key string. Two constants must never share a
    /// string, and changing one makes values already saved under the old key unreadable through the
    /// new one.
    /// </summary>
    internal const string ZdoOwner = "inn_owner";
    internal const string ZdoHome = "inn_home";
    internal const string ZdoName = "inn_name";
    internal const string ZdoIdentity = "inn_identity";
    internal const string ZdoRole = "inn_role";
    internal const string ZdoStatus = "inn_status";
    internal const string ZdoFlags = "inn_flags";
    internal const string ZdoNextSerial = "inn_next_settler";
    internal const string ZdoRecruitmentCount = "inn_recruitment_count";
    internal const string ZdoStorage = "inn_storage";
    internal const string ZdoStoragePosition = "inn_storage_pos";
    internal const string ZdoStoragePrefab = "inn_storage_prefab";
    internal const string ZdoStorageCreator = "inn_storage_creator";
    internal const string ZdoChestSortConfigured = "inn_sort_configured";
    internal const string ZdoChestSortItems = "inn_sort_items";
    /// <summary>
    /// The Tag constants here and FarmCargoTag further down are named as tags, not Zdo keys. They
    /// are still plain strings and are matched just as exactly.
    /// </summary>
    internal const string SortCargoTag = "inn_sort_cargo";
    internal const string LandedCargoTag = "inn_landed";
    internal const string ZdoIntakeFrithstone = "inn_intake_frithstone";
    internal const string ZdoIntakeRoles = "inn_intake_roles";
    internal const string ZdoIntakeDecided = "inn_intake_decided";
    internal const string ZdoIntakeFrithstonePosition = "inn_intake_frithstone_pos";
    internal const string ZdoIntakeFrithstoneCreator = "inn_intake_frithstone_creator";
    internal const string ZdoBed = "inn_bed";
    internal const string ZdoBedClaim = "inn_claim";
    internal const string ZdoBedClaimIdentity = "inn_claim_identity";
    /// <summary>
    /// The stored string need not match the constant's name. ZdoCaretakerDuties is kept under
    /// inn_caretaker_tasks and ZdoNextSerial under inn_next_settler, so searching saved data or
    /// logs takes the string, not the name.
    /// </summary>
    internal const string ZdoCaretakerDuties = "inn_caretaker_tasks";
    internal const string ZdoLumberjackMode = "inn_lumberjack_mode";
    internal const string ZdoLumberReplant = "inn_lumber_replant";
    internal const string ZdoFarmerCrops = "inn_farmer_crops";
    internal const string ZdoFarmerMode = "inn_farmer_mode";
    internal const string ZdoFarmerMarkersConfigured = "inn_farmer_markers_configured";
    internal const string ZdoFarmerMarkers = "inn_farmer_markers";
    internal const string ZdoFarmerMarkersIdentity = "inn_farmer_markers_id";
    internal const string ZdoFarmerStockTargets = "inn_farmer_stock_targets";
    internal const string ZdoWorkRadius = "inn_radius";
    internal const string ZdoCropKind = "inn_farm_crop";
    internal const string ZdoFarmReach = "inn_farm_reach";
    internal const string ZdoFarmCombinedNext = "inn_farm_combined_next";
    internal const string FarmCargoTag = "inn_farm_cargo";
    internal const string ZdoRespawning = "inn_respawning";
    internal const string ZdoRespawnAt = "inn_respawn_at";
    internal const string ZdoFellAt = "inn_fell_at";
    // Care is public state: every peer can see why a settler is a little happier or unhappy.
    internal const string ZdoNeedsInitialized = "inn_needs_init";
    internal const string ZdoHappiness = "inn_happiness";
    internal const string ZdoMoraleReasons = "inn_morale_reasons";
    internal const string ZdoNeedsEvaluatedDay = "inn_needs_eval_day";
    internal const string ZdoUnhappyDays = "inn_unhappy_days";
    internal const string ZdoBreakfastDay = "inn_breakfast_day";
    internal const string ZdoBreakfastMissedDay = "inn_breakfast_missed_day";
    internal const string ZdoDinnerDay = "inn_dinner_day";
    internal const string ZdoDinnerMissedDay = "inn_dinner_missed_day";
    internal const string ZdoSleepStartedDay = "inn_sleep_started_day";
    internal const string ZdoSleepStartedAt = "inn_sleep_started_at";
    internal const string ZdoSleptDay = "inn_slept_day";
    internal const string ZdoSleepMissedDay = "inn_sleep_missed_day";
    internal const string ZdoNightSkippedDay = "inn_night_skipped_day";
    internal const string ZdoNightLivedDay = "inn_night_lived_day";
    internal const string ZdoHealedDay = "inn_healed_day";
    internal const string ZdoSeatedMealDay = "inn_seated_meal_day";
    internal const string ZdoSocialMealDay = "inn_social_meal_day";
    internal const string ZdoSocializedDay = "inn_socialized_day";
    internal const string ZdoThreatDay = "inn_threat_day";
    internal const string ZdoMealKind = "inn_meal_kind";
    internal const string ZdoMealEnd = "inn_meal_end";
    internal const string ZdoMealSearchUntil = "inn_meal_search_until";
    internal const string ZdoLastFood = "inn_last_food";
    internal const string ZdoFavouriteFood = "inn_fav_food";
    internal const string ZdoFavouriteKnown = "inn_fav_known";
    internal const string ZdoFavouriteMealDay = "inn_fav_meal_day";
    internal const string ZdoMixedMealDay = "inn_mixed_meal_day";
    internal const string ZdoMixedMealIngredients = "inn_mixed_meal_n";
    internal const string ZdoWorkstation = "inn_workstation";
    internal const string ZdoWorkstationPreviousRole = "inn_workstation_prev_role";
    internal const string ZdoRoadCrew = "inn_road_crew";
    internal const string ZdoRoadBorrowed = "inn_road_borrowed";
    // A guard's shift hours and the patrol route it walks while on duty.
    internal const string ZdoGuardShiftStart = "inn_guard_shift_start";
    internal const string ZdoGuardShiftEnd = "inn_guard_shift_end";
    internal const string ZdoGuardScheduleInitialized = "inn_guard_shift_initialized";
    internal const string ZdoGuardPatrolConfigured = "inn_guard_patrol_configured";
    internal const string ZdoGuardPatrolRoute = "inn_guard_patrol_route";
    internal const string ZdoFollowerTarget = "inn_follower_target";
    internal const string ZdoFollowerTargetName = "inn_follower_target_name";
    internal const string ZdoFollowerMode = "inn_follower_mode";
    internal const string ZdoFollowerWaitPosition = "inn_follower_wait_position";
    internal const string ZdoFollowerCombatMode = "inn_follower_combat_mode";
    internal const string ZdoWeaponMode = "inn_weapon_mode";
    // A settler's look, kept on the ZDO so every peer draws the same settler.
    internal const string ZdoAppearanceInitialized = "inn_appearance_initialized";
    internal const string ZdoAppearanceBody = "inn_appearance_body";
    internal const string ZdoAppearanceHair = "inn_appearance_hair";
    internal const string ZdoAppearanceBeard = "inn_appearance_beard";
    internal const string ZdoAppearanceHairColor = "inn_appearance_hair_color";
    internal const string ZdoAppearanceSkinTone = "inn_appearance_skin_tone";
    internal const string ZdoSocialLine = "inn_social_line";
    internal const string ZdoSocialLineSequence = "inn_social_line_sequence";
    internal const string ZdoSocialLineTime = "inn_social_line_time";
    internal const string ZdoSettlementCode = "inn_settlement_code";
    internal const string ZdoSettlementName = "inn_settlement_name";
    internal const string ZdoSettlementNameAuto = "inn_settlement_name_auto";
    internal const string ZdoSettlementPin = "inn_settlement_pin";
    /// <summary>
    /// ZdoChestSortKind is inn_chest_sort_kind and ZdoChestSortKinds is inn_sort_kinds. They are
    /// one letter apart in C# but are two unrelated keys.
    /// </summary>
    internal const string ZdoChestSortKind = "inn_chest_sort_kind";
    internal const string ZdoChestSortKinds = "inn_sort_kinds";
    internal const string ZdoChestLeaveAlone = "inn_sort_leave_alone";
    internal const string ZdoChestCatchAll = "inn_sort_catch_all";
    internal const string ZdoChestLabel = "inn_chest_label";
    internal const string ZdoKnownRecipes = "inn_known_recipes";
    internal const string ZdoBoatHome = "inn_boat_home";
    internal const string ZdoBoatMoor = "inn_boat_moor";
    internal const string ZdoRouteVersion = "inn_route_version";
    internal const string ZdoRouteFrom = "inn_route_from";
    internal const string ZdoRouteTo = "inn_route_to";
    internal const string ZdoRouteFromCode = "inn_route_from_code";
    internal const string ZdoRouteToCode = "inn_route_to_code";
    internal const string ZdoRouteFromPosition = "inn_route_from_pos";
    internal const string ZdoRouteToPosition = "inn_route_to_pos";
    internal const string ZdoRoutePoints = "inn_route_points";
    internal const string ZdoRouteLength = "inn_route_length";
    internal const string ZdoRouteSegments = "inn_route_segments";
    internal const string ZdoRouteCreated = "inn_route_created";
    /// <summary>
    /// The caravan keys come in pairs, a plain key and a Back twin ending in _b. Each pair
    /// therefore holds two separate values, and swapping the constants reads the other one.
    /// </summary>
    internal const string ZdoCaravanPhase = "inn_caravan_phase";
    internal const string ZdoCaravanPhaseBack = "inn_caravan_phase_b";
    internal const string ZdoCaravanProgress = "inn_caravan_progress";
    internal const string ZdoCaravanProgressBack = "inn_caravan_progress_b";
    internal const string ZdoCaravanAt = "inn_caravan_at";
    internal const string ZdoCaravanAtBack = "inn_caravan_at_b";
    internal const string ZdoCaravanCargo = "inn_caravan_cargo";
    internal const string ZdoCaravanCargoBack = "inn_caravan_cargo_b";
    internal const string ZdoCaravanWaited = "inn_caravan_waited";
    internal const string ZdoCaravanWaitedBack = "inn_caravan_waited_b";
    internal const string ZdoCaravanFrom = "inn_caravan_from";
    internal const string ZdoAboardHull = "inn_aboard_hull";
    internal const string ZdoCaravanOf = "inn_caravan_of";
    internal const string ZdoCaravanLane = "inn_caravan_lane";
    internal const string ZdoSettlementIncoming = "inn_settlement_incoming";
    internal const string ZdoSettlementReturned = "inn_settlement_returned";
    internal const string ZdoSettlementDock = "inn_settlement_dock";
    internal const string ZdoSettlementRoads = "inn_settlement_roads";
    /// <summary>
    /// The sea keys mirror the inn_route_from and inn_route_to set above under their own prefix, so
    /// the two sets of values stay distinct.
    /// </summary>
    internal const string ZdoSeaFrom = "inn_sea_from";
    internal const string ZdoSeaTo = "inn_sea_to";
    internal const string ZdoSeaFromCode = "inn_sea_from_code";
    internal const string ZdoSeaToCode = "inn_sea_to_code";
    internal const string ZdoSeaFromPosition = "inn_sea_from_pos";
    internal const string ZdoSeaToPosition = "inn_sea_to_pos";
    internal const string ZdoSeaPoints = "inn_sea_points";
    internal const string ZdoSeaLength = "inn_sea_length";
    internal const string ZdoVoyagePhase = "inn_voyage_phase";
    internal const string ZdoVoyageProgress = "inn_voyage_progress";
    internal const string ZdoVoyageAt = "inn_voyage_at";
    internal const string ZdoVoyageCargo = "inn_voyage_cargo";
    internal const string ZdoVoyageWaited = "inn_voyage_waited";
    internal const string ZdoVoyageShip = "inn_voyage_ship";
    internal const string ZdoVoyageHull = "inn_voyage_hull";
    internal const string ZdoVoyageBerth = "inn_voyage_berth";
    internal const string ZdoVoyageBerthYaw = "inn_voyage_berth_yaw";
    internal const string ZdoVoyageDraft = "inn_voyage_draft";
    internal const string ZdoVoyageSpeed = "inn_voyage_speed";
    /// <summary>
    /// ZdoShipVoyage (inn_ship_voyage) and ZdoVoyageShip (inn_voyage_ship) are different keys, as
    /// are ZdoShipDraft and ZdoVoyageDraft. Mixing up the near names reads a different value.
    /// </summary>
    internal const string ZdoShipVoyage = "inn_ship_voyage";
    internal const string ZdoShipHeld = "inn_ship_held";
    internal const string ZdoCaravanOnward = "inn_caravan_onward";
    internal const string ZdoVoyageOnward = "inn_voyage_onward";
    internal const string ZdoSettlementTransit = "inn_settlement_transit";
    internal const string ZdoShipDraft = "inn_ship_draft";
    internal const string ZdoSettlementRoadCells = "inn_settlement_road_cells";
    internal const string ZdoSettlementAlert = "inn_settlement_alert";
    // Until when the defenders of a settlement stay at their posts after a threat.
    internal const string ZdoDefenseThreatUntil = "inn_defense_threat_until";
    internal const string ZdoGuardFell = "inn_guard_fell";
    // A tree marked to be left standing.
    internal const string ZdoNeverCut = "inn_never_cut";
    // Whether a workstation is switched off, so its settler keeps away from it.
    internal const string ZdoStationOff = "inn_station_off";
    internal const string ZdoWatchCallAt = "inn_watch_call_at";
    internal const string ZdoWatchCallUntil = "inn_watch_call_until";
    internal const string ZdoPatrolRouteConfigured = "inn_patrol_route_configured";
    /// <summary>
    /// This key, inn_patrol_route, is separate from ZdoGuardPatrolRoute, which is
    /// inn_guard_patrol_route.
    /// </summary>
    internal const string ZdoPatrolRoute = "inn_patrol_route";
    internal const string ZdoPatrolRouteIdentity = "inn_patrol_route_identity";
    internal const string ZdoGatewayDoorsConfigured = "inn_gateway_doors_configured";
    internal const string ZdoGatewayDoors = "inn_gateway_doors";
    internal const string ZdoGatewayDoorsIdentity = "inn_gateway_doors_identity";
    internal const string ZdoGatewayMarkerEnabled = "inn_gateway_marker";
    internal const string ZdoGatewayMarkerFrithstone = "inn_gateway_frithstone";
    internal const string ZdoGatewayMarkerCreator = "inn_gateway_creator";

    /// <summary>
    /// A routed call is matched to its handler by this string, so sender and receiver both have to
    /// use the same constant.
    /// </summary>
    internal const string RpcSetRole = "inn_SetRole";
    internal const string RpcSetStorage = "inn_SetStorage";
    internal const string RpcSetFlags = "inn_SetFlags";
    /// <summary>
    /// As with the keys, a name and its string can differ: RpcSetCaretakerDuties is
    /// inn_SetCaretakerTasks and RpcSetCropKind is inn_SetFarmCrop.
    /// </summary>
    internal const string RpcSetCaretakerDuties = "inn_SetCaretakerTasks";
    internal const string RpcSetLumberjackMode = "inn_SetLumberjackMode";
    internal const string RpcSetFarmerCrops = "inn_SetFarmerCrops";
    internal const string RpcSetFarmerMode = "inn_SetFarmerMode";
    internal const string RpcSetFarmerMarkers = "inn_SetFarmerMarkers";
    internal const string RpcAssignBed = "inn_AssignBed";
    internal const string RpcSetFarmerStockTarget = "inn_SetFarmerStockTarget";
    internal const string RpcSetCropKind = "inn_SetFarmCrop";
    internal const string RpcSetFarmSelection = "inn_SetFarmSelection";
    internal const string RpcSetFarmReach = "inn_SetFarmReach";
    internal const string RpcSetChestSort = "inn_SetChestSort";
    internal const string RpcSetIntakeStorage = "inn_SetIntakeStorage";
    internal const string RpcSetIntakeStorageRoles = "inn_SetIntakeStorageRoles";
    internal const string RpcSetGuardSchedule = "inn_SetGuardSchedule";
    internal const string RpcSetGuardPatrolRoute = "inn_SetGuardPatrolRoute";
    internal const string RpcSetPatrolRoute = "inn_SetPatrolRoute";
    internal const string RpcSetGatewayDoors = "inn_SetGatewayDoors";
    internal const string RpcFollowerCommand = "inn_FollowerCommand";
    internal const string RpcSetFollowerCombatMode = "inn_SetFollowerCombatMode";
    internal const string RpcSetWeaponMode = "inn_SetWeaponMode";
    internal const string RpcCycleAppearance = "inn_CycleAppearance";
    internal const string RpcRenameSettler = "inn_RenameSettler";
    internal const string RpcSetSettlementTitle = "inn_SetSettlementTitle";
    internal const string RpcSetSettlementName = "inn_SetSettlementName";
    // Whether the settlement shows a pin on the map.
    internal const string RpcSetSettlementPin = "inn_SetSettlementPin";
    internal const string RpcToggleSettlementAlert = "inn_ToggleSettlementAlert";
    internal const string RpcSignalDefenseThreat = "inn_SignalDefenseThreat";
    internal const string RpcTransferFrithstone = "inn_TransferFrithstone";
    internal const string RpcDismiss = "inn_Dismiss";
}

/// <summary>
/// Auto is 0 and the default. The rest are numbered by hand from 1 to 14, so a value kept as a
/// number keeps its meaning if members are reordered.
/// </summary>
internal enum InnangardLanguage
{
    Auto = 0,
    English = 1,
    Italian = 2,
    French = 3,
    German = 4,
    Russian = 5,
    Chinese = 6,
    Japanese = 7,
    Korean = 8,
    Turkish = 9,
    Spanish = 10,
    Portuguese_Brazilian = 11,
    Polish = 12,
    Ukrainian = 13,
    Chinese_Trad = 14
}
