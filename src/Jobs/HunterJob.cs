using System.Linq;
using HarmonyLib;
using UnityEngine;
using Innangard;

namespace Innangard.Jobs
{
    /// <summary>
    /// Stalks and kills game, then gathers what fell where the animal went down before
    /// looking for the next one. With nothing to hunt it picks up game lying about, takes
    /// meat home when the table is short, goes after far game, or ranges out to a
    /// look-out and keeps watch there.
    /// </summary>
    internal sealed class HunterJob : HarvestJob
    {
        public override SettlerRole Role => SettlerRole.Hunter;
        protected override string LogTag => "hunt";
        protected override string CollectStatus => "$inn_doing_collect_game";

        // ------------------------------------------------------------------ tuning

        const float RetreatHealth = 0.45f;
        /// <summary>
        /// Hysteresis: below 0.45 the hunter breaks off and it does not resume until 0.8, so
        /// between the two the current state holds.
        /// </summary>
        const float ResumeHealth = 0.8f;
        /// <summary>
        /// Metres within which an unalerted quarry makes the hunter crouch and sneak.
        /// </summary>
        const float StalkDistance = 22f;
        /// <summary>
        /// Seconds to gather once beside the kill; on arrival the window restarts at this length.
        /// </summary>
        const float CollectGrace = 15f;
        /// <summary>
        /// Seconds between "nothing to stalk" log lines.
        /// </summary>
        const float EmptyReportInterval = 20f;

        // ------------------------------------------------------------------ state

        Character _prey;                 // target
        BaseAI _preyAi;                  // reused each tick to check alert state
        Vector3 _preyLastSeen;           // where the animal was last seen alive
        ItemDrop _game;
        bool _committed;                 // _prey selected

        // Below RetreatHealth it breaks off; it does not go back in until ResumeHealth.
        bool _recovering;

        // Crouched while closing in on a quarry that has not noticed it.
        bool _stalking;
        /// <summary>
        /// While Time.time is below this the hunter stays with its kill instead of looking for new
        /// prey; setting it to 0 ends the stay.
        /// </summary>
        float _collectUntil;
        /// <summary>
        /// Where the animal went down: the ragdoll nearest its last position, or that
        /// position itself. The hunter walks here and gathers what fell around it.
        /// </summary>
        Vector3 _killSite;
        /// <summary>
        /// Set once the hunter has reached the kill; from then on it gathers the game
        /// around it rather than walking on.
        /// </summary>
        bool _besideKill;
        float _nextCarcassLook;
        /// <summary>
        /// Seconds with no ragdoll near the kill before it counts as cleared.
        /// </summary>
        const float CarcassClearedAfter = 2.5f;
        const float KillSiteReach = 3f;
        const float KillWorth = 5f;
        /// <summary>
        /// Added to CollectGrace at the kill: 15 + 20 gives 35 s to walk there and gather.
        /// </summary>
        const float WalkToKillAllowance = 20f;
        /// <summary>
        /// One radius serves both for finding where the animal fell and for deciding the kill is
        /// cleared.
        /// </summary>
        const float FellWithin = 15f;
        const float CarcassLookSeconds = 3f;
        /// <summary>
        /// Infinity means "not yet"; Time.time minus infinity is never at or above any threshold.
        /// </summary>
        float _carcassGoneAt = float.PositiveInfinity;
        float _quarryGoneAt = float.PositiveInfinity;
        float _nextEmptyReport;
        Vector3 _rangePoint;
        float _rangeUntil;

        // ---- watching ----
        // Nothing around and no carcass to collect: walk to a look-out and stand there a while.
        const float RangingHold = 30f;
        /// <summary>
        /// Within this many metres of the look-out the hunter counts as arrived.
        /// </summary>
        const float RangingArrival = 3f;
        /// <summary>
        /// Outside the village and this close to the look-out, the walk uses rest movement.
        /// </summary>
        const float RangingJourney = 40f;
        float _watchUntil;
        Vector3 _watchFacing = Vector3.forward;
        const float WatchLeast = 6f, WatchMost = 12f;
        const float WatchSweepDegrees = 55f;
        // How far a look-out is picked from where the hunter stands.
        const float LookoutStepLeast = 15f, LookoutStepMost = 35f, LookoutLeastFromHome = 20f;

        // ---- what it reports when there is meat on offer ----
        float _nextMeatReport;
        /// <summary>
        /// Pieces needed to go home when the table is short but not bare.
        /// </summary>
        const int MeatWorthTheWalk = 4;
        // When the table is bare, this many pieces are already worth taking home.
        const int MeatForABareTable = 2;

        // ---- what is lying where it fell ----
        ItemDrop _lyingGame;
        /// <summary>
        /// Throttles the blocked-path log to once every 10 s.
        /// </summary>
        float _nextKillBlockedNote;
        /// <summary>
        /// Far game this hunter is walking towards.
        /// </summary>
        Character _farGame;
        float _nextLyingGameLook;
        const float LyingGameLookEvery = 3f;
        /// <summary>
        /// Game further than this from the kill is not gathered as part of it.
        /// </summary>
        const float KillClearRadius = 12f;
        float _farWalkSince, _farWalkFrom, _nextFarReport;
        /// <summary>
        /// Patience is Max(60, metres * 1.5): 30 m gets 60 s, 80 m gets 120 s.
        /// </summary>
        const float FarWalkLeastPatience = 60f, FarWalkSecondsPerMetre = 1.5f, FarGameAside = 120f;
        // Given up once there is no way and the walk has lasted this long.
        const float FarWalkNoWayPatience = 20f;

        public override void Enter(SettlerController s)
        {
            base.Enter(s);
            // A quarry from an earlier stint is not carried into this one.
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
        /// The job may only be swapped out while the AI is not fighting.
        /// </summary>
        protected override bool Interruptible(SettlerController s) => !s.Ai.HasHostileTarget();

        // ------------------------------------------------ the observer

        /// <summary>
        /// Tracks the quarry while it lives; once it is gone, records where it fell
        /// and sends the hunter there to gather.
        /// </summary>
        protected override void Observe(SettlerController s)
        {
            if (!_committed) return;

            if (_prey != null && !_prey.IsDead())
            {
                _preyLastSeen = _prey.transform.position;
                return;
            }

            // A destroyed animal compares equal to null in Unity, so the last seen position stands
            // in for it.
            Vector3 at = _prey != null ? _prey.transform.position
                                       : _preyLastSeen;
            if (_prey == null)
            {
                if (TryFindFallen(at, out var fallen)) at = fallen;
                else
                {
                    // The 3 s wait starts only once per lost quarry.
                    if (float.IsPositiveInfinity(_quarryGoneAt)) _quarryGoneAt = Time.time;
                    // Give the ragdoll a moment to appear before giving up on it.
                    if (Time.time - _quarryGoneAt < CarcassLookSeconds) return;
                    Diagnostics.Log($"Innangard[hunt]: {s.PanelName} lost its quarry at {at.x:0}/{at.z:0} "
                                  + "without a kill - nothing fell there; letting it go");
                    // Reset so the next quarry gets a fresh wait.
                    _quarryGoneAt = float.PositiveInfinity;
                    Release();
                    s.ForcePreyScan();    // look again rather than come back to this later
                    return;
                }
            }

            _quarryGoneAt = float.PositiveInfinity;
            Diagnostics.Log($"Innangard[hunt]: {s.PanelName} brought it down, collecting at "
                          + $"{at.x:0}/{at.z:0}");
            s.GainWorkSkill(KillWorth);
            MarkHarvestSite(at);
            _killSite = at;
            _besideKill = false;
            // 15 + 20 = 35 s to reach and gather; ReachedTheKill cuts this to 15 s from arrival.
            _collectUntil = Time.time + CollectGrace + WalkToKillAllowance;
            // The position is already kept in _killSite, so the quarry can be dropped.
            Release();
            s.ForceDropScan();
            // Prey scan is forced after the drop scan, so both lists are fresh before the next
            // tick.
            s.ForcePreyScan();
        }

        // ------------------------------------------------ the job

        protected override void WorkTick(SettlerController s)
        {
            // Health comes first, so a badly hurt hunter rests whatever else is going on.
            if (!KeepFighting(s)) return;
            // No weapon: restock ammo if it can, otherwise rest and say what it lacks.
            if (s.FindWeapon() == null)
            {
                Release();
                if (!s.TryRestockAmmo())
                    HarvestJob.RestWhenIdle(s, s.HasBowWithoutAmmo() ? "$inn_doing_need_arrows" : "$inn_doing_need_weapon");
                return;
            }
            // Nothing engaged: top up ammo first. A freshly engaged quarry is not
            // abandoned for an empty quiver.
            if (!_committed && !s.Ai.HasHostileTarget() && s.TryRestockAmmo()) return;

            // Run before the hostile-target check so status shows stalking correctly during a
            // fight.
            MaintainStalk(s);

            // While the AI has a target it does the fighting; the job only reports it.
            if (s.Ai.HasHostileTarget())
            {
                s.SetStatus(_stalking ? "$inn_doing_stalking" : "$inn_doing_hunting");
                return;
            }

            // Game on the ground is taken before more is killed. _collectUntil is set
            // when the animal is taken, so a settler who has just killed stays with
            // the kill rather than looking for the next animal first.
            if (!IsPreyValid(s) && Time.time >= _collectUntil)
            {
                // A committed quarry that is dead, no longer prey or set aside is dropped before
                // anything else.
                if (_committed) { Release(); s.ForcePreyScan(); }
                if (CollectLyingGame(s)) return;
                FindPrey(s);
            }

            if (_prey != null)
            {
                s.Ai.EngagePrey(_prey);
                // Checked again because the quarry may have been committed this very tick.
                MaintainStalk(s);
                s.SetStatus(_stalking ? "$inn_doing_stalking" : "$inn_doing_hunting");
                return;
            }

            if (Time.time < _collectUntil)
            {
                // Walk to the kill, then gather what lies around it until nothing
                // fallen is left there.
                if (!_besideKill && s.DistanceTo(_killSite) <= KillSiteReach)
                {
                    ReachedTheKill(s);
                }

                // The pick-up emote is stopped while walking to the next piece.
                if (_besideKill && PursueGameAtKill(s))
                {
                    if (s.Emotes.Current == Emotes.Pickup) s.Emotes.Stop("game to pick up");
                    return;
                }

                if (!_besideKill)
                {
                    if (s.DistanceTo(_killSite) > KillSiteReach)
                    {
                        // Beyond 8 m it runs to the kill.
                        s.GoTo(_killSite, FarWalkSecondsPerMetre, run: s.DistanceTo(_killSite) > 8f,
                               kind: SettlerWork.TargetKind.Harvest);
                        if (s.Ai.PathBlocked && Time.time >= _nextKillBlockedNote)
                        {
                            _nextKillBlockedNote = Time.time + 10f;
                            Diagnostics.Log($"Innangard[hunt]: {s.PanelName} cannot get to its kill "
                                          + $"{s.DistanceTo(_killSite):0.0}m off yet "
                                          + $"({s.Ai.PathBlockedWhy}); trying again until "
                                          + $"{_collectUntil - Time.time:0}s are up");
                        }
                        s.SetStatus(CollectStatus);
                        return;
                    }
                    ReachedTheKill(s);
                }

                // Once a second: note when nothing fallen is left at the kill.
                if (Time.time >= _nextCarcassLook)
                {
                    _nextCarcassLook = Time.time + 1f;
                    // The timer starts the first second no ragdoll is found and is only reset on
                    // reaching the kill.
                    if (float.IsPositiveInfinity(_carcassGoneAt) && !SomethingFellAt(_killSite))
                        _carcassGoneAt = Time.time;
                }

                // For example, gone at 10.0 s means the kill counts as cleared at 12.5 s.
                if (Time.time - _carcassGoneAt >= CarcassClearedAfter)
                {
                    Diagnostics.Log($"Innangard[hunt]: {s.PanelName} has cleared its kill; moving on");
                    _collectUntil = 0f;   // stop standing over the cleared kill
                    return;
                }

                // Nothing to pick up yet, but a ragdoll still lies there: wait over it.
                s.Hold();
                s.FaceTowards(_killSite);   // face the pile it is waiting over
                s.Emotes.Hold(Emotes.Pickup, false);
                s.SetStatus(CollectStatus);
                return;
            }

            // A far animal already being walked to is kept before loose drops are looked at.
            if (_farGame != null && ApproachFarGame(s)) return;
            if (PursueGame(s)) return;
            // Hauling waits until loose game has been gathered.
            if (s.ShouldHaulNow() || TableWantsTheMeat(s))
            {
                if (s.HaulToStorage("$inn_status_haul_no_prey")) return;
            }
            // Only when nothing else is to hand is a new far animal taken up.
            if (ApproachFarGame(s)) return;
            if (Ranging(s)) return;
            HarvestJob.RestWhenIdle(s, "$inn_doing_no_prey");
        }

        /// <summary>
        /// Whether the hunter carries enough meat to take home now because the table is
        /// short (or bare, which takes fewer pieces).
        /// </summary>
        bool TableWantsTheMeat(SettlerController s)
        {
            if (s.Inv == null || !s.TableIsShort()) return false;
            int meat = 0;
            foreach (var item in s.Inv.GetAllItems())
            {
                string name = item?.m_shared?.m_name;
                // Consumables are skipped; only raw items whose names hold "meat" or "necktail"
                // count, summed by stack.
                if (name == null || item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) continue;
                if (name.IndexOf("meat", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || name.IndexOf("necktail", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    meat += item.m_stack;
            }
            bool bare = s.TableIsBare();
            // A bare table needs 2 pieces, a short one 4.
            if (meat < (bare ? MeatForABareTable : MeatWorthTheWalk)) return false;
            if (Time.time >= _nextMeatReport)
            {
                // Logged at most every 30 s.
                _nextMeatReport = Time.time + RangingHold;
                Diagnostics.Log($"Innangard[hunt]: {s.PanelName} takes {meat} piece(s) of meat home now - the table is "
                              + (bare ? "bare" : "short"));
            }
            return true;
        }

        /// <summary>Looks for a new quarry and commits to it.</summary>
        void FindPrey(SettlerController s)
        {
            if (_committed) { Release(); s.ForcePreyScan(); }
            // TryFindPrey writes _prey even on failure, so it is cleared here.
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
            if (_prey != null) Commit(s);
        }

        /// <summary>
        /// Game lying about anywhere, looked for every few seconds while there is no
        /// current target.
        /// </summary>
        bool CollectLyingGame(SettlerController s)
        {
            // While a valid target is held the search runs every tick; otherwise it runs only
            // every 3 s, with a forced drop scan.
            if (!(_lyingGame != null && _lyingGame.m_nview != null && _lyingGame.m_nview.IsValid()))
            {
                if (Time.time < _nextLyingGameLook) return false;
                _nextLyingGameLook = Time.time + LyingGameLookEvery;
                s.ForceDropScan();
            }
            bool near = HarvestJob.SeekLooseDrop(s, ref _lyingGame, s.FindNearestGameOnly, CollectStatus,
                                                 SettlerWork.TargetKind.Harvest);
            // Near but no target left means it was just picked up, so look again next tick.
            if (near && _lyingGame == null) _nextLyingGameLook = 0f;   // look again sooner than 3 s
            return near;
        }

        /// <summary>
        /// The nearest game there is to the job.
        /// </summary>
        bool PursueGame(SettlerController s)
            => HarvestJob.SeekLooseDrop(s, ref _game, s.FindNearestGameDrop, CollectStatus,
                                                 SettlerWork.TargetKind.Harvest);

        void ReachedTheKill(SettlerController s)
        {
            _besideKill = true;
            s.Cues.Line(SettlerRole.Hunter, "beside its kill");
            // The gathering window restarts from arrival.
            _collectUntil = Time.time + CollectGrace;
            _carcassGoneAt = float.PositiveInfinity;
            // The kill is checked at once on arrival.
            _nextCarcassLook = 0f;
        }
        bool PursueGameAtKill(SettlerController s)
        {
            // Game out of reach of the kill is not part of it.
            if (_game != null && _game.m_nview != null && _game.m_nview.IsValid()
                && Utils.DistanceXZ(_game.transform.position, _killSite) > KillClearRadius)
            {
                _game = null;
            }
            return HarvestJob.SeekLooseDrop(s, ref _game, () =>
            {
                var g = s.FindNearestGameDrop();
                if (g == null || Utils.DistanceXZ(g.transform.position, _killSite) > KillClearRadius) return null;
                return g;
            }, "$inn_doing_collect_game",
                                                 SettlerWork.TargetKind.Harvest);
        }

        // ------------------------------------------------ hunting

        /// <summary>
        /// Takes the found animal as the quarry and drops any ranging or watching.
        /// </summary>
        void Commit(SettlerController s)
        {
            _committed = true;
            // Ranging and watching are cleared so an old look-out is not resumed after the hunt.
            _rangeUntil = 0f;
            _watchUntil = 0f;
            _preyAi = _prey.GetComponent<BaseAI>();
            _preyLastSeen = _prey.transform.position;
            s.Seats.StopWaitingSit();
        }

        /// <summary>
        /// Sneaks while closing in on a living quarry that has not been alerted and
        /// is within StalkDistance.
        /// </summary>
        void MaintainStalk(SettlerController s)
        {
            // Reset each call so the crouch ends as soon as any condition fails.
            _stalking = false;
            if (!_committed || _prey == null || _prey.IsDead()
                || (_preyAi != null && _preyAi.IsAlerted()) || s.DistanceTo(_prey.transform.position) > StalkDistance) return;

            _stalking = true;
            s.Sneak();
        }

        /// <summary>
        /// Decides whether the hunter is still in a state to keep attacking.
        /// Once health falls below RetreatHealth the animal is released and
        /// the settler rests until health reaches ResumeHealth.
        /// </summary>
        bool KeepFighting(SettlerController s)
        {
            float hp = s.HealthFraction;
            // For example: at 0.40 it breaks off, at 0.60 it still rests, at 0.80 it resumes.
            if (_recovering && hp >= ResumeHealth)
                _recovering = false;
            else if (!_recovering && hp < RetreatHealth)
            {
                Diagnostics.Log($"Innangard[hunt]: breaking off at {hp:P0} health");
                _recovering = true;
            }
            if (!_recovering) return true;

            Release();
            // Cleared so the AI stops attacking as well.
            s.Ai.ClearHostileTarget();
            HarvestJob.RestWhenIdle(s, "$inn_doing_hunt_recovering");
            return false;
        }

        /// <summary>Drops the quarry and the stalking crouch.</summary>
        void Release()
        {
            // The kill site and collect window are not touched, so gathering at a kill goes on.
            _game = null;
            _prey = null;
            _preyAi = null;
            _committed = false;
            _stalking = false;
        }

        // ------------------------------------------------ where it fell

        /// <summary>
        /// The animal's ragdoll, wherever it fell: the nearest ragdoll within FellWithin.
        /// </summary>
        static bool TryFindFallen(Vector3 where, out Vector3 at)
        {
            at = where;
            // Starting at FellWithin limits the search to 15 m; the nearest ragdoll wins, and any
            // ragdoll counts, not only this animal's.
            float best = FellWithin;
            bool found = false;
            foreach (var rd in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                if (rd == null) continue;
                float d = Vector3.Distance(rd.transform.position, where);
                if (d <= best) { best = d; at = rd.transform.position; found = true; }
            }
            return found;
        }

        /// <summary>
        /// Whether a ragdoll is still lying within FellWithin of this spot.
        /// </summary>
        static bool SomethingFellAt(Vector3 where)
        {
            foreach (var rd in UnityEngine.Object.FindObjectsByType<Ragdoll>(FindObjectsSortMode.None))
            {
                // Any ragdoll within 15 m counts, not only the animal that fell here.
                if (rd != null && Vector3.Distance(rd.transform.position, where) <= FellWithin) return true;
            }
            return false;
        }
        bool IsPreyValid(SettlerController s)
            => _prey != null
            && !_prey.IsDead()
            && s.IsPrey(_prey)
            && !s.IsSetAside(_prey.gameObject.GetInstanceID());

        /// <summary>
        /// Nothing around and nothing to collect: walk to a look-out and keep watch there
        /// for a while.
        /// </summary>
        bool Ranging(SettlerController s)
        {
            // A value above 0 means a watch is in progress.
            if (_watchUntil > 0f)
            {
                if (Time.time < _watchUntil)
                {
                    LookRound(s);
                    return true;
                }
                // Done watching; a fresh look-out is picked next time.
                _watchUntil = 0f;
                _rangeUntil = 0f;
            }
            // A value above 0 means a look-out has been picked.
            bool ranged = _rangeUntil > 0f;
            // Still on the way to the picked look-out.
            if (ranged && Time.time < _rangeUntil && s.DistanceTo(_rangePoint) > RangingArrival)
            {
                s.SetStatus("$inn_doing_hunting_ranging");
                if (!s.InsideTheVillage(s.Position) && s.DistanceTo(_rangePoint) <= RangingJourney) s.Rest.UseRestMovement();
                s.GoTo(_rangePoint, 2f,
                                 kind: SettlerWork.TargetKind.WorkTarget);
                // Returning false lets WorkTick fall through to resting this tick.
                if (s.Ai.PathBlocked)
                {
                    // Unreachable: a new spot is picked next time.
                    _rangeUntil = 0f;
                    return false;
                }
                return true;
            }
            // Arrived, or the walk ran out: stand watching.
            if (ranged)
            {
                // Watches last 6 to 12 s.
                _watchUntil = Time.time + UnityEngine.Random.Range(WatchLeast, WatchMost);
                // Facing away from home.
                _watchFacing = s.Position - s.Home;
                _watchFacing.y = 0f;
                // Standing at home gives a near-zero vector, which cannot be normalised.
                if (_watchFacing.sqrMagnitude < 0.01f) _watchFacing = Vector3.forward;
                _watchFacing.Normalize();
                Diagnostics.Log($"Innangard[hunt]: {s.PanelName} stands at a look-out "
                              + $"{s.DistanceTo(s.Home):0}m from the Frithstone "
                              + $"for {_watchUntil - Time.time:0}s"
                              + (s.DistanceTo(_rangePoint) > RangingArrival ? " (short of it; the walk ran out)" : string.Empty));
                LookRound(s);
                return true;
            }
            if (!TryPickLookout(s, out _rangePoint)) return false;
            // Allowance Max(30, d/1.2 + 10): 60 m gives 60 s, 20 m gives 30 s.
            _rangeUntil = Time.time + Mathf.Max(RangingHold, s.DistanceTo(_rangePoint) / 1.2f + 10f);
            Diagnostics.Log($"Innangard[hunt]: {s.PanelName} ranging to a look-out "
                          + $"{s.DistanceTo(_rangePoint):0}m off, "
                          + $"{Utils.DistanceXZ(_rangePoint, s.Home):0}m from the Frithstone");
            s.SetStatus("$inn_doing_hunting_ranging");
            s.GoTo(_rangePoint, 2f,
                             kind: SettlerWork.TargetKind.WorkTarget);
            return true;
        }

        /// <summary>
        /// Walks towards game that is too far to take from here. Gives up and sets it
        /// aside when the walk lasts far longer than its length warrants, or when there
        /// is no way there.
        /// </summary>
        bool ApproachFarGame(SettlerController s)
        {
            // With no far animal on offer the old one is forgotten.
            if (!s.TryFarGame(out var g)) { _farGame = null; return false; }
            var at = g.transform.position;
            // A new animal restarts the walk timer and distance.
            bool otherTarget = g != _farGame;
            if (otherTarget)
            {
                _farGame = g;
                _farWalkSince = Time.time;
                _farWalkFrom = s.DistanceTo(at);
                // A different walk, so a fresh watch: the one just done is over.
                _watchUntil = 0f;
                _rangeUntil = 0f;
                if (Time.time >= _nextFarReport)
                {
                    _nextFarReport = Time.time + 10f;
                    Diagnostics.Log($"Innangard[hunt]: {s.PanelName} is going towards {g.name} "
                                  + $"{_farWalkFrom:0}m off, "
                                  + $"too far to take from here ({at.x:0}/{at.z:0})");
                }
            }
            else if (Time.time - _farWalkSince > Mathf.Max(FarWalkLeastPatience, _farWalkFrom * FarWalkSecondsPerMetre))
            {
                // Walked too long for the distance: set it aside for a while.
                Diagnostics.Log($"Innangard[hunt]: {s.PanelName} has walked "
                              + $"{Time.time - _farWalkSince:0}s towards {g.name} "
                              + $"{_farWalkFrom:0}m off and is still {s.DistanceTo(at):0}m from it; leaving it for {FarGameAside:0}s");
                s.SetAsideFor(g.gameObject, FarGameAside, 900f);
                _farGame = null;
                return false;
            }
            s.SetStatus("$inn_doing_hunting_ranging");

            // Close rather than at it.
            s.GoTo(at, SettlerController.EngageDistance * 0.5f, kind: SettlerWork.TargetKind.Harvest);
            // One blocked tick does not give up until refused or 20 s have passed.
            if (s.Ai.PathBlocked)
            {
                // No way there: give up once the errand was refused or the walk has lasted long enough.
                if (s.LastErrandRefused || Time.time - _farWalkSince > FarWalkNoWayPatience)
                {
                    Diagnostics.Log($"Innangard[hunt]: {s.PanelName} has no way towards {g.name} at "
                                  + $"{at.x:0}/{at.z:0} "
                                  + $"({s.Ai.PathBlockedWhy}, {Time.time - _farWalkSince:0}s tried); leaving it for {FarGameAside:0}s");
                    s.SetAsideFor(g.gameObject, FarGameAside, 900f);
                    _farGame = null;
                    return false;
                }
            }
            // The return also covers a blocked path still within patience.
            return true;   // walking: treated as work being done
        }

        /// <summary>
        /// Sweeps its gaze back and forth around the direction it is facing - someone
        /// keeping watch rather than standing still.
        /// </summary>
        void LookRound(SettlerController s)
        {
            s.Hold();
            s.SetStatus("$inn_doing_hunting_ranging");
            // Sin(t * 0.5) sweeps ±55° over about 12.6 s.
            float turn = Mathf.Sin(Time.time * 0.5f) * WatchSweepDegrees;
            var facing = Quaternion.Euler(0f, turn, 0f) * _watchFacing;
            // A point 10 m along the swept direction gives something to face.
            s.FaceTowards(s.Position + facing * 10f);
        }

        /// <summary>
        /// A look-out point: first a step from where the hunter stands when it is outside
        /// the village, then the work point, then a random spot in a ring around home.
        /// </summary>
        static bool TryPickLookout(SettlerController s, out Vector3 point)
        {
            if (!s.InsideTheVillage(s.Position))
            {
                // Six tries at 15 to 35 m in random directions.
                for (int i = 0; i < 6; i++)
                {
                    var step = UnityEngine.Random.Range(LookoutStepLeast, LookoutStepMost);
                    var ahead = s.Position
                        + Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward * step;
                    if (UsableLookout(s, ahead, out point)) return true;
                }
            }
            if (s.TryPickWorkPoint(out var workOffice) && UsableLookout(s, workOffice, out point))
                return true;

            // The ring runs from 20 m to at least 25 m; with WorkRadius 50 it reaches 45 m.
            var band = Mathf.Max(25f, s.WorkRadius * 0.9f);
            for (int i = 0; i < 8; i++)
            {
                var angle = UnityEngine.Random.Range(0f, 360f);
                var spot = s.Home + Quaternion.Euler(0f, angle, 0f) * Vector3.forward
                    * UnityEngine.Random.Range(20f, band);
                if (UsableLookout(s, spot, out point)) return true;
            }
            // The hunter's own position is given back, with false, when no look-out is found.
            point = s.Position;
            return false;
        }

        /// <summary>
        /// Whether a look-out point can be used: it has a navigation point nearby, is
        /// not under water, lies outside the village and inside the work area.
        /// </summary>
        static bool UsableLookout(SettlerController s, Vector3 desired, out Vector3 point)
        {
            point = desired;
            // The point is snapped to navigation within 4 m.
            if (!s.Ai.TryFindNavigationPoint(desired, 4f, out var sampled)) return false;
            if (WorkArea.Submerged(sampled)) return false;
            if (s.InsideTheVillage(sampled)) return false;
            if (!s.IsInWorkArea(sampled)) return false;
            // Only an accepted point replaces the desired one.
            point = sampled;
            return true;
        }
    }
}
