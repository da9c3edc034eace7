using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// What a chest WILL take - says so before you fill it, lists what it HOLDS after
    /// </summary>
    ///
    /// <remarks>
    /// Builds the line shown when hovering a chest, and the line that says where an item under
    /// the cursor belongs. Everything is answered from state already on the machine.
    /// </remarks>
    internal static class ChestLabels
    {
        private const int Shown = 3;

        // How long one answer is trusted for.
        private const float AnswerLasts = 1.0f;

        private struct Answer
        {
            internal float Until;
            internal string Line;
        }

        // (item name | chest instance id) => the line, for a short while.
        private static readonly Dictionary<string, Answer> Answers = new Dictionary<string, Answer>();

        internal enum Mode { Named, Mine, Kinds, List, Outbox, CatchAll, Guess, Empty }

        // The label itself - what a chest ANNOUNCES itself as, before it is folded into any
        // sentence.
        internal static string Core(Container chest, out Mode mode)
        {
            string named = ChestSortRules.LabelOf(chest);
            if (named.Length > 0)
            {
                mode = Mode.Named;
                return named;
            }

            // The left-alone check comes after a custom label, so a named chest shows its name
            // even when it is left alone.
            if (ChestSortRules.LeftAlone(chest)) { mode = Mode.Mine; return string.Empty; }

            if (ChestSortRules.IsCatchAll(chest)) { mode = Mode.CatchAll; return string.Empty; }

            int kinds = ChestSortRules.KindsOf(chest);
            if (kinds != 0)
            {
                mode = Mode.Kinds;
                return Cut(StockCategories.Order
                    .Where(kind => (kinds & (1 << (int)kind)) != 0)
                    .Select(kind => Localization.instance.Localize(StockCategories.TitleKey(kind))));
            }

            if (ChestSortRules.IsConfigured(chest))
            {
                HashSet<string> only = ChestSortRules.ReadItems(chest);
                // An empty list is the OUTBOX: everything sortable is taken out of it.
                if (only.Count == 0) { mode = Mode.Outbox; return string.Empty; }
                mode = Mode.List;
                return Cut(only.Select(Pretty).OrderBy(name => name));
            }

            // An unmarked chest reads as what it holds most of.
            ChestContents.Summary holds = ChestContents.Of(chest);
            // Unsortable contents alone leave a chest reading as empty.
            if (holds == null || holds.UsedSortable == 0)
            {
                mode = Mode.Empty;
                return string.Empty;
            }

            mode = Mode.Guess;
            // Guessed names are ordered by slots taken, most first. Only names that dominate are
            // listed, so ties all appear.
            return Cut(holds.SortableSlots
                .Where(entry => holds.Dominates(entry.Key))
                .OrderByDescending(entry => entry.Value)
                .Select(entry => Pretty(entry.Key)));
        }

        internal static string HoverLine(Container chest)
        {
            string core = Core(chest, out Mode mode);

            string line;
            switch (mode)
            {
                case Mode.Named: line = "<color=#FFD27F>" + core + "</color>"; break;
                case Mode.Mine: line = Localization.instance.Localize("$inn_chest_hover_mine"); break;
                case Mode.Kinds: line = string.Format(Localization.instance.Localize("$inn_chest_hover_for"), core); break;
                case Mode.List: line = string.Format(Localization.instance.Localize("$inn_chest_hover_for"), core); break;
                case Mode.Outbox: line = Localization.instance.Localize("$inn_chest_hover_outbox"); break;
                case Mode.CatchAll: line = Localization.instance.Localize("$inn_chest_hover_catch_all"); break;
                case Mode.Guess: line = string.Format(Localization.instance.Localize("$inn_chest_hover_guess"), core); break;
                default: line = Localization.instance.Localize("$inn_chest_hover_empty"); break;
            }

            Inventory contents = chest.GetInventory();
            // The full marker is appended whatever the mode, including left-alone and named
            // chests.
            if (contents != null && contents.GetEmptySlots() == 0)
                line += Localization.instance.Localize("$inn_chest_hover_full");

            return line;
        }

        // THE CHEST, as it reads inside a sentence that says where an item belongs.
        internal static string AsDestination(Container chest)
        {
            string core = Core(chest, out Mode mode);

            switch (mode)
            {
                case Mode.Named: return core;
                case Mode.Kinds: return string.Format(Localization.instance.Localize("$inn_chest_tip_chest_for"), core);
                case Mode.List: return string.Format(Localization.instance.Localize("$inn_chest_tip_chest_for"), core);
                case Mode.Guess: return string.Format(Localization.instance.Localize("$inn_chest_tip_chest_with"), core);
                case Mode.CatchAll: return Localization.instance.Localize("$inn_chest_tip_catch_all");
                // Outbox, left-alone and empty chests all read as "an empty chest" here.
                // Destination is not expected to pick the first two.
                default: return Localization.instance.Localize("$inn_chest_tip_an_empty_chest");
            }
        }

        // At most three names and a count of the rest.
        internal static string Cut(IEnumerable<string> names)
        {
            List<string> shown = names.Where(name => !string.IsNullOrEmpty(name)).ToList();
            if (shown.Count <= Shown) return string.Join(", ", shown);
            // For example, five names show the first three followed by " … (+2)". Empty names are
            // dropped before counting.
            return string.Join(", ", shown.Take(Shown)) + string.Format(" … (+{0})", shown.Count - Shown);
        }

        internal static string Pretty(string sharedName)
        {
            string translated = Localization.instance?.Localize(sharedName);
            return string.IsNullOrEmpty(translated) ? sharedName : translated;
        }

        internal static string Where(Vector3 from, Container chest)
        {
            Vector3 delta = chest.transform.position - from;
            float ground = new Vector2(delta.x, delta.z).magnitude;
            // Within 2 m horizontally the chest is "here" and no bearing is given. Height is
            // ignored.
            if (ground < 2f) return Localization.instance.Localize("$inn_chest_tip_here");

            string[] points = { "N", "NE", "E", "SE", "S", "SW", "W", "NW" };
            float bearing = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
            return string.Format("{0:0} m {1}", ground,
                points[Mathf.RoundToInt(Mathf.Repeat(bearing, 360f) / 45f) % 8]);
        }

        // The line that says where an item under the cursor BELONGS - and nothing else.
        internal static string BelongsLine(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item?.m_shared == null || !ChestSortRules.IsSortable(item) ||
                InventoryGui.instance == null || !InventoryGui.IsVisible()) return string.Empty;

            // Keyed on the item's name and the open chest it is in, if any.
            Container held = InventoryGui.instance.m_currentContainer;
            // The item must really be in the open container. Otherwise the player's own inventory
            // items would be ranked as if held in that chest.
            bool inAContainer = held != null && !(held is SettlerInventory) && held.GetInventory() != null && held.GetInventory().ContainsItem(item);

            // "-" marks items that are not inside an open chest, so their answer is shared across
            // chests.
            string key = item.m_shared.m_name + "|" + (inAContainer ? held.GetInstanceID().ToString() : "-");
            if (Answers.TryGetValue(key, out Answer remembered) && Time.unscaledTime < remembered.Until)
                return remembered.Line;
            // Clearing the whole cache past 256 entries keeps it bounded. Expired entries are
            // otherwise never removed.
            if (Answers.Count > 256) Answers.Clear();

            string line = WorkOut(player, item, inAContainer ? held : null);
            Answers[key] = new Answer { Until = Time.unscaledTime + AnswerLasts, Line = line };
            return line;
        }

        private static string WorkOut(Player player, ItemDrop.ItemData item, Container heldIn)
        {
            Vector3 here = player.transform.position;
            SettlerController asking = ResidentHere(here);
            if (asking == null) return string.Empty;

            Container destination = Destination(asking, item, heldIn, here, out bool stays, out bool fullAtRule);

            string line;
            if (stays) line = Localization.instance.Localize("$inn_chest_tip_stays");
            else if (destination != null) line = string.Format(Localization.instance.Localize("$inn_chest_tip_belongs"), AsDestination(destination), Where(here, destination));
            else line = Localization.instance.Localize(fullAtRule ? "$inn_chest_tip_full" : "$inn_chest_tip_nowhere");

            return "\n<color=#C8B896>" + line + "</color>";
        }

        // WHERE this item BELONGS among the chests the settlement uses, plus the chest that is
        // open right now if the settlement may use it.
        //
        // stays: the chest already holding the item ranks at least as well as the best other
        // chest, so the item has nowhere better to go.
        internal static Container Destination(SettlerController asking, ItemDrop.ItemData item, Container heldIn,
            Vector3 here, out bool stays, out bool fullAtRule)
        {
            string shared = item.m_shared.m_name;

            List<Container> storage = Innangard.Jobs.SettlementStorage.Managed(asking);

            // The chest that is open is offered too, when it is one the settlement could use.
            Container open = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            // The open chest has to pass the same kind of filters the settlement applies,
            // including access for the settlement owner, before it competes.
            bool offered = open != null && !(open is SettlerInventory) && !storage.Contains(open) &&
                ChestSortRules.IsStationaryPlayerChest(open) && !ChestSortRules.LeftAlone(open) && !Innangard.Trade.TradeChest.Is(open) &&
                asking.InSettlementArea(open.transform.position) && open.CheckAccess(asking.SettlementOwnerId);
            if (offered) storage.Add(open);

            // int.MaxValue means "not held in a usable chest", which makes stays false below.
            int held = heldIn != null && (offered || storage.Contains(heldIn))
                ? ChestSortRules.HoldsAlready(heldIn, shared) : int.MaxValue;

            Container best = null;
            int bestRank = int.MaxValue;
            float bestAway = float.MaxValue;
            fullAtRule = false;

            foreach (Container chest in storage)
            {
                // The holding chest is judged separately through held and never competes against
                // itself.
                if (chest == heldIn) continue;

                int rank = ChestSortRules.Precision(chest, shared);
                // A lower Precision rank is a closer match. int.MaxValue means the chest will not
                // take the item at all.
                if (rank == int.MaxValue) continue;
                if (rank > bestRank) continue;

                Inventory space = chest.GetInventory();
                if (space == null) continue;
                // Room is measured as free stack space plus empty slots times the maximum stack.
                // Zero means the item cannot go in.
                if (space.FindFreeStackSpace(shared, item.m_worldLevel) +
                    space.GetEmptySlots() * item.m_shared.m_maxStackSize <= 0)
                {
                    // Only a chest whose rule names this item counts as full for it.
                    fullAtRule |= rank < ChestSortRules.ByRoom;
                    continue;
                }

                // A chest with an existing partial stack beats any empty-slot chest of the same
                // rank. Distance only breaks ties, at 0.001 per metre, so 999 m still stays under
                // 1.
                float away = (space.FindFreeStackSpace(shared, item.m_worldLevel) > 0 ? 0f : 1f) +
                    Vector3.Distance(here, chest.transform.position) * 0.001f;

                if (rank < bestRank || (rank == bestRank && away < bestAway))
                { bestRank = rank; bestAway = away; best = chest; }
            }

            // On a tie, the item stays where it is instead of moving to an equally ranked chest.
            stays = held != int.MaxValue && (best == null || held <= bestRank);
            return stays ? null : best;
        }

        // THE RESIDENT WHOSE GROUND THIS IS - the nearest one whose settlement area holds
        // this spot, or null.
        internal static SettlerController ResidentHere(Vector3 here)
        {
            SettlerController nearest = null;
            float away = float.MaxValue;
            foreach (SettlerController one in SettlerController.Instances)
            {
                if (one == null || !one.IsValidSettler || !one.InSettlementArea(here)) continue;
                float distance = Vector3.Distance(here, one.Position);
                if (distance < away) { away = distance; nearest = one; }
            }
            return nearest;
        }

    }
}
