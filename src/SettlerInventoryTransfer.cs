/*
 * Hooks both Inventory.MoveItemToThis overloads and InventoryGui.Hide to adjust items as they move
 * between a settler's container and the local player. Each prefix builds a State: Before takes an
 * equipped item off the settler before it leaves, and PackBeforeGift snapshots the settler's items
 * when the player is giving. Harmony hands that State to the postfix, where After re-equips an
 * item that never left, MarkGifts tags gear that newly arrived, and Unland clears cargo marks once
 * something reaches the player's inventory.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal static class SettlerInventoryTransfer
    {
        /// <summary>
        /// Decides which item types count as gear for gift marking; a null item or null m_shared
        /// gives an empty nullable and so false.
        /// </summary>
        private static bool IsGear(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.ItemType? kind = item?.m_shared?.m_itemType;
            if (!kind.HasValue)
            {
                return false;
            }
            switch (kind.Value)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.Helmet:
                case ItemDrop.ItemData.ItemType.Chest:
                case ItemDrop.ItemData.ItemType.Legs:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Shoulder:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns a snapshot only when the open container is a settler whose inventory is the
        /// destination and the source is the local player's inventory; any other move gets null,
        /// which makes MarkGifts do nothing.
        /// </summary>
        private static HashSet<ItemDrop.ItemData> PackBeforeGift(Inventory destination, Inventory source)
        {
            SettlerInventory target = InventoryGui.instance?.m_currentContainer as SettlerInventory;
            Player player = Player.m_localPlayer;
            if (target == null || player == null || destination == null ||
                target.GetInventory() != destination || source != player.GetInventory())
            {
                return null;
            }
            // The set compares ItemData references, so an item counts as new later only if it is a
            // different object from every one held now.
            return new HashSet<ItemDrop.ItemData>(destination.GetAllItems());
        }

        private static void MarkGifts(Inventory destination, HashSet<ItemDrop.ItemData> before)
        {
            if (before == null || destination == null)
            {
                return;
            }
            // Only gear whose reference is absent from the snapshot gets the inn_given mark, so a
            // move that merges into an object already there marks nothing.
            foreach (ItemDrop.ItemData item in destination.GetAllItems())
            {
                if (before.Contains(item) || !IsGear(item))
                {
                    continue;
                }
                item.m_customData ??= new Dictionary<string, string>();
                item.m_customData["inn_given"] = "1";
                Diagnostics.Log($"Innangard[equip]: a player gave {item.m_shared.m_name}; it is the one used");
            }
        }

        /// <summary>
        /// Carried from a prefix to its postfix through Harmony's __state; the default value has
        /// WasEquipped false and null Body and PackBefore, which makes After and MarkGifts do
        /// nothing.
        /// </summary>
        internal struct State
        {
            internal Humanoid Body;
            internal bool WasEquipped;
            internal HashSet<ItemDrop.ItemData> PackBefore;
        }

        internal static State Before(Inventory source, ItemDrop.ItemData item)
        {
            State state = default(State);
            // Taking an item is only "from equipment" when the settler's inventory is open — the
            // equip slots render in that UI.
            SettlerInventory settlerOpen = InventoryGui.instance?.m_currentContainer as SettlerInventory;
            if (settlerOpen == null || settlerOpen.GetInventory() != source || item == null || !item.m_equipped)
            {
                return state;
            }
            state.Body = settlerOpen.GetComponent<Humanoid>();
            state.WasEquipped = true;
            // The test uses Unity's equality, so a destroyed Humanoid compares as null.
            if (state.Body != null && state.Body.IsItemEquiped(item))
            {
                state.Body.UnequipItem(item, triggerEquipEffects: false);
            }
            else
            {
                // With no Humanoid holding the item, only the flag is cleared so the item does not
                // move flagged as equipped; After cannot re-equip it later because Body is null.
                item.m_equipped = false;
            }
            return state;
        }

        internal static void After(Inventory source, ItemDrop.ItemData item, State state)
        {
            // Re-equips only if the same item reference is still in the source after the move, for
            // example when the move did not happen.
            if (state.WasEquipped && state.Body != null && source != null && source.ContainsItem(item))
            {
                state.Body.EquipItem(item, triggerEquipEffects: false);
            }
        }

        internal static void Unland(Inventory source, Inventory destination)
        {
            // Acts only on a move from a different inventory into the local player's inventory;
            // the unmarking then scans that whole inventory, not just the moved item.
            if (destination == null || source == destination || Player.m_localPlayer == null || destination != Player.m_localPlayer.GetInventory())
            {
                return;
            }
            UnmarkPlayer();
        }

        internal static void UnmarkPlayer()
        {
            Player player = Player.m_localPlayer;
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }
            // First pass strips marks and collects the affected items; the list stays null when
            // nothing carried a mark, which skips the second pass.
            List<ItemDrop.ItemData> changed = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item?.m_customData == null || item.m_customData.Count == 0 || !HasCargoMark(item))
                {
                    continue;
                }
                SettlerController.StripCargoMarks(item);
                (changed ??= new List<ItemDrop.ItemData>()).Add(item);
            }
            if (changed == null)
            {
                return;
            }
            bool moved = false;
            // Second pass re-inserts each unequipped, stackable, not-full item still held: a clone
            // replaces the original through AddItem. With a max stack of 50, a stack of 50 is
            // skipped and a stack of 20 is re-inserted.
            foreach (ItemDrop.ItemData item in changed)
            {
                if (item.m_equipped || item.m_shared == null || item.m_shared.m_maxStackSize <= 1)
                {
                    continue;
                }
                if (item.m_stack >= item.m_shared.m_maxStackSize)
                {
                    continue;
                }
                if (!inventory.ContainsItem(item))
                {
                    continue;
                }
                ItemDrop.ItemData split = item.Clone();
                inventory.RemoveItem(item);
                // If AddItem refuses the clone, it goes straight back into the list at the
                // original's grid position so the stack stays in the inventory.
                if (!inventory.AddItem(split))
                {
                    split.m_gridPos = item.m_gridPos;
                    inventory.m_inventory.Add(split);
                }
                moved = true;
            }
            if (moved)
            {
                // Changed is raised once for the batch, and only when something was re-inserted.
                inventory.Changed();
            }
        }

        /// <summary>
        /// Clears cargo marks on the player's items just before the inventory screen hides, but
        /// only when a container was open.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Hide))]
        private static class HideUnmarkPatch
        {
            [HarmonyPrefix]
            private static void Prefix(InventoryGui __instance)
            {
                if (__instance == null || __instance.m_currentContainer == null)
                {
                    return;
                }
                UnmarkPlayer();
            }
        }

        // Marks that are cleared once the item is back in the player's inventory.
        private static bool HasCargoMark(ItemDrop.ItemData item)
        {
            // Any one of the four keys counts and the values are not read; callers must check that
            // m_customData is non-null first.
            return item.m_customData.ContainsKey("inn_landed") ||
                   item.m_customData.ContainsKey("inn_sort_cargo") ||
                   item.m_customData.ContainsKey("inn_farm_cargo") ||
                   item.m_customData.ContainsKey("inn_given");
        }

        // The inventory screen moves items with MoveItemToThis: MoveItemToThis(other,item)
        // appends to the end of the list, MoveItemToThis(other,item,amount,x,y) drops it
        // into a cell. Both shapes get the same handling: equipment taken from a settler is
        // taken off (and put back if it stays), gear a player gives is marked, and cargo
        // marks are cleared on whatever lands in the player's inventory.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        private static class WholeItemPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, out State __state)
            {
                // Before runs ahead of the move so an equipped item is taken off before it leaves;
                // PackBefore is filled afterwards because Before returns a fresh State.
                __state = Before(fromInventory, item);
                __state.PackBefore = PackBeforeGift(__instance, fromInventory);
            }

            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, State __state)
            {
                // After must run once the move is done to see whether the item stayed; MarkGifts
                // and Unland each act only on their own kind of move.
                After(fromInventory, item, __state);
                MarkGifts(__instance, __state.PackBefore);
                Unland(fromInventory, __instance);
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        private static class IntoSlotPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, out State __state)
            {
                // Same steps as the whole-item shape, for moves dropped into a given cell.
                __state = Before(fromInventory, item);
                __state.PackBefore = PackBeforeGift(__instance, fromInventory);
            }

            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, Inventory fromInventory, ItemDrop.ItemData item, State __state)
            {
                After(fromInventory, item, __state);
                MarkGifts(__instance, __state.PackBefore);
                Unland(fromInventory, __instance);
            }
        }
    }
}
