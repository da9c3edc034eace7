/*
 * Keeps a settler's link to one storage chest in the settler's ZDO: the chest's ZDO id plus a
 * recovery identity made of prefab name, position and creator. Resolve first looks up the live
 * instance by id and refreshes the identity from it. When the id no longer resolves, it scans
 * loaded containers for one with the same prefab and creator within 0.75 units of the saved
 * position, rewrites the stored id to that chest and returns it. Set and Clear wipe the old
 * identity first, so a stale description never outlives a new assignment.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    // A settler's assigned storage chest, with a recovery identity (prefab, position, creator) used to
    // find the chest again when its ZDO id no longer resolves.
    internal static class StorageLink
    {
        const string StorageKey = "inn_storage";
        const string PositionKey = "inn_storage_pos";
        const string PrefabKey = "inn_storage_prefab";
        const string CreatorKey = "inn_storage_creator";

        // One chest, one laid down. A same-named sibling further off is never "that chest".
        const float SameChest = 0.75f;

        internal static void Set(ZDO ownerZdo, ZDOID containerId)
        {
            ownerZdo.Set(StorageKey, containerId);
            // Cleared before storing, so when the new id's chest is not loaded right now the
            // prefab stays empty. RecoverByDescription then gives up rather than matching the
            // previous chest's description.
            ClearRecoveryIdentity(ownerZdo);

            Container container = ResolveInstance(containerId, null);
            if (container != null) StoreRecoveryIdentity(ownerZdo, container);
        }

        internal static void Clear(ZDO ownerZdo)
        {
            ownerZdo.Set(StorageKey, ZDOID.None);
            ClearRecoveryIdentity(ownerZdo);
        }

        internal static ZDOID GetId(ZDO ownerZdo)
        {
            return ownerZdo.GetZDOID(StorageKey);
        }

        /// <summary>
        /// Uses the same defaults the readers use, so a value missing on the source becomes an
        /// empty one on the destination.
        /// </summary>
        internal static void CopyAssignment(ZDO source, ZDO destination)
        {
            destination.Set(StorageKey, source.GetZDOID(StorageKey));
            destination.Set(PositionKey, source.GetVec3(PositionKey, Vector3.zero));
            destination.Set(PrefabKey, source.GetString(PrefabKey, string.Empty));
            destination.Set(CreatorKey, source.GetLong(CreatorKey, 0L));
        }

        // Null when the assignment is empty or neither the instance nor a matching chest is found.
        internal static Container Resolve(ZDO ownerZdo, Component self)
        {
            ZDOID id = GetId(ownerZdo);
            if (id == ZDOID.None || ZNetScene.instance == null) return null;

            Container container = ResolveInstance(id, self);
            if (container != null)
            {
                // Refresh the recovery identity while the instance is alive. If its prefab has no
                // name, retain the last complete identity rather than replacing it.
                StoreRecoveryIdentity(ownerZdo, container);
                return container;
            }

            return RecoverByDescription(ownerZdo, id, self);
        }

        static Container RecoverByDescription(ZDO ownerZdo, ZDOID deadId, Component self)
        {
            string prefab = ownerZdo.GetString(PrefabKey, string.Empty);
            // Without a stored prefab there is nothing to match candidates against.
            if (string.IsNullOrEmpty(prefab)) return null;

            Vector3 savedPosition = ownerZdo.GetVec3(PositionKey, Vector3.zero);
            long creator = ownerZdo.GetLong(CreatorKey, 0L);
            Container best = null;
            // Starts at the 0.75 limit, so only chests at or within that distance of the saved
            // spot qualify. Each closer or equally close match replaces the previous one, so a tie
            // goes to the chest enumerated later.
            float bestSq = SameChest;

            foreach (Container c in SceneObjectCache.Get<Container>(1f))
            {
                // A candidate must be usable, share the exact prefab name and have the same
                // creator. A stored creator of 0 matches only chests with no Piece or whose
                // creator reads 0.
                if (!IsUsable(c, self) || !string.Equals(MaterialFilters.PrefabName(c.gameObject), prefab, StringComparison.Ordinal)
                    || Creator(c) != creator) continue;
                
                float sq = Vector3.Distance(c.transform.position, savedPosition);

                if (sq <= bestSq) { best = c; bestSq = sq; }
            }
            if (best == null) return null;

            // Rewrites the link to the found chest and refreshes its identity, so the next Resolve
            // finds it directly by id.
            ZDOID newId = best.m_nview.GetZDO().m_uid;
            ownerZdo.Set(StorageKey, newId);
            StoreRecoveryIdentity(ownerZdo, best);
            Jotunn.Logger.LogInfo($"Innangard[storage]: restored assigned chest {prefab} at {savedPosition.x:0.0}, {savedPosition.y:0.0}, {savedPosition.z:0.0} ({deadId} -> {newId}).");
            return best;
        }

        static Container ResolveInstance(ZDOID id, Component self)
        {
            if (id == ZDOID.None || ZNetScene.instance == null) return null;
            GameObject go = ZNetScene.instance.FindInstance(id);
            if (go == null) return null;

            // The Container may sit on a child of the networked object. Inactive children are
            // searched too, but IsUsable then drops them.
            Container container = go.GetComponent<Container>() ?? go.GetComponentInChildren<Container>(true);
            return IsUsable(container, self) ? container : null;
        }

        static bool IsUsable(Container container, Component self)
        {
            // Excludes settler inventories, the caller's own object, and inactive or unsynced
            // containers.
            return container != null
                && !(container is SettlerInventory)
                && (self == null || container.gameObject != self.gameObject)
                && container.gameObject.activeInHierarchy
                && container.m_nview != null
                && container.m_nview.IsValid();
        }

        static long Creator(Container container)
        {
            Piece piece = container.GetComponent<Piece>() ?? container.GetComponentInParent<Piece>();
            return piece != null ? piece.GetCreator() : 0L;
        }

        static void StoreRecoveryIdentity(ZDO settlerZdo, Container container)
        {
            string prefab = MaterialFilters.PrefabName(container.gameObject);
            if (string.IsNullOrEmpty(prefab)) return;

            settlerZdo.Set(PositionKey, container.transform.position);
            settlerZdo.Set(PrefabKey, prefab);
            settlerZdo.Set(CreatorKey, Creator(container));
        }

        static void ClearRecoveryIdentity(ZDO settlerZdo)
        {
            settlerZdo.Set(PositionKey, Vector3.zero);
            settlerZdo.Set(PrefabKey, string.Empty);
            settlerZdo.Set(CreatorKey, 0L);
        }
    }

    // Raid detection.
    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.ApplyDamage))]
    static class StructureHarmWatch
    {
        [HarmonyPostfix]
        static void Postfix(WearNTear __instance, float damage, HitData hitData, bool __result)
        {
            // Ignores hits that were not applied, did no damage or carry no hit data.
            if (!__result || damage <= 0f || hitData == null) return;
            SettlementAlarm.StructureStruck(__instance, hitData.GetAttacker());
        }
    }
}
