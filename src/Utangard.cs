using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;
using Jotunn.Managers;
using Innangard.Trade;

namespace Innangard;

/// Utangard settlements are the edge settlements, founded in dangerous land. Whether a Frithstone is one
/// is decided once and kept on its ledger; the land around it decides which rule it answers to.
/// Biomes carry danger rules and standing rules, not names or costs.
internal static partial class Utangard
{
    /// What a dangerous land asks of a crew, and how hard it hurts.
    internal sealed class Rule
    {
        internal Heightmap.Biome Biome;

        internal string BiomeKey;
        /// <summary>
        /// The settlement tier the sender's home must reach.
        /// </summary>
        internal int Tier;
        /// <summary>
        /// The role skill, and for fighters also the combat skill, a settler needs to go.
        /// </summary>
        internal int Level;

        /// The global key set once the land's boss is defeated.
        internal string BossKey;

        internal string BossName;
        /// <summary>
        /// The chance for each person on each trip to fall, before combat, watch, armour and
        /// DangerScale lower or raise it.
        /// </summary>
        internal float Danger;
    }

    /// One person that could be called out to an outpost.
    internal sealed class Candidate
    {
        internal ZDOID Id;
        internal SettlerRole Role;
        internal int Level;
        /// <summary>
        /// Null when the person can go, otherwise the localized reason shown in place of the
        /// button.
        /// </summary>
        internal string Unfit;
        internal string Name = string.Empty;
        internal string From = string.Empty;
        internal ZDOID FromId = ZDOID.None;
    }

    /// Why a settler is away from its home.
    internal enum Away
    {
        /// <summary>
        /// Stored as an int under "inn_away_kind"; the numbers are persisted.
        /// </summary>
        None = 0,
        Expedition = 1,
        Migrating = 2,
        Fallen = 3
    }

    /// The kind of trip a role goes out on.
    internal enum Kind
    {
        /// <summary>
        /// Used as keys into Loot. Every role that is not a lumberjack, miner or hunter gathers.
        /// </summary>
        Wood = 0,
        Ore = 1,
        Gather = 2,
        Hunt = 3
    }

    /// One rule per dangerous land.
    private static readonly Rule[] Rules =
    {
        new()
        {
            // Order matters: Rules[0] is the fallback whenever an outpost's land reads as safe, so
            // the mildest land stays first.
            Biome = Heightmap.Biome.Swamp, BiomeKey = "$biome_swamp", Tier = 3, Level = 20,
            BossKey = "defeated_gdking", BossName = "$enemy_gdking", Danger = 0.05f
        },
        new()
        {
            Biome = Heightmap.Biome.Mountain, BiomeKey = "$biome_mountain", Tier = 3, Level = 30,
            BossKey = "defeated_bonemass", BossName = "$enemy_bonemass", Danger = 0.07f
        },
        new()
        {
            Biome = Heightmap.Biome.Plains, BiomeKey = "$biome_plains", Tier = 3, Level = 40,
            BossKey = "defeated_dragon", BossName = "$enemy_dragon", Danger = 0.09f
        },
        new()
        {
            Biome = Heightmap.Biome.Mistlands, BiomeKey = "$biome_mistlands", Tier = 4, Level = 55,
            BossKey = "defeated_goblinking", BossName = "$enemy_goblinking", Danger = 0.11f
        },
        new()
        {
            Biome = Heightmap.Biome.AshLands, BiomeKey = "$biome_ashlands", Tier = 4, Level = 70,
            BossKey = "defeated_queen", BossName = "$enemy_seekerqueen", Danger = 0.14f
        },
        new()
        {
            Biome = Heightmap.Biome.DeepNorth, BiomeKey = "$biome_deepnorth", Tier = 4, Level = 85,
            BossKey = "defeated_fader", BossName = "$enemy_fader", Danger = 0.17f
        }
    };

    /// The rings sampled around a settlement: every 15m out to 60m, sixteen directions each, so a
    /// settlement standing just outside dangerous land still sees that it is in it.
    private const float RingStep = 15f;

    /// <summary>
    /// 4 rings of 16 give 64 samples, at 15, 30, 45 and 60m.
    /// </summary>
    private const int RingCount = 4, RingSamples = 16;

    /// The surrounding rule, cached per cell.
    private static readonly Dictionary<Vector2Int, Rule> SurroundedAt = new();

    /// The world the cache was filled for.
    private static WorldGenerator _surroundedWorld;

    /// To count as being in dangerous land you need 25% of the ring samples to be dangerous.
    private const int SharePercent = 25;

    /// <summary>
    /// Undecided is 0 so a ledger that never had the key reads as undecided. These values are
    /// stored on ledgers and must not be renumbered.
    /// </summary>
    internal const int Undecided = 0, Yes = 1, No = 2;

    /// An undecided Frithstone is looked at once every 30s.
    private static readonly Dictionary<ZDOID, float> NextLook = new();

    /// Set on the ledger when the stone is left for its owner to decide.
    private const string ZdoLeftToAsk = "inn_utangard_left_to_ask";

    /// How long travel times between settlements are kept.
    private const float JourneysKept = 10f;

    /// <summary>
    /// Keyed by ordered pair, so the way there and the way back are looked up separately.
    /// </summary>
    private static readonly Dictionary<(ZDOID, ZDOID), double> Journeys = new();
    /// <summary>
    /// The whole cache is dropped every ten seconds rather than entry by entry.
    /// </summary>
    private static float _journeysUntil;

    /// <summary>
    /// An unbound config entry reads as on.
    /// </summary>
    internal static bool Enabled =>
        InnConfig.UtangardEnabled == null || InnConfig.UtangardEnabled.Value;

    internal static bool Founding =>
        Enabled && (InnConfig.UtangardFoundNew == null || InnConfig.UtangardFoundNew.Value);

    /// <summary>
    /// The ground under the point wins; the surrounding rings are only sampled when the ground
    /// itself is not dangerous.
    /// </summary>
    internal static Rule RuleAt(Vector3 point) =>
        WorldGenerator.instance == null ? null : GroundRule(point) ?? Surrounded(point);

    /// The rule of the ground under the point itself.
    internal static Rule GroundRule(Vector3 point)
    {
        if (WorldGenerator.instance == null) return null;
        Heightmap.Biome under = WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, false);
        foreach (Rule rule in Rules)
            if (rule.Biome == under) return rule;
        return null;
    }

    /// Dangerous land all around: the rings are counted once a cell, a dangerous patch wins only
    /// at its share, and the most of it decides.
    private static Rule Surrounded(Vector3 point)
    {
        // A newly loaded world brings a new generator instance, so cells cached for the previous
        // world are dropped.
        if (!ReferenceEquals(_surroundedWorld, WorldGenerator.instance))
        {
            _surroundedWorld = WorldGenerator.instance;
            SurroundedAt.Clear();
        }

        // Points are bucketed into 4m cells, and every point in a cell shares one answer: (9, -7)
        // falls in cell (2, -2).
        Vector2Int cell = new(Mathf.RoundToInt(point.x / 4f), Mathf.RoundToInt(point.z / 4f));
        if (SurroundedAt.TryGetValue(cell, out Rule cached)) return cached;

        Dictionary<Rule, int> counts = Count(point, out int samples);
        Rule most = null;
        int dangerous = 0, mostCount = 0;
        foreach (KeyValuePair<Rule, int> count in counts)
        {
            dangerous += count.Value;
            // A rule replaces the leader only with more samples, or with as many samples and a
            // higher Danger, so a tie goes to the harsher land whatever order the dictionary
            // yields.
            if (count.Value <= mostCount && (count.Value != mostCount || most == null ||
                                             count.Key.Danger <= most.Danger)) continue;
            mostCount = count.Value;
            most = count.Key;
        }

        // The share is of all dangerous samples together, not only the winner's. With 60 land
        // samples, at least 15 must be dangerous (15 × 100 ≥ 60 × 25), even if the winning land
        // holds fewer than 15 of them. No land samples at all means no rule.
        if (samples == 0 || dangerous * 100 < samples * SharePercent) most = null;
        // A null result is cached too, so safe cells are not sampled again until the world
        // changes.
        SurroundedAt[cell] = most;
        return most;
    }

    /// <summary>
    /// Samples the rings around a point: how many land samples there are, and how many of them
    /// fall in each dangerous land.
    /// </summary>
    private static Dictionary<Rule, int> Count(Vector3 point, out int samples)
    {
        Dictionary<Rule, int> counts = new();
        samples = 0;
        for (int ring = 1; ring <= RingCount; ring++)
        {
            float distance = ring * RingStep;
            for (int direction = 0; direction < RingSamples; direction++)
            {
                float angle = direction * (Mathf.PI * 2f / RingSamples);
                Heightmap.Biome biome = WorldGenerator.instance.GetBiome(
                    point.x + Mathf.Sin(angle) * distance,
                    point.z + Mathf.Cos(angle) * distance, 0.02f, false);
                // Ocean samples are left out of the land total, so a shoreline stone's share
                // counts land only.
                if (biome == Heightmap.Biome.Ocean) continue;
                samples++;
                foreach (Rule rule in Rules)
                {
                    if (rule.Biome != biome) continue;
                    counts[rule] = counts.TryGetValue(rule, out int seen) ? seen + 1 : 1;
                    // A sample counts for at most one rule.
                    break;
                }
            }
        }

        return counts;
    }

    /// The Utangard explanation line for the outpost page.
    internal static string SurroundingsLine(Vector3 point)
    {
        if (WorldGenerator.instance == null) return "no world";
        Dictionary<Rule, int> counts = Count(point, out int samples);
        List<string> found = new();
        foreach (KeyValuePair<Rule, int> count in counts)
            found.Add(string.Format("{0} {1}%", count.Key.Biome, count.Value * 100 / Mathf.Max(1, samples)));
        return string.Format("under the stone {0}; {1} land samples to ",
                   WorldGenerator.instance.GetBiome(point.x, point.z, 0.02f, false), samples) +
               string.Format("{0:0}m: ", RingCount * RingStep) +
               (found.Count > 0 ? string.Join(", ", found) : "nothing dangerous") +
               string.Format(" (all together need {0}%)", SharePercent);
    }

    // --- the switch ----------------------------------------------------------------------

    /// Anything but an explicit yes reads as an ordinary frith.
    internal static int StateOf(ZDO stone) => stone?.GetInt("inn_utangard", Undecided) ?? Undecided;

    /// The switch is on and the stone answered Yes.
    internal static bool Is(ZDO stone) => Enabled && StateOf(stone) == Yes;

    /// <summary>
    /// A ZDO that is not loaded comes back null and reads as undecided, so the answer is false.
    /// </summary>
    internal static bool Is(ZDOID stone) =>
        stone != ZDOID.None && ZDOMan.instance != null && Is(ZDOMan.instance.GetZDO(stone));

    /// The record of the frithstone within reach of a settler's home.
    internal static FrithstoneRegistry.Record StoneAt(Vector3 home)
    {
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            if (Utils.DistanceXZ(record.Position, home) <= 6f) return record;
        return null;
    }

    /// The asked state of the stone a settler lives at.
    internal static bool HomeIs(Vector3 home)
    {
        if (!Enabled) return false;
        FrithstoneRegistry.Record record = StoneAt(home);
        return record != null && Is(record.Id);
    }

    /// The Frithstone tab's two buttons, on the ledger.
    internal static bool Decide(Frithstone stone, bool yes)
    {
        Player player = Player.m_localPlayer;
        ZNetView net = stone != null ? stone.Net : null;
        if (player == null || net == null || !net.IsValid() || !stone.CanManage(player.GetPlayerID()) || !Ownership.Take(net)) return false;
        ZDO ledger = net.GetZDO();
        // Read before the write, so the owner is told only when the stone turns from not-yes to
        // yes.
        bool was = StateOf(ledger) == Yes;
        ledger.Set("inn_utangard", yes ? Yes : No);
        Diagnostics.Log($"Innangard[utangard]: {SettlementName.Of(stone)} is {(yes ? "now" : "not")} a Utangard " +
                        $"(asked; answered by player {player.GetPlayerID()}, owner {stone.OwnerId})");
        // An owner who pressed the button themselves is not told.
        if (yes && !was && stone.OwnerId != player.GetPlayerID()) TellBecame(stone);
        return true;
    }

    private static void TellBecame(Frithstone stone)
    {
        Rule rule = RuleAt(stone.transform.position);
        SettlementNews.Tell(stone.OwnerId, MessageHud.MessageType.Center, "$inn_utangard_became",
            SettlementName.Of(stone), rule != null ? rule.BiomeKey : "$inn_utangard_label");
    }

    /// Whether the stone's owner holds another frithstone somewhere else.
    private static bool OwnerHasAnother(Frithstone stone)
    {
        long owner = stone.OwnerId;
        // A stone without an owner never counts as having another, so it is left to ask.
        if (owner == 0) return false;
        ZDOID here = stone.PersistentId;
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            if (record != null && record.OwnerId == owner && record.Id != here &&
                Utils.DistanceXZ(record.Position, stone.transform.position) > 6f) return true;
        return false;
    }

    /// Decides an undecided stone on dangerous ground that nobody has been recruited to yet: an
    /// ordinary town while founding is off, left to the owner when it is their only settlement,
    /// else a Utangard.
    internal static void Tick(Frithstone stone)
    {
        if (!Enabled || stone == null || !stone.IsNetworkOwner || stone.LedgerZdo == null) return;
        ZDO ledger = stone.LedgerZdo;
        // Only the ground under the stone starts the automatic decision; a stone merely surrounded
        // by dangerous land stays undecided here.
        if (StateOf(ledger) != Undecided || GroundRule(stone.transform.position) == null) return;
        ZDOID id = stone.PersistentId;
        if (NextLook.TryGetValue(id, out float again) && Time.time < again) return;
        // Rescheduled before the checks below, so every early return also waits another 30s.
        NextLook[id] = Time.time + 30f;
        // Nothing is decided in the first 30s after the game starts.
        if (Time.realtimeSinceStartup < 30f) return;
        // Once anyone has been recruited to the stone or sleeps there, it is never decided
        // automatically.
        if (ledger.GetInt("inn_recruitment_count", -1) > 0 ||
            DormantSettlerRegistry.CountForFrithstone(stone, true) > 0) return;
        if (!Founding)
        {
            // Founding is switched off, so the stone is an ordinary town; the server decides.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Only the server writes No; other peers return and look again in 30s.
            ledger.Set("inn_utangard", No);
            Diagnostics.Log($"Innangard[utangard]: {SettlementName.Of(stone)} stands in dangerous land; " +
                            $"new outposts are switched off, so it is an ordinary town");
            return;
        }

        // Already left for the owner to decide.
        if (ledger.GetBool(ZdoLeftToAsk, false)) return;
        if (!OwnerHasAnother(stone))
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // This mark stays, so the stone is never turned into a Utangard automatically later,
            // even once the owner founds elsewhere.
            ledger.Set(ZdoLeftToAsk, true);
            Diagnostics.Log($"Innangard[utangard]: {SettlementName.Of(stone)} stands in dangerous land but " +
                            "its owner has no other settlement; left for the owner to decide");
            return;
        }

        // Unlike the two branches above, this write runs on whichever peer owns the stone, server
        // or not.
        ledger.Set("inn_utangard", Yes);
        Diagnostics.Log($"Innangard[utangard]: {SettlementName.Of(stone)} was raised in dangerous land " +
                        $"and is a Utangard");
        TellBecame(stone);
    }

    // --- the people ------------------------------------------------------------------

    /// The roles that fight: guards, hunters and followers.
    internal static bool Fights(SettlerRole role) =>
        role == SettlerRole.Guard || role == SettlerRole.Hunter || role == SettlerRole.Follower;

    // --- sending out ------------------------------------------------------------------

    /// The reason a person on its feet cannot be asked out to an outpost, or null when it can.
    internal static string WhyNotSend(SettlerController settler, ZDOID target)
    {
        return settler == null || !settler.Valid
            ? null
            : WhyNotSend(settler._nview.GetZDO(), settler.Role, settler.HomePosition, target);
    }

    internal static string WhyNotSend(ZDO me, SettlerRole role, Vector3 homePosition, ZDOID target)
    {
        // A target that is not a Utangard asks nothing. Past this check the target's ZDO is
        // loaded.
        if (me == null || !Is(target)) return null;
        if (InnConfig.UtangardRequirementsOff != null && InnConfig.UtangardRequirementsOff.Value) return null;
        // The outpost's land decides what is asked; land that reads as safe falls back to the mildest rule.
        Rule rule = RuleAt(ZDOMan.instance.GetZDO(target).GetPosition()) ?? Rules[0];
        FrithstoneRegistry.Record home = StoneAt(homePosition);
        // A settler with no stone at home counts as tier 1.
        int homeTier = home != null ? SettlementTier.Of(home.Id) : 1;
        if (homeTier < rule.Tier)
            // what is missing, said in place of the button so folk learn what to build.
            return string.Format(Localization.instance.Localize("$inn_utangard_need_tier"),
                Localization.instance.Localize(SettlementTier.NameKey(rule.Tier)),
                Localization.instance.Localize(rule.BiomeKey));

        // Without a zone system the boss counts as not beaten.
        if (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(rule.BossKey))
            return string.Format(Localization.instance.Localize("$inn_utangard_need_boss"),
                Localization.instance.Localize(rule.BossName));
        int skill = SettlerSkills.Level(me, role);
        // Followers skip the role skill but, as fighters, still face the combat check below.
        if (role != SettlerRole.Follower && skill < rule.Level)
            return string.Format(Localization.instance.Localize("$inn_utangard_need_level"), skill, rule.Level);
        if (Fights(role))
        {
            int combat = SettlerSkills.Level(me, "inn_skill_combat");
            if (combat < rule.Level)
                return string.Format(Localization.instance.Localize("$inn_utangard_need_combat"),
                    combat, rule.Level);
        }

        // Only the first failing check is reported, in this order: tier, boss, skill, combat,
        // route. The route is planned last.
        return home == null || TravelSeconds(home.Id, target) <= 0d
            ? Localization.instance.Localize("$inn_utangard_need_route")
            : null;
    }

    /// <summary>
    /// The travel time between two settlements along the shipping route, at least a minute and
    /// kept for ten seconds. Zero when there is no route between them.
    /// </summary>
    internal static double TravelSeconds(ZDOID from, ZDOID to)
    {
        float now = Time.realtimeSinceStartup;
        if (now >= _journeysUntil)
        {
            Journeys.Clear();
            _journeysUntil = now + JourneysKept;
        }

        ValueTuple<ZDOID, ZDOID> pair = (from, to);
        if (Journeys.TryGetValue(pair, out double cached)) return cached;
        List<Trade.Shipment.Hop> legs = Trade.Shipment.Plan(from, to);
        // The route time is divided by the test pace and floored at a minute: 600s at pace 4 gives
        // 150s, and 120s at pace 4 gives 60s. A missing route caches 0 for ten seconds like any
        // other answer.
        double seconds = legs == null || legs.Count == 0
            ? 0d
            : Math.Max(60d,
                Trade.Shipment.Seconds(from, legs) / Math.Max(1f, Trade.Caravan.TestPace));
        Journeys[pair] = seconds;
        return seconds;
    }

    /// Puts a settler on the road for the given seconds; a longer wait already running is kept,
    /// and so is a fall's mark on it.
    internal static void BeginMigration(ZDO settler, double seconds)
    {
        SettlerPersistence persistence = SettlerPersistence.Of(settler);
        // Respawn times are UTC ticks, unlike the wounded clock, which uses world seconds.
        long back = DateTime.UtcNow.AddSeconds(seconds).Ticks;
        // A fall or earlier wait that ends later than this trip is kept. Its Fallen mark survives
        // too; otherwise the settler reads as Migrating. Fallen with 15 minutes left, then moved
        // for 2, stays Fallen for 15.
        bool later = persistence.Respawning && persistence.RespawnAt > back;
        persistence.RespawnAt = later ? persistence.RespawnAt : back;
        persistence.Respawning = true;
        if (!later || settler.GetInt("inn_away_kind", 0) != (int)Away.Fallen)
            settler.Set("inn_away_kind", (int)Away.Migrating);
    }

    // --- who can be called away --------------------------------------------------------

    /// The player's settlers that could be called to an outpost: theirs, on their feet, neither
    /// with a caravan nor in a road crew, and not already living there. Each carries the reason
    /// it is unfit, if any.
    internal static List<Candidate> Candidates(Vector3 here, ZDOID outpostId, long playerId)
    {
        List<Candidate> candidates = new();
        if (playerId == 0) return candidates;
        foreach (ZDO child in ZdoScan.All("Innangard_Settler", 5f))
        {
            if (child == null || !child.IsValid() || child.GetLong("inn_owner", 0L) != playerId ||
                !Present(child) || child.GetZDOID("inn_caravan_of") != ZDOID.None ||
                child.GetLong("inn_road_crew", 0L) != 0) continue;
            Vector3 home = child.GetVec3("inn_home", child.GetPosition());
            // The same 6m radius as StoneAt.
            if (Utils.DistanceXZ(home, here) <= 6f) continue; // already at this settlement
            FrithstoneRegistry.Record from = StoneAt(home);
            SettlerRole role = (SettlerRole)child.GetInt("inn_role", 0);
            candidates.Add(new Candidate
            {
                Id = child.m_uid,
                Name = child.GetString("inn_name", "?"),
                Role = role,
                Level = SettlerSkills.Level(child, role),
                From = from != null ? from.Name : string.Empty,
                FromId = from != null ? from.Id : ZDOID.None,
                Unfit = WhyNotSend(child, role, home, outpostId)
            });
        }

        // Sorted by origin name followed by settler name, compared ordinally as one string.
        candidates.Sort((a, b) => string.CompareOrdinal(a.From + a.Name, b.From + b.Name));
        return candidates;
    }

    /// The settlement a settler came from, read from its noted settlement code or a "user:id"
    /// pair; None when nothing is noted or that settlement is gone.
    internal static ZDOID FromOf(ZDO zdo)
    {
        // A settlement code is matched first. Otherwise a "user:id" note such as "12345:678" is
        // read as ZDOID(12345, 678), but only while the registry still holds that stone.
        string code = zdo?.GetString(ZdoFrom, string.Empty) ?? string.Empty;
        if (code.Length == 0) return ZDOID.None;
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            if (record.SettlementCode.Length > 0 && record.SettlementCode == code) return record.Id;
        int colon = code.IndexOf(':');
        return colon > 0 && long.TryParse(code.Substring(0, colon), out long user) &&
            uint.TryParse(code.Substring(colon + 1), out uint id) &&
            FrithstoneRegistry.Find(new ZDOID(user, id)) != null
            ? new ZDOID(user, id)
            : ZDOID.None;
    }

    /// The origin's settlement code; a stone without one yet is given one now.
    private static string OriginCode(FrithstoneRegistry.Record from)
    {
        if (from == null) return string.Empty;
        if (from.SettlementCode.Length > 0) return from.SettlementCode;
        ZDO stone = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(from.Id) : null;
        // A code is only minted when this peer can take the origin stone; otherwise the empty
        // answer makes TryMove refuse an outward call.
        if (stone == null || !stone.IsValid() || !Ownership.TakeAbandoned(stone)) return string.Empty;
        string code = SettlementCode.Ensure(stone);
        // The registry is refreshed so records pick up the new code.
        if (code.Length > 0) FrithstoneRegistry.Invalidate();
        return code;
    }

    /// <summary>
    /// Notes where a person came from just before its home moves: moving onto a Utangard from an
    /// ordinary settlement notes the home it left, and moving anywhere else clears a stale note.
    /// </summary>
    internal static void NoteOrigin(ZDO settler, Vector3 oldHome, ZDOID newStone)
    {
        if (settler == null || !settler.IsValid()) return;
        if (!Is(newStone))
        {
            if (settler.GetString(ZdoFrom, string.Empty).Length > 0) settler.Set(ZdoFrom, string.Empty);
            return;
        }

        FrithstoneRegistry.Record from = StoneAt(oldHome);
        // Moving from one Utangard to another keeps the existing note, so it still names the first
        // ordinary home.
        if (from == null || Is(from.Id)) return;
        settler.Set(ZdoFrom, OriginCode(from));
    }

    /// <summary>
    /// Calls a person out to an outpost and answers with what the dialogue says.
    /// </summary>
    internal static string Call(FrithstoneRegistry.Record outpost, ZDOID person) =>
        TryCall(outpost, person, out string said) ? said : said;

    /// <summary>
    /// The same call, and whether the person actually goes.
    /// </summary>
    internal static bool TryCall(FrithstoneRegistry.Record outpost, ZDOID person, out string said)
    {
        ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(person) : null;
        if (outpost == null || zdo == null || !zdo.IsValid())
        {
            said = Localization.instance.Localize("$inn_utangard_call_gone");
            return false;
        }

        SettlerRole role = (SettlerRole)zdo.GetInt("inn_role", 0);
        Vector3 from = zdo.GetVec3("inn_home", zdo.GetPosition());
        // Fitness is checked again at the moment of calling, since a candidate list can be old by
        // then.
        string why = WhyNotSend(zdo, role, from, outpost.Id);
        if (why != null)
        {
            said = why;
            return false;
        }

        return TryMove(zdo, outpost.Id, outpost.Position, outpost.OwnerId, outpost.Name, StoneAt(from),
            true, out said);
    }

    /// <summary>
    /// Moves a person onto another settlement, out to an outpost or back home, and answers with
    /// what the dialogue says.
    /// </summary>
    internal static string Move(ZDO zdo, ZDOID toId, Vector3 toPosition, long toOwner, string toName,
        FrithstoneRegistry.Record from, bool outward) =>
        TryMove(zdo, toId, toPosition, toOwner, toName, from, outward, out string said) ? said : said;

    /// <summary>
    /// A person on its feet walks over itself; anyone else is rehomed at once and put on the road
    /// for the travel time.
    /// </summary>
    /// <returns>Whether the person went; <paramref name="said"/> is the dialogue's line.</returns>
    internal static bool TryMove(ZDO zdo, ZDOID toId, Vector3 toPosition, long toOwner, string toName,
        FrithstoneRegistry.Record from, bool outward, out string said)
    {
        string name = zdo.GetString("inn_name", "?");
        SettlerRole role = (SettlerRole)zdo.GetInt("inn_role", 0);
        // Going out notes the origin by its settlement code; without one the move is refused.
        string origin = outward && from != null ? OriginCode(from) : string.Empty;
        if (outward && from != null && origin.Length == 0)
        {
            said = Localization.instance.Localize("$inn_utangard_call_busy");
            return false;
        }

        // A loaded settler on its feet is only asked to walk over; no home or ties are rewritten
        // here.
        foreach (SettlerController child in SettlerController.Instances)
        {
            if (child == null || !child.IsValidSettler || child.IsRespawning ||
                child.PersistentId != zdo.m_uid) continue;
            if (!child.Follower.RequestTransfer(toId))
            {
                said = Localization.instance.Localize("$inn_utangard_call_busy");
                return false;
            }

            Diagnostics.Log($"Innangard[transfer]: {name} " +
                            $"{(outward ? "called to" : "sent home to")} {toName}, walking");
            said = string.Format(Localization.instance.Localize("$inn_utangard_call_coming"), name);
            return true;
        }

        // A settler that is not loaded must be taken before its ZDO is written; a player holding
        // it refuses the move.
        if (!Ownership.TakeAbandoned(zdo))
        {
            said = Localization.instance.Localize("$inn_utangard_call_busy");
            return false;
        }

        // At least a minute on the road, even with no origin or no route.
        double seconds = Math.Max(60d, from != null ? TravelSeconds(from.Id, toId) : 0d);
        SettlerPersistence persistence = SettlerPersistence.Of(zdo);
        // Zero keeps the current owner.
        if (toOwner != 0) persistence.OwnerId = toOwner;
        if (role == SettlerRole.Follower)
        {
            zdo.Set("inn_follower_target", 0L);
            zdo.Set("inn_follower_mode", 0);
        }

        // Bed, workstation, rounds, markers and storage links point at things in the old
        // settlement, so they are cleared.
        persistence.Bed = ZDOID.None;
        persistence.Workstation = ZDOID.None;
        persistence.GuardRoundConfigured = false;
        persistence.GuardRound = string.Empty;
        persistence.FarmerMarkersConfigured = false;
        persistence.FarmerMarkers = string.Empty;
        StorageLink.Clear(zdo);
        // Written even when empty, so a move home clears the origin note.
        zdo.Set(ZdoFrom, origin);
        persistence.Home = toPosition;
        // The home is set first, so the settler comes back at the new settlement.
        BeginMigration(zdo, seconds);
        Diagnostics.Log($"Innangard[transfer]: {name} " +
                        $"{(outward ? "called to" : "sent home to")} {toName}, {seconds:0}s on the road");
        said = string.Format(Localization.instance.Localize("$inn_utangard_call_coming"), name);
        return true;
    }

    // --- wounds and a fall ------------------------------------------------------------

    /// Whether the settler is still recovering from a wound taken on an expedition.
    internal static bool Wounded(ZDO settler) => settler != null && ZNet.instance != null &&
        settler.GetLong("inn_wounded_until", 0L) > (long)ZNet.instance.GetTimeSeconds();

    /// Seconds of wounded time remaining; 0 when healthy.
    internal static int WoundLeft(ZDO settler)
    {
        if (settler == null || ZNet.instance == null) return 0;
        return (int)Math.Max(0L, settler.GetLong("inn_wounded_until", 0L) - (long)ZNet.instance.GetTimeSeconds());
    }

    /// <summary>
    /// 1800s stands in for a day while there is no environment manager.
    /// </summary>
    private static float DayLength =>
        EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800f;

    private static float WoundDays => InnConfig.UtangardWoundedDays != null
        ? InnConfig.UtangardWoundedDays.Value
        : 2f;

    private static float DeathDelay => InnConfig.UtangardDeathDelay != null
        ? InnConfig.UtangardDeathDelay.Value
        : 3f;

    /// Mark the settler wounded after a fall: the wounded clock runs on top of the respawn wait.
    internal static void Fell(ZDO settler, double secondsUntilBack)
    {
        if (settler == null || ZNet.instance == null) return;
        // With a 900s wait and 2 days of 1800s, the settler is wounded until 4500s from now.
        settler.Set("inn_wounded_until",
            (long)(ZNet.instance.GetTimeSeconds() + secondsUntilBack + WoundDays * DayLength));
        settler.Set("inn_away_kind", (int)Away.Fallen);
    }

    /// The respawn wait when a settler falls: the ordinary minutes, stretched.
    internal static double DeathSeconds() =>
        Mathf.Max(1, InnConfig.RespawnMinutes != null ? InnConfig.RespawnMinutes.Value : 5) * 60.0 *
        Mathf.Max(1f, DeathDelay);

    // --- the trips ------------------------------------------------------------------

    internal static bool GoesOut(SettlerRole role) => role == SettlerRole.Lumberjack ||
        role == SettlerRole.Miner || role == SettlerRole.Farmer || role == SettlerRole.Forager ||
        role == SettlerRole.Hunter || role == SettlerRole.Fisherman;

    internal static Kind KindOf(SettlerRole role)
    {
        switch (role)
        {
            case SettlerRole.Lumberjack: return Kind.Wood;
            case SettlerRole.Miner: return Kind.Ore;
            case SettlerRole.Hunter: return Kind.Hunt;
            default: return Kind.Gather;
        }
    }

    /// The length of one expedition in seconds, shortened by the test pace.
    private static double ExpeditionSeconds =>
        60.0 * (InnConfig.UtangardExpeditionMinutes != null ? InnConfig.UtangardExpeditionMinutes.Value : 20) /
        Math.Max(1f, Trade.Caravan.TestPace);

    /// How hard the Utangard hurts: a multiplier on every rule's danger.
    internal static float DangerScale =>
        InnConfig.UtangardDanger != null ? InnConfig.UtangardDanger.Value : 1f;

    /// What one person brings home, by land and kind of trip, before skill, gear and rank scale it.
    internal static readonly Dictionary<Heightmap.Biome, Dictionary<Kind, (string Item, int Amount)[]>> Loot = new()
    {
        [Heightmap.Biome.Swamp] = new()
        {
            [Kind.Wood] = new[] { ("ElderBark", 10) },
            [Kind.Ore] = new[] { ("IronScrap", 5) },
            [Kind.Gather] = new[] { ("Ooze", 4), ("TurnipSeeds", 3) },
            [Kind.Hunt] = new[] { ("Entrails", 4), ("Bloodbag", 3), ("WitheredBone", 2) }
        },
        [Heightmap.Biome.Mountain] = new()
        {
            [Kind.Wood] = new[] { ("Wood", 10) },
            [Kind.Ore] = new[] { ("SilverOre", 4), ("Obsidian", 6) },
            [Kind.Gather] = new[] { ("OnionSeeds", 3), ("Crystal", 2) },
            [Kind.Hunt] = new[] { ("WolfPelt", 3), ("WolfFang", 2), ("FreezeGland", 2) }
        },
        [Heightmap.Biome.Plains] = new()
        {
            [Kind.Wood] = new[] { ("Wood", 8) },
            [Kind.Ore] = new[] { ("BlackMetalScrap", 3), ("Tar", 4) },
            [Kind.Gather] = new[] { ("Barley", 6), ("Flax", 6) },
            [Kind.Hunt] = new[] { ("LoxPelt", 2), ("Needle", 4) }
        },
        [Heightmap.Biome.Mistlands] = new()
        {
            [Kind.Wood] = new[] { ("YggdrasilWood", 6) },
            [Kind.Ore] = new[] { ("BlackMarble", 6), ("Softtissue", 3) },
            [Kind.Gather] = new[] { ("YggdrasilWood", 2), ("BlackMarble", 2) },
            [Kind.Hunt] = new[] { ("Carapace", 2) }
        },
        [Heightmap.Biome.AshLands] = new()
        {
            [Kind.Wood] = new[] { ("Blackwood", 6) },
            [Kind.Ore] = new[] { ("FlametalOreNew", 3), ("Grausten", 6) },
            [Kind.Gather] = new[] { ("Grausten", 3), ("Charredskull", 1) },
            [Kind.Hunt] = new[] { ("CharredBone", 4) }
        },
        [Heightmap.Biome.DeepNorth] = new()
        {
            [Kind.Wood] = new[] { ("Frostwood", 6) },
            [Kind.Ore] = new[] { ("GoldOre", 3), ("Ice", 4) },
            [Kind.Gather] = new[] { ("FirConeFrost", 2), ("Ice", 2) },
            [Kind.Hunt] = new[] { ("SealHide", 3) }
        }
    };
}
