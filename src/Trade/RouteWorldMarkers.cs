using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// Draws the unfinished stretches of the roads the player may see as lines in the
    /// world near him, with stakes at the segment boundaries still to be built, and
    /// says how far off the line he is when he strays from it.
    /// </summary>
    internal sealed class RouteWorldMarkers : MonoBehaviour
    {
        private struct Stroke
        {
            internal Vector3 From;
            internal Vector3 To;
            internal Color Tint;
        }

        /// <summary>Beyond this the road is not drawn.</summary>
        private const float Shown = 24f;

        /// <summary>Segments every this many paces along a field stretch.</summary>
        private const float Along = 2f;

        /// <summary>How far above the ground the lines and stakes stand.</summary>
        private const float Above = 0.15f;

        private const float StakeHeight = 1.6f;

        private Material _lines;

        private float _nextBuild;

        /// <summary>Beyond this the driver says nothing — the corridor's own tolerance
        /// belongs to whoever can still see the line they meant.</summary>
        private const float SayWithin = 20f;

        /// <summary>How often the figure is worked out at all, not how often it shows.</summary>
        private const float BetweenBuilds = 0.25f;

        /// <summary>How far one must have walked before the lines are worked out again.</summary>
        private const float Moved = 2f;

        private readonly List<Stroke> _strokes = new List<Stroke>();

        private readonly List<Vector3> _stakes = new List<Vector3>();

        /// <summary>
        /// Far off on purpose, so the first Update always builds.
        /// </summary>
        private Vector3 _builtAt = new Vector3(float.MaxValue, 0f, float.MaxValue);

        /// <summary>
        /// -1 means there is nothing to say.
        /// </summary>
        private float _off = -1f;

        private GUIStyle _style;

        /// <summary>Whether the road is drawn in the world at all.</summary>
        private static bool Wanted =>
            TradeFeature.Enabled && (InnConfig.RoadShowLineInWorld == null || InnConfig.RoadShowLineInWorld.Value);

        private void Update()
        {
            if (!Wanted || Player.m_localPlayer == null || ZoneSystem.instance == null)
            {
                // Cleared so the renderer draws nothing stale while the road is off.
                _strokes.Clear();
                _stakes.Clear();
                return;
            }
            Vector3 whereTo = Player.m_localPlayer.transform.position;
            // A rebuild happens at most every BetweenBuilds while standing still, and at once
            // after walking Moved.
            if (Time.time < _nextBuild && Utils.DistanceXZ(whereTo, _builtAt) < Moved) return;
            _nextBuild = Time.time + BetweenBuilds;
            _builtAt = whereTo;
            _strokes.Clear();
            _stakes.Clear();
            float tooClose = float.MaxValue;
            long player = Player.m_localPlayer.GetPlayerID();
            foreach (TradeRoute.Record route in TradeRoute.All())
            {
                // A man sees the roads he can use at all — his own, a shared one won, a public one.
                if (!RouteAccess.CanView(player, route) || Finished(route)) continue;
                tooClose = Mathf.Min(tooClose, Draw(route, whereTo));
            }
            // -1 when no road is within Shown.
            _off = tooClose <= Shown ? tooClose : -1f;
        }

        private void OnRenderObject()
        {
            // Only the main camera draws, so other cameras do not repeat the lines.
            if (!Wanted || Camera.current == null || Camera.current != Camera.main || (_strokes.Count == 0 && _stakes.Count == 0)) return;
            EnsureMaterial();
            // The pass must be set before GL calls, or the lines take whatever material was last
            // bound.
            _lines.SetPass(0);
            GL.PushMatrix();
            GL.Begin(GL.LINES);
            foreach (Stroke stroke in _strokes)
            {
                GL.Color(stroke.Tint);
                GL.Vertex(stroke.From);
                GL.Vertex(stroke.To);
            }
            foreach (Vector3 stake in _stakes)
            {
                GL.Color(new Color(1f, 1f, 1f, 0.9f));
                GL.Vertex(stake);
                GL.Vertex(stake + Vector3.up * StakeHeight);
            }
            GL.End();
            GL.PopMatrix();
        }

        private float Draw(TradeRoute.Record route, Vector3 here)
        {
            // At least 1, because the segment and boundary maths divide by it.
            float length = InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f;
            length = Mathf.Max(1f, length);
            float nearest = float.MaxValue;
            float travelled = 0f;
            bool wasVisible = false;
            Vector3 previousPoint = Vector3.zero;
            // A road with fewer than two points draws nothing and reports MaxValue.
            for (int i = 1; i < route.Points.Count; i++)
            {
                Vector3 from = route.Points[i - 1];
                Vector3 to = route.Points[i];
                float gap = Utils.DistanceXZ(from, to);
                // Near-zero edges are skipped. They would divide by gap below.
                if (gap < 0.01f) continue;
                // A gap of 5 with Along 2 gives 3 parts: samples at 0, 1.67, 3.33 and 5.
                int parts = Mathf.Max(1, Mathf.CeilToInt(gap / Along));
                // Lines are drawn only within reach of the player, each coloured by the
                // state of the segment it lies in.
                for (int part = 0; part <= parts; part++)
                {
                    Vector3 point = Vector3.Lerp(from, to, (float)part / parts);
                    // The index is the distance walked over the segment length, e.g. 30 over 16
                    // gives segment 1. It is clamped into Segments, or 0 when there are none.
                    int segment = Mathf.Clamp(Mathf.FloorToInt((travelled + gap * part / parts) / length), 0, Mathf.Max(0, route.Segments.Length - 1));
                    float away = Utils.DistanceXZ(point, here);
                    // Nearest is taken before the range test, so the stray distance comes from
                    // samples at most Along apart, drawn or not.
                    nearest = Mathf.Min(nearest, away);
                    // An unseen sample breaks the line, so strokes never bridge across a stretch
                    // out of range.
                    if (away > Shown) { wasVisible = false; continue; }
                    point.y = ZoneSystem.instance.GetSolidHeight(point) + Above;
                    if (wasVisible) _strokes.Add(new Stroke { From = previousPoint, To = point, Tint = Colour(route.StateOf(segment)) });
                    previousPoint = point;
                    wasVisible = true;
                }
                // Boundary k lies k lengths along. With travelled 10, gap 30 and length 16,
                // boundaries 1 and 2 fall at fractions 0.2 and 0.73.
                for (int boundary = Mathf.CeilToInt(travelled / length); boundary * length <= travelled + gap; boundary++)
                {
                    Vector3 point = Vector3.Lerp(from, to, (boundary * length - travelled) / gap);
                    // A stake is left off when the segment starting at it is already built or
                    // paved.
                    if (Made(route.StateOf(Mathf.Clamp(boundary, 0, Mathf.Max(0, route.Segments.Length - 1))))) continue;
                    if (Utils.DistanceXZ(point, here) > Shown) continue;
                    point.y = ZoneSystem.instance.GetSolidHeight(point) + Above;
                    _stakes.Add(point);
                }
                travelled += gap;
            }
            return nearest;
        }

        /// <summary>Whether a stretch needs nothing more placed on it.</summary>
        private static bool Made(TradeRoute.Stretch state) =>
            state == TradeRoute.Stretch.Built || state == TradeRoute.Stretch.Paved;

        /// <summary>Whether there is anything left to place along this road — the draw's
        /// own condition, so the driver and an empty draw agree on what is finished.</summary>
        private static bool Finished(TradeRoute.Record route)
        {
            // A road with no segments counts as unfinished and is drawn.
            if (route.Segments == null || route.Segments.Length == 0) return false;
            for (int i = 0; i < route.Segments.Length; i++) if (!Made(route.StateOf(i))) return false;
            return true;
        }

        private static Color Colour(TradeRoute.Stretch state)
        {
            switch (state)
            {
                case TradeRoute.Stretch.Paved: return new Color(0.65f, 0.9f, 1f, 1f);
                case TradeRoute.Stretch.Built: return new Color(0.4f, 1f, 0.45f, 1f);
                case TradeRoute.Stretch.Strayed: return new Color(1f, 0.35f, 0.3f, 1f);
                // Every other state, unbuilt included, is yellow.
                default: return new Color(1f, 0.85f, 0.25f, 1f);
            }
        }

        private void OnGUI()
        {
            if (!Wanted || _off < 0f || Player.m_localPlayer == null) return;
            float corridor = InnConfig.RoadCorridorHalfWidth != null ? InnConfig.RoadCorridorHalfWidth.Value : 2f;
            // The text shows only between the corridor half-width and SayWithin. With defaults, 3
            // is yellow, 5 is red, and 25 says nothing.
            if (_off <= corridor || _off > SayWithin) return;
            // GUI.skin is only usable inside OnGUI, hence the lazy build here.
            if (_style == null) _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 15, richText = false, wordWrap = false };
            string words = string.Format(Localization.instance.Localize("$inn_road_off_the_line"), _off.ToString("0.0"));
            Rect where = new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.62f, 400f, 30f);
            Color restore = GUI.color;
            // A dark copy one pixel off is drawn first as a shadow.
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(where.x + 1f, where.y + 1f, where.width, where.height), words, _style);
            float threshold = InnConfig.RoadDeviationThreshold != null ? InnConfig.RoadDeviationThreshold.Value : 4f;
            GUI.color = _off > threshold ? new Color(1f, 0.5f, 0.45f) : new Color(1f, 0.85f, 0.35f);
            GUI.Label(where, words, _style);
            GUI.color = restore;
        }

        private void EnsureMaterial()
        {
            if (_lines != null) return;
            // Hidden from the scene and kept across loads, so it is made once.
            _lines = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
            _lines.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lines.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lines.SetInt("_Cull", 0);
            _lines.SetInt("_ZWrite", 0);
            // Depth is neither tested nor written, so lines and stakes show through terrain.
            _lines.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
    }
}
