namespace Innangard.Trade
{
    /// <summary>
    /// Who may look at or manage a route.
    /// </summary>
    internal static class RouteAccess
    {
        /// <summary>
        /// True when the requester may manage trade at this settlement, as its owner's ally or
        /// through a clan permission.
        /// </summary>
        internal static bool CanManage(long requesterId, ZDOID settlementId)
        {
            // A zero requester or an empty settlement id never manages.
            if (requesterId == 0 || settlementId == ZDOID.None) { return false; }

            FrithstoneRegistry.Record settlement = FrithstoneRegistry.Find(settlementId);
            if (settlement == null) { return false; }

            // Either permission is enough on its own.
            return SettlementPermission.Allows(settlement.OwnerId, requesterId, settlement.Position)
                || SettlementPermission.AllowsClanAction(settlement.OwnerId, requesterId,
                    settlement.Position, ClanRoster.Permission.ManageTrade);
        }

        /// <summary>Both ends, or trade across them allowed by the clan network.</summary>
        internal static bool CanManageBoth(long requesterId, ZDOID first, ZDOID second)
        {
            // A route with the same settlement at both ends is never managed. && binds tighter
            // than ||, so the clan network check stands as an alternative to managing both ends.
            return first != second
                && (CanManage(requesterId, first) && CanManage(requesterId, second)
                    || ClanNetwork.CanTradeAcross(requesterId, first, second));
        }

        internal static bool CanManageBoth(long requesterId, TradeRoute.Record route)
        {
            return route != null && CanManageBoth(requesterId, route.From, route.To);
        }

        /// <summary>
        /// Anyone who may manage either end may see a route, and so may a member of the clan
        /// both its ends belong to.
        /// </summary>
        internal static bool CanView(long requesterId, TradeRoute.Record route)
        {
            if (requesterId == 0 || route == null) { return false; }
            if (CanManage(requesterId, route.From) || CanManage(requesterId, route.To))
            {
                return true;
            }

            // Without the ZDO manager, only the manage checks above can grant a view.
            if (ZDOMan.instance == null) { return false; }
            ZDO from = ZDOMan.instance.GetZDO(route.From);
            ZDO to = ZDOMan.instance.GetZDO(route.To);
            string fromClan = ClanRoster.SettlementClanIdOf(from);
            string toClan = ClanRoster.SettlementClanIdOf(to);
            // Falls back to the owner's clan where the settlement carries none.
            if (fromClan.Length == 0) { fromClan = ClanRoster.IdOf(from); }
            if (toClan.Length == 0) { toClan = ClanRoster.IdOf(to); }

            // Only a 32-character clan id counts, so empty ids on both ends never match.
            if (fromClan.Length == 32 && fromClan == toClan)
            {
                FrithstoneRegistry.Record root = FrithstoneRegistry.ClanRoot(fromClan);
                // Membership is checked against the clan's root stone. With no root, a null ZDO is
                // passed.
                return ClanRoster.IsMember(
                    root != null ? ZDOMan.instance.GetZDO(root.Id) : null, requesterId);
            }
            return ClanNetwork.CanTradeAcross(requesterId, route.From, route.To);
        }

    }
}
