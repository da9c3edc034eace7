using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Where a prefab's origin sits relative to what it builds.
    ///
    ///     inn.bp.measure woodwall wood_door wood_floor wood_ramp
    ///     inn.bp.measure <blueprint>  -- every kind of piece the blueprint uses
    ///
    /// Each piece's mesh extent is reported in its own space, so where 0 falls in each span is
    /// where the origin sits.
    /// </summary>
    internal sealed class BlueprintMeasureCommand : ConsoleCommand
    {
        public override string Name { get { return "inn.bp.measure"; } }
        public override string Help { get { return "[blueprint|prefab ...] - report where each piece's origin sits inside it"; } }
        public override bool IsCheat { get { return false; } }
        /// <summary>
        /// Hidden from the console's command listing.
        /// </summary>
        public override bool IsSecret { get { return true; } }

        public override List<string> CommandOptionList()
        {
            // Completion offers names without extension, which Find accepts.
            return BlueprintLibrary.Known().Select(path => Path.GetFileNameWithoutExtension(path)).ToList();
        }

        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name)) return;

            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Innangard: inn.bp.measure <blueprint>   or   inn.bp.measure woodwall wood_door ...");
                return;
            }

            var names = new List<string>();
            // All arguments are joined, so a blueprint name with spaces still resolves. Only when
            // no file matches are the arguments read as prefab names.
            var blueprint = BlueprintLibrary.Find(string.Join(" ", args));
            if (blueprint != null)
            {
                var file = Blueprint.FromFile(blueprint);
                if (file != null)
                    foreach (var part in file.Pieces)
                        if (!names.Contains(part.Name)) names.Add(part.Name);
                Console.instance.Print("Innangard: " + Path.GetFileName(blueprint) + " uses " + names.Count + " kind(s) of piece.");
            }
            else
            {
                names.AddRange(args);
            }

            foreach (var name in names)
                Console.instance.Print("  " + Describe(name));
        }

        private static string Describe(string name)
        {
            // The scene's prefabs first, then those registered through Jotunn.
            var prefab = ZNetScene.instance?.GetPrefab(name)
                      ?? Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
            if (prefab == null) return name + ": no such prefab";

            if (!Extent(prefab, out var min, out var max)) return name + ": nothing to measure";

            // Where 0 falls in each span is where the origin sits.
            return $"{name}: x {min.x:0.00}..{max.x:0.00}  y {min.y:0.00}..{max.y:0.00}  z {min.z:0.00}..{max.z:0.00}";
        }

        /// <summary>
        /// The prefab's mesh extent in its own space - every mesh filter, child or root - without
        /// relying on colliders, which placeholder prefabs routinely lack.
        /// </summary>
        private static bool Extent(GameObject prefab, out Vector3 min, out Vector3 max)
        {
            min = Vector3.zero;
            max = Vector3.zero;
            var any = false;

            foreach (var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                var mesh = filter.sharedMesh;
                if (mesh == null) continue;

                var b = mesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick min or max per axis: i = 5 (binary 101) is max x, min y,
                    // max z.
                    var corner = new Vector3(
                        (i & 1) == 0 ? b.min.x : b.max.x,
                        (i & 2) == 0 ? b.min.y : b.max.y,
                        (i & 4) == 0 ? b.min.z : b.max.z);

                    var world = filter.transform.TransformPoint(corner);
                    // Via world space, so each child's own position, rotation and scale are
                    // counted; mesh bounds are local to their filter.
                    var local = prefab.transform.InverseTransformPoint(world);

                    // The first corner seeds both ends, so no infinities are needed.
                    if (!any) { min = local; max = local; any = true; }
                    else { min = Vector3.Min(min, local); max = Vector3.Max(max, local); }
                }
            }

            return any;
        }
    }
}
