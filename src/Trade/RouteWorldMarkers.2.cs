/*
 * Draws the trade roads the local player may view as coloured ground lines, puts white stakes
 * where stretches are not made yet, and warns on screen when the player drifts off a road. Update
 * rebuilds the stroke and stake lists from TradeRoute.All() through Draw and stores the nearest
 * sampled road distance in _off. OnRenderObject replays those lists as GL lines for the main
 * camera. OnGUI reads _off to decide whether to show the warning. Routes whose every stretch is
 * built or paved are skipped.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace Innangard.Trade
{
    internal sealed class RouteWorldMarkers : MonoBehaviour
    {
        /// <summary>
        /// Roads are drawn only within Shown of the player on XZ. They are sampled every Along
        /// units, lifted Above the ground, and their stakes stand StakeHeight tall.
        /// </summary>
        private const float Shown = 24f;
        private const float Along = 2f;
        private const float Above = 0.15f;
        private const float StakeHeight = 1.6f;

        /// <summary>
        /// SayWithin caps how far off the road the warning still shows. BetweenBuilds and Moved
        /// throttle rebuilding in Update.
        /// </summary>
        private const float SayWithin = 20f;
        private const float BetweenBuilds = 0.25f;
        private const float Moved = 2f;

        private readonly List<Stroke> _strokes = new List<Stroke>();
        private readonly List<Vector3> _stakes = new List<Vector3>();
        private Material _lines;
        /// <summary>
        /// Starts far away so the first Update always rebuilds, whatever the timer says.
        /// </summary>
        private Vector3 _builtAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
        private float _nextBuild;
        private GUIStyle _style;
        /// <summary>
        /// Holds the nearest road distance from the last rebuild, or -1 when no drawn road came
        /// within Shown. OnGUI treats any negative value as nothing to say.
        /// </summary>
        private float _off = -1f;

        private static bool Wanted
        {
            get { return TradeFeature.Enabled && (InnConfig.RoadShowLineInWorld == null || InnConfig.RoadShowLineInWorld.Value); }
        }

        private void Update()
        {
            // Clearing here leaves OnRenderObject empty lists, so nothing is drawn while the
            // feature is off or no world is loaded.
            if (!Wanted || Player.m_localPlayer == null || ZoneSystem.instance == null)
            {
                _strokes.Clear();
                _stakes.Clear();
                return;
            }
            Vector3 mine = Player.m_localPlayer.transform.position;

            // A rebuild is skipped only while the timer is still running and the player has moved
            // less than Moved. Either a 0.25 s lapse or a 2-unit step forces a new build.
            if (Time.time < _nextBuild && Utils.DistanceXZ(mine, _builtAt) < Moved)
            {
                return;
            }
            _nextBuild = Time.time + BetweenBuilds;
            _builtAt = mine;
            _strokes.Clear();
            _stakes.Clear();

            float nearest = float.MaxValue;
            long me = Player.m_localPlayer.GetPlayerID();
            foreach (TradeRoute.Record route in TradeRoute.All())
            {
                if (!RouteAccess.CanView(me, route) || Finished(route))
                {
                    continue;
                }
                nearest = Mathf.Min(nearest, Draw(route, mine));
            }
            // Example: a nearest distance of 9.5 is kept, while 30 exceeds Shown (24) and becomes
            // -1.
            _off = nearest <= Shown ? nearest : -1f;
        }

        private void OnRenderObject()
        {
            // OnRenderObject runs once per camera; only the main camera draws the lines, so they
            // are not drawn again for other cameras.
            if (!Wanted || Camera.current == null || Camera.current != Camera.main ||
                (_strokes.Count == 0 && _stakes.Count == 0))
            {
                return;
            }
            EnsureMaterial();
            _lines.SetPass(0);
            // No matrix is loaded after PushMatrix, so vertices are taken as world positions under
            // the current camera.
            GL.PushMatrix();
            GL.Begin(GL.LINES);
            foreach (Stroke s in _strokes)
            {
                GL.Color(s.Tint);
                GL.Vertex(s.From);
                GL.Vertex(s.To);
            }
            foreach (Vector3 p in _stakes)
            {
                GL.Color(new Color(1f, 1f, 1f, 0.9f));
                GL.Vertex(p);
                GL.Vertex(p + Vector3.up * StakeHeight);
            }
            GL.End();
            GL.PopMatrix();
        }

        private struct Stroke
        {
            internal Vector3 From;
            internal Vector3 To;
            internal Color Tint;
        }

        /// <summary>
        /// Walks the route polyline in Along-sized steps and adds a stroke between consecutive
        /// samples that are both within Shown, tinted by the stretch the sample falls in. It also
        /// adds stakes. It returns the smallest XZ distance from any sample to here, including
        /// samples too far away to draw.
        /// </summary>
        private float Draw(TradeRoute.Record route, Vector3 here)
        {
            float length = InnConfig.RouteSegmentLength != null ? InnConfig.RouteSegmentLength.Value : 16f;
            // Stretch length comes from config with a default of 16, floored at 1 so the divisions
            // below never divide by zero.
            length = Mathf.Max(1f, length);

            float nearest = float.MaxValue;
            float along = 0f;
            // True when previous holds a drawn sample that the next one may join. A too-far sample
            // clears it so no line crosses the hidden gap. It carries over between polyline
            // segments.
            bool broken = false;
            Vector3 previous = Vector3.zero;

            for (int i = 1; i < route.Points.Count; i++)
            {
                Vector3 a = route.Points[i - 1];
                Vector3 b = route.Points[i];
                float span = Utils.DistanceXZ(a, b);
                // Points closer than 0.01 on XZ are skipped, which also keeps the stake loop's
                // division by span away from zero.
                if (span < 0.01f)
                {
                    continue;
                }

                // Example: span 5 gives steps = ceil(2.5) = 3, so samples fall at t = 0, 1/3, 2/3
                // and 1. Both ends are sampled, so a segment's last sample coincides with the next
                // segment's first.
                int steps = Mathf.Max(1, Mathf.CeilToInt(span / Along));
                for (int n = 0; n <= steps; n++)
                {
                    float t = (float)n / steps;
                    Vector3 p = Vector3.Lerp(a, b, t);
                    // The stretch index is the distance travelled along the whole route divided by
                    // length, clamped to the Segments array. With along 30, span 5, t 1 and length
                    // 16, 35/16 floors to stretch 2.
                    int stretch = Mathf.Clamp(Mathf.FloorToInt((along + span * t) / length), 0,
                        Mathf.Max(0, route.Segments.Length - 1));

                    float distance = Utils.DistanceXZ(p, here);
                    nearest = Mathf.Min(nearest, distance);
                    if (distance > Shown)
                    {
                        broken = false;
                        continue;
                    }

                    // Ground height is looked up only for drawn samples.
                    p.y = ZoneSystem.instance.GetSolidHeight(p) + Above;
                    if (broken)
                    {
                        _strokes.Add(new Stroke { From = previous, To = p, Tint = Colour(route.StateOf(stretch)) });
                    }
                    previous = p;
                    broken = true;
                }

                // One stake at the start of each stretch that is not made yet.
                for (int k = Mathf.CeilToInt(along / length); k * length <= along + span; k++)
                {
                    // k walks the stretch boundaries k*length that fall inside this segment. With
                    // along 30, span 5 and length 16, k starts at ceil(1.875) = 2, and 32 lies at
                    // fraction (32-30)/5 = 0.4. k = 3 gives 48, which ends the loop.
                    Vector3 mid = Vector3.Lerp(a, b, (k * length - along) / span);
                    if (Made(route.StateOf(Mathf.Clamp(k, 0, Mathf.Max(0, route.Segments.Length - 1)))) ||
                        Utils.DistanceXZ(mid, here) > Shown)
                    {
                        continue;
                    }
                    mid.y = ZoneSystem.instance.GetSolidHeight(mid) + Above;
                    _stakes.Add(mid);
                }
                along += span;
            }

            return nearest;
        }

        private static bool Made(TradeRoute.Stretch state)
        {
            return state == TradeRoute.Stretch.Built || state == TradeRoute.Stretch.Paved;
        }

        /// <summary>
        /// A route with no stretches counts as unfinished and is still drawn.
        /// </summary>
        private static bool Finished(TradeRoute.Record route)
        {
            if (route.Segments == null || route.Segments.Length == 0)
            {
                return false;
            }
            for (int i = 0; i < route.Segments.Length; i++)
            {
                if (!Made(route.StateOf(i)))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Paved, Built and Strayed each have their own colour; every other state falls to the
        /// default.
        /// </summary>
        private static Color Colour(TradeRoute.Stretch state)
        {
            switch (state)
            {
                case TradeRoute.Stretch.Paved: return new Color(0.65f, 0.9f, 1f);
                case TradeRoute.Stretch.Built: return new Color(0.4f, 1f, 0.45f);
                case TradeRoute.Stretch.Strayed: return new Color(1f, 0.35f, 0.3f);
                default: return new Color(1f, 0.85f, 0.25f);
            }
        }

        // A word in plain sight only once the road really has been strayed from,
        // and not so far away that it gets in the way of the job.

        private void OnGUI()
        {
            if (!Wanted || _off < 0f || Player.m_localPlayer == null)
            {
                return;
            }
            float band = InnConfig.RoadCorridorHalfWidth != null ? InnConfig.RoadCorridorHalfWidth.Value : 2f;
            // The warning shows only in a band: beyond the corridor half-width (default 2) and no
            // further than SayWithin (20).
            if (_off <= band || _off > SayWithin)
            {
                return;
            }
            // Created on first use inside OnGUI, where GUI.skin can be read.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperCenter, fontSize = 15, wordWrap = false, richText = false };
            }

            // The localized text receives _off, formatted to one decimal, as its format argument.
            string text = string.Format(Localization.instance.Localize("$inn_road_off_the_line"), _off.ToString("0.0"));
            Rect at = new Rect(Screen.width * 0.5f - 200f, Screen.height * 0.62f, 400f, 30f);

            Color keep = GUI.color;
            // A black copy offset one pixel right and down is drawn first as a shadow under the
            // coloured text.
            GUI.color = new Color(0f, 0f, 0f, 0.75f);
            GUI.Label(new Rect(at.x + 1f, at.y + 1f, at.width, at.height), text, _style);
            float past = InnConfig.RoadDeviationThreshold != null ? InnConfig.RoadDeviationThreshold.Value : 4f;
            // Past the deviation threshold (default 4) the text turns red, otherwise it is yellow.
            // For example, _off 3 shows yellow and 6 shows red.
            GUI.color = _off > past ? new Color(1f, 0.5f, 0.45f) : new Color(1f, 0.85f, 0.35f);
            GUI.Label(at, text, _style);
            // Restores the colour so later OnGUI drawing is not tinted.
            GUI.color = keep;
        }

        /// <summary>
        /// Created once, on the first frame that draws. HideAndDontSave keeps it hidden and
        /// unsaved.
        /// </summary>
        private void EnsureMaterial()
        {
            if (_lines != null)
            {
                return;
            }
            _lines = new Material(Shader.Find("Hidden/Internal-Colored")) { hideFlags = HideFlags.HideAndDontSave };
            _lines.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lines.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            // Alpha blending, no culling, no depth write and ZTest Always draw the lines over
            // terrain and objects rather than hidden behind them.
            _lines.SetInt("_Cull", 0);
            _lines.SetInt("_ZWrite", 0);
            _lines.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
    }
}
