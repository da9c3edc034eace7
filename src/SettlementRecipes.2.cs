using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace Innangard
{
    /// <summary>
    /// The recipes a settlement knows, kept on its stone as one separated list of item names. The founder's
    /// known recipes are added to it; nothing is ever taken away.
    /// </summary>
    internal static class SettlementRecipes
    {
        private const char Separator = '|';
        private static readonly Dictionary<ZDOID, (string, HashSet<string>)> Parsed
            = new Dictionary<ZDOID, (string, HashSet<string>)>();
        private static readonly HashSet<string> None = new HashSet<string>(StringComparer.Ordinal);
        private static float _nextShare;
        private const float ShareEvery = 30f;

        /// <summary>
        /// What is unlocked here, as item NAMES - memoised on the ZDO's own uid and re-parsed only when the
        /// stored list has changed.
        /// </summary>
        internal static HashSet<string> Known(Frithstone stone)
        {
            // Without a networked ledger there is nothing to read, so callers get the shared empty
            // set and must not add to it.
            ZDO zdo = stone != null && stone.HasLedgerView ? stone.LedgerZdo : null;
            if (zdo == null) return None;

            string stored = zdo.GetString("inn_known_recipes", string.Empty);
            // The cache is keyed on the ZDO uid and stores the raw text beside the set, so any
            // change to the stored list forces a re-parse on the next call.
            if (Parsed.TryGetValue(zdo.m_uid, out (string Raw, HashSet<string> Set) hit) && hit.Raw == stored)
                return hit.Set;

            // Ordinal comparison matches Apply, which sorts and merges with the same comparer;
            // empty entries from doubled separators are dropped.
            var set = new HashSet<string>(stored.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries),
                                          StringComparer.Ordinal);
            Parsed[zdo.m_uid] = (stored, set);
            return set;
        }

        internal static bool Unlocked(Frithstone stone, Recipe recipe)
        {
            var name = recipe?.m_item?.m_itemData?.m_shared?.m_name;
            return !string.IsNullOrEmpty(name) && Known(stone).Contains(name);
        }

        /// <summary>
        /// When the local player founded this stone, the recipes they know and the stone does not yet are
        /// sent to it, at most once every <see cref="ShareEvery"/> seconds. Never withdrawn.
        /// </summary>
        internal static void Share(Frithstone stone)
        {
            Player player = Player.m_localPlayer;
            // Only the founder's client shares, and the throttle is one static timestamp across
            // all stones, not one per stone.
            if (player == null || stone == null || !stone.HasLedgerView || stone.OwnerId == 0L
                || player.GetPlayerID() != stone.OwnerId || Time.time < _nextShare) return;

            _nextShare = Time.time + ShareEvery;
            var known = Known(stone);
            // Names containing the separator are skipped, because they would split into false
            // entries once joined.
            var missing = player.m_knownRecipes.Where(name => !string.IsNullOrEmpty(name)
                                                              && name.IndexOf(Separator) < 0
                                                              && !known.Contains(name)).ToList();
            if (missing.Count == 0) return;

            stone.RequestKnownRecipes(player.GetPlayerID(), string.Join(Separator.ToString(), missing));
        }

        /// <summary>
        /// Merges the sent names into the stored list, which is kept sorted; nothing changes when none are new.
        /// </summary>
        internal static void Apply(ZDO zdo, string payload)
        {
            if (zdo == null || string.IsNullOrEmpty(payload)) return;
            // The current list is re-read from the ZDO rather than the cache, so the merge uses
            // the latest stored text.
            var have = new HashSet<string>(zdo.GetString("inn_known_recipes", string.Empty)
                                               .Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries),
                                           StringComparer.Ordinal);
            int before = have.Count;
            foreach (var name in payload.Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries))
                have.Add(name);

            // Writing only when something was added avoids a pointless ZDO revision and network
            // traffic for repeat payloads.
            if (have.Count == before) return;
            // Sorting with ordinal order keeps the stored text stable, so the same set of recipes
            // always serialises to the same string.
            zdo.Set("inn_known_recipes", string.Join(Separator.ToString(), have.OrderBy(name => name, StringComparer.Ordinal)));
            Diagnostics.Log($"Innangard[smith]: the settlement now knows {have.Count} recipe(s), "
                            + $"{have.Count - before} new from its founder");
        }
    }
}
