/*
 * Builds the preview half of the galaxy setup panel: an overview card with a filterable system
 * list, a detail view for one system with a table of its primaries and moons, and the seed-hunter
 * drawer. Each render method creates Unity UI objects under a given parent and reads shared
 * navigation state in _nav (filter, selected system index, highlighted body). Button callbacks
 * change that state and call RebuildPreview, so the view is redrawn rather than edited in place.
 * Size badges, table cells and captions go through shared helpers so that columns keep fixed
 * widths.
 */
using System;
using System.Globalization;
using System.Linq;
using TitanWorlds.Models;
using TitanWorlds.Preview;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI;

internal sealed partial class GalaxySetupPanel : IDisposable
{
    /// <summary>
    /// Returns the systems card, so a caller can scroll to or position relative to the list.
    /// </summary>
    private RectTransform RenderGalaxyOverview(Transform content, GalaxyPreview preview)
    {
        var overview = _controls.Card(content, "Galaxy overview", L("Galaxy overview", "银河总览"), null, 12, 6, 8);
        PreviewCopy(overview, Summary(preview));
        if (preview.Expanded) PreviewCopy(overview, AstrophysicalRulesLabel(preview.UsesAstrophysicalRules));
        // The browse button is created before the list card exists, so its closure captures this
        // variable; it is assigned at the list card below before any click can run, hence the
        // null-forgiving operator.
        RectTransform? list = null;
        _controls.StyledButton(overview, L("Browse systems ↓", "查看星系列表 ↓"), () =>
        {
            SetupControls.ScrollToChild(_rightScroll, list!);
        }, 154, 28);
        // In Simple mode the size breakdown sits behind a collapsible toggle; in every other mode
        // it is always shown. Toggling flips the flag and rebuilds the preview with both
        // RebuildPreview flags false.
        if (_draft.Mode == GenerationMode.Simple)
            _controls.StyledButton(overview, (_showSizeBreakdown ? "▾ " : "▸ ") + L("Size distribution · multiplier / count", "尺寸分布 · 倍率 / 数量"), () => { _showSizeBreakdown = !_showSizeBreakdown; RebuildPreview(false, false); }, 0, 28);
        if (_draft.Mode != GenerationMode.Simple || _showSizeBreakdown) RenderCategorySizes(overview, preview);
        list = _controls.Card(content, "System list", L("Systems", "星系列表"), null, 12, 6, 5);
        // Counts rendered entries, not systems: under a maximum filter one system with two tied
        // bodies adds 2.
        var visibleSystems = 0;
        for (var i = 0; i < preview.Systems.Count; i++)
        {
            var system = preview.Systems[i];
            if (IsMaximumFilter(_nav.Filter))
            {
                // Maximum filters list the matching largest rocky bodies (in the birth
                // system or across the galaxy) instead of whole system rows.
                var birthOnly = _nav.Filter == SystemListFilter.BirthLargestRocky;
                // The birth-only filter skips every system except the birth star.
                if (birthOnly && system.StarId != preview.Highlights.BirthStarId) continue;
                var rocky = birthOnly ? preview.Highlights.BirthLargestRocky : preview.Highlights.GalaxyLargestRocky;
                foreach (var body in system.Bodies)
                    if (rocky is { SizeKnown: true } && body.SizeCategory == PlanetSizeCategory.Rocky && Math.Round(rocky.Radius, 3) == Math.Round(body.Radius, 3))
                    {
                        HighlightLine(list, PreviewLocation(system.StarId, body.Id) + " · " + BodySizeLabel(body.SizeCategory, body.IsMoon), L("Locate", "定位查看"), system.StarId, body.Id, 82);
                        visibleSystems++;
                    }
            }
            else if (PreviewNavigationState.MatchesFilter(preview, system, _nav.Filter))
            {
                RenderSystemListRow(list, preview, system, i);
                visibleSystems++;
            }
        }
        // An empty result shows a message instead of leaving a blank card.
        if (visibleSystems == 0) PreviewCopy(list, L("No systems match this filter.", "没有符合当前筛选的星系。"));
        return list;
    }

    private void RenderOverviewFilters(Transform content, GalaxyPreview preview)
    {
        // Stops scanning at the first multi-star system; the flag decides both the fallback below
        // and whether that button is drawn.
        var hasMultiStar = false;
        foreach (var system in preview.Systems)
            if (PreviewNavigationState.MatchesFilter(preview, system, SystemListFilter.MultiStar)) { hasMultiStar = true; break; }
        // A filter that does not apply to this preview would mislabel the list,
        // so fall back to All first.
        if ((!hasMultiStar && _nav.Filter == SystemListFilter.MultiStar) ||
            (!preview.UsesAstrophysicalRules && _nav.Filter == SystemListFilter.RareReserve))
            _nav.Filter = SystemListFilter.All;
        // All and Rocky ≥3× are always offered, the other two only when they apply; the two
        // maximum filters get no button in this row, and when one is active a caption describes
        // the list instead.
        var filters = SetupControls.Row(content);
        SetupControls.Size(filters, 30);
        PreviewFilter(filters, SystemListFilter.All, L("All", "全部"));
        if (hasMultiStar) PreviewFilter(filters, SystemListFilter.MultiStar, L("Multi-star", "多星系"));
        PreviewFilter(filters, SystemListFilter.LargeRocky3x, L("Rocky ≥3×", "大岩星 ≥3×"));
        if (preview.UsesAstrophysicalRules) PreviewFilter(filters, SystemListFilter.RareReserve, L("Rare reserve", "保底稀矿"));
        if (IsMaximumFilter(_nav.Filter))
            PreviewCopy(content, _nav.Filter == SystemListFilter.BirthLargestRocky
                ? L("Largest rocky bodies in the starting system", "出生星系内全部最大岩质天体")
                : L("Largest rocky bodies in the galaxy", "全银河全部最大岩质天体"));
    }

    private static bool IsMaximumFilter(SystemListFilter filter) =>
        filter is SystemListFilter.BirthLargestRocky or SystemListFilter.GalaxyLargestRocky;

    /// <summary>
    /// The button for the active filter is drawn selected; clicking stores the filter and rebuilds
    /// the preview with both RebuildPreview flags true.
    /// </summary>
    private void PreviewFilter(Transform parent, SystemListFilter filter, string label) =>
        _controls.StyledButton(parent, label, () => { _nav.Filter = filter; RebuildPreview(true, true); }, 0, 28, false, _nav.Filter == filter);

    /// <summary>
    /// The index is the system's position in preview.Systems and is passed to SelectPreviewSystem
    /// with the total count.
    /// </summary>
    private void RenderSystemListRow(Transform parent, GalaxyPreview preview, SystemPreview system, int index)
    {
        var row = SetupControls.Row(parent);
        SetupControls.Size(row, 32);
        row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
        // A row counts as the target only when navigation points at this system with no body
        // highlighted, so a body-level target does not mark the row.
        var isTarget = IsSystemTarget(system);
        var spectrum = SystemSpectrum(preview, system);
        // Selected or targeted rows are highlighted; targeted rows use the amber accent.
        _controls.StyledButton(row, $"#{system.StarId}  ·  {spectrum}  ›",
            () => SelectPreviewSystem(index, preview.Systems.Count), 0, 31,
            false, index == _nav.SystemIndex || isTarget, isTarget ? DspTheme.Amber : null);
        // The birth check reads the current preview result, not the preview parameter.
        if (_previews.Result?.Highlights?.BirthSummary?.StarId == system.StarId) BirthBadge(row);
        if (isTarget) TargetBadge(row);
        TableText(row, L($"Rocky {system.RockyPrimaries} · Giants {system.Giants} · Moons {system.Moons}", $"岩质主行星 {system.RockyPrimaries} · 巨星 {system.Giants} · 卫星 {system.Moons}"), 196, 32, DspTheme.Muted);
        var largestRocky = LargestRockyInSystem(system);
        // With no rocky body the badge shows the No rocky fallback and is passed radius 0.
        SizeBadge(row, largestRocky?.SizeMultiplier, largestRocky?.Radius ?? 0, 94, largestRocky == null ? L("No rocky", "无岩质") : null, L("Rocky ", "岩质 "));
    }

    /// <summary>
    /// A virtual anchor at star 1 is labelled as such before any spectrum lookup.
    /// </summary>
    private string SystemSpectrum(GalaxyPreview preview, SystemPreview system)
    {
        if (preview.VirtualAnchor && system.StarId == 1) return L("Virtual anchor", "虚拟锚点");
        var galactic = preview.Galactic?.ForHost(system.StarId);
        // Star count comes from the galactic host entry when one exists; otherwise star 1 uses the
        // central members' count, and any other system counts as 1. For example, a central group
        // of 3 members gives "· 3 stars".
        var count = galactic?.Count ?? (system.StarId == 1 ? preview.Central?.Members.Length ?? 1 : 1);
        var type = galactic == null ? system.Spectrum : StellarLabel(galactic.PrimaryType, galactic.PrimarySpectrum);
        return (string.IsNullOrWhiteSpace(type) ? L("Unknown spectrum", "光谱未知") : type) + L(count == 1 ? " · Single" : $" · {count} stars", $" · {count} 星");
    }

    /// <summary>
    /// The first rocky body is taken unconditionally; a later one replaces it only if its radius is
    /// valid and the current one's is invalid or smaller. Ties keep the earlier body.
    /// </summary>
    private static OrbitPreview? LargestRockyInSystem(SystemPreview system)
    {
        OrbitPreview? largest = null;
        foreach (var body in system.Bodies)
            if (body.SizeCategory == PlanetSizeCategory.Rocky && (largest == null || (OrbitPreview.HasValidRadius(body.Radius) && (!OrbitPreview.HasValidRadius(largest.Radius) || body.Radius > largest.Radius)))) largest = body;
        return largest;
    }

    private bool IsSystemTarget(SystemPreview system) =>
        _nav.MatchesSystem(system.StarId) && _nav.HighlightBodyId == null;

    /// <summary>
    /// The header holds back, previous and next buttons, a title with badges, and an optional
    /// anchor or multi-star preview before the planet table.
    /// </summary>
    private RectTransform RenderSystemDetail(Transform content, GalaxyPreview preview, SystemPreview system)
    {
        var header = _controls.Card(content, "System detail header", null, null, 12, 6, 5);
        var backRow = SetupControls.Row(header);
        var systemCount = preview.Systems.Count;
        _controls.StyledButton(backRow, L("← Back to overview", "← 返回总览"), BackToGalaxyOverview, 158, 32);
        // Previous is disabled at index 0 and Next at the last index, so SelectPreviewSystem is
        // only reached with neighbouring indices inside the list.
        _controls.StyledButton(backRow, L("‹ Previous system", "‹ 上一系"), () => SelectPreviewSystem(_nav.SystemIndex - 1, systemCount), 0, 32).interactable = _nav.SystemIndex > 0;
        _controls.StyledButton(backRow, L("Next system ›", "下一系 ›"), () => SelectPreviewSystem(_nav.SystemIndex + 1, systemCount), 0, 32).interactable = _nav.SystemIndex + 1 < systemCount;
        var summaryRow = SetupControls.Row(header);
        summaryRow.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
        _controls.Label(summaryRow, L($"System #{system.StarId}", $"星系 #{system.StarId}") + " · " + SystemSpectrum(preview, system), 17, DspTheme.Cyan).gameObject.AddComponent<LayoutElement>().flexibleWidth = 1;
        if (_previews.Result?.Highlights?.BirthSummary?.StarId == system.StarId) BirthBadge(summaryRow);
        if (IsSystemTarget(system)) TargetBadge(summaryRow);
        var anchor = preview.VirtualAnchor && system.StarId == 1;
        var multi = PreviewNavigationState.MatchesFilter(preview, system, SystemListFilter.MultiStar);
        if (anchor) RenderVirtualAnchorPreview(header);
        // A multi-star system shows its galactic central preview if its host has one; otherwise
        // star 1 falls back to the master central preview.
        if (multi)
        {
            if (preview.Galactic?.ForHost(system.StarId)?.Central != null) RenderGalacticSystemPreview(content, preview, system.StarId);
            else if (system.StarId == 1 && preview.Central != null) RenderMasterPreview(content, preview);
        }
        var table = _controls.Card(content, "Planet table", L($"Planetary bodies · {system.Bodies.Count}", $"行星天体 · {system.Bodies.Count} 颗"), null, 8, 6, 3);
        RenderRockySizeDistribution(table, system);
        if (system.Astrophysical != null) RenderStellarEvolution(table, system);
        RectTransform? target = null;
        // Sets what primary orbit distances are measured from: the anchor, the barycenter of a
        // multi-star system, or the star.
        var primaryOrigin = anchor ? L("anchor", "距锚点") : multi ? L("barycenter", "距重心") : L("star", "距恒星");
        var header2 = SetupControls.Row(table);
        header2.GetComponent<HorizontalLayoutGroup>().padding = new RectOffset(5, 5, 0, 0);
        SetupControls.Size(header2, 25); TableText(header2, L("Body / orbit", "天体 / 轨道"), 160, 25, DspTheme.Cyan);
        TableText(header2, L("Size", "尺寸"), 76, 25, DspTheme.Cyan); TableText(header2, L("Distance from", "轨道距离"), 100, 25, DspTheme.Cyan);
        TableText(header2, L("Details", "详情"), 0, 25, DspTheme.Cyan);
        // Moons are grouped by ParentId, and primaries are drawn in orbit order, each followed by
        // its own moons in orbit order. A moon whose ParentId matches no primary's Id gets no row.
        var moonsByParent = system.Bodies.Where(body => body.IsMoon).ToLookup(body => body.ParentId);
        foreach (var primary in system.Bodies.Where(body => !body.IsMoon).OrderBy(body => body.OrbitIndex))
        {
            foreach (var body in moonsByParent[primary.Id].OrderBy(moon => moon.OrbitIndex).Prepend(primary))
            {
                var isTarget = _nav.MatchesBody(system.StarId, body.Id);
                var row = RenderBodyRow(table, system, body, isTarget, primaryOrigin);
                if (isTarget) target = row;
            }
        }
        return target!;
    }

    private RectTransform RenderBodyRow(Transform table, SystemPreview system, OrbitPreview body, bool target, string primaryOrigin)
    {
        var row = SetupControls.Row(table);
        var focused = body.IsBirth || target;
        // Focused rows are taller to make room for the badge row above the detail text.
        var rowHeight = focused ? 68 : 48;
        SetupControls.Size(row, rowHeight);
        var group = row.GetComponent<HorizontalLayoutGroup>();
        group.childForceExpandHeight = false;
        group.padding = new RectOffset(5, 5, 0, 0);
        _controls.Frame(row, target ? DspTheme.TargetRowFill : DspTheme.CardFill, target ? DspTheme.AmberBorder : DspTheme.CardBorder, false);
        // Gas giants without a size category get a plain label.
        var typeLabel = body.IsGas && body.SizeCategory == PlanetSizeCategory.Unknown ? L("Gas / ice giant", "气态／冰巨星") : BodySizeLabel(body.SizeCategory, body.IsMoon);
        TableText(row, (body.IsMoon ? "    ↳ " : "") + typeLabel + " " + body.OrbitIndex, 160, rowHeight);
        SizeBadge(row, body.SizeMultiplier, body.Radius, 76);
        // Orbit radius is printed with up to three decimals in invariant culture, e.g. 1.25 gives
        // "1.25 AU"; moons are measured from their parent.
        TableText(row, body.OrbitRadius.ToString("0.###", CultureInfo.InvariantCulture) + " AU\n" + (body.IsMoon ? L("parent", "距父体") : primaryOrigin), 100, rowHeight);
        var detail = SetupControls.Column(row, "Body details", 2);
        SetupControls.Size(detail, rowHeight - 4);
        if (focused)
        {
            var detailBadges = SetupControls.Row(detail);
            SetupControls.Size(detailBadges, 21);
            detailBadges.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            if (body.IsBirth) BirthBadge(detailBadges);
            if (target) TargetBadge(detailBadges);
        }
        var moons = system.MoonsOf(body.Id);
        // Moons show tilt, primaries with moons show their moon count, and other primaries start
        // with empty text.
        var detailText = body.IsMoon ? L("Tilt ", "倾角 ") + body.Inclination.ToString("0.##", CultureInfo.InvariantCulture) + "°" : moons > 0 ? L($"{moons} moons", $"{moons} 颗卫星") : "";
        // Wind is added only for non-gas bodies with a finite value, on a new line if text already
        // exists; 0.35 prints as "35%".
        if (!body.IsGas && !double.IsNaN(body.WindStrength) && !double.IsInfinity(body.WindStrength)) detailText += (detailText.Length > 0 ? "\n" : "") + L("Wind ", "风能 ") + body.WindStrength.ToString("0.##%", CultureInfo.InvariantCulture);
        // No label is created when there is nothing to show.
        if (detailText.Length > 0) TableText(detail, detailText, 0, focused ? 35 : 34, DspTheme.Muted);
        return row;
    }

    private void BirthBadge(Transform parent) => _controls.Badge(parent, L("Birth", "出生"), DspTheme.CardSelectedFill, DspTheme.ActiveBorder, DspTheme.Cyan, 20, 0);

    private void TargetBadge(Transform parent) => _controls.Badge(parent, L("★ Target", "★ 目标"), DspTheme.TargetRowFill, DspTheme.AmberBorder, DspTheme.Amber, 20, 0);

    private void SizeBadge(Transform parent, double? multiplier, double radius, int width, string? fallback = null, string prefix = "")
    {
        // One shared mapping for every badge, so the same multiplier always gets
        // the same colour family.
        DspTheme.SizeBadgeColors(multiplier, out var fillColor, out var borderColor, out var textColor);
        var text = PreviewHighlights.FormatMultiplier(multiplier, radius);
        // A fallback replaces the text in all cases; otherwise "—" from FormatMultiplier becomes
        // Unknown, and the prefix is only added to a known value.
        var badge = _controls.Badge(parent, fallback ?? (text == "—" ? L("Unknown", "尺寸未知") : prefix + text), fillColor, borderColor, textColor, 21, width);
        // Lock the badge to the same width as the column it labels.
        badge.GetComponent<LayoutElement>().preferredWidth = width;
    }

    private void TableText(Transform parent, string text, int width, int height, Color? color = null)
    {
        var textObject = _controls.Label(parent, text, 14, color);
        SetupControls.Size(textObject.rectTransform, height, width);
        // Best fit lets long cell text shrink from 14 to 13 points to fit its fixed cell.
        textObject.resizeTextForBestFit = true; textObject.resizeTextMinSize = 13; textObject.resizeTextMaxSize = 14;
    }

    private Text PreviewCopy(Transform parent, string text)
    {
        var label = _controls.Label(parent, text, 14, DspTheme.Muted);
        // Overflow lets wrapped prose grow downward instead of being clipped.
        label.verticalOverflow = VerticalWrapMode.Overflow;
        return label;
    }

    /// <summary>
    /// Hunting needs a real (non-anchor) galaxy, the profiles view closed, no pending jump or
    /// confirmation, at least one criterion and no input error.
    /// </summary>
    private bool CanHunt => !_draft.VirtualAnchor && !_showProfiles && !_pendingHuntJump.HasValue && _confirmedAction == null && _huntCriteria.HasAnyCondition && ActiveInputError() == null;

    private void RenderSeedHunter(Transform parent)
    {
        // The drawer column is created once here and then filled by RebuildHunter.
        _hunterDrawer = SetupControls.Column(parent, "Seed hunter", 4);
        RebuildHunter();
    }

    // Rebuilds the expanded drawer whenever its width differs from the width
    // the criteria were last laid out for, so the text reflows after a resize.
    private void ReflowHunter()
    {
        if (!_hunterExpanded || _showProfiles || _hunterDrawer == null) return;
        // Flooring to whole pixels keeps sub-pixel layout changes from forcing a rebuild, and a
        // zero width before layout has run is ignored.
        var width = Mathf.FloorToInt(_hunterDrawer.rect.width);
        if (width > 0 && width != _huntWrapWidth) RebuildHunter();
    }
}
