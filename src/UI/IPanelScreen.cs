/*
 * Declares a panel screen that builds into a body and refreshes from a Frithstone.
 */
using UnityEngine;

namespace Innangard.UI
{
    internal interface IPanelScreen
    {
        void Build(RectTransform body);

        void Opened(Frithstone frithstone, object about);

        void Refresh(Frithstone frithstone);
    }
}
