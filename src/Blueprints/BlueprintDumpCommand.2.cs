using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Innangard.Blueprints
{
    // inn.bp.dump - what the game knows about a blueprint, and why part of one will not build.
    //
    // Two uses, named the same:
    //   inn.bp.dump            list the library; the tab-completed CommandOptionList lets the
    //                          rest of the name come by key rather than be typed.
    //   inn.bp.dump <name>     read it and report, in the console that is always on hand.
    //
    // A user must be able to find out why a blueprint placed nothing without a debugger: every
    // name written into the file against a piece the game's prefab set no longer has, and
    // every material the build asks for, summed.
    internal sealed class BlueprintDumpCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "inn.bp.dump";
        public override string Help => "[blueprint] - list the blueprint library, or read one and report its pieces and materials";
        public override bool IsCheat => false;

        public override List<string> CommandOptionList()
        {
            // The library the command would read, by name - the names, not the paths, since
            // inn.bp.dump takes a name.
            return BlueprintLibrary.Known().Select(Path.GetFileNameWithoutExtension).ToList();
        }

        public override void Run(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                ListLibrary();
                return;
            }

            // A name with spaces arrives as separate arguments, so they are joined back rather
            // than all but the first word dropped.
            string name = string.Join(" ", args);
            // Find checks a path on disk first, so a full path works as well as a library name.
            string found = BlueprintLibrary.Find(name);
            if (found == null)
            {
                Console.instance.Print("Innangard: no blueprint called '" + name + "'. Run inn.bp.dump with no argument to see the library.");
                return;
            }

            BlueprintLibrary.Reading reading = BlueprintLibrary.Read(found);
            if (reading == null)
            {
                Console.instance.Print("Innangard: could not read " + found);
                return;
            }

            // Outside a world ZNetScene is null, so every piece is reported as missing.
            Print(reading);
        }

        private static void ListLibrary()
        {
            // The listing forces a rescan so that a file dropped in just now shows up.
            IReadOnlyList<string> known = BlueprintLibrary.Known(true);

            Console.instance.Print($"Innangard: {known.Count} blueprint(s)");
            // The user's own library, then Plan Build's when it is scanned.
            Console.instance.Print("  " + BlueprintLibrary.HomeDirectory);
            if (InnConfig.ScanPlanBuildDir == null || InnConfig.ScanPlanBuildDir.Value)
            {
                Console.instance.Print("  " + BlueprintLibrary.PlanBuildDirectory + " (read only)");
            }
            foreach (string path in known)
            {
                Console.instance.Print("  " + Path.GetFileNameWithoutExtension(path) + "   [" + Path.GetExtension(path) + "]");
            }
        }

        private static void Print(BlueprintLibrary.Reading reading)
        {
            Blueprint blueprint = reading.Blueprint;

            Console.instance.Print(blueprint.Name + (string.IsNullOrEmpty(blueprint.Creator) ? string.Empty : "  by " + blueprint.Creator));
            Console.instance.Print($"  pieces: {blueprint.Pieces.Count}   buildable: {reading.BuildableCount}   missing: {reading.MissingCount}");
            if (blueprint.SnapPointCount > 0 || blueprint.TerrainCount > 0)
            {
                Console.instance.Print($"  snap points: {blueprint.SnapPointCount}   terrain edits: {blueprint.TerrainCount} (ignored)");
            }
            if (blueprint.Malformed.Count > 0)
            {
                Console.instance.Print($"  unreadable lines: {blueprint.Malformed.Count}");
            }

            if (reading.MissingPrefabs.Count > 0)
            {
                Console.instance.Print("  missing prefabs (a mod is not installed):");
                foreach (string name in reading.MissingPrefabs)
                {
                    Console.instance.Print("    " + name);
                }
            }

            if (reading.Materials.Count == 0)
            {
                return;
            }

            Console.instance.Print("  materials:");
            foreach (KeyValuePair<string, int> material in reading.Materials.OrderByDescending(entry => entry.Value))
            {
                System.Text.StringBuilder line = new System.Text.StringBuilder("    ");
                // The material key is the item's token, so it is localised here to show the word
                // players see.
                line.Append(Localization.instance.Localize(material.Key)).Append(" x").Append(material.Value);
                Console.instance.Print(line.ToString());
            }
        }
    }
}
