using Innangard;

using UnityEngine;

namespace Innangard.Jobs
{
    // The forager works the hedge: berries, wild herbs, mushrooms - anything
    // that grows, or that grows back - and brings in what the settlement eats
    // or sells. The mechanics live in HarvestJob; this class is the commitment
    // rule. It does not trot off a few metres for one bush - see SetOut.
    internal sealed class ForagerJob : HarvestJob
    {
        /// <summary>
        /// NotDue means the scan had no answer yet, Nothing means a scan found nothing, and Found
        /// means it set _target. Only Nothing starts the clock that ends a round.
        /// </summary>
        private enum Look { NotDue, Nothing, Found }

        public override SettlerRole Role { get { return SettlerRole.Forager; } }

        protected override string LogTag { get { return "forage"; } }

        protected override string CollectStatus { get { return "$inn_doing_collect_forage"; } }

        private const float PickReach = 2.2f;
        private const float PickDuration = 1.1f;
        private const float ApproachStop = 1.2f;

        // A pick is not instant: a forager who reached out and had the berry
        // the same tick would be uncanny. So PickTick walks within reach, faces
        // the bush, holds for the clip, and only then takes the item.
        private ItemDrop _litter;
        private Pickable _target;
        private float _pickReadyAt;
        private float _walkSince;
        private float _walkFrom;

        // A walk to a pickable that never quite arrives is a bad target, not
        // traffic. The patience grows with the walk's own length, with a floor
        // for short walks, so the bar is generous: this ends bad targets, it
        // does not decide them.
        private const float LeastWalkPatience = 60f;

        private const float WalkSecondsPerMetre = 2f;

        public override void Enter(SettlerController s)
        {
            base.Enter(s);
            // _lastPickAt and _cameHomeAt are not reset here, so the round rules in SetOut carry
            // across a change of job.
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
            _game = null;
            _wanderUntil = 0f;
            _lookUntil = 0f;
            _pickReadyAt = 0f;
            _onRound = false;
            _nothingSince = 0f;
            _nextHomeLook = 0f;
        }

        // A round begins only when the walk out is worth it; once begun it
        // keeps going (see SetOut).
        private const float RoundNearEnough = 25f;
        private const int RoundWorthCount = 3;
        private const float RoundLongestWait = 180f;
        private const float RoundStillPicking = 45f;
        private const float RoundClearedAfter = 4f;
        private const float HomeLookInterval = 10f;

        // One expedition at a time covers the ground: going out again sooner
        // only keeps erasing the trail of the one before it.
        private bool _onRound;
        private float _lastPickAt = float.NegativeInfinity;
        private float _cameHomeAt = float.NegativeInfinity;
        private float _nothingSince;
        private float _nextHomeLook;
        private float _nextWaitReport;

        private ItemDrop _game;
        private Vector3 _wanderTo;
        private float _wanderUntil;
        private float _lookUntil;
        private float _nextWanderAt;
        private const float WanderEvery = 240f;
        private const float WanderLeastFromHome = 35f;

        // Loose drops on the ground are picked up when no bush is due.
        // Nearness decides which loose thing it reaches for, just as for a
        // floor pile or a tree to chop.
        private bool PursueLitter(SettlerController s)
        {
            return SeekLooseDrop(s, ref _litter, s.FindNearestLitterDrop, "$inn_status_collect_litter", SettlerWork.TargetKind.Drop);
        }

        private bool PursueStrayGame(SettlerController s)
        {
            return SeekLooseDrop(s, ref _game, s.FindStrayGameDrop, "$inn_doing_collect_game", SettlerWork.TargetKind.Harvest);
        }

        protected override void WorkTick(SettlerController s)
        {
            // Nothing is gathered while every chest is full.
            if (!s.WorthGathering(null))
            {
                _target = null;
                EndRound(s, "every chest is full");
                if (s.DepositableCount() <= 0 || !s.HaulToStorage(null)) { s.IdleForStores(null, delegate(string status) { RestWhenIdle(s, status); }); }
                return;
            }

            Look look = Look.Found;
            // At home and not wandering, a new target is looked for only once every 10 s.
            // Otherwise look stays NotDue, and the clock that ends a round is left untouched.
            if (!IsTargetValid(s)) look = _onRound || _wanderUntil > 0f || Time.time >= _nextHomeLook ? FindTarget(s) : Look.NotDue;
            if (_target != null)
            {
                // Finding one ends a wander: it was walked for reasons no longer
                // true, and standing where it paused until `_wanderUntil` would
                // leave the settler describing where it had been.
                _wanderUntil = 0f;
                _lookUntil = 0f;
                // A round in progress continues; otherwise the walk out has to
                // earn the trip (see SetOut).
                if (!_onRound && !SetOut(s)) { _target = null; _nextHomeLook = Time.time + HomeLookInterval; StayHome(s); return; }
                _nothingSince = 0f;
                PickTick(s);
                return;
            }

            if (look == Look.Nothing && _nothingSince <= 0f) _nothingSince = Time.time;
            // Loose drops come before ending a round, so litter near the last bush is gathered
            // while the round lasts.
            if (PursueLitter(s) || PursueStrayGame(s)) return;

            if (_onRound)
            {
                // Nothing ripe here right now. Linger a little before ending
                // the round.
                if (_nothingSince <= 0f || Time.time - _nothingSince < RoundClearedAfter)
                {
                    s.Hold();
                    s.SetStatus("$inn_doing_foraging");
                    return;
                }

                EndRound(s, "the ground is cleared");
            }

            if (Wander(s)) return;

            StayHome(s);
        }

        // Boredom, but useful: by daylight, now and then, and with nothing
        // carried, the forager walks out to a point in its work area, looks
        // round for a while and comes home if it finds nothing.
        private bool Wander(SettlerController s)
        {
            // After the walk out, it looks round for 8 to 14 s and then gives up on the wander.
            if (_lookUntil > 0f)
            {
                if (Time.time < _lookUntil) { s.Hold(); s.SetStatus("$inn_doing_foraging"); return true; }
                _lookUntil = 0f;
                _wanderUntil = 0f;
                Diagnostics.Log("Innangard[forage]: " + s.PanelName + " found nothing on its walk out; home again");
                return false;
            }

            if (_wanderUntil > 0f)
            {
                // The walk out ends at the deadline or within 3 m of the point, whichever comes
                // first.
                if (Time.time < _wanderUntil && s.DistanceTo(_wanderTo) > 3f)
                {
                    s.GoTo(_wanderTo, 2f, true, SettlerWork.TargetKind.WorkTarget);
                    if (s.Ai.PathBlocked) { _wanderUntil = 0f; return false; }
                    s.SetStatus("$inn_doing_foraging");
                    return true;
                }

                _lookUntil = Time.time + UnityEngine.Random.Range(8f, 14f);
                s.Hold();
                s.SetStatus("$inn_doing_foraging");
                return true;
            }

            // A wander needs daylight and nothing carried, and it must be past the next wander
            // time.
            if (Time.time < _nextWanderAt || !EnvMan.IsDaylight() || s.DepositableCount() > 0) return false;

            // The next wander is scheduled before a point is chosen, so a failure to find a point
            // still waits 180 to 300 s.
            _nextWanderAt = Time.time + UnityEngine.Random.Range(RoundLongestWait, 300f);
            if (!TryPickWanderPoint(s, out _wanderTo)) return false;

            // The deadline is distance / 1.5 + 15 s, with a floor of 30 s. A 60 m walk gets 55 s;
            // a 10 m walk gets the 30 s floor.
            _wanderUntil = Time.time + Mathf.Max(30f, s.DistanceTo(_wanderTo) / 1.5f + 15f);
            Diagnostics.Log("Innangard[forage]: " + s.PanelName + " walks out " + s.DistanceTo(_wanderTo).ToString("0") + "m for a look round, " + Utils.DistanceXZ(_wanderTo, s.Home).ToString("0") + "m from the Frithstone");
            s.Seats.StopWaitingSit();
            s.GoTo(_wanderTo, 2f, true, SettlerWork.TargetKind.WorkTarget);
            s.SetStatus("$inn_doing_foraging");
            return true;
        }

        private static bool TryPickWanderPoint(SettlerController s, out Vector3 point)
        {
            // The settler's own work point first; either way the point must be
            // reachable, dry, outside the village and inside the work area.
            Vector3 desired;
            if (s.TryPickWorkPoint(out desired) && UsableWanderPoint(s, desired, out point)) return true;

            // Otherwise a few random points between the least wander distance
            // and most of the work radius.
            float maximum = Mathf.Max(RoundStillPicking, s.WorkRadius * 0.9f);
            for (int attempt = 0; attempt < 8; attempt++)
            {
                Vector3 desiredFallback = s.Home + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * UnityEngine.Random.Range(WanderLeastFromHome, maximum);
                if (UsableWanderPoint(s, desiredFallback, out point)) return true;
            }

            // On failure the out value is the settler's own position, and callers must check the
            // return value.
            point = s.Position;
            return false;
        }

        private static bool UsableWanderPoint(SettlerController s, Vector3 desired, out Vector3 point)
        {
            point = desired;
            Vector3 found;
            // The navmesh point may sit up to 4 m from the point asked for. The checks after it
            // apply to that snapped point.
            if (!s.Ai.TryFindNavigationPoint(desired, 4f, out found) || WorkArea.Submerged(found)) return false;
            if (s.InsideTheVillage(found) || !s.IsInWorkArea(found)) return false;
            point = found;
            return true;
        }

        private static void StayHome(SettlerController s)
        {
            if (s.DepositableCount() > 0 && s.HaulToStorage("$inn_status_haul_no_forage")) return;
            RestWhenIdle(s, "$inn_doing_no_forage");
        }

        // A round is worth setting out on when the settler is already out, has
        // only just been picking, the nearest is close, enough is ready, or it
        // has waited long enough.
        //
        // Once begun the round continues to idle rather than gathering and stopping:
        // one expedition covers the ground, and sending the settler back out the
        // moment it gets home is what produced settlers visibly yo-yoing between two
        // spots a couple of metres apart.
        private bool SetOut(SettlerController s)
        {
            float distance = s.DistanceTo(_target.transform.position);
            int ready = s.ForageReadyCount;
            // _cameHomeAt starts at negative infinity, so until a round has ended with something
            // carried, homeFor is infinite and the last test always passes.
            float homeFor = UnityEngine.Time.time - _cameHomeAt;

            string why = null;
            // The tests are checked in this order, and the first match is the reason logged.
            if (!s.InSettlementArea(s.Position)) why = "already out";
            else if (UnityEngine.Time.time - _lastPickAt < RoundStillPicking) why = "still picking";
            else if (distance <= RoundNearEnough) why = "the nearest is close";
            else if (ready >= RoundWorthCount) why = "enough is ready";
            else if (homeFor >= RoundLongestWait) why = "it has waited long enough";
            if (why == null)
            {
                // Logging every tick of a long wait would write as much as the
                // picking; once every half-minute says the same thing.
                if (UnityEngine.Time.time >= _nextWaitReport) { _nextWaitReport = UnityEngine.Time.time + 30f; Diagnostics.Log("Innangard[forage]: " + s.PanelName + " waits for more to ripen - " + ready + " ready, nearest " + distance.ToString("0") + "m off, home with a load " + homeFor.ToString("0") + "s ago"); }
                return false;
            }

            _onRound = true;
            _nothingSince = 0f;
            Diagnostics.Log("Innangard[forage]: " + s.PanelName + " sets out on a round - " + why + " (" + ready + " ready, nearest " + distance.ToString("0") + "m off)");
            return true;
        }

        // Logged rather than silent because a forager that stops its round is
        // otherwise undiagnosable from the log.
        private void EndRound(SettlerController s, string why)
        {
            if (!_onRound) return;
            _onRound = false;
            _nothingSince = 0f;
            int carried = s.DepositableCount();
            // Only a round that brings something home restarts the 180 s wait. An empty round
            // leaves the older time in place.
            if (carried > 0) _cameHomeAt = UnityEngine.Time.time;
            Diagnostics.Log("Innangard[forage]: " + s.PanelName + " ends its round - " + why + "; taking " + carried + " thing(s) home");
        }

        private Look FindTarget(SettlerController s)
        {
            // A fresh decision discards the old choice as well: keeping a
            // last-good target would make the cache no-op until it expired.
            if (_target != null) { _target = null; s.ForceForageScan(); }
            Pickable nearest;
            if (!s.TryFindForageTarget(out nearest)) return Look.NotDue;
            if (nearest == null) return Look.Nothing;
            _target = nearest;
            _pickReadyAt = 0f;
            _walkSince = 0f;
            s.Seats.StopWaitingSit();
            s.Hold();
            return Look.Found;
        }

        // Reach, then face, then hold for the pick clip, then take it.
        private void PickTick(SettlerController s)
        {
            Vector3 where = _target.transform.position;

            // Reach is measured in 3-D.
            if (s.DistanceTo3D(where) > PickReach)
            {
                WalkToTarget(s, where);
                return;
            }

            s.Hold();
            s.FaceTowards(where);
            s.SetStatus("$inn_doing_foraging");

            // Start the clip the moment she is in reach. A cue marks when it
            // starts, so she is not silent through the hold.
            if (_pickReadyAt <= 0f)
            {
                _pickReadyAt = Time.time + PickDuration;
                s.Cues.Gesture("a bush");
                return;
            }
            if (Time.time < _pickReadyAt) return;

            if (s.PickHarvest(_target))
            {
                MarkHarvestSite(where);
                _lastPickAt = Time.time;
                s.ForceDropScan();
                // One pick advanced her; the skill moves now rather than later.
                s.GainWorkSkill(1f);
                s.NoteForagePick(_target.transform.position);
                s.Cues.Line(SettlerRole.Forager, "a bush picked");
            }
            else
            {
                Diagnostics.Log("Innangard[forage]: pick refused, blacklisting");
                // A refused pick blacklists the target, so the next scan does not offer it again.
                s.BlacklistForageTarget(_target);
            }

            // The target is cleared whether or not the pick succeeded, and the scan is forced so
            // the next bush is chosen fresh.
            _target = null;
            _pickReadyAt = 0f;
            s.ForceForageScan();
        }

        private void WalkToTarget(SettlerController s, Vector3 where)
        {
            // Arrived on the flat and still out of reach in 3-D: the pickable
            // stands too high to pick from the ground.
            if (s.ArrivedOnTheFlat(where, ApproachStop))
            {
                Diagnostics.Log("Innangard[forage]: pickable out of reach from the ground, blacklisting");
                s.BlacklistForageTarget(_target);
                _target = null;
                s.SetStatus("$inn_doing_no_forage");
                return;
            }

            // A bad target can be reachable enough to sit as _target and still
            // never be walked to - behind water, across a wall, the bush gone by
            // the time we run it down. The settler then re-issues the same trot
            // every tick and the panel reads "moving to forage", which is exactly
            // "it walks to the same place and nothing happens".
            //
            // Progress, not time spent trying: a clear bush far off is a
            // legitimate trot. So we allow for the walk's own length, and give up
            // only when she is still far from it after that much longer.
            if (_walkSince <= 0f)
            {
                _walkSince = Time.time;
                _walkFrom = s.DistanceTo(where);
            }
            else if (Time.time - _walkSince > Mathf.Max(LeastWalkPatience, _walkFrom * WalkSecondsPerMetre))
            {
                Diagnostics.Log("Innangard[forage]: " + s.PanelName + " has walked " + (Time.time - _walkSince).ToString("0") + "s towards a pickable " + _walkFrom.ToString("0.0") + "m off and is still " + s.DistanceTo(where).ToString("0.0") + "m from it; blacklisting");
                s.BlacklistForageTarget(_target);
                _target = null;
                _walkSince = 0f;
                s.SetStatus("$inn_doing_no_forage");
                return;
            }

            // Far targets are run to.
            bool run = s.DistanceTo(where) > 8f;
            s.GoTo(where, ApproachStop, run, SettlerWork.TargetKind.WorkTarget);
            // The clip timer is cleared while walking, so stepping back into reach restarts the
            // full 1.1 s hold.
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
            // The bush must still be active and networked, unpicked, and at a position the AI can
            // navigate to.
            return _target != null
                && _target.gameObject.activeInHierarchy
                && _target.m_nview != null
                && _target.m_nview.IsValid()
                && !_target.GetPicked()
                && SettlerAI.IsPlausibleNavigationTarget(_target.transform.position);
        }
    }
}
