/*
 * Draws each nearby settlement's footprint as coloured lines laid on the terrain around the local
 * player. Show sets a static flag that every instance reads. Update rebuilds the instance's vertex
 * list at most once a second from the occupied-cell grid that SettlementFootprint supplies.
 * OnRenderObject then draws that list as GL line pairs, using a material built the first time it
 * is needed. A cell adds an edge only on a side whose neighbour is empty or off the grid, and each
 * edge also adds a short upright post.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A settlement's footprint, drawn on the ground instead of on the player's screen.
    /// <para>
    /// What is drawn is what the code measured: every occupied cell of the grid, edged only where its
    /// neighbour is empty, at a height the ground supplies.
    /// </para>
    /// </summary>
    internal sealed class FootprintWorldLines : MonoBehaviour
    {
        private static readonly Color Edge = new Color(0.35f, 0.72f, 1.0f, 0.85f);
        /// <summary>
        /// Cells whose north-west corner is more than 90 m from the player are skipped in Gather,
        /// and stones beyond 90 + 180 = 270 m are skipped before their grid is even fetched.
        /// </summary>
        private const float Shown = 90f;
        private const float Lift = 0.15f;
        private const float PostHeight = 0.9f;

        /// <summary>
        /// Static, so a single Show call switches every instance; the vertex list and the timer
        /// below belong to each instance.
        /// </summary>
        private static bool _wanted;
        /// <summary>
        /// Read in pairs by GL.LINES; every Add appends four points, one pair for the edge and one
        /// for its post.
        /// </summary>
        private readonly List<Vector3> _line = new List<Vector3>();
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
            if (!_wanted || Player.m_localPlayer == null)
            {
                // Turning off clears the list so nothing is left to draw; with no local player but
                // still wanted, the last list is kept.
                if (_line.Count > 0 && !_wanted)
                {
                    _line.Clear();
                }
                return;
            }
            if (Time.time < _nextGather)
            {
                return;
            }
            // The next gather time is set before rebuilding, so the grid is walked at most once
            // per second, however high the frame rate.
            _nextGather = Time.time + 1f;

            // Edges from every settlement in range share this one list, which is emptied and
            // refilled on each gather.
            _line.Clear();
            Vector3 here = Player.m_localPlayer.transform.position;
            foreach (Frithstone stone in Frithstone.Instances)
            {
                if (stone == null || !stone.HasLedgerView)
                {
                    continue;
                }
                if (Utils.DistanceXZ(here, stone.transform.position) > Shown + 180f)
                {
                    continue;
                }
                Gather(stone.transform.position, here);
            }
        }

        /// <summary>
        /// Walk the whole footprint, and keep only the seams worth drawing - the outer edges of the
        /// occupied cells near the player.
        /// </summary>
        private void Gather(Vector3 home, Vector3 here)
        {
            if (!SettlementFootprint.TryGetGrid(home, out bool[] inside, out int side,
                    out float originX, out float originZ, out float cellSize))
            {
                return;
            }

            for (int nx = 0; nx < side; nx++)
            {
                for (int nz = 0; nz < side; nz++)
                {
                    // The grid is stored row by row on nz, so with side 10 the cell nx 3, nz 2
                    // sits at index 2 × 10 + 3 = 23.
                    if (!inside[nz * side + nx])
                    {
                        continue;
                    }
                    float west = originX + nx * cellSize;
                    float north = originZ + nz * cellSize;
                    float east = west + cellSize;
                    float south = north + cellSize;
                    // Only the cell's west-north corner is tested against the player, not its
                    // centre.
                    if (Utils.DistanceXZ(here, new Vector3(west, 0f, north)) > Shown)
                    {
                        continue;
                    }

                    // A lone occupied cell fails all four tests and adds four edges, 16 points;
                    // two cells side by side share no drawn seam, so they add six edges.
                    if (!IsInside(inside, side, nx - 1, nz)) Add(west, north, west, south);
                    if (!IsInside(inside, side, nx + 1, nz)) Add(east, north, east, south);
                    if (!IsInside(inside, side, nx, nz - 1)) Add(west, north, east, north);
                    if (!IsInside(inside, side, nx, nz + 1)) Add(west, south, east, south);
                }
            }
        }

        private static bool IsInside(bool[] inside, int side, int nx, int nz)
        {
            // The bounds are checked before the index, so off-grid neighbours count as empty and
            // the array is never read outside its range.
            return nx >= 0 && nz >= 0 && nx < side && nz < side && inside[nz * side + nx];
        }

        private void Add(float fromX, float fromZ, float toX, float toZ)
        {
            Vector3 from = OnTheGround(fromX, fromZ);
            Vector3 to = OnTheGround(toX, toZ);
            _line.Add(from);
            _line.Add(to);

            // And a post rising from one point on each, so the line is readable against rock and
            // against water rather than only where the ground happens to be flat.
            _line.Add(from);
            _line.Add(from + Vector3.up * PostHeight);
        }

        private static Vector3 OnTheGround(float x, float z)
        {
            Vector3 p = new Vector3(x, 0f, z);
            // When the heightmap gives no height, y stays 0 and the point is placed at 0.15.
            p.y = (Heightmap.GetHeight(p, out float h) ? h : p.y) + Lift;
            return p;
        }

        private void OnRenderObject()
        {
            // Any camera other than Camera.main is skipped, so the lines are drawn only for the
            // main view.
            if (!_wanted || _line.Count == 0 || Camera.current == null || Camera.current != Camera.main)
            {
                return;
            }

            EnsureMaterial();
            _lines.SetPass(0);
            GL.PushMatrix();
            GL.Begin(GL.LINES);
            GL.Color(Edge);
            foreach (Vector3 point in _line)
            {
                GL.Vertex(point);
            }
            GL.End();
            GL.PopMatrix();
        }

        private void EnsureMaterial()
        {
            if (_lines != null)
            {
                return;
            }
            // With ZTest Always and ZWrite off, the lines show through terrain and buildings;
            // alpha blending uses the 0.85 alpha of Edge, and culling is off so neither side of a
            // line is dropped.
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            _lines = new Material(shader)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            _lines.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            _lines.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            _lines.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
            _lines.SetInt("_ZWrite", 0);
            _lines.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.Always);
        }
    }
}
