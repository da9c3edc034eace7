/*
 * Carries out follower commands and follower behaviour for one settler, keeping the follower state
 * in the settler's ZDO through SettlerPersistence so that every peer reads the same target, mode,
 * combat mode and wait spot. Any peer can call a Request method, which checks locally and then
 * sends an RPC. Only the owning peer's RPC handler acts on it, after checking role and authority,
 * and writes the ZDO through SetFollowerState or directly. Formation ranks come from a static,
 * deterministic sort of all settlers following the same player, and the portal, transition and
 * deck placements build on those ranks. The Tick methods run the idle looks, sitting and company
 * lines each frame on the owning peer, and a static cooldown table shared by every settler on that
 * peer lets only one of them speak on a given topic for a given player.
 */
namespace Innangard;

using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

/// <summary>
/// Per-settler following, split from SettlerController: the owner-only commands a follower
/// answers (follow, wait, return home, combat mode, dismiss, move to another Frithstone), its
/// place in the formation behind the player, teleporting it through portals and dungeon
/// transitions, and its idle behaviour and company lines while waiting, following or aboard.
///
/// Reads SettlerController's fields; SettlerController keeps a forwarder for each of these names.
/// </summary>
internal sealed class SettlerFollower
{
    /// <summary>
    /// The settler this helper serves; every member reads its network view, ZDO, body, AI and home
    /// through this reference.
    /// </summary>
    private readonly SettlerController _settler;
    internal float _followerHealingPauseUntil;
    /// <summary>
    /// Set once LeaveSettlement starts, so repeated calls before the object is destroyed do not
    /// release property or announce the departure twice.
    /// </summary>
    internal bool _leavingSettlement;

    internal SettlerFollower(SettlerController settler)
    {
        _settler = settler;
    }

    /// <summary>
    /// Player id stored as the follow target; 0 means no target, which is what the ReturnHome and
    /// transfer paths write.
    /// </summary>
    internal long FollowerTargetId
    {
        get
        {
            if (!_settler.Valid)
            {
                return 0;
            }
            return SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerTarget;
        }
    }

    internal string FollowerTargetName
    {
        get
        {
            if (!_settler.Valid)
            {
                return string.Empty;
            }
            return SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerTargetName;
        }
    }

    /// <summary>
    /// Reports Returning when the settler has no valid network state, so callers treat an unloaded
    /// settler as heading home rather than following.
    /// </summary>
    internal FollowerMode CurrentFollowerMode
    {
        get
        {
            if (!_settler.Valid)
            {
                return FollowerMode.Returning;
            }
            // The stored int is clamped into the range from Following to Waiting, so a corrupt or
            // out-of-range value maps to the nearest end of that range instead of an undefined
            // enum value.
            return (FollowerMode)Mathf.Clamp(SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerMode, (int)FollowerMode.Following, (int)FollowerMode.Waiting);
        }
    }

    internal FollowerCombatMode CurrentFollowerCombatMode
    {
        get
        {
            if (!_settler.Valid)
            {
                return FollowerCombatMode.Defensive;
            }
            return (FollowerCombatMode)Mathf.Clamp(SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerCombatMode, (int)FollowerCombatMode.Passive, (int)FollowerCombatMode.Aggressive);
        }
    }

    /// <summary>
    /// Returns the stored wait spot when it lies within WaitReach work radii of home. Otherwise it
    /// returns the home itself, and the stored value is left unchanged.
    /// </summary>
    internal Vector3 FollowerWaitPosition
    {
        get
        {
            if (!_settler.Valid)
            {
                return _settler.Position;
            }
            Vector3 waitPosition = SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerWaitPositionOr(_settler.Position);
            // Worked example: with a work radius of 20m the limit is 40m, so a wait spot 55m from
            // home is refused and the settler waits at the stone.
            float distance = Utils.DistanceXZ(waitPosition, _settler.Home);
            float maximum = _settler.WorkRadius * WaitReach;
            if (distance <= maximum)
            {
                return waitPosition;
            }

            // The complaint is logged only when the refused spot has moved more than 0.5m since
            // the last logged one, and at most once every 30 seconds, because this getter runs
            // often.
            if (Utils.DistanceXZ(waitPosition, _settler._lastRefusedWaitPosition) > 0.5f
                && Time.time >= _settler._nextWaitPositionComplaint)
            {
                _settler._lastRefusedWaitPosition = waitPosition;
                _settler._nextWaitPositionComplaint = Time.time + 30f;
                Diagnostics.Log(
                    $"Innangard[follower]: {_settler.PanelName} was told to wait {distance:0}m from its Frithstone, " +
                    $"which is past twice the work radius ({maximum:0}m); waiting at the stone instead");
            }
            return _settler.Home;
        }
    }

    /// <summary>
    /// True whenever the paced player exists and is not walking; a missing player means the settler
    /// keeps its own pace.
    /// </summary>
    internal bool FollowerMatchesPlayerPace
    {
        get
        {
            Player player = _settler.PacedPlayer;
            return player != null && !player.IsWalking();
        }
    }

    /// <summary>
    /// Being attached to something counts as running, so the settler keeps up with a player who is
    /// carried along rather than moving on foot.
    /// </summary>
    internal bool FollowerCopiesPlayerRun
    {
        get
        {
            Player player = _settler.PacedPlayer;
            return player != null && (player.IsRunning() || player.IsAttached());
        }
    }

    /// <summary>
    /// Mirrors the checks RequestDismiss and RPC_Dismiss make: not respawning and carrying nothing.
    /// A null inventory blocks dismissal.
    /// </summary>
    internal bool CanDismiss => !_settler.IsRespawning && _settler._inv != null && _settler._inv.NrOfItems() == 0;

    internal bool CanTransfer => _settler.Valid && !_settler.IsRespawning && _settler.LocalPlayerCanManage;

    /// <summary>
    /// Alert range passed to the game's AI by EnterVanillaFollow: 30m when aggressive, 15m when
    /// defensive or unrecognised, and 0 when passive.
    /// </summary>
    internal float FollowerAlertRange
    {
        get
        {
            switch (CurrentFollowerCombatMode)
            {
                case FollowerCombatMode.Aggressive:
                    return 30f;
                case FollowerCombatMode.Passive:
                    return 0f;
                default:
                    return 15f;
            }
        }
    }

    /// <summary>
    /// World position of this settler's formation slot behind the target player; with no player the
    /// settler simply stays where it is.
    /// </summary>
    internal Vector3 FollowerFormationPosition(Player target)
    {
        if (target == null)
        {
            return _settler.Position;
        }

        List<SettlerController> retinue = Following(target.GetPlayerID());
        // A settler that is not in the list, for example one that is waiting, gets -1 here and is
        // treated as slot 0.
        int slot = retinue.IndexOf(_settler);
        Vector2 offset = FollowerFormationOffset(slot >= 0 ? slot : 0, retinue.Count);
        Vector3 forward;
        Vector3 right;
        Facing(target, out forward, out right);
        // Example: a player facing world +z with offset (-2.2, -3.8) puts the settler 2.2m to the
        // player's left and 3.8m behind.
        return target.transform.position + right * offset.x + forward * offset.y;
    }

    /// <summary>
    /// Counts the settlers in Following mode toward this player that are known to this peer,
    /// whichever peer owns them.
    /// </summary>
    internal static int CompanySize(Player target)
    {
        if (target == null)
        {
            return 0;
        }

        return Following(target.GetPlayerID()).Count;
    }

    /// <summary>
    /// The settlers currently following one player, ordered by the hash of their persistent id
    /// and then by name, so every peer ranks them the same way.
    /// </summary>
    private static List<SettlerController> Following(long targetId)
    {
        // Waiting, returning and respawning settlers are filtered out, so they give up their rank
        // and the rest close up the formation.
        return SettlerController.Instances
            .Where(s => s != null && s.IsValidSettler && !s.IsRespawning && s.CurrentRole == SettlerRole.Follower
                && s.Follower.CurrentFollowerMode == FollowerMode.Following
                && s.Follower.FollowerTargetId == targetId)
            .OrderBy(s => s.PersistentId.GetHashCode())
            .ThenBy(s => s.PanelName)
            .ToList();
    }

    /// <summary>
    /// Flattens the player's facing onto the ground plane so that offsets stay level when the
    /// player looks up or down.
    /// </summary>
    private static void Facing(Player target, out Vector3 forward, out Vector3 right)
    {
        forward = target.transform.forward;
        right = target.transform.right;
        forward.y = 0f;
        right.y = 0f;
        // When the player faces almost straight up or down, the flattened vector is near zero and
        // world axes are used instead of normalising noise.
        forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
    }

    /// <summary>
    /// Offsets are (right, forward) in metres relative to the player; negative y is behind.
    /// </summary>
    private static readonly Vector2[] Alone = { new Vector2(0f, -3.2f) };
    private static readonly Vector2[] Pair = { new Vector2(-1.6f, -3.4f), new Vector2(1.6f, -3.4f) };
    private static readonly Vector2[] Ranks =
    {
        new Vector2(0f, -3.2f),
        new Vector2(-2.2f, -3.8f),
        new Vector2(2.2f, -3.8f),
        new Vector2(-3.4f, -5.4f),
        new Vector2(0f, -5.4f),
        new Vector2(3.4f, -5.4f)
    };

    /// <summary>
    /// Local (right, behind) offset from the player for the settler's rank among those following:
    /// one settler stands straight behind, two stand side by side, up to six take the fixed rank
    /// slots, and the rest fill rows of four further back.
    /// </summary>
    internal static Vector2 FollowerFormationOffset(int slot, int count)
    {
        // A count of zero or one always gives the single spot 3.2m straight behind, whatever slot
        // is passed.
        if (count <= 1)
        {
            return Alone[0];
        }

        if (count == 2)
        {
            // With two followers, any slot outside 0 or 1 is clamped, so both positions stay
            // filled.
            return Pair[Mathf.Clamp(slot, 0, 1)];
        }

        // With three or more followers, slots 0 to 5 use Ranks directly, and a negative slot falls
        // back to the front spot.
        if (slot < Ranks.Length)
        {
            return Ranks[Mathf.Max(slot, 0)];
        }

        // Past the six rank slots, rows of four are 3m apart across and 2.2m apart in depth. Slot
        // 6 gives (-4.5, -7), slot 9 gives (4.5, -7) and slot 10 gives (-4.5, -9.2).
        int overflow = slot - Ranks.Length;
        return new Vector2(FirstOverflowX + (overflow % RowWidth) * ColumnSpacing, FirstOverflowY - (overflow / RowWidth) * RowSpacing);
    }

    private const int RowWidth = 4;
    private const float ColumnSpacing = 3f;
    private const float RowSpacing = 2.2f;
    private const float FirstOverflowX = -4.5f;
    private const float FirstOverflowY = -7f;

    /// <summary>
    /// Called on a dungeon entrance or exit; it moves the followers close to the player at once.
    /// </summary>
    internal static void TeleportFollowersThroughTransition(Player target)
    {
        if (target == null)
        {
            return;
        }

        // Only settlers this peer owns are moved, so slot and count are ranks within that owned
        // subset rather than the whole company.
        List<SettlerController> retinue = Following(target.GetPlayerID()).Where(s => s._nview.IsOwner()).ToList();
        for (int i = 0; i < retinue.Count; i++)
        {
            retinue[i].Follower.TeleportFollowerThroughTransition(target, i, retinue.Count);
        }
    }

    /// <summary>
    /// Brings along followers that were near the portal the player used; followers left behind keep
    /// their own path.
    /// </summary>
    internal static void TeleportFollowersThroughPortal(Player target, Vector3 origin)
    {
        if (target == null)
        {
            return;
        }

        // Only owned, living followers within 80m of the portal origin, measured on the ground
        // plane, are teleported.
        foreach (SettlerController settler in Following(target.GetPlayerID())
                     .Where(s => s._nview.IsOwner() && s._body != null && !s._body.IsDead()
                         && Utils.DistanceXZ(s.Position, origin) <= 80f))
        {
            settler.Follower.TeleportFollowerNear(target);
            Diagnostics.Log($"Innangard[follower]: {settler.PanelName} came through the portal " +
                            $"with {target.GetPlayerName()}");
        }
    }

    /// <summary>
    /// Radius of the capsule that must be free at a set-down spot, also used as the height the body
    /// is lifted above the floor it lands on.
    /// </summary>
    private const float SetDownClearance = 0.35f;
    private static readonly int SetDownMask = CivilPathPlanner.ObstacleMask;

    /// <summary>
    /// Outdoors the wanted spot is returned unchanged. Indoors it searches for a spot that can be
    /// reached from the player's chest and has standing room, so followers do not land inside
    /// walls.
    /// </summary>
    private static Vector3 ClearSetDown(Player target, Vector3 wanted)
    {
        // Indoors is judged from the player's position, not the settler's.
        if (target == null || !Character.InInterior(target.transform.position))
        {
            return wanted;
        }
        Vector3 chest = target.transform.position + Vector3.up * 1.0f;
        Vector3 spot;
        if (TryOpenSpot(chest, wanted, out spot))
        {
            return spot;
        }
        // Fallback search: eight points 45 degrees apart on rings of 1.1m and then 1.8m around the
        // player, taking the first that passes.
        float[] distances = { 1.1f, 1.8f };
        foreach (float distance in distances)
        {
            for (int i = 0; i < 8; i++)
            {
                float angle = i * Mathf.PI * 0.25f;
                Vector3 ring = target.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * distance;
                if (TryOpenSpot(chest, ring, out spot))
                {
                    return spot;
                }
            }
        }
        // If no ring point passes, the follower is put at the player's own feet.
        return target.transform.position;
    }

    /// <summary>
    /// Three tests in order: line of sight from the chest, a floor within reach below, and an empty
    /// capsule above that floor. On failure the out value is meaningless and callers discard it.
    /// </summary>
    private static bool TryOpenSpot(Vector3 chest, Vector3 candidate, out Vector3 spot)
    {
        spot = candidate;
        Vector3 head = candidate + Vector3.up * 1.0f;
        // Rejects candidates behind walls or doors from the player's point of view, which keeps
        // followers on the player's side of a dungeon wall.
        if (Physics.Linecast(chest, head, SetDownMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        RaycastHit hit;
        // The ray starts 1m above the candidate and reaches 2.5m down, so it finds a floor up to
        // 1.5m below the candidate and fails over pits.
        if (!Physics.Raycast(head, Vector3.down, out hit, 2.5f, SetDownMask, QueryTriggerInteraction.Ignore))
        {
            return false;
        }
        spot = hit.point;
        // The capsule spans 0.5m to 1.5m above the floor and uses the clearance radius; anything
        // of the obstacle mask inside it means the spot is taken.
        return !Physics.CheckCapsule(spot + Vector3.up * 0.5f, spot + Vector3.up * 1.5f,
            SetDownClearance, SetDownMask, QueryTriggerInteraction.Ignore);
    }

    /// <summary>
    /// Used for portals: the settler goes to its normal formation slot, adjusted for water and
    /// interiors. Only the owner peer may move the body.
    /// </summary>
    internal void TeleportFollowerNear(Player target)
    {
        if (!_settler.Valid || !_settler._nview.IsOwner() || target == null)
        {
            return;
        }

        Vector3 destination = FollowerFormationPosition(target);
        // A formation slot under water is replaced by the player's position, so the settler is not
        // put in the sea beside a portal on the shore.
        Vector3 wanted = WorkArea.Submerged(destination) ? target.transform.position : destination;
        // The lift of SetDownClearance lets the body settle onto the floor instead of starting
        // inside it.
        Vector3 setDown = ClearSetDown(target, wanted) + Vector3.up * SetDownClearance;
        PlaceFollowerAt(setDown);
        Diagnostics.Log($"Innangard[follower]: teleported {_settler.PanelName} near {target.GetPlayerName()}");
    }

    /// <summary>
    /// Unlike a portal teleport, this packs the formation tightly in front of the player, because a
    /// dungeon entry point usually leaves little room behind.
    /// </summary>
    internal void TeleportFollowerThroughTransition(Player target, int slot, int count)
    {
        if (!_settler.Valid || !_settler._nview.IsOwner() || target == null)
        {
            return;
        }

        Vector2 taken = FollowerFormationOffset(slot, count);
        Vector3 forward;
        Vector3 right;
        Facing(target, out forward, out right);
        // Example: slot 3 of 6 has offset (-3.4, -5.4), so depth is 2.2 and the settler lands
        // 1.19m to the left and 0.9 + 0.66 = 1.56m ahead; slot 0 lands 0.9m straight ahead.
        float depth = Mathf.Max(0f, -taken.y - 3.2f);
        Vector3 destination = target.transform.position + right * (taken.x * 0.35f) + forward * (0.9f + depth * 0.3f);
        if (WorkArea.Submerged(destination))
        {
            destination = target.transform.position;
        }
        destination = ClearSetDown(target, destination);
        PlaceFollowerAt(destination + Vector3.up * SetDownClearance);
        // Schedules the shared dungeon line; only the first settler in the company to claim it
        // within 180 seconds will speak.
        NoteDungeonEntry(target);
        Diagnostics.Log($"Innangard[follower]: carried {_settler.PanelName} through a dungeon " +
                        $"transition with {target.GetPlayerName()}");
    }

    // How far from its Frithstone a waiting settler may stand, in multiples of its work radius.
    internal const float WaitReach = 2f;

    /// <summary>
    /// Any hostile target is dropped first, so the AI does not run back toward an enemy left on the
    /// other side of the portal or doorway.
    /// </summary>
    internal void PlaceFollowerAt(Vector3 destination)
    {
        _settler._ai?.ClearHostileTarget();
        _settler.PlaceBodyAt(destination);
    }

    /// <summary>A spot on the ship's deck just behind the player.</summary>
    internal static Vector3 DeckPosition(Ship ship, Player target)
    {
        // The starting point is the player's position raised 0.25m; with no float collider it is
        // returned as it is.
        Vector3 behind = target.transform.position + Vector3.up * 0.25f;
        BoxCollider deck = ship.m_floatCollider;
        if (deck == null)
        {
            return behind;
        }

        // Aims 1.6m aft of the player along the ship's heading, then converts into the collider's
        // centred local space for clamping.
        Vector3 seek = behind - ship.transform.forward * 1.6f;
        Vector3 local = deck.transform.InverseTransformPoint(seek) - deck.center;
        Vector3 extent = deck.size * 0.5f;
        // Keeps the point at least 0.6m inside the deck box on both horizontal axes, so the
        // settler is not placed over the rail or in the water.
        local.x = Mathf.Clamp(local.x, -extent.x + 0.6f, extent.x - 0.6f);
        local.z = Mathf.Clamp(local.z, -extent.z + 0.6f, extent.z - 0.6f);
        Vector3 deckPoint = deck.transform.TransformPoint(local + deck.center);
        // The height is taken from the player rather than the box, so the settler stands level
        // with the player on deck.
        deckPoint.y = behind.y;
        return deckPoint;
    }

    // ================= Follower / transfer RPCs =================

    internal void RequestFollowerReturnHome()
    {
        // Shortcut for the local player's own ReturnHome; the owner peer's handler still decides
        // whether that player may give it.
        Player localPlayer = Player.m_localPlayer;
        if (_settler.Valid && localPlayer != null && _settler.Role == SettlerRole.Follower)
        {
            RequestFollowerCommand(localPlayer, FollowerCommand.ReturnHome);
        }
    }

    /// <summary>
    /// The role check is repeated by the owner peer, because the role may change before the RPC
    /// arrives.
    /// </summary>
    internal void RequestFollowerCommand(Player player, FollowerCommand command)
    {
        if (_settler.Valid && player != null && _settler.Role == SettlerRole.Follower)
        {
            _settler._nview.InvokeRPC("inn_FollowerCommand",
                player.GetPlayerID(), (int)command);
        }
    }

    /// <summary>
    /// The mode is sent as an int and clamped on receipt, so any value outside the enum cannot
    /// reach the ZDO.
    /// </summary>
    internal void RequestFollowerCombatMode(FollowerCombatMode mode)
    {
        Player localPlayer = Player.m_localPlayer;
        if (_settler.Valid && localPlayer != null && _settler.Role == SettlerRole.Follower)
        {
            _settler._nview.InvokeRPC("inn_SetFollowerCombatMode", localPlayer.GetPlayerID(), (int)mode);
        }
    }

    /// <summary>
    /// Returns whether a request was sent, not whether the settler was dismissed; the owner peer
    /// checks again and may ignore it.
    /// </summary>
    internal bool RequestDismiss()
    {
        Player localPlayer = Player.m_localPlayer;
        if (!_settler.Valid || localPlayer == null || _settler.IsRespawning)
        {
            return false;
        }
        // The carrying message is shown only here on the requesting client; RPC_Dismiss refuses
        // silently.
        if (_settler._inv == null || _settler._inv.NrOfItems() != 0)
        {
            localPlayer.Message(MessageHud.MessageType.Center, "$inn_sendaway_still_carrying", 0, null, false);
            return false;
        }

        _settler._nview.InvokeRPC("inn_Dismiss", localPlayer.GetPlayerID());
        return true;
    }

    /// <summary>
    /// ZDOID.None is refused here, since there is no stone to resolve.
    /// </summary>
    internal bool RequestTransfer(ZDOID frithstoneId)
    {
        Player localPlayer = Player.m_localPlayer;
        if (!CanTransfer || localPlayer == null || frithstoneId == ZDOID.None)
        {
            return false;
        }

        _settler._nview.InvokeRPC("inn_TransferFrithstone", localPlayer.GetPlayerID(), frithstoneId);
        return true;
    }

    /// <summary>
    /// Runs on every peer that receives the RPC; only the owner acts. Each outcome, including
    /// refusals, is logged through ReportCommand.
    /// </summary>
    internal void RPC_FollowerCommand(long sender, long requesterId, int requestedCommand)
    {
        FollowerCommand command = (FollowerCommand)requestedCommand;
        // A single check covers ownership, role and authentication of the requester against the
        // sender, and the log does not say which one failed.
        if (!_settler._nview.IsOwner()
            || _settler.Role != SettlerRole.Follower
            || !NetworkRequest.AuthenticatePlayer(sender, requesterId, "follower command"))
        {
            ReportCommand(command, requesterId,
                "not this peer's to answer, not a follower, or the sender did not authenticate");
            return;
        }

        switch (command)
        {
            case FollowerCommand.FollowMe:
                // The requester must be a player loaded on the owner's peer; otherwise its name is
                // unknown and the command is refused.
                Player follower = Player.GetPlayer(requesterId);
                if (follower != null)
                {
                    // The current position is stored as the wait spot, so a later Wait or Return
                    // has a valid position from the start. Sleep and sitting are ended so the
                    // settler can move.
                    SetFollowerState(requesterId, follower.GetPlayerName(), FollowerMode.Following, _settler.Position);
                    _settler.Rest.StopSleep();
                    _settler.Seats.StopWaitingSit();
                    _settler.SetStatus("$inn_doing_alongside_walking");
                    ReportCommand(command, requesterId, "now following");
                }
                else
                {
                    ReportCommand(command, requesterId, "no player with that id is here");
                }
                break;
            case FollowerCommand.WaitHere:
                // Only the player being followed may make it wait; wait authority does not come
                // from owning the settlement.
                if (FollowerTargetId == requesterId)
                {
                    SetFollowerState(requesterId, FollowerTargetName, FollowerMode.Waiting, _settler.Position);
                    _settler.Hold();
                    _settler.SetStatus("$inn_doing_alongside_holding_spot");
                    ReportCommand(command, requesterId,
                        $"now waiting at {_settler.Position}, " +
                        $"{Utils.DistanceXZ(_settler.Position, _settler.Home):0}m from the stone");
                }
                else
                {
                    ReportCommand(command, requesterId,
                        $"it follows {FollowerTargetId}, not this " +
                        $"player, so only that player may tell it to wait");
                }
                break;
            case FollowerCommand.ReturnHome:
                // Either someone who can manage the settler or the followed player may send it
                // home; the target is cleared to 0 with an empty name.
                if (_settler.CanManage(requesterId) || FollowerTargetId == requesterId)
                {
                    SetFollowerState(0, string.Empty, FollowerMode.Returning, _settler.Position);
                    _settler.SetStatus("$inn_doing_alongside_going_home");
                    ReportCommand(command, requesterId, "sent home");
                }
                else
                {
                    ReportCommand(command, requesterId, "neither its player nor the settlement's");
                }
                break;
            // An int outside the known commands is logged and ignored.
            default:
                ReportCommand(command, requesterId, "not a command this mod knows");
                break;
        }
    }

    /// <summary>
    /// The logged mode is read after the switch, so it shows the state the command left behind.
    /// </summary>
    private void ReportCommand(FollowerCommand asked, long requesterId, string outcome)
    {
        Diagnostics.Log(
            $"Innangard[follower]: {_settler.PanelName} was told {asked} by {requesterId} - {outcome}. " +
            $"Mode is now {CurrentFollowerMode}.");
    }

    /// <summary>
    /// Unlike follower commands, a combat mode change requires settlement management rights,
    /// checked through CanManageRequest.
    /// </summary>
    internal void RPC_SetFollowerCombatMode(long sender, long requesterId, int requestedMode)
    {
        if (!_settler._nview.IsOwner() || _settler.Role != SettlerRole.Follower
            || !_settler.CanManageRequest(sender, requesterId, "follower combat mode change"))
        {
            return;
        }

        // Example: a requested 7 is clamped to Aggressive, and -1 to Passive.
        FollowerCombatMode mode = (FollowerCombatMode)Mathf.Clamp(
            requestedMode, (int)FollowerCombatMode.Passive, (int)FollowerCombatMode.Aggressive);
        SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerCombatMode = (int)mode;
        // A passive settler drops its current enemy at once rather than finishing the fight.
        if (mode == FollowerCombatMode.Passive)
        {
            _settler._ai.ClearHostileTarget();
        }
    }

    /// <summary>
    /// The single writer of the four follower fields in the ZDO; non-owner peers return without
    /// writing, so callers on other peers change nothing.
    /// </summary>
    internal void SetFollowerState(long targetId, string targetName, FollowerMode mode, Vector3 waitPosition)
    {
        if (!_settler.Valid || !_settler._nview.IsOwner())
        {
            return;
        }

        if (waitPosition.sqrMagnitude < 1f)
        {
            // A wait position at the world origin means a caller passed an unset position;
            // it is still stored, but logged with the stack trace so the caller can be found.
            Jotunn.Logger.LogWarning(
                $"Innangard[follower]: {_settler.PanelName} had its wait " +
                $"position set to {waitPosition} (mode {mode}, target {targetId}), which is " +
                $"the world origin rather than anywhere in the settlement." +
                Environment.NewLine + Environment.StackTrace);
        }

        // Written as four separate ZDO values; a null name is stored as an empty string, so
        // readers never see null.
        ZDO zdo = _settler._nview.GetZDO();
        SettlerPersistence.Of(zdo).FollowerTarget = targetId;
        SettlerPersistence.Of(zdo).FollowerTargetName = targetName ?? string.Empty;
        SettlerPersistence.Of(zdo).FollowerMode = (int)mode;
        SettlerPersistence.Of(zdo).FollowerWaitPosition = waitPosition;
    }

    /// <summary>
    /// Hands the settler to the game's own follow AI. The body must be tamed for that AI to follow
    /// a player, so it is tamed here if needed.
    /// </summary>
    internal void EnterVanillaFollow(Player target)
    {
        if (!_settler.Valid || _settler._ai == null || target == null)
        {
            return;
        }
        if (_settler._body != null && !_settler._body.IsTamed())
        {
            _settler._body.SetTamed(true);
        }
        _settler.ClearErrandRefusal();
        _settler.Rest.StopSleep();
        _settler.Seats.StopWaitingSit();
        // The alert range is taken from the combat mode at this moment; a later mode change does
        // not reach an AI that is already following.
        _settler._ai.DriveWithVanillaAI(target.gameObject, FollowerAlertRange);
    }

    /// <summary>
    /// Reverses EnterVanillaFollow. The errand refusal is cleared even when there is no AI to stop.
    /// </summary>
    internal void LeaveVanillaFollow()
    {
        _settler.ClearErrandRefusal();
        if (_settler._ai == null)
        {
            return;
        }
        _settler._ai.StopDrivingWithVanillaAI();
        if (_settler._body != null && _settler._body.IsTamed())
        {
            _settler._body.SetTamed(false);
        }
    }

    /// <summary>
    /// Checks are repeated on the owner, because the inventory or respawn state may have changed
    /// since the client's RequestDismiss.
    /// </summary>
    internal void RPC_Dismiss(long sender, long requesterId)
    {
        if (!_settler._nview.IsOwner() || !_settler.CanManageRequest(sender, requesterId, "resident dismissal") ||
            _settler.IsRespawning || _settler._inv == null || _settler._inv.NrOfItems() != 0)
        {
            return;
        }

        // Order matters: leaving the current task and waking comes before the property is
        // released, and destruction comes last, after the log.
        StopWorkAndSleep();
        ReleaseSettlementProperty();
        Diagnostics.Log($"Innangard[dismiss]: {_settler.PanelName} dismissed by owner {requesterId}");
        Vanish();
    }

    /// <summary>
    /// All checks come before any change to the resident, so a refused transfer leaves home, bed,
    /// links and owner untouched.
    /// </summary>
    internal void RPC_TransferFrithstone(long sender, long requesterId, ZDOID frithstoneId)
    {
        if (!_settler._nview.IsOwner() || !_settler.CanManageRequest(sender, requesterId, "resident transfer") ||
            _settler.IsRespawning)
        {
            return;
        }

        Vector3 destination;
        long frithstoneOwnerId;
        // The target stone's position becomes the new home, and its owner decides whether the move
        // is allowed.
        if (!FrithstoneRegistry.TryResolve(frithstoneId, out destination, out frithstoneOwnerId))
        {
            Diagnostics.Log($"Innangard[transfer]: {_settler.PanelName} has no Frithstone {frithstoneId} to move to");
            return;
        }

        // A Utangard stone may refuse this resident; that is checked before any
        // travel time is worked out or anything about the resident changes.
        string withheld = Utangard.WhyNotSend(_settler, frithstoneId);
        if (withheld != null)
        {
            Diagnostics.Log(
                $"Innangard[transfer]: {_settler.PanelName} may not go to Utangard {frithstoneId}: " +
                $"{withheld}");
            return;
        }

        // Moving to a Utangard stone takes travel time, measured from the stone
        // at the resident's current home.
        double oneSettlement = 0d;
        // The travel time stays 0 when the target is not a Utangard, when no Utangard stone stands
        // at the current home, or when the travel time itself is zero; each of these places the
        // settler at once.
        if (Utangard.Is(frithstoneId))
        {
            FrithstoneRegistry.Record from = Utangard.StoneAt(_settler.HomePosition);
            oneSettlement = from != null ? Utangard.TravelSeconds(from.Id, frithstoneId) : 0d;
        }

        long currentFrithstoneOwner = FrithstoneRegistry.OwnerAt(_settler.Home);
        // Example: resident owner A living at a stone of A is refused a move to a stone of B. A
        // resident of A living at a stone of B may move to another stone of B. Unowned stones or
        // residents skip the check.
        if (frithstoneOwnerId != 0 && _settler.OwnerId != 0 &&
            frithstoneOwnerId != _settler.OwnerId && frithstoneOwnerId != currentFrithstoneOwner)
        {
            Diagnostics.Log($"Innangard[transfer]: {_settler.PanelName} refused a move to a stone of {frithstoneOwnerId}; resident owner {_settler.OwnerId}, home stone owner {currentFrithstoneOwner}");
            return;
        }

        Vector3 oldHome = _settler.Home;
        ZDO zdo = _settler._nview.GetZDO();
        // Moving to a stone with a different owner hands the resident to that owner.
        if (frithstoneOwnerId != 0 && SettlerPersistence.Of(zdo).OwnerId != frithstoneOwnerId)
        {
            Jotunn.Logger.LogInfo($"Innangard[transfer]: {_settler.PanelName} now belongs to {frithstoneOwnerId} " + $"(was {SettlerPersistence.Of(zdo).OwnerId})");
            SettlerPersistence.Of(zdo).OwnerId = frithstoneOwnerId;
        }
        // Work, sleep and sitting end before bed and links are released, so no active task still
        // holds a reference to them.
        StopWorkAndSleep();
        _settler.Seats.StopWaitingSit();
        // Moving to a Utangard keeps the bed's mark; any other move releases the bed.
        if (Utangard.Is(frithstoneId))
        {
            _settler.Rest.ForgetBedKeepMark();
        }
        else
        {
            _settler.Rest.ReleaseBed();
        }
        // Storage link, workstation, guard round and farmer markers all refer to the old
        // settlement, so they are cleared; the Configured flags drop too, so the new place starts
        // unset.
        StorageLink.Clear(zdo);
        SettlerPersistence.Of(zdo).Workstation = ZDOID.None;
        SettlerPersistence.Of(zdo).GuardRoundConfigured = false;
        SettlerPersistence.Of(zdo).GuardRound = string.Empty;
        SettlerPersistence.Of(zdo).FarmerMarkersConfigured = false;
        SettlerPersistence.Of(zdo).FarmerMarkers = string.Empty;
        // A follower's follow state is cleared and its wait spot set to the new stone, so it does
        // not walk back to the old one.
        if (_settler.Role == SettlerRole.Follower)
        {
            SetFollowerState(0, string.Empty, FollowerMode.Returning, destination);
        }
        // Remember where the resident came from before the home moves.
        Utangard.NoteOrigin(zdo, _settler.HomePosition, frithstoneId);
        // Written after NoteOrigin, which still had to read the old HomePosition.
        SettlerPersistence.Of(zdo).Home = destination;
        // Cleared because these anchors belong to the old home.
        _settler._anchors = null;

        // Only a positive travel time starts a migration; otherwise the body is placed at the new
        // stone at once.
        if (oneSettlement > 0d)
        {
            // A resident bound for a Utangard is on the road for the travel time
            // instead of being placed at the stone at once.
            Utangard.BeginMigration(zdo, oneSettlement);
            Diagnostics.Log($"Innangard[transfer]: {_settler.PanelName} set out for a Utangard, " +
                $"{oneSettlement:0}s on the road");
        }
        else
        {
            _settler.PlaceAtNewFrithstone(destination);
            _settler.SetStatus("$inn_doing_new_stone");
            Diagnostics.Log($"Innangard[transfer]: {_settler.PanelName} moved " +
                $"{Vector3.Distance(oldHome, destination):0}m to a new Frithstone");
        }
    }

    /// <summary>
    /// Desertion path: announce, stop, give back what the settler held, then destroy it. The flag
    /// makes it run only once.
    /// </summary>
    internal void LeaveSettlement()
    {
        if (_leavingSettlement)
        {
            return;
        }
        _leavingSettlement = true;

        // The message reaches the owner only when that player is loaded on this peer.
        Player owner = Player.GetPlayer(_settler.OwnerId);
        if (owner != null)
        {
            string text = Localization.instance.Localize("$inn_resident_walked_out");
            owner.Message(MessageHud.MessageType.Center, string.Format(text, _settler.DisplayName), 0, null, false);
        }
        // The inventory is left at the Frithstone before the object is destroyed, so the carried
        // items are not destroyed with it.
        StopWorkAndSleep();
        _settler.Meals.ReleaseMealSeat();
        _settler.LeaveInventoryAtFrithstone();
        ReleaseSettlementProperty();
        Jotunn.Logger.LogInfo($"Innangard[needs]: {_settler.PanelName} left the settlement at " +
            $"happiness {_settler.Happiness} (EnableDesertion={InnConfig.EnableDesertion.Value}, " +
            $"machine {ZNet.GetUID()})");
        Vanish();
    }

    /// <summary>
    /// Exits the current job state with the settler as argument, then ends any sleep.
    /// </summary>
    private void StopWorkAndSleep()
    {
        _settler._current?.Exit(_settler);
        _settler.Rest.StopSleep();
    }

    /// <summary>
    /// Releases workstation, bed and storage link; shared by dismissal and desertion.
    /// </summary>
    private void ReleaseSettlementProperty()
    {
        _settler.ReleaseWorkstation();
        _settler.Rest.ReleaseBed();
        StorageLink.Clear(_settler._nview.GetZDO());
    }

    /// <summary>
    /// Destroyed through ZNetScene so the networked object is removed, not just the local
    /// GameObject.
    /// </summary>
    private void Vanish()
    {
        if (ZNetScene.instance != null)
        {
            ZNetScene.instance.Destroy(_settler.gameObject);
        }
    }

    /// <summary>
    /// True when the settler has been at ease at or after the given time. _lastAtEase starts at
    /// negative infinity, so this stays false until it has waited six seconds.
    /// </summary>
    internal bool AtEaseSince(float time) => _lastAtEase >= time;

    /// <summary>Clears the waiting-idle timers; the following idle and sea-watch timers do their own resetting each tick.</summary>
    internal void ResetWaitingIdle()
    {
        // -1 marks that no wait has begun, so the next TickWaitingIdle restarts its arrival and
        // sit timers.
        _waitingArrivedAt = -1f;
        _waitSitUntil = 0f;
    }

    /// <summary>Called when the settler does something that is not standing still, so stretching cannot interrupt it.</summary>
    internal void NoteCombatOrMove() => _stillSince = -1f;

    /// <summary>
    /// Static, so it is shared by every settler on this peer; keys are the player id and topic
    /// joined with a bar.
    /// </summary>
    private static readonly Dictionary<string, float> CompanyLineUntil = new Dictionary<string, float>();

    /// <summary>
    /// One line per shared topic per player per interval, reset wholesale when the table outgrows
    /// a long play session: lines are a garnish, and a settler who can't say one must keep silent.
    /// </summary>
    private static bool ClaimCompanyLine(long playerId, string topic, float gapSeconds)
    {
        // Example: topic "sea" with a 180s gap claimed at t=100 is blocked for every settler with
        // that player until t=280.
        string key = playerId + "|" + topic;
        float now = Time.time;
        if (CompanyLineUntil.TryGetValue(key, out float until) && now < until)
        {
            return false;
        }
        // Clearing resets every cooldown at once, so a few lines may come early after a reset.
        if (CompanyLineUntil.Count > 128)
        {
            CompanyLineUntil.Clear();   // a lazy line is a missing line, not leaked memory
        }
        CompanyLineUntil[key] = now + gapSeconds;
        return true;
    }
    /// <summary>
    /// Idle timers, all in Time.time seconds: the next sit, the end of the current sit, the next
    /// glance and the next stretch.
    /// </summary>
    private float _waitSitFrom;
    private float _waitSitUntil;
    private Vector3 _watchFacing;
    private float _nextLook;
    private float _nextStretch;
    private float _lastAtEase = float.NegativeInfinity;
    /// <summary>
    /// A negative value means the settler has not yet started the current wait or still spell.
    /// </summary>
    private float _waitingArrivedAt = -1f;
    private float _stillSince = -1f;
    /// <summary>
    /// Zero means no sea line has been scheduled since this helper was created.
    /// </summary>
    private float _nextSeaLine;
    private float _nextBiomeCheck;
    /// <summary>
    /// The biome last announced or seeded, and the candidate biome that must hold for 4.5s before
    /// it counts.
    /// </summary>
    private Heightmap.Biome _lastBiome;
    private Heightmap.Biome _pendingBiome;
    private float _pendingBiomeSince;
    /// <summary>
    /// Time when the scheduled dungeon line is due; zero when none is pending.
    /// </summary>
    private float _dungeonLineAt;

    /// <summary>
    /// Runs each tick while the settler waits. Any enemy or settlement alert resets the wait, so it
    /// starts over afterwards.
    /// </summary>
    internal void TickWaitingIdle()
    {
        if (!_settler.Valid || !_settler._nview.IsOwner() || _settler._ai == null || _settler._ai.HasHostileTarget() ||
            _settler.SettlementAlertActive)
        {
            ResetWaitingIdle();
            return;
        }

        float now = Time.time;
        // The first tick of a wait records arrival, schedules the first sit 18 to 32 seconds later
        // and fixes the facing used for glances.
        if (_waitingArrivedAt < 0f)
        {
            _waitingArrivedAt = now;
            _waitSitFrom = now + UnityEngine.Random.Range(18f, 32f);
            _waitSitUntil = 0f;
            CaptureWatchFacing();
        }
        // After six seconds of waiting the settler counts as at ease; AtEaseSince reads this.
        if (now - _waitingArrivedAt >= 6f)
        {
            _lastAtEase = now;
        }
        // The at-ease time is kept even when nobody is near to watch, but sitting and glancing are
        // skipped.
        if (!SettlerSimulation.Watched(_settler))
        {
            return;
        }

        // The settler sits only when dry: not in rain and not in water. In wet conditions the sit
        // timers are left as they are and only glances run.
        if (!(EnvMan.instance != null && EnvMan.IsWet()) && !WorkArea.Submerged(_settler.Position))
        {
            if (_waitSitUntil > now)
            {
                // While in a sit window, Hold keeps the sit going each tick. If it fails, the sit
                // ends and the next try comes 25 to 45 seconds later.
                if (_settler.Emotes.Hold(Emotes.Sit))
                {
                    return;
                }
                _waitSitUntil = 0f;
                _waitSitFrom = now + UnityEngine.Random.Range(25f, 45f);
            }
            else if (now >= _waitSitFrom)
            {
                // A successful sit lasts 35 to 65 seconds, and the next one starts 25 to 50
                // seconds after it ends.
                if (_settler.Emotes.Hold(Emotes.Sit))
                {
                    _waitSitUntil = now + UnityEngine.Random.Range(35f, 65f);
                    _waitSitFrom = _waitSitUntil + UnityEngine.Random.Range(25f, 50f);
                    return;
                }
                else
                {
                    // A failed sit is retried 15 seconds later rather than on every tick.
                    _waitSitFrom = now + 15f;
                }
            }
        }

        // Stretching is allowed only after ten seconds of waiting; glances can start earlier.
        LookAndFidget(_settler.FollowedPlayer, now - _waitingArrivedAt >= 10f);
    }

    /// <summary>
    /// Idle behaviour while following: it begins only once the settler and the player have both
    /// come to rest near each other.
    /// </summary>
    internal void TickFollowingIdle(Player player)
    {
        Humanoid body = _settler._body;
        if (body == null || player == null || !_settler.Valid || !_settler._nview.IsOwner() || !SettlerSimulation.Watched(_settler))
        {
            _stillSince = -1f;
            return;
        }
        // Still means no move input, within 6.5m of the player, the player not running, and speed
        // below about 0.28 m/s (0.08 squared).
        bool still = body.m_moveDir.sqrMagnitude < 0.01f && Utils.DistanceXZ(_settler.Position, player.transform.position) <= 6.5f && !player.IsRunning() && body.GetVelocity().sqrMagnitude < 0.08f;
        if (!still)
        {
            _stillSince = -1f;
            return;
        }
        float now = Time.time;
        // The first still tick only records the start time and facing; glances begin on later
        // ticks.
        if (_stillSince < 0f)
        {
            _stillSince = now;
            CaptureWatchFacing();
            return;
        }
        float stood = now - _stillSince;
        // Glances begin after 2.2 seconds standing still, and stretching is allowed after 9
        // seconds.
        if (stood >= RowSpacing)
        {
            LookAndFidget(player, stood >= 9f);
        }
    }

    /// <summary>
    /// While aboard a ship: glances over the water, to the sides and back at the player, and
    /// now and then a sea line once the ship is under way.
    /// </summary>
    internal void TickAboard(Ship ship, Player player)
    {
        Humanoid body = _settler._body;
        if (body == null || ship == null || !_settler.Valid || !_settler._nview.IsOwner() ||
            _settler._ai == null || _settler._ai.HasHostileTarget() || !SettlerSimulation.Watched(_settler))
        {
            return;
        }
        float now = Time.time;
        if (_nextSeaLine <= 0f)
        {
            _nextSeaLine = now + UnityEngine.Random.Range(35f, 90f);   // first one soon after boarding, not instantly
        }

        if (now >= _nextLook)
        {
            _nextLook = now + UnityEngine.Random.Range(4f, 8f);
            Vector3 eye = body.GetEyePoint();
            Vector3 glance;
            float roll = UnityEngine.Random.value;
            // Example: a roll of 0.2 looks at the player, 0.5 scans ahead within 35 degrees, and
            // 0.8 turns 55 to 100 degrees to one side. With no player, rolls under 0.28 scan
            // ahead.
            if (roll < 0.28f && player != null)
            {
                // Glance at the player.
                glance = player.GetEyePoint() - eye;
            }
            else
            {
                Vector3 forward = ship.transform.forward;
                forward.y = 0f;
                forward = forward.sqrMagnitude > 0.01f ? forward.normalized : _settler.transform.forward;
                float yawDeg = roll < 0.65f
                    ? UnityEngine.Random.Range(-35f, 35f)                      // scanning forward over the water
                    : UnityEngine.Random.value < 0.5f
                        ? UnityEngine.Random.Range(55f, 100f)                   // a glance off to the side
                        : UnityEngine.Random.Range(-100f, -55f);
                glance = Quaternion.Euler(0f, yawDeg, 0f) * forward;
                glance.y = UnityEngine.Random.Range(-0.12f, 0.06f);
            }
            if (glance.sqrMagnitude > 0.01f)
            {
                body.SetLookDir(glance.normalized, 0.45f);
            }
        }

        Rigidbody sea = ship.m_body;
        // Lines come only while the ship moves faster than about 1.48 m/s, since the squared speed
        // is compared with 2.2.
        if (sea != null && sea.linearVelocity.sqrMagnitude > RowSpacing && now >= _nextSeaLine && player != null)
        {
            // The next try is pushed back 210 to 360 seconds whether or not this settler wins the
            // company claim.
            _nextSeaLine = now + UnityEngine.Random.Range(210f, 360f);
            if (ClaimCompanyLine(player.GetPlayerID(), "sea", 180f))
            {
                _settler.Emotes.SayWorkOrBattle("$inn_line_follower_sea_", 3, 0f);
            }
        }
    }

    /// <summary>After a dungeon transition, schedules one dungeon line a few seconds later, shared by the player's whole company.</summary>
    private void NoteDungeonEntry(Player target)
    {
        // The 1.6 to 3.2 second delay lets the settler land inside before it speaks.
        if (target != null && ClaimCompanyLine(target.GetPlayerID(), "dungeon", 180f))
        {
            _dungeonLineAt = Time.time + UnityEngine.Random.Range(1.6f, 3.2f);
        }
    }

    /// <summary>
    /// The road with its company: a company line when a followed player settles into a new biome,
    /// and the scheduled dungeon line once a settler has been carried inside.
    /// </summary>
    internal void TickRoadAtmosphere(Player player)
    {
        if (player == null || !_settler.Valid || !_settler._nview.IsOwner() || _settler._ai == null ||
            _settler._ai.HasHostileTarget() || !SettlerSimulation.Watched(_settler))
        {
            return;
        }

        float now = Time.time;
        // A due dungeon line fires once, and only if the settler is still inside; that tick skips
        // the biome check.
        if (_dungeonLineAt > 0f && now >= _dungeonLineAt)
        {
            _dungeonLineAt = 0f;
            if (Character.InInterior(_settler.Position))
            {
                _settler.Emotes.SayWorkOrBattle("$inn_line_follower_dungeon_", 2, 0f);
            }
            return;
        }

        // Biomes are sampled every 2.5 seconds, never indoors or aboard a ship.
        if (now < _nextBiomeCheck || Character.InInterior(_settler.Position) || _settler.ShipAboard() != null ||
            WorldGenerator.instance == null)
        {
            return;
        }
        _nextBiomeCheck = now + 2.5f;
        Heightmap.Biome biome = WorldGenerator.instance.GetBiome(_settler.Position.x, _settler.Position.z);
        // Ocean and None readings are ignored, so sailing past or crossing water does not count as
        // a change.
        if (biome == Heightmap.Biome.None || biome == Heightmap.Biome.Ocean)
        {
            return;
        }
        // The first reading only seeds the last and pending biomes, so joining in a biome triggers
        // no line.
        if (_lastBiome == Heightmap.Biome.None)
        {
            _lastBiome = biome;
            _pendingBiome = biome;
            return;
        }
        if (biome == _lastBiome)
        {
            _pendingBiome = biome;
            return;
        }
        // A newly seen biome starts the pending timer; returning to the last biome simply cancels
        // it.
        if (biome != _pendingBiome)
        {
            _pendingBiome = biome;
            _pendingBiomeSince = now;
            return;
        }
        // Example: first seen at t=0, still there at t=2.5, which is under 4.5, then at t=5 the
        // change is accepted; a brief border crossing says nothing.
        if (now - _pendingBiomeSince < 4.5f)
        {
            return;
        }

        // The new biome is recorded even when it has no line or the company claim fails, so the
        // same change is not announced later.
        _lastBiome = biome;
        string prefix = BiomeLinePrefix(biome);
        // Each biome has its own 480-second company cooldown per player.
        if (prefix != null && ClaimCompanyLine(player.GetPlayerID(), "biome:" + biome, 480f))
        {
            _settler.Emotes.SayWorkOrBattle(prefix, 2, 300f, 20f);
        }
    }

    /// <summary>
    /// Maps a biome to its line key prefix; biomes not listed, such as Meadows, return null and get
    /// no line.
    /// </summary>
    private static string BiomeLinePrefix(Heightmap.Biome biome)
    {
        switch (biome)
        {
            case Heightmap.Biome.BlackForest: return "$inn_line_follower_forest_";
            case Heightmap.Biome.Swamp: return "$inn_line_follower_swamp_";
            case Heightmap.Biome.Mountain: return "$inn_line_follower_mountain_";
            case Heightmap.Biome.Plains: return "$inn_line_follower_plains_";
            case Heightmap.Biome.Mistlands: return "$inn_line_follower_mistlands_";
            case Heightmap.Biome.AshLands: return "$inn_line_follower_ashlands_";
            case Heightmap.Biome.DeepNorth: return "$inn_line_follower_deepnorth_";
            default: return null;
        }
    }

    /// <summary>
    /// Stores the settler's current flat facing as the centre for idle glances, and delays the
    /// first glance by 1.8 to 4 seconds.
    /// </summary>
    private void CaptureWatchFacing()
    {
        Vector3 forward = _settler.transform.forward;
        forward.y = 0f;
        _watchFacing = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
        _nextLook = Time.time + UnityEngine.Random.Range(1.8f, 4f);
    }

    /// <summary>
    /// Throttled to one glance every 3.5 to 7 seconds; allowStretch comes from how long the settler
    /// has been idle.
    /// </summary>
    private void LookAndFidget(Player player, bool allowStretch)
    {
        float now = Time.time;
        if (now < _nextLook)
        {
            return;
        }
        _nextLook = now + UnityEngine.Random.Range(3.5f, 7f);

        Humanoid body = _settler._body;
        // An active emote or meal seat takes priority; the look timer still moves forward, so this
        // check runs only once per interval.
        if (body == null || _settler.Emotes.Live || _settler.Meals._mealSitting)
        {
            return;
        }

        Vector3 eye = body.GetEyePoint();
        Vector3 glance;
        // There is a 30% chance of looking at the player when within 8m; otherwise the settler
        // glances up to 65 degrees either side of its stored facing.
        if (player != null && UnityEngine.Random.value < 0.3f && Utils.DistanceXZ(player.transform.position, _settler.Position) <= 8f)
        {
            glance = player.GetEyePoint() - eye;
        }
        else
        {
            if (_watchFacing.sqrMagnitude < 0.01f)
            {
                CaptureWatchFacing();
            }
            glance = Quaternion.Euler(0f, UnityEngine.Random.Range(-65f, 65f), 0f) * _watchFacing;
            glance.y = UnityEngine.Random.Range(-0.15f, 0.1f);
        }
        if (glance.sqrMagnitude > 0.01f)
        {
            body.SetLookDir(glance.normalized, 0.5f);
        }

        // Each glance has a 22% chance of a stretch or a considering gesture, with 65 to 130
        // seconds between them.
        if (allowStretch && now >= _nextStretch && UnityEngine.Random.value < 0.22f)
        {
            _nextStretch = now + UnityEngine.Random.Range(65f, 130f);
            _settler.Emotes.Play((UnityEngine.Random.value < 0.5f) ? Emotes.Stretch : Emotes.Consider);
        }
    }
}
