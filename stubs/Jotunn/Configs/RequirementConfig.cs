// Stand-in for Jotunn.Configs.RequirementConfig, a type of Jotunn: only what the mod uses, with plain behaviour.
namespace Jotunn.Configs
{
    public partial class RequirementConfig
    {
    }
}
