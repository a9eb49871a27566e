/*
 * Starts the plug-in through Host and checks its effects outside the frame: the settings it binds
 * and writes back, its Harmony patches on the game's classes, copying its native library into the
 * game's plug-in folder, the upscalers it reports for this device, the renderer it puts on each
 * camera, and the removal of its patches when its object is destroyed.
 */
using System;
using System.IO;
using HarmonyLib;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace ZennoLor.Tests;

public sealed class PluginTests : Host
{
    static readonly string Installed = Path.Combine(Application.dataPath, "Plugins", "x86_64", "ZennoLorNative.dll");

    [Fact]
    public void StartBindsTheSettingsAndPatchesTheGame()
    {
        Start("[Upscaling]\nUpscaler = 7\n");

        string config = File.ReadAllText(ConfigPath);
        // Upscaler keeps the file's 7, the settings missing from the file are written with their
        // defaults, and [Advanced] is a section of its own.
        foreach (string line in new[] { "[Upscaling]", "Upscaler = 7", "DLSS model = 13", "FSR sharpness = 0", "[Advanced]", "Show every upscaler = False" })
            Assert.Contains(line, config);
        // The stored 7 is read back as XeSS.
        Assert.Equal(Upscaler.XeSS, Plugin.Current);
        Assert.Contains("brindle.valheim.upscalers", Harmony.GetPatchInfo(AccessTools.Method(typeof(FejdStartup), "Start")).Owners);
    }

    [Fact]
    public void NativePartIsInstalledOnlyWhenItsBytesDiffer()
    {
        // Without the data folder the first start has to install the library.
        if (Directory.Exists(Application.dataPath)) Directory.Delete(Application.dataPath, true);
        // Destroying the manager unloads the plug-in, as UnloadRemovesThePatches checks, so each
        // start patches afresh.
        Object.Destroy(Start());
        Assert.Contains("[Info   :Brindle's Upscalers] Native part installed to " + Installed, Log);
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "ZennoLorNative.dll")), File.ReadAllBytes(Installed));

        // Only log text after this point is searched for the next two starts.
        int seen = Log.Length;
        Object.Destroy(Start());
        Assert.DoesNotContain("installed", Log[seen..]);

        // Different bytes under the same name must bring a new copy.
        File.WriteAllText(Installed, "an older build");
        Start();
        Assert.Contains("Native part installed", Log[seen..]);
    }

    [Fact]
    public void InstallFailureIsLoggedAndTheStartGoesOn()
    {
        if (Directory.Exists(Application.dataPath)) Directory.Delete(Application.dataPath, true);
        // A file where the folder should be.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetDirectoryName(Installed)));
        File.WriteAllText(Path.GetDirectoryName(Installed), "");
        try
        {
            Start();
            Assert.Contains("[Warning:Brindle's Upscalers] Native part not installed (", Log);
            // The start still went on to patch GameCamera, so a new game camera gets a renderer.
            Assert.NotNull(GameCamera(null).GetComponent<UpscaleRenderer>());
        }
        finally { Directory.Delete(Application.dataPath, true); }
    }

    [Fact]
    public void DetectionReportsWhatTheDeviceRuns()
    {
        Start();

        Assert.NotEqual(0, Native.Available & Native.Ready);
        Assert.True(Native.Has(Upscaler.DLSS) && Native.Has(Upscaler.FSR3) && Native.Has(Upscaler.XeSS) && Native.Has(Upscaler.None));
        // FSR 4 is not among them; the whole output, not Log, is then searched, as the one
        // detection line may come from whichever test started the plug-in first.
        Assert.False(Native.Has(Upscaler.FSR4));
        // Logged once, when detection is first seen finished.
        Assert.Contains("[Info   :Brindle's Upscalers] Upscalers this device runs: DLSS, FSR 3, XeSS", Output.ToString());
    }

    [Fact]
    public void MenuAndGameCamerasGetOneRendererEach()
    {
        Start();
        Camera menu = new GameObject("Main Camera").AddComponent<Camera>();
        // A second FejdStartup starting must not put a second renderer on the menu camera.
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        new GameObject("FejdStartup").AddComponent<FejdStartup>();
        Camera game = GameCamera(null);

        Assert.Single(menu.GetComponentsInChildren<UpscaleRenderer>(true));
        Assert.Single(game.GetComponentsInChildren<UpscaleRenderer>(true));
    }

    [Fact]
    public void UnloadRemovesThePatches()
    {
        Object.Destroy(Start());

        // Once unloaded, a new game camera gets no renderer.
        Assert.Null(GameCamera(null).GetComponent<UpscaleRenderer>());
    }
}
