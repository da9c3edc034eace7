/*
 * Declares the mod's BepInEx configuration entries in one static class, binds them to a
 * ConfigFile, and turns the recruitment and Frithstone cost strings into numbers. Bind has to run
 * once before any entry is read, because every ConfigEntry field stays null until its own Bind
 * line. The readers in this class use ?. and ?? so that a missing entry falls back to a default.
 * RecruitmentCost picks the rank price list or the per-resident list, parses a list only when its
 * text changes, and caches the resulting array in static fields. RecruitmentLadder reuses that
 * cache to show the per-resident list as text, and FrithstoneRequirements parses item:amount
 * pairs, falling back to a built-in cost.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Every configuration entry, in one place.
    /// </summary>
    internal static class InnConfig
    {
        // Builder and recruitment
        internal static ConfigEntry<bool> BuilderEnabled;
        /// <summary>
        /// Bound as Builder/IgnoreStationRequirement, default off. The key in the file differs from
        /// the field name, so search the .cfg file for IgnoreStationRequirement rather than
        /// BuilderIgnoreStation.
        /// </summary>
        internal static ConfigEntry<bool> BuilderIgnoreStation;
        /// <summary>
        /// A fraction of full health with a default of 0.9. Its acceptable range keeps it between
        /// 0.1 and 1, so it can never be set above full health or down to zero.
        /// </summary>
        internal static ConfigEntry<float> RepairBelowHealth;
        /// <summary>
        /// Seconds per planned piece before skill is applied: 1.5 by default, held between 0.5 and
        /// 30 by its range.
        /// </summary>
        internal static ConfigEntry<float> BuildSecondsPerPiece;
        internal static ConfigEntry<bool> ScanPlanBuildDir;
        /// <summary>
        /// Coin multiplier applied to every recruitment price, default 1. Its Bind gives no
        /// acceptable range, so the file may hold zero or a negative number. RecruitmentCost and
        /// RecruitmentLadder both raise a negative value to 0 with Math.Max, which makes every
        /// price 0, and both read a not-yet-bound entry as 1.
        /// </summary>
        internal static ConfigEntry<int> RecruitCoins;
        /// <summary>
        /// Per-resident price list, read only by the private RecruitmentCost(int) and by
        /// RecruitmentLadder. It is free text: ParseRecruitMultipliers accepts commas, semicolons,
        /// spaces, tabs and line breaks between figures and drops any token that is not a
        /// non-negative integer.
        /// </summary>
        internal static ConfigEntry<string> RecruitCostMultipliers;
        /// <summary>
        /// Chooses between the two price lists in RecruitmentCost(int, int). A null entry, as
        /// before Bind, counts as on, so rank pricing is the default in code as well as in the
        /// file.
        /// </summary>
        internal static ConfigEntry<bool> RecruitPriceByRank;
        /// <summary>
        /// Rank price list in which index 0 belongs to tier 1. It is parsed with the same number
        /// rules as the per-resident list, with two differences: a lone 1 stays a flat price of one
        /// coin instead of becoming the default ladder, and blank text falls back to
        /// DefaultRankPrices.
        /// </summary>
        internal static ConfigEntry<string> RecruitRankPrices;
        /// <summary>
        /// The whole pool is one comma- or semicolon-separated string under Recruitment/NamePool.
        /// Nothing in this class splits it.
        /// </summary>
        internal static ConfigEntry<string> SettlerNamePool;
        /// <summary>
        /// Fallback used by FrithstoneRequirements whenever the configured text yields no valid
        /// pair, including when FrithstoneCost is still null. The fallback goes through the same
        /// ParseCost, so it must stay in item:amount form or it would yield nothing as well.
        /// </summary>
        internal const string DefaultFrithstoneCost = "Coins:40, SurtlingCore:1, Amber:3, FineWood:5";
        /// <summary>
        /// Bound with DefaultFrithstoneCost as its default, so a fresh file starts with the same
        /// text the fallback parses.
        /// </summary>
        internal static ConfigEntry<string> FrithstoneCost;

        // Work
        internal static ConfigEntry<float> WorkRadius;
        /// <summary>
        /// Metres round the Frithstone, 0 to 200, default 0. Its description gives 0 a meaning of
        /// its own (follow the game's simulation distance), so 0 selects a mode rather than an
        /// empty circle.
        /// </summary>
        internal static ConfigEntry<float> WorkAreaRadius;
        /// <summary>
        /// Work/AreaMaxRange, held between 20 and 400 metres, default 200.
        /// </summary>
        internal static ConfigEntry<float> AreaMaxRange;
        /// <summary>
        /// Work/LumberjackFrithstoneClearance, default 15 m within 0 to 60. The description treats
        /// 0 as turning the planting exclusion off.
        /// </summary>
        internal static ConfigEntry<float> LumberjackFrithstoneClearance;
        /// <summary>
        /// Work/LumberjackReplant, default on. Its Bind passes no range, only the admin tag.
        /// </summary>
        internal static ConfigEntry<bool> LumberjackReplant;
        /// <summary>
        /// Comma-separated prefab names, empty by default. This entry backs ExtraTreeList, which
        /// reaches it through a lambda instead of holding a copy of the text.
        /// </summary>
        internal static ConfigEntry<string> LumberjackExtraTrees;
        /// <summary>
        /// Work/LumberjackClearBrush, default off.
        /// </summary>
        internal static ConfigEntry<bool> LumberjackClearBrush;
        /// <summary>
        /// Same form as LumberjackExtraTrees. It backs ExtraDepositList.
        /// </summary>
        internal static ConfigEntry<string> MinerExtraDeposits;
        /// <summary>
        /// Bound in the Caretaker section although it is declared among the work fields, so the
        /// file key is Caretaker/SortingByTheBooks. It is a share between 0 and 1, default 0.8: 0
        /// walks every stack and 1 walks none.
        /// </summary>
        internal static ConfigEntry<float> SortingByTheBooks;
        /// <summary>
        /// Caretaker/ModChestsIgnored: comma-separated container prefab names, empty by default.
        /// </summary>
        internal static ConfigEntry<string> ModChestsIgnored;
        /// <summary>
        /// Work/DepositThreshold, an integer count from 0 to 100. The default 0 turns the early
        /// haul off entirely; it does not mean hauling after every item.
        /// </summary>
        internal static ConfigEntry<int> DepositThreshold;
        /// <summary>
        /// Settler/RequireBed, default on.
        /// </summary>
        internal static ConfigEntry<bool> RequireBed;
        /// <summary>
        /// Bound as Settler/BedSearchRadius although it is declared with the work fields. Held
        /// between 10 and 150 metres, default 45.
        /// </summary>
        internal static ConfigEntry<float> BedSearchRadius;

        // Settler
        internal static ConfigEntry<bool> ToolsAsWeapons;
        /// <summary>
        /// Settler/RetreatHealthPercent, an integer percent held between 0 and 90 with a default of
        /// 30. The description gives 0 the meaning of no retreat at all.
        /// </summary>
        internal static ConfigEntry<int> RetreatHealthPercent;
        /// <summary>
        /// Settler/AutoEquipFromStorage, default on.
        /// </summary>
        internal static ConfigEntry<bool> AutoEquipFromStorage;

        // Merchant
        internal static ConfigEntry<bool> MerchantEnabled;
        /// <summary>
        /// Merchant/CallCost in coins, 0 to 10000, default 100.
        /// </summary>
        internal static ConfigEntry<int> MerchantCallCost;
        /// <summary>
        /// The file key is Merchant/QuietAfterVisit, not the field name. It is counted in game days
        /// between 0 and 30, default 3.
        /// </summary>
        internal static ConfigEntry<float> MerchantCallCooldownDays;
        /// <summary>
        /// The file key is Merchant/TimeOnTheRoad. It is counted in game days between 0.02 and 3,
        /// default 0.25.
        /// </summary>
        internal static ConfigEntry<float> MerchantArrivalDelayDays;
        /// <summary>
        /// The file key is Merchant/Stay. It is counted in game days between 0.5 and 10, default
        /// 2.5.
        /// </summary>
        internal static ConfigEntry<float> MerchantStayDays;
        /// <summary>
        /// Merchant/RandomVisits, default on.
        /// </summary>
        internal static ConfigEntry<bool> MerchantRandomVisits;
        /// <summary>
        /// Each of the four chance entries is its own probability held between 0 and 1 by its
        /// range. At the defaults they are 0.08 base, 0.03 per rank, 0.02 per route and a 0.25
        /// ceiling.
        /// </summary>
        internal static ConfigEntry<float> MerchantChanceBase;
        internal static ConfigEntry<float> MerchantChancePerRank;
        /// <summary>
        /// The file key is Merchant/ChancePerRoute, with Route where the field name says Road.
        /// </summary>
        internal static ConfigEntry<float> MerchantChancePerRoad;
        internal static ConfigEntry<float> MerchantChanceMax;
        /// <summary>
        /// A multiple of an item's worth, 1 to 10, default 2. The range floor of 1 stops the file
        /// alone from setting an asking price below worth.
        /// </summary>
        internal static ConfigEntry<float> MerchantSellPrice;
        /// <summary>
        /// Merchant/BuyPrice, a multiple of worth from 0.1 to 5, default 1.
        /// </summary>
        internal static ConfigEntry<float> MerchantBuyPrice;
        /// <summary>
        /// Discount per rank above the first, 0 to 0.3, default 0.05.
        /// </summary>
        internal static ConfigEntry<float> MerchantRankDiscount;
        /// <summary>
        /// Merchant/StockAmount and the BuysAmount entry below are both multipliers held between
        /// 0.25 and 10, default 1.
        /// </summary>
        internal static ConfigEntry<float> MerchantStockAmount;
        internal static ConfigEntry<float> MerchantBuysAmount;
        /// <summary>
        /// Merchant/UnaskedTimeOnTheRoad in game days, 0.01 to 5, default 0.1.
        /// </summary>
        internal static ConfigEntry<float> MerchantUnaskedTimeOnTheRoad;
        /// <summary>
        /// Merchant/PurseByRank is bound as a plain string with no range. By default it holds four
        /// comma-separated coin figures, one per rank.
        /// </summary>
        internal static ConfigEntry<string> MerchantPurseByRank;
        /// <summary>
        /// Merchant/AnyoneTrades, default off.
        /// </summary>
        internal static ConfigEntry<bool> MerchantAnyoneTrades;

        /// <summary>
        /// Settler/CivilianWeaponMaxDamage, a damage ceiling for non-fighting trades held between 0
        /// and 500, default 35.
        /// </summary>
        internal static ConfigEntry<float> CivilianWeaponMaxDamage;

        /// <summary>
        /// Settler/UseIntents, default on, bound with the admin tag and no range.
        /// </summary>
        internal static ConfigEntry<bool> UseIntents;

        /// <summary>
        /// Guards/DefenseRadius in metres from the Frithstone, 10 to 150, default 32.
        /// </summary>
        internal static ConfigEntry<float> DefenseRadius;
        /// <summary>
        /// Settler/NightRest, default on.
        /// </summary>
        internal static ConfigEntry<bool> NightRest;
        /// <summary>
        /// The file key is Work/LumberjackChopDamage. PickDamage below is Work/MinerPickDamage.
        /// Both are held between 1 and 200 with a default of 20.
        /// </summary>
        internal static ConfigEntry<float> ChopDamage;
        internal static ConfigEntry<float> PickDamage;
        /// <summary>
        /// The file key is Settler/Health. Base maximum health, held between 10 and 1000, default
        /// 100.
        /// </summary>
        internal static ConfigEntry<float> SettlerHealth;
        /// <summary>
        /// The file key is Settler/DamageMultiplier, held between 0.1 and 3. At the default of 1
        /// damage is left as the game computed it.
        /// </summary>
        internal static ConfigEntry<float> ResidentDamageMultiplier;
        /// <summary>
        /// Hunter/SkippedGame: comma-separated creature names, empty by default.
        /// </summary>
        internal static ConfigEntry<string> HunterSkippedGame;
        /// <summary>
        /// Settler/VisualScale, held between 0.75 and 1.3, default 1.
        /// </summary>
        internal static ConfigEntry<float> VisualScale;
        /// <summary>
        /// Settler/RespawnMinutes, an integer held between 1 and 120, default 5.
        /// </summary>
        internal static ConfigEntry<int> RespawnMinutes;
        /// <summary>
        /// Settler/HealthRegen in health per minute, 0 to 60, default 3. Its description treats 0
        /// as no passive regeneration.
        /// </summary>
        internal static ConfigEntry<float> HealthRegen;
        /// <summary>
        /// The three Liveliness entries starting here (Gestures, AnswerPlayerEmotes,
        /// WorkAndBattleLines) are all bools that default to on.
        /// </summary>
        internal static ConfigEntry<bool> Gestures;
        internal static ConfigEntry<bool> AnswerPlayerEmotes;
        internal static ConfigEntry<bool> WorkAndBattleLines;
        /// <summary>
        /// Work/MaxCookedStock, a per-dish count from 0 to 2000, default 50. Its description gives
        /// 0 the meaning of no limit.
        /// </summary>
        internal static ConfigEntry<int> MaxCookedStock;
        /// <summary>
        /// Bound in the Fisherman section as HelmedShipBoost, held between 1 and 5, default 2. At 1
        /// the boat is the stock boat.
        /// </summary>
        internal static ConfigEntry<float> HelmedShipBoost;
        /// <summary>
        /// Work/CookForPopulation, default on. The CookingReserve entry below only comes into play
        /// through it.
        /// </summary>
        internal static ConfigEntry<bool> CookForPopulation;
        /// <summary>
        /// Work/CookingReserve, an integer count of spare meals from 0 to 200, default 5.
        /// </summary>
        internal static ConfigEntry<int> CookingReserve;
        /// <summary>
        /// Work/UseLedger, default on.
        /// </summary>
        internal static ConfigEntry<bool> UseLedger;
        /// <summary>
        /// Bound in a section of its own, Needs/EnableDesertion, default on.
        /// </summary>
        internal static ConfigEntry<bool> EnableDesertion;

        // Settlement
        internal static ConfigEntry<float> RehomeRadius;
        /// <summary>
        /// Settlement/FollowWalls, default on. FootprintMargin below is held between 2 and 30
        /// metres with a default of 8.
        /// </summary>
        internal static ConfigEntry<bool> FollowWalls;
        internal static ConfigEntry<float> FootprintMargin;

        /// <summary>
        /// Bound with OwnerOnly as its default. BepInEx stores an enum entry in the file by its
        /// member name.
        /// </summary>
        internal static ConfigEntry<SettlementAccessPolicy> SharedAccess;

        /// <summary>
        /// Work/StorageReach (horizontal, 2 to 6, default 3.2) and Work/StorageVerticalReach (1 to
        /// 6, default 3) are both in metres.
        /// </summary>
        internal static ConfigEntry<float> StorageReach;
        internal static ConfigEntry<float> StorageVerticalReach;

        /// <summary>
        /// Guards/PatrolPointRadius in metres, 10 to 150, default 60.
        /// </summary>
        internal static ConfigEntry<float> PatrolPointRadius;
        /// <summary>
        /// Guards/ArrowSupply, an integer from 0 to 200, default 30. Its description treats 0 as
        /// turning the automatic restock off.
        /// </summary>
        internal static ConfigEntry<int> ArrowSupply;

        /// <summary>
        /// Work/ArrowsPerArcher, an integer from 0 to 500, default 60.
        /// </summary>
        internal static ConfigEntry<int> ArrowsPerArcher;
        /// <summary>
        /// Work/SmithArrow: an arrow prefab name stored as plain text with default ArrowFlint.
        /// Nothing in this class checks the name against the game's items.
        /// </summary>
        internal static ConfigEntry<string> SmithArrow;

        /// <summary>
        /// Guards/PreferRangedWeapons, default off.
        /// </summary>
        internal static ConfigEntry<bool> PreferRangedWeapons;

        /// <summary>
        /// Guards/RestHoursAfterShift in hours, 0 to 12, default 5.
        /// </summary>
        internal static ConfigEntry<float> RestHoursAfterShift;

        /// <summary>
        /// Work/MaxEngageDistance in metres, 20 to 200, default 60.
        /// </summary>
        internal static ConfigEntry<float> MaxEngageDistance;
        /// <summary>
        /// Work/StuckRescueSeconds, 0 to 600, default 60. Its description treats 0 as turning the
        /// rescue off.
        /// </summary>
        internal static ConfigEntry<float> StuckRescueSeconds;

        /// <summary>
        /// The Testing entries from here down to AutoLoadTestCharacter are bound with plain string
        /// descriptions, so they carry neither a range nor the admin tag.
        /// </summary>
        internal static ConfigEntry<bool> SkipStartupIntro;

        /// <summary>
        /// A world name that is empty by default. Its description calls it one-shot and says it is
        /// cleared after a load attempt.
        /// </summary>
        internal static ConfigEntry<string> AutoLoadTestWorldOnce;

        internal static ConfigEntry<string> AutoLoadTestCharacter;

        /// <summary>
        /// Testing/TestCommands, default off.
        /// </summary>
        internal static ConfigEntry<bool> TestCommands;

        /// <summary>
        /// Safety/WorldBackups, a count of copies from 0 to 20, default 5. Unlike the Testing
        /// entries it carries the admin tag.
        /// </summary>
        internal static ConfigEntry<int> WorldBackups;

        /// <summary>
        /// Guards/IgnoredCreatures: comma-separated creature names, empty by default.
        /// </summary>
        internal static ConfigEntry<string> IgnoredCreatures;

        /// <summary>
        /// Guards/AllowSortie, default on.
        /// </summary>
        internal static ConfigEntry<bool> AllowSortie;

        /// <summary>
        /// Guards/SurviveHostileGate in metres, 0 to 8, default 4.
        /// </summary>
        internal static ConfigEntry<float> SurviveHostileGate;

        /// <summary>
        /// Interface/UiScale, held between 0.75 and 2.5. It is bound with a range but without the
        /// admin tag.
        /// </summary>
        internal static ConfigEntry<float> UiScale;
        /// <summary>
        /// Interface/Language, default Auto. It is bound with a ConfigDescription that has no range
        /// and no tags.
        /// </summary>
        internal static ConfigEntry<InnangardLanguage> Language;

        // Farming
        internal static ConfigEntry<float> FarmRadius;
        internal static ConfigEntry<float> FarmMarkerMaxRange;
        /// <summary>
        /// The file key is Farming/SeedReserve, an integer from 0 to 50, default 3.
        /// </summary>
        internal static ConfigEntry<int> FarmSeedReserve;
        /// <summary>
        /// The file key is Farming/TendGardens, default off.
        /// </summary>
        internal static ConfigEntry<bool> FarmerTendsGardens;

        // Skills
        internal static ConfigEntry<float> SkillYieldBonus;
        /// <summary>
        /// Skills/LearnRate and Skills/CombatLearnRate are multipliers held between 0.1 and 10,
        /// default 1. Skills/WorkBonus is held between 0 and 2, default 0.5.
        /// </summary>
        internal static ConfigEntry<float> SkillLearnRate;
        internal static ConfigEntry<float> SkillWorkBonus;
        internal static ConfigEntry<float> SkillCombatLearnRate;

        // Mesh agents
        internal static ConfigEntry<float> CrowdSpacing;
        /// <summary>
        /// Bound as Settler/WalkThroughEachOther with a default of true. ResidentsPassThrough also
        /// reads a not-yet-bound null as true, so code and file agree before Bind runs.
        /// </summary>
        internal static ConfigEntry<bool> WalkThroughEachOther;

        /// <summary>
        /// Whether residents pass through one another. The sense the options describe - "Walk through
        /// each other", where on is the unremarkable setting - read where the players read it, so asking
        /// whether someone is giving way is asking the player what was meant.
        /// </summary>
        internal static bool ResidentsPassThrough => WalkThroughEachOther == null || WalkThroughEachOther.Value;
        /// <summary>
        /// Bound in the Settlement section, not in the navigation group it is declared with.
        /// Default on.
        /// </summary>
        internal static ConfigEntry<bool> GatewayNavLinks;
        /// <summary>
        /// Navigation/ResidentNavMesh, default on. Its description says a change takes effect when
        /// the world is next loaded.
        /// </summary>
        internal static ConfigEntry<bool> ResidentNavMesh;
        /// <summary>
        /// The file key is Debug/VerboseLog. It is bound with a plain string description, so it has
        /// no admin tag.
        /// </summary>
        internal static ConfigEntry<bool> DebugLog;
        /// <summary>
        /// The four KeyboardShortcut entries default to B, Delete, Left Shift and Left Control.
        /// None of them carries the admin tag.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> CaptureKey;
        internal static ConfigEntry<KeyboardShortcut> DeleteBlueprintKey;
        internal static ConfigEntry<KeyboardShortcut> InteractModifier;
        internal static ConfigEntry<KeyboardShortcut> MarkModifier;
        /// <summary>
        /// Controls/InteractModifierAlone, default off. It has no admin tag, like the rest of the
        /// Controls entries.
        /// </summary>
        internal static ConfigEntry<bool> InteractModifierAlone;
        /// <summary>
        /// Controls/ChestSlotFrames, default on.
        /// </summary>
        internal static ConfigEntry<bool> ChestSlotFrames;

        // Navigation
        internal static ConfigEntry<float> PathClearanceScale;

        /// <summary>
        /// Navigation/SpreadPathSearches, default on, with the admin tag.
        /// </summary>
        internal static ConfigEntry<bool> SpreadPathSearches;
        /// <summary>
        /// Bound as Debug/SceneRegistry with a plain string description, so it has no admin tag.
        /// Default on.
        /// </summary>
        internal static ConfigEntry<bool> SceneRegistry;
        /// <summary>
        /// Navigation/DoorwayClearanceScale is held between 0.75 and 1.4, default 1.
        /// ShortcutClearanceScale below is held between 0.9 and 1.5, default 1.15.
        /// </summary>
        internal static ConfigEntry<float> DoorwayClearanceScale;
        internal static ConfigEntry<float> ShortcutClearanceScale;

        // Fisherman
        internal static ConfigEntry<float> FisherCatchSeconds;
        /// <summary>
        /// Fisherman/MaxCatch, an integer count from 1 to 30, default 6.
        /// </summary>
        internal static ConfigEntry<int> FisherMaxCatch;
        /// <summary>
        /// The file key is Fisherman/FishingRange, held between 10 and 100 metres, default 40.
        /// </summary>
        internal static ConfigEntry<float> FisherRange;
        /// <summary>
        /// The file key is Fisherman/KeepBoatsMoored, default on.
        /// </summary>
        internal static ConfigEntry<bool> FisherKeepBoats;

        /// <summary>
        /// Settlement/CraftFromSettlementChests, bound with a plain string description, so it has
        /// no admin tag. Default on.
        /// </summary>
        internal static ConfigEntry<bool> CraftFromSettlementChests;
        /// <summary>
        /// Settlement/RememberBadGround, default on, with the admin tag.
        /// </summary>
        internal static ConfigEntry<bool> RememberBadGround;
        /// <summary>
        /// Both name syllable lists sit in the Trade section as plain comma- or semicolon-separated
        /// strings. Nothing in this class splits them.
        /// </summary>
        internal static ConfigEntry<string> SettlementNamePrefixes;
        internal static ConfigEntry<string> SettlementNameSuffixes;
        /// <summary>
        /// Trade/ShowSettlementPins, default on.
        /// </summary>
        internal static ConfigEntry<bool> ShowSettlementPins;
        /// <summary>
        /// Bound in a section of its own, Map/ResidentPins, with FollowersOnly as its default and
        /// no admin tag.
        /// </summary>
        internal static ConfigEntry<ResidentPinMode> ResidentPins;
        /// <summary>
        /// Settlement/WorkWhileAway, default on.
        /// </summary>
        internal static ConfigEntry<bool> WorkWhileAway;
        /// <summary>
        /// Settlement/WorkWhileAwayRate, a share held between 0.1 and 1, default 0.5.
        /// </summary>
        internal static ConfigEntry<float> WorkWhileAwayRate;
        /// <summary>
        /// The file key is Trade/Enabled. It shares the key name Enabled with the Builder, Merchant
        /// and Utangard switches, but each sits in a different section, so each is a separate
        /// entry.
        /// </summary>
        internal static ConfigEntry<bool> TradeEnabled;

        /// <summary>
        /// The file key is Trade/CellSize, in metres from 4 to 16, default 8. With MaxCells at its
        /// default of 250000, a survey covers at most 250000 × 8 × 8 = 16,000,000 square metres.
        /// </summary>
        internal static ConfigEntry<float> RouteCellSize;
        /// <summary>
        /// Trade/MaxCells, an integer from 10000 to 2000000.
        /// </summary>
        internal static ConfigEntry<int> RouteMaxCells;
        /// <summary>
        /// Trade/SegmentLength in metres, 4 to 64, default 16.
        /// </summary>
        internal static ConfigEntry<float> RouteSegmentLength;
        /// <summary>
        /// The four biome cost entries are keyed Trade/Cost.Swamp, Cost.Mistlands, Cost.BlackForest
        /// and Cost.Plains. Each is held between 1 and 20, so no biome can be set cheaper than the
        /// baseline of 1.
        /// </summary>
        internal static ConfigEntry<float> RouteCostSwamp;
        internal static ConfigEntry<float> RouteCostMistlands;
        internal static ConfigEntry<float> RouteCostBlackForest;
        internal static ConfigEntry<float> RouteCostPlains;
        /// <summary>
        /// Trade/Cost.SlopeFactor, 0 to 40, default 6. Cost.MaxSlope below is a rise-over-run ratio
        /// held between 0.2 and 2, default 0.7.
        /// </summary>
        internal static ConfigEntry<float> RouteSlopeFactor;
        internal static ConfigEntry<float> RouteMaxSlope;
        /// <summary>
        /// The file key is Trade/Overlay.LineWidthPx, in overlay pixels from 1 to 8, default 1.
        /// </summary>
        internal static ConfigEntry<float> RouteLineWidth;
        /// <summary>
        /// Trade/Overlay.IgnoreFog, default off.
        /// </summary>
        internal static ConfigEntry<bool> RouteIgnoreFog;
        /// <summary>
        /// The four colour entries are plain strings (defaults #E8C547, #5FBF5A, #D9443F, #9FD8E8)
        /// stored exactly as written. Nothing in this class checks their form.
        /// </summary>
        internal static ConfigEntry<string> RouteColourUnbuilt;
        internal static ConfigEntry<string> RouteColourBuilt;
        internal static ConfigEntry<string> RouteColourStrayed;
        internal static ConfigEntry<string> RouteColourPaved;

        /// <summary>
        /// Road.BuiltThreshold is a paved share held between 0.1 and 1, default 0.8. The two
        /// distances below are held between 1 and 8 metres and between 1 and 16 metres.
        /// </summary>
        internal static ConfigEntry<float> RoadBuiltThreshold;
        internal static ConfigEntry<float> RoadCorridorHalfWidth;
        internal static ConfigEntry<float> RoadDeviationThreshold;
        /// <summary>
        /// Trade/Road.ShowLineInWorld, default on.
        /// </summary>
        internal static ConfigEntry<bool> RoadShowLineInWorld;
        /// <summary>
        /// Trade/RoadCrew.SideOffset in metres, 1 to 6, default 2.4.
        /// </summary>
        internal static ConfigEntry<float> RoadCrewSideOffset;

        /// <summary>
        /// The file key is Trade/Caravan.Speed, in metres a second from 0.5 to 2000, default 2.2.
        /// </summary>
        internal static ConfigEntry<float> CaravanBaseSpeed;
        /// <summary>
        /// The file key is Trade/Caravan.CarryWeight, in kilograms from 20 to 2000, default 200.
        /// </summary>
        internal static ConfigEntry<float> CaravanCapacityPerSettler;
        /// <summary>
        /// Prefab:kg pairs in one plain string with no range. The text looks like the item:amount
        /// form ParseCost reads, but it is bound here as text only.
        /// </summary>
        internal static ConfigEntry<string> CaravanPackAnimals;

        /// <summary>
        /// The file key is Utangard/Enabled, default on. NewOnesAreOutposts below also defaults to
        /// on.
        /// </summary>
        internal static ConfigEntry<bool> UtangardEnabled;
        internal static ConfigEntry<bool> UtangardFoundNew;
        /// <summary>
        /// Utangard/ExpeditionMinutes, an integer number of real minutes from 2 to 240, default 20.
        /// </summary>
        internal static ConfigEntry<int> UtangardExpeditionMinutes;
        /// <summary>
        /// Utangard/WoundedDays in game days, 0 to 10, default 2. BreakMinutes below is held
        /// between 5 and 240, default 30.
        /// </summary>
        internal static ConfigEntry<float> UtangardWoundedDays;
        internal static ConfigEntry<float> UtangardBreakMinutes;
        /// <summary>
        /// Utangard/DeathDelay is a multiplier on the town respawn time, held between 1 and 20,
        /// default 3.
        /// </summary>
        internal static ConfigEntry<float> UtangardDeathDelay;
        /// <summary>
        /// Utangard/Danger, 0 to 5, default 1. Its description treats 0 as safe expeditions.
        /// </summary>
        internal static ConfigEntry<float> UtangardDanger;
        /// <summary>
        /// Utangard/RequirementsOff, default off.
        /// </summary>
        internal static ConfigEntry<bool> UtangardRequirementsOff;

        /// <summary>
        /// Trade/Caravan.PackAnimalsPerRoad, an integer from 0 to 6, default 2.
        /// </summary>
        internal static ConfigEntry<int> CaravanPackAnimalsPerRoad;
        /// <summary>
        /// Caravan.UnbuiltPace is held between 1 and 6, default 2.5. Caravan.PavedPace is held
        /// between 0.4 and 1, default 0.8, so paving can only shorten a stretch.
        /// </summary>
        internal static ConfigEntry<float> CaravanUnbuiltPace;
        internal static ConfigEntry<float> CaravanPavedPace;
        /// <summary>
        /// Trade/Caravan.LoadTime in seconds, 0 to 1200, default 120.
        /// </summary>
        internal static ConfigEntry<float> CaravanLoadTime;
        /// <summary>
        /// Trade/Caravan.OffRoadLoad, held between 0.05 and 1. Its default is 1f / 6f, about
        /// 0.1667.
        /// </summary>
        internal static ConfigEntry<float> CaravanOffRoadLoad;
        /// <summary>
        /// Trade/Caravan.FullLoadAt, a share held between 0.1 and 1, default 0.9.
        /// </summary>
        internal static ConfigEntry<float> CaravanFullLoadAt;
        /// <summary>
        /// The file key is Trade/Ship.OutpostLoad, an integer count from 1 to 500, default 20.
        /// Ship.OutpostRest below is in seconds from 30 to 3600, default 300.
        /// </summary>
        internal static ConfigEntry<int> OutpostShipLoad;
        internal static ConfigEntry<float> OutpostShipRest;

        /// <summary>
        /// Trade/RoadCrew.Clearing, default on. RoadCrew.ClearReach below is held between 4 and 40
        /// metres, default 14.
        /// </summary>
        internal static ConfigEntry<bool> RoadCrewClearing;
        internal static ConfigEntry<float> RoadCrewClearReach;

        /// <summary>
        /// Debug/ShowOverlay, default off, bound with a plain string description and no admin tag.
        /// </summary>
        internal static ConfigEntry<bool> ShowOverlay;

        /// <summary>
        /// Holds one value set at construction and exposes it through a read-only Value, so
        /// settings that are not in the file are read with the same .Value as a ConfigEntry.
        /// Nothing binds a Fixed, so these values never appear in the config file and cannot be
        /// changed at run time.
        /// </summary>
        internal sealed class Fixed<T>
        {
            /// <summary>
            /// Get-only auto-property: after the constructor it can no longer be assigned.
            /// </summary>
            internal T Value { get; }

            /// <summary>
            /// The only place Value is assigned.
            /// </summary>
            internal Fixed(T value)
            {
                Value = value;
            }
        }

        // The lists below are edited in place, so their source of truth is the config file itself rather than
        // a copy of it held by the code.
        internal static readonly ConfigList ExtraTreeList = new ConfigList(() => LumberjackExtraTrees);
        /// <summary>
        /// Built the same way over MinerExtraDeposits. Each lambda reads its static field when it
        /// is called. These readonly fields are initialised before Bind can run, while both entries
        /// are still null, so reading the entries at that moment would find nothing.
        /// </summary>
        internal static readonly ConfigList ExtraDepositList = new ConfigList(() => MinerExtraDeposits);

        /// <summary>
        /// Six values with no file key: MealMinutes 2, DesertionDays 3, EnableSocialRest true,
        /// SocialChancePercent 65, SocialDurationSeconds 90 and SocialHappinessBonus 4. Changing
        /// any of them means editing these lines.
        /// </summary>
        internal static readonly Fixed<int> MealMinutes = new Fixed<int>(2);
        internal static readonly Fixed<int> DesertionDays = new Fixed<int>(3);
        internal static readonly Fixed<bool> EnableSocialRest = new Fixed<bool>(true);
        internal static readonly Fixed<int> SocialChancePercent = new Fixed<int>(65);
        internal static readonly Fixed<int> SocialDurationSeconds = new Fixed<int>(90);
        internal static readonly Fixed<int> SocialHappinessBonus = new Fixed<int>(4);

        /// <summary>
        /// Rank prices, one per rank starting at tier 1. This text is both the file default for
        /// RankPrices and the fallback when that entry is null or blank.
        /// </summary>
        internal const string DefaultRankPrices = "20, 80, 200, 500";

        // RecruitmentCost is asked for I do not know how many times a frame, and the two lines above were
        // being taken apart, trimmed and copied into a fresh list on each of those calls just to find out
        // whether anything had actually changed. The answer is nearly always that nothing has, and two
        // strings with their parsed figures remember that.
        private static string _cachedRecruitMultipliers;
        /// <summary>
        /// Per-resident figures from the last parse. The initial { 1 } lasts only until the first
        /// RecruitmentCost call, because _cachedRecruitMultipliers starts null and so never matches
        /// the config text.
        /// </summary>
        private static int[] _parsedRecruitMultipliers = new[] { 1 };
        private static string _cachedRankPrices;
        /// <summary>
        /// Rank figures from the last parse. The initial { 20 } lasts only until the first
        /// rank-priced call replaces it.
        /// </summary>
        private static int[] _parsedRankPrices = new[] { 20 };

        /// <summary>
        /// Separators between item:amount entries in ParseCost. Space is not among them, so an
        /// entry such as " Amber : 3 " stays whole and the later Trim calls remove its spaces.
        /// </summary>
        private static readonly char[] EntrySeparators = new[] { ',', ';', '\r', '\n' };
        /// <summary>
        /// Separators between a name and its amount. Either a colon or an equals sign is accepted,
        /// and only the first one in an entry splits it.
        /// </summary>
        private static readonly char[] NameValueSeparators = new[] { ':', '=' };
        /// <summary>
        /// Separators between price figures. Unlike EntrySeparators they include space and tab, so
        /// "20 30" is read as two figures rather than one bad token.
        /// </summary>
        private static readonly char[] NumberSeparators = new[] { ',', ';', ' ', '\t', '\r', '\n' };

        // Four figures were all anybody could have meant, and they were taken as a verdict: a settlement's
        // hundredth resident was then asked again what the first one had cost, and the list ran out of
        // residents rather than of land. Sixty-four figures are kept at most.
        private const int MostMultipliers = 64;

        /// <summary>
        /// Used as the CostMultipliers default and as the meaning of a lone 1. It has six figures:
        /// residents counted 0 to 4 pay 20, 20, 30, 50 and 100, and from five existing residents on
        /// every newcomer pays the last figure, 200.
        /// </summary>
        internal const string DefaultRecruitLadder = "20, 20, 30, 50, 100, 200";

        /// <summary>
        /// Binds every entry to the given ConfigFile. Each Bind returns the value stored under its
        /// section and key, or the default if the file has none. The section and key identify the
        /// entry in the file, so renaming either starts a fresh entry at its default. Field names,
        /// keys and sections do not always match: DebugLog is Debug/VerboseLog and TradeEnabled is
        /// Trade/Enabled.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // BepInEx holds an entry that has an AcceptableValueRange inside that range, so a file
            // value of 5 here is read as 10 seconds, and 500 as 180.
            FisherCatchSeconds = config.Bind("Fisherman", "CatchSeconds", 40f, new ConfigDescription(
                "How long one fish takes to land, before the fisherman's own skill shortens it. The catch itself is not Valheim's minigame - no AI can play that - so the fish arrives in the bag when the timer runs out.",
                new AcceptableValueRange<float>(10f, 180f),
                AdminOnly()));
            FisherMaxCatch = config.Bind("Fisherman", "MaxCatch", 6, new ConfigDescription(
                "Fish carried before the raft turns for home and the catch goes into the intake chests.",
                new AcceptableValueRange<int>(1, 30),
                AdminOnly()));
            // Passing null for acceptable values leaves a bool with no constraint while still
            // attaching the admin tag through the third argument.
            FisherKeepBoats = config.Bind("Fisherman", "KeepBoatsMoored", true, new ConfigDescription(
                "Bring the settlement's fishing boat back to its mooring when it has drifted away with nobody aboard. Only a boat a fisherman has actually put to sea in is watched, and only while nobody is sailing it: take the helm yourself and the boat is yours to take where you like, and it stops being the settlement's. Turn this off to leave a drifting boat where the sea puts it.",
                null,
                AdminOnly()));
            FisherRange = config.Bind("Fisherman", "FishingRange", 40f, new ConfigDescription(
                "How far from its mooring the raft will look for water deep enough to fish.",
                new AcceptableValueRange<float>(10f, 100f),
                AdminOnly()));
            // A share held between 0 and 1. A file value of 1.5 is read as 1, which means no stack
            // is walked at all.
            SortingByTheBooks = config.Bind("Caretaker", "SortingByTheBooks", 0.8f, new ConfigDescription(
                "How much of the chest tidying is settled in the settlement's books instead of being carried. Sorting costs almost nothing to decide and almost everything to walk, and a village of thirty chests spends its whole day on those journeys; at the shipped four parts in five, most of a stray stack simply moves to the chest it belongs in and the caretakers carry the rest on foot where you can see them. Nothing is relaxed for the moves that are not carried - a chest somebody has open is left alone, what a chest is for still decides what may enter it, and nothing is created or destroyed. Set it to 0 to have every stack walked as before, or to 1 to have none of it walked.",
                new AcceptableValueRange<float>(0f, 1f),
                AdminOnly()));
            ModChestsIgnored = config.Bind("Caretaker", "ModChestsIgnored", "", new ConfigDescription(
                "Comma-separated prefab names of containers residents should never use as chests - for example another mod's machine or collector that fills or empties itself. Every container a player places is a settlement chest otherwise, from any mod. One chest at a time is turned off in game instead, with the Private switch in the sorting window (Shift+Use on the chest). The verbose log names a container's prefab when it is turned away.",
                null,
                AdminOnly()));
            SettlementNamePrefixes = config.Bind("Trade", "SettlementNamePrefixes", "Ask, Bjor, Dag, Eir, Fen, Grim, Hal, Ing, Kel, Lund, Ny, Os, Rav, Sig, Thor, Ulf, Vin, Yr",
                new ConfigDescription(
                    "Comma- or semicolon-separated first syllables for settlement names. A settlement is named from these the moment its stone is placed, and a player can rename it from the panel at any time. Each syllable is paired with one from the suffix list; the pair is chosen from the world's seed and the stone's own id, so a settlement keeps its name across reloads and no two worlds open the same way.",
                    null, AdminOnly()));
            SettlementNameSuffixes = config.Bind("Trade", "SettlementNameSuffixes", "heim, vik, by, stad, fjord, dal, berg, lund, holm, gard, mark, fell",
                new ConfigDescription(
                    "Comma- or semicolon-separated last syllables for settlement names. Left as shipped, the ground leans the choice: a stone with water within sixty metres reaches for vik, holm, fjord or strand, and one under a mountain for fell or berg. Write your own list and that weighting stops - the syllables are used exactly as given.",
                    null, AdminOnly()));
            ShowSettlementPins = config.Bind("Trade", "ShowSettlementPins", true, new ConfigDescription(
                "Show every named settlement in the world on the map, loaded or not. The pins are not saved with the map: they are rebuilt from the settlements that exist each time, so a settlement that is dismantled leaves nothing to tidy up.",
                null, AdminOnly()));
            // The overload that takes a plain string description builds a ConfigDescription with
            // no range and no tags, so this entry has no admin tag.
            ResidentPins = config.Bind("Map", "ResidentPins", ResidentPinMode.FollowersOnly,
                "Which residents are marked on your map. FollowersOnly marks only the followers walking with you, which is what the map helps with - finding one you lost. All marks every resident nearby by name; a settlement of twenty becomes a knot of names over its own pin. None marks no resident at all. The settlements themselves are pinned either way (see 'Show settlements on the map').");
            RouteCellSize = config.Bind("Trade", "CellSize", 8f, new ConfigDescription(
                "How much ground one square of the route search stands for, in metres. Smaller finds narrower ways through and costs more cells to do it; the number of cells a survey may use is capped separately, so halving this quarters the distance a route can cover.",
                new AcceptableValueRange<float>(4f, 16f), AdminOnly()));
            // Integer range: a value under 10000 is read as 10000, so a survey can never be capped
            // below that.
            RouteMaxCells = config.Bind("Trade", "MaxCells", 250000, new ConfigDescription(
                "The most squares one route survey may lay over the world. A survey that would need more is refused as too large rather than run - the two settlements are simply too far apart at this square size. Raising it costs memory and time in proportion.",
                new AcceptableValueRange<int>(10000, 2000000), AdminOnly()));
            RouteSegmentLength = config.Bind("Trade", "SegmentLength", 16f, new ConfigDescription(
                "How long one stretch of road is, in metres. A route is divided into these, and each one is judged built, unbuilt or strayed on its own - so this is also how finely the map can show which parts of a road are finished.",
                new AcceptableValueRange<float>(4f, 64f), AdminOnly()));
            RouteCostSwamp = config.Bind("Trade", "Cost.Swamp", 4f, new ConfigDescription(
                "How much dearer a metre through swamp is than a metre through meadow, for the route search. High enough that a route goes a long way round rather than through.",
                new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            RouteCostMistlands = config.Bind("Trade", "Cost.Mistlands", 3.5f, new ConfigDescription(
                "The same for mistlands.", new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            RouteCostBlackForest = config.Bind("Trade", "Cost.BlackForest", 1.4f, new ConfigDescription(
                "The same for black forest, where the cost is the trees and rock a road has to be cut through rather than the ground itself.",
                new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            RouteCostPlains = config.Bind("Trade", "Cost.Plains", 1.1f, new ConfigDescription(
                "The same for plains.", new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            RouteSlopeFactor = config.Bind("Trade", "Cost.SlopeFactor", 6f, new ConfigDescription(
                "How sharply a route avoids a hill. The cost of a step is multiplied by one plus this times the square of the gradient, so gentle ground is barely dearer and a steep pull is dear enough to walk round.",
                new AcceptableValueRange<float>(0f, 40f), AdminOnly()));
            RouteMaxSlope = config.Bind("Trade", "Cost.MaxSlope", 0.7f, new ConfigDescription(
                "The steepest gradient a route may climb at all, as rise over run. Seven tenths is about thirty-five degrees, which is roughly where a cart stops being an idea.",
                new AcceptableValueRange<float>(0.2f, 2f), AdminOnly()));
            TradeEnabled = config.Bind("Trade", "Enabled", true, new ConfigDescription(
                "Settlement names, trade routes, the work party and the caravans that run between your villages. Turning it off leaves every name and every road written into the world exactly as they are - they simply stop being shown, and no caravan sets out. Nothing is undone by it either way.",
                null, AdminOnly()));
            RouteLineWidth = config.Bind("Trade", "Overlay.LineWidthPx", 1f, new ConfigDescription(
                "How thick a route is drawn on the map, in pixels of the overlay. One pixel is about twelve metres of ground - the overlay covers the whole world at a fixed size - so one is the thinnest a road can be drawn and already far wider than the corridor that counts as road. Raise it to see routes at a glance, at the cost of not being able to tell from the map where the line actually runs; the line drawn on the ground is what to build along.",
                new AcceptableValueRange<float>(1f, 8f), AdminOnly()));
            RouteIgnoreFog = config.Bind("Trade", "Overlay.IgnoreFog", false, new ConfigDescription(
                "Draw routes through unexplored ground. Off by default: a road drawn across country nobody has walked tells the player about land they have not found yet.",
                null, AdminOnly()));
            RouteColourUnbuilt = config.Bind("Trade", "Overlay.ColourUnbuilt", "#E8C547", new ConfigDescription(
                "The colour of a stretch that has been surveyed and not built. Any colour a browser would take: #RRGGBB, or a name.",
                null, AdminOnly()));
            RouteColourBuilt = config.Bind("Trade", "Overlay.ColourBuilt", "#5FBF5A", new ConfigDescription(
                "The colour of a stretch with a road along it.", null, AdminOnly()));
            RouteColourPaved = config.Bind("Trade", "Overlay.ColourPaved", "#9FD8E8", new ConfigDescription(
                "The colour of a stretch laid in stone. Its own colour rather than a shade of the built one because a stone road is worth more than a road: a caravan runs quicker over it, and the map should say which stretches earned that.",
                null, AdminOnly()));
            RouteColourStrayed = config.Bind("Trade", "Overlay.ColourStrayed", "#D9443F", new ConfigDescription(
                "The colour of a stretch that was paved well away from the line it was surveyed along - the road exists but the caravan still has to go round.",
                null, AdminOnly()));
            RoadCrewSideOffset = config.Bind("Trade", "RoadCrew.SideOffset", 2.4f, new ConfigDescription(
                "How far to either side of the player the work party walks, in metres. A little wider than what a hoe lays, so three lanes come out as one road rather than three strips with grass between them.",
                new AcceptableValueRange<float>(1f, 6f), AdminOnly()));
            RoadCrewClearing = config.Bind("Trade", "RoadCrew.Clearing", true, new ConfigDescription(
                "The work party fells the trees and breaks the stumps and boulders standing on the line, with whatever axe and pick they are carrying. A hoe cannot level ground a trunk is standing in - the terrain lifts around the roots and the lane goes up over it - so a road through woodland is mostly this. Only what stands on the road is touched, and a tree somebody has built on is left alone.",
                null, AdminOnly()));
            RoadCrewClearReach = config.Bind("Trade", "RoadCrew.ClearReach", 14f, new ConfigDescription(
                "How far from you the work party will go to clear something, in metres. This is the stretch you are working, not the woods: raise it and they wander off the road to fell things you have not got to yet.",
                new AcceptableValueRange<float>(4f, 40f), AdminOnly()));
            CaravanBaseSpeed = config.Bind("Trade", "Caravan.Speed", 2.2f, new ConfigDescription(
                "How fast a caravan travels on a made road, in metres a second. About a settler's walking pace, which is what it is meant to look like when you meet one on the way. The ceiling is absurd on purpose: a journey is a quarter of an hour at the honest pace, and anybody testing what happens at the far end needs it over in a second. The carters themselves never move faster than they can run, whatever is set here.",
                new AcceptableValueRange<float>(0.5f, 2000f), AdminOnly()));
            CaravanCapacityPerSettler = config.Bind("Trade", "Caravan.CarryWeight", 200f, new ConfigDescription(
                "How much one resident carries on a caravan, in kilograms - the same weight the game shows on every item. A caravan counts as three of them, so a finished road carries three times this; a bare surveyed line carries a sixth of that. Wood is light and goes by the hundred; ore and metal are heavy and go by the dozen.",
                new AcceptableValueRange<float>(20f, 2000f), AdminOnly()));
            // Stored as one plain string with no range. The kg figures are not checked when they
            // are bound.
            CaravanPackAnimals = config.Bind("Trade", "Caravan.PackAnimals", "Lox:300,Asksvin:150,Boar:50", new ConfigDescription(
                "Which tamed animals can carry for a caravan and how many kilograms each adds, as Prefab:kg pairs separated by commas. An animal not listed cannot be given to a road.",
                null, AdminOnly()));
            UtangardEnabled = config.Bind("Utangard", "Enabled", true, new ConfigDescription(
                "Settlements in the swamp, mountains, plains, mistlands and ashlands are Utangard outposts: nobody is hired there, seasoned residents are sent from a town of high enough rank, and everything beyond the camp is done by expedition. A settlement that already stood in such land is asked first. Off, every settlement is an ordinary one.",
                null, AdminOnly()));
            UtangardFoundNew = config.Bind("Utangard", "NewOnesAreOutposts", true, new ConfigDescription(
                "Whether a Frithstone raised from now on in the swamp, mountains, plains, mistlands or ashlands becomes a Utangard outpost (or asks its owner to). Off, it is an ordinary town that hires its own residents. Only stones raised while this is off follow it: every Utangard that already exists stays one, and so does every settlement that was asked and answered.",
                null, AdminOnly()));
            UtangardExpeditionMinutes = config.Bind("Utangard", "ExpeditionMinutes", 20, new ConfigDescription(
                "How long one expedition is out, in real minutes. A game day is thirty.",
                new AcceptableValueRange<int>(2, 240), AdminOnly()));
            UtangardBreakMinutes = config.Bind("Utangard", "BreakMinutes", 30f, new ConfigDescription(
                "How many minutes the people of a Utangard may stay miserable (hungry, cold, unhoused) before its frith breaks and they all go back to the settlements they came from.",
                new AcceptableValueRange<float>(5f, 240f), AdminOnly()));
            UtangardWoundedDays = config.Bind("Utangard", "WoundedDays", 2f, new ConfigDescription(
                "How many game days a resident of a Utangard lies wounded in the camp after dying, before they go out again.",
                new AcceptableValueRange<float>(0f, 10f), AdminOnly()));
            UtangardDeathDelay = config.Bind("Utangard", "DeathDelay", 3f, new ConfigDescription(
                "A resident of a Utangard who dies takes this many times as long to come back as one in a town ('Fallen residents return after', under Residents).",
                new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            UtangardRequirementsOff = config.Bind("Utangard", "RequirementsOff", false, new ConfigDescription(
                "For testing: anyone may be sent to a Utangard from any settlement - no rank, boss, level or route asked. Leave off in play.",
                null, AdminOnly()));
            UtangardDanger = config.Bind("Utangard", "Danger", 1f, new ConfigDescription(
                "Scales the chance of dying on an expedition. 0 makes expeditions safe.",
                new AcceptableValueRange<float>(0f, 5f), AdminOnly()));
            CaravanPackAnimalsPerRoad = config.Bind("Trade", "Caravan.PackAnimalsPerRoad", 2, new ConfigDescription(
                "The most pack animals one settlement can give to one road.",
                new AcceptableValueRange<int>(0, 6), AdminOnly()));
            CaravanUnbuiltPace = config.Bind("Trade", "Caravan.UnbuiltPace", 2.5f, new ConfigDescription(
                "How much longer a stretch takes when it is only a surveyed line - no road laid on it at all. This is the whole reason to build a road, so it is meant to be felt.",
                new AcceptableValueRange<float>(1f, 6f), AdminOnly()));
            CaravanPavedPace = config.Bind("Trade", "Caravan.PavedPace", 0.8f, new ConfigDescription(
                "How much longer a stretch takes when it is laid in stone. Under one, because a stone road is quicker than a made one and the map colours it separately for that reason.",
                new AcceptableValueRange<float>(0.4f, 1f), AdminOnly()));
            CaravanLoadTime = config.Bind("Trade", "Caravan.LoadTime", 120f, new ConfigDescription(
                "How long a caravan spends in the other village unloading and being paid, in seconds.",
                new AcceptableValueRange<float>(0f, 1200f), AdminOnly()));
            // 1f / 6f is about 0.1667, which lies inside the 0.05 to 1 range. The description
            // rounds it to 0.17.
            CaravanOffRoadLoad = config.Bind("Trade", "Caravan.OffRoadLoad", 1f / 6f, new ConfigDescription(
                "How much of a full load a caravan can carry where no road is built, as a share of what it carries on a finished road: 0.17 is a sixth. 1 lets a caravan carry everything without any road.",
                new AcceptableValueRange<float>(0.05f, 1f), AdminOnly()));
            CaravanFullLoadAt = config.Bind("Trade", "Caravan.FullLoadAt", 0.9f, new ConfigDescription(
                "For a route set to leave when the load is full: how full the trade chest has to be. 0.9 is nine tenths of what the caravan can carry.",
                new AcceptableValueRange<float>(0.1f, 1f), AdminOnly()));
            OutpostShipLoad = config.Bind("Trade", "Ship.OutpostLoad", 20, new ConfigDescription(
                "How many goods have to be waiting at an outpost before a ship sails to fetch them.",
                new AcceptableValueRange<int>(1, 500), AdminOnly()));
            OutpostShipRest = config.Bind("Trade", "Ship.OutpostRest", 300f, new ConfigDescription(
                "Seconds between one outpost ship leaving and the next being allowed to.",
                new AcceptableValueRange<float>(30f, 3600f), AdminOnly()));
            RoadShowLineInWorld = config.Bind("Trade", "Road.ShowLineInWorld", true, new ConfigDescription(
                "Draw a surveyed route on the ground near the player, coloured by what each stretch already is, with a stake at every stretch boundary - and say how far off the line you are standing when you are off it. The map cannot show this: a pixel of its overlay is twelve metres and the corridor that counts as road is two, so this is what a road is actually built along.",
                null, AdminOnly()));
            RoadBuiltThreshold = config.Bind("Trade", "Road.BuiltThreshold", 0.8f, new ConfigDescription(
                "How much of a stretch has to be paved before it counts as road. Measured across a corridor along the surveyed line, so four fifths means the paving is continuous rather than a path with holes in it.",
                new AcceptableValueRange<float>(0.1f, 1f), AdminOnly()));
            RoadCorridorHalfWidth = config.Bind("Trade", "Road.CorridorHalfWidth", 2f, new ConfigDescription(
                "How far either side of the line counts as being on the road, in metres. About the width a hoe lays in one pass.",
                new AcceptableValueRange<float>(1f, 8f), AdminOnly()));
            RoadDeviationThreshold = config.Bind("Trade", "Road.DeviationThreshold", 4f, new ConfigDescription(
                "How far off the line paving has to be before the stretch is called strayed rather than unbuilt - a road that exists but that a caravan still has to leave the route to use.",
                new AcceptableValueRange<float>(1f, 16f), AdminOnly()));
            // A plain string description again, so this local switch carries no admin tag.
            CraftFromSettlementChests = config.Bind("Settlement", "CraftFromSettlementChests", true,
                "Build and craft out of the settlement's chests as well as your own pack, while you are standing in the settlement. Every chest inside it counts - the same chests the Caretaker works out of - so a workbench in the middle of a village reaches all of them and there is no round of opening chests before a build. Only inside a settlement, only chests you are allowed to open, and never one somebody has open at the time. Turn this off if another mod already crafts from containers: two of them fetching for the same build is one fetch too many. Local to this client, and there is a switch for it in the pause menu's Innangard settings.");
            RememberBadGround = config.Bind("Settlement", "RememberBadGround", true, new ConfigDescription(
                "The settlement remembers ground a resident had to be rescued from - a bank, a bog, a ledge - and keeps its workers out of it. Turn this off if the circles are fencing off ground that is perfectly good: they are never forgotten on their own, and one bad spell of pathfinding can leave a settlement ringed by them.",
                null, AdminOnly()));
            ShowOverlay = config.Bind("Debug", "ShowOverlay", false,
                "Draw each nearby resident's role, activity, target and movement mode over its head. This is the fastest way to see why someone is standing still: the label turns amber when the path is blocked and red when it has a hostile target. Local to this client and never synchronised.");
            // KeyboardShortcut is BepInEx's own type, and its value is stored in the file as key
            // names.
            CaptureKey = config.Bind("Builder", "CaptureKey", new KeyboardShortcut(KeyCode.B),
                "With the Builder's Hammer in hand, look at a building and press this to write it down as a blueprint. Local to this client.");
            DeleteBlueprintKey = config.Bind("Builder", "DeleteBlueprintKey", new KeyboardShortcut(KeyCode.Delete),
                "With the Builder's Hammer in hand, press this to delete the selected saved blueprint (or the one under the pointer in the open build menu). You are asked to confirm first. Built-in and PlanBuild blueprints cannot be deleted. Local to this client.");
            InteractModifier = config.Bind("Controls", "InteractModifier", new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this and press Use on a chest for its sorting window, on a field stake for its settings, or on a follower to say come or stay. Left Shift, the default, also accepts the Run button and Right Shift. Change it if another mod already uses Shift+Use. Local to this client.");
            InteractModifierAlone = config.Bind("Controls", "InteractModifierAlone", false,
                "Press the menu key on its own, without Use, to open a chest's sorting window, a field stake's settings or to call a follower. Only for a key other than Shift: Shift on its own is Run. Local to this client.");
            ChestSlotFrames = config.Bind("Controls", "ChestSlotFrames", true,
                "Frame each slot of an open settlement chest: green for what belongs there, red for what a resident will carry to another chest. Also switched from the button in the chest window. Local to this client.");
            MarkModifier = config.Bind("Controls", "MarkModifier", new KeyboardShortcut(KeyCode.LeftControl),
                "Hold this and press Use to mark things for the settlement: on a resident and then a bed to give that resident the bed; on a tree to keep residents from felling it; on a workbench, fire, cooking station, smelter or kiln to keep the settlement off it. Press again to undo. Local to this client.");
            SceneRegistry = config.Bind("Debug", "SceneRegistry", true,
                "Keep a record of the chests, doors, trees and characters in the loaded world as they appear, instead of searching the whole scene for them every second. The search grew with every base loaded on a server and was one of the larger costs this mod had. Turn off only if residents stop seeing something that is plainly there - and say so, because that would be a bug. Local to this machine.");
            // The file key is Debug/VerboseLog. The field is named DebugLog.
            DebugLog = config.Bind("Debug", "VerboseLog", false, "Log settler work decisions (tree search, chopping) to the BepInEx console. Local only.");
            BuilderEnabled = config.Bind("Builder", "Enabled", true, new ConfigDescription(
                "Offer the Builder trade and let blueprint sites be raised. With this off the trade is not listed and any ghost pieces already placed are left untouched.",
                null, AdminOnly()));
            BuilderIgnoreStation = config.Bind("Builder", "IgnoreStationRequirement", false, new ConfigDescription(
                "Let residents raise pieces that would normally need a workbench or forge in range. Off by default: the plan puts its own crafting stations up first, so a site that cannot be finished without one is telling you something true about the plan.",
                null, AdminOnly()));
            RepairBelowHealth = config.Bind("Builder", "RepairBelowHealth", 0.9f, new ConfigDescription(
                "How worn a building has to be before the Builder mends it. This used to be a fixed number inside the Caretaker's code; keeping a roof up is the Builder's trade now, and how patient it is worth being is the settlement's business.",
                new AcceptableValueRange<float>(0.1f, 1f), AdminOnly()));
            BuildSecondsPerPiece = config.Bind("Builder", "BuildSecondsPerPiece", 1.5f, new ConfigDescription(
                "How long a resident spends raising one planned piece, before skill. Materials are left at the piece first, so an interrupted resident loses time but never a plank.",
                new AcceptableValueRange<float>(0.5f, 30f), AdminOnly()));
            ScanPlanBuildDir = config.Bind("Builder", "ScanPlanBuildDir", true, new ConfigDescription(
                "Also read blueprints from PlanBuild's own folder. Read only - nothing is written there - so an existing library works without copying anything across.",
                null, AdminOnly()));
            // The text is bound as written. It is parsed only when FrithstoneRequirements is
            // called, not here.
            FrithstoneCost = config.Bind("Recruitment", "FrithstoneCost", DefaultFrithstoneCost,
                new ConfigDescription("What a Frithstone costs to raise, as item:amount pairs separated by commas or semicolons. Item names are prefab names, not the words shown in game. An entry that names nothing buildable is skipped - and says so in the log, so a mistyped name is not a quietly cheaper stone; an entry that parses to nothing at all falls back to the default, because a piece with no cost at all is a piece the hammer will not offer.", null, AdminOnly()));
            // No acceptable range: any integer in the file reaches RecruitmentCost, which raises a
            // negative value to 0.
            RecruitCoins = config.Bind("Recruitment", "Coins", 1, new ConfigDescription(
                "Every price in 'Resident prices in turn' is multiplied by this. Leave it at 1 and write the prices you want into that list.",
                null, AdminOnly()));
            // DefaultRecruitLadder is the default text. A file value that is exactly 1 is parsed
            // into the same ladder by ParseRecruitMultipliers.
            RecruitCostMultipliers = config.Bind("Recruitment", "CostMultipliers", DefaultRecruitLadder, new ConfigDescription(
                "Used only with 'Price by rank' off. What the first, second and later residents of a settlement cost, in coins, separated by commas. The last figure repeats for everyone after it: the default asks 20 for the first two, then 30, 50, 100, and 200 for each one after that. Existing worlds count the residents they already have, including unloaded and respawning ones. A single 1 here - the old default - is read as the ladder above; write 1, 1 for a flat price.",
                null, AdminOnly()));
            RecruitPriceByRank = config.Bind("Recruitment", "PriceByRank", true, new ConfigDescription(
                "Price a new resident by the settlement's rank ('Resident price at each rank') instead of by how many it already has ('Resident prices in turn'). The price then rises only when the settlement climbs a rank, so the next rank is what a growing village works towards.",
                null, AdminOnly()));
            // DefaultRankPrices is the default. A blank value in the file falls back to it when
            // parsed, and a lone 1 gives a flat price of one coin per rank.
            RecruitRankPrices = config.Bind("Recruitment", "RankPrices", DefaultRankPrices, new ConfigDescription(
                "What every new resident costs, in coins, at each settlement rank - Homestead, Village, Market town, Jarl's seat - separated by commas. A missing figure repeats the last one. Multiplied by 'Coin multiplier'.",
                null, AdminOnly()));
            SettlerNamePool = config.Bind("Recruitment", "NamePool",
                "Arne, Asgeir, Asmund, Bjorn, Bodvar, Brandr, Brynjar, Dag, Egil, Einar, Eirik, Erlend, Eskil, Eystein, Finn, Folke, Frode, Gard, Geir, Gisli, Grim, Gudmund, Gunnar, Gunnstein, Hakon, Halfdan, Hallstein, Hallvard, Harald, Havard, Hedin, Helge, Hjalmar, Hjalti, Holmgeir, Hroar, Ingvar, Ivar, Jarl, Ketil, Kjartan, Knut, Kolbein, Leif, Magnus, Njal, Odd, Olav, Onund, Orm, Ottar, Ozur, Ragnar, Rane, Rolf, Rune, Sigmund, Sigtrygg, Sigurd, Sigvald, Sindri, Sivert, Skarde, Snorri, Solmund, Steinar, Sten, Stig, Svein, Sverre, Thorald, Thorbjorn, Thorfinn, Thorgeir, Thorkel, Thorleif, Thorstein, Thrand, Torgny, Torsten, Trygve, Ulf, Ulfar, Vali, Vidar, Vigge, Yngvar, Birger, Gorm, Bergthor, Dagfinn, Alfarin, Ketilbjorn, Haldor, Hauk, Ingolf, Jokul, Kolgrim, Mord, Narfi, Refr, Sokkolf, Styrkar, Thorvald, Vermund, Asbjorn, Alfhild, Aslaug, Asta, Astrid, Aud, Bera, Bergljot, Borghild, Brynhild, Dagny, Eira, Estrid, Freydis, Frida, Gerd, Groa, Gudrid, Gudrun, Gunnhild, Gyda, Halla, Hallveig, Hedda, Helga, Herdis, Hilde, Hrefna, Idunn, Ingeborg, Ingrid, Jofrid, Jorunn, Kari, Katla, Kolfinna, Liv, Melkorka, Nanna, Oddny, Ragna, Ragnhild, Randi, Rannveig, Runa, Saga, Salka, Signy, Sigrid, Sigrun, Siv, Solveig, Sunniva, Svanhild, Thora, Thorbjorg, Thordis, Thorgerd, Thurid, Thyra, Tora, Torhild, Tove, Unn, Valdis, Vigdis, Ylva, Yrsa, Ase, Halldis, Steinunn",
                new ConfigDescription("Comma- or semicolon-separated names used for newly recruited settlers. Each Frithstone draws from the pool in its own order, so neighbouring settlements do not open with the same names. When the list is exhausted a numeric suffix keeps every generated name unique.", null, AdminOnly()));
            // Default 0 within 0 to 200. Any value above 0 replaces the derived radius its
            // description explains.
            WorkAreaRadius = config.Bind("Work", "WorkAreaRadius", 0f, new ConfigDescription(
                "The circle round the Frithstone every resident works in, unless circles drawn on the map say otherwise. 0 follows the game's own simulation distance: the settlement's own extent ('Settlement radius round the stone'), and beyond its edge as far out as residents are still simulated while you stand in the settlement, less a margin (30 + 80 = 110 m at the usual settings). A number fixes the radius instead.",
                new AcceptableValueRange<float>(0f, 200f), AdminOnly()));
            WorkRadius = config.Bind("Work", "WorkRadius", 30f, new ConfigDescription(
                "Work radius around the Frithstone itself.",
                new AcceptableValueRange<float>(8f, 120f), AdminOnly()));
            AreaMaxRange = config.Bind("Work", "AreaMaxRange", 200f, new ConfigDescription(
                "How far from the Frithstone a work area drawn on the map may sit. An area belongs to a settlement; this is what stops one being placed in the next biome.",
                new AcceptableValueRange<float>(20f, 400f), AdminOnly()));
            LumberjackReplant = config.Bind("Work", "LumberjackReplant", true,
                new ConfigDescription("A lumberjack puts a sapling of the same kind back where it felled a tree, once the stump and logs are cleared. No cultivator or other tool is needed; a seed of that kind is used if it carries one, and the sapling goes in regardless.", null, AdminOnly()));
            LumberjackExtraTrees = config.Bind("Work", "LumberjackExtraTrees", "",
                new ConfigDescription("Comma-separated prefab names of trees from other mods that lumberjacks should fell. Trees built the game's way are found by themselves, whatever mod adds them; name a tree here when a lumberjack walks past it. Whatever a tree drops - its wood, eggs, seeds - is picked up with it.", null, AdminOnly()));
            LumberjackClearBrush = config.Bind("Work", "LumberjackClearBrush", false,
                new ConfigDescription("Lumberjacks also cut down wild bushes and shrubs inside the settlement (not berry bushes, and nothing a player placed), keeping the ground round the houses clear.", null, AdminOnly()));
            MinerExtraDeposits = config.Bind("Work", "MinerExtraDeposits", "",
                new ConfigDescription("Comma-separated prefab names of rocks and ore deposits from other mods that miners should work. Deposits built the game's way are found by themselves; name one here when a miner walks past it. Whatever a deposit drops is picked up with it.", null, AdminOnly()));
            LumberjackFrithstoneClearance = config.Bind("Work", "LumberjackFrithstoneClearance", 15f,
                new ConfigDescription("Minimum horizontal distance from the Frithstone at which Lumberjacks may plant a tree. This keeps saplings out of the settlement's central house. Set to 0 to disable the exclusion.",
                    new AcceptableValueRange<float>(0f, 60f), AdminOnly()));
            DepositThreshold = config.Bind("Work", "DepositThreshold", 0,
                new ConfigDescription("Haul the load to the chest early, once this many resources are carried. Zero, the default, means do not: a resident works until its pack is full, until the light goes, or until there is nothing left to work on. Twenty was the old default and it sent a lumberjack home after a couple of trees, which is walking rather than working.",
                    new AcceptableValueRange<int>(0, 100), AdminOnly()));
            FollowWalls = config.Bind("Settlement", "FollowWalls", true,
                new ConfigDescription("Work out what belongs to the settlement from what you actually built rather than from a circle around the Frithstone. A base that runs down a ridge or wraps a courtyard used to lose everything past the work radius - a chest at the far end of a walled compound was invisible even though it stood well inside the walls. This covers the ground your pieces sit on, a margin around them, and any ground your own walls enclose. It governs chests, item drawers and dropped goods; trees, ore and game still use the work radius and work banners, since those are meant to be worked outside the walls.", null, AdminOnly()));
            FootprintMargin = config.Bind("Settlement", "FootprintMargin", 8f,
                new ConfigDescription("How far past a built piece the settlement still counts, when 'Settlement follows what you built' is on. Enough to take in the chest just outside the gate without swallowing the countryside.",
                    new AcceptableValueRange<float>(2f, 30f), AdminOnly()));
            RehomeRadius = config.Bind("Settlement", "RehomeRadius", 24f,
                new ConfigDescription("How far a rebuilt Frithstone may be from the old one and still adopt its residents. A settlement whose Frithstone is destroyed keeps its residents; they join the first Frithstone raised within this distance of where they used to live. 0 disables adoption, which restores the old behaviour where moving the Frithstone more than a few metres created a separate settlement.",
                    new AcceptableValueRange<float>(0f, 128f), AdminOnly()));
            WorkWhileAway = config.Bind("Settlement", "WorkWhileAway", true,
                new ConfigDescription("A settlement with a trade chest keeps working while no player is near it. Nothing is loaded for it and nobody walks anywhere: the server reckons it once every hour of the game's day. Its people eat two meals a day out of its chests, and each resident whose trade gathers or cooks makes what it was last seen making while you were there, at the share set below - a lumberjack you watched bring home forty wood a day brings home twenty at one half. What is made goes into the settlement's trade chest, where the caravans and the trade network find it, and when that chest is full the work stops. A meal that could not be found is work not done: the part of the settlement that went hungry makes nothing until the next meal. A settlement with no trade chest stays as it was left, as every settlement did before this. Off puts every far settlement back to that.", null, AdminOnly()));
            WorkWhileAwayRate = config.Bind("Settlement", "WorkWhileAwayRate", 0.5f,
                new ConfigDescription("How much of the pace its residents were seen working at a far settlement keeps. At 1 it makes in a day what it made in a day with you standing there; at the shipped one half it makes half of that. It never makes more than it was seen to make, and eating is not slowed with it.", new AcceptableValueRange<float>(0.1f, 1f), AdminOnly()));
            SharedAccess = config.Bind("Settlement", "SharedAccess", SettlementAccessPolicy.OwnerOnly,
                new ConfigDescription("Who may manage a settlement besides the player who raised its Frithstone: open the Frithstone panel, change roles, hand out work, open a resident's inventory. OwnerOnly keeps a settlement private to its founder. WardPermitted shares it with everyone an active ward covering the Frithstone lists as permitted, which is how the rest of Valheim shares a base. Everyone shares it with any player who can walk up to the Frithstone. The founder always keeps access, and residents recruited at a shared Frithstone join that settlement rather than the recruiter's.", null, AdminOnly()));
            StorageReach = config.Bind("Work", "StorageReach", 3.2f,
                new ConfigDescription("How far a settler can reach horizontally to use a chest. The player's own interaction range is 5.",
                    new AcceptableValueRange<float>(2f, 6f), AdminOnly()));
            StorageVerticalReach = config.Bind("Work", "StorageVerticalReach", 3f,
                new ConfigDescription("How far above or below its own eye level a settler can reach a chest. Chests stacked on top of each other need this to be at least the height of the stack.",
                    new AcceptableValueRange<float>(1f, 6f), AdminOnly()));
            ToolsAsWeapons = config.Bind("Settler", "ToolsAsWeapons", false, new ConfigDescription(
                "Let residents draw a pickaxe in a fight. Valheim classes a pickaxe as a two-handed weapon, so residents used to swing one at attackers - and a pickaxe swing carries the damage type that chews through the settlement's own stone walls. Off by default. Axes are unaffected; they are real weapons.",
                null, AdminOnly()));
            RetreatHealthPercent = config.Bind("Settler", "RetreatHealthPercent", 30, new ConfigDescription(
                "Health, as a percentage of the maximum, below which a resident breaks off a fight and falls back towards the Frithstone. It rejoins once it has healed to thirty points above this. Every vanilla flee behaviour is disabled on residents, so without this a guard fights to the death at one hit of health. 0 turns retreating off and restores that.",
                new AcceptableValueRange<int>(0, 90), AdminOnly()));
            UseIntents = config.Bind("Settler", "UseIntents", true, new ConfigDescription(
                "Decide what a resident is doing in one place instead of letting its job, its needs and its combat all write movement at once. Nothing arbitrated between them before, so during a fight a lumberjack would still be told to haul logs and would swing at a tree between blows, and the panel reported whichever of them wrote last. Turning this off restores the previous behaviour exactly, guards and all.",
                null, AdminOnly()));
            CivilianWeaponMaxDamage = config.Bind("Settler", "CivilianWeaponMaxDamage", 35f,
                new ConfigDescription("The strongest weapon a resident whose trade is not fighting will carry, by its damage against living things (a bronze sword is about 35, an iron one 55). Guards and followers take the best there is, hunters take what suits a bow; cooks, farmers, smiths and the rest keep something to defend themselves with and leave the good steel in the chest for the people whose job it is. Heavy armour, which slows its wearer, likewise goes only to guards and followers.",
                    new AcceptableValueRange<float>(0f, 500f), AdminOnly()));
            AutoEquipFromStorage = config.Bind("Settler", "AutoEquipFromStorage", true,
                new ConfigDescription("Residents fetch their own gear from settlement storage: the tool their role needs, a weapon if they have none, and any armour or shield that beats what they are wearing. Only arrows were ever restocked automatically, so every axe, pickaxe and breastplate had to be handed over by hand. One item at a time, and only when it is an actual upgrade.", null, AdminOnly()));
            BedSearchRadius = config.Bind("Settler", "BedSearchRadius", 45f, new ConfigDescription(
                "How far from the Frithstone a resident will look for a free bed to claim. Raise this when the bunkhouse sits away from the Frithstone; beds beyond this distance are never claimed, and a resident without a bed neither works (when 'Residents need a bed' is on) nor sleeps.",
                new AcceptableValueRange<float>(10f, 150f), AdminOnly()));
            // ResidentsPassThrough reads this entry. Its default of true matches how that property
            // treats the entry before Bind has run.
            WalkThroughEachOther = config.Bind("Settler", "WalkThroughEachOther", true,
                new ConfigDescription("Residents walk through one another. Their bodies have not collided with each other for a long time - two capsules in a one-body doorway wedge, and physics holds them there - but they still planned their routes round any colleague standing still, bent their heading away from any within a pace and a half, and stepped aside when stuck if one was near. With the bodies passing through, all three only cost time: detours round somebody they could walk through, a resident nudged off its line into the doorframe, and a step aside that solved nothing because the colleague was never what was stopping it. On, they pass through each other and keep their lines. Players are still walked round and given way to either way. Off restores the old behaviour.", null, AdminOnly()));
            CrowdSpacing = config.Bind("Settler", "CrowdSpacing", 1.5f,
                new ConfigDescription("How much room a walking resident tries to leave around anyone else. Valheim has no avoidance between characters at all - the method that sounds like it does raycasts against walls and terrain and never looks at a character layer - so two residents heading for the same chest walked into each other and ground there, and a player standing in a doorway was simply shoved through. Residents now bend their heading away from whoever is close, and step to their own right when they meet nose to nose, which is why two of them pass instead of both giving way the same side. Measured between centres, so about a pace of air. 0 turns it off and restores the shoving.",
                    new AcceptableValueRange<float>(0f, 4f), AdminOnly()));
            PathClearanceScale = config.Bind("Navigation", "PathClearanceScale", 1.0f,
                new ConfigDescription("How much room the route planner leaves around a resident, as a multiple of the width it has always used (0.34 m; a body is about 0.49 m). Raise it if residents brush walls and furniture on their way past; lower it if they will not go through gaps they plainly fit. Changes how every route is planned, so change it a little at a time.",
                    new AcceptableValueRange<float>(0.75f, 1.4f), AdminOnly()));
            SpreadPathSearches = config.Bind("Navigation", "SpreadPathSearches", true, new ConfigDescription(
                "Let a long route search run over several frames instead of all in one. A resident stuck behind a wall used to search for up to 30 ms in a single frame - two frames' worth at 60 fps - which is a visible hitch, and on a server with several residents stuck at once a steady stutter. On, each frame gives the search at most 4 ms and it carries on where it left off on the resident's next turn; the route takes a moment longer to start and the game does not stop for it. Off restores the old behaviour.",
                null, AdminOnly()));
            DoorwayClearanceScale = config.Bind("Navigation", "DoorwayClearanceScale", 1.0f,
                new ConfigDescription("The same for a doorway, which is narrower on purpose (0.26 m): Valheim's doorways only just fit a body, and planning them at full width shuts every one. Lower it if residents will not use a narrow door.",
                    new AcceptableValueRange<float>(0.75f, 1.4f), AdminOnly()));
            ShortcutClearanceScale = config.Bind("Navigation", "ShortcutClearanceScale", 1.15f, new ConfigDescription(
                "How much room a straightened stretch of route must have, as a multiple of the planner's width. A planned route is a chain of steps, then straightened where a line is clear; at the planner's own width those lines cut wall corners closer than a body can, and residents scraped round them. 1.15 is close to the width Valheim's own pathfinder gives a body. 1.0 is the old behaviour.",
                new AcceptableValueRange<float>(0.9f, 1.5f), AdminOnly()));
            ResidentNavMesh = config.Bind("Navigation", "ResidentNavMesh", true,
                new ConfigDescription("Residents find their way on a navmesh of their own instead of Valheim's. Valheim's is built for monsters: a doorway barely exists in it, a shut door is a wall, a roof is ground and so is the sea, which is why residents used to set off the wrong way and be put right afterwards. Their own mesh has the doors bridged, roofs and furniture closed and deep water left out, so the first answer is the whole way. Monsters are not affected. Off restores the old behaviour; takes effect when the world is next loaded.", null, AdminOnly()));
            GatewayNavLinks = config.Bind("Settlement", "GatewayNavLinks", true,
                new ConfigDescription("Tell Valheim's own pathfinder about a door the moment it opens. The navmesh is rebuilt one tile at a time and no sooner than five seconds after something changes, while a resident holds a door open for less than one - so as far as the pathfinder was ever concerned every door in the world was shut. A resident would open a gate, walk through, and immediately be told there was no way to where it was standing, which is most of why they shuttled in and out. This bridges the doorway for as long as it is actually open, which is also true for anything else walking past it. Off restores the old behaviour.", null, AdminOnly()));
            RequireBed = config.Bind("Settler", "RequireBed", true, new ConfigDescription(
                "Settlers refuse to work until they claim a free, roofed bed near the Frithstone.", null, AdminOnly()));
            NightRest = config.Bind("Settler", "NightRest", true, new ConfigDescription(
                "Workers stop at night and rest at their bed until morning (guards keep watch).", null, AdminOnly()));
            ChopDamage = config.Bind("Work", "LumberjackChopDamage", 20f, new ConfigDescription(
                "Fallback chop damage applied to a tree only when the real swing does not connect.",
                new AcceptableValueRange<float>(1f, 200f), AdminOnly()));
            PickDamage = config.Bind("Work", "MinerPickDamage", 20f, new ConfigDescription(
                "Fallback pickaxe damage applied to a rock only when the real swing does not connect.",
                new AcceptableValueRange<float>(1f, 200f), AdminOnly()));
            SettlerHealth = config.Bind("Settler", "Health", 100f, new ConfigDescription(
                "Base max health of a settler.", new AcceptableValueRange<float>(10f, 1000f), AdminOnly()));
            HunterSkippedGame = config.Bind("Hunter", "SkippedGame", "",
                new ConfigDescription("Comma-separated names of another mod's animals a hunter must leave alone, for example a pet or a rare creature. A hunter takes any animal of the game's peaceful wildlife faction that the mod has no switch for (the Other game switch on the hunter's panel); this lists the exceptions. A name matches the start of the creature's prefab name, or its exact display name as the overlay shows it.", null, AdminOnly()));
            ResidentDamageMultiplier = config.Bind("Settler", "DamageMultiplier", 1f, new ConfigDescription(
                "Multiplies every blow and arrow a resident or follower lands on a creature, after the game has worked out the damage the way it does for a player. 1 leaves it exactly as it is; 0.5 halves it. For worlds on a high difficulty or with a mod that raises creature health, where followers hit far harder than the player they walk beside.",
                new AcceptableValueRange<float>(0.1f, 3f), AdminOnly()));
            VisualScale = config.Bind("Settler", "VisualScale", 1f, new ConfigDescription(
                "Visual size of every resident. This scales the visible body and equipment only; collision, interaction reach, physics and pathfinding stay at their normal size. Innangard also removes vanilla enemy/world size multipliers from residents before applying this value.", new AcceptableValueRange<float>(0.75f, 1.3f), AdminOnly()));
            RespawnMinutes = config.Bind("Settler", "RespawnMinutes", 5, new ConfigDescription(
                "Minutes before a dead settler respawns at its Frithstone. Equipment is retained; gathered cargo remains in a tombstone.", new AcceptableValueRange<int>(1, 120), AdminOnly()));
            HealthRegen = config.Bind("Settler", "HealthRegen", 3f, new ConfigDescription(
                "Health a resident recovers per minute while out of danger. It stops during an alert, while a resident has a hostile target and for a few seconds after any hit, so it never heals anyone mid-fight. Residents also wake at full health after a night's sleep, and Followers eat their own food when hurt; 0 disables passive regeneration and leaves those two as the only way to heal.",
                new AcceptableValueRange<float>(0f, 60f), AdminOnly()));
            Gestures = config.Bind("Liveliness", "Gestures", true,
                new ConfigDescription("Residents gesture as they talk, wave a greeting and sit down or dance where the moment calls for it, using the same emotes a player has. Off leaves them talking with their heads only. Nothing about work changes either way.", null, AdminOnly()));
            AnswerPlayerEmotes = config.Bind("Liveliness", "AnswerPlayerEmotes", true,
                new ConfigDescription("A resident facing a player who waves, bows, cheers, dances or sits within a few metres answers in kind. Never in a fight, asleep, at a meal or at the helm.", null, AdminOnly()));
            WorkAndBattleLines = config.Bind("Liveliness", "WorkAndBattleLines", true,
                new ConfigDescription("Short lines residents say at work and in a fight - a tree down, a raid seen off, a call to the walls. Off keeps them to conversation and greetings.", null, AdminOnly()));
            UseLedger = config.Bind("Work", "UseLedger", true, new ConfigDescription(
                "Keep the settlement's stock targets on the Frithstone instead of on individual residents. Crop targets used to be carried by each farmer separately, so two farmers in one settlement could disagree with each other, and no other trade could express a target at all. With this on, targets are set once for the whole settlement in the Frithstone panel. Turning it off returns to per-farmer targets; the old values are kept, not discarded.", null, AdminOnly()));
            HelmedShipBoost = config.Bind("Fisherman", "HelmedShipBoost", 2f, new ConfigDescription(
                "How much brisker a boat is while a settler has the helm - paddle, sail and steering alike. A vanilla raft is built for a player who can watch it and correct it; a fisherman making the same passage over and over at that pace spends its whole day on the water and half of it turning. 1 is the stock boat. Only applies while a settler is steering: the moment it steps off, the boat is exactly what it was.",
                new AcceptableValueRange<float>(1f, 5f), AdminOnly()));
            CookForPopulation = config.Bind("Work", "CookForPopulation", true, new ConfigDescription(
                "The cook makes meals for the household rather than for the larder. A per-dish cap alone still meant every raw thing in the settlement got cooked - fifty of one dish, fifty of the next - so the fire never went out and the chests filled with food nobody would live long enough to eat. Residents eat twice a day, so the settlement needs twice its number in dishes each day; the cook works to that plus 'Spare meals kept' and then stops. Counted across every cooked dish together, not one at a time. Off, 'Most of each dish kept' is the only limit.", null, AdminOnly()));
            CookingReserve = config.Bind("Work", "CookingReserve", 5, new ConfigDescription(
                "Meals kept over and above what the settlement will eat in a day - the player's share, and the settlement's margin for a bad morning. Only used when 'Cook for the household' is on.",
                new AcceptableValueRange<int>(0, 200), AdminOnly()));
            MaxCookedStock = config.Bind("Work", "MaxCookedStock", 50, new ConfigDescription(
                "How many of each cooked dish the settlement keeps before the cook stops making more. Nothing used to stop it: while raw meat remained in a chest it cooked, burning fuel and filling chests with food nobody would ever eat. Counted per dish across every settlement chest and item drawer, so fifty means fifty of each, not fifty in total. 0 removes the limit and restores the old behaviour.",
                new AcceptableValueRange<int>(0, 2000), AdminOnly()));
            EnableDesertion = config.Bind("Needs", "EnableDesertion", true, new ConfigDescription(
                "Miserable settlers eventually leave and leave their inventory at the Frithstone.", null, AdminOnly()));
            DefenseRadius = config.Bind("Guards", "DefenseRadius", 32f, new ConfigDescription(
                "How far from the Frithstone residents will go to meet an attacker once the settlement is alerted. They also engage anything that comes within roughly half this distance of themselves, and break off when it gets about a third further out than this. Residents defend the settlement, not the player: raise this if you want them to answer a fight further from home, or take a Follower along instead.",
                new AcceptableValueRange<float>(10f, 150f), AdminOnly()));
            PatrolPointRadius = config.Bind("Guards", "PatrolPointRadius", 60f, new ConfigDescription(
                "Maximum distance between a Frithstone and one of its patrol points.",
                new AcceptableValueRange<float>(10f, 150f), AdminOnly()));
            ArrowSupply = config.Bind("Guards", "ArrowSupply", 30, new ConfigDescription(
                "Arrows an armed resident keeps with it. A settler holding a bow restocks from the settlement intake storage up to this amount; 0 disables the restock and bows are then only used when the player hands the arrows over personally.",
                new AcceptableValueRange<int>(0, 200), AdminOnly()));
            SmithArrow = config.Bind("Work", "SmithArrow", "ArrowFlint",
                new ConfigDescription("Which arrows the Smith makes for the archers, as the arrow's prefab name: ArrowWood, ArrowFlint, ArrowBronze, ArrowIron, ArrowObsidian, ArrowFire, ArrowPoison, ArrowSilver, ArrowFrost, ArrowNeedle, ArrowCarapace. Flint by default, which is cheap to make. If the Smith cannot make the one named - not learned yet, nothing to make it from, no workbench good enough - it makes the cheapest arrow it can instead. Best makes the strongest arrow it can, which spends rare materials on every arrow a hunter fires at a deer.", null, AdminOnly()));
            ArrowsPerArcher = config.Bind("Work", "ArrowsPerArcher", 60, new ConfigDescription("Arrows the Smith keeps in the settlement's chests for every resident carrying a bow, on top of what each archer carries. When the chests hold fewer, the Smith makes the best arrow it can - a recipe the founder knows, a station that can make it and the materials in the chests - without a target on the Stock tab. 0 leaves arrows to the Stock tab alone.",
                new AcceptableValueRange<int>(0, 500), AdminOnly()));
            SurviveHostileGate = config.Bind("Guards", "SurviveHostileGate", 4f, new ConfigDescription(
                "How close a pursuer may be before a fleeing resident gives up on a gate. Ordinary journeys refuse any gate with something hostile within eight metres, but a resident running for its life usually has its pursuer well inside that, and refusing outright leaves it stranded outside. Nearer than this and the gate cannot be opened and shut fast enough to be worth it - it would only let the pursuer in - so the resident keeps running instead.",
                new AcceptableValueRange<float>(0f, 8f), AdminOnly()));
            MerchantEnabled = config.Bind("Merchant", "Enabled", true, new ConfigDescription(
                "Travelling merchants: called from the Frithstone for a fee, or arriving unasked now and then. They stay a night or two, sell a few everyday goods and buy a few things for coin, all in limited amounts.", null, AdminOnly()));
            MerchantCallCost = config.Bind("Merchant", "CallCost", 100, new ConfigDescription(
                "Coins it costs to send for a merchant from the Frithstone.",
                new AcceptableValueRange<int>(0, 10000), AdminOnly()));
            MerchantCallCooldownDays = config.Bind("Merchant", "QuietAfterVisit", 3f, new ConfigDescription(
                "How long, in game days, the roads stay quiet after a merchant has left before another can be sent for.",
                new AcceptableValueRange<float>(0f, 30f), AdminOnly()));
            MerchantArrivalDelayDays = config.Bind("Merchant", "TimeOnTheRoad", 0.25f, new ConfigDescription(
                "How long, in game days, a merchant who was sent for takes to arrive.",
                new AcceptableValueRange<float>(0.02f, 3f), AdminOnly()));
            MerchantStayDays = config.Bind("Merchant", "Stay", 2.5f, new ConfigDescription(
                "How long, in game days, a merchant stays once arrived.",
                new AcceptableValueRange<float>(0.5f, 10f), AdminOnly()));
            MerchantRandomVisits = config.Bind("Merchant", "RandomVisits", true, new ConfigDescription(
                "Merchants also come unasked. Each morning a settlement has a chance of a visit: the base, plus some for each rank and each trade route, up to the most.", null, AdminOnly()));
            MerchantChanceBase = config.Bind("Merchant", "ChanceBase", 0.08f, new ConfigDescription(
                "Chance each morning of a merchant arriving unasked, before rank and roads.",
                new AcceptableValueRange<float>(0f, 1f), AdminOnly()));
            MerchantChancePerRank = config.Bind("Merchant", "ChancePerRank", 0.03f, new ConfigDescription(
                "Added to the morning chance for each settlement rank.",
                new AcceptableValueRange<float>(0f, 1f), AdminOnly()));
            MerchantChancePerRoad = config.Bind("Merchant", "ChancePerRoute", 0.02f, new ConfigDescription(
                "Added to the morning chance for each trade route that leaves the settlement.",
                new AcceptableValueRange<float>(0f, 1f), AdminOnly()));
            MerchantChanceMax = config.Bind("Merchant", "ChanceMax", 0.25f, new ConfigDescription(
                "The morning chance never goes above this.",
                new AcceptableValueRange<float>(0f, 1f), AdminOnly()));
            MerchantUnaskedTimeOnTheRoad = config.Bind("Merchant", "UnaskedTimeOnTheRoad", 0.1f, new ConfigDescription(
                "How long, in game days, a merchant who comes unasked is on the road before he arrives. Each visit is half to one and a half times this.",
                new AcceptableValueRange<float>(0.01f, 5f), AdminOnly()));
            MerchantSellPrice = config.Bind("Merchant", "SellPrice", 2f, new ConfigDescription(
                "What a merchant asks for his goods, as a multiple of what they are worth: 2 is twice their worth. Never less than their worth and a coin.",
                new AcceptableValueRange<float>(1f, 10f), AdminOnly()));
            MerchantBuyPrice = config.Bind("Merchant", "BuyPrice", 1f, new ConfigDescription(
                "What a merchant pays for what he buys, as a multiple of its worth: 1 is its worth, 0.5 half. He still pays less as he fills up.",
                new AcceptableValueRange<float>(0.1f, 5f), AdminOnly()));
            MerchantRankDiscount = config.Bind("Merchant", "RankDiscount", 0.05f, new ConfigDescription(
                "How much cheaper a merchant sells to each settlement rank above the first: 0.05 is 5% per rank, up to three ranks.",
                new AcceptableValueRange<float>(0f, 0.3f), AdminOnly()));
            MerchantStockAmount = config.Bind("Merchant", "StockAmount", 1f, new ConfigDescription(
                "How much of each thing a merchant brings to sell: 2 is twice as much.",
                new AcceptableValueRange<float>(0.25f, 10f), AdminOnly()));
            MerchantBuysAmount = config.Bind("Merchant", "BuysAmount", 1f, new ConfigDescription(
                "How much of each thing a merchant will buy before he has enough: 2 is twice as much. His purse is set apart, under PurseByRank.",
                new AcceptableValueRange<float>(0.25f, 10f), AdminOnly()));
            // A plain string of four comma-separated figures with no range, read by rank.
            MerchantPurseByRank = config.Bind("Merchant", "PurseByRank", "120, 250, 500, 900", new ConfigDescription(
                "Coins a merchant carries to buy with, by settlement rank (Homestead, Village, Market town, Jarl's seat). What he earns selling to you is added to it.", null, AdminOnly()));
            MerchantAnyoneTrades = config.Bind("Merchant", "AnyoneTrades", false, new ConfigDescription(
                "Let any player trade with a settlement's merchant, not only those who may manage the settlement.", null, AdminOnly()));
            AllowSortie = config.Bind("Guards", "AllowSortie", true, new ConfigDescription(
                "Let armed residents go out through a gate to meet attackers while the settlement is alerted, and shut it behind them. A gate with something hostile already standing at it is never opened - that is handing the wall over rather than defending it - so they will use another way round if there is one. Turn this off for a settlement that stays shut and fights whatever breaks in; residents then hold inside while the caretaker repairs the gate.", null, AdminOnly()));
            IgnoredCreatures = config.Bind("Guards", "IgnoredCreatures", "", new ConfigDescription(
                "Comma-separated creature names residents will never pick a fight with. Other mods add ambient wildlife - butterflies, birds, beetles - and are free to give them whatever faction they like, which can read as hostile here. Turn the overlay on, look at the resident that is chasing something, and copy the name it shows after the exclamation mark: it is already the exact string to paste in, for example $enemy_beetle3. A creature that actually attacks someone is still defended against whatever this says.", null, AdminOnly()));
            PreferRangedWeapons = config.Bind("Guards", "PreferRangedWeapons", false, new ConfigDescription(
                "What a resident reaches for when it has never been given a weapon mode of its own: off, the nearest blade; on, the bow. Each resident can be set individually on its card in the settlement panel, and that choice always wins over this one. The mode worth knowing about is 'bow, then blade', which opens at range and switches once something has closed — an archer that holds its ground ends up loosing arrows at a metre, where they hit nothing at all.", null, AdminOnly()));
            RestHoursAfterShift = config.Bind("Guards", "RestHoursAfterShift", 5f, new ConfigDescription(
                "How long a guard sleeps once its watch ends. A night watch that never sleeps is not a shift, it is a curse: with this, whoever stands the dark hours goes to bed at dawn instead and the day guards take over.",
                new AcceptableValueRange<float>(0f, 12f), AdminOnly()));
            MaxEngageDistance = config.Bind("Work", "MaxEngageDistance", 60f, new ConfigDescription(
                "How far off a hunter will commit to an animal. Game further out than this is left alone until the hunter has walked its hunting ground closer to it - a beast at the edge of the loaded world winks in and out of existence, and a hunter that keeps taking one as its quarry spends the day losing it.",
                new AcceptableValueRange<float>(20f, 200f), AdminOnly()));
            StuckRescueSeconds = config.Bind("Work", "StuckRescueSeconds", 60f, new ConfigDescription(
                "How long a resident may be unable to get anywhere before it is carried home. Falling into a river or a hole with no way out is not something a resident can solve, and one left there is lost for good. Zero turns the rescue off and leaves them where they fall.",
                new AcceptableValueRange<float>(0f, 600f), AdminOnly()));

            // The Testing entries take plain string descriptions, so none of them has a range or
            // the admin tag.
            SkipStartupIntro = config.Bind("Testing", "SkipStartupIntro", false,
                "Skip Valheim's startup cinematic so test launches reach the main menu promptly.");
            AutoLoadTestWorldOnce = config.Bind("Testing", "AutoLoadTestWorldOnce", "",
                "One-shot world name for local navigation testing; cleared after attempting to load.");
            TestCommands = config.Bind("Testing", "TestCommands", false,
                "Open the test and diagnosis console commands (inn.seatrade, inn.navtest, inn.selftest and the rest) in every session, as if inn.debug on had been typed. For a test run driven from outside the game. Leave off in play: some of them teleport you, skip the night or build in the world.");
            AutoLoadTestCharacter = config.Bind("Testing", "AutoLoadTestCharacter", "",
                "Character (profile file name without .fch) the one-shot auto-load plays as. Empty keeps whichever character the game last used - which, after a character fails to load once, is the next one in the list, spawning at the world's start stones instead of in the village.");
            // Held between 0 and 20 with a default of 5, and tagged admin-only, unlike the Testing
            // entries above it.
            WorldBackups = config.Bind("Safety", "WorldBackups", 5, new ConfigDescription(
                "How many copies of the world to keep. One is taken as a session begins and another as it ends, so this is roughly half the number of files. Valheim deletes anything it does not recognise, so one launch without mods erases every Frithstone and every resident - and no mod can defend against that from inside, because it is not running. This is the defence laid in advance. Zero turns it off.",
                new AcceptableValueRange<int>(0, 20), AdminOnly()));

            FarmRadius = config.Bind("Farming", "FarmRadius", 8f, new ConfigDescription(
                "Planting and harvesting radius around each Farm Marker.",
                new AcceptableValueRange<float>(3f, 20f), AdminOnly()));
            FarmMarkerMaxRange = config.Bind("Farming", "FarmMarkerMaxRange", 120f, new ConfigDescription(
                "Maximum distance between a Farm Marker and its Frithstone.",
                new AcceptableValueRange<float>(20f, 300f), AdminOnly()));
            FarmSeedReserve = config.Bind("Farming", "SeedReserve", 3, new ConfigDescription(
                "Planting resources kept in storage during normal planting. A farmer may consume one harvested product when needed to restart reciprocal seed production.",
                new AcceptableValueRange<int>(0, 50), AdminOnly()));
            FarmerTendsGardens = config.Bind("Farming", "TendGardens", false, new ConfigDescription(
                "Farmers also tend crops you sowed by hand anywhere in the settlement's work area, outside the Farm Markers: a ripe crop is harvested and the same crop is sown back into the same spot, so a garden laid out by hand keeps its shape. Only crops on tilled ground are counted as sown, so wild plants are left alone. Needs the seed in the settlement's chests and a cultivator; the seed reserve still applies.", null, AdminOnly()));
            SkillYieldBonus = config.Bind("Skills", "YieldBonus", 0.5f, new ConfigDescription(
                "How many more pieces a gatherer brings in for each one it gathers, at trade level 100; a lower level gets its share in a straight line. 2 is two more for each at level 100 and one more at level 50; 0.5 is one more for every two at level 100. What is not yet a whole piece is saved up and comes as a piece once it adds up. Counts for lumberjacks, miners, hunters, foragers, farmers and fishermen, and for the work a settlement does while you are away. Only for what the resident itself has just cut, dug, picked or caught - not for things lying about. 0 turns it off.",
                new AcceptableValueRange<float>(0f, 3f), AdminOnly()));
            SkillLearnRate = config.Bind("Skills", "LearnRate", 1f, new ConfigDescription(
                "How fast residents get better at their trades: 2 is twice as fast, 0.5 half as fast. Levels already reached are kept.",
                new AcceptableValueRange<float>(0.1f, 10f), AdminOnly()));
            SkillCombatLearnRate = config.Bind("Skills", "CombatLearnRate", 1f, new ConfigDescription(
                "How fast residents get better at fighting: 2 is twice as fast, 0.5 half as fast.",
                new AcceptableValueRange<float>(0.1f, 10f), AdminOnly()));
            SkillWorkBonus = config.Bind("Skills", "WorkBonus", 0.5f, new ConfigDescription(
                "How much faster and harder a resident works at the highest level: 0.5 is half again as effective at level 100. Also how much harder it hits in a fight at the highest combat level. 0 makes levels count for nothing but the saga.",
                new AcceptableValueRange<float>(0f, 2f), AdminOnly()));
            // This ConfigDescription has a range but passes no AdminOnly tag.
            UiScale = config.Bind("Interface", "UiScale", 1f,
                new ConfigDescription("Size of the Innangard panels and of their text. Raise it on a high resolution screen, where Valheim's own UI scale cannot help because these panels are not part of the game's UI. Local to this client and never synchronised.", new AcceptableValueRange<float>(0.75f, 2.5f)));
            // Auto is the default member. The description has neither a range nor tags.
            Language = config.Bind("Interface", "Language", InnangardLanguage.Auto,
                new ConfigDescription("Language of the Innangard texts: panels, statuses, pieces and messages. Auto follows the language selected in Valheim. This setting affects Innangard alone, never the rest of the game, and is local to this client."));
        }

        /// <summary>
        /// Shows the per-resident price list as text: each parsed figure times the coin multiplier,
        /// joined with ", ". It reads only _parsedRecruitMultipliers, so it shows the
        /// CostMultipliers list whatever PriceByRank says. With the default ladder and a multiplier
        /// of 2 it returns "40, 40, 60, 100, 200, 400". With unparsable CostMultipliers text it
        /// returns just the multiplier.
        /// </summary>
        internal static string RecruitmentLadder()
        {
            // Called only for its side effect: it reparses CostMultipliers if the text has
            // changed, so the loop below reads the current figures and not the initial { 1 }. The
            // returned price is discarded.
            RecruitmentCost(0);
            // Uses the same rule as RecruitmentCost: a negative multiplier becomes 0 and a missing
            // entry reads as 1, so the list shown is built from the same figures as the prices
            // charged.
            var coins = Math.Max(0, RecruitCoins?.Value ?? 1);
            var costs = new List<string>();
            foreach (var multiplier in _parsedRecruitMultipliers)
            {
                // Widened to long so that int times int cannot wrap before it is turned into text.
                costs.Add(((long)coins * multiplier).ToString());
            }

            // The array always holds at least one figure, so the string is never empty.
            return string.Join(", ", costs);
        }

        /// <summary>
        /// Price of the next resident. With PriceByRank on or not yet bound, tier alone decides the
        /// price: tier is a 1-based settlement rank and existingResidents is ignored. With
        /// PriceByRank off, existingResidents alone decides it and tier is ignored. Both paths
        /// multiply by the clamped coin multiplier and cap the result at int.MaxValue. Example at
        /// the defaults: tier 3 reads index 2 of 20, 80, 200, 500 and returns 200.
        /// </summary>
        internal static int RecruitmentCost(int existingResidents, int tier)
        {
            if (RecruitPriceByRank == null || RecruitPriceByRank.Value)
            {
                // A null entry reads as DefaultRankPrices, so before Bind the cache fills with the
                // default rank list.
                var rankPrices = RecruitRankPrices?.Value ?? DefaultRankPrices;
                // Ordinal comparison with the text last parsed: the list is split again only when
                // the text differs, and a change of whitespace alone counts. _cachedRankPrices
                // starts null, so the first call always parses.
                if (!string.Equals(rankPrices, _cachedRankPrices, StringComparison.Ordinal))
                {
                    // Text and figures are stored together. ParseRecruitMultipliers never returns
                    // null or an empty array, so the index below always has an element to read.
                    _cachedRankPrices = rankPrices;
                    // A lone 1 after trimming becomes a flat one-coin price per rank. This test
                    // comes before ParseRecruitMultipliers, whose own lone-1 rule would otherwise
                    // swap in the per-resident DefaultRecruitLadder. Blank text parses
                    // DefaultRankPrices instead.
                    _parsedRankPrices = rankPrices.Trim() == "1"
                        ? new[] { 1 }
                        : ParseRecruitMultipliers(string.IsNullOrWhiteSpace(rankPrices) ? DefaultRankPrices : rankPrices);
                }

                // tier - 1 turns the rank into an index, and both ends are clamped: tier 0 or
                // below reads the first price, and a rank past the end of the list repeats the
                // last. With four prices, tier 6 gives Math.Min(5, 3) = 3, the fourth figure.
                var rank = Math.Max(0, Math.Min(tier - 1, _parsedRankPrices.Length - 1));
                // long arithmetic stops a large multiplier times a large price from wrapping. A
                // negative coin multiplier is raised to 0, which makes every rank free.
                var byRank = (long)Math.Max(0, RecruitCoins?.Value ?? 1) * _parsedRankPrices[rank];
                // The product is at or above int.MaxValue only when capped here. Both factors are
                // non-negative, so it cannot be negative and needs no lower bound.
                return byRank >= int.MaxValue ? int.MaxValue : (int)byRank;
            }

            // PriceByRank is off, so the price comes from the per-resident list.
            return RecruitmentCost(existingResidents);
        }

        /// <summary>
        /// Per-resident price: the figure at position existingResidents in CostMultipliers, with
        /// the last figure repeating for everyone after it, times the coin multiplier. With the
        /// default ladder and a multiplier of 1: 0 residents means 20, 2 means 30, 4 means 100, and
        /// 5 or more means 200.
        /// </summary>
        private static int RecruitmentCost(int existingResidents)
        {
            // A missing entry reads as "1", which ParseRecruitMultipliers expands to
            // DefaultRecruitLadder. Before Bind, therefore, the default ladder applies rather than
            // a one-coin price.
            var raw = RecruitCostMultipliers?.Value ?? "1";
            // The same ordinal check as on the rank path. _cachedRecruitMultipliers starts null,
            // so the first call always replaces the initial { 1 }.
            if (!string.Equals(raw, _cachedRecruitMultipliers, StringComparison.Ordinal))
            {
                _cachedRecruitMultipliers = raw;
                _parsedRecruitMultipliers = ParseRecruitMultipliers(raw);
            }

            // The bound and the element read below both come from this one array.
            var multipliers = _parsedRecruitMultipliers;
            // A negative count reads the first figure, and a count past the end reads the last.
            // With the list 20, 30 and 7 existing residents, Math.Min(7, 1) = 1, so the price is
            // 30.
            var index = Math.Max(0, Math.Min(existingResidents, multipliers.Length - 1));
            var cost = (long)Math.Max(0, RecruitCoins?.Value ?? 1) * multipliers[index];
            // Capped at int.MaxValue in the same way as the rank path.
            return cost >= int.MaxValue ? int.MaxValue : (int)cost;
        }

        /// <summary>
        /// Returns the Frithstone's cost as item-name and amount pairs in the order written. If the
        /// configured text is null or yields no valid pair, the pairs come from
        /// DefaultFrithstoneCost instead. A new list is built on each call, so a caller may change
        /// it without affecting later calls.
        /// </summary>
        internal static List<KeyValuePair<string, int>> FrithstoneRequirements()
        {
            var parsed = ParseCost(FrithstoneCost?.Value);
            // Count > 0 is the only test. Text with one good pair and several bad ones is used
            // with the bad ones dropped, while "Coins:0" on its own yields nothing and so gives
            // the default cost rather than a free stone.
            return parsed.Count > 0 ? parsed : ParseCost(DefaultFrithstoneCost);
        }

        /// <summary>
        /// Turns text such as "Coins:40, SurtlingCore:1" into the pairs (Coins, 40) and
        /// (SurtlingCore, 1). Entries are split on commas, semicolons and line breaks, and each
        /// entry is split on its first colon or equals sign. A bad entry is skipped on its own
        /// without failing the rest, and null text gives an empty list.
        /// </summary>
        private static List<KeyValuePair<string, int>> ParseCost(string raw)
        {
            var costs = new List<KeyValuePair<string, int>>();
            // RemoveEmptyEntries drops the gaps that doubled or trailing separators leave, as in
            // "A:1,,B:2,".
            foreach (var entry in (raw ?? string.Empty).Split(EntrySeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                // The count of 2 splits only at the first separator. "Wood:5:3" keeps "5:3" as its
                // amount, which then fails to parse, so the entry is dropped.
                var parts = entry.Split(NameValueSeparators, 2);
                // An entry with no colon or equals sign, such as "Coins40", gives one part and is
                // skipped.
                if (parts.Length != 2)
                {
                    continue;
                }

                // Only surrounding whitespace is removed. The name's case and any inner spaces
                // stay exactly as written.
                var item = parts[0].Trim();
                // " :5" trims to an empty name and is skipped even though its amount is valid.
                if (item.Length == 0)
                {
                    continue;
                }
                // Zero, negative and non-numeric amounts are dropped, and so is a figure too large
                // for int. The amount is trimmed first, so "Amber = 3" parses as 3.
                if (int.TryParse(parts[1].Trim(), out var amount) && amount > 0)
                {
                    costs.Add(new KeyValuePair<string, int>(item, amount));
                }
            }

            // Duplicate names stay as separate pairs in the order written. "Coins:10, Coins:5" is
            // not merged into one pair.
            return costs;
        }

        /// <summary>
        /// Parses a price list into non-negative integers, at most MostMultipliers of them. The
        /// separators are commas, semicolons, spaces, tabs and line breaks, so "20 30;50" gives 20,
        /// 30, 50. A token that is not an integer, or is negative, is skipped on its own: "20, -5,
        /// abc, 30" gives 20, 30. Zero is kept and means a free resident at that place. If nothing
        /// survives the result is { 1 }, never an empty array.
        /// </summary>
        private static int[] ParseRecruitMultipliers(string raw)
        {
            // Text that is exactly 1 after trimming is replaced by DefaultRecruitLadder before
            // splitting. "1, 1" and "01" do not match and parse to flat prices.
            if (string.Equals((raw ?? string.Empty).Trim(), "1", StringComparison.Ordinal))
            {
                raw = DefaultRecruitLadder;
            }

            var multipliers = new List<int>();
            // A null raw is still null at this point, because only a lone 1 is replaced above, so
            // the ?? guard is needed here too. Null and blank text both end in { 1 }.
            foreach (var token in (raw ?? string.Empty).Split(NumberSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                // Tokens such as "20x" or "1.5" fail TryParse and are skipped. A negative figure
                // parses but is rejected by the test that follows.
                if (int.TryParse(token, out var multiplier) && multiplier >= 0)
                {
                    multipliers.Add(multiplier);
                    // Only accepted figures count towards the limit, so skipped tokens do not use
                    // up any of the 64 places.
                    if (multipliers.Count >= MostMultipliers)
                    {
                        break;
                    }
                }
            }

            // With { 1 } as the fallback, an unparsable list charges one coin times the multiplier
            // for every resident or every rank.
            return multipliers.Count > 0 ? multipliers.ToArray() : new[] { 1 };
        }

        /// <summary>
        /// Builds a fresh ConfigurationManagerAttributes with IsAdminOnly set each time it is
        /// called, so no two entries share one attributes object. Entries bound without it carry no
        /// such tag; these include the key bindings, the Debug and Testing entries, ResidentPins,
        /// CraftFromSettlementChests and the Interface entries.
        /// </summary>
        private static ConfigurationManagerAttributes AdminOnly() => new ConfigurationManagerAttributes { IsAdminOnly = true };
    }
}
