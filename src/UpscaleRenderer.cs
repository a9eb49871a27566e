using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ZennoLor;

[RequireComponent(typeof(Camera))]
sealed class UpscaleRenderer : MonoBehaviour
{
    /// <summary>
    /// Every live renderer, so a settings change can release all of them at once.
    /// </summary>
    static readonly List<UpscaleRenderer> All = new(2);

    Camera _cam;
    PostProcessingBehaviour _post;

    RenderTexture _color;                         // pre-upscale colour, linear, at rendered resolution
    RenderTexture _depth, _motion, _output;

    IntPtr _colorPtr, _depthPtr, _motionPtr, _outputPtr;
    int _inW, _inH, _outW, _outH;
    /// <summary>
    /// Starts true so the first evaluation tells the backend there is no history yet.
    /// </summary>
    bool _reset = true;
    bool _jittered;
    bool _oldTransparentJitter;
    bool _aaOff, _oldAa;
    Vector2 _jitter;
    int _jitterIndex;
    Upscaler _last;

    // Images of the game's frame buffer scaler, pointed at the upscaled frame while the camera renders
    // into a texture of its own.
    readonly List<RawImage> _shown = new(2);

    void Awake()
    {
        _cam = GetComponent<Camera>();
        _post = GetComponent<PostProcessingBehaviour>();
        All.Add(this);
    }

    void OnDestroy()
    {
        Release();
        All.Remove(this);
    }

    // The backend learns of a settings change when the next frame runs, which there may never be, so the
    // settings menu calls this the moment it writes the new value.
    internal static void SettingsChanged()
    {
        // Textures are released first, then the native state; the next frame rebuilds both and
        // sends a reset.
        foreach (UpscaleRenderer r in All)
            if (r != null) r.Release();
        Native.Release();
    }

    bool Active => Plugin.Current != Upscaler.None && Native.Has(Plugin.Current);

    // ---------------------------------------------------------------------- jitter

    // Low-discrepancy sequence for the sub-pixel jitter.
    static float Halton(int i, int b)
    {
        float f = 1f, r = 0f;
        // Radical inverse of i in base b; i = 1 in base 2 gives 0.5, i = 3 in base 3 gives 0.111.
        while (i > 0) { f /= b; r += f * (i % b); i /= b; }
        return r;
    }

    // The projection is jittered before culling, so everything the camera draws this frame uses it;
    // OnPostRender takes it off again.
    void OnPreCull()
    {
        _jittered = false;
        if (!Active) return;

        // The upscalers need depth and motion vectors, which the game's cameras don't write on their own.
        _cam.depthTextureMode |= DepthTextureMode.MotionVectors | DepthTextureMode.Depth;
        // _inW stays 0 until Ensure has run once, so the first upscaled frame is rendered without
        // jitter.
        if (_inW < 1) return;

        // Longer jitter sequences for larger upscaling ratios, between 8 and 128 phases.
        float stride = (float)_outW / _inW;
        // A ratio of 1.5 gives ceil(8 * 2.25) = 18 phases; 2.0 gives 32, and a ratio of 4 or more
        // hits 128.
        int phase = Mathf.Clamp(Mathf.CeilToInt(8 * stride * stride), 8, 128);
        _jitterIndex = (_jitterIndex + 1) % phase;
        // Index + 1 skips Halton 0, which would put every first phase at -0.5; offsets fall in
        // -0.5 to 0.5 pixels.
        _jitter = new(Halton(_jitterIndex + 1, 2) - .5f, Halton(_jitterIndex + 1, 3) - .5f);

        // Fresh from the camera's own projection every frame, which is kept as the unjittered one.
        _cam.ResetProjectionMatrix();
        Matrix4x4 m = _cam.projectionMatrix;
        _cam.nonJitteredProjectionMatrix = m;
        // Moves the image by the jitter in pixels; clip space spans 2 units across _inW pixels.
        m.m02 += 2f * _jitter.x / _inW;
        m.m12 += 2f * _jitter.y / _inH;
        _oldTransparentJitter = _cam.useJitteredProjectionMatrixForTransparentRendering;
        _cam.projectionMatrix = m;
        _cam.useJitteredProjectionMatrixForTransparentRendering = true;
        _jittered = true;
    }

    void OnPostRender()
    {
        if (!_jittered) return;
        _cam.ResetProjectionMatrix();
        // Both matrices are set back so the next OnPreCull and other effects see the unjittered
        // projection.
        _cam.nonJitteredProjectionMatrix = _cam.projectionMatrix;
        _cam.useJitteredProjectionMatrixForTransparentRendering = _oldTransparentJitter;
        _jittered = false;
    }

    // ---------------------------------------------------------------------- targets

    // Linear textures without multisampling; the output one is written by the native upscaler.
    static RenderTexture Make(int w, int h, RenderTextureFormat f, bool uav, string name)
    {
        RenderTexture t = new(w, h, 0, f, RenderTextureReadWrite.Linear)
        {
            name = name,
            enableRandomWrite = uav,
            antiAliasing = 1,
            filterMode = FilterMode.Bilinear
        };
        t.Create();
        return t;
    }

    void Ensure(int inW, int inH)
    {
        // The output covers the whole screen.
        int w = Screen.width, h = Screen.height;
        // Targets are rebuilt only when the rendered or screen size changes.
        if (_color != null && inW == _inW && inH == _inH && w == _outW && h == _outH) return;

        Release();
        _inW = inW; _inH = inH; _outW = w; _outH = h;

        // Copies of what the camera rendered, at its resolution.
        _color = Make(inW, inH, RenderTextureFormat.ARGBHalf, false, "Brindle upscale color");
        _depth = Make(inW, inH, RenderTextureFormat.RFloat, false, "Brindle upscale depth");
        _motion = Make(inW, inH, RenderTextureFormat.RGHalf, false, "Brindle upscale motion");
        _output = Make(w, h, RenderTextureFormat.ARGBHalf, true, "Brindle upscale output");

        _colorPtr = _color.GetNativeTexturePtr();
        _depthPtr = _depth.GetNativeTexturePtr();
        _motionPtr = _motion.GetNativeTexturePtr();
        _outputPtr = _output.GetNativeTexturePtr();
        _reset = true;
    }

    // ---------------------------------------------------------------------- dispatch

    void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Upscaler want = Plugin.Current;
        // Switching backend always resets history, so the new one doesn't blend frames from the
        // old.
        if (want != _last) { _last = want; _reset = true; }

        Texture depth = Shader.GetGlobalTexture("_CameraDepthTexture");
        Texture motion = Shader.GetGlobalTexture("_CameraMotionVectorsTexture");
        // Falls back to a plain copy while depth or motion textures aren't bound yet, for example
        // on the first frame after they are requested.
        if (!Active || source == null || depth == null || motion == null)
        {
            Restore();
            Graphics.Blit(source, destination);
            return;
        }

        Ensure(source.width, source.height);

        // Copied into textures of our own, which the native side reads.
        Graphics.Blit(source, _color);
        Graphics.Blit(depth, _depth);
        Graphics.Blit(motion, _motion);

        bool fsr = want == Upscaler.FSR3 || want == Upscaler.FSR4;
        Native.Params p = new()
        {
            backend = (int)want,
            model = Plugin.DlssModel.Value,
            inW = _inW, inH = _inH,
            outW = _outW, outH = _outH,
            color = _colorPtr, depth = _depthPtr, motion = _motionPtr, output = _outputPtr,

            // DLSS takes the jitter with the opposite sign. The motion buffer is in UV and is scaled to
            // pixels of the rendered resolution.
            jitterX = want == Upscaler.DLSS ? -_jitter.x : _jitter.x,
            jitterY = want == Upscaler.DLSS ? -_jitter.y : _jitter.y,
            mvScaleX = -_inW, mvScaleY = -_inH,

            sharpness = fsr ? Mathf.Clamp01(Plugin.Sharpness.Value) : 0f,
            frameTimeMs = Time.unscaledDeltaTime * 1000f,
            cameraNear = _cam.nearClipPlane,
            cameraFar = _cam.farClipPlane,
            fovY = _cam.fieldOfView * Mathf.Deg2Rad,
            reset = _reset ? 1 : 0,
            hdr = _cam.allowHDR ? 1 : 0,

            // Whether depth runs from 1 near to 0 far on this graphics API.
            depthInverted = SystemInfo.usesReversedZBuffer ? 1 : 0
        };

        // Issued as a native render event, so it runs in order with the copies above.
        Native.Evaluate(ref p);
        // Only the first evaluation after a reset carries the flag.
        _reset = false;

        // Polls the native message about every 120 frames.
        if (Time.frameCount % 120 == 0) Native.LogMessage();

        // The game's own anti-aliasing is switched off while upscaling and put back by Restore.
        if (!_aaOff && _post != null && _post.profile != null)
        {
            _oldAa = _post.profile.antialiasing.enabled;
            _post.profile.antialiasing.enabled = false;
            _aaOff = true;
        }

        // Where the camera renders into a texture that the game scales onto the screen, the upscaled
        // frame is shown through the scaler's images instead.
        if (_cam.targetTexture != null)
        {
            Show();
            // The destination then receives the frame unchanged; the upscaled one reaches the
            // screen only through the images.
            Graphics.Blit(source, destination);
            return;
        }
        Graphics.Blit(_output, destination);
    }

    // Points the frame buffer scaler's images at the upscaled frame, unless they all already show it.
    void Show()
    {
        bool full = _shown.Count > 0;
        foreach (RawImage r in _shown)
            if (r == null || r.texture != _output) { full = false; break; }
        // Avoids searching the scene every frame once every image shows our output.
        if (full) return;

        foreach (FrameBufferScaler f in UnityEngine.Object.FindObjectsByType<FrameBufferScaler>(FindObjectsSortMode.None))
        {
            RawImage r = f != null ? f.GetComponent<RawImage>() : null;
            // Only images showing this camera's texture or our output are taken over, not
            // unrelated scalers.
            if (r == null || (r.texture != _cam.targetTexture && r.texture != _output)) continue;
            r.texture = _output;
            if (!_shown.Contains(r)) _shown.Add(r);
        }
    }

    // Puts back what Show and the anti-aliasing switch changed.
    void Restore()
    {
        foreach (RawImage r in _shown)
            if (r != null && r.texture == _output) r.texture = _cam.targetTexture;
        _shown.Clear();

        if (_aaOff && _post != null && _post.profile != null)
            _post.profile.antialiasing.enabled = _oldAa;
        _aaOff = false;
    }

    void Release()
    {
        Restore();
        // Restore first, so no image keeps pointing at a texture about to be destroyed.
        foreach (RenderTexture t in new[] { _color, _depth, _motion, _output })
            if (t != null) { t.Release(); Destroy(t); }
        _color = _depth = _motion = _output = null;
        // Zero sizes make OnPreCull skip jitter and force Ensure to rebuild.
        _inW = _inH = _outW = _outH = 0;
        _reset = true;
    }
}
