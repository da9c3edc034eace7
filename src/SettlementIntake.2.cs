using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace Innangard;

/// <summary>
/// One settlement's stone, acting through ZDO fields.
///
/// The stone points at one chest through <see cref="StorageLink"/>. A chest points back at the
/// stone through <c>inn_intake_frithstone</c>, and stores the stone's position and builder beside
/// it. Neither reference is held as an object.
///
/// A chest with no roles ticked belongs to this settlement when it stands in the settlement's own
/// footprint. A ticked chest belongs to it when it names this stone by id. It also belongs when it
/// names a stone at this stone's place built by the same owner; the id is then rewritten.
/// </summary>
internal sealed class SettlementIntake
{
    private readonly Frithstone _frithstone;
    private List<Container>? _chests;
    private const float CacheFor = 1f;
    private float _cachedUntil;
    private bool _reported;
    private const float SamePlace = 0.85f;

    internal SettlementIntake(Frithstone frithstone) => _frithstone = frithstone;

    /// <summary>Is there any storage at this settlement at all.</summary>
    internal bool Any => Chests().Count > 0;

    /// <summary>
    /// The chests this settlement considers its own, nearest the asker or else the Frithstone.
    /// Never null. The list is rebuilt at most once per second.
    /// </summary>
    internal List<Container> Chests(Component? asker = null)
    {
        var net = _frithstone.Net;
        if (net == null || !net.IsValid()) return new List<Container>();

        // The cached list is shared by every asker; only the ordering below is per call, so a
        // cached list from another asker is still correct here.
        if (_chests == null || Time.time >= _cachedUntil)
        {
            // Filters run once per rebuild: a chest must be a placed player chest, belong to this
            // settlement, and be neither a trade chest nor left alone by its owner.
            _chests = SceneObjectCache.Get<Container>(CacheFor)
                .Where(chest => chest != null
                    && chest.m_nview != null && chest.m_nview.IsValid()
                    && ChestSortRules.IsStationaryPlayerChest(chest)
                    && IsOurs(chest.m_nview.GetZDO())
                    && !Trade.TradeChest.Is(chest)
                    && !ChestSortRules.LeftAlone(chest))
                .ToList();

            // The chest the stone links to directly counts even when IsOurs would refuse it, but
            // never when it is a trade chest.
            var linked = StorageLink.Resolve(net.GetZDO(), _frithstone);
            if (linked != null && !_chests.Contains(linked) && !Trade.TradeChest.Is(linked))
                _chests.Add(linked);

            _cachedUntil = Time.time + CacheFor;
            // Runs after the first successful rebuild only; later rebuilds skip it through the
            // reported flag.
            ReportOnce();
        }

        // Distances are measured from the asker when given, so each resident sees its own nearest
        // chest first.
        var from = asker != null ? asker.transform.position : _frithstone.transform.position;
        // Destroyed or inactive chests can sit in the cached list until the next rebuild, so they
        // are dropped on every read.
        return _chests
            .Where(chest => chest != null && chest.gameObject.activeInHierarchy)
            .OrderBy(chest => Vector3.Distance(from, chest.transform.position))
            .ToList();
    }

    // ---------------------------------------------------------------- task roles

    /// <summary>
    /// One resident's <i>own</i> chests: the chests whose roles include this resident's craft. A
    /// chest that was never decided counts for every role. The caretaker gets every chest.
    /// </summary>
    internal List<Container> ForTrade(SettlerController? resident)
    {
        var all = Chests(resident);
        // A null resident gets every chest, the same as the caretaker.
        if (resident == null || resident.CurrentRole == SettlerRole.Caretaker) return all;

        var wanted = FlagFor(resident.CurrentRole);
        // A role with no flag maps to None, so the mask test fails and the list comes back empty.
        return all.Where(chest => (RolesOf(chest) & wanted) != 0).ToList();
    }

    /// <summary>
    /// One resident's chests in preference order. The chests that take something this resident
    /// crafts come first, nearest among them. Every other chest at the settlement follows, nearest
    /// first.
    /// </summary>
    internal List<Container> ForTradeThenTheRest(SettlerController? resident)
    {
        var all = Chests(resident);
        if (resident == null || resident.CurrentRole == SettlerRole.Caretaker) return all;

        var wanted = FlagFor(resident.CurrentRole);
        // Both passes keep the distance order from Chests, so each group stays nearest first.
        var order = all.Where(chest => (RolesOf(chest) & wanted) != 0).ToList();
        order.AddRange(all.Where(chest => (RolesOf(chest) & wanted) == 0));
        return order;
    }

    /// <summary>Is there a chest here this role's crafts intake from, materials that way round.</summary>
    internal bool AnyFor(SettlerRole role)
    {
        // The caretaker draws from any chest, so any storage at all is enough.
        if (role == SettlerRole.Caretaker) return Any;
        var wanted = FlagFor(role);
        // An unmapped role gives a zero flag and never matches, even a chest reading as All.
        return wanted != 0 && Chests().Any(chest => (RolesOf(chest) & wanted) != 0);
    }

    /// <summary>
    /// What this chest takes in, whichever way the settlement attached to it. A chest this
    /// settlement does not own at all gets an empty result, so a foreign chest triggers nothing.
    /// </summary>
    internal IntakeRoles RolesOf(Container chest)
    {
        if (chest?.m_nview == null || !chest.m_nview.IsValid()) return IntakeRoles.None;
        var zdo = chest.m_nview.GetZDO();
        if (IsOurs(zdo))
        {
            // Only the low eleven bits are roles; anything above is dropped before the compare.
            var mask = (IntakeRoles)(zdo.GetInt("inn_intake_roles", 0) & 2047);
            // Zero roles is ambiguous: decided means the player ticked nothing, undecided means
            // never set up, which counts for every role.
            if (mask == 0)
                return zdo.GetBool("inn_intake_decided", false) ? IntakeRoles.None : IntakeRoles.All;

            // a mask meaning "every role" in an older version still means every role
            var version = zdo.GetInt("inn_intake_version", 0);
            // Each check applies only to a chest written before the version that added that role,
            // so a chest newer than it keeps the legacy mask as written.
            if ((mask == IntakeRoles.LegacyAll && version < 2)
                || (mask == IntakeRoles.LegacyAllWithFisherman && version < 3)
                || (mask == IntakeRoles.LegacyAllWithBuilder && version < 4)
                || (mask == IntakeRoles.LegacyAllWithFollower && version < 5))
                return IntakeRoles.All;
            return mask;
        }

        // A chest not owned by the settlement still counts fully when it is the stone's linked
        // chest, and otherwise takes nothing.
        return StorageLink.GetId(_frithstone.Net.GetZDO()) == zdo.m_uid ? IntakeRoles.All : IntakeRoles.None;
    }

    /// <summary>
    /// Does this chest, right now, stand in this settlement's own territory. The test uses the
    /// settlement's footprint when it has one. Otherwise it uses the plain circle around the stone.
    /// </summary>
    private bool StandsInTheSettlement(ZDO chest)
    {
        var center = _frithstone.transform.position;
        var point = chest.GetPosition();
        if (SettlementFootprint.TryContains(center, point, out var inside))
            return inside;

        // The configured radius has a floor of 8; 30 is used when the setting is missing.
        var reach = Mathf.Max(8f, InnConfig.WorkRadius?.Value ?? 30f);
        return Utils.DistanceXZ(point, center) <= reach;
    }

    /// <summary>
    /// Did a player mark this chest as one a crafter should collect nothing from. Every peer reads
    /// the same bytes, as with every other placed chest's state.
    /// </summary>
    internal static bool RefusesWork(Container chest)
    {
        var zdo = chest != null && chest.m_nview != null && chest.m_nview.IsValid() ? chest.m_nview.GetZDO() : null;
        // Needs both zero roles and the decided flag; a never-decided chest also has zero roles
        // but takes everything.
        return zdo != null
            && zdo.GetInt("inn_intake_roles", 0) == 0
            && zdo.GetBool("inn_intake_decided", false);
    }

    /// <summary>
    /// Why this chest does not count as this settlement's. Null when it does.
    /// </summary>
    internal string? WhyNotOurs(Container chest)
    {
        if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid()) return "gone";
        if (!ChestSortRules.IsStationaryPlayerChest(chest)) return "not a chest a player placed";
        if (Trade.TradeChest.Is(chest)) return "a trade chest";
        if (ChestSortRules.LeftAlone(chest)) return "marked the player's own (mine alone)";
        var zdo = chest.m_nview.GetZDO();
        // The checks mirror IsOurs, in the same order, so the reason given matches the test that
        // failed.
        if (zdo.GetInt("inn_intake_roles", 0) == 0)
            return StandsInTheSettlement(zdo) ? null : "outside the settlement's footprint";
        if (IsOurs(zdo)) return null;
        var claimed = zdo.GetZDOID("inn_intake_frithstone");
        return claimed == ZDOID.None
            ? "ticked for crafts, but no Frithstone is recorded on it"
            : $"ticked for crafts at another Frithstone ({claimed})";
    }

    /// <summary>
    /// Is <paramref name="chest"/> this settlement's. An unticked chest must stand in the
    /// territory. A ticked chest must be tied to this stone by id, or by position and builder.
    /// </summary>
    private bool IsOurs(ZDO chest)
    {
        // An unticked chest belongs wherever it stands, so moving the stone or footprint changes
        // its owner.
        if (chest.GetInt("inn_intake_roles", 0) == 0) return StandsInTheSettlement(chest);

        var claimedId = chest.GetZDOID("inn_intake_frithstone");
        // The id match alone suffices and skips the position and creator checks.
        if (claimedId == _frithstone.PersistentId) return true;

        // A zero position means none was recorded; the chest can then only be adopted by id.
        var identity = chest.GetVec3("inn_intake_frithstone_pos", Vector3.zero);
        if (identity == Vector3.zero)
            return Adopt(chest);

        // Marked by position. The marker is trusted while a real Frithstone of the same owner
        // stands where it points.
        if (Vector3.Distance(identity, _frithstone.transform.position) > SamePlace) return false;
        // When the chest knows who built its stone, the owner must agree too. A different clan's
        // stone at the marked point is refused, since the chest was not set for that stone.
        // "No creator recorded" still defers to position alone.
        var creator = chest.GetLong("inn_intake_frithstone_creator", 0L);
        // A zero on either side skips the owner check, so position alone decides.
        if (creator != 0L && _frithstone.OwnerId != 0L && creator != _frithstone.OwnerId) return false;
        // Heal only rewrites the id; the position and creator already match.
        Heal(chest);
        return true;
    }

    /// <summary>
    /// Re-marks a chest that names a Frithstone id but no position, when no stone still carries
    /// that id and the chest stands within this stone's reach. Only the chest's owner rewrites;
    /// other peers follow through the ZDO update. Returns false when the recorded stone still
    /// exists, or when another stone of the same owner also covers the chest.
    /// </summary>
    private bool Adopt(ZDO chest)
    {
        var recorded = chest.GetZDOID("inn_intake_frithstone");
        // Only the ZDO owner may write, so other peers return false here and wait for the owner's
        // rewrite to arrive.
        if (recorded == ZDOID.None || !chest.IsOwner() || _frithstone.OwnerId == 0L) return false;
        var position = chest.GetPosition();
        // 18 is the adoption radius used both for this stone and for the rival check below.
        if (!_frithstone.CoversPoint(position, 18f)) return false;

        foreach (var stone in Frithstone.Instances)
        {
            if (stone == null || stone.PersistentId == ZDOID.None) continue;
            // The recorded stone still exists, so the chest is not orphaned and is left for that
            // stone.
            if (stone.PersistentId == recorded) return false;
            // Two stones of one owner covering the chest make the choice ambiguous, so neither
            // adopts it.
            if (stone != _frithstone && stone.OwnerId == _frithstone.OwnerId
                && stone.CoversPoint(position, 18f)) return false;
        }

        Jotunn.Logger.LogInfo($"Innangard[storage]: adopted intake chest {chest.m_uid}, "
            + $"assigned to a Frithstone id ({recorded}) that no longer exists after a world load");
        chest.Set("inn_intake_frithstone", _frithstone.PersistentId);
        chest.Set("inn_intake_frithstone_pos", _frithstone.transform.position);
        chest.Set("inn_intake_frithstone_creator", _frithstone.OwnerId);
        // The cached list was built before the rewrite, so it is dropped.
        Forget();
        return true;
    }

    /// <summary>
    /// Writes this stone's id onto a chest that matched it by position, so the next read goes by
    /// id. Only the chest's owner rewrites.
    /// </summary>
    private void Heal(ZDO chest)
    {
        // Skips the write and the log when the id already matches, so repeated reads do not churn
        // the ZDO.
        if (!chest.IsOwner() || chest.GetZDOID("inn_intake_frithstone") == _frithstone.PersistentId) return;
        Jotunn.Logger.LogInfo($"Innangard[storage]: intake chest {chest.m_uid} reconnected to "
            + $"this Frithstone by position ({chest.GetZDOID("inn_intake_frithstone")} -> {_frithstone.PersistentId})");
        chest.Set("inn_intake_frithstone", _frithstone.PersistentId);
        Forget();
    }

    internal void Forget()
    {
        _chests = null;
        _cachedUntil = 0f;
    }

    /// <summary>
    /// Ask, through the stone's RPC, for a chest's roles to be written. This happens only when
    /// this settlement is the one the local player acts as for that chest.
    /// </summary>
    internal void Request(Container chest, IntakeRoles roles)
    {
        var player = Player.m_localPlayer;
        var net = _frithstone.Net;
        if (player == null || chest?.m_nview == null || !chest.m_nview.IsValid()
            || net == null || !net.IsValid()) return;
        var who = CandidateFor(chest, player.GetPlayerID());
        if (who != this) return;
        // The stone's RPC carries the roles masked to eleven bits; the player id lets the receiver
        // check the claimant.
        net.InvokeRPC("inn_SetIntakeStorageRoles", player.GetPlayerID(), chest.m_nview.GetZDO().m_uid,
            (int)roles & 2047);
    }

    internal void Apply(Container chest, IntakeRoles roles)
    {
        if (chest?.m_nview == null || !chest.m_nview.IsValid())
            return;

        // the chest the stone linked to before keeps counting, now marked for every role
        var existing = StorageLink.Resolve(_frithstone.Net.GetZDO(), _frithstone);
        // The old linked chest is written as All before the link is cleared, so it keeps counting
        // through its own marking.
        if (existing != null && existing.m_nview != null && existing.m_nview.IsValid() && existing != chest)
            Write(existing, IntakeRoles.All);
        // The link is cleared even when the new chest is the old one; the chest's own marking then
        // carries it.
        StorageLink.Clear(_frithstone.Net.GetZDO());

        var written = Write(chest, roles);
        // The cache is dropped whether or not the write succeeded.
        Forget();
        if (written)
            Jotunn.Logger.LogInfo($"Innangard[storage]: intake chest {chest.m_nview.GetZDO().m_uid} "
                + $"roles={(int)roles} Frithstone={_frithstone.PersistentId} persisted");
    }

    /// <summary>
    /// Writes a chest's intake marking only while this peer owns it, taking ownership when it
    /// can. A chest owned by another peer keeps its marking, and false is returned.
    /// </summary>
    private bool Write(Container chest, IntakeRoles roles)
    {
        // Ownership is taken before any field is set; a chest owned elsewhere keeps its fields
        // untouched.
        if (!chest.m_nview.IsOwner() && !Ownership.Take(chest.m_nview))
        {
            Jotunn.Logger.LogWarning($"Innangard[storage]: intake roles for chest "
                + $"{chest.m_nview.GetZDO().m_uid} not written; the chest is owned by another peer");
            return false;
        }

        var zdo = chest.m_nview.GetZDO();
        // Clearing only touches a chest this settlement owns, so another settlement's ticks are
        // never wiped; true is still returned.
        if (roles == 0)
        {
            if (IsOurs(zdo))
            {
                zdo.Set("inn_intake_frithstone", ZDOID.None);
                zdo.Set("inn_intake_roles", 0);
                // decided, so the chest reads as taking nothing rather than as taking everything
                zdo.Set("inn_intake_decided", true);
                zdo.Set("inn_intake_frithstone_pos", Vector3.zero);
                zdo.Set("inn_intake_frithstone_creator", 0L);
            }
            return true;
        }

        zdo.Set("inn_intake_frithstone", _frithstone.PersistentId);
        zdo.Set("inn_intake_roles", (int)roles & 2047);
        zdo.Set("inn_intake_decided", true);
        // Version 5 is past every legacy threshold in RolesOf, so a fresh full mask is never
        // reread as a legacy All.
        zdo.Set("inn_intake_version", 5);
        zdo.Set("inn_intake_frithstone_pos", _frithstone.transform.position);
        zdo.Set("inn_intake_frithstone_creator", _frithstone.OwnerId);
        return true;
    }

    private void ReportOnce()
    {
        var net = _frithstone.Net;
        if (_reported || net == null || !net.IsValid()) return;
        _reported = true;

        foreach (var chest in SceneObjectCache.Get<Container>(1f))
        {
            if (chest?.m_nview == null || !chest.m_nview.IsValid()) continue;
            var zdo = chest.m_nview.GetZDO();
            var roles = zdo.GetInt("inn_intake_roles", 0);
            if (roles == 0) continue;
            // Logs only ticked chests within 18 of this stone, whatever stone they name.
            if (!_frithstone.CoversPoint(zdo.GetPosition(), 18f)) continue;
            Jotunn.Logger.LogInfo($"Innangard[storage]: chest {zdo.m_uid} carries roles={roles} "
                + $"Frithstone={zdo.GetZDOID("inn_intake_frithstone")}, this Frithstone is {_frithstone.PersistentId}, "
                + $"identity={zdo.GetVec3("inn_intake_frithstone_pos", Vector3.zero)}");
        }
    }

    /// <summary>
    /// Which settlement's stone a claiming player acts as for a chest, when the player may set up
    /// that chest. The range condition lives in <see cref="WithinRange"/>.
    /// </summary>
    internal static SettlementIntake? CandidateFor(Container? chest, long ownerId)
    {
        // Permission is checked first; the range test below checks neither permission nor roles.
        if (!ChestSortRules.CanConfigure(chest, ownerId, false)) return null;
        return WithinRange(chest, ownerId);
    }

    /// <summary>
    /// The settlement of the owner's stone nearest the chest, when that stone covers the chest
    /// within <see cref="ClaimRange"/>. Neither permission nor the requested roles are checked.
    /// </summary>
    internal static SettlementIntake? WithinRange(Container? chest, long ownerId)
    {
        if (chest == null) return null;
        // Only the owner's own stones compete, and only the nearest one, even when a farther stone
        // also covers the chest.
        var nearest = Frithstone.NearestTo(chest.transform.position, ownerId);
        if (nearest == null || !nearest.CoversPoint(chest.transform.position, ClaimRange)) return null;
        return nearest.Intake;
    }

    private const float ClaimRange = 20f;

    /// <summary>The crafting role a villager's station work wants from a chest. Pure mapping.</summary>
    private static IntakeRoles FlagFor(SettlerRole role) => role switch
    {
        SettlerRole.Lumberjack => IntakeRoles.Lumberjack,
        SettlerRole.Miner => IntakeRoles.Miner,
        SettlerRole.Farmer => IntakeRoles.Farmer,
        SettlerRole.Forager => IntakeRoles.Forager,
        SettlerRole.Hunter => IntakeRoles.Hunter,
        SettlerRole.Fisherman => IntakeRoles.Fisherman,
        SettlerRole.Cook => IntakeRoles.Cook,
        SettlerRole.Builder => IntakeRoles.Builder,
        SettlerRole.Guard => IntakeRoles.Guard,
        SettlerRole.Follower => IntakeRoles.Follower,
        SettlerRole.Smith => IntakeRoles.Smith,
        _ => IntakeRoles.None,
    };
}
