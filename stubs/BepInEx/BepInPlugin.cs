// Stand-in for BepInEx.BepInPlugin: the plugin's GUID, name and version.
namespace BepInEx
{
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public sealed partial class BepInPlugin : System.Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version string that System.Version cannot parse, such as one with a prerelease
            // tag, gives null here. BepInEx first retries it as a semantic version.
            this.Version = System.Version.TryParse(Version, out var parsed) ? parsed : null;
        }

        public string GUID { get; }

        public string Name { get; }

        public System.Version Version { get; }
    }
}
