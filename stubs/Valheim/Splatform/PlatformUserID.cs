// Stand-in for Splatform.PlatformUserID, a type of the game: a player's id on a platform (None when unknown).
namespace Splatform
{
    public partial struct PlatformUserID : System.IEquatable<PlatformUserID>
    {
        public static readonly PlatformUserID None = new PlatformUserID(string.Empty, 0UL);

        public string m_platform;
        public ulong m_userID;

        public PlatformUserID(string platform, ulong userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool Equals(PlatformUserID other) => m_platform == other.m_platform && m_userID == other.m_userID;
        public override bool Equals(object obj) => obj is PlatformUserID other && Equals(other);
        public override int GetHashCode() => System.HashCode.Combine(m_platform, m_userID);
        public override string ToString() => m_platform + "_" + m_userID;
    }
}
