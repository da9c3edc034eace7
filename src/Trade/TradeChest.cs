using System.Collections.Generic;
using UnityEngine;

namespace Innangard.Trade
{
    /// <summary>
    /// A chest a settlement keeps out on its trade ground: an
    /// `Innangard_TradeChest` standing under the settlement's cover.
    /// </summary>
    internal static class TradeChest
    {
        /// <summary>
        /// Chests are matched by prefab name only.
        /// </summary>
        internal static bool Is(Container container) =>
            container != null && MaterialFilters.PrefabName(container.gameObject) == "Innangard_TradeChest";

        /// <summary>True when the settlement's ledger marks its trade dock as ready.</summary>
        internal static bool Somewhere(ZDOID settlement) =>
            settlement != ZDOID.None &&
            ZDOMan.instance != null &&
            ZDOMan.instance.GetZDO(settlement) is { } zdo &&
            zdo.IsValid() &&
            zdo.GetBool("inn_settlement_dock", false);

        /// <summary>
        /// Active trade chests with a valid network view, within the stone's cover plus a margin of
        /// 18.
        /// </summary>
        internal static List<Container> Of(Frithstone stone)
        {
            var list = new List<Container>();
            if (stone == null) return list;
            foreach (var chest in SceneObjectCache.Get<Container>(0.5f))
            {
                if (!Is(chest) || !chest.gameObject.activeInHierarchy) continue;
                if (chest.m_nview == null || !chest.m_nview.IsValid()) continue;
                if (!stone.CoversPoint(chest.transform.position, 18f)) continue;
                list.Add(chest);
            }
            return list;
        }
    }

    /// <summary>
    /// The feature switch, read from the config.
    /// </summary>
    internal static class TradeFeature
    {
        /// <summary>
        /// A missing config entry reads as off.
        /// </summary>
        internal static bool Enabled =>
            InnConfig.TradeEnabled != null && InnConfig.TradeEnabled.Value;

        /// <summary>
        /// Always true; no config entry controls it.
        /// </summary>
        internal static bool Naming => true;
    }
}
