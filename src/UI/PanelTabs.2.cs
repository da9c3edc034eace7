/*
 * Registers the panel's tabs with InnangardGui in a fixed sequence. The eight plain tabs are built
 * fresh on each call, while the three editors are held in static fields so the same instances stay
 * reachable through PanelTabs.
 */
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace Innangard.UI
{
    /// <summary>Everything the panel exposes, filed once.</summary>
    internal static class PanelTabs
    {
        internal static readonly ResidentScreen Resident = new ResidentScreen();
        internal static readonly GatewayEditor Gateways = new GatewayEditor();
        internal static readonly RoundEditor Rounds = new RoundEditor();

        internal static void Register()
        {
            // Order is the order on the rail.
            InnangardGui.Register(new WorkBoardTab());
            InnangardGui.Register(new StockTab());
            InnangardGui.Register(new ConstructionTab());
            InnangardGui.Register(new TradeTab());
            InnangardGui.Register(new HouseholdTab());
            InnangardGui.Register(new ClanTab());
            InnangardGui.Register(new SettingsTab());
            InnangardGui.Register(new GuideTab());

            // These three are registered after the eight plain tabs, so they follow them in
            // registration order.
            InnangardGui.Register(Resident);
            InnangardGui.Register(Gateways);
            InnangardGui.Register(Rounds);
        }
    }
}
