using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// One area and what it is for, as the player set it with a wand.
    /// </summary>
    internal readonly struct SettlementArea
    {
        /// <summary>The role of an ordinary home: the area applies to every role.</summary>
        internal const int AllRoles = -1;

        /// <summary>Whether the area is a place people do not go.</summary>
        internal readonly bool Forbidden;

        /// <summary>Which role the wand picked, from <see cref="SettlerRole"/> –
        /// or <see cref="AllRoles"/> for an ordinary home. Read through
        /// <see cref="AppliesTo"/>.
        /// </summary>
        internal readonly int Role;

        internal readonly Vector3 Center;
        internal readonly float Radius;

        internal SettlementArea(bool forbidden, int role, Vector3 center, float radius)
        {
            Forbidden = forbidden;
            Role = role;
            Center = center;
            Radius = radius;
        }

        /// <summary>Whether this area applies to a settler of the given role.</summary>
        internal bool AppliesTo(SettlerRole role)
        {
            // Role is compared as an int, so AllRoles (-1) must not equal any SettlerRole value.
            return Role == AllRoles || Role == (int)role;
        }

        /// <summary>A copy of this area with another radius.</summary>
        internal SettlementArea WithRadius(float radius) => new SettlementArea(Forbidden, Role, Center, radius);
    }
}
