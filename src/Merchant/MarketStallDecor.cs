namespace Innangard.Merchant;

using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Dresses a market stall with small pieces of the game's own prefabs at runtime. Each piece copies
/// the prefab's visible meshes and materials, placed and scaled relative to the stall; the layout can
/// be edited live through a command.
/// </summary>
internal static class MarketStallDecor
{
    private const string Holder = "inn_stall_decor";

    internal sealed class Part
    {
        internal string Prefab;
        internal Vector3 At;
        internal Vector3 Turn;
        internal float Scale = 1f;
    }

    /// <summary>
    /// What is placed on and around the stall. Positions are metres from the stall's origin; turns
    /// are Euler angles in degrees.
    /// </summary>
    internal static readonly List<Part> Layout = new()
        {
        new() { Prefab = "barrell", At = new(1.5f, 0f, -0.20f), Turn = new(0f, 20f, 0f), Scale = 1.0f },
        new() { Prefab = "CargoCrate", At = new(-1.45f, 0f, -0.25f), Turn = new(0f, -15f, 0f), Scale = 0.8f },
        new() { Prefab = "DeerHide", At = new(0.55f, 0.88f, 0.05f), Turn = new(0f, 80f, 0f), Scale = 0.7f },
        new() { Prefab = "RawMeat", At = new(-0.15f, 0.90f, 0.10f), Turn = new(0f, 70f, 0f), Scale = 1.0f },
        new() { Prefab = "Amber", At = new(-0.60f, 0.90f, 0.15f), Turn = Vector3.zero, Scale = 1.2f },
        new() { Prefab = "Ruby", At = new(-0.85f, 0.90f, -0.15f), Turn = Vector3.zero, Scale = 1.2f },
        new() { Prefab = "Coins", At = new(0.15f, 0.90f, -0.20f), Turn = Vector3.zero, Scale = 1.3f },
        new() { Prefab = "Bronze", At = new(0.85f, 0.90f, -0.20f), Turn = new(0f, 15f, 0f), Scale = 1.0f },
        };

    /// <summary>
    /// Removes any earlier decor and rebuilds it from Layout, so it can be called again after every
    /// edit. A null stall is ignored.
    /// </summary>
    internal static void Apply(Transform stall)
    {
        if (stall == null)
        {
            return;
        }

        // The old holder is found by name, so every holder must keep the Holder name or later
        // calls will stack copies.
        Transform old = stall.Find(Holder);
        if (old != null)
        {
            UnityEngine.Object.Destroy(old.gameObject);
        }

        GameObject holder = new(Holder);
        holder.transform.SetParent(stall, false);

        foreach (Part part in Layout)
        {
            // A prefab name that does not resolve is skipped, so one bad entry leaves the rest of
            // the stall dressed.
            GameObject source = Jotunn.Managers.PrefabManager.Instance.GetPrefab(part.Prefab);
            if (source == null)
            {
                continue;
            }

            // Scale, then rotation, then translation: the CargoCrate entry is shrunk to 0.8,
            // turned -15 degrees about Y, then moved to (-1.45, 0, -0.25).
            Matrix4x4 place = Matrix4x4.TRS(part.At, Quaternion.Euler(part.Turn), Vector3.one * part.Scale);
            List<GameObject> made = CopyLooks(source, holder.transform, place);

            // Pieces placed at floor height are moved so the lowest point of their meshes rests on it.
            if (part.At.y <= 0.01f)
            {
                StandOnTheGround(made, holder.transform, part.At.y);
            }
        }
    }

    /// <summary>
    /// Shifts the copies vertically so that the lowest corner of their mesh bounds, measured in the
    /// holder's space, sits at <paramref name="groundY"/>.
    /// </summary>
    private static void StandOnTheGround(List<GameObject> made, Transform holder, float groundY)
    {
        float lowest = float.MaxValue;
        foreach (GameObject copy in made)
        {
            Mesh mesh = copy.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null)
            {
                continue;
            }

            Bounds b = mesh.bounds;
            // Rotation and scale can make any of the eight bound corners the lowest. Bit 0 picks
            // x, bit 1 y and bit 2 z, so i = 5 is (max x, min y, max z).
            for (int i = 0; i < 8; i++)
            {
                Vector3 corner = new((i & 1) != 0 ? b.max.x : b.min.x, (i & 2) != 0 ? b.max.y : b.min.y, (i & 4) != 0 ? b.max.z : b.min.z);
                Vector3 local = holder.InverseTransformPoint(copy.transform.TransformPoint(corner));
                lowest = Mathf.Min(lowest, local.y);
            }
        }

        // No copy had a mesh, so there is nothing to measure and nothing moves.
        if (lowest == float.MaxValue)
        {
            return;
        }

        // With groundY 0 and the lowest corner at -0.3, every copy of the piece rises 0.3 and
        // keeps its spacing to the others.
        float correction = groundY - lowest;
        foreach (GameObject copy in made)
        {
            copy.transform.localPosition += Vector3.up * correction;
        }
    }

    /// <summary>
    /// Every visible mesh of a prefab, as a bare, collider-less GameObject with the renderer's
    /// materials, parented under `parent` and placed by `place` relative to the source's own origin.
    /// Where the prefab has a LOD group, only the renderers of its most detailed level are copied.
    /// </summary>
    private static List<GameObject> CopyLooks(GameObject source, Transform parent, Matrix4x4 place)
    {
        List<GameObject> made = new();

        HashSet<Renderer> placed = null;
        LODGroup group = source.GetComponentInChildren<LODGroup>(true);
        if (group != null)
        {
            LOD[] lods = group.GetLODs();
            if (lods.Length > 0)
            {
                // Level 0 is the most detailed level. Without a LOD group, placed stays null and
                // every enabled renderer is copied.
                placed = new(lods[0].renderers);
            }
        }

        // This cancels the prefab's own world placement, so renderer positions become relative to
        // its root before place is applied.
        Matrix4x4 sourceToLocal = source.transform.worldToLocalMatrix;
        // Inactive children are skipped.
        foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(false))
        {
            if (renderer == null || !renderer.enabled || (placed != null && !placed.Contains(renderer)))
            {
                continue;
            }

            Mesh mesh = null;
            if (renderer is SkinnedMeshRenderer skinned)
            {
                mesh = skinned.sharedMesh;
            }
            else if (renderer is MeshRenderer)
            {
                mesh = renderer.GetComponent<MeshFilter>()?.sharedMesh;
            }

            if (mesh == null || renderer is ParticleSystemRenderer)
            {
                continue;
            }

            // The rightmost matrix applies first: renderer to world, world to source root, then
            // the stall placement.
            Matrix4x4 local = place * sourceToLocal * renderer.transform.localToWorldMatrix;

            GameObject copy = new("inn_decor_" + source.name);
            copy.transform.SetParent(parent, false);
            // Column 3 of a TRS matrix holds the translation.
            copy.transform.localPosition = local.GetColumn(3);
            copy.transform.localRotation = local.rotation;
            copy.transform.localScale = local.lossyScale;

            // The mesh and materials are shared with the prefab rather than duplicated. No
            // collider is added, so the decor has no physics.
            copy.AddComponent<MeshFilter>().sharedMesh = mesh;
            copy.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;

            made.Add(copy);
        }

        return made;
    }

    internal static void ApplyAll()
    {
        // Only stalls currently loaded are redrawn.
        foreach (MarketStall stall in UnityEngine.Object.FindObjectsByType<MarketStall>(FindObjectsSortMode.None))
        {
            Apply(stall.transform);
        }
    }

    /// <summary>
    /// Edits the stall layout live. `inn stall set &lt;i&gt; &lt;prefab&gt; x y z [turnY] [scale]`, `inn stall add ...`,
    /// `inn stall remove &lt;i&gt;`, `inn stall where`, `inn stall list` (positions relative to the stall).
    /// </summary>
    internal static string Command(string[] args)
    {
        // With no action given, the command just lists the layout.
        string action = args.Length > 1 ? args[1] : "list";
        System.Text.StringBuilder report = new();

        if (action == "where")
        {
            foreach (MarketStall stall in UnityEngine.Object.FindObjectsByType<MarketStall>(FindObjectsSortMode.None))
            {
                Vector3 p = stall.transform.position;
                Vector3 f = stall.transform.forward;
                report.Append($"stall at {p.x:0.00},{p.y:0.00},{p.z:0.00} facing {f.x:0.00},{f.z:0.00}; ");
            }

            return report.Length > 0 ? report.ToString() : "no stall loaded";
        }

        if (action == "set" || action == "add")
        {
            // A missing or unparsable index gives -1, and set then appends like add.
            int at = action == "set" && args.Length > 2 && int.TryParse(args[2], out int given) ? given : -1;
            // The argument where the prefab name sits: set carries an index before it. The prefab
            // plus x, y and z must all be present.
            int offset = action == "set" ? 3 : 2;
            if (args.Length < offset + 4)
            {
                return "stall " + action + (action == "set" ? " <i>" : "") + " <prefab> x y z [turnY] [scale]";
            }

            // The command only turns pieces about Y. Numbers that fail to parse become 0, so a bad
            // scale shrinks the piece to nothing.
            Part part = new()
            {
                Prefab = args[offset],
                At = new(F(args[offset + 1]), F(args[offset + 2]), F(args[offset + 3])),
                Turn = new(0f, args.Length > offset + 4 ? F(args[offset + 4]) : 0f, 0f),
                Scale = args.Length > offset + 5 ? F(args[offset + 5]) : 1f,
            };
            // An index outside the layout makes set append instead of replacing.
            if (action == "set" && at >= 0 && at < Layout.Count)
            {
                Layout[at] = part;
            }
            else
            {
                Layout.Add(part);
            }

            ApplyAll();
        }
        else if (action == "remove" && args.Length > 2 && int.TryParse(args[2], out int removed) && removed >= 0 && removed < Layout.Count)
        {
            Layout.RemoveAt(removed);
            ApplyAll();
        }

        // Every action except where ends with this listing. Its indices are the ones set and
        // remove take.
        for (int i = 0; i < Layout.Count; i++)
        {
            Part part = Layout[i];
            report.Append($"[{i}] {part.Prefab} at {part.At.x:0.00},{part.At.y:0.00},{part.At.z:0.00} turn {part.Turn.y:0} x{part.Scale:0.00}; ");
        }

        return report.ToString();
    }

    /// <summary>
    /// Invariant culture makes "0.5" parse the same on every system locale.
    /// </summary>
    private static float F(string text) => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
}
