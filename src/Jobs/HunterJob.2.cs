using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Finds prey, stalks and fights it, then gathers what fell at the kill site
    /// before going after the next one. The fight is not interrupted by drop
    /// collection; once the kill is cleared the hunter collects loose game, hauls
    /// when it should, ranges for more prey, or rests.
    /// </summary>
    internal sealed class HunterJob : HarvestJob
    {
		/// <summary>
		/// Breaks off below 45% health and takes up the hunt again only at 80%.
		/// </summary>
		private const float RetreatHealth = 0.45f;
		private const float ResumeHealth = 0.8f;

		// Stalk rather than charge.
		private const float StalkDistance = 22f;

        // After a kill, collect before going after the next target.
        private const float CollectGrace = 15f;

        /// <summary>
        /// The "nothing to stalk" line is logged at most once per 20 s.
        /// </summary>
        private const float EmptyReportInterval = 20f;

        // Ranging walks to a picked work point while no prey is in sight.
        private const float RangingHold = 30f;
        private const float RangingArrival = 3f;
        // Beyond this distance the walk to the ranging point is a run.
        private const float RangingRunDistance = 12f;

        private Character _prey;
        private BaseAI _preyAi;
        private Vector3 _preyLastSeen;
        private ItemDrop _game;
        /// <summary>
        /// True from Commit until Release; Observe only follows prey while this is set.
        /// </summary>
        private bool _committed;
        private bool _recovering;
        private bool _stalking;
        private float _collectUntil;

        // Where the last kill fell, whether the hunter has reached it, and when it next looks for a body there.
        private Vector3 _killSite;
        private bool _besideKill;
        private float _nextCarcassLook;
        /// <summary>Nothing having fallen where this hunter saw his quarry die, for this long, finds none.</summary>
        private const float CarcassClearedAfter = 2.5f;
        /// <summary>How close to the kill is close enough to have stopped walking to it.</summary>
        private const float KillSiteReach = 3f;
        /// <summary>Extra time on top of the collection window for the walk to the kill.</summary>
        private const float WalkToKillAllowance = 20f;
        /// <summary>How far from a spot a fallen body still counts as lying there.</summary>
        private const float FellWithin = 15f;

        private const float CarcassLookSeconds = 3f;
        /// <summary>
        /// Infinity means no time is recorded: the subtractions against it stay negative until a
        /// real time is set.
        /// </summary>
        private float _carcassGoneAt = float.PositiveInfinity;

        /// <summary>When the hunter lost track of its quarry without finding a body.</summary>
        private float _quarryGoneAt = float.PositiveInfinity;
        private float _nextEmptyReport;

        /// <summary>
        /// An open spot to walk to while ranging, and how long the walk lasts before
        /// a new spot is picked.
        /// </summary>
        private Vector3 _rangePoint;
        private float _rangeUntil;

        public override SettlerRole Role => SettlerRole.Hunter;
        protected override string LogTag => "hunt";
        protected override string CollectStatus => "$inn_doing_collect_game";

        public override void Enter(SettlerController s)
        {
            base.Enter(s);
            Release();
            _recovering = false;
        }

        public override void Exit(SettlerController s)
        {
            base.Exit(s);
            Release();
            _recovering = false;
        }

        /// <summary>
        /// While a hostile target is held, the base tick goes straight to WorkTick.
        /// </summary>
        protected override bool Interruptible(SettlerController s)
        {
            // Hold the fight, but let drops wait until it has been broken off.
            return !s.Ai.HasHostileTarget();
        }

        protected override void Observe(SettlerController s)
        {
            if (!_committed)
            {
                return;
            }
            // Quarry still alive: only its last position is kept up to date.
            if (_prey != null && !_prey.IsDead())
            {
                _preyLastSeen = _prey.transform.position;
                return;
            }

            // A dead quarry whose object still exists is taken at its own position.
            var at = _prey != null ? _prey.transform.position : _preyLastSeen;
            if (_prey == null)
            {
                // Lost track of it: look for a body near where it was last seen.
                if (TryFindFallen(_preyLastSeen, out var fallen))
                {
                    at = fallen;
                }
                else
                {
                    if (float.IsPositiveInfinity(_quarryGoneAt))
                    {
                        _quarryGoneAt = Time.time;
                    }
                    // Give a body a few seconds to turn up before letting the quarry go.
                    if (Time.time - _quarryGoneAt < 3f)
                    {
                        return;
                    }
                    Diagnostics.Log($"Innangard[hunt]: {s.PanelName} lost its quarry at {at.x:0}/{at.z:0} " +
                        "without a kill - nothing fell there; letting it go");
                    _quarryGoneAt = float.PositiveInfinity;
                    Release();
                    s.ForcePreyScan();
                    return;
                }
            }
            _quarryGoneAt = float.PositiveInfinity;
            Diagnostics.Log($"Innangard[hunt]: {s.PanelName} brought it down, collecting at {at.x:0}/{at.z:0}");
            MarkHarvestSite(at);
            _killSite = at;
            _besideKill = false;
            // The window covers the walk to the kill; on arrival it is reset to CollectGrace
            // alone.
            _collectUntil = Time.time + CollectGrace + WalkToKillAllowance;
            Release();
            s.ForceDropScan();
            s.ForcePreyScan();
        }

        protected override void WorkTick(SettlerController s)
        {
            // KeepFighting comes first, so a wounded hunter rests before any weapon or prey check.
            if (!KeepFighting(s))
            {
                return;
            }
            // No usable weapon: try to restock ammunition, or rest and say what is missing.
            if (s.FindWeapon() == null)
            {
                Release();
                if (!s.TryRestockAmmo())
                {
                    RestWhenIdle(s, s.HasBowWithoutAmmo() ? "$inn_doing_need_arrows" : "$inn_doing_need_weapon");
                }
                return;
            }
            // Between hunts, restock ammunition before taking up a new quarry.
            if (!_committed && !s.Ai.HasHostileTarget())
            {
                if (s.TryRestockAmmo())
                {
                    return;
                }
            }

            // Called again after EngagePrey, since _stalking is reset on every call.
            MaintainStalk(s);
            if (s.Ai.HasHostileTarget())
            {
                s.SetStatus(_stalking ? "$inn_doing_stalking" : "$inn_doing_hunting");
                return;
            }

            if (!IsPreyValid(s) && Time.time >= _collectUntil)
            {
                FindPrey(s);
            }

            if (_prey != null)
            {
                s.Ai.EngagePrey(_prey);
                MaintainStalk(s);
                s.SetStatus(_stalking ? "$inn_doing_stalking" : "$inn_doing_hunting");
                return;
            }

            if (Time.time < _collectUntil)
            {
                // Keep gathering what the hunt has brought to ground.
                if (PursueGame(s))
                {
                    return;
                }
                // Nothing fallen to walk over: go to the kill itself, and stay until nothing lies there any more.
                if (!_besideKill)
                {
                    // A couple of metres off counts as there.
                    if (s.DistanceTo(_killSite) > KillSiteReach)
                    {
                        s.GoTo(_killSite, 1.5f, s.DistanceTo(_killSite) > RunIfFurtherThan, SettlerWork.TargetKind.Harvest);
                        // A blocked path counts as arriving, so the clearing check below still
                        // runs.
                        if (!s.Ai.PathBlocked)
                        {
                            s.SetStatus("$inn_doing_collect_game");
                            return;
                        }
                    }
                    _besideKill = true;
                    // Arriving gets its own collection window.
                    _collectUntil = Time.time + CollectGrace;
                    _carcassGoneAt = float.PositiveInfinity;
                    _nextCarcassLook = 0f;
                }
                // Scanning every ragdoll is costly, so the check runs at most once a second.
                if (Time.time >= _nextCarcassLook)
                {
                    _nextCarcassLook = Time.time + 1f;
                    // Note when nothing is lying at the kill any more, whoever moved it.
                    if (float.IsPositiveInfinity(_carcassGoneAt)
                        && !SomethingFellAt(_killSite))
                    {
                        _carcassGoneAt = Time.time;
                    }
                }
                // Nothing has lain at the kill for 2.5 s, so the window is closed and the hunter
                // moves on.
                if (Time.time - _carcassGoneAt >= CarcassClearedAfter)
                {
                    Diagnostics.Log($"Innangard[hunt]: {s.PanelName} has cleared its kill; moving on");
                    _collectUntil = 0f;
                    return;
                }
                s.Hold();
                s.SetStatus("$inn_doing_collect_game");
                return;
            }

            // Nothing in range: fetch whatever of the site that is still lying
            // about, before going out to hunt again.
            if (PursueGame(s))
            {
                return;
            }

            if (s.ShouldHaulNow() && s.HaulToStorage("$inn_status_haul_no_prey"))
            {
                return;
            }

            if (Ranging(s))
            {
                return;
            }

            // Nothing to hunt and nothing to carry.
            RestWhenIdle(s, "$inn_doing_no_prey");
        }

        private void FindPrey(SettlerController s)
        {
            // Let go of any old quarry before looking for a new one.
            if (_committed)
            {
                Release();
                s.ForcePreyScan();
            }
            // TryFindPrey's result is trusted only when it returns true; _prey is cleared
            // otherwise.
            if (!s.TryFindPrey(out _prey))
            {
                _prey = null;
                if (Time.time >= _nextEmptyReport)
                {
                    _nextEmptyReport = Time.time + EmptyReportInterval;
                    Diagnostics.Log("Innangard[hunt]: found nothing to stalk; falling back to gathering game and hauling");
                }
                return;
            }
            if (_prey != null)
            {
                Commit(s);
            }
        }

        private bool PursueGame(SettlerController s)
        {
            // Stays on the same drop from tick to tick until it is picked up or given up.
            return SeekLooseDrop(s, ref _game,
                s.FindNearestGameDrop, "$inn_doing_collect_game", SettlerWork.TargetKind.Harvest);
        }

        private void Commit(SettlerController s)
        {
            _committed = true;
            _preyAi = _prey.GetComponent<BaseAI>();
            _preyLastSeen = _prey.transform.position;
            s.Seats.StopWaitingSit();
        }

        private void MaintainStalk(SettlerController s)
        {
            _stalking = false;
            if (!_committed || _prey == null || _prey.IsDead())
            {
                return;
            }
            if ((_preyAi != null && _preyAi.IsAlerted()) || s.DistanceTo(_prey.transform.position) > StalkDistance)
            {
                return;
            }
            _stalking = true;
            s.Sneak();
        }

        private bool KeepFighting(SettlerController s)
        {
            // Hysteresis, or a ranged attack that keeps its target at
            // distance would flip in and out of cover constantly.
            float hp = s.HealthFraction;
            // Between 45% and 80% the current state holds, so health hovering there doesn't flip
            // the hunter in and out of the fight.
            if (_recovering && hp >= ResumeHealth)
            {
                _recovering = false;
            }
            else if (!_recovering && hp < RetreatHealth)
            {
                Diagnostics.Log($"Innangard[hunt]: breaking off at {hp:P0} health");
                _recovering = true;
            }
            if (!_recovering)
            {
                return true;
            }

            Release();
            s.Ai.ClearHostileTarget();
            RestWhenIdle(s, "$inn_doing_hunt_recovering");
            return false;
        }

        private void Release()
        {
            _game = null;
            _prey = null;
            _preyAi = null;
            _committed = false;
            _stalking = false;
        }

        /// <summary>
        /// Finds the nearest ragdoll within [FellWithin] of a spot, if there is one.
        /// </summary>
        private static bool TryFindFallen(Vector3 where, out Vector3 at)
        {
            at = where;
            // The search radius shrinks to each hit's distance, so the closest ragdoll within 15 m
            // wins.
            float nearest = FellWithin;
            bool any = false;
            foreach (var body in Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                if (body == null)
                {
                    continue;
                }
                float d = Vector3.Distance(body.transform.position, where);
                if (d <= nearest)
                {
                    nearest = d;
                    at = body.transform.position;
                    any = true;
                }
            }
            return any;
        }

        /// <summary>Whether any ragdoll is lying within [FellWithin] of a spot.</summary>
        private static bool SomethingFellAt(Vector3 where)
        {
            foreach (var body in Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                if (body != null && Vector3.Distance(body.transform.position, where) <= FellWithin)
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsPreyValid(SettlerController s)
        {
            return _prey != null && !_prey.IsDead()
                && s.IsPrey(_prey)
                && !s.IsSetAside(_prey.gameObject.GetInstanceID());
        }

        /// <summary>
        /// Walks to a picked work point and keeps heading there for a while; once the
        /// time is up or the point is reached, a new one is picked.
        /// </summary>
        private bool Ranging(SettlerController s)
        {
            // The current point is kept until its 30 s hold runs out or the hunter is within 3 m
            // of it.
            if (_rangeUntil > Time.time && s.DistanceTo(_rangePoint) > RangingArrival)
            {
                s.SetStatus("$inn_doing_hunting_ranging");
                s.GoTo(_rangePoint, 2f, s.DistanceTo(_rangePoint) > RangingRunDistance, SettlerWork.TargetKind.WorkTarget);
                return !s.Ai.PathBlocked;
            }
            if (!s.TryPickWorkPoint(out _rangePoint))
            {
                return false;
            }
            _rangeUntil = Time.time + RangingHold;
            s.SetStatus("$inn_doing_hunting_ranging");
            // Always runs toward a newly picked point, whatever its distance.
            s.GoTo(_rangePoint, 2f, true, SettlerWork.TargetKind.WorkTarget);
            return true;
        }
    }
}
