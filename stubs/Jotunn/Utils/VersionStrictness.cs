// Stand-in for Jotunn.Utils.VersionStrictness, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn.Utils
{
    public enum VersionStrictness
    {
    }
}
