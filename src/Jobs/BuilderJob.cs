using System.Collections.Generic;
using Innangard.Blueprints;
using UnityEngine;

namespace Innangard.Jobs
{
    /// <summary>
    /// Raises construction plans. A build site is a plan staked out in the
    /// world (see <see cref="SiteStake"/>). The builder claims it, or helps on
    /// one already claimed, and works out which of its pieces can be held up
    /// right now. It then takes the materials from storage and puts the pieces
    /// up one at a time with a hammer. Between plans it mends damaged buildings.
    /// </summary>
    internal sealed class BuilderJob : ISettlerJob
    {
        internal const float SiteRange = 64f;
        private const float BuildReach = 5f;
        private const float GiveUpAfter = 12f;
        private const float ClaimSeconds = 30f;
        private const float ScanInterval = 2f;
        private const float LeastSwingSeconds = 1.15f;
        private const float BlockedSiteReview = 20f;

        private SiteStake _site;
        private ZNetView _claimed;
        private PlanPiece _piece;
        private Container _source;
        private float _nextScan;
        private string _lastComplaint;
        private float _swingUntil;
        private PlanPiece _swinging;
        private float _nextSwing;
        private float _reachingSince;
        private float _nextEmptyReport;
        // Working on a site another builder has claimed.
        private bool _helping;
        private float _reviewBlockedAt;
        private float _mendGiveUpUntil;
        private WearNTear _mending;
        private float _mendSwingUntil;
        private float _nextMendScan;
        private float _mendReadyAt;
        private float _mendReachingSince;
        private float _stockReachingSince;
        private string _shortOf;

        public SettlerRole Role => SettlerRole.Builder;

        private static void IdleHere(SettlerController s) => s.Leisure.PassTheTime("$inn_status_build_none");

        // Counts the changes SomethingChangedAt has heard of; a builder that has not yet seen the
        // latest one looks again at the pieces it set aside.
        private static int _changes;
        private int _changesSeen;

        /// <summary>
        /// Pieces were placed, lost or removed at a point. Blocked sites within SiteRange of it are
        /// opened again, and every builder drops the pieces it set aside as out of reach or waiting
        /// on a station, since what was missing may be there now.
        /// </summary>
        internal static void SomethingChangedAt(Vector3 where)
        {
            _changes++;
            foreach (SiteStake stake in SiteStake.Instances)
            {
                if (stake == null || !stake.Valid || stake.State != SiteStake.StateBlocked
                    || Vector3.Distance(stake.transform.position, where) > SiteRange) continue;
                stake.State = SiteStake.StateActive;
                stake.Reason = string.Empty;
            }
        }

        /// <summary>
        /// Never work in the water. A builder that is swimming or wading drops
        /// what it was after and heads for dry ground before anything else.
        /// </summary>
        private bool GetOutOfTheWater(SettlerController s)
        {
            if (!s.Swimming && !s.Wading)
            {
                return false;
            }
            if (_mending != null)
            {
                // Close to the piece being mended: leave it to the player.
                // Otherwise only set it aside for a while.
                if (s.DistanceTo(_mending.transform.position) <= 4.2f)
                {
                    StructureRepair.LeaveToThePlayer(_mending.gameObject);
                }
                else
                {
                    StructureRepair.SetAside(_mending.gameObject, 60f);
                }
                _mending = null;
                _mendRound.Clear();
            }
            if (_piece != null)
            {
                // Marking the piece as having no dry footing keeps it out of Next, NextToStock and
                // Buildable until Release clears the cache.
                _dryFooting[_piece.GetInstanceID()] = false;
                Diagnostics.Log("Innangard[build]: " + (_piece.Target?.name ?? "a planned piece") + " cannot be raised without swimming; leaving it to the player");
            }
            _piece = null;
            _swinging = null;
            Complain(s, "is in the water; leaving whatever it was after and getting ashore");
            s.Seats.StopWaitingSit();
            s.SetStatus("$inn_status_build_ashore");
            s.GoTo(NearestBeach(s), 1.5f, true, SettlerWork.TargetKind.WorkTarget, "/src/Innangard.Jobs/BuilderJob.cs", "GetOutOfTheWater");
            return true;
        }

        /// <summary>A solid, dry ground point to head for - the nearest one to hand.</summary>
        private static Vector3 NearestBeach(SettlerController s)
        {
            var zones = ZoneSystem.instance;
            Vector3 from = s.Position;
            if (zones != null)
            {
                // Eight rings from 4 m to 32 m, twelve points 30° apart on each, 96 probes in all.
                // The nearest ring is tried first. If every probe is submerged, or there is no
                // zone system, the builder heads home.
                for (float radius = 4f; radius <= 32f; radius += 4f)
                {
                    for (int i = 0; i < 12; i++)
                    {
                        float angle = i * 30f * Mathf.Deg2Rad;
                        Vector3 point = from + new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle)) * radius;
                        // The point is dropped onto solid ground before the submerged test, so the
                        // height of the swimming settler plays no part.
                        point.y = zones.GetSolidHeight(point);
                        if (!WorkArea.Submerged(point))
                        {
                            return point;
                        }
                    }
                }
            }
            return s.HomePosition;
        }

        /// <summary>
        /// True when a site in range is open (State 0) with pieces left. When only blocked sites
        /// (State 1) are left, the first call starts a BlockedSiteReview timer and returns false.
        /// The first call at or after that time reopens every such site in range and returns true.
        /// For example, a site blocked at t=100 is reopened on the first call at or after t=120.
        /// </summary>
        private bool PlanWaiting(SettlerController s)
        {
            bool waiting = false;
            for (int i = 0; i < SiteStake.Instances.Count; i++)
            {
                SiteStake stake = SiteStake.Instances[i];
                // Done sites are skipped here and in Claim, Assist and Held.
                if (stake == null || !stake.Valid || stake.State == SiteStake.StateDone) continue;
                if (Vector3.Distance(stake.transform.position, s.HomePosition) > SiteRange) continue;
                if (stake.Ghosts().Count == 0) continue;
                // An open site also cancels any pending review, so the 20 s count starts again the
                // next time only blocked sites are left.
                if (stake.State == SiteStake.StateActive) { _reviewBlockedAt = 0f; return true; }
                waiting = true;
            }
            if (!waiting)
            {
                _reviewBlockedAt = 0f;
                return false;
            }
            if (_reviewBlockedAt <= 0f)
            {
                // Blocked plans are opened again once this review time has passed.
                _reviewBlockedAt = Time.time + BlockedSiteReview;
                return false;
            }
            if (Time.time < _reviewBlockedAt) return false;
            _reviewBlockedAt = 0f;
            for (int i = 0; i < SiteStake.Instances.Count; i++)
            {
                SiteStake stake = SiteStake.Instances[i];
                if (stake == null || !stake.Valid
                    || stake.State != SiteStake.StateBlocked
                    || Vector3.Distance(stake.transform.position, s.HomePosition) > SiteRange
                    || stake.Ghosts().Count == 0) continue;
                stake.State = SiteStake.StateActive;
                stake.Reason = string.Empty;
            }
            Diagnostics.Log(
                "Innangard[build]: looking at the stuck plan again; "
                + $"it has been {BlockedSiteReview:0}s");
            return true;
        }

        private bool Buildable(PlanPiece ghost)
        {
            if (ghost == null)
            {
                return false;
            }
            int id = ghost.GetInstanceID();
            // The dry-footing test runs once per piece instance and is cached until Release. A
            // piece found wet stays skipped for as long as the site is held.
            if (!_dryFooting.TryGetValue(id, out bool dry))
            {
                dry = WorkArea.DryFootingNear(ghost.transform.position, 5f);
                _dryFooting[id] = dry;
            }
            return dry;
        }

        public void Enter(SettlerController s)
        {
            _mending = null;
            _mendRound.Clear();
            _needsStation.Clear();
            _site = null;
            _claimed = null;
            _piece = null;
            _source = null;
            _nextScan = 0f;
            _lastComplaint = null;
            _swinging = null;
        }

        public void Exit(SettlerController s) => Release(s);

        public void Tick(SettlerController s)
        {
            // The claim is renewed on every tick before anything else, even while getting ashore
            // or mending, so it lapses only ClaimSeconds (30 s) after this builder stops ticking.
            if (_claimed != null) StationClaim.Renew(_claimed, s.PersistentId, ClaimSeconds);
            if (_changesSeen != _changes)
            {
                _changesSeen = _changes;
                _outOfReach.Clear();
                _needsStation.Clear();
            }

            // Getting out of the water comes before anything else.
            if (GetOutOfTheWater(s))
            {
                return;
            }
            // Carrying is checked first, so PlanWaiting and its review timer only run when nothing
            // is carried. Mending happens only when no plan is open and Mend finds work. A plan
            // that is opened again by the review takes precedence over mending.
            if (!Carrying(s) && !PlanWaiting(s) && Mend(s)) return;
            if (!Held())
            {
                Release(s);
                if (Time.time < _nextScan)
                {
                    IdleHere(s);
                    return;
                }
                _nextScan = Time.time + ScanInterval;
                // Claim a free site, or else help on one already claimed.
                if (!Claim(s) && !Assist(s))
                {
                    IdleHere(s);
                    return;
                }
            }

            _piece = Next(s);
            if (_piece == null)
            {
                Explain(s);
                IdleHere(s);
                return;
            }

            // A piece whose recipe needs a crafting station cannot be raised while
            // none is in range; it is set aside for a while.
            Piece station = _piece.Target?.GetComponent<Piece>();
            // Only checked once a piece has been picked. The piece is then skipped by Next for
            // GiveUpAfter × 5 = 60 s.
            if (station != null && !PlanPiece.InRangeOfStation(station, _piece.transform.position))
            {
                s.SetStatus("$inn_status_build_no_station");
                Complain(s, (_piece.Target?.name ?? "?") + " needs a crafting station the plan does not contain");
                _needsStation[_piece.GetInstanceID()] = Time.time + GiveUpAfter * 5f;
                _piece = null;
                _swinging = null;
                return;
            }

            // Hand over what is carried before fetching anything more.
            PlanPiece toStock = NextToStock(s);
            if (toStock != null)
            {
                Stock(s, toStock);
                return;
            }
            // A helper fetches whatever the whole site is still owed.
            if (_helping && !_piece.Stocked)
            {
                var owed = Shortfall(s);
                if (owed.Count > 0)
                {
                    Fetch(s, owed[0].Key);
                    return;
                }
                s.SetStatus("$inn_status_build_stock");
                s.Hold();
                return;
            }
            if (_piece.Stocked)
            {
                Build(s);
                return;
            }
            // Still owed: what does it lack, exactly.
            Piece.Requirement missing = _piece.Missing(null);
            if (missing == null)
            {
                Build(s);
                return;
            }
            Fetch(s, missing);
        }

        private void Build(SettlerController s)
        {
            // Have to be stood next to it.
            if (Vector3.Distance(s.transform.position, _piece.transform.position) > BuildReach)
            {
                // A value of 0 means no approach is under way. After GiveUpAfter (12 s) of walking
                // without getting within BuildReach, the piece is skipped for 45 s.
                if (_reachingSince <= 0f) _reachingSince = Time.time;
                else if (Time.time - _reachingSince > GiveUpAfter)
                {
                    _outOfReach[_piece.GetInstanceID()] = Time.time + 45f;
                    Complain(s, "cannot get at " + (_piece.Target?.name ?? "?") + " from anywhere it can stand; leaving it for now");
                    _reachingSince = 0f;
                    _piece = null;
                    _swinging = null;
                    return;
                }
                s.SetStatus("$inn_status_build_raise");
                s.GoTo(_piece.transform.position, 4.4f, false, SettlerWork.TargetKind.BuildSite, "/src/Innangard.Jobs/BuilderJob.cs", "Build");
                _swinging = null;
                return;
            }
            _reachingSince = 0f;
            var hammer = s.FindHammer();
            if (hammer == null)
            {
                // A broken hammer is handed in or mended at a bench.
                if (s.HasBrokenHammer() && (s.HandInBrokenGear() || MendHammer(s))) return;
                s.SetStatus("$inn_status_build_no_hammer");
                Complain(s, s.HasBrokenHammer()
                    ? "its hammer is worn out and there is no bench to mend it at"
                    : "has no hammer to build with");
                s.Hold();
                return;
            }
            // Stock can drop between picking and building. The swing timer is cleared then, so it
            // starts afresh.
            if (!_piece.Stocked) { _swinging = null; return; }

            s.SetStatus("$inn_status_build_raise");
            // The build timer restarts only when the piece changes, by reference. Later ticks on
            // the same piece keep counting down.
            if (!ReferenceEquals(_swinging, _piece))
            {
                _swinging = _piece;
                float each = InnConfig.BuildSecondsPerPiece != null ? InnConfig.BuildSecondsPerPiece.Value : 3f;
                // For example, 3 s per piece with a skill multiplier of 1.5 gives 2 s. The 0.2
                // floor caps the time at five times the setting, 15 s for 3 s.
                _swingUntil = Time.time + each / Mathf.Max(0.2f, SettlerSkills.Multiplier(s.SkillLevel(SettlerRole.Builder)));
            }
            if (Time.time >= _nextSwing)
            {
                // The swing animation repeats every 0.7 s, apart from the build timer. _nextSwing
                // is shared with mending.
                _nextSwing = Time.time + 0.7f;
                s.AnimateToolUse(hammer, _piece.transform.position, "swing_pickaxe");
            }
            if (Time.time < _swingUntil) return;

            _swinging = null;
            var outcome = _piece.TryBuild(s.Inv, s.PersistentId.UserID);
            if (outcome != PlanPiece.Outcome.Built)
            {
                Complain(s, "could not raise " + (_piece.Target?.name ?? "?") + ": " + outcome);
                _outOfReach[_piece.GetInstanceID()] = Time.time + BlockedSiteReview;
            }
            else
            {
                // Durability is spent only when the piece actually went up.
                s.SpendDurability(hammer);
            }
            // Drop it regardless: if it failed, pretending it succeeded and
            // re-picking the same piece would loop forever.
            _piece = null;
        }

        private void Fetch(SettlerController s, Piece.Requirement missing)
        {
            string item = missing.m_resItem.m_itemData.m_shared.m_name;
            // Keep the container it was found in while it still has the item.
            if (_source == null || !SettlementStorage.IsManaged(s, _source) || _source.GetInventory().CountItems(item) <= 0)
            {
                _source = SettlementStorage.FindSupply(s, null, item);
            }
            if (_source == null)
            {
                // Nothing in store has it: the piece is set aside for a while so
                // the next scan moves on to other pieces.
                if (_piece != null)
                {
                    // The piece is skipped by Next for ClaimSeconds (30 s), so other pieces get a
                    // turn. _shortOf feeds the materials reason in Explain.
                    _unsupplied[_piece.GetInstanceID()] = Time.time + ClaimSeconds;
                }
                _shortOf = item;
                _piece = null;
                s.SetStatus("$inn_status_build_short");
                Complain(s, "nothing in store has " + item);
                s.Hold();
                return;
            }
            if (!s.CanReachStorage(_source.gameObject))
            {
                s.SetStatus("$inn_status_build_fetch");
                s.ApproachStorage(_source.gameObject, false);
                return;
            }
            if (!Ownership.Take(_source.m_nview))
            {
                s.SetStatus("$inn_status_build_fetch");
                Complain(s, "the store is held by another peer");
                s.Hold();
                return;
            }
            int taken = 0;
            // Everything the site is short of, a stack at a time, while there is room.
            foreach (var owed in Shortfall(s))
            {
                if (!s.HasSpaceForWood()) break;
                string name = owed.Key.m_resItem.m_itemData.m_shared.m_name;
                // A stack size of 0 still allows one item per portion.
                int grant = Mathf.Max(1, owed.Key.m_resItem.m_itemData.m_shared.m_maxStackSize);
                // Items already carried count against what is owed.
                int left = owed.Value - s.Inv.CountItems(name);
                while (left > 0 && s.HasSpaceForWood())
                {
                    // For example, with 120 owed, a stack size of 50 and 70 in the container, the
                    // portions are 50 and 20. The next portion is 0, which ends the loop.
                    int portion = Mathf.Min(Mathf.Min(left, grant), _source.GetInventory().CountItems(name));
                    if (portion <= 0) break;
                    _source.GetInventory().RemoveItem(name, portion);
                    // The prefab's own name, not the display name.
                    s.Inv.AddItem(owed.Key.m_resItem.gameObject.name, portion, 1, 0, 0L, string.Empty, false, false);
                    left -= portion;
                    taken += portion;
                    Diagnostics.Log(string.Format(
                        "Innangard[build]: took {0} x {1} for the site ({2} still owed)", portion, name, left));
                }
            }
            // Nothing taken: the container is forgotten, so the next tick looks for another.
            if (taken == 0) { _source = null; return; }
            _source.Save();
            // Fresh materials make a blocked site open again.
            _site.State = SiteStake.StateActive;
            _site.Reason = string.Empty;
        }

        /// <summary>
        /// Outstanding amounts are summed per display name across every piece. For example, two
        /// pieces each lacking 4 of an item give 8. The requirement kept for an item is the last
        /// one seen.
        /// </summary>
        private List<KeyValuePair<Piece.Requirement, int>> Shortfall(SettlerController s)
        {
            // What the whole site is still owed, item by item.
            var owed = new Dictionary<string, KeyValuePair<Piece.Requirement, int>>();
            foreach (PlanPiece p in InOrder(s))
            {
                Piece c = p?.Target?.GetComponent<Piece>();
                if (c?.m_resources == null) continue;
                foreach (Piece.Requirement req in c.m_resources)
                {
                    int left = p.Outstanding(req);
                    if (req?.m_resItem?.m_itemData?.m_shared == null || left <= 0) continue;
                    string item = req.m_resItem.m_itemData.m_shared.m_name;
                    int have = owed.ContainsKey(item) ? owed[item].Value : 0;
                    owed[item] = new KeyValuePair<Piece.Requirement, int>(req, have + left);
                }
            }
            return new List<KeyValuePair<Piece.Requirement, int>>(owed.Values);
        }

        private bool Carrying(SettlerController s)
            => _site != null && _site.Valid && s.Inv != null && NextToStock(s) != null;

        private PlanPiece Next(SettlerController s)
        {
            // Two passes. The first considers only pieces already within BuildReach. The second,
            // used only when none qualified, considers every piece on the site. Both skip pieces
            // set aside for reach, supply or station.
            List<PlanPiece> ghosts = _site.Ghosts();
            // A piece in reach takes precedence over one the settler has to walk
            // to; among those the lowest, and at equal height a crafting station.
            PlanPiece best = null;
            int bestStation = -1;
            bool reachable = false;
            foreach (PlanPiece g in ghosts)
            {
                if (g?.Target == null || !g.Supported() || !Buildable(g)) continue;
                if (_outOfReach.TryGetValue(g.GetInstanceID(), out float until) && Time.time < until) continue;
                if (_unsupplied.TryGetValue(g.GetInstanceID(), out float wait) && Time.time < wait) continue;
                if (_needsStation.TryGetValue(g.GetInstanceID(), out float block) && Time.time < block) continue;
                if (Vector3.Distance(s.transform.position, g.transform.position) > BuildReach) continue;
                int station = Station(g);
                // Lower wins. At a height Mathf.Approximately treats as equal, a crafting station
                // beats a non-station.
                if (best == null || g.transform.position.y < best.transform.position.y
                    || (Mathf.Approximately(g.transform.position.y, best.transform.position.y) && station > bestStation))
                {
                    best = g;
                    bestStation = station;
                    reachable = true;
                }
            }
            if (reachable) return best;
            // Otherwise the lowest piece anywhere on the site.
            foreach (PlanPiece g in ghosts)
            {
                GameObject t = g?.Target;
                if (t == null || !g.Supported() || !Buildable(g)) continue;
                if (_outOfReach.TryGetValue(g.GetInstanceID(), out float until) && Time.time < until) continue;
                if (_unsupplied.TryGetValue(g.GetInstanceID(), out float wait) && Time.time < wait) continue;
                if (_needsStation.TryGetValue(g.GetInstanceID(), out float block) && Time.time < block) continue;
                int station = Station(g);
                if (best == null || g.transform.position.y < best.transform.position.y
                    || (Mathf.Approximately(g.transform.position.y, best.transform.position.y) && station > bestStation))
                {
                    best = g;
                    bestStation = station;
                }
            }
            return best;
        }

        /// <summary>
        /// A helper holds the site until it is finished. A claimant holds it only while its claim
        /// view is valid.
        /// </summary>
        private bool Held()
        {
            if (_site == null || !_site.Valid) return false;
            if (_helping) return _site.State != SiteStake.StateDone;
            return _claimed != null && _claimed.IsValid();
        }

        /// <summary>
        /// Help on the nearest unfinished site with pieces left, even one another
        /// builder has claimed, rather than waiting for it to fall free.
        /// </summary>
        private bool Assist(SettlerController s)
        {
            SiteStake stake = null;
            float nearest = SiteRange;
            foreach (SiteStake candidate in SiteStake.Instances)
            {
                if (candidate == null || !candidate.Valid || candidate.State == SiteStake.StateDone) continue;
                if (candidate.Ghosts().Count == 0) continue;
                float from = Vector3.Distance(candidate.transform.position, s.HomePosition);
                if (from > nearest) continue;
                nearest = from;
                stake = candidate;
            }
            if (stake == null) return false;
            _site = stake;
            _claimed = null;
            _helping = true;
            Diagnostics.Log("Innangard[build]: joined '" + _site.BlueprintName + "' as a second pair of hands");
            return true;
        }

        private bool Claim(SettlerController s)
        {
            SiteStake stake = null;
            float nearest = SiteRange;
            foreach (SiteStake candidate in SiteStake.Instances)
            {
                if (candidate == null || !candidate.Valid || candidate.State == SiteStake.StateDone) continue;
                float from = Vector3.Distance(candidate.transform.position, s.HomePosition);
                ZNetView claim = candidate.GetComponent<ZNetView>();
                // Only sites whose claim is free to this settler qualify. A site at exactly
                // SiteRange still counts.
                if (from > nearest || claim == null || !StationClaim.IsFree(claim, s.PersistentId)) continue;
                nearest = from;
                stake = candidate;
            }
            // No stake in range: adopt planned pieces that have lost theirs.
            if (stake == null) stake = BuildSite.Adopt(BuildSite.Orphans(s.HomePosition, SiteRange));
            if (stake == null)
            {
                // Rate-limited report of why no site was found.
                if (Time.time >= _nextEmptyReport)
                {
                    _nextEmptyReport = Time.time + ClaimSeconds;
                    Diagnostics.Log(
                        $"Innangard[build]: no build site within {SiteRange:0}m of home ({SiteStake.Instances.Count} stake(s) loaded, {PlanPiece.Instances.Count} planned piece(s) loaded)");
                }
                return false;
            }
            var siteClaim = stake.GetComponent<ZNetView>();
            // Take can still fail here, in which case the builder falls back to Assist.
            if (siteClaim == null || !StationClaim.Take(siteClaim, s.PersistentId, ClaimSeconds)) return false;
            _site = stake;
            _claimed = siteClaim;
            _lastComplaint = null;
            Diagnostics.Log("Innangard[build]: took the site '" + _site.BlueprintName + "'");
            return true;
        }

        private void Release(SettlerController s)
        {
            if (_claimed != null && _claimed.IsValid()) StationClaim.Release(_claimed, s.PersistentId);
            _claimed = null;
            _site = null;
            _piece = null;
            _source = null;
            _helping = false;
            _dryFooting.Clear();
        }

        /// <summary>
        /// Only a reason that differs from the last one is logged, so a repeating reason is not
        /// logged every tick.
        /// </summary>
        private void Complain(SettlerController s, string reason)
        {
            if (_lastComplaint == reason) return;
            _lastComplaint = reason;
            Diagnostics.Log("Innangard[build]: " + reason);
        }

        /// <summary>
        /// Nothing of the plan can be touched. Mark the site as blocked, give
        /// the reason, and log what is holding each piece back.
        /// </summary>
        private void Explain(SettlerController s)
        {
            if (_site == null || !_site.Valid) { Release(s); return; }
            List<PlanPiece> ghosts = _site.Ghosts();
            if (ghosts.Count == 0)
            {
                // No pieces left means the site is done. It is finished and released here.
                _site.FinishIfDone(null);
                Diagnostics.Log("Innangard[build]: finished the site and pulled the stake");
                Release(s);
                return;
            }
            int airborne = 0, reached = 0, held = 0, missing = 0, afloat = 0, needsStation = 0;
            PlanPiece pending = null;
            foreach (PlanPiece g in ghosts)
            {
                if (g == null || !g.Valid) continue;
                if (g.Target == null) { missing++; continue; }
                if (!g.Supported()) { airborne++; if (pending == null) pending = g; continue; }
                // Nothing a builder can do about this one: no dry footing near it.
                if (!Buildable(g)) { afloat++; continue; }
                if (_needsStation.ContainsKey(g.GetInstanceID()))
                {
                    needsStation++;
                    continue;
                }
                if (_outOfReach.ContainsKey(g.GetInstanceID())) { reached++; continue; }
                if (_unsupplied.TryGetValue(g.GetInstanceID(), out float t) && Time.time < t)
                {
                    held++;
                }
            }

            bool onMaterials = held > 0 && airborne == 0 && reached == 0;
            _site.State = SiteStake.StateBlocked;
            _site.Reason = onMaterials
                ? "$inn_site_reason_materials" + (string.IsNullOrEmpty(_shortOf) ? string.Empty : " (" + _shortOf + ")")
                : airborne > 0 ? "$inn_site_reason_airborne"
                : missing > 0 ? "$inn_site_reason_missing_mod"
                : needsStation > 0 && reached == 0 && afloat == 0 ? "$inn_site_reason_station"
                : afloat > 0 && reached == 0 ? "$inn_site_reason_over_water"
                : "$inn_site_reason_unreachable";
            string first = pending != null
                ? " first: " + (pending.Target?.name ?? "?") + " at " + pending.transform.position
                : string.Empty;
            Complain(s, $"nothing to work on at '{_site.BlueprintName}': {ghosts.Count} planned, {airborne} with nothing under them, {afloat} standing in water for the player to raise, {reached} out of reach, {needsStation} with no bench in range that can make them, {missing} from a missing mod." + first);
        }

        /// <summary>
        /// Get a worn-out hammer mended at the nearest crafting station.
        /// </summary>
        private bool MendHammer(SettlerController s)
        {
            // After a blocked path, the bench is not tried again for 3 s.
            if (Time.time < _mendGiveUpUntil) return false;
            var station = s.FindNearestCraftingStation();
            if (station == null) return false;
            if (!s.CanReachStation(station.gameObject, 2.5f))
            {
                s.SetStatus("$inn_doing_repair");
                s.ApproachStation(station.gameObject, 2.5f, true);
                if (s.Ai.PathBlocked)
                {
                    // Unreachable now: give up on it for a short while.
                    s.StationOutOfReach(station);
                    _mendGiveUpUntil = Time.time + 3f;
                    _mendReadyAt = 0f;
                    return false;
                }
                return true;
            }
            s.Hold();
            s.SetStatus("$inn_doing_repair");
            // The first tick stood at the bench starts the wait.
            if (_mendReadyAt <= 0f)
            {
                _mendReadyAt = Time.time + 2.5f;
                return true;
            }
            if (Time.time < _mendReadyAt) return true;
            _mendReadyAt = 0f;
            s.RepairAllTools(station);
            Diagnostics.Log("Innangard[build]: mended its tools at the bench");
            return true;
        }

        private PlanPiece NextToStock(SettlerController s)
        {
            if (s.Inv == null) return null;
            foreach (PlanPiece p in InOrder(s))
            {
                // Returns the first piece in build order that still needs an item this settler is
                // carrying.
                if (p == null || !p.Valid || p.Stocked || !Buildable(p)) continue;
                if (_outOfReach.TryGetValue(p.GetInstanceID(), out float until) && Time.time < until) continue;
                Piece c = p.Target?.GetComponent<Piece>();
                if (c?.m_resources == null) continue;
                foreach (Piece.Requirement req in c.m_resources)
                {
                    if (p.Outstanding(req) <= 0) continue;
                    string item = req.m_resItem.m_itemData.m_shared.m_name;
                    if (s.Inv.CountItems(item) > 0) return p;
                }
            }
            return null;
        }

        /// <summary>
        /// Hand what is carried into the piece, and into any other unstocked
        /// piece within reach.
        /// </summary>
        private void Stock(SettlerController s, PlanPiece into)
        {
            if (Vector3.Distance(s.transform.position, into.transform.position) > BuildReach)
            {
                if (_stockReachingSince <= 0f) _stockReachingSince = Time.time;
                else if (Time.time - _stockReachingSince > GiveUpAfter)
                {
                    // Do not keep walking a settler at a piece it cannot reach.
                    _outOfReach[into.GetInstanceID()] = Time.time + 45f;
                    Complain(s, "cannot get materials to " + (into.Target?.name ?? "?") + " from anywhere it can stand; leaving it for now");
                    _stockReachingSince = 0f;
                    return;
                }
                s.SetStatus("$inn_status_build_stock");
                s.GoTo(into.transform.position, 4.4f, false, SettlerWork.TargetKind.BuildSite, "/src/Innangard.Jobs/BuilderJob.cs", "Stock");
                return;
            }
            _stockReachingSince = 0f;
            s.SetStatus("$inn_status_build_stock");
            bool any = into.Invest(s.Inv);
            foreach (PlanPiece p in InOrder(s))
            {
                // Anything left over after the chosen piece goes into other unstocked pieces
                // within BuildReach.
                if (p != null && !ReferenceEquals(p, into) && p.Valid && !p.Stocked
                    && Vector3.Distance(s.transform.position, p.transform.position) <= BuildReach)
                {
                    any |= p.Invest(s.Inv);
                }
            }
            // When nothing could be invested, the piece is skipped for BlockedSiteReview (20 s),
            // so NextToStock moves on instead of looping.
            if (!any)
            {
                _outOfReach[into.GetInstanceID()] = Time.time + BlockedSiteReview;
            }
        }

        /// <summary>
        /// Bottom-up, and at equal height crafting stations first.
        /// </summary>
        private List<PlanPiece> InOrder(SettlerController s)
        {
            List<PlanPiece> ghosts = _site.Ghosts();
            // Sorts the list returned by Ghosts in place. Comparing b to a puts stations (1)
            // before non-stations (0) at equal height.
            ghosts.Sort((a, b) =>
            {
                int byHeight = a.transform.position.y.CompareTo(b.transform.position.y);
                if (byHeight != 0) return byHeight;
                return Station(b).CompareTo(Station(a));
            });
            return ghosts;
        }

        /// <summary>1 if the planned piece is a crafting station, else 0.</summary>
        private static int Station(PlanPiece plan)
        {
            GameObject target = plan?.Target;
            return target != null && target.GetComponent<CraftingStation>() != null ? 1 : 0;
        }

        /// <summary>
        /// Repair damaged buildings: pick the worst, gather the pieces of that
        /// building that need it, and mend them one at a time with a hammer.
        /// </summary>
        private bool Mend(SettlerController s)
        {
            // The current building is dropped when its piece can no longer be repaired or its
            // round is empty.
            if (_mending != null && (!StructureRepair.IsRepairable(s, _mending) || _mendRound.Count == 0))
            {
                _mending = null;
            }
            if (_mending == null)
            {
                _mendRound.Clear();
                if (Time.time < _nextMendScan) return false;
                // A new worst building is looked for at most every 3 s.
                _nextMendScan = Time.time + 3f;
                _mending = StructureRepair.Worst(s);
                _mendSwingUntil = 0f;
                if (_mending != null)
                {
                    // Building fills _mendRound and returns the piece to work beside, which
                    // replaces the worst piece.
                    _mending = StructureRepair.Building(s, _mending, _mendRound);
                    Diagnostics.Log("Innangard[build]: " + s.PanelName + " will mend " + _mendRound.Count + " piece(s) of that building from beside " + _mending.gameObject.name);
                }
            }
            if (_mending == null) return false;

            var hammer = s.FindHammer();
            if (hammer == null)
            {
                if (s.HasBrokenHammer() && (s.HandInBrokenGear() || MendHammer(s))) return true;
                s.SetStatus("$inn_status_build_no_hammer");
                Complain(s, "cannot mend anything without a hammer");
                return false;
            }

            if (!s.CanInteractWith(_mending.gameObject, 2.8f))
            {
                if (s.Swimming)
                {
                    Diagnostics.Log("Innangard[build]: " + s.PanelName + " went into the water after " + _mending.gameObject.name + "; leaving it");
                    StructureRepair.LeaveToThePlayer(_mending.gameObject);
                    _mending = null;
                    _mendRound.Clear();
                    s.Hold();
                    return true;
                }
                if (_mendReachingSince <= 0f) _mendReachingSince = Time.time;
                else if (Time.time - _mendReachingSince > GiveUpAfter)
                {
                    _mendReachingSince = 0f;
                    // When there is no dry footing near the piece, it is left to the player.
                    // Otherwise it is set aside for 60 s.
                    if (!WorkArea.DryFootingNear(StructureRepair.Point(_mending, s.Position), 2.8f))
                    {
                        StructureRepair.LeaveToThePlayer(_mending.gameObject);
                    }
                    else
                    {
                        Complain(s, "could not get within reach of " + _mending.gameObject.name + " after " + GiveUpAfter + "s; setting it aside");
                        StructureRepair.SetAside(_mending.gameObject, 60f);
                    }
                    _mending = null;
                    _mendRound.Clear();
                    return true;
                }
                s.SetStatus("$inn_status_build_mend");
                s.Approach(_mending.gameObject, 1.96f, true);
                // A blocked path sets the building aside for 20 s and drops the round.
                if (s.Ai.PathBlocked)
                {
                    StructureRepair.SetAside(_mending.gameObject, BlockedSiteReview);
                    _mending = null;
                    _mendRound.Clear();
                    _mendReachingSince = 0f;
                }
                return true;
            }

            _mendReachingSince = 0f;
            s.Hold();
            s.SetStatus("$inn_status_build_mend");
            Vector3 point = StructureRepair.Point(_mending, s.Position);
            if (_mendSwingUntil <= 0f)
            {
                float each = InnConfig.BuildSecondsPerPiece != null ? InnConfig.BuildSecondsPerPiece.Value : 3f;
                // Mending takes half the build time, but never less than 1.15 s. For example, 3 s
                // at multiplier 1 gives 1.5 s. At multiplier 2 it gives 0.75 s, which is raised to
                // 1.15 s.
                _mendSwingUntil = Time.time + Mathf.Max(LeastSwingSeconds, each * 0.5f / Mathf.Max(0.2f, SettlerSkills.Multiplier(s.SkillLevel(SettlerRole.Builder))));
            }
            if (Time.time >= _nextSwing)
            {
                _nextSwing = Time.time + 0.7f;
                s.AnimateToolUse(hammer, point, "swing_pickaxe");
            }
            if (Time.time < _mendSwingUntil) return true;

            _mendSwingUntil = 0f;
            WearNTear next = NextOfTheBuilding(s);
            // The round ran out. The next tick drops to a fresh scan.
            if (next == null)
            {
                _mending = null;
                return true;
            }
            if (next.Repair())
            {
                s.SpendDurability(hammer);
                next.GetComponent<Piece>()?.m_placeEffect.Create(next.transform.position, next.transform.rotation, null, 1f, -1, default(ZDOID));
                Diagnostics.Log("Innangard[build]: mended " + next.gameObject.name + ", " + _mendRound.Count + " left in this building");
            }
            else
            {
                bool whole = StructureRepair.Fraction(next) >= 1f;
                Diagnostics.Log("Innangard[build]: " + next.gameObject.name + " would not take the repair - " + (whole ? "it is already whole" : "something mended it within the last second"));
                // A whole piece is set aside for 20 s. Otherwise it is only 2 s, since it may need
                // mending again soon.
                StructureRepair.SetAside(next.gameObject, whole ? BlockedSiteReview : 2f);
            }
            return true;
        }

        /// <summary>The next piece of the building being mended that still needs it.</summary>
        private WearNTear NextOfTheBuilding(SettlerController s)
        {
            // Entries are taken from the front and removed whether or not they still need mending,
            // so each piece is tried at most once per round.
            while (_mendRound.Count > 0)
            {
                WearNTear piece = _mendRound[0];
                _mendRound.RemoveAt(0);
                if (piece != null && StructureRepair.IsRepairable(s, piece) && StructureRepair.Fraction(piece) < StructureRepair.Threshold)
                {
                    return piece;
                }
            }
            return null;
        }

        /// <summary>Whether a builder has dry footing near each piece, cached once.</summary>
        private readonly Dictionary<int, bool> _dryFooting = new Dictionary<int, bool>();
        /// <summary>The pieces of the building being mended still to do.</summary>
        private readonly List<WearNTear> _mendRound = new List<WearNTear>();
        /// <summary>
        /// Pieces a builder could not get at, remembered until the time passes.
        /// </summary>
        private readonly Dictionary<int, float> _outOfReach = new Dictionary<int, float>();
        /// <summary>
        /// Pieces short of a material, put aside for a while rather than failed
        /// outright.
        /// </summary>
        private readonly Dictionary<int, float> _unsupplied = new Dictionary<int, float>();
        /// <summary>
        /// Pieces that need a crafting station in range, put aside for a while
        /// rather than retried every tick.
        /// </summary>
        private readonly Dictionary<int, float> _needsStation = new Dictionary<int, float>();
    }
}
