/*
 * Runs a modal galaxy-setup window on top of the game's galaxy-select screen. A launcher button
 * beside Back opens it, Tick must be called every frame to handle Escape, resizing and the preview
 * queue, and Close or Dispose tear it down. Every edit writes into the shared _draft settings and
 * keeps the raw typed text and any error in per-field dictionaries, then calls SchedulePreview.
 * SchedulePreview cancels the previous preview and queues a new one only while no visible input
 * error remains. Tick hands a dequeued request to ComputePreview one frame later, and Start only
 * proceeds with the frozen settings that a finished preview produced.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using TitanWorlds.Configuration;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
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
        /// Keys for the ordinary numeric fields in _numberText and _numberErrors. Seed and Stars
        /// are shown in every mode, so FindActiveInputError never hides their errors, while the
        /// other four belong to the fixed-count layout editor.
        /// </summary>
        internal enum Number { Seed, Stars, Bodies, Moons, GasGiants, ParentLimit }
        /// <summary>
        /// The underlying values 0–2 double as indices into _tabs, which RenderTab compares against
        /// the cast current tab to highlight the active button.
        /// </summary>
        private enum Tab { Settings, Preview, Profiles }
        /// <summary>
        /// Raised by RefuseLegacyDesign when a loaded or imported profile still uses pre-multiplier
        /// sizes. RunProfileAction shows Message as the notice and keeps Details for the Profiles
        /// tab.
        /// </summary>
        private sealed class LegacyDesignException : InvalidOperationException
        {
            internal LegacyDesignException(string message, string details) : base(message) { Details = details; }
            internal string Details { get; }
        }

        /// <summary>
        /// Supplies the canvas, the Back and Start button rectangles, and the combat and
        /// goal-setting screens whose visibility hides the launcher.
        /// </summary>
        private readonly UIGalaxySelect _owner;
        private readonly SetupControls _controls;
        /// <summary>
        /// Called only the first time the panel opens with no draft. Later openings reuse the
        /// edited draft, so edits survive Close.
        /// </summary>
        private readonly Func<NewGameSettings> _initialSettings;
        /// <summary>
        /// Receives frozen settings and an optional PreviewWork timing collector. The collector is
        /// null whenever preview timing is disabled, so the generator must accept a null second
        /// argument.
        /// </summary>
        private readonly Func<FrozenNewGameSettings, PreviewWork, GalaxySnapshot> _generate;
        /// <summary>
        /// Returns true when the game accepted the start. Only then does Start close the panel;
        /// false leaves the panel open with the same draft.
        /// </summary>
        private readonly Func<FrozenNewGameSettings, bool> _start;
        private readonly UserProfileStore _profiles;
        /// <summary>
        /// Read once in the constructor, so L and every message builder keep the language chosen at
        /// construction for the panel's lifetime.
        /// </summary>
        private readonly bool _zh;
        private readonly RectTransform _launcher;
        private readonly RectTransform _overlay;
        private readonly RectTransform _window;
        private readonly ScrollRect _scroll;
        /// <summary>
        /// Raw text as typed, kept so an invalid or half-typed value survives a re-render instead
        /// of snapping back to the draft's value. NumberField shows this text in preference to the
        /// stored number.
        /// </summary>
        private readonly Dictionary<Number, string> _numberText = new Dictionary<Number, string>();
        /// <summary>
        /// One message per field whose last edit failed parsing or range checks. While any visible
        /// entry exists, SchedulePreview queues nothing and the status line shows the message.
        /// </summary>
        private readonly Dictionary<Number, string> _numberErrors = new Dictionary<Number, string>();
        private readonly Button[] _tabs = new Button[3];
        private readonly Button _startButton;
        private readonly Text _status;
        private readonly Text _notice;
        private readonly RectTransform _confirm;
        private readonly Text _confirmPrompt;
        private readonly Button _confirmButton;
        /// <summary>
        /// Owns the debounced preview queue, its status, the latest result or error, and the frozen
        /// settings that Start and RenderStatus read through TryGetStart.
        /// </summary>
        private readonly PreviewRequests _previews = new PreviewRequests();
        private readonly System.Random _random = new System.Random();

        /// <summary>
        /// The one mutable settings object every editor writes into. It is replaced by LoadDraft
        /// and lazily created by Open.
        /// </summary>
        private NewGameSettings _draft;
        private Tab _tab = Tab.Settings;
        /// <summary>
        /// Index into the preview's system list. RenderSystemPager clamps it, because a new preview
        /// can have fewer systems than the one it replaced.
        /// </summary>
        private int _systemIndex;
        private string _selectedProfile;
        private string _profileName = "";
        private string _previewFailure;
        /// <summary>
        /// Frame on which an input field's edit ended through cancellation. On that frame Tick
        /// treats Escape as belonging to the field rather than closing the panel, because the field
        /// has already lost focus.
        /// </summary>
        private int _inputCancelledFrame = -1;
        /// <summary>
        /// Non-null while the confirmation strip waits. It also disables Start and makes Escape
        /// cancel the prompt instead of closing.
        /// </summary>
        private Action _confirmedAction;
        /// <summary>
        /// A request dequeued on one frame and generated on the next, so the "Computing" status is
        /// rendered before the generation runs.
        /// </summary>
        private PreviewRequest _requestForNextFrame;
        /// <summary>
        /// Stopwatch timestamp of the last SchedulePreview, set only when preview timing is
        /// enabled. ComputePreview uses its presence to decide whether to measure anything.
        /// </summary>
        private long? _previewScheduledAt;
        /// <summary>
        /// Dequeue timestamp, written only when timing is on and read by RecordPreviewTimings as
        /// the end of the waiting phase.
        /// </summary>
        private long _previewDequeuedAt;
        /// <summary>
        /// Measured timings held back until a later frame, so LogPreviewTimings can add the
        /// duration of the frame that did the work.
        /// </summary>
        private PreviewTimings _timingsToLog;
        private string _timingContext;
        /// <summary>
        /// Frame on which the measured preview ran. Tick logs on the first frame after it.
        /// </summary>
        private int _previewFrame;
        /// <summary>
        /// Guards Start against re-entry while _start runs and keeps the Start button disabled
        /// during the call.
        /// </summary>
        private bool _starting;
        /// <summary>
        /// Selected central star in the Master editor. It is an index into design.Stars and is
        /// reset to 0 whenever the design is replaced or loaded.
        /// </summary>
        private int _masterHostIndex;
        private int _masterOrbitIndex;
        /// <summary>
        /// Master field keys with this prefix edit the galaxy-wide layout in _draft.Layout. Edits
        /// there and edits in the ordinary layout fields clear each other's stale text.
        /// </summary>
        private const string OutsideMasterKeyPrefix = "outside.";
        /// <summary>
        /// Raw text for Master, orbit and planetary fields, keyed by strings such as
        /// "star.1.bodies", "orbit.5.separation" or "outside.planetary.moons.exact".
        /// </summary>
        private readonly Dictionary<string, string> _masterNumberText =
            new Dictionary<string, string>();
        private readonly Dictionary<string, string> _masterNumberErrors =
            new Dictionary<string, string>();
        /// <summary>
        /// When non-null, _draft.Layout currently holds the varied-surface copy and this keeps the
        /// layout to restore on leaving it. Commit helpers therefore only cross-clear ordinary and
        /// outside inputs while this is null, because only then do both edit the same object.
        /// </summary>
        private P2Profile _ordinaryLayoutBeforeVaried;
        /// <summary>
        /// Varied-surface outside layout. It is created once and reused across mode switches, so
        /// edits to it survive leaving and re-entering Master.
        /// </summary>
        private P2Profile _variedOutsideLayout;
        /// <summary>
        /// Keys whose relative-weight editors are open. Ordinal comparison matches the prefix
        /// checks used on the same keys elsewhere.
        /// </summary>
        private readonly HashSet<string> _expandedPlanetaryWeights =
            new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// True when the draft came from a Master-mode profile. It stops SwitchVariedOutsideLayout
        /// from overwriting saved counts with varied-surface defaults.
        /// </summary>
        private bool _loadedMasterLayout;
        /// <summary>
        /// Set once any star type, spectrum, spacing mode or orbit value has been changed.
        /// Replacing the template then needs confirmation.
        /// </summary>
        private bool _hasCustomStellarSettings;
        /// <summary>
        /// Whether the Master tab shows its detailed section. RenderStatus uses it to add a hint
        /// when an error sits in a hidden field.
        /// </summary>
        private bool _showMasterDetails;
        /// <summary>
        /// Set when the birth star's body or moon count is edited, or on Master loads.
        /// ReplaceMasterTemplate then keeps those counts instead of swapping in defaults.
        /// </summary>
        private bool _birthCountsCustomized;
        /// <summary>
        /// Prefix of planetary-layout keys for systems outside the start. FindActiveInputError
        /// reports these errors in Expert and Master.
        /// </summary>
        private const string PlanetaryOutsideKey = "outside.planetary.";
        /// <summary>
        /// Prefix of the starting system's planetary-layout keys. Their errors count only in
        /// Master, where the birth editor is shown.
        /// </summary>
        private const string PlanetaryBirthKey = "star.1.planetary.";
        /// <summary>
        /// Warning text from the last refused legacy profile, shown on the Profiles tab until
        /// another profile action or a preset succeeds.
        /// </summary>
        private string _legacyDesignDetails;
        /// <summary>
        /// Order of the mode buttons in RenderModeSelector.
        /// </summary>
        private static readonly GenerationMode[] Modes =
        {
            GenerationMode.Simple, GenerationMode.Expert, GenerationMode.Master
        };
        /// <summary>
        /// The ordinary fields that write into the shared P2Profile. Editing one clears the outside
        /// Master texts, and ClearLayoutNumberInputs drops exactly these while leaving Seed and
        /// Stars.
        /// </summary>
        private static readonly Number[] LayoutNumbers =
        {
            Number.Bodies, Number.Moons, Number.GasGiants, Number.ParentLimit
        };
        /// <summary>
        /// Added in the Back button's parent space. With the launcher's bottom-centre pivot, its
        /// bottom edge sits 7 units above Back's top edge.
        /// </summary>
        private static readonly Vector3 LauncherOffset = new Vector3(0f, 7f);
        private static readonly Color ChartBackground = new Color(0.025f, 0.047f, 0.068f);

        /// <summary>
        /// Pairs of an English fragment found in generator validation messages and the Chinese text
        /// that replaces the whole message. FriendlyValidation returns the first pair whose
        /// fragment is contained, so a message matching two fragments gets the earlier one.
        /// </summary>
        private static readonly (string Native, string Chinese)[] ValidationTranslations =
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
        /// Builds the hidden overlay, window, tabs, confirmation strip, footer and the launcher
        /// button beside Back. Everything is created here once; later renders only refill the
        /// scroll content.
        /// </summary>
        internal GalaxySetupPanel(UIGalaxySelect owner,
            Func<NewGameSettings> initialSettings,
            Func<FrozenNewGameSettings, PreviewWork, GalaxySnapshot> generate,
            Func<FrozenNewGameSettings, bool> start)
        {
            _owner = owner;
            _initialSettings = initialSettings;
            _generate = generate;
            _start = start;
            // The Chinese strings are chosen when the game's current language ID equals 2052.
            _zh = Localization.CurrentLanguageLCID == 2052;
            _controls = new SetupControls(owner);
            // Saved profiles live in a "user-profiles" folder under the plugin's configuration
            // directory.
            _profiles = new UserProfileStore(Path.Combine(
                ProfileStore.ConfigDirectory, "user-profiles"));
            // The overlay hangs from the root canvas, not the Start button's own canvas, so it can
            // cover the whole screen.
            Canvas canvas = owner.startButtonRect.GetComponentInParent<Canvas>().rootCanvas;
            _overlay = SetupControls.Node(canvas.transform, "Titan Worlds setup modal");
            // If any step below throws, the partly built launcher and overlay are destroyed before
            // rethrowing. The Destroy helper ignores null, which covers a _launcher not yet
            // assigned.
            try
            {
                // Starts hidden; Open shows it.
                _overlay.gameObject.SetActive(false);
                SetupControls.Fill(_overlay, 0f, 0f, 0f, 0f);
                // A nested Canvas with overrideSorting and order 30000 on the root's sorting layer
                // draws above the game's other UI on that layer. The GraphicRaycaster added next
                // lets that nested canvas receive clicks.
                Canvas overlayCanvas = _overlay.gameObject.AddComponent<Canvas>();
                overlayCanvas.overrideSorting = true;
                overlayCanvas.sortingLayerID = canvas.sortingLayerID;
                overlayCanvas.sortingOrder = 30000;
                _overlay.gameObject.AddComponent<GraphicRaycaster>();
                SetupControls.Background(_overlay,
                    new Color(0.009f, 0.022f, 0.034f, 0.83f));

                // Column puts the window in a vertical layout. The padding set below leaves a
                // margin inside the panel background.
                _window = SetupControls.Column(_overlay, "Titan Worlds");
                SetupControls.Background(_window, SetupControls.Panel);
                _window.GetComponent<VerticalLayoutGroup>().padding =
                    new RectOffset(20, 20, 16, 14);

                RectTransform title = SetupControls.Row(_window);
                Text titleText = _controls.Label(title,
                    "Titan Worlds  ·  " + L("New galaxy", "新星系"), 20);
                titleText.verticalOverflow = VerticalWrapMode.Overflow;
                SetupControls.Size(titleText.rectTransform, 34f);
                _controls.Button(title, L("Back", "返回"), Close, 90f);

                // Tab buttons fill _tabs in Tab enum order, which RenderTab relies on for
                // highlighting.
                RectTransform tabs = SetupControls.Row(_window);
                _tabs[0] = _controls.Button(tabs, L("Settings", "生成设置"),
                    () => SwitchTab(Tab.Settings));
                _tabs[1] = _controls.Button(tabs, L("Preview", "预览"),
                    () => SwitchTab(Tab.Preview));
                _tabs[2] = _controls.Button(tabs, L("Profiles", "用户配置"),
                    () => SwitchTab(Tab.Profiles));

                // Only the scroll view's content is rebuilt when tabs or settings change. The
                // notice, confirmation strip and footer are fixed parts of the window.
                _scroll = SetupControls.Scroll(_window);
                _notice = _controls.Label(_window, "", 16, SetupControls.Accent);
                _notice.gameObject.SetActive(false);
                // Confirmation strip reused by every Ask. It is hidden until a prompt needs it.
                _confirm = SetupControls.Column(_window, "Confirm profile operation", 5f);
                _confirmPrompt = _controls.Label(_confirm, "", 16, SetupControls.Warning);
                RectTransform confirmButtons = SetupControls.Row(_confirm);
                _confirmButton = _controls.Button(confirmButtons,
                    L("Confirm", "确认"), Confirm);
                _controls.Button(confirmButtons, L("Cancel", "取消"), CancelConfirmation);
                _confirm.gameObject.SetActive(false);

                RectTransform footer = SetupControls.Row(_window);
                SetupControls.Size(footer, 51f);
                _status = _controls.Label(footer, "", 16, SetupControls.Muted);
                SetupControls.Size(_status.rectTransform, 51f);
                // Start is disabled until RenderStatus finds frozen settings from a finished
                // preview.
                _startButton = _controls.Button(footer,
                    L("Start new game", "开始新游戏"), Start, 142f);
                SetupControls.Emphasize(_startButton);

                // The launcher is placed in Back's parent and copies its anchor. PositionLauncher
                // then converts Back's top-centre into that parent's space.
                RectTransform back = owner.backBtnRect;
                Button launch = _controls.Button(back.parent,
                    "Titan Worlds", Open);
                _launcher = (RectTransform)launch.transform;
                _launcher.anchorMin = back.anchorMin;
                // Setting anchorMax equal to anchorMin makes a point anchor, so the 160×35
                // sizeDelta is the button's absolute size.
                _launcher.anchorMax = _launcher.anchorMin;
                _launcher.pivot = new Vector2(0.5f, 0f);
                _launcher.sizeDelta = new Vector2(160f, 35f);
                // Ignoring layout keeps any layout group on Back's parent from moving the launcher
                // away from the position set by hand.
                _launcher.GetComponent<LayoutElement>().ignoreLayout = true;
                PositionLauncher(back);
            }
            catch
            {
                // Both may be null or half-built here. The helper deactivates whatever exists
                // before destroying it.
                Destroy(_launcher);
                Destroy(_overlay);
                throw;
            }
        }

        /// <summary>
        /// Open means the overlay object itself is active. A destroyed overlay compares equal to
        /// null under Unity's object rules.
        /// </summary>
        internal bool IsOpen =>
            _overlay != null && _overlay.gameObject.activeSelf;

        /// <summary>
        /// Per-frame driver. It returns false while the panel is closed, and true when the open
        /// panel handled the frame, including an Escape press.
        /// </summary>
        internal bool Tick()
        {
            // Timings are logged on the first later frame. If that is exactly the next frame, its
            // unscaled delta covers the frame that ran the preview; any later frame logs no frame
            // time.
            if (_timingsToLog != null && Time.frameCount != _previewFrame)
            {
                double? frameMilliseconds = Time.frameCount == _previewFrame + 1 ?
                    Time.unscaledDeltaTime * 1000.0 : (double?)null;
                LogPreviewTimings(frameMilliseconds);
            }
            // While closed, the launcher hides behind the combat and goal-setting screens and
            // keeps following Back in case it moved.
            if (!IsOpen)
            {
                bool visible = !_owner.uiCombat.active && !_owner.GoalSetting.active;
                if (_launcher.gameObject.activeSelf != visible)
                    _launcher.gameObject.SetActive(visible);
                PositionLauncher(_owner.backBtnRect);
                return false;
            }
            // UseEscape marks the key as consumed so the game does not also react to this press.
            if (Input.GetKeyDown(KeyCode.Escape))
            {
                VFInput.UseEscape();
                GameObject selected = EventSystem.current != null ?
                    EventSystem.current.currentSelectedGameObject as GameObject : null;
                // Escape only ends editing when a field inside the overlay has focus, or when a
                // field cancelled its edit this same frame, because Unity has already dropped
                // focus by then. Otherwise it first dismisses a pending confirmation, and only
                // with none pending does it close the panel.
                bool editingField = _inputCancelledFrame == Time.frameCount || (
                    selected != null && selected.transform.IsChildOf(_overlay) &&
                    selected.GetComponent<InputField>() != null);
                if (editingField)
                    return true;
                else if (_confirmedAction != null)
                    CancelConfirmation();
                else
                    Close();
                return true;
            }
            // Cheap when the overlay size is unchanged; see UpdateWindowSize.
            UpdateWindowSize();
            // One step per frame: a request taken from the queue is parked first and the status is
            // redrawn, and generation runs on the following Tick. This lets the "Computing" text
            // appear before a possibly long generation.
            if (_requestForNextFrame != null)
            {
                PreviewRequest request = _requestForNextFrame;
                _requestForNextFrame = null;
                ComputePreview(request);
            }
            else if (_previews.TryTake(Time.unscaledTimeAsDouble, out PreviewRequest taken))
            {
                _requestForNextFrame = taken;
                // Dequeue time is only meaningful when the request was timed, which is when
                // _previewScheduledAt is set.
                if (_previewScheduledAt.HasValue) _previewDequeuedAt = Stopwatch.GetTimestamp();
                RenderStatus();
            }
            return true;
        }

        /// <summary>
        /// Hides the panel but keeps _draft, so the next Open resumes the same edits.
        /// </summary>
        internal void Close()
        {
            if (!IsOpen) return;
            // A selected field inside the hidden overlay would otherwise keep receiving keyboard
            // input.
            ClearSelection(_overlay);
            ClearConfirmation();
            // Drops both the request waiting for next frame and anything still queued, so no
            // preview runs while the panel is closed.
            _requestForNextFrame = null;
            _previewScheduledAt = null;
            _previews.Cancel();
            _overlay.gameObject.SetActive(false);
        }

        /// <summary>
        /// Close runs first, and the finally block still flushes any pending timing line and
        /// destroys both UI roots if Close throws.
        /// </summary>
        public void Dispose()
        {
            try { Close(); }
            finally
            {
                // Passes no frame time, because the frame after the preview may never come.
                LogPreviewTimings(null);
                Destroy(_launcher);
                Destroy(_overlay);
            }
        }

        /// <summary>
        /// Opened from the launcher button. It refuses while combat or goal setting is shown and on
        /// a second click.
        /// </summary>
        private void Open()
        {
            if (IsOpen || _owner.uiCombat.active || _owner.GoalSetting.active) return;
            // Deselects the game's own focused control under the galaxy-select screen so it does
            // not keep receiving keys behind the modal.
            ClearSelection(_owner.transform);
            try
            {
                // The draft is created only on the first opening. A draft that already has a
                // Master design counts as customized, so replacing its template will ask first.
                if (_draft == null)
                {
                    _draft = _initialSettings();
                    _hasCustomStellarSettings = _draft.Master != null;
                }
                _overlay.gameObject.SetActive(true);
                UpdateWindowSize();
                SetNotice(null);
                // Scheduled before switching tabs so the status rendered by SwitchTab already
                // reflects the queued preview.
                SchedulePreview();
                SwitchTab(Tab.Settings);
            }
            catch (Exception error)
            {
                // Any failure while opening is logged, the half-shown overlay is closed, and the
                // player gets a queued message instead of an exception.
                TitanWorldsPlugin.SafeLogWarning("TW_SETUP_OPEN_FAILED " + error);
                Close();
                TitanWorldsRuntime.Enqueue(L("Titan Worlds settings could not open. Reopen the new-game screen and try again.",
                    "无法打开 Titan Worlds 设置。请重新打开新游戏界面并重试。"));
            }
        }

        /// <summary>
        /// Last measured overlay size. The −1 starting values force the first UpdateWindowSize call
        /// to lay out the window.
        /// </summary>
        private float _lastOverlayWidth = -1f;
        private float _lastOverlayHeight = -1f;
        /// <summary>
        /// Scales the window so its logical size of at most 940×770 fits the overlay less a 16-unit
        /// margin, never below a logical 610×460 until the scale bottoms out at 0.45. For a 500×400
        /// overlay the scale is min(484/610, 384/460) ≈ 0.793, giving a logical size of 610 × about
        /// 484. For 1920×1080 the scale clamps to 1 and the size is 940×770.
        /// </summary>
        private void UpdateWindowSize()
        {
            Vector2 size = _overlay.rect.size;
            if (size.x == _lastOverlayWidth && size.y == _lastOverlayHeight) return;
            _lastOverlayWidth = size.x;
            _lastOverlayHeight = size.y;
            float scale = Mathf.Clamp(Mathf.Min((size.x - 16f) / 610f,
                (size.y - 16f) / 460f), 0.45f, 1f);
            _window.localScale = new Vector3(scale, scale, 1f);
            _window.sizeDelta = new Vector2(Mathf.Min(940f, (size.x - 16f) / scale),
                Mathf.Min(770f, (size.y - 16f) / scale));
        }
        /// <summary>
        /// Places the launcher at Back's top-centre, converted into the shared parent's local
        /// space, plus LauncherOffset.
        /// </summary>
        private void PositionLauncher(RectTransform back)
        {
            // The point is taken in Back's own rect space and moved to world space, so scaling or
            // rotation on Back is respected.
            Vector3 backBottom = back.TransformPoint(new Vector3(
                back.rect.center.x, back.rect.yMax));
            Vector3 target = back.parent.InverseTransformPoint(backBottom) + LauncherOffset;
            Vector3 current = _launcher.localPosition;
            // Writes only on change, so calling this every frame from Tick does not dirty the
            // transform each time.
            if (current.x != target.x || current.y != target.y || current.z != target.z)
                _launcher.localPosition = target;
        }

        /// <summary>
        /// Clears focus, the confirmation and the notice before the rebuild, because the rebuild
        /// destroys the controls they may refer to.
        /// </summary>
        private void SwitchTab(Tab tab)
        {
            ClearSelection(_overlay);
            ClearConfirmation();
            SetNotice(null);
            _tab = tab;
            RenderTab();
            RenderStatus();
        }

        /// <summary>
        /// Rebuilds the scroll content for the current tab from scratch. Every editor calls this,
        /// or RedrawMasterSettings, after changing the draft, so controls always show current
        /// values or the stored raw text.
        /// </summary>
        private void RenderTab()
        {
            for (int i = 0; i < _tabs.Length; i++)
                SetupControls.Choice(_tabs[i], i == (int)_tab);
            // The Destroy helper deactivates each child first, because Unity only destroys objects
            // at the end of the frame and the old rows would otherwise share this frame with the
            // new ones.
            foreach (Transform child in _scroll.content) Destroy(child);
            switch (_tab)
            {
                case Tab.Settings: RenderSettings(_scroll.content); break;
                case Tab.Preview: RenderPreview(_scroll.content); break;
                case Tab.Profiles: RenderProfiles(_scroll.content); break;
            }
            // Stops any scroll inertia and jumps back to the top. RedrawMasterSettings restores
            // the previous position afterwards when it must.
            _scroll.StopMovement();
            _scroll.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Builds the Settings tab. The rogue-start choice appears only in Simple mode. Master
        /// draws its own full editor and returns, rogue start hides presets and stops after the
        /// seed and system-count fields, and non-expanded presets show only an explanatory
        /// paragraph.
        /// </summary>
        private void RenderSettings(Transform content)
        {
            RenderLegacyPrompt(content);
            RenderModeSelector(content);
            if (_draft.Mode == GenerationMode.Simple) RenderVirtualAnchorSettings(content);
            if (_draft.Mode == GenerationMode.Master)
            {
                RenderMasterSettings(content);
                return;
            }
            // Presets are hidden with rogue start, which only supports vanilla body layouts.
            if (!_draft.VirtualAnchor) RenderPresets(content);
            RenderSeedAndStarFields(content,
                _draft.VirtualAnchor ? L("Systems including the rogue start", "系统数（含流浪出生系统）") :
                    L("Stars in galaxy", "星系恒星数"));
            if (_draft.VirtualAnchor) return;
            if (!_draft.Expanded)
            {
                Paragraph(content, L("Vanilla generates the body counts, sizes and orbits. Select an expanded preset to edit these values.", "天体数量、尺寸和轨道由原版生成。选择扩展预设即可调整这些参数。"));
                return;
            }
            RenderAstrophysicalRules(content);
            RenderExpandedSettings(content);
        }

        /// <summary>
        /// The toggle is disabled unless the layout uses size multipliers. Toggling can change
        /// whether the outside-layout section exists, so ToggleAstrophysicalRulesInputs may drop
        /// outside Master text before the preview and redraw.
        /// </summary>
        private void RenderAstrophysicalRules(Transform content)
        {
            // A null value counts as off, matching ToggleAstrophysicalRulesInputs, which flips
            // null to true.
            bool on = _draft.AstrophysicalRules == true;
            Button toggle = _controls.Button(content, AstrophysicalRulesLabel(on), () =>
            {
                ToggleAstrophysicalRulesInputs(_draft, _masterNumberText, _masterNumberErrors);
                SchedulePreview();
                RenderTab();
            });
            SetupControls.Choice(toggle, on);
            toggle.interactable = _draft.Layout.UsesSizeMultipliers;
        }

        private string AstrophysicalRulesLabel(bool enabled)
        {
            return L("Astrophysical rules", "天体物理规则") + " · " +
                (enabled ? L("On", "开启") : L("Off", "关闭"));
        }

        /// <summary>
        /// Shown only while a legacy global profile selection still waits for the player's choice.
        /// Ignoring it redraws the tab, shows a notice and refreshes the status so Start can become
        /// available.
        /// </summary>
        private void RenderLegacyPrompt(Transform content)
        {
            LegacyGlobalProfileSelection legacy =
                LegacyGlobalProfileSelectionPatch.ForSelector(_owner);
            // Both a missing selection and one that needs no choice return here.
            if (legacy?.NeedsChoice != true) return;
            Paragraph(content, legacy.Message(_zh), SetupControls.Warning);
            _controls.Button(content, L("Ignore old selection for this game",
                "仅本局忽略旧选择"), () =>
                {
                    legacy.Ignore();
                    TitanWorldsPlugin.SafeLogInfo("TW_LEGACY_PROFILE_IGNORED name=" + legacy.Name);
                    RenderTab();
                    SetNotice(L("Legacy selection ignored for this game. The profile file was kept.",
                        "本局已忽略旧选择，配置文件已保留。"));
                    RenderStatus();
                });
        }

        /// <summary>
        /// Mode buttons. Each click captures its own mode value.
        /// </summary>
        private void RenderModeSelector(Transform content)
        {
            RectTransform row = SetupControls.Row(content);
            foreach (GenerationMode mode in Modes)
            {
                string label = mode == GenerationMode.Master ? L("Master", "大师") :
                    mode == GenerationMode.Simple ? L("Simple", "简单") :
                    L("Expert", "专家");
                Button button = _controls.Button(row, label, () =>
                {
                    // The first switch to Master creates a one-star galactic template. If the
                    // draft uses planetary layouts, the birth star gets a birth planetary layout
                    // with the same size-randomization flag.
                    if (mode == GenerationMode.Master && _draft.Master == null)
                    {
                        _draft.Master = MasterDesign.CreateGalacticTemplate(1);
                        if (_draft.Layout.PlanetaryLayout != null)
                            _draft.Master.Stars[0].Layout.PlanetaryLayout =
                                PlanetaryLayout.CreateBirth(
                                    _draft.Layout.PlanetaryLayout.RandomizeAllSizes);
                    }
                    // Entering Master with a varied-surface design swaps in the varied outside
                    // layout, and any other mode restores the ordinary one.
                    SwitchVariedOutsideLayout(mode == GenerationMode.Master &&
                        (_draft.Master?.UsesVariedSurface ?? false));
                    // Planetary inputs are cleared only on a real mode change, so stale typed text
                    // and errors from the previous mode's editors do not reappear or keep blocking
                    // the preview.
                    if (_draft.Mode != mode)
                    {
                        ClearPlanetaryInputs(PlanetaryOutsideKey);
                        ClearPlanetaryInputs(PlanetaryBirthKey);
                    }
                    _draft.Mode = mode;
                    _systemIndex = 0;
                    SchedulePreview();
                    RenderTab();
                });
                SetupControls.Choice(button, _draft.Mode == mode);
                // With rogue start on, only Simple stays clickable.
                button.interactable = !_draft.VirtualAnchor || mode == GenerationMode.Simple;
            }
        }

        private void RenderPresets(Transform content)
        {
            Heading(content, L("Presets", "内置预设"));
            RectTransform row = SetupControls.Row(content);
            Preset(row, GenerationPreset.Vanilla, L("Vanilla equivalent", "原版等价"));
            Preset(row, GenerationPreset.MorePlanets, L("More planets", "更多行星"));
            Preset(row, GenerationPreset.LargeWorlds, L("Large worlds", "大型世界"));
            Preset(row, GenerationPreset.MoonRich, L("Moon-rich", "卫星丰富"));
            Preset(row, GenerationPreset.Mixed, L("Mixed", "混合配置"));
        }

        /// <summary>
        /// Seed and system-count fields shared by every non-rogue mode and by Master. Only the
        /// count's label differs.
        /// </summary>
        private void RenderSeedAndStarFields(Transform content, string starCountLabel)
        {
            // The seed field accepts 0–99999999. ChangeSeed draws from the same range, since
            // Next's upper bound of 100000000 is exclusive.
            NumberField(content, Number.Seed, L("Galaxy seed", "星系种子"), 0, 99999999,
                _draft.Seed, value => _draft.Seed = value, L("Random", "随机"), ChangeSeed);
            NumberField(content, Number.Stars, starCountLabel, 20, 80,
                _draft.StarCount, value => _draft.StarCount = value);
        }

        /// <summary>
        /// Expanded presets either use a planetary layout, edited through weighted ranges, or the
        /// fixed per-system counts edited through NumberField. Simple mode sees a read-only summary
        /// of the parts it cannot edit.
        /// </summary>
        private void RenderExpandedSettings(Transform content)
        {
            P2Profile layout = _draft.Layout;
            // The planetary path returns early, so the fixed-count fields below never appear
            // alongside it.
            if (layout.PlanetaryLayout != null)
            {
                if (layout.PlanetaryLayout.RandomizeAllSizes)
                {
                    Heading(content, L("Planet counts and sizes", "行星数量与尺寸"));
                    Paragraph(content, L("Counts and moon placement apply outside the starting system. Use Master to set them for the starting system.", "数量和卫星分配仅作用于出生系以外的星系。大师模式可单独设置出生系。"));
                    Paragraph(content, L("Rocky and giant size weights apply galaxy-wide. The starting moon stays at 1×.", "岩质天体和巨行星的尺寸权重适用于全银河。出生卫星固定为 1×。"));
                }
                else
                {
                    Heading(content, L("Planets outside the starting system", "出生系以外的行星"));
                    Paragraph(content, L("Use Master to edit the starting system.", "大师模式可编辑出生系。"));
                }
                if (_draft.Mode == GenerationMode.Simple)
                    RenderSimplePlanetarySummary(content, layout.PlanetaryLayout);
                else RenderPlanetaryLayout(content,
                    layout.PlanetaryLayout, false);
                return;
            }
            // Fixed counts: 10–18 bodies in total and 1–16 moons. FindActiveInputError ignores
            // these fields' errors when the layout is not detailed or is planetary.
            NumberField(content, Number.Bodies, L("Total bodies per system", "每系总天体数"),
                10, 18, layout.BodiesPerSystem,
                value => layout.BodiesPerSystem = value);
            Paragraph(content, L("Total includes rocky primaries, gas giants, ice giants and moons. Counts are fixed per system.", "总数包含岩质主行星、气态巨星、冰巨星和卫星。每个恒星系统使用固定数量。"));
            RenderLayoutSizeChoices(content, layout,
                () => RenderTab(), _draft.AstrophysicalRules == true);
            NumberField(content, Number.Moons, L("Moons per system", "每系卫星数"), 1, 16,
                layout.MoonsPerSystem, value => layout.MoonsPerSystem = value);
            // Simple shows giants and the parent limit as text only. Errors left in those fields
            // get an "Edit this in Expert mode" hint from FindActiveInputError.
            if (_draft.Mode == GenerationMode.Simple)
            {
                Paragraph(content, L("Gas / ice giants per system", "每系气态／冰巨星数") + "  " +
                    layout.GasGiantsPerSystem + "   ·   " + L("Giant size", "巨星尺寸") + "  " +
                    SizeMultiplierLabel(layout.GiantSizeSteps) + "   ·   " + L("Moons per parent limit", "单个父体卫星上限") + "  " +
                    layout.MaxMoonsPerParent);
                return;
            }
            // Only Expert reaches these two fields: 1–2 giants and 1–3 moons per parent.
            NumberField(content, Number.GasGiants, L("Gas / ice giants per system", "每系气态／冰巨星数"),
                1, 2, layout.GasGiantsPerSystem,
                value => layout.GasGiantsPerSystem = value);
            NumberField(content, Number.ParentLimit, L("Moons per parent limit", "单个父体卫星上限"),
                1, 3, layout.MaxMoonsPerParent,
                value => layout.MaxMoonsPerParent = value);
        }

        /// <summary>
        /// Preset buttons replace the layout. Typed text for the layout fields and the outside
        /// Master fields is dropped so the new values show, open weight editors close, and the
        /// selected profile is cleared because the draft no longer matches it.
        /// </summary>
        private void Preset(Transform row, GenerationPreset preset, string label)
        {
            _controls.Button(row, label, () =>
            {
                ApplyPresetInputs(_draft, preset, _numberText, _numberErrors,
                    _masterNumberText, _masterNumberErrors);
                // Seed and Stars text survive a preset, since ClearLayoutNumberInputs only removes
                // LayoutNumbers.
                _expandedPlanetaryWeights.Clear();
                _legacyDesignDetails = null;
                _selectedProfile = null;
                _profileName = "";
                SchedulePreview();
                RenderTab();
            });
        }

        /// <summary>
        /// Picks a new seed and drops any typed seed text and error so the field shows the new
        /// number on redraw.
        /// </summary>
        private void ChangeSeed()
        {
            _draft.Seed = _random.Next(100000000);
            _numberText.Remove(Number.Seed);
            _numberErrors.Remove(Number.Seed);
            SchedulePreview();
            RenderTab();
        }

        /// <summary>
        /// An integer field backed by _numberText. Each keystroke stores the text, then either
        /// commits an in-range value through CommitLayoutNumberEdit or records an error, and always
        /// reschedules the preview so the status follows. The sideAction button is only added when
        /// an action is given.
        /// </summary>
        private void NumberField(Transform parent, Number number, string label, int min, int max,
            int value, Action<int> set, string sideAction = null, Action action = null)
        {
            string range = min + "–" + max;
            // Typed text wins over the draft value, so typing "85" into the 20–80 star field keeps
            // showing "85" with its error while _draft.StarCount keeps the last valid count.
            string shown = _numberText.TryGetValue(number, out string original) ? original :
                value.ToString(CultureInfo.InvariantCulture);
            RectTransform row = BuildNumberRow(parent, label, range, shown, 12, 122f, text =>
            {
                _numberText[number] = text;
                // NumberStyles.None rejects signs, spaces, separators and decimals, so "+5", " 5"
                // and "5.0" all fail.
                if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) && parsed >= min && parsed <= max)
                    CommitLayoutNumberEdit(number, parsed, set,
                        _ordinaryLayoutBeforeVaried == null, _numberErrors,
                        _masterNumberText, _masterNumberErrors);
                else _numberErrors[number] = _zh ?
                    label + "：请输入 " + range + " 的整数。" :
                    label + " requires a whole number from " + min + " to " + max + ".";
                // Called on valid and invalid text alike. With an error present SchedulePreview
                // queues nothing, and the status shows the error.
                SchedulePreview();
            });
            if (action != null) _controls.Button(row, sideAction, action, 86f);
        }

        /// <summary>
        /// One labelled input row with the allowed range as placeholder and label suffix. Every
        /// input is registered with TrackInputCancellation so Escape handling in Tick can see
        /// cancelled edits.
        /// </summary>
        private RectTransform BuildNumberRow(Transform parent, string label, string range,
            string shown, int characterLimit, float inputWidth, Action<string> onChange)
        {
            RectTransform row = SetupControls.Row(parent);
            SetupControls.Size(_controls.Label(row, label + "  (" + range + ")", 17).rectTransform, 34f);
            InputField input = _controls.Input(row, shown, range, characterLimit, onChange);
            TrackInputCancellation(input);
            SetupControls.Size(input.transform as RectTransform, 34f, inputWidth);
            return row;
        }

        /// <summary>
        /// Central re-preview step after any draft change. It discards the parked and queued
        /// requests and clears the last start failure before deciding whether to queue a new
        /// request.
        /// </summary>
        private void SchedulePreview()
        {
            _requestForNextFrame = null;
            _previewFailure = null;
            // The start timestamp is taken only when preview timing is enabled. ComputePreview
            // treats null as "do not measure".
            _previewScheduledAt = TitanWorldsPlugin.PreviewTimingEnabled ?
                Stopwatch.GetTimestamp() : (long?)null;
            _previews.Cancel();
            // With a visible input error nothing is queued, so the preview reflects only settings
            // that passed the panel's own field checks.
            if (ActiveInputError() == null) _previews.Schedule(_draft, Time.unscaledTimeAsDouble);
            RenderStatus();
        }

        /// <summary>
        /// Re-previews and redraws the open panel when Dark Fog changes, since some Master start
        /// reasons depend on it. While closed it does nothing, and the next Open reschedules
        /// anyway.
        /// </summary>
        internal void RefreshAfterDarkFogChange()
        {
            if (!IsOpen) return;
            SchedulePreview();
            RenderTab();
        }

        /// <summary>
        /// Runs the injected generator for a dequeued request, turns the snapshot into a
        /// GalaxyPreview and hands it to _previews. On failure it stores an explanation instead. It
        /// then redraws the Preview tab if it is visible and always redraws the status. Timing is
        /// measured only when the request was scheduled with timing on.
        /// </summary>
        private void ComputePreview(PreviewRequest request)
        {
            // Taking and clearing the timestamp ties it to this request; a later SchedulePreview
            // sets a new one.
            long? prepared = _previewScheduledAt;
            _previewScheduledAt = null;
            PreviewWork work = prepared != null ? new PreviewWork() : null;
            long thresholdStarted = work == null ? 0L : Stopwatch.GetTimestamp();
            long thresholdTicks = 0L;
            bool accepted = false;
            try
            {
                // The request's settings are the frozen copy made at scheduling time, so edits
                // made since do not leak into this generation.
                GalaxySnapshot result = _generate(request.Settings, work);
                long displayStarted = work == null ? 0L : Stopwatch.GetTimestamp();
                GalaxyPreview preview;
                // Conversion time is measured in finally, so it is recorded even when FromSnapshot
                // throws.
                try { preview = GalaxyPreview.FromSnapshot(result); }
                finally { if (work != null) thresholdTicks = Stopwatch.GetTimestamp() - displayStarted; }
                // Complete's result only feeds the success flag written to the timing log.
                accepted = _previews.Complete(request, preview);
            }
            catch (Exception error)
            {
                TitanWorldsPlugin.SafeLogWarning("TW_SETUP_PREVIEW_FAILED " + error);
                // Master failures from the "Master design" stage, or from any stage with a central
                // design, show the generator's own reason. Every other failure gets the generic
                // retry text, and the full exception is still logged.
                string explanation = request.Settings.Mode == GenerationMode.Master &&
                    error is TitanWorldsGenerationException master &&
                    (master.Stage == "Master design" ||
                        (request.Settings.CopyMaster()?.IsCentral ?? false)) ?
                    master.Reason : L("Preview failed. Change settings or retry.",
                        "预览失败。请调整设置或重试。");
                _previews.Fail(request, explanation);
            }
            // Time spent rebuilding controls is measured from here until RecordPreviewTimings
            // reads the clock.
            long controlsStarted = work == null ? 0L : Stopwatch.GetTimestamp();
            bool rendered = false;
            try
            {
                // Only the Preview tab depends on the result; other tabs just need the status
                // line.
                if (_tab == Tab.Preview) RenderTab();
                RenderStatus();
                rendered = true;
            }
            finally
            {
                // Timing errors are contained: the pending log is dropped and a warning written,
                // so measuring can never break the panel.
                if (work != null)
                {
                    try
                    {
                        RecordPreviewTimings(request, prepared.Value, thresholdStarted, work,
                            thresholdTicks, controlsStarted, accepted && rendered);
                    }
                    catch (Exception error)
                    {
                        _timingsToLog = null;
                        _timingContext = null;
                        TitanWorldsPlugin.SafeLogWarning("TW_PREVIEW_TIMING_FAILED " + error);
                    }
                }
            }
        }

        /// <summary>
        /// Snapshots the phase timestamps and tick counts into a PreviewTimings and remembers the
        /// frame, so Tick logs it on the next frame with that frame's duration. The context line
        /// records requested and actual star counts, which can differ.
        /// </summary>
        private void RecordPreviewTimings(PreviewRequest request, long scheduledAt,
            long startedAt, PreviewWork work, long displayTicks, long controlsStarted,
            bool succeeded)
        {
            long finished = Stopwatch.GetTimestamp();
            _timingsToLog = PreviewTimings.Measure(scheduledAt, _previewDequeuedAt,
                startedAt, work.TopologyTicks, work.ValidationTicks, displayTicks,
                finished - controlsStarted, finished, Stopwatch.Frequency, null);
            _previewFrame = Time.frameCount;
            // FormattableString.Invariant keeps numbers culture-neutral in the log line.
            _timingContext = FormattableString.Invariant(
                $"frame={_previewFrame} status={(succeeded ? "success" : "failed")} seed={request.Settings.Seed} stars={request.Settings.StarCount} actualStars={_previews.Result?.StarCount ?? 0} expanded={request.Settings.Expanded} tab={_tab}");
        }

        /// <summary>
        /// Writes the pending timing line at most once. The field is cleared before logging, so a
        /// later call finds nothing.
        /// </summary>
        private void LogPreviewTimings(double? frameMilliseconds)
        {
            if (_timingsToLog == null) return;
            PreviewTimings timings = _timingsToLog.WithUnityFrame(frameMilliseconds);
            _timingsToLog = null;
            TitanWorldsPlugin.SafeLogInfo("TW_PREVIEW_TIMING " + _timingContext +
                " " + timings.ToLogFields());
            _timingContext = null;
        }

        /// <summary>
        /// Starts a game from the frozen settings of the last successful preview, not the live
        /// draft, so the started galaxy matches what was previewed. It does nothing while a start
        /// runs, while a confirmation is pending, or without frozen settings.
        /// </summary>
        private void Start()
        {
            if (_starting || _confirmedAction != null ||
                !_previews.TryGetStart(out FrozenNewGameSettings settings))
                return;
            LegacyGlobalProfileSelection legacy =
                LegacyGlobalProfileSelectionPatch.ForSelector(_owner);
            // A pending legacy global selection can veto the start. RenderStatus then shows the
            // message explaining how to proceed.
            if (legacy != null && !legacy.AllowsPanelStart(settings)) return;
            // The button is disabled for the whole call. The finally block resets the flag and
            // redraws the status if the panel is still open.
            _starting = true;
            _startButton.interactable = false;
            // Begin and EndPanelStart always bracket the _start call, including when it throws.
            legacy?.BeginPanelStart();
            try
            {
                if (_start(settings))
                {
                    // A start that went ahead while the legacy choice was still pending is logged
                    // as replacing that selection.
                    if (legacy?.NeedsChoice == true)
                        TitanWorldsPlugin.SafeLogInfo(string.Format(
                            "TW_LEGACY_PROFILE_REPLACED name={0} seed={1} stars={2}",
                            legacy.Name, settings.Seed, settings.StarCount));
                    Close();
                }
            }
            catch (Exception error)
            {
                // Exceptions become _previewFailure, which RenderStatus ranks above preview
                // results until the next SchedulePreview clears it.
                TitanWorldsPlugin.SafeLogWarning("TW_SETUP_START_FAILED " + error);
                _previewFailure = L("Could not start. Check the settings or try again.", "无法开始新游戏。请检查设置或重试。");
            }
            finally
            {
                legacy?.EndPanelStart();
                _starting = false;
                if (IsOpen) RenderStatus();
            }
        }

        /// <summary>
        /// Sets the Start button state and the footer text. Start is enabled only with frozen
        /// settings, no start in progress, no pending confirmation and no legacy veto. The footer
        /// shows, in priority order, an input error, a start or preview failure, the legacy block,
        /// then the preview's own status.
        /// </summary>
        private void RenderStatus()
        {
            // The legacy lookup is only needed when there are frozen settings to check against.
            bool frozen = _previews.TryGetStart(out FrozenNewGameSettings settled);
            LegacyGlobalProfileSelection legacy = frozen ?
                LegacyGlobalProfileSelectionPatch.ForSelector(_owner) : null;
            bool legacyBlocked = legacy != null && !legacy.AllowsPanelStart(settled);
            _startButton.interactable =
                !_starting && _confirmedAction == null && frozen && !legacyBlocked;
            _status.color = SetupControls.Muted;
            string inputError = ActiveInputError();
            if (inputError != null)
            {
                _status.text = inputError;
                // In Master with details hidden, the offending field may be out of view, so a hint
                // to open them is added. It is left out whenever Seed or Stars has an error,
                // because those two are always visible.
                if (_draft.Mode == GenerationMode.Master && !_showMasterDetails &&
                    !_numberErrors.ContainsKey(Number.Seed) &&
                    !_numberErrors.ContainsKey(Number.Stars))
                    _status.text += L(" Open Detailed settings.",
                        " 请打开详细设置。");
                _status.color = SetupControls.Warning;
            }
            else if (_previewFailure != null)
            {
                _status.text = _previewFailure;
                _status.color = SetupControls.Warning;
            }
            else if (legacyBlocked)
            {
                _status.text = L("Choose a multiplier preset or ignore the old selection in Settings.",
                    "请在设置里选择倍率预设，或仅本局忽略旧选择。");
                _status.color = SetupControls.Warning;
            }
            else switch (_previews.Status)
            {
                case PreviewStatus.Pending: _status.text = L("Waiting for edits…", "等待输入结束…"); break;
                case PreviewStatus.Computing: _status.text = L("Computing preview…", "正在计算预览…"); break;
                case PreviewStatus.Succeeded:
                    // A successful preview without frozen settings means the Master design cannot
                    // start; MasterStartMessage explains why, shown in warning colour. On the
                    // Preview tab a startable result leaves the footer empty, since the tab's
                    // heading already summarizes it.
                    _status.text = !frozen ? MasterStartMessage(_previews.Result) :
                        _tab == Tab.Preview ? "" :
                        L(string.Format("{0} systems · {1} bodies", _previews.Result.StarCount, _previews.Result.TotalBodies),
                          string.Format("{0} 个星系 · {1} 个天体", _previews.Result.StarCount, _previews.Result.TotalBodies));
                    _status.color = frozen ? SetupControls.Accent : SetupControls.Warning;
                    break;
                case PreviewStatus.Failed:
                    // Generator validation text passes through FriendlyValidation, which only
                    // changes it for Chinese.
                    _status.text = FriendlyValidation(_previews.Error);
                    _status.color = SetupControls.Warning;
                    break;
                default: _status.text = ""; break;
            }
        }

        /// <summary>
        /// Builds the Preview tab from the latest result. With none, it offers a manual refresh;
        /// otherwise it shows the summary heading, category sizes, then either the starting-system
        /// hierarchy or a galactic section, followed by the selected system's details.
        /// </summary>
        private void RenderPreview(Transform content)
        {
            GalaxyPreview result = _previews.Result;
            if (result == null)
            {
                Paragraph(content, L("A preview will appear here when the settings pass validation.", "设置通过校验后，预览会显示在这里。"));
                _controls.Button(content, L("Refresh preview", "重新计算预览"), () =>
                {
                    SchedulePreview();
                    RenderTab();
                });
                return;
            }
            Heading(content, Summary(result));
            if (result.VirtualAnchor) RenderVirtualAnchorPreview(content);
            // The rules line only applies to expanded generation.
            if (result.Expanded)
                Paragraph(content, AstrophysicalRulesLabel(
                    result.UsesAstrophysicalRules));
            RenderCategorySizes(content, result);
            MasterDesign preview = result.CopyMaster();
            // The central hierarchy and orbit chart appear only for Master results without
            // galaxy-wide multiplicity; galactic results show per-system host information below
            // instead.
            if (preview != null && result.Galactic == null)
                RenderMasterPreview(content, result);
            // The pager needs at least one system, and its clamp relies on this check.
            if (result.Systems.Count == 0) return;
            SystemPreview system = RenderSystemPager(content, result, preview != null);
            if (result.Galactic != null)
                RenderGalacticSystemPreview(content, result, system.StarId);
            // The rocky size breakdown only appears when sizes can vary between primaries.
            if (result.UsesAstrophysicalRules || result.UsesNaturalLayout ||
                preview != null && preview.UsesVariedSurface)
                RenderRockySizeDistribution(content, system);
            if (system.Astrophysical != null)
                RenderStellarEvolution(content, system);
            RenderSystemBodies(content, result, system);
        }

        /// <summary>
        /// Draws previous and next buttons around a label for the clamped current system and
        /// returns that system. The buttons are disabled at either end of the list.
        /// </summary>
        private SystemPreview RenderSystemPager(Transform content, GalaxyPreview result,
            bool hasMaster)
        {
            // Clamping keeps the index valid after a new preview with fewer systems; for example,
            // index 5 becomes 2 when only 3 systems remain.
            _systemIndex = Mathf.Clamp(_systemIndex, 0, result.Systems.Count - 1);
            SystemPreview system = result.Systems[_systemIndex];
            RectTransform pager = SetupControls.Row(content);
            _controls.Button(pager, L("Previous system", "上一恒星系"),
                () => ShowSystem(_systemIndex - 1), 136f).interactable = _systemIndex > 0;
            string systemLabel = hasMaster ? L("Host star", "宿主恒星") : L("System", "恒星系");
            // Under rogue start the system with StarId 1 is the anchor and gets its own label in
            // place of "n / total".
            Text system_text = _controls.Label(pager,
                result.VirtualAnchor && system.StarId == 1
                    ? L("Rogue system · virtual anchor", "流浪系统 · 虚拟锚点")
                    : systemLabel + " " + system.StarId + " / " +
                        result.Systems.Count, 17);
            SetupControls.Size(system_text.rectTransform, 34f);
            system_text.alignment = TextAnchor.MiddleCenter;
            _controls.Button(pager, L("Next system", "下一恒星系"),
                () => ShowSystem(_systemIndex + 1), 136f).interactable = _systemIndex < result.Systems.Count - 1;
            return system;
        }

        /// <summary>
        /// Lists every generated body of one system with its category, radius, optional size
        /// multiplier, orbit slot and radius, and role notes. The explanatory paragraph picks the
        /// reference point that matches how orbits were measured.
        /// </summary>
        private void RenderSystemBodies(Transform content, GalaxyPreview result,
            SystemPreview system)
        {
            Heading(content, L(string.Format("Generated layout · {0} bodies", system.Bodies.Count),
                string.Format("实际布局 · {0} 个天体", system.Bodies.Count)));
            Paragraph(content, L(string.Format("{0} rocky primaries · {1} gas / ice giants · {2} moons", system.RockyPrimaries, system.Giants, system.Moons),
                string.Format("{0} 颗岩质主行星 · {1} 颗气态／冰巨星 · {2} 颗卫星", system.RockyPrimaries, system.Giants, system.Moons)));
            // Rogue anchor systems, galactic hosts with more than one star, and ordinary systems
            // each measure primary orbits from a different centre.
            Paragraph(content, result.VirtualAnchor && system.StarId == 1
                ? L("Moon distances are relative to their parent. Other orbits retain a stationary virtual anchor for ownership and navigation.", "卫星距离相对于父天体。其他轨道保留静止虚拟锚点，用于归属和导航。")
                : result.Galactic != null && result.Galactic.ForHost(system.StarId).Count > 1
                    ? L("Primary orbits are measured from the system's barycenter. Moon orbits are measured from their parent.", "主行星轨道以星系重心为起点，卫星轨道以父天体为起点。")
                    : L("Moon orbit distances are relative to their parent. Primary orbit distances are relative to their star.", "卫星轨道距离相对于父天体。主行星轨道距离相对于恒星。"));
            // Moons show their parent and inclination, primaries show how many moons they have,
            // and the birth world is marked.
            foreach (OrbitPreview body in system.Bodies)
            {
                string kind = BodySizeLabel(body.SizeCategory, body.IsMoon);
                int childMoons = system.MoonsOf(body.Id);
                string moons = body.IsMoon
                    ? "  ·  " + L("Parent #", "父天体 #") + body.ParentId + "  ·  " +
                        L("Inclination ", "倾角 ") +
                        body.Inclination.ToString("0.##", CultureInfo.InvariantCulture) + "°"
                    : childMoons > 0 ? "  ·  " + L(string.Format("Moons {0}", childMoons), string.Format("卫星 {0}", childMoons)) : "";
                string birth = body.IsBirth ? "  ·  " + L("Starting world", "出生天体") : "";
                // Wind strength is listed only when astrophysical rules are on, and never for gas
                // bodies.
                string wind = result.UsesAstrophysicalRules && !body.IsGas
                    ? "  ·  " + L("Wind", "风能") + " " +
                        body.WindStrength.ToString("0.##%", CultureInfo.InvariantCulture)
                    : "";
                Paragraph(content, "#" + body.Id + "  " + kind +
                    "  ·  " + L("Radius", "半径") + " " +
                    body.Radius.ToString("0.##", CultureInfo.InvariantCulture) +
                    (body.SizeMultiplier.HasValue
                        ? " (" + body.SizeMultiplier.Value.ToString("0.#", CultureInfo.InvariantCulture) + "×)"
                        : "") + "  ·  " +
                    L("Orbit", "轨道") + " " + body.OrbitIndex +
                    "  (" + body.OrbitRadius.ToString("0.###", CultureInfo.InvariantCulture) + ")" +
                    moons + birth + wind);
            }
        }

        private void ShowSystem(int index)
        {
            _systemIndex = index;
            RenderTab();
        }

        /// <summary>
        /// Builds the preview heading. Rogue start excludes the anchor from the visible star count,
        /// so a request for 64 systems reads "63 visible stars + 1 rogue system". Galactic results
        /// add the multiplicity breakdown, and other results add per-category body totals after an
        /// optional central-star prefix.
        /// </summary>
        private string Summary(GalaxyPreview result)
        {
            if (result.VirtualAnchor)
            {
                return _zh
                    ? string.Format("{0} 颗可见恒星 + 1 个流浪系统 · {1} 个天体", result.StarCount - 1, result.TotalBodies)
                    : string.Format("{0} visible stars + 1 rogue system · {1} bodies", result.StarCount - 1, result.TotalBodies);
            }
            if (result.Galactic != null)
            {
                // MultiplicityCounts is read at indices 0–3 as single, binary, triple and
                // quadruple systems.
                int[] counts = result.MultiplicityCounts;
                return _zh
                    ? string.Format("{0} 个星系 · {1} 颗恒星 · {2} 个行星天体\n{3} 单星 / {4} 双星 / {5} 三星 / {6} 四星",
                        result.StarCount, result.PhysicalStars, result.TotalBodies,
                        counts[0], counts[1], counts[2], counts[3])
                    : string.Format("{0} systems · {1} stars · {2} planetary bodies\n{3} single / {4} binary / {5} triple / {6} quadruple",
                        result.StarCount, result.PhysicalStars, result.TotalBodies,
                        counts[0], counts[1], counts[2], counts[3]);
            }
            // With a central contract the galaxy count is phrased as systems rather than stars.
            string centralSummary = result.Central == null ? "" :
                CentralSummary(result.Central) + " · ";
            string systems = result.Central == null
                ? L(string.Format("{0} galaxy stars", result.StarCount), string.Format("银河 {0} 颗恒星", result.StarCount))
                : L(string.Format("{0} galaxy systems", result.StarCount), string.Format("银河 {0} 个星系", result.StarCount));
            return centralSummary + systems +
                (_zh ? string.Format(" · {0} 个天体\n{1} 岩质主行星 / {2} 气态巨星 / {3} 冰巨星 / {4} 卫星",
                    result.TotalBodies, result.TerrestrialPrimaries, result.GasGiantBodies, result.IceGiantBodies, result.Moons)
                    : string.Format(" · {0} bodies\n{1} rocky primaries / {2} gas giants / {3} ice giants / {4} moons",
                        result.TotalBodies, result.TerrestrialPrimaries, result.GasGiantBodies, result.IceGiantBodies, result.Moons));
        }

        /// <summary>
        /// Builds the Profiles tab: legacy refusal details, read-only preset note, rogue-start
        /// notice, current selection, the name box, action buttons and the saved list.
        /// </summary>
        private void RenderProfiles(Transform content)
        {
            Heading(content, L("Saved new-game configurations", "已保存的新游戏配置"));
            if (_legacyDesignDetails != null)
                Paragraph(content, _legacyDesignDetails, SetupControls.Warning);
            Paragraph(content, L("Presets are read-only. Use Save as to keep an edited preset or imported configuration.", "内置预设为只读。编辑预设或导入配置后，可使用另存为。"));
            // Rogue start is never saved, so the save and export buttons below are disabled while
            // it is on.
            if (_draft.VirtualAnchor)
                Paragraph(content, VirtualAnchorProfileNotice(), SetupControls.Warning);
            string selected = _selectedProfile;
            if (selected != null)
                Paragraph(content, L("Selected", "已选择") + "  ·  " + selected, SetupControls.Accent);
            // Each keystroke in the name box cancels a pending confirmation, so a prompt raised
            // for one name cannot be confirmed after the name changes.
            InputField nameInput = _controls.Input(content, _profileName,
                L("Profile name", "配置名称"), 64, text =>
            {
                CancelConfirmation();
                _profileName = text;
            });
            TrackInputCancellation(nameInput);
            RenderProfileActions(content, selected);

            RenderSavedProfileList(content);
        }

        /// <summary>
        /// Action buttons. Each body runs through RunProfileAction, so store or validation failures
        /// become notices. The selected name is captured when the tab is drawn.
        /// </summary>
        private void RenderProfileActions(Transform content, string selected)
        {
            RectTransform row = SetupControls.Row(content);
            // Save as checks for a case-insensitive clash first; see SaveAs.
            _controls.Button(row, L("Save as", "另存为"),
                () => RunProfileAction(SaveAs)).interactable = !_draft.VirtualAnchor;
            _controls.Button(row, L("Save changes", "保存修改"),
                () => RunProfileAction(() => AskOverwrite(selected))).interactable =
                selected != null && !_draft.VirtualAnchor;
            // Rename uses the trimmed box text and makes the new name the selection.
            _controls.Button(row, L("Rename", "重命名"), () => RunProfileAction(() =>
            {
                string name = _profileName.Trim();
                _profiles.Rename(selected, name);
                _selectedProfile = name;
                _profileName = name;
                ProfileDone(L("Profile renamed.", "配置已重命名。"));
            })).interactable = selected != null;
            _controls.Button(row, L("Delete", "删除"), () => RunProfileAction(() =>
            {
                // The revision is read when Delete is pressed and handed to the store at
                // confirmation, tying the delete to the file as it was when asked.
                UserProfileRevision revision = _profiles.GetRevision(selected);
                Ask(L("Delete profile ", "删除配置 ") + Quote(selected) + "?", () =>
                {
                    _profiles.Delete(selected, revision);
                    _selectedProfile = null;
                    _profileName = "";
                    ProfileDone(L("Profile deleted. Your current draft is still open.", "配置已删除，当前草稿仍保留。"));
                });
            })).interactable = selected != null;

            RectTransform transfer = SetupControls.Row(content);
            // Import parses the clipboard and replaces the draft with no selected profile, so Save
            // changes stays disabled until the result is saved under a name.
            _controls.Button(transfer, L("Import JSON from clipboard", "从剪贴板导入 JSON"),
                () => RunProfileAction(() =>
                {
                    NewGameSettings imported = UserProfileJson.Parse(GUIUtility.systemCopyBuffer);
                    LoadDraft(imported, null);
                    ProfileDone(L("Imported into the current draft. Use Save as to keep it.", "已导入当前草稿。使用另存为即可保留。"));
                }));
            // Export runs CheckedDraft first, so an input error or a failed Validate aborts the
            // copy with a notice.
            _controls.Button(transfer, L("Copy JSON to clipboard", "复制 JSON 到剪贴板"), () => RunProfileAction(() =>
            {
                GUIUtility.systemCopyBuffer = UserProfileJson.Serialize(CheckedDraft());
                SetNotice(L("Configuration JSON copied to the clipboard.", "配置 JSON 已复制到剪贴板。"));
            })).interactable = !_draft.VirtualAnchor;
        }

        /// <summary>
        /// Lists saved profiles as buttons that load by name. A listing failure shows a warning
        /// paragraph instead of breaking the tab.
        /// </summary>
        private void RenderSavedProfileList(Transform content)
        {
            Heading(content, L("Open a saved configuration", "打开已保存的配置"));
            try
            {
                IReadOnlyList<string> names = _profiles.List();
                if (names.Count == 0) Paragraph(content, L("No saved user profiles yet.", "还没有已保存的用户配置。"));
                // Each button captures its own name, and loading goes through LoadDraft, so legacy
                // profiles are refused without touching the draft.
                foreach (string name in names)
                    _controls.Button(content, name, () => RunProfileAction(() =>
                    {
                        LoadDraft(_profiles.Load(name), name);
                        ProfileDone(L("Loaded ", "已加载 ") + Quote(name));
                    }));
            }
            catch (Exception error)
            {
                TitanWorldsPlugin.SafeLogWarning("TW_SETUP_PROFILE_LIST_FAILED " + error);
                Paragraph(content, L("Could not list profiles. Check that the profile folder is accessible.", "无法读取配置列表。请检查配置目录的访问权限。"), SetupControls.Warning);
            }
        }

        /// <summary>
        /// Saves under the trimmed name. If an existing profile differs only in letter case, this
        /// becomes an overwrite prompt for the existing spelling; typing "mixed" while "Mixed"
        /// exists asks to overwrite "Mixed".
        /// </summary>
        private void SaveAs()
        {
            string name = _profileName.Trim();
            foreach (string existing in _profiles.List())
            {
                if (string.Equals(existing, name, StringComparison.OrdinalIgnoreCase))
                {
                    AskOverwrite(existing);
                    return;
                }
            }
            Save(name);
        }

        /// <summary>
        /// Validates before prompting, so an invalid draft fails now instead of after confirmation.
        /// The revision read here travels with the confirmed save.
        /// </summary>
        private void AskOverwrite(string name)
        {
            CheckedDraft();
            UserProfileRevision revision = _profiles.GetRevision(name);
            Ask(L("Overwrite ", "覆盖配置 ") + Quote(name) + "?", () => Save(name, revision));
        }

        /// <summary>
        /// A null revision is used for a new profile; a revision passes the file state that was
        /// read before the prompt.
        /// </summary>
        private void Save(string name, UserProfileRevision revision = null)
        {
            _profiles.Save(name, CheckedDraft(), revision);
            _selectedProfile = name;
            _profileName = name;
            ProfileDone(L("Saved ", "已保存 ") + Quote(name));
        }

        /// <summary>
        /// Returns the live draft only if no visible input error exists and Validate passes. Input
        /// errors become an ArgumentException, which ProfileError maps to the "check the settings"
        /// message.
        /// </summary>
        private NewGameSettings CheckedDraft()
        {
            string inputError = ActiveInputError();
            if (inputError != null) throw new ArgumentException(inputError);
            _draft.Validate();
            return _draft;
        }

        /// <summary>
        /// Replaces the draft with a loaded or imported one and resets every piece of editor state
        /// tied to the old draft, then reschedules the preview.
        /// </summary>
        private void LoadDraft(NewGameSettings settings, string selected)
        {
            // Runs before any assignment, so a refused legacy profile leaves the draft and editor
            // state untouched.
            RefuseLegacyDesign(settings);
            _draft = settings;
            _showMasterDetails = false;
            _variedOutsideLayout = null;
            _ordinaryLayoutBeforeVaried = null;
            // Master loads count as customized birth counts, so later template swaps keep the
            // saved values.
            _loadedMasterLayout = settings.Mode == GenerationMode.Master;
            _hasCustomStellarSettings = settings.Master != null;
            _birthCountsCustomized = _loadedMasterLayout;
            // A saved varied-surface Master design stores its varied outside layout as Layout.
            // That layout becomes the varied one, and a fresh new-generation layout with the same
            // version stamp becomes the ordinary layout for leaving Master.
            if (settings.Layout.PlanetaryLayout == null)
            {
                if (settings.Master?.UsesVariedSurface ?? false)
                {
                    _variedOutsideLayout = settings.Layout;
                    _ordinaryLayoutBeforeVaried = P2Profile.CreateNewGeneration();
                    _ordinaryLayoutBeforeVaried.GeneratorVersionStamp =
                        settings.Layout.GeneratorVersionStamp;
                }
            }
            // Typed text and errors from the previous draft would otherwise show through over the
            // loaded values.
            _legacyDesignDetails = null;
            _numberText.Clear();
            _numberErrors.Clear();
            ResetMasterEditor();
            _selectedProfile = selected;
            _profileName = selected ?? "";
            _systemIndex = 0;
            SchedulePreview();
        }

        /// <summary>
        /// Clears any legacy details, redraws, then shows the notice. The order matters only in
        /// that RenderTab leaves the notice alone, unlike SwitchTab.
        /// </summary>
        private void ProfileDone(string notice)
        {
            _legacyDesignDetails = null;
            RenderTab();
            SetNotice(notice);
        }

        /// <summary>
        /// Runs a profile action with any pending confirmation dismissed. Every exception is logged
        /// and turned into a red notice, and legacy refusals also put their details on the Profiles
        /// tab.
        /// </summary>
        private void RunProfileAction(Action action)
        {
            // Confirm captures the action before calling this, so clearing the pending action here
            // does not lose it.
            CancelConfirmation();
            try { action(); }
            catch (Exception error)
            {
                if (error is LegacyDesignException legacy)
                {
                    _legacyDesignDetails = legacy.Details;
                    RenderTab();
                }
                TitanWorldsPlugin.SafeLogWarning("TW_SETUP_PROFILE_FAILED " + error);
                SetNotice(ProfileError(error), true);
            }
        }

        /// <summary>
        /// Maps exceptions to player-facing text. Specific types are tested before
        /// ArgumentException, and an ArgumentNullException from RefuseLegacyDesign therefore gets
        /// the ArgumentException message.
        /// </summary>
        private string ProfileError(Exception error)
        {
            if (error is LegacyDesignException legacy) return legacy.Message;
            // Generation failures reuse the validation translations and add advice to fix the
            // value or use a valid export.
            if (error is TitanWorldsGenerationException generation)
                return FriendlyValidation(generation.Reason) + " " +
                    L("Correct the setting or use a valid Titan Worlds export.",
                        "请修正该设置，或使用有效的 Titan Worlds 导出配置。");
            if (error is UserProfileFormatException format)
            {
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
                    case UserProfileFormatError.InvalidField:
                        return _zh ?
                            "配置字段 " + format.Field + " 缺失或无效。请复制完整导出内容后重试。" :
                            "Configuration field " + format.Field + " is missing or invalid. Copy the complete export and try again.";
                    default:
                        return L("Could not read the configuration. Copy the complete, unedited Titan Worlds JSON export and try again.",
                            "无法读取配置。请复制未经修改的完整 Titan Worlds JSON 导出内容后重试。");
                }
            }
            // A changed revision and a vanished file or folder share one message asking the player
            // to recheck and confirm again.
            if (error is UserProfileChangedException || error is FileNotFoundException ||
                error is DirectoryNotFoundException)
                return L("The profile changed or was removed. Reopen the profile list and confirm the operation again.",
                    "配置已更改或移除。请重新打开配置列表，核对后再确认。");
            if (error is ArgumentException)
                return L("Check the profile name and correct any highlighted settings before trying again.",
                    "请检查配置名称，并修正提示的设置后重试。");
            return L("Profile operation failed. Check file access or choose a different name, then try again.",
                "配置操作失败。请检查文件权限或使用其他名称后重试。");
        }

        /// <summary>
        /// Shows the confirmation strip with the prompt. Only the stored action runs on Confirm,
        /// and RenderStatus then disables Start while the prompt waits.
        /// </summary>
        private void Ask(string prompt, Action action)
        {
            _confirmedAction = action;
            _confirmPrompt.text = prompt;
            _confirm.gameObject.SetActive(true);
            _confirmButton.interactable = true;
            RenderStatus();
        }

        /// <summary>
        /// The action is read before RunProfileAction clears the pending confirmation.
        /// </summary>
        private void Confirm()
        {
            Action action = _confirmedAction;
            if (action != null) RunProfileAction(action);
        }

        /// <summary>
        /// Dismisses the prompt and refreshes the status so Start can become enabled again.
        /// </summary>
        private void CancelConfirmation()
        {
            ClearConfirmation();
            RenderStatus();
        }

        /// <summary>
        /// Clears without touching the status, for callers that redraw anyway.
        /// </summary>
        private void ClearConfirmation()
        {
            _confirmedAction = null;
            _confirm.gameObject.SetActive(false);
        }

        /// <summary>
        /// A null or empty text hides the notice line; error selects the warning colour.
        /// </summary>
        private void SetNotice(string text, bool error = false)
        {
            _notice.text = text ?? "";
            _notice.color = error ? SetupControls.Warning : SetupControls.Accent;
            _notice.gameObject.SetActive(!string.IsNullOrEmpty(text));
        }

        /// <summary>
        /// When an edit ends by cancellation, the frame is recorded so Tick's Escape handling
        /// treats this press as closing the field, not the panel.
        /// </summary>
        private void TrackInputCancellation(InputField input)
        {
            input.onEndEdit.AddListener(_ =>
            {
                if (input.wasCanceled) _inputCancelledFrame = Time.frameCount;
            });
        }

        private void Heading(Transform parent, string text) =>
            _controls.Label(parent, text, 18, SetupControls.Accent);

        private void Paragraph(Transform parent, string text, Color? color = null)
        {
            _controls.Label(parent, text, 17, color ?? SetupControls.Muted);
        }

        /// <summary>
        /// Only Chinese output is translated. The first table fragment contained in the message
        /// selects the whole replacement, and unmatched or null messages pass through unchanged.
        /// </summary>
        private string FriendlyValidation(string message)
        {
            if (!_zh || message == null) return message;
            foreach ((string native, string chinese) in ValidationTranslations)
                if (message.Contains(native)) return chinese;
            return message;
        }

        /// <summary>
        /// Chooses one of two literal strings by the language fixed at construction.
        /// </summary>
        private string L(string english, string chinese) => _zh ? chinese : english;

        private bool ShowsOutsideLayout => ShowsOutsideLayoutFor(_draft);

        /// <summary>
        /// True when the Master editor must show a separate "all other systems" section: the draft
        /// uses a planetary layout, astrophysical rules are on, or the Master design uses a varied
        /// surface. Null drafts, layouts or designs count as false.
        /// </summary>
        internal static bool ShowsOutsideLayoutFor(NewGameSettings draft)
        {
            return draft?.Layout?.PlanetaryLayout != null ||
                draft?.AstrophysicalRules == true || draft?.Master?.UsesVariedSurface == true;
        }

        /// <summary>
        /// With no block reason the normal summary is shown; otherwise the reason, translated when
        /// possible.
        /// </summary>
        private string MasterStartMessage(GalaxyPreview preview)
        {
            string reason = preview.MasterStartBlockReason;
            return string.IsNullOrEmpty(reason) ? Summary(preview) :
                (_zh ? ChineseMasterStartReason(reason) : reason);
        }

        /// <summary>
        /// Matches whole sentences exactly. Any other reason, including one worded slightly
        /// differently, is returned untranslated.
        /// </summary>
        internal static string ChineseMasterStartReason(string reason)
        {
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
        /// <summary>
        /// Wraps names in curly quotation marks for prompts and notices.
        /// </summary>
        private static string Quote(string value) => "“" + value + "”";

        /// <summary>
        /// Deselects only when the current selection lies under root, leaving focus elsewhere in
        /// the game alone.
        /// </summary>
        private static void ClearSelection(Transform root)
        {
            EventSystem events = EventSystem.current;
            GameObject selected = events != null ? events.currentSelectedGameObject : null;
            if (selected != null && selected.transform.IsChildOf(root))
                events.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Deactivating first hides the object immediately, because Object.Destroy only takes
        /// effect at the end of the frame. Null components are ignored.
        /// </summary>
        private static void Destroy(Component component)
        {
            if (component == null) return;
            component.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(component.gameObject);
        }

        /// <summary>
        /// Resets the Master editor's selection indices, all Master-keyed typed text and errors,
        /// and open weight editors whenever the design is replaced or a draft is loaded.
        /// </summary>
        private void ResetMasterEditor()
        {
            _masterHostIndex = 0;
            _masterOrbitIndex = 0;
            _masterNumberText.Clear();
            _masterNumberErrors.Clear();
            _expandedPlanetaryWeights.Clear();
        }

        /// <summary>
        /// Instance wrapper passing the panel's own state to FindActiveInputError.
        /// </summary>
        private string ActiveInputError()
        {
            return FindActiveInputError(_draft, ShowsOutsideLayout,
                _numberErrors, _masterNumberErrors, _zh);
        }

        /// <summary>
        /// Returns the first stored error belonging to a field the current mode actually shows, or
        /// null. Errors left behind in hidden editors neither block the preview nor appear in the
        /// status. Dictionary order decides which error comes first when several are visible.
        /// </summary>
        internal static string FindActiveInputError(NewGameSettings draft,
            bool showsOutsideLayout, Dictionary<Number, string> numberErrors,
            Dictionary<string, string> masterNumberErrors, bool zh)
        {
            bool master = draft?.Mode == GenerationMode.Master;
            bool planetary = draft?.Layout?.PlanetaryLayout != null;
            bool detailedLayout = (draft?.Expanded ?? false) || master;
            // Seed and Stars are always shown. The other ordinary fields are hidden under rogue
            // start, in non-expanded non-Master drafts, and whenever a planetary layout replaces
            // them.
            foreach (KeyValuePair<Number, string> error in numberErrors)
            {
                if (error.Key != Number.Seed && error.Key != Number.Stars &&
                    ((draft?.VirtualAnchor ?? false) || !detailedLayout || planetary))
                    continue;
                // In Master with a separate outside section, the outside values are edited through
                // "outside." keys, so ordinary-field errors are stale there.
                if (master && showsOutsideLayout && error.Key != Number.Seed &&
                    error.Key != Number.Stars) continue;
                // Otherwise, Master still depends on the ordinary layout fields but cannot show
                // them, so the error points the player to Expert.
                if (master && error.Key != Number.Seed && error.Key != Number.Stars)
                    return error.Value + (zh ?
                        " 请在专家模式中修正其余恒星的布局。" :
                        " Fix the outside layout in Expert mode.");
                // Simple only displays these two values, so their errors point to Expert.
                if (draft?.Mode == GenerationMode.Simple &&
                    (error.Key == Number.GasGiants || error.Key == Number.ParentLimit))
                    return error.Value + (zh ?
                        " 请切换到专家模式调整。" : " Edit this in Expert mode.");
                return error.Value;
            }
            // Master keys matter in Master, and in Expert when a planetary layout is shown in a
            // detailed layout.
            if (master || (planetary &&
                draft?.Mode == GenerationMode.Expert &&
                detailedLayout))
            {
                foreach (KeyValuePair<string, string> error in masterNumberErrors)
                {
                    bool outsidePlanetary = error.Key.StartsWith(PlanetaryOutsideKey,
                        StringComparison.Ordinal);
                    bool birthPlanetary = error.Key.StartsWith(PlanetaryBirthKey,
                        StringComparison.Ordinal);
                    // Planetary keys count only with a planetary layout, and birth planetary keys
                    // only in Master. For example, in Expert a "star.1.planetary.moons.exact"
                    // error is skipped while "outside.planetary.moons.exact" is returned.
                    if (outsidePlanetary || birthPlanetary)
                    {
                        if (!planetary || (!outsidePlanetary && !master))
                            continue;
                        return error.Value;
                    }
                    // Other Master keys count only in Master. With a planetary layout, "outside."
                    // and "star.1." count-field errors are skipped because planetary editors
                    // replace those fields, and "outside." errors are skipped whenever the outside
                    // section is hidden.
                    if (master && (!planetary ||
                        (!error.Key.StartsWith(OutsideMasterKeyPrefix, StringComparison.Ordinal) &&
                        !error.Key.StartsWith("star.1.", StringComparison.Ordinal))) &&
                        (showsOutsideLayout ||
                            !error.Key.StartsWith(OutsideMasterKeyPrefix, StringComparison.Ordinal)))
                        return error.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Applies a preset and drops typed text and errors for every field whose value the preset
        /// may have replaced, in both the ordinary and outside Master editors.
        /// </summary>
        internal static void ApplyPresetInputs(NewGameSettings draft,
            GenerationPreset preset, Dictionary<Number, string> numberText,
            Dictionary<Number, string> numberErrors,
            Dictionary<string, string> masterText, Dictionary<string, string> masterErrors)
        {
            GenerationPresets.Apply(draft, preset);
            ClearLayoutNumberInputs(numberText, numberErrors);
            ClearOutsideMasterInputs(masterText, masterErrors);
        }

        /// <summary>
        /// Flips the astrophysical-rules flag, with null treated as off. If that changes whether
        /// the outside section exists, its typed text is cleared so it cannot carry over into the
        /// other editor.
        /// </summary>
        internal static void ToggleAstrophysicalRulesInputs(NewGameSettings draft,
            Dictionary<string, string> masterText, Dictionary<string, string> masterErrors)
        {
            bool oldOutsideLayout = ShowsOutsideLayoutFor(draft);
            draft.AstrophysicalRules = !(draft.AstrophysicalRules ?? false);
            if (oldOutsideLayout != ShowsOutsideLayoutFor(draft))
                ClearOutsideMasterInputs(masterText, masterErrors);
        }

        /// <summary>
        /// Commits a valid ordinary-field value. When ordinary and outside Master fields edit the
        /// same layout object, the outside fields' stale text is cleared so they redisplay the new
        /// value; edits to Seed or Stars never trigger this.
        /// </summary>
        internal static void CommitLayoutNumberEdit(Number number, int parsed, Action<int> set,
            bool sharesOutsideLayout, Dictionary<Number, string> numberErrors,
            Dictionary<string, string> masterText, Dictionary<string, string> masterErrors)
        {
            numberErrors.Remove(number);
            set(parsed);
            // Array.IndexOf restricts the cross-clearing to the four layout fields.
            if (sharesOutsideLayout && Array.IndexOf(LayoutNumbers, number) >= 0)
                ClearOutsideMasterInputs(masterText, masterErrors);
        }

        /// <summary>
        /// Mirror of CommitLayoutNumberEdit for Master fields: a committed "outside." value clears
        /// the ordinary layout fields' text when both edit the same layout.
        /// </summary>
        internal static void CommitMasterNumberEdit(string key, double parsed, Action<double> set,
            bool sharesOutsideLayout, Dictionary<string, string> masterErrors,
            Dictionary<Number, string> numberText, Dictionary<Number, string> numberErrors)
        {
            masterErrors.Remove(key);
            set(parsed);
            if (sharesOutsideLayout && key.StartsWith(OutsideMasterKeyPrefix, StringComparison.Ordinal))
                ClearLayoutNumberInputs(numberText, numberErrors);
        }

        /// <summary>
        /// Forgets typed text and errors for the four layout fields only, keeping Seed and Stars.
        /// </summary>
        internal static void ClearLayoutNumberInputs(Dictionary<Number, string> numberText,
            Dictionary<Number, string> numberErrors)
        {
            foreach (Number number in LayoutNumbers)
            {
                numberText.Remove(number);
                numberErrors.Remove(number);
            }
        }

        /// <summary>
        /// Forgets typed text and errors for every "outside." key.
        /// </summary>
        internal static void ClearOutsideMasterInputs(Dictionary<string, string> masterText,
            Dictionary<string, string> masterErrors)
        {
            RemovePrefixedKeys(masterText, OutsideMasterKeyPrefix);
            RemovePrefixedKeys(masterErrors, OutsideMasterKeyPrefix);
        }

        /// <summary>
        /// Keys are collected first and removed afterwards, because changing a Dictionary while
        /// enumerating it throws. Matching is ordinal and by prefix, so "outside." also removes
        /// "outside.planetary." keys.
        /// </summary>
        private static void RemovePrefixedKeys(Dictionary<string, string> entries, string prefix)
        {
            if (entries.Count == 0) return;
            List<string> remove = new List<string>();
            foreach (string key in entries.Keys)
                if (key.StartsWith(prefix, StringComparison.Ordinal)) remove.Add(key);
            foreach (string key in remove) entries.Remove(key);
        }

        /// <summary>
        /// Builds the Master tab: star-count templates, the multiplicity note, seed and count
        /// fields, and, behind the details toggle, the rules toggle, central stars and hierarchy,
        /// and the starting-system and outside planet editors.
        /// </summary>
        private void RenderMasterSettings(Transform content)
        {
            MasterDesign design = _draft.Master;
            Heading(content, L("Starting system design", "出生星系设计"));
            RectTransform choices = SetupControls.Row(content);
            string[] labels =
            {
                L("Single star", "单星"), L("Central binary", "中心双星"),
                L("Central triple", "中心三星"),
                L("Central quadruple (2+2)", "中心四星（双双星）")
            };
            // Template buttons for one to four central stars; count is copied per iteration for
            // the closure.
            for (int i = 0; i < labels.Length; i++)
            {
                int count = i + 1;
                string label = labels[i];
                Button button = _controls.Button(choices, label, () =>
                {
                    // Clicking the current template does nothing. Replacement is immediate while
                    // nothing is customized and no Master error is pending; otherwise it asks
                    // first, since replacing discards the current design.
                    if (design.Stars.Length == count) return;
                    if (!_hasCustomStellarSettings && _masterNumberErrors.Count == 0)
                    {
                        ReplaceMasterTemplate(count);
                    }
                    else Ask(L("Replace the current starting system with ", "将当前出生星系替换为") + Quote(label) + "?", () =>
                        ReplaceMasterTemplate(count));
                });
                if (design.Stars.Length == count) SetupControls.Emphasize(button);
            }
            // With galaxy multiplicity the birth count also caps other systems; picking 3 reads "3
            // stars in the starting system, 1–3 in other systems".
            if (design.UsesGalaxyMultiplicity)
            {
                int stars = design.Stars.Length;
                Paragraph(content, stars == 1 ? L("Every system has one star.", "全银河均为单星系。") :
                    (_zh ? string.Format("出生系有 {0} 颗恒星，其他星系有 1–{1} 颗。",
                        stars, stars) :
                        string.Format("{0} stars in the starting system, 1–{1} in other systems.",
                            stars, stars)));
            }
            else
            {
                // Older designs without galaxy multiplicity can be converted only when the layout
                // already uses size multipliers.
                Paragraph(content, L("This older design applies only to the starting system.", "这份旧版设计只作用于出生系。"));
                if (_draft.Layout.UsesSizeMultipliers)
                    _controls.Button(content, L("Convert draft for Save as", "转换草稿后另存为"), UpgradeCentralDraft);
            }
            RenderSeedAndStarFields(content, L("Number of systems", "星系数量"));
            // Toggling details redraws and also refreshes the status, whose "Open Detailed
            // settings" hint depends on it.
            _controls.Button(content,
                _showMasterDetails ? L("Hide details", "收起详细设置") :
                    L("Detailed settings", "详细设置"), () =>
            {
                _showMasterDetails = !_showMasterDetails;
                RenderTab();
                RenderStatus();
            });
            if (!_showMasterDetails) return;
            RenderAstrophysicalRules(content);
            bool planetary = _draft.Layout.PlanetaryLayout != null;
            // With an outside section but no planetary layout, a read-only line compares the birth
            // star's rocky size limit with the rest of the galaxy; without either, a plain count
            // summary is shown.
            if (ShowsOutsideLayout && !planetary)
                Paragraph(content, L("Rocky primary maximum · starting system ",
                    "岩质主行星最大尺寸 · 出生系 ") +
                    SizeMultiplierLabel(design.Stars[0].Layout.TerrestrialSizeSteps) +
                    L(" · all other systems ", " · 其余所有星系 ") +
                    SizeMultiplierLabel(_draft.Layout.TerrestrialSizeSteps));
            else if (!planetary) Paragraph(content, L("Stars in starting system",
                "出生星系恒星数") + "  " + design.Stars.Length + "   ·   " +
                L("Outside layout", "其余恒星布局") + "  " +
                _draft.Layout.BodiesPerSystem + L(" bodies per system", " 天体／星系"));
            // Member and hierarchy editors only apply to central designs.
            if (design.IsCentral)
            {
                RenderCentralMembers(content, design);
                RenderMasterOrbits(content, design);
            }
            Heading(content, L("Starting system's planets", "出生星系行星"));
            // The birth star's layout is edited with "star.1." keys, or the birth planetary editor
            // when planetary layouts are used.
            if (planetary)
                RenderPlanetaryLayout(content,
                    design.Stars[0].Layout.PlanetaryLayout, true);
            else RenderMasterLayout(content, "star.1.",
                design.Stars[0].Layout, ShowsOutsideLayout);
            // The outside editor uses the shared "outside." prefix, whose edits interact with the
            // ordinary fields through the commit helpers.
            if (ShowsOutsideLayout)
            {
                Heading(content, L("Planets in all other systems", "其余所有星系的行星"));
                if (planetary) RenderPlanetaryLayout(content,
                    _draft.Layout.PlanetaryLayout, false);
                else RenderMasterLayout(content,
                    OutsideMasterKeyPrefix, _draft.Layout, true);
            }
        }

        /// <summary>
        /// Replaces the Master design with a fresh varied-surface template of count stars, carrying
        /// over the old birth star's layout where possible and adjusting its counts only when the
        /// player never customized them.
        /// </summary>
        private void ReplaceMasterTemplate(int count)
        {
            MasterDesign oldDesign = _draft.Master;
            // The template's own varied-surface flag decides which outside layout the draft uses
            // from now on.
            MasterDesign template = MasterDesign.CreateVariedSurfaceTemplate(count);
            SwitchVariedOutsideLayout(template.UsesVariedSurface);
            P2Profile oldHost = oldDesign?.Stars[0].Layout;
            // Only a multiplier-based old host layout is carried over. It is cloned so later edits
            // to the new design cannot reach the old one.
            if (oldHost != null && oldHost.UsesSizeMultipliers)
            {
                oldHost = oldHost.Clone();
                // Planetary drafts need a birth planetary layout on the host; a missing one is
                // created with the draft's randomization flag.
                if (_draft.Layout.PlanetaryLayout != null)
                {
                    if (oldHost.PlanetaryLayout == null)
                        oldHost.PlanetaryLayout = PlanetaryLayout.CreateBirth(
                            _draft.Layout.PlanetaryLayout.RandomizeAllSizes);
                }
                else if (template.UsesVariedSurface && !oldDesign.UsesVariedSurface &&
                    !_birthCountsCustomized && HasOrdinaryBodyDefaults(oldHost))
                {
                    // Moving from an ordinary to a varied design with untouched default counts
                    // switches the host to varied-surface defaults.
                    MasterDesign.ApplyVariedSurfaceDefaults(oldHost);
                }
                else if (_draft.Layout.PlanetaryLayout == null &&
                    !template.UsesVariedSurface && oldDesign.UsesVariedSurface &&
                    !_birthCountsCustomized && oldHost.BodiesPerSystem == 15 &&
                    oldHost.MoonsPerSystem == 6)
                {
                    // The reverse move resets untouched counts to new-generation defaults, but
                    // only while the host still has the 15 bodies and 6 moons checked above.
                    P2Profile defaults = P2Profile.CreateNewGeneration();
                    oldHost.BodiesPerSystem = defaults.BodiesPerSystem;
                    oldHost.MoonsPerSystem = defaults.MoonsPerSystem;
                }
                template.Stars[0].Layout = oldHost;
            }
            // Every star's layout takes the draft's generator version stamp, so the new design
            // generates under the same version as the rest of the draft.
            foreach (MasterStar star in template.Stars)
                star.Layout.GeneratorVersionStamp = _draft.Layout.GeneratorVersionStamp;
            // Editor indices and typed text refer to the old design's stars and orbits, so they
            // are reset; the profile selection is dropped because the design no longer matches it.
            ResetMasterEditor();
            _hasCustomStellarSettings = false;
            _draft.Master = template;
            _legacyDesignDetails = null;
            _selectedProfile = null;
            _profileName = "";
            _systemIndex = 0;
            SchedulePreview();
            RenderTab();
        }

        /// <summary>
        /// True when the body and moon counts equal those of a fresh new-generation layout, which
        /// is how "never edited" is recognized.
        /// </summary>
        private static bool HasOrdinaryBodyDefaults(P2Profile layout)
        {
            P2Profile defaults = P2Profile.CreateNewGeneration();
            return layout.BodiesPerSystem == defaults.BodiesPerSystem &&
                layout.MoonsPerSystem == defaults.MoonsPerSystem;
        }

        /// <summary>
        /// Swaps _draft.Layout between the ordinary layout and a varied-surface copy. Planetary
        /// layouts never swap. Repeated calls with the same flag do nothing, because the saved
        /// ordinary layout doubles as the "currently swapped" marker.
        /// </summary>
        private void SwitchVariedOutsideLayout(bool active)
        {
            if (_draft.Layout.PlanetaryLayout != null) return;
            // The first activation stores the ordinary layout and makes the varied copy. Later
            // activations reuse the same copy, keeping its edits.
            if (active && _ordinaryLayoutBeforeVaried == null)
            {
                _ordinaryLayoutBeforeVaried = _draft.Layout;
                if (_variedOutsideLayout == null)
                {
                    _variedOutsideLayout = _draft.Layout.Clone();
                    // Varied defaults are applied to the copy only when the draft was not loaded
                    // from Master, the player typed no body or moon count, and the counts are
                    // still defaults.
                    if (!_loadedMasterLayout && !_numberText.ContainsKey(Number.Bodies) &&
                        !_numberText.ContainsKey(Number.Moons) &&
                        HasOrdinaryBodyDefaults(_variedOutsideLayout))
                        MasterDesign.ApplyVariedSurfaceDefaults(_variedOutsideLayout);
                }
                _draft.Layout = _variedOutsideLayout;
            }
            else if (!active && _ordinaryLayoutBeforeVaried != null)
            {
                // Deactivation restores the ordinary layout. The varied copy stays in
                // _variedOutsideLayout for next time.
                _draft.Layout = _ordinaryLayoutBeforeVaried;
                _ordinaryLayoutBeforeVaried = null;
            }
        }

        /// <summary>
        /// Converts an older central design to galaxy multiplicity. Auto-fitted orbits apply only
        /// to central designs, and the profile selection is cleared so Save changes cannot
        /// overwrite the old profile with the converted one.
        /// </summary>
        private void UpgradeCentralDraft()
        {
            _draft.Master.UsesGalaxyMultiplicity = true;
            _draft.Master.AutoFitCentralOrbits = _draft.Master.IsCentral;
            _selectedProfile = null;
            _profileName = "";
            SchedulePreview();
            RenderTab();
            SetNotice(L("The converted draft is ready. Use Save as to create a separate configuration.", "草稿已转换。使用另存为即可创建独立配置。"));
        }

        /// <summary>
        /// Hierarchy editor: spacing mode, node selection buttons, then separation, period,
        /// inclination and phase fields for the selected orbit, keyed "orbit.&lt;id&gt;.".
        /// </summary>
        private void RenderMasterOrbits(Transform content, MasterDesign design)
        {
            Heading(content, L("Stellar hierarchy", "恒星层级"));
            // Only galaxy-multiplicity designs choose between fitted minimum spacing and the exact
            // typed separation.
            if (design.UsesGalaxyMultiplicity)
            {
                RectTransform spacingMode = SetupControls.Row(content);
                MasterChoice(spacingMode, L("Fit minimum spacing", "自动调整最小间距"),
                    design.AutoFitCentralOrbits, () => design.AutoFitCentralOrbits = true, 175f);
                MasterChoice(spacingMode, L("Use exact spacing", "使用指定间距"),
                    !design.AutoFitCentralOrbits, () => design.AutoFitCentralOrbits = false, 175f);
            }
            RectTransform row = SetupControls.Row(content);
            for (int i = 0; i < design.Orbits.Length; i++)
            {
                int index = i;
                MasterOrbit node = design.Orbits[index];
                Button button = _controls.Button(row, NodeName(node.Id), () =>
                {
                    _masterOrbitIndex = index;
                    RedrawMasterSettings();
                });
                SetupControls.Choice(button, index == _masterOrbitIndex);
            }
            // _masterOrbitIndex is reset to 0 with each new design, keeping it within
            // design.Orbits.
            MasterOrbit orbit = design.Orbits[_masterOrbitIndex];
            string key = "orbit." + orbit.Id + ".";
            Paragraph(content, NodeName(orbit.Id) + "  →  " +
                NodeName(orbit.LeftId) + " + " + NodeName(orbit.RightId));
            // Separation accepts 0.02–16 AU with galaxy multiplicity and 0.02–0.30 AU for older
            // designs.
            MasterNumberField(content, key + "separation", OrbitField(orbit,
                L("Separation (AU)", "间距（AU）")), 0.02,
                design.UsesGalaxyMultiplicity ? 16.0 : 0.30, orbit.SeparationAu,
                value => orbit.SeparationAu = value);
            MasterNumberField(content, key + "period", OrbitField(orbit,
                L("Orbital period multiplier", "公转周期倍率")), 1, 8,
                orbit.PeriodMultiplier, value => orbit.PeriodMultiplier = value);
            MasterNumberField(content, key + "inclination", OrbitField(orbit,
                L("Inclination (°)", "倾角（°）")), -90, 90, orbit.InclinationDegrees,
                value => orbit.InclinationDegrees = value);
            // Phase uses an exclusive upper bound, so the field reads "0 ≤ x < 360" and rejects
            // 360.
            MasterNumberField(content, key + "phase", OrbitField(orbit,
                L("Phase (°)", "相位（°）")), 0, 360, orbit.PhaseDegrees,
                value => orbit.PhaseDegrees = value, false, true);
        }

        /// <summary>
        /// Member editor: one button per central star, then spectrum and stellar-type choices for
        /// the selected non-birth star. Galaxy-multiplicity designs offer extra spectra and types.
        /// </summary>
        private void RenderCentralMembers(Transform content, MasterDesign design)
        {
            Heading(content, L("Central stars", "中心恒星"));
            RectTransform row = SetupControls.Row(content);
            for (int i = 0; i < design.Stars.Length; i++)
            {
                int index = i;
                MasterStar star = design.Stars[index];
                string label = NodeName(star.Id) +
                    (star.Id == 1 ? L(" · Birth star", " · 出生星") : "");
                Button button = _controls.Button(row,
                    label, () =>
                {
                    _masterHostIndex = index;
                    RedrawMasterSettings();
                });
                SetupControls.Choice(button, index == _masterHostIndex);
            }
            MasterStar host = design.Stars[_masterHostIndex];
            // Star A (Id 1) keeps the native birth star and cannot be edited.
            if (host.Id == 1)
            {
                Paragraph(content, L("A keeps the native birth star's type and appearance.", "A 保留原版出生星的星型和外观。"));
                return;
            }
            RectTransform spectra = SetupControls.Row(content);
            // Choosing a spectrum also sets the type to Vanilla, so a spectrum button counts as
            // selected only for a main-sequence star with that spectrum.
            foreach (MasterSpectrum spectrum in BaseSpectra)
            {
                string label = spectrum == MasterSpectrum.Vanilla
                    ? L("Random main sequence", "随机主序") : spectrum.ToString();
                MasterChoice(spectra, label,
                    host.StellarType == MasterStellarType.Vanilla && host.Spectrum == spectrum,
                    () =>
                    {
                        host.StellarType = MasterStellarType.Vanilla;
                        host.Spectrum = spectrum;
                    }, spectrum == MasterSpectrum.Vanilla ? 137f : 48f);
            }
            if (design.UsesGalaxyMultiplicity)
            {
                foreach (MasterSpectrum spectrum in GalacticSpectra)
                    MasterChoice(spectra, spectrum.ToString(),
                        host.StellarType == MasterStellarType.Vanilla && host.Spectrum == spectrum,
                        () =>
                        {
                            host.StellarType = MasterStellarType.Vanilla;
                            host.Spectrum = spectrum;
                        }, 48f);
            }
            RectTransform remnants = SetupControls.Row(content);
            MemberTypeChoice(remnants, host, MasterStellarType.WhiteDwarf,
                L("White dwarf", "白矮星"));
            if (design.UsesGalaxyMultiplicity)
            {
                MemberTypeChoice(remnants, host, MasterStellarType.BlueGiant,
                    L("Blue giant", "蓝巨星"));
                MemberTypeChoice(remnants, host, MasterStellarType.RedGiant,
                    L("Red giant", "红巨星"));
                MemberTypeChoice(remnants, host, MasterStellarType.NeutronStar,
                    L("Neutron star", "中子星"));
                MemberTypeChoice(remnants, host, MasterStellarType.BlackHole,
                    L("Black hole", "黑洞"));
            }
        }

        /// <summary>
        /// A stellar-type button that also resets the spectrum to Vanilla, since remnant and giant
        /// types are chosen without one.
        /// </summary>
        private void MemberTypeChoice(Transform row, MasterStar star,
            MasterStellarType type, string label)
        {
            MasterChoice(row, label, star.StellarType == type, () =>
            {
                star.StellarType = type;
                star.Spectrum = MasterSpectrum.Vanilla;
            }, 106f);
        }

        /// <summary>
        /// Spectra offered for every design; the Vanilla entry is labelled "Random main sequence".
        /// </summary>
        private static readonly MasterSpectrum[] BaseSpectra =
        {
            MasterSpectrum.Vanilla, MasterSpectrum.M, MasterSpectrum.K,
            MasterSpectrum.G, MasterSpectrum.F
        };
        /// <summary>
        /// Extra spectra offered only with galaxy multiplicity.
        /// </summary>
        private static readonly MasterSpectrum[] GalacticSpectra =
        {
            MasterSpectrum.A, MasterSpectrum.B, MasterSpectrum.O
        };

        /// <summary>
        /// Count and size fields for one P2Profile under a key prefix, so "star.1." yields keys
        /// such as "star.1.bodies". All four are whole-number Master fields: 10–18 bodies, 1–16
        /// moons, 1–3 per parent and 1–2 giants.
        /// </summary>
        private void RenderMasterLayout(Transform content, string key, P2Profile layout,
            bool varied)
        {
            MasterNumberField(content, key + "bodies", L("Total bodies", "总天体数"), 10, 18,
                layout.BodiesPerSystem, value =>
            {
                layout.BodiesPerSystem = (int)value;
                // Only birth-star count edits mark counts as customized for ReplaceMasterTemplate.
                if (key == "star.1.") _birthCountsCustomized = true;
            }, true);
            MasterNumberField(content, key + "moons", L("Moons", "卫星数"), 1, 16,
                layout.MoonsPerSystem, value =>
            {
                layout.MoonsPerSystem = (int)value;
                if (key == "star.1.") _birthCountsCustomized = true;
            }, true);
            MasterNumberField(content, key + "parentLimit", L("Moons per parent limit", "单个父体卫星上限"), 1, 3,
                layout.MaxMoonsPerParent, value => layout.MaxMoonsPerParent = (int)value, true);
            MasterNumberField(content, key + "gas", L("Gas / ice giants", "气态／冰巨星数"), 1, 2,
                layout.GasGiantsPerSystem, value => layout.GasGiantsPerSystem = (int)value, true);
            RenderLayoutSizeChoices(content, layout,
                RedrawMasterSettings, varied);
        }

        /// <summary>
        /// A toggle-style button for stellar choices. The selected state is captured when drawn and
        /// clicking it again does nothing; any real change marks stellar settings as customized and
        /// redraws without losing the scroll position.
        /// </summary>
        private void MasterChoice(Transform row, string label, bool selected, Action edit,
            float width)
        {
            Button button = _controls.Button(row, label, () =>
            {
                if (selected) return;
                _hasCustomStellarSettings = true;
                edit();
                SchedulePreview();
                RedrawMasterSettings();
            }, width);
            SetupControls.Choice(button, selected);
        }

        /// <summary>
        /// Decimal field keyed by string and backed by _masterNumberText. It supports whole-number
        /// checks and an exclusive upper bound, and commits through CommitMasterNumberEdit.
        /// </summary>
        private void MasterNumberField(Transform content, string key, string label, double min,
            double max, double value, Action<double> set, bool whole = false,
            bool upperExclusive = false)
        {
            // The range text is shown in the label and placeholder, for example "1–8" or "0 ≤ x <
            // 360".
            string range = upperExclusive
                ? Format(min) + " ≤ x < " + Format(max) : Format(min) + "–" + Format(max);
            string shown = _masterNumberText.TryGetValue(key, out string original)
                ? original : Format(value);
            BuildNumberRow(content, label, range, shown, 20, 138f, text =>
            {
                _masterNumberText[key] = text;
                // Only a decimal point and a leading sign are allowed, so "-30" and "0.5" parse
                // while "1e3", "1,5" or spaces fail. When whole is set, a value such as 12.5 fails
                // the truncation check.
                if (double.TryParse(text, NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out double parsed) &&
                    parsed >= min && (upperExclusive ? parsed < max : parsed <= max) &&
                    (!whole || parsed == Math.Truncate(parsed)))
                {
                    // Orbit edits mark stellar settings as customized only when the value differs
                    // from the one shown at render time.
                    if (parsed != value && key.StartsWith("orbit.", StringComparison.Ordinal)) _hasCustomStellarSettings = true;
                    // The same varied-swap test as in NumberField decides whether the two editors
                    // share one layout.
                    CommitMasterNumberEdit(key, parsed, set,
                        _ordinaryLayoutBeforeVaried == null,
                        _masterNumberErrors, _numberText, _numberErrors);
                }
                else
                {
                    // Errors name the field and its range, matching the label text.
                    string type = whole ? L(" requires a whole number in ", " 请输入范围内的整数 ") :
                        L(" requires a value in ", " 请输入范围内的数值 ");
                    _masterNumberErrors[key] = label + type + range + ".";
                }
                SchedulePreview();
            });
        }

        /// <summary>
        /// Redraws the current tab but restores the scroll position, so choice buttons deep in the
        /// Master or planetary editors do not jump back to the top.
        /// </summary>
        private void RedrawMasterSettings()
        {
            float position = _scroll.verticalNormalizedPosition;
            RenderTab();
            // Forces the rebuilt layout to compute its new content height before the saved
            // normalized position is applied against it.
            Canvas.ForceUpdateCanvases();
            _scroll.verticalNormalizedPosition = position;
        }

        private string OrbitField(MasterOrbit orbit, string text)
        {
            return NodeName(orbit.Id) + " · " + text;
        }

        /// <summary>
        /// IDs above 4 are orbit groups. IDs 1–4 become letters, so 2 is "Star B" and 5 is "Group
        /// 5".
        /// </summary>
        private string NodeName(int id)
        {
            if (id > 4) return L("Group ", "轨道组 ") + id;
            return L("Star ", "恒星 ") + (char)('A' + id - 1);
        }

        /// <summary>
        /// Invariant, with up to twelve decimals and no trailing zeros, so typed values round-trip
        /// in the fields.
        /// </summary>
        private static string Format(double value) => value.ToString("0.############", CultureInfo.InvariantCulture);

        private string CentralMemberType(CentralStarMember member)
        {
            return StellarLabel(member.Type, member.Spectr);
        }

        /// <summary>
        /// Player-facing star description. Giants get a colour word derived from the spectrum, and
        /// any type not listed falls back to "main sequence".
        /// </summary>
        private string StellarLabel(EStarType type, ESpectrType spectrum)
        {
            switch (type)
            {
                case EStarType.GiantStar:
                    string luminosity = spectrum == ESpectrType.M || spectrum == ESpectrType.K ?
                        L("red giant", "红巨星") :
                        (spectrum == ESpectrType.G || spectrum == ESpectrType.F) ?
                            L("yellow giant", "黄巨星") :
                            spectrum == ESpectrType.A ? L("white giant", "白巨星") :
                            (spectrum == ESpectrType.B || spectrum == ESpectrType.O) ?
                                L("blue giant", "蓝巨星") : L("giant", "巨星");
                    return _zh ? spectrum + " 型" + luminosity :
                        spectrum + " " + luminosity;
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
        /// One-line summary of the resolved central stars, such as the count followed by each
        /// member's label.
        /// </summary>
        private string CentralSummary(CentralMultiStarContract central)
        {
            string types = string.Join(L(", ", "、"),
                Array.ConvertAll(central.Members, CentralMemberType));
            return _zh
                ? string.Format("出生星系：中心 {0} 星（{1}）", central.Members.Length, types)
                : string.Format("Starting system: central {0} stars ({1})", central.Members.Length, types);
        }

        /// <summary>
        /// Starting-system preview for Master results. A missing central contract means a single
        /// star.
        /// </summary>
        private void RenderMasterPreview(Transform content, GalaxyPreview result)
        {
            CentralMultiStarContract central = result.Central;
            if (central == null)
            {
                Heading(content, L("Starting system · Single star", "出生星系 · 单星"));
                return;
            }
            Heading(content, CentralSummary(central));
            Paragraph(content, _zh ? string.Format("{0} 个天体绕公共重心运行", result.Systems[0].Bodies.Count)
                : string.Format("{0} bodies orbit the common center", result.Systems[0].Bodies.Count));
            RenderResolvedHierarchy(content, central);
        }

        /// <summary>
        /// One line per resolved orbit with separation, period rounded to 0.01 s, inclination and
        /// phase, followed by the orbit chart.
        /// </summary>
        private void RenderResolvedHierarchy(Transform content, CentralMultiStarContract central)
        {
            foreach (MasterOrbit orbit in central.Orbits)
                Paragraph(content, NodeName(orbit.Id) + "  →  " +
                    NodeName(orbit.LeftId) + " + " + NodeName(orbit.RightId) + "   ·   " +
                    Format(orbit.SeparationAu) + " AU   ·   " +
                    Format(Math.Round(orbit.PeriodSeconds, 2)) + " s   ·   " +
                    L("Inclination", "倾角") + " " + Format(orbit.InclinationDegrees) + "°" +
                    "   ·   " + L("Phase", "相位") + " " +
                    Format(orbit.PhaseDegrees) + "°");
            RenderOrbitChart(content, central);
        }

        /// <summary>
        /// Draws each central member's path on an X–Z chart sampled from the contract, plus a
        /// legend and the critical, innermost-planet and Dyson radii.
        /// </summary>
        private void RenderOrbitChart(Transform content, CentralMultiStarContract central)
        {
            Paragraph(content, L("X–Z projection on a common AU scale. The cross marks the barycenter; bright dots mark the starting phase.", "X–Z 平面按同一 AU 尺度绘制。十字为重心，亮点为开局相位。"));
            RectTransform panel = SetupControls.Node(content, "Stellar orbital layout");
            SetupControls.Size(panel, 235f);
            Graphic background = SetupControls.Background(panel, ChartBackground);
            background.raycastTarget = false;
            RectTransform plot = SetupControls.Node(panel, "Orbit trajectories");
            SetupControls.Fill(plot, 14f, 10f, 14f, 10f);
            OrbitChart chart = plot.gameObject.AddComponent<OrbitChart>();
            chart.raycastTarget = false;

            // The sampled span is the longest period, capped at eight times the shortest. With
            // periods of 10 and 200 it samples 80, showing the inner pair's loops without a very
            // long trace.
            double shortest = double.PositiveInfinity;
            double longest = 0.0;
            foreach (MasterOrbit orbit in central.Orbits)
            {
                shortest = Math.Min(shortest, orbit.PeriodSeconds);
                longest = Math.Max(longest, orbit.PeriodSeconds);
            }
            double durationSeconds = Math.Min(longest, 8.0 * shortest);
            int memberCount = central.Members.Length;
            // 257 points per member cover both ends of the span inclusive.
            Vector2[][] traces = new Vector2[memberCount][];
            for (int member = 0; member < memberCount; member++) traces[member] = new Vector2[257];
            MasterVector[] positions = new MasterVector[memberCount];
            for (int sample = 0; sample <= 256; sample++)
            {
                // WritePositions receives sample × span × 60 / 256, rounded to a whole number.
                // With a span of 80 each step adds 18.75, and the last sample passes 4800.
                long secondsAfterStart = (long)Math.Round(sample * durationSeconds * 60.0 / 256.0);
                central.WritePositions(secondsAfterStart, positions);
                for (int member = 0; member < memberCount; member++)
                    traces[member][sample] = new Vector2(
                        (float)positions[member].X, (float)positions[member].Z);
            }
            // The guide radii are passed as floats for the chart to draw as reference circles.
            chart.SetPoints(traces, (float)central.CriticalRadiusAu,
                (float)central.InnermostOrbitAu, (float)central.MinimumDysonAu,
                (float)central.MaximumDysonAu);

            RectTransform legend = SetupControls.Row(content);
            // Legend colours come from the same per-index palette as the traces.
            for (int member = 0; member < central.Members.Length; member++)
                _controls.Label(legend, ((char)('A' + member)) + " · " +
                    CentralMemberType(central.Members[member]), 15,
                    OrbitChart.ColorFor(member));
            RectTransform guides = SetupControls.Row(content);
            _controls.Label(guides, L("Critical orbit ", "临界轨道 ") +
                Au(central.CriticalRadiusAu), 15, OrbitChart.CriticalColor);
            _controls.Label(guides, L("Innermost planet ", "最内行星轨道 ") +
                Au(central.InnermostOrbitAu), 15, OrbitChart.PlanetColor);
            Paragraph(content, L("Legal Dyson radius ", "戴森合法半径 ") +
                Au(central.MinimumDysonAu) + "–" + Au(central.MaximumDysonAu),
                OrbitChart.DysonColor);
        }
        /// <summary>
        /// Rounds to four decimals and appends the unit.
        /// </summary>
        private static string Au(double value)
        {
            return Format(Math.Round(value, 4)) + " AU";
        }

        /// <summary>
        /// Planetary layout editor for the birth system (exact counts only) or the other systems
        /// (fixed or weighted), followed by size and moon-placement controls. Keys take the birth
        /// or outside planetary prefix.
        /// </summary>
        private void RenderPlanetaryLayout(Transform content, PlanetaryLayout layout, bool birth)
        {
            string prefix = birth ? PlanetaryBirthKey : PlanetaryOutsideKey;
            if (birth)
                Paragraph(content, L("The 1× birth moon occupies one slot on the giant in orbit 2 and counts toward the moon total.", "1× 出生卫星占用第 2 轨道巨星的一个位置，并计入卫星总数。"));
            else
                Paragraph(content, L("Each system draws a feasible combination with up to 32 bodies.", "每个星系抽取一组可行数量，最多 32 个天体。"));
            // The birth system needs at least 2 primaries, 1 giant and 1 moon. Elsewhere the
            // minimums are 1 primary, 0 giants and 0 moons, with at most 16 primaries or giants
            // and 31 moons.
            RenderCountChoice(content, prefix + "primaries.",
                L("Primary planets (includes giants)", "主行星数（含巨星）"), layout.Primaries,
                birth ? 2 : 1, 16, birth);
            RenderCountChoice(content, prefix + "giants.",
                L("Gas / ice giants", "气态／冰巨星数"),
                layout.Giants, birth ? 1 : 0, 16, birth);
            RenderCountChoice(content, prefix + "moons.", L("Moons", "卫星数"), layout.Moons,
                birth ? 1 : 0, 31, birth);
            RenderPlanetarySize(content, prefix + "rockySize.",
                layout.RandomizeAllSizes ? L("Rocky planet and moon sizes", "岩质行星与卫星尺寸") :
                    L("Rocky primary size", "岩质主行星尺寸"),
                layout.RockySizes,
                PlanetSizeCategory.Rocky, birth, layout.RandomizeAllSizes);
            RenderPlanetarySize(content, prefix + "giantSize.",
                L("Gas / ice giant size", "气态／冰巨星尺寸"), layout.GiantSizes,
                PlanetSizeCategory.GasGiant, birth, layout.RandomizeAllSizes);
            Heading(content, L("Moon placement", "卫星分配"));
            Paragraph(content, L("Parent weights are relative. Capacity sets the maximum moons on one parent.", "父体权重控制相对分配频率。上限是单颗父体可容纳的卫星数。"));
            RenderMoonParent(content, prefix + "rockyMoon.", L("Rocky parent", "岩质父体"), layout.RockyMoons);
            // The birth system's giant must hold at least one moon, the birth moon, so its
            // capacity minimum is 1.
            RenderMoonParent(content, prefix + "giantMoon.", L("Giant parent", "巨星父体"), layout.GiantMoons, birth ? 1 : 0);
        }

        /// <summary>
        /// Editor for one WeightedCount. It shows either a single exact count or minimum and
        /// maximum fields with an optional weight list. Each count gets its own column, named by
        /// key, so weight rows can be rebuilt inside it.
        /// </summary>
        private void RenderCountChoice(Transform content, string key, string title,
            WeightedCount counts, int minimum, int maximum, bool exactOnly)
        {
            content = SetupControls.Column(content, key);
            Heading(content, title);
            // Equal bounds mean a fixed count.
            bool exact = counts.Minimum == counts.Maximum;
            // When exactOnly is set the mode switch is hidden and only the exact field appears.
            if (!exactOnly) RenderPlanetaryChoice(content, key, exact,
                L("Fixed count", "固定数量"), L("Weighted range", "加权范围"), makeExact =>
                    SetCountMode(counts, makeExact, minimum, maximum));
            if (exact || exactOnly)
            {
                PlanetaryNumber(content, key + "exact", L("Count", "数量"), minimum, maximum,
                    counts.Minimum, value =>
                {
                    SetExact(counts, value);
                    return true;
                });
                return;
            }

            // The weights column is created before the bounds rows so the bounds handlers can
            // refill it. It is moved to the end later.
            RectTransform weights = _expandedPlanetaryWeights.Contains(key) ?
                SetupControls.Column(content, "Weights") : null;
            string rangeError = L("Enter a range where the minimum is below the maximum and at least one weight is positive.", "范围下限须小于上限，且至少有一个正权重。");
            // Builds one bound field. Keystrokes only validate and show a pending message; the
            // bounds are applied when editing ends.
            void BoundsChanged(string editedLabel, int lower, int upper,
                int current, bool editingMinimum)
            {
                string bounds = key + (editingMinimum ? "minimum" : "maximum");
                string range = lower + "–" + upper;
                // Typed text under "<key>minimum" or "<key>maximum" overrides the stored bound.
                string shown = _masterNumberText.TryGetValue(bounds, out string original) ?
                    original : current.ToString(CultureInfo.InvariantCulture);
                void Edit(string text, bool commit)
                {
                    // After a committed change with the weights open, stale weight text is dropped
                    // and the weight rows are rebuilt for the new range without redrawing the
                    // whole tab.
                    if (ApplyPlanetaryBoundsEdit(key, editingMinimum, text, commit, minimum,
                        maximum, counts, _masterNumberText, _masterNumberErrors,
                        editedLabel, rangeError, _zh, out bool changed) && changed &&
                        weights != null)
                    {
                        ClearPlanetaryInputs(key + "weight.");
                        foreach (Transform child in weights) Destroy(child);
                        RenderCountWeights(weights, key, counts, counts.Minimum,
                            counts.Maximum, value => value.ToString(CultureInfo.InvariantCulture), 1);
                    }
                    SchedulePreview();
                }
                // Keystrokes never commit; a separate end-edit listener calls Edit with commit
                // set.
                RectTransform row = BuildNumberRow(content, editedLabel,
                    range, shown, 12, 122f, text => Edit(text, false));
                row.GetComponentInChildren<InputField>().onEndEdit.AddListener(
                    text => Edit(text, true));
            }
            // The minimum field allows up to maximum − 1 and the maximum field starts at minimum +
            // 1, so a valid range always has min < max. For primaries 1–16, these become 1–15 and
            // 2–16.
            BoundsChanged(L("Minimum", "下限"), minimum, maximum - 1, counts.Minimum, true);
            BoundsChanged(L("Maximum", "上限"), minimum + 1, maximum, counts.Maximum, false);
            RenderWeightToggle(content, key);
            if (weights != null)
            {
                // Placed after the toggle button so the weights appear below it.
                weights.SetAsLastSibling();
                RenderCountWeights(weights, key, counts, counts.Minimum, counts.Maximum,
                    value => value.ToString(CultureInfo.InvariantCulture), 1);
            }
        }

        /// <summary>
        /// Size editor. With randomOnly, sizes are always weighted over half steps 2–10 and need at
        /// least two enabled. With exactOnly (the birth system) there is a single choice. Otherwise
        /// the player switches between a fixed multiplier and a weighted set.
        /// </summary>
        private void RenderPlanetarySize(Transform content, string key, string title,
            WeightedCount sizes, PlanetSizeCategory category, bool exactOnly, bool randomOnly)
        {
            content = SetupControls.Column(content, key);
            if (randomOnly)
            {
                Heading(content, title);
                RenderWeightToggle(content, key);
                if (_expandedPlanetaryWeights.Contains(key))
                    RenderCountWeights(content, key, sizes, 2, 10, SizeMultiplierLabel, 2);
                else Paragraph(content, SizeDescription(sizes));
            }
            else if (exactOnly)
            {
                RenderSizeChoices(content, title, sizes.Minimum, category,
                    value => SetExact(sizes, value), RedrawMasterSettings);
            }
            else
            {
                bool exact = sizes.Minimum == sizes.Maximum;
                Heading(content, title);
                RenderPlanetaryChoice(content, key, exact,
                    L("Fixed multiplier", "固定倍率"), L("Weighted multipliers", "加权倍率"),
                    makeExact =>
                {
                    // Fixing picks the first size that currently has weight.
                    if (makeExact)
                    {
                        SetExact(sizes, FirstEnabled(sizes));
                    }
                    else
                    {
                        // Going weighted from a fixed size gives that size weight 3 and one
                        // neighbour weight 1 over the full 2–10 range. Fixed 4 yields weights 3
                        // for 4 and 1 for 5; fixed 10 uses 9 as the neighbour.
                        int current = sizes.Minimum;
                        // Nine slots cover half steps 2 through 10; index = step − 2.
                        int[] weights = new int[9];
                        weights[current - 2] = 3;
                        int neighbour = current < 10 ? current + 1 : current - 1;
                        weights[neighbour - 2] = 1;
                        sizes.Minimum = 2;
                        sizes.Maximum = 10;
                        sizes.Weights = weights;
                    }
                });
                if (exact)
                    RenderSizeChoices(content,
                        L("Selected size", "所选尺寸"), sizes.Minimum, category,
                        value => SetExact(sizes, value), RedrawMasterSettings);
                else
                {
                    RenderWeightToggle(content, key);
                    if (_expandedPlanetaryWeights.Contains(key))
                        RenderCountWeights(content, key, sizes, 2, 10, SizeMultiplierLabel);
                    else Paragraph(content, SizeDescription(sizes));
                }
            }
        }

        /// <summary>
        /// Opens or closes a key's weight editor. Any typed weight text for the key is dropped
        /// either way, so reopening shows the stored weights.
        /// </summary>
        private void RenderWeightToggle(Transform content, string key)
        {
            bool expanded = _expandedPlanetaryWeights.Contains(key);
            _controls.Button(content, expanded ? L("Hide weights", "收起权重") :
                L("Edit relative weights", "编辑相对权重"), () =>
            {
                // Remove returns false when the key was absent, and in that case the key is added.
                if (!_expandedPlanetaryWeights.Remove(key))
                    _expandedPlanetaryWeights.Add(key);
                ClearPlanetaryInputs(key + "weight.");
                SchedulePreview();
                RedrawMasterSettings();
            });
        }

        /// <summary>
        /// One 0–1000 weight field per value from minimum to maximum. Each edit rebuilds the whole
        /// weight array through ApplyPlanetaryWeightEdit, which enforces minimumEnabled positive
        /// weights.
        /// </summary>
        private void RenderCountWeights(Transform content, string key, WeightedCount counts,
            int minimum, int maximum, Func<int, string> label, int minimumEnabled = 1)
        {
            Paragraph(content, L("Higher weights make a value more likely. Zero excludes it.", "权重越高越常见，0 表示不抽取该值。"));
            // The error text follows the rule being enforced: two sizes, or one positive weight.
            string zeroWeightError = minimumEnabled == 2 ?
                L("Enable at least two sizes.", "至少启用两档尺寸。") :
                L("Keep at least one positive weight.",
                    "至少保留一个正权重。");
            string range = "0–" + 1000;
            for (int choice = minimum; choice <= maximum; choice++)
            {
                int edited = choice;
                string itemKey = key + "weight." + edited;
                string itemLabel = label(edited);
                // Typed weight text is keyed "<key>weight.<value>".
                string shown = _masterNumberText.TryGetValue(itemKey, out string original) ? original :
                    counts.Weight(edited).ToString(CultureInfo.InvariantCulture);
                BuildNumberRow(content, itemLabel, range, shown, 12, 122f, text =>
                {
                    // The preview is rescheduled even on a rejected edit, so the status shows the
                    // new error.
                    ApplyPlanetaryWeightEdit(key, minimum, maximum, edited, text, counts,
                        _masterNumberText, _masterNumberErrors,
                        itemLabel, zeroWeightError, _zh, minimumEnabled);
                    SchedulePreview();
                });
            }
        }

        /// <summary>
        /// Fixed/range switch for a planetary count or size. Either choice runs the change and
        /// clears every typed input under the key, since bounds and weight fields change meaning
        /// between the two modes.
        /// </summary>
        private void RenderPlanetaryChoice(Transform content, string key, bool exact,
            string exactLabel, string rangeLabel, Action<bool> change)
        {
            RectTransform row = SetupControls.Row(content);
            SetupControls.Choice(_controls.Button(row, exactLabel, () =>
            {
                change(true);
                ClearPlanetaryInputs(key);
                SchedulePreview();
                RedrawMasterSettings();
            }), exact);
            SetupControls.Choice(_controls.Button(row, rangeLabel, () =>
            {
                change(false);
                ClearPlanetaryInputs(key);
                SchedulePreview();
                RedrawMasterSettings();
            }), !exact);
        }

        /// <summary>
        /// Capacity (0–8, or from minimum) and relative weight (0–1000) fields for one moon-parent
        /// kind.
        /// </summary>
        private void RenderMoonParent(Transform content, string key, string parent,
            MoonPreference preference, int minimum = 0)
        {
            content = SetupControls.Column(content, key);
            PlanetaryNumber(content, key + "capacity", parent + L(" capacity", "卫星上限"), minimum, 8,
                preference.Capacity, value =>
            {
                preference.Capacity = value;
                return true;
            });
            PlanetaryNumber(content, key + "affinity", parent + L(" weight", "权重"), 0, 1000,
                preference.Affinity, value =>
            {
                preference.Affinity = value;
                return true;
            });
        }

        /// <summary>
        /// Integer field for planetary values. A false return from change records domainError;
        /// range and parse failures record a syntax message.
        /// </summary>
        private void PlanetaryNumber(Transform content, string key, string label,
            int min, int max, int value, Func<int, bool> change, string domainError = null)
        {
            string range = min + "–" + max;
            string shown = _masterNumberText.TryGetValue(key, out string original) ? original :
                value.ToString(CultureInfo.InvariantCulture);
            BuildNumberRow(content, label, range, shown, 12, 122f, text =>
            {
                _masterNumberText[key] = text;
                // Same strict parsing as NumberField: no sign, spaces or decimals.
                if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) ||
                    parsed < min || parsed > max)
                    _masterNumberErrors[key] = SyntaxError(label, min, max, _zh);
                else if (!change(parsed)) _masterNumberErrors[key] = domainError;
                else _masterNumberErrors.Remove(key);
                SchedulePreview();
            });
        }

        /// <summary>
        /// Shared "whole number from min to max" message used by planetary fields and bounds edits.
        /// </summary>
        private static string SyntaxError(string label, int min, int max, bool zh)
        {
            string range = min + "–" + max;
            return zh ? label + "：请输入 " + range + " 的整数。"
                : label + " requires a whole number from " + min + " to " + max + ".";
        }

        /// <summary>
        /// Shown while a bound is being typed, until editing ends.
        /// </summary>
        private static string PendingRangeMessage(bool zh)
        {
            return zh ? "完成范围编辑后刷新预览。"
                : "Finish editing the range to refresh the preview.";
        }

        /// <summary>
        /// Validates one typed bound and, when committing, applies the pair to counts. The other
        /// bound comes from its own valid typed text if present, or else the stored value. It
        /// returns true when the pair is valid, and changed says whether counts actually moved. For
        /// counts 3–6 with a committed maximum of "8", the pair 3–8 is applied and the new 7 and 8
        /// get weight 1; a maximum of "2" fails because 3 ≥ 2.
        /// </summary>
        internal static bool ApplyPlanetaryBoundsEdit(string key, bool editingMinimum,
            string text, bool commit, int minimum, int maximum, WeightedCount counts,
            Dictionary<string, string> numberText, Dictionary<string, string> numberErrors,
            string editedLabel, string rangeError, bool zh, out bool changed)
        {
            changed = false;
            // The edited and the other bound use the same key scheme as RenderCountChoice.
            string editedKey = key + (editingMinimum ? "minimum" : "maximum");
            string fixedKey = key + (editingMinimum ? "maximum" : "minimum");
            // These ranges match the field ranges shown by RenderCountChoice, so the minimum never
            // reaches the top value and the maximum never reaches the bottom one.
            int editedMinimum = editingMinimum ? minimum : minimum + 1;
            int editedMaximum = editingMinimum ? maximum - 1 : maximum;
            int fixedMinimum = editingMinimum ? minimum + 1 : minimum;
            int fixedMaximum = editingMinimum ? maximum : maximum - 1;

            // Text is stored before validation so invalid input stays visible on redraw.
            numberText[editedKey] = text;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture,
                out int edited) || edited < editedMinimum || edited > editedMaximum)
            {
                numberErrors[editedKey] = SyntaxError(editedLabel, editedMinimum,
                    editedMaximum, zh);
                return false;
            }
            // Non-committing keystrokes leave a pending message, which also keeps the preview from
            // running on a half-typed range.
            if (!commit)
            {
                numberErrors[editedKey] = PendingRangeMessage(zh);
                return false;
            }

            // The other bound defaults to the stored value unless its own field holds valid typed
            // text.
            int fixedValue = editingMinimum ? counts.Maximum : counts.Minimum;
            bool hasFixedValue = false;
            if (numberText.TryGetValue(fixedKey, out string fixedText) &&
                int.TryParse(fixedText, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) &&
                parsed >= fixedMinimum && parsed <= fixedMaximum)
            {
                fixedValue = parsed;
                hasFixedValue = true;
            }

            int lower = editingMinimum ? edited : fixedValue;
            int upper = editingMinimum ? fixedValue : edited;
            // An unchanged pair passes without calling UpdateCountBounds, so weights are not
            // rewritten.
            bool unchanged = lower == counts.Minimum && upper == counts.Maximum;
            // Equal or inverted bounds fail, as does a new range whose weights would all be zero.
            if (lower >= upper || (!unchanged && !UpdateCountBounds(counts, lower, upper)))
            {
                numberErrors[editedKey] = rangeError;
                return false;
            }
            // On success, the other field's error is cleared too when its typed value took part,
            // since the pair is now consistent.
            changed = !unchanged;
            numberErrors.Remove(editedKey);
            if (hasFixedValue) numberErrors.Remove(fixedKey);
            return true;
        }

        /// <summary>
        /// Rebuilds the full weight array for a count after one weight is typed. The edited value
        /// is combined with every other field's valid typed text, or the stored weight where none
        /// exists. The result is applied only if at least minimumEnabled weights are positive. With
        /// sizes 2–10 needing two enabled sizes, typing 0 into one of only two positive weights is
        /// rejected.
        /// </summary>
        internal static bool ApplyPlanetaryWeightEdit(string key, int minimum, int maximum,
            int choice, string text, WeightedCount counts,
            Dictionary<string, string> numberText, Dictionary<string, string> numberErrors,
            string editedLabel, string zeroWeightError, bool zh, int minimumEnabled = 1)
        {
            string prefix = key + "weight.";
            string editedKey = prefix + choice;
            numberText[editedKey] = text;
            if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture,
                out int weight) || weight < 0 || weight > 1000)
            {
                numberErrors[editedKey] = SyntaxError(editedLabel, 0, 1000, zh);
                return false;
            }

            // Weights cover the whole editable range, and the bounds are set to it on success.
            int[] weights = new int[maximum - minimum + 1];
            int enabled = 0;
            List<string> committedKeys = new List<string>();
            for (int value = minimum; value <= maximum; value++)
            {
                string itemKey = prefix + value;
                int itemWeight;
                // Only the edited weight and other fields holding valid typed text count as
                // committed; their errors are cleared together on success.
                if (value == choice)
                {
                    itemWeight = weight;
                    committedKeys.Add(itemKey);
                }
                else if (numberText.TryGetValue(itemKey, out string itemText) &&
                    int.TryParse(itemText, NumberStyles.None, CultureInfo.InvariantCulture, out int parsed) &&
                    parsed >= 0 && parsed <= 1000)
                {
                    itemWeight = parsed;
                    committedKeys.Add(itemKey);
                }
                else itemWeight = counts.Weight(value);
                weights[value - minimum] = itemWeight;
                if (itemWeight > 0) enabled++;
            }
            // The rejected edit keeps its text and error while counts stay untouched.
            if (enabled < minimumEnabled)
            {
                numberErrors[editedKey] = zeroWeightError;
                return false;
            }

            // Bounds are widened to the whole editor range, with zero weights marking excluded
            // values.
            counts.Minimum = minimum;
            counts.Maximum = maximum;
            counts.Weights = weights;
            foreach (string itemKey in committedKeys) numberErrors.Remove(itemKey);
            return true;
        }

        /// <summary>
        /// Drops typed text and errors for every planetary key under prefix.
        /// </summary>
        private void ClearPlanetaryInputs(string prefix)
        {
            RemovePrefixedKeys(_masterNumberText, prefix);
            RemovePrefixedKeys(_masterNumberErrors, prefix);
        }

        /// <summary>
        /// Switches a count between fixed and range. Fixed uses the first allowed value. Range
        /// starts at the current minimum, clamped to leave room for one more, and spans one step.
        /// Fixed 3 becomes 3–4, and fixed 16 in 1–16 becomes 15–16.
        /// </summary>
        private static void SetCountMode(WeightedCount counts, bool exact, int minimum, int maximum)
        {
            if (exact)
            {
                SetExact(counts, FirstEnabled(counts));
                return;
            }
            // Taking the smaller of maximum − 1 and the minimum keeps room for an upper bound
            // above it.
            int lower = Math.Max(minimum, Math.Min(counts.Minimum, maximum - 1));
            UpdateCountBounds(counts, lower, Math.Min(maximum, counts.Minimum + 1));
        }

        /// <summary>
        /// A fixed count carries no weights.
        /// </summary>
        private static void SetExact(WeightedCount counts, int value)
        {
            counts.Minimum = counts.Maximum = value;
            counts.Weights = null;
        }

        /// <summary>
        /// First value with weight between the bounds. If none has weight, the minimum is returned.
        /// </summary>
        private static int FirstEnabled(WeightedCount counts)
        {
            for (int value = counts.Minimum; value <= counts.Maximum; value++)
                if (counts.Allows(value)) return value;
            return counts.Minimum;
        }

        /// <summary>
        /// Moves a count's bounds. Existing weights are kept inside the old range and values newly
        /// added get weight 1. Returns false, leaving counts unchanged, when no weight in the new
        /// range is positive. A count without weights stays without weights.
        /// </summary>
        internal static bool UpdateCountBounds(WeightedCount counts, int minimum, int maximum)
        {
            int[] weights = null;
            if (counts.Weights != null)
            {
                weights = new int[maximum - minimum + 1];
                bool enabled = false;
                for (int value = minimum; value <= maximum; value++)
                {
                    // Shrinking from 2–8 to 4–6 keeps the weights for 4, 5 and 6; growing from 3–6
                    // to 3–8 adds weight 1 for 7 and 8.
                    int weight = (value < counts.Minimum || value > counts.Maximum) ? 1 :
                        counts.Weight(value);
                    weights[value - minimum] = weight;
                    enabled |= weight > 0;
                }
                // An all-zero result is refused before any field is written.
                if (!enabled) return false;
            }
            counts.Minimum = minimum;
            counts.Maximum = maximum;
            counts.Weights = weights;
            return true;
        }

        /// <summary>
        /// Sets one value's weight over the full minimum–maximum range, keeping the stored weights
        /// for the rest. It refuses a change that leaves no positive weight.
        /// </summary>
        internal static bool ChangePlanetaryWeight(WeightedCount counts, int minimum,
            int maximum, int choice, int weight)
        {
            int[] weights = new int[maximum - minimum + 1];
            bool enabled = false;
            for (int value = minimum; value <= maximum; value++)
            {
                int next = value == choice ? weight : counts.Weight(value);
                weights[value - minimum] = next;
                enabled |= next > 0;
            }
            if (!enabled) return false;
            counts.Minimum = minimum;
            counts.Maximum = maximum;
            counts.Weights = weights;
            return true;
        }

        /// <summary>
        /// A single number for fixed counts, or "min–max" for ranges, ignoring weights.
        /// </summary>
        private static string CountDescription(WeightedCount counts)
        {
            return counts.Minimum == counts.Maximum
                ? counts.Minimum.ToString(CultureInfo.InvariantCulture)
                : counts.Minimum + "–" + counts.Maximum;
        }

        /// <summary>
        /// Lists only sizes with positive weight, for example "1× / 1.5×"-style labels joined by
        /// slashes.
        /// </summary>
        private static string SizeDescription(WeightedCount sizes)
        {
            List<string> entries = new List<string>();
            for (int value = sizes.Minimum; value <= sizes.Maximum; value++)
                if (sizes.Allows(value)) entries.Add(SizeMultiplierLabel(value));
            return string.Join(" / ", entries);
        }

        /// <summary>
        /// Read-only planetary summary for Simple mode: count ranges, then rocky and giant size
        /// sets.
        /// </summary>
        private void RenderSimplePlanetarySummary(Transform content, PlanetaryLayout layout)
        {
            Paragraph(content, L("Primary planets " + CountDescription(layout.Primaries) +
                " (includes " + CountDescription(layout.Giants) + " giants) · moons " +
                CountDescription(layout.Moons),
                "主行星 " + CountDescription(layout.Primaries) + "（含巨星 " +
                CountDescription(layout.Giants) + "）· 卫星 " + CountDescription(layout.Moons)));
            Paragraph(content, (layout.RandomizeAllSizes ?
                L("Rocky planet and moon sizes ", "岩质行星与卫星尺寸 ") :
                L("Rocky primary sizes ", "岩质主行星尺寸 ")) + SizeDescription(layout.RockySizes));
            Paragraph(content, L("Gas / ice giant sizes ", "气态／冰巨星尺寸 ") +
                SizeDescription(layout.GiantSizes));
        }

        /// <summary>
        /// Rocky and giant size pickers for a fixed-count layout. With varied surfaces the rocky
        /// choice is a maximum, so its title says so.
        /// </summary>
        private void RenderLayoutSizeChoices(Transform content, P2Profile layout, Action redraw,
            bool varied = false)
        {
            string rockyTitle = varied ? L("Rocky primary maximum size", "岩质主行星最大尺寸") :
                L("Rocky primary size", "岩质主行星尺寸");
            RenderSizeChoices(content, rockyTitle, layout.TerrestrialSizeSteps,
                PlanetSizeCategory.Rocky, value => layout.TerrestrialSizeSteps = value, redraw);
            RenderSizeChoices(content, L("Gas / ice giant size", "气态／冰巨星尺寸"),
                layout.GiantSizeSteps, PlanetSizeCategory.GasGiant, value => layout.GiantSizeSteps = value,
                redraw);
        }

        /// <summary>
        /// A heading with the current multiplier (plus the effective radius outside Simple) and one
        /// button per supported half step, three per row. A click stores the step, reschedules the
        /// preview and runs the caller's redraw.
        /// </summary>
        private void RenderSizeChoices(Transform content, string title, int selected,
            PlanetSizeCategory category, Action<int> set, Action redraw)
        {
            string radius = _draft.Mode == GenerationMode.Simple ? "" :
                "  ·  " + L("radius ", "半径 ") +
                RadiusText(category, selected);
            Heading(content, title + "  ·  " + SizeMultiplierLabel(selected) + radius);
            RectTransform row = null;
            int[] supported = SizeChoices.SupportedHalfSteps;
            // The supported steps come from SizeChoices, so the buttons always match what the
            // generator accepts.
            for (int index = 0; index < supported.Length; index++)
            {
                // A new row starts every third button.
                if (index % 3 == 0) row = SetupControls.Row(content);
                int step = supported[index];
                string label = SizeMultiplierLabel(step);
                Button button = _controls.Button(row, label, () =>
                {
                    set(step);
                    SchedulePreview();
                    redraw();
                });
                SetupControls.Choice(button, selected == step);
            }
        }

        /// <summary>
        /// Formats a half-step size as its multiplier with at most one decimal and a "×" sign.
        /// </summary>
        private static string SizeMultiplierLabel(int step) => SizeChoices.Multiplier(step).ToString("0.#", CultureInfo.InvariantCulture) + "×";

        private static string RadiusText(PlanetSizeCategory category, int step)
        {
            return SizeChoices.EffectiveRadius(category, step).ToString(
                "0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Category names for bodies; rocky bodies are split into moons and primaries, and anything
        /// else is unclassified.
        /// </summary>
        private string BodySizeLabel(PlanetSizeCategory category, bool isMoon)
        {
            if (category == PlanetSizeCategory.GasGiant) return L("Gas giant", "气态巨星");
            if (category == PlanetSizeCategory.IceGiant) return L("Ice giant", "冰巨星");
            if (category == PlanetSizeCategory.Rocky)
                return L(isMoon ? "Rocky moon" : "Rocky primary", isMoon ? "岩质卫星" : "岩质主行星");
            return L("Unclassified body", "未分类天体");
        }

        /// <summary>
        /// Counts per category, moon flag and radius from the actual result. A radius that matches
        /// a half step shows its multiplier; any other shows the raw radius.
        /// </summary>
        private void RenderCategorySizes(Transform content, GalaxyPreview preview)
        {
            Heading(content, L("Sizes by actual generated category", "按实际生成类别统计尺寸"));
            foreach (CategoryRadiusCount entry in preview.CategorySizes)
            {
                string label = SizeChoices.TryGetHalfSteps(entry.Category, entry.Radius,
                    out int halfSteps) ? SizeMultiplierLabel(halfSteps) :
                    L("radius ", "半径 ") + entry.Radius.ToString("0.##", CultureInfo.InvariantCulture);
                Paragraph(content, BodySizeLabel(entry.Category, entry.IsMoon) + " " +
                    label + "  ·  " + entry.Count + L(" bodies", " 颗"));
            }
        }

        private void RenderRockySizeDistribution(Transform content, SystemPreview system)
        {
            Paragraph(content, FormatRockySizeDistribution(system, _zh));
        }

        /// <summary>
        /// Counts rocky primaries per half-step size in one system and formats them as
        /// "&lt;label&gt; × &lt;count&gt;" pairs in supported-step order. It reports "none" when no
        /// primary qualifies.
        /// </summary>
        internal static string FormatRockySizeDistribution(SystemPreview system, bool zh)
        {
            // Eleven slots allow direct indexing by half steps 0–10.
            int[] counts = new int[11];
            bool any = false;
            foreach (OrbitPreview body in system.Bodies)
            {
                // Moons, the birth world and non-rocky bodies are skipped. A radius with no
                // matching half step is also left out after rounding to three decimals.
                if (body.IsMoon || body.IsBirth || body.SizeCategory != PlanetSizeCategory.Rocky) continue;
                int halfSteps;
                if (!SizeChoices.TryGetHalfSteps(body.SizeCategory,
                    Math.Round(body.Radius, 3), out halfSteps)) continue;
                counts[halfSteps]++;
                any = true;
            }
            StringBuilder text = new StringBuilder(zh ? "本系岩质主行星" : "Rocky primaries in this system");
            if (!any) return text.Append(zh ? "  ·  无" : "  ·  none").ToString();
            // Supported steps give a stable order and skip empty sizes.
            foreach (int step in SizeChoices.SupportedHalfSteps)
                if (counts[step] > 0)
                    text.Append("  ·  ").Append(SizeMultiplierLabel(step))
                        .Append(" × ").Append(counts[step]);
            return text.ToString();
        }

        /// <summary>
        /// Stellar-evolution notes for one astrophysical system: environment notes, any guaranteed
        /// reserve veins per body, and a warning when reserves could not be placed.
        /// </summary>
        private void RenderStellarEvolution(Transform content, SystemPreview system)
        {
            StarContract contract = system.Astrophysical;
            StellarEvolution evolution = contract.Evolution;
            // Remnant and exposed notes are exclusive, with remnant checked first; a giant
            // companion note can appear alongside either.
            if ((evolution & StellarEvolution.Remnant) != 0)
                Paragraph(content, L("Black hole or neutron star · stripped worlds and unipolar magnets", "黑洞或中子星 · 环境剥离与单极磁石"));
            else if ((evolution & StellarEvolution.Exposed) != 0)
                Paragraph(content, L("White dwarf or giant star · fewer ecological water worlds", "白矮星或巨星 · 生态水世界减少"));
            if ((evolution & StellarEvolution.GiantCompanion) != 0)
                Paragraph(content, L("Giant companion · chance of spiniform, silicon or titanium clusters", "巨星伴星 · 可能富集刺笋结晶、硅或钛矿簇"));
            // Bodies without evolution veins are skipped. Only guaranteed veins are named, and
            // body.Index maps back to the system's display ID.
            foreach (BodyContract body in contract.Bodies)
            {
                if (body.EvolutionVeins == null) continue;
                List<string> names = new List<string>();
                foreach (EvolutionVeinGoal goal in body.EvolutionVeins)
                    if (goal.Guaranteed) names.Add(goal.Type == EVeinType.Mag ? L("Unipolar magnet", "单极磁石") :
                        goal.Type == EVeinType.Diamond ? L("Kimberlite ore", "金伯利矿石") :
                        goal.Type == EVeinType.Fractal ? L("Fractal silicon", "分形硅石") :
                        goal.Type == EVeinType.Grat ? L("Optical grating crystal", "光栅石") :
                        goal.Type.ToString());
                if (names.Count > 0)
                    Paragraph(content, L("Reserve on #", "保底矿星 #") + system.Bodies[body.Index].Id +
                        "  ·  " + string.Join(L(", ", "、"), names));
            }
            // A non-zero count means at least one reserve found no eligible site.
            if (contract.UnavailableReserves != 0)
                Paragraph(content, L("No eligible dry reserve site in this system.", "本系无合适陆地可分配保底矿。"), SetupControls.Warning);
        }

        /// <summary>
        /// Refuses settings whose outside layout or any Master star layout still uses legacy radius
        /// values. It throws before the caller assigns anything, with a short message and details
        /// listing the old values; null settings throw ArgumentNullException.
        /// </summary>
        private void RefuseLegacyDesign(NewGameSettings settings)
        {
            if (settings == null) throw new ArgumentNullException(nameof(settings));
            StringBuilder legacy = new StringBuilder();
            AppendLegacyLayout(legacy, L("Galaxy / outside layout", "全局／组外布局"), settings.Layout);
            if (settings.Master != null)
                foreach (MasterStar star in settings.Master.Stars)
                    AppendLegacyLayout(legacy, L("Host ", "宿主 ") +
                        NodeName(star.Id), star.Layout);
            // No legacy layout found means the settings are accepted.
            if (legacy.Length == 0) return;
            const string prefix =
                "Legacy sizes cannot be imported into this editor yet. The original file and current draft are unchanged. See the old values below.";
            const string chinese =
                "此编辑器暂不转换旧版尺寸。原配置文件与当前草稿均未改变。旧值列在下方。";
            string details = L("Legacy design retained without conversion. To use the new sizes, create a new design and Save as under another name. No old world or profile is overwritten.",
                "旧设计保留原值，未执行转换。使用新尺寸请新建配置，并以其他名称另存为；旧世界与配置不会被覆盖。") +
                "\n" + legacy;
            // RunProfileAction shows the message as the notice and the details on the Profiles
            // tab.
            throw new LegacyDesignException(L(prefix, chinese), details);
        }

        /// <summary>
        /// Appends one line of legacy radii for a layout that does not use size multipliers. Null
        /// layouts and multiplier layouts add nothing. The gas value is shown as GasGiantScale
        /// times 80.
        /// </summary>
        private void AppendLegacyLayout(StringBuilder text, string label, P2Profile layout)
        {
            if (layout == null || layout.UsesSizeMultipliers) return;
            text.Append(label).Append(": ")
                .Append(L("rocky primary radius ", "岩质主行星半径 "))
                .Append(layout.TerrestrialRadius)
                .Append("; ").Append(L("gas / ice radius ", "气态／冰巨星半径 "))
                .Append(layout.GasGiantScale * 80)
                .Append("; ").Append(L("rocky moon radius ", "岩质卫星半径 "))
                .Append(layout.MoonRadius)
                .Append("; ").Append(L("starting world radius ", "出生天体半径 "))
                .Append(layout.BirthPlanetRadius).AppendLine();
        }

        /// <summary>
        /// Simple-mode choice between a standard galaxy and the experimental rogue start, with
        /// explanations when rogue start is on.
        /// </summary>
        private void RenderVirtualAnchorSettings(Transform content)
        {
            Heading(content, L("Starting system", "出生系统"));
            RectTransform choices = SetupControls.Row(content);
            Button normal = _controls.Button(choices,
                L("Standard galaxy", "标准星系"), () => SetVirtualAnchor(false));
            Button anchored = _controls.Button(choices,
                L("Rogue start (experimental)", "流浪系统开局（实验）"), () => SetVirtualAnchor(true));
            SetupControls.Choice(normal, !_draft.VirtualAnchor);
            SetupControls.Choice(anchored, _draft.VirtualAnchor);
            // The explanations only appear when rogue start is selected.
            if (!_draft.VirtualAnchor) return;
            Paragraph(content, VirtualAnchorDescription(), SetupControls.Warning);
            Paragraph(content, L("Simple mode and vanilla body layouts only. Turn off Rogue start to use expanded presets, Expert or Master.", "当前仅支持简单模式和原版天体布局。关闭流浪系统开局后，才可使用扩展预设、专家或大师模式。"));
            Paragraph(content, L("The requested system count includes one virtual anchor; the other systems have visible stars. Existing saves are unchanged.", "请求的系统总数包含一个虚拟锚点，其余系统保留可见恒星。当前存档不会改变。"));
        }

        /// <summary>
        /// Toggles rogue start. The confirmation is cleared because the save actions become
        /// disabled, and the system page resets because the first system changes meaning.
        /// </summary>
        private void SetVirtualAnchor(bool enabled)
        {
            _draft.VirtualAnchor = enabled;
            ClearConfirmation();
            _systemIndex = 0;
            SchedulePreview();
            RenderTab();
        }

        /// <summary>
        /// Shared by the Settings paragraph and the Preview tab.
        /// </summary>
        private string VirtualAnchorDescription()
        {
            return L("A stationary virtual anchor retains planet ownership, navigation and saves. The game's Dark Fog setting controls combat, and the anchor remains without sunlight, solar power or Dyson systems.",
                "静止虚拟锚点保留行星归属、导航和存档。是否启用黑雾由原版设置决定。锚点无日照、太阳能和戴森系统。");
        }

        /// <summary>
        /// Explains why the save and export buttons are disabled while rogue start is on.
        /// </summary>
        private string VirtualAnchorProfileNotice()
        {
            return L("Rogue start is an explicit choice for this new world and is not stored in user profiles. Turn it off to save or export. Opening or importing a standard profile turns it off.",
                "流浪开局需为本次新世界明确选择，暂不写入用户配置。关闭后才可保存或导出；打开或导入标准配置会关闭此选项。");
        }

        /// <summary>
        /// Explanation shown at the top of a rogue-start preview.
        /// </summary>
        private void RenderVirtualAnchorPreview(Transform content)
        {
            Paragraph(content, VirtualAnchorDescription(), SetupControls.Warning);
            Paragraph(content, L("The first system uses a virtual anchor, not a physical star. Planet and moon IDs below remain the actual navigation and save identifiers.", "第一个系统使用虚拟锚点，并非实体恒星。下方行星与卫星编号仍是实际导航和存档标识。"));
        }
    }
}
