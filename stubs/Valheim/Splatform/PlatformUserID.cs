// Stand-in for Splatform.PlatformUserID, a type of the game: only what the mod uses, with plain behaviour.
namespace Splatform
{
    public partial struct PlatformUserID
    {
    }
}
