using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Lays out a blueprint as a site: a stake planted outside the plan, and a plan piece on every point of
    /// the blueprint where the real piece is not already standing. Every plan piece is bound to the stake.
    /// </summary>
    internal static class BuildSite
    {
        /// <summary>What laying a site tells its caller - enough to print in chat.</summary>
        internal sealed class Result
        {
            internal SiteStake Stake;
            internal int Placed;
            internal int Missing;
            internal int Standing;
            internal readonly List<string> MissingPrefabs = new List<string>();
        }

        /// <summary>How far outside the plan the stake stands.</summary>
        private const float StandOff = 2.5f;
        /// <summary>Two keyless plan pieces this close belong to the same building.</summary>
        private const float SameBuilding = 6f;
        /// <summary>
        /// How far an old stake may stand from a keyless building's pieces and still be the stake that
        /// building belongs to.
        /// </summary>
        private const float OldStakeReach = 12f;
        /// <summary>
        /// Within this of the spot a piece would be laid, the piece is already there.
        /// </summary>
        private const float SamePlace = 0.4f;

        /// <summary>
        /// Snapped to the 22.5 degrees the hammer itself turns by, so a building laid here fits the ones
        /// laid by hand.
        /// </summary>
        internal const float RotationStep = 22.5f;

        /// <summary>
        /// Only the yaw survives, rounded to the nearest 22.5 degree step; pitch and roll are
        /// dropped. Example: a yaw of 100 gives 100 / 22.5 = 4.44, which rounds to 4, so 90
        /// degrees. A yaw of 350 rounds to 16 steps, which is 360, the same as 0.
        /// </summary>
        private static Quaternion OnTheGrid(Quaternion aimed)
        {
            float yaw = aimed.eulerAngles.y;
            return Quaternion.Euler(0f, Mathf.Round(yaw / RotationStep) * RotationStep, 0f);
        }

        /// <summary>
        /// Reads the blueprint as a site: a stake, and one plan piece for each thing the blueprint says stands
        /// there, unless that thing is already built on the spot.
        /// </summary>
        internal static Result Place(BlueprintLibrary.Reading reading, Vector3 origin, Quaternion rotation)
        {
            // Snapped before anything reads it, so the rotation stored on the stake and the
            // rotation of every piece are the same snapped one.
            rotation = OnTheGrid(rotation);

            Result result = new Result();
            // On a null reading or no scene the caller gets an empty Result: Stake is null and
            // every count is zero.
            if (reading?.Blueprint == null || ZNetScene.instance == null) return result;

            GameObject stakePrefab = ZNetScene.instance.GetPrefab("Innangard_SiteStake");
            if (stakePrefab == null)
            {
                Jotunn.Logger.LogWarning("Innangard: the plan piece prefabs are not registered; cannot lay out a site.");
                return result;
            }

            Vector3 stakeSpot = StakeSpot(reading.Blueprint, origin, rotation, out Quaternion facing);
            // Raised so the lowest point of the stake's mesh rests on the ground instead of
            // sinking into it.
            stakeSpot.y += Lift(stakePrefab);

            GameObject stakeObject = Object.Instantiate(stakePrefab, stakeSpot, facing);
            SiteStake stake = stakeObject.GetComponent<SiteStake>();
            ZNetView stakeView = stakeObject.GetComponent<ZNetView>();
            // If the stake cannot exist on the network, nothing is laid and Stake stays null.
            if (stake == null || stakeView == null || !stakeView.IsValid())
            {
                Object.Destroy(stakeObject);
                return result;
            }

            // Name the blueprint on the stake before anything references it: the pieces bind to the stake.
            stakeView.GetZDO().Set("inn_site_bp", reading.Blueprint.Name);
            // A blueprint with no source file is recorded under its name.
            stakeView.GetZDO().Set("inn_site_file", reading.Blueprint.SourceFile ?? reading.Blueprint.Name);
            stakeView.GetZDO().Set("inn_site_origin", origin);
            stakeView.GetZDO().Set("inn_site_rot", rotation);
            stakeView.GetZDO().Set("inn_site_state", SiteStake.States.Planned);
            result.Stake = stake;

            ZDOID stakeId = stakeView.GetZDO().m_uid;
            // Minted once, before the pieces, so none of them is planted keyless.
            long siteKey = stake.EnsureKey();

            // Missing counts every skipped piece, while MissingPrefabs lists each prefab name
            // once. Example: three pieces of one unknown prefab give Missing 3 and a single entry.
            HashSet<string> missing = new HashSet<string>();
            foreach (BlueprintPiece piece in reading.Blueprint.Pieces)
            {
                GameObject real = ZNetScene.instance.GetPrefab(piece.Name);
                GameObject plan = PlanPieceDB.For(real);
                if (real == null || plan == null)
                {
                    result.Missing++;
                    if (missing.Add(piece.Name))
                        result.MissingPrefabs.Add(piece.Name + (real == null ? " (no such prefab)" : " (no plan piece prepared)"));
                    continue;
                }

                // Blueprint positions are relative to the origin and are turned by the snapped
                // rotation.
                Vector3 position = origin + rotation * piece.Position;
                Quaternion pieceRotation = rotation * piece.Rotation;

                // A real piece of the same prefab already on the spot is counted as Standing, and
                // no plan piece is laid over it.
                if (AlreadyBuilt(real, position))
                {
                    result.Standing++;
                    continue;
                }

                GameObject pieceObject = Object.Instantiate(plan, position, pieceRotation);
                // The recorded scale may be zero for files written when scale was not captured. Fall back to
                // the prefab's own scale rather than producing an invisible zero-scale plan piece.
                pieceObject.transform.localScale = piece.Scale.sqrMagnitude > 0.0001f
                    ? piece.Scale : real.transform.localScale;

                ZNetView view = pieceObject.GetComponent<ZNetView>();
                // A piece that fails here is destroyed and counted nowhere, so Placed + Missing +
                // Standing can fall short of the blueprint's piece count.
                if (view == null || !view.IsValid())
                {
                    Object.Destroy(pieceObject);
                    continue;
                }

                PlanPiece.Configure(view.GetZDO(), real, stakeId, siteKey);
                result.Placed++;
            }

            Diagnostics.Log(
                $"Innangard[plan]: laid out '{reading.Blueprint.Name}' - {result.Placed} planned, {result.Missing} skipped");
            return result;
        }

        /// <summary>
        /// The nearest valid stake within the radius of a point, or null when there is none.
        /// </summary>
        internal static SiteStake Nearest(Vector3 point, float radius)
        {
            // A stake exactly at the radius still counts. Because only a greater distance is
            // skipped, a later stake at an equal distance replaces an earlier one.
            SiteStake nearest = null;
            float best = radius;

            for (int i = 0; i < SiteStake.Instances.Count; i++)
            {
                SiteStake stake = SiteStake.Instances[i];
                if (stake == null || !stake.Valid) continue;

                float distance = Vector3.Distance(stake.transform.position, point);
                if (distance > best) continue;

                best = distance;
                nearest = stake;
            }

            return nearest;
        }

        /// <summary>
        /// A spot for the stake on the outside of the plan, and the way it should face. The stake stands a
        /// little out from the door that reaches furthest from the plan's middle, or a little out behind the
        /// plan when it has no door, and it faces the plan's middle.
        /// </summary>
        private static Vector3 StakeSpot(Blueprint blueprint, Vector3 origin, Quaternion rotation, out Quaternion facing)
        {
            // An empty blueprint returns the origin unchanged, with facing left as the rotation
            // and no ground probe.
            facing = rotation;
            Vector3 middle = Vector3.zero;
            int counted = 0;
            float low = float.MaxValue;
            // Back starts at zero, so the stake always stands at least StandOff behind the
            // origin's z. Example: with every piece at z 3 to 10, back stays 0 and the stake goes
            // to z -2.5.
            float back = 0f;
            List<Vector3> doors = new List<Vector3>();
            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                middle += piece.Position;
                counted++;
                low = Mathf.Min(low, piece.Position.y);
                back = Mathf.Min(back, piece.Position.z);
                GameObject prefab = ZNetScene.instance.GetPrefab(piece.Name);
                // A piece whose prefab is not found is not counted as a door.
                if (prefab?.GetComponent<Door>() != null) doors.Add(piece.Position);
            }
            if (counted == 0) return origin;

            middle /= counted;
            Vector3 plan;
            Vector3 outside;
            if (Outermost(doors, middle, out outside))
            {
                Vector3 away = outside - middle;
                away.y = 0f;
                // A door straight above the middle gives no direction, so the stake steps out
                // toward the plan's back.
                away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back;

                plan = outside + away * StandOff;
            }
            else
            {
                plan = new Vector3(middle.x, 0f, back - StandOff);
            }

            // This height is only the starting point for the ground probe; Ground replaces it.
            plan.y = low;
            Vector3 spot = origin + rotation * plan;
            spot.y = Ground(spot);

            // Face the middle of the plan.
            Vector3 direction = origin + rotation * new Vector3(middle.x, plan.y, middle.z) - spot;
            direction.y = 0f;
            // If the stake ends up on the middle, it keeps facing along the plan's rotation.
            if (direction.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(direction);

            return spot;
        }

        /// <summary>
        /// The door that reaches furthest from the middle - the outermost, which is the one to stand beside.
        /// Reports whether there was one at all.
        /// </summary>
        private static bool Outermost(List<Vector3> doors, Vector3 middle, out Vector3 chosen)
        {
            chosen = Vector3.zero;
            float most = -1f;
            foreach (Vector3 spot in doors)
            {
                Vector2 flat = new Vector2(spot.x - middle.x, spot.z - middle.z);
                float reach = flat.sqrMagnitude;
                // A door that reaches clearly less far than the current choice is skipped. A door
                // within 0.0001 of the same squared reach counts as a tie and goes to Ahead.
                if (reach <= most + 0.0001f && Mathf.Abs(reach - most) > 0.0001f) continue;
                if (reach <= most + 0.0001f && !Ahead(spot, chosen)) continue;

                most = reach;
                chosen = spot;
            }
            // With no doors, chosen stays at zero and false tells the caller to ignore it.
            return doors.Count > 0;
        }

        /// <summary>
        /// Breaks a tie between two doors that reach equally far: the lower x wins, then the lower z, then
        /// the lower y.
        /// </summary>
        private static bool Ahead(Vector3 candidate, Vector3 held)
        {
            if (!Mathf.Approximately(candidate.x, held.x)) return candidate.x < held.x;
            if (!Mathf.Approximately(candidate.z, held.z)) return candidate.z < held.z;
            return candidate.y < held.y;
        }

        /// <summary>The ground at a world position: solid first so a floor can hold the stake, terrain as the
        /// fallback.</summary>
        internal static float Ground(Vector3 world)
        {
            // With no zone system the height is left as given.
            if (ZoneSystem.instance == null) return world.y;
            float solid;
            if (ZoneSystem.instance.GetSolidHeight(world + Vector3.up * 12f, out solid, 1000)) return solid;
            float terrain = ZoneSystem.instance.GetGroundHeight(world);
            // A terrain height of -1000 or lower is taken as no ground, and the input height is
            // kept.
            return terrain > -1000f ? terrain : world.y;
        }

        /// <summary>
        /// How far below the piece's own origin its meshes reach, in its own local terms. Zero for anything
        /// whose origin already sits on its lowest vertex.
        /// </summary>
        private static float Lift(GameObject prefab)
        {
            float lowest = 0f;
            bool any = false;
            // Measure the mesh as the world will see it.
            float scale = prefab.transform.localScale.y;

            foreach (MeshFilter filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter.sharedMesh;
                if (mesh == null) continue;

                Bounds bounds = mesh.bounds;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 local = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);

                    // The corner goes from the child mesh's space, through the world, into the
                    // root's space, so child offsets and rotations are counted. Inactive children
                    // are included.
                    float height = prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(local)).y * scale;
                    if (any && height >= lowest) continue;
                    lowest = height;
                    any = true;
                }
            }

            // Never negative: a mesh that sits wholly above its origin gives no lift.
            return any ? Mathf.Max(0f, -lowest) : 0f;
        }

        /// <summary>
        /// Plants a new stake beside pieces that have lost theirs, and binds them to it.
        ///
        /// Without it every orphaned piece keeps pointing at a stake that no longer exists.
        /// </summary>
        internal static SiteStake Adopt(List<PlanPiece> orphans, string name = "$inn_site_orphaned")
        {
            // Returns null and plants nothing for a null or empty list, or when there is no scene.
            if (orphans == null || orphans.Count == 0 || ZNetScene.instance == null) return null;

            GameObject prefab = ZNetScene.instance.GetPrefab("Innangard_SiteStake");
            if (prefab == null) return null;

            Vector3 spot = AdoptedStakeSpot(orphans, prefab, out Quaternion facing);

            GameObject obj = Object.Instantiate(prefab, spot, facing);
            SiteStake stake = obj.GetComponent<SiteStake>();
            ZNetView view = obj.GetComponent<ZNetView>();
            if (stake == null || view == null || !view.IsValid())
            {
                Object.Destroy(obj);
                return null;
            }

            // Only the name and state are set here; unlike Place, no blueprint file, origin or
            // rotation is recorded.
            view.GetZDO().Set("inn_site_bp", name);
            view.GetZDO().Set("inn_site_state", SiteStake.States.Planned);
            // Identity goes in before any piece is rebound to it, so none of them is ever pointing at a key
            // that does not exist yet.
            stake.EnsureKey();

            foreach (PlanPiece orphan in orphans) orphan.Rebind(stake);

            Diagnostics.Log(
                $"Innangard[plan]: {orphans.Count} planned piece(s) had lost their stake; planted a new one ('{name}') at {spot}");
            return stake;
        }

        /// <summary>
        /// Where to plant a replacement for a stake that has been lost, in terms of the pieces that are left:
        /// a little out from the outermost door, or from the outermost piece when there is no door, facing
        /// the middle of the pieces.
        /// </summary>
        private static Vector3 AdoptedStakeSpot(List<PlanPiece> orphans, GameObject prefab, out Quaternion facing)
        {
            facing = Quaternion.identity;
            Vector3 middle = Vector3.zero;
            float low = float.MaxValue;
            List<Vector3> doors = new List<Vector3>();
            Vector3 outermostDoor = Vector3.zero;
            float reach = -1f;
            foreach (PlanPiece orphan in orphans)
            {
                Vector3 at = orphan.transform.position;
                middle += at;
                low = Mathf.Min(low, at.y);
                // A piece with no Target is not counted as a door.
                if (orphan.Target != null && orphan.Target.GetComponent<Door>() != null) doors.Add(at);
            }
            // Count is never zero here, because the only caller returns early on an empty list.
            middle /= orphans.Count;
            middle.y = low;

            foreach (Vector3 door in doors)
            {
                Vector2 flat = new Vector2(door.x - middle.x, door.z - middle.z);
                float far = flat.sqrMagnitude;
                // Strictly greater, so among equally far doors the first in the list wins.
                if (far > reach)
                {
                    reach = far;
                    outermostDoor = door;
                }
            }

            Vector3 standOff = middle;
            // A reach of zero or more means at least one door was seen.
            if (reach >= 0f)
            {
                standOff = outermostDoor;
            }
            else
            {
                foreach (PlanPiece orphan in orphans)
                {
                    Vector3 at = orphan.transform.position;
                    Vector2 flat = new Vector2(at.x - middle.x, at.z - middle.z);
                    float far = flat.sqrMagnitude;
                    if (far > reach)
                    {
                        reach = far;
                        standOff = at;
                    }
                }
            }

            Vector3 away = standOff - middle;
            away.y = 0f;
            // With a single orphan, away is zero, so the stake goes StandOff toward world -z.
            away = away.sqrMagnitude > 0.01f ? away.normalized : Vector3.back;
            // The marker stands off the outside of the building and faces its middle.
            {
                Vector3 plan = standOff + away * StandOff;
                // The probe starts from the stand-off point's own height, which may be a door's
                // height and not the lowest piece's.
                plan.y = Ground(plan) + Lift(prefab);
                Vector3 spot = plan;
                Vector3 direction = new Vector3(middle.x, spot.y, middle.z) - spot;
                direction.y = 0f;
                if (direction.sqrMagnitude > 0.01f) facing = Quaternion.LookRotation(direction);
                return spot;
            }
        }

        /// <summary>
        /// The orphaned pieces near a point: placed along a plan, but with no stake under them at all.
        /// </summary>
        /// <remarks>
        /// It is bounded to the radius around the point, because pieces far away have nothing to do with a
        /// stake here.
        /// </remarks>
        internal static List<PlanPiece> Orphans(Vector3 near, float radius)
        {
            List<PlanPiece> found = new List<PlanPiece>();
            for (int i = 0; i < PlanPiece.Instances.Count; i++)
            {
                PlanPiece plan = PlanPiece.Instances[i];
                if (plan == null || !plan.Valid) continue;
                if (Vector3.Distance(plan.transform.position, near) > radius) continue;
                if (!StakeIsGone(plan)) continue;
                found.Add(plan);
            }
            return found;
        }

        /// <summary>
        /// Hands back a stake for every building among the orphans, and returns the first of them.
        /// </summary>
        /// <remarks>
        /// Keyless pieces are grouped by where they sit rather than as one heap: one marker cannot serve two
        /// buildings. Keyed pieces are grouped by their key.
        /// </remarks>
        internal static SiteStake AdoptAll(List<PlanPiece> orphans)
        {
            if (orphans == null || orphans.Count == 0) return null;

            SiteStake first = null;
            // Keeps a keyless piece already pulled into an earlier building from seeding a second
            // one.
            HashSet<PlanPiece> placed = new HashSet<PlanPiece>();

            // Keyed orphans stay with the building their key names however far apart they have drifted, so
            // they are gathered by identity, not by where they happen to sit.
            Dictionary<long, List<PlanPiece>> keyed = new Dictionary<long, List<PlanPiece>>();
            foreach (PlanPiece plan in orphans)
            {
                if (plan == null || !plan.Valid || placed.Contains(plan)) continue;

                long key = plan.SiteKey;
                if (key != 0L)
                {
                    if (!keyed.TryGetValue(key, out List<PlanPiece> sibling)) keyed[key] = sibling = new List<PlanPiece>();
                    sibling.Add(plan);
                    placed.Add(plan);
                    continue;
                }

                // The building grows over every loaded keyless plan piece, not just this list. It
                // can take in pieces beyond the radius the orphans were gathered from.
                List<PlanPiece> building = KeylessBuilding(plan);
                foreach (PlanPiece member in building) placed.Add(member);

                SiteStake adopted = Readopt(building, keyless: true);
                first = first ?? adopted;
            }

            foreach (List<PlanPiece> building in keyed.Values)
            {
                SiteStake adopted = Readopt(building, keyless: false);
                first = first ?? adopted;
            }

            return first;
        }

        /// <summary>
        /// Every keyless plan within reach of the seed, and of one another - a building's members chain rather
        /// than all sitting within reach of any one of them, so this is the transitive closure of that.
        /// </summary>
        internal static List<PlanPiece> KeylessBuilding(PlanPiece seed)
        {
            // The seed is included whatever its key or validity.
            List<PlanPiece> building = new List<PlanPiece> { seed };
            HashSet<PlanPiece> taken = new HashSet<PlanPiece> { seed };
            // The list grows while it is walked by index, so pieces added later are searched from
            // too. Example: pieces at 0, 5 and 10 along a line all join, though 10 is beyond
            // SameBuilding from the seed.
            for (int i = 0; i < building.Count; i++)
            {
                Vector3 at = building[i].transform.position;
                foreach (PlanPiece other in PlanPiece.Instances)
                {
                    if (other == null || !other.Valid || other.SiteKey != 0L || taken.Contains(other)) continue;
                    if (Vector3.Distance(other.transform.position, at) > SameBuilding) continue;
                    taken.Add(other);
                    building.Add(other);
                }
            }
            return building;
        }

        /// <summary>
        /// Puts a building that no longer has a stake back under its old stake when there is one to be had,
        /// and plants a new one when the old is really gone.
        /// </summary>
        private static SiteStake Readopt(List<PlanPiece> building, bool keyless)
        {
            // If any member refuses TakeHold, nothing is rebound or planted and null comes back.
            foreach (PlanPiece member in building)
                if (!member.TakeHold()) return null;

            // Named as repairs only when every member is a rebuild.
            bool repair = true;
            foreach (PlanPiece member in building) repair &= member.IsRebuild;

            // Keyed buildings never look for an old stake; they always get a new one.
            SiteStake old = keyless ? OldStakeAmong(building) : null;
            if (old != null)
            {
                // A stake that cannot give a key is not used, and nothing is rebound.
                if (old.EnsureKey() == 0L) return null;
                foreach (PlanPiece member in building) member.Rebind(old);
                // Reset to Planned so the stake works its rejoined pieces again.
                old.State = SiteStake.States.Planned;

                Diagnostics.Log(
                    $"Innangard[plan]: {building.Count} planned piece(s) laid before site keys rejoined their stake " +
                    $"'{old.BlueprintName}' at {old.transform.position}");
                return old;
            }

            return Adopt(building, repair ? RebuildLost.RepairsName : "$inn_site_orphaned");
        }

        /// <summary>
        /// An old stake near a building, for the pieces of it that carry no key.
        ///
        /// A stale stake is not one, and a stake with plan pieces behind it is somebody else's building.
        /// </summary>
        private static SiteStake OldStakeAmong(List<PlanPiece> building)
        {
            SiteStake nearest = null;
            // Strictly closer than 12 counts. When two stakes are at an equal distance, the first
            // one found is kept.
            float best = OldStakeReach;

            foreach (SiteStake stake in SiteStake.Instances)
            {
                if (stake == null || !stake.Valid || stake.State == SiteStake.States.Stale) continue;
                if (stake.Ghosts().Count > 0) continue;

                foreach (PlanPiece member in building)
                {
                    float d = Vector3.Distance(stake.transform.position, member.transform.position);
                    if (d >= best) continue;

                    best = d;
                    nearest = stake;
                }
            }

            return nearest;
        }

        /// <summary>True when the piece has no stake and the stake it names is not in the world either.</summary>
        /// <remarks>
        /// The key is looked up in the world's saved objects, not only the loaded ones, because the stake may
        /// simply not be loaded.
        /// </remarks>
        internal static bool StakeIsGone(PlanPiece plan)
        {
            // A loaded stake bound to the piece means it is not orphaned.
            if (plan == null || SiteStake.Of(plan) != null) return false;

            long key = plan.SiteKey;
            // A zero key is treated as gone without scanning the saved objects.
            return key == 0L || !StakeKeyInWorld(key);
        }

        private static bool StakeKeyInWorld(long key)
        {
            foreach (ZDO zdo in ZdoScan.All("Innangard_SiteStake", 5f))
                if (zdo != null && zdo.IsValid() && zdo.GetLong(SiteStake.KeyName, 0L) == key) return true;
            return false;
        }

        /// <summary>
        /// True when there is already a piece of this prefab at this spot.
        /// </summary>
        internal static bool AlreadyBuilt(GameObject prefab, Vector3 position)
        {
            // Pieces are matched by the stable hash of their prefab name, not by reference.
            int hash = prefab.name.GetStableHashCode();
            Collider[] nearby = Physics.OverlapSphere(position, SamePlace);

            foreach (Collider collider in nearby)
            {
                Piece piece = collider?.GetComponentInParent<Piece>();
                // Plan pieces never count as built, so a ghost does not block laying another
                // ghost.
                if (piece == null || piece.GetComponent<PlanPiece>() != null) continue;

                // Resolves the instance back to its registered prefab, so the names compare the
                // same.
                GameObject real = ZNetScene.instance?.GetPrefab(Utils.GetPrefabName(piece.gameObject));
                if (real == null || real.name.GetStableHashCode() != hash) continue;
                // A collider can reach into the sphere while its piece's origin lies further off,
                // so the origin distance is checked as well.
                if (Vector3.Distance(piece.transform.position, position) > SamePlace) continue;

                return true;
            }

            return false;
        }
    }
}
