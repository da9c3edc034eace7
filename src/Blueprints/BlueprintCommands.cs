/*
 * Provides three console commands that work on blueprint files from the library. The measure
 * command resolves a blueprint, or takes its arguments as prefab names, and gathers the distinct
 * piece names it uses. It then prints each prefab's mesh extent relative to that prefab's own
 * origin. The mend command finds the nearest piece whose ZDO records a blueprint file, then places
 * that file again at the stored origin and rotation. The place command lays a blueprint out a
 * fixed distance ahead of the player at ground height, or cancels the nearest site, or cancels all
 * loaded sites and any stray planned pieces.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>Reports the extent of each kind of piece around its own origin.</summary>
    internal sealed class BlueprintMeasureCommand : ConsoleCommand
    {
        public override string Name => "inn.bp.measure";

        public override string Help => "[blueprint|prefab ...] - report where each piece's origin sits inside it";

        public override bool IsCheat => false;

        public override List<string> CommandOptionList()
        {
            // Completion offers library files by bare name, which is the form users type as the
            // arguments.
            return BlueprintLibrary.Known(false).Select(path => Path.GetFileNameWithoutExtension(path)).ToList();
        }

        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Innangard: inn.bp.measure <blueprint>   or   inn.bp.measure woodwall wood_door ...");
                return;
            }

            var names = new List<string>();
            // The arguments are rejoined with spaces so that blueprint names containing spaces
            // still resolve. If nothing matches, each argument is taken as a prefab name, e.g.
            // "woodwall wood_door" finds no file and measures two prefabs.
            var path = BlueprintLibrary.Find(string.Join(" ", args));
            if (path != null)
            {
                var blueprint = Blueprint.FromFile(path);
                if (blueprint != null)
                {
                    foreach (var piece in blueprint.Pieces)
                    {
                        // The linear Contains check keeps first-seen order and reports each kind
                        // of piece once, however often it repeats.
                        if (!names.Contains(piece.Name))
                        {
                            names.Add(piece.Name);
                        }
                    }
                }
                // This line is printed even when the file fails to parse; the count is then 0 and
                // nothing is listed.
                Console.instance.Print("Innangard: " + Path.GetFileName(path) + " uses " + names.Count + " kind(s) of piece.");
            }
            else
            {
                names.AddRange(args);
            }

            foreach (var name in names)
            {
                Console.instance.Print("  " + Describe(name));
            }
        }

        private static string Describe(string name)
        {
            // The live scene is checked first. Jotunn's prefab registry is the fallback when no
            // scene exists or the scene lacks the name.
            var prefab = ZNetScene.instance?.GetPrefab(name) ?? PrefabManager.Instance.GetPrefab(name);
            if (prefab == null)
            {
                return name + ": no such prefab";
            }
            // A prefab with no MeshFilter meshes, such as one with only colliders or effects, has
            // no extent to report.
            if (!Extent(prefab, out Vector3 min, out Vector3 max))
            {
                return name + ": nothing to measure";
            }
            // Values are relative to the prefab root, so x -1.00..1.00 means the origin sits
            // centred along x.
            return string.Format("{0}: x {1:0.00}..{2:0.00}  y {3:0.00}..{4:0.00}  z {5:0.00}..{6:0.00}",
                name, min.x, max.x, min.y, max.y, min.z, max.z);
        }

        /// <summary>The bounds of every mesh's corners, in the prefab's own space.</summary>
        private static bool Extent(GameObject prefab, out Vector3 min, out Vector3 max)
        {
            // Zero is what callers receive when false is returned, since out parameters must be
            // assigned.
            min = Vector3.zero;
            max = Vector3.zero;
            bool found = false;
            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                if (mesh == null) continue;

                var bounds = mesh.bounds;
                // The bits of corner pick min or max per axis: corner 5 (binary 101) takes max.x,
                // min.y and max.z. All eight corners are needed because a rotated child's box does
                // not map its min and max onto the root's axes.
                for (int corner = 0; corner < 8; corner++)
                {
                    var local = new Vector3(
                        (corner & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (corner & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (corner & 4) == 0 ? bounds.min.z : bounds.max.z);
                    // Each point goes from child-local to world to prefab-root-local space. This
                    // cancels the prefab's own world position, rotation and scale.
                    var point = prefab.transform.InverseTransformPoint(filter.transform.TransformPoint(local));
                    // The first point seeds both bounds so the result is not pulled towards the
                    // zero they start at.
                    if (!found)
                    {
                        min = point;
                        max = point;
                        found = true;
                    }
                    else
                    {
                        min = Vector3.Min(min, point);
                        max = Vector3.Max(max, point);
                    }
                }
            }
            return found;
        }
    }

    /// <summary>Plans back in whatever is missing from the nearest plan-built structure.</summary>
    internal sealed class BlueprintMendCommand : ConsoleCommand
    {
        /// <summary>
        /// The radius in metres serves both as the overlap sphere and as the starting best
        /// distance.
        /// </summary>
        private const float Look = 24f;

        public override string Name => "inn.bp.mend";

        public override string Help => "- re-plan whatever is missing from the plan-built structure you are standing in";

        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null || ZNetScene.instance == null) return;

            var zdo = Nearest(player.transform.position);
            if (zdo == null)
            {
                Console.instance.Print(string.Format("Innangard: nothing within {0:0}m was raised from a plan, so there is nothing to compare against.", Look));
                return;
            }

            // The file, origin and rotation stored on the ZDO are what let the layout be rebuilt
            // exactly where it first stood.
            var file = zdo.GetString("inn_bp_file", string.Empty);
            var path = BlueprintLibrary.Find(file);
            if (path == null)
            {
                Console.instance.Print("Innangard: this was built from '" + Path.GetFileNameWithoutExtension(file) + "', which is no longer in the library.");
                return;
            }

            var reading = BlueprintLibrary.Read(path);
            if (reading == null)
            {
                Console.instance.Print("Innangard: could not read " + path);
                return;
            }

            // Placement runs again with the stored origin and rotation. The result separates
            // pieces newly planned from those counted as already standing.
            var result = BuildSite.Place(reading, zdo.GetVec3("inn_bp_origin", Vector3.zero), zdo.GetQuaternion("inn_bp_rot", Quaternion.identity));
            if (result.Placed == 0)
            {
                // A stake may come back even when nothing was planned, so it is cancelled to avoid
                // leaving an empty site.
                result.Stake?.Cancel();
                Console.instance.Print(string.Format("Innangard: nothing is missing - all {0} piece(s) are standing.", result.Standing));
                return;
            }
            Console.instance.Print(string.Format("Innangard: {0} piece(s) planned back in, {1} already standing.", result.Placed, result.Standing));
        }

        /// <summary>The closest piece within reach that was raised from a plan.</summary>
        private static ZDO Nearest(Vector3 from)
        {
            ZDO nearest = null;
            // Starting at Look means only hits nearer than the radius can win; the comparison
            // below is strict.
            float best = Look;
            foreach (var collider in Physics.OverlapSphere(from, Look))
            {
                // Colliders often sit on child objects, so the Piece is searched for up the
                // hierarchy. Several colliders of one piece simply yield the same candidate again.
                var piece = collider?.GetComponentInParent<Piece>();
                var view = piece != null ? piece.GetComponent<ZNetView>() : null;
                // Pieces without a valid network view, or whose ZDO has no blueprint file, are
                // ignored.
                if (view == null || !view.IsValid() || string.IsNullOrEmpty(view.GetZDO().GetString("inn_bp_file", string.Empty))) continue;

                // Distance is measured from the piece's origin, not the collider. A large piece
                // whose collider reaches into the sphere can still lose, or be dropped, if its
                // origin lies beyond Look.
                float distance = Vector3.Distance(piece.transform.position, from);
                if (distance < best)
                {
                    best = distance;
                    nearest = view.GetZDO();
                }
            }
            return nearest;
        }
    }

    /// <summary>Lays a blueprint out in front of the player, or cancels sites.</summary>
    internal sealed class BlueprintPlaceCommand : ConsoleCommand
    {
        /// <summary>
        /// Both values are in metres: the distance ahead of the player to place, and the search
        /// radius for "clear".
        /// </summary>
        private const float PlaceAhead = 6f;
        private const float ClearRadius = 40f;

        public override string Name => "inn.bp.place";

        public override string Help => "[blueprint|clear] - lay a blueprint out in front of you, or cancel the nearest site";

        public override bool IsCheat => false;

        public override List<string> CommandOptionList()
        {
            return BlueprintLibrary.Known(false)
                .Select(path => Path.GetFileNameWithoutExtension(path))
                .Concat(new[] { "clear", "clear all" })
                .ToList();
        }

        public override void Run(string[] args)
        {
            var player = Player.m_localPlayer;
            if (player == null) return;

            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Innangard: inn.bp.place <blueprint>   or   inn.bp.place clear");
                return;
            }

            var text = string.Join(" ", args);
            // The whole joined text is compared without case, so a blueprint named "clear" or
            // "clear all" cannot be placed through this command.
            if (string.Equals(text, "clear all", StringComparison.OrdinalIgnoreCase))
            {
                ClearEverything();
                return;
            }

            if (string.Equals(text, "clear", StringComparison.OrdinalIgnoreCase))
            {
                var stake = BuildSite.Nearest(player.transform.position, ClearRadius);
                if (stake == null)
                {
                    Console.instance.Print("Innangard: no build site within " + ClearRadius + "m.");
                    return;
                }
                // The count is taken before Cancel so the message reports what the site held.
                int ghosts = stake.Ghosts().Count;
                stake.Cancel();
                Console.instance.Print(string.Format("Innangard: site cancelled, {0} planned piece(s) removed.", ghosts));
                return;
            }

            var path = BlueprintLibrary.Find(text);
            if (path == null)
            {
                Console.instance.Print("Innangard: no blueprint called '" + text + "'.");
                return;
            }

            var reading = BlueprintLibrary.Read(path);
            if (reading == null)
            {
                Console.instance.Print("Innangard: could not read " + path);
                return;
            }

            // The facing is flattened to horizontal. When the player looks nearly straight up or
            // down, the vector left is shorter than 0.1 (squared length below 0.01), so world
            // forward is used instead.
            var forward = player.transform.forward;
            forward.y = 0f;
            forward = forward.sqrMagnitude > 0.01f ? forward.normalized : Vector3.forward;
            var origin = player.transform.position + forward * PlaceAhead;
            origin.y = BuildSite.Ground(origin);

            // LookRotation of a horizontal vector gives yaw only, so the layout stays level
            // whatever the player's pitch.
            var result = BuildSite.Place(reading, origin, Quaternion.LookRotation(forward));
            if (result.Stake == null)
            {
                Console.instance.Print("Innangard: could not place the site.");
                return;
            }

            Console.instance.Print(string.Format("Innangard: '{0}' laid out - {1} planned, {2} already standing, {3} skipped.",
                reading.Blueprint.Name, result.Placed, result.Standing, result.Missing));
            foreach (var missing in result.MissingPrefabs)
            {
                Console.instance.Print("  missing: " + missing);
            }
        }

        /// <summary>Cancels every loaded site, then removes planned pieces left without a stake.</summary>
        private static void ClearEverything()
        {
            int sites = 0;
            int ghosts = 0;
            // A copy is iterated, so the loop does not depend on whether Cancel changes the live
            // list.
            foreach (var stake in new List<SiteStake>(SiteStake.Instances))
            {
                if (stake != null && stake.Valid)
                {
                    ghosts += stake.Ghosts().Count;
                    stake.Cancel();
                    sites++;
                }
            }

            int orphans = 0;
            // This pass runs after the stakes are cancelled, so every plan still valid here counts
            // as one left without a stake.
            foreach (var plan in new List<PlanPiece>(PlanPiece.Instances))
            {
                if (plan != null && plan.Valid)
                {
                    plan.Remove();
                    orphans++;
                }
            }

            Console.instance.Print(string.Format("Innangard: cleared {0} site(s) and {1} planned piece(s)", sites, ghosts + orphans)
                + (orphans > 0 ? string.Format(" ({0} of them had no stake left).", orphans) : "."));
            Console.instance.Print("Innangard: this reaches only what is loaded around you - walk to anything further and run it again.");
        }
    }
}
