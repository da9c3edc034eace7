/*
 * A console command turns a static flag on FootprintWorldLines on, off or over, and prints each
 * in-view settlement's measured reach and the build that sets it. While the flag is on,
 * FootprintWorldLines rebuilds a list of segment endpoints once a second from the footprint grid
 * of each nearby settlement. OnRenderObject draws that list as GL lines for the main camera only.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Innangard
{
    /// <summary>Shows what Innangard takes a settlement to have reached — the same
    /// measurement the walls are built to, drawn on the ground — and reports the reach
    /// of each settlement whose ledger is in view.</summary>
    internal sealed class FootprintCommand : ConsoleCommand
    {
        public override string Name => "inn.footprint";

        public override string Help =>
            "[on|off] - draw the edge of each settlement on the ground around you";

        public override bool IsCheat => false;

        public override void Run(string[] args)
        {
            // With no argument, the current setting is swapped.
            bool wanted = !FootprintWorldLines.Wanted;
            if (args != null && args.Length > 0)
            {
                string word = args[0].Trim().ToLowerInvariant();
                if (word == "on" || word == "1" || word == "true") wanted = true;
                else if (word == "off" || word == "0" || word == "false") wanted = false;
                else
                {
                    Console.instance.Print("Innangard: say 'on' or 'off', or nothing at all to swap it over.");
                    return;
                }
            }

            // The printed count is the number of Frithstone instances.
            int drawn = FootprintWorldLines.Show(wanted);
            if (!wanted)
            {
                Console.instance.Print("Innangard: settlement edges off.");
                return;
            }

            Console.instance.Print($"Innangard: drawing the edge of {drawn} settlement(s) on the ground.");
            Console.instance.Print("  Walk about: the line is where your settlement stops and the world starts.");
            foreach (Frithstone frithstone in Frithstone.Instances)
            {
                if (frithstone == null || !frithstone.HasLedgerView) continue;
                // A failed measurement is reported as a settlement with nothing built.
                if (!SettlementFootprint.TryMeasure(frithstone.transform.position,
                        out float reach, out bool capped, out int cells, out string furthest, out Vector3 where))
                {
                    Console.instance.Print("  a settlement with nothing built in it yet");
                    continue;
                }
                // When the capped flag is set, the reach shown is the grid's limit rather than the
                // build's extent.
                Console.instance.Print($"  reaches {reach:0}m from its stone, {cells} cell(s) inside"
                    + (capped ? " - and that is the grid's limit, not what you built" : string.Empty));
                if (!string.IsNullOrEmpty(furthest))
                    Console.instance.Print($"  the furthest thing built is a {furthest} at {where.x:0}, {where.z:0}"
                        + " - that is what sets the size");
            }
        }
    }

    /// <summary>The settlement footprints, drawn with GL lines where they are. Off unless
    /// the command turns them on.</summary>
    internal sealed class FootprintWorldLines : MonoBehaviour
    {
        private const float Shown = 90f;     // Metres around the player.
        private const float Lift = 0.15f;    // Clear of the ground, not buried in it.
        private const float PostHeight = 0.9f;
        private static readonly Color Edge = new Color(0.35f, 0.72f, 1f, 0.85f);

        /// <summary>
        /// Static so the command and the component share it.
        /// </summary>
        private static bool _wanted;
        private float _nextGather;
        private Material _lines;
        internal static bool Wanted => _wanted;

        internal static int Show(bool wanted)
        {
            _wanted = wanted;
            return Frithstone.Instances.Count;
        }

        private void Update()
        {
            // Turning the lines off clears the list; a missing player only pauses updates.
            if (!_wanted || Player.m_localPlayer == null)
            {
                if (_line.Count > 0 && !_wanted) _line.Clear();
                return;
            }
            // Gathering runs once a second, and OnRenderObject redraws the same list between
            // gathers.
            if (Time.time < _nextGather) return;
            _nextGather = Time.time + 1f;
            _line.Clear();
            Vector3 here = Player.m_localPlayer.transform.position;
            foreach (Frithstone f in Frithstone.Instances)
            {
                if (f == null || !f.HasLedgerView) continue;
                // Stones more than 270 m away horizontally are skipped.
                if (Utils.DistanceXZ(here, f.transform.position) > 270f) continue;
                Gather(f.transform.position, here);
            }
        }

        /// <summary>Every cell edge between inside and outside within sight of the player.</summary>
        private void Gather(Vector3 home, Vector3 here)
        {
            if (!SettlementFootprint.TryGetGrid(home, out bool[] inside, out int side,
                    out float west, out float north, out float cell)) return;

            for (int x = 0; x < side; x++)
                for (int z = 0; z < side; z++)
                {
                    // The grid is row-major, indexed z * side + x.
                    if (!inside[z * side + x]) continue;
                    float left = west + x * cell;
                    float bottom = north + z * cell;
                    // The distance test uses the cell's corner, not its centre.
                    if (Utils.DistanceXZ(here, new Vector3(left, 0f, bottom)) > Shown) continue;
                    float right = left + cell;
                    float top = bottom + cell;
                    // An edge is drawn wherever the neighbour is outside or off the grid. Example:
                    // a lone inside cell gets all four edges.
                    if (!IsInside(inside, side, x - 1, z)) Add(left, bottom, left, top);
                    if (!IsInside(inside, side, x + 1, z)) Add(right, bottom, right, top);
                    if (!IsInside(inside, side, x, z - 1)) Add(left, bottom, right, bottom);
                    if (!IsInside(inside, side, x, z + 1)) Add(left, top, right, top);
                }
        }

        private static bool IsInside(bool[] inside, int side, int x, int z) =>
            x >= 0 && z >= 0 && x < side && z < side && inside[z * side + x];

        private void Add(float fromX, float fromZ, float toX, float toZ)
        {
            // Each edge adds four vertices, the edge and then a post at its start, which GL.LINES
            // reads as two segments.
            Vector3 a = OnTheGround(fromX, fromZ);
            Vector3 b = OnTheGround(toX, toZ);
            _line.Add(a);
            _line.Add(b);
            // A post at one end, so the picket line reads as a picket line and not as a
            // decorative trace on the ground.
            _line.Add(a);
            _line.Add(a + Vector3.up * PostHeight);
        }

        private static Vector3 OnTheGround(float x, float z)
        {
            Vector3 point = new Vector3(x, 0f, z);
            // Where the height lookup fails, y is 0 plus the lift.
            point.y = (Heightmap.GetHeight(point, out float ground) ? ground : point.y) + Lift;
            return point;
        }

        /// <summary>
        /// Consecutive pairs of points are line segments.
        /// </summary>
        private readonly List<Vector3> _line = new List<Vector3>();

        private void OnRenderObject()
        {
            if (!_wanted || _line.Count == 0) return;
            Camera current = Camera.current;
            // Only the main camera draws the lines.
            if (current == null || current != Camera.main) return;
            EnsureMaterial();
            _lines.SetPass(0);
            GL.PushMatrix();
            GL.Begin(GL.LINES);
            GL.Color(Edge);
            foreach (Vector3 p in _line) GL.Vertex(p);
            GL.End();
            GL.PopMatrix();
        }

        private void EnsureMaterial()
        {
            if (_lines != null) return;
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            _lines = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            _lines.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lines.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lines.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _lines.SetInt("_ZWrite", 0);
            // ZTest Always draws the lines through terrain and buildings, and the blend settings
            // use the colour's alpha.
            _lines.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
    }
}
