using UnityEngine;

namespace Innangard
{
    /// <summary>
    /// A collider on a part of the Frithstone that hands hovering and interaction to the
    /// stone it belongs to. It steps aside while the player is placing a piece.
    /// </summary>
    internal sealed class FrithstoneProxy : MonoBehaviour, Hoverable, Interactable
    {
        private Collider _aimingBox;

        /// <summary>
        /// Looked up on each call rather than cached, so a proxy under a replaced or removed stone
        /// falls back to empty text and a failed interaction.
        /// </summary>
        private Frithstone Stone => GetComponentInParent<Frithstone>();

        private void Awake()
        {
            _aimingBox = GetComponent<Collider>();
        }

        private void Update()
        {
            if (_aimingBox == null) return;

            bool placing = Player.m_localPlayer != null && Player.m_localPlayer.m_placementGhost != null;
            // The enabled flag is written only when it must change, disabling the collider while a
            // placement ghost exists so building aims through the stone.
            if (_aimingBox.enabled == placing) _aimingBox.enabled = !placing;
        }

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

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            Frithstone stone = Stone;
            return stone != null && stone.Interact(user, hold, alt);
        }

        /// <summary>
        /// Items used on this part are refused here rather than passed to the stone.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}
