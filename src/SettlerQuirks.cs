using System.Collections.Generic;
using UnityEngine;

namespace Innangard;

/// <summary>
/// <para>
/// Everything that makes one settler unlike the next one, gathered in a single place: where it came from,
/// when its evening ends, what it leans on when it is idle, and which seat it has made its own.
/// </para>
/// <para>
/// Every quirk here only ever scales a chance the caller already rolls; a settler without the quirk gets
/// the chance back untouched.
/// </para>
/// <para>
/// All of it rolls from the identity a settler keeps (SettlerController.StableIdentity), not from
/// anything random, so it does not change on reload.
/// </para>
/// </summary>
internal sealed class SettlerQuirks
{
    // Chronotype thresholds, out of 100: below EarlyBelow is early, from LateFrom on is late.
    private const int EarlyBelow = 25;
    private const int LateFrom = 75;

    // PastimeLean thresholds, out of 100, off their own roll.
    private const int FireBelow = 22;
    private const int WalkBelow = 44;
    private const int WatchBelow = 66;

    // Where the evening ends, as a fraction of the day, per chronotype.
    internal const float EarlyEveningEnds = 0.85f;
    /// <summary>
    /// Also the cap OnSitting puts on a watcher's sitting chance, so changing it moves that cap
    /// too.
    /// </summary>
    internal const float OrdinaryEveningEnds = 0.9f;
    internal const float LateEveningEnds = 0.95f;

    // How long the evening runs, relative to an ordinary one.
    private const float EarlyEveningScale = 0.6f;
    private const float LateEveningScale = 1.4f;

    // PastimeLean multipliers, applied to the chance each hook is given.
    private const float FireLeanOnFire = 1.35f;
    private const float WalkLeanOnSitting = 0.6f;
    private const float WatchLeanOnSitting = 1.25f;
    private const float WalkLeanOnLooking = 1.4f;
    private const float WatchLeanOnEvening = 1.6f;

    // Trait multiplier on the evening chance.
    private const float SolitaryOnEvening = 1.6f;

    // Shepherds and farmhands are likelier to spend an evening among the animals.
    private const float HerderOnAnimals = 2f;

    // Sits at the same seat before it becomes his favourite.
    private const int SitsToFavour = 3;

    // Chances of a line at first light for an early settler and at the fire for a late one, and the gap
    // passed along with the line.
    private const float DawnLineChance = 0.35f;
    private const float EmbersLineChance = 0.4f;
    private const float ClockLineGap = 900f;

    // First light counts up to this fraction of the day. The day fraction is a single float in [0,1);
    // 0 is midnight.
    private const float DawnUntil = 0.34f;

    /// <summary>Number of lines per key a settler's lines are drawn from.</summary>
    internal const int OriginLines = 2;

    /// <summary>
    /// ZDO keys for the settler's favourite seat and where that seat stood.
    /// </summary>
    internal const string ZdoFavouriteSeat = "inn_fav_seat";
    internal const string ZdoFavouriteSeatAt = "inn_fav_seat_at";

    private readonly SettlerController _s;

    // Everything below rolls from SeedText; Seed() is re-run whenever it changes.
    private string _seededFrom;
    private SettlerOrigin _origin;
    private PastimeLean _lean;
    private Chronotype _clock = Chronotype.Ordinary;

    // Sits counted per chair until one becomes the favourite.
    private readonly Dictionary<ZDOID, int> _sits = new();
    private int _dawnDay = -1;

    internal SettlerQuirks(SettlerController settler) => _s = settler;

    internal SettlerOrigin Origin
    {
        get { Seed(); return _origin; }
    }

    internal Chronotype Clock
    {
        get { Seed(); return _clock; }
    }

    internal PastimeLean Lean
    {
        get { Seed(); return _lean; }
    }

    internal string OriginId => OriginIds[(int)Origin];
    internal string OriginKey => "$inn_origin_" + OriginId;

    // Rolls origin, chronotype and lean from the seed text, once per distinct seed.
    private void Seed()
    {
        string text = SeedText();
        // A settler without a StableIdentity rolls from its saved name, or from empty text while
        // invalid. When the identity arrives the text changes and all three quirks are rolled
        // again, so they can shift once.
        if (text == _seededFrom) return;
        _seededFrom = text;
        // Roll masks off the sign bit, so the modulo is never negative and always a valid index
        // into OriginIds.
        _origin = (SettlerOrigin)(Roll(text, "origin") % OriginIds.Length);
        int c = Roll(text, "clock") % 100;
        // Rolls 0-24 are early and 75-99 are late, a quarter each. The middle half is ordinary.
        _clock = c < EarlyBelow ? Chronotype.Early : c >= LateFrom ? Chronotype.Late : Chronotype.Ordinary;
        int l = Roll(text, "lean") % 100;
        // Rolls 0-21 give Fire, 22-43 Walk and 44-65 Watch, 22% each. The remaining 34% get no
        // lean.
        _lean = l < FireBelow ? PastimeLean.Fire
              : l < WalkBelow ? PastimeLean.Walk
              : l < WatchBelow ? PastimeLean.Watch
              : PastimeLean.None;
    }

    // StableIdentity, or the saved name while there is none yet.
    private string SeedText()
    {
        string id = _s.StableIdentity;
        if (!string.IsNullOrEmpty(id)) return id;
        if (!_s.Valid) return string.Empty;
        SettlerPersistence p = SettlerPersistence.Of(_s._nview.GetZDO());
        return p.Name;
    }

    // Hashed per purpose so the three rolls are independent of each other.
    private static int Roll(string seed, string what) => (seed + "|" + what).GetStableHashCode() & int.MaxValue;

    // Where this one's evening ends, as a fraction of the day.
    internal float EveningEnds => Clock switch
    {
        Chronotype.Early => EarlyEveningEnds,
        Chronotype.Late => LateEveningEnds,
        _ => OrdinaryEveningEnds,
    };

    // And the length of it: ordinary is exactly 1.
    internal float EveningScale => Clock switch
    {
        Chronotype.Early => EarlyEveningScale,
        Chronotype.Late => LateEveningScale,
        _ => 1f,
    };

    // First light: an early riser who is awake may say a line, at most once a day and only while
    // someone is watching.
    internal void Dawn(int today)
    {
        if (Clock != Chronotype.Early || _dawnDay == today) return;
        if (EnvMan.instance == null || EnvMan.instance.GetDayFraction() >= DawnUntil) return;
        if (_s.Rest._sleeping) return;       // still asleep
        // The day is marked used before the chance roll and the meal check. A failed roll or a
        // meal still spends the one attempt, while a sleeping settler can try again later before
        // DawnUntil.
        _dawnDay = today;
        if (Random.value >= DawnLineChance || _s.Meals._mealSitting) return;
        if (SettlerSimulation.Watched(_s)) _s.Emotes.SayOneOf("$inn_line_early_", OriginLines, ClockLineGap, 20f, null);
    }

    // The embers: a late settler at the fire may say a line while someone is watching.
    internal void LastAtTheFire()
    {
        // Unlike Dawn there is no once-a-day mark here; each call rolls again.
        if (Clock != Chronotype.Late || Random.value >= EmbersLineChance) return;
        if (SettlerSimulation.Watched(_s)) _s.Emotes.SayOneOf("$inn_line_late_", OriginLines, ClockLineGap, 20f, null);
    }

    // Chance-evaluation hooks. Each returns the chance the caller evaluates, untouched for a settler
    // without the lean.

    /// <summary>
    /// Scales the fire chance for a settler leaning to the fire.
    /// </summary>
    internal float OnFire(float chance) =>
        Lean == PastimeLean.Fire ? chance * FireLeanOnFire : chance;

    /// <summary>
    /// Walkers sit less; watchers sit more, capped.
    /// </summary>
    internal float OnSitting(float chance) => Lean switch
    {
        PastimeLean.Walk => chance * WalkLeanOnSitting,
        PastimeLean.Watch => Mathf.Min(OrdinaryEveningEnds,
                                       chance * WatchLeanOnSitting),
        _ => chance,
    };

    /// <summary>Walkers look around more.</summary>
    internal float OnLooking(float chance) =>
        Lean == PastimeLean.Walk ? chance * WalkLeanOnLooking : chance;

    /// <summary>
    /// Both multipliers stack with no cap: a solitary watcher turns 0.3 into 0.3 × 1.6 × 1.6 =
    /// 0.768, and larger inputs can pass 1.
    /// </summary>
    internal float OnEvening(float chance)
    {
        if (Lean == PastimeLean.Watch) chance *= WatchLeanOnEvening;
        if (_s.Trait == SettlerTrait.Solitary) chance *= SolitaryOnEvening;
        return chance;
    }

    /// <summary>An evening among the animals, for a man whose work runs among them (see HerderOnAnimals).</summary>
    internal float OnAnimals(float chance) =>
        Origin is SettlerOrigin.Shepherd or SettlerOrigin.Farm ? chance * HerderOnAnimals : chance;

    // The favourite seat, learned from repeated leisure sits.

    // Counted on the owner only; the third sit at the same chair makes it his.
    internal void NoteLeisureSit(Chair chair)
    {
        if (!_s.Valid || !_s._nview.IsOwner()) return;
        SettlerPersistence p = SettlerPersistence.Of(_s._nview.GetZDO());
        // Once a seat is decided nothing more is counted until it is forgotten.
        if (p.FavouriteSeat != ZDOID.None) return;       // his seat is decided
        ZDOID id = SeatId(chair);
        if (id == ZDOID.None) return;
        _sits.TryGetValue(id, out int n);
        // A chair not yet counted starts at 0, so the third sit gives n = 3 and makes it the
        // favourite.
        if (++n < SitsToFavour)
        {
            _sits[id] = n;
            return;
        }
        // Counts for other chairs are dropped once a favourite is chosen. They live only in this
        // instance, never in the ZDO.
        _sits.Clear();
        p.FavouriteSeat = id;
        p.FavouriteSeatAt = chair.transform.position;
        Diagnostics.Log($"Innangard[quirks]: {_s.PanelName} has taken {chair.name} for its own seat");
    }

    /// <summary>
    /// The chair he keeps walking to, found again by its id on every call rather than cached.
    /// </summary>
    /// <remarks>
    /// Null while it is not loaded or not usable. When its area is loaded and the chair's ZDO is gone,
    /// the owner forgets the seat and the settler learns a new one.
    /// </remarks>
    internal Chair FavouriteSeat()
    {
        if (!_s.Valid || ZNetScene.instance == null) return null;
        SettlerPersistence p = SettlerPersistence.Of(_s._nview.GetZDO());
        ZDOID id = p.FavouriteSeat;
        if (id == ZDOID.None) return null;
        GameObject gone = ZNetScene.instance.FindInstance(id);
        // A missing instance may only mean the area is not loaded, so the seat is kept here unless
        // the checks below prove the ZDO itself is gone.
        if (gone == null)
        {
            Vector3 at = p.FavouriteSeatAt;
            // Only the owner writes the ZDO, and only once the area is ready, so an unloaded chair
            // is not mistaken for a destroyed one.
            if (_s._nview.IsOwner() && ZDOMan.instance != null && ZNetScene.instance.IsAreaReady(at)
                && ZDOMan.instance.GetZDO(id) == null)
            {
                p.FavouriteSeat = ZDOID.None;
                Diagnostics.Log($"Innangard[quirks]: {_s.PanelName}'s seat is gone; it will find another");
            }
            return null;
        }
        Chair chair = gone.GetComponentInChildren<Chair>();
        // Usability is checked on every call; an unusable chair returns null but stays the
        // favourite.
        if (!SettlerSeats.IsUsablePlacedSeat(chair)) return null;
        return chair;
    }

    /// <summary>
    /// True while the id is stored, even if the chair is unloaded or unusable.
    /// </summary>
    internal bool HasFavouriteSeat => _s.Valid && SettlerPersistence.Of(_s._nview.GetZDO()).FavouriteSeat != ZDOID.None;

    internal static ZDOID SeatId(Chair chair)
    {
        if (chair == null) return ZDOID.None;
        // The ZNetView may sit on a parent of the object that carries the Chair.
        ZNetView v = chair.GetComponent<ZNetView>() ?? chair.GetComponentInParent<ZNetView>();
        ZDO z = v != null && v.IsValid() ? v.GetZDO() : null;
        return z != null ? z.m_uid : ZDOID.None;
    }

    // Copies the favourite seat from one settler's ZDO to another's.
    internal static void CarryOver(ZDO source, ZDO destination)
    {
        SettlerPersistence p = SettlerPersistence.Of(source);
        // A source without a seat leaves the destination's seat as it was.
        if (p.FavouriteSeat == ZDOID.None) return;
        SettlerPersistence to = SettlerPersistence.Of(destination);
        to.FavouriteSeat = p.FavouriteSeat;
        to.FavouriteSeatAt = p.FavouriteSeatAt;
    }

    // A one-line summary of this settler's quirks.
    internal string Describe()
    {
        string seat = "none";
        if (_s.Valid)
        {
            SettlerPersistence p = SettlerPersistence.Of(_s._nview.GetZDO());
            ZDOID id = p.FavouriteSeat;
            if (id != ZDOID.None)
            {
                Vector3 at = p.FavouriteSeatAt;
                // On the owner this call can clear a seat whose chair is gone.
                Chair chair = FavouriteSeat();
                seat = $"{id} at {at.x:0.0},{at.y:0.0},{at.z:0.0}" +
                    (chair != null ? $" ({chair.name}, {_s.DistanceTo(chair.transform.position):0}m)"
                                   : " (not loaded or not usable)");
            }
            else if (_sits.Count > 0)
            {
                List<string> counts = new();
                foreach (KeyValuePair<ZDOID, int> kv in _sits) counts.Add($"{kv.Key} x{kv.Value}");
                seat = "none yet; sat in " + string.Join(", ", counts);
            }
        }
        return $"origin {Origin} ({OriginId}), chronotype {Clock} (evening ends {EveningEnds:0.00}, " +
               $"x{EveningScale:0.##}), leaning {Lean}, trait {_s.Trait}, favourite seat {seat}";
    }

    /// <summary>
    /// Origins are picked by modulo over this array's length, so adding, removing or reordering ids
    /// reshuffles every existing settler's origin. The order must match SettlerOrigin, since the
    /// enum value indexes this array.
    /// </summary>
    internal static readonly string[] OriginIds =
    {
        "fisher", "burnt", "thrall", "wreck", "shepherd", "smith", "hunter", "farm", "swamp", "raider",
        "mountain", "ferry", "wanderer", "outlaw",
    };
}
