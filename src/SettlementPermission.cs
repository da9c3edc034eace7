using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>Who may act on a settlement: its owner, its leaders, and, depending on the
    /// shared-access policy, players permitted on a ward at the settlement or everyone.
    /// Clan actions are additionally granted by clan rank.</summary>
    internal static class SettlementPermission
    {
        internal static SettlementAccessPolicy Policy =>
            InnConfig.SharedAccess?.Value ?? SettlementAccessPolicy.OwnerOnly;

        internal static bool Allows(long ownerId, long requesterId, Vector3 home)
        {
            // A requester id of 0 is refused even on unowned structures.
            if (requesterId == 0) return false;
            // A structure without a recorded settlement owner is open to any player.
            if (ownerId == 0 || ownerId == requesterId) return true;

            // Leaders pass whatever the access policy is.
            if ((TitleAt(home, ownerId, requesterId) & SettlementRoster.Title.Leader) != 0)
                return true;

            // A missing configuration falls back to OwnerOnly.
            switch (Policy)
            {
                case SettlementAccessPolicy.WardPermitted:
                    return WardAdmits(home, requesterId);
                case SettlementAccessPolicy.Everyone:
                    return true;
                // OwnerOnly, and any policy value not listed here, refuse.
                default: return false;
            }
        }

        /// <summary>Clan consumers ask for an explicit action, so a member's ordinary rights are
        /// not taken as settlement administration, trade or defence.</summary>
        internal static bool AllowsClanAction(long ownerId, long requesterId, Vector3 home,
            ClanRoster.Permission permission)
        {
            if (requesterId == 0) return false;
            // Anyone admitted by Allows passes every clan action without a rank check.
            if (Allows(ownerId, requesterId, home)) return true;
            if (ownerId == 0) return false;

            Frithstone stone = Frithstone.FindFor(home, ownerId);
            // The stone found must belong to this owner, or the clan of another settlement would
            // be consulted.
            if (stone == null || stone.OwnerId != ownerId || stone.Net == null || !stone.Net.IsValid())
                return false;

            ZDO settlement = stone.Net.GetZDO();
            string clanId = ClanRoster.SettlementClanIdOf(settlement);
            if (string.IsNullOrEmpty(clanId)) return false;

            FrithstoneRegistry.Record root = FrithstoneRegistry.ClanRoot(clanId);
            ZDO clanZdo = root != null && ZDOMan.instance != null ?
                ZDOMan.instance.GetZDO(root.Id) : null;
            // The clan root must still exist, carry the same clan id and list the requester as a
            // member.
            if (clanZdo == null || !clanZdo.IsValid() || !ClanRoster.Exists(clanZdo) ||
                ClanRoster.IdOf(clanZdo) != clanId || !ClanRoster.IsMember(clanZdo, requesterId))
                return false;

            ClanRoster.Rank rank = ClanRoster.RankOf(clanZdo, requesterId);
            bool sameSettlement = (SettlementRoster.TitleOf(settlement, requesterId) &
                SettlementRoster.Title.Steward) != 0;

            // A Jarl may act anywhere; a Hersir or Bondi only as a steward of this very
            // settlement. The three named permissions share this rule.
            if (permission == ClanRoster.Permission.ManageSettlements)
                return rank == ClanRoster.Rank.Jarl ||
                    ((rank == ClanRoster.Rank.Hersir || rank == ClanRoster.Rank.Bondi) && sameSettlement);
            if (permission == ClanRoster.Permission.ManageTrade)
                return rank == ClanRoster.Rank.Jarl ||
                    (rank == ClanRoster.Rank.Hersir && sameSettlement) ||
                    (rank == ClanRoster.Rank.Bondi && sameSettlement);
            if (permission == ClanRoster.Permission.DefendSettlements)
                return rank == ClanRoster.Rank.Jarl ||
                    ((rank == ClanRoster.Rank.Hersir || rank == ClanRoster.Rank.Bondi) && sameSettlement);

            // Any other permission falls back to the rank's permission mask.
            return (ClanRoster.PermissionsFor(rank) & permission) != 0;
        }

        private static SettlementRoster.Title TitleAt(Vector3 home, long ownerId, long requesterId)
        {
            // When no stone is found for the home position, the owner's nearest stone is used. Only
            // a stone this owner holds counts.
            Frithstone stone = Frithstone.FindFor(home, ownerId) ?? Frithstone.NearestTo(home, ownerId);
            ZNetView view = stone != null && stone.OwnerId == ownerId ? stone.Net : null;
            if (view == null || !view.IsValid()) return SettlementRoster.Title.None;
            return SettlementRoster.TitleOf(view.GetZDO(), requesterId);
        }

        private static bool WardAdmits(Vector3 home, long requesterId)
        {
            List<PrivateArea> wards = PrivateArea.m_allAreas;
            if (wards == null) return false;

            foreach (PrivateArea ward in wards)
            {
                if (ward == null || ward.m_nview == null || !ward.m_nview.IsValid()) continue;
                // With a margin of 0 the home point itself must lie inside an enabled ward that
                // permits the requester.
                if (ward.IsEnabled() && ward.IsInside(home, 0f) && ward.IsPermitted(requesterId))
                    return true;
            }

            return false;
        }
    }
}
