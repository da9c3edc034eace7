using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settler's work, kept beside the settler: what he brought in between two looks at him, and
    /// how long he was doing it.
    ///
    /// Everything lives on his own ZDO, written only by its owner.
    /// </summary>
    internal static class AwayYield
    {
        /// <summary>
        /// The tally, in his ZDO: "&lt;role&gt;|&lt;seconds&gt;|&lt;prefab&gt;:&lt;1/1000 unit&gt;;…" (see Text).
        /// </summary>
        internal const string ZdoKey = "inn_away_yield";

        /// <summary>
        /// A shift runs from a quarter to three quarters of the saved game's day.
        /// </summary>
        internal const double DawnFraction = 0.25;
        /// <summary>
        /// With a 1800 s day the shift runs from 450 s to 1350 s into each day, so 900 s of work
        /// can count per day.
        /// </summary>
        internal const double DuskFraction = 0.75;

        private const double DaysKept = 3.0;

        /// <summary>The biggest gap, in seconds, a pair of sightings can have while still counted for the time between them.</summary>
        private const double MostGap = 10d;

        /// <summary>
        /// Writes to the ZDO happen at most once a minute per settler; a restart in between costs
        /// him the unwritten minute.
        /// </summary>
        private const float WriteEvery = 60f;

        private static ZDOMan _world;

        internal static bool On
        {
            // A config entry that is not yet bound counts as off.
            get { return InnConfig.WorkWhileAway != null && InnConfig.WorkWhileAway.Value; }
        }

        /// <summary>
        /// The roles with a trade that brings something in.
        /// </summary>
        internal static bool Produces(SettlerRole role)
        {
            switch (role)
            {
                case SettlerRole.Lumberjack:
                case SettlerRole.Miner:
                case SettlerRole.Farmer:
                case SettlerRole.Cook:
                case SettlerRole.Forager:
                case SettlerRole.Hunter:
                case SettlerRole.Fisherman:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The producing roles, bar the Miner.
        /// </summary>
        internal static bool Measured(SettlerRole role) { return Produces(role) && role != SettlerRole.Miner; }

        /// <summary>
        /// The saved game's day length in seconds, or thirty minutes when the world has none.
        /// </summary>
        internal static double DayLength
        {
            get
            {
                // The fallback is 1800 s when no environment is loaded or its day length is not
                // positive.
                return EnvMan.instance != null && EnvMan.instance.m_dayLengthSec > 0 ? EnvMan.instance.m_dayLengthSec : 30 * 60d;
            }
        }

        /// <summary>
        /// Whether this instant is inside the saved game's daily shift — between DawnFraction and
        /// DuskFraction through its day.
        /// </summary>
        internal static bool Daylight(double worldSeconds)
        {
            double day = DayLength;
            // With a 1800 s day, 4050 s gives 450 / 1800 = 0.25, which is exactly dawn and still
            // outside the shift because both ends are open.
            double phase = worldSeconds % day / day;
            return phase > DawnFraction && phase < DuskFraction;
        }

        /// <summary>
        /// This settler was just noticed. Counts the time since the last time he was noticed, so
        /// long as that gap is short enough and it is daylight.
        /// </summary>
        internal static void Seen(ZDO zdo, SettlerRole role, bool atItsTrade)
        {
            if (!On || zdo == null || ZNet.instance == null || !Measured(role)) return;

            Tally tally = Of(zdo, role);
            double now = ZNet.instance.GetTimeSeconds();
            // The first sighting has SeenAt 0, so the gap is the whole world time and is too big
            // to count.
            double since = now - tally.SeenAt;
            tally.SeenAt = now;

            // Only time spent at his trade counts.
            if (atItsTrade && since > 0 && since <= MostGap && Daylight(now))
            {
                tally.Kept.Seconds += since;
                tally.Dirty = true;
                Fade(tally.Kept);
            }

            // This uses session time, not world time. A fresh tally starts its minute when it is
            // made, so its first write waits a full minute.
            if (tally.Dirty && Time.time - tally.WrittenAt >= WriteEvery)
            {
                Write(zdo, tally);
            }
        }

        /// <summary>
        /// One of theirs has just brought in an amount of a prefab.
        /// </summary>
        internal static void Brought(ZDO zdo, SettlerRole role, string prefab, int amount)
        {
            if (!On || zdo == null || amount == 0 || string.IsNullOrEmpty(prefab)) return;
            if (!Measured(role)) return;
            // A name holding any of Text's own separators would tear the ZDO string it is packed into.
            if (prefab.IndexOf(';') >= 0 || prefab.IndexOf(':') >= 0 || prefab.IndexOf('|') >= 0) return;

            Tally tally = Of(zdo, role);
            double was;
            tally.Kept.Items.TryGetValue(prefab, out was);
            tally.Kept.Items[prefab] = was + amount;
            tally.Dirty = true;
        }

        private static Tally Of(ZDO zdo, SettlerRole role)
        {
            // Another ZDOMan means another world; its cached tallies are dropped without being
            // written out.
            if (!ReferenceEquals(_world, ZDOMan.instance))
            {
                _world = ZDOMan.instance;
                Live.Clear();
            }

            Tally tally;
            if (!Live.TryGetValue(zdo.m_uid, out tally))
            {
                // Keeps the cache bounded: everything is written out and forgotten.
                if (Live.Count > 512)
                {
                    FlushAll();
                    Live.Clear();
                }

                tally = new Tally
                {
                    Kept = Read(zdo) ?? new Record { Role = role },
                    WrittenAt = Time.time,
                };
                Live[zdo.m_uid] = tally;
            }

            // A settler whose role changed starts over.
            if (tally.Kept.Role != role)
            {
                tally.Kept = new Record { Role = role };
                tally.Dirty = true;
            }

            return tally;
        }

        /// <summary>
        /// Caps the kept time at a day and a half, scaling every item by the same ratio so the
        /// proportions are kept through the fade.
        /// </summary>
        private static void Fade(Record kept)
        {
            double ceiling = 1.5 * DayLength;
            // With a 1800 s day the ceiling is 2700 s. At 2710 s the ratio is about 0.9963, so 100
            // of an item becomes about 99.63.
            if (kept.Seconds <= ceiling || kept.Seconds <= 0) return;

            double ratio = ceiling / kept.Seconds;
            kept.Seconds = ceiling;
            // The keys are copied first because setting a value through the indexer while
            // enumerating Keys would throw.
            foreach (string prefab in new List<string>(kept.Items.Keys))
            {
                kept.Items[prefab] *= ratio;
            }
        }

        private static void Write(ZDO zdo, Tally tally)
        {
            // These are reset even when the write is skipped below, so a peer that does not own
            // the ZDO waits a full minute before trying again.
            tally.WrittenAt = Time.time;
            tally.Dirty = false;

            if (zdo == null || !zdo.IsValid() || !zdo.IsOwner()) return;

            string text = Text(tally.Kept);
            // An unchanged text is not set again, so the ZDO is not marked changed for nothing.
            if (zdo.GetString(ZdoKey, string.Empty) != text)
            {
                zdo.Set(ZdoKey, text);
            }
        }

        /// <summary>
        /// Writes out every tally that changed since its last write.
        /// </summary>
        internal static void FlushAll()
        {
            if (ZDOMan.instance == null || !ReferenceEquals(_world, ZDOMan.instance)) return;
            foreach (KeyValuePair<ZDOID, Tally> entry in Live)
            {
                if (!entry.Value.Dirty) continue;
                Write(ZDOMan.instance.GetZDO(entry.Key), entry.Value);
            }
        }

        private static string Text(Record record)
        {
            StringBuilder text = new StringBuilder();
            // Seconds are rounded to whole seconds, so 12.6 is written as "13".
            text.Append((int)record.Role).Append('|').Append(((long)Math.Round(record.Seconds)).ToString(CultureInfo.InvariantCulture)).Append('|');
            bool first = true;
            foreach (KeyValuePair<string, double> item in record.Items)
            {
                // Amounts are stored in thousandths: 2.5 becomes 2500. Anything under 0.0005
                // rounds to 0 and is left out.
                long kept = (long)Math.Round(item.Value * 1000);
                if (kept == 0) continue;

                if (!first) text.Append(';');
                first = false;
                // Brought keeps the separators out of a prefab name.
                text.Append(item.Key).Append(':').Append(kept.ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        internal static Record Read(ZDO zdo)
        {
            string text = zdo != null && zdo.IsValid() ? zdo.GetString(ZdoKey, string.Empty) : string.Empty;
            // An empty or missing value splits into one part and is rejected as a header.
            string[] header = text.Split('|');

            int role;
            long seconds;
            if (header.Length != 3
                || !int.TryParse(header[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out role)
                || !long.TryParse(header[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out seconds)
                || seconds < 0)
            {
                return null;
            }

            Record record = new Record { Role = (SettlerRole)role, Seconds = seconds };
            // An empty item list splits into one empty entry, and that entry fails the colon test.
            foreach (string item in header[2].Split(';'))
            {
                // The name must be non-empty and the count follows the last colon. A repeated name
                // keeps its last count.
                int colon = item.LastIndexOf(':');
                long kept;
                if (colon > 0 && long.TryParse(item.Substring(colon + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out kept))
                {
                    record.Items[item.Substring(0, colon)] = kept / 1000.0;
                }
            }
            return record;
        }

        /// <summary>
        /// What this settler has brought in: the live tally where there is one, else what is
        /// written on his ZDO.
        /// </summary>
        internal static Record Latest(ZDO zdo)
        {
            Tally live;
            // The live record is returned itself, so a change by the caller changes the tally.
            if (zdo != null && ReferenceEquals(_world, ZDOMan.instance) && Live.TryGetValue(zdo.m_uid, out live)) return live.Kept;
            return Read(zdo);
        }

        /// <summary>A quarter of the saved game's day, in seconds.</summary>
        internal static double LeastSeen
        {
            get { return DawnFraction * DayLength; }
        }

        private static readonly Dictionary<ZDOID, Tally> Live = new Dictionary<ZDOID, Tally>();

        internal sealed class Record
        {
            internal SettlerRole Role;

            /// <summary>
            /// This settler's working time in seconds, capped by <see cref="Fade"/>.
            /// </summary>
            internal double Seconds;

            internal readonly Dictionary<string, double> Items =
                new Dictionary<string, double>(StringComparer.Ordinal);
        }

        /// <summary>A settler's record together with when it was last seen and written.</summary>
        private sealed class Tally
        {
            /// <summary>When he was last seen, in the saved game's own seconds. The source of <see cref="Record.Seconds"/>.</summary>
            internal double SeenAt;

            /// <summary>
            /// This is in session time (Time.time), unlike SeenAt, which is in world seconds.
            /// </summary>
            internal float WrittenAt;
            internal bool Dirty;
            internal Record Kept = new Record();
        }
    }
}
