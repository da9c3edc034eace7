// Stand-in for TMPro.TMP_Text, a type of TextMeshPro: the base of its text components; keeps the text set on it.
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public abstract partial class TMP_Text : MaskableGraphic
    {
        [SerializeField] protected string m_text = string.Empty;

        public virtual string text
        {
            get => m_text;
            set => m_text = value;
        }
    }
}
