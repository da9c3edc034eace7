using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// The lanes the ships sail. A lane is a line, not a place, so it has no stone and no
    /// shrine - it is an object in the world with the line on it, holding its two ends, the
    /// codes of the settlements it joins and the points between them.
    /// </summary>
    internal static class SeaRoute
    {
        /// <summary>
        /// The cached view of one lane ZDO. From and To hold the stones that stand now, which can
        /// differ from the ids on the ZDO until Tick writes them back.
        /// </summary>
        internal sealed class Record
        {
            internal ZDOID Id;
            internal ZDOID From;
            internal ZDOID To;
            internal string FromCode;
            internal string ToCode;
            internal Vector3 FromWhere;
            internal Vector3 ToWhere;
            internal float Length;

            /// <summary>
            /// The order of the ends does not matter: Joins(a, b) and Joins(b, a) give the same
            /// answer.
            /// </summary>
            internal bool Joins(ZDOID one, ZDOID other)
            {
                return From == one && To == other || From == other && To == one;
            }

            /// <summary>
            /// At least two points for every listed lane, since Refresh skips any with fewer.
            /// </summary>
            internal readonly List<Vector3> Points = new List<Vector3>();
        }

        /// <summary>
        /// The sweep clock runs on unscaled time and the tidy clock on Time.time, so a change of
        /// time scale moves only the tidies.
        /// </summary>
        private const float BetweenSweeps = 15f;
        private const float BetweenTidies = 30f;

        /// <summary>
        /// All hands out this same list, which every sweep clears and refills. A caller must not
        /// keep it across a sweep or change it.
        /// </summary>
        private static readonly List<Record> Cached = new List<Record>();
        /// <summary>
        /// The cached lanes whose ends the last sweep replaced. It is always a subset of Cached.
        /// </summary>
        private static readonly List<Record> Healed = new List<Record>();
        private static float _nextSweep;
        private static float _nextTidy;

        internal static List<Record> All()
        {
            Refresh();
            return Cached;
        }

        /// <summary>
        /// Re-read the lane ZDOs on the very next sweep rather than waiting out the clock.
        /// Call it around every add, remove and change of one, so the next reader works from
        /// the lanes that are actually down.
        /// </summary>
        internal static void Invalidate()
        {
            _nextSweep = 0f;
        }

        internal static Record ById(ZDOID id)
        {
            // None is answered without a sweep.
            if (id == ZDOID.None)
            {
                return null;
            }

            foreach (Record route in All())
            {
                if (route.Id == id)
                {
                    return route;
                }
            }

            return null;
        }

        /// <summary>The lane between two stones, in either order.</summary>
        internal static Record Between(ZDOID one, ZDOID other)
        {
            // The first match wins. Lay refuses a second lane between a pair that is already
            // listed.
            foreach (Record route in All())
            {
                if (route.Joins(one, other))
                {
                    return route;
                }
            }

            return null;
        }

        internal static bool CanManage(long requesterId, Record route)
        {
            // Managing a lane needs rights over both of its ends. Viewing needs only one end, or
            // trade across the pair.
            return route != null && RouteAccess.CanManageBoth(requesterId, route.From, route.To);
        }

        internal static bool CanView(long requesterId, Record route)
        {
            return route != null && (RouteAccess.CanManage(requesterId, route.From)
                                     || RouteAccess.CanManage(requesterId, route.To)
                                     || (ClanNetwork.CanTradeAcross(requesterId, route.From, route.To)));
        }

        /// <summary>
        /// Put the ends of any lane that lost one back where they were.
        ///
        /// The repair in <see cref="Refresh"/> only changes the cached record; this writes the
        /// ends the live world found back onto the lane's ZDO, so the save and the world stop
        /// diverging over them.
        /// </summary>
        internal static void Tick()
        {
            if (Time.time < _nextTidy || ZDOMan.instance == null)
            {
                return;
            }

            _nextTidy = Time.time + BetweenTidies;
            // All() refreshes the cache and with it the list of lanes whose ends were healed.
            All();
            // Healed is whatever the last sweep left, so a lane may be written again on a later
            // tick. That write sets the same values.
            foreach (Record route in Healed)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(route.Id);
                // A lane this peer cannot take is skipped, and is tried again on a later tick for
                // as long as a sweep still finds it healed.
                if (zdo == null || !zdo.IsValid() || !Ownership.TakeAbandoned(zdo))
                {
                    continue;
                }

                // Only the ids and codes are rewritten. The stored end positions stay as they were
                // charted.
                zdo.Set("inn_sea_from", route.From);
                zdo.Set("inn_sea_to", route.To);
                zdo.Set("inn_sea_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(route.From)));
                zdo.Set("inn_sea_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(route.To)));
                Diagnostics.Log($"Innangard[sea]: sea way {route.Id} found its ends again " +
                                $"({route.From} and {route.To})");
            }
        }

        /// <summary>
        /// Chart a sea way. Both stones are settlement anchors; <paramref name="fromStone"/> and
        /// <paramref name="toStone"/> are the points on them the line was drawn between, and the
        /// prefab is placed at <paramref name="fromStone"/>.
        /// </summary>
        internal static bool Lay(ZDOID from, ZDOID to, Vector3 fromStone, Vector3 toStone,
            List<Vector3> points, float length)
        {
            Player lay = Player.m_localPlayer;
            // A lane needs at least two points, the same bound Refresh uses to keep a lane listed.
            if (ZNetScene.instance == null || points == null || points.Count < 2 || lay == null
                || !RouteAccess.CanManageBoth(lay.GetPlayerID(), from, to))
            {
                return false;
            }

            // Either order counts as a duplicate.
            if (Between(from, to) != null)
            {
                Diagnostics.Log("Innangard[sea]: a sea way between these two already exists");
                return false;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_SeaRoute");
            if (prefab == null)
            {
                Diagnostics.Log("Innangard[sea]: the sea way prefab is not registered");
                return false;
            }

            GameObject placed = Object.Instantiate(prefab, fromStone, Quaternion.identity);
            ZNetView net = placed != null ? placed.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid())
            {
                Diagnostics.Log("Innangard[sea]: the sea way object came up without a view");
                return false;
            }

            ZDO zdo = net.GetZDO();
            // These keys must match the ones Refresh reads back.
            zdo.Set("inn_sea_from", from);
            zdo.Set("inn_sea_to", to);
            zdo.Set("inn_sea_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(from)));
            zdo.Set("inn_sea_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(to)));
            zdo.Set("inn_sea_from_pos", fromStone);
            zdo.Set("inn_sea_to_pos", toStone);
            zdo.Set("inn_sea_points", TradeRoute.Encode(points));
            zdo.Set("inn_sea_length", length);
            // Without this, the new lane stays unlisted until the sweep clock runs out.
            Invalidate();
            Diagnostics.Log($"Innangard[sea]: charted sea way {zdo.m_uid} length={length:0} " +
                            $"points={points.Count}");
            return true;
        }

        /// <summary>
        /// Give a sea way up. Only while no ship is out on it.
        /// </summary>
        internal static bool Forget(ZDOID routeId)
        {
            Player forgets = Player.m_localPlayer;
            Record route = ById(routeId);
            if (ZDOMan.instance == null || route == null || forgets == null
                || !CanManage(forgets.GetPlayerID(), route) || SeaVoyage.AnythingOut(route))
            {
                return false;
            }

            if (ZNetScene.instance != null)
            {
                GameObject live = ZNetScene.instance.FindInstance(routeId);
                ZNetView net = live != null ? live.GetComponent<ZNetView>() : null;
                if (net != null && net.IsValid())
                {
                    // If the loaded lane cannot be taken, the ZDO path below is not tried.
                    if (!Ownership.Take(net))
                    {
                        return false;
                    }

                    net.Destroy();
                    Invalidate();
                    Diagnostics.Log($"Innangard[sea]: gave up sea way {routeId}");
                    return true;
                }
            }

            // A lane that is not loaded is destroyed through its ZDO, and only when nobody holds
            // it.
            ZDO zdo = ZDOMan.instance.GetZDO(routeId);
            if (zdo != null && zdo.IsValid() && Ownership.TakeAbandoned(zdo))
            {
                ZDOMan.instance.DestroyZDO(zdo);
                Invalidate();
                Diagnostics.Log($"Innangard[sea]: gave up sea way {routeId}");
                return true;
            }

            return false;
        }

        private static void Refresh()
        {
            if (Time.unscaledTime < _nextSweep || ZDOMan.instance == null)
            {
                return;
            }

            // The clock is set before the registry check, so an empty registry leaves the list
            // empty until the next sweep is due or Invalidate is called.
            _nextSweep = Time.unscaledTime + BetweenSweeps;
            Cached.Clear();
            Healed.Clear();
            // Without the registry every stone looks dead and a good line would be dropped.
            if (FrithstoneRegistry.All().Count == 0)
            {
                return;
            }

            foreach (ZDO zdo in ZdoScan.All("Innangard_SeaRoute", BetweenSweeps))
            {
                Record route = new Record
                {
                    Id = zdo.m_uid,
                    From = zdo.GetZDOID("inn_sea_from"),
                    To = zdo.GetZDOID("inn_sea_to"),
                    Length = zdo.GetFloat("inn_sea_length", 0f),
                    FromCode = zdo.GetString("inn_sea_from_code", string.Empty),
                    ToCode = zdo.GetString("inn_sea_to_code", string.Empty),
                    FromWhere = zdo.GetVec3("inn_sea_from_pos", Vector3.zero),
                    ToWhere = zdo.GetVec3("inn_sea_to_pos", Vector3.zero),
                };
                TradeRoute.Decode(
                    zdo.GetByteArray("inn_sea_points"),
                    route.Points);
                // A lane whose points decode to fewer than two is dropped from the list. Its ZDO
                // is left alone.
                if (route.Points.Count < 2)
                {
                    continue;
                }

                // Each end is checked on its own against the one it names.
                ZDOID fromNow = TradeRoute.Standing(route.From, route.FromCode, route.FromWhere);
                ZDOID toNow = TradeRoute.Standing(route.To, route.ToCode, route.ToWhere);
                // Both ends must still stand for the lane to be listed.
                if (fromNow == ZDOID.None || toNow == ZDOID.None)
                {
                    continue;
                }

                // Both ends resolving to one stone would make a lane that goes nowhere.
                if (fromNow == toNow)
                {
                    TradeRoute.NoteSelfLoop(route.Id, fromNow);
                    continue;
                }

                // The ids are compared with what the ZDO still holds. The record takes the live
                // ids at once, while the ZDO keeps its old ones until Tick.
                bool healed = fromNow != route.From || toNow != route.To;
                route.From = fromNow;
                route.To = toNow;
                Cached.Add(route);
                if (healed)
                {
                    Healed.Add(route);
                }
            }
        }
    }
}
