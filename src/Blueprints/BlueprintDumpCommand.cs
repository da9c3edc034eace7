/*
 * Console command with two modes. With no argument it prints the library's directories and files.
 * With one, it finds the blueprint by name, reads it through BlueprintLibrary.Read, and prints its
 * piece counts, unreadable lines, missing prefabs and material totals. Completion offers each
 * known file name without its extension. Nothing runs unless DebugCommand.Allowed passes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Jotunn.Entities;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Lists the blueprint library and reads one: what a file holds, what it
    /// would cost and what this world could not place.
    /// </summary>
    internal sealed class BlueprintDumpCommand : ConsoleCommand
    {
        public override string Name => "inn.bp.dump";

        public override string Help => "[blueprint] - list the blueprint library, or read one and report its pieces and materials";

        public override bool IsCheat => false;

        public override bool IsSecret => true;

        public override List<string> CommandOptionList() => BlueprintLibrary.Known(false).Select(path => Path.GetFileNameWithoutExtension(path)).ToList();

        public override void Run(string[] args)
        {
            if (!DebugCommand.Allowed(Name))
            {
                return;
            }

            if (args == null || args.Length == 0)
            {
                ListLibrary();
                return;
            }

            // Arguments are joined with spaces so that multi-word names resolve.
            string query = string.Join(" ", args);
            string path = BlueprintLibrary.Find(query);

            if (path == null)
            {
                Console.instance.Print("Innangard: no blueprint called '" + query + "'. Run inn.bp.dump with no argument to see the library.");
                return;
            }

            BlueprintLibrary.Reading reading = BlueprintLibrary.Read(path);
            // Read can fail after Find has succeeded, so both failures are reported separately.
            if (reading == null)
            {
                Console.instance.Print("Innangard: could not read " + path);
                return;
            }

            Print(reading);
        }

        private static void ListLibrary()
        {
            IReadOnlyList<string> files = BlueprintLibrary.Known(true);

            Console.instance.Print("Innangard: " + files.Count + " blueprint(s)");
            Console.instance.Print("  " + BlueprintLibrary.HomeDirectory);
            // A missing config entry counts as enabled, so the read-only directory is listed
            // unless the setting is explicitly off.
            if (InnConfig.ScanPlanBuildDir == null || InnConfig.ScanPlanBuildDir.Value)
            {
                Console.instance.Print("  " + BlueprintLibrary.PlanBuildDirectory + " (read only)");
            }

            foreach (string path in files)
            {
                // The extension is shown because the same base name can exist in both formats.
                Console.instance.Print("  " + Path.GetFileNameWithoutExtension(path) + "   [" + Path.GetExtension(path) + "]");
            }
        }

        private static void Print(BlueprintLibrary.Reading reading)
        {
            Blueprint blueprint = reading.Blueprint;

            Console.instance.Print(blueprint.Name + (string.IsNullOrEmpty(blueprint.Creator) ? "" : "  by " + blueprint.Creator));
            Console.instance.Print(string.Format("  pieces: {0}   buildable: {1}   missing: {2}", blueprint.Pieces.Count, reading.BuildableCount, reading.MissingCount));

            // The parser only counts snap point and terrain lines, so this line appears only when
            // a file has some.
            if (blueprint.SnapPointCount > 0 || blueprint.TerrainCount > 0)
            {
                Console.instance.Print(string.Format("  snap points: {0}   terrain edits: {1} (ignored)", blueprint.SnapPointCount, blueprint.TerrainCount));
            }

            if (blueprint.Malformed.Count > 0)
            {
                Console.instance.Print(string.Format("  unreadable lines: {0}", blueprint.Malformed.Count));
            }

            if (reading.MissingPrefabs.Count > 0)
            {
                Console.instance.Print("  missing prefabs (a mod is not installed):");
                foreach (string name in reading.MissingPrefabs)
                {
                    Console.instance.Print("    " + name);
                }
            }

            // Without materials the report ends after the prefab list, with no empty heading.
            if (reading.Materials.Count == 0)
            {
                return;
            }

            Console.instance.Print("  materials:");
            // Largest quantities first; materials with equal counts keep the dictionary's order.
            foreach (KeyValuePair<string, int> material in reading.Materials.OrderByDescending(entry => entry.Value))
            {
                StringBuilder line = new StringBuilder("    ");
                // Each material key is passed through Localize before it is printed.
                line.Append(Localization.instance.Localize(material.Key)).Append(" x").Append(material.Value);
                Console.instance.Print(line.ToString());
            }
        }
    }
}
