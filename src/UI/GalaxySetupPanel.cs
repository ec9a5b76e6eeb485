/*
 * Builds a modal galaxy-setup window on the game's root canvas and a launcher button beside the
 * back button, then runs both from Tick, which the host calls once per frame. While the window is
 * closed, Tick only shows, hides and repositions the launcher. While it is open, Tick handles
 * Escape, refits the window to the screen, and then either advances a running seed hunt or moves
 * the preview pipeline along. Edits call SchedulePreview, which cancels the hunt and any queued
 * work and puts the draft into _previews. A request taken from the queue is shown as pending in
 * one frame and computed in the next, through _requestForNextFrame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using TitanWorlds.Configuration;
//using TitanWorlds.Gameplay;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using TitanWorlds.Preview;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.UI;

internal sealed partial class GalaxySetupPanel : IDisposable
{
    /// <summary>
    /// Source of the root canvas and the back button that the launcher is placed against; its
    /// uiCombat and GoalSetting panels hide the launcher and block Open while they are active.
    /// </summary>
    private readonly UIGalaxySelect _owner;
    private readonly SetupControls _controls;
    private readonly Func<NewGameSettings> _initialSettings;
    private readonly Func<FrozenNewGameSettings, PreviewWork, GalaxySnapshot> _generate;
    private readonly Func<FrozenNewGameSettings, GalaxySnapshot> _probe;
    private readonly Func<FrozenNewGameSettings, bool> _start;
    private readonly UserProfileStore _profiles;
    /// <summary>
    /// Read once from the localization LCID (2052) in the constructor and never updated afterwards.
    /// </summary>
    private readonly bool _zh;
    private readonly RectTransform _launcher, _overlay, _window, _header, _splitPanes, _profilePanes, _rightHighlights, _rightBar;
    private readonly ScrollRect _leftScroll, _rightScroll, _profileListScroll, _profileEditorScroll;
    private readonly CanvasGroup _previewContentState;
    private bool _hasRenderedPreview;
    private readonly Button _startButton, _retryButton;
    private readonly Text _status, _notice, _confirmPrompt;
    private readonly RectTransform _noticeStrip;
    private readonly RectTransform _confirm;
    private readonly Button _confirmButton;
    /// <summary>
    /// These start at -1, which no real overlay size can equal, so the first UpdateWindowSize call
    /// always lays out the window.
    /// </summary>
    private float _lastOverlayWidth = -1f, _lastOverlayHeight = -1f;
    private readonly PreviewRequests _previews = new();
    private readonly System.Random _random = new();
    private readonly Dictionary<Number, string> _numberText = new(), _numberErrors = new();
    private NewGameSettings _draft;
    private bool _showProfiles;
    private string _profileName = "", _selectedProfile;
    private NewGameSettings _browsedSettings;
    private string _browsedProfile;
    private GenerationPreset? _browsedPreset;
    private string _previewFailure;
    private System.Action _confirmedAction;
    /// <summary>
    /// Holds a request taken from the queue in one Tick so that it is computed on the next Tick,
    /// after RebuildPreview has had a frame to show the pending state.
    /// </summary>
    private PreviewRequest _requestForNextFrame;
    /// <summary>
    /// A Stopwatch timestamp, set only when preview timing is enabled; _previewDequeuedAt is
    /// written only when this has a value.
    /// </summary>
    private long? _previewScheduledAt;
    private long _previewDequeuedAt;
    private PreviewTimings _timingsToLog;
    private string _timingContext;
    /// <summary>
    /// -1 never equals a real frame count, so the Escape guard in Tick stays off until an input
    /// cancel records a frame.
    /// </summary>
    private int _previewFrame, _inputCancelledFrame = -1;
    private bool _starting;
    private int _masterHostIndex, _masterOrbitIndex;
    private readonly Dictionary<string, string> _masterNumberText = new(), _masterNumberErrors = new();
    private readonly List<(Text Label, Func<string> Key)> _inlineErrors = new();
    private readonly HashSet<string> _expandedPlanetaryWeights = new(StringComparer.Ordinal);
    private P2Profile _ordinaryLayoutBeforeVaried, _variedOutsideLayout;
    private const string OutsideMasterKeyPrefix = "outside.";
    private bool _loadedMasterLayout, _hasCustomStellarSettings, _showMasterDetails, _birthCountsCustomized;
    private const string PlanetaryOutsideKey = "outside.planetary.", PlanetaryBirthKey = "star.1.planetary.";
    private bool _showSizeBreakdown;
    private readonly PreviewNavigationState _nav = new();
    private readonly SeedHuntSession _hunt = new();
    private readonly Stopwatch _huntTime = new();
    private SeedHuntCriteria _huntCriteria = new();
    private FrozenNewGameSettings _huntTemplate;
    /// <summary>
    /// A hunt result waiting to be jumped to; it is dropped on Close and on every
    /// ResetPreviewRequest, so a stale jump cannot follow a settings change.
    /// </summary>
    private (PreviewRequest Request, int TargetStarId, int? TargetBodyId, int Attempts)? _pendingHuntJump;
    private bool _hunterExpanded;
    private RectTransform _hunterDrawer;
    private int _huntWrapWidth;
    private Text _huntStatusLabel;
    private Button _huntActionButton;
    private bool _showSimpleAdvanced;
    private RectTransform _presetChoices;
    private GenerationPreset? _visiblePreset;
    private GenerationMode _presetChoicesMode;
    private bool _presetChoicesVirtualAnchor;
    private string _legacyDesignDetails;
    private Text _birthGiantHint;

    /// <summary>
    /// Builds the whole UI at once. _probe falls back to calling _generate with null work. The
    /// overlay is created before the try block, so if any later step throws, the catch destroys the
    /// launcher and overlay, disposes the controls and rethrows.
    /// </summary>
    internal GalaxySetupPanel(UIGalaxySelect owner, Func<NewGameSettings> initialSettings,
        Func<FrozenNewGameSettings, PreviewWork, GalaxySnapshot> generate,
        Func<FrozenNewGameSettings, bool> start, Func<FrozenNewGameSettings, GalaxySnapshot> probe = null)
    {
        _owner = owner;
        _initialSettings = initialSettings;
        _generate = generate;
        _probe = probe ?? (settings => _generate(settings, null));
        _start = start;
        _zh = Localization.CurrentLanguageLCID == 2052;
        _controls = new(owner);
        _profiles = new(Path.Combine(ProfileStore.ConfigDirectory, "user-profiles"));
        Canvas root = owner.startButtonRect.GetComponentInParent<Canvas>().rootCanvas;
        _overlay = SetupControls.Node(root.transform, "Titan Worlds setup modal");
        try
        {
            _overlay.gameObject.SetActive(false);
            SetupControls.Fill(_overlay, 0, 0, 0, 0);
            // A nested canvas with overrideSorting and order 30000 in the root's sorting layer
            // draws the modal above that layer's other canvases; the GraphicRaycaster lets it
            // receive clicks.
            Canvas overlayCanvas = _overlay.gameObject.AddComponent<Canvas>();
            overlayCanvas.overrideSorting = true;
            overlayCanvas.sortingLayerID = root.sortingLayerID;
            overlayCanvas.sortingOrder = 30000;
            _overlay.gameObject.AddComponent<GraphicRaycaster>();
            SetupControls.Background(_overlay, DspTheme.ModalScrim);
            _window = SetupControls.Column(_overlay, "Titan Worlds");
            _window.anchorMin = _window.anchorMax = new(0.5f, 0.5f);
            _window.anchoredPosition = Vector2.zero;
            _controls.Frame(_window, DspTheme.WindowFill, DspTheme.WindowBorder);
            _window.GetComponent<VerticalLayoutGroup>().padding = new(16, 16, 12, 12);
            _header = SetupControls.Row(_window);
            _header.name = "Setup header";
            SetupControls.Size(_header, 40, 0);
            // Children are stacked in the order they are created under _window: header,
            // settings/preview split, profile split, notice, confirmation, footer. Only one of the
            // two splits is active at a time.
            _splitPanes = BuildSplit("Settings and live preview");
            _leftScroll = SetupControls.Scroll(BuildPane(_splitPanes, "Generation settings", 0.44f));
            RectTransform right = BuildPane(_splitPanes, "Live preview", 0.56f);
            // The right pane stacks pinned highlights, then the navigation bar, then the scrolling
            // preview content.
            _rightHighlights = SetupControls.Column(right, "Pinned seed highlights", 0f);
            _rightBar = SetupControls.Column(right, "Preview navigation", 10f);
            _rightScroll = SetupControls.Scroll(right);
            _previewContentState = _rightScroll.content.gameObject.AddComponent<CanvasGroup>();
            _profilePanes = BuildSplit("User profiles");
            _profileListScroll = SetupControls.Scroll(BuildPane(_profilePanes, "Saved profiles", 0.42f));
            _profileEditorScroll = SetupControls.Scroll(BuildPane(_profilePanes, "Profile editor", 0.58f));
            _profilePanes.gameObject.SetActive(false);
            RectTransform notice = _controls.Card(_window, "Inline notice", accentColor: DspTheme.ActiveBorder);
            // Card returns its inner content, so the strip that gets toggled is the card's parent
            // frame; the same pattern is used for the confirmation card below.
            _noticeStrip = (RectTransform)notice.parent;
            _notice = _controls.Label(notice, "");
            _noticeStrip.gameObject.SetActive(false);
            RectTransform confirmCard = _controls.Card(_window, "Confirm profile operation", null, DspTheme.AmberBorder, 12, 5, 4);
            _confirm = (RectTransform)confirmCard.parent;
            RectTransform confirmRow = SetupControls.Row(confirmCard);
            // A preferred height of -1 lets the row take its height from the wrapping prompt
            // instead of a fixed value.
            confirmRow.GetComponent<LayoutElement>().preferredHeight = -1f;
            confirmRow.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            _confirmPrompt = _controls.Label(confirmRow, "", color: DspTheme.Amber);
            _confirmPrompt.verticalOverflow = VerticalWrapMode.Overflow;
            _confirmPrompt.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
            _confirmButton = _controls.StyledButton(confirmRow, L("Confirm", "确认"), Confirm, 104, 32, primary: true, accentOverride: DspTheme.Amber);
            _controls.StyledButton(confirmRow, L("Cancel", "取消"), CancelConfirmation, 84, 32);
            _confirm.gameObject.SetActive(false);
            RectTransform footer = SetupControls.Row(_window);
            SetupControls.Size(footer, 44, 0);
            _status = _controls.Label(footer, "", color: DspTheme.Muted);
            SetupControls.Size(_status.rectTransform, 44, 0);
            // Retry simply reschedules the current draft; it starts hidden.
            _retryButton = _controls.StyledButton(footer, L("Retry", "重试"), SchedulePreview, 88, 36, primary: true, accentOverride: DspTheme.Amber);
            _retryButton.gameObject.SetActive(false);
            _startButton = _controls.StyledButton(footer, L("Start new game ▶", "开始新游戏 ▶"), Start,
                192, 44, true, accentOverride: DspTheme.Cyan);
            RectTransform back = owner.backBtnRect;
            // The launcher sits in the back button's parent with copied anchors, a bottom-center
            // pivot and ignoreLayout, so a layout group on that parent does not move it;
            // PositionLauncher sets the actual position.
            _launcher = (RectTransform)_controls.StyledButton(back.parent, "Titan Worlds", Open, 160, 35,
                primary: true, accentOverride: DspTheme.Cyan).transform;
            _launcher.anchorMin = back.anchorMin;
            _launcher.anchorMax = _launcher.anchorMin;
            _launcher.pivot = new(0.5f, 0f);
            _launcher.sizeDelta = new(160, 35);
            _launcher.GetComponent<LayoutElement>().ignoreLayout = true;
            PositionLauncher(back);
        }
        catch
        {
            Destroy(_launcher);
            Destroy(_overlay);
            _controls.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A min and preferred height of 72 with flexibleHeight 1 lets the split fill whatever vertical
    /// space the header, notice, confirmation and footer leave.
    /// </summary>
    private RectTransform BuildSplit(string name)
    {
        RectTransform split = SetupControls.Row(_window);
        split.name = name;
        split.GetComponent<HorizontalLayoutGroup>().spacing = 12;
        LayoutElement split_layout = split.GetComponent<LayoutElement>();
        split_layout.minHeight = split_layout.preferredHeight = 72;
        split_layout.flexibleHeight = 1;
        return split;
    }

    /// <summary>
    /// Min and preferred width of 0 mean the width is split purely by flexibleWidth. With 1000 px
    /// free, shares of 0.44 and 0.56 give 440 and 560.
    /// </summary>
    private RectTransform BuildPane(Transform parent, string name, float widthShare)
    {
        RectTransform pane = SetupControls.Column(parent, name);
        pane.GetComponent<VerticalLayoutGroup>().padding = new(6, 6, 6, 6);
        _controls.Frame(pane, DspTheme.CardFill, DspTheme.CardBorder);
        LayoutElement layout = pane.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = layout.preferredWidth = 0;
        layout.flexibleWidth = widthShare;
        return pane;
    }

    internal bool IsOpen => _overlay != null && _overlay.gameObject.activeSelf;

    /// <summary>
    /// Returns false while the window is closed and true while it is open. Pending timings are
    /// logged once the frame has advanced; the frame time in milliseconds is passed only when
    /// exactly one frame has passed, and null otherwise.
    /// </summary>
    internal bool Tick()
    {
        if (_timingsToLog != null && Time.frameCount != _previewFrame)
            LogPreviewTimings(Time.frameCount - _previewFrame == 1
                ? Time.unscaledDeltaTime * 1000.0 : null);
        if (!IsOpen)
        {
            // The launcher stays visible only while neither the combat UI nor the goal-setting UI
            // is active; SetActive is called only when visibility actually changes.
            bool visible = !_owner.uiCombat.active && !_owner.GoalSetting.active;
            if (_launcher.gameObject.activeSelf != visible) _launcher.gameObject.SetActive(visible);
            PositionLauncher(_owner.backBtnRect);
            return false;
        }
        // Escape is consumed first. It cancels a running hunt if there is one. It is swallowed if
        // an input was cancelled this frame or an InputField inside the overlay has focus, so the
        // key that reverts a field does not also close things. Otherwise it dismisses the
        // confirmation, then the profiles view, then the window, in that order.
        if (Input.GetKeyDown(KeyCode.Escape))
        {
            VFInput.UseEscape();
            if (CancelHunt()) return true;
            GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
            if (_inputCancelledFrame == Time.frameCount
                || selected != null && selected.transform.IsChildOf(_overlay)
                && selected.GetComponent<InputField>() != null)
                return true;
            if (_confirmedAction != null) CancelConfirmation();
            else if (_showProfiles) ShowProfiles(false);
            else Close();
            return true;
        }
        UpdateWindowSize();
        ReflowHunter();
        // While a hunt runs, preview requests are left untouched for that frame.
        if (_hunt.IsRunning) { TickHunt(); return true; }
        if (_requestForNextFrame != null)
        {
            PreviewRequest request = _requestForNextFrame;
            _requestForNextFrame = null;
            ComputePreview(request);
        }
        else if (_previews.TryTake(Time.unscaledTimeAsDouble, out PreviewRequest next))
        {
            _requestForNextFrame = next;
            if (_previewScheduledAt.HasValue) _previewDequeuedAt = Stopwatch.GetTimestamp();
            RenderStatus();
            RebuildPreview();
        }
        return true;
    }

    /// <summary>
    /// Cancels the hunt and all preview work before hiding, and empties the preview containers. The
    /// draft is kept, so reopening restores the user's edits.
    /// </summary>
    internal void Close()
    {
        if (!IsOpen) return;
        CancelHunt();
        _pendingHuntJump = null;
        ClearSelection(_overlay);
        ClearConfirmation();
        _requestForNextFrame = null;
        _previewScheduledAt = null;
        _previews.Cancel();
        _nav.ClearTarget();
        ClearChildren(_rightHighlights);
        ClearChildren(_rightBar);
        ClearChildren(_rightScroll.content);
        _hasRenderedPreview = false;
        _overlay.gameObject.SetActive(false);
    }

    /// <summary>
    /// The finally block destroys the launcher and overlay and disposes the controls even if Close
    /// throws; any pending timings are flushed first.
    /// </summary>
    public void Dispose()
    {
        try { Close(); }
        finally
        {
            LogPreviewTimings(null);
            Destroy(_launcher);
            Destroy(_overlay);
            _controls.Dispose();
        }
    }

    /// <summary>
    /// Refused while already open or while combat or goal setting is active. The draft is created
    /// lazily on the first open only. A failure is logged, the window is closed and a message is
    /// queued for the player.
    /// </summary>
    private void Open()
    {
        if (IsOpen || _owner.uiCombat.active || _owner.GoalSetting.active) return;
        ClearSelection(_owner.transform);
        try
        {
            if (_draft == null)
            {
                _draft = _initialSettings();
                _hasCustomStellarSettings = _draft.Master != null;
            }
            _overlay.gameObject.SetActive(true);
            _showProfiles = false;
            _splitPanes.gameObject.SetActive(true);
            _profilePanes.gameObject.SetActive(false);
            _nav.Reset();
            UpdateWindowSize();
            SetNotice(null);
            SchedulePreview();
            RenderTab();
            RestoreScroll(_leftScroll, 0);
        }
        catch (Exception ex)
        {
            TitanWorldsPlugin.SafeLogWarning("TW_SETUP_OPEN_FAILED " + ex);
            Close();
            TitanWorldsRuntime.Enqueue(L(
                "Titan Worlds settings could not open. Reopen the new-game screen and try again.",
                "无法打开 Titan Worlds 设置。请重新打开新游戏界面并重试。"));
        }
    }

    /// <summary>
    /// Fits a design size of 1180×760 inside the overlay with a 12 px margin per side. Example: a
    /// 1000×600 overlay gives 976×576 available, scale min(0.827, 0.758) = 0.758, and sizeDelta
    /// min(1480, 1288) × min(920, 760). Scale never drops below 0.52 or exceeds 1.
    /// </summary>
    private void UpdateWindowSize()
    {
        Vector2 panelSize = _overlay.rect.size;
        if (panelSize.x == _lastOverlayWidth && panelSize.y == _lastOverlayHeight) return;
        _lastOverlayWidth = panelSize.x; _lastOverlayHeight = panelSize.y;
        float availableWidth = Mathf.Max(1, panelSize.x - 24), availableHeight = Mathf.Max(1, panelSize.y - 24);
        int oldColumns = WeightColumns;
        float scale = Mathf.Clamp(Mathf.Min(availableWidth / 1180, availableHeight / 760), .52f, 1);
        _window.localScale = new(scale, scale, 1);
        _window.sizeDelta = new(Mathf.Min(1480, availableWidth / scale), Mathf.Min(920, availableHeight / scale));
        // If the WeightColumns value changes while inline errors are shown in the editor, the
        // settings tab is rebuilt.
        if (oldColumns != WeightColumns && _inlineErrors.Count > 0 && !_showProfiles)
            RenderTab();
    }

    /// <summary>
    /// Takes the back button's top edge at its horizontal center, converts it to the parent's space
    /// and adds LauncherOffset. The position is assigned only when it differs, because Tick calls
    /// this every frame while the window is closed.
    /// </summary>
    private void PositionLauncher(RectTransform back)
    {
        Vector3 bottomLeft = back.TransformPoint(new(back.rect.center.x, back.rect.yMax));
        Vector3 local = back.parent.InverseTransformPoint(bottomLeft) + LauncherOffset;
        Vector3 current = _launcher.localPosition;
        if (current.x != local.x || current.y != local.y || current.z != local.z) _launcher.localPosition = local;
    }

    /// <summary>
    /// Does nothing if already in the requested view. Entering profiles cancels the hunt; leaving
    /// rebuilds the preview, since the split panes become visible again.
    /// </summary>
    private void ShowProfiles(bool shown)
    {
        if (_showProfiles == shown) return;
        if (shown) CancelHunt();
        ClearSelection(_overlay);
        ClearConfirmation();
        SetNotice(null);
        _showProfiles = shown;
        ClearProfilePreview();
        _splitPanes.gameObject.SetActive(!shown);
        _profilePanes.gameObject.SetActive(shown);
        RenderTab();
        if (!shown) RebuildPreview();
        RenderStatus();
    }

    /// <summary>
    /// Each rebuild captures the scroll offsets before clearing the children and restores them
    /// afterwards. The inline errors and hunter references are cleared because their controls are
    /// destroyed along with the content.
    /// </summary>
    private void RenderTab()
    {
        RenderHeader();
        if (_showProfiles)
        {
            float listScroll = _profileListScroll.content.anchoredPosition.y;
            float editorScroll = _profileEditorScroll.content.anchoredPosition.y;
            ClearChildren(_profileListScroll.content);
            ClearChildren(_profileEditorScroll.content);
            RenderSavedProfileList(_profileListScroll.content);
            RenderProfiles(_profileEditorScroll.content);
            RestoreScroll(_profileListScroll, listScroll);
            RestoreScroll(_profileEditorScroll, editorScroll);
        }
        else
        {
            float scroll = _leftScroll.content.anchoredPosition.y;
            _inlineErrors.Clear();
            _hunterDrawer = null; _huntActionButton = null; _huntStatusLabel = null;
            ClearChildren(_leftScroll.content);
            RenderSettings(_leftScroll.content);
            RestoreScroll(_leftScroll, scroll);
        }
    }

    /// <summary>
    /// ForceUpdateCanvases makes the content height reflect freshly built children before clamping.
    /// Example: content 1200, viewport 500, offset 900 is clamped to 700.
    /// </summary>
    private static void RestoreScroll(ScrollRect scroll, float offset)
    {
        Canvas.ForceUpdateCanvases();
        scroll.StopMovement();
        float maxScroll = Mathf.Max(0, scroll.content.rect.height - scroll.viewport.rect.height);
        scroll.content.anchoredPosition = new(0, Mathf.Clamp(offset, 0, maxScroll));
    }

    /// <summary>
    /// The mode row is 364 wide when the virtual anchor notice is shown and 260 otherwise. With a
    /// virtual anchor, only the Simple button stays interactable.
    /// </summary>
    private void RenderHeader()
    {
        ClearChildren(_header);
        FlexibleHeaderSlot(_controls.Label(_header,
            _showProfiles ? L("TITAN WORLDS · Profiles", "TITAN WORLDS · 用户配置") : L("TITAN WORLDS · New Galaxy", "TITAN WORLDS · 新星系配置"), 20).rectTransform);
        RectTransform modes = SetupControls.Row(_header);
        SetupControls.Size(modes, 40, _draft.VirtualAnchor ? 364 : 260);   // balanced: three equal mode slots + the virtual-start notice
        foreach (GenerationMode mode in Modes)
        {
            Button button = _controls.StyledButton(modes, ModeLabel(mode), () => ChangeMode(mode), 80, 32,
                primary: mode == _draft.Mode);
            button.interactable = !_draft.VirtualAnchor || mode == GenerationMode.Simple;
        }
        if (_draft.VirtualAnchor)
            SetupControls.Size(_controls.Label(modes, L("Rogue start\nSimple only", "流浪开局\n仅限简单模式"),
                13, DspTheme.Amber).rectTransform, 36, 100);
        RectTransform right = SetupControls.Row(_header);
        modes.gameObject.SetActive(!_showProfiles);
        FlexibleHeaderSlot(right);
        right.GetComponent<HorizontalLayoutGroup>().childAlignment = TextAnchor.MiddleRight;
        if (_selectedProfile != null)
            _controls.Badge(right, CompactProfileName(_selectedProfile), DspTheme.CardSelectedFill,
                DspTheme.CardBorder, DspTheme.Cyan, 24, 126);
        _controls.StyledButton(right, _showProfiles ? L("← Back to editor", "← 返回编辑") : L("Profiles", "用户配置"), () => ShowProfiles(!_showProfiles),
            _showProfiles ? 150 : 104, 32);
        _controls.StyledButton(right, L("Close", "关闭面板"), Close, 98, 32);
    }

    /// <summary>
    /// Counts display width per text element, so surrogate pairs and combining marks are never
    /// split: a single ASCII char counts 1, anything else 2. When the total would pass 15, the name
    /// is cut before that element and "…" is added. Seventeen ASCII letters become 15 plus "…";
    /// eight CJK characters become seven plus "…".
    /// </summary>
    private static string CompactProfileName(string name)
    {
        int sourceLength = 0, displayWidth = 0;
        TextElementEnumerator elements = StringInfo.GetTextElementEnumerator(name);
        while (elements.MoveNext())
        {
            string element = elements.GetTextElement();
            displayWidth += element.Length == 1 && element[0] <= 127 ? 1 : 2;
            if (displayWidth > 15) return name[..sourceLength] + "…";
            sourceLength += element.Length;
        }
        return name;
    }

    /// <summary>
    /// Zero min and preferred width with flexibleWidth 1 make the title slot and the right-hand
    /// slot share the leftover width equally around the fixed-width mode row.
    /// </summary>
    private static void FlexibleHeaderSlot(RectTransform rect)
    {
        SetupControls.Size(rect, 40, 0);
        LayoutElement layout = rect.GetComponent<LayoutElement>();
        layout.minWidth = layout.preferredWidth = 0; layout.flexibleWidth = 1;
    }

    private string ModeLabel(GenerationMode mode) => mode == GenerationMode.Expert ? L("Expert", "专家")
        : mode == GenerationMode.Master ? L("Master", "大师") : L("Simple", "简单");

    /// <summary>
    /// Non-Simple modes are ignored under a virtual anchor. Reselecting the current mode only
    /// leaves the profiles view. Switching to Master creates a galactic template if none exists and
    /// prepares its birth layout. Cached planetary inputs under both prefixes are cleared, then
    /// navigation and preview scroll are reset, a preview is scheduled and the editor is scrolled
    /// to the top.
    /// </summary>
    private void ChangeMode(GenerationMode mode)
    {
        if (_draft.VirtualAnchor && mode != GenerationMode.Simple) return;
        CancelHunt();
        if (_draft.Mode == mode) { ShowProfiles(false); return; }
        ClearSelection(_overlay);
        ClearConfirmation();
        SetNotice(null);
        if (mode == GenerationMode.Master)
        {
            NewGameSettings draft = _draft;
            draft.Master ??= MasterDesign.CreateGalacticTemplate(1);
            PrepareMasterBirthLayout(_draft, _draft.Master);
        }
        bool wantsVariedSurface = mode == GenerationMode.Master && (_draft.Master?.UsesVariedSurface ?? false);
        SwitchVariedOutsideLayout(wantsVariedSurface);
        ClearPlanetaryInputs(PlanetaryOutsideKey);
        ClearPlanetaryInputs(PlanetaryBirthKey);
        _draft.Mode = mode;
        _nav.Reset();
        ResetPreviewScroll();
        SchedulePreview();
        if (_showProfiles) ShowProfiles(false); else RenderTab();
        RestoreScroll(_leftScroll, 0);
    }

    /// <summary>
    /// A preview is queued only when no input error is active; with an error the previous request
    /// is still cancelled, and status and preview are redrawn to reflect that.
    /// </summary>
    private void SchedulePreview()
    {
        CancelHunt();   // Any change to the generation snapshot invalidates the running search.
        ResetPreviewRequest();
        if (ActiveInputError() == null)
            _previews.Schedule(_draft, Time.unscaledTimeAsDouble);
        RefreshPresetSelection();
        RenderStatus();
        RebuildPreview();
    }

    /// <summary>
    /// Clears every stage of the pipeline: the pending hunt jump, the navigation target, the staged
    /// request, the last failure and the queue. When timing is enabled, a new timestamp is
    /// recorded.
    /// </summary>
    private void ResetPreviewRequest()
    {
        _pendingHuntJump = null;
        _nav.OnPresetOrSeedChanged(); _requestForNextFrame = null;
        _previewFailure = null; _previewScheduledAt = TitanWorldsPlugin.PreviewTimingEnabled
            ? Stopwatch.GetTimestamp() : null;
        _previews.Cancel();
    }

    /// <summary>
    /// Ignored while closed, because Open schedules a fresh preview anyway.
    /// </summary>
    internal void RefreshAfterDarkFogChange()
    {
        if (!IsOpen) return;
        SchedulePreview();
        RenderTab();
    }

}
