/*
 * A BepInEx plugin that sets up the upscaler settings, puts the native library in place and hooks
 * the game's cameras. During Awake it binds the config entries first. It then copies the native
 * DLL into the game's Plugins folder when the bytes differ, starts the native side, and last
 * applies the Harmony patches that attach an UpscaleRenderer to cameras. Native wraps the library.
 * Every native call is skipped until Start succeeds. Capability bits are polled until the Ready
 * bit appears and are then cached. Each GPU request goes out as a plugin event on one shared
 * command buffer.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Rendering;

namespace ZennoLor;

// Native GPU work runs on Unity's own graphics device. It is issued through a command buffer, so the
// dispatches stay in order with Unity's own rendering.
static class Native
{
    /// <summary>
    /// Used both as the DllImport name and as the file name InstallNative copies, so it must match
    /// the shipped DLL's file name.
    /// </summary>
    internal const string Dll = "ZennoLorNative";

    const int EventDetect = 1, EventEvaluate = 2, EventRelease = 3;

    /// <summary>
    /// Bit flags in the value WU_Available returns. For example, 1 | 8 | 65536 means detection has
    /// finished and DLSS and XeSS can run.
    /// </summary>
    internal const int AvailDLSS = 1, AvailFSR3 = 2, AvailFSR4 = 4, AvailXeSS = 8, Ready = 1 << 16;

    /// <summary>
    /// s_loaded becomes true only after Start gets through without an error, and every later native
    /// call checks it first.
    /// </summary>
    static bool s_loaded, s_asked;
    /// <summary>
    /// Holds the first availability value that has the Ready bit, after which WU_Available is no
    /// longer called.
    /// </summary>
    static int s_ready;
    static IntPtr s_event;

    // Evaluate can run frames after it was issued, so each call gets settings of its own rather than
    // one buffer the CPU is free to rewrite.
    static readonly IntPtr[] s_params = new IntPtr[3];
    /// <summary>
    /// The same buffer is reused, so Issue clears it before recording each event.
    /// </summary>
    static readonly CommandBuffer s_cb = new() { name = "Brindle's Upscalers" };
    /// <summary>
    /// With three buffers the index runs 1, 2, 0, 1 and so on, so a given buffer is overwritten
    /// only on every third Evaluate.
    /// </summary>
    static int s_paramAt;
    static string s_lastMessage = "";

    /// <summary>
    /// Sequential layout keeps the field order as declared, because the struct is copied byte for
    /// byte into unmanaged memory of Marshal.SizeOf&lt;Params&gt;() bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct Params
    {
        public int backend, model;            // 0 none, 1 DLSS, 2 FSR3, 3 FSR4, 4 XeSS
        public int inW, inH, outW, outH;      // output spans all of the destination texture
        public IntPtr color, depth, motion, output;
        public float jitterX, jitterY;        // pixels of the rendered resolution
        public float mvScaleX, mvScaleY;      // motion buffer to pixels of movement
        public float sharpness;
        public float frameTimeMs;
        public float cameraNear, cameraFar, fovY;
        public int reset, hdr, depthInverted;
    }

    [DllImport(Dll, CharSet = CharSet.Unicode)] static extern void WU_SetModFolder(string dir);
    [DllImport(Dll)] static extern int WU_Renderer();
    [DllImport(Dll)] static extern int WU_Available();
    [DllImport(Dll)] static extern IntPtr WU_Message();
    [DllImport(Dll)] static extern IntPtr WU_EventFunc();

    /// <summary>
    /// A negative renderer value returns before s_loaded is set, which leaves every other Native
    /// member a no-op. A failed library load lands in the catch and has the same effect.
    /// </summary>
    internal static void Start(string modDir)
    {
        try
        {
            WU_SetModFolder(modDir);
            if (WU_Renderer() < 0)
            {
                Plugin.Warn("Unity didn't hand the native part its graphics device; restart Valheim once.");
                return;
            }
            s_event = WU_EventFunc();
            for (int i = 0; i < s_params.Length; i++)
                s_params[i] = Marshal.AllocHGlobal(Marshal.SizeOf<Params>());
            s_loaded = true;
            s_asked = true;
            Issue(EventDetect, IntPtr.Zero);
        }
        catch (Exception e)
        {
            Plugin.Warn("Native part unavailable: " + e.Message);
        }
    }

    /// <summary>
    /// Returns 0 while the native side isn't loaded. Before detection finishes it returns the raw
    /// value without the Ready bit, which makes Has report the native upscalers as unavailable.
    /// </summary>
    internal static int Available
    {
        get
        {
            if (!s_loaded) return 0;
            if (s_ready != 0) return s_ready;
            int a = WU_Available();
            if ((a & Ready) == 0 && !s_asked)
            {
                s_asked = true;
                Issue(EventDetect, IntPtr.Zero);
            }
            if ((a & Ready) != 0)
            {
                s_ready = a;
                LogMessage();
            }
            return a;
        }
    }

    /// <summary>
    /// The default arm makes Upscaler.None, and any value not listed, count as available.
    /// </summary>
    internal static bool Has(Upscaler u)
    {
        int a = Available;
        return u switch
        {
            Upscaler.DLSS => (a & AvailDLSS) != 0,
            Upscaler.FSR3 => (a & AvailFSR3) != 0,
            Upscaler.FSR4 => (a & AvailFSR4) != 0,
            Upscaler.XeSS => (a & AvailXeSS) != 0,
            _ => true,
        };
    }

    /// <summary>
    /// The struct is copied into the next buffer in the rotation, so an event still queued on the
    /// GPU keeps reading its own settings.
    /// </summary>
    internal static void Evaluate(ref Params p)
    {
        if (!s_loaded) return;
        s_paramAt = (s_paramAt + 1) % s_params.Length;
        Marshal.StructureToPtr(p, s_params[s_paramAt], false);
        Issue(EventEvaluate, s_params[s_paramAt]);
    }

    internal static void Release()
    {
        if (s_loaded) Issue(EventRelease, IntPtr.Zero);
    }

    /// <summary>
    /// ExecuteCommandBuffer runs the buffer right away, in order with the rendering Unity has
    /// already issued.
    /// </summary>
    static void Issue(int id, IntPtr data)
    {
        s_cb.Clear();
        s_cb.IssuePluginEventAndData(s_event, id, data);
        Graphics.ExecuteCommandBuffer(s_cb);
    }

    internal static void LogMessage()
    {
        if (!s_loaded) return;
        string m = Marshal.PtrToStringAnsi(WU_Message());
        // Skips a message identical to the one logged last, so polling every 120 frames doesn't
        // repeat it.
        if (string.IsNullOrEmpty(m) || m == s_lastMessage) return;
        s_lastMessage = m;
        Plugin.Log(m);
    }
}

[BepInPlugin("brindle.valheim.upscalers", "Brindle's Upscalers", "0.1.0")]
public sealed class Plugin : BaseUnityPlugin
{
    internal static Plugin Instance;
    internal static ConfigEntry<int> UpscalerConfig;
    internal static ConfigEntry<int> DlssModel;
    internal static ConfigEntry<float> Sharpness;
    internal static ConfigEntry<bool> ShowAll;

    Harmony _harmony;

    /// <summary>
    /// The stored value is clamped into range, so a 7 is read as XeSS and a -2 as None.
    /// </summary>
    internal static Upscaler Current => (Upscaler)Mathf.Clamp(UpscalerConfig.Value, (int)Upscaler.None, (int)Upscaler.XeSS);

    void Awake()
    {
        Instance = this;
        UpscalerConfig = Config.Bind("Upscaling", "Upscaler", 0,
            "Set in the game's graphics settings (the Smooth/Pixelated row). 0 none, 1 NVIDIA DLSS, 2 AMD FSR 3, 3 AMD FSR 4, 4 Intel XeSS.");
        DlssModel = Config.Bind("Upscaling", "DLSS model", 13,
            "Set in the game's graphics settings. NVIDIA render preset: 13 Transformer 2 (DLSS 4.5), 11 Transformer (DLSS 4), 5 CNN (DLSS 3).");
        Sharpness = Config.Bind("Upscaling", "FSR sharpness", 0.0f,
            new ConfigDescription("Set in the game's graphics settings. AMD's own sharpening, 0 off.", new AcceptableValueRange<float>(0, 1)));
        ShowAll = Config.Bind("Advanced", "Show every upscaler", false,
            new ConfigDescription("Lists every upscaler and its settings even where this PC can't run them (for screenshots). One that can't run shows the game's own image.",
                null, new ConfigurationManagerAttributes { IsAdvanced = true }));

        // This must run before PatchAll, so the native side is started before any camera gets an
        // UpscaleRenderer.
        InstallNative();

        _harmony = new Harmony("brindle.valheim.upscalers");
        _harmony.PatchAll(typeof(Plugin).Assembly);
    }

    void OnDestroy() => _harmony?.UnpatchSelf();
    internal static void Log(string m) => Instance?.Logger.LogInfo(m);
    internal static void Warn(string m) => Instance?.Logger.LogWarning(m);

    // The native DLL ships beside the plugin and is copied into Valheim's own Plugins folder,
    // replacing the previous copy only when its bytes differ, then loaded from there.
    void InstallNative()
    {
        // The plugin's own folder, which is also handed to the native side as its mod folder.
        string folder = Path.GetDirectoryName(Info.Location);
        string source = Path.Combine(folder, Native.Dll + ".dll");
        string dir = Path.Combine(Application.dataPath, "Plugins", "x86_64");
        string target = Path.Combine(dir, Native.Dll + ".dll");
        try
        {
            // Copies only when the source exists and the target is missing or differs. With no
            // source, whatever copy is already installed stays in place.
            if (File.Exists(source) && (!File.Exists(target) || Hash(source) != Hash(target)))
            {
                Directory.CreateDirectory(dir);
                // Stage the new copy first, so the path never points at an unfinished file.
                string pending = target + ".new";
                File.Copy(source, pending, true);
                // File.Move won't overwrite an existing file, so the old copy is deleted first.
                if (File.Exists(target)) File.Delete(target);
                File.Move(pending, target);
                Logger.LogInfo("Native part installed to " + target);
            }
        }
        catch (Exception e)
        {
            // Native.Start still runs afterwards and tries whatever copy is already in the target
            // folder.
            Logger.LogWarning("Native part not installed (" + e.Message + "); upscalers stay off.");
        }
        Native.Start(folder);
    }

    static string Hash(string file)
    {
        using SHA256 h = SHA256.Create();
        using FileStream f = File.OpenRead(file);
        // Produces hyphen-separated hex, so the two files are compared as strings.
        return BitConverter.ToString(h.ComputeHash(f));
    }

    internal static void Attach(Camera cam)
    {
        // Returns early if the camera already has the component, so repeated patches never add a
        // second UpscaleRenderer.
        if (cam == null || cam.GetComponent<UpscaleRenderer>() != null) return;
        cam.gameObject.AddComponent<UpscaleRenderer>();
    }

    /// <summary>
    /// Handles the case where the GameCamera has no Camera by passing null, which Attach then
    /// ignores.
    /// </summary>
    [HarmonyPatch(typeof(GameCamera), "Awake")]
    static class GameCam { static void Postfix(GameCamera __instance) => Attach(__instance ? __instance.GetComponent<Camera>() : null); }

    // The main menu renders through its own camera.
    [HarmonyPatch(typeof(FejdStartup), "Start")]
    static class MenuCam { static void Postfix() => Attach(Camera.main); }
}

// Recognised by name by the configuration manager.
internal sealed class ConfigurationManagerAttributes
{
    public bool? IsAdvanced;
}
