/*
 * Builds a star-map finder: a toggle button and a hidden panel, both anchored to the bottom-left
 * of the starmap screen. The panel holds a search field, cycling filter buttons, a scan notice and
 * a paged results list. Typing and filter clicks write into one shared query, and RefreshQuery
 * then re-filters the last captured entries and redraws the counts, status and visible rows. Tick
 * must be called repeatedly by the owner. It re-lays the panel out after resizes, re-captures
 * entries every half second while a scan runs or the source context changes, and mirrors the
 * navigation target onto the rows' Nav buttons. Result rows are pooled and rebound on each page
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TitanWorlds.Models;
using TitanWorlds.Preview;
using TitanWorlds.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration;

/// <summary>Finder drawer docked above the starmap bottom bar.</summary>
internal sealed class StarmapFinderDrawer : IDisposable
{
    /// <summary>
    /// Provides the entry snapshots, observation level, sandbox flag and scan requests. Typing and
    /// filter clicks reuse the last capture rather than calling Capture again.
    /// </summary>
    private readonly StarmapFinderDataSource source = new();
    /// <summary>
    /// Holds the query and the page index; the query property below is an alias for page.Query, so
    /// search, filter lambdas and ResetFilters all edit the same object.
    /// </summary>
    private readonly StarmapFinderPage page = new();
    private readonly UIStarmap map;
    private readonly RectTransform parent;
    private readonly Canvas canvas;
    private readonly SetupControls controls;
    private readonly DspSkin skin;
    private readonly List<FilterControl> filters = [];
    private readonly List<ResultRow> rows = [];
    /// <summary>
    /// Labels registered by Translate with both strings, kept so OnLanguageChange can rewrite them
    /// in place.
    /// </summary>
    private readonly List<(Text Label, string Zh, string En)> translations = [];
    /// <summary>
    /// Null until the first Recapture, which makes RefreshQuery return early before the panel has
    /// ever been opened.
    /// </summary>
    private IReadOnlyList<StarmapFinderEntry> entries;
    private StarmapFinderResult result;
    private StarmapFinderQuery query => page.Query;
    /// <summary>
    /// scanning stays true only while a scan was requested and observed but unscanned planets
    /// remain; it also moves the results list down to make room for the status line.
    /// </summary>
    private bool expanded = true, scanning;
    /// <summary>
    /// Unscaled-time deadline for the next context and scan poll in Tick, so the poll also runs
    /// while the game is paused.
    /// </summary>
    private float nextScanCheck;
    /// <summary>
    /// Navigation target last shown on the Nav buttons; Tick compares against it to catch targets
    /// changed outside this panel.
    /// </summary>
    private int lastIndicator;
    /// <summary>
    /// Starmap screen size at the last layout; Tick re-lays the panel out when it differs.
    /// </summary>
    private Vector2 parentSize;
    private readonly Button toggleButton;
    private Button filtersButton, scanButton, previousButton, nextButton;
    private Text countText, pageText, noticeText, statusText;
    private RectTransform filterGrid;
    private ScrollRect scroll;

    internal RectTransform Toggle => (RectTransform)toggleButton.transform;
    internal RectTransform Panel { get; }
    internal InputField Search { get; private set; }
    internal bool IsOpen => Panel != null && Panel.gameObject.activeSelf;

    /// <summary>
    /// Creates the toggle and panel under the starmap screen and builds all controls once; the
    /// panel starts hidden and is filled only on Open.
    /// </summary>
    internal StarmapFinderDrawer(UIStarmap map, DspSkin skin)
    {
        this.map = map; this.skin = skin;
        controls = new SetupControls(skin.LabelStyle);
        parent = (RectTransform)map.starmapScreenUI.transform;
        canvas = parent.GetComponentInParent<Canvas>();
        toggleButton = Button(parent, "Titan Worlds Finder Toggle", "天体检索 · Ctrl+F", "Finder · Ctrl+F",
            () => { if (IsOpen) Close(); else Open(); });
        // Toggle is 32 tall at y 18, so the panel placed at y 56 starts 6 px above it.
        BottomLeft(Toggle, 18f, 18f, 154f, 32f);
        Toggle.gameObject.AddComponent<UIBlockZone>();
        Panel = SetupControls.Node(parent, "Titan Worlds Finder Drawer");
        Panel.gameObject.SetActive(false);
        // Initial size only; ApplyLayout replaces it with CalculateSize on open and after resizes.
        BottomLeft(Panel, 18f, 56f, 464f, 600f);
        SetupControls.Background(Panel, DspTheme.WindowFill).raycastTarget = true;
        Rim(Panel, skin.FrameSprite, DspTheme.WindowBorder);
        Panel.gameObject.AddComponent<UIBlockZone>();
        Panel.gameObject.AddComponent<UIScrollZone>();
        BuildPanel();
        // Paired with the unsubscribe in Dispose.
        Localization.OnLanguageChange += OnLanguageChange;
    }

    private void BuildPanel()
    {
        var title = controls.Label(Panel, "", 19, DspTheme.Cyan);
        title.verticalOverflow = VerticalWrapMode.Overflow;
        Translate(title, "天体检索", "Planet finder");
        // Spans the left 55% of the panel: offsetMin becomes (12, -34) and offsetMax (-2, -8), a
        // 26 px row starting 8 px below the top.
        Top(title.rectTransform, 0f, 0.55f, 12f, 2f, 8f, 26f);
        countText = controls.Label(Panel, "", 14, DspTheme.Muted);
        countText.alignment = TextAnchor.UpperRight;
        Top(countText.rectTransform, 0.43f, 1f, 0f, 81f, 8f, 26f);
        // Both anchors are on the right edge, so the x offsets -72 and -10 give a 62 px button
        // ending 10 px from the right.
        Top((RectTransform)Button(Panel, "Reset", "重置", "Reset", ResetFilters).transform, 1f, 1f, -72f, 10f, 9f, 24f);

        // Each search change resets to the first page, because the match set can shrink below the
        // current page.
        Search = controls.Input(Panel, "", "", 100,
            value => { query.SearchText = value; RefreshQuery(true); });
        Search.name = "Search";
        Translate(Search.placeholder as Text, "搜索行星、恒星或主题", "Search planet, star or theme");
        Top((RectTransform)Search.transform, 0f, 1f, 10f, 157f, 39f, 29f);
        Top((RectTransform)Button(Panel, "Clear", "×", "×", () => Search.text = "").transform, 1f, 1f, -151f, 119f,
            39f, 29f);
        // Created with empty strings so Translate does not register it; ApplyLayout writes its
        // text to reflect the expanded state.
        filtersButton = Button(Panel, "Filters", "", "", () => { expanded = !expanded; ApplyLayout(); });
        Top((RectTransform)filtersButton.transform, 1f, 1f, -113f, 10f, 39f, 29f);

        filterGrid = SetupControls.Node(Panel, "Filter choices");
        // The grid spans y 74 to 190, just enough for four 29 px filter rows.
        Top(filterGrid, 0f, 1f, 10f, 10f, 74f, 116f);
        BuildFilters();

        // Recaptures first so the unscanned count is current; StartScan then requests a scan only
        // if that count is above zero.
        scanButton = Button(Panel, "Scan observed", "扫描已观测星系", "Scan observed", () =>
        {
            Recapture(false);
            StartScan();
            UpdateStatus();
        });
        noticeText = controls.Label(Panel, "", 13, DspTheme.Muted);
        statusText = controls.Label(Panel, "", 13, DspTheme.Muted);
        scroll = SetupControls.Scroll(Panel);
        scroll.name = "Results";
        SetupControls.Fill(scroll.viewport, 3f, 3f, 21f, 3f);
        scroll.viewport.gameObject.AddComponent<UIScrollZone>();
        scroll.content.GetComponent<VerticalLayoutGroup>().spacing = 3f;
        previousButton = Button(Panel, "Previous", "‹ 上一页", "‹ Previous", () => ChangePage(-1));
        nextButton = Button(Panel, "Next", "下一页 ›", "Next ›", () => ChangePage(1));
        BottomLeft((RectTransform)previousButton.transform, 10f, 8f, 92f, 25f);
        RectTransform nextRect = (RectTransform)nextButton.transform;
        // Anchors and pivot sit at the bottom-right corner, so (-10, 8) is measured inward from
        // that corner.
        nextRect.anchorMin = nextRect.anchorMax = nextRect.pivot = Vector2.right;
        nextRect.anchoredPosition = new Vector2(-10f, 8f);
        nextRect.sizeDelta = new Vector2(92f, 25f);
        pageText = controls.Label(Panel, "", 14, DspTheme.Muted);
        pageText.alignment = TextAnchor.MiddleCenter;
        RectTransform pageRect = pageText.rectTransform;
        pageRect.anchorMin = Vector2.zero; pageRect.anchorMax = Vector2.right;
        // The 107 px side insets equal the 10 px margin plus the 92 px button plus 5 px, keeping
        // the page text between the two buttons.
        pageRect.offsetMin = new Vector2(107f, 8f); pageRect.offsetMax = new Vector2(-107f, 33f);
    }

    /// <summary>
    /// Pins a fixed-size rect by its bottom-left corner, so later size changes grow it upward and
    /// to the right.
    /// </summary>
    private static void BottomLeft(RectTransform rect, float x, float y, float width, float height)
    { rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero; rect.anchoredPosition = new Vector2(x, y); rect.sizeDelta = new Vector2(width, height); }

    /// <summary>
    /// Stretches a rect horizontally between the anchor fractions left and right along the top
    /// edge; y is the distance down from the top and height the row height, with the insets taken
    /// from each side.
    /// </summary>
    private static void Top(RectTransform rect, float left, float right, float insetLeft, float insetRight, float y, float height)
    { rect.anchorMin = new Vector2(left, 1f); rect.anchorMax = new Vector2(right, 1f); rect.offsetMin = new Vector2(insetLeft, -y - height); rect.offsetMax = new Vector2(-insetRight, -y); }

    /// <summary>
    /// Recomputes the panel size and places the rows below the filter area, whose height depends on
    /// expanded; it is called on open, on resize and after every status update.
    /// </summary>
    private void ApplyLayout()
    {
        parentSize = parent.rect.size;
        var size = CalculateSize(parentSize.x, parentSize.y);
        Panel.sizeDelta = size;
        filterGrid.gameObject.SetActive(expanded);
        filtersButton.GetComponentInChildren<Text>().text = expanded ? L("收起筛选 ▴", "Filters ▴") : L("筛选条件 ▾", "Filters ▾");
        // 192 is just below the expanded grid (which ends at 190); 74 is where the grid would
        // start when collapsed.
        float grid = expanded ? 192f : 74f;
        Top(noticeText.rectTransform, 0f, 1f, 12f, 128f, grid, 25f);
        Top((RectTransform)scanButton.transform, 1f, 1f, -123f, 10f, grid, 25f);
        Top(statusText.rectTransform, 0f, 1f, 12f, 10f, grid + 26f, 21f);
        // The results list keeps 40 px at the bottom for the pager. Its top clears the status line
        // ending at grid + 47 while scanning, or else the notice ending at grid + 25.
        SetupControls.Fill((RectTransform)scroll.transform,
            10f, 40f,
            10f, grid + (scanning ? 50f : 30f));
    }

    /// <summary>
    /// Example: a 1920×1080 canvas gives 464×600 (1080 − 470 = 610, capped at 600). A 1280×720
    /// canvas gives 464×250, and a 300×600 canvas gives 264×230, since the height never drops below
    /// 230.
    /// </summary>
    internal static Vector2 CalculateSize(float canvasWidth, float canvasHeight)
    {
        return new Vector2(
            Mathf.Min(464f, Mathf.Max(1f, canvasWidth - 36f)),
            Mathf.Min(600f, Mathf.Max(230f, canvasHeight - 56f - 414f)));
    }

    /// <summary>
    /// Builds a themed button and registers its label for language changes; empty strings leave the
    /// label text to the caller.
    /// </summary>
    private Button Button(Transform host, string name, string zh, string en, Action action)
    {
        var button = controls.Button(host, "", action);
        button.name = name;
        button.image.sprite = skin.ChamferedFillSprite;
        button.image.type = Image.Type.Sliced;
        button.image.color = DspTheme.CardFill;
        // Moved to the first child so the frame draws behind the label text.
        Rim((RectTransform)button.transform, skin.ChamferedFrameSprite, DspTheme.CardBorder).transform.SetAsFirstSibling();
        var label = button.GetComponentInChildren<Text>(true);
        label.resizeTextMaxSize = label.fontSize = 15;
        Translate(label, zh, en);
        return button;
    }

    private static Image Rim(RectTransform rect, Sprite sprite, Color color)
    {
        var node = SetupControls.Node(rect, "Border"); SetupControls.Fill(node, 0, 0, 0, 0);
        var image = SetupControls.Background(node, color);
        image.sprite = sprite; image.type = Image.Type.Sliced; image.raycastTarget = false;
        return image;
    }

    private static void Highlight(Button button, bool active)
    {
        button.image.color = active ? DspTheme.CardSelectedFill : DspTheme.CardFill;
        button.GetComponentInChildren<Text>(true).color = active ? DspTheme.Cyan : DspTheme.Ink;
    }

    /// <summary>
    /// Pairs with empty-string buttons: skipping registration stops OnLanguageChange from
    /// overwriting text that ShowChoice or ApplyLayout manage.
    /// </summary>
    private void Translate(Text label, string zh, string en)
    {
        if (zh.Length == 0 && en.Length == 0) return;
        label.text = L(zh, en); translations.Add((label, zh, en));
    }

    /// <summary>
    /// Picks the first string only when the current language id is 2052, otherwise the second.
    /// </summary>
    private static string L(string zh, string en) => Localization.CurrentLanguageLCID == 2052 ? zh : en;

    /// <summary>
    /// Also rebuilds filter captions and, when open, recaptures so counts, status and bound rows
    /// are reformatted. A closed panel gets the new text on its next Open.
    /// </summary>
    private void OnLanguageChange()
    {
        foreach (var item in translations) item.Label.text = L(item.Zh, item.En);
        foreach (var filter in filters) filter.ShowChoice();
        if (IsOpen) Recapture(false);
    }

    /// <summary>
    /// Reports whether a screen point lies over the visible toggle or panel; inactive rects never
    /// count as a hit.
    /// </summary>
    internal bool ContainsPointer(Vector2 screenPoint)
    {
        // Screen-space overlay canvases need a null camera for RectangleContainsScreenPoint; other
        // render modes use the canvas camera.
        var camera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        bool Hit(RectTransform rect) => rect != null && rect.gameObject.activeInHierarchy && RectTransformUtility.RectangleContainsScreenPoint(rect, screenPoint, camera);
        return Hit(Toggle) || Hit(Panel);
    }

    /// <summary>
    /// Opens if needed, then gives the search field keyboard focus so typing goes straight into it.
    /// </summary>
    internal void OpenAndFocus()
    {
        if (!IsOpen) Open();
        EventSystem.current?.SetSelectedGameObject(Search.gameObject);
        Search.ActivateInputField();
    }

    /// <summary>
    /// Shows the panel, marks the toggle active, loads fresh entries and sizes the panel to the
    /// current screen.
    /// </summary>
    private void Open()
    {
        Panel.gameObject.SetActive(true);
        Highlight(toggleButton, true);
        Recapture(false);
        ApplyLayout();
    }

    /// <summary>
    /// Releases the search field and the selected object before hiding, so keyboard input is no
    /// longer routed to the panel.
    /// </summary>
    internal void Close()
    {
        Search.DeactivateInputField(true);
        EventSystem.current?.SetSelectedGameObject(null);
        Panel.gameObject.SetActive(false);
        Highlight(toggleButton, false);
    }

    /// <summary>
    /// Does nothing while hidden. Otherwise it handles resizes, polls the source at most every 0.5
    /// s, and watches the navigation target.
    /// </summary>
    internal void Tick()
    {
        if (!IsOpen || !Panel.gameObject.activeInHierarchy) return;
        if (parentSize != parent.rect.size) ApplyLayout();
        if (Time.unscaledTime >= nextScanCheck)
        {
            nextScanCheck = Time.unscaledTime + 0.5f;
            // Recapturing while scanning picks up newly scanned planets; RefreshQuery then calls
            // StartScan again, which clears scanning once no unscanned planets remain.
            if (scanning || source.ContextChanged()) Recapture(false);
        }
        int indicator = GameMain.mainPlayer?.navigation?.indicatorAstroId ?? 0;
        // Catches targets set elsewhere, such as on the star map itself, and updates the row
        // highlights.
        if (lastIndicator != indicator) UpdateNavigation(indicator);
    }

    /// <summary>
    /// Takes a new snapshot and pushes the next poll back by half a second, so a button-triggered
    /// capture is not repeated at once by Tick.
    /// </summary>
    private void Recapture(bool resetPage)
    {
        entries = source.Capture(); nextScanCheck = Time.unscaledTime + 0.5f; RefreshQuery(resetPage);
    }

    /// <summary>
    /// Filters and sorts the snapshot with the current query, then updates the pager, scan state,
    /// status text and visible rows in that order.
    /// </summary>
    private void RefreshQuery(bool resetPage)
    {
        if (entries == null) return;
        result = StarmapFinderEngine.FilterAndSort(entries, query);
        page.Update(result.Matches.Count, resetPage);
        // A required vein type keeps a scan going, since resources on unscanned planets would
        // otherwise never match.
        if (scanning || query.RequiredVeinType.HasValue) StartScan();
        UpdateStatus();
        RenderPage(resetPage);
    }

    /// <summary>
    /// Sets scanning from the latest result, so a scan is requested only while observed but
    /// unscanned planets exist.
    /// </summary>
    private void StartScan()
    {
        scanning = result.ObservedUnscannedCount > 0;
        if (scanning) source.RequestScanObserved();
    }

    private void UpdateStatus()
    {
        countText.text = L($"匹配 {result.Matches.Count} / {result.TotalEntries}", $"{result.Matches.Count} / {result.TotalEntries} matches");
        // Resources count as visible everywhere in sandbox or at observation level 4 and above;
        // otherwise the notice shows the level.
        noticeText.text = source.Sandbox || source.ObservationLevel >= 4 ? L("可观测全部星系的资源", "Resources visible across the galaxy")
            : L($"宇宙探索 {source.ObservationLevel} 级 · 仅显示已观测资源", $"Exploration Lv. {source.ObservationLevel} · Observed resources only");
        statusText.gameObject.SetActive(scanning);
        if (scanning) statusText.text = L($"后台扫描中 · 剩余 {result.ObservedUnscannedCount} 颗待扫（不加载工厂）", $"Background scan · {result.ObservedUnscannedCount} remaining (no factories loaded)");
        // The button is enabled only when nothing is running and some observed planets are still
        // unscanned.
        scanButton.interactable = !scanning && result.ObservedUnscannedCount > 0;
        ApplyLayout();
    }

    /// <summary>
    /// Redraws only if the page actually moved, and scrolls back to the top.
    /// </summary>
    private void ChangePage(int delta) { if (page.Move(delta)) RenderPage(true); }

    /// <summary>
    /// Unsubscribes before destroying, so a later language change cannot touch destroyed labels.
    /// </summary>
    public void Dispose()
    {
        Localization.OnLanguageChange -= OnLanguageChange;
        Close();
        UnityEngine.Object.Destroy(Panel.gameObject);
        UnityEngine.Object.Destroy(Toggle.gameObject);
        controls.Dispose();
    }

    /// <summary>
    /// One cycling filter button: Index is the chosen option and Apply writes option Index into the
    /// query.
    /// </summary>
    private sealed class FilterControl
    {
        internal int Index;
        internal Button Button;
        internal Text Caption;
        internal string ZhTitle, EnTitle;
        internal string[] ZhChoices, EnChoices;
        internal Action<int> Apply;
        internal void ShowChoice()
        {
            // Shows "Title  ·  Choice" and highlights the button whenever the choice is not the
            // first one, including Sort.
            Caption.text = L(ZhTitle + "  ·  " + ZhChoices[Index], EnTitle + "  ·  " + EnChoices[Index]);
            Highlight(Button, Index != 0);
        }
    }

    /// <summary>
    /// Call order fixes grid position; each choice index is passed to its Apply, so enum casts rely
    /// on choices listed in enum order.
    /// </summary>
    private void BuildFilters()
    {
        AddFilter("Kind", "类别", "Kind", "全部|岩星|岩质主星|卫星|气巨星|冰巨星|多星系", "All|Rocky|Rocky primary|Moon|Gas giant|Ice giant|Multi-star", i => query.Kind = (StarmapBodyKindFilter)i);
        int?[] sizes = { null, 3, 4, 6, 8, 10 };
        // Values are half steps: index 1 gives 3, shown as 1.5×, and index 5 gives 10, shown as
        // 5×.
        AddFilter("Size", "尺寸 ≥", "Size ≥", "不限|1.5×|2×|3×|4×|5×", "Any|1.5×|2×|3×|4×|5×", i => query.MinSizeHalfSteps = sizes[i]);
        AddFilter("Surface", "地表液体", "Surface", "不限|水|硫酸|熔岩|冰|无水", "Any|Water|Sulfuric acid|Lava|Ice|Dry", i => query.Water = (StarmapWaterFilter)i);
        AddFilter("Singularity", "特殊属性", "Singularity", "不限|1:1 潮汐|任意潮汐|横躺|逆向", "Any|1:1 tidal lock|Any tidal lock|Horizontal|Retrograde", i =>
        {
            // Index 2 matches any tidal lock through AnyTidalLocked, with no required flag;
            // indexes 1, 3 and 4 each require one flag.
            query.AnyTidalLocked = i == 2;
            query.RequiredSingularity = i switch
            {
                1 => StarmapSingularityFlags.TidalLocked1To1, 3 => StarmapSingularityFlags.LaySide,
                4 => StarmapSingularityFlags.ClockwiseRotate,
                _ => StarmapSingularityFlags.None
            };
        });
        int?[] moons = { null, 2, 3, 4, 6 };
        AddFilter("Moons", "卫星 ≥", "Moons ≥", "不限|2|3|4|6", "Any|2|3|4|6", i => query.MinDirectMoons = moons[i]);
        AddFilter("Star", "恒星特征", "Star", "不限|多星 2+|多星 3+|四星|黑洞|中子星|白矮星|蓝巨星|红巨星|O型星", "Any|2+ stars|3+ stars|4 stars|Black hole|Neutron star|White dwarf|Blue giant|Red giant|O-type", i =>
        {
            // Indexes 1 to 3 set a member minimum of 2, 3 and 4; indexes 4 to 9 instead require
            // one star feature.
            query.MinStarMembers = i is >= 1 and <= 3 ? i + 1 : null;
            query.RequiredStarFeature = i switch
            {
                4 => StarmapStarFeatureFlags.BlackHole, 5 => StarmapStarFeatureFlags.NeutronStar,
                6 => StarmapStarFeatureFlags.WhiteDwarf, 7 => StarmapStarFeatureFlags.BlueGiant,
                8 => StarmapStarFeatureFlags.RedGiant, 9 => StarmapStarFeatureFlags.OType,
                _ => StarmapStarFeatureFlags.None
            };
        });
        var veins = new[] { EVeinType.None, EVeinType.Mag, EVeinType.Grat, EVeinType.Fractal,
            EVeinType.Diamond, EVeinType.Bamboo, EVeinType.Fireice, EVeinType.Crysrub, EVeinType.Oil };
        AddFilter("Resource", "已观测资源", "Resource", "不限|单极磁石|光栅石|分形硅|金伯利|刺笋|可燃冰|有机晶体|原油|重氢(巨星)|可燃冰(巨星)", "Any|Unipolar magnet|Optical grating|Fractal silicon|Kimberlite|Spiniform|Fire ice|Organic crystal|Crude oil|Deuterium (giant)|Fire ice (giant)", i =>
        {
            // Indexes 1 to 8 pick a vein type from the array; 9 and 10 clear it and set a gas mask
            // instead; 0 clears both.
            query.RequiredVeinType = i > 0 && i < veins.Length ? (int)veins[i] : null;
            query.RequiredGasMask = i switch
            {
                9 => StarmapFinderEngine.GasItemBit(1121),
                10 => StarmapFinderEngine.GasItemBit(1011),
                _ => 0u
            };
        });
        AddFilter("Sort", "排序", "Sort", "尺寸 ↓|距离 ↑|卫星 ↓|光度 ↓|名称 ↑", "Size ↓|Distance ↑|Moons ↓|Luminosity ↓|Name ↑", i => query.Sort = (StarmapSortMode)i);
    }

    private void AddFilter(string name, string zhTitle, string enTitle, string zhChoices, string enChoices, Action<int> apply)
    {
        var filter = new FilterControl { ZhTitle = zhTitle, EnTitle = enTitle, ZhChoices = zhChoices.Split('|'), EnChoices = enChoices.Split('|'), Apply = apply };
        // Each click advances the choice and wraps: on the 5-choice Moons filter, index 4 goes
        // back to 0.
        filter.Button = Button(filterGrid, name, "", "", () => { filter.Index = (filter.Index + 1) % filter.ZhChoices.Length; filter.Apply(filter.Index); filter.ShowChoice(); RefreshQuery(true); });
        int column = filters.Count % 2, three = column * 3;
        // Two columns with a 6 px gap: the fourth filter (count 3) lands in the right half at y
        // 29. The eighth lands at y 87, ending 4 px inside the 116 px grid.
        Top((RectTransform)filter.Button.transform, column * .5f, (column + 1) * .5f, three, (1 - column) * 3, filters.Count / 2 * 29, 25f);
        filter.Caption = filter.Button.GetComponentInChildren<Text>(true);
        filter.Caption.alignment = TextAnchor.MiddleLeft;
        SetupControls.Fill(filter.Caption.rectTransform, 9f, 1f, 4f, 1f);
        filter.ShowChoice(); filters.Add(filter);
    }

    /// <summary>
    /// Clears search and filters with a single refresh at the end.
    /// </summary>
    private void ResetFilters()
    {
        page.ResetQuery();
        // Sets the text without notification, so the search callback does not trigger an extra
        // refresh.
        Search.SetTextWithoutNotify("");
        foreach (var filter in filters)
        {
            // Apply is not called here, so the query values these filters set are expected to be
            // restored by page.ResetQuery above.
            filter.Index = 0;
            filter.ShowChoice();
        }
        RefreshQuery(true);
    }

    /// <summary>
    /// Shows up to 32 matches for the current page, growing the row pool as needed and hiding rows
    /// that are not used.
    /// </summary>
    private void RenderPage(bool scrollToTop)
    {
        // Example: 70 matches on page index 2 give first 64 and count 6. A count of zero or below
        // hides every row.
        int first = page.Index * 32, count = Mathf.Min(32, result.Matches.Count - first);
        while (rows.Count < count) rows.Add(CreateRow(rows.Count));
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            row.Root.gameObject.SetActive(i < count);
            // Unused rows get a null Entry, so UpdateNavigation and the row buttons ignore them.
            row.Entry = i < count ? result.Matches[first + i] : null;
            if (row.Entry != null) BindRow(row);
        }
        UpdateNavigation(GameMain.mainPlayer?.navigation?.indicatorAstroId ?? 0);
        previousButton.interactable = page.Index > 0;
        nextButton.interactable = page.Index + 1 < page.Count;
        // Page index is zero-based; the display adds one, so index 0 of 3 pages shows "1 / 3".
        pageText.text = (page.Index + 1) + " / " + page.Count;
        if (scrollToTop) { scroll.StopMovement(); scroll.content.anchoredPosition = Vector2.zero; }
    }

    /// <summary>
    /// Builds one pooled result row; the text and colours are filled later by BindRow.
    /// </summary>
    private ResultRow CreateRow(int index)
    {
        var row = new ResultRow { Root = SetupControls.Node(scroll.content, "Result " + index) };
        SetupControls.Size(row.Root, 65f, 0); SetupControls.Background(row.Root, DspTheme.CardFill).raycastTarget = false;
        var pill = Pill(row.Root, "Size pill", 44, 8, 4, out row.SizeFill, out row.SizeBorder, out row.SizeText);
        row.Planet = RowLabel(row.Root, 16, DspTheme.Ink);
        // The planet name starts 14 px past the size pill. The 66 px right inset keeps it clear of
        // the Focus and Nav buttons, which end 6 px from the right edge.
        Top(row.Planet.rectTransform, 0, 1, pill.sizeDelta.x + 14, 66, 3, 21);
        row.Summary = RowLabel(row.Root, 13, DspTheme.Muted);
        Top(row.Summary.rectTransform, 0, 1, 9, 66, 24, 18);
        row.Members = Pill(row.Root, "Host count", 32, 8, 43, out var memberFill, out var memberBorder, out row.MemberCount);
        memberFill.color = DspTheme.TargetRowFill; memberBorder.color = DspTheme.AmberBorder; row.MemberCount.color = DspTheme.Amber;
        row.Host = RowLabel(row.Root, 13, DspTheme.Cyan);
        row.Distance = RowLabel(row.Root, 13, DspTheme.Muted);
        Top(row.Distance.rectTransform, .48f, 1, 0, 66, 42, 20);
        // The lambdas read row.Entry at click time, so a reused row acts on whatever entry is
        // bound to it now.
        Top((RectTransform)Button(row.Root, "Focus", "定位", "Focus", () => Focus(row.Entry)).transform, 1, 1, -61, 6, 6, 24);
        row.Nav = Button(row.Root, "Nav", "导航", "Nav", () => Navigate(row.Entry));
        Top((RectTransform)row.Nav.transform, 1, 1, -61, 6, 35, 24);
        return row;
    }

    /// <summary>
    /// Text shrinks to fit, down to 11 px, so long names stay inside the row.
    /// </summary>
    private Text RowLabel(Transform host, int size, Color tint)
    {
        var label = controls.Label(host, "", size, tint);
        label.resizeTextForBestFit = true; label.resizeTextMinSize = 11; label.resizeTextMaxSize = size;
        return label;
    }

    /// <summary>
    /// Places a fixed-width badge with its top edge at top: anchors at the left, offsets x and x +
    /// width; the size pill spans 8 to 52.
    /// </summary>
    private RectTransform Pill(RectTransform host, string name, float width, float x, float top, out Image face, out Image rim, out Text label)
    {
        var pill = SetupControls.Node(host, name);
        Top(pill, 0, 0, x, -x - width, top, 18f);
        face = SetupControls.Background(pill, Color.white); face.sprite = skin.PillSprite; face.type = Image.Type.Sliced; face.raycastTarget = false;
        rim = Rim(pill, skin.PillBorderSprite, Color.white);
        face.pixelsPerUnitMultiplier = rim.pixelsPerUnitMultiplier = 1.2222222f;
        label = RowLabel(pill, 13, DspTheme.Ink);
        label.alignment = TextAnchor.MiddleCenter; SetupControls.Fill(label.rectTransform, 2, 0, 2, 0);
        return pill;
    }

    /// <summary>
    /// Fills a row from its entry; it runs on every render, so all text reflects the current
    /// language.
    /// </summary>
    private static void BindRow(ResultRow row)
    {
        var entry = row.Entry;
        row.SizeText.text = PreviewHighlights.FormatMultiplier(entry.SizeMultiplier, entry.RealRadius);
        DspTheme.SizeBadgeTierColors(entry.SizeTier, out var fill, out var border, out var text);
        row.SizeFill.color = fill; row.SizeBorder.color = border; row.SizeText.color = text;
        row.Planet.text = entry.PlanetName + (entry.IsBirth ? L(" · 出生", " · Birth") : "") + (entry.IsMoon ? L(" · 卫星", " · Moon") : "");
        string summary = entry.ThemeName;
        // Gas bodies show no surface; unlisted ids append null, which adds nothing to the string.
        if (!entry.IsGas) summary += entry.WaterItemId switch { 1000 => L(" · 水", " · Water"), 1116 => L(" · 硫酸", " · Sulfuric acid"), -1 => L(" · 熔岩", " · Lava"), -2 => L(" · 冰", " · Ice"), 0 => L(" · 无水", " · Dry"), _ => null };
        var singular = entry.Singularities;
        if ((singular & StarmapSingularityFlags.TidalLocked1To1) != 0) summary += L(" · 1:1 潮汐", " · 1:1 lock");
        if ((singular & StarmapSingularityFlags.TidalLocked2) != 0) summary += L(" · 1:2 潮汐", " · 1:2 lock");
        if ((singular & StarmapSingularityFlags.TidalLocked4) != 0) summary += L(" · 1:4 潮汐", " · 1:4 lock");
        if ((singular & StarmapSingularityFlags.LaySide) != 0) summary += L(" · 横躺", " · Horizontal");
        if ((singular & StarmapSingularityFlags.ClockwiseRotate) != 0) summary += L(" · 逆向", " · Retrograde");
        row.Summary.text = summary;
        // The member badge appears only for two or more stars, e.g. "3S" in English.
        bool multi = entry.StarMemberCount >= 2; row.Members.gameObject.SetActive(multi);
        if (multi) row.MemberCount.text = entry.StarMemberCount + L("星", "S");
        // The host name starts at 46, just right of the 8 + 32 px badge, or at 9 when the badge is
        // hidden.
        Top(row.Host.rectTransform, 0, .48f, multi ? 46 : 9, 4, 42, 20);
        row.Host.text = entry.StarName;
        // F1 rounds the distance to one decimal, e.g. 12.345 shows as "12.3 LY · Moons 2".
        row.Distance.text = L($"{entry.StarDistanceLy:F1} LY · 卫星 {entry.DirectMoonCount}", $"{entry.StarDistanceLy:F1} LY · Moons {entry.DirectMoonCount}");
    }

    /// <summary>
    /// Points the star map at the entry's star, then frames the planet; it returns quietly if the
    /// planet or its star cannot be found.
    /// </summary>
    private void Focus(StarmapFinderEntry entry)
    {
        var planet = entry == null ? null : GameMain.galaxy?.PlanetById(entry.PlanetId);
        if (planet?.star == null) return;
        map.SetViewStar(planet.star, true);
        // Example: realRadius 200 gives 0.05, so the camera call receives 0.15 and 0.3.
        double radius = planet.realRadius * 0.00025;
        map.screenCameraController.SetViewTarget(planet, null, null, null, VectorLF3.zero, radius * 3, radius * 6, true, false);
        map.focusPlanet = null; map.focusStar = null; map.focusHive = null; map.focusEnemyId = 0;
    }

    /// <summary>
    /// Toggles the navigation target: clicking Nav on the current target clears it to 0, and any
    /// other planet becomes the target.
    /// </summary>
    private void Navigate(StarmapFinderEntry entry)
    {
        var planet = entry == null ? null : GameMain.galaxy?.PlanetById(entry.PlanetId);
        var navigation = GameMain.mainPlayer?.navigation;
        if (planet == null || navigation == null) return;
        navigation.indicatorAstroId = navigation.indicatorAstroId == planet.astroId ? 0 : planet.astroId;
        UpdateNavigation(navigation.indicatorAstroId);
    }

    /// <summary>
    /// Records the target for Tick and highlights the Nav button of each bound row whose PlanetId
    /// equals it.
    /// </summary>
    private void UpdateNavigation(int indicator)
    {
        lastIndicator = indicator;
        foreach (var row in rows) if (row.Entry != null) Highlight(row.Nav, row.Entry.PlanetId == indicator);
    }

    /// <summary>
    /// Widgets of one pooled row, plus the entry currently bound to it; the entry is null while the
    /// row is hidden.
    /// </summary>
    private sealed class ResultRow
    {
        internal RectTransform Root, Members;
        internal Image SizeFill, SizeBorder;
        internal Text SizeText, Planet, Summary, Host, MemberCount, Distance;
        internal Button Nav;
        internal StarmapFinderEntry Entry;
    }
}
