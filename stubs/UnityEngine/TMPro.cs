// Stand-in for TextMeshPro (TMPro), which the plug-in's files import: its base text type, with nothing drawn.
namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
    }
}
