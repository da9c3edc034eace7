/*
 * SettlerOverlay draws debugging visuals for residents within 48 metres of the local player, and
 * only while the overlay config entry is true. Update rebuilds the caption list every 0.2 seconds,
 * storing each resident's screen position, state text and tint. OnGUI paints those captions each
 * GUI pass. OnRenderObject draws each resident's planned path with immediate-mode lines every
 * frame, for the main camera only. The line material and the caption style are created lazily and
 * then reused.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace Innangard
{
    /// <summary>
    /// The resident overlay: a projected caption with each nearby body's live state, and a line
    /// pass for the path that body is following. Captions are collected five times a second;
    /// the path pass draws every frame while the overlay is on.
    /// </summary>
    internal sealed class SettlerOverlay : MonoBehaviour
    {
        /// <summary>
        /// False when the config entry is null as well as when it is off.
        /// </summary>
        private static bool Enabled => InnConfig.ShowOverlay is { Value: true };

        private void Update()
        {
            if (!Enabled || Time.time < _nextCollect)
            {
                return;
            }
            // Refreshing every 0.2 seconds gives five caption refreshes per second; OnGUI repaints
            // the last list in between.
            _nextCollect = Time.time + 0.2f;
            Collect();
        }

        /// <summary>
        /// Both lists live for the component's lifetime. _entries is cleared on each collect, and
        /// _path is handed to CollectPlannedPath for each resident in turn.
        /// </summary>
        private readonly List<Entry> _entries = new(16);
        private readonly List<Vector3> _path = new(16);

        /// <summary>
        /// Distance in metres from the local player; it applies to both the captions and the path
        /// lines.
        /// </summary>
        private const float CardRange = 48f;
        private float _nextCollect;
        // Created once, on the first draw.
        private GUIStyle _style;
        private Material _lineMaterial;

        private void Collect()
        {
            _entries.Clear();
            Camera camera = Camera.main;
            Player player = Player.m_localPlayer;
            if (camera == null || player == null)
            {
                return;
            }
            Vector3 origin = player.transform.position;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler || Vector3.Distance(origin, settler.Position) > CardRange)
                {
                    continue;
                }
                // The caption anchor sits 2.35 m above the body. A screen z of zero or less means
                // the point is behind the camera, so it is skipped.
                Vector3 screen = camera.WorldToScreenPoint(settler.Position + Vector3.up * 2.35f);
                if (screen.z <= 0f)
                {
                    continue;
                }
                _entries.Add(new Entry { Screen = screen, Text = settler.OverlayText(), Tint = OverlayTint(settler) });
            }
        }

        private static Color OverlayTint(SettlerController settler)
        {
            // Tints are chosen in priority order: red for a hostile target, amber for a blocked
            // path, otherwise pale blue.
            if (settler.Ai != null && settler.Ai.HasHostileTarget())
            {
                return new Color(1f, 0.55f, 0.45f);
            }
            if (settler.Ai != null && settler.Ai.PathBlocked)
            {
                return new Color(1f, 0.85f, 0.4f);
            }
            return new Color(0.75f, 0.9f, 1f);
        }

        private void OnRenderObject()
        {
            // Only the main camera gets the path lines.
            if (!Enabled || Camera.current == null || Camera.current != Camera.main)
            {
                return;
            }
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return;
            }
            EnsureLineMaterial();
            _lineMaterial.SetPass(0);
            GL.PushMatrix();
            GL.Begin(GL.LINES);
            Vector3 origin = player.transform.position;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler || settler.Ai == null ||
                    Vector3.Distance(origin, settler.Position) > CardRange)
                {
                    continue;
                }
                int kind = settler.Ai.CollectPlannedPath(_path, out Vector3 marker, out bool hasMarker);
                // Path kinds 1 to 4 each get their own colour; any other value draws grey.
                Color colour = kind == 4 ? new Color(1f, 0.55f, 0.95f)
                    : kind == 3 ? new Color(0.45f, 1f, 0.5f)
                    : kind == 2 ? new Color(1f, 0.8f, 0.25f)
                    : kind == 1 ? new Color(0.3f, 0.9f, 1f)
                    : new Color(0.6f, 0.6f, 0.6f);
                // For kind 4 the first segment starts at the first path point rather than at the
                // body. Every vertex is lifted 0.15 m off the ground.
                Vector3 from = (kind == 4 && _path.Count > 0 ? _path[0] : settler.Position) + Vector3.up * 0.15f;
                for (int i = 0; i < _path.Count; i++)
                {
                    Vector3 to = _path[i] + Vector3.up * 0.15f;
                    // For kind 2 the last segment is drawn orange instead.
                    GL.Color(kind == 2 && i == _path.Count - 1 ? new Color(1f, 0.45f, 0.1f) : colour);
                    // Each point adds two line pairs: the segment from the previous point, and a
                    // 0.35 m vertical tick at the point.
                    GL.Vertex(from);
                    GL.Vertex(to);
                    GL.Vertex(to);
                    GL.Vertex(to + Vector3.up * 0.35f);
                    from = to;
                }
                // The marker is a separate 1.6 m pink post.
                if (hasMarker)
                {
                    GL.Color(new Color(1f, 0.35f, 0.75f));
                    GL.Vertex(marker);
                    GL.Vertex(marker + Vector3.up * 1.6f);
                }
            }
            GL.End();
            GL.PopMatrix();
        }

        private void EnsureLineMaterial()
        {
            if (_lineMaterial != null)
            {
                return;
            }
            // The material blends by alpha, does not cull or write depth, and always passes the
            // depth test, so the lines draw over terrain and walls.
            _lineMaterial = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
            _lineMaterial.SetInt("_SrcBlend", (int) BlendMode.SrcAlpha);
            _lineMaterial.SetInt("_DstBlend", (int) BlendMode.OneMinusSrcAlpha);
            _lineMaterial.SetInt("_Cull", (int) CullMode.Off);
            _lineMaterial.SetInt("_ZWrite", 0);
            _lineMaterial.SetInt("_ZTest", (int) CompareFunction.Always);
        }

        private void OnGUI()
        {
            if (!Enabled || _entries.Count == 0)
            {
                return;
            }
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontSize = 12,
                    richText = false,
                    wordWrap = false
                };
            }
            foreach (Entry entry in _entries)
            {
                // The 300 by 92 box is centred horizontally on the anchor and starts 46 pixels
                // above it. GUI y grows downward, so the screen y is subtracted from
                // Screen.height.
                Rect rect = new Rect(entry.Screen.x - 150f, Screen.height - entry.Screen.y - 46f, 300f, 92f);
                Color previous = GUI.color;
                // A dark copy one pixel down and right keeps the caption readable.
                GUI.color = new Color(0f, 0f, 0f, 0.75f);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), entry.Text, _style);
                GUI.color = entry.Tint;
                GUI.Label(rect, entry.Text, _style);
                // GUI.color is restored after each caption.
                GUI.color = previous;
            }
        }

        private struct Entry
        {
            internal Vector3 Screen;
            internal string Text;
            internal Color Tint;
        }
    }
}
