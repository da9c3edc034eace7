using System.Collections.Generic;
using UnityEngine;

namespace Innangard
{
    /// Whether a cook's or smith's stations in the settlement all stand under a roof and form one
    /// group, i.e. one workshop.
    internal static class SettlerWorkshop
    {
        internal enum Verdict
        {
            NotAsked,
            OneWorkshop,
            Scattered,
        }

        /// Horizontal span within which stations count as one workshop.
        private const float WorkshopAcross = 12f;

        /// Vertical tolerance for the same grouping.
        private const float WorkshopUp = 4f;

        internal static Verdict Judge(SettlerController settler)
        {
            var stations = StationsOf(settler);
            // This also covers every role other than cook or smith, which gather no stations.
            if (stations.Count == 0) return Verdict.NotAsked;

            foreach (var station in stations)
            {
                // The roof is tested 1m above the station's pivot. One station without a roof
                // makes the whole set scattered.
                if (!SettlerLodging.UnderRoof(station.position + Vector3.up)) return Verdict.Scattered;
            }

            // One workshop means every station falls into a single group, within 12m horizontally
            // and 4m vertically.
            return SettlerLodging.Groups(stations, WorkshopAcross, WorkshopUp) == 1
                ? Verdict.OneWorkshop
                : Verdict.Scattered;
        }

        private static List<Transform> StationsOf(SettlerController settler)
        {
            var stations = new List<Transform>();
            if (settler == null) return stations;

            switch (settler.Role)
            {
                case SettlerRole.Cook:
                    foreach (var station in SceneObjectCache.Get<CookingStation>(1f))
                    {
                        if (station != null && Ours(settler, station)) stations.Add(station.transform);
                    }
                    break;

                // The smith's benches: the forge and the workbench.
                case SettlerRole.Smith:
                    foreach (var station in CraftingStation.m_allStations)
                    {
                        if (station != null && IsSmithBench(station) && Ours(settler, station))
                            stations.Add(station.transform);
                    }
                    break;
            }

            return stations;
        }

        private static bool IsSmithBench(CraftingStation station)
        {
            var prefab = Utils.GetPrefabName(station.gameObject);
            // Prefab names are compared exactly, so a variant with another name is not counted as
            // a smith bench.
            return prefab == "forge" || prefab == "piece_workbench";
        }

        /// An active station inside the settlement, not switched off, and placed by a player.
        private static bool Ours(SettlerController settler, Component station)
        {
            if (!station.gameObject.activeInHierarchy || !settler.InSettlementArea(station.transform.position) ||
                SettlementMarks.StationOff(station)) return false;
            var piece = station.GetComponent<Piece>() ?? station.GetComponentInParent<Piece>();
            // A station that has no piece, or that was not placed by a player, never counts.
            return piece != null && piece.IsPlacedByPlayer();
        }
    }
}
