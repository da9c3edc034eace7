/*
 * Console command that picks the settler nearest the local player, asks the settlement storage
 * layer which chests that settler may use, and prints each one nearest first with its fill level,
 * its sorting rule and its largest holdings. Rule and Inferred classify each chest through
 * ChestSortRules, and the loop's tallies feed one summary line followed by fixed explanatory text.
 * LeftAlone then scans the cached scene containers for chests inside the same settlement that are
 * marked to be left alone, and lists those as well. Where and Compass turn the offset from player
 * to chest into a distance, bearing and height label.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Innangard
{
    /// <summary>
    /// inn.chests - what the settlement can and cannot reach
    /// </summary>
    ///
    /// <remarks>
    /// Lists every chest a resident could use, what it goes for and how full it is. It then
    /// lists the chests inside the settlement that are left alone and not used at all.
    /// </remarks>
    internal sealed class ChestCensusCommand : ConsoleCommand
    {
        public override string Name => "inn.chests";
        public override string Help => "- every chest this settlement can use: what it holds, what it is for, how full";
        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Console.instance.Print("Innangard: nobody is standing anywhere.");
                return;
            }

            // Nearest does no area check, so the chosen resident can belong to a settlement the
            // player is not standing in.
            SettlerController resident = Nearest(player.transform.position);
            if (resident == null)
            {
                Console.instance.Print("Innangard: no resident nearby to ask. Stand in a settlement.");
                return;
            }

            List<Container> usable = Jobs.SettlementStorage.Managed(resident);
            if (usable.Count == 0)
            {
                Console.instance.Print($"Innangard: {resident.PanelName} can use no chest here at all. " +
                    "A chest must stand inside the settlement, be placed by a player, and be open to it.");
                return;
            }

            // The intake list only decides whether Rule appends the ticked-for-the-settlement
            // suffix.
            List<Container> intake = resident.ResolveIntakeStorages();

            Vector3 asker = player.transform.position;
            // Sorts by full 3D distance from the player, so the listing runs nearest first.
            usable.Sort((left, right) => Vector3.Distance(asker, left.transform.position)
                .CompareTo(Vector3.Distance(asker, right.transform.position)));

            // A chest counts as told when it has kinds or a hand list, and as inferred when it has
            // neither but its contents give a guess. Chests skipped for a null inventory still
            // count in usable.Count, so the summary places them among those saying nothing.
            int told = 0, inferred = 0, full = 0, free = 0, used = 0;

            Console.instance.Print($"Innangard: {usable.Count} chest(s) {resident.PanelName} can use.");
            foreach (Container chest in usable)
            {
                Inventory inside = chest.GetInventory();
                if (inside == null) continue;

                // Counts occupied slots, not item quantities: a 4x2 chest with 3 empty slots
                // prints 5/8.
                int slots = inside.GetWidth() * inside.GetHeight();
                int empty = inside.GetEmptySlots();
                used += slots - empty;
                free += empty;
                if (empty == 0) full++;

                // Rule sets at most one of hasRule and hasGuess, so no chest is counted twice.
                string rule = Rule(chest, intake, out bool hasRule, out bool hasGuess);
                if (hasRule) told++;
                else if (hasGuess) inferred++;

                Console.instance.Print(
                    $"  {Where(player, chest)}  {slots - empty}/{slots} slots" +
                    (empty == 0 ? " FULL" : string.Empty) +
                    "  {" + rule + "}");

                string holding = Holding(inside);
                if (holding.Length > 0)
                    Console.instance.Print($"      {holding}");
            }

            Console.instance.Print(
                $"  -- {told} told what to hold, {inferred} going by what is in them, " +
                $"{usable.Count - told - inferred} saying nothing; {full} full; " +
                $"{used} slot(s) used and {free} free.");
            Console.instance.Print(
                "  A chest that says nothing takes anything it already has more than one of, " +
                "and an empty one takes anything at all. " +
                "That is the rule a settlement runs on when nobody marks anything.");
            Console.instance.Print(
                "  Set a chest to a kind and that kind is gathered into it from the chests " +
                "that merely hold it. A chest set to take everything away is emptied.");
            Console.instance.Print(
                "  A hand-picked list beats a kind: where two chests claim the same thing, " +
                "the hand-picked one takes it all and the other stays empty. " +
                "Clear the list to put them back on equal terms.");

            LeftAlone(player, resident);
        }

        // The chests inside the settlement that nobody here touches, nearest first.
        private static void LeftAlone(Player player, SettlerController asking)
        {
            List<Container> alone = new List<Container>();
            foreach (Container chest in SceneObjectCache.Get<Container>(1.0f))
            {
                // Skips settler inventories, inactive objects and any chest that ChestSortRules
                // does not mark as left alone.
                if (chest == null || chest is SettlerInventory ||
                    !chest.gameObject.activeInHierarchy || !ChestSortRules.LeftAlone(chest)) continue;
                if (asking.InSettlementArea(chest.transform.position))
                    alone.Add(chest);
            }
            if (alone.Count == 0) return;

            Vector3 asker = player.transform.position;
            alone.Sort((left, right) => Vector3.Distance(asker, left.transform.position)
                .CompareTo(Vector3.Distance(asker, right.transform.position)));

            Console.instance.Print(
                $"  {alone.Count} chest(s) left alone - yours, inside the " +
                "settlement, and nobody here touches them:");
            foreach (Container chest in alone)
            {
                Inventory inside = chest.GetInventory();
                // A chest with no inventory prints as 0/0 instead of being dropped.
                int slots = inside != null ? inside.GetWidth() * inside.GetHeight() : 0;
                int empty = inside != null ? inside.GetEmptySlots() : 0;
                Console.instance.Print(
                    $"  {Where(player, chest)}  {slots - empty}/{slots} slots" +
                    "  {LEFT ALONE}");
            }
        }

        private static string Where(Player player, Container chest)
        {
            Vector3 delta = chest.transform.position - player.transform.position;
            // Distance is measured on the ground plane only, and height is reported separately.
            float ground = new Vector2(delta.x, delta.z).magnitude;
            // Vertical offsets under 1.5 m are left out. For example, delta.y = -3.2 gives " 3m
            // down".
            string height = Mathf.Abs(delta.y) < 1.5f
                ? string.Empty
                : delta.y > 0f ? $" {delta.y:0}m up" : $" {-delta.y:0}m down";
            // The distance is rounded and right-aligned in four characters, and the whole label is
            // padded to 14 so the slot counts line up in a column.
            return $"{ground,4:0}m {Compass(delta)}{height}".PadRight(14);
        }

        private static string Compass(Vector3 there)
        {
            string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            // Atan2(x, z) measures the bearing from +z toward +x, so +z reads as N and +x as E.
            // For example, delta (1, 0, 1) gives 45°, which indexes NE. For -10°, Repeat gives
            // 350, and 350/45 rounds to 8, which wraps through % 8 to N.
            float bearing = Mathf.Atan2(there.x, there.z) * Mathf.Rad2Deg;
            return points[Mathf.RoundToInt(Mathf.Repeat(bearing, 360f) / 45f) % 8].PadRight(2);
        }

        // What this chest is for, in plain words.
        private static string Rule(Container chest, List<Container> intake, out bool hasRule, out bool hasGuess)
        {
            // The suffix is appended to whichever description is returned below.
            string used = intake.Contains(chest) ? ", ticked for the settlement" : string.Empty;

            // A kinds bitmask is checked first and wins over any hand-picked list on the same
            // chest.
            int kinds = ChestSortRules.KindsOf(chest);
            if (kinds != 0)
            {
                hasRule = true;
                hasGuess = false;
                return "for " + Kinds(kinds) + used;
            }

            if (ChestSortRules.IsConfigured(chest))
            {
                hasRule = true;
                hasGuess = false;
                HashSet<string> only = ChestSortRules.ReadItems(chest);
                // A configured chest with an empty list is the outbox. Otherwise up to four item
                // names are shown, followed by ", ..." when there are more.
                string names = only.Count == 0
                    ? "OUTBOX - nothing belongs here, so everything in it is taken away"
                    : $"by hand: {only.Count} item(s) - {string.Join(", ", only.Select(Pretty).Take(4))}" +
                      (only.Count > 4 ? ", ..." : string.Empty);
                return names + used;
            }

            // Inferred returns empty when nothing in the chest is both sortable and accepted, and
            // the chest then falls through to the empty description.
            string guess = Inferred(chest);
            if (guess.Length > 0)
            {
                hasRule = false;
                hasGuess = true;
                return "unmarked, reads as " + guess + used;
            }
            hasRule = false;
            hasGuess = false;
            return "unmarked and empty - a home for anything" + used;
        }

        private static string Kinds(int kinds)
        {
            List<string> wanted = new List<string>(4);
            // Bit n of the mask stands for the kind whose value is n, and names come out in
            // StockCategories.Order. For example, a mask of 0b101 lists the kinds with values 0
            // and 2.
            foreach (StockCategories.Kind kind in StockCategories.Order)
                if ((kinds & (1 << (int)kind)) != 0) wanted.Add(kind.ToString());
            return wanted.Count > 0 ? string.Join("+", wanted) : "nothing";
        }

        // What a chest that says nothing holds and would take more of.
        private static string Inferred(Container chest)
        {
            Inventory inside = chest.GetInventory();
            if (inside == null) return string.Empty;

            List<string> kept = new List<string>(4);
            HashSet<string> seen = new HashSet<string>();
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
            {
                if (item?.m_shared == null) continue;
                if (!ChestSortRules.IsSortable(item)) continue;
                // Each shared name is tested once, however many slots it fills, so Accepts is not
                // asked twice for the same item.
                if (!seen.Add(item.m_shared.m_name)) continue;
                if (!ChestSortRules.Accepts(chest, item.m_shared.m_name)) continue;
                kept.Add(Pretty(item.m_shared.m_name));
            }
            // At most four names are shown, with ", ..." when more were accepted.
            return kept.Count > 0 ? string.Join(", ", kept.Take(4)) + (kept.Count > 4 ? ", ..." : string.Empty) : string.Empty;
        }

        // What a chest holds, biggest stacks first.
        private static string Holding(Inventory inside)
        {
            Dictionary<string, int> held = new Dictionary<string, int>();
            foreach (ItemDrop.ItemData item in inside.GetAllItems())
            {
                if (item?.m_shared == null || item.m_stack <= 0) continue;
                // TryGetValue leaves soFar at 0 on first sight, so stacks add up across slots. For
                // example, stacks of 50 and 30 of one item give 80.
                held.TryGetValue(item.m_shared.m_name, out int soFar);
                held[item.m_shared.m_name] = soFar + item.m_stack;
            }
            if (held.Count == 0) return string.Empty;

            // The six largest totals are listed, and ties keep first-seen order because
            // OrderByDescending is stable. The count of remaining names is appended.
            return string.Join(", ",
                held.OrderByDescending(entry => entry.Value).Take(6)
                    .Select(entry => $"{entry.Value} {Pretty(entry.Key)}")) +
                (held.Count > 6 ? $", and {held.Count - 6} more" : string.Empty);
        }

        private static string Pretty(string sharedName)
        {
            // With no Localization instance, or an empty translation, the raw shared name is shown
            // instead.
            string translated = Localization.instance?.Localize(sharedName);
            return string.IsNullOrEmpty(translated) ? sharedName : translated;
        }

        private static SettlerController Nearest(Vector3 to)
        {
            SettlerController best = null;
            float bestAway = float.MaxValue;
            // The strict less-than means the first settler met wins a tie in distance.
            foreach (SettlerController one in SettlerController.Instances)
            {
                if (one == null || !one.IsValidSettler) continue;
                float away = Vector3.Distance(to, one.Position);
                if (away < bestAway) { bestAway = away; best = one; }
            }
            return best;
        }
    }
}
