using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// A stone's own chest, told apart from every other container in the game.
    /// </summary>
    internal static class TradeChest
    {
        internal static bool Is(Container container)
        {
            // Told apart by prefab name, not by component, because every chest is a Container.
            return container != null && MaterialFilters.PrefabName(container.gameObject) == "Innangard_TradeChest";
        }

        /// <summary>Whether the settlement has a dock to take goods at.</summary>
        internal static bool Somewhere(ZDOID settlement)
        {
            if (settlement == ZDOID.None || ZDOMan.instance == null) return false;
            ZDO zdo = ZDOMan.instance.GetZDO(settlement);
            // The dock flag on the settlement's ZDO counts; no chest is looked for.
            return zdo != null && zdo.IsValid() && zdo.GetBool("inn_settlement_dock", false);
        }

        /// <summary>
        /// The trade chests loaded in the scene that stand within the stone's ground.
        /// </summary>
        internal static List<Container> Of(Frithstone stone)
        {
            var found = new List<Container>();
            if (stone == null) return found;
            // The argument is passed straight to SceneObjectCache.Get.
            foreach (var chest in SceneObjectCache.Get<Container>(0.5f))
            {
                if (!Is(chest) || !chest.gameObject.activeInHierarchy) continue;
                if (chest.m_nview == null || !chest.m_nview.IsValid()) continue;
                // Measured against the stone's ground with 18 given to CoversPoint.
                if (stone.CoversPoint(chest.transform.position, 18f)) found.Add(chest);
            }
            return found;
        }
    }
}
