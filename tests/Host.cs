using System;
using System.IO;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The Unity stand-in is one static world, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZennoLor.Tests;

// Plays BepInEx and the game for each test: the config file starts as the test writes it, the log is read from
// the test's start, and the scene is emptied after it.
public abstract class Host : IDisposable
{
    protected static readonly StringWriter Output = new();
    protected static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "brindle.valheim.upscalers.cfg");
    readonly int _logStart;

    static Host() => Console.SetOut(Output);

    protected Host() => _logStart = Output.GetStringBuilder().Length;

    protected string Log => Output.ToString()[_logStart..];

    protected static GameObject Start(string config = "")
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, config);
        GameObject bepInEx = new("BepInEx_Manager");
        bepInEx.AddComponent<Plugin>();
        return bepInEx;
    }

    // A game camera rendering into target; components added before GameCamera see each frame first.
    protected static Camera GameCamera(RenderTexture target, params Action<GameObject>[] before)
    {
        GameObject o = new("GameCamera");
        Camera camera = o.AddComponent<Camera>();
        camera.targetTexture = target;
        foreach (Action<GameObject> add in before) add(o);
        o.AddComponent<global::GameCamera>();
        return camera;
    }

    public void Dispose()
    {
        foreach (Transform t in Object.FindObjectsByType<Transform>(FindObjectsSortMode.None)) Object.Destroy(t.gameObject);
    }
}
