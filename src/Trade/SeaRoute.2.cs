/*
 * Keeps an in-memory list of sea ways, each a networked object that links two settlement ends by a
 * path of points, and lays down or removes those objects for the local player. All() rescans
 * objects of the Innangard_SeaRoute prefab through Refresh, at most every 15 s of unscaled time.
 * Refresh resolves each end with TradeRoute.Standing and notes in Healed the routes whose ends
 * changed. Tick, every 30 s, writes those resolved ends back onto their objects. Lay and Forget
 * change objects and call Invalidate so the next All() rescans at once.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Trade
{
    internal static class SeaRoute
    {
        private const float BetweenSweeps = 15f;
        private const float BetweenTidies = 30f;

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
            internal readonly List<Vector3> Points = new List<Vector3>();

            internal bool Joins(ZDOID one, ZDOID other)
            {
                // Direction does not matter: a route from A to B also joins B and A.
                return (From == one && To == other) || (From == other && To == one);
            }
        }

        /// <summary>
        /// All() hands out this same list object, which Refresh clears and refills on each sweep.
        /// </summary>
        private static readonly List<Record> Cached = new List<Record>();
        /// <summary>
        /// The part of Cached from the last sweep whose resolved ends differ from the ids stored on
        /// the object.
        /// </summary>
        private static readonly List<Record> Healed = new List<Record>();
        private static float _nextSweep;
        private static float _nextTidy;

        internal static List<Record> All()
        {
            Refresh();
            return Cached;
        }

        internal static void Invalidate()
        {
            // A deadline of 0 makes the next Refresh run whatever the time.
            _nextSweep = 0;
        }

        internal static Record ById(ZDOID id)
        {
            // ZDOID.None never matches a record, so no scan is made.
            if (id == ZDOID.None)
            {
                return null;
            }
            foreach (Record record in All())
            {
                if (record.Id == id)
                {
                    return record;
                }
            }
            return null;
        }

        internal static Record Between(ZDOID one, ZDOID other)
        {
            foreach (Record record in All())
            {
                if (record.Joins(one, other))
                {
                    return record;
                }
            }
            return null;
        }

        internal static bool CanManage(long requesterId, Record route)
        {
            // Managing a route needs rights to both ends.
            return route != null && RouteAccess.CanManageBoth(requesterId, route.From, route.To);
        }

        internal static bool CanView(long requesterId, Record route)
        {
            // Viewing needs rights to either end, or clan trade across the two ends.
            return route != null && (RouteAccess.CanManage(requesterId, route.From) || RouteAccess.CanManage(requesterId, route.To) || ClanNetwork.CanTradeAcross(requesterId, route.From, route.To));
        }

        internal static void Tick()
        {
            // This throttle uses scaled Time.time, while the sweep in Refresh uses unscaled time.
            if (Time.time < _nextTidy || (ZDOMan.instance == null))
            {
                return;
            }
            _nextTidy = Time.time + BetweenTidies;
            // Refreshes the cache when a sweep is due, so Healed reflects the latest scan.
            All();
            foreach (Record route in Healed)
            {
                ZDO zdo = ZDOMan.instance.GetZDO(route.Id);
                // A route is rewritten only when its object exists and Ownership.TakeAbandoned
                // succeeds. Only ids and codes are written; stone positions and points stay as
                // stored.
                if (zdo == null || !zdo.IsValid() || !Ownership.TakeAbandoned(zdo))
                {
                    continue;
                }
                zdo.Set("inn_sea_from", route.From);
                zdo.Set("inn_sea_to", route.To);
                zdo.Set("inn_sea_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(route.From)));
                zdo.Set("inn_sea_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(route.To)));
                Diagnostics.Log("Innangard[sea]: sea way " + route.Id + " found its ends again " + "(" + route.From + " and " + route.To + ")");
            }
        }

        /// <summary>
        /// Creates a sea way for the local player, who must manage both ends. It needs at least two
        /// points and no existing route between the ends. It returns false on any refusal or
        /// failure, and true once the object is placed and its keys written.
        /// </summary>
        internal static bool Lay(ZDOID from, ZDOID to, Vector3 fromStone, Vector3 toStone, List<Vector3> points, float length)
        {
            Player me = Player.m_localPlayer;
            if ((ZNetScene.instance == null) || (points == null) || points.Count < 2 || me == null || !RouteAccess.CanManageBoth(me.GetPlayerID(), from, to))
            {
                return false;
            }
            // Between uses Joins, so an existing route in the opposite direction also blocks this
            // one.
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

            GameObject instance = UnityEngine.Object.Instantiate(prefab, fromStone, Quaternion.identity);
            ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid())
            {
                Diagnostics.Log("Innangard[sea]: the sea way object came up without a view");
                return false;
            }
            ZDO zdo = view.GetZDO();
            // These are the keys Refresh reads back: end ids, settlement codes, stone positions,
            // encoded points and length.
            zdo.Set("inn_sea_from", from);
            zdo.Set("inn_sea_to", to);
            zdo.Set("inn_sea_from_code", SettlementCode.Of(ZDOMan.instance.GetZDO(from)));
            zdo.Set("inn_sea_to_code", SettlementCode.Of(ZDOMan.instance.GetZDO(to)));
            zdo.Set("inn_sea_from_pos", fromStone);
            zdo.Set("inn_sea_to_pos", toStone);
            zdo.Set("inn_sea_points", TradeRoute.Encode(points));
            zdo.Set("inn_sea_length", length);
            // Makes the next All() include the new route instead of waiting out the sweep
            // interval.
            Invalidate();
            Diagnostics.Log("Innangard[sea]: charted sea way " + zdo.m_uid + " length=" + length.ToString("0") + " points=" + points.Count);
            return true;
        }

        internal static bool Forget(ZDOID routeId)
        {
            Player me = Player.m_localPlayer;
            Record route = ById(routeId);
            // Also refused while SeaVoyage.AnythingOut reports something out on the route.
            if ((ZDOMan.instance == null) || (route == null) || (me == null) || !CanManage(me.GetPlayerID(), route) || SeaVoyage.AnythingOut(route))
            {
                return false;
            }
            // With a loaded instance, the view is destroyed after taking ownership. A failed take
            // returns false and does not fall through to the ZDO path.
            if ((ZNetScene.instance != null))
            {
                GameObject instance = ZNetScene.instance.FindInstance(routeId);
                ZNetView view = instance != null ? instance.GetComponent<ZNetView>() : null;
                if ((view != null) && view.IsValid())
                {
                    if (!Ownership.Take(view))
                    {
                        return false;
                    }
                    view.Destroy();
                    Invalidate();
                    Diagnostics.Log("Innangard[sea]: gave up sea way " + routeId);
                    return true;
                }
            }
            // With no loaded instance, the ZDO itself is destroyed, but only when
            // Ownership.TakeAbandoned succeeds.
            ZDO zdo = ZDOMan.instance.GetZDO(routeId);
            if ((zdo != null) && zdo.IsValid() && Ownership.TakeAbandoned(zdo))
            {
                ZDOMan.instance.DestroyZDO(zdo);
                Invalidate();
                Diagnostics.Log("Innangard[sea]: gave up sea way " + routeId);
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
            // Both lists are cleared before the checks below, so with no Frithstones registered
            // the cache stays empty until the next sweep.
            _nextSweep = Time.unscaledTime + BetweenSweeps;
            Cached.Clear();
            Healed.Clear();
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
                    ToWhere = zdo.GetVec3("inn_sea_to_pos", Vector3.zero)
                };
                TradeRoute.Decode(zdo.GetByteArray("inn_sea_points", null), route.Points);
                // Routes with fewer than two decoded points are left out of the cache but not
                // deleted.
                if (route.Points.Count < 2)
                {
                    continue;
                }

                // Heal the ends of a sea way the same way the land roads are healed.
                ZDOID from = TradeRoute.Standing(route.From, route.FromCode, route.FromWhere);
                ZDOID to = TradeRoute.Standing(route.To, route.ToCode, route.ToWhere);
                // Routes whose ends cannot be resolved are also left out until a later sweep finds
                // them.
                if (from == ZDOID.None || to == ZDOID.None)
                {
                    continue;
                }
                // Compares the resolved ends with the stored ids; only a route with a change is
                // queued for Tick to rewrite.
                bool changed = from != route.From || to != route.To;
                route.From = from;
                route.To = to;
                Cached.Add(route);
                if (changed)
                {
                    Healed.Add(route);
                }
            }
        }
    }
}
