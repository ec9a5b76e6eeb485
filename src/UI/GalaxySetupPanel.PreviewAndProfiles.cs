/*
 * Computes galaxy previews, shows their status, starts the game, and runs the profiles tab of the
 * setup panel. ComputePreview passes the request's settings to _generate and turns the snapshot
 * into a GalaxyPreview. It reports success or failure to _previews, then rebuilds the display and
 * may jump to a matched seed from a hunt. When the preview was scheduled, it stores timings that
 * LogPreviewTimings later writes once with a frame time. Profile buttons go through
 * RunProfileAction, which turns exceptions into notices, and loading a draft resets editor state
 * and schedules a fresh preview.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Configuration;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using UnityEngine;
using UnityEngine.UI;
using TitanWorlds.Preview;
using System.Diagnostics;
using TitanWorlds.Validation;
using TitanWorlds.GameIntegration;
namespace TitanWorlds.UI
{
    internal sealed partial class GalaxySetupPanel : IDisposable
    {
        /// <summary>
        /// Runs one preview request end to end. Timing is measured only when a schedule timestamp
        /// was pending, and each schedule is timed once because the timestamp is cleared on entry.
        /// </summary>
        private void ComputePreview(PreviewRequest request)
        {
            // Clearing the field before generation means a schedule made during this run belongs
            // to the next run, not to this one.
            long? scheduled = _previewScheduledAt; _previewScheduledAt = null;
            // A null work object turns off every timing step below, so unscheduled runs skip all
            // Stopwatch reads and the timing record.
            PreviewWork work = scheduled.HasValue ? new PreviewWork() : null;
            long started = work == null ? 0 : Stopwatch.GetTimestamp();
            long displayTicks = 0;
            bool success = false;
            try
            {
                // The same work object is read later for TopologyTicks and ValidationTicks in
                // RecordPreviewTimings.
                GalaxySnapshot snapshot = _generate(request.Settings, work);
                long displayStarted = work == null ? 0 : Stopwatch.GetTimestamp();
                GalaxyPreview result;
                // The finally keeps a display duration even when FromSnapshot throws, so the
                // failure path still has a value to pass on.
                try { result = GalaxyPreview.FromSnapshot(snapshot); }
                finally { if (work != null) displayTicks = Stopwatch.GetTimestamp() - displayStarted; }
                // success is true only when Complete returns true. A false return skips the hunt
                // jump and records the timing as failed.
                success = _previews.Complete(request, result);
            }
            catch (Exception error)
            {
                TitanWorldsPlugin.SafeLogWarning("TW_SETUP_PREVIEW_FAILED " + error);
                // The generator's own reason is shown only in Master mode, and only for a
                // TitanWorldsGenerationException whose stage is "Master design" or whose master
                // copy is central. Every other failure, such as a Normal-mode exception, gets the
                // generic localized message.
                string failure = request.Settings.Mode == GenerationMode.Master &&
                    error is TitanWorldsGenerationException stageFailure &&
                    (stageFailure.Stage == "Master design" || request.Settings.CopyMaster()?.IsCentral == true)
                        ? stageFailure.Reason :
                        L("Preview failed. Change settings or retry.", "预览失败。请调整设置或重试。");
                _previews.Fail(request, failure);
            }
            // Marks where control rebuilding starts. RecordPreviewTimings takes the span from here
            // to its own finish stamp.
            long controlsStarted = work == null ? 0 : Stopwatch.GetTimestamp();
            bool displayed = false;
            try
            {
                // The jump applies only when the completed request is the same object as the
                // hunt's request, so a newer preview cannot use an older hunt's match.
                if (success && _pendingHuntJump.HasValue &&
                    ReferenceEquals(request, _pendingHuntJump.Value.Request))
                {
                    var pending = _pendingHuntJump.Value;
                    SetNotice(L("Matched seed " + request.Settings.Seed + " in " + pending.Attempts + " attempts.",
                        "已命中种子 " + request.Settings.Seed + "，共扫描 " + pending.Attempts + " 次。"), false);
                    // If the matched system is missing, the success notice is replaced by a
                    // warning and the preview is rebuilt without a jump.
                    if (!JumpToHighlight(pending.TargetStarId, pending.TargetBodyId))
                    {
                        SetNotice(L("The matched system could not be found in the full preview.",
                            "完整预览中未找到命中的星系。"), true);
                        RebuildPreview(false, false);
                    }
                }
                else RebuildPreview(false, false);
                // Cleared after either branch, so a pending jump never carries over to a later
                // preview.
                _pendingHuntJump = null;
                // displayed becomes true only after the rebuild and status render return. An
                // exception there leaves the timing marked as not succeeded.
                RenderStatus(); displayed = true;
            }
            finally { if (work != null) { try { RecordPreviewTimings(request, scheduled.Value, started, work, displayTicks, controlsStarted, success && displayed); }
                catch (Exception error) { _timingsToLog = null; _timingContext = null; TitanWorldsPlugin.SafeLogWarning("TW_PREVIEW_TIMING_FAILED " + error); } } }
        }

        /// <summary>
        /// Stores a measurement and a context string but writes nothing; LogPreviewTimings emits
        /// them later, once a Unity frame time can be attached.
        /// </summary>
        private void RecordPreviewTimings(PreviewRequest request, long scheduledAt, long startedAt, PreviewWork work,
            long displayTicks, long controlsStarted, bool succeeded)
        {
            long displayFinished = Stopwatch.GetTimestamp();
            // Passes the schedule, dequeue and start stamps, the generator's phase ticks, the
            // display span and the controls span. It also passes the finish stamp and
            // Stopwatch.Frequency so ticks can be converted to time.
            _timingsToLog = PreviewTimings.Measure(scheduledAt, _previewDequeuedAt, startedAt, work.TopologyTicks,
                work.ValidationTicks, displayTicks, displayFinished - controlsStarted,
                displayFinished, Stopwatch.Frequency);
            _previewFrame = Time.frameCount;
            // Invariant formatting keeps the log fields free of culture-specific number formats.
            // actualStars falls back to 0 when there is no result, and tab reads "Profiles"
            // whenever the profiles view is shown.
            _timingContext = FormattableString.Invariant($"frame={_previewFrame} status={(succeeded ? "success" : "failed")} seed={request.Settings.Seed} stars={request.Settings.StarCount} actualStars={_previews.Result?.StarCount ?? 0} expanded={request.Settings.Expanded} tab={(_showProfiles ? "Profiles" : _nav.SubView.ToString())}");
        }

        /// <summary>
        /// Does nothing without a stored measurement. It clears both fields after writing, so each
        /// measurement is logged at most once; frameMilliseconds may be null and is passed through
        /// as is.
        /// </summary>
        private void LogPreviewTimings(double? frameMilliseconds)
        {
            if (_timingsToLog == null) return;
            PreviewTimings timings = _timingsToLog.WithUnityFrame(frameMilliseconds);
            _timingsToLog = null;
            TitanWorldsPlugin.SafeLogInfo("TW_PREVIEW_TIMING " + _timingContext + " " + timings.ToLogFields());
            _timingContext = null;
        }

        /// <summary>
        /// Any of these conditions blocks the start: a running hunt, a start already in progress, a
        /// pending confirmation, the profiles view, or no startable settings from the preview
        /// store.
        /// </summary>
        private void Start()
        {
            if (_hunt.IsRunning || _starting || _confirmedAction != null || _showProfiles ||
                !_previews.TryGetStart(out FrozenNewGameSettings settings)) return;
            GameIntegration.LegacyGlobalProfileSelection selection =
                GameIntegration.LegacyGlobalProfileSelectionPatch.ForSelector(_owner);
            // A legacy global profile selection can refuse these settings, and then nothing
            // happens.
            if (selection != null && !selection.AllowsPanelStart(settings)) return;
            // Setting _starting and disabling the button before calling _start blocks a second
            // start while the first is running.
            _starting = true; _startButton.interactable = false;
            // BeginPanelStart is always paired with EndPanelStart in the finally below, even when
            // _start throws.
            selection?.BeginPanelStart();
            // The panel closes only when _start returns true; a false return leaves it open with
            // no message. The replacement log line is written only when the legacy selection
            // needed a choice.
            try { if (_start(settings)) { if (selection?.NeedsChoice == true)
                TitanWorldsPlugin.SafeLogInfo("TW_LEGACY_PROFILE_REPLACED name=" + selection.Name + " seed=" +
                    settings.Seed + " stars=" + settings.StarCount); Close(); } }
            catch (Exception error)
            { TitanWorldsPlugin.SafeLogWarning("TW_SETUP_START_FAILED " + error); _previews.Cancel(); _nav.ClearTarget();
                _previewFailure = L("Could not start. Check the settings or try again.",
                    "无法开始新游戏。请检查设置或重试。"); RebuildPreview(false, false); }
            finally { selection?.EndPanelStart(); _starting = false;
                // Close may have run above, so the status is redrawn only when the panel is still
                // open.
                if (IsOpen) RenderStatus(); }
        }
        /// <summary>
        /// Sets the status line, the start button and the retry button. The checks run in a fixed
        /// order, and the first match wins: hunt running, profiles view, input error, preview
        /// failure, legacy block, then preview state.
        /// </summary>
        private void RenderStatus()
        {
            // While a hunt runs, its progress takes over the status line and both buttons stay
            // inactive.
            if (_hunt.IsRunning)
            {
                _startButton.interactable = false;
                _retryButton.gameObject.SetActive(false);
                UpdateHuntProgress();
                return;
            }

            if (_huntActionButton != null) _huntActionButton.interactable = CanHunt;
            // The legacy selection is looked up only when settings are startable, because
            // AllowsPanelStart needs those settings.
            bool ready = _previews.TryGetStart(out FrozenNewGameSettings startSettings);
            LegacyGlobalProfileSelection legacySelection = ready
                ? LegacyGlobalProfileSelectionPatch.ForSelector(_owner) : null;
            bool legacyBlocks = legacySelection != null && !legacySelection.AllowsPanelStart(startSettings);
            _startButton.interactable = !_starting && _confirmedAction == null && ready && !legacyBlocks;
            string inputError = ActiveInputError();
            _status.color = DspTheme.Muted;
            // Retry is offered only when there is no input error and either a stored failure or a
            // failed preview.
            _retryButton.gameObject.SetActive(inputError == null && (_previewFailure != null ||
                _previews.Status == PreviewStatus.Failed));
            if (_showProfiles)
            {
                // The profiles view overrides the button states set just above.
                _startButton.interactable = false; _retryButton.gameObject.SetActive(false);
                _status.text = L("Return to the editor to preview your draft and start.",
                    "返回编辑即可预览当前草稿并开局。"); return;
            }
            if (inputError != null)
            {
                // If the same error text is already shown next to an active field, the status
                // gives a short pointer instead of repeating it.
                bool inline = _inlineErrors.Exists(field => field.Label != null && field.Label.gameObject.activeInHierarchy &&
                    field.Label.text == inputError);
                _status.text = inline ? L("Preview paused · check the marked field.", "预览已暂停 · 请检查标注的输入项。")
                    : inputError;
                // In Master mode with detailed settings hidden, the hint to open them is added
                // unless the error belongs to the seed or star-count entry.
                if (_draft.Mode == GenerationMode.Master && !_showMasterDetails &&
                    !_numberErrors.ContainsKey(Number.Seed) && !_numberErrors.ContainsKey(Number.Stars))
                    _status.text += L(" Open Detailed settings.", " 请打开详细设置。");
                _status.color = DspTheme.Amber; return;
            }
            if (_previewFailure != null)
            {
                _status.text = _previewFailure;
                _status.color = DspTheme.Amber; return;
            }
            if (legacyBlocks)
            {
                _status.text = L("Choose a multiplier preset or ignore the old selection in Settings.",
                    "请在设置里选择倍率预设，或仅本局忽略旧选择。");
                _status.color = DspTheme.Amber; return;
            }
            switch (_previews.Status)
            {
                case PreviewStatus.Pending: _status.text = L("Preview pending · waiting for edits…",
                    "预览等待中 · 等待输入结束…"); break;
                case PreviewStatus.Computing: _status.text = L("Computing preview…", "正在计算预览…"); break;
                // A successful preview that still cannot start shows MasterStartMessage in amber
                // instead of the ready line.
                case PreviewStatus.Succeeded:
                    _status.text = ready ? L("● Preview ready · " + _previews.Result.StarCount + " systems · " +
                        _previews.Result.TotalBodies + " bodies", "● 预览就绪 · " + _previews.Result.StarCount + " 个星系 · " +
                        _previews.Result.TotalBodies + " 个天体") :
                        MasterStartMessage(_previews.Result);
                    _status.color = ready ? DspTheme.Success : DspTheme.Amber;
                    break;
                case PreviewStatus.Failed: _status.text = L("Preview failed · ", "预览失败 · ") +
                    FriendlyValidation(_previews.Error); _status.color = DspTheme.Amber; break;
                default: _status.text = L("No current preview", "尚无当前预览"); break;
            }
        }
        /// <summary>
        /// Builds the two-line preview summary in one of three shapes: rogue start, galactic
        /// multiplicity, or central-plus-body counts.
        /// </summary>
        private string Summary(GalaxyPreview result)
        {
            // StarCount includes the rogue system, so 64 becomes "63 visible stars + 1 rogue
            // system".
            if (result.VirtualAnchor)
                return _zh
                    ? (result.StarCount - 1) + " 颗可见恒星 + 1 个流浪系统 · " + result.TotalBodies + " 个天体"
                    : (result.StarCount - 1) + " visible stars + 1 rogue system · " + result.TotalBodies + " bodies";
            if (result.Galactic != null)
            {
                // Entries 0 to 3 are read as single, binary, triple and quadruple systems, so the
                // array needs at least four entries.
                int[] counts = result.MultiplicityCounts;
                return _zh ? result.StarCount + " 个星系 · " + result.PhysicalStars + " 颗恒星 · " + result.TotalBodies +
                    " 个行星天体\n" + counts[0] + " 单星 / " + counts[1] + " 双星 / " + counts[2] + " 三星 / " + counts[3] + " 四星"
                    : result.StarCount + " systems · " + result.PhysicalStars + " stars · " + result.TotalBodies +
                    " planetary bodies\n" + counts[0] + " single / " + counts[1] + " binary / " + counts[2] +
                    " triple / " + counts[3] + " quadruple";
            }
            // Without a central system the prefix is empty and counts are labelled stars; with one
            // they are labelled systems.
            string central = result.Central == null ? "" : CentralSummary(result.Central) + " · ";
            string unit = result.Central == null ? L(result.StarCount + " galaxy stars", "银河 " + result.StarCount + " 颗恒星") :
                L(result.StarCount + " galaxy systems", "银河 " + result.StarCount + " 个星系");
            return central + unit + (_zh
                ? " · " + result.TotalBodies + " 个天体\n" + result.TerrestrialPrimaries + " 岩质主行星 / " +
                  result.GasGiantBodies + " 气态巨星 / " + result.IceGiantBodies + " 冰巨星 / " + result.Moons + " 卫星"
                : " · " + result.TotalBodies + " bodies\n" + result.TerrestrialPrimaries + " rocky primaries / " +
                  result.GasGiantBodies + " gas giants / " + result.IceGiantBodies + " ice giants / " + result.Moons + " moons");
        }

        /// <summary>
        /// If a preset or saved profile is being browsed, only its details card is drawn and the
        /// method returns; otherwise the current draft and its actions are shown.
        /// </summary>
        private void RenderProfiles(Transform content)
        {
            if (_browsedSettings != null)
            {
                string title = _browsedPreset.HasValue ? PresetName(_browsedPreset.Value) : _browsedProfile;
                RectTransform preview = _controls.Card(content, "Profile details", title);
                if (_browsedPreset.HasValue)
                    Paragraph(preview, PresetDescription(_browsedPreset.Value, _browsedSettings));
                RenderProfileSummary(preview, _browsedSettings);
                // A saved profile is reloaded from the store when the user confirms, not taken
                // from the browsed copy. A preset uses the browsed settings directly.
                _controls.StyledButton(preview, L("Load into current draft", "载入当前草稿"), () => Ask(
                    L("Replace the entire current draft with ", "将当前整份草稿替换为") + Quote(title) + "?",
                    () => { LoadDraft(_browsedProfile == null ? _browsedSettings : _profiles.Load(_browsedProfile), _browsedProfile); ProfileDone(L("Loaded ", "已加载 ") + Quote(title)); }),
                    0, 32, true);
                return;
            }
            // Copied into a local so button callbacks built below use the selection as it was at
            // render time.
            string selected = _selectedProfile;
            RectTransform card = _controls.Card(content, "Current draft", L("Current draft", "当前草稿"));
            RenderProfileSummary(card, _draft);
            if (_legacyDesignDetails != null)
            {
                RectTransform legacyCard = _controls.Card(content, "Legacy radius profile",
                    L("Legacy radius profile", "旧版半径配置"), DspTheme.AmberBorder);
                Paragraph(legacyCard, _legacyDesignDetails, DspTheme.Amber);
            }
            if (_draft.VirtualAnchor)
            {
                RectTransform virtualCard = _controls.Card(content, "Rogue start storage",
                    L("Rogue start storage", "流浪开局保存限制"), DspTheme.AmberBorder);
                Paragraph(virtualCard, VirtualAnchorProfileNotice(), DspTheme.Amber);
            }
            RectTransform actions = _controls.Card(content, "Profile actions",
                L("Name and actions", "名称与操作"));
            if (selected != null) Paragraph(actions, L("Selected", "已选择") + "  ·  " + selected, DspTheme.Cyan);
            // Editing the name cancels any pending confirmation, so a confirmed action cannot run
            // with a name typed afterwards.
            InputField name = _controls.Input(actions, _profileName, L("Profile name", "配置名称"), 64, text => { CancelConfirmation(); _profileName = text; });
            TrackInputCancellation(name);
            RenderProfileActions(actions, selected);
        }

        private void RenderProfileSummary(Transform content, NewGameSettings settings)
        {
            Paragraph(content, ModeLabel(settings.Mode) + "  ·  " + L("Seed " + settings.Seed + "  ·  " +
                settings.StarCount + " systems", "种子 " + settings.Seed + "  ·  " + settings.StarCount +
                " 个星系"), DspTheme.Ink);
            // A rogue start shows only mode, seed, count and this line.
            if (settings.VirtualAnchor)
            {
                Paragraph(content, L("Rogue start · vanilla body layout",
                    "流浪开局 · 原版天体布局"));
                return;
            }
            PlanetaryLayout profile = BirthLayout(settings);
            // Birth world size is listed only when the layout uses it and has more than two steps.
            if (profile != null && profile.UsesBirthSize && profile.BirthSizeSteps > 2)
                Paragraph(content, L("Birth world size · ", "出生行星尺寸 · ") + BirthSizeValue(profile.BirthSizeSteps), DspTheme.Cyan);
            if (settings.Mode == GenerationMode.Master)
            {
                int count = settings.Master?.Stars?.Length ?? 0;
                Paragraph(content, L("Starting system: " + count + " stellar members", "出生系：" + count + " 个恒星成员"));
                // The first stellar member's layout stands for the starting system.
                PlanetaryLayout starting = settings.Master?.Stars[0].Layout.PlanetaryLayout;
                if (starting != null) RenderSimplePlanetarySummary(content, starting);
            }
            // Normal or Expert drafts that are not expanded are summarized as vanilla-equivalent.
            // Outside layouts are listed only for expanded drafts or when ShowsOutsideLayoutFor
            // allows it.
            if (!settings.Expanded && settings.Mode != GenerationMode.Master)
                Paragraph(content, L("Vanilla-equivalent body layout", "原版等价天体布局"));
            else if (settings.Expanded || ShowsOutsideLayoutFor(settings))
            {
                Paragraph(content, L("Outside the starting system", "其余星系"), DspTheme.Cyan);
                // Without a planetary layout, the per-system body, giant and moon counts from the
                // profile are shown instead.
                PlanetaryLayout outside = settings.Layout.PlanetaryLayout;
                if (outside != null) RenderSimplePlanetarySummary(content, outside);
                else
                {
                    P2Profile p2 = settings.Layout;
                    Paragraph(content, L(p2.BodiesPerSystem + " bodies · " + p2.GasGiantsPerSystem +
                        " giants · " + p2.MoonsPerSystem + " moons per system",
                        "每系 " + p2.BodiesPerSystem + " 个天体 · " + p2.GasGiantsPerSystem +
                        " 个巨星 · " + p2.MoonsPerSystem + " 颗卫星"));
                }
            }
            // Astrophysical rules are reported as on only for expanded or Master drafts whose flag
            // is true.
            Paragraph(content, AstrophysicalRulesLabel((settings.Expanded ||
                settings.Mode == GenerationMode.Master) && settings.AstrophysicalRules == true));
        }

        private void RenderProfileActions(Transform content, string selected)
        {
            RectTransform store = SetupControls.Row(content);
            // Rogue-start drafts cannot be saved or copied, so those buttons are disabled for
            // them.
            _controls.StyledButton(store, L("Save as", "另存为"), () => RunProfileAction(SaveAs)).interactable = !_draft.VirtualAnchor;
            _controls.StyledButton(store, L("Save changes", "保存修改"), () => RunProfileAction(() => AskOverwrite(selected))).interactable = selected != null && !_draft.VirtualAnchor;
            _controls.StyledButton(store, L("Rename", "重命名"), () => RunProfileAction(() =>
            {
                string newName = _profileName.Trim();
                // Only an exact ordinal match is a no-op; a change in letter case alone still goes
                // to rename.
                if (string.Equals(selected, newName, StringComparison.Ordinal)) return;
                // The revision is captured before asking. At confirmation it is compared again,
                // and if the stored profile changed in between, UserProfileChangedException is
                // thrown instead of renaming.
                UserProfileRevision originalRevision = _profiles.GetRevision(selected);
                Ask(L("Rename ", "重命名配置 ") + Quote(selected) + L(" to ", " 为 ") + Quote(newName) + "?",
                    () => { if (!originalRevision.Matches(_profiles.GetRevision(selected))) throw new UserProfileChangedException(); _profiles.Rename(selected, newName); _selectedProfile = newName; _profileName = newName; ProfileDone(L("Profile renamed.", "配置已重命名。")); });
            })).interactable = selected != null;
            _controls.StyledButton(store, L("Delete", "删除"), () => RunProfileAction(() =>
            {
                // The revision taken before asking is passed to Delete so the store can compare it
                // at deletion time.
                UserProfileRevision originalRevision = _profiles.GetRevision(selected);
                Ask(L("Delete profile ", "删除配置 ") + Quote(selected) + "?",
                    () => { _profiles.Delete(selected, originalRevision); _selectedProfile = null; _profileName = ""; ProfileDone(L("Profile deleted. Your current draft is still open.", "配置已删除，当前草稿仍保留。")); });
            }), 0, 32, false, false, DspTheme.Amber).interactable = selected != null;
            RectTransform exchange = SetupControls.Row(content);
            _controls.StyledButton(exchange, L("Import JSON from clipboard", "从剪贴板导入 JSON"), () => RunProfileAction(() =>
            {
                // Legacy designs are refused before the confirmation appears, and LoadDraft checks
                // again when the import is applied.
                NewGameSettings imported = UserProfileJson.Parse(GUIUtility.systemCopyBuffer);
                RefuseLegacyDesign(imported);
                Ask(L("Replace the entire current draft with the imported profile?", "用导入的配置替换当前整份草稿？"), () =>
                {
                    LoadDraft(imported, null);
                    ProfileDone(L("Imported into the current draft. Use Save as to keep it.", "已导入当前草稿。使用另存为即可保留。"));
                });
            }));
            _controls.StyledButton(exchange, L("Copy JSON to clipboard", "复制 JSON 到剪贴板"), () => RunProfileAction(() =>
            { GUIUtility.systemCopyBuffer = UserProfileJson.Serialize(CheckedDraft()); SetNotice(L("Configuration JSON copied to the clipboard.", "配置 JSON 已复制到剪贴板。"), false); }))
                .interactable = !_draft.VirtualAnchor;
        }

        /// <summary>
        /// Draws the current-draft entry, the built-in presets and the saved profiles, highlighting
        /// whichever is being browsed.
        /// </summary>
        private void RenderSavedProfileList(Transform content)
        {
            _controls.StyledButton(content, L("Current draft", "当前草稿"), () => BrowseProfile(null),
                0, 32, false, _browsedSettings == null);
            RectTransform presets = _controls.Card(content, "Built-in preset list", L("Built-in presets", "内置预设"));
            foreach (GenerationPreset preset in GameplayPresets)
                _controls.StyledButton(presets, PresetName(preset), () =>
                {
                    // Browsing a preset works on a clone: Master becomes Simple, Expert stays
                    // Expert, rogue start is cleared and the preset applied. The draft is
                    // untouched until the user loads it.
                    NewGameSettings settings = _draft.Clone();
                    settings.Mode = settings.Mode == GenerationMode.Expert
                        ? GenerationMode.Expert : GenerationMode.Simple;
                    settings.VirtualAnchor = false;
                    GenerationPresets.Apply(settings, preset);
                    BrowseProfile(settings, null, preset);
                }, 0, 32, false, _browsedPreset == preset);
            content = _controls.Card(content, "Saved profile list",
                L("Saved user profiles", "已保存的用户配置"));
            try
            {
                // A listing failure becomes a warning paragraph, so the draft and preset buttons
                // drawn above stay usable.
                IReadOnlyList<string> profiles = _profiles.List();
                if (profiles.Count == 0) Paragraph(content, L("No saved user profiles yet.",
                    "还没有已保存的用户配置。"));
                foreach (string name in profiles)
                    _controls.StyledButton(content, name, () => RunProfileAction(() =>
                    {
                        // Loading runs inside RunProfileAction, so a legacy design shows its
                        // details card instead of being browsed.
                        NewGameSettings candidate = _profiles.Load(name);
                        RefuseLegacyDesign(candidate);
                        BrowseProfile(candidate, name);
                    }), 0, 32, false, string.Equals(name, _browsedProfile, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception error)
            { TitanWorldsPlugin.SafeLogWarning("TW_SETUP_PROFILE_LIST_FAILED " + error);
              Paragraph(content, L("Could not list profiles. Check that the profile folder is accessible.",
                  "无法读取配置列表。请检查配置目录的访问权限。"), SetupControls.Warning); }
        }

        /// <summary>
        /// Passing null settings returns to the current draft. The tab is redrawn and its scroll
        /// reset to the top.
        /// </summary>
        private void BrowseProfile(NewGameSettings settings, string profile = null,
            GenerationPreset? preset = null)
        {
            ClearConfirmation(); SetNotice(null, false); _legacyDesignDetails = null;
            _browsedSettings = settings;
            _browsedProfile = profile;
            _browsedPreset = preset;
            RenderTab();
            RestoreScroll(_profileEditorScroll, 0);
            RenderStatus();
        }

        private void ClearProfilePreview()
        { _browsedSettings = null; _browsedProfile = null; _browsedPreset = null; }

        /// <summary>
        /// Names are compared ignoring case, so typing "alpha" when "Alpha" exists asks to
        /// overwrite "Alpha" under its stored spelling.
        /// </summary>
        private void SaveAs()
        {
            string name = _profileName.Trim();
            foreach (string existing in _profiles.List())
                if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase)) { AskOverwrite(existing); return; }
            Save(name);
        }

        private void AskOverwrite(string name)
        { CheckedDraft(); UserProfileRevision originalRevision = _profiles.GetRevision(name);
            Ask(L("Overwrite ", "覆盖配置 ") + Quote(name) + "?", () => Save(name, originalRevision)); }
        private void Save(string name, UserProfileRevision revision = null)
        {
            _profiles.Save(name, CheckedDraft(), revision);
            _selectedProfile = name; _profileName = name; ProfileDone(L("Saved ", "已保存 ") + Quote(name));
        }
        /// <summary>
        /// Input errors are thrown as ArgumentException with their message before Validate runs.
        /// The returned object is the live _draft itself.
        /// </summary>
        private NewGameSettings CheckedDraft()
        {
            string error = ActiveInputError();
            if (error != null) throw new ArgumentException(error);
            _draft.Validate(); return _draft;
        }
        private void LoadDraft(NewGameSettings settings, string selected)
        {
            // Any running hunt is cancelled first, so its results cannot apply to the replaced
            // draft.
            CancelHunt();
            RefuseLegacyDesign(settings);
            _draft = settings;
            _showMasterDetails = false;
            _variedOutsideLayout = null;
            _ordinaryLayoutBeforeVaried = null;
            // A loaded Master draft is treated as having a custom layout and customized birth
            // counts.
            _loadedMasterLayout = settings.Mode == GenerationMode.Master;
            _hasCustomStellarSettings = settings.Master != null;
            _birthCountsCustomized = _loadedMasterLayout;
            // For a varied-surface master without a planetary layout, the loaded layout is kept as
            // the varied one. A fresh ordinary layout with the same version stamp is created to
            // switch back to.
            if (settings.Layout.PlanetaryLayout == null && settings.Master?.UsesVariedSurface == true)
            {
                _variedOutsideLayout = settings.Layout;
                _ordinaryLayoutBeforeVaried = P2Profile.CreateNewGeneration();
                _ordinaryLayoutBeforeVaried.GeneratorVersionStamp = settings.Layout.GeneratorVersionStamp;
            }
            _legacyDesignDetails = null;
            // Field text, field errors and the master editor are reset so nothing from the
            // previous draft stays in the editor.
            _numberText.Clear(); _numberErrors.Clear(); ResetMasterEditor();
            // A draft with no source profile gets an empty name box and no selection.
            _selectedProfile = selected; _profileName = selected ?? ""; _nav.Reset();
            SchedulePreview();
        }
        /// <summary>
        /// Ends a successful profile action by leaving browse mode, redrawing the tab and status,
        /// and showing the notice.
        /// </summary>
        private void ProfileDone(string notice)
        {
            _legacyDesignDetails = null;
            ClearProfilePreview(); RenderTab(); RenderStatus(); SetNotice(notice, false);
        }
        /// <summary>
        /// A legacy design error ends browsing and shows the design details card. Every error is
        /// logged and shown as a notice.
        /// </summary>
        private void RunProfileAction(Action action)
        {
            CancelConfirmation();
            try { action(); }
            catch (Exception error) { if (error is LegacyDesignException legacyDesign)
                { ClearProfilePreview(); _legacyDesignDetails = legacyDesign.Details; RenderTab(); RenderStatus(); }
                TitanWorldsPlugin.SafeLogWarning("TW_SETUP_PROFILE_FAILED " + error); SetNotice(ProfileError(error), true); }
        }

    }
}
