using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Blueprint (`*.blueprint`) and plan (`*.vbuild`) files the build menu can offer: this mod's
    /// own folder, the folder shipped beside it, and PlanBuild's `blueprints` directory.
    /// </summary>
    internal static class BlueprintLibrary
    {
        /// <summary>
        /// One shared list, returned as is by Known and cleared and refilled on each rescan. Order
        /// is home, shipped, then PlanBuild.
        /// </summary>
        private static readonly List<string> Files = new List<string>();

        // Rescans only after a pause: the files rarely change while the menu is on screen.
        private static float _scannedAt = -999f;

        /// <summary>
        /// The only folder that is ever created, and the only one whose files can be deleted.
        /// </summary>
        internal static string HomeDirectory { get { return Path.Combine(BepInEx.Paths.ConfigPath, "Innangard", "blueprints"); } }

        internal static string PlanBuildDirectory
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "PlanBuild", "blueprints"); }
        }

        /// <summary>The pack's own `blueprints` folder, beside the plugin - where shipped builds
        /// live.</summary>
        internal static string ShippedDirectory
        {
            get
            {
                return Path.Combine(
                    Path.GetDirectoryName(typeof(BlueprintLibrary).Assembly.Location) ?? string.Empty,
                    "blueprints");
            }
        }

        /// <summary>
        /// All known files, in folder order. One rescan per ten seconds; pass `forceRescan` after
        /// a save/rename/delete so a fresh build is offered immediately.
        /// </summary>
        internal static IReadOnlyList<string> Known(bool forceRescan = false)
        {
            // Time.time is scaled game time. The starting value of -999 forces a scan on the first
            // call.
            if (!forceRescan && UnityEngine.Time.time - _scannedAt < 10f)
            {
                return Files;
            }
            _scannedAt = UnityEngine.Time.time;

            Files.Clear();
            CollectFiles(HomeDirectory);     // this mod's own, its save box
            CollectFiles(ShippedDirectory);  // this pack's, bundled with it
            // A null setting, before it is bound, counts as on.
            if (InnConfig.ScanPlanBuildDir == null || InnConfig.ScanPlanBuildDir.Value)
                CollectFiles(PlanBuildDirectory);
            return Files;
        }

        private static void CollectFiles(string directory)
        {
            try
            {
                if (!Directory.Exists(directory))
                {
                    // Creating it is how a player finds out the folder exists. Only this mod's own
                    // folder is created.
                    if (directory == HomeDirectory) Directory.CreateDirectory(directory);
                    return;
                }

                // Searches every subfolder. A folder's .blueprint files come before its .vbuild
                // files.
                foreach (var path in Directory.GetFiles(directory, "*.blueprint", SearchOption.AllDirectories)
                                              .Concat(Directory.GetFiles(directory, "*.vbuild", SearchOption.AllDirectories)))
                {
                    // Skips a path already listed, as when one scanned folder lies inside another.
                    if (!Files.Contains(path)) Files.Add(path);
                }
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Innangard: could not read blueprints from " + directory + ": " + ex.Message);
            }
        }

        // --- where a file came from, and deleting it -----------------------------------------

        internal enum Source
        {
            /// <summary>Captured here - under BepInEx/config/Innangard/blueprints.</summary>
            Saved,
            /// <summary>Shipped with the mod; lives in the mod's own folder.</summary>
            BuiltIn,
            /// <summary>PlanBuild's folder, or anywhere else.</summary>
            PlanBuild
        }

        /// <summary>Which folder a file was found in.</summary>
        internal static Source SourceOf(string path)
        {
            // Home is tested before shipped. Any other path, even outside all three folders,
            // counts as PlanBuild.
            if (IsUnder(path, HomeDirectory)) return Source.Saved;
            if (IsUnder(path, ShippedDirectory)) return Source.BuiltIn;
            return Source.PlanBuild;
        }

        /// <summary>True only for a file this mod owns (under BepInEx/config/Innangard/blueprints)
        /// and that actually exists - the only row the delete affordance is offered on.</summary>
        internal static bool IsDeletable(string path)
        {
            return !string.IsNullOrEmpty(path)
                && SourceOf(path) == Source.Saved
                && File.Exists(path);
        }

        /// <summary>
        /// Deletes a library file. Only ever a file under the plugin's own `blueprints` folder -
        /// built-ins and third-party (PlanBuild) files are never removed. It rescans the library on
        /// the way out so the menu rebuilds without the row. Returns true when the file was
        /// removed.
        /// </summary>
        internal static bool Delete(string path)
        {
            // Checked again here, so only an existing file under the home folder is removed.
            if (!IsDeletable(path)) return false;
            try
            {
                File.Delete(path);
                // Its picture goes with it, and so does its cached summary.
                BlueprintIcons.Forget(path);
                s_summaries.Remove(path);
                // Forced, so the deleted path leaves Files at once rather than after the
                // ten-second wait.
                Known(true);
                Jotunn.Logger.LogInfo("Innangard: deleted saved blueprint " + Path.GetFileName(path));
                return true;
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Innangard: could not delete blueprint " + path + ": " + ex.Message);
                return false;
            }
        }

        private static bool IsUnder(string path, string directory)
        {
            if (string.IsNullOrEmpty(path) || string.IsNullOrEmpty(directory)) return false;
            // Exact containment with a trailing separator - `StartsWith(directory)` alone would
            // claim a sibling folder that merely shares the prefix (`blueprints2`).
            try
            {
                // GetFullPath resolves "..", so "blueprints/../x" is not taken as inside.
                var full = Path.GetFullPath(path);
                var folder = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                             + Path.DirectorySeparatorChar;
                // Case is ignored here, as it is for the dictionary keys.
                return full.StartsWith(folder, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        // --- names, for the whole-menu payload -----------------------------------------------

        /// <summary>What a row shows about a file without holding its contents: its name, its
        /// piece count and <see cref="Source"/>, the folder it came from.</summary>
        internal readonly struct Summary
        {
            internal readonly string Path;
            internal readonly string Name;
            internal readonly int Pieces;
            internal readonly Source Source;

            internal Summary(string path, string name, int pieces, Source source)
            {
                Path = path;
                Name = name;
                Pieces = pieces;
                Source = source;
            }
        }

        /// <summary>Summaries keyed on path, each with the write time it was read at.</summary>
        private static readonly Dictionary<string, (long written, Summary summary)> s_summaries =
            new Dictionary<string, (long written, Summary summary)>(StringComparer.OrdinalIgnoreCase);

        /// <summary>What a picker shows as the file's name and how big it is, without holding its
        /// bytes: the embedded blueprint name, or the file name when it has none, and the piece
        /// count. Keyed on the file's own timestamp, so a re-saved file re-reads once rather than
        /// on every page turn.</summary>
        internal static Summary Describe(string path)
        {
            // default is a null path and name, 0 pieces and Source.Saved, the enum's zero value.
            if (string.IsNullOrEmpty(path)) return default;

            var written = 0L;
            try { written = File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0; }
            catch (Exception) { written = 0; }

            // Equality, not ordering: any change of write time, even to an earlier one, re-reads
            // the file.
            if (s_summaries.TryGetValue(path, out var cached) && cached.written == written)
                return cached.summary;

            var blueprint = Blueprint.FromFile(path);
            var name = blueprint != null && !string.IsNullOrEmpty(blueprint.Name)
                ? blueprint.Name
                : Path.GetFileNameWithoutExtension(path);
            int pieces = blueprint?.Pieces?.Count ?? 0;
            var summary = new Summary(path, name, pieces, SourceOf(path));

            // Past 512 entries the whole cache is dropped rather than trimmed.
            if (s_summaries.Count > 512) s_summaries.Clear();
            s_summaries[path] = (written, summary);
            return summary;
        }

        /// <summary>Resolves a stored name - a file name with or without its extension - to a
        /// library file path; null if no such file is present. Accepts a full path too, so a
        /// caller holding one needs no round trip through this.</summary>
        internal static string Find(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return null;
            // An existing path is returned as given, even one outside the library folders.
            if (File.Exists(nameOrPath)) return nameOrPath;

            var known = Known();
            for (int i = 0; i < known.Count; i++)
            {
                var path = known[i];
                // The first match in folder order wins. "hall" finds hall.blueprint in the home
                // folder before a shipped hall.vbuild.
                if (string.Equals(Path.GetFileNameWithoutExtension(path), nameOrPath, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(Path.GetFileName(path), nameOrPath, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>A file's pieces checked against this game: which prefabs it lacks, how many
        /// pieces it can build, and what building them costs, by material name.</summary>
        internal sealed class Reading
        {
            internal Blueprint Blueprint;

            /// <summary>Parts this machine has no definition for; counted, never guessed at.</summary>
            internal int MissingCount;

            /// <summary>Placed pieces whose prefab this machine has.</summary>
            internal int BuildableCount;

            internal readonly List<string> MissingPrefabs = new List<string>();

            /// <summary>Total resources the buildable pieces need, by item name.</summary>
            internal readonly Dictionary<string, int> Materials = new Dictionary<string, int>();
        }

        internal static Reading Read(string path)
        {
            var blueprint = Blueprint.FromFile(path);
            if (blueprint == null) return null;

            var reading = new Reading { Blueprint = blueprint };
            // seen only removes duplicate names from MissingPrefabs; MissingCount still counts
            // every part.
            var seen = new HashSet<string>();
            foreach (var part in blueprint.Pieces)
            {
                // Without a scene, every part counts as missing.
                var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(part.Name) : null;
                if (prefab == null)
                {
                    reading.MissingCount++;
                    if (seen.Add(part.Name)) reading.MissingPrefabs.Add(part.Name);
                    continue;
                }

                reading.BuildableCount++;

                var piece = prefab.GetComponent<Piece>();
                if (piece == null || piece.m_resources == null) continue;
                foreach (var requirement in piece.m_resources)
                {
                    if (requirement == null || requirement.m_resItem == null || requirement.m_amount <= 0) continue;
                    var item = requirement.m_resItem.m_itemData.m_shared.m_name;
                    int have;
                    reading.Materials.TryGetValue(item, out have);
                    // have stays 0 when the item is absent. Two pieces needing 2 of an item each
                    // give a total of 4 under its shared name.
                    reading.Materials[item] = have + requirement.m_amount;
                }
            }
            return reading;
        }
    }
}
