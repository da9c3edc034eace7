/*
 * decides who may manage or view a trade route, from rights over the settlements at either end:
 * ownership or the clan ManageTrade permission, with clan-network trade rights as a fallback.
 */
using System.Collections.Generic; using BepInEx; using UnityEngine;
namespace Innangard.Trade
{
    internal static class RouteAccess
    {
        internal static bool CanManage(long requesterId, ZDOID settlementId)
        {
            if (requesterId == 0L || settlementId == ZDOID.None) return false;
            FrithstoneRegistry.Record settlement = FrithstoneRegistry.Find(settlementId);
            if (settlement == null) return false;
            return SettlementPermission.Allows(settlement.OwnerId, requesterId, settlement.Position)
                || SettlementPermission.AllowsClanAction(settlement.OwnerId, requesterId, settlement.Position,
                    ClanRoster.Permission.ManageTrade);
        }
        /// <summary>
        /// a route can't join a settlement to itself, even for someone allowed to trade across the
        /// clan network.
        /// </summary>
        internal static bool CanManageBoth(long requesterId, ZDOID first, ZDOID second)
        {
            return first != second && ((CanManage(requesterId, first) && CanManage(requesterId, second))
                || ClanNetwork.CanTradeAcross(requesterId, first, second));
        }
        internal static bool CanManageBoth(long requesterId, TradeRoute.Record route)
        { return route != null && CanManageBoth(requesterId, route.From, route.To); }
        internal static bool CanView(long requesterId, TradeRoute.Record route)
        {
            if (requesterId == 0L || route == null) return false;
            // manage rights at either end are enough to view, while managing needs both ends.
            if (CanManage(requesterId, route.From) || CanManage(requesterId, route.To)) return true;
            if (ZDOMan.instance == null) return false;
            ZDO from = ZDOMan.instance.GetZDO(route.From), to = ZDOMan.instance.GetZDO(route.To);
            string clan = ClanRoster.SettlementClanIdOf(from);
            string other = ClanRoster.SettlementClanIdOf(to);
            // when a settlement has no clan id of its own, ClanRoster.IdOf on the same ZDO is used
            // instead.
            if (clan.Length == 0) clan = ClanRoster.IdOf(from);
            if (other.Length == 0) other = ClanRoster.IdOf(to);
            // when both ends share one 32-character clan id, membership of that clan's root
            // settlement decides, with no fallback to the network check.
            if (clan.Length == 32 && clan == other)
            {
                FrithstoneRegistry.Record root = FrithstoneRegistry.ClanRoot(clan);
                return ClanRoster.IsMember(root != null ? ZDOMan.instance.GetZDO(root.Id) : null, requesterId);
            }
            return ClanNetwork.CanTradeAcross(requesterId, route.From, route.To);
        }
    }
}
