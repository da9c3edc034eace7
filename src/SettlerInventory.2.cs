/*
 * SettlerInventory makes a Container show and save the resident Humanoid's own inventory. Binding
 * happens once, when the object's ZNetView and ZDO are ready. Opening, stacking and take-all
 * requests are answered only after a per-request permission check. Patches on Container.Load and
 * Container.Save keep a copy of the last saved or loaded pack bytes, so a new ZDO revision that
 * carries the same bytes skips the decode. A GUI patch shows which grid items the body has
 * equipped. SettlerInventoryTransfer wraps both Inventory.MoveItemToThis overloads, so an equipped
 * item is unequipped from the body before it leaves the pack.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// A resident's carried pack, opened the way a chest is opened and backed by the Humanoid's
    /// own inventory. Opening, stacking and taking all are admitted only to players the
    /// resident's settlement allows.
    /// </summary>
    internal sealed class SettlerInventory : Container
    {
        // The pack bytes last saved or loaded, so an unchanged pack need not be decoded again.
        private byte[] _itemsKnown;

        /// <summary>
        /// Set true only at the end of a successful TryBind, so the RPCs are registered and the
        /// change handler is subscribed at most once per component.
        /// </summary>
        internal bool Bound { get; private set; }

        /// <summary>
        /// When the view or its ZDO is not ready yet, Awake leaves the component unbound. TryBind
        /// then has to be called again later, and it returns early until it succeeds.
        /// </summary>
        private void Awake()
        {
            TryBind();
        }

        /// <summary>
        /// Registers the RPCs and redirects the container over to the Humanoid's own pack.
        /// </summary>
        internal void TryBind()
        {
            if (Bound)
            {
                return;
            }

            // Assigned before the validity check, and fetched again on every attempt until binding
            // succeeds.
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || !m_nview.IsValid() || m_nview.GetZDO() == null)
            {
                return;
            }

            Humanoid body = GetComponent<Humanoid>();
            if (body == null)
            {
                Jotunn.Logger.LogError("Innangard: SettlerInventory requires a Humanoid on the same object.");
                return;
            }

            // The container shows and saves the Humanoid's own inventory.
            m_inventory = body.GetInventory();
            m_name = "$inn_carried";
            // The grid copies the body inventory's own dimensions, so every slot of the pack
            // appears in the container window.
            m_width = m_inventory.GetWidth();
            m_height = m_inventory.GetHeight();
            // With Public privacy and no guard stone check, Container's built-in gates admit
            // everyone. Access is decided instead by CanManageRequest in the handlers registered
            // below.
            m_privacy = Container.PrivacySetting.Public;
            m_checkGuardStone = false;
            m_autoDestroyEmpty = false;
            // Changes made to the body's inventory now reach Container's change handler, the same
            // way a chest's own inventory changes do.
            m_inventory.m_onChanged += OnContainerChanged;

            // The requests are answered only for players allowed to manage this resident.
            m_nview.Register<long>(nameof(RPC_RequestOpen), (sender, requesterId) =>
            {
                // A request that fails the check is dropped without a reply, so the requester gets
                // no response from this object.
                if (CanManageRequest(sender, requesterId, "resident inventory open"))
                {
                    RPC_RequestOpen(sender, requesterId);
                }
            });
            // Response RPCs go straight to Container's handlers; only the three request RPCs are
            // guarded.
            m_nview.Register<bool>(nameof(RPC_OpenResponse), RPC_OpenResponse);
            m_nview.Register<long>(nameof(RPC_RequestStack), (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory stack"))
                {
                    RPC_RequestStack(sender, requesterId);
                }
            });
            m_nview.Register<bool>(nameof(RPC_StackResponse), RPC_StackResponse);
            m_nview.Register<long>(nameof(RPC_RequestTakeAll), (sender, requesterId) =>
            {
                if (CanManageRequest(sender, requesterId, "resident inventory take-all"))
                {
                    RPC_RequestTakeAll(sender, requesterId);
                }
            });
            m_nview.Register<bool>(nameof(RPC_TakeAllResponse), RPC_TakeAllResponse);

            // On the first call _itemsKnown is still null, so the Load prefix lets the full decode
            // run, and the postfix then records the bytes.
            Load();
            // Container's own poll writes the pack back when it has changed.
            InvokeRepeating("CheckForChanges", 0f, 1f);

            // Reached only after every registration above has run.
            Bound = true;
        }

        // Remembers the pack bytes as they stand on the ZDO.
        private void Remember()
        {
            // With no valid view, _itemsKnown becomes null, and the Load prefix falls back to the
            // full decode.
            ZDO zdo = m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
            _itemsKnown = zdo?.GetByteArray(ZDOVars.s_items, null);
        }

        /// <summary>
        /// Returns true for the same array; otherwise it compares lengths, then each byte in turn.
        /// Both arrays must be non-null, and the only caller checks both first.
        /// </summary>
        private static bool Same(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b))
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
        /// A request passes only when NetworkRequest.AuthenticatePlayer accepts the sender and
        /// requester under the action label. A SettlerController must also be on this object and
        /// report a valid settler, and SettlementPermission.Allows must admit the requester for the
        /// settlement owner at the home position. Any missing piece yields false.
        /// </summary>
        private bool CanManageRequest(long sender, long requesterId, string action)
        {
            if (!NetworkRequest.AuthenticatePlayer(sender, requesterId, action))
            {
                return false;
            }

            SettlerController controller = GetComponent<SettlerController>();
            return controller != null && controller.IsValidSettler &&
                SettlementPermission.Allows(controller.SettlementOwnerId, requesterId, controller.HomePosition);
        }

        /// <summary>
        /// Runs the same check, under the same action label, as the open handler registered in
        /// TryBind.
        /// </summary>
        private void GuardedRequestOpen(long sender, long requesterId)
        {
            if (CanManageRequest(sender, requesterId, "resident inventory open"))
            {
                RPC_RequestOpen(sender, requesterId);
            }
        }

        private void GuardedRequestStack(long sender, long requesterId)
        {
            if (CanManageRequest(sender, requesterId, "resident inventory stack"))
            {
                RPC_RequestStack(sender, requesterId);
            }
        }

        private void GuardedRequestTakeAll(long sender, long requesterId)
        {
            if (CanManageRequest(sender, requesterId, "resident inventory take-all"))
            {
                RPC_RequestTakeAll(sender, requesterId);
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Load))]
        private static class UnchangedPackPatch
        {
            // Container.Load decodes the whole pack whenever the revision has moved. When the
            // bytes match those last seen, only the revision is taken over.
            [HarmonyPrefix]
            private static bool Prefix(Container __instance, ref bool __result)
            {
                // Falls through to the full Load for any other Container, when no bytes are
                // remembered yet, and while the container is in use.
                if (!(__instance is SettlerInventory resident) || resident._itemsKnown == null ||
                    resident.m_inUse)
                {
                    return true;
                }

                ZDO zdo = resident.m_nview != null && resident.m_nview.IsValid()
                    ? resident.m_nview.GetZDO() : null;
                // Leaves the unchanged-revision case to the original Load.
                if (zdo == null || zdo.DataRevision == resident.m_lastRevision)
                {
                    return true;
                }

                byte[] items = zdo.GetByteArray(ZDOVars.s_items, null);
                // Missing bytes or any differing byte also mean a full decode.
                if (items == null || !Same(items, resident._itemsKnown))
                {
                    return true;
                }

                // For example, last revision 5, ZDO revision 7 and identical bytes: m_lastRevision
                // becomes 7 and the inventory is left as it is.
                resident.m_lastRevision = zdo.DataRevision;
                // Reporting false skips the original Load. It also keeps the postfix from calling
                // Remember, which is not needed because the bytes are already the known ones.
                __result = false;
                return false;
            }

            [HarmonyPostfix]
            private static void Postfix(Container __instance, bool __result)
            {
                // The bytes are recorded only after a load that reported success.
                if (__result && __instance is SettlerInventory resident)
                {
                    resident.Remember();
                }
            }
        }

        [HarmonyPatch(typeof(Container), nameof(Container.Save))]
        private static class SavedPackPatch
        {
            /// <summary>
            /// After each Save the bytes just written become the known bytes. When the next Load
            /// sees the new revision, the bytes match and the decode is skipped.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Container __instance)
            {
                (__instance as SettlerInventory)?.Remember();
            }
        }

        // Marks the items the resident's body wears in the open container grid.
        [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.UpdateContainer))]
        private static class EquippedMarkPatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGui __instance)
            {
                // Acts only when the open container is a resident pack and the container grid
                // shows exactly that pack's inventory.
                if (!(__instance.m_currentContainer is SettlerInventory resident) || !(__instance.m_containerGrid is { } grid) ||
                    resident.GetInventory() is not { } source || grid.m_inventory != source)
                {
                    return;
                }
                // For each item, the grid element at the same position has its equipped marker
                // switched to match the item's equipped flag.
                foreach (ItemDrop.ItemData item in source.GetAllItems())
                {
                    if (item == null)
                    {
                        continue;
                    }
                    foreach (InventoryElement element in grid.m_elements)
                    {
                        if (element.Position.x == item.m_gridPos.x && element.Position.y == item.m_gridPos.y)
                        {
                            if (element.m_equiped != null)
                            {
                                element.m_equiped.enabled = item.m_equipped;
                            }
                            // Only one element can sit at a given position, so the search stops at
                            // the first match.
                            break;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// An equipped item moved out of an open resident's pack is unequipped from the body
    /// first, and equipped again when the move left it in the pack.
    /// </summary>
    internal static class SettlerInventoryTransfer
    {
        /// <summary>
        /// Carried from each prefix to its postfix through Harmony's __state parameter.
        /// </summary>
        internal struct State
        {
            internal Humanoid Body;
            internal bool WasEquipped;
        }

        /// <summary>
        /// Acts only when the open container is a resident pack, the move's source is that pack,
        /// and the item is equipped. In every other case it returns a default State, and After does
        /// nothing.
        /// </summary>
        internal static State Before(Inventory source, ItemDrop.ItemData item)
        {
            State state = default;
            SettlerInventory resident = InventoryGui.instance?.m_currentContainer as SettlerInventory;
            if (resident == null || resident.GetInventory() != source || item == null || !item.m_equipped)
            {
                return state;
            }
            state.Body = resident.GetComponent<Humanoid>();
            state.WasEquipped = true;
            // If the body does not report the item as equipped, only the item's flag is cleared,
            // so the item does not leave the pack marked as equipped.
            if (state.Body != null && state.Body.IsItemEquiped(item))
            {
                state.Body.UnequipItem(item, false);
            }
            else
            {
                item.m_equipped = false;
            }
            return state;
        }

        /// <summary>
        /// The item is equipped again only when it was equipped before the move, the body is known,
        /// and the item is still in the source inventory after the move.
        /// </summary>
        internal static void After(Inventory source, ItemDrop.ItemData item, State state)
        {
            if (state.WasEquipped && state.Body != null && source != null && source.ContainsItem(item))
            {
                state.Body.EquipItem(item, false);
            }
        }

        // The whole-item overload.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData))]
        private static class WholeItemPatch
        {
            /// <summary>
            /// Both overloads share Before and After, so each kind of move gets the same unequip
            /// and re-equip handling.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(Inventory fromInventory, ItemDrop.ItemData item, out State __state)
            {
                __state = Before(fromInventory, item);
            }

            [HarmonyPostfix]
            private static void Postfix(Inventory fromInventory, ItemDrop.ItemData item, State __state)
            {
                After(fromInventory, item, __state);
            }
        }

        // The overload that places an amount at a given slot.
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis), typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int))]
        private static class IntoSlotPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Inventory fromInventory, ItemDrop.ItemData item, out State __state)
            {
                __state = Before(fromInventory, item);
            }

            [HarmonyPostfix]
            private static void Postfix(Inventory fromInventory, ItemDrop.ItemData item, State __state)
            {
                After(fromInventory, item, __state);
            }
        }
    }
}
