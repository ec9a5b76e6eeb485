/*
 * Builds the preset, seed, star-count, body-count and body-size sections of the new-game setup
 * panel, plus two size-distribution cards for the preview. Every control edits the shared `_draft`
 * settings. Typed numbers keep their raw text in `_numberText` and any failure in `_numberErrors`,
 * so a bad entry stays visible with its inline error until it is corrected. Most edits then call
 * `SchedulePreview` and `RenderTab` to redraw the panel. Applying a preset goes through
 * `ApplyPreset`, which may ask for confirmation through `Ask`, and birth-world size is kept in
 * step between the ordinary layout and the first master star's layout.
 */
using System.Globalization;
using TitanWorlds.Configuration;
using TitanWorlds.Models;
using TitanWorlds.Preview;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI;

internal sealed partial class GalaxySetupPanel : System.IDisposable
{
    /// <summary>
    /// Expert mode shows a full card for each preset, plus a customized-draft card when no preset
    /// matches. Other modes show compact buttons instead. `_visiblePreset` is recomputed on every
    /// render, so the highlight follows the current draft.
    /// </summary>
    private void RenderPresetChoices()
    {
        // `Match` yields null when the draft fits no preset; the code treats that as a customized
        // draft.
        _visiblePreset = GenerationPresets.Match(_draft);
        if (_draft.Mode == GenerationMode.Expert)
        {
            if (_draft.VirtualAnchor)
            {
                // While rogue start is on, the preset cards below are still drawn but disabled,
                // and `ApplyPreset` also returns early.
                Paragraph(_presetChoices, L("Rogue start uses vanilla layouts. Turn it off to change presets.", "流浪开局沿用原版天体布局。关闭流浪开局后可切换玩法预设。"), DspTheme.Amber);
            }
            else if (_visiblePreset == null)
            {
                // Appears only when no preset matches. It names the loaded profile if there is
                // one, and offers Expert and Profiles shortcuts without the Master button.
                var custom = _controls.Card(_presetChoices, "Customized draft", null, DspTheme.ActiveBorder, 9, 6, 5);
                Paragraph(custom, _selectedProfile == null
                    ? L("Customized draft", "当前为自定义配置")
                    : L("Loaded profile · ", "已加载配置：") + Quote(_selectedProfile), DspTheme.Cyan);
                Paragraph(custom, L("Applying a preset changes this draft only. Saved profiles are unchanged.", "点击下方任一预设只会更新当前草稿，不会覆盖已保存的配置。"));
                RenderModeShortcuts(custom, false);
            }

            foreach (var preset in GameplayPresets)
            {
                var presetButton = _controls.PresetCard(_presetChoices, PresetName(preset), PresetDescription(preset), preset == _visiblePreset,
                    _visiblePreset != null || _draft.VirtualAnchor, () => ApplyPreset(preset));
                // Disabling the button in rogue start mirrors the early return in `ApplyPreset`,
                // so a click can't be queued from this card.
                presetButton.interactable = !_draft.VirtualAnchor;
            }

            return;
        }

        RectTransform row = null;
        for (var i = 0; i < GameplayPresets.Length; i++)
        {
            // A new row starts at indexes 0 and 3, so the first three presets share the first row
            // and the rest go on a second row.
            if (i == 0 || i == 3) row = SetupControls.Row(_presetChoices);
            var preset = GameplayPresets[i];
            _controls.StyledButton(row, PresetName(preset), () => ApplyPreset(preset), 0, 30, false, preset == _visiblePreset);
        }
    }

    /// <summary>
    /// Expert and Master are disabled while rogue start is on. Profiles stays enabled so saved
    /// profiles can still be browsed.
    /// </summary>
    private void RenderModeShortcuts(Transform content, bool includeMaster)
    {
        RectTransform row = SetupControls.Row(content);
        var canLoad = !_draft.VirtualAnchor;
        _controls.StyledButton(row, L("Expert mode", "专家模式"), () => ChangeMode(GenerationMode.Expert), 0, 32)
            .interactable = canLoad;
        if (includeMaster) _controls.StyledButton(row, L("Master mode", "大师模式"), () => ChangeMode(GenerationMode.Master), 0, 32)
                .interactable = canLoad;
        _controls.StyledButton(row, L("Profiles", "用户配置"), () => ShowProfiles(true), 0, 32);
    }

    /// <summary>
    /// Any value not listed, including the vanilla preset, falls through to the vanilla label.
    /// </summary>
    private string PresetName(GenerationPreset preset) => preset switch
    {
        GenerationPreset.LargeWorlds => L("Large worlds", "大型世界"),
        GenerationPreset.MoonRich => L("Moon-rich", "卫星丰富"),
        GenerationPreset.MorePlanets => L("More planets", "更多行星"),
        GenerationPreset.Mixed => L("Mixed", "混合配置"),
        _ => L("Vanilla equivalent", "原版等价")
    };

    /// <summary>
    /// Wording depends on the layout being described, which is `settings` when given and otherwise
    /// the draft. A null planetary layout selects the fixed per-system wording. `RandomizeAllSizes`
    /// selects galaxy-wide wording for Large worlds and Mixed. With no layout, the birth size label
    /// uses step 2, the smallest value `SetBirthSize` accepts.
    /// </summary>
    private string PresetDescription(GenerationPreset preset, NewGameSettings settings = null)
    {
        var layout = (settings ?? _draft).Layout.PlanetaryLayout;
        var expert = layout != null;
        var varied = layout?.RandomizeAllSizes == true;
        var size = SizeMultiplierLabel(layout?.BirthSizeSteps ?? 2);
        return preset switch
        {
            GenerationPreset.LargeWorlds when !expert => L("Raises rocky primary sizes. Your starting moon is " + size + ".", "全银河提高岩质主行星的尺寸上限。出生卫星为 " + size + "。"),
            GenerationPreset.LargeWorlds when varied => L("Favors large worlds throughout the galaxy. Your starting moon is " + size + ".", "全银河更常见大星球。出生卫星为 " + size + "。"),
            GenerationPreset.LargeWorlds => L("Favors large worlds in outer systems. Your starting moon is " + size + ".", "外围星系更常见大星球。出生卫星为 " + size + "。"),
            GenerationPreset.MoonRich when !expert => L(
                "Gives every system 13 moons to find parents with more satellites.",
                "每个星系固定生成 13 颗卫星，适合寻找带多颗卫星的父体。"),
            GenerationPreset.MoonRich => L(
                "Adds more moons and raises parent moon capacity in outer systems.",
                "外围星系有更多卫星，单个父体也可容纳更多卫星。"),
            GenerationPreset.MorePlanets when !expert => L(
                "Sets nine primary planets in every system for a denser layout.",
                "每个星系固定生成 9 颗主行星，适合偏好密集布局的开局。"),
            GenerationPreset.MorePlanets => L(
                "Increases primary planet counts in outer systems for more worlds to explore.",
                "提高外围系统的主行星数量，适合挑选天体较多的星系。"),
            GenerationPreset.Mixed when !expert => L(
                "Pairs two giants with larger primary worlds in every system.",
                "每个星系固定配置两颗巨星及更大的主行星，兼顾不同天体类型。"),
            GenerationPreset.Mixed when varied => L("Varies giant counts in outer systems and body sizes galaxy-wide for exploration.", "外围系统混合不同巨星数量，天体尺寸在全银河变化，兼顾多样性与探索。"),
            GenerationPreset.Mixed => L("Mixes giant counts and body sizes across outer systems for exploration.", "在外围系统混合不同巨星数量和天体尺寸，兼顾多样性与探索。"),
            _ => L("Keeps the stock galaxy layout for a vanilla-style start.", "全银河沿用原版天体布局，适合原版方式开局。")
        };
    }

    /// <summary>
    /// Ignored in rogue start. Any running seed hunt is cancelled before the draft can change.
    /// </summary>
    private void ApplyPreset(GenerationPreset preset)
    {
        if (_draft.VirtualAnchor) return;
        CancelHunt();
        var current = GenerationPresets.Match(_draft);
        // If confirmation is needed, the replacement runs only from the `Ask` callback. Because
        // pending layout errors also trigger this path, reapplying the already matched preset
        // still resets the draft.
        if (NeedsPresetConfirmation(current, _numberErrors, _masterNumberErrors))
        {
            Ask(
                L("Replace your edited layout and weights with ", "将当前编辑的布局和权重替换为") + Quote(PresetName(preset)) +
                L("? Your seed and system count will be kept.", "？种子和星系数量将保留。"),
                () => ReplacePreset(preset));
            return;
        }

        // With no confirmation needed, clicking the preset that already matches does nothing. This
        // keeps the current preview instead of rebuilding an identical one.
        if (current != preset)
        {
            ClearConfirmation();
            ReplacePreset(preset);
        }
    }

    /// <summary>
    /// Returns true when the draft matches no preset, when any number in `LayoutNumbers` has an
    /// error, or when any master error key starts with `OutsideMasterKeyPrefix`. For example, a
    /// draft that still matches Moon-rich but holds a layout number error needs confirmation. An
    /// error on a number outside `LayoutNumbers` does not.
    /// </summary>
    internal static bool NeedsPresetConfirmation(GenerationPreset? current, System.Collections.Generic.Dictionary<Number, string> numericErrors,
        System.Collections.Generic.Dictionary<string, string> masterErrors)
    {
        if (current == null || System.Array.Exists(LayoutNumbers, numericErrors.ContainsKey)) return true;
        foreach (var key in masterErrors.Keys)
            if (key.StartsWith(OutsideMasterKeyPrefix, System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// The error and match state are captured before `ApplyPresetInputs` changes the draft, so the
    /// method can tell whether anything visible changed.
    /// </summary>
    private void ReplacePreset(GenerationPreset preset)
    {
        var previousError = ActiveInputError();
        var wasCustom = GenerationPresets.Match(_draft) != preset;
        ApplyPresetInputs(_draft, preset, _numberText, _numberErrors, _masterNumberText, _masterNumberErrors);
        _expandedPlanetaryWeights.Clear();
        _legacyDesignDetails = null;
        // The profile selection and name are dropped, so the panel no longer presents the replaced
        // draft as that saved profile.
        _selectedProfile = null;
        _profileName = "";
        _nav.Reset();
        // A preset change or a change in the shown error schedules a preview. Otherwise the
        // preview is rebuilt at once.
        if (wasCustom || previousError != ActiveInputError()) SchedulePreview();
        else RebuildPreview(true, false);
        RenderTab();
    }

    /// <summary>
    /// The seed accepts 0–99999999 and the star count 20–80. These bounds are repeated in parsing,
    /// error text and `ChangeSeed`, so any change must touch every copy.
    /// </summary>
    private void RenderSeedAndStarFields(Transform content, string starCountLabel)
    {
        var seedLabel = L("Galaxy seed", "星系种子");
        var range = "0–" + 99999999;
        var row = SetupControls.Row(content);
        SetupControls.Size(_controls.Label(row, seedLabel, 16).rectTransform, 34, 0);
        // The raw text is stored before validation, so the field redraws with what was typed even
        // when it is rejected.
        var seed = _controls.Input(row, NumberText(Number.Seed, _draft.Seed), range, 8, value =>
        {
            _numberText[Number.Seed] = value;
            // `NumberStyles.None` rejects signs, spaces and separators. Input such as "00042"
            // parses to 42 and is stored back as "42".
            if (string.IsNullOrWhiteSpace(value) || !int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) ||
                parsed < 0 || parsed > 99999999)
                { _numberErrors[Number.Seed] = SyntaxError(L("Galaxy seed", "星系种子"), 0, 99999999, _zh); SchedulePreview(); }
            else
            {
                _draft.Seed = parsed;
                _numberText[Number.Seed] = parsed.ToString(CultureInfo.InvariantCulture);
                _numberErrors.Remove(Number.Seed);
                SchedulePreview();
            }
            // Rendering runs on both branches, so the inline error appears or clears right after
            // the edit.
            RenderTab();
        });
        TrackInputCancellation(seed);
        // In Unity's `InputField`, returning '\0' drops the character, so only digits can be
        // typed.
        seed.onValidateInput = (_, __, ch) => ch is >= '0' and <= '9' ? ch : '\0';
        // The error is read through a lambda, so each render shows the current message rather than
        // the one present when the field was built.
        InlineError(content, () => NumberError(_numberErrors, Number.Seed, seedLabel, 0, 99999999, _zh));
        SetupControls.Size((RectTransform)seed.transform, 34, 118);
        _controls.StyledButton(row, L("Random", "随机"), ChangeSeed, 78, 34);
        // The slider callback always gets an in-range integer. It overwrites the raw text and
        // clears the error without parsing.
        _controls.SliderStepperRow(content, starCountLabel + " (" + 20 + "–" + 80 + ")", 20, 80, _draft.StarCount, NumberText(Number.Stars, _draft.StarCount),
            value => { _draft.StarCount = value; _numberText[Number.Stars] = value.ToString(CultureInfo.InvariantCulture); ClearInputError(Number.Stars); SchedulePreview(); RenderTab(); },
            value =>
            {
                _numberText[Number.Stars] = value;
                // Typed star counts go through `NumberEditor.Parse` with the same 20–80 bounds. On
                // failure the draft keeps its last valid count and the last preview is dropped, so
                // the game cannot start from it.
                if (NumberEditor.Parse(value, 20, 80, out var parsed))
                {
                    _draft.StarCount = parsed;
                    ClearInputError(Number.Stars);
                    SchedulePreview();
                }
                else { _numberErrors[Number.Stars] = SyntaxError(L("Stars in galaxy", "星系中恒星"), 20, 80, _zh); SchedulePreview(); }
                RenderTab();
            }, null, null, null, out _, out var starInput);
        TrackInputCancellation(starInput);
        InlineError(content, () => NumberError(_numberErrors, Number.Stars, L("Stars in galaxy", "星系中恒星"), 20, 80, _zh));
        RenderAstrophysicalRules(content);
        RenderBirthSize(content);
        // The seed hunter is hidden in rogue start, matching the other controls that rogue start
        // disables.
        if (!_draft.VirtualAnchor) RenderSeedHunter(content);
    }

    /// <summary>
    /// A draft with a planetary layout gets the natural-layout explanation and editor, then
    /// returns. Otherwise the fixed per-system count and size cards are shown.
    /// </summary>
    private void RenderExpandedSettings(Transform content)
    {
        var layout = _draft.Layout;
        if (layout.PlanetaryLayout != null)
        {
            var card = _controls.Card(content, "Natural layout scope", L("Editing scope", "布局作用范围"), null, 12, 10, 8);
            Paragraph(card, L(
                "Counts and moon placement apply to outer systems. Use Master to edit the starting system.",
                "数量和卫星分配只作用于外围星系。大师模式可编辑出生系。"));
            var birthLabel = SizeMultiplierLabel(layout.PlanetaryLayout.BirthSizeSteps);
            // Checks `OrderParentSizes` before `RandomizeAllSizes`. When neither is set, the
            // layout is described as an earlier one whose sizes affect outer systems only.
            Paragraph(card, layout.PlanetaryLayout.OrderParentSizes
                ? L("Rocky and giant size weights apply galaxy-wide. Larger rocky draws take primary slots first. Your starting moon is " + birthLabel + ".", "岩质天体和巨星的尺寸权重适用于全银河。较大的岩质天体优先占用主行星位置。出生卫星为 " + birthLabel + "。")
                : layout.PlanetaryLayout.RandomizeAllSizes
                    ? L("Rocky and giant size weights apply galaxy-wide. Your starting moon is " + birthLabel + ".", "岩质天体和巨星的尺寸权重适用于全银河。出生卫星为 " + birthLabel + "。")
                    : L("Size choices in this earlier natural layout apply to outer systems only.", "此早期自然布局的尺寸选项只作用于外围星系。"));
            RenderPlanetaryLayout(content, layout.PlanetaryLayout, false);
            return;
        }

        var body = _controls.Card(content, "P2 body counts", L("Body counts", "天体数量"), null, 12, 10, 8);
        Paragraph(body, L("Fixed per system, including the starting system. The total includes primaries, giants and moons.", "每个星系固定数量，包含出生系。总数包括岩质主行星、巨星和卫星。"));
        NumberField(body, Number.Bodies, L("Total bodies per system", "每系总天体数"), 10, 18, () => layout.BodiesPerSystem, value => layout.BodiesPerSystem = value);
        NumberField(body, Number.Moons, L("Moons per system", "每系卫星数"), 1, 16, () => layout.MoonsPerSystem, value => layout.MoonsPerSystem = value);
        // In Expert mode the giant count and parent moon limit are shown read-only. Other modes
        // can edit them within 1–2 and 1–3.
        if (_draft.Mode == GenerationMode.Expert)
        {
            Paragraph(body, L(
                $"Giants per system: {layout.GasGiantsPerSystem} · Moons per parent limit: {layout.MaxMoonsPerParent}",
                $"每系巨星 {layout.GasGiantsPerSystem} 颗 · 单个父体卫星上限 {layout.MaxMoonsPerParent} 颗"));
        }
        else
        {
            NumberField(body, Number.GasGiants, L("Gas / ice giants per system", "每系气态／冰巨星数"), 1, 2, () => layout.GasGiantsPerSystem, value => layout.GasGiantsPerSystem = value);
            NumberField(body, Number.ParentLimit, L("Moons per parent limit", "单个父体卫星上限"), 1, 3, () => layout.MaxMoonsPerParent, value => layout.MaxMoonsPerParent = value);
        }
        var sizes = _controls.Card(content, "P2 size choices", L("Body sizes", "天体尺寸"), null, 12, 10, 8);
        // A null `AstrophysicalRules` counts as false. The value is passed as `varied`, which
        // changes the rocky title to a maximum size.
        RenderLayoutSizeChoices(sizes, layout, RenderTab, _draft.AstrophysicalRules ?? false);
    }

    /// <summary>
    /// `Next(100000000)` yields 0–99999999, matching the seed range. A repeat of the current seed
    /// is bumped by one modulo the range, so 99999999 wraps to 0 and the seed always changes.
    /// </summary>
    private void ChangeSeed()
    {
        var next = _random.Next(100000000);
        if (next == _draft.Seed) next = (next + 1) % 100000000;
        _draft.Seed = next;
        // Removing the raw text lets `NumberText` fall back to the new numeric seed.
        _numberText.Remove(Number.Seed);
        _numberErrors.Remove(Number.Seed);
        SchedulePreview(); RenderTab();
    }

    /// <summary>
    /// Stored raw text wins over the value, so invalid or partial input stays in the field across
    /// renders.
    /// </summary>
    private string NumberText(Number number, int value) =>
        _numberText.TryGetValue(number, out var text) ? text : value.ToString(CultureInfo.InvariantCulture);

    private void NumberField(Transform parent, Number number, string label, int min, int max,
        System.Func<int> get, System.Action<int> set)
    {
        // Produces a range label such as "10–18", using invariant digits.
        var rangeLabel = min.ToString(CultureInfo.InvariantCulture) + "–" + max.ToString(CultureInfo.InvariantCulture);
        _controls.StepperRow(parent, label, rangeLabel, NumberText(number, get()), 12, 86,
            value => EditNumber(number, label, min, max, value, get, set),
            null,
            () => StepNumber(number, label, min, max, -1, get, set),
            () => StepNumber(number, label, min, max, 1, get, set), min < max, min < max,
            out var input, null, null);
        TrackInputCancellation(input);
        InlineError(parent, () => NumberError(_numberErrors, number, label, min, max, _zh));
    }

    /// <summary>
    /// Steps from the committed value, not from the typed text, clamped to min and max, and
    /// commits it as if typed; the tab is drawn again so the field shows the new value.
    /// </summary>
    private void StepNumber(Number number, string label, int min, int max, int delta,
        System.Func<int> get, System.Action<int> set)
    {
        EditNumber(number, label, min, max, System.Math.Max(min, System.Math.Min(max, get() + delta)).ToString(CultureInfo.InvariantCulture), get, set);
        RenderTab();
    }

    /// <summary>
    /// The message for a number with a recorded error, in the current language; null without one.
    /// </summary>
    private static string NumberError(System.Collections.Generic.Dictionary<Number, string> errors, Number number,
        string label, int min, int max, bool zh) =>
        errors.ContainsKey(number) ? SyntaxError(label, min, max, zh) : null;

    private void ClearInputError(Number number) => _numberErrors.Remove(number);

    /// <summary>
    /// Whole numbers typed as digits only (`NumberStyles.None`) within min and max.
    /// </summary>
    private static class NumberEditor
    {
        internal static bool Parse(string text, int min, int max, out int value) =>
            int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value) && value >= min && value <= max;
    }

    /// <summary>
    /// Typed text is parsed with `NumberStyles.None` and checked against min and max. Out-of-range
    /// or malformed text only records an error and leaves the draft unchanged.
    /// </summary>
    private void EditNumber(Number number, string label, int min, int max, string text,
        System.Func<int> get, System.Action<int> set)
    {
        _numberText[number] = text;
        var previousError = ActiveInputError();
        var changed = false;
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value >= min && value <= max)
        {
            // `changed` is taken before the commit, so it compares the old value with the new one.
            changed = get() != value;
            CommitLayoutNumberEdit(number, value, set, _ordinaryLayoutBeforeVaried == null,
                _numberErrors, _masterNumberText, _masterNumberErrors);
        }
        else _numberErrors[number] = SyntaxError(label, min, max, _zh);
        RefreshNumericPreview(previousError, changed);
    }

    /// <summary>
    /// Returns null when there is no master configuration, when its star list is empty, or when the
    /// first star lacks a layout.
    /// </summary>
    private static PlanetaryLayout MasterBirthLayout(NewGameSettings draft) =>
        draft.Master?.Stars is { Length: > 0 } stars ? stars[0]?.Layout?.PlanetaryLayout : null;
    private static PlanetaryLayout BirthLayout(NewGameSettings draft) =>
        draft.Mode == GenerationMode.Master ? MasterBirthLayout(draft) : draft.Layout?.PlanetaryLayout;

    /// <summary>
    /// Returns null in rogue start, and when the draft is neither expanded nor in Master mode. This
    /// hides the birth-size controls and makes `SetBirthSize` refuse.
    /// </summary>
    internal static PlanetaryLayout ActiveBirthLayout(NewGameSettings draft) =>
        !draft.VirtualAnchor && (draft.Expanded || draft.Mode == GenerationMode.Master) ? BirthLayout(draft) : null;

    /// <summary>
    /// Returns false without writing when there is no active layout, when it is a legacy layout
    /// without birth size, or when `steps` is outside 2–10. Otherwise it writes both layouts that
    /// use birth size. `changed` is computed first: with the active layout at 4, the other at 6 and
    /// steps 4, it is true because the other layout moves.
    /// </summary>
    internal static bool SetBirthSize(NewGameSettings draft, int steps)
    {
        var layout = ActiveBirthLayout(draft);
        if (layout?.UsesBirthSize != true || steps is < 2 or > 10) return false;
        var otherLayout = draft.Mode == GenerationMode.Master ? draft.Layout?.PlanetaryLayout : MasterBirthLayout(draft);
        var changed = layout.BirthSizeSteps != steps || otherLayout?.UsesBirthSize == true && otherLayout.BirthSizeSteps != steps;
        layout.BirthSizeSteps = steps;
        if (otherLayout?.UsesBirthSize == true) otherLayout.BirthSizeSteps = steps;
        return changed;
    }

    /// <summary>
    /// A refused or unchanged size leaves the preview alone; the tab is drawn again either way.
    /// </summary>
    private void ChangeBirthSize(int steps)
    {
        if (SetBirthSize(_draft, steps)) SchedulePreview();
        RenderTab();
    }

    /// <summary>
    /// `N0` formats the rocky radius as whole metres with comma grouping.
    /// </summary>
    private static string BirthSizeValue(int steps) =>
        SizeMultiplierLabel(steps) + " · " + SizeChoices.EffectiveRadius(PlanetSizeCategory.Rocky, steps).ToString("N0", CultureInfo.InvariantCulture) + " m";

    private void RenderBirthSize(Transform parent)
    {
        // The hint is reset each render, so a hint from an earlier render is never refreshed once
        // steps fall below 9.
        _birthGiantHint = null;
        var layout = ActiveBirthLayout(_draft);
        if (layout == null) return;
        if (!layout.UsesBirthSize) { _controls.Label(parent, L("Birth world size · 1× (legacy layout)", "出生行星尺寸 · 1×（旧版布局配置）"), 14, DspTheme.Muted); return; }
        var steps = layout.BirthSizeSteps;
        var row = SetupControls.Row(parent);
        row.gameObject.name = "Birth world size";
        SetupControls.Size(row, 28, 0);
        row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
        SetupControls.Size(_controls.Label(row, L("Birth world size", "出生行星尺寸"), 16).rectTransform, 28, 0);
        // Minus is enabled only above 2 and plus only below 10, matching the range `SetBirthSize`
        // accepts.
        _controls.StyledButton(row, "−", () => Step(-1), 30, 28).interactable = steps > 2;
        DspTheme.SizeBadgeColors(SizeChoices.Multiplier(steps), out var fillColor, out var borderColor, out var textColor);
        _controls.Badge(row, BirthSizeValue(steps), fillColor, borderColor, textColor, 24, 110);
        _controls.StyledButton(row, "+", () => Step(1), 30, 28).interactable = steps < 10;
        var choices = SetupControls.Row(parent);
        choices.gameObject.name = "Birth size choices"; SetupControls.Size(choices, 26, 0);
        foreach (var choice in new[]{2,4,6,8,10}) _controls.StyledButton(choices, SizeMultiplierLabel(choice), () => ChangeBirthSize(choice), 0, 26, false, steps == choice);
        // The giant-floor hint is shown only for birth steps 9 and 10.
        if (steps >= 9) { _birthGiantHint = _controls.Label(parent, "", 14); RefreshBirthGiantHint(layout); }

        // Captures `steps` from this render. This stays correct because each change renders the
        // tab again with the new value.
        void Step(int delta)
        {
            ChangeBirthSize(steps + delta);
        }
    }

    /// <summary>
    /// Scans the giant steps between Minimum and Maximum that `Allows` accepts. It returns true
    /// when any giant radius is at least the rocky radius for the birth step. If Minimum exceeds
    /// Maximum, the loop never runs and the result is false.
    /// </summary>
    internal static bool CanFloorBirthGiant(PlanetaryLayout layout)
    {
        var rocky = SizeChoices.EffectiveRadius(PlanetSizeCategory.Rocky, layout.BirthSizeSteps);
        for (var step = layout.GiantSizes.Minimum; step <= layout.GiantSizes.Maximum; step++)
            if (layout.GiantSizes.Allows(step) && SizeChoices.EffectiveRadius(PlanetSizeCategory.GasGiant, step) >= rocky) return true;
        return false;
    }

    private void RefreshBirthGiantHint(PlanetaryLayout layout)
    {
        var canFloor = CanFloorBirthGiant(layout);
        // The colour follows the text: muted when the starting giant can be floored, amber when it
        // stays at its base size.
        _birthGiantHint.color = canFloor ? DspTheme.Muted : DspTheme.Amber;
        _birthGiantHint.text = canFloor
            ? L("Starting giant auto-floors to ≥1.5× (1,200 m).", "出生母巨星将自动不小于 1.5×（1,200 m）")
            : L("Giants are locked to 1× (800 m); starting giant stays 1×.", "当前巨星锁定 1×（800 m），将保留 1× 母巨星");
    }

    private void RenderLayoutSizeChoices(Transform content, P2Profile layout,
        System.Action redraw, bool varied = false)
    {
        var rockyTitle = varied ? L("Rocky primary maximum size", "岩质主行星最大尺寸") : L("Rocky primary size", "岩质主行星尺寸");
        RenderSizeChoices(content, rockyTitle, layout.TerrestrialSizeSteps,
            PlanetSizeCategory.Rocky, value => layout.TerrestrialSizeSteps = value, redraw);
        RenderSizeChoices(content, L("Gas / ice giant size", "气态／冰巨星尺寸"), layout.GiantSizeSteps,
            PlanetSizeCategory.GasGiant, value => layout.GiantSizeSteps = value, redraw);
    }

    /// <summary>
    /// Buttons start a new row at indexes 0 and 5, so at most five share the first row. Clicking
    /// the current selection does nothing; any other choice sets the value, schedules a preview and
    /// redraws.
    /// </summary>
    private void RenderSizeChoices(Transform content, string title, int selected,
        PlanetSizeCategory category, System.Action<int> set, System.Action redraw)
    {
        var helper = "  ·  " + L("radius ", "半径 ") + RadiusText(category, selected) + " m";
        Heading(content, title + "  ·  " + SizeMultiplierLabel(selected) + helper);
        RectTransform row = null;
        var supported = SizeChoices.SupportedHalfSteps;
        for (var i = 0; i < supported.Length; i++)
        {
            if (i == 0 || i == 5) row = SetupControls.Row(content);
            var step = supported[i];
            var label = SizeMultiplierLabel(step);
            _controls.StyledButton(row, label, () =>
            {
                if (selected == step) return;
                set(step); SchedulePreview(); redraw();
            }, 0, 32, false, selected == step);
        }
    }

    /// <summary>
    /// The "0.#" format keeps at most one decimal and drops a trailing zero, so 1.5 gives "1.5×"
    /// and 2.0 gives "2×".
    /// </summary>
    private static string SizeMultiplierLabel(int step) => SizeChoices.Multiplier(step).ToString("0.#", CultureInfo.InvariantCulture) + "×";

    private static string RadiusText(PlanetSizeCategory category, int step) =>
        SizeChoices.EffectiveRadius(category, step).ToString("0.##", CultureInfo.InvariantCulture);

    private string BodySizeLabel(PlanetSizeCategory category, bool isMoon) => category switch
    {
        PlanetSizeCategory.GasGiant => L("Gas giant", "气态巨星"),
        PlanetSizeCategory.IceGiant => L("Ice giant", "冰巨星"),
        PlanetSizeCategory.Rocky when !isMoon => L("Rocky primary", "岩质主行星"),
        PlanetSizeCategory.Rocky => L("Rocky moon", "岩质卫星"),
        _ => L("Unclassified body", "未分类天体")
    };

    /// <summary>
    /// A new heading starts whenever category or moon flag changes, so the counters are expected to
    /// arrive grouped. Ungrouped input would repeat headings. Up to four badges share a row, and
    /// the column count resets with each heading.
    /// </summary>
    private void RenderCategorySizes(Transform content, GalaxyPreview preview)
    {
        var card = _controls.Card(content, "Galaxy size distribution card", L("Actual sizes by category", "实际天体尺寸分布"), null, 12, 10, 8);
        PlanetSizeCategory? section = null; var sectionMoon = false; RectTransform row = null; var column = 0;
        foreach (var counter in preview.CategorySizes)
        {
            if (counter.Category != section || counter.IsMoon != sectionMoon)
            {
                section = counter.Category; sectionMoon = counter.IsMoon; column = 0;
                _controls.Label(card, BodySizeLabel(counter.Category, counter.IsMoon), 14, DspTheme.Muted);
            }
            // Tracing `column`: values 0 and 4 open a new row, while 1, 2 and 3 add to the current
            // one.
            if (column++ % 4 == 0) { row = SetupControls.Row(card); SetupControls.Size(row, 22); }
            var hasRadius = OrbitPreview.HasValidRadius(counter.Radius);
            // The multiplier is the radius divided by the step-2 radius of the same category. An
            // unknown category or an invalid radius yields no multiplier, and the badge shows the
            // raw radius or "Unknown".
            var multiplier = hasRadius && counter.Category != PlanetSizeCategory.Unknown
                ? counter.Radius / SizeChoices.EffectiveRadius(counter.Category, 2)
                : (double?)null;
            var size = multiplier.HasValue ? PreviewHighlights.FormatMultiplier(multiplier, counter.Radius)
                : hasRadius ? L("R ", "半径 ") + counter.Radius.ToString("0.##", CultureInfo.InvariantCulture) : L("Unknown", "尺寸未知");
            DspTheme.SizeBadgeColors(multiplier, out var fillColor, out var borderColor, out var textColor);
            _controls.Badge(row, size + " · " + counter.Count.ToString(), fillColor, borderColor, textColor, 22);
        }
        // `section` stays null only when there are no counters, so an empty preview gets a message
        // instead of an empty card.
        if (section == null) Paragraph(card, L("No bodies in this preview.", "此预览没有天体。"));
    }

    /// <summary>
    /// The distribution text comes entirely from `FormatRockySizeDistribution`, in the current
    /// language.
    /// </summary>
    private void RenderRockySizeDistribution(Transform content, SystemPreview system)
    {
        var card = _controls.Card(content, "System rocky size distribution card", null, null, 12, 7, 8);
        Paragraph(card, FormatRockySizeDistribution(system, _zh), DspTheme.Muted);
    }
}
