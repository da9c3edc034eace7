using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Which of a settler's material flags (<see cref="SettlerFlags"/>) a tree, rock, pickable, creature
    /// or item falls under, read from its prefab or shared item name. What no table names gets
    /// <see cref="SettlerFlags.None"/>, except pickables, which fall to Sundries.
    /// </summary>
    internal static class MaterialFilters
    {
        // Tree prefabs, their logs and stubs start with the species: "Beech_small1", "FirTree_log",
        // "Pinetree_01_Stub", "YggaShoot1", "AshlandsTree3".
        private static readonly (string Start, SettlerFlags Flag)[] Trees =
        {
            ("beech", SettlerFlags.Beech), ("fir", SettlerFlags.Fir), ("pine", SettlerFlags.Pine),
            ("birch", SettlerFlags.Birch), ("oak", SettlerFlags.Oak), ("swamp", SettlerFlags.Swamp),
            ("ygga", SettlerFlags.Yggdrasil), ("ash", SettlerFlags.AshTree)
        };

        // Ore names appear anywhere in a rock's name ("MineRock_Copper", "rock4_copper_frac"), so the
        // ores are tried before the plain stone words.
        private static readonly (string Word, SettlerFlags Flag)[] Rocks =
        {
            ("copper", SettlerFlags.Copper), ("tin", SettlerFlags.Tin), ("silver", SettlerFlags.Silver),
            ("obsidian", SettlerFlags.Obsidian), ("mudpile", SettlerFlags.Iron), ("iron", SettlerFlags.Iron),
            ("meteorite", SettlerFlags.Flametal), ("flametal", SettlerFlags.Flametal),
            ("rock", SettlerFlags.Stone), ("stone", SettlerFlags.Stone), ("boulder", SettlerFlags.Stone)
        };

        private static readonly (string Word, SettlerFlags Flag)[] Forage =
        {
            ("berr", SettlerFlags.Berries), ("mushroom", SettlerFlags.Mushrooms), ("puff", SettlerFlags.Mushrooms),
            ("thistle", SettlerFlags.Herbs), ("dandelion", SettlerFlags.Herbs), ("fiddlehead", SettlerFlags.Herbs),
            ("seed", SettlerFlags.WildSeeds)
        };

        // Creatures by the start of their prefab name, so "Boar_piggy" and "Lox_Calf" count with the
        // grown beasts.
        private static readonly (string Start, SettlerFlags Flag)[] Prey =
        {
            ("boar", SettlerFlags.Boar), ("deer", SettlerFlags.Deer), ("hen", SettlerFlags.Fowl),
            ("chicken", SettlerFlags.Fowl), ("seagal", SettlerFlags.Fowl), ("neck", SettlerFlags.Neck),
            ("hare", SettlerFlags.Hare), ("wolf", SettlerFlags.Wolf), ("lox", SettlerFlags.Lox),
            ("asksvin", SettlerFlags.Asksvin)
        };

        // Items by shared name. A wood that several trees give carries all their flags, so it is
        // allowed while any of them is.
        private static readonly Dictionary<string, SettlerFlags> Items = new Dictionary<string, SettlerFlags>(StringComparer.Ordinal)
        {
            ["$item_wood"] = SettlerFlags.Beech | SettlerFlags.Fir | SettlerFlags.Pine | SettlerFlags.Birch | SettlerFlags.Oak,
            ["$item_finewood"] = SettlerFlags.Birch | SettlerFlags.Oak,
            ["$item_roundlog"] = SettlerFlags.Pine,
            ["$item_ancientbark"] = SettlerFlags.Swamp,
            ["$item_elderbark"] = SettlerFlags.Swamp,
            ["$item_yggdrasilwood"] = SettlerFlags.Yggdrasil,
            ["$item_blackwood"] = SettlerFlags.AshTree,
            ["$item_stone"] = SettlerFlags.Stone,
            ["$item_copperore"] = SettlerFlags.Copper,
            ["$item_tinore"] = SettlerFlags.Tin,
            ["$item_silverore"] = SettlerFlags.Silver,
            ["$item_obsidian"] = SettlerFlags.Obsidian,
            ["$item_ironscrap"] = SettlerFlags.Iron,
            ["$item_ironore"] = SettlerFlags.Iron,
            ["$item_flametalore"] = SettlerFlags.Flametal,
            ["$item_flametalore_new"] = SettlerFlags.Flametal
        };

        /// <summary>The prefab name of an object: its name without the "(Clone)" of an instance.</summary>
        internal static string PrefabName(GameObject go) => go == null ? string.Empty : Utils.GetPrefabName(go);

        /// <summary>
        /// Whether a settler with these flags may take something of this flag. Something no flag covers
        /// (None) is always allowed; a mask is allowed when any one of its flags is.
        /// </summary>
        internal static bool Allowed(SettlerFlags have, SettlerFlags flag) => flag == SettlerFlags.None || (have & flag) != 0;

        internal static SettlerFlags ItemFlag(string sharedName) =>
            sharedName != null && Items.TryGetValue(sharedName, out SettlerFlags flag) ? flag : SettlerFlags.None;

        internal static SettlerFlags TreeFlag(GameObject go) => ByStart(go, Trees);

        internal static SettlerFlags RockFlag(GameObject go) => ByWord(go, Rocks);

        internal static SettlerFlags PreyFlag(GameObject go) => ByStart(go, Prey);

        /// <summary>A pickable that is no berry, mushroom, herb or wild seed is a sundry.</summary>
        internal static SettlerFlags ForageFlag(GameObject go)
        {
            SettlerFlags flag = ByWord(go, Forage);
            return flag == SettlerFlags.None && go != null ? SettlerFlags.Sundries : flag;
        }

        private static SettlerFlags ByStart(GameObject go, (string Start, SettlerFlags Flag)[] table)
        {
            string name = PrefabName(go);
            foreach (var (start, flag) in table)
                if (name.StartsWith(start, StringComparison.OrdinalIgnoreCase)) return flag;
            return SettlerFlags.None;
        }

        private static SettlerFlags ByWord(GameObject go, (string Word, SettlerFlags Flag)[] table)
        {
            string name = PrefabName(go).ToLowerInvariant();
            foreach (var (word, flag) in table)
                if (name.Contains(word)) return flag;
            return SettlerFlags.None;
        }
    }
}
