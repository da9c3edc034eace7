/*
 * Runs the inn.seatrade console command, which picks a subcommand from its first word and hands
 * the words after it to a helper as a settlement name. Most helpers start from Here, the nearest
 * settlement stone, and Named, a registry lookup by name. From there they either print the state
 * of settlements, chests, ships, roads and sea ways, or call the trade code the way the settlement
 * screens do. The setup path runs as coroutines: SetUp looks for two coastal sites, then Build
 * teleports the player to each in turn, waits for the ground to load, and places a stone, a trade
 * chest, goods and a Karve. A static flag keeps a second setup from starting while one is still
 * running, and every message goes through Say, which writes to both the console and the log.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Collections.Generic;
using Innangard.Trade;
using Innangard.UI;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// inn.seatrade and the rest, for checking sea trade in a test world
    /// without a second player: stand at a settlement and
    ///
    ///   setup                 build two settlements half a kilometre or
    ///                         more apart on coasts with water between
    ///                         them, a chest of goods and a Karve by A
    ///   status                where the settlements, chests, ships, roads
    ///                         and sea ways are, and what they carry
    ///   chart <name>          survey the water between here and another
    ///                         settlement (what the Charting tab does)
    ///   send <name>           send a voyage down that way (the Trade tab)
    ///   shipto <name>         send a shipment to another settlement
    ///   road <name>           survey and lay a road to another settlement
    ///   inland                build a settlement on dry meadow nearby
    ///   pace <factor>         how fast voyages and caravans run; default 1
    ///   panel [bottom]        open a settlement's own screen, the trade
    ///                         tab scrolled to its bottom with that option
    ///   close                 close that screen
    ///   goto <x> <z>          put the player at a point
    ///   ship                  go to a ship that is out at sea
    ///   helm                  try the helm of a voyaging ship
    ///   archer [name] [m]     the archer field test
    ///
    /// Nothing in normal play uses this.
    /// </summary>
    internal sealed class SeaTradeTestCommand : ConsoleCommand
    {
        public override string Name { get { return "inn.seatrade"; } }
        public override string Help
        {
            get { return "setup|status|chart <name>|send <name>|pace <x>|panel|goto <x> <z>|ship - test sea trade"; }
        }
        /// <summary>
        /// Jotunn lets a command whose IsCheat is false run without cheats turned on, so the test
        /// needs no devcommands.
        /// </summary>
        public override bool IsCheat { get { return false; } }

        /// <summary>
        /// Prints to the in-game console if one exists, and always writes to the log with a prefix,
        /// so output is kept even when no console is open.
        /// </summary>
        private static void Say(string line)
        {
            var console = Console.instance;
            if (console != null)
            {
                console.Print(line);
            }
            Jotunn.Logger.LogInfo("Innangard[seatest]: " + line);
        }

        public override void Run(string[] args)
        {
            // With no arguments the command falls through to status, and the subcommand word is
            // lower-cased, so "Setup" and "SETUP" both work.
            string sub = args.Length > 0 ? args[0].ToLowerInvariant() : "status";
            // The remaining words are joined back with single spaces so that settlement names with
            // spaces survive; for "chart Old Harbour", rest is "Old Harbour". The goto and archer
            // cases read args directly instead.
            string rest = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : string.Empty;
            switch (sub)
            {
                case "setup":
                    Setup();
                    break;
                case "chart":
                    Chart(rest);
                    break;
                case "send":
                    Send(rest);
                    break;
                case "pace":
                    float pace;
                    // Parsing uses the invariant culture so "1.5" reads the same on any locale. A
                    // zero, negative or unparseable factor leaves both paces unchanged, and the
                    // line below just reports the current one.
                    if (float.TryParse(rest, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out pace) && pace > 0f)
                    {
                        // Voyages and caravans are always given the same factor, which is why the
                        // report reads only the sea voyage pace.
                        SeaVoyage.TestPace = pace;
                        Caravan.TestPace = pace;
                    }
                    Say(string.Format("voyages and caravans run at {0:0.##}x", SeaVoyage.TestPace));
                    break;
                case "panel":
                    // Needs a settlement stone within the 200 metres that Here searches.
                    var opened = Here();
                    if (opened == null)
                    {
                        Say("no settlement here");
                        break;
                    }
                    InnangardGui.ShowTab<TradeTab>(opened);
                    if (rest == "bottom")
                    {
                        // The scroll runs as a coroutine because the tab's scroll view has not
                        // been laid out in the frame that opened it.
                        InnangardPlugin.Instance.StartCoroutine(ScrollDown());
                    }
                    Say("opened the trade screen of " + SettlementName.Of(opened));
                    break;
                case "close":
                    InnangardGui.CloseIfOpen();
                    break;
                case "goto":
                    float x, z;
                    // Both coordinates must parse, or nothing happens and nothing is printed. The
                    // y passed here is a placeholder that Teleport replaces with a height worked
                    // out from ground and water.
                    if (args.Length >= 3
                        && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                        && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                    {
                        Teleport(new Vector3(x, 0f, z));
                    }
                    break;
                case "ship":
                    ToTheShip();
                    break;
                case "helm":
                    TryTheHelm();
                    break;
                case "inland":
                    Inland();
                    break;
                case "archer":
                    // Defaults to a Greydwarf at 60 metres.
                    string creature = args.Length > 1 ? args[1] : "Greydwarf";
                    float distance = 60f;
                    if (args.Length > 2)
                    {
                        // A failed parse sets distance to 0, which the clamp below lifts to 10. A
                        // request of 500 is cut to 300.
                        float.TryParse(args[2], System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out distance);
                    }
                    ArcherFieldTest.Run(creature, Mathf.Clamp(distance, 10f, 300f));
                    break;
                case "road":
                    Road(rest);
                    break;
                case "shipto":
                    var shipFrom = Here();
                    var shipTo = Named(rest);
                    if (shipFrom == null || shipTo == null)
                    {
                        Say("shipto: stand at a settlement and name another ('" + rest + "' not found)");
                        break;
                    }
                    bool shipWarn;
                    // Shipment.Send hands back the message text, and its warning flag is shown as
                    // a suffix.
                    Say("shipto: " + Shipment.Send(shipFrom, shipTo.Id, out shipWarn) + (shipWarn ? " (warning)" : string.Empty));
                    break;
                // Any word that is not a known subcommand shows the status.
                case "status":
                default:
                    Status();
                    break;
            }
        }

        /// <summary>
        /// Waits two frames, then sets every active scroll view that sits under an object whose
        /// name starts with inn_panel_tab to a vertical position of 0, which in Unity's ScrollRect
        /// is the bottom.
        /// </summary>
        private static IEnumerator ScrollDown()
        {
            yield return null;
            yield return null;   // let the tab's panel lay out before the scrollbar is measured
            foreach (var scroll in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.ScrollRect>(FindObjectsSortMode.None))
            {
                // The walk begins at the scroll view's own transform and climbs through its
                // parents. It stops at the first matching ancestor, so each scroll view is set at
                // most once.
                for (Transform under = scroll.transform; under != null; under = under.parent)
                {
                    if (scroll.isActiveAndEnabled && under.name.StartsWith("inn_panel_tab"))
                    {
                        scroll.verticalNormalizedPosition = 0f;
                        break;
                    }
                }
            }
        }

        // --- facts ---------------------------------------------------------

        private static Frithstone Here()
        {
            // Finds the settlement stone loaded in the scene that is closest to the player,
            // measured across the ground only. A stone counts only if it is strictly nearer than
            // 200 metres, so one at exactly 200 is passed over. Returns null when there is no
            // player or no stone in range, and every caller reads that null as "not at a
            // settlement".
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return null;
            }
            Frithstone result = null;
            var best = 200f;
            foreach (var stone in UnityEngine.Object.FindObjectsByType<Frithstone>(FindObjectsSortMode.None))
            {
                var distance = Utils.DistanceXZ(stone.transform.position, player.transform.position);
                if (distance < best)
                {
                    best = distance;
                    result = stone;
                }
            }
            return result;
        }

        /// <summary>
        /// Takes the first registry record whose name matches the trimmed input, ignoring case. If
        /// two settlements share a name, the one that comes first in the registry wins.
        /// </summary>
        private static FrithstoneRegistry.Record Named(string name)
        {
            foreach (var record in FrithstoneRegistry.All())
            {
                if (string.Equals(record.Name, name.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    return record;
                }
            }
            return null;
        }

        private static void Status()
        {
            // Without a player, distances are measured from the world origin.
            var player = Player.m_localPlayer;
            var spot = player != null ? player.transform.position : Vector3.zero;
            Say(string.Format("player at {0:0}, {1:0}, {2:0}; voyages at {3:0.##}x",
                spot.x, spot.y, spot.z, SeaVoyage.TestPace));
            foreach (var record in FrithstoneRegistry.All())
            {
                // HarbourNear returns Vector3.zero when it finds no harbour, and the line below
                // reads that as "no harbour".
                var harbour = SeaSurveyor.HarbourNear(record.Position);
                Say(string.Format("settlement '{0}' at {1:0}, {2:0} ({3:0}m away) dock={4} ",
                    record.Name, record.Position.x, record.Position.z,
                    Utils.DistanceXZ(spot, record.Position),
                    TradeChest.Somewhere(record.Id))
                    + (harbour != Vector3.zero ? string.Format("harbour {0:0}, {1:0}", harbour.x, harbour.z) : "no harbour"));
            }
            // Only stones loaded in the scene are found here, so a settlement far from the player
            // appears in the registry list above but shows no chest line.
            foreach (var stone in UnityEngine.Object.FindObjectsByType<Frithstone>(FindObjectsSortMode.None))
            {
                foreach (var chest in TradeChest.Of(stone))
                {
                    var counts = new Dictionary<string, int>();
                    foreach (var item in chest.GetInventory().GetAllItems())
                    {
                        // Items are grouped by their drop prefab name, or by their shared item
                        // name when they have no prefab. Two stacks of 50 Wood are printed as
                        // "Wood 100".
                        var key = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                        int count;
                        // TryGetValue leaves count at 0 for a key not seen yet, so the first stack
                        // starts the total.
                        counts.TryGetValue(key, out count);
                        counts[key] = count + item.m_stack;
                    }
                    Say(string.Format("  trade chest of '{0}': {1} goods ",
                        SettlementName.Of(stone), TradeGoods.Total(counts))
                        + "(" + string.Join(", ", System.Linq.Enumerable.Select(counts, pair => pair.Key + " " + pair.Value)) + ")");
                }
            }
            // Ship lines are printed only for the settlement the player stands at; this variable
            // holds that settlement's stone, not a ship.
            var ship = Here();
            if (ship != null)
            {
                foreach (Ship moored in Harbour.ShipsOf(ship))
                {
                    Say(string.Format("  ship {0} at {1:0}, {2:0} slots={3} capacity={4} free={5} kinematic={6}",
                    Utils.GetPrefabName(moored.gameObject),
                        moored.transform.position.x, moored.transform.position.z,
                        Harbour.Slots(moored), Harbour.Capacity(moored), Harbour.Free(moored),
                        moored.m_body != null && moored.m_body.isKinematic));
                }
            }
            // Waiting goods, and what each caravan is carrying.
            foreach (var record in FrithstoneRegistry.All())
            {
                // Each waiting entry pairs a destination with the amount of goods bound for it.
                foreach (var waiting in Shipment.Waiting(record.Id))
                {
                    var dest = waiting.Item1;
                    var amount = waiting.Item2;
                    Say(string.Format("  waiting at '{0}': {1} goods bound for {2}", record.Name, amount, dest));
                }
            }
            foreach (var road in TradeRoute.All())
            {
                Say(string.Format("road {0} {1} <-> {2} {3:0}m, capacity {4}",
                    road.Id, FrithstoneRegistry.NameOf(road.From), FrithstoneRegistry.NameOf(road.To),
                    road.Length, Caravan.Capacity(road)));
                // Lanes with no caravan on them are skipped.
                foreach (var lane in Caravan.Lanes)
                {
                    var phase = Caravan.PhaseOf(road, lane);
                    if (phase == Caravan.Phase.None)
                    {
                        continue;
                    }
                    Say(string.Format("  {0} lane: {1}, {2} goods, ",
                                            lane, phase, TradeGoods.Total(Caravan.CargoOf(road, lane)))
                                            + string.Format("{0:0}s left, onward '{1}'",
                                            Caravan.SecondsLeft(road, lane), Caravan.OnwardOf(road, lane)));
                }
            }
            foreach (var route in SeaRoute.All())
            {
                Say(string.Format("sea way {0} {1} <-> {2} {3:0}m, {4} points",
                    route.Id, FrithstoneRegistry.NameOf(route.From), FrithstoneRegistry.NameOf(route.To),
                    route.Length, route.Points.Count));
                foreach (var lane in Caravan.Lanes)
                {
                    var phase = SeaVoyage.PhaseOf(route, lane);
                    if (phase == SeaVoyage.Phase.None)
                    {
                        continue;
                    }
                    // Where the ship actually is, not where the schedule
                    // says it would be: the point of this line is to tell
                    // a sleeping sail from a ship that has moved on.
                    string where = "?";
                    // Searches the loaded ships for the one carrying this route and lane. If more
                    // than one matches, the last one found is reported; if none is loaded, the
                    // location stays "?". The owner id and session id show which peer is
                    // simulating the ship.
                    foreach (var other in Ship.Instances)
                    {
                        var walks = other as Ship;
                        SeaVoyage.Voyage sailing;
                        if (walks != null && SeaVoyage.TryGetVoyage(walks, out sailing) && sailing.Route.Id == route.Id && sailing.Lane == lane)
                        {
                            where = string.Format("{0:0}, {1:0.0}, ", walks.transform.position.x,
                                                walks.transform.position.y)
                                                + string.Format("{0:0} (loaded, owner={1} ",
                                                walks.transform.position.z, walks.m_nview.IsOwner())
                                                + string.Format("id={0} me={1})",
                                                walks.m_nview.GetZDO().GetOwner(), ZDOMan.GetSessionID());
                        }
                    }
                    Say(string.Format("  {0} lane: {1}, {2} goods on ",
                                            lane, phase, TradeGoods.Total(SeaVoyage.CargoOf(route, lane)))
                                            + string.Format("{0}, {1:0}s left, ship at {2}, ",
                                            SeaVoyage.HullOf(route, lane), SeaVoyage.SecondsLeft(route, lane), where)
                                            + "onward '" + SeaVoyage.OnwardOf(route, lane) + "'");
                }
            }
        }

        private static void Chart(string name)
        {
            // Chart and Send both take the start from the nearest stone and the target from the
            // registry by name.
            var here = Here();
            var there = Named(name);
            if (here == null || there == null)
            {
                Say("chart: need to stand at a settlement and name another ('" + name + "' not found)");
                return;
            }
            // If SeaRoute.Between already returns a way between these two ids, charting stops
            // here.
            if (SeaRoute.Between(here.PersistentId, there.Id) != null)
            {
                Say("chart: there is already a sea way between these two");
                return;
            }
            Say("charting " + SettlementName.Of(here) + " -> " + there.Name + "...");
            // The result arrives through the callback, which prints it with a warning suffix when
            // one is flagged.
            TradeTab.Chart(here, there, (said, warning) =>
            {
                Say("chart: " + said + (warning ? " (warning)" : string.Empty));
            });
        }

        private static void Send(string name)
        {
            var here = Here();
            var there = Named(name);
            // The route is null when either settlement is missing or no sea way joins them, so one
            // message covers all three cases.
            var route = here != null && there != null ? SeaRoute.Between(here.PersistentId, there.Id) : null;
            if (route == null)
            {
                Say("send: no sea way from here to '" + name + "'");
                return;
            }
            bool warning;
            var text = TradeTab.Sail(here, route, out warning);
            Say("send: " + text + (warning ? " (warning)" : string.Empty));
        }

        private static void Teleport(Vector3 at)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            // Without a world generator or zone system, the height falls back to a ground of 40
            // and a water level of 30.
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : 40f;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The player is set 1.5 metres above whichever is higher, the ground or the water, so
            // a point over the sea puts them at the surface and not on the seabed. With ground at
            // 25 and water at 30, y becomes 31.5.
            at.y = Mathf.Max(ground, water) + 1.5f;
            player.TeleportTo(at, player.transform.rotation, true);
            Say(string.Format("teleporting to {0:0}, {1:0}, {2:0}", at.x, at.y, at.z));
        }

        private static void TryTheHelm()
        {
            var player = Player.m_localPlayer;
            // Uses the first loaded ship that SeaVoyage has marked, interacts with its controls as
            // the local player, and reports both the answer and whether anyone now holds the helm.
            foreach (var walks in Ship.Instances)
            {
                var ship = walks as Ship;
                if (ship != null && ship.m_shipControlls != null && SeaVoyage.Marked(ship))
                {
                    var answered = ship.m_shipControlls.Interact(player, false, false);
                    Say(string.Format("helm of the voyaging {0}: interact answered {1}, ",
                        Utils.GetPrefabName(ship.gameObject), answered)
                        + string.Format("controlling player={0}", ship.HaveControllingPlayer()));
                    return;
                }
            }
            Say("helm: no ship on a voyage is loaded here");
        }

        private static void ToTheShip()
        {
            // Goes to the first route and lane with a voyage under way for which SeaVoyage.Pose
            // can give a position. The voyage passed in is built from just its route and lane.
            foreach (var route in SeaRoute.All())
            {
                foreach (var lane in Caravan.Lanes)
                {
                    if (SeaVoyage.PhaseOf(route, lane) == SeaVoyage.Phase.None)
                    {
                        continue;
                    }
                    var voyage = new SeaVoyage.Voyage { Route = route, Lane = lane };
                    Vector3 at;
                    Quaternion facing;
                    bool atSea;
                    if (SeaVoyage.Pose(voyage, out at, out facing, out atSea))
                    {
                        Say(string.Format("ship of the {0} lane is at {1:0}, {2:0}", lane, at.x, at.z));
                        Teleport(at + Vector3.up * 2f);
                        return;
                    }
                }
            }
            Say("no ship at sea");
        }

        // --- the test world ------------------------------------------------

        private static bool _settingUp;

        /// <summary>
        /// Builds only in a world whose name contains "test" or is exactly "Innangard", ignoring
        /// case; "MyTestWorld" passes. Without a network instance the name is empty, which fails
        /// both checks.
        /// </summary>
        private static void Setup()
        {
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : string.Empty;
            if (world.IndexOf("test", StringComparison.OrdinalIgnoreCase) < 0
                && !string.Equals(world, "Innangard", StringComparison.OrdinalIgnoreCase))
            {
                Say("setup builds settlements and a ship, so it only runs in a test world (this is '" + world + "')");
                return;
            }
            // The _settingUp flag, set by SetUp for as long as it runs, makes a second request
            // during a setup do nothing.
            if (_settingUp || Player.m_localPlayer == null || InnangardPlugin.Instance == null)
            {
                return;
            }
            InnangardPlugin.Instance.StartCoroutine(SetUp());
        }

        /// <summary>
        /// A meadow a little above the water with sailable water somewhere
        /// within sixty metres of it.
        /// </summary>
        private static bool Coastal(float x, float z)
        {
            // The land must be a meadow between 2 and 9 metres above the water level. The world
            // generator and zone system must already exist.
            var world = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            float rise = world.GetHeight(x, z) - water;
            if (rise < 2f || rise > 9f || world.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows)
            {
                return false;
            }
            // Probes five rings at 12, 24, 36, 48 and 60 metres, with twelve points 30 degrees
            // apart on each, 60 points in all. The first sailable point ends the search.
            for (float distance = 12f; distance <= 60f; distance += 12f)
            {
                for (int step = 0; step < 12; step++)
                {
                    float angle = step * Mathf.PI / 6f;
                    if (SeaSurveyor.Sailable(x + Mathf.Cos(angle) * distance, z + Mathf.Sin(angle) * distance))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// How much of the straight line between two points is sailable
        /// water, sampled a step in forty.
        /// </summary>
        private static float WaterShare(Vector3 a, Vector3 b)
        {
            // Samples 39 points strictly between the two ends, so neither settlement's own spot is
            // counted. If 26 of them are sailable, the share is 26/39, about 0.67.
            var sailable = 0;
            for (int step = 1; step < 40; step++)
            {
                var point = Vector3.Lerp(a, b, step / 40f);
                if (SeaSurveyor.Sailable(point.x, point.z))
                {
                    sailable++;
                }
            }
            return sailable / 39f;
        }

        private static IEnumerator SetUp()
        {
            // Clearing the flag in finally covers both the early yield break exits and any
            // exception thrown while the coroutine runs.
            _settingUp = true;
            try
            {
            var player = Player.m_localPlayer;
            var start = player.transform.position;
            // Find a coastal meadow by walking expanding rings out from the
            // player, giving a frame back every ten rings.
            var siteA = Vector3.zero;
            // The loop's own test ends it as soon as a site is found, because the inner break only
            // leaves the ring. Radius 0 has a single step, the player's own spot. Larger rings get
            // about one point per 48 metres of circumference; at radius 480 that is
            // ceil(2π·480/48) = 63 points.
            for (float radius = 0f; radius <= 3000f && siteA == Vector3.zero; radius += 48f)
            {
                int steps = Mathf.Max(1, Mathf.CeilToInt(2f * Mathf.PI * radius / 48f));
                for (int step = 0; step < steps; step++)
                {
                    var angle = step * 2f * Mathf.PI / steps;
                    var x = start.x + Mathf.Cos(angle) * radius;
                    var z = start.z + Mathf.Sin(angle) * radius;
                    if (Coastal(x, z))
                    {
                        siteA = new Vector3(x, 0f, z);
                        break;
                    }
                }
                // Holds true at radius 0, 480, 960 and so on, giving a frame back once every ten
                // rings.
                if (radius % 480f < 48f)
                {
                    yield return null;
                }
            }
            if (siteA == Vector3.zero)
            {
                Say("setup: no coastal meadow within 3km");
                yield break;
            }

            // The coast between 500m and 1.2km away with the most water on
            // the straight line to the first, the whole range sampled first
            // and the best taken afterwards, a frame given back per ring.
            var siteB = Vector3.zero;
            // A candidate must have more than 55 percent of the straight line over water. Since
            // the comparison is strict, a later candidate with the same share does not replace an
            // earlier one.
            var bestShare = 0.55f;
            // Fifteen rings from 500 to 1200 metres, with 72 directions 5 degrees apart on each:
            // 1080 candidates before the best is kept.
            for (float radius = 500f; radius <= 1200f; radius += 50f)
            {
                for (int step = 0; step < 72; step++)
                {
                    var angle = step * Mathf.PI / 36f;
                    var candidate = new Vector3(siteA.x + Mathf.Cos(angle) * radius, 0f,
                                                siteA.z + Mathf.Sin(angle) * radius);
                    if (!Coastal(candidate.x, candidate.z))
                    {
                        continue;
                    }
                    var share = WaterShare(siteA, candidate);
                    if (share > bestShare)
                    {
                        bestShare = share;
                        siteB = candidate;
                    }
                }
                yield return null;
            }
            if (siteB == Vector3.zero)
            {
                Say(string.Format("setup: a coast at {0:0}, {1:0} but no other coast across water from it",
                    siteA.x, siteA.z));
                yield break;
            }

            Say(string.Format("setup: settlement A at {0:0}, {1:0}, settlement B at {2:0}, {3:0} ",
                siteA.x, siteA.z, siteB.x, siteB.z)
                + string.Format("({0:0}m apart, {1:P0} of the straight line is water)",
                    Utils.DistanceXZ(siteA, siteB), bestShare));

            Frithstone far = null;
            // B is built first, with no goods and no ship. far stays null if Build stops before
            // its callback, for example when a prefab is missing.
            yield return Build(siteB, false, false, stone => far = stone);
            if (far == null)
            {
                yield break;
            }
            // Wait, for up to thirty seconds, for the stone's data to show
            // its name and dock.
            var farZdo = far.Net.GetZDO();
            // Polls every half second, up to sixty times, for both the dock flag and a name. After
            // that it reports whatever it has and goes on.
            for (float waited = 0f; waited < 30f; waited += 0.5f)
            {
                if (farZdo.GetBool("inn_settlement_dock", false) && SettlementName.Of(far).Length > 0)
                {
                    break;
                }
                yield return new WaitForSeconds(0.5f);
            }
            Say(string.Format("setup: B is '{0}', dock={1}",
                SettlementName.Of(far), farZdo.GetBool("inn_settlement_dock", false)));

            Frithstone home = null;
            // A, the player's end, gets the goods and the Karve. Built last, it leaves the player
            // standing there, ready for the chart command suggested below.
            yield return Build(siteA, true, true, stone => home = stone);
            if (home == null)
            {
                yield break;
            }
            // Waits only for A's name; A's dock flag is not waited on.
            for (float waited = 0f; waited < 30f && SettlementName.Of(home).Length == 0; waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
            }

            Say("setup: A is '" + SettlementName.Of(home) + "'. Next: inn.seatrade chart " + SettlementName.Of(far));
            }
            finally
            {
                _settingUp = false;
            }
        }

        /// <summary>
        /// A settlement with no harbour at all: dry meadow a few hundred
        /// metres from the one here, found by walking a ring out rather
        /// than asking how far inland every point is.
        /// </summary>
        private static void Inland()
        {
            // Uses the same test-world gate as setup, and also needs a settlement to stand at.
            var world = ZNet.instance != null ? ZNet.instance.GetWorldName() : string.Empty;
            var here = Here();
            if ((world.IndexOf("test", StringComparison.OrdinalIgnoreCase) < 0
                && !string.Equals(world, "Innangard", StringComparison.OrdinalIgnoreCase)) || here == null)
            {
                Say("inland: needs a test world and a settlement to stand at");
                return;
            }
            var port = here.transform.position;
            var terrain = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            // Nine rings from 160 to 320 metres, with 36 points 10 degrees apart on each. The land
            // must be a meadow 4 to 20 metres above the water.
            for (float radius = 160f; radius <= 320f; radius += 20f)
            {
                for (int step = 0; step < 36; step++)
                {
                    var angle = step * Mathf.PI / 18f;
                    var x = port.x + Mathf.Cos(angle) * radius;
                    var z = port.z + Mathf.Sin(angle) * radius;
                    float rise = terrain.GetHeight(x, z) - water;
                    if (rise < 4f || rise > 20f || terrain.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows)
                    {
                        continue;
                    }
                    // A point is passed over only when it has both a harbour nearby and sailable
                    // water within reach.
                    if (SeaSurveyor.HarbourNear(new Vector3(x, 0f, z)) != Vector3.zero && Coastal(x, z))
                    {
                        continue;   // that is a coastal settlement, not the inland one
                    }
                    var at = new Vector3(x, 0f, z);
                    Say(string.Format("inland: building at {0:0}, {1:0}, {2:0}m from {3}",
                        x, z, radius, SettlementName.Of(here)));
                    // The build starts at the first fitting point and this method returns without
                    // waiting. That settlement gets goods but no ship.
                    InnangardPlugin.Instance.StartCoroutine(Build(at, true, false,
                        stone => Say("inland: '" + SettlementName.Of(stone) + "' raised; next: inn.seatrade road " + SettlementName.Of(here))));
                    return;
                }
            }
            Say("inland: no dry meadow found");
        }

        private static void Road(string name)
        {
            var here = Here();
            var target = Named(name);
            // This also refuses while a survey is already running, with the same message.
            if (here == null || target == null || RouteSurveyor.Working)
            {
                Say("road: stand at a settlement and name another ('" + name + "')");
                return;
            }
            // The start position and id are captured now, so the callback lays the road from where
            // the stone was when the survey began.
            var at = here.transform.position;
            var mine = here.PersistentId;
            Say("road: surveying " + SettlementName.Of(here) + " -> " + target.Name + "...");
            RouteSurveyor.Begin(here, at, target.Position, SettlementName.Of(here), target.Name, survey =>
            {
                if (survey.Result != RouteSurveyor.Result.Ok)
                {
                    Say(string.Format("road: survey said {0}", survey.Result));
                    return;
                }
                // The road is laid only on an Ok survey. The map overlay is then told to forget,
                // and the printout says whether Lay accepted the road.
                bool laid = TradeRoute.Lay(mine, target.Id, at, target.Position, at, survey.Points, survey.Length, survey.Segments);
                RouteMapOverlay.Forget();
                Say(string.Format("road: {0} {1:0}m", laid ? "laid" : "NOT laid", survey.Length));
            });
        }

        /// <summary>
        /// Teleports the player and waits until the spot answers for its
        /// ground, then a little longer for the world there to settle,
        /// before building a stone and a trade chest beside it.
        /// </summary>
        private static IEnumerator Build(Vector3 at, bool goods, bool ship, Action<Frithstone> done)
        {
            // Needs a local player, a zone system and a scene. done is called only when both
            // prefabs exist, which is how callers tell that the build failed.
            var player = Player.m_localPlayer;
            Teleport(at);

            // Polls every half second for up to 60 seconds until the teleport has finished, the
            // zone is loaded and the ground answers. On timeout the build goes ahead anyway.
            for (float waited = 0f; waited < 60f; waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                float ground;
                if (!player.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(at)
                    && ZoneSystem.instance.GetGroundHeight(at, out ground))
                {
                    break;
                }
            }
            // The first ground reading after a long teleport can be an early
            // one, so wait a moment more before asking for the grade.
            yield return new WaitForSeconds(2f);
            float grade;
            ZoneSystem.instance.GetGroundHeight(at, out grade);
            at.y = grade;
            // These are test fixtures made in code rather than placed, so
            // they are given to the player who asked.
            var me = player.GetPlayerID();

            var prefab = ZNetScene.instance.GetPrefab("Innangard_Frithstone");
            var chestPrefab = ZNetScene.instance.GetPrefab("Innangard_TradeChest");
            if (prefab == null || chestPrefab == null)
            {
                Say("setup: the stone or trade chest prefab is missing");
                yield break;
            }
            var stoneObject = UnityEngine.Object.Instantiate(prefab, at, Quaternion.identity);
            var stonePiece = stoneObject.GetComponent<Piece>();
            if (stonePiece != null)
            {
                stonePiece.SetCreator(me, Splatform.PlatformUserID.None);
            }
            // The chest goes 3 metres along the x axis from the stone, set on its own ground
            // height.
            var spot = at + new Vector3(3f, 0f, 0f);
            float chestGround;
            ZoneSystem.instance.GetGroundHeight(spot, out chestGround);
            spot.y = chestGround;

            var chestObject = UnityEngine.Object.Instantiate(chestPrefab, spot, Quaternion.identity);
            var chestPiece = chestObject.GetComponent<Piece>();
            if (chestPiece != null)
            {
                chestPiece.SetCreator(me, Splatform.PlatformUserID.None);
            }
            // Gives the new chest a second in the world before its inventory is filled.
            yield return new WaitForSeconds(1f);

            if (goods)
            {
                var chest = chestObject.GetComponentInChildren<Container>();
                Fill(chest, "Wood", 150);
                Fill(chest, "Stone", 100);
                Fill(chest, "Resin", 40);
                Fill(chest, "Flint", 40);
            }

            if (ship)
            {
                // A harbour near the stone, deep enough for a Karve.
                var harbour = SeaSurveyor.HarbourNear(at);
                var karve = ZNetScene.instance.GetPrefab("Karve");
                if (harbour != Vector3.zero && karve != null)
                {
                    // The Karve floats half a metre above the water level at the harbour point.
                    // Flattening the direction before LookRotation keeps it level, with its bow
                    // pointing from the stone toward the water.
                    harbour.y = ZoneSystem.instance.m_waterLevel + 0.5f;
                    var turning = Quaternion.LookRotation((harbour - at).WithY(0f).normalized);
                    var keelObject = UnityEngine.Object.Instantiate(karve, harbour, turning);
                    var keelPiece = keelObject.GetComponent<Piece>();
                    if (keelPiece != null)
                    {
                        keelPiece.SetCreator(me, Splatform.PlatformUserID.None);
                    }
                    Say(string.Format("setup: a Karve at {0:0}, {1:0}, {2:0}m from the stone",
                        harbour.x, harbour.z, Utils.DistanceXZ(harbour, at)));
                }
                else
                {
                    Say("setup: no water for the Karve");
                }
            }

            // Passes on the stone's Frithstone component, which the caller keeps as the settlement
            // it built.
            done(stoneObject.GetComponent<Frithstone>());
        }

        private static void Fill(Container chest, string prefabName, int amount)
        {
            // Adds amount items as separate stacks, each no larger than the item's maximum stack
            // size. With a maximum of 50, Wood 150 goes in as three stacks of 50. The lower bound
            // of 1 stops the loop from running forever if an item reports a maximum of zero.
            var prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            var drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            var inventory = chest != null ? chest.GetInventory() : null;
            if (drop == null || inventory == null)
            {
                Say("setup: could not put " + prefabName + " in the chest");
                return;
            }
            var perStack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                // Each stack is a fresh clone of the prefab's item data, so the stacks do not
                // share one object.
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Mathf.Min(perStack, amount);
                amount -= item.m_stack;
                inventory.AddItem(item);
            }
        }
    }

    internal static class SeaTradeVectorExtensions
    {
        /// <summary>
        /// Returns a copy of the vector with only y replaced. It is used to flatten a direction
        /// onto the ground plane.
        /// </summary>
        internal static Vector3 WithY(this Vector3 v, float y)
        {
            return new Vector3(v.x, y, v.z);
        }
    }
}
