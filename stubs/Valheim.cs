// Stand-in for the game Valheim's classes that the plug-in patches, with only the methods that the patches name.
using UnityEngine;

public class GameCamera : MonoBehaviour
{
    void Awake() { }
}

public class FejdStartup : MonoBehaviour
{
    void Start() { }
}

public class FrameBufferScaler : MonoBehaviour { }
