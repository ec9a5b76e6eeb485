/*
 * Builds the stellar and planetary controls of the settings tab and the starting-system preview
 * cards. Number fields keep the raw typed text in _masterNumberText and the validation messages in
 * _masterNumberErrors, both keyed by a dotted path. A valid entry is committed; an invalid one
 * only records an amber inline error and leaves the model untouched. Choice buttons and weight
 * toggles change the model and then call RedrawMasterSettings, which rebuilds the whole tab, so
 * each control reads its state back from the model and the dictionaries. Edits that change a value
 * or the visible error schedule a new preview, which shows member cards, a sampled orbit chart and
 * the Dyson range.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using TitanWorlds.Models;
using TitanWorlds.Preview;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.UI
{
    internal sealed partial class GalaxySetupPanel : IDisposable
    {
        /// <summary>
        /// Picking a type also resets Spectrum to Vanilla, so a spectrum chosen under the old type
        /// does not carry over. Blue and red giants borrow the B and M spectrum colours. Any type
        /// not listed in the switch falls back to the lavender colour.
        /// </summary>
        private void MemberTypeChoice(Transform row, MasterStar star, MasterStellarType type, string label)
        {
            MasterChoice(row, label, star.StellarType == type, () => { star.StellarType = type; star.Spectrum = MasterSpectrum.Vanilla; }, 0f,
                type switch { MasterStellarType.WhiteDwarf => new Color32(215, 232, 255, 255), MasterStellarType.BlueGiant => SpectrumColor(MasterSpectrum.B),
                    MasterStellarType.RedGiant => SpectrumColor(MasterSpectrum.M), MasterStellarType.NeutronStar => new Color32(224, 194, 251, 255), _ => new Color32(182, 169, 217, 255) });
        }
        /// <summary>
        /// Maps the O through M spectra to accent colours. Any other value, Vanilla included, falls
        /// back to the muted theme colour.
        /// </summary>
        private static Color SpectrumColor(MasterSpectrum spectrum)
        {
            return spectrum switch
            {
                MasterSpectrum.M => new Color32(254, 146, 128, 255),
                MasterSpectrum.K => new Color32(251, 179, 125, 255),
                MasterSpectrum.G => new Color32(247, 219, 143, 255),
                MasterSpectrum.F => new Color32(251, 237, 198, 255),
                MasterSpectrum.A => new Color32(214, 229, 255, 255),
                MasterSpectrum.B => new Color32(161, 201, 255, 255),
                MasterSpectrum.O => new Color32(160, 171, 255, 255),
                _ => DspTheme.Muted,
            };
        }

        /// <summary>
        /// The key prefix keeps each layout's draft text and errors apart. Only the layout keyed
        /// "star.1." sets _birthCountsCustomized, and only for total bodies and moons, not for the
        /// parent limit or the giant count. All four fields take whole numbers with inclusive
        /// bounds: bodies 10–18, moons 1–16, moons per parent 1–3, giants 1–2.
        /// </summary>
        private void RenderMasterLayout(Transform content, string key, P2Profile layout, bool varied)
        {
            MasterNumberField(content, key + "bodies", L("Total bodies", "总天体数"), 10, 18, layout.BodiesPerSystem, value =>
            {
                layout.BodiesPerSystem = (int)value;
                if (key == "star.1.") _birthCountsCustomized = true;
            }, true, false, 1);
            MasterNumberField(content, key + "moons", L("Moons", "卫星数"), 1, 16, layout.MoonsPerSystem, value =>
            {
                layout.MoonsPerSystem = (int)value;
                if (key == "star.1.") _birthCountsCustomized = true;
            }, true, false, 1);
            MasterNumberField(content, key + "parentLimit", L("Moons per parent limit", "单个父体卫星上限"), 1, 3, layout.MaxMoonsPerParent,
                value => layout.MaxMoonsPerParent = (int)value, true, false, 1);
            MasterNumberField(content, key + "gas", L("Gas / ice giants", "气态／冰巨星数"), 1, 2, layout.GasGiantsPerSystem,
                value => layout.GasGiantsPerSystem = (int)value, true, false, 1);
            RenderLayoutSizeChoices(content, layout, RedrawMasterSettings, varied);
        }

        /// <summary>
        /// The ✓ prefix appears only when an accent is given. An unselected accented button instead
        /// gets its text tinted with the accent.
        /// </summary>
        private void MasterChoice(Transform row, string label, bool selected, Action edit, float width = 0, Color? accent = null)
        {
            var button = _controls.StyledButton(row, selected && accent.HasValue ? "✓ " + label : label, () =>
            {
                // selected is captured at render time. It stays current because every accepted
                // click redraws the tab, so clicking the active option does nothing and triggers
                // no preview.
                if (selected) return;
                // Order matters: the edit runs before SchedulePreview and RedrawMasterSettings so
                // that both see the new model.
                _hasCustomStellarSettings = true; edit(); SchedulePreview(); RedrawMasterSettings();
            }, width, 32, false, selected, accent);
            if (!selected && accent.HasValue) button.GetComponentInChildren<Text>().color = accent.Value;
        }

        /// <summary>
        /// If draft text exists for the key, it is shown instead of the model value, so an invalid
        /// entry survives a redraw rather than snapping back. committed starts at the model value
        /// and follows each accepted edit made within this render.
        /// </summary>
        private void MasterNumberField(Transform content, string key, string label, double min, double max,
            double value, Action<double> set, bool whole = false, bool upperExclusive = false, double step = 1)
        {
            // For example, min 1 and max 3 show "1–3", while the exclusive form shows "1 ≤ x < 3".
            string range = upperExclusive ? Format(min) + " ≤ x < " + Format(max) : Format(min) + "–" + Format(max);
            if (!_masterNumberText.TryGetValue(key, out string text)) text = Format(value);
            double committed = value;
            DraftStepper(content, label, range, text, 20, whole ? 84 : 112, edited =>
            {
                // The error is captured before the edit so RefreshNumericPreview can tell whether
                // the visible error changed.
                string before = ActiveInputError(); bool valueChanged = false;
                // The raw text is stored whether or not it parses, which keeps a half-typed value
                // on screen.
                _masterNumberText[key] = edited;
                // Parsing uses the invariant culture and allows only a decimal point and a leading
                // sign, so "1,5" and "1e2" fail. For bodies (10–18, whole), "18" and "12.0" are
                // accepted, "19" fails the range and "12.5" fails the whole-number test.
                if (double.TryParse(edited, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out double parsed) && parsed >= min &&
                    (upperExclusive ? parsed < max : parsed <= max) && (!whole || parsed == Math.Truncate(parsed)))
                {
                    // An orbit.* key marks the stellar settings as customised only when the parsed
                    // number really differs from the committed one.
                    valueChanged = parsed != committed;
                    if (valueChanged && key.StartsWith("orbit.", StringComparison.Ordinal)) _hasCustomStellarSettings = true;
                    CommitMasterNumberEdit(key, parsed, set, _ordinaryLayoutBeforeVaried is null, _masterNumberErrors, _numberText, _numberErrors);
                    // Later steps and change checks compare against the newly accepted value.
                    committed = parsed;
                }
                else
                    _masterNumberErrors[key] = label + (whole ? L(" requires a whole number in ", " 请输入范围内的整数 ") : L(" requires a value in ", " 请输入范围内的数值 ")) + range + ".";
                // This runs on both valid and invalid input, so the error labels always refresh.
                RefreshNumericPreview(before, valueChanged);
            }, direction =>
            {
                // Stepping starts from the committed value, not from the typed text. Rounding to
                // 12 decimals removes float drift such as 0.1 + 0.2. For moons (1–16) at 16, +1
                // gives 17, which is clamped back to 16.
                double next = Math.Round(committed + direction * step, 12);
                // Clamping to an exclusive maximum would produce the forbidden max itself, so the
                // step keeps the current value instead.
                if (upperExclusive && next >= max) return Format(committed);
                return Format(Math.Max(min, Math.Min(max, next)));
            });
            MasterFieldError(content, key);
        }

        /// <summary>
        /// Each input created here is registered through TrackInputCancellation.
        /// </summary>
        private void DraftStepper(Transform content, string label, string range, string shown, int charLimit, float inputWidth,
            Action<string> edit, Func<int, string> stepText, Action<string> commit = null)
        {
            _controls.StepperRow(content, label, range, shown, charLimit, inputWidth, edit, commit,
                () => (commit ?? edit)(stepText(-1)), () => (commit ?? edit)(stepText(1)), true, true, out var input);
            TrackInputCancellation(input);
        }

        /// <summary>
        /// Any running hunt is cancelled and every inline error is re-evaluated. A preview is
        /// scheduled only when the value changed or the top error text differs, so retyping an
        /// entry that gives the same error does not rerun the preview.
        /// </summary>
        private void RefreshNumericPreview(string previousError, bool changed)
        {
            CancelHunt(); RefreshInlineErrors();
            if (changed || !string.Equals(previousError, ActiveInputError(), StringComparison.Ordinal)) SchedulePreview();
        }
        private void MasterFieldError(Transform content, string key)
        {
            InlineError(content, () => _masterNumberErrors.TryGetValue(key, out var error) ? error : null);
        }
        /// <summary>
        /// error is a delegate that is re-evaluated on every refresh, so the label follows the
        /// dictionaries without being rebuilt. The label is created even when there is no error and
        /// starts hidden.
        /// </summary>
        private void InlineError(Transform parent, Func<string> error)
        {
            var label = _controls.Label(parent, "", 14, DspTheme.Amber);
            label.verticalOverflow = VerticalWrapMode.Overflow;
            _inlineErrors.Add((label, error));
            ShowInlineError(label, error());
        }
        /// <summary>
        /// When there is no message, the old text is left in place and only the object is hidden.
        /// SetActive is called only when the state actually flips.
        /// </summary>
        private static void ShowInlineError(Text label, string message)
        {
            bool hasError = !string.IsNullOrEmpty(message);
            if (hasError) label.text = message;
            if (label.gameObject.activeSelf != hasError) label.gameObject.SetActive(hasError);
        }
        /// <summary>
        /// The loop runs backwards so RemoveAt does not skip entries. Labels that Unity has
        /// destroyed, or that are no longer under the left scroll content after a redraw, are
        /// pruned here.
        /// </summary>
        private void RefreshInlineErrors()
        {
            for (int index = _inlineErrors.Count - 1; index >= 0; index--)
            {
                var entry = _inlineErrors[index];
                if (entry.Item1 == null || !entry.Item1.transform.IsChildOf(_leftScroll.content)) _inlineErrors.RemoveAt(index);
                else ShowInlineError(entry.Item1, entry.Item2());
            }
        }

        private void RedrawMasterSettings()
        {
            RenderTab();
        }
        private string OrbitField(MasterOrbit orbit, string text)
        {
            return NodeName(orbit.Id) + " · " + text;
        }

        /// <summary>
        /// Ids 1–4 name stars by letter and higher ids name groups. For example, 1 gives "Star A",
        /// 4 gives "Star D" and 5 gives "Group 5".
        /// </summary>
        private string NodeName(int id)
        {
            return id <= 4 ? L("Star ", "恒星 ") + (char)('A' + id - 1) : L("Group ", "轨道组 ") + id;
        }

        /// <summary>
        /// Prints up to 12 decimals with trailing zeros dropped, so 2.50 prints "2.5" and 3.0
        /// prints "3".
        /// </summary>
        private static string Format(double value)
        {
            return value.ToString("0.############", CultureInfo.InvariantCulture);
        }

        private string CentralMemberType(CentralStarMember member)
        {
            return StellarLabel(member.Type, member.Spectr);
        }

        /// <summary>
        /// Giants are named by the colour of their spectrum, and the default branch names
        /// main-sequence stars by their spectrum letter. The Chinese form places the letter before
        /// 型.
        /// </summary>
        private string StellarLabel(EStarType type, ESpectrType spectrum)
        {
            switch (type)
            {
                case EStarType.GiantStar:
                {
                    string evolved = spectrum switch
                    {
                        ESpectrType.M or ESpectrType.K => L("red giant", "红巨星"),
                        ESpectrType.G or ESpectrType.F => L("yellow giant", "黄巨星"),
                        ESpectrType.A => L("white giant", "白巨星"),
                        ESpectrType.B or ESpectrType.O => L("blue giant", "蓝巨星"),
                        _ => L("giant", "巨星"),
                    };
                    return _zh ? spectrum + " 型" + evolved : spectrum + " " + evolved;
                }
                case EStarType.WhiteDwarf:
                    return L("white dwarf", "白矮星");
                case EStarType.NeutronStar:
                    return L("neutron star", "中子星");
                case EStarType.BlackHole:
                    return L("black hole", "黑洞");
                default:
                    return _zh ? spectrum + " 型主序星" : spectrum + " main sequence";
            }
        }

        /// <summary>
        /// With two members this gives text such as "Starting system: central 2 stars (G main
        /// sequence, white dwarf)".
        /// </summary>
        private string CentralSummary(CentralMultiStarContract central)
        {
            string types = string.Join(L(", ", "、"), Array.ConvertAll(central.Members, CentralMemberType));
            return _zh ? $"出生星系：中心 {central.Members.Length} 星（{types}）" : $"Starting system: central {central.Members.Length} stars ({types})";
        }

        private void RenderMasterPreview(Transform content, GalaxyPreview result)
        {
            var central = result.Central;
            if (central is null) return;
            RenderCentralMembersPreview(content, L("Starting system members", "出生系成员"), central);
        }
        /// <summary>
        /// ForHost may return null, and then nothing is rendered. The birth system gets the same
        /// title as the master preview.
        /// </summary>
        private void RenderGalacticSystemPreview(Transform content, GalaxyPreview result, int hostId)
        {
            var system = result.Galactic.ForHost(hostId);
            if (system?.Central != null)
                RenderCentralMembersPreview(content, system.IsBirth ? L("Starting system members", "出生系成员") : L("System members", "本系成员"), system.Central);
        }
        /// <summary>
        /// Member index i provides both the letter (0 → A) and OrbitChart.ColorFor(i), so the badge
        /// colours match the chart trajectories.
        /// </summary>
        private void RenderCentralMembersPreview(Transform content, string title, CentralMultiStarContract central)
        {
            var card = _controls.Card(content, "Preview stellar members card", title);
            Paragraph(card, L("Shared Dyson luminosity ", "共享戴森光度 ") + central.DysonLumino.ToString("0.000", CultureInfo.InvariantCulture), DspTheme.Cyan);
            for (int i = 0; i < central.Members.Length; i++)
            {
                var member = central.Members[i];
                var row = SetupControls.Row(card);
                SetupControls.Size(row, 24);
                Color starColor = OrbitChart.ColorFor(i);
                _controls.Badge(row, ((char)('A' + i)).ToString(), DspTheme.CardSelectedFill, starColor, starColor, 22, 0);
                _controls.Label(row, CentralMemberType(member), 14, DspTheme.Ink);
                _controls.Badge(row, L("Dyson ", "戴森 ") + member.DysonLumino.ToString("0.000", CultureInfo.InvariantCulture), DspTheme.CardFill, DspTheme.CardBorder, DspTheme.Muted, 22, 0);
            }
            RenderResolvedHierarchy(content, central);
        }

        /// <summary>
        /// content is reassigned to the new card, so the chart and the orbit rows are placed inside
        /// it. Periods are rounded to 2 decimals before printing.
        /// </summary>
        private void RenderResolvedHierarchy(Transform content, CentralMultiStarContract central)
        {
            content = _controls.Card(content, "Resolved stellar hierarchy card", L("Resolved hierarchy & orbits", "实际恒星层级与轨道"));
            RenderOrbitChart(content, central);
            foreach (var orbit in central.Orbits)
                Paragraph(content, NodeName(orbit.Id) + "  →  " + NodeName(orbit.LeftId) + " + " + NodeName(orbit.RightId) +
                    "   ·   " + Format(orbit.SeparationAu) + " AU" + "   ·   " + Format(Math.Round(orbit.PeriodSeconds, 2)) + " s" +
                    "   ·   " + L("Inclination", "倾角") + " " + Format(orbit.InclinationDegrees) + "°" +
                    "   ·   " + L("Phase", "相位") + " " + Format(orbit.PhaseDegrees) + "°");
        }

        /// <summary>
        /// The button row is created before the frame, so the view toggles sit above the chart.
        /// </summary>
        private void RenderOrbitChart(Transform content, CentralMultiStarContract central)
        {
            var row = SetupControls.Row(content);
            var frameNode = SetupControls.Node(content, "Stellar orbital layout");
            SetupControls.Size(frameNode, 220);
            _controls.Frame(frameNode, ChartBackground, DspTheme.CardBorder, false).raycastTarget = false;
            var node = SetupControls.Node(frameNode, "Orbit trajectories");
            SetupControls.Fill(node, 14, 10, 14, 10);
            var graphic = node.gameObject.AddComponent<OrbitChart>();
            graphic.raycastTarget = false;
            // If there are no orbits, longestPeriod stays 0 and chartSeconds becomes Min(0, ∞) =
            // 0, so every sample is taken at time zero.
            double shortestPeriod = double.PositiveInfinity;
            double longestPeriod = 0;
            foreach (var orbit in central.Orbits)
            {
                shortestPeriod = Math.Min(shortestPeriod, orbit.PeriodSeconds);
                longestPeriod = Math.Max(longestPeriod, orbit.PeriodSeconds);
            }
            // The chart covers the longest orbit period, capped at eight times the shortest one.
            double chartSeconds = Math.Min(longestPeriod, 8.0 * shortestPeriod);
            int memberCount = central.Members.Length;
            var points = new Vector2[memberCount][];
            // 257 points make 256 equal intervals that include both ends of the span.
            for (int member = 0; member < memberCount; member++) points[member] = new Vector2[257];
            var positions = new MasterVector[memberCount];
            for (int step = 0; step <= 256; step++)
            {
                // The time argument is step × chartSeconds × 60 / 256, rounded to a whole count.
                // For example, shortest 10 s and longest 200 s cap chartSeconds at 80; step 1 then
                // gives 19 (18.75 rounded) and step 256 gives 4800.
                central.WritePositions((long)Math.Round(step * chartSeconds * 60.0 / 256), positions);
                // Only X and Z are kept, which projects every position onto the X–Z plane and
                // drops Y.
                for (int member = 0; member < memberCount; member++)
                    points[member][step] = new Vector2((float)positions[member].X, (float)positions[member].Z);
            }
            var axis = _controls.Label(content, "", 14, DspTheme.Muted);
            // Only orbits whose two children are both member stars (ids ≤ memberCount) get a
            // letter pair. Orbits that involve groups are skipped. Left 1 and right 2 give "A–B".
            var pairs = new List<string>();
            foreach (var orbit in central.Orbits)
                if (orbit.LeftId <= memberCount && orbit.RightId <= memberCount)
                    pairs.Add((char)('A' + orbit.LeftId - 1) + "–" + (char)('A' + orbit.RightId - 1));
            // Both buttons are declared first so each click lambda can capture both. The lambdas
            // read them only when clicked, after both have been assigned.
            Button stars = null, system = null;
            stars = _controls.StyledButton(row, L("Stellar orbits", "恒星轨道"),
                () => ShowOrbitView(graphic, points, axis, pairs, stars, system, central, false), 0, 32, false, false);
            system = _controls.StyledButton(row, L("Full system", "全局范围"),
                () => ShowOrbitView(graphic, points, axis, pairs, stars, system, central, true), 0, 32, false, false);
            // The chart opens on the stellar-orbits view.
            ShowOrbitView(graphic, points, axis, pairs, stars, system, central, false);

            var markerRow = SetupControls.Row(content);
            SetupControls.Size(markerRow, 22);
            OrbitLegend(markerRow, L("Critical orbit ", "临界轨道 ") + Au(central.CriticalRadiusAu), OrbitChart.CriticalColor);
            OrbitLegend(markerRow, L("Innermost planet ", "最内行星轨道 ") + Au(central.InnermostOrbitAu), OrbitChart.PlanetColor);
            var dysonRow = SetupControls.Row(content);
            SetupControls.Size(dysonRow, 22);
            // The range is shown only when the maximum is positive and not below the minimum;
            // otherwise the legend reports that no radius is usable.
            OrbitLegend(dysonRow, central.MaximumDysonAu > 0 && central.MaximumDysonAu >= central.MinimumDysonAu ? L("Dyson range ", "戴森半径 ") + Au(central.MinimumDysonAu) + "–" + Au(central.MaximumDysonAu) : L("No usable Dyson radius", "没有可用戴森半径"), OrbitChart.DysonColor);
        }

        /// <summary>
        /// Draws the chart scaled to the stellar orbits alone or, with fullSystem, to the reference
        /// rings as well; the chosen view's button is shown selected and the axis label gives the
        /// plotted half-width and the member pairs.
        /// </summary>
        private void ShowOrbitView(OrbitChart graphic, Vector2[][] points, Text axis, List<string> pairs,
            Button stars, Button system, CentralMultiStarContract central, bool fullSystem)
        {
            graphic.SetPoints(points, (float)central.CriticalRadiusAu, (float)central.InnermostOrbitAu,
                (float)central.MinimumDysonAu, (float)central.MaximumDysonAu, fullSystem);
            SetupControls.Choice(stars, !fullSystem);
            SetupControls.Choice(system, fullSystem);
            axis.text = L("X–Z plane · half-width ", "X–Z 平面 · 半宽 ") + Au(graphic.Extent) +
                (pairs.Count > 0 ? " · " + string.Join(", ", pairs) : "");
        }

        private void OrbitLegend(Transform row, string label, Color color)
        {
            _controls.Badge(row, label, DspTheme.WindowFill, color, color, 22, 0);
        }

        /// <summary>
        /// Values are rounded to 4 decimals, so 1.234567 prints "1.2346 AU".
        /// </summary>
        private static string Au(double value)
        {
            return Format(Math.Round(value, 4)) + " AU";
        }

        /// <summary>
        /// Birth and outer layouts store their drafts under separate key prefixes. Birth counts are
        /// fixed-only with higher floors (at least 2 primaries, 1 giant and 1 moon), which matches
        /// the birth-moon note. Birth sizes are fixed-only unless RandomizeAllSizes is set. Giant
        /// sizes require one enabled size when OrderParentSizes is set and two otherwise.
        /// </summary>
        private void RenderPlanetaryLayout(Transform content, PlanetaryLayout layout, bool birth)
        {
            string key = birth ? PlanetaryBirthKey : PlanetaryOutsideKey;
            var counts = _controls.Card(content, "Body counts card", L("Body counts", "天体数量"));
            if (birth)
            {
                string size = SizeMultiplierLabel(layout.BirthSizeSteps);
                Paragraph(counts, L("The " + size + " birth moon occupies one slot on the giant in orbit 2 and counts toward the moon total.",
                    size + " 出生卫星占用第 2 轨道巨星的一个位置，并计入卫星总数。"));
            }
            else
                Paragraph(counts, L("Each outer system draws a feasible combination with up to 32 bodies.", "每个外围星系抽取一组可行数量，最多 32 个天体。"));
            RenderCountChoice(counts, key + "primaries.", L("Primary planets (includes giants)", "主行星数（含巨星）"), layout.Primaries, birth ? 2 : 1, 16, birth);
            RenderCountChoice(counts, key + "giants.", L("Gas / ice giants", "气态／冰巨星数"), layout.Giants, birth ? 1 : 0, 16, birth);
            RenderCountChoice(counts, key + "moons.", L("Moons", "卫星数"), layout.Moons, birth ? 1 : 0, 31, birth);

            var sizes = _controls.Card(content, "Size weights card", L("Sizes & weights · 1×–5×", "尺寸权重 · 1×–5×"));
            RenderPlanetarySize(sizes, key + "rockySize.", layout.RandomizeAllSizes ? L("Rocky planet and moon sizes", "岩质行星与卫星尺寸") : L("Rocky primary size", "岩质主行星尺寸"), layout.RockySizes, PlanetSizeCategory.Rocky, birth, layout.RandomizeAllSizes);
            RenderPlanetarySize(sizes, key + "giantSize.", L("Gas / ice giant size", "气态／冰巨星尺寸"), layout.GiantSizes, PlanetSizeCategory.GasGiant, birth, layout.RandomizeAllSizes, layout.OrderParentSizes ? 1 : 2);

            var placement = _controls.Card(content, "Moon placement card", L("Moon placement", "卫星分配"));
            Paragraph(placement, L("Parent weights are relative. Capacity sets the maximum moons on one parent.", "父体权重控制相对分配频率。上限是单颗父体可容纳的卫星数。"));
            RenderMoonParent(placement, key + "rockyMoon.", L("Rocky parent", "岩质父体"), layout.RockyMoons, 0);
            RenderMoonParent(placement, key + "giantMoon.", L("Giant parent", "巨星父体"), layout.GiantMoons, birth ? 1 : 0);
        }

        /// <summary>
        /// A count is treated as exact whenever Minimum equals Maximum, whatever its Mode.
        /// </summary>
        private void RenderCountChoice(Transform content, string key, string title, WeightedCount counts,
            int minimum, int maximum, bool exactOnly)
        {
            content = SetupControls.Column(content, key);
            Heading(content, title);
            bool exact = counts.Minimum == counts.Maximum;
            if (!exactOnly)
                RenderPlanetaryChoice(content, key, exact, L("Fixed count", "固定数量"), L("Weighted range", "加权范围"), makeExact =>
                {
                    // Switching to fixed keeps the current minimum. Switching to weighted widens
                    // the bounds to the full allowed range, leaving the weights themselves
                    // untouched.
                    if (makeExact) SetExact(counts, counts.Minimum);
                    else { counts.Minimum = minimum; counts.Maximum = maximum; }
                });
            if (exact || exactOnly)
            {
                // Exact mode returns here, so neither the range fields nor the weights are
                // rendered.
                PlanetaryNumber(content, key + "exact", L("Count", "数量"), minimum, maximum, counts.Minimum,
                    () => counts.Minimum, value => SetExact(counts, value), title);
                return;
            }

            // weights is declared before the handlers so a rejected edit can hide the weight bars,
            // which no longer match the bounds. It stays null when the weights are collapsed,
            // hence the ?. calls.
            var weights = (Transform)null;
            string rangeError = title + " (" + minimum + "–" + maximum + ") · " + L("Enter a range where the minimum is below the maximum and at least one weight is positive.", "范围下限须小于上限，且至少有一个正权重。");
            PlanetaryNumber(content, key + "minimum", L("Minimum", "下限"), minimum, maximum - 1, counts.Minimum, () => counts.Minimum, value =>
            {
                // Raising the minimum to or past the maximum pushes the maximum one above it; for
                // example, min 3 and max 6 with min set to 6 gives max 7. The field caps the
                // minimum at maximum − 1, so the bumped maximum stays in range. On rejection,
                // both Minimum and Maximum are restored.
                int previous = counts.Minimum, previousMaximum = counts.Maximum; counts.Minimum = value; if (counts.Maximum <= value) counts.Maximum = value + 1;
                if (!ConstrainWeightedBound(key, counts, true, minimum, maximum, _masterNumberText, _masterNumberErrors, label: title + " " + L("minimum", "最小值"), parentContribution: _zh ? title + " 范围（最小 1，最大 " + maximum + "）· 请把范围设在父体上下限内，并保留至少一个正权重。" : title + " range (minimum 1, maximum " + maximum + ") · Keep the range within the parent bounds and keep at least one positive weight."))
                {
                    counts.Minimum = previous; counts.Maximum = previousMaximum;
                    weights?.gameObject.SetActive(false);
                }
            });
            PlanetaryNumber(content, key + "maximum", L("Maximum", "上限"), minimum + 1, maximum, counts.Maximum, () => counts.Maximum, value =>
            {
                // This mirrors the minimum handler: lowering the maximum to or below the minimum
                // pulls the minimum to one below it, and the floor of minimum + 1 keeps that in
                // range. On rejection, both Maximum and Minimum are restored.
                int previous = counts.Maximum, previousMinimum = counts.Minimum; counts.Maximum = value; if (counts.Minimum >= value) counts.Minimum = value - 1;
                if (!ConstrainWeightedBound(key, counts, false, minimum, maximum, _masterNumberText, _masterNumberErrors, label: title + " " + L("maximum", "最大值"), parentContribution: _zh ? title + " 范围（最小 1，最大 " + maximum + "）· 请把范围设在父体上下限内，并保留至少一个正权重。" : title + " range (minimum 1, maximum " + maximum + ") · Keep the range within the parent bounds and keep at least one positive weight."))
                {
                    counts.Maximum = previous; counts.Minimum = previousMinimum;
                    weights?.gameObject.SetActive(false);
                }
            });
            RenderWeightToggle(content, key);
            // The weight bars are built only when expanded, and they cover the current
            // Minimum–Maximum span.
            if (_expandedPlanetaryWeights.Contains(key))
            {
                weights = SetupControls.Column(content, "Weights");
                RenderCountWeights(weights, key, title, counts, counts.Minimum, counts.Maximum);
            }
        }

        /// <summary>
        /// The checks run in order: randomOnly wins over exactOnly, and only when neither is set
        /// does the fixed/weighted switch appear.
        /// </summary>
        private void RenderPlanetarySize(Transform content, string key, string title, WeightedCount sizes, PlanetSizeCategory category, bool exactOnly, bool randomOnly, int minimumEnabled = 2)
        {
            content = SetupControls.Column(content, key);

            if (randomOnly)
            {
                Heading(content, title);
                RenderSizeWeights(content, key, title, sizes, minimumEnabled);
                return;
            }

            if (exactOnly)
            {
                RenderSizeChoices(content, title, sizes.Minimum, category, value => SetExact(sizes, value), RedrawMasterSettings);
                return;
            }

            bool exact = sizes.Minimum == sizes.Maximum;
            Heading(content, title);
            RenderPlanetaryChoice(content, key, exact, L("Fixed multiplier", "固定倍率"), L("Weighted multipliers", "加权倍率"), makeExact =>
            {
                if (makeExact) SetExact(sizes, FirstEnabled(sizes));
                else
                {
                    // Sizes 2–10 map to indices 0–8. For size s, weight 3 goes to s and weight 1
                    // to s + 1, or to s − 1 when s is 10. For example, s = 4 sets index 2 to 3 and
                    // index 3 to 1, while s = 10 sets index 8 to 3 and index 7 to 1.
                    int exactSize = sizes.Minimum;
                    int[] weighted = new int[9];
                    weighted[exactSize - 2] = 3; weighted[(exactSize < 10 ? exactSize + 1 : exactSize - 1) - 2] = 1;
                    sizes.Minimum = 2; sizes.Maximum = 10; sizes.Weights = weighted;
                }
            });
            if (exact) RenderSizeChoices(content, L("Selected size", "所选尺寸"), sizes.Minimum, category, value => SetExact(sizes, value), RedrawMasterSettings);
            else RenderSizeWeights(content, key, title, sizes);
        }

        /// <summary>
        /// Remove returns false when the key is absent, so one call toggles membership before the
        /// redraw.
        /// </summary>
        private void RenderWeightToggle(Transform content, string key)
        {
            bool open = _expandedPlanetaryWeights.Contains(key);
            _controls.StyledButton(content, open ? L("▾ Relative weights", "▾ 相对权重") : L("▸ Relative weights", "▸ 相对权重"),
                () => { if (!_expandedPlanetaryWeights.Remove(key)) _expandedPlanetaryWeights.Add(key); RedrawMasterSettings(); }, 0, 32, false, open);
        }

        /// <summary>
        /// One bar is drawn per value from minimum to maximum, so a 2–5 range gives 4 inputs.
        /// </summary>
        private void RenderCountWeights(Transform content, string key, string title, WeightedCount counts,
            int minimum, int maximum)
        {
            Paragraph(content, L("Higher weights make a value more likely. Zero excludes it.", "权重越高越常见，0 表示不抽取该值。"));
            _controls.WeightBarGrid(content, minimum, item => Format(item), counts.Weight, item => WeightText(key, counts, item),
                (item, edited) => EditWeight(key, counts, minimum, maximum, item, edited, title + " · " + Format(item), 1), null,
                out var inputs, maximum - minimum + 1, WeightColumns);
            foreach (var input in inputs) TrackInputCancellation(input);
            WeightGroupError(content, key);
        }

        /// <summary>
        /// There are always nine bars, for sizes 2 through 10. A minimumEnabled of 2 switches the
        /// help text and the edit rule to requiring two positive weights.
        /// </summary>
        private void RenderSizeWeights(Transform content, string key, string title, WeightedCount sizes, int minimumEnabled = 1)
        {
            Paragraph(content, minimumEnabled == 2 ? L("Keep at least two positive weights. Zero excludes a size.", "至少启用两档尺寸，0 表示不抽取该尺寸。") : L("Higher weights make a size more likely. Zero excludes it.", "权重越高越常见，0 表示不抽取该尺寸。"));
            _controls.WeightBarGrid(content, 2, SizeMultiplierLabel, sizes.Weight, choice => WeightText(key, sizes, choice),
                (choice, edited) => EditWeight(key, sizes, 2, 10, choice, edited, title + " · " + SizeMultiplierLabel(choice), minimumEnabled), null,
                out var inputs, 9, WeightColumns);
            foreach (var input in inputs) TrackInputCancellation(input);
            WeightGroupError(content, key);
        }

        /// <summary>
        /// Shows the first error found under key + "weight.", so one label serves the whole grid.
        /// </summary>
        private void WeightGroupError(Transform parent, string key)
        {
            string prefix = key + "weight.";
            InlineError(parent, () =>
            {
                foreach (var error in _masterNumberErrors) if (error.Key.StartsWith(prefix, StringComparison.Ordinal)) return error.Value;
                return null;
            });
        }
        /// <summary>
        /// Uses 9 columns when the window is at least 1420 wide, and 5 otherwise.
        /// </summary>
        private int WeightColumns => _window.sizeDelta.x >= 1420 ? 9 : 5;
        /// <summary>
        /// Draft text wins over the model weight, so invalid entries stay visible.
        /// </summary>
        private string WeightText(string key, WeightedCount counts, int item)
        {
            return _masterNumberText.TryGetValue(key + "weight." + item, out var text) ? text : Format(counts.Weight(item));
        }
        /// <summary>
        /// Bounds and weights are captured before the edit. A preview runs only if the edit was
        /// accepted and changed one of them, or if the visible error changed. The birth giant hint
        /// is refreshed only when the edited object is the active birth layout's GiantSizes.
        /// </summary>
        private void EditWeight(string key, WeightedCount counts, int minimum, int maximum, int item, string text, string label, int minimumEnabled)
        {
            string before = ActiveInputError(); int beforeMinimum = counts.Minimum, beforeMaximum = counts.Maximum;
            int[] beforeWeights = counts.Weights; string expected = " (0–" + 1000 + ")" + (minimumEnabled == 2 ? L(" · Enable at least two sizes.", " · 至少启用两档尺寸。") : L(" · Keep at least one positive weight.", " · 至少保留一个正权重。"));
            bool accepted = ApplyPlanetaryWeightEdit(key, minimum, maximum, item, text, counts, _masterNumberText, _masterNumberErrors, label, label + expected, _zh, minimumEnabled);
            if (accepted && _birthGiantHint != null && ActiveBirthLayout(_draft) is { } birth && ReferenceEquals(counts, birth.GiantSizes)) RefreshBirthGiantHint(birth);
            RefreshNumericPreview(before, accepted && (beforeMinimum != counts.Minimum || beforeMaximum != counts.Maximum || !EqualWeights(beforeWeights, counts.Weights)));
        }
        /// <summary>
        /// The same array, including null against null, counts as equal. Otherwise the arrays are
        /// equal only if they have the same length and the same values element by element.
        /// </summary>
        private static bool EqualWeights(int[] left, int[] right)
        {
            if (ReferenceEquals(left, right)) return true;
            if (left == null || right == null || left.Length != right.Length) return false;
            for (int index = 0; index < left.Length; index++) if (left[index] != right[index]) return false;
            return true;
        }
    }
}
