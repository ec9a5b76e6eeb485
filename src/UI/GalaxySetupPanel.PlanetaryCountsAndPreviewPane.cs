/*
 * Builds the planetary-count inputs and the galaxy preview pane of the setup panel. Number fields
 * keep the raw typed text and a per-field error in two dictionaries, both keyed by a field key.
 * This lets an invalid draft survive a UI rebuild, while only parsed, in-range values reach the
 * draft models. Static helpers apply count, bounds and weight edits to a WeightedCount and report
 * whether the edit was accepted. RebuildPreview chooses between a dimmed stale preview, a status
 * message, or the full preview with highlights and a system switcher. Navigation callbacks change
 * _nav first and then call RebuildPreview so the pane redraws from the new state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TitanWorlds.Configuration;
using TitanWorlds.Models;
using TitanWorlds.Preview;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI
{
    internal sealed partial class GalaxySetupPanel : IDisposable
    {
        private void RenderPlanetaryChoice(
            Transform content,
            string key,
            bool exact,
            string exactLabel,
            string rangeLabel,
            Action<bool> change)
        {
            // Both buttons share one row, and the selected flag mirrors the current mode, so
            // exactly one of the pair is drawn as selected; the callback receives true for the
            // exact button and false for the range button. The typed fields under the key are
            // dropped, the preview is queued and the settings are redrawn in the new mode.
            RectTransform row = SetupControls.Row(content);
            Action<bool> choose = makeExact => { change(makeExact); ClearPlanetaryInputs(key); SchedulePreview(); RedrawMasterSettings(); };
            _controls.StyledButton(row, exactLabel, ()=>choose(true), 0, 32f, active: exact);
            _controls.StyledButton(row, rangeLabel, ()=>choose(false), 0, 32f, active: !exact);
        }

        private void RenderMoonParent(
            Transform content,
            string key,
            string parent,
            MoonPreference preference,
            int minimum = 0)
        {
            // The column is created under the given key and replaces content, so both fields below
            // are nested inside it rather than added to the caller's container.
            content = SetupControls.Column(content, key, 8f);
            // Getter and setter lambdas bind each field straight to the MoonPreference object, so
            // an accepted edit writes into that object and the stepper reads its live value;
            // capacity allows minimum to 8 and weight allows 0 to 1000.
            PlanetaryNumber(content, key+"capacity", parent+L(" capacity", "卫星上限"), minimum, 8,
                preference.Capacity, () => preference.Capacity,
                value => preference.Capacity = value);
            PlanetaryNumber(content, key+"affinity", parent+L(" weight", "权重"), 0, 1000,
                preference.Affinity, () => preference.Affinity,
                value => preference.Affinity = value);
        }

        private void PlanetaryNumber(
            Transform content,
            string key,
            string label,
            int min,
            int max,
            int value,
            Func<int> get,
            Action<int> change,
            string fieldLabel = null)
        {
            // The limits text is only shown beside the field; the actual bounds are enforced by
            // the parse check and the stepper clamp below.
            string limits = min+"–"+max;
            string text;
            // A cached draft text takes priority over the model value, so a half-typed or invalid
            // entry is shown again after the panel rebuilds instead of snapping back to the stored
            // number.
            if (!_masterNumberText.TryGetValue(key, out text)) {
                text = value.ToString(CultureInfo.InvariantCulture);
            }
            DraftStepper(content, label, limits, text, 12, 84f, edited => {
                // The error state is captured before this edit so RefreshNumericPreview can tell
                // whether the set of input errors changed as a result of it.
                string beforeError = ActiveInputError();
                bool changedValue = false;
                // The text is stored before validation, so even rejected input stays visible in
                // the field.
                _masterNumberText[key] = edited;
                int parsed;
                // NumberStyles.None accepts only digits, so a sign, spaces, separators or a
                // decimal point all fail here and produce the range error instead.
                if (!int.TryParse(edited, NumberStyles.None,
                    CultureInfo.InvariantCulture, out parsed) ||
                    parsed < min || parsed > max) {
                    _masterNumberErrors[key] = SyntaxError(fieldLabel ?? label, min, max, _zh);
                } else {
                    // The comparison runs before change() so it sees the old model value; an edit
                    // that re-enters the same number counts as unchanged.
                    changedValue = parsed != get();
                    change(parsed);
                    _masterNumberErrors.Remove(key);
                }
                RefreshNumericPreview(beforeError, changedValue);
            }, direction => Format(Math.Max(min, Math.Min(max, get()+direction))));
            // The field's error line is rendered under the field, using the same key that the edit
            // callback writes errors to.
            MasterFieldError(content, key);
        }

        private static string SyntaxError(string label, int min, int max, bool zh)
        {
            // The range string is only used by the Chinese message; the English message builds its
            // own wording from min and max.
            string range = min+"–"+max;
            return zh ? label+"：请输入 "+range+" 的整数。" : label+" requires a whole number from "+min+" to "+max+".";
        }

        private static string PendingRangeMessage(bool zh)
        {
            return zh ? "完成范围编辑后刷新预览。" : "Finish editing the range to refresh the preview.";
        }

        /// <summary>
        /// Validates one side of a min–max pair and applies it to counts only on commit, keeping
        /// draft text and errors in the given dictionaries under key+"minimum" and key+"maximum".
        /// It returns true when the pair was accepted. The changed output is true only when the
        /// stored bounds actually moved.
        /// </summary>
        internal static bool ApplyPlanetaryBoundsEdit(
            string key,
            bool editingMinimum,
            string text,
            bool commit,
            int minimum,
            int maximum,
            WeightedCount counts,
            Dictionary<string, string> numberText,
            Dictionary<string, string> numberErrors,
            string editedLabel,
            string rangeError,
            bool zh,
            out bool changed)
        {
            changed = false;
            string minimumKey = key+"minimum";
            string maximumKey = key+"maximum";
            string editedKey = editingMinimum ? minimumKey : maximumKey;
            string otherKey = editingMinimum ? maximumKey : minimumKey;
            // The edited side's allowed range is shifted by one so that minimum can never equal
            // maximum. For example, with bounds 0–8 the minimum field accepts 0–7 and the maximum
            // field accepts 1–8.
            int editedMinimum = editingMinimum ? minimum : minimum+1;
            int editedMaximum = editingMinimum ? maximum-1 : maximum;
            int otherMinimum = editingMinimum ? minimum+1 : minimum;
            int otherMaximum = editingMinimum ? maximum : maximum-1;
            // Draft text is recorded first so the field keeps what the user typed even when the
            // input is rejected below.
            numberText[editedKey] = text;
            int editedValue;
            if (!int.TryParse(text, NumberStyles.None,
                CultureInfo.InvariantCulture, out editedValue) ||
                editedValue < editedMinimum || editedValue > editedMaximum) {
                numberErrors[editedKey] = SyntaxError(editedLabel,
                    editedMinimum, editedMaximum, zh);
                return false;
            }
            // A valid value that is not yet committed is not applied to counts; the field shows a
            // pending note instead, so the preview waits until editing finishes.
            if (!commit) {
                numberErrors[editedKey] = PendingRangeMessage(zh);
                return false;
            }
            // The other side defaults to the stored bound, but a valid pending draft in the other
            // field takes its place. For example, with counts 2–5, a cached maximum draft of "4"
            // and a committed minimum of "1", the result is 1–4.
            int otherValue = editingMinimum ? counts.Maximum : counts.Minimum;
            bool otherWasValid = false;
            string otherText;
            int parsedOther;
            if (numberText.TryGetValue(otherKey, out otherText) &&
                int.TryParse(otherText, NumberStyles.None,
                CultureInfo.InvariantCulture, out parsedOther) &&
                parsedOther >= otherMinimum && parsedOther <= otherMaximum) {
                otherValue = parsedOther;
                otherWasValid = true;
            }
            int resultMinimum = editingMinimum ? editedValue : otherValue;
            int resultMaximum = editingMinimum ? otherValue : editedValue;
            // When the pair matches the stored bounds, UpdateCountBounds is skipped below, so
            // counts is left untouched.
            bool noChange = resultMinimum == counts.Minimum &&
                resultMaximum == counts.Maximum;
            // The pair is rejected when minimum is not below maximum, or when rebuilding the
            // weights would leave every value at zero. In either case the range error is attached
            // to the field being edited.
            if (resultMinimum >= resultMaximum || (!noChange &&
                !UpdateCountBounds(counts, resultMinimum, resultMaximum))) {
                numberErrors[editedKey] = rangeError;
                return false;
            }
            changed = !noChange;
            numberErrors.Remove(editedKey);
            // The other field's error is cleared only when its draft was valid and was used;
            // otherwise its own syntax error stays in place.
            if (otherWasValid) {
                numberErrors.Remove(otherKey);
            }
            return true;
        }

        /// <summary>
        /// Applies one per-value weight edit, kept under key+"weight."+value, and rebuilds the full
        /// weight array for minimum..maximum. counts is left unchanged when the edited text is
        /// invalid or when too few values would remain enabled.
        /// </summary>
        internal static bool ApplyPlanetaryWeightEdit(
            string key,
            int minimum,
            int maximum,
            int choice,
            string text,
            WeightedCount counts,
            Dictionary<string, string> numberText,
            Dictionary<string, string> numberErrors,
            string editedLabel,
            string zeroWeightError,
            bool zh,
            int minimumEnabled = 1)
        {
            string prefix = key+"weight.";
            string editedKey = prefix+choice;
            numberText[editedKey] = text;
            int edited;
            if (!int.TryParse(text, NumberStyles.None,
                CultureInfo.InvariantCulture, out edited) ||
                edited < 0 || edited > 1000) {
                numberErrors[editedKey] = SyntaxError(editedLabel,
                    0, 1000, zh);
                return false;
            }
            // Each slot is filled from the edited text, from a valid cached draft, or from the
            // stored weight, in that order. For example, with range 1–3, choice 2 and text "0", a
            // slot whose cached draft is "abc" falls back to counts.Weight for that value.
            int[] weights = new int[maximum-minimum+1];
            int enabled = 0;
            // Only keys whose text was valid are collected, so a field that still holds invalid
            // text keeps its error after this edit succeeds.
            List<string> validKeys = new List<string>();
            for (int value = minimum; value <= maximum; value++) {
                string valueKey = prefix+value;
                int resolved;
                if (value == choice) {
                    resolved = edited;
                    validKeys.Add(valueKey);
                } else {
                    string cachedText;
                    int cached;
                    if (numberText.TryGetValue(valueKey, out cachedText) &&
                        int.TryParse(cachedText, NumberStyles.None,
                        CultureInfo.InvariantCulture, out cached) &&
                        cached >= 0 && cached <= 1000) {
                        resolved = cached;
                        validKeys.Add(valueKey);
                    } else {
                        resolved = counts.Weight(value);
                    }
                }
                weights[value-minimum] = resolved;
                if (resolved > 0) {
                    enabled++;
                }
            }
            // minimumEnabled defaults to 1, so the edit is refused when it would set every weight
            // in the range to zero.
            if (enabled < minimumEnabled) {
                numberErrors[editedKey] = zeroWeightError;
                return false;
            }
            // Bounds and weights are replaced together, so any valid pending drafts for other
            // values are applied in the same step.
            counts.Minimum = minimum;
            counts.Maximum = maximum;
            counts.Weights = weights;
            foreach (string validKey in validKeys) {
                numberErrors.Remove(validKey);
            }
            return true;
        }

        private void ClearPlanetaryInputs(string prefix)
        {
            // Both the draft text and the errors under the prefix are removed, so the fields
            // re-read their values from the model on the next render.
            RemovePrefixedKeys(_masterNumberText, prefix);
            RemovePrefixedKeys(_masterNumberErrors, prefix);
        }

        private static void SetCountMode(WeightedCount counts, bool exact, int minimum, int maximum)
        {
            // Exact mode collapses the count onto the first value that counts allows, found by
            // FirstEnabled.
            if (exact) {
                SetExact(counts, FirstEnabled(counts));
            } else {
                // Range mode widens from the current minimum by one value within the limits. For
                // example, exact 3 with limits 0–8 gives 3–4, while exact 8 with a maximum of 8
                // gives 7–8.
                int upper = Math.Min(maximum, counts.Minimum+1);
                int lower = Math.Max(minimum, Math.Min(counts.Minimum, upper-1));
                // The return value is ignored here, so if the weights would all be zero the bounds
                // are simply left as they were.
                UpdateCountBounds(counts, lower, upper);
            }
        }

        private static void SetExact(WeightedCount counts, int value)
        {
            // Setting Weights to null leaves the count with a single value and no per-value weight
            // array.
            counts.Minimum = counts.Maximum = value;
            counts.Weights = null;
        }

        private static int FirstEnabled(WeightedCount counts)
        {
            // Returns the lowest value that counts allows, or Minimum if no value in the range is
            // allowed.
            for (int v = counts.Minimum; v <= counts.Maximum; v++) {
                if (counts.Allows(v)) {
                    return v;
                }
            }
            return counts.Minimum;
        }

        /// <summary>
        /// Checks a weighted range after one bound was moved in place. The edited bound must stay
        /// within minimum..maximum less the one value kept for the other bound. The weights are
        /// carried over from the end that was not edited, newly covered values start at 1, and at
        /// least one must stay positive. A refusal is recorded under key+"range" and leaves the
        /// weights alone; success clears it and drops weight drafts typed for the old range.
        /// </summary>
        private bool ConstrainWeightedBound(string key, WeightedCount counts, bool editingMinimum, int minimum, int maximum,
            Dictionary<string, string> numberText, Dictionary<string, string> numberErrors, string label, string parentContribution)
        {
            string rangeKey = key+"range";
            int lower = editingMinimum ? minimum : minimum+1;
            int upper = editingMinimum ? maximum-1 : maximum;
            int edited = editingMinimum ? counts.Minimum : counts.Maximum;
            if (edited < lower || edited > upper) {
                numberErrors[rangeKey] = SyntaxError(label, lower, upper, _zh);
                return false;
            }
            if (counts.Weights != null) {
                int length = counts.Weights.Length;
                int oldMinimum = editingMinimum ? counts.Maximum-length+1 : counts.Minimum;
                int[] weights = new int[counts.Maximum-counts.Minimum+1];
                bool enabled = false;
                for (int value = counts.Minimum; value <= counts.Maximum; value++) {
                    int old = value-oldMinimum;
                    weights[value-counts.Minimum] = old >= 0 && old < length ? counts.Weights[old] : 1;
                    enabled |= weights[value-counts.Minimum] > 0;
                }
                if (!enabled) {
                    numberErrors[rangeKey] = parentContribution;
                    return false;
                }
                counts.Weights = weights;
                RemovePrefixedKeys(numberText, key+"weight.");
            }
            numberErrors.Remove(rangeKey);
            return true;
        }

        /// <summary>
        /// Moves the bounds of counts and returns false, with counts untouched, when weighted
        /// values would all end up zero. When Weights is null, the bounds change and Weights stays
        /// null.
        /// </summary>
        internal static bool UpdateCountBounds(WeightedCount counts, int minimum, int maximum)
        {
            int[] weights = null;
            if (counts.Weights != null) {
                weights = new int[maximum-minimum+1];
                bool enabled = false;
                // Values inside the old range keep their weight, and newly added values start at
                // 1. For example, old range 2–4 with weights {0,3,0} moved to 3–6 gives {3,0,1,1}.
                for (int value = minimum; value <= maximum; value++) {
                    int weight = value >= counts.Minimum && value <= counts.Maximum ?
                        counts.Weight(value) : 1;
                    weights[value-minimum] = weight;
                    enabled |= weight > 0;
                }
                if (!enabled) {
                    return false;
                }
            }
            counts.Minimum = minimum;
            counts.Maximum = maximum;
            counts.Weights = weights;
            return true;
        }

        /// <summary>
        /// Sets one value's weight and rebuilds the array over minimum..maximum using counts.Weight
        /// for every other value. The change is refused, leaving counts untouched, if the result
        /// would have no positive weight.
        /// </summary>
        internal static bool ChangePlanetaryWeight(
            WeightedCount counts,
            int minimum,
            int maximum,
            int choice,
            int weight)
        {
            int[] weights = new int[maximum-minimum+1];
            bool enabled = false;
            for (int count = minimum; count <= maximum; count++) {
                int value = count == choice ? weight : counts.Weight(count);
                weights[count-minimum] = value;
                enabled |= value > 0;
            }
            if (!enabled) {
                return false;
            }
            counts.Minimum = minimum;
            counts.Maximum = maximum;
            counts.Weights = weights;
            return true;
        }

        private static string CountDescription(WeightedCount counts)
        {
            // Gives "2–5" for a range and just "3" for an exact count.
            return counts.Minimum != counts.Maximum ?
                counts.Minimum+"–"+counts.Maximum : counts.Minimum.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Summarises the enabled size steps, meaning those with a weight above zero, together with
        /// the most heavily weighted steps.
        /// </summary>
        private string SizeDescription(WeightedCount sizes)
        {
            var labels = new List<string>();
            var likely = new List<string>();
            int high = 0;
            for (int indexValue = sizes.Minimum; indexValue <= sizes.Maximum; indexValue++) {
                int weight = sizes.Weight(indexValue);
                if (weight <= 0)
                    continue;
                string label = SizeMultiplierLabel(indexValue);
                labels.Add(label);
                // A new highest weight discards the earlier leaders, so likely ends up holding
                // every label that ties for the top weight.
                if (weight > high) {
                    high = weight;
                    likely.Clear();
                }
                if (weight == high)
                    likely.Add(label);
            }
            // With no enabled step this returns an empty string, and with a single step it returns
            // just that label.
            if (labels.Count <= 1)
                return string.Join("", labels.ToArray());
            string result = labels[0]+"–"+labels[labels.Count-1]+
                L(string.Format(" · {0} enabled", labels.Count), string.Format(" · 共 {0} 档", labels.Count));
            // For example, weights {2,5,5} on three steps give "first–last · 3 enabled · most
            // likely" followed by the second and third labels. Equal weights on every step print
            // "equal weights" instead.
            result += likely.Count == labels.Count ?
                L(" · equal weights", " · 等权") :
                L(" · most likely ", " · 最常见 ")+string.Join(L(", ", "、"), likely.ToArray());
            return result;
        }

        private void RenderSimplePlanetarySummary(Transform content, PlanetaryLayout layout)
        {
            Paragraph(content, L("Primary planets "+CountDescription(layout.Primaries)+
                " (includes "+CountDescription(layout.Giants)+" giants) · moons "+
                CountDescription(layout.Moons),
                "主行星 "+CountDescription(layout.Primaries)+"（含巨星 "+CountDescription(layout.Giants)+"）· 卫星 "+
                CountDescription(layout.Moons)));
            // When RandomizeAllSizes is set, the same rocky size weights also cover moons, so the
            // label names both planets and moons.
            Paragraph(content, (layout.RandomizeAllSizes ?
                L("Rocky planet and moon sizes ", "岩质行星与卫星尺寸 ") :
                L("Rocky primary sizes ", "岩质主行星尺寸 "))+SizeDescription(layout.RockySizes));
            Paragraph(content, L("Gas / ice giant sizes ", "气态／冰巨星尺寸 ")+SizeDescription(layout.GiantSizes));
        }

        private void RebuildPreview(bool resetScroll = false, bool focusSystemList = false)
        {
            // Nothing is drawn while the panel is closed or before the right-hand scroll view
            // exists.
            if (!IsOpen || _rightScroll == null) {
                return;
            }
            string inputError = ActiveInputError();
            PreviewStatus status = _previews.Status;
            GalaxyPreview result = _previews.Result;
            // A scroll view that is hidden in the hierarchy is left alone, so rebuilding is
            // deferred until it is visible.
            if (!_rightScroll.gameObject.activeInHierarchy) {
                return;
            }
            RectTransform content = _rightScroll.content;
            ClearChildren(_rightHighlights);
            ClearChildren(_rightBar);
            _rightHighlights.gameObject.SetActive(false);
            _rightBar.gameObject.SetActive(false);
            // The highlight area and switcher bar are always rebuilt from scratch, and scroll
            // inertia is stopped so the new layout does not inherit old momentum.
            _rightScroll.StopMovement();
            // The preview counts as current only when there is no input error, no preview failure,
            // the status is Succeeded and a result exists.
            bool currentPreview =
                inputError == null &&
                _previewFailure == null &&
                status == PreviewStatus.Succeeded &&
                result != null;
            // Once a preview has been shown, a non-current state keeps the old content dimmed and
            // non-interactive under an amber banner that gives the reason. The method returns
            // before clearing content, so the last good preview stays visible.
            if (_hasRenderedPreview && !currentPreview) {
                _rightHighlights.gameObject.SetActive(true);
                _previewContentState.alpha = 0.6f;
                _previewContentState.interactable = false;
                string issue;
                if (inputError != null) {
                    issue = L("Correct the highlighted settings to refresh.",
                        "修正标注的输入后将刷新。");
                } else if (_previewFailure != null) {
                    issue = _previewFailure;
                } else if (status == PreviewStatus.Failed) {
                    issue = FriendlyValidation(_previews.Error);
                } else {
                    issue = L("Updating for the current settings…",
                        "正在按当前设置更新…");
                }
                RectTransform stale = _controls.Card(_rightHighlights, "Previous preview", null, null, 12, 5, 8f);
                Paragraph(stale, L("Previous preview · ",
                    "上次有效预览 · ")+issue,
                    DspTheme.Amber);
                return;
            }
            // From here on, content is replaced. Before any preview has been rendered, these
            // checks pick one message in this order: input error, preview failure, failed status,
            // pending work, then a plain placeholder.
            _previewContentState.alpha = 1;
            _previewContentState.interactable = true;
            ClearChildren(content);
            if (inputError != null) {
                RenderPreviewMessage(content, L("Check the settings", "请检查配置"),
                    inputError, true);
                return;
            }
            if (_previewFailure != null) {
                RenderPreviewMessage(content, L("Preview unavailable", "预览不可用"),
                    _previewFailure, true, L("Retry preview", "重试预览"));
                return;
            }
            if (status == PreviewStatus.Failed) {
                RenderPreviewMessage(content, L("Preview failed", "预览失败"),
                    FriendlyValidation(_previews.Error), true, L("Retry preview", "重试预览"));
                return;
            }
            // A request queued for the next frame counts as pending work too. In that case the
            // message reads "Computing" unless the status itself is Pending.
            if (status == PreviewStatus.Pending || status == PreviewStatus.Computing ||
                _requestForNextFrame != null) {
                RenderPreviewMessage(content, L("Live preview", "实时预览"),
                    status == PreviewStatus.Pending ?
                    L("Waiting for edits…", "等待输入结束…") :
                    L("Computing preview…", "正在计算预览…"));
                return;
            }
            if (status != PreviewStatus.Succeeded || result == null) {
                RenderPreviewMessage(content, L("Live preview", "实时预览"),
                    L("A preview will appear here when the settings pass validation.",
                    "设置通过校验后，预览会显示在这里。"), false,
                    L("Refresh preview", "刷新预览"));
                return;
            }
            // ClampSystems receives the system count before SystemIndex is used below to pick
            // result.Systems for the detail view.
            _nav.ClampSystems(result.Systems.Count);
            // Setting this flag switches later non-current states to the dimmed stale-preview path
            // instead of replacing the content.
            _hasRenderedPreview = true;
            bool overviewMode = _nav.SubView == PreviewSubView.Overview;
            // Seed highlights appear only in overview mode, while the switcher bar appears in both
            // modes.
            _rightHighlights.gameObject.SetActive(overviewMode);
            _rightBar.gameObject.SetActive(true);
            if (overviewMode) {
                RenderSeedHighlights(_rightHighlights, result);
            }
            RenderPreviewSwitcher(_rightBar, result);
            if (resetScroll) {
                ResetPreviewScroll();
            }
            if (_nav.SubView == PreviewSubView.Overview) {
                RectTransform overview = RenderGalaxyOverview(content, result);
                if (focusSystemList) {
                    // A Button may retain focus after its click.  Layout
                    // rebuilding alone does not move a ScrollRect; explicitly
                    // bring the actionable system list into view after the
                    // replacement layout so the click remains unmistakable.
                    SetupControls.ScrollToChild(_rightScroll, overview);
                }
            } else {
                RectTransform detail = RenderSystemDetail(content, result,
                    result.Systems[_nav.SystemIndex]);
                if (resetScroll && detail != null) {
                    // A freshly rendered detail must start at its beginning;
                    // scrollability is independent of the pointer location.
                    LayoutRebuilder.ForceRebuildLayoutImmediate(
                        (RectTransform)_rightScroll.transform.parent);
                    SetupControls.ScrollToChild(_rightScroll, detail);
                }
            }
        }

        private void ResetPreviewScroll()
        {
            // Moves the scroll content back to its origin, which discards the current scroll
            // offset.
            _rightScroll.content.anchoredPosition = Vector2.zero;
        }

        private void RenderPreviewMessage(
            Transform content,
            string title,
            string message,
            bool warning = false,
            string retry = null)
        {
            // Message cards always start from an unscrolled position, so a message cannot be left
            // outside the visible area.
            ResetPreviewScroll();
            RectTransform card = _controls.Card(content, "Preview state", title,
                warning ? (Color?)DspTheme.AmberBorder : null, 12, 10, 8f);
            Paragraph(card, message, warning ? DspTheme.Amber : DspTheme.Muted);
            if (retry != null) {
                // The retry button calls SchedulePreview, which requests a new preview instead of
                // redrawing the current one.
                _controls.StyledButton(card, retry, SchedulePreview, 142f, 29f);
            }
        }

        private void RenderSeedHighlights(Transform content, GalaxyPreview preview)
        {
            PreviewHighlights highlights = preview.Highlights;
            // Without highlights, no highlight card is created at all.
            if (highlights == null)
                return;
            RectTransform card = _controls.Card(content, "Current seed highlights",
                L("Current seed highlights", "当前种子亮点"), null, 12, 6, 4f);
            // A virtual-anchor galaxy shows a single anchor line, with a jump button only when a
            // birth system exists, and skips all preset-specific lines.
            if (preview.VirtualAnchor) {
                HighlightLine(card,
                    L("Stationary virtual anchor · no sunlight, solar power or Dyson systems",
                    "静止虚拟锚点 · 无日照、太阳能和戴森系统"),
                    highlights.HasBirthSystem ? L("View rogue start", "查看流浪出生系") : null,
                    highlights.BirthStarId);
                return;
            }
            // The draft is matched against the known presets to pick the lines that suit it. A
            // preset without a case here, or no match at all, falls through to the generic summary
            // at the end.
            GenerationPreset? preset = GenerationPresets.Match(_draft);
            if (preset.HasValue) {
                switch (preset.Value) {
                case GenerationPreset.LargeWorlds:
                    // When the birth system holds the galaxy's largest rocky body, one line covers
                    // both; otherwise a birth line, or a "No birth system" note, is followed by a
                    // separate galaxy line.
                    if (highlights.BirthAndGalaxyLargestSame) {
                        RockyHighlightLine(card,
                            L("Largest rocky in the galaxy · also in the starting system",
                            "全银河最大岩质天体 · 出生星系也有"),
                            highlights.GalaxyLargestRocky,
                            highlights.GalaxyLargestRockyTieCount);
                    } else {
                        if (highlights.HasBirthSystem) {
                            RockyHighlightLine(card,
                                L("Largest rocky in the starting system",
                                "出生星系内最大岩质天体"),
                                highlights.BirthLargestRocky,
                                highlights.BirthLargestRockyTieCount, true);
                        } else {
                            PreviewCopy(card, L("No birth system", "无出生星系"));
                        }
                        RockyHighlightLine(card,
                            L("Largest rocky · galaxy", "全银河最大岩质天体"),
                            highlights.GalaxyLargestRocky,
                            highlights.GalaxyLargestRockyTieCount);
                    }
                    return;
                case GenerationPreset.MoonRich:
                    MoonHighlightLine(card, highlights.MostMoonsParent);
                    return;
                case GenerationPreset.MorePlanets:
                    PrimaryRangeHighlight range =
                        highlights.PeripheralPrimaryRange;
                    // Without peripheral systems there is no primary-planet range to show, so only
                    // a note is printed.
                    if (!range.HasPeripheralSystems) {
                        PreviewCopy(card,
                            L("No peripheral systems for a primary-planet range.",
                            "无外围星系，主行星范围为空。"));
                        return;
                    }
                    HighlightLine(card,
                        L(string.Format("Outer systems · {0}–{1} primaries (moons excluded)",
                        range.MinPrimaries, range.MaxPrimaries),
                        string.Format("外围星系 · {0}–{1} 颗主行星（不含卫星）",
                        range.MinPrimaries, range.MaxPrimaries)),
                        L("View most primaries", "查看最多主行星系"),
                        range.MaxPrimariesStarId);
                    return;
                case GenerationPreset.Mixed:
                    SystemBirthSummary birth = highlights.BirthSummary;
                    if (birth == null) {
                        PreviewCopy(card, L("No birth system", "无出生星系"));
                        return;
                    }
                    // The Locate target includes the largest rocky body only when one exists;
                    // otherwise the jump goes to the birth system alone.
                    string sizeText = birth.LargestRocky == null ?
                        L("no rocky bodies", "无岩质天体") :
                        L("largest rocky ", "最大岩质 ")+
                        SizeText(birth.LargestRocky.SizeMultiplier, birth.LargestRocky.Radius);
                    HighlightLine(card, L(string.Format("Birth #{0} · {1} primaries · {2} moons",
                        birth.StarId, birth.PrimaryCount, birth.MoonCount),
                        string.Format("出生系 #{0} · {1} 颗主行星 · {2} 颗卫星",
                        birth.StarId, birth.PrimaryCount, birth.MoonCount))+" · "+sizeText,
                        L("View birth system", "查看出生星系"), birth.StarId,
                        birth.LargestRocky != null ?
                        (int?)birth.LargestRocky.BodyId : null);
                    return;
                case GenerationPreset.Vanilla:
                    HighlightLine(card, L(string.Format("Vanilla-equivalent layout · {0} systems · {1} bodies",
                        preview.StarCount, preview.TotalBodies),
                        string.Format("原版等价布局 · {0} 个星系 · {1} 个天体",
                        preview.StarCount, preview.TotalBodies)),
                        highlights.HasBirthSystem ? L("View birth system", "查看出生星系") : null,
                        highlights.BirthStarId);
                    return;
                }
            }
            PreviewCopy(card, L(string.Format("{0} systems · {1} bodies",
                preview.StarCount, preview.TotalBodies),
                string.Format("{0} 个星系 · {1} 个天体", preview.StarCount, preview.TotalBodies)));
            RockyHighlightLine(card,
                L("Largest rocky · galaxy", "全银河最大岩质天体"),
                highlights.GalaxyLargestRocky,
                highlights.GalaxyLargestRockyTieCount);
            MoonHighlightLine(card, highlights.MostMoonsParent);
        }

        private void RockyHighlightLine(Transform card, string scope,
            RockyHighlight rocky, int ties, bool birthOnly = false)
        {
            // A missing highlight still prints a line under its scope, so the card shows that no
            // rocky bodies were found.
            if (rocky == null) {
                PreviewCopy(card, scope+" · "+L("No rocky bodies", "无岩质天体"));
                return;
            }
            string size = SizeText(rocky.SizeMultiplier, rocky.Radius)+" · "+
                BodySizeLabel(rocky.SizeCategory, rocky.IsMoon);
            RectTransform row = SetupControls.Row(card);
            LayoutElement rowLayout = row.GetComponent<LayoutElement>();
            // A preferred height of -1 and no forced child height let the row grow to fit the
            // two-line value column instead of keeping a fixed row height.
            rowLayout.preferredHeight = -1f;
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            RectTransform values = SetupControls.Column(row, "Rocky highlight", 1f);
            // The flexible width makes the value column take the spare space, which pushes the
            // buttons to the right edge.
            values.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            _controls.Label(values, size, 18, DspTheme.Ink);
            _controls.Label(values, scope+" · "+PreviewLocation(rocky.StarId,
                rocky.BodyId), 13, DspTheme.Muted);
            _controls.StyledButton(row, L("Locate", "定位查看"), () => JumpToHighlight(
                rocky.StarId, rocky.BodyId), 82, 30f);
            // The "View all" button appears only when more than one body ties for largest.
            // Birth-only lines filter by BirthLargestRocky, and galaxy lines filter by
            // GalaxyLargestRocky.
            if (ties > 1) {
                _controls.StyledButton(row, L(string.Format("View all {0}", ties),
                    string.Format("查看全部 {0} 颗", ties)), () => {
                    _nav.Filter = birthOnly ? SystemListFilter.BirthLargestRocky :
                        SystemListFilter.GalaxyLargestRocky;
                    // Rebuilding with both flags set resets the scroll and then brings the
                    // filtered system list into view.
                    RebuildPreview(true, true);
                }, 112, 30f);
            }
        }

        private string PreviewLocation(int starId, int bodyId)
        {
            string system = L(string.Format("System {0}", starId),
                string.Format("星系 {0}", starId));
            // This is a linear search by star and body id. A planet shows its orbit, and a moon
            // shows its parent's orbit plus its own moon orbit. If no body matches, only the
            // system name is returned.
            foreach (SystemPreview candidateSystem in _previews.Result.Systems) {
                if (candidateSystem.StarId != starId) {
                    continue;
                }
                foreach (OrbitPreview body in candidateSystem.Bodies) {
                    if (body.Id != bodyId) {
                        continue;
                    }
                    if (!body.IsMoon) {
                        return system+L(string.Format(" · orbit {0}", body.OrbitIndex),
                            string.Format(" · 轨道 {0}", body.OrbitIndex));
                    }
                    foreach (OrbitPreview parent in candidateSystem.Bodies) {
                        if (parent.Id == body.ParentId) {
                            return system+L(string.Format(" · orbit {0} · moon orbit {1}",
                                parent.OrbitIndex, body.OrbitIndex),
                                string.Format(" · 轨道 {0} · 卫星轨道 {1}",
                                parent.OrbitIndex, body.OrbitIndex));
                        }
                    }
                    // If the moon's parent is not in the system's body list, only the moon orbit
                    // is shown.
                    return system+L(string.Format(" · moon orbit {0}", body.OrbitIndex),
                        string.Format(" · 卫星轨道 {0}", body.OrbitIndex));
                }
            }
            return system;
        }

        private void MoonHighlightLine(Transform card, MoonParentHighlight moonParent)
        {
            // A null parent means no body in the seed has direct moons, so a plain note is shown
            // in place of a Locate button.
            if (moonParent == null) {
                PreviewCopy(card, L("This seed has no direct moons.", "当前种子没有直接卫星。"));
                return;
            }
            HighlightLine(card, L(string.Format("Most direct moons · {0}", moonParent.MoonCount),
                string.Format("直接卫星最多 · {0} 颗", moonParent.MoonCount))+"\n"+
                PreviewLocation(moonParent.StarId, moonParent.BodyId), L("Locate", "定位查看"),
                moonParent.StarId, moonParent.BodyId, 82f);
        }

        private string SizeText(double? multiplier, double radius)
        {
            string text = PreviewHighlights.FormatMultiplier(multiplier, radius);
            // FormatMultiplier returns "—" when the size is unknown, and that marker is replaced
            // with readable text here.
            return text == "—" ? L("Size unknown", "尺寸未知") : text;
        }

        private void HighlightLine(Transform card, string text, string jump,
            int starId, int? bodyId = null, float jumpWidth = 154f)
        {
            // Without a jump label, the line is plain text with no button.
            if (jump == null) {
                PreviewCopy(card, text);
                return;
            }
            RectTransform line = SetupControls.Row(card);
            LayoutElement lineLayout = line.GetComponent<LayoutElement>();
            // The minimum height keeps the row at least as tall as its 28-pixel button, while the
            // preferred height of -1 lets longer text grow the row.
            lineLayout.minHeight = 28f;
            lineLayout.preferredHeight = -1f;
            line.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            Text copy = PreviewCopy(line, text);
            copy.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            _controls.StyledButton(line, jump, () => JumpToHighlight(starId, bodyId),
                jumpWidth, 28f, active: true);
        }

        private bool JumpToHighlight(int starId, int? bodyId)
        {
            // When JumpTo rejects the target, for example because no result exists and a null
            // system list is passed, nothing is redrawn.
            if (!_nav.JumpTo(_previews.Result?.Systems, starId, bodyId)) {
                return false;
            }
            RebuildPreview(true);
            return true;
        }

        private void RenderPreviewSwitcher(Transform content, GalaxyPreview preview)
        {
            int count = preview.Systems.Count;
            RectTransform row = SetupControls.Row(content);
            _controls.StyledButton(row, L("Galaxy overview", "全银河概览"), BackToGalaxyOverview, 0,
                32f, active: _nav.SubView == PreviewSubView.Overview);
            // The position suffix such as " · 3 / 12" is added only when systems exist; with zero
            // systems the detail button is disabled.
            string detail = count > 0 ?
                " · "+(_nav.SystemIndex+1)+" / "+count : "";
            _controls.StyledButton(row, L("System detail", "星系详情")+detail,
                () => SelectPreviewSystem(_nav.SystemIndex, count), 0, 32f,
                active: _nav.SubView == PreviewSubView.Detail)
                .interactable = count > 0;
            // The previous button is disabled on the first system, and the next button is disabled
            // on the last.
            _controls.StyledButton(row, "‹", () => StepPreviewSystem(-1, count), 30,
                32f).interactable = _nav.SystemIndex > 0;
            _controls.StyledButton(row, "›", () => StepPreviewSystem(1, count), 30,
                32f).interactable = _nav.SystemIndex+1 < count;
            if (_nav.SubView == PreviewSubView.Overview) {
                RenderOverviewFilters(content, preview);
            }
        }

        private void BackToGalaxyOverview()
        {
            // Each navigation handler updates _nav first and then rebuilds with the scroll reset,
            // so the new view starts at its top.
            _nav.BackToOverview();
            RebuildPreview(true);
        }

        private void SelectPreviewSystem(int index, int count)
        {
            _nav.SelectSystem(index, count);
            RebuildPreview(true);
        }

        private void StepPreviewSystem(int delta, int count)
        {
            _nav.StepSystem(delta, count);
            RebuildPreview(true);
        }

    }
}
