using System;
using System.Diagnostics;
using Innangard.Trade;
using Innangard.UI;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;

namespace Innangard
{
    internal static partial class ChestWindow
    {
        #region The window

        /// <summary>Titles the open chest by its label, shows the strip, and frames the slots.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
        private static class UpdatePatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance)
            {
                // Any exception is logged here, so it never reaches the game's caller of
                // UpdateContainer.
                try
                { 
                    Show(__instance);
                }
                catch (Exception ex) { Diagnostics.Log("Innangard[stores]: the chest window's own line failed - " + ex.Message); }
            }

            private static void Show(InventoryGui gui)
            {
                // Runs with the game's own container update, every frame the window is open.
                using (Perf.Measure("chest.window"))
                {
                    var open = gui.m_currentContainer;
                    var grid = gui.m_containerGrid;
                    // The title and strip apply only to an open, stationary player chest. For
                    // anything else the state is cleared.
                    var showing = open != null && gui.IsContainerOpen() && ChestSortRules.IsStationaryPlayerChest(open);
                    Refresh(showing ? open : null);
                    // The chest's label as its title; a chest without one keeps the game's.
                    if (showing && _label.Length > 0) Title(gui, _label);
                    var settable = showing && _settable;
                    // A strip that could not be built counts as not settable, so nothing below
                    // touches _pinAll or _hint.
                    if (settable && !Build(gui)) settable = false;
                    if (_strip != null && _strip.gameObject.activeSelf != settable) _strip.gameObject.SetActive(settable);
                    var inventory = open?.GetInventory();
                    // Frames only where the grid shows this chest's own inventory.
                    var marking = settable && FramesOn && grid != null && inventory != null && ReferenceEquals(grid.m_inventory, inventory);
                    // A chest that was told what it holds is judged by its rule alone; the others against the settlement's chests.
                    var caught_all = settable && _catchAll;
                    // told needs marking, so the rule is read only while frames are being drawn.
                    var told = marking && !caught_all && _toldRule;
                    if (settable)
                    {
                        // The pin shows only for chests that take pins, never those told kinds or
                        // catch-all.
                        var showPin = !_kinds && !caught_all;
                        if (_pinAll.gameObject.activeSelf != showPin) _pinAll.gameObject.SetActive(showPin);
                        LayOut(showPin);
                        if (_framesShown != FramesOn) PaintFrames();
                        // The timed remark while it lasts, else the plain sentence; the text is written only when it changes.
                        var hint = _said != null && _saidFor == open && Time.unscaledTime < _saidUntil ? _saidShown : (_said = null) ?? _plainHint;
                        // Compared by reference: the same string object is written once. A
                        // recomputed sentence is written once more even if its words match.
                        if (!ReferenceEquals(hint, _hintShown))
                        {
                            _hint.text = hint;
                            _hintShown = hint;
                        }
                    }

                    if (grid?.m_elements == null) return;
                    // Marks again only when something they are drawn from changed, or the verdicts ran out.
                    var first = grid.m_elements.Count > 0 ? grid.m_elements[0] : null;
                    var contents = open != null ? open.m_lastRevision : 0;
                    var slots = inventory != null ? inventory.m_inventory.Count : -1;
                    // Every input to the marks is compared: the chest, the inventory shown, the
                    // first element and element count (a rebuilt grid), the chest's revision, the
                    // slot count and the state stamp.
                    if (marking == _marked && ReferenceEquals(open, _markedFor) && ReferenceEquals(grid.m_inventory, _markedGrid) && ReferenceEquals(first, _markedFirst)
                        && grid.m_elements.Count == _markedCount && contents == _markedContents && slots == _markedSlots
                        && _stateStamp == _markedStamp && !(marking && !told && VerdictsDue(open))) return;
                    _marked = marking;
                    _markedFor = open;
                    _markedGrid = grid.m_inventory;
                    _markedFirst = first;
                    _markedCount = grid.m_elements.Count;
                    _markedContents = contents;
                    _markedSlots = slots;
                    _markedStamp = _stateStamp;
                    Mark(grid, open, inventory, marking, told);
                }
            }

            /// <summary>Mark what is in the container: the items that keep to what was told about it, and the frames where that matters.</summary>
            /// <remarks>A chest that was told what it holds frames each item by its rule; any other chest asks where the settlement would put it. Slots with no verdict carry no frame.</remarks>
            private static void Mark(InventoryGrid grid, Container open, Inventory inventory, bool marking, bool told)
            {
                using (Perf.Measure("chest.window/mark"))
                {

                    // Renewed once before the loop, so every slot reads from the same table.
                    if (marking && !told && VerdictsDue(open)) RenewVerdicts(open);
                    foreach (var square in grid.m_elements)
                    {
                        if (square == null) continue;
                        var had = square.transform.Find(MarkName);

                        if (!marking)
                        {
                            // Frames are hidden, not destroyed, so they are reused when marking
                            // resumes.
                            if (had != null && had.gameObject.activeSelf) had.gameObject.SetActive(false);
                            continue;
                        }

                        var item = inventory.GetItemAt(square.Position.x, square.Position.y);
                        // Only items the rules can sort get a verdict.
                        var tint = item?.m_shared != null && ChestSortRules.IsSortable(item) ? told ? BelongsByRule(open, _kindsMask, item.m_shared.m_name) ? Belongs : Leaves : FromContents(open, item) : (Color?)null;
                        if (tint == null)
                        {
                            if (had != null && had.gameObject.activeSelf) had.gameObject.SetActive(false);
                            continue;
                        }
                        var frame = FrameOn(square, had);
                        if (!frame.gameObject.activeSelf) frame.gameObject.SetActive(true);
                        Colour(frame, tint.Value);
                    }
                }
            }
        }
        #endregion

        #region Timing
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
        private static class OpenWatchPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Container container, out long __state)
            {
                if (container != null) Perf.Watch("a chest window opened", 6);
                // The start time reaches the postfix through Harmony's __state.
                __state = System.Diagnostics.Stopwatch.GetTimestamp();
            }

            [HarmonyPostfix]
            private static void Postfix(long __state) => Perf.Add("game/inventorygui.show", System.Diagnostics.Stopwatch.GetTimestamp() - __state);
        }

        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Update))]
        private static class UpdateWatchPatch
        {
            [HarmonyPrefix]
            private static void Prefix(out long __state) => __state = System.Diagnostics.Stopwatch.GetTimestamp();

            [HarmonyPostfix]
            private static void Postfix(long __state) => Perf.Add("game/inventorygui.update", System.Diagnostics.Stopwatch.GetTimestamp() - __state);
        }
        #endregion

        #region Closing
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.CloseContainer))]
        private static class CloseRestackPatch
        {
            /// <summary>
            /// Runs before the game's CloseContainer, so it sees the container as the game held it
            /// before closing.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(InventoryGui __instance)
            {
                var open = __instance?.m_currentContainer;
                // Only the owner of a networked chest restacks it.
                if (open == null || open.m_nview == null || !open.m_nview.IsValid() || !open.m_nview.IsOwner()) return;
             
                // Only a player's stationary chest, never a settler's own inventory.
                if (open is SettlerInventory || !ChestSortRules.IsStationaryPlayerChest(open)) return;
                // A failed restack is logged and does not stop the window closing.
                try
                {
                    TradeGoods.Restack(open);
                }
                catch (Exception ex) { Diagnostics.Log("Innangard[stores]: could not restack a chest on closing - " + ex.Message); }
            }
        }
        #endregion

        #region The pin

        /// <summary>With the modifier held, a right-click pins or unpins an item; a plain right-click still does what it does anywhere else.</summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnRightClickItem))]
        private static class PinPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item)
            {
                // True lets the game's own right-click run. The pin takes over only for the chest
                // grid with the modifier held.
                if (item?.m_shared == null || grid == null || grid != __instance.m_containerGrid || !InnInput.ModifierHeld()) return true;
                var open = __instance.m_currentContainer;
                if (!ChestSortRules.IsStationaryPlayerChest(open) || !Settable(open) || !ChestPlan.ManagedHere(open)) return true;
                if (!ChestSortRules.IsSortable(item))
                {
                    Say("$inn_chest_pin_not_sortable");
                    // False skips the game's own right-click for this item.
                    return false;
                }
                // False when the chest's rule takes no pins: it is catch-all or told its kinds, as
                // the remark says.
                if (!ChestSortRules.TogglePin(open, item.m_shared.m_name, out var pinned))
                {
                    Say(Keyed(ChestSortRules.IsCatchAll(open) ? "$inn_chest_pin_is_catch_all_plain" : "$inn_chest_pin_is_kinds"));
                    return false;
                }
                // The item's name, passed through Pretty, fills the sentence's {0}.
                Say(string.Format(Localization.instance.Localize(pinned ? "$inn_chest_pinned_one" : "$inn_chest_unpinned_one"), ChestLabels.Pretty(item.m_shared.m_name)));
                return false;
            }
        }

        /// <summary>
        /// typeof(int) picks the GetTooltip overload that takes one int.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), typeof(int))]
        private static class TooltipPatch
        {
            [HarmonyPostfix]
            private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
            {
                try 
                {
                    // The line is appended to the game's tooltip. On failure the game's tooltip is
                    // left as it was.
                    __result = __result + ChestLabels.BelongsLine(__instance);
                }
                catch (Exception ex) { Diagnostics.Log("Innangard[stores]: could not say where " + __instance?.m_shared?.m_name + " belongs - " + ex.Message); }
            }
        }
        #endregion
    }
}
