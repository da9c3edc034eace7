using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Innangard.Blueprints
{
    // One placed piece, in the blueprint's own space.
    internal sealed class BlueprintPiece
    {
        internal string Name;        // prefab name
        internal string Category;    // the hammer's build menu it belonged to - decorative
        internal Vector3 Position;   // relative to the piece centre
        internal Quaternion Rotation;
        internal Vector3 Scale;
        internal string AdditionalInfo;   // container contents, signs, crafting stations. Never fed to Instantiate.
    }

    // Readers for the two formats a Valheim build is actually written in: vbuild, from
    // VBuild, and blueprint, from Plan Build.
    //
    // Pure data work. No scene, no ZNetScene - the console has to be able to read a file
    // out of the library while no world is loaded, and a parser that touched the game could
    // not be tested without one.
    internal sealed class Blueprint
    {
        internal string Name = string.Empty;
        internal string Creator = string.Empty;
        internal string Description = string.Empty;
        internal string Category = string.Empty;
        internal string SourceFile = string.Empty;

        internal readonly List<BlueprintPiece> Pieces = new List<BlueprintPiece>();
        internal readonly List<string> Malformed = new List<string>();

        // Plan Build also records where the ground is to be changed and where pieces are to
        // connect. We count them rather than act on them: building the mounds and connections a
        // blueprint asks for is a second feature with its own failure modes, and a builder who
        // finds every piece standing and nothing joined has been promised exactly what we deliver.
        internal int SnapPointCount;
        internal int TerrainCount;

        internal static Blueprint FromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            // Any path not ending in .vbuild, whatever its extension, is read as Plan Build's
            // format, so a stray text file yields mostly malformed lines rather than null.
            Blueprint blueprint = path.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase)
                ? FromVBuild(File.ReadAllLines(path))
                : FromBlueprint(File.ReadAllLines(path));

            blueprint.SourceFile = path;
            // A vbuild file never sets a name, so it always takes its file name here; a blueprint
            // file only does when it lacks a #Name: header.
            if (string.IsNullOrEmpty(blueprint.Name))
            {
                blueprint.Name = Path.GetFileNameWithoutExtension(path);
            }

            return blueprint;
        }

        // vbuild: name, rotation x,y,z,w, position x,y,z. No version number, no scale, no
        // metadata - one piece a line for as long as the format has existed.
        private static Blueprint FromVBuild(string[] lines)
        {
            Blueprint blueprint = new Blueprint();

            foreach (string raw in lines)
            {
                if (string.IsNullOrEmpty(raw?.Trim()))
                {
                    continue;
                }

                // Split on single spaces only: a doubled space makes an empty column and shifts
                // every number after it, so the line is counted as malformed.
                string[] columns = raw.Split(' ');
                // Name plus four rotation and three position columns. Extra columns past the
                // eighth are ignored.
                if (columns.Length < 8)
                {
                    blueprint.Malformed.Add(raw);
                    continue;
                }

                if (!Number(columns[1], out float rx) || !Number(columns[2], out float ry) ||
                    !Number(columns[3], out float rz) || !Number(columns[4], out float rw) ||
                    !Number(columns[5], out float px) || !Number(columns[6], out float py) ||
                    !Number(columns[7], out float pz))
                {
                    blueprint.Malformed.Add(raw);
                    continue;
                }

                blueprint.Pieces.Add(new BlueprintPiece
                {
                    Name = columns[0],
                    Category = "Building",
                    Rotation = Normalised(new Quaternion(rx, ry, rz, rw)),
                    Position = new Vector3(px, py, pz),
                    Scale = Vector3.one,
                    AdditionalInfo = string.Empty,
                });
            }

            return blueprint;
        }

        // blueprint: #-headed sections. Pieces are "Prefab;Category;px;py;pz;rx;ry;rz;rw;Extra;sx;sy;sz".
        private static Blueprint FromBlueprint(string[] lines)
        {
            Blueprint blueprint = new Blueprint();
            // Lines before any header are read as pieces, so a file with no #Pieces line still
            // loads.
            Section section = Section.Pieces;

            foreach (string raw in lines)
            {
                string line = raw?.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                if (line.StartsWith("#"))
                {
                    section = ReadHeader(blueprint, line, section);
                    continue;
                }

                // Only the two counted sections are handled here; None and Pieces both fall
                // through and parse the line as a piece.
                switch (section)
                {
                    case Section.SnapPoints:
                        blueprint.SnapPointCount++;
                        continue;
                    case Section.Terrain:
                        blueprint.TerrainCount++;
                        continue;
                }

                BlueprintPiece piece = ReadPiece(line);
                if (piece == null)
                {
                    blueprint.Malformed.Add(line);
                }
                else
                {
                    blueprint.Pieces.Add(piece);
                }
            }

            return blueprint;
        }

        private static Section ReadHeader(Blueprint blueprint, string line, Section current)
        {
            // Each offset is the length of its prefix, so "#Name:" (six characters) leaves exactly
            // the text after the colon.
            if (line.StartsWith("#Name:", StringComparison.OrdinalIgnoreCase)) { blueprint.Name = line.Substring(6).Trim(); return current; }
            if (line.StartsWith("#Creator:", StringComparison.OrdinalIgnoreCase)) { blueprint.Creator = line.Substring(9).Trim(); return current; }
            if (line.StartsWith("#Description:", StringComparison.OrdinalIgnoreCase)) { blueprint.Description = line.Substring(13).Trim(); return current; }
            if (line.StartsWith("#Category:", StringComparison.OrdinalIgnoreCase)) { blueprint.Category = line.Substring(10).Trim(); return current; }
            if (line.StartsWith("#SnapPoints", StringComparison.OrdinalIgnoreCase)) { return Section.SnapPoints; }
            if (line.StartsWith("#Terrain", StringComparison.OrdinalIgnoreCase)) { return Section.Terrain; }
            if (line.StartsWith("#Pieces", StringComparison.OrdinalIgnoreCase)) { return Section.Pieces; }
            // An unknown header keeps the current section, so the lines under it are read as
            // whatever came before.
            return current;
        }

        private static BlueprintPiece ReadPiece(string line)
        {
            string[] columns = line.Split(';');
            // Nine columns is the least a piece can be: name, category, three of position and four
            // of rotation. The extra-data and scale columns are optional.
            if (columns.Length < 9)
            {
                return null;
            }

            if (!Number(columns[2], out float px) || !Number(columns[3], out float py) || !Number(columns[4], out float pz) ||
                !Number(columns[5], out float rx) || !Number(columns[6], out float ry) || !Number(columns[7], out float rz) || !Number(columns[8], out float rw))
            {
                return null;
            }

            // Scale came late to the format. A file written before it has no thirteenth column,
            // and scale one is used where it is absent or unreadable.
            Vector3 scale = Vector3.one;
            // All three scale values must parse; if any one fails the piece keeps scale one rather
            // than a part-read scale.
            if (columns.Length >= 13 && Number(columns[10], out float sx) && Number(columns[11], out float sy) && Number(columns[12], out float sz))
            {
                scale = new Vector3(sx, sy, sz);
            }

            return new BlueprintPiece
            {
                Name = columns[0],
                Category = columns[1],
                Position = new Vector3(px, py, pz),
                Rotation = Normalised(new Quaternion(rx, ry, rz, rw)),
                Scale = scale,
                AdditionalInfo = columns.Length >= 10 ? columns[9] : string.Empty,
            };
        }

        private static bool Number(string text, out float value)
        {
            // Plan Build writes with the invariant culture, so '.' is right. The replace is for
            // hand-edited files in a culture that writes ','.
            return float.TryParse(text?.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out value);
        }

        // A zero quaternion - a file that never recorded one - is no rotation, not an error.
        private static Quaternion Normalised(Quaternion rotation)
        {
            // The squared length is compared, so 0.0001 allows a length up to 0.01. (0,0,0,0)
            // gives 0 and becomes the identity.
            float magnitude = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
            return magnitude < 0.0001f ? Quaternion.identity : Quaternion.Normalize(rotation);
        }

        /// <summary>
        /// None is never returned by ReadHeader nor set as the start value, so no line is ever read
        /// under it.
        /// </summary>
        private enum Section
        {
            None,
            SnapPoints,
            Terrain,
            Pieces,
        }
    }
}
