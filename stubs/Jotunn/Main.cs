// Stand-in for Jotunn.Main: the library's plugin GUID, which mods name as their dependency.
namespace Jotunn
{
    public static partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}
