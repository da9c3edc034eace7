// Stand-in for Jotunn.Utils.CompatibilityLevel: which side of a connection must run a mod.
namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced = 0,
        EveryoneMustHaveMod = 2,
    }
}
