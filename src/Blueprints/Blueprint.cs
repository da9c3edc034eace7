/*
 * Reads a blueprint file from disk into a list of placed pieces, choosing between two text formats
 * by file extension. FromFile sends space-separated lines to FromVBuild and everything else to
 * FromBlueprint, which reads semicolon-separated lines under '#' headers. It then records the
 * source path and falls back to the file name when no name was read. Both parsers share Number for
 * culture-independent floats and Normalised for rotations. Any line they cannot read goes into
 * Malformed instead of stopping the read. In the header format a running section state makes snap
 * point and terrain lines counted only, never parsed as pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// One placed part as read from a file. Position and rotation are kept as written, apart from
    /// normalising the rotation, and Scale is one when the line gives none.
    /// </summary>
    internal sealed class BlueprintPiece
    {
        internal string Name;
        internal string Category;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
        /// <summary>
        /// Empty, not null, when the line has no extra column or comes from a .vbuild.
        /// </summary>
        internal string AdditionalInfo;
    }

    internal sealed class Blueprint
    {
        /// <summary>
        /// Header fields start empty, so a file without headers leaves them empty; only Name gets a
        /// fallback, in FromFile.
        /// </summary>
        internal string Name = string.Empty;
        internal string Creator = string.Empty;
        internal string Description = string.Empty;
        internal string Category = string.Empty;
        internal string SourceFile = string.Empty;

        internal readonly List<BlueprintPiece> Pieces = new List<BlueprintPiece>();
        /// <summary>
        /// Holds the text of every non-blank line that could not become a piece; in the header
        /// format that text is trimmed.
        /// </summary>
        internal readonly List<string> Malformed = new List<string>();

        /// <summary>
        /// Counts only: snap point and terrain lines are tallied and their contents dropped.
        /// </summary>
        internal int SnapPointCount;
        internal int TerrainCount;

        internal static Blueprint FromFile(string path)
        {
            // A missing or empty path gives null rather than an empty blueprint, so callers must
            // check.
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return null;
            }

            // The extension match ignores case, so "hall.VBUILD" takes the space-separated parser;
            // any other extension takes the header parser. Only one branch runs, so the file is
            // read once.
            Blueprint blueprint = path.EndsWith(".vbuild", StringComparison.OrdinalIgnoreCase)
                ? FromVBuild(File.ReadAllLines(path))
                : FromBlueprint(File.ReadAllLines(path));

            blueprint.SourceFile = path;
            // A .vbuild never sets Name, so its name always comes from here; for example
            // "bp/hall.vbuild" gives "hall".
            if (string.IsNullOrEmpty(blueprint.Name))
            {
                blueprint.Name = Path.GetFileNameWithoutExtension(path);
            }

            return blueprint;
        }

        /// <summary>
        /// A .vbuild has no header and no category,
        /// just name, rotation, position.
        /// </summary>
        private static Blueprint FromVBuild(string[] lines)
        {
            Blueprint blueprint = new Blueprint();

            foreach (string line in lines)
            {
                // Whitespace-only lines are skipped without being counted as malformed.
                if (string.IsNullOrEmpty(line?.Trim()))
                {
                    continue;
                }

                // Splitting on a single space means a doubled space yields an empty field, which
                // fails Number and marks the line malformed. Fields after the eighth are ignored.
                string[] parts = line.Split(' ');
                if (parts.Length < 8)
                {
                    blueprint.Malformed.Add(line);
                    continue;
                }

                // Field order here is name at 0, rotation x, y, z, w at 1 to 4, then position at 5
                // to 7. One unreadable number rejects the whole line.
                if (!Number(parts[1], out float qx) || !Number(parts[2], out float qy) || !Number(parts[3], out float qz) || !Number(parts[4], out float qw)
                    || !Number(parts[5], out float px) || !Number(parts[6], out float py) || !Number(parts[7], out float pz))
                {
                    blueprint.Malformed.Add(line);
                    continue;
                }

                blueprint.Pieces.Add(new BlueprintPiece
                {
                    Name = parts[0],
                    Category = "Building",
                    Rotation = Normalised(new Quaternion(qx, qy, qz, qw)),
                    Position = new Vector3(px, py, pz),
                    Scale = Vector3.one,
                    AdditionalInfo = string.Empty
                });
            }

            return blueprint;
        }

        /// <summary>
        /// The sections a header marker can switch the reader into.
        /// </summary>
        private enum Section { None, SnapPoints, Terrain, Pieces }

        private static Blueprint FromBlueprint(string[] lines)
        {
            Blueprint blueprint = new Blueprint();
            // Starting in Pieces means a file with no "#Pieces" marker still has its lines read as
            // pieces.
            Section section = Section.Pieces;

            foreach (string raw in lines)
            {
                string line = raw?.Trim();
                if (string.IsNullOrEmpty(line))
                {
                    continue;
                }

                // Every '#' line goes to ReadHeader. Unknown headers leave the section unchanged
                // and are not recorded as malformed.
                if (line.StartsWith("#"))
                {
                    section = ReadHeader(blueprint, line, section);
                    continue;
                }

                // Only the snap point and terrain sections skip the line; every other section
                // falls through to ReadPiece.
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

        /// <summary>
        /// Returns the section in force after this line. Field headers set a value and keep the
        /// current section, section markers switch it, and anything else keeps it. Each Substring
        /// length equals its prefix length: "#Name:" is six characters, so "#Name: Hall" yields
        /// "Hall" after trimming.
        /// </summary>
        private static Section ReadHeader(Blueprint blueprint, string line, Section current)
        {
            if (line.StartsWith("#Name:", StringComparison.OrdinalIgnoreCase))
            {
                blueprint.Name = line.Substring(6).Trim();
                return current;
            }

            if (line.StartsWith("#Creator:", StringComparison.OrdinalIgnoreCase))
            {
                blueprint.Creator = line.Substring(9).Trim();
                return current;
            }

            if (line.StartsWith("#Description:", StringComparison.OrdinalIgnoreCase))
            {
                blueprint.Description = line.Substring(13).Trim();
                return current;
            }

            if (line.StartsWith("#Category:", StringComparison.OrdinalIgnoreCase))
            {
                blueprint.Category = line.Substring(10).Trim();
                return current;
            }

            // These match as bare prefixes without a colon, so text after the marker on the same
            // line is ignored.
            if (line.StartsWith("#SnapPoints", StringComparison.OrdinalIgnoreCase))
            {
                return Section.SnapPoints;
            }

            if (line.StartsWith("#Terrain", StringComparison.OrdinalIgnoreCase))
            {
                return Section.Terrain;
            }

            if (line.StartsWith("#Pieces", StringComparison.OrdinalIgnoreCase))
            {
                return Section.Pieces;
            }

            return current;
        }

        /// <summary>
        /// At least nine fields: Name;Category;Px;Py;Pz;Qx;Qy;Qz;Qw, then
        /// optionally the extra info and the scale x, y, z. An absent extra
        /// is empty, not a missing column.
        /// </summary>
        private static BlueprintPiece ReadPiece(string line)
        {
            string[] parts = line.Split(';');
            if (parts.Length < 9)
            {
                return null;
            }

            // The order differs from .vbuild: name 0, category 1, position 2 to 4, rotation 5 to
            // 8.
            if (!Number(parts[2], out float px) || !Number(parts[3], out float py) || !Number(parts[4], out float pz)
                || !Number(parts[5], out float qx) || !Number(parts[6], out float qy) || !Number(parts[7], out float qz) || !Number(parts[8], out float qw))
            {
                return null;
            }

            Vector3 scale = Vector3.one;
            // Scale is used only if all three of columns 10 to 12 parse; a partly readable scale
            // leaves it at one instead of rejecting the line. For example
            // "Wall;Building;0;0;0;0;0;0;1" has nine parts, scale one and empty extra info.
            if (parts.Length >= 13 && Number(parts[10], out float sx) && Number(parts[11], out float sy) && Number(parts[12], out float sz))
            {
                scale = new Vector3(sx, sy, sz);
            }

            return new BlueprintPiece
            {
                Name = parts[0],
                Category = parts[1],
                Position = new Vector3(px, py, pz),
                Rotation = Normalised(new Quaternion(qx, qy, qz, qw)),
                Scale = scale,
                AdditionalInfo = parts.Length >= 10 ? parts[9] : string.Empty
            };
        }

        /// <summary>
        /// Both decimal separators turn up in blueprint files, so commas
        /// count as dots.
        /// </summary>
        private static bool Number(string text, out float value)
        {
            // Commas become dots before an invariant-culture parse, so "1,5" reads as 1.5. A null
            // text stays null and the parse returns false.
            return float.TryParse(
                text?.Replace(',', '.'),
                NumberStyles.Any,
                NumberFormatInfo.InvariantInfo,
                out value);
        }

        /// <summary>
        /// A zero quaternion in the file puts the piece at angle zero, not
        /// nowhere.
        /// </summary>
        private static Quaternion Normalised(Quaternion rotation)
        {
            // The threshold is on the squared length, so any length below 0.01 counts as zero.
            // (0,0,0,0) gives identity, and (0,0,0,2) normalises to (0,0,0,1).
            float squaredLength = rotation.x * rotation.x + rotation.y * rotation.y + rotation.z * rotation.z + rotation.w * rotation.w;
            return squaredLength < 0.0001f ? Quaternion.identity : Quaternion.Normalize(rotation);
        }
    }
}
