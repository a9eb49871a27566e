// Stand-in for Unity's post-processing stack: a camera's profile with its anti-aliasing switch.
namespace UnityEngine.PostProcessing;

public class PostProcessingBehaviour : MonoBehaviour
{
    public PostProcessingProfile profile;
}

public class PostProcessingProfile
{
    public AntialiasingModel antialiasing = new();
}

public class AntialiasingModel
{
    public bool enabled;
}
