using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// Turns a copy of the player prefab into a resident's body. The Player's character fields
    /// move onto a SettlerBody, the player-only components come off, and a SettlerAI is added.
    /// </summary>
    internal static class SettlerConversion
    {
        /// <summary>
        /// DeclaredOnly makes each call copy only the fields of the one type passed, so base and
        /// derived fields are copied in separate passes.
        /// </summary>
        private const BindingFlags DeclaredInstance =
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Range at which the resident becomes alerted.
        private const float AlertRange = 20f;
        // How far a resident strays when it has nothing to do.
        private const float WanderRange = 4f;
        // How long a resident waits between strolls.
        private const float WanderInterval = 8f;
        // Angle beyond which the body turns before it moves.
        private const float TurnBeforeMovingAngle = 115f;
        // Floor and fallback for the configured resident health.
        private const float LeastHealth = 10f;
        private const float DefaultHealth = 100f;

        /// <summary>
        /// Returns the new body, or null when the copy is not a player.
        /// </summary>
        internal static Humanoid Convert(GameObject clone)
        {
            Player player = clone.GetComponent<Player>();
            // The body is built from Player fields, so without a Player there is nothing to copy.
            if (player == null)
            {
                Jotunn.Logger.LogError("Innangard: base prefab is not a Player; settler body cannot be built.");
                return null;
            }

            // A copy is made before the player parts come off, so the body keeps the Character and
            // Humanoid settings; the field set differs per declaring type because DeclaredOnly
            // skips inherited fields.
            SettlerBody body = clone.AddComponent<SettlerBody>();

            // Character first, then Humanoid, so the more derived values are applied last.
            CopyDeclaredFields(typeof(Character), player, body);
            CopyDeclaredFields(typeof(Humanoid), player, body);

            // The copied values came from the player and are replaced here, so the resident
            // neither reads as a player nor joins a monster group.
            body.m_name = "$inn_resident";
            body.m_faction = Character.Faction.Players;
            body.m_group = string.Empty;
            body.m_boss = false;
            // Configured resident health, never below the floor.
            body.m_health = Mathf.Max(LeastHealth, InnConfig.SettlerHealth?.Value ?? DefaultHealth);

            // A resident starts with nothing of its own.
            body.m_defaultItems = Array.Empty<GameObject>();
            body.m_randomWeapon = Array.Empty<GameObject>();
            body.m_randomArmor = Array.Empty<GameObject>();
            body.m_randomShield = Array.Empty<GameObject>();
            body.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            body.m_randomItems = Array.Empty<Humanoid.RandomItem>();

            // The player-only components come off.
            StripComponent<Player>(clone);
            StripComponent<PlayerController>(clone);
            StripComponent<Talker>(clone);
            StripComponent<Skills>(clone);

            ZNetView view = clone.GetComponent<ZNetView>();
            // A resident is persistent and uses the default network type.
            if (view != null)
            {
                view.m_persistent = true;
                Jotunn.Logger.LogInfo($"Innangard[net]: resident prefab inherited network type {view.m_type}; using Default");
                // Whatever type the player prefab carried is replaced, and the old value is logged
                // first.
                view.m_type = ZDO.ObjectType.Default;
            }
            // Animate even when off screen.
            foreach (Animator animator in clone.GetComponentsInChildren<Animator>(true))
            {
                // With culling, an animator off screen would stop updating, and the body's pose
                // and animation events would stop with it.
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            SettlerAI ai = clone.AddComponent<SettlerAI>();
            ConfigureAi(ai);

            return body;
        }

        private static void ConfigureAi(SettlerAI ai)
        {
            ai.m_attackPlayerObjects = false;
            ai.m_alertRange = AlertRange;
            ai.m_randomMoveRange = WanderRange;
            ai.m_randomMoveInterval = WanderInterval;
            // Fire is not feared, only walked around.
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = true;
            // The resident never flees.
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_consumeItems = new List<ItemDrop>();
            // Together with the turn angle, a target more than 115 degrees to one side makes the
            // body turn in place first instead of walking in a wide arc.
            ai.m_smoothMovement = false;
            ai.m_moveMinAngle = TurnBeforeMovingAngle;
        }

        /// <summary>
        /// Copies every writable instance field that the given type declares, public or not;
        /// readonly fields are skipped, and a field that cannot be set is logged and left as it
        /// was, so one failure does not stop the rest.
        /// </summary>
        private static void CopyDeclaredFields(Type declaringType, object from, object to)
        {
            foreach (FieldInfo field in declaringType.GetFields(DeclaredInstance))
            {
                if (field.IsInitOnly)
                {
                    continue;
                }

                try
                {
                    field.SetValue(to, field.GetValue(from));
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning($"Innangard: could not copy field {declaringType.Name}.{field.Name}: {ex.Message}");
                }
            }
        }

        private static void StripComponent<T>(GameObject go) where T : Component
        {
            T component = go.GetComponent<T>();
            if (component != null)
            {
                // Removed at once rather than at the end of the frame, so the components are
                // already gone when SettlerAI is added and when the prefab is next used.
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
    }

    /// <summary>
    /// Looting a resident's grave does not grant the boost a player's own tombstone gives.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.GiveBoost))]
    internal static class SettlerGraveBoostPatch
    {
        private static bool Prefix(TombStone __instance)
        {
            Container grave = __instance != null ? __instance.GetComponent<Container>() : null;
            // A tombstone with no container is never a resident's grave, so the normal boost goes
            // ahead.
            return grave == null || !SettlerPresence.IsSettlerGrave(grave);
        }
    }
}
