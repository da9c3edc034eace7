using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    // Decides whether a settler is near enough to a player to be simulated in full, with
    // hysteresis so the decision does not flicker at the edge.
    internal static class SettlerSimulation
    {
        // Hysteresis: become watched within 32 m, stop only past 44 m.
        internal const float Near = 32f;
        internal const float Far = 44f;
        private static readonly Dictionary<int, bool> Watching = new Dictionary<int, bool>();
        private static float _nextReport;
        private static int _watched;
        private static int _unwatched;

        internal static bool Watched(Component who)
        {
            // A null component is treated as watched, so it still gets full simulation rather than
            // being skipped.
            if (who == null) return true;
            int id = who.GetInstanceID();
            // An unseen settler starts as watched, so it uses the far 44 m threshold on its first
            // check.
            bool wasWatched = !Watching.TryGetValue(id, out bool p) || p;
            float nearest = float.MaxValue;
            // With no players, nearest stays at float.MaxValue and every settler becomes
            // unwatched.
            foreach (Player player in Player.GetAllPlayers() ?? new List<Player>())
            {
                if (player != null) nearest = Mathf.Min(nearest,
                    Utils.DistanceXZ(player.transform.position, who.transform.position));
            }
            // A watched settler stays watched up to 44 m; an unwatched one must come within 32 m,
            // so a settler at 38 m keeps its previous state.
            bool watched = wasWatched ? nearest <= Far : nearest <= Near;
            Watching[id] = watched;
            return watched;
        }

        /// <summary>
        /// Removing the entry makes the settler's next check start again from the watched default.
        /// </summary>
        internal static void Forget(Component who) { if (who != null) Watching.Remove(who.GetInstanceID()); }

        internal static void Note(bool watched)
        {
            if (watched) _watched++; else _unwatched++;
            if (Time.time < _nextReport) return;
            _nextReport = Time.time + 15f;
            // The tallies cover the time since the last report and are reset after each one, even
            // when nothing was logged.
            if (_watched + _unwatched > 0)
                Diagnostics.Log($"Innangard[sim]: 15s - {_watched} tick(s) walked in full, "
                    + $"{_unwatched} out of sight");
            _watched = 0;
            _unwatched = 0;
        }
    }
}
