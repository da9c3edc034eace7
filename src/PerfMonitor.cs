using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Closes <see cref="Perf"/>'s frame once per rendered frame.  LateUpdate, so the
    /// frame's Update work has already been counted.
    /// </summary>
    internal sealed class PerfMonitor : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Only one frame is closed per LateUpdate, so only one PerfMonitor should run, or each
            // frame is counted once per instance.
            Perf.EndFrame();
        }
    }
}
