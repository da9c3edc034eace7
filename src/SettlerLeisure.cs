/*
 * Runs a settler's spare time as a small state machine keyed on the current Pastime. The
 * controller calls PassTheTime each tick, or EveningAtTheFire for the evening routine. Either one
 * first checks that the settler is at leisure at home, then drives the current pastime: a grave
 * visit, an errand, a fire, a seat, a stroll, running for cover or a pause. When that pastime
 * ends, ChooseNext picks another in the same tick. _pastimeUntil is the shared deadline for
 * whichever pastime is current, and each pastime keeps its own walk deadline and arrival fields.
 * Errands are coordinated between settlers through a static table of short-lived leases, keyed by
 * strings built from the home position, and tame animals are counted in a static census per home.
 * Reset, LeaveTheFire and EndErrand release fire places, seats and leases, and they are called
 * before a new pastime takes over.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    // A settler's spare time: with no work to do at home it sits on a seat a while,
    // strolls the settlement, lingers, talks with neighbours, sits by a burning fire,
    // visits a friend's grave, or goes to look at something new built, at the tame
    // animals, at what a merchant brought, or at the evening from the settlement's edge.
    // Away from home, under arms, aboard, following someone or outside the settlement
    // it only waits at a held seat or heads home.
    internal sealed class SettlerLeisure
    {
        /// <summary>
        /// The controller whose parts (Seats, Meals, Emotes, Company, Bonds, Quirks) this class
        /// drives; it is set once in the constructor and every member reads it.
        /// </summary>
        private readonly SettlerController _settler;

        // ----- grave visits -----
        private Vector3 _graveAt;
        /// <summary>
        /// The walkable point projected near the grave, at most 3m from it in XZ. The settler walks
        /// here, while _graveAt is the point it turns to face.
        /// </summary>
        private Vector3 _graveSpot;
        /// <summary>
        /// The friend's name, passed to GraveStands every two seconds and used in the log and the
        /// spoken line.
        /// </summary>
        private string _graveFor;
        /// <summary>
        /// A close friend's grave is knelt at for the whole stay; any other grave gets a single
        /// bow.
        /// </summary>
        private bool _graveClose;
        private bool _graveArrived;
        /// <summary>
        /// The moment of arrival. The first 1.2s after it are spent turning to the grave, and the
        /// line may come only after 5s.
        /// </summary>
        private float _graveArrivedAt;
        /// <summary>
        /// The walk deadline, ErrandWalkMax after the start. After it, arrival is accepted within
        /// 4m of the spot, and the visit is abandoned if the settler is farther away.
        /// </summary>
        private float _graveWalkUntil;
        private bool _graveBowed;
        private bool _graveSaid;
        /// <summary>
        /// Pushed GraveVisitGap into the future both when a visit starts and when no usable spot is
        /// found. This keeps a failed projection from being retried on every ChooseNext.
        /// </summary>
        private float _nextGraveVisit;
        /// <summary>
        /// Throttles the GraveStands check to once every two seconds while the visit lasts.
        /// </summary>
        private float _nextGraveCheck;
        /// <summary>
        /// Rolled once per ChooseNext, and only when the gap has passed, it is dry and the settler
        /// is watched.
        /// </summary>
        private const float GraveChance = 0.3f;
        private const float GraveVisitGap = 240f;
        private const float GraveStayMin = 20f;
        private const float GraveStayMax = 35f;
        private const float GraveLineChance = 0.35f;

        // ----- at the fire -----
        private Fireplace _fire;
        /// <summary>
        /// A ground place from SettlerFireside.TryTakePlace. When a chair is used, this holds the
        /// starting position and is replaced only if the chair is lost.
        /// </summary>
        private Vector3 _fireSpot;
        /// <summary>
        /// The bearing of the ground place around the fire, handed to SettlerFireside.Renew on
        /// every fireside tick.
        /// </summary>
        private float _fireBearing;
        /// <summary>
        /// A chair reserved near the fire. It is also written into Meals._mealChair, so the seat
        /// code does the actual sitting.
        /// </summary>
        private Chair _fireChair;
        private bool _fireArrived;
        private float _fireArrivedAt;
        /// <summary>
        /// The settler has 45s to reach its ground place before it must either be within 3m or give
        /// the fire up.
        /// </summary>
        private float _fireWalkUntil;
        /// <summary>
        /// Decided once at the start, from Happiness below DowncastBelow. A settler keeping back
        /// takes no chair and never makes merry.
        /// </summary>
        private bool _fireKeepBack;
        private bool _fireSatLogged;
        /// <summary>
        /// In rain, the roof over a ground place is checked at most every three seconds.
        /// </summary>
        private float _nextFireRoofCheck;
        /// <summary>
        /// The merriment now under way. A Toast is played once and merely timed, while the other
        /// emotes must keep being held.
        /// </summary>
        private Emotes _merry = Emotes.None;
        private float _merryUntil;
        private float _nextMerry;
        /// <summary>
        /// Bond gains at a shared fire come at most every 15 seconds.
        /// </summary>
        private float _nextFireCompany;
        private const float FiresideSecondsMin = 60f;
        private const float FiresideSecondsMax = 150f;
        private const float FireChanceEvening = 0.6f;
        private const float FireChanceDay = 0.12f;
        /// <summary>
        /// A day fraction. At 0.7 or later, or at night, the fire chance rises and the stay at the
        /// fire is stretched by 1.4.
        /// </summary>
        private const float EveningFrom = 0.7f;
        /// <summary>
        /// Happiness at or above MerryFrom allows merriment at the fire. Happiness below
        /// DowncastBelow sends the settler to the back of the ring.
        /// </summary>
        private const int MerryFrom = 60;
        private const int DowncastBelow = 30;
        /// <summary>
        /// A conversation partner farther than this from the settler makes it leave the fire and
        /// walk over.
        /// </summary>
        private const float FiresideTalk = 7f;
        private const string FiresideStatus = "$inn_status_idle_fireside";

        // ----- on the ground -----
        private Emotes _ground = Emotes.None;
        /// <summary>
        /// When the ground pose starts, 1.5–3.5s into the pause, so the settler stands a beat
        /// before going down.
        /// </summary>
        private float _groundFrom;
        private bool _groundLogged;
        /// <summary>
        /// The direction facing away from a found backrest. Vector3.zero means the pose is taken in
        /// the open.
        /// </summary>
        private Vector3 _groundBack;
        /// <summary>
        /// GroundChance is rolled at each stroll's end. BackrestWithin is the reach of the low
        /// probe ray. OpenGroundClear is the radius within which anything built keeps a settler
        /// without a backrest on its feet.
        /// </summary>
        private const float GroundChance = 0.45f;
        private const float GroundLingerMin = 25f;
        private const float GroundLingerMax = 45f;
        private const float BackrestWithin = 1.1f;
        private const float OpenGroundClear = 9f;

        // ----- lingering -----
        private Vector3 _lingerFacing;
        /// <summary>
        /// Small glances are spaced 3–7s apart. The first comes 1.5–4s into a pause.
        /// </summary>
        private float _nextFidget;
        /// <summary>
        /// Stretch or Think gestures come 60–120s apart. The field starts at zero, so the first one
        /// can come at the first fidget, with a 25% chance.
        /// </summary>
        private float _nextBigFidget;
        /// <summary>
        /// FidgetWatchWithin is both the radius in which a player suppresses fidgeting and the
        /// radius for watching a walker. Working neighbours are watched out to FidgetWorkWithin.
        /// </summary>
        private const float FidgetWatchWithin = 6f;
        private const float FidgetWorkWithin = 10f;

        // ----- rain -----
        private bool _rainSaid;
        private bool _noCoverLogged;
        private bool _roofHere;
        /// <summary>
        /// NegativeInfinity forces the next RoofHere call to query again instead of returning the
        /// cached answer.
        /// </summary>
        private float _roofCheckedAt = float.NegativeInfinity;
        /// <summary>
        /// Set 20s after reaching cover, so the pause that follows does not send the settler
        /// straight off again looking for another roof.
        /// </summary>
        private float _nextCoverTry;
        /// <summary>
        /// Caps the run to cover at 45s; after that the settler lingers wherever it got to.
        /// </summary>
        private const float ShelterSecondsMax = 45f;

        // ----- the pastime itself -----
        private Pastime _pastime;
        /// <summary>
        /// The deadline shared by every pastime. Errands and graves overwrite it on arrival, and a
        /// ground pause shortens or lengthens it.
        /// </summary>
        private float _pastimeUntil;
        /// <summary>
        /// The stroll target, or the cover point while sheltering.
        /// </summary>
        private Vector3 _strollTo;
        /// <summary>
        /// The last time PassTheTime or EveningAtTheFire actually ran a tick. A gap of more than 3s
        /// throws the old pastime away.
        /// </summary>
        private float _lastTick;
        /// <summary>
        /// Starts at NegativeInfinity, so DrivenSince answers false until the first tick at home.
        /// </summary>
        private float _lastDriven = float.NegativeInfinity;
        /// <summary>
        /// Set only when the caller asks for it. It replaces the walking status, so a settler on
        /// its way somewhere shows the caller's reason instead of "stroll".
        /// </summary>
        private string _whyOnFoot;
        /// <summary>
        /// Ensures NoteLeisureSit is called once per sitting, not on every tick spent in the chair.
        /// </summary>
        private bool _seatCounted;
        private const float SitSecondsMin = 40f;
        private const float SitSecondsMax = 100f;
        private const float LingerSecondsMin = 12f;
        private const float LingerSecondsMax = 30f;
        private const float StrollSecondsMax = 45f;
        private const float SitChance = 0.5f;
        /// <summary>
        /// Stroll candidates within 7m of home are skipped.
        /// </summary>
        private const float StoneCrowd = 7f;
        /// <summary>
        /// A settler walks to within TalkingDistance - 0.6 = 2.0m of the one it talks with.
        /// </summary>
        private const float TalkingDistance = 2.6f;

        // ----- errands: a look at what was built, the animals, the evening, the market -----
        private const float ErrandAskEvery = 20f;
        private const float LookBuiltChance = 0.35f;
        private const int LookBuiltMaxDays = 2;
        private const float LookBuiltReach = 70f;
        private const float LookStandOff = 4.5f;
        private const float LookStayMin = 15f;
        private const float LookStayMax = 30f;
        private const float LookBuilderLonger = 8f;
        private const float LookLineChance = 0.35f;
        /// <summary>
        /// LookAtOnce, AnimalsAtOnce and EveningAtOnce cap how many other settlers may hold the
        /// same kind of lease before this one gives up.
        /// </summary>
        private const int LookAtOnce = 2;
        private const float AnimalsChance = 0.1f;
        private const float AnimalsGap = 300f;
        private const float AnimalsReach = 50f;
        private const float AnimalStandOff = 1.6f;
        private const float AnimalStayMin = 15f;
        private const float AnimalStayMax = 25f;
        private const float AnimalLineChance = 0.2f;
        private const int AnimalsAtOnce = 2;
        /// <summary>
        /// Animals with a radius under this get the settler kneeling for a few seconds.
        /// </summary>
        private const float AnimalSmall = 1f;
        private const float AnimalCensusEvery = 10f;
        private const float DuskFrom = 0.64f;
        private const float DuskUntil = 0.75f;
        private const float EveningEdgeChance = 0.15f;
        private const float EveningStayMin = 20f;
        private const float EveningStayMax = 40f;
        private const float EveningLineChance = 0.25f;
        private const float FriendJoinChance = 0.5f;
        private const float EdgeInset = 3f;
        private const int EveningAtOnce = 2;
        private const float ErrandWalkMax = 45f;
        private const float MarketChance = 0.3f;
        /// <summary>
        /// A lease lasts 3s and is renewed on every errand tick. A settler that stops being driven
        /// drops out of the counts within 3s without any explicit release.
        /// </summary>
        private const float ErrandLeaseFor = 3f;
        private const string LookBuiltStatus = "$inn_status_idle_look_built";
        private const string AnimalsStatus = "$inn_status_idle_animals";
        private const string EveningStatus = "$inn_status_idle_evening";
        private const string MarketStatus = "$inn_status_idle_market";
        /// <summary>
        /// Where the settler stands for the errand. For animals it is moved as the animal moves.
        /// </summary>
        private Vector3 _errandSpot;
        /// <summary>
        /// The point the settler faces: the building's position, the animal's starting position,
        /// the merchant's spot, or 20m outward from the edge spot.
        /// </summary>
        private Vector3 _errandFace;
        private bool _errandArrived;
        private float _errandArrivedAt;
        private float _errandWalkUntil;
        /// <summary>
        /// How long to stay after arriving. _pastimeUntil is reset to arrival time plus this value.
        /// </summary>
        private float _errandStay;
        private bool _errandSaid;
        private float _nextErrandLook;
        /// <summary>
        /// The lease key for the current errand. It is null when no errand holds a lease.
        /// </summary>
        private string _errandTarget;
        private float _nextErrandAsk;
        private Character _animal;
        /// <summary>
        /// The animal position the stand-off spot was last computed from.
        /// </summary>
        private Vector3 _animalAimedAt;
        private float _nextAnimalAim;
        private float _nextAnimals;
        private bool _animalTouched;
        /// <summary>
        /// The Seq of the last building looked at. Unless forced, the same building is not visited
        /// twice; -1 means none yet.
        /// </summary>
        private int _lookedSeq = -1;
        /// <summary>
        /// Newcomers.Today stamps that limit the edge visit and the market visit to once per day
        /// each; -1 means never.
        /// </summary>
        private int _eveningEdgeDay = -1;
        private int _marketDay = -1;

        /// <summary>
        /// BackrestMask is used for the backrest probe rays. BuiltMask covers only pieces and is
        /// used to keep ground poses away from buildings.
        /// </summary>
        private static readonly int BackrestMask = LayerMask.GetMask("Default", "static_solid", "piece");
        private static readonly int BuiltMask = LayerMask.GetMask("piece");
        /// <summary>
        /// Shared by every settler's leisure. It holds at most one lease per settler, replaced on
        /// each renewal and pruned when counted.
        /// </summary>
        private static readonly Dictionary<SettlerController, ErrandLease> ErrandLeases = new Dictionary<SettlerController, ErrandLease>();
        /// <summary>
        /// A reused scratch list, because ErrandLeases cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<SettlerController> LapsedLeases = new List<SettlerController>();
        /// <summary>
        /// One tame-animal census per home tag, shared by all settlers of that home.
        /// </summary>
        private static readonly Dictionary<string, AnimalCensus> Censuses = new Dictionary<string, AnimalCensus>();

        internal SettlerLeisure(SettlerController settler)
        {
            _settler = settler;
        }

        /// <summary>
        /// True if a leisure tick ran at or after the given time; used by the controller to tell
        /// whether leisure is still in charge.
        /// </summary>
        internal bool DrivenSince(float time)
        {
            return _lastDriven >= time;
        }
        // What "at leisure" means just now, from SettlerController.PassTheTime: sit
        // somewhere, walk a little, linger a while, talk in passing, or go on an errand.
        // statusKey is the job state the panel reads while doing this.
        internal void PassTheTime(string statusKey, bool whyOnFoot = false)
        {
            // Only kept when whyOnFoot is true. Otherwise null, so walking shows the pastime's own
            // status.
            _whyOnFoot = whyOnFoot ? statusKey : null;
            // Away from home, under arms, aboard, following someone or outside the
            // settlement: wait at a held seat, or else head home.
            if (!AtLeisureAtHome())
            {
                // Away from home no pastime carries on. Reset stops any leisure walk and releases
                // fire and errand leases before the seat wait.
                Reset();
                // A seat wait takes priority. Only when WaitAtSeat reports false is the settler
                // sent home.
                if (!_settler.Seats.WaitAtSeat(statusKey))
                {
                    _settler.ReturnHomeIfIdle();
                    _settler.SetStatus(statusKey);
                }
                return;
            }
            // Marked only on the at-home path, so DrivenSince reflects real leisure rather than
            // waiting away.
            _lastDriven = Time.time;

            // Answering somebody holds the settler still.
            if (_settler.Emotes.TickAnswer(statusKey))
                return;

            // Restart the pastime after any gap, so a stale one isn't carried on.
            if (Time.time - _lastTick > 3f) { LeaveTheFire(); EndErrand(); _pastime = Pastime.None; }
            // Everything below runs with a fresh tick stamp, including the early returns.
            _lastTick = Time.time;
            _settler.Rest.UseRestMovement();
            _settler.Emotes.NoticePlayer();

            // Read once so the whole tick uses the same answer.
            bool wet = Wet;
            if (wet) SayTheRain();
            else
            {
                // Clearing these when dry re-arms the rain remark and the no-cover log for the
                // next spell.
                _rainSaid = false;
                _noCoverLogged = false;
            }

            // A settler at a loose end and out of company may be drawn to a reunion.
            if ((_pastime == Pastime.Strolling || _pastime == Pastime.Lingering || _pastime == Pastime.None)
                && _settler.Company._socialGroup == null
                && _settler.Bonds.TickReunion())
            {
                // A reunion interrupts only a loose-end state and only when out of company. The
                // settler is pulled off any seat wait and stands 5–8s while the reunion plays out.
                _settler.Seats.StopWaitingSit();
                BeginLinger(Random.Range(5f, 8f));
                _settler.SetStatus(statusKey);
                return;
            }

            // Each ticked pastime returns false when it ends. ChooseNext then picks the next
            // pastime in the same tick, so the settler never idles a frame in between.
            if (_pastime == Pastime.Grave)
            {
                if (TickGrave(statusKey, wet))
                    return;
                ChooseNext(statusKey);
                return;
            }

            if (IsErrand(_pastime))
            {
                if (TickErrand(statusKey, wet))
                    return;
                ChooseNext(statusKey);
                return;
            }

            if (_pastime == Pastime.Fireside)
            {
                if (TickFireside(statusKey))
                    return;
                ChooseNext(statusKey);
                return;
            }

            if (_pastime == Pastime.Sitting)
            {
                // In company the seat is kept past the chosen time, so a conversation is not
                // broken off.
                bool company = _settler.Company._socialGroup != null;
                // Keep sitting out the chosen time, or while in company; a seat in the
                // open is given up when it rains.
                bool shelteredSeat = wet && _settler.Meals._mealSitting && !RoofHere();
                // A seat counts only while WaitAtSeat keeps it. shelteredSeat is true only when
                // actually sitting, in rain, with no roof.
                if ((Time.time < _pastimeUntil || company) && !shelteredSeat && _settler.Seats.WaitAtSeat(statusKey))
                {
                    // Checked on each tick; it records the seat only once the settler is really on
                    // it.
                    CountTheSeat();
                    return;
                }
                // The seat is given up and a stroll starts. Control falls through to the switch
                // below, which drives the stroll this same tick, or calls ChooseNext if no stroll
                // point was found.
                _settler.Seats.StopWaitingSit();
                StartStroll();
            }

            // Talk first, so a "talking" status isn't overwritten by the stroll below.
            if (_pastime != Pastime.Sitting && TalkOnFoot()) return;

            // Caught out in the rain with no roof overhead: make for cover.
            if (wet && (_pastime == Pastime.Lingering || _pastime == Pastime.None)
                && Time.time >= _nextCoverTry
                && !RoofHere())
                MakeForCover();

            // Sitting, Fireside, Grave and errand states have already returned above, so only
            // stroll, shelter, linger and None reach this switch.
            switch (_pastime)
            {
                case Pastime.Strolling:
                    // A stroll ends at 2m from the target, when the path is blocked, or after
                    // StrollSecondsMax, whichever comes first.
                    if (_settler.DistanceTo(_strollTo) <= 2f || _settler._ai.PathBlocked || Time.time >= _pastimeUntil)
                    {
                        _settler.Seats.StopWaitingSit();
                        BeginLinger(Random.Range(LingerSecondsMin, LingerSecondsMax));
                        // Called after BeginLinger because BeginLinger clears _ground. It may also
                        // replace the linger length with the longer ground stay.
                        MaybeDownOnTheGround(wet);
                        _settler.SetStatus(statusKey);
                        break;
                    }
                    _settler.GoTo(_strollTo, 1.5f);
                    _settler.SetStatus(_whyOnFoot ?? "$inn_status_idle_stroll");
                    break;

                case Pastime.Sheltering:
                    // Reaching cover, being blocked or timing out all end sheltering. The roof
                    // cache is cleared so the next RoofHere call sees the new place.
                    if (_settler.DistanceTo(_strollTo) <= 1.2f || _settler._ai.PathBlocked || Time.time >= _pastimeUntil)
                    {
                        _roofCheckedAt = float.NegativeInfinity;
                        _nextCoverTry = Time.time + 20f;
                        BeginLinger(Random.Range(LingerSecondsMin, LingerSecondsMax));
                        _settler.SetStatus(statusKey);
                    }
                    else
                    {
                        // Cover is run to and approached to 0.8m, closer than a stroll's 1.5m.
                        _settler.Gait.Hurry();
                        _settler.GoTo(_strollTo, 0.8f);
                        _settler.SetStatus(_whyOnFoot ?? "$inn_status_idle_stroll");
                    }
                    break;

                case Pastime.Lingering:
                    if (Time.time < _pastimeUntil)
                    {
                        // Hold stops the walk each tick. A held ground pose takes precedence over
                        // fidgeting.
                        _settler.Hold();
                        if (!HoldTheGround())
                            Fidget(_lingerFacing);
                        _settler.SetStatus(statusKey);
                        break;
                    }
                    // When the pause runs out, a new pastime is picked right away.
                    ChooseNext(statusKey);
                    break;

                default:
                    ChooseNext(statusKey);
                    break;
            }
        }

        // true while leisure was driven within the last second, or a request exchange
        // holds the settler still
        internal bool Active
        {
            get
            {
                // Also true while a request is being answered, even if the last tick was more than
                // a second ago.
                return Time.time - _lastTick < 1f || _settler.Emotes.Answering;
            }
        }

        // forget the current pastime (work resumed, or the settler was taken off-tier)
        internal void Reset()
        {
            // Only states that are walking get their move cleared: a stroll, a shelter run, a
            // grave walk not yet arrived, or an errand still on foot. A settler standing still is
            // left as it is.
            if (_pastime == Pastime.Strolling || _pastime == Pastime.Sheltering ||
                (_pastime == Pastime.Grave && !_graveArrived) || ErrandOnFoot)
                _settler._ai?.ClearMove();
            // Both are safe to call with nothing held, and both clear their own pastime values.
            EndErrand();
            LeaveTheFire();
            _pastime = Pastime.None;
        }

        // ----- what to do next, and the things a settler can do -------------------------

        private void ChooseNext(string statusKey)
        {
            // _ground is cleared so no pose from the last pause leaks into whatever is picked
            // next.
            bool wet = Wet;
            _ground = Emotes.None;
            // Order of preference: grave, errand, fire, seat, stroll, cover, linger. Graves and
            // errands need dry weather and a watching player; the grave also needs its gap and a
            // 30% roll.
            if (!wet && Time.time >= _nextGraveVisit && SettlerSimulation.Watched(_settler) && Random.value < GraveChance && StartGrave(statusKey))
                return;
            if (!wet && SettlerSimulation.Watched(_settler) && StartAnErrand(statusKey))
                return;
            // a fire draws more often in the evening, at night or in the cold
            float fireChance = _settler.Quirks.OnFire((EveningOrNight || Cold) ? FireChanceEvening : FireChanceDay);
            // The fire is the only pastime here that may be started in rain. StartFireside then
            // prefers covered chairs and covered places.
            if (Random.value < fireChance && StartFireside(wet, statusKey))
                return;

            if (!wet && Random.value < _settler.Quirks.OnSitting(SitChance))
            {
                _pastime = Pastime.Sitting; // marked here: StopWaitingSit in the claim path clears it
                // Sits 40 to SitSecondsMax seconds. _seatCounted is cleared so this sitting will
                // be recorded once.
                _pastimeUntil = Time.time + Random.Range(40f, SitSecondsMax);
                _seatCounted = false;
                // If no seat can be waited at, the Sitting mark is cleared through StopWaitingSit
                // and a stroll is tried instead.
                if (_settler.Seats.WaitAtSeat(statusKey))
                {
                    CountTheSeat();
                    return;
                }
                _settler.Seats.StopWaitingSit();
            }

            // In rain, StartStroll picks another covered spot rather than an open stroll point.
            StartStroll();
            if (_pastime == Pastime.Strolling)
            {
                _settler.GoTo(_strollTo, 1.5f);
                _settler.SetStatus(_whyOnFoot ?? "$inn_status_idle_stroll");
                return;
            }

            // nowhere to stroll to: in the rain, make for cover if there is a roof to find
            if (wet && Time.time >= _nextCoverTry && !RoofHere() && MakeForCover())
            {
                _settler.GoTo(_strollTo, 0.8f);
                _settler.SetStatus(_whyOnFoot ?? "$inn_status_idle_stroll");
                return;
            }

            // The fallback when nothing else took: a 12–30s pause on the spot.
            BeginLinger(Random.Range(LingerSecondsMin, LingerSecondsMax));
            _settler.SetStatus(statusKey);
        }

        private void StartStroll()
        {
            // Rain turns a stroll into a walk to some other cover. Dry weather picks the roomiest
            // stroll point.
            bool picked = Wet ? SettlerShelter.TryOtherCover(_settler, out _strollTo) : TryPickStrollPoint(out _strollTo);
            if (picked)
            {
                _pastime = Pastime.Strolling;
                // The stroll deadline caps a walk that makes no progress.
                _pastimeUntil = Time.time + StrollSecondsMax;
            }
            else
                _pastime = Pastime.None; // nowhere to stroll (a crowded village); just linger
        }

        private void BeginLinger(float seconds)
        {
            _pastime = Pastime.Lingering;
            _pastimeUntil = Time.time + seconds;
            _ground = Emotes.None; // re-rolled in MaybeDownOnTheGround if this stop is a pause
            // The facing is flattened and normalized. If the settler faces almost straight up or
            // down, Vector3.forward is used, so fidget turns always have a horizontal base.
            Vector3 fwd = _settler.transform.forward;
            fwd.y = 0f;
            _lingerFacing = fwd.sqrMagnitude > 0.01f ? fwd.normalized : Vector3.forward;
            // The first glance comes 1.5–4s into the pause.
            _nextFidget = Time.time + Random.Range(1.5f, 4f);
            _roofCheckedAt = float.NegativeInfinity; // a fresh pause rebuilds the shelter answer
            // Stops any walk left over from the stroll or the shelter run.
            _settler.Hold();
        }

        private static bool Wet
        {
            get
            {
                // Without an EnvMan instance the weather counts as dry.
                return EnvMan.instance != null && EnvMan.IsWet();
            }
        }

        private static bool Cold
        {
            get
            {
                return EnvMan.instance != null && EnvMan.IsCold();
            }
        }

        private static bool EveningOrNight
        {
            get
            {
                // night, or late enough in the day to count as evening
                return EnvMan.instance != null
                    && (EnvMan.IsNight() || EnvMan.instance.GetDayFraction() >= EveningFrom);
            }
        }

        // Whether there is a roof over this settler's position, asked at most every
        // two seconds.
        private bool RoofHere()
        {
            // The roof query is cached for two seconds. Callers clear _roofCheckedAt whenever the
            // settler has moved somewhere new.
            if (Time.time - _roofCheckedAt >= 2f)
            {
                _roofCheckedAt = Time.time;
                _roofHere = SettlerShelter.UnderRoof(_settler.Position);
            }
            return _roofHere;
        }

        // one remark on the rain per spell
        private void SayTheRain()
        {
            if (_rainSaid)
                return;
            // Marked as said even when SayOneOf declines, so one spell of rain gets at most one
            // attempt.
            _rainSaid = true;
            if (_settler.Emotes.SayOneOf("$inn_line_rain_", 3, 240f, 20f))
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} remarked on the rain");
        }

        // Caught outside when it starts raining: head at a run for the nearest covered
        // spot in the settlement, then linger under cover.
        private bool MakeForCover()
        {
            LeaveTheFire(); // out in the rain heading for cover is not the fire
            // Without cover, false is returned and the pastime is left unchanged.
            if (!SettlerShelter.TryNearestCover(_settler, out Vector3 cover))
            {
                if (!_noCoverLogged)
                {
                    _noCoverLogged = true;
                    Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} is out in the rain and found no roof in the settlement to stand under");
                }
                return false;
            }
            _settler.Seats.StopWaitingSit(); // up from the bench in the rain, not sat through it
            _strollTo = cover;
            // Sheltering drives the run in PassTheTime's switch. _ground is cleared so no pose is
            // taken on arrival.
            _pastime = Pastime.Sheltering;
            _pastimeUntil = Time.time + ShelterSecondsMax; // cap: someone else may take the place on the way
            _ground = Emotes.None;
            Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} made for cover from the rain, {_settler.DistanceTo(cover):0}m off");
            return true;
        }

        // A pause in dry daylight may be spent on the ground: sat with its back to a wall
        // if one is close, otherwise sat or lying back in the open, but not where
        // something built is near. Never under a roof.
        private void MaybeDownOnTheGround(bool wet)
        {
            // Cleared first, so a pause without a backrest never reuses the direction from an
            // earlier one.
            _groundBack = Vector3.zero;
            // Ground poses need dry weather, daytime, a 45% roll and no roof. Any failure leaves
            // the pause standing.
            if (wet || (EnvMan.instance != null && EnvMan.IsNight())
                || Random.value >= GroundChance || RoofHere())
                return;
            Vector3 pos = _settler.Position;
            // With a backrest, buildings nearby do not matter. Without one, anything built within
            // 9m of hip height keeps the settler on its feet.
            bool backed = TryFindBackrest(pos, out Vector3 away);
            if (!backed && UnityEngine.Physics.CheckSphere(pos + Vector3.up, OpenGroundClear, BuiltMask,
                    QueryTriggerInteraction.Ignore))
            {
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} stays on its feet: nothing to lean on here and too near what is built");
                return;
            }
            if (backed)
            {
                _groundBack = away; // facing away from the backrest
                _lingerFacing = away;
            }
            // Against a backrest the settler always sits. In the open, lying and sitting are
            // equally likely.
            _ground = backed ? Emotes.Sit : (Random.value < 0.5f ? Emotes.Lie : Emotes.Sit);
            _groundFrom = Time.time + Random.Range(1.5f, 3.5f); // up first, then down
            _groundLogged = false;
            // A ground pause replaces the 12–30s linger with a 25–45s stay.
            _pastimeUntil = Time.time + Random.Range(GroundLingerMin, GroundLingerMax);
        }

        // Hold this pause's ground pose once the settle-in beat has passed, until just
        // before the pause ends; before that, turn the back to the backrest if any.
        private bool HoldTheGround()
        {
            float now = Time.time;
            // During the settle-in beat the settler turns its back toward the backrest, so it sits
            // down facing away from it.
            if (_ground != Emotes.None && now < _groundFrom && _groundBack != Vector3.zero)
                _settler.FaceTowards(_settler.Position + _groundBack);
            // The pose ends 1.5s before the pause does, so the settler is standing again before
            // the next pastime is chosen.
            if (_ground == Emotes.None || now < _groundFrom || now >= _pastimeUntil - 1.5f)
                return false;
            bool held = _settler.Emotes.Hold(_ground);
            if (held && !_groundLogged)
            {
                _groundLogged = true;
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} {(_ground == Emotes.Lie ? "lay back on the ground" : "sat down on the ground")}{(_groundBack != Vector3.zero ? " with its back to something" : " out in the open")} for {_pastimeUntil - now:0}s");
            }
            // True also while another emote is live, which keeps Fidget from overriding it.
            return held || _settler.Emotes.Live;
        }

        // the nearest upright surface within reach at both hip and shoulder height (not a
        // creature, not a door); away is the direction facing away from it
        private static bool TryFindBackrest(Vector3 here, out Vector3 away)
        {
            away = Vector3.zero;
            float nearest = BackrestWithin;
            // Probes eight compass directions, 45° apart, around the position.
            for (int i = 0; i < 8; i++)
            {
                Vector3 dir = Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward;
                // The low ray starts 0.45m up with a 1.1m reach; the high ray starts 1.1m up with
                // a 1.5m reach. Both must hit, so a low stone or fence does not count as a
                // backrest.
                if (!UnityEngine.Physics.Raycast(here + Vector3.up * 0.45f, dir, out RaycastHit low, BackrestWithin, BackrestMask, QueryTriggerInteraction.Ignore)
                    || !UnityEngine.Physics.Raycast(here + Vector3.up * 1.1f, dir, out RaycastHit high, 1.5f, BackrestMask, QueryTriggerInteraction.Ignore))
                    continue;
                // A normal with a y component above 0.5 means a floor, roof or slope, not an
                // upright face.
                if (Mathf.Abs(low.normal.y) > 0.5f || Mathf.Abs(high.normal.y) > 0.5f)
                    continue;
                if (low.collider.GetComponentInParent<Character>() != null || low.collider.GetComponentInParent<Door>() != null)
                    continue;
                // Keeps the closest qualifying hit. The backrest direction is reversed to give the
                // facing away from it.
                if (low.distance < nearest)
                {
                    nearest = low.distance;
                    away = -dir;
                }
            }
            return away != Vector3.zero;
        }

        // Glance about while lingering: at a neighbour walking by or at work nearby, else
        // a little to either side of the facing; now and then a bigger gesture. Left alone
        // while a player is close.
        private void Fidget(Vector3 facing)
        {
            float now = Time.time;
            if (now < _nextFidget)
                return;
            // Rescheduled before the checks, so a glance that is skipped still waits 3–7s before
            // the next try.
            _nextFidget = now + Random.Range(3f, 7f);
            Humanoid body = _settler._body;
            // No glancing while another emote plays, in company, in a seat, while moving or when
            // no player is watching.
            if (body == null || _settler.Emotes.Live || _settler.Company._socialGroup != null
                || _settler.Meals._mealSitting || body.m_moveDir.sqrMagnitude > 0.01f
                || !SettlerSimulation.Watched(_settler))
                return;
            if (Player.GetClosestPlayer(_settler.Position, FidgetWatchWithin) != null)
                return;
            Vector3 eye = body.GetEyePoint();
            Vector3 look;
            SettlerController watch = SomeoneToWatch();
            // Looks from eye to eye when someone is found. Otherwise it looks within ±60° of the
            // linger facing, slightly down or up.
            if (watch != null && watch._body != null)
                look = watch._body.GetEyePoint() - eye;
            else
            {
                facing.y = 0f;
                // If the stored facing has gone flat to zero, the current forward direction is
                // taken and stored for later glances.
                if (facing.sqrMagnitude < 0.01f)
                {
                    facing = _settler.transform.forward;
                    facing.y = 0f;
                    _lingerFacing = facing;
                }
                look = Quaternion.Euler(0f, Random.Range(-60f, 60f), 0f) * facing.normalized;
                look.y = Random.Range(-0.2f, 0.1f);
            }
            if (look.sqrMagnitude > 0.01f)
                body.SetLookDir(look.normalized, 0.6f);
            // A big gesture needs its 60–120s gap and a 25% roll, so it is rarer than the gap
            // alone suggests.
            if (now >= _nextBigFidget && Random.value < 0.25f)
            {
                _nextBigFidget = now + Random.Range(60f, 120f);
                _settler.Emotes.Play(Random.value < 0.5f ? Emotes.Stretch : Emotes.Think, 0f, false);
            }
        }

        // someone near to glance at: the nearest on the move, else the nearest at work
        private SettlerController SomeoneToWatch()
        {
            Vector3 here = _settler.Position;
            SettlerController walking = null;
            SettlerController working = null;
            // Walkers count within 6m and standing workers within 10m; each search keeps its own
            // nearest.
            float walkingDist = FidgetWatchWithin;
            float workingDist = FidgetWorkWithin;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || other == _settler || !other.IsValidSettler || other._body == null)
                    continue;
                float dist = Vector3.Distance(other.Position, here);
                // Anyone at 10m or farther is skipped for both searches.
                if (dist >= FidgetWorkWithin)
                    continue;
                // A move direction means walking. A settler standing still counts as working only
                // if it is not at leisure, asleep or seated at a meal.
                if (other._body.m_moveDir.sqrMagnitude > 0.05f)
                {
                    if (dist < walkingDist)
                    {
                        walkingDist = dist;
                        walking = other;
                    }
                }
                else if (dist < workingDist && !other.Leisure.Active && !other.Rest._sleeping && !other.Meals._mealSitting)
                {
                    workingDist = dist;
                    working = other;
                }
            }
            // A walker is preferred. Null when neither search found anyone.
            return walking ?? working;
        }

        // ----- a friend's grave -----

        private bool StartGrave(string statusKey)
        {
            // Without a friend's grave, nothing is changed here, including the visit gap.
            if (!_settler.Bonds.TryFriendGrave(out string name, out Vector3 grave, out bool close))
                return false;
            // The stand spot must project to walkable ground, be dry, lie inside the settlement
            // and be within 3m of the grave.
            if (!CivilPathPlanner.TryProjectWalkPoint(grave, _settler.transform, out Vector3 spot, true)
                || WorkArea.Submerged(spot) || !_settler.InSettlementArea(spot)
                || Utils.DistanceXZ(spot, grave) > 3f)
            {
                _nextGraveVisit = Time.time + GraveVisitGap;
                return false;
            }
            // A grave visit replaces any fire or seat the settler was at.
            LeaveTheFire();
            _settler.Seats.StopWaitingSit();
            _graveAt = grave;
            _graveSpot = spot;
            _graveFor = name;
            _graveClose = close;
            _graveArrived = false;
            _graveBowed = false;
            _graveSaid = false;
            _graveWalkUntil = Time.time + ErrandWalkMax;
            _nextGraveVisit = Time.time + GraveVisitGap;
            _pastime = Pastime.Grave;
            // The first cap allows for the walk plus the stay, for example 45 + 20–35 = 65–80s. On
            // arrival it is reset to the stay alone.
            _pastimeUntil = Time.time + ErrandWalkMax + Random.Range(GraveStayMin, GraveStayMax);
            Diagnostics.Log($"Innangard[bonds]: {_settler.PanelName} goes to stand at {name}'s grave, {_settler.DistanceTo(grave):0}m off{(close ? " (a close friend)" : string.Empty)}");
            // Runs the first tick at once, so the walk and status start in the same call that
            // chose the visit.
            TickGrave(statusKey, false);
            return true;
        }

        private bool TickGrave(string statusKey, bool wet)
        {
            float now = Time.time;
            string why = null;
            // Leaving reasons are checked in order: rain, time up, then the throttled check that
            // the grave still stands.
            if (wet)
                why = "the rain";
            else if (now >= _pastimeUntil)
                why = "its time";
            else if (now >= _nextGraveCheck)
            {
                _nextGraveCheck = now + 2f;
                if (!SettlerBonds.GraveStands(_graveFor, _graveAt))
                    why = "the grave is gone, or its owner is back";
            }
            if (why != null)
            {
                Diagnostics.Log($"Innangard[bonds]: {_settler.PanelName} left {_graveFor}'s grave ({why})");
                _pastime = Pastime.None;
                return false;
            }
            if (!_graveArrived)
            {
                float dist = _settler.DistanceTo(_graveSpot);
                // The settler keeps walking while it is over 2.2m away, not blocked and within its
                // walk deadline.
                if (dist > 2.2f && !_settler._ai.PathBlocked && now < _graveWalkUntil)
                {
                    _settler.GoTo(_graveSpot, 1.6f);
                    _settler.SetStatus(_whyOnFoot ?? statusKey);
                    return true;
                }
                // Once walking stops, the visit is still accepted within 4m of the spot; farther
                // than that it is abandoned.
                if (dist > 4f)
                {
                    Diagnostics.Log($"Innangard[bonds]: {_settler.PanelName} could not get to {_graveFor}'s grave");
                    _pastime = Pastime.None;
                    return false;
                }
                _graveArrived = true;
                _graveArrivedAt = now;
                // The stay is rolled afresh from the moment of arrival, so a long walk does not
                // eat into it.
                _pastimeUntil = now + Random.Range(GraveStayMin, GraveStayMax);
            }
            _settler.Hold();
            _settler.SetStatus(statusKey);
            // The first 1.2s after arrival are spent only turning to face the grave.
            if (now - _graveArrivedAt < 1.2f)
            {
                _settler.FaceTowards(_graveAt);
                return true;
            }
            // Kneel is held on each tick for a close friend. Other friends get one bow and then
            // simply stand.
            if (_graveClose)
                _settler.Emotes.Hold(Emotes.Kneel, false);
            else if (!_graveBowed)
            {
                _graveBowed = true;
                _settler.Emotes.Play(Emotes.Bow, 0f, false);
            }
            // The line is considered once, 5s after arrival, and spoken with a 35% chance.
            if (!_graveSaid && now - _graveArrivedAt > 5f)
            {
                _graveSaid = true;
                if (Random.value < GraveLineChance)
                    _settler.Emotes.SayOneOf("$inn_line_grave_friend_", 3, 300f, 20f, _graveFor);
            }
            return true;
        }

        // ----- at the fire -----

        // the fire the settler is sitting at, if any
        internal Fireplace FireNow => _pastime == Pastime.Fireside ? _fire : null;

        // an evening shared at the same fire brings those at it closer
        private void ShareTheFire()
        {
            // Only in the evening or at night, every 15s, a bond is gained with each other settler
            // whose FireNow is the same fire.
            float now = Time.time;
            if (now < _nextFireCompany || _fire == null || !EveningOrNight)
                return;
            _nextFireCompany = now + 15f;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other != null && other != _settler && other.IsValidSettler && other.Leisure.FireNow == _fire)
                    _settler.Bonds.Gain(other, BondReason.Fireside);
            }
        }

        // A chair near the fire if one is free (and covered in the rain), else a place on
        // the ground around it; a downcast settler keeps back from the ring.
        private bool StartFireside(bool wet, string statusKey)
        {
            Fireplace fire = SettlerFireside.FindFire(_settler);
            if (fire == null)
                return false;
            // A downcast settler takes no chair and is placed at the back of the ring.
            bool keepBack = _settler.Happiness < DowncastBelow;
            Chair chair = null;
            if (!keepBack)
            {
                // A meal chair not yet sat in is released first. If the settler is still sitting
                // in one, no new chair is reserved and it falls back to a ground place.
                if (_settler.Meals._mealChair != null && !_settler.Meals._mealSitting)
                    _settler.Meals.ReleaseMealSeat();
                if (_settler.Meals._mealChair == null)
                    chair = _settler.Seats.ReserveSeatNear(fire.transform.position, 4f);
                // In rain, an uncovered chair is given back and a ground place is tried instead.
                if (chair != null && wet && !SettlerShelter.UnderRoof(chair.m_attachPoint.position))
                {
                    SettlerSeats.SeatReservations.Remove(chair);
                    chair = null;
                }
            }
            Vector3 spot = _settler.Position;
            float bearing = 0f;
            // With a chair the ground place is not needed. Without one, failing to get a place
            // means the fire is not taken at all.
            if (chair == null && !SettlerFireside.TryTakePlace(_settler, fire, keepBack, wet, out spot, out bearing))
                return false;
            _fire = fire;
            _fireSpot = spot;
            _fireBearing = bearing;
            _fireChair = chair;
            _fireKeepBack = keepBack;
            _fireArrived = false;
            _fireSatLogged = false;
            _fireWalkUntil = Time.time + 45f;
            _merry = Emotes.None;
            _nextMerry = Time.time + Random.Range(20f, 60f);
            _pastime = Pastime.Fireside;
            // Evening or night stretches the stay. For example, 60–150s times 1.4 gives 84–210s.
            float longer = EveningOrNight ? 1.4f : 1f;
            _pastimeUntil = Time.time + Random.Range(FiresideSecondsMin, FiresideSecondsMax) * longer;
            string fireName = SettlerFireside.PrefabName(fire);
            if (chair != null)
            {
                // Handing the chair to the meal seat slot lets WaitAtSeat in TickFireside do the
                // walking and sitting.
                _settler.Meals._mealChair = chair;
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} is going to sit at the {fireName} on {chair.name}");
            }
            else
            {
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} took a place at the {fireName} at {bearing:0} deg, {Utils.DistanceXZ(spot, fire.transform.position):0.0}m out{(keepBack ? ", keeping back" : string.Empty)}");
            }
            // The first tick runs at once, so the walk starts in the call that chose the fire.
            TickFireside(statusKey);
            return true;
        }

        // The evening at a fire, driven by the controller; false when there is no fire
        // to go to or the stay there is over.
        internal bool EveningAtTheFire()
        {
            if (!AtLeisureAtHome())
                return false;
            _lastDriven = Time.time;
            // The exchange uses the fireside status while the settler answers.
            if (_settler.Emotes.TickAnswer(FiresideStatus))
                return true;
            if (Time.time - _lastTick > 3f) { LeaveTheFire(); EndErrand(); _pastime = Pastime.None; }
            _lastTick = Time.time;
            // The evening routine never shows a walking reason; the fireside status is used
            // throughout.
            _whyOnFoot = null;
            _settler.Rest.UseRestMovement();
            _settler.Emotes.NoticePlayer();
            // If not already at a fire, any seat wait or errand is dropped and a fire is started.
            // False means none could be found or taken.
            if (_pastime != Pastime.Fireside)
            {
                if (_pastime == Pastime.Sitting)
                    _settler.Seats.StopWaitingSit();
                EndErrand();
                _pastime = Pastime.None;
                return StartFireside(Wet, FiresideStatus);
            }
            if (TickFireside(FiresideStatus))
                return true;
            // The stay is over or the fire is gone; the controller receives false.
            _pastime = Pastime.None;
            return false;
        }

        private bool TickFireside(string statusKey)
        {
            float now = Time.time;
            Fireplace fire = _fire;
            string why = null;
            // Leaving reasons are checked in order: the fire is gone or out, time is up (unless in
            // company), then rain over an uncovered ground place.
            if (fire == null || fire.m_nview == null || !fire.m_nview.IsValid() || !fire.IsBurning())
                why = "the fire went out";
            else if (now >= _pastimeUntil && _settler.Company._socialGroup == null)
                why = "its time";
            else if (_fireChair == null && Wet && now >= _nextFireRoofCheck)
            {
                _nextFireRoofCheck = now + 3f;
                if (!SettlerShelter.UnderRoof(_fireSpot))
                    why = "the rain";
            }
            if (why != null)
            {
                LeaveTheFire(why);
                return false;
            }
            ShareTheFire();
            string status = _whyOnFoot ?? FiresideStatus;

            if (_fireChair != null)
            {
                // While the chair still belongs to this settler's meal slot and the seat wait
                // holds, the seat code does everything.
                if (_settler.Meals._mealChair == _fireChair && _settler.Seats.WaitAtSeat(status))
                    return true;
                // the chair was lost: take a place on the ground instead
                _settler.Seats.StopWaitingSit();
                _fireChair = null;
                if (!SettlerFireside.TryTakePlace(_settler, fire, _fireKeepBack, Wet, out _fireSpot, out _fireBearing))
                {
                    LeaveTheFire("lost its chair and found no place");
                    return false;
                }
                _fireArrived = false;
                _fireWalkUntil = now + 45f;
            }
            // Called on every tick after the checks, with the current bearing.
            SettlerFireside.Renew(_settler, fire, _fireBearing);

            SettlerCompany company = _settler.Company;
            // A conversation overrides the rest of the fire routine and cancels any merriment.
            if (company.TickEncounter())
            {
                _merry = Emotes.None;
                SettlerController other = company.NearestInConversation();
                // A partner more than 7m off pulls the settler away from the fire into a 4–10s
                // talking pause at the partner's side.
                if (other != null && _settler.DistanceTo(other.Position) > FiresideTalk)
                {
                    LeaveTheFire("walked over to talk");
                    _settler.GoTo(other.Position, TalkingDistance - 0.6f);
                    _settler.SetStatus("$inn_doing_talking");
                    _pastime = Pastime.Lingering;
                    _pastimeUntil = now + Random.Range(4f, 10f);
                    return true;
                }
                // Closer partners are talked with from the fire itself. The settler keeps walking
                // to its place, or stays seated if it is already sitting.
                if (!_fireArrived)
                    _settler.GoTo(_fireSpot, 0.5f);
                else
                {
                    _settler.Hold();
                    if (_settler.Emotes.Current == Emotes.Sit)
                        _settler.Emotes.Hold(Emotes.Sit, false);
                }
                _settler.SetStatus("$inn_doing_talking");
                return true;
            }

            if (!_fireArrived)
            {
                float dist = _settler.DistanceTo(_fireSpot);
                // The settler walks while it is over 0.8m away, not blocked and within 45s. Once
                // walking stops, a place within 3m still counts as arrived.
                if (dist > 0.8f && !_settler._ai.PathBlocked && now < _fireWalkUntil)
                {
                    _settler.GoTo(_fireSpot, 0.5f);
                    _settler.SetStatus(status);
                    return true;
                }
                if (dist > 3f)
                {
                    LeaveTheFire("could not get to its place");
                    return false;
                }
                _fireArrived = true;
                _fireArrivedAt = now;
            }

            _settler.Hold();
            Vector3 toFire = fire.transform.position - _settler.Position;
            toFire.y = 0f;
            // The settler faces the fire. If it stands right on the fire's position, it keeps its
            // current forward direction.
            Vector3 facing = toFire.sqrMagnitude > 0.01f ? toFire.normalized : _settler.transform.forward;

            if (_merry != Emotes.None)
            {
                // A running merriment keeps the settler busy until its time is up, or until a held
                // emote fails.
                if (now < _merryUntil && (_merry == Emotes.Toast || _settler.Emotes.Hold(_merry, false)))
                {
                    _settler.SetStatus(status);
                    return true;
                }
                _merry = Emotes.None;
                _nextMerry = now + Random.Range(45f, 100f);
                // After merriment, the next one is 45–100s away. Resetting _fireArrivedAt restarts
                // the 1s facing beat and the 20s wait.
                _fireArrivedAt = now;
            }
            // Merriment needs happiness at 60 or more, not keeping back, the gap passed and at
            // least 20s since arrival or since the last merriment.
            if (!_fireKeepBack && _settler.Happiness >= MerryFrom && now >= _nextMerry && now - _fireArrivedAt > 20f)
            {
                // The gap is pushed out even when Merry fails, so a failed attempt is not retried
                // on every tick.
                _nextMerry = now + Random.Range(45f, 100f);
                if (Merry(now))
                {
                    _settler.SetStatus(status);
                    return true;
                }
            }

            // The first second at the place is spent turning to face the fire.
            if (now - _fireArrivedAt < 1f)
            {
                _settler.FaceTowards(fire.transform.position);
                _settler.SetStatus(status);
                return true;
            }
            // The settler sits on the ground unless another emote than Sit is live. The sit is
            // logged once.
            if ((!_settler.Emotes.Live || _settler.Emotes.Current == Emotes.Sit)
                && _settler.Emotes.Hold(Emotes.Sit, false) && !_fireSatLogged)
            {
                _fireSatLogged = true;
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} sat down on the ground by the fire");
            }
            if (!_settler.Emotes.Live)
                Fidget(facing);
            _settler.SetStatus(status);
            return true;
        }

        // a cheerful settler at the fire raises a cup to a neighbour, or gets up for a
        // little merriment of its own
        private bool Merry(float now)
        {
            // A neighbour within reach gets a toast with a 35% chance. Otherwise the settler
            // dances, cheers or laughs.
            SettlerController neighbour = NeighbourAtTheFire();
            if (neighbour != null && Random.value < 0.35f)
            {
                _settler.FaceTowards(neighbour.Position);
                if (!_settler.Emotes.Play(Emotes.Toast, 0f, false))
                    return false;
                _merry = Emotes.Toast;
                // A toast lasts 5.2s and is not held; TickFireside only times it.
                _merryUntil = now + 5.2f;
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} raised a cup to {neighbour.PanelName} at the fire");
                return true;
            }
            Emotes merry;
            // The integer Random.Range excludes its upper bound, so the cases are 0, 1 and 2, each
            // equally likely.
            switch (Random.Range(0, 3))
            {
                case 0:
                    merry = Emotes.Dance;
                    break;
                case 1:
                    merry = Emotes.Cheer;
                    break;
                default:
                    merry = Emotes.Laugh;
                    break;
            }
            if (!_settler.Emotes.Hold(merry, false))
                return false;
            _merry = merry;
            // Held merriment lasts 15–25s, unless the hold fails sooner.
            _merryUntil = now + Random.Range(15f, 25f);
            Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} got up to {SettlerEmotes.NameOf(merry)} by the fire for {_merryUntil - now:0}s");
            return true;
        }

        // the nearest other settler within the fire's ring, no further than 5m away
        private SettlerController NeighbourAtTheFire()
        {
            if (_fire == null)
                return null;
            Vector3 firePos = _fire.transform.position;
            // Only settlers within the ring radius plus 1.5m of the fire count, and the nearest
            // must be under 5m from this settler.
            float ring = SettlerFireside.RingRadius(_fire, true) + 1.5f;
            SettlerController nearest = null;
            float nearestDist = 5f;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || other == _settler || !other.IsValidSettler || Utils.DistanceXZ(other.Position, firePos) > ring)
                    continue;
                float dist = _settler.DistanceTo(other.Position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = other;
                }
            }
            return nearest;
        }

        private void LeaveTheFire(string why = null)
        {
            // Nothing is held, so there is nothing to release or log.
            if (_fire == null && _fireChair == null)
                return;
            if (_fire != null)
                SettlerFireside.Release(_settler, _fire);
            // Stops waiting at the fire chair. The chair itself stays in Meals._mealChair for the
            // seat code to handle.
            if (_fireChair != null)
                _settler.Seats.StopWaitingSit();
            if (why != null)
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} left the fire ({why})");
            _fire = null;
            _fireChair = null;
            _merry = Emotes.None;
            // Only the fire pastime is cleared. A caller that has already switched pastime keeps
            // the new one.
            if (_pastime == Pastime.Fireside)
                _pastime = Pastime.None;
        }

        // ----- strolling and talking -----

        // the roomiest of a few random dry points around home, away from where the settler
        // stands now, with no water on the way
        private bool TryPickStrollPoint(out Vector3 point)
        {
            point = _settler.Position;
            Vector3 home = _settler.Home;
            // Stroll points lie within the work radius of home, capped at 30m.
            float radius = Mathf.Min(_settler.WorkRadius, 30f);
            bool found = false;
            float bestRoom = -1f;
            // Eight random candidates are tried; the one with the most room wins.
            for (int i = 0; i < 8; i++)
            {
                Vector2 offset = Random.insideUnitCircle * radius;
                Vector3 candidate = home + new Vector3(offset.x, 0f, offset.y);
                // A candidate is rejected if it is within 7m of home, within 6m of the settler or
                // outside the settlement, before any projection is attempted.
                if (Utils.DistanceXZ(candidate, home) < StoneCrowd || _settler.DistanceTo(candidate) < 6f || !_settler.InSettlementArea(candidate))
                    continue;
                if (!CivilPathPlanner.TryProjectWalkPoint(candidate, _settler.transform, out Vector3 walk, true)
                    || WorkArea.Submerged(walk) || !_settler.InSettlementArea(walk) || WaterBetween(home, walk))
                    continue;
                // Room is the distance to the nearest other settler, capped at 20m. Among equally
                // roomy points the first one found is kept.
                float room = RoomAround(walk);
                if (room > bestRoom)
                {
                    bestRoom = room;
                    point = walk;
                    found = true;
                }
            }
            return found;
        }

        private static bool WaterBetween(Vector3 from, Vector3 to)
        {
            float dist = Utils.DistanceXZ(from, to);
            // Samples every 2m or so, skipping both ends. For example, 9m gives 5 steps and checks
            // 4 points 1.8m apart.
            int steps = Mathf.Max(1, Mathf.CeilToInt(dist / 2f));
            for (int i = 1; i < steps; i++)
            {
                Vector3 point = Vector3.Lerp(from, to, (float)i / steps);
                if (ZoneSystem.instance != null)
                    point.y = ZoneSystem.instance.GetGroundHeight(point);
                if (WorkArea.Submerged(point))
                    return true;
            }
            return false;
        }

        // distance to the nearest other settler, at most 20m
        private float RoomAround(Vector3 point)
        {
            // With no other settlers about, every point scores the full 20m.
            float room = 20f;
            foreach (SettlerController other in SettlerController.Instances)
            {
                if (other == null || other == _settler || !other.IsValidSettler)
                    continue;
                room = Mathf.Min(room, Vector3.Distance(other.Position, point));
            }
            return room;
        }

        // in a conversation: walk up to the one talked with, or stay put (keeping a
        // ground pose if it is already held and they are close enough)
        private bool TalkOnFoot()
        {
            SettlerCompany company = _settler.Company;
            // Does nothing unless a conversation is under way.
            if (!company.TickEncounter())
                return false;
            _settler.Seats.StopWaitingSit();
            SettlerController other = company.NearestInConversation();
            float dist = other != null ? _settler.DistanceTo(other.Position) : 0f;
            // A ground pose already held is kept while the partner is within 4.6m. Otherwise the
            // pose is dropped and the settler walks over or stands.
            bool keepPose = _ground != Emotes.None && _settler.Emotes.PoseWanted && _settler.Emotes.Current == _ground && dist <= 4.6f;
            if (keepPose)
            {
                _settler.Hold();
                _settler.Emotes.Hold(_ground, false);
            }
            else if (other != null && dist > TalkingDistance)
            {
                _ground = Emotes.None;
                _settler.GoTo(other.Position, TalkingDistance - 0.6f);
            }
            else
            {
                _ground = Emotes.None;
                _settler.Hold();
            }
            _settler.SetStatus("$inn_doing_talking");
            _pastime = Pastime.Lingering;
            // The talking pause lasts 4–10s, plus 2s when a ground pose is kept.
            _pastimeUntil = Time.time + Random.Range(4f, 10f) + (keepPose ? 2f : 0f);
            return true;
        }

        private bool AtLeisureAtHome()
        {
            SettlerController settler = _settler;
            // At leisure means: valid, with an AI, no hostile target, no settlement alert, not at
            // a helm or aboard a ship, not on a road crew, not following anyone, and standing
            // inside the settlement.
            return settler.Valid && settler._ai != null && !settler._ai.HasHostileTarget()
                && !settler.SettlementAlertActive && settler._helmShip == null && settler.ShipAboard() == null
                && settler.RoadCrewOf == 0L && settler.ActiveFollowTarget == null
                && settler.InSettlementArea(settler.Position);
        }

        // ----- errands -----

        private static bool IsErrand(Pastime pastime)
        {
            return pastime == Pastime.LookBuilt || pastime == Pastime.Animals || pastime == Pastime.Evening || pastime == Pastime.Market;
        }

        private bool ErrandOnFoot
        {
            get
            {
                // True while walking to an errand spot; Reset uses it to clear the move.
                return IsErrand(_pastime) && !_errandArrived;
            }
        }

        private string ErrandStatus
        {
            get
            {
                // Evening is the fallback, so any other pastime value also maps to the evening
                // status.
                switch (_pastime)
                {
                    case Pastime.LookBuilt:
                        return LookBuiltStatus;
                    case Pastime.Animals:
                        return AnimalsStatus;
                    case Pastime.Market:
                        return MarketStatus;
                    default:
                        return EveningStatus;
                }
            }
        }

        // how many other settlers hold a live errand lease on key (or on keys starting
        // with it); lapsed leases are dropped on the way
        private static int OnErrand(string key, SettlerController except, bool prefix, out SettlerController one)
        {
            one = null;
            int count = 0;
            float now = Time.time;
            // Expired leases are collected during the count and removed afterwards.
            LapsedLeases.Clear();
            foreach (KeyValuePair<SettlerController, ErrandLease> lease in ErrandLeases)
            {
                // A lease lapses when its settler is gone or invalid or its time has passed. This
                // settler's own expired lease is purged too.
                if (lease.Key == null || !lease.Key.IsValidSettler || now > lease.Value.Until)
                {
                    LapsedLeases.Add(lease.Key);
                    continue;
                }
                // The asker's own lease never counts against it.
                if (lease.Key == except)
                    continue;
                // Prefix mode counts every lease under a family of keys. For example,
                // "animal:13,-3:" matches a lease on any animal of that home.
                if (prefix ? lease.Value.Key.StartsWith(key, System.StringComparison.Ordinal) : lease.Value.Key == key)
                {
                    count++;
                    // When several match, the last one enumerated is returned; callers only rely
                    // on it when the count is one.
                    one = lease.Key;
                }
            }
            foreach (SettlerController lapsed in LapsedLeases)
                ErrandLeases.Remove(lapsed);
            LapsedLeases.Clear();
            return count;
        }

        private void RenewErrandLease()
        {
            // Overwrites any older lease of this settler with a new 3s window.
            if (_errandTarget != null)
                ErrandLeases[_settler] = new ErrandLease { Key = _errandTarget, Until = Time.time + ErrandLeaseFor };
        }

        private string HomeTag
        {
            get
            {
                Vector3 home = _settler.Home;
                // Home coordinates are rounded. For example, home (12.6, y, -3.4) gives "13,-3",
                // so homes that round alike share errand keys.
                return Mathf.RoundToInt(home.x).ToString() + "," + Mathf.RoundToInt(home.z).ToString();
            }
        }

        private bool StartAnErrand(string statusKey)
        {
            float now = Time.time;
            if (now < _nextErrandAsk)
                return false;
            // The ask window is used up whether or not any errand starts.
            _nextErrandAsk = now + ErrandAskEvery;
            SettlerQuirks quirks = _settler.Quirks;
            string why;
            // Errands are tried in order: a look at a new building, the market once a day, the
            // edge at dusk once a day, then the animals.
            if (Random.value < quirks.OnLooking(LookBuiltChance) && StartLookBuilt(false, out why))
                return true;
            if (_marketDay != Newcomers.Today && Random.value < MarketChance && StartMarket())
                return true;
            if (Dusk && _eveningEdgeDay != Newcomers.Today && Random.value < EveningChanceNow() && StartEvening(false, out why))
                return true;
            if (now >= _nextAnimals && Random.value < quirks.OnAnimals(AnimalsChance) && StartAnimals(false, out why))
                return true;
            return false;
        }

        private static bool Dusk
        {
            get
            {
                // Dusk runs from day fraction 0.64 up to, but not including, 0.75, and never at
                // night.
                if (EnvMan.instance == null || EnvMan.IsNight())
                    return false;
                float fraction = EnvMan.instance.GetDayFraction();
                return fraction >= DuskFrom && fraction < DuskUntil;
            }
        }

        // a friend alone at the edge makes joining them likelier
        private float EveningChanceNow()
        {
            float chance = _settler.Quirks.OnEvening(EveningEdgeChance);
            // If exactly one other settler holds the edge lease and is a friend, the chance rises
            // to at least 0.5.
            if (OnErrand("evening:" + HomeTag, _settler, false, out SettlerController other) == 1
                && other != null && _settler.Bonds.IsFriend(other))
                chance = Mathf.Max(chance, FriendJoinChance);
            return chance;
        }

        // start a given errand at once (look, animals, evening); why says what stood in the way
        internal bool TestErrand(string which, out string why)
        {
            if (!AtLeisureAtHome())
            {
                why = "it is not at leisure at home (away, under arms, aboard, following, or outside the settlement)";
                return false;
            }
            if (!Active)
            {
                why = "it is not idle just now (its trade or its day's routine has it)";
                return false;
            }
            if (Wet)
            {
                why = "it is raining; spare time is kept under a roof";
                return false;
            }
            if (!SettlerSimulation.Watched(_settler))
            {
                why = "no player is near enough to see it";
                return false;
            }
            // A forced errand drops whatever pastime was running, seat included, before starting.
            EndErrand();
            LeaveTheFire();
            _settler.Seats.StopWaitingSit();
            _pastime = Pastime.None;
            switch (which)
            {
                // Only these three errands can be forced; the market is left out.
                case "look":
                    return StartLookBuilt(true, out why);
                case "animals":
                    return StartAnimals(true, out why);
                case "evening":
                    return StartEvening(true, out why);
                default:
                    why = "pastimes are look, animals, evening";
                    return false;
            }
        }

        private void BeginErrand(Pastime pastime, string target, Vector3 spot, Vector3 face, float stay)
        {
            LeaveTheFire();
            _settler.Seats.StopWaitingSit();
            _pastime = pastime;
            _errandTarget = target;
            _errandSpot = spot;
            _errandFace = face;
            _errandArrived = false;
            _errandSaid = false;
            _errandStay = stay;
            _errandWalkUntil = Time.time + ErrandWalkMax;
            // The first deadline allows for the walk plus the stay. TickErrand checks it only
            // after arrival, when it is reset to arrival time plus the stay.
            _pastimeUntil = _errandWalkUntil + stay;
            _animalTouched = false;
            // The lease is taken at once, so settlers choosing in the same moment already see it.
            RenewErrandLease();
            // The walk starts in the same call, approaching to 0.8m.
            _settler.GoTo(spot, 0.8f);
            _settler.SetStatus(_whyOnFoot ?? ErrandStatus);
        }

        private void EndErrand(string why = null)
        {
            // Drops this settler's lease, whatever key it held.
            if (_errandTarget != null)
                ErrandLeases.Remove(_settler);
            // The log line is written only when a reason is given and an errand was really
            // running.
            if (why != null && IsErrand(_pastime))
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} is done with {_pastime} ({why})");
            _errandTarget = null;
            _animal = null;
            if (IsErrand(_pastime))
                _pastime = Pastime.None;
        }

        // a dry walkable spot about off away from target, on the settler's side of it if
        // possible, with no water between home and it
        private bool TryStandOff(Vector3 target, float off, out Vector3 spot)
        {
            spot = target;
            Vector3 away = _settler.Position - target;
            away.y = 0f;
            // Stand-off is measured from the target toward the settler, or toward Vector3.forward
            // when the settler stands on the target.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.forward;
            // Directions are tried in order: straight toward the settler, then 50°, then 100° to
            // either side, and last the far side.
            foreach (float turn in new[] { 0f, 50f, -50f, 100f, -100f, 180f })
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(target + Quaternion.Euler(0f, turn, 0f) * away * off, _settler.transform, out Vector3 stand, true)
                    || WorkArea.Submerged(stand) || !_settler.InSettlementArea(stand))
                    continue;
                float dist = Utils.DistanceXZ(stand, target);
                // The projected point must stay near the wanted distance. For example, an off of
                // 4.5 accepts 3.0–7.0m, and the route from home to it must be dry.
                if (dist < off - 1.5f || dist > off + 2.5f || WaterBetween(_settler.Home, stand))
                    continue;
                spot = stand;
                return true;
            }
            return false;
        }

        private bool TickErrand(string statusKey, bool wet)
        {
            float now = Time.time;
            string why = null;
            // Leaving reasons are checked in order: rain, time up after arrival, no watching
            // player, the animal gone, then nightfall for the evening.
            if (wet)
                why = "the rain";
            else if (_errandArrived && now >= _pastimeUntil)
                why = "its time";
            else if (!SettlerSimulation.Watched(_settler))
                why = "nobody to see it";
            else if (_pastime == Pastime.Animals && !AnimalStillHere(_animal))
                why = "the animal is gone";
            else if (_pastime == Pastime.Evening && (EnvMan.instance == null || EnvMan.IsNight()))
                why = "nightfall";
            if (why != null)
            {
                EndErrand(why);
                return false;
            }
            // Renewed on each tick before any walking, so the lease stays live for as long as the
            // errand is driven.
            RenewErrandLease();
            string status = _whyOnFoot ?? ErrandStatus;

            if (!_errandArrived)
            {
                if (_pastime == Pastime.Animals)
                    AimAtTheAnimal(now);
                float dist = _settler.DistanceTo(_errandSpot);
                // Arrival means within 1.2m of the spot or, for animals, within stand-off plus
                // radius plus 0.8m of the animal itself.
                bool there = dist <= 1.2f
                    || (_pastime == Pastime.Animals && _animal != null
                        && _settler.DistanceTo(_animal.transform.position) <= AnimalStandOff + _animal.GetRadius() + 0.8f);
                if (!there && !_settler._ai.PathBlocked && now < _errandWalkUntil)
                {
                    _settler.GoTo(_errandSpot, 0.8f);
                    _settler.SetStatus(status);
                    return true;
                }
                // Once walking stops, a spot within 3.5m still counts; farther than that the
                // errand ends.
                if (!there && dist > 3.5f)
                {
                    EndErrand("could not get there");
                    return false;
                }
                _errandArrived = true;
                _errandArrivedAt = now;
                // The stay is counted from arrival. The look timer starts 1.2s later.
                _pastimeUntil = now + _errandStay;
                _nextErrandLook = now + 1.2f;
                Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} got there for {_pastime}, staying {_errandStay:0}s");
            }

            _settler.Hold();
            _settler.SetStatus(status);
            switch (_pastime)
            {
                case Pastime.LookBuilt:
                    TickLookBuilt(now);
                    break;
                case Pastime.Animals:
                    // An animal that moves too far from the settler ends the errand early.
                    if (!TickAnimals(now))
                    {
                        EndErrand("the animal wandered off");
                        return false;
                    }
                    break;
                case Pastime.Evening:
                    TickEvening(now);
                    break;
                case Pastime.Market:
                    TickMarket(now);
                    break;
            }
            return true;
        }

        // ----- the market -----

        private bool StartMarket()
        {
            Frithstone stone = SettlementTidings.StoneOf(_settler.Home);
            if (stone == null)
                return false;
            Merchant.MerchantVisit.Snapshot visit = Merchant.MerchantVisit.Read(stone.Net.GetZDO());
            // The merchant must be present according to the stone's stored visit, and within 70m
            // of the settler.
            if (visit.State != Merchant.MerchantVisit.StateHere || _settler.DistanceTo(visit.Spot) > LookBuiltReach)
                return false;
            string target = "market:" + HomeTag;
            // With two or more others already at the market, or no ground near the merchant, the
            // market is skipped for now.
            if (OnErrand(target, _settler, false, out SettlerController _) >= 2 || !TryStandOff(visit.Spot, 2.5f, out Vector3 spot))
                return false;
            // The day stamp is set only once the visit actually starts.
            _marketDay = Newcomers.Today;
            BeginErrand(Pastime.Market, target, spot, visit.Spot, Random.Range(15f, 30f));
            Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} goes to see what the merchant brought");
            return true;
        }

        private void TickMarket(float now)
        {
            _settler.FaceTowards(_errandFace);
            if (!_errandSaid && now - _errandArrivedAt > 3f)
            {
                _errandSaid = true;
                // One browse line is considered, 3s after arrival, with a 60% chance.
                if (Random.value < 0.6f)
                    _settler.Emotes.SayOneOf("$inn_line_market_browse_", 3, 300f, 20f, null);
            }
        }

        // ----- a look at what was built -----

        private bool StartLookBuilt(bool force, out string why)
        {
            Tiding built = FreshBuild(force, out why);
            if (built == null)
                return false;
            // The key includes the building's Seq, so each new building has its own limit of
            // lookers.
            string target = "look:" + HomeTag + ":" + built.Seq.ToString();
            if (OnErrand(target, _settler, false, out SettlerController _) >= LookAtOnce)
            {
                why = "two are already looking at it";
                return false;
            }
            // The building is marked as seen once the crowd check passes, even if no stand spot is
            // then found.
            _lookedSeq = built.Seq;
            if (!TryStandOff(built.Position, LookStandOff, out Vector3 spot))
            {
                why = "no ground to stand on near it";
                return false;
            }
            SagaEntry ownPlan = _settler.Saga.Latest(SagaKind.BuiltPlan);
            // A settler whose own latest plan was built within two days stays 8s longer at a
            // plan-built sight.
            bool ownWork = built.Kind == TidingKind.PlanBuilt && ownPlan != null && !(ownPlan.Age(Newcomers.Today) > LookBuiltMaxDays);
            BeginErrand(Pastime.LookBuilt, target, spot, built.Position, Random.Range(LookStayMin, LookStayMax) + (ownWork ? LookBuilderLonger : 0f));
            why = null;
            Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} goes to look at what was built ({built.Kind} #{built.Seq}), {_settler.DistanceTo(built.Position):0}m off{(ownWork ? ", its own work" : string.Empty)}");
            return true;
        }

        // the latest building in the settlement, if it is fresh, near and not seen yet
        private Tiding FreshBuild(bool force, out string why)
        {
            Frithstone stone = SettlementTidings.StoneOf(_settler.Home);
            if (stone == null)
            {
                why = "its settlement's stone is not loaded here";
                return null;
            }
            IReadOnlyList<Tiding> tidings = SettlementTidings.All(stone);
            Tiding latest = null;
            // The newer of the latest plan-built and the latest player-built tidings is chosen, by
            // Seq; only tidings with a position count.
            foreach (TidingKind kind in new[] { TidingKind.PlanBuilt, TidingKind.PlayerBuilt })
            {
                Tiding tiding = SettlementTidings.Latest(tidings, kind);
                if (tiding != null && tiding.HasPosition && (latest == null || tiding.Seq > latest.Seq))
                    latest = tiding;
            }
            // Reasons are checked in order: nothing built, too old, already seen (unless forced),
            // outside the settlement, then farther than 70m.
            if (latest == null)
                why = "nothing built lately with a place to it";
            else if (latest.Age(Newcomers.Today) > LookBuiltMaxDays)
                why = string.Format("the latest building is {0} days old", latest.Age(Newcomers.Today));
            else if (!force && latest.Seq == _lookedSeq)
                why = "it has been to see it already";
            else if (!_settler.InSettlementArea(latest.Position))
                why = "it is outside the settlement";
            else if (_settler.DistanceTo(latest.Position) > LookBuiltReach)
                why = string.Format("it is {0:0}m off", _settler.DistanceTo(latest.Position));
            else
                why = null;
            return why == null ? latest : null;
        }

        // look up and down and along what was built
        private void TickLookBuilt(float now)
        {
            _settler.FaceTowards(_errandFace);
            Humanoid body = _settler._body;
            if (body != null && now >= _nextErrandLook && !_settler.Emotes.Live)
            {
                _nextErrandLook = now + Random.Range(1.5f, 3f);
                // Each look lands up to 0.5m below to 4m above the building, and up to 1.5m to
                // either side along its face.
                Vector3 side = Vector3.Cross(Vector3.up, (_errandFace - _settler.Position).normalized);
                Vector3 look = _errandFace + Vector3.up * Random.Range(-0.5f, 4f) + side * Random.Range(-1.5f, 1.5f) - body.GetEyePoint();
                if (look.sqrMagnitude > 0.01f)
                    body.SetLookDir(look.normalized, 0.8f);
            }
            // One line is considered 4s after arrival, with a 35% chance.
            if (!_errandSaid && now - _errandArrivedAt > 4f)
            {
                _errandSaid = true;
                if (Random.value < LookLineChance)
                    _settler.Emotes.SayOneOf("$inn_line_look_built_", 3, 300f, 20f, null);
            }
        }

        // ----- the animals -----

        // tame animals inside the settlement, counted afresh at most every ten seconds
        private static List<Character> TameAnimals(Vector3 home, string tag)
        {
            if (!Censuses.TryGetValue(tag, out AnimalCensus census))
            {
                // More than 16 homes in the table clears every census. The next call for each home
                // then counts afresh.
                if (Censuses.Count > 16)
                    Censuses.Clear();
                census = new AnimalCensus();
                Censuses[tag] = census;
            }
            float now = Time.time;
            // Within ten seconds the last count is reused, minus animals that died, vanished or
            // stopped being tame.
            if (now - census.At < AnimalCensusEvery)
            {
                census.Animals.RemoveAll(animal => !AnimalStillHere(animal));
                return census.Animals;
            }
            census.At = now;
            census.Animals.Clear();
            foreach (Character character in SceneObjectCache.Get<Character>(2f))
            {
                // Players and settler bodies are skipped. Any other living, tame, networked
                // character counts.
                if (character == null || character is Player || character is SettlerBody || !AnimalStillHere(character))
                    continue;
                // Counted only within 150m of home and inside the settlement's footprint.
                if (Utils.DistanceXZ(character.transform.position, home) > 150f
                    || !SettlementFootprint.ContainsPoint(home, character.transform.position))
                    continue;
                census.Animals.Add(character);
            }
            return census.Animals;
        }

        private static bool AnimalStillHere(Character animal)
        {
            // Tame means alive, still on the network and IsTamed.
            return animal != null && animal.m_nview != null && animal.m_nview.IsValid() && !animal.IsDead() && animal.IsTamed();
        }

        private bool StartAnimals(bool force, out string why)
        {
            // Only an unforced try starts the five-minute gap, and it starts even when the try
            // fails.
            if (!force)
                _nextAnimals = Time.time + AnimalsGap;
            string tag = HomeTag;
            List<Character> animals = TameAnimals(_settler.Home, tag);
            if (animals.Count == 0)
            {
                why = "no tame animals inside the settlement";
                return false;
            }
            // The limit counts leases on any animal of this home, not just the one chosen.
            if (OnErrand("animal:" + tag + ":", _settler, true, out SettlerController _) >= AnimalsAtOnce)
            {
                why = "two are already with the animals";
                return false;
            }
            Character nearest = null;
            float nearestDist = AnimalsReach;
            foreach (Character animal in animals)
            {
                // Animals already leased to another settler, or standing outside the settlement,
                // are passed over.
                if (!AnimalStillHere(animal) || !_settler.InSettlementArea(animal.transform.position)
                    || OnErrand(AnimalTarget(tag, animal), _settler, false, out SettlerController _) > 0)
                    continue;
                float dist = _settler.DistanceTo(animal.transform.position);
                if (dist < nearestDist)
                {
                    nearestDist = dist;
                    nearest = animal;
                }
            }
            if (nearest == null)
            {
                why = string.Format("none of the {0} tame animal(s) is free and within {1:0}m", animals.Count, AnimalsReach);
                return false;
            }
            if (!TryStandOff(nearest.transform.position, AnimalStandOff + nearest.GetRadius(), out Vector3 spot))
            {
                why = "no ground to stand on beside it";
                return false;
            }
            // The lease key names this one animal, so no two settlers pick the same beast.
            BeginErrand(Pastime.Animals, AnimalTarget(tag, nearest), spot, nearest.transform.position, Random.Range(AnimalStayMin, AnimalStayMax));
            _animal = nearest;
            // The animal's position is recorded for re-aiming, with the first re-aim allowed after
            // 2s.
            _animalAimedAt = nearest.transform.position;
            _nextAnimalAim = Time.time + 2f;
            why = null;
            Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} goes over to the {nearest.GetHoverName()}, {nearestDist:0}m off");
            return true;
        }

        private static string AnimalTarget(string tag, Character animal)
        {
            return "animal:" + tag + ":" + animal.GetInstanceID().ToString();
        }

        // follow an animal that has moved on while the settler walks over
        private void AimAtTheAnimal(float now)
        {
            // The stand spot is recomputed at most every 2s, and only after the animal has moved
            // 2.5m from where it was aimed at.
            if (_animal == null || now < _nextAnimalAim || Utils.DistanceXZ(_animal.transform.position, _animalAimedAt) < 2.5f)
                return;
            _nextAnimalAim = now + 2f;
            _animalAimedAt = _animal.transform.position;
            // If no new stand spot is found, the old spot is kept.
            if (TryStandOff(_animalAimedAt, AnimalStandOff + _animal.GetRadius(), out Vector3 spot))
                _errandSpot = spot;
        }

        private bool TickAnimals(float now)
        {
            Vector3 animalPos = _animal.transform.position;
            // The settler gives up if the animal is more than stand-off plus radius plus 4m away.
            if (Utils.DistanceXZ(animalPos, _settler.Position) > AnimalStandOff + _animal.GetRadius() + 4f)
                return false;
            _settler.FaceTowards(animalPos);
            float there = now - _errandArrivedAt;
            // One gesture, 1.2s after arrival.
            if (!_animalTouched && there > 1.2f)
            {
                _animalTouched = true;
                _settler.Cues.Gesture("an animal");
            }
            // down to a small animal's height for a while
            if (_animal.GetRadius() < AnimalSmall && there > 3f && there < 8.5f)
                _settler.Emotes.Hold(Emotes.Kneel, false);
            // One line is considered 4s after arrival, with a 20% chance.
            if (!_errandSaid && there > 4f)
            {
                _errandSaid = true;
                if (Random.value < AnimalLineChance)
                    _settler.Emotes.SayOneOf("$inn_line_animals_", 3, 300f, 20f, null);
            }
            return true;
        }

        // ----- the evening at the edge -----

        private bool StartEvening(bool force, out string why)
        {
            if (!force && !Dusk)
            {
                why = "it is not dusk";
                return false;
            }
            string target = "evening:" + HomeTag;
            // The edge holds at most two settlers from the same home.
            int others = OnErrand(target, _settler, false, out SettlerController other);
            if (others >= EveningAtOnce)
            {
                why = "two are already out at the edge";
                return false;
            }
            Vector3 spot;
            Vector3 outward;
            bool beside = false;
            // If one is already out there, this settler may only join a friend, at 1.1m to either
            // side, looking the same way.
            if (others > 0)
            {
                // only a friend's side is joined
                if (other == null || !_settler.Bonds.IsFriend(other)
                    || !other.Leisure.AtTheEdge(out Vector3 theirs, out outward)
                    || !BesideAt(theirs, outward, out spot))
                {
                    why = "somebody else is watching from the edge";
                    return false;
                }
                beside = true;
            }
            else if (!TryEdgePoint(out spot, out outward))
            {
                why = "no open spot on the inside of the settlement's edge";
                return false;
            }
            _eveningEdgeDay = Newcomers.Today;
            // The face point is 20m out from the spot along the outward direction, so the settler
            // looks past the edge.
            BeginErrand(Pastime.Evening, target, spot, spot + outward * 20f, Random.Range(EveningStayMin, EveningStayMax));
            why = null;
            Diagnostics.Log($"Innangard[leisure]: {_settler.PanelName} goes to the edge to watch the evening, {_settler.DistanceTo(spot):0}m off{(beside ? ", beside " + other.PanelName : string.Empty)}");
            return true;
        }

        // where this settler watches the evening from, and which way it looks
        internal bool AtTheEdge(out Vector3 spot, out Vector3 outward)
        {
            // Reads another settler's edge spot. It is false unless that settler is on an evening
            // errand with a real outward direction.
            spot = _errandSpot;
            outward = _errandFace - _errandSpot;
            outward.y = 0f;
            if (_pastime != Pastime.Evening || outward.sqrMagnitude < 0.01f)
                return false;
            outward.Normalize();
            return true;
        }

        private bool BesideAt(Vector3 at, Vector3 outward, out Vector3 spot)
        {
            // The side is perpendicular to outward. Right is tried first, then left, each checked
            // for dry, in-settlement ground within 2.2m.
            Vector3 side = Vector3.Cross(Vector3.up, outward);
            foreach (float off in new[] { 1.1f, -1.1f })
            {
                if (CivilPathPlanner.TryProjectWalkPoint(at + side * off, _settler.transform, out spot, true)
                    && !WorkArea.Submerged(spot) && _settler.InSettlementArea(spot)
                    && Utils.DistanceXZ(spot, at) < 2.2f)
                    return true;
            }
            spot = at;
            return false;
        }

        // a spot just inside the settlement's edge, toward the setting sun or a watch post
        // on that side
        private bool TryEdgePoint(out Vector3 spot, out Vector3 outward)
        {
            spot = _settler.Position;
            outward = Vector3.forward;
            Vector3 home = _settler.Home;
            // The sun direction is reversed so it points toward the sun and is then flattened.
            // Without a light, a random bearing is used.
            Vector3 toSun = EnvMan.instance != null && EnvMan.instance.m_dirLight != null
                ? -EnvMan.instance.GetSunDirection()
                : Vector3.zero;
            toSun.y = 0f;
            toSun = toSun.sqrMagnitude > 0.01f ? toSun.normalized : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            List<Vector3> ways = new List<Vector3>(8);
            Frithstone stone = Frithstone.FindFor(home, _settler.OwnerId);
            if (stone != null)
            {
                foreach (WatchPost post in WatchPost.PostsFor(stone, home))
                {
                    Vector3 toPost = post.Position - home;
                    toPost.y = 0f;
                    // Up to three watch posts lying within 90° of the sun direction are tried
                    // before the sun bearings themselves.
                    if (toPost.sqrMagnitude > 1f && Vector3.Angle(toPost, toSun) < 90f && ways.Count < 3)
                        ways.Add(toPost.normalized);
                }
            }
            // Five bearings are tried around the sun: straight on, then ±30° and ±60°.
            foreach (float turn in new[] { 0f, 30f, -30f, 60f, -60f })
                ways.Add(Quaternion.Euler(0f, turn, 0f) * toSun);
            foreach (Vector3 way in ways)
            {
                float reach = 0f;
                // The walk-out goes in 2m steps from 8m to 90m while still inside the settlement.
                // For example, inside to 36m and outside at 38m gives a reach of 36 and a spot at
                // 33m.
                for (float r = 8f; r <= 90f; r += 2f)
                {
                    if (!_settler.InSettlementArea(home + way * r))
                        break;
                    reach = r;
                }
                // Directions where the settlement ends within 10m are skipped.
                if (reach < 10f)
                    continue;
                Vector3 near = home + way * (reach - EdgeInset);
                // The projected point must be dry, inside the settlement, reachable from home
                // without water and within 4m of the wanted point.
                if (CivilPathPlanner.TryProjectWalkPoint(near, _settler.transform, out Vector3 walk, true)
                    && !WorkArea.Submerged(walk) && _settler.InSettlementArea(walk)
                    && !WaterBetween(home, walk) && Utils.DistanceXZ(walk, near) <= 4f)
                {
                    spot = walk;
                    outward = way;
                    return true;
                }
            }
            return false;
        }

        private void TickEvening(float now)
        {
            _settler.FaceTowards(_errandFace);
            Humanoid body = _settler._body;
            if (body != null && now >= _nextErrandLook && !_settler.Emotes.Live)
            {
                // Slow looks 5–9s apart, within ±25° of straight out and slightly up or down.
                _nextErrandLook = now + Random.Range(5f, 9f);
                Vector3 ahead = _errandFace - _settler.Position;
                ahead.y = 0f;
                if (ahead.sqrMagnitude > 0.01f)
                {
                    Vector3 look = Quaternion.Euler(0f, Random.Range(-25f, 25f), 0f) * ahead.normalized;
                    look.y = Random.Range(-0.05f, 0.15f);
                    body.SetLookDir(look.normalized, 1.2f);
                }
            }
            // One line is considered 6s after arrival, with a 25% chance.
            if (!_errandSaid && now - _errandArrivedAt > 6f)
            {
                _errandSaid = true;
                if (Random.value < EveningLineChance)
                    _settler.Emotes.SayOneOf("$inn_line_evening_", 3, 600f, 20f, null);
            }
        }

        // note the seat once per sitting, when the settler is actually on it
        private void CountTheSeat()
        {
            // The seat counts only once the settler is actually sitting in a chair.
            if (_seatCounted || !_settler.Meals._mealSitting || _settler.Meals._mealChair == null)
                return;
            _seatCounted = true;
            _settler.Quirks.NoteLeisureSit(_settler.Meals._mealChair);
        }

        private sealed class AnimalCensus
        {
            /// <summary>
            /// Starts at NegativeInfinity, so the first call for a home always counts the animals.
            /// </summary>
            internal float At = float.NegativeInfinity;
            internal readonly List<Character> Animals = new List<Character>();
        }

        private struct ErrandLease
        {
            /// <summary>
            /// A lease is a key string and an expiry time; OnErrand drops it once Time.time passes
            /// Until.
            /// </summary>
            internal string Key;
            internal float Until;
        }

        /// <summary>
        /// Values 7 to 10 are the errands; IsErrand and ErrandStatus branch on them.
        /// </summary>
        private enum Pastime
        {
            None = 0,
            Sitting = 1,
            Strolling = 2,
            Lingering = 3,
            Fireside = 4,
            Sheltering = 5,
            Grave = 6,
            LookBuilt = 7,
            Animals = 8,
            Evening = 9,
            Market = 10,
        }
    }
}
