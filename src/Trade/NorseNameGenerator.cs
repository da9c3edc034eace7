using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using static Innangard.InnConfig;

namespace Innangard.Trade;

/// <summary>
///     Placed settlements are named by combining a prefix and a suffix from two pools, in an order seeded by the
///     world's seed and the settlement's <see cref="ZDO.m_uid" />, so the same settlement always gets the same name.
/// </summary>
internal static class NorseNameGenerator
{
    private static readonly string[] Prefixes =
    {
        "Ask", "Bjor", "Dag", "Eir", "Fen", "Grim", "Hal", "Ing", "Kel", "Lund", "Ny", "Os",
        "Rav", "Sig", "Thor", "Ulf", "Vin", "Yr"
    };

    private static readonly string[] Suffixes =
    {
        "heim", "vik", "by", "stad", "fjord", "dal", "berg", "lund", "holm", "gard", "mark", "fell"
    };

    // Extra suffixes that suit the ground around a settlement: low ground near it, or mountains.
    private static readonly string[] Shore = { "vik", "holm", "fjord", "strand" };
    private static readonly string[] Height = { "fell", "berg" };
    /// <summary>
    /// These numerals are appended in this order when every drawn name is taken.
    /// </summary>
    private static readonly string[] Laps = { "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" };

    /// <summary>The ground is sampled this far from the settlement, at eight points around it.</summary>
    private const float LookAround = 60f;
    private const int RingSamples = 8;

    /// <summary>The characters that separate entries in a configured pool.</summary>
    private static readonly char[] PoolSeparators = { ',', ';', '\r', '\n' };

    /// <param name="redraw">
    ///     When given, mixed into the seed so that the draw comes out in a different order.
    /// </param>
    internal static string For(ZDO zdo, ISet<string> taken, int? redraw = null)
    {
        // A configured prefix pool replaces the shipped one. Only whether the suffixes were
        // imported decides the terrain weighting below.
        string[] prefixes = Choose(SettlementNamePrefixes?.Value, Prefixes).Pool;
        (string[] ends, bool imported) = Choose(SettlementNameSuffixes?.Value, Suffixes);
        // Suggested suffixes are appended even when already in the pool, so "vik" can appear
        // twice. Its names then get two places in the shuffle, which tends to bring them earlier.
        List<string> combos = imported ? new List<string>(ends) : Weigh(ends, zdo.GetPosition());
        // With the shipped pools and low ground nearby, this holds 18 × (12 + 4) = 288 names.
        List<string> order = new(prefixes.Length * combos.Count);
        foreach (string p in prefixes)
        {
            foreach (string s in combos)
            {
                order.Add(p + s);
            }
        }
        // The seed is XORed with redraw, so a redraw of 0 gives the same order as none.
        Shuffle(order, redraw != null ? Seed(zdo) ^ redraw.Value : Seed(zdo));
        foreach (string name in order)
        {
            if (!taken.Contains(name))
            {
                return name;
            }
        }
        // Every name is taken: the first name with a numeral, then the first name as it is.
        string basic = order.Count > 0 ? order[0] : "Innangard";
        foreach (string lap in Laps)
        {
            if (!taken.Contains(basic + " " + lap))
            {
                return basic + " " + lap;
            }
        }
        return basic;
    }

    /// <summary>
    ///     The world's seed mixed with the ZDO uid, so that different worlds draw different names while a name stays
    ///     the same within one world.
    /// </summary>
    private static int Seed(ZDO zdo) =>
        (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) ^ zdo.m_uid.GetHashCode();

    /// <returns>(the pool the draw comes from, whether the world supplies it)</returns>
    private static (string[] Pool, bool Imported) Choose(string configured, string[] shipped)
    {
        if (string.IsNullOrWhiteSpace(configured))
        {
            return (shipped, false);
        }
        List<string> pool = new();
        HashSet<string> seen = new(System.StringComparer.OrdinalIgnoreCase);
        // Line breaks count as separators, so the pool can be entered one name per line. Entries
        // are trimmed and compared ignoring case, and the first spelling is kept.
        foreach (string part in configured.Split(PoolSeparators, System.StringSplitOptions.RemoveEmptyEntries))
        {
            string value = part.Trim();
            if (value.Length > 0 && seen.Add(value))
            {
                pool.Add(value);
            }
        }
        // A pool with nothing left after trimming falls back to the shipped one and counts as not
        // imported.
        return pool.Count > 0 ? (pool.ToArray(), true) : (shipped, false);
    }

    private static void Shuffle(List<string> order, int seed)
    {
        System.Random rng = new(seed);
        // This is a Fisher–Yates shuffle. The same seed and list give the same order, which keeps
        // a settlement's name stable.
        for (int i = order.Count - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
    }

    /// <returns>The pool with the suffixes that suit the ground around the settlement added.</returns>
    private static List<string> Weigh(string[] pool, Vector3 at)
    {
        List<string> names = new(pool);
        foreach (string suited in Suggested(at))
        {
            names.Add(suited);
        }
        return names;
    }

    private static string[] Suggested(Vector3 at)
    {
        WorldGenerator world = WorldGenerator.instance;
        if (world == null)
        {
            return System.Array.Empty<string>();
        }
        bool sheltered = false;
        bool rough = false;
        for (int i = 0; i < RingSamples; i++)
        {
            // There are eight samples 45° apart on a 60 m ring. For example, i = 2 puts the point
            // 60 m along +x.
            float angle = i * (2f * Mathf.PI / RingSamples);
            float x = at.x + Mathf.Sin(angle) * LookAround;
            float z = at.z + Mathf.Cos(angle) * LookAround;
            // Any sample below height 30 counts as low ground.
            if (world.GetHeight(x, z) < 30f)
            {
                sheltered = true;
            }
            if (world.GetBiome(new Vector3(x, 0f, z)) == Heightmap.Biome.Mountain)
            {
                rough = true;
            }
        }
        // Low ground is checked first, so a settlement near both low ground and mountains gets
        // only the shore suffixes.
        if (sheltered)
        {
            return Shore;
        }
        return rough ? Height : System.Array.Empty<string>();
    }
}
