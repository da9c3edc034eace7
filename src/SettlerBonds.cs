using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace Innangard;

// What one settler makes of another: a liking of that one in particular.
//
// Kind exchanges raise the score: talk, shared meals, a fire, a raid fought
// side by side, a roof shared for the night. Each kind counts only up to its
// own cap within a day, and a settler's temper speeds or slows the gain
// (Rate). The score falls a point a day when not renewed, and at forty a
// settler counts the other a friend: he grieves for that friend's death and
// is glad to meet him back.
//
// The bonds ride the settler's own ZDO as text (ZdoBonds), so they can be
// carried along to another ZDO (CarryOver). Only the owner of a settler's
// ZDO writes them. Entries are few (five held, one more on trial), so the
// text stays small and the parse cheap.
internal sealed class SettlerBonds
{
    // A settler holds five bonds; beyond them the weakest is forgotten.
    internal const int Capacity = 5;

    // Above this a settler counts the other a friend.
    internal const float FriendFrom = 40f;

    // Above this the friend is a CLOSE friend: the one whose death he mourns
    // hardest.
    internal const float CloseFrom = 75f;

    // The kinds of encouragement a bond is tallied by, and the ceiling each
    // one can count for within a day (see the file header).
    internal const int Reasons = 6;

    private const float SociableRate = 1.5f;
    private const float SolitaryRate = 0.6f;
    private const float Decay = 1f;

    // Clashes of temper, counted over talk, may turn into a grudge that
    // fades after some days.
    private const int ClashesBeforeGrudge = 4;
    private const float GrudgeChance = 0.25f;
    private const int GrudgeFadesAfterDays = 10;

    // Grief for a friend who has fallen: a little morale the day of the news
    // and no more that same day, and a close friend's grief is heavier.
    internal const float FriendGrief = 5f;
    internal const float CloseFriendGrief = 8f;

    // The passing reasons a friend's death is written with.
    internal const string FriendFellReason = "$inn_reason_friend_fell";
    internal const string CloseFriendFellReason = "$inn_reason_close_friend_fell";

    internal const string ZdoBonds = "inn_bonds";
    internal const string ZdoGrudge = "inn_bond_grudge";
    internal const string ZdoMorning = "inn_bond_morning";
    internal const string ZdoGriefDay = "inn_bond_grief_day";
    internal const string ZdoGriefName = "inn_bond_grief_name";

    private const char EntrySep = '\u001E';
    private const char FieldSep = '\u001D';
    private const string Version = "1";

    /// <summary>
    /// Both arrays are indexed by (int)BondReason, so their order must follow that enum, and each
    /// needs Reasons entries. With amount 2 and cap 4, an exchange counts twice a day and the third
    /// is refused. The last entry's amount of 0 makes the one-argument Gain return early; only the
    /// overload with an explicit amount raises it, up to 100 a day.
    /// </summary>
    private static readonly float[] Amounts = { 2f, 2f, 1f, 6f, 1f, 0f };
    private static readonly float[] Caps = { 4f, 2f, 2f, 6f, 1f, 100f };

    // Stable ids, cached and re-verified on every read.
    private static readonly Dictionary<string, SettlerController> ById =
        new Dictionary<string, SettlerController>();

    // A verdict of missing is trusted for a few seconds, so a poll does not
    // rescan every settler once a second for a bond that is plainly gone.
    private static readonly Dictionary<string, float> Missed =
        new Dictionary<string, float>();

    private const float MissedFor = 3f;

    private readonly SettlerController _s;
    private readonly List<Bond> _all = new List<Bond>(Capacity + 1);
    private readonly List<Bond> _held = new List<Bond>(Capacity);
    private string _parsedFrom;

    // The settler this one cannot stand, as last read. An empty id is no
    // grudge.
    private string _grudgeId = "";
    private string _grudgeName = "";
    private int _grudgeDay = -1;
    private string _grudgeFrom; // the ZDO text _grudgeId was read from

    internal SettlerBonds(SettlerController settler)
    {
        _s = settler;
    }

    private static int Today
    {
        get { return Newcomers.Today; }
    }

    private ZDO Zdo
    {
        get
        {
            // Null when the settler is invalid. Callers check before use or go through Writable
            // first.
            return _s != null && _s.Valid ? _s._nview.GetZDO() : null;
        }
    }

    // Ownership decides whether this instance writes.
    private bool Writable
    {
        get { return _s != null && _s.Valid && _s._nview.IsOwner(); }
    }

    // The bonds this settler holds, strongest first. The live list, not a
    // copy.
    internal IReadOnlyList<Bond> Held
    {
        get
        {
            Load();
            // Callers must not keep this list across changes: Sort and Load refill it in place.
            return _held;
        }
    }

    // How much this settler likes another; zero when he holds no bond with
    // him.
    internal float ScoreWith(SettlerController other)
    {
        Bond bond = HeldWith(other);
        return bond == null ? 0f : bond.Score;
    }

    internal bool IsFriend(SettlerController other)
    {
        return ScoreWith(other) >= FriendFrom;
    }

    // A close friend: the one whose death grieves hardest.
    internal bool IsClose(SettlerController other)
    {
        return ScoreWith(other) >= CloseFrom;
    }

    // The settlers this one counts friends, richest encouragement first.
    internal IEnumerable<Bond> Friends()
    {
        Load();
        foreach (Bond bond in _held)
        {
            if (bond.Friend) yield return bond;
        }
    }

    // The strongest bond of all: the folk this one knows best, whether or
    // not the score has crossed into friendship.
    internal Bond Closest()
    {
        Load();
        // The list is sorted strongest first, so index 0 is the strongest.
        return _held.Count > 0 ? _held[0] : null;
    }

    // Whom this settler cannot stand. Empty when there is no grudge.
    internal string DislikedId
    {
        get
        {
            LoadGrudge();
            return _grudgeId;
        }
    }

    internal string DislikedName
    {
        get
        {
            LoadGrudge();
            if (_grudgeId.Length == 0) return null;
            SettlerController who = Find(_grudgeId);
            return who != null ? who.DisplayName : _grudgeName;
        }
    }

    internal bool Dislikes(SettlerController other)
    {
        string id = IdOf(other);
        // An empty id never matches, because an empty grudge id means no grudge.
        return id.Length > 0 && string.Equals(id, DislikedId, StringComparison.Ordinal);
    }

    // Whether this settler will talk to another and how much it likes it.
    // Degrees, because a friend is warm, a settler met twice is no longer a
    // stranger, and a settler who cannot stand the other is cold.
    internal float TalkLean(SettlerController other)
    {
        if (other == null) return 0f;
        if (Dislikes(other) || other.Bonds.Dislikes(_s)) return -8f;
        // A score of 20 or less gives 0, 75 or more gives 6, and 47.5 gives 3. A dislike on either
        // side gives -8, below any liking.
        return Mathf.Clamp((ScoreWith(other) - 20f) / 55f * 6f, 0f, 6f);
    }

    // The name a bond goes by: the other settler's standing name where he
    // is standing, else the name this one kept, whoever last had it.
    internal static string NameOf(Bond bond)
    {
        if (bond == null) return "";
        SettlerController who = Find(bond.Id);
        return who != null ? who.DisplayName : bond.Name;
    }

    // A friend of this settler's who lies dead, if any.
    internal Bond FriendAway()
    {
        foreach (Bond bond in Friends())
        {
            SettlerController who = Find(bond.Id);
            if (who != null && IsDead(who)) return bond;
        }
        return null;
    }

    // A friend of this settler's who is up and about, if any.
    internal Bond FriendHere()
    {
        foreach (Bond bond in Friends())
        {
            SettlerController who = Find(bond.Id);
            // A found friend who is not waiting to respawn counts as here.
            if (who != null && !who.IsRespawning) return bond;
        }
        return null;
    }

    // Whether a settler waiting to respawn is away because he died.
    internal static bool IsDead(SettlerController who)
    {
        if (who == null || !who.Valid || !who.IsRespawning) return false;
        int kind = who._nview.GetZDO().GetInt("inn_away_kind", 0);
        // Only away kinds 0 and 3 count as death, and 0 is also what an unset key reads as.
        return kind == 0 || kind == 3;
    }

    // ------------------------------------------------------------------
    // When two settlers get on
    // ------------------------------------------------------------------

    // One kind-hearted exchange between two of this settler's folk.
    internal void Gain(SettlerController other, BondReason reason) =>
        Gain(other, Amounts[(int)reason], reason);

    internal void Gain(SettlerController other, float amount, BondReason reason)
    {
        if (!Writable || other == null || other == _s || !other.Valid || amount <= 0f) return;

        string id = IdOf(other);
        // A settler carrying this one's own stable identity is not a bond.
        if (id.Length == 0 || id == IdOf(_s)) return;

        Load();
        int today = Today;
        // This runs before the dislike check, so talking with the disliked settler still refreshes
        // the grudge.
        if (reason == BondReason.Talked) NoteGrudgeContact(id, today);

        // A cold shoulder is not encouragement, and a settler does not
        // forget his dislike of a man over a few minutes of fine weather.
        if (Dislikes(other)) return;

        Bond bond = Entry(id);

        // Each kind counts only up to its cap within a day.
        if (bond != null && bond.TallyDay == today && bond.Tally[(int)reason] >= Caps[(int)reason]) return;

        bool isNewEntry = bond == null;

        if (isNewEntry)
        {
            bond = new Bond
            {
                Id = id,
                Name = other.DisplayName,
                SeenDeaths = other.Saga.Deaths
            };
        }

        // The first gain of a new day clears every tally.
        if (bond.TallyDay != today)
        {
            bond.TallyDay = today;
            Array.Clear(bond.Tally, 0, bond.Tally.Length);
        }

        // The cap is kept in raw points, before the temper rate. With a cap of 4 and 3 already
        // tallied, an amount of 2 grants only 1.
        float allowed = Caps[(int)reason] - bond.Tally[(int)reason];
        float granted = Mathf.Min(amount, allowed);
        if (granted <= 0f) return;

        bond.Tally[(int)reason] += granted;

        float before = bond.Score;
        // Rate applies after the cap. A sociable settler's 2-point exchange adds 3, a solitary
        // one's adds 1.2, and the sum is clamped to 0..100.
        bond.Score = Mathf.Clamp(bond.Score + granted * Rate(_s.Trait), 0f, 100f);
        bond.LastGain = today;

        // The folk carry whatever names they call themselves now.
        bond.Name = other.DisplayName;

        // Clashes build only from talk and only while the two are not friends.
        if (reason == BondReason.Talked && Clash(_s.Trait, other.Trait) && !bond.Friend) bond.Clashes++;

        // Admit makes room before adding, so the list never passes six (five held, one on trial).
        // A newcomer always gets in and pushes out the weakest, even a bond stronger than his own
        // start.
        if (isNewEntry) Admit(bond);

        // Strongest first, so the weakest bond is the one forgotten.
        Sort();
        Write();

        // Only a bond among the five held counts as a friendship. A sixth on trial may pass forty
        // without being recorded until it climbs into the held five.
        if (before < FriendFrom && bond.Score >= FriendFrom && _held.Contains(bond))
        {
            // They are friends now: what they have lost from here on is
            // theirs to grieve, what came before is not.
            bond.SeenDeaths = other.Saga.Deaths;
            Write();
            _s.Saga.Record(SagaKind.BondFormed, other.DisplayName);
            Diagnostics.Log($"Innangard[bonds]: {_s.PanelName} counts {other.PanelName} a friend now ({bond.Score:0})");
        }

        // MaybeGrudge resets Clashes on every roll, so another four clashing talks are needed
        // before the next 25% chance.
        if (bond.Clashes >= ClashesBeforeGrudge) MaybeGrudge(bond, other);
    }

    // Sets a score outright: the dev command and tests. Folk gain only
    // through Gain.
    internal void Set(SettlerController other, float score)
    {
        if (!Writable || other == null || other == _s) return;
        string id = IdOf(other);
        if (id.Length == 0) return;

        Load();
        Bond bond = Entry(id);
        // This records whether the bond was a friendship before, so crossing forty is noticed
        // below.
        bool wasHeld = bond != null && bond.Score >= FriendFrom;

        if (bond == null)
        {
            bond = new Bond { Id = id, Name = other.DisplayName, SeenDeaths = other.Saga.Deaths, Score = Mathf.Clamp(score, 0f, 100f) };
            _all.Add(bond);
            Sort();
            while (_all.Count > Capacity + 1) _all.RemoveAt(_all.Count - 1);
        }

        bond.Score = Mathf.Clamp(score, 0f, 100f);
        bond.LastGain = Today;
        bond.Name = other.DisplayName;
        // A score set to zero forgets the bond.
        if (bond.Score <= 0f) _all.Remove(bond);

        Sort();
        Write();

        // Crossing into friendship this way is recorded as Gain records it.
        if (!wasHeld && bond.Score >= FriendFrom && _held.Contains(bond))
        {
            bond.SeenDeaths = other.Saga.Deaths;
            Write();
            _s.Saga.Record(SagaKind.BondFormed, other.DisplayName);
        }
    }

    // ------------------------------------------------------------------
    // The turn of each day: the fade, and a grudge running out
    // ------------------------------------------------------------------

    // Once at the turn of each of this settler's own mornings. A bond not
    // renewed within the day fades a point; one faded to nothing is
    // forgotten. A grudge older than its time is let go, and a night slept
    // counts as a shared roof with the settler's house mates.
    internal void Morning(int day, bool slept)
    {
        ZDO zdo = Zdo;
        // The stored morning makes this run once per day, however often it is called and whichever
        // instance owns the ZDO. Writable is checked first, so a null ZDO is never read.
        if (!Writable || zdo.GetInt(ZdoMorning, -1) >= day) return;
        zdo.Set(ZdoMorning, day);

        Load();
        bool changed = false;
        // Walked backwards because faded entries are removed in place.
        for (int i = _all.Count - 1; i >= 0; i--)
        {
            Bond bond = _all[i];
            // A bond gained today or yesterday is spared. One last gained on day 7 is spared on
            // the morning of day 8 and loses a point on the morning of day 9.
            if (bond.LastGain >= day - 1) continue;

            bond.Score -= Decay;
            changed = true;
            if (bond.Score <= 0f)
            {
                Diagnostics.Log($"Innangard[bonds]: {_s.PanelName} has drifted apart from {bond.Name}");
                _all.RemoveAt(i);
            }
        }
        if (changed) { Sort(); Write(); }

        LoadGrudge();
        // A grudge dated day 5 is let go on the morning of day 16, since it needs more than ten
        // days.
        if (_grudgeId.Length > 0 && day - _grudgeDay > GrudgeFadesAfterDays)
        {
            Diagnostics.Log($"Innangard[bonds]: {_s.PanelName} no longer minds {_grudgeName}");
            zdo.Set(ZdoGrudge, "");
            // Clearing the cache forces LoadGrudge to reparse the emptied text.
            _grudgeFrom = null;
        }

        // Roof gains come after the fade, so last night's shared roof counts for today.
        if (slept)
        {
            foreach (SettlerController mate in SettlerLodging.HouseMates(_s))
                Gain(mate, BondReason.Roof);
        }
    }

    // ------------------------------------------------------------------
    // A friend's death, and meeting him again
    // ------------------------------------------------------------------

    // Called when a settler dies: every settler of the same home who counted
    // him a friend records the loss, seen or heard of, and grieves once that
    // day.
    internal static void Mourn(SettlerController dead)
    {
        if (dead == null || !dead.Valid) return;
        string id = dead.StableIdentity;
        if (string.IsNullOrEmpty(id)) return;
        string name = dead.DisplayName;

        foreach (SettlerController living in SettlerController.Instances)
        {
            if (living == null || living == dead || !living.Valid) continue;
            if (!living._nview.IsOwner() || living.IsRespawning) continue;
            // Same home means homes within a metre of each other.
            if (UnityEngine.Vector3.Distance(living.Home, dead.Home) > 1f) continue;
            // A settler bearing the dead one's identity does not mourn himself.
            if (string.Equals(living.StableIdentity, id, StringComparison.Ordinal)) continue;

            float bond = living.Bonds.ScoreWith(dead);
            if (bond < FriendFrom) continue;

            // Within WitnessRange the loss is recorded as seen (1), beyond it as heard of (0).
            bool near = UnityEngine.Vector3.Distance(living.Position, dead.Position) <= WitnessRange;
            living.Saga.Record(SagaKind.LostFriend, name, near ? 1 : 0);
            living.Bonds.Grieve(name, bond >= CloseFrom);
        }
    }

    // Sets one day's grief at most, however many of a man's folk die that day.
    // A close friend's grief is heavier than an ordinary one.
    private void Grieve(string name, bool close)
    {
        ZDO zdo = Zdo;
        int day = Today;
        // Only the first grief of a day is taken. Later deaths that day still go into the saga but
        // add no more morale loss.
        if (!Writable || zdo.GetInt(ZdoGriefDay, -1) == day) return;

        zdo.Set(ZdoGriefDay, day);
        zdo.Set(ZdoGriefName, name ?? "");
        _s.Needs.AddPassingReason(close ? CloseFriendFellReason : FriendFellReason,
            -(close ? CloseFriendGrief : FriendGrief));
        Diagnostics.Log($"Innangard[bonds]: {_s.PanelName} grieves for {name}{(close ? ", a close friend" : "")}");
    }

    // The name recorded when the grief was taken, for the bubble. Empty
    // when no grief has been recorded.
    internal string GriefName
    {
        get { return Zdo?.GetString(ZdoGriefName, "") ?? ""; }
    }

    // ------------------------------------------------------------------
    // A friend fallen SINCE you were last together, and back
    // ------------------------------------------------------------------

    private const float WitnessRange = 20f;
    private float _nextReunionLook;
    private const float ReunionWithin = 8f;
    private const int ReunionDays = 3;

    // Looked at no more than every second and a half. A friend who has died
    // since this settler last noted it, recently, and now stands close by at
    // his ease is greeted back with an emote and a line, and both record the
    // reunion. Deaths too old to greet are only noted.
    internal bool TickReunion()
    {
        float now = Time.time;
        if (!Writable || now < _nextReunionLook) return false;
        // The throttle lives on this instance only and starts afresh when it is rebuilt.
        _nextReunionLook = now + 1.5f;

        foreach (Bond bond in Friends())
        {
            SettlerController who = Find(bond.Id);
            if (who == null || who.IsRespawning || who._body == null) continue;

            // Deaths of his not yet noted by this settler.
            int deaths = who.Saga.Deaths;
            // Only deaths beyond the mark taken when they became friends, or at the last greeting,
            // count.
            if (deaths <= bond.SeenDeaths) continue;

            // Noticed too late to greet him: the mark only catches up.
            if (who.Saga.DaysSince(SagaKind.Died) > ReunionDays)
            {
                bond.SeenDeaths = deaths;
                Write();
                continue;
            }

            if (_s.DistanceTo(who.Position) > ReunionWithin) continue;

            // Only when the friend is at his ease and not in a fight.
            if (who.Leisure.Active && !who.SettlementAlertActive && !(who._ai != null && who._ai.HasHostileTarget()))
            {
                bond.SeenDeaths = deaths;
                Write();
                if (SettlerSimulation.Watched(_s))
                {
                    _s.FaceTowards(who.Position);
                    who.FaceTowards(_s.Position);
                }
                Emotes emote = UnityEngine.Random.value < 0.5f
                    ? Emotes.Cheer
                    : Emotes.Wave;
                _s.Emotes.Play(emote, 2f);
                bool spoke = _s.Emotes.SayOneOf("$inn_line_friend_back_meet_",
                    3, 60f, WitnessRange, who.DisplayName);

                _s.Saga.Record(SagaKind.Reunited, who.DisplayName);
                who.Saga.Record(SagaKind.Reunited, _s.DisplayName);

                Diagnostics.Log($"Innangard[bonds]: {_s.PanelName} met {who.PanelName} back from the dead " +
                                $"({SettlerEmotes.NameOf(emote)}, line {spoke})");
                // At most one reunion per look.
                return true;
            }
        }

        return false;
    }

    // ------------------------------------------------------------------
    // Where a friend of yours lies unraised
    // ------------------------------------------------------------------

    // The grave of a dead friend of this settler's inside his settlement:
    // the friend's name, where the stone stands, and whether he was a close
    // friend.
    internal bool TryFriendGrave(out string name, out UnityEngine.Vector3 grave, out bool close)
    {
        name = null; grave = UnityEngine.Vector3.zero; close = false;
        foreach (Bond bond in Friends())
        {
            SettlerController who = Find(bond.Id);
            if (who == null || !IsDead(who)) continue;
            SettlerPersistence memory = SettlerPersistence.Of(who._nview.GetZDO());
            if (memory.Grave == ZDOID.None || ZDOMan.instance == null
                || ZDOMan.instance.GetZDO(memory.Grave) == null) continue;
            UnityEngine.Vector3 mark = memory.GravePositionOr(UnityEngine.Vector3.zero);
            // The zero fallback, or anything within a metre of the origin, is taken as no stone.
            if (mark.sqrMagnitude >= 1f && _s.InSettlementArea(mark))
            {
                name = who.DisplayName; grave = mark;
                close = bond.Close;
                return true;
            }
        }
        return false;
    }

    // Whether a fallen friend's grave, by his name and spot, still stands
    // there.
    internal static bool GraveStands(string friendName, UnityEngine.Vector3 grave)
    {
        foreach (SettlerController who in SettlerController.Instances)
        {
            // The first dead settler with that name decides the answer.
            if (who == null || !IsDead(who) || who.DisplayName != friendName) continue;
            SettlerPersistence memory = SettlerPersistence.Of(who._nview.GetZDO());
            return memory.Grave != ZDOID.None && ZDOMan.instance != null
                && ZDOMan.instance.GetZDO(memory.Grave) != null
                && Utils.DistanceXZ(memory.GravePositionOr(UnityEngine.Vector3.zero), grave) < 1f;
        }
        return false;
    }

    // ------------------------------------------------------------------
    // Carried across the switch of settlement
    // ------------------------------------------------------------------

    internal static void CarryOver(ZDO source, ZDO destination)
    {
        if (source == null || destination == null) return;
        // The morning and grief days travel too, so the day's fade and grief are not taken a
        // second time on the new ZDO.
        destination.Set(ZdoBonds, source.GetString(ZdoBonds, ""));
        destination.Set(ZdoGrudge, source.GetString(ZdoGrudge, ""));
        destination.Set(ZdoMorning, source.GetInt(ZdoMorning, -1));
        destination.Set(ZdoGriefDay, source.GetInt(ZdoGriefDay, -1));
        destination.Set(ZdoGriefName, source.GetString(ZdoGriefName, ""));
    }

    // ------------------------------------------------------------------
    // Helpers
    // ------------------------------------------------------------------

    internal static string IdOf(SettlerController who)
    {
        return who != null && who.Valid ? (who.StableIdentity ?? "") : "";
    }

    internal static SettlerController Find(string id)
    {
        if (string.IsNullOrEmpty(id)) return null;
        SettlerController hit;
        // The cached controller's identity is checked again, so a stale entry is never returned
        // for the wrong settler.
        if (ById.TryGetValue(id, out hit) && Usable(hit) &&
            string.Equals(hit.StableIdentity, id, StringComparison.Ordinal)) return hit;

        // A verdict of missing is trusted briefly, so the bubble poll does
        // not rescan every id on the server once a second for a bond that
        // is plainly gone.
        float now = UnityEngine.Time.time;
        float verdictUntil;
        if (Missed.TryGetValue(id, out verdictUntil) && now < verdictUntil) return null;

        SettlerController who = null;
        foreach (SettlerController other in SettlerController.Instances)
        {
            if (Usable(other) && string.Equals(other.StableIdentity, id, StringComparison.Ordinal))
            {
                who = other;
                break;
            }
        }

        if (who != null)
        {
            // Past 256 entries a cache is cleared whole, which keeps it bounded. A cleared id is
            // only looked up again.
            if (ById.Count > 256) ById.Clear();
            ById[id] = who;
        }
        else
        {
            ById.Remove(id);
            if (Missed.Count > 256) Missed.Clear();
            // A miss stands for MissedFor seconds, then the next call scans again.
            Missed[id] = now + MissedFor;
        }

        return who;
    }

    private static bool Usable(SettlerController who)
    {
        // A settler away to respawn still counts, so IsDead and the grave lookups can find him.
        // Otherwise he needs a living body.
        return who != null && who.Valid && (who.IsRespawning || who._body != null && !who._body.IsDead());
    }

    internal static bool Clash(SettlerTrait a, SettlerTrait b)
    {
        return Pair(a, b, SettlerTrait.Diligent, SettlerTrait.Sluggard) ||
               Pair(a, b, SettlerTrait.Sociable, SettlerTrait.Solitary) ||
               Pair(a, b, SettlerTrait.Brave, SettlerTrait.Timid);
    }

    private static bool Pair(SettlerTrait a, SettlerTrait b, SettlerTrait x, SettlerTrait y)
    {
        // The pairs are symmetric: either order clashes.
        return a == x && b == y || a == y && b == x;
    }

    private static float Rate(SettlerTrait trait)
    {
        return trait == SettlerTrait.Sociable ? SociableRate
               : trait == SettlerTrait.Solitary ? SolitaryRate : 1f;
    }

    // ------------------------------------------------------------------
    // Grudges
    // ------------------------------------------------------------------
    private void MaybeGrudge(Bond bond, SettlerController other)
    {
        bond.Clashes = 0;
        LoadGrudge();
        // Only one grudge is held, and never against a friend.
        if (_grudgeId.Length > 0 || bond.Friend || UnityEngine.Random.value >= GrudgeChance)
        {
            Write();
            return;
        }

        // One grudge to hold, and it is this one. The bond is dropped and
        // the grudge written on this settler only.
        _all.Remove(bond);
        Sort();
        Write();
        Zdo.Set(ZdoGrudge, bond.Id + FieldSep + Clean(other.DisplayName) + FieldSep + Today.ToString(CultureInfo.InvariantCulture));
        _grudgeFrom = null;
        Diagnostics.Log($"Innangard[bonds]: {_s.PanelName} does not get on with {other.PanelName} ({_s.Trait} and {other.Trait})");
    }

    private void NoteGrudgeContact(string id, int today)
    {
        LoadGrudge();
        // The stored day only moves forward, so this writes at most once a day.
        if (_grudgeId.Length == 0 || id != _grudgeId || _grudgeDay >= today) return;

        // Talking again keeps the grudge fresh, at most once a day.
        Zdo.Set(ZdoGrudge, _grudgeId + FieldSep + Clean(_grudgeName) + FieldSep + today.ToString(CultureInfo.InvariantCulture));
        _grudgeFrom = null;
    }

    private void LoadGrudge()
    {
        ZDO zdo = Zdo;
        string raw = zdo?.GetString(ZdoGrudge, "") ?? "";
        if (string.Equals(raw, _grudgeFrom, StringComparison.Ordinal)) return;
        _grudgeFrom = raw;

        _grudgeId = "";
        _grudgeName = "";
        _grudgeDay = -1;
        string[] part = raw.Split(FieldSep);
        int day;
        // A grudge is id, name and day. Without all three, or with an empty id, there is no
        // grudge.
        if (part.Length >= 3 && part[0].Length > 0 &&
            int.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out day))
        {
            _grudgeId = part[0];
            _grudgeName = part[1];
            _grudgeDay = day;
        }
    }

    // ------------------------------------------------------------------
    // The list and its text form
    // ------------------------------------------------------------------

    private Bond Entry(string id)
    {
        foreach (Bond bond in _all)
        {
            if (string.Equals(bond.Id, id, StringComparison.Ordinal)) return bond;
        }
        return null;
    }

    private Bond HeldWith(SettlerController other)
    {
        string id = IdOf(other);
        if (id.Length == 0) return null;

        Load();
        foreach (Bond bond in _held)
        {
            if (string.Equals(bond.Id, id, StringComparison.Ordinal)) return bond;
        }
        return null;
    }

    private void Admit(Bond bond)
    {
        Sort();
        if (_all.Count > Capacity) _all.RemoveAt(_all.Count - 1);
        _all.Add(bond);
    }

    private void Sort()
    {
        _all.Sort((a, b) => b.Score.CompareTo(a.Score));
        _held.Clear();
        for (int i = 0; i < _all.Count && i < Capacity; i++) _held.Add(_all[i]);
    }

    private void Load()
    {
        ZDO zdo = Zdo;
        if (zdo == null)
        {
            // Without a ZDO the settler holds no bonds.
            _all.Clear();
            _held.Clear();
            _parsedFrom = null;
            return;
        }

        string raw = zdo.GetString(ZdoBonds, "");
        // The parse is cached against the exact ZDO text, and any change there forces a reparse.
        if (string.Equals(raw, _parsedFrom, StringComparison.Ordinal)) return;

        _all.Clear();
        _all.AddRange(Parse(raw));
        _parsedFrom = raw;
        Sort();
    }

    private void Write()
    {
        ZDO zdo = Zdo;
        if (zdo == null || !Writable) return;
        StringBuilder builder = new StringBuilder(Version);
        foreach (Bond bond in _all)
        {
            builder.Append(EntrySep).Append(bond.Id).Append(FieldSep).Append(Clean(bond.Name)).Append(FieldSep)
                .Append(bond.Score.ToString("0.##", CultureInfo.InvariantCulture)).Append(FieldSep)
                .Append(bond.LastGain.ToString(CultureInfo.InvariantCulture)).Append(FieldSep)
                .Append(bond.TallyDay.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < bond.Tally.Length; i++)
            {
                builder.Append(FieldSep).Append(bond.Tally[i].ToString("0.##", CultureInfo.InvariantCulture));
            }
            builder.Append(FieldSep).Append(bond.SeenDeaths.ToString(CultureInfo.InvariantCulture))
                .Append(FieldSep).Append(bond.Clashes.ToString(CultureInfo.InvariantCulture));
        }

        string text = builder.ToString();
        zdo.Set(ZdoBonds, text);
        // Recording our own text keeps the next Load from reparsing what was just written.
        _parsedFrom = text;
    }

    // Entries that do not parse are skipped.
    private static List<Bond> Parse(string raw)
    {
        List<Bond> result = new List<Bond>();
        if (string.IsNullOrEmpty(raw)) return result;

        string[] pieces = raw.Split(EntrySep);
        // Starts at 1 to skip the leading version piece.
        for (int i = 1; i < pieces.Length; i++)
        {
            string[] part = pieces[i].Split(FieldSep);
            float score;
            int lastGain, tallyDay;
            // Thirteen fields: id, name, score, last gain, tally day, the six tallies, deaths
            // seen, clashes. Write emits the same order. Changing Reasons moves the indexes of the
            // last two fields.
            if (part.Length < 13 || part[0].Length == 0) continue;
            if (!float.TryParse(part[2], NumberStyles.Float, CultureInfo.InvariantCulture, out score)) continue;
            if (!int.TryParse(part[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out lastGain)) continue;
            if (!int.TryParse(part[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out tallyDay)) continue;

            Bond bond = new Bond
            {
                Id = part[0],
                Name = part[1],
                Score = Mathf.Clamp(score, 0f, 100f),
                LastGain = lastGain,
                TallyDay = tallyDay
            };
            for (int r = 0; r < Reasons; r++)
            {
                float.TryParse(part[5 + r], NumberStyles.Float, CultureInfo.InvariantCulture, out bond.Tally[r]);
            }
            int.TryParse(part[11], NumberStyles.Integer, CultureInfo.InvariantCulture, out bond.SeenDeaths);
            int.TryParse(part[12], NumberStyles.Integer, CultureInfo.InvariantCulture, out bond.Clashes);
            result.Add(bond);
        }
        return result;
    }

    private static string Clean(string text)
    {
        // Separators are replaced by spaces, so a name can never split an entry or a field.
        return string.IsNullOrEmpty(text) ? "" : text.Replace(EntrySep, ' ').Replace(FieldSep, ' ');
    }

    // For the dev command and tests: every bond, strongest first.
    internal IEnumerable<string> Describe()
    {
        Load();
        int today = Today;
        for (int i = 0; i < _all.Count; i++)
        {
            Bond bond = _all[i];
            // Entries past the held five are the one on trial.
            string kind = bond.Close ? "close friend" : bond.Friend ? "friend" : i >= Capacity ? "on trial" : "acquaintance";
            yield return $"{NameOf(bond)} {bond.Score:0.#} ({kind}) last gain day {bond.LastGain}, "
                + $"today [talk {bond.Tally[(int)BondReason.Talked]:0.#} meal {bond.Tally[(int)BondReason.Ate]:0.#} "
                + $"fire {bond.Tally[(int)BondReason.Fireside]:0.#} raid {bond.Tally[(int)BondReason.Raid]:0.#} "
                + $"roof {bond.Tally[(int)BondReason.Roof]:0.#}]"
                + (bond.TallyDay == today ? "" : " (none today)")
                + $", deaths seen {bond.SeenDeaths}, clashes {bond.Clashes}, loaded {(Find(bond.Id) != null ? "yes" : "no")}";
        }

        string grudge = DislikedName;
        if (grudge != null) yield return $"does not get on with {grudge} (last together day {_grudgeDay})";
    }
}
