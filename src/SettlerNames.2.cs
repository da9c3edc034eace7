using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// A settler's name comes off a configurable pool in shuffled order, skipping names already
    /// worn. The pool counter rides on the spot's own ZDO and never decreases, so demolishing
    /// somebody does not free their name for the next one built; past the pool's end comes the
    /// same name with a number after it. The shuffle is seeded from the ZDO's id, so every
    /// machine computes the same order.
    /// </summary>
    internal static class SettlerNames
    {
        // The built-in pool, used when the configured one holds no usable name.
        private static readonly string[] Pool =
        {
            "Arne", "Asgeir", "Asmund", "Bjorn", "Bodvar", "Brandr", "Brynjar", "Dag",
            "Egil", "Einar", "Eirik", "Erlend", "Eskil", "Eystein", "Finn", "Folke",
            "Frode", "Gard", "Geir", "Gisli", "Grim", "Gudmund", "Gunnar", "Gunnstein",
            "Hakon", "Halfdan", "Hallstein", "Hallvard", "Harald", "Havard", "Hedin",
            "Helge", "Hjalmar", "Hjalti", "Holmgeir", "Hroar", "Ingvar", "Ivar", "Jarl",
            "Ketil", "Kjartan", "Knut", "Kolbein", "Leif", "Magnus", "Njal", "Odd",
            "Olav", "Onund", "Orm", "Ottar", "Ozur", "Ragnar", "Rane", "Rolf", "Rune",
            "Sigmund", "Sigtrygg", "Sigurd", "Sigvald", "Sindri", "Sivert", "Skarde",
            "Snorri", "Solmund", "Steinar", "Sten", "Stig", "Svein", "Sverre",
            "Thorald", "Thorbjorn", "Thorfinn", "Thorgeir", "Thorkel", "Thorleif",
            "Thorstein", "Thrand", "Torgny", "Torsten", "Trygve", "Ulf", "Ulfar",
            "Vali", "Vidar", "Vigge", "Yngvar", "Birger", "Gorm", "Bergthor",
            "Dagfinn", "Alfarin", "Ketilbjorn", "Haldor", "Hauk", "Ingolf",
            "Jokul", "Kolgrim", "Mord", "Narfi", "Refr", "Sokkolf", "Styrkar",
            "Thorvald", "Vermund", "Asbjorn",
            "Alfhild", "Aslaug", "Asta", "Astrid", "Aud", "Bera", "Bergljot", "Borghild", "Brynhild",
            "Dagny", "Eira", "Estrid", "Freydis", "Frida", "Gerd", "Groa", "Gudrid",
            "Gudrun", "Gunnhild", "Gyda", "Halla", "Hallveig", "Hedda", "Helga",
            "Herdis", "Hilde", "Hrefna", "Idunn", "Ingeborg", "Ingrid", "Jofrid",
            "Jorunn", "Kari", "Katla", "Kolfinna", "Liv", "Melkorka", "Nanna",
            "Oddny", "Ragna", "Ragnhild", "Randi", "Rannveig", "Runa", "Saga",
            "Salka", "Signy", "Sigrid", "Sigrun", "Siv", "Solveig", "Sunniva",
            "Svanhild", "Thora", "Thorbjorg", "Thordis", "Thorgerd", "Thurid",
            "Thyra", "Tora", "Torhild", "Tove", "Unn", "Valdis", "Vigdis", "Ylva", "Yrsa",
            "Ase", "Halldis", "Steinunn"
        };

        // The first shipped default. A configured pool equal to it counts as unset, so such
        // worlds draw from the built-in pool.
        private const string OldDefault =
            "Astrid, Birger, Eira, Freydis, Gorm, Hakon, Ingrid, Kari, Leif, Runa, Sigrid, Torsten";

        private static readonly char[] PoolSeparators = { ',', ';', '\r', '\n' };

        /// <summary>
        /// The next name in the spot's order that nobody in <paramref name="taken"/> wears,
        /// recorded as used: past the pool's end every name returns to the front with a
        /// number after it.
        /// </summary>
        internal static string Next(ZDO zdo, ISet<string> taken)
        {
            // The counter is raised before the walk and is only ever raised, so names freed by
            // demolition are not handed out again.
            int drawn = zdo.GetInt("inn_next_settler") + 1;
            zdo.Set("inn_next_settler", drawn);
            // Seeding from the id gives every machine the same order for this ZDO; the order
            // changes if the pool changes.
            string[] names = Shuffle(Choose(), zdo.m_uid.GetHashCode());
            int first = drawn - 1;
            // The walk continues until it meets a name nobody wears.
            for (int offset = 0; offset <= names.Length; offset++)
            {
                int slot = first + offset;
                string candidate = Decorate(names, slot);
                if (!taken.Contains(candidate))
                {
                    // The counter moves past any skipped names too, so they are not offered again.
                    zdo.Set("inn_next_settler", slot + 1);
                    return candidate;
                }
            }
            return Decorate(names, first);
        }

        private static string[] Choose()
        {
            string configured = InnConfig.SettlerNamePool?.Value ?? string.Empty;
            // Compared after normalizing, so a change of case or spacing in the old default still
            // counts as unset.
            if (Normalize(configured) == Normalize(OldDefault))
            {
                configured = string.Empty;
            }
            string[] pool = configured
                .Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim())
                // Duplicates collapse, case-insensitively.
                .Where(name => name.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // The built-in pool when the configured one holds nothing usable at all.
            return pool.Length > 0 ? pool : Pool;
        }

        // The first round stays un-numbered; later rounds carry the round number.
        private static string Decorate(string[] names, int at)
        {
            // With 12 names, slot 13 gives the second name as "Name 2" (13 % 12 = 1, round 1 shown
            // as 2).
            string name = names[at % names.Length];
            int round = at / names.Length;
            return round != 0 ? string.Format("{0} {1}", name, round + 1) : name;
        }

        private static string[] Shuffle(string[] source, int seed)
        {
            string[] pool = (string[]) source.Clone();
            System.Random random = new System.Random(seed);
            // A Fisher-Yates shuffle of a copy, so the source pool is left untouched.
            for (int i = pool.Length - 1; i > 0; i--)
            {
                int j = random.Next(i + 1);
                string swap = pool[i];
                pool[i] = pool[j];
                pool[j] = swap;
            }
            return pool;
        }

        // Case-insensitive and blank-trimmed, for comparing a configured pool with the old default.
        private static string Normalize(string value)
        {
            return string.Join(",",
                (value ?? string.Empty)
                    .Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries)
                    .Select(name => name.Trim().ToLowerInvariant())
                    .Where(name => name.Length > 0));
        }
    }
}
