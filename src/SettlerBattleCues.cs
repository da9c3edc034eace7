/*
 * Drives one settler's battle behaviour: war cries on first sight, alarm calls when its
 * settlement's alert rises, fleeing and sheltering, wound and death reactions, and victory or
 * relief cues when the alert drops. Each instance wraps one SettlerController and keeps its own
 * timestamps of blows, cries and pending calls, which the controller feeds through NoteHit,
 * NoteBlowDealt, AlertChanged, Maintain and Sheltering. A static claim table keyed by home
 * position lets only one settler per home raise the alarm, cheer or give the relief line within a
 * 30-second window. Several entry points act only where the settler's network view is owned.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

// SettlerBattleCues — what a settler sees, shouts and does about a fight
// (D37, "see what the other is doing in battle").
namespace Innangard
{
    internal sealed class SettlerBattleCues
    {
        private readonly SettlerController _s;
        /// <summary>
        /// A war cry needs the target beyond 8m and then passes only 40% of rolls; a cry holds the
        /// settler in place for at most 1.6s and a point for 1.2s; a 15s gap between fight ticks
        /// starts a new fight.
        /// </summary>
        private const float CryFarther = 8f, CryChance = 0.4f, CryStandsAtMost = 1.6f,
            PointStandsAtMost = 1.2f, FightGap = 15f;
        /// <summary>
        /// Starting at -999 makes the first NewFight fresh; _cryStandUntil at 0 means no stand is
        /// running.
        /// </summary>
        private float _lastFightTickAt = -999f, _cryStandUntil;
        /// <summary>
        /// Starting at -999 keeps Fought false until a real blow, since the 60s window cannot reach
        /// back that far.
        /// </summary>
        private float _blowDealtAt = -999f, _blowTakenAt = -999f, _hitAt = -999f;
        private Character _hitBy;
        /// <summary>
        /// A blow taken within 4s before the alert is blamed for it; otherwise the sighted target
        /// is called 0.75s after the alert rises.
        /// </summary>
        private const float RaisedByBlowWithin = 4f, SightCallDelay = 0.75f, CallClaimSeconds = 30f;
        private float _sightCallAt;
        private bool _shelteredThisAlert, _fleeSaid, _shelterLogged;
        private const float CowerUntilWithin = 10f, ThreatLookRange = 40f;
        private float _nextThreatLook;
        private Character _threat;
        private float _threatDistance;
        private const float FallSeen = 20f;
        /// <summary>
        /// Each kind of call is claimed separately per home, so one settler's alarm does not block
        /// another's cheer.
        /// </summary>
        private const int CallKey = 1, VictoryKey = 2, ReliefKey = 3;

        internal SettlerBattleCues(SettlerController settler) { _s = settler; }

        /// <summary>
        /// Every call refreshes the tick, so calls at 0s, 10s and 20s count as one fight; a call at
        /// 40s, more than 15s after the last, reports a new one.
        /// </summary>
        internal bool NewFight()
        {
            float now = Time.time;
            bool fresh = now - _lastFightTickAt > FightGap;
            _lastFightTickAt = now;
            return fresh;
        }

        /// <summary>
        /// The reasons for silence are checked in order and the first match is logged; the cry
        /// emote is rolled even when the settler stays silent.
        /// </summary>
        internal void FirstSight(Character target, float distance, bool usingBow, bool quarry)
        {
            if (target == null || !_s.Valid || !_s._nview.IsOwner()) return;
            string silent = null;
            if (quarry)                                    silent = "it is quarry";
            else if (!Defender)                            silent = "not a defender";
            else if (usingBow)                             silent = "a bow in hand";
            else if (distance <= CryFarther)               silent = $"already close ({distance:0.0}m)";
            else if (UnityEngine.Random.value > CryChance) silent = "not this time";

            // Brave settlers always challenge; others challenge or shout on a coin toss.
            Emotes cry = _s.Trait == SettlerTrait.Brave || UnityEngine.Random.value < 0.5f
                ? Emotes.Challenge : Emotes.Shout;
            if (silent == null && !_s.Emotes.Play(cry, 0f, EmoteDuring.Fight | EmoteDuring.Alarm))
                silent = "the emote gate refused it";
            if (silent != null)
            {
                Diagnostics.Log($"Innangard[battle]: {_s.PanelName} no war cry at {target.name} ({silent})");
                return;
            }

            // WarCryStands reads this deadline to keep the settler still while the cry plays.
            _cryStandUntil = Time.time + CryStandsAtMost;
            bool said = _s.Emotes.SayWorkOrBattle("$inn_line_battle_", 4,
                CallClaimSeconds, FallSeen);
            Diagnostics.Log($"Innangard[battle]: {_s.PanelName} war cry {SettlerEmotes.NameOf(cry)} at {target.name} " +
                            $"{distance:0.0}m (line {said})");
        }

        /// <summary>
        /// Ends the stand, and clears the deadline to 0 so later calls return at once, when time
        /// runs out, the target comes within 5m, or the playing emote is no longer a shout,
        /// challenge or point.
        /// </summary>
        internal bool WarCryStands(float distance)
        {
            if (_cryStandUntil <= 0f) return false;
            Emotes current = _s.Emotes.Current;
            if (Time.time > _cryStandUntil || distance <= 5f ||
                (current != Emotes.Shout && current != Emotes.Challenge && current != Emotes.Point))
            {
                _cryStandUntil = 0f;
                return false;
            }
            return true;
        }

        // A guardpost settler, a follower, or an official of a settlement whose alarm sounded.
        private bool Defender
        {
            get
            {
                // Guards always defend; followers defend unless passive; anyone else only while
                // the alert is active and they may join the defence.
                if (_s.CurrentRole == SettlerRole.Guard) return true;
                if (_s.CurrentRole == SettlerRole.Follower)
                    return _s.Follower.CurrentFollowerCombatMode != FollowerCombatMode.Passive;
                return _s.SettlementAlertActive && _s.MayJoinDefence;
            }
        }

        internal void NoteBlowDealt() { _blowDealtAt = Time.time; }

        internal void NoteHit(Character attacker)
        {
            _blowTakenAt = Time.time;
            _hitAt = Time.time;
            _hitBy = attacker;
        }

        /// <summary>
        /// True while the last blow dealt or taken is at most 60s old.
        /// </summary>
        private bool Fought => Time.time - Mathf.Max(_blowDealtAt, _blowTakenAt) <= 60f;

        /// <summary>
        /// Rising clears the per-alert flags, then either calls the alarm at once against a living
        /// attacker that hit within 4s or schedules a sighting call; falling drops any pending call
        /// and runs Victory.
        /// </summary>
        internal void AlertChanged(bool up)
        {
            if (!_s.Valid || !_s._nview.IsOwner()) return;
            if (up)
            {
                _shelteredThisAlert = _fleeSaid = _shelterLogged = false;
                _sightCallAt = 0f;
                if (Time.time - _hitAt <= RaisedByBlowWithin && _hitBy != null && !_hitBy.IsDead())
                {
                    if (Claim(CallKey)) CallTheAlarm(_hitBy, "its blow");
                    // The return skips scheduling a sighting call, whether or not the claim
                    // succeeded.
                    return;   // a blow goes before a war cry
                }
                _sightCallAt = Time.time + SightCallDelay;
            }
            else
            {
                _sightCallAt = 0f;
                Victory();
            }
        }

        /// <summary>
        /// Polled; fires the scheduled sighting call once and then clears it, so a late or empty
        /// target does not retry.
        /// </summary>
        internal void Maintain()
        {
            if (_sightCallAt <= 0f || Time.time < _sightCallAt) return;
            _sightCallAt = 0f;
            if (!_s.SettlementAlertActive || _s._ai == null) return;
            Character threat = _s._ai.CurrentHostileTarget;
            // Prey is ignored only for non-defenders; a defender calls the alarm on prey too.
            if (threat == null || _s.IsPreyKind(threat) && !Defender) return;
            if (Claim(CallKey)) CallTheAlarm(threat, "its sight");
        }

        /// <summary>
        /// Turns at most 90 degrees toward the threat, ignoring height, and points only when the
        /// threat is beyond 5m.
        /// </summary>
        private void CallTheAlarm(Character threat, string how)
        {
            float distance = Utils.DistanceXZ(threat.transform.position, _s.Position);
            bool pointed = false;
            if (distance > 5f && _s._body != null)
            {
                var aim = threat.transform.position - _s.Position;
                aim.y = 0f;
                // A near-zero flat direction is skipped because LookRotation needs a non-zero
                // vector.
                if (aim.sqrMagnitude > 0.01f)
                    _s.transform.rotation = Quaternion.RotateTowards(_s.transform.rotation,
                        Quaternion.LookRotation(aim), 90f);
                pointed = _s.Emotes.Play(Emotes.Point, 0f, EmoteDuring.Fight | EmoteDuring.Alarm);
                // Reusing the cry deadline lets WarCryStands hold the settler still while the arm
                // is out.
                if (pointed) _cryStandUntil = Time.time + PointStandsAtMost;   // the arm out for a moment
            }
            bool said = _s.Emotes.SayWorkOrBattle("$inn_line_alarm_", 3,
                CallClaimSeconds, FallSeen);
            Diagnostics.Log($"Innangard[battle]: {_s.PanelName} raised the alarm by {how} at {threat.name} " +
                            $"{distance:0.0}m (point {pointed}, line {said})");
        }

        /// <summary>
        /// On the way the flee line is tried until one is spoken, once per alert; at the shelter
        /// point only watched settlers look for the nearest hostile within 40m, at most once a
        /// second.
        /// </summary>
        internal void Sheltering(bool arrived)
        {
            if (!_s.Valid || !_s._nview.IsOwner()) return;
            _shelteredThisAlert = true;
            if (!arrived)
            {
                if (!_fleeSaid && _s.Emotes.SayWorkOrBattle("$inn_line_flee_", 3,
                        60f, FallSeen))
                {
                    _fleeSaid = true;
                    Diagnostics.Log($"Innangard[battle]: {_s.PanelName} runs for shelter (line)");
                }
                return;
            }
            if (!SettlerSimulation.Watched(_s)) return;
            float now = Time.time;
            if (now >= _nextThreatLook)
            {
                _nextThreatLook = now + 1f;
                _threat = SettlementAlarm.NearestHostile(_s.Home, _s.Position, ThreatLookRange, out _threatDistance);
            }
            if (_threat != null && _threat.IsDead()) _threat = null;

            // The timid cowers while the threat keeps its distance; the brave stands.
            if (_s.Trait == SettlerTrait.Timid)
            {
                // A timid settler sits while no threat is known or it is beyond 10m; once it comes
                // closer the sit stops and it turns to face the threat.
                if (_threat == null || _threatDistance > CowerUntilWithin)
                {
                    if (_s.Emotes.Hold(Emotes.Sit, EmoteDuring.Alarm) && !_shelterLogged)
                    {
                        _shelterLogged = true;
                        Diagnostics.Log($"Innangard[battle]: {_s.PanelName} cowers at the shelter point");
                    }
                    return;
                }
                if (_s.Emotes.Current == Emotes.Sit) _s.Emotes.Stop("the threat came close");
            }
            if (_threat != null)
            {
                _s.FaceTowards(_threat.transform.position);
                if (!_shelterLogged)
                {
                    _shelterLogged = true;
                    Diagnostics.Log($"Innangard[battle]: {_s.PanelName} faces {_threat.name} from the shelter point " +
                                    $"({_threatDistance:0}m, {(_s.Trait == SettlerTrait.Brave ? "standing" : "watching")})");
                }
            }
        }

        internal void NoteWounded()
        {
            if (!_s.Valid || !_s._nview.IsOwner()) return;
            _s.Saga.Record(SagaKind.Wounded);
            bool said = _s.Emotes.SayWorkOrBattle("$inn_line_hurt_", 2,
                60f, FallSeen);
            Diagnostics.Log($"Innangard[battle]: {_s.PanelName} falls back wounded (line {said})");
        }

        /// <summary>
        /// Scans owned, living, awake settlers within 20m with a clear line of sight; the nearest
        /// speaks the fallen line naming the dead, and timid non-guards, non-followers who may not
        /// join the defence cry if the emote plays.
        /// </summary>
        internal static void Fallen(SettlerController dead)
        {
            if (dead == null || dead._body == null) return;
            var at = dead._body.GetCenterPoint();
            SettlerController witness = null;
            float nearest = WitnessRange * WitnessRange;
            int grieving = 0;
            foreach (var s in SettlerController.Instances)
            {
                if (s == null || s == dead || !s.Valid || !s._nview.IsOwner()) continue;
                if (s.IsRespawning || s._body == null || s._body.IsDead() || s.Rest._sleeping) continue;
                // Distances stay squared, matching the squared 20m range and nearest value.
                float d = (s.Position - at).sqrMagnitude;
                if (d > WitnessRange * WitnessRange) continue;
                if (Physics.Linecast(s._body.GetEyePoint(), at, SightMask, QueryTriggerInteraction.Ignore))
                    continue;   // out of sight, despite the range
                if (!SettlerSimulation.Watched(s)) continue;
                if (s.CurrentRole != SettlerRole.Guard && s.CurrentRole != SettlerRole.Follower
                    && !s.MayJoinDefence && s.Trait == SettlerTrait.Timid
                    && s.Emotes.Play(Emotes.Cry, 0f, EmoteDuring.Alarm))
                    grieving++;                                  // one of the timid drops at once
                if (d < nearest) { nearest = d; witness = s; }
            }
            bool said = witness != null && witness.Emotes.SayWorkOrBattle("$inn_line_fallen_", 3,
                60f, FallSeen, dead.PanelName);
            Diagnostics.Log($"Innangard[battle]: {dead.PanelName} fell; " +
                            (witness != null ? $"{witness.PanelName} saw it (line {said})"
                                             : "nobody here saw it") + $", {grieving} despaired");
        }

        /// <summary>
        /// A settler who fought within 60s records the raid, shares bonds and cheers; one who
        /// sheltered shows relief; anyone else gets the raid-over moment. The per-alert flags and
        /// threat reset afterwards.
        /// </summary>
        private void Victory()
        {
            if (Fought)
            {
                _s.Saga.Record(SagaKind.FoughtRaid);
                ShareTheRaid();
                // Range with ints excludes 3, so each pose has a one-in-three chance.
                Emotes pose = UnityEngine.Random.Range(0, 3) switch
                {
                    0 => Emotes.Cheer,
                    1 => Emotes.Flex,
                    _ => Emotes.Shout,
                };
                // A random delay of up to 2.5s keeps settlers from cheering in unison.
                float delay = UnityEngine.Random.Range(0f, 2.5f);
                _s.Emotes.PlayWhenFree(pose, delay, 4f, 1.5f);
                bool said = Claim(VictoryKey)
                    && _s.Emotes.SayWorkOrBattle("$inn_line_victory_", 3,
                        60f, FallSeen);
                Diagnostics.Log($"Innangard[battle]: {_s.PanelName} fought; victory {SettlerEmotes.NameOf(pose)} " +
                                $"in {delay:0.0}s (line {said})");
            }
            else if (_shelteredThisAlert)
            {
                bool thanks = false;
                if (UnityEngine.Random.value < 0.5f)
                    _s.Emotes.PlayWhenFree(Emotes.ThumbsUp, UnityEngine.Random.Range(0f, 2.5f), 4f, 1.5f);
                else
                    thanks = Claim(ReliefKey)
                        && _s.Emotes.SayWorkOrBattle("$inn_line_relief_", 3,
                            60f, FallSeen);
                Diagnostics.Log($"Innangard[battle]: {_s.PanelName} leaves the shelter " +
                                $"({(thanks ? "relief line" : "thumbs up asked")})");
            }
            else
            {
                _s.SayMoment("raid_over");
            }
            _shelteredThisAlert = _fleeSaid = _shelterLogged = false;
            _threat = null;
        }

        internal bool FoughtLately => Fought;

        /// <summary>
        /// Settlers whose home lies within 1m count as one settlement; each who fought lately or
        /// recorded a raid today raises this settler's bond with them for the raid.
        /// </summary>
        private void ShareTheRaid()
        {
            foreach (var other in SettlerController.Instances)
            {
                if (other == null || other == _s || !other.Valid || other.IsRespawning) continue;
                if (Vector3.Distance(other.Home, _s.Home) > 1f) continue;
                if (other.Battle.FoughtLately || other.Saga.DaysSince(SagaKind.FoughtRaid) == 0)
                    _s.Bonds.Gain(other, BondReason.Raid);
            }
        }

        /// <summary>
        /// Layers that block sight of a fall; triggers are ignored in the linecast.
        /// </summary>
        private static readonly int SightMask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece");
        private const float WitnessRange = 20f;
        /// <summary>
        /// Shared by every instance and cleared wholesale once it passes 64 entries, which may drop
        /// live claims.
        /// </summary>
        private static readonly Dictionary<long, float> Claims = new Dictionary<long, float>();

        private bool Claim(int what)
        {
            Vector3 home = _s.Home;
            // Rounded x shifted 32 bits is XORed with rounded z, then times 4 plus the kind; home
            // (10, 3) gives (42949672960 ^ 3) * 4 + 1 = 171798691853 for a call, keeping kinds 1
            // to 3 apart.
            long key = (((long)Mathf.RoundToInt(home.x)) << 32 ^ (uint)Mathf.RoundToInt(home.z)) * 4 + what;
            float now = Time.time;
            // A claim refuses while the last one for this key is under 30s old; otherwise it
            // stores the current time and succeeds.
            if (Claims.TryGetValue(key, out float until) && now - until < CallClaimSeconds) return false;
            if (Claims.Count > 64) Claims.Clear();
            Claims[key] = now;
            return true;
        }
    }
}
