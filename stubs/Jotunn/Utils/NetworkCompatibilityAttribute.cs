// Stand-in for Jotunn.Utils.NetworkCompatibilityAttribute: a mod's demand on the other side of a connection (one local peer here, so only kept).
namespace Jotunn.Utils
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed partial class NetworkCompatibilityAttribute : System.Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }

        public CompatibilityLevel EnforceModOnClients { get; }

        public VersionStrictness EnforceSameVersion { get; }
    }
}
