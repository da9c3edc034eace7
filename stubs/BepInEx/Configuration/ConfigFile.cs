// Stand-in for BepInEx.Configuration.ConfigFile, a type of BepInEx: only what the mod uses, with plain behaviour.
namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
    }
}
