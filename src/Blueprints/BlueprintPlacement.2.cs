/*
 * Turns a built hammer entry into a real blueprint layout. In Start, only the owner of the entry's
 * network object resolves which blueprint file the entry stands for. It reads that file, keeps the
 * entry's position and rotation, destroys the entry and passes the reading to BuildSite.Place. The
 * local player is then told how many pieces were placed, or how many were skipped.
 */
using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Sits on a hammer entry. Once the entry is built, its owner replaces it with the real
    /// blueprint laid out at the same place and rotation.
    /// </summary>
    internal sealed class BlueprintPlacement : MonoBehaviour
    {
        public string BlueprintFile;

        private ZNetView _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Requiring ownership means one client lays the blueprint out, not every client that
            // loads the entry.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            // The file is tried in three places in turn: the field set on the prefab, the map
            // keyed by prefab hash, and a string stored in the ZDO.
            var file = BlueprintFile;
            if (string.IsNullOrEmpty(file))
            {
                file = BuildersHammer.FileFor(_nview.GetZDO().GetPrefab());
            }
            if (string.IsNullOrEmpty(file))
            {
                file = _nview.GetZDO().GetString("inn_site_bp", "");
            }

            var path = BlueprintLibrary.Find(file);
            if (path == null)
            {
                Jotunn.Logger.LogWarning("Innangard: placed a blueprint that can no longer be found: " + file);
                _nview.Destroy();
                return;
            }

            var reading = BlueprintLibrary.Read(path);
            // The transform is read before the entry is destroyed, because the layout goes exactly
            // where the entry stood.
            var position = transform.position;
            var rotation = transform.rotation;
            _nview.Destroy();
            if (reading == null) return;

            var result = BuildSite.Place(reading, position, rotation);
            var player = Player.m_localPlayer;
            if (player == null) return;

            // When anything was skipped, only the skipped count is shown, and the placed count is
            // not reported.
            if (result.Missing > 0)
            {
                player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$inn_site_skipped"), result.Missing), 0, null, false);
                return;
            }
            player.Message(MessageHud.MessageType.Center, string.Format(Localization.instance.Localize("$inn_site_placed"), result.Placed), 0, null, false);
        }
    }
}
