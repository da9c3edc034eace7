/*
 * Declares a panel tab like a panel screen, but with a label key and availability, and no extra
 * argument when opened.
 */
using UnityEngine;

namespace Innangard.UI
{
    internal interface IPanelTab
    {
        string LabelKey { get; }

        bool Available { get; }

        void Build(RectTransform body);

        void Opened(Frithstone frithstone);

        void Refresh(Frithstone frithstone);
    }
}
