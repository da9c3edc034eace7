using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Jotunn.Managers;

namespace Innangard.Blueprints
{
    /// <summary>
    /// A picture for a blueprint that has no icon, made from its own shape.
    ///
    /// Blueprint files carry no picture, so a recipe made from one would show as an empty box at
    /// the hammer. We draw what the file describes instead, with the same Jotunn render target the
    /// item and recipe icons use (`Jotunn.Managers.RenderManager`).
    /// </summary>
    internal static class BlueprintIcons
    {
        /// <summary>
        /// Width and height of each drawn picture in pixels: 128 x 128.
        /// </summary>
        private const int Size = 128;
        /// <summary>
        /// Cap on copied meshes per drawing. It is checked after each part, so the total can go
        /// past it by up to one prefab's meshes.
        /// </summary>
        private const int MostParts = 6000;

        internal static string CacheDirectory
        {
            get { return Path.Combine(BepInEx.Paths.ConfigPath, "Innangard", "blueprint-previews"); }
        }

        // Viewed from a raised corner: the front, one side and the top. `Quaternion.identity`
        // would paint a wall as a pale slab seen edge on.
        private static readonly Quaternion View = Quaternion.Euler(23f, 51f, 25.8f);

        /// <summary>
        /// Queue of pieces waiting for a drawing, first in, first out. Tick takes one from the head
        /// per call.
        /// </summary>
        private static readonly List<KeyValuePair<Piece, string>> Pending =
            new List<KeyValuePair<Piece, string>>();

        /// <summary>
        /// Keyed on blueprint path, ignoring case. The long is the blueprint's write time when the
        /// sprite was made, so a later re-save makes the entry stale.
        /// </summary>
        private static readonly Dictionary<string, KeyValuePair<long, Sprite>> Made =
            new Dictionary<string, KeyValuePair<long, Sprite>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ImageConversion's `EncodeToPNG` and `LoadImage` are extension methods in a module Unity
        /// keeps apart from UnityEngine.CoreModule; reach them by name rather than add an assembly
        /// reference. If they cannot be found the pictures are drawn again each session instead of
        /// being read back - never a crash.
        /// </summary>
        private static readonly Type Conversion = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
        /// <summary>
        /// Null when the module or method is not found. LoadImage then reports failure and
        /// EncodeToPNG returns null.
        /// </summary>
        private static readonly MethodInfo LoadImageMethod = Conversion == null ? null
            : Conversion.GetMethod("LoadImage", new[] { typeof(Texture2D), typeof(byte[]) });
        private static readonly MethodInfo EncodeToPNGMethod = Conversion == null ? null
            : Conversion.GetMethod("EncodeToPNG", new[] { typeof(Texture2D) });

        /// <summary>
        /// Sets `piece.m_icon` to the blueprint's picture: from the saved PNG if there is one,
        /// otherwise later, once something can be drawn.
        /// </summary>
        internal static void Dress(Piece piece, string file)
        {
            if (piece == null || string.IsNullOrEmpty(file)) return;

            // A second request for the same file replaces an earlier one.
            Pending.RemoveAll(p => string.Equals(p.Value, file, StringComparison.OrdinalIgnoreCase));

            // A picture found in memory or on disk is used at once. Only a miss queues a drawing.
            var existing = Load(file);
            if (existing != null) { piece.m_icon = existing; return; }
            Pending.Add(new KeyValuePair<Piece, string>(piece, file));
        }

        /// <summary>One drawing per call - cheap while nothing is pending.</summary>
        internal static void Tick()
        {
            // Drawing needs ZNetScene's prefabs, and the local player to refresh the menu. Until
            // both exist the queue is left untouched.
            if (Pending.Count == 0 || ZNetScene.instance == null || Player.m_localPlayer == null) return;

            // Taken off the queue before drawing, so an entry that throws or gives nothing is not
            // retried. Its piece keeps whatever icon it had.
            var pending = Pending[0];
            Pending.RemoveAt(0);
            // The piece may have been destroyed, or the file removed, since the request.
            if (pending.Key == null || !File.Exists(pending.Value)) return;

            try
            {
                var icon = Draw(pending.Value);
                if (icon == null) return;
                pending.Key.m_icon = icon;

                var player = Player.m_localPlayer;
                // Rebuilds the list of buildable pieces so the new icon is offered.
                if (player != null) player.UpdateAvailablePiecesList();
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Innangard: could not draw a picture of " + Path.GetFileName(pending.Value) + ": " + ex.Message);
            }
        }

        /// <summary>Drop the picture of a file that has gone - delete it, or re-save it with a
        /// different shape, in which case the old drawing is no longer it.</summary>
        internal static void Forget(string file)
        {
            if (string.IsNullOrEmpty(file)) return;

            // The in-memory sprite, any queued request and the file on disk all go.
            Made.Remove(file);
            Pending.RemoveAll(p => string.Equals(p.Value, file, StringComparison.OrdinalIgnoreCase));
            try
            {
                // Only the picture this class writes is deleted. A picture shipped beside a
                // built-in or PlanBuild file stays.
                var image = Target(file);
                if (File.Exists(image)) File.Delete(image);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Innangard: could not delete the picture of " + Path.GetFileName(file) + ": " + ex.Message);
            }
        }

        // --- the file -----------------------------------------------------------------------

        /// <summary>The picture's own path: beside the blueprint when it is ours to write to, in
        /// the config folder when it is not (the shipped folder is read-only, the PlanBuild one is
        /// theirs).</summary>
        private static string Target(string file)
        {
            var source = BlueprintLibrary.SourceOf(file);
            // e.g. .../Innangard/blueprints/hall.blueprint gives
            // .../Innangard/blueprints/hall.png.
            if (source == BlueprintLibrary.Source.Saved)
                return Path.ChangeExtension(file, ".png");
            // The source prefix keeps same-named files from different folders apart: "my hall" in
            // the shipped folder becomes "BuiltIn_my_hall.png".
            return Path.Combine(
                CacheDirectory,
                source + "_" + Clean(Path.GetFileNameWithoutExtension(file)) + ".png");
        }

        /// <summary>
        /// Every place a picture can be: where this writes it first, so the second open is a read,
        /// not a draw - and then beside the file itself, where a pack author may have shipped one.
        /// </summary>
        private static IEnumerable<string> Candidates(string file)
        {
            var ours = Target(file);
            yield return ours;

            // For a Saved file this equals ours, so it is yielded only once.
            var beside = Path.ChangeExtension(file, ".png");
            if (!string.Equals(beside, ours, StringComparison.OrdinalIgnoreCase)) yield return beside;
        }

        // --- loading ------------------------------------------------------------------------

        private static Sprite Load(string file)
        {
            // 0 for a file that is not there, and the file's write time for the one that is:
            // a blueprint re-saved in place can change shape under the same name, and its drawing
            // with it.
            long ticksNow = Ticks(file);

            KeyValuePair<long, Sprite> cached;
            // A hit needs a live sprite, recorded at a time no older than the file's current write
            // time.
            if (Made.TryGetValue(file, out cached) && cached.Value != null && cached.Key >= ticksNow)
                return cached.Value;

            foreach (var candidate in Candidates(file))
            {
                try
                {
                    if (!File.Exists(candidate)) continue;
                    // A missing blueprint gives ticksNow 0, so any existing picture passes this
                    // check.
                    if (Ticks(candidate) < ticksNow) continue; // older than the blueprint: stale

                    // 2x2 is only a placeholder; a successful LoadImage resizes it to the PNG's
                    // size.
                    var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!LoadImage(texture, File.ReadAllBytes(candidate)))
                    {
                        UnityEngine.Object.Destroy(texture);
                        continue;
                    }

                    var sprite = Sprite.Create(
                        texture,
                        new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f));
                    sprite.name = "Innangard_BlueprintPicture_" + Path.GetFileNameWithoutExtension(file);
                    // Recorded with the blueprint's time, not the picture's, because the check
                    // above compares against the blueprint.
                    Made[file] = new KeyValuePair<long, Sprite>(ticksNow, sprite);
                    return sprite;
                }
                catch (Exception ex)
                {
                    Jotunn.Logger.LogWarning("Innangard: could not read the picture " + candidate + ": " + ex.Message);
                }
            }
            return null;
        }

        // --- drawing ------------------------------------------------------------------------

        /// <summary>
        /// Parts placed at their own positions and drawn in the render view Jotunn sets up for
        /// item and recipe icons.
        /// </summary>
        private static Sprite Draw(string file)
        {
            var blueprint = Blueprint.FromFile(file);
            // An unreadable or empty blueprint gets no picture, and its piece keeps its current
            // icon.
            if (blueprint == null || blueprint.Pieces.Count == 0) return null;

            var holder = new GameObject("Innangard_BlueprintPicture");
            // Inactive while copies are added. It is switched on only once there is something to
            // render.
            holder.SetActive(false);
            try
            {
                var parts = 0;
                foreach (var part in blueprint.Pieces)
                {
                    var prefab = ZNetScene.instance.GetPrefab(part.Name);
                    // Parts with no prefab in this game, or none in PlanPieceDB, are left out of
                    // the picture.
                    if (prefab == null || PlanPieceDB.For(prefab) == null) continue;

                    // A zeroed scale is taken as the prefab's own size: a zeroed matrix draws
                    // nothing.
                    var scale = part.Scale.sqrMagnitude > 0.0001f ? part.Scale : Vector3.one;
                    var world = Matrix4x4.TRS(part.Position, part.Rotation, scale);
                    parts += Copy(prefab, world, holder.transform);

                    // A few thousand meshes is already enough for a picture this small.
                    if (parts >= MostParts) break;
                }
                // Nothing drawable: no picture, nothing saved.
                if (parts == 0) return null;

                holder.SetActive(true);

                var sprite = Jotunn.Managers.RenderManager.Instance.Render(
                    new Jotunn.Managers.RenderManager.RenderRequest(holder)
                    {
                        Width = Size,
                        Height = Size,
                        Rotation = View,
                        UseCache = false
                    });
                // A sprite one pixel wide or less is treated as a failed render.
                if (sprite == null || sprite.texture == null || sprite.texture.width <= 1) return null;

                sprite.name = "Innangard_BlueprintPicture_" + Path.GetFileNameWithoutExtension(file);
                // A failed save only logs. The sprite is still cached for this session and drawn
                // again next session.
                Save(sprite, file);
                Made[file] = new KeyValuePair<long, Sprite>(Ticks(file), sprite);
                Diagnostics.Log(
                    $"Innangard[bp]: drew a picture of {Path.GetFileName(file)} from {parts} mesh(es)");
                return sprite;
            }
            finally
            {
                // The holder and every copy are removed whether the render worked or threw.
                UnityEngine.Object.DestroyImmediate(holder);
            }
        }

        private static int Copy(GameObject prefab, Matrix4x4 placed, Transform parent)
        {
            // Far-LOD meshes would be drawn over the close one otherwise.
            var farLod = new HashSet<Renderer>();
            // LOD 0 is the close one; only renderers of LOD 1 and beyond are excluded.
            foreach (var group in prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var lods = group.GetLODs();
                for (int i = 1; i < lods.Length; i++)
                    foreach (var r in lods[i].renderers)
                        if (r != null) farLod.Add(r);
            }

            // placed * toLocal * localToWorld gives the renderer's pose relative to the prefab
            // root, moved to where the blueprint puts the part. The prefab root's own position
            // does not leak in.
            var toLocal = prefab.transform.worldToLocalMatrix;
            var drawn = 0;
            // Inactive children are included here and filtered by Shown.
            foreach (var renderer in prefab.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (!renderer.enabled || farLod.Contains(renderer)) continue;
                if (!Shown(renderer.transform, prefab.transform)) continue;

                var meshFilter = renderer.GetComponent<MeshFilter>();
                if (meshFilter == null || meshFilter.sharedMesh == null) continue;

                var world = placed * toLocal * renderer.transform.localToWorldMatrix;
                var child = new GameObject(renderer.name);
                child.transform.SetParent(parent, false);
                // Column 3 of a TRS matrix holds the translation.
                child.transform.localPosition = world.GetColumn(3);
                child.transform.localRotation = world.rotation;
                child.transform.localScale = world.lossyScale;

                child.AddComponent<MeshFilter>().sharedMesh = meshFilter.sharedMesh;
                var copyOf = child.AddComponent<MeshRenderer>();
                // Shared mesh and materials are referenced, not copied, so destroying the holder
                // leaves the prefab's assets intact.
                copyOf.sharedMaterials = renderer.sharedMaterials;
                drawn++;
            }
            return drawn;
        }

        private static bool Shown(Transform part, Transform root)
        {
            // Walks up to the root but not including it, so the root's own active flag is ignored.
            for (var t = part; t != null && t != root; t = t.parent)
                if (!t.gameObject.activeSelf) return false;
            return true;
        }

        // --- PNG I/O ------------------------------------------------------------------------
        //
        // Resolved by name instead of referencing ImageConversion directly.

        private static void Save(Sprite sprite, string file)
        {
            try
            {
                var bytes = EncodeToPNG(sprite.texture);
                // Null when EncodeToPNG is missing; nothing is written.
                if (bytes == null || bytes.Length == 0) return;

                var target = Target(file);
                // The cache folder may not exist yet for non-Saved files.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.WriteAllBytes(target, bytes);
            }
            catch (Exception ex)
            {
                Jotunn.Logger.LogWarning("Innangard: could not save the picture of " + Path.GetFileName(file) + ": " + ex.Message);
            }
        }

        private static bool LoadImage(Texture2D texture, byte[] data)
        {
            if (LoadImageMethod == null) return false;
            var result = LoadImageMethod.Invoke(null, new object[] { texture, data });
            // Anything but a boolean true, including a null result, counts as failure.
            return result is bool && (bool)result;
        }

        private static byte[] EncodeToPNG(Texture2D texture)
        {
            if (EncodeToPNGMethod == null)
            {
                // Logged on every save attempt, not once.
                Jotunn.Logger.LogWarning("Innangard: this game has no ImageConversion.EncodeToPNG; blueprint pictures are drawn every session.");
                return null;
            }
            return EncodeToPNGMethod.Invoke(null, new object[] { texture }) as byte[];
        }

        private static long Ticks(string path)
        {
            // 0 for a missing or unreadable file.
            try { return File.Exists(path) ? File.GetLastWriteTimeUtc(path).Ticks : 0; }
            catch (Exception) { return 0; }
        }

        private static string Clean(string name)
        {
            var builder = new System.Text.StringBuilder();
            var text = name ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                var c = text[i];
                // e.g. "Long Hall (v2)" becomes "Long_Hall__v2_".
                builder.Append(char.IsLetterOrDigit(c) ? c : '_');
            }
            return builder.ToString();
        }
    }
}
