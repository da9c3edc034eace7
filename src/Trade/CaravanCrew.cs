using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade;

/// <summary>The hands a caravan walks with.
///
/// Settlers of the sending settlement who can be spared walk a load along the route and go back to
/// being what they were when the caravan is done. A guard or a cook never goes, and neither does
/// anyone an operator has kept home.
///
/// The men mark the caravan they leave with. That mark lives on the settler, never on the caravan,
/// and keeps them in the caravan's line, so the goods arrive where the men do.</summary>
internal static class CaravanCrew
{
    /// <summary>Metres between two men walking the same line.</summary>
    internal const float Spacing = 2.2f;

    /// <summary>How long a carry waits before someone moves the crew again.</summary>
    private const float BetweenCarries = 10f;

    /// <summary>How many hands a load takes, in this settlement's own character: a poor one sends no
    /// more men than it can spare, a prosperous one sends that handful. Taken from the ledger.</summary>
    private static int Most(Frithstone stone) => SettlementTier.CaravanCrew(SettlementTier.Of(stone.LedgerZdo));

    /// <summary>Whether an operator has told this settlement's caravans to do without a living crew.
    /// They still run - goods walk the line, the barrel opens - but nobody leaves home for it.</summary>
    internal static bool Excluded(ZDO? zdo) => zdo != null && zdo.IsValid() && zdo.GetBool("inn_no_caravan", false);

    /// <summary>
    /// A missing or invalid settler has no record and so is never excluded.
    /// </summary>
    internal static bool Excluded(SettlerController settler) => Excluded(settler != null && settler.Valid ? settler.GetComponent<ZNetView>()?.GetZDO() : null);

    /// <summary>The caravan a settler belongs to, none if they walk no load. The one test anything
    /// asks, so a run that ended leaves nobody claiming it. A mark whose route the world no longer
    /// knows is mended on the way - see <see cref="Heal"/>.</summary>
    internal static ZDOID Of(SettlerController settler)
    {
        ZDO? zdo = settler != null && settler.Valid ? settler.GetComponent<ZNetView>()?.GetZDO() : null;
        if (zdo == null) return ZDOID.None;
        return Heal(zdo);
    }

    /// <summary>The string a route is remembered by: its two ends' codes, empty when either is
    /// missing.</summary>
    internal static string KeyOf(TradeRoute.Record route) =>
        route != null && !string.IsNullOrEmpty(route.FromCode) && !string.IsNullOrEmpty(route.ToCode) ? route.FromCode + ">" + route.ToCode : string.Empty;

    internal static ZDOID Heal(ZDO person)
    {
        ZDOID mark = person.GetZDOID("inn_caravan_of");
        if (mark == ZDOID.None) return mark;
        // A voyage crew keeps its mark even when the route is unknown.
        if (person.GetLong("inn_crew_voyage", 0L) != 0L) return mark;   // a crew on a voyage is left alone
        if (TradeRoute.ById(mark) != null) return mark;                 // the route still stands

        // The mark names a route the world no longer knows. Find it again by the key the settler
        // remembers, or, without one, by a running caravan with an end beside the settler's home.
        string heading = person.GetString("inn_caravan_of_key", string.Empty);
        Caravan.Lane lane = (Caravan.Lane)person.GetInt("inn_caravan_lane", 0);
        // With no home stored, the settler's current position stands in for it.
        Vector3 home = person.GetVec3("inn_home", person.GetPosition());

        // With a remembered key only that key matches. Without one, any caravan already running in
        // this lane whose start or end lies within 6 m of the settler's home counts.
        bool IsCarryFor(TradeRoute.Record? r) =>
            r != null && (heading.Length > 0 ? KeyOf(r) == heading : Caravan.PhaseOf(r, lane) != Caravan.Phase.None && (Utils.DistanceXZ(home, r.FromWhere) <= 6f || Utils.DistanceXZ(home, r.ToWhere) <= 6f));

        TradeRoute.Record? far = null;
        int hits = 0;
        foreach (TradeRoute.Record r in TradeRoute.All())
            if (IsCarryFor(r)) { far = r; hits++; }

        // Exactly one caravan can be meant. None, or two or more, and the mark is left as it is.
        if (hits != 1 || !Ownership.TakeAbandoned(person)) return mark;

        // hits is exactly 1 here, so far was set in the loop above.
        person.Set("inn_caravan_of", far!.Id);
        // The key is stored again so a later load can find this route again.
        person.Set("inn_caravan_of_key", KeyOf(far));
        Diagnostics.Log($"Innangard[caravan]: mended a crew mark from {mark} to route {far.Id} ({KeyOf(far)}) after a world load");
        return far.Id;
    }

    /// <summary>The crew that have picked up their share in one lane of a route's caravan.</summary>
    internal static List<SettlerController> With(ZDOID routeId, Caravan.Lane lane)
    {
        List<SettlerController> crew = new List<SettlerController>();
        if (routeId == ZDOID.None) return crew;
        foreach (SettlerController settler in SettlerController.Instances)
            if (settler != null && settler.IsValidSettler && Of(settler) == routeId && settler.CaravanLane == lane) crew.Add(settler);
        // The sort gives a fixed order whatever order Instances holds, so each man keeps the same
        // place in the line from one call to the next.
        crew.Sort((one, other) => one.PersistentId.GetHashCode().CompareTo(other.PersistentId.GetHashCode()));
        return crew;
    }

    /// <summary>Marks the settlers of this settlement who can be spared to walk a load: never a guard
    /// or a cook, nobody already on the road or marked for another caravan, nobody an operator kept
    /// home. Those who keep the house go last, the nearest first, up to this settlement's crew size.</summary>
    internal static int Muster(Frithstone stone, ZDOID routeId, Caravan.Lane lane)
    {
        if (stone == null || routeId == ZDOID.None) return 0;

        List<SettlerController> candidates = new List<SettlerController>();
        foreach (SettlerController settler in stone.Residents())
        {
            // Of also mends a stale mark, so someone already on a caravan is skipped even after a
            // load.
            if (settler == null || !settler.IsValidSettler || Of(settler) != ZDOID.None) continue;
            if (settler.RoadCrewOf != 0) continue;                      // already sent on the road, by token
            if (settler.CurrentRole is SettlerRole.Follower or SettlerRole.Guard or SettlerRole.Cook) continue;
            if (Excluded(settler)) continue;
            candidates.Add(settler);
        }
        Vector3 at = stone.transform.position;
        candidates.Sort((one, other) =>
        {
            // Settlers who keep the house sort after everyone else. Within each group the nearest
            // to the stone goes first.
            int home = KeptHome(one.CurrentRole).CompareTo(KeptHome(other.CurrentRole));
            return home == 0
                ? Utils.DistanceXZ(at, one.Position).CompareTo(Utils.DistanceXZ(at, other.Position))
                : home;
        });

        int marked = 0;
        foreach (SettlerController settler in candidates)
        {
            if (marked >= Most(stone)) break;
            settler.CaravanLane = lane;
            settler.CaravanOf = routeId;
            // The property is read back because setting it may not take. Only a settler who really
            // holds the mark counts against the crew size.
            if (settler.CaravanOf == routeId) marked++;
        }
        Diagnostics.Log($"Innangard[caravan]: {marked} settler(s) went with the load on route {routeId} in the {lane} lane ({candidates.Count} were free)");
        return marked;
    }

    /// <summary>Those who keep the house go last.</summary>
    private static int KeptHome(SettlerRole role) => role is SettlerRole.Caretaker or SettlerRole.Smith or SettlerRole.Builder ? 1 : 0;

    /// <summary>The same muster, for a settlement nobody is watching, against the men's own records
    /// instead of managed settlers. Who is free is decided the same way: a follower, a guard or a
    /// cook stays, as does anyone respawning, away, wounded, kept home, already marked or already on
    /// the road; of the rest within reach of the stone the nearest go, house keepers last.</summary>
    internal static int MusterUnloaded(ZDOID from, ZDOID routeId, Caravan.Lane lane)
    {
        FrithstoneRegistry.Record? stone = FrithstoneRegistry.Find(from);
        ZDO? ledger = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(from) : null;
        if (stone == null || ledger == null || routeId == ZDOID.None) return 0;

        int most = SettlementTier.CaravanCrew(SettlementTier.Of(ledger));
        // Only people within 150 m of the stone, measured flat, can be mustered.
        const float Nearby = 150f;
        List<(ZDO Record, float Score)> candidates = new List<(ZDO, float)>();
        foreach (ZDO person in Utangard.PeopleOf(stone))
        {
            if (person == null || !person.IsValid()) continue;
            SettlerRole role = (SettlerRole)person.GetInt("inn_role", 0);
            if (role is SettlerRole.Follower or SettlerRole.Guard or SettlerRole.Cook) continue;
            if (person.GetBool("inn_respawning", false)) continue;
            if (person.GetInt("inn_away_kind", 0) != 0) continue;                    // on some other errand
            if (Utangard.Wounded(person) || Excluded(person)) continue;            // a man bleeding out walks no load
            if (person.GetZDOID("inn_caravan_of") != ZDOID.None) continue;         // marked on another caravan
            if (person.GetLong("inn_road_crew", 0L) != 0L) continue;               // sent on the road, by token
            if (person.GetLong("inn_crew_voyage", 0L) != 0L) continue;             // with a voyage already
            float distance = Utils.DistanceXZ(person.GetPosition(), stone.Position);
            if (distance > Nearby) continue;
            // A house keeper gets 10000 added to the score. Reach is at most 150 m, so a smith at
            // 5 m (10005) still sorts after a hauler at 140 m.
            candidates.Add((person, distance + 10000f * KeptHome(role)));
        }
        candidates.Sort((one, other) => one.Score.CompareTo(other.Score));

        int marked = 0;
        foreach (var (person, _) in candidates)
        {
            if (marked >= most) break;
            // If a record can't be taken, that person is skipped without being counted, so the
            // next candidate takes the place.
            if (!Ownership.TakeAbandoned(person)) continue;
            person.Set("inn_caravan_lane", (int)lane);
            person.Set("inn_caravan_of", routeId);
            // If the route can't be found, this stores an empty key, and Heal then falls back to
            // searching by the settler's home.
            person.Set("inn_caravan_of_key", KeyOf(TradeRoute.ById(routeId)));
            marked++;
        }
        Diagnostics.Log($"Innangard[caravan]: {marked} settler(s) of {stone.Name} went with the load on route {routeId} in the {lane} lane, chosen from their records ({candidates.Count} were free)");
        return marked;
    }

    /// <summary>Releases every settler still marked for a caravan and puts them back, standing
    /// beside <paramref name="home"/>.</summary>
    internal static void Disband(ZDOID routeId, Caravan.Lane? lane, Vector3 home)
    {
        if (routeId == ZDOID.None || ZDOMan.instance == null) return;
        int placed = 0;
        foreach (ZDO zdo in ZdoScan.AllNow("Innangard_Settler", BetweenCarries))
        {
            // Heal is used so that marks left stale by a world load still match this route.
            if (Heal(zdo) != routeId) continue;
            if (lane.HasValue && zdo.GetInt("inn_caravan_lane", 0) != (int)lane.Value) continue;
            if (!Ownership.TakeAbandoned(zdo)) continue;
            // Only the mark is cleared. The lane and key are left behind, but Heal ignores them
            // once the mark is None.
            zdo.Set("inn_caravan_of", ZDOID.None);

            // placed only counts released settlers, so each one gets its own point on the spiral.
            Vector3 point = Beside(home, placed++);
            GameObject? instance = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
            SettlerController? settler = instance != null ? instance.GetComponent<SettlerController>() : null;
            // A loaded settler is moved through its follower and lifted 0.35 m. An unloaded one
            // only has its record moved.
            if (settler != null && settler.Valid) settler.Follower.PlaceFollowerAt(point + Vector3.up * 0.35f);
            else zdo.SetPosition(point);
        }
        Diagnostics.Log($"Innangard[caravan]: the crew of route {routeId} " + (lane.HasValue ? $"({lane.Value} lane) " : string.Empty) + "is home");
    }

    /// <summary>When each route's crew in each lane may next be carried along its line.</summary>
    private static readonly Dictionary<(ZDOID, int), float> _nextCarryOf = new Dictionary<(ZDOID, int), float>();

    /// <summary>Keeps a lane's crew together on the move. A settler loaded nearby is walking and only
    /// holds a place in the line; one nobody has loaded is moved to its place behind the caravan.</summary>
    internal static void Carry(TradeRoute.Record route, Caravan.Lane lane, float progress, bool fromLineStart)
    {
        if (route == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
        // There is one timer per route and lane.
        // The timer is reset before the scan, so a scan that finds nobody still waits 10 s.
        (ZDOID, int) carryKey = (route.Id, (int)lane);
        if (_nextCarryOf.TryGetValue(carryKey, out float nextCarry) && Time.time < nextCarry) return;
        _nextCarryOf[carryKey] = Time.time + BetweenCarries;

        int place = 0, carried = 0, walking = 0;
        foreach (ZDO zdo in ZdoScan.All("Innangard_Settler", BetweenCarries))
        {
            if (Heal(zdo) != route.Id) continue;
            if (zdo.GetInt("inn_caravan_lane", 0) != (int)lane) continue;

            // A man who is loaded is walking: just keep the place claimed so a carried one lands
            // behind him rather than on top of him.
            if (ZNetScene.instance.FindInstance(zdo.m_uid) != null) { walking++; place++; continue; }

            // A record that can't be taken doesn't use up its place, so the next carried man takes
            // that place.
            if (!Ownership.TakeAbandoned(zdo)) continue;
            zdo.SetPosition(PlaceInLine(route, progress, fromLineStart, place++));
            carried++;
        }
        Diagnostics.Log($"Innangard[caravan]: crew of route {route.Id} {lane} lane: {walking} on their feet, {carried} carried along the line");
    }

    /// <summary>A place along the line for the <paramref name="place"/>'th walker, the caravan at
    /// <paramref name="progress"/> metres in along it.</summary>
    internal static Vector3 PlaceInLine(TradeRoute.Record route, float progress, bool fromLineStart, int place)
    {
        // Each place stands Spacing metres further back. Anyone who would fall behind the start
        // stays at it: at progress 5, place 1 stands at 2.8 m and place 3 at 0 m.
        float distance = Mathf.Max(0f, progress - place * Spacing);
        // Going the other way, the distance is measured back from the far end.
        return At(route, fromLineStart ? distance : route.Length - distance);
    }

    /// <summary>The point a given distance along a route stands on.</summary>
    internal static Vector3 At(TradeRoute.Record route, float distance)
    {
        // A route with no points gives the world origin.
        if (route == null || route.Points.Count == 0) return Vector3.zero;
        if (route.Points.Count == 1) return route.Points[0];
        float left = Mathf.Clamp(distance, 0f, route.Length);
        for (int i = 1; i < route.Points.Count; i++)
        {
            float stretch = Vector3.Distance(route.Points[i - 1], route.Points[i]);
            // The last stretch takes whatever is left over, so rounding between Length and the
            // summed stretches can't run off the end.
            if (left <= stretch || i == route.Points.Count - 1)
            {
                // A stretch shorter than 1 cm returns its first point instead of dividing by
                // nearly zero.
                float part = stretch > 0.01f ? Mathf.Clamp01(left / stretch) : 0f;
                return Vector3.Lerp(route.Points[i - 1], route.Points[i], part);
            }
            left -= stretch;
        }
        return route.Points[route.Points.Count - 1];
    }

    /// <summary>Where a settler stands when the route is done with them: on a widening spiral around
    /// <paramref name="home"/>, so no two land on the same spot.</summary>
    private static Vector3 Beside(Vector3 home, int place)
    {
        // Each place turns 2.4 rad (about 137.5°) and moves out 0.6 m. Place 0 stands 2.5 m from
        // home, and place 1 stands 3.1 m away.
        float angle = place * 2.4f;
        return home + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (2.5f + place * 0.6f);
    }
}
