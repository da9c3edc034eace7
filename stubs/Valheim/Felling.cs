// Stand-in helper of the game stand-in: what a tree and a log share when chopped (health kept in the ZDO).
using UnityEngine;

internal static class Felling
{
    // Takes the hit's chop damage off the health in the ZDO. Once it is gone, drops the table's items at the given
    // height above the object and returns true.
    internal static bool Chopped(ZNetView nview, float health, int minToolTier, HitData hit, DropTable drops, Transform where, float dropHeight)
    {
        if (nview == null || !nview.IsValid() || !nview.IsOwner() || hit.m_toolTier < minToolTier || hit.m_damage.m_chop <= 0f)
            return false;
        ZDO zdo = nview.GetZDO();
        health = zdo.GetFloat(ZDOVars.s_health, health) - hit.m_damage.m_chop;
        zdo.Set(ZDOVars.s_health, health);
        if (health > 0f)
            return false;
        foreach (DropTable.DropData drop in drops.m_drops)
            if (drop.m_item != null)
                Object.Instantiate(drop.m_item, where.position + Vector3.up * dropHeight, Quaternion.identity);
        return true;
    }
}
