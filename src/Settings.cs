using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using Valheim.SettingsGui;

namespace ZennoLor;

// The game's graphics settings screen. Our upscalers are added to the game's own upscaling row, and the
// DLSS model and FSR sharpness choices appear as rows of their own only while that upscaler is the
// chosen one. The selection is written to our own settings when the dialog's OK is pressed.
[HarmonyPatch]
static class Settings
{
    static readonly Upscaler[] Order = { Upscaler.DLSS, Upscaler.FSR3, Upscaler.FSR4, Upscaler.XeSS };
    static readonly string[] Names = { "NVIDIA® DLSS", "AMD FSR™ 3", "AMD FSR™ 4", "Intel® XeSS" };

    // The render presets the DLL accepts, Transformer first and CNN last.
    static readonly int[] Models = { 13, 11, 5 };
    static readonly string[] ModelNames = { "Transformer 2 (DLSS 4.5)", "Transformer (DLSS 4)", "CNN (DLSS 3)" };

    static readonly float[] Sharp = { 0f, .25f, .5f, .75f, 1f };
    static readonly string[] SharpNames = { "Off", "25%", "50%", "75%", "100%" };

    static readonly Dictionary<GraphicsSettings, Ui> Open = new();

    static readonly AccessTools.FieldRef<GraphicsSettings, GuiDropdown> UpscalingField =
        AccessTools.FieldRefAccess<GraphicsSettings, GuiDropdown>("m_upscalingAlgorithmDropdown");
    static readonly AccessTools.FieldRef<GraphicsSettings, List<QualityDropdownData>> DropdownsField =
        AccessTools.FieldRefAccess<GraphicsSettings, List<QualityDropdownData>>("m_qualityDropdowns");
    static readonly AccessTools.FieldRef<GraphicsSettings, RectTransform> ListField =
        AccessTools.FieldRefAccess<GraphicsSettings, RectTransform>("m_listRoot");

    sealed class Ui
    {
        internal GuiDropdown upscaling, model, sharpness;
        internal GameObject modelRow, sharpRow;
        internal int gameOptions;
        internal RectTransform list;
        internal readonly List<Upscaler> listed = new(Order.Length);
    }

    static Upscaler Selected(Ui ui)
    {
        // Indices below gameOptions are the game's own algorithms and map to None; ours follow in
        // the order of listed.
        int o = ui.upscaling.value - ui.gameOptions;
        return o < 0 || o >= ui.listed.Count ? Upscaler.None : ui.listed[o];
    }

    [HarmonyPatch(typeof(GraphicsSettings), "InitializeUpscalingAlgorithmsDropdown")]
    [HarmonyPostfix]
    static void Build(GraphicsSettings __instance)
    {
        try
        {
            GuiDropdown upscaling = UpscalingField(__instance);
            List<QualityDropdownData> dropdowns = DropdownsField(__instance);
            RectTransform list = ListField(__instance);
            // The state is registered only when every game field is found, so the other patches do
            // nothing for this dialog otherwise.
            if (upscaling == null || dropdowns == null || dropdowns.Count == 0 || list == null) return;

            Ui ui = new()
            {
                upscaling = upscaling,
                gameOptions = upscaling.options.Count,
                list = list
            };

            // Our upscalers are appended to the game's own options.
            bool all = Plugin.ShowAll.Value;

            List<string> labels = new();
            for (int i = 0; i < Order.Length; i++)
                if (all || Native.Has(Order[i]))
                {
                    ui.listed.Add(Order[i]);
                    labels.Add(Names[i]);
                }
            upscaling.AddOptions(labels);

            List<int> values = new();
            // The game's entries keep their indices; every one of ours maps to the game's option
            // 0, so the game stores that while ours is chosen.
            for (int i = 0; i < ui.gameOptions; i++) values.Add(i);
            for (int i = 0; i < ui.listed.Count; i++) values.Add(0);

            // Assumes the upscaling row is the last quality dropdown; it is replaced to cover the
            // longer option list.
            dropdowns[dropdowns.Count - 1] = new QualityDropdownData(
                GraphicsSettingInt.UpscalingAlgorithm, upscaling, null, values);

            ui.modelRow = Row(upscaling, list, "DLSS model", ModelNames, out ui.model);
            ui.sharpRow = Row(upscaling, list, "FSR sharpness", SharpNames, out ui.sharpness);

            upscaling.onValueChanged.AddListener(_ => Refresh(ui));
            Open[__instance] = ui;
        }
        catch (Exception e)
        {
            Plugin.Warn("Upscaler settings not added: " + e.Message);
        }
    }

    // A row of our own, copied from the game's upscaling dropdown together with those of its parents
    // that hold no other dropdown, and placed right after the game's row in the list.
    static GameObject Row(GuiDropdown template, RectTransform list, string title, string[] options, out GuiDropdown dropdown)
    {
        Transform copied = template.transform, gameRow = copied;
        while (copied.parent != null && copied.parent != list && copied.parent.GetComponentsInChildren<GuiDropdown>(true).Length == 1) copied = copied.parent;
        while (gameRow.parent != null && gameRow.parent != list) gameRow = gameRow.parent;

        GameObject row = UnityEngine.Object.Instantiate(copied.gameObject, list, false);
        row.name = "ZennoLor_" + title;
        row.transform.SetSiblingIndex(gameRow.GetSiblingIndex() + 1);

        dropdown = row.GetComponentInChildren<GuiDropdown>(true);
        // The copy keeps the game's listeners from instantiation; they would write game settings
        // when ours change.
        dropdown.onValueChanged.RemoveAllListeners();
        dropdown.ClearOptions();
        dropdown.AddOptions(new List<string>(options));

        // The row's caption is the first text outside the dropdown itself.
        foreach (TMP_Text txt in row.GetComponentsInChildren<TMP_Text>(true))
            if (txt.GetComponentInParent<GuiDropdown>(true) == null) { txt.text = title; break; }

        // Hidden until Refresh decides it shows, so the list height starts out matching.
        row.SetActive(false);
        return row;
    }

    static float Height(GameObject row)
    {
        RectTransform r = row.GetComponent<RectTransform>();
        // At least 40 plus 8 of spacing; with no RectTransform 48 is assumed.
        return r != null ? Mathf.Max(40f, r.rect.height) + 8f : 48f;
    }

    [HarmonyPatch(typeof(GraphicsSettings), "SetSettingsFromState")]
    [HarmonyPostfix]
    static void Load(GraphicsSettings __instance)
    {
        if (!Open.TryGetValue(__instance, out Ui ui)) return;

        int i = ui.listed.IndexOf(Plugin.Current);
        // If the saved upscaler isn't listed, for example no longer supported, the game's own
        // value stays shown.
        if (Plugin.Current != Upscaler.None && i >= 0)
            ui.upscaling.SetValueWithoutNotify(ui.gameOptions + i);

        // An unknown model falls back to index 0, the first preset.
        ui.model.SetValueWithoutNotify(Math.Max(0, Array.IndexOf(Models, Plugin.DlssModel.Value)));

        int s = 0;
        // Nearest step within 0.01, else Off; 0.3 from the config shows as Off.
        for (int step = 0; step < Sharp.Length; step++) if (Mathf.Abs(Sharp[step] - Plugin.Sharpness.Value) < .01f) s = step;
        ui.sharpness.SetValueWithoutNotify(s);

        Refresh(ui);
    }

    // The model row shows while DLSS is chosen and the sharpness row while an FSR is, or both with
    // ShowAll. The list grows or shrinks by the rows that changed.
    static void Refresh(Ui ui)
    {
        Upscaler sel = Selected(ui);
        bool all = Plugin.ShowAll.Value;
        bool model = all || sel == Upscaler.DLSS, sharp = all || sel == Upscaler.FSR3 || sel == Upscaler.FSR4;
        // Returns early so the list height is changed only by rows that actually toggle.
        if (ui.modelRow.activeSelf == model && ui.sharpRow.activeSelf == sharp) return;

        float dh = 0;
        if (ui.modelRow.activeSelf != model) dh += (model ? 1 : -1) * Height(ui.modelRow);
        if (ui.sharpRow.activeSelf != sharp) dh += (sharp ? 1 : -1) * Height(ui.sharpRow);

        ui.modelRow.SetActive(model);
        ui.sharpRow.SetActive(sharp);
        // The list is resized by hand, since it is not sized from its content.
        ui.list.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, ui.list.rect.height + dh);
        LayoutRebuilder.MarkLayoutForRebuild(ui.list);
    }

    [HarmonyPatch(typeof(GraphicsSettings), "OnOkAsync")]
    [HarmonyPrefix]
    static void Save(GraphicsSettings __instance)
    {
        if (!Open.TryGetValue(__instance, out Ui ui)) return;

        Upscaler sel = Selected(ui);
        // Clamped because a dropdown value can be -1 or past the end.
        int model = Models[Mathf.Clamp(ui.model.value, 0, Models.Length - 1)];
        float sharp = Sharp[Mathf.Clamp(ui.sharpness.value, 0, Sharp.Length - 1)];

        // Nothing is written or released when the choice is unchanged, so pressing OK doesn't
        // restart the upscaler.
        if ((int)sel == Plugin.UpscalerConfig.Value && Plugin.DlssModel.Value == model
            && Mathf.Approximately(Plugin.Sharpness.Value, sharp)) return;

        Plugin.UpscalerConfig.Value = (int)sel;
        Plugin.DlssModel.Value = model;
        Plugin.Sharpness.Value = sharp;

        // Rather than wait for the next camera reset, which may never come.
        UpscaleRenderer.SettingsChanged();
    }

    [HarmonyPatch(typeof(GraphicsSettings), "Terminate")]
    [HarmonyPrefix]
    static void Close(GraphicsSettings __instance) => Open.Remove(__instance);
}
