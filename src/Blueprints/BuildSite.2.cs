using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Blueprints
{
    // The server-side end of planning: lay a captured building out as a
    // plan, and hand an abandoned plan-set to a hammer.
    //
    // Both paths share one rule, which is the whole point of the chosen
    // design (docs/BUILDING_BLUEPRINTS.md, "PLANNING"): the planned pieces
    // go straight onto the server. A plan is part of the world exactly like
    // a stake, so there is no sync to protect and nothing to persist -
    // logging out keeps the plan, logging back in shows it, and another
    // player's hammer plans the same ground.

    internal static class BuildSite
    {
        // The building's square grid: sixteen bearings to the turn.
        private const float RotationStep = 22.5f;

        // How far the stake stands out from the outermost door. Chairs can
        // sit a little way in front of an opening.
        private const float StandOff = 2.5f;

        // "The pieces are already there" must be tighter than any real gap:
        // captured positions are quantised at 0.01 m.
        private const float SamePlace = 0.4f;

        // A bearing is a square grid, and a player aims it sloppily enough
        // that even holding alt misses the dead-on detent by degrees. A stake
        // that lands anywhere else on the circle started its whole site off
        // the grid - the next capture then encoded a rotation its own pieces
        // off-grid and failed the step check. Snapping the bearing here pins
        // the grid to the place the player asked for rather than to wherever
        // the mouse happened to stop; a player who wanted an odd angle drags
        // every stake, so snapping what they pick up is never a fight.
        private static Quaternion OnTheGrid(Quaternion aimed)
        {
            float steps = aimed.eulerAngles.y;
            return Quaternion.Euler(0f,
                Mathf.Round(steps / RotationStep) * RotationStep, 0f);
        }

        internal sealed class Result
        {
            internal SiteStake Stake;
            internal int Placed;
            internal int Missing;     // piece prefabs the world no longer has
            internal int Standing;    // places already occupied by a real build
            internal readonly List<string> MissingPrefabs = new List<string>();
        }

        internal static Result Place(BlueprintLibrary.Reading reading, Vector3 origin,
            Quaternion rotation)
        {
            // The bearing is snapped before anything reads it, so the stake, every planned piece
            // and the stored inn_site_rot all share the same on-grid rotation. For example, an aim
            // of 31° rounds to 2 steps, which is 45°.
            rotation = OnTheGrid(rotation);
            var result = new Result();
            if (reading?.Blueprint == null || ZNetScene.instance == null) return result;

            GameObject stakePrefab = ZNetScene.instance.GetPrefab("Innangard_SiteStake");
            if (stakePrefab == null)
            {
                Jotunn.Logger.LogWarning("Innangard: the plan piece prefabs are not"
                    + " registered; cannot lay out a site.");
                return result;
            }

            // The stake stands near the door and faces the house.
            Vector3 stakeAt = StakeSpot(reading.Blueprint, origin, rotation,
                out Quaternion stakeFacing);
            // Lift raises the stake by however far its mesh reaches below its origin, so its base
            // sits on the ground height that StakeSpot found.
            stakeAt.y += Lift(stakePrefab);

            GameObject stakeObject = Object.Instantiate(stakePrefab, stakeAt, stakeFacing);
            var stake = stakeObject.GetComponent<SiteStake>();
            var stakeView = stakeObject.GetComponent<ZNetView>();
            // If the stake has no valid ZNetView it has no ZDO to hold the site keys or give
            // pieces an id to bind to, so it is destroyed and no pieces are laid.
            if (stake == null || stakeView == null || !stakeView.IsValid())
            {
                Object.Destroy(stakeObject);
                return result;
            }
            stakeView.GetZDO().Set("inn_site_bp", reading.Blueprint.Name);
            // The file name on disk is what pins the build to the same
            // captured kind for a player standing at the stake. It is
            // written for every site, falling back to the blueprint's name
            // when it has no file of its own.
            stakeView.GetZDO().Set("inn_site_file",
                reading.Blueprint.SourceFile ?? reading.Blueprint.Name);
            stakeView.GetZDO().Set("inn_site_origin", origin);
            stakeView.GetZDO().Set("inn_site_rot", rotation);
            stakeView.GetZDO().Set("inn_site_state", 0);
            result.Stake = stake;
            // Every plan piece is bound to this id, and StakeIsGone later checks that this ZDO
            // still exists.
            ZDOID site = stakeView.GetZDO().m_uid;

            // One plan piece per structure part, all on the server, all
            // bound to the same stake, each carrying - and therefore
            // drawing - the place it will be built.
            var missingNames = new HashSet<string>();
            // A missing prefab counts once for each occurrence in Missing, but its name appears
            // only once in MissingPrefabs, because the HashSet filters repeats.
            foreach (BlueprintPiece piece in reading.Blueprint.Pieces)
            {
                GameObject built = ZNetScene.instance.GetPrefab(piece.Name);
                GameObject plan = PlanPieceDB.For(built);
                if (built == null || plan == null)
                {
                    result.Missing++;
                    if (missingNames.Add(piece.Name))
                        result.MissingPrefabs.Add(piece.Name + (built == null
                            ? " (no such prefab)" : " (no plan piece prepared)"));
                    continue;
                }

                Vector3 position = origin + rotation * piece.Position;
                Quaternion pieceRotation = rotation * piece.Rotation;

                // This check is what makes laying the same blueprint twice at the same origin add
                // nothing where real pieces already stand.
                if (AlreadyBuilt(built, position))
                {
                    result.Standing++;   // laid once already; a repeat is a no-op
                    continue;
                }

                GameObject planObject = Object.Instantiate(plan, position, pieceRotation);
                // A recorded scale of near zero, where the squared length is 0.0001 or less,
                // counts as unrecorded and falls back to the built prefab's own scale.
                planObject.transform.localScale = piece.Scale.sqrMagnitude > 0.0001f
                    ? piece.Scale : built.transform.localScale;

                var planView = planObject.GetComponent<ZNetView>();
                if (planView == null || !planView.IsValid())
                {
                    Object.Destroy(planObject);
                    continue;
                }
                PlanPiece.Configure(planView.GetZDO(), built, site);
                result.Placed++;
            }

            // Standing is not included in this log line, so parts that were skipped for standing
            // count in neither number.
            Diagnostics.Log($"Innangard[plan]: laid out '{reading.Blueprint.Name}'"
                + $" - {result.Placed} planned, {result.Missing} skipped");
            return result;
        }

        // Nearest live stake within `radius` of a point.
        internal static SiteStake Nearest(Vector3 point, float radius)
        {
            SiteStake best = null;
            // Starting from radius with a <= test means a stake at exactly radius still counts. On
            // equal distances the later instance wins.
            float bestDistance = radius;
            for (int i = 0; i < SiteStake.Instances.Count; i++)
            {
                SiteStake stake = SiteStake.Instances[i];
                if (stake == null || !stake.Valid) continue;
                float d = Vector3.Distance(stake.transform.position, point);
                if (d <= bestDistance)
                {
                    bestDistance = d;
                    best = stake;
                }
            }
            return best;
        }

        // ----- where the stake stands -------------------------------------

        // The builder, relative to the doors it must not block: at the
        // ground point beyond the outermost door, facing back into the
        // house. A site with no door (a furnace on the ground) stands in
        // front of the build's nearest edge instead.
        private static Vector3 StakeSpot(Blueprint blueprint, Vector3 origin,
            Quaternion rotation, out Quaternion facing)
        {
            facing = rotation;
            Vector3 middle = Vector3.zero;
            int parts = 0;
            float lowest = float.MaxValue;
            float furthest = 0f;

            var doors = new List<Vector3>();
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                middle += piece.Position;
                parts++;
                lowest = Mathf.Min(lowest, piece.Position.y);
                // furthest starts at 0 and only ever goes lower, so it holds the most negative z
                // and never rises above zero.
                furthest = Mathf.Min(furthest, piece.Position.z);
                GameObject prefab = ZNetScene.instance.GetPrefab(piece.Name);
                if (prefab?.GetComponent<Door>() != null)
                    doors.Add(piece.Position);
            }
            // An empty blueprint puts the stake on the origin itself, without the ground lookup
            // and with the un-turned rotation.
            if (parts == 0) return origin;
            middle /= parts;

            Vector3 ground;
            if (Outermost(doors, middle, out Vector3 exit))
            {
                // The same bearing from the middle, out through the door.
                Vector3 outward = exit - middle;
                outward.y = 0f;
                // If the door sits within 0.1 m of the middle horizontally, there is no usable
                // direction, so the stake falls back to the build's local back.
                outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.back;
                ground = exit + outward * StandOff;
            }
            else
            {
                // With no door, the stake stands StandOff behind the lowest z, which is in front
                // of the build's nearest edge on its local axes.
                ground = new Vector3(middle.x, 0f, furthest - StandOff);
            }
            // The grid bottom is the one thing every decoration stands on,
            // wherever its origin was recorded.
            ground.y = lowest;

            Vector3 world = origin + rotation * ground;
            // Setting y from the ground overrides the lowest-piece height, so that height only
            // affects where rotation * ground lands in x and z.
            world.y = Ground(world);
            Vector3 ahead = origin + rotation * new Vector3(middle.x, ground.y, middle.z) - world;
            ahead.y = 0f;
            if (ahead.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(ahead);
            return world;
        }

        // Of the doors, the one out in front: the largest horizontal offset
        // from `middle`, ties broken by the build's own axes so the answer
        // is the same on every machine. The last key decides a building the
        // players sit *inside*, where every Y agrees and the middle is out
        // of the footprint - the stake has to stand somewhere, and a
        // position beats an iteration order that varies between runs.
        private static bool Outermost(List<Vector3> doors, Vector3 middle, out Vector3 chosen)
        {
            chosen = Vector3.zero;
            float best = -1f;
            foreach (Vector3 door in doors)
            {
                float d = new Vector2(door.x - middle.x, door.z - middle.z).sqrMagnitude;
                // Distances within 0.0001 of each other count as a tie, and Ahead decides it. The
                // first door always wins, because best starts at -1.
                if (d > best + 0.0001f
                    || (Mathf.Abs(d - best) <= 0.0001f && Ahead(door, chosen)))
                {
                    best = d;
                    chosen = door;
                }
            }
            return doors.Count > 0;
        }

        private static bool Ahead(Vector3 candidate, Vector3 held)
        {
            // The tie order is smaller x, then smaller z, then smaller y, all in blueprint-local
            // coordinates.
            if (!Mathf.Approximately(candidate.x, held.x)) return candidate.x < held.x;
            if (!Mathf.Approximately(candidate.z, held.z)) return candidate.z < held.z;
            return candidate.y < held.y;
        }

        // Settled ground at a spot: the solid height found from a little
        // above it, failing that the terrain's ground height there, and
        // only when neither says anything the caller's own y.
        internal static float Ground(Vector3 world)
        {
            if (ZoneSystem.instance == null) return world.y;
            // The probe starts 12 m above the spot so it finds the surface even when the spot is
            // slightly below it.
            if (ZoneSystem.instance.GetSolidHeight(world + Vector3.up * 12f, out float solid,
                    1000))
                return solid;
            float terrain = ZoneSystem.instance.GetGroundHeight(world);
            // A terrain height of -1000 or less counts as no answer.
            return terrain > -1000f ? terrain : world.y;
        }

        // How far the prefab's lowest corner stands below its origin, so the
        // stake is seated on the ground instead of buried to its waist or
        // floating.
        private static float Lift(GameObject prefab)
        {
            float lowest = 0f;
            bool any = false;
            float scaleY = prefab.transform.localScale.y;
            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;
                Bounds b = mesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    Vector3 corner = new Vector3(
                        (c & 1) == 0 ? b.min.x : b.max.x,
                        (c & 2) == 0 ? b.min.y : b.max.y,
                        (c & 4) == 0 ? b.min.z : b.max.z);
                    // Every mesh corner is brought into the prefab root's space, then scaled by
                    // the root's y scale, because the stake is instantiated at that scale.
                    float y = prefab.transform.InverseTransformPoint(
                        filter.transform.TransformPoint(corner)).y * scaleY;
                    if (!any || y < lowest) { lowest = y; any = true; }
                }
            }
            // Only a mesh that reaches below the origin lifts the stake. A prefab whose mesh lies
            // entirely above it gets 0.
            return any ? Mathf.Max(0f, -lowest) : 0f;
        }

        // ----- abandoned plans --------------------------------------------

        // Plants a fresh stake for planned pieces whose own stake is gone -
        // burned, blown up, or switched off - and adopts the pieces, so the
        // build is one hammer away again. The equivalent of hiding a ship's
        // hull: nothing was lost, the thing that was holding it false was.
        // Runs on the server only.
        internal static SiteStake Adopt(List<PlanPiece> orphans)
        {
            if (orphans == null || orphans.Count == 0 || ZNetScene.instance == null) return null;
            GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_SiteStake");
            if (prefab == null) return null;

            Vector3 at = AdoptedStakeSpot(orphans, prefab, out Quaternion facing);

            GameObject stakeObject = Object.Instantiate(prefab, at, facing);
            var stake = stakeObject.GetComponent<SiteStake>();
            var view = stakeObject.GetComponent<ZNetView>();
            if (stake == null || view == null || !view.IsValid())
            {
                Object.Destroy(stakeObject);
                return null;
            }
            // An adopted stake has no blueprint, file, origin or rotation, so only the display key
            // and state are written.
            view.GetZDO().Set("inn_site_bp", "$inn_site_orphaned");
            view.GetZDO().Set("inn_site_state", 0);

            ZDOID site = view.GetZDO().m_uid;
            // The pieces are rebound only after the new stake's ZDO exists, so they always point
            // at a live id.
            foreach (PlanPiece piece in orphans) piece.Rebind(site);
            Diagnostics.Log($"Innangard[plan]: {orphans.Count} planned piece(s) had lost"
                + $" their stake; planted a new one at {at}");
            return stake;
        }

        // The door furthest out from the middle of the orphans, or the
        // furthest piece when nothing carries a door (a furnace planned on
        // the ground). Unlike StakeSpot there is no blueprint to ask, so
        // "furthest from the middle of the orphans" stands in for "furthest
        // in a direction the build does not occupy".
        private static Vector3 AdoptedStakeSpot(List<PlanPiece> orphans,
            GameObject prefab, out Quaternion facing)
        {
            facing = Quaternion.identity;
            Vector3 middle = Vector3.zero;
            float lowest = float.MaxValue;
            var doors = new List<Vector3>();
            foreach (PlanPiece piece in orphans)
            {
                Vector3 at = piece.transform.position;
                middle += at;
                lowest = Mathf.Min(lowest, at.y);
                if (piece.Target != null && piece.Target.GetComponent<Door>() != null)
                    doors.Add(at);
            }
            middle /= orphans.Count;
            // The middle takes the lowest y so that the facing below ignores height.
            middle.y = lowest;

            float best = -1f;
            Vector3 chosen = middle;
            foreach (Vector3 door in doors)
            {
                float d = new Vector2(door.x - middle.x, door.z - middle.z).sqrMagnitude;
                if (d > best) { best = d; chosen = door; }
            }
            // best stays negative only when no orphan was a door, because any door sets best to 0
            // or more.
            if (best < 0f)
            {
                foreach (PlanPiece piece in orphans)
                {
                    Vector3 at = piece.transform.position;
                    float d = new Vector2(at.x - middle.x, at.z - middle.z).sqrMagnitude;
                    if (d > best) { best = d; chosen = at; }
                }
            }

            Vector3 outward = chosen - middle;
            outward.y = 0f;
            outward = outward.sqrMagnitude > 0.01f ? outward.normalized : Vector3.back;
            Vector3 at2 = chosen + outward * StandOff;
            at2.y = Ground(at2) + Lift(prefab);

            Vector3 ahead = new Vector3(middle.x, at2.y, middle.z) - at2;
            ahead.y = 0f;
            if (ahead.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(ahead);
            return at2;
        }

        // Planned pieces sitting within `radius` of a spot whose own stake
        // no longer exists. Found by the pieces, not by scanning instances,
        // because a stake can disappear without ever passing through here.
        internal static List<PlanPiece> Orphans(Vector3 near, float radius)
        {
            var found = new List<PlanPiece>();
            for (int i = 0; i < PlanPiece.Instances.Count; i++)
            {
                PlanPiece piece = PlanPiece.Instances[i];
                if (piece == null || !piece.Valid) continue;
                if (Vector3.Distance(piece.transform.position, near) > radius) continue;
                if (StakeIsGone(piece.SiteId)) found.Add(piece);
            }
            return found;
        }

        private static bool StakeIsGone(ZDOID site)
        {
            if (SiteStake.Find(site) != null) return false;
            // A piece that was never bound counts as orphaned at once.
            if (site == ZDOID.None) return true;
            // A site the DB knows but whose instance is not loaded is not
            // abandoned - its stake is just out of range. Only a ZDO that is
            // gone counts.
            return ZDOMan.instance == null || ZDOMan.instance.GetZDO(site) == null;
        }

        // ----- the guard against doubling ---------------------------------

        // Whether the finished building already stands here: a real piece,
        // not one of ours, of the same kind, in the same place.
        private static bool AlreadyBuilt(GameObject prefab, Vector3 position)
        {
            int hash = prefab.name.GetStableHashCode();
            foreach (Collider collider in Physics.OverlapSphere(position, SamePlace))
            {
                Piece piece = collider?.GetComponentInParent<Piece>();
                if (piece == null || piece.GetComponent<PlanPiece>() != null) continue;

                GameObject other = ZNetScene.instance?.GetPrefab(
                    Utils.GetPrefabName(piece.gameObject));
                if (other != null && other.name.GetStableHashCode() == hash
                    && Vector3.Distance(piece.transform.position, position) <= SamePlace)
                    return true;
            }
            return false;
        }
    }
}
