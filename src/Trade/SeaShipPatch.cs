using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Holds a ship to the lane while it is making its way between two settlements.
    ///
    /// While a voyage stands and this peer owns the ship, its rigidbody is kinematic and every
    /// frame the hull is moved toward the place and the heading the voyage works out for it.
    /// Collisions with nearby ships are switched off meanwhile, and a ship nobody simulates
    /// has the voyage's pose written to its ZDO. When the voyage ends the body is handed back
    /// to the engine.
    /// </summary>
    internal static class SeaShipPatch
    {
        /// <summary>
        /// A Slerp fraction per second. At a 0.02 s step it closes 2.4% of the remaining turn, and
        /// Clamp01 caps the fraction at the whole turn once a step passes about 0.83 s.
        /// </summary>
        private const float TurnRate = 1.2f;
        // How fast, in metres a second, a ship with people aboard closes on where its voyage
        // says it should be, rather than jumping there.
        private const float RiderCatchUp = 21f;
        // How fast, in degrees a second, a ship with people aboard may turn.
        private const float RiderTurn = 15f;
        // A measured speed above this, in metres a second, is a jump and not motion.
        private const float NotAVelocity = 40f;
        // How often, in seconds, the pose of a ship nobody simulates is written to its ZDO.
        private const float UnownedEvery = 0.1f;
        // How often, in seconds, a carried ship looks for ships near it to pass through.
        private const float PassThroughEvery = 3f;
        // How close, in metres, another ship must be for collisions with it to be switched off.
        private const float PassThroughNear = 80f;
        // How often, in seconds, the switched-off pairs are set again, in case a hull's
        // colliders were rebuilt in the meantime.
        private const float ReapplyEvery = 20f;
        /// <summary>
        /// These reach private members of Ship by name, and each name has to match the game's.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> SpeedField =
            AccessTools.FieldRefAccess<Ship, Ship.Speed>("m_speed");
        private static readonly AccessTools.FieldRef<Ship, float> RudderField =
            AccessTools.FieldRefAccess<Ship, float>("m_rudderValue");
        private static readonly System.Action<Ship, float> UpdateControlls =
            AccessTools.MethodDelegate<System.Action<Ship, float>>(
                AccessTools.Method(typeof(Ship), "UpdateControlls"));
        private static readonly System.Action<Ship, float, bool> UpdateSail =
            AccessTools.MethodDelegate<System.Action<Ship, float, bool>>(
                AccessTools.Method(typeof(Ship), "UpdateSail"));
        private static readonly System.Action<Ship, float, bool> UpdateRudder =
            AccessTools.MethodDelegate<System.Action<Ship, float, bool>>(
                AccessTools.Method(typeof(Ship), "UpdateRudder"));
        /// <summary>
        /// The ships whose body this peer made kinematic. Only these are handed back by Release.
        /// </summary>
        private static readonly HashSet<Ship> Carried = new HashSet<Ship>();
        private static readonly Dictionary<Ship, float> NextCatchUpLog = new Dictionary<Ship, float>();
        /// <summary>
        /// Keyed by body rather than ship because GroundPatch finds the deck through the player's
        /// ground body.
        /// </summary>
        private static readonly Dictionary<Rigidbody, Motion> Motions = new Dictionary<Rigidbody, Motion>();
        private static readonly AccessTools.FieldRef<Character, Rigidbody> LastGroundBody =
            AccessTools.FieldRefAccess<Character, Rigidbody>("m_lastGroundBody");
        private static readonly AccessTools.FieldRef<Character, float> GroundForceTimer =
            AccessTools.FieldRefAccess<Character, float>("m_groundForceTimer");
        private static readonly Dictionary<Ship, float> NextUnowned = new Dictionary<Ship, float>();
        private static readonly Dictionary<Ship, float> NextPassThrough = new Dictionary<Ship, float>();
        // Each ship's own colliders, kept because GetComponentsInChildren allocates. Recheck
        // reads them again when their count changes or one of them was destroyed.
        private static readonly Dictionary<Ship, Collider[]> HullColliders = new Dictionary<Ship, Collider[]>();
        // The other ships this hull has been made to ignore.
        private static readonly Dictionary<Ship, List<Ship>> IgnorePairs = new Dictionary<Ship, List<Ship>>();
        private static readonly Dictionary<Ship, float> NextReapply = new Dictionary<Ship, float>();
        private static readonly List<Collider> Recount = new List<Collider>();
        private static readonly List<Ship> Gone = new List<Ship>();

        /// <summary>
        /// What Measure remembers of a hull between frames. Known keeps a hull's first frame
        /// from being measured against a pose it never had.
        /// </summary>
        private sealed class Motion
        {
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Velocity;
            internal Vector3 Spin;
            internal bool Known;
        }

        /// <summary>
        /// Works out a hull's velocity and spin from how its body moved since the last frame,
        /// since a body moved by hand keeps no velocity of its own. A frame that moves faster
        /// than <see cref="NotAVelocity"/>, or whose axis is not a number, is read as zero.
        /// </summary>
        private static void Measure(Ship ship, float dt)
        {
            Rigidbody body = ship.m_body;
            // A step of zero time would divide by zero below.
            if (body == null || dt <= 0f)
            {
                return;
            }

            if (!Motions.TryGetValue(body, out Motion motion))
            {
                // Clearing drops Known for every hull, so each one gives no velocity again until
                // it has been measured on a second frame.
                if (Motions.Count > 32)
                {
                    // One entry per hull ever simulated; a ship that has gone is rebuilt the next
                    // time there is work for it.
                    Motions.Clear();
                }

                motion = new Motion();
                Motions[body] = motion;
            }

            Vector3 position = body.position;
            Quaternion rotation = body.rotation;
            if (motion.Known)
            {
                // A hull that moves 0.5 m in a 0.02 s step reads 25 m/s. A 1 m move in the same
                // step reads 50 m/s, which is above the limit and counts as a jump.
                Vector3 velocity = (position - motion.Position) / dt;
                Quaternion step = rotation * Quaternion.Inverse(motion.Rotation);
                step.ToAngleAxis(out float angle, out Vector3 axis);
                // ToAngleAxis gives 0 to 360 degrees, so 350 becomes -10 and a small turn the
                // other way is not read as nearly a full one.
                if (angle > 180f)
                {
                    angle -= 360f;
                }

                bool taken = velocity.sqrMagnitude > NotAVelocity * NotAVelocity
                             || float.IsNaN(axis.x) || float.IsInfinity(axis.x);
                motion.Velocity = taken ? Vector3.zero : velocity;
                // This is radians a second. A 3 degree turn in 0.02 s gives about 2.6.
                motion.Spin = taken ? Vector3.zero : axis * (angle * Mathf.Deg2Rad / dt);
            }

            motion.Position = position;
            motion.Rotation = rotation;
            motion.Known = true;
        }

        /// <summary>
        /// Writes the pose a voyage is in onto the ZDO of a ship nobody is simulating, so the
        /// ship is where its voyage says when it is loaded again.
        /// </summary>
        private static void SailUnowned(Ship ship, SeaVoyage.Voyage voyage)
        {
            if (NextUnowned.TryGetValue(ship, out float next) && Time.time < next)
            {
                return;
            }

            NextUnowned[ship] = Time.time + UnownedEvery;
            // Clearing forgets only the throttles, so at worst a ship is written again before its
            // 0.1 s are up.
            if (NextUnowned.Count > 32)
            {
                NextUnowned.Clear();
            }

            if (!SeaVoyage.Pose(voyage, out Vector3 where, out Quaternion heading, out bool draft))
            {
                return;
            }

            ZDO zdo = ship.m_nview.GetZDO();
            zdo.SetPosition(where);
            zdo.SetRotation(heading);
            // Written only where it differs.
            int forward = draft ? (int)Ship.Speed.Full : (int)Ship.Speed.Stop;
            // The speed is set only when it differs, while the pose is written on every pass.
            if (zdo.GetInt(ZDOVars.s_forward) != forward)
            {
                zdo.Set(ZDOVars.s_forward, forward);
            }
        }

        /// <summary>
        /// Lets this hull sail through the ships near it instead of meeting them. Run only for
        /// a ship this peer is carrying along a lane.
        /// </summary>
        private static void PassThroughBoats(Ship ship)
        {
            if (NextPassThrough.TryGetValue(ship, out float next) && Time.time < next)
            {
                return;
            }

            NextPassThrough[ship] = Time.time + PassThroughEvery;
            if (!IgnorePairs.TryGetValue(ship, out List<Ship> ignored))
            {
                ignored = new List<Ship>();
                IgnorePairs[ship] = ignored;
            }

            // Nearness is measured on the horizontal only.
            Vector3 at = ship.transform.position;
            // Every ReapplyEvery the pairs already ignored are set again, with the colliders
            // counted afresh, in case a hull was rebuilt.
            bool reapply = !NextReapply.TryGetValue(ship, out float nextReapply)
                           || Time.time >= nextReapply;
            if (reapply)
            {
                NextReapply[ship] = Time.time + ReapplyEvery;
                // Recheck does nothing for a hull whose colliders were never read, so the first
                // pass reapplies nothing.
                Recheck(ship);
            }

            foreach (IMonoUpdater updater in Ship.Instances)
            {
                Ship other = updater as Ship;
                if (other == null || other == ship
                    || Utils.DistanceXZ(other.transform.position, at) > PassThroughNear)
                {
                    continue;
                }

                // Pairs that are already ignored are touched only on a reapply. The other hull is
                // rechecked first, so a stale array is replaced before it is used.
                if (ignored.Contains(other))
                {
                    if (reapply)
                    {
                        Recheck(other);
                        SetPairIgnored(ship, other, true);
                    }
                }
                else
                {
                    // A pair stays ignored after the other ship sails beyond 80 m, until Release
                    // restores it.
                    SetPairIgnored(ship, other, true);
                    ignored.Add(other);
                }
            }
        }

        /// <summary>
        /// Counts this hull's colliders again and replaces the remembered array with a fresh
        /// one if the count has moved or one of them was destroyed. The count is taken into a
        /// scratch list so a look that finds no change allocates nothing.
        /// </summary>
        private static void Recheck(Ship ship)
        {
            if (!HullColliders.TryGetValue(ship, out Collider[] known))
            {
                return;
            }

            Recount.Clear();
            // Inactive children are included, the same as in CollidersOf.
            ship.GetComponentsInChildren(true, Recount);
            // Count moved, or a stored entry went null: destroyed without the array's length
            // ever changing.
            bool changed = Recount.Count != known.Length;
            for (int i = 0; i < known.Length && !changed; i++)
            {
                changed = known[i] == null;
            }

            if (changed)
            {
                // ToArray copies the list, so the scratch list can be cleared below.
                HullColliders[ship] = Recount.ToArray();
            }

            Recount.Clear();
        }

        /// <summary>
        /// The remembered colliders of a hull, read the first time they are asked for; ships
        /// that were destroyed are forgotten before a new one is added.
        /// </summary>
        private static Collider[] CollidersOf(Ship ship)
        {
            if (!HullColliders.TryGetValue(ship, out Collider[] colliders))
            {
                // Destroyed ships are pruned only when a new hull is added, which keeps the
                // dictionary from growing with dead keys.
                PruneDestroyed();
                colliders = ship.GetComponentsInChildren<Collider>(true);
                HullColliders[ship] = colliders;
            }

            return colliders;
        }

        /// <summary>Switches collisions between this hull and another off or back on, pair by
        /// pair. Triggers are left out.</summary>
        private static void SetPairIgnored(Ship ship, Ship other, bool ignored)
        {
            Collider[] mine = CollidersOf(ship);
            foreach (Collider theirs in CollidersOf(other))
            {
                if (theirs == null || theirs.isTrigger)
                {
                    continue;
                }

                foreach (Collider own in mine)
                {
                    if (own != null && !own.isTrigger)
                    {
                        // One call is made for each pair of solid colliders, so the cost is the
                        // product of the two counts.
                        Physics.IgnoreCollision(own, theirs, ignored);
                    }
                }
            }
        }

        /// <summary>
        /// Puts back, pair by pair, the collisions between this hull and every other ship
        /// it was made to ignore, and forgets them.
        /// </summary>
        private static void RestoreBoats(Ship ship)
        {
            if (!IgnorePairs.TryGetValue(ship, out List<Ship> ignored))
            {
                return;
            }

            // The entry is removed first because SetPairIgnored can reach PruneDestroyed. Its
            // RemoveAll would otherwise change the list being walked here whenever it drops a
            // null.
            IgnorePairs.Remove(ship);
            foreach (Ship other in ignored)
            {
                if (other != null)
                {
                    SetPairIgnored(ship, other, false);
                }
            }
        }

        /// <summary>Forgets every remembered ship that has been destroyed, including the
        /// references other ships' lists hold.</summary>
        private static void PruneDestroyed()
        {
            Gone.Clear();
            foreach (Ship known in HullColliders.Keys)
            {
                // A destroyed ship is still a key but compares equal to null. It is gathered into
                // Gone because a collection cannot be changed while it is walked.
                if (known == null)
                {
                    Gone.Add(known);
                }
            }

            foreach (Ship carried in Carried)
            {
                if (carried == null)
                {
                    Gone.Add(carried);
                }
            }

            foreach (Ship known in NextPassThrough.Keys)
            {
                if (known == null)
                {
                    Gone.Add(known);
                }
            }

            foreach (Ship known in IgnorePairs.Keys)
            {
                if (known == null)
                {
                    Gone.Add(known);
                }
            }

            // Motions is not pruned here. It is keyed by body and has its own cap.
            foreach (Ship gone in Gone)
            {
                HullColliders.Remove(gone);
                Carried.Remove(gone);
                NextPassThrough.Remove(gone);
                NextCatchUpLog.Remove(gone);
                NextUnowned.Remove(gone);
                IgnorePairs.Remove(gone);
                NextReapply.Remove(gone);
            }

            foreach (List<Ship> interest in IgnorePairs.Values)
            {
                interest.RemoveAll(other => other == null);
            }

            Gone.Clear();
        }

        private static void Release(Ship ship)
        {
            // This returns at once for a ship this peer never carried, which makes the call on
            // every frame cheap.
            if (!Carried.Remove(ship))
            {
                return;
            }

            // Restoring comes before the colliders are forgotten so the remembered arrays are
            // used. Another carried ship that still lists this one ignores the pair again on its
            // next reapply.
            RestoreBoats(ship);
            NextPassThrough.Remove(ship);
            HullColliders.Remove(ship);
            NextReapply.Remove(ship);
            PruneDestroyed();
            NextCatchUpLog.Remove(ship);
            if (ship.m_body != null)
            {
                Motions.Remove(ship.m_body);
            }

            if (ship.m_body != null)
            {
                // The velocities are zeroed so the engine does not pick the hull up with motion it
                // never had.
                ship.m_body.isKinematic = false;
                ship.m_body.linearVelocity = Vector3.zero;
                ship.m_body.angularVelocity = Vector3.zero;
            }

            Diagnostics.Log($"Innangard[sea]: {Utils.GetPrefabName(ship.gameObject)} is back in its own hands " +
                            $"at {ship.transform.position.x:0}, {ship.transform.position.z:0}");
        }

        /// <summary>
        /// Adds the motion of a carried deck to the local player's ground velocity: a hull that
        /// is moved by hand gives its riders nothing of its own motion, so the velocity and spin
        /// Measure read off it are applied at the point where the player stands.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyGroundForce")]
        private static class GroundPatch
        {
            private static void Postfix(Character __instance, ref Vector3 vel)
            {
                // Only the local player is given deck motion.
                if (Motions.Count == 0 || __instance == null || __instance != Player.m_localPlayer)
                {
                    return;
                }

                Rigidbody deck = LastGroundBody(__instance);
                if (deck == null || !Motions.TryGetValue(deck, out Motion motion) || !motion.Known
                    || GroundForceTimer(__instance) > 0f || !__instance.IsOnGround())
                {
                    return;
                }

                // The deck's velocity where the player stands, less what the body itself
                // already reports there; only the horizontal part is added.
                Vector3 at = __instance.transform.position;
                // This is the point velocity of a rigid body. A spin of 0.1 rad/s about the
                // vertical, with the player 5 m from the hull's position, adds 0.5 m/s sideways.
                Vector3 deckVelocity = motion.Velocity + Vector3.Cross(motion.Spin, at - motion.Position);
                Vector3 heldVelocity = deck.GetPointVelocity(at);
                // Subtracting what the body already reports keeps motion the engine applies from
                // being counted twice.
                Vector3 ride = deckVelocity - heldVelocity;
                ride.y = 0f;
                vel += ride;
            }
        }

        /// <summary>
        /// A player who logs out aboard a ship on a voyage is saved at the shore the voyage
        /// names rather than in the sea where the ship was. Only where the voyage knows its
        /// shore; otherwise the game's own logout point stands.
        /// </summary>
        [HarmonyPatch(typeof(PlayerProfile), "SaveLogoutPoint")]
        private static class LogoutPatch
        {
            private static void Postfix(PlayerProfile __instance)
            {
                Player leaving = Player.m_localPlayer;
                if (__instance == null || leaving == null || leaving.IsDead() || ZNet.instance == null)
                {
                    return;
                }

                Ship ship = leaving.GetStandingOnShip();
                // The standing check can miss a player who is attached to the hull or briefly in
                // the air above the deck.
                if (ship == null && (leaving.IsAttachedToShip() || !leaving.IsOnGround()))
                {
                    // Aboard one the player is not seen to be standing on - attached to it,
                    // or off the deck for a moment.
                    ship = Ship.GetLocalShip();
                }

                if (ship == null || !SeaVoyage.TryGetVoyage(ship, out SeaVoyage.Voyage voyage)
                    || !SeaVoyage.Shore(voyage, out Vector3 shore))
                {
                    return;
                }

                // This runs after the game's own save, so it replaces the point just written.
                __instance.SetLogoutPoint(shore);
                Diagnostics.Log($"Innangard[sea]: {leaving.GetPlayerName()} was saved aboard " +
                                $"{Utils.GetPrefabName(ship.gameObject)} on a voyage; comes back ashore at " +
                                $"{shore.x:0}, {shore.z:0} rather than in the sea where the ship was");
            }
        }

        /// <summary>
        /// Keeps the helm of a ship on a voyage from being taken: the lane steers her, and the
        /// player is told so.
        /// </summary>
        [HarmonyPatch(typeof(ShipControlls), "Interact")]
        private static class HelmPatch
        {
            private static bool Prefix(ShipControlls __instance, Humanoid __0, bool __1, ref bool __result)
            {
                if (__instance == null || !SeaVoyage.Marked(__instance.m_ship))
                {
                    return true;
                }

                // Tell the local player why the helm will not answer.
                if (!__1 && __0 == Player.m_localPlayer)
                {
                    __0.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_sea_on_voyage"));
                }

                // Returning false skips the original, and the interaction reports that nothing was
                // used.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Ship), "CustomFixedUpdate")]
        private static class SailPatch
        {
            /// <summary>
            /// This runs ahead of prefixes at default priority.
            /// </summary>
            [HarmonyPriority(800)]
            private static bool Prefix(Ship __instance, float __0)
            {
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return true;
                }

                if (!SeaVoyage.TryGetVoyage(__instance, out SeaVoyage.Voyage voyage))
                {
                    // Not on a voyage: the engine has the ship, and nothing measured for it is
                    // kept.
                    if (Motions.Count > 0 && __instance.m_body != null)
                    {
                        Motions.Remove(__instance.m_body);
                    }

                    // A voyage that ended while this peer carried the ship gives the body and
                    // its collisions back here.
                    Release(__instance);
                    return true;
                }

                bool own = __instance.m_nview.IsOwner();
                bool hasPlayer = __instance.m_players != null && __instance.m_players.Count > 0;
                // Whether the voyage has the ship under way this frame; reset every frame.
                bool draft = false;
                // Every ship on a voyage is measured, owned or not, so riders on a ship another
                // peer moves still get its motion.
                Measure(__instance, __0);
                if (own && __instance.m_body != null)
                {
                    // Only the first owned frame switches the body over, and its engine velocities
                    // are cleared then.
                    if (!__instance.m_body.isKinematic)
                    {
                        __instance.m_body.isKinematic = true;
                        __instance.m_body.linearVelocity = Vector3.zero;
                        __instance.m_body.angularVelocity = Vector3.zero;
                    }

                    // Adding every frame is harmless because a set keeps one entry.
                    Carried.Add(__instance);
                    PassThroughBoats(__instance);
                    if (SeaVoyage.Pose(voyage, out Vector3 where, out Quaternion heading, out draft))
                    {
                        // The keel follows the water where it stands, as long as that is close
                        // to the sea level.
                        float water = Floating.GetLiquidLevel(where, 1f, LiquidType.Water);
                        float seaLevel = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                        // The keel follows the water only within 5 m of sea level. With the sea at
                        // 30 and the water read at 31.2, the hull rises 1.2 m, while a reading
                        // outside the band is ignored.
                        if (water > seaLevel - 5f && water < seaLevel + 5f)
                        {
                            where.y += water - seaLevel;
                        }

                        Vector3 at = __instance.m_body.position;
                        float astray = Utils.DistanceXZ(at, where);
                        bool manned = hasPlayer;
                        // The distance is horizontal. A manned hull is never put straight back,
                        // whatever the distance.
                        if (astray > 60f && !manned)
                        {
                            // An empty hull that has strayed far is put straight back on its
                            // lane.
                            __instance.m_body.position = where;
                            __instance.m_body.rotation = heading;
                            __instance.transform.SetPositionAndRotation(where, heading);
                        }
                        else
                        {
                            // A hull with people aboard closes on its lane at a bounded pace,
                            // so they are carried along rather than left behind.
                            float pace = RiderCatchUp * __0;
                            Quaternion hand = Quaternion.Slerp(__instance.m_body.rotation, heading, Mathf.Clamp01(TurnRate * __0));
                            if (manned && astray > pace)
                            {
                                // Toward where the lane has it, no further than the pace.
                                Vector3 course = where - at;
                                course.y = 0f;
                                where = new Vector3(at.x, where.y, at.z) + course.normalized * pace;
                                if (!SeaShipPatch.NextCatchUpLog.TryGetValue(__instance, out float logged)
                                    || Time.time >= logged)
                                {
                                    // A ship that stays behind logs this at most once every 5
                                    // seconds.
                                    SeaShipPatch.NextCatchUpLog[__instance] = Time.time + 5f;
                                    Diagnostics.Log($"Innangard[sea]: {Utils.GetPrefabName(__instance.gameObject)} " +
                                        $"with {__instance.m_players.Count} player(s) aboard is {astray:0}m from " +
                                        $"where its voyage says; making it up at {RiderCatchUp:0}m/s rather than jumping");
                                }
                            }

                            __instance.m_body.MovePosition(where);
                            // With people aboard the turn is bounded as well.
                            if (manned)
                            {
                                // At 15 degrees a second and a 0.02 s step, the turn is 0.3
                                // degrees per step.
                                hand = Quaternion.RotateTowards(__instance.m_body.rotation, hand, RiderTurn * __0);
                            }

                            __instance.m_body.MoveRotation(hand);
                        }
                    }

                    // The engine is told the ship is under way only while the voyage says so.
                    SpeedField(__instance) = draft ? Ship.Speed.Full : Ship.Speed.Stop;
                    RudderField(__instance) = 0f;
                }
                else if (!hasPlayer && ZNet.instance != null
                         && ZNet.instance.IsServer() && Ownership.NobodyIsSimulating(__instance.m_nview.GetZDO()))
                {
                    // A ship nobody simulates has its voyage's pose written to its ZDO.
                    SailUnowned(__instance, voyage);
                }

                // The original is skipped, but these three updates of the game still run for every
                // ship on a voyage.
                UpdateControlls(__instance, __0);
                UpdateSail(__instance, __0, true);
                UpdateRudder(__instance, __0, true);
                return false;
            }
        }

        /// <summary>
        /// Nothing kept for the ships of one world is carried into the next.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class WorldLeftPatch
        {
            private static void Postfix()
            {
                // The hulls of the world just left are gone with it, so nothing kept here is
                // released one by one.
                Carried.Clear();
                NextPassThrough.Clear();
                HullColliders.Clear();
                IgnorePairs.Clear();
                NextReapply.Clear();
                NextCatchUpLog.Clear();
                NextUnowned.Clear();
                Motions.Clear();
            }
        }
    }
}
