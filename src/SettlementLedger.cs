using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settlement's stock targets and reserves, stored on the Frithstone's ZDO.
    /// </summary>
    /// <remarks>
    /// Targets are what the settlement refills toward; a reserve, where set, is the floor drains must refill to.
    /// </remarks>
    internal static class SettlementLedger
    {
        /// <summary>No reserve recorded.</summary>
        internal const int NoReserve = -1;

        /// <summary>
        /// Reserves live under their own key as "name=value" pairs with no version prefix, apart
        /// from the targets.
        /// </summary>
        private const string ReserveKey = "inn_reserve";

        /// <summary>The highest target or reserve that is stored.</summary>
        internal const int MaxTarget = 10000;

        /// <summary>
        /// Format revision of the stored targets, written as the <c>1|</c> prefix.
        /// </summary>
        private const int FormatVersion = 1;

        /// <returns><see cref="NoReserve"/> when it isn't set.</returns>
        internal static int ReserveSet(Frithstone frithstone, string sharedName)
        {
            Parsed parsed = Read(frithstone);
            return parsed != null && !string.IsNullOrEmpty(sharedName) && parsed.Reserves.TryGetValue(sharedName, out int reserve)
                ? reserve
                : NoReserve;
        }

        /// <summary>Every reserve on this settlement, by key. Empty when none.</summary>
        internal static IReadOnlyDictionary<string, int> Reserves(Frithstone frithstone)
            => Read(frithstone)?.Reserves ?? new Dictionary<string, int>();

        /// <summary>The floor drains must refill to: reserve, else target.</summary>
        internal static int Keep(Frithstone frithstone, string sharedName)
        {
            // A set reserve wins even below the target. Example: target 50, reserve 20 gives 20;
            // reserve 80 gives 80. A reserve of 0 gives 0.
            int reserve = ReserveSet(frithstone, sharedName);
            return reserve != NoReserve ? reserve : Target(frithstone, sharedName);
        }

        /// <summary>Asks the Frithstone to set a reserve; <see cref="NoReserve"/> removes it.</summary>
        internal static void RequestSetReserve(Frithstone frithstone, string sharedName, int reserve)
        {
            Player player = Player.m_localPlayer;
            if (frithstone != null && player != null && !string.IsNullOrEmpty(sharedName))
            {
                // The lower clamp is -1, so any value below that becomes a removal.
                frithstone.RequestReserveSet(player.GetPlayerID(), sharedName, Mathf.Clamp(reserve, NoReserve, MaxTarget));
            }
        }

        /// <summary>
        /// Applies a reserve change to the ZDO; a negative reserve removes the entry.
        /// </summary>
        internal static void ApplySetReserve(ZDO zdo, string sharedName, int reserve)
        {
            // '=' and ';' are the stored separators; a name holding either couldn't be read back.
            if (zdo == null || string.IsNullOrEmpty(sharedName) || sharedName.Contains("=") || sharedName.Contains(";"))
            {
                return;
            }

            var reserves = DeserializeReserves(zdo.GetString(ReserveKey));
            if (reserve < 0)
            {
                reserves.Remove(sharedName);
            }
            else
            {
                reserves[sharedName] = Mathf.Clamp(reserve, 0, MaxTarget);
            }

            zdo.Set(ReserveKey, string.Join(";", reserves.OrderBy(pair => pair.Key).ThenBy(pair => StringComparer.Ordinal).Select(pair => pair.Key + "=" + pair.Value)));
            // Read re-parses only when this counter changes, so a write that skipped the bump
            // would leave cached values stale.
            zdo.Set("inn_ledger_rev", zdo.GetInt("inn_ledger_rev") + 1);
        }

        /// <summary>Reads "name=reserve" pairs joined by ';'.</summary>
        private static Dictionary<string, int> DeserializeReserves(string serialized)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(serialized))
            {
                return result;
            }

            foreach (string entry in serialized.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // The value is taken after the last '='. A separator at index 0 means an empty
                // name, which is dropped. Negative values are dropped, but 0 is kept as a valid
                // reserve. Example: "Stone=0;Wood=20" reads as Stone 0, Wood 20.
                int separator = entry.LastIndexOf('=');
                if (separator > 0 && int.TryParse(entry.Substring(separator + 1), out int reserve) && reserve >= 0)
                {
                    result[entry.Substring(0, separator)] = Mathf.Clamp(reserve, 0, MaxTarget);
                }
            }

            return result;
        }

        /// <summary>
        /// Whether the settlement ledger is in use.
        /// </summary>
        internal static bool Enabled => InnConfig.UseLedger == null || InnConfig.UseLedger.Value;

        /// <summary>
        /// What this Frithstone keeps stocked, by shared name.
        /// </summary>
        internal static IReadOnlyDictionary<string, int> Targets(Frithstone frithstone)
            => Read(frithstone)?.Targets ?? new Dictionary<string, int>();

        /// <returns>0 when it isn't set. Use <see cref="Keep"/> to ask about filling.</returns>
        internal static int Target(Frithstone frithstone, string sharedName)
        {
            if (string.IsNullOrEmpty(sharedName))
            {
                return 0;
            }
            Parsed parsed = Read(frithstone);
            if (parsed == null)
            {
                return 0;
            }

            // A missing target leaves target at 0.
            parsed.Targets.TryGetValue(sharedName, out int target);
            // A reserve above the target raises it.
            if (parsed.Reserves.TryGetValue(sharedName, out int reserve) && reserve > target)
            {
                target = reserve;
            }
            return target;
        }

        /// <summary>Asks the Frithstone to set a target; 0 removes it.</summary>
        internal static void RequestSet(Frithstone frithstone, string sharedName, int target)
        {
            Player player = Player.m_localPlayer;
            if (frithstone == null || player == null || string.IsNullOrEmpty(sharedName))
            {
                return;
            }
            // Negative values clamp to 0, which ApplySet takes as a removal.
            frithstone.RequestLedgerSet(player.GetPlayerID(), sharedName, Mathf.Clamp(target, 0, MaxTarget));
        }

        /// <summary>
        /// Applies a target change to the ZDO the whole settlement reads.
        /// </summary>
        /// <remarks>
        /// <c>target &gt; 0</c> sets it, <c>target &lt;= 0</c> removes the entry.
        /// </remarks>
        internal static void ApplySet(ZDO zdo, string sharedName, int target)
        {
            if (zdo == null || string.IsNullOrEmpty(sharedName))
            {
                return;
            }

            var targets = Deserialize(zdo.GetString("inn_ledger"));
            if (target > 0)
            {
                // Only reached with target > 0, so the clamp effectively only caps at MaxTarget.
                targets[sharedName] = Mathf.Clamp(target, 1, MaxTarget);
            }
            else
            {
                targets.Remove(sharedName);
            }
            Write(zdo, targets);
        }

        private static void Write(ZDO zdo, Dictionary<string, int> targets)
        {
            zdo.Set("inn_ledger", Serialize(targets));
            // The revision bump is what makes Read drop its parsed copy.
            zdo.Set("inn_ledger_rev", zdo.GetInt("inn_ledger_rev") + 1);
        }

        // Parsed ledgers by ZDO, re-parsed only when the revision counter changes.
        private static readonly Dictionary<ZDOID, Parsed> Cache = new Dictionary<ZDOID, Parsed>();

        private sealed class Parsed
        {
            /// <summary>
            /// -1 marks an entry not parsed yet.
            /// </summary>
            internal int Revision = -1;
            internal readonly Dictionary<string, int> Targets = new Dictionary<string, int>(StringComparer.Ordinal);
            internal readonly Dictionary<string, int> Reserves = new Dictionary<string, int>(StringComparer.Ordinal);
        }

        private static Parsed Read(Frithstone frithstone)
        {
            if (frithstone == null || !frithstone.HasLedgerView)
            {
                return null;
            }
            ZDO zdo = frithstone.LedgerZdo;
            if (zdo == null)
            {
                return null;
            }

            ZDOID id = zdo.m_uid;
            int revision = zdo.GetInt("inn_ledger_rev");
            if (!Cache.TryGetValue(id, out Parsed parsed))
            {
                // At 16 entries the whole cache is cleared instead of evicting one; a dropped
                // ledger is simply parsed again on its next read.
                if (Cache.Count >= 16)
                {
                    Cache.Clear();
                }
                parsed = new Parsed();
                Cache[id] = parsed;
            }

            // The same Parsed instance is refilled in place, so dictionaries handed out by Targets
            // or Reserves change under their callers after a later write.
            if (parsed.Revision != revision)
            {
                parsed.Revision = revision;
                parsed.Targets.Clear();

                foreach (var pair in Deserialize(zdo.GetString("inn_ledger")))
                {
                    parsed.Targets[pair.Key] = pair.Value;
                }
                parsed.Reserves.Clear();
                foreach (var pair in DeserializeReserves(zdo.GetString(ReserveKey)))
                {
                    parsed.Reserves[pair.Key] = pair.Value;
                }
            }

            return parsed;
        }

        /// <summary>
        /// Writes the targets as <c>1|</c> followed by <c>name=target</c> pairs joined by <c>;</c>.
        /// Entries that can't be represented (non-positive, empty, or containing a separator) are dropped.
        /// </summary>
        private static string Serialize(Dictionary<string, int> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                // An empty ledger is stored as an empty string, with no version prefix.
                return string.Empty;
            }
            // Example: {Wood: 50, Stone: 0} is written as "1|Wood=50".
            return FormatVersion + "|" + string.Join(";", targets.Where(pair =>
                    pair.Value > 0
                    && !string.IsNullOrEmpty(pair.Key)
                    && !pair.Key.Contains("=")
                    && !pair.Key.Contains(";"))
                .OrderBy(pair => pair.Key)
                .ThenBy(pair => StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + Mathf.Clamp(pair.Value, 1, MaxTarget)));
        }

        /// <summary>
        /// The targets a ZDO carries, each raised to its reserve where the reserve is higher.
        /// </summary>
        internal static Dictionary<string, int> TargetsOf(ZDO zdo)
        {
            bool valid = zdo != null && zdo.IsValid();
            Dictionary<string, int> result = Deserialize(valid ? zdo.GetString("inn_ledger") : string.Empty);
            if (valid)
            {
                foreach (KeyValuePair<string, int> reserve in DeserializeReserves(zdo.GetString(ReserveKey)))
                {
                    // A reserve of 0 adds no entry; a positive one adds or raises it.
                    if (reserve.Value > 0 && (!result.TryGetValue(reserve.Key, out int carried) || reserve.Value > carried))
                    {
                        result[reserve.Key] = reserve.Value;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Reads the stock targets, dropping entries that aren't positive or have an empty name.
        /// </summary>
        private static Dictionary<string, int> Deserialize(string serialized)
        {
            var result = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(serialized))
            {
                return result;
            }

            string body = serialized;
            int marker = serialized.IndexOf('|');
            // Only a '|' after index 0 counts as a prefix. A string without one is read whole as
            // the body.
            if (marker > 0)
            {
                if (!int.TryParse(serialized.Substring(0, marker), out int version) || version > FormatVersion)
                {
                    return result; // written by a newer format; don't guess at it
                }
                body = serialized.Substring(marker + 1);
            }

            foreach (string entry in body.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int separator = entry.LastIndexOf('=');
                if (separator > 0 && int.TryParse(entry.Substring(separator + 1), out int target) && target > 0)
                {
                    result[entry.Substring(0, separator)] = Mathf.Clamp(target, 1, MaxTarget);
                }
            }

            return result;
        }

        /// <summary>
        /// Moves the crop targets residents used to keep on their own into the settlement ledger, once per
        /// Frithstone. Where several residents named the same crop, the highest number is kept.
        /// </summary>
        internal static void MigrateFarmerTargets(Frithstone frithstone, ZDO frithstoneZdo)
        {
            if (frithstone == null || frithstoneZdo == null || frithstoneZdo.GetBool("inn_ledger_migrated"))
            {
                return;
            }

            var targets = Deserialize(frithstoneZdo.GetString("inn_ledger"));
            int adopted = 0;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                // Only residents whose home lies within 24 m of this Frithstone's cover are asked.
                if (settler == null || !settler.IsValidSettler || !frithstone.CoversPoint(settler.HomePosition, 24f))
                {
                    continue;
                }
                foreach (KeyValuePair<string, int> pair in settler.LegacyFarmerTargets())
                {
                    if (!targets.TryGetValue(pair.Key, out int existing) || pair.Value > existing)
                    {
                        targets[pair.Key] = pair.Value;
                        adopted++;
                    }
                }
            }

            // Written and flagged even when nothing was adopted, so the migration runs only once.
            // Serialize drops non-positive values and caps the rest at MaxTarget.
            Write(frithstoneZdo, targets);
            frithstoneZdo.Set("inn_ledger_migrated", true);
            if (adopted > 0)
            {
                Jotunn.Logger.LogInfo($"Innangard[ledger]: adopted {adopted} crop target(s) from residents into the settlement ledger");
            }
        }
    }
}
