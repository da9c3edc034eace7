using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Innangard.Blueprints
{
    // Finding blueprint files, and reading one enough to diagnose it.
    //
    // Three homes are scanned: BepInEx/config/Innangard/blueprints/, a blueprints/ folder
    // beside the folder this assembly was loaded from, and - unless turned off - Plan Build's
    // own library, read only.
    internal static class BlueprintLibrary
    {
        // The user's own library, where captures are written.
        internal static string HomeDirectory => Path.Combine(BepInEx.Paths.ConfigPath, "Innangard", "blueprints");

        // Plan Build's own library. Read-only.
        internal static string PlanBuildDirectory => Path.Combine(BepInEx.Paths.ConfigPath, "PlanBuild", "blueprints");

        // The folder Innangard.dll - this assembly - was loaded from, plus blueprints.
        internal static string ShippedDirectory => Path.Combine(Path.GetDirectoryName(typeof(BlueprintLibrary).Assembly.Location) ?? string.Empty, "blueprints");

        private static readonly List<string> Files = new List<string>();

        // inn.bp.dump can be clicked or tab-completed cheaply; a directory walk per frame is not.
        private static float _scannedAt = -999f;

        internal static IReadOnlyList<string> Known(bool forceRescan = false)
        {
            // The cache is keyed on Time.time alone, so the ten-second window runs from the last
            // scan whoever made it.
            if (!forceRescan && Time.time - _scannedAt < 10f)
            {
                return Files;
            }
            _scannedAt = Time.time;

            // Cleared and filled again in place, so a list handed out earlier changes under its
            // holder.
            Files.Clear();
            Collect(HomeDirectory);
            Collect(ShippedDirectory);
            if (InnConfig.ScanPlanBuildDir == null || InnConfig.ScanPlanBuildDir.Value)
            {
                // Read-only scan of Plan Build's own library too. Plan Build still
                // places from here itself either way; this is only what the hammer and the
                // library window offer.
                Collect(PlanBuildDirectory);
            }
            return Files;
        }

        private static void Collect(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    // The user's own home is worth creating before ever being asked;
                    // the others are read-only and simply absent.
                    if (directory == HomeDirectory)
                    {
                        Directory.CreateDirectory(directory);
                    }
                    return;
                }

                // Sub-directories too, so a set kept in folders is found whole.
                foreach (string file in Directory.GetFiles(directory, "*.blueprint", SearchOption.AllDirectories)
                    .Concat(Directory.GetFiles(directory, "*.vbuild", SearchOption.AllDirectories)))
                {
                    // Duplicates are only caught by identical path text; the same file reached by
                    // two spellings is listed twice.
                    if (!Files.Contains(file))
                    {
                        Files.Add(file);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Innangard: could not read blueprints from " + directory + ": " + e.Message);
            }
        }

        // A name typed at the console: file name with or without extension, in any library,
        // or a full path. Only whole names match, so 'place' never takes 'placement' by luck.
        internal static string Find(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath))
            {
                return null;
            }

            // A path on disk is accepted even when it lies outside every library folder.
            if (File.Exists(nameOrPath))
            {
                return nameOrPath;
            }

            IReadOnlyList<string> known = Known();
            for (int i = 0; i < known.Count; i++)
            {
                // The first match in scan order wins: home, then shipped, then Plan Build, so a
                // home file hides a same-named one elsewhere.
                if (string.Equals(Path.GetFileNameWithoutExtension(known[i]), nameOrPath, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName(known[i]), nameOrPath, StringComparison.OrdinalIgnoreCase))
                {
                    return known[i];
                }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Diagnosis
        // ------------------------------------------------------------------

        // What a blueprint asks of the game and whether the game is there to answer: the
        // names no longer registered (a mod is not installed - the command is for telling
        // the user that), what the rest needs, and how much of it could place at all.
        internal sealed class Reading
        {
            internal Blueprint Blueprint;
            internal int MissingCount;
            internal int BuildableCount;
            internal readonly List<string> MissingPrefabs = new List<string>();
            internal readonly Dictionary<string, int> Materials = new Dictionary<string, int>();
        }

        internal static Reading Read(string path)
        {
            Blueprint blueprint = Blueprint.FromFile(path);
            if (blueprint == null)
            {
                return null;
            }

            Reading reading = new Reading { Blueprint = blueprint };
            HashSet<string> noted = new HashSet<string>();

            foreach (BlueprintPiece piece in blueprint.Pieces)
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(piece.Name) : null;
                if (prefab == null)
                {
                    reading.MissingCount++;
                    // Each missing name is listed once, while MissingCount counts every piece that
                    // uses it.
                    if (noted.Add(piece.Name))
                    {
                        reading.MissingPrefabs.Add(piece.Name);
                    }
                    continue;
                }
                reading.BuildableCount++;

                Piece definition = prefab.GetComponent<Piece>();
                if (definition?.m_resources == null)
                {
                    continue;
                }
                foreach (Piece.Requirement requirement in definition.m_resources)
                {
                    // Requirements with no item or a zero amount are skipped, so they add nothing
                    // to the totals.
                    if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0)
                    {
                        continue;
                    }
                    string material = requirement.m_resItem.m_itemData.m_shared.m_name;
                    reading.Materials.TryGetValue(material, out int already);
                    // Summed per piece: 10 walls at 2 wood each gives wood x20. Refunds and
                    // upgrades are not counted.
                    reading.Materials[material] = already + requirement.m_amount;
                }
            }

            return reading;
        }
    }
}
