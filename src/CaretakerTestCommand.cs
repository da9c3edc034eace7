/*
 * Runs a timed in-game check of the caretaker job. A console command starts one coroutine, which
 * places three chests near the player, fills two of them and the floor with one material, and then
 * polls once a second how much of it has reached the home chest. Two static flags link the command
 * and the coroutine: _running blocks a second start, and _stop, raised by the stop argument, ends
 * the loop at its next poll. The coroutine snapshots counters on CaretakerJob first, so only this
 * run's changes are reported as PASS or FAIL lines. Its finally block hands everything it placed
 * to CleanUp when it ends by timeout, success, stop or an early yield break.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Innangard.Jobs;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    ///   Puts the caretakers' work down in the settlement in front of you and
    ///   reports, every fifteen seconds, how much of it is still left:
    ///       inn.test.caretaker [seconds]    (devcommands will let you run it)
    ///
    ///   Three chests are set up beside you.  The home chest is told to keep
    ///   the material being sorted, and the two stray chests keep nothing but
    ///   are filled with it.  Three handfuls of it are dropped on the floor
    ///   behind you as well.
    ///
    ///   This builds pieces and moves items, so it needs devcommands on;
    ///   "inn.test.caretaker stop" ends it early.
    /// </summary>
    internal sealed class CaretakerTestCommand : ConsoleCommand
    {
        /// <summary>
        /// True from the start of Watch until its finally block; Run refuses a second test while it
        /// is set, and the stop argument raises _stop only when it is set.
        /// </summary>
        private static bool _running;
        private const string ChestPrefab = "piece_chest_wood";
        /// <summary>
        /// Read once a second inside the watch loop, so a stop takes effect within about a second;
        /// Run clears it before each new start so an old request cannot end the next run.
        /// </summary>
        private static bool _stop;

        // What the test may sort.  The one the settlement holds least of is used.
        private static readonly string[] ItemPrefabs =
        {
            "Flint", "Amber", "Ruby", "AmberPearl", "Chitin",
            "Obsidian", "Crystal", "Ectoplasm", "WitheredBone",
            "Bloodbag", "Ooze", "Thistle", "Guck", "FreezeGland",
            "Carapace", "Sap", "Needle", "Feathers", "GreydwarfEye",
            "Entrails", "Resin", "Bilebag", "Mandible", "RoyalJelly",
            "LinenThread", "Barley", "Flax", "SharpeningStone", "Tar",
            "BlackCore", "Eitr", "Softtissue", "Wisp", "DragonTear"
        };

        public override string Name { get { return "inn.test.caretaker"; } }

        public override string Help
        {
            get { return "[seconds] - (devcommands) puts three chests and something to sort beside you, watches the caretakers sort it, reports, then cleans up"; }
        }

        public override bool IsCheat { get { return true; } }

        public override void Run(string[] args)
        {
            // Returns silently unless DebugCommand.Allowed accepts this command name, and no test
            // state is touched in that case.
            if (!DebugCommand.Allowed(Name)) return;

            if (args.Length > 0 && args[0] == "stop")
            {
                // A stop is flagged only when a test is running, so "stop" with nothing running
                // leaves _stop false rather than carrying over to a later start.
                _stop = _running;
                Console.instance.Print(_running
                    ? "Innangard: stopping the caretaker test and cleaning up."
                    : "Innangard: the caretaker test is not running.");
                return;
            }
            // A second coroutine would share the static flags and place another set of chests, so
            // a new start is refused while one runs.
            if (_running)
            {
                Console.instance.Print("Innangard: the caretaker test is already running. \"inn.test.caretaker stop\" ends it.");
                return;
            }

            _stop = false;
            float seconds = 180;
            float asked;
            // The duration defaults to 180 seconds, and an argument that does not parse or is
            // below 30 is ignored rather than rejected: "inn.test.caretaker 10" still runs for 180
            // s, while "inn.test.caretaker 240" runs for 240 s.
            if (args.Length > 0 && float.TryParse(args[0], out asked) && asked >= 30) seconds = asked;

            // With no plugin instance the coroutine never starts and nothing is reported; _running
            // is set inside Watch, not here.
            InnangardPlugin.Instance?.StartCoroutine(Watch(seconds));
        }

        /// <summary>
        /// Every report goes to the in-game console when there is one, and always to the log with a
        /// fixed prefix.
        /// </summary>
        private static void Say(string text)
        {
            Console.instance?.Print(text);
            Jotunn.Logger.LogInfo("Innangard[caretaker-test]: " + text);
        }

        // Removes what the test put down and what is left of it in the test
        // chests; anything else in those chests is dropped where they stood.
        private static void CleanUp(List<GameObject> made, List<ItemDrop> loose, string name, int spawned,
            params Container[] chests)
        {
            // Nothing was placed or dropped, as when Watch stops before setting up, so there is
            // nothing to remove or report.
            if (made.Count == 0 && loose.Count == 0) return;

            // How much of what the test put down is still to be taken away:
            // what lies on the floor goes first, the rest from the test chests.
            int remaining = spawned;
            // Each floor handful that is still networked is destroyed and its stack size is taken
            // off the count; handfuls that are gone or no longer valid are skipped and stay
            // counted as still out.
            foreach (ItemDrop drop in loose)
                if (drop != null && drop.m_nview != null && drop.m_nview.IsValid())
                {
                    remaining -= drop.m_itemData.m_stack;
                    ZNetScene.instance.Destroy(drop.gameObject);
                }

            int left = 0;
            foreach (Container chest in chests)
            {
                Inventory inventory = chest != null ? chest.GetInventory() : null;
                if (inventory != null && name != null)
                {
                    // The list is copied because stacks are removed while it is walked. Only
                    // stacks with the material's shared name are taken, and only up to what
                    // remains, so a player's own matching stack survives once the test's amount is
                    // gone; with remaining 25 and stacks of 20 and 20, the first goes whole and 5
                    // come off the second.
                    foreach (ItemDrop.ItemData stack in inventory.GetAllItems().Where(item => item.m_shared.m_name == name).ToList())
                    {
                        if (remaining <= 0) break;
                        int amount = Mathf.Min(remaining, stack.m_stack);
                        inventory.RemoveItem(stack, amount);
                        remaining -= amount;
                    }

                    // Whatever is still in the chest after that is not the test's, and it is
                    // counted before it is dropped.
                    left += inventory.GetAllItems().Count;
                    chest.DropAllItems();   // before the chest is destroyed, or the loot goes with it
                }
            }

            // Chests are destroyed only after their contents were dropped above.
            foreach (GameObject chest in made)
                if (chest != null) ZNetScene.instance.Destroy(chest);

            // The leftover is clamped at zero for the report.
            Say($"Cleaned up: the test chests are gone. {Mathf.Max(0, remaining)} of the test's {ChestLabels.Pretty(name ?? string.Empty)} is still out in the settlement" +
                (left > 0 ? $"; {left} stack(s) of yours that had gone into the test chests are set down where they stood." : "."));
        }

        /// <summary>
        /// Floors holds the layers a chest can stand on; Solids adds the layers that would block
        /// one, and is used by Free.
        /// </summary>
        private static readonly int Floors = LayerMask.GetMask("static_solid", "terrain", "piece");
        private static readonly int Solids = LayerMask.GetMask(
            "Default", "static_solid", "piece", "piece_nonsolid", "character", "terrain");

        // The floor at that point, looked for from just above the player's
        // height, or the player's own height when there is nothing under it.
        private static float FloorAt(Vector3 spot, float playerY)
        {
            RaycastHit hit;
            // The ray starts 1.2 above the player's height and reaches 3.5 down, so it finds
            // floors from 1.2 above to 2.3 below the player; with the player at y 30 it searches
            // between 31.2 and 27.7.
            return Physics.Raycast(new Vector3(spot.x, playerY + 1.2f, spot.z), Vector3.down, out hit, 3.5f,
                Floors, QueryTriggerInteraction.Ignore)
                ? hit.point.y
                : playerY;
        }

        // Nothing solid inside where a test chest would sit.
        private static bool Free(Vector3 floor)
        {
            // The box is centred 0.55 above the floor with half-extents 0.6, 0.45 and 0.45, so it
            // tests a space 1.2 wide, 0.9 high and 0.9 deep starting 0.1 above the floor, which
            // keeps the floor itself from counting as an obstacle.
            return !Physics.CheckBox(floor + Vector3.up * 0.55f, new Vector3(0.6f, 0.45f, 0.45f),
                Quaternion.identity, Solids, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Builds one report line with a fixed-width PASS or FAIL prefix.
        /// </summary>
        private static string Line(bool ok, string what, string detail)
        {
            return (ok ? "PASS  " : "FAIL  ") + what + " - " + detail;
        }

        /// <summary>
        /// A time that was never recorded prints as never; otherwise it prints as whole seconds,
        /// such as 42 s.
        /// </summary>
        private static string At(float? at) { return at.HasValue ? $"{at.Value:0} s" : "never"; }

        /// <summary>
        /// Shows where unarrived material sits: the two stray chests, each caretaker's pack and any
        /// other managed chest that holds some.
        /// </summary>
        private static void Where(List<SettlerController> caretakers, SettlerController asking,
            string name, Container home, Container strayA, Container strayB)
        {
            Say("INFO  still in strays A: " + CountIn(strayA, name) + ", strays B: " + CountIn(strayB, name));
            foreach (SettlerController carer in caretakers)
            {
                int held = carer.InventoryItemCount(name);
                if (held > 0) Say("INFO  " + carer.PanelName + " is carrying " + held);
            }

            // Where else in the settlement the material ended up.
            Vector3 at = Player.m_localPlayer.transform.position;
            foreach (Container chest in SettlementStorage.Managed(asking))
            {
                // The test chests are skipped because the strays are reported above and home is
                // where it belongs.
                if (chest == home || chest == strayA || chest == strayB) continue;
                int held = CountIn(chest, name);
                if (held > 0)
                    Say("INFO  " + held + " in " + ChestLabels.AsDestination(chest) +
                        " (" + ChestLabels.Where(at, chest) + ")");
            }
        }

        private static int CountIn(Container chest, string name)
        {
            Inventory inventory = chest != null ? chest.GetInventory() : null;
            // A missing chest or inventory counts as zero, and an item without shared data is
            // skipped by the null-conditional instead of throwing.
            return inventory == null
                ? 0
                : inventory.GetAllItems().Where(item => item?.m_shared?.m_name == name).Sum(item => item.m_stack);
        }

        private static IEnumerator Watch(float seconds)
        {
            // Set first so Run refuses another start even while this setup is still going.
            _running = true;
            List<GameObject> made = new List<GameObject>();
            List<ItemDrop> loose = new List<ItemDrop>();  // the handfuls dropped on the floor
            Container home = null, strayA = null, strayB = null;
            string name = null;
            // These locals sit outside the try so the finally block can clean up whatever was
            // placed before an early exit.
            int spawned = 0;

            try
            {
                Player player = Player.m_localPlayer;
                // The settlement under test is the one ChestLabels.ResidentHere returns for the
                // player's position; without a player or a settlement there is nothing to test.
                SettlerController asking = player != null ? ChestLabels.ResidentHere(player.transform.position) : null;
                if (asking == null)
                {
                    Say("Stand inside one of your settlements and run it again.");
                    yield break;
                }

                // Every caretaker of this settlement who is inside its area.
                List<SettlerController> caretakers = SettlerController.Instances
                    .Where(s => s != null && s.IsValidSettler && s.CurrentRole == SettlerRole.Caretaker &&
                                s.SettlementOwnerId == asking.SettlementOwnerId &&
                                s.InSettlementArea(player.transform.position))
                    .ToList();
                if (caretakers.Count == 0)
                {
                    Say("There is no caretaker in this settlement. Give someone the trade and run it again.");
                    yield break;
                }

                // Looked up here but checked only after the material is chosen, so both failures
                // share one message.
                GameObject chestPrefab = ZNetScene.instance?.GetPrefab(ChestPrefab);

                // The sortable material the settlement holds least of, so the
                // recount by name is about what the test put down.
                List<Container> managed = SettlementStorage.Managed(asking);
                GameObject itemPrefab = null;
                // Walks the list in order, skipping what is not sortable and keeping the first
                // material with the lowest total in managed chests and caretaker packs; counts of
                // 12, 3, 3 pick the second, and a material with none ends the search on it.
                int nearest = int.MaxValue;
                foreach (string prefab in ItemPrefabs)
                {
                    GameObject candidate = ObjectDB.instance?.GetItemPrefab(prefab);
                    ItemDrop.ItemData data = candidate?.GetComponent<ItemDrop>()?.m_itemData;
                    if (data == null || !ChestSortRules.IsSortable(data)) continue;

                    string held = data.m_shared.m_name;
                    int here = managed.Sum(chest => CountIn(chest, held)) +
                               caretakers.Sum(c => c.InventoryItemCount(held));
                    if (itemPrefab == null || here < nearest)
                    {
                        itemPrefab = candidate;
                        nearest = here;
                    }
                    if (here == 0) break;
                }
                ItemDrop.ItemData sample = itemPrefab?.GetComponent<ItemDrop>()?.m_itemData;
                if (chestPrefab == null || sample == null)
                {
                    Say(chestPrefab == null
                        ? "Could not find " + ChestPrefab + " in the game."
                        : "None of the materials the test sorts could be found in the game.");
                    yield break;
                }
                // Every later count and CleanUp compare stacks by this shared name, not by prefab
                // name.
                name = sample.m_shared.m_name;

                Vector3 at = player.transform.position;
                // The facing is flattened to the horizontal so chests and drops are placed level
                // even when the player looks up or down.
                Vector3 ahead = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;

                // The home chest straight ahead, the strays either side.  Each
                // one takes the first free spot near its own bearing that is
                // not too close to another test chest.
                Func<float, string, Container> MakeChest = (angle, label) =>
                {
                    // The fallback spot is 3 out on the chest's own bearing, on whatever floor
                    // FloorAt finds there.
                    Vector3 spot = at + Quaternion.Euler(0f, angle, 0f) * ahead * 3f;
                    spot.y = FloorAt(spot, at.y);
                    bool placed = false;
                    // Tries ranges 3, 4, 2.5 and 5 in that order, and at each range the bearing
                    // itself before 20 and 40 degrees either side; a spot needs room and must be
                    // more than 1.5 from every chest already made.
                    foreach (float range in new[] { 3f, 4f, 2.5f, 5f })
                    {
                        foreach (float spread in new[] { 0f, 20f, -20f, 40f, -40f })
                        {
                            Vector3 candidate = at + Quaternion.Euler(0f, angle + spread, 0f) * ahead * range;
                            candidate.y = FloorAt(candidate, at.y);
                            if (!Free(candidate) ||
                                !made.All(other => Vector3.Distance(other.transform.position, candidate) > 1.5f)) continue;
                            spot = candidate;
                            placed = true;
                            break;
                        }
                        if (placed) break;
                    }

                    // Left on the first spot when there is no free one.
                    GameObject chest = UnityEngine.Object.Instantiate(chestPrefab, spot, Quaternion.LookRotation(-ahead));
                    chest.GetComponent<Piece>()?.SetCreator(player.GetPlayerID(), Splatform.PlatformUserID.None);
                    // Added before returning so later chests keep their distance from it, and so
                    // cleanup finds it even if setup stops afterwards.
                    made.Add(chest);
                    // Falls back to a Container on a child object; the result can still be null.
                    return chest.GetComponent<Container>() ?? chest.GetComponentInChildren<Container>();
                };

                // Home goes straight ahead and the strays 55 degrees to either side of the
                // player's facing.
                home = MakeChest(0f, "home");
                strayA = MakeChest(55f, "A");
                strayB = MakeChest(-55f, "B");

                // Two frames pass after placing before any request is made to the new chests.
                yield return null;
                yield return null;
                ChestSortRules.RequestLabel(home, "Test: " + ChestLabels.Pretty(name) + " goes here");
                ChestSortRules.RequestLabel(strayA, "Test: strays A");
                ChestSortRules.RequestLabel(strayB, "Test: strays B");
                ChestSortRules.RequestSet(home, new[] { name }, configured: true, openHere: false);
                // An empty keep list configured true makes the strays keep nothing, so
                // everything in them counts as needing to be sorted away.
                ChestSortRules.RequestSet(strayA, new string[0], configured: true, openHere: false);
                ChestSortRules.RequestSet(strayB, new string[0], configured: true, openHere: false);

                // Each added stack is a clone of the prefab's item data with its own size and drop
                // prefab, so the prefab's stack size is left as it was.
                void AddItem(Container chest, int amount)
                {
                    ItemDrop.ItemData stack = sample.Clone();
                    stack.m_stack = amount;
                    stack.m_dropPrefab = itemPrefab;
                    chest.GetInventory().AddItem(stack);
                }

                AddItem(strayA, 20);
                AddItem(strayA, 20);
                AddItem(strayB, 20);
                // Read back from the chests rather than assumed, so a stack the inventory could
                // not take is not counted; when all fit, the strays hold 40 and 20.
                spawned = CountIn(strayA, name) + CountIn(strayB, name);

                // And three handfuls lying on the ground behind the player.
                for (int i = 0; i < 3; i++)
                {
                    ItemDrop.ItemData stack = sample.Clone();
                    stack.m_stack = 5;
                    stack.m_dropPrefab = itemPrefab;
                    // The handfuls lie 3 behind the player, spread across the facing at offsets of
                    // -1.5, 0 and 1.5 for i of 0, 1 and 2, and start 0.3 above the floor.
                    Vector3 spot = at - ahead * 3f + Quaternion.Euler(0f, 90f, 0f) * ahead * (i - 1) * 1.5f;
                    spot.y = FloorAt(spot, at.y) + 0.3f;
                    ItemDrop drop = ItemDrop.DropItem(stack, 5, spot, Quaternion.identity);
                    if (drop != null)
                    {
                        loose.Add(drop);
                        // Only drops that were created are tracked and counted, so spawned is 75
                        // when everything appears.
                        spawned += 5;
                    }
                }

                // Home's starting count and the job's running counters are snapshotted so only
                // this run's changes are reported; MostStopsSeen is reset outright instead.
                int destinationBefore = CountIn(home, name);
                int cargoReturnsBefore = Innangard.Jobs.CaretakerJob.CargoReturns;
                int droppedOnTheWayBefore = Innangard.Jobs.CaretakerJob.DroppedOnTheWay;
                Innangard.Jobs.CaretakerJob.MostStopsSeen = 0;

                Say("Set up: " + spawned + " " + ChestLabels.Pretty(name) + " - " +
                    CountIn(strayA, name) + " in strays A, " + CountIn(strayB, name) + " in strays B, " +
                    loose.Count + " handful(s) on the floor; the settlement already had " + nearest +
                    " of its own. " + "Watching " + caretakers.Count +
                    " caretaker(s) for up to " + $"{seconds:0}" + " s. Stay near, but do not open the test chests.");

                float startedAt = Time.time;
                float? gathered = null, droppedOff = null, onTheFloor = null, stopped = null;
                // The first progress report comes 15 seconds in.
                float reportedAt = Time.time + 15f;

                while (Time.time - startedAt < seconds)
                {
                    // One poll per second; the clock is checked at the top of the loop, so the
                    // watch ends at the first poll after the time is up.
                    yield return new WaitForSeconds(1f);

                    float elapsed = Time.time - startedAt;
                    // Any chest that is gone or no longer networked makes the rest of the counts
                    // meaningless, so the test ends and the finally block cleans up.
                    if (made.Any(chest => chest == null || chest.GetComponent<ZNetView>() == null ||
                                          !chest.GetComponent<ZNetView>().IsValid()) ||
                        made.Any(chest => chest == null))
                    {
                        Say("STOPPED  a test chest was removed, so the counts mean nothing from here. Cleaning up.");
                        yield break;
                    }
                    if (_stop)
                    {
                        Say("STOPPED  by inn.test.caretaker stop. Cleaning up.");
                        yield break;
                    }

                    int atStrayA = CountIn(strayA, name);
                    int atStrayB = CountIn(strayB, name);
                    int onGround = loose.Count(drop => drop != null && drop.m_nview != null && drop.m_nview.IsValid());
                    // Delivered can be negative if home loses items, which is why the report
                    // clamps it.
                    int delivered = CountIn(home, name) - destinationBefore;
                    // Each time is recorded once, at the first poll where its condition holds,
                    // even if material later comes back to that place.
                    if (atStrayA == 0 && gathered == null) gathered = elapsed;
                    if (atStrayB == 0 && droppedOff == null) droppedOff = elapsed;
                    if (onGround == 0 && onTheFloor == null) onTheFloor = elapsed;
                    if (delivered >= spawned && stopped == null) stopped = elapsed;

                    if (Time.time >= reportedAt)
                    {
                        reportedAt = Time.time + 15f;
                        string status = string.Format("{0:0} s: strays A {1}, strays B {2}, floor {3}, home {4}/{5}",
                            elapsed, atStrayA, atStrayB, onGround, Mathf.Max(0, delivered), spawned);
                        Say(status);
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Caretaker test - " + status);
                    }

                    // Ends early only when strays and floor are empty, home holds at least the
                    // spawned amount more than before, and no caretaker still carries any of it.
                    if (atStrayA == 0 && atStrayB == 0 && onGround == 0 && delivered >= spawned &&
                        caretakers.All(c => c.InventoryItemCount(name) == 0)) break;
                }

                // Differences against the snapshots taken before the watch began.
                int returns = Innangard.Jobs.CaretakerJob.CargoReturns - cargoReturnsBefore;
                int droppedOnTheWay = Innangard.Jobs.CaretakerJob.DroppedOnTheWay - droppedOnTheWayBefore;
                int arrived = Mathf.Max(0, CountIn(home, name) - destinationBefore);

                Say("---- caretaker test ----");
                Say(Line(gathered != null && droppedOff != null,
                    "the chests told to give everything away were emptied",
                    "A at " + At(gathered) + ", B at " + At(droppedOff)));
                Say(Line(onTheFloor != null, "what was on the floor was picked up", "at " + At(onTheFloor)));
                // Counts what is still outside home, in the stray chests, in valid floor drops and
                // in caretaker packs; the check needs this to be zero as well as enough arrived,
                // since home could gain the material from elsewhere.
                int landed = CountIn(strayA, name) + CountIn(strayB, name) +
                             loose.Count(drop => drop != null && drop.m_nview != null && drop.m_nview.IsValid()) +
                             caretakers.Sum(c => c.InventoryItemCount(name));
                Say(Line(arrived >= spawned && landed == 0,
                    "all of it reached the chest it belongs in",
                    arrived + " arrived, " + landed +
                    " still in the stray chests, on the floor or in a pack"));
                // Passes when MostStopsSeen, reset to zero at setup, stayed at six or below.
                Say(Line(Innangard.Jobs.CaretakerJob.MostStopsSeen <= 6,
                    "no collecting round stopped at more than six chests",
                    "the longest stopped at " + Innangard.Jobs.CaretakerJob.MostStopsSeen));
                Say(Line(returns == 0,
                    "no sorting cargo had to be carried back",
                    returns == 0 ? "none" : returns + " tick(s) carrying it back"));
                Say("INFO  deliveries made on the way round: " + droppedOnTheWay);

                // The breakdown of where material sits is printed only when delivery fell short.
                if (arrived < spawned)
                    Where(caretakers, asking, name, home, strayA, strayB);

                // Every caretaker's status text is localized and shown with what they still carry,
                // whatever the outcome.
                foreach (SettlerController carer in caretakers)
                    Say("INFO  " + carer.PanelName + ": \"" +
                        Localization.instance.Localize(carer.CurrentStatusText ?? string.Empty) + "\", " +
                        "carrying " + carer.InventoryItemCount(name) + " " + ChestLabels.Pretty(name));
            }
            finally
            {
                // Runs on every exit from the try, including the early yield breaks before setup,
                // which CleanUp treats as nothing to remove.
                CleanUp(made, loose, name, spawned, home, strayA, strayB);
                // Cleared last so a new test cannot start while this one's chests are still being
                // removed.
                _running = false;
            }
        }
    }
}
