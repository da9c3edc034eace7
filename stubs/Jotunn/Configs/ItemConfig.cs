// Stand-in for Jotunn.Configs.ItemConfig: a custom item's name and its recipe (station and ingredients).
namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string CraftingStation { get; set; }

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
