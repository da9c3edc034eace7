/*
 * Implements the inn.navtest console command, whose first argument picks one diagnostic: dumping
 * building pieces or loose item drops near a point, listing a resident's pack and the gear in its
 * settlement's chests, probing ground, a route or one straight segment, or running a resident's
 * door probes. Branches are tested in order and each returns, so only one runs. A known word with
 * the wrong argument count for pieces, loose or pack falls through to the final branch and is
 * taken as a label. That final branch switches session logging and asks every loaded resident's
 * SettlerAI for a navigation snapshot. Results go to the in-game console when one exists and to
 * the log, directly or through NavigationDiagnostics.Event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Innangard
{
    internal sealed class NavigationTestCommand : ConsoleCommand
    {
        public override string Name { get { return "inn.navtest"; } }

        /// <summary>
        /// The help text names the label, on, off, passage, segment, route and ground forms; Run
        /// also accepts pieces, loose and pack.
        /// </summary>
        public override string Help { get { return "[label|on|off|passage NPC|segment NPC x y z x y z|route x y z x y z|ground x y z] - capture navigation diagnostics"; } }

        /// <summary>
        /// Not marked as a cheat, so Jotunn lets it run without cheats being enabled.
        /// </summary>
        public override bool IsCheat { get { return false; } }

        /// <summary>
        /// Builds the one-line item summary used by the pack report: name, stack, item type, armor,
        /// movement modifier, current and maximum durability, quality and equipped flag. Returns
        /// "?" when the item or its shared data is missing. Armor uses "0.#", so 14 prints as "14"
        /// and 14.26 as "14.3"; durability is rounded to whole numbers, giving text such as
        /// "87/200".
        /// </summary>
        private static string DescribeGear(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
                return "?";

            ItemDrop.ItemData.SharedData shared = item.m_shared;
            return shared.m_name + " x" + item.m_stack
                + " type=" + shared.m_itemType
                + " armor=" + item.GetArmor().ToString("0.#")
                + " move=" + shared.m_movementModifier.ToString("0.##")
                + " dur=" + item.m_durability.ToString("0") + "/" + item.GetMaxDurability().ToString("0")
                + " q=" + item.m_quality + " equipped=" + item.m_equipped;
        }

        /// <summary>
        /// Dispatches on args[0]; an empty array matches none of the subcommands and reaches the
        /// label branch with the label "manual".
        /// </summary>
        public override void Run(string[] args)
        {
            // Dump the pieces near a point with their other components and
            // their colliders.
            if (args.Length == 5 && args[0] == "pieces")
            {
                // Expects x, y, z and a radius. TryParse leaves a value that fails to parse at 0
                // and nothing reports it, so a bad radius searches a sphere of radius 0 rather
                // than failing. The invariant culture makes "2.5" parse the same whatever the
                // system locale.
                var coordinates = new float[4];
                for (int i = 0; i < 4; i++)
                    float.TryParse(args[i + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out coordinates[i]);
                var point = new UnityEngine.Vector3(
                    coordinates[0], coordinates[1], coordinates[2]);
                // OverlapSphere returns every collider in range and one piece can have several, so
                // the set keeps each piece to one report.
                var seen = new HashSet<Piece>();
                foreach (UnityEngine.Collider collider
                    in UnityEngine.Physics.OverlapSphere(point, coordinates[3]))
                {
                    // Walks up from the collider to the Piece that owns it; colliders with no
                    // Piece above them are skipped.
                    Piece piece = collider.GetComponentInParent<Piece>();
                    if (piece == null || !seen.Add(piece))
                        continue;
                    // Collects the extra behaviour type names on the piece and its children;
                    // Distinct in the report collapses repeats when several children carry the
                    // same type.
                    var pieceComponents = new List<string>();
                    foreach (UnityEngine.MonoBehaviour behaviour
                        in piece.GetComponentsInChildren<UnityEngine.MonoBehaviour>())
                    {
                        // Piece, ZNetView and WearNTear are on every placed piece.
                        if (behaviour == null || behaviour is Piece
                            || behaviour is ZNetView || behaviour is WearNTear)
                            continue;
                        pieceComponents.Add(behaviour.GetType().Name);
                    }
                    var colliders = new List<string>();
                    // Lists every collider of the piece, triggers included and marked as such,
                    // with its layer name and world-space bounding box: height to two decimals, x
                    // and z to one, e.g. "wall[piece] y 30.00..32.00 x 10.0..12.0 z 5.5..5.7".
                    foreach (UnityEngine.Collider my
                        in piece.GetComponentsInChildren<UnityEngine.Collider>())
                    {
                        if (my == null)
                            continue;
                        UnityEngine.Bounds bounds = my.bounds;
                        colliders.Add(my.name + "[" + UnityEngine.LayerMask.LayerToName(
                                my.gameObject.layer)
                            + (my.isTrigger ? ",trigger" : "") + "] y "
                            + bounds.min.y.ToString("0.00") + ".."
                            + bounds.max.y.ToString("0.00") + " x "
                            + bounds.min.x.ToString("0.0") + ".."
                            + bounds.max.x.ToString("0.0") + " z "
                            + bounds.min.z.ToString("0.0") + ".."
                            + bounds.max.z.ToString("0.0"));
                    }
                    // Report line: prefab name, position to one decimal, yaw in whole degrees, the
                    // component list, then the colliders separated by " | ".
                    string report = "piece " + Utils.GetPrefabName(piece.gameObject)
                        + " at " + piece.transform.position.x.ToString("0.0") + ","
                        + piece.transform.position.y.ToString("0.0") + ","
                        + piece.transform.position.z.ToString("0.0")
                        + " rot " + piece.transform.eulerAngles.y.ToString("0")
                        + " comps [" + string.Join(",",
                            pieceComponents.Distinct()) + "]"
                        + " colliders " + string.Join(" | ", colliders.ToArray());
                    Console.instance?.Print(report);
                    Jotunn.Logger.LogInfo("Innangard[pieces]: " + report);
                }
                return;
            }

            // List the item drops near a point, with how a named resident
            // describes each one.
            if (args.Length >= 6 && args[0] == "loose")
            {
                // Expects x, y, z, a radius, then a resident name that may span several words
                // (args 5 onward). Parse failures give 0, as in the pieces branch.
                var numbers = new float[4];
                for (int i = 0; i < 4; i++)
                    float.TryParse(args[i + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out numbers[i]);
                string name = string.Join(" ", args, 5, args.Length - 5);
                // Matching is case-insensitive and the loop does not stop early, so when two
                // residents share a name the last one wins. When none matches, the drops are still
                // listed, each marked "(no such resident)".
                SettlerController resident = null;
                foreach (SettlerController controller in SettlerController.Instances)
                    if (controller != null && string.Equals(controller.PanelName, name,
                        StringComparison.OrdinalIgnoreCase))
                        resident = controller;
                var point = new UnityEngine.Vector3(numbers[0], numbers[1], numbers[2]);
                int count = 0;
                foreach (ItemDrop drop in SceneObjectCache.Get<ItemDrop>(0f))
                {
                    // Distance is measured in 3D, so a drop on a floor above the point can be
                    // excluded even when its horizontal offset is within the radius.
                    if (drop == null || drop.m_itemData == null
                        || UnityEngine.Vector3.Distance(drop.transform.position, point)
                            > numbers[3])
                        continue;
                    string line = "loose " + drop.m_itemData.m_shared.m_name + " x"
                        + drop.m_itemData.m_stack + " at "
                        + drop.transform.position.x.ToString("0.0") + ","
                        + drop.transform.position.y.ToString("0.0") + ","
                        + drop.transform.position.z.ToString("0.0") + " "
                        + (resident != null ? resident.DescribeLooseDrop(drop)
                            : "(no such resident)");
                    Jotunn.Logger.LogInfo("Innangard[loose]: " + line);
                    // Every drop in range is logged, but only the first 40 are printed to the
                    // console; the count, and the summary after the loop, cover all of them.
                    if (++count <= 40)
                        Console.instance?.Print(line);
                }
                Console.instance?.Print("Innangard: " + count + " loose item(s) within "
                    + numbers[3].ToString("0") + " m");
                return;
            }

            // What a resident is carrying and which gear its settlement's
            // chests hold.
            if (args.Length >= 2 && args[0] == "pack")
            {
                // The name may span several words. The first case-insensitive match that has an
                // inventory is reported and the method returns. A match without an inventory is
                // skipped and the search goes on. If nothing is reported, the usage line is
                // printed.
                string name = string.Join(" ", args, 1, args.Length - 1);
                foreach (SettlerController controller in SettlerController.Instances)
                {
                    if (controller == null || !string.Equals(controller.PanelName, name,
                        StringComparison.OrdinalIgnoreCase) || controller.Inv == null)
                        continue;
                    string line = "pack " + controller.PanelName + " (" + controller.Role
                        + ", " + controller.Gear + ")";
                    Console.instance?.Print(line);
                    Jotunn.Logger.LogInfo("Innangard[pack]: " + line);
                    foreach (ItemDrop.ItemData carried in controller.Inv.GetAllItems())
                    {
                        string carriedLine = "  carries " + DescribeGear(carried);
                        Console.instance?.Print(carriedLine);
                        Jotunn.Logger.LogInfo("Innangard[pack]: " + carriedLine);
                    }
                    // Looks through chests that IsUsableSettlementStorage accepts for this
                    // resident and lists only armour pieces, shields, weapons, bows and tools;
                    // every other item type is skipped.
                    foreach (Container container in SceneObjectCache.Get<Container>(1f))
                    {
                        if (container == null || !controller.IsUsableSettlementStorage(container)
                            || container.GetInventory() == null)
                            continue;
                        foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
                        {
                            if (item == null || item.m_shared == null)
                                continue;
                            ItemDrop.ItemData.ItemType kind = item.m_shared.m_itemType;
                            if (kind != ItemDrop.ItemData.ItemType.Helmet
                                && kind != ItemDrop.ItemData.ItemType.Chest
                                && kind != ItemDrop.ItemData.ItemType.Legs
                                && kind != ItemDrop.ItemData.ItemType.Shoulder
                                && kind != ItemDrop.ItemData.ItemType.Shield
                                && kind != ItemDrop.ItemData.ItemType.OneHandedWeapon
                                && kind != ItemDrop.ItemData.ItemType.TwoHandedWeapon
                                && kind != ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft
                                && kind != ItemDrop.ItemData.ItemType.Bow
                                && kind != ItemDrop.ItemData.ItemType.Tool)
                                continue;
                            // Each chest line carries the chest's position rounded to whole
                            // metres.
                            UnityEngine.Vector3 where = container.transform.position;
                            string itemLine = "  chest " + where.x.ToString("0") + ","
                                + where.y.ToString("0") + "," + where.z.ToString("0")
                                + " holds " + DescribeGear(item);
                            Console.instance?.Print(itemLine);
                            Jotunn.Logger.LogInfo("Innangard[pack]: " + itemLine);
                        }
                    }
                    return;
                }
                Console.instance?.Print("Innangard: inn.navtest pack <resident name>");
                return;
            }

            // Whether a point is walkable ground, and at what height.
            if (args.Length >= 1 && args[0] == "ground")
            {
                // Requires exactly x y z. The loop stops at the first number that fails to parse.
                // The vector is built regardless, but an unparsed or implausible point only prints
                // the usage line.
                var numbers = new float[3];
                bool parsed = args.Length == 4;
                for (int i = 0; parsed && i < numbers.Length; i++)
                    parsed = float.TryParse(args[i + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out numbers[i]);
                var ground = new UnityEngine.Vector3(numbers[0], numbers[1], numbers[2]);
                if (!parsed || !SettlerAI.IsPlausibleNavigationTarget(ground))
                {
                    Console.instance?.Print(
                        "Innangard: inn.navtest ground x y z (finite world coordinates)");
                    return;
                }

                float height;
                // TestGround reports walkability and returns a height through its out parameter;
                // both are printed, so the height appears even when the point is not walkable.
                bool walkable = CivilPathPlanner.TestGround(ground, out height);
                string groundLine = "point=" + NavigationDiagnostics.V(ground)
                    + " walkable=" + walkable
                    + " height=" + NavigationDiagnostics.F(height);
                Console.instance?.Print("Ground: " + groundLine);
                NavigationDiagnostics.Event("ground-probe", groundLine);
                return;
            }

            // Ask the same path planner and physical line test used by a
            // resident, between a supplied pair of points.
            if (args.Length >= 1 && args[0] == "route")
            {
                // Requires exactly six numbers, start then target, parsed and checked as in the
                // ground branch.
                var numbers = new float[6];
                bool parsedRoute = args.Length == 7;
                for (int i = 0; parsedRoute && i < numbers.Length; i++)
                    parsedRoute = float.TryParse(args[i + 1], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out numbers[i]);
                var start = new UnityEngine.Vector3(numbers[0], numbers[1], numbers[2]);
                var target = new UnityEngine.Vector3(numbers[3], numbers[4], numbers[5]);
                if (!parsedRoute || !SettlerAI.IsPlausibleNavigationTarget(start)
                    || !SettlerAI.IsPlausibleNavigationTarget(target))
                {
                    Console.instance?.Print(
                        "Innangard: inn.navtest route x1 y1 z1 x2 y2 z2 (finite world coordinates)");
                    return;
                }
                // Three separate queries go into one line: HasRoute gives a yes or no for the
                // Humanoid agent, TryNavmeshRoute returns navmesh points, and TryBuildPath returns
                // the planner's own path under the label "navtest". Point counts and length are
                // read from the lists themselves, falling back to 0 or "none" when a list is null,
                // independently of the returned flags.
                bool directNavigation = CivilPathPlanner.HasRoute(start, target,
                    Pathfinding.AgentType.Humanoid);
                List<UnityEngine.Vector3> navmeshRouteForTest;
                bool directNavigationPath = CivilPathPlanner.TryNavmeshRoute(start, target,
                    Pathfinding.AgentType.Humanoid, out navmeshRouteForTest);
                List<UnityEngine.Vector3> route;
                bool physicalRoute = CivilPathPlanner.TryBuildPath(start, target, null,
                    "navtest", out route, true, 30f);
                float length = route != null ? CivilPathPlanner.PathLength(route, start) : 0f;
                string routeResult = "from=" + NavigationDiagnostics.V(start)
                    + " to=" + NavigationDiagnostics.V(target)
                    + " navmesh=" + directNavigation + " navmeshPath=" + directNavigationPath
                    + " navmeshPoints=" + (navmeshRouteForTest != null ? navmeshRouteForTest.Count : 0)
                    + " physical=" + physicalRoute
                    + " points=" + (route != null ? route.Count : 0)
                    + " length=" + NavigationDiagnostics.F(length)
                    + " ends=" + (route != null && route.Count > 0
                        ? NavigationDiagnostics.V(route[route.Count - 1]) : "none");
                Console.instance?.Print("Route: " + routeResult);
                NavigationDiagnostics.Event("route-probe", routeResult);
                return;
            }

            // Ask RouteTurn once whether one named resident can go straight
            // from one point to the next.
            if (args.Length >= 1 && args[0] == "segment")
            {
                // Here args[1] is the NPC name as a single word, unlike in pack and passage, and
                // the six numbers start at args[2], so exactly eight arguments are needed and a
                // name containing a space cannot be matched.
                var values = new float[6];
                bool parsed = args.Length == 8;
                for (int i = 0; parsed && i < values.Length; i++)
                    parsed = float.TryParse(args[i + 2], NumberStyles.Float,
                        CultureInfo.InvariantCulture, out values[i]);
                var from = new UnityEngine.Vector3(values[0], values[1], values[2]);
                var next = new UnityEngine.Vector3(values[3], values[4], values[5]);
                parsed = parsed && SettlerAI.IsPlausibleNavigationTarget(from)
                    && SettlerAI.IsPlausibleNavigationTarget(next);
                if (parsed)
                {
                    foreach (SettlerController controller in SettlerController.Instances)
                    {
                        // Only the first case-insensitive match is probed. Its Character component
                        // is passed as found; GetComponent gives null when it has none.
                        if (controller == null || !string.Equals(controller.PanelName,
                            args[1], StringComparison.OrdinalIgnoreCase))
                            continue;
                        UnityEngine.Collider blocker;
                        Character character = controller.GetComponent<Character>();
                        bool clear = RouteTurn.IsClear(character, from, next, out blocker);
                        // maxDistance=2 is fixed text in the output, not a value read from
                        // RouteTurn. The blocker is described only when the segment is not clear.
                        string result = "npc=" + NavigationDiagnostics.Q(controller.PanelName)
                            + " from=" + NavigationDiagnostics.V(from)
                            + " next=" + NavigationDiagnostics.V(next)
                            + " clear=" + clear + " maxDistance=2" + " blocker="
                            + (clear ? "none" : DoorPassage.Describe(blocker));
                        Console.instance?.Print("Turn: " + result);
                        NavigationDiagnostics.Event("turn-probe", result);
                        return;
                    }
                }
                // Reached on a wrong argument count, an unparsable or implausible point, or when
                // no loaded resident has that name.
                Console.instance?.Print(
                    "Innangard: inn.navtest segment NPC x y z x y z "
                    + "(loaded NPC, finite world coordinates)");
                return;
            }

            // Run the door passage probes of one named resident.
            if (args.Length >= 1 && args[0] == "passage")
            {
                // The rest of the line is the name; "passage" alone gives an empty name, which
                // matches only a resident whose panel name is empty.
                string passageName = args.Length > 1 ? string.Join(" ", args, 1,
                    args.Length - 1) : "";
                foreach (SettlerController controller in SettlerController.Instances)
                {
                    if (controller == null || !string.Equals(controller.PanelName,
                        passageName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    // A matching resident without SettlerAI ends the command with no output.
                    // Otherwise TestDoorPassages does the probing and any reporting.
                    SettlerAI ai = controller.GetComponent<SettlerAI>();
                    if (ai == null)
                        return;
                    ai.TestDoorPassages();
                    return;
                }
                Console.instance?.Print("Innangard: specify a loaded NPC name: inn.navtest passage Havard");
                return;
            }

            // Any other input is a label: all arguments joined, or "manual" when there are none.
            // "off" turns session logging off and stops. Any other label, "on" included, turns it
            // on and continues; for example "inn.navtest door stuck" records the label "door
            // stuck".
            string label = args.Length == 0 ? "manual" : string.Join(" ", args);
            NavigationDiagnostics.SessionEnabled =
                label != "off";
            if (label == "off")
            {
                Console.instance?.Print("Innangard: navigation test logging off for this session.");
                return;
            }

            NavigationDiagnostics.Tick();
            // The marker records the label with the local player's position, or "none" where there
            // is no local player, as on a dedicated server.
            NavigationDiagnostics.Event("marker",
                "label=" + NavigationDiagnostics.Q(label) + " playerPos="
                + (Player.m_localPlayer != null
                    ? NavigationDiagnostics.V(Player.m_localPlayer.transform.position)
                    : "none"));

            int queued = 0;
            // Each loaded resident with a SettlerAI is asked for a navigation snapshot; queued
            // counts the residents asked.
            foreach (SettlerController controller in SettlerController.Instances)
            {
                if (controller == null)
                    continue;
                SettlerAI ai = controller.GetComponent<SettlerAI>();
                if (ai == null)
                    continue;
                ai.ForceNavigationCapture();
                queued++;
            }

            Console.instance?.Print("Innangard: navigation marker '" + label + "'; queued snapshots for "
                + queued + " residents. Build navfix-20261013-claude-103");
        }
    }
}
