// Stand-in for BepInEx.Configuration.ConfigEntryBase, a type of BepInEx: only what the mod uses, with plain behaviour.
namespace BepInEx.Configuration
{
    public abstract partial class ConfigEntryBase
    {
    }
}
