/*
 * keeps a per-settlement record of which map cells have been found built into road, stored on
 * settlement stone ZDOs as packed bytes. Remember samples a route segment and hands the points to
 * Add on the nearer end's stone, falling back to the other end. Add merges them with what that
 * stone already holds, converts any old five-byte record into the four-byte cell format, and
 * writes the result back. ReadAll decodes every registered stone's cells in both formats into
 * positions with a paved flag, filling short gaps between consecutive cells.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Innangard.Trade
{
    internal static class RoadMemory
    {
        /// <summary>
        /// grid size in metres: stored coordinates are cell counts, so a cell index of 3 decodes to
        /// 12 m.
        /// </summary>
        private const float Cell = 4f;
        private const int Stride = 4;
        /// <summary>
        /// cap on cells kept per stone; Add drops the earliest ones beyond it.
        /// </summary>
        private const int MostPoints = 4000;
        private const int OldStride = 5;
        /// <summary>
        /// consecutive stored cells farther apart than this are not joined by ReadAll; it covers a
        /// diagonal neighbour (about 5.7 m) but not a two-cell jump (8 m).
        /// </summary>
        private const float JoinWithin = 6.4f;
        /// <summary>
        /// with the default length of 16, segment 2 samples the route at 32, 36, 40, 44 and 48 m
        /// and takes its midpoint at 40 m. Nothing is recorded when route is null or there is no
        /// ZDOMan.
        /// </summary>
        internal static void Remember(TradeRoute.Record route, int segment, bool paved)
        {
            if (route == null || ZDOMan.instance == null) return;
            float length = InnConfig.RouteSegmentLength != null
                ? InnConfig.RouteSegmentLength.Value : 16f;
            length = Mathf.Max(1f, length);
            List<Vector3> points = new List<Vector3>();
            for (float along = segment * length; along <= (segment + 1) * length; along += Cell)
                points.Add(CaravanCrew.At(route, along));
            Vector3 midpoint = CaravanCrew.At(route, (segment + 0.5f) * length);
            ZDO from = Stone(route.From), to = Stone(route.To);
            // from wins ties and is used whenever to is missing; with from missing, to is chosen.
            bool neared = from != null
                && (to == null || Utils.DistanceXZ(from.GetPosition(), midpoint)
                    <= Utils.DistanceXZ(to.GetPosition(), midpoint));
            // Add returns false only when the stone is missing or its ownership can't be taken,
            // and only then are the points sent to the other end.
            if (Add(neared ? from : to, points, paved)) return;
            Add(neared ? to : from, points, paved);
        }
        private static ZDO Stone(ZDOID id)
        {
            // none, missing and invalid ZDOs all come back as null, so callers make one check.
            ZDO zdo = id == ZDOID.None ? null : ZDOMan.instance.GetZDO(id);
            return zdo != null && zdo.IsValid() ? zdo : null;
        }
        internal static List<KeyValuePair<Vector3, bool>> ReadAll()
        {
            List<KeyValuePair<Vector3, bool>> roads = new List<KeyValuePair<Vector3, bool>>();
            if (ZDOMan.instance == null) return roads;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(record.Id);
                if (zdo == null || !zdo.IsValid()) continue;
                List<KeyValuePair<Vector3, bool>> cells
                    = Decode(zdo.GetByteArray("inn_settlement_road_cells", null));
                for (int i = 0; i < cells.Count; i++)
                {
                    roads.Add(cells[i]);
                    if (i + 1 >= cells.Count) continue;
                    Vector3 a = cells[i].Key;
                    Vector3 b = cells[i + 1].Key;
                    float distance = Utils.DistanceXZ(a, b);
                    if (distance > JoinWithin) continue;
                    // fills between two stored neighbours every half cell, using the earlier
                    // cell's paved flag: cells at 0 and 4 m gain a point at 2 m, and diagonal
                    // cells 5.66 m apart gain points at 2 and 4 m. Neighbours here means adjacent
                    // in stored order, not on the grid.
                    for (float gap = Cell / 2f; gap < distance; gap += Cell / 2f)
                        roads.Add(new KeyValuePair<Vector3, bool>(
                            Vector3.Lerp(a, b, gap / distance), cells[i].Value));
                }
                // old-format points are appended as stored, with no gap filling.
                roads.AddRange(DecodeOld(zdo.GetByteArray("inn_settlement_roads", null)));
            }
            return roads;
        }
        private static List<KeyValuePair<Vector3, bool>> Decode(byte[] blob)
        {
            List<KeyValuePair<Vector3, bool>> roads = new List<KeyValuePair<Vector3, bool>>();
            if (blob == null) return roads;
            // four bytes per cell, little-endian; a trailing partial record is ignored.
            for (int offset = 0; offset + Stride <= blob.Length; offset += Stride)
            {
                int raw = blob[offset] | (blob[offset + 1] << 8);
                short z = (short)(blob[offset + 2] | (blob[offset + 3] << 8));
                // the low 15 bits hold x, sign-extended by shifting them to the top and
                // arithmetically back down, and the top bit is the paved flag: raw 0x8003 is a
                // paved cell at x = 12 m, and raw 0x7FFF is an unpaved one at x = -4 m.
                int x = ((raw & 0x7FFF) << 17) >> 17;
                roads.Add(new KeyValuePair<Vector3, bool>(
                    new Vector3(x * Cell, 0f, z * Cell), (raw & 0x8000) != 0));
            }
            return roads;
        }
        private static List<KeyValuePair<Vector3, bool>> DecodeOld(byte[] blob)
        {
            List<KeyValuePair<Vector3, bool>> roads = new List<KeyValuePair<Vector3, bool>>();
            if (blob == null) return roads;
            // old records are five bytes: signed 16-bit x and z in whole metres, not cells, then a
            // nonzero byte for paved.
            for (int offset = 0; offset + OldStride <= blob.Length; offset += OldStride)
            {
                short x = (short)(blob[offset] | (blob[offset + 1] << 8));
                short z = (short)(blob[offset + 2] | (blob[offset + 3] << 8));
                roads.Add(new KeyValuePair<Vector3, bool>(
                    new Vector3(x, 0f, z), blob[offset + 4] != 0));
            }
            return roads;
        }
        /// <summary>
        /// after Put's clamps x fits in 15 bits and z in 16, so distinct cells get distinct keys.
        /// </summary>
        private static int CellKey(int x, int z) { return ((x & 0x7FFF) << 16) | (z & 0xFFFF); }
        /// <summary>
        /// the order matters: old points, then stored cells, then new points, so the list keeps its
        /// earlier order and newer cells sit at the end.
        /// </summary>
        private static bool Add(ZDO zdo, List<Vector3> points, bool paved)
        {
            if (zdo == null || !Ownership.TakeAbandoned(zdo)) return false;
            List<KeyValuePair<Vector3, bool>> road
                = Decode(zdo.GetByteArray("inn_settlement_road_cells", null));
            List<KeyValuePair<Vector3, bool>> old
                = DecodeOld(zdo.GetByteArray("inn_settlement_roads", null));
            Dictionary<int, int> index = new Dictionary<int, int>();
            List<int> xs = new List<int>(), zs = new List<int>(); List<bool> stone = new List<bool>();
            void Put(Vector3 point, bool isStone)
            {
                // a point at x = 9 m rounds to cell 2; x is clamped to what a 15-bit signed field
                // can hold, and z to 16 bits.
                int x = Mathf.Clamp(Mathf.RoundToInt(point.x / Cell), -0x4000, 0x3FFF);
                int z = Mathf.Clamp(Mathf.RoundToInt(point.z / Cell), -0x8000, 0x7FFF);
                int key = CellKey(x, z); int at;
                // a repeated cell keeps its first slot, and once it is stone it stays stone.
                if (index.TryGetValue(key, out at)) { stone[at] |= isStone; return; }
                index[key] = xs.Count; xs.Add(x); zs.Add(z); stone.Add(isStone);
            }
            foreach (KeyValuePair<Vector3, bool> one in old) Put(one.Key, one.Value);
            foreach (KeyValuePair<Vector3, bool> one in road) Put(one.Key, one.Value);
            int before = xs.Count;
            foreach (Vector3 point in points) Put(point, paved);
            // with nothing new and nothing to convert there is no write, but it still returns
            // true, so Remember won't try the other stone.
            if (xs.Count == before && old.Count == 0) return true;
            // keeps the last MostPoints cells: 4003 cells give begin 3 and a 16000-byte blob.
            int begin = Mathf.Max(0, xs.Count - MostPoints);
            byte[] blob = new byte[(xs.Count - begin) * Stride];
            for (int i = begin, k = 0; i < xs.Count; i++, k += Stride)
            {
                int raw = (xs[i] & 0x7FFF) | (stone[i] ? 0x8000 : 0);
                blob[k] = (byte)(raw & 0xFF);
                blob[k + 1] = (byte)((raw >> 8) & 0xFF);
                blob[k + 2] = (byte)(zs[i] & 0xFF);
                blob[k + 3] = (byte)((zs[i] >> 8) & 0xFF);
            }
            zdo.Set("inn_settlement_road_cells", blob);
            if (old.Count > 0)
            {
                // clearing the old key means a later Add or Compact finds nothing to convert.
                zdo.Set("inn_settlement_roads", new byte[0]);
                Diagnostics.Log("Innangard[route]: road record on " + zdo.m_uid
                    + " converted - " + (old.Count * OldStride) + " bytes became " + blob.Length);
            }
            return true;
        }
        /// <summary>
        /// converts a stone that still holds an old-format record. With no points to add, Add
        /// writes only because the old record is present, and it still needs the stone's ownership.
        /// </summary>
        internal static void Compact(ZDO zdo)
        {
            byte[] old = zdo == null ? null : zdo.GetByteArray("inn_settlement_roads", null);
            if (old == null || old.Length == 0) return;
            Add(zdo, new List<Vector3>(), false);
        }
    }
}
