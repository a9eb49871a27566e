// Stand-in for Valheim's graphics settings dialog: a list with the upscaling row, and the game's stored value.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GUIFramework;
using TMPro;
using UnityEngine;

namespace Valheim.SettingsGui;

public enum GraphicsSettingInt { UpscalingAlgorithm }

// The third argument is one the plug-in leaves null.
public sealed class QualityDropdownData(GraphicsSettingInt setting, GuiDropdown dropdown, object unused, List<int> values)
{
    internal readonly GraphicsSettingInt setting = setting;
    internal readonly GuiDropdown dropdown = dropdown;
    internal readonly List<int> values = values;
}

public class GraphicsSettings : MonoBehaviour
{
    // What the game keeps of its settings.
    public static readonly Dictionary<GraphicsSettingInt, int> Stored = new();

    GuiDropdown m_upscalingAlgorithmDropdown;
    List<QualityDropdownData> m_qualityDropdowns = new();
    RectTransform m_listRoot;

    void Awake()
    {
        m_listRoot = new GameObject("List", typeof(RectTransform)).GetComponent<RectTransform>();
        m_listRoot.parent = transform;
        m_listRoot.rect.height = 48;
        GameObject row = Child("Upscaling", m_listRoot);
        Child("Caption", row.transform).AddComponent<TMP_Text>().text = "Upscaling";
        m_upscalingAlgorithmDropdown = Child("Dropdown", row.transform).AddComponent<GuiDropdown>();
    }

    static GameObject Child(string name, Transform parent)
    {
        GameObject o = new(name);
        o.transform.parent = parent;
        return o;
    }

    // The dialog's methods are kept from inlining, so that patches reach them as in the game.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeUpscalingAlgorithmsDropdown()
    {
        m_upscalingAlgorithmDropdown.ClearOptions();
        m_upscalingAlgorithmDropdown.AddOptions(new() { "Smooth", "Pixelated" });
        m_qualityDropdowns = new() { new(GraphicsSettingInt.UpscalingAlgorithm, m_upscalingAlgorithmDropdown, null, new() { 0, 1 }) };
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSettingsFromState()
    {
        foreach (QualityDropdownData d in m_qualityDropdowns)
            d.dropdown.SetValueWithoutNotify(d.values.IndexOf(Stored.GetValueOrDefault(d.setting)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOkAsync()
    {
        foreach (QualityDropdownData d in m_qualityDropdowns) Stored[d.setting] = d.values[d.dropdown.value];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Terminate() { }
}
