using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Innangard;

/// <summary>
/// The settlement ledger: targets the settlement keeps on record by name, on one ZDO. Every
/// write bumps a revision, and each peer parses again when the revision moves.
/// </summary>
internal static class SettlementLedger
{
    internal const int MaxTarget = 10000;
    private const int FormatVersion = 1;

    /// <summary>Whether the settlement ledger is in use. On when the setting is missing.</summary>
    internal static bool Enabled => InnConfig.UseLedger == null || InnConfig.UseLedger.Value;

    /// <summary>
    /// Every target on record, by name. Empty where the stone has no ledger to read.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> Targets(Frithstone frithstone)
        => Read(frithstone)?.Targets ?? new Dictionary<string, int>();

    /// <summary>0 when no target is on record for that name.</summary>
    internal static int Target(Frithstone frithstone, string sharedName)
    {
        if (string.IsNullOrEmpty(sharedName)) return 0;
        if (Read(frithstone) is { } parsed && parsed.Targets.TryGetValue(sharedName, out var target))
            return target;
        return 0;
    }

    /// <summary>
    /// Ask the stone for a target to be written by name. The target is clamped to
    /// 0..<see cref="MaxTarget"/>; 0 removes it.
    /// </summary>
    internal static void RequestSet(Frithstone frithstone, string sharedName, int target)
    {
        var player = Player.m_localPlayer;
        if (frithstone == null || player == null || string.IsNullOrEmpty(sharedName)) return;

        frithstone.RequestLedgerSet(player.GetPlayerID(), sharedName,
            Mathf.Clamp(target, 0, MaxTarget));
    }

    internal static void ApplySet(ZDO zdo, string sharedName, int target)
    {
        if (zdo == null || string.IsNullOrEmpty(sharedName)) return;
        var targets = Deserialize(zdo.GetString("inn_ledger", string.Empty));
        // A positive target is clamped to 1..MaxTarget; zero or negative removes the name.
        if (target > 0) targets[sharedName] = Mathf.Clamp(target, 1, MaxTarget);
        else targets.Remove(sharedName);
        Write(zdo, targets);
    }

    private static void Write(ZDO zdo, Dictionary<string, int> targets)
    {
        zdo.Set("inn_ledger", Serialize(targets));
        // Bumping the revision after the string is set makes every peer's cache reparse on next
        // read.
        zdo.Set("inn_ledger_rev", zdo.GetInt("inn_ledger_rev", 0) + 1);
    }

    // ---------------------------------------------------------------- the ledger's record

    /// <summary>
    /// Each peer keeps the last parse of a ledger and reads it again only when the revision moves.
    /// </summary>
    private static readonly Dictionary<ZDOID, Parsed> Cache = new();

    private sealed class Parsed
    {
        internal int Revision = -1;
        internal readonly Dictionary<string, int> Targets = new(StringComparer.Ordinal);
    }

    private static Parsed? Read(Frithstone? frithstone)
    {
        if (frithstone == null || !frithstone.HasLedgerView) return null;
        var zdo = frithstone.LedgerZdo;
        if (zdo == null) return null;

        var id = zdo.m_uid;
        var revision = zdo.GetInt("inn_ledger_rev", 0);
        if (!Cache.TryGetValue(id, out var parsed))
        {
            // The cache is cleared wholesale once it holds 16 ledgers, rather than evicting one.
            if (Cache.Count >= 16) Cache.Clear();
            parsed = new Parsed();
            Cache[id] = parsed;
        }
        // Revision starts at -1 in a new entry, so the first read always parses, including
        // revision 0.
        if (parsed.Revision != revision)
        {
            parsed.Revision = revision;
            parsed.Targets.Clear();
            foreach (var pair in Deserialize(zdo.GetString("inn_ledger", string.Empty)))
                parsed.Targets[pair.Key] = pair.Value;
        }
        return parsed;
    }

    private static string Serialize(Dictionary<string, int> targets)
    {
        if (targets == null || targets.Count == 0) return string.Empty;
        // Format is "version|name=value;name=value", e.g. "1|barley=40;turnip=12".
        return FormatVersion
            + "|" + string.Join(";", targets
                .Where(pair => pair.Value > 0
                    && !string.IsNullOrEmpty(pair.Key)
                    && !pair.Key.Contains("=") && !pair.Key.Contains(";"))
                .OrderBy(pair => pair.Key)
                .ThenBy(pair => StringComparer.Ordinal)
                .Select(pair => pair.Key + "=" + Mathf.Clamp(pair.Value, 1, MaxTarget)));
    }

    private static Dictionary<string, int> Deserialize(string serialized)
    {
        var result = new Dictionary<string, int>(StringComparer.Ordinal);
        if (string.IsNullOrEmpty(serialized)) return result;

        var body = serialized;
        // Data without a version prefix is parsed as a bare body; a newer version yields an empty
        // ledger rather than a misread.
        var separator = serialized.IndexOf('|');
        if (separator > 0)
        {
            if (!int.TryParse(serialized.Substring(0, separator), out var formatVersion)
                || formatVersion > FormatVersion) return result;
            body = serialized.Substring(separator + 1);
        }
        foreach (var pair in body.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
        {
            // Last '=' splits, so a value can always be found; entries with an empty name, bad
            // number or value of zero or less are skipped.
            var equals = pair.LastIndexOf('=');
            if (equals > 0 && int.TryParse(pair.Substring(equals + 1), out var target) && target > 0)
                result[pair.Substring(0, equals)] = Mathf.Clamp(target, 1, MaxTarget);
        }
        return result;
    }

    // ---------------------------------------------------------------- migration

    /// <summary>
    /// The one-time adoption. Every crop target still carried by a resident of this settlement
    /// moves to the ledger, and the highest value per name wins. The stone's ZDO records that it
    /// has run.
    /// </summary>
    internal static void MigrateFarmerTargets(Frithstone frithstone, ZDO frithstoneZdo)
    {
        if (frithstone == null || frithstoneZdo == null) return;
        // The flag makes this a one-time step; it is set even when nothing was adopted.
        if (frithstoneZdo.GetBool("inn_ledger_migrated", false)) return;

        var targets = Deserialize(frithstoneZdo.GetString("inn_ledger", string.Empty));
        var adopted = 0;
        foreach (var settler in SettlerController.Instances)
        {
            if (settler == null || !settler.IsValidSettler) continue;
            // Residents are matched by home position within 24 of this stone.
            if (!frithstone.CoversPoint(settler.HomePosition, 24f)) continue;
            // the highest target per name wins
            foreach (var pair in settler.LegacyFarmerTargets())
            {
                // Adopted counts every raise, so one name raised by two residents counts twice.
                if (targets.TryGetValue(pair.Key, out var existing) && existing >= pair.Value) continue;
                targets[pair.Key] = pair.Value;
                adopted++;
            }
        }
        // Written even when nothing changed, so the revision still moves.
        Write(frithstoneZdo, targets);
        frithstoneZdo.Set("inn_ledger_migrated", true);
        if (adopted > 0)
            Jotunn.Logger.LogInfo($"Innangard[ledger]: adopted {adopted} crop target(s) from residents into the settlement ledger");
    }
}
