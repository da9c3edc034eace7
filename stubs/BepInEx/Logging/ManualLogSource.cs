// Stand-in for BepInEx.Logging.ManualLogSource, a type of BepInEx: only what the mod uses, with plain behaviour.
namespace BepInEx.Logging
{
    public partial class ManualLogSource
    {
    }
}
