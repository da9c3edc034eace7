/*
 * Runs the Utangard expeditions on a timer. Each call pumps the ration bookkeeping, and on a
 * throttled pass settles crew rations; the server then walks every Utangard frithstone, settles a
 * crew whose return time has passed, lets the crew watch have the stone, and otherwise tries to
 * start a new trip. A trip lives on the stone's ledger as a UTC-tick return time plus a
 * comma-joined party list, and each member is marked away and respawning until that time. Resolve
 * reads these back, rolls each member's fall, puts the haul at the dock, sets a rest and tells the
 * owner. A note key with "|"-joined arguments records why nothing happened, and ExpeditionLine
 * turns it into the outpost page's text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Innangard.Trade;

namespace Innangard;

/// <summary>
/// The expeditions: a Utangard sends its fit settlers out on timed trips, fed from its stores, and
/// when they are back settles who fell and what they found, stores the haul at the dock and tells
/// the owner.
/// </summary>
internal static partial class Utangard
{
    /// <summary>
    /// Settler ZDO key for the origin settlement's code. TryMove and NoteOrigin write it and FromOf
    /// reads it; an empty string means no origin is noted.
    /// </summary>
    internal const string ZdoFrom = "inn_utangard_from";

    /// <summary>
    /// Base seconds between expedition passes, divided by the test pace: at pace 4 a pass runs
    /// every 5s. _nextTick holds the Time.time of the next pass, and SetHeld and SetOutNow reset it
    /// to 0 so the next call runs at once.
    /// </summary>
    private const float BetweenTicks = 20f;
    private static float _nextTick;
    /// <summary>
    /// Role-skill experience for each crew member who comes back alive and whose ZDO could be
    /// taken; fighting roles also gain CombatExperience in combat.
    /// </summary>
    private const float TradeExperience = 120f;
    private const float CombatExperience = 40f;
    /// <summary>
    /// The note's arguments, stored as one "|"-joined string beside the note key. ExpeditionLine
    /// splits them back on '|', so they return as strings.
    /// </summary>
    private const string ZdoNoteArgs = "inn_exp_note_args";

    /// How long a settlement's food total is kept.
    private const float FoodKeptFor = 2f;

    /// <summary>
    /// Per stone: the realtimeSinceStartup when the cached food total expires, and that total.
    /// </summary>
    private static readonly Dictionary<ZDOID, KeyValuePair<float, int>> FoodSaid = new();

    /// How long a return waits for a player to let go of the crew before it is settled anyway.
    private const double DeferAtMostSeconds = 600d;

    /// <summary>
    /// ZdoLastSaid holds the serialized parts of the last expedition line and ZdoLastAt its UTC
    /// ticks. ZdoToldBack is the respawn time already announced for a settler, and ZdoHeld is the
    /// hold flag set from the stone's tab.
    /// </summary>
    private const string ZdoLastSaid = "inn_exp_last_said";
    private const string ZdoLastAt = "inn_exp_last_at";
    private const string ZdoToldBack = "inn_utangard_told_back";
    private const string ZdoHeld = "inn_utangard_held";

    /// The rest after a trip, as a share of the trip's length.
    private const double RestShare = 0.5;

    /// <summary>
    /// UTC ticks until which TryStart notes resting instead of starting. A 20-minute trip gives a
    /// 600s rest.
    /// </summary>
    private const string ZdoRestUntil = "inn_utangard_rest_until";

    /// Runs the expeditions: rations every time, and on the server every outpost's return, watch
    /// and next start, then who is back.
    internal static void TickExpeditions()
    {
        SettlementNews.Register();
        // The ration pump runs before the tick gate, so BetweenTicks does not throttle it.
        if (Enabled && ZNet.instance != null && ZDOMan.instance != null)
            using (Perf.Measure("plugin.utangard/noteseen"))
                UtangardRations.PumpSeen();
        // Max(1, pace) keeps a pace below 1 from stretching the interval.
        if (!Enabled || Time.time < _nextTick || ZNet.instance == null || ZDOMan.instance == null) return;
        _nextTick = Time.time + BetweenTicks / Mathf.Max(1f, Trade.Caravan.TestPace);
        // A failure here is logged and the outpost loop still runs.
        try
        {
            using (Perf.Measure("plugin.utangard/settle"))
                UtangardRations.Settle();
        }
        catch (Exception e)
        {
            Diagnostics.Log($"Innangard[utangard]: settling a crew's rations failed: {e.Message}");
        }

        // Everything below runs only on the server.
        if (!ZNet.instance.IsServer()) return;
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            ZDO stone = ZDOMan.instance.GetZDO(record.Id);
            if (stone == null || !stone.IsValid() || !Is(stone)) continue;
            try
            {
                // back is the crew's return time in ticks. Once it has passed and Resolve settles
                // the crew, back becomes 0, so a new trip can start in the same pass. A deferred
                // Resolve leaves back set, which blocks TryStart.
                long back = stone.GetLong("inn_exp_back", 0L);
                if (back > 0 && DateTime.UtcNow.Ticks >= back && Resolve(record, stone)) back = 0;
                bool watched;
                using (Perf.Measure("plugin.utangard/watchfrith"))
                    watched = UtangardCrew.WatchFrith(record, stone);
                // When the crew watch reports it has this stone, nothing else happens to it this
                // pass.
                if (watched) continue;
                // A held stone with no crew out only refreshes its held note. A crew already out
                // is still settled when it returns.
                if (back == 0 && stone.GetBool(ZdoHeld, false))
                {
                    if (Ownership.TakeAbandoned(stone)) Note(stone, "$inn_utangard_note_held");
                }
                else if (back == 0)
                {
                    using (Perf.Measure("plugin.utangard/trystart"))
                        TryStart(record, stone);
                }
            }
            catch (Exception e)
            {
                // Each stone's failure is logged on its own and the loop moves on to the next
                // stone.
                Diagnostics.Log($"Innangard[utangard]: expedition at {record.Name} failed: {e.Message}");
            }
        }

        try
        {
            using (Perf.Measure("plugin.utangard/saywhoisback"))
                SayWhoIsBack();
        }
        catch (Exception e)
        {
            Diagnostics.Log($"Innangard[utangard]: telling who is back failed: {e.Message}");
        }
    }

    /// The settlers of the owner that live at the record's stone.
    internal static List<ZDO> PeopleOf(FrithstoneRegistry.Record record)
    {
        // Matches by owner and by a home within 6m of the stone, the same radius StoneAt uses.
        // Settlers of another owner living there are not counted.
        List<ZDO> people = new();
        foreach (ZDO zdo in ZdoScan.All("Innangard_Settler", 5f))
            if (zdo != null && zdo.IsValid() && zdo.GetLong("inn_owner", 0L) == record.OwnerId &&
                Utils.DistanceXZ(zdo.GetVec3("inn_home", zdo.GetPosition()), record.Position) <= 6f)
                people.Add(zdo);
        return people;
    }

    /// On its feet: not waiting to come back.
    internal static bool Present(ZDO zdo) =>
        !zdo.GetBool("inn_respawning", false) || zdo.GetLong("inn_respawn_at", 0L) <= DateTime.UtcNow.Ticks;

    /// <summary>
    /// True only while the return time lies ahead. Once it passes this reads false, even before the
    /// away kind is cleared.
    /// </summary>
    internal static bool OnExpedition(ZDO zdo) =>
        zdo != null && zdo.GetInt("inn_away_kind", 0) == (int)Away.Expedition && !Present(zdo);

    /// The guards at home, on their feet and not wounded.
    internal static int CampGuards(List<ZDO> people)
    {
        // Counts only the guards at home. Resolve adds the party's own fighters separately.
        int guards = 0;
        foreach (ZDO person in people)
            if (person != null && person.GetInt("inn_role", 0) == (int)SettlerRole.Guard && Present(person) &&
                !Wounded(person))
                guards++;
        return guards;
    }

    /// Every fighter lowers the danger by a tenth, down to six tenths.
    internal static float WatchFactor(int fighters) => Mathf.Max(0.6f, 1f - 0.1f * fighters);

    /// <summary>
    /// Each field is written only when its value differs. An empty key clears the note, and
    /// ExpeditionLine then shows the waiting text.
    /// </summary>
    private static void Note(ZDO stone, string key, params object[] args)
    {
        string written = args != null && args.Length != 0 ? string.Join("|", args) : string.Empty;
        if (stone.GetString(ZdoNoteArgs, string.Empty) != written) stone.Set(ZdoNoteArgs, written);
        if (stone.GetString("inn_exp_note", string.Empty) != key) stone.Set("inn_exp_note", key);
    }

    /// Sends out everyone fit to go that can be fed, hunters and the most skilled first, or notes why
    /// nobody went.
    private static void TryStart(FrithstoneRegistry.Record record, ZDO stone)
    {
        // Without the stone's ownership nothing is written, not even a note; the next pass tries
        // again.
        if (!Ownership.TakeAbandoned(stone)) return;
        if (RuleAt(record.Position) == null)
        {
            Note(stone, "$inn_utangard_note_no_biome");
            return;
        }

        if (DateTime.UtcNow.Ticks < stone.GetLong(ZdoRestUntil, 0L))
        {
            Note(stone, "$inn_utangard_note_resting");
            return;
        }

        List<ZDO> people = PeopleOf(record);
        if (people.Count == 0)
        {
            Note(stone, "$inn_utangard_note_empty");
            return;
        }

        // Each person lands in exactly one bucket, tested in this order: a role that never goes
        // out, away (respawning or with a caravan), wounded, held by another peer, or ready.
        List<ZDO> ready = new();
        int wounded = 0, away = 0, stays = 0, held = 0;
        foreach (ZDO person in people)
        {
            if (!GoesOut((SettlerRole)person.GetInt("inn_role", 0))) stays++;
            else if (!Present(person) || person.GetZDOID("inn_caravan_of") != ZDOID.None) away++;
            else if (Wounded(person)) wounded++;
            else if (!Ownership.TakeAbandoned(person)) held++;
            else ready.Add(person);
        }

        // A player holding someone wins over the nobody note, which carries the wounded, away and
        // staying counts.
        if (ready.Count == 0)
        {
            if (held > 0) Note(stone, "$inn_utangard_note_player_here");
            else Note(stone, "$inn_utangard_note_nobody", wounded, away, stays);
            return;
        }

        // The haul goes to the dock, so without a dock chest no trip starts.
        if (RemoteDock.ChestsOf(record).Count == 0)
        {
            Note(stone, "$inn_utangard_note_no_dock");
            return;
        }

        // Hunters come first, then higher role skill. A level-10 hunter goes before a level-50
        // miner, and a level-50 miner before a level-30 one. When rations run short, the people at
        // the end of this order stay home.
        ready.Sort((one, other) =>
        {
            SettlerRole oneRole = (SettlerRole)one.GetInt("inn_role", 0);
            SettlerRole otherRole = (SettlerRole)other.GetInt("inn_role", 0);
            int hunters = (otherRole == SettlerRole.Hunter).CompareTo(oneRole == SettlerRole.Hunter);
            return hunters != 0
                ? hunters
                : SettlerSkills.Level(other, otherRole).CompareTo(SettlerSkills.Level(one, oneRole));
        });

        // Rations are consumed now, before anyone leaves. When none can be had, the note carries
        // how many wanted to go and the food held.
        int fed = Provisions(record, stone, ready.Count);
        if (fed == 0)
        {
            Note(stone, "$inn_utangard_note_no_food", ready.Count, FoodHeld(record, stone));
            return;
        }

        // The whole party shares one return time.
        long back = DateTime.UtcNow.AddSeconds(ExpeditionSeconds).Ticks;
        List<string> party = new();
        List<string> unfed = new();
        foreach (ZDO person in ready)
        {
            // People past the fed count stay home unmarked and are only named in the log.
            if (party.Count >= fed)
            {
                unfed.Add(person.GetString("inn_name", "?"));
                continue;
            }

            SettlerPersistence persistence = SettlerPersistence.Of(person);
            string identity = persistence.Identity;
            // An identity is created on the first trip so the party entry can name the person by
            // identity rather than by ZDOID.
            if (identity.Length == 0)
            {
                identity = Guid.NewGuid().ToString("N");
                persistence.Identity = identity;
            }

            // Respawning until the return makes Present false. That keeps the crew out of
            // CampGuards, Candidates and the next TryStart.
            persistence.RespawnAt = back;
            persistence.Respawning = true;
            person.Set("inn_away_kind", (int)Away.Expedition);
            party.Add("i=" + identity);
        }

        // The party is written as "i=<identity>" entries joined by commas, and PartyOf reads them
        // back.
        stone.Set("inn_exp_back", back);
        stone.Set("inn_exp_party", string.Join(",", party));
        Note(stone, string.Empty);
        Diagnostics.Log(string.Format("Innangard[utangard]: {0} set out from {1} on an expedition ", party.Count, record.Name) +
                        string.Format("({0:0}s, {1} fed)", ExpeditionSeconds, fed) +
                        (unfed.Count > 0 ? "; no ration for " + string.Join(", ", unfed) : string.Empty));
    }

    /// Takes one ration for each of the wanted: first from incoming goods, then the dock, then the
    /// stores. Returns how many are fed.
    private static int Provisions(FrithstoneRegistry.Record record, ZDO stone, int wanted)
    {
        // One food item feeds one person. Sources are used in order: incoming goods, then dock
        // chests, then stores.
        int fed = 0;
        Dictionary<string, int> incoming = TradeGoods.Read(stone.GetString("inn_settlement_incoming", string.Empty));
        bool changed = false;
        // The loop walks a copy of the keys because the dictionary's values change inside it.
        foreach (string item in new List<string>(incoming.Keys))
            while (fed < wanted && incoming[item] > 0 && IsFood(item))
            {
                incoming[item]--;
                fed++;
                changed = true;
            }

        // Incoming goods are written back only when something was taken.
        if (changed) stone.Set("inn_settlement_incoming", TradeGoods.Write(incoming));
        if (fed < wanted)
        {
            Dictionary<string, int> take = new();
            int left = wanted - fed;
            // Takes up to what is still needed from each food offer. A later non-food or empty
            // offer is skipped.
            foreach (KeyValuePair<string, int> offer in RemoteDock.Offer(record, true))
            {
                if (left <= 0) break;
                if (!IsFood(offer.Key)) continue;
                int count = Mathf.Min(left, offer.Value);
                take[offer.Key] = count;
                left -= count;
            }

            // Counts what Take actually returned, which can be less than asked.
            if (take.Count > 0) fed += TradeGoods.Total(RemoteDock.Take(record, take, true, true));
        }

        if (fed < wanted)
            fed += TradeGoods.Total(UtangardRations.TakeFromStores(record, wanted - fed, 0, false, null));
        // Drops the cached total so the next FoodHeldLive counts again.
        FoodChanged(record.Id);
        return fed;
    }

    /// The food a settlement holds, as last seen where the stores are not watched live.
    internal static int FoodHeld(FrithstoneRegistry.Record record, ZDO stone)
    {
        // Where rations are not watched live, the stored snapshot "inn_utangard_food_seen" is
        // used. A missing snapshot reads -1 and falls back to the live count.
        if (record == null) return 0;
        if (stone != null && !UtangardRations.SeesLive(record.Id))
        {
            int seen = stone.GetInt("inn_utangard_food_seen", -1);
            if (seen >= 0) return seen;
        }

        return FoodHeldLive(record, stone);
    }

    /// The food a settlement holds now: incoming, at the dock, in the stores and on the way; kept
    /// for two seconds.
    internal static int FoodHeldLive(FrithstoneRegistry.Record record, ZDO stone)
    {
        if (record == null) return 0;
        // A total counted within the last two seconds is reused.
        float now = Time.realtimeSinceStartup;
        if (FoodSaid.TryGetValue(record.Id, out KeyValuePair<float, int> said) && now < said.Key) return said.Value;
        int food = 0;
        if (stone != null)
            foreach (KeyValuePair<string, int> line in TradeGoods.Read(stone.GetString("inn_settlement_incoming", string.Empty)))
                food += IsFood(line.Key) ? line.Value : 0;
        foreach (KeyValuePair<string, int> offer in RemoteDock.Offer(record, true))
            food += IsFood(offer.Key) ? offer.Value : 0;
        food += TradeGoods.Total(UtangardRations.FoodInStores(record, false, false));
        // Food already on its way to the settlers counts as held.
        food += UtangardRations.OnTheWay(PeopleOf(record));
        // The whole cache is cleared once it passes 64 stones, which keeps it from growing without
        // limit.
        if (FoodSaid.Count > 64) FoodSaid.Clear();
        FoodSaid[record.Id] = new KeyValuePair<float, int>(now + FoodKeptFor, food);
        return food;
    }

    internal static void FoodChanged(ZDOID outpost) => FoodSaid.Remove(outpost);

    /// <summary>
    /// False when ObjectDB is not loaded, the prefab is unknown, or it has no ItemDrop.
    /// </summary>
    internal static bool IsFood(string prefabName)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(prefabName) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        return drop != null && SettlerMeals.IsNutritiousFood(drop.m_itemData);
    }

    /// The party as written on the stone: "i=" identities, or "user:id" pairs.
    private static List<ZDO> PartyOf(FrithstoneRegistry.Record record, string partyWritten)
    {
        // Reads both entry forms. "i=" identities are looked up among the people living at the
        // stone, which are gathered once and only when needed, so someone whose home moved away is
        // not found. "user:id" pairs are parsed into a ZDOID. Malformed entries are skipped, and
        // an empty string gives an empty party.
        List<ZDO> party = new();
        List<ZDO> people = null;
        foreach (string entry in partyWritten.Split(','))
        {
            if (entry.StartsWith("i="))
            {
                string identity = entry.Substring(2);
                people = people ?? PeopleOf(record);
                ZDO found = people.Find(person => SettlerPersistence.Of(person).Identity == identity);
                if (found != null && found.IsValid()) party.Add(found);
                continue;
            }

            int colon = entry.IndexOf(':');
            if (colon <= 0 || !long.TryParse(entry.Substring(0, colon), out long user) ||
                !uint.TryParse(entry.Substring(colon + 1), out uint id)) continue;
            ZDO zdo = ZDOMan.instance.GetZDO(new ZDOID(user, id));
            if (zdo != null && zdo.IsValid()) party.Add(zdo);
        }

        return party;
    }

    /// Seconds until the crew out is back; 0 when nobody is out.
    internal static int BackIn(ZDO stone)
    {
        // Ticks to seconds at 1e7 per second, rounded up: 1.2s left shows as 2. Zero when nobody
        // is out or the return is overdue.
        long back = stone != null ? stone.GetLong("inn_exp_back", 0L) : 0L;
        return back > 0 ? (int)Math.Ceiling(Math.Max(0L, back - DateTime.UtcNow.Ticks) / 1e7) : 0;
    }

    /// Settles a returned crew: who fell, what each found, and the rest before the next trip.
    /// Waits while a player holds any of the crew, but not past ten minutes.
    private static bool Resolve(FrithstoneRegistry.Record record, ZDO stone)
    {
        // Returning false leaves inn_exp_back set, so the next pass tries again.
        if (!Ownership.TakeAbandoned(stone)) return false;
        // Safe-looking land falls back to the first rule, Swamp.
        Rule rule = RuleAt(record.Position) ?? Rules[0];
        List<ZDO> party = PartyOf(record, stone.GetString("inn_exp_party", string.Empty));
        long back = stone.GetLong("inn_exp_back", 0L);
        // While fewer than 600s have passed since the return and any member can't be taken,
        // settling waits. After that it goes ahead: members still held by a player can't fall or
        // gain skill, but their finds still count.
        if ((DateTime.UtcNow.Ticks - back) / 1e7 < DeferAtMostSeconds &&
            party.Exists(person => !Ownership.TakeAbandoned(person)))
        {
            Note(stone, "$inn_utangard_note_player_here");
            return false;
        }

        // The trip is cleared from the stone before the outcome is settled.
        stone.Set("inn_exp_back", 0L);
        stone.Set("inn_exp_party", string.Empty);
        Note(stone, string.Empty);
        // Home guards plus the party's fighters feed WatchFactor.
        int fighters = CampGuards(PeopleOf(record));
        foreach (ZDO person in party)
            if (Fights((SettlerRole)person.GetInt("inn_role", 0))) fighters++;

        Dictionary<string, int> found = new();
        List<string> fallen = new();
        Loot.TryGetValue(rule.Biome, out Dictionary<Kind, (string Item, int Amount)[]> table);
        foreach (ZDO person in party)
        {
            SettlerRole role = (SettlerRole)person.GetInt("inn_role", 0);
            int level = SettlerSkills.Level(person, role);
            int combat = SettlerSkills.Level(person, "inn_skill_combat");
            // Example: Mountain danger 0.07 at scale 1, combat 50 (factor 0.7), 2 fighters (0.8)
            // and armour 1 gives about a 3.9% chance to fall.
            float danger = rule.Danger * DangerScale * (1f - 0.6f * Mathf.Clamp01(combat / 100f)) *
                           WatchFactor(fighters) * UtangardCrew.Armour(person);
            bool ours = Ownership.TakeAbandoned(person);
            // A fallen person waits DeathSeconds to come back, is marked wounded and Fallen by
            // Fell, and brings nothing home.
            if (ours && UnityEngine.Random.value < danger)
            {
                fallen.Add(person.GetString("inn_name", "?"));
                double seconds = DeathSeconds();
                SettlerPersistence persistence = SettlerPersistence.Of(person);
                persistence.RespawnAt = DateTime.UtcNow.AddSeconds(seconds).Ticks;
                persistence.Respawning = true;
                Fell(person, seconds);
                continue;
            }

            // yield is the skill multiplier times gear times a random factor from 0.8 to 1.2.
            if (table != null && table.TryGetValue(KindOf(role), out (string Item, int Amount)[] haul))
            {
                float yield = SettlerSkills.Multiplier(level) * UtangardCrew.Gear(person, role) *
                              UnityEngine.Random.Range(0.8f, 1.2f);
                foreach ((string item, int amount) in haul)
                {
                    // Food items and prefabs this ObjectDB does not know are skipped.
                    if (IsFood(item) || ObjectDB.instance == null || ObjectDB.instance.GetItemPrefab(item) == null) continue;
                    // Each find is at least 1. Amount 4, yield 1.0 and rank haul 1.5 give 6.
                    int count = Mathf.Max(1, Mathf.RoundToInt(amount * yield * UtangardRank.Haul(stone)));
                    found.TryGetValue(item, out int had);
                    found[item] = had + count;
                }
            }

            // Skill gains are written only on ZDOs this peer could take.
            if (!ours) continue;
            if (SettlerSkills.Gain(person, role, TradeExperience, out int after))
                SettlerSaga.NoteSkillOn(person, SettlerSaga.SkillId(role), level, after);
            if (Fights(role)) SettlerSkills.Gain(person, "inn_skill_combat", CombatExperience, out _);
        }

        // Put returns what the dock could not hold, and that is kept for the ship.
        Dictionary<string, int> kept = RemoteDock.Put(record, found, true);
        OutpostShip.KeepForShip(stone, kept);
        // stored is the whole haul, including what the dock could not take.
        int stored = TradeGoods.Total(found);
        stone.Set(ZdoRestUntil, DateTime.UtcNow.AddSeconds(ExpeditionSeconds * RestShare).Ticks);
        OutpostShip.Ask();
        Diagnostics.Log($"Innangard[utangard]: expedition back at {record.Name}: {party.Count} went, " +
                        $"{TradeGoods.Write(found)} found, {stored} stored, fallen: {string.Join(", ", fallen)}");
        // An empty party gets no rank, line or news.
        if (party.Count == 0) return true;
        // Rank counts a trip only when at least one member came back and something was found.
        if (party.Count - fallen.Count >= 1 && stored > 0) UtangardRank.CountTrip(stone);

        string items = ItemsLine(found);
        string names = string.Join(", ", fallen);
        // The same outcome is written as the stone's last line and sent to the owner as news. A
        // full dock adds a kept-for-ship part to both.
        List<SettlementNews.Part> last = new()
        {
            fallen.Count > 0
                ? new SettlementNews.Part("$inn_utangard_last_fallen", new object[] { party.Count, items, names })
                : new SettlementNews.Part("$inn_utangard_last_home", new object[] { party.Count, items })
        };
        List<SettlementNews.Part> news = new()
        {
            fallen.Count > 0
                ? new SettlementNews.Part("$inn_utangard_news_back_fallen", new object[] { record.Name, party.Count, items, names })
                : new SettlementNews.Part("$inn_utangard_news_back", new object[] { record.Name, party.Count, items })
        };
        if (kept.Count > 0)
        {
            last.Add(new SettlementNews.Part("$inn_utangard_chest_full_kept", Array.Empty<object>()));
            news.Add(new SettlementNews.Part("$inn_utangard_chest_full_kept", Array.Empty<object>()));
        }

        WriteLast(stone, last.ToArray());
        SettlementNews.Tell(record.OwnerId, MessageHud.MessageType.TopLeft, news.ToArray());
        return true;
    }

    /// The three biggest finds by their display names, with an ellipsis for the rest.
    private static string ItemsLine(Dictionary<string, int> loot)
    {
        // Lists the three largest finds under the item's shared name; more than three ends with an
        // ellipsis. Nothing found returns the nothing token.
        List<KeyValuePair<string, int>> lines = new(loot);
        lines.RemoveAll(line => line.Value <= 0);
        if (lines.Count == 0) return "$inn_utangard_last_nothing";
        lines.Sort((one, other) => other.Value.CompareTo(one.Value));
        List<string> said = new();
        for (int i = 0; i < lines.Count && i < 3; i++)
        {
            GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(lines[i].Key) : null;
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            string name = drop != null ? drop.m_itemData.m_shared.m_name : lines[i].Key;
            said.Add(lines[i].Value.ToString() + " " + name);
        }

        return string.Join(", ", said) + (lines.Count > 3 ? ", …" : string.Empty);
    }

    /// <summary>
    /// Writes the serialized parts, their time, and a localized copy under "inn_exp_last". LastLine
    /// prefers the parts, so each reader sees them in their own language.
    /// </summary>
    internal static void WriteLast(ZDO stone, params SettlementNews.Part[] parts)
    {
        if (stone == null) return;
        stone.Set(ZdoLastSaid, SettlementNews.Write(parts));
        stone.Set(ZdoLastAt, DateTime.UtcNow.Ticks);
        stone.Set("inn_exp_last", SettlementNews.Localize(parts));
    }

    internal static long LastAt(ZDO stone) => stone == null ? 0L : stone.GetLong(ZdoLastAt, 0L);

    /// The last expedition's line, with how long ago it was.
    internal static string LastLine(ZDO stone)
    {
        if (stone == null) return string.Empty;
        string written = stone.GetString(ZdoLastSaid, string.Empty);
        if (written.Length == 0) return stone.GetString("inn_exp_last", string.Empty);
        string line = SettlementNews.Localize(SettlementNews.Read(written));
        long at = LastAt(stone);
        if (at > 0 && line.Length > 0)
        {
            // 6e8 ticks make one minute. Under 120 minutes the age shows in minutes (at least 1);
            // otherwise in whole hours, so 150 minutes shows as 2.
            int minutes = (int)Math.Max(0d, (DateTime.UtcNow.Ticks - at) / 6e8);
            line = line + " " + (minutes < 120
                ? SettlementNews.Format("$inn_utangard_last_ago", new object[] { Math.Max(1, minutes) })
                : SettlementNews.Format("$inn_utangard_last_ago_hours", new object[] { minutes / 60 }));
        }

        return line;
    }

    /// Tells the owner once about each settler back from a walk or a fall.
    private static void SayWhoIsBack()
    {
        // Announces settlers whose walk or fall has ended. Expedition returns are left to
        // Resolve's news.
        long now = DateTime.UtcNow.Ticks;
        foreach (ZDO zdo in ZdoScan.All("Innangard_Settler", 5f))
        {
            if (zdo == null || !zdo.IsValid() || !zdo.GetBool("inn_respawning", false)) continue;
            int away = zdo.GetInt("inn_away_kind", 0);
            if (away != (int)Away.Migrating && away != (int)Away.Fallen) continue;
            long at = zdo.GetLong("inn_respawn_at", 0L);
            // ZdoToldBack equal to the respawn time means this return was already told. A later
            // trip brings a new time, so it is told again.
            if (at <= 0 || at > now || zdo.GetLong(ZdoToldBack, 0L) == at || !Ownership.TakeAbandoned(zdo)) continue;
            zdo.Set(ZdoToldBack, at);
            long owner = zdo.GetLong("inn_owner", 0L);
            FrithstoneRegistry.Record home = StoneAt(zdo.GetVec3("inn_home", zdo.GetPosition()));
            string name = zdo.GetString("inn_name", "?");
            string where = home != null ? home.Name : string.Empty;
            // The remaining wound time is shown as minutes:seconds: 3725s gives "62:05".
            int left = WoundLeft(zdo);
            if (away == (int)Away.Fallen && left > 0)
                SettlementNews.Tell(owner, MessageHud.MessageType.TopLeft, "$inn_utangard_back_wounded",
                    name, where, string.Format("{0}:{1:00}", left / 60, left % 60));
            else
                SettlementNews.Tell(owner, MessageHud.MessageType.TopLeft, "$inn_utangard_arrived", name, where);
        }
    }

    internal static bool IsAt(Frithstone stone) => stone != null && Is(stone.LedgerZdo);

    internal static bool Held(ZDO stone) => stone != null && stone.GetBool(ZdoHeld, false);

    /// Holds the crew at home, or lets it go out again.
    internal static void SetHeld(Frithstone stone, bool held)
    {
        // Needs network ownership of the stone. The tick reset makes the change take effect on the
        // next call.
        ZDO ledger = stone?.LedgerZdo;
        if (ledger == null || stone.Net == null || !Ownership.Take(stone.Net)) return;
        ledger.Set(ZdoHeld, held);
        Note(ledger, held ? "$inn_utangard_note_held" : string.Empty);
        _nextTick = 0f;
    }

    /// Lets the crew go out at once, skipping the rest.
    internal static void SetOutNow(Frithstone stone)
    {
        // Releases the hold and also clears the rest, so TryStart can send the crew at once.
        SetHeld(stone, false);
        ZDO ledger = stone?.LedgerZdo;
        if (ledger != null && stone.Net != null && Ownership.Take(stone.Net)) ledger.Set(ZdoRestUntil, 0L);
        _nextTick = 0f;
    }

    internal static double TripSeconds => ExpeditionSeconds;

    internal static double RestSeconds => ExpeditionSeconds * RestShare;

    internal static int RestLeft(ZDO stone)
    {
        long until = stone != null ? stone.GetLong(ZdoRestUntil, 0L) : 0L;
        // Rounded up to whole seconds; 0 when there is no rest or it has passed.
        return (int)Math.Ceiling(Math.Max(0L, until - DateTime.UtcNow.Ticks) / 1e7);
    }

    /// Whether a player's client owns the stone, so the server cannot run its expedition.
    internal static bool PausedByPlayer(ZDO stone)
    {
        // No owner means no pause. On the server, another owner pauses the stone only while
        // someone is simulating it. On a client, any owner other than the server peer pauses it.
        if (stone == null || !stone.IsValid() || ZNet.instance == null || !stone.HasOwner()) return false;
        long owner = stone.GetOwner();
        if (ZNet.instance.IsServer())
            return owner != ZDOMan.GetSessionID() && !Ownership.NobodyIsSimulating(stone);
        ZNetPeer server = ZNet.instance.GetServerPeer();
        return server != null && owner != server.m_uid;
    }

    /// <summary>
    /// Minutes do not wrap into hours: 3700s gives "61:40".
    /// </summary>
    private static string Clock(int seconds) => string.Format("{0:00}:{1:00}", seconds / 60, seconds % 60);

    /// The outpost page's line on the expedition.
    internal static string ExpeditionLine(ZDO stone)
    {
        // Checked in order: a crew out, held, paused by a player, resting, no note, then the note
        // with its arguments.
        if (stone == null) return string.Empty;
        string note = stone.GetString("inn_exp_note", string.Empty);
        if (stone.GetLong("inn_exp_back", 0L) > 0)
        {
            int back = BackIn(stone);
            // An overdue crew that has not been settled is shown as waiting on a player when one
            // holds the stone or the last note said so.
            if (back == 0 && (PausedByPlayer(stone) || note == "$inn_utangard_note_player_here"))
                return Localization.instance.Localize("$inn_utangard_note_player_here");
            // The party size is the number of comma-separated entries in the stored list.
            int party = stone.GetString("inn_exp_party", string.Empty).Split(',').Length;
            return string.Format(Localization.instance.Localize("$inn_utangard_out"), party, Clock(back));
        }

        if (Held(stone)) return Localization.instance.Localize("$inn_utangard_note_held");
        if (PausedByPlayer(stone)) return Localization.instance.Localize("$inn_utangard_note_player_here");
        if (note == "$inn_utangard_note_resting")
        {
            int rest = RestLeft(stone);
            return rest <= 0
                ? Localization.instance.Localize("$inn_utangard_waiting")
                : SettlementNews.Format(note, new object[] { Clock(rest) });
        }

        if (note.Length == 0) return Localization.instance.Localize("$inn_utangard_waiting");
        string written = stone.GetString(ZdoNoteArgs, string.Empty);
        // Arguments come back as strings from the "|"-joined field.
        object[] args = written.Length > 0 ? written.Split('|') : Array.Empty<object>();
        return SettlementNews.Format(note, args);
    }
}
