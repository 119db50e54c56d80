// Stand-in for Unity.TextMeshPro.dll: the label of the menus' buttons.
namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
    }
}
