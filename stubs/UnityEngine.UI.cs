// Stand-in for Unity's UI: an image that shows a texture; layout is left to the missing renderer.
namespace UnityEngine.UI;

public class RawImage : MonoBehaviour
{
    public Texture texture;
}

public static class LayoutRebuilder
{
    public static void MarkLayoutForRebuild(RectTransform rect) { }
}
