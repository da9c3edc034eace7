using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

internal static class ClanNetwork
{
    /// <summary>
    /// Routed RPC names. Sender and handler look each other up by this exact string, so a peer
    /// using a different value for one of these simply never receives that message.
    /// </summary>
    private const string SetMemberRpc = "inn_ClanSetMember";
    private const string InviteRpc = "inn_ClanInvite";
    private const string InvitationAnswerRpc = "inn_ClanInvitationAnswer";
    private const string LeaveRpc = "inn_ClanLeave";
    private const string ApproveJoinRpc = "inn_ClanApproveJoin";
    private const string ApplyLinkRpc = "inn_ClanApplyLink";
    private const string NominateSuccessorRpc = "inn_ClanNominateSuccessor";
    private const string AcceptSuccessionRpc = "inn_ClanAcceptSuccession";
    private const string LinkAppliedRpc = "inn_ClanLinkApplied";
    private const string OfferAllianceRpc = "inn_ClanOfferAlliance";
    private const string RespondAllianceRpc = "inn_ClanRespondAlliance";
    private const string EndAllianceRpc = "inn_ClanEndAlliance";
    private const string AllianceNoticeRpc = "inn_ClanAllianceNotice";
    private const string AllianceNoticeAckRpc = "inn_ClanAllianceNoticeAck";
    private const string DefenseCallRpc = "inn_ClanDefenseCall";
    private const string MembershipAcceptRpc = "inn_ClanMembershipAccept";
    private const string MembershipCommitRpc = "inn_ClanMembershipCommit";
    private const string MembershipCommittedRpc = "inn_ClanMembershipCommitted";
    private const string ApplicationReserveRpc = "inn_ClanApplicationReserve";
    private const string ApplicationCommitRpc = "inn_ClanApplicationCommit";
    private const string MembershipApplicationRpc = "inn_ClanMembershipApplication";
    private const string MembershipApplicationDecisionRpc =
        "inn_ClanMembershipApplicationDecision";
    private const string MembershipApplicationResultRpc =
        "inn_ClanMembershipApplicationResult";
    private const string LeaveUnlinkVillageRpc = "inn_ClanLeaveUnlinkVillage";
    private const string ClanSnapshotRpc = "inn_ClanSnapshot";
    private const string RecoverRequestRpc = "inn_ClanRecoverRequest";
    private const string RecoverSettlementRpc = "inn_ClanRecoverSettlement";
    private const string RecoveryCommittedRpc = "inn_ClanRecoveryCommitted";
    private const string TradeSharingRpc = "inn_ClanTradeSharing";
    private const string ServerPvpSettingRpc = "inn_ClanServerPvpSetting";
    /// <summary>
    /// Global keys act as flags: a key that exists means on and a removed key means off. They are
    /// only set or removed on the server, in TickServerSettings and RPC_ServerPvpSetting.
    /// </summary>
    private const string ServerPvpGlobalKey = "innangard_clan_pvp";
    private const string RaidHoursEnabledGlobalKey = "innangard_clan_raid_hours_enabled";
    private const string RaidWindowStateGlobalKey = "innangard_clan_raid_open";
    /// <summary>
    /// Each raid-hour bound is its own key, the prefix plus a two-digit hour, so a start hour of 7
    /// is stored as the start prefix followed by 07. ReadRaidHour recovers the hour by probing all
    /// 24 suffixes.
    /// </summary>
    private const string RaidHoursStartPrefix = "innangard_clan_raid_start_";
    private const string RaidHoursEndPrefix = "innangard_clan_raid_end_";
    private const string WarOfferRpc = "inn_ClanWarOffer";
    private const string WarResponseRpc = "inn_ClanWarResponse";
    private const string EndWarRpc = "inn_ClanEndWar";
    private const string WarParticipationRpc = "inn_ClanWarParticipation";
    private const string StartRaidRpc = "inn_ClanStartRaid";
    private const string EndRaidRpc = "inn_ClanEndRaid";
    private const string RaidNoticeRpc = "inn_ClanRaidNotice";
    private const string RaidAlertRpc = "inn_ClanRaidAlert";
    private const string RaidMarkRequestRpc = "inn_ClanRaidMarkRequest";
    private const string RaidMarkApplyRpc = "inn_ClanRaidMarkApply";
    private const string RaidUnderAttackRpc = "inn_ClanRaidUnderAttack";
    private const string RaidMarkParticipantRpc = "inn_ClanRaidMarkParticipant";
    /// <summary>
    /// Time.time deadline that limits TickServerSettings to one pass per second.
    /// RPC_ServerPvpSetting sets it to zero so that its own call to TickServerSettings runs at
    /// once.
    /// </summary>
    private static float _nextRaidHoursCheck;
    /// <summary>
    /// Time.time deadline for the next retry pass of TickRelationshipNotices, which moves it five
    /// seconds ahead each time it runs.
    /// </summary>
    private static float _nextRelationshipNoticeRetry;
    /// <summary>
    /// These three keys are stored on a clan root ZDO: the outbox of unacknowledged notices this
    /// clan has sent, its last used notice sequence, and the highest sequence it has accepted from
    /// each other clan.
    /// </summary>
    private const string PendingRelationshipNoticesKey = "inn_clan_pending_relationship_notices";
    private const string RelationshipNoticeSequenceKey = "inn_clan_relationship_notice_seq";
    private const string ReceivedRelationshipSequencesKey = "inn_clan_received_relationship_seq";
    /// <summary>
    /// The outbox holds at most one entry per target clan, so this caps the number of clans with an
    /// undelivered notice at 32.
    /// </summary>
    private const int MaximumPendingRelationshipNotices = 32;
    /// <summary>
    /// Root ZDO key holding approved village links that have not yet been confirmed by the
    /// settlement's owner, stored as code:approver pairs joined by |.
    /// </summary>
    private const string PendingVillageLinksKey = "inn_clan_pending_village_links";
    private const int MaximumPendingVillageLinks = 128;
    /// <summary>
    /// Keyed by clan id: the Time.time before which PublishSnapshot is not called again for that
    /// clan. TickSnapshot and TickRelationshipNotices both read and advance it by 30 seconds, so
    /// between them a clan publishes at most once per 30 seconds on this peer.
    /// </summary>
    private static readonly Dictionary<string, float> NextSnapshotPublish = new();
    /// <summary>
    /// Keyed by 12-character settlement code, caching the last scan result of
    /// IsClanRaidActiveAtSettlement. RPC_RaidMarkApply removes the entry when a mark changes so the
    /// next check rescans.
    /// </summary>
    private static readonly Dictionary<string, RaidAlertCache> RaidAlerts = new();

    /// <summary>
    /// A cached raid-activity answer and the Time.time it was computed. Entries older than half a
    /// second are recomputed.
    /// </summary>
    private sealed class RaidAlertCache
    {
        internal float CheckedAt;
        internal bool Active;
    }

    /// <summary>
    /// Server-side hold of one player for one clan root while the root owner commits the
    /// membership. ExpiresAt is in DateTime.UtcNow ticks and is set one minute after the hold is
    /// created.
    /// </summary>
    private sealed class Reservation
    {
        internal ZDOID RootId;
        internal long ExpiresAt;
    }

    /// <summary>
    /// Server-side hold on a clan id while one settlement rebuilds that clan from its snapshot.
    /// ExpiresAt uses the same UTC-tick clock and one-minute lifetime as membership holds.
    /// </summary>
    private sealed class RecoveryReservation
    {
        internal ZDOID SettlementId;
        internal long ExpiresAt;
    }
    /// <summary>
    /// Keyed by player id, so a player can be held for only one clan root at a time. A second clan
    /// trying to commit the same player during that minute is refused.
    /// </summary>
    private static readonly Dictionary<long, Reservation> MembershipReservations = new();
    private static readonly Dictionary<string, RecoveryReservation> RecoveryReservations = new();
    /// <summary>
    /// Guards both reservation dictionaries. Every read, prune or write of them happens inside a
    /// lock on this object.
    /// </summary>
    private static readonly object MembershipReservationLock = new();

    /// <summary>
    /// One outbox entry. Sequence comes from the source root's counter; State and ExpiresAt must
    /// equal what the source root stores for the relationship, or the receiver rejects the notice.
    /// </summary>
    private sealed class PendingRelationshipNotice
    {
        internal string TargetClanId = string.Empty;
        internal long Sequence;
        internal long Actor;
        internal int State;
        internal long ExpiresAt;
        internal string Action = string.Empty;
    }

    /// <summary>
    /// An approved link request, identified by the settlement's 12-character code and carrying the
    /// id of the member who approved it.
    /// </summary>
    private sealed class PendingVillageLink
    {
        internal string SettlementCode = string.Empty;
        internal long ApprovedBy;
    }
    /// <summary>
    /// _registeredOn remembers which ZRoutedRpc instance received the handlers. When a new instance
    /// replaces it, Register runs again even though _registered is already true.
    /// </summary>
    private static bool _registered;
    private static ZRoutedRpc _registeredOn;

    /// <summary>
    /// The generic type list of each registration fixes that RPC's wire format. It must match the
    /// argument types every InvokeRoutedRPC call for the same name passes, or the handler cannot
    /// read the call.
    /// </summary>
    internal static void Register()
    {
        // Each game start brings its own routed RPC table, so a new one is registered on again.
        if (ZRoutedRpc.instance == null || _registered && ReferenceEquals(_registeredOn, ZRoutedRpc.instance))
        {
            return;
        }

        // Most clan requests share one shape: the root ZDOID as a routed argument and a package
        // whose first field is the acting player id, which RootRequest reads.
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(SetMemberRpc, RPC_SetMember);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(InviteRpc, RPC_Invite);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(InvitationAnswerRpc, RPC_InvitationAnswer);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(LeaveRpc, RPC_Leave);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(ApproveJoinRpc, RPC_ApproveJoin);
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, string, string>(
            ApplyLinkRpc, RPC_ApplyLink);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(NominateSuccessorRpc, RPC_NominateSuccessor);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(AcceptSuccessionRpc, RPC_AcceptSuccession);
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, string>(LinkAppliedRpc, RPC_LinkApplied);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(OfferAllianceRpc, RPC_OfferAlliance);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(RespondAllianceRpc, RPC_RespondAlliance);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(EndAllianceRpc, RPC_EndAlliance);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(AllianceNoticeRpc, RPC_AllianceNotice);
        ZRoutedRpc.instance.Register<ZDOID, string, long>(
            AllianceNoticeAckRpc,
            RPC_AllianceNoticeAck);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(DefenseCallRpc, RPC_DefenseCall);
        // The server-side requests (membership accept, recovery request, PvP setting) carry only a
        // package, because their target is the server rather than a clan root.
        ZRoutedRpc.instance.Register<ZPackage>(MembershipAcceptRpc, RPC_MembershipAccept);
        ZRoutedRpc.instance.Register<ZDOID, long, string>(
            MembershipCommitRpc,
            RPC_MembershipCommit);
        ZRoutedRpc.instance.Register<ZDOID, long>(MembershipCommittedRpc, RPC_MembershipCommitted);
        ZRoutedRpc.instance.Register<ZDOID, long>(ApplicationReserveRpc, RPC_ApplicationReserve);
        ZRoutedRpc.instance.Register<ZDOID, long>(ApplicationCommitRpc, RPC_ApplicationCommit);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(
            MembershipApplicationRpc,
            RPC_MembershipApplication);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(
            MembershipApplicationDecisionRpc,
            RPC_MembershipApplicationDecision);
        ZRoutedRpc.instance.Register<ZDOID, int>(
            MembershipApplicationResultRpc,
            RPC_MembershipApplicationResult);
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, long, string>(
            LeaveUnlinkVillageRpc,
            RPC_LeaveUnlinkVillage);
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, string, string>(
            ClanSnapshotRpc,
            RPC_ClanSnapshot);
        ZRoutedRpc.instance.Register<ZPackage>(RecoverRequestRpc, RPC_RecoverRequest);
        ZRoutedRpc.instance.Register<ZDOID, long>(RecoverSettlementRpc, RPC_RecoverSettlement);
        ZRoutedRpc.instance.Register<ZDOID, string>(RecoveryCommittedRpc, RPC_RecoveryCommitted);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(
            TradeSharingRpc,
            RPC_TradeSharing);
        ZRoutedRpc.instance.Register<ZPackage>(ServerPvpSettingRpc, RPC_ServerPvpSetting);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(WarOfferRpc, RPC_WarOffer);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(WarResponseRpc, RPC_WarResponse);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(EndWarRpc, RPC_EndWar);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(WarParticipationRpc, RPC_WarParticipation);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(StartRaidRpc, RPC_StartRaid);
        ZRoutedRpc.instance.Register<ZDOID, ZPackage>(EndRaidRpc, RPC_EndRaid);
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, long, string, string>(RaidNoticeRpc, RPC_RaidNotice);
        ZRoutedRpc.instance.Register<ZDOID, ZDOID, long, string, string>(RaidAlertRpc, RPC_RaidAlert);
        ZRoutedRpc.instance.Register<ZDOID, string, long>(RaidMarkRequestRpc, RPC_RaidMarkRequest);
        ZRoutedRpc.instance.Register<ZDOID, string, long, string>(RaidMarkApplyRpc, RPC_RaidMarkApply);
        ZRoutedRpc.instance.Register<string>(RaidUnderAttackRpc, RPC_RaidUnderAttack);
        ZRoutedRpc.instance.Register<ZDOID, long, int>(
            RaidMarkParticipantRpc,
            RPC_RaidMarkParticipant);
        // Both flags are set only after every handler is registered. Until then the Request
        // methods treat the network as unavailable and send nothing.
        _registered = true;
        _registeredOn = ZRoutedRpc.instance;
    }

    /// <summary>
    /// Both properties are false while ZoneSystem.instance is null. Otherwise they read whether the
    /// global key currently exists.
    /// </summary>
    internal static bool ServerPvpEnabled => ZoneSystem.instance != null &&
                                           ZoneSystem.instance.GetGlobalKey(
                                               ServerPvpGlobalKey);
    internal static bool RaidWindowOpen => ZoneSystem.instance != null &&
                                         ZoneSystem.instance.GetGlobalKey(
                                             RaidWindowStateGlobalKey);

    /// <summary>
    /// Server only. Copies the result of ConfiguredRaidHoursOpen into the raid-open global key at
    /// most once per second. The key is set or removed only when it differs from the result, so an
    /// unchanged window writes nothing.
    /// </summary>
    internal static void TickServerSettings()
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZoneSystem.instance == null ||
            Time.time < _nextRaidHoursCheck)
        {
            return;
        }
        _nextRaidHoursCheck = Time.time + 1f;
        bool active = ConfiguredRaidHoursOpen();
        if (active != ZoneSystem.instance.GetGlobalKey(RaidWindowStateGlobalKey))
        {
            if (active)
            {
                ZoneSystem.instance.SetGlobalKey(RaidWindowStateGlobalKey);
            }
            else
            {
                ZoneSystem.instance.RemoveGlobalKey(RaidWindowStateGlobalKey);
            }
        }
    }

    /// <summary>
    /// When the raid-hours flag is off there is no restriction and raids are always open. With the
    /// flag on, a missing bound or equal start and end close the window completely.
    /// </summary>
    private static bool ConfiguredRaidHoursOpen()
    {
        if (!ZoneSystem.instance.GetGlobalKey(RaidHoursEnabledGlobalKey))
        {
            return true;
        }
        int start = ReadRaidHour(RaidHoursStartPrefix);
        int end = ReadRaidHour(RaidHoursEndPrefix);
        if (start < 0 || end < 0 || start == end)
        {
            return false;
        }
        int current = DateTime.UtcNow.Hour;
        // The end hour is exclusive and the hour is taken from UTC. With start 18 and end 22, hour
        // 20 is open and 22 is closed. With start 22 and end 4 the window wraps past midnight: 23
        // and 3 are open, 4 and 12 are closed.
        return start < end ? current >= start && current < end : current >= start || current < end;
    }

    /// <summary>
    /// Returns the lowest hour 0–23 whose key exists for this prefix, or -1 when none does or
    /// ZoneSystem is absent. RPC_ServerPvpSetting removes all 24 keys of each prefix before setting
    /// one, so normally at most one matches.
    /// </summary>
    private static int ReadRaidHour(string prefix)
    {
        if (ZoneSystem.instance == null)
        {
            return -1;
        }
        for (int hour = 0; hour < 24; hour++)
        {
            if (ZoneSystem.instance.GetGlobalKey(prefix + hour.ToString("00")))
            {
                return hour;
            }
        }
        return -1;
    }

    /// <summary>
    /// Text for the settings display. With start 18 and end 22 it reads 18:00–22:00 UTC. It falls
    /// back to a localized "unrestricted" text when hours are off, and to an "invalid" text when
    /// either bound is missing.
    /// </summary>
    internal static string RaidHoursSummary
    {
        get
        {
            if (ZoneSystem.instance == null ||
                !ZoneSystem.instance.GetGlobalKey(RaidHoursEnabledGlobalKey))
            {
                return Localization.instance.Localize("$inn_clan_raid_hours_unrestricted");
            }
            int start = ReadRaidHour(RaidHoursStartPrefix);
            int end = ReadRaidHour(RaidHoursEndPrefix);
            return start >= 0 && end >= 0
                ? start.ToString("00") + ":00–" + end.ToString("00") + ":00 UTC"
                : Localization.instance.Localize("$inn_clan_raid_hours_invalid");
        }
    }

    /// <summary>
    /// The server reads four fields in every case: actor, operation, and two integers. Operation 1
    /// is the PvP switch and uses only the first value (1 on, 0 off); the trailing -1 fills the
    /// unused slot.
    /// </summary>
    internal static void RequestServerPvpSetting(long actor, bool enabled)
    {
        if (!_registered || actor == 0L || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZPackage package = new();
        package.Write(actor);
        package.Write(1);
        package.Write(enabled ? 1 : 0);
        package.Write(-1);
        ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), ServerPvpSettingRpc, package);
    }

    /// <summary>
    /// A negative start selects operation 3, which clears the raid hours. Otherwise operation 2
    /// sends both hours, and the server rejects values outside 0–23 or equal bounds.
    /// </summary>
    internal static void RequestRaidHours(long actor, int start, int end)
    {
        if (!_registered || actor == 0L || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZPackage package = new();
        package.Write(actor);
        package.Write(start < 0 ? 3 : 2);
        package.Write(start);
        package.Write(end);
        ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), ServerPvpSettingRpc, package);
    }

    /// <summary>
    /// Server handler for both settings requests. All four fields are read before any check, then
    /// the operation and its values are validated. The requester must authenticate, unless the host
    /// is acting for itself, and a remote sender must also be an admin.
    /// </summary>
    private static void RPC_ServerPvpSetting(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        long actor = package.ReadLong();
        int operation = package.ReadInt();
        int valueA = package.ReadInt();
        int valueB = package.ReadInt();
        // True only when the host's own peer sends on behalf of the host's own player. That case
        // skips AuthenticatePlayer.
        bool localAdminAction = sender == ZNet.GetUID() && actor == ZNet.GetUID();
        if (operation < 1 || operation > 3 || (operation == 1 && valueA != 0 && valueA != 1) ||
            (operation == 2 &&
             (valueA < 0 || valueA > 23 || valueB < 0 || valueB > 23 || valueA == valueB)) ||
            (!localAdminAction && !NetworkRequest.AuthenticatePlayer(
                                                sender,
                                                actor,
                                                "change server clan PvP setting")))
        {
            return;
        }
        // Requests that do not come from the server's own peer also need the sender's socket host
        // name on the admin list; otherwise they are refused and logged.
        if (sender != ZNet.GetUID() && !IsSenderAdmin(sender))
        {
            Diagnostics.Log("Innangard[security]: refused clan PvP setting from non-admin " +
                            actor);
            return;
        }
        if (ZoneSystem.instance == null)
        {
            return;
        }
        if (operation == 1)
        {
            if (valueA == 1)
            {
                ZoneSystem.instance.SetGlobalKey(ServerPvpGlobalKey);
            }
            else
            {
                ZoneSystem.instance.RemoveGlobalKey(ServerPvpGlobalKey);
            }
            Diagnostics.Log("Innangard[clan]: server admin " + actor + ' ' +
                            (valueA == 1 ? "enabled" : "disabled") + " optional clan PvP");
            return;
        }
        // Operations 2 and 3 both start by removing all 48 hour keys, so at most one start and one
        // end key remain. ReadRaidHour relies on this.
        for (int hour = 0; hour < 24; hour++)
        {
            ZoneSystem.instance.RemoveGlobalKey(RaidHoursStartPrefix + hour.ToString("00"));
            ZoneSystem.instance.RemoveGlobalKey(RaidHoursEndPrefix + hour.ToString("00"));
        }
        if (operation == 2)
        {
            // Operation 2 example: start 22 and end 4 set the start key for 22, the end key for 04
            // and the enabled flag. ConfiguredRaidHoursOpen then treats 22:00–04:00 UTC as open.
            ZoneSystem.instance.SetGlobalKey(RaidHoursStartPrefix + valueA.ToString("00"));
            ZoneSystem.instance.SetGlobalKey(RaidHoursEndPrefix + valueB.ToString("00"));
            ZoneSystem.instance.SetGlobalKey(RaidHoursEnabledGlobalKey);
        }
        else
        {
            ZoneSystem.instance.RemoveGlobalKey(RaidHoursEnabledGlobalKey);
        }
        // Clearing the deadline and ticking at once updates the raid-open key now instead of up to
        // a second later, so the log line below and later combat checks see the new state.
        _nextRaidHoursCheck = 0f;
        TickServerSettings();
        Diagnostics.Log("Innangard[clan]: server admin " + actor +
                        " set raid hours to " + RaidHoursSummary);
    }

    /// <summary>
    /// A rank of None asks to remove a member or to cancel an outstanding invitation; RPC_SetMember
    /// tells the two apart by the subject's current rank.
    /// </summary>
    internal static void RequestSetMember(ZDOID root, long actor, long subject,
                                          ClanRoster.Rank rank, string name) =>
        Send(root, SetMemberRpc, actor, package =>
        {
            package.Write(subject);
            package.Write((int)rank);
            package.Write(name ?? string.Empty);
        });

    internal static void RequestInvite(ZDOID root, long actor, long subject, string name) =>
        Send(root, InviteRpc, actor, package =>
        {
            package.Write(subject);
            package.Write(name ?? string.Empty);
        });

    /// <summary>
    /// Acceptance goes through the server reservation path (RequestMembershipAccept) so the player
    /// cannot be committed into two clans at once. A decline goes straight to the root owner with
    /// response 0.
    /// </summary>
    internal static void RequestInvitationAnswer(ZDOID root, long actor, bool accept, string name)
    {
        if (accept)
        {
            RequestMembershipAccept(root, actor, name);
            return;
        }
        Send(root, InvitationAnswerRpc, actor, package =>
        {
            package.Write(0);
            package.Write(name ?? string.Empty);
        });
    }

    /// <summary>
    /// Routed to the server, not the root owner. The package carries the root id, actor and name,
    /// because the server must know which clan to reserve the player for before it forwards the
    /// commit.
    /// </summary>
    private static void RequestMembershipAccept(ZDOID rootId, long actor, string name)
    {
        if (!_registered || actor == 0L || rootId == ZDOID.None || ZRoutedRpc.instance == null)
        {
            return;
        }
        long server = ServerPeerId();
        if (server == 0L)
        {
            return;
        }
        ZPackage package = new();
        package.Write(rootId);
        package.Write(actor);
        package.Write(name ?? string.Empty);
        ZRoutedRpc.instance.InvokeRoutedRPC(server, MembershipAcceptRpc, package);
    }

    /// <summary>
    /// The package carries only the actor id; RPC_Leave removes that player.
    /// </summary>
    internal static void RequestLeave(ZDOID root, long actor) =>
        Send(root, LeaveRpc, actor, _ => { });

    /// <summary>
    /// requested true files an application and false withdraws it. The root owner answers through
    /// MembershipApplicationResultRpc.
    /// </summary>
    internal static void RequestMembershipApplication(ZDOID root, long actor, string name,
                                                     bool requested) =>
        Send(root, MembershipApplicationRpc, actor, package =>
        {
            package.Write(requested ? 1 : 0);
            package.Write(name ?? string.Empty);
        });

    /// <summary>
    /// approve true starts the server-reserved acceptance; false declines the application on the
    /// root owner.
    /// </summary>
    internal static void RequestMembershipApplicationDecision(ZDOID root, long actor,
                                                              long subject, bool approve) =>
        Send(root, MembershipApplicationDecisionRpc, actor, package =>
        {
            package.Write(subject);
            package.Write(approve ? 1 : 0);
        });

    /// <summary>
    /// Sent by a clan's Jarl to accept a settlement's request to join; RPC_ApproveJoin checks the
    /// request recorded on the settlement itself.
    /// </summary>
    internal static void RequestApproveJoin(ZDOID root, long actor, string settlementCode,
                                            string clanId) =>
        Send(root, ApproveJoinRpc, actor, package =>
        {
            package.Write(settlementCode ?? string.Empty);
            package.Write(clanId ?? string.Empty);
        });

    internal static void RequestNominateSuccessor(ZDOID root, long actor, long successor) =>
        Send(root, NominateSuccessorRpc, actor, package => package.Write(successor));

    internal static void RequestAcceptSuccession(ZDOID root, long actor) =>
        Send(root, AcceptSuccessionRpc, actor, _ => { });

    /// <summary>
    /// Alliance and war offers, responses and endings are handled on the owner of the root passed
    /// here, which must be the clan that made the offer. A response is therefore sent to the
    /// offering clan's root, not the responder's.
    /// </summary>
    internal static void RequestAllianceOffer(ZDOID root, long actor, string targetClanId) =>
        Send(root, OfferAllianceRpc, actor, package => package.Write(targetClanId ?? string.Empty));

    internal static void RequestAllianceResponse(ZDOID sourceRoot, long actor,
                                                 string targetClanId, bool accept) =>
        Send(sourceRoot, RespondAllianceRpc, actor, package =>
        {
            package.Write(targetClanId ?? string.Empty);
            package.Write(accept ? 1 : 0);
        });

    internal static void RequestEndAlliance(ZDOID sourceRoot, long actor, string otherClanId) =>
        Send(sourceRoot, EndAllianceRpc, actor, package => package.Write(otherClanId ?? string.Empty));

    internal static void RequestWarOffer(ZDOID root, long actor, string targetClanId) =>
        Send(root, WarOfferRpc, actor, package =>
            package.Write(targetClanId ?? string.Empty));

    internal static void RequestWarResponse(ZDOID sourceRoot, long actor, string otherClanId,
                                            bool accept) =>
        Send(sourceRoot, WarResponseRpc, actor, package =>
        {
            package.Write(otherClanId ?? string.Empty);
            package.Write(accept ? 1 : 0);
        });

    internal static void RequestEndWar(ZDOID sourceRoot, long actor, string otherClanId) =>
        Send(sourceRoot, EndWarRpc, actor, package =>
            package.Write(otherClanId ?? string.Empty));

    /// <summary>
    /// enabled marks the actor as a war participant. Only participants count for raid damage, raid
    /// marks and the online checks that gate raid starts.
    /// </summary>
    internal static void RequestWarParticipation(ZDOID root, long actor, bool enabled) =>
        Send(root, WarParticipationRpc, actor, package => package.Write(enabled ? 1 : 0));

    /// <summary>
    /// The settlement code names which settlement of the enemy clan is raided; RPC_StartRaid
    /// requires that settlement to belong to the enemy clan.
    /// </summary>
    internal static void RequestStartRaid(ZDOID root, long actor, string otherClanId,
                                          string settlementCode) =>
        Send(root, StartRaidRpc, actor, package =>
        {
            package.Write(otherClanId ?? string.Empty);
            package.Write(settlementCode ?? string.Empty);
        });

    /// <summary>
    /// raidRoot is the root of the clan that started the raid, since the raid window is stored
    /// there.
    /// </summary>
    internal static void RequestEndRaid(ZDOID raidRoot, long actor, string otherClanId) =>
        Send(raidRoot, EndRaidRpc, actor, package =>
            package.Write(otherClanId ?? string.Empty));

    /// <summary>
    /// action 0 requests a defense call, 1 joins an existing call and 2 ends it; RPC_DefenseCall
    /// rejects any other value.
    /// </summary>
    internal static void RequestDefenseCall(ZDOID root, ZDOID settlement, long actor,
                                            int action) =>
        Send(root, DefenseCallRpc, actor, package =>
        {
            package.Write(settlement);
            package.Write(action);
        });

    /// <summary>
    /// Runs only on the root's owner. Sends the captured roster snapshot to the current owner of
    /// every other registered settlement linked to this clan, both in the registry and on the
    /// settlement's own ZDO. A settlement with no owner is skipped until the next publish. The
    /// stored copies are what RPC_RecoverRequest later needs to rebuild a lost root.
    /// </summary>
    internal static void PublishSnapshot(ZDO root)
    {
        if (root == null || !root.IsValid() || !root.IsOwner() || ZRoutedRpc.instance == null)
        {
            return;
        }
        string clanId = ClanRoster.IdOf(root);
        string snapshot = ClanRoster.CaptureSnapshot(root);
        // An empty capture means nothing is sent to any settlement.
        if (snapshot.Length == 0)
        {
            return;
        }
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            if (record.Id == root.m_uid || record.ClanId != clanId)
            {
                continue;
            }
            ZDO settlement = ZDOMan.instance?.GetZDO(record.Id);
            if (settlement == null || !settlement.IsValid() ||
                ClanRoster.SettlementClanIdOf(settlement) != clanId)
            {
                continue;
            }
            long owner = settlement.GetOwner();
            if (owner != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, ClanSnapshotRpc, root.m_uid,
                                                    record.Id, clanId, snapshot);
            }
        }
    }

    /// <summary>
    /// Runs on the root owner. First removes raid windows whose ExpiresAt, in ZNet time seconds, is
    /// not after now, then publishes a snapshot if this clan's 30-second throttle has passed.
    /// </summary>
    internal static void TickSnapshot(ZDO root)
    {
        if (root == null || !root.IsValid() || !root.IsOwner() || !ClanRoster.Exists(root))
        {
            return;
        }
        string clanId = ClanRoster.IdOf(root);
        long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0L;
        foreach (ClanRoster.RaidWindow window in ClanRoster.RaidWindows(root))
        {
            // A window ends once now reaches ExpiresAt: a window ending at 1900 is kept at 1899
            // and removed at 1900. When RemoveRaidWindow returns false nothing was removed, so no
            // event or notice follows.
            if (window.ExpiresAt > now || !ClanRoster.RemoveRaidWindow(root,
                                              window.OtherClanId))
            {
                continue;
            }
            ZDO enemyExpiry =
                ResolveRoot(window.OtherClanId);
            // If the enemy root no longer resolves, the founder of this clan is recorded as the
            // subject in place of the enemy founder, and no raid-ended notice is sent.
            ClanRoster.AppendEvent(root,
                                   ClanRoster.FounderOf(root),
                                   enemyExpiry != null
                                       ? ClanRoster.FounderOf(enemyExpiry)
                                       : ClanRoster.FounderOf(root),
                                   "raid-ended",
                                   window.SettlementCode);
            if (enemyExpiry != null)
            {
                NotifyRaid(root,
                           enemyExpiry,
                           ClanRoster.FounderOf(root),
                           window.SettlementCode,
                           "raid-ended");
            }
        }
        // Clans without an id never publish. Otherwise the first call publishes at once and later
        // ones wait until 30 seconds have passed.
        if (clanId.Length == 0 ||
            NextSnapshotPublish.TryGetValue(clanId, out float next) && Time.time < next)
        {
            return;
        }
        NextSnapshotPublish[clanId] = Time.time + 30f;
        PublishSnapshot(root);
    }

    /// <summary>
    /// Sent to the server, which checks admin rights itself in RPC_RecoverRequest.
    /// </summary>
    internal static void RequestClanRecovery(string settlementCode, long adminId)
    {
        if (!_registered || adminId == 0L || ZRoutedRpc.instance == null || ZNet.instance == null)
        {
            return;
        }
        long server = ServerPeerId();
        if (server == 0L)
        {
            return;
        }
        ZPackage package = new();
        package.Write(adminId);
        package.Write(settlementCode ?? string.Empty);
        ZRoutedRpc.instance.InvokeRoutedRPC(server, RecoverRequestRpc, package);
    }

    /// <summary>
    /// Checks only the relationship stored on this root. The other clan's root can hold a different
    /// state while a notice is still in transit.
    /// </summary>
    internal static bool IsAllied(ZDO root, string otherClanId)
    {
        if (root == null || !root.IsValid() || string.IsNullOrEmpty(otherClanId))
        {
            return false;
        }
        ClanRoster.Relationship relationship = ClanRoster.RelationshipOf(root, otherClanId);
        return relationship != null && relationship.State == ClanRoster.Relationship.Allied;
    }

    /// <summary>
    /// Treats the two clans as allied if either root records the alliance. This covers the gap
    /// between one side accepting and the other receiving the notice.
    /// </summary>
    internal static bool IsAlliedWith(ZDO clanRoot, string otherClanId)
    {
        return IsAllied(clanRoot, otherClanId) || IsAllied(ResolveRoot(otherClanId),
                                                           ClanRoster.IdOf(clanRoot));
    }
    /// <summary>
    /// Each id may name a settlement or a clan root: when the ZDO carries no settlement clan link,
    /// its own clan id is used. Both clans need valid 32-character ids, must differ, and must each
    /// have a resolvable root. Each must share trade with the other and count as allied from both
    /// sides, and the actor must hold trade authority in at least one of the two clans.
    /// </summary>
    internal static bool CanTradeAcross(long actor, ZDOID firstId, ZDOID secondId)
    {
        if (actor == 0L || firstId == secondId || ZDOMan.instance == null)
        {
            return false;
        }
        ZDO first = ZDOMan.instance.GetZDO(firstId);
        ZDO second = ZDOMan.instance.GetZDO(secondId);
        string firstClan = ClanRoster.SettlementClanIdOf(first);
        string secondClan = ClanRoster.SettlementClanIdOf(second);
        if (firstClan.Length == 0)
        {
            firstClan = ClanRoster.IdOf(first);
        }
        if (secondClan.Length == 0)
        {
            secondClan = ClanRoster.IdOf(second);
        }
        // Identical clan ids return false, so two settlements of the same clan do not pass this
        // check.
        if (firstClan.Length != 32 || secondClan.Length != 32 || firstClan == secondClan)
        {
            return false;
        }
        ZDO firstRoot = ResolveRoot(firstClan);
        ZDO secondRoot = ResolveRoot(secondClan);
        if (firstRoot == null || secondRoot == null ||
            !ClanRoster.SharesTradeWith(firstRoot, secondClan) ||
            !ClanRoster.SharesTradeWith(secondRoot, firstClan) ||
            !IsAlliedWith(firstRoot, secondClan) || !IsAlliedWith(secondRoot, firstClan))
        {
            return false;
        }
        bool firstMember = ClanRoster.IsMember(firstRoot, actor);
        bool secondMember = ClanRoster.IsMember(secondRoot, actor);
        if (!firstMember && !secondMember)
        {
            return false;
        }
        // Authority is checked in the clan the actor belongs to, against that clan's own
        // settlement from the pair.
        return (firstMember && HasTradeAuthority(firstRoot, first, actor)) ||
               (secondMember && HasTradeAuthority(secondRoot, second, actor));
    }

    /// <summary>
    /// The founder always has authority. Anyone else needs both of these: to be the settlement's
    /// creator or hold a leader or steward title there, and to hold rank Hersir or Bondi in the
    /// clan. C# evaluates the &amp;&amp; before the ||, which gives this grouping.
    /// </summary>
    private static bool HasTradeAuthority(ZDO root, ZDO settlement, long actor)
    {
        if (root == null || settlement == null)
        {
            return false;
        }
        ClanRoster.Rank rank = ClanRoster.RankOf(root, actor);
        return actor == ClanRoster.FounderOf(root) ||
               (actor == settlement.GetLong(ZDOVars.s_creator, 0L) ||
                (SettlementRoster.TitleOf(settlement, actor) &
                    SettlementRoster.Title.LeaderAndSteward) != 0) &&
               (rank == ClanRoster.Rank.Hersir || rank == ClanRoster.Rank.Bondi);
    }

    internal static void RequestTradeSharing(ZDOID root, long actor, string partnerClanId,
                                             bool enabled) =>
        Send(root, TradeSharingRpc, actor, package =>
        {
            package.Write(partnerClanId ?? string.Empty);
            package.Write(enabled ? 1 : 0);
        });

    /// <summary>
    /// Members of the clan under attack may always join. Otherwise the actor must belong to another
    /// clan whose root is allied with the target in either direction. Only registry records whose
    /// ZDO is that clan's own root are considered.
    /// </summary>
    internal static bool CanJoinDefenseCall(ZDO targetRoot, long actor)
    {
        if (ClanRoster.IsMember(targetRoot, actor))
        {
            return true;
        }
        string targetClanId = ClanRoster.IdOf(targetRoot);
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            ZDO sourceRoot = ZDOMan.instance?.GetZDO(record.Id);
            if (sourceRoot == null || !sourceRoot.IsValid() || !ClanRoster.Exists(sourceRoot) ||
                ClanRoster.IdOf(sourceRoot) != record.ClanRecordId ||
                !ClanRoster.IsMember(sourceRoot, actor))
            {
                continue;
            }
            if (IsAllied(sourceRoot, targetClanId) || IsAllied(targetRoot,
                                                                ClanRoster.IdOf(sourceRoot)))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// involvesClan tells the caller whether clan rules decided the answer. Damage is allowed in
    /// only two cases: an active raid mark puts the two players on opposite sides, or both clans
    /// are at war with a live raid window at the enemy's settlement and both players are within its
    /// radius.
    /// </summary>
    internal static bool IsClanCombatPermitted(Player attacker, Player victim, out bool involvesClan)
    {
        involvesClan = false;
        if (attacker == null || victim == null || attacker == victim)
        {
            return false;
        }
        long attackerId = attacker.GetPlayerID();
        long victimId = victim.GetPlayerID();
        // The raid-mark path runs first and needs server PvP and an open raid window. It uses the
        // side lists stored on the settlement, not current membership.
        if (ServerPvpEnabled && RaidWindowOpen &&
            RaidMarkPermits(attacker, victim, attackerId, victimId))
        {
            involvesClan = true;
            return true;
        }
        ZDO first = FindPlayerClanRoot(attackerId, out bool firstAmbiguous);
        ZDO second = FindPlayerClanRoot(victimId, out bool secondAmbiguous);
        // Involvement is reported as soon as either player belongs to a clan or has ambiguous
        // membership, even though most of the paths below then refuse damage.
        involvesClan = first != null || second != null || firstAmbiguous || secondAmbiguous;
        if (!involvesClan)
        {
            return false;
        }
        // A player found in two different clans is denied clan combat entirely, and involvesClan
        // stays true so the caller does not fall back to other rules.
        if (firstAmbiguous || secondAmbiguous)
        {
            return false;
        }
        // When only one player is in a clan, involvesClan is reset to false so the caller's usual
        // PvP rules decide.
        if (first == null || second == null)
        {
            involvesClan = false;
            return false;
        }
        // Members of the same clan never get damage through this path, and nothing passes while
        // server PvP is off.
        if (!ServerPvpEnabled || first == second)
        {
            return false;
        }
        string firstClanId = ClanRoster.IdOf(first);
        string secondClanId = ClanRoster.IdOf(second);
        ClanRoster.Relationship firstRelationship = ClanRoster.RelationshipOf(first, secondClanId);
        ClanRoster.Relationship secondRelationship = ClanRoster.RelationshipOf(second, firstClanId);
        // With no record on either root the clans are not at war. A record on only one side is
        // allowed below, which covers a war notice still in transit.
        if (firstRelationship == null && secondRelationship == null)
        {
            return false;
        }
        // Every relationship record that exists must be AtWar, the raid hours must be open, and
        // each player must be flagged as a war participant of their own clan.
        if ((firstRelationship != null && firstRelationship.State != ClanRoster.Relationship.AtWar) ||
            (secondRelationship != null && secondRelationship.State != ClanRoster.Relationship.AtWar) ||
            !RaidWindowOpen || !ClanRoster.IsWarParticipant(first, attackerId) ||
            !ClanRoster.IsWarParticipant(second, victimId))
        {
            return false;
        }
        // Either clan may be the one raiding. If the first player's clan has no window against the
        // second, the second clan's window is tried, and enemyClanId flips so the raided
        // settlement must belong to the first player's clan.
        ClanRoster.RaidWindow window = ClanRoster.ActiveRaidAgainst(first, secondClanId);
        string enemyClanId = secondClanId;
        if (window == null)
        {
            window = ClanRoster.ActiveRaidAgainst(second, firstClanId);
            enemyClanId = firstClanId;
        }
        if (window == null)
        {
            return false;
        }
        // The window stores only a settlement code. Standing turns it into the ZDOID to load, and
        // the link is checked again in case the settlement has changed clans since the raid
        // started.
        ZDOID settlementId = Innangard.Trade.SettlementCode.Standing(window.SettlementCode);
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (settlement == null || !settlement.IsValid() ||
            ClanRoster.SettlementClanIdOf(settlement) != enemyClanId)
        {
            return false;
        }
        // Both players must stand within 65 units of the settlement, measured on the ground plane
        // by WithinRaidRadius.
        Vector3 center = settlement.GetPosition();
        return WithinRaidRadius(attacker.transform.position, center, 65f) &&
               WithinRaidRadius(victim.transform.position, center, 65f);
    }

    /// <summary>
    /// True when the founder or any listed member is flagged as a war participant and is currently
    /// in the player list. RPC_StartRaid uses it to require someone online on the raiding side.
    /// </summary>
    private static bool IsOnlineWarParticipant(ZDO root)
    {
        if (root == null)
        {
            return false;
        }
        long founder = ClanRoster.FounderOf(root);
        if (ClanRoster.IsWarParticipant(root, founder) && IsOnlinePlayer(founder))
        {
            return true;
        }
        foreach (ClanRoster.Member member in ClanRoster.Read(root))
        {
            if (ClanRoster.IsWarParticipant(root, member.PlayerId) && IsOnlinePlayer(member.PlayerId))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Looks for a war participant of the defending clan within 65 units of the settlement. The
    /// local player is checked by its transform; everyone else by the position of their character
    /// ZDO from the player list.
    /// </summary>
    private static bool HasOnlineWarDefender(ZDO clanRoot, ZDO settlement)
    {
        if (clanRoot == null || settlement == null || ZNet.instance == null || ZDOMan.instance == null)
        {
            return false;
        }
        Vector3 center = settlement.GetPosition();
        Player local = Player.m_localPlayer;
        if (local != null && ClanRoster.IsWarParticipant(clanRoot, local.GetPlayerID()) &&
            WithinRaidRadius(local.transform.position, center, 65f))
        {
            return true;
        }
        foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
        {
            ZDO player = ZDOMan.instance.GetZDO(info.m_characterID);
            if (player == null)
            {
                continue;
            }
            long playerId = player.GetLong(ZDOVars.s_playerID, 0L);
            if (ClanRoster.IsWarParticipant(clanRoot, playerId) &&
                WithinRaidRadius(player.GetPosition(), center, 65f))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Scans every registered settlement for one whose 65-unit radius holds both players and that
    /// carries an active raid mark. The two players must be on opposite marked sides, the
    /// settlement's clan must differ from the marked raiding clan, and neither root may record a
    /// relationship other than AtWar. The first settlement that meets all of this grants damage.
    /// </summary>
    private static bool RaidMarkPermits(Player attacker, Player victim, long attackerId,
                                        long victimId)
    {
        if (ZDOMan.instance == null)
        {
            return false;
        }
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            ZDO settlement = ZDOMan.instance.GetZDO(record.Id);
            if (settlement == null || !settlement.IsValid())
            {
                continue;
            }
            Vector3 center = settlement.GetPosition();
            if (!WithinRaidRadius(attacker.transform.position, center, 65f) ||
                !WithinRaidRadius(victim.transform.position, center, 65f) ||
                !ClanRoster.ActiveRaidMark(settlement, out string attackerClanId,
                                           out List<long> attackers,
                                           out List<long> defenders))
            {
                continue;
            }
            // Either player may be on the raiding side: one must be in the raiding list and the
            // other in the defending list.
            if (!(attackers.Contains(attackerId) && defenders.Contains(victimId) ||
                  defenders.Contains(attackerId) && attackers.Contains(victimId)))
            {
                continue;
            }
            string settlementClanId = ClanRoster.SettlementClanIdOf(settlement);
            if (settlementClanId.Length != 32 || settlementClanId == attackerClanId)
            {
                continue;
            }
            ZDO attackerRoot = ResolveRoot(attackerClanId);
            ZDO clanRoot = ResolveRoot(settlementClanId);
            ClanRoster.Relationship attackerRelationship =
                attackerRoot != null ? ClanRoster.RelationshipOf(attackerRoot, settlementClanId)
                                     : null;
            ClanRoster.Relationship clanRelationship =
                clanRoot != null ? ClanRoster.RelationshipOf(clanRoot, attackerClanId) : null;
            // A missing root or missing record on either side is accepted, so a mark can still
            // permit damage after one clan's record has not yet caught up.
            if ((attackerRelationship == null || attackerRelationship.State == ClanRoster.Relationship.AtWar) &&
                (clanRelationship == null || clanRelationship.State == ClanRoster.Relationship.AtWar))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Admin status is looked up by the peer's socket host name. An unknown peer or empty host name
    /// is not an admin.
    /// </summary>
    private static bool IsSenderAdmin(long sender)
    {
        ZNetPeer peer = ZNet.instance != null ? ZNet.instance.GetPeer(sender) : null;
        string host = peer?.m_socket?.GetHostName();
        return !string.IsNullOrEmpty(host) && ZNet.instance.IsAdmin(host);
    }

    /// <summary>
    /// Height is ignored and squared distances are compared, so no square root is taken. With dx 40
    /// and dz 50, 1600 + 2500 = 4100 is within radius 65 (4225); dx 50 and dz 50 gives 5000 and is
    /// outside.
    /// </summary>
    private static bool WithinRaidRadius(Vector3 point, Vector3 center, float radius)
    {
        float dx = point.x - center.x;
        float dz = point.z - center.z;
        return dx * dx + dz * dz <= radius * radius;
    }

    /// <summary>
    /// Only registry records that are a clan's own root are considered: a 32-character ClanRecordId
    /// equal to ClanId. Finding the same clan twice is fine; finding the player in two different
    /// clans sets ambiguous and returns null.
    /// </summary>
    private static ZDO FindPlayerClanRoot(long playerId, out bool ambiguous)
    {
        ambiguous = false;
        if (playerId == 0L || ZDOMan.instance == null)
        {
            return null;
        }
        ZDO found = null;
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            if (record.ClanRecordId.Length != 32 || record.ClanRecordId != record.ClanId)
            {
                continue;
            }
            ZDO root = ZDOMan.instance.GetZDO(record.Id);
            if (root == null || !root.IsValid() || !ClanRoster.Exists(root) ||
                ClanRoster.IdOf(root) != record.ClanRecordId || !ClanRoster.IsMember(root, playerId))
            {
                continue;
            }
            if (found != null && ClanRoster.IdOf(found) != ClanRoster.IdOf(root))
            {
                ambiguous = true;
                return null;
            }
            found = root;
        }
        return found;
    }

    /// <summary>
    /// Answers whether a clan raid is in progress at this settlement. PvP and the raid hours must
    /// both be on. An active mark by another clan answers at once; otherwise the scan result,
    /// cached for half a second per settlement code, is used.
    /// </summary>
    internal static bool IsClanRaidActiveAtSettlement(ZDO settlement)
    {
        if (settlement == null || !settlement.IsValid() || !ServerPvpEnabled || !RaidWindowOpen)
        {
            return false;
        }
        string settlementCode = Innangard.Trade.SettlementCode.Of(settlement);
        string settlementClanId = ClanRoster.SettlementClanIdOf(settlement);
        // A settlement without a 12-character code or a 32-character clan link cannot be raided.
        if (settlementCode.Length != 12 || settlementClanId.Length != 32)
        {
            return false;
        }
        if (ClanRoster.ActiveRaidMark(settlement, out string markedAttacker,
                                      out _) && markedAttacker != settlementClanId)
        {
            return true;
        }
        if (RaidAlerts.TryGetValue(settlementCode, out RaidAlertCache cachedAlert) &&
            Time.time - cachedAlert.CheckedAt < 0.5f)
        {
            return cachedAlert.Active;
        }
        bool active = false;
        // Many registry records can share one clan id, so each other clan's root is resolved and
        // checked only once per scan.
        HashSet<string> checkedAttackers = new();
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            string attackerClanId = record.ClanRecordId;
            if (attackerClanId.Length != 32 || attackerClanId == settlementClanId ||
                !checkedAttackers.Add(attackerClanId))
            {
                continue;
            }
            ZDO attacker = ResolveRoot(attackerClanId);
            ClanRoster.RaidWindow attack = ClanRoster.ActiveRaidAgainst(attacker,
                                                                       settlementClanId);
            // A clan counts as raiding here only when its active window against this settlement's
            // clan names this exact settlement code, not another settlement of the same clan.
            if (attacker != null && attack != null && attack.SettlementCode == settlementCode)
            {
                active = true;
                break;
            }
        }
        // A false result is cached too, so repeated calls within half a second do not rescan the
        // registry.
        RaidAlerts[settlementCode] = new RaidAlertCache
        {
            CheckedAt = Time.time,
            Active = active
        };
        return active;
    }

    /// <summary>
    /// Decides whether a living player is a raider here. If the active mark lists the player on the
    /// raiding side and they are within range, that settles it. Otherwise it works from current
    /// state: the player's own clan, war on both records, participation, a raid window for this
    /// settlement held by either clan, and the 65-unit radius.
    /// </summary>
    internal static bool IsRaidParticipantThreatAtSettlement(ZDO settlement, Player candidate)
    {
        if (candidate == null || candidate.IsDead() || !IsClanRaidActiveAtSettlement(settlement))
        {
            return false;
        }
        string settlementCode = Innangard.Trade.SettlementCode.Of(settlement);
        string settlementClanId = ClanRoster.SettlementClanIdOf(settlement);
        if (ClanRoster.ActiveRaidMark(settlement, out string markedAttacker,
                                      out List<long> markedAttackers) &&
            markedAttacker != settlementClanId && markedAttackers.Contains(candidate.GetPlayerID()) &&
            WithinRaidRadius(candidate.transform.position, settlement.GetPosition(), 65f))
        {
            return true;
        }
        // Ambiguous membership or a missing defending root rules the player out, matching
        // IsClanCombatPermitted.
        ZDO defender = ResolveRoot(settlementClanId);
        ZDO attacker = FindPlayerClanRoot(candidate.GetPlayerID(), out bool ambiguous);
        if (ambiguous || attacker == null || defender == null)
        {
            return false;
        }
        string attackerClanId = ClanRoster.IdOf(attacker);
        if (attackerClanId == settlementClanId || !ClanRoster.IsWarParticipant(attacker, candidate.GetPlayerID()))
        {
            return false;
        }
        ClanRoster.Relationship attackerRelationship =
            ClanRoster.RelationshipOf(attacker, settlementClanId);
        ClanRoster.Relationship defenderRelationship =
            ClanRoster.RelationshipOf(defender, attackerClanId);
        if ((attackerRelationship == null && defenderRelationship == null) ||
            (attackerRelationship != null && attackerRelationship.State != ClanRoster.Relationship.AtWar) ||
            (defenderRelationship != null && defenderRelationship.State != ClanRoster.Relationship.AtWar))
        {
            return false;
        }
        // The window may be stored on either root, so the defender's window against the player's
        // clan is tried second.
        ClanRoster.RaidWindow window = ClanRoster.ActiveRaidAgainst(attacker, settlementClanId)
                                      ?? ClanRoster.ActiveRaidAgainst(defender, attackerClanId);
        return window != null && window.SettlementCode == settlementCode &&
               WithinRaidRadius(candidate.transform.position, settlement.GetPosition(), 65f);
    }

    /// <summary>
    /// Looks up the root locally to find its current owner. Nothing is sent when the root is not
    /// known on this peer, registration has not happened, or the actor is 0. The package always
    /// starts with the actor id, followed by whatever write adds.
    /// </summary>
    private static void Send(ZDOID rootId, string rpc, long actor, Action<ZPackage> write)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        if (!_registered || root == null || !root.IsValid() || actor == 0L ||
            ZRoutedRpc.instance == null)
        {
            return;
        }
        ZPackage package = new();
        package.Write(actor);
        write(package);
        ZRoutedRpc.instance.InvokeRoutedRPC(root.GetOwner(), rpc, rootId, package);
    }

    /// <summary>
    /// The actor id is read before any check, so even when the request fails the package is
    /// positioned at the payload. RPC_MembershipApplication depends on this to keep reading and
    /// reply. Passing requires this peer to own a valid, existing root with a 32-character id, and
    /// the sender to authenticate as the actor.
    /// </summary>
    private static bool RootRequest(long sender, ZDOID id, ZPackage package, string action,
                                    out ZDO root, out long actor)
    {
        root = ZDOMan.instance?.GetZDO(id);
        actor = package.ReadLong();
        return root != null && root.IsValid() && root.IsOwner() && ClanRoster.Exists(root) &&
               ClanRoster.IdOf(root).Length == 32 &&
               NetworkRequest.AuthenticatePlayer(sender, actor, action);
    }

    /// <summary>
    /// Changes a member's rank or removes them, or cancels an invitation. The founder can never be
    /// a subject here, and the rank must be a defined enum value.
    /// </summary>
    private static void RPC_SetMember(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "clan membership change", out ZDO root, out long actor))
        {
            return;
        }
        long subject = package.ReadLong();
        int rawRank = package.ReadInt();
        string savedName = package.ReadString();
        if (subject == 0L || subject == ClanRoster.FounderOf(root) ||
            !Enum.IsDefined(typeof(ClanRoster.Rank), rawRank))
        {
            return;
        }
        ClanRoster.Rank nextRank = (ClanRoster.Rank)rawRank;
        ClanRoster.Rank actorRank = ClanRoster.RankOf(root, actor);
        ClanRoster.Rank subjectRank = ClanRoster.RankOf(root, subject);
        bool isFounder = actor == ClanRoster.FounderOf(root);
        ClanRoster.Permission permissions = ClanRoster.PermissionsFor(actorRank);
        bool canAssignRole = isFounder || (permissions & ClanRoster.Permission.AssignRoles) != 0;
        // A rank of None on a non-member cancels that player's invitation. The actor needs
        // InviteMembers permission and cannot cancel their own invitation; declining is done
        // through RPC_InvitationAnswer.
        if (nextRank == ClanRoster.Rank.None)
        {
            if (subjectRank == ClanRoster.Rank.None)
            {
                if (actor == subject ||
                    (permissions & ClanRoster.Permission.InviteMembers) == 0 ||
                    !ClanRoster.IsInvited(root, subject))
                {
                    return;
                }
                if (ClanRoster.DeclineInvitation(root, subject))
                {
                    ClanRoster.AppendEvent(root, actor, subject, "invite-cancelled", savedName);
                }
                return;
            }
            // Removal needs RemoveMembers permission and the right to manage the subject's rank.
            // Players cannot remove themselves this way, since leaving goes through RPC_Leave.
            if ((permissions & ClanRoster.Permission.RemoveMembers) == 0 || actor == subject ||
                !ClanRoster.MayManageRank(actorRank, subjectRank))
            {
                return;
            }
        }
        else if (nextRank == ClanRoster.Rank.Jarl ||
                 subjectRank == ClanRoster.Rank.None || !canAssignRole ||
                 !ClanRoster.MayManageRank(actorRank, subjectRank) ||
                 !ClanRoster.MayAssignRank(actorRank, nextRank))
        {
            // Jarl is never assigned here; the clan leader changes only through succession.
            // Assigning any other rank needs an existing member, role-assignment rights (or being
            // founder), and permission both to manage the current rank and to grant the new one.
            return;
        }
        // Side effects follow only when the roster actually changed. A removed member loses their
        // linked villages and is dropped from both sides of any active raid mark.
        if (ClanRoster.SetMember(root, subject, nextRank, savedName))
        {
            if (nextRank == ClanRoster.Rank.None)
            {
                UnlinkMemberVillages(root, subject);
                UpdateRaidSides(root, subject, false);
            }
            ClanRoster.AppendEvent(root, actor, subject,
                                   nextRank == ClanRoster.Rank.None
                                       ? "member-removed" : "rank-assigned", savedName);
        }
    }

    /// <summary>
    /// Runs on the root owner. The invited player must be in that peer's player list, and the actor
    /// must be a member whose rank carries InviteMembers.
    /// </summary>
    private static void RPC_Invite(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "clan invitation", out ZDO root, out long actor))
        {
            return;
        }
        long subject = package.ReadLong();
        string name = package.ReadString();
        if (subject == 0L || subject == actor || !IsOnlinePlayer(subject) ||
            !ClanRoster.IsMember(root, actor))
        {
            return;
        }
        if ((ClanRoster.PermissionsFor(ClanRoster.RankOf(root, actor)) &
                ClanRoster.Permission.InviteMembers) != 0 &&
            ClanRoster.Invite(root, actor, subject, name))
        {
            ClanRoster.AppendEvent(root, actor, subject, "member-invited", name);
        }
    }

    /// <summary>
    /// The name field is read only to consume it. Only a decline (response 0) acts here, because
    /// acceptance arrives through the server path.
    /// </summary>
    private static void RPC_InvitationAnswer(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "clan invitation response", out ZDO root,
                         out long actor))
        {
            return;
        }
        int response = package.ReadInt();
        package.ReadString();
        if (!ClanRoster.IsInvited(root, actor))
        {
            return;
        }
        if (response == 0 && ClanRoster.DeclineInvitation(root, actor))
        {
            ClanRoster.AppendEvent(root, actor, actor, "invitation-declined", string.Empty);
        }
    }

    /// <summary>
    /// Server handler for accepting an invitation. It prunes expired holds, checks that the player
    /// is invited and belongs to no clan, and holds the player for this root for one minute. It
    /// then commits directly if the server owns the root, or asks the root owner to commit.
    /// </summary>
    private static void RPC_MembershipAccept(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        ZDOID rootId = package.ReadZDOID();
        long actor = package.ReadLong();
        string savedName = package.ReadString();
        if (!NetworkRequest.AuthenticatePlayer(sender, actor, "accept clan invitation"))
        {
            return;
        }
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        if (root == null || !root.IsValid() || !ClanRoster.Exists(root) ||
            ClanRoster.IdOf(root).Length != 32)
        {
            return;
        }
        lock (MembershipReservationLock)
        {
            long now = DateTime.UtcNow.Ticks;
            // Keys are copied first because entries cannot be removed from a Dictionary while
            // enumerating it.
            foreach (long playerId in new List<long>(MembershipReservations.Keys))
            {
                if (MembershipReservations[playerId].ExpiresAt <= now)
                {
                    MembershipReservations.Remove(playerId);
                }
            }
            if (!ClanRoster.IsInvited(root, actor) || ClanRoster.IsMember(root, actor) ||
                ClanRoster.IsMemberOfAnotherClan(root, actor))
            {
                return;
            }
            // A live hold for the same root is reused, so a repeated accept within the minute goes
            // through again. A hold for a different root refuses the request.
            if (MembershipReservations.TryGetValue(actor, out Reservation pending))
            {
                if (pending.RootId != rootId)
                {
                    return;
                }
            }
            else
            {
                MembershipReservations[actor] = new Reservation
                {
                    RootId = rootId,
                    ExpiresAt = now + TimeSpan.FromMinutes(1).Ticks
                };
            }
        }
        // If the root has no owner nothing can commit, so the hold is dropped at once and a later
        // retry is not blocked for a minute.
        long owner = root.GetOwner();
        if (owner == 0L)
        {
            lock (MembershipReservationLock)
            {
                MembershipReservations.Remove(actor);
            }
            return;
        }
        if (owner == ZNet.GetUID())
        {
            RPC_MembershipCommit(ZNet.GetUID(), rootId, actor, savedName);
        }
        else
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, MembershipCommitRpc, rootId, actor,
                                              savedName ?? string.Empty);
        }
    }

    /// <summary>
    /// Runs on the root owner and accepts only calls from the server, so a commit can only follow a
    /// server-side hold. After the invitation is turned into membership, the server is told so it
    /// can release the hold.
    /// </summary>
    private static void RPC_MembershipCommit(long sender, ZDOID rootId, long actor, string name)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        if (root == null || !root.IsValid() || !root.IsOwner() || !ClanRoster.Exists(root) ||
            sender != ServerPeerId() || !ClanRoster.IsInvited(root, actor))
        {
            return;
        }
        if (!ClanRoster.AcceptReservedInvitation(root, actor, name))
        {
            return;
        }
        ClanRoster.AppendEvent(root, actor, actor, "invitation-accepted", name);
        // When the root owner is the server itself, the release runs in place instead of being
        // routed.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            RPC_MembershipCommitted(ZNet.GetUID(), rootId, actor);
        }
        else if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), MembershipCommittedRpc, rootId,
                                              actor);
        }
    }

    /// <summary>
    /// Server only. The sender must own the root. A hold is removed only when it belongs to the
    /// same root; if this message never arrives, the hold lapses after its minute.
    /// </summary>
    private static void RPC_MembershipCommitted(long sender, ZDOID rootId, long actor)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        if (root == null || !root.IsValid() || root.GetOwner() != sender || !ClanRoster.Exists(root))
        {
            return;
        }
        lock (MembershipReservationLock)
        {
            if (MembershipReservations.TryGetValue(actor, out Reservation pending) &&
                pending.RootId == rootId)
            {
                MembershipReservations.Remove(actor);
            }
        }
    }

    /// <summary>
    /// Server side of approving an application, mirroring RPC_MembershipAccept. The sender must own
    /// the root. The applicant must still have an application and no membership anywhere. The
    /// commit is then sent back to that same owner.
    /// </summary>
    private static void RPC_ApplicationReserve(long sender, ZDOID rootId, long subject)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || subject == 0L)
        {
            return;
        }
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        if (root == null || !root.IsValid() || root.GetOwner() != sender ||
            !ClanRoster.Exists(root) || ClanRoster.IdOf(root).Length != 32)
        {
            return;
        }
        lock (MembershipReservationLock)
        {
            long now = DateTime.UtcNow.Ticks;
            foreach (long playerId in new List<long>(MembershipReservations.Keys))
            {
                if (MembershipReservations[playerId].ExpiresAt <= now)
                {
                    MembershipReservations.Remove(playerId);
                }
            }
            if (!ClanRoster.HasApplication(root, subject) || ClanRoster.IsMember(root, subject) ||
                ClanRoster.IsMemberOfAnotherClan(root, subject))
            {
                return;
            }
            if (MembershipReservations.TryGetValue(subject, out Reservation pending))
            {
                if (pending.RootId != rootId)
                {
                    return;
                }
            }
            else
            {
                MembershipReservations[subject] = new Reservation
                {
                    RootId = rootId,
                    ExpiresAt = now + TimeSpan.FromMinutes(1).Ticks
                };
            }
        }
        if (sender == ZNet.GetUID())
        {
            RPC_ApplicationCommit(ZNet.GetUID(), rootId, subject);
        }
        else
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, ApplicationCommitRpc, rootId, subject);
        }
    }

    /// <summary>
    /// Runs on the root owner and accepts only the server. The approval event names the founder as
    /// actor, because only the founder may decide applications in
    /// RPC_MembershipApplicationDecision.
    /// </summary>
    private static void RPC_ApplicationCommit(long sender, ZDOID rootId, long subject)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        if (root == null || !root.IsValid() || !root.IsOwner() || !ClanRoster.Exists(root) ||
            sender != ServerPeerId() || !ClanRoster.HasApplication(root, subject))
        {
            return;
        }
        if (!ClanRoster.AcceptApplication(root, subject))
        {
            return;
        }
        ClanRoster.AppendEvent(root, ClanRoster.FounderOf(root), subject,
                               "membership-application-approved", string.Empty);
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            RPC_MembershipCommitted(ZNet.GetUID(), rootId, subject);
        }
        else if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), MembershipCommittedRpc, rootId,
                                              subject);
        }
    }

    /// <summary>
    /// Returns 0 when there is no network or no server peer; callers treat 0 as "cannot reach the
    /// server" and send nothing.
    /// </summary>
    private static long ServerPeerId()
    {
        if (ZNet.instance == null)
        {
            return 0L;
        }
        if (ZNet.instance.IsServer())
        {
            return ZNet.GetUID();
        }
        ZNetPeer server = ZNet.instance.GetServerPeer();
        return server?.m_uid ?? 0L;
    }

    /// <summary>
    /// The founder cannot leave, and a non-member's request does nothing. A member who leaves has
    /// their villages unlinked and is dropped from raid marks, the same as a removal.
    /// </summary>
    private static void RPC_Leave(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "leave clan", out ZDO root, out long actor))
        {
            return;
        }
        if (actor != ClanRoster.FounderOf(root) && ClanRoster.IsMember(root, actor) &&
            ClanRoster.SetMember(root, actor, ClanRoster.Rank.None, string.Empty))
        {
            UnlinkMemberVillages(root, actor);
            UpdateRaidSides(root, actor, false);
            ClanRoster.AppendEvent(root, actor, actor, "member-left", string.Empty);
        }
    }

    /// <summary>
    /// Runs on the root owner. For each registered settlement of this clan whose record owner is
    /// the departing player, excluding the root itself, it asks that settlement's owner to clear
    /// the clan link. Settlements without an owner are skipped.
    /// </summary>
    private static void UnlinkMemberVillages(ZDO root, long departingMember)
    {
        if (root == null || !root.IsValid() || !root.IsOwner() || ZRoutedRpc.instance == null ||
            ZDOMan.instance == null)
        {
            return;
        }
        string clanId = ClanRoster.IdOf(root);
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            if (record.Id == root.m_uid || record.OwnerId != departingMember ||
                record.ClanId != clanId)
            {
                continue;
            }
            ZDO settlement = ZDOMan.instance.GetZDO(record.Id);
            if (settlement == null || !settlement.IsValid() ||
                ClanRoster.SettlementClanIdOf(settlement) != clanId)
            {
                continue;
            }
            long owner = settlement.GetOwner();
            if (owner == 0L)
            {
                continue;
            }
            // When this peer also owns the settlement, the handler runs directly with this peer's
            // id, which matches the root-owner check inside it.
            if (settlement.IsOwner())
            {
                RPC_LeaveUnlinkVillage(ZNet.GetUID(), root.m_uid, settlement.m_uid,
                                       departingMember, clanId);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, LeaveUnlinkVillageRpc, root.m_uid,
                                                  settlement.m_uid, departingMember, clanId);
            }
        }
    }

    /// <summary>
    /// Runs on the settlement owner and checks everything again there. The sender must own the
    /// root, the clan ids must agree, and the settlement's creator must be the departing member.
    /// The settlement must not be a clan root itself and must be linked to this clan.
    /// </summary>
    private static void RPC_LeaveUnlinkVillage(long sender, ZDOID rootId, ZDOID settlementId,
                                               long departingMember, string clanId)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (root == null || settlement == null || !root.IsValid() || !settlement.IsValid() ||
            !settlement.IsOwner() || root.GetOwner() != sender || !ClanRoster.Exists(root) ||
            ClanRoster.IdOf(root) != clanId || rootId == settlementId ||
            settlement.GetLong(ZDOVars.s_creator, 0L) != departingMember ||
            ClanRoster.Exists(settlement) || ClanRoster.SettlementClanIdOf(settlement) != clanId)
        {
            return;
        }
        // Invalidating the registry makes the next FrithstoneRegistry.All() reflect the cleared
        // link.
        if (ClanRoster.ClearClanLink(settlement))
        {
            FrithstoneRegistry.Invalidate();
        }
    }

    /// <summary>
    /// Fields are read even when RootRequest failed, so a refusal can still be answered. Result
    /// codes: 0 refused, 1 application pending (new or already filed), 2 withdrawn. The reply goes
    /// back to the sending peer.
    /// </summary>
    private static void RPC_MembershipApplication(long sender, ZDOID id, ZPackage package)
    {
        bool root = RootRequest(sender, id, package, "clan membership application",
                                out ZDO clan, out long actor);
        int action = package.ReadInt();
        string message = package.ReadString();
        // Withdrawing is allowed for anyone; filing is refused when the actor is already in any
        // clan. Current members and invited players are refused in both cases.
        if (!root || action < 0 || action > 1 || ClanRoster.IsMember(clan, actor) ||
            ClanRoster.IsInvited(clan, actor) || (action == 1 && ClanRoster.IsMemberOfAnyClan(actor)))
        {
            ReplyMembershipApplication(sender, id, 0);
            return;
        }
        // A repeated application reports 1 without rewriting it or logging another event.
        bool alreadyPending = ClanRoster.HasApplication(clan, actor);
        if (action == 1 && alreadyPending)
        {
            ReplyMembershipApplication(sender, id, 1);
            return;
        }
        if (!ClanRoster.SetApplication(clan, actor, message, action == 1))
        {
            ReplyMembershipApplication(sender, id, 0);
            return;
        }
        ClanRoster.AppendEvent(clan, actor, actor,
                               action == 1 ? "membership-applied"
                                           : "membership-application-cancelled",
                               string.Empty);
        ReplyMembershipApplication(sender, id, action == 1 ? 1 : 2);
    }

    private static void ReplyMembershipApplication(long peerId, ZDOID rootId, int result)
    {
        if (peerId != 0L && ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(peerId,
                                              MembershipApplicationResultRpc, rootId,
                                              result);
        }
    }

    /// <summary>
    /// Accepted only from the root's owner and only for codes 0–2, then passed to the interface.
    /// </summary>
    private static void RPC_MembershipApplicationResult(long sender, ZDOID rootId, int result)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        if (root == null || !root.IsValid() || root.GetOwner() != sender || result < 0 ||
            result > 2)
        {
            return;
        }
        UI.InnangardGui.ClanMembershipApplicationResult(rootId, result);
    }

    /// <summary>
    /// Only the founder decides. Approval goes through the server hold (RPC_ApplicationReserve),
    /// like invitation acceptance; a decline clears the application on this root at once.
    /// </summary>
    private static void RPC_MembershipApplicationDecision(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "clan membership application decision",
                         out ZDO root, out long actor))
        {
            return;
        }
        long subject = package.ReadLong();
        int action = package.ReadInt();
        if (subject == 0L || action < 0 || action > 1 ||
            actor != ClanRoster.FounderOf(root) || !ClanRoster.HasApplication(root, subject))
        {
            return;
        }
        ClanRoster.Applications(root).Find(item => item.PlayerId == subject);
        if (action == 1)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                RPC_ApplicationReserve(ZNet.GetUID(), root.m_uid, subject);
            }
            else if (ZRoutedRpc.instance != null && ServerPeerId() != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), ApplicationReserveRpc,
                                                  root.m_uid, subject);
            }
        }
        else if (action == 0 &&
                 ClanRoster.SetApplication(root, subject, string.Empty, false))
        {
            ClanRoster.AppendEvent(root, actor, subject, "membership-application-declined",
                                   string.Empty);
        }
    }

    /// <summary>
    /// Runs on the root owner; only a Jarl may approve. The settlement must have asked to join this
    /// clan, be unlinked, have the request made by its creator, and currently have an owner.
    /// </summary>
    private static void RPC_ApproveJoin(long sender, ZDOID rootId, ZPackage package)
    {
        if (!RootRequest(sender, rootId, package, "approve settlement clan link", out ZDO root,
                         out long actor))
        {
            return;
        }
        string settlementCode = package.ReadString();
        string clanId = package.ReadString();
        if (clanId != ClanRoster.IdOf(root) || ClanRoster.RankOf(root, actor) != ClanRoster.Rank.Jarl ||
            settlementCode.Length != 12)
        {
            return;
        }
        ZDOID settlementId = Innangard.Trade.SettlementCode.Standing(settlementCode);
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (settlement == null || !settlement.IsValid() ||
            ClanRoster.JoinRequestOf(settlement) != clanId ||
            ClanRoster.SettlementClanIdOf(settlement).Length != 0 ||
            ClanRoster.JoinRequestedBy(settlement) !=
            settlement.GetLong(ZDOVars.s_creator, 0L))
        {
            return;
        }
        if (settlement.GetOwner() == 0L)
        {
            return;
        }
        // The approval is stored before sending, so TickPendingVillageLinks can resend it until
        // the settlement owner confirms. Approving an already stored code just resends without a
        // new event, and once 128 links are pending new approvals are dropped.
        List<PendingVillageLink> links = ReadPendingVillageLinks(root);
        PendingVillageLink link = links.Find(item => item.SettlementCode == settlementCode);
        if (link == null)
        {
            if (links.Count >= MaximumPendingVillageLinks)
            {
                return;
            }
            link = new PendingVillageLink
            {
                SettlementCode = settlementCode,
                ApprovedBy = actor
            };
            links.Add(link);
            WritePendingVillageLinks(root, links);
            ClanRoster.AppendEvent(root, actor, actor, "village-link-approved", settlementCode);
        }
        SendPendingVillageLink(root, link);
    }

    /// <summary>
    /// Runs on the settlement owner and accepts only calls from the root's owner. The code must
    /// match the settlement, and a clan root cannot be linked as a village.
    /// </summary>
    private static void RPC_ApplyLink(long sender, ZDOID rootId, ZDOID settlementId,
                                      string clanId, string settlementCode)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (root == null || settlement == null || !root.IsValid() || !settlement.IsValid() ||
            !settlement.IsOwner() || root.GetOwner() != sender || !ClanRoster.Exists(root) ||
            ClanRoster.IdOf(root) != clanId ||
            Innangard.Trade.SettlementCode.Of(settlement) != settlementCode ||
            ClanRoster.Exists(settlement))
        {
            return;
        }
        string currentClanId = ClanRoster.SettlementClanIdOf(settlement);
        bool alreadyLinked = currentClanId == clanId;
        bool joinApproved = currentClanId.Length == 0 &&
                            ClanRoster.JoinRequestOf(settlement) == clanId &&
                            ClanRoster.JoinRequestedBy(settlement) ==
                            settlement.GetLong(ZDOVars.s_creator, 0L);
        // C# evaluates this as alreadyLinked || (joinApproved && ApplyClanLink), so the link is
        // only written when not already present. An already linked settlement still gets the
        // confirmation, which covers a resend after a lost reply.
        if (alreadyLinked || joinApproved && ClanRoster.ApplyClanLink(settlement, clanId))
        {
            if (!alreadyLinked)
            {
                FrithstoneRegistry.Invalidate();
                Diagnostics.Log("Innangard[clan]: settlement " + settlementCode +
                                " joined clan " + clanId);
            }
            long requestor = root.GetOwner();
            if (ZRoutedRpc.instance != null && requestor != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(requestor, LinkAppliedRpc, rootId,
                                                  settlementId, settlementCode);
            }
        }
    }

    /// <summary>
    /// Runs on the root owner and accepts only the settlement's owner. The settlement must now be
    /// linked to this clan and still be pending here. The village-linked event is added only if
    /// none exists for this code, and the pending entry is then dropped so retries stop.
    /// </summary>
    private static void RPC_LinkApplied(long sender, ZDOID rootId, ZDOID settlementId,
                                        string settlementCode)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (root == null || settlement == null || !root.IsValid() || !settlement.IsValid() ||
            !root.IsOwner() || !ClanRoster.Exists(root) || settlement.GetOwner() != sender ||
            ClanRoster.SettlementClanIdOf(settlement) != ClanRoster.IdOf(root) ||
            Innangard.Trade.SettlementCode.Of(settlement) != settlementCode)
        {
            return;
        }
        List<PendingVillageLink> links = ReadPendingVillageLinks(root);
        if (!links.Exists(item => item.SettlementCode == settlementCode))
        {
            return;
        }
        long linker = settlement.GetLong(ZDOVars.s_creator, 0L);
        if (!ClanRoster.Events(root).Exists(item =>
                item.Action == "village-linked" && item.Detail == settlementCode))
        {
            ClanRoster.AppendEvent(root, linker, linker, "village-linked", settlementCode);
        }
        links.RemoveAll(item => item.SettlementCode == settlementCode);
        WritePendingVillageLinks(root, links);
    }

    /// <summary>
    /// Parses code:approver pairs joined by |. Pairs with a code that is not 12 characters, an
    /// unparsable or zero approver, or a repeated code are skipped. An empty string splits into one
    /// empty segment, which fails the check and yields an empty list.
    /// </summary>
    private static List<PendingVillageLink> ReadPendingVillageLinks(ZDO root)
    {
        List<PendingVillageLink> links = new();
        string saved = root != null ? root.GetString(PendingVillageLinksKey, string.Empty)
                                    : string.Empty;
        foreach (string encoded in saved.Split('|'))
        {
            string[] fields = encoded.Split(':');
            if (fields.Length != 2 || fields[0].Length != 12 ||
                !long.TryParse(fields[1], out long approvedBy) || approvedBy == 0L ||
                links.Exists(item => item.SettlementCode == fields[0]))
            {
                continue;
            }
            links.Add(new PendingVillageLink
            {
                SettlementCode = fields[0],
                ApprovedBy = approvedBy
            });
        }
        return links;
    }

    /// <summary>
    /// Only the owner writes. An empty list stores an empty string, which reads back as no links.
    /// </summary>
    private static void WritePendingVillageLinks(ZDO root, List<PendingVillageLink> links)
    {
        if (root == null || !root.IsValid() || !root.IsOwner())
        {
            return;
        }
        System.Text.StringBuilder stored = new();
        foreach (PendingVillageLink link in links)
        {
            if (stored.Length > 0)
            {
                stored.Append('|');
            }
            stored.Append(link.SettlementCode).Append(':').Append(link.ApprovedBy);
        }
        root.Set(PendingVillageLinksKey, stored.ToString());
        ClanRoster.Touch(root);
    }

    /// <summary>
    /// Asks the settlement's current owner to apply the link. Nothing is sent when the settlement
    /// is not loaded or has no owner; the stored entry is tried again on the next tick.
    /// </summary>
    private static void SendPendingVillageLink(ZDO root, PendingVillageLink link)
    {
        if (root == null || link == null || ZRoutedRpc.instance == null ||
            ZDOMan.instance == null)
        {
            return;
        }
        ZDOID settlementId = Innangard.Trade.SettlementCode.Standing(link.SettlementCode);
        ZDO settlement = ZDOMan.instance.GetZDO(settlementId);
        if (settlement == null || !settlement.IsValid())
        {
            return;
        }
        long owner = settlement.GetOwner();
        if (owner != 0L)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, ApplyLinkRpc, root.m_uid,
                                              settlement.m_uid, ClanRoster.IdOf(root),
                                              link.SettlementCode);
        }
    }

    /// <summary>
    /// Runs on the root owner from TickRelationshipNotices. An entry for a settlement not loaded
    /// here is kept. One that is still linkable or already linked is resent. Any other entry (for
    /// example a settlement that withdrew its request or joined elsewhere) is dropped.
    /// </summary>
    private static void TickPendingVillageLinks(ZDO root)
    {
        if (root == null || !root.IsValid() || !root.IsOwner() || ZDOMan.instance == null)
        {
            return;
        }
        List<PendingVillageLink> links = ReadPendingVillageLinks(root);
        if (links.Count == 0)
        {
            return;
        }
        bool changed = false;
        string clanId = ClanRoster.IdOf(root);
        // The loop walks a copy because entries are removed from links while iterating.
        foreach (PendingVillageLink link in new List<PendingVillageLink>(links))
        {
            ZDOID id = Innangard.Trade.SettlementCode.Standing(link.SettlementCode);
            ZDO settlement = ZDOMan.instance.GetZDO(id);
            if (settlement == null || !settlement.IsValid())
            {
                continue;
            }
            string currentClanId = ClanRoster.SettlementClanIdOf(settlement);
            bool alreadyLinked = currentClanId == clanId;
            bool joinApproved = currentClanId.Length == 0 &&
                                ClanRoster.JoinRequestOf(settlement) == clanId &&
                                ClanRoster.JoinRequestedBy(settlement) ==
                                settlement.GetLong(ZDOVars.s_creator, 0L);
            if (alreadyLinked || joinApproved)
            {
                SendPendingVillageLink(root, link);
            }
            else
            {
                links.Remove(link);
                changed = true;
            }
        }
        if (changed)
        {
            WritePendingVillageLinks(root, links);
        }
    }

    /// <summary>
    /// Runs on the root owner; ClanRoster.NominateSuccessor applies its own rules to who may
    /// nominate whom.
    /// </summary>
    private static void RPC_NominateSuccessor(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "nominate clan successor", out ZDO root,
                         out long actor))
        {
            return;
        }
        long successor = package.ReadLong();
        ClanRoster.NominateSuccessor(root, actor, successor);
    }

    /// <summary>
    /// Runs on the root owner; ClanRoster.AcceptSuccession decides whether the actor may take over.
    /// </summary>
    private static void RPC_AcceptSuccession(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "accept clan succession", out ZDO root,
                         out long actor))
        {
            return;
        }
        ClanRoster.AcceptSuccession(root, actor);
    }

    /// <summary>
    /// Runs on the offering clan's root owner and only the founder may offer. Neither root may hold
    /// any relationship toward the other. Trade sharing toward the target is cleared, and the
    /// pending offer expires AllianceOfferLifetimeTicks UTC ticks from now.
    /// </summary>
    private static void RPC_OfferAlliance(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "offer clan alliance", out ZDO root,
                         out long actor) || actor != ClanRoster.FounderOf(root))
        {
            return;
        }
        string targetClanId = package.ReadString();
        ZDO target = ResolveRoot(targetClanId);
        string sourceClanId = ClanRoster.IdOf(root);
        if (target == null || targetClanId == sourceClanId ||
            ClanRoster.RelationshipOf(root, targetClanId) != null ||
            ClanRoster.RelationshipOf(target, sourceClanId) != null)
        {
            return;
        }
        ClanRoster.ClearTradeSharing(root, targetClanId);
        long expiry = DateTime.UtcNow.Ticks + ClanRoster.AllianceOfferLifetimeTicks;
        if (ClanRoster.SetRelationship(root, targetClanId, ClanRoster.Relationship.Pending, expiry, false))
        {
            ClanRoster.AppendEvent(root, actor, ClanRoster.FounderOf(target),
                                   "alliance-offered", ClanRoster.NameOf(target));
            NotifyAlliance(root, target, actor, ClanRoster.Relationship.Pending, "alliance-offered");
        }
    }

    /// <summary>
    /// Same preconditions as an alliance offer plus server PvP. The war offer uses the alliance
    /// offer lifetime for its expiry.
    /// </summary>
    private static void RPC_WarOffer(long sender, ZDOID id, ZPackage package)
    {
        if (!RootRequest(sender, id, package, "offer clan war", out ZDO root, out long actor) ||
            actor != ClanRoster.FounderOf(root) || !ServerPvpEnabled)
        {
            return;
        }
        string targetClanId = package.ReadString();
        ZDO target = ResolveRoot(targetClanId);
        string sourceClanId = ClanRoster.IdOf(root);
        if (target == null || targetClanId == sourceClanId ||
            ClanRoster.RelationshipOf(root, targetClanId) != null ||
            ClanRoster.RelationshipOf(target, sourceClanId) != null)
        {
            return;
        }
        long expiry = DateTime.UtcNow.Ticks + ClanRoster.AllianceOfferLifetimeTicks;
        if (ClanRoster.SetRelationship(root, targetClanId, ClanRoster.Relationship.WarPending, expiry, false))
        {
            ClanRoster.AppendEvent(root, actor, ClanRoster.FounderOf(target),
                                   "war-offered", ClanRoster.NameOf(target));
            NotifyAlliance(root, target, actor, ClanRoster.Relationship.WarPending, "war-offered");
        }
    }

    /// <summary>
    /// Runs on the offering clan's root owner; the actor must be the target clan's founder. The
    /// stored relationship must be an outgoing WarPending; an Incoming one means this root received
    /// the offer and cannot answer it here.
    /// </summary>
    private static void RPC_WarResponse(long sender, ZDOID sourceRootId, ZPackage package)
    {
        if (!RootRequest(sender, sourceRootId, package, "respond to clan war", out ZDO source,
                         out long actor))
        {
            return;
        }
        string targetClanId = package.ReadString();
        int response = package.ReadInt();
        ZDO target = ResolveRoot(targetClanId);
        ClanRoster.Relationship pending = ClanRoster.RelationshipOf(source, targetClanId);
        if (target == null || actor != ClanRoster.FounderOf(target) || response < 0 ||
            response > 1 || pending == null || pending.State != ClanRoster.Relationship.WarPending || pending.Incoming)
        {
            return;
        }
        string sourceClanId = ClanRoster.IdOf(source);
        string leaderClanId = ClanRoster.IdOf(target);
        // Also checks the target's record toward the source. An incoming WarPending there is just
        // the target's copy of this offer, so it is ignored.
        ClanRoster.Relationship crossing = ClanRoster.RelationshipOf(target, sourceClanId);
        if (crossing != null && crossing.State == ClanRoster.Relationship.WarPending && crossing.Incoming)
        {
            crossing = null;
        }
        // If both clans sent war offers to each other, the clan whose id sorts higher by ordinal
        // comparison drops its own offer without an event. For ids starting b... and a..., the
        // b... clan's offer is the one cleared.
        if (crossing != null && crossing.State == ClanRoster.Relationship.WarPending &&
            string.CompareOrdinal(sourceClanId, leaderClanId) > 0)
        {
            ClanRoster.SetRelationship(source, targetClanId, 0, 0L, false);
            return;
        }
        // A target that records any other relationship toward the source (for example an alliance)
        // blocks both answers.
        if (crossing != null && crossing.State != ClanRoster.Relationship.WarPending)
        {
            return;
        }
        // Acceptance is refused if server PvP was switched off after the offer was made.
        if (response == 1)
        {
            if (!ServerPvpEnabled || !ClanRoster.SetRelationship(source, targetClanId, ClanRoster.Relationship.AtWar, 0L, false))
            {
                return;
            }
            ClanRoster.AppendEvent(source, actor, ClanRoster.FounderOf(source), "war-started",
                                   ClanRoster.NameOf(target));
            NotifyAlliance(source, target, actor, ClanRoster.Relationship.AtWar, "war-started");
        }
        else if (ClanRoster.SetRelationship(source, targetClanId, 0, 0L, false))
        {
            ClanRoster.AppendEvent(source, actor, ClanRoster.FounderOf(source), "war-declined",
                                   ClanRoster.NameOf(target));
            NotifyAlliance(source, target, actor, 0, "war-declined");
        }
    }

    /// <summary>
    /// A war can be ended by either founder and turns into a Ceasefire that expires
    /// WarCeasefireLifetimeTicks UTC ticks from now. A war offer can only be withdrawn by the
    /// offering founder, and only while it is outgoing, which removes it outright.
    /// </summary>
    private static void RPC_EndWar(long sender, ZDOID sourceRootId, ZPackage package)
    {
        if (!RootRequest(sender, sourceRootId, package, "end clan war", out ZDO source,
                         out long actor))
        {
            return;
        }
        string targetClanId = package.ReadString();
        ZDO target = ResolveRoot(targetClanId);
        ClanRoster.Relationship relationship = ClanRoster.RelationshipOf(source, targetClanId);
        bool signedBySource = actor == ClanRoster.FounderOf(source);
        bool signedByTarget = target != null && actor == ClanRoster.FounderOf(target);
        if (target == null || relationship == null ||
            (relationship.State != ClanRoster.Relationship.AtWar && relationship.State != ClanRoster.Relationship.WarPending) ||
            ((!signedBySource && !signedByTarget) ||
             (relationship.State == ClanRoster.Relationship.WarPending && (!signedBySource || relationship.Incoming))))
        {
            return;
        }
        bool changed = relationship.State == ClanRoster.Relationship.AtWar
            ? ClanRoster.SetRelationship(source, targetClanId, ClanRoster.Relationship.Ceasefire,
                                         DateTime.UtcNow.Ticks +
                                         ClanRoster.WarCeasefireLifetimeTicks, false)
            : ClanRoster.SetRelationship(source, targetClanId, 0, 0L, false);
        if (changed)
        {
            string sourceAction = relationship.State == ClanRoster.Relationship.WarPending
                ? "war-offer-cancelled"
                : "war-ended";
            // Ending a war also closes a raid this clan holds against the target. It notifies the
            // target, clears the raid mark by passing until 0, and logs the end.
            if (sourceAction == "war-ended")
            {
                ClanRoster.RaidWindow endedRaid =
                    ClanRoster.ActiveRaidAgainst(source, targetClanId);
                if (endedRaid != null && ClanRoster.RemoveRaidWindow(source, targetClanId))
                {
                    NotifyRaid(source,
                               target,
                               actor,
                               endedRaid.SettlementCode,
                               "raid-ended");
                    RequestRaidMark(source, endedRaid.SettlementCode, 0L);
                    ClanRoster.AppendEvent(source,
                                           actor,
                                           ClanRoster.FounderOf(target),
                                           "raid-ended",
                                           endedRaid.SettlementCode);
                }
            }
            ClanRoster.AppendEvent(source, actor, ClanRoster.FounderOf(target),
                                   sourceAction, ClanRoster.NameOf(target));
            // The ceasefire state is sent for an ended war and 0 for a withdrawn offer, matching
            // what RPC_AllianceNotice accepts for each action.
            NotifyAlliance(source, target, actor,
                           sourceAction == "war-ended" ? ClanRoster.Relationship.Ceasefire : 0,
                           sourceAction);
        }
    }

    /// <summary>
    /// The flag is stored for any authenticated actor. Raid sides are updated only when the actor
    /// is a member, since RPC_RaidMarkParticipant refuses to add non-members.
    /// </summary>
    private static void RPC_WarParticipation(long sender, ZDOID rootId, ZPackage package)
    {
        if (!RootRequest(sender, rootId, package, "set clan war participation", out ZDO root,
                         out long actor))
        {
            return;
        }
        int enabled = package.ReadInt();
        if (enabled is < 0 or > 1)
        {
            return;
        }
        ClanRoster.SetWarParticipation(root, actor, enabled == 1);
        if (ClanRoster.IsMember(root, actor))
        {
            UpdateRaidSides(root, actor, enabled == 1);
        }
    }

    /// <summary>
    /// The marked side lists live on the server's view of settlements, so the server is asked to
    /// update them directly or through a routed call.
    /// </summary>
    private static void UpdateRaidSides(ZDO root, long playerId, bool fighting)
    {
        if (root == null || ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        int enabled = fighting ? 1 : 0;
        if (ZNet.instance.IsServer())
        {
            RPC_RaidMarkParticipant(ZNet.GetUID(), root.m_uid, playerId, enabled);
        }
        else
        {
            long server = ServerPeerId();
            if (server != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server, RaidMarkParticipantRpc,
                                                    root.m_uid, playerId, enabled);
            }
        }
    }

    /// <summary>
    /// Server only; the sender must own the root. Adding needs current membership, but removal is
    /// allowed for former members, since it runs after they leave. Every settlement with an active
    /// mark where this clan is the raiding or defending side gets the player added or removed. The
    /// full side lists and the unchanged end time are then sent to the settlement's owner.
    /// </summary>
    private static void RPC_RaidMarkParticipant(long sender, ZDOID rootId, long playerId,
                                                int enabled)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() ||
            ZDOMan.instance == null || playerId == 0L || enabled is < 0 or > 1)
        {
            return;
        }
        ZDO root = ZDOMan.instance.GetZDO(rootId);
        if (root == null || !root.IsValid() || root.GetOwner() != sender ||
            !ClanRoster.Exists(root) || (enabled == 1 && !ClanRoster.IsMember(root, playerId)))
        {
            return;
        }
        string clanId = ClanRoster.IdOf(root);
        if (clanId.Length != 32)
        {
            return;
        }
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            ZDO settlement = ZDOMan.instance.GetZDO(record.Id);
            if (!ClanRoster.ActiveRaidMark(settlement, out string attacker,
                                           out List<long> attackers,
                                           out List<long> defenders))
            {
                continue;
            }
            // The raiding list is used when this clan made the mark, and the defending list when
            // the settlement belongs to this clan; any other settlement is skipped.
            List<long> side = attacker == clanId ? attackers
                : ClanRoster.SettlementClanIdOf(settlement) == clanId ? defenders : null;
            // Nothing is sent when the player is already in the wanted state: present when adding,
            // absent when removing.
            if (side == null || (enabled == 1 ? side.Contains(playerId) : !side.Contains(playerId)))
            {
                continue;
            }
            if (enabled == 1)
            {
                side.Add(playerId);
            }
            else
            {
                side.Remove(playerId);
            }
            // Sides are sent as two comma lists joined by a semicolon; players 11 and 12 raiding
            // with 21 defending becomes 11,12;21.
            string participants = string.Join(",", attackers) + ';' + string.Join(",", defenders);
            long until = ClanRoster.RaidMarkUntil(settlement);
            long owner = settlement.GetOwner();
            if (owner == ZNet.GetUID())
            {
                RPC_RaidMarkApply(ZNet.GetUID(), settlement.m_uid, attacker, until, participants);
            }
            else if (owner != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RaidMarkApplyRpc,
                                                    settlement.m_uid, attacker, until,
                                                    participants);
            }
        }
    }

    /// <summary>
    /// Runs on the raiding clan's root owner; only its founder may start a raid, with server PvP on
    /// and raid hours open. Either root's record must show AtWar, at least one raiding war
    /// participant must be online, and this clan must have no raid running against that enemy.
    /// </summary>
    private static void RPC_StartRaid(long sender, ZDOID rootId, ZPackage package)
    {
        if (!RootRequest(sender, rootId, package, "start clan raid", out ZDO attacker,
                         out long actor) || actor != ClanRoster.FounderOf(attacker) ||
            !ServerPvpEnabled || !RaidWindowOpen)
        {
            return;
        }
        string enemyClanId = package.ReadString();
        string settlementCode = package.ReadString();
        ZDO enemyRoot = ResolveRoot(enemyClanId);
        string attackerClanId = ClanRoster.IdOf(attacker);
        ClanRoster.Relationship relationship =
            ClanRoster.RelationshipOf(attacker, enemyClanId) ??
            (enemyRoot != null ? ClanRoster.RelationshipOf(enemyRoot, attackerClanId) : null);
        if (enemyRoot == null || enemyClanId == attackerClanId || relationship == null ||
            relationship.State != ClanRoster.Relationship.AtWar || !IsOnlineWarParticipant(attacker) ||
            ClanRoster.ActiveRaidAgainst(attacker, enemyClanId) != null)
        {
            return;
        }
        if (settlementCode == null || settlementCode.Length != 12)
        {
            return;
        }
        ZDO settlement = ZDOMan.instance != null
            ? ZDOMan.instance.GetZDO(Innangard.Trade.SettlementCode.Standing(settlementCode))
            : null;
        // The target must be a settlement of the enemy clan with an online defending war
        // participant within 65 units, so a raid cannot start against an empty village.
        if (settlement == null || !settlement.IsValid() ||
            Innangard.Trade.SettlementCode.Of(settlement) != settlementCode ||
            ClanRoster.SettlementClanIdOf(settlement) != enemyClanId ||
            !HasOnlineWarDefender(enemyRoot, settlement))
        {
            return;
        }
        // Raid windows use ZNet time in seconds, not UTC ticks: a raid started at 1000 ends at
        // 1900, when TickSnapshot removes it.
        long startedAt = (long)ZNet.instance.GetTimeSeconds();
        long until = startedAt + 15L * 60L;
        if (!ClanRoster.SetRaidWindow(attacker, enemyClanId, settlementCode, until))
        {
            return;
        }
        ClanRoster.AppendEvent(attacker, actor, ClanRoster.FounderOf(enemyRoot),
                               "raid-started", settlementCode);
        NotifyRaid(attacker, enemyRoot, actor, settlementCode, "raid-started");
        // Starting the raid also notifies the enemy root and asks the server to mark the
        // settlement with both clans' current war participants.
        RequestRaidMark(attacker, settlementCode, until);
    }

    /// <summary>
    /// Either founder may end the raid, but it runs on the owner of the root holding the window.
    /// The window must be removed here before anything is logged or sent.
    /// </summary>
    private static void RPC_EndRaid(long sender, ZDOID raidRootId, ZPackage package)
    {
        if (!RootRequest(sender, raidRootId, package, "end clan raid", out ZDO raidRoot,
                         out long actor))
        {
            return;
        }
        string enemyClanId = package.ReadString();
        ZDO enemyRoot = ResolveRoot(enemyClanId);
        ClanRoster.RaidWindow window = ClanRoster.ActiveRaidAgainst(raidRoot, enemyClanId);
        bool signedBySource = actor == ClanRoster.FounderOf(raidRoot);
        bool signedByEnemy = enemyRoot != null && actor == ClanRoster.FounderOf(enemyRoot);
        if (enemyRoot == null || window == null ||
            (!signedBySource && !signedByEnemy) ||
            !ClanRoster.RemoveRaidWindow(raidRoot, enemyClanId))
        {
            return;
        }
        ClanRoster.AppendEvent(raidRoot, actor, ClanRoster.FounderOf(enemyRoot), "raid-ended",
                               window.SettlementCode);
        NotifyRaid(raidRoot, enemyRoot, actor, window.SettlementCode, "raid-ended");
        RequestRaidMark(raidRoot, window.SettlementCode, 0L);
    }

    /// <summary>
    /// An until of 0 clears the settlement's mark; a positive value asks the server to set one
    /// ending at that ZNet second.
    /// </summary>
    private static void RequestRaidMark(ZDO attackerRoot, string settlementCode, long until)
    {
        if (attackerRoot == null || ZNet.instance == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        if (ZNet.instance.IsServer())
        {
            RPC_RaidMarkRequest(ZNet.GetUID(), attackerRoot.m_uid,
                                settlementCode ?? string.Empty, until);
        }
        else
        {
            long server = ServerPeerId();
            if (server != 0L)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(server, RaidMarkRequestRpc,
                                                    attackerRoot.m_uid,
                                                    settlementCode ?? string.Empty, until);
            }
        }
    }

    /// <summary>
    /// Server only; the sender must own the raiding root, and the settlement must belong to a
    /// different clan. A clear needs no further checks. A set must pass PvP, raid hours and war on
    /// both records, with until in (now, now + 930]: at now 1000 an until of 1930 passes and 1931
    /// does not, allowing 30 seconds over the 15-minute raid.
    /// </summary>
    private static void RPC_RaidMarkRequest(long sender, ZDOID attackerRootId,
                                            string settlementCode, long until)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer() || ZDOMan.instance == null ||
            settlementCode == null || settlementCode.Length != 12)
        {
            return;
        }
        ZDO attacker = ZDOMan.instance.GetZDO(attackerRootId);
        if (attacker == null || !attacker.IsValid() || attacker.GetOwner() != sender ||
            !ClanRoster.Exists(attacker))
        {
            return;
        }
        string attackerClanId = ClanRoster.IdOf(attacker);
        ZDO settlement = ZDOMan.instance.GetZDO(Innangard.Trade.SettlementCode.Standing(settlementCode));
        if (settlement == null || !settlement.IsValid() ||
            Innangard.Trade.SettlementCode.Of(settlement) != settlementCode)
        {
            return;
        }
        string defenderClanId = ClanRoster.SettlementClanIdOf(settlement);
        if (attackerClanId.Length != 32 || defenderClanId.Length != 32 ||
            defenderClanId == attackerClanId)
        {
            return;
        }
        string attackers = string.Empty;
        string defenders = string.Empty;
        if (until > 0L)
        {
            long now = (long)ZNet.instance.GetTimeSeconds();
            ZDO defender = ResolveRoot(defenderClanId);
            ClanRoster.Relationship atWar =
                ClanRoster.RelationshipOf(attacker, defenderClanId);
            ClanRoster.Relationship mutualWar = defender != null
                ? ClanRoster.RelationshipOf(defender, attackerClanId)
                : null;
            if (!ServerPvpEnabled || !RaidWindowOpen || until <= now ||
                until > now + 15L * 60L + 30L || (atWar == null && mutualWar == null) ||
                (atWar != null && atWar.State != ClanRoster.Relationship.AtWar) ||
                (mutualWar != null && mutualWar.State != ClanRoster.Relationship.AtWar))
            {
                return;
            }
            // Side lists are taken from the war participants at the moment of marking; later
            // changes arrive through RPC_RaidMarkParticipant.
            attackers = ClanRoster.WarParticipantList(attacker);
            defenders = defender != null ? ClanRoster.WarParticipantList(defender) : string.Empty;
            // Defenders are alerted only when a mark is set, not when it is cleared.
            AlertDefenders(defender, settlement);
        }
        long owner = settlement.GetOwner();
        if (owner == ZNet.GetUID())
        {
            RPC_RaidMarkApply(ZNet.GetUID(), settlement.m_uid, attackerClanId, until,
                              attackers + ';' + defenders);
        }
        else if (owner != 0L)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RaidMarkApplyRpc,
                                                settlement.m_uid, attackerClanId, until,
                                                attackers + ';' + defenders);
        }
    }

    /// <summary>
    /// Accepted only from the server. A missing semicolon leaves the defending list empty. A
    /// successful write drops the cached raid answer for that settlement code.
    /// </summary>
    private static void RPC_RaidMarkApply(long sender, ZDOID settlementId, string attackerClan,
                                          long until, string sides)
    {
        if (sender != ServerPeerId() || ZDOMan.instance == null)
        {
            return;
        }
        ZDO settlement = ZDOMan.instance.GetZDO(settlementId);
        string[] parts = (sides ?? string.Empty).Split(';');
        if (ClanRoster.SetRaidMark(settlement, attackerClan, until,
                                   parts[0], parts.Length > 1 ? parts[1] : string.Empty))
        {
            RaidAlerts.Remove(Innangard.Trade.SettlementCode.Of(settlement));
        }
    }

    /// <summary>
    /// Sends one warning per peer that owns an online defending member's character; owners are
    /// collected in a set so a peer is not warned twice. The settlement name is cleaned to at most
    /// 40 characters.
    /// </summary>
    private static void AlertDefenders(ZDO defendingRoot, ZDO settlement)
    {
        if (defendingRoot == null || settlement == null || ZNet.instance == null ||
            ZDOMan.instance == null)
        {
            return;
        }
        string name = ClanRoster.CleanName(settlement.GetString("inn_settlement_name",
                                                                string.Empty), 40);
        HashSet<long> owners = new();
        foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
        {
            ZDO zdo = ZDOMan.instance.GetZDO(player.m_characterID);
            if (zdo == null ||
                !ClanRoster.IsMember(defendingRoot, zdo.GetLong(ZDOVars.s_playerID, 0L)))
            {
                continue;
            }
            long owner = zdo.GetOwner();
            if (owner == 0L || !owners.Add(owner))
            {
                continue;
            }
            if (owner == ZNet.GetUID())
            {
                RPC_RaidUnderAttack(ZNet.GetUID(), name);
            }
            else
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, RaidUnderAttackRpc, name);
            }
        }
    }

    /// <summary>
    /// Accepted only from the server. A blank name falls back to the localized unnamed-village
    /// text, and the message is shown centered in yellow.
    /// </summary>
    private static void RPC_RaidUnderAttack(long sender, string village)
    {
        if (sender != ServerPeerId() || MessageHud.instance == null || Localization.instance == null)
        {
            return;
        }
        string name = string.IsNullOrWhiteSpace(village) ? Localization.instance.Localize("$inn_clan_diplomacy_unnamed_village")
                                                         : ClanRoster.CleanName(village, 40);
        string message = string.Format(Localization.instance.Localize("$inn_clan_raid_under_attack"),
                                       name);
        MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                                        "<color=yellow>" + message + "</color>", 0, null, false,
                                        true);
    }

    /// <summary>
    /// Sends the raid event to the target root's owner, where RPC_RaidNotice logs it. It is not
    /// stored or retried, so if the target has no owner the notice is lost.
    /// </summary>
    private static void NotifyRaid(ZDO sourceRoot, ZDO targetRoot, long actor,
                                   string settlementCode, string action)
    {
        if (sourceRoot == null || targetRoot == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        long owner = targetRoot.GetOwner();
        if (owner != 0L)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(
                owner,
                RaidNoticeRpc,
                sourceRoot.m_uid,
                targetRoot.m_uid,
                actor,
                settlementCode ?? string.Empty,
                action ?? string.Empty);
        }
    }

    /// <summary>
    /// Shows the incoming-raid warning only for a raid-started event, and only when the local
    /// player belongs to the target clan and the named settlement belongs to that clan.
    /// </summary>
    private static void RPC_RaidAlert(long sender, ZDOID sourceId, ZDOID targetId,
                                      long actor, string settlementCode, string action)
    {
        ZDO source = ZDOMan.instance?.GetZDO(sourceId);
        ZDO target = ZDOMan.instance?.GetZDO(targetId);
        Player local = Player.m_localPlayer;
        ZDO settlement = ZDOMan.instance != null && settlementCode != null
            ? ZDOMan.instance.GetZDO(Innangard.Trade.SettlementCode.Standing(settlementCode))
            : null;
        if (source == null || target == null || !source.IsValid() || !target.IsValid() ||
            source.GetOwner() != sender || !ClanRoster.Exists(source) ||
            !ClanRoster.Exists(target) || !ClanRoster.IsMember(target, local != null ? local.GetPlayerID() : 0L) ||
            settlementCode == null || settlementCode.Length != 12 ||
            action != "raid-started" || settlement == null || !settlement.IsValid() ||
            Innangard.Trade.SettlementCode.Of(settlement) != settlementCode ||
            ClanRoster.SettlementClanIdOf(settlement) != ClanRoster.IdOf(target))
        {
            return;
        }
        if (MessageHud.instance != null)
        {
            MessageHud.instance.ShowMessage(MessageHud.MessageType.Center,
                                            Localization.instance.Localize("$inn_clan_raid_incoming"),
                                            0, null, false, true);
        }
    }

    /// <summary>
    /// Runs on the target root's owner and accepts only the source root's owner. A raid start must
    /// be signed by the source founder; a raid end by either founder. The named settlement must
    /// belong to the target clan.
    /// </summary>
    private static void RPC_RaidNotice(long sender, ZDOID sourceId, ZDOID targetId,
                                       long actor, string settlementCode, string action)
    {
        ZDO source = ZDOMan.instance?.GetZDO(sourceId);
        ZDO target = ZDOMan.instance?.GetZDO(targetId);
        if (source == null || target == null || !source.IsValid() || !target.IsValid() ||
            !target.IsOwner() || source.GetOwner() != sender || !ClanRoster.Exists(source) ||
            !ClanRoster.Exists(target) || settlementCode.Length != 12)
        {
            return;
        }
        bool valid = action == "raid-started"
            ? actor == ClanRoster.FounderOf(source)
            : action == "raid-ended" && (actor == ClanRoster.FounderOf(source) ||
                                         actor == ClanRoster.FounderOf(target));
        ZDO settlement = ZDOMan.instance != null
            ? ZDOMan.instance.GetZDO(Innangard.Trade.SettlementCode.Standing(settlementCode))
            : null;
        if (!valid || settlement == null || !settlement.IsValid() ||
            Innangard.Trade.SettlementCode.Of(settlement) != settlementCode ||
            ClanRoster.SettlementClanIdOf(settlement) != ClanRoster.IdOf(target))
        {
            return;
        }
        ClanRoster.AppendEvent(target, actor, ClanRoster.FounderOf(target), action,
                               settlementCode);
    }

    /// <summary>
    /// Runs on the offering clan's root owner; the target founder accepts or declines. The stored
    /// relationship must be an outgoing Pending alliance and the answer must be 0 or 1.
    /// </summary>
    private static void RPC_RespondAlliance(long sender, ZDOID sourceRootId, ZPackage package)
    {
        if (!RootRequest(sender, sourceRootId, package, "respond to clan alliance",
                         out ZDO source, out long actor))
        {
            return;
        }
        string targetClanId = package.ReadString();
        int accept = package.ReadInt();
        ZDO target = ResolveRoot(targetClanId);
        ClanRoster.Relationship pending = ClanRoster.RelationshipOf(source, targetClanId);
        if (target == null || actor != ClanRoster.FounderOf(target) || pending == null ||
            pending.State != ClanRoster.Relationship.Pending || pending.Incoming || accept is not (0 or 1))
        {
            return;
        }
        string sourceClanId = ClanRoster.IdOf(source);
        string leaderClanId = ClanRoster.IdOf(target);
        ClanRoster.Relationship crossing = ClanRoster.RelationshipOf(target, sourceClanId);
        // An incoming Pending on the target is only its copy of this offer, not a separate offer
        // of its own.
        if (crossing != null && crossing.State == ClanRoster.Relationship.Pending && crossing.Incoming)
        {
            crossing = null;
        }
        // Duplicate outgoing proposals use a deterministic clan-ID tie-breaker.
        if (crossing != null && crossing.State == ClanRoster.Relationship.Pending &&
            string.CompareOrdinal(sourceClanId, leaderClanId) > 0)
        {
            // Unlike the war path, dropping a crossed alliance offer is logged as superseded.
            if (ClanRoster.SetRelationship(source, targetClanId, 0, 0, false))
            {
                ClanRoster.AppendEvent(source, actor, ClanRoster.FounderOf(source),
                                       "alliance-offer-superseded",
                                       ClanRoster.NameOf(target));
            }
            return;
        }
        if (accept == 1)
        {
            // Acceptance is refused while the target records a settled relationship toward this
            // clan.
            if (crossing != null && (crossing.State != ClanRoster.Relationship.Pending ||
                string.CompareOrdinal(sourceClanId, leaderClanId) > 0))
            {
                return;
            }
            if (ClanRoster.SetRelationship(source, targetClanId, ClanRoster.Relationship.Allied, 0, false))
            {
                // Trade sharing starts off for a new alliance; each founder must turn it on
                // through RPC_TradeSharing.
                ClanRoster.ClearTradeSharing(source, targetClanId);
                ClanRoster.AppendEvent(source, actor, ClanRoster.FounderOf(source),
                                       "alliance-accepted", ClanRoster.NameOf(target));
                NotifyAlliance(source, target, actor, ClanRoster.Relationship.Allied, "alliance-accepted");
            }
        }
        else if (ClanRoster.SetRelationship(source, targetClanId, 0, 0, false))
        {
            ClanRoster.AppendEvent(source, actor, ClanRoster.FounderOf(source), "alliance-declined",
                                   ClanRoster.NameOf(target));
            NotifyAlliance(source, target, actor, 0, "alliance-declined");
        }
    }

    /// <summary>
    /// An alliance can be ended by either founder. A pending offer can only be withdrawn by the
    /// offering founder, and only while outgoing. Both cases remove the relationship and clear
    /// trade sharing.
    /// </summary>
    private static void RPC_EndAlliance(long sender, ZDOID sourceRootId, ZPackage package)
    {
        if (!RootRequest(sender, sourceRootId, package, "end clan alliance", out ZDO source,
                         out long actor))
        {
            return;
        }
        string targetClanId = package.ReadString();
        ZDO target = ResolveRoot(targetClanId);
        ClanRoster.Relationship relationship = ClanRoster.RelationshipOf(source, targetClanId);
        bool signedBySource = actor == ClanRoster.FounderOf(source);
        bool signedByTarget = target != null && actor == ClanRoster.FounderOf(target);
        if (target == null || relationship == null ||
            ((!signedBySource && !signedByTarget) ||
             (relationship.State != ClanRoster.Relationship.Pending && relationship.State != ClanRoster.Relationship.Allied) ||
             (relationship.State == ClanRoster.Relationship.Pending && (!signedBySource || relationship.Incoming))))
        {
            return;
        }
        if (ClanRoster.SetRelationship(source, targetClanId, 0, 0, false))
        {
            ClanRoster.ClearTradeSharing(source, targetClanId);
            ClanRoster.AppendEvent(
                source,
                actor,
                ClanRoster.FounderOf(target),
                relationship.State == ClanRoster.Relationship.Pending
                    ? "alliance-offer-cancelled"
                    : "alliance-ended",
                ClanRoster.NameOf(target));
            NotifyAlliance(
                source,
                target,
                actor,
                0,
                relationship.State == ClanRoster.Relationship.Pending
                    ? "alliance-offer-cancelled"
                    : "alliance-ended");
        }
    }

    /// <summary>
    /// Runs on the source root's owner. It queues a notice for the target clan and sends it at
    /// once. ExpiresAt is copied only when the stored state equals the notice state, and is 0
    /// otherwise; RPC_AllianceNotice requires an exact match. A newer notice to the same target
    /// replaces the older one in the outbox.
    /// </summary>
    private static void NotifyAlliance(ZDO source, ZDO target, long actor, int state,
                                       string action)
    {
        if (source == null || target == null || ZRoutedRpc.instance == null ||
            !source.IsValid() || !source.IsOwner())
        {
            return;
        }
        ClanRoster.Relationship relationship =
            ClanRoster.RelationshipOf(source, ClanRoster.IdOf(target));
        long expiresAt = relationship != null && relationship.State == state
            ? relationship.ExpiresAt : 0L;
        List<PendingRelationshipNotice> notices =
            ReadPendingRelationshipNotices(source);
        PendingRelationshipNotice replaced = notices.Find(item =>
            item.TargetClanId == ClanRoster.IdOf(target));
        // A full outbox drops the new notice instead of evicting another target's.
        if (replaced == null && notices.Count >= MaximumPendingRelationshipNotices)
        {
            return;
        }
        // The counter is shared by every target of this root: notices to clan A and then clan B
        // get consecutive numbers such as 5 and 6. If it ever reaches zero or below it restarts at
        // 1.
        long sequence = source.GetLong(RelationshipNoticeSequenceKey, 0L) + 1L;
        if (sequence <= 0L)
        {
            sequence = 1L;
        }
        source.Set(RelationshipNoticeSequenceKey, sequence);
        PendingRelationshipNotice pending = new()
        {
            TargetClanId = ClanRoster.IdOf(target),
            Sequence = sequence,
            Actor = actor,
            State = state,
            ExpiresAt = expiresAt,
            Action = action ?? string.Empty
        };
        if (replaced == null)
        {
            notices.Add(pending);
        }
        else
        {
            notices[notices.IndexOf(replaced)] = pending;
        }
        WritePendingRelationshipNotices(source, notices);
        // The entry stays in the outbox until an acknowledgement with this exact sequence arrives;
        // TickRelationshipNotices resends it until then.
        SendRelationshipNotice(source, pending);
    }

    /// <summary>
    /// Six colon fields per entry: target id, sequence, actor, state, expiry in UTC ticks, action.
    /// Entries with a target that is not a 32-hex-digit id, a sequence or actor of 0 or less, a
    /// state outside 0–5, a negative expiry or an empty action are skipped.
    /// </summary>
    private static List<PendingRelationshipNotice> ReadPendingRelationshipNotices(ZDO root)
    {
        List<PendingRelationshipNotice> notices = new();
        string saved = root != null
            ? root.GetString(PendingRelationshipNoticesKey, string.Empty)
            : string.Empty;
        foreach (string encoded in saved.Split('|'))
        {
            string[] fields = encoded.Split(':');
            if (fields.Length != 6 || !Guid.TryParseExact(fields[0], "N", out _) ||
                !long.TryParse(fields[1], out long sequence) || sequence <= 0L ||
                !long.TryParse(fields[2], out long actor) || actor == 0L ||
                !int.TryParse(fields[3], out int state) || state < 0 || state > 5 ||
                !long.TryParse(fields[4], out long expiresAt) || expiresAt < 0L ||
                fields[5].Length == 0)
            {
                continue;
            }
            notices.Add(new PendingRelationshipNotice
            {
                TargetClanId = fields[0],
                Sequence = sequence,
                Actor = actor,
                State = state,
                ExpiresAt = expiresAt,
                Action = fields[5]
            });
        }
        return notices;
    }

    private static void WritePendingRelationshipNotices(
        ZDO root, List<PendingRelationshipNotice> notices)
    {
        if (root == null || !root.IsValid() || !root.IsOwner())
        {
            return;
        }
        System.Text.StringBuilder stored = new();
        foreach (PendingRelationshipNotice notice in notices)
        {
            if (stored.Length > 0)
            {
                stored.Append('|');
            }
            stored.Append(notice.TargetClanId).Append(':').Append(notice.Sequence).Append(':')
                .Append(notice.Actor).Append(':').Append(notice.State).Append(':')
                .Append(notice.ExpiresAt).Append(':').Append(notice.Action);
        }
        root.Set(PendingRelationshipNoticesKey, stored.ToString());
        ClanRoster.Touch(root);
    }

    /// <summary>
    /// Maps each source clan id to the highest sequence this root has accepted from it. Malformed
    /// pairs are skipped, and an empty string yields an empty map.
    /// </summary>
    private static Dictionary<string, long> ReadReceivedRelationshipSequences(ZDO root)
    {
        Dictionary<string, long> sequences = new();
        string saved = root != null
            ? root.GetString(ReceivedRelationshipSequencesKey, string.Empty)
            : string.Empty;
        foreach (string encoded in saved.Split('|'))
        {
            string[] fields = encoded.Split(':');
            if (fields.Length == 2 &&
                Guid.TryParseExact(fields[0], "N", out _) &&
                long.TryParse(fields[1], out long sequence) && sequence > 0L)
            {
                sequences[fields[0]] = sequence;
            }
        }
        return sequences;
    }

    /// <summary>
    /// Rewrites the whole ledger each time. The caller must own the root; RPC_AllianceNotice checks
    /// that before calling.
    /// </summary>
    private static void WriteReceivedRelationshipSequence(ZDO root, string sourceClanId,
                                                          long sequence)
    {
        Dictionary<string, long> sequences =
            ReadReceivedRelationshipSequences(root);
        sequences[sourceClanId] = sequence;
        // Bound the replay ledger by evicting the entry with the lowest sequence.
        if (sequences.Count > MaximumPendingVillageLinks)
        {
            string oldestClanId = null;
            long oldestSequence = long.MaxValue;
            foreach (KeyValuePair<string, long> item in sequences)
            {
                if (item.Value < oldestSequence)
                {
                    oldestClanId = item.Key;
                    oldestSequence = item.Value;
                }
            }
            if (oldestClanId != null)
            {
                sequences.Remove(oldestClanId);
            }
        }
        System.Text.StringBuilder stored = new();
        foreach (KeyValuePair<string, long> item in sequences)
        {
            if (stored.Length > 0)
            {
                stored.Append('|');
            }
            stored.Append(item.Key).Append(':').Append(item.Value);
        }
        root.Set(ReceivedRelationshipSequencesKey, stored.ToString());
        ClanRoster.Touch(root);
    }

    /// <summary>
    /// Looks up the target root fresh each time. When it cannot be resolved or has no owner,
    /// nothing is sent and the entry waits for the next retry.
    /// </summary>
    private static void SendRelationshipNotice(ZDO source, PendingRelationshipNotice notice)
    {
        if (source == null || notice == null || ZRoutedRpc.instance == null)
        {
            return;
        }
        ZDO target = ResolveRoot(notice.TargetClanId);
        long owner = target != null ? target.GetOwner() : 0L;
        if (target == null || owner == 0L)
        {
            return;
        }
        ZPackage package = new();
        package.Write(target.m_uid);
        package.Write(notice.Actor);
        package.Write(notice.State);
        package.Write(notice.ExpiresAt);
        package.Write(notice.Sequence);
        package.Write(notice.Action);
        ZRoutedRpc.instance.InvokeRoutedRPC(owner, AllianceNoticeRpc, source.m_uid, package);
    }

    /// <summary>
    /// Every five seconds, for each clan root this peer owns, it resends pending village links. It
    /// republishes the snapshot on the 30-second throttle while anything is pending, then handles
    /// each outbox entry: expire it or resend it.
    /// </summary>
    internal static void TickRelationshipNotices()
    {
        if (!_registered || ZNet.instance == null || ZDOMan.instance == null ||
            ZRoutedRpc.instance == null || Time.time < _nextRelationshipNoticeRetry)
        {
            return;
        }
        _nextRelationshipNoticeRetry = Time.time + 5f;
        foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
        {
            if (record.ClanRecordId.Length != 32 || record.ClanRecordId != record.ClanId)
            {
                continue;
            }
            ZDO source = ZDOMan.instance.GetZDO(record.Id);
            if (source == null || !source.IsValid() || !source.IsOwner() ||
                !ClanRoster.Exists(source) || ClanRoster.IdOf(source) != record.ClanRecordId)
            {
                continue;
            }
            List<PendingRelationshipNotice> notices =
                ReadPendingRelationshipNotices(source);
            TickPendingVillageLinks(source);
            List<PendingVillageLink> links = ReadPendingVillageLinks(source);
            if ((notices.Count > 0 || links.Count > 0) &&
                (!NextSnapshotPublish.TryGetValue(record.ClanRecordId, out float nextSnapshot) ||
                 Time.time >= nextSnapshot))
            {
                NextSnapshotPublish[record.ClanRecordId] = Time.time + 30f;
                PublishSnapshot(source);
            }
            foreach (PendingRelationshipNotice notice in notices)
            {
                // Expiry uses UTC ticks. Entries with state 0 or expiry 0 never expire and are
                // simply resent.
                if (notice.ExpiresAt > 0L && notice.ExpiresAt <= DateTime.UtcNow.Ticks &&
                    notice.State != 0)
                {
                    // An expired notice is skipped while the relationship still exists.
                    if (ClanRoster.RelationshipOf(source, notice.TargetClanId) != null)
                    {
                        continue;
                    }
                    // Once the relationship is gone, a cancellation is queued with state 0,
                    // replacing this entry in the outbox. A Pending offer becomes
                    // alliance-offer-cancelled, a WarPending offer war-offer-cancelled, and any
                    // other state war-ended.
                    ClanRoster.SetRelationship(source, notice.TargetClanId, 0, 0L, false);
                    string action = notice.State == ClanRoster.Relationship.Pending
                        ? "alliance-offer-cancelled"
                        : notice.State == ClanRoster.Relationship.WarPending ? "war-offer-cancelled" : "war-ended";
                    long actor = ClanRoster.FounderOf(source);
                    NotifyAlliance(source, ResolveRoot(notice.TargetClanId), actor,
                                   0, action);
                    continue;
                }
                SendRelationshipNotice(source, notice);
            }
        }
    }

    /// <summary>
    /// Runs on the target root's owner and accepts only the source root's owner. The action must
    /// fit the state and be signed by the right founder. A sequence already seen is acknowledged
    /// again without being applied. The notice must also still match what the source stores, so a
    /// stale notice is ignored; the newer one that replaced it in the outbox will arrive instead.
    /// </summary>
    private static void RPC_AllianceNotice(long sender, ZDOID sourceId, ZPackage package)
    {
        ZDOID targetId = package.ReadZDOID();
        long actor = package.ReadLong();
        int state = package.ReadInt();
        long expiresAt = package.ReadLong();
        long sequence = package.ReadLong();
        string action = package.ReadString();
        ZDO sourceRoot = ZDOMan.instance?.GetZDO(sourceId);
        ZDO targetRoot = ZDOMan.instance?.GetZDO(targetId);
        if (sourceRoot == null || targetRoot == null || !sourceRoot.IsValid() ||
            !targetRoot.IsValid() || !targetRoot.IsOwner() || sourceRoot.GetOwner() != sender ||
            !ClanRoster.Exists(sourceRoot) || !ClanRoster.Exists(targetRoot) ||
            ClanRoster.IdOf(sourceRoot) == ClanRoster.IdOf(targetRoot))
        {
            return;
        }
        long sourceLeader = ClanRoster.FounderOf(sourceRoot);
        long targetLeader = ClanRoster.FounderOf(targetRoot);
        // Offers must be signed by the source founder, acceptances and declines by the target
        // founder, and endings by either founder. Any state not listed is rejected.
        bool validAction = state switch
        {
            ClanRoster.Relationship.Ceasefire => action == "war-ended" && (actor == sourceLeader || actor == targetLeader),
            ClanRoster.Relationship.AtWar => action == "war-started" && actor == targetLeader,
            ClanRoster.Relationship.WarPending => action == "war-offered" && actor == sourceLeader,
            ClanRoster.Relationship.Allied => action == "alliance-accepted" && actor == targetLeader,
            ClanRoster.Relationship.Pending => action == "alliance-offered" && actor == sourceLeader,
            0 => (action == "alliance-declined" && actor == targetLeader) ||
                 (action == "alliance-offer-cancelled" && actor == sourceLeader) ||
                 (action == "alliance-ended" && (actor == sourceLeader || actor == targetLeader)) ||
                 (action == "war-declined" && actor == targetLeader) ||
                 (action == "war-offer-cancelled" && actor == sourceLeader) ||
                 (action == "war-ended" &&
                  (actor == sourceLeader || actor == targetLeader)),
            _ => false
        };
        if (!validAction || sourceLeader == 0L || targetLeader == 0L || sequence <= 0L)
        {
            return;
        }
        string sourceClanId = ClanRoster.IdOf(sourceRoot);
        string targetClanId = ClanRoster.IdOf(targetRoot);
        // Replays are acknowledged so the source stops retrying. For example, if sequence 7 was
        // applied, a resent 7 or an older 6 only triggers an acknowledgement.
        if (ReadReceivedRelationshipSequences(targetRoot)
            .TryGetValue(sourceClanId, out long seenSequence) &&
            sequence <= seenSequence)
        {
            SendRelationshipNoticeAck(sourceRoot, targetClanId, sequence);
            return;
        }
        ClanRoster.Relationship existing = ClanRoster.RelationshipOf(sourceRoot, targetClanId);
        // A removal notice is only applied while the source holds no relationship and the notice
        // carries no expiry. Any other state must match the source's state and expiry exactly.
        if (state == 0)
        {
            if (existing != null || expiresAt != 0L)
            {
                return;
            }
        }
        else if (existing == null || existing.State != state || existing.ExpiresAt != expiresAt)
        {
            return;
        }
        // Crossing outgoing proposals are resolved by clan-ID order.
        if (state == ClanRoster.Relationship.Allied &&
            string.CompareOrdinal(ClanRoster.IdOf(sourceRoot), ClanRoster.IdOf(targetRoot)) < 0)
        {
            // When the source id sorts lower, the target's own pending alliance offer toward the
            // source is cleared, since the source's accepted alliance takes its place.
            ClanRoster.Relationship outgoing = ClanRoster.RelationshipOf(
                targetRoot, ClanRoster.IdOf(sourceRoot));
            if (outgoing != null && outgoing.State == ClanRoster.Relationship.Pending)
            {
                ClanRoster.SetRelationship(targetRoot, ClanRoster.IdOf(sourceRoot),
                                           0, 0L, false);
            }
        }
        // The same ordering rule for war: when the source id sorts lower, an accepted war clears
        // the target's own pending war offer toward the source.
        if (state == ClanRoster.Relationship.AtWar &&
            string.CompareOrdinal(ClanRoster.IdOf(sourceRoot), ClanRoster.IdOf(targetRoot)) < 0)
        {
            ClanRoster.Relationship outgoingWar = ClanRoster.RelationshipOf(
                targetRoot, ClanRoster.IdOf(sourceRoot));
            if (outgoingWar != null && outgoingWar.State == ClanRoster.Relationship.WarPending)
            {
                ClanRoster.SetRelationship(targetRoot, ClanRoster.IdOf(sourceRoot),
                                           0, 0L, false);
            }
        }
        // A declined or withdrawn war offer from a lower-sorting source also clears the target's
        // own pending war offer toward it.
        if (state == 0 &&
            (action == "war-declined" || action == "war-offer-cancelled"))
        {
            if (string.CompareOrdinal(ClanRoster.IdOf(sourceRoot), ClanRoster.IdOf(targetRoot)) < 0)
            {
                ClanRoster.Relationship outgoingWar = ClanRoster.RelationshipOf(
                    targetRoot, ClanRoster.IdOf(sourceRoot));
                if (outgoingWar != null && outgoingWar.State == ClanRoster.Relationship.WarPending)
                {
                    ClanRoster.SetRelationship(targetRoot, ClanRoster.IdOf(sourceRoot),
                                               0, 0L, false);
                }
            }
        }
        // Pending and WarPending are stored as incoming on the target. That is what stops the
        // target from cancelling or answering them as if they were its own offer.
        ClanRoster.SetRelationship(targetRoot, sourceClanId, state, expiresAt,
                                   state == ClanRoster.Relationship.Pending || state == ClanRoster.Relationship.WarPending);
        // Trade sharing toward the source is cleared whenever an alliance forms, a war ends in
        // ceasefire, or the relationship is removed.
        if (state == ClanRoster.Relationship.Allied || state == ClanRoster.Relationship.Ceasefire || state == 0)
        {
            ClanRoster.ClearTradeSharing(targetRoot, ClanRoster.IdOf(sourceRoot));
        }
        // A ceasefire, an ended war or a withdrawn war offer also closes any raid window the
        // target holds against the source.
        if (state == ClanRoster.Relationship.Ceasefire || (state == 0 &&
            (action == "war-ended" || action == "war-offer-cancelled")))
        {
            ClanRoster.RaidWindow endedRaid =
                ClanRoster.ActiveRaidAgainst(targetRoot, ClanRoster.IdOf(sourceRoot));
            if (endedRaid != null &&
                ClanRoster.RemoveRaidWindow(targetRoot, ClanRoster.IdOf(sourceRoot)))
            {
                ClanRoster.AppendEvent(targetRoot,
                                       actor,
                                       sourceLeader,
                                       "raid-ended",
                                       endedRaid.SettlementCode);
            }
        }
        // The event names the other founder as subject: when the source founder acted, the target
        // founder is named, and the reverse.
        long notifiedLeader = actor == sourceLeader ? targetLeader : sourceLeader;
        ClanRoster.AppendEvent(targetRoot, actor, notifiedLeader, action,
                               ClanRoster.NameOf(sourceRoot));
        // The sequence is recorded before the acknowledgement is sent, so a resend arriving later
        // is acknowledged without being applied twice.
        WriteReceivedRelationshipSequence(targetRoot, sourceClanId, sequence);
        SendRelationshipNoticeAck(sourceRoot, targetClanId, sequence);
    }

    /// <summary>
    /// Sent to the source root's owner, who removes the matching outbox entry.
    /// </summary>
    private static void SendRelationshipNoticeAck(ZDO source, string targetClanId,
                                                  long sequence)
    {
        if (source == null || ZRoutedRpc.instance == null || sequence <= 0L)
        {
            return;
        }
        long owner = source.GetOwner();
        if (owner != 0L)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, AllianceNoticeAckRpc,
                                              source.m_uid, targetClanId, sequence);
        }
    }

    /// <summary>
    /// Runs on the source root's owner; the sender must own the target root. Only the entry with
    /// this exact sequence is removed, so an acknowledgement for an older, replaced notice leaves
    /// the newer one pending.
    /// </summary>
    private static void RPC_AllianceNoticeAck(long sender, ZDOID sourceId, string targetClanId,
                                              long sequence)
    {
        ZDO source = ZDOMan.instance?.GetZDO(sourceId);
        ZDO target = ResolveRoot(targetClanId);
        if (source == null || target == null || !source.IsValid() || !source.IsOwner() ||
            target.GetOwner() != sender || sequence <= 0L ||
            ClanRoster.IdOf(source) == targetClanId)
        {
            return;
        }
        List<PendingRelationshipNotice> notices =
            ReadPendingRelationshipNotices(source);
        if (notices.RemoveAll(item =>
                item.TargetClanId == targetClanId && item.Sequence == sequence) > 0)
        {
            WritePendingRelationshipNotices(source, notices);
        }
    }

    /// <summary>
    /// Runs on the root owner. The settlement must belong to this clan and have a 12-character
    /// code.
    /// </summary>
    private static void RPC_DefenseCall(long sender, ZDOID rootId, ZPackage package)
    {
        if (!RootRequest(sender, rootId, package, "clan defense call", out ZDO root,
                         out long actor))
        {
            return;
        }
        ZDOID settlementId = package.ReadZDOID();
        int action = package.ReadInt();
        if (action < 0 || action > 2)
        {
            return;
        }
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (settlement == null || !settlement.IsValid() ||
            ClanRoster.SettlementClanIdOf(settlement) != ClanRoster.IdOf(root))
        {
            return;
        }
        string code = Innangard.Trade.SettlementCode.Of(settlement);
        if (code.Length != 12)
        {
            return;
        }
        // Joining needs an existing call on this settlement and either membership or an alliance
        // with this clan, checked by CanJoinDefenseCall.
        if (action == 1)
        {
            if (!CanJoinDefenseCall(root, actor) ||
                ClanRoster.DefenseCallOf(root, code) == null)
            {
                return;
            }
            if (ClanRoster.SetDefenseCall(root, code, ClanRoster.FounderOf(root), actor))
            {
                ClanRoster.AppendEvent(root, actor, ClanRoster.FounderOf(root),
                                       "defense-joined", code);
            }
            return;
        }
        ClanRoster.DefenseCall existing = ClanRoster.DefenseCallOf(root, code);
        // A call can be ended by the member who made it or by the founder.
        if (action == 2)
        {
            if (existing != null && (existing.CallerId == actor ||
                                     actor == ClanRoster.FounderOf(root)) &&
                ClanRoster.SetDefenseCall(root, code, 0L, 0L))
            {
                ClanRoster.AppendEvent(root, actor, actor, "defense-ended", code);
            }
            return;
        }

        // Starting a call needs authority through the settlement (creator, or leader or steward
        // title) or through the clan (founder, or a rank with DefendSettlements). The settlement
        // must be visibly threatened, and at most one call per settlement can exist.
        long owner = settlement.GetLong(ZDOVars.s_creator, 0L);
        SettlementRoster.Title title = SettlementRoster.TitleOf(settlement, actor);
        bool hasSettlementDefenseAuthority = actor == owner ||
            (title & SettlementRoster.Title.LeaderAndSteward) != 0;
        ClanRoster.Permission permissions =
            ClanRoster.PermissionsFor(ClanRoster.RankOf(root, actor));
        bool hasClanDefenseAuthority = hasSettlementDefenseAuthority ||
            actor == ClanRoster.FounderOf(root) ||
            (permissions & ClanRoster.Permission.DefendSettlements) != 0;
        // Threatened means an alert flag, a fallen guard, or a threat deadline still ahead of the
        // current time in UTC ticks.
        bool underAttack = settlement.GetBool("inn_settlement_alert", false) ||
                           settlement.GetBool("inn_guard_fell", false) ||
                           settlement.GetLong("inn_defense_threat_until", 0L) >
                               DateTime.UtcNow.Ticks;
        if (!hasClanDefenseAuthority || !underAttack || existing != null)
        {
            return;
        }
        if (ClanRoster.SetDefenseCall(root, code, actor, 0L))
        {
            ClanRoster.AppendEvent(root, actor, actor, "defense-requested", code);
        }
    }

    /// <summary>
    /// Runs on the settlement owner and accepts only the root's owner. The snapshot is stored only
    /// when the root and the settlement agree on the clan id.
    /// </summary>
    private static void RPC_ClanSnapshot(
        long sender, ZDOID rootId, ZDOID settlementId, string clanId, string snapshot)
    {
        ZDO root = ZDOMan.instance?.GetZDO(rootId);
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (root == null || settlement == null || !root.IsValid() || !settlement.IsValid() ||
            !settlement.IsOwner() || root.GetOwner() != sender || !ClanRoster.Exists(root) ||
            ClanRoster.IdOf(root) != clanId || ClanRoster.SettlementClanIdOf(settlement) != clanId)
        {
            return;
        }
        ClanRoster.StoreSnapshot(settlement, clanId, snapshot);
    }

    /// <summary>
    /// Server only. The requester must authenticate and be the host or an admin. The settlement
    /// must not be a root itself and must carry a stored snapshot of a clan whose root no longer
    /// resolves. The clan is held for one minute before the settlement's owner is asked to rebuild
    /// it.
    /// </summary>
    private static void RPC_RecoverRequest(long sender, ZPackage package)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        long adminId = package.ReadLong();
        string code = package.ReadString();
        if (!NetworkRequest.AuthenticatePlayer(sender, adminId, "recover clan root"))
        {
            return;
        }
        bool localAdmin = sender == ZNet.GetUID() && ZNet.instance.IsServer();
        if (!localAdmin && !IsSenderAdmin(sender))
        {
            return;
        }
        if (code == null || code.Length != 12)
        {
            return;
        }
        ZDOID settlementId = Innangard.Trade.SettlementCode.Standing(code);
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (settlement == null || !settlement.IsValid() || ClanRoster.Exists(settlement))
        {
            return;
        }
        string clanId = ClanRoster.SettlementClanIdOf(settlement);
        long owner;
        lock (MembershipReservationLock)
        {
            long now = DateTime.UtcNow.Ticks;
            foreach (string reservedClanId in new List<string>(RecoveryReservations.Keys))
            {
                if (RecoveryReservations[reservedClanId].ExpiresAt <= now)
                {
                    RecoveryReservations.Remove(reservedClanId);
                }
            }
            // The hold is keyed by clan id, so two settlements of the same clan cannot both start
            // a recovery within the minute.
            if (!Guid.TryParseExact(clanId, "N", out _) ||
                RecoveryReservations.ContainsKey(clanId) ||
                !ClanRoster.HasRecoverySnapshot(settlement, clanId))
            {
                return;
            }
            // Refresh the registry and refuse recovery while the clan root still resolves.
            FrithstoneRegistry.Invalidate();
            if (ResolveRoot(clanId) != null)
            {
                return;
            }
            owner = settlement.GetOwner();
            if (owner == 0L)
            {
                return;
            }
            RecoveryReservations[clanId] = new RecoveryReservation
            {
                SettlementId = settlementId,
                ExpiresAt = now + TimeSpan.FromMinutes(1).Ticks
            };
        }
        if (owner == ZNet.GetUID())
        {
            RPC_RecoverSettlement(ZNet.GetUID(), settlementId, adminId);
        }
        else
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RecoverSettlementRpc, settlementId,
                                              adminId);
        }
    }

    /// <summary>
    /// Runs on the settlement owner and accepts only the server. It rebuilds the clan from the
    /// snapshot stored here, invalidates the registry so the new root is found, and reports back to
    /// release the hold.
    /// </summary>
    private static void RPC_RecoverSettlement(long sender, ZDOID settlementId, long adminId)
    {
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (settlement == null || !settlement.IsValid() || !settlement.IsOwner() ||
            sender != ServerPeerId() || ClanRoster.Exists(settlement))
        {
            return;
        }
        string clanId = ClanRoster.SettlementClanIdOf(settlement);
        if (!ClanRoster.RecoverFromSnapshot(settlement, clanId, adminId))
        {
            return;
        }
        FrithstoneRegistry.Invalidate();
        Diagnostics.Log("Innangard[clan]: administrator " + adminId + " recovered clan " +
                        clanId + " from settlement " +
                        Innangard.Trade.SettlementCode.Of(settlement));
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            RPC_RecoveryCommitted(ZNet.GetUID(), settlementId, clanId);
        }
        else if (ZRoutedRpc.instance != null)
        {
            ZRoutedRpc.instance.InvokeRoutedRPC(ServerPeerId(), RecoveryCommittedRpc,
                                              settlementId, clanId);
        }
    }

    /// <summary>
    /// Server only; the sender must own the settlement, which must still be linked to the recovered
    /// clan. The hold is released only when it belongs to this settlement, and otherwise lapses
    /// after a minute.
    /// </summary>
    private static void RPC_RecoveryCommitted(long sender, ZDOID settlementId, string clanId)
    {
        if (ZNet.instance == null || !ZNet.instance.IsServer())
        {
            return;
        }
        ZDO settlement = ZDOMan.instance?.GetZDO(settlementId);
        if (settlement == null || !settlement.IsValid() || settlement.GetOwner() != sender ||
            ClanRoster.SettlementClanIdOf(settlement) != clanId)
        {
            return;
        }
        lock (MembershipReservationLock)
        {
            if (RecoveryReservations.TryGetValue(clanId, out RecoveryReservation pending) &&
                pending.SettlementId == settlementId)
            {
                RecoveryReservations.Remove(clanId);
            }
        }
    }

    /// <summary>
    /// Runs on the root owner and only the founder may change it. The partner must have a valid id,
    /// a resolvable root, and an alliance recorded on either side. The event detail is the partner
    /// clan's id.
    /// </summary>
    private static void RPC_TradeSharing(long sender, ZDOID rootId, ZPackage package)
    {
        if (!RootRequest(sender, rootId, package, "alliance trade sharing", out ZDO root,
                         out long actor))
        {
            return;
        }
        string partnerClanId = package.ReadString();
        int enabled = package.ReadInt();
        if (enabled != 0 && enabled != 1 || actor != ClanRoster.FounderOf(root) ||
            !Guid.TryParseExact(partnerClanId, "N", out _) ||
            ResolveRoot(partnerClanId) == null || !IsAlliedWith(root, partnerClanId))
        {
            return;
        }
        if (ClanRoster.SetTradeSharing(root, partnerClanId, enabled == 1))
        {
            ClanRoster.AppendEvent(root, actor, ClanRoster.FounderOf(root),
                                   enabled == 1
                                       ? "alliance-trade-enabled"
                                       : "alliance-trade-disabled",
                                   partnerClanId);
        }
    }

    /// <summary>
    /// Returns null for anything that does not parse as a 32-hex-digit id, including null and
    /// empty. The registry record may be stale, so the loaded ZDO must still carry this clan id and
    /// an existing roster before it is returned.
    /// </summary>
    private static ZDO ResolveRoot(string clanId)
    {
        if (!Guid.TryParseExact(clanId, "N", out _))
        {
            return null;
        }
        FrithstoneRegistry.Record record = FrithstoneRegistry.ClanRoot(clanId);
        ZDO root = record != null ? ZDOMan.instance?.GetZDO(record.Id) : null;
        return root != null && root.IsValid() && ClanRoster.IdOf(root) == clanId &&
               ClanRoster.Exists(root) ? root : null;
    }

    /// <summary>
    /// True only when the player appears in this peer's player list. The local player is matched
    /// through its own object when its ZDOID equals the entry's character id; others are matched
    /// through the player id stored on their character ZDO.
    /// </summary>
    private static bool IsOnlinePlayer(long playerId)
    {
        if (playerId == 0L || ZNet.instance == null || ZDOMan.instance == null)
        {
            return false;
        }
        foreach (ZNet.PlayerInfo player in ZNet.instance.GetPlayerList())
        {
            if (Player.m_localPlayer != null && Player.m_localPlayer.GetZDOID() == player.m_characterID &&
                Player.m_localPlayer.GetPlayerID() == playerId)
            {
                return true;
            }
            ZDO zdo = ZDOMan.instance.GetZDO(player.m_characterID);
            if (zdo != null && zdo.GetLong(ZDOVars.s_playerID, 0L) == playerId)
            {
                return true;
            }
        }
        return false;
    }
}
