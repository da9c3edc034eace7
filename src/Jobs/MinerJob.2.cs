using System;
using BepInEx.Configuration;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// <para>
    /// Mines rock and ore nodes within the work area and carries the ore back.  Same shape
    /// as the woodcutter (<see cref="LumberjackJob"/>):
    /// </para>
    /// <list type="bullet">
    /// <item>Without a usable pickaxe he hands in broken gear or repairs it at the nearest
    /// crafting station, and otherwise rests.</item>
    /// <item>Loose ore on the ground is picked up before a new node is sought.</item>
    /// <item>A full inventory is hauled to storage first; with no node to mine, whatever he
    /// carries is hauled early.</item>
    /// </list>
    /// </summary>
    internal sealed class MinerJob : ISettlerJob
    {
        public SettlerRole Role { get { return SettlerRole.Miner; } }

        // Consecutive swings that did no damage before the settler gives up on a target.
        // Each failed swing is followed by a manual hit (ApplyManualPick).
        private const int MaxIneffectiveSwings = 3;

        /// <summary>Max distance to the target to count as in swing range.</summary>
        private const float SwingReach = 3.5f;

        // ClosestPoint shifts with the settler's own position: hold the approach
        // until the node has moved.
        private const float AimHoldTolerance = 0.5f;

        /// <summary>
        /// Null when there is no node. FindTarget fills it and AbandonTarget empties it.
        /// </summary>
        private MineTarget _target;
        private ItemDrop _dropTarget;
        /// <summary>
        /// True from a swing until it is judged at the next tick that can swing.
        /// </summary>
        private bool _swingPending;
        /// <summary>
        /// Node health read just before the swing. A drop of more than 0.01 counts as damage.
        /// </summary>
        private float _healthBeforeSwing;
        private int _ineffectiveSwings;
        /// <summary>
        /// Zero means no repair dwell is running. _repairGiveUpUntil pauses repairs after an
        /// unreachable station.
        /// </summary>
        private float _repairReadyAt;
        private float _repairGiveUpUntil;
        private Vector3? _approachAim;
        private Vector3 _approachAimTargetCenter;

        // How close the settler has to be to a crafting station to use it.
        private const float StationReach = 2.5f;
        /// <summary>
        /// Seconds at the station before the repair.
        /// </summary>
        private const float RepairPause = 2.5f;
        private const float StationRetryDelay = 3f;

        /// <summary>
        /// The approach aim and repair timers are not reset here or in Exit.
        /// </summary>
        public void Enter(SettlerController s)
        {
            // Switching away from mining must not strand a half found target.
            _target = null;
            _dropTarget = null;
            _swingPending = false;
            _ineffectiveSwings = 0;
        }

        public void Exit(SettlerController s)
        {
            _target = null;
            _dropTarget = null;
            _swingPending = false;
            s.Seats.StopWaitingSit();
        }

        public void Tick(SettlerController s)
        {
            var pick = s.FindPickaxe();
            if (pick == null)
            {
                _target = null;
                _dropTarget = null;

                // A broken pickaxe is handed in or mended at a station; otherwise he rests.
                if (s.HasBrokenTool() && (s.HandInBrokenGear() || RepairTick(s)))
                {
                    return;
                }
                HarvestJob.RestWhenIdle(s, "$inn_doing_need_pick");
                return;
            }

            s.EquipTool(pick);

            // Runs every tick before the haul check, so ore picked up here counts towards a full
            // load.
            s.CollectNearbyOre();

            if (s.ShouldHaulNow())
            {
                _dropTarget = null;
                // _target is not cleared: the next trip comes straight back to it.
                if (!s.HaulToStorage())
                {
                    HarvestJob.RestWhenIdle(s, "$inn_doing_carrying_all_it_can");
                }
                return;
            }

            // Loose ore comes before new rock.
            if (SeekDrops(s))
            {
                return;
            }

            // An invalid target includes one that has left the work area. FindTarget drops it
            // before searching.
            if (!IsTargetValid(s))
            {
                FindTarget(s, pick);
            }

            if (_target == null)
            {
                // Nothing to mine: take what he carries to storage instead, if anything.
                if (s.DepositableCount() <= 0 || !s.HaulToStorage("$inn_status_haul_no_vein"))
                {
                    // The status tells apart no rock at all from rock the current pickaxe cannot
                    // break.
                    HarvestJob.RestWhenIdle(s, s.LastMineTierBlocked
                        ? "$inn_doing_need_better_pick"
                        : "$inn_doing_no_rock");
                }
                return;
            }

            MineTick(s, pick);
        }

        /// <summary>
        /// Picks a node through TryFindMineTarget, dropping the previous one first.
        /// </summary>
        private void FindTarget(SettlerController s, ItemDrop.ItemData pick)
        {
            // The rescans are forced only when a target was actually held, so the drops it left
            // and the next node are looked for straight away.
            if (_target != null)
            {
                _target = null;
                s.ForceDropScan();
                s.ForceMineScan();
            }
            // TryFindMineTarget writes _target directly through the out parameter.
            if (!s.TryFindMineTarget(pick, out _target))
            {
                _target = null;
                return;
            }

            _swingPending = false;
            _ineffectiveSwings = 0;
            s.Seats.StopWaitingSit();
            s.Hold();  // plant feet for the swing
        }

        /// <summary>
        /// Picks loose ore up from the ground.  Returns false when there is none.
        /// </summary>
        private bool SeekDrops(SettlerController s)
        {
            return HarvestJob.SeekDrop(
                s,
                ref _dropTarget,
                s.FindNearestOreDrop,
                "mine",
                "ore drop",
                "$inn_doing_collect_ore",
                SettlerWork.TargetKind.Drop);
        }

        /// <summary>One step of the mine loop: walk to the node, and swing when in range.</summary>
        private void MineTick(SettlerController s, ItemDrop.ItemData pick)
        {
            Vector3 aim = _target.ClosestPoint(s.Position);
            float dist = s.DistanceTo(aim);
            bool inRange = dist <= SwingReach;
            // Stopping at 2.3 is inside SwingReach 3.5, so the walk ends within range.
            s.GoTo(ApproachAim(inRange, aim), 2.3f, run: !inRange, kind: SettlerWork.TargetKind.WorkTarget, file: "/src/Innangard.Jobs/MinerJob.cs", method: "MineTick");

            if (!inRange)
            {
                if (s.Ai.PathBlocked)
                {
                    Diagnostics.Log("Innangard[mine]: unreachable target (dist=" + dist.ToString("0.0") + "), blacklisting");
                    AbandonTarget(s);
                    s.SetStatus("$inn_doing_no_rock");
                    return;
                }
                s.SetStatus("$inn_doing_move_rock");
                return;
            }

            if (s.CanSwing() && !s.Char.InAttack())
            {
                // If the previous swing did no damage, apply a manual hit and count it;
                // too many in a row and the target is given up on.
                if (_swingPending)
                {
                    // A swing counts as ineffective whenever the health shows no drop beyond 0.01.
                    // The manual hit's own result is not checked before the count rises.
                    if (_target.ReadHealth() >= _healthBeforeSwing - 0.01f)
                    {
                        s.ApplyManualPick(_target, pick, aim);
                        _ineffectiveSwings++;
                        // Three ineffective swings in a row and the node is blacklisted.
                        if (_ineffectiveSwings >= MaxIneffectiveSwings)
                        {
                            Diagnostics.Log("Innangard[mine]: target takes no damage (tier/protection), blacklisting");
                            AbandonTarget(s);
                            s.SetStatus("$inn_doing_need_better_pick");
                            return;
                        }
                    }
                    else
                    {
                        _ineffectiveSwings = 0;
                    }
                    _swingPending = false;
                }

                _healthBeforeSwing = _target.ReadHealth();
                s.FaceAndSwing(aim, false);
                // Durability is spent for every swing started.
                s.SpendDurability(pick);
                _swingPending = true;
                Diagnostics.Log("Innangard[mine]: swing " + (_target.IsVein ? "VEIN" : "boulder") + " " +
                    "dist=" + dist.ToString("0.0") + " hp=" + _healthBeforeSwing.ToString("0.0"));
            }
            s.SetStatus("$inn_doing_mining");
        }

        // Tool upkeep

        /// <summary>
        /// Walks to the nearest crafting station and repairs his tools there.  Returns true
        /// while walking there or repairing, and false when there is no station or it cannot
        /// be reached; an unreachable station pauses repairs for a few seconds.
        /// </summary>
        private bool RepairTick(SettlerController s)
        {
            if (Time.time < _repairGiveUpUntil)
            {
                return false;
            }

            CraftingStation station = s.FindNearestCraftingStation();
            if (station == null)
            {
                return false;
            }

            if (!s.CanReachStation(station.gameObject, StationReach))
            {
                s.ApproachStation(station.gameObject, StationReach, true);
                if (s.Ai.PathBlocked)
                {
                    s.StationOutOfReach(station);
                    _repairGiveUpUntil = Time.time + StationRetryDelay;
                    return false;
                }
                // Any dwell is reset while walking, so it starts fresh on arrival.
                _repairReadyAt = 0f;
                s.SetStatus("$inn_doing_repair");
                return true;
            }

            s.Hold();
            // The first tick at the station starts the dwell, and the repair comes at or after
            // RepairPause. Arriving at 50 gives a repair at 52.5 or later.
            if (_repairReadyAt <= 0f)
            {
                _repairReadyAt = Time.time + RepairPause;
            }
            else if (Time.time >= _repairReadyAt)
            {
                s.RepairAllTools(station);
                _repairReadyAt = 0f;
            }
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        // Aiming

        /// <summary>
        /// Holds the approach point while walking, and takes it again only once the node
        /// has moved.  In range the live aim is returned.
        /// </summary>
        private Vector3 ApproachAim(bool inRange, Vector3 aim)
        {
            if (inRange)
            {
                _approachAim = null;
                return aim;
            }
            // A node centre that moved 0.6 gives a new aim; one that moved 0.4 keeps the held one.
            if (_approachAim == null
                || Vector3.Distance(_approachAimTargetCenter, _target.Center) > AimHoldTolerance)
            {
                _approachAim = aim;
                _approachAimTargetCenter = _target.Center;
            }
            return _approachAim.Value;
        }

        // Giving up on a target: the target and the approach aim go together.
        private void AbandonTarget(SettlerController s)
        {
            s.BlacklistMineTarget(_target);
            _target = null;
            _approachAim = null;
            _swingPending = false;
            _ineffectiveSwings = 0;
        }

        private bool IsTargetValid(SettlerController s)
        {
            // IsInWorkArea is called without the extra 12 the woodcutter passes for a held tree.
            return _target != null && _target.IsValid() && s.IsInWorkArea(_target.Center);
        }
    }
}
