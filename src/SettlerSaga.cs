using System;
using System.Collections.Generic;
using System.Text;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace Innangard
{
    // A settler's own account of themselves - the moments that made them, kept on the settler's ZDO:
    //
    //   z.Set("inn_saga", "1" + (held | kind,day,number,told,milestone,subject)*)
    //
    // Written only by the client that owns the settler, created on demand, and carried over
    // together with the settler it belongs to.
    internal sealed class SettlerSaga
    {
        /// <summary>
        /// This is the target, not a hard cap. Milestone entries are never evicted, so the list can
        /// run past it.
        /// </summary>
        internal const int Capacity = 12;

        internal const string ZdoSaga = "inn_saga";
        // Cumulative counts kept beside the saga.
        internal const string ZdoDeaths = "inn_saga_deaths";
        internal const string ZdoRaids = "inn_saga_raids";
        // The highest tier this settler has seen (-1 until first seen), so a settler who first
        // looks at an already raised settlement is not handed the story of having just done it.
        internal const string ZdoTierSeen = "inn_saga_tier_seen";

        // A foe worth the line: enough health, or anything that names itself a boss.
        internal const float NotableHealth = 300f;
        // Skill milestones every 25, and only the upward crossing.
        internal const int SkillStep = 25;

        /// <summary>
        /// Control characters kept out of subjects by Clean, so splitting on them stays aligned.
        /// </summary>
        private const char EntrySep = '\u001E';
        private const char FieldSep = '\u001D';
        private const string Version = "1";

        private readonly SettlerController _s;
        /// <summary>
        /// The extra slot holds the newly added entry until eviction trims the list.
        /// </summary>
        private readonly List<SagaEntry> _entries = new List<SagaEntry>(Capacity + 1);
        /// <summary>
        /// The raw string the cache was parsed from. Setting it to null forces the next Load to
        /// reparse.
        /// </summary>
        private string _parsedFrom;
        private bool _arrivalChecked;

        internal SettlerSaga(SettlerController settler)
        {
            _s = settler;
        }

        // One calendar with the newcomers: the in-game day.
        internal static int Today { get { return Newcomers.Today; } }

        private ZDO Zdo { get { return _s != null && _s.Valid ? _s._nview.GetZDO() : null; } }

        private bool Writable
        {
            get { return _s != null && _s.Valid && _s._nview.IsOwner(); }
        }

        internal IReadOnlyList<SagaEntry> Entries
        {
            get { Load(); return _entries; }
        }

        internal int Deaths { get { var z = Zdo; return z == null ? 0 : z.GetInt(ZdoDeaths, 0); } }
        internal int RaidsFought { get { var z = Zdo; return z == null ? 0 : z.GetInt(ZdoRaids, 0); } }

        internal SagaEntry Latest(SagaKind kind)
        {
            Load();
            SagaEntry best = null;
            foreach (var e in _entries)
                if (e.Kind == kind && (best == null || e.Day >= best.Day)) best = e;
            return best;
        }

        internal int DaysSince(SagaKind kind)
        {
            var entry = Latest(kind);
            // Returns int.MaxValue when the kind was never recorded, so any "at least N days" test
            // passes.
            return entry != null ? entry.Age(Today) : int.MaxValue;
        }

        internal int Count(SagaKind kind)
        {
            Load();
            int n = 0;
            foreach (var e in _entries) if (e.Kind == kind) n++;
            return n;
        }

        // Same-day re-writes return the entry already held rather than duplicate it.
        internal SagaEntry Record(SagaKind kind, string subject = null, int number = 0)
        {
            if (!Writable) return null;
            var entry = RecordOn(Zdo, kind, Today, subject, number);
            // RecordOn wrote to the ZDO directly, so the cache is marked stale.
            _parsedFrom = null;
            return entry;
        }

        internal void MarkTold(SagaEntry entry)
        {
            if (entry == null || !Writable) return;
            Load();
            foreach (var held in _entries)
            {
                if (!held.Same(entry)) continue;
                held.Told += 1;
                // The caller's entry may be a separate instance from an earlier parse, so its
                // count is synced too.
                entry.Told = held.Told;
                Write(Zdo, _entries);
                // Matching the cache to what was just written avoids a reparse that would swap out
                // the held instances.
                _parsedFrom = Zdo.GetString(ZdoSaga, string.Empty);
                return;
            }
        }

        internal void NoteSkill(string skill, int before, int after)
        {
            if (!Writable) return;
            NoteSkillOn(Zdo, skill, before, after);
            _parsedFrom = null;
        }

        // Static form for writing the milestone directly on a ZDO when no settler object is on hand.
        internal static void NoteSkillOn(ZDO zdo, string skill, int before, int after)
        {
            // Rounds down to the step. For example, 48 to 52 gives 50, which is recorded. A jump
            // from 20 to 55 records only 50.
            int milestone = (after / SkillStep) * SkillStep;
            if (milestone <= 0 || milestone <= before || zdo == null) return;
            RecordOn(zdo, SagaKind.SkillMilestone, Today, skill, milestone);
        }

        internal void NoteTier(int tier, bool risingNow)
        {
            var zdo = Zdo;
            // Writable implies a valid view, so zdo is non-null past this point.
            if (!Writable) return;
            int seen = zdo.GetInt(ZdoTierSeen, -1);
            // The seen tier only ever rises. Equal or lower tiers do nothing.
            if (tier <= seen) return;
            zdo.Set(ZdoTierSeen, tier);
            // On first sighting (seen is -1), the tier is stored silently unless the rise is
            // happening now.
            if (seen >= 0 || risingNow)
                Record(SagaKind.TierRaised, SettlementTier.NameKey(tier), tier);
        }

        // Morning: catches up on the tier of the settler's settlement without calling it a rise.
        internal void Morning()
        {
            var s = _s;
            if (s == null || !Writable) return;
            // Load runs first so that a missing arrival is back-filled before any tier entry.
            Load();
            Frithstone ward = Frithstone.FindFor(s.Home, s.OwnerId);
            if (ward != null && ward.LedgerZdo != null && !Utangard.IsAt(ward))
                NoteTier(SettlementTier.Of(ward.LedgerZdo), risingNow: false);
        }

        // ---- static core: writes straight onto a ZDO ---------------------------------------------
        internal static SagaEntry RecordOn(ZDO zdo, SagaKind kind, int day,
            string subject = null, int number = 0)
        {
            if (zdo == null || !zdo.IsValid()) return null;
            var entries = Read(zdo);
            subject = Clean(subject);
            bool first = false;
            if (kind == SagaKind.Died)
            {
                // The counters are bumped before the duplicate check, so a same-day repeat still
                // counts.
                int deaths = zdo.GetInt(ZdoDeaths, 0);
                // Only the death taken while the counter is 0 becomes a milestone.
                first = deaths == 0;
                zdo.Set(ZdoDeaths, deaths + 1);
            }
            else if (kind == SagaKind.FoughtRaid)
            {
                zdo.Set(ZdoRaids, zdo.GetInt(ZdoRaids, 0) + 1);
            }
            // Duplicates are keyed on kind, day and subject. Number is ignored, unlike in Same.
            foreach (var held in entries)
                if (held.Kind == kind && held.Day == day && string.Equals(held.Subject, subject, StringComparison.Ordinal))
                    return held;
            // The arrival and the first fall are the chapter heads everything after reads by, so
            // eviction for room goes around them.
            var entry = new SagaEntry(kind, day, subject, number, milestone: kind == SagaKind.Arrived || first, told: 0);
            entries.Add(entry);
            // Evict returns false once only milestones remain, which ends the loop above Capacity.
            while (entries.Count > Capacity && Evict(entries)) { }
            Write(zdo, entries);
            Diagnostics.Log("Innangard[saga]: " + zdo.GetString("inn_name", "?") + " " + kind + " day " + day
                + (subject.Length > 0 ? " " + subject : "") + (number != 0 ? " " + number : ""));
            return entry;
        }

        // ---- ledger movement ---------------------------------------------------------------------
        // Copies the saga and its counters from one ZDO to another, so a moved settler keeps their story.
        internal static void CarryOver(ZDO source, ZDO destination)
        {
            if (source == null || destination == null) return;
            // The raw string is copied whole, so told counts and milestone flags move unchanged.
            destination.Set(ZdoSaga, source.GetString(ZdoSaga, string.Empty));
            destination.Set(ZdoDeaths, source.GetInt(ZdoDeaths, 0));
            destination.Set(ZdoRaids, source.GetInt(ZdoRaids, 0));
            // Keeps -1 when the source never saw a tier, so the first look at the new place stays
            // silent.
            destination.Set(ZdoTierSeen, source.GetInt(ZdoTierSeen, -1));
        }

        // ---- persistence -------------------------------------------------------------------------

        private void Load()
        {
            var z = Zdo;
            // With no ZDO the cache is emptied and marked stale.
            if (z == null) { _entries.Clear(); _parsedFrom = null; return; }
            var raw = z.GetString(ZdoSaga, string.Empty);
            if (!string.Equals(raw, _parsedFrom, StringComparison.Ordinal))
            {
                _entries.Clear();
                _entries.AddRange(Parse(raw));
                _parsedFrom = raw;
            }
            // The flag is set only once writable, so a non-owner retries the back-fill after
            // gaining ownership.
            if (_arrivalChecked || !Writable) return;
            _arrivalChecked = true;
            int arrived = Newcomers.ArrivedDay(z);
            // A negative arrival day means there is nothing to back-fill.
            if (arrived >= 0 && !_entries.Exists(e => e.Kind == SagaKind.Arrived))
            {
                RecordOn(z, SagaKind.Arrived, arrived);
                // Reparsed from the ZDO so the cache holds exactly what RecordOn wrote.
                _entries.Clear();
                _parsedFrom = z.GetString(ZdoSaga, string.Empty);
                _entries.AddRange(Parse(_parsedFrom));
            }
        }

        private static List<SagaEntry> Read(ZDO zdo)
        {
            return Parse(zdo.GetString(ZdoSaga, string.Empty));
        }

        private static bool Evict(List<SagaEntry> entries)
        {
            int victim = -1;
            for (int i = 0; i < entries.Count; i++)
                if (!entries[i].Milestone && (victim < 0 || entries[i].Day < entries[victim].Day))
                    victim = i;
            if (victim < 0) return false;
            entries.RemoveAt(victim);
            return true;
        }

        private static void Write(ZDO zdo, List<SagaEntry> entries)
        {
            // The version sits before the first separator, and Parse skips it by starting at index
            // 1.
            var sb = new StringBuilder(Version);
            foreach (var e in entries)
                sb.Append(EntrySep).Append(e.Kind).Append(FieldSep).Append(e.Day)
                    .Append(FieldSep).Append(e.Number).Append(FieldSep).Append(e.Told)
                    .Append(FieldSep).Append(e.Milestone ? '1' : '0')
                    .Append(FieldSep).Append(e.Subject);
            zdo.Set(ZdoSaga, sb.ToString());
        }

        private static List<SagaEntry> Parse(string raw)
        {
            var list = new List<SagaEntry>();
            // A missing or empty value yields an empty saga.
            if (string.IsNullOrEmpty(raw)) return list;
            var parts = raw.Split(EntrySep);
            for (int i = 1; i < parts.Length; i++)
            {
                var fields = parts[i].Split(FieldSep);
                // Short entries are dropped. Subjects never hold FieldSep, so a well-formed entry
                // has exactly six fields.
                if (fields.Length < 6) continue;
                SagaKind kind;
                int day;
                int number;
                int told;
                // TryParse also accepts numbers, so IsDefined rejects values with no SagaKind
                // member.
                if (!Enum.TryParse(fields[0], out kind) || !Enum.IsDefined(typeof(SagaKind), kind)) continue;
                // Any unreadable integer drops the whole entry rather than defaulting it.
                if (!int.TryParse(fields[1], out day) || !int.TryParse(fields[2], out number) || !int.TryParse(fields[3], out told)) continue;
                // Subject is last precisely so it may be empty.
                list.Add(new SagaEntry(kind, day, fields[5], number, milestone: fields[4] == "1", told: told));
            }
            return list;
        }

        private static string Clean(string subject)
        {
            // Separators in a subject become spaces, so a subject can never split an entry.
            return string.IsNullOrEmpty(subject) ? string.Empty : subject.Replace(EntrySep, ' ').Replace(FieldSep, ' ');
        }

        internal static string SubjectText(SagaEntry entry)
        {
            if (entry == null || string.IsNullOrEmpty(entry.Subject)) return string.Empty;
            // Skill milestones and job changes name a role; any other subject is either a
            // localization key or free text.
            switch (entry.Kind)
            {
                case SagaKind.SkillMilestone:
                    // "combat" is a fixed subject, not a role name.
                    if (entry.Subject == "combat") return Localization.instance.Localize("$inn_panel_combat");
                    SettlerRole role;
                    // Case-insensitive, matching the lowercase ids from SkillId.
                    return Enum.TryParse(entry.Subject, true, out role) ? SettlerController.RoleLabel(role) : entry.Subject;
                case SagaKind.JobChanged:
                    SettlerRole previous;
                    return Enum.TryParse(entry.Subject, out previous) ? SettlerController.RoleLabel(previous) : entry.Subject;
                default:
                    // Only a subject starting with "$" is localized. Anything else is shown as
                    // written.
                    return entry.Subject.StartsWith("$", StringComparison.Ordinal) ? Localization.instance.Localize(entry.Subject) : entry.Subject;
            }
        }

        internal static string Describe(SagaEntry entry)
        {
            // For example, Felled becomes "$inn_saga_felled".
            var key = "$inn_saga_" + entry.Kind.ToString().ToLowerInvariant();
            if (entry.Kind == SagaKind.Died && !string.IsNullOrEmpty(entry.Subject))
                key = "$inn_saga_died_by";
            string text = Localization.instance.Localize(key);
            // A result equal to the key, or one starting with "[", is taken as untranslated, and
            // the bare kind name is shown.
            if (text == key || text.StartsWith("[", StringComparison.Ordinal)) text = entry.Kind.ToString();
            // {0} takes the subject and {1} the number, for example a foe's health or a skill
            // level.
            text = text.Replace("{0}", SubjectText(entry)).Replace("{1}", entry.Number.ToString());
            return string.Format(Localization.instance.Localize("$inn_saga_day"), entry.Day, text);
        }

        // The skill id a role's milestones are kept against.
        internal static string SkillId(SettlerRole role)
        {
            // SubjectText parses these lowercase ids case-insensitively.
            return role.ToString().ToLowerInvariant();
        }

        internal static string NameOf(Character who)
        {
            if (who == null) return string.Empty;
            var player = who as Player;
            if (player != null) return player.GetPlayerName();
            var settler = who.GetComponent<SettlerController>();
            if (settler != null) return settler.DisplayName;
            return who.m_name ?? string.Empty;
        }

        // ---- combat capture: notable foes a settler put down -------------------------------------
        // Every death passes through Character.OnDeath with the attacker on `m_lastHit`, so a
        // settler's kill is noted there - by name, and only when it was a *notable* foe.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Felled
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    // Deaths of settlers and players are never logged as kills.
                    if (__instance == null || __instance is SettlerBody || __instance.IsPlayer()) return;
                    // Only kills whose last hit came from a settler body count.
                    var killer = __instance.m_lastHit?.GetAttacker() as SettlerBody;
                    if (killer == null) return;
                    // A kill counts when the foe is a boss or has max health of 300 or more.
                    if (!__instance.IsBoss() && __instance.GetMaxHealth() < NotableHealth) return;
                    // Record returns null off the owning client, so only the owner writes the
                    // kill.
                    killer.GetComponent<SettlerController>()
                          ?.Saga.Record(SagaKind.Felled, __instance.m_name, Mathf.RoundToInt(__instance.GetMaxHealth()));
                }
                catch (Exception e)
                {
                    // The exception is logged rather than rethrown, so a saga failure never
                    // interrupts the death itself.
                    Jotunn.Logger.LogWarning("Innangard: could not note a kill in the saga: " + e.Message);
                }
            }
        }
    }
}
