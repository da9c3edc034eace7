// Stand-in for Jotunn.Extensions.GameObjectExtension: holds the namespace the mod's using lines name; the mod calls none of its methods.
namespace Jotunn.Extensions
{
    public static class GameObjectExtension
    {
    }
}
