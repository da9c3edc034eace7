using System.Collections.Generic;
using System.Linq;
using Innangard.Trade;
using UnityEngine;

namespace Innangard.Jobs
{
    internal static class SettlementStorage
    {
        /// <summary>
        /// One settlement's roster of chests, kept for a second so that its settlers do not each walk every chest in the
        /// scene and repeat every access check on every tick.
        /// </summary>
        private sealed class Roster
        {
            /// <summary>
            /// Home and owner identify a roster. At starts at minus infinity, so the first request
            /// always builds it.
            /// </summary>
            internal Vector3 Home;
            internal long Owner;
            internal float At = float.NegativeInfinity;
            internal readonly List<Container> Chests = new List<Container>();
            /// <summary>
            /// The same chests as Chests, kept for quick membership tests.
            /// </summary>
            internal readonly HashSet<Container> Members = new HashSet<Container>();
        }

        private static readonly List<Roster> Rosters = new List<Roster>();
        private const float RosterKeptFor = 1f;
        /// <summary>
        /// At most 8 rosters; the one added earliest is dropped first.
        /// </summary>
        private const int MostRosters = 8;

        internal static List<Container> Managed(SettlerController s)
        {
            var found = new List<Container>();
            var roster = RosterOf(s);
            foreach (var storage in roster.Chests)
                if (storage && storage.gameObject.activeInHierarchy && !InUse(storage)) found.Add(storage);
            return found;
        }

        /// <summary>
        /// Of this settlement right now: one scene walk per settlement among its settlers.
        /// </summary>
        private static Roster RosterOf(SettlerController s)
        {
            Vector3 home = s.Home;
            long owner = s.SettlementOwnerId;

            Roster found = null;
            for (int i = 0; i < Rosters.Count; i++) 
                if (Rosters[i].Owner == owner && Utils.DistanceXZ(Rosters[i].Home, home) <= 1f) {
                    found = Rosters[i]; 
                    break;
                }
            if (found == null) {
                while (Rosters.Count >= MostRosters) Rosters.RemoveAt(0);
                found = new Roster { Home = home, Owner = owner };
                Rosters.Add(found);
            }

            // Rebuilt after a second, or when the clock reads earlier than the build time.
            if (Time.time - found.At >= RosterKeptFor || Time.time < found.At) {
                using (Perf.Measure("storage.roster")) {
                    found.At = Time.time;
                    found.Chests.Clear();
                    found.Members.Clear();
                    foreach (var chest in SceneObjectCache.Get<Container>(RosterKeptFor))
                        if (IsManaged(s, chest, ignoreInUse: true)) {
                            found.Chests.Add(chest);
                            found.Members.Add(chest);
                        }
                }
            }
            return found;
        }

        /// <summary>True for a chest already in the roster, without the walks IsManaged re-does.</summary>
        internal static bool IsCounted(SettlerController s, Container storage) => storage && RosterOf(s).Members.Contains(storage);

        /// <summary>The rostered chests that still exist, plus the intake chests of the settlement's frithstone.</summary>
        internal static List<Container> Counted(SettlerController s)
        {
            var found = new List<Container>();
            foreach (var c in RosterOf(s).Chests)
                if (c) found.Add(c);

            var hearth = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
            if (hearth)
                foreach (var c in hearth.Intake.Chests(s))
                    if (c && c is not SettlerInventory && !c.m_wagon && !ChestSortRules.Devours(c) && !found.Contains(c))
                        found.Add(c);

            return found;
        }

        /// <summary>
        /// A chest of the settlement's own: placed by a player, inside the settlement's area, not on a cart or a ship, not a
        /// trade chest or one the sorting rules keep out, and open to the settlement's owner and to the ground's ward.
        /// </summary>
        internal static bool IsManaged(SettlerController s, Container storage, bool ignoreInUse = false)
        {
            if (TradeChest.Is(storage)) return false;
            if (ChestSortRules.Devours(storage)) return false;
            if (ChestSortRules.LeftAlone(storage)) return false;

            if (!storage ||
                storage is SettlerInventory ||
                !storage.gameObject.activeInHierarchy ||
                !storage.m_nview ||
                !storage.m_nview.IsValid()) return false;

            // Skipped during roster builds, which leave in-use to each call.
            if (!ignoreInUse && InUse(storage)) return false;
            if (storage.m_wagon) return false;
            if (storage.GetComponentInParent<Ship>()) return false;
            if (!s.InSettlementArea(storage.transform.position)) return false;

            // The Piece may sit on the chest or on a parent.
            var piece = storage.GetComponent<Piece>() ?? storage.GetComponentInParent<Piece>();
            if (!piece || !piece.IsPlacedByPlayer()) return false;
            if (!storage.CheckAccess(s.SettlementOwnerId)) return false;
            // Someone's claim over the ground the chest is standing on is someone else's private ground, whatever the nearest home
            // settlement anchor names inside it.
            return PrivateArea.CheckAccess(storage.transform.position);
        }

        /// <summary>Whether this chest is gone or being used: an open panel's hold, or the chest's own in-use mark on the save.</summary>
        internal static bool InUse(Container storage)
        {
            // A missing or destroyed chest counts as in use, so callers leave it alone.
            if (!storage) return true;
            if (storage.IsInUse()) return true;                                  // someone's panel is open on it right now
            if (!storage.m_nview || !storage.m_nview.IsValid()) return false;    // something else is wrong with it; the caller's own checks have that
            return storage.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;      // the plain open/close bookkeeping
        }

        /// <summary>Whether the settler, one of the given stores or an item drawer has any of the item.</summary>
        internal static bool HasSupply(SettlerController s, IEnumerable<Container> storages, string sharedName)
        {
            // Checks run in order of cost: own inventory, the given stores, then item drawers. A
            // null store list is passed over.
            if (s.InventoryItemCount(sharedName) > 0) return true;
            if (storages != null && storages.Any(storage => s.StorageItemCount(storage, sharedName) > 0)) return true;
            return ItemDrawerBridge.HasSupply(s, sharedName);
        }

        /// <summary>The preferred store if it holds some of the item, else the nearest managed store that does, or <c>null</c>.</summary>
        internal static Container FindSupply(SettlerController s, Container preferred, string sharedName)
        {
            // The preferred store wins whenever it qualifies, even if another is nearer.
            if (IsManaged(s, preferred) && !s.IsSetAside(preferred.gameObject.GetInstanceID()) && s.StorageItemCount(preferred, sharedName) > 0)
                return preferred;

            Container best = null;
            float bestDistance = float.MaxValue;
            foreach (var storage in Managed(s)) {
                if (storage == preferred || s.IsSetAside(storage.gameObject.GetInstanceID())) continue;
                if (s.StorageItemCount(storage, sharedName) <= 0) continue;

                float distance = s.DistanceTo(storage.transform.position);
                // On a tie the earlier chest in roster order is kept.
                if (distance >= bestDistance) continue;
                best = storage;
                bestDistance = distance;
            }
            return best;
        }
    }
}
