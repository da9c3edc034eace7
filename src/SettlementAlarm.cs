using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Whether the people of this settlement fight for it, and what counts as an
    /// attack. One of these hangs off every stone.
    /// </summary>
    internal sealed class SettlementAlarm
    {
        /// <summary>How serious the harm this settlement has taken today was.</summary>
        internal const int HarmStructure = 1, HarmFrithstone = 2, HarmDeath = 3;
        /// <summary>
        /// How long, in seconds, the defence stays switched on once a call to arms
        /// has been answered.
        /// </summary>
        private const double AttackHolds = 12d;

        /// <summary>
        /// How much of the hold may remain before a fresh call to arms is sent, so
        /// a raid that keeps striking is one event rather than one per blow.
        /// </summary>
        private const double RearmWithin = 4d;

        /// <summary>The height above which no raid is counted at this place.</summary>
        private const float SkyHeight = 3000f;

        private readonly Frithstone _frithstone;

        internal SettlementAlarm(Frithstone frithstone)
        {
            _frithstone = frithstone;
        }

        /// <summary>
        /// The player's own switch for keeping the settlers armed. Read from the
        /// stone's ZDO so that every peer agrees.
        /// </summary>
        internal bool Alert
        {
            get
            {
                var net = _frithstone.Net;
                return net != null && net.IsValid() && net.GetZDO().GetBool("inn_settlement_alert");
            }
        }

        /// <summary>Whether a raid is around.</summary>
        internal bool Raid => RaidNear(_frithstone.transform.position);

        /// <summary>
        /// Whether the shared deadline of the defence is still running.
        /// </summary>
        internal bool UnderAttack => StandToLeft > 0;

        /// <summary>
        /// The seconds left until the shared deadline. It goes negative once the deadline has
        /// passed, and reads 0 when the stone has no valid network object.
        /// </summary>
        private double StandToLeft
        {
            get
            {
                var net = _frithstone.Net;
                return net != null && net.IsValid()
                    ? (net.GetZDO().GetLong("inn_defense_threat_until", 0L) - DateTime.UtcNow.Ticks) / (double)TimeSpan.TicksPerSecond
                    : 0;
            }
        }

        /// <summary>
        /// Whether the guard has fallen while standing a watch.
        ///
        /// The absent field reads false.
        /// </summary>
        internal bool GuardFell
        {
            get
            {
                var net = _frithstone.Net;
                return net != null && net.IsValid() && net.GetZDO().GetBool("inn_guard_fell");
            }
        }

        /// <summary>
        /// The frith has been broken. A peer that does not hold the stone writes
        /// the fall and the deadline through its owner; the owner records the fall
        /// and holds the defence if there is anything to answer for.
        /// </summary>
        internal void NoteGuardFell(string who)
        {
            var net = _frithstone.Net;
            // A fall is recorded only once; later falls return here until the frith is repaired.
            if (net == null || !net.IsValid() || GuardFell) return;

            if (!net.IsOwner())
            {
                // A peer that does not own the stone cannot run Hold, so it writes the deadline
                // directly, without the reason check the owner makes.
                ZdoWrites.Set(net.GetZDO(), "inn_guard_fell", true);
                ZdoWrites.Set(net.GetZDO(), "inn_defense_threat_until", DateTime.UtcNow.AddSeconds(AttackHolds).Ticks);
                Diagnostics.Log($"Innangard[defense]: {who} fell on watch - told the peer holding the stone");
                return;
            }

            net.GetZDO().Set("inn_guard_fell", true);
            Hold();
            Diagnostics.Log($"Innangard[defense]: {who} fell on watch - the frith is broken, and every resident who can fight now defends its own ground until the alarm drops");
        }

        /// <summary>
        /// Clears the fallen guard once the attack is over.
        /// </summary>
        internal void RepairFrith()
        {
            var net = _frithstone.Net;
            if (net == null || !net.IsValid() || !net.GetZDO().GetBool("inn_guard_fell")) return;

            if (!net.IsOwner())
            {
                ZdoWrites.Set(net.GetZDO(), "inn_guard_fell", false);
                return;
            }

            net.GetZDO().Set("inn_guard_fell", false);
            Diagnostics.Log("Innangard[defense]: the attack is over and the frith is whole again");
        }

        /// <summary>
        /// Asks the peer holding the stone to switch the settlement alert.
        /// </summary>
        internal void RequestToggle()
        {
            var player = Player.m_localPlayer;
            var net = _frithstone.Net;
            if (player == null || net == null || !net.IsValid()) return;
            net.InvokeRPC("inn_ToggleSettlementAlert", player.GetPlayerID());
        }

        internal void Toggle()
        {
            var zdo = _frithstone.Net.GetZDO();
            var on = !zdo.GetBool("inn_settlement_alert");
            zdo.Set("inn_settlement_alert", on);
            Diagnostics.Log($"Innangard[defense]: settlement alert switched {(on ? "on" : "off")}");
        }

        /// <summary>
        /// Records that the settlement is under attack, through the peer holding
        /// the stone.
        /// </summary>
        internal void Raise()
        {
            var net = _frithstone.Net;
            if (net == null || !net.IsValid()) return;

            // While more than the re-arm window of the hold is left, the raid is
            // already answered for.
            if (StandToLeft > RearmWithin) return;

            net.InvokeRPC("inn_SignalDefenseThreat");
        }

        /// <summary>
        /// Whether there is anything here for a call to arms to answer: a fallen
        /// guard, a raid nearby, or a hostile inside the settlement.
        /// </summary>
        private bool CanSeeAReason()
        {
            return GuardFell || Raid || HostilesInside(_frithstone.transform.position) > 0;
        }

        internal static int HostilesInside(Vector3 home)
        {
            // Counted once per home per second and reused by every question that
            // asks in the meantime.
            var key = ((long)Mathf.RoundToInt(home.x) << 32) ^ (uint)Mathf.RoundToInt(home.z);
            // Time.time is used here, so a paused game keeps returning the cached count.
            if (HostileCounts.TryGetValue(key, out var cached) && Time.time - cached.Key < 1f) return cached.Value;

            var count = 0;
            foreach (var body in Character.GetAllCharacters())
                if (IsHostile(body, home) && SettlementFootprint.ContainsPoint(home, body.transform.position))
                    count++;

            // The cache is cleared whole once it has more than 64 homes, which keeps it bounded
            // without tracking age.
            if (HostileCounts.Count > 64) HostileCounts.Clear();
            HostileCounts[key] = new KeyValuePair<float, int>(Time.time, count);
            return count;
        }

        /// <summary>How many hostiles stand within <paramref name="radius"/> of <paramref name="at"/>
        /// on the ground plane, judged as the settlement at <paramref name="home"/> judges them.</summary>
        internal static int HostilesNear(Vector3 home, Vector3 at, float radius)
        {
            var count = 0;
            foreach (var body in Character.GetAllCharacters())
                if (IsHostile(body, home) && Utils.DistanceXZ(body.transform.position, at) <= radius)
                    count++;
            return count;
        }

        /// <summary>The nearest hostile within <paramref name="range"/> of <paramref name="from"/>,
        /// or null; <paramref name="distance"/> is its ground-plane distance (MaxValue for none).</summary>
        internal static Character NearestHostile(Vector3 home, Vector3 from, float range, out float distance)
        {
            Character nearest = null;
            distance = float.MaxValue;
            foreach (var body in Character.GetAllCharacters())
            {
                if (!IsHostile(body, home)) continue;
                var d = Utils.DistanceXZ(body.transform.position, from);
                if (d > range || d >= distance) continue;
                nearest = body;
                distance = d;
            }
            return nearest;
        }

        internal static bool IsHostile(Character body, Vector3 home)
        {
            if (body == null || body.IsDead() || body.IsTamed() || body is Player || body is SettlerBody ||
                body.m_faction == Character.Faction.Players ||
                body.m_faction == Character.Faction.AnimalsVeg ||
                body.m_faction == Character.Faction.Dverger) return false;
            if (TamingSanctuary.ProtectedAt(body, home)) return false;

            // A settler's own creature is never a raider.
            return body.GetComponent<SettlerController>() == null;
        }

        /// <summary>
        /// Whether a blow is worth a call to arms: the defence is already up, or
        /// enough hostiles are inside the settlement.
        /// </summary>
        private bool WorthStandingTo()
        {
            return UnderAttack || HostilesInside(_frithstone.transform.position) >= AttackersToStandTo;
        }

        /// <summary>
        /// How many hostile bodies inside it take to call the village to arms on
        /// a blow alone.
        /// </summary>
        private const int AttackersToStandTo = 3;

        /// <summary>
        /// Holds the defence for another stretch, but only if there is something
        /// at the settlement to answer for.
        /// </summary>
        internal void Hold()
        {
            // Every call to arms is checked again on the owner, so a stale or stray signal cannot
            // hold the defence.
            if (!CanSeeAReason())
            {
                Diagnostics.Log("Innangard[defense]: a call to arms arrived with nothing at the settlement to answer for it; ignored");
                return;
            }

            var wasUnderAttack = UnderAttack;
            _frithstone.Net.GetZDO().Set("inn_defense_threat_until", DateTime.UtcNow.AddSeconds(AttackHolds).Ticks);
            if (!wasUnderAttack) Diagnostics.Log("Innangard[defense]: settlement is under attack");
        }

        /// <summary>A settler has been struck. Calls the settlement to arms if the
        /// attacker is a threat, stands inside the settlement, and the blow is worth
        /// answering.</summary>
        internal static void SettlerAttacked(Vector3 home, long ownerId, Character attacker)
        {
            if (!Threatening(attacker, home)) return;
            var frithstone = Frithstone.FindFor(home, ownerId);
            if (frithstone != null && Inside(frithstone.transform.position, attacker.transform.position) && frithstone.Alarm.WorthStandingTo())
                frithstone.Alarm.Raise();
        }

        /// <summary>A built piece has been struck. A blow on the stone itself always
        /// calls to arms and is recorded as harm; a blow on another piece does so only
        /// when the attacker stands inside and the blow is worth answering.</summary>
        internal static void StructureStruck(WearNTear target, Character attacker)
        {
            // Only pieces a player built count; a creator of 0 means the piece belongs to the
            // world.
            if (target == null || target.m_piece == null || target.m_piece.GetCreator() == 0) return;
            if (!Threatening(attacker, target.transform.position)) return;

            // The stone whose ground the piece stands in.
            var point = target.transform.position;
            var up = Frithstone.NearestTo(point, 0L);
            // The piece must lie within 18 units of the nearest stone's ground, whoever owns that
            // stone.
            if (up == null || !up.CoversPoint(point, 18f)) return;

            var frithstone = target.GetComponentInParent<Frithstone>();
            // && binds tighter than ||, so a blow on the stone raises the alarm with no inside or
            // worth check at all.
            if (frithstone != null || Inside(up.transform.position, attacker.transform.position) && up.Alarm.WorthStandingTo())
                up.Alarm.Raise();
            if (frithstone != null) ReportHarm(point, HarmFrithstone);
        }

        internal static void StructureLost(WearNTear target, Character attacker)
        {
            if (target != null && target.m_piece != null && target.m_piece.GetCreator() != 0 && Threatening(attacker, target.transform.position))
                ReportHarm(target.transform.position, HarmStructure);
        }

        /// <summary>Tells the settlement whose ground this is that it has been harmed and
        /// how badly, unless harm at least as bad is already recorded for today.</summary>
        internal static void ReportHarm(Vector3 point, int severity)
        {
            var up = Frithstone.NearestTo(point, 0L);
            if (up == null || !up.CoversPoint(point, 18f) || up.Net == null || !up.Net.IsValid()) return;

            var day = SettlerController.CurrentRoutineDay();
            // This is a local read so that RPCs are not sent for harm that is no worse than what
            // is already recorded. The owner still keeps only the worst.
            if (up.Alarm.HarmOn(day) >= severity) return;
            up.Net.InvokeRPC("inn_ReportHarm", day, severity);
        }

        /// <summary>Whether an attacker is something a settlement answers for: alive,
        /// not tamed, not a player, not protected, and not a settler.</summary>
        private static bool Threatening(Character attacker, Vector3 near)
        {
            if (attacker == null || attacker.IsDead() || attacker.IsTamed() || attacker is Player) return false;
            if (TamingSanctuary.ProtectedAt(attacker, near)) return false;
            return attacker.GetComponent<SettlerController>() == null;
        }

        /// <summary>Whether a monster event is going on near here.</summary>
        internal static bool RaidNear(Vector3 position)
        {
            // Nothing above the sky height counts, whatever event range covers the spot.
            if (RandEventSystem.instance == null || position.y > SkyHeight) return false;
            var random = RandEventSystem.instance.GetCurrentRandomEvent();
            return random != null && Utils.DistanceXZ(position, random.m_pos) < random.m_eventRange;
        }

        /// <summary>The worst harm recorded for the given day, or 0.</summary>
        internal int HarmOn(int day)
        {
            var net = _frithstone.Net;
            if (net == null || !net.IsValid()) return 0;
            return net.GetZDO().GetInt("inn_harm_day", -1) == day ? net.GetZDO().GetInt("inn_harm_kind", 0) : 0;
        }

        /// <summary>Records the harm for the day, keeping the worst of it.</summary>
        internal void NoteHarm(int day, int severity)
        {
            // Severity is clamped to 1–3, so out-of-range values that arrive over RPC still land
            // in the scale.
            severity = Mathf.Clamp(severity, HarmStructure, HarmDeath);
            var zdo = _frithstone.Net.GetZDO();
            // A new day replaces the old record outright, even with milder harm than before.
            if (zdo.GetInt("inn_harm_day", -1) != day) { zdo.Set("inn_harm_day", day); zdo.Set("inn_harm_kind", severity); }
            else if (severity > zdo.GetInt("inn_harm_kind", 0)) zdo.Set("inn_harm_kind", severity);
            else return;

            Diagnostics.Log($"Innangard[morale]: settlement suffered harm (severity {severity}) on day {day}");
        }

        /// <summary>True if <paramref name="point"/> lies inside the settlement around
        /// <paramref name="home"/>.</summary>
        private static bool Inside(Vector3 home, Vector3 point)
        {
            return SettlementFootprint.ContainsPoint(home, point);
        }

        /// <summary>The last hostile count per home and when it was taken.</summary>
        private static readonly Dictionary<long, KeyValuePair<float, int>> HostileCounts =
            new Dictionary<long, KeyValuePair<float, int>>();
    }
}
