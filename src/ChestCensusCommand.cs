/*
 * Prints a census to the game console of the chests that the settlement nearest the player can
 * use, and then lists the player's own chests inside that settlement that it leaves alone. Run
 * finds the nearest valid settler and takes its managed chests. It sorts them by distance from the
 * player and prints one line per chest giving bearing, fill, and the rule the chest goes by,
 * followed by a tally of its contents. Rule sorts each chest into told, inferred or silent,
 * updating ref counters that feed the closing summary line. LeftAlone then scans the cached scene
 * containers separately for chests the settlement must not touch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

// A console command for the player who picked the wrong chest and wants to
// know which one the settlement will actually find.
namespace Innangard
{
    /// <summary>
    /// A console command whose IsCheat is false, so it runs without cheats enabled.
    /// </summary>
    internal sealed class ChestCensusCommand : ConsoleCommand
    {
        /// <summary>
        /// The word typed at the console to run the command.
        /// </summary>
        public override string Name => "inn.chests";
        public override string Help => "- every chest this settlement can use: what it holds, what it is for, how full";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            // Every distance and bearing below is measured from this player's position, so nothing
            // can be printed without one.
            if (player == null) { Console.instance.Print("Innangard: nobody is standing anywhere."); return; }

            // Nearest takes the closest valid settler without checking any settlement area, so
            // standing outside a settlement still answers for whichever resident is closest.
            SettlerController controller = Nearest(player.transform.position);
            if (controller == null)
            {
                Console.instance.Print("Innangard: no resident nearby to ask. Stand in a settlement.");
                return;
            }

            List<Container> chests = Jobs.SettlementStorage.Managed(controller);
            if (chests.Count == 0)
            {
                Console.instance.Print("Innangard: " + controller.PanelName +
                    " can use no chest here at all. A chest must stand inside the settlement,"
                    + " be placed by a player, and be open to it.");
                // Returning here also skips LeftAlone, so left-alone chests are not listed when
                // the settlement manages no chest.
                return;
            }
            // Rule uses this to add ", ticked for the settlement" to a chest that appears in the
            // list.
            List<Container> intake = controller.ResolveIntakeStorages();
            // Sorts in place, nearest to the player first; the comparer recomputes both distances
            // on every comparison.
            chests.Sort((Container left, Container right) =>
                Vector3.Distance(player.transform.position, left.transform.position).CompareTo(
                Vector3.Distance(player.transform.position, right.transform.position)));

            // Rule bumps told and inferred through ref, so a chest skipped below for having no
            // inventory counts toward "saying nothing", worked out as Count minus told minus
            // inferred.
            int told = 0, inferred = 0, fullCount = 0, freeSlots = 0, usedSlots = 0;
            Console.instance.Print(string.Format("Innangard: {0} chest(s) {1} can use.", chests.Count, controller.PanelName));
            foreach (Container chest in chests)
            {
                Inventory inside = chest.GetInventory();
                if (inside == null) continue;

                // Capacity is width times height, so a 5 by 4 chest with 7 empty slots prints
                // "13/20 slots".
                int slots = inside.GetWidth() * inside.GetHeight();
                int free = inside.GetEmptySlots();
                usedSlots += slots - free;
                freeSlots += free;
                // Only a chest with no empty slot at all is marked FULL and counted in fullCount.
                if (free == 0) fullCount++;
                string rule = Rule(chest, intake, ref told, ref inferred);
                Console.instance.Print(string.Format("  {0}  {1}/{2} slots",
                    Where(player, chest), slots - free, slots)
                    + (free == 0 ? " FULL" : string.Empty)
                    + "  {" + rule + "}");

                string holding = Holding(inside);
                // An empty chest gets no second line.
                if (holding.Length > 0) Console.instance.Print("      " + holding);
            }
            Console.instance.Print(string.Format(
                "  -- {0} told what to hold, {1} going by what is in them, ", told, inferred)
                + string.Format("{0} saying nothing; {1} full; ", chests.Count - told - inferred, fullCount)
                + string.Format("{0} slot(s) used and {1} free.", usedSlots, freeSlots));
            Console.instance.Print(
                "  A chest that says nothing takes anything it already has more than one of,"
                + " and an empty one takes anything at all. That is the rule a settlement runs"
                + " on when nobody marks anything.");
            Console.instance.Print(
                "  Set a chest to a kind and that kind is gathered into it from the chests that"
                + " merely hold it. A chest set to take everything away is emptied.");
            Console.instance.Print(
                "  A hand-picked list beats a kind: where two chests claim the same thing, the"
                + " hand-picked one takes it all and the other stays empty. Clear the list to"
                + " put them back on equal terms.");

            LeftAlone(player, controller);
        }

        // Chests the settlement is forbidden to touch - yours, standing inside
        // its area. Listed so a chest that nobody here ever uses has an answer.
        private static void LeftAlone(Player player, SettlerController asking)
        {
            List<Container> chests = new List<Container>();
            // Every cached container is scanned here, not only the managed ones, because a
            // left-alone chest is never in the managed list.
            foreach (Container chest in SceneObjectCache.Get<Container>(1f))
            {
                // Settler inventories and inactive objects are skipped; a chest must be flagged
                // left alone and also stand inside the asking settler's area.
                if (chest != null && !(chest is SettlerInventory)
                    && chest.gameObject.activeInHierarchy
                    && ChestSortRules.LeftAlone(chest)
                    && asking.InSettlementArea(chest.transform.position))
                    chests.Add(chest);
            }
            if (chests.Count == 0) return;

            chests.Sort((Container left, Container right) =>
                Vector3.Distance(player.transform.position, left.transform.position).CompareTo(
                Vector3.Distance(player.transform.position, right.transform.position)));

            Console.instance.Print(string.Format(
                "  {0} chest(s) left alone - yours, inside the ", chests.Count)
                + "settlement, and nobody here touches them:");
            foreach (Container chest in chests)
            {
                Inventory inside = chest.GetInventory();
                // A chest without an inventory prints as 0/0 rather than being skipped.
                int slots = inside != null ? inside.GetWidth() * inside.GetHeight() : 0;
                int free = inside != null ? inside.GetEmptySlots() : 0;
                Console.instance.Print(string.Format("  {0}  {1}/{2} slots",
                    Where(player, chest), slots - free, slots) + "  {LEFT ALONE}");
            }
        }

        // "  14m NW 3m down" - distance across, bearing, and height when it matters.
        private static string Where(Player player, Container chest)
        {
            Vector3 there = chest.transform.position - player.transform.position;
            // Distance counts only the horizontal x and z, so height does not inflate it.
            float across = new Vector2(there.x, there.z).magnitude;
            // A height difference under 1.5 m either way is left out; a chest 3.4 m below prints "
            // 3m down".
            string height = Mathf.Abs(there.y) < 1.5f ? string.Empty
                : (there.y > 0 ? string.Format(" {0:0}m up", there.y) : string.Format(" {0:0}m down", -there.y));
            // The distance is right-aligned to four characters and the whole text padded to 14, so
            // the slot counts that follow line up in a column.
            return string.Format("{0,4:0}m {1}{2}", across, Compass(there), height).PadRight(14);
        }

        private static string Compass(Vector3 there)
        {
            // Atan2(x, z) measures clockwise from +z, so +z reads as N and +x as E; x=1, z=1 gives
            // 45 degrees.
            float angle = Mathf.Atan2(there.x, there.z) * Mathf.Rad2Deg;
            string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Repeat folds the angle into 0 to 360, and dividing by 45 and rounding picks the
            // nearest point; 350 degrees gives 7.78, rounds to 8, and % 8 wraps it to N.
            return points[Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / 45f) % 8].PadRight(2);
        }

        // What this chest says about itself: a kind, a hand-picked list, the
        // item it holds and so is read as, or nothing at all.
        private static string Rule(Container chest, List<Container> intake, ref int told, ref int inferred)
        {
            // Checked first so that every outcome, including the empty one, carries the ticked
            // suffix.
            string ticked = intake.Contains(chest) ? ", ticked for the settlement" : string.Empty;
            // Precedence is kinds first, then a configured list, then contents, then empty; only
            // the first two count as told and only the third as inferred.
            int kinds = ChestSortRules.KindsOf(chest);
            if (kinds != 0)
            {
                told++;
                return "for " + Kinds(kinds) + ticked;
            }
            if (ChestSortRules.IsConfigured(chest))
            {
                told++;
                HashSet<string> names = ChestSortRules.ReadItems(chest);
                // A configured chest with no items reads as an outbox; otherwise at most four
                // localized names are shown, followed by ", ..." if there are more.
                return (names.Count == 0
                    ? "OUTBOX - nothing belongs here, so everything in it is taken away"
                    : string.Format("by hand: {0} item(s) - ", names.Count)
                      + string.Join(", ", names.Select(Pretty).Take(4))
                      + (names.Count > 4 ? ", ..." : string.Empty)) + ticked;
            }
            string held = Inferred(chest);
            if (held.Length > 0)
            {
                inferred++;
                return "unmarked, reads as " + held + ticked;
            }
            return "unmarked and empty - a home for anything" + ticked;
        }

        private static string Kinds(int kinds)
        {
            List<string> words = new List<string>(4);
            // Kinds is a bit mask with bit n set for the kind whose value is n, listed in
            // StockCategories.Order; a mask matching no listed kind prints "nothing".
            foreach (StockCategories.Kind kind in StockCategories.Order)
                if ((kinds & (1 << (int)kind)) != 0) words.Add(kind.ToString());
            return words.Count > 0 ? string.Join("+", words) : "nothing";
        }

        private static string Inferred(Container chest)
        {
            Inventory inside = chest.GetInventory();
            if (inside == null) return string.Empty;
            List<string> names = new List<string>(4);
            HashSet<string> seen = new HashSet<string>();
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
            {
                // Items that are not sortable never shape what a chest reads as.
                if (item?.m_shared == null || !ChestSortRules.IsSortable(item)) continue;
                // seen keeps a name that fills several slots from being listed more than once.
                if (!seen.Add(item.m_shared.m_name)) continue;
                // A name is listed only if ChestSortRules.Accepts says this chest takes it, so an
                // empty string means the chest holds nothing it would accept.
                if (!ChestSortRules.Accepts(chest, item.m_shared.m_name)) continue;
                names.Add(Pretty(item.m_shared.m_name));
            }
            return names.Count == 0 ? string.Empty
                : string.Join(", ", names.Take(4)) + (names.Count > 4 ? ", ..." : string.Empty);
        }

        private static string Holding(Inventory inside)
        {
            Dictionary<string, int> totals = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
            {
                if (item?.m_shared == null || item.m_stack <= 0) continue;
                int seen;
                totals.TryGetValue(item.m_shared.m_name, out seen);
                // Stacks with the same name are summed across slots, so two slots of 50 and 30
                // show as 80.
                totals[item.m_shared.m_name] = seen + item.m_stack;
            }
            if (totals.Count == 0) return string.Empty;

            // Shows the six largest totals, largest first; with eight different names the line
            // ends ", and 2 more".
            return string.Join(", ", totals.OrderByDescending(entry => entry.Value).Take(6)
                .Select(entry => string.Format("{0} {1}", entry.Value, Pretty(entry.Key))))
                + (totals.Count > 6 ? string.Format(", and {0} more", totals.Count - 6) : string.Empty);
        }

        private static string Pretty(string sharedName)
        {
            string text = Localization.instance?.Localize(sharedName);
            // Falls back to the raw shared name when no localization is loaded or it returns
            // empty.
            return !string.IsNullOrEmpty(text) ? text : sharedName;
        }

        private static SettlerController Nearest(Vector3 to)
        {
            SettlerController nearest = null;
            float best = float.MaxValue;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                // Ties keep the settler found first, since a replacement needs a strictly smaller
                // distance.
                if (settler == null || !settler.IsValidSettler) continue;
                float distance = Vector3.Distance(to, settler.Position);
                if (distance < best) { best = distance; nearest = settler; }
            }
            return nearest;
        }
    }
}
