/*
 * Adds a paged "Big Camera" category to the game's own settings menu in both the main menu and the
 * pause menu, using Harmony. AddCategory clones existing rows as templates and tags each clone
 * with a custom SettingsType from 201 to 204. It records the clone's instance ID in items or
 * pagers, keeping the matching definition or page state. Prefixes on SettingsRow methods check
 * that tag and replace the game's behaviour for these rows, routing them to the definitions'
 * getters and setters. Refresh then redraws the row from those values. The configuringSlider flag
 * suppresses slider callbacks during programmatic slider changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Dissonance.Audio.Capture;
using Dissonance.Config;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BigCamera
{
    internal static class MenuSettings
    {
        /// <summary>
        /// IsOurs treats the whole range 201–204 as custom, so any new row type must stay inside
        /// that range.
        /// </summary>
        private const SettingsType ToggleRow = (SettingsType)201;
        private const SettingsType ChoiceRow = (SettingsType)202;
        private const SettingsType SliderRow = (SettingsType)203;
        private const SettingsType PageType = (SettingsType)204;
        /// <summary>
        /// Looked up once by name, with the spelling used by the game's type. Invoked by reflection
        /// when our sidebar button is clicked.
        /// </summary>
        private static readonly MethodInfo SwapToCategoryMethod = AccessTools.Method(typeof(SettingsMenu), "SwapToCatagory");

        /// <summary>
        /// Keyed by the Unity instance ID of each cloned row. Every menu build adds its own rows,
        /// so the main and pause menus each have entries here.
        /// </summary>
        private static readonly Dictionary<int, Item> items = new();
        private static readonly Dictionary<int, Pager> pagers = new();
        /// <summary>
        /// While true, SetSliderRow ignores slider events so that setting range or value in code
        /// does not write config.
        /// </summary>
        private static bool configuringSlider;

        private static readonly string[] NoiseLevels = { "OFF", "LOW", "MODERATE", "HIGH", "VERY HIGH" };
        private static readonly string[] EchoLevels = { "OFF", "LOW", "MODERATE", "HIGH" };
        private static string[] Mics() => new[] { "Game's mic" }.Concat(Microphone.devices).ToArray();

        private sealed class Item
        {
            public string Title;
            public SettingsType Type;
            public Func<bool> GetOn;
            public Action<bool> SetOn;
            public Func<string[]> Options;
            public Func<int> GetIndex;
            public Action<int> SetIndex;
            public float Min, Max, Step;
            public Func<float> Get;
            public Action<float> Set;
            public string Format, Suffix;
            /// <summary>
            /// Number of slider notches, e.g. (10 − 0) / 0.1 = 100, or 200 / 5 = 40. ToStep maps a
            /// value to a notch clamped to 0..Steps, e.g. 2.3 → 23.
            /// </summary>
            public int Steps => (int)Math.Round((Max - Min) / Step);
            public int ToStep(float v) => Mathf.Clamp((int)Math.Round((v - Min) / Step), 0, Steps);
        }

        private sealed class Pager
        {
            public SettingsCatagory Category;
            public SettingsRow PageRow;
            public SettingsRow[] Rows;
            public Vector3[] Positions;
            public int PerPage, Page;
            /// <summary>
            /// Ceiling division: 9 rows at 5 per page gives (9 + 4) / 5 = 2 pages.
            /// </summary>
            public int Pages => (Rows.Length + PerPage - 1) / PerPage;
        }

        private static Item Toggle(string title, Func<bool> get, Action<bool> set)
            => new() { Title = title, Type = ToggleRow, GetOn = get, SetOn = set };

        private static Item Choice(string title, Func<string[]> options, Func<int> get, Action<int> set)
            => new() { Title = title, Type = ChoiceRow, Options = options, GetIndex = get, SetIndex = set };

        private static Item Slider(string title, float min, float max, float step,
            Func<float> get, Action<float> set, string format, string suffix)
            => new() { Title = title, Type = SliderRow, Min = min, Max = max, Step = step, Get = get, Set = set, Format = format, Suffix = suffix };

        /// <summary>
        /// Builds new Item objects on every call, so each menu gets its own definitions. Options is
        /// a function so the mic list is read again at display time.
        /// </summary>
        private static List<Item> Definitions() => new()
        {
            Toggle("VOICE LOOPBACK",
                () => MicVoice.LoopbackOn, v => MicVoice.LoopbackOn = v),
            Choice("LOOPBACK MIC", Mics,
                () => Math.Max(0, Array.IndexOf(Mics(), Plugin.MicName.Value)),
                i => { Plugin.Set(Plugin.MicName, i == 0 ? "" : Mics()[i]); MicVoice.RestartCapture(); }),
            Choice("LOOPBACK OUTPUT", () => MicVoice.Routes,
                () => Math.Max(0, Array.IndexOf(MicVoice.Routes, Plugin.LoopbackRoute.Value)),
                i => { Plugin.Set(Plugin.LoopbackRoute, MicVoice.Routes[i]); MicVoice.RecreateSource(); }),
            Toggle("3D LOOPBACK",
                () => Plugin.Loopback3D.Value,
                v => { Plugin.Set(Plugin.Loopback3D, v); MicVoice.RecreateSource(); }),
            Choice("NOISE REDUCTION", () => NoiseLevels,
                () => (int)VoiceSettings.Instance.DenoiseAmount + 1,
                i => VoiceSettings.Instance.DenoiseAmount = (NoiseSuppressionLevels)(i - 1)),
            Choice("ECHO REDUCTION", () => EchoLevels,
                () => (int)VoiceSettings.Instance.AecSuppressionAmount + 1,
                i => VoiceSettings.Instance.AecSuppressionAmount = (AecSuppressionLevels)(i - 1)),
            Toggle("BACKGROUND SOUND REMOVAL",
                () => VoiceSettings.Instance.BackgroundSoundRemovalEnabled,
                v => VoiceSettings.Instance.BackgroundSoundRemovalEnabled = v),
            Slider("MOUTH MULTIPLIER", 0f, 10f, 0.1f,
                () => Plugin.MouthGain.Value, v => Plugin.Set(Plugin.MouthGain, v), "0.0", "x"),
            Slider("LOOPBACK VOLUME", 0f, 200f, 5f,
                () => Plugin.LoopbackVolume.Value * 100f,
                v => Plugin.Set(Plugin.LoopbackVolume, v / 100f), "0", "%"),
        };

        private static bool IsOurs(SettingsRow row)
            => row.settingsType >= ToggleRow && row.settingsType <= PageType;

        /// <summary>
        /// Postfixes on the two menu managers' Awake build the category. The SettingsRow prefixes
        /// intercept only tagged rows and let the game handle all others.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            Patch(harmony, typeof(MainMenuManager), nameof(MainMenuManager.Awake), nameof(AddMainMenuCategory), true);
            Patch(harmony, typeof(WorldMenuManager), nameof(WorldMenuManager.Awake), nameof(AddPauseMenuCategory), true);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.Start), nameof(StartRow), false);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.OnEnable), nameof(EnableRow), false);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.Refresh), nameof(RefreshRow), false);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.ActionCycle), nameof(CycleRow), false);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.ActionSelect), nameof(SelectRow), false);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.ActionNavigate), nameof(NavigateRow), false);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.ActionSetFromSlider), nameof(SetSliderRow), false);
            Patch(harmony, typeof(SettingsRow), nameof(SettingsRow.ActionBack), nameof(BackFromRow), false);
        }

        /// <summary>
        /// The handler is named by a string and must match a static method in this class. postfix
        /// selects postfix, otherwise prefix.
        /// </summary>
        private static void Patch(Harmony harmony, Type type, string method, string handler, bool postfix)
        {
            var patch = new HarmonyMethod(typeof(MenuSettings), handler);
            var original = AccessTools.Method(type, method);
            if (postfix) harmony.Patch(original, postfix: patch);
            else harmony.Patch(original, prefix: patch);
        }

        // ---- Entry points (patch targets by name) --------------------------

        private static void AddMainMenuCategory(MainMenuManager __instance)
            => AddCategory(__instance.settingsMenu);

        private static void AddPauseMenuCategory(WorldMenuManager __instance)
            => AddCategory(__instance.settingsMenu);

        // ---- Pages ---------------------------------------------------------

        private static void ShowPage(Pager pager, int page)
        {
            // Out-of-range pages are clamped: with 2 pages, -1 becomes 0 and 5 becomes 1.
            pager.Page = Mathf.Clamp(page, 0, pager.Pages - 1);

            // The visible list is the page row (if any) followed by this page's rows, in order.
            // Each one takes the next slot position and is chained to its neighbours for up/down
            // navigation, with no link past either end.
            var live = new List<SettingsRow>();
            if (pager.PageRow != null) live.Add(pager.PageRow);

            int first = pager.Page * pager.PerPage;
            for (int i = 0; i < pager.Rows.Length; i++)
            {
                bool show = i >= first && i < first + pager.PerPage;
                pager.Rows[i].gameObject.SetActive(show);
                if (show) live.Add(pager.Rows[i]);
            }

            for (int i = 0; i < live.Count; i++)
            {
                // Positions has one entry per original slot. The live count never exceeds it,
                // because paging reserves one slot for the page row.
                live[i].transform.localPosition = pager.Positions[i];
                live[i].SetNavigation(i == 0 ? null : live[i - 1],
                    i == live.Count - 1 ? null : live[i + 1]);
                Refresh(live[i]);
            }

            // Replaced so the game's own category logic only sees the rows that are currently
            // shown.
            pager.Category.rows = new Il2CppReferenceArray<SettingsRow>(live.ToArray());
        }

        // ---- Building ------------------------------------------------------

        private static void AddCategory(SettingsMenu menu)
        {
            var defs = Definitions();

            // Clones the graphics category, so the new one inherits its layout, slot rows and
            // bottom buttons. It stays inactive until selected.
            var category = UnityEngine.Object
                .Instantiate(menu.catagoryGraphics.gameObject, menu.catagoryGraphics.transform.parent, false)
                .GetComponent<SettingsCatagory>();
            category.gameObject.name = "BigCamera Settings";
            category.gameObject.SetActive(false);

            var slots = category.rows;
            // FindRow throws if a template type is missing, which aborts the whole build.
            var toggleTemplate = FindRow(menu.catagoryControls, (SettingsType)41);
            var choiceTemplate = FindRow(menu.catagoryGraphics, (SettingsType)33);
            var sliderTemplate = FindRow(menu.catagoryControls, (SettingsType)44);

            // Example: 9 definitions and 6 slots means paging is on, with 5 rows per page and the
            // first slot used by the page row. With 6 or fewer definitions there is no page row.
            bool paged = defs.Count > slots.Length;
            var pager = new Pager
            {
                Category = category,
                PerPage = paged ? slots.Length - 1 : slots.Length,
                Positions = slots.Select(s => s.transform.localPosition).ToArray(),
            };

            if (paged)
            {
                // The page row is a choice row with wrap off, so its arrows stop at the first and
                // last page. It is registered in pagers instead of items.
                pager.PageRow = CloneRow(choiceTemplate, slots[0], pager.Positions[0],
                    new Item { Title = "PAGE", Type = PageType });
                pager.PageRow.wrap = false;
                pagers[pager.PageRow.GetInstanceID()] = pager;
            }

            var rows = new SettingsRow[defs.Count];
            for (int i = 0; i < defs.Count; i++)
            {
                var def = defs[i];
                var template = def.Type == ToggleRow ? toggleTemplate
                    : def.Type == ChoiceRow ? choiceTemplate : sliderTemplate;
                // Every row starts at the first slot position. ShowPage moves the visible rows to
                // their real slots.
                rows[i] = CloneRow(template, slots[0], pager.Positions[0], def);
                items[rows[i].GetInstanceID()] = def;
            }
            pager.Rows = rows;

            // The original slots are destroyed only after their positions, parent and sibling
            // index have been copied.
            for (int i = 0; i < slots.Length; i++) UnityEngine.Object.Destroy(slots[i].gameObject);

            for (int i = 0; i < rows.Length; i++)
            {
                var def = defs[i];
                // Fixed ON/OFF text replaces the template's localized labels, and a third label,
                // if present, is hidden.
                if (def.Type == ToggleRow)
                {
                    SetRawText(rows[i].label0, "ON");
                    SetRawText(rows[i].label1, "OFF");
                    if (rows[i].label2 != null) rows[i].label2.gameObject.SetActive(false);
                }
                else if (def.Type == ChoiceRow)
                {
                    // No wrapping: CycleRow clamps at the first and last option, and Refresh
                    // disables the arrow at each end.
                    rows[i].wrap = false;
                }
                else
                {
                    ConfigureSlider(rows[i], def.Steps);
                }
            }

            ShowPage(pager, 0);
            DisableResetButton(category);

            // The sidebar is the nearest common parent of the controls and audio category buttons.
            // Our entry is a clone of the controls entry placed last.
            var controlsButton = menu.catagoryControls.catagoryButton.GetComponent<Button>();
            var sidebar = FindCommonParent(controlsButton.transform, menu.catagoryAudio.catagoryButton.transform);
            var controlsEntry = FindChildUnder(controlsButton.transform, sidebar);
            var audioEntry = FindChildUnder(menu.catagoryAudio.catagoryButton.transform, sidebar);
            var bottom = sidebar.GetChild(sidebar.childCount - 1);
            // Falls back to the controls button if the last sidebar child has no Button.
            var bottomButton = bottom.GetComponentInChildren<Button>(true) ?? controlsButton;

            var holder = UnityEngine.Object.Instantiate(controlsEntry.gameObject, sidebar, false);
            holder.name = "BigCamera Category";
            holder.transform.SetAsLastSibling();
            // Places the new entry one gap below the last entry: bottom + (controls − audio). For
            // example, controls at y = -100 and audio at y = -60 put it 40 units below bottom.
            holder.transform.localPosition = bottom.localPosition + controlsEntry.localPosition - audioEntry.localPosition;

            var ours = holder.GetComponentInChildren<Button>(true);
            ours.GetComponentInChildren<LocalizedText>(true).Change("Big Camera", LocalizedText.DisplayType.NoColor);

            // A new event drops the cloned listeners, which would open the controls category.
            // Clicking now opens ours.
            ours.onClick = new Button.ButtonClickedEvent();
            ours.onClick.AddListener((UnityAction)(Action)(() => SwapToCategoryMethod.Invoke(menu, new object[] { category })));

            // Select triggers are replaced for the same reason, so that highlighting our button
            // navigates to our category.
            foreach (var trigger in ours.GetComponent<EventTrigger>().triggers)
            {
                if (trigger.eventID == EventTriggerType.Select)
                {
                    trigger.callback = new EventTrigger.TriggerEvent();
                    trigger.callback.AddListener((UnityAction<BaseEventData>)(Action<BaseEventData>)(_ => menu.NavigateToCatagory(category)));
                }
            }

            // Registered with the menu so the game treats the new button like the other category
            // buttons.
            category.catagoryButton = ours;
            menu.buttonList.Add(ours);

            LinkNavigation(menu, bottomButton, ours);
            // Forces an immediate layout rebuild so the sidebar accounts for the added entry.
            LayoutRebuilder.ForceRebuildLayoutImmediate(sidebar.GetComponent<RectTransform>());
        }

        /// <summary>
        /// Returns the first row of the given type in that category.
        /// </summary>
        private static SettingsRow FindRow(SettingsCatagory category, SettingsType type)
        {
            foreach (var row in category.rows)
                if (row.settingsType == type) return row;

            throw new InvalidOperationException("Settings row " + type + " was not found.");
        }

        /// <summary>
        /// The clone copies the slot's parent, rotation, scale and sibling index. Only the first
        /// text object named "Title" gets the item title.
        /// </summary>
        private static SettingsRow CloneRow(SettingsRow template, SettingsRow slot, Vector3 position, Item item)
        {
            var obj = UnityEngine.Object.Instantiate(template.gameObject, slot.transform.parent, false);
            obj.name = "BigCamera " + item.Title;
            obj.transform.localPosition = position;
            obj.transform.localRotation = slot.transform.localRotation;
            obj.transform.localScale = slot.transform.localScale;
            obj.transform.SetSiblingIndex(slot.transform.GetSiblingIndex());

            var row = obj.GetComponent<SettingsRow>();
            row.settingsType = item.Type;

            foreach (var text in obj.GetComponentsInChildren<TMP_Text>(true))
            {
                if (text.gameObject.name != "Title") continue;
                SetRawText(text, item.Title);
                break;
            }
            return row;
        }

        /// <summary>
        /// LocalizedText is disabled first so it cannot overwrite the raw value with a localized
        /// string later.
        /// </summary>
        private static void SetRawText(TMP_Text text, string value)
        {
            var localized = text.GetComponent<LocalizedText>();
            if (localized != null) localized.enabled = false;
            text.text = value;
        }

        private static void ConfigureSlider(SettingsRow row, int steps)
        {
            // Changing min or max can clamp the slider value and raise its change event. The flag
            // keeps SetSliderRow from treating that as user input.
            configuringSlider = true;
            row.slider.minValue = 0;
            row.slider.maxValue = steps;
            row.slider.wholeNumbers = true;
            configuringSlider = false;
        }

        private static void DisableResetButton(SettingsCatagory category)
        {
            // Hides every button whose persistent click handlers include ActionResetControls.
            foreach (var button in category.GetComponentsInChildren<Button>(true))
                for (int i = 0; i < button.onClick.GetPersistentEventCount(); i++)
                    if (button.onClick.GetPersistentMethodName(i) == "ActionResetControls")
                        button.gameObject.SetActive(false);
        }

        private static Transform FindCommonParent(Transform first, Transform second)
        {
            // Walks up from first's parent until second lies beneath it. IsChildOf also accepts
            // the transform itself.
            var parent = first.parent;
            while (!second.IsChildOf(parent)) parent = parent.parent;
            return parent;
        }

        private static Transform FindChildUnder(Transform child, Transform parent)
        {
            while (child.parent != parent) child = child.parent;
            return child;
        }

        private static void LinkNavigation(SettingsMenu menu, Button bottomButton, Button ours)
        {
            // navigation is a struct, so copies are edited and then assigned back; editing in
            // place would have no effect.
            var a = bottomButton.navigation;
            var b = ours.navigation;
            a.selectOnDown = ours;
            b.selectOnUp = bottomButton;
            // Down from our button goes to the general category button.
            b.selectOnDown = menu.catagoryGeneral.catagoryButton;
            bottomButton.navigation = a;
            ours.navigation = b;
        }

        // ---- Row behavior --------------------------------------------------

        private static bool StartRow(SettingsRow __instance)
        {
            // Harmony prefix convention: returning true runs the game's method, false skips it.
            // Our rows also need their menu reference set here.
            if (!IsOurs(__instance)) return true;
            __instance.settingsMenu = __instance.GetComponentInParent<SettingsMenu>(true);
            Refresh(__instance);
            return false;
        }

        private static bool EnableRow(SettingsRow __instance)
        {
            if (!IsOurs(__instance)) return true;
            Refresh(__instance);
            return false;
        }

        private static bool RefreshRow(SettingsRow __instance)
        {
            if (!IsOurs(__instance)) return true;
            Refresh(__instance);
            return false;
        }

        /// <summary>
        /// Our rows skip the game's navigation logic. ShowPage sets their links through
        /// SetNavigation.
        /// </summary>
        private static bool NavigateRow(SettingsRow __instance) => !IsOurs(__instance);

        private static bool BackFromRow(SettingsRow __instance)
        {
            if (!IsOurs(__instance)) return true;
            // Back simply leaves the category, because our rows have no state to restore.
            __instance.settingsMenu.GoBackFromCatagory();
            return false;
        }

        private static bool CycleRow(SettingsRow __instance, int delta)
        {
            if (!IsOurs(__instance)) return true;

            // On the page row, the arrow delta changes the page.
            if (pagers.TryGetValue(__instance.GetInstanceID(), out var pager))
            {
                ShowPage(pager, pager.Page + delta);
                return false;
            }

            if (items.TryGetValue(__instance.GetInstanceID(), out var item) && item.Type == ChoiceRow)
            {
                // Clamped with no wrap: with 4 options at index 3, +1 stays at 3.
                int index = Math.Clamp(item.GetIndex() + delta, 0, item.Options().Length - 1);
                Try(() => item.SetIndex(index));
                Refresh(__instance);
            }
            return false;
        }

        private static bool SelectRow(SettingsRow __instance, int valueIndex)
        {
            if (!IsOurs(__instance)) return true;

            if (items.TryGetValue(__instance.GetInstanceID(), out var item) && item.Type == ToggleRow)
            {
                // Label 0 was set to "ON", so valueIndex 0 means on.
                Try(() => item.SetOn(valueIndex == 0));
                Refresh(__instance);
            }
            return false;
        }

        private static bool SetSliderRow(SettingsRow __instance)
        {
            if (!IsOurs(__instance)) return true;
            // Programmatic slider changes are swallowed here, but the original method is still
            // skipped.
            if (configuringSlider) return false;

            if (items.TryGetValue(__instance.GetInstanceID(), out var item) && item.Type == SliderRow)
            {
                // Notch to value: notch 23 on MOUTH MULTIPLIER gives 0 + 23 × 0.1 = 2.3, and notch
                // 30 on LOOPBACK VOLUME gives 150.
                float value = item.Min + Mathf.RoundToInt(__instance.slider.value) * item.Step;
                Try(() => item.Set(value));
                Refresh(__instance);
            }
            return false;
        }

        private static void Try(Action action)
        {
            // A throwing setter only logs its message. The following Refresh then shows whatever
            // value actually took effect.
            try { action(); }
            catch (Exception e) { Plugin.Instance.Log.LogWarning(e.Message); }
        }

        private static T Read<T>(Func<T> get, T fallback)
        {
            // Lets Refresh draw something even when the getter throws.
            try { return get(); } catch { return fallback; }
        }

        // ---- Display -------------------------------------------------------

        private static void Refresh(SettingsRow row)
        {
            if (pagers.TryGetValue(row.GetInstanceID(), out var pager))
            {
                // Shows pages one-based, e.g. "1 / 2", and disables the arrow that has no page
                // beyond it.
                row.arrayLabel.Change((pager.Page + 1) + " / " + pager.Pages, LocalizedText.DisplayType.NoColor);
                row.leftButton.interactable = pager.Page > 0;
                row.rightButton.interactable = pager.Page < pager.Pages - 1;
                return;
            }

            if (!items.TryGetValue(row.GetInstanceID(), out var item)) return;

            if (item.Type == ToggleRow)
            {
                bool on = Read(item.GetOn, false);
                row.SetUnderlineSingle(row.label0, on);
                row.SetUnderlineSingle(row.label1, !on);
            }
            else if (item.Type == ChoiceRow)
            {
                var options = item.Options();
                // Clamps the index to the options, and labels are cut to 24 characters so long
                // device names fit.
                int index = Math.Clamp(Read(item.GetIndex, 0), 0, options.Length - 1);
                string label = options[index];
                if (label.Length > 24) label = label.Substring(0, 24);
                row.arrayLabel.Change(label, LocalizedText.DisplayType.NoColor);
                row.leftButton.interactable = index > 0;
                row.rightButton.interactable = index < options.Length - 1;
            }
            else
            {
                float value = Read(item.Get, item.Min);
                // SetValueWithoutNotify plus the flag keeps the redraw from writing config.
                configuringSlider = true;
                row.slider.SetValueWithoutNotify(item.ToStep(value));
                configuringSlider = false;
                // Value text uses the item's format and suffix: 2.3 with "0.0" shows "2.3x", and
                // 150 with "0" shows "150%".
                row.sliderLabel.Change(value.ToString(item.Format) + item.Suffix, LocalizedText.DisplayType.NoColor);
            }
        }
    }
}
