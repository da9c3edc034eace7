using System;
using System.Collections;
using System.Globalization;
using HarmonyLib;
using System.Linq;
using Innangard.Trade;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Entities;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace Innangard
{
    /// <summary>
    /// <c>inn.seatrade status|setup|inland|chart|send|pace|goto|ship|helm|archer|road|morning|moveto|
    /// collect|shipto|healtest|supply|awayrun <hours> [town]|awayminer <hours> [town]|
    /// utangard yes|no|now|doors|panel|map|place|unplace <prefab> [mp]|unplace <prefab> [r] [x z]</c>.
    /// Exercises the player land-sea-player trade - city A to B by land and sea - and reports what it sees.
    ///
    /// Every verb does something or asks something, so every verb is debug-only: an outside player does not
    /// get to build settlements, send goods, write a route, or move the ship.
    /// </summary>
    internal sealed class SeaTradeTestCommand : ConsoleCommand
    {
        /// <summary>
        /// The chest whose sorting window this command opened, or found already showing. Chest
        /// close clears it.
        /// </summary>
        private static Container _chestShown;
        /// <summary>
        /// True while a setup coroutine runs. It keeps a second setup from starting.
        /// </summary>
        private static bool _settingUp;

        public override string Name => "inn.seatrade";
        public override string Help =>
            "status|tier|frith|people <town>|who <name>|net|needs [town]|flows|ships <town>|survey <town>|panel|map|kitchen|away [town]|chest [close]|"
            + "route <name> <x> [y] <z> - read sea trade, the network and the kitchen; setup|inland|chart|send|pace|goto|ship|helm|"
            + "archer|road|morning|moveto|collect|shipto|healtest|supply|awayrun <hours> [town]|awayminer <hours> [town]|utangard yes|no|now|doors|"
            + "place <prefab> [mp]|unplace <prefab> [r] [x z] - change them. Every"
            + " verb needs inn.debug on";
        /// <summary>
        /// Hidden from the command list. It is not flagged as a cheat, so the debug gate in Run is
        /// what restricts it.
        /// </summary>
        public override bool IsSecret => true;
        public override bool IsCheat => false;

        /// <summary>One settlement from one town to another, by hand. For the days the surveyor's navigation
        /// around the water is the wrong road and there is no resident in the settlement to promote: you walk
        /// to the colonist, say <c>moveto Inland Cityplus Kitta</c>, and they are of the new town - breaking
        /// the bed and getting a new one across, the work of <see cref="Utangard.Move"/> but driven by the
        /// colonist's own name so it does not need a near-by stone to be found first. Debug only.</summary>
        private static void MoveTo(string[] args)
        {
            if (args.Length < 3) { Say("moveto <settlement> <name> [name...]"); return; }
            var to = FrithstoneRegistry.All()
                .FirstOrDefault(record => string.Equals(record.Name, args[1], StringComparison.OrdinalIgnoreCase));
            if (to == null) { Say($"no settlement {args[1]}"); return; }
            long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0;
            var wanted = new System.Collections.Generic.HashSet<string>(
                args.Skip(2), StringComparer.OrdinalIgnoreCase);
            foreach (ZDO resident in ZdoScan.All("Innangard_Settler", 0f))
            {
                string name = resident.GetString("inn_name", string.Empty);
                // Only residents owned by the local player move. Without a player, me is 0, so
                // only records whose inn_owner is 0 pass.
                if (resident.GetLong("inn_owner", 0L) != me) continue;
                // Each argument is removed from the set when it matches, so it moves at most one
                // resident: the first record with that name or that "user:id" id. A second
                // resident of the same name stays where it is, and whatever is left in the set is
                // reported as not found.
                if (!wanted.Remove($"{resident.m_uid.UserID}:{resident.m_uid.ID}")
                    && !wanted.Remove(name)) continue;
                // The stone being left is looked up from the recorded home. A record with no
                // inn_home falls back to where the resident stands now.
                Vector3 old = resident.GetVec3("inn_home", resident.GetPosition());
                Say($"{name}: {Utangard.Move(resident, to.Id, to.Position,
                    to.OwnerId, to.Name, Utangard.StoneAt(old), Utangard.Is(to.Id))}");
            }
            foreach (string name in wanted) Say($"{name}: not found");
        }
        private static void Route(string[] args)
        {
            Vector3 Ground(float x, float z)
            {
                // Without a zone system, the height is 0.
                float y = ZoneSystem.instance != null
                    ? ZoneSystem.instance.GetSolidHeight(new Vector3(x, 0f, z)) : 0f;
                return new Vector3(x, y, z);
            }

            Vector3 from, to;
            Transform fromTransform = null;
            var numbers = new float[args.Length];
            var parsed = new bool[args.Length];
            for (int numberIndex = 1; numberIndex < args.Length; numberIndex++)
                parsed[numberIndex] = Parse(args[numberIndex], out numbers[numberIndex]);

            // Index 0 is the verb, so only the arguments after it must parse.
            bool AllParsed() => parsed.Skip(1).All(value => value);
            // Seven arguments are two full x y z points, used as given. Five numeric ones are two
            // x z points, each set on the ground.
            if (args.Length == 7 && AllParsed())
            {
                from = new Vector3(numbers[1], numbers[2], numbers[3]);
                to = new Vector3(numbers[4], numbers[5], numbers[6]);
            }
            else if (args.Length == 5 && AllParsed()) { from = Ground(numbers[1], numbers[2]); to = Ground(numbers[3], numbers[4]); }
            else if ((args.Length == 4 || args.Length == 5) && args.Length > 1 && !parsed[1]
                && parsed.Skip(2).All(value => value))
            {
                float x = numbers[2];
                float z = numbers[args.Length - 1];
                // The start must be a loaded resident. A resident that exists only as a saved
                // record is not found here.
                var controller = SettlerController.Instances.FirstOrDefault(settler =>
                    settler != null && string.Equals(settler.PanelName, args[1], StringComparison.OrdinalIgnoreCase));
                if (controller == null) { Say($"route: no loaded resident {args[1]}"); return; }
                fromTransform = controller.transform;
                from = controller.transform.position;
                to = args.Length == 5 ? new Vector3(x, numbers[3], z) : Ground(x, z);
            }
            else { Say("route <name> <x> [y] <z> | route <x> <z> <x> <z> | route <x> <y> <z> <x> <y> <z>"); return; }

            foreach (string line in SettlerAI.InspectRoute(from, to, fromTransform)) Say("route: " + line);
        }
        /// <summary>The outpost network's own books: every outpost within reach and the dealings it runs.
        /// <c>Innangard.Trade.OutpostShip.Report</c> does the reading; this is only the talking.</summary>
        private static void NetReport()
        {
            Frithstone here = Here();
            FrithstoneRegistry.Record record = here != null ? FrithstoneRegistry.Find(here.PersistentId) : null;
            bool any = false;
            foreach (FrithstoneRegistry.Record candidate in FrithstoneRegistry.All())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(candidate.Id);
                // A registry entry whose record is gone, invalid or not an outpost is skipped.
                if (zdo == null || !zdo.IsValid() || !Utangard.Is(zdo)) continue;
                // Standing at an outpost limits the report to that outpost. Standing anywhere
                // else, including at an ordinary settlement, lists every outpost.
                if (record != null && Utangard.Is(record.Id) && record.Id != candidate.Id) continue;
                any = true;
                Say("net: " + OutpostShip.Report(candidate, zdo));
            }
            if (!any) Say("net: no outpost (Utangard) found");
        }
        /// <summary>The buyback, on its own: the outpost keeps the trade chest filled to what the ship
        /// may carry home. <see cref="OutpostShip.Consider"/> does the judging; this is only the talking.</summary>
        private static void Collect()
        {
            Frithstone here = Here();
            FrithstoneRegistry.Record record = here != null ? FrithstoneRegistry.Find(here.PersistentId) : null;
            ZDO zdo = record != null ? ZDOMan.instance.GetZDO(record.Id) : null;
            if (zdo == null || !Utangard.Is(zdo)) { Say("collect: stand at an outpost (Utangard)"); return; }
            Say("collect: " + OutpostShip.Consider(record, zdo, force: true));
        }
        /// <summary>How the game's doors sort into doors and windows: every Door prefab the client holds,
        /// classified by name, and - with a player standing somewhere - the doors within 60 m of her with
        /// their solid height and whether the residents' list holds them. <c>Innangard.Trade.DoorKind</c>
        /// is the rule; this is only the talking.</summary>
        private static void Doors()
        {
            if (ZNetScene.instance == null) return;
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null || prefab.GetComponent<Door>() == null) continue;
                Say($"doors: prefab {prefab.name} - window by name: {DoorKind.NamedWindow(prefab.name)}");
            }
            Player me = Player.m_localPlayer;
            if (me == null) return;
            foreach (Door door in Object.FindObjectsByType<Door>(FindObjectsSortMode.None))
            {
                if (door == null || Vector3.Distance(door.transform.position, me.transform.position) > 60f) continue;
                Say($"doors: standing {Utils.GetPrefabName(door.gameObject)} at {door.transform.position} - window: {DoorKind.IsWindow(door)}, "
                    + $"solid height {DoorKind.SolidHeight(door):0.00} m, in the residents' list: "
                    + $"{SceneObjectCache.Get<Door>(1.0f).Contains(door)}");
            }
        }
        /// <summary>Place a prefab four metres in front of the player, turned to the nearest quarter, and
        /// named to her. With <c>mp</c> it is handed to <c>MidgardPlus.Content.Plans.Mark</c> as a pretend
        /// build, when that mod is loaded.</summary>
        private static void Place(string[] args)
        {
            Player me = Player.m_localPlayer;
            GameObject prefab = args.Length > 1 && ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(args[1]) : null;
            if (me == null || prefab == null) { Say("place <prefab> [mp] - no such prefab or no player"); return; }
            Vector3 at = me.transform.position + me.transform.forward * 4f;
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(at, out float y)) at.y = y;
            // The yaw is snapped to the nearest quarter turn. For example, 130° gives 1.44, which
            // rounds to 1 and so 90°. Mathf.Round takes an exact half to the even number, so 135°
            // goes to 180° and 45° goes to 0°.
            Quaternion rotation = Quaternion.Euler(0f, Mathf.Round(me.transform.eulerAngles.y / 90f) * 90f, 0f);
            GameObject instance = Object.Instantiate(prefab, at, rotation);
            Piece piece = instance.GetComponent<Piece>();
            piece?.SetCreator(me.GetPlayerID(), Splatform.PlatformUserID.None);
            if (args.Length > 2 && args[2].ToLowerInvariant() == "mp")
            {
                // Plans.Mark, found by name so there is no assembly reference to keep.
                var mark = AccessTools.Method("MidgardPlus.Content.Plans:Mark", new[] { typeof(Piece) });
                if (mark == null || piece == null) Say("place: MidgardPlus is not loaded or the piece has no Piece; placed as a normal piece");
                else mark.Invoke(null, new object[] { piece });
            }

            ZDO zdo = instance.GetComponent<ZNetView>()?.GetZDO();
            // MP_Plan is read back to show whether the mark took. It is false for a normal piece
            // or one without a ZNetView.
            Say($"place: {prefab.name} at {at} (MP_Plan {zdo != null && zdo.GetBool("MP_Plan", false)})");
        }

        /// <summary>Take pretend builds away again - by prefab name and radius around the player, so a
        /// blueprint test leaves one front gate, not a fence of ghosts.</summary>
        private static void Unplace(string[] args)
        {
            Player me = Player.m_localPlayer;
            if (me == null || args.Length < 2 || ZNetScene.instance == null) { Say("unplace <prefab> [radius]"); return; }
            // With no radius, or one that does not parse, 20 m is used.
            float radius = args.Length > 2 && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float meters) ? meters : 20f;
            Vector3 around = me.transform.position;
            // The centre moves only when both x and z parse. Its y is left at 0, which the
            // horizontal distance below ignores.
            if (args.Length > 4 && float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float ax)
                && float.TryParse(args[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float az))
                around = new Vector3(ax, 0f, az);
            int taken = 0;
            foreach (ZNetView view in Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) continue;
                if (Utils.GetPrefabName(view.gameObject) != args[1]) continue;
                if (Utils.DistanceXZ(view.transform.position, around) > radius) continue;
                // Ownership is claimed first so that destroying the object also removes its
                // networked record, not only this client's instance of it.
                view.ClaimOwnership();
                ZNetScene.instance.Destroy(view.gameObject);
                taken++;
            }
            Say($"unplace: took {taken} {args[1]} away");
        }
        private static void Say(string line)
        {
            Console.instance?.Print(line);
            Jotunn.Logger.LogInfo($"Innangard[seatest]: {line}");
        }
        public override void Run(string[] args)
        {
            // With no arguments the verb is status. An unknown verb also falls through to the
            // status report.
            string verb = args.Length > 0 ? args[0].ToLowerInvariant() : "status";
            // The arguments after the verb, joined by single spaces, so a multi-word town name
            // arrives whole.
            string rest = args.Length > 1 ? string.Join(" ", args, 1, args.Length - 1) : string.Empty;
            // Every verb, including the read-only ones, passes this gate first.
            if (!DebugCommand.Allowed($"{Name} {verb}")) return;
            switch (verb)
            {
                case "setup": Setup(); break;
                case "away": Away(rest, false); break;
                case "awayrun": Away(rest, true); break;
                case "awayminer": Away(rest, true, standIn: true); break;
                case "chart": Chart(rest); break;
                case "send": Send(rest); break;
                case "pace":
                    // Test hook, not a player option: voyages and caravans both run at this multiple.
                    if (float.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out float pace) && pace > 0f)
                    { SeaVoyage.TestPace = pace; Caravan.TestPace = pace; }
                    Say($"voyages and caravans run at {SeaVoyage.TestPace:0.##}x");
                    break;
                case "panel":
                {
                    // `panel [index]` opens the stone's screen on a tab by number, else on the trade tab;
                    // `panel bottom` also scrolls what is shown to the bottom.
                    Frithstone myStone = Here();
                    if (myStone == null) { Say("no settlement here"); break; }
                    // A number picks the tab by index. Anything else, "bottom" included, opens the
                    // trade tab.
                    if (int.TryParse(rest, out int tab)) UI.InnangardGui.ShowTabAt(myStone, tab);
                    else UI.InnangardGui.ShowTab<UI.TradeTab>(myStone);
                    if (rest == "bottom") InnangardPlugin.Instance.StartCoroutine(ScrollDown());
                    Say(int.TryParse(rest, out int index)
                        ? $"opened tab {index} of {SettlementName.Of(myStone)}"
                        : "opened the trade screen of " + SettlementName.Of(myStone));
                    break;
                }
                case "close": UI.InnangardGui.CloseIfOpen(); break;
                case "goto":
                    if (args.Length >= 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float gx)
                        && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float gz))
                        Teleport(new Vector3(gx, 0f, gz));
                    break;
                case "ship": ToTheShip(); break;
                case "helm": TryTheHelm(); break;
                case "inland": Inland(); break;
                case "archer": // `archer [prefab] [max metres]` - the next enemy spawned there gets the pack's bow
                {
                    string aimedAt = args.Length > 1 ? args[1] : "Greydwarf";
                    float limit = 60f;
                    // A failed parse leaves limit at 0, which the clamp lifts to 10 m. Every value
                    // ends up between 10 and 300 m.
                    if (args.Length > 2) float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out limit);
                    ArcherFieldTest.Run(aimedAt, Mathf.Clamp(limit, 10f, 300f));
                    break;
                }
                case "road": Road(rest); break;
                case "map": // `map X Z` shows a point on the map so a screenshot shows where a road is; `map` alone goes back to the small map
                    if (Minimap.instance != null)
                    {
                        if (args.Length >= 3 && float.TryParse(args[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float mx)
                            && float.TryParse(args[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float mz))
                        { Minimap.instance.ShowPointOnMap(new Vector3(mx, 0f, mz)); Say($"map: showing {mx:0}, {mz:0}"); }
                        else { Minimap.instance.SetMapMode(Minimap.MapMode.Small); Say("map: closed"); }
                    }
                    break;
                case "frith":
                    foreach (FrithstoneRegistry.Record frith in FrithstoneRegistry.All())
                    {
                        if (!Utangard.Is(frith.Id) || ZDOMan.instance == null) continue;
                        ZDO zdo = ZDOMan.instance.GetZDO(frith.Id);
                        float mood = UtangardCrew.Mood(frith);
                        int food = Utangard.FoodHeld(frith, zdo);
                        int breaks = UtangardCrew.BreaksIn(zdo);
                        // NaN mood means nobody is home, and then neither starving nor miserable
                        // can be true. Starving needs mood under 50 and no food at all.
                        bool starving = !float.IsNaN(mood) && mood < 50f && food == 0;
                        Say($"frith: {frith.Name} mood {(float.IsNaN(mood) ? "nobody home" : mood.ToString("0"))}, "
                            + $"food {food}, starving {starving}, miserable {!float.IsNaN(mood) && mood < 25f}, "
                            + (breaks >= 0 ? $"breaks in {breaks}s" : "not under strain"));
                    }
                    break;
                case "people":
                {
                    // Every resident record of the named town.
                    var myStone = Named(rest);
                    if (myStone == null) { Say($"people: no settlement '{rest}'"); break; }
                    var owned = Utangard.PeopleOf(myStone);
                    Say($"people: {owned.Count} record(s) at {myStone.Name}");
                    foreach (ZDO zdo in owned)
                    {
                        bool loaded = ZNetScene.instance != null && ZNetScene.instance.FindInstance(zdo.m_uid) != null;
                        Say($"  {zdo.GetString("inn_name", "?")} {zdo.m_uid} {(SettlerRole)zdo.GetInt("inn_role")} "
                            + $"pos {zdo.GetPosition():F0} respawning {zdo.GetBool("inn_respawning", false)} "
                            + $"away {zdo.GetInt("inn_away_kind")} caravan {zdo.GetZDOID("inn_caravan_of")} loaded {loaded}");
                    }
                    break;
                }
                case "morning":
                    if (EnvMan.instance != null) { EnvMan.instance.SkipToMorning(); Say("morning: skipping to morning"); }
                    break;
                case "ghosttest":
                {
                    // Whether the hammer can reach a pretend build: a pretend build that no ray can reach -
                    // its parts all non-colliding - has no way in through the hammer, and this says so.
                    Player me = Player.m_localPlayer;
                    if (me == null) break;
                    int hitMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                        "piece_nonsolid", "character", "character_net", "character_ghost", "hitbox",
                        "character_noenv", "vehicle");
                    int n = 0;
                    foreach (var piece in Innangard.Blueprints.PlanPiece.Instances)
                    {
                        if (piece == null) continue;
                        float radius;
                        // A radius that parses limits the range; otherwise the range is 40 m.
                        if (Vector3.Distance(piece.transform.position, me.transform.position) > (float.TryParse(rest, out radius) ? radius : 40f)) continue;
                        n++;
                        Collider main = piece.GetComponentInChildren<Collider>();
                        if (main == null) { Say($"ghosttest: {piece.name} has no collider"); continue; }
                        // What a blow hits - a sphere cast on the layer mask, triggers ignored - and what the
                        // plain hover ray finds.
                        Bounds bounds = main.bounds;
                        Vector3 center = bounds.center;
                        Vector3 target = center + Vector3.up * 0.2f;
                        // The ray starts 3 m from a point 0.2 m above the centre, on the player's
                        // side. A 6 m cast therefore reaches past the piece.
                        Vector3 from = target - (center - me.transform.position).normalized * 3f;
                        Vector3 dir = (center - from).normalized;
                        bool hit = false;
                        // A blow is modelled as a 0.3 m sphere on the listed layers with triggers
                        // ignored. The hover ray below uses every layer and the default trigger
                        // handling, so the two can disagree.
                        foreach (var raycast in Physics.SphereCastAll(from, 0.3f, dir, 6f, hitMask, QueryTriggerInteraction.Ignore))
                            hit |= raycast.collider != null && raycast.collider.GetComponentInParent<Innangard.Blueprints.PlanPiece>() == piece;
                        bool hover = false;
                        foreach (var raycast in Physics.RaycastAll(from, dir, 6f))
                            hover |= raycast.collider != null && raycast.collider.GetComponentInParent<Innangard.Blueprints.PlanPiece>() == piece;
                        Say($"ghosttest: {piece.name} - a blow hits it: {hit}; the hover ray finds it: {hover}; "
                            + $"trigger {main.isTrigger}");
                    }
                    Say($"ghosttest: {n} ghost(s) in range");
                    break;
                }
                case "ships":
                {
                    // `ships <town>` - what is where this outpost looks for a berth, and why, for every hull
                    // within scanning distance.
                    var myStone = Named(rest);
                    if (myStone == null) { Say($"ships: no settlement '{rest}'"); break; }
                    var detail = Innangard.Trade.Harbour.Explain(myStone.Position, 400f);
                    Say($"ships: {detail.Count} hull(s) within 400 m of {myStone.Name}");
                    foreach (string line in detail) Say("  " + line);
                    break;
                }
                case "survey":
                {
                    // Survey without building anything. `survey <town>` for the way to the named town.
                    Frithstone from = Here();
                    var aim = Named(rest);
                    // Only one survey runs at a time, so a running one also refuses this verb.
                    if (from == null || aim == null || RouteSurveyor.Working)
                    { Say("survey: stand at a settlement and name another ('" + rest + "')"); break; }
                    Say("survey: " + SettlementName.Of(from) + " -> " + aim.Name + "...");
                    RouteSurveyor.Begin(from, from.transform.position, aim.Position,
                        SettlementName.Of(from), aim.Name,
                        survey => {
                            Say($"survey: {survey.Result}, {survey.Length:0}m, {survey.Points.Count} points, "
                                + $"refused built={survey.RefusedBuilt} no-build={survey.RefusedNoBuild} "
                                + $"water={survey.RefusedWater} mountain={survey.RefusedMountain}");
                            if (survey.Points.Count > 0)
                                Say($"survey: starts {survey.Points[0]:F0}, ends {survey.Points[survey.Points.Count - 1]:F0}");
                        });
                    break;
                }
                case "supply": Supply(args); break;
                // The settlement's buying intent as last counted, with what its trade chest holds. Town named
                // or own stone.
                case "needs":
                    Needs(rest);
                    break;
                // The kitchen of the settlement the player stands at, read through a loaded resident.
                case "kitchen":
                    Kitchen();
                    break;
                // The chest-sort plan of the stone the player stands on: `chestplan` reports it, `all` adds
                // every stone, `apply` applies it now.
                case "chestplan":
                {
                    Frithstone here = Here();
                    if (rest.Trim().ToLowerInvariant() == "apply")
                    {
                        Say("chestplan: " + (here == null ? "stand in a settlement"
                            : ChestPlan.ApplyNow(here, full: false)));
                        break;
                    }
                    foreach (string line in ChestPlan.Report(here, rest.Trim().ToLowerInvariant() == "all"))
                        Say(line);
                    break;
                }
                // `chest [close]` - open the sorting window on a settlement chest found to hand, so the
                // walkthrough can narrate what the player reads instead of driving the panel blind. `close`
                // shuts the window this command opened.
                case "chest":
                    Chest(rest);
                    break;
                case "flows": Flows(rest); break;
                case "tier": Tier(); break;
                case "shot": // a screenshot named by the caller, for the sequence of a walkthrough
                {
                    string frame = System.IO.Path.Combine(
                        UnityEngine.Application.persistentDataPath, "inn_shot_" + (rest.Length > 0 ? rest : "now") + ".png");
                    ScreenCapture.CaptureScreenshot(frame);
                    Say("shot: " + frame);
                    break;
                }
                case "who": // every record of a named resident, because a duplicate is the failure to see
                {
                    foreach (ZDO zdo in ZdoScan.AllNow("Innangard_Settler", 0f))
                    {
                        if (!string.Equals(zdo.GetString("inn_name", string.Empty), rest,
                                StringComparison.OrdinalIgnoreCase)) continue;
                        var persistence = SettlerPersistence.Of(zdo);
                        var home = Utangard.StoneAt(zdo.GetVec3("inn_home", Vector3.zero));
                        bool loaded = SettlerController.Instances.Any(live => live != null && live.PersistentId == zdo.m_uid);
                        Say($"{rest} {zdo.m_uid} valid {zdo.IsValid()} home {(home != null ? home.Name : "-")} pos {zdo.GetPosition():F0} "
                            + $"respawning {persistence.Respawning} away {zdo.GetInt("inn_away_kind")} "
                            + $"role {(SettlerRole)zdo.GetInt("inn_role")} from {Utangard.FromOf(zdo)} loaded {loaded} owner {zdo.GetOwner()}");
                    }
                    break;
                }
                case "healtest": // the mend, made to happen: mark a resident assigned to a caravan that never was,
                    // then run the mend and say whether it found the real road again.
                    foreach (ZDO zdo in ZdoScan.AllNow("Innangard_Settler", 0f))
                    {
                        if (!string.Equals(zdo.GetString("inn_name", string.Empty), rest, StringComparison.OrdinalIgnoreCase)) continue;
                        // Only a resident with no caravan is used, so the test never overwrites a
                        // real assignment.
                        if (zdo.GetZDOID("inn_caravan_of") != ZDOID.None) continue; // already somebody's, leave it
                        // The record must be taken over before it is written. A resident that
                        // cannot be taken is skipped, and if none is left the verb ends without a
                        // word.
                        if (!Ownership.TakeAbandoned(zdo)) continue;
                        var home = Utangard.StoneAt(zdo.GetVec3("inn_home", Vector3.zero));
                        var route = home != null ? TradeRoute.From(home.Id).FirstOrDefault() : null;
                        if (route == null) { Say($"healtest: {rest} has no road from home"); return; }
                        // A made-up caravan id is written, together with the key of the resident's
                        // real first road, so Heal has a stale assignment to repair. Both fields
                        // are cleared again afterwards, leaving the resident as unassigned as it
                        // was found.
                        zdo.Set("inn_caravan_of", new ZDOID(123456789L, 4242u));
                        zdo.Set("inn_caravan_of_key", CaravanCrew.KeyOf(route));
                        ZDOID resolved = CaravanCrew.Heal(zdo);
                        Say($"healtest: {rest} stale 123456789:4242 -> {resolved} (route {route.Id}, key {CaravanCrew.KeyOf(route)}) "
                            + (resolved == route.Id ? "MENDED" : "NOT mended"));
                        zdo.Set("inn_caravan_of", ZDOID.None);
                        zdo.Set("inn_caravan_of_key", string.Empty);
                        // Only the first usable resident of that name is tested.
                        return;
                    }
                    break;
                case "route": // `route <name> <x> [y] <z>` or `route <x> <z> <x2> <z2>` or full - what it costs and why
                    Route(args);
                    break;
                case "moveto": MoveTo(args); break;
                case "utangard": // the three outposts state, this one's rank, and the hands on a decision
                    UtangardTest(rest);
                    break;
                case "net": // the outposts, their connections and how the barter runs between them
                    NetReport();
                    break;
                case "collect": // the buyback, on demand: fill the trade chest for the ship to come
                    Collect();
                    break;
                case "doors":
                    Doors();
                    break;
                case "place":
                    Place(args);
                    break;
                case "unplace":
                    Unplace(args);
                    break;
                case "shipto":
                {
                    Frithstone myStone = Here();
                    FrithstoneRegistry.Record to = Named(rest);
                    if (myStone == null || to == null) { Say("shipto: stand at a settlement and name another ('" + rest + "' not found)"); break; }
                    Say("shipto: " + Shipment.Send(myStone, to.Id, out bool shipWarning) + (shipWarning ? " (warning)" : string.Empty));
                    break;
                }
                default: Status(); break;
            }
        }

        /// <summary>Scroll everything on the opened screen down a couple of frames from now - a scroll rect only
        /// takes the move once its children have been laid out, and the open and the view swap both rebuild the
        /// tab below this command's fingers.</summary>
        private static IEnumerator ScrollDown()
        {
            // Two frames are waited out because the open and the tab swap each rebuild the layout.
            // A scroll set before that is overwritten.
            yield return null;
            yield return null;
            foreach (ScrollRect rect in Object.FindObjectsByType<ScrollRect>(FindObjectsSortMode.None))
            {
                for (Transform above = rect.transform; above != null; above = above.parent)
                {
                    // A scroll rect is moved only when some ancestor, or the rect itself, is named
                    // inn_panel_tab…, so the game's own scroll views are left alone. The break
                    // stops at the first such ancestor.
                    if (!rect.isActiveAndEnabled || !above.name.StartsWith("inn_panel_tab")) continue;
                    rect.verticalNormalizedPosition = 0f;
                    break;
                }
            }
        }

        /// <summary>The ladder this town is on - Utangard rank or settlement tier - and what lifts it to the
        /// next rung.</summary>
        private static void Tier()
        {
            Frithstone foundation = Here();
            if (foundation == null) { Say("tier: stand at a settlement"); return; }
            if (Utangard.Is(foundation.LedgerZdo))
            {
                int rank = UtangardRank.Of(foundation.LedgerZdo);
                Say($"tier: {SettlementName.Of(foundation)} is a Utangard of rank {rank} of {UtangardRank.Highest} "
                    + $"({Localization.instance.Localize(UtangardRank.NameKey(rank))}); expedition finds "
                    + $"+{UtangardRank.HaulBonusPercent(rank)}%, trips home so far {UtangardRank.TripsOf(foundation.LedgerZdo)}");
                // Rank 3 is the top for an outpost, so nothing further is listed there.
                if (rank < 3)
                    foreach (var check in UtangardRank.Needs(foundation, rank + 1))
                        Say($"  {(check.Met ? "met" : "MISSING")}: {check.Text}");
                return;
            }

            int ledgerTier = SettlementTier.Of(foundation.LedgerZdo);
            Say($"tier: {SettlementName.Of(foundation)} is rank {ledgerTier} "
                + $"({Localization.instance.Localize(SettlementTier.NameKey(ledgerTier))}); "
                + $"caravan crew {SettlementTier.CaravanCrew(ledgerTier)}, extra pack animals {SettlementTier.ExtraPackAnimals(ledgerTier)}");
            // Tier 4 is the top for a settlement, so no further needs are listed.
            if (ledgerTier >= 4) return;
            foreach (var check in SettlementTier.Needs(foundation, ledgerTier + 1))
                Say($"  {(check.Met ? "met" : "MISSING")}: {check.Text}");
        }
        /// <summary>`inn.seatrade utangard yes` decides the current state's <em>primary</em> question, the way a
        /// player does at the table.</summary>
        private static void UtangardTest(string rest)
        {
            Frithstone here = Here();
            if (here == null || here.LedgerZdo == null) { Say("utangard: stand at a settlement"); return; }
            ZDO self = here.LedgerZdo;
            if (rest == "yes" || rest == "no") Say($"utangard: decide {rest} -> {Utangard.Decide(here, rest == "yes")}");
            else if (rest == "now" && self.GetLong("inn_exp_back", 0L) > 0) // move the estimate to now, so the next tick decides the way a timer would
            { self.Set("inn_exp_back", DateTime.UtcNow.Ticks); Say("utangard: the party out will be resolved on the next round"); }
            // The state report follows every form of the verb, after any decision or time shift.
            var rule = Utangard.RuleAt(here.transform.position);
            Say($"utangard: {SettlementName.Of(here)} state {Utangard.StateOf(self)}, biome rule "
                + (rule == null ? "none" : $"{rule.Biome} tier {rule.Tier} level {rule.Level} boss {rule.BossKey} "
                    + $"(defeated {ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(rule.BossKey)})"));
            Say($"  land: {Utangard.SurroundingsLine(here.transform.position)}");
            Say($"  expeditions: {Utangard.ExpeditionLine(self)}");
            string last = Utangard.LastLine(self);
            Say("  last: " + (last.Length > 0 ? last : "-"));
            foreach (SettlerController resident in here.Residents())
            {
                ZDO zdo = resident._nview.GetZDO();
                Say($"  {resident.PanelName} {resident.Role} trade {SettlerSkills.Level(zdo, resident.Role)} "
                    + $"combat {SettlerSkills.Level(zdo, "inn_skill_combat")} wounded {Utangard.Wounded(zdo)} "
                    + $"away {resident.IsRespawning} ({zdo.GetInt("inn_away_kind")})");
            }
        }
        /// <summary>`inn.seatrade away [town]` states where that town's own sailors and miner are, per the
        /// same read the running paths make; `away <hours> [town]` additionally detaches any who should be
        /// away but are not - the verb a walkthrough uses to bring a skipped day's sufferings into the books
        /// before it reads them.</summary>
        private static void Away(string rest, bool run, bool standIn = false)
        {
            // The hours lead; the town, or none to mean this stone, trails them.
            double hours = 0;
            if (run)
            {
                var parts = rest.Trim().Split(new[] { ' ' }, 2);
                // The hours must be a positive number. The split keeps at most two parts, so
                // everything after the hours is the town name, spaces included.
                if (!double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out hours) || hours <= 0)
                { Say("awayrun: say how many hours of the game's day, then the town (or stand in it)"); return; }
                rest = parts.Length > 1 ? parts[1] : string.Empty;
            }
            FrithstoneRegistry.Record town = null;
            // An empty town means the stone the player stands at.
            if (rest.Trim().Length > 0) town = Named(rest);
            else { Frithstone here = Here(); if (here != null) town = FrithstoneRegistry.Find(here.PersistentId); }
            if (town == null) { Say($"away: stand at a settlement or name one ('{rest}' not found)"); return; }
            // Plain away passes no hours (0) and only describes. Awayrun and awayminer act for the
            // given hours.
            foreach (string line in standIn ? AwayTown.StandInMiner(town, hours)
                : run ? AwayTown.RunNow(town, hours) : AwayTown.Describe(town)) Say("away: " + line);
        }
        /// <summary>`needs [town]` - the buying intent the balancing service settled, with the counts behind
        /// it and then the actual offer the settlement's own trade chest holds toward the rest of the net.</summary>
        private static void Needs(string rest)
        {
            FrithstoneRegistry.Record record = null;
            if (rest.Trim().Length > 0) record = Named(rest);
            else { Frithstone here = Here(); if (here != null) record = FrithstoneRegistry.Find(here.PersistentId); }
            ZDO ledger = record != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(record.Id) : null;
            if (ledger == null) { Say($"needs: stand at a settlement or name one ('{rest}' not found)"); return; }
            NetNeeds.Snap snap = NetNeeds.Read(ledger);
            if (!snap.Exists) { Say($"needs: {record.Name} has not counted yet (it counts every half minute while somebody is there)"); return; }
            Say($"needs: {record.Name}, counted {NetNeeds.Age(ledger)}s ago, {snap.Pop} residents, outpost {Utangard.Is(ledger)}");
            foreach (StockCategories.Kind kind in StockCategories.Order)
            {
                var line = NetNeeds.Of(ledger, kind);
                // A kind with nothing held, nothing needed and nothing in the trade chest is left
                // out of the list.
                if (line.Held == 0 && line.Need == 0 && snap.DockOf(kind) == 0) continue;
                Say($"  {kind,-10} held {line.Held,5}  need {line.Need,5}  spare {line.Spare,5}  "
                    + $"in trade chest {snap.DockOf(kind),5}  ready {line.Shareable,5}  mode {NetMode.Get(ledger, kind)}  "
                    + "[" + NetNeeds.Why(ledger, kind) + "]");
            }
            var offer = RemoteDock.Offer(record, landedToo: true);
            Say("  trade chest now: " + (offer.Count == 0 ? "empty" : TradeGoods.Write(offer)));
        }
        /// <summary>`kitchen` - what the cook of the settlement the player stands at reads of the stores, or
        /// any loaded resident when there is no cook.</summary>
        private static void Kitchen()
        {
            Frithstone here = Here();
            if (here == null) { Say("kitchen: stand at a settlement"); return; }
            var residents = here.Residents();
            // Prefers the cook. Otherwise any valid loaded resident reads the stores.
            var cook = residents.FirstOrDefault(each => each != null && each.IsValidSettler && each.Role == SettlerRole.Cook)
                       ?? residents.FirstOrDefault(each => each != null && each.IsValidSettler);
            if (cook == null) { Say($"kitchen: nobody of {SettlementName.Of(here)} is loaded to read the stores through"); return; }
            Say($"kitchen: {SettlementName.Of(here)}, {residents.Count} resident(s) loaded");
            foreach (string line in Jobs.CookJob.KitchenReport(cook, residents)) Say("  " + line);
        }

        /// <summary>`chest [close]` - the sorting window on the nearest chest within 12 m the player may set,
        /// and inside the settlement's footprint when she stands at one, so a walkthrough shows the player's
        /// panel instead of being explained around. `close` toggles the same window shut.</summary>
        private static void Chest(string rest)
        {
            Player me = Player.m_localPlayer;
            if (me == null) return;
            if (rest.Trim().ToLowerInvariant() == "close")
            {
                if (_chestShown != null && SortWindowShows(_chestShown))
                {
                    ChestSortPanel.Toggle(_chestShown);
                    Say("chest: closed");
                }
                else Say("chest: no sorting window opened by this command is showing");
                // Cleared whether or not anything was shut, so a later close never acts on a chest
                // from an earlier open.
                _chestShown = null;
                return;
            }
            Frithstone town = Here();
            Container nearest = null;
            // This is the search limit and, after the loop, the distance of the chest found. A
            // chest exactly 12 m away still counts.
            float distance = 12f;
            foreach (Container each in SceneObjectCache.Get<Container>(1f))
            {
                if (each == null || !each.gameObject.activeInHierarchy) continue;
                if (!ChestSortRules.CanConfigure(each, me.GetPlayerID(), openHere: false)) continue;
                // Standing in a settlement limits the search to chests within its footprint plus
                // an 18 m margin. Away from one, any chest the player may configure counts.
                if (town != null && !town.CoversPoint(each.transform.position, minimumRadius: 18f)) continue;
                float gap = Vector3.Distance(each.transform.position, me.transform.position);
                if (gap > distance) continue;
                distance = gap;
                nearest = each;
            }
            if (nearest == null) { Say("chest: no settlement chest the player may set within 12 m"); return; }
            // The window is already on this chest, so toggling would shut it. It is only recorded,
            // so that chest close can shut it later.
            if (SortWindowShows(nearest)) { Say("chest: the sorting window is already showing that chest"); _chestShown = nearest; return; }
            ChestSortPanel.Toggle(nearest);
            _chestShown = nearest;
            string label = ChestSortRules.LabelOf(nearest);
            Say($"chest: opened the sorting window on {Utils.GetPrefabName(nearest.gameObject)} at "
                + $"{nearest.transform.position.x:0},{nearest.transform.position.z:0}, {distance:0.0} m away"
                + (string.IsNullOrEmpty(label) ? "" : $", named \"{label}\""));
        }

        /// <summary>Whether the open sorting window holds this chest, read through reflection. False when the
        /// window is closed or not reflectable at all.</summary>
        private static bool SortWindowShows(Container chest)
        {
            const System.Reflection.BindingFlags all = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static
                | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;
            // The open panel and its chest are read from the private fields _instance (static) and
            // _container by name. If either is renamed, this returns false, and chest close
            // reports that nothing is showing.
            object panel = typeof(ChestSortPanel)
                .GetField("_instance", all)
                ?.GetValue(null);
            var holder = panel == null ? null : typeof(ChestSortPanel)
                .GetField("_container", all)
                ?.GetValue(panel);
            // Reference equality: the window must hold this very Container, not merely one of the
            // same prefab.
            return holder != null && holder == (object)chest;
        }

        /// <summary>`flows` - the last round's dealings and what each outpost still offers and is still owed,
        /// or `flows now` to run the round again rather than wait for the next heartbeat.</summary>
        private static void Flows(string rest)
        {
            if (rest.Trim() == "now") { NetBalance.RunNow(); Say("flows: the network balances on the next frame; run `flows` again after a moment"); return; }
            Say($"flows: last round {NetBalance.ReportAt}s on the world clock, {NetBalance.Report.Count} line(s)");
            foreach (string line in NetBalance.Report) Say("  " + line);
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                foreach (var (to, amount) in Shipment.Waiting(record.Id))
                    Say($"  waiting at {record.Name}: {amount} goods for {to}");
        }
        /// <summary>The settlement stone within 200 m of the player, or null to say none is there.</summary>
        private static Frithstone Here()
        {
            Player me = Player.m_localPlayer;
            if (me == null) return null;
            Frithstone best = null;
            float bestDistance = 200f;
            foreach (Frithstone found in Object.FindObjectsByType<Frithstone>(FindObjectsSortMode.None))
            {
                float away = Utils.DistanceXZ(found.transform.position, me.transform.position);
                // Picks the nearest stone by horizontal distance, strictly under 200 m. Returns
                // null when there is none.
                if (away < bestDistance) { bestDistance = away; best = found; }
            }
            return best;
        }

        private static FrithstoneRegistry.Record Named(string name)
        {
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                if (string.Equals(record.Name, name.Trim(), StringComparison.OrdinalIgnoreCase)) return record;
            return null;
        }

        private static void Status()
        {
            Player player = Player.m_localPlayer;
            Vector3 pos = player != null ? player.transform.position : Vector3.zero;
            Say($"player at {pos.x:0}, {pos.y:0}, {pos.z:0}; voyages at {SeaVoyage.TestPace:0.##}x");
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                Vector3 harbour = SeaSurveyor.HarbourNear(record.Position);
                Say($"settlement '{record.Name}' at {record.Position.x:0}, {record.Position.z:0} "
                    + $"({Utils.DistanceXZ(pos, record.Position):0}m away) dock={TradeChest.Somewhere(record.Id)} "
                    + (harbour != Vector3.zero ? $"harbour {harbour.x:0}, {harbour.z:0}" : "no harbour"));
            }
            foreach (Frithstone here in Object.FindObjectsByType<Frithstone>(FindObjectsSortMode.None))
                foreach (Container chest in TradeChest.Of(here))
                {
                    var counts = new System.Collections.Generic.Dictionary<string, int>();
                    foreach (ItemDrop.ItemData item in chest.GetInventory().GetAllItems())
                    {
                        // Items are grouped by drop prefab name, or by shared name when there is
                        // no prefab, and their stacks summed.
                        string key = item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared.m_name;
                        counts.TryGetValue(key, out int already);
                        counts[key] = already + item.m_stack;
                    }
                    Say($"  trade chest of '{SettlementName.Of(here)}': {TradeGoods.Total(counts)} goods "
                        + $"({string.Join(", ", counts.Select(pair => pair.Key + " " + pair.Value))})");
                }
            Frithstone there = Here();
            if (there != null)
                foreach (Ship ship in Harbour.ShipsOf(there))
                    Say($"  ship {Utils.GetPrefabName(ship.gameObject)} at {ship.transform.position.x:0}, "
                        + $"{ship.transform.position.z:0} slots={Harbour.Slots(ship)} capacity={Harbour.Capacity(ship)} "
                        + $"free={Harbour.Free(ship)} kinematic={ship.m_body != null && ship.m_body.isKinematic}");
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
                foreach (var (to, amount) in Shipment.Waiting(record.Id))
                    Say($"  waiting at '{record.Name}': {amount} goods bound for {to}");
            foreach (TradeRoute.Record road in TradeRoute.All())
            {
                Say($"road {road.Id} {FrithstoneRegistry.NameOf(road.From)} <-> {FrithstoneRegistry.NameOf(road.To)} "
                    + $"{road.Length:0}m, road share {Caravan.RoadShare(road):0.00}");
                foreach (Caravan.Lane lane in Caravan.Lanes)
                {
                    PackAnimals.Count(road, lane, out int atHome, out int wanted);
                    Say($"  {lane} lane: capacity {Caravan.Capacity(road, lane):0} kg, runs {CaravanRuns.ScheduleOf(road, lane)}, "
                        + $"brings back {CaravanRuns.BringsBack(road, lane)}, pack animals {atHome} home of {wanted}");
                }
                foreach (Caravan.Lane lane in Caravan.Lanes)
                {
                    Caravan.Phase phase = Caravan.PhaseOf(road, lane);
                    if (phase == Caravan.Phase.Idle) continue;
                    Say($"  {lane} lane: {phase}, {TradeGoods.Total(Caravan.CargoOf(road, lane))} goods, "
                        + $"{Caravan.SecondsLeft(road, lane):0}s left, onward '{Caravan.OnwardOf(road, lane)}'");
                }
            }
            foreach (SeaRoute.Record route in SeaRoute.All())
            {
                Say($"sea way {route.Id} {FrithstoneRegistry.NameOf(route.From)} <-> {FrithstoneRegistry.NameOf(route.To)} "
                    + $"{route.Length:0}m, {route.Points.Count} points");
                foreach (Caravan.Lane lane in Caravan.Lanes)
                {
                    SeaVoyage.Phase phase = SeaVoyage.PhaseOf(route, lane);
                    if (phase == SeaVoyage.Phase.Idle) continue;
                    // Stays "?" when no loaded ship is running this route and lane.
                    string atSea = "?";
                    foreach (IMonoUpdater mono in Ship.Instances)
                    {
                        if (!(mono is Ship shipThere)) continue;
                        if (!SeaVoyage.TryGetVoyage(shipThere, out SeaVoyage.Voyage voyage) || voyage.Route.Id != route.Id || voyage.Lane != lane) continue;
                        atSea = $"{shipThere.transform.position.x:0}, {shipThere.transform.position.y:0.0}, "
                            + $"{shipThere.transform.position.z:0} (loaded, owner={shipThere.m_nview.IsOwner()} "
                            + $"id={shipThere.m_nview.GetZDO().GetOwner()} me={ZDOMan.GetSessionID()})";
                    }
                    Say($"  {lane} lane: {phase}, {TradeGoods.Total(SeaVoyage.CargoOf(route, lane))} goods on "
                        + $"{SeaVoyage.HullOf(route, lane)}, {SeaVoyage.SecondsLeft(route, lane):0}s left, ship at {atSea}, "
                        + $"onward '{SeaVoyage.OnwardOf(route, lane)}'");
                }
            }
        }

        /// <summary>Console chart from where the player stands to named settlement: same offer, same
        /// abilities, so a walkthrough reaches a chart without a menu (a gamepad cannot say its name). The
        /// reason line is what says no when it is no.</summary>
        private static void Chart(string name)
        {
            Frithstone from = Here();
            FrithstoneRegistry.Record to = Named(name);
            if (from == null || to == null) { Say($"chart: need to stand at a settlement and name another ('{name}' not found)"); return; }
            // An existing sea way between the two is refused before any charting starts.
            if (SeaRoute.Between(from.PersistentId, to.Id) != null)
            { Say("chart: there is already a sea way between these two"); return; }
            Say($"charting {SettlementName.Of(from)} -> {to.Name}...");
            UI.TradeTab.Chart(from, to,
                (said, warning) => Say("chart: " + said + (warning ? " (warning)" : string.Empty)));
        }
        private static void Send(string name)
        {
            Frithstone from = Here();
            FrithstoneRegistry.Record to = Named(name);
            SeaRoute.Record route = from != null && to != null ? SeaRoute.Between(from.PersistentId, to.Id) : null;
            if (route == null) { Say($"send: no sea way from here to '{name}'"); return; }
            string said = UI.TradeTab.Sail(from, route, out bool warning);
            Say("send: " + said + (warning ? " (warning)" : string.Empty));
        }

        private static void Teleport(Vector3 at)
        {
            Player player = Player.m_localPlayer;
            if (player == null) return;
            // Land above the water, on the ground if there is any - never below, where Character clamps.
            float ground = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(at.x, at.z) : 40f;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            // The player lands 1.5 m above whichever is higher, ground or water. For example,
            // ground at 28 and water at 30 gives y = 31.5. Without a world generator or zone
            // system, the fallbacks 40 and 30 are used.
            at.y = Mathf.Max(ground, water) + 1.5f;
            player.TeleportTo(at, player.transform.rotation, distantTeleport: true);
            Say($"teleporting to {at.x:0}, {at.y:0}, {at.z:0}");
        }

        /// <summary>Try the helm of whichever voyaging ship is loaded, the way a player's F interaction
        /// would - to read what the game's own gate says, not to operate the ship.</summary>
        private static void TryTheHelm()
        {
            Player player = Player.m_localPlayer;
            foreach (IMonoUpdater mono in Ship.Instances)
            {
                if (!(mono is Ship ship) || ship.m_shipControlls == null || !SeaVoyage.Marked(ship)) continue;
                bool answered = ship.m_shipControlls.Interact(player, false, false);
                Say($"helm of the voyaging {Utils.GetPrefabName(ship.gameObject)}: interact answered {answered}, "
                    + $"controlling player={ship.HaveControllingPlayer()}");
                return;
            }
            Say("helm: no ship on a voyage is loaded here");
        }

        private static void ToTheShip()
        {
            foreach (SeaRoute.Record route in SeaRoute.All())
                foreach (Caravan.Lane lane in Caravan.Lanes)
                {
                    if (SeaVoyage.PhaseOf(route, lane) == SeaVoyage.Phase.Idle) continue;
                    if (SeaVoyage.Pose(new SeaVoyage.Voyage { Route = route, Lane = lane }, out Vector3 at, out _, out _))
                    {
                        Say($"ship of the {lane} lane is at {at.x:0}, {at.z:0}");
                        Teleport(at + Vector3.up * 2f);
                        return;
                    }
                }
            Say("no ship at sea");
        }

        /// <summary>Force the supply round now, optionally importing a settlement's held goods for an item:
        /// `supply now`, or - standing at a stone you hold - `supply &lt;itemPrefab&gt; &lt;count&gt;`.</summary>
        private static void Supply(string[] args)
        {
            // Stays on after this verb, so later scheduled rounds also log in detail.
            SupplyOrders.Verbose = true; // the player asked to see the round, whether it was scheduled or not
            if (args.Length >= 2 && args[1] == "now")
            {
                SupplyOrders.RunNow();
                Say("supply: matching runs on the next frame; see Innangard[supply] in the log");
                return;
            }
            Frithstone here = Here();
            // Setting a target needs a stone the player holds on the network. The now form above
            // does not.
            if (here == null || !here.IsNetworkOwner || args.Length < 3 || ObjectDB.instance == null)
            {
                Say("supply: stand at a settlement you hold and give an item prefab and a target, e.g. supply Wood 100");
                return;
            }
            GameObject prefab = ObjectDB.instance.GetItemPrefab(args[1]);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || !int.TryParse(args[2], out int target))
            {
                Say($"supply: '{args[1]}' is not an item prefab, or '{args[2]}' is not a number");
                return;
            }
            string item = drop.m_itemData.m_shared.m_name;
            SettlementLedger.ApplySet(here.LedgerZdo, item, target);
            // A target of 0 or below turns the import off.
            SupplyOrders.ApplyImport(here.LedgerZdo, item, on: target > 0);
            // The held count is noted before the round runs, so the round sees what a walkthrough
            // just put in the chest.
            SupplyOrders.NoteHeld(here); // a walkthrough that drove the trade chest needs the held count to move now too
            SupplyOrders.RunNow();
            Say($"supply: {SettlementName.Of(here)} keeps {target} {item}, imported; held count "
                + $"'{here.LedgerZdo.GetString("inn_settlement_heldsnap", string.Empty)}'");
        }

        /// <summary>Build two settlements across water and a ship at the first, for playing the whole voyage
        /// without walking the ocean: A on a coast near the player, B on a coast across the water from it.
        /// Only when the world is a test one - this creates stones and moves the player.</summary>
        private static void Setup()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : string.Empty;
            // Runs only in a world whose name contains "test", or is exactly "Innangard", in any
            // case.
            if (world.IndexOf("test", StringComparison.OrdinalIgnoreCase) < 0
                && !string.Equals(world, "Innangard", StringComparison.OrdinalIgnoreCase))
            { Say($"setup builds settlements and a ship, so it only runs in a test world (this is '{world}')"); return; }
            // Only one setup runs at a time. A second call while one is running does nothing and
            // says nothing.
            if (_settingUp || Player.m_localPlayer == null || InnangardPlugin.Instance == null) return;
            InnangardPlugin.Instance.StartCoroutine(SetUp());
        }

        /// <summary>A coast with a meadow (not beach, not mountain, not flat ocean) 2 to 9 m above the water
        /// level, with sailable water sampled every 12 m out to 60 m.</summary>
        private static bool Coastal(float x, float z)
        {
            // Needs the world generator and the zone system to exist. There is no null check here.
            var world = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            float height = world.GetHeight(x, z) - water;
            // Height is measured above the water level. For example, ground at 35 with water at 30
            // is 5 m and passes, while 40 is 10 m and fails.
            if (height < 2f || height > 9f || world.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows) return false;
            // Rings every 12 m to 60 m, 12 compass points per ring.
            for (float radius = 12f; radius <= 60f; radius += 12f)
                for (int step = 0; step < 12; step++)
                {
                    float angle = step * Mathf.PI / 6f;
                    if (SeaSurveyor.Sailable(x + Mathf.Cos(angle) * radius, z + Mathf.Sin(angle) * radius)) return true;
                }
            return false;
        }

        /// <summary>The share of the straight line from a to b that is water, to prefer the far candidate that
        /// is on the other side of an actual sea rather than a long way down the same coast.</summary>
        private static float WaterShare(Vector3 a, Vector3 b)
        {
            int water = 0;
            for (int step = 1; step < 40; step++)
            {
                Vector3 p = Vector3.Lerp(a, b, step / 40f);
                if (SeaSurveyor.Sailable(p.x, p.z)) water++;
            }
            // Steps 1 to 39 of 40 skip both ends, which sit on land by construction, so the share
            // is taken over 39 samples. For example, 30 sailable samples give 30/39 ≈ 0.77.
            return water / 39f;
        }

        private static IEnumerator SetUp()
        {
            _settingUp = true;
            try
            {
                var player = Player.m_localPlayer;
                // A coast with meadow around it: land for the settlement, water for the ship, shore for the
                // harbour.
                Vector3 start = player.transform.position;
                Vector3 first = Vector3.zero;
                // Concentric rings from the player out to 3 km - the vanilla world has almost no coast near a
                // player placed in the interior, so the ring has to reach.
                for (float radius = 0f; radius <= 3000f && first == Vector3.zero; radius += 48f)
                {
                    // Candidates are spaced about 48 m apart along each ring. For example, r = 480
                    // gives ceil(2π·480/48) = 63 points. At r = 0 the circumference is 0, and Max
                    // keeps one point, the player's own spot.
                    int candidates = Mathf.Max(1, Mathf.CeilToInt(2 * Mathf.PI * radius / 48f));
                    for (int i = 0; i < candidates; i++)
                    {
                        float angle = i * 2 * Mathf.PI / candidates;
                        float x = start.x + Mathf.Cos(angle) * radius;
                        float z = start.z + Mathf.Sin(angle) * radius;
                        if (!Coastal(x, z)) continue;
                        first = new Vector3(x, 0f, z);
                        break;
                    }
                    // This yields to a frame once every ten rings (radius 0, 480, 960 and so on,
                    // because 480 is ten steps of 48) so the 3 km search does not stall a single
                    // frame.
                    if (radius % 480f < 48f) yield return null;
                }
                if (first == Vector3.zero) { Say("setup: no coastal meadow within 3km"); yield break; }

                // Across the water: where the straight line between the two is mostly water, the sea being the
                // proof rather than the reachability, which nothing has answered for this pair yet.
                Vector3 second = Vector3.zero;
                // A candidate must have more than 55 % water on the straight line to be taken at
                // all. After that, only a higher share replaces the current best.
                float bestShare = 0.55f;
                // There are 15 rings from 500 m to 1200 m, each with 72 points 5° apart. That is
                // 1080 candidates, and each coastal one costs 39 more water samples.
                for (float radius = 500f; radius <= 1200f; radius += 50f)
                {
                    for (int i = 0; i < 72; i++)
                    {
                        float angle = i * Mathf.PI / 36f;
                        var candidate = new Vector3(first.x + Mathf.Cos(angle) * radius, 0f,
                            first.z + Mathf.Sin(angle) * radius);
                        if (!Coastal(candidate.x, candidate.z)) continue;
                        float share = WaterShare(first, candidate);
                        if (share > bestShare) { bestShare = share; second = candidate; }
                    }
                    yield return null;
                }
                if (second == Vector3.zero)
                { Say($"setup: a coast at {first.x:0}, {first.z:0} but no other coast across water from it"); yield break; }

                Say($"setup: settlement A at {first.x:0}, {first.z:0}, settlement B at {second.x:0}, {second.z:0} "
                    + $"({Utils.DistanceXZ(first, second):0}m apart, {bestShare:P0} of the straight line is water)");

                // B first so the ship appears while the player still stands at A; then A, which keeps running.
                // The builder hands us the stone it actually created.
                Frithstone farStone = null;
                yield return Build(second, goods: false, ship: false, stone => farStone = stone);
                if (farStone == null) yield break;

                // B's name and dock settle a moment after the stone exists; wait for them before talking of it.
                var farZdo = farStone.Net.GetZDO();
                // Waits up to 30 s in half-second steps. If the dock flag or the name never
                // arrives, it goes on anyway and reports what it has.
                for (float waited = 0f; waited < 30f; waited += 0.5f)
                {
                    if (farZdo.GetBool("inn_settlement_dock", false)
                        && SettlementName.Of(farStone).Length > 0) break;
                    yield return new WaitForSeconds(0.5f);
                }
                Say($"setup: B is '{SettlementName.Of(farStone)}', dock={farZdo.GetBool("inn_settlement_dock", false)}");

                Frithstone home = null;
                yield return Build(first, goods: true, ship: true, stone => home = stone);
                if (home == null) yield break;

                // The naming happens a frame after the stone exists; settle it before talking of it.
                for (float waited = 0f; waited < 30f && SettlementName.Of(home).Length == 0; waited += 0.5f)
                    yield return new WaitForSeconds(0.5f);
                Say($"setup: A is '{SettlementName.Of(home)}'. Next: inn.seatrade chart {SettlementName.Of(farStone)}");
            }
            finally { _settingUp = false; }
        }

        /// <summary>A settlement stone a little way in from the nearest coast, behind a land ride, so the
        /// charted way starts in a place, not on a beach.</summary>
        private static void Inland()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : string.Empty;
            Frithstone port = Here();
            if ((world.IndexOf("test", StringComparison.OrdinalIgnoreCase) < 0
                 && !string.Equals(world, "Innangard", StringComparison.OrdinalIgnoreCase)) || port == null)
            { Say("inland: needs a test world and a settlement to stand at"); return; }
            Vector3 start = port.transform.position;
            WorldGenerator generator = WorldGenerator.instance;
            float water = ZoneSystem.instance.m_waterLevel;
            // There are nine rings from 160 m to 320 m, with 36 points 10° apart. The height must
            // be 4 to 20 m above the water, in meadow. The first spot that fits is built on.
            for (float radius = 160f; radius <= 320f; radius += 20f)
                for (int step = 0; step < 36; step++)
                {
                    float angle = step * Mathf.PI / 18f;
                    float x = start.x + Mathf.Cos(angle) * radius;
                    float z = start.z + Mathf.Sin(angle) * radius;
                    float height = generator.GetHeight(x, z) - water;
                    if (height < 4f || height > 20f || generator.GetBiome(x, z, 0.02f, false) != Heightmap.Biome.Meadows) continue;
                    // A spot that is both near a harbour and coastal is skipped, so the new stone
                    // stands inland rather than on another coast.
                    if (SeaSurveyor.HarbourNear(new Vector3(x, 0f, z)) != Vector3.zero && Coastal(x, z)) continue;
                    var ashore = new Vector3(x, 0f, z);
                    Say($"inland: building at {x:0}, {z:0}, {radius:0}m from {SettlementName.Of(port)}");
                    InnangardPlugin.Instance.StartCoroutine(Build(ashore, goods: true, ship: false,
                        stone => Say($"inland: '{SettlementName.Of(stone)}' raised; next: inn.seatrade road {SettlementName.Of(port)}")));
                    return;
                }
            Say("inland: no dry meadow found");
        }

        /// <summary>`road &lt;name&gt;` - lay the land road from the stone you stand on to the named settlement,
        /// by the survey, which is the same Walk every civilian route is priced with.</summary>
        private static void Road(string name)
        {
            Frithstone from = Here();
            FrithstoneRegistry.Record to = Named(name);
            if (from == null || to == null || RouteSurveyor.Working) { Say($"road: stand at a settlement and name another ('{name}')"); return; }
            Vector3 at = from.transform.position;
            var mine = from.PersistentId;
            Say($"road: surveying {SettlementName.Of(from)} -> {to.Name}...");
            RouteSurveyor.Begin(from, at, to.Position, SettlementName.Of(from), to.Name, survey =>
            {
                if (survey.Result != RouteSurveyor.Verdict.Ok) { Say($"road: survey said {survey.Result}"); return; }
                // The road is laid only from a survey that found a way. The start point is given
                // for both the start and the origin.
                bool laid = TradeRoute.Lay(mine, to.Id, at, to.Position, at, survey.Points, survey.Length, survey.Segments);
                // Cleared so the map draws the new road.
                RouteMapOverlay.Forget();
                Say($"road: {(laid ? "laid" : "NOT laid")} {survey.Length:0}m");
            });
        }

        /// <summary>Raise a settlement stone at a spot, stock its chest if asked, and - at the first of a pair -
        /// put a Karve afloat near it, so the player is put there first and the ship stays where found.</summary>
        private static IEnumerator Build(Vector3 at, bool goods, bool ship, Action<Frithstone> done)
        {
            Player player = Player.m_localPlayer;
            Teleport(at);
            // Waits up to 60 s for the teleport to finish and the zone to load with ground under
            // the spot, then 2 s more, before anything is placed.
            for (float waited = 0f; waited < 60f; waited += 0.5f)
            {
                yield return new WaitForSeconds(0.5f);
                if (!player.IsTeleporting() && ZoneSystem.instance.IsZoneLoaded(at)
                    && ZoneSystem.instance.GetGroundHeight(at, out _)) break;
            }
            yield return new WaitForSeconds(2f);
            // The ground height is read again after the wait, because before the zone loaded it
            // may not have been available.
            ZoneSystem.instance.GetGroundHeight(at, out float ground);
            at.y = ground;

            long me = player.GetPlayerID();
            GameObject stonePrefab = ZNetScene.instance.GetPrefab("Innangard_Frithstone");
            GameObject chestPrefab = ZNetScene.instance.GetPrefab("Innangard_TradeChest");
            if (stonePrefab == null || chestPrefab == null) { Say("setup: the stone or trade chest prefab is missing"); yield break; }
            GameObject stoneObject = Object.Instantiate(stonePrefab, at, Quaternion.identity);
            stoneObject.GetComponent<Piece>()?.SetCreator(me, Splatform.PlatformUserID.None);
            // The chest stands 3 m along +x from the stone, on its own ground height.
            var chestAt = at + new Vector3(3f, 0f, 0f);
            ZoneSystem.instance.GetGroundHeight(chestAt, out float chestGround);
            chestAt.y = chestGround;
            GameObject chestObject = Object.Instantiate(chestPrefab, chestAt, Quaternion.identity);
            chestObject.GetComponent<Piece>()?.SetCreator(me, Splatform.PlatformUserID.None);
            yield return new WaitForSeconds(1f);

            if (goods)
            {
                Container chest = chestObject.GetComponentInChildren<Container>();
                Fill(chest, "Wood", 150);
                Fill(chest, "Stone", 100);
                Fill(chest, "Resin", 40);
                Fill(chest, "Flint", 40);
            }

            if (ship)
            {
                Vector3 harbour = SeaSurveyor.HarbourNear(at);
                GameObject karve = ZNetScene.instance.GetPrefab("Karve");
                if (harbour != Vector3.zero && karve != null)
                {
                    // The hull is set 0.5 m above the water level, whatever height the harbour
                    // point had.
                    harbour.y = ZoneSystem.instance.m_waterLevel + 0.5f;
                    // The hull is turned to face from the stone toward the water, flattened to the
                    // horizontal.
                    Quaternion facing = Quaternion.LookRotation((harbour - at).WithY(0f).normalized);
                    GameObject hull = Object.Instantiate(karve, harbour, facing);
                    hull.GetComponent<Piece>()?.SetCreator(me, Splatform.PlatformUserID.None);
                    Say($"setup: a Karve at {harbour.x:0}, {harbour.z:0}, {Utils.DistanceXZ(harbour, at):0}m from the stone");
                }
                else Say("setup: no water for the Karve");
            }

            done(stoneObject.GetComponent<Frithstone>());
        }

        private static void Fill(Container chest, string prefabName, int amount)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            if (drop == null || inventory == null) { Say($"setup: could not put {prefabName} in the chest"); return; }
            // The amount is split into full stacks, with a stack size below 1 treated as 1. For
            // example, 150 with a stack size of 50 gives three stacks of 50.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            while (amount > 0)
            {
                // Each stack is its own clone, so the stacks do not share one ItemData.
                ItemDrop.ItemData item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = Mathf.Min(stack, amount);
                amount -= item.m_stack;
                inventory.AddItem(item);
            }
        }

        /// <summary>A number as typed, with a comma read as the decimal point.</summary>
        internal static bool Parse(string text, out float value)
        {
            // A comma is read as the decimal point, so "12,5" is 12.5.
            return float.TryParse(text.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }

    internal static class SeaTradeVectorExtensions
    {
        internal static Vector3 WithY(this Vector3 v, float y)
        {
            return new Vector3(v.x, y, v.z);
        }
    }
}
