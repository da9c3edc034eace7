using UnityEngine;

namespace Innangard
{
    // <summary>
    // Sits on a child object of the Frithstone and passes hovering and interaction on to the Frithstone above it.
    // </summary>
    internal sealed class FrithstoneProxy : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Looked up again on every access rather than cached. Interact reads it twice.
        /// </summary>
        private Frithstone Stone => GetComponentInParent<Frithstone>();

        public string GetHoverName()
        {
            Frithstone stone = Stone;
            return stone != null ? stone.GetHoverName() : string.Empty;
        }

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            Frithstone stone = Stone;
            return stone != null ? stone.GetHoverText() : string.Empty;
        }

        /// <summary>
        /// With no Frithstone above it, the interaction is reported as not handled.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => Stone != null && Stone.Interact(user, hold, alt);

        /// <summary>
        /// Items can never be used on the proxy.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        private void Awake() => _aimingBox = GetComponent<Collider>();

        private Collider _aimingBox;

        private void Update()
        {
            if (_aimingBox == null)
            {
                return;
            }
            // While the local player is placing a piece, the collider is switched off so it does not get in the way.
            bool placing = Player.m_localPlayer != null && Player.m_localPlayer.m_placementGhost != null;
            // Enabled is written only when it differs from the wanted state, which is the opposite
            // of placing.
            if (_aimingBox.enabled == placing)
            {
                _aimingBox.enabled = !placing;
            }
        }
    }
}
