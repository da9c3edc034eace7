/*
 * Keeps a short, bounded news line for each settlement on its Frithstone's ledger ZDO, and has
 * nearby settlers react to it. The line is a versioned string of separator-delimited entries,
 * stored with a sequence counter. Every write goes through Note: when this peer owns the ledger it
 * calls Write directly, and otherwise it sends the inn_NoteTiding RPC, whose handler (installed by
 * Register) calls Write on the owner. Readers use All, which caches the parsed entries per ZDO
 * until the raw string changes. Tick runs only on the owning peer; it records player presence and
 * turns newly set boss global keys into BossFelled entries. Watch polls each stone's counter and
 * passes unseen, fresh entries to React, and a Harmony postfix on Player.PlacePiece turns bursts
 * of placements into PlayerBuilt entries.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settlement's recent news, kept as a bounded, versioned line on the ledger ZDO of its
    /// Frithstone together with a running sequence number. Nearby settlers react to entries
    /// newer than the last sequence they saw. All <c>inn_tidings</c> line traffic goes through
    /// <c>Write</c>.
    /// </summary>
    internal static class SettlementTidings
    {
        /// <summary>How many entries the line keeps; older ones drop off the front.</summary>
        internal const int Capacity = 6;

        /// <summary>
        /// Key of the raw entry string; Write rebuilds the whole string on every append.
        /// </summary>
        internal const string ZdoTidings = "inn_tidings";
        /// <summary>
        /// Counter that only Write raises, one per appended entry; Watch compares it with Seen to
        /// decide whether parsing is needed at all.
        /// </summary>
        internal const string ZdoSeq = "inn_tidings_seq";
        /// <summary>
        /// These three keys hold a comma-joined list of boss key names, a 0/1 flag, and another
        /// comma-joined list; Tick reads and writes them with Split and string.Join.
        /// </summary>
        internal const string ZdoBossesKnown = "inn_bosses_known";
        internal const string ZdoBossesSeeded = "inn_bosses_seeded";
        internal const string ZdoBossesPending = "inn_bosses_pending";
        /// <summary>
        /// Arguments are kind as int, subject, position, and a 0/1 flag telling whether the
        /// position is real or just a zero placeholder.
        /// </summary>
        internal const string Rpc = "inn_NoteTiding";

        /// <summary>
        /// Entries older than this (world time) are not reacted to any more.
        /// </summary>
        private const long FreshMilliseconds = 120_000;

        /// <summary>
        /// Write puts Version at the head and then prefixes each entry with EntrySep, so the first
        /// split piece is the version and Parse starts at index 1; Clean removes both characters
        /// from subjects so a subject cannot break the layout.
        /// </summary>
        private const char EntrySep = '\x1E';
        private const char FieldSep = '\x1D';
        private const string Version = "1";

        /// <summary>
        /// Delay before a stone's first boss check after it is first ticked.
        /// </summary>
        private const float LoadSettle = 6f;

        /// <summary>
        /// How often the stones' sequence numbers are polled for new entries.
        /// </summary>
        private const float WatchEvery = 0.5f;

        /// <summary>
        /// Single Time.time gate shared by all stones, so one Watch pass checks every stone at most
        /// every WatchEvery seconds.
        /// </summary>
        private static float _nextWatch;

        /// <summary>Player presence at the stone: the routine day a player was last within
        /// reach and the day seen before that.</summary>
        private const string PlayerSeenDay = "inn_player_seen_day";
        /// <summary>
        /// Both presence keys live on the stone's own net view ZDO (stone.Net.GetZDO()), read
        /// through the same path in PlayerAwayFor.
        /// </summary>
        private const string PlayerPreviousDay = "inn_player_previous_day";

        /// <summary>How close a player must come to the stone to count as home.</summary>
        private const float PresenceReach = 70f;

        /// <summary>Minimum realtime seconds between two looks at a new build per settlement.</summary>
        private const float BuildLookGap = 300f;

        /// <summary>
        /// Cache entry: Entries is the parse of Raw, and Raw is compared with the ZDO string to
        /// decide whether to reparse.
        /// </summary>
        private sealed class Parsed
        {
            internal string Raw;
            internal List<Tiding> Entries = new List<Tiding>(Capacity + 1);
        }

        /// <summary>Per stone; reparsed only when the raw line changes.</summary>
        private static readonly Dictionary<ZDOID, Parsed> Cache = new Dictionary<ZDOID, Parsed>();
        /// <summary>
        /// Shared empty result for a missing, invalid or empty line, so those reads allocate
        /// nothing.
        /// </summary>
        private static readonly List<Tiding> None = new List<Tiding>(0);

        /// <summary>
        /// Time.time of each stone's next boss check; a missing key means the stone has not been
        /// ticked yet and triggers the LoadSettle delay.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> NextBossCheck = new Dictionary<ZDOID, float>();

        /// <summary>The seq each stone had when last watched.</summary>
        private static readonly Dictionary<ZDOID, int> Seen = new Dictionary<ZDOID, int>();

        /// <summary>Reused list of witnesses for a single reaction.</summary>
        private static readonly List<SettlerController> Near = new List<SettlerController>(16);

        /// <summary>Realtime after which a settlement may look at a new build again.</summary>
        private static readonly Dictionary<ZDOID, float> NextBuildLook = new Dictionary<ZDOID, float>();

        # region Reading the ledger

        internal static Frithstone StoneOf(Vector3 home)
        {
            return Frithstone.FindFor(home, 0L);
        }

        internal static IReadOnlyList<Tiding> All(Vector3 home)
        {
            return All(StoneOf(home));
        }

        internal static IReadOnlyList<Tiding> All(Frithstone stone)
        {
            return All(stone != null ? stone.LedgerZdo : null);
        }

        /// <summary>
        /// Returns the cached list instance itself, so repeated reads of an unchanged line cost one
        /// string compare and no parse; for example, ten calls between two writes parse once.
        /// </summary>
        internal static IReadOnlyList<Tiding> All(ZDO stone)
        {
            if (stone == null || !stone.IsValid()) return None;
            string raw = stone.GetString(ZdoTidings, string.Empty);
            if (raw.Length == 0) return None;
            Parsed cached;
            if (!Cache.TryGetValue(stone.m_uid, out cached))
            {
                // Once more than 64 stones are cached the whole cache is dropped, which bounds
                // memory at the cost of reparsing everything afterwards.
                if (Cache.Count > 64) Cache.Clear();
                cached = new Parsed();
                Cache[stone.m_uid] = cached;
            }
            if (!string.Equals(cached.Raw, raw, StringComparison.Ordinal))
            {
                cached.Raw = raw;
                cached.Entries = Parse(raw);
            }
            return cached.Entries;
        }

        internal static Tiding Latest(Vector3 home, TidingKind kind)
        {
            return Latest(All(home), kind);
        }

        internal static Tiding Latest(Frithstone stone, TidingKind kind)
        {
            return Latest(All(stone), kind);
        }

        /// <summary>
        /// Picks the entry of the given kind with the highest Seq; because of &gt;=, a tie goes to
        /// the later one in list order. Returns null for a null list or when no entry matches.
        /// </summary>
        internal static Tiding Latest(IReadOnlyList<Tiding> tidings, TidingKind kind)
        {
            Tiding latest = null;
            if (tidings == null) return null;
            for (int i = 0; i < tidings.Count; i++)
            {
                if (tidings[i].Kind != kind) continue;
                if (latest == null || tidings[i].Seq >= latest.Seq) latest = tidings[i];
            }
            return latest;
        }

        /// <summary><c>int.MaxValue</c> if the settlement has never said this.</summary>
        internal static int DaysSince(Vector3 home, TidingKind kind)
        {
            // Day difference comes from Tiding.Age against Newcomers.Today; NotePlaced treats 0 as
            // an entry already made today.
            Tiding latest = Latest(home, kind);
            return latest != null ? latest.Age(Newcomers.Today) : int.MaxValue;
        }

        internal static int DaysSince(Frithstone stone, TidingKind kind)
        {
            Tiding latest = Latest(stone, kind);
            return latest != null ? latest.Age(Newcomers.Today) : int.MaxValue;
        }

        private static CultureInfo Inv { get { return CultureInfo.InvariantCulture; } }

        # endregion
        # region Writing

        internal static void Note(Vector3 home, TidingKind kind, string subject = null,
            Vector3? position = null)
        {
            Note(StoneOf(home), kind, subject, position);
        }

        /// <summary>
        /// Does nothing without a ledger view. If no peer owns the ledger ZDO this peer claims it
        /// and writes locally; otherwise the entry travels by RPC to the view's owner.
        /// </summary>
        internal static void Note(Frithstone stone, TidingKind kind, string subject = null,
            Vector3? position = null)
        {
            if (stone == null || !stone.HasLedgerView) return;

            // After ClaimOwnership, IsNetworkOwner is checked again, so a successful claim leads
            // straight to a local Write.
            if (!stone.IsNetworkOwner && !stone.LedgerZdo.HasOwner()) stone.Net.ClaimOwnership();
            if (stone.IsNetworkOwner)
            {
                Write(stone.LedgerZdo, kind, subject, position);
            }
            else
            {
                // An absent position is sent as Vector3.zero with flag 0, so the handler can tell
                // "no position" from a real position at the origin.
                stone.Net.InvokeRPC(Rpc, (int)kind, subject ?? string.Empty,
                    position ?? Vector3.zero, position.HasValue ? 1 : 0);
            }
        }

        /// <summary>
        /// Prefers a loaded Frithstone whose ledger is this ZDO and goes through its view.
        /// Otherwise it works on the bare ZDO: it takes ownership if nobody holds it, writes if
        /// owner, and else routes the RPC to the owner's peer; with no ZRoutedRpc instance the note
        /// is dropped.
        /// </summary>
        internal static void Note(ZDO stone, TidingKind kind, string subject = null,
            Vector3? position = null)
        {
            if (stone == null || !stone.IsValid()) return;
            foreach (Frithstone candidate in Frithstone.Instances)
            {
                if (candidate == null || candidate.LedgerZdo != stone) continue;
                Note(candidate, kind, subject, position);
                return;
            }
            if (!stone.IsOwner() && !stone.HasOwner()) stone.SetOwner(ZDOMan.GetSessionID());
            if (stone.IsOwner())
            {
                Write(stone, kind, subject, position);
            }
            else if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(stone.GetOwner(), stone.m_uid, Rpc,
                    (int)kind, subject ?? string.Empty,
                    position ?? Vector3.zero, position.HasValue ? 1 : 0);
            }
        }

        /// <summary>
        /// Installs the handler on the stone's view. It ignores calls unless this view is valid and
        /// owned here, so only the owner writes. It rejects kind integers that are not defined in
        /// TidingKind, cuts subjects to 80 characters, and turns flag 0 back into a null position.
        /// </summary>
        internal static void Register(Frithstone stone, ZNetView view)
        {
            view.Register<int, string, Vector3, int>(Rpc,
                (long sender, int kind, string subject, Vector3 at, int hasAt) =>
                {
                    if (!view.IsValid() || !view.IsOwner()) return;
                    if (!Enum.IsDefined(typeof(TidingKind), kind)) return;
                    if (subject != null && subject.Length > 80) subject = subject.Substring(0, 80);
                    Write(view.GetZDO(), (TidingKind)kind, subject,
                        hasAt != 0 ? at : (Vector3?)null);
                });
        }

        /// <summary>
        /// Owner only. Appends an entry, trims the line to <see cref="Capacity"/> and bumps the seq.
        /// </summary>
        private static void Write(ZDO zdo, TidingKind kind, string subject, Vector3? position)
        {
            // Parses straight from the ZDO string rather than the cache. Example: a line holding
            // seqs 10–15 with counter 15 gets a new entry with seq 16; seven entries are trimmed
            // to six, so seqs 11–16 remain and the counter becomes 16.
            if (zdo == null || !zdo.IsValid()) return;
            List<Tiding> all = Parse(zdo.GetString(ZdoTidings, string.Empty));
            int seq = zdo.GetInt(ZdoSeq, 0) + 1;
            // Clean turns null into an empty string, which the log below relies on when it reads
            // subject.Length.
            subject = Clean(subject);
            Tiding tiding = new Tiding(kind, Newcomers.Today, subject, position.HasValue,
                position ?? Vector3.zero, SettlerController.WorldTimeMilliseconds, seq);
            all.Add(tiding);
            while (all.Count > Capacity) all.RemoveAt(0);

            // Each entry is written as six fields in Parse's order: kind name, day, seq, world
            // milliseconds, point or empty, and subject last. Entries that failed to parse are
            // already gone from the list and so vanish from the rewritten line.
            StringBuilder sb = new StringBuilder(Version);
            foreach (Tiding kept in all)
            {
                sb.Append(EntrySep).Append(kept.Kind.ToString()).Append(FieldSep)
                  .Append(kept.Day.ToString(Inv)).Append(FieldSep)
                  .Append(kept.Seq.ToString(Inv)).Append(FieldSep)
                  .Append(kept.At.ToString(Inv)).Append(FieldSep)
                  .Append(kept.HasPosition ? Point(kept.Position) : string.Empty).Append(FieldSep)
                  .Append(kept.Subject);
            }
            zdo.Set(ZdoTidings, sb.ToString());
            zdo.Set(ZdoSeq, seq);
            Diagnostics.Log(
                "Innangard[tidings]: " + Trade.SettlementName.Of(zdo) + " heard " + kind +
                " day " + tiding.Day +
                (subject.Length > 0 ? " '" + subject + "'" : string.Empty) +
                (position.HasValue
                    ? " at " + position.Value.x.ToString("0.0") + "," + position.Value.y.ToString("0.0") + "," + position.Value.z.ToString("0.0")
                    : string.Empty));
        }

        /// <summary>
        /// Uses invariant culture so the decimal mark is '.', leaving ',' free as the separator; up
        /// to two decimals, e.g. (1.234, 5, -2.5) becomes "1.23,5,-2.5".
        /// </summary>
        private static string Point(Vector3 p)
        {
            return p.x.ToString("0.##", Inv) + "," + p.y.ToString("0.##", Inv) + "," + p.z.ToString("0.##", Inv);
        }

        #endregion
        #region Parsing

        /// <summary>
        /// Skips piece 0, which holds the version. Any entry with fewer than six fields, an unknown
        /// kind, or unparsable day, seq or time is silently dropped, and the other entries are
        /// kept.
        /// </summary>
        private static List<Tiding> Parse(string raw)
        {
            List<Tiding> all = new List<Tiding>(Capacity + 1);
            if (string.IsNullOrEmpty(raw)) return all;
            string[] entries = raw.Split(EntrySep);
            for (int i = 1; i < entries.Length; i++)
            {
                string[] f = entries[i].Split(FieldSep);
                TidingKind kind; int day, seq; long at;
                // Defined, not merely parsed: any integer parses as an enum value.
                if (f.Length < 6 || !Enum.TryParse(f[0], out kind) || !Enum.IsDefined(typeof(TidingKind), kind)
                    || !int.TryParse(f[1], NumberStyles.Integer, Inv, out day)
                    || !int.TryParse(f[2], NumberStyles.Integer, Inv, out seq)
                    || !long.TryParse(f[3], NumberStyles.Integer, Inv, out at))
                    continue;
                bool has = false; Vector3 pos = Vector3.zero;
                // An empty position field splits into a single piece, so the length check fails
                // and the entry is kept with HasPosition false.
                string[] xyz = f[4].Split(',');
                float x, y, z;
                if (xyz.Length == 3 && float.TryParse(xyz[0], NumberStyles.Float, Inv, out x)
                    && float.TryParse(xyz[1], NumberStyles.Float, Inv, out y)
                    && float.TryParse(xyz[2], NumberStyles.Float, Inv, out z))
                {
                    has = true; pos = new Vector3(x, y, z);
                }
                // Subject is the last field and may be empty; Clean keeps separators out of it, so
                // it holds no further fields.
                all.Add(new Tiding(kind, day, f[5], has, pos, at, seq));
            }
            return all;
        }

        /// <summary>
        /// Replaces either separator with a space rather than removing it, so the subject keeps its
        /// length.
        /// </summary>
        private static string Clean(string subject)
        {
            return string.IsNullOrEmpty(subject) ? string.Empty
                : subject.Replace(EntrySep, ' ').Replace(FieldSep, ' ');
        }

        /// <summary>A walkable point near <paramref name="at"/>, or <paramref name="fallback"/>.</summary>
        internal static Vector3 Ground(Vector3 at, Transform mover, Vector3 fallback)
        {
            // Any exception from the path planner is logged and treated like a failed projection:
            // the fallback is returned.
            try
            {
                Vector3 walk;
                if (CivilPathPlanner.TryProjectWalkPoint(at, mover, out walk, false)) return walk;
            }
            catch (Exception ex)
            {
                Diagnostics.Log("Innangard[tidings]: could not find ground under " + at.ToString() + ": " + ex.Message);
            }
            return fallback;
        }

        #endregion
        #region Boss detection (from Frithstone.Tick)

        /// <summary>
        /// BossKeys and BossTokens are parallel by index: the global key checked and the token used
        /// as the entry's subject. Describe localizes subjects that start with "$".
        /// </summary>
        private static readonly string[] BossKeys =
        {
            "defeated_eikthyr", "defeated_gdking", "defeated_bonemass",
            "defeated_dragon", "defeated_goblinking", "defeated_queen",
            "defeated_fader"
        };
        private static readonly string[] BossTokens =
        {
            "$enemy_eikthyr", "$enemy_gdking", "$enemy_bonemass",
            "$enemy_dragon", "$enemy_goblinking", "$enemy_seekerqueen", "$enemy_fader"
        };

        /// <summary>
        /// Checks the global boss keys every two seconds on the ledger's owner. Newly defeated
        /// bosses wait as pending until an admitted player is inside the settlement.
        /// <para>The first observation seeds silently, so bosses already dead are not
        /// celebrated; <c>inn_bosses_seeded</c> records that it happened.</para>
        /// </summary>
        internal static void Tick(Frithstone stone)
        {
            // Only the peer that owns the stone's network view runs boss detection and presence,
            // so the stored lists have a single writer.
            if (stone == null || !stone.IsNetworkOwner || stone.LedgerZdo == null
                || ZoneSystem.instance == null) return;
            // Presence is recorded on every tick, before the boss timer gate below.
            NotePlayerPresence(stone);
            ZDOID id = stone.PersistentId;
            float now = Time.time;
            float next;
            // The first tick only schedules; e.g. first seen at Time.time 100, the first check
            // runs at 106 and later checks every two seconds.
            if (!NextBossCheck.TryGetValue(id, out next))
            {
                NextBossCheck[id] = now + LoadSettle;
                return;
            }
            if (now < next) return;
            NextBossCheck[id] = now + 2f;

            ZDO zdo = stone.LedgerZdo;
            List<string> known = Split(zdo.GetString(ZdoBossesKnown, string.Empty));
            List<string> pending = Split(zdo.GetString(ZdoBossesPending, string.Empty));
            bool seeded = zdo.GetInt(ZdoBossesSeeded, 0) != 0;
            bool dirty = false;

            // Every key that is set globally but not yet known is added to known. On the first
            // check (not yet seeded) it stays out of pending, which is the silent seed; after that
            // it also waits in pending.
            for (int i = 0; i < BossKeys.Length; i++)
            {
                if (known.Contains(BossKeys[i]) || !ZoneSystem.instance.GetGlobalKey(BossKeys[i]))
                    continue;
                known.Add(BossKeys[i]);
                dirty = true;
                if (seeded)
                {
                    pending.Add(BossKeys[i]);
                    Diagnostics.Log("Innangard[tidings]: " + Trade.SettlementName.Of(stone) + " learns " +
                                    BossTokens[i] + " is dead; waiting for its people's lord to come home");
                }
            }
            // The seeded flag is set on the first check even when no boss is dead, so any later
            // kill is celebrated.
            if (!seeded)
            {
                zdo.Set(ZdoBossesSeeded, 1);
                Diagnostics.Log("Innangard[tidings]: " + Trade.SettlementName.Of(stone) + " knows of " +
                                known.Count + " boss(es) already dead; no celebration for those");
            }
            if (dirty) zdo.Set(ZdoBossesKnown, string.Join(",", known));

            // With nothing pending the list is only rewritten if this pass changed something,
            // which clears it in storage.
            if (pending.Count == 0)
            {
                if (dirty) zdo.Set(ZdoBossesPending, string.Empty);
                return;
            }
            // With no admitted player inside, the pending list is kept; it is stored only if this
            // pass added to it, since otherwise the stored copy is already the same.
            Player player = AdmittedPlayerInside(stone);
            if (player == null)
            {
                if (dirty) zdo.Set(ZdoBossesPending, string.Join(",", pending));
                return;
            }
            // Every pending boss becomes its own BossFelled entry at the player's position, e.g.
            // two bosses give two entries with consecutive seqs, and the list is then emptied.
            Vector3 at = player.transform.position;
            foreach (string key in pending)
            {
                // A stored key not in BossKeys is used as the subject as it stands.
                int i = Array.IndexOf(BossKeys, key);
                Note(stone, TidingKind.BossFelled, i >= 0 ? BossTokens[i] : key, at);
            }
            zdo.Set(ZdoBossesPending, string.Empty);
        }

        /// <summary>A living player who may manage the stone and stands inside its settlement.</summary>
        private static Player AdmittedPlayerInside(Frithstone stone)
        {
            // Returns the first qualifying player in GetAllPlayers order, not the nearest, and
            // passes the same 18f to CoversPoint as NotePlaced does.
            List<Player> players = Player.GetAllPlayers();
            if (players == null) return null;
            foreach (Player player in players)
            {
                if (player == null || player.IsDead()) continue;
                if (!stone.CanManage(player.GetPlayerID())) continue;
                if (stone.CoversPoint(player.transform.position, 18f)) return player;
            }
            return null;
        }

        /// <summary>
        /// Empty items are dropped, so an empty stored string yields an empty list.
        /// </summary>
        private static List<string> Split(string list)
        {
            List<string> items = new List<string>();
            foreach (string item in list.Split(','))
            {
                if (item.Length > 0) items.Add(item);
            }
            return items;
        }

        #endregion
        #region Recognition (from the Player-side watcher)

        /// <summary>
        /// The first time a stone is met, its current seq is recorded and nothing is played, so
        /// entries that already exist when the stone loads are not replayed. Example: seen 12 and
        /// seq 14 means entries 13 and 14 are considered; an entry written 130 s of world time ago
        /// is skipped as stale.
        /// </summary>
        internal static void Watch()
        {
            float now = Time.time;
            if (now < _nextWatch) return;
            _nextWatch = now + WatchEvery;
            // Read the seq first; only a stone with something new pays the parse.
            foreach (Frithstone stone in Frithstone.Instances)
            {
                ZDO zdo = stone != null ? stone.LedgerZdo : null;
                if (zdo == null) continue;
                int seq = zdo.GetInt(ZdoSeq, 0);
                int seen;
                if (!Seen.TryGetValue(zdo.m_uid, out seen)) { Seen[zdo.m_uid] = seq; continue; }
                if (seq == seen) continue;
                // Seen is advanced before reacting, so each seq is handled at most once on this
                // peer.
                Seen[zdo.m_uid] = seq;

                long worldNow = SettlerController.WorldTimeMilliseconds;
                foreach (Tiding tiding in All(zdo))
                {
                    if (tiding.Seq <= seen || tiding.Seq > seq) continue;
                    if (worldNow - tiding.At > FreshMilliseconds) continue;
                    React(stone, tiding);
                }
            }
        }

        /// <summary>
        /// Updates the <c>inn_player_seen_day</c> / <c>inn_player_previous_day</c>
        /// pair when a player is within reach of the stone, using the routine day.
        /// </summary>
        private static void NotePlayerPresence(Frithstone stone)
        {
            // Changes nothing unless a player is within PresenceReach and the stored day differs
            // from today. Example: seen day 5, player back on day 9 gives previous 5 and seen 9,
            // so PlayerAwayFor returns 4 on day 9; before any sighting, previous becomes -1.
            Player near = Player.GetClosestPlayer(stone.transform.position, PresenceReach);
            if (near == null) return;
            ZDO zdo = stone.Net.GetZDO();
            int today = SettlerController.CurrentRoutineDay();
            int seen = zdo.GetInt(PlayerSeenDay, -1);
            if (seen == today) return;
            zdo.Set(PlayerPreviousDay, seen);
            zdo.Set(PlayerSeenDay, today);
        }

        /// <summary>Whole days the player was away before being seen at this settlement's
        /// stone today, or 0 when unknown or not seen today.</summary>
        internal static int PlayerAwayFor(Vector3 home)
        {
            Frithstone stone = StoneOf(home);
            ZDO zdo = stone != null && stone.Net != null && stone.Net.IsValid()
                ? stone.Net.GetZDO() : null;
            if (zdo == null) return 0;
            int seen = zdo.GetInt(PlayerSeenDay, -1);
            int previous = zdo.GetInt(PlayerPreviousDay, -1);
            // Returns 0 unless the last sighting is today and an earlier sighting exists.
            if (seen != SettlerController.CurrentRoutineDay() || previous < 0) return 0;
            return seen - previous;
        }

        /// <summary>
        /// Lets free settlers of this settlement near the event play the matching scene.
        /// </summary>
        internal static void React(Frithstone stone, Tiding tiding)
        {
            // Uses the entry's position when it has one, otherwise the stone. In every case the
            // nearest witness is passed true and the others false; kinds not listed play nothing.
            Vector3 at = tiding.HasPosition ? tiding.Position : stone.transform.position;
            switch (tiding.Kind)
            {
                case TidingKind.BossFelled:
                    Gather(stone, at, 15f, null);
                    for (int i = 0; i < Near.Count; i++)
                        Near[i].Emotes.CelebrateBoss(tiding.Subject, at, i == 0);
                    break;
                case TidingKind.TierRaised:
                    Gather(stone, at, 20f, null);
                    for (int i = 0; i < Near.Count; i++)
                        Near[i].Emotes.CelebrateTier(at, i == 0);
                    break;
                case TidingKind.CaravanArrived:
                    Gather(stone, at, 20f, null);
                    for (int i = 0; i < Near.Count && i < 2; i++)
                        Near[i].Emotes.GreetCaravan(at, i == 0);
                    break;
                case TidingKind.MerchantArrived:
                    Gather(stone, at, 20f, null);
                    for (int i = 0; i < Near.Count && i < 3; i++)
                        Near[i].Emotes.GreetCaravan(at, i == 0);
                    break;
                case TidingKind.Newcomer:
                    // A newcomer does not greet himself.
                    Gather(stone, at, 15f, tiding.Subject);
                    if (Near.Count > 0) Near[0].Emotes.Welcome(tiding.Subject, at);
                    break;
                case TidingKind.PlanBuilt:
                case TidingKind.PlayerBuilt:
                    Gather(stone, at, 12f, null);
                    // The build-look window is consulted only when a witness exists, thanks to
                    // short-circuit order, so the gap is not used up with nobody to look.
                    if (Near.Count > 0 && BuildLookAllowed(stone))
                        Near[0].Emotes.LookAtNewBuild(at);
                    break;
            }
            // The shared Near list is emptied so it holds no settlers between reactions.
            Near.Clear();
        }

        /// <summary>Witnesses free to play a scene, in the settlement, nearest first.</summary>
        private static void Gather(Frithstone stone, Vector3 at, float range, string except)
        {
            // Keeps settlers whose view is owned by this peer, who are residents of this stone,
            // who are within range on the horizontal plane, who are not the excluded name, and
            // whose emotes are free; then sorts them nearest first.
            Near.Clear();
            foreach (SettlerController c in SettlerController.Instances)
            {
                if (c == null || !c.Valid || !c._nview.IsOwner()) continue;
                if (!stone.HomesResident(c.Home, c.OwnerId)) continue;
                if (Utils.DistanceXZ(c.Position, at) > range) continue;
                if (except != null && c.DisplayName == except) continue;
                if (c.Emotes.Free) Near.Add(c);
            }
            Near.Sort((a, b) =>
                Utils.DistanceXZ(a.Position, at).CompareTo(Utils.DistanceXZ(b.Position, at)));
        }

        /// <summary>
        /// At most one look per settlement per <see cref="BuildLookGap"/> seconds of realtime.
        /// </summary>
        private static bool BuildLookAllowed(Frithstone stone)
        {
            // Uses realtimeSinceStartup, not game time. A successful call also starts the next
            // window, e.g. allowed at 1000 s, then refused until 1300 s.
            ZDOID id = stone.PersistentId;
            float now = Time.realtimeSinceStartup;
            float after;
            if (NextBuildLook.TryGetValue(id, out after) && now < after) return false;
            NextBuildLook[id] = now + BuildLookGap;
            return true;
        }

        #endregion
        #region Building (the player side's prefixes)

        /// <summary>
        /// Notes pieces the local player places inside a settlement's ground; terrain
        /// operations and plan pieces are ignored.
        /// </summary>
        [HarmonyPatch(typeof(Player), "PlacePiece")]
        private static class Placed
        {
            /// <summary>
            /// Only placements by the local player are counted, and any exception is caught and
            /// logged so it does not escape into PlacePiece.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(Player __instance, Piece piece, Vector3 pos)
            {
                try
                {
                    if (__instance == null || __instance != Player.m_localPlayer) return;
                    NotePlaced(__instance, piece, pos);
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Innangard: could not note a placed piece for the settlement: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Times[i] and Points[i] describe the same placement and are ordered oldest first; the
        /// window code removes from both together to keep them aligned.
        /// </summary>
        private sealed class Burst
        {
            internal readonly List<float> Times = new List<float>();
            internal readonly List<Vector3> Points = new List<Vector3>();
        }

        /// <summary>Eight pieces inside a minute on one settlement's ground count as building.</summary>
        private const int BurstPieces = 8;
        private const float BurstSeconds = 60f;
        /// <summary>
        /// One burst per stone, kept for the session.
        /// </summary>
        private static readonly Dictionary<ZDOID, Burst> Bursts = new Dictionary<ZDOID, Burst>();

        private static void NotePlaced(Player player, Piece piece, Vector3 pos)
        {
            if (piece == null) return;
            if (piece.GetComponent<TerrainOp>() != null) return;
            // Pieces belonging to a plan are not the player's own building.
            if (piece.GetComponent<Innangard.Blueprints.PlanPiece>() != null) return;

            Frithstone stone = null;
            // Nearest ledger stone covering the point, not the first.
            float best = float.MaxValue;
            // Among stones with a ledger view whose ground covers the point, takes the one nearest
            // to it on the horizontal plane.
            foreach (Frithstone candidate in Frithstone.Instances)
            {
                if (candidate == null || !candidate.HasLedgerView)
                    continue;
                if (!candidate.CoversPoint(pos, 18f)) continue;
                float d = Utils.DistanceXZ(candidate.transform.position, pos);
                if (d >= best) continue;
                best = d;
                stone = candidate;
            }
            if (stone == null) return;

            // Count placements per settlement inside a sliding window; only a full burst
            // is reported.
            ZDOID id = stone.PersistentId;
            Burst burst;
            if (!Bursts.TryGetValue(id, out burst))
            {
                burst = new Burst();
                Bursts[id] = burst;
            }
            float now = Time.time;
            // Sliding window. Example: pieces at t = 0, 10, …, 70; at t = 70 the piece from t = 0
            // is more than 60 s old and is removed, so the count reaches only 7 and nothing is
            // reported.
            while (burst.Times.Count > 0 && now - burst.Times[0] > BurstSeconds)
            {
                burst.Times.RemoveAt(0);
                burst.Points.RemoveAt(0);
            }
            burst.Times.Add(now);
            burst.Points.Add(pos);
            if (burst.Times.Count < BurstPieces) return;

            // The centroid of the burst, at the height of its lowest piece.
            Vector3 at = Vector3.zero;
            float minY = float.MaxValue;
            foreach (Vector3 point in burst.Points) { at += point; if (point.y < minY) minY = point.y; }
            at /= burst.Points.Count;
            at.y = minY;
            // The burst is cleared before the daily check, so a burst on a day that already has an
            // entry is thrown away and counting starts again.
            burst.Times.Clear();
            burst.Points.Clear();
            // Once per settlement per day.
            if (DaysSince(stone, TidingKind.PlayerBuilt) == 0) return;

            // Snaps the centroid to a walkable point for settlers to look at, falling back to
            // where the player stands.
            Vector3 observed = Ground(at, player.transform, player.transform.position);

            Note(stone, TidingKind.PlayerBuilt, player.GetPlayerName(), observed);
        }

        #endregion

        /// <summary>
        /// One line describing an entry for diagnostics: seq, day, kind, localized subject,
        /// position and age in seconds.
        /// </summary>
        internal static string Describe(Tiding tiding)
        {
            // Subjects that start with "$" are localized when localization exists. Age is in whole
            // seconds by integer division, e.g. 2500 ms shows as 2s.
            string subject = tiding.Subject.StartsWith("$", StringComparison.Ordinal)
                             && Localization.instance != null
                ? Localization.instance.Localize(tiding.Subject) : tiding.Subject;
            long age = (SettlerController.WorldTimeMilliseconds - tiding.At) / 1000L;
            return "#" + tiding.Seq + " day " + tiding.Day + " " + tiding.Kind +
                   (subject.Length > 0 ? " '" + subject + "'" : string.Empty) +
                   (tiding.HasPosition
                        ? " at " + tiding.Position.x.ToString("0.0") + "," + tiding.Position.y.ToString("0.0") + "," + tiding.Position.z.ToString("0.0")
                        : string.Empty) +
                   " (" + age + "s ago)";
        }
    }
}
