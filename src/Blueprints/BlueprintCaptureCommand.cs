using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Writes the building the player is looking at, or everything built
    /// within a radius, out as a blueprint.
    /// </summary>
    internal sealed class BlueprintCaptureCommand : ConsoleCommand
    {
        private const float DefaultRadius = 16f;
        /// <summary>
        /// The widest gap in metres at which two pieces' colliders still count as fastened. It also
        /// pads the search sphere in Connected.
        /// </summary>
        private const float Touching = 0.4f;

        /// <summary>
        /// How close in height pieces must stand to count as the same course.
        /// </summary>
        private const float LevelBand = 0.6f;

        public override string Name => "inn.bp.capture";

        public override string Help => "<name> [radius] - write the building you are looking at out as a blueprint";

        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            if (Player.m_localPlayer == null)
            {
                return;
            }

            if (args == null || args.Length == 0)
            {
                Console.instance.Print("Innangard: inn.bp.capture <name> [radius]");
                return;
            }

            float radius = DefaultRadius;
            bool byRadius = false;
            int nameWords = args.Length;

            // The last argument is a radius only if there is more than one argument and it parses
            // as a positive number. So "inn.bp.capture 12" names a blueprint "12" and captures
            // what the player is looking at.
            if (args.Length > 1
                && float.TryParse(args[args.Length - 1], NumberStyles.Any, NumberFormatInfo.InvariantInfo, out float given)
                && given > 0f)
            {
                // For example, a radius of 100 becomes 64, and 1 becomes 2.
                radius = Mathf.Clamp(given, 2f, 64f);
                byRadius = true;
                nameWords--;
            }

            // Name words are rejoined with single spaces.
            string name = string.Join(" ", args, 0, nameWords).Trim();

            if (string.IsNullOrEmpty(name))
            {
                Console.instance.Print("Innangard: the blueprint needs a name.");
                return;
            }

            Result outcome = Capture(name, radius, byRadius);

            Console.instance.Print(outcome.Message);
            foreach (string line in outcome.Contents)
            {
                Console.instance.Print("  " + line);
            }
        }

        /// <summary>
        /// The outcome of a capture, for callers that have no console to
        /// print to.
        /// </summary>
        internal sealed class Result
        {
            /// <summary>
            /// Taken stays false and Contents stays empty on every early return.
            /// </summary>
            internal bool Taken;
            internal string Message;
            internal List<string> Contents = new List<string>();
        }

        /// <summary>
        /// Takes a name and either the building around the player or the one
        /// the player is looking at, and writes it to the blueprint library.
        /// </summary>
        internal static Result Capture(string name, float radius, bool byRadius)
        {
            Result outcome = new Result();

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                outcome.Message = "Innangard: no player to capture from.";
                return outcome;
            }

            if (string.IsNullOrWhiteSpace(name))
            {
                outcome.Message = "Innangard: the blueprint needs a name.";
                return outcome;
            }

            List<Piece> pieces;

            if (byRadius)
            {
                pieces = Around(player.transform.position, radius);
                if (pieces.Count == 0)
                {
                    outcome.Message = string.Format("Innangard: nothing built within {0:0}m of you.", radius);
                    return outcome;
                }
            }
            else
            {
                Piece looked = LookedAt();
                if (looked == null)
                {
                    outcome.Message = Localization.instance.Localize("$inn_bp_capture_look");
                    return outcome;
                }

                pieces = Connected(looked);
            }

            // The name is trimmed here as well, because callers other than Run reach Capture
            // directly.
            string path = Write(name.Trim(), pieces, player);
            if (path == null)
            {
                outcome.Message = Localization.instance.Localize("$inn_bp_capture_failed");
                return outcome;
            }

            outcome.Taken = true;
            outcome.Message = string.Format(
                Localization.instance.Localize("$inn_bp_capture_done"),
                Path.GetFileName(path),
                pieces.Count);
            outcome.Contents = Tally(pieces);

            // Offer prints its own line, and Run prints the capture message only after Capture
            // returns, so Offer's line appears first.
            Offer(path);

            return outcome;
        }

        /// <summary>
        /// Everything within reach of a point, however it is fastened down.
        /// </summary>
        private static List<Piece> Around(Vector3 centre, float radius)
        {
            List<Piece> pieces = new List<Piece>();

            foreach (Collider hit in Physics.OverlapSphere(centre, radius))
            {
                Piece piece = hit.GetComponentInParent<Piece>();
                // One piece can own several colliders, so Contains keeps each piece in the list
                // once.
                if (piece != null && !pieces.Contains(piece) && Wanted(piece))
                {
                    pieces.Add(piece);
                }
            }

            return pieces;
        }

        private static Piece LookedAt()
        {
            if (GameCamera.instance == null)
            {
                return null;
            }

            Transform camera = GameCamera.instance.transform;
            RaycastHit[] hits = Physics.RaycastAll(new Ray(camera.position, camera.forward), 50f);
            // RaycastAll gives no ordering, so hits are sorted nearest first. The ray then passes
            // through plans, stakes and non-pieces to the first wanted piece.
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

            foreach (RaycastHit hit in hits)
            {
                Piece piece = hit.collider.GetComponentInParent<Piece>();
                if (piece != null && Wanted(piece))
                {
                    return piece;
                }
            }

            return null;
        }

        /// <summary>
        /// The building the piece belongs to: everything fastened to it,
        /// directly or through the parts it touches.
        /// </summary>
        private static List<Piece> Connected(Piece start)
        {
            // Breadth-first walk out from the start piece. The 4000 limit is checked only before
            // each dequeue, so one expansion can add more and take the total past it.
            List<Piece> found = new List<Piece> { start };
            Queue<Piece> frontier = new Queue<Piece>();
            frontier.Enqueue(start);

            while (frontier.Count > 0 && found.Count < 4000)
            {
                Piece piece = frontier.Dequeue();
                Bounds near = Extent(piece);

                // A cheap sphere pass around the piece's solid extent. The box test and Touches
                // then decide which candidates really join.
                foreach (Collider hit in Physics.OverlapSphere(near.center, near.extents.magnitude + Touching))
                {
                    Piece other = hit.GetComponentInParent<Piece>();
                    if (other == null || found.Contains(other) || !Wanted(other))
                    {
                        continue;
                    }

                    Bounds otherNear = Extent(other);
                    otherNear.Expand(1.4f);

                    if (otherNear.Intersects(near) && Touches(piece, other))
                    {
                        found.Add(other);
                        frontier.Enqueue(other);
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Whether any of one piece's own colliders comes within reach of
        /// any of another's own. Each piece's colliders, never each piece's
        /// whole box: a wide foundation inflates the box of everything near
        /// it, and a bench at its edge would count as the building.
        /// </summary>
        private static bool Touches(Piece a, Piece b)
        {
            foreach (Collider ca in a.GetComponentsInChildren<Collider>())
            {
                if (ca == null || ca.isTrigger)
                {
                    continue;
                }

                foreach (Collider cb in b.GetComponentsInChildren<Collider>())
                {
                    if (cb == null || cb.isTrigger)
                    {
                        continue;
                    }

                    // Closest point of each on the other finds how near
                    // they really stand, not how near their boxes do.
                    Vector3 onA = ca.ClosestPoint(cb.bounds.center);
                    // onA is refined once more from onB, which brings the pair closer to the true
                    // nearest points.
                    Vector3 onB = cb.ClosestPoint(onA);
                    onA = ca.ClosestPoint(onB);

                    if (Vector3.Distance(onA, onB) <= Touching)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// A piece's own extent, from its solid colliders rather than its mesh.
        /// </summary>
        private static Bounds Extent(Piece piece)
        {
            // A piece with no solid collider keeps this 0.2 m box at its own position, so it still
            // has an extent.
            Bounds box = new Bounds(piece.transform.position, Vector3.one * 0.2f);
            bool any = false;

            foreach (Collider collider in piece.GetComponentsInChildren<Collider>(false))
            {
                if (collider.isTrigger)
                {
                    continue;
                }

                if (!any)
                {
                    box = collider.bounds;
                    any = true;
                }
                else
                {
                    box.Encapsulate(collider.bounds);
                }
            }

            return box;
        }

        /// <summary>
        /// How many of each piece, for the report.
        /// </summary>
        private static List<string> Tally(List<Piece> pieces)
        {
            Dictionary<string, int> counts = new Dictionary<string, int>();

            foreach (Piece piece in pieces)
            {
                string prefab = PrefabNameOf(piece.GetComponent<ZNetView>());
                if (prefab == null)
                {
                    continue;
                }

                // A prefab not counted yet reads as 0.
                counts.TryGetValue(prefab, out int count);
                counts[prefab] = count + 1;
            }

            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, int> entry in counts)
            {
                lines.Add(entry.Value + " x " + entry.Key);
            }
            lines.Sort();

            return lines;
        }

        /// <summary>
        /// Pieces worth recording: not a plan, not a stake, not one of our
        /// own placements, and backed by a real prefab.
        /// </summary>
        private static bool Wanted(Piece piece)
        {
            // Around, LookedAt and Connected all filter through this test, so whatever it rejects
            // can never enter a capture.
            if (piece.GetComponent<PlanPiece>() != null
                || piece.GetComponent<SiteStake>() != null
                || piece.GetComponent<BlueprintPlacement>() != null)
            {
                return false;
            }

            ZNetView nview = piece.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            return PrefabNameOf(nview) != null;
        }

        /// <summary>
        /// The real prefab behind a piece, and null for anything that is not
        /// one, such as plan pieces. Recorded under their own name those
        /// would come back as ordinary pieces.
        /// </summary>
        private static string PrefabNameOf(ZNetView nview)
        {
            // nview must be non-null and carry a ZDO, and every caller passes a piece that Wanted
            // has already accepted. With no ZNetScene the result is null.
            GameObject prefab = ZNetScene.instance?.GetPrefab(nview.GetZDO().GetPrefab());
            if (prefab == null || PlanPieceDB.IsPlanName(prefab.name))
            {
                return null;
            }

            return prefab.name;
        }

        /// <summary>
        /// How high the bottom of the building really is.
        /// </summary>
        /// <remarks>
        /// Standing on a ridge the bottom-most piece can be part of the ground,
        /// and basing the blueprint on it puts every wall into the hillside.
        /// Ladders are left out: they reach down to the ground under them
        /// rather than to the building.
        /// </remarks>
        private static float BaseHeight(List<Piece> pieces)
        {
            // The fallback lowest includes ladders, even though the course search below leaves
            // them out.
            List<float> heights = new List<float>(pieces.Count);
            float lowest = float.MaxValue;

            foreach (Piece raw in pieces)
            {
                Component component = raw;
                float y = component.transform.position.y;
                lowest = Mathf.Min(lowest, y);

                string prefab = PrefabNameOf(component.GetComponent<ZNetView>());
                if (prefab == null || prefab.IndexOf("ladder", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    heights.Add(y);
                }
            }

            heights.Sort();

            // The lowest height at which enough pieces stand within the
            // level band to make a course: at least two, or a twentieth of
            // the building.
            int course = Mathf.Max(2, Mathf.CeilToInt(pieces.Count * 0.05f));
            for (int element = 0; element + course - 1 < heights.Count; element++)
            {
                if (heights[element + course - 1] - heights[element] <= LevelBand)
                {
                    return heights[element];
                }
            }

            return lowest;
        }

        /// <summary>
        /// Writes the pieces relative to their centre and base height, turned
        /// into the player's facing snapped to 22.5 degrees, and returns the
        /// file's path, or null when it could not be written.
        /// </summary>
        private static string Write(string name, List<Piece> pieces, Player player)
        {
            Vector3 sum = Vector3.zero;
            foreach (Piece piece in pieces)
            {
                sum += piece.transform.position;
            }

            // pieces is never empty here: Around's result is checked and Connected always holds
            // its start. x and z are the mean position, while y comes from BaseHeight rather than
            // the mean.
            Vector3 floor = new Vector3(sum.x / pieces.Count, BaseHeight(pieces), sum.z / pieces.Count);
            // For example, a facing of 100 degrees gives 100 / 22.5 = 4.44, which rounds to 4, so
            // 90 degrees. The inverse turn makes that snapped facing the blueprint's forward.
            float yaw = Mathf.Round(player.transform.rotation.eulerAngles.y / BuildSite.RotationStep) * BuildSite.RotationStep;
            Quaternion turn = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));

            StringBuilder body = new StringBuilder();
            body.Append("#Name:").Append(name).Append('\n');
            body.Append("#Creator:").Append(player.GetPlayerName()).Append('\n');
            body.Append("#Description:Captured from a building in the world.\n");
            // Every captured file lands in the Innangard category, whatever the pieces' own
            // categories are.
            body.Append("#Category:Innangard\n");
            body.Append("#Pieces\n");

            foreach (Piece piece in pieces)
            {
                string prefab = PrefabNameOf(piece.GetComponent<ZNetView>());
                if (prefab == null)
                {
                    continue;
                }

                // Relative to the base, and turned into the recorded frame.
                Vector3 position = turn * (piece.transform.position - floor);
                Quaternion rotation = turn * piece.transform.rotation;
                Vector3 scale = piece.transform.localScale;

                body.Append(prefab).Append(';')
                    .Append(piece.m_category).Append(';')
                    .Append(F(position.x)).Append(';').Append(F(position.y)).Append(';').Append(F(position.z)).Append(';')
                    .Append(F(rotation.x)).Append(';').Append(F(rotation.y)).Append(';').Append(F(rotation.z)).Append(';').Append(F(rotation.w)).Append(';')
                    .Append(';')
                    .Append(F(scale.x)).Append(';').Append(F(scale.y)).Append(';').Append(F(scale.z)).Append('\n');
            }

            try
            {
                Directory.CreateDirectory(BlueprintLibrary.HomeDirectory);
                // For example, "Long Hall 2" becomes "long_hall_2.blueprint". WriteAllText
                // replaces any file already there, so names differing only in case or punctuation
                // share one file.
                string path = Path.Combine(BlueprintLibrary.HomeDirectory, Sanitise(name) + ".blueprint");
                File.WriteAllText(path, body.ToString());
                return path;
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogWarning("Innangard: could not write the blueprint: " + error.Message);
                return null;
            }
        }

        /// <summary>
        /// Puts the new file in front of the player at once, beside the
        /// library it belongs to.
        /// </summary>
        /// <remarks>
        /// Refreshing here puts the new blueprint in the hammer's list
        /// immediately, and reports whether the hammer now offers it.
        /// </remarks>
        private static void Offer(string path)
        {
            try
            {
                // A failure here is only logged. The capture still counts as taken, and IsOffered
                // below reports what the hammer really has.
                BuildersHammer.RegisterBlueprints();

                // Make the player land on what they just captured.
                BuildersHammer.ShowNewlyCaptured();
            }
            catch (Exception error)
            {
                Jotunn.Logger.LogWarning("Innangard: captured, but could not offer it to the hammer: " + error.Message);
            }

            string result = BuildersHammer.IsOffered(path)
                ? "Innangard: it is in the Builder's Hammer now."
                : "Innangard: written, but the Builder's Hammer will only have it after the next start.";

            if (Console.instance != null)
            {
                Console.instance.Print(result);
            }
            Diagnostics.Log(result);
        }

        /// <summary>
        /// Up to five decimals, written the same way in every culture.
        /// </summary>
        private static string F(float value)
        {
            // For example, 1.234567 is written "1.23457" and 2 is written "2", always with a dot.
            return value.ToString("0.#####", CultureInfo.InvariantCulture);
        }

        private static string Sanitise(string name)
        {
            StringBuilder builder = new StringBuilder();
            foreach (char c in name)
            {
                builder.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : '_');
            }
            return builder.ToString();
        }
    }
}
