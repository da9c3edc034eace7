/*
 * Harmony patches that write tagged diagnostic lines about settler combat through Diagnostics.Log,
 * only while Diagnostics.Enabled is set. One class follows projectiles owned by a SettlerBody: a
 * postfix on Projectile.Setup logs the launch, and a prefix on Projectile.OnHit logs what was
 * struck and what the shooter's ZDOID resolves to. The other class watches damage on non-settler
 * characters: a prefix on Character.RPC_Damage logs incoming settler hits or hits whose attacker
 * id resolves to nothing, and a postfix on ApplyDamage logs the health left. The Setup, OnHit and
 * RPC_Damage lines are each limited to one per second by their own timestamp. Lines falling inside
 * that window are dropped, not queued.
 */
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// [arrow] diagnostics for settler archers: per arrow, who loosed what with
    /// how much damage; per hit, what it struck, where, whether that is an
    /// enemy, and what the shooter's ZDOID resolves to at that moment.
    /// </summary>
    [HarmonyPatch(typeof(Projectile))]
    internal static class SettlerProjectileHitLog
    {
        /// <summary>
        /// Separate timestamps let launch and hit lines throttle independently of each other.
        /// </summary>
        private static float _nextSetupLine;
        private static float _nextHitLine;

        /// <summary>
        /// Prefers a settler's non-empty PanelName, then the GameObject name, and gives "?" for a
        /// null owner.
        /// </summary>
        private static string Who(Character owner)
        {
            SettlerController settler = owner != null ? owner.GetComponent<SettlerController>() : null;
            return settler != null && !string.IsNullOrEmpty(settler.PanelName)
                ? settler.PanelName : owner != null ? owner.name : "?";
        }

        // Access to Projectile.m_owner, resolved once rather than per arrow.
        private static readonly AccessTools.FieldRef<Projectile, Character> OwnerOf =
            AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        [HarmonyPatch(nameof(Projectile.Setup))]
        [HarmonyPostfix]
        private static void AfterSetup(Projectile __instance, Character owner, Vector3 velocity,
            HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
        {
            // The owner type is tested first, so projectiles from anyone else return at once.
            if (!(owner is SettlerBody) || !Diagnostics.Enabled ||
                Time.time < _nextSetupLine) return;
            _nextSetupLine = Time.time + 1f;
            // A value of -1 in the log means no HitData was passed.
            float damage = hitData != null ? hitData.m_damage.GetTotalDamage() : -1f;
            Diagnostics.Log($"Innangard[arrow]: {Who(owner)} loosed {__instance.name} with {damage:0.0} damage " +
                $"(weapon={item?.m_shared?.m_name ?? "none"}, ammo={ammo?.m_shared?.m_name ?? "none"}, " +
                $"speed={velocity.magnitude:0.0}, friendlySafe={__instance.m_noDamageFriendly}, " +
                $"faction={owner.GetFaction()})");
        }

        /// <summary>
        /// OnHit arguments are bound by position. __0 is the collider, __1 the hit point, and __2
        /// picks "water" over "nothing" when there is no collider.
        /// </summary>
        [HarmonyPatch(nameof(Projectile.OnHit))]
        [HarmonyPrefix]
        private static void BeforeHit(Projectile __instance, Collider __0, Vector3 __1, bool __2)
        {
            // The owner is read through the cached field reference, since OnHit gets no owner
            // argument.
            Character shooter = OwnerOf.Invoke(__instance);
            if (!(shooter is SettlerBody) || !Diagnostics.Enabled || Time.time < _nextHitLine) return;
            _nextHitLine = Time.time + 1f;
            // GetComponentInParent resolves a hit on a child collider to its character.
            Character struck = __0 != null ? __0.GetComponentInParent<Character>() : null;
            // The fallback order is: no collider gives water or nothing; then the character's
            // name; then the parent piece's name; then the root's name; then the collider's own
            // name.
            string what = __0 == null
                ? (__2 ? "water" : "nothing")
                : struck != null ? struck.name
                : __0.GetComponentInParent<Piece>()?.gameObject.name
                    ?? (__0.transform.root != null ? __0.transform.root.name : __0.name);
            string faction = string.Empty;
            if (struck != null)
            {
                // The friendly note is added only when the projectile spares friendlies and the
                // struck character isn't an enemy of the shooter.
                bool enemy = BaseAI.IsEnemy(shooter, struck);
                faction = $", enemy={enemy}, struckFaction={struck.GetFaction()}, tamed={struck.IsTamed()}, hp={struck.GetHealth():0.0}" +
                    (__instance.m_noDamageFriendly && !enemy ? " -> friendly: damage will be taken off" : string.Empty);
            }
            // What the shooter's ZDOID resolves to at this instant.
            var zdoid = shooter.GetZDOID();
            // Without a ZNetScene the shooter id is reported as resolving to nothing.
            GameObject instance = ZNetScene.instance != null
                ? ZNetScene.instance.FindInstance(zdoid) : null;
            string shooterView = instance == null ? "nothing"
                : instance.GetComponent<Character>() != null ? "a character"
                : instance.name + " (no Character on it)";
            Diagnostics.Log($"Innangard[arrow]: {Who(shooter)}'s {__instance.name} struck {what} " +
                $"at {__1.x:0.0},{__1.y:0.0},{__1.z:0.0} " +
                $"carrying {__instance.m_damage.GetTotalDamage():0.0} damage{faction}; " +
                $"shooter id {zdoid} resolves to {shooterView}");
        }
    }

    /// <summary>
    /// [blow] diagnostics: hits from settlers, or from an attacker id that
    /// resolves to nothing, as they reach a character, and the health left
    /// once a settler's hit has been applied.
    /// </summary>
    [HarmonyPatch(typeof(Character))]
    internal static class SettlerBlowLandingLog
    {
        private static float _nextLine;

        [HarmonyPatch(nameof(Character.RPC_Damage))]
        [HarmonyPrefix]
        private static void BeforeLanding(Character __instance, HitData hit)
        {
            // Settlers receiving damage are skipped, so only blows landing on others are logged.
            if (hit == null || !Diagnostics.Enabled || __instance is SettlerBody || Time.time < _nextLine) return;
            Character attacker = hit.GetAttacker();
            // Dangling means the hit carries an attacker id, but GetAttacker finds no Character
            // for it.
            bool dangling = hit.HaveAttacker() && attacker == null;
            if (!(attacker is SettlerBody) && !dangling) return; // only settlers or a vanished attacker
            // The timestamp is set only after filtering, so hits that are ignored don't use up the
            // one-second window.
            _nextLine = Time.time + 1f;
            Diagnostics.Log($"Innangard[blow]: {__instance.name} (hp {__instance.GetHealth():0.0}, owner={__instance.m_nview?.IsOwner()}) " +
                $"receives {hit.GetTotalDamage():0.0} from " +
                $"{(dangling ? $"an attacker id {hit.m_attacker} that resolves to nothing" : attacker != null ? attacker.name : "nobody")}; " +
                $"dead={__instance.IsDead()} teleporting={__instance.IsTeleporting()} dodgeable={hit.m_dodgeable}");
        }

        [HarmonyPatch(nameof(Character.ApplyDamage))]
        [HarmonyPostfix]
        private static void AfterApply(Character __instance, HitData hit)
        {
            // As a postfix this reads health after ApplyDamage has run. It is not throttled, so
            // each applied settler hit gives a line.
            if (hit == null || !Diagnostics.Enabled || __instance is SettlerBody || !(hit.GetAttacker() is SettlerBody)) return;
            Diagnostics.Log($"Innangard[blow]: {__instance.name} took {hit.GetTotalDamage():0.0} from {hit.GetAttacker().name}; " +
                $"hp now {__instance.GetHealth():0.0}");
        }
    }
}
