/*
 * Keeps a growing list of rows under one parent for a window that refreshes lists of changing
 * length. A caller fills rows with At(0) to At(n - 1), then calls HideFrom(n); missing rows are
 * created on demand, and extra rows are deactivated but kept for later. Rows are never removed
 * from the list.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Innangard.UI
{
    // Rows a window reuses; rows past those in use are hidden rather than
    // destroyed, and shown again when needed.

    internal sealed class RowPool<TRow>
    {
        private readonly RectTransform _parent;
        private readonly Func<RectTransform, TRow> _make;
        private readonly Func<TRow, GameObject> _objectOf;
        private readonly List<TRow> _rows = new();

        internal RowPool(RectTransform parent, Func<RectTransform, TRow> make, Func<TRow, GameObject> objectOf)
        {
            _parent = parent;
            _make = make;
            _objectOf = objectOf;
        }

        internal int Count => _rows.Count;

        internal TRow At(int index)
        {
            while (_rows.Count <= index) _rows.Add(_make(_parent));
            GameObject gameObject = _objectOf(_rows[index]);
            // A row whose GameObject is null is returned without being activated.
            if (gameObject != null && !gameObject.activeSelf) gameObject.SetActive(true);
            return _rows[index];
        }

        internal void HideFrom(int used)
        {
            // A used count at or past Count hides nothing.
            for (int i = used; i < _rows.Count; i++)
            {
                GameObject gameObject = _objectOf(_rows[i]);
                if (gameObject != null && gameObject.activeSelf) gameObject.SetActive(false);
            }
        }
    }
}
