using System.Text;
using UnityEngine;

namespace Innangard
{
    // <para>Logs, once, which layers the navmesh is built from and which layers this mod's
    // planner treats as solid, and where the two disagree.</para>
    // <para>Once a resident exists, it also logs the size of a resident's own capsule next
    // to the radii the planner and the navmesh use.</para>
    internal static class NavigationSurvey
    {
        /// <summary>
        /// Static, so the layer lines are logged once per process.
        /// </summary>
        private static bool _done;
        private static bool _bodyDone;

        internal static void TickOnce()
        {
            // This returns before anything is marked done, so the survey is tried again on a later
            // call.
            if (Pathfinding.instance == null || ZNetScene.instance == null) return;
            if (_done)
            {
                // The body is the walkers'; none of them exist on the game's first frame,
                // so this is asked again on each call until a resident answers.
                if (!_bodyDone) DescribeBody();
                return;
            }

            // Set before logging, so the layer lines are never repeated.
            _done = true;
            Diagnostics.Log("Innangard[survey]: navmesh is built from layers "
                           + Describe(Pathfinding.instance.m_layers.value));
            Diagnostics.Log("Innangard[survey]: navmesh water layers "
                           + Describe(Pathfinding.instance.m_waterLayers.value));
            Diagnostics.Log("Innangard[survey]: this mod's planner treats as solid "
                           + Describe(CivilPathPlanner.ObstacleMask));

            // Example: navmesh 0b0110 and planner 0b0011 give a gap of 0b0100 and an extra of
            // 0b0001.
            int gap = Pathfinding.instance.m_layers.value & ~CivilPathPlanner.ObstacleMask;
            int extra = CivilPathPlanner.ObstacleMask & ~Pathfinding.instance.m_layers.value;
            Diagnostics.Log("Innangard[survey]: solid to the navmesh but not to the planner "
                           + Describe(gap));
            Diagnostics.Log("Innangard[survey]: solid to the planner but not to the navmesh "
                           + Describe(extra));
        }

        private static void DescribeBody()
        {
            foreach (SettlerController c in SettlerController.Instances)
            {
                if (c == null || !c.IsValidSettler || c.Char == null) continue;
                CapsuleCollider cap = c.Char.GetComponent<CapsuleCollider>();
                if (cap == null) continue;

                // Only the x axis is read, so these sizes hold only for uniform scale.
                float scale = c.Char.transform.lossyScale.x;
                // Set only once a capsule is found; if no resident has one yet, the next call
                // retries.
                _bodyDone = true;
                Diagnostics.Log(
                    $"Innangard[survey]: a resident's own capsule is radius {cap.radius * scale:0.000}m, "
                    + $"height {cap.height * scale:0.000}m, centre y {cap.center.y * scale:0.000}m "
                    + $"(scale {scale:0.00}); the planner probes with 0.340m and the navmesh builds for 0.400m");
                return;
            }
        }

        private static string Describe(int mask)
        {
            if (mask == 0) return "(none)";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < 32; i++)
            {
                if ((mask & (1 << i)) == 0) continue;
                string name = LayerMask.LayerToName(i);
                // Unnamed layers show by index, as "#13".
                if (string.IsNullOrEmpty(name)) name = $"#{i}";
                if (sb.Length > 0) sb.Append(", ");
                sb.Append(name);
            }
            return sb.ToString();
        }
    }
}
