// Stand-in for Jotunn.Configs.PieceCategories: names of the game's build menu categories.
namespace Jotunn.Configs
{
    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}
