// Stand-in for UnityEngine.UI.VerticalLayoutGroup, a type of the Unity engine: lays its children out in a column.
namespace UnityEngine.UI
{
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup
    {
        protected override int MainAxis => 1;
    }
}
