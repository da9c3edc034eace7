/*
 * Produces settler names from a configured list, or from the built-in Pool when the setting is
 * empty or matches OldDefault. Next walks a per-ZDO counter through an order shuffled from the
 * uid's hash, stepping past names in the taken set and adding a lap number once the list wraps.
 * Draw instead picks at random among untaken names. Choose supplies the list to both.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Innangard
{
    internal static class SettlerNames
    {
        private const string OldDefault = "Astrid, Birger, Eira, Freydis, Gorm, Hakon, Ingrid, Kari, Leif, Runa, Sigrid, Torsten";
        private static readonly string[] Pool = {
            // —— 男 ——
            "Arne", "Asgeir", "Asmund", "Bjorn", "Bodvar", "Brandr",
            "Brynjar", "Dag", "Egil", "Einar", "Eirik", "Erlend",
            "Eskil", "Eystein", "Finn", "Folke", "Frode", "Gard",
            "Geir", "Gisli", "Grim", "Gudmund", "Gunnar", "Gunnstein",
            "Hakon", "Halfdan", "Hallstein", "Hallvard", "Harald", "Havard",
            "Hedin", "Helge", "Hjalmar", "Hjalti", "Holmgeir", "Hroar",
            "Ingvar", "Ivar", "Jarl", "Ketil", "Kjartan", "Knut",
            "Kolbein", "Leif", "Magnus", "Njal", "Odd", "Olav",
            "Onund", "Orm", "Ottar", "Ozur", "Ragnar", "Rane",
            "Rolf", "Rune", "Sigmund", "Sigtrygg", "Sigurd", "Sigvald",
            "Sindri", "Sivert", "Skarde", "Snorri", "Solmund", "Steinar",
            "Sten", "Stig", "Svein", "Sverre", "Thorald", "Thorbjorn",
            "Thorfinn", "Thorgeir", "Thorkel", "Thorleif", "Thorstein", "Thrand",
            "Torgny", "Torsten", "Trygve", "Ulf", "Ulfar", "Vali",
            "Vidar", "Vigge", "Yngvar", "Birger", "Gorm", "Bergthor",
            "Dagfinn", "Alfarin", "Ketilbjorn", "Haldor", "Hauk", "Ingolf",
            "Jokul", "Kolgrim", "Mord", "Narfi", "Refr", "Sokkolf",
            "Styrkar", "Thorvald", "Vermund", "Asbjorn",
            // —— 女 ——
            "Alfhild", "Aslaug", "Asta", "Astrid", "Aud", "Bera",
            "Bergljot", "Borghild", "Brynhild", "Dagny", "Eira", "Estrid",
            "Freydis", "Frida", "Gerd", "Groa", "Gudrid", "Gudrun",
            "Gunnhild", "Gyda", "Halla", "Hallveig", "Hedda", "Helga",
            "Herdis", "Hilde", "Hrefna", "Idunn", "Ingeborg", "Ingrid",
            "Jofrid", "Jorunn", "Kari", "Katla", "Kolfinna", "Liv",
            "Melkorka", "Nanna", "Oddny", "Ragna", "Ragnhild", "Randi",
            "Rannveig", "Runa", "Saga", "Salka", "Signy", "Sigrid",
            "Sigrun", "Siv", "Solveig", "Sunniva", "Svanhild", "Thora",
            "Thorbjorg", "Thordis", "Thorgerd", "Thurid", "Thyra", "Tora", "Torhild",
            "Tove", "Unn", "Valdis", "Vigdis", "Ylva", "Yrsa", "Ase", "Halldis", "Steinunn",
            "Svala Emberhold"
        };

        internal static string Next(ZDO zdo, ISet<string> taken)
        {
            // The counter is stored before the search, so a call that finds every candidate taken
            // still advances it by one.
            int ordinal = zdo.GetInt("inn_next_settler", 0) + 1;
            zdo.Set("inn_next_settler", ordinal);
            // Seeding the shuffle with the uid's hash gives the same order on each call for that
            // ZDO; only the counter moves.
            string[] names = Shuffle(Choose(), zdo.m_uid.GetHashCode());
            int first = ordinal - 1;
            // Tries names.Length + 1 candidates from the counter onward, one full pass plus one
            // more; the first free one also moves the counter past it. If all are taken, the
            // candidate at the starting index is returned even though it is taken.
            for (int i = 0; i <= names.Length; i++)
            {
                int index = first + i;
                string candidate = Decorate(names, index);
                if (taken.Contains(candidate))
                {
                    continue;
                }
                zdo.Set("inn_next_settler", index + 1);
                return candidate;
            }
            return Decorate(names, first);
        }

        internal static string Draw(ISet<string> taken)
        {
            string[] names = Choose();
            List<string> free = names.Where(name => !taken.Contains(name)).ToList();
            // Seeded from a new Guid's hash, so separate calls pick differently.
            System.Random random = new System.Random(Guid.NewGuid().GetHashCode());
            if (free.Count > 0)
            {
                return free[random.Next(free.Count)];
            }
            // When every bare name is taken, tries "name 2", then "name 3" and so on, returning a
            // random free one from the first lap that has any; a finite taken set ends the loop.
            for (int lap = 2; ; lap++)
            {
                List<string> decorated = names.Select(name => $"{name} {lap}")
                                               .Where(name => !taken.Contains(name))
                                               .ToList();
                if (decorated.Count > 0)
                {
                    return decorated[random.Next(decorated.Count)];
                }
            }
        }

        private static readonly char[] PoolSeparators = { ',', ';', '\r', '\n' };

        private static string[] Choose()
        {
            string pool = InnConfig.SettlerNamePool?.Value ?? string.Empty;
            // A setting equal to OldDefault after normalizing is treated as empty, so Pool is
            // used.
            if (Normalize(pool) == Normalize(OldDefault))
            {
                pool = string.Empty;
            }
            // Splits on commas, semicolons and line breaks, trims, drops blanks and removes
            // duplicates regardless of case, keeping the first: "Ulf; ulf," yields just "Ulf". An
            // empty result falls back to Pool, so the array is never empty.
            string[] choices = pool.Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries)
                                   .Select(name => name.Trim())
                                   .Where(name => name.Length > 0)
                                   .Distinct(StringComparer.OrdinalIgnoreCase)
                                   .ToArray();
            return choices.Length > 0 ? choices : Pool;
        }

        private static string Decorate(string[] names, int at)
        {
            // The index wraps over the list and a lap number is added from the second lap on: with
            // 10 names, index 3 gives names[3] and index 13 gives names[3] followed by " 2".
            string name = names[at % names.Length];
            int lap = at / names.Length;
            return lap == 0 ? name : $"{name} {lap + 1}";
        }

        private static string[] Shuffle(string[] source, int seed)
        {
            // Cloning keeps the source array, which may be Pool, unchanged; the loop then swaps
            // each slot with a random one at or below it.
            string[] result = (string[])source.Clone();
            System.Random random = new System.Random(seed);
            for (int i = result.Length - 1; i > 0; i--)
            {
                int other = random.Next(i + 1);
                string swap = result[i];
                result[i] = result[other];
                result[other] = swap;
            }
            return result;
        }

        private static string Normalize(string value)
        {
            // Lower-cases the trimmed entries and rejoins them with commas, so " A;b" plus a line
            // break becomes "a,b"; spacing, case and choice of separator then make no difference
            // to the comparison.
            return string.Join(",", (value ?? string.Empty)
                .Split(PoolSeparators, StringSplitOptions.RemoveEmptyEntries)
                .Select(name => name.Trim().ToLowerInvariant())
                .Where(name => name.Length > 0));
        }
    }
}
