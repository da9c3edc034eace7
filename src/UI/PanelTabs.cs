using Jotunn.Managers;

namespace Innangard.UI
{
    /// <summary>
    /// Hands every built-in tab to the framework, in the order the strip should read in.
    /// </summary>
    internal static class PanelTabs
    {
        internal static void Register()
        {
            // Tabs appear in the strip in the order they are registered here.
            InnangardGui.Register(new WorkBoardTab());

            // One "Stock && Build" tab holding two panels switched inside it: the stock panel
            // and the construction panel.
            InnangardGui.Register(new GroupTab("$inn_panel_tab_stockbuild",
                new IPanelTab[] { new StockTab(), new ConstructionTab() }));
            InnangardGui.Register(new SettlementTab());
            InnangardGui.Register(new TradeTab());
            InnangardGui.Register(new ClanTab());
            InnangardGui.Register(new GuideTab());

            // Screens rather than tabs.
            InnangardGui.Register(Resident);
            InnangardGui.Register(Rounds);
        }

        /// <summary>The resident screen.</summary>
        internal static readonly ResidentScreen Resident = new ResidentScreen();

        /// <summary>The rounds editor.</summary>
        internal static readonly RoundEditor Rounds = new RoundEditor();
    }
}
