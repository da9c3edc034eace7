// Stand-in for Jotunn.Configs.PieceConfig: what a custom piece is called, costs and where it is built.
using UnityEngine;

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string PieceTable { get; set; }

        public string Category { get; set; }

        public Sprite Icon { get; set; }

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];
    }
}
