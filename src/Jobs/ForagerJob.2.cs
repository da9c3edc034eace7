/*
 * Drives a forager settler. Each work tick keeps or finds a pickable target, walks to it, and
 * picks it after a short pause. Without a target it collects loose drops, then hauls carried goods
 * to storage, then rests. Targets it cannot reach or cannot pick are blacklisted and a fresh
 * forage scan is forced. The target, the pick timer and the walk clock carry across ticks and are
 * cleared on entering and leaving the job.
 */
using UnityEngine;

namespace Innangard.Jobs;

/// <summary>
/// Pulls up the wild plants near home so the staples keep coming in.
/// </summary>
internal sealed class ForagerJob : HarvestJob
{
    public override SettlerRole Role => SettlerRole.Forager;

    protected override string LogTag => "forage";

    protected override string CollectStatus => "$inn_doing_collect_forage";

    /// <summary>
    /// Picking starts once the settler is within 2.2 m in 3D of the plant.
    /// </summary>
    private const float PickReach = 2.2f;

    private const float PickDuration = 1.1f;

    /// <summary>
    /// Serves both as the walk's stop distance and as the arrival test that decides a plant is out
    /// of reach from the ground.
    /// </summary>
    private const float ApproachStop = 1.2f;

    private ItemDrop _litter;

    private Pickable _target;

    private float _pickReadyAt;

    private float _walkSince;

    private float _walkFrom;

    private const float LeastWalkPatience = 60f;

    /// <summary>
    /// Walk patience is the larger of 60 s and 2 s per metre of the starting distance. A plant 45 m
    /// off allows 90 s, while one 20 m off still gets 60 s.
    /// </summary>
    private const float WalkSecondsPerMetre = 2f;

    public override void Enter(SettlerController s)
    {
        base.Enter(s);
        Reset();
    }

    public override void Exit(SettlerController s)
    {
        base.Exit(s);
        Reset();
    }

    private void Reset()
    {
        _target = null;
        _litter = null;
        _pickReadyAt = 0f;
    }

    private bool PursueLitter(SettlerController s)
    {
        return SeekLooseDrop(s, ref _litter, s.FindNearestLitterDrop, "$inn_status_collect_litter", SettlerWork.TargetKind.Drop);
    }

    protected override void WorkTick(SettlerController s)
    {
        if (!IsTargetValid(s))
        {
            FindTarget(s);
        }

        if (_target != null)
        {
            PickTick(s);
        }
        else if (!PursueLitter(s))
        {
            if (s.DepositableCount() > 0 && s.HaulToStorage("$inn_status_haul_no_forage"))
            {
                return;
            }

            RestWhenIdle(s, "$inn_doing_no_forage");
        }
    }

    private void FindTarget(SettlerController s)
    {
        // An old target that is no longer valid is dropped, and a rescan is forced before
        // searching again.
        if (_target != null)
        {
            _target = null;
            s.ForceForageScan();
        }

        if (!s.TryFindForageTarget(out _target))
        {
            _target = null;
            return;
        }

        // A new target restarts both the pick pause and the walk clock.
        _pickReadyAt = 0f;
        _walkSince = 0f;
        s.Seats.StopWaitingSit();
        s.Hold();
    }

    private void PickTick(SettlerController s)
    {
        Vector3 where = _target.transform.position;
        if (s.DistanceTo3D(where) > PickReach)
        {
            WalkToTarget(s, where);
            return;
        }

        s.Hold();
        s.FaceTowards(where);
        s.SetStatus("$inn_doing_foraging");
        // A zero timer means the pause has not started yet. The first tick in reach arms it, and
        // the pick happens on a later tick at least 1.1 s on.
        if (_pickReadyAt <= 0f)
        {
            _pickReadyAt = Time.time + PickDuration;
            return;
        }

        if (Time.time < _pickReadyAt)
        {
            return;
        }

        // A successful pick forces a drop scan so the items it yields are found for collection.
        if (s.PickHarvest(_target))
        {
            MarkHarvestSite(where);
            s.ForceDropScan();
            s.GainWorkSkill(1f);
        }
        else
        {
            Diagnostics.Log("Innangard[forage]: pick refused, blacklisting");
            s.BlacklistForageTarget(_target);
        }

        _target = null;
        _pickReadyAt = 0f;
        s.ForceForageScan();
    }

    private void WalkToTarget(SettlerController s, Vector3 where)
    {
        // Counting as arrived within 1.2 m while still beyond PickReach in 3D means the plant
        // cannot be reached from the ground.
        if (s.ArrivedOnTheFlat(where, ApproachStop))
        {
            Diagnostics.Log("Innangard[forage]: pickable out of reach from the ground, blacklisting");
            s.BlacklistForageTarget(_target);
            _target = null;
            s.SetStatus("$inn_doing_no_forage");
            return;
        }

        // Clocked from the first leg to the target, not per leg: a settler circling a
        // plant it never reaches re-issues a leg every time and would ride a per-leg
        // patience for ever.
        if (_walkSince <= 0f)
        {
            _walkSince = Time.time;
            _walkFrom = s.DistanceTo(where);
        }
        else if (Time.time - _walkSince > Mathf.Max(LeastWalkPatience, _walkFrom * WalkSecondsPerMetre))
        {
            Diagnostics.Log($"Innangard[forage]: {s.PanelName} has walked {Time.time - _walkSince:0}s towards a pickable "
                + $"{_walkFrom:0.0}m off and is still {s.DistanceTo(where):0.0}m from it; blacklisting");
            s.BlacklistForageTarget(_target);
            _target = null;
            _walkSince = 0f;
            s.SetStatus("$inn_doing_no_forage");
            return;
        }

        // The settler runs when more than 8 m away. Moving clears the pick timer, so the pause
        // starts over on arrival.
        s.GoTo(where, ApproachStop, s.DistanceTo(where) > 8f, SettlerWork.TargetKind.WorkTarget);
        _pickReadyAt = 0f;
        if (s.Ai.PathBlocked)
        {
            Diagnostics.Log("Innangard[forage]: unreachable pickable, blacklisting");
            s.BlacklistForageTarget(_target);
            _target = null;
            _walkSince = 0f;
            s.SetStatus("$inn_doing_no_forage");
            return;
        }

        s.SetStatus("$inn_doing_move_forage");
    }

    private bool IsTargetValid(SettlerController s)
    {
        // A target stays valid only while it is active, networked, unpicked, and at a position the
        // navigation accepts.
        return _target != null
            && _target.gameObject.activeInHierarchy
            && _target.m_nview != null
            && _target.m_nview.IsValid()
            && !_target.GetPicked()
            && SettlerAI.IsPlausibleNavigationTarget(_target.transform.position);
    }
}
