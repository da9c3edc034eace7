// Stand-in for Jotunn.Managers.SynchronizationManager: tells whether the local player is an admin of the server.
namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        private static SynchronizationManager _instance;

        public static SynchronizationManager Instance => _instance ?? (_instance = new SynchronizationManager());

        public bool PlayerIsAdmin => ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost();
    }
}
