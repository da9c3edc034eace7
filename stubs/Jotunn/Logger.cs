// Stand-in for Jotunn.Logger, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn
{
    public static partial class Logger
    {
    }
}
