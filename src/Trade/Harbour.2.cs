using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// The ships of the north, counted from the stone. A ship within reach of a frithstone and nearer to that
    /// stone than to any other one's counts as that stone's ship and may be asked to carry a caravan's goods.
    /// </summary>
    internal static class Harbour
    {
        /// <summary>How near a ship must be to the stone for it to count as that stone's ship.</summary>
        internal const float Reach = 160f;

        /// <summary>The goods one stowage slot holds.</summary>
        internal const int GoodsPerSlot = 30;

        /// <summary>The speed over water every hull is paced at.</summary>
        internal const float BaseSpeed = 7f;

        /// <summary>The raft is never a trading ship.</summary>
        internal const string RaftPrefab = "Raft";

        private static ZNetScene _scene;
        private static readonly List<string> Hulls = new List<string>();

        /// <summary>Every ship in the world that is free and within reach: the caravan's candidates, largest first.</summary>
        internal static List<Ship> FreeShips(Frithstone stone)
        {
            // Only free ships go in, and each one found is passed to the voyage's draft note
            // before the sort.
            List<Ship> found = new List<Ship>();
            foreach (Ship ship in ShipsOf(stone))
            {
                if (Free(ship))
                {
                    found.Add(ship);
                    SeaVoyage.NoteDraft(ship);
                }
            }

            // Arguments are swapped so the sort runs descending: a 24-slot hull (720 goods) comes
            // before a 4-slot one (120).
            found.Sort(new System.Comparison<Ship>(delegate(Ship one, Ship other) { return Capacity(other).CompareTo(Capacity(one)); }));
            return found;
        }

        /// <summary>
        /// Every loaded ship within reach of <paramref name="stone"/> and nearer to it than to any other stone,
        /// whoever is at its helm. Rafts are not counted.
        /// </summary>
        internal static List<Ship> ShipsOf(Frithstone stone)
        {
            List<Ship> ships = new List<Ship>();
            // A null stone gives an empty list, never null, so callers can loop without a check.
            if (stone == null) return ships;
            Vector3 at = stone.transform.position;
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship ship = updater as Ship;
                // A ship whose view is gone or invalid has no ZDO to read or mark, so it is passed
                // over.
                if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid() || IsRaft(ship)) continue;
                if (Utils.DistanceXZ(at, ship.transform.position) > Reach) continue;
                // With two stones in reach, the ship counts only for the nearer, so no ship
                // belongs to two villages at once.
                if (!Nearest(ship.transform.position, at)) continue;
                ships.Add(ship);
            }
            return ships;
        }

        /// <summary>
        /// The ship ZDO with the most stowage that lies within reach of the stone, nearest to it, unmarked and
        /// not manned - for a ship that may not be loaded. Its hull prefab and capacity come with it.
        /// </summary>
        internal static ZDO FreeShipZdo(Vector3 stone, out string hull, out int capacity)
        {
            // The out values are set first so a caller sees an empty hull and zero capacity
            // whenever null comes back.
            hull = string.Empty;
            capacity = 0;
            ZDO found = null;
            if (ZNetScene.instance == null) return null;
            foreach (string name in HullNames())
            {
                int slots = SlotsOf(name);
                foreach (ZDO zdo in ZdoScan.All(name, 10f))
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (Utils.DistanceXZ(zdo.GetPosition(), stone) > Reach) continue;
                    if (!Nearest(zdo.GetPosition(), stone) || SeaVoyage.Marked(zdo)) continue;
                    // Only a hull with strictly more stowage than the best so far replaces it; on
                    // a tie the first one scanned is kept.
                    if (slots * GoodsPerSlot <= capacity) continue;
                    // A ship that is loaded must also be free.
                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    Ship ship = view != null ? view.GetComponent<Ship>() : null;
                    if (ship != null && !Free(ship)) continue;
                    found = zdo;
                    hull = name;
                    capacity = slots * GoodsPerSlot;
                }
            }
            return found;
        }

        /// <summary>Every ship prefab in the scene but the raft, kept until the scene changes.</summary>
        private static List<string> HullNames()
        {
            // The list is rebuilt when the scene instance changes, or when the last read found no
            // hulls at all.
            if (_scene == ZNetScene.instance && Hulls.Count > 0) return Hulls;
            _scene = ZNetScene.instance;
            Hulls.Clear();
            foreach (GameObject prefab in _scene.m_prefabs)
            {
                // Any prefab carrying a Ship component counts as a hull, except the raft.
                if (prefab == null || prefab.name == RaftPrefab || prefab.GetComponent<Ship>() == null) continue;
                Hulls.Add(prefab.name);
            }
            return Hulls;
        }

        /// <summary>How many stowage slots a hull has - the reader the world scan uses, which has the hull name, not the ship.</summary>
        internal static int SlotsOf(string hullPrefab)
        {
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(hullPrefab) : null;
            return Slots(prefab != null ? prefab.GetComponent<Ship>() : null);
        }

        /// <summary>True when no other stone lies nearer to the ship than this one.</summary>
        private static bool Nearest(Vector3 ship, Vector3 stone)
        {
            float mine = Utils.DistanceXZ(ship, stone);
            foreach (FrithstoneRegistry.Record other in FrithstoneRegistry.All())
            {
                // A stone within one metre of this one is taken to be this stone itself, so it
                // does not compete with itself.
                if (Utils.DistanceXZ(other.Position, stone) <= 1f) continue;
                // A strict comparison: a ship exactly as far from another stone still counts as
                // this stone's.
                if (Utils.DistanceXZ(ship, other.Position) < mine) return false;
            }
            return true;
        }

        /// <summary>
        /// A null ship is reported as a raft, so every check built on it rejects null.
        /// </summary>
        internal static bool IsRaft(Ship ship) { return ship == null || Utils.GetPrefabName(ship.gameObject) == RaftPrefab; }

        /// <summary>No crew aboard, nobody at the helm and not yet claimed by a voyage.</summary>
        internal static bool Free(Ship ship)
        {
            if (ship == null || IsRaft(ship) || ship.m_nview == null || !ship.m_nview.IsValid()) return false;
            // One player aboard is enough to make the ship taken.
            if (ship.m_players != null && ship.m_players.Count > 0) return false;
            if (ShipHelm.HelmsmanOf(ship) != null) return false;
            return !SeaVoyage.Marked(ship.m_nview.GetZDO());
        }

        /// <summary>Stowage slots across the hull - the container is the stowage.</summary>
        internal static int Slots(Ship ship)
        {
            Container stowage = ship != null ? ship.GetComponentInChildren<Container>(true) : null;
            // A container of zero area still counts as one slot; a hull without a container is
            // counted as four slots, 120 goods.
            return stowage != null ? Mathf.Max(1, stowage.m_width * stowage.m_height) : 4;
        }

        internal static int Capacity(Ship ship) { return Slots(ship) * GoodsPerSlot; }

        /// <summary>The ship's own name ("Knarr") - read aloud beside its place name, never made up.</summary>
        internal static string NameOf(Ship ship)
        {
            Piece piece = ship != null ? ship.GetComponent<Piece>() : null;
            string raw = piece != null && !string.IsNullOrEmpty(piece.m_name) ? piece.m_name : (ship != null ? Utils.GetPrefabName(ship.gameObject) : string.Empty);
            // The piece name may be a localization token, so it is read through the localizer when
            // one exists.
            return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }

        /// <summary>The same name read from a hull prefab, for a ship that is not loaded.</summary>
        internal static string NameOf(string hullPrefab)
        {
            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(hullPrefab) ? ZNetScene.instance.GetPrefab(hullPrefab) : null;
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            // An unknown or missing prefab falls back to the raw prefab name, or an empty string
            // for null.
            return ship != null ? NameOf(ship) : (hullPrefab ?? string.Empty);
        }

        /// <summary>Speed over water for a hull: the Ashlands drakkar is a tenth faster than the rest.</summary>
        internal static float SpeedOf(string hullPrefab)
        {
            // 7 × 1.1 gives 7.7 for this hull; every other hull gets the base 7.
            if (hullPrefab == "VikingShip_Ashlands") return BaseSpeed * 1.1f;
            return BaseSpeed;
        }
    }
}
