using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// A settlement's own number, and what is left of its people when its stone goes.
    ///
    /// <b>Its number.</b> A stone raised close to where a settlement was left takes that
    /// settlement back (<see cref="TakeVacated"/>), so it keeps its code, its roster,
    /// its state and its name. A place entirely new gets a fresh number minted at its
    /// first stone.
    ///
    /// <b>What the people were called.</b> It is kept by a global key of Valheim's own on
    /// the world - <c>inn_vacant_&lt;code&gt; x|z|hex-of-their-name</c> - not by any
    /// ZDO. It is read back out of the world's keys when a stone comes to be raised there.
    /// </summary>
    internal static class SettlementCode
    {
        /// <summary>
        /// Every minted number has this many decimal digits, padded on the left with zeros. For
        /// example, 4321 becomes "000000004321".
        /// </summary>
        private const int Digits = 12;

        /// <summary>
        /// The least distance within which a stone laid off the old footprint is still
        /// the place the people left.
        /// </summary>
        private const float BeyondTheFootprint = 16f;

        /// <summary>
        /// A vacated settlement's global key is this prefix plus its code. The world holds each
        /// entry as "key value", split at the first space.
        /// </summary>
        private const string VacantPrefix = "inn_vacant_";

        /// <summary>
        /// The name is stored as lowercase hex so that a '|' or space in it cannot break the
        /// record's fields or the key's split. For example, "Ås" becomes "c38573".
        /// </summary>
        private static string Hex(string text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            StringBuilder hex = new StringBuilder(bytes.Length * 2);
            for (int i = 0; i < bytes.Length; i++) hex.Append(bytes[i].ToString("x2"));
            return hex.ToString();
        }

        private static string FromHex(string hex)
        {
            // An empty, odd-length or non-hex field gives an empty name instead of throwing, and
            // the stone is then named afresh.
            if (string.IsNullOrEmpty(hex) || (hex.Length & 1) != 0) return string.Empty;
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2),
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out bytes[i])) return string.Empty;
            }
            return Encoding.UTF8.GetString(bytes);
        }

        internal static string Of(ZDO zdo)
        {
            if (zdo == null) return string.Empty;
            // A stone without this key has no number, and every caller treats the empty string as
            // meaning that.
            return zdo.GetString("inn_settlement_code", string.Empty);
        }

        internal static string Of(Frithstone stone)
        {
            ZNetView view = stone != null ? stone.Net : null;
            return view != null && view.IsValid() ? Of(view.GetZDO()) : string.Empty;
        }

        /// <summary>
        /// The ID of the standing stone of the settlement with this number, or
        /// <see cref="ZDOID.None"/>.
        /// </summary>
        internal static ZDOID Standing(string code)
        {
            // This reads each stone's ZDO rather than the registry's copy, and returns the first
            // match.
            if (string.IsNullOrEmpty(code) || ZDOMan.instance == null) return ZDOID.None;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                ZDO zdo = ZDOMan.instance.GetZDO(record.Id);
                if (zdo != null && zdo.IsValid() && Of(zdo) == code) return record.Id;
            }
            return ZDOID.None;
        }

        /// <summary>
        /// Gives a stone a settlement number if it has none: taken back from a settlement
        /// left close by if there is one, otherwise a settlement at this place for the
        /// first time.
        /// </summary>
        internal static string Ensure(ZDO zdo)
        {
            string existing = Of(zdo);
            // A stone that already has a number keeps it, so it never takes a vacated one back.
            if (zdo == null || existing.Length > 0) return existing;

            // TakeVacated removes the key it matches, so this branch runs at most once per vacated
            // settlement.
            string code = TakeVacated(zdo.GetPosition(), out string calledBefore,
                out string titled, out string kept);
            if (code.Length > 0)
            {
                zdo.Set("inn_settlement_code", code);
                SettlementRoster.Restore(zdo, titled);
                SettlementState.Restore(zdo, kept);
                // The name it was left with comes back, unless this stone already
                // carries one.
                if (calledBefore.Length > 0 && SettlementName.Of(zdo).Length == 0)
                {
                    zdo.Set("inn_settlement_name", calledBefore);
                    // The restored name is marked as not Innangard's, so it counts as the people's
                    // name.
                    zdo.Set("inn_settlement_name_auto", false);
                }
                Diagnostics.Log("Innangard[trade]: a stone raised on " + calledBefore
                                + "'s ground takes settlement " + code + " back");
                return code;
            }
            string fresh = Mint();
            zdo.Set("inn_settlement_code", fresh);
            Diagnostics.Log("Innangard[trade]: a new settlement, number " + fresh);
            return fresh;
        }

        /// <summary>
        /// Writes down where it stood and how its people are named when its stone
        /// goes, so a stone raised there afterwards is that same community with
        /// everything of it.
        /// </summary>
        internal static void RememberVacated(ZDO zdo)
        {
            string code = Of(zdo);
            ZoneSystem zone = ZoneSystem.instance;
            // Nothing is remembered for a stone without a number or when no world is loaded.
            if (zdo == null || code.Length == 0 || zone == null) return;

            Vector3 at = zdo.GetPosition();
            // Invariant culture keeps '.' as the decimal mark, and positions are kept to a tenth.
            // For example, a stone at x 1234.56, z -87.04 named "Ås" gives "1234.6|-87.0|c38573".
            string record = at.x.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                            at.z.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "|" +
                            Hex(SettlementName.Of(zdo));
            // The roster's own '|' characters become ',' so it stays one field, and TakeVacated
            // turns them back. A ',' already in the roster would come back as '|'.
            string titled = SettlementRoster.Raw(zdo).Replace('|', ',');
            // The fourth field is written only when there is a roster.
            if (titled.Length > 0) record += "|" + titled;
            SettlementState.Leave(code, at, SettlementState.Pack(zdo));
            zone.SetGlobalKey(VacantPrefix + code + " " + record);
            Diagnostics.Log("Innangard[trade]: settlement " + code + " has no stone; its ground remembers it");
        }

        /// <summary>
        /// The number of the settlement that used to be raised where a stone is now,
        /// if one was left close enough (see <see cref="Covers"/>). Its key is removed,
        /// so it is taken back only once.
        /// </summary>
        private static string TakeVacated(Vector3 where, out string wasCalled, out string titled,
            out string kept)
        {
            wasCalled = string.Empty;
            titled = string.Empty;
            kept = string.Empty;
            ZoneSystem zone = ZoneSystem.instance;
            if (zone == null || zone.m_globalKeys == null) return string.Empty;

            // This iterates over a copy, because the matching key is removed inside the loop.
            foreach (string entry in new List<string>(zone.m_globalKeys))
            {
                int gap = entry.IndexOf(' ');
                // An entry with no space is the whole key and holds no value.
                string key = gap >= 0 ? entry.Substring(0, gap) : entry;
                string value;
                if (!key.StartsWith(VacantPrefix, StringComparison.Ordinal)) continue;
                if (!zone.GetGlobalKey(key, out value)) continue;

                string[] parts = value.Split('|');
                float x, z;
                // A record with fewer than three fields or unreadable coordinates is skipped and
                // left in the world.
                if (parts.Length < 3 ||
                    !float.TryParse(parts[0], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out x) ||
                    !float.TryParse(parts[1], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out z)) continue;
                // Height is not recorded, so the new stone's own height stands in for it.
                if (!Covers(new Vector3(x, where.y, z), where)) continue;

                // When several records cover this place, the first one in key order wins.
                wasCalled = FromHex(parts[2]);
                titled = parts.Length > 3 ? parts[3].Replace(',', '|') : string.Empty;
                string code = key.Substring(VacantPrefix.Length);
                // What the people had is collected from where it was left, or else
                // taken from the fifth field of the key.
                kept = SettlementState.Collect(code);
                if (kept.Length == 0 && parts.Length > 4) kept = parts[4];
                zone.GlobalKeyRemove(key, true);
                return code;
            }
            return string.Empty;
        }

        /// <summary>
        /// Whether a stone laid here is still this place: within the footprint of the
        /// old home, or within the rehoming radius of it.
        /// </summary>
        private static bool Covers(Vector3 oldHome, Vector3 where)
        {
            bool bounded;
            // The footprint decides only when it reports itself bounded; otherwise distance alone
            // decides.
            if (SettlementFootprint.TryContains(oldHome, where, out bounded) && bounded) return true;
            // The radius defaults to 24 when the config isn't bound, and is never below 16. For
            // example, 10 is read as 16, and 30 stays 30.
            float radius = InnConfig.RehomeRadius != null ? InnConfig.RehomeRadius.Value : 24f;
            return Utils.DistanceXZ(oldHome, where) <= Mathf.Max(radius, BeyondTheFootprint);
        }

        private static string Mint()
        {
            // Not a standing stone's number, nor one a vacated settlement still holds.
            for (int i = 0; i < 8; i++)
            {
                // The clock's ticks are mixed with a random int shifted up 20 bits, and only the
                // last twelve digits are kept.
                string digits = Math.Abs(DateTime.UtcNow.Ticks ^
                    ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 20))
                    .ToString().PadLeft(Digits, '0');
                digits = digits.Substring(digits.Length - Digits);
                ZoneSystem zone = ZoneSystem.instance;
                // A code still held by a vacated settlement's key counts as taken.
                bool spoken = zone != null && zone.GetGlobalKey(VacantPrefix + digits);
                if (Standing(digits) == ZDOID.None && !spoken) return digits;
            }
            // This is reached only when all eight draws collided, and this value is not checked.
            return Math.Abs(DateTime.UtcNow.Ticks).ToString().PadLeft(Digits, '0');
        }
    }
}
