/*
 * picks the obstacle a road-clearing settler should work on next, and wraps it so callers can
 * treat a choppable thing and a mineable thing the same way. Find sweeps cached logs, trees,
 * destructibles and MineRock5 rocks. It keeps those lying across the corridor around the leader's
 * position, following the road line when RoadCrew gives one, that the matching tool can handle,
 * and returns the one nearest the settler. Each filter stage is counted in a Sweep, so a failed
 * search can be logged with where the candidates dropped out.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Innangard.Trade
{
    internal sealed class RoadObstacle
    {
        /// <summary>
        /// exactly one of _timber and _rock is set by the constructors; every member below tests
        /// _timber and otherwise uses _rock.
        /// </summary>
        private readonly ChopTarget _timber;
        private readonly MineTarget _rock;
        /// <summary>
        /// slack added to Reach before anything is looked at, so a large object whose pivot lies
        /// beyond Reach can still count if some part of it reaches into the corridor.
        /// </summary>
        private const float LongestThing = 24f;
        private RoadObstacle(ChopTarget timber) { _timber = timber; }
        private RoadObstacle(MineTarget rock) { _rock = rock; }
        internal bool NeedsAxe { get { return _timber != null; } }
        internal int InstanceId { get { return _timber == null ? _rock.InstanceId : _timber.InstanceId; } }
        internal Vector3 Centre { get { return _timber == null ? _rock.Center : _timber.Center; } }
        internal bool IsValid() { return _timber == null ? _rock.IsValid() : _timber.IsValid(); }
        internal float ReadHealth() { return _timber == null ? _rock.ReadHealth() : _timber.ReadHealth(); }
        internal Vector3 ClosestPoint(Vector3 from)
        { return _timber == null ? _rock.ClosestPoint(from) : _timber.ClosestPoint(from); }
        internal string Kind
        {
            get
            {
                // a log is checked before a stump, so a target flagged as both reads as a log.
                if (_timber != null) return _timber.IsLog ? "log" : _timber.IsStump ? "stump" : "tree";
                return _rock.IsVein ? "vein" : "boulder";
            }
        }
        internal void ApplyManual(SettlerController settler, ItemDrop.ItemData tool, Vector3 point)
        {
            if (_timber != null) settler.ApplyManualChop(_timber, tool, point);
            else settler.ApplyManualPick(_rock, tool, point);
        }
        /// <summary>
        /// 1.5 m wider than the configured corridor, so with the default 2 m an object counts
        /// within 3.5 m of the line.
        /// </summary>
        private static float CorridorHalfWidth
        {
            get
            {
                return (InnConfig.RoadCorridorHalfWidth != null
                    ? InnConfig.RoadCorridorHalfWidth.Value : 2f) + 1.5f;
            }
        }
        private static float Reach
        {
            get
            {
                return InnConfig.RoadCrewClearReach != null
                    ? InnConfig.RoadCrewClearReach.Value : 14f;
            }
        }
        /// <summary>
        /// returns null, with an empty Sweep, when settler or leader is missing or neither tool is
        /// held; givenUp holds the instance ids of objects to skip. Distances to the corridor are
        /// measured from the leader, but the winner is the valid candidate nearest the settler.
        /// </summary>
        internal static RoadObstacle Find(SettlerController settler, Player leader,
            ItemDrop.ItemData axe, ItemDrop.ItemData pick, HashSet<int> givenUp, out Sweep counted)
        {
            Sweep sweep = new Sweep();
            counted = sweep;
            if (settler == null || leader == null || (axe == null && pick == null)) return null;
            Vector3 working = leader.transform.position;
            Vector3 onLine, across;
            bool onARoute = RoadCrew.TryRoadFrame(working, out onLine, out across);
            RoadObstacle best = null; float nearest = float.MaxValue;
            // the pivot is tested first. Only when it lies outside the corridor is the object's
            // closest point to the line (or to the leader, off a route) tested, so a long log
            // whose middle crosses the road still counts.
            void Consider(RoadObstacle candidate, GameObject what, int needs, int tier)
            {
                if (what == null || !what.activeInHierarchy || givenUp.Contains(what.GetInstanceID())) return;
                sweep.Seen++;
                Vector3 at = what.transform.position;
                float awayFromMe = Utils.DistanceXZ(at, working);
                // with the default Reach of 14, this drops anything more than 38 m away before the
                // costlier checks.
                if (awayFromMe > Reach + LongestThing) return;
                if (awayFromMe <= Reach) sweep.Near++;
                if (!InTheWay(at, working, onARoute, onLine, across))
                {
                    Vector3 nearestBit = candidate.ClosestPoint(onARoute ? onLine : working);
                    if (!InTheWay(nearestBit, working, onARoute, onLine, across))
                    {
                        if (awayFromMe <= Reach && (sweep.NearestRefused == null || awayFromMe < sweep.RefusedAway))
                        {
                            // what it is, and by how much it missed, so we can see whether
                            // the road line itself was to blame or the thing was to big.
                            Vector3 d = at - onLine; d.y = 0f;
                            sweep.NearestRefused = MaterialFilters.PrefabName(what);
                            sweep.RefusedAcross = onARoute ? Mathf.Abs(Vector3.Dot(d, across)) : awayFromMe;
                            sweep.RefusedAway = awayFromMe;
                        }
                        return;
                    }
                }
                sweep.OnTheLine++;
                // a tier of -1 means the tool had no shared data, and every candidate is then
                // refused; otherwise a candidate needing tier 2 is refused for a tier-1 tool.
                if (tier < 0 || needs > tier) return;
                sweep.ToolGoodEnough++;
                if (!candidate.IsValid()) return;
                // the one nearest to the settler wins.
                float away = Utils.DistanceXZ(settler.Position, what.transform.position);
                if (away < nearest) { nearest = away; best = candidate; }
            }
            // each tool's own tier is passed with the targets it handles, so a strong pick doesn't
            // let a weak axe take on hard trees.
            int toolTier = axe != null && axe.m_shared != null ? axe.m_shared.m_toolTier : -1;
            int pickTier = pick != null && pick.m_shared != null ? pick.m_shared.m_toolTier : -1;
            if (axe != null)
            {
                // logs answer to TreeLog, standing trees to TreeBase; trees carrying
                // something built are left alone.
                foreach (TreeLog log in SceneObjectCache.Get<TreeLog>(0.75f))
                    if (log != null) Consider(new RoadObstacle(new ChopTarget(log)),
                        log.gameObject, log.m_minToolTier, toolTier);
                foreach (TreeBase tree in SceneObjectCache.Get<TreeBase>(0.75f))
                    if (tree != null && !ChopTarget.CarriesSomethingBuilt(tree)
                        && !SettlementMarks.NeverCut(tree))
                        Consider(new RoadObstacle(new ChopTarget(tree)), tree.gameObject,
                            tree.m_minToolTier, toolTier);
            }
            // one pass over the remaining destructibles: stumps and undergrowth go to
            // the axe, mineable rock to the pick.
            foreach (Destructible piece in SceneObjectCache.Get<Destructible>(0.75f))
            {
                if (piece == null) continue;
                // the continue keeps a stump or bush from also being offered to the pick.
                if (axe != null && (ChopTarget.IsTreeStump(piece) || IsUndergrowth(piece)))
                { Consider(new RoadObstacle(new ChopTarget(piece)), piece.gameObject, piece.m_minToolTier, toolTier); continue; }
                if (pick != null && MineTarget.IsMineableRock(piece))
                    Consider(new RoadObstacle(new MineTarget(piece)), piece.gameObject, piece.m_minToolTier, pickTier);
            }
            if (pick != null)
            {
                // MineRock5 is not a Destructible, so it needs its own sweep.
                foreach (MineRock5 rock in SceneObjectCache.Get<MineRock5>(0.75f))
                    if (rock != null) Consider(new RoadObstacle(new MineTarget(rock)),
                        rock.gameObject, rock.m_minToolTier, pickTier);
            }
            // Sweep is a struct, so the earlier assignment gave counted a copy of the empty
            // counters. The local function changed the captured sweep, and this copies the final
            // counts out.
            counted = sweep;
            return best;
        }
        // bushes and shrubs by name only - never a TreeBase or a TreeLog.
        private static bool IsUndergrowth(Destructible piece)
        {
            // the prefab name is lowercased before matching, so names with a capital B or S match
            // too.
            if (piece == null) return false;
            if (piece.GetComponent<TreeBase>() != null || piece.GetComponent<TreeLog>() != null) return false;
            string name = MaterialFilters.PrefabName(piece.gameObject).ToLowerInvariant();
            return name.Contains("bush") || name.Contains("shrub");
        }
        /// <summary>
        /// off a route the corridor is a circle of CorridorHalfWidth around the leader; on a route
        /// it is a band, measured as the point's offset along across from the point on the line.
        /// With a unit across and the default 3.5 m, a point 3 m to the side is in the way and one
        /// 4 m away is not. Nothing beyond Reach counts in either case.
        /// </summary>
        private static bool InTheWay(Vector3 point, Vector3 working, bool onARoute,
            Vector3 onLine, Vector3 across)
        {
            if (Utils.DistanceXZ(point, working) > Reach) return false;
            if (!onARoute) return Utils.DistanceXZ(point, working) <= CorridorHalfWidth;
            Vector3 d = point - onLine; d.y = 0f;
            return Mathf.Abs(Vector3.Dot(d, across)) <= CorridorHalfWidth;
        }

        /// <summary>
        /// the counts narrow in order: seen, near (pivot within Reach), on the line, tool good
        /// enough. The refused fields describe only the closest candidate within Reach that was
        /// left out for lying off the line.
        /// </summary>
        internal struct Sweep
        {
            internal int Seen;
            internal int Near;
            internal int OnTheLine;
            internal int ToolGoodEnough;
            internal string NearestRefused;
            internal float RefusedAcross;
            internal float RefusedAway;
            public override string ToString()
            {
                string refused = NearestRefused == null ? string.Empty
                    : " nearestRefused=" + NearestRefused
                      + " across=" + RefusedAcross.ToString("0.0") + "m"
                      + " away=" + RefusedAway.ToString("0.0") + "m";
                return "seen=" + Seen + " near=" + Near + " onLine=" + OnTheLine
                    + " toolOK=" + ToolGoodEnough + refused;
            }
        }
    }
}
