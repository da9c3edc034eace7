using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// Retires an outdated building. The owner removes it through the
    /// ZNetScene like any other destroyed piece, so every client sees it,
    /// after dropping whatever is stored inside and, if asked, refunding
    /// its build resources.
    /// </summary>
    internal sealed class LegacyBuildingCleanup : MonoBehaviour
    {
        // Public, so the engine copies it from the prefab into each placed instance.
        public bool RefundOnRemoval;

        // A worker counts as still based here only if its ZDO names this
        // building as its workstation.
        private static readonly string[] WorkerKeys =
            { "inn_building_worker_0",
              "inn_building_worker_1",
              "inn_building_worker_2" };

        /// <summary>
        /// Seconds between attempts; with 15 attempts a worker holds the removal off for about 30
        /// seconds at most.
        /// </summary>
        private const float RetryDelay = 2f;
        private const int MostAttempts = 15;

        private ZNetView _nview;
        private Container _container;
        // While a worker is still based here the removal is postponed and
        // tried again a few times; after that the building comes down anyway.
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
            // Only the ZDO owner removes the piece, so clients never destroy it or drop its
            // contents twice.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner() || !ZNetScene.instance)
                return;
            if (StillInUse())
                return;

            // OnDestroyed dumps whatever the player put inside onto the ground
            // before the piece goes.
            if (_container && _container.GetInventory().NrOfItems() > 0)
                _container.OnDestroyed();

            // Refund the piece's build resources, as a player removing it
            // would get them back.
            if (RefundOnRemoval)
            {
                try
                {
                    Piece piece = GetComponent<Piece>();
                    if (piece != null)
                        piece.DropResources(null);
                }
                catch (System.Exception exception)
                {
                    Jotunn.Logger.LogWarning($"Innangard: refund for {gameObject.name} failed: {exception.Message}");
                }
            }

            Jotunn.Logger.LogInfo($"Innangard: removing retired structure {gameObject.name}.");
            // ZNetScene.Destroy removes the networked object for every client, not only the local
            // copy.
            ZNetScene.instance.Destroy(gameObject);
        }

        // True while a worker's ZDO still names this building and attempts
        // remain; the removal is then scheduled again.
        private bool StillInUse()
        {
            ZDO zdo = _nview.GetZDO();
            foreach (string key in WorkerKeys)
            {
                ZDOID id = zdo.GetZDOID(key);
                // An empty slot, or a session with no ZDOMan, leaves that key unchecked.
                if (id == ZDOID.None || ZDOMan.instance == null)
                    continue;
                ZDO worker = ZDOMan.instance.GetZDO(id);
                // The worker must still point back at this building; a worker reassigned elsewhere
                // does not block removal.
                if (_attempts < MostAttempts && worker != null && worker.GetZDOID("inn_workstation") == zdo.m_uid)
                {
                    _attempts++;
                    Invoke(nameof(TryRemove), RetryDelay);
                    return true;
                }
            }
            return false;
        }
    }
}
