// Stand-in for Unity's UnityEngine module, which can't be had here: a plain scene of GameObjects and
// components, cameras that draw a gradient, and textures of RGBA floats in unmanaged memory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.InteropServices;
using UnityEngine.Events;
using UnityEngine.Rendering;

namespace UnityEngine;

public class Object
{
    public string name;
    bool _destroyed;

    // Destroyed objects test false and equal to null, as in Unity.
    public static implicit operator bool(Object o) => o is not null && !o._destroyed;
    public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
    public static bool operator !=(Object a, Object b) => !(a == b);

    /// <summary>
    /// Takes effect at once here; Unity delays Destroy until the end of the frame.
    /// </summary>
    public static void Destroy(Object o)
    {
        if (!o) return;
        o._destroyed = true;
        o.OnDestroyed();
    }

    internal virtual void OnDestroyed() { }

    /// <summary>
    /// Inactive objects are found too here, while Unity's default leaves them out.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
        GameObject.Scene.SelectMany(g => g.components).OfType<T>().ToArray();

    // Copies a hierarchy and its components; each copy gets lists and events of its own.
    public static GameObject Instantiate(GameObject original, Transform parent, bool instantiateInWorldSpace)
    {
        GameObject copy = new(original.name, original.transform.GetType());
        copy.transform.parent = parent;
        copy.SetActive(original.activeSelf);
        // Copies get no Awake here; Unity runs Awake on the components of an instantiated active
        // object.
        foreach (Component c in original.components.Skip(1)) copy.Attach((Component)Copy(c));
        foreach (Transform child in original.transform.children.ToArray())
            Instantiate(child.gameObject, copy.transform, instantiateInWorldSpace);
        return copy;
    }

    static readonly MethodInfo Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

    static object Copy(object o)
    {
        object c = Clone.Invoke(o, null);
        for (Type t = o.GetType(); t != null; t = t.BaseType)
            foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                switch (f.GetValue(o))
                {
                    case IList l: f.SetValue(c, Activator.CreateInstance(l.GetType(), l)); break;
                    case UnityEventBase e: f.SetValue(c, Copy(e)); break;
                }
        return c;
    }

    // Calls a message by name, as Unity does; false when the component has no such method.
    internal static bool Send(Component c, string message, params object[] args)
    {
        MethodInfo m = c.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        m?.Invoke(c, BindingFlags.DoNotWrapExceptions, null, args, null);
        return m != null;
    }
}

public sealed class GameObject : Object
{
    internal static readonly List<GameObject> Scene = new();
    internal readonly List<Component> components = new();

    public Transform transform => (Transform)components[0];
    public bool activeSelf { get; private set; } = true;

    // A RectTransform among the types replaces the plain Transform, as in Unity.
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
        Scene.Add(this);
    }

    internal void Attach(Component c)
    {
        c.gameObject = this;
        components.Add(c);
    }

    public void SetActive(bool value) => activeSelf = value;

    // Awake, then Start, run as the component is added.
    public T AddComponent<T>() where T : Component
    {
        T c = (T)Activator.CreateInstance(typeof(T), true);
        Attach(c);
        Send(c, "Awake");
        // Unity runs Start before the component's first update, not inside AddComponent, and skips
        // Awake on inactive objects.
        Send(c, "Start");
        return c;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    /// <summary>
    /// includeInactive is ignored: inactive objects are searched even when it is false, unlike
    /// Unity.
    /// </summary>
    public T[] GetComponentsInChildren<T>(bool includeInactive) => Tree().SelectMany(g => g.components).OfType<T>().ToArray();

    IEnumerable<GameObject> Tree() => transform.children.SelectMany(t => t.gameObject.Tree()).Prepend(this);

    internal override void OnDestroyed()
    {
        Scene.Remove(this);
        transform.parent = null;
        foreach (Transform child in transform.children.ToArray()) Destroy(child.gameObject);
        foreach (Component c in components.ToArray()) Destroy(c);
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;

    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

    public T GetComponentInParent<T>(bool includeInactive)
    {
        for (Transform t = transform; t != null; t = t.parent)
            if (t.GetComponent<T>() is T c) return c;
        return default;
    }

    internal override void OnDestroyed()
    {
        gameObject.components.Remove(this);
        Send(this, "OnDestroy");
    }
}

public class MonoBehaviour : Component { }

/// <summary>
/// Only marks the class here; Unity adds the required component when this one is added.
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RequireComponent(Type requiredComponent) : Attribute { }

public class Transform : Component
{
    internal readonly List<Transform> children = new();
    Transform _parent;

    public Transform parent
    {
        get => _parent;
        set
        {
            _parent?.children.Remove(this);
            _parent = value;
            value?.children.Add(this);
        }
    }

    public int GetSiblingIndex() => _parent.children.IndexOf(this);

    public void SetSiblingIndex(int index)
    {
        _parent.children.Remove(this);
        _parent.children.Insert(index, this);
    }
}

public struct Rect
{
    public float height;
}

public sealed class RectTransform : Transform
{
    public enum Axis { Horizontal, Vertical }

    public Rect rect;

    public void SetSizeWithCurrentAnchors(Axis axis, float size)
    {
        if (axis == Axis.Vertical) rect.height = size;
    }
}

[Flags]
public enum DepthTextureMode { Depth = 1, MotionVectors = 4 }

public struct Matrix4x4
{
    public float m02, m12;
}

public struct Vector2(float x, float y)
{
    public float x = x, y = y;
}

public sealed class Camera : Component
{
    public RenderTexture targetTexture;
    public DepthTextureMode depthTextureMode;
    public Matrix4x4 projectionMatrix, nonJitteredProjectionMatrix;
    public bool useJitteredProjectionMatrixForTransparentRendering, allowHDR = true;
    public float nearClipPlane = .3f, farClipPlane = 1000f, fieldOfView = 60f;

    static readonly Stopwatch Clock = Stopwatch.StartNew();

    /// <summary>
    /// Any first camera is returned; Unity's main is the first enabled camera tagged MainCamera.
    /// </summary>
    public static Camera main => FindObjectsByType<Camera>(FindObjectsSortMode.None).FirstOrDefault();

    // The projection without jitter; only the offsets that jitter moves are kept.
    public void ResetProjectionMatrix() => projectionMatrix = default;

    // One frame: a gradient (red = x / width, green = y / height) at the target's size, handed to
    // OnRenderImage with the depth and motion textures that depthTextureMode asks for.
    public unsafe void Render()
    {
        // Each render counts as a frame here, whereas Unity advances frameCount once per frame for
        // all cameras.
        Time.frameCount++;
        Time.unscaledDeltaTime = (float)Clock.Elapsed.TotalSeconds;
        Clock.Restart();
        Message("OnPreCull");
        int w = targetTexture ? targetTexture.width : Screen.width, h = targetTexture ? targetTexture.height : Screen.height;
        RenderTexture frame = Frame(w, h, true), depth = Frame(w, h, (depthTextureMode & DepthTextureMode.Depth) != 0),
            motion = Frame(w, h, (depthTextureMode & DepthTextureMode.MotionVectors) != 0);
        float* p = (float*)frame.GetNativeTexturePtr();
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++, p += 4)
                (p[0], p[1], p[3]) = ((float)x / w, (float)y / h, 1f);
        Shader.Globals["_CameraDepthTexture"] = depth;
        Shader.Globals["_CameraMotionVectorsTexture"] = motion;
        Message("OnPostRender");
        if (!Message("OnRenderImage", frame, targetTexture)) Graphics.Blit(frame, targetTexture);
        foreach (RenderTexture t in new[] { frame, depth, motion }) t?.Release();
        Shader.Globals.Clear();
    }

    static RenderTexture Frame(int w, int h, bool wanted)
    {
        if (!wanted) return null;
        RenderTexture t = new(w, h, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        t.Create();
        return t;
    }

    bool Message(string message, params object[] args)
    {
        bool found = false;
        foreach (Component c in gameObject.components.ToArray()) found |= Send(c, message, args);
        return found;
    }
}

public enum FindObjectsSortMode { None }
public enum RenderTextureFormat { ARGBHalf, RFloat, RGHalf }
public enum RenderTextureReadWrite { Linear }
public enum FilterMode { Bilinear }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
}

// Every format is held as four floats a pixel.
public sealed class RenderTexture : Texture
{
    IntPtr _pixels;
    public bool enableRandomWrite;
    public int antiAliasing;
    public FilterMode filterMode;

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
    {
        this.width = width;
        this.height = height;
    }

    public unsafe bool Create()
    {
        if (_pixels == IntPtr.Zero) _pixels = (IntPtr)NativeMemory.AllocZeroed((nuint)(width * height * 4 * sizeof(float)));
        return true;
    }

    public unsafe void Release()
    {
        NativeMemory.Free((void*)_pixels);
        _pixels = IntPtr.Zero;
    }

    public IntPtr GetNativeTexturePtr() => _pixels;

    internal override void OnDestroyed() => Release();
}

public static class Shader
{
    internal static readonly Dictionary<string, Texture> Globals = new();

    public static Texture GetGlobalTexture(string name) => Globals.GetValueOrDefault(name);
}

public static class Graphics
{
    // Nearest-pixel copy; to the screen (null) nothing is drawn.
    public static unsafe void Blit(Texture source, RenderTexture dest)
    {
        if (source is not RenderTexture s || s.GetNativeTexturePtr() == IntPtr.Zero || !dest) return;
        dest.Create();
        // A pixel's four floats are moved as one.
        Vector4* from = (Vector4*)s.GetNativeTexturePtr(), to = (Vector4*)dest.GetNativeTexturePtr();
        for (int y = 0; y < dest.height; y++)
            for (int x = 0; x < dest.width; x++)
                to[y * dest.width + x] = from[y * s.height / dest.height * s.width + x * s.width / dest.width];
    }

    // Runs each plug-in event at once, as the render thread would.
    public static unsafe void ExecuteCommandBuffer(CommandBuffer buffer)
    {
        foreach ((IntPtr callback, int id, IntPtr data) in buffer.Events)
            ((delegate* unmanaged<int, IntPtr, void>)callback)(id, data);
    }
}

public static class Mathf
{
    public const float Deg2Rad = MathF.PI / 180f;

    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Clamp01(float value) => Math.Clamp(value, 0f, 1f);
    public static int CeilToInt(float f) => (int)MathF.Ceiling(f);
    public static float Max(float a, float b) => MathF.Max(a, b);
    public static float Abs(float f) => MathF.Abs(f);
    /// <summary>
    /// Absolute tolerance here; Unity's Approximately scales its tolerance with the larger
    /// magnitude.
    /// </summary>
    public static bool Approximately(float a, float b) => MathF.Abs(a - b) < 1e-6f;
}

public static class Screen
{
    /// <summary>
    /// A fixed 1920x1080 here; Unity reports the current window's size.
    /// </summary>
    public static int width => 1920;
    public static int height => 1080;
}

public static class Application
{
    public static string dataPath => Path.Combine(AppContext.BaseDirectory, "valheim_Data");
}

public static class Time
{
    public static int frameCount { get; internal set; }
    public static float unscaledDeltaTime { get; internal set; }
}

public static class SystemInfo
{
    /// <summary>
    /// Fixed here; Unity's value depends on the graphics API in use.
    /// </summary>
    public static bool usesReversedZBuffer => true;
}
