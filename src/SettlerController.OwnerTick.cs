using System;
using System.Collections.Generic;
using UnityEngine;
using Innangard.Jobs;
using Innangard.Trade;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Keep the network entry alive. An ownerless settler is claimed when this peer is
        /// responsible for it; returns whether this peer now owns (and so simulates) the body.
        /// </summary>
        private bool TakeOwnershipIfNobodyHasIt()
        {
            if (!_nview.IsOwner())
            {
                // Nobody simulates this settler; take it if this peer is the one responsible.
                if (!_nview.GetZDO().HasOwner() && IsLocalPeerResponsible)
                {
                    _nview.ClaimOwnership();
                    if (Time.time >= _nextReclaimLog)
                    {
                        // Logs at most once every 30 s, while the claim itself is attempted on
                        // every tick.
                        _nextReclaimLog = Time.time + 30f;
                        Diagnostics.Log("Innangard[net]: reclaimed ownership of " + PanelName
                            + " (far from players)");
                    }
                }
                // Claiming only happens for an ownerless settler on the responsible peer, so any
                // other peer stops here without simulating.
                if (!_nview.IsOwner())
                {
                    // Cleared so that regaining ownership later counts as a fresh takeover and
                    // staggers the recurring work again.
                    _wasNetworkOwner = false;
                    return false;
                }
            }
            ZDO zdo = _nview.GetZDO();
            // Keep the settler in the normal replication class so its position is sent
            // at the regular rate.
            if (zdo.Type != ZDO.ObjectType.Default)
            {
                // Checked on every owned tick, so a type set elsewhere is reset again and logged
                // each time.
                zdo.SetType(ZDO.ObjectType.Default);
                Diagnostics.Log($"Innangard[net]: {PanelName} now uses normal replication priority");
            }
            if (!_wasNetworkOwner)
            {
                _wasNetworkOwner = true;
                // Runs only on the tick ownership is gained, not on every owned tick.
                StaggerRecurringWork();
            }
            return true;
        }

        /// <summary>
        /// Everything one settler does each owner update, in the order it always ran.
        /// </summary>
        private void RunOwnerTick()
        {
            // First - the save therefore records a real identity for the
            // settler even before its first clean settlement unload.
            EnsureStableIdentity();
            // Everything up to the respawn check runs even while respawning or while the container
            // is still unbound.
            MaintainRaidMemory();
            MaintainFrithstoneMembership();
            MaintainHealthRegen();
            Needs.NoteNightLived();
            if (AwayYield.On && AwayYield.Produces(Role))
            {
                AwayYield.Seen(_nview.GetZDO(), Role, AtItsTrade);
            }
            // While respawning only the stand-up runs; nothing below may act on the body yet.
            if (IsRespawning)
            {
                Presence.MaintainRespawn();
                return;
            }
            MigrateLegacyWorkstation();
            if (_container != null && !_container.Bound)
            {
                _container.TryBind();
                // Nothing from emotes onward runs until the container binds; binding is retried on
                // every tick.
                if (!_container.Bound) return;
            }
            Emotes.MaintainOwner();
            HoldWhateverPoseItIsIn();
            ReportIfRooted();
            MaintainFacing();
            MaintainSneak();
            Watch.MaintainGuard();
            Gait.Maintain();
            Hands.Maintain();
            if (!_equipmentNormalized)
            {
                // Runs once per controller instance; later changes go through the two-second sync
                // below.
                NormalizeEquipment();
                _equipmentNormalized = true;
            }
            if (Time.time >= _nextEquip)
            {
                _nextEquip = Time.time + EquipInterval;
                using (Perf.Measure("settler.update/equip")) SyncEquipment();
            }
            if (Time.time >= _nextThink)
            {
                // Jobs are thought about at most every 0.3 s; equipment is synced every 2 s.
                _nextThink = Time.time + ThinkInterval;
                // Runs inside the same throttle, so the blacklist is pruned no more than once per
                // think.
                PruneBlacklist();
                using (Perf.Measure("settler.update/think"))
                using (Perf.Measure(Perf.NameOf(_current, "settler.update/think/")))
                    RunJob();
            }
        }

        /// <summary>
        /// True while something should still be holding the body in its pose: an unexpired sleep/meal
        /// request, a ship he was asked to steer, or an emote he was asked to make. Used to spot a pose no
        /// system is holding the body in any more.
        /// </summary>
        private bool AnyPoseStillWanted
        {
            get
            {
                if (Rest._sleeping && Time.time <= Rest._sleepWantedUntil) return true;
                if (Meals._mealSitting && Time.time <= Seats._sittingWantedUntil) return true;
                if (_helmShip != null) return true;
                return Emotes.PoseWanted;
            }
        }

        /// <summary>
        /// Hold the body in whatever pose it is currently supposed to be in, and release poses it is not.
        /// A sleep or meal pose nothing asks for any more is ended, and any leftover pose is cleared
        /// (ClearStalePose).
        /// </summary>
        private void HoldWhateverPoseItIsIn()
        {
            // An expired sleep request gets neither branch here; it is stood up below only when no
            // other pose is wanted either.
            if (Rest._sleeping && Time.time <= Rest._sleepWantedUntil) Rest.MaintainSleep();
            else if (!Rest._sleeping) Rest.StepOffABedStoodOn();
            if (Meals._mealSitting && Time.time <= Seats._sittingWantedUntil) Meals.MaintainMealPose();
            if (_helmShip != null) MaintainHelm();
            MaintainDeck();
            if (!AnyPoseStillWanted)
            {
                if (Rest._sleeping)
                {
                    Diagnostics.Log($"Innangard[pose]: {PanelName} was still asleep with nothing " +
                        $"asking it to; stood it up (status \"{CurrentStatusText}\")");
                    Rest.StopSleep();
                }
                if (Meals._mealSitting)
                {
                    Diagnostics.Log($"Innangard[pose]: {PanelName} was still sitting with nothing " +
                        $"asking it to; stood it up (status \"{CurrentStatusText}\")");
                    Seats.StopWaitingSit();
                    Meals.ReleaseMealSeat();
                }
                ClearStalePose();
            }
            else _animatorHeldSince = 0f;
        }

        /// <summary>
        /// Pick this tick's job (a trade assignment replaces the role's own job; a change is only
        /// made once it has been proposed on two thinks in a row), then run the needs routine or
        /// the job itself.
        /// </summary>
        private void RunJob()
        {
            // Cleared on every think, before the needs routine or intents can set it again.
            Rest._restMovement = false;
            SettlerRole role = EffectiveRole;
            ISettlerJob wanted = _jobs[role];
            if (TradeFeature.Enabled)
            {
                // A caravan assignment takes precedence over a road crew.
                if (CaravanOf != ZDOID.None) wanted = _caravan;
                else if (RoadCrewOf != 0L) wanted = _roadCrew;
            }
            // A job change is debounced: a new wanted job is only stored on the first think, and
            // this think runs nothing else. It is switched to on the next think (0.3 s later) only
            // if it is still wanted. If wanted returns to the current job, the proposal is
            // dropped; if it changes to a third job, that job becomes the new proposal.
            if (ReferenceEquals(_current, wanted))
            {
                _proposedJob = null;
            }
            else if (!ReferenceEquals(_proposedJob, wanted))
            {
                _proposedJob = wanted;
                // Returning here also skips the needs routine and the intent tick for this think.
                return;
            }
            if (!ReferenceEquals(_current, wanted))
            {
                ISettlerJob previous = _current;
                _current?.Exit(this);
                _current = wanted;
                // Every job switch resets the patrol point to home.
                _ai.SetPatrolPoint(Home);
                // The reset is skipped on the very first job assignment.
                if (previous != null) ResetForNewJob();
                _current.Enter(this);
                Diagnostics.Log("Innangard[job]: " + PanelName + " role -> "
                    + (ReferenceEquals(wanted, _roadCrew) ? "work party"
                        : ReferenceEquals(wanted, _caravan) ? "caravan" : role.ToString()));
            }
            if (Diagnostics.Enabled && Time.time >= _nextDiag)
            {
                _nextDiag = Time.time + 2f;
                Diagnostics.Log($"Innangard[job]: role={role} owner={_nview.IsOwner()} bound={_container?.Bound} " +
                    $"axe={FindAxe() != null} broken={HasBrokenTool()} " +
                    $"right={_body.m_rightItem?.m_shared?.m_name ?? "empty"}:{HandDurability(_body.m_rightItem)} " +
                    $"left={_body.m_leftItem?.m_shared?.m_name ?? "empty"}:{HandDurability(_body.m_leftItem)} " +
                    $"distHome={DistanceTo(Home):0.0} hostile={_ai.HasHostileTarget()} " +
                    $"vel={_body.m_currentVel.magnitude:0.00} moveDir={_body.m_moveDir.magnitude:0.00} " +
                    $"canMove={_body.CanMove()} swim={_body.IsSwimming()} onground={_body.IsOnGround()}");
            }
            // Followers are not residents, so they never need a bed: hasBed is false and
            // bedSecured is true. On trade duty an existing bed is only checked, never created.
            // With RequireBed off, a bed is never required.
            bool residentOfHome = Role != SettlerRole.Follower;
            bool onTradeDuty = CaravanOf != ZDOID.None || RoadCrewOf != 0L;
            bool hasBed = residentOfHome && (onTradeDuty ? Rest.HasBed : Rest.EnsureBed());
            bool bedSecured = !residentOfHome || !InnConfig.RequireBed.Value || hasBed;
            if (IntentsEnabled)
            {
                // The intent path replaces both the needs routine and the job tick.
                RunIntentTick(role, bedSecured, residentOfHome);
                return;
            }
            if (!Needs.RunNeedsRoutine(role, bedSecured, residentOfHome))
            {
                if (residentOfHome && !bedSecured)
                {
                    Hold();
                    ReturnHomeIfIdle();
                    SetStatus("$inn_doing_need_bed");
                    return;
                }

                // The first of these that acts ends the chain; the job only ticks when none of
                // them acted.
                if (!Presence.TryRecoverGrave()
                    && !TryRestockGear()
                    && !TryUnloadAfterMeal())
                    _current.Tick(this);
            }
        }

        /// <summary>
        /// Notice the settlement alert rising or falling, pass the change to the battle
        /// state, and let it maintain itself.
        /// </summary>
        private void MaintainRaidMemory()
        {
            bool alerted = SettlementAlertActive;
            // The battle state is told only on changes of the alert, not while it holds steady.
            if (_wasAlerted != alerted) Battle.AlertChanged(alerted);
            _wasAlerted = alerted;
            Battle.Maintain();
        }

        /// <summary>
        /// Make sure an adopted settler has a permanent identity before it is ever
        /// written to the world save. Only the settler's owner body writes the ZDO.
        /// </summary>
        private void EnsureStableIdentity()
        {
            if (!Valid || !_nview.IsOwner()) return;
            var persistence = SettlerPersistence.Of(_nview.GetZDO());
            // Written once only; an identity that is already set is kept. The "N" format gives 32
            // hex digits without hyphens.
            if (string.IsNullOrEmpty(persistence.Identity))
                persistence.Identity = Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Adopt a settler whose home has no Frithstone yet into a candidate Frithstone
        /// of its owner. A local query at most every five seconds, on the settler's
        /// owner body only.
        /// </summary>
        private void MaintainFrithstoneMembership()
        {
            if (!Valid || !_nview.IsOwner() || Time.time < _nextFrithstoneCheck) return;
            // The check runs at most every 5 s, even when it ends without finding a candidate.
            _nextFrithstoneCheck = Time.time + FrithstoneCheckInterval;

            Vector3 home = Home;
            // A home that already belongs to a Frithstone is left alone.
            if (Frithstone.FindFor(home, OwnerId) != null) return;
            var candidate = Frithstone.AdoptionCandidateFor(home, OwnerId);
            if (candidate == null) return;

            JoinFrithstone(candidate, "rebuilt");
        }
        /// <summary>Whether the settler's home belongs to a Frithstone of its owner.</summary>
        internal bool HasAFrithstone =>
            Valid && Frithstone.FindFor(Home, OwnerId) != null;

        /// <summary>
        /// Re-base the settler's home onto the given Frithstone, optionally handing it to a new
        /// owner. Returns false when nothing could be re-based.
        /// </summary>
        internal bool JoinFrithstone(Frithstone frithstone, string why, long newOwner = 0L)
        {
            if (!Valid || frithstone == null) return false;
            // Ownership is claimed before the ZDO is written, because only the owner writes it.
            if (!_nview.IsOwner()) _nview.ClaimOwnership();

            Vector3 from = Home;
            Vector3 to = frithstone.transform.position;
            var persistence = SettlerPersistence.Of(_nview.GetZDO());
            // A newOwner of 0 keeps the current owner.
            if (newOwner != 0L && persistence.OwnerId != newOwner) persistence.OwnerId = newOwner;
            persistence.Home = to;
            // Cleared together with the home change.
            _anchors = null;
            _ai?.SetPatrolPoint(to);
            Diagnostics.Log($"Innangard[frithstone]: {PanelName} joined the Frithstone " +
                $"{why} {Vector3.Distance(from, to):0.0}m from its old home");
            // Once the settler is valid and a Frithstone is given, this always reports success.
            return true;
        }

        /// <summary>
        /// Whether a post may be used for a thing. A post too far above the thing is refused.
        /// A thing outside the settlement area takes any post; a thing inside needs a post inside.
        /// When the thing lies in the settlement's core footprint and the post's footprint can be
        /// told, the post has to lie in the core as well.
        /// </summary>
        internal bool PostAllowed(Vector3 post, Vector3 thing)
        {
            // A post exactly PostHeadroom above the thing is still accepted.
            if (post.y > thing.y + PostHeadroom) return false;
            if (!InSettlementArea(thing)) return true;
            if (!InSettlementArea(post)) return false;

            bool promisedCore;
            // If the footprint cannot tell core membership for either the thing or the post, the
            // post is allowed.
            if (SettlementFootprint.TryContainsCore(Home, thing, out promisedCore) && promisedCore
                && SettlementFootprint.TryContainsCore(Home, post, out bool movedCore))
                return movedCore;
            return true;
        }

        /// Rooted in place for 20 seconds or more.
        private bool RootedTooLong => _rootedSince > 0f && Time.time - _rootedSince >= RootedIsStuck;

        /// <summary>
        /// Make a stuck body move again, trying the cheapest cause first: one of his own
        /// gestures, then an emote or minor action nobody asked for, then being wedged
        /// against something.
        /// </summary>
        private void FreeTheBody(Character body)
        {
            // Only one remedy is tried per call; if the body stays stuck, a later call tries the
            // next cause.
            if (Time.time < _nextUnstick) return;
            _nextUnstick = Time.time + 2f;

            if (Emotes.Live)
            {
                Diagnostics.Log($"Innangard[rooted]: {PanelName} was held by a gesture " +
                    $"({SettlerEmotes.NameOf(Emotes.Current)}); ended it");
                Emotes.Stop("rooted");
            }
            else if (body.InEmote() || body.InMinorAction())
            {
                Diagnostics.Log($"Innangard[rooted]: {PanelName} was held by " +
                    $"{(body.InEmote() ? "an emote" : "a minor action")} nobody asked " +
                    "for; ended it");
                body.StopEmote();
            }
            else if (CivilPathPlanner.IsWedged(transform.position, transform, out Vector3 clear, out float push))
            {
                // Step him off whatever he is wedged against, onto a walkable point if one is found.
                Vector3 target = transform.position + clear.normalized * Mathf.Max(WedgeShove, push);
                if (CivilPathPlanner.TryProjectWalkPoint(target, transform, out var stepped, false))
                    target = stepped;
                Diagnostics.Log($"Innangard[rooted]: {PanelName} was wedged; moved it " +
                    $"{Utils.DistanceXZ(transform.position, target):0.0}m clear");
                transform.position = target;
                if (_body != null && _body.m_body != null)
                {
                    // The rigidbody is moved as well and its velocity zeroed, so the body starts
                    // from rest at the new point.
                    _body.m_body.position = target;
                    _body.m_body.linearVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Detect the settler being rooted in place while no pose of ours explains it, report
        /// what holds it (when diagnostics are on) and try to free it.
        /// </summary>
        private void ReportIfRooted()
        {
            if (_body == null) return;
            var body = _body;
            bool poseIsOurs = body.IsSitting() || Rest._sleeping || Meals._mealSitting
                || Seats._waitingSitting || Emotes.PoseWanted;
            // Steering a helm or being attached counts as able to move, so these bodies are never
            // reported as rooted.
            bool canMove = body.CanMove() || _helmShip != null || body.IsAttached();
            if (canMove || poseIsOurs)
            {
                _rootedSince = 0f;
                return;
            }
            // The first rooted tick only stamps the time. Reports and freeing start after 5 s and
            // then repeat at most every 15 s; for example, rooted at t=10 gives attempts at t>=15
            // and then t>=30.
            if (_rootedSince <= 0f) { _rootedSince = Time.time; return; }
            if ((Time.time - _rootedSince < 5f) || Time.time < _nextRootedReport) return;
            _nextRootedReport = Time.time + 15f;
            // Without diagnostics the animator scan and the report are skipped, but freeing still
            // runs.
            if (!Diagnostics.Enabled)
            {
                FreeTheBody(body);
                return;
            }

            int hash = body.GetNextOrCurrentAnimHash();
            string anim = hash == Character.s_animatorTagSitting ? "sitting"
                : hash == Character.s_animatorTagFreeze ? "freeze" : "other";
            // The first `attach*` bool the animator currently has set.
            string heldBool = "none";
            ZSyncAnimation zanim = body.m_zanim;
            if (zanim != null && zanim.m_animator != null)
            {
                foreach (var p in zanim.m_animator.parameters)
                {
                    if (p.type == AnimatorControllerParameterType.Bool
                        && p.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase)
                        && zanim.m_animator.GetBool(p.nameHash))
                    {
                        heldBool = p.name;
                        break;
                    }
                }
            }
            Diagnostics.Log($"Innangard[rooted]: {PanelName} [{Role}] has not been able to " +
                $"move for {Time.time - _rootedSince:0}s - " +
                $"staggering={body.IsStaggering()}, attacking={body.InAttack()}, " +
                $"attached={body.IsAttached()}, sitting={body.IsSitting()}, pose={heldBool}, animator tag={anim}, " +
                $"minor action={body.InMinorAction()}, emote={body.InEmote()}, " +
                $"dodging={body.InDodge()}, cutscene={body.InCutscene()}, " +
                $"our own flags say sleeping={Rest._sleeping} sitting={Meals._mealSitting} " +
                $"waiting={Seats._waitingSitting}, status \"{CurrentStatusText}\"");
            FreeTheBody(body);
        }

        /// <summary>
        /// Undo a sitting/sleeping pose nothing is holding any more: switch off every `attach*`
        /// animator bool still set, and when the animator stays in a sitting or freeze state for
        /// three seconds while the body is not staggering, rebind the animator.
        /// </summary>
        private void ClearStalePose()
        {
            var body = _body;
            if (body == null) return;
            var zanim = body.m_zanim;
            if (zanim != null && zanim.m_animator != null)
            {
                // The `attach*` bools are read from the animator itself (cached per animator).
                if (!ReferenceEquals(_attachBoolsOf, zanim.m_animator))
                {
                    _attachBoolsOf = zanim.m_animator;
                    var hashes = new List<int>();
                    var names = new List<string>();
                    foreach (var p in zanim.m_animator.parameters)
                    {
                        if (p.type == AnimatorControllerParameterType.Bool
                            && p.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase))
                        { hashes.Add(p.nameHash); names.Add(p.name); }
                    }
                    _attachBoolHashes = hashes.ToArray();
                    _attachBoolNames = names.ToArray();
                }
                for (int i = 0; i < _attachBoolHashes.Length; i++)
                {
                    if (zanim.m_animator.GetBool(_attachBoolHashes[i]))
                    {
                        zanim.SetBool(_attachBoolNames[i], false);
                        Diagnostics.Log($"Innangard[bed]: {PanelName} was still posed as " +
                            $"\"{_attachBoolNames[i]}\" with nobody sitting or sleeping behind it; " +
                            $"put it back on its feet");
                    }
                }
            }

            int hash = body.GetNextOrCurrentAnimHash();

            // && binds tighter than ||, so this reads as (neither sitting nor freeze) or
            // staggering; a staggering body never counts as held and restarts the three-second
            // wait.
            if (hash != Character.s_animatorTagSitting && hash != Character.s_animatorTagFreeze
                || body.IsStaggering())
            {
                _animatorHeldSince = 0f;
                return;
            }
            // The first held tick only stamps the time; the animator is rebound only once the same
            // state has persisted for 3 s.
            if (_animatorHeldSince <= 0f) { _animatorHeldSince = Time.time; return; }
            if (Time.time - _animatorHeldSince < AnimatorHoldIsStale || zanim == null || zanim.m_animator == null)
                return;

            Diagnostics.Log($"Innangard[pose]: {PanelName} was held by an animator state tagged " +
                $"\"{(hash == Character.s_animatorTagSitting ? "sitting" : "freeze")}\" for " +
                $"{Time.time - _animatorHeldSince:0.0}s with nothing asking it to be; reset the animator " +
                $"(status \"{CurrentStatusText}\")");
            _animatorHeldSince = 0f;
            zanim.m_animator.Rebind();
        }

        /// <summary>
        /// The ship a helmsman is steering. Owner only.
        /// </summary>
        internal Ship HelmShip => _helmShip;

        /// <summary>
        /// Take the helm of <paramref name="ship"/>. Refused when another helmsman already holds
        /// it; otherwise any waiting sit or sleep ends, the helm is claimed, and the steering pose
        /// is set up.
        /// </summary>
        internal bool StartHelm(Ship ship)
        {
            if (ship == null || _body == null) return false;
            // A settler may take a ship again when it already holds the helm itself.
            if (ShipHelm.HelmsmanOf(ship) != null && !ShipHelm.HeldBy(ship, this)) return false;
            Seats.StopWaitingSit();
            Rest.StopSleep();
            _ai?.ClearMove();
            _helmShip = ship;
            ShipHelm.Take(ship, this);
            // Runs after _helmShip is set, so it sees the new helm.
            MaintainHullCollisions();
            MaintainHelm();
            Diagnostics.Log($"Innangard[fisher]: {PanelName} took the helm of {ship.gameObject.name}");
            return true;
        }

        /// <summary>
        /// Stand up from the wheel. Releases the helm and resets the steering pose, so the hull is
        /// free for another helmsman.
        /// </summary>
        internal void StopHelm(string reason = "asked to step down")
        {
            if (_helmShip != null)
            {
                ShipHelm.Release(_helmShip);
                Diagnostics.Log($"Innangard[fisher]: {PanelName} left the helm - {reason} " +
                    $"(role {Role}, standing in {ShipHelm.WaterDepth(transform.position):0.0}m of " +
                    $"water, {Utils.DistanceXZ(transform.position, Home):0}m from home, " +
                    $"status \"{CurrentStatusText}\")");
            }
            var ship = _helmShip;
            _helmShip = null;
            // Runs after _helmShip is cleared, so it sees no helm. The pose reset and the 0.3 m
            // lift below happen even when no helm was held.
            MaintainHullCollisions();
            if (_body != null)
            {
                // "attach_chair" is the fallback when the ship or its controls are gone.
                string anim = ship != null && ship.m_shipControlls != null
                    ? ship.m_shipControlls.m_attachAnimation : "attach_chair";
                _body.m_zanim.SetBool(anim, false);
                if (_body.m_body != null) _body.m_body.useGravity = true;
                // Lift him clear of the seat.
                transform.position += Vector3.up * 0.3f;
            }
        }

        /// <summary>
        /// Keep him at the tiller: take over the boat when nobody simulates it, then hold him at
        /// the attach point, rotated to it, in the helm's attach animation, with no movement and
        /// gravity off.
        /// </summary>
        private void MaintainHelm()
        {
            if (_helmShip == null || _helmShip.m_shipControlls == null || _helmShip.m_shipControlls.m_attachPoint == null)
            {
                StopHelm("the ship or its tiller is gone");
                return;
            }
            var helmNv = _helmShip.m_nview;
            // The boat is claimed only when nobody simulates it and this peer is responsible;
            // otherwise it is left and only logged. Both logs share one 30-second timer.
            if (helmNv != null && helmNv.IsValid() && !helmNv.IsOwner()
                && Ownership.NobodyIsSimulating(helmNv.GetZDO()) && IsLocalPeerResponsible)
            {
                helmNv.ClaimOwnership();
                if (Time.time >= _nextShipReclaimLog)
                {
                    _nextShipReclaimLog = Time.time + 30f;
                    Diagnostics.Log($"Innangard[net]: reclaimed ownership of the boat {PanelName} " +
                        $"is steering (owner was {helmNv.GetZDO().GetOwner()}, this session is " +
                        $"{ZDOMan.GetSessionID()}); nobody was simulating it");
                }
            }
            else if (helmNv != null && helmNv.IsValid() && !helmNv.IsOwner()
                && Time.time >= _nextShipReclaimLog)
            {
                _nextShipReclaimLog = Time.time + 30f;
                Diagnostics.Log($"Innangard[net]: the boat {PanelName} is steering is held by " +
                    $"{helmNv.GetZDO().GetOwner()} and this peer is {ZDOMan.GetSessionID()}; " +
                    $"leaving it (server={ZNet.instance != null && ZNet.instance.IsServer()}, " +
                    $"responsible={IsLocalPeerResponsible})");
            }
            var seat = _helmShip.m_shipControlls.m_attachPoint;
            // The body is pinned to the seat on every call, so the moving ship carries him along.
            transform.position = seat.position;
            transform.rotation = seat.rotation;
            _body.m_zanim.SetBool(_helmShip.m_shipControlls.m_attachAnimation, true);
            _ai?.ClearMove(); // nothing left to walk to until he steps down
            var body = _body;
            if (body.m_body != null)
            {
                // Velocity is written only on a non-kinematic rigidbody.
                if (!body.m_body.isKinematic) body.m_body.linearVelocity = Vector3.zero;
                body.m_body.useGravity = false;
            }
            body.m_currentVel = Vector3.zero;
            body.m_moveDir = Vector3.zero;
            var anim = body.m_zanim;
            if (anim != null)
            {
                anim.SetFloat(ForwardSpeedHash, 0f);
                anim.SetFloat(SidewaySpeedHash, 0f);
                anim.SetFloat(TurnSpeedHash, 0f);
            }
        }

        /// <summary>
        /// Whether this settler should break off the fight because of its wounds. The configured
        /// health percent, scaled by the settler's trait, is the threshold; with it off (or no
        /// body) this reads false and clears the flag.
        /// </summary>
        internal bool WoundedRetreatActive
        {
            get
            {
                int percent = InnConfig.RetreatHealthPercent != null
                    ? InnConfig.RetreatHealthPercent.Value : 0;
                if (percent <= 0 || _body == null) { _woundedRetreat = false; return false; }
                float max = _body.GetMaxHealth();
                // A zero max health returns false but leaves the flag as it was, unlike the
                // disabled case above.
                if (max <= 0f) return false;
                // The Clamp01 below keeps the threshold in 0..1 whatever the trait multiplies it
                // by.
                var assignment = (percent / 100f)
                    * SettlerTraits.RetreatThreshold(Trait);
                float threshold = Mathf.Clamp01(assignment);
                float fraction = _body.GetHealth() / max;
                if (_woundedRetreat)
                {
                    // Resume at a 30-point gap above the trigger so a regenerating
                    // body doesn't flap between states on the threshold itself.
                    if (fraction >= Mathf.Min(0.95f, threshold + 0.30f))
                    {
                        _woundedRetreat = false;
                        Diagnostics.Log($"Innangard[combat]: {PanelName} recovered and rejoined the fight");
                    }
                }
                else if (fraction <= threshold)
                {
                    _woundedRetreat = true;
                    Diagnostics.Log($"Innangard[combat]: {PanelName} broke off wounded at " +
                        $"{fraction * 100f:0}% health");
                    // Called once per break-off, on the edge into retreat, not on every read.
                    Battle.NoteWounded();
                }
                return _woundedRetreat;
            }
        }

        internal bool MayJoinDefence
        {
            get
            {
                // Guards join while on shift or during an alert. Others join only during an alert,
                // and only once the frith is broken.
                if (Role == SettlerRole.Guard) { return Watch.IsGuardOnShift || SettlementAlertActive; }
                if (!SettlementAlertActive) return false;
                return FrithBroken;
            }
        }

        internal bool FrithBroken
        {
            get
            {
                if (SettlementBreached) return true;
                var frithstone = Frithstone.FindFor(Home, OwnerId);
                return frithstone != null && frithstone.Alarm.GuardFell;
            }
        }

        internal bool SettlementBreached
        {
            get
            {
                if (!Valid) return false;
                int frame = Time.frameCount;
                // The threat map is queried at most once per frame per settler, however often this
                // is read.
                if (_breachFrame != frame) { _breachFrame = frame; _breachCached = SettlementThreatMap.IsBreached(Home); }
                return _breachCached;
            }
        }

        internal bool MaySortieAgainst(Character target)
        {
            // Reading WoundedRetreatActive can flip the retreat flag and log, and it is only
            // evaluated when the earlier conditions did not already refuse. A null sortie setting
            // counts as allowed.
            if (target == null || (InnConfig.AllowSortie != null && !InnConfig.AllowSortie.Value)
                || FindWeapon() == null || WoundedRetreatActive
                || (Role != SettlerRole.Guard && !SettlementAlertActive)) return false;
            var p = target.transform.position;
            // A target is in reach if it is inside the settlement area or within 60 m on the
            // ground plane of home.
            if (!InSettlementArea(p) && Utils.DistanceXZ(p, HomePosition) > SettlementSkirmishReach) return false;
            // Refused when three or more hostiles are within 12 m, so a settler does not leave for
            // a crowd.
            return SettlementAlarm.HostilesNear(HomePosition, p, SkirmishRadius) <= SkirmishMost;
        }
    }
}
