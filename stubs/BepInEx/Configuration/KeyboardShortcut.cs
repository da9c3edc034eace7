// Stand-in for BepInEx.Configuration.KeyboardShortcut, a type of BepInEx: only what the mod uses, with plain behaviour.
namespace BepInEx.Configuration
{
    public partial struct KeyboardShortcut
    {
    }
}
