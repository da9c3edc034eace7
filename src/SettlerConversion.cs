using System;
using System.Collections.Generic;
using System.Reflection;
using Jotunn;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Turns a clone of a player prefab into an Innangard resident.
    ///
    /// The serializable state that Character and Humanoid declare is copied from the Player onto a new SettlerBody,
    /// the components that assume a human at the controls are stripped, and the body is handed a SettlerAI.
    /// </summary>
    internal static class SettlerConversion
    {
        /// <summary>
        /// BindingFlags is a flags enum, so these belong on the call that takes it.
        /// </summary>
        private const BindingFlags DeclaredInstance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        private const float AlertRange = 20f;
        private const float WanderRange = 4f;
        private const float WanderInterval = 8f;

        /// <summary>How far off its heading the body has to be before it stops where it is and faces the way it is going.</summary>
        private const float TurnBeforeMovingAngle = 115f;

        private const float LeastHealth = 10f;
        private const float DefaultHealth = 100f;

        internal static Humanoid Convert(GameObject clone)
        {
            // Returns null, with nothing added to the clone, when the clone carries no Player;
            // callers must handle that.
            Player player = clone.GetComponent<Player>();
            if (player == null)
            {
                Jotunn.Logger.LogError("Innangard: base prefab is not a Player; settler body cannot be built.");
                return null;
            }

            // The body is added and filled while the Player is still on the clone, because the
            // fields are read from it. Stripping comes only afterwards.
            SettlerBody body = clone.AddComponent<SettlerBody>();
            // Each call copies only what that type itself declares, so both calls are needed.
            // Fields that Player itself declares are never copied.
            CopyDeclaredFields(typeof(Character), player, body);
            CopyDeclaredFields(typeof(Humanoid), player, body);

            // A resident is nobody's character. Player, PlayerController and Talker all assume a
            // human at the controls.
            body.m_name = "$inn_resident";
            body.m_faction = Character.Faction.Players;
            body.m_group = string.Empty;
            body.m_boss = false;
            // A missing setting falls back to 100, and the result is floored at 10. A setting of 0
            // gives 10, and a setting of 250 gives 250.
            body.m_health = Mathf.Max(LeastHealth, InnConfig.SettlerHealth?.Value ?? DefaultHealth);

            // Nothing on the prefab may stick to the body. It is a settler until something else
            // equips it, by which time the item parents have been rebuilt and the spawn loadout is
            // not involved.
            body.m_defaultItems = Array.Empty<GameObject>();
            body.m_randomWeapon = Array.Empty<GameObject>();
            body.m_randomArmor = Array.Empty<GameObject>();
            body.m_randomShield = Array.Empty<GameObject>();
            body.m_randomSets = Array.Empty<Humanoid.ItemSet>();
            body.m_randomItems = Array.Empty<Humanoid.RandomItem>();

            // StripComponent uses DestroyImmediate, so these components are already gone when
            // SettlerAI is added and the body is returned. A deferred Destroy would leave them
            // findable for the rest of the frame.
            StripComponent<Player>(clone);
            StripComponent<PlayerController>(clone);
            StripComponent<Talker>(clone);
            // Its Awake instantiates a default skill set that is never loaded, saved or read for a resident.
            StripComponent<Skills>(clone);

            ZNetView view = clone.GetComponent<ZNetView>();
            if (view != null)
            {
                // Persistent, so the resident's object is kept in the world save.
                view.m_persistent = true;
                // A Player clone keeps whatever network type its player template had; a resident's
                // body uses Default.
                Jotunn.Logger.LogInfo($"Innangard[net]: resident prefab inherited network type {view.m_type}; using Default");
                view.m_type = ZDO.ObjectType.Default;
            }

            // Inactive children are included. With AlwaysAnimate, animation keeps updating even
            // when no camera sees the body.
            Animator[] animators = clone.GetComponentsInChildren<Animator>(true);
            foreach (Animator animator in animators)
            {
                animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            }

            ConfigureAi(clone.AddComponent<SettlerAI>());

            return body;
        }

        private static void ConfigureAi(SettlerAI ai)
        {
            ai.m_attackPlayerObjects = false;
            ai.m_alertRange = AlertRange;
            ai.m_randomMoveRange = WanderRange;
            ai.m_randomMoveInterval = WanderInterval;
            ai.m_afraidOfFire = false;
            ai.m_avoidFire = true;
            // A resident is not a creature that flees.
            ai.m_fleeIfHurtWhenTargetCantBeReached = false;
            ai.m_fleeIfNotAlerted = false;
            ai.m_fleeIfLowHealth = 0f;
            ai.m_consumeItems = new List<ItemDrop>();
            ai.m_smoothMovement = false;
            ai.m_moveMinAngle = TurnBeforeMovingAngle;
        }

        /// <summary>
        /// Copies the instance fields that the given type itself declares from one object to another, skipping readonly ones.
        /// </summary>
        internal static void CopyDeclaredFields(Type declaringType, object from, object to)
        {
            // DeclaredOnly keeps inherited fields out, so each type in the chain is copied by its
            // own call.
            FieldInfo[] fields = declaringType.GetFields(DeclaredInstance);
            foreach (FieldInfo field in fields)
            {
                if (field.IsInitOnly)
                {
                    continue;
                }

                // Each field is tried separately, so one failure only logs a warning and the rest
                // are still copied.
                try
                {
                    // This is a shallow copy. Reference-type fields end up pointing at the same
                    // objects the player holds.
                    field.SetValue(to, field.GetValue(from));
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning($"Innangard: could not copy field {declaringType.Name}.{field.Name}: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Does nothing when the component is absent.
        /// </summary>
        internal static void StripComponent<T>(GameObject go) where T : Component
        {
            T component = go.GetComponent<T>();
            if (component != null)
            {
                UnityEngine.Object.DestroyImmediate(component);
            }
        }
    }
}
