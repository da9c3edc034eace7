/*
 * Draws a debug overlay for settlers within 48 units of the local player, and only while the
 * overlay setting is on. Update throttles Collect to run every 0.2 s. Collect projects each
 * settler's head to screen space and stores the point with its text and tint in _entries, which
 * OnGUI then draws as shadowed labels. OnRenderObject works each frame instead. It asks each
 * settler's Ai for its planned path into the shared _path buffer and draws it with GL lines,
 * coloured by the state code the call returns.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Temporary diagnostic info above settlers: their path state and whether
    /// an enemy is being pursued. Player-configurable while debugging movement.
    /// </summary>
    internal sealed class SettlerOverlay : MonoBehaviour
    {
        /// <summary>
        /// These codes are matched against the value CollectPlannedPath returns. Any other value is
        /// drawn grey.
        /// </summary>
        private const int StateMoving = 1;
        private const int StateBlocked = 2;
        private const int StateStuck = 3;
        private const int StateAttacking = 4;

        /// <summary>
        /// The null check keeps the overlay off until the config entry exists.
        /// </summary>
        private static bool Enabled => InnConfig.ShowOverlay != null && InnConfig.ShowOverlay.Value;
        /// <summary>
        /// Collect rebuilds this list and OnGUI reads it. Between collections the same screen
        /// points are redrawn, so labels can trail camera motion by up to 0.2 s.
        /// </summary>
        private readonly List<Entry> _entries = new List<Entry>(16);
        /// <summary>
        /// One buffer is handed to CollectPlannedPath for each settler in turn, so no list is
        /// allocated per frame.
        /// </summary>
        private readonly List<Vector3> _path = new List<Vector3>(16);
        private float _nextCollect;
        private GUIStyle _style;
        private Material _lineMaterial;

        private struct Entry
        {
            internal Vector3 Screen;
            internal string Text;
            internal Color Tint;
        }

        private void Update()
        {
            if (!Enabled || Time.time < _nextCollect) return;
            // With this interval, labels refresh about five times a second.
            _nextCollect = Time.time + 0.2f;
            Collect();
        }

        private void Collect()
        {
            // The list is cleared before the camera and player checks, so stale labels vanish when
            // either is missing.
            _entries.Clear();
            Camera camera = Camera.main;
            Player me = Player.m_localPlayer;
            if (camera == null || me == null) return;
            Vector3 anchor = me.transform.position;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler) continue;
                if (Vector3.Distance(anchor, settler.Position) > 48f) continue;
                // The label anchor sits 2.35 units above the settler's position, over its head.
                Vector3 head = settler.Position + Vector3.up * 2.35f;
                Vector3 screen = camera.WorldToScreenPoint(head);
                if (screen.z <= 0f) continue; // behind the camera
                _entries.Add(new Entry { Screen = screen, Text = settler.OverlayText(), Tint = OverlayTint(settler) });
            }
        }

        /// <summary>
        /// A hostile target wins over a blocked path. Otherwise the tint is light blue.
        /// </summary>
        private static Color OverlayTint(SettlerController settler)
        {
            if (settler.Ai != null && settler.Ai.HasHostileTarget())
                return new Color(1f, 0.55f, 0.45f);
            if (settler.Ai != null && settler.Ai.PathBlocked)
                return new Color(1f, 0.85f, 0.4f);
            return new Color(0.75f, 0.9f, 1f);
        }

        private void OnRenderObject()
        {
            // Comparing against Camera.main limits drawing to the main camera's pass, so other
            // cameras don't repeat the lines.
            if (!Enabled || Camera.current == null || Camera.current != Camera.main) return;
            Player me = Player.m_localPlayer;
            if (me == null) return;
            EnsureLineMaterial();
            // SetPass must come before GL.Begin so the lines use this material's blending and
            // depth test.
            _lineMaterial.SetPass(0);
            GL.PushMatrix();
            GL.Begin(GL.LINES);
            Vector3 anchor = me.transform.position;
            foreach (SettlerController settler in SettlerController.Instances)
            {
                if (settler == null || !settler.IsValidSettler || settler.Ai == null) continue;
                if (Vector3.Distance(anchor, settler.Position) > 48f) continue;
                int state = settler.Ai.CollectPlannedPath(_path, out Vector3 target, out bool chasing);
                Color color = state == StateAttacking ? new Color(1f, 0.55f, 0.95f)
                            : state == StateStuck ? new Color(0.45f, 1f, 0.5f)
                            : state == StateBlocked ? new Color(1f, 0.8f, 0.25f)
                            : state == StateMoving ? new Color(0.3f, 0.9f, 1f)
                            : new Color(0.6f, 0.6f, 0.6f);
                // Lines normally start at the settler. When attacking they start at the first path
                // point, so the settler isn't joined to the path.
                Vector3 previous = (state == StateAttacking && _path.Count > 0 ? _path[0] : settler.Position) + Vector3.up * 0.15f;
                for (int i = 0; i < _path.Count; ++i)
                {
                    Vector3 point = _path[i] + Vector3.up * 0.15f;
                    // On a blocked path the final segment turns orange to mark where progress
                    // stops.
                    GL.Color(state == StateBlocked && i == _path.Count - 1 ? new Color(1f, 0.45f, 0.1f) : color);
                    GL.Vertex(previous); GL.Vertex(point);
                    // Upward tick keeps the path visible where terrain rises above it.
                    GL.Vertex(point); GL.Vertex(point + Vector3.up * 0.35f);
                    previous = point;
                }
                if (chasing) // vertical bar marks the enemy being chased
                {
                    GL.Color(new Color(1f, 0.35f, 0.75f));
                    GL.Vertex(target); GL.Vertex(target + Vector3.up * 1.6f);
                }
            }
            GL.End();
            GL.PopMatrix();
        }

        private void EnsureLineMaterial()
        {
            if (_lineMaterial != null) return;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            // HideAndDontSave keeps the cached material out of the hierarchy and stops it being
            // unloaded with the scene.
            _lineMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _lineMaterial.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lineMaterial.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lineMaterial.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _lineMaterial.SetInt("_ZWrite", 0);
            _lineMaterial.SetInt("_ZTest", 8); // Always: paths stay visible through terrain
        }

        private void OnGUI()
        {
            if (!Enabled || _entries.Count == 0) return;
            // The style is built lazily here because GUI.skin may only be read inside OnGUI.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label)
                {
                    alignment = TextAnchor.UpperCenter,
                    fontSize = 12, richText = false, wordWrap = false
                };
            }
            foreach (Entry entry in _entries)
            {
                // Screen y counts from the bottom and GUI y from the top, so the point is flipped.
                // With a height of 1080 and y = 600, the 300×92 box tops out at 1080 − 600 − 46 =
                // 434, centred on the point.
                Rect rect = new Rect(entry.Screen.x - 150f, Screen.height - entry.Screen.y - 46f, 300f, 92f);
                Color previous = GUI.color;
                // A 75% black copy offset by one pixel acts as a shadow under the tinted text.
                // GUI.color is restored afterwards so later GUI draws are not tinted.
                GUI.color = new Color(0f, 0f, 0f, 0.75f);
                GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), entry.Text, _style);
                GUI.color = entry.Tint;
                GUI.Label(rect, entry.Text, _style);
                GUI.color = previous;
            }
        }
    }
}
