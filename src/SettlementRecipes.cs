using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The recipes the settlement knows, stored as item names on the settlement's ledger.
    /// Crafting checks this set. The owner's client shares the recipes its player knows, and
    /// the server merges them into the set; recipes are only ever added.
    /// </summary>
    internal static class SettlementRecipes
    {
        private const char Separator = '|';

        /// <summary>
        /// Keyed by ledger ZDO; the stored string is kept with its parsed set so a change to the
        /// string can be detected.
        /// </summary>
        private static readonly Dictionary<ZDOID, (string, HashSet<string>)> Parsed =
            new Dictionary<ZDOID, (string, HashSet<string>)>();
        /// <summary>
        /// This empty set and the cached sets are handed to every caller, so callers must only read
        /// them.
        /// </summary>
        private static readonly HashSet<string> None = new HashSet<string>(StringComparer.Ordinal);

        internal static HashSet<string> Known(Frithstone stone)
        {
            ZDO zdo = stone != null && stone.HasLedgerView ? stone.LedgerZdo : null;
            if (zdo == null) return None;

            string stored = zdo.GetString("inn_known_recipes", string.Empty);
            // Parsed once per change of the stored list, not on every call.
            if (Parsed.TryGetValue(zdo.m_uid, out var cached) && cached.Item1 == stored)
                return cached.Item2;

            // Empty entries are dropped, so "" or "a||b" never produces a blank name.
            var known = new HashSet<string>(stored.Split(new[] { Separator },
                StringSplitOptions.RemoveEmptyEntries), StringComparer.Ordinal);
            Parsed[zdo.m_uid] = (stored, known);
            return known;
        }

        /// <summary>Whether the settlement may make this recipe. A recipe whose item has no
        /// name is refused.</summary>
        internal static bool Unlocked(Frithstone stone, Recipe recipe)
        {
            string name = recipe?.m_item?.m_itemData?.m_shared?.m_name;
            return !string.IsNullOrEmpty(name) && Known(stone).Contains(name);
        }

        // Client-local cooldown between shares.
        private static float _nextShare;
        private const float ShareEvery = 30f;

        /// <summary>Sends the local player's known recipes that the settlement lacks, only when
        /// the player owns the settlement.</summary>
        internal static void Share(Frithstone stone, bool immediate = false)
        {
            Player player = Player.m_localPlayer;
            // Only the owner's client shares, and only the recipes its own player knows.
            if (player == null || stone == null || !stone.HasLedgerView || stone.OwnerId == 0 ||
                player.GetPlayerID() != stone.OwnerId) return;

            if (!immediate && Time.time < _nextShare) return;
            // An immediate share skips the wait but still restarts the cooldown.
            _nextShare = Time.time + ShareEvery;

            HashSet<string> known = Known(stone);
            var gained = player.m_knownRecipes
                .Where(name => !string.IsNullOrEmpty(name) && name.IndexOf(Separator) < 0 && !known.Contains(name))
                .ToList();
            if (gained.Count == 0) return;

            stone.RequestKnownRecipes(player.GetPlayerID(), string.Join(Separator.ToString(), gained));
        }

        /// <summary>Adds a payload to a settlement's recipe set on the server. Nothing is written
        /// when the payload adds nothing new.</summary>
        internal static void Apply(ZDO zdo, string payload)
        {
            if (zdo == null || string.IsNullOrEmpty(payload)) return;

            var known = new HashSet<string>(
                zdo.GetString("inn_known_recipes", string.Empty)
                    .Split(new[] { Separator }, StringSplitOptions.RemoveEmptyEntries),
                StringComparer.Ordinal);
            int before = known.Count;
            foreach (string name in payload.Split(new[] { Separator },
                StringSplitOptions.RemoveEmptyEntries))
                known.Add(name);

            if (known.Count == before) return; // nothing new, so no ZDO change

            // Sorted in ordinal order so the same set always gives the same string, which keeps
            // Known's cached copy valid.
            zdo.Set("inn_known_recipes", string.Join(Separator.ToString(),
                known.OrderBy(name => name, StringComparer.Ordinal)));
            Diagnostics.Log($"Innangard[smith]: the settlement now knows {known.Count} recipe(s), {known.Count - before} new from its founder");
        }
    }
}
