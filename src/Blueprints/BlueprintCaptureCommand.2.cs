using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Innangard.Notes;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace Innangard.Blueprints
{
    // inn.bp.capture - write the building the player is standing in, or looking at, out as a
    // .blueprint file in the user's own library.
    //
    // Without it, you could place a structure you had been handed but not keep one you had
    // put up yourself. Plan Build's 'blueprint.create' is the model - no UI, the name given
    // and the nearby pieces written with it - and like that command this one holds no Plan
    // Build types: the prefab name on a piece's ZNetView is the same 'Hoard_chest_wood'
    // written into the file, and the reader resolves it by that name whoever wrote it.
    //
    // The format chosen is Plan Build's '.blueprint', the richer of the two the library reads.
    internal sealed class BlueprintCaptureCommand : Jotunn.Entities.ConsoleCommand
    {
        // Two pieces whose colliders come this close are taken as touching, and so as part of
        // the same building.
        private const float Touching = 0.4f;

        // Around the player when no radius is given.
        private const float DefaultRadius = 16f;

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

            // The trailing number, if there is one, is the radius; everything before it is the
            // name. A file that simply happens to end in a number is not a thing to guard for.
            float radius = DefaultRadius;
            bool byRadius = false;
            int nameParts = args.Length;
            // The radius is only taken when a name word is left before it, so "inn.bp.capture 12"
            // names the blueprint "12" rather than capturing nameless.
            if (args.Length > 1 && float.TryParse(args[args.Length - 1], System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float parsedRadius) && parsedRadius > 0f)
            {
                // 2 to 64 metres, so a typed 500 sweeps 64m. A zero or negative number fails the
                // test and stays part of the name.
                radius = Mathf.Clamp(parsedRadius, 2f, 64f);
                byRadius = true;
                nameParts--;
            }

            // Extra spaces collapse to one, since the arguments arrive already split on spaces.
            string name = string.Join(" ", args, 0, nameParts).Trim();
            if (string.IsNullOrEmpty(name))
            {
                Console.instance.Print("Innangard: the blueprint needs a name.");
                return;
            }

            // Without a trailing radius the capture follows the piece looked at; with one it takes
            // everything in the sphere, joined or not.
            Result result = Capture(name, radius, byRadius);
            Console.instance.Print(result.Message);
            foreach (string line in result.Contents)
            {
                Console.instance.Print("  " + line);
            }
        }

        // The command's work, without taking arguments apart: this is what a window run
        // calls with the name its text box held and the radius its slider did, which are
        // neither the way the command line carries them.
        internal static Result Capture(string name, float radius, bool byRadius)
        {
            Result result = new Result();
            Player player = Player.m_localPlayer;

            if (player == null)
            {
                result.Message = "Innangard: no player to capture from.";
                return result;
            }
            if (string.IsNullOrWhiteSpace(name))
            {
                result.Message = "Innangard: the blueprint needs a name.";
                return result;
            }

            List<Piece> pieces;
            if (byRadius)
            {
                pieces = Around(player.transform.position, radius);
                if (pieces.Count == 0)
                {
                    result.Message = $"Innangard: nothing built within {radius:0}m of you.";
                    return result;
                }
            }
            else
            {
                Piece seen = LookedAt();
                if (seen == null)
                {
                    result.Message = "Innangard: look at a piece of the building you want, then try again.";
                    return result;
                }
                pieces = Connected(seen);
            }

            string written = Write(name.Trim(), pieces, player);
            if (written == null)
            {
                result.Message = "Innangard: could not write the blueprint.";
                return result;
            }

            result.Taken = true;
            result.Message = $"Innangard: captured {pieces.Count} piece(s) into {Path.GetFileName(written)}.";
            result.Contents = Tally(pieces);
            // Offer is only called after the file is written, so the hammer is never asked to load
            // a file that failed to save.
            Offer(written);
            return result;
        }

        // ------------------------------------------------------------------
        // What to capture
        // ------------------------------------------------------------------

        private static List<Piece> Around(Vector3 centre, float radius)
        {
            List<Piece> found = new List<Piece>();
            foreach (Collider collider in Physics.OverlapSphere(centre, radius))
            {
                // A piece made of several colliders is hit once per collider, and the Contains
                // check keeps it to one entry.
                Piece piece = collider.GetComponentInParent<Piece>();
                if (piece != null && !found.Contains(piece) && Wanted(piece))
                {
                    found.Add(piece);
                }
            }
            return found;
        }

        // The first thing on the camera's line that is one of ours to take - a bench,
        // a forge, a workbench, anything built. A tree, a rock or the ground in the way are
        // not, and do not stop there being nothing to capture.
        private static Piece LookedAt()
        {
            if (GameCamera.instance == null)
            {
                return null;
            }

            Transform camera = GameCamera.instance.transform;
            // RaycastAll does not return hits in distance order, hence the sort before taking the
            // nearest.
            RaycastHit[] hits = Physics.RaycastAll(new Ray(camera.position, camera.forward), 50f);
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

        // Everything built that is joined to this piece, directly or through another: a walk
        // across pieces that actually touch, so a structure at one end of a kilometre-long wall
        // is not taken as part of the wall.
        private static List<Piece> Connected(Piece start)
        {
            List<Piece> found = new List<Piece> { start };
            Queue<Piece> pending = new Queue<Piece>();
            pending.Enqueue(start);

            // The 4000 cap stops the walk on a vast connected build. Pieces still queued when it
            // is reached are left out without any notice.
            while (pending.Count > 0 && found.Count < 4000)
            {
                Piece current = pending.Dequeue();
                Bounds extent = Extent(current);

                // A sphere large enough to hold the piece's whole box plus the touching gap is a
                // cheap first pass. The box and collider tests below then narrow it.
                foreach (Collider collider in Physics.OverlapSphere(extent.center, extent.extents.magnitude + Touching))
                {
                    Piece other = collider.GetComponentInParent<Piece>();
                    // found.Contains is a linear search, so the walk slows in proportion to the
                    // square of the pieces taken.
                    if (other == null || found.Contains(other) || !Wanted(other))
                    {
                        continue;
                    }

                    Bounds otherExtent = Extent(other);
                    // A 1.4m expansion grows each side by 0.7m, more than the 0.4m touching gap,
                    // so this check only drops what is clearly too far apart.
                    otherExtent.Expand(1.4f);
                    if (!otherExtent.Intersects(extent) || !Touches(current, other))
                    {
                        continue;
                    }

                    found.Add(other);
                    pending.Enqueue(other);
                }
            }
            return found;
        }

        // Whether any collider of one piece comes within Touching of any collider of the other.
        // Collider to collider, then tightened once: a window is 0.05m under its wall, which a
        // surface-to-centre distance would call floating and a surface-to-surface one does not.
        private static bool Touches(Piece a, Piece b)
        {
            foreach (Collider first in a.GetComponentsInChildren<Collider>())
            {
                if (first == null || first.isTrigger)
                {
                    continue;
                }
                foreach (Collider second in b.GetComponentsInChildren<Collider>())
                {
                    if (second == null || second.isTrigger)
                    {
                        continue;
                    }

                    // Closest point from the other's centre, then back, then once more: one
                    // refining step that brings the two points close to the nearest pair without a
                    // full solve.
                    Vector3 onFirst = first.ClosestPoint(second.bounds.center);
                    Vector3 onSecond = second.ClosestPoint(onFirst);
                    onFirst = first.ClosestPoint(onSecond);
                    if (Vector3.Distance(onFirst, onSecond) <= Touching)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static Bounds Extent(Piece piece)
        {
            // The fallback is a 0.2m box at the pivot, used when a piece has no solid collider, so
            // it can still be found and can still find others.
            Bounds bounds = new Bounds(piece.transform.position, Vector3.one * 0.2f);
            bool first = false;
            foreach (Collider collider in piece.GetComponentsInChildren<Collider>(false))
            {
                if (collider.isTrigger)
                {
                    continue;
                }
                if (!first)
                {
                    bounds = collider.bounds;
                    first = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }
            return bounds;
        }

        // What was captured, counted by prefab.
        private static List<string> Tally(List<Piece> pieces)
        {
            Dictionary<string, int> counted = new Dictionary<string, int>();
            foreach (Piece piece in pieces)
            {
                string name = PrefabNameOf(piece.GetComponent<ZNetView>());
                if (name == null)
                {
                    continue;
                }
                counted.TryGetValue(name, out int already);
                counted[name] = already + 1;
            }

            List<string> lines = new List<string>();
            foreach (KeyValuePair<string, int> pair in counted)
            {
                lines.Add(pair.Value + " x " + pair.Key);
            }
            // The sort is by the line text, count first, so "10 x" comes before "2 x".
            lines.Sort();
            return lines;
        }

        // A piece that is built, and is ours to take. Plan-piece placeholders, a builder's
        // site stake and a placed blueprint are not built pieces and are left out.
        private static bool Wanted(Piece piece)
        {
            if (piece.GetComponent<PlanPiece>() != null ||
                piece.GetComponent<SiteStake>() != null ||
                piece.GetComponent<BlueprintPlacement>() != null)
            {
                return false;
            }

            ZNetView nview = piece.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return false;
            }

            // A piece whose prefab cannot be found is refused here, so Write's own null skip only
            // matters if the scene changes in between.
            return PrefabNameOf(nview) != null;
        }

        // The prefab behind a piece, or null when it is not one worth writing down.
        private static string PrefabNameOf(ZNetView nview)
        {
            GameObject prefab = ZNetScene.instance?.GetPrefab(nview.GetZDO().GetPrefab());
            if (prefab == null || PlanPieceDB.IsPlanName(prefab.name))
            {
                return null;
            }
            return prefab.name;
        }

        // ------------------------------------------------------------------
        // The file
        // ------------------------------------------------------------------

        private static string Write(string name, List<Piece> pieces, Player player)
        {
            // Averaged over the transforms of all pieces, including any that Write later skips, so
            // the centre may sit off from the written set.
            Vector3 average = Vector3.zero;
            float lowest = float.MaxValue;
            foreach (Piece piece in pieces)
            {
                average += piece.transform.position;
                lowest = Mathf.Min(lowest, piece.transform.position.y);
            }

            // The anchor, in hammer convention: x and z on the plan's centre, y at its base, so a
            // builder pointing at the ground with the hammer sits at ground level to build it.
            Vector3 anchor = new Vector3(average.x / pieces.Count, lowest, average.z / pieces.Count);

            // Pieces are rotated back by the player's facing around the anchor, so the plan is
            // stored facing the way the player stood. Rounded to a 22.5 degree step.
            float yaw = Mathf.Round(player.transform.rotation.eulerAngles.y / 22.5f) * 22.5f;
            Quaternion toPlanSpace = Quaternion.Inverse(Quaternion.Euler(0f, yaw, 0f));

            StringBuilder text = new StringBuilder();
            text.Append("#Name:").Append(name).Append('\n');
            // A player name holding a newline would break the header. The name is written as it
            // is.
            text.Append("#Creator:").Append(player.GetPlayerName()).Append('\n');
            text.Append("#Description:Captured in world with inn.bp.capture.\n");
            text.Append("#Category:Innangard\n");
            text.Append("#Pieces\n");

            foreach (Piece piece in pieces)
            {
                string prefab = PrefabNameOf(piece.GetComponent<ZNetView>());
                if (prefab == null)
                {
                    continue;
                }

                Vector3 position = toPlanSpace * (piece.transform.position - anchor);
                Quaternion rotation = toPlanSpace * piece.transform.rotation;
                Vector3 scale = piece.transform.localScale;

                // Prefab, category, position and rotation; then an empty column where a piece's
                // own extra data (a container's contents, a sign's words) would go; then the
                // piece's scale. Read back out by Blueprint.FromFile.
                text.Append(prefab).Append(';').Append(piece.m_category).Append(';');
                text.Append(F(position.x)).Append(';').Append(F(position.y)).Append(';').Append(F(position.z)).Append(';');
                text.Append(F(rotation.x)).Append(';').Append(F(rotation.y)).Append(';').Append(F(rotation.z)).Append(';').Append(F(rotation.w)).Append(';');
                // The empty extra column keeps scale at columns 10 to 12, where ReadPiece expects
                // it.
                text.Append(';');
                text.Append(F(scale.x)).Append(';').Append(F(scale.y)).Append(';').Append(F(scale.z)).Append('\n');
            }

            try
            {
                Directory.CreateDirectory(BlueprintLibrary.HomeDirectory);
                // Sanitise folds case and punctuation, so "My Hall" and "my-hall" both write
                // my_hall.blueprint and the later one overwrites the earlier with no warning.
                string path = Path.Combine(BlueprintLibrary.HomeDirectory, Sanitise(name) + ".blueprint");
                File.WriteAllText(path, text.ToString());
                return path;
            }
            catch (Exception e)
            {
                Logger.LogWarning("Innangard: could not write the blueprint: " + e.Message);
                return null;
            }
        }

        // Offered to the Builder's Hammer now rather than at the next start.
        private static void Offer(string path)
        {
            try
            {
                BuildersHammer.RegisterBlueprints();
                BuildersHammer.ShowNewlyCaptured();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Innangard: captured, but could not offer it to the hammer: " + e.Message);
            }

            // The message is decided by whether the hammer holds this path, not by whether the
            // calls above threw.
            Console.instance.Print(BuildersHammer.IsOffered(path)
                ? "Innangard: it is in the Builder's Hammer now."
                : "Innangard: written, but the Builder's Hammer will only have it after the next start.");
        }

        // Written with the invariant culture, so '.' is the one that round-trips in any culture.
        private static string F(float value)
        {
            // At most five decimals: 0.123456 is written as 0.12346, which is enough for
            // placement.
            return value.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        }

        // A name that is usable as a file name.
        private static string Sanitise(string name)
        {
            StringBuilder clean = new StringBuilder();
            foreach (char character in name)
            {
                // Any letter counts, not only ASCII, so accented names keep their letters.
                clean.Append(char.IsLetterOrDigit(character) ? char.ToLowerInvariant(character) : '_');
            }
            return clean.ToString();
        }

        // The outcome of one capture, so the line-command path and the window path share one
        // routine and only differ in where the arguments came from.
        internal sealed class Result
        {
            internal bool Taken;
            internal string Message;
            internal List<string> Contents = new List<string>();
        }
    }
}
