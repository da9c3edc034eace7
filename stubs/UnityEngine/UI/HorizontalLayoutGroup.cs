// Stand-in for UnityEngine.UI.HorizontalLayoutGroup, a type of the Unity engine: lays its children out in a row.
namespace UnityEngine.UI
{
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 0;
    }
}
