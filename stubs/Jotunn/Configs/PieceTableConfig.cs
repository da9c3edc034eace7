// Stand-in for Jotunn.Configs.PieceTableConfig: how a custom build table behaves.
namespace Jotunn.Configs
{
    public class PieceTableConfig
    {
        public bool CanRemovePieces { get; set; } = true;

        public bool UseCategories { get; set; } = true;

        public bool UseCustomCategories { get; set; }
    }
}
