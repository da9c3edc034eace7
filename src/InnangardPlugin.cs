/*
 * The plugin's entry point: Awake binds configuration, starts localization, registers prefabs and
 * panel tabs, adds the scene components, applies the Harmony patches and registers the console
 * commands. Update then drives every subsystem's per-frame work, passing each tick to TickGuard
 * under a label. Screen-only ticks are skipped when Headless.NoScreen is set, and trade ticks run
 * only while TradeFeature.Enabled is true. The language check is throttled to once every two
 * seconds. OnDestroy clears cached navigation and scan state, then removes the patches made under
 * the plugin's own Harmony id.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Innangard.Blueprints;
using Innangard.Merchant;
using Innangard.Trade;
using Innangard.UI;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Jotunn rejects peers that lack the mod or whose version differs even in the patch number, so
    /// this version string, the one in the load message in Awake and the clients' copies must all
    /// agree.
    /// </summary>
    [BepInPlugin("com.talritor.innangard", "Innangard", "0.6.1")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal sealed class InnangardPlugin : BaseUnityPlugin
    {
        internal static InnangardPlugin Instance { get; private set; }
        private Harmony _harmony;
        /// <summary>
        /// Starts at zero, so the first Update always runs a language check. After that, a check at
        /// Time.time 10.3 sets the next one to 12.3.
        /// </summary>
        private float _nextLanguageCheck;
        private const float LanguageCheckInterval = 2f;

        /// <summary>
        /// Every console command of the mod; Awake registers each with Jotunn.
        /// </summary>
        internal static readonly List<ConsoleCommand> Commands = new List<ConsoleCommand>
        {
            new BlueprintDumpCommand(),
            new BlueprintPlaceCommand(),
            new BlueprintCleanupCommand(),
            new BlueprintMeasureCommand(),
            new BlueprintCaptureCommand(),
            new BlueprintDeleteCommand(),
            new BlueprintMendCommand(),
            new FollowerRecallCommand(),
            new FrithstoneAdoptCommand(),
            new ClanRecoverCommand(),
            new ClanPvpCommand(),
            new FootprintCommand(),
            new ChestCensusCommand(),
            new NetworkDiagnosticsCommand(),
            new SelfTestCommand(),
            new CaretakerTestCommand(),
            new ReachCommand(),
            new DebugCommand(),
            new NavigationTestCommand(),
            new SeaTradeTestCommand(),
            new GroundCommand(),
            new OverlayCommand(),
            new WorldBackupCommand(),
            new CloudRestoreCommand(),
            new PerfCommand(),
        };

        private void Awake()
        {
            Instance = this;
            // Must come before localization: Register reads InnConfig.Language to find a forced
            // language and subscribes to its SettingChanged. If Language were still null, Hook
            // would skip that subscription, and later config changes would not switch the texts
            // until the game's own language event fired.
            InnConfig.Bind(Config);
            // Discovers the lang files, loads the English base layer, picks the active language
            // and hooks change events; it runs once here.
            InnangardLocalization.Register();

            PrefabRegistry.Register();

            PanelTabs.Register();

            gameObject.AddComponent<MapPins>();
            // The overlays skip the GUI layout pass.
            gameObject.AddComponent<SettlerOverlay>().useGUILayout = false;
            gameObject.AddComponent<Trade.RouteWorldMarkers>().useGUILayout = false;
            gameObject.AddComponent<FootprintWorldLines>();
            gameObject.AddComponent<SettlementAreaMapEditor>();
            gameObject.AddComponent<Trade.RouteVias>();
            gameObject.AddComponent<PerfMonitor>();
            SettlementAreaMap.Hook();
            Blueprints.PlanPieceDB.Hook();

            // Same identifier as the plugin GUID. UnpatchAll with this id in OnDestroy removes only the
            // patches made under it.
            _harmony = new Harmony("com.talritor.innangard");
            // PatchAll applies every Harmony patch class in this assembly under the id above.
            _harmony.PatchAll();
            foreach (var command in Commands)
            {
                CommandManager.Instance.AddConsoleCommand(command);
            }
            JotunnShims.Apply(_harmony);

            Jotunn.Logger.LogInfo("Innangard 0.6.1 loaded. Raise the Frithstone to found a settlement.");
            NavigationDiagnostics.Start();
        }

        private void Update()
        {
            TickGuard.Unmeasured("clan.serversettings", () => ClanNetwork.TickServerSettings());
            TickGuard.Unmeasured("clan.notices", () => ClanNetwork.TickRelationshipNotices());
            TickGuard.Run("plugin.zdoscan", () => ZdoScan.Pump());
            // Polling is needed besides the change events: EnsureCurrent also rewrites the texts
            // when the game's dictionary has lost the marker or the probe value, and no event
            // reports that.
            if (Time.time >= _nextLanguageCheck)
            {
                _nextLanguageCheck = Time.time + LanguageCheckInterval;
                TickGuard.Unmeasured("language", () => InnangardLocalization.EnsureCurrent());
            }

            // Map and input ticks run only when there is a screen to draw on or read input from.
            if (!Headless.NoScreen)
            {
                TickGuard.Run("plugin.areamap", () => SettlementAreaMap.Tick());
            }
            TickGuard.Run("plugin.gateways", () => GatewayLinks.Tick());
            TickGuard.Run("plugin.navmesh", () => SettlerNavMesh.Tick());
            TickGuard.Run("plugin.shiphelm", () => ShipHelm.Tick());
            TickGuard.Run("plugin.boats", () => SettlementBoats.Tick());
            TickGuard.Run("plugin.crowd", () => CrowdCollision.Tick());
            TickGuard.Run("plugin.hammer", () => HammerCapture.Tick());
            TickGuard.Run("plugin.rebuild", () => RebuildLost.Tick());
            TickGuard.Run("plugin.foreignplans", () => ForeignPlans.Tick());
            TickGuard.Run("plugin.scenecache", () => SceneObjectCache.Tick());
            TickGuard.Run("plugin.stationclaim", () => StationClaim.Tick());
            TickGuard.Run("plugin.lostfollowers", () => DormantSettlerRegistry.FetchLostFollowers(Player.m_localPlayer));
            if (!Headless.NoScreen)
            {
                TickGuard.Run("plugin.input", () => InnInput.Tick());

                TickGuard.Run("plugin.tradewayout", () => TradeTab.TickWayOut());
            }

            // Naming has its own flag, so settlement names keep updating even while the rest of
            // trade is switched off.
            if (TradeFeature.Naming)
            {
                TickGuard.Run("plugin.naming", () => SettlementName.Tick());
            }

            if (TradeFeature.Enabled)
            {
                TickGuard.Run("plugin.traderoute", () => TradeRoute.Tick());
                TickGuard.Run("plugin.roadprogress", () => RoadProgress.Tick());
                TickGuard.Run("plugin.caravan", () => Caravan.Tick());
                TickGuard.Run("plugin.packanimals", () => PackAnimals.Tick());
                TickGuard.Run("plugin.caravanruns", () => CaravanRuns.Tick());
                TickGuard.Run("plugin.utangard", () => Utangard.TickExpeditions());
                TickGuard.Run("plugin.outpostship", () => OutpostShip.Tick());
                TickGuard.Run("plugin.searoute", () => SeaRoute.Tick());
                TickGuard.Run("plugin.voyage", () => SeaVoyage.Tick());
                TickGuard.Run("plugin.shipment", () => Shipment.Tick());
                TickGuard.Run("plugin.supply", () => SupplyOrders.Tick());
                TickGuard.Run("plugin.netbalance", () => NetBalance.Tick());
                TickGuard.Run("plugin.awaytown", () => AwayTown.Tick());
                TickGuard.Run("plugin.deals", () => Deals.Tick());
                // Even with trade enabled, the route map overlay is skipped without a screen.
                if (!Headless.NoScreen)
                {
                    TickGuard.Run("plugin.routeoverlay", () => RouteMapOverlay.Tick());
                }
            }

            TickGuard.Run("plugin.merchant", () => MerchantVisit.Tick());

            // The navigation, planner and summary ticks run every frame regardless of the trade
            // and screen flags.
            TickGuard.Run("plugin.navsurvey", () => NavigationSurvey.TickOnce());
            TickGuard.Run("plugin.planner.tick", () => CivilPathPlanner.Tick());
            TickGuard.Unmeasured("planner.summary", () => CivilPathPlanner.TickSummary());
            TickGuard.Run("plugin.navdiag", () => NavigationDiagnostics.Tick());
            TickGuard.Unmeasured("zdoscan.summary", () => ZdoScan.TickSummary());
            TickGuard.Unmeasured("supply.summary", () => SettlementSupply.TickSummary());
        }

        /// <summary>
        /// Clears the gateway, navmesh and scan state first; removing the patches comes last.
        /// </summary>
        private void OnDestroy()
        {
            GatewayLinks.Clear();
            SettlerNavMesh.Clear();
            ZdoScan.Forget();
            _harmony?.UnpatchAll(_harmony.Id);
        }
    }
}
