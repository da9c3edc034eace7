using System;
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// A FRITHSTONE's OWN NUMBER, separate from its name and from its persistent id.
    ///
    /// A hop of a shipment names its settlement by this number, and the stone is found
    /// again by exact text. If two stones ever share a number, the first one found is
    /// taken.
    /// </summary>
    internal static class SettlementCode
    {
        /// <summary>
        /// Codes are the last twelve decimal digits, zero-padded, so every minted code has this
        /// length and compares as plain text.
        /// </summary>
        private const int Digits = 12;

        // HOW FAR FROM A REMEMBERED SITE A NEW STONE STILL COUNTS AS STANDING ON IT, when
        // the configured rehome radius is smaller than this.
        private const float BeyondTheFootprint = 16f;

        /// <summary>
        /// GROUND LEFT BY A GONE STONE KEEPS ITS NUMBER AND NAME, AS A GLOBALKEY. The
        /// number is the key's suffix; the position and the hexed name are its value.
        /// </summary>
        private const string VacantPrefix = "inn_vacant_";

        private static string Hex(string text)
        {
            // A null name hexes to an empty string, the same as an empty name.
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            // Two lowercase hex characters per UTF-8 byte, so a name of 3 ASCII letters becomes 6
            // characters and a non-ASCII letter takes 4 or more.
            for (int i = 0; i < bytes.Length; i++) sb.Append(bytes[i].ToString("x2"));
            return sb.ToString();
        }

        private static string FromHex(string hex)
        {
            // An odd length cannot be whole byte pairs; it reads as no name rather than a cut-off
            // one.
            if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0) return string.Empty;
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // Any pair that is not hex spoils the whole name, which then reads as empty.
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber,
                        CultureInfo.InvariantCulture, out bytes[i])) return string.Empty;
            }
            return Encoding.UTF8.GetString(bytes);
        }

        internal static string Of(ZDO zdo) { return zdo == null ? string.Empty : zdo.GetString("inn_settlement_code", string.Empty); }
        internal static string Of(Frithstone stone)
        {
            var net = stone != null ? stone.Net : null;
            return net != null && net.IsValid() ? Of(net.GetZDO()) : string.Empty;
        }

        /// <summary>
        /// The stone that has this number RIGHT NOW, or ZDOID.None if none has it.
        /// </summary>
        internal static ZDOID Standing(string code)
        {
            // An empty code never matches, so a stone without a number is never taken for another
            // one without a number.
            if (string.IsNullOrEmpty(code) || ZDOMan.instance == null) return ZDOID.None;
            foreach (var record in FrithstoneRegistry.All())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(record.Id);
                // Only the first stone carrying this code is returned, in the order the registry
                // lists them.
                if (zdo != null && zdo.IsValid() && Of(zdo) == code) return record.Id;
            }
            return ZDOID.None;
        }

        internal static string Ensure(ZDO zdo)
        {
            string existing = Of(zdo);
            // A stone that already has a number keeps it; a null zdo gives back an empty string.
            if (zdo == null || existing.Length > 0) return existing;
            // A STONE RAISED ON A SITE WHOSE STONE WAS TAKEN AWAY TAKES ITS NUMBER BACK. We
            // ask this BEFORE minting, or the new stone would be numbered fresh.
            string wasCalled;
            string code = TakeVacated(zdo.GetPosition(), out wasCalled);
            if (code.Length > 0)
            {
                zdo.Set("inn_settlement_code", code);
                // THE MEMORY KEPT ITS NAME TOO, and a stone with no name of its own takes it.
                if (wasCalled.Length > 0 && SettlementName.Of(zdo).Length == 0)
                {
                    zdo.Set("inn_settlement_name", wasCalled);
                    // A name taken back from the ground counts as chosen, not automatic, so it is
                    // kept as it stands.
                    zdo.Set("inn_settlement_name_auto", false);
                }
                Diagnostics.Log("Innangard[trade]: a stone raised on " + wasCalled +
                    "'s ground takes settlement " + code + " back");
                return code;
            }
            string minted = Mint();
            zdo.Set("inn_settlement_code", minted);
            Diagnostics.Log("Innangard[trade]: a new settlement, number " + minted);
            return minted;
        }

        /// <summary>
        /// GROUND BY NAME. Called as a stone goes away: its number, position and name are
        /// kept in a GlobalKeys entry, so a stone raised on the same ground can take them
        /// back.
        /// </summary>
        internal static void RememberVacated(ZDO zdo)
        {
            string code = Of(zdo);
            var zoneSystem = ZoneSystem.instance;
            // With no number there is nothing to remember, and with no ZoneSystem there is nowhere
            // to put it.
            if (zdo == null || code.Length == 0 || zoneSystem == null) return;
            Vector3 where = zdo.GetPosition();
            // The name is hexed, so no character a typed name can hold breaks the label
            // apart. An empty name decodes to an empty string.
            string label = where.x.ToString("0.0", CultureInfo.InvariantCulture) + "|"
                         + where.z.ToString("0.0", CultureInfo.InvariantCulture) + "|"
                         + Hex(SettlementName.Of(zdo));
            // The code sits in the key and the label follows a space, which GetGlobalKey hands
            // back as the value.
            zoneSystem.SetGlobalKey(VacantPrefix + code + " " + label);
            Diagnostics.Log("Innangard[trade]: settlement " + code +
                " has no stone; its ground remembers it");
        }

        /// <summary>
        /// Finds a remembered site that covers where a stone is being raised, forgets it
        /// and returns its number; the remembered name comes out in
        /// <paramref name="wasCalled"/>. The first covering site found is taken.
        /// </summary>
        private static string TakeVacated(Vector3 where, out string wasCalled)
        {
            wasCalled = string.Empty;
            ZoneSystem zones = ZoneSystem.instance;
            if (zones == null || zones.m_globalKeys == null) return string.Empty;
            // A copy, because a match is removed while walking.
            foreach (string key in new List<string>(zones.m_globalKeys))
            {
                // A key may be held as "key value"; only the bare key is looked up.
                int split = key.IndexOf(' ');
                string bareKey = split >= 0 ? key.Substring(0, split) : key;
                if (!bareKey.StartsWith(VacantPrefix, StringComparison.Ordinal)) continue;
                string label;
                // A key that has no value, or cannot be read, is passed over and kept.
                if (!zones.GetGlobalKey(bareKey, out label)) continue;
                string[] parts = label.Split('|');
                float x, z;
                if (parts.Length < 3
                    || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                    || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out z))
                {
                    continue;
                }
                // Height is taken from the new stone, so only ground distance counts.
                var oldHome = new Vector3(x, where.y, z);
                if (!Covers(oldHome, where)) continue;
                wasCalled = FromHex(parts[2]);
                // The key is removed before the number is handed back, so one site can never give
                // its number to two stones.
                zones.GlobalKeyRemove(bareKey, true);
                return bareKey.Substring(VacantPrefix.Length);
            }
            return string.Empty;
        }

        private static bool Covers(Vector3 oldHome, Vector3 where)
        {
            // THE SHAPE OF THE GROUND IT SAT ON, when the site stored one.
            bool inBlob;
            // A footprint that is stored but does not contain the point still falls through to the
            // radius test.
            if (SettlementFootprint.TryContains(oldHome, where, out inBlob) && inBlob) return true;
            // Otherwise THE RADIUS A REHOME IS ALLOWED, never less than BeyondTheFootprint.
            float remembered = InnConfig.RehomeRadius != null ? InnConfig.RehomeRadius.Value : 24f;
            // A configured radius of 10 still reaches 16 metres; one of 30 reaches 30.
            return Utils.DistanceXZ(oldHome, where) <= Mathf.Max(remembered, BeyondTheFootprint);
        }

        /// <summary>
        /// A number no standing stone and no remembered site has now: the clock mixed with
        /// a random draw, cut to its last <see cref="Digits"/> digits. After eight
        /// collisions in a row, the clock alone.
        /// </summary>
        private static string Mint()
        {
            for (int attempt = 0; attempt < 8; attempt++)
            {
                // Ticks XOR a random int shifted up 20 bits; Abs keeps the digits free of a minus
                // sign.
                string candidate = Math.Abs(DateTime.UtcNow.Ticks
                    ^ ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 20)).ToString().PadLeft(Digits, '0');
                // Only the last twelve digits are kept, so 1234567890123456 becomes 567890123456.
                candidate = candidate.Substring(candidate.Length - Digits);
                // CHECKED AGAINST THE GLOBALKEY TOO, NOT ONLY THE FRITHSTONE REGISTRY - a
                // remembered number belongs to the ground it was left on.
                var zones = ZoneSystem.instance;
                bool remembered = zones != null && zones.GetGlobalKey(VacantPrefix + candidate);
                // A candidate must be free both among standing stones and among remembered sites.
                if (Standing(candidate) == ZDOID.None && !remembered) return candidate;
            }
            // This fallback is not checked, and it is not cut to twelve digits, so it can be
            // longer than Digits.
            return Math.Abs(DateTime.UtcNow.Ticks).ToString().PadLeft(Digits, '0');
        }

    }
}
