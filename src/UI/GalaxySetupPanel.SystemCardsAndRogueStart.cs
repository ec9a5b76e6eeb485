/*
 * Builds the text and cards that this setup panel shows for a star system's preview and for the
 * rogue-start option. FormatRockySizeDistribution tallies rocky primary planets by size half-step.
 * RenderStellarEvolution adds a single card, and only when the system has an evolution effect, a
 * guaranteed rare vein or an unplaced reserve to report. RefuseLegacyDesign scans the global
 * layout and every master host layout for old absolute radii, and throws a LegacyDesignException
 * that lists them. SetVirtualAnchor works only in Simple mode; after a change it clears
 * confirmation, resets navigation, schedules a preview and re-renders the tab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TitanWorlds.Configuration;
using TitanWorlds.Models;
using TitanWorlds.Preview;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.UI
{
    sealed partial class GalaxySetupPanel : IDisposable
    {
        static internal string FormatRockySizeDistribution(SystemPreview system, bool zh)
        {
            // Indexed by half-step, so any step from TryGetHalfSteps must fall in 0..10, or the
            // increment throws.
            var counts = new int[11];
            var hasRocky = false;
            foreach (var body in system.Bodies)
            {
                // Skips moons, the birth body, non-rocky bodies and radii with no half-step. The
                // radius is rounded to three decimals before lookup, so 1.00004 is looked up as
                // 1.0.
                if (body.IsMoon || body.IsBirth
                    || body.SizeCategory != PlanetSizeCategory.Rocky
                    || !SizeChoices.TryGetHalfSteps(body.SizeCategory,
                        Math.Round(body.Radius, 3), out var step))
                    continue;
                ++counts[step];
                hasRocky = true;
            }

            var text = new StringBuilder(zh ? "本系岩质主行星" : "Rocky primaries in this system");
            // With no counted body the header reads as "none" instead of standing alone.
            if (!hasRocky) return text.Append(zh ? "  ·  无" : "  ·  none").ToString();
            // Output follows the order of SupportedHalfSteps, not body order. Two bodies at step 2
            // and one at step 4 give "· label(2) × 2 · label(4) × 1". A counted step missing from
            // SupportedHalfSteps is not printed.
            foreach (var step in SizeChoices.SupportedHalfSteps)
            {
                if (counts[step] > 0)
                    text.Append("  ·  ").Append(SizeMultiplierLabel(step))
                        .Append(" × ").Append(counts[step]);
            }
            return text.ToString();
        }

        void RenderStellarEvolution(Transform content, SystemPreview system)
        {
            var astro = system.Astrophysical;
            // Without astrophysical data no card is drawn.
            if (astro == null) return;
            var evolution = astro.Evolution;
            // Created on the first Tag call, so a system with nothing to report adds no empty
            // card.
            RectTransform card = null;
            void Tag(string label, string detail, Color tint)
            {
                if (card == null)
                    card = _controls.Card(content, "Stellar evolution card",
                        L("Stellar evolution & reserves", "恒星演化与保底稀矿"));
                var row = SetupControls.Row(card);
                SetupControls.Size(row, 22f);
                _controls.Badge(row, label, DspTheme.CardSelectedFill, tint, tint, 22f);
                Paragraph(card, detail);
            }
            // Remnant takes precedence over Exposed, so at most one of those two tags appears. The
            // giant companion check below is independent of both.
            if ((evolution & StellarEvolution.Remnant) != 0)
                Tag(L("Stellar remnant", "恒星遗骸"),
                    L("Black hole or neutron star · stripped worlds and unipolar magnets",
                        "黑洞或中子星 · 环境剥离与单极磁石"),
                    DspTheme.Amber);
            else if ((evolution & StellarEvolution.Exposed) != 0)
                Tag(L("Exposed worlds", "环境剥离"),
                    L("White dwarf or giant star · fewer ecological water worlds",
                        "白矮星或巨星 · 生态水世界减少"),
                    DspTheme.Cyan);
            if ((evolution & StellarEvolution.GiantCompanion) != 0)
                Tag(L("Giant companion", "巨星伴星"),
                    L("Chance of spiniform, silicon or titanium clusters",
                        "可能富集刺笋结晶、硅或钛矿簇"),
                    DspTheme.Cyan);
            var bodies = astro.Bodies;
            // A null Bodies array skips the loop. Index is range-checked because it indexes
            // system.Bodies for the location label.
            for (var i = 0; bodies != null && i < bodies.Length; ++i)
            {
                var body = bodies[i];
                if (body == null || body.Index < 0 || body.Index >= system.Bodies.Count
                    || body.EvolutionVeins == null) continue;
                var names = new List<string>();
                // Only guaranteed veins are listed. A vein type without its own label falls back
                // to the enum name.
                foreach (var vein in body.EvolutionVeins)
                    if (vein.Guaranteed)
                        names.Add(vein.Type == EVeinType.Mag
                            ? L("Unipolar magnet", "单极磁石")
                            : vein.Type == EVeinType.Diamond ? L("Kimberlite ore", "金伯利矿石")
                            : vein.Type == EVeinType.Fractal ? L("Fractal silicon", "分形硅石")
                            : vein.Type == EVeinType.Grat ? L("Optical grating crystal", "光栅石")
                            : vein.Type.ToString());
                if (names.Count > 0)
                    Tag(L("Rare reserve · ", "保底稀矿 · ") + PreviewLocation(system.StarId,
                        system.Bodies[body.Index].Id),
                        string.Join(L(", ", "、"), names.ToArray()),
                        DspTheme.Cyan);
            }
            // Any nonzero value gives one warning tag, whatever the count.
            if (astro.UnavailableReserves != 0)
                Tag(L("No reserve site", "无保底矿地"),
                    L("No eligible dry reserve site in this system.", "本系无合适陆地可分配保底矿。"),
                    DspTheme.Amber);
        }

        /// <summary>
        /// Signals refusal by throwing. It returns normally only when no checked layout uses legacy
        /// sizes.
        /// </summary>
        void RefuseLegacyDesign(NewGameSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            var text = new StringBuilder();
            AppendLegacyLayout(text, L("Galaxy / outside layout", "全局／组外布局"), settings.Layout);
            // With no Master data, only the global layout is checked.
            if (settings.Master != null)
                foreach (var star in settings.Master.Stars)
                    AppendLegacyLayout(text, L("Host ", "宿主 ") + NodeName(star.Id), star.Layout);
            if (text.Length == 0) return;
            throw new LegacyDesignException(L(
                "Legacy sizes cannot be imported into this editor yet. The original file and current draft are unchanged. See the old values below.",
                "此编辑器暂不转换旧版尺寸。原配置文件与当前草稿均未改变。旧值列在下方。"),
                L("Legacy design retained without conversion. To use the new sizes, create a new design and Save as under another name. No old world or profile is overwritten.",
                "旧设计保留原值，未执行转换。使用新尺寸请新建配置，并以其他名称另存为；旧世界与配置不会被覆盖。") + "\n" + text);
        }

        /// <summary>
        /// Message holds the short notice. Details holds the guidance line followed by one line per
        /// legacy layout, so the two can be shown apart.
        /// </summary>
        sealed class LegacyDesignException : InvalidOperationException
        {
            internal LegacyDesignException(string message, string details)
                : base(message) { Details = details; }
            internal string Details { get; }
        }

        void AppendLegacyLayout(StringBuilder text, string label, P2Profile layout)
        {
            // Layouts that already use size multipliers, and null layouts, add nothing, which
            // leaves the builder empty when nothing is legacy.
            if (layout == null || layout.UsesSizeMultipliers) return;
            // The gas giant value shown is GasGiantScale times 80, so a scale of 1.5 prints as
            // 120. The other radii print as stored.
            text.Append(label).Append(": ")
                .Append(L("rocky primary radius ", "岩质主行星半径 ")).Append(layout.TerrestrialRadius)
                .Append("; ")
                .Append(L("gas / ice radius ", "气态／冰巨星半径 ")).Append(layout.GasGiantScale * 80)
                .Append("; ")
                .Append(L("rocky moon radius ", "岩质卫星半径 ")).Append(layout.MoonRadius)
                .Append("; ")
                .Append(L("starting world radius ", "出生天体半径 ")).Append(layout.BirthPlanetRadius)
                .AppendLine();
        }

        void RenderVirtualAnchorSettings(Transform content)
        {
            // Built every time the tab renders. The title paragraph switches between the active
            // notice and the pre-enable notice.
            var card = _controls.Card(content, "Rogue start", null, DspTheme.AmberBorder, 9, 7, 6f);
            Paragraph(card, _draft.VirtualAnchor
                ? L("Rogue start active", "流浪开局已启用")
                : L("Before enabling Rogue start", "启用流浪开局前须知"), DspTheme.Amber);
            Paragraph(card, VirtualAnchorDescription(), DspTheme.Amber);
            Paragraph(card,
                L("Simple mode and stock body layouts only. The system count includes the anchor. Turn this off to use expanded presets, Expert or Master.",
                    "仅支持简单模式和原版天体布局。星系数量包含虚拟锚点。关闭后可使用扩展预设、专家或大师模式。"));
            Paragraph(card, VirtualAnchorProfileNotice());
            // The toggle is interactive only in Simple mode. Clicking it requests the opposite of
            // the current draft value.
            _controls.ToggleRow(card, L("Rogue start (experimental)", "流浪系统开局（实验）"), null,
                _draft.VirtualAnchor,
                _draft.Mode == GenerationMode.Simple,
                () => SetVirtualAnchor(!_draft.VirtualAnchor));
        }

        void SetVirtualAnchor(bool enabled)
        {
            // Ignores calls outside Simple mode and calls that change nothing, so the reset and
            // re-render steps run only on a real change.
            if (_draft.Mode != GenerationMode.Simple || _draft.VirtualAnchor == enabled) return;
            _draft.VirtualAnchor = enabled;
            // A stale confirmation and navigation state are dropped before the new preview is
            // scheduled and the tab is rebuilt from the updated draft.
            ClearConfirmation();
            _nav.Reset();
            SchedulePreview();
            RenderTab();
        }

        /// <summary>
        /// Shared by the settings card and the preview, so both show the same wording.
        /// </summary>
        string VirtualAnchorDescription()
        {
            return L("A stationary virtual anchor replaces the starting star and retains planet ownership, navigation and saves. It provides no sunlight, solar power or Dyson systems. Dark Fog follows the vanilla setting.",
                "静止虚拟锚点代替出生恒星，保留行星归属、导航和存档。锚点无日照、太阳能和戴森系统，黑雾沿用原版设置。");
        }

        string VirtualAnchorProfileNotice()
        {
            return L("Rogue start is an explicit choice for this new world and is not stored in user profiles. Turn it off to save or export. Opening or importing a standard profile turns it off.",
                "流浪开局需为本次新世界明确选择，暂不写入用户配置。关闭后才可保存或导出；打开或导入标准配置会关闭此选项。");
        }

        void RenderVirtualAnchorPreview(Transform content)
        {
            Paragraph(content, VirtualAnchorDescription(), SetupControls.Warning);
        }

        /// <summary>
        /// Order of the generation mode choices.
        /// </summary>
        static readonly GenerationMode[] Modes =
        {
            GenerationMode.Simple, GenerationMode.Expert, GenerationMode.Master
        };

        static readonly Vector3 LauncherOffset = new Vector3(0f, 7f);
        /// <summary>
        /// Base spectra are kept apart from GalacticSpectra below, which hold the A, B and O
        /// classes.
        /// </summary>
        static readonly MasterSpectrum[] BaseSpectra =
        {
            MasterSpectrum.Vanilla, MasterSpectrum.M, MasterSpectrum.K,
            MasterSpectrum.G, MasterSpectrum.F
        };
        static readonly MasterSpectrum[] GalacticSpectra =
        {
            MasterSpectrum.A, MasterSpectrum.B, MasterSpectrum.O
        };
        static readonly Color ChartBackground = new Color(0.025f, 0.047f, 0.068f);
        /// <summary>
        /// Order of the gameplay preset choices. Vanilla comes last.
        /// </summary>
        static readonly GenerationPreset[] GameplayPresets =
        {
            GenerationPreset.LargeWorlds, GenerationPreset.MoonRich,
            GenerationPreset.MorePlanets, GenerationPreset.Mixed, GenerationPreset.Vanilla
        };

        /// <summary>
        /// Subset of Number used for layout counts. Seed and Stars are left out.
        /// </summary>
        static readonly Number[] LayoutNumbers =
        {
            Number.Bodies, Number.Moons, Number.GasGiants, Number.ParentLimit
        };

        /// <summary>
        /// Each entry pairs an English fragment of a raw validation message with a fuller Chinese
        /// explanation of how to resolve it.
        /// </summary>
        static readonly (string Raw, string Friendly)[] ValidationTranslations =
        {
            ("at least one terrestrial planet", "请增加总天体数，或减少卫星或气巨星数量，确保至少有一个陆地主行星。"),
            ("nine main-orbit slots", "主行星不能超过 9 个。请增加卫星数或减少总天体数。"),
            ("per-parent capacity", "卫星数超过父体可容纳的总量。请降低卫星数或提高单个父体卫星上限。"),
            ("No weighted combination can place", "请留出一个内侧岩质主行星、第 2 轨道的一颗巨星，以及出生卫星的位置。"),
            ("No weighted combination fits", "当前数量、巨星比例或父体卫星容量无法组成有效星系。请调整范围、权重或容量。"),
            ("No usable Dyson interval", "当前布局没有可用的戴森半径区间。请缩短恒星间距，或将最内行星移远。"),
            ("does not clear the central stars", "最内行星离中心恒星过近，未留出物理包络和临界轨道所需的净空。"),
            ("three times", "外层轨道至少需要达到内层轨道间距的三倍。"),
            ("existing star or orbit", "请选择实际存在的恒星或轨道组编号。"),
            ("only one parent", "每颗恒星或每个轨道组只能归属于一个父组。"),
            ("exactly one root", "层级必须有且只有一个最外层轨道组。"),
            ("without cycles", "所有恒星和轨道组必须处于同一层级中，且不能循环引用。"),
            ("outer orbit must be wider", "请加大外层轨道与内层轨道之间的间距。"),
            ("beyond 50 AU", "某颗恒星可能离重心超过 50 AU，请缩小轨道间距或调整质量权重。"),
            ("did not produce the requested M-class star", "原版生成器未生成所选的 M 型恒星。请更换种子或选择原版光谱。")
        };

        /// <summary>
        /// Identifies the numeric input fields. LayoutNumbers selects the layout-related members.
        /// </summary>
        internal enum Number
        {
            Seed,
            Stars,
            Bodies,
            Moons,
            GasGiants,
            ParentLimit
        }
    }
}
