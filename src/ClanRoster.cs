/*
 * Keeps a clan's state as delimited strings on a ZDO and parses it back into small record types:
 * the name, id, founder, a ranked member register, invitations, applications, an event log,
 * diplomacy, defense calls, trade sharing, war participants and raid windows. It also keeps
 * per-settlement data: clan links, join requests, raid marks and recovery snapshots. Readers skip
 * malformed records. Writers rebuild a whole list and often bump a revision counter so that
 * changes can be detected. Many mutators need a valid ZDO that the local peer owns, and return
 * false when a check fails. A snapshot packs every clan key into one length-prefixed string that a
 * linked settlement can store and later restore.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Innangard
{
    internal static class ClanRoster
    {
        /// <summary>
        /// ZDO keys for clan state on the clan's root ZDO. RecoverFromSnapshot writes these same
        /// keys onto a settlement, and Exists then holds for that settlement.
        /// </summary>
        private const string NameKey = "inn_clan_name";
        private const string IdKey = "inn_clan_id";
        /// <summary>
        /// The settlement's link to a clan id. On a clan root, Create and EnsureId point it at the
        /// clan's own id.
        /// </summary>
        private const string SettlementClanIdKey = "inn_settlement_clan_id";
        private const string JoinRequestClanIdKey = "inn_clan_join_request";
        private const string JoinRequestByKey = "inn_clan_join_request_by";
        private const string FounderKey = "inn_clan_founder";
        private const string MembersKey = "inn_clan_members";
        private const string InvitationsKey = "inn_clan_invitations";
        private const string ApplicationsKey = "inn_clan_applications";
        /// <summary>
        /// Revision counter that most writers increment. CaptureSnapshot records it, and
        /// StoreSnapshot only replaces a stored snapshot with one whose revision is strictly
        /// higher.
        /// </summary>
        private const string RevisionKey = "inn_clan_members_rev";
        /// <summary>
        /// Member register format. Read treats 0 as the older layout and remaps Bondi entries to
        /// Hersir. Write always stores 1.
        /// </summary>
        private const string VersionKey = "inn_clan_members_ver";
        private const string SuccessorKey = "inn_clan_successor";
        private const string EventSequenceKey = "inn_clan_event_seq";
        private const string EventsKey = "inn_clan_events";
        private const string DiplomacyKey = "inn_clan_diplomacy";
        private const string DefenseCallsKey = "inn_clan_defense_calls";
        private const string SnapshotKey = "inn_clan_snapshot";
        private const string SnapshotClanIdKey = "inn_clan_snapshot_id";
        private const string SnapshotRevisionKey = "inn_clan_snapshot_rev";
        private const string TradeSharingKey = "inn_clan_trade_sharing";
        private const string WarParticipantsKey = "inn_clan_war_participants";
        private const string RaidWindowsKey = "inn_clan_raid_windows";
        /// <summary>
        /// Internal so that code outside this class can use these keys. CaptureSnapshot and
        /// RecoverFromSnapshot carry them along with the private keys.
        /// </summary>
        internal const string PendingRelationshipNoticesKey = "inn_clan_pending_relationship_notices";
        internal const string RelationshipNoticeSequenceKey = "inn_clan_relationship_notice_seq";
        internal const string ReceivedRelationshipSequencesKey =
            "inn_clan_received_relationship_seq";
        internal const string PendingVillageLinksKey = "inn_clan_pending_village_links";

        /// <summary>
        /// AppendEvent keeps the 32 newest events. SetRelationship caps relationships at 32, and
        /// SnapshotRowsValid also uses that figure for trade partners and relationship notices.
        /// Members, invitations and applications are capped at 128 each. SnapshotRowsValid also
        /// uses 128 to bound received notice pairs and pending village links.
        /// </summary>
        private const int MaximumEvents = 32;
        private const int MaximumRelationships = 32;
        private const int MaximumMembers = 128;
        private const int MaximumInvitations = 128;
        private const int MaximumApplications = 128;
        /// <summary>
        /// These lifetimes are DateTime ticks, the clock used by SetRelationship, RelationshipOf
        /// and DefenseCalls. For example, 7 days is 7 × 864,000,000,000 = 6,048,000,000,000 ticks.
        /// </summary>
        internal static readonly long AllianceOfferLifetimeTicks = TimeSpan.FromDays(7.0).Ticks;
        internal static readonly long DefenseCallLifetimeTicks = TimeSpan.FromMinutes(15.0).Ticks;
        internal static readonly long WarCeasefireLifetimeTicks = TimeSpan.FromHours(24.0).Ticks;
        /// <summary>
        /// This value is in seconds of the network clock (NetworkSecondsNow), the clock used for
        /// raid windows and raid marks. It is not in the tick units of the lifetimes above.
        /// </summary>
        internal const long RaidWindowLifetimeSeconds = 900; // window after a confirmed hit
        /// <summary>
        /// Raid mark keys are written on a settlement ZDO, not on the clan root. They hold the
        /// attacking clan id, an expiry in network seconds, and comma-separated raider and defender
        /// player ids.
        /// </summary>
        private const string RaidMarkClanKey = "inn_raid_mark_clan";
        private const string RaidMarkUntilKey = "inn_raid_mark_until";
        private const string RaidMarkRaidersKey = "inn_raid_mark_raiders";
        private const string RaidMarkDefendersKey = "inn_raid_mark_defenders";

        /// <summary>
        /// Bit flags, so one value can hold several permissions. PermissionsFor returns their union
        /// for a rank.
        /// </summary>
        [Flags]
        internal enum Permission
        {
            None = 0,
            InviteMembers = 1 << 0,
            RemoveMembers = 1 << 1,
            AssignRoles = 1 << 2,
            ManageSettlements = 1 << 3,
            ManageTrade = 1 << 4,
            DefendSettlements = 1 << 5
        }

        /// <summary>
        /// These numeric values are what member records store. Read and SnapshotRowsValid accept
        /// only Hirdman, Hersir and Bondi in the register. Jarl comes from the founder key, and
        /// None means the player is not listed.
        /// </summary>
        internal enum Rank
        {
            None = 0,
            Hirdman = 1,
            Hersir = 2,
            Bondi = 3,
            Jarl = 4
        }

        /// <summary>
        /// One register entry. When written, Name is stored hex-encoded so that it cannot break the
        /// ':' and '|' delimiters.
        /// </summary>
        internal sealed class Member
        {
            internal long PlayerId;
            internal Rank Rank;
            internal string Name = "";
        }

        /// <summary>
        /// InvitedBy is the inviting player's id. Invitations drops records where it is 0.
        /// </summary>
        internal sealed class Invitation
        {
            internal long PlayerId;
            internal long InvitedBy;
            internal string Name = "";
        }

        // Inbound join interest.
        internal sealed class Application
        {
            internal long PlayerId;
            internal string Name = "";
        }

        /// <summary>
        /// Sequence comes from the per-clan EventSequenceKey counter, so events order by it. Action
        /// and Detail are stored hex-encoded.
        /// </summary>
        internal sealed class Event
        {
            internal int Sequence;
            internal long ActorId;
            internal long SubjectId;
            internal string Action = "";
            internal string Detail = "";
        }

        /// <summary>
        /// State codes exactly as stored in diplomacy records. SetRelationship treats 0 as
        /// "remove". Pending, WarPending and Ceasefire are timed and lapse once ExpiresAt passes.
        /// Incoming is kept only for Pending and WarPending.
        /// </summary>
        internal sealed class Relationship
        {
            internal const int Pending = 1;
            internal const int Allied = 2;
            internal const int WarPending = 3;
            internal const int AtWar = 4;
            internal const int Ceasefire = 5;
            internal int State;
            internal string ClanId = "";
            /// <summary>
            /// DateTime ticks. It is 0 for untimed states, and a 2-field record also reads back as
            /// 0.
            /// </summary>
            internal long ExpiresAt;
            internal bool Incoming;
        }

        // A call for help at a settlement, live until it expires.
        internal sealed class DefenseCall
        {
            /// <summary>
            /// Stored codes are always 12 characters. ExpiresAt is in DateTime ticks, and
            /// DefenseCalls drops calls once it passes.
            /// </summary>
            internal string SettlementCode = "";
            internal long CallerId;
            internal long ExpiresAt;
            /// <summary>
            /// DefenseCalls fills this list without duplicates or zero ids.
            /// </summary>
            internal List<long> Responders = new List<long>();
        }

        // A raid window against another clan, tied to the settlement where it started.
        internal sealed class RaidWindow
        {
            /// <summary>
            /// OtherClanId is a GUID in N format. ExpiresAt is in network seconds, compared against
            /// NetworkSecondsNow.
            /// </summary>
            internal string OtherClanId = "";
            internal string SettlementCode = "";
            internal long ExpiresAt;
        }

        // Permissions granted by each rank.
        internal static Permission PermissionsFor(Rank rank)
        {
            // Jarl holds all six flags. Hersir holds every flag except ManageSettlements. Bondi
            // holds only ManageSettlements. Hirdman and None get no permissions.
            switch (rank)
            {
                case Rank.Jarl:
                    return Permission.InviteMembers | Permission.RemoveMembers | Permission.AssignRoles | Permission.ManageSettlements | Permission.ManageTrade | Permission.DefendSettlements;
                case Rank.Hersir:
                    return Permission.InviteMembers | Permission.RemoveMembers | Permission.AssignRoles | Permission.ManageTrade | Permission.DefendSettlements;
                case Rank.Bondi:
                    return Permission.ManageSettlements;
                default:
                    return Permission.None;
            }
        }

        // A Jarl may manage any rank but Jarl; a Hersir only Hirdman and Bondi.
        internal static bool MayManageRank(Rank actor, Rank target)
        {
            // None and Jarl are never valid targets, so the founder's derived rank can never be
            // managed through this check.
            if (target == Rank.None || target == Rank.Jarl) return false;
            return actor == Rank.Jarl || (actor == Rank.Hersir && (target == Rank.Hirdman || target == Rank.Bondi));
        }

        internal static bool MayAssignRank(Rank actor, Rank target)
        {
            // Same rule as MayManageRank, applied to assignment. For example, a Hersir may assign
            // Bondi but not Hersir, while a Jarl may assign any of Hirdman, Hersir or Bondi.
            if (target == Rank.None || target == Rank.Jarl) return false;
            return actor == Rank.Jarl || (actor == Rank.Hersir && (target == Rank.Hirdman || target == Rank.Bondi));
        }

        internal static string NameOf(ZDO zdo)
        {
            // A null ZDO yields "" or 0 rather than throwing. The accessors below follow the same
            // pattern, so callers can pass a ZDO that failed to resolve.
            return zdo == null ? "" : zdo.GetString(NameKey, "");
        }

        internal static string IdOf(ZDO zdo)
        {
            return zdo == null ? "" : zdo.GetString(IdKey, "");
        }

        internal static string SettlementClanIdOf(ZDO zdo)
        {
            return zdo == null ? "" : zdo.GetString(SettlementClanIdKey, "");
        }

        // The clan a pending join request on this settlement targets.
        internal static string JoinRequestOf(ZDO zdo)
        {
            return zdo == null ? "" : zdo.GetString(JoinRequestClanIdKey, "");
        }

        /// <summary>
        /// Player id of whoever placed the pending join request. It is 0 when there is none.
        /// </summary>
        internal static long JoinRequestedBy(ZDO zdo)
        {
            return zdo == null ? 0L : zdo.GetLong(JoinRequestByKey, 0L);
        }

        internal static long FounderOf(ZDO zdo)
        {
            return zdo == null ? 0L : zdo.GetLong(FounderKey, 0L);
        }

        /// <summary>
        /// 0 means no successor is nominated.
        /// </summary>
        internal static long SuccessorOf(ZDO zdo)
        {
            return zdo == null ? 0L : zdo.GetLong(SuccessorKey, 0L);
        }

        internal static int RevisionOf(ZDO zdo)
        {
            return zdo == null ? 0 : zdo.GetInt(RevisionKey, 0);
        }

        internal static void Touch(ZDO zdo)
        {
            // Bumps the revision only on a valid ZDO the local peer owns. Several writers below
            // instead bump RevisionKey directly, without this check.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
        }

        internal static bool Exists(ZDO zdo)
        {
            // A clan exists on a ZDO exactly when its name is non-blank. Every owner-gated clan
            // mutator depends on this test.
            return !string.IsNullOrWhiteSpace(NameOf(zdo));
        }

        internal static bool SharesTradeWith(ZDO zdo, string otherClanId)
        {
            // The partner list keeps only N-format GUIDs, so an id in any other format never
            // matches.
            return TradePartners(zdo).Contains(otherClanId);
        }

        internal static bool IsWarParticipant(ZDO zdo, long playerId)
        {
            // Current membership is required as well, so an id left behind in the participant list
            // does not count.
            return IsMember(zdo, playerId) && WarParticipants(zdo).Contains(playerId);
        }

        internal static List<RaidWindow> RaidWindows(ZDO zdo)
        {
            var result = new List<RaidWindow>();
            // Records look like otherClan:settlementCode:expiry and are separated by '|'.
            // Malformed records and later duplicates for the same clan are skipped. Expired
            // windows are still returned, so callers that need live windows must check ExpiresAt.
            string csv = zdo == null ? "" : zdo.GetString(RaidWindowsKey, "");
            foreach (string part in csv.Split('|'))
            {
                string[] f = part.Split(':');
                long expires;
                Guid other;
                if (f.Length != 3 || !Guid.TryParseExact(f[0], "N", out other)
                    || f[1].Length != 12 || !long.TryParse(f[2], out expires) || expires <= 0
                    || result.Exists(r => r.OtherClanId == f[0])) continue;
                result.Add(new RaidWindow { OtherClanId = f[0], SettlementCode = f[1], ExpiresAt = expires });
            }
            return result;
        }

        internal static RaidWindow ActiveRaidAgainst(ZDO zdo, string otherClanId)
        {
            // A window whose expiry equals now is treated as over.
            return RaidWindows(zdo).Find(r =>
                r.OtherClanId == otherClanId && r.ExpiresAt > NetworkSecondsNow());
        }

        // Records a raid window against another clan; at most eight are kept.
        internal static bool SetRaidWindow(ZDO zdo, string otherClanId,
            string settlementCode, long expiresAt)
        {
            Guid other;
            // The expiry must be in the future, so a window is always live at the moment it is
            // stored. The code must be exactly 12 characters, as RaidWindows expects when parsing.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo)
                || !Guid.TryParseExact(otherClanId, "N", out other)
                || settlementCode == null || settlementCode.Length != 12
                || expiresAt <= NetworkSecondsNow()) return false;
            List<RaidWindow> windows = RaidWindows(zdo);
            // Expired windows and any earlier window against the same clan are pruned before the
            // cap check. Replacing a clan's own window therefore never trips the limit.
            windows.RemoveAll(r => r.ExpiresAt <= NetworkSecondsNow() || r.OtherClanId == otherClanId);
            // The cap counts only live windows for other clans. For example, with 8 stored and 1
            // expired, the prune leaves 7 and the new window is added.
            if (windows.Count >= 8) return false;
            windows.Add(new RaidWindow
            {
                OtherClanId = otherClanId, SettlementCode = settlementCode, ExpiresAt = expiresAt
            });
            WriteRaidWindows(zdo, windows);
            return true;
        }

        private static long NetworkSecondsNow()
        {
            // Whole seconds of network time. When ZNet.instance is null this returns 0, so any
            // positive expiry then counts as being in the future.
            return ZNet.instance == null ? 0L : (long)ZNet.instance.GetTimeSeconds();
        }

        // Parses a comma-separated id list, skipping bad and zero entries.
        private static List<long> ReadIds(string csv)
        {
            // An empty input splits into one empty part, which TryParse rejects, so "" yields an
            // empty list.
            var ids = new List<long>();
            foreach (string part in csv.Split(','))
            {
                long id;
                if (long.TryParse(part, out id) && id != 0) ids.Add(id);
            }
            return ids;
        }

        internal static bool ActiveRaidMark(ZDO settlement, out string attackerClan,
            out List<long> raiders)
        {
            List<long> defenders;
            // Same check as the four-output overload, with the defender list discarded.
            return ActiveRaidMark(settlement, out attackerClan, out raiders, out defenders);
        }

        internal static bool ActiveRaidMark(ZDO settlement, out string attackerClan,
            out List<long> raiders, out List<long> defenders)
        {
            attackerClan = "";
            raiders = null;
            defenders = null;
            // A mark is active only while its stored until is after now and its attacker id is 32
            // characters. When false is returned, raiders and defenders are null.
            if (settlement == null || !settlement.IsValid()) return false;
            if (settlement.GetLong(RaidMarkUntilKey, 0) <= NetworkSecondsNow()) return false;
            attackerClan = settlement.GetString(RaidMarkClanKey, "");
            // If this check fails, attackerClan still holds whatever string was stored.
            if (attackerClan.Length != 32) return false;
            raiders = ReadIds(settlement.GetString(RaidMarkRaidersKey, ""));
            defenders = ReadIds(settlement.GetString(RaidMarkDefendersKey, ""));
            return true;
        }

        internal static long RaidMarkUntil(ZDO settlement)
        {
            // Returns the raw stored expiry, even if it has already passed.
            if (settlement == null || !settlement.IsValid()) return 0L;
            return settlement.GetLong(RaidMarkUntilKey, 0);
        }

        // until <= 0 clears the mark. raiders/defenders are comma-separated member ids; lists
        // longer than 4096 characters are stored empty.
        internal static bool SetRaidMark(ZDO settlement, string attackerClan, long until,
            string raiders, string defenders = "")
        {
            // Both setting and clearing need an owned ZDO and a 32-character attacker id.
            if (settlement == null || !settlement.IsValid() || !settlement.IsOwner()
                || attackerClan == null || attackerClan.Length != 32) return false;
            if (until <= 0)
            {
                // Clear only if the caller names the active attacker.
                if (settlement.GetString(RaidMarkClanKey, "") != attackerClan) return false;
                // Clearing zeroes the expiry and both lists but leaves the clan id. ActiveRaidMark
                // then fails on its time check.
                settlement.Set(RaidMarkUntilKey, 0L);
                settlement.Set(RaidMarkRaidersKey, "");
                settlement.Set(RaidMarkDefendersKey, "");
                return true;
            }
            // Setting overwrites any existing mark, whichever clan it named.
            settlement.Set(RaidMarkClanKey, attackerClan);
            settlement.Set(RaidMarkUntilKey, until);
            // A list longer than 4096 characters is stored empty rather than cut short, so a
            // partial id list never appears.
            settlement.Set(RaidMarkRaidersKey,
                raiders != null && raiders.Length <= 4096 ? raiders : "");
            settlement.Set(RaidMarkDefendersKey,
                defenders != null && defenders.Length <= 4096 ? defenders : "");
            return true;
        }

        internal static string WarParticipantList(ZDO zdo)
        {
            var result = new List<long>();
            // Only ids that are still members are joined. For example, a stored "5,9" where 9 has
            // left gives "5".
            foreach (long id in WarParticipants(zdo)) if (IsMember(zdo, id)) result.Add(id);
            return string.Join(",", result);
        }

        internal static bool RemoveRaidWindow(ZDO zdo, string otherClanId)
        {
            // Unlike SetRaidWindow, this needs neither an existing clan nor a GUID-shaped id. Only
            // an exact match on OtherClanId removes a window.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || string.IsNullOrEmpty(otherClanId))
                return false;
            List<RaidWindow> windows = RaidWindows(zdo);
            // When nothing matched, nothing is written and the revision stays unchanged.
            if (windows.RemoveAll(r => r.OtherClanId == otherClanId) == 0) return false;
            WriteRaidWindows(zdo, windows);
            return true;
        }

        private static void WriteRaidWindows(ZDO zdo, List<RaidWindow> raids)
        {
            // Serializes in the layout RaidWindows parses. For example, one window becomes
            // otherId:code:5400 and several are joined with '|'.
            var csv = new StringBuilder();
            foreach (RaidWindow raid in raids)
            {
                if (csv.Length > 0) csv.Append('|');
                csv.Append(raid.OtherClanId).Append(':')
                    .Append(raid.SettlementCode).Append(':').Append(raid.ExpiresAt);
            }
            zdo.Set(RaidWindowsKey, csv.ToString());
            // The revision is bumped without an owner check. Both callers check ownership before
            // this point.
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
        }

        private static List<long> WarParticipants(ZDO zdo)
        {
            var result = new List<long>();
            // Reading removes duplicates and zero ids while keeping the first occurrence's order.
            foreach (string part in (zdo == null ? "" : zdo.GetString(WarParticipantsKey, "")).Split(','))
            {
                long id;
                if (long.TryParse(part, out id) && id != 0L && !result.Contains(id)) result.Add(id);
            }
            return result;
        }

        internal static bool SetWarParticipation(ZDO zdo, long playerId, bool enabled)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !IsMember(zdo, playerId))
                return false;
            List<long> participants = WarParticipants(zdo);
            // When the flag already has the requested value, false is returned, with no write, no
            // revision bump and no event.
            if (participants.Contains(playerId) == enabled) return false;
            if (enabled) participants.Add(playerId);
            else participants.Remove(playerId);
            zdo.Set(WarParticipantsKey, string.Join(",", participants));
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            // The event names the player as both actor and subject.
            AppendEvent(zdo, playerId, playerId,
                enabled ? "war-participation-enabled" : "war-participation-disabled", "");
            return true;
        }

        private static List<string> TradePartners(ZDO zdo)
        {
            var result = new List<string>();
            // Only N-format GUIDs, 32 hex digits without hyphens, are kept, and duplicates are
            // skipped.
            foreach (string part in (zdo == null ? "" : zdo.GetString(TradeSharingKey, "")).Split('|'))
            {
                Guid clan;
                if (Guid.TryParseExact(part, "N", out clan) && !result.Contains(part)) result.Add(part);
            }
            return result;
        }

        internal static bool SetTradeSharing(ZDO zdo, string otherClanId, bool enabled)
        {
            Guid other;
            // Both enabling and disabling need ClanNetwork.IsAlliedWith to report an alliance.
            // ClearTradeSharing removes a partner without that requirement.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo)
                || !Guid.TryParseExact(otherClanId, "N", out other)
                || !ClanNetwork.IsAlliedWith(zdo, otherClanId)) return false;
            List<string> partners = TradePartners(zdo);
            // A request that matches the current state is a no-op and returns false.
            if (partners.Contains(otherClanId) == enabled) return false;
            if (enabled && !partners.Contains(otherClanId))
            {
                // Caps the list at 32 partners, the same limit SnapshotRowsValid enforces.
                if (partners.Count >= 32) return false;
                partners.Add(otherClanId);
            }
            else if (!enabled) partners.RemoveAll(id => id == otherClanId);
            zdo.Set(TradeSharingKey, string.Join("|", partners));
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            return true;
        }

        internal static bool ClearTradeSharing(ZDO zdo, string otherClanId)
        {
            // Needs neither an alliance nor a GUID check, so a clan that is no longer allied can
            // still be removed from the list.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || string.IsNullOrEmpty(otherClanId)) return false;
            List<string> partners = TradePartners(zdo);
            if (partners.RemoveAll(id => id == otherClanId) == 0) return false;
            zdo.Set(TradeSharingKey, string.Join("|", partners));
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            return true;
        }

        internal static bool EnsureId(ZDO zdo)
        {
            // Works only on an existing clan that the local peer owns.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo)) return false;
            string id = IdOf(zdo);
            if (string.IsNullOrEmpty(id))
            {
                // Generates an id only when none exists. N format matches the GUID checks used
                // throughout.
                id = Guid.NewGuid().ToString("N");
                zdo.Set(IdKey, id);
            }
            // There are three cases. An empty link is set to the clan's id and the revision is
            // bumped. A link already equal to the id returns true without writing anything. A link
            // to another id is left unchanged, but the revision is still bumped.
            if (string.IsNullOrEmpty(SettlementClanIdOf(zdo))) zdo.Set(SettlementClanIdKey, id);
            else if (SettlementClanIdOf(zdo) == id) return true;
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            return true;
        }

        // A join request is only recorded for a settlement that has no clan link yet.
        internal static bool ApplyJoinRequest(ZDO settlement, long requesterId, string clanId)
        {
            Guid clan;
            // Refused once the settlement has any clan link. A later request replaces an earlier
            // one, overwriting both the clan id and the requester.
            if (settlement == null || !settlement.IsValid() || !settlement.IsOwner()
                || requesterId == 0L || string.IsNullOrEmpty(clanId)
                || !Guid.TryParseExact(clanId, "N", out clan)
                || !string.IsNullOrEmpty(SettlementClanIdOf(settlement))) return false;
            settlement.Set(JoinRequestClanIdKey, clanId);
            settlement.Set(JoinRequestByKey, requesterId);
            return true;
        }

        internal static bool ApplyClanLink(ZDO settlement, string clanId)
        {
            Guid clan;
            if (settlement == null || !settlement.IsValid() || !settlement.IsOwner()
                || string.IsNullOrEmpty(clanId) || !Guid.TryParseExact(clanId, "N", out clan))
                return false;
            string current = SettlementClanIdOf(settlement);
            // Relinking to the same clan is allowed and clears the snapshot again. An existing
            // link to a different clan blocks the call.
            if (current.Length > 0 && current != clanId) return false;
            settlement.Set(SettlementClanIdKey, clanId);
            // A snapshot captured before the link would shadow newer ones, so it is dropped.
            settlement.Set(SnapshotKey, "");
            settlement.Set(SnapshotClanIdKey, "");
            settlement.Set(SnapshotRevisionKey, 0);
            // Linking consumes any pending join request.
            settlement.Set(JoinRequestClanIdKey, "");
            settlement.Set(JoinRequestByKey, 0L);
            return true;
        }

        internal static bool ClearJoinRequest(ZDO settlement, long requesterId)
        {
            // Only the player who placed the request can clear it. For example, with a request by
            // 42, a call with id 7 returns false.
            if (settlement == null || !settlement.IsValid() || !settlement.IsOwner()
                || requesterId == 0L || JoinRequestedBy(settlement) != requesterId) return false;
            settlement.Set(JoinRequestClanIdKey, "");
            settlement.Set(JoinRequestByKey, 0L);
            return true;
        }

        internal static bool ClearClanLink(ZDO settlement)
        {
            // Refused on a settlement that itself carries a clan, because Exists holds there. Also
            // refused when there is no link to clear.
            if (settlement == null || !settlement.IsValid() || !settlement.IsOwner()
                || Exists(settlement) || string.IsNullOrEmpty(SettlementClanIdOf(settlement)))
                return false;
            settlement.Set(SettlementClanIdKey, "");
            // The snapshot belongs to the link, so it is dropped together with the link.
            settlement.Set(SnapshotKey, "");
            settlement.Set(SnapshotClanIdKey, "");
            settlement.Set(SnapshotRevisionKey, 0);
            return true;
        }

        internal static string CaptureSnapshot(ZDO root)
        {
            Guid clan;
            // Returns "" unless the local peer owns an existing clan whose id parses as an
            // N-format GUID.
            if (root == null || !root.IsValid() || !root.IsOwner() || !Exists(root)
                || !Guid.TryParseExact(IdOf(root), "N", out clan)) return "";
            // This order fixes each value's position from 0 to 19. TryReadSnapshot,
            // SnapshotRowsValid and RecoverFromSnapshot all address values by these positions.
            string[] values = {NameOf(root), IdOf(root), FounderOf(root).ToString(),
                root.GetString(MembersKey, ""), root.GetString(InvitationsKey, ""),
                RevisionOf(root).ToString(), root.GetInt(VersionKey, 0).ToString(),
                SuccessorOf(root).ToString(), root.GetInt(EventSequenceKey, 0).ToString(),
                root.GetString(EventsKey, ""), root.GetString(DiplomacyKey, ""),
                root.GetString(DefenseCallsKey, ""), root.GetString(TradeSharingKey, ""),
                root.GetString(WarParticipantsKey, ""),
                root.GetString(RaidWindowsKey, ""),
                root.GetString(PendingRelationshipNoticesKey, ""),
                root.GetLong(RelationshipNoticeSequenceKey, 0L).ToString(),
                root.GetString(ReceivedRelationshipSequencesKey, ""),
                root.GetString(PendingVillageLinksKey, ""),
                root.GetString(ApplicationsKey, "")};
            // After the format header, each value is written as its length, a colon, then the
            // value, with no separator. Values may therefore contain colons. For example, a name
            // "Ulf" starts the string as "7:3:Ulf".
            StringBuilder result = new StringBuilder("7:");
            foreach (string value in values) result.Append(value.Length).Append(':').Append(value);
            return result.ToString();
        }

        // Keeps the newest valid snapshot of the linked clan on the settlement for recovery.
        internal static bool StoreSnapshot(ZDO settlement, string clanId, string snapshot)
        {
            string[] values;
            int revision;
            // Accepted only if the settlement links to clanId, the snapshot names the same clan,
            // its rows validate, and its revision is strictly greater than the stored one. An
            // equal or older capture returns false.
            if (settlement == null || !settlement.IsValid() || !settlement.IsOwner()
                || SettlementClanIdOf(settlement) != clanId
                || !TryReadSnapshot(snapshot, out values) || values[1] != clanId
                || !int.TryParse(values[5], out revision) || !SnapshotRowsValid(values)
                || revision <= settlement.GetInt(SnapshotRevisionKey, 0)) return false;
            settlement.Set(SnapshotKey, snapshot);
            settlement.Set(SnapshotClanIdKey, clanId);
            settlement.Set(SnapshotRevisionKey, revision);
            return true;
        }

        internal static bool HasRecoverySnapshot(ZDO settlement, string clanId)
        {
            string[] values;
            int revision;
            // Read-only check. The stored revision must equal the snapshot's own, which
            // StoreSnapshot ensures by writing both values together.
            return settlement != null && settlement.IsValid()
                && settlement.GetString(SnapshotClanIdKey, "") == clanId
                && TryReadSnapshot(settlement.GetString(SnapshotKey, ""), out values)
                && values[1] == clanId && SnapshotRowsValid(values)
                && int.TryParse(values[5], out revision)
                && revision == settlement.GetInt(SnapshotRevisionKey, 0);
        }

        internal static bool RecoverFromSnapshot(ZDO settlement, string clanId, long adminId)
        {
            string[] v;
            long founder;
            int revision, format, eventSequence;
            long successor;
            long noticeSequence;
            Guid clan;
            // Refused if the settlement already has a clan name or id, so a restore never
            // overwrites a live clan. It also needs the link, the snapshot's clan and the stored
            // revision to agree, and a revision of at least 1.
            if (settlement == null || !settlement.IsValid() || !settlement.IsOwner()
                || Exists(settlement) || IdOf(settlement).Length != 0
                || SettlementClanIdOf(settlement) != clanId
                || settlement.GetString(SnapshotClanIdKey, "") != clanId
                || !TryReadSnapshot(settlement.GetString(SnapshotKey, ""), out v)
                || !SnapshotRowsValid(v) || v[1] != clanId
                || !long.TryParse(v[2], out founder) || founder == 0L
                || !int.TryParse(v[5], out revision) || revision < 1
                || revision != settlement.GetInt(SnapshotRevisionKey, 0)
                || !Guid.TryParseExact(clanId, "N", out clan)) return false;
            // Copies every value back to its key by position. Numeric values that do not parse
            // fall back to format 1, successor 0, and sequences of 0.
            settlement.Set(NameKey, v[0]); settlement.Set(IdKey, clanId);
            settlement.Set(FounderKey, founder); settlement.Set(MembersKey, v[3]);
            settlement.Set(InvitationsKey, v[4]); settlement.Set(RevisionKey, revision);
            settlement.Set(VersionKey, int.TryParse(v[6], out format) ? format : 1);
            settlement.Set(SuccessorKey, long.TryParse(v[7], out successor) ? successor : 0L);
            settlement.Set(EventSequenceKey, int.TryParse(v[8], out eventSequence) ? eventSequence : 0);
            settlement.Set(EventsKey, v[9]); settlement.Set(DiplomacyKey, v[10]);
            settlement.Set(DefenseCallsKey, v[11]); settlement.Set(TradeSharingKey, v[12]);
            settlement.Set(WarParticipantsKey, v[13]);
            settlement.Set(RaidWindowsKey, v[14]);
            settlement.Set(PendingRelationshipNoticesKey, v[15]);
            settlement.Set(RelationshipNoticeSequenceKey,
                long.TryParse(v[16], out noticeSequence) ? noticeSequence : 0L);
            settlement.Set(ReceivedRelationshipSequencesKey, v[17]);
            settlement.Set(PendingVillageLinksKey, v[18]);
            settlement.Set(ApplicationsKey, v.Length > 19 ? v[19] : "");
            // The event names the admin as actor and the restored founder as subject, with the
            // settlement code as detail. AppendEvent also bumps the revision and publishes.
            AppendEvent(settlement, adminId, founder, "clan-root-recovered",
                Trade.SettlementCode.Of(settlement));
            return true;
        }

        private static bool TryReadSnapshot(string snapshot, out string[] values)
        {
            values = null;
            // The whole input is limited to 65536 characters before any parsing.
            if (string.IsNullOrEmpty(snapshot) || snapshot.Length > 65536) return false;
            int split = snapshot.IndexOf(':');
            int format;
            // The header is the text before the first colon and must parse to a format from 1 to
            // 7.
            if (split <= 0 || !int.TryParse(snapshot.Substring(0, split), out format)
                || (format < 1 || format > 7)) return false;
            // Number of values for each format: 1→12, 2→13, 3→14, 4→15, 5→18, 6→19, 7→20.
            int count = format == 2 ? 13 : format == 3 ? 14 : format == 4 ? 15 :
                format == 5 ? 18 : format == 6 ? 19 : format == 7 ? 20 : 12;
            string[] parsed = new string[count];
            int position = split + 1;
            for (int i = 0; i < parsed.Length; i++)
            {
                // Reads one length-prefixed value. For example, at "3:Ulf" the colon is found, the
                // length parses as 3, "Ulf" is taken, and position moves past the 'f'.
                int colon = snapshot.IndexOf(':', position); int length; int start;
                if (colon < position || !int.TryParse(snapshot.Substring(position, colon - position),
                        out length)
                    || length < 0 || length > 65536 || colon + 1 + length > snapshot.Length) return false;
                start = colon + 1; parsed[i] = snapshot.Substring(start, length);
                position = start + length;
            }
            long founder; Guid clan;
            // The values must use up the input exactly, so trailing text fails. The name must be
            // non-blank, the id an N-format GUID, and the founder nonzero.
            if (position != snapshot.Length || string.IsNullOrWhiteSpace(parsed[0])
                || !Guid.TryParseExact(parsed[1], "N", out clan) || !long.TryParse(parsed[2], out founder)
                || founder == 0L) return false;
            // Formats older than 7 are padded to 20 values with "", so callers can always index 0
            // through 19.
            if (format < 7)
            {
                int v2Length = parsed.Length;
                Array.Resize(ref parsed, 20);
                for (int i = v2Length; i < parsed.Length; i++) parsed[i] = "";
            }
            if (format < 6)
            {
                if (format == 1) parsed[12] = parsed[13] = parsed[14] = "";
                else if (format == 2) parsed[13] = parsed[14] = "";
                else if (format == 3) parsed[14] = "";
                // Formats up to 4 get "0" for the notice sequence so that the long parse in
                // SnapshotRowsValid succeeds. An empty string there would fail it.
                if (format <= 4) parsed[16] = "0";
            }
            values = parsed;
            return true;
        }

        private static bool SnapshotRowsValid(string[] values)
        {
            long founder;
            int revision, successor, eventSequence;
            // Scalar checks first: founder nonzero, revision at least 1, the member format at
            // position 6 either 0 or 1, successor and event sequence not negative, and a size
            // limit for each list. Any bad record then rejects the whole snapshot, unlike the
            // tolerant readers.
            if (values == null || values.Length != 20 || !long.TryParse(values[2], out founder)
                || founder == 0L || !int.TryParse(values[5], out revision) || revision < 1
                || !int.TryParse(values[6], out successor) || (successor != 0 && successor != 1)
                || !long.TryParse(values[7], out long successorId) || successorId < 0
                || !int.TryParse(values[8], out eventSequence) || eventSequence < 0
                || values[3].Length > 32768 || values[4].Length > 16384
                || values[9].Length > 16384 || values[10].Length > 4096
                || values[11].Length > 8192 || values[12].Length > 4096
                || values[13].Length > 4096 || values[14].Length > 4096
                || values[15].Length > 8192 || values[17].Length > 8192
                || values[18].Length > 8192 || values[19].Length > 16384
                || !long.TryParse(values[16], out long noticeSequence) || noticeSequence < 0)
                return false;
            // Relationship notices have 6 fields. The GUID id must be unique, the sequence must
            // lie from 1 to the stored notice sequence, the category from 0 to 5, the detail must
            // not be negative, and the action must be one IsRelationshipAction accepts. At most 32
            // notices are allowed.
            var noticeIds = new HashSet<string>();
            foreach (string raw in values[15].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                long notice, counterparty, detail;
                int category;
                if (fields.Length != 6
                    || !Guid.TryParseExact(fields[0], "N", out _) || !noticeIds.Add(fields[0])
                    || !long.TryParse(fields[1], out notice) || notice < 1L || notice > noticeSequence
                    || !long.TryParse(fields[2], out counterparty) || counterparty == 0L
                    || !int.TryParse(fields[3], out category) || category < 0 || category > 5
                    || !long.TryParse(fields[4], out detail) || detail < 0L
                    || !IsRelationshipAction(fields[5]))
                    return false;
            }
            if (noticeIds.Count > MaximumRelationships) return false;
            // Received sequences are a GUID and a sequence of at least 1. Each GUID may appear
            // once, with at most 128 in all.
            var receivedNoticePairs = new HashSet<string>();
            foreach (string raw in values[17].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                long received;
                if (fields.Length != 2 || !Guid.TryParseExact(fields[0], "N", out _)
                    || !receivedNoticePairs.Add(fields[0])
                    || !long.TryParse(fields[1], out received) || received < 1L)
                    return false;
            }
            if (receivedNoticePairs.Count > MaximumMembers) return false;
            // Pending village links are a 12-character code and a nonzero id. Codes must be
            // unique, with at most 128.
            var pendingLinks = new HashSet<string>();
            foreach (string raw in values[18].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                long settlement;
                if (fields.Length != 2 || fields[0].Length != 12 || !pendingLinks.Add(fields[0])
                    || !long.TryParse(fields[1], out settlement) || settlement == 0L) return false;
            }
            if (pendingLinks.Count > MaximumMembers) return false;
            // The founder must not appear in the register, ranks must be Hirdman to Bondi, and
            // names must be hex. The member set collected here is used by the invitation and war
            // checks below.
            var members = new HashSet<long>();
            foreach (string raw in values[3].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                long id;
                int rank;
                if (fields.Length != 3 || !long.TryParse(fields[0], out id) || id == 0L
                    || id == founder || !members.Add(id) || !int.TryParse(fields[1], out rank)
                    || rank < (int)Rank.Hirdman || rank > (int)Rank.Bondi
                    || !IsHex(fields[2])) return false;
            }
            // An invitation may not name a current member, and each player may be invited only
            // once.
            var invitations = new HashSet<long>();
            foreach (string raw in values[4].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                long id, by;
                if (fields.Length != 3 || !long.TryParse(fields[0], out id) || id == 0L
                    || !long.TryParse(fields[1], out by) || by == 0L || members.Contains(id)
                    || !invitations.Add(id) || !IsHex(fields[2])) return false;
            }
            // An event's sequence may not exceed the event counter at position 8.
            foreach (string raw in values[9].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                int sequence; long actor, subject;
                if (fields.Length != 5 || !int.TryParse(fields[0], out sequence) || sequence < 1
                    || sequence > eventSequence || !long.TryParse(fields[1], out actor) || actor == 0L
                    || !long.TryParse(fields[2], out subject) || subject == 0L
                    || !IsHex(fields[3]) || !IsHex(fields[4])) return false;
            }
            // Diplomacy records have 2 to 4 fields, with a state from 1 to 5. A fourth field must
            // be "1".
            foreach (string raw in values[10].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                int state;
                if (fields.Length < 2 || fields.Length > 4
                    || !Guid.TryParseExact(fields[0], "N", out _)
                    || !int.TryParse(fields[1], out state)
                    || (fields.Length == 3 && !long.TryParse(fields[2], out long _))
                    || (fields.Length == 4 && fields[3] != "1")
                    || state < 1 || state > 5) return false;
            }
            // A defense call needs a 12-character code, a nonzero caller and a positive expiry.
            // Its responder list may be empty.
            foreach (string raw in values[11].Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] fields = raw.Split(':');
                long caller; long expires;
                if (fields.Length != 4 || fields[0].Length != 12
                    || !long.TryParse(fields[1], out caller) || caller == 0L
                    || !long.TryParse(fields[2], out expires) || expires <= 0) return false;
                foreach (string id in fields[3].Split(','))
                {
                    long responder;
                    if (id.Length > 0 && (!long.TryParse(id, out responder) || responder == 0L))
                        return false;
                }
            }
            // Trade partners must be distinct GUIDs, at most 32.
            var tradePartners = new HashSet<string>();
            foreach (string raw in values[12].Split('|'))
            {
                if (raw.Length == 0) continue;
                if (!Guid.TryParseExact(raw, "N", out _) || !tradePartners.Add(raw)) return false;
            }
            if (tradePartners.Count > MaximumRelationships) return false;
            // War participant ids must be the founder or a listed member, each appearing once.
            var warIds = new HashSet<long>();
            foreach (string raw in values[13].Split(','))
            {
                if (raw.Length == 0) continue;
                long id;
                if (!long.TryParse(raw, out id) || id == 0L
                    || (id != founder && !members.Contains(id))
                    || !warIds.Add(id)) return false;
            }
            // Raid windows must name distinct clans. The return value enforces the same limit of 8
            // that SetRaidWindow does.
            var raidWindows = new HashSet<string>();
            foreach (string raw in (values[14] == null ? "" : values[14]).Split('|'))
            {
                if (raw.Length == 0) continue;
                string[] f = raw.Split(':');
                long expires;
                if (f.Length != 3 || !Guid.TryParseExact(f[0], "N", out _) || f[1].Length != 12
                    || !long.TryParse(f[2], out expires) || expires <= 0
                    || !raidWindows.Add(f[0])) return false;
            }
            return raidWindows.Count <= 8;
        }

        private static bool IsRelationshipAction(string action)
        {
            // Exact, case-sensitive match against the allowed notice actions.
            return action == "alliance-offered" || action == "alliance-accepted"
                || action == "alliance-declined" || action == "alliance-offer-cancelled"
                || action == "alliance-ended" || action == "war-offered"
                || action == "war-started" || action == "war-declined"
                || action == "war-offer-cancelled" || action == "war-ended";
        }

        private static bool IsHex(string value)
        {
            // Needs even length and only hex digits. An empty string passes, so an empty name or
            // detail is valid.
            if ((value.Length & 1) != 0) return false;
            for (int i = 0; i < value.Length; i++)
                if (!Uri.IsHexDigit(value[i])) return false;
            return true;
        }

        // The founder ranks as Jarl; everyone else has the rank the register lists.
        internal static Rank RankOf(ZDO zdo, long playerId)
        {
            // The founder ranks as Jarl only while the clan exists. Otherwise the first matching
            // register entry decides.
            if (playerId != 0L && playerId == FounderOf(zdo) && Exists(zdo)) return Rank.Jarl;
            foreach (Member member in Read(zdo))
                if (member.PlayerId == playerId) return member.Rank;
            return Rank.None;
        }

        // The founder or any listed member.
        internal static bool IsMember(ZDO zdo, long playerId)
        {
            // False for player 0 and for any ZDO without a clan.
            return Exists(zdo) && playerId != 0L && (playerId == FounderOf(zdo)
                || RankOf(zdo, playerId) != Rank.None);
        }

        internal static System.Collections.Generic.List<Member> Read(ZDO zdo)
        {
            var result = new System.Collections.Generic.List<Member>();
            string csv = zdo == null ? "" : zdo.GetString(MembersKey, "");
            // Format 0, meaning no VersionKey yet, turns on the Bondi remap below.
            int format = zdo == null ? 0 : zdo.GetInt(VersionKey, 0);
            foreach (string part in csv.Split('|'))
            {
                var fields = part.Split(':');
                long id;
                int rank;
                if (fields.Length != 3 || !long.TryParse(fields[0], out id) || id == 0) continue;
                // Rank values outside the enum, and None or Jarl, are skipped rather than stored.
                if (!int.TryParse(fields[1], out rank) || !Enum.IsDefined(typeof(Rank), rank)
                    || rank == (int)Rank.None || rank == (int)Rank.Jarl) continue;
                // Format 0 predates Hersir; its Bondi entries are read as Hersir.
                if (format == 0 && rank == (int)Rank.Bondi) rank = (int)Rank.Hersir;
                // FromHex yields "" for a name that is not valid hex, and the member is kept
                // anyway.
                result.Add(new Member { PlayerId = id, Rank = (Rank)rank, Name = FromHex(fields[2]) });
            }
            return result;
        }

        internal static bool Create(ZDO zdo, long founderId, string name)
        {
            // Refused when a clan already exists on the ZDO or the founder id is 0.
            if (zdo == null || founderId == 0L || Exists(zdo)) return false;
            name = CleanName(name);
            // A name that cleans to nothing, such as "<>" or only spaces, is refused.
            if (name.Length == 0) return false;
            zdo.Set(NameKey, name);
            string id = Guid.NewGuid().ToString("N");
            zdo.Set(IdKey, id);
            // The settlement link is set only when it is empty.
            if (string.IsNullOrEmpty(SettlementClanIdOf(zdo))) zdo.Set(SettlementClanIdKey, id);
            zdo.Set(FounderKey, founderId);
            // Writing the empty register also sets the member format to 1 and bumps the revision.
            Write(zdo, new System.Collections.Generic.List<Member>());
            AppendEvent(zdo, founderId, founderId, "founded", name);
            Diagnostics.Log("Innangard[clan]: '" + name + "' founded by " + founderId);
            return true;
        }

        // Only the founder renames the clan; a name that cleans to nothing or to the current one
        // changes nothing.
        internal static bool Rename(ZDO zdo, long requester, string name)
        {
            // Only the founder may rename the clan.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo) || requester == 0L
                || requester != FounderOf(zdo)) return false;
            name = CleanName(name);
            // For example, " Ulf " cleans to "Ulf". If the clan is already named "Ulf", false is
            // returned and no event is logged.
            if (name.Length == 0 || name == NameOf(zdo)) return false;
            zdo.Set(NameKey, name);
            AppendEvent(zdo, requester, requester, "renamed", name);
            Diagnostics.Log("Innangard[clan]: renamed to '" + name + "' by " + requester);
            return true;
        }

        // Rank None removes the member.
        internal static bool SetMember(ZDO zdo, long subjectId, Rank rank, string name)
        {
            // Jarl cannot be set here. Leadership changes only through AcceptSuccession.
            if (zdo == null || subjectId == 0L || !Enum.IsDefined(typeof(Rank), rank) || rank == Rank.Jarl)
                return false;
            var members = Read(zdo);
            // The cap applies only when adding a new id, so re-ranking an existing member still
            // works at 128.
            if (rank != Rank.None && members.Count >= MaximumMembers && !members.Exists(
                    member => member.PlayerId == subjectId))
                return false;
            // Removing then re-adding moves the member to the end of the register.
            members.RemoveAll(member => member.PlayerId == subjectId);
            if (rank != Rank.None)
                members.Add(new Member { PlayerId = subjectId, Rank = rank, Name = CleanName(name, 32) });
            Write(zdo, members);
            if (rank == Rank.None)
            {
                // Removing a member also drops them from the war participant list. Write has
                // already bumped the revision.
                List<long> warIds = WarParticipants(zdo);
                if (warIds.Remove(subjectId))
                    zdo.Set(WarParticipantsKey, string.Join(",", warIds));
            }
            if (rank == Rank.None && SuccessorOf(zdo) == subjectId)
            {
                // A removed heir loses the nomination.
                zdo.Set(SuccessorKey, 0L);
                // The event's actor is the current founder.
                AppendEvent(zdo, FounderOf(zdo), subjectId, "successor-nomination-cancelled", "");
            }
            return true;
        }

        internal static bool NominateSuccessor(ZDO zdo, long actorId, long successorId)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo) || actorId == 0L
                || actorId != FounderOf(zdo)) return false;
            // A successor id of 0 clears the nomination. It returns false when there was nothing
            // to clear.
            if (successorId == 0L)
            {
                long cleared = SuccessorOf(zdo);
                if (cleared == 0L) return false;
                zdo.Set(SuccessorKey, 0L);
                AppendEvent(zdo, actorId, cleared, "successor-nomination-cancelled", "");
                return true;
            }
            // The successor must be a member other than the founder. A new nomination replaces any
            // earlier one.
            if (successorId == actorId || !IsMember(zdo, successorId)) return false;
            zdo.Set(SuccessorKey, successorId);
            AppendEvent(zdo, actorId, successorId, "successor-nominated", "");
            return true;
        }

        internal static bool AcceptSuccession(ZDO zdo, long actorId)
        {
            // Only the nominated successor, while still a member, can accept.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo) || actorId == 0L
                || actorId != SuccessorOf(zdo) || !IsMember(zdo, actorId)) return false;
            long previous = FounderOf(zdo);
            var members = Read(zdo);
            // The outgoing founder's name is looked up before the switch. It comes only from
            // online players and is "" if they are offline.
            string previousName = OnlinePlayerName(previous);
            zdo.Set(FounderKey, actorId);
            zdo.Set(SuccessorKey, 0L);
            // The new founder leaves the register, because founder rank now comes from FounderKey.
            members.RemoveAll(member => member.PlayerId == actorId);
            Write(zdo, members);
            // The previous founder is re-added as Hersir under the name looked up above.
            SetMember(zdo, previous, Rank.Hersir, previousName);
            AppendEvent(zdo, actorId, previous, "leadership-transferred", "");
            return true;
        }

        private static string OnlinePlayerName(long playerId)
        {
            // Checks local Player objects first, then the server's player list, matching through
            // each character ZDO's player id.
            var players = Player.GetAllPlayers();
            if (players != null)
                foreach (Player player in players)
                    if (player != null && player.GetPlayerID() == playerId) return player.GetPlayerName();
            if (ZNet.instance != null && ZDOMan.instance != null)
                foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                {
                    ZDO characterZdo = ZDOMan.instance.GetZDO(info.m_characterID);
                    if (characterZdo != null && characterZdo.GetLong(ZDOVars.s_playerID, 0L) == playerId)
                        return info.m_name ?? "";
                }
            return "";
        }

        internal static List<Relationship> Relationships(ZDO zdo)
        {
            var result = new List<Relationship>();
            // Parses diplomacy records without discarding expired timed entries. RelationshipOf
            // hides those, and SetRelationship prunes them.
            string raw = zdo == null ? "" : zdo.GetString(DiplomacyKey, "");
            foreach (string part in raw.Split('|'))
            {
                string[] fields = part.Split(':');
                int state;
                long expires;
                if (fields.Length < 2 || fields.Length > 4
                    || !Guid.TryParseExact(fields[0], "N", out _)
                    || !int.TryParse(fields[1], out state)
                    || (state != Relationship.Pending && state != Relationship.Allied
                        && state != Relationship.WarPending && state != Relationship.AtWar
                        && state != Relationship.Ceasefire)
                    || (fields.Length >= 3 && !long.TryParse(fields[2], out expires))) continue;
                // This parse cannot throw, because the TryParse above already passed for records
                // with 3 or more fields.
                long parsed = fields.Length < 3 ? 0L : long.Parse(fields[2]);
                result.Add(new Relationship { ClanId = fields[0], State = state, ExpiresAt = parsed,
                    Incoming = fields.Length == 4 && fields[3] == "1" });
            }
            return result;
        }

        internal static Relationship RelationshipOf(ZDO zdo, string otherClanId)
        {
            Relationship result = Relationships(zdo).Find(item => item.ClanId == otherClanId);
            // An expired Pending, WarPending or Ceasefire entry reads as null. A timed entry with
            // expiry 0 is returned as it is.
            return result != null && (result.State == Relationship.Pending
                || result.State == Relationship.WarPending
                || result.State == Relationship.Ceasefire)
                && result.ExpiresAt > 0L && result.ExpiresAt <= DateTime.UtcNow.Ticks
                ? null : result;
        }

        internal static bool SetRelationship(ZDO zdo, string otherClanId, int state,
            long expiresAt = 0L, bool incoming = false)
        {
            Guid other;
            // State 0 is allowed and means remove. A clan cannot relate to itself, and its own id
            // must be 32 characters.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo)
                || IdOf(zdo).Length != 32 || !Guid.TryParseExact(otherClanId, "N", out other)
                || otherClanId == IdOf(zdo)
                || (state != 0 && state != Relationship.Pending && state != Relationship.Allied
                    && state != Relationship.WarPending && state != Relationship.AtWar
                    && state != Relationship.Ceasefire)) return false;
            List<Relationship> relationships = Relationships(zdo);
            long now = DateTime.UtcNow.Ticks;
            // Expired timed entries are pruned before the cap check, so they never block a new
            // relationship.
            relationships.RemoveAll(item => (item.State == Relationship.Pending
                || item.State == Relationship.WarPending || item.State == Relationship.Ceasefire)
                && item.ExpiresAt > 0L && item.ExpiresAt <= now);
            // Timed states need a future expiry, for example now plus AllianceOfferLifetimeTicks.
            if ((state == Relationship.Pending || state == Relationship.WarPending
                || state == Relationship.Ceasefire) && expiresAt <= now) return false;
            // The cap applies only to a clan that is not already listed.
            if (state != 0 && relationships.Find(item => item.ClanId == otherClanId) == null
                && relationships.Count >= MaximumRelationships) return false;
            relationships.RemoveAll(item => item.ClanId == otherClanId);
            if (state != 0)
                relationships.Add(new Relationship { ClanId = otherClanId, State = state,
                    ExpiresAt = state == Relationship.Pending || state == Relationship.WarPending
                        || state == Relationship.Ceasefire ? expiresAt : 0L,
                    Incoming = incoming && (state == Relationship.Pending
                        || state == Relationship.WarPending) });
            // Each record is written with its expiry field, 0 for untimed states, plus ":1" when
            // Incoming is set.
            var builder = new StringBuilder();
            foreach (Relationship relationship in relationships)
            {
                if (builder.Length > 0) builder.Append('|');
                builder.Append(relationship.ClanId).Append(':').Append(relationship.State)
                    .Append(':').Append(relationship.ExpiresAt);
                if (relationship.Incoming) builder.Append(":1");
            }
            zdo.Set(DiplomacyKey, builder.ToString());
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            return true;
        }

        internal static List<DefenseCall> DefenseCalls(ZDO zdo)
        {
            var result = new List<DefenseCall>();
            string raw = zdo == null ? "" : zdo.GetString(DefenseCallsKey, "");
            // Calls whose expiry has passed are dropped while reading, so they disappear at the
            // next write.
            long now = DateTime.UtcNow.Ticks;
            foreach (string part in raw.Split('|'))
            {
                string[] fields = part.Split(':');
                long caller, expires;
                if (fields.Length != 4 || fields[0].Length != 12
                    || !long.TryParse(fields[1], out caller) || caller == 0L
                    || !long.TryParse(fields[2], out expires) || expires <= now) continue;
                var responders = new List<long>();
                foreach (string id in fields[3].Split(','))
                {
                    long responder;
                    if (long.TryParse(id, out responder) && responder != 0L
                        && !responders.Contains(responder)) responders.Add(responder);
                }
                result.Add(new DefenseCall { SettlementCode = fields[0], CallerId = caller,
                    ExpiresAt = expires, Responders = responders });
            }
            return result;
        }

        internal static DefenseCall DefenseCallOf(ZDO zdo, string settlementCode)
        {
            return DefenseCalls(zdo).Find(call => call.SettlementCode == settlementCode);
        }

        // callerId 0 removes the call; a responder id adds a responder to an existing call.
        internal static bool SetDefenseCall(ZDO zdo, string settlementCode, long callerId,
            long responderId = 0L)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo)
                || settlementCode == null || settlementCode.Length != 12) return false;
            List<DefenseCall> calls = DefenseCalls(zdo);
            // There are three modes. Caller 0 removes the call. A nonzero responder joins an
            // existing call once. Otherwise a new call opens for a settlement that has none.
            DefenseCall existing = calls.Find(call => call.SettlementCode == settlementCode);
            if (callerId == 0L)
            {
                if (existing == null) return false;
                calls.Remove(existing);
            }
            else if (responderId != 0L)
            {
                if (existing == null || existing.Responders.Contains(responderId)) return false;
                existing.Responders.Add(responderId);
            }
            else
            {
                // A settlement can have only one open call. A second call while one is live
                // returns false.
                if (existing != null) return false;
                calls.Add(new DefenseCall { SettlementCode = settlementCode, CallerId = callerId,
                    ExpiresAt = DateTime.UtcNow.Ticks + DefenseCallLifetimeTicks });
            }
            // Each call adds at most one entry, so at most one is dropped, namely the first in
            // stored order.
            if (calls.Count > 8) calls.RemoveAt(0);
            var builder = new StringBuilder();
            foreach (DefenseCall call in calls)
            {
                if (builder.Length > 0) builder.Append('|');
                builder.Append(call.SettlementCode).Append(':').Append(call.CallerId)
                    .Append(':').Append(call.ExpiresAt).Append(':').Append(string.Join(",",
                        call.Responders.ConvertAll(id => id.ToString()).ToArray()));
            }
            zdo.Set(DefenseCallsKey, builder.ToString());
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            return true;
        }

        internal static System.Collections.Generic.List<Event> Events(ZDO zdo)
        {
            var result = new System.Collections.Generic.List<Event>();
            string csv = zdo == null ? "" : zdo.GetString(EventsKey, "");
            // Each record is sequence:actor:subject:hex action:hex detail.
            foreach (string part in csv.Split('|'))
            {
                var fields = part.Split(':');
                int sequence;
                long actor, subject;
                // Records with a bad sequence, a zero actor or a zero subject are skipped.
                if (fields.Length != 5 || !int.TryParse(fields[0], out sequence) || sequence < 1
                    || !long.TryParse(fields[1], out actor) || actor == 0L
                    || !long.TryParse(fields[2], out subject) || subject == 0L) continue;
                string action = FromHex(fields[3]);
                // A record whose action does not decode to text is skipped.
                if (action.Length == 0) continue;
                result.Add(new Event { Sequence = sequence, ActorId = actor, SubjectId = subject,
                    Action = action, Detail = FromHex(fields[4]) });
            }
            // Sorted newest first, which is the opposite of the stored ascending order.
            result.Sort((left, right) => right.Sequence.CompareTo(left.Sequence));
            return result;
        }

        internal static void AppendEvent(ZDO zdo, long actorId, long subjectId, string action, string detail)
        {
            // Returns silently rather than failing when the ZDO is not owned or an id is 0.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || actorId == 0L || subjectId == 0L
                || string.IsNullOrWhiteSpace(action)) return;
            var events = Events(zdo);
            // The counter only grows, so sequence numbers are never reused after old events are
            // trimmed.
            int sequence = zdo.GetInt(EventSequenceKey, 0) + 1;
            events.Add(new Event { Sequence = sequence, ActorId = actorId, SubjectId = subjectId,
                Action = CleanName(action, 40), Detail = CleanName(detail, 48) });
            // Once there are 33 events, the one with the lowest sequence is dropped.
            if (events.Count > MaximumEvents)
                events.Remove(System.Linq.Enumerable.First(System.Linq.Enumerable.OrderBy(events, item => item.Sequence)));
            var builder = new StringBuilder();
            foreach (Event item in System.Linq.Enumerable.OrderBy(events, entry => entry.Sequence))
            {
                if (builder.Length > 0) builder.Append('|');
                builder.Append(item.Sequence).Append(':').Append(item.ActorId).Append(':').Append(item.SubjectId)
                    .Append(':').Append(ToHex(item.Action)).Append(':').Append(ToHex(item.Detail));
            }
            zdo.Set(EventSequenceKey, sequence);
            zdo.Set(EventsKey, builder.ToString());
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
            // Every logged event publishes a snapshot, so each mutator that appends an event also
            // triggers a publish.
            ClanNetwork.PublishSnapshot(zdo);
        }

        internal static string CleanName(string value, int maxLength = 24)
        {
            // By default, names are cut to 24 characters. Other callers pass 32 for member names,
            // 40 for actions and 48 for details.
            if (string.IsNullOrWhiteSpace(value)) return "";
            // Angle brackets and control characters are stripped.
            var kept = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (c == '<' || c == '>') continue;
                if (char.IsControl(c)) continue;
                kept.Append(c);
            }
            // For example, "  <b>Ulf</b>\n " loses the angle brackets and the newline, then trims
            // to "bUlf/b".
            value = kept.ToString().Trim();
            // Length is counted in UTF-16 characters.
            return value.Length <= maxLength ? value : value.Substring(0, maxLength);
        }

        private static void Write(ZDO zdo, System.Collections.Generic.List<Member> members)
        {
            var builder = new StringBuilder();
            foreach (Member member in members)
            {
                if (builder.Length > 0) builder.Append('|');
                builder.Append(member.PlayerId).Append(':').Append((int)member.Rank)
                    .Append(':').Append(ToHex(member.Name));
            }
            zdo.Set(MembersKey, builder.ToString());
            // Any write sets the format to 1, so Read stops remapping Bondi after the first
            // rewrite.
            zdo.Set(VersionKey, 1);
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
        }

        private static void WriteInvitations(ZDO zdo, System.Collections.Generic.List<Invitation> invitations)
        {
            var builder = new StringBuilder();
            foreach (Invitation invitation in invitations)
            {
                if (builder.Length > 0) builder.Append('|');
                builder.Append(invitation.PlayerId).Append(':').Append(invitation.InvitedBy)
                    .Append(':').Append(ToHex(invitation.Name));
            }
            zdo.Set(InvitationsKey, builder.ToString());
            zdo.Set(RevisionKey, zdo.GetInt(RevisionKey, 0) + 1);
        }

        internal static System.Collections.Generic.List<Invitation> Invitations(ZDO zdo)
        {
            var result = new System.Collections.Generic.List<Invitation>();
            string csv = zdo == null ? "" : zdo.GetString(InvitationsKey, "");
            foreach (string part in csv.Split('|'))
            {
                var fields = part.Split(':');
                long player, by;
                if (fields.Length != 3 || !long.TryParse(fields[0], out player) || player == 0L
                    || !long.TryParse(fields[1], out by) || by == 0L || IsMember(zdo, player)) continue;
                result.Add(new Invitation { PlayerId = player, InvitedBy = by, Name = FromHex(fields[2]) });
            }
            return result;
        }

        internal static System.Collections.Generic.List<Application> Applications(ZDO zdo)
        {
            var result = new System.Collections.Generic.List<Application>();
            string csv = zdo == null ? "" : zdo.GetString(ApplicationsKey, "");
            foreach (string part in csv.Split('|'))
            {
                var fields = part.Split(':');
                long player;
                if (fields.Length != 2 || !long.TryParse(fields[0], out player) || player == 0L
                    || result.Exists(item => item.PlayerId == player)) continue;
                result.Add(new Application { PlayerId = player, Name = FromHex(fields[1]) });
            }
            return result;
        }

        internal static bool HasApplication(ZDO zdo, long playerId)
        {
            return Applications(zdo).Exists(item => item.PlayerId == playerId);
        }

        internal static bool SetApplication(ZDO zdo, long playerId, string name, bool requested)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo) || playerId == 0L
                || (requested && (IsMember(zdo, playerId) || IsInvited(zdo, playerId)))) return false;
            var applications = Applications(zdo);
            bool has = applications.Exists(item => item.PlayerId == playerId);
            // Applying twice, or withdrawing when there is no application, returns false.
            if (requested && !has)
            {
                if (applications.Count >= MaximumApplications) return false;
                applications.Add(new Application { PlayerId = playerId, Name = CleanName(name, 32) });
            }
            else if (!requested && has) applications.RemoveAll(item => item.PlayerId == playerId);
            else return false;
            WriteApplications(zdo, applications);
            return true;
        }

        internal static bool AcceptApplication(ZDO zdo, long playerId)
        {
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || !Exists(zdo) || playerId == 0L
                || IsMember(zdo, playerId)) return false;
            var applications = Applications(zdo);
            Application application = applications.Find(item => item.PlayerId == playerId);
            if (application == null) return false;
            var members = Read(zdo);
            // When the register is full, the application is left in place and false is returned.
            if (members.Count >= MaximumMembers) return false;
            var invitations = Invitations(zdo);
            invitations.RemoveAll(item => item.PlayerId == playerId);
            string label = CleanName(application.Name, 32);
            // If the stored label is blank, the name of the player if online is used, which may
            // also be "".
            if (label.Length == 0) label = CleanName(OnlinePlayerName(playerId), 32);
            members.Add(new Member { PlayerId = playerId, Rank = Rank.Hirdman, Name = label });
            applications.RemoveAll(item => item.PlayerId == playerId);
            // All three lists are rewritten. Write and WriteInvitations bump the revision
            // directly, while WriteApplications goes through Touch.
            Write(zdo, members);
            WriteApplications(zdo, applications);
            WriteInvitations(zdo, invitations);
            return true;
        }

        private static void WriteApplications(ZDO zdo, System.Collections.Generic.List<Application> applications)
        {
            var builder = new StringBuilder();
            foreach (Application application in applications)
            {
                if (builder.Length > 0) builder.Append('|');
                builder.Append(application.PlayerId).Append(':').Append(ToHex(application.Name));
            }
            zdo.Set(ApplicationsKey, builder.ToString());
            // Touch bumps the revision only on an owned ZDO.
            Touch(zdo);
        }

        internal static bool IsInvited(ZDO zdo, long playerId)
        {
            return Invitations(zdo).Exists(invitation => invitation.PlayerId == playerId);
        }

        internal static bool Invite(ZDO zdo, long invitedBy, long playerId, string name)
        {
            // There is no owner check here. Members and players already invited are refused, and
            // invitations are capped at 128.
            if (zdo == null || !Exists(zdo) || invitedBy == 0L || playerId == 0L
                || IsMember(zdo, playerId)) return false;
            var invitations = Invitations(zdo);
            if (invitations.Count >= MaximumInvitations
                || invitations.Exists(invitation => invitation.PlayerId == playerId)) return false;
            invitations.Add(new Invitation { PlayerId = playerId, InvitedBy = invitedBy,
                Name = CleanName(name, 32) });
            WriteInvitations(zdo, invitations);
            return true;
        }

        // Accepts only an invitation issued to this player.
        internal static bool AcceptReservedInvitation(ZDO zdo, long playerId, string name)
        {
            // Needs an owned ZDO and a player who is not yet a member.
            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner() || playerId == 0L
                || IsMember(zdo, playerId)) return false;
            return WriteInvitationAcceptance(zdo, playerId, name);
        }

        private static bool WriteInvitationAcceptance(ZDO zdo, long playerId, string name)
        {
            var invitations = Invitations(zdo);
            // Without an invitation for this player, nothing is written. On accept the player
            // joins as Hirdman.
            if (!invitations.Exists(invitation => invitation.PlayerId == playerId)) return false;
            var members = Read(zdo);
            if (members.Count >= MaximumMembers) return false;
            members.Add(new Member { PlayerId = playerId, Rank = Rank.Hirdman, Name = CleanName(name, 32) });
            Write(zdo, members);
            invitations.RemoveAll(invitation => invitation.PlayerId == playerId);
            WriteInvitations(zdo, invitations);
            return true;
        }

        internal static bool IsMemberOfAnotherClan(ZDO acceptingClan, long playerId)
        {
            string acceptingId = IdOf(acceptingClan);
            // An accepting clan with no id makes this return true.
            if (string.IsNullOrEmpty(acceptingId)) return true;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                // Records without a clan id, and records of the accepting clan, are skipped.
                if (string.IsNullOrEmpty(record.ClanRecordId) || record.ClanRecordId == acceptingId) continue;
                ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(record.Id);
                // A record counts only if its ZDO is the clan's own root, holding a live clan
                // whose id matches the record.
                if (zdo != null && zdo.IsValid() && Exists(zdo) && IdOf(zdo) == record.ClanRecordId
                    && IsMember(zdo, playerId)) return true;
            }
            return false;
        }

        // True when any linked clan's member register lists the player.
        internal static bool IsMemberOfAnyClan(long playerId)
        {
            // Player 0 is never counted as a member.
            if (playerId == 0L) return false;
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                if (string.IsNullOrEmpty(record.ClanRecordId)) continue;
                ZDO zdo = ZDOMan.instance == null ? null : ZDOMan.instance.GetZDO(record.Id);
                if (zdo != null && zdo.IsValid() && Exists(zdo) && IdOf(zdo) == record.ClanRecordId
                    && IsMember(zdo, playerId)) return true;
            }
            return false;
        }

        internal static bool DeclineInvitation(ZDO zdo, long playerId)
        {
            // There is no owner check. Every entry for the player is removed.
            if (zdo == null || playerId == 0L) return false;
            var invitations = Invitations(zdo);
            if (invitations.RemoveAll(invitation => invitation.PlayerId == playerId) == 0) return false;
            WriteInvitations(zdo, invitations);
            return true;
        }

        private static string ToHex(string value)
        {
            // Two lowercase hex digits per UTF-8 byte. For example, "Ulf" becomes "556c66".
            byte[] data = Encoding.UTF8.GetBytes(value ?? "");
            var builder = new StringBuilder(data.Length * 2);
            foreach (byte one in data) builder.Append(one.ToString("x2"));
            return builder.ToString();
        }

        private static string FromHex(string value)
        {
            // An odd length or any pair that is not hex yields "" rather than a partial string.
            if (string.IsNullOrEmpty(value) || (value.Length & 1) != 0) return "";
            byte[] data = new byte[value.Length / 2];
            for (int i = 0; i < data.Length; i++)
                if (!byte.TryParse(value.Substring(i * 2, 2), System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out data[i])) return "";
            return Encoding.UTF8.GetString(data);
        }
    }
}
