// Stand-in for Jotunn.Managers.CommandManager, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn.Managers
{
    public partial class CommandManager
    {
    }
}
