// Stand-in for BepInEx.BepInPlugin, a type of BepInEx: only what the mod uses, with plain behaviour.
namespace BepInEx
{
    public sealed partial class BepInPlugin : System.Attribute
    {
    }
}
