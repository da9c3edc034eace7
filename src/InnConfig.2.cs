/*
 * Declares the mod's BepInEx settings as static entries, binds them all in one pass, and offers a
 * few helpers that turn text settings into recruitment prices and a Frithstone build cost. Bind
 * must run once with the plugin's ConfigFile before any entry's Value is read. Until then every
 * field is null, and every helper here that reads an entry checks for null and falls back to a
 * built-in value. Most entries pass a ConfigDescription carrying an AcceptableValueRange, which
 * BepInEx uses to clamp out-of-range values, plus an AdminOnly() attributes object. The
 * recruitment ladder is parsed lazily and cached against its raw string, so a changed setting is
 * re-parsed on the next price check. A few tuning values sit in Fixed<T> wrappers and never reach
 * the file.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Everything here is static, so there is one set of values for the whole process, shared by
    /// every settlement and every caller.
    /// </summary>
    internal static class InnConfig
    {
        internal static ConfigEntry<bool> BuilderEnabled;
        internal static ConfigEntry<bool> BuilderIgnoreStation;
        internal static ConfigEntry<float> RepairBelowHealth;
        internal static ConfigEntry<float> BuildSecondsPerPiece;
        internal static ConfigEntry<bool> ScanPlanBuildDir;
        internal static ConfigEntry<int> RecruitCoins;
        /// <summary>
        /// Raw ladder text. RecruitmentCost re-parses it only when the string differs from the last
        /// one it saw, so reading it is cheap on repeat calls.
        /// </summary>
        internal static ConfigEntry<string> RecruitCostMultipliers;
        /// <summary>
        /// Kept as one raw string. Nothing in this class splits it into names, so the separator
        /// rules in its description belong to whatever code reads the value.
        /// </summary>
        internal static ConfigEntry<string> SettlerNamePool;

        // Natural materials rather than pickaxeable stone.
        internal const string DefaultFrithstoneCost = "Coins:40, SurtlingCore:1, Amber:3, FineWood:5";
        /// <summary>
        /// Raw cost text, unlike the recruitment ladder not cached: FrithstoneRequirements parses
        /// it afresh on every call.
        /// </summary>
        internal static ConfigEntry<string> FrithstoneCost;
        internal static ConfigEntry<float> WorkRadius;
        internal static ConfigEntry<float> WorkAreaRadius;
        internal static ConfigEntry<float> AreaMaxRange;
        internal static ConfigEntry<float> LumberjackFrithstoneClearance;
        internal static ConfigEntry<bool> LumberjackReplant;
        internal static ConfigEntry<float> SortingByTheBooks;
        internal static ConfigEntry<int> DepositThreshold;
        internal static ConfigEntry<bool> RequireBed;
        internal static ConfigEntry<float> BedSearchRadius;
        internal static ConfigEntry<bool> ToolsAsWeapons;
        internal static ConfigEntry<int> RetreatHealthPercent;
        internal static ConfigEntry<bool> AutoEquipFromStorage;
        internal static ConfigEntry<float> CivilianWeaponMaxDamage;
        internal static ConfigEntry<bool> UseIntents;
        internal static ConfigEntry<float> DefenseRadius;
        internal static ConfigEntry<bool> NightRest;
        internal static ConfigEntry<float> ChopDamage;
        internal static ConfigEntry<float> PickDamage;
        internal static ConfigEntry<float> SettlerHealth;
        internal static ConfigEntry<float> VisualScale;
        internal static ConfigEntry<int> RespawnMinutes;
        internal static ConfigEntry<float> HealthRegen;
        internal static ConfigEntry<int> MaxCookedStock;
        internal static ConfigEntry<float> HelmedShipBoost;
        internal static ConfigEntry<bool> CookForPopulation;
        internal static ConfigEntry<int> CookingReserve;
        internal static ConfigEntry<bool> UseLedger;
        internal static ConfigEntry<bool> EnableDesertion;
        internal static ConfigEntry<float> RehomeRadius;
        internal static ConfigEntry<bool> FollowWalls;
        internal static ConfigEntry<float> FootprintMargin;
        /// <summary>
        /// Enum-typed entry. BepInEx writes and reads an enum setting by its member name, so
        /// renaming a member of SettlementAccessPolicy leaves an old file value unreadable.
        /// </summary>
        internal static ConfigEntry<SettlementAccessPolicy> SharedAccess;
        internal static ConfigEntry<float> StorageReach;
        internal static ConfigEntry<float> StorageVerticalReach;
        internal static ConfigEntry<float> PatrolPointRadius;
        internal static ConfigEntry<int> ArrowSupply;
        internal static ConfigEntry<int> ArrowsPerArcher;
        internal static ConfigEntry<string> SmithArrow;
        internal static ConfigEntry<bool> PreferRangedWeapons;
        internal static ConfigEntry<float> RestHoursAfterShift;
        internal static ConfigEntry<float> MaxEngageDistance;
        internal static ConfigEntry<float> StuckRescueSeconds;
        internal static ConfigEntry<bool> SkipStartupIntro;
        internal static ConfigEntry<string> AutoLoadTestWorldOnce;
        internal static ConfigEntry<string> AutoLoadTestCharacter;
        internal static ConfigEntry<int> WorldBackups;
        internal static ConfigEntry<string> IgnoredCreatures;
        internal static ConfigEntry<bool> AllowSortie;
        internal static ConfigEntry<float> SurviveHostileGate;
        internal static ConfigEntry<float> UiScale;
        /// <summary>
        /// Enum-typed like SharedAccess, so the file holds a member name of InnangardLanguage
        /// rather than a number.
        /// </summary>
        internal static ConfigEntry<InnangardLanguage> Language;
        internal static ConfigEntry<bool> OfferUnfinishedCrafts;
        internal static ConfigEntry<float> FarmRadius;
        internal static ConfigEntry<float> FarmMarkerMaxRange;
        internal static ConfigEntry<int> FarmSeedReserve;
        internal static ConfigEntry<float> CrowdSpacing;
        internal static ConfigEntry<bool> WalkThroughEachOther;
        internal static ConfigEntry<bool> GatewayNavLinks;
        internal static ConfigEntry<bool> DebugLog;
        /// <summary>
        /// The three shortcut entries use BepInEx's KeyboardShortcut type, which stores the key
        /// combination as text in the file.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> CaptureKey;
        internal static ConfigEntry<KeyboardShortcut> InteractModifier;
        internal static ConfigEntry<KeyboardShortcut> MarkModifier;
        internal static ConfigEntry<bool> InteractModifierAlone;
        internal static ConfigEntry<bool> ChestSlotFrames;
        internal static ConfigEntry<float> PathClearanceScale;
        internal static ConfigEntry<bool> SpreadPathSearches;
        internal static ConfigEntry<bool> SceneRegistry;
        internal static ConfigEntry<float> DoorwayClearanceScale;
        internal static ConfigEntry<float> ShortcutClearanceScale;
        internal static ConfigEntry<float> FisherCatchSeconds;
        internal static ConfigEntry<int> FisherMaxCatch;
        internal static ConfigEntry<float> FisherRange;
        internal static ConfigEntry<bool> FisherKeepBoats;
        internal static ConfigEntry<bool> CraftFromSettlementChests;
        internal static ConfigEntry<bool> RememberBadGround;
        internal static ConfigEntry<string> SettlementNamePrefixes;
        internal static ConfigEntry<string> SettlementNameSuffixes;
        internal static ConfigEntry<bool> ShowSettlementPins;
        internal static ConfigEntry<bool> TradeEnabled;
        internal static ConfigEntry<float> RouteCellSize;
        internal static ConfigEntry<int> RouteMaxCells;
        internal static ConfigEntry<float> RouteSegmentLength;
        internal static ConfigEntry<float> RouteCostSwamp;
        internal static ConfigEntry<float> RouteCostMistlands;
        internal static ConfigEntry<float> RouteCostBlackForest;
        internal static ConfigEntry<float> RouteCostPlains;
        internal static ConfigEntry<float> RouteSlopeFactor;
        internal static ConfigEntry<float> RouteMaxSlope;
        internal static ConfigEntry<float> RouteLineWidth;
        internal static ConfigEntry<bool> RouteIgnoreFog;
        /// <summary>
        /// The four colour entries are plain strings. Nothing in this class checks their format, so
        /// a mistyped colour is stored exactly as written.
        /// </summary>
        internal static ConfigEntry<string> RouteColourUnbuilt;
        internal static ConfigEntry<string> RouteColourBuilt;
        internal static ConfigEntry<string> RouteColourStrayed;
        internal static ConfigEntry<string> RouteColourPaved;
        internal static ConfigEntry<float> RoadBuiltThreshold;
        internal static ConfigEntry<float> RoadCorridorHalfWidth;
        internal static ConfigEntry<float> RoadDeviationThreshold;
        internal static ConfigEntry<bool> RoadShowLineInWorld;
        internal static ConfigEntry<float> RoadCrewSideOffset;
        internal static ConfigEntry<float> CaravanBaseSpeed;
        internal static ConfigEntry<float> CaravanCapacityPerSettler;
        internal static ConfigEntry<float> CaravanUnbuiltPace;
        internal static ConfigEntry<float> CaravanPavedPace;
        internal static ConfigEntry<float> CaravanLoadTime;
        internal static ConfigEntry<bool> RoadCrewClearing;
        internal static ConfigEntry<float> RoadCrewClearReach;
        internal static ConfigEntry<bool> ShowOverlay;

        /// <summary>
        /// A null entry counts as on, so before Bind has run residents pass through each other,
        /// which matches the bound default of true. Once bound, the stored value decides.
        /// </summary>
        internal static bool ResidentsPassThrough => WalkThroughEachOther == null || WalkThroughEachOther.Value;

        /// <summary>
        /// Registers each entry with the given ConfigFile and keeps the returned ConfigEntry in its
        /// field. A key already present in the file keeps its saved value, and the default here
        /// only seeds a missing key. BepInEx hands back the existing entry when the same section
        /// and key are bound again with the same type.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            // Float in the Fisherman section, default 40, kept to 10–180, so a saved 5 is clamped
            // up to 10. Like nearly every entry here it also carries the admin-only attributes
            // from AdminOnly().
            FisherCatchSeconds = config.Bind("Fisherman", "CatchSeconds", 40f,
                new ConfigDescription(
                    "How long one fish takes to land, before the fisherman's own skill shortens it. The catch itself is not Valheim's minigame - no AI can play that - so the fish arrives in the bag when the timer runs out.",
                    new AcceptableValueRange<float>(10f, 180f), AdminOnly()));
            // Integer count, default 6. The 1–30 range means a full load is never less than one
            // fish.
            FisherMaxCatch = config.Bind("Fisherman", "MaxCatch", 6,
                new ConfigDescription(
                    "Fish carried before the raft turns for home and the catch goes into the intake chests.",
                    new AcceptableValueRange<int>(1, 30), AdminOnly()));
            // A boolean has no range, hence the null second argument. The file key is
            // KeepBoatsMoored, not the field's name. Changing any key string in this method leaves
            // the saved value unread and restarts that setting from its default.
            FisherKeepBoats = config.Bind("Fisherman", "KeepBoatsMoored", true,
                new ConfigDescription(
                    "Bring the settlement's fishing boat back to its mooring when it has drifted away with nobody aboard. Only a boat a fisherman has actually put to sea in is watched, and only while nobody is sailing it: take the helm yourself and the boat is yours to take where you like, and it stops being the settlement's. Turn this off to leave a drifting boat where the sea puts it.",
                    null, AdminOnly()));
            // Field FisherRange is stored under the key FishingRange. Default 40, range 10–100.
            FisherRange = config.Bind("Fisherman", "FishingRange", 40f,
                new ConfigDescription(
                    "How far from its mooring the raft will look for water deep enough to fish.",
                    new AcceptableValueRange<float>(10f, 100f), AdminOnly()));

            // Sits alone in a Caretaker section. It is a fraction from 0 to 1, so someone typing
            // 80 as a percentage gets it clamped to 1, the every-move-on-the-books end.
            SortingByTheBooks = config.Bind("Caretaker", "SortingByTheBooks", 0.8f,
                new ConfigDescription(
                    "How much of the chest tidying is settled in the settlement's books instead of being carried. Sorting costs almost nothing to decide and almost everything to walk, and a village of thirty chests spends its whole day on those journeys; at the shipped four parts in five, most of a stray stack simply moves to the chest it belongs in and the caretakers carry the rest on foot where you can see them. Nothing is relaxed for the moves that are not carried - a chest somebody has open is left alone, what a chest is for still decides what may enter it, and nothing is created or destroyed. Set it to 0 to have every stack walked as before, or to 1 to have none of it walked. Ignored entirely while ShowOverlay is on, so the behaviour can still be watched.",
                    new AcceptableValueRange<float>(0.0f, 1.0f), AdminOnly()));

            // Free text with no validation here. The default holds eighteen prefixes, and whoever
            // reads the value is responsible for the comma-or-semicolon splitting the description
            // promises.
            SettlementNamePrefixes = config.Bind("Trade", "SettlementNamePrefixes",
                "Ask, Bjor, Dag, Eir, Fen, Grim, Hal, Ing, Kel, Lund, Ny, Os, Rav, Sig, Thor, Ulf, Vin, Yr",
                new ConfigDescription(
                    "Comma- or semicolon-separated first syllables for settlement names. A settlement is named from these the moment its stone is placed, and a player can rename it from the panel at any time. Each syllable is paired with one from the suffix list; the pair is chosen from the world's seed and the stone's own id, so a settlement keeps its name across reloads and no two worlds open the same way.",
                    null, AdminOnly()));
            // Same unvalidated text as the prefixes, with twelve suffixes by default. Its
            // description ties special weighting to the shipped list, so the default string itself
            // is what a reader compares against.
            SettlementNameSuffixes = config.Bind("Trade", "SettlementNameSuffixes",
                "heim, vik, by, stad, fjord, dal, berg, lund, holm, gard, mark, fell",
                new ConfigDescription(
                    "Comma- or semicolon-separated last syllables for settlement names. Left as shipped, the ground leans the choice: a stone with water within sixty metres reaches for vik, holm, fjord or strand, and one under a mountain for fell or berg. Write your own list and that weighting stops - the syllables are used exactly as given.",
                    null, AdminOnly()));
            // Trade-section boolean, on by default, also admin-tagged.
            ShowSettlementPins = config.Bind("Trade", "ShowSettlementPins", true,
                new ConfigDescription(
                    "Show every named settlement in the world on the map, loaded or not. The pins are not saved with the map: they are rebuilt from the settlements that exist each time, so a settlement that is dismantled leaves nothing to tidy up.",
                    null, AdminOnly()));

            // Default 8, range 4–16. With MaxCells at its default 250000, a survey at 8 m covers
            // at most 250000 × 64 = 16,000,000 m², about a 4000 m square. At 4 m the same cap
            // covers a quarter of that area, and at 16 m four times it.
            RouteCellSize = config.Bind("Trade", "CellSize", 8f,
                new ConfigDescription(
                    "How much ground one square of the route search stands for, in metres. Smaller finds narrower ways through and costs more cells to do it; the number of cells a survey may use is capped separately, so halving this quarters the distance a route can cover.",
                    new AcceptableValueRange<float>(4f, 16f), AdminOnly()));
            // Integer cap, default 250000, held to 10000–2000000, so neither zero nor a negative
            // cap can be saved. Its effect depends on CellSize just above.
            RouteMaxCells = config.Bind("Trade", "MaxCells", 250000,
                new ConfigDescription(
                    "The most squares one route survey may lay over the world. A survey that would need more is refused as too large rather than run - the two settlements are simply too far apart at this square size. Raising it costs memory and time in proportion.",
                    new AcceptableValueRange<int>(10000, 2000000), AdminOnly()));
            // Default 16, range 4–64. At the default, a 1000 m route spans 62.5 segment lengths,
            // so finer segments mean more stretches to judge and colour.
            RouteSegmentLength = config.Bind("Trade", "SegmentLength", 16f,
                new ConfigDescription(
                    "How long one stretch of road is, in metres. A route is divided into these, and each one is judged built, unbuilt or strayed on its own - so this is also how finely the map can show which parts of a road are finished.",
                    new AcceptableValueRange<float>(4f, 64f), AdminOnly()));
            // First of four biome cost factors that all share the 1–20 range, so none of them can
            // be set cheaper than 1. Default 4 for swamp.
            RouteCostSwamp = config.Bind("Trade", "Cost.Swamp", 4f,
                new ConfigDescription(
                    "How much dearer a metre through swamp is than a metre through meadow, for the route search. High enough that a route goes a long way round rather than through.",
                    new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            // Default 3.5, same 1–20 range as the other biome costs.
            RouteCostMistlands = config.Bind("Trade", "Cost.Mistlands", 3.5f,
                new ConfigDescription(
                    "The same for mistlands.",
                    new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            // Default 1.4, the lowest non-plains biome factor shipped.
            RouteCostBlackForest = config.Bind("Trade", "Cost.BlackForest", 1.4f,
                new ConfigDescription(
                    "The same for black forest, where the cost is the trees and rock a road has to be cut through rather than the ground itself.",
                    new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            // Default 1.1, the closest of the four to a factor of 1.
            RouteCostPlains = config.Bind("Trade", "Cost.Plains", 1.1f,
                new ConfigDescription(
                    "The same for plains.",
                    new AcceptableValueRange<float>(1f, 20f), AdminOnly()));
            // Range 0–40, and 0 is allowed. Under the rule the description states, 1 + factor ×
            // gradient², the default turns a gradient of 0.5 into 1 + 6 × 0.25 = 2.5 times the
            // flat cost. At 0, slope adds nothing.
            RouteSlopeFactor = config.Bind("Trade", "Cost.SlopeFactor", 6f,
                new ConfigDescription(
                    "How sharply a route avoids a hill. The cost of a step is multiplied by one plus this times the square of the gradient, so gentle ground is barely dearer and a steep pull is dear enough to walk round.",
                    new AcceptableValueRange<float>(0f, 40f), AdminOnly()));
            // Rise over run, default 0.7, which is atan(0.7), about 35°. The range 0.2–2 runs from
            // about 11° to about 63°.
            RouteMaxSlope = config.Bind("Trade", "Cost.MaxSlope", 0.7f,
                new ConfigDescription(
                    "The steepest gradient a route may climb at all, as rise over run. Seven tenths is about thirty-five degrees, which is roughly where a cart stops being an idea.",
                    new AcceptableValueRange<float>(0.2f, 2f), AdminOnly()));

            // Shares the key name Enabled with the Builder entry further down. The section
            // differs, so the file keeps them as two separate settings.
            TradeEnabled = config.Bind("Trade", "Enabled", true,
                new ConfigDescription(
                    "Settlement names, trade routes, the work party and the caravans that run between your villages. Turning it off leaves every name and every road written into the world exactly as they are - they simply stop being shown, and no caravan sets out. Nothing is undone by it either way.",
                    null, AdminOnly()));
            // Default 1 is also the range floor, so the line can only be drawn thicker, up to 8
            // px.
            RouteLineWidth = config.Bind("Trade", "Overlay.LineWidthPx", 1f,
                new ConfigDescription(
                    "How thick a route is drawn on the map, in pixels of the overlay. One pixel is about twelve metres of ground - the overlay covers the whole world at a fixed size - so one is the thinnest a road can be drawn and already far wider than the corridor that counts as road. Raise it to see routes at a glance, at the cost of not being able to tell from the map where the line actually runs; the line drawn on the ground is what to build along.",
                    new AcceptableValueRange<float>(1f, 8f), AdminOnly()));
            // Off by default, admin-tagged like the rest of the overlay entries.
            RouteIgnoreFog = config.Bind("Trade", "Overlay.IgnoreFog", false,
                new ConfigDescription(
                    "Draw routes through unexplored ground. Off by default: a road drawn across country nobody has walked tells the player about land they have not found yet.",
                    null, AdminOnly()));
            // Hex text by default. Only the string is stored here, and any colour parsing happens
            // wherever the value is used.
            RouteColourUnbuilt = config.Bind("Trade", "Overlay.ColourUnbuilt", "#E8C547",
                new ConfigDescription(
                    "The colour of a stretch that has been surveyed and not built. Any colour a browser would take: #RRGGBB, or a name.",
                    null, AdminOnly()));
            // Same storage as the unbuilt colour, default a green hex string.
            RouteColourBuilt = config.Bind("Trade", "Overlay.ColourBuilt", "#5FBF5A",
                new ConfigDescription(
                    "The colour of a stretch with a road along it.",
                    null, AdminOnly()));
            // Paved colour, stored as text like the other three.
            RouteColourPaved = config.Bind("Trade", "Overlay.ColourPaved", "#9FD8E8",
                new ConfigDescription(
                    "The colour of a stretch laid in stone. Its own colour rather than a shade of the built one because a stone road is worth more than a road: a caravan runs quicker over it, and the map should say which stretches earned that.",
                    null, AdminOnly()));
            // Strayed colour, the fourth of the overlay colour strings.
            RouteColourStrayed = config.Bind("Trade", "Overlay.ColourStrayed", "#D9443F",
                new ConfigDescription(
                    "The colour of a stretch that was paved well away from the line it was surveyed along - the road exists but the caravan still has to go round.",
                    null, AdminOnly()));
            // Metres either side, default 2.4, range 1–6, so the two side lanes sit at least 1 m
            // off the player.
            RoadCrewSideOffset = config.Bind("Trade", "RoadCrew.SideOffset", 2.4f,
                new ConfigDescription(
                    "How far to either side of the player the work party walks, in metres. A little wider than what a hoe lays, so three lanes come out as one road rather than three strips with grass between them.",
                    new AcceptableValueRange<float>(1f, 6f), AdminOnly()));
            // Boolean, on by default. The reach this clearing uses is the next entry.
            RoadCrewClearing = config.Bind("Trade", "RoadCrew.Clearing", true,
                new ConfigDescription(
                    "The work party fells the trees and breaks the stumps and boulders standing on the line, with whatever axe and pick they are carrying. A hoe cannot level ground a trunk is standing in - the terrain lifts around the roots and the lane goes up over it - so a road through woodland is mostly this. Only what stands on the road is touched, and a tree somebody has built on is left alone.",
                    null, AdminOnly()));
            // Default 14 m, range 4–40. It is independent of RoadCorridorHalfWidth, so nothing
            // here keeps the two in step.
            RoadCrewClearReach = config.Bind("Trade", "RoadCrew.ClearReach", 14f,
                new ConfigDescription(
                    "How far from you the work party will go to clear something, in metres. This is the stretch you are working, not the woods: raise it and they wander off the road to fell things you have not got to yet.",
                    new AcceptableValueRange<float>(4f, 40f), AdminOnly()));
            // Metres per second, default 2.2. The 0.5–2000 range is wide on purpose per its
            // description, and only the lower bound constrains ordinary play.
            CaravanBaseSpeed = config.Bind("Trade", "Caravan.Speed", 2.2f,
                new ConfigDescription(
                    "How fast a caravan travels on a made road, in metres a second. About a settler's walking pace, which is what it is meant to look like when you meet one on the way. The ceiling is absurd on purpose: a journey is a quarter of an hour at the honest pace, and anybody testing what happens at the far end needs it over in a second. The carters themselves never move faster than they can run, whatever is set here.",
                    new AcceptableValueRange<float>(0.5f, 2000f), AdminOnly()));
            // Default 40 per settler, range 5–500.
            CaravanCapacityPerSettler = config.Bind("Trade", "Caravan.CapacityPerSettler", 40f,
                new ConfigDescription(
                    "How much one settler carries. A caravan is two or three of them, and this is the only thing that limits a load.",
                    new AcceptableValueRange<float>(5f, 500f), AdminOnly()));
            // Range 1–6, so an unbuilt stretch can never be set below 1. PavedPace below sits in
            // 0.4–1, so the two ranges only meet at 1. At the defaults, 2.5 against 0.8 is a ratio
            // of about 3.1.
            CaravanUnbuiltPace = config.Bind("Trade", "Caravan.UnbuiltPace", 2.5f,
                new ConfigDescription(
                    "How much longer a stretch takes when it is only a surveyed line - no road laid on it at all. This is the whole reason to build a road, so it is meant to be felt.",
                    new AcceptableValueRange<float>(1f, 6f), AdminOnly()));
            // Default 0.8 within 0.4–1, the counterpart of UnbuiltPace.
            CaravanPavedPace = config.Bind("Trade", "Caravan.PavedPace", 0.8f,
                new ConfigDescription(
                    "How much longer a stretch takes when it is laid in stone. Under one, because a stone road is quicker than a made one and the map colours it separately for that reason.",
                    new AcceptableValueRange<float>(0.4f, 1f), AdminOnly()));
            // Seconds, default 120, range 0–1200, so anything from no stop at all up to twenty
            // minutes.
            CaravanLoadTime = config.Bind("Trade", "Caravan.LoadTime", 120f,
                new ConfigDescription(
                    "How long a caravan spends in the other village unloading and being paid, in seconds.",
                    new AcceptableValueRange<float>(0f, 1200f), AdminOnly()));

            // Trade-section display switch, on by default.
            RoadShowLineInWorld = config.Bind("Trade", "Road.ShowLineInWorld", true,
                new ConfigDescription(
                    "Draw a surveyed route on the ground near the player, coloured by what each stretch already is, with a stake at every stretch boundary - and say how far off the line you are standing when you are off it. The map cannot show this: a pixel of its overlay is twelve metres and the corridor that counts as road is two, so this is what a road is actually built along.",
                    null, AdminOnly()));
            // Fraction 0.1–1, default 0.8. A value of 1 would demand the whole corridor be paved.
            RoadBuiltThreshold = config.Bind("Trade", "Road.BuiltThreshold", 0.8f,
                new ConfigDescription(
                    "How much of a stretch has to be paved before it counts as road. Measured across a corridor along the surveyed line, so four fifths means the paving is continuous rather than a path with holes in it.",
                    new AcceptableValueRange<float>(0.1f, 1f), AdminOnly()));
            // Half-width, so the default 2 makes a corridor 4 m across. The range 1–8 allows 2 m
            // to 16 m in total.
            RoadCorridorHalfWidth = config.Bind("Trade", "Road.CorridorHalfWidth", 2f,
                new ConfigDescription(
                    "How far either side of the line counts as being on the road, in metres. About the width a hoe lays in one pass.",
                    new AcceptableValueRange<float>(1f, 8f), AdminOnly()));
            // Default 4, twice the default corridor half-width. Both ranges overlap, so nothing
            // here stops this being set below RoadCorridorHalfWidth (say 1 against 8).
            RoadDeviationThreshold = config.Bind("Trade", "Road.DeviationThreshold", 4f,
                new ConfigDescription(
                    "How far off the line paving has to be before the stretch is called strayed rather than unbuilt - a road that exists but that a caravan still has to leave the route to use.",
                    new AcceptableValueRange<float>(1f, 16f), AdminOnly()));

            // Bound with a bare string description, so it gets no range and no admin-only
            // attributes, unlike its Settlement neighbours.
            CraftFromSettlementChests = config.Bind("Settlement", "CraftFromSettlementChests", true,
                "Build and craft out of the settlement's chests as well as your own pack, while you are standing in the settlement. Every chest inside it counts - the same chests the Caretaker works out of - so a workbench in the middle of a village reaches all of them and there is no round of opening chests before a build. Only inside a settlement, only chests you are allowed to open, and never one somebody has open at the time. Turn this off if another mod already crafts from containers: two of them fetching for the same build is one fetch too many. Local to this client, and there is a switch for it on the panel's Settings screen.");

            // Settlement boolean, on by default, admin-tagged.
            RememberBadGround = config.Bind("Settlement", "RememberBadGround", true,
                new ConfigDescription(
                    "The settlement remembers ground a resident had to be rescued from - a bank, a bog, a ledge - and keeps its workers out of it. Turn this off if the circles are fencing off ground that is perfectly good: they are never forgotten on their own, and one bad spell of pathfinding can leave a settlement ringed by them.",
                    null, AdminOnly()));

            // Debug-section boolean, off by default, bound with the admin-only attributes like
            // most entries.
            ShowOverlay = config.Bind("Debug", "ShowOverlay", false,
                new ConfigDescription(
                    "Draw each nearby resident's role, activity, target and movement mode over its head. This is the fastest way to see why someone is standing still: the label turns amber when the path is blocked and red when it has a hostile target. Local to this client and never synchronised.",
                    null, AdminOnly()));

            // Defaults to B. Plain string description, so it carries no admin-only attributes.
            CaptureKey = config.Bind("Builder", "CaptureKey",
                new KeyboardShortcut(KeyCode.B),
                "With the Builder's Hammer in hand, look at a building and press this to write it down as a blueprint. Local to this client.");

            // Defaults to Left Shift. Whatever also accepts Run or Right Shift lives in the code
            // that reads this shortcut, not in the binding.
            InteractModifier = config.Bind("Controls", "InteractModifier",
                new KeyboardShortcut(KeyCode.LeftShift),
                "Hold this and press Use on a chest for its sorting window, on a field stake for its settings, or on a follower to say come or stay. Left Shift, the default, also accepts the Run button and Right Shift. Change it if another mod already uses Shift+Use. Local to this client.");
            // Plain-string boolean, off by default, with no admin tag.
            InteractModifierAlone = config.Bind("Controls", "InteractModifierAlone", false,
                "Press the menu key on its own, without Use, to open a chest's sorting window, a field stake's settings or to call a follower. Only for a key other than Shift: Shift on its own is Run. Local to this client.");
            // Plain-string boolean, on by default, with no admin tag.
            ChestSlotFrames = config.Bind("Controls", "ChestSlotFrames", true,
                "Frame each slot of an open settlement chest: green for what belongs there, red for what a resident will carry to another chest. Also switched from the button in the chest window. Local to this client.");
            // Defaults to Left Control, untagged like the other control settings.
            MarkModifier = config.Bind("Controls", "MarkModifier",
                new KeyboardShortcut(KeyCode.LeftControl),
                "Hold this and press Use to mark things for the settlement: on a resident and then a bed to give that resident the bed; on a tree to keep residents from felling it; on a workbench, fire, cooking station, smelter or kiln to keep the settlement off it. Press again to undo. Local to this client.");

            // Debug section, on by default, plain string description, so no admin tag.
            SceneRegistry = config.Bind("Debug", "SceneRegistry", true,
                "Keep a record of the chests, doors, trees and characters in the loaded world as they appear, instead of searching the whole scene for them every second. The search grew with every base loaded on a server and was one of the larger costs this mod had. Turn off only if residents stop seeing something that is plainly there - and say so, because that would be a bug. Local to this machine.");
            // Field DebugLog is stored under the key VerboseLog, off by default and untagged.
            DebugLog = config.Bind("Debug", "VerboseLog", false,
                "Log settler work decisions (tree search, chopping) to the BepInEx console. Local only.");
            // The Builder section's Enabled, separate from the Trade section's entry of the same
            // key.
            BuilderEnabled = config.Bind("Builder", "Enabled", true,
                new ConfigDescription(
                    "Offer the Builder trade and let blueprint sites be raised. With this off the trade is not listed and any ghost pieces already placed are left untouched.",
                    null, AdminOnly()));
            // Field BuilderIgnoreStation is stored under IgnoreStationRequirement, off by default.
            BuilderIgnoreStation = config.Bind("Builder", "IgnoreStationRequirement", false,
                new ConfigDescription(
                    "Let residents raise pieces that would normally need a workbench or forge in range. Off by default: the plan puts its own crafting stations up first, so a site that cannot be finished without one is telling you something true about the plan.",
                    null, AdminOnly()));
            // A health fraction, default 0.9, range 0.1–1.
            RepairBelowHealth = config.Bind("Builder", "RepairBelowHealth", 0.9f,
                new ConfigDescription(
                    "How worn a building has to be before the Builder mends it. This used to be a fixed number inside the Caretaker's code; keeping a roof up is the Builder's trade now, and how patient it is worth being is the settlement's business.",
                    new AcceptableValueRange<float>(0.1f, 1.0f), AdminOnly()));
            // Seconds per piece before skill, default 1.5, range 0.5–30.
            BuildSecondsPerPiece = config.Bind("Builder", "BuildSecondsPerPiece", 1.5f,
                new ConfigDescription(
                    "How long a resident spends raising one planned piece, before skill. Materials are left at the piece first, so an interrupted resident loses time but never a plank.",
                    new AcceptableValueRange<float>(0.5f, 30f), AdminOnly()));
            // Boolean, on by default. The folder it refers to is resolved elsewhere.
            ScanPlanBuildDir = config.Bind("Builder", "ScanPlanBuildDir", true,
                new ConfigDescription(
                    "Also read blueprints from PlanBuild's own folder. Read only - nothing is written there - so an existing library works without copying anything across.",
                    null, AdminOnly()));

            // Seeded from DefaultFrithstoneCost and read only through FrithstoneRequirements,
            // which falls back to that same constant when this text yields no usable pair.
            FrithstoneCost = config.Bind("Recruitment", "FrithstoneCost", DefaultFrithstoneCost,
                new ConfigDescription(
                    "What a Frithstone costs to raise, as item:amount pairs separated by commas or semicolons. Item names are prefab names, not the words shown in game. An entry that names nothing buildable is skipped - and says so in the log, so a mistyped name is not a quietly cheaper stone; an entry that parses to nothing at all falls back to the default, because a piece with no cost at all is a piece the hammer will not offer.",
                    null, AdminOnly()));
            // No range, so any integer can be saved. RecruitmentCost and RecruitmentLadder both
            // clamp a negative value to 0, which makes every recruit free. With 2 and the default
            // ladder the prices become 40, 40, 60, 100, 200, 400.
            RecruitCoins = config.Bind("Recruitment", "Coins", 1,
                new ConfigDescription(
                    "Base coin cost. Each step of Recruitment.CostMultipliers is multiplied by this, so leave it at 1 and write the prices you want into the ladder.",
                    null, AdminOnly()));
            // Defaults to DefaultRecruitLadder. A bare 1 saved here is also read as that ladder by
            // ParseRecruitMultipliers.
            RecruitCostMultipliers = config.Bind("Recruitment", "CostMultipliers", DefaultRecruitLadder,
                new ConfigDescription(
                    "What the first, second and later residents of a settlement cost, in coins, separated by commas. The last figure repeats for everyone after it: the default asks 20 for the first two, then 30, 50, 100, and 200 for each one after that. Existing worlds count the residents they already have, including unloaded and respawning ones. A single 1 here - the old default - is read as the ladder above; write 1, 1 for a flat price.",
                    null, AdminOnly()));
            // One long comma-separated default. Nothing in this class splits or checks it, and
            // uniqueness of generated names is up to the code that draws from it.
            SettlerNamePool = config.Bind("Recruitment", "NamePool",
                "Arne, Asgeir, Asmund, Bjorn, Bodvar, Brandr, Brynjar, Dag, Egil, Einar, Eirik, Erlend, Eskil, Eystein, Finn, Folke, Frode, Gard, Geir, Gisli, Grim, Gudmund, Gunnar, Gunnstein, Hakon, Halfdan, Hallstein, Hallvard, Harald, Havard, Hedin, Helge, Hjalmar, Hjalti, Holmgeir, Hroar, Ingvar, Ivar, Jarl, Ketil, Kjartan, Knut, Kolbein, Leif, Magnus, Njal, Odd, Olav, Onund, Orm, Ottar, Ozur, Ragnar, Rane, Rolf, Rune, Sigmund, Sigtrygg, Sigurd, Sigvald, Sindri, Sivert, Skarde, Snorri, Solmund, Steinar, Sten, Stig, Svein, Sverre, Thorald, Thorbjorn, Thorfinn, Thorgeir, Thorkel, Thorleif, Thorstein, Thrand, Torgny, Torsten, Trygve, Ulf, Ulfar, Vali, Vidar, Vigge, Yngvar, Birger, Gorm, Bergthor, Dagfinn, Alfarin, Ketilbjorn, Haldor, Hauk, Ingolf, Jokul, Kolgrim, Mord, Narfi, Refr, Sokkolf, Styrkar, Thorvald, Vermund, Asbjorn, Alfhild, Aslaug, Asta, Astrid, Aud, Bera, Bergljot, Borghild, Brynhild, Dagny, Eira, Estrid, Freydis, Frida, Gerd, Groa, Gudrid, Gudrun, Gunnhild, Gyda, Halla, Hallveig, Hedda, Helga, Herdis, Hilde, Hrefna, Idunn, Ingeborg, Ingrid, Jofrid, Jorunn, Kari, Katla, Kolfinna, Liv, Melkorka, Nanna, Oddny, Ragna, Ragnhild, Randi, Rannveig, Runa, Saga, Salka, Signy, Sigrid, Sigrun, Siv, Solveig, Sunniva, Svanhild, Thora, Thorbjorg, Thordis, Thorgerd, Thurid, Thyra, Tora, Torhild, Tove, Unn, Valdis, Vigdis, Ylva, Yrsa, Ase, Halldis, Steinunn",
                new ConfigDescription(
                    "Comma- or semicolon-separated names used for newly recruited settlers. Each Frithstone draws from the pool in its own order, so neighbouring settlements do not open with the same names. When the list is exhausted a numeric suffix keeps every generated name unique.",
                    null, AdminOnly()));
            // Default 0, range 0–200. Zero is a meaningful value for this entry rather than an off
            // switch.
            WorkAreaRadius = config.Bind("Work", "WorkAreaRadius", 0f,
                new ConfigDescription(
                    "The circle round the Frithstone every resident works in, unless circles drawn on the map say otherwise. 0 follows the game's own simulation distance: the settlement's own extent (WorkRadius), and beyond its edge as far out as residents are still simulated while you stand in the settlement, less a margin (30 + 80 = 110 m at the usual settings). A number fixes the radius instead.",
                    new AcceptableValueRange<float>(0f, 200f), AdminOnly()));
            // Metres around the Frithstone, default 30, range 8–120.
            WorkRadius = config.Bind("Work", "WorkRadius", 30.0f,
                new ConfigDescription(
                    "Work radius around the Frithstone itself.",
                    new AcceptableValueRange<float>(8f, 120f), AdminOnly()));
            // Default 200, range 20–400.
            AreaMaxRange = config.Bind("Work", "AreaMaxRange", 200.0f,
                new ConfigDescription(
                    "How far from the Frithstone a work area drawn on the map may sit. An area belongs to a settlement; this is what stops one being placed in the next biome.",
                    new AcceptableValueRange<float>(20f, 400f), AdminOnly()));
            // Work-section boolean, on by default.
            LumberjackReplant = config.Bind("Work", "LumberjackReplant", true,
                new ConfigDescription(
                    "A lumberjack puts a sapling of the same kind back where it felled a tree, once the stump and logs are cleared. No cultivator or other tool is needed; a seed of that kind is used if it carries one, and the sapling goes in regardless.",
                    null, AdminOnly()));
            // Metres, default 15, range 0–60. Zero sits inside the range and is the setting the
            // description gives for no exclusion.
            LumberjackFrithstoneClearance = config.Bind("Work", "LumberjackFrithstoneClearance", 15f,
                new ConfigDescription(
                    "Minimum horizontal distance from the Frithstone at which Lumberjacks may plant a tree. This keeps saplings out of the settlement's central house. Set to 0 to disable the exclusion.",
                    new AcceptableValueRange<float>(0f, 60f), AdminOnly()));
            // Integer 0–100, default 0.
            DepositThreshold = config.Bind("Work", "DepositThreshold", 0,
                new ConfigDescription(
                    "Haul the load to the chest early, once this many resources are carried. Zero, the default, means do not: a resident works until its pack is full, until the light goes, or until there is nothing left to work on. Twenty was the old default and it sent a lumberjack home after a couple of trees, which is walking rather than working.",
                    new AcceptableValueRange<int>(0, 100), AdminOnly()));
            // Settlement-section boolean, on by default. FootprintMargin below only matters while
            // this is on.
            FollowWalls = config.Bind("Settlement", "FollowWalls", true,
                new ConfigDescription(
                    "Work out what belongs to the settlement from what you actually built rather than from a circle around the Frithstone. A base that runs down a ridge or wraps a courtyard used to lose everything past the work radius - a chest at the far end of a walled compound was invisible even though it stood well inside the walls. This covers the ground your pieces sit on, a margin around them, and any ground your own walls enclose. It governs chests, item drawers and dropped goods; trees, ore and game still use the work radius and work banners, since those are meant to be worked outside the walls.",
                    null, AdminOnly()));
            // Metres, default 8, range 2–30, so some margin is always kept.
            FootprintMargin = config.Bind("Settlement", "FootprintMargin", 8.0f,
                new ConfigDescription(
                    "How far past a built piece the settlement still counts, when FollowWalls is on. Enough to take in the chest just outside the gate without swallowing the countryside.",
                    new AcceptableValueRange<float>(2f, 30f), AdminOnly()));
            // Metres, default 24, range 0–128. Zero is inside the range.
            RehomeRadius = config.Bind("Settlement", "RehomeRadius", 24.0f,
                new ConfigDescription(
                    "How far a rebuilt Frithstone may be from the old one and still adopt its residents. A settlement whose Frithstone is destroyed keeps its residents; they join the first Frithstone raised within this distance of where they used to live. 0 disables adoption, which restores the old behaviour where moving the Frithstone more than a few metres created a separate settlement.",
                    new AcceptableValueRange<float>(0f, 128f), AdminOnly()));
            // Defaults to OwnerOnly. With no range, any member name of the enum may be saved.
            SharedAccess = config.Bind("Settlement", "SharedAccess", SettlementAccessPolicy.OwnerOnly,
                new ConfigDescription(
                    "Who may manage a settlement besides the player who raised its Frithstone: open the Frithstone panel, change roles, hand out work, open a resident's inventory. OwnerOnly keeps a settlement private to its founder. WardPermitted shares it with everyone an active ward covering the Frithstone lists as permitted, which is how the rest of Valheim shares a base. Everyone shares it with any player who can walk up to the Frithstone. The founder always keeps access, and residents recruited at a shared Frithstone join that settlement rather than the recruiter's.",
                    null, AdminOnly()));
            // Horizontal reach in metres, default 3.2, range 2–6.
            StorageReach = config.Bind("Work", "StorageReach", 3.2f,
                new ConfigDescription(
                    "How far a settler can reach horizontally to use a chest. The player's own interaction range is 5.",
                    new AcceptableValueRange<float>(2f, 6f), AdminOnly()));
            // Vertical reach, default 3, range 1–6. It is bound separately from the horizontal
            // StorageReach, so the two can be tuned independently.
            StorageVerticalReach = config.Bind("Work", "StorageVerticalReach", 3.0f,
                new ConfigDescription(
                    "How far above or below its own eye level a settler can reach a chest. Chests stacked on top of each other need this to be at least the height of the stack.",
                    new AcceptableValueRange<float>(1f, 6f), AdminOnly()));
            // Settler-section boolean, off by default.
            ToolsAsWeapons = config.Bind("Settler", "ToolsAsWeapons", false,
                new ConfigDescription(
                    "Let residents draw a pickaxe in a fight. Valheim classes a pickaxe as a two-handed weapon, so residents used to swing one at attackers - and a pickaxe swing carries the damage type that chews through the settlement's own stone walls. Off by default. Axes are unaffected; they are real weapons.",
                    null, AdminOnly()));
            // Integer percent, default 30, range 0–90. The ceiling keeps a value of 100 from being
            // saved.
            RetreatHealthPercent = config.Bind("Settler", "RetreatHealthPercent", 30,
                new ConfigDescription(
                    "Health, as a percentage of the maximum, below which a resident breaks off a fight and falls back towards the Frithstone. It rejoins once it has healed to thirty points above this. Every vanilla flee behaviour is disabled on residents, so without this a guard fights to the death at one hit of health. 0 turns retreating off and restores that.",
                    new AcceptableValueRange<int>(0, 90), AdminOnly()));
            // Settler-section boolean, on by default.
            UseIntents = config.Bind("Settler", "UseIntents", true,
                new ConfigDescription(
                    "Decide what a resident is doing in one place instead of letting its job, its needs and its combat all write movement at once. Nothing arbitrated between them before, so during a fight a lumberjack would still be told to haul logs and would swing at a tree between blows, and the panel reported whichever of them wrote last. Turning this off restores the previous behaviour exactly, guards and all.",
                    null, AdminOnly()));
            // Damage ceiling, default 35, range 0–500.
            CivilianWeaponMaxDamage = config.Bind("Settler", "CivilianWeaponMaxDamage", 35f,
                new ConfigDescription(
                    "The strongest weapon a resident whose trade is not fighting will carry, by its damage against living things (a bronze sword is about 35, an iron one 55). Guards and followers take the best there is, hunters take what suits a bow; cooks, farmers, smiths and the rest keep something to defend themselves with and leave the good steel in the chest for the people whose job it is. Heavy armour, which slows its wearer, likewise goes only to guards and followers.",
                    new AcceptableValueRange<float>(0f, 500f), AdminOnly()));
            // Settler-section boolean, on by default.
            AutoEquipFromStorage = config.Bind("Settler", "AutoEquipFromStorage", true,
                new ConfigDescription(
                    "Residents fetch their own gear from settlement storage: the tool their role needs, a weapon if they have none, and any armour or shield that beats what they are wearing. Only arrows were ever restocked automatically, so every axe, pickaxe and breastplate had to be handed over by hand. One item at a time, and only when it is an actual upgrade.",
                    null, AdminOnly()));
            // Metres, default 45, range 10–150. It is read alongside RequireBed.
            BedSearchRadius = config.Bind("Settler", "BedSearchRadius", 45f,
                new ConfigDescription(
                    "How far from the Frithstone a resident will look for a free bed to claim. Raise this when the bunkhouse sits away from the Frithstone; beds beyond this distance are never claimed, and a resident without a bed neither works (when RequireBed is on) nor sleeps.",
                    new AcceptableValueRange<float>(10f, 150f), AdminOnly()));
            // Read directly by ResidentsPassThrough above, which treats an unbound entry as on.
            WalkThroughEachOther = config.Bind("Settler", "WalkThroughEachOther", true,
                new ConfigDescription(
                    "Residents walk through one another. Their bodies have not collided with each other for a long time - two capsules in a one-body doorway wedge, and physics holds them there - but they still planned their routes round any colleague standing still, bent their heading away from any within a pace and a half, and stepped aside when stuck if one was near. With the bodies passing through, all three only cost time: detours round somebody they could walk through, a resident nudged off its line into the doorframe, and a step aside that solved nothing because the colleague was never what was stopping it. On, they pass through each other and keep their lines. Players are still walked round and given way to either way. Off restores the old behaviour.",
                    null, AdminOnly()));
            // Metres between centres, default 1.5, range 0–4. Zero is inside the range.
            CrowdSpacing = config.Bind("Settler", "CrowdSpacing", 1.5f,
                new ConfigDescription(
                    "How much room a walking resident tries to leave around anyone else. Valheim has no avoidance between characters at all - the method that sounds like it does raycasts against walls and terrain and never looks at a character layer - so two residents heading for the same chest walked into each other and ground there, and a player standing in a doorway was simply shoved through. Residents now bend their heading away from whoever is close, and step to their own right when they meet nose to nose, which is why two of them pass instead of both giving way the same side. Measured between centres, so about a pace of air. 0 turns it off and restores the shoving.",
                    new AcceptableValueRange<float>(0f, 4f), AdminOnly()));
            // Multiplier, default 1, range 0.75–1.4. Against the 0.34 m the description cites,
            // that spans 0.255 m to 0.476 m.
            PathClearanceScale = config.Bind("Navigation", "PathClearanceScale", 1f,
                new ConfigDescription(
                    "How much room the route planner leaves around a resident, as a multiple of the width it has always used (0.34 m; a body is about 0.49 m). Raise it if residents brush walls and furniture on their way past; lower it if they will not go through gaps they plainly fit. Changes how every route is planned, so change it a little at a time.",
                    new AcceptableValueRange<float>(0.75f, 1.4f), AdminOnly()));
            // Navigation-section boolean, on by default.
            SpreadPathSearches = config.Bind("Navigation", "SpreadPathSearches", true,
                new ConfigDescription(
                    "Let a long route search run over several frames instead of all in one. A resident stuck behind a wall used to search for up to 30 ms in a single frame - two frames' worth at 60 fps - which is a visible hitch, and on a server with several residents stuck at once a steady stutter. On, each frame gives the search at most 4 ms and it carries on where it left off on the resident's next turn; the route takes a moment longer to start and the game does not stop for it. Off restores the old behaviour.",
                    null, AdminOnly()));
            // Same 0.75–1.4 range as PathClearanceScale. Against the 0.26 m the description cites,
            // it spans 0.195 m to 0.364 m.
            DoorwayClearanceScale = config.Bind("Navigation", "DoorwayClearanceScale", 1f,
                new ConfigDescription(
                    "The same for a doorway, which is narrower on purpose (0.26 m): Valheim's doorways only just fit a body, and planning them at full width shuts every one. Lower it if residents will not use a narrow door.",
                    new AcceptableValueRange<float>(0.75f, 1.4f), AdminOnly()));
            // Default 1.15, range 0.9–1.5. This is the only clearance scale allowed below 0.75's
            // neighbour 1.0 on one side and above 1.4 on the other.
            ShortcutClearanceScale = config.Bind("Navigation", "ShortcutClearanceScale", 1.15f,
                new ConfigDescription(
                    "How much room a straightened stretch of route must have, as a multiple of the planner's width. A planned route is a chain of steps, then straightened where a line is clear; at the planner's own width those lines cut wall corners closer than a body can, and residents scraped round them. 1.15 is close to the width Valheim's own pathfinder gives a body. 1.0 is the old behaviour.",
                    new AcceptableValueRange<float>(0.9f, 1.5f), AdminOnly()));
            // Settlement-section boolean, on by default.
            GatewayNavLinks = config.Bind("Settlement", "GatewayNavLinks", true,
                new ConfigDescription(
                    "Tell Valheim's own pathfinder about a door the moment it opens. The navmesh is rebuilt one tile at a time and no sooner than five seconds after something changes, while a resident holds a door open for less than one - so as far as the pathfinder was ever concerned every door in the world was shut. A resident would open a gate, walk through, and immediately be told there was no way to where it was standing, which is most of why they shuttled in and out. This bridges the doorway for as long as it is actually open, which is also true for anything else walking past it. Off restores the old behaviour.",
                    null, AdminOnly()));
            // Settler-section boolean, on by default. BedSearchRadius bounds where a bed can be
            // found.
            RequireBed = config.Bind("Settler", "RequireBed", true,
                new ConfigDescription(
                    "Settlers refuse to work until they claim a free, roofed bed near the Frithstone.",
                    null, AdminOnly()));
            // Settler-section boolean, on by default.
            NightRest = config.Bind("Settler", "NightRest", true,
                new ConfigDescription(
                    "Workers stop at night and rest at their bed until morning (guards keep watch).",
                    null, AdminOnly()));
            // Field ChopDamage is stored under LumberjackChopDamage. Default 20, range 1–200.
            ChopDamage = config.Bind("Work", "LumberjackChopDamage", 20f,
                new ConfigDescription(
                    "Fallback chop damage applied to a tree only when the real swing does not connect.",
                    new AcceptableValueRange<float>(1f, 200f), AdminOnly()));
            // Field PickDamage is stored under MinerPickDamage, with the same default and range as
            // the chop damage.
            PickDamage = config.Bind("Work", "MinerPickDamage", 20f,
                new ConfigDescription(
                    "Fallback pickaxe damage applied to a rock only when the real swing does not connect.",
                    new AcceptableValueRange<float>(1f, 200f), AdminOnly()));
            // Base max health, default 100, range 10–1000.
            SettlerHealth = config.Bind("Settler", "Health", 100f,
                new ConfigDescription("Base max health of a settler.", new AcceptableValueRange<float>(10f, 1000f), AdminOnly()));
            // Visual multiplier, default 1, range 0.75–1.3.
            VisualScale = config.Bind("Settler", "VisualScale", 1f,
                new ConfigDescription(
                    "Visual size of every resident. This scales the visible body and equipment only; collision, interaction reach, physics and pathfinding stay at their normal size. Innangard also removes vanilla enemy/world size multipliers from residents before applying this value.",
                    new AcceptableValueRange<float>(0.75f, 1.3f), AdminOnly()));
            // Integer minutes, default 5, range 1–120, so a respawn can never be set to zero
            // delay.
            RespawnMinutes = config.Bind("Settler", "RespawnMinutes", 5,
                new ConfigDescription("Minutes before a dead settler respawns at its Frithstone. Equipment is retained; gathered cargo remains in a tombstone.", new AcceptableValueRange<int>(1, 120), AdminOnly()));
            // Per minute, default 3, range 0–60. Applied steadily, the default would take about 33
            // minutes to restore 100 health.
            HealthRegen = config.Bind("Settler", "HealthRegen", 3.0f,
                new ConfigDescription(
                    "Health a resident recovers per minute while out of danger. It stops during an alert, while a resident has a hostile target and for a few seconds after any hit, so it never heals anyone mid-fight. Residents also wake at full health after a night's sleep, and Followers eat their own food when hurt; 0 disables passive regeneration and leaves those two as the only way to heal.",
                    new AcceptableValueRange<float>(0f, 60f), AdminOnly()));
            // Work-section boolean, on by default.
            UseLedger = config.Bind("Work", "UseLedger", true,
                new ConfigDescription(
                    "Keep the settlement's stock targets on the Frithstone instead of on individual residents. Crop targets used to be carried by each farmer separately, so two farmers in one settlement could disagree with each other, and no other trade could express a target at all. With this on, targets are set once for the whole settlement in the Frithstone panel. Turning it off returns to per-farmer targets; the old values are kept, not discarded.",
                    null, AdminOnly()));
            // Multiplier, default 2, range 1–5. The floor of 1 is the stock boat, so this can only
            // speed a boat up.
            HelmedShipBoost = config.Bind("Fisherman", "HelmedShipBoost", 2f,
                new ConfigDescription(
                    "How much brisker a boat is while a settler has the helm - paddle, sail and steering alike. A vanilla raft is built for a player who can watch it and correct it; a fisherman making the same passage over and over at that pace spends its whole day on the water and half of it turning. 1 is the stock boat. Only applies while a settler is steering: the moment it steps off, the boat is exactly what it was.",
                    new AcceptableValueRange<float>(1f, 5f), AdminOnly()));
            // By the description's rule of twice the head count plus CookingReserve, ten residents
            // at the default reserve mean 20 + 5 = 25 dishes.
            CookForPopulation = config.Bind("Work", "CookForPopulation", true,
                new ConfigDescription(
                    "The cook makes meals for the household rather than for the larder. A per-dish cap alone still meant every raw thing in the settlement got cooked - fifty of one dish, fifty of the next - so the fire never went out and the chests filled with food nobody would live long enough to eat. Residents eat twice a day, so the settlement needs twice its number in dishes each day; the cook works to that plus CookingReserve and then stops. Counted across every cooked dish together, not one at a time. Off restores MaxCookedStock as the only rule.",
                    null, AdminOnly()));
            // Integer 0–200, default 5. It only feeds the population rule above.
            CookingReserve = config.Bind("Work", "CookingReserve", 5,
                new ConfigDescription(
                    "Meals kept over and above what the settlement will eat in a day - the player's share, and the settlement's margin for a bad morning. Only used when CookForPopulation is on.",
                    new AcceptableValueRange<int>(0, 200), AdminOnly()));
            // Per-dish count, default 50, range 0–2000. Zero is inside the range and is the
            // no-limit value per the description.
            MaxCookedStock = config.Bind("Work", "MaxCookedStock", 50,
                new ConfigDescription(
                    "How many of each cooked dish the settlement keeps before the cook stops making more. Nothing used to stop it: while raw meat remained in a chest it cooked, burning fuel and filling chests with food nobody would ever eat. Counted per dish across every settlement chest and item drawer, so fifty means fifty of each, not fifty in total. 0 removes the limit and restores the old behaviour.",
                    new AcceptableValueRange<int>(0, 2000), AdminOnly()));
            // The only Needs-section entry. The number of days involved is the fixed DesertionDays
            // below, not a setting.
            EnableDesertion = config.Bind("Needs", "EnableDesertion", true,
                new ConfigDescription("Miserable settlers eventually leave and leave their inventory at the Frithstone.", null, AdminOnly()));
            // Metres, default 32, range 10–150. Taking the description's fractions, that is about
            // 16 m for self-engagement and about 43 m (32 × 4/3) for breaking off.
            DefenseRadius = config.Bind("Guards", "DefenseRadius", 32f,
                new ConfigDescription(
                    "How far from the Frithstone residents will go to meet an attacker once the settlement is alerted. They also engage anything that comes within roughly half this distance of themselves, and break off when it gets about a third further out than this. Residents defend the settlement, not the player: raise this if you want them to answer a fight further from home, or take a Follower along instead.",
                    new AcceptableValueRange<float>(10f, 150f), AdminOnly()));
            // Metres, default 60, range 10–150.
            PatrolPointRadius = config.Bind("Guards", "PatrolPointRadius", 60.0f,
                new ConfigDescription("Maximum distance between a Frithstone and one of its patrol points.", new AcceptableValueRange<float>(10f, 150f), AdminOnly()));
            // Integer 0–200, default 30.
            ArrowSupply = config.Bind("Guards", "ArrowSupply", 30,
                new ConfigDescription(
                    "Arrows an armed resident keeps with it. A settler holding a bow restocks from the settlement intake storage up to this amount; 0 disables the restock and bows are then only used when the player hands the arrows over personally.",
                    new AcceptableValueRange<int>(0, 200), AdminOnly()));
            // Free text, default ArrowFlint. Nothing here checks it against the listed prefab
            // names.
            SmithArrow = config.Bind("Work", "SmithArrow", "ArrowFlint",
                new ConfigDescription(
                    "Which arrows the Smith makes for the archers, as the arrow's prefab name: ArrowWood, ArrowFlint, ArrowBronze, ArrowIron, ArrowObsidian, ArrowFire, ArrowPoison, ArrowSilver, ArrowFrost, ArrowNeedle, ArrowCarapace. Flint by default, which is cheap to make. If the Smith cannot make the one named - not learned yet, nothing to make it from, no workbench good enough - it makes the cheapest arrow it can instead. Best makes the strongest arrow it can, which spends rare materials on every arrow a hunter fires at a deer.",
                    null, AdminOnly()));
            // Integer 0–500, default 60. Four archers at the default would mean 240 arrows kept in
            // the chests.
            ArrowsPerArcher = config.Bind("Work", "ArrowsPerArcher", 60,
                new ConfigDescription(
                    "Arrows the Smith keeps in the settlement's chests for every resident carrying a bow, on top of what each archer carries. When the chests hold fewer, the Smith makes the best arrow it can - a recipe the founder knows, a station that can make it and the materials in the chests - without a target on the Stock tab. 0 leaves arrows to the Stock tab alone.",
                    new AcceptableValueRange<int>(0, 500), AdminOnly()));
            // Metres, default 4, range 0–8. The upper bound equals the eight metres the
            // description gives for ordinary journeys.
            SurviveHostileGate = config.Bind("Guards", "SurviveHostileGate", 4f,
                new ConfigDescription(
                    "How close a pursuer may be before a fleeing resident gives up on a gate. Ordinary journeys refuse any gate with something hostile within eight metres, but a resident running for its life usually has its pursuer well inside that, and refusing outright leaves it stranded outside. Nearer than this and the gate cannot be opened and shut fast enough to be worth it - it would only let the pursuer in - so the resident keeps running instead.",
                    new AcceptableValueRange<float>(0f, 8f), AdminOnly()));
            // Guards-section boolean, on by default.
            AllowSortie = config.Bind("Guards", "AllowSortie", true,
                new ConfigDescription(
                    "Let armed residents go out through a gate to meet attackers while the settlement is alerted, and shut it behind them. A gate with something hostile already standing at it is never opened - that is handing the wall over rather than defending it - so they will use another way round if there is one. Turn this off for a settlement that stays shut and fights whatever breaks in; residents then hold inside while the caretaker repairs the gate.",
                    null, AdminOnly()));
            // Empty by default. It is comma-separated text that nothing in this class splits.
            IgnoredCreatures = config.Bind("Guards", "IgnoredCreatures", "",
                new ConfigDescription(
                    "Comma-separated creature names residents will never pick a fight with. Other mods add ambient wildlife - butterflies, birds, beetles - and are free to give them whatever faction they like, which can read as hostile here. Turn the overlay on, look at the resident that is chasing something, and copy the name it shows after the exclamation mark: it is already the exact string to paste in, for example $enemy_beetle3. A creature that actually attacks someone is still defended against whatever this says.",
                    null, AdminOnly()));
            // Guards-section boolean, off by default.
            PreferRangedWeapons = config.Bind("Guards", "PreferRangedWeapons", false,
                new ConfigDescription(
                    "What a resident reaches for when it has never been given a weapon mode of its own: off, the nearest blade; on, the bow. Each resident can be set individually on its card in the settlement panel, and that choice always wins over this one. The mode worth knowing about is 'bow, then blade', which opens at range and switches once something has closed — an archer that holds its ground ends up loosing arrows at a metre, where they hit nothing at all.",
                    null, AdminOnly()));
            // Hours, default 5, range 0–12.
            RestHoursAfterShift = config.Bind("Guards", "RestHoursAfterShift", 5f,
                new ConfigDescription(
                    "How long a guard sleeps once its watch ends. A night watch that never sleeps is not a shift, it is a curse: with this, whoever stands the dark hours goes to bed at dawn instead and the day guards take over.",
                    new AcceptableValueRange<float>(0f, 12f), AdminOnly()));
            // Metres, default 60, range 20–200. It sits in the Work section despite being about
            // hunting.
            MaxEngageDistance = config.Bind("Work", "MaxEngageDistance", 60f,
                new ConfigDescription(
                    "How far off a hunter will commit to an animal. Game further out than this is left alone until the hunter has walked its hunting ground closer to it - a beast at the edge of the loaded world winks in and out of existence, and a hunter that keeps taking one as its quarry spends the day losing it.",
                    new AcceptableValueRange<float>(20f, 200f), AdminOnly()));
            // Seconds, default 60, range 0–600. Zero is inside the range.
            StuckRescueSeconds = config.Bind("Work", "StuckRescueSeconds", 60f,
                new ConfigDescription(
                    "How long a resident may be unable to get anywhere before it is carried home. Falling into a river or a hole with no way out is not something a resident can solve, and one left there is lost for good. Zero turns the rescue off and leaves them where they fall.",
                    new AcceptableValueRange<float>(0f, 600f), AdminOnly()));
            // Testing section, plain string description, so it carries no admin tag.
            SkipStartupIntro = config.Bind("Testing", "SkipStartupIntro", true,
                "Skip Valheim's startup cinematic so test launches reach the main menu promptly.");
            // Empty by default. Clearing it after a load attempt is done by whatever reads it, not
            // here.
            AutoLoadTestWorldOnce = config.Bind("Testing", "AutoLoadTestWorldOnce", "",
                "One-shot world name for local navigation testing; cleared after attempting to load.");
            // Empty by default, plain string description.
            AutoLoadTestCharacter = config.Bind("Testing", "AutoLoadTestCharacter", "",
                "Character (profile file name without .fch) the one-shot auto-load plays as. Empty keeps whichever character the game last used - which, after a character fails to load once, is the next one in the list, spawning at the world's start stones instead of in the village.");
            // Integer 0–20, default 5, in its own Safety section.
            WorldBackups = config.Bind("Safety", "WorldBackups", 5,
                new ConfigDescription(
                    "How many copies of the world to keep. One is taken as a session begins and another as it ends, so this is roughly half the number of files. Valheim deletes anything it does not recognise, so one launch without mods erases every Frithstone and every resident - and no mod can defend against that from inside, because it is not running. This is the defence laid in advance. Zero turns it off.",
                    new AcceptableValueRange<int>(0, 20), AdminOnly()));


            // Work-section boolean, off by default.
            OfferUnfinishedCrafts = config.Bind(
                "Work", "OfferUnfinishedCrafts", false,
                new ConfigDescription(
                    "Hand out the Miner, which is otherwise greyed out. It is held back because it has never been watched working through a full session - not because it is known to be broken - so this is for anybody willing to watch it and say what happened. Expect rough edges and keep the debug log on.",
                    null, AdminOnly()));

            // Metres, default 8, range 3–20.
            FarmRadius = config.Bind("Farming", "FarmRadius", 8.0f,
                new ConfigDescription(
                    "Planting and harvesting radius around each Farm Marker.",
                    new AcceptableValueRange<float>(3f, 20f), AdminOnly()));
            // Metres, default 120, range 20–300.
            FarmMarkerMaxRange = config.Bind("Farming", "FarmMarkerMaxRange", 120f,
                new ConfigDescription(
                    "Maximum distance between a Farm Marker and its Frithstone.",
                    new AcceptableValueRange<float>(20f, 300f), AdminOnly()));
            // Field FarmSeedReserve is stored under the key SeedReserve. Integer 0–50, default 3.
            FarmSeedReserve = config.Bind("Farming", "SeedReserve", 3,
                new ConfigDescription(
                    "Planting resources kept in storage during normal planting. A farmer may consume one harvested product when needed to restart reciprocal seed production.",
                    new AcceptableValueRange<int>(0, 50), AdminOnly()));
            // Has a 0.75–2.5 range but, unlike its neighbours, no AdminOnly() attributes.
            UiScale = config.Bind("Interface", "UiScale", 1.0f,
                new ConfigDescription(
                    "Size of the Innangard panels and of their text. Raise it on a high resolution screen, where Valheim's own UI scale cannot help because these panels are not part of the game's UI. Local to this client and never synchronised.",
                    new AcceptableValueRange<float>(0.75f, 2.5f)));
            // Neither range nor attributes, only the description text. Defaults to Auto.
            Language = config.Bind("Interface", "Language", InnangardLanguage.Auto,
                new ConfigDescription(
                    "Language of the Innangard texts: panels, statuses, pieces and messages. Auto follows the language selected in Valheim. This setting affects Innangard alone, never the rest of the game, and is local to this client."));
        }

        /// <summary>
        /// The last parsed ladder. It starts as a single 1 and is only replaced by
        /// ParseRecruitMultipliers, which never returns an empty array, so index Length - 1 is
        /// always valid.
        /// </summary>
        private static int[] _parsedRecruitMultipliers = new[] { 1 };
        /// <summary>
        /// Splits a cost string into entries. A space is not a separator here, so text with spaces
        /// stays inside one entry and is only trimmed later.
        /// </summary>
        private static readonly char[] EntrySeparators = { ',', ';', '\r', '\n' };
        /// <summary>
        /// Only the first ':' or '=' in an entry divides name from amount, so Amber:3 and Amber=3
        /// read the same.
        /// </summary>
        private static readonly char[] NameValueSeparators = { ':', '=' };
        /// <summary>
        /// Ladder figures may be split by commas, semicolons or any whitespace, so "20 20 30" and
        /// "20;20;30" parse alike.
        /// </summary>
        private static readonly char[] NumberSeparators = { ',', ';', ' ', '\t', '\r', '\n' };
        /// <summary>
        /// Ladder length cap. Figures after the 64th usable one are dropped.
        /// </summary>
        private const int MostMultipliers = 64;

        /// <summary>
        /// Serves both as the bound default and as the substitute for a bare "1". It parses to 20,
        /// 20, 30, 50, 100, 200.
        /// </summary>
        internal const string DefaultRecruitLadder = "20, 20, 30, 50, 100, 200";

        /// <summary>
        /// These Fixed values are read through .Value like a config entry but are set here at type
        /// initialisation. Changing one means editing this line, not a file.
        /// </summary>
        internal static readonly Fixed<int> MealMinutes = new Fixed<int>(2);
        internal static readonly Fixed<int> DesertionDays = new Fixed<int>(3);

        /// <summary>
        /// Same Fixed pattern for the social-rest settings. None of these four is bound, so none
        /// appears in the config file.
        /// </summary>
        internal static readonly Fixed<bool> EnableSocialRest = new Fixed<bool>(true);
        internal static readonly Fixed<int> SocialChancePercent = new Fixed<int>(65);
        internal static readonly Fixed<int> SocialDurationSeconds = new Fixed<int>(90);
        internal static readonly Fixed<int> SocialHappinessBonus = new Fixed<int>(4);

        /// <summary>A constant deliberately left out of the configuration file.</summary>
        internal sealed class Fixed<T>
        {
            /// <summary>
            /// Get-only and assigned once in the constructor, so no caller can change it at
            /// runtime, unlike a ConfigEntry's Value.
            /// </summary>
            internal T Value { get; }

            /// <summary>
            /// Stores whatever it is given. A reference-type T is held as the same object, not
            /// copied.
            /// </summary>
            internal Fixed(T value) { Value = value; }
        }

        /// <summary>
        /// Builds the price list shown to players. It calls RecruitmentCost(0) only for its side
        /// effect of refreshing the cached array from the current setting, and discards the price
        /// it returns. With Coins at 1 and the default ladder it returns "20, 20, 30, 50, 100,
        /// 200", and with Coins at 3 "60, 60, 90, 150, 300, 600". The repeating last figure is
        /// listed once.
        /// </summary>
        internal static string RecruitmentLadder()
        {
            // The price of each step of the ladder; the last figure repeats for everyone after it.
            RecruitmentCost(0);
            // A negative coin base counts as 0, turning every figure into 0. An unbound entry uses
            // a base of 1 here.
            int coins = System.Math.Max(0, RecruitCoins != null ? RecruitCoins.Value : 1);
            var prices = new System.Collections.Generic.List<string>();
            foreach (int multiplier in _parsedRecruitMultipliers)
            {
                // Multiplied in long and printed in full, so the text is not capped at
                // int.MaxValue the way RecruitmentCost's result is.
                prices.Add(((long)coins * multiplier).ToString());
            }
            return string.Join(", ", prices);
        }

        /// <summary>
        /// Returns the coin price for the next recruit, given how many residents the settlement
        /// already has. It picks the ladder step at that count, or the last step once the count
        /// runs past the ladder, and multiplies it by the coin base. With the default ladder and
        /// Coins 1, counts 0 and 1 cost 20, count 3 costs 50, and any count from 5 upward costs
        /// 200.
        /// </summary>
        internal static int RecruitmentCost(int existingResidents)
        {
            // Read the ladder from configuration on every recruitment so an administrator can tune it on a
            // running server. A negative count is clamped.
            string raw = RecruitCostMultipliers != null ? RecruitCostMultipliers.Value : "1";
            // Ordinal comparison against the last string seen. Any textual change, even "20,20"
            // becoming "20, 20", triggers a re-parse, while an unchanged string skips it. Before
            // Bind, raw is "1", which the parser turns into the default ladder.
            if (!string.Equals(raw, _cachedRecruitMultipliers, System.StringComparison.Ordinal))
            {
                _cachedRecruitMultipliers = raw;
                _parsedRecruitMultipliers = ParseRecruitMultipliers(raw);
            }
            // Clamps the count into the array. For a count of -3 the step is 0, and for 7 against
            // a six-step ladder the step is min(7, 5) = 5.
            int threshold = System.Math.Max(0, System.Math.Min(existingResidents, _parsedRecruitMultipliers.Length - 1));
            // A negative coin base becomes 0. An unbound entry uses 10 here, so before Bind a
            // first recruit would cost 10 × 20 = 200.
            long cost = (long)System.Math.Max(0, RecruitCoins != null ? RecruitCoins.Value : 10) * _parsedRecruitMultipliers[threshold];
            // The long product is capped at int.MaxValue. Coins of 1,000,000 times a step of 5000
            // gives 5,000,000,000, which is returned as 2,147,483,647.
            return cost >= int.MaxValue ? int.MaxValue : (int)cost;
        }

        // Parsed only when the setting changes rather than on every check.
        private static string _cachedRecruitMultipliers;

        /// <summary>
        /// Parses the configured cost afresh on every call and returns item-and-amount pairs in the
        /// order written. When nothing usable comes out it returns the parsed default, four pairs:
        /// Coins 40, SurtlingCore 1, Amber 3, FineWood 5.
        /// </summary>
        internal static List<KeyValuePair<string, int>> FrithstoneRequirements()
        {
            // An unbound entry passes null, which ParseCost treats as empty, so the default is
            // used.
            var parsed = ParseCost(FrithstoneCost != null ? FrithstoneCost.Value : null);
            // Only an entirely empty result falls back. "Wood:x, Stone:4" keeps just Stone:4 and
            // does not pull in the default, while "Coins:0" yields nothing and does.
            return parsed.Count > 0 ? parsed : ParseCost(DefaultFrithstoneCost);
        }

        /// <summary>
        /// Turns "name:amount" text into pairs, keeping the order written and keeping duplicates:
        /// "Wood:5, Wood:3" yields two Wood pairs. Prefab names are not checked against the game
        /// here.
        /// </summary>
        private static List<KeyValuePair<string, int>> ParseCost(string raw)
        {
            var costs = new List<KeyValuePair<string, int>>();
            // Null becomes empty, and RemoveEmptyEntries drops the blanks from doubled separators
            // or trailing commas, so "Amber:3,,;" is one entry.
            foreach (string entry in (raw ?? string.Empty).Split(EntrySeparators, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // The limit of 2 keeps anything after the first separator together: "Amber:3:x"
                // splits into "Amber" and "3:x".
                string[] parts = entry.Split(NameValueSeparators, 2);
                // An entry with no ':' or '=', such as "Coins 40", has one part and is skipped.
                if (parts.Length != 2)
                {
                    continue;
                }
                string prefab = parts[0].Trim();
                // The amount must be a whole number above zero. "3.5", "0" and "-2" are all
                // skipped, as is an entry whose name trims to nothing.
                if (prefab.Length > 0 && int.TryParse(parts[1].Trim(), out int amount) && amount > 0)
                {
                    costs.Add(new KeyValuePair<string, int>(prefab, amount));
                }
            }
            return costs;
        }

        /// <summary>
        /// Turns ladder text into at most 64 non-negative integers and never returns an empty
        /// array. A zero is accepted and makes that step free.
        /// </summary>
        private static int[] ParseRecruitMultipliers(string raw)
        {
            if (string.Equals((raw ?? string.Empty).Trim(), "1", System.StringComparison.Ordinal))
            {
                // The pre-ladder default, which priced everyone the same. A value a player has actually
                // written is still read exactly, so this only catches the config that was never changed.
                raw = DefaultRecruitLadder;
            }
            var values = new List<int>();
            // Null becomes empty. RemoveEmptyEntries lets "20,,30" or "20 , 30" yield just two
            // figures.
            foreach (string part in (raw ?? string.Empty).Split(NumberSeparators, System.StringSplitOptions.RemoveEmptyEntries))
            {
                // Text that is not an integer and negative figures are skipped one by one: "20, x,
                // -5, 30" gives 20 and 30. A trimmed "01" is not the special "1", so it parses to
                // a single 1 and a flat price.
                if (int.TryParse(part, out int value) && value >= 0)
                {
                    values.Add(value);
                    // Stops reading at 64 kept figures, so an overlong ladder is cut rather than
                    // rejected.
                    if (values.Count >= MostMultipliers)
                    {
                        break;
                    }
                }
            }
            // Nothing usable, say "abc", gives a single 1, which makes every recruit cost exactly
            // the coin base.
            return values.Count == 0 ? new[] { 1 } : values.ToArray();
        }

        /// <summary>
        /// Builds the attributes object attached to most entries. Each call creates a new one, so
        /// no two entries share an instance.
        /// </summary>
        private static ConfigurationManagerAttributes AdminOnly()
        {
            // Only IsAdminOnly is set, and every other attribute keeps its default.
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }
    }
}
