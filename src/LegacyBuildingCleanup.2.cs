using System;
using System.Collections.Concurrent;
using HarmonyLib;
using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Removes a retired settlement workstation once no worker still counts it as their building,
    /// giving up the wait after a bounded number of retries.
    /// </summary>
    internal sealed class LegacyBuildingCleanup : MonoBehaviour
    {
        private const float RetryDelay = 2f;
        private const int MostAttempts = 15;
        private static readonly string[] WorkerKeys =
        {
            "inn_building_worker_0",
            "inn_building_worker_1",
            "inn_building_worker_2"
        };

        /// <summary>
        /// When set, the structure's build resources are dropped as it is removed.
        /// </summary>
        internal bool RefundOnRemoval;

        private ZNetView _nview;
        private Container _container;
        private int _attempts;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _container = GetComponent<Container>();
        }

        private void Start()
        {
            TryRemove();
        }

        private void TryRemove()
        {
            // Only the owner removes the structure. Start calls this once, so a non-owner copy
            // never schedules a retry.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner() || ZNetScene.instance == null)
                return;
            if (StillInUse())
                return;
            // The contents go first, through the chest's own destruction path.
            if (_container != null && _container.GetInventory().NrOfItems() > 0)
                _container.OnDestroyed();
            if (RefundOnRemoval)
            {
                // A failed refund is logged, and removal still goes ahead.
                try { GetComponent<Piece>()?.DropResources(null); }
                catch (Exception exception)
                {
                    Jotunn.Logger.LogWarning("Innangard: refund for " + gameObject.name + " failed: "
                        + exception.Message);
                }
            }
            Jotunn.Logger.LogInfo("Innangard: removing retired structure " + gameObject.name + ".");
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>
        /// True while any worker's settlement record still points at this structure and retries remain;
        /// a retry is then scheduled.
        /// </summary>
        private bool StillInUse()
        {
            ZDO zdo = _nview.GetZDO();
            foreach (string key in WorkerKeys)
            {
                ZDOID worker = zdo.GetZDOID(key);
                // An empty slot, or no ZDO manager, does not block removal.
                if (worker == ZDOID.None || ZDOMan.instance == null)
                    continue;
                ZDO workerZdo = ZDOMan.instance.GetZDO(worker);
                // A worker blocks only while its own record points back at this structure and
                // retries remain. After 15 tries, 2 s apart (about 30 s), removal goes ahead.
                if (_attempts >= MostAttempts || workerZdo == null
                    || workerZdo.GetZDOID("inn_workstation") != zdo.m_uid)
                    continue;
                _attempts++;
                Invoke(nameof(TryRemove), RetryDelay);
                return true;
            }
            return false;
        }
    }
}
