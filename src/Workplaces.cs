using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard;

/// <summary>
/// What a Norseman's work is standing at.
/// </summary>
/// <remarks>
/// <para>Every station of his trade is one group with another if it stands within
/// <see cref="Across"/> and <see cref="Up"/> of it with nothing built between them, and
/// the group with the most kinds of station is the workplace. A group of one kind is no
/// workplace. Stations are looked up live, so it changes with every station built, moved
/// or burnt.</para>
/// <para>Only stations of the settlement count: standing, placed by a player, within the
/// settlement's area, and not marked off.</para>
/// <para>The outdoor trades work at the farm stakes or planted ground, the jetty or trade
/// chest, or a gateway or the frith's edge.</para>
/// </remarks>
internal static class Workplaces
{
    /// <summary>Stations closer together than this are one workplace.</summary>
    internal const float Across = 12f;

    /// <summary>Stations further apart in height than this stand on another storey.</summary>
    internal const float Up = 4f;

    /// <summary>
    /// Two stations this close, on about one floor and both under a roof, are one
    /// workplace whatever stands between them.
    /// </summary>
    private const float CloseBy = 6f;

    /// <summary>
    /// A workplace is at least this many kinds of station in reach of one another - a
    /// group of one kind makes none. See <see cref="Build"/>.
    /// </summary>
    private const int LeastKinds = 2;

    /// <summary>
    /// How long an indoor survey stands before the stations are looked up again.
    /// </summary>
    private const float CheckEvery = 10f;

    /// <summary>
    /// The names of the benches food is made at, read off the recipes once.
    /// </summary>
    private static HashSet<string> _foodBenches = null;

    /// <summary>
    /// Enough crop in the ground to walk the fields, rather than one stray plant.
    /// </summary>
    private const int LeastPlants = 3;

    /// <summary>
    /// The walk out from the stone toward the frith's edge, a step at a time.
    /// </summary>
    private const float EdgeStep = 2f;
    /// <summary>
    /// The furthest the edge walk goes out from the stone.
    /// </summary>
    private const float EdgeFurthest = 120f;
    /// <summary>
    /// The longest any survey stands before a full rebuild, changed or not.
    /// </summary>
    private const float RebuildEvery = 60f;

    /// <summary>
    /// One survey is kept per stone and trade. CheckedAt is the last look at the stations, BuiltAt
    /// the last full build.
    /// </summary>
    private sealed class Entry
    {
        internal Place Place;
        internal int Signature;
        internal float CheckedAt;
        internal float BuiltAt;
    }

    /// <summary>Says what the Norseman is out working at.</summary>
    internal sealed class Place
    {
        internal SettlerRole Role;
        internal readonly List<Component> Stations = [];
        internal readonly HashSet<string> Kinds = [];
        /// <summary>
        /// The trade's stations in the settlement that are not in the chosen group.
        /// </summary>
        internal readonly List<Component> Outside = [];
        internal readonly List<Cluster> Clusters = [];
        internal Vector3 Centre;
        /// <summary>
        /// How many groups the stations fell into, counting those too small to be a workplace.
        /// </summary>
        internal int Groups;
        /// <summary>
        /// Set where the place is a point with no station, such as the frith's edge.
        /// </summary>
        internal bool HasPoint;
        internal string What = string.Empty;
        /// <summary>The station's instance ids, so <see cref="Has"/> is a set lookup, not a
        /// scan of <see cref="Stations"/> per call.</summary>
        private readonly HashSet<int> _members = [];

        internal void Add(Component station, string kind)
        {
            Stations.Add(station);
            Kinds.Add(kind);
            // The set is keyed by the game object's id, so Has matches any component on the same
            // object.
            _members.Add(station.gameObject.GetInstanceID());
        }

        /// <summary>Is this one of the place's own stations?</summary>
        internal bool Has(Component station)
            => station != null && _members.Contains(station.gameObject.GetInstanceID());
    }

    /// <summary>Stations standing together.</summary>
    internal sealed class Cluster
    {
        internal Vector3 Centre;
        internal readonly List<Component> Stations = [];
        internal readonly HashSet<string> Kinds = [];
    }

    /// <summary>Whether <paramref name="role"/> has a place to be - the cook and the smith,
    /// and the outdoor trades.</summary>
    internal static bool Knows(SettlerRole role) => role switch
    {
        SettlerRole.Cook or SettlerRole.Smith => true,
        _ => IsOutdoor(role)
    };

    /// <summary>The trades worked out of doors - the farmer, the fisherman, and those who
    /// come in at the gate.</summary>
    private static bool IsOutdoor(SettlerRole role) => role switch
    {
        SettlerRole.Farmer or SettlerRole.Fisherman => true,
        _ => ComesInAtTheGate(role)
    };

    /// <summary>The trades that gather - timber, stone, forage, meat.</summary>
    internal static bool ComesInAtTheGate(SettlerRole role) => role switch
    {
        SettlerRole.Lumberjack or SettlerRole.Miner or SettlerRole.Forager => true,
        _ => role == SettlerRole.Hunter
    };

    /// <summary>Names the place they work at, or that they have none.</summary>
    /// <param name="s">Who asks.</param>
    /// <param name="role">The trade.</param>
    /// <param name="centre">The middle of the place.</param>
    /// <param name="stations">Every station of the place still standing.</param>
    internal static bool For(SettlerController s, SettlerRole role, out Vector3 centre,
        out List<Component> stations)
    {
        var place = Of(s, role);
        centre = place != null ? place.Centre : Vector3.zero;
        // Stations burnt or removed since the last build are dropped here.
        stations = place != null
            ? place.Stations.Where(each => each != null).ToList()
            : [];
        return place != null;
    }

    /// <summary>The place this Norseman is out working at - <c>null</c> where it has no
    /// place here, or none of its own is built or still here.</summary>
    internal static Place Of(SettlerController s, SettlerRole role)
    {
        var entry = EntryFor(s, role);
        if (entry == null || entry.Place == null) return null;
        // An empty place means nothing worked out yet - null, like every other "falls back".
        return entry.Place.Stations.Count > 0 || entry.Place.HasPoint ? entry.Place : null;
    }

    /// <summary>Whether <paramref name="station"/> is one of the stations of the
    /// settlement's workplace of <paramref name="role"/>.</summary>
    internal static bool Has(SettlerController s, SettlerRole role, Component station)
    {
        var place = Of(s, role);
        return place != null && place.Has(station);
    }

    /// <summary>What <paramref name="s"/>'s settlement's work of <paramref name="role"/>
    /// is done at, whatever the last survey found - null with no settlement to ask.
    /// </summary>
    internal static Place Survey(SettlerController s, SettlerRole role) => EntryFor(s, role)?.Place;

    /// <summary>Where a cook or smith stands to work - the workplace, or failing one the
    /// best group of his stations there is; false with none.</summary>
    internal static bool Hearth(SettlerController s, SettlerRole role, out Vector3 centre, out string what)
    {
        centre = Vector3.zero;
        what = string.Empty;
        switch (role)
        {
            case SettlerRole.Cook or SettlerRole.Smith:
                // Survey, not Of: Of gives null for a place with no stations, and the groups are
                // still needed below when there is no workplace.
                var place = Survey(s, role);
                if (place == null) return false;
                if (place.Stations.Count > 0)
                {
                    centre = place.Centre;
                    what = "the workplace (" + string.Join(", ", place.Kinds) + ")";
                    return true;
                }

                // No workplace - the best group there is, so the message says what there is.
                var stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
                var here = stone != null ? stone.transform.position : s.Home;
                Cluster best = null;
                var bestScore = 0;
                var bestNear = float.MaxValue;
                foreach (var group in place.Clusters)
                {
                    // Each group is scored as one int holding three keys in falling weight. The
                    // top key is 1 << 20 for a group the trade can work at: every cook group, but
                    // a smith's only with something besides a workbench. Below it is the standing
                    // count shifted up 8 bits, then the kinds capped at 255 so they never reach
                    // the count's bits. A smith's forge and workbench with 3 stations standing
                    // give 1048576 + 768 + 2 = 1049346. The count stays below the top key up to
                    // 4095 stations.
                    var there = group.Stations.Count(each => each != null);
                    if (there == 0) continue;
                    // A group a smith can work at (more than a bare workbench) first, then
                    // its count, then its kinds and its closeness to the stone.
                    var score = (role != SettlerRole.Smith || group.Kinds.Any(each => each != "$piece_workbench")
                            ? 1 << 20
                            : 0)
                        + (there << 8) + Mathf.Min(255, group.Kinds.Count);
                    var near = Utils.DistanceXZ(group.Centre, here);
                    // A group replaces the best only with a higher score, or with the same score
                    // and strictly nearer the stone. On a full tie the first group found stays.
                    if (best != null && (score <= bestScore) && (score != bestScore || near >= bestNear)) continue;
                    best = group;
                    bestScore = score;
                    bestNear = near;
                }

                // Every group had all its stations gone.
                if (best == null) return false;
                centre = best.Centre;
                what = "no workplace; the biggest group: " +
                    $"{best.Stations.Count(each => each != null)} station(s) of " +
                    string.Join(", ", best.Kinds);
                return true;
        }

        return false;
    }

    /// <summary>Where the smelters of his settlement stand.</summary>
    /// <returns>Whether the settlement has a smelter that takes ore - the biggest group of
    /// them standing together, then the one closest to the stone.</returns>
    internal static bool Smelters(SettlerController s, out Vector3 centre, out string what)
    {
        centre = Vector3.zero;
        what = string.Empty;
        if (s == null || !s.IsValidSettler) return false;
        var stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
        var here = stone != null ? stone.transform.position : s.Home;

        var found = new List<Component>();
        foreach (var smelter in SceneObjectCache.Get<Smelter>(1f))
        {
            if (!EatsOre(smelter)) continue;
            if (Ours(s, smelter)) found.Add(smelter);
        }

        // Grouped by standing together, as the workplace is.
        var groups = new List<List<Component>>();
        // This is the same chaining as in Build, but by distance alone. No roof or sightline test
        // applies to smelters.
        while (found.Count > 0)
        {
            var group = new List<Component> { found[0] };
            found.RemoveAt(0);
            for (var i = 0; i < group.Count; i++)
            {
                var at = group[i].transform.position;
                for (var o = found.Count - 1; o >= 0; o--)
                {
                    var there = found[o].transform.position;
                    if (Utils.DistanceXZ(at, there) > Across || Mathf.Abs(at.y - there.y) > Up) continue;
                    group.Add(found[o]);
                    found.RemoveAt(o);
                }
            }
            groups.Add(group);
        }

        List<Component> best = null;
        var bestNear = float.MaxValue;
        foreach (var group in groups)
        {
            var middle = Middle(group.Select(each => each.transform.position));
            var near = Utils.DistanceXZ(middle, here);
            // A larger group wins. At equal size, the group whose middle is horizontally nearer
            // the stone wins.
            if (best != null && (group.Count <= best.Count) &&
                (group.Count != best.Count || near >= bestNear)) continue;
            best = group;
            bestNear = near;
            // Centre is set only when a group becomes the best, so it always matches the group
            // kept.
            centre = middle;
        }

        if (best == null) return false;
        what = $"{best.Count} smelter(s): " + string.Join(", ", best.Select(Describe));
        return true;
    }

    /// <summary>Whether the smelter takes ore at all - any of its conversions starting
    /// from a metal.</summary>
    private static bool EatsOre(Component station)
    {
        // The == null test catches a destroyed Unity object that the type pattern still lets
        // through.
        if (station is not Smelter smith || smith == null || smith.m_conversion == null) return false;
        foreach (var conv in smith.m_conversion)
        {
            var from = conv?.m_from?.m_itemData?.m_shared?.m_name;
            if (!string.IsNullOrEmpty(from) && StockCategories.Of(from) == StockCategories.Kind.Metal)
                return true;
        }
        return false;
    }

    private static Entry EntryFor(SettlerController s, SettlerRole role)
    {
        if (s == null || !s.IsValidSettler || !Knows(role)) return null;
        var stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
        if (stone == null) return null;

        // One entry per stone and trade: the stone's instance id shifted up eight bits, with the
        // role in the low byte. Id 5 and role 3 give 5 * 256 + 3 = 1283.
        var key = ((long)stone.GetInstanceID() << 8) | (int)role;
        var now = Time.time;
        if (IsOutdoor(role))
        {
            // Outdoor places have no signature. They are rebuilt whole once RebuildEvery has
            // passed since the last build.
            if (Cache.TryGetValue(key, out var cached) && now < cached.BuiltAt + RebuildEvery)
                return cached;
            // TryGetValue leaves cached null on a miss. A stale entry is reused and overwritten in
            // place.
            cached ??= new Entry();
            cached.Place = OutdoorPlace(s, stone, role);
            cached.CheckedAt = now;
            cached.BuiltAt = now;
            Cache[key] = cached;
            return cached;
        }

        // For indoor trades, within CheckEvery of the last look the entry is returned as it is.
        // After that the stations are found afresh, and the place is rebuilt only when the
        // signature differs or RebuildEvery has passed since the last build.
        if (Cache.TryGetValue(key, out var entry) && now < entry.CheckedAt + CheckEvery)
            return entry;

        var found = StationsOf(s, role);
        var signature = Signature(found);
        if (entry != null
            && entry.Signature == signature
            && now < entry.BuiltAt + RebuildEvery)
        {
            entry.CheckedAt = now;
            return entry;
        }

        entry ??= new Entry();
        entry.Place = Build(role, found, stone.transform.position);
        entry.Signature = signature;
        entry.CheckedAt = now;
        entry.BuiltAt = now;
        Cache[key] = entry;
        return entry;
    }

    private static int Signature(List<(Component, string)> found)
    {
        // This is a sum of ids, so the order the stations are found in does not change it. Two
        // stations with ids 10 and 20 give 2 * 397 + 30 * 31 = 1724, and the arithmetic wraps on
        // overflow. A station that stays put keeps its id, so a new roof or wall between stations
        // only shows at the next full rebuild.
        var signature = found.Count * 397;
        foreach (var each in found) signature += each.Item1.gameObject.GetInstanceID() * 31;
        return signature;
    }

    /// <summary>The trade's benches in the settlement, found fresh.</summary>
    private static List<(Component, string)> StationsOf(SettlerController s, SettlerRole role)
    {
        var found = new List<(Component, string)>();
        void Consider(Component station)
        {
            var kind = KindOf(role, station);
            if (kind != null && Ours(s, station)) found.Add((station, kind));
        }

        if (role == SettlerRole.Cook)
        {
            foreach (var station in SceneObjectCache.Get<CookingStation>(1f)) Consider(station);
            // A fermenter is no CraftingStation, so the station list never holds one.
            foreach (var fermenter in SceneObjectCache.GetOnPieces<Fermenter>(CheckEvery))
                if (fermenter != null) Consider(fermenter);
        }

        // Every crafting station is offered for both trades; KindOf decides which trade, if any,
        // it belongs to.
        foreach (var station in CraftingStation.m_allStations) Consider(station);
        return found;
    }

    /// <summary>One of his settlement's own stations - standing, placed by a player,
    /// within the settlement's area, and not marked off.</summary>
    private static bool Ours(SettlerController s, Component station)
    {
        if (station == null || !station.gameObject.activeInHierarchy ||
            SettlementMarks.StationOff(station) ||
            !s.InSettlementArea(station.transform.position)) return false;
        // The view and the piece are looked for on the station's object and its parents. Without a
        // valid network view, or if not placed by a player, the station is not the settlement's.
        var nview = station.GetComponentInParent<ZNetView>();
        var piece = station.GetComponentInParent<Piece>();
        return nview != null && nview.IsValid() && piece != null && piece.IsPlacedByPlayer();
    }

    /// <summary>What <paramref name="station"/> counts as for <paramref name="role"/> -
    /// <c>null</c> where it is none of that trade's.</summary>
    internal static string KindOf(SettlerRole role, Component station)
    {
        switch (role)
        {
            case SettlerRole.Cook:
                if (station is CookingStation cooking)
                    return !cooking.m_requireFire ? Utils.GetPrefabName(cooking.gameObject) : "cooking station";
                if (station is Fermenter fermenter)
                    return Utils.GetPrefabName(fermenter.gameObject);
                if (station is CraftingStation kitchen)
                    return KitchenBench(kitchen) ? kitchen.m_name : null;
                return null;
            case SettlerRole.Smith:
                if (station is CraftingStation bench)
                    return !KitchenBench(bench) ? bench.m_name : null;
                return null;
            default:
                return null;
        }
    }

    /// <summary>Whether food is made at the bench - read off the recipes once they are
    /// loaded, the cauldron and the prep table until then.</summary>
    private static bool KitchenBench(CraftingStation station)
    {
        if (_foodBenches == null)
        {
            // Until the recipes are loaded, the answer comes from two fixed names and nothing is
            // stored. The set is built on the first call after loading and kept from then on.
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null ||
                ObjectDB.instance.m_recipes.Count == 0)
                return station.m_name == "$piece_cauldron" || station.m_name == "$piece_preptable";

            _foodBenches = new HashSet<string>();
            foreach (var recipe in ObjectDB.instance.m_recipes)
            {
                var shared = recipe != null ? recipe.m_item?.m_itemData?.m_shared : null;
                if (shared == null || recipe.m_craftingStation == null) continue;
                var food = shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable &&
                    (shared.m_food > 0f || shared.m_foodStamina > 0f || shared.m_foodEitr > 0f);
                // A recipe making FishRaw marks its bench as a kitchen, whatever its food values.
                if (food || recipe.m_item.gameObject.name == "FishRaw")
                    _foodBenches.Add(recipe.m_craftingStation.m_name);
            }
        }

        return _foodBenches.Contains(station.m_name);
    }

    /// <summary>
    /// Puts the found stations into groups, and picks the group that is the workplace.
    /// </summary>
    /// <param name="role">The trade.</param>
    /// <param name="found">The settlement's own stations of that trade, with what each
    /// counts as.</param>
    /// <param name="stone">Where the settlement is, to judge which group is the workplace.
    /// </param>
    /// <remarks>
    /// <para>A group is stations standing within <see cref="Across"/> and
    /// <see cref="Up"/> of one another, close together under a roof or with a clear
    /// sightline between them. A group of fewer than <see cref="LeastKinds"/> kinds is no
    /// workplace.</para>
    /// <para>Of the groups left, the one with the most kinds, then the most stations, then
    /// closest to the settlement's stone. For a smith, where the settlement has a forge,
    /// only a group with a forge in it (<see cref="IsForge"/>) counts.</para>
    /// </remarks>
    private static Place Build(SettlerRole role, List<(Component, string)> found, Vector3 stone)
    {
        // The stations themselves - a sightline that only hits one of them, or a station
        // extension, is still clear.
        var all = found.Select(each => each.Item1.transform).ToList();

        // The pair must first be within Across and Up of each other. Only then can the roof
        // shortcut or a sightline join them.
        bool NearOk(Vector3 a, Vector3 b)
        {
            // Too far across, or a whole storey up - another build, not this one.
            if (Utils.DistanceXZ(a, b) > Across || Mathf.Abs(a.y - b.y) > Up) return false;
            // Close together on about one floor, both under a roof.
            if (Utils.DistanceXZ(a, b) <= CloseBy && Mathf.Abs(a.y - b.y) <= 1.5f &&
                SettlerLodging.UnderRoof(a + Vector3.up) && SettlerLodging.UnderRoof(b + Vector3.up)) return true;
            // Otherwise any one clear sightline at a body height will do.
            foreach (var height in SightHeights)
            {
                // One clear height is enough; the pair stays apart only when every height is
                // blocked.
                if (SettlerLodging.NothingBuiltBetween(a + Vector3.up * height, b + Vector3.up * height,
                        hit => { foreach (var each in all) if (hit.transform.IsChildOf(each)) return true; return hit.GetComponentInParent<StationExtension>() != null; })) return true;
            }
            return false;
        }

        var pending = Enumerable.Range(0, found.Count).ToList();
        var cluster = new List<List<int>>();
        // Every station pulled into a group is itself checked against the rest, so chains join. A
        // standing 10 m from B and B 10 m from C make one group, though A and C are 20 m apart.
        while (pending.Count > 0)
        {
            var group = new List<int> { pending[0] };
            pending.RemoveAt(0);
            for (var i = 0; i < group.Count; i++)
            {
                var at = found[group[i]].Item1.transform.position;
                // The loop walks backward so that RemoveAt does not skip the next pending index.
                for (var o = pending.Count - 1; o >= 0; o--)
                {
                    if (!NearOk(at, found[pending[o]].Item1.transform.position)) continue;
                    group.Add(pending[o]);
                    pending.RemoveAt(o);
                }
            }

            cluster.Add(group);
        }

        // Groups counts every group, including those too small to be a workplace, so the report
        // can say how many there were.
        var place = new Place { Role = role, Groups = cluster.Count };
        foreach (var clustered in cluster)
        {
            var center = new Cluster();
            foreach (var index in clustered)
            {
                center.Stations.Add(found[index].Item1);
                center.Kinds.Add(found[index].Item2);
            }

            center.Centre = Middle(center.Stations.Select(each => each.transform.position));
            place.Clusters.Add(center);
        }

        List<int> best = null;
        var bestScore = 0;
        var bestOnAnvil = false;
        var bestNear = float.MaxValue;
        var smith = role == SettlerRole.Smith &&
            found.Any(each => IsForge(each.Item2));

        foreach (var group in cluster)
        {
            var score = group.Select(i => found[i].Item2).Distinct().Count();
            var onAnvil = smith && group.Any(i => IsForge(found[i].Item2));
            // For a smith, when any forge stands in the settlement, only groups holding a forge
            // are kept and LeastKinds does not apply, so a lone forge makes a workplace. Every
            // other case needs LeastKinds distinct kinds.
            if (smith ? !onAnvil : score < LeastKinds) continue;
            var near = Utils.DistanceXZ(Middle(group.Select(i => found[i].Item1.transform.position)),
                stone);
            // Groups are ranked by distinct kinds, then by number of stations, then by how near
            // the group's middle is to the stone. On a full tie the first group found keeps its
            // place.
            if (best != null && (!onAnvil || bestOnAnvil))
            {
                var better = score > bestScore ||
                    (score == bestScore && (group.Count > best.Count ||
                        (group.Count == best.Count && near < bestNear)));
                if (!better) continue;
            }

            best = group;
            bestScore = score;
            bestOnAnvil = onAnvil;
            bestNear = near;
        }

        // The stations of the group kept are the workplace; all others are outside it.
        for (var i = 0; i < found.Count; i++)
        {
            if (best != null && best.Contains(i)) place.Add(found[i].Item1, found[i].Item2);
            else place.Outside.Add(found[i].Item1);
        }

        // With no group chosen, Centre stays at zero and Stations stays empty, so Of gives null.
        if (best != null)
            place.Centre = Middle(place.Stations.Select(each => each.transform.position));
        return place;
    }

    /// <summary>Whether the kind of station is a forge.</summary>
    private static bool IsForge(string kind)
        => kind != null && kind.IndexOf("forge", System.StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Where a worker of a trade that lives outdoors stands to work - possibly an empty
    /// place (the caller decides what an empty place does).
    /// </summary>
    private static Place OutdoorPlace(SettlerController s, Frithstone stone, SettlerRole role)
    {
        var place = new Place { Role = role };
        if (role == SettlerRole.Farmer) Fields(s, stone, place);
        else if (role == SettlerRole.Fisherman) Dock(s, stone, place);
        else Gate(stone, [role], place);
        return place;
    }

    /// <summary>Where a worker coming in from <paramref name="s"/>'s frith works - at its
    /// gateways, or out at its edge. <c>null</c> with no frith, or one none of whose land
    /// is worked.</summary>
    internal static Place GateOf(SettlerController s) => GateOf(s, null);

    /// <summary>Where <paramref name="s"/> comes in, judged from where he works.</summary>
    /// <remarks>Uncached when <paramref name="workedAt"/> is given - a position that
    /// changes with every walk.</remarks>
    internal static Place GateOf(SettlerController s, Vector3? workedAt)
    {
        if (s == null || !s.IsValidSettler) return null;
        var stone = Frithstone.FindFor(s.Home, s.SettlementOwnerId);
        if (stone == null) return null;

        // A given work position changes with every walk, so this result is never cached.
        if (workedAt.HasValue)
        {
            var here = new Place { Role = SettlerRole.Idle };
            Gate(stone, [SettlerRole.Lumberjack, SettlerRole.Miner, SettlerRole.Forager,
                SettlerRole.Hunter], here, workedAt);
            return here.Stations.Count > 0 || here.HasPoint ? here : null;
        }

        // The low byte 0xFF keeps the frith's shared gateway entry apart from the per-trade
        // entries, as long as no role has that value.
        var key = ((long)stone.GetInstanceID() << 8) | 0xFFL;
        var now = Time.time;
        if (!Cache.TryGetValue(key, out var entry) || now >= entry.BuiltAt + RebuildEvery)
        {
            entry ??= new Entry();
            entry.Place = new Place { Role = SettlerRole.Idle };
            Gate(stone, [SettlerRole.Lumberjack, SettlerRole.Miner, SettlerRole.Forager,
                SettlerRole.Hunter], entry.Place);
            entry.CheckedAt = now;
            entry.BuiltAt = now;
            Cache[key] = entry;
        }

        var gate = entry.Place;
        return gate.Stations.Count > 0 || gate.HasPoint ? gate : null;
    }

    private static void Fields(SettlerController s, Frithstone stone, Place place)
    {
        foreach (var marker in FarmMarker.MarkersFor(stone.transform.position, stone.OwnerId))
            place.Add(marker, "farm stake");
        if (place.Stations.Count > 0)
        {
            place.What = "farm stakes";
            place.Centre = Middle(place.Stations.Select(each => each.transform.position));
            return;
        }

        // No stakes - the planted ground, when there are a few plants rather than one stray.
        var planted = new List<Component>();
        foreach (var plant in SceneObjectCache.Get<Plant>(1f))
        {
            if (plant == null || !plant.gameObject.activeInHierarchy) continue;
            if (!s.InSettlementArea(plant.transform.position)) continue;
            var piece = plant.GetComponent<Piece>();
            // A plant with no Piece still counts. Only a piece not placed by a player is left out.
            if (piece != null && !piece.IsPlacedByPlayer()) continue;
            planted.Add(plant);
        }

        // With fewer than LeastPlants plants the place stays empty, so Of gives null for the
        // farmer.
        if (planted.Count < LeastPlants) return;
        foreach (var each in planted) place.Add(each, "planted");
        place.What = "planted ground";
        place.Centre = Middle(place.Stations.Select(each => each.transform.position));
    }

    /// <summary>
    /// The settlement's jetty - the player-built piece nearest the stone that stands in
    /// deep enough water - or else the trade chest nearest the stone. Only while the
    /// settlement has a fisherman.
    /// </summary>
    private static void Dock(SettlerController s, Frithstone stone, Place place)
    {
        var ashore = stone.transform.position;
        var fisher = false;
        foreach (var each in SettlerController.Instances)
        {
            if (each == null || !each.IsValidSettler || each.Role != SettlerRole.Fisherman) continue;
            if (!stone.HomesResident(each.HomePosition, each.OwnerId)) continue;
            fisher = true;
            break;
        }

        if (fisher)
        {
            // The search reaches the configured work radius (30 without a config) plus 40.
            var reach = InnConfig.WorkRadius != null ? InnConfig.WorkRadius.Value : 30f;
            Piece best = null;
            var bestNear = float.MaxValue;
            foreach (var piece in SceneObjectCache.Get<Piece>(1f))
            {
                if (piece == null || !piece.gameObject.activeInHierarchy) continue;
                var at = piece.transform.position;
                var near = Utils.DistanceXZ(at, ashore);
                // A piece no nearer than the best so far is dropped before the costlier area,
                // owner and depth checks, so the piece kept is the nearest that passes them all.
                if (near > reach + 40f || near >= bestNear) continue;
                if (!s.InSettlementArea(at) || !piece.IsPlacedByPlayer()) continue;
                // A piece counts as the jetty only where the water under it is at least 1.8 deep.
                if (ShipHelm.WaterDepth(at) < 1.8f) continue;
                best = piece;
                bestNear = near;
            }

            if (best != null)
            {
                place.Add(best, "jetty");
                place.Centre = best.transform.position;
                place.What = "the settlement's jetty";
                return;
            }
        }

        if (!fisher) return;
        Container chest = null;
        var bestDist = float.MaxValue;
        foreach (var each in Innangard.Trade.TradeChest.Of(stone))
        {
            // This uses the full 3D distance, height included, unlike the horizontal distances
            // used elsewhere.
            var dist = Vector3.Distance(each.transform.position, ashore);
            if (dist < bestDist)
            {
                chest = each;
                bestDist = dist;
            }
        }

        if (chest == null) return;
        place.Add(chest, "trade chest");
        place.Centre = chest.transform.position;
        place.What = "the trade chest";
    }

    /// <param name="workedAt">Where this one stands working - only meaningful asking one
    /// worker's place; <c>null</c> asks the frith as a whole.</param>
    private static void Gate(Frithstone stone, SettlerRole[] roles, Place place,
        Vector3? workedAt = null)
    {
        var ashore = stone.transform.position;
        // The middle of where these trades work.
        var any = WorkMiddle(stone, roles, workedAt, out var middle);

        var gates = new List<Door>();
        var gateways = stone.Gateways;
        if (gateways != null && gateways.Configured)
        {
            // A door counts only when its network view is valid and its id is among the gateways'
            // saved ids.
            var saved = new HashSet<ZDOID>(gateways.SavedIds);
            foreach (var each in gateways.Doors)
            {
                var view = each != null ? each.m_nview : null;
                if (view != null && view.IsValid() && saved.Contains(view.GetZDO().m_uid))
                    gates.Add(each);
            }
        }
        if (gates.Count > 0)
        {
            // With no work points to measure from, the first gateway is used.
            var gate = gates[0];
            if (any)
            {
                var nearest = float.MaxValue;
                foreach (var each in gates)
                {
                    var dist = Utils.DistanceXZ(each.transform.position, middle);
                    if (dist >= nearest) continue;
                    gate = each;
                    nearest = dist;
                }
            }

            place.Add(gate, "gateway");
            place.Centre = gate.transform.position;
            place.What = "a gateway";
            return;
        }

        // Nothing is placed when no work is known, or when its middle already lies inside the
        // frith. The test uses the same 18 as every coverage test here.
        if (!any || stone.CoversPoint(middle, 18f)) return;

        // No gateway: the work comes in at the frith's edge, toward where it is done -
        // walked out from the stone a step at a time while the fence still covers it.
        var ray = middle - ashore;
        ray.y = 0f;
        // Less than 1 m from the stone horizontally there is no direction to walk in.
        if (ray.sqrMagnitude < 1f) return;
        ray.Normalize();

        // at ends on the last covered step. Cover out to 37 m gives 36 m. If the first step at 2 m
        // is already outside, at stays at the stone; if every step is covered, it stops at
        // EdgeFurthest, 120 m.
        var at = ashore;
        for (var d = EdgeStep; d <= EdgeFurthest; d += EdgeStep)
        {
            var test = ashore + ray * d;
            if (!stone.CoversPoint(test, 18f)) break;
            at = test;
        }

        // Put down on the ground.
        if (ZoneSystem.instance != null) at.y = ZoneSystem.instance.GetGroundHeight(at);
        place.Centre = at;
        place.HasPoint = true;
        place.What = "the frith's edge";
    }

    /// <summary>Where these trades work - the middle of their claimed areas (not
    /// forbidden), else where this one works, else where the trades' residents stand
    /// outside the frith's fence.
    /// </summary>
    private static bool WorkMiddle(Frithstone stone, SettlerRole[] roles, Vector3? workedAt,
        out Vector3 middle)
    {
        var points = new List<Vector3>();
        foreach (var area in SettlementAreas.All(stone))
        {
            // Forbidden areas and Idle ones are skipped. An area counts once, however many of the
            // trades it applies to.
            if (area.Forbidden || area.Role == (int)SettlerRole.Idle) continue;
            foreach (var role in roles)
            {
                if (!area.AppliesTo(role)) continue;
                points.Add(area.Center);
                break;
            }
        }

        // The fallbacks run in order: claimed areas, then the given work position, then residents
        // outside the fence.
        if (points.Count == 0 && workedAt.HasValue) points.Add(workedAt.Value);
        if (points.Count == 0)
            // No claimed area - the trades' own residents standing outside the fence.
            foreach (var each in SettlerController.Instances)
            {
                if (each == null || !each.IsValidSettler) continue;
                if (Array.IndexOf(roles, each.Role) < 0) continue;
                if (!stone.HomesResident(each.HomePosition, each.OwnerId)) continue;
                if (stone.CoversPoint(each.Position, 18f)) continue;
                points.Add(each.Position);
            }

        middle = Middle(points);
        return points.Count > 0;
    }

    private static Vector3 Middle(IEnumerable<Vector3> points)
    {
        var total = Vector3.zero;
        var count = 0;
        foreach (var each in points)
        {
            total += each;
            count++;
        }

        // No points gives zero; callers check their own count before trusting it.
        return count > 0 ? total / count : Vector3.zero;
    }

    /// <summary>Names the workplace and its stations - what people read for "they can't
    /// find a hearth".</summary>
    internal static List<string> Report(SettlerController s, SettlerRole role, string name)
    {
        var lines = new List<string>();
        var place = Survey(s, role);
        if (place == null)
        {
            lines.Add(name + ": not worked out (no settlement stone found for " + (s?.PanelName ?? "-") + ")");
            return lines;
        }

        // Every station of the trade in the settlement, chosen or not.
        var seen = place.Stations.Count + place.Outside.Count;
        if (place.Stations.Count == 0)
        {
            lines.Add(
                $"{name}: none - {seen} station(s) in {place.Groups} group(s), none of them with {LeastKinds} kinds together " +
                $"(within {Across:0} m across and {Up:0} m up, nothing built between); the nearest free one is used");
        }
        else
        {
            lines.Add(
                $"{name}: around {place.Centre.x:0},{place.Centre.z:0} - {place.Stations.Count} station(s) of {place.Kinds.Count} kind(s): " +
                string.Join(", ", place.Stations.Where(each => each != null).Select(Describe)) +
                $"; {place.Groups} group(s) in all; its stations are used first, one outside only when none of its own can do the work");
        }

        if (place.Outside.Count > 0)
            lines.Add("  outside it: " + string.Join(", ", place.Outside.Where(each => each != null).Select(Describe)));
        return lines;
    }

    /// <summary>Names a station - what it is, and where.</summary>
    internal static string Describe(Component station)
    {
        var at = station.transform.position;
        return Utils.GetPrefabName(station.gameObject) + $" at {at.x:0},{at.z:0}";
    }

    /// <summary>The heights above the stations a sightline between them is tried at.</summary>
    private static readonly float[] SightHeights = { 1f, 1.7f };
    /// <summary>
    /// Entries are only added or overwritten: one per stone and trade, plus one gateway entry per
    /// stone.
    /// </summary>
    private static readonly Dictionary<long, Entry> Cache = [];

}
