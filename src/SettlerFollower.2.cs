using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A resident's player-following mode. It covers following, waiting and returning home
    /// on the player's word, and the combat stance while following. It carries followers
    /// through portals and dungeon transitions. It also handles sending a resident away,
    /// moving it to another Frithstone, and a resident walking out of the settlement.
    ///
    /// AUTHORITY: a settler's ZDO state and its following mode ride its owner, who can be a
    /// client. Requests from other peers go out as RPCs.
    /// </summary>
    internal sealed class SettlerFollower
    {
        internal SettlerFollower(SettlerController settler) { _settler = settler; }

        private readonly SettlerController _settler;
        internal float _followerHealingPauseUntil;
        internal bool _leavingSettlement;

        #region Following

        internal const float WaitReach = 2f;

        /// <summary>How far above the ground a teleported follower is set down.</summary>
        private const float SetDownClearance = 0.35f;

        // Formation rows past the fixed ranks.
        private const int RowWidth = 4;
        private const float ColumnSpacing = 3f;
        private const float RowSpacing = 2.2f;
        private const float FirstOverflowX = -4.5f;
        private const float FirstOverflowY = -7f;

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

        internal long FollowerTargetId
        {
            get
            {
                if (!_settler.Valid)
                {
                    return 0L;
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

        internal FollowerMode CurrentFollowerMode
        {
            get
            {
                if (!_settler.Valid)
                {
                    // With no valid network view the follower reads as returning home, which never
                    // names a target or wait position.
                    return FollowerMode.Returning;
                }
                // The stored value is clamped to 0..2 before the cast, so a value out of range
                // reads as the nearest end rather than an undefined mode.
                return (FollowerMode)Mathf.Clamp(SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerMode, 0, 2);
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
                return (FollowerCombatMode)Mathf.Clamp(SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerCombatMode, 0, 2);
            }
        }

        /// <summary>
        /// Where a waiting follower stands. A wait position further than twice the work radius
        /// from the Frithstone is refused in favour of the stone itself, and the refusal is
        /// logged at most once every 30 seconds for the same position.
        /// </summary>
        internal Vector3 FollowerWaitPosition
        {
            get
            {
                if (!_settler.Valid)
                {
                    return _settler.Position;
                }
                Vector3 wait = SettlerPersistence.Of(_settler._nview.GetZDO()).FollowerWaitPositionOr(_settler.Position);
                float fromHome = Utils.DistanceXZ(wait, _settler.Home);
                // With a work radius of 20, the limit is 40m, so a wait position 45m from the
                // stone is refused.
                float limit = _settler.WorkRadius * 2f;
                if (fromHome <= limit)
                {
                    return wait;
                }
                // The log is gated twice: the same refused spot (within half a metre) is reported
                // only once, and a new spot is reported no sooner than 30 seconds after the last
                // report.
                if (Utils.DistanceXZ(wait, _settler._lastRefusedWaitPosition) > 0.5f &&
                    Time.time >= _settler._nextWaitPositionComplaint)
                {
                    _settler._lastRefusedWaitPosition = wait;
                    _settler._nextWaitPositionComplaint = Time.time + 30f;
                    Diagnostics.Log($"Innangard[follower]: {_settler.PanelName} was told to wait " +
                        $"{fromHome:0}m from its Frithstone, which is past twice the work radius " +
                        $"({limit:0}m); waiting at the stone instead");
                }
                return _settler.Home;
            }
        }

        internal bool FollowerMatchesPlayerPace
        {
            get
            {
                Player pacer = _settler.PacedPlayer;
                return pacer != null && !pacer.IsWalking();
            }
        }

        internal bool FollowerCopiesPlayerRun
        {
            get
            {
                Player pacer = _settler.PacedPlayer;
                return pacer != null && (pacer.IsRunning() || pacer.IsAttached());
            }
        }

        internal bool CanDismiss =>
            !_settler.IsRespawning && _settler._inv != null && _settler._inv.NrOfItems() == 0;

        internal bool CanTransfer =>
            _settler.Valid && !_settler.IsRespawning && _settler.LocalPlayerCanManage;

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

        /// <summary>This follower's slot behind its player, in world space.</summary>
        internal Vector3 FollowerFormationPosition(Player target)
        {
            if (target == null)
            {
                return _settler.Position;
            }
            List<SettlerController> company = Following(target.GetPlayerID());
            int slot = company.IndexOf(_settler);
            // A follower not in the list, for example one that has just stopped following, takes
            // slot 0 instead of causing an index error.
            Vector2 offset = FollowerFormationOffset(slot >= 0 ? slot : 0, company.Count);
            Facing(target, out Vector3 forward, out Vector3 right);
            return target.transform.position + right * offset.x + forward * offset.y;
        }

        internal static int CompanySize(Player target)
        {
            if (target == null)
            {
                return 0;
            }
            return Following(target.GetPlayerID()).Count;
        }

        /// <summary>Every live follower currently following the given player, in a stable order.</summary>
        private static List<SettlerController> Following(long targetId)
        {
            // Every peer builds this list from the same shared state and sorts it the same way, so
            // each follower works out the same slot and two followers are not given the same
            // place.
            return SettlerController.Instances
                .Where(s => s != null &&
                    s.IsValidSettler &&
                    !s.IsRespawning &&
                    s.CurrentRole == SettlerRole.Follower &&
                    s.Follower.CurrentFollowerMode == FollowerMode.Following &&
                    s.Follower.FollowerTargetId == targetId)
                .OrderBy(s => s.PersistentId.GetHashCode())
                .ThenBy(s => s.PanelName)
                .ToList();
        }

        /// <summary>The player's flattened forward and right, falling back to the world axes when degenerate.</summary>
        private static void Facing(Player target, out Vector3 forward, out Vector3 right)
        {
            forward = target.transform.forward;
            right = target.transform.right;
            forward.y = 0f;
            right.y = 0f;
            // A player looking straight up or down has almost no horizontal forward, so the world
            // axes stand in rather than normalising a near-zero vector.
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            right = right.sqrMagnitude > 0.01f ? right.normalized : Vector3.right;
        }

        /// <summary>
        /// A slot's offset from its player: x to the right, y forward (negative is behind).
        /// A lone follower and a pair have their own places, then the fixed ranks, and past
        /// them rows of four spread out further back.
        /// </summary>
        internal static Vector2 FollowerFormationOffset(int slot, int count)
        {
            if (count <= 1)
            {
                return Alone[0];
            }
            if (count == 2)
            {
                // The clamp keeps a slot beyond 1 inside the two-entry pair table.
                return Pair[Mathf.Clamp(slot, 0, 1)];
            }
            if (slot < Ranks.Length)
            {
                // A negative slot is treated as slot 0 so the index stays in range.
                return Ranks[Mathf.Max(slot, 0)];
            }
            // Overflow slots fill rows of four from left to right. For example, slot 11 is
            // overflow 5: column 1 gives x = -4.5 + 3 = -1.5, and row 1 gives y = -7 - 2.2 = -9.2.
            int overflow = slot - Ranks.Length;
            return new Vector2(
                FirstOverflowX + overflow % RowWidth * ColumnSpacing,
                FirstOverflowY - overflow / RowWidth * RowSpacing);
        }

        /// <summary>Carry every follower this peer owns through a dungeon transition with its player.</summary>
        internal static void TeleportFollowersThroughTransition(Player target)
        {
            if (target == null)
            {
                return;
            }
            // Only followers owned by this peer are moved, because a body can be placed only by
            // its owner. Slots are counted among those owned followers only.
            List<SettlerController> owned = Following(target.GetPlayerID())
                .Where(s => s._nview.IsOwner())
                .ToList();
            for (int i = 0; i < owned.Count; i++)
            {
                owned[i].Follower.TeleportFollowerThroughTransition(target, i, owned.Count);
            }
        }

        /// <summary>Carry every living follower this peer owns that was near the portal through it with its player.</summary>
        internal static void TeleportFollowersThroughPortal(Player target, Vector3 origin)
        {
            if (target == null)
            {
                return;
            }
            foreach (SettlerController follower in Following(target.GetPlayerID()).Where(s =>
                s._nview.IsOwner() &&
                s._body != null &&
                !s._body.IsDead() &&
                Utils.DistanceXZ(s.Position, origin) <= 80f))
            {
                follower.Follower.TeleportFollowerNear(target);
                Diagnostics.Log($"Innangard[follower]: {follower.PanelName} came through the portal with {target.GetPlayerName()}");
            }
        }

        /// <summary>
        /// Set the follower down at its formation slot near the player, or on the player's own
        /// position when that slot is under water.
        /// </summary>
        internal void TeleportFollowerNear(Player target)
        {
            if (!_settler.Valid || !_settler._nview.IsOwner() || target == null)
            {
                return;
            }
            Vector3 destination = FollowerFormationPosition(target);
            Vector3 destinationGround = WorkArea.Submerged(destination) ? target.transform.position : destination;
            PlaceFollowerAt(destinationGround + Vector3.up * SetDownClearance);
            Diagnostics.Log($"Innangard[follower]: teleported {_settler.PanelName} near {target.GetPlayerName()}");
        }

        /// <summary>
        /// Carry the follower through a dungeon transition. Its formation offset is squeezed
        /// sideways and turned into a short distance ahead of the player, so it lands close by
        /// rather than behind the entrance. An under-water spot falls back to the player's own
        /// position.
        /// </summary>
        internal void TeleportFollowerThroughTransition(Player target, int slot, int count)
        {
            if (!_settler.Valid || !_settler._nview.IsOwner() || target == null)
            {
                return;
            }
            Vector2 offset = FollowerFormationOffset(slot, count);
            Facing(target, out Vector3 forward, out Vector3 right);
            // The rear depth counts how far a slot lies behind the front rank at -3.2. For the
            // back rank at -5.4, rear = 2.2, so the follower lands 0.9 + 0.66 = 1.56m ahead of the
            // player. Its sideways offset is cut to 35%, so x = 3.4 becomes 1.19.
            float rear = Mathf.Max(0f, -offset.y - 3.2f);
            Vector3 destination = target.transform.position + right * (offset.x * 0.35f) + forward * (0.9f + rear * 0.3f);
            if (WorkArea.Submerged(destination))
            {
                destination = target.transform.position;
            }
            // The small lift above the ground keeps the body from being set down inside the
            // terrain.
            PlaceFollowerAt(destination + Vector3.up * SetDownClearance);
            Diagnostics.Log($"Innangard[follower]: carried {_settler.PanelName} through a dungeon transition " +
                $"with {target.GetPlayerName()}");
        }

        /// <summary>Lay a settler's body down at a destination: both teleport paths share this.</summary>
        internal void PlaceFollowerAt(Vector3 destination)
        {
            // Clear any hostile target first, so a follower is not placed straight back into a fight.
            _settler._ai?.ClearHostileTarget();
            _settler.PlaceBodyAt(destination);
        }

        /// <summary>
        /// Where a follower riding with its player stands on the ship: a little behind the
        /// player along the hull, clamped inside the float collider with a margin, at the
        /// player's height.
        /// </summary>
        internal static Vector3 DeckPosition(Ship ship, Player target)
        {
            Vector3 desired = target.transform.position + Vector3.up * 0.25f;
            BoxCollider floor = ship.m_floatCollider;
            if (floor == null) return desired;
            // The point is taken 1.6m toward the stern from the player, then clamped in the
            // collider's own space so a rotated hull still fits.
            Vector3 forwardAbove = desired - ship.transform.forward * 1.6f;
            Vector3 local = floor.transform.InverseTransformPoint(forwardAbove) - floor.center;
            Vector3 half = floor.size * 0.5f;
            // Both sides keep a 0.6m margin inside the float collider. The clamp inverts if the
            // collider is narrower than 1.2m.
            local.x = Mathf.Clamp(local.x, -half.x + 0.6f, half.x - 0.6f);
            local.z = Mathf.Clamp(local.z, -half.z + 0.6f, half.z - 0.6f);
            Vector3 fit = floor.transform.TransformPoint(local + floor.center);
            // The height is restored afterwards, so only the horizontal position comes from the
            // clamp.
            fit.y = desired.y;
            return fit;
        }

        internal void RequestFollowerReturnHome()
        {
            Player local = Player.m_localPlayer;
            if (!_settler.Valid || local == null || _settler.Role != SettlerRole.Follower) return;
            RequestFollowerCommand(local, FollowerCommand.ReturnHome);
        }

        internal void RequestFollowerCommand(Player player, FollowerCommand command)
        {
            if (!_settler.Valid || player == null || _settler.Role != SettlerRole.Follower) return;
            _settler._nview.InvokeRPC(
                "inn_FollowerCommand",
                player.GetPlayerID(),
                (int)command);
        }

        internal void RequestFollowerCombatMode(FollowerCombatMode mode)
        {
            Player local = Player.m_localPlayer;
            if (!_settler.Valid || local == null || _settler.Role != SettlerRole.Follower) return;
            _settler._nview.InvokeRPC(
                "inn_SetFollowerCombatMode",
                local.GetPlayerID(),
                (int)mode);
        }

        // Send-away. Removal rides the owner RPC, so a non-owner client's click goes out as a
        // request. A resident still carrying anything is refused with a message rather than
        // sent away with its load.
        internal bool RequestDismiss()
        {
            Player local = Player.m_localPlayer;
            if (!_settler.Valid || local == null || _settler.IsRespawning)
            {
                return false;
            }
            if (_settler._inv == null || _settler._inv.NrOfItems() != 0)
            {
                local.Message(MessageHud.MessageType.Center, "$inn_sendaway_still_carrying");
                return false;
            }
            _settler._nview.InvokeRPC("inn_Dismiss", local.GetPlayerID());
            return true;
        }

        // Ask the owner to move this resident to the chosen Frithstone. The owner validates the
        // stone itself; nothing is decided locally.
        internal bool RequestTransfer(ZDOID frithstoneId)
        {
            Player local = Player.m_localPlayer;
            if (!CanTransfer || local == null || frithstoneId == ZDOID.None)
            {
                return false;
            }
            _settler._nview.InvokeRPC("inn_TransferFrithstone", local.GetPlayerID(), frithstoneId);
            return true;
        }

        internal void RPC_FollowerCommand(long sender, long requesterId, int requestedCommand)
        {
            FollowerCommand command = (FollowerCommand)requestedCommand;
            // Only the owner applies the command. Every other peer that receives the broadcast
            // drops it and logs why.
            if (!_settler._nview.IsOwner() ||
                _settler.Role != SettlerRole.Follower ||
                !NetworkRequest.AuthenticatePlayer(sender, requesterId, "follower command"))
            {
                ReportCommand(command, requesterId, "not this peer's to answer, not a follower, or the sender did not authenticate");
                return;
            }
            switch (command)
            {
                case FollowerCommand.FollowMe:
                    Player player = Player.GetPlayer(requesterId);
                    if (player != null)
                    {
                        SetFollowerState(
                            requesterId,
                            player.GetPlayerName(),
                            FollowerMode.Following,
                            _settler.Position);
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
                    // Only the player being followed may make the follower wait. Any other player
                    // is refused.
                    if (FollowerTargetId == requesterId)
                    {
                        SetFollowerState(
                            requesterId,
                            FollowerTargetName,
                            FollowerMode.Waiting,
                            _settler.Position);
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
                            "player, so only that player may tell it to wait");
                    }
                    break;
                case FollowerCommand.ReturnHome:
                    // Either a settlement manager or the followed player may send the follower
                    // home.
                    if (_settler.CanManage(requesterId) || FollowerTargetId == requesterId)
                    {
                        // Returning clears the target and the name, so no stale target survives
                        // the move home.
                        SetFollowerState(
                            0L,
                            string.Empty,
                            FollowerMode.Returning,
                            _settler.Position);
                        _settler.SetStatus("$inn_doing_alongside_going_home");
                        ReportCommand(command, requesterId, "sent home");
                    }
                    else
                    {
                        ReportCommand(command, requesterId, "neither its player nor the settlement's");
                    }
                    break;
                default:
                    ReportCommand(command, requesterId, "not a command this mod knows");
                    break;
            }
        }

        private void ReportCommand(FollowerCommand asked, long requesterId, string outcome)
        {
            Diagnostics.Log($"Innangard[follower]: {_settler.PanelName} was told {asked} by " +
                $"{requesterId} - {outcome}. Mode is now {CurrentFollowerMode}.");
        }

        internal void RPC_SetFollowerCombatMode(long sender, long requesterId, int requestedMode)
        {
            if (!_settler._nview.IsOwner() ||
                _settler.Role != SettlerRole.Follower ||
                !_settler.CanManageRequest(sender, requesterId, "follower combat mode change"))
            {
                return;
            }
            // The requested mode is clamped before storage, so a request out of range becomes the
            // nearest known mode.
            FollowerCombatMode mode = (FollowerCombatMode)Mathf.Clamp(requestedMode, 0, 2);
            SettlerPersistence persist = SettlerPersistence.Of(_settler._nview.GetZDO());
            persist.FollowerCombatMode = (int)mode;
            // Passive has an alert range of 0, so any fight already under way is dropped at once.
            if (mode == FollowerCombatMode.Passive)
            {
                _settler._ai.ClearHostileTarget();
            }
        }

        /// <summary>
        /// One place writes the four following fields, so a mode cannot name a wait position
        /// that belongs to another target. A null player name is stored as the empty name.
        /// A wait position at the world origin is logged with a stack trace, since no
        /// settlement position is expected there.
        /// </summary>
        internal void SetFollowerState(
            long targetId,
            string targetName,
            FollowerMode mode,
            Vector3 waitPosition)
        {
            if (!_settler.Valid || !_settler._nview.IsOwner())
            {
                return;
            }
            // Any vector within 1m of the origin counts as the world origin here. It is only
            // logged, and the value is still written.
            if (waitPosition.sqrMagnitude < 1f)
            {
                Jotunn.Logger.LogWarning(
                    $"Innangard[follower]: {_settler.PanelName} had its wait " +
                    $"position set to {waitPosition} (mode {mode}, target {targetId}), which is " +
                    $"the world origin rather than anywhere in the settlement." +
                    System.Environment.NewLine + System.Environment.StackTrace);
            }
            ZDO zdo = _settler._nview.GetZDO();
            SettlerPersistence persist = SettlerPersistence.Of(zdo);
            persist.FollowerTarget = targetId;
            persist = SettlerPersistence.Of(zdo);
            // A null name is stored as the empty string.
            persist.FollowerTargetName = targetName ?? string.Empty;
            persist = SettlerPersistence.Of(zdo);
            persist.FollowerMode = (int)mode;
            persist = SettlerPersistence.Of(zdo);
            persist.FollowerWaitPosition = waitPosition;
        }

        // A follower is driven by the stock creature AI toward its player. That AI only acts
        // for tamed creatures, so the body is tamed on the way in and untamed again on the
        // way out.
        internal void EnterVanillaFollow(Player target)
        {
            if (!_settler.Valid || _settler._ai == null || target == null)
            {
                return;
            }
            // The tame flag is set only when it is not already set, so an extra network write is
            // avoided on repeat calls.
            if (_settler._body != null && !_settler._body.IsTamed())
            {
                _settler._body.SetTamed(true);
            }
            _settler.Rest.StopSleep();
            _settler.Seats.StopWaitingSit();
            _settler._ai.DriveWithVanillaAI(target.gameObject, FollowerAlertRange);
        }

        internal void LeaveVanillaFollow()
        {
            if (_settler._ai == null)
            {
                return;
            }
            // The AI stops driving first, so it does not act on a body that has just been untamed.
            _settler._ai.StopDrivingWithVanillaAI();
            if (_settler._body != null && _settler._body.IsTamed())
            {
                _settler._body.SetTamed(false);
            }
        }

        internal void RPC_Dismiss(long sender, long requesterId)
        {
            // The carrying check runs again on the owner, because the client's check in
            // RequestDismiss may be out of date.
            if (!_settler._nview.IsOwner() ||
                !_settler.CanManageRequest(sender, requesterId, "resident dismissal") ||
                _settler.IsRespawning ||
                _settler._inv == null ||
                _settler._inv.NrOfItems() != 0)
            {
                return;
            }
            // Work and sleep stop before property is released, so no active job is left holding a
            // freed workstation or bed.
            StopWorkAndSleep();
            ReleaseSettlementProperty();
            Diagnostics.Log($"Innangard[dismiss]: {_settler.PanelName} dismissed by owner {requesterId}");
            Vanish();
        }

        // The wholesale move to another Frithstone. The owner is decided from the stone the
        // player chose, the resident's ties to the old stone (bed, storage, workstation, guard
        // round, farmer markers) are cleared, and the new home is written.
        internal void RPC_TransferFrithstone(long sender, long requesterId, ZDOID frithstoneId)
        {
            if (!_settler._nview.IsOwner() ||
                !_settler.CanManageRequest(sender, requesterId, "resident transfer") ||
                _settler.IsRespawning)
            {
                return;
            }
            // The chosen stone rides the RPC and is validated here. A stone that cannot be
            // resolved is a logged refusal, not a different destination.
            if (!FrithstoneRegistry.TryResolve(frithstoneId, out Vector3 pole, out long stoneOwnerId))
            {
                Diagnostics.Log($"Innangard[transfer]: {_settler.PanelName} has no Frithstone {frithstoneId} to move to");
                return;
            }
            // A stone of a foreign owner is refused unless that owner also holds the resident's
            // current home stone.
            long stoneClaim = FrithstoneRegistry.OwnerAt(_settler.Home);
            // A zero owner on either side skips this check. A foreign stone passes only when its
            // owner also holds the current home stone.
            if (stoneOwnerId != 0L && _settler.OwnerId != 0L && stoneOwnerId != _settler.OwnerId && stoneOwnerId != stoneClaim)
            {
                Diagnostics.Log($"Innangard[transfer]: {_settler.PanelName} refused a move to a stone of " +
                    $"{stoneOwnerId}; resident owner {_settler.OwnerId}, home stone owner {stoneClaim}");
                return;
            }
            Vector3 old = _settler.Home;
            ZDO zdo = _settler._nview.GetZDO();
            // The resident now belongs to the destination stone's owner.
            if (stoneOwnerId != 0)
            {
                SettlerPersistence persist = SettlerPersistence.Of(zdo);
                if (persist.OwnerId != stoneOwnerId)
                {
                    Jotunn.Logger.LogInfo($"Innangard[transfer]: {_settler.PanelName} now belongs to {stoneOwnerId} " +
                        $"(was {SettlerPersistence.Of(zdo).OwnerId})");
                    persist = SettlerPersistence.Of(zdo);
                    persist.OwnerId = stoneOwnerId;
                }
            }
            StopWorkAndSleep();
            _settler.Seats.StopWaitingSit();
            // The bed and the chest belonged to the old stone; a held bed would stay refused
            // to every other settler there.
            _settler.Rest.ReleaseBed();
            _settler.ReleaseWorkstation();
            StorageLink.Clear(zdo);
            SettlerPersistence persist2 = SettlerPersistence.Of(zdo);
            persist2.Workstation = ZDOID.None;
            persist2 = SettlerPersistence.Of(zdo);
            persist2.GuardRoundConfigured = false;
            persist2 = SettlerPersistence.Of(zdo);
            persist2.GuardRound = string.Empty;
            persist2 = SettlerPersistence.Of(zdo);
            persist2.FarmerMarkersConfigured = false;
            persist2 = SettlerPersistence.Of(zdo);
            persist2.FarmerMarkers = string.Empty;
            // Only a follower has its following state reset. Its wait position is set to the new
            // stone, so it does not stay at a spot tied to the old settlement.
            if (_settler.Role == SettlerRole.Follower)
            {
                SetFollowerState(0L, string.Empty, FollowerMode.Returning, pole);
            }
            persist2 = SettlerPersistence.Of(zdo);
            persist2.Home = pole;
            // The cached anchors belong to the old home. Clearing them makes them rebuild around
            // the new stone.
            _settler._anchors = null;
            _settler.PlaceAtNewFrithstone(pole);
            _settler.SetStatus("$inn_doing_new_stone");
            Diagnostics.Log($"Innangard[transfer]: {_settler.PanelName} moved " +
                $"{Vector3.Distance(old, pole):0}m to a new Frithstone");
        }

        #endregion

        #region Leaving the settlement

        // The resident walks out: its owner is told, it leaves its inventory at the
        // Frithstone, releases what it held and vanishes. Runs once.
        internal void LeaveSettlement()
        {
            if (_leavingSettlement)
            {
                return;
            }
            // The flag is set before any work starts, so a second call made during this one, or
            // after it, returns at once.
            _leavingSettlement = true;
            Player owner = Player.GetPlayer(_settler.OwnerId);
            if (owner != null)
            {
                string msg = Localization.instance.Localize("$inn_resident_walked_out");
                owner.Message(MessageHud.MessageType.Center, string.Format(msg, _settler.DisplayName));
            }
            StopWorkAndSleep();
            _settler.Meals.ReleaseMealSeat();
            // The inventory is left at the stone before the body is destroyed, so the items are
            // not lost with it.
            _settler.LeaveInventoryAtFrithstone();
            ReleaseSettlementProperty();
            Jotunn.Logger.LogInfo($"Innangard[needs]: {_settler.PanelName} left the settlement at " +
                $"happiness {_settler.Happiness} (EnableDesertion={InnConfig.EnableDesertion.Value}, " +
                $"machine {ZNet.GetUID()})");
            Vanish();
        }

        private void StopWorkAndSleep()
        {
            _settler._current?.Exit(_settler);
            _settler.Rest.StopSleep();
        }

        private void ReleaseSettlementProperty()
        {
            _settler.ReleaseWorkstation();
            _settler.Rest.ReleaseBed();
            StorageLink.Clear(_settler._nview.GetZDO());
        }

        private void Vanish()
        {
            if (ZNetScene.instance != null)
            {
                // Destroy is skipped when there is no network scene, for example during shutdown.
                ZNetScene.instance.Destroy(_settler.gameObject);
            }
        }

        #endregion
    }
}
