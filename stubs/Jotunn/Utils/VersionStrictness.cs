// Stand-in for Jotunn.Utils.VersionStrictness: how closely both sides' mod versions must match.
namespace Jotunn.Utils
{
    public enum VersionStrictness
    {
        None = 0,
        Patch = 3,
    }
}
