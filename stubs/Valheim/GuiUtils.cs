// Stand-in for the GuiUtils namespace of the game, which the mod imports but takes nothing from.
namespace GuiUtils
{
    internal static class NamespaceMarker
    {
    }
}
