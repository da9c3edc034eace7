using System;
using System.Collections.Generic;
using HarmonyLib;
using Innangard.Trade;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    // What a miner sent to a distant settlement stone would bring back in a day, read off the biomes round
    // that stone and the pick tiers their rock needs.
    internal static class AwayOre
    {
        // How far round a stone the land is sampled.
        internal const float Reach = 320f;

        // Samples within Near count in full and further out their weight falls away; a ring every RingStep
        // metres, RingSamples to a ring.
        private const float Near = 80f;
        private const float RingStep = 40f;
        private const int RingSamples = 16;

        private static WorldGenerator _landWorld;

        // How much a sample at `distance` from the stone counts.
        private static double Weight(float distance)
        {
            if (distance <= Near) return 1.0;
            // Beyond Near the weight falls by a straight line that would reach zero at 360 m, so
            // every ring inside Reach still counts: at 200 m the weight is 1 - 120/280 ≈ 0.57, and
            // at 320 m it is about 0.14.
            return Math.Max(0.0, 1.0 - (distance - Near) / 280f);
        }

        // What the land round `at` is, as the share of it that is each biome: one sample at the spot, then
        // rings of samples out to the reach, weighted by distance and normalised. Ocean is left out. Cached
        // on an 8 unit grid and cleared when the world changes.
        internal static Dictionary<Heightmap.Biome, double> Land(Vector3 at)
        {
            // Biomes belong to one world, so a different generator makes every cached entry stale.
            if (_landWorld != WorldGenerator.instance) { _landWorld = WorldGenerator.instance; LandAt.Clear(); }
            // Positions are snapped to an 8 unit grid, so nearby stones share one entry: x = 30
            // gives 30/8 = 3.75, which rounds to cell 4.
            Vector2Int grid = new Vector2Int(Mathf.RoundToInt(at.x / 8f), Mathf.RoundToInt(at.z / 8f));
            // The cached dictionary itself is handed out, so callers must not change it.
            if (LandAt.TryGetValue(grid, out Dictionary<Heightmap.Biome, double> hit)) return hit;

            Dictionary<Heightmap.Biome, double> land = new Dictionary<Heightmap.Biome, double>();
            // With no world generator the result is empty and is not cached.
            if (WorldGenerator.instance == null) return land;

            double all = 0.0;
            void Sample(float x, float z, double weight)
            {
                Heightmap.Biome b = WorldGenerator.instance.GetBiome(x, z);
                // Ocean and None samples add nothing to `all`, so shares are of land only. If
                // every sample is water, the result is empty.
                if (b == Heightmap.Biome.None || b == Heightmap.Biome.Ocean) return;
                land.TryGetValue(b, out double have);
                land[b] = have + weight;
                all += weight;
            }

            Sample(at.x, at.z, 1.0);
            // The extra half metre keeps float drift from dropping the 320 m ring. That gives
            // rings at 40, 80 … 320, which is 8 rings of 16 samples plus the centre.
            for (float d = RingStep; d <= Reach + 0.5f; d += RingStep)
            {
                double weight = Weight(d);
                for (int s = 0; s < RingSamples; s++)
                {
                    // The samples are 22.5° apart (2π/16).
                    float a = s * (Mathf.PI * 2f / RingSamples);
                    Sample(at.x + Mathf.Sin(a) * d, at.z + Mathf.Cos(a) * d, weight);
                }
            }

            // The keys are copied because changing values while enumerating Keys throws.
            // Afterwards the shares sum to 1: a biome holding 3 of 12 total weight gets 0.25.
            if (all > 0.0) foreach (Heightmap.Biome b in new List<Heightmap.Biome>(land.Keys)) land[b] /= all;
            // Past 512 entries the whole cache is dropped rather than trimmed.
            if (LandAt.Count > 512) LandAt.Clear();
            LandAt[grid] = land;
            return land;
        }

        // What each biome yields to a miner, with a weight for each ore: stone in the Meadows, copper and tin
        // in the Black Forest, iron scrap in the Swamp, silver and obsidian in the Mountains, stone in the
        // Plains, black marble and soft tissue in the Mistlands, flametal and grausten in the Ashlands, gold
        // and ice in the Deep North.
        private static readonly Dictionary<Heightmap.Biome, (string prefab, double notes)[]> ByLand =
            new Dictionary<Heightmap.Biome, (string prefab, double notes)[]>
            {
                // Stone is listed under several biomes. DayWith adds its amounts together and
                // Describe lists it once.
                [Heightmap.Biome.Meadows] = new[] { ("Stone", 12d) },
                [Heightmap.Biome.BlackForest] = new[] { ("CopperOre", 8d), ("TinOre", 6d), ("Stone", 6d) },
                [Heightmap.Biome.Swamp] = new[] { ("IronScrap", 5d) },
                [Heightmap.Biome.Mountain] = new[] { ("SilverOre", 4d), ("Obsidian", 6d) },
                [Heightmap.Biome.Plains] = new[] { ("Stone", 8d) },
                [Heightmap.Biome.Mistlands] = new[] { ("BlackMarble", 6d), ("Softtissue", 3d) },
                [Heightmap.Biome.AshLands] = new[] { ("FlametalOreNew", 3d), ("Grausten", 6d) },
                [Heightmap.Biome.DeepNorth] = new[] { ("GoldOre", 3d), ("Ice", 4d) }
            };

        private static readonly Dictionary<Vector2Int, Dictionary<Heightmap.Biome, double>> LandAt =
            new Dictionary<Vector2Int, Dictionary<Heightmap.Biome, double>>();

        // The lowest tool tier that gets at each item, read off the mineable rock among the scene's prefabs.
        // Keyed by the item prefab name.
        private static readonly Dictionary<string, int> TierOf = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// This starts at -1, which no prefab count equals, so the first call always builds the
        /// table.
        /// </summary>
        private static int _tiersBuilt = -1;

        // The lowest pick tier any mineable rock that drops `prefab` needs, or -1 when none drops it. Rebuilt
        // whenever the scene's prefab list changes.
        internal static int TierFor(string prefab)
        {
            // Without a scene every item reads as -1 and the table is left as it was.
            if (ZNetScene.instance == null) return -1;
            // The prefab count is the only signal that the table must be rebuilt.
            if (_tiersBuilt != ZNetScene.instance.m_prefabs.Count)
            {
                _tiersBuilt = ZNetScene.instance.m_prefabs.Count;
                TierOf.Clear();
                foreach (GameObject obj in ZNetScene.instance.m_prefabs)
                {
                    if (obj == null) continue;
                    // A prefab carrying more than one of these rock components feeds its drops
                    // from each.
                    if (obj.GetComponent<MineRock5>() is MineRock5 pickMine)
                        NoteTiers(pickMine.m_dropItems, pickMine.m_minToolTier);
                    if (obj.GetComponent<MineRock>() is MineRock axeMine)
                        NoteTiers(axeMine.m_dropItems, axeMine.m_minToolTier);
                    if (obj.GetComponent<Destructible>() is Destructible d && MineTarget.IsMineableRock(d))
                        NoteTiers(obj.GetComponent<DropOnDestroyed>()?.m_dropWhenDestroyed, d.m_minToolTier);
                }
            }
            return TierOf.TryGetValue(prefab, out int t) ? t : -1;
        }

        // Records, for every item the table can drop, the lowest tool tier seen for it.
        private static void NoteTiers(DropTable table, int tier)
        {
            if (table?.m_drops == null) return;
            foreach (DropTable.DropData d in table.m_drops)
            {
                if (d.m_item == null) continue;
                string name = d.m_item.name;
                // Only a lower tier replaces a recorded one. Negative tiers are stored as 0.
                if (!TierOf.TryGetValue(name, out int have) || tier < have)
                    TierOf[name] = Math.Max(0, tier);
            }
        }

        // What `person` would mine round `stone` in a day, per ore prefab, by his pick tier, the materials he
        // may take, and his mining skill and gear.
        internal static Dictionary<string, double> DayOf(Vector3 stone, ZDO person, out string why)
            => DayWith(stone, UtangardCrew.PickTier(person),
                       (SettlerFlags)person.GetInt("inn_flags", -1),
                       SettlerSkills.Multiplier(SettlerSkills.Level(person, SettlerRole.Miner))
                           * UtangardCrew.Gear(person, SettlerRole.Miner), out why);

        // The account behind DayOf, with the pick tier, the allowed materials and the multiplier taken in
        // directly: each biome's ore weight scaled by its share of the land and by `better`, skipping ore the
        // pick cannot reach or the materials setting rules out. `why` says why nothing came of it.
        internal static Dictionary<string, double> DayWith(Vector3 stone, int pick, SettlerFlags may,
                                                           double better, out string why)
        {
            Dictionary<string, double> day = new Dictionary<string, double>(StringComparer.Ordinal);
            why = null;
            // No usable pick means nothing can be mined, whatever the land holds.
            if (pick < 0) { why = "no pickaxe it can use"; return day; }
            bool needsBetterPick = false;

            foreach (KeyValuePair<Heightmap.Biome, double> zone in Land(stone))
            {
                if (!ByLand.TryGetValue(zone.Key, out (string prefab, double notes)[] ore)) continue;
                foreach ((string prefab, double notes) in ore)
                {
                    int tier = TierFor(prefab);
                    // Ore that no rock drops is passed over and does not count as needing a better
                    // pick.
                    if (tier < 0) continue;
                    if (tier > pick) { needsBetterPick = true; continue; }
                    string shared = NetNeeds.SharedOf(prefab);
                    // Items without a shared name, or barred by the materials setting, are left
                    // out.
                    if (shared == null || !MaterialFilters.Allowed(may, MaterialFilters.ItemFlag(shared))) continue;
                    // For example, a Black Forest share of 0.5 with `better` 1.2 gives copper 8 ×
                    // 0.5 × 1.2 = 4.8. The same prefab from several biomes is summed.
                    day[prefab] = day.TryGetValue(prefab, out double had) ? had + notes * zone.Value * better : notes * zone.Value * better;
                }
            }
            // The "better pick" reason is used only when some ore was out of reach and nothing
            // else was allowed.
            if (day.Count == 0)
                why = needsBetterPick ? "the rock round about needs a better pick" : "no rock it may mine within reach";
            return day;
        }

        // What the land round a stone is, for the card: each biome's share and the ore in them with the pick
        // tier it needs.
        internal static string Describe(Vector3 stone)
        {
            List<string> land = new List<string>();
            List<string> ore = new List<string>();
            foreach (KeyValuePair<Heightmap.Biome, double> zone in Land(stone))
            {
                // Shares are shown as whole percents, so they may not add up to exactly 100.
                land.Add($"{zone.Key} {zone.Value * 100:0}%");
                if (!ByLand.TryGetValue(zone.Key, out (string prefab, double notes)[] wanted)) continue;
                foreach ((string prefab, double notes) in wanted)
                {
                    int tier = TierFor(prefab);
                    string named = prefab + (tier < 0 ? " (no rock drops it)" : " (pick tier " + tier + ")");
                    if (!ore.Contains(named)) ore.Add(named);
                }
            }
            return $"land within {Reach:0}m: {(land.Count > 0 ? string.Join(", ", land) : "none")}; " +
                   $"ore: {(ore.Count > 0 ? string.Join(", ", ore) : "none")}";
        }
    }
}
