// Stand-in for Jotunn.Entities.ConsoleCommand, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn.Entities
{
    public abstract partial class ConsoleCommand
    {
    }
}
