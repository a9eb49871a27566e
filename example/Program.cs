// Plays the host's part: BepInEx loads the plug-in, then the main menu, the graphics settings dialog with the
// upscaling option named on the command line, and a game scene rendered at half the screen's size.
using System;
using System.IO;
using System.Linq;
using GUIFramework;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Valheim.SettingsGui;
using Object = UnityEngine.Object;

GameObject bepInEx = new("BepInEx_Manager");
bepInEx.AddComponent<ZennoLor.Plugin>();

GameObject menuCamera = new("Main Camera");
menuCamera.AddComponent<Camera>();
new GameObject("FejdStartup").AddComponent<FejdStartup>();
menuCamera.GetComponent<Camera>().Render();

GraphicsSettings dialog = new GameObject("GraphicsSettings").AddComponent<GraphicsSettings>();
dialog.InitializeUpscalingAlgorithmsDropdown();
dialog.SetSettingsFromState();
GuiDropdown upscaling = dialog.gameObject.GetComponentInChildren<GuiDropdown>(true);
Console.WriteLine("Upscaling options: " + string.Join(", ", upscaling.options.Select(o => o.text)));
int choice = args.Length > 0 ? upscaling.options.FindIndex(o => o.text.Contains(args[0], StringComparison.OrdinalIgnoreCase)) : -1;
if (choice >= 0) upscaling.value = choice;
else if (args.Length > 0) Console.WriteLine($"No option matches \"{args[0]}\"");
Console.WriteLine("Chosen: " + upscaling.options[upscaling.value].text);
foreach (GuiDropdown row in dialog.gameObject.GetComponentsInChildren<GuiDropdown>(true).Skip(1))
{
    GameObject line = row.transform.parent.gameObject;
    Console.WriteLine($"Row {line.GetComponentInChildren<TMP_Text>(true).text}: {(line.activeSelf ? "shown" : "hidden")}, "
        + string.Join(", ", row.options.Select(o => o.text)));
}
dialog.OnOkAsync();
dialog.Terminate();
Object.Destroy(dialog.gameObject);
Console.WriteLine("Settings after OK:");
Console.WriteLine(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "BepInEx", "config", "brindle.valheim.upscalers.cfg")));
Object.Destroy(menuCamera);

// The game scene: its camera renders into a texture that the frame buffer scaler's image shows on the screen.
RenderTexture target = new(Screen.width / 2, Screen.height / 2, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { name = "Game camera texture" };
target.Create();
GameObject scaler = new("FrameBufferScaler");
RawImage image = scaler.AddComponent<RawImage>();
image.texture = target;
scaler.AddComponent<FrameBufferScaler>();
GameObject gameCamera = new("GameCamera");
gameCamera.AddComponent<Camera>().targetTexture = target;
gameCamera.AddComponent<GameCamera>();
for (int i = 0; i < 120; i++) gameCamera.GetComponent<Camera>().Render();
Console.WriteLine($"On the screen: {image.texture.name}, {image.texture.width}x{image.texture.height}");
Object.Destroy(bepInEx);
