using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    internal static class SettlerRoles
    {
        // The miner role is offered only when unfinished crafts are switched on in the config.
        internal static bool Offered(SettlerRole role)
        {
            // A missing config entry counts as switched off; every other role is always offered.
            return role != SettlerRole.Miner || (InnConfig.OfferUnfinishedCrafts != null && InnConfig.OfferUnfinishedCrafts.Value);
        }
    }
}
