using System.Globalization;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.PostProcessing;
using UnityEngine.UI;
using Xunit;

namespace ZennoLor.Tests;

public sealed class FrameTests : Host
{
    // Sees the projection as the frame draws with it, before the renderer takes the jitter off.
    sealed class Probe : MonoBehaviour
    {
        internal Matrix4x4 seen;
        void OnPostRender() => seen = GetComponent<Camera>().projectionMatrix;
    }

    static RawImage Scaler(RenderTexture shows)
    {
        GameObject o = new("FrameBufferScaler");
        RawImage image = o.AddComponent<RawImage>();
        image.texture = shows;
        o.AddComponent<FrameBufferScaler>();
        return image;
    }

    static RenderTexture Target()
    {
        RenderTexture t = new(960, 540, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
        t.Create();
        return t;
    }

    static float[] Pixel(Texture t, int x, int y)
    {
        float[] rgba = new float[4];
        // Each pixel is four 4-byte floats, so pixel (x, y) starts (y * width + x) * 16 bytes in;
        // at 1920 wide, (1000, 600) starts at byte 18,448,000.
        Marshal.Copy(((RenderTexture)t).GetNativeTexturePtr() + (y * t.width + x) * 16, rgba, 0, 4);
        return rgba;
    }

    /// <summary>
    /// Turns projection offsets into pixels at the input size: m02 = 0.001 at 960 wide gives 0.001
    /// * 960 / 2 = 0.48, written 0.4800, or -0.4800 with sign -1.
    /// </summary>
    static string Jitter(float m02, float m12, int inW, int inH, int sign) =>
        string.Format(CultureInfo.InvariantCulture, "jitter {0:F4} {1:F4}", sign * m02 * inW / 2, sign * m12 * inH / 2);

    [Fact]
    public void DlssUpscalesTheGameCameraThroughTheScalersImage()
    {
        Start("[Upscaling]\nUpscaler = 1\nFSR sharpness = 0.5\n");
        RenderTexture target = Target();
        RawImage image = Scaler(target);
        Probe probe = null;
        PostProcessingBehaviour post = null;
        Camera camera = GameCamera(target, o => probe = o.AddComponent<Probe>(), o => post = o.AddComponent<PostProcessingBehaviour>());
        post.profile = new() { antialiasing = { enabled = true } };

        // frameCount is static and carries over from earlier tests, so this renders at least once
        // and stops at the next multiple of 120.
        do camera.Render(); while (Time.frameCount % 120 != 0);

        // The scaler's image now shows a screen-sized texture in place of the 960x540 target.
        Assert.Equal((1920, 1080), (image.texture.width, image.texture.height));
        // Output pixel (1000, 600) must hold the gradient of input pixel (500, 300), red 500 / 960
        // and green 300 / 540, as the frame is doubled each way.
        Assert.Equal(new[] { 500 / 960f, 300 / 540f, 0, 1 }, Pixel(image.texture, 1000, 600));
        // DLSS takes the jitter with the opposite sign, and no sharpness.
        Assert.NotEqual(0, probe.seen.m02);
        Assert.Contains($"DLSS 960x540 to 1920x1080, {Jitter(probe.seen.m02, probe.seen.m12, 960, 540, -1)}, sharpness 0.00", Log);
        Assert.Equal(default, camera.projectionMatrix);
        Assert.False(post.profile.antialiasing.enabled);

        // Switching to 0 takes effect on the next frame: anti-aliasing back on and the scaler
        // showing the target again.
        Plugin.UpscalerConfig.Value = 0;
        camera.Render();
        Assert.True(post.profile.antialiasing.enabled);
        Assert.Same(target, image.texture);
    }

    [Fact]
    public void TheMenuCameraIsUpscaledAtScreenSizeWithFsrSharpness()
    {
        Start("[Upscaling]\nUpscaler = 2\nFSR sharpness = 0.5\n");
        Camera menu = new GameObject("Main Camera").AddComponent<Camera>();
        Probe probe = menu.gameObject.AddComponent<Probe>();
        new GameObject("FejdStartup").AddComponent<FejdStartup>();

        for (int i = 0; i < 3; i++) menu.Render();
        Native.LogMessage();

        Assert.Contains($"FSR 3 1920x1080 to 1920x1080, {Jitter(probe.seen.m02, probe.seen.m12, 1920, 1080, 1)}, sharpness 0.50", Log);
    }

    [Fact]
    public void AnUpscalerTheDeviceCantRunLeavesTheFrameUnchanged()
    {
        // Upscaler 3 is one this test expects the device not to run.
        Start("[Upscaling]\nUpscaler = 3\n");
        RenderTexture target = Target();
        RawImage image = Scaler(target);
        Camera camera = GameCamera(target);

        for (int i = 0; i < 3; i++) camera.Render();

        // The scaler's image keeps the camera's texture, and the camera's own gradient is still at
        // pixel (500, 300).
        Assert.Same(target, image.texture);
        Assert.Equal(new[] { 500 / 960f, 300 / 540f, 0, 1 }, Pixel(target, 500, 300));
    }
}
