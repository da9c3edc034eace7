using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Moves a plan piece saved under the OLD name onto the new one, the moment its ZDO
    /// is instantiated, so it is not taken for a PlanBuild piece.
    ///
    /// <para>A Prefix, so the prefab id is changed before the original method creates
    /// the object from it.</para>
    /// </summary>
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.CreateObject), new[] { typeof(ZDO) })]
    internal static class PlanPieceRenamePatch
    {
        private static int _moved;

        [HarmonyPrefix]
        private static bool Prefix(ZDO zdo, ref GameObject __result)
        {
            if (!Innangard.Blueprints.PlanPieceDB.IsLegacyPlan(zdo, out int newHash))
            {
                return true; // not one of ours, or already migrated
            }

            bool server = ZNet.instance != null && ZNet.instance.IsServer();

            //   - not owner AND not server AND owner set: refuse
            //   - set an owner if there is none
            //   - migrate the prefab id, THEN fall through to the original method
            if (!zdo.IsOwner() && !server && zdo.HasOwner())
            {
                // A null result with false skips creation on this machine, so only the owner or
                // the server migrates the ZDO.
                __result = null;
                return false;
            }

            if (!zdo.HasOwner())
            {
                // An unowned ZDO is claimed so that this machine is allowed to write the new
                // prefab id.
                zdo.SetOwner(ZDOMan.GetSessionID());
            }

            zdo.SetPrefab(newHash);
            _moved++;
            // Logs on the first move and then on every hundredth, so a large save does not flood
            // the log.
            if (_moved == 1 || _moved % 100 == 0)
            {
                Diagnostics.Log(
                    $"Innangard[plan]: moved {_moved} plan piece(s) saved under the old " +
                    "\"_planned\" name " +
                    "to \"_innplan\", so they are not taken for PlanBuild's");
            }

            return true;
        }
    }
}
