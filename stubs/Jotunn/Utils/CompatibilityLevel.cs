// Stand-in for Jotunn.Utils.CompatibilityLevel, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
    }
}
