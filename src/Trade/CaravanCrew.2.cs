using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Who is with a caravan on its way.
    ///
    /// A few settlers are sent WITH a caravan: they walk along its line with it
    /// while it is out and are sent home when it is called off or comes back.
    /// While one is with a caravan it is not picked for another one.
    /// </summary>
    internal static class CaravanCrew
    {
        /// <summary>How many settlers go with one caravan at most — small ones take
        /// what they are given, bigger ones send this many along, so a line is not
        /// carried by a town's entire population at once.</summary>
        private const int Most = 3;

        /// <summary>Spacing between a crew that is following rather than leading, so
        /// they do not stand on top of each other or the cart.</summary>
        private const float Spacing = 2.2f;

        /// <summary>How often a crew's position is rewritten — they only walk at
        /// whatever pace the line earns, which is slow next to a frame.</summary>
        private const float BetweenCarries = 10f;
        /// <summary>
        /// One timer per route and lane.
        /// </summary>
        private static readonly Dictionary<(ZDOID, int), float> _nextCarry = new Dictionary<(ZDOID, int), float>();

        /// <summary>The route a settler is going with, or none.</summary>
        internal static ZDOID Of(SettlerController settler)
            => settler != null && settler.Valid ? settler.CaravanOf : ZDOID.None;

        /// <summary>Who is with a caravan right now, so its position can be kept up
        /// between visits the way a caravan's own is.</summary>
        internal static List<SettlerController> With(ZDOID routeId, Caravan.Lane lane)
        {
            // An empty list for a missing route, never null.
            var crew = new List<SettlerController>();
            if (routeId == ZDOID.None) return crew;
            foreach (var settler in SettlerController.Instances)
            {
                if (settler != null && settler.IsValidSettler && Of(settler) == routeId
                    && settler.CaravanLane == lane) crew.Add(settler);
            }
            // One order, so the same settlers are the same place each tick.
            crew.Sort((one, other) => one.PersistentId.GetHashCode().CompareTo(
                other.PersistentId.GetHashCode()));
            return crew;
        }

        /// <summary>
        /// Assign a few free settlers to go with the next caravan a settlement
        /// sends, bound to the same route and lane it is travelling, nearest to
        /// the stone first. A settlement too small to spare anyone leaves none —
        /// a caravan only needs to start, not to be accompanied — and a caravan
        /// can never have more than `Most`. Never draws guards or cooks off their
        /// posts, nor anyone already on a road crew.
        /// </summary>
        internal static int Muster(Frithstone stone, ZDOID routeId, Caravan.Lane lane)
        {
            // A missing stone or route musters nobody; the caravan still leaves.
            if (stone == null || routeId == ZDOID.None) return 0;
            var free = new List<SettlerController>();
            foreach (var settler in stone.Residents())
            {
                if (settler == null || !settler.IsValidSettler) continue;
                if (Of(settler) != ZDOID.None) continue;
                if (settler.RoadCrewOf != 0L) continue;
                // Followers, guards and cooks stay; settlers already with a caravan or on a road
                // crew are skipped above.
                if (settler.CurrentRole == SettlerRole.Follower || settler.CurrentRole == SettlerRole.Guard
                    || settler.CurrentRole == SettlerRole.Cook) continue;
                free.Add(settler);
            }
            var stoneAt = stone.transform.position;
            // Nearest to the stone first, on the ground plane only.
            free.Sort((one, other) => Utils.DistanceXZ(stoneAt, one.Position)
                .CompareTo(Utils.DistanceXZ(stoneAt, other.Position)));
            var sent = 0;
            foreach (var settler in free)
            {
                if (sent >= Most) break;
                // The lane is set before the route id so a settler is never bound to a route on a
                // stale lane.
                settler.CaravanLane = lane;
                settler.CaravanOf = routeId;
                // Counted only if the assignment held, so a settler that did not take it does not
                // use up a place.
                if (settler.CaravanOf == routeId) sent++;
            }
            Diagnostics.Log($"Innangard[caravan]: {sent} settler(s) went with the load on route {routeId} "
                + $"in the {lane} lane ({free.Count} were free)");
            return sent;
        }

        /// <summary>
        /// Put the crew back at its own end once a caravan is called off or comes
        /// home, spread out beside it. Without a lane, the crew of every lane of
        /// the route goes home.
        /// </summary>
        internal static void Disband(ZDOID routeId, Caravan.Lane? lane, Vector3 home)
        {
            if (routeId == ZDOID.None || ZDOMan.instance == null) return;
            var place = 0;
            // Scans stored settler ZDOs, not only loaded ones, so crew in unloaded areas are sent
            // home too.
            foreach (var zdo in ZdoScan.AllNow("Innangard_Settler", BetweenCarries))
            {
                if (zdo.GetZDOID("inn_caravan_of") != routeId) continue;
                if (lane != null && zdo.GetInt("inn_caravan_lane") != (int)lane) continue;
                // A settler owned elsewhere is skipped and keeps its caravan id.
                if (!Ownership.TakeAbandoned(zdo)) continue;
                zdo.Set("inn_caravan_of", ZDOID.None);
                // Each settler freed takes the next spot, so no two share one.
                var spot = Beside(home, place++);
                var instance = ZNetScene.instance != null
                    ? ZNetScene.instance.FindInstance(zdo.m_uid) : null;
                var settler = instance != null ? instance.GetComponent<SettlerController>() : null;
                // Loaded settlers are placed through their follower, lifted slightly off the
                // ground; unloaded ones have only their stored position set.
                if (settler != null && settler.Valid) settler.Follower.PlaceFollowerAt(
                    spot + Vector3.up * 0.35f);
                else zdo.SetPosition(spot);
            }
            Diagnostics.Log($"Innangard[caravan]: the crew of route {routeId} "
                + (lane != null ? $"({lane.Value} lane) " : string.Empty) + "is home");
        }

        /// <summary>
        /// Walk a lane's crew along the stretch it has just earned — each its own
        /// place back from the head so they follow in one line instead of stacking.
        /// Settlers that are loaded in the scene walk on their own feet; only the
        /// ones nobody has loaded are moved along the line.
        /// </summary>
        internal static void Carry(TradeRoute.Record route, Caravan.Lane lane, float progress, bool fromLineStart)
        {
            if (route == null || ZDOMan.instance == null || ZNetScene.instance == null) return;
            // At most one rewrite per route and lane every BetweenCarries seconds.
            var carryKey = (route.Id, (int)lane);
            if (_nextCarry.TryGetValue(carryKey, out var nextCarry) && Time.time < nextCarry) return;
            _nextCarry[carryKey] = Time.time + BetweenCarries;
            var place = 0;
            var walked = 0;
            var stores = 0;
            foreach (var zdo in ZdoScan.All("Innangard_Settler", BetweenCarries))
            {
                if (zdo.GetZDOID("inn_caravan_of") != route.Id) continue;
                if (zdo.GetInt("inn_caravan_lane") != (int)lane) continue;
                var pretend = ZNetScene.instance.FindInstance(zdo.m_uid) == null;
                // A loaded settler keeps its place number, so the unloaded ones behind it leave a
                // gap for it.
                if (!pretend)
                {
                    stores++;
                    place++;
                    continue;
                }
                if (!Ownership.TakeAbandoned(zdo)) continue;
                zdo.SetPosition(PlaceInLine(route, progress, fromLineStart, place++));
                walked++;
            }
            Diagnostics.Log($"Innangard[caravan]: crew of route {route.Id} {lane} lane: {stores} on their "
                + $"feet, {walked} carried along the line");
        }

        /// <summary>Where one crew member of a lane's caravan stands: back from that
        /// lane's head along the line it walks from the end it started from, so a
        /// crew never falls further behind the carriage than the carriage has come.</summary>
        internal static Vector3 PlaceInLine(TradeRoute.Record route, float progress, bool fromLineStart, int place)
        {
            // Never placed behind the end the lane left from; at progress 3, place 2 stands at 0,
            // not −1.4.
            var fromStart = Mathf.Max(0f, progress - place * Spacing);
            // Lanes walking from the line's end mirror the distance, so the same progress counts
            // from the other end.
            return At(route, fromLineStart ? fromStart : route.Length - fromStart);
        }

        /// <summary>The point on a route at a distance along it, interpolated
        /// between the points the line was recorded through.</summary>
        internal static Vector3 At(TradeRoute.Record route, float distance)
        {
            if (route == null || route.Points.Count == 0) return Vector3.zero;
            if (route.Points.Count == 1) return route.Points[0];
            // Clamped to the line, so a distance past either end returns that end's point.
            var left = Mathf.Clamp(distance, 0f, route.Length);
            for (var i = 1; i < route.Points.Count; i++)
            {
                var stretch = Vector3.Distance(route.Points[i - 1], route.Points[i]);
                // The last piece takes whatever is left, so rounding in Length still ends on the
                // final point.
                if (left <= stretch || i == route.Points.Count - 1)
                {
                    // Zero-length pieces return their start point instead of dividing by zero.
                    var part = stretch > 0.01f ? Mathf.Clamp01(left / stretch) : 0f;
                    return Vector3.Lerp(route.Points[i - 1], route.Points[i], part);
                }
                left -= stretch;
            }
            return route.Points[route.Points.Count - 1];
        }

        /// <summary>Where the chosen ones stand when they come home — not all on one
        /// spot, the way footsteps are spread apart.</summary>
        private static Vector3 Beside(Vector3 home, int place)
        {
            // Each place turns about 2.4 radians and steps 0.6 further out: place 0 at 2.5, place
            // 1 at 3.1, place 2 at 3.7.
            var angle = place * 2.4f;
            return home + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * (2.5f + place * 0.6f);
        }
    }
}
