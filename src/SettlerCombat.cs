/*
 * Guards, re-aims and logs projectile attacks made by SettlerBody characters whose network view is
 * valid and owned locally, and logs hits settlers deal. SettlerProjectilePatches postfixes
 * Attack.GetProjectileSpawnPoint to replace the direction with one that leads the target and is
 * lifted for gravity drop. SettlerShotReleaseGuard prefixes Attack.OnAttackTrigger, fetches origin
 * and direction through that same patched method, and sweeps the resulting arc with spherecasts.
 * When the arc is blocked it cancels the release and stores a per-shooter mark that MustReposition
 * reads. The logging classes watch Projectile.Setup, Projectile.OnHit, Character.RPC_Damage and
 * Character.ApplyDamage without changing their outcome. The static Hits and Overlaps buffers are
 * shared by every query, so each result must be read before the next cast.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    // The release is the last cheap chokepoint: make the same spherecast the projectile makes
    // along the real velocity path before Attack releases the shot.
    //
    // Confirming an enemy in the lane is important. Without that, this guard would teach NPCs to
    // wait for their only clear aim.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    internal static class SettlerShotReleaseGuard
    {
        // The arrow must fit through a bow window, not pass without brushing its edge.
        private const float ArrowClearanceRadius = 0.045f;
        /// <summary>
        /// A block mark lives 15 s from the latest blocked release; MarkBlockedShot overwrites the
        /// mark, so each new block renews it.
        /// </summary>
        private const float BlockedShotRetrySeconds = 15f;
        /// <summary>
        /// The shooter must move at least 1.25 m horizontally from where the block was recorded
        /// before MustReposition stops reporting true.
        /// </summary>
        private const float BlockedShotMoveToRetry = 1.25f;
        /// <summary>
        /// One mark per shooter instance ID: the blocked target's instance ID, the shooter's
        /// position at the block, and the Time.time at which the mark lapses.
        /// </summary>
        private sealed class BlockedShotMark
        {
            internal int TargetId;
            internal Vector3 Position;
            internal float ExpiresAt;
        }
        /// <summary>
        /// Static throttles shared by all shooters: the targetless report fires at most every 3 s,
        /// and the blocked event at most every 1 s.
        /// </summary>
        private static float _nextTargetlessReport;
        private static float _nextBlockedReport;
        /// <summary>
        /// A NonAlloc query that fills all 64 slots may have dropped hits, so the trajectory test
        /// treats a full buffer as blocked.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Collider[] Overlaps = new Collider[32];
        /// <summary>
        /// Keyed by the shooter's GetInstanceID, so each shooter keeps at most one mark.
        /// </summary>
        private static readonly Dictionary<int, BlockedShotMark> BlockedShots
            = new Dictionary<int, BlockedShotMark>();
        /// <summary>
        /// -5 sets every bit except bit 2, Unity's built-in Ignore Raycast layer; the named layers
        /// are ORed in so they are included either way.
        /// </summary>
        private static readonly int ShotMask = -5 | LayerMask.GetMask("piece", "piece_nonsolid",
            "static_solid", "terrain", "vehicle", "blocker", "pathblocker");

        // A living enemy character in the lane is a valid hit, never cover.
        internal static bool IsEnemyInLane(Collider collider, Character shooter)
        {
            // GetComponentInParent maps a child or limb collider to its owning character; a null
            // collider yields false.
            Character hit = collider != null ? collider.GetComponentInParent<Character>() : null;
            // Excludes the shooter itself and dead characters, and requires BaseAI.IsEnemy, so
            // allies or neutrals in the lane count as cover.
            return hit != null && hit != shooter && !hit.IsDead() && BaseAI.IsEnemy(shooter, hit);
        }

        /// <summary>
        /// Prefers the settler's non-empty PanelName, then the GameObject name, and "?" for a null
        /// shooter.
        /// </summary>
        private static string ShooterName(Character shooter)
        {
            SettlerController who = shooter != null ? shooter.GetComponent<SettlerController>() : null;
            return who != null && !string.IsNullOrEmpty(who.PanelName)
                ? who.PanelName
                : (shooter != null ? shooter.name : "?");
        }

        [HarmonyPrefix]
        private static bool Prefix(Attack __instance)
        {
            if (__instance == null || __instance.m_attackType != Attack.AttackType.Projectile
                || !(__instance.m_character is SettlerBody body)
                || body.m_nview == null || !body.m_nview.IsValid() || !body.m_nview.IsOwner())
            {
                return true;
            }

            // A null m_baseAI yields a null target through the ?. operator, which is handled the
            // same way as a dead target.
            Character target = __instance.m_baseAI?.GetTargetCreature();
            if (target == null || target.IsDead())
            {
                if (Diagnostics.Enabled && Time.time >= _nextTargetlessReport)
                {
                    _nextTargetlessReport = Time.time + 3f;
                    Diagnostics.Log("Innangard[shot-los-release]: " + ShooterName(body)
                        + " cancels projectile release; target is no longer valid");
                }
                // With no living target there is nothing to lead, so the release is cancelled. It
                // is reported at most every 3 s across all shooters, and only when diagnostics are
                // enabled.
                return false;
            }

            // HasClearTrajectory also fills blocker and distance, which the logging below reads.
            if (HasClearTrajectory(__instance, body, target, out string blocker, out float distance))
            {
                return true;
            }

            if (Diagnostics.Enabled)
            {
                HasClearTrajectory(__instance, body, target, out blocker, out distance);
                Diagnostics.Log("Innangard[shot-los-release]: " + ShooterName(body) + " cancels shot at "
                    + target.name + "; " + $"projectile path blocked by {blocker ?? "unknown"} at {distance:0.00}m");
            }
            // Records the block so that MustReposition returns true for this shooter and target
            // until it moves away or the mark lapses.
            MarkBlockedShot(body, target);
            // This event branch does not check Diagnostics.Enabled. It is gated only by the 1 s
            // throttle, which is shared across all shooters.
            if (Time.time >= _nextBlockedReport)
            {
                _nextBlockedReport = Time.time + 1f;
                HasClearTrajectory(__instance, body, target, out string eventBlocker, out float eventDistance);
                NavigationDiagnostics.Event("shot-release-blocked",
                    "npc=" + NavigationDiagnostics.Q(ShooterName(body))
                    + " target=" + NavigationDiagnostics.Q(target.name)
                    + " blocker=" + NavigationDiagnostics.Q(eventBlocker ?? "unknown")
                    + " distance=" + NavigationDiagnostics.F(eventDistance));
            }
            return false;
        }

        /// <summary>
        /// MustReposition returns true only while an unexpired mark exists for this shooter, names
        /// the same target, and the shooter is within 1.25 m horizontally of the recorded spot. For
        /// example, with a block recorded at (10,0,10) and the shooter now at (10.8,3,10.6), the XZ
        /// distance is √(0.64+0.36) = 1.0, so the result is true and the 3 m climb is ignored.
        /// </summary>
        internal static bool MustReposition(Character shooter, Character target)
        {
            if (shooter == null || target == null
                || !BlockedShots.TryGetValue(shooter.GetInstanceID(), out BlockedShotMark mark))
                return false;
            // A stale mark is removed on read, whether it has lapsed or names another target, so
            // switching targets clears it at once.
            if (Time.time >= mark.ExpiresAt || mark.TargetId != target.GetInstanceID())
            {
                BlockedShots.Remove(shooter.GetInstanceID());
                return false;
            }
            // XZ displacement: forwarding/aggro vertical snaps must not erase frame-true evidence.
            return Utils.DistanceXZ(shooter.transform.position, mark.Position) < BlockedShotMoveToRetry;
        }
        private static void MarkBlockedShot(Character shooter, Character target)
        {
            if (shooter == null || target == null) return;
            // The map is swept only once it holds more than 128 marks, and only lapsed marks are
            // dropped, so live marks can keep it above 128. Keys are collected first because
            // removing from a Dictionary during its own foreach throws.
            if (BlockedShots.Count > 128)
            {
                List<int> expired = new List<int>();
                foreach (KeyValuePair<int, BlockedShotMark> pair in BlockedShots)
                    if (Time.time >= pair.Value.ExpiresAt) expired.Add(pair.Key);
                for (int i = 0; i < expired.Count; i++) BlockedShots.Remove(expired[i]);
            }
            // Overwrites any earlier mark, which resets both the expiry and the reference position
            // to the latest block.
            BlockedShots[shooter.GetInstanceID()] = new BlockedShotMark
            {
                TargetId = target.GetInstanceID(),
                Position = shooter.transform.position,
                ExpiresAt = Time.time + BlockedShotRetrySeconds
            };
        }

        /// <summary>
        /// The origin and direction come from GetProjectileSpawnPoint, whose postfix has already
        /// re-aimed settler shots. The test therefore follows the corrected direction, not the
        /// weapon's original one.
        /// </summary>
        private static bool HasClearTrajectory(Attack attack, Character shooter, Character target,
            out string blocker, out float distance)
        {
            attack.GetProjectileSpawnPoint(out Vector3 origin, out Vector3 direction);
            return HasClearTrajectoryAlongDirection(attack, origin, direction, shooter, target,
                out blocker, out distance);
        }

        /// <summary>
        /// Works in two phases. First it overlaps a 0.045 m sphere at the origin; then it sweeps
        /// the same sphere along 24 straight segments of the gravity arc, out to the intercept
        /// time. The first foreign collider found decides the result, unless that collider belongs
        /// to a living enemy.
        /// </summary>
        private static bool HasClearTrajectoryAlongDirection(Attack attack, Vector3 origin,
            Vector3 direction, Character shooter, Character target, out string blockerName,
            out float blockerDistance)
        {
            // Callers get a null name and 0 m unless a specific blocker is found.
            blockerName = null; blockerDistance = 0f;
            float speed = SettlerProjectilePatches.ProjectileSpeed(attack);
            float gravity = SettlerProjectilePatches.ProjectileGravity(attack);
            // A squared length of 0.0025 or less means the direction is no longer than 0.05, too
            // short to normalize reliably.
            if (direction.sqrMagnitude <= 0.0025f)
            {
                blockerName = "invalid projectile direction";
                return false;
            }
            direction.Normalize();

            // The shot is vetoed if the gravity arc hits anything in the lane before the chosen
            // interception point.
            int overlapCount = Physics.OverlapSphereNonAlloc(origin, ArrowClearanceRadius, Overlaps, ShotMask,
                QueryTriggerInteraction.Ignore);
            // If all 32 overlap slots fill, some colliders may be missing from the result, so the
            // origin is treated as obstructed.
            if (overlapCount >= Overlaps.Length)
            {
                blockerName = "crowded shot origin (32+ colliders)";
                return false;
            }
            // Any overlap other than the shooter, the target or a living enemy vetoes the shot at
            // distance 0.
            for (int i = 0; i < overlapCount; i++)
            {
                Collider overlap = Overlaps[i];
                if (overlap == null || overlap.GetComponentInParent<Character>() == shooter
                    || overlap.GetComponentInParent<Character>() == target || IsEnemyInLane(overlap, shooter))
                {
                    continue;
                }
                // The blocker is named by its Piece GameObject, else by its transform root, else
                // by the collider itself.
                Piece piece = overlap.GetComponentInParent<Piece>();
                Transform overlapTransform = overlap.transform;
                blockerName = piece != null ? piece.gameObject.name
                    : overlapTransform.root != null ? overlapTransform.root.name : overlap.name;
                return false;
            }

            // The intercept time is solved for a straight shot toward the target's center with its
            // current velocity, capped at 1.5 s. The arc is swept only that far, so anything
            // beyond the predicted meeting point is not checked.
            float travelTime = SettlerProjectilePatches.InterceptTime(
                target.GetCenterPoint() - origin, target.GetVelocity(), speed);
            // 24 equal time slices; for a 0.9 s flight, each slice covers 0.0375 s.
            const int Step = 24;
            Vector3 previous = origin;
            for (int i = 1; i <= Step; i++)
            {
                float t = travelTime * i / Step;
                // Position at time t along the arc. With speed 40, gravity 5 and t = 0.6, the
                // arrow is 24 m along the direction and has dropped 0.5·5·0.36 = 0.9 m.
                Vector3 current = origin + direction * (speed * t) - Vector3.up * (0.5f * gravity * t * t);
                Vector3 delta = current - previous;
                float length = delta.magnitude;
                // Near-zero segments are skipped, because the cast direction would divide by their
                // length.
                if (length > 0.001f)
                {
                    // The sphere is swept from the previous point along this segment only, so hits
                    // are measured from the segment start.
                    int hitCount = Physics.SphereCastNonAlloc(previous, ArrowClearanceRadius,
                        delta / length, Hits, length, ShotMask, QueryTriggerInteraction.Ignore);
                    // A full hit buffer may hide nearer colliders, so the shot counts as blocked,
                    // reported at the segment start.
                    if (hitCount >= Hits.Length)
                    {
                        blockerName = "crowded shot lane (64+ colliders)";
                        blockerDistance = Vector3.Distance(origin, previous);
                        return false;
                    }
                    // Keeps the nearest hit in this segment, ignoring colliders of the shooter and
                    // the target.
                    float nearest = float.MaxValue; RaycastHit nearestHit = default;
                    for (int h = 0; h < hitCount; h++)
                    {
                        RaycastHit hit = Hits[h];
                        if (hit.collider == null || hit.collider.GetComponentInParent<Character>() == shooter
                            || hit.collider.GetComponentInParent<Character>() == target) continue;
                        // A non-piece collider right at the target counts as the target; a stone
                        // wall there still blocks.
                        if (hit.collider.GetComponentInParent<Piece>() == null
                            && Vector3.Distance(hit.point, target.GetCenterPoint()) <= target.GetRadius() + 0.5f)
                            continue;
                        if (hit.distance < nearest) { nearest = hit.distance; nearestHit = hit; }
                    }
                    // The first segment with any remaining hit decides the result; later segments
                    // are not examined.
                    if (nearest != float.MaxValue)
                    {
                        // If the nearest hit belongs to a living enemy, the arrow would strike an
                        // enemy first, which counts as clear.
                        if (IsEnemyInLane(nearestHit.collider, shooter)) return true;
                        Piece piece = nearestHit.collider.GetComponentInParent<Piece>();
                        Transform nearestTransform = nearestHit.collider.transform;
                        blockerName = piece != null ? piece.gameObject.name
                            : nearestTransform.root != null ? nearestTransform.root.name : nearestHit.collider.name;
                        // The reported distance is the straight distance to the segment start plus
                        // the cast distance: 12 m plus a hit 0.3 m into the segment gives 12.3 m.
                        blockerDistance = Vector3.Distance(origin, previous) + nearest;
                        return false;
                    }
                }
                previous = current;
            }
            // No collider along any of the 24 segments means the lane is clear.
            return true;
        }

        /// <summary>
        /// A single straight raycast with no clearance radius, using mask -5 (every layer but 2).
        /// It counts as clear when nothing is hit, or when the nearest hit belongs to the target or
        /// to a living enemy.
        /// </summary>
        private static bool HasClearShot(Vector3 origin, Vector3 aim, Character shooter, Character target,
            out string blockerName, out float blockerDistance)
        {
            blockerName = null; blockerDistance = 0f;
            Vector3 delta = aim - origin;
            float distance = delta.magnitude;
            // Origin and aim within 5 cm of each other are treated as clear, with no cast.
            if (distance <= 0.05f) return true;
            int hitCount = Physics.RaycastNonAlloc(origin, delta / distance, Hits, distance, -5,
                QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue; RaycastHit nearestHit = default;
            for (int i = 0; i < hitCount; i++)
            {
                RaycastHit hit = Hits[i];
                if (hit.collider == null || hit.collider.GetComponentInParent<Character>() == shooter) continue;
                if (hit.distance < nearest) { nearest = hit.distance; nearestHit = hit; }
            }
            if (nearest == float.MaxValue || nearestHit.collider.GetComponentInParent<Character>() == target
                || IsEnemyInLane(nearestHit.collider, shooter)) return true;
            Piece piece = nearestHit.collider.GetComponentInParent<Piece>();
            Transform t = nearestHit.collider.transform;
            blockerName = piece != null ? piece.gameObject.name
                : t.root != null ? t.root.name : nearestHit.collider.name;
            // The distance is measured along the ray from the origin, not to a segment start.
            blockerDistance = nearest;
            return false;
        }
    }

    // Re-aims settler-owned projectile attacks at the target's predicted position, lifted by the
    // drop the projectile's gravity causes over the flight. The player path and every creature
    // without a SettlerBody remain untouched.
    [HarmonyPatch(typeof(Attack), "GetProjectileSpawnPoint")]
    internal static class SettlerProjectilePatches
    {
        // The aiming Normalized()s can hand back a zero vector; ignore those — the original stands.
        private const float Negligible = 0.001f;
        /// <summary>
        /// The 0.1 floor keeps speeds positive, so InterceptTime's division by the projectile speed
        /// stays finite.
        /// </summary>
        private const float LeastSpeed = 0.1f;
        // Longest flight the lead is computed for.
        private const float MostFlightTime = 1.5f;
        // Gravity assumed for a drawn bow's shot when no Projectile component states its own.
        private const float ArrowGravity = 5f;

        /// <summary>
        /// Adds the ammo's minimum and maximum speeds to the weapon's when the ammo has its own
        /// projectile, and the ammo's draw curve then replaces the weapon's. Bow example: the
        /// weapon gives 2 to 50, the ammo adds 0 and 20, giving 2 to 70; a linear curve at a draw
        /// of 0.5 yields 36.
        /// </summary>
        internal static float ProjectileSpeed(Attack attack)
        {
            float minimum = attack.m_projectileVelMin;
            float maximum = attack.m_projectileVel;
            Attack ammo = attack.m_ammoItem?.m_shared?.m_attack;
            AnimationCurve curve = attack.m_drawVelocityCurve;
            if (ammo != null && ammo.m_attackProjectile != null)
            {
                minimum += ammo.m_projectileVelMin;
                maximum += ammo.m_projectileVel;
                curve = ammo.m_drawVelocityCurve;
            }
            // Projectile.SetInitialVelocity receives the *drawn* speed whenever a bow draws. Keep
            // the lateral guess in the same drawn-speed units.
            if (!attack.m_bowDraw) return Mathf.Max(maximum, LeastSpeed);
            // With no curve, the raw draw percentage is used directly; Mathf.Lerp below clamps it
            // to 0..1.
            float drawPercentage = curve != null
                ? curve.Evaluate(attack.m_attackDrawPercentage)
                : attack.m_attackDrawPercentage;
            return Mathf.Max(Mathf.Lerp(minimum, maximum, drawPercentage), LeastSpeed);
        }

        // The speed of a full draw: the weapon's ceiling plus the ammunition's.
        internal static float FullDrawSpeed(Attack attack, ItemDrop.ItemData ammo)
        {
            // Uses only the ceiling speeds, so the draw curve and minimum speeds play no part.
            float speed = attack.m_projectileVel;
            Attack ammoAttack = ammo?.m_shared?.m_attack;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
                speed += ammoAttack.m_projectileVel;
            return Mathf.Max(speed, LeastSpeed);
        }
        // Read the ammunition's projectile when it has one, else the weapon's own. Without a
        // Projectile component a bow keeps the draw default gravity and anything else none.
        internal static float ProjectileGravity(Attack attack, ItemDrop.ItemData ammo)
        {
            // This overload takes the ammo explicitly, and the ammo's projectile takes precedence
            // over the weapon's.
            Attack ammoAttack = ammo?.m_shared?.m_attack;
            GameObject projectile = ammoAttack != null && ammoAttack.m_attackProjectile != null
                ? ammoAttack.m_attackProjectile : attack.m_attackProjectile;
            Projectile component = projectile != null ? projectile.GetComponent<Projectile>() : null;
            // A negative gravity on the Projectile is clamped to 0, so the aim is never lowered.
            if (component != null) return Mathf.Max(0f, component.m_gravity);
            return attack.m_bowDraw ? ArrowGravity : 0f;
        }
        /// <summary>
        /// Same rule as the overload above, but reads the ammo from the attack's own m_ammoItem.
        /// </summary>
        internal static float ProjectileGravity(Attack attack)
        {
            GameObject projectile = attack.m_attackProjectile;
            Attack ammoAttack = attack.m_ammoItem?.m_shared?.m_attack;
            if (ammoAttack != null && ammoAttack.m_attackProjectile != null)
                projectile = ammoAttack.m_attackProjectile;
            Projectile component = projectile != null ? projectile.GetComponent<Projectile>() : null;
            if (component != null) return Mathf.Max(0f, component.m_gravity);
            return attack.m_bowDraw ? ArrowGravity : 0f;
        }

        // Return a finite flight-time guess for a straight shot at a moving target, capped at
        // MostFlightTime.
        internal static float InterceptTime(Vector3 offset, Vector3 targetVelocity, float projectileSpeed)
        {
            // Solves |offset + v·t| = s·t, which expands to (v·v − s²)t² + 2(offset·v)t +
            // offset·offset = 0. Example: a still target 30 m away at speed 40 gives −1600t² + 900
            // = 0, roots ±0.75, and 0.75 s is chosen.
            float speedSq = projectileSpeed * projectileSpeed;
            float quadratic = targetVelocity.sqrMagnitude - speedSq;
            float linear = 2f * Vector3.Dot(offset, targetVelocity);
            float constant = offset.sqrMagnitude;
            // The fallback is distance over speed, capped: 90 m at 40 m/s gives 2.25 s, which
            // becomes 1.5 s.
            float fallback = Mathf.Min(Mathf.Sqrt(constant) / projectileSpeed, MostFlightTime);
            // When the target's speed matches the projectile's, the t² term vanishes and the
            // linear root −c/b is used if it is positive.
            if (Mathf.Abs(quadratic) < Negligible)
            {
                if (Mathf.Abs(linear) < Negligible) return fallback;
                float timeValue = -constant / linear;
                return timeValue > 0f ? Mathf.Min(timeValue, MostFlightTime) : fallback;
            }

            float discriminant = linear * linear - 4f * quadratic * constant;
            // A negative discriminant means the target outruns the projectile and no meeting time
            // exists, so the fallback is used.
            if (discriminant < 0f) return fallback;
            float root = Mathf.Sqrt(discriminant);
            float t0 = (-linear - root) / (2f * quadratic);
            float t1 = (-linear + root) / (2f * quadratic);
            // Choose the earliest future impact when two solutions exist; otherwise the later one.
            float time = t0 > 0f && t1 > 0f ? Mathf.Min(t0, t1) : Mathf.Max(t0, t1);
            return time > 0f ? Mathf.Min(time, MostFlightTime) : fallback;
        }

        // Only owned settler shots with a living target are re-aimed.
        private static void Postfix(Attack __instance, ref Vector3 __0, ref Vector3 __1)
        {
            // The postfix sees the spawn point as __0 and the direction as __1 by ref. It changes
            // them only for locally owned settlers with a living target.
            Humanoid shooter = __instance?.m_character;
            if (!(shooter is SettlerBody body) || body.m_nview == null || !body.m_nview.IsValid()
                || !body.m_nview.IsOwner()) return;
            Character target = __instance.m_baseAI?.GetTargetCreature();
            if (target == null || target.IsDead()) return;

            // A spawn point within the target's reach would fire from inside it; start from the
            // shooter's own center instead.
            if (Vector3.Distance(__0, target.GetCenterPoint()) < target.GetRadius() + 0.35f)
                __0 = body.GetCenterPoint();

            // Lead the released arrow from the spawn point toward where the target will be.
            Vector3 asAimed = target.GetCenterPoint() - __0;
            // A spawn point already at the target's center leaves no direction to lead along.
            if (asAimed.sqrMagnitude <= Negligible) return;
            Vector3 vanillaDirection = __1;
            float speed = ProjectileSpeed(__instance);
            // The flight time is estimated from the straight offset, then reused both for the lead
            // and for the gravity lift.
            float time = InterceptTime(asAimed, target.GetVelocity(), speed);
            Vector3 predicted = target.GetCenterPoint() + target.GetVelocity() * time;
            // Aim above the predicted point by the drop gravity causes over the flight time.
            float gravity = ProjectileGravity(__instance);
            // Example: a 0.75 s flight under gravity 5 lifts the aim point by 0.5·5·0.5625 ≈ 1.41
            // m.
            if (gravity > 0f) predicted += Vector3.up * (0.5f * gravity * time * time);
            Vector3 correctedRaw = predicted - __0;
            if (correctedRaw.sqrMagnitude <= Negligible) return;
            Vector3 corrected = correctedRaw.normalized;
            // Only the direction is replaced; the release guard later sweeps this same corrected
            // direction.
            __1 = corrected;
            // The logged angle is measured between the weapon's original direction and the
            // corrected one.
            LogCorrectionOncePerFrame(body, target, __0, vanillaDirection, corrected,
                __instance.m_attackDrawPercentage, speed, time, gravity,
                __instance.m_ammoItem?.m_shared?.m_name ?? "none");
        }

        /// <summary>
        /// Remembers the frame whose shooter set is current; a new Time.frameCount empties the set.
        /// </summary>
        private static int _frameOfRecord = -1;
        private static readonly HashSet<int> LoggedThisFrame = new HashSet<int>();
        // Ordinary telemetry about the re-aim, not evidence of a bad shot.
        private static void LogCorrectionOncePerFrame(Character shooter, Character target,
            Vector3 origin, Vector3 asAimed, Vector3 corrected, float draw, float speed, float flightTime,
            float gravity = 0f, string ammoName = "?")
        {
            // Report once per frame per shooter.
            if (_frameOfRecord != Time.frameCount)
            {
                _frameOfRecord = Time.frameCount;
                LoggedThisFrame.Clear();
            }
            // HashSet.Add returns false for a shooter already logged this frame, which suppresses
            // repeat lines when GetProjectileSpawnPoint is called more than once per frame.
            if (!LoggedThisFrame.Add(shooter.GetInstanceID())) return;
            // This path calls Diagnostics.Log without checking Diagnostics.Enabled itself.
            Diagnostics.Log("Innangard[shot-release]: target=" + target.name + " "
                + $"dist={Vector3.Distance(origin, target.GetCenterPoint()):0.0} "
                + $"draw={draw:0.00} " + $"speed={speed:0.0} flight={flightTime:0.000}s "
                + $"targetSpeed={target.GetVelocity().magnitude:0.0} "
                + $"gravity={gravity:0.0} ammo={ammoName} "
                + $"corrected={Vector3.Angle(asAimed, corrected):0.0}deg");
        }
    }

    // Witnesses settler projectiles when they are set up and when they strike; behaviour is unchanged.
    [HarmonyPatch(typeof(Projectile))]
    internal static class SettlerProjectileHitLog
    {
        /// <summary>
        /// A cached accessor for the projectile's m_owner field, read in BeforeHit to find the
        /// shooter.
        /// </summary>
        private static readonly AccessTools.FieldRef<Projectile, Character> OwnerOf
            = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");
        /// <summary>
        /// Separate 1 s throttles for setup and hit lines, shared across all settlers.
        /// </summary>
        private static float _nextSetupLine;
        private static float _nextHitLine;

        /// <summary>
        /// Follows the same naming rule as ShooterName.
        /// </summary>
        private static string Who(Character owner)
        {
            SettlerController who = owner != null ? owner.GetComponent<SettlerController>() : null;
            return who != null && !string.IsNullOrEmpty(who.PanelName)
                ? who.PanelName
                : (owner != null ? owner.name : "?");
        }

        [HarmonyPatch("Setup")]
        [HarmonyPostfix]
        private static void AfterSetup(Projectile __instance, Character owner, Vector3 velocity, HitData hitData,
            ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // Logs only for settler owners with diagnostics enabled; the throttle advances only
            // when a line is written.
            if (!(owner is SettlerBody) || !Diagnostics.Enabled || Time.time < _nextSetupLine) return;
            _nextSetupLine = Time.time + 1f;
            // −1 marks a setup without HitData.
            float damage = hitData != null ? hitData.m_damage.GetTotalDamage() : -1f;
            Diagnostics.Log($"Innangard[arrow]: {Who(owner)} loosed {__instance.name} with {damage:0.0} damage "
                + "(weapon=" + (item?.m_shared?.m_name ?? "none")
                + ", ammo=" + (ammo?.m_shared?.m_name ?? "none") + ", "
                + $"speed={velocity.magnitude:0.0}, friendlySafe={__instance.m_noDamageFriendly}, "
                + $"faction={owner.GetFaction()})");
        }

        [HarmonyPatch("OnHit")]
        [HarmonyPrefix]
        private static void BeforeHit(Projectile __instance, Collider __0, Vector3 __1, bool __2)
        {
            Character shooter = OwnerOf(__instance);
            if (!(shooter is SettlerBody) || !Diagnostics.Enabled || Time.time < _nextHitLine) return;
            _nextHitLine = Time.time + 1f;
            Character struck = __0 != null ? __0.GetComponentInParent<Character>() : null;
            string struckName;
            // With no collider, the water flag chooses between "water" and "nothing".
            if (__0 == null)
            {
                struckName = __2 ? "water" : "nothing";
            }
            else if (struck != null)
            {
                struckName = struck.name;
            }
            else
            {
                Piece piece = __0.GetComponentInParent<Piece>();
                Transform struckTransform = __0.transform;
                struckName = piece != null ? piece.gameObject.name
                    : struckTransform.root != null ? struckTransform.root.name : __0.name;
            }

            // The relation is added only for struck characters. It flags when the projectile
            // spares friendlies and the struck character is not an enemy of the shooter.
            string relation = string.Empty;
            if (struck != null)
            {
                bool enemy = BaseAI.IsEnemy(shooter, struck);
                relation = $", enemy={enemy}, struckFaction={struck.GetFaction()}, "
                    + $"tamed={struck.IsTamed()}, hp={struck.GetHealth():0.0}"
                    + (__instance.m_noDamageFriendly && !enemy ? " -> friendly: damage will be taken off" : string.Empty);
            }
            ZDOID shooterId = shooter.GetZDOID();
            // Checks whether the shooter's ZDOID maps back through ZNetScene to an instance, and
            // whether that instance carries a Character.
            GameObject resolved = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(shooterId) : null;
            string resolvesTo = resolved == null ? "nothing"
                : resolved.GetComponent<Character>() != null ? "a character"
                : resolved.name + " (no Character on it)";
            Diagnostics.Log($"Innangard[arrow]: {Who(shooter)}'s {__instance.name} struck {struckName} "
                + $"at {__1.x:0.0},{__1.y:0.0},{__1.z:0.0} "
                + $"carrying {__instance.m_damage.GetTotalDamage():0.0} damage{relation}; "
                + $"shooter id {shooterId} resolves to {resolvesTo}");
        }
    }

    // Witnesses blows that settlers deal to other characters; behaviour is unchanged.
    [HarmonyPatch(typeof(Character))]
    internal static class SettlerBlowLandingLog
    {
        private static float _nextLine;

        [HarmonyPatch("RPC_Damage")]
        [HarmonyPrefix]
        private static void BeforeLanding(Character __instance, HitData hit)
        {
            // Skips blows landing on settlers; only blows dealt to other characters are logged.
            if (hit == null || !Diagnostics.Enabled || __instance is SettlerBody || Time.time < _nextLine) return;
            Character attacker = hit.GetAttacker();
            // An attacker ID is present but does not resolve to a character; such blows are logged
            // even though the attacker cannot be confirmed as a settler.
            bool unresolved = hit.HaveAttacker() && attacker == null;
            if (!(attacker is SettlerBody) && !unresolved) return;
            // The 1 s throttle advances only once a line will be written.
            _nextLine = Time.time + 1f;
            Diagnostics.Log($"Innangard[blow]: {__instance.name} (hp {__instance.GetHealth():0.0}, "
                + $"owner={__instance.m_nview?.IsOwner()}) "
                + $"receives {hit.GetTotalDamage():0.0} from "
                + (unresolved ? $"an attacker id {hit.m_attacker} that resolves to nothing"
                    : attacker != null ? attacker.name : "nobody")
                + $"; dead={__instance.IsDead()} teleporting={__instance.IsTeleporting()} dodgeable={hit.m_dodgeable}");
        }

        [HarmonyPatch("ApplyDamage")]
        [HarmonyPostfix]
        private static void AfterApply(Character __instance, HitData hit)
        {
            // Unlike BeforeLanding, this postfix has no throttle and ignores unresolved attackers.
            // It logs every applied blow a settler deals to a non-settler.
            if (hit == null || !Diagnostics.Enabled || __instance is SettlerBody
                || !(hit.GetAttacker() is SettlerBody)) return;
            Diagnostics.Log($"Innangard[blow]: {__instance.name} took {hit.GetTotalDamage():0.0} "
                + $"from {hit.GetAttacker().name}; hp now {__instance.GetHealth():0.0}");
        }
    }
}
