using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace Innangard.UI
{
    /// <summary>
    /// Raises a callback the moment the pointer enters its object.
    /// </summary>
    internal sealed class HoverNote : MonoBehaviour, IPointerEnterHandler
    {
        /// <summary>
        /// It may be null. It fires on every entry, not only the first.
        /// </summary>
        internal Action Entered;

        public void OnPointerEnter(PointerEventData eventData)
        {
            Entered?.Invoke();
        }
    }
}
