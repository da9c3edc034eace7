using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The settlement's drawn areas, work or forbidden, placed on the world map by
    /// <see cref="SettlementAreaMapEditor"/>.
    ///
    /// Stored on the ledger ZDO as a string: the ledger is persisted and synced for
    /// free, anyone may read it directly, and writes go through the Frithstone's
    /// own request. A missing or unreadable string means no areas.
    /// </summary>
    internal static class SettlementAreas
    {
        /// <summary>
        /// Shared bounds: Serialize writes and Deserialize reads at most MaxAreas entries, and
        /// radii are held within MinRadius–MaxRadius.
        /// </summary>
        internal const int MaxAreas = 24;
        internal const float MinRadius = 5f;
        internal const float MaxRadius = 200.0f;

        /// <summary>Payload prefix; lets the format grow without a new key.</summary>
        private const int FormatVersion = 1;

        /// <summary>Last payload seen per ledger, re-parsed only when its revision moves.</summary>
        private static readonly Dictionary<ZDOID, Parsed> Cache = new Dictionary<ZDOID, Parsed>();

        /// <summary>
        /// The shared empty answer, so a settlement with nothing to read costs no
        /// allocation.
        /// </summary>
        private static readonly List<SettlementArea> Empty = new List<SettlementArea>();

        /// <summary>
        /// The areas a settlement has drawn. Empty list (nothing to stop anyone) when
        /// the ledger is gone or holds an unreadable payload. Do not mutate the
        /// returned list -- it is the parse cache's own.
        /// </summary>
        internal static IReadOnlyList<SettlementArea> All(Frithstone frithstone)
        {
            // A null from Read (no ledger to read) becomes the shared empty list.
            return Read(frithstone)?.Areas ?? Empty;
        }

        /// <summary>Convenience over <see cref="All"/>: the areas of the settlement owning home.</summary>
        internal static IReadOnlyList<SettlementArea> For(Vector3 home, long ownerId)
        {
            return All(Frithstone.FindFor(home, ownerId));
        }

        /// <summary>
        /// Ask for the settlement's areas to be replaced, through the Frithstone's
        /// own request.
        /// </summary>
        internal static void RequestSet(Frithstone frithstone, IList<SettlementArea> areas)
        {
            Player author = Player.m_localPlayer;
            if (frithstone == null || author == null) return;
            frithstone.RequestAreaSet(author.GetPlayerID(), Serialize(areas));
        }

        /// <summary>Store an already-accepted payload on the ledger and bump its revision.</summary>
        internal static void ApplySet(ZDO zdo, string payload)
        {
            if (zdo == null) return;
            // Round-tripped through Deserialize, so the stored string is always bounded, clamped
            // and in the current form, whatever the request carried.
            List<SettlementArea> areas = Deserialize(payload);
            zdo.Set("inn_areas", Serialize(areas));
            // This bump makes Read re-parse and the map repaint; a missing key counts as 0.
            zdo.Set("inn_areas_rev", zdo.GetInt("inn_areas_rev", 0) + 1);
            Diagnostics.Log($"Innangard[areas]: settlement now has {areas.Count} map area(s)");
        }

        internal static string Serialize(IList<SettlementArea> areas)
        {
            // No areas is stored as an empty string, which reads back as an empty list.
            if (areas == null || areas.Count == 0) return string.Empty;
            StringBuilder text = new StringBuilder();
            // The prefix includes its "|"; Deserialize skips past it.
            text.Append(FormatVersion).Append('|');
            int written = 0;
            for (int i = 0; i < areas.Count && written < MaxAreas; i++)
            {
                SettlementArea area = areas[i];
                // Too-small areas are dropped rather than grown, so the clamp below only lowers
                // radii above MaxRadius.
                if (area.Radius < MinRadius) continue;
                if (written > 0) text.Append(';');
                text.Append(area.Forbidden ? '1' : '0').Append(',');
                text.Append(area.Role.ToString(CultureInfo.InvariantCulture)).Append(',');
                // Invariant culture with one decimal, so a locale comma cannot split a field. A
                // work area for any role at (12.34, 30, -5), radius 60, gives
                // "1|0,-1,12.3,30.0,-5.0,60.0".
                text.Append(area.Center.x.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
                text.Append(area.Center.y.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
                text.Append(area.Center.z.ToString("0.0", CultureInfo.InvariantCulture)).Append(',');
                text.Append(Mathf.Clamp(area.Radius, MinRadius, MaxRadius)
                    .ToString("0.0", CultureInfo.InvariantCulture));
                written++;
            }
            return text.ToString();
        }

        internal static List<SettlementArea> Deserialize(string payload)
        {
            List<SettlementArea> areas = new List<SettlementArea>();
            if (string.IsNullOrEmpty(payload)) return areas;
            int separator = payload.IndexOf('|');
            if (separator < 0) return areas;  // unknown format: protect nothing rather than guess

            string[] entries = payload.Substring(separator + 1).Split(';');
            for (int i = 0; i < entries.Length; i++)
            {
                // Six fields: kind, role, x, y, z, radius.
                string[] parts = entries[i].Split(',');
                // This also skips the empty entry a trailing ';' would leave.
                if (parts.Length != 6) continue;
                if (!int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int role)
                    || !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    || !float.TryParse(parts[3], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    || !float.TryParse(parts[4], NumberStyles.Float, CultureInfo.InvariantCulture, out float z)
                    || !float.TryParse(parts[5], NumberStyles.Float, CultureInfo.InvariantCulture, out float radius))
                    continue;
                // Any kind other than "1" reads as a work area.
                areas.Add(new SettlementArea(parts[0] == "1",
                    role, new Vector3(x, y, z), Mathf.Clamp(radius, MinRadius, MaxRadius)));
                // Bounded: a doctored payload is only read (Serialize stops at
                // MaxAreas), but every reader of the parsed list -- the map overlay,
                // the editor -- iterates it.
                if (areas.Count >= MaxAreas) break;
            }
            return areas;
        }

        /// <summary>
        /// Parse the ledger's payload, cached per ZDO and re-parsed when the revision
        /// moves. Null when there is no ledger to read.
        /// </summary>
        private static Parsed Read(Frithstone frithstone)
        {
            if (frithstone == null || !frithstone.HasLedgerView) return null;
            ZDO ledger = frithstone.LedgerZdo;
            if (ledger == null) return null;
            ZDOID id = ledger.m_uid;
            int revision = ledger.GetInt("inn_areas_rev", 0);

            if (!Cache.TryGetValue(id, out Parsed parsed))
            {
                // Bounded: dropping the cache wholesale is harmless -- it is parsed
                // straight back on the next read.
                if (Cache.Count >= 16) Cache.Clear();
                parsed = new Parsed();
                Cache[id] = parsed;
            }
            // A new Parsed starts at revision -1, so its first read always parses, even for a
            // ledger still at revision 0.
            if (parsed.Revision != revision)
            {
                parsed.Revision = revision;
                // Filled in place, so a caller holding this list from All sees it change at the
                // next re-parse.
                parsed.Areas.Clear();
                parsed.Areas.AddRange(Deserialize(ledger.GetString("inn_areas", string.Empty)));
            }
            return parsed;
        }

        private sealed class Parsed
        {
            internal int Revision = -1;
            internal readonly List<SettlementArea> Areas = new List<SettlementArea>();
        }
    }
}
