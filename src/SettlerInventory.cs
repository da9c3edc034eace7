using System;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The inventory a resident carries and what it is holding in each hand.
    /// </summary>
    /// <remarks>
    /// The Humanoid's own inventory is exposed as a Container, so players the settlement allows can open it,
    /// stack into it and take from it. A pack whose stored bytes are the ones last loaded or saved is not
    /// loaded again.
    /// </remarks>

    internal sealed class SettlerInventory : Container
    {
        /// <summary>
        /// The stored item bytes as they were when last loaded or saved. Until then this is null,
        /// and every load runs in full.
        /// </summary>
        private byte[] _itemsKnown;

        internal bool Bound { get; private set; }

        private void Awake()
        {
            // Awake rather than Start, because this overrides Container.Awake rather than reusing it.
            TryBind();
        }

        /// <summary>
        /// Binds as the settler's own container and, once, schedules the one-second check for changes.
        /// </summary>
        internal void TryBind()
        {
            // Safe to call repeatedly. Handlers, the change check and the Load below happen only
            // once, because Bound is set only at the very end.
            if (Bound)
            {
                return;
            }

            m_nview = GetComponent<ZNetView>();
            // Not bound until the network view has a ZDO; called again later.
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
            {
                return;
            }

            Humanoid humanoid = GetComponent<Humanoid>();
            if (humanoid == null)
            {
                Jotunn.Logger.LogError("Innangard: SettlerInventory requires a Humanoid on the same object.");
                return;
            }

            m_inventory = humanoid.GetInventory();
            m_name = "$inn_carried";
            m_width = m_inventory.GetWidth();
            m_height = m_inventory.GetHeight();
            m_privacy = PrivacySetting.Public;
            // Access is decided by the settlement's permissions instead, in CanManageRequest.
            m_checkGuardStone = false;
            // A settler's pack exists whether or not it carries anything.
            m_autoDestroyEmpty = false;

            // The handler is appended to any already on the inventory rather than replacing it.
            m_inventory.m_onChanged = (Action)Delegate.Combine(m_inventory.m_onChanged, new Action(OnContainerChanged));

            // Request handlers run the base method only after the permission check passes. The
            // response handlers below are registered unchecked.
            m_nview.Register<long>("RPC_RequestOpen", (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory open"))
                {
                    RPC_RequestOpen(sender, requesterId);
                }

                return;
            });
            m_nview.Register<bool>("RPC_OpenResponse", RPC_OpenResponse);
            m_nview.Register<long>("RPC_RequestStack", (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory stack"))
                {
                    RPC_RequestStack(sender, requesterId);
                }

                return;
            });
            m_nview.Register<bool>("RPC_StackResponse", RPC_StackResponse);
            m_nview.Register<long>("RPC_RequestTakeAll", (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory take-all"))
                {
                    RPC_RequestTakeAll(sender, requesterId);
                }

                return;
            });
            m_nview.Register<bool>("RPC_TakeAllResponse", RPC_TakeAllResponse);

            // The first Load always runs in full, because _itemsKnown is still null. A successful
            // Load records the bytes through the patch's postfix.
            Load();
            // The first check runs at once, and then every second.
            InvokeRepeating("CheckForChanges", 0f, 1f);

            Bound = true;
        }

        private void Remember()
        {
            ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
            _itemsKnown = zdo?.GetByteArray(ZDOVars.s_items, null);
        }

        /// <summary>
        /// Reference equality also covers two nulls. The only caller passes two non-null arrays.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (a == b)
            {
                return true;
            }

            if (a.Length != b.Length)
            {
                return false;
            }

            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A request is allowed only if the player authenticates, the settler is valid and the
        /// settlement permits that player at its home. A missing controller means refused.
        /// </summary>
        private bool CanManageRequest(long sender, long requesterId, string action)
        {
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, action))
            {
                return false;
            }

            SettlerController controller = GetComponent<SettlerController>();
            if (controller != null && controller.IsValidSettler)
            {
                if (SettlementPermission.Allows(controller.SettlementOwnerId, requesterId, controller.HomePosition))
                {
                    return true;
                }

                return false;
            }

            return false;
        }

        /// <summary>
        /// Skips loading a pack whose stored bytes are the ones already known, taking only its revision.
        /// </summary>
        [HarmonyPatch(typeof(Container), nameof(Container.Load))]
        private static class UnchangedPackPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, ref bool __result)
            {
                // A normal load runs when no bytes are known yet or when the pack is open in use.
                if (!(__instance is SettlerInventory inventory) || inventory._itemsKnown == null || inventory.m_inUse)
                {
                    return true;
                }

                ZDO zdo = inventory.m_nview != null && inventory.m_nview.IsValid() ? inventory.m_nview.GetZDO() : null;
                // With no newer revision, the decision is left to the original method.
                if (zdo == null || zdo.DataRevision == inventory.m_lastRevision)
                {
                    return true;
                }

                byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
                if (items == null || !Same(items, inventory._itemsKnown))
                {
                    return true;
                }

                // The revision is taken so the same data is not examined again. Returning false
                // reports that nothing was loaded, and the postfix then skips Remember because the
                // bytes already match.
                inventory.m_lastRevision = zdo.DataRevision;
                __result = false;
                return false;
            }

            [HarmonyPostfix]
            private static void Postfix(Container __instance, bool __result)
            {
                // Only a load that actually happened updates the known bytes.
                if (__result && __instance is SettlerInventory inventory)
                {
                    inventory.Remember();
                }
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Save))]
        private static class SavedPackPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Container __instance)
            {
                if (__instance is SettlerInventory inventory)
                {
                    inventory.Remember();
                }
            }
        }

        /// <summary>
        /// Shows the equipped mark on the items a settler is wearing while its pack is open.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
        private static class EquippedMarkPatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance)
            {
                SettlerInventory settlerInventory = __instance.m_currentContainer as SettlerInventory;
                InventoryGrid grid = __instance.m_containerGrid;
                Inventory inventory = settlerInventory?.GetInventory();
                // Acts only when the open grid is showing this settler's own inventory.
                if (grid == null || inventory == null || grid.m_inventory != inventory)
                {
                    return;
                }

                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // Each item is matched to the grid element at its position. The search stops
                    // at the first match, and an item with no element is left unmarked.
                    foreach (InventoryElement element in grid.m_elements)
                    {
                        if (element.Position.x == item.m_gridPos.x && element.Position.y == item.m_gridPos.y)
                        {
                            if (element.m_equiped != null)
                            {
                                element.m_equiped.enabled = item.m_equipped;
                            }

                            break;
                        }
                    }
                }
            }
        }
    }
}
