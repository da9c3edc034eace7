// Stand-in for BepInEx.BaseUnityPlugin, a type of BepInEx: only what the mod uses, with plain behaviour.
namespace BepInEx
{
    public partial class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
    }
}
