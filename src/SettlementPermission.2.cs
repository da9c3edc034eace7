using System;
using System.Linq;
using UnityEngine;
namespace Innangard
{
    /// <summary>
    /// Who may put a hand into someone else's settlement: its owner, a leader titled there, or whoever the
    /// configured access policy admits.
    /// </summary>
    internal static class SettlementPermission
    {
        /// <summary>
        /// Who may use a settlement that is not yours. Taken from the configuration; owner only by default.
        /// </summary>
        internal static SettlementAccessPolicy Policy
            => InnConfig.SharedAccess?.Value ?? SettlementAccessPolicy.OwnerOnly;

        /// <param name="ownerId">Who the settlement belongs to. 0 means nobody has been recorded, and then
        /// everyone is allowed.</param>
        internal static bool Allows(long ownerId, long requesterId, Vector3 home)
        {
            // A zero requester is refused before the ownerless case, so an unidentified player
            // never gets in, even where nobody owns the settlement.
            if (requesterId == 0) return false;
            if (ownerId == 0 || ownerId == requesterId) return true;

            // A Leader title at this settlement bypasses the access policy entirely; a Steward
            // title alone does not.
            if ((TitleAt(home, ownerId, requesterId) & SettlementRoster.Title.Leader) != 0) return true;

            switch (Policy)
            {
                // Ward access is checked at the settlement's home position, not where the
                // requester stands.
                case SettlementAccessPolicy.WardPermitted: return WardAdmits(home, requesterId);
                case SettlementAccessPolicy.Everyone:      return true;
                default:                                   return false;
            }
        }

        /// <summary>
        /// Whatever <see cref="Allows"/> admits, and beyond that a member of the clan the settlement belongs to
        /// whose rank grants the permission - for some permissions only together with a steward title here.
        /// </summary>
        internal static bool AllowsClanAction(
            long ownerId, long requesterId, Vector3 home, ClanRoster.Permission permission)
        {
            if (requesterId == 0) return false;
            if (Allows(ownerId, requesterId, home)) return true;
            // An ownerless settlement was already admitted by Allows, so reaching here with zero
            // means the requester was refused.
            if (ownerId == 0) return false;

            var stone = Frithstone.FindFor(home, ownerId);
            // The stone must still belong to the same owner, so a stale lookup after a change of
            // hands grants nothing.
            if (stone == null || stone.OwnerId != ownerId || stone.Net == null || !stone.Net.IsValid()) return false;

            var localZdo = stone.Net.GetZDO();
            string clanId = ClanRoster.SettlementClanIdOf(localZdo);
            if (string.IsNullOrEmpty(clanId)) return false;

            var record = FrithstoneRegistry.ClanRoot(clanId);
            ZDO clanZdo = record != null && ZDOMan.instance != null ? ZDOMan.instance.GetZDO(record.Id) : null;
            // The clan record must exist and carry the same id the settlement names, so a reused
            // or mismatched root grants no rank.
            if (clanZdo == null || !clanZdo.IsValid()
                || !ClanRoster.Exists(clanZdo) || ClanRoster.IdOf(clanZdo) != clanId
                || !ClanRoster.IsMember(clanZdo, requesterId)) return false;

            var rank = ClanRoster.RankOf(clanZdo, requesterId);
            bool localSteward = (SettlementRoster.TitleOf(localZdo, requesterId)
                                 & SettlementRoster.Title.Steward) != 0;
            // For these three permissions a Hersir or Bondi also needs a Steward title at this
            // settlement; only a Jarl needs no title.
            if (permission == ClanRoster.Permission.ManageSettlements)
                return rank == ClanRoster.Rank.Jarl || ((rank == ClanRoster.Rank.Hersir ||
                                                         rank == ClanRoster.Rank.Bondi) && localSteward);
            if (permission == ClanRoster.Permission.ManageTrade)
                return rank == ClanRoster.Rank.Jarl ||
                       (rank == ClanRoster.Rank.Hersir && localSteward) ||
                       (rank == ClanRoster.Rank.Bondi && localSteward);
            if (permission == ClanRoster.Permission.DefendSettlements)
                return rank == ClanRoster.Rank.Jarl || ((rank == ClanRoster.Rank.Hersir ||
                                                         rank == ClanRoster.Rank.Bondi) && localSteward);
            // Every other permission follows the rank's general permission mask, with no local
            // title involved.
            return (ClanRoster.PermissionsFor(rank) & permission) != 0;
        }

        private static SettlementRoster.Title TitleAt(Vector3 home, long ownerId, long requesterId)
        {
            // Falls back to the nearest stone of that owner when none is found for the exact home.
            var stone = Frithstone.FindFor(home, ownerId) ?? Frithstone.NearestTo(home, ownerId);
            var net = stone != null ? stone.Net : null;
            return net != null && net.IsValid()
                ? SettlementRoster.TitleOf(net.GetZDO(), requesterId) : SettlementRoster.Title.None;
        }

        private static bool WardAdmits(Vector3 home, long requesterId)
        {
            var areas = PrivateArea.m_allAreas;
            if (areas == null) return false;
            foreach (var area in areas)
            {
                // Disabled or unnetworked wards are ignored; only an active ward covering the home
                // can admit.
                if (area == null || area.m_nview == null || !area.m_nview.IsValid() || !area.IsEnabled()) continue;
                if (!area.IsInside(home, 0f)) continue;
                // One permitting ward is enough even if other overlapping wards would refuse.
                if (area.IsPermitted(requesterId)) return true;
            }
            return false;
        }
    }

    /// <summary>What one of a settlement's living things may take from the district, and of what.</summary>
    internal static class SettlementProduction
    {
        internal const int NoTarget = -1;

        /// <summary>
        /// How much of <paramref name="sharedName"/> this settlement is trying to keep to work with, or
        /// <see cref="NoTarget"/> when it has no say.
        ///
        /// That distinction is the whole of "opt-in, default unchanged": a settlement with no ledger entry, no
        /// stone, or a ledger that is switched off comes out of here as <see cref="NoTarget"/> so its own rule
        /// decides exactly as it always did.
        /// </summary>
        internal static int TargetFor(SettlerController settler, string sharedName)
        {
            if (settler == null || String.IsNullOrEmpty(sharedName) || !SettlementLedger.Enabled) return NoTarget;

            var stone = Frithstone.FindFor(settler.Home, settler.SettlementOwnerId);
            if (stone == null) return NoTarget;

            int target = SettlementLedger.Target(stone, sharedName);
            // A zero or negative stored target counts as no target, so it never blocks production.
            return target > 0 ? target : NoTarget;
        }

        /// <summary>How much still has to be found to reach the target; <c>0</c> when it is met or there is none.</summary>
        internal static int Shortfall(SettlerController settler, string sharedName)
        {
            int target = TargetFor(settler, sharedName);
            if (target == NoTarget) return 0;
            // Clamped at zero, so a stock above target reports no shortfall rather than a negative
            // one.
            return Mathf.Max(0, target - SettlementStock.Count(settler, sharedName));
        }

        /// <summary>
        /// Whether another one is wanted - and whether the ledger had anything to say about it at all.
        ///
        /// When there is nothing to say, the answer is "yes" without it being a decision: the caller is the
        /// settler's own established rule, and that rule is left to speak for itself.
        /// </summary>
        internal static bool WantsMore(SettlerController settler, string sharedName, out bool ledgerDecided)
        {
            int target = TargetFor(settler, sharedName);
            ledgerDecided = target != NoTarget;
            // Without a target this returns true with ledgerDecided false, leaving the decision to
            // the caller's own rule.
            return !ledgerDecided || SettlementStock.Count(settler, sharedName) < target;
        }
    }
}
