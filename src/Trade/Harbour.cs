using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    // The ships worth loading at a settlement, and the ones that may be loaded.
    //
    // A ship belongs to the settlement whose stone is nearest it. Rafts never
    // count, and a hull with crew aboard, somebody at its helm or a voyage
    // marked on it is not free.
    internal static class Harbour
    {
        internal const float Reach = 250f;
        internal const int GoodsPerSlot = 30;
        internal const float BaseSpeed = 7f;

        internal const string RaftPrefab = "Raft";

        private static readonly Dictionary<Vector2Int,bool> Coastal =
            new Dictionary<Vector2Int,bool>();
        private static readonly Dictionary<Vector2Int,float> DryUntil =
            new Dictionary<Vector2Int,float>();
        private const float RecheckDryAfter = 30f;

        private static readonly List<string> Hulls = new List<string>();
        private static ZNetScene _scene;

        // Eight metres to a cell. A cell found coastal is kept as such; a cell
        // that tests dry is tested again after thirty seconds.
        internal static bool IsCoastal(Vector3 at)
        {
            // Cells are eight metres wide and rounded to the nearest, so x from 3 down to -3 all
            // fall in column 0.
            Vector2Int cell = new Vector2Int(
                Mathf.RoundToInt(at.x / 8f),
                Mathf.RoundToInt(at.z / 8f));
            bool tested;
            // Coastal only ever holds true, so a cell once found coastal stays so until the game
            // restarts.
            if (Coastal.TryGetValue(cell, out tested) && tested) return true;
            float again;
            if (DryUntil.TryGetValue(cell, out again)
                && Time.unscaledTime < again) return false;
            // Without a world generator the spot counts as coastal, and nothing is stored, so the
            // cell is tested again on the next call.
            if (WorldGenerator.instance == null) return true;
            bool any = SeaSurveyor.HarbourNear(at) != Vector3.zero;
            if (any)
            {
                Coastal[cell] = true;
                DryUntil.Remove(cell);
            }
            else DryUntil[cell] = Time.unscaledTime + RecheckDryAfter;
            return any;
        }

        // Which hull the stone remembered, or 0 when it remembers none.
        internal static int PreferredHull(ZDO stone)
        {
            if (stone == null || !stone.IsValid()) return 0;
            // The hash is stored as a long and narrowed back to the int that HashOf gives.
            return (int)stone.GetLong("inn_sea_ship", 0);
        }

        internal static int PreferredHull(Vector3 stone)
        {
            string id;
            return PreferredHull(SettlementPicture.StoneAt(stone, out id));
        }

        internal static int HashOf(Ship ship)
        {
            return Utils.GetPrefabName(ship.gameObject).GetStableHashCode();
        }

        // The prefab names of this stone's ships, the largest hull first.
        internal static List<string> KindsOf(Frithstone stone)
        {
            List<Ship> ships = ShipsOf(stone);
            ships.Sort((one, other) => Capacity(other).CompareTo(Capacity(one)));
            List<string> kinds = new List<string>();
            foreach (Ship ship in ships)
            {
                string prefab = Utils.GetPrefabName(ship.gameObject);
                // The ships are already sorted, so each prefab keeps the place of its largest
                // instance.
                if (!kinds.Contains(prefab)) kinds.Add(prefab);
            }
            return kinds;
        }

        // The free ships of this stone, largest first. While the stone's
        // remembered hull is among its ships, that kind is the only one
        // considered.
        internal static List<Ship> FreeShips(Frithstone stone)
        {
            List<Ship> free = new List<Ship>();
            List<Ship> all = ShipsOf(stone);

            ZDO stoneZdo = stone != null && stone.Net != null && stone.Net.IsValid()
                ? stone.Net.GetZDO()
                : null;
            int preferred = PreferredHull(stoneZdo);
            bool present = false;
            // If the remembered hull is not among this stone's ships, present stays false and
            // every kind is considered.
            if (preferred != 0) foreach (Ship item in all) present |= HashOf(item) == preferred;

            foreach (Ship ship in all)
            {
                if (!present || HashOf(ship) == preferred)
                    if (Free(ship))
                    {
                        free.Add(ship);
                        // Each ship taken is passed to SeaVoyage.NoteDraft, so every call has that
                        // effect on every free ship it returns.
                        SeaVoyage.NoteDraft(ship);
                    }
            }
            // List.Sort is not stable, so ships of equal capacity come in no set order.
            free.Sort((one, other) => Capacity(other).CompareTo(Capacity(one)));
            return free;
        }

        // Every ship within reach that belongs to this stone, whether or not
        // anybody is aboard.
        internal static List<Ship> ShipsOf(Frithstone stone)
        {
            List<Ship> ships = new List<Ship>();
            if (stone == null) return ships;
            Vector3 at = stone.transform.position;
            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship ship = updater as Ship;
                if (ship == null || ship.m_nview == null || !ship.m_nview.IsValid()
                    || IsRaft(ship)) continue;
                if (Utils.DistanceXZ(at, ship.transform.position) > Reach) continue;
                if (!Nearest(ship.transform.position, at)) continue;
                ships.Add(ship);
            }
            return ships;
        }

        // The free cargo ship with the most room at a settlement, across every
        // hull, with its prefab name and capacity.
        internal static ZDO FreeShipZdo(Vector3 stone, out string hull, out int capacity)
        {
            hull = string.Empty;
            capacity = 0;
            ZDO found = null;

            if (ZNetScene.instance == null) return null;
            int preferred = PreferredHull(stone);
            string settled = null;
            if (preferred != 0)
            {
                foreach (string name in HullNames())
                {
                    if (name.GetStableHashCode() != preferred) continue;
                    foreach (ZDO zdo in ZdoScan.All(name, 10f))
                    {
                        if (zdo == null || !zdo.IsValid()) continue;
                        if (Utils.DistanceXZ(zdo.GetPosition(), stone) > Reach) continue;
                        if (!Nearest(zdo.GetPosition(), stone)) continue;
                        settled = name;
                        // This only stops the scan of that name. Unlike FreeShips, the remembered
                        // hull counts as present whether or not that ship is free.
                        break;
                    }
                }
            }
            foreach (string name in HullNames())
            {
                if (settled != null && name != settled) continue;
                int slots = SlotsOf(name);
                foreach (ZDO zdo in ZdoScan.All(name, 10f))
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    if (Utils.DistanceXZ(zdo.GetPosition(), stone) > Reach) continue;
                    // A hull at another settlement is theirs, not this one's.
                    if (!Nearest(zdo.GetPosition(), stone)) continue;

                    // The one a convoy is aboard.
                    if (SeaVoyage.Marked(zdo)) continue;

                    // Strictly greater room replaces the choice, so of two 120-good hulls the
                    // first one found is kept.
                    if (slots * GoodsPerSlot <= capacity) continue;

                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    Ship ship = view != null ? view.GetComponent<Ship>() : null;
                    // A hull that is not loaded has no Ship to test, so only its voyage mark is
                    // checked.
                    if (ship != null && !Free(ship)) continue;

                    found = zdo;
                    hull = name;
                    capacity = slots * GoodsPerSlot;
                }
            }
            return found;
        }

        // Every cargo ship within the radius of the stone, graded by the same
        // tests FreeShipZdo makes.
        internal static List<string> Explain(Vector3 stone, float radius)
        {
            List<string> lines = new List<string>();
            if (ZNetScene.instance == null) return lines;
            foreach (string name in HullNames())
            {
                foreach (ZDO zdo in ZdoScan.All(name, 10f))
                {
                    if (zdo == null || !zdo.IsValid()) continue;
                    float far = Utils.DistanceXZ(zdo.GetPosition(), stone);
                    if (far > radius) continue;

                    ZNetView view = ZNetScene.instance.FindInstance(zdo);
                    Ship ship = view != null ? view.GetComponent<Ship>() : null;
                    // The tests run in the order FreeShipZdo makes them, and the first that fails
                    // is reported. Radius may exceed Reach, which is why "beyond reach" can
                    // appear.
                    string verdict = far > Reach ? $"beyond reach {Reach:0}m"
                        : !Nearest(zdo.GetPosition(), stone) ? "nearer another settlement"
                        : SeaVoyage.Marked(zdo) ? "marked for a voyage"
                        : ship != null && !Free(ship) ? "somebody aboard or at the helm"
                        : "free";
                    lines.Add($"{name} {zdo.m_uid} at {far:0}m, slots {SlotsOf(name)}, loaded {ship != null}: {verdict}");
                }
            }
            return lines;
        }

        private static List<string> HullNames()
        {
            // The list is rebuilt when the scene instance changes, or while it is empty. Callers
            // share it and must not change it.
            if (_scene == ZNetScene.instance && Hulls.Count > 0)
                return Hulls;

            _scene = ZNetScene.instance;
            Hulls.Clear();
            // Callers check ZNetScene.instance for null first, since this loop reads it unguarded.
            foreach (GameObject prefab in _scene.m_prefabs)
            {
                // A raft carries a Ship too, but is no cargo ship.
                if (prefab != null
                    && prefab.name != RaftPrefab
                    && prefab.GetComponent<Ship>() != null)
                    Hulls.Add(prefab.name);
            }
            return Hulls;
        }

        internal static int SlotsOf(string hullPrefab)
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(hullPrefab)
                : null;
            return Slots(prefab != null ? prefab.GetComponent<Ship>() : null);
        }

        private static bool Nearest(Vector3 ship, Vector3 stone)
        {
            float toThis = Utils.DistanceXZ(ship, stone);
            foreach (FrithstoneRegistry.Record other in FrithstoneRegistry.All())
            {
                // Any stone within a metre of the given position is taken as this stone itself and
                // skipped.
                if (Utils.DistanceXZ(other.Position, stone) <= 1f) continue;
                // Only a strictly nearer stone rejects the ship, so a ship exactly between two
                // stones belongs to both.
                if (Utils.DistanceXZ(ship, other.Position) < toThis) return false;
            }
            return true;
        }

        internal static bool IsRaft(Ship ship)
        {
            // A null ship counts as a raft, so it is never listed or free.
            return ship == null || Utils.GetPrefabName(ship.gameObject) == RaftPrefab;
        }

        // Not a raft, nobody aboard, nobody at the helm and no voyage marked.
        internal static bool Free(Ship ship)
        {
            if (ship == null || IsRaft(ship)
                || ship.m_nview == null || !ship.m_nview.IsValid()) return false;
            if (ship.m_players != null && ship.m_players.Count > 0) return false;
            if (ShipHelm.HelmsmanOf(ship) != null) return false;
            // A ship already carrying a convoy is not a ship for another one.
            return !SeaVoyage.Marked(ship.m_nview.GetZDO());
        }

        // The slots of the ship's container, or four when it has none.
        internal static int Slots(Ship ship)
        {
            Container container = ship != null ? ship.GetComponentInChildren<Container>(true) : null;
            // A container of zero size still counts as one slot; a 6 by 3 container gives 18
            // slots, or 540 goods.
            return container != null ? Mathf.Max(1, container.m_width * container.m_height) : 4;
        }

        internal static int Capacity(Ship ship)
        {
            return Slots(ship) * GoodsPerSlot;
        }

        internal static string NameOf(Ship ship)
        {
            Piece piece = ship != null ? ship.GetComponent<Piece>() : null;
            string key = piece != null && !string.IsNullOrEmpty(piece.m_name)
                ? piece.m_name
                : ship != null ? Utils.GetPrefabName(ship.gameObject) : string.Empty;
            return Localization.instance != null ? Localization.instance.Localize(key) : key;
        }

        // The display name of a hull by its prefab name, or the prefab name
        // itself when no such ship prefab exists.
        internal static string NameOf(string hullPrefab)
        {
            GameObject prefab = ZNetScene.instance != null && !string.IsNullOrEmpty(hullPrefab)
                ? ZNetScene.instance.GetPrefab(hullPrefab) : null;
            Ship ship = prefab != null ? prefab.GetComponent<Ship>() : null;
            // A null prefab name gives an empty string.
            return ship != null ? NameOf(ship) : hullPrefab ?? string.Empty;
        }

        // The Ashlands hull sails at 7.7, every other hull at the base speed.
        internal static float SpeedOf(string hullPrefab)
        {
            // Only this exact prefab name gets the faster speed.
            return hullPrefab == "VikingShip_Ashlands" ? 7.7f : BaseSpeed;
        }
    }
}
