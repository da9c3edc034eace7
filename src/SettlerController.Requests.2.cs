/*
 * Handles what a settler is asked to do and how it keeps itself moving. It can join a Frithstone,
 * steer a boat, break off or join a fight, get broken tools mended, and answer hover, interact and
 * request actions. Several methods run on timers stamped with Time.time (_nextUnstick,
 * _nextRootedReport, _smithCheckedAt, _handInGiveUpUntil, _nextShipReclaimLog), so calling them
 * often still does the costly work only now and then. ReportIfRooted times how long the body has
 * been stuck and hands it to FreeTheBody, while ClearStalePose undoes leftover sit and attach
 * poses. StartHelm, MaintainHelm and StopHelm share _helmShip: the helm is held while it is set,
 * and MaintainHelm ends the helm itself once the ship or tiller is gone. Requests from the local
 * player reach the settler's owner through the inn_SetRole and inn_SetWeaponMode RPCs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard
{
    internal sealed partial class SettlerController : MonoBehaviour, Interactable, Hoverable
    {
        /// <summary>
        /// Returns false only when the controller is not valid or the stone is null. Ownership is
        /// claimed first so that the writes to the settler's persisted data below are made by the
        /// owner. It then moves home and patrol point to the stone.
        /// </summary>
        internal bool JoinFrithstone(Frithstone frithstone, string why, long newOwner = 0L)
        {
            if (!Valid || frithstone == null) return false;
            if (!_nview.IsOwner()) _nview.ClaimOwnership();

            // The old home is kept only for the distance written to the log at the end.
            Vector3 old = Home;
            Vector3 home = frithstone.transform.position;
            SettlerPersistence p = SettlerPersistence.Of(_nview.GetZDO());
            // A newOwner of 0 (the default) leaves the owner alone, and passing the current owner
            // skips the write.
            if (newOwner != 0L && p.OwnerId != newOwner) p.OwnerId = newOwner;

            // Take the Frithstone's position, not its ward's middle - a settler adopted here should stand beside
            // the stone that now speaks for them, not on some bench halfway across the settlement.
            p.Home = home;

            // _anchors is cleared at the same moment the home changes.
            _anchors = null;
            _ai?.SetPatrolPoint(home);
            Diagnostics.Log("Innangard[frithstone]: " + PanelName + " joined the Frithstone " + why +
                            " " + string.Format("{0:0.0}m from its old home", Vector3.Distance(old, home)));
            return true;
        }

        /// <summary>
        /// A post more than PostHeadroom above the thing is always refused, inside or outside the
        /// settlement; e.g. with thing.y = 10 any post above 10 + PostHeadroom fails.
        /// </summary>
        internal bool PostAllowed(Vector3 post, Vector3 thing)
        {
            if (post.y > thing.y + PostHeadroom) return false;

            // Outside the settlement area the height check is the only rule.
            if (!InSettlementArea(thing)) return true;

            // A post for something inside the settlement must itself be inside it, and on the core footprint
            // whenever the thing is.
            if (!InSettlementArea(post)) return false;

            bool result, postResult;
            // The core rule applies only when the footprint can answer for the thing and the thing
            // is in the core. If it cannot answer for the post, the method falls through to true.
            if (SettlementFootprint.TryContainsCore(Home, thing, out result) && result &&
                SettlementFootprint.TryContainsCore(Home, post, out postResult))
            {
                return postResult;
            }

            return true;
        }

        /// <summary>
        /// Counts only once _rootedSince has been stamped: a settler stamped at t=100 counts as
        /// rooted too long from t=120 on.
        /// </summary>
        private bool RootedTooLong => _rootedSince > 0f && Time.time - _rootedSince >= 20f;

        /// <summary>
        /// Runs at most once every 2 s. Each call does one of two things: it ends an emote or minor
        /// action and returns, or it moves a wedged body clear. So after an emote is cleared, the
        /// wedge check waits for the next allowed call.
        /// </summary>
        private void FreeTheBody(Character body)
        {
            if (Time.time < _nextUnstick) return;
            _nextUnstick = Time.time + 2f;

            // An emote or a minor action holds the body in place, so end it first.
            if (body.InEmote() || body.InMinorAction())
            {
                Diagnostics.Log("Innangard[rooted]: " + PanelName + " was held by " +
                                (body.InEmote() ? "an emote" : "a minor action") + " nobody asked for; ended it");
                body.StopEmote();
                return;
            }

            Vector3 escape;
            float gap;
            if (CivilPathPlanner.IsWedged(transform.position, transform, out escape, out gap))
            {
                // The push is at least 2 m along the escape direction. A gap of 0.5 moves the body
                // 2 m, and a gap of 3 moves it 3 m.
                Vector3 target = transform.position + escape.normalized * Mathf.Max(2.0f, gap);
                Vector3 projected;
                // If no walkable point is found near the target, the raw target is used as is.
                if (CivilPathPlanner.TryProjectWalkPoint(target, transform, out projected, false)) target = projected;
                Diagnostics.Log("Innangard[rooted]: " + PanelName + " was wedged; moved it " +
                                string.Format("{0:0.0}m clear", Utils.DistanceXZ(transform.position, target)));
                transform.position = target;
                // The rigidbody is moved too, and its velocity zeroed, so physics picks the body
                // up at the new spot and at rest.
                if (_body != null && _body.m_body != null)
                {
                    _body.m_body.position = target;
                    _body.m_body.linearVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Times how long the body has been unable to move. Any state where standing still is
        /// expected resets the timer to 0: moving is allowed, at a helm, attached, sitting, or one
        /// of the settler's own sleep, meal or wait flags. The first stuck call only stamps the
        /// time. Nothing more happens until 5 s have passed, and then only once every 15 s.
        /// Example: stamped at t=50, a call at t=53 does nothing, one at t=55.5 acts, and the next
        /// can act from t=70.5.
        /// </summary>
        private void ReportIfRooted()
        {
            if (_body == null) return;
            Character body = _body;
            bool wedgedInItsBed = body.IsSitting() || Rest._sleeping || Meals._mealSitting || Seats._waitingSitting;
            if ((body.CanMove() || _helmShip != null || body.IsAttached()) || wedgedInItsBed)
            {
                _rootedSince = 0f;
                return;
            }

            if (_rootedSince <= 0f)
            {
                _rootedSince = Time.time;
                return;
            }
            // _nextRootedReport also limits the unstick attempt, not only the log line.
            if (Time.time - _rootedSince < 5f || Time.time < _nextRootedReport) return;
            _nextRootedReport = Time.time + 15f;

            // Without logging only the unstick runs; the report below is for diagnostics.
            if (!Diagnostics.Enabled)
            {
                FreeTheBody(body);
                return;
            }

            // The animator tag is reduced to sitting, freeze or other for the log.
            int hash = body.GetNextOrCurrentAnimHash();
            string animator = hash == Character.s_animatorTagSitting ? "sitting"
                : hash == Character.s_animatorTagFreeze ? "freeze" : "other";

            string attach = "none";
            ZSyncAnimation zanim = body.m_zanim;
            if (zanim != null && zanim.m_animator != null)
            {
                // Names the first attach bool that is currently true. The log shows "none" when
                // there is no animator or no such bool is set.
                foreach (AnimatorControllerParameter param in zanim.m_animator.parameters)
                {
                    if (param.type != AnimatorControllerParameterType.Bool) continue;
                    if (!param.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!zanim.m_animator.GetBool(param.nameHash)) continue;
                    attach = param.name;
                    break;
                }
            }

            Diagnostics.Log("Innangard[rooted]: " + PanelName + " [" + Role + "] has not been able to move for " +
                            string.Format("{0:0}s", Time.time - _rootedSince) + " - " +
                            string.Format("staggering={0}, attacking={1}, attached={2}, sitting={3}, pose={4}, animator tag={5}, ",
                                body.IsStaggering(), body.InAttack(), body.IsAttached(),
                                body.IsSitting(), attach, animator) +
                            string.Format("minor action={0}, emote={1}, dodging={2}, cutscene={3}, ",
                                body.InMinorAction(), body.InEmote(), body.InDodge(), body.InCutscene()) +
                            string.Format("our own flags say sleeping={0} sitting={1} waiting={2}, status \"{3}\"",
                                Rest._sleeping, Meals._mealSitting, Seats._waitingSitting, CurrentStatusText));

            FreeTheBody(body);
        }

        /// <summary>
        /// Works in two steps. First it turns off every animator bool whose name starts with
        /// "attach" that is still true, whatever set it. Then, if the animator sits in a state
        /// tagged sitting or freeze without staggering for 3 s, it calls Rebind on the animator.
        /// </summary>
        private void ClearStalePose()
        {
            Character body = _body;
            if (body == null) return;
            ZSyncAnimation zanim = body.m_zanim;
            if (zanim != null && zanim.m_animator != null)
            {
                Animator animator = zanim.m_animator;
                // The list of attach bools is built once per Animator instance and rebuilt only
                // when the reference changes, so the parameter array is not walked on every call.
                if (_attachBoolsOf != animator)
                {
                    _attachBoolsOf = animator;
                    var hashes = new List<int>();
                    var names = new List<string>();
                    foreach (AnimatorControllerParameter param in animator.parameters)
                    {
                        if (param.type != AnimatorControllerParameterType.Bool) continue;
                        if (!param.name.StartsWith("attach", StringComparison.OrdinalIgnoreCase)) continue;
                        hashes.Add(param.nameHash);
                        names.Add(param.name);
                    }
                    _attachBoolHashes = hashes.ToArray();
                    _attachBoolNames = names.ToArray();
                }
                // Hashes and names share an index, so _attachBoolNames[i] is the name of
                // _attachBoolHashes[i].
                for (int i = 0; i < _attachBoolHashes.Length; i++)
                {
                    if (!animator.GetBool(_attachBoolHashes[i])) continue;
                    zanim.SetBool(_attachBoolNames[i], false);
                    Diagnostics.Log("Innangard[bed]: " + PanelName + " was still posed as \"" + _attachBoolNames[i] +
                                    "\" with nobody sitting or sleeping behind it; put it back on its feet");
                }
            }

            int tag = body.GetNextOrCurrentAnimHash();
            bool sittingPose = tag == Character.s_animatorTagSitting || tag == Character.s_animatorTagFreeze;
            // Any other tag, or a stagger, clears the hold timer, so only an unbroken 3 s hold
            // leads to a reset.
            if (!sittingPose || body.IsStaggering())
            {
                _animatorHeldSince = 0f;
                return;
            }
            if (_animatorHeldSince <= 0f)
            {
                _animatorHeldSince = Time.time;
                return;
            }
            // With no animator the timer keeps running but nothing is reset. After a rebind the
            // timer goes back to 0, so the next hold is timed from scratch.
            if (Time.time - _animatorHeldSince < 3f || zanim == null || zanim.m_animator == null) return;
            Diagnostics.Log("Innangard[pose]: " + PanelName + " was held by an animator state tagged " +
                            "\"" + (tag == Character.s_animatorTagSitting ? "sitting" : "freeze") + "\" for " +
                            string.Format("{0:0.0}s", Time.time - _animatorHeldSince) +
                            " with nothing asking it to be; reset the animator (status \"" + CurrentStatusText + "\")");
            _animatorHeldSince = 0f;
            zanim.m_animator.Rebind();
        }

        internal Ship HelmShip => _helmShip;

        /// <summary>
        /// Refuses a null ship, a missing body, or a helm already held by another settler. Taking a
        /// helm this settler already holds is allowed. Seat, sleep and path are dropped before the
        /// helm is taken.
        /// </summary>
        internal bool StartHelm(Ship ship)
        {
            if (ship == null || _body == null) return false;
            if (ShipHelm.HelmsmanOf(ship) != null && !ShipHelm.HeldBy(ship, this)) return false;

            // The tiller is the duty now, so any wait-point seat or bed lie the settler still thought it owed is stale.
            Seats.StopWaitingSit();
            Rest.StopSleep();
            _ai?.ClearMove();

            // _helmShip must be set before MaintainHullCollisions and MaintainHelm, because both
            // read it. MaintainHelm then snaps the body to the tiller at once.
            _helmShip = ship;
            ShipHelm.Take(ship, this);
            MaintainHullCollisions();
            MaintainHelm();
            Diagnostics.Log("Innangard[fisher]: " + PanelName + " took the helm of " + ship.gameObject.name);
            return true;
        }

        /// <summary>
        /// Can be called when no helm is held. The release and log are skipped, but _helmShip is
        /// still cleared and a present body still loses its attach pose, gets gravity back and is
        /// raised 0.3 m.
        /// </summary>
        internal void StopHelm(string reason = "asked to step down")
        {
            if (_helmShip != null)
            {
                ShipHelm.Release(_helmShip);
                Diagnostics.Log("Innangard[fisher]: " + PanelName + " left the helm - " + reason + " " +
                                string.Format("(role {0}, standing in {1:0.0}m of water, ", Role, ShipHelm.WaterDepth(transform.position)) +
                                string.Format("{0:0}m from home, status \"{1}\")", Utils.DistanceXZ(transform.position, Home), CurrentStatusText));
            }

            // The ship is kept in a local so its attach animation name can still be read after the
            // field is cleared. With no ship or controls, "attach_chair" is turned off instead.
            Ship ship = _helmShip;
            _helmShip = null;
            // Hull collisions are updated after _helmShip is null, so they reflect a settler no
            // longer at the helm.
            MaintainHullCollisions();
            if (_body != null)
            {
                string animation = ship != null && ship.m_shipControlls != null
                    ? ship.m_shipControlls.m_attachAnimation
                    : "attach_chair";
                _body.m_zanim.SetBool(animation, false);
                if (_body.m_body != null) _body.m_body.useGravity = true;
                transform.position += Vector3.up * 0.3f;
            }
        }

        /// <summary>
        /// If the ship, its controls or its attach point are missing, it steps down through
        /// StopHelm and returns. Otherwise it settles who owns the boat's ZDO, then pins the body
        /// to the attach point with velocity, move direction and locomotion floats all zeroed, so
        /// the body stays seated and the animation idles.
        /// </summary>
        private void MaintainHelm()
        {
            if (_helmShip == null || _helmShip.m_shipControlls == null || _helmShip.m_shipControlls.m_attachPoint == null)
            {
                StopHelm("the ship or its tiller is gone");
                return;
            }

            ZNetView helmNview = _helmShip.m_nview;
            // The ship's ZDO is claimed only when nobody is simulating it and this peer is
            // responsible. Both log branches share _nextShipReclaimLog, so either message appears
            // at most once every 30 s.
            if (helmNview != null && helmNview.IsValid() && !helmNview.IsOwner() &&
                Ownership.NobodyIsSimulating(helmNview.GetZDO()) && IsLocalPeerResponsible)
            {
                helmNview.ClaimOwnership();
                if (Time.time >= _nextShipReclaimLog)
                {
                    _nextShipReclaimLog = Time.time + 30f;
                    Diagnostics.Log("Innangard[net]: reclaimed ownership of the boat " + PanelName + " is " +
                                    string.Format("steering (owner was {0}, this session is ", helmNview.GetZDO().GetOwner()) +
                                    string.Format("{0}); nobody was simulating it", ZDOMan.GetSessionID()));
                }
            }
            else if (helmNview != null && helmNview.IsValid() && !helmNview.IsOwner() && Time.time >= _nextShipReclaimLog)
            {
                // We are not responsible for this boat, so this body follows whoever owns the ship's ZDO
                // instead of writing to it.
                _nextShipReclaimLog = Time.time + 30f;
                Diagnostics.Log("Innangard[net]: the boat " + PanelName + " is steering is held by " +
                                string.Format("{0} and this peer is {1}; ", helmNview.GetZDO().GetOwner(), ZDOMan.GetSessionID()) +
                                string.Format("leaving it (server={0}, ", ZNet.instance != null && ZNet.instance.IsServer()) +
                                string.Format("responsible={0})", IsLocalPeerResponsible));
            }

            Transform attachPoint = _helmShip.m_shipControlls.m_attachPoint;
            transform.position = attachPoint.position;
            transform.rotation = attachPoint.rotation;
            _body.m_zanim.SetBool(_helmShip.m_shipControlls.m_attachAnimation, true);
            _ai?.ClearMove();

            Character body = _body;
            if (body.m_body != null)
            {
                // Velocity is only written on a non-kinematic body. Gravity is turned off either
                // way so the body does not drop from the attach point between updates.
                if (!body.m_body.isKinematic) body.m_body.linearVelocity = Vector3.zero;
                body.m_body.useGravity = false;
            }
            body.m_currentVel = Vector3.zero;
            body.m_moveDir = Vector3.zero;
            ZSyncAnimation zanim = body.m_zanim;
            if (zanim != null)
            {
                zanim.SetFloat(ForwardSpeedHash, 0f);
                zanim.SetFloat(SidewaySpeedHash, 0f);
                zanim.SetFloat(TurnSpeedHash, 0f);
            }
        }

        // The wounded retreat has hysteresis: a settler who has broken off to rest stays out until it is healthy
        // again rather than flickering between retreat and fight as its health sits near the threshold.
        internal bool WoundedRetreatActive
        {
            // Reading this property can change state and write to the log: it latches
            // _woundedRetreat on and off. The threshold is the configured percent times the trait
            // multiplier, clamped to 0..1. The settler leaves the fight at or below it and comes
            // back at or above min(0.95, threshold + 0.30). Example: 30% with a multiplier of 1
            // leaves at 30% health and returns at 60%, while a threshold of 0.8 returns at 95%. A
            // setting of 0 or less, or no body, clears the latch. A max health of 0 returns false
            // but keeps the latch as it was.
            get
            {
                int configured = InnConfig.RetreatHealthPercent != null ? InnConfig.RetreatHealthPercent.Value : 0;
                if (configured <= 0 || _body == null)
                {
                    _woundedRetreat = false;
                    return false;
                }
                float max = _body.GetMaxHealth();
                if (max <= 0f) return false;
                float threshold = Mathf.Clamp01(configured / 100f * SettlerTraits.RetreatThreshold(Trait));
                float frac = _body.GetHealth() / max;

                if (_woundedRetreat)
                {
                    if (frac >= Mathf.Min(0.95f, threshold + 0.30f))
                    {
                        _woundedRetreat = false;
                        Diagnostics.Log("Innangard[combat]: " + PanelName + " recovered and rejoined the fight");
                    }
                }
                else if (frac <= threshold)
                {
                    _woundedRetreat = true;
                    Diagnostics.Log(string.Format("Innangard[combat]: {0} broke off wounded at {1:0}% health", PanelName, frac * 100f));
                }
                return _woundedRetreat;
            }
        }

        // The guard answers on its shift or to an alert; everyone else joins only while the alert is up and the
        // settlement's peace is broken.
        internal bool MayJoinDefence
        {
            get
            {
                // A guard needs only its shift or the alert. Any other role needs both the alert
                // and a broken peace.
                if (Role == SettlerRole.Guard) return Watch.IsGuardOnShift || SettlementAlertActive;
                if (!SettlementAlertActive) return false;
                return FrithBroken;
            }
        }

        // The peace is broken once the settlement is breached or its Frithstone has seen its guard fall.
        internal bool FrithBroken
        {
            get
            {
                if (SettlementBreached) return true;
                // The Frithstone is looked up on every read; this is not cached.
                Frithstone frithstone = Frithstone.FindFor(Home, OwnerId);
                return frithstone != null && frithstone.Alarm.GuardFell;
            }
        }

        // Frame-cached so the checks that run per settler per tick share one lookup.
        internal bool SettlementBreached
        {
            get
            {
                if (!Valid) return false;
                // Only the first read in a frame calls IsBreached. Later reads in that frame
                // return the cached value, even if Home has changed since.
                int frame = Time.frameCount;
                if (_breachFrame != frame)
                {
                    _breachFrame = frame;
                    _breachCached = SettlementThreatMap.IsBreached(Home);
                }
                return _breachCached;
            }
        }

        internal bool MaySortieThroughGates
        {
            get
            {
                // A missing AllowSortie setting counts as allowed. Either the alert must be up or
                // a guard must be on shift, and the settler needs a weapon.
                if ((InnConfig.AllowSortie != null && !InnConfig.AllowSortie.Value) ||
                    (!SettlementAlertActive && !(Role == SettlerRole.Guard && Watch.IsGuardOnShift)))
                {
                    return false;
                }
                return FindWeapon() != null;
            }
        }

        internal bool HasBrokenTool()
        {
            // Counts only items that use durability and are at 0 or below. Items without
            // durability are never broken.
            return _inv != null && _inv.GetAllItems().Any(item => item != null && item.m_shared.m_useDurability && item.m_durability <= 0f);
        }

        /// <summary>
        /// Searches stations within StationsOfTheSettlement of home, skipping any marked off or
        /// recently set aside. When tools are broken, a station must mend at least one of them;
        /// with none broken, any station in range qualifies. The nearest is measured from the
        /// settler, not from home. Returns null if nothing qualifies.
        /// </summary>
        internal CraftingStation FindNearestCraftingStation()
        {
            var brokenTools = BrokenTools();
            Vector3 home = Home;
            CraftingStation bestStation = null;
            float bestDistance = float.MaxValue;

            foreach (CraftingStation station in CraftingStation.m_allStations)
            {
                if (station == null) continue;
                if (Vector3.Distance(station.transform.position, home) > StationsOfTheSettlement) continue;

                // A station the settlers were told to keep clear of is skipped.
                if (SettlementMarks.StationOff(station)) continue;
                if (IsSetAside(station.gameObject.GetInstanceID())) continue;

                if (brokenTools.Count > 0 && !brokenTools.Any(item => StationMends(station, item))) continue;

                float distance = DistanceTo(station.transform.position);
                if (distance < bestDistance)
                {
                    bestStation = station;
                    bestDistance = distance;
                }
            }
            return bestStation;
        }

        // A station that could not be reached - or was reached and walked away from again - is set aside for a while
        // so the settler goes for the next nearest rather than losing the hour circling the first one.
        internal void StationOutOfReach(CraftingStation station)
        {
            if (station == null) return;
            // The set-aside is keyed by the station's instance ID and lasts 60 s, the same figure
            // shown in the log.
            SetAside(station.gameObject.GetInstanceID(), 60f);
            Diagnostics.Log("Innangard[repair]: " + PanelName + " could not reach " + station.m_name + " " +
                            string.Format("({0:0.0}m off); trying another station for {1:0}s",
                                DistanceTo(station.transform.position), 60f));
        }

        private List<ItemDrop.ItemData> BrokenTools()
        {
            var result = new List<ItemDrop.ItemData>();
            if (_inv == null) return result;
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
            {
                if (item?.m_shared != null && item.m_shared.m_useDurability && item.m_durability <= 0f)
                    result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Items that cannot be repaired never match. An item with no recipe, or a recipe naming
        /// neither station, can be mended at any station. Otherwise the station's name must match
        /// the repair or crafting station, and its level, capped at 4, must reach the recipe's
        /// minimum. Example: minimum 3 with station level 5 passes (capped to 4), while station
        /// level 2 fails.
        /// </summary>
        internal static bool StationMends(CraftingStation station, ItemDrop.ItemData item)
        {
            if (station == null || item?.m_shared == null || !item.m_shared.m_canBeReparied) return false;
            Recipe recipe = ObjectDB.instance?.GetRecipe(item);
            if (recipe == null || (recipe.m_craftingStation == null && recipe.m_repairStation == null)) return true;
            bool sameStation = (recipe.m_repairStation != null && recipe.m_repairStation.m_name == station.m_name)
                            || (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == station.m_name);
            int stationLevel = Mathf.Min(station.GetLevel(true), 4);
            return sameStation && stationLevel >= recipe.m_minStationLevel;
        }

        /// <summary>
        /// The answer is cached for 10 s. A smith counts when it is another valid settler with the
        /// Smith role whose home and owner lead to the same Frithstone as this settler's. With no
        /// Frithstone the answer is false.
        /// </summary>
        internal bool SettlementHasSmith()
        {
            if (Time.time < _smithCheckedAt) return _smithHere;
            _smithCheckedAt = Time.time + 10f;

            Frithstone mine = Frithstone.FindFor(Home, SettlementOwnerId);
            _smithHere = mine != null && Instances.Any(other =>
                other != null && other != this && other.IsValidSettler && other.Role == SettlerRole.Smith &&
                Frithstone.FindFor(other.Home, other.SettlementOwnerId) == mine);
            return _smithHere;
        }

        /// <summary>
        /// Returns true while hand-in uses the settler's turn: walking to a chest, waiting for
        /// chest ownership, or after handing items in. It returns false to let other work run. Most
        /// failures start a 60 s back-off through _handInGiveUpUntil. Followers never hand in, and
        /// nothing happens without a smith or without auto-equip turned on. Only repairable broken
        /// items that are not a load are taken.
        /// </summary>
        internal bool HandInBrokenGear()
        {
            if (Role == SettlerRole.Follower || _inv == null || InnConfig.AutoEquipFromStorage == null || !InnConfig.AutoEquipFromStorage.Value) return false;
            if (Time.time < _handInGiveUpUntil) return false;
            if (!SettlementHasSmith()) return false;

            List<ItemDrop.ItemData> broken = BrokenTools().Where(item => item.m_shared.m_canBeReparied && !IsLoad(item)).ToList();
            if (broken.Count == 0) return false;

            // The depot is the first storage candidate that would take at least one of the broken
            // items.
            Container depot = TakingWork(ResolveRoleStorageCandidates()).FirstOrDefault(storage => broken.Any(item => WouldTake(storage, item)));
            if (depot == null)
            {
                _handInGiveUpUntil = Time.time + 60f;
                return false;
            }

            if (!CanReachStorage(depot.gameObject))
            {
                ApproachStorage(depot.gameObject, false);
                // PathBlocked is read right after the approach request, so it reflects that
                // request.
                if (_ai.PathBlocked)
                {
                    _handInGiveUpUntil = Time.time + 60f;
                    Hold();
                    return false;
                }
                SetStatus("$inn_doing_hand_in_broken");
                return true;
            }

            Hold();
            Inventory chest = depot.GetInventory();
            // A missing inventory or chest ownership that cannot be taken returns true without a
            // back-off, so the hand-in is tried again on a later call.
            if (chest == null || !Ownership.Take(depot.m_nview)) return true;

            int handed = 0;
            foreach (ItemDrop.ItemData item in broken)
            {
                if (!WouldTake(depot, item)) continue;
                // Equipped items are unequipped before the move, so nothing leaves the inventory
                // while still worn.
                if (item.m_equipped) _body.UnequipItem(item, false);
                string name = item.m_shared.m_name;
                if (MoveIntoChest(depot, chest, item))
                {
                    handed++;
                    Diagnostics.Log("Innangard[repair]: " + PanelName + " handed its broken " + name +
                                    " in at " + depot.name + " for the smith");
                }
            }
            // Nothing moved counts as a failure and starts the 60 s back-off.
            if (handed == 0)
            {
                _handInGiveUpUntil = Time.time + 60f;
                return false;
            }

            chest.Changed(false, false);
            _inv.Changed(false, false);
            SyncEquipment();
            // Zeroing _nextGearRestock lets restocking run straight away to replace what was
            // handed in.
            _nextGearRestock = 0f;
            SetStatus("$inn_doing_hand_in_broken");
            return true;
        }

        /// <summary>
        /// Sets every broken durability item back to full. With a station given, only items that
        /// station mends are repaired; a null station repairs all of them. The inventory is marked
        /// changed only when at least one item was repaired.
        /// </summary>
        internal void RepairAllTools(CraftingStation station = null)
        {
            if (_inv == null) return;
            int repaired = 0;
            foreach (ItemDrop.ItemData item in _inv.GetAllItems())
            {
                if (item == null || !item.m_shared.m_useDurability || item.m_durability > 0f) continue;
                if (station != null && !StationMends(station, item)) continue;
                item.m_durability = item.GetMaxDurability();
                repaired++;
            }
            if (repaired > 0)
            {
                _inv.Changed(false, false);
                Diagnostics.Log("Innangard[repair]: " + PanelName + " repaired " + repaired + " item(s)" +
                                (station != null ? " at " + station.m_name : string.Empty));
            }
        }

        public string GetHoverName()
        {
            return DisplayName;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Internal wrappers that forward to the Hoverable methods.
        /// </summary>
        internal string HoverName()
        {
            return GetHoverName();
        }

        internal string HoverText()
        {
            return GetHoverText();
        }

        /// <summary>
        /// The status is read from the settler's persisted data and shown localized in its own
        /// coloured line; it is left out when the controller is not valid or the status is empty. A
        /// follower's hint offers the opposite of what it is doing for the local player: wait here
        /// while following, follow me otherwise. Other roles show the bed-choose hint only while
        /// the mark key is held. The whole string is localized once at the end so every $ token
        /// resolves.
        /// </summary>
        public string GetHoverText()
        {
            string status = Valid ? SettlerPersistence.Of(_nview.GetZDO()).Status : string.Empty;
            string caption = string.IsNullOrEmpty(status) ? string.Empty : "\n<color=#b6aa89>" + Localization.instance.Localize(status) + "</color>";
            string carry;
            if (Role == SettlerRole.Follower)
            {
                Player localFollower = Player.m_localPlayer;
                carry = localFollower != null && Follower.FollowerTargetId == localFollower.GetPlayerID() && Follower.CurrentFollowerMode == FollowerMode.Following
                    ? "\n[<color=yellow><b>" + InnInput.MenuKeys + "</b></color>] $inn_alongside_wait_here"
                    : "\n[<color=yellow><b>" + InnInput.MenuKeys + "</b></color>] $inn_alongside_follow_me";
            }
            else carry = InnInput.MarkHeld()
                ? "\n[<color=yellow><b>" + InnInput.MarkLabel + "+$KEY_Use</b></color>] $inn_bed_choose_hover"
                : string.Empty;

            return Localization.instance.Localize(DisplayName + " — " + LocalizeRole(Role) + caption +
                                                  "\n[<color=yellow><b>$KEY_Use</b></color>] $inn_carried" + carry);
        }

        /// <summary>
        /// Only a tap from the local player on a valid settler is handled; holds, non-players and
        /// remote players return false. A non-manager gets the "not yours" message, and true is
        /// returned so the use counts as handled. Managers open the settler's container.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Player player = user as Player;
            if (hold || player == null ||
                player != Player.m_localPlayer || !Valid)
                return false;

            if (Role == SettlerRole.Follower && InnInput.ModifierHeld())
            {
                // With the modifier held, the command toggles: a follower already following this
                // player is told to wait, otherwise to follow.
                var command = Follower.FollowerTargetId == player.GetPlayerID() && Follower.CurrentFollowerMode == FollowerMode.Following
                    ? FollowerCommand.WaitHere
                    : FollowerCommand.FollowMe;
                Follower.RequestFollowerCommand(player, command);
                return true;
            }

            if (!CanManage(player.GetPlayerID()))
            {
                player.Message(MessageHud.MessageType.Center, "$inn_not_yours");
                return true;
            }

            return _container != null && _container.Interact(user, false, false);
        }

        /// <summary>
        /// Returns false for every item, so using an item on a settler is never handled here.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        internal void RequestWeaponMode(WeaponMode mode)
        {
            Player player = Player.m_localPlayer;
            if (!Valid || player == null) return;
            // Sends the asking player's ID and the mode as an int through the settler's network
            // view.
            _nview.InvokeRPC("inn_SetWeaponMode", player.GetPlayerID(), (int)mode);
        }

        /// <summary>
        /// A player ID of 0 is never connected. A live Player object answers first. Otherwise each
        /// entry in the network player list is checked by reading the player ID stored on its
        /// character ZDO.
        /// </summary>
        internal static bool IsPlayerConnected(long playerId)
        {
            if (playerId == 0L) return false;
            if (Player.GetPlayer(playerId) != null) return true;
            if (ZNet.instance == null || ZDOMan.instance == null) return false;

            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                ZDO characterZdo = ZDOMan.instance.GetZDO(info.m_characterID);
                if (characterZdo != null && characterZdo.GetLong(ZDOVars.s_playerID, 0L) == playerId) return true;
            }
            return false;
        }

        // When the settler takes a hit, drop the nap and the current path and strike back at whatever hit it.
        private void OnSettlerDamaged(float damage, Character attacker)
        {
            // Zero damage, an invalid controller or a respawn are ignored. Otherwise the hit time
            // is recorded and any nap or seat is dropped.
            if (damage <= 0f || !Valid || IsRespawning) return;
            _lastDamageTime = Time.time;
            Rest.StopSleep();
            Seats.StopWaitingSit();
            _ai?.EngageAttacker(attacker);
            // Zeroing _nextEquip lets SyncEquipment re-equip right away for the fight.
            _nextEquip = 0f;
            SyncEquipment();

            // Every attacked settler pulls the settlement into the alert.
            SettlementAlarm.SettlerAttacked(Home, OwnerId, attacker);
        }

        internal static string RoleLabel(SettlerRole role)
        {
            return LocalizeRole(role);
        }

        /// <summary>
        /// askerId is 0 when there is no local player. The result is true only with both a valid
        /// view and a player.
        /// </summary>
        private bool MayAsk(out long askerId)
        {
            Player player = Player.m_localPlayer;
            askerId = player != null ? player.GetPlayerID() : 0L;
            // Checked together: a resident whose network view is not yet live would send the RPC into the void.
            return Valid && player != null;
        }

        /// <summary>
        /// When the request cannot be sent, the reason is logged instead. Any lore for the role is
        /// told before the RPC goes out.
        /// </summary>
        internal void RequestRole(SettlerRole role)
        {
            long askerId;
            if (!MayAsk(out askerId))
            {
                Diagnostics.Log("Innangard[role]: cannot ask for " + role + " on " + PanelName + " - " +
                                (Player.m_localPlayer == null ? "no local player" : "the resident's network view is not ready"));
                return;
            }
            Diagnostics.Log("Innangard[role]: asked for " + role + " on " + PanelName);

            string lore = FrithLore.ForCraft(role);
            if (lore != null) FrithLore.Tell(lore);

            _nview.InvokeRPC("inn_SetRole", askerId, (int)role);
        }

        // A guard still tied to an old-style workstation carries its shift over from the building before the
        // workstation link is dropped.
        private void MigrateLegacyWorkstation()
        {
            // Runs only on the owner, at most once every 5 s, and only when a workstation link is
            // stored. A guard without a set shift finds its slot i in the building by matching the
            // worker key to its own ZDOID, then copies that slot's start and end hours. If the
            // building holds no hours, the defaults are 6 + 8i and 14 + 8i passed through
            // WrapHour, so slot 1 defaults to 14 and 22.
            if (!Valid || !_nview.IsOwner() || Time.time < _nextWorkstationMigration) return;
            _nextWorkstationMigration = Time.time + 5f;

            ZDO z = _nview.GetZDO();
            ZDOID station = SettlerPersistence.Of(z).Workstation;
            if (station == ZDOID.None) return;

            if (Role == SettlerRole.Guard && !SettlerPersistence.Of(z).GuardShiftSet && ZDOMan.instance != null)
            {
                ZDO building = ZDOMan.instance.GetZDO(station);
                if (building != null)
                {
                    for (int i = 0; i < LegacyBuildingWorkerKeys.Length; i++)
                    {
                        if (building.GetZDOID(LegacyBuildingWorkerKeys[i]) != MyZdoid) continue;
                        SettlerPersistence.Of(z).GuardShiftStart = building.GetInt(SettlerWatch.LegacyGuardStartKeys[i], WrapHour(6 +i * 8));
                        SettlerPersistence.Of(z).GuardShiftEnd = building.GetInt(SettlerWatch.LegacyGuardEndKeys[i], WrapHour(14 +i * 8));
                        SettlerPersistence.Of(z).GuardShiftSet = true;
                        break;
                    }
                }
            }

            // The link is dropped once a workstation was found, even when no guard slot matched.
            // The current role is kept as the previous role and the status is cleared.
            SettlerPersistence.Of(z).Workstation = ZDOID.None;
            SettlerPersistence.Of(z).WorkstationPreviousRole = (int)Role;
            SetStatus(string.Empty);
        }

        /// <summary>Moves the settler's body to a point, dropping its path and intents and the velocity it had
        /// built up.</summary>
        internal void PlaceBodyAt(Vector3 destination)
        {
            // Leaving the deck and clearing approach target, path and intents come before the
            // move, so nothing steers the body back toward its old goal.
            LeaveDeck("placed somewhere else");
            _approachTarget = null;
            _ai?.ClearMove();
            _intents.Clear();

            transform.position = destination;
            // The ZDO position is written along with the transform.
            _nview.GetZDO().SetPosition(destination);

            Character body = _body;
            if (body == null || body.m_body == null) return;

            body.m_body.position = destination;
            // Velocity is zeroed only on a non-kinematic rigidbody; a kinematic one just has its
            // position set.
            if (!body.m_body.isKinematic) body.m_body.linearVelocity = Vector3.zero;
        }
    }
}
