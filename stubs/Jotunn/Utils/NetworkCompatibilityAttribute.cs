// Stand-in for Jotunn.Utils.NetworkCompatibilityAttribute, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn.Utils
{
    public sealed partial class NetworkCompatibilityAttribute : System.Attribute
    {
    }
}
