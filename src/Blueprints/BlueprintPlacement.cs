using UnityEngine;

namespace Innangard.Blueprints
{
    /// <summary>
    /// Sits on the temporary prefab the Builder's Hammer spawns when somebody
    /// picks one of the blueprint entries and clicks. The owner reads the
    /// blueprint back, removes the temporary object and lays out the site.
    /// </summary>
    internal sealed class BlueprintPlacement : MonoBehaviour
    {
        // Set when the entry is made. Prefab hash and the site key are only a
        // fallback.
        public string BlueprintFile;

        private ZNetView _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Only the owner of the temporary object acts, so one device lays out the site instead
            // of every peer that loads it.
            if (_nview == null || !_nview.IsValid() || !_nview.IsOwner()) return;

            // The file name is looked for in this order: the field set on the entry, then this
            // device's map from prefab hash to file, then the name stored on the ZDO.
            string file = BlueprintFile;
            if (string.IsNullOrEmpty(file))
                file = BuildersHammer.FileFor(_nview.GetZDO().GetPrefab());
            if (string.IsNullOrEmpty(file))
                file = _nview.GetZDO().GetString("inn_site_bp", "");

            string path = BlueprintLibrary.Find(file);
            if (path == null)
            {
                Jotunn.Logger.LogWarning("Innangard: placed a blueprint that can no longer be found: " + file);
                _nview.Destroy();
                return;
            }

            BlueprintLibrary.Reading reading = BlueprintLibrary.Read(path);

            // Position and rotation are read before Destroy, which removes the object they come
            // from.
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            _nview.Destroy();

            // The temporary object is already gone here, so a blueprint that fails to read leaves
            // nothing behind.
            if (reading == null) return;

            BuildSite.Result result = BuildSite.Place(reading, pos, rot);
            Player me = Player.m_localPlayer;
            // The site is placed whether or not there is a local player; only the message needs
            // one.
            if (me == null) return;

            if (result.Missing > 0)
                me.Message(MessageHud.MessageType.Center,
                    string.Format(Localization.instance.Localize("$inn_site_skipped"), result.Missing));
            else
                me.Message(MessageHud.MessageType.Center,
                    string.Format(Localization.instance.Localize("$inn_site_placed"), result.Placed));
        }

    }
}
