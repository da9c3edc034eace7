using System.Collections.Generic;
using Innangard.Jobs;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// A player-built wall or roof that comes down unprompted is planned back
    /// in.
    ///
    /// The test is deliberately narrow. Only a piece that was placed by a player,
    /// that stood in one of our own settlements, that went by damage or support
    /// loss rather than a removal, and that no removal came near inside the
    /// window.
    /// </summary>
    internal static class RebuildLost
    {
        private struct Loss
        {
            internal int Prefab;
            internal Vector3 Position;
            internal Quaternion Rotation;
            internal Vector3 Scale;
            internal float At;
            internal bool Unsupported;
            internal string Cause;
        }

        // Where and when something was removed or struck.
        private struct Removal
        {
            internal Vector3 Position;
            internal float At;
        }

        // How long a loss waits before it is planned back, and how far apart in
        // time a loss and a removal or strike may be to count as one event.
        private const float Settle = 15f;

        // A structure falls as a group: everything above the point of failure
        // loses its support at once. Watching everything within this radius
        // of the loss for the same window treats it as one event.
        private const float CascadeRadius = 16f;
        private const float StakeReach = 40f;

        // Bounded so a house falling over does not grow the lists without end.
        private const int MostHeld = 512;

        // Planned-back pieces go under the repairs blueprint's stake.
        internal const string RepairsName = "$inn_site_repairs";

        private static readonly List<Loss> Pending = new List<Loss>();
        private static readonly List<Removal> Removals = new List<Removal>();
        private static readonly List<Removal> Struck = new List<Removal>();
        /// <summary>
        /// Far enough in the past that the first idle report is not held back.
        /// </summary>
        private static float _workedAt = -1000f;

        // Set while WearNTear.RPC_Remove runs, so a deliberate removal is
        // recorded as a removal rather than a loss.
        internal static bool Removing;

        /// <summary>Called from the patch below. A loss is recorded, nothing more.</summary>
        internal static void Lost(WearNTear wear, HitData hit)
        {
            if (wear == null || ZNetScene.instance == null) return;

            Vector3 where = wear.transform.position;

            // Builders are told of every loss, removals included, before any filter runs.
            BuilderJob.SomethingChangedAt(where);

            // A player's hit counts as a removal, so nothing a player knocks down is ever planned
            // back.
            if (Removing || hit?.GetAttacker() is Player)
            {
                Removals.Add(new Removal { Position = where, At = Time.time });
                if (Removals.Count > MostHeld) Removals.RemoveRange(0, Removals.Count - MostHeld);
                return;
            }

            Piece piece = wear.GetComponent<Piece>();
            if (piece == null || !piece.IsPlacedByPlayer()
                              || wear.GetComponent<PlanPiece>() != null
                              || wear.GetComponent<SiteStake>() != null

                              // A sleeping chamber is built on the hearth and is
                              // destroyed with it.
                              || wear.GetComponentInParent<Frithstone>() != null

                              // A boat hull is a Piece too; it is not planned back.
                              || wear.GetComponent<Ship>() != null)
            {
                return;
            }

            GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(wear.gameObject));
            if (prefab == null || PlanPieceDB.For(prefab) == null) return;
            if (!InASettlement(where)) return;

            // No hit and no support means the piece fell for want of support;
            // anything else was struck.
            bool unsupported = hit is null && !wear.HaveSupport();
            if (!unsupported)
            {
                // Recorded so that unsupported losses nearby can find a strike in their window.
                Struck.Add(new Removal { Position = where, At = Time.time });
                if (Struck.Count > MostHeld) Struck.RemoveRange(0, Struck.Count - MostHeld);
            }

            // When full, the oldest loss is dropped so the newest can be held.
            if (Pending.Count >= MostHeld) Pending.RemoveAt(0);
            Pending.Add(new Loss
            {
                Prefab = prefab.name.GetStableHashCode(),
                Position = where,
                Rotation = wear.transform.rotation,
                Scale = wear.transform.localScale,
                At = Time.time,
                Unsupported = unsupported,
                Cause = CauseOf(hit, unsupported)
            });
        }

        private static string CauseOf(HitData hit, bool unsupported)
        {
            if (unsupported) return "lost its support";
            if (hit is null) return "worn through (weather, rot or ash)";
            Character attacker = hit.GetAttacker();
            if (attacker != null) return "struck by " + Utils.GetPrefabName(attacker.gameObject);
            return "struck (" + hit.m_hitType + ")";
        }

        /// <summary>
        /// Plans the losses that have settled, unless a removal came down with
        /// them.
        /// </summary>
        internal static void Tick()
        {
            if (Diagnostics.Enabled && PlanPiece.Instances.Count > 0) ReportIdle();

            if (Pending.Count == 0)
            {
                // Cleared only while nothing is pending and the newest entry is over 30 s old, so
                // no waiting loss loses part of its window.
                if (Removals.Count > 0 && Time.time - Removals[Removals.Count - 1].At > 30f) Removals.Clear();
                if (Struck.Count > 0 && Time.time - Struck[Struck.Count - 1].At > 30f) Struck.Clear();
                return;
            }

            float now = Time.time;
            // Walked backwards because settled entries are removed in place.
            for (int i = Pending.Count - 1; i >= 0; i--)
            {
                Loss loss = Pending[i];
                // A loss is judged only once Settle seconds have passed, so removals and strikes
                // up to 15 s after it are already recorded.
                if (now - loss.At < Settle) continue;
                Pending.RemoveAt(i);

                // A nearby removal outranks everything: a piece that fell with one is never
                // planned back.
                if (FellWithARemoval(loss)) continue;
                if (loss.Unsupported && !SomethingKnockedItDown(loss))
                {
                    // No damaging hit anywhere near as this piece let go: it was
                    // placed where it could not stand. Planning it back would
                    // only plant another.
                    Diagnostics.Log($"Innangard[rebuild]: a piece at {loss.Position} fell for want of support with "
                                    + "nothing struck nearby - it was placed where it could not stand; not planning it back");
                    continue;
                }
                Plan(loss);
            }
        }

        /// <summary>
        /// Did a damaging hit land near this place as the piece let go?
        /// </summary>
        private static bool SomethingKnockedItDown(Loss loss)
        {
            foreach (Removal strike in Struck)
            {
                // The window runs both ways. A strike at t=100 at (5,0,0) and a loss at t=112 at
                // (18,0,0) are 12 s and 13 m apart, within 15 s and 16 m, so they count as one
                // event.
                if (Mathf.Abs(strike.At - loss.At) <= Settle
                    && Vector3.Distance(strike.Position, loss.Position) <= CascadeRadius) return true;
            }
            return false;
        }

        private static bool FellWithARemoval(Loss loss)
        {
            foreach (Removal removal in Removals)
            {
                if (Mathf.Abs(removal.At - loss.At) <= Settle
                    && Vector3.Distance(removal.Position, loss.Position) <= CascadeRadius) return true;
            }
            return false;
        }

        private static void Plan(Loss loss)
        {
            GameObject original = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(loss.Prefab)
                : null;
            GameObject prefab = PlanPieceDB.For(original);
            if (original == null || prefab == null) return;

            // Two accidents must not turn into a plan.
            if (AlreadyPlanned(loss)) return;
            if (BuildSite.AlreadyBuilt(original, loss.Position)) return;

            GameObject go = UnityEngine.Object.Instantiate(prefab, loss.Position, loss.Rotation);
            // A scale with length under 0.01 (sqrMagnitude 0.0001) falls back to the prefab's own
            // scale.
            go.transform.localScale = loss.Scale.sqrMagnitude > 0.0001f
                ? loss.Scale
                : original.transform.localScale;

            ZNetView view = go.GetComponent<ZNetView>();
            PlanPiece plan = go.GetComponent<PlanPiece>();
            // A plan without a valid network record cannot be saved or configured, so it is
            // destroyed.
            if (view == null || !view.IsValid() || plan == null)
            {
                UnityEngine.Object.Destroy(go);
                return;
            }

            // The piece goes under a nearby repairs stake if there is one;
            // otherwise a new one is adopted for it.
            SiteStake mine = RepairStakeNear(loss.Position);
            // A stake that yields no key is treated as no stake at all.
            long key = mine != null ? mine.EnsureKey() : 0;
            if (key == 0) mine = null;
            PlanPiece.Configure(view.GetZDO(), original,
                                mine != null ? mine.Id : ZDOID.None, key);
            PlanPiece.MarkRebuild(view.GetZDO());

            // Adopt may also fail, and the log then reports that no stake was planted.
            if (mine == null) mine = BuildSite.Adopt(new List<PlanPiece> { plan }, RepairsName);
            Diagnostics.Log($"Innangard[rebuild]: {original.name} came down at {loss.Position} ({loss.Cause}); "
                            + $"planned back in under the repairs stake at {(mine != null ? mine.transform.position.ToString() : "nowhere - no stake could be planted")}");
        }

        /// <summary>Called by the builders when they come and make something stand.</summary>
        internal static void Worked()
        {
            _workedAt = Time.time;
        }

        /// <summary>
        /// Reports, at most once a minute, why planned-back pieces sit unworked.
        /// </summary>
        private static float _nextIdleReport;
        private const float IdleReportEvery = 60f;

        private static void ReportIdle()
        {
            if (Time.time < _nextIdleReport) return;
            _nextIdleReport = Time.time + IdleReportEvery;
            // Throttled to one check a minute, and silent while builders have worked in the last
            // 90 s.
            if (Time.time - _workedAt < 90f) return;

            int waiting = 0;
            int orphaned = 0;
            PlanPiece first = null;
            SiteStake stake = null;
            foreach (PlanPiece plan in PlanPiece.Instances)
            {
                if (plan == null || !plan.Valid) continue;
                SiteStake mine = SiteStake.Of(plan);
                // Counts plans marked as rebuilds, and any plan under a repairs stake.
                if (!plan.IsRebuild && (mine == null || !mine.IsRepairs)) continue;
                waiting++;
                if (mine == null) orphaned++;
                if (first == null) { first = plan; stake = mine; }
            }
            if (waiting == 0 || first == null) return;

            Diagnostics.Log($"Innangard[rebuild]: {waiting} lost piece(s) planned back in stand unraised "
                            + $"(first {first.Target?.name ?? "?"} at {first.transform.position}); "
                            + $"{WhyIdle(first, stake, orphaned)}");
        }

        private static string WhyIdle(PlanPiece plan, SiteStake stake, int orphaned)
        {
            Frithstone near = Frithstone.NearestTo(plan.transform.position, 0L);
            if (near == null || !Frithstone.CoversPointAt(near.transform.position, plan.transform.position))
                return "no loaded settlement covers it";

            bool staffed = false;
            foreach (SettlerController resident in near.Residents())
            {
                if (resident != null && resident.CurrentRole == SettlerRole.Builder) { staffed = true; break; }
            }
            if (!staffed) return "nobody in that settlement has the Builder craft";

            if (stake == null)
            {
                return $"{orphaned} have no stake; a builder plants one the next time it looks for work";
            }
            if (stake.State == SiteStake.StateBlocked)
            {
                string reason = stake.Reason;
                return "its stake is stopped: " + (string.IsNullOrEmpty(reason) ? "no reason recorded" : Localization.instance.Localize(reason));
            }
            return "the stake is open and no builder has taken it up (busy mending, or far from home)";
        }

        private static bool AlreadyPlanned(Loss loss)
        {
            foreach (PlanPiece plan in PlanPiece.Instances)
            {
                if (plan == null || !plan.Valid) continue;
                if (Vector3.Distance(plan.transform.position, loss.Position) <= 0.1f) return true;
            }
            return false;
        }

        private static SiteStake RepairStakeNear(Vector3 point)
        {
            SiteStake best = null;
            // Starting at StakeReach leaves out stakes beyond 40 m; the nearest wins, and on a tie
            // the later one.
            float bestDistance = StakeReach;
            foreach (SiteStake stake in SiteStake.Instances)
            {
                // Done stakes are never chosen.
                if (stake == null || !stake.Valid || stake.State == SiteStake.StateDone
                    || stake.BlueprintName != RepairsName) continue;
                float d = Vector3.Distance(stake.transform.position, point);
                if (d > bestDistance) continue;
                bestDistance = d;
                best = stake;
            }
            return best;
        }

        internal static bool InASettlement(Vector3 point)
        {
            // Goes by registry records, so a settlement counts here even when its hearth is not
            // loaded.
            foreach (FrithstoneRegistry.Record record in FrithstoneRegistry.All())
            {
                if (record != null && Frithstone.CoversPointAt(record.Position, point)) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Lost runs inside RPC_Remove, so the flag is already set when a deliberate removal reports
    /// its loss.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(WearNTear), "RPC_Remove")]
    internal static class DeliberateRemovalPatch
    {
        [HarmonyLib.HarmonyPrefix]
        private static void Prefix()
        {
            RebuildLost.Removing = true;
        }

        /// <summary>
        /// A finalizer runs even when RPC_Remove throws, so the flag cannot stay set.
        /// </summary>
        [HarmonyLib.HarmonyFinalizer]
        private static void Finalizer() { RebuildLost.Removing = false; }
    }
}
