using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>
/// Pack animals following a caravan, and the proof that what is at the stone is one of them.
/// Which kinds count and how much each carries comes from the configuration, so a modded kind is
/// as good as a vanilla one.
///
/// Each animal carries the route it stands for, which lane and the generation of that lane, and
/// whether it is out with the load, so a stone only ever answers for its road.
/// </summary>
internal static class PackAnimals {
    // The most pack animals a lane can ever hold.
    private const int MostSlots = 8;

    // The first crew slot behind the caravan's crew.
    private const int BehindTheCrew = 5;

    // The road an animal belongs to, as a string key on the animal itself so it survives a load.
    private const string MarkRoute = "inn_pack_of";
    private const string MarkLane = "inn_pack_lane";

    // That lane's generation when it was given. A lane's animals stop standing for it the moment
    // the generation moves, so the list is emptied by moving the generation rather than by finding
    // and clearing every animal.
    private const string MarkGen = "inn_pack_gen";

    // Moving with the road instead of being counted at the stone. The stamp is when it happened.
    private const string MarkOut = "inn_pack_out";

    // Where the stone stood when they were given the road, so a road that is gone can still be
    // brought back to where its stone is.
    private const string MarkHome = "inn_pack_home";

    // How many of a lane's animals were given to it.
    private const string RouteGiven = "inn_caravan_animals_n";
    private const string RouteOut = "inn_caravan_animals_outn";

    // The lane's generation, which the marks above are compared against.
    private const string RouteGen = "inn_caravan_animals_gen";

    // Parsed from the configured list, once per configured value.
    private static readonly Dictionary<int, float> CarryByPrefab = new();
    private static readonly Dictionary<int, string> NameByPrefab = new();

    private static string _parsedFrom;

    // Who was already said about, so a refreshing warden does not repeat itself.
    private static readonly HashSet<ZDOID> SaidOf = new();

    /// <summary>
    /// Defaults to 2 when there is no setting, and is held to 0..8; a setting of 12 gives 8.
    /// </summary>
    internal static int MostPerRoad => Mathf.Clamp(InnConfig.CaravanPackAnimalsPerRoad != null ? InnConfig.CaravanPackAnimalsPerRoad.Value : 2, 0, MostSlots);

    /// <summary>
    /// What this lane may take, by the tier of the settlement that sends it.
    /// </summary>
    internal static int MostFor(TradeRoute.Record route, Caravan.Lane lane) {
        if (MostPerRoad <= 0 || route == null) { return 0; }
        ZDOID with = Caravan.SentBy(route, lane);
        int tier = SettlementTier.Of(with);
        // The settlement's tier bonus is added and the sum is clamped again, so 2 + 3 gives 5 and
        // a negative total gives 0.
        return Mathf.Clamp(MostPerRoad + SettlementTier.ExtraPackAnimals(tier), 0, MostSlots);
    }

    internal static float CarryOf(int prefabHash) {
        Parse();
        return CarryByPrefab.TryGetValue(prefabHash, out float carry) ? carry : 0f;
    }

    private static void Parse() {
        string configured = InnConfig.CaravanPackAnimals != null ? InnConfig.CaravanPackAnimals.Value : "Lox:300,Asksvin:150,Boar:50";
        // The tables are rebuilt only when the configured string changes. A null value matches the
        // initial null and leaves both tables empty.
        if (configured == _parsedFrom) { return; }
        _parsedFrom = configured;
        CarryByPrefab.Clear();
        NameByPrefab.Clear();
        foreach (string piece in (configured ?? string.Empty).Split(',')) {
            int colon = piece.IndexOf(':');
            // A piece without a colon, or with nothing before it, is skipped.
            if (colon <= 0) { continue; }
            string name = piece.Substring(0, colon).Trim();
            // The number is read with the invariant culture, so "1.5" parses on every locale. A
            // carry of 0 or less leaves the kind unconfigured.
            if (name.Length == 0 || !float.TryParse(piece.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float carried) || carried <= 0f) { continue; }
            // A stable hash, so it matches prefab hashes across sessions. When a name repeats the
            // later piece wins: "Lox:300,Lox:200" gives 200.
            int prefab = name.GetStableHashCode();
            CarryByPrefab[prefab] = carried;
            NameByPrefab[prefab] = name;
        }
    }

    /// <summary>
    /// The key this road is remembered by, so an animal's mark names it today as well as after a
    /// reload: both endpoints' codes and the route's creation time.
    /// </summary>
    private static string LastingKey(TradeRoute.Record route) {
        return KeyOf(Caravan.Zdo(route));
    }

    /// <summary>
    /// The same key read off a road's object alone.
    /// </summary>
    private static string KeyOf(ZDO routeZdo) {
        if (routeZdo == null || !routeZdo.IsValid()) { return string.Empty; }
        string from = routeZdo.GetString("inn_route_from_code", string.Empty);
        string to = routeZdo.GetString("inn_route_to_code", string.Empty);
        // Example key: "A>B@123". Either code missing gives an empty key, and a road with an empty
        // key can neither be marked nor indexed.
        return from.Length == 0 || to.Length == 0 ? string.Empty : from + ">" + to + "@" + routeZdo.GetLong("inn_route_created", 0L);
    }

    private static Dictionary<string, ZDO> RoadObjects() {
        var result = new Dictionary<string, ZDO>(StringComparer.Ordinal);
        foreach (ZDO zdo in ZdoScan.All("Innangard_TradeRoute", 15f)) {
            string key = KeyOf(zdo);
            // Two roads with the same key: the later one read is kept.
            if (key.Length > 0) { result[key] = zdo; }
        }
        return result;
    }

    /// <summary>
    /// True only for a living animal of a configured kind that is tamed.
    /// </summary>
    private static bool Proven(ZDO animal) {
        return animal?.IsValid() == true && CarryOf(animal.GetPrefab()) > 0f && animal.GetBool(ZDOVars.s_tamed);
    }

    private static bool Led(ZDO animal) {
        return !string.IsNullOrEmpty(animal.GetString(ZDOVars.s_follow, string.Empty));
    }

    /// <summary>
    /// Taking ownership of the animal before writing to it: through its view when it is loaded,
    /// otherwise through its stored object.
    /// </summary>
    private static bool Hold(ZDO animal) {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(animal.m_uid) : null;
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        // Callers write to the animal only when this returns true.
        return view != null ? Ownership.Take(view) : Ownership.TakeAbandoned(animal);
    }

    /// <summary>
    /// Dropping this road's claim on the animal. Only what this mod stamped is touched.
    /// </summary>
    private static void Forget(ZDO animal, string why, bool quiet = false) {
        if (animal == null || !animal.IsValid()) { return; }
        string road = animal.GetString(MarkRoute, string.Empty);
        // The marks are cleared only with ownership; the message is written either way. Lane,
        // generation and home are left, since an empty road mark is what keeps the animal out of
        // the index.
        if (Hold(animal)) {
            animal.Set(MarkRoute, string.Empty);
            animal.Set(MarkOut, 0L);
        }
        // Each animal is mentioned at most once per world. Quiet calls do not use up that once.
        if (!quiet && SaidOf.Add(animal.m_uid)) {
            Diagnostics.Log($"Innangard[pack]: {NameOf(animal.GetPrefab())} {animal.m_uid} at {animal.GetPosition().x:0}, {animal.GetPosition().z:0} is off road {road}'s books: {why}");
        }
    }

    /// <summary>
    /// Another save's state is not pack animals of this one, so everything remembered is dropped
    /// when the world changes.
    /// </summary>
    private static void ForgetAnotherWorld() {
        // A different ZDOMan instance means another world was loaded, so every cache kept for the
        // old one is dropped.
        if (ReferenceEquals(_world, ZDOMan.instance)) { return; }
        _world = ZDOMan.instance;
        ByRoute.Clear();
        _indexedAt = float.NegativeInfinity;
        _indexComplete = false;
        Migrated.Clear();
        SaidOf.Clear();
        _anyMarked = false;
        // Not _parsedFrom or the parsed config: the configuration is per installation rather than
        // per world.
        _nextRepair = 0f;
        // The load pass runs for 180 s after a world change, even in a save with nothing marked.
        _loadPassUntil = Time.time + LoadPass;
    }

    private static ZDOMan _world;

    // Marked animals by the key of the road they belong to.
    private static readonly Dictionary<string, List<ZDO>> ByRoute = new(StringComparer.Ordinal);

    // How often the animals out with a caravan are moved along, per lane.
    private const float BetweenCarries = 10f;

    // How long a built index is reused.
    private const float IndexAge = 1f;

    private static float _indexedAt = float.NegativeInfinity;

    // Whether the current index was built from the complete scan.
    private static bool _indexComplete;

    private static void Index(bool complete) {
        ForgetAnotherWorld();
        if (ZDOMan.instance == null) { ByRoute.Clear(); return; }
        // A fresh index is reused unless a complete one is asked for and this one is not.
        if (Time.unscaledTime - _indexedAt < IndexAge && (_indexComplete || !complete)) { return; }
        _indexedAt = Time.unscaledTime;
        _indexComplete = complete;
        ByRoute.Clear();
        Parse();
        foreach (string kind in new List<string>(NameByPrefab.Values)) {
            foreach (ZDO zdo in complete ? ZdoScan.All(kind, BetweenCarries) : ZdoScan.Ready(kind, BetweenCarries)) {
                if (zdo == null || !zdo.IsValid()) { continue; }
                string route = zdo.GetString(MarkRoute, string.Empty);
                if (route.Length == 0) { continue; }
                if (!ByRoute.TryGetValue(route, out List<ZDO> held)) { ByRoute[route] = held = new List<ZDO>(); }
                held.Add(zdo);
            }
        }
        if (ByRoute.Count > 0) { _anyMarked = true; }
    }

    /// <summary>
    /// The lane's generation, used to refuse an animal left over from a past giving.
    /// </summary>
    private static int Gen(ZDO routeZdo, Caravan.Lane lane) {
        return routeZdo.GetInt(Caravan.Key(RouteGen, lane), 0);
    }

    /// <summary>
    /// Whether a lane has any pack animals given to it or out on the road.
    /// </summary>
    private static bool AnyOn(ZDO routeZdo, Caravan.Lane lane) {
        if (routeZdo == null) { return false; }
        return routeZdo.GetInt(Caravan.Key(RouteGiven, lane), 0) > 0
            || routeZdo.GetInt(Caravan.Key(RouteOut, lane), 0) > 0;
    }

    /// <summary>
    /// The proven animals marked for this road's lane, heaviest first.
    /// </summary>
    private static List<ZDO> Of(TradeRoute.Record route, ZDO routeZdo, Caravan.Lane lane, bool outWithLoad) {
        var result = new List<ZDO>();
        // outWithLoad true is the animals walking with the load; false is the ones of the lane's
        // current generation.
        if (route == null || routeZdo == null || !AnyOn(routeZdo, lane)) { return result; }
        string key = LastingKey(route);
        if (key.Length == 0) { return result; }
        Index(true);
        if (!ByRoute.TryGetValue(key, out List<ZDO> all)) { return result; }
        int generation = Gen(routeZdo, lane);
        foreach (ZDO animal in all) {
            // The index can be up to a second old, so each animal's marks are read again before it
            // is trusted.
            if (animal == null || !animal.IsValid()
                || animal.GetString(MarkRoute, string.Empty) != key
                || animal.GetInt(MarkLane, 0) != (int)lane) { continue; }
            bool out_ = animal.GetLong(MarkOut, 0L) != 0L;
            // Animals out with the load are returned whatever their generation, so one let go
            // while away can still be brought home; animals at the stone count only in the current
            // generation.
            if (outWithLoad ? !out_ : animal.GetInt(MarkGen, 0) != generation) { continue; }
            if (!Proven(animal)) {
                Forget(animal, "it is no longer a tamed pack animal of a configured kind");
                continue;
            }
            result.Add(animal);
        }
        // Heaviest first, with ties ordered by the id's hash, so each animal keeps the same place
        // in the line from one call to the next.
        result.Sort((one, other) => {
            int heavier = CarryOf(other.GetPrefab()).CompareTo(CarryOf(one.GetPrefab()));
            return heavier != 0 ? heavier : one.m_uid.GetHashCode().CompareTo(other.m_uid.GetHashCode());
        });
        return result;
    }

    /// <summary>
    /// The old id slots an older build left behind. They are only cleared, never acted on.
    /// </summary>
    private static void Migrate(TradeRoute.Record route, ZDO routeZdo) {
        if (routeZdo == null || Migrated.Contains(routeZdo.m_uid)) { return; }
        int given = 0, out_ = 0;
        foreach (Caravan.Lane lane in Caravan.Lanes) {
            given += OldSlots(routeZdo, "inn_caravan_animals", lane, false);
            out_ += OldSlots(routeZdo, "inn_caravan_animals_out", lane, false);
        }
        // Nothing left over: marked as done without taking the road.
        if (given + out_ == 0) { Migrated.Add(routeZdo.m_uid); return; }
        // When the road cannot be taken over it is not marked as done, so the next call tries
        // again.
        if (!Ownership.TakeAbandoned(routeZdo)) { return; }
        foreach (Caravan.Lane lane in Caravan.Lanes) {
            OldSlots(routeZdo, "inn_caravan_animals", lane, true);
            OldSlots(routeZdo, "inn_caravan_animals_out", lane, true);
        }
        Migrated.Add(routeZdo.m_uid);
        Diagnostics.Log($"Innangard[pack]: route {routeZdo.m_uid} ({KeyOf(routeZdo)}): let go {given} given and {out_} " +
            "out-on-the-road pack-animal id(s) written by an older build, without acting on them (after a load an id names some other object); " +
            "those animals stand where they were and can be given to the road again");
    }

    private static int OldSlots(ZDO zdo, string name, Caravan.Lane lane, bool clear) {
        string key = Caravan.Key(name, lane);
        int filled = 0;
        // Every lane had eight old id slots, named by the key followed by 0..7.
        for (int i = 0; i < MostSlots; i++) {
            if (zdo.GetZDOID(key + i) == ZDOID.None) { continue; }
            filled++;
            if (clear) { zdo.Set(key + i, ZDOID.None); }
        }
        return filled;
    }

    /// <summary>
    /// The ids of the living proven animals this lane has been given.
    /// </summary>
    internal static List<ZDOID> Given(TradeRoute.Record route, Caravan.Lane lane) {
        ZDO routeZdo = Caravan.Zdo(route);
        Migrate(route, routeZdo);
        var result = new List<ZDOID>();
        foreach (ZDO zdo in Of(route, routeZdo, lane, false)) { result.Add(zdo.m_uid); }
        return result;
    }

    /// <summary>
    /// What a living, proven, free animal standing at the stone carries; 0 otherwise.
    /// </summary>
    private static float CarryIfHome(ZDO animal, Vector3 home) {
        return Proven(animal) && !Led(animal) && animal.GetLong(MarkOut, 0L) == 0L
            && Frithstone.CoversPointAt(home, animal.GetPosition())
            ? CarryOf(animal.GetPrefab()) : 0f;
    }

    /// <summary>
    /// This lane's own stone: the end stone for the end lane, the start stone otherwise.
    /// </summary>
    private static Vector3 HomeOf(TradeRoute.Record route, Caravan.Lane lane) {
        // The End lane's own stone is the destination stone; every other lane's is the starting
        // stone.
        return lane == Caravan.Lane.End ? route.ToWhere : route.FromWhere;
    }

    /// <summary>
    /// How much the lane's animals standing at their stone can carry, up to the lane's limit.
    /// </summary>
    internal static float CarryAtHome(TradeRoute.Record route, Caravan.Lane lane) {
        if (route == null) { return 0f; }
        // On the server, brings the road's counts up to date first; it runs at most every 30 s.
        Tick();
        ZDO routeZdo = Caravan.Zdo(route);
        Migrate(route, routeZdo);
        Vector3 home = HomeOf(route, lane);
        float carry = 0f;
        int counted = 0;
        int enough = MostFor(route, lane);
        // At most the number a lane may take is counted.
        foreach (ZDO zdo in Of(route, routeZdo, lane, false)) {
            // Example: with a limit of 2 and three Lox at the stone, 600 is carried rather than
            // 900.
            if (counted >= enough) { break; }
            float one = CarryIfHome(zdo, home);
            if (one <= 0f) { continue; }
            carry += one;
            counted++;
        }
        return carry;
    }

    /// <summary>For //inn pack animals: (are at the stone, are given to the road).</summary>
    internal static void Count(TradeRoute.Record route, Caravan.Lane lane, out int home, out int given) {
        home = 0; given = 0;
        if (route == null) { return; }
        Tick();
        ZDO routeZdo = Caravan.Zdo(route);
        Migrate(route, routeZdo);
        List<ZDO> all = Of(route, routeZdo, lane, false);
        // Given counts every animal of the current generation wherever it stands; unlike
        // CarryAtHome, home is not capped at the lane's limit.
        given = all.Count;
        Vector3 at = HomeOf(route, lane);
        foreach (ZDO zdo in all) {
            if (CarryIfHome(zdo, at) > 0f) { home++; }
        }
    }

    /// <summary>
    /// Whether this animal is claimed by a living road. On the server an animal whose mark names
    /// no road, or a past generation of a lane while it is not out, is free; anywhere else any
    /// mark counts as a claim.
    /// </summary>
    private static bool Claimed(ZDO animal, Dictionary<string, ZDO> roads) {
        string road = animal.GetString(MarkRoute, string.Empty);
        if (road.Length == 0) { return false; }
        bool server = ZNet.instance != null && ZNet.instance.IsServer();
        // Only the server tells a stale mark from a live one; anywhere else a mark always blocks
        // giving.
        if (!server) { return true; }
        if (!roads.TryGetValue(road, out ZDO routeZdo)) { return false; }
        Caravan.Lane lane = (Caravan.Lane)animal.GetInt(MarkLane, 0);
        // An animal out on the road stays claimed even after its generation has moved, so it
        // cannot be given to another road before it is back.
        return animal.GetLong(MarkOut, 0L) != 0L || animal.GetInt(MarkGen, 0) == Gen(routeZdo, lane);
    }

    private static Dictionary<string, TradeRoute.Record> Routes() {
        var result = new Dictionary<string, TradeRoute.Record>(StringComparer.Ordinal);
        foreach (TradeRoute.Record one in TradeRoute.All()) {
            string key = LastingKey(one);
            if (key.Length > 0) { result[key] = one; }
        }
        return result;
    }

    /// <summary>
    /// Handing the free tamed animals at the stone over to this stone's lane, heaviest first, up
    /// to the lane's limit. Returns the lane's count, or -1 when nothing could be given.
    /// </summary>
    internal static int GiveFrom(TradeRoute.Record route, Frithstone stone) {
        ZDO routeZdo = Caravan.Zdo(route);
        // Nothing is marked unless the road itself can be written.
        if (routeZdo == null || stone == null || !Ownership.TakeAbandoned(routeZdo)) { return -1; }
        Migrate(route, routeZdo);
        string road = LastingKey(route);
        if (road.Length == 0) {
            // Without settlement codes on the road the marks would mean nothing.
            Diagnostics.Log($"Innangard[pack]: route {route.Id} has no settlement numbers yet; no animal can be given to it until it has");
            return -1;
        }
        Caravan.Lane lane = Caravan.LaneFor(route, stone.PersistentId);
        List<ZDO> beside = Of(route, routeZdo, lane, false);
        // One list of the roads for the whole pass.
        Dictionary<string, ZDO> roads = RoadObjects();
        Vector3 at = stone.transform.position;
        var crew = new List<ZDO>();
        foreach (Character character in Character.GetAllCharacters()) {
            ZNetView cview = character != null ? character.GetComponent<ZNetView>() : null;
            ZDO zdo = cview != null && cview.IsValid() ? cview.GetZDO() : null;
            if (zdo == null || character.IsDead() || !character.IsTamed()
                || !Proven(zdo) || Claimed(zdo, roads) || !Frithstone.CoversPointAt(at, character.transform.position)) { continue; }
            crew.Add(zdo);
        }
        // No tiebreak here: animals that carry the same load may be taken in any order.
        crew.Sort((one, other) => CarryOf(other.GetPrefab()).CompareTo(CarryOf(one.GetPrefab())));
        int generation = Gen(routeZdo, lane);
        // The limit includes the animals already given. With a limit of 3, one already given and
        // five free, two more are marked.
        int n = beside.Count;
        int enough = MostFor(route, lane);
        foreach (ZDO zdo in crew) {
            if (n >= enough) { break; }
            // An animal that cannot be taken over is skipped and does not count towards the limit.
            if (!Hold(zdo)) { continue; }
            zdo.Set(MarkRoute, road);
            zdo.Set(MarkLane, (int)lane);
            zdo.Set(MarkGen, generation);
            zdo.Set(MarkOut, 0L);
            // The stone's position is kept on the animal so it can be brought back even after the
            // road is gone.
            zdo.Set(MarkHome, at);
            n++;
        }
        // The count is written even when nothing new was marked; 0 is a valid result, and -1 is
        // returned only for the failures above.
        routeZdo.Set(Caravan.Key(RouteGiven, lane), n);
        // The index is marked stale so the next lookup sees the new marks.
        _indexedAt = float.NegativeInfinity;
        Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane has {n} pack animal(s) " +
            $"({crew.Count} free in {SettlementName.Of(stone)})");
        return n;
    }

    /// <summary>
    /// Letting this lane's pack animals go. The generation is bumped so every animal of the lane
    /// stops standing for it; the ones at the stone are forgotten now, the ones out on the road
    /// once they come home.
    /// </summary>
    internal static bool Release(TradeRoute.Record route, Caravan.Lane lane) {
        ZDO routeZdo = Caravan.Zdo(route);
        if (routeZdo == null || !Ownership.TakeAbandoned(routeZdo)) { return false; }
        Migrate(route, routeZdo);
        List<ZDO> beside = Of(route, routeZdo, lane, false);
        // The list is taken before the generation moves, because Of keeps only animals of the
        // current generation and would find none of them afterwards.
        routeZdo.Set(Caravan.Key(RouteGen, lane), Gen(routeZdo, lane) + 1);
        routeZdo.Set(Caravan.Key(RouteGiven, lane), 0);
        foreach (ZDO zdo in beside) {
            // Animals out on the road keep their marks here; their generation no longer matches,
            // so BringHome or the tidy pass forgets them once they are home.
            if (zdo.GetLong(MarkOut, 0L) != 0L) { continue; }
            Forget(zdo, "let go from the panel", quiet: true);
        }
        _indexedAt = float.NegativeInfinity;
        Diagnostics.Log($"Innangard[caravan]: route {route.Id} {lane} lane let its pack animals go");
        return true;
    }

    /// <summary>
    /// Letting them follow with the load, and letting the road answer for what it walks now.
    /// </summary>
    internal static void TakeOut(TradeRoute.Record route, ZDO routeZdo, Caravan.Lane lane) {
        if (route == null || routeZdo == null) { return; }
        Migrate(route, routeZdo);
        Vector3 home = HomeOf(route, lane);
        int enough = MostFor(route, lane);
        // A stamp of 0 means "not out", so a clock reading of 0 is raised to 1; otherwise an
        // animal taken at that moment would still look as if it stood at the stone.
        long now = Math.Max(1L, Caravan.Now());
        int taken = 0;
        foreach (ZDO zdo in Of(route, routeZdo, lane, false)) {
            if (taken >= enough) { break; }
            // Only animals standing free at the stone go out; led ones, or ones away from it, stay
            // behind.
            if (CarryIfHome(zdo, home) <= 0f || !Hold(zdo)) { continue; }
            zdo.Set(MarkOut, now);
            taken++;
        }
        // The count out on the road is at least what was just taken and what the marks say.
        int onTheRoad = Of(route, routeZdo, lane, true).Count;
        routeZdo.Set(Caravan.Key(RouteOut, lane), Math.Max(taken, onTheRoad));
        if (taken > 0) {
            Diagnostics.Log($"Innangard[caravan]: {taken} pack animal(s) went with the load on route {route.Id} {lane} lane");
        }
    }

    // When each road's lane may next move its animals, so one road does not hold back another.
    private static readonly Dictionary<(ZDOID, Caravan.Lane), float> _nextCarryOf = new();

    /// <summary>
    /// Moving each animal out with the caravan to its place in the line. An animal that is not
    /// loaded has its stored position moved instead.
    /// </summary>
    internal static void Carry(TradeRoute.Record route, ZDO routeZdo, Caravan.Lane lane, float progress, bool fromLineStart) {
        // Each lane of each road moves its animals at most every 10 s.
        if (ZNetScene.instance == null || route == null || routeZdo == null) { return; }
        var which = (routeZdo.m_uid, lane);
        if (_nextCarryOf.TryGetValue(which, out float nextCarry) && Time.time < nextCarry) { return; }
        _nextCarryOf[which] = Time.time + BetweenCarries;
        Tick();
        Migrate(route, routeZdo);
        List<ZDO> beside = Of(route, routeZdo, lane, true);
        if (beside.Count == 0) { return; }
        // The animals stand in the crew spots behind the caravan's crew and follow its first
        // valid crewman.
        SettlerController leader = null;
        foreach (SettlerController crewman in CaravanCrew.With(route.Id, lane)) {
            if (crewman != null && crewman.Valid) { leader = crewman; break; }
        }
        for (int i = 0; i < beside.Count; i++) {
            ZDO zdo = beside[i];
            // Animal i takes crew spot 5 + i, in heaviest-first order.
            Vector3 spot = CaravanCrew.PlaceInLine(route, progress, fromLineStart, BehindTheCrew + i);
            // A tamed animal a player is leading is not this settlement's to move, so it leaves
            // the caravan.
            if (Led(zdo)) { LetOffTheRoad(zdo, "a player is leading it"); continue; }
            GameObject go = ZNetScene.instance.FindInstance(zdo.m_uid);
            if (go == null) {
                // Not loaded here: only the stored position is moved.
                if (Ownership.TakeAbandoned(zdo)) { zdo.SetPosition(spot); }
                continue;
            }
            MonsterAI ai = go.GetComponent<MonsterAI>();
            ZNetView view = go.GetComponent<ZNetView>();
            // Only the owner of a loaded animal moves it; another machine's copy would be
            // overwritten.
            if (view == null || !view.IsOwner()) { continue; }
            float off = Utils.DistanceXZ(go.transform.position, spot);
            // Within 40 m of its place it follows the crewman; with no crewman that near it is
            // allowed 8 m of drift before it is put back.
            bool leaderNearby = leader != null && Utils.DistanceXZ(leader.Position, spot) < 40f;
            if (leaderNearby) {
                if (ai != null && ai.GetFollowTarget() != leader.gameObject) { ai.SetFollowTarget(leader.gameObject); }
                // Far behind the column even while following: put it in its place.
                if (off > 40f) { Warp(go, spot); }
            } else if (off > 8f) {
                // No crewman to follow near its place: the animal is put there.
                Warp(go, spot);
            }
        }
    }

    /// <summary>
    /// Dropping one animal out of the caravan: it stands where it is and is no longer out.
    /// </summary>
    private static void LetOffTheRoad(ZDO animal, string why) {
        if (!Hold(animal)) { return; }
        animal.Set(MarkOut, 0L);
        if (SaidOf.Add(animal.m_uid)) {
            Diagnostics.Log($"Innangard[pack]: {NameOf(animal.GetPrefab())} {animal.m_uid} left its caravan on road {animal.GetString(MarkRoute, string.Empty)}: {why}");
        }
    }

    /// <summary>
    /// Bringing what went out with the caravan back beside the stone, once the caravan is home.
    /// </summary>
    internal static void BringHome(TradeRoute.Record route, ZDO routeZdo, Caravan.Lane lane, Vector3 home) {
        if (route == null || routeZdo == null) { return; }
        Migrate(route, routeZdo);
        int stillOut = routeZdo.GetInt(Caravan.Key(RouteOut, lane), 0);
        List<ZDO> all = Of(route, routeZdo, lane, true);
        int generation = Gen(routeZdo, lane);
        int kept = 0;
        for (int i = 0; i < all.Count; i++) {
            ZDO zdo = all[i];
            // An animal that could not be taken over is still out and stays in the out count.
            if (!Park(zdo, Beside(home, i))) { kept++; continue; }
            // Park can succeed without this machine owning the animal, for example one a player
            // leads or one just forgotten, so the marks are written only by the owner.
            if (zdo.IsOwner()) {
                zdo.Set(MarkOut, 0L);
                // Let go from the panel while it was away: it is no longer the lane's.
                if (zdo.GetInt(MarkGen, 0) != generation) { Forget(zdo, "let go from the panel while it was on the road", quiet: true); }
            }
        }
        // Ones counted out but not found are dead or no longer pack animals; on the server they
        // are said about and dropped from the count.
        int left = Math.Max(0, stillOut - all.Count);
        if (left > 0 && ZNet.instance != null && ZNet.instance.IsServer()) {
            Diagnostics.Log($"Innangard[pack]: {left} of route {route.Id} {lane} lane's pack animal(s) did not come home: " +
                "dead, or no longer a tamed pack animal");
            left = 0;
        }
        routeZdo.Set(Caravan.Key(RouteOut, lane), kept + left);
        _indexedAt = float.NegativeInfinity;
    }

    private static Vector3 Beside(Vector3 home, int i) {
        // The spots form a spiral, so the animals do not stack. Spot 0 is 1.2 rad round at 6 m,
        // spot 1 is 3.3 rad at 7.5 m, spot 2 is 5.4 rad at 9 m.
        float angle = 1.2f + i * 2.1f;
        return home + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (6f + i * 1.5f);
    }

    /// <summary>
    /// Bringing one animal to a spot by the stone. False when it could not be taken over.
    /// </summary>
    private static bool Park(ZDO animal, Vector3 at) {
        // One that is no longer a proven pack animal is dropped from the road and counts as
        // handled, so it is not kept in the out count.
        if (!Proven(animal)) { Forget(animal, "it is no longer a tamed pack animal of a configured kind"); return true; }
        // One a player is leading is left where it is.
        if (Led(animal)) { return Hold(animal); }
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(animal.m_uid) : null;
        if (go != null) {
            ZNetView view = go.GetComponent<ZNetView>();
            if (view == null || !Ownership.Take(view)) { return false; }
            MonsterAI ai = go.GetComponent<MonsterAI>();
            // Its follow target is cleared so it stops trailing the crewman it was following.
            if (ai != null) { ai.SetFollowTarget(null); }
            Warp(go, at);
            return true;
        }
        // Not loaded here: only the stored position is moved.
        if (!Ownership.TakeAbandoned(animal)) { return false; }
        animal.SetPosition(at);
        return true;
    }

    private static void Warp(GameObject body, Vector3 to) {
        // 0.5 m above the target, or 0.3 m above solid ground where the height can be found.
        Vector3 spot = to + Vector3.up * 0.5f;
        // Stand it on the ground where there is solid ground.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out float height, 1000)) { spot.y = height + 0.3f; }
        Rigidbody body2 = body.GetComponent<Rigidbody>();
        // The rigidbody's position is set and its velocity zeroed so physics does not carry it off
        // the new spot.
        if (body2 != null) { body2.position = spot; body2.linearVelocity = Vector3.zero; }
        body.transform.position = spot;
        ZNetView view = body.GetComponent<ZNetView>();
        // The stored position moves too, so every machine sees the new spot.
        if (view != null && view.IsValid()) { view.GetZDO().SetPosition(spot); }
    }

    /// <summary>
    /// Whether any marked animal has been seen in this world, so a save that never used pack
    /// animals is not scanned after the load pass.
    /// </summary>
    private static bool _anyMarked;

    /// <summary>
    /// Until when after a world is loaded the tidy pass runs even with nothing marked.
    /// </summary>
    private static float _loadPassUntil;
    private const float LoadPass = 180f;
    private static float _nextRepair;

    // How long an animal may still be out after its caravan came home before it is brought back.
    private const long StrayAfter = 60L;

    /// <summary>
    /// The server side tidy pass: every road's counts matched with what the world has, and any
    /// pack animal still marked for a road or a generation that let go of it forgotten.
    /// </summary>
    internal static void Tick() {
        if (ZNet.instance == null || ZDOMan.instance == null || !ZNet.instance.IsServer()) { return; }
        ForgetAnotherWorld();
        // A world change resets _nextRepair, so the first call in a new world tidies at once;
        // after that at most every 30 s.
        if (Time.time < _nextRepair) { return; }
        _nextRepair = Time.time + BetweenRepairs;
        // Callers such as Carry and CarryAtHome run this pass first, so a failure is logged
        // instead of being thrown at them.
        try { Repair(); } catch (Exception e) { Diagnostics.Log("Innangard[pack]: tidying the pack animals failed: " + e.Message); }
    }

    // Seconds between tidy passes.
    private const float BetweenRepairs = 30f;

    private static void Repair() {
        Dictionary<string, ZDO> roads = RoadObjects();
        Dictionary<string, TradeRoute.Record> routes = Routes();
        bool anyMarked = false;
        foreach (ZDO routeZdo in roads.Values) {
            Migrate(null, routeZdo);
            anyMarked |= AnyOn(routeZdo, Caravan.Lane.Start) || AnyOn(routeZdo, Caravan.Lane.End);
        }
        // With nothing marked anywhere, only the load pass scans at all.
        bool complete = anyMarked || _anyMarked;
        // With no marked road and no animal seen in this world, scanning stops once the load pass
        // is over.
        if (!complete && Time.time > _loadPassUntil) { return; }
        Index(complete);
        long now = Caravan.Now();
        int brought = 0, forgot = 0;
        var fieldByKey = new Dictionary<string, int>(StringComparer.Ordinal);
        var givenByKey = new Dictionary<string, int>(StringComparer.Ordinal);

        foreach (KeyValuePair<string, List<ZDO>> pair in new List<KeyValuePair<string, List<ZDO>>>(ByRoute)) {
            bool standing = roads.ContainsKey(pair.Key);
            routes.TryGetValue(pair.Key, out TradeRoute.Record record);
            ZDO routeZdo = record != null ? Caravan.Zdo(record) : null;
            foreach (ZDO zdo in pair.Value) {
                if (zdo == null || !zdo.IsValid() || zdo.GetString(MarkRoute, string.Empty) != pair.Key) { continue; }
                if (!Proven(zdo)) { Forget(zdo, "it is no longer a tamed pack animal of a configured kind"); continue; }
                long since = zdo.GetLong(MarkOut, 0L);
                // A standing road without a known route record is left alone.
                if (!standing || (record != null && routeZdo != null)) {
                    if (!standing) {
                        // The road is gone: an animal that was out on it is brought back beside
                        // the stone it was given from.
                        Vector3 gaveFrom = zdo.GetVec3(MarkHome, Vector3.zero);
                        // An animal that was not out, or has no recorded stone, is forgotten where
                        // it stands. If parking fails it keeps its mark and is tried again on the
                        // next pass.
                        if (since == 0L || gaveFrom == Vector3.zero || Park(zdo, Beside(gaveFrom, brought))) {
                            Forget(zdo, since != 0L ? "its road is gone; it was out on it and is back by the stone it was given from" : "its road is gone");
                            brought++;
                        }
                        continue;
                    }
                    var lane = (Caravan.Lane)zdo.GetInt(MarkLane, 0);
                    bool inGeneration = zdo.GetInt(MarkGen, 0) == Gen(routeZdo, lane);
                    // Still out long after its caravan came home: brought back to the stone.
                    if (since != 0L && Caravan.PhaseOf(record, lane) == Caravan.Phase.Home && now - since > StrayAfter) {
                        // The count of animals already brought back picks the spot beside the
                        // stone, so animals brought back in one pass get different spots. Without
                        // ownership the marks stay as they are.
                        if (!Park(zdo, Beside(HomeOf(record, lane), forgot)) || !zdo.IsOwner()) { continue; }
                        zdo.Set(MarkOut, 0L);
                        since = 0L;
                        forgot++;
                        if (SaidOf.Add(zdo.m_uid)) { Diagnostics.Log($"Innangard[pack]: {NameOf(zdo.GetPrefab())} {zdo.m_uid} was still out on road {pair.Key} after its caravan came home; brought home"); }
                    }
                    // At the stone and of a past generation: no longer the lane's. Out on the
                    // road, it still counts towards the road's out count until it is home.
                    if (since == 0L && !inGeneration) { Forget(zdo, "let go from the panel", quiet: true); continue; }
                    // Counts are kept per road and lane, e.g. "A>B@123|1".
                    string k = pair.Key + "|" + (int)lane;
                    if (since != 0L) { fieldByKey.TryGetValue(k, out int field); fieldByKey[k] = field + 1; }
                    if (inGeneration) { givenByKey.TryGetValue(k, out int given); givenByKey[k] = given + 1; }
                }
            }
        }

        // The road's counts are rewritten only after a complete scan; a scan of the ready objects
        // alone could miss animals and undercount.
        if (complete) {
            foreach (KeyValuePair<string, TradeRoute.Record> pair in routes) {
                ZDO routeZdo = Caravan.Zdo(pair.Value);
                if (routeZdo == null) { continue; }
                foreach (Caravan.Lane lane in Caravan.Lanes) {
                    string key = pair.Key + "|" + (int)lane;
                    fieldByKey.TryGetValue(key, out int field);
                    givenByKey.TryGetValue(key, out int given);
                    // The road's counts are set to what the scan found.
                    if (routeZdo.GetInt(Caravan.Key(RouteOut, lane), 0) == field
                        && routeZdo.GetInt(Caravan.Key(RouteGiven, lane), 0) == given) { continue; }
                    if (!Ownership.TakeAbandoned(routeZdo)) { continue; }
                    // Said about when animals the road counted are not there any more.
                    if (routeZdo.GetInt(Caravan.Key(RouteGiven, lane), 0) > given) {
                        Diagnostics.Log($"Innangard[pack]: route {pair.Value.Id} {lane} lane counted {routeZdo.GetInt(Caravan.Key(RouteGiven, lane), 0)} " +
                            $"pack animal(s) and {given} are left: the rest died or are gone");
                    }
                    routeZdo.Set(Caravan.Key(RouteOut, lane), field);
                    routeZdo.Set(Caravan.Key(RouteGiven, lane), given);
                }
            }
            // Set only after a complete scan, so a save whose marks are all gone stops being
            // scanned once the load pass ends.
            _anyMarked = ByRoute.Count > 0;
        }
        if (brought > 0 || forgot > 0) { _indexedAt = float.NegativeInfinity; }
    }

    private static readonly HashSet<ZDOID> Migrated = new();

    /// <summary>
    /// For //inn pack animals.
    /// </summary>
    internal static string NameOf(int prefabHash) {
        Parse();
        // A kind not in the configuration is shown by its hash.
        return NameByPrefab.TryGetValue(prefabHash, out string name) ? name : prefabHash.ToString();
    }
}
