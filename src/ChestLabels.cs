/*
 * Builds the text the player sees about settlement chests: the line over a hovered chest, a phrase
 * naming a chest as a destination, and a tooltip line saying which chest an item belongs in. Core
 * is shared by HoverLine and AsDestination. It checks, in turn, label, left-alone, catch-all,
 * kinds, configured list and contents, then returns a Mode and the short run of names that mode
 * shows. BelongsLine keeps each tooltip answer for one second per item name and open chest.
 * WorkOut finds the resident whose area holds the player and asks Destination which chest ranks
 * best for the item.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

// Everything the player is shown about a chest: what it is for, where it
// stands, and the line over one they are looking at. None of it is settlement
// logic, and none of it changes what a chest can do - these are the answers to
// "which one is mine?" and "will it take this?".
namespace Innangard
{
    internal static class ChestLabels
    {
        /// <summary>
        /// Cut shows at most this many names.
        /// </summary>
        private const int Shown = 3;
        /// <summary>
        /// Seconds that a tooltip answer is reused before it is worked out again.
        /// </summary>
        private const float AnswerLasts = 1f;

        /// <summary>
        /// Indexed like the bearing, from 0 for north clockwise in 45-degree steps.
        /// </summary>
        private static readonly string[] Points =
        {
            "$inn_compass_n", "$inn_compass_ne", "$inn_compass_e", "$inn_compass_se",
            "$inn_compass_s", "$inn_compass_sw", "$inn_compass_w", "$inn_compass_nw",
        };

        // What it says it is, with HoverLine and AsDestination deciding how to
        // say it - a name and a kind from the player, a belief only for a guess.
        internal enum Mode { Named, Mine, Kinds, List, Outbox, CatchAll, Guess, Empty }

        internal static string Core(Container chest, out Mode mode)
        {
            string label = ChestSortRules.LabelOf(chest);
            // A label overrides everything else, including kinds and lists.
            if (label.Length > 0) { mode = Mode.Named; return label; }
            if (ChestSortRules.LeftAlone(chest)) { mode = Mode.Mine; return string.Empty; }
            if (ChestSortRules.IsCatchAll(chest)) { mode = Mode.CatchAll; return string.Empty; }

            int kinds = ChestSortRules.KindsOf(chest);
            if (kinds != 0)
            {
                mode = Mode.Kinds;
                // Localized titles of every kind whose bit is set, in StockCategories.Order.
                return Cut(StockCategories.Order
                    .Where(kind => (kinds & (1 << (int)kind)) != 0)
                    .Select(kind => Localization.instance.Localize(StockCategories.TitleKey(kind))));
            }

            if (ChestSortRules.IsConfigured(chest))
            {
                HashSet<string> items = ChestSortRules.ItemsOf(chest);
                if (items.Count == 0) { mode = Mode.Outbox; return string.Empty; }
                mode = Mode.List;
                // Hand-picked names are sorted alphabetically by their shown text before cutting.
                return Cut(items.Select(Pretty).OrderBy(name => name));
            }

            // Read, not written: this is the settlement's belief about the
            // chest, and it could be wrong or about to change.
            ChestContents.Summary contents = ChestContents.Of(chest);
            if (contents == null || contents.UsedSortable == 0) { mode = Mode.Empty; return string.Empty; }
            mode = Mode.Guess;
            // Only names that Dominates accepts are shown, most slots first; 3 slots of wood with
            // 1 of stone shows just wood.
            return Cut(contents.SortableSlots
                .Where(entry => contents.Dominates(entry.Key))
                .OrderByDescending(entry => entry.Value)
                .Select(entry => Pretty(entry.Key)));
        }

        // The line over the chest under the player's crosshair.
        internal static string HoverLine(Container chest)
        {
            Mode mode;
            string core = Core(chest, out mode);
            string verb;
            switch (mode)
            {
                case Mode.Named: verb = "<color=#FFD27F>" + core + "</color>"; break;
                case Mode.Mine: verb = Localization.instance.Localize("$inn_chest_hover_mine"); break;
                case Mode.Kinds:
                case Mode.List: verb = string.Format(Localization.instance.Localize("$inn_chest_hover_for"), core); break;
                case Mode.Outbox: verb = Localization.instance.Localize("$inn_chest_hover_outbox"); break;
                case Mode.CatchAll: verb = Localization.instance.Localize("$inn_chest_hover_catch_all"); break;
                case Mode.Guess: verb = string.Format(Localization.instance.Localize("$inn_chest_hover_guess"), core); break;
                default: verb = Localization.instance.Localize("$inn_chest_hover_empty"); break;
            }

            string line = verb;
            bool setBySettlement = false;
            // Only kind and catch-all chests can have their text replaced by the settlement's
            // composed name.
            if (mode == Mode.Kinds || mode == Mode.CatchAll)
            {
                if (ChestPlan.SetBySettlementNow(chest))
                {
                    string summary = ChestPlan.ComposedName(chest);
                    line = string.Format(Localization.instance.Localize("$inn_chest_hover_settlement"),
                        summary.Length > 0 ? "<color=#FFD27F>" + summary + "</color>" : line);
                    setBySettlement = true;
                }
            }

            // The kept-out note is appended only when the settlement has not set the chest.
            if (!setBySettlement && ChestSortRules.KeptOut(chest) && ChestPlan.OnFor(chest))
                line += "\n" + Localization.instance.Localize("$inn_chestplan_kept_out_line");

            Inventory inside = chest.GetInventory();
            // The full suffix goes after everything else, including any kept-out line.
            if (inside != null && inside.GetEmptySlots() == 0)
                line += Localization.instance.Localize("$inn_chest_hover_full");

            return line;
        }

        // How a chest reads as a destination in a sentence being built for the
        // player.
        internal static string AsDestination(Container chest)
        {
            Mode mode;
            string core = Core(chest, out mode);
            switch (mode)
            {
                case Mode.Named: return core;
                case Mode.Kinds:
                case Mode.List: return string.Format(Localization.instance.Localize("$inn_chest_tip_chest_for"), core);
                case Mode.Guess: return string.Format(Localization.instance.Localize("$inn_chest_tip_chest_with"), core);
                case Mode.CatchAll: return Localization.instance.Localize("$inn_chest_tip_catch_all");
                // Mine, Outbox and Empty chests all fall through to the empty-chest phrase.
                default: return Localization.instance.Localize("$inn_chest_tip_an_empty_chest");
            }
        }

        // Enough of a list to recognise it, never a wall.
        internal static string Cut(IEnumerable<string> names)
        {
            List<string> all = names.Where(name => !string.IsNullOrEmpty(name)).ToList();
            if (all.Count <= Shown) return string.Join(", ", all);
            // Empty names are dropped before counting; five names show the first three followed by
            // " … (+2)".
            return string.Join(", ", all.Take(Shown)) + string.Format(" … (+{0})", all.Count - Shown);
        }

        internal static string Pretty(string sharedName)
        {
            string text = Localization.instance?.Localize(sharedName);
            return !string.IsNullOrEmpty(text) ? text : sharedName;
        }

        // The distance and bearing from `from` to the chest, or "here" when
        // it is close by.
        internal static string Where(Vector3 from, Container chest)
        {
            Vector3 there = chest.transform.position - from;
            float across = new Vector2(there.x, there.z).magnitude;
            // Less than 2 m away horizontally reads as "here", with no bearing.
            if (across < 2f) return Localization.instance.Localize("$inn_chest_tip_here");

            float angle = Mathf.Atan2(there.x, there.z) * Mathf.Rad2Deg;
            string point = Localization.instance.Localize(Points[Mathf.RoundToInt(Mathf.Repeat(angle, 360f) / 45f) % 8]);
            // The distance is rounded to whole metres.
            return string.Format(Localization.instance.Localize("$inn_chest_tip_where"), Mathf.RoundToInt(across), point);
        }

        // ---- says which chest the item under the cursor belongs in

        private struct Answer
        {
            /// <summary>
            /// The unscaled time after which the cached line is no longer used.
            /// </summary>
            internal float Until;
            internal string Line;
        }

        /// <summary>
        /// Keyed by item name and the open chest's instance ID, with 0 when the item is not in an
        /// open chest, so the same item gets separate answers inside a chest and elsewhere.
        /// </summary>
        private static readonly Dictionary<(string, int), Answer> Answers = new Dictionary<(string, int), Answer>();

        // What the tooltip should add about this item, or nothing at all - the
        // player stands in no resident's settlement.
        internal static string BelongsLine(ItemDrop.ItemData item)
        {
            Player player = Player.m_localPlayer;
            // An unsortable item, or one with the inventory screen closed, adds nothing to the
            // tooltip.
            if (player == null || item?.m_shared == null || !ChestSortRules.IsSortable(item)
                || InventoryGui.instance == null || !InventoryGui.IsVisible()) return string.Empty;

            Container open = InventoryGui.instance.m_currentContainer;
            // Settler inventories never count as the chest that holds the item.
            bool inside = open != null && !(open is SettlerInventory)
                && open.GetInventory() != null && open.GetInventory().ContainsItem(item);
            var key = (item.m_shared.m_name, inside ? open.GetInstanceID() : 0);
            Answer remembered;
            if (Answers.TryGetValue(key, out remembered) && Time.unscaledTime < remembered.Until)
                return remembered.Line;
            // The cache is emptied all at once past 256 entries; otherwise an expired entry stays
            // until its key is asked for again.
            if (Answers.Count > 256) Answers.Clear();

            string line;
            using (Perf.Scope scope = Perf.Measure("chest.tooltip")) line = WorkOut(player, item, inside ? open : null);
            Answers[key] = new Answer { Until = Time.unscaledTime + AnswerLasts, Line = line };
            return line;
        }

        private static string WorkOut(Player player, ItemDrop.ItemData item, Container heldIn)
        {
            Vector3 here = player.transform.position;
            SettlerController resident = ResidentHere(here);
            // Outside every resident's area the tooltip gains nothing.
            if (resident == null) return string.Empty;

            Container chest = Destination(resident, item, heldIn, here,
                out bool stays, out bool fullAtRule);
            string text;
            // Staying put outranks a destination; with neither, the text says whether a matching
            // chest was full or nothing fits at all.
            if (stays) text = Localization.instance.Localize("$inn_chest_tip_stays");
            else if (chest != null)
                text = string.Format(Localization.instance.Localize("$inn_chest_tip_belongs"),
                    AsDestination(chest), Where(here, chest));
            else text = Localization.instance.Localize(
                fullAtRule ? "$inn_chest_tip_full" : "$inn_chest_tip_nowhere");

            return "\n<color=#C8B896>" + text + "</color>";
        }

        // Where a resident would carry this item, or whether it stays in
        // `heldIn`, the chest already holding it.
        internal static Container Destination(SettlerController asking, ItemDrop.ItemData item,
            Container heldIn, Vector3 here, out bool stays, out bool fullAtRule)
        {
            // The chest list is rebuilt on every call.
            return Destination(asking, item, heldIn, here, SettlementChests(asking), out stays, out fullAtRule);
        }

        // The chests the settlement manages, plus the chest the player has
        // open when the settlement could use it.
        internal static List<Container> SettlementChests(SettlerController asking)
        {
            List<Container> chests = Innangard.Jobs.SettlementStorage.Managed(asking);
            Container opened = InventoryGui.instance != null ? InventoryGui.instance.m_currentContainer : null;
            // The open chest is added only if it is not already listed and passes each check here,
            // including lying inside the asking settler's area and granting access to the
            // settlement owner's id.
            if (opened != null && !(opened is SettlerInventory) && !chests.Contains(opened)
                && ChestSortRules.IsStationaryPlayerChest(opened) && !ChestSortRules.LeftAlone(opened)
                && !Trade.TradeChest.Is(opened)
                && asking.InSettlementArea(opened.transform.position)
                && opened.CheckAccess(asking.SettlementOwnerId)) chests.Add(opened);
            return chests;
        }

        internal static Container Destination(SettlerController asking, ItemDrop.ItemData item,
            Container heldIn, Vector3 here, List<Container> chests, out bool stays, out bool fullAtRule)
        {
            string name = item.m_shared.m_name;
            // Merit is how well the current chest claims the item, with lower being better;
            // int.MaxValue means it makes no claim or is not a settlement chest.
            int merit = heldIn != null && chests.Contains(heldIn) ? ChestSortRules.HoldsAlready(heldIn, name) : int.MaxValue;

            Container best = null;
            int bestMerit = int.MaxValue;
            float bestScore = float.MaxValue;
            fullAtRule = false;
            foreach (Container candidate in chests)
            {
                // The chest already holding the item is never its own destination.
                if (candidate == heldIn) continue;
                int claim = ChestSortRules.Precision(candidate, name);
                // Skips chests that make no claim or claim worse than the best found so far.
                if (claim == int.MaxValue || claim > bestMerit) continue;

                Inventory inventory = candidate.GetInventory();
                if (inventory == null) continue;
                int room = inventory.FindFreeStackSpace(name, item.m_worldLevel);
                // Room counts space left on existing stacks plus empty slots times the stack size;
                // with no stack space and 2 empty slots of 50, that is 100.
                if (room + inventory.GetEmptySlots() * item.m_shared.m_maxStackSize <= 0)
                { fullAtRule |= claim < ChestSortRules.ByRoom; continue; }

                // Free stack space scores 0, otherwise 1, plus a thousandth per metre; 20 m with
                // stack space scores 0.02 and beats 5 m without it at 1.005.
                float score = (room > 0 ? 0f : 1f) + Vector3.Distance(here, candidate.transform.position) * 0.001f;
                // A strictly better claim always wins; an equal claim wins only with a lower
                // score.
                if (claim < bestMerit || score < bestScore)
                { bestMerit = claim; bestScore = score; best = candidate; }
            }
            // The item stays when its chest claims it and no candidate claims strictly better;
            // merit 2 against a best of 2 stays.
            stays = merit != int.MaxValue && (best == null || bestMerit >= merit);
            return stays ? null : best;
        }

        // The nearest settler whose settlement area holds this point.
        internal static SettlerController ResidentHere(Vector3 here)
        {
            SettlerController nearest = null;
            float best = float.MaxValue;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                // Unlike the console census, a settler counts only if its settlement area contains
                // the point.
                if (settler == null || !settler.IsValidSettler || !settler.InSettlementArea(here)) continue;
                float distance = Vector3.Distance(here, settler.Position);
                if (distance < best) { best = distance; nearest = settler; }
            }
            return nearest;
        }
    }
}
