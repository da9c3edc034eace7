/*
 * Takes over the movement of ships that are on a sea voyage and locks their helm. On the owning
 * client, the CustomFixedUpdate prefix makes the body kinematic and moves it along SeaVoyage.Pose,
 * unless players are aboard, in which case it only stamps the network time. On the server, ships
 * no one simulates are moved by writing their ZDO directly. In both cases the prefix runs the
 * ship's control, sail and rudder updates itself and skips the original. When a voyage ends,
 * Release returns the body to normal physics.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard.Trade
{
    internal static class SeaShipPatch
    {
        /// <summary>
        /// TurnRate scales how fast rotation eases toward the pose per second. UnownedEvery spaces
        /// out ZDO writes for unsimulated ships.
        /// </summary>
        private const float TurnRate = 1.2f;
        private const float UnownedEvery = 0.1f;

        /// <summary>
        /// Private Ship members are reached through Harmony accessors so the prefix can set speed
        /// and rudder and call the updates it stands in for.
        /// </summary>
        private static readonly AccessTools.FieldRef<Ship, Ship.Speed> SpeedField =
            AccessTools.FieldRefAccess<Ship, Ship.Speed>("m_speed");
        private static readonly AccessTools.FieldRef<Ship, float> RudderField =
            AccessTools.FieldRefAccess<Ship, float>("m_rudderValue");
        private static readonly System.Action<Ship, float> UpdateControlls =
            AccessTools.MethodDelegate<System.Action<Ship, float>>(AccessTools.Method(typeof(Ship), "UpdateControlls"));
        private static readonly System.Action<Ship, float, bool> UpdateSail =
            AccessTools.MethodDelegate<System.Action<Ship, float, bool>>(AccessTools.Method(typeof(Ship), "UpdateSail"));
        private static readonly System.Action<Ship, float, bool> UpdateRudder =
            AccessTools.MethodDelegate<System.Action<Ship, float, bool>>(AccessTools.Method(typeof(Ship), "UpdateRudder"));
        /// <summary>
        /// Ships this client made kinematic; Release acts only on these.
        /// </summary>
        private static readonly HashSet<Ship> Carried = new HashSet<Ship>();
        private static readonly Dictionary<Ship, float> NextUnowned = new Dictionary<Ship, float>();

        private static void SailUnowned(Ship ship, SeaVoyage.Voyage voyage)
        {
            float next;
            if (NextUnowned.TryGetValue(ship, out next) && Time.time < next)
            {
                return;
            }
            NextUnowned[ship] = Time.time + UnownedEvery;
            // Clearing above 32 entries bounds the dictionary; a dropped ship simply writes on its
            // next call without waiting.
            if (NextUnowned.Count > 32)
            {
                NextUnowned.Clear();
            }

            Vector3 point;
            Quaternion turn;
            bool fore;
            if (!SeaVoyage.Pose(voyage, out point, out turn, out fore))
            {
                return;
            }
            // Position and rotation go straight to the ZDO, since no client is running this ship's
            // body.
            ZDO zdo = ship.m_nview.GetZDO();
            zdo.SetPosition(point);
            zdo.SetRotation(turn);
            int forward = (int)(fore ? Ship.Speed.Full : Ship.Speed.Stop);
            // The forward value is written only when it differs from the stored one.
            if (zdo.GetInt(ZDOVars.s_forward, 0) != forward)
            {
                zdo.Set(ZDOVars.s_forward, forward, false);
            }
        }

        private static void Release(Ship ship)
        {
            // Runs every fixed update for ships without a voyage; the HashSet removal makes it do
            // nothing for ships never carried.
            if (!Carried.Remove(ship))
            {
                return;
            }
            if (ship.m_body != null)
            {
                ship.m_body.isKinematic = false;
                // Zeroed velocities stop the body carrying motion into resumed physics.
                ship.m_body.linearVelocity = Vector3.zero;
                ship.m_body.angularVelocity = Vector3.zero;
            }
            Diagnostics.Log("Innangard[sea]: " + Utils.GetPrefabName(ship.gameObject) + " is back in its own hands " + string.Format("at {0:0}, {1:0}", ship.transform.position.x, ship.transform.position.z));
        }

        [HarmonyPatch(typeof(Ship), nameof(Ship.CustomFixedUpdate))]
        private static class SailPatch
        {
            /// <summary>
            /// 800 is Harmony's First priority, so this prefix runs before lower-priority prefixes.
            /// </summary>
            [HarmonyPriority(800)]
            private static bool Prefix(Ship __instance, float __0)
            {
                if (__instance == null || __instance.m_nview == null || !__instance.m_nview.IsValid())
                {
                    return true;
                }
                SeaVoyage.Voyage voyage;
                if (!SeaVoyage.TryGetVoyage(__instance, out voyage))
                {
                    // With no voyage, any body this client held is released and the game's own
                    // update runs.
                    Release(__instance);
                    return true;
                }

                bool owner = __instance.m_nview.IsOwner();
                // Players aboard hold the ship in place, so the pose is not applied while they are
                // on it.
                bool carried = __instance.m_players != null && __instance.m_players.Count > 0;
                bool fore = false;

                if (owner && __instance.m_body != null)
                {
                    if (!__instance.m_body.isKinematic)
                    {
                        __instance.m_body.isKinematic = true;
                        __instance.m_body.linearVelocity = Vector3.zero;
                        __instance.m_body.angularVelocity = Vector3.zero;
                    }
                    Carried.Add(__instance);

                    if (carried)
                    {
                        ZDO held = __instance.m_nview.GetZDO();
                        // Whole seconds of network time, or 0 without ZNet. The key is written
                        // only when that second changes.
                        long now = ZNet.instance != null ? (long)ZNet.instance.GetTimeSeconds() : 0;
                        if (held.GetLong("inn_ship_held", 0L) != now)
                        {
                            held.Set("inn_ship_held", now);
                        }
                    }
                    else
                    {
                        Vector3 at;
                        Quaternion turn;
                        if (SeaVoyage.Pose(voyage, out at, out turn, out fore))
                        {
                            // The pose height shifts by the local water level's offset from sea
                            // level when that offset is within 5. For sea 30 and local 31.2, the
                            // ship rises by 1.2.
                            float local = Floating.GetLiquidLevel(at, 1f, LiquidType.Water);
                            float sea = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
                            if (local > sea - 5f && local < sea + 5f)
                            {
                                at.y += local - sea;
                            }

                            // More than 60 on XZ from the pose snaps body and transform there.
                            // Closer, MovePosition is used and rotation eases by TurnRate times
                            // the step: a 0.02 s step moves 0.024 of the way.
                            if (Utils.DistanceXZ(__instance.m_body.position, at) > 60f)
                            {
                                __instance.m_body.position = at;
                                __instance.m_body.rotation = turn;
                                __instance.transform.SetPositionAndRotation(at, turn);
                            }
                            else
                            {
                                __instance.m_body.MovePosition(at);
                                __instance.m_body.MoveRotation(Quaternion.Slerp(__instance.m_body.rotation, turn, Mathf.Clamp01(TurnRate * __0)));
                            }
                        }
                    }

                    // Full speed only when the pose says forward and no one is aboard; the rudder
                    // is always zeroed here.
                    SpeedField(__instance) = fore && !carried ? Ship.Speed.Full : Ship.Speed.Stop;
                    RudderField(__instance) = 0f;
                }
                else if (!carried && ZNet.instance != null && ZNet.instance.IsServer() && Ownership.NobodyIsSimulating(__instance.m_nview.GetZDO()))
                {
                    // Only the server moves unowned ships, and only when no players are aboard and
                    // Ownership.NobodyIsSimulating reports no simulating peer.
                    SailUnowned(__instance, voyage);
                }

                // These stand in for the original update, which the false return skips, for owners
                // and non-owners alike.
                UpdateControlls(__instance, __0);
                UpdateSail(__instance, __0, true);
                UpdateRudder(__instance, __0, true);
                return false;
            }
        }

        [HarmonyPatch(typeof(ShipControlls), nameof(ShipControlls.Interact))]
        private static class HelmPatch
        {
            /// <summary>
            /// For a ship SeaVoyage.Marked reports, interaction is refused with a false result and
            /// the original is skipped. The message shows only when the local player presses
            /// without holding.
            /// </summary>
            private static bool Prefix(ShipControlls __instance, Humanoid __0, bool __1, ref bool __result)
            {
                if (__instance == null || !SeaVoyage.Marked(__instance.m_ship))
                {
                    return true;
                }
                if (!__1 && __0 == (Humanoid)Player.m_localPlayer)
                {
                    __0.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inn_sea_on_voyage"), 0, null);
                }
                __result = false;
                return false;
            }
        }
    }
}
