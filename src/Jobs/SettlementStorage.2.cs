using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Which storage boxes a settlement's people may fetch from for its own
    /// chores, and where a given item can be found among them.
    /// </summary>
    internal static class SettlementStorage
    {
        /// <summary>
        /// Every storage box a settler may use for its own chores.
        /// </summary>
        internal static List<Container> Managed(SettlerController s)
        {
            // Answered from the shared scene-object cache.
            List<Container> boxes = new List<Container>();
            // The 1f argument is handed to the scene-object cache as it is.
            foreach (Container candidate in SceneObjectCache.Get<Container>(1f))
            {
                // Only a box that passes every IsManaged rule for this particular settler is kept.
                if (IsManaged(s, candidate)) boxes.Add(candidate);
            }
            return boxes;
        }

        /// <summary>
        /// Whether a box is one this particular settler may use. The rules
        /// here are the box's kind, state, place, ownership and access —
        /// never what the box currently holds.
        /// </summary>
        internal static bool IsManaged(SettlerController s, Container storage)
        {
            // Trade chests are not the settlement's stores.
            if (TradeChest.Is(storage)) return false;
            // Burns everything put into it.
            if (ChestSortRules.Devours(storage)) return false;
            // Deliberate stores are none of a settler's business, however
            // much room they have.
            if (ChestSortRules.LeftAlone(storage)) return false;
            // This null check comes after the checks above, which are already handed the storage.
            if (storage == null || storage is SettlerInventory) return false;
            if (!storage.gameObject.activeInHierarchy) return false;
            if (storage.m_nview == null || !storage.m_nview.IsValid()) return false;
            if (InUse(storage)) return false;
            // Chests on wagons are left out.
            if (storage.m_wagon != null) return false;
            // On a ship rather than on land.
            if (storage.GetComponentInParent<Ship>() != null) return false;
            if (!s.InSettlementArea(storage.transform.position)) return false;
            // Uses the box's own Piece, or one on a parent when the box has none.
            Piece piece = storage.GetComponent<Piece>() ?? storage.GetComponentInParent<Piece>();
            return piece != null
                && piece.IsPlacedByPlayer()
                && storage.CheckAccess(s.SettlementOwnerId)
                // A settlement's people have no business taking from anyone's
                // chest inside another player's ward.
                && PrivateArea.CheckAccess(storage.transform.position, 0f, false, false);
        }

        /// <summary>
        /// Whether someone else already has a chest in hand — both the local
        /// component flag and the networked one are consulted.
        /// </summary>
        internal static bool InUse(Container storage)
        {
            // A null box counts as in use, so callers skip it.
            if (storage == null || storage.IsInUse()) return true;
            if (storage.m_nview == null || !storage.m_nview.IsValid()) return false;
            // A box without a valid network view counts as free, provided its local flag is not
            // set.
            return storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        /// <summary>
        /// Whether the settler carries the item, or one of the given storages
        /// or an item drawer holds it.
        /// </summary>
        internal static bool HasSupply(SettlerController s,
            IEnumerable<Container> storages, string sharedName)
        {
            // What the settler carries is checked first.
            if (s.InventoryItemCount(sharedName) > 0) return true;
            if (storages != null
                && storages.Any(storage => s.StorageItemCount(storage, sharedName) > 0))
            {
                return true;
            }
            // Read fresh every call: a drawer's contents change by hand.
            return ItemDrawerBridge.HasSupply(s, sharedName);
        }

        /// <summary>
        /// The storage a settler should withdraw a given item from: the
        /// preferred one if it holds any, otherwise the nearest of the
        /// settlement's own boxes that does.
        /// </summary>
        internal static Container FindSupply(SettlerController s,
            Container preferred, string sharedName)
        {
            // A null or unmanaged preferred box falls through to the nearest-box search.
            if (IsManaged(s, preferred)
                && !s.IsSetAside(preferred.gameObject.GetInstanceID())
                && s.StorageItemCount(preferred, sharedName) > 0)
            {
                return preferred;
            }
            Container nearest = null;
            float nearestDistance = float.MaxValue;
            foreach (Container candidate in Managed(s))
            {
                // The preferred box has already failed above and is not checked again.
                if (candidate == preferred) continue;
                if (s.IsSetAside(candidate.gameObject.GetInstanceID())) continue;
                if (s.StorageItemCount(candidate, sharedName) <= 0) continue;
                float distance = s.DistanceTo(candidate.transform.position);
                // On a tie the box found first is kept.
                if (distance >= nearestDistance) continue;
                nearest = candidate;
                nearestDistance = distance;
            }
            // Null when no managed box that is not set aside holds the item.
            return nearest;
        }
    }
}
