/*
 * Runs a seed hunt and renders the mode-specific settings cards for the galaxy setup panel.
 * RebuildHunter builds a drawer of criteria choices. Each choice routes through EditHunt, which
 * cancels any running hunt, applies the change and rebuilds the drawer. StartHunt freezes the
 * draft into _huntTemplate and starts _hunt. TickHunt then spends about 12 ms per call in
 * ScanHuntFrame and either refreshes progress or calls FinishHunt. On a match, FinishHunt writes
 * the seed into the draft through BeginMatchedPreview and queues an immediate preview; otherwise
 * it posts a notice. The Settings region picks a layout by mode: legacy profile prompt, presets,
 * seed and scale, then advanced or expanded sections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using TitanWorlds.Configuration;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using TitanWorlds.Preview;
using TitanWorlds.Validation;
using UnityEngine;
using UnityEngine.UI;
using Button = UnityEngine.UI.Button;
using Object = UnityEngine.Object;
using Text = UnityEngine.UI.Text;

namespace TitanWorlds.UI;

internal sealed partial class GalaxySetupPanel
{
    // --- Seed hunt (UI) -------------------------------------------------

    /// <summary>Rebuilds the collapsible drawer.</summary>
    private void RebuildHunter()
    {
        // The drawer may not be built yet; there is nothing to rebuild into.
        if (_hunterDrawer == null) return;
        ClearChildren(_hunterDrawer);
        // Captured after clearing; HuntChoices wraps buttons against this width, and falls back to
        // the viewport width while it is still 100 or less (not yet laid out).
        _huntWrapWidth = Mathf.FloorToInt(_hunterDrawer.rect.width);
        // Drop references to widgets just destroyed; they are reassigned below only when shown,
        // and UpdateHuntProgress null-checks the label.
        _huntActionButton = null;
        _huntStatusLabel = null;
        // Rare reserve only counts with astrophysical rules on and an expanded or Master draft;
        // otherwise the flag is cleared so a hidden toggle cannot keep filtering. This matches the
        // condition that shows the toggle further down.
        bool reserveEffective = _draft.AstrophysicalRules == true
                                && (_draft.Expanded || _draft.Mode == GenerationMode.Master);
        if (!reserveEffective) _huntCriteria.RequireRareReserve = false;
        // Multiplicity applies only in Master mode; coming off Master must not
        // leave an invisible, still-active multi-star filter behind.
        if (_draft.Mode != GenerationMode.Master && IsMultiplicity(_huntCriteria.StarFeature))
            _huntCriteria.StarFeature = SeedHuntStarFilter.Any;

        RectTransform controls = HuntRow();
        // The header toggles expansion and rebuilds; the arrow and highlight reflect the current
        // state.
        _controls.StyledButton(controls, (_hunterExpanded ? "▾ " : "▸ ") + L("Seed hunter", "条件刷种"),
            () => { _hunterExpanded = !_hunterExpanded; RebuildHunter(); }, 124f, 28f, false, _hunterExpanded);
        // While running, a progress label sits in the header row so it stays visible even with the
        // drawer collapsed; UpdateHuntProgress fills it at once.
        if (_hunt.IsRunning)
        {
            _huntStatusLabel = _controls.Label(controls, "", 14, DspTheme.Cyan);
            _huntStatusLabel.resizeTextForBestFit = true;
            _huntStatusLabel.resizeTextMinSize = 11;
            _huntStatusLabel.resizeTextMaxSize = 14;
            SetupControls.Size(_huntStatusLabel.rectTransform, 28f);
            UpdateHuntProgress();
        }
        // Collapsed: only the header row is built.
        if (!_hunterExpanded) return;

        // Shared label for every "no filter" choice below.
        string Any = L("Any", "不限");
        HuntChoices(L("Scope", "作用范围"), _huntCriteria.Scope, value => _huntCriteria.Scope = value,
            (SeedHuntScope.Galaxy, L("Galaxy", "全银河")),
            (SeedHuntScope.BirthSystem, L("Starting system", "出生星系")));

        // Rocky size threshold in half steps (0 = any, 3 = 1.5×, 4 = 2×…).
        HuntChoices(L("Rocky size ≥", "岩质尺寸 ≥"), _huntCriteria.MinRockyHalfSteps ?? 0, value =>
        {
            // 0 is stored as null, meaning no size filter. For example, picking "2×" stores 4;
            // going back to Any stores null and resets the count to 1, so no hidden count
            // survives.
            _huntCriteria.MinRockyHalfSteps = value == 0 ? null : value;
            if (value == 0) _huntCriteria.MinRockyCount = 1;
        }, (0, Any), (3, "1.5×"), (4, "2×"), (5, "2.5×"), (6, "3×"), (7, "3.5×"), (8, "4×"), (9, "4.5×"), (10, "5×"));
        RectTransform countRow = null;
        // The count row exists only with a size threshold; otherwise countRow stays null and the
        // exclusion toggle gets its own row.
        if (_huntCriteria.MinRockyHalfSteps.HasValue)
        {
            countRow = HuntRow();
            HuntCaption(countRow, L("Count ≥", "数量 ≥"));
            // Minus is disabled at 1 and plus at 20, so these buttons keep the count within 1..20;
            // both go through EditHunt, so a running hunt is cancelled first.
            _controls.StyledButton(countRow, "−", () => EditHunt(() => _huntCriteria.MinRockyCount--), 28f, 26f, false, false).interactable =
                _huntCriteria.MinRockyCount > 1;
            HuntCaption(countRow, _huntCriteria.MinRockyCount.ToString(CultureInfo.InvariantCulture));
            _controls.StyledButton(countRow, "+", () => EditHunt(() => _huntCriteria.MinRockyCount++), 28f, 26f, false, false).interactable =
                _huntCriteria.MinRockyCount < 20;
        }
        // The exclusion shares the count row when there is one.
        if (_huntCriteria.SelectBody)
            HuntToggle(countRow ?? HuntRow(), L("Exclude birth", "排除出生星"),
                _huntCriteria.ExcludeBirthBody, () => _huntCriteria.ExcludeBirthBody = !_huntCriteria.ExcludeBirthBody);

        // As with rocky size, 0 maps to null (no moon minimum).
        HuntChoices(L("Direct moons ≥", "直属卫星 ≥"), _huntCriteria.MinDirectMoons ?? 0, value =>
            _huntCriteria.MinDirectMoons = value == 0 ? null : value,
            (0, Any), (2, "2"), (3, "3"), (4, "4"), (6, "6"));

        HuntChoices(L("Theme", "主题"), _huntCriteria.Theme, value => _huntCriteria.Theme = value,
            (SeedHuntThemeFilter.Any, Any), (SeedHuntThemeFilter.Ocean, L("Ocean", "海洋")), (SeedHuntThemeFilter.Lava, L("Lava", "熔岩")),
            (SeedHuntThemeFilter.SulfuricAcid, L("Acid", "硫酸")), (SeedHuntThemeFilter.Ice, L("Ice", "冰原")),
            (SeedHuntThemeFilter.Desert, L("Desert", "荒漠")), (SeedHuntThemeFilter.Barren, L("Barren", "贫瘠")));
        HuntChoices(L("Singularity", "特殊属性"), _huntCriteria.Singularity, value => _huntCriteria.Singularity = value,
            (SeedHuntSingularityFilter.Any, Any), (SeedHuntSingularityFilter.TidalLocked1To1, L("1:1 tidal", "1:1 潮汐")),
            (SeedHuntSingularityFilter.AnyTidalLocked, L("Any tidal", "任意潮汐")),
            (SeedHuntSingularityFilter.LaySide, L("Sideways", "横躺自转")),
            (SeedHuntSingularityFilter.ReverseRotation, L("Retrograde", "逆向自转")));
        // Multiplicity only makes sense for Master, which actually generates
        // companion stars; basic/expert always produce one star, so offering
        // these there would just hunt to nothing.
        List<(SeedHuntStarFilter, string)> stars = new() { (SeedHuntStarFilter.Any, Any) };
        // Paired with the reset at the top, which clears a multiplicity filter whenever the mode
        // is not Master.
        if (_draft.Mode == GenerationMode.Master)
        {
            stars.Add((SeedHuntStarFilter.MultiStar2Plus, L("2+ stars", "多星 2+")));
            stars.Add((SeedHuntStarFilter.MultiStar3Plus, L("3+ stars", "多星 3+")));
            stars.Add((SeedHuntStarFilter.MultiStar4, L("4 stars", "四星")));
        }
        // Single-star features are offered in every mode.
        stars.Add((SeedHuntStarFilter.BlackHole, L("Black hole", "黑洞")));
        stars.Add((SeedHuntStarFilter.NeutronStar, L("Neutron star", "中子星")));
        stars.Add((SeedHuntStarFilter.WhiteDwarf, L("White dwarf", "白矮星")));
        stars.Add((SeedHuntStarFilter.BlueGiant, L("Blue giant", "蓝巨星")));
        stars.Add((SeedHuntStarFilter.RedGiant, L("Red giant", "红巨星")));
        stars.Add((SeedHuntStarFilter.OType, L("O-type", "O 型星")));
        HuntChoices(L("Star", "恒星特征"), _huntCriteria.StarFeature,
            value => _huntCriteria.StarFeature = value, stars.ToArray());
        // Shown only when the reserve criterion is effective, consistent with the clearing at the
        // top.
        if (reserveEffective)
            HuntToggle(HuntRow(), L("Rare reserve", "必出稀矿"),
                _huntCriteria.RequireRareReserve, () => _huntCriteria.RequireRareReserve = !_huntCriteria.RequireRareReserve);

        // Caps how many seeds one hunt scans before it ends unmatched.
        HuntChoices(L("Max seeds", "扫描上限"), _huntCriteria.MaxAttempts, value => _huntCriteria.MaxAttempts = value,
            (50, "50"), (200, "200"), (500, "500"), (1000, "1000"));

        RectTransform actions = HuntRow();
        // While running, the action is Stop; otherwise Hunt, enabled per CanHunt at build time.
        if (_hunt.IsRunning)
            _controls.StyledButton(actions, L("Stop", "停止刷种"), () => CancelHunt(), 0f, 30f, true, false, DspTheme.Amber);
        else
        {
            _huntActionButton = _controls.StyledButton(actions, L("Hunt seed", "开始刷种"), StartHunt, 0f, 30f, true, false);
            _huntActionButton.interactable = CanHunt;
        }
        // Replaces all criteria with defaults; through EditHunt this also stops a running hunt.
        _controls.StyledButton(actions, L("Reset", "重置条件"), () => EditHunt(() => _huntCriteria = new SeedHuntCriteria()), 0f, 30f, false, false);
    }

    /// <summary>
    /// True only for the three multi-star filters, which are allowed in Master mode alone.
    /// </summary>
    private static bool IsMultiplicity(SeedHuntStarFilter feature)
        => feature is SeedHuntStarFilter.MultiStar2Plus or SeedHuntStarFilter.MultiStar3Plus or SeedHuntStarFilter.MultiStar4;

    private RectTransform HuntRow()
    {
        RectTransform row = SetupControls.Row(_hunterDrawer);
        // HuntChoices assumes this 4 px spacing when it adds up button widths.
        row.GetComponent<HorizontalLayoutGroup>().spacing = 4f;
        SetupControls.Size(row, 28f);
        return row;
    }

    /// <summary>
    /// Fit-to-content caption at a fixed 15 px text size; returns its width.
    /// </summary>
    private float HuntCaption(Transform row, string text)
    {
        Text caption = _controls.Label(row, text, 15, DspTheme.Muted);
        // Preferred text width rounded up plus 4 px padding, e.g. 37.2 becomes 42.
        float width = Mathf.Ceil(caption.preferredWidth) + 4f;
        SetupControls.Size(caption.rectTransform, 26f, width);
        return width;
    }

    private void HuntChoices<T>(string caption, T selected, Action<T> select, params (T Value, string Label)[] choices)
    {
        RectTransform row = HuntRow();
        float rowCaptionWidth = HuntCaption(row, caption);
        // Wrap limit: the drawer width once laid out, else the viewport width minus 24 but never
        // below 386.
        float available = _huntWrapWidth > 100
            ? _huntWrapWidth
            : Mathf.Max(386f, _leftScroll.viewport.rect.width - 24f);
        foreach ((T value, string label) in choices)
        {
            // Highlighted when it equals the current value; the click applies the value via
            // EditHunt, which cancels and rebuilds.
            Button button = _controls.StyledButton(row, label, () => EditHunt(() => select(value)), 0f, 26f, false,
                EqualityComparer<T>.Default.Equals(selected, value));
            // At least 32 px, else text width plus 17 px padding; e.g. text of 40 px gives 57.
            float width = Mathf.Max(32f, Mathf.Ceil(button.GetComponentInChildren<Text>().preferredWidth) + 17f);
            // rowCaptionWidth tracks used width including the caption. With 386 available, 350
            // used and a 40 px button, 350+4+40=394 overflows, so the button moves to a new
            // caption-less row that then holds 44.
            if (rowCaptionWidth + 4f + width > available)
            { row = HuntRow(); button.transform.SetParent(row, false); rowCaptionWidth = 0f; }
            SetupControls.Size((RectTransform)button.transform, 26f, width);
            rowCaptionWidth += 4f + width;
        }
    }

    /// <summary>
    /// The check mark shows the state in the label; the toggle goes through EditHunt.
    /// </summary>
    private void HuntToggle(Transform row, string label, bool selected, Action toggle)
        => _controls.StyledButton(row, (selected ? "✓ " : "") + label, () => EditHunt(toggle), 0f, 26f, false, selected);

    /// <summary>Cancels a running hunt, applies the edit and rebuilds the
    /// drawer in place.</summary>
    private void EditHunt(Action edit)
    {
        // Cancelling first means a hunt never keeps scanning against criteria that changed under
        // it; the rebuild then shows the new values.
        CancelHunt();
        edit();
        RebuildHunter();
    }

    private void StartHunt()
    {
        // Ignores repeat clicks and blocked states.
        if (_hunt.IsRunning || !CanHunt) return;
        // Freezing validates the draft; on failure the hunt does not start and the reason is
        // shown. The template seed is where the scan begins.
        try { _huntTemplate = _draft.Freeze(); }
        catch (TitanWorldsGenerationException error) { SetNotice(FriendlyValidation(error.Reason), true); return; }
        _hunt.Start(_huntTemplate.Seed, _huntCriteria);
        // The timer feeds the speed readout and the elapsed time logged at the end.
        _huntTime.Restart();
        SetNotice(null, false);
        RenderStatus();
        RebuildHunter();
    }

    /// <summary>
    /// Scans one frame's budget of seeds, then updates the progress or
    /// finishes the hunt.
    /// </summary>
    private void TickHunt()
    {
        try
        {
            // Budget of 12 ms in Stopwatch ticks: Frequency is ticks per second, so with
            // 10,000,000 it is 120,000 ticks.
            ScanHuntFrame(_hunt, _huntTemplate, _probe, Stopwatch.Frequency * 12 / 1000);
        }
        catch (Exception error)
        {
            // An unexpected game error must not leave the session queued (or
            // _huntTemplate stale): stop so the button returns and another
            // start is possible.
            TitanWorldsPlugin.SafeLogWarning("TW_SEED_HUNT_PROBE_ERROR " + error);
            // Cancelling runs FinishHunt, which clears _huntTemplate and restores the Hunt button.
            CancelHunt();
            SetNotice(L("Seed hunt interrupted by a generation error.", "生成遇到错误，已停止刷种。"), true);
            return;
        }
        // The session stops itself on a match or at its scan limit; either way FinishHunt reports
        // it.
        if (_hunt.IsRunning) UpdateHuntProgress(); else FinishHunt();
    }

    /// <summary>
    /// Probes queued seeds within the given tick budget, committing each outcome
    /// immediately: an exception is a recorded generation failure (skipped),
    /// never an abort of the session, which keeps scanning.
    /// </summary>
    internal static void ScanHuntFrame(SeedHuntSession hunt, FrozenNewGameSettings template,
        Func<FrozenNewGameSettings, GalaxySnapshot> probe, long budgetTicks)
    {
        // The outcome is recorded before the budget check, so each call scans at least one queued
        // seed even with a zero budget.
        long started = Stopwatch.GetTimestamp();
        while (hunt.TryDequeueNextSeed(out int seed))
        {
            GalaxyPreview map = null;
            try
            {
                GalaxySnapshot galaxy = probe(template.WithSeed(seed));
                // A null snapshot or a Master start block leaves map null, so the seed is recorded
                // as a failure just like a generation exception. Other exception types propagate
                // to the caller.
                if (galaxy != null && galaxy.MasterStartBlockReason is null) map = GalaxyPreview.FromSnapshot(galaxy);
            }
            catch (TitanWorldsGenerationException) { /* counted as a skipped failure below */ }
            hunt.RecordOutcome(seed, map, map is null);
            // Stop as soon as the session ends (match or limit) rather than dequeue further.
            if (!hunt.IsRunning) break;
            if (Stopwatch.GetTimestamp() - started >= budgetTicks) break;
        }
    }

    private void UpdateHuntProgress()
    {
        // Seeds per second with a 1 ms floor so the first update cannot divide by zero; 240 seeds
        // in 2 s shows "~120/s".
        double speed = _hunt.Attempts / Math.Max(0.001, _huntTime.Elapsed.TotalSeconds);
        string text = L($"Scanning {_hunt.Attempts} / {_hunt.MaxAttempts} (~{speed:0}/s)…",
            $"正在扫描 {_hunt.Attempts} / {_hunt.MaxAttempts}（约 {speed:0} 种子/秒）…");
        _status.text = text;
        _status.color = DspTheme.Cyan;
        // Only the small drawer label re-lays out per seed; rebuilding the whole
        // drawer here would reset the left Scroll View every frame.
        if (_huntStatusLabel != null) _huntStatusLabel.text = text;
    }

    /// <summary>
    /// Returns whether a hunt was actually stopped; idle calls do nothing, so EditHunt can call it
    /// unconditionally.
    /// </summary>
    private bool CancelHunt()
    {
        if (!_hunt.IsRunning) return false;
        _hunt.Cancel();
        FinishHunt();
        return true;
    }

    private void FinishHunt()
    {
        _huntTime.Stop();
        // A match takes precedence over cancellation, which takes precedence over exhaustion.
        string status = _hunt.Matched ? "matched" : _hunt.Cancelled ? "cancelled" : "exhausted";
        // Logs the matched seed, or the start seed otherwise, which is why _huntTemplate is
        // cleared only after this.
        TitanWorldsPlugin.SafeLogInfo(FormattableString.Invariant(
            $"TW_SEED_HUNT_DONE status={status} seed={_hunt.MatchedSeed ?? _huntTemplate.Seed} attempts={_hunt.Attempts} skipped={_hunt.SkippedFailures} elapsedMs={_huntTime.ElapsedMilliseconds}"));
        if (_hunt.Matched)
        {
            // Clears any earlier preview request before the matched seed's immediate preview
            // replaces it, then re-renders so the seed field and preview show the match.
            ResetPreviewRequest();
            _pendingHuntJump = BeginMatchedPreview(_hunt, _huntTemplate, _draft, _numberText, _numberErrors, _previews);
            _requestForNextFrame = _pendingHuntJump.Value.Request;
            _previewDequeuedAt = Stopwatch.GetTimestamp();
            RenderTab();
            RebuildPreview(false, false);
        }
        else
        {
            SetNotice(_hunt.Cancelled
                ? L($"Hunt stopped after {_hunt.Attempts} seeds.", $"已停止刷种，共扫描 {_hunt.Attempts} 个种子。")
                : L($"Scanned {_hunt.Attempts} seeds without a match.", $"已扫描 {_hunt.Attempts} 个种子，未命中当前条件。"), true);
            RebuildHunter();
        }
        // Both branches are done with the template; a later start freezes a fresh one.
        _huntTemplate = null;
        RenderStatus();
    }

    internal static (PreviewRequest Request, int TargetStarId, int? TargetBodyId, int SkippedFailures) BeginMatchedPreview(
        SeedHuntSession hunt, FrozenNewGameSettings template, NewGameSettings draft,
        Dictionary<Number, string> numberText, Dictionary<Number, string> numberErrors, PreviewRequests previews)
    {
        // Only valid after a match: .Value throws on a missing seed or target star id. Typed seed
        // text and its error are dropped so the field shows the matched seed.
        draft.Seed = hunt.MatchedSeed!.Value;
        numberText.Remove(Number.Seed);
        numberErrors.Remove(Number.Seed);
        return (
            previews.BeginImmediate(template.WithSeed(draft.Seed)),
            hunt.Match!.TargetStarId!.Value,
            hunt.Match.TargetBodyId,
            hunt.Attempts);
    }
    #region Settings

    private void RenderSettings(Transform content)
    {
        // Reset here so RefreshPresetSelection does nothing when this render creates no preset
        // column.
        _presetChoices = null;
        LegacyGlobalProfileSelection legacyProfile = LegacyGlobalProfileSelectionPatch.ForSelector(_owner);
        // The legacy-profile card appears above the mode settings only while a choice is pending.
        if (legacyProfile?.NeedsChoice == true)
        {
            RectTransform legacy = _controls.Card(content, "Legacy profile choice", L("Old profile selection", "旧版配置选择"),
                DspTheme.AmberBorder, 12, 10, 8f);
            RenderLegacyPrompt(legacy);
        }

        // Expert and Master have their own layouts; any other mode uses the simple one.
        switch (_draft.Mode)
        {
            case GenerationMode.Expert: RenderExpertSettings(content); break;
            case GenerationMode.Master: RenderMasterSettings(content); break;
            default: RenderSimpleSettings(content); break;
        }
    }

    private void RenderSimpleSettings(Transform content)
    {
        RectTransform presets = _controls.Card(content, "Gameplay presets", L("Gameplay presets", "玩法预设"), null, 12, 10, 8f);
        RenderPresets(presets);

        RectTransform core = _controls.Card(content, "Seed and galaxy scale", L("Seed & scale", "种子与规模"), null, 12, 10, 8f);
        // With a rogue start the count label says it includes that start.
        RenderSeedAndStarFields(core, _draft.VirtualAnchor ? L("Systems incl. rogue start", "星系数量（含流浪开局）") : L("Number of systems", "星系数量"));

        RectTransform advanced = _controls.Card(content, "Advanced and experimental", null, null, 12, 10, 8f);
        // Virtual anchor forces the section open and disables the toggle; a click stores the
        // negation of the effective state.
        bool advancedOpen = _showSimpleAdvanced || _draft.VirtualAnchor;
        _controls.StyledButton(advanced, (advancedOpen ? "▾ " : "▸ ") + L("Advanced & experimental", "高级与实验选项"),
            () => { _showSimpleAdvanced = !advancedOpen; RenderTab(); }, 0f, 32f, false, advancedOpen).interactable = !_draft.VirtualAnchor;
        if (!advancedOpen) return;
        RenderVirtualAnchorSettings(advanced);
        RenderModeShortcuts(advanced, includeMaster: true);
        // Layout sections need an expanded draft without a virtual anchor.
        if (!_draft.Expanded || _draft.VirtualAnchor) return;

        // No planetary layout yet shows the full expanded editors; otherwise only a summary card.
        if (_draft.Layout.PlanetaryLayout == null)
        {
            RenderExpandedSettings(content);
            return;
        }
        RectTransform current = _controls.Card(content, "Current draft layout", L("Outer system layout", "外围星系布局"), null, 12, 10, 8f);
        RenderSimplePlanetarySummary(current, _draft.Layout.PlanetaryLayout);
    }

    private void RenderExpertSettings(Transform content)
    {
        RectTransform presetCard = _controls.Card(content, "Expert quick settings",
            L("Gameplay presets", "玩法预设"), null, 12, 10, 8f);
        RenderPresets(presetCard);

        RectTransform core = _controls.Card(content, "Seed and galaxy scale", L("Seed & scale", "种子与规模"), null, 12, 10, 8f);
        RenderSeedAndStarFields(core, L("Number of systems", "星系数量"));

        // A non-expanded Expert draft gets an explanation instead of layout editors.
        if (!_draft.Expanded)
        {
            RectTransform vanilla = _controls.Card(content, "Vanilla layout", L("Vanilla equivalent", "原版等价"), null, 12, 10, 8f);
            Paragraph(vanilla, L("Vanilla generates body counts, sizes and orbits. Pick an expanded preset above to edit them.", "天体数量、尺寸和轨道由原版生成。选择上方任一扩展预设即可编辑。"));
            return;
        }
        RenderExpandedSettings(content);
    }

    private void RenderAstrophysicalRules(Transform content)
    {
        bool enabled = _draft.AstrophysicalRules == true;
        // When unavailable, the toggle is shown off and disabled whatever the stored value; a
        // click updates the inputs, schedules a preview and re-renders.
        bool available = _draft.VirtualAnchor == false
                         && _draft.Layout.UsesSizeMultipliers
                         && (_draft.Expanded || _draft.Mode == GenerationMode.Master);
        _controls.ToggleRow(content, L("Astrophysical rules", "天体物理规则"),
            available ? L("Stars shape environments and rare reserves.", "恒星影响环境和稀有矿藏。")
                      : L("Requires an expanded multiplier layout.", "仅在扩展倍率布局中生效。"),
            enabled && available, available, () => { ToggleAstrophysicalRulesInputs(
                _draft, _masterNumberText, _masterNumberErrors); SchedulePreview(); RenderTab(); });
    }

    /// <summary>
    /// e.g. "Astrophysical rules · On".
    /// </summary>
    private string AstrophysicalRulesLabel(bool enabled)
        => L("Astrophysical rules", "天体物理规则") + " · " + (enabled ? L("On", "开启") : L("Off", "关闭"));

    private void RenderLegacyPrompt(Transform content)
    {
        LegacyGlobalProfileSelection legacy = LegacyGlobalProfileSelectionPatch.ForSelector(_owner);
        // Returns quietly once no choice is pending.
        if (legacy?.NeedsChoice != true) return;
        Paragraph(content, legacy.Message(_zh), SetupControls.Warning);
        // Ignoring applies to this game only; the re-render drops the card and the notice says the
        // profile file was kept.
        _controls.Button(content, L("Ignore old selection for this game", "仅本局忽略旧选择"),
            () => { legacy.Ignore(); TitanWorldsPlugin.SafeLogInfo("TW_LEGACY_PROFILE_IGNORED name=" + legacy.Name); RenderTab(); SetNotice(L("Legacy selection ignored for this game. The profile file was kept.", "本局已忽略旧选择，配置文件已保留。"), false); RenderStatus(); });
    }
    private void RenderPresets(Transform content)
    {
        // Records the mode and anchor state the column was built for, so a refresh after either
        // changes is skipped.
        _presetChoicesMode = _draft.Mode;
        _presetChoicesVirtualAnchor = _draft.VirtualAnchor;
        _presetChoices = SetupControls.Column(content, "Preset choices", 6f);
        RenderPresetChoices();
    }

    private void RefreshPresetSelection()
    {
        // Skips when there is no column, it is hidden, or it belongs to another mode or anchor
        // state.
        if (_presetChoices == null || !_presetChoices.gameObject.activeInHierarchy ||
            _presetChoicesMode != _draft.Mode || _presetChoicesVirtualAnchor != _draft.VirtualAnchor) return;
        GenerationPreset? match = GenerationPresets.Match(_draft);
        // Rebuilds only when the matching preset differs from the one displayed.
        if (match == _visiblePreset) return;
        ClearChildren(_presetChoices);
        RenderPresetChoices();
    }
    #endregion
}
