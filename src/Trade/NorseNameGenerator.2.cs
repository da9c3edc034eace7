using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// The names a frithstone suggests for a village. A name is a prefix (Ask-, Bjor-, Grim-) joined to a suffix
    /// (-heim, -dal, -fjord); both pools can be replaced from the config.
    /// </summary>
    internal static class NorseNameGenerator
    {
        private static readonly string[] Prefixes = new[]
        {
            "Ask", "Bjor", "Dag", "Eir", "Fen", "Grim", "Hal", "Ing", "Kel", "Lund", "Ny", "Os", "Rav", "Sig", "Thor", "Ulf", "Vin", "Yr"
        };

        private static readonly string[] Suffixes = new[]
        {
            "heim", "vik", "by", "stad", "fjord", "dal", "berg", "lund", "holm", "gard", "mark", "fell"
        };

        /// <summary>The shore-side and height-side suffixes a suggestion leans toward.</summary>
        private static readonly string[] Shore = new[] { "vik", "holm", "fjord", "strand" };
        private static readonly string[] Height = new[] { "fell", "berg" };

        private static readonly string[] Laps = new[] { "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

        /// <summary>The first combination of prefix and suffix not yet taken, in an order fixed by the world seed and the stone; once all are taken, the first one with a numeral after it.</summary>
        internal static string For(ZDO zdo, ISet<string> taken)
        {
            // Only the list is kept for prefixes: custom or shipped, they are never weighted.
            var prefixes = Choose(InnConfig.SettlementNamePrefixes?.Value, Prefixes).list;
            var drawn = Choose(InnConfig.SettlementNameSuffixes?.Value, Suffixes);
            // Only the shipped suffixes are tilted by the land; a configured pool is used exactly
            // as written.
            var suffixes = drawn.custom ? new List<string>(drawn.list) : Weigh(drawn.list, zdo.GetPosition());
            var combos = new List<string>(prefixes.Length * suffixes.Count);
            foreach (string prefix in prefixes)
            {
                foreach (string suffix in suffixes)
                {
                    combos.Add(prefix + suffix);
                }
            }

            // The seed depends only on the world seed and the stone's id, so the same stone always
            // suggests in the same order.
            Shuffle(combos, Seed(zdo));
            foreach (string name in combos)
            {
                if (!taken.Contains(name)) return name;
            }

            // Every combination is spoken for: repeat the first with a numeral.
            string bare = combos.Count > 0 ? combos[0] : "Innangard";
            foreach (string lap in Laps)
            {
                string candidate = bare + " " + lap;
                if (!taken.Contains(candidate)) return candidate;
            }

            // Once II to X are all taken too, the bare name comes back even though it is taken.
            return bare;
        }

        private static int Seed(ZDO zdo)
        {
            // Without a world generator the world part of the seed is zero and only the stone's id
            // remains.
            return (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) ^ zdo.m_uid.GetHashCode();
        }

        /// <summary>The pool a suggestion is drawn from, tilted toward the shore or the height where the land is notable there.</summary>
        private static List<string> Weigh(string[] pool, Vector3 at)
        {
            var weighted = new List<string>(pool);
            // Extra copies raise the odds of a shore or height suffix: "vik" added again appears
            // twice among the pool.
            foreach (string extra in Suggested(at))
            {
                weighted.Add(extra);
            }

            return weighted;
        }

        /// <summary>Ring samples taken around the camp to read the coast and the height from.</summary>
        private const float LookAround = 60f;
        private const int RingSamples = 8;

        private static string[] Suggested(Vector3 at)
        {
            WorldGenerator generator = WorldGenerator.instance;
            if (generator == null) return Array.Empty<string>();

            bool nearWater = false;
            bool upOnHeight = false;
            for (int sample = 0; sample < RingSamples; sample++)
            {
                // Eight samples a quarter-pi apart make a full circle at 45° steps, 60 m out.
                float angle = sample * (Mathf.PI / 4f);
                float x = at.x + Mathf.Sin(angle) * LookAround;
                float z = at.z + Mathf.Cos(angle) * LookAround;
                if (generator.GetHeight(x, z) < 30f) nearWater = true;
                if (generator.GetBiome(new Vector3(x, 0f, z)) == Heightmap.Biome.Mountain) upOnHeight = true;
            }

            // Shore wins over height: a camp near both gets only the shore suffixes.
            if (nearWater) return Shore;
            return upOnHeight ? Height : Array.Empty<string>();
        }

        private static (string[] list, bool custom) Choose(string configured, string[] shipped)
        {
            if (string.IsNullOrWhiteSpace(configured)) return (shipped, false);
            var items = new List<string>();
            // Duplicates are dropped without regard to case, so "Heim" and "heim" count once, and
            // the first spelling is kept.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in configured.Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = part.Trim();
                if (item.Length == 0 || !seen.Add(item)) continue;
                items.Add(item);
            }

            // A configured value with no usable entries counts as not configured.
            return items.Count == 0 ? (shipped, false) : (items.ToArray(), true);
        }

        private static readonly char[] PoolSeparators = new[] { ',', ';', '\r', '\n' };

        /// <summary>Deterministic for a given seed.</summary>
        private static void Shuffle(List<string> order, int seed)
        {
            var random = new System.Random(seed);
            for (int i = order.Count - 1; i > 0; i--)
            {
                // Fisher-Yates: j is drawn from 0..i inclusive, so every order is equally likely
                // for a given seed.
                int j = random.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
        }
    }
}
