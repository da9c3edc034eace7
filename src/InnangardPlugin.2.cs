/*
 * Boots the mod as a BepInEx plugin and drives it each frame. Awake binds the configuration first,
 * then sets up localization, prefabs, panel tabs, per-scene components, Harmony patches, console
 * commands and Jotunn shims. Update ticks the subsystems in a fixed order, wraps most of them in
 * Perf.Measure labels, and skips screen-only work when Headless.NoScreen is set. It also re-checks
 * the language on a timer. OnDestroy clears gateway links, makes ZdoScan forget its state and
 * removes this plugin's Harmony patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;

namespace Innangard
{
    [BepInPlugin("com.talritor.innangard", "Innangard", "0.4.2")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    internal sealed class InnangardPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Seconds between language checks. Changes to the config setting and the game's language
        /// already call Invalidate, so this polling covers what remains, such as the marker entry
        /// going missing from the game's string table.
        /// </summary>
        private const float LanguageCheckInterval = 2f;
        private Harmony _harmony;
        /// <summary>
        /// This starts at zero, so the first Update runs a check at once. A check at Time.time 5.3
        /// schedules the next one for 7.3.
        /// </summary>
        private float _nextLanguageCheck;

        internal static InnangardPlugin Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            InnConfig.Bind(Config);
            // Bind must come first. The localization hook subscribes to
            // InnConfig.Language.SettingChanged only if that entry exists, and it hooks only once,
            // so binding later would leave the player's language setting unobserved.
            InnangardLocalization.Register();
            PrefabRegistry.Register();
            UI.PanelTabs.Register();
            gameObject.AddComponent<MapPins>();
            // Turning off useGUILayout makes Unity skip the layout event for these components'
            // OnGUI calls.
            gameObject.AddComponent<SettlerOverlay>().useGUILayout = false;
            gameObject.AddComponent<Trade.RouteWorldMarkers>().useGUILayout = false;
            gameObject.AddComponent<FootprintWorldLines>();
            gameObject.AddComponent<SettlementAreaMapEditor>();
            gameObject.AddComponent<PerfMonitor>();
            SettlementAreaMap.Hook();
            Blueprints.PlanPieceDB.Hook();
            _harmony = new Harmony("com.talritor.innangard");
            // PatchAll applies the Harmony-annotated classes in this assembly under the plugin's
            // id. UnpatchSelf in OnDestroy uses the same instance to remove them.
            _harmony.PatchAll();
            // Commands is a static field initialised before Awake reads it, and each command
            // object in it is added to Jotunn's console here.
            foreach (ConsoleCommand c in Commands)
                CommandManager.Instance.AddConsoleCommand(c);
            JotunnShims.Apply(_harmony);
            Jotunn.Logger.LogInfo("Innangard 0.4.2 loaded. Raise the Frithstone to found a settlement.");
            NavigationDiagnostics.Start();
        }

        /// <summary>Console commands. Diagnostics, plus rescue tools (recall, adopt).</summary>
        internal static readonly List<ConsoleCommand> Commands = new List<ConsoleCommand>
        {
            new Blueprints.BlueprintDumpCommand(),
            new Blueprints.BlueprintPlaceCommand(),
            new Blueprints.BlueprintCleanupCommand(),
            new Blueprints.BlueprintMeasureCommand(),
            new Blueprints.BlueprintCaptureCommand(),
            new Blueprints.BlueprintMendCommand(),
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

        /// <summary>Per frame: drives the mod's subsystems, each timed under its own
        /// performance label, and re-checks the language every few seconds.</summary>
        private void Update()
        {
            ClanNetwork.TickServerSettings();
            ClanNetwork.TickRelationshipNotices();
            using (Perf.Measure("plugin.zdoscan")) ZdoScan.Pump();
            if (Time.time >= _nextLanguageCheck)
            {
                // Counting from the current time, rather than from the previous deadline, keeps
                // checks at least two seconds apart even after a long frame.
                _nextLanguageCheck = Time.time + LanguageCheckInterval;
                InnangardLocalization.EnsureCurrent();
            }
            // The map outlines belong to the screen: nothing to draw or compute on a
            // headless world server.
            if (!Headless.NoScreen)
                using (Perf.Measure("plugin.areamap")) SettlementAreaMap.Tick();
            using (Perf.Measure("plugin.gateways")) GatewayLinks.Tick();
            using (Perf.Measure("plugin.shiphelm")) ShipHelm.Tick();
            using (Perf.Measure("plugin.boats")) SettlementBoats.Tick();
            using (Perf.Measure("plugin.crowd")) CrowdCollision.Tick();
            using (Perf.Measure("plugin.hammer")) Blueprints.HammerCapture.Tick();
            using (Perf.Measure("plugin.scenecache")) SceneObjectCache.Tick();
            using (Perf.Measure("plugin.stationclaim")) StationClaim.Tick();
            using (Perf.Measure("plugin.lostfollowers")) DormantSettlerRegistry.FetchLostFollowers(Player.m_localPlayer);
            if (!Headless.NoScreen) using (Perf.Measure("plugin.input")) InnInput.Tick();
            // Naming has its own flag, separate from TradeFeature.Enabled, so settlement names can
            // tick while the route, caravan, voyage and shipment ticks below are switched off.
            if (Trade.TradeFeature.Naming) using (Perf.Measure("plugin.naming")) Trade.SettlementName.Tick();
            if (Trade.TradeFeature.Enabled)
            {
                using (Perf.Measure("plugin.traderoute")) Trade.TradeRoute.Tick();
                using (Perf.Measure("plugin.roadprogress")) Trade.RoadProgress.Tick();
                using (Perf.Measure("plugin.caravan")) Trade.Caravan.Tick();
                using (Perf.Measure("plugin.searoute")) Trade.SeaRoute.Tick();
                using (Perf.Measure("plugin.voyage")) Trade.SeaVoyage.Tick();
                using (Perf.Measure("plugin.shipment")) Trade.Shipment.Tick();
                // The large world-map route overlay is a screen construct only.
                if (!Headless.NoScreen) using (Perf.Measure("plugin.routeoverlay")) Trade.RouteMapOverlay.Tick();
            }
            using (Perf.Measure("plugin.navsurvey")) NavigationSurvey.TickOnce();
            using (Perf.Measure("plugin.planner.tick")) CivilPathPlanner.Tick();
            CivilPathPlanner.TickSummary();
            using (Perf.Measure("plugin.navdiag")) NavigationDiagnostics.Tick();
            ZdoScan.TickSummary();
            SettlementSupply.TickSummary();
        }

        private void OnDestroy()
        {
            GatewayLinks.Clear();
            ZdoScan.Forget();
            // The null-conditional covers an Awake that stopped before the Harmony instance was
            // created.
            _harmony?.UnpatchSelf();
        }
    }
}
