using System;
using System.Collections.Generic;
using Innangard.Trade;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// The rank of a settlement. A newly founded settlement is the lowest rank, and it rises - one
    /// rank at a time, never taken away - as it meets the conditions of the next. The rank decides
    /// how big a caravan will go out from it.
    ///
    /// It is kept on the ledger of the stone itself, and also remembered server-side so that a rank
    /// once reached survives when the stone and its people are not loaded.
    /// </summary>
    internal static class SettlementTier
    {
        /// <summary>Lowest rank.</summary>
        internal const int Lowest = 1;

        /// <summary>Highest rank.</summary>
        internal const int Highest = 4;

        /// <summary>Skill level that counts as skilled for the rank test.</summary>
        internal const int SkilledLevel = 25;

        /// <summary>How often a settlement's stone is rechecked for promotion.</summary>
        private const float BetweenChecks = 10f;

        // ---------------------------------------------------------------------------- the table

        // Residents, by rank. A rank is raised only when every condition it names is met;
        // it is not awarded any other way.
        private static readonly int[] Residents = { 0, 0, 6, 10, 16 };
        /// <summary>
        /// Skilled residents needed, by rank, counting a settler at SkilledLevel or above. Indexes
        /// 0 and 1 are never read, because Needs returns an empty list for rank 1 and below.
        /// </summary>
        private static readonly int[] Skilled = { 0, 0, 2, 5, 8 };
        /// <summary>
        /// Mean happiness of the residents at home needed, by rank, rounded to a whole number.
        /// </summary>
        private static readonly int[] Happiness = { 0, 0, 50, 60, 65 };

        /// <summary>Trade and sea routes touching the settlement: a higher rank has to be earned on the
        /// road, not only at home.</summary>
        private static readonly int[] Routes = { 0, 0, 0, 1, 2 };

        /// <summary>Watch posts within the stone's reach, by rank.</summary>
        private static readonly int[] WatchPosts = { 0, 0, 0, 0, 2 };

        /// <summary>
        /// The boss that has to have been defeated for each rank, by its global key and its name.
        /// </summary>
        private static readonly string[] Boss = { "", "", "defeated_eikthyr", "defeated_bonemass", "defeated_dragon" };
        /// <summary>
        /// Kept index for index with Boss. This is the display key for the same boss.
        /// </summary>
        private static readonly string[] BossName = { "", "", "$enemy_eikthyr", "$enemy_bonemass", "$enemy_dragon" };

        // ---------------------------------------------------------------------------- own state

        /// <summary>When each stone is next checked for promotion.</summary>
        private static readonly Dictionary<ZDOID, float> NextCheck = new Dictionary<ZDOID, float>();

        /// <summary>
        /// The rank of a settlement, from its ZDO.
        /// </summary>
        internal static int Of(ZDO zdo)
        {
            // A missing ZDO or a stored value out of range still yields 1..4, so Needs(tier + 1)
            // never indexes past the table.
            return zdo == null ? Lowest : Mathf.Clamp(zdo.GetInt("inn_settlement_tier", Lowest), Lowest, Highest);
        }

        internal static int Of(ZDOID settlement)
        {
            // Without a ZDO manager, or for ZDOID.None, the rank is the lowest. A ZDO that cannot
            // be found falls to the null case above.
            return settlement == ZDOID.None || ZDOMan.instance == null ? Lowest : Of(ZDOMan.instance.GetZDO(settlement));
        }

        internal static string NameKey(int tier)
        {
            return "$inn_tier_" + Mathf.Clamp(tier, Lowest, Highest);
        }

        /// <summary>The crew size a caravan of this rank goes out with.</summary>
        internal static int CaravanCrew(int tier)
        {
            // Ranks 1 and 2 give 3, rank 3 gives 4, and rank 4 gives 5.
            return tier >= 4 ? 5 : tier >= 3 ? 4 : 3;
        }

        /// <summary>
        /// The pack-animals a caravan of this rank takes along beyond the first.
        /// </summary>
        internal static int ExtraPackAnimals(int tier)
        {
            // Ranks 1 and 2 give 0, rank 3 gives 1, and rank 4 gives 2.
            return Mathf.Max(0, tier - 2);
        }

        // ---------------------------------------------------------------------------- needs

        /// <summary>
        /// What stands between a settlement and the given rank, named so a steward can read it - each
        /// condition, with what there is and what is wanted. Empty for a rank outside the table. It is
        /// the same list Tick tests, so the list and the rising never disagree about what counts.
        /// </summary>
        internal static List<Check> Needs(Frithstone stone, int tier)
        {
            List<Check> checks = new List<Check>();
            // An empty list makes AllMet false, so a rank outside the table can never be reached.
            if (stone == null || tier <= Lowest || tier > Highest) return checks;

            List<SettlerController> residents = stone.Residents();
            int skilled = 0, beds = 0;
            float happiness = 0f;
            foreach (SettlerController settler in residents)
            {
                ZDO zdo = settler._nview.GetZDO();
                int level = SettlerSkills.Level(zdo, settler.Role);
                // A guard's craft is its combat skill.
                if (settler.Role == SettlerRole.Guard || settler.Role == SettlerRole.Follower)
                    level = Mathf.Max(level, SettlerSkills.Level(zdo, "inn_skill_combat"));
                if (level >= SkilledLevel) skilled++;
                if (settler.Rest.HasBed) beds++;
                happiness += SettlerPersistence.Of(zdo).Happiness;
            }
            // For example, happiness 50, 60 and 65 give 175 / 3 = 58.3, which rounds to 58.
            // Settlers away count toward residents and skilled, but not toward happiness or beds.
            int mean = residents.Count > 0 ? Mathf.RoundToInt(happiness / residents.Count) : 0;

            // The ones away at an outpost still count as the settlement's people.
            int away = CrewsAway(stone, out int awaySkilled, out string awayWhere);

            int residentCount = residents.Count + away;
            checks.Add(new Check {
                Text = away > 0
                    ? string.Format(Localization.instance.Localize("$inn_tier_need_residents_away"), residentCount, Residents[tier], away, awayWhere)
                    : string.Format(Localization.instance.Localize("$inn_tier_need_residents"), residentCount, Residents[tier]),
                Met = residentCount >= Residents[tier]
            });
            Add(checks, "$inn_tier_need_skilled", skilled + awaySkilled, Skilled[tier], SkilledLevel);
            // With nobody at home the happiness check always fails, so crews away alone can never
            // raise a rank. The beds check is left out in that case.
            if (residents.Count > 0)
                Add(checks, "$inn_tier_need_happy", mean, Happiness[tier]);
            else
                checks.Add(new Check { Text = Localization.instance.Localize("$inn_tier_need_happy_nobody"), Met = false });
            if (residents.Count > 0)
                checks.Add(new Check
                {
                    Text = string.Format(Localization.instance.Localize("$inn_tier_need_beds"), beds, residents.Count),
                    Met = beds >= residents.Count
                });

            // A forge is needed from rank 3. A stonecutter and the watch posts are needed only at
            // rank 4.
            if (tier >= 3)
            {
                checks.Add(new Check
                {
                    Text = Localization.instance.Localize("$inn_tier_need_forge"),
                    Met = HasStation(stone, "$piece_forge")
                });
            }
            if (tier >= 4)
            {
                checks.Add(new Check
                {
                    Text = Localization.instance.Localize("$inn_tier_need_stonecutter"),
                    Met = HasStation(stone, "$piece_stonecutter")
                });
                Add(checks, "$inn_tier_need_watch", WatchPostsIn(stone), WatchPosts[tier]);
            }
            // Routes are asked only where the table wants more than zero, which means ranks 3 and
            // 4.
            if (Routes[tier] > 0)
                Add(checks, "$inn_tier_need_routes", RoutesFrom(stone.PersistentId), Routes[tier]);

            // Without a zone system the boss counts as not defeated.
            bool boss = ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(Boss[tier]);
            checks.Add(new Check
            {
                Text = string.Format(Localization.instance.Localize("$inn_tier_need_boss"), Localization.instance.Localize(BossName[tier])),
                Met = boss
            });
            return checks;
        }

        /// <summary>
        /// This settlement's settlers who are away at an outpost: they still count as its people.
        /// Also gives how many of them are skilled and the names of the outposts they are at.
        /// </summary>
        internal static int CrewsAway(Frithstone stone, out int skilled, out string where)
        {
            skilled = 0;
            where = string.Empty;
            string code = SettlementCode.Of(stone);
            // When there is no settlement code, or outposts are off, this returns 0 with skilled 0
            // and an empty place list.
            if (code.Length == 0 || !Utangard.Enabled) return 0;
            int away = 0;
            List<string> wheres = new List<string>();
            foreach (ZDO zdo in ZdoScan.All("Innangard_Settler", 5f))
            {
                if (zdo == null || !zdo.IsValid() || zdo.GetString("inn_utangard_from", string.Empty) != code) continue;
                FrithstoneRegistry.Record at = Utangard.StoneAt(zdo.GetVec3("inn_home", zdo.GetPosition()));
                // Skips a settler whose home is this same stone, or whose home stone is not an
                // outpost.
                if (at == null || at.Id == stone.PersistentId || !Utangard.Is(at.Id)) continue;
                away++;
                SettlerRole role = (SettlerRole)zdo.GetInt("inn_role", 0);
                int level = SettlerSkills.Level(zdo, role);
                if (role == SettlerRole.Guard || role == SettlerRole.Follower)
                    level = Mathf.Max(level, SettlerSkills.Level(zdo, "inn_skill_combat"));
                if (level >= SkilledLevel) skilled++;
                // Each outpost is named once, however many settlers are there.
                if (!wheres.Contains(at.Name)) wheres.Add(at.Name);
            }
            where = string.Join(", ", wheres);
            return away;
        }

        /// <summary>
        /// The extra value goes to the text as a third format argument. A need of 0 is always met.
        /// </summary>
        private static void Add(List<Check> checks, string key, int have, int need, int extra = 0)
        {
            checks.Add(new Check
            {
                Text = string.Format(Localization.instance.Localize(key), have, need, extra),
                Met = have >= need
            });
        }

        private static bool HasStation(Frithstone stone, string name)
        {
            foreach (CraftingStation s in SceneObjectCache.GetOnPieces<CraftingStation>(2f))
            {
                // Only a station with this exact name counts, and one inside the reach is enough.
                if (s != null && s.m_name == name && stone.CoversPoint(s.transform.position, 18f))
                    return true;
            }
            return false;
        }

        private static int WatchPostsIn(Frithstone stone)
        {
            int n = 0;
            foreach (WatchPost p in WatchPost.Instances)
            {
                if (p != null && stone.CoversPoint(p.transform.position, 18f)) n++;
            }
            return n;
        }

        /// <summary>Trade and sea routes that start or end at this settlement.</summary>
        private static int RoutesFrom(ZDOID settlement)
        {
            int n = 0;
            foreach (Innangard.Trade.TradeRoute.Record route in Innangard.Trade.TradeRoute.All())
                if (route.From == settlement || route.To == settlement) n++;
            foreach (Innangard.Trade.SeaRoute.Record route in Innangard.Trade.SeaRoute.All())
                if (route.From == settlement || route.To == settlement) n++;
            return n;
        }

        internal static bool AllMet(List<Check> checks)
        {
            if (checks.Count == 0) return false;    // nothing above the highest rank to meet
            foreach (Check check in checks)
                if (!check.Met) return false;
            return true;
        }

        // ---------------------------------------------------------------------------- promoting

        private static string KeptKey(string code)
        {
            // This prefix must match the literal that SweepKept matches on, or kept ranks are
            // never swept.
            return "inn_rank_kept_" + code;
        }

        /// <summary>
        /// The ranks the settlement has been seen at: kept in the game's own global keys,
        /// server-side, so they are there when the people and the stone are not.
        /// </summary>
        private static void Kept(string code, out int home, out int outpost)
        {
            home = Lowest;
            outpost = Lowest;

            // The stored value is "home|outpost". A missing key or an unreadable part leaves that
            // rank at the lowest.
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(KeptKey(code), out string value) || value == null) return;
            string[] parts = value.Split('|');
            if (parts.Length > 0 && int.TryParse(parts[0], out int kept)) home = Mathf.Clamp(kept, Lowest, Highest);
            // The outpost rank is held within 1..3, not up to Highest.
            if (parts.Length > 1 && int.TryParse(parts[1], out int taken)) outpost = Mathf.Clamp(taken, Lowest, 3);
        }

        /// <summary>
        /// Ranks are not given back: the highest rank the settlement and its outpost have held
        /// is kept server-side.
        /// </summary>
        internal static void Remember(Frithstone stone)
        {
            string code = SettlementCode.Of(stone);
            ZDO zdo = stone?.LedgerZdo;
            if (code.Length == 0 || zdo == null || ZoneSystem.instance == null) return;

            Kept(code, out int home, out int outpost);
            // Taking the larger of the kept and current ranks means the remembered rank is never
            // lowered.
            int tier = Mathf.Max(home, Of(zdo));
            int town = Mathf.Max(outpost, UtangardRank.Of(zdo));
            // Writes only when a rank is new or the key is missing.
            if (tier == home && town == outpost && ZoneSystem.instance.GetGlobalKey(KeptKey(code))) return;
            // Nothing above the lowest ranks to keep.
            if (tier == Lowest && town == Lowest) return;

            // The value rides after a space in the key. For example, home rank 3 and outpost rank
            // 2 are written as "inn_rank_kept_<code> 3|2".
            ZoneSystem.instance.SetGlobalKey(KeptKey(code) + " " + tier + "|" + town);
        }

        private static float _nextSweep;

        /// <summary>
        /// Forgets the kept rank of a settlement that no longer stands and is not marked vacant.
        /// Runs on the server only, some time after start-up and every few minutes.
        /// </summary>
        internal static void SweepKept()
        {
            ZoneSystem zones = ZoneSystem.instance;
            // Only the server sweeps. It waits for 180 s of real time after start-up, then runs
            // every 300 s of game time.
            if (zones == null || ZNet.instance == null || !ZNet.instance.IsServer()
                || Time.realtimeSinceStartup < 180f || Time.time < _nextSweep) return;
            _nextSweep = Time.time + 300f;
            foreach (string raw in zones.GetGlobalKeys())
            {
                // A key may carry its value after a space, so only the name before the space is
                // compared.
                int space = raw.IndexOf(' ');
                string key = space >= 0 ? raw.Substring(0, space) : raw;
                if (!key.StartsWith("inn_rank_kept_", StringComparison.Ordinal)) continue;
                string code = key.Substring("inn_rank_kept_".Length);
                // A kept rank stays while its settlement stands, or while it is marked vacant.
                if (SettlementCode.Standing(code) != ZDOID.None) continue;
                if (zones.GetGlobalKey("inn_vacant_" + code)) continue;
                zones.RemoveGlobalKey(key);
                Diagnostics.Log($"Innangard[tier]: settlement {code} is gone for good; its kept rank is forgotten");
            }
        }

        /// <summary>
        /// Ranks are not given back: when a stone is read, whatever a place has already
        /// reached is restored to it - and a real reaching is kept, so the ledger remembers
        /// it when the people and the stone are not there.
        /// </summary>
        private static void KeepHighest(Frithstone stone)
        {
            string code = SettlementCode.Of(stone);
            ZDO zdo = stone.LedgerZdo;
            if (code.Length == 0 || zdo == null) return;
            Kept(code, out int home, out int town);

            string name = SettlementName.Of(stone);
            // This only raises the stone's rank, never lowers it.
            if (home > Of(zdo))
            {
                Diagnostics.Log($"Innangard[tier]: {name} keeps rank {home} it had reached (its stone was rank {Of(zdo)})");
                zdo.Set("inn_settlement_tier", home);
            }
            if (town > UtangardRank.Of(zdo))
            {
                Diagnostics.Log($"Innangard[utangard]: {name} keeps outpost rank {town} it had reached (its stone was rank {UtangardRank.Of(zdo)})");
                UtangardRank.Restore(zdo, town);
            }
            // Remember runs after the restore, so a rank that lives only on the ledger is written
            // back too.
            Remember(stone);
        }

        internal static void Tick(Frithstone stone)
        {
            // Only the stone's network owner promotes, so a single client writes the rank.
            if (stone == null || !stone.IsNetworkOwner || stone.LedgerZdo == null) return;

            // Rechecked on a clock, once the owner of the stone gets to it.
            ZDOID id = stone.PersistentId;
            // The next time is set before any work, so each stone is checked at most once every
            // BetweenChecks seconds.
            if (NextCheck.TryGetValue(id, out float next) && Time.time < next) return;
            NextCheck[id] = Time.time + BetweenChecks;

            // Restoring first makes a kept rank the base for the next promotion.
            KeepHighest(stone);
            UtangardRations.NoteSeen(FrithstoneRegistry.Find(id), stone.LedgerZdo);

            ZDO zdo = stone.LedgerZdo;
            // An outpost is ranked by its own rules.
            if (Utangard.IsAt(stone)) { UtangardRank.Tick(stone); return; }

            int tier = Of(zdo);
            // A settlement rises at most one rank per check, and only when every condition for
            // that rank is met.
            if (tier >= Highest || !AllMet(Needs(stone, tier + 1))) return;

            // This is written before Remember, which reads the new rank back from the ZDO.
            zdo.Set("inn_settlement_tier", tier + 1);
            Remember(stone);
            string name = SettlementName.Of(stone);
            string reached = Localization.instance.Localize(NameKey(tier + 1));
            Diagnostics.Log($"Innangard[tier]: {name} rose to rank {tier + 1} ({reached})");
            SettlementNews.Tell(stone.OwnerId, MessageHud.MessageType.Center, "$inn_tier_raised", name, NameKey(tier + 1));
            // The settlers remember the rise.
            foreach (SettlerController settler in stone.Residents())
                settler.Saga.NoteTier(tier + 1, true);
            SettlementTidings.Note(stone, TidingKind.TierRaised, NameKey(tier + 1), stone.transform.position);
        }

        /// <summary>One condition toward a rank: what a settlement has, and what it asks.</summary>
        internal sealed class Check
        {
            internal bool Met;
            internal string Text = string.Empty;
        }
    }
}
