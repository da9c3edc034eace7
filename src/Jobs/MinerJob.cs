using System;


using UnityEngine;

namespace Innangard.Jobs;

/// <summary>
/// Mining rock: the pickaxe counterpart of LumberjackJob. A swing is judged on a later free beat,
/// and a part that cannot be reached or damaged is set aside or the rock is abandoned.
/// </summary>
internal sealed class MinerJob : ISettlerJob
{
    public SettlerRole Role => SettlerRole.Miner;

    /// <summary>After this many attacks land with the part's health unmoved, the
    /// settler is hitting a part its pickaxe cannot crack: give the part up.</summary>
    private const int MaxIneffectiveSwings = 3;
    /// <summary>
    /// Measured to the closest point of the target, not its centre.
    /// </summary>
    private const float SwingReach = 3.5f;
    /// <summary>How far the target's centre may move before the approach aim is renewed.</summary>
    private const float AimHoldTolerance = 0.5f;
    /// <summary>How close the settler must stand to a workbench or forge to repair there.</summary>
    private const float StationReach = 2.5f;
    /// <summary>
    /// How long the settler stands at the station before tools are repaired.
    /// </summary>
    private const float RepairPause = 2.5f;
    /// <summary>How long a station is left alone once one was found out of reach.</summary>
    private const float StationRetryDelay = 3f;
    private MineTarget _target;
    /// <summary>Which rock the settler was working when it stopped, so it can be
    /// taken up again.</summary>
    private int _resumeRock;
    /// <summary>
    /// Parts set aside on the current rock; reset whenever a new target is taken.
    /// </summary>
    private int _partsGivenUp;
    private ItemDrop _dropTarget;
    /// <summary>A swing is launched one beat and judged a later one, once its hit has landed.</summary>
    private bool _swingPending;
    /// <summary>The part's health when that swing was launched.</summary>
    private float _healthBeforeSwing;
    /// <summary>Swings that did not move the part's health, in a row.</summary>
    private int _ineffectiveSwings;

    /// <summary>The game time at which the repair at the station is done.</summary>
    private float _repairReadyAt;

    /// <summary>
    /// Until this time, RepairTick reports false without searching for a station.
    /// </summary>
    private float _repairGiveUpUntil;

    /// <summary>Throttle for the "no pickaxe" explanation (every 30s).</summary>
    private float _nextWhyReport;

    /// <summary>The point walked to while out of range, held while the target
    /// stays where it was.</summary>
    private Vector3? _approachAim;
    private Vector3 _approachAimTargetCenter;

    /// <summary>
    /// A passed-over vein part is set aside for 60 s; with at most 4 set aside, the fifth give-up
    /// abandons the rock.
    /// </summary>
    private const float PartSetAside = 60f;
    private const int MostPartsGivenUp = 4;

    public void Enter(SettlerController s)
    {
        _target = null;
        _resumeRock = 0;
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
        // Sharpest PICKAXE the pack holds, not the first item that says it mines.
        ItemDrop.ItemData pick = s.FindPickaxe();
        if (pick == null)
        {
            _target = null;
            _dropTarget = null;
            // Broken implement: hand it in or repair it rather than stand idle.
            if (!s.HasBrokenTool() || (!s.HandInBrokenGear() && !RepairTick(s)))
            {
                HarvestJob.RestWhenIdle(s, "$inn_doing_need_pick");
                s.TellNearbyPlayer("$inn_line_need_tool_", 1);
                // Only the log line is held to once every 30 s; the status and the spoken line are
                // issued on every beat without a pickaxe.
                if (UnityEngine.Time.time >= _nextWhyReport)
                {
                    _nextWhyReport = UnityEngine.Time.time + 30f;
                    Diagnostics.Log($"Innangard[mine]: {s.PanelName} has no pickaxe it can "
                        + $"use - none in its pack (broken one held={s.HasBrokenTool()}); the "
                        + "settlement's chests are looked through for one every 45s");
                }
            }
            return;
        }
        s.EquipTool(pick);

        // Pick up ore lying nearby before mining.
        s.CollectNearbyOre();

        // A full pack is the only thing that interrupts mining.
        if (s.ShouldHaulNow())
        {
            _dropTarget = null;
            if (!s.HaulToStorage())
            {
                // Tells a missing chest apart from a chest that will not take more, for the status
                // and the log.
                bool noChest = s.ResolveDepositStorage() == null;
                HarvestJob.RestWhenIdle(s, noChest ? "$inn_doing_no_chest"
                    : "$inn_doing_carrying_all_it_can");
                if (noChest && UnityEngine.Time.time >= _nextWhyReport)
                {
                    _nextWhyReport = UnityEngine.Time.time + 30f;
                    Diagnostics.Log($"Innangard[mine]: {s.PanelName} has a full pack and the settlement has no chest that will take it");
                }
            }
            return;
        }

        // Drops before rock, same principle as the lumberjack: ore that is
        // already lying there is free.
        if (SeekDrops(s))
        {
            return;
        }

        // No order for ORE: stop before the pick swings, otherwise the pick
        // outruns the order.
        if (!s.WorthGathering())
        {
            if (_target != null && _target.IsValid())
            {
                // The rock is remembered so it can be taken up again when ore is wanted once more.
                _resumeRock = _target.InstanceId;
            }
            _target = null;
            // Holding ore: still take it to the store, and loiter only when the
            // store is closed or there is nothing left to carry.
            if (s.DepositableCount() > 0 && s.HaulToStorage())
            {
                return;
            }
            // Passes no item name, unlike the wood case.
            s.IdleForStores(null, status => HarvestJob.RestWhenIdle(s, status));
            return;
        }

        if (!IsTargetValid(s))
        {
            FindTarget(s, pick);
        }

        if (_target == null)
        {
            if (s.DepositableCount() <= 0
                || !s.HaulToStorage("$inn_status_haul_no_vein"))
            {
                HarvestJob.RestWhenIdle(s, s.LastMineTierBlocked
                    ? "$inn_doing_need_better_pick"
                    : "$inn_doing_no_rock");
                s.TellNearbyPlayer(s.LastMineTierBlocked ? "$inn_line_harder_rock_" : "$inn_line_no_rock_", 1);
            }
            return;
        }
        MineTick(s, pick);
    }

    /// <summary>
    /// Finds the next rock to mine, preferring the one the settler was
    /// working before.
    /// </summary>
    private void FindTarget(SettlerController s, ItemDrop.ItemData pick)
    {
        // A target still held here is no longer valid or has left the work area; it is treated as
        // worked out, so its resume memory is cleared.
        if (_target != null)
        {
            _target = null;
            s.Cues.Line(SettlerRole.Miner, "a rock worked out");

            // This rock is done: forget it and force the next scan.
            _resumeRock = 0;
            s.ForceDropScan();
            s.ForceMineScan();
        }
        // _resumeRock is passed in so the rock worked before is preferred.
        bool foundNew = s.TryFindMineTarget(pick, out _target, _resumeRock);
        if (!foundNew)
        {
            _target = null;
            return;
        }

        // Only clear the resume memory when it was not the rock we found.
        if (_target == null || _target.InstanceId != _resumeRock)
        {
            _resumeRock = 0;
        }
        _swingPending = false;
        _ineffectiveSwings = 0;
        _partsGivenUp = 0;
        s.Seats.StopWaitingSit();
        s.Hold();
    }

    /// <summary>Ore lying on the ground is walked to and picked up before
    /// anything else is worked.</summary>
    private bool SeekDrops(SettlerController s)
    {
        return HarvestJob.SeekDrop(s, ref _dropTarget, s.FindNearestOreDrop,
            "mine", "ore drop", "$inn_doing_collect_ore",
            SettlerWork.TargetKind.Drop);
    }

    private void MineTick(SettlerController s, ItemDrop.ItemData pick)
    {
        Vector3 aim = _target.ClosestPoint(s.Position);
        float dist = s.DistanceTo(aim);
        bool inRange = dist <= SwingReach;

        // Arrival at 2.3 is inside SwingReach (3.5), so the settler stops already in range.
        s.GoTo(ApproachAim(inRange, aim), stopDistance: 2.3f, run: !inRange,
            kind: SettlerWork.TargetKind.WorkTarget);

        if (!inRange)
        {
            // Unreachable: give up this part, and the rock with it when no
            // other part is left to try.
            if (s.Ai.PathBlocked)
            {
                bool gaveUp = GiveUpPart(s);
                Diagnostics.Log($"Innangard[mine]: {s.PanelName} unreachable part (dist={dist:0.0}, "
                    + $"{s.Ai.PathBlockedWhy}), " + (gaveUp ? "leaving the rock" : "going round it"));
                if (gaveUp)
                {
                    s.SetStatus("$inn_doing_no_rock");
                    return;
                }
            }
            else
            {
                s.SetStatus("$inn_doing_move_rock");
            }
            return;
        }

        // Swing only while actually free to attack.
        if (s.CanSwing() && !s.Char.InAttack())
        {
            // Judge the swing launched earlier: if the part's health did NOT
            // move, apply the hit directly and count the miss.
            if (_swingPending)
            {
                // Same 0.01 margin as the lumberjack: a drop of 0.01 or less counts as a miss and
                // is followed by a manual hit.
                if (_target.ReadHealth() >= _healthBeforeSwing - 0.01f)
                {
                    s.ApplyManualPick(_target, pick, aim);
                    _ineffectiveSwings++;
                    if (_ineffectiveSwings >= MaxIneffectiveSwings)
                    {
                        // GiveUpPart has already cleared the pending swing, so returning here
                        // launches nothing this beat.
                        bool gaveUp = GiveUpPart(s);
                        Diagnostics.Log("Innangard[mine]: part takes no damage (tier/protection), "
                            + (gaveUp ? "leaving the rock" : "going round it"));
                        if (gaveUp)
                        {
                            s.SetStatus("$inn_doing_need_better_pick");
                        }
                        return;
                    }
                }
                else
                {
                    // Any real damage breaks the run of misses.
                    _ineffectiveSwings = 0;
                }
                _swingPending = false;
            }
            _healthBeforeSwing = _target.ReadHealth();
            s.FaceAndSwing(aim, false);
            // Durability is spent on every launched swing.
            s.SpendDurability(pick);
            _swingPending = true;
            Diagnostics.Log($"Innangard[mine]: swing {(_target.IsVein ? "VEIN" : "boulder")} "
                + $"dist={dist:0.0} hp={_healthBeforeSwing:0.0}");
        }
        s.SetStatus("$inn_doing_mining");
    }

    /// <summary>True when the repair is this tick's work (walking to or repairing
    /// at the station); false when there is no reachable one.</summary>
    private bool RepairTick(SettlerController s)
    {
        if (UnityEngine.Time.time < _repairGiveUpUntil)
        {
            return false;
        }
        CraftingStation station = s.FindNearestCraftingStation();
        if (station == null)
        {
            return false;
        }
        _ = station.transform.position;
        if (!s.CanReachStation(station.gameObject, StationReach))
        {
            s.ApproachStation(station.gameObject, StationReach, run: true);
            if (s.Ai.PathBlocked)
            {
                s.StationOutOfReach(station);
                _repairGiveUpUntil = UnityEngine.Time.time + StationRetryDelay;
                return false;
            }
            // Resetting while walking makes the dwell start only once the settler stands at the
            // station.
            _repairReadyAt = 0f;
            s.SetStatus("$inn_doing_repair");
            return true;
        }

        s.Hold();
        // First beat at the station sets the deadline; the repair lands on the first beat at or
        // after it, 2.5 s later.
        if (_repairReadyAt <= 0f)
        {
            _repairReadyAt = UnityEngine.Time.time + RepairPause;
        }
        else if (UnityEngine.Time.time >= _repairReadyAt)
        {
            s.RepairAllTools(station);
            _repairReadyAt = 0f;
        }
        s.SetStatus("$inn_doing_repair");
        return true;
    }
    private UnityEngine.Vector3 ApproachAim(bool inRange, UnityEngine.Vector3 aim)
    {
        if (inRange)
        {
            _approachAim = null;
            return aim;
        }
        if (_approachAim == null || UnityEngine.Vector3.Distance(_approachAimTargetCenter,
            _target.Center) > AimHoldTolerance)
        {
            _approachAim = aim;
            _approachAimTargetCenter = _target.Center;
        }
        return _approachAim.Value;
    }

    /// <summary>One part is out of reach or taking no damage.  On a vein the
    /// part is set aside and the next part of the same vein is taken, up to
    /// <see cref="MostPartsGivenUp"/> times; otherwise the whole rock is
    /// abandoned.  True when the rock was abandoned.</summary>
    private bool GiveUpPart(SettlerController s)
    {
        _approachAim = null;
        _swingPending = false;
        _ineffectiveSwings = 0;
        _partsGivenUp++;

        // Short-circuit order: boulders and rocks past the limit never call PassOverSelectedPart;
        // a vein is kept only when that call succeeds.
        if (_target.IsVein && _partsGivenUp <= MostPartsGivenUp
            && _target.PassOverSelectedPart(PartSetAside))
        {
            return false;   // the next part of the vein gets walked to
        }

        AbandonTarget(s);
        return true;
    }
    private void AbandonTarget(SettlerController s)
    {
        // Blacklist it so the same bad candidate is not picked again on the
        // next idle beat.
        s.BlacklistMineTarget(_target);
        _resumeRock = 0;
        _target = null;
        _approachAim = null;
        _swingPending = false;
        _ineffectiveSwings = 0;
    }

    private bool IsTargetValid(SettlerController s)
    {
        // No edge allowance here, unlike the lumberjack's 12-unit margin for trees.
        return _target != null
            && _target.IsValid()
            && s.IsInWorkArea(_target.Center);
    }
}
