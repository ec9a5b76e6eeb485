/*
 * Turns profile and validation errors into English or Chinese messages, holds one pending
 * confirmation action, shows notices, and renders the Master-mode editor for the starting system's
 * template, central stars, orbits and planet layouts. Pending input text and errors are kept in
 * two pairs of dictionaries. Layout fields are keyed by Number and Master fields by string key,
 * and the Commit and Clear helpers keep the two pairs consistent when both edit the shared outside
 * layout. A template button either replaces the design directly or goes through Ask and Confirm.
 * ReplaceMasterTemplate then rebuilds the design, resets the editor indices and re-renders the
 * tab.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TitanWorlds.Configuration;
using TitanWorlds.Models;
using TitanWorlds.Preview;
using TitanWorlds.Validation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.UI
{
    internal sealed partial class GalaxySetupPanel : IDisposable
    {
        /// <summary>
        /// Type tests run top to bottom and the first match wins, so an exception type derived from
        /// another tested type must stay above it. Anything unmatched gets the generic file-access
        /// message at the end.
        /// </summary>
        private string ProfileError(Exception error)
        {
            if (error is LegacyDesignException legacy) return legacy.Message;
            // The reason goes through FriendlyValidation, so in Chinese mode a known English
            // reason is replaced by its translation. An unrecognised reason stays in English,
            // followed by the localized advice.
            if (error is TitanWorldsGenerationException generation)
                return FriendlyValidation(generation.Reason) + " " +
                    L("Correct the setting or use a valid Titan Worlds export.",
                        "请修正该设置，或使用有效的 Titan Worlds 导出配置。");
            if (error is UserProfileFormatException format)
                switch (format.Error)
                {
                    case UserProfileFormatError.Empty:
                        return L("No configuration JSON found. Copy a Titan Worlds export and try again.",
                            "没有找到配置 JSON。请复制 Titan Worlds 导出的内容后重试。");
                    case UserProfileFormatError.TooLarge:
                        return L("The configuration is too large. Copy a Titan Worlds export, or move the oversized file out of the profile folder.",
                            "配置过长。请复制 Titan Worlds 导出的内容，或将过大的文件移出用户配置目录。");
                    case UserProfileFormatError.UnsupportedVersion:
                        return L("This configuration version is unsupported. Re-export it with the matching version of Titan Worlds.",
                            "不支持此配置版本。请使用匹配的 Titan Worlds 版本重新导出。");
                    case UserProfileFormatError.WideMasterRetired:
                        return L("Wide multi-star new-game designs are retired. Choose a central multi-star template in Master mode.",
                            "宽距多星已停用。请在大师模式选择中心多星模板。");
                    // This case names the offending field, so it builds both strings by
                    // concatenation instead of passing fixed text to L.
                    case UserProfileFormatError.InvalidField:
                        return _zh ? "配置字段 " + format.Field + " 缺失或无效。请复制完整导出内容后重试。"
                            : "Configuration field " + format.Field + " is missing or invalid. Copy the complete export and try again.";
                    default:
                        return L("Could not read the configuration. Copy the complete, unedited Titan Worlds JSON export and try again.",
                            "无法读取配置。请复制未经修改的完整 Titan Worlds JSON 导出内容后重试。");
                }
            // A profile that was edited or deleted between being listed and being confirmed can
            // surface as any of these three types, so they share one message.
            if (error is UserProfileChangedException || error is FileNotFoundException ||
                error is DirectoryNotFoundException)
                return L("The profile changed or was removed. Reopen the profile list and confirm the operation again.",
                    "配置已更改或移除。请重新打开配置列表，核对后再确认。");
            // This also catches subclasses of ArgumentException that were not matched earlier.
            if (error is ArgumentException)
                return L("Check the profile name and correct any highlighted settings before trying again.",
                    "请检查配置名称，并修正提示的设置后重试。");
            return L("Profile operation failed. Check file access or choose a different name, then try again.",
                "配置操作失败。请检查文件权限或使用其他名称后重试。");
        }

        /// <summary>
        /// Only one action can be pending: a second Ask overwrites the stored action and prompt.
        /// The button is re-enabled because a previous run may have left it disabled.
        /// </summary>
        private void Ask(string prompt, Action action)
        {
            _confirmedAction = action;
            _confirmPrompt.text = prompt;
            _confirm.gameObject.SetActive(true);
            _confirmButton.interactable = true;
            RenderStatus();
        }

        private void Confirm()
        {
            // The action is read into a local first. When nothing is pending, for example after
            // CancelConfirmation cleared it, the click does nothing.
            Action action = _confirmedAction;
            if (action != null) RunProfileAction(action);
        }

        private void CancelConfirmation()
        {
            ClearConfirmation();
            RenderStatus();
        }

        /// <summary>
        /// Unlike CancelConfirmation this does not call RenderStatus, so callers that re-render
        /// afterwards don't render twice.
        /// </summary>
        private void ClearConfirmation()
        {
            _confirmedAction = null;
            _confirm.gameObject.SetActive(false);
        }

        /// <summary>
        /// A null or empty text hides the strip and leaves its frame as it was. Otherwise the error
        /// flag picks amber text and border instead of cyan.
        /// </summary>
        private void SetNotice(string text, bool error = false)
        {
            _notice.text = text ?? "";
            _notice.color = error ? DspTheme.Amber : DspTheme.Cyan;
            if (!string.IsNullOrEmpty(text))
                _controls.Frame(_noticeStrip, DspTheme.CardFill, error ? DspTheme.AmberBorder : DspTheme.ActiveBorder, true);
            _noticeStrip.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// Only cancelled edits write _inputCancelledFrame; a normal submit leaves the stored frame
        /// number unchanged.
        /// </summary>
        private void TrackInputCancellation(InputField input)
        {
            input.onEndEdit.AddListener(_ =>
            {
                if (input.wasCanceled) _inputCancelledFrame = Time.frameCount;
            });
        }

        private void Heading(Transform parent, string text)
        {
            _controls.Label(parent, text, 18, SetupControls.Accent);
        }

        private void Paragraph(Transform parent, string text, Color? color = null)
        {
            _controls.Label(parent, text, 17, color ?? SetupControls.Muted);
        }

        /// <summary>
        /// Matching is by substring, and the first entry in ValidationTranslations order wins. An
        /// English key that contains a shorter key must therefore be listed before it. On a match
        /// the whole message becomes the Chinese text, not just the matched part. English mode and
        /// null return the input unchanged.
        /// </summary>
        private string FriendlyValidation(string message)
        {
            if (!_zh || message == null) return message;
            foreach (var translation in ValidationTranslations)
            {
                string english = translation.Item1;
                string chinese = translation.Item2;
                if (message.Contains(english)) return chinese;
            }
            return message;
        }

        private string L(string english, string chinese)
        {
            return _zh ? chinese : english;
        }

        /// <summary>
        /// The same curly double quotes are used in both languages.
        /// </summary>
        private static string Quote(string value)
        {
            return "“" + value + "”";
        }

        private static void ClearSelection(Transform root)
        {
            // The selection is cleared only when it lies inside root, so focus elsewhere on the
            // screen is kept.
            EventSystem eventSystem = EventSystem.current;
            GameObject selected = eventSystem != null ? eventSystem.currentSelectedGameObject : null;
            if (selected != null && selected.transform.IsChildOf(root))
                eventSystem.SetSelectedGameObject(null);
        }

        private static void ClearChildren(Transform root)
        {
            // Selection is cleared first so the EventSystem doesn't keep pointing at an object
            // about to be destroyed.
            ClearSelection(root);
            // Detaching a child removes it from root at once and lowers childCount, so the loop
            // runs backwards to keep each index valid.
            for (int i = root.childCount - 1; i >= 0; i--)
            {
                Transform child = root.GetChild(i);
                Destroy(child);
                // Unity destroys objects at the end of the frame; detaching now keeps the old
                // child out of this frame's layout and childCount.
                child.SetParent(null, false);
            }
        }

        private static void Destroy(Component component)
        {
            // Unity's overloaded == also treats an already destroyed component as null here.
            if (component == null) return;
            // Deactivating hides the object immediately, since the destroy itself is deferred.
            component.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(component.gameObject);
        }

        private bool ShowsOutsideLayout => ShowsOutsideLayoutFor(_draft);

        /// <summary>
        /// Returns true when any of these holds: a planned planetary layout exists, astrophysical
        /// rules are on, or the Master design uses varied surfaces. A null draft gives false,
        /// because every null-propagated comparison fails.
        /// </summary>
        internal static bool ShowsOutsideLayoutFor(NewGameSettings draft)
        {
            return draft?.Layout?.PlanetaryLayout != null || draft?.AstrophysicalRules == true ||
                draft?.Master?.UsesVariedSurface == true;
        }

        private string MasterStartMessage(GalaxyPreview preview)
        {
            // A block reason takes priority over the preview summary. An empty or null reason
            // means the start is allowed.
            string reason = preview.MasterStartBlockReason;
            if (string.IsNullOrEmpty(reason))
                return Summary(preview);
            return _zh ? ChineseMasterStartReason(reason) : reason;
        }

        internal static string ChineseMasterStartReason(string reason)
        {
            // Matching is exact, so these cases must equal the English reason text word for word.
            // Any other reason is returned in English.
            switch (reason)
            {
                case "Enable Experimental / EnableMovingStarSystems in the Titan Worlds config.":
                    return "旧版宽距多星需要在 [Experimental] 中启用 EnableMovingStarSystems。";
                case "Moving star systems currently require Peace mode. Turn off Dark Fog before previewing for start.":
                    return "旧版宽距多星仅支持和平模式。请在原版黑雾设置中关闭黑雾。";
                case "This older central multi-star contract requires Peace mode. Turn off Dark Fog to continue.":
                    return "此旧版中心多星契约仅支持和平模式。请在原版黑雾设置中关闭黑雾。";
                default:
                    return reason;
            }
        }

        private void ResetMasterEditor()
        {
            // The indices reset to 0 because RenderCentralMembers and RenderMasterOrbits index the
            // Stars and Orbits arrays with them directly. A new design may have fewer entries.
            _masterHostIndex = 0;
            _masterOrbitIndex = 0;
            _masterNumberText.Clear();
            _masterNumberErrors.Clear();
            _expandedPlanetaryWeights.Clear();
        }

        private string ActiveInputError()
        {
            return FindActiveInputError(_draft, ShowsOutsideLayout, _numberErrors, _masterNumberErrors, _zh);
        }

        /// <summary>
        /// Returns the first error that is visible in the current mode, or null. Number errors are
        /// checked first, then Master errors, each in dictionary enumeration order.
        /// </summary>
        internal static string FindActiveInputError(NewGameSettings draft, bool showsOutsideLayout,
            Dictionary<Number, string> numberErrors, Dictionary<string, string> masterNumberErrors, bool zh)
        {
            bool master = draft?.Mode == GenerationMode.Master;
            bool noviceManagesLayout = draft?.Layout?.PlanetaryLayout != null;
            bool outsideSettingsVisible = draft?.Expanded == true || master;

            foreach (KeyValuePair<Number, string> error in numberErrors)
            {
                // Stars and Seed errors are always eligible. Other layout numbers are skipped
                // when a virtual anchor is set, when the outside settings are hidden (neither
                // expanded nor Master), or when a planned planetary layout manages the planets.
                if (error.Key != Number.Stars && error.Key != Number.Seed &&
                    (draft?.VirtualAnchor == true || !outsideSettingsVisible || noviceManagesLayout))
                    continue;

                // In Master mode with the outside card shown, that card's Master fields edit the
                // outside layout, so errors from the layout-number inputs are not reported.
                if (master && showsOutsideLayout && error.Key != Number.Stars &&
                    error.Key != Number.Seed)
                    continue;

                // In Master mode without the outside card these fields can't be edited on this
                // screen, so the message points to Expert mode.
                if (master && error.Key != Number.Stars && error.Key != Number.Seed)
                    return error.Value + (zh ? " 请在专家模式中修正其余恒星的布局。" : " Fix the outside layout in Expert mode.");

                // For example, in Simple mode with Expanded set, no planned layout and an error on
                // GasGiants, the checks above pass and the message gains the Expert-mode hint.
                if (draft != null && draft.Mode == GenerationMode.Simple &&
                    (error.Key == Number.GasGiants || error.Key == Number.ParentLimit))
                    return error.Value + (zh ? " 请切换到专家模式调整。" : " Edit this in Expert mode.");

                return error.Value;
            }

            // Master errors matter only in Master mode, or in Expert mode with a planned layout
            // while the outside settings are visible.
            if (master ||
                (noviceManagesLayout && draft?.Mode == GenerationMode.Expert && outsideSettingsVisible))
            {
                foreach (KeyValuePair<string, string> error in masterNumberErrors)
                {
                    // Planetary rows are reported only when a planned layout exists. Birth rows
                    // are reported only in Master mode: in Expert mode a birth-row key has
                    // outsideRow false and master false, so it is skipped.
                    bool outsideRow = error.Key.StartsWith(PlanetaryOutsideKey, StringComparison.Ordinal);
                    bool birthRow = error.Key.StartsWith(PlanetaryBirthKey, StringComparison.Ordinal);
                    if (outsideRow || birthRow)
                    {
                        if (!noviceManagesLayout || (!outsideRow && !master)) continue;
                        return error.Value;
                    }
                    // Outside Master mode, no other Master key is shown.
                    if (!master) continue;
                    // With a planned layout, the birth star and outside cards render
                    // planetary-layout rows instead of the "star.1." and outside Master fields.
                    // Any leftover errors on those keys are therefore ignored.
                    if (noviceManagesLayout && (error.Key.StartsWith(OutsideMasterKeyPrefix, StringComparison.Ordinal) ||
                            error.Key.StartsWith("star.1.", StringComparison.Ordinal)))
                        continue;
                    // Outside-layout errors are hidden when the outside planets card is not
                    // rendered.
                    if (!showsOutsideLayout && error.Key.StartsWith(OutsideMasterKeyPrefix, StringComparison.Ordinal))
                        continue;
                    return error.Value;
                }
            }

            return null;
        }

        internal static void ApplyPresetInputs(NewGameSettings draft, GenerationPreset preset,
            Dictionary<Number, string> numberText, Dictionary<Number, string> numberErrors,
            Dictionary<string, string> masterText, Dictionary<string, string> masterErrors)
        {
            // After the preset overwrites the draft, pending text and errors for layout numbers
            // and outside Master fields are dropped, so none of them refers to a replaced value.
            GenerationPresets.Apply(draft, preset);
            ClearLayoutNumberInputs(numberText, numberErrors);
            ClearOutsideMasterInputs(masterText, masterErrors);
        }

        internal static void ToggleAstrophysicalRulesInputs(NewGameSettings draft,
            Dictionary<string, string> masterText, Dictionary<string, string> masterErrors)
        {
            // Visibility is sampled before and after the flip, and outside inputs are cleared only
            // if it changed. A null AstrophysicalRules counts as false and becomes true.
            bool active = ShowsOutsideLayoutFor(draft);
            draft.AstrophysicalRules = !draft.AstrophysicalRules.GetValueOrDefault();
            if (active != ShowsOutsideLayoutFor(draft))
                ClearOutsideMasterInputs(masterText, masterErrors);
        }

        internal static void CommitLayoutNumberEdit(Number number, int parsed, Action<int> set, bool sharesOutsideLayout,
            Dictionary<Number, string> numberErrors, Dictionary<string, string> masterText, Dictionary<string, string> masterErrors)
        {
            // The error is removed before the value is set, so a successful commit always clears
            // the stale message for this field.
            numberErrors.Remove(number);
            set(parsed);
            // When the outside layout is shared, layout numbers and outside Master fields edit the
            // same values. Committing one side discards the other side's pending text so it can't
            // show an outdated number.
            if (sharesOutsideLayout && Array.IndexOf(LayoutNumbers, number) >= 0)
                ClearOutsideMasterInputs(masterText, masterErrors);
        }

        internal static void CommitMasterNumberEdit(string key, double parsed, Action<double> set,
            bool sharesOutsideLayout, Dictionary<string, string> masterErrors,
            Dictionary<Number, string> numberText, Dictionary<Number, string> numberErrors)
        {
            masterErrors.Remove(key);
            set(parsed);
            // This is the mirror of CommitLayoutNumberEdit: an outside Master key clears the
            // layout-number inputs.
            if (sharesOutsideLayout && key.StartsWith(OutsideMasterKeyPrefix, StringComparison.Ordinal))
                ClearLayoutNumberInputs(numberText, numberErrors);
        }

        internal static void ClearLayoutNumberInputs(Dictionary<Number, string> numberText, Dictionary<Number, string> numberErrors)
        {
            // Only the numbers listed in LayoutNumbers are cleared; other Number entries keep
            // their text and errors.
            foreach (Number number in LayoutNumbers)
            {
                numberText.Remove(number);
                numberErrors.Remove(number);
            }
        }

        internal static void ClearOutsideMasterInputs(Dictionary<string, string> masterText, Dictionary<string, string> masterErrors)
        {
            RemovePrefixedKeys(masterText, OutsideMasterKeyPrefix);
            RemovePrefixedKeys(masterErrors, OutsideMasterKeyPrefix);
        }

        private static void RemovePrefixedKeys(Dictionary<string, string> entries, string prefix)
        {
            // Keys are gathered first so the dictionary isn't modified while its key collection is
            // being enumerated.
            if (entries.Count == 0) return;
            List<string> keys = new List<string>();
            foreach (string key in entries.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) keys.Add(key);
            foreach (string key in keys) entries.Remove(key);
        }

        private void RenderMasterSettings(Transform content)
        {
            MasterDesign design = _draft.Master;

            RectTransform templateCard = _controls.Card(content, "Starting system template card",
                L("Starting system template", "出生星系模板"));
            RectTransform row = null;
            string[] labels = {
                L("Single star", "单星"),
                L("Central binary", "中心双星"),
                L("Central triple", "中心三星"),
                L("Central quadruple (2+2)", "中心四星（2+2）")
            };
            // Buttons go two per row, and button i sets a template with i + 1 stars, so the four
            // labels map to 1 through 4 stars.
            for (int i = 0; i < labels.Length; i++)
            {
                if (i % 2 == 0) row = SetupControls.Row(templateCard);
                int count = i + 1;
                string label = labels[i];
                _controls.StyledButton(row, label, () =>
                {
                    CancelHunt();
                    // Clicking the active template does nothing.
                    if (design.Stars.Length == count) return;
                    // The replacement happens at once only when there are no custom stellar
                    // settings and no pending Master input errors. Otherwise it waits for
                    // confirmation.
                    if (!_hasCustomStellarSettings && _masterNumberErrors.Count == 0)
                        ReplaceMasterTemplate(count);
                    else
                        Ask(L("Replace the current starting system with ", "将当前出生星系替换为") + Quote(label) + "?", () =>
                            ReplaceMasterTemplate(count));
                }, active: design.Stars.Length == count);
            }
            // For example, a three-star design reads "3 stars in the starting system, 1–3 in other
            // systems."
            if (design.UsesGalaxyMultiplicity)
                Paragraph(templateCard, design.Stars.Length == 1
                    ? L("Every system has one star.", "全银河均为单星系。")
                    : _zh
                        ? "出生系有 " + design.Stars.Length + " 颗恒星，其他星系有 1–" + design.Stars.Length + " 颗。"
                        : design.Stars.Length + " stars in the starting system, 1–" + design.Stars.Length + " in other systems.");
            else
            {
                Paragraph(templateCard, L("This older design applies only to the starting system.", "这份旧版设计只作用于出生系。"));
                // The convert button appears only for older designs whose outside layout uses size
                // multipliers.
                if (_draft.Layout.UsesSizeMultipliers)
                    _controls.StyledButton(templateCard, L("Convert draft for Save as", "转换草稿后另存为"), UpgradeCentralDraft);
            }

            RectTransform seedCard = _controls.Card(content, "Master seed and scale card", L("Seed & scale", "种子与星系数量"));
            RenderSeedAndStarFields(seedCard, L("Number of systems", "星系数量"));

            RectTransform advanced = _controls.Card(content, "Master advanced card");
            // The toggle button's label arrow and active state both follow _showMasterDetails, and
            // clicking redraws the settings.
            _controls.StyledButton(advanced, _showMasterDetails
                ? L("▾ Detailed settings", "▾ 详细设置") : L("▸ Detailed settings", "▸ 详细设置"),
                () => { _showMasterDetails = !_showMasterDetails; RedrawMasterSettings(); },
                active: _showMasterDetails);
            // Everything below is built only while detailed settings are open.
            if (!_showMasterDetails) return;

            bool plannedOutsideLayout = _draft.Layout.PlanetaryLayout != null;
            // Without a planned layout the summary line depends on the outside card. When it is
            // shown, the line compares rocky maximum sizes for the birth and outside layouts.
            // Otherwise it shows the star count and outside bodies per system.
            if (ShowsOutsideLayout && !plannedOutsideLayout)
                Paragraph(advanced, L("Rocky primary maximum · starting system ", "岩质主行星最大尺寸 · 出生系 ") +
                    SizeMultiplierLabel(design.Stars[0].Layout.TerrestrialSizeSteps) +
                    L(" · all other systems ", " · 其余所有星系 ") + SizeMultiplierLabel(_draft.Layout.TerrestrialSizeSteps));
            else if (!plannedOutsideLayout)
                Paragraph(advanced, L("Stars in starting system", "出生星系恒星数") + "  " + design.Stars.Length +
                    "   ·   " + L("Outside layout", "其余恒星布局") + "  " + _draft.Layout.BodiesPerSystem + L(" bodies per system", " 天体／星系"));
            // The member editor also appears for a single star, but the orbit editor only for
            // central designs.
            if (design.IsCentral || design.Stars.Length == 1) RenderCentralMembers(content, design);
            if (design.IsCentral) RenderMasterOrbits(content, design);

            RectTransform master = _controls.Card(content, "Starting system planets card",
                L("Starting system's planets", "出生星系行星"), null, 7);
            // A planned layout replaces the birth star's Master fields with planetary-layout rows.
            // This is why FindActiveInputError ignores "star.1." errors in that case.
            if (plannedOutsideLayout)
                RenderPlanetaryLayout(master, design.Stars[0].Layout.PlanetaryLayout, birth: true);
            else
                RenderMasterLayout(master, "star.1.", design.Stars[0].Layout, varied: ShowsOutsideLayout);

            if (ShowsOutsideLayout)
            {
                RectTransform outside = _controls.Card(content, "Other system planets card",
                    L("Planets in all other systems", "其余星系行星"), null, 7);
                if (plannedOutsideLayout)
                    RenderPlanetaryLayout(outside, _draft.Layout.PlanetaryLayout, birth: false);
                else
                    RenderMasterLayout(outside, OutsideMasterKeyPrefix, _draft.Layout, varied: true);
            }
        }

        private void ReplaceMasterTemplate(int count)
        {
            MasterDesign previous = _draft.Master;
            // The new template is created first so its varied-surface flag can swap the outside
            // layout before the birth layout is carried over.
            MasterDesign design = MasterDesign.CreateVariedSurfaceTemplate(count);
            SwitchVariedOutsideLayout(design.UsesVariedSurface);
            P2Profile birthLayout = previous?.Stars[0].Layout;
            // The old birth layout is kept, as a clone, only when it uses size multipliers.
            // Otherwise the template's own layout stays.
            if (birthLayout != null && birthLayout.UsesSizeMultipliers)
            {
                birthLayout = birthLayout.Clone();
                // Moving into varied surfaces, the varied defaults are applied only if the birth
                // counts are untouched and still equal the ordinary ones.
                if (_draft.Layout.PlanetaryLayout == null &&
                    design.UsesVariedSurface && previous?.UsesVariedSurface != true &&
                    !_birthCountsCustomized && HasOrdinaryBodyDefaults(birthLayout))
                    MasterDesign.ApplyVariedSurfaceDefaults(birthLayout);
                // Moving out of varied surfaces, the counts are reset to the CreateNewGeneration
                // values only if they still equal the 15 bodies and 6 moons checked here.
                if (_draft.Layout.PlanetaryLayout == null &&
                    !design.UsesVariedSurface && previous?.UsesVariedSurface == true &&
                    !_birthCountsCustomized && birthLayout.BodiesPerSystem == 15 && birthLayout.MoonsPerSystem == 6)
                {
                    P2Profile ordinary = P2Profile.CreateNewGeneration();
                    birthLayout.BodiesPerSystem = ordinary.BodiesPerSystem;
                    birthLayout.MoonsPerSystem = ordinary.MoonsPerSystem;
                }
                design.Stars[0].Layout = birthLayout;
            }
            // This runs before stamping, so a birth planetary layout created here is in place as
            // the stars are stamped.
            PrepareMasterBirthLayout(_draft, design);
            // Every star inherits the draft layout's generator stamp, so all layouts in the design
            // carry the same value.
            foreach (MasterStar star in design.Stars)
                star.Layout.GeneratorVersionStamp = _draft.Layout.GeneratorVersionStamp;
            // The editor reset comes before RenderTab so the host and orbit indices are valid for
            // the new arrays.
            ResetMasterEditor();
            _hasCustomStellarSettings = false;
            _draft.Master = design;
            _legacyDesignDetails = null;
            // The draft no longer matches the selected profile, so the selection and name are
            // cleared.
            _selectedProfile = null;
            _profileName = "";
            SchedulePreview();
            RenderTab();
        }

        /// <summary>
        /// This does nothing without a planned outside layout. A missing birth planetary layout is
        /// created from the outside one. If both use a birth size, only BirthSizeSteps is copied
        /// from outside to birth, and the other birth settings are kept.
        /// </summary>
        internal static void PrepareMasterBirthLayout(NewGameSettings draft, MasterDesign master)
        {
            PlanetaryLayout plannedOutside = draft.Layout.PlanetaryLayout;
            if (plannedOutside == null) return;
            P2Profile birthLayout = master.Stars[0].Layout;
            if (birthLayout.PlanetaryLayout == null)
                birthLayout.PlanetaryLayout = PlanetaryLayout.CreateBirth(plannedOutside);
            else if (plannedOutside.UsesBirthSize && birthLayout.PlanetaryLayout.UsesBirthSize)
                birthLayout.PlanetaryLayout.BirthSizeSteps = plannedOutside.BirthSizeSteps;
        }

        /// <summary>
        /// Only body and moon counts are compared against a fresh CreateNewGeneration profile;
        /// other fields are ignored.
        /// </summary>
        private static bool HasOrdinaryBodyDefaults(P2Profile layout)
        {
            P2Profile ordinary = P2Profile.CreateNewGeneration();
            return layout.BodiesPerSystem == ordinary.BodiesPerSystem &&
                layout.MoonsPerSystem == ordinary.MoonsPerSystem;
        }

        /// <summary>
        /// This swaps _draft.Layout between the saved ordinary layout and a cached varied clone,
        /// and does nothing when a planned layout exists. The guards make repeat calls with the
        /// same flag no-ops, so the saved ordinary layout is never overwritten by the varied one.
        /// </summary>
        private void SwitchVariedOutsideLayout(bool active)
        {
            if (_draft.Layout.PlanetaryLayout != null) return;
            if (active && _ordinaryLayoutBeforeVaried == null)
            {
                _ordinaryLayoutBeforeVaried = _draft.Layout;
                // The varied clone is built once and kept, so edits to it survive switching away
                // and back.
                if (_variedOutsideLayout == null)
                {
                    _variedOutsideLayout = _draft.Layout.Clone();
                    // Varied defaults are applied only if no Master layout was loaded, no Bodies
                    // or Moons text is pending, and the counts still match the ordinary defaults.
                    if (!_loadedMasterLayout &&
                        !_numberText.ContainsKey(Number.Bodies) &&
                        !_numberText.ContainsKey(Number.Moons) &&
                        HasOrdinaryBodyDefaults(_variedOutsideLayout))
                        MasterDesign.ApplyVariedSurfaceDefaults(_variedOutsideLayout);
                }
                _draft.Layout = _variedOutsideLayout;
            }
            else if (!active && _ordinaryLayoutBeforeVaried != null)
            {
                // The original ordinary object is restored, not a copy, so its earlier values
                // return unchanged.
                _draft.Layout = _ordinaryLayoutBeforeVaried;
                _ordinaryLayoutBeforeVaried = null;
            }
        }

        private void UpgradeCentralDraft()
        {
            _draft.Master.UsesGalaxyMultiplicity = true;
            // Auto-fitting orbit spacing is enabled only for central designs; otherwise it is
            // switched off.
            _draft.Master.AutoFitCentralOrbits = _draft.Master.IsCentral;
            _selectedProfile = null;
            _profileName = "";
            SchedulePreview();
            RenderTab();
            SetNotice(L("The converted draft is ready. Use Save as to create a separate configuration.",
                "草稿已转换。使用另存为即可创建独立配置。"));
        }

        private void RenderMasterOrbits(Transform content, MasterDesign design)
        {
            RectTransform card = _controls.Card(content, "Stellar hierarchy editor card",
                L("Stellar hierarchy orbits", "恒星层级轨道"));
            if (design.UsesGalaxyMultiplicity)
            {
                RectTransform spacingMode = SetupControls.Row(card);
                // Exactly one of the two spacing choices is active, because both follow
                // AutoFitCentralOrbits.
                MasterChoice(spacingMode, L("Fit minimum spacing", "自动调整最小间距"), design.AutoFitCentralOrbits,
                    () => design.AutoFitCentralOrbits = true);
                MasterChoice(spacingMode, L("Use exact spacing", "使用指定间距"), !design.AutoFitCentralOrbits,
                    () => design.AutoFitCentralOrbits = false);
            }
            RectTransform orbitSelector = SetupControls.Row(card);
            for (int i = 0; i < design.Orbits.Length; i++)
            {
                int index = i;
                _controls.StyledButton(orbitSelector, NodeName(design.Orbits[index].Id), () =>
                {
                    _masterOrbitIndex = index;
                    RedrawMasterSettings();
                }, active: index == _masterOrbitIndex);
            }
            // _masterOrbitIndex indexes the array directly and relies on ResetMasterEditor having
            // set it within range for this design.
            MasterOrbit orbit = design.Orbits[_masterOrbitIndex];
            // Field keys take the form "orbit.<Id>.<field>", so each orbit keeps its own pending
            // text and errors.
            string orbitPrefix = "orbit." + orbit.Id + ".";
            Paragraph(card, NodeName(orbit.Id) + "  →  " + NodeName(orbit.LeftId) + " + " + NodeName(orbit.RightId));
            // The upper limit on separation is 16 AU for galaxy-multiplicity designs and 0.3 AU
            // for older ones.
            MasterNumberField(card, orbitPrefix + "separation", OrbitField(orbit, L("Separation (AU)", "间距（AU）")),
                0.02, design.UsesGalaxyMultiplicity ? 16.0 : 0.3, orbit.SeparationAu, value => orbit.SeparationAu = value, step: 0.01);
            MasterNumberField(card, orbitPrefix + "period", OrbitField(orbit, L("Orbital period multiplier", "公转周期倍率")),
                1.0, 8.0, orbit.PeriodMultiplier, value => orbit.PeriodMultiplier = value, step: 0.1);
            MasterNumberField(card, orbitPrefix + "inclination", OrbitField(orbit, L("Inclination (°)", "倾角（°）")),
                -90.0, 90.0, orbit.InclinationDegrees, value => orbit.InclinationDegrees = value, step: 1.0);
            // Phase takes 0 up to but not including 360.
            MasterNumberField(card, orbitPrefix + "phase", OrbitField(orbit, L("Phase (°)", "相位（°）")),
                0.0, 360.0, orbit.PhaseDegrees, value => orbit.PhaseDegrees = value, upperExclusive: true, step: 1.0);
        }

        private void RenderCentralMembers(Transform content, MasterDesign design)
        {
            RectTransform card = _controls.Card(content, "Central stellar members editor card",
                L("Central stars", "中心恒星成员"));
            RectTransform selector = SetupControls.Row(card);
            for (int i = 0; i < design.Stars.Length; i++)
            {
                int index = i;
                int id = design.Stars[index].Id;
                // The star Id becomes a letter: Id 1 gives 'A' and Id 2 gives 'B'.
                char letter = (char)('A' + id - 1);
                string label = letter + (id == 1 ? L(" · Birth star", " · 出生星") : "");
                // The birth star's button gets a width of 122 to fit the longer label; other
                // buttons pass 0.
                _controls.StyledButton(selector, label, () => { _masterHostIndex = index; RedrawMasterSettings(); }, id == 1 ? 122 : 0,
                    active: index == _masterHostIndex);
            }
            MasterStar star = design.Stars[_masterHostIndex];
            // The birth star offers no type choices, only the note.
            if (star.Id == 1)
            {
                Paragraph(card, L("A keeps the native birth star's type and appearance.", "A 保留原版出生星的星型和外观。"));
                return;
            }
            RectTransform basicTypes = SetupControls.Row(card);
            foreach (MasterSpectrum spectrum in BaseSpectra)
                MasterChoice(basicTypes, spectrum == MasterSpectrum.Vanilla
                    ? L("Random main sequence", "随机主序")
                    : spectrum.ToString(),
                    star.StellarType == MasterStellarType.Vanilla && star.Spectrum == spectrum,
                    () => { star.StellarType = MasterStellarType.Vanilla; star.Spectrum = spectrum; },
                    spectrum == MasterSpectrum.Vanilla ? 152 : 0,
                    SpectrumColor(spectrum));
            if (design.UsesGalaxyMultiplicity)
            {
                RectTransform extraTypes = SetupControls.Row(card);
                foreach (MasterSpectrum spectrum in GalacticSpectra)
                    MasterChoice(extraTypes, spectrum.ToString(),
                        star.StellarType == MasterStellarType.Vanilla && star.Spectrum == spectrum,
                        () => { star.StellarType = MasterStellarType.Vanilla; star.Spectrum = spectrum; },
                        accent: SpectrumColor(spectrum));
            }
            RectTransform remnants = SetupControls.Row(card);
            MemberTypeChoice(remnants, star, MasterStellarType.WhiteDwarf, L("White dwarf", "白矮星"));
            // White dwarf is always offered; giants, neutron stars and black holes appear only in
            // galaxy-multiplicity designs.
            if (design.UsesGalaxyMultiplicity)
            {
                MemberTypeChoice(remnants, star, MasterStellarType.BlueGiant, L("Blue giant", "蓝巨星"));
                MemberTypeChoice(remnants, star, MasterStellarType.RedGiant, L("Red giant", "红巨星"));
                RectTransform remnants2 = SetupControls.Row(card);
                MemberTypeChoice(remnants2, star, MasterStellarType.NeutronStar, L("Neutron star", "中子星"));
                MemberTypeChoice(remnants2, star, MasterStellarType.BlackHole, L("Black hole", "黑洞"));
            }
        }
    }
}
