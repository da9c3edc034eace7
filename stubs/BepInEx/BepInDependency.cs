// Stand-in for BepInEx.BepInDependency, a type of BepInEx: only what the mod uses, with plain behaviour.
namespace BepInEx
{
    public sealed partial class BepInDependency : System.Attribute
    {
    }
}
