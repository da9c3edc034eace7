using HarmonyLib;
using System;
using UnityEngine;

namespace Innangard
{
    // Crafting and building from the settlement's stores. While the local
    // player's requirements are being checked, the pack's counts include
    // what the settlement's chests hold, and before the resources are
    // consumed whatever the pack is short of is fetched into it from those
    // chests. SettlementSupply.Enabled switches every piece here off.
    internal static class SettlementCraftingPatch
    {
        // Nested around the blocking requirement loops only; the vanilla path
        // runs unprefixed, so the patches can switch off with the switch.
        private static int _asking;
        /// <summary>
        /// A depth count, not a flag, so nested requirement checks do not clear it early.
        /// </summary>
        internal static bool Asking => _asking > 0;
        private static void Enter() => _asking++;
        /// <summary>
        /// Never drops below zero, so an unmatched Leave cannot leave Asking permanently off for a
        /// later Enter.
        /// </summary>
        private static void Leave()
        {
            if (_asking > 0)
            {
                _asking--;
            }
        }

        /// <summary>
        /// Enter and Leave test this separately, so if the switch or the stone count changes during
        /// one call the count can stay raised or fail to drop.
        /// </summary>
        private static bool Wanted(Player player) =>
            SettlementSupply.Enabled && Frithstone.Instances.Count > 0 && player != null && player == Player.m_localPlayer;

        [HarmonyPatch(typeof(Player), "HaveRequirements", typeof(Piece), typeof(Player.RequirementMode))]
        private static class PieceRequirements
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                if (Wanted(__instance))
                {
                    Enter();
                }
            }

            /// <summary>
            /// A finalizer runs even when the original throws, so the count is always given back.
            /// </summary>
            [HarmonyFinalizer]
            private static void Finalizer(Player __instance)
            {
                if (Wanted(__instance))
                {
                    Leave();
                }
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
        private static class RecipeRequirements
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                if (Wanted(__instance))
                {
                    Enter();
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(Player __instance)
            {
                if (Wanted(__instance))
                {
                    Leave();
                }
            }
        }

        // The requirement rows of the crafting and building menus are coloured
        // by the pack's count, so they count the stores as well.
        [HarmonyPatch(typeof(InventoryGui), "SetupRequirement")]
        private static class RequirementRow
        {
            [HarmonyPrefix]
            private static void Prefix(Player player)
            {
                if (Wanted(player))
                {
                    Enter();
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(Player player)
            {
                if (Wanted(player))
                {
                    Leave();
                }
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CountItems), typeof(string), typeof(int), typeof(bool))]
        private static class CountWithTheChests
        {
            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, string name, int quality, bool matchWorldLevel, ref int __result)
            {
                // Only the local player's own pack, and only while a
                // requirement check is running.
                if (!Asking || __instance == null || Player.m_localPlayer == null || __instance != Player.m_localPlayer.GetInventory())
                {
                    return;
                }
                // Adds what the stores hold on top of the pack count, so a check passes when pack
                // plus chests together are enough.
                __result += SettlementSupply.Count(name, quality, matchWorldLevel);
            }
        }

        // Before ConsumeResources removes the requirements from the pack,
        // whatever the pack holds short of each is fetched into it from the
        // settlement's stores. A prefix, because the removal happens inside
        // the call itself.
        [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
        private static class FetchBeforeConsuming
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, Piece.Requirement[] requirements, int qualityLevel, int itemQuality, int multiplier)
            {
                if (!Wanted(__instance) || requirements == null)
                {
                    return;
                }
                Inventory pack = __instance.GetInventory();
                if (pack == null)
                {
                    return;
                }
                CraftingStation bench = __instance.GetCurrentCraftingStation();
                foreach (Piece.Requirement req in requirements)
                {
                    // The same requirements ConsumeResources itself skips
                    if (bench != null && bench.m_upgrader != req.m_upgraderResource)
                    {
                        continue;
                    }
                    if (bench == null && req.m_upgraderResource)
                    {
                        continue;
                    }

                    if (req.m_resItem == null)
                    {
                        continue;
                    }
                    // The same amount the consumption removes
                    int wanted = req.GetAmount(qualityLevel) * multiplier;
                    if (wanted <= 0)
                    {
                        continue;
                    }

                    string name = req.m_resItem.m_itemData.m_shared.m_name;
                    // Asking is not raised here, so this is the pack's own count without the
                    // chests, and only the shortfall is fetched.
                    int held = pack.CountItems(name, itemQuality, true);
                    if (held >= wanted)
                    {
                        continue;
                    }
                    // Exactly the shortfall, e.g. needing 10 wood while holding 4 fetches 6.
                    SettlementSupply.FetchIntoPack(__instance, name, itemQuality, true, wanted - held);
                }
            }
        }
    }
}
