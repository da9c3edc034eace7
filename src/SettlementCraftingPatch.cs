using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// Crafting and building count the settlement's own containers.
    ///
    /// While the local player's requirements are being checked, the count of an item in their
    /// inventory also includes what the settlement's chests hold. When the cost is then taken,
    /// whatever the inventory is short of is drawn from those chests first.
    [HarmonyPatch]
    internal static class SettlementCraftingPatch
    {
        /// The checks can nest, so the flag is a count rather than a boolean: a nested check
        /// must not turn the outer one back off when it finishes.
        private static int _asking;

        /// <summary>
        /// Read by the CountItems postfix; chests are counted only while a requirement check is
        /// under way.
        /// </summary>
        internal static bool Asking => _asking > 0;

        private static void Enter() { _asking++; }

        private static void Leave()
        {
            // Never drops below zero, even if a finalizer runs without its matching prefix.
            if (_asking > 0)
                _asking--;
        }

        private static bool Wanted(Player player)
        {
            // Evaluated again in each finalizer, so the count only balances if this gives the same
            // answer at both ends.
            return SettlementSupply.Enabled && Frithstone.Instances.Count > 0
                   && player != null && player == Player.m_localPlayer;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements),
            new[] { typeof(Piece), typeof(Player.RequirementMode) })]
        private static class PieceRequirements
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                if (Wanted(__instance))
                    Enter();
            }

            /// Leaving in a finalizer rather than a postfix, so a check that throws does not
            /// leave the count raised.
            [HarmonyFinalizer]
            private static void Finalizer(Player __instance)
            {
                if (Wanted(__instance))
                    Leave();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static class RecipeRequirements
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                if (Wanted(__instance))
                    Enter();
            }

            [HarmonyFinalizer]
            private static void Finalizer(Player __instance)
            {
                if (Wanted(__instance))
                    Leave();
            }
        }

        /// The requirement rows shown in the crafting panel count the same way.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
        private static class RequirementRow
        {
            [HarmonyPrefix]
            private static void Prefix(Player player)
            {
                if (Wanted(player))
                    Enter();
            }

            [HarmonyFinalizer]
            private static void Finalizer(Player player)
            {
                if (Wanted(player))
                    Leave();
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems))]
        private static class CountWithTheChests
        {
            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, string name, int quality,
                bool matchWorldLevel, ref int __result)
            {
                // Only the local player's inventory is topped up. Other inventories counted during
                // the same check are unaffected.
                if (!Asking || __instance == null || Player.m_localPlayer == null
                    || __instance != Player.m_localPlayer.GetInventory())
                {
                    return;
                }
                __result += SettlementSupply.Count(name, quality, matchWorldLevel);
            }
        }

        /// The count is only worth anything if the spend can cover what `CountItems` promised,
        /// so whatever the inventory lacks is taken from the chests before the game takes the
        /// cost.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class FetchBeforeConsuming
        {
            /// <summary>
            /// This prefix returns void, so the game's own ConsumeResources always runs afterwards.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Player __instance, Piece.Requirement[] requirements,
                int qualityLevel, int itemQuality, int multiplier)
            {
                if (!Wanted(__instance) || requirements == null || __instance.NoCostCheat())
                    return;

                var inventory = __instance.GetInventory();
                if (inventory == null)
                    return;

                // Same station filter the game applies, and the same amounts.
                var station = __instance.GetCurrentCraftingStation();

                // `spent` is per item name, not per requirement row, so several rows of the
                // same item do not count the same inventory stock twice.
                System.Collections.Generic.Dictionary<string, int> spent = null;
                foreach (var requirement in requirements)
                {
                    // Upgrade rows count only at a station that upgrades, and ordinary rows only
                    // at one that does not.
                    if (station != null && station.m_upgrader != requirement.m_upgraderResource)
                        continue;
                    if (station == null && requirement.m_upgraderResource)
                        continue;
                    if (requirement.m_resItem == null)
                        continue;

                    int amount = requirement.GetAmount(qualityLevel) * multiplier;
                    if (amount <= 0)
                        continue;

                    var name = requirement.m_resItem.m_itemData.m_shared.m_name;
                    var fromPile = 0;
                    if (spent == null)
                        spent = new System.Collections.Generic.Dictionary<string, int>(
                            System.StringComparer.Ordinal);
                    else
                        spent.TryGetValue(name, out fromPile);

                    // For example, with 5 wood in the inventory and two rows of 4, the first row
                    // takes 4 from the inventory. The second has 1 left, so it draws 3 from the
                    // chests.
                    var already = Mathf.Min(
                        Mathf.Max(0, SettlementSupply.CountIn(inventory, name, itemQuality, true)
                                     - fromPile),
                        amount);
                    spent[name] = fromPile + already;

                    var shortfall = amount - already;
                    if (shortfall <= 0)
                        continue;

                    var taken = SettlementSupply.TakeFromChests(name, itemQuality, true, shortfall);
                    // A shortfall is only logged; the cost is still taken.
                    if (taken < shortfall)
                    {
                        Jotunn.Logger.LogWarning($"Innangard[craft]: {name} was {shortfall - taken} short in " +
                                                 "the settlement's chests when the cost was taken");
                    }
                }
            }
        }
    }
}
