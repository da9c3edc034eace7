// Stand-in for Jotunn.Configs.PieceTables: names of the game's build tables, by the tool that carries them.
namespace Jotunn.Configs
{
    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }
}
