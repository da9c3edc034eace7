using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Leading the shot. Attack.GetProjectileSpawnPoint is where the projectile
    /// gets its launch point and aim direction: the one place that decides both
    /// "where" and "which way". The aim is turned toward the point the target
    /// will have reached when the projectile arrives, at the shot's own speed,
    /// raised by as much as the projectile falls over that flight.
    /// </summary>
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetProjectileSpawnPoint))]
    internal static class SettlerProjectilePatches
    {
        private const float Negligible = 0.001f;
        private const float LeastSpeed = 0.1f;
        private const float MostFlightTime = 1.5f;
        // Used for bows when no Projectile component can be read.
        private const float ArrowGravity = 5f;

        /// <summary>
        /// __0 is the spawn point and __1 the aim direction. Only the network-view owner rewrites
        /// them.
        /// </summary>
        private static void Postfix(Attack __instance, ref Vector3 __0, ref Vector3 __1)
        {
            if (!(__instance?.m_character is SettlerBody npc) ||
                npc.m_nview == null || !npc.m_nview.IsValid() || !npc.m_nview.IsOwner()) return;
            Character target = __instance.m_baseAI?.GetTargetCreature();
            if (target == null || target.IsDead()) return;

            // If the shot starts inside the target's reach, launch it from the
            // shooter's center instead.
            if (Vector3.Distance(__0, target.GetCenterPoint()) < target.GetRadius() + 0.35f)
                __0 = npc.GetCenterPoint();

            Vector3 baseDir = target.GetCenterPoint() - __0;
            // A target at the spawn point has no usable direction, so the vanilla aim stays.
            if (baseDir.sqrMagnitude <= Negligible) return;

            // The vanilla aim, kept for the log.
            Vector3 aimAsVanilla = __1;
            float speed = ProjectileSpeed(__instance);
            // Example: a target 20 m off moving at 4 m/s, shot at 40 m/s, gives about 0.5 s.
            float flightTime = InterceptTime(baseDir, target.GetVelocity(), speed);
            // The projectile falls by ½gt² over the flight, so the mark is raised by as much.
            float gravity = ProjectileGravity(__instance);
            // Continuing the example, the mark moves 2 m along the target's motion, then rises
            // 0.5·5·0.5² = 0.625 m with the 5 m/s² arrow gravity.
            Vector3 mark = target.GetCenterPoint() + target.GetVelocity() * flightTime;
            if (gravity > 0f) mark += Vector3.up * (0.5f * gravity * flightTime * flightTime);
            Vector3 correction = mark - __0;
            if (correction.sqrMagnitude <= Negligible) return; // nothing to correct: vanilla aim

            // Only the direction is replaced. The launch speed comes from the unchanged attack.
            __1 = correction.normalized;
            LogCorrectionOncePerFrame(npc, target, __0, aimAsVanilla, __1,
                __instance.m_attackDrawPercentage, speed, flightTime, gravity,
                __instance.m_ammoItem?.m_shared?.m_name ?? "none");
        }

        /// <summary>
        /// The current shot's muzzle speed: the weapon's velocities plus those
        /// of the ammo's own Attack when it has a projectile. A bow interpolates
        /// m_projectileVelMin..m_projectileVel over the draw curve; any other
        /// weapon flies at m_projectileVel flat.
        /// </summary>
        internal static float ProjectileSpeed(Attack attack)
        {
            float projectileVel = attack.m_projectileVel;
            float projectileVelMin = attack.m_projectileVelMin;
            Attack ammoAttack = attack.m_ammoItem?.m_shared?.m_attack;
            AnimationCurve drawVelocityCurve = attack.m_drawVelocityCurve;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
            {
                projectileVel += ammoAttack.m_projectileVel;
                projectileVelMin += ammoAttack.m_projectileVelMin;
                drawVelocityCurve = ammoAttack.m_drawVelocityCurve;
            }
            // The 0.1 floor keeps InterceptTime's divisions by speed finite, even for a zero or
            // negative configured velocity.
            if (!attack.m_bowDraw) return Mathf.Max(projectileVel, LeastSpeed);

            // The curve maps draw fraction to the lerp factor, with the raw fraction used when
            // there is no curve. Example: min 2, max 50, factor 0.5 gives 26.
            float t = drawVelocityCurve?.Evaluate(attack.m_attackDrawPercentage)
                      ?? attack.m_attackDrawPercentage;
            return Mathf.Max(Mathf.Lerp(projectileVelMin, projectileVel, t), LeastSpeed);
        }

        /// <summary>
        /// Muzzle speed at full draw: the weapon's m_projectileVel plus that of
        /// the ammo's own Attack when it has a projectile.
        /// </summary>
        internal static float FullDrawSpeed(Attack attack, ItemDrop.ItemData ammo)
        {
            float projectileVel = attack.m_projectileVel;
            Attack ammoAttack = ammo?.m_shared?.m_attack;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
                projectileVel += ammoAttack.m_projectileVel;
            return Mathf.Max(projectileVel, LeastSpeed);
        }

        /// <summary>
        /// Fall of the projectile loosed with the given ammo, mirroring
        /// ProjectileSpeed's source choice: the ammo's own Attack decides the
        /// prefab when it has one; otherwise the weapon's prefab is used.
        /// </summary>
        internal static float ProjectileGravity(Attack attack, ItemDrop.ItemData ammo)
        {
            Attack ammoAttack = ammo?.m_shared?.m_attack;
            GameObject prefab = ammoAttack != null && ammoAttack.m_attackProjectile != null
                ? ammoAttack.m_attackProjectile : attack.m_attackProjectile;
            Projectile projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            // Negative gravity is clamped to 0, so the mark is never lowered.
            if (projectile != null) return Mathf.Max(0f, projectile.m_gravity);
            if (!attack.m_bowDraw) return 0f;
            return ArrowGravity;
        }

        /// <summary>
        /// Fall of the current shot's projectile: the ammo's own Attack decides
        /// the prefab when it has one; otherwise the weapon's prefab is used.
        /// Without a Projectile component, bows fall back to the arrow gravity
        /// and anything else to 0.
        /// </summary>
        internal static float ProjectileGravity(Attack attack)
        {
            // This must choose the same prefab as the overload that takes ammo explicitly; the two
            // differ only in where the ammo comes from.
            GameObject prefab = attack.m_attackProjectile;
            Attack ammoAttack = attack.m_ammoItem?.m_shared?.m_attack;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
                prefab = ammoAttack.m_attackProjectile;
            Projectile projectile = prefab != null ? prefab.GetComponent<Projectile>() : null;
            if (projectile != null) return Mathf.Max(0f, projectile.m_gravity);
            if (!attack.m_bowDraw) return 0f;
            return ArrowGravity;
        }

        /// <summary>
        /// Flight time to a target whose bearing and speed we know, at the
        /// muzzle speed of the current shot.
        /// </summary>
        internal static float InterceptTime(Vector3 offset, Vector3 targetVelocity,
            float projectileSpeed)
        {
            float projectileSpeedSq = projectileSpeed * projectileSpeed;
            // Solves |offset + v·t| = s·t, i.e. (v·v − s²)t² + 2(offset·v)t + offset·offset = 0.
            // Example: a stationary target 20 m away at s = 40 gives roots 0.5 and −0.5, so t =
            // 0.5 s.
            float a = targetVelocity.sqrMagnitude - projectileSpeedSq;
            float b = 2f * Vector3.Dot(offset, targetVelocity);
            float c = offset.sqrMagnitude;
            float distanceBasedTime = Mathf.Min(Mathf.Sqrt(c) / projectileSpeed, MostFlightTime);
            // When the target is as fast as the shot, the equation is linear: b·t + c = 0.
            if (Mathf.Abs(a) < Negligible)
            {
                if (Mathf.Abs(b) < Negligible) return distanceBasedTime;
                float linearTime = -c / b;
                return linearTime > 0f ? Mathf.Min(linearTime, MostFlightTime) : distanceBasedTime;
            }
            float discriminant = b * b - 4f * a * c;
            if (discriminant < 0f) return distanceBasedTime; // cannot hit: be distance-based
            float sqrtDiscriminant = Mathf.Sqrt(discriminant);
            float t0 = (-b - sqrtDiscriminant) / (2f * a);
            float t1 = (-b + sqrtDiscriminant) / (2f * a);
            // With two positive roots the earlier is taken. Otherwise Max picks the one that may
            // be positive, and the check below rejects it if not.
            float tMin = t0 > 0f && t1 > 0f ? Mathf.Min(t0, t1) : Mathf.Max(t0, t1);
            // Flight time is capped at 1.5 s. Example: 30 m at 10 m/s would give 3 s by distance,
            // but 1.5 s is returned.
            return tMin > 0f ? Mathf.Min(tMin, MostFlightTime) : distanceBasedTime;
        }

        // === diagnostics ========================================================
        // [shot-release]: the aim correction per shot, with the values it was
        // computed from.

        private static int _frameOfRecord = -1;
        private static readonly HashSet<int> LoggedThisFrame = new HashSet<int>();

        private static void LogCorrectionOncePerFrame(Character shooter, Character target, Vector3 origin,
            Vector3 asAimed, Vector3 corrected, float draw, float speed, float flightTime,
            float gravity = 0f, string ammoName = "?")
        {
            // The set is emptied on each new frame, so a shooter whose spawn point is asked for
            // several times in one frame logs only once.
            if (_frameOfRecord != Time.frameCount) { _frameOfRecord = Time.frameCount; LoggedThisFrame.Clear(); }
            if (!LoggedThisFrame.Add(shooter.GetInstanceID())) return;
            Diagnostics.Log(
                $"Innangard[shot-release]: target={target.name} " +
                $"dist={Vector3.Distance(origin, target.GetCenterPoint()):0.0} " +
                $"draw={draw:0.00} speed={speed:0.0} flight={flightTime:0.000}s " +
                $"targetSpeed={target.GetVelocity().magnitude:0.0} " +
                $"gravity={gravity:0.0} ammo={ammoName} " +
                $"corrected={Vector3.Angle(asAimed, corrected):0.0}deg");
        }
    }
}
