// Stand-in for Jotunn.Main, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn
{
    public static partial class Main
    {
    }
}
