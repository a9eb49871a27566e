/*
 * Tests check the plugin's upscaler options in the game's graphics settings dialog. Each test
 * calls Start first, sometimes with config text, then Open, which builds the dialog as the game
 * does and returns its upscaling dropdown. The plugin's extra rows are found by their "ZennoLor_"
 * name prefix. Shown reports whether the DLSS model and FSR sharpness rows are visible, plus the
 * dialog's height. Ok saves the dialog and then closes it.
 */
using System.IO;
using System.Linq;
using GUIFramework;
using UnityEngine;
using Valheim.SettingsGui;
using Xunit;

namespace ZennoLor.Tests;

public sealed class SettingsTests : Host
{
    /// <summary>
    /// Open sets this field, and Row, Choice, Shown and Ok read it, so they only work after Open.
    /// </summary>
    GraphicsSettings _dialog;

    // Opened as the game opens it.
    GuiDropdown Open()
    {
        _dialog = new GameObject("GraphicsSettings").AddComponent<GraphicsSettings>();
        _dialog.InitializeUpscalingAlgorithmsDropdown();
        _dialog.SetSettingsFromState();
        return _dialog.gameObject.GetComponentInChildren<GuiDropdown>(true);
    }

    /// <summary>
    /// Single throws if no row, or more than one, has the name "ZennoLor_" plus the title.
    /// </summary>
    GameObject Row(string title) =>
        _dialog.gameObject.GetComponentsInChildren<Transform>(true).Single(t => t.gameObject.name == "ZennoLor_" + title).gameObject;

    GuiDropdown Choice(string title) => Row(title).GetComponentInChildren<GuiDropdown>(true);

    (bool model, bool sharpness, float height) Shown() =>
        (Row("DLSS model").activeSelf, Row("FSR sharpness").activeSelf, _dialog.gameObject.GetComponentInChildren<RectTransform>(true).rect.height);

    void Ok()
    {
        _dialog.OnOkAsync();
        _dialog.Terminate();
    }

    [Fact]
    public void OurUpscalersFollowTheGameOptionsWithTheirRows()
    {
        Start();
        GuiDropdown upscaling = Open();

        Assert.Equal(new[] { "Smooth", "Pixelated", "NVIDIA® DLSS", "AMD FSR™ 3", "Intel® XeSS" }, upscaling.options.Select(o => o.text));
        Assert.Equal(new[] { "Off", "25%", "50%", "75%", "100%" }, Choice("FSR sharpness").options.Select(o => o.text));
        Assert.Equal(3, Choice("DLSS model").options.Count);
        // Height grows by 48 for each visible row: 48 with neither row, 96 with one, 144 with both
        // (see the later test).
        Assert.Equal((false, false, 48f), Shown());
        // Index 2 is "NVIDIA® DLSS", which shows only the DLSS model row; index 3, FSR 3, shows
        // only the sharpness row.
        upscaling.value = 2;
        Assert.Equal((true, false, 96f), Shown());
        upscaling.value = 3;
        Assert.Equal((false, true, 96f), Shown());
        upscaling.value = 1;
        Assert.Equal((false, false, 48f), Shown());
    }

    [Fact]
    public void ShowEveryUpscalerListsFsr4AndBothRows()
    {
        Start("[Advanced]\nShow every upscaler = true\n");
        GuiDropdown upscaling = Open();

        Assert.Contains("AMD FSR™ 4", upscaling.options.Select(o => o.text));
        Assert.Equal((true, true, 144f), Shown());
    }

    [Fact]
    public void OpeningShowsTheSavedChoice()
    {
        Start("[Upscaling]\nUpscaler = 4\nDLSS model = 11\nFSR sharpness = 0.75\n");
        Assert.Equal(4, Open().value);
        // A saved DLSS model of 11 shows preset index 1, and a sharpness of 0.75 shows "75%",
        // index 3.
        Assert.Equal((1, 3), (Choice("DLSS model").value, Choice("FSR sharpness").value));
        _dialog.Terminate();

        // Unknown values show the first preset and Off; an upscaler the device can't run leaves the game's value.
        GraphicsSettings.Stored[GraphicsSettingInt.UpscalingAlgorithm] = 1;
        Plugin.UpscalerConfig.Value = 3;
        Plugin.DlssModel.Value = 99;
        Plugin.Sharpness.Value = .3f;
        Assert.Equal(1, Open().value);
        Assert.Equal((0, 0), (Choice("DLSS model").value, Choice("FSR sharpness").value));
    }

    [Fact]
    public void OkSavesTheChoiceAndRestartsTheUpscaler()
    {
        Start("[Upscaling]\nUpscaler = 1\n");
        Camera camera = GameCamera(null);
        for (int i = 0; i < 3; i++) camera.Render();

        GuiDropdown upscaling = Open();
        Ok();
        camera.Render();
        Native.LogMessage();
        // Saving an unchanged choice keeps the history: the fourth render continues it with reset
        // 0.
        Assert.Contains("reset 0, frame 4 of history", Log);

        upscaling = Open();
        upscaling.value = 3;
        Choice("FSR sharpness").value = 2;
        Ok();
        Native.LogMessage();
        Assert.Contains("Released: history forgotten", Log);
        // Dropdown index 3 is saved as Upscaler = 2, and the "50%" choice is saved as 0.5. The
        // game's own setting is set to 0.
        Assert.Contains("Upscaler = 2", File.ReadAllText(ConfigPath));
        Assert.Contains("FSR sharpness = 0.5", File.ReadAllText(ConfigPath));
        Assert.Equal(0, GraphicsSettings.Stored[GraphicsSettingInt.UpscalingAlgorithm]);
        camera.Render();
        Native.LogMessage();
        Assert.Contains("FSR 3 1920x1080 to 1920x1080", Log);
        // After the switch, the next frame starts fresh history with reset 1.
        Assert.Contains("reset 1, frame 1 of history", Log);
    }
}
