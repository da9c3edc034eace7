using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

using UnityEngine;

namespace Innangard.Jobs
{
    // "A kitchen garden a few steps from the Frithstone": the beds the gardener
    // has made, one cultivar apiece. She keeps the beds with her own trade, but
    // they belong to the settlement, so the storage lives here rather than in
    // GardenerJob.
    //
    // One string on the Frithstone's ZDO the settlement already owns, written
    // by hand: the ledger is a list of a seedling prefab name and a position
    // per bed.
    //
    // A bed is dropped only when the plant it was dug for cannot come back
    // (see Remove), or when the ledger grows past its limit.
    internal static class GardenBeds
    {
        /// <summary>
        /// A bed is identified by its seedling and by XZ position within 0.4 m. Height is stored
        /// but never compared.
        /// </summary>
        internal sealed class Bed
        {
            internal string Seedling;
            internal Vector3 Spot;
        }

        private const string ZdoKey = "inn_garden_beds";

        // The decoded ledger, cached per Frithstone and keyed by the stored
        // string itself: planted beds change it and therefore change the key, so
        // a changed ledger re-decodes while an unchanged one costs a comparison.
        private static readonly Dictionary<ZDOID, KeyValuePair<string, List<Bed>>> Parsed =
            new Dictionary<ZDOID, KeyValuePair<string, List<Bed>>>();

        /// <summary>
        /// One shared empty list is returned whenever there is no ZDO. Callers must not modify it,
        /// which is why Add and Remove copy.
        /// </summary>
        private static readonly List<Bed> None = new List<Bed>();

        // The most beds one settlement keeps; past it the oldest is dropped.
        private const int MostBeds = 512;

        // The same place counted twice: the hoe tile's centre and the bed's
        // measured edge sit within a tile of each other.
        private const float SameSpot = 0.4f;

        internal static List<Bed> For(Frithstone stone)
        {
            ZDO z = ZdoOf(stone);
            if (z == null) return None;
            string raw = z.GetString(ZdoKey, string.Empty);
            KeyValuePair<string, List<Bed>> cached;
            // The cached list itself is returned, so a caller that changed it would change the
            // cache until the stored string changes.
            if (Parsed.TryGetValue(z.m_uid, out cached) && cached.Key == raw) return cached.Value;
            List<Bed> beds = Parse(raw);
            Parsed[z.m_uid] = new KeyValuePair<string, List<Bed>>(raw, beds);
            return beds;
        }

        internal static void Add(Frithstone stone, CropKind crop, Vector3 spot)
        {
            if (crop == null || string.IsNullOrEmpty(crop.SeedlingPrefabName)) return;
            List<Bed> beds = new List<Bed>(For(stone));
            // Re-turning a tile already dug is a repair, not a second bed.
            beds.RemoveAll(delegate(Bed bed) { return Utils.DistanceXZ(bed.Spot, spot) < SameSpot; });
            beds.Add(new Bed { Seedling = crop.SeedlingPrefabName, Spot = spot });
            // Beds are appended in order, so trimming from the front drops the oldest. With 513
            // beds, one is removed.
            if (beds.Count > MostBeds) beds.RemoveRange(0, beds.Count - MostBeds);
            Write(stone, beds);
        }

        // One bed lost with the plant it was dug for: the garden shrinks when a
        // plant cannot come back, and never when a plant merely stops ripening.
        internal static void Remove(Frithstone stone, Bed gone)
        {
            if (gone == null) return;
            List<Bed> beds = new List<Bed>(For(stone));
            if (beds.RemoveAll(delegate(Bed bed) { return bed.Seedling == gone.Seedling && Utils.DistanceXZ(bed.Spot, gone.Spot) < SameSpot; }) > 0)
            {
                Write(stone, beds);
            }
        }

        internal static bool Contains(Frithstone stone, Bed wanted)
        {
            if (wanted == null) return false;
            foreach (Bed bed in For(stone))
            {
                if (bed.Seedling == wanted.Seedling && Utils.DistanceXZ(bed.Spot, wanted.Spot) < SameSpot) return true;
            }
            return false;
        }

        private static ZDO ZdoOf(Frithstone stone)
        {
            ZNetView net = stone != null ? stone.Net : null;
            return net != null && net.IsValid() ? net.GetZDO() : null;
        }

        // Only the Frithstone's owner writes: when ownership cannot be taken
        // the write is skipped.
        private static void Write(Frithstone stone, List<Bed> beds)
        {
            ZNetView net = stone != null ? stone.Net : null;
            // When ownership cannot be taken the change is lost without notice, and the cache
            // keeps the old ledger.
            if (net == null || !net.IsValid() || !Ownership.Take(net)) return;
            StringBuilder sb = new StringBuilder(beds.Count * 32);
            foreach (Bed bed in beds)
            {
                // Invariant culture: the ledger is parsed back with the same one,
                // and a comma decimal under another culture would split one bed
                // into two on the next read.
                sb.Append(bed.Seedling).Append(',')
                    .Append(bed.Spot.x.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(bed.Spot.y.ToString("F2", CultureInfo.InvariantCulture)).Append(',')
                    .Append(bed.Spot.z.ToString("F2", CultureInfo.InvariantCulture)).Append(';');
            }
            // Writing changes the stored string, so the next For re-parses instead of using the
            // cache.
            net.GetZDO().Set(ZdoKey, sb.ToString());
        }

        private static List<Bed> Parse(string raw)
        {
            List<Bed> beds = new List<Bed>();
            if (string.IsNullOrEmpty(raw)) return beds;
            // The trailing ';' leaves an empty last entry. Like any entry without exactly four
            // fields, it is skipped, so a seedling name must not contain ',' or ';'.
            foreach (string entry in raw.Split(';'))
            {
                string[] fields = entry.Split(',');
                float x, y, z;
                if (fields.Length == 4 && !string.IsNullOrEmpty(fields[0])
                    && float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    && float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
                    && float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    beds.Add(new Bed { Seedling = fields[0], Spot = new Vector3(x, y, z) });
                }
            }
            return beds;
        }
    }
}
