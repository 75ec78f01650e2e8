/*
 * Adds the mod's rows to the custom-run options window by cloning the game's Grapple checkbox row
 * and rebinding the clone to DontTouchTheGroundOptionToggle. Initialize and OnOpen both call
 * Inject, and the presence check turns repeat calls into no-ops. The groundless row is added only
 * if GroundlessAvailable is set at that moment.
 */
using System.Linq;
using DontTouchTheGround.UI;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DontTouchTheGround.Patches;

[AlwaysPatched]
[HarmonyPatch(typeof(CustomOptionsWindow))]
internal static class CustomOptionsWindowPatches
{
    private const string Label = "DON'T TOUCH THE GROUND";
    private const string GroundlessLabel = "GROUNDLESS";

    [HarmonyPatch(nameof(CustomOptionsWindow.Initialize))]
    [HarmonyPostfix]
    private static void Initialize_Postfix(CustomOptionsWindow __instance)
    {
        Inject(__instance);
    }

    [HarmonyPatch(nameof(CustomOptionsWindow.OnOpen))]
    [HarmonyPostfix]
    private static void OnOpen_Postfix(CustomOptionsWindow __instance)
    {
        Inject(__instance);
    }

    private static void Inject(CustomOptionsWindow window)
    {
        // Any existing mod toggle, inactive ones included, means this window already has the rows.
        if (window.GetComponentInChildren<DontTouchTheGroundOptionToggle>(true) != null)
        {
            return;
        }

        CustomOptionToggle existing = window
            .GetComponentsInChildren<CustomOptionToggle>(true)
            .FirstOrDefault(t => t.settingType == RunSettings.SETTINGTYPE.Grapple);

        // Without the Grapple row there is no template to clone, so nothing is added.
        if (existing == null)
        {
            Plugin.Log.LogWarning("Grapple modeのチェックボックスが見つからないため、チェックボックスを追加できませんでした。");
            return;
        }

        AddRow(existing, "DontTouchTheGroundToggle", Label, false, 1);

        if (Plugin.GroundlessAvailable.Value)
        {
            AddRow(existing, "GroundlessToggle", GroundlessLabel, true, 2);
        }

        Plugin.Log.LogInfo(Plugin.GroundlessAvailable.Value
            ? "カスタムラン画面にDON'T TOUCH THE GROUND・GROUNDLESSのチェックボックスを追加しました。"
            : "カスタムラン画面にDON'T TOUCH THE GROUNDのチェックボックスを追加しました。");
    }

    private static void AddRow(CustomOptionToggle template, string name, string label, bool groundless, int rowOffset)
    {
        // The clone keeps layout, visuals and child helpers; the game's toggle component is
        // destroyed so only the new component handles the row.
        GameObject row = Object.Instantiate(template.gameObject, template.transform.parent);
        row.name = name;
        // rowOffset 1 places the row right after Grapple and 2 after that, e.g. Grapple at index 4
        // gives 5 and then 6.
        row.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + rowOffset);
        Object.Destroy(row.GetComponent<CustomOptionToggle>());

        DontTouchTheGroundOptionToggle dttg = row.AddComponent<DontTouchTheGroundOptionToggle>();
        dttg.Groundless = groundless;
        dttg.sfxClick = template.sfxClick;
        dttg.sfxHover = template.sfxHover;

        // Helpers in the clone still point at the template's option, so they are redirected to the
        // new component.
        foreach (CustomOptionButtonHelper helper in row.GetComponentsInChildren<CustomOptionButtonHelper>(true))
        {
            helper.option = dttg;
        }

        Toggle toggle = row.GetComponentInChildren<Toggle>(true);
        dttg.toggle = toggle;
        if (toggle is not null)
        {
            toggle.onValueChanged.AddListener(dttg.OnToggleValueChanged);
        }

        dttg.Refresh();

        Button button = row.GetComponentInChildren<Button>(true);
        if (button != null)
        {
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(dttg.OnClick);
        }

        foreach (LocalizedText localized in row.GetComponentsInChildren<LocalizedText>(true))
        {
            // Localized text components are switched off before the fixed label is written.
            localized.enabled = false;
        }

        foreach (TMP_Text text in row.GetComponentsInChildren<TMP_Text>(true))
        {
            text.text = label;
        }

        // Manual placement is used only when the parent has no LayoutGroup; e.g. if UiRowOffsetY
        // were -40, row 1 would sit 40 units below the template and row 2 80 below.
        if (template.transform.parent.GetComponent<LayoutGroup>() == null
            && row.transform is RectTransform rowRect
            && template.transform is RectTransform templateRect)
        {
            rowRect.anchoredPosition = templateRect.anchoredPosition + new Vector2(0f, Plugin.UiRowOffsetY.Value * rowOffset);
        }
    }
}
