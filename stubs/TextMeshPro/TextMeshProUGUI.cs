// Stand-in for TMPro.TextMeshProUGUI, a type of TextMeshPro: a text label on a UI canvas.
namespace TMPro
{
    public partial class TextMeshProUGUI : TMP_Text
    {
    }
}
