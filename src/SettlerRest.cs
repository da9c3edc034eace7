/*
 * Manages a settler's bed in the networked world data: finding, claiming, keeping and releasing a
 * bed, walking to a standing point beside it, and holding the body on the sleep point until the
 * night is settled. A claim is written to the bed's ZDO in three ways: the owner slot set to
 * BedOwnerMarker with the settler's display name, a claim ZDOID, and a claim identity. The
 * settler's own ZDO remembers the bed's id, so EnsureBed can restore the link after a reload.
 * RestTick drives the approach and StartSleep, MaintainSleep keeps the body pinned, and
 * CompleteSleep or CreditNightSleep decides from persisted day stamps whether the night counted
 * before calling StopSleep. Searches and logs are throttled by Time.time deadlines kept in fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Holds one settler's bed link and sleep state; it is created with the owning
    /// SettlerController and reads that settler's Home, identity, ZDO and body throughout.
    /// </summary>
    internal sealed class SettlerRest
    {
        /// <summary>
        /// Written into a bed's owner slot to mark it as held by a settler rather than a player.
        /// Unowned counts it as free, so a settler-marked bed still passes the player-ownership
        /// test, and the claim identity or claim ZDOID then decides which settler has it.
        /// </summary>
        internal const long BedOwnerMarker = 424242L;
        /// <summary>
        /// Minimum world time, in milliseconds, that must pass between the day's first lie-down and
        /// CompleteSleep for the night to count; anything shorter is reported by LogLostNight.
        /// </summary>
        const long MinimumSleepMilliseconds = 60000L;

        /// <summary>
        /// Interaction distance passed to CanInteractFrom when testing whether the bed can be used
        /// from a standing point.
        /// </summary>
        const float BedReach = 2.4f;
        /// <summary>
        /// Gap added outside the bed's solid bounds when building the approach ring; RestTick also
        /// treats the settler as already at the access point within this distance.
        /// </summary>
        const float ArmsLength = 0.72f;
        readonly SettlerController _settler;
        Bed _bed;
        Transform _sleepPoint;
        /// <summary>
        /// Bed the cached _accessPoint was computed for; CachedPointStillGood rejects the cache
        /// once this differs from _bed.
        /// </summary>
        Bed _accessBed;
        /// <summary>
        /// Position the settler stood at when StartSleep ran; StopSleep uses it so the settler gets
        /// up on the side it got in from.
        /// </summary>
        Vector3? _gotInFrom;
        Vector3 _accessPoint;
        /// <summary>
        /// Bed position when the access point was computed; a move of more than 0.2 units
        /// invalidates the cached point.
        /// </summary>
        Vector3 _accessBedPosition;
        /// <summary>
        /// Set when the last full access search found no candidate; WaitForAnAccessPoint then
        /// reports the bed unreachable and sends the settler home instead of walking toward it.
        /// </summary>
        bool _accessImpossible;
        /// <summary>
        /// Time.time deadlines: next bed search (5 seconds apart), next access search (0.9 seconds
        /// apart), and end of the 8-second back-off after a blocked path.
        /// </summary>
        float _nextBedSearch, _nextAccessSearch, _unreachableUntil;
        /// <summary>
        /// Deadlines that throttle the three kinds of failure log to once every 30, 15 and 15
        /// seconds.
        /// </summary>
        float _nextBedFailureLog, _nextAccessFailureLog, _nextRestFailureLog;

        /// <summary>
        /// True between StartSleep and StopSleep; RestTick does nothing more while it is set.
        /// </summary>
        internal bool _sleeping;
        /// <summary>
        /// Pushed 3 seconds ahead on each RestTick and HoldMorningSleep call, so it lapses once
        /// those calls stop.
        /// </summary>
        internal float _sleepWantedUntil;
        /// <summary>
        /// Set by UseRestMovement; this class only sets it.
        /// </summary>
        internal bool _restMovement;

        /// <summary>
        /// Looser radius around Home within which a bed already marked for this settler, or named
        /// for it, is accepted even when it fails WithinReach.
        /// </summary>
        const float OwnBedReach = 150f;
        float _nextRefusedBedLog;

        /// <summary>
        /// Silent unless sleep started on this day with a stored start time. For example, a start
        /// 45000 ms ago logs "45.0s abed, short of 60s".
        /// </summary>
        void LogLostNight(ZDO zdo, bool startedToday, long startedAt)
        {
            if (!startedToday || startedAt <= 0) return;
            long seconds = SettlerController.WorldTimeMilliseconds - startedAt;
            Diagnostics.Log(
                $"Innangard[needs]: {_settler.PanelName} lost the night after " +
                $"{seconds / 1000f:0.0}s abed, short of {MinimumSleepMilliseconds / 1000L}s");
        }

        internal SettlerRest(SettlerController settler) { _settler = settler; }

        internal bool HasBed => _bed != null;
        internal Bed ClaimedBed => _bed;

        /// <summary>
        /// Falls back to 30 units when the config entry is not bound.
        /// </summary>
        internal static float SearchRadius =>
            InnConfig.BedSearchRadius != null ? InnConfig.BedSearchRadius.Value : 30f;

        bool WithinReach(Bed bed) => WithinReachOf(_settler, bed);

        /// <summary>
        /// Either test alone is enough: a bed 40 units from Home fails the default 30-unit radius
        /// but still qualifies when InSettlementArea accepts its position.
        /// </summary>
        internal static bool WithinReachOf(SettlerController settler, Bed bed) =>
            settler != null && bed != null &&
            (Vector3.Distance(bed.transform.position, settler.Home) <= SearchRadius ||
             settler.InSettlementArea(bed.transform.position));

        internal void UseRestMovement() => _restMovement = true;

        /// <summary>
        /// Returns whether the settler holds a bed after this call. It keeps the current bed while
        /// it is still marked by identity or ZDOID, sweeping other marked beds every 20 seconds.
        /// Otherwise it drops the link and, at most every 5 seconds, tries the saved bed id, then
        /// the nearest bed marked or named for it. If the saved bed is still marked but not loaded,
        /// it waits. Only then does it claim a fresh free bed and tell the owner.
        /// </summary>
        internal bool EnsureBed()
        {
            if (Alive(_bed) && MineByMark(_bed.m_nview.GetZDO()))
            {
                if (Time.time >= _nextDuplicateSweep)
                {
                    _nextDuplicateSweep = Time.time + 20f;
                    ReleaseOtherBeds(_bed);
                }
                return true;
            }
            // The linked bed exists but is no longer marked for this settler, so the remembered id
            // is cleared and the search timer reset; the fallback search then runs on this same
            // call.
            if (_bed != null && Alive(_bed))
            {
                Diagnostics.Log(
                    $"Innangard[bed]: {_settler.PanelName}'s bed was given to somebody else or released; looking for another");
                var memory = SettlerPersistence.Of(_settler._nview.GetZDO());
                memory.Bed = ZDOID.None;
                _nextBedSearch = 0f;
            }
            _bed = null;
            if (Time.time < _nextBedSearch) return false;
            _nextBedSearch = Time.time + 5f;

            var state = SettlerPersistence.Of(_settler._nview.GetZDO());
            ZDOID saved = state.Bed;
            // ResolveBed returns null when the saved bed's object is not loaded here or has no
            // Bed; TryTake fails on null and the search moves on.
            if (saved != ZDOID.None && ZNetScene.instance != null)
            {
                Bed bed = ResolveBed(saved);
                if (bed == null && Diagnostics.Enabled && Time.time >= _nextRefusedBedLog)
                {
                    _nextRefusedBedLog = Time.time + 30f;
                    Diagnostics.Log(
                        $"Innangard[bed]: {_settler.PanelName}'s saved bed {saved} is not loaded or no longer a bed");
                }
                if (TryTake(bed, byNameOnly: false)) { ReleaseOtherBeds(_bed); return true; }
            }

            Bed own = NearestOwnBed();
            if (own != null && TryTake(own, byNameOnly: false))
            {
                ReleaseOtherBeds(_bed); return true;
            }
            // The saved bed's ZDO still carries this settler's mark though its object is not
            // loaded, so claiming another bed would leave two reserved; the failure is logged
            // without telling the player, and the search is retried later.
            if (StillHoldsBed(saved))
            {
                NoteBedUnreachable("its bed is not loaded", tell: false);
                return false;
            }

            // A fresh claim is made only after every way of restoring an existing link has failed.
            Bed bed2 = FindClaimableBed(out float bestDistance);
            if (bed2 == null)
            {
                if (Time.time >= _nextBedFailureLog)
                {
                    _nextBedFailureLog = Time.time + 30f;
                    Diagnostics.Log(
                        $"Innangard[bed]: {_settler.PanelName} could not restore or " +
                        $"find a free bed; saved={saved}");
                }
                return false;
            }
            ClaimBed(bed2, bestDistance, "claimed a bed");
            ReleaseOtherBeds(_bed);
            FrithLore.TellOwner("inn_lore_mark", _settler.OwnerId);
            return true;
        }

        /// <summary>
        /// Prefers a sheltered bed over an unsheltered one at any distance, then the nearer.
        /// Example: with an unsheltered bed at 5 units and a sheltered one at 12, the sheltered one
        /// wins; a later unsheltered bed at 3 units is neither sheltered nor equally sheltered, so
        /// it loses. HasUsableApproach runs only for a bed that would otherwise replace the best.
        /// </summary>
        Bed FindClaimableBed(out float bestDistance)
        {
            Vector3 home = _settler.Home;
            Bed best = null;
            bool bestSheltered = false;
            bestDistance = float.MaxValue;
            foreach (var bed in SceneObjectCache.Get<Bed>(1.5f))
            {
                if (!Alive(bed) || !Claimable(bed) || !WithinReach(bed)) continue;
                float distance = Vector3.Distance(bed.transform.position, home);
                // Once a sheltered best exists, a bed no nearer cannot win, so its ZDO and shelter
                // checks are skipped.
                if (bestSheltered && distance >= bestDistance) continue;
                ZDO zdo = bed.m_nview.GetZDO();
                if (zdo == null || !Unowned(zdo) || !Unspoken(zdo)) continue;
                bool sheltered = SettlerLodging.Sheltered(bed);
                bool closer = best == null || (sheltered && !bestSheltered) ||
                              (sheltered == bestSheltered && distance < bestDistance);
                if (!closer || !HasUsableApproach(bed)) continue;
                best = bed; bestSheltered = sheltered; bestDistance = distance;
            }
            return best;
        }

        /// <summary>
        /// Only active, player-placed pieces count; beds under a Ship or Vagon are excluded.
        /// </summary>
        internal static bool Claimable(Bed bed)
        {
            if (bed == null || !bed.gameObject.activeInHierarchy) return false;
            if (bed.GetComponentInParent<Ship>() != null) return false;
            if (bed.GetComponentInParent<Vagon>() != null) return false;
            // The Piece is looked up on the bed itself first, then on its parents.
            Piece piece = bed.GetComponent<Piece>() ?? bed.GetComponentInParent<Piece>();
            return piece != null && piece.IsPlacedByPlayer();
        }

        /// <summary>
        /// True when no player holds the bed: the owner slot is empty or holds BedOwnerMarker.
        /// </summary>
        internal static bool Unowned(ZDO zdo)
        {
            long owner = zdo.GetLong(ZDOVars.s_owner, 0L);
            return owner == 0L || owner == BedOwnerMarker;
        }

        /// <summary>
        /// A claim identity, when present, decides alone. Without one, the claim ZDOID blocks the
        /// bed only when it names another settler that StillWalking reports as present.
        /// </summary>
        bool Unspoken(ZDO zdo)
        {
            string identity = SettlerPersistence.Of(zdo).ClaimIdentity;
            if (!string.IsNullOrEmpty(identity)) return identity == _settler.StableIdentity;
            ZDOID claimant = SettlerPersistence.Of(zdo).Claim;
            return claimant == ZDOID.None || claimant == _settler.MyZdoid ||
                   !StillWalking(claimant);
        }

        /// <summary>
        /// Logs at most once every 30 seconds, and only while diagnostics are enabled.
        /// </summary>
        void NoteRefusedBed(Bed bed, string why)
        {
            if (!Diagnostics.Enabled || Time.time < _nextRefusedBedLog) return;
            _nextRefusedBedLog = Time.time + 30f;
            Vector3 p = bed.transform.position;
            Diagnostics.Log($"Innangard[bed]: {_settler.PanelName} cannot take the bed at " +
                            $"{p.x:0},{p.y:0},{p.z:0} - {why} " +
                            $"({Vector3.Distance(p, _settler.Home):0}m from the Frithstone)");
        }

        /// <summary>
        /// Re-links a bed already associated with this settler. With byNameOnly it accepts only a
        /// bed whose owner slot holds the marker and whose owner name equals DisplayName exactly.
        /// Reach is WithinReach, or 150 units from Home when byName holds. A player-owned bed or a
        /// different claim identity refuses the bed.
        /// </summary>
        bool TryTake(Bed bed, bool byNameOnly)
        {
            if (!Alive(bed)) return false;
            ZDO zdo = bed.m_nview.GetZDO();
            bool settlersOwnBed =
                zdo.GetLong(ZDOVars.s_owner, 0L) == BedOwnerMarker &&
                string.Equals(zdo.GetString(ZDOVars.s_ownerName, string.Empty),
                              _settler.DisplayName, System.StringComparison.Ordinal);
            // byName is true whenever byNameOnly is false, so the 150-unit allowance then applies
            // to every bed offered.
            bool byName = !byNameOnly || settlersOwnBed;
            if (!WithinReach(bed) &&
                !(byName && Vector3.Distance(bed.transform.position, _settler.Home) <= OwnBedReach))
            {
                if (byName) NoteRefusedBed(bed, "out of reach");
                return false;
            }
            if (byNameOnly && !settlersOwnBed) return false;
            if (!Unowned(zdo))
            {
                NoteRefusedBed(bed, "owned by a player");
                return false;
            }
            bool markedForMe = true;
            string identity = SettlerPersistence.Of(zdo).ClaimIdentity;
            ZDOID claimant = SettlerPersistence.Of(zdo).Claim;
            // A stored identity settles the question: a match is taken, anything else is refused.
            if (!string.IsNullOrEmpty(identity))
            {
                markedForMe = identity == _settler.StableIdentity;
                if (!markedForMe)
                {
                    NoteRefusedBed(bed, "marked for another resident");
                    return false;
                }
            }
            else
            {
                // Without an identity, a bed not named for this settler is refused when it holds
                // the marker or any other ZDOID claim, even if that claimant is gone. A bed named
                // for it is refused only while another claimant is still present.
                bool legacy = byNameOnly || settlersOwnBed;
                if (!legacy && claimant != _settler.MyZdoid &&
                    (zdo.GetLong(ZDOVars.s_owner, 0L) != 0L ||
                     claimant != ZDOID.None))
                    return false;   // чужая — подождёт, пока её отпустят
                if (claimant != ZDOID.None && claimant != _settler.MyZdoid &&
                    StillWalking(claimant))
                    return false;
            }
            Mark(bed, zdo);
            Diagnostics.Log($"Innangard[bed]: {_settler.PanelName} restored bed link {zdo.m_uid}");
            return true;
        }

        /// <summary>
        /// Assignment by a player. It still refuses player-owned or unclaimable beds, returns true
        /// unchanged when this bed is already linked and marked, and otherwise forces ownership to
        /// override another settler's mark.
        /// </summary>
        internal bool AssignBed(Bed bed)
        {
            if (!Alive(bed) || !Claimable(bed)) return false;
            ZDO zdo = bed.m_nview.GetZDO();
            if (zdo == null || !Unowned(zdo)) return false;
            if (_bed == bed && OursByMark(zdo)) return true;

            // The previous bed is released before marking so the settler is never marked on both.
            ReleaseBed();
            Mark(bed, zdo, force: true);
            ReleaseOtherBeds(_bed);
            Diagnostics.Log(
                $"Innangard[bed]: {_settler.PanelName} was given the bed {zdo.m_uid} by a player");
            return true;
        }

        /// <summary>
        /// Marks the bed and logs the distance the caller measured.
        /// </summary>
        internal void ClaimBed(Bed bed, float distance, string action)
        {
            Mark(bed, bed.m_nview.GetZDO());
            Diagnostics.Navigation(
                $"Innangard[bed]: {_settler.PanelName} {action} at {distance:0.0}m");
        }

        /// <summary>
        /// Writes the claim ZDOID, identity, marker owner and display name on the bed, and the bed
        /// id on the settler's ZDO. It then clears the access cache and back-off so the next
        /// RestTick plans afresh. Nothing is written unless this peer owns the bed's view or
        /// obtains it; force claims ownership outright instead of going through Ownership.Take.
        /// </summary>
        void Mark(Bed bed, ZDO zdo, bool force = false)
        {
            if (!Own(bed, force)) return;
            SettlerPersistence sRef0 = SettlerPersistence.Of(zdo);
            sRef0.Claim = _settler.MyZdoid;
            sRef0 = SettlerPersistence.Of(zdo);
            sRef0.ClaimIdentity = _settler.StableIdentity;
            zdo.Set(ZDOVars.s_owner, BedOwnerMarker);
            zdo.Set(ZDOVars.s_ownerName, _settler.DisplayName);
            var memory = SettlerPersistence.Of(_settler._nview.GetZDO());
            memory.Bed = zdo.m_uid;
            _bed = bed;
            _accessBed = null;
            _unreachableUntil = 0f;
        }

        /// <summary>
        /// Refreshes the bed's owner name to the current DisplayName. When no bed is linked it
        /// falls back to the saved bed id, and it only writes while the bed is still marked for
        /// this settler.
        /// </summary>
        internal void UpdateClaimedBedName()
        {
            Bed bed = _bed ?? ResolveBed(SettlerPersistence.Of(_settler._nview.GetZDO()).Bed);
            if (!Alive(bed)) return;
            ZDO zdo = bed.m_nview.GetZDO();
            if (!OursByMark(zdo)) return;
            if (!Own(bed)) return;  // somebody else just stepped in, leave the name alone
            zdo.Set(ZDOVars.s_owner, BedOwnerMarker);
            zdo.Set(ZDOVars.s_ownerName, _settler.DisplayName);
        }

        /// <summary>
        /// True for a player-owned bed, a different claim identity, or a ZDOID claim by another
        /// settler still present; a null ZDO counts as nobody else's.
        /// </summary>
        bool SomebodyElses(ZDO zdo)
        {
            if (zdo == null) return false;
            if (!Unowned(zdo)) return true;
            string identity = SettlerPersistence.Of(zdo).ClaimIdentity;
            if (!string.IsNullOrEmpty(identity))
                return identity != _settler.StableIdentity;
            ZDOID claimant = SettlerPersistence.Of(zdo).Claim;
            return claimant != ZDOID.None && claimant != _settler.MyZdoid &&
                   StillWalking(claimant);
        }

        /// <summary>
        /// Identity first; with no identity, only an exact claim ZDOID match counts. The owner name
        /// is not consulted.
        /// </summary>
        bool OursByMark(ZDO zdo)
        {
            string identity = SettlerPersistence.Of(zdo).ClaimIdentity;
            if (!string.IsNullOrEmpty(identity))
                return identity == _settler.StableIdentity;
            return SettlerPersistence.Of(zdo).Claim == _settler.MyZdoid;
        }

        /// <summary>
        /// Drops the link from memory and from the settler's ZDO but leaves the marks on the bed,
        /// so the bed stays reserved and NearestOwnBed can find it again.
        /// </summary>
        internal void ForgetBedKeepMark()
        {
            _bed = null; _accessBed = null;
            var state = SettlerPersistence.Of(_settler._nview.GetZDO());
            state.Bed = ZDOID.None;
        }

        /// <summary>
        /// Clears the saved link first, then the bed's marks: through its loaded object when
        /// possible, otherwise through ReleaseRecord on the bare ZDO. Marks are cleared only while
        /// they are still this settler's, so a bed since given to someone else is left alone.
        /// </summary>
        internal void ReleaseBed()
        {
            _bed = null;
            _accessBed = null;
            ZDO zdo = _settler._nview.GetZDO();
            var state = SettlerPersistence.Of(zdo);
            ZDOID saved = state.Bed;
            var persistent = SettlerPersistence.Of(zdo);
            persistent.Bed = ZDOID.None;

            Bed bed = ResolveBed(saved);
            if (!Alive(bed))
            {
                ReleaseRecord(saved, _settler.StableIdentity, _settler.MyZdoid);
                return;
            }
            Own(bed, force: true);
            ZDO bedZdo = bed.m_nview.GetZDO();
            if (!OursByMark(bedZdo)) return;
            ClearMarks(bedZdo);
        }

        bool MineByMark(ZDO zdo) => MarkedFor(zdo, _settler.StableIdentity, _settler.MyZdoid, null);
        bool MineByMarkOrName(ZDO zdo) =>
            MarkedFor(zdo, _settler.StableIdentity, _settler.MyZdoid, _settler.DisplayName);

        /// <summary>
        /// Identity takes precedence: when the bed has one, only an equal non-empty identity
        /// matches. Otherwise a matching non-None ZDOID matches, and finally, when a name is
        /// passed, the marker owner with an exactly equal owner name. A bed with no identity or
        /// claim, the marker and this settler's name fails MineByMark but passes MineByMarkOrName.
        /// </summary>
        static bool MarkedFor(ZDO zdo, string identity, ZDOID settlerId, string name)
        {
            if (zdo == null) return false;
            string claimant = SettlerPersistence.Of(zdo).ClaimIdentity;
            if (!string.IsNullOrEmpty(claimant))
                return !string.IsNullOrEmpty(identity) && claimant == identity;
            if (settlerId != ZDOID.None &&
                SettlerPersistence.Of(zdo).Claim == settlerId) return true;
            return !string.IsNullOrEmpty(name) &&
                   zdo.GetLong(ZDOVars.s_owner, 0L) == BedOwnerMarker &&
                   string.Equals(zdo.GetString(ZDOVars.s_ownerName, string.Empty), name,
                                 System.StringComparison.Ordinal);
        }

        /// <summary>
        /// Callers in this class take ownership of the bed first.
        /// </summary>
        static void ClearMarks(ZDO zdo)
        {
            SettlerPersistence sRef1 = SettlerPersistence.Of(zdo);
            sRef1.Claim = ZDOID.None;
            sRef1 = SettlerPersistence.Of(zdo);
            sRef1.ClaimIdentity = string.Empty;
            // A player's own claim on the bed stays.
            if (!Unowned(zdo)) return;
            zdo.Set(ZDOVars.s_owner, 0L);
            zdo.Set(ZDOVars.s_ownerName, string.Empty);
        }

        /// <summary>
        /// Among loaded beds marked or named for this settler, returns the one nearest Home that is
        /// within normal reach or 150 units.
        /// </summary>
        Bed NearestOwnBed()
        {
            Bed best = null;
            float bestDistance = float.MaxValue;
            foreach (var bed in SceneObjectCache.Get<Bed>(1.5f))
                if (Alive(bed) && MineByMarkOrName(bed.m_nview.GetZDO()))
                {
                    float d = Vector3.Distance(bed.transform.position, _settler.Home);
                    if (d < bestDistance && (WithinReach(bed) || d <= OwnBedReach))
                    { best = bed; bestDistance = d; }
                }
            return best;
        }

        /// <summary>
        /// Next time EnsureBed may sweep for other beds still marked for this settler.
        /// </summary>
        float _nextDuplicateSweep;

        /// <summary>
        /// Map pin for the unreachable bed; removed and replaced on each new report.
        /// </summary>
        Minimap.PinData _unreachablePin;

        /// <summary>
        /// Last good access point, kept for KeepLastAccessPointFor seconds so WaitForAnAccessPoint
        /// can keep heading there during a throttled search.
        /// </summary>
        Vector3 _lastAccessPoint;
        const float KeepLastAccessPointFor = 20f;

        float _nextOnBedCheck;

        /// <summary>
        /// Day of the last unreachable report. It starts at -1 so the first report goes through on
        /// any day, including the 0 used when EnvMan is missing.
        /// </summary>
        long _toldUnreachableDay = -1;
        /// <summary>
        /// Starting far in the past keeps the 20-second window expired until a point is found.
        /// </summary>
        float _lastAccessPointAt = -1000f;
        /// <summary>
        /// -1 means the settler is not currently standing on a bed.
        /// </summary>
        float _onBedSince = -1f;

        /// <summary>
        /// Clears this settler's identity or ZDOID marks from every loaded bed except keep, forcing
        /// ownership of each; beds it cannot own are skipped. Name-only matches are left, since
        /// MineByMark passes no name.
        /// </summary>
        void ReleaseOtherBeds(Bed keep)
        {
            if (keep == null) return;   // не за что цепляться
            foreach (var bed in SceneObjectCache.Get<Bed>(1.5f))
            {
                if (bed == keep || !Alive(bed)) continue;
                ZDO zdo = bed.m_nview.GetZDO();
                if (zdo == null || !MineByMark(zdo) || !Own(bed, force: true)) continue;
                ClearMarks(zdo);
                Diagnostics.Log(
                    $"Innangard[bed]: {_settler.PanelName} let go of a second bed at " +
                    $"{bed.transform.position.x:0},{bed.transform.position.y:0},{bed.transform.position.z:0}");
            }
        }

        /// <summary>
        /// Reads the ZDO through ZDOMan, so it sees the mark even when the bed object is not
        /// loaded.
        /// </summary>
        bool StillHoldsBed(ZDOID saved)
        {
            if (saved == ZDOID.None || ZDOMan.instance == null) return false;
            return MineByMark(ZDOMan.instance.GetZDO(saved));
        }

        /// <summary>
        /// Reports at most once per game day. It always logs; when tell is set and the local player
        /// owns the settler, it also shows a message with name and role and re-pins the bed on the
        /// map. The day is recorded even when tell is false, so a quiet report suppresses a told
        /// one the same day.
        /// </summary>
        void NoteBedUnreachable(string why, bool tell = true)
        {
            long day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0L;
            if (day == _toldUnreachableDay) return;
            _toldUnreachableDay = day;
            Diagnostics.Log($"Innangard[bed]: {_settler.PanelName} cannot reach its bed - {why}");
            Player player = Player.GetPlayer(_settler.OwnerId);
            if (!tell || player == null || player != Player.m_localPlayer) return;
            string who = _settler.DisplayName + " (" +
                         Localization.instance.Localize(SettlerController.RoleLabel(_settler.CurrentRole)) + ")";
            player.Message(MessageHud.MessageType.TopLeft,
                           Localization.instance.Localize("$inn_bed_unreachable").Replace("{0}", who));
            if (_bed != null && Minimap.instance != null)
            {
                if (_unreachablePin != null) Minimap.instance.RemovePin(_unreachablePin);
                _unreachablePin = Minimap.instance.AddPin(_bed.transform.position,
                    Minimap.PinType.Bed, who, false, false);
            }
        }

        /// <summary>
        /// Clears marks on a bed that is not loaded, only when they match the given identity or
        /// ZDOID. ZDO ownership is taken only when nobody holds it; if another peer holds it,
        /// nothing changes.
        /// </summary>
        internal static void ReleaseRecord(ZDOID bedId, string identity, ZDOID settlerId)
        {
            if (bedId == ZDOID.None || ZDOMan.instance == null) return;
            ZDO zdo = ZDOMan.instance.GetZDO(bedId);
            if (zdo == null || !MarkedFor(zdo, identity, settlerId, null)) return;
            if (!zdo.IsOwner())
            {
                if (zdo.GetOwner() != 0L) return;
                zdo.SetOwner(ZDOMan.GetSessionID());
            }
            ClearMarks(zdo);
            Diagnostics.Log($"Innangard[bed]: released the unloaded bed {bedId}");
        }

        /// <summary>
        /// Frees any settler-held bed on a player's request and returns the former owner name in
        /// sleeper. It fails, with sleeper empty, when the owner slot lacks the marker or ownership
        /// cannot be obtained.
        /// </summary>
        internal static bool ReleaseByPlayer(Bed bed, out string sleeper)
        {
            sleeper = string.Empty;
            if (!Alive(bed)) return false;
            ZDO zdo = bed.m_nview.GetZDO();
            if (zdo == null || zdo.GetLong(ZDOVars.s_owner, 0L) != BedOwnerMarker ||
                !Own(bed, force: true)) return false;
            sleeper = zdo.GetString(ZDOVars.s_ownerName, string.Empty);
            ClearMarks(zdo);
            return true;
        }

        /// <summary>
        /// Checks only the owner slot for the marker, not which settler holds it.
        /// </summary>
        internal static bool HeldByResident(Bed bed)
        {
            ZDO zdo = bed != null && bed.m_nview != null && bed.m_nview.IsValid()
                ? bed.m_nview.GetZDO() : null;
            return zdo != null && zdo.GetLong(ZDOVars.s_owner, 0L) == BedOwnerMarker;
        }

        /// <summary>
        /// Looks for the Bed on the instance first, then on any child, inactive ones included.
        /// </summary>
        internal static Bed ResolveBed(ZDOID id)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject instance = ZNetScene.instance.FindInstance(id);
            return instance == null ? null
                : instance.GetComponent<Bed>() ?? instance.GetComponentInChildren<Bed>(true);
        }

        /// <summary>
        /// A claimant counts only while its object is loaded with a valid, non-respawning
        /// SettlerController; an unloaded claimant counts as gone, which lets others take its bed.
        /// </summary>
        static bool StillWalking(ZDOID claimant)
        {
            if (claimant == ZDOID.None || ZNetScene.instance == null) return false;
            GameObject instance = ZNetScene.instance.FindInstance(claimant);
            if (instance == null) return false;
            var other = instance.GetComponent<SettlerController>() ??
                        instance.GetComponentInChildren<SettlerController>(true);
            return other != null && other.IsValidSettler && !other.IsRespawning;
        }

        static bool Alive(Bed bed) =>
            bed != null && bed.m_nview != null && bed.m_nview.IsValid();

        /// <summary>
        /// Returns true when this peer already owns the view. With force it claims ownership and
        /// reports whether that took effect; otherwise Ownership.Take decides.
        /// </summary>
        static bool Own(Bed bed, bool force = false)
        {
            if (bed.m_nview.IsOwner()) return true;
            if (force)
            {
                bed.m_nview.ClaimOwnership();
                return bed.m_nview.IsOwner();
            }
            return Ownership.Take(bed.m_nview);
        }

        /// <summary>
        /// Returns a standing point from which the claimed bed can be used. A still-valid cached
        /// point is reused. Otherwise, at most every 0.9 seconds, the 16 ring points are projected
        /// to walkable ground and filtered by PostAllowed and reach. Each is scored as horizontal
        /// distance from the settler plus 0.15 times distance to the sleep spot: a point 4 away and
        /// 2 from the spot scores 4.3, one 3 away and 6 from it scores 3.9 and wins.
        /// </summary>
        bool TryGetAccessPoint(out Vector3 accessPoint)
        {
            accessPoint = default;
            if (_bed == null) return false;
            if (CachedPointStillGood()) { accessPoint = _accessPoint; _accessImpossible = false; _lastAccessPoint = _accessPoint; _lastAccessPointAt = Time.time; return true; }

            // The cache is invalid; clearing it forces a full search once the throttle allows.
            _accessBed = null;
            // A throttled call returns false without touching _accessImpossible, so
            // WaitForAnAccessPoint keeps walking.
            if (Time.time < _nextAccessSearch) return false;
            _nextAccessSearch = Time.time + 0.9f;

            Vector3 best = default;
            float bestScore = float.MaxValue;
            int candidates = 0;
            foreach (Vector3 offset in ApproachRing(_bed))
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(offset, _settler.transform,
                        out Vector3 point))
                    continue;
                if (!_settler.PostAllowed(point, _bed.transform.position)) continue;
                if (!CanReachBedFrom(point)) continue;
                candidates++;
                float score = Utils.DistanceXZ(_settler.transform.position, point) +
                              Vector3.Distance(point, SleepSpot(_bed)) * 0.15f;
                if (score < bestScore) { best = point; bestScore = score; }
            }
            if (candidates == 0)
            {
                _accessImpossible = true;
                if (Time.time >= _nextAccessFailureLog)
                {
                    _nextAccessFailureLog = Time.time + 15f;
                    Diagnostics.Navigation(
                        $"Innangard[bed]: {_settler.PanelName} found no safe standing point beside the assigned bed");
                }
                return false;
            }
            _accessBed = _bed; _accessBedPosition = _bed.transform.position;
            _accessPoint = best; accessPoint = best;
            _lastAccessPoint = best; _lastAccessPointAt = Time.time;
            _accessImpossible = false;
            Diagnostics.Navigation(
                $"Innangard[bed]: {_settler.PanelName} selected a safe bed access " +
                $"point ({candidates} candidate(s), {bestScore:0.0} score)");
            return true;
        }

        /// <summary>
        /// Valid while the bed is the same and has moved no more than 0.2 units, the point still
        /// reaches the bed, and re-projecting it lands within 0.35 units horizontally. It reads
        /// _bed, so callers check it for null first.
        /// </summary>
        bool CachedPointStillGood() =>
            _accessBed == _bed &&
            Vector3.Distance(_accessBedPosition, _bed.transform.position) <= 0.2f &&
            CanReachBedFrom(_accessPoint) &&
            CivilPathPlanner.TryProjectWalkPoint(_accessPoint, _settler.transform, out Vector3 same) &&
            Utils.DistanceXZ(same, _accessPoint) <= 0.35f;

        /// <summary>
        /// The same filter TryGetAccessPoint applies, for any bed, stopping at the first usable
        /// point without scoring or caching.
        /// </summary>
        bool HasUsableApproach(Bed bed)
        {
            foreach (Vector3 offset in ApproachRing(bed))
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(offset, _settler.transform, out Vector3 point))
                    continue;
                if (_settler.PostAllowed(point, bed.transform.position) &&
                    _settler.CanInteractFrom(point, bed.gameObject, BedReach))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds 16 points at 22.5-degree steps. Each lies where the ray from the bounds centre
        /// leaves the box footprint, plus ArmsLength. With extents x 0.9 and z 1.1, the 0-degree
        /// point is 1.82 units along +z and the 90-degree point 1.62 along +x. Height is set to the
        /// bed's y; callers project it to the ground.
        /// </summary>
        static List<Vector3> ApproachRing(Bed bed)
        {
            Bounds bounds = Solid(bed);
            var points = new List<Vector3>(16);
            for (int i = 0; i < 16; i++)
            {
                float angle = i * (360f / 16) * Mathf.Deg2Rad;
                var direction = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                // The guard keeps axis-aligned directions from dividing by a near-zero component.
                float sideX = Mathf.Abs(direction.x) > 0.001f
                    ? bounds.extents.x / Mathf.Abs(direction.x) : float.MaxValue;
                float sideZ = Mathf.Abs(direction.z) > 0.001f
                    ? bounds.extents.z / Mathf.Abs(direction.z) : float.MaxValue;
                Vector3 point = bounds.center + direction * (Mathf.Min(sideX, sideZ) + ArmsLength);
                point.y = bed.transform.position.y;
                points.Add(point);
            }
            return points;
        }

        /// <summary>
        /// Union of the bed's enabled, non-trigger colliders, inactive children included; with none
        /// it falls back to a 1.8 by 0.8 by 2.2 box at the bed's position.
        /// </summary>
        static Bounds Solid(Bed bed)
        {
            Bounds bounds = new Bounds(bed.transform.position, new Vector3(1.8f, 0.8f, 2.2f));
            bool any = false;
            foreach (Collider collider in bed.GetComponentsInChildren<Collider>(true))
            {
                if (collider == null || !collider.enabled || collider.isTrigger) continue;
                if (any) bounds.Encapsulate(collider.bounds);
                else { bounds = collider.bounds; any = true; }
            }
            return bounds;
        }

        static Vector3 SleepSpot(Bed bed) =>
            bed.m_spawnPoint != null ? bed.m_spawnPoint.position : bed.transform.position;

        bool CanReachBedFrom(Vector3 standingPoint) =>
            _bed != null && _settler.CanInteractFrom(standingPoint, _bed.gameObject, BedReach);

        /// <summary>
        /// Called each tick while the settler should sleep. With no sleep point it goes home. When
        /// the bed is usable from where it stands it sleeps at once; during the back-off it goes
        /// home. Otherwise it finds an access point and walks there until within ArmsLength and
        /// 1.14 units of height, then sleeps.
        /// </summary>
        internal void RestTick()
        {
            UseRestMovement();
            _sleepWantedUntil = Time.time + 3f;
            _settler.SetStatus("$inn_doing_asleep");
            if (_sleeping) return;

            Transform point = _bed != null ? _bed.m_spawnPoint : null;
            if (point == null)
            {
                if (Time.time >= _nextRestFailureLog)
                {
                    _nextRestFailureLog = Time.time + 15f;
                    Diagnostics.Navigation(
                        $"Innangard[bed]: {_settler.PanelName} has no bed sleep point " +
                        $"(bed claimed={_bed != null}); cannot sleep");
                }
                _settler.ReturnHomeIfIdle();
                return;
            }

            if (CanReachBedFrom(_settler.transform.position))
            {
                StartSleep(point);
                return;
            }
            if (Time.time < _unreachableUntil) { _settler.ReturnHomeIfIdle(); return; }
            if (!TryGetAccessPoint(out Vector3 site))
            {
                WaitForAnAccessPoint();
                return;
            }

            if (_settler.DistanceTo(site) > ArmsLength ||
                Mathf.Abs(_settler.transform.position.y - site.y) > 1.14f)
            {
                WalkToAccessPoint(site);
                return;
            }
            StartSleep(point);
        }

        /// <summary>
        /// When the last full search found nothing, reports the bed unreachable and goes home.
        /// Otherwise it keeps moving, with a 1.5-unit stop distance, toward the last access point
        /// if one was found in the past 20 seconds, else toward the bed itself.
        /// </summary>
        void WaitForAnAccessPoint()
        {
            if (_accessImpossible)
            {
                NoteBedUnreachable("there is nowhere to stand beside it");
                _settler.ReturnHomeIfIdle();
                return;
            }
            Vector3 go = Time.time - _lastAccessPointAt < KeepLastAccessPointFor
                ? _lastAccessPoint : _bed.transform.position;
            _settler.GoTo(go, 1.5f, false, SettlerWork.TargetKind.Bed);
            if (Time.time >= _nextRestFailureLog)
            {
                _nextRestFailureLog = Time.time + 15f;
                Diagnostics.Navigation(
                    $"Innangard[bed]: {_settler.PanelName} waiting on a bed access " +
                    $"point; walking to the bed ({_settler.DistanceTo(_bed.transform.position):0.0}m)");
            }
        }

        /// <summary>
        /// When pathing reports the way blocked, it drops the cache, reports, and starts an
        /// 8-second back-off during which RestTick sends the settler home.
        /// </summary>
        void WalkToAccessPoint(Vector3 accessPoint)
        {
            _settler.GoTo(accessPoint, 0.5f, false, SettlerWork.TargetKind.Bed);
            if (!_settler._ai.PathBlocked) return;

            if (Time.time >= _nextRestFailureLog)
            {
                _nextRestFailureLog = Time.time + 15f;
                Diagnostics.Navigation(
                    $"Innangard[bed]: {_settler.PanelName} cannot reach its bed " +
                    $"access point ({_settler.DistanceTo(accessPoint):0.0}m away); retrying in 8s");
            }
            _accessBed = null;
            NoteBedUnreachable("the way to it is blocked");
            _unreachableUntil = Time.time + 8f;
            _settler.ReturnHomeIfIdle();
        }

        /// <summary>
        /// Clears the back-off, leaves social rest and any meal seat, stamps the start, and records
        /// where the settler stood before holding it. Gravity is turned off so the body stays on
        /// the sleep point that MaintainSleep keeps re-applying.
        /// </summary>
        internal void StartSleep(Transform point)
        {
            _unreachableUntil = 0f;
            _settler.Company.StopSocialRest();
            _settler.Meals.ReleaseMealSeat();
            MarkSleepStarted();
            _sleeping = true;
            _sleepPoint = point;
            _gotInFrom = _settler.transform.position;
            _settler.Hold();
            if (Body.m_body != null) Body.m_body.useGravity = false;
            Place(point.position, point.rotation);
            Body.m_zanim.SetBool("attach_bed", true);
            Diagnostics.Navigation(
                $"Innangard[bed]: {_settler.PanelName} reached the bed and went to sleep");
        }

        /// <summary>
        /// Animation and gravity are restored even when not flagged asleep, so a half-set state is
        /// undone; only the repositioning depends on _sleeping.
        /// </summary>
        internal void StopSleep()
        {
            if (_settler._body != null && Body.m_zanim != null)
                Body.m_zanim.SetBool("attach_bed", false);
            if (_settler._body != null && Body.m_body != null && !Body.m_body.useGravity)
                Body.m_body.useGravity = true;
            if (!_sleeping) return;
            _sleeping = false;
            _sleepPoint = null;
            // Встаёт с той стороны, с которой лёг, а не дыбом перед лавкой.
            Vector3 up = _settler.transform.position + Vector3.up * 0.3f;
            if (_gotInFrom.HasValue && Utils.DistanceXZ(_gotInFrom.Value, up) <= 3.5f &&
                Mathf.Abs(_gotInFrom.Value.y - up.y) <= 2f)
                up = _gotInFrom.Value + Vector3.up * 0.05f;
            _gotInFrom = null;
            _settler.transform.position = up;
            if (Body.m_body != null)
            {
                Body.m_body.position = up;
                Still();
            }
            Diagnostics.Log($"Innangard[bed]: {_settler.PanelName} woke up");
        }

        /// <summary>
        /// Shared buffer for the overlap query; hits beyond 16 are not seen.
        /// </summary>
        static readonly Collider[] BedProbe = new Collider[16];

        /// <summary>
        /// Every 1.5 seconds checks whether the settler's feet are on top of a bed collider, within
        /// 0.15 of its top. The first sighting starts a timer; after 4 seconds on a bed it is moved
        /// to the first ring point that projects within 1.2 units of the bed's height and not onto
        /// furniture. With no such point the next check waits 10 seconds.
        /// </summary>
        internal void StepOffABedStoodOn()
        {
            if (Time.time < _nextOnBedCheck || _settler._body == null || Body.m_body == null)
                return;
            _nextOnBedCheck = Time.time + 1.5f;
            Vector3 at = _settler.transform.position;
            Bed stoodOn = null;
            int n = Physics.OverlapSphereNonAlloc(at + Vector3.up * 0.3f, 0.55f, BedProbe,
                                                  CivilPathPlanner.ObstacleMask,
                                                  QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n && stoodOn == null; i++)
            {
                Collider c = BedProbe[i];
                if (c == null || at.y < c.bounds.max.y - 0.15f) continue;
                stoodOn = c.GetComponentInParent<Bed>();
            }
            if (stoodOn == null) { _onBedSince = -1; return; }
            if (_onBedSince < 0) { _onBedSince = Time.time; return; }
            if (Time.time - _onBedSince < 4f) return;

            foreach (Vector3 offset in ApproachRing(stoodOn))
            {
                if (!CivilPathPlanner.TryProjectWalkPoint(offset, _settler.transform,
                        out Vector3 point)) continue;
                if (Mathf.Abs(point.y - stoodOn.transform.position.y) > 1.2f) continue;
                if (CivilPathPlanner.StandsOnFurniture(point, out _)) continue;
                Vector3 put = point + Vector3.up * 0.05f;
                _settler.transform.position = put;
                Body.m_body.position = put;
                Still();
                _onBedSince = -1f;
                Diagnostics.Log(
                    $"Innangard[bed]: {_settler.PanelName} was standing on a bed with " +
                    $"nowhere to go from it; put down beside it");
                return;
            }
            _nextOnBedCheck = Time.time + 10f;
        }

        /// <summary>
        /// Per tick while asleep. Unity treats a destroyed Transform as null, so losing the sleep
        /// point wakes the settler; gravity is kept off and the pose re-applied each call.
        /// </summary>
        internal void MaintainSleep()
        {
            if (_sleepPoint == null) { StopSleep(); return; }
            if (Body.m_body != null && Body.m_body.useGravity) Body.m_body.useGravity = false;
            Place(_sleepPoint.position, _sleepPoint.rotation);
        }

        void Place(Vector3 position, Quaternion rotation)
        {
            _settler.transform.position = position;
            _settler.transform.rotation = rotation;
            Still();
        }

        /// <summary>
        /// Velocity is zeroed only on a non-kinematic body.
        /// </summary>
        void Still()
        {
            if (!Body.m_body.isKinematic) Body.m_body.linearVelocity = Vector3.zero;
        }

        Character Body => _settler._body;

        /// <summary>
        /// Records the start only once per routine day, so getting back into bed later the same day
        /// keeps the first start time.
        /// </summary>
        internal void MarkSleepStarted()
        {
            int today = _settler.RoutineDay();
            ZDO zdo = _settler._nview.GetZDO();
            var memory = SettlerPersistence.Of(zdo);
            if (memory.SleepStartedDay == today) return;
            memory.SleepStartedDay = today;
            memory.SleepStartedAt = SettlerController.WorldTimeMilliseconds;
        }

        /// <summary>
        /// Keeps the settler still with the asleep status and renews the 3-second window without
        /// touching the bed.
        /// </summary>
        internal void HoldMorningSleep()
        {
            _sleepWantedUntil = Time.time + 3f;
            _settler.Hold();
            _settler.SetStatus("$inn_doing_asleep");
        }

        /// <summary>
        /// Settles the night once per day. A credited night only heals, in the morning, if not yet
        /// healed; a missed night only wakes. Otherwise sleep started that day with at least 60000
        /// ms elapsed is credited. Example: started at 100000, now 130000, so 30000 falls short; in
        /// the morning with NightLivedDay equal to day, the night is marked missed. StopSleep runs
        /// on every path.
        /// </summary>
        internal void CompleteSleep(int day, bool morning)
        {
            ZDO zdo = _settler._nview.GetZDO();
            bool wasInBed = _sleeping;
            var memory = SettlerPersistence.Of(zdo);
            if (memory.SleptDay == day)
            {
                if (morning && memory.HealedDay != day)
                {
                    Heal(zdo, day);
                }
                StopSleep();
                return;
            }

            if (memory.SleepMissedDay == day)
            {
                StopSleep();
                return;
            }

            memory = SettlerPersistence.Of(zdo);
            bool startedToday = memory.SleepStartedDay == day;
            memory = SettlerPersistence.Of(zdo);
            long startedAt = memory.SleepStartedAt;
            if (startedToday && startedAt > 0 &&
                SettlerController.WorldTimeMilliseconds - startedAt >= MinimumSleepMilliseconds)
            {
                memory = SettlerPersistence.Of(zdo);
                memory.SleptDay = day;
                if (morning)
                {
                    Heal(zdo, day);
                    _settler.SayMoment("woke_well");
                    if (wasInBed && SettlerSimulation.Watched(_settler))
                    {
                        _settler.Emotes.RequestPause(2.8f);
                        _settler.Emotes.PlayWhenFree(Emotes.Stretch,
                            Random.Range(0.35f, 0.9f), 5f, 2.6f);
                    }
                }
                Diagnostics.Log(
                    $"Innangard[needs]: {_settler.PanelName} completed sleep and recovered health");
            }
            else if (morning && memory.NightLivedDay == day)
            {
                LogLostNight(zdo, startedToday, startedAt);
                memory = SettlerPersistence.Of(zdo);
                memory.SleepMissedDay = day;
                _settler.SayMoment("woke_badly");
                if (wasInBed && SettlerSimulation.Watched(_settler))
                {
                    _settler.Emotes.RequestPause(BedReach);
                    _settler.Emotes.PlayWhenFree(Emotes.Yawn,
                        Random.Range(0.35f, 0.9f), 5f, 2.2f);
                }
            }
            StopSleep();
        }

        /// <summary>
        /// Restores full health and stamps HealedDay so CompleteSleep does not heal again that day.
        /// </summary>
        void Heal(ZDO zdo, int day)
        {
            _settler._body.SetHealth(_settler._body.GetMaxHealth());
            var memory = SettlerPersistence.Of(zdo);
            memory.HealedDay = day;
            _settler.SetStatus("$inn_doing_woke_rested");
        }

        /// <summary>
        /// Credits a skipped night on the owning peer for a live, non-follower settler.
        /// NightSkippedDay is always stamped; when beds are required, a bedless settler gets
        /// nothing more. Otherwise the night is credited and health restored once per day, then the
        /// settler is woken.
        /// </summary>
        internal void CreditNightSleep(int today)
        {
            if (!_settler.Valid || !_settler._nview.IsOwner() || _settler.IsRespawning ||
                _settler.Role == SettlerRole.Follower || EnvMan.instance == null)
                return;
            ZDO zdo = _settler._nview.GetZDO();
            SettlerPersistence memory = SettlerPersistence.Of(zdo);
            memory.NightSkippedDay = today;
            if (InnConfig.RequireBed.Value && !HasBed) return;

            memory = SettlerPersistence.Of(zdo);
            if (memory.SleptDay != today)
            {
                memory = SettlerPersistence.Of(zdo);
                memory.SleptDay = today;
                memory = SettlerPersistence.Of(zdo);
                memory.HealedDay = today;
                if (_settler._body != null)
                    _settler._body.SetHealth(_settler._body.GetMaxHealth());
                Diagnostics.Log(
                    $"Innangard[needs]: {_settler.PanelName} passed the skipped night in its bed");
            }
            StopSleep();
        }
    }
}
