// Stand-in for the Splatform.Common namespace of the game, which the mod imports but takes nothing from.
namespace Splatform.Common
{
    internal static class NamespaceMarker
    {
    }
}
