/*
 * Builds Unity UI controls for setup panels by creating GameObjects under a parent, giving them
 * layout elements and themed Images, and wiring button, input and slider events to actions
 * supplied by the caller. Static helpers such as Node, Fill, Size, Row and Column do plain
 * construction. Instance methods that draw styled surfaces go through Surface, which tags each
 * surface with a SetupControlSkinUse component and hands it a callback that applies sprites from a
 * shared DspSkin. The skin is created lazily. RetainSkin and ReleaseSkin count its borrowers, and
 * Dispose destroys it and makes later styled-surface calls throw. Composite rows keep their
 * widgets in step through local functions, and ScrollToChild moves a vertical ScrollRect so that a
 * chosen child sits inside its viewport.
 */
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.UI
{
    /// <summary>
    /// Shared construction, layout, and first-render skin for setup panels.
    /// </summary>
    internal sealed class SetupControls : IDisposable
    {
        /// <summary>
        /// Base row height; several sizes are derived from it, such as 28 for weight inputs and
        /// buttons, 22 or 35 for label blocks, and 16 for weight captions.
        /// </summary>
        private const float ControlHeight = 30f;
        /// <summary>
        /// Upper bound for grid weights: committed and initial weights are clamped to 0..1000, so a
        /// committed 1500 draws as 1000.
        /// </summary>
        private const int MaxWeight = 1000;
        /// <summary>
        /// Only passed on to the DspSkin constructor when the skin is first built.
        /// </summary>
        private readonly UIGalaxySelect _owner;
        /// <summary>
        /// Font and locale template used by Label while no skin has been built yet.
        /// </summary>
        private readonly Text _labelStyle;
        private DspSkin _skin;
        /// <summary>
        /// Number of outstanding RetainSkin calls; the skin is destroyed when ReleaseSkin brings
        /// this back to zero.
        /// </summary>
        private int _skinUsers;
        private bool _disposed;
        /// <summary>
        /// Flat fills used only by the plain Button and by Choice/Emphasize, which recolour those
        /// buttons' target graphic.
        /// </summary>
        private static readonly Color ButtonFill = new Color(0.14f, 0.24f, 0.31f);
        private static readonly Color SelectedFill = new Color(0.18f, 0.39f, 0.47f);
        private static readonly Color EmphasisFill = new Color(0.14f, 0.41f, 0.51f);
        private static readonly Color NormalTint = new Color(0.83f, 0.85f, 0.88f);
        private static readonly Color PressedTint = new Color(0.70f, 0.81f, 0.84f);
        private static readonly Color DisabledTint = new Color(0.54f, 0.60f, 0.66f, 0.55f);
        private static readonly Color SelectionTint = new Color(0.26f, 0.49f, 0.58f, 0.9f);
        private static readonly Color ScrollFill = new Color(0.042f, 0.075f, 0.102f);
        private static readonly Color RailFill = new Color(0.06f, 0.15f, 0.20f);
        private static readonly Color GripFill = new Color(0.30f, 0.52f, 0.63f);
        /// <summary>
        /// Mode None stops keyboard or gamepad navigation from moving selection between these
        /// controls.
        /// </summary>
        private static readonly Navigation NoNavigation = new Navigation { mode = Navigation.Mode.None };

        /// <summary>
        /// Palette exposed to other setup code; nothing in this class reads these four colours.
        /// </summary>
        internal static readonly Color Panel = new Color(0.065f, 0.105f, 0.14f);
        internal static readonly Color Muted = new Color(0.70f, 0.81f, 0.86f);
        internal static readonly Color Accent = new Color(0.55f, 0.83f, 0.89f);
        internal static readonly Color Warning = new Color(0.96f, 0.76f, 0.48f);

        /// <summary>
        /// Uses the owner's start-button text as the label template; a null owner gives a null
        /// template, so labels keep the default Text font until a skin exists.
        /// </summary>
        internal SetupControls(UIGalaxySelect owner)
            : this(owner != null ? owner.startButtonText : null)
        {
            _owner = owner;
        }

        /// <summary>
        /// Leaves _owner null, so any skin built later receives a null owner.
        /// </summary>
        internal SetupControls(Text labelStyle)
        {
            _labelStyle = labelStyle;
        }

        /// <summary>
        /// Copies the parent's layer so the new node renders and receives raycasts with the rest of
        /// the panel. SetParent with worldPositionStays false keeps the default local position,
        /// rotation and scale instead of compensating for the parent transform.
        /// </summary>
        internal static RectTransform Node(Transform parent, string name)
        {
            var gameObject = new GameObject(name, typeof(RectTransform));
            gameObject.layer = parent.gameObject.layer;
            var rect = (RectTransform)gameObject.transform;
            rect.SetParent(parent, false);
            return rect;
        }

        /// <summary>
        /// Stretches the rect over its parent with per-side insets. Right and top are given as
        /// positive distances and negated here, so Fill(r, 6, 1, 6, 1) leaves 6 units at the sides
        /// and 1 at the top and bottom.
        /// </summary>
        internal static void Fill(RectTransform rect, float left = 0f, float bottom = 0f, float right = 0f, float top = 0f)
        {
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = new Vector2(left, bottom);
            rect.offsetMax = new Vector2(-right, -top);
        }

        internal static Image Background(RectTransform rect, Color color)
        {
            var image = rect.gameObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// Reads _skin directly rather than the Skin property, so making a label never forces the
        /// skin to be built; the already built skin's LabelStyle wins over the constructor
        /// template. Rich text is off so markup shows literally, and raycasts are off so clicks
        /// pass through to the button or field underneath.
        /// </summary>
        internal Text Label(Transform parent, string text, int size = 17, Color? color = null)
        {
            var caption = Node(parent, "Label").gameObject.AddComponent<Text>();
            var style = _skin?.LabelStyle ?? _labelStyle;
            if (style != null)
            {
                caption.font = style.font;
                caption.layoutLocaleSettings = style.layoutLocaleSettings;
                caption.localeApplyCoef = style.localeApplyCoef;
                caption.useMeshGenerator = style.useMeshGenerator;
            }

            caption.fontSize = size;
            caption.text = text;
            caption.color = color ?? DspTheme.Ink;
            caption.supportRichText = false;
            caption.raycastTarget = false;
            caption.horizontalOverflow = HorizontalWrapMode.Wrap;
            caption.verticalOverflow = VerticalWrapMode.Truncate;
            caption.alignment = TextAnchor.MiddleLeft;
            return caption;
        }

        /// <summary>
        /// Plain flat button. With colorMultiplier 1.2 the tints are brightened by 20 percent
        /// before they are applied to ButtonFill. The caption shrinks between 12 and 17 points to
        /// fit, and width 0 leaves the width flexible.
        /// </summary>
        internal Button Button(Transform parent, string text, Action pressed, float width = 0f)
        {
            var rect = Node(parent, "Button");
            var image = Background(rect, ButtonFill);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.navigation = NoNavigation;

            var colors = button.colors;
            colors.highlightedColor = Color.white;
            colors.colorMultiplier = 1.2f;
            colors.normalColor = NormalTint;
            colors.pressedColor = PressedTint;
            colors.selectedColor = Color.white;
            colors.disabledColor = DisabledTint;
            button.colors = colors;
            button.onClick.AddListener(() => pressed());

            var caption = Label(rect, text, 17);
            caption.alignment = TextAnchor.MiddleCenter;
            caption.resizeTextForBestFit = true;
            caption.resizeTextMinSize = 12;
            caption.resizeTextMaxSize = 17;
            Fill(caption.rectTransform, 6f, 1f, 6f, 1f);
            Size(rect, 34f, width);
            return button;
        }

        /// <summary>
        /// Marks one option of a group. The active option gets SelectedFill and is made
        /// non-interactable so it cannot be pressed again. Its disabled tint becomes white so the
        /// disabled state does not dim it. An inactive option goes back to ButtonFill and becomes
        /// clickable.
        /// </summary>
        internal static void Choice(Button button, bool active)
        {
            button.targetGraphic.color = active ? SelectedFill : ButtonFill;
            var colors = button.colors;
            colors.disabledColor = active ? Color.white : DisabledTint;
            button.colors = colors;
            button.interactable = !active;
        }

        /// <summary>
        /// Changes only the base graphic colour; a later Choice call on the same button replaces
        /// it.
        /// </summary>
        internal static void Emphasize(Button button)
        {
            button.targetGraphic.color = EmphasisFill;
        }

        /// <summary>
        /// Public entry that exposes the field as a plain InputField and never sets an end-edit
        /// handler or compact mode.
        /// </summary>
        internal InputField Input(Transform parent, string value, string hint, int characterLimit, Action<string> changed = null)
        {
            return CreateInput(parent, value, hint, characterLimit, changed);
        }

        /// <summary>
        /// Compact mode, used by steppers and weight cells, shrinks the text to 13 and the
        /// placeholder to 12 points, narrows the side insets to 3 and centres both texts. The
        /// initial value is set without notification and before the listeners are attached, so
        /// building the field never calls changed or ended.
        /// </summary>
        private SetupInputField CreateInput(Transform parent, string value, string hint, int characterLimit, Action<string> changed = null, Action<string> ended = null, bool compact = false)
        {
            var rect = Node(parent, "Input");
            var image = Background(rect, SetupInputField.IdleFill);
            var field = rect.gameObject.AddComponent<SetupInputField>();
            field.targetGraphic = image;
            field.navigation = NoNavigation;
            field.selectionColor = SelectionTint;

            Text text, placeholder;
            field.textComponent = text = Label(rect, "", compact ? 13 : 17);
            placeholder = Label(rect, hint, compact ? 12 : 16, Muted);
            var horizontalInset = compact ? 3f : 8f;
            Fill(text.rectTransform, horizontalInset, 1f, horizontalInset, 1f);
            Fill(placeholder.rectTransform, horizontalInset, 1f, horizontalInset, 1f);
            if (compact)
            {
                text.alignment = placeholder.alignment = TextAnchor.MiddleCenter;
            }

            field.placeholder = placeholder;
            field.characterLimit = characterLimit;
            field.lineType = InputField.LineType.SingleLine;
            field.SetTextWithoutNotify(value);
            field.Prepare(rect);
            if (changed != null) field.onValueChanged.AddListener(valueChanged => changed(valueChanged));
            if (ended != null) field.onEndEdit.AddListener(valueEnded => ended(valueEnded));
            Size(rect, 34f);
            return field;
        }

        /// <summary>
        /// The outer column carries the padding and the chamfered frame, and the inner "Content"
        /// column is returned. Callers therefore add children with the requested spacing inside the
        /// frame. A title, when given, uses the accent colour or Cyan.
        /// </summary>
        internal RectTransform Card(Transform parent, string name, string title = null, Color? accentColor = null,
            int paddingH = 12, int paddingV = 10, float spacing = 8f)
        {
            EnsureSkinAvailable();
            var card = Column(parent, name, 0f);
            card.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(paddingH, paddingH, paddingV, paddingV);
            Frame(card, DspTheme.CardFill, accentColor ?? DspTheme.CardBorder, chamfered: true);

            var content = Column(card, "Content", spacing);
            if (!string.IsNullOrEmpty(title))
            {
                SizedLabel(content, title, 19, accentColor ?? DspTheme.Cyan, 26f, TextAnchor.MiddleLeft);
            }

            return content;
        }

        /// <summary>
        /// Frame and Chamfered differ only in which pair of sprites the skin callback picks.
        /// </summary>
        internal Image Frame(RectTransform rect, Color fill, Color border, bool chamfered = false)
        {
            return Surface(rect, fill, border, chamfered ? SurfaceShape.Chamfered : SurfaceShape.Frame);
        }

        /// <summary>
        /// The caption uses the accent colour on primary or active buttons and Ink otherwise.
        /// Buttons narrower than 28 get 2-unit text insets instead of 6, so a 24-wide button keeps
        /// a 20-wide text area. ControlSize also pins the minimum width so layouts cannot squeeze
        /// the button.
        /// </summary>
        internal Button StyledButton(Transform parent, string text, Action pressed,
            float width = 0f, float height = 32f, bool primary = false, bool active = false, Color? accentOverride = null)
        {
            EnsureSkinAvailable();
            var rect = Node(parent, "DSP button");
            var accent = accentOverride ?? DspTheme.Cyan;
            var surface = SurfaceButton(rect, pressed, primary, active, accent);
            var caption = ButtonLabel(rect, text, primary || active ? accent : DspTheme.Ink);
            var horizontalInset = width > 0f && width < 28f ? 2f : 6f;
            Fill(caption.rectTransform, horizontalInset, 1f, horizontalInset, 1f);
            ControlSize(rect, height, width);
            return surface;
        }

        /// <summary>
        /// The whole card is the button, and its surface is dimmed only when dimming is asked for
        /// and the card is inactive. The status strip ignores layout and is anchored along the left
        /// edge: x offsets 3 to 6 make it 3 units wide, inset 6 at top and bottom.
        /// </summary>
        internal Button PresetCard(Transform parent, string title, string description, bool active,
            bool dimWhenInactive, Action pressed)
        {
            EnsureSkinAvailable();
            var card = Column(parent, "Preset card", 0f);
            card.GetComponent<VerticalLayoutGroup>().padding = new RectOffset(13, 12, 8, 9);
            var surface = SurfaceButton(card, pressed, primary: false, active: active, accent: DspTheme.Cyan,
                dimmed: dimWhenInactive && !active);
            var status = Decoration(card, "Preset status", active ? DspTheme.ActiveBorder : DspTheme.CardBorder, ignoreLayout: true).rectTransform;
            status.anchorMin = Vector2.zero;
            status.anchorMax = Vector2.up;
            status.offsetMin = new Vector2(3f, 6f);
            status.offsetMax = new Vector2(6f, -6f);

            var copy = Column(card, "Preset copy", 3f);
            var titleRow = Row(copy);
            Size(titleRow, 22f);
            titleRow.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            // Title colour: Cyan when active, Muted when inactive and dimmed, otherwise Ink.
            SizedLabel(titleRow, title, 17, active ? DspTheme.Cyan : dimWhenInactive ? DspTheme.Muted : DspTheme.Ink,
                22f, TextAnchor.MiddleLeft);
            if (active)
            {
                // Only the active card gets the badge; its text depends on the skin's IsChinese
                // flag, which builds the skin if needed.
                Badge(titleRow, Skin.IsChinese ? "当前" : "Active", DspTheme.CardSelectedFill,
                    DspTheme.ActiveBorder, DspTheme.Cyan, 20f, 56f);
            }

            if (!string.IsNullOrEmpty(description))
            {
                // Overflow lets long descriptions draw past the label's rect instead of being cut
                // off, and the top-left anchor keeps wrapped lines starting at the top.
                var caption = Label(copy, description, 15, DspTheme.Muted);
                caption.verticalOverflow = VerticalWrapMode.Overflow;
                caption.alignment = TextAnchor.UpperLeft;
            }

            return surface;
        }

        /// <summary>
        /// Pill-shaped label chip whose horizontal layout sizes it around its text with 9 units of
        /// padding per side. The minimum width is never below the height, so height 20 with
        /// minWidth 0 gives at least 20, while minWidth 56 gives 56.
        /// </summary>
        internal RectTransform Badge(Transform parent, string text, Color fill, Color border, Color ink,
            float height = 22f, float minWidth = 0f)
        {
            EnsureSkinAvailable();
            var rect = Node(parent, "Badge");
            Surface(rect, fill, border, SurfaceShape.Pill, height);
            var row = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            row.padding = new RectOffset(9, 9, 0, 0);
            row.childAlignment = TextAnchor.MiddleCenter;
            row.childControlWidth = row.childControlHeight = true;
            row.childForceExpandWidth = row.childForceExpandHeight = false;
            var caption = Label(rect, text, 13, ink);
            caption.horizontalOverflow = HorizontalWrapMode.Overflow;
            caption.verticalOverflow = VerticalWrapMode.Overflow;
            caption.alignment = TextAnchor.MiddleCenter;
            var layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = layout.preferredHeight = height;
            layout.minWidth = Mathf.Max(minWidth, height);
            return rect;
        }

        /// <summary>
        /// The row is 30 high without detail text and 44 with it. The switch is a 72-wide pill
        /// button whose border and tint come from value. The On/Off text sits opposite the thumb:
        /// when on, the thumb is 14 units in from the right edge and the text is inset 8 left and
        /// 23 right; when off, both are mirrored.
        /// </summary>
        internal Button ToggleRow(Transform parent, string label, string detail, bool value, bool interactable, Action pressed)
        {
            EnsureSkinAvailable();
            var row = Row(parent);
            Size(row, string.IsNullOrEmpty(detail) ? ControlHeight : 44f);
            DetailBlock(row, label, detail);

            var track = Node(row, "Toggle switch");
            var surface = SurfaceButton(track, pressed, primary: false, active: value, accent: DspTheme.Cyan,
                shape: SurfaceShape.Pill, pillHeight: 26f);
            surface.interactable = interactable;
            ControlSize(track, ControlHeight, 72f);
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            var chinese = Skin.IsChinese;
            var stateLabel = ButtonLabel(track, value ? (chinese ? "开" : "On") : (chinese ? "关" : "Off"),
                !interactable ? DspTheme.Muted : value ? DspTheme.Cyan : DspTheme.Ink);
            Fill(stateLabel.rectTransform, value ? 8f : 23f, 1f, value ? 23f : 8f, 1f);
            var thumb = Node(track, "Switch thumb");
            thumb.anchorMin = thumb.anchorMax = new Vector2(value ? 1 : 0, 0.5f);
            thumb.sizeDelta = new Vector2(12f, 12f);
            thumb.anchoredPosition = new Vector2(value ? -14f : 14f, 0f);
            // The thumb is Cyan only when the switch is on and interactable; otherwise it is
            // Muted.
            Surface(thumb, value && interactable ? DspTheme.Cyan : DspTheme.Muted, DspTheme.CardBorder,
                SurfaceShape.Pill, 12f);
            return surface;
        }

        /// <summary>
        /// Label block, minus button, compact field and plus button in one row, plus an optional
        /// 78-wide extra button. Each step button is enabled only if its flag is true and its
        /// action is non-null. The step buttons themselves are not returned.
        /// </summary>
        internal RectTransform StepperRow(Transform parent, string label, string rangeHint, string text,
            int charLimit, float inputWidth, Action<string> onChanged, Action<string> onEndEdit,
            Action decrement, Action increment, bool canDecrement, bool canIncrement,
            out SetupInputField input, Action extraAction = null, string extraLabel = null)
        {
            EnsureSkinAvailable();
            var row = Row(parent);
            Size(row, string.IsNullOrEmpty(rangeHint) ? ControlHeight : 38f);
            row.GetComponent<HorizontalLayoutGroup>().childForceExpandHeight = false;
            DetailBlock(row, label, rangeHint);
            Button less, more;
            AddStepper(row, text, charLimit, inputWidth, onChanged, onEndEdit,
                decrement, increment, canDecrement, canIncrement, out input, out less, out more);

            if (extraAction != null)
            {
                StyledButton(row, extraLabel, extraAction, 78f, ControlHeight);
            }

            return row;
        }

        /// <summary>
        /// Slider plus stepper row kept in sync by the local functions below. Stepper buttons are
        /// created with null actions, so AddStepper leaves them disabled, and their clicks are
        /// wired here through Step instead.
        /// </summary>
        internal RectTransform SliderStepperRow(Transform parent, string label, int min, int max, int currentValue,
            string textValue, Action<int> onSlide, Action<string> onChanged, Action<string> onEndEdit,
            Action decrement, Action increment, out Slider slider, out SetupInputField input)
        {
            EnsureSkinAvailable();
            var row = Row(parent);
            Size(row, ControlHeight);
            var labelCaption = SizedLabel(row, label, 16, DspTheme.Ink, ControlHeight, TextAnchor.MiddleLeft);
            var labelLayout = labelCaption.GetComponent<LayoutElement>();
            labelLayout.minWidth = 70f;
            labelLayout.preferredWidth = 120f;
            labelLayout.flexibleWidth = 0f;

            // An inverted range is collapsed, so min 5 and max 3 become 5..5 and the slider and
            // both steppers stay disabled.
            max = Math.Max(min, max);
            var value = Mathf.Clamp(currentValue, min, max);
            Button less;
            Button more;
            // The out parameters cannot be used inside the local functions, so the slider and
            // field are copied into the locals control and currentField, which the functions
            // capture.
            var control = slider = MakeSlider(row, min, max, value);
            AddStepper(row, textValue ?? FormatInvariant(value), 12, 62f, null, onEndEdit, null, null, false, false, out input,
                out less, out more);
            var currentField = input;
            input.onValueChanged.AddListener(SyncFromText);
            less.onClick.AddListener(() => Step(-1, decrement));
            more.onClick.AddListener(() => Step(1, increment));
            // Enables the step buttons according to the clamped start value; for value 1 in 1..10
            // only "+" is enabled.
            UpdateStepperState(value);

            control.onValueChanged.AddListener(SlideChanged);
            return row;

            // Slider drags rewrite the text without notification, so onChanged does not fire, and
            // report the rounded position through onSlide.
            void SlideChanged(float slideValue)
            {
                var position = Mathf.RoundToInt(slideValue);
                SetPosition(position);
                if (onSlide != null) onSlide(position);
            }

            // NumberStyles.None accepts digits only, so "-3", " 4" or "1e2" never move the slider.
            // In-range values move the slider silently; the caller's onChanged sees every edit,
            // valid or not.
            void SyncFromText(string valueChanged)
            {
                if (int.TryParse(valueChanged, NumberStyles.None, CultureInfo.InvariantCulture, out var position) && position >= min && position <= max)
                {
                    control.SetValueWithoutNotify(position);
                    UpdateStepperState(position);
                }
                onChanged?.Invoke(valueChanged);
            }

            void UpdateStepperState(int position)
            {
                less.interactable = position > min;
                more.interactable = position < max;
            }

            void SetPosition(int position)
            {
                currentField.SetTextWithoutNotify(FormatInvariant(position));
                UpdateStepperState(position);
            }

            // Does nothing at the range ends. Without a handler it sets control.value, which fires
            // SlideChanged and therefore onSlide. With a handler it moves slider and text silently
            // and then calls the handler. For example, at 5 in 0..5 "+" returns, and at 4 it moves
            // to 5.
            void Step(int direction, Action handler)
            {
                var position = Mathf.RoundToInt(control.value);
                if (direction < 0 && position <= min || direction > 0 && position >= max) return;
                var next = position + direction;
                if (handler == null)
                {
                    control.value = next;
                    return;
                }

                control.SetValueWithoutNotify(next);
                SetPosition(next);
                handler();
            }
        }

        /// <summary>
        /// One bar in the weight grid; Weight holds the last committed value, used both for drawing
        /// and as the base for stepping when the text does not parse.
        /// </summary>
        private sealed class WeightCell
        {
            internal readonly SetupInputField Input;
            private readonly Image _level;
            internal int Weight;

            internal WeightCell(SetupInputField input, Image level, int weight)
            {
                Input = input;
                _level = level;
                Weight = weight;
            }

            /// <summary>
            /// The bar's top anchor is Weight / peak, so weight 250 with peak 1000 fills a quarter
            /// of the track. A zero weight gets a 2-unit sliver in the border colour so the cell
            /// never looks blank. RefreshWeightBars keeps peak at 1 or more, which rules out
            /// division by zero.
            /// </summary>
            internal void UpdateBar(int peak)
            {
                var rect = _level.rectTransform;
                rect.anchorMin = Vector2.zero;
                rect.anchorMax = new Vector2(1f, (float)Weight / peak);
                rect.offsetMin = Vector2.zero;
                rect.offsetMax = new Vector2(0f, Weight == 0 ? 2f : 0f);
                _level.color = Weight == 0 ? DspTheme.CardBorder : DspTheme.Cyan;
            }
        }

        /// <summary>
        /// Creates choiceCount cells and starts a new 128-high row every columns cells; with
        /// columns 4, cells 0 to 3 share the first row and cell 4 starts the second. Bars always
        /// show committedWeight, not the raw text: every edit first calls the caller and then
        /// redraws all bars.
        /// </summary>
        internal void WeightBarGrid(Transform parent, int firstChoice, Func<int, string> label,
            Func<int, int> committedWeight, Func<int, string> text, Action<int, string> onChanged,
            Action<int, string> onEndEdit, out SetupInputField[] inputs,
            int choiceCount, int columns)
        {
            EnsureSkinAvailable();
            if (committedWeight == null) throw new ArgumentNullException(nameof(committedWeight));
            RectTransform barsRow = null;
            var cells = new WeightCell[choiceCount];
            inputs = new SetupInputField[cells.Length];
            for (var i = 0; i < cells.Length; i++)
            {
                if (i % columns == 0)
                {
                    barsRow = Row(parent);
                    var layout = barsRow.GetComponent<HorizontalLayoutGroup>();
                    layout.spacing = 4f;
                    layout.childForceExpandWidth = true;
                    Size(barsRow, 128f);
                }

                var choice = firstChoice + i;
                // Without a label function, the caption is half the choice number formatted with
                // "0.#": choice 3 gives "1.5×" and choice 4 gives "2×".
                var weightLabel = label?.Invoke(choice) ?? (choice * .5).ToString("0.#", CultureInfo.InvariantCulture) + "×";
                var cell = MakeWeightCell(barsRow, weightLabel, committedWeight(choice), text?.Invoke(choice),
                    value => { onChanged?.Invoke(choice, value); RefreshWeightBars(); },
                    value => { onEndEdit?.Invoke(choice, value); RefreshWeightBars(); });
                cells[i] = cell;
                inputs[i] = cell.Input;
            }

            RefreshWeightBars();

            // Rereads every committed weight, clamps it to 0..1000 and redraws all bars against
            // the largest one, so one edit can rescale every bar.
            void RefreshWeightBars()
            {
                var peak = 1;
                for (var i = 0; i < cells.Length; i++)
                {
                    cells[i].Weight = Mathf.Clamp(committedWeight(firstChoice + i), 0, MaxWeight);
                    peak = Math.Max(peak, cells[i].Weight);
                }

                foreach (var cell in cells)
                {
                    cell.UpdateBar(peak);
                }
            }
        }

        /// <summary>
        /// Returns early unless the target is active, lies inside the content and the scroll is
        /// vertical. Layouts are rebuilt first so the corners read below reflect the latest
        /// content. All positions are measured in the viewport's local space, and StopMovement
        /// removes inertia that would otherwise carry the view past the new position.
        /// </summary>
        internal static void ScrollToChild(ScrollRect scroll, RectTransform target)
        {
            if (scroll == null || target == null || !scroll.vertical || scroll.content == null
                || !target.gameObject.activeInHierarchy || !target.IsChildOf(scroll.content)) return;
            var viewport = scroll.viewport != null ? scroll.viewport : (RectTransform)scroll.transform;
            Canvas.ForceUpdateCanvases();
            LayoutRebuilder.ForceRebuildLayoutImmediate((RectTransform)scroll.transform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(scroll.content);
            var view = viewport.rect;
            var corners = new Vector3[4];
            BoundsY(scroll.content, viewport, corners, out var contentBottom, out var contentTop);
            var scrollableDistance = contentTop - contentBottom - view.height;
            scroll.StopMovement();
            // Content that fits inside the viewport has nothing to scroll.
            if (scrollableDistance <= .01f) return;
            BoundsY(target, viewport, corners, out var targetBottom, out var targetTop);
            // The margin is half the spare height, capped at 10: a 40-high target in a 300-high
            // view gets 10, and a 290-high target gets 5.
            var margin = Mathf.Clamp((view.height - (targetTop - targetBottom)) * .5f, 0f, 10f);
            // A positive correction means the content must move up. With view 0..300, content
            // -500..300 and target -100..-60, the target's bottom is below 10, so the correction
            // is 110 and the position becomes (0 + 500 - 110) / 500 = 0.78.
            var correction = targetTop > view.yMax - margin ? view.yMax - margin - targetTop
                : targetBottom < view.yMin + margin ? view.yMin + margin - targetBottom : 0f;
            // A target taller than the view is aligned by its top edge instead.
            if (targetTop - targetBottom > view.height) correction = view.yMax - targetTop;
            if (Mathf.Abs(correction) > .01f)
            {
                scroll.verticalNormalizedPosition = Mathf.Clamp01((view.yMin - contentBottom - correction) / scrollableDistance);
            }
        }

        /// <summary>
        /// Converts all four world corners into the given space and keeps the extreme y values, so
        /// rotation and scale are handled. The corners array is reused to avoid allocations.
        /// </summary>
        private static void BoundsY(RectTransform rect, RectTransform space, Vector3[] corners, out float bottom, out float top)
        {
            rect.GetWorldCorners(corners);
            bottom = float.PositiveInfinity;
            top = float.NegativeInfinity;
            foreach (var corner in corners)
            {
                var y = space.InverseTransformPoint(corner).y;
                bottom = Mathf.Min(bottom, y);
                top = Mathf.Max(top, y);
            }
        }

        private DspSkin Skin
        {
            // Builds the skin on first use, including again after ReleaseSkin or Dispose has
            // destroyed it.
            get { return _skin ?? (_skin = new DspSkin(_owner, _labelStyle)); }
        }

        private void EnsureSkinAvailable()
        {
            if (_disposed) throw new ObjectDisposedException(nameof(SetupControls));
        }

        /// <summary>
        /// Reuses the Image and border that were already on a rect tagged by this instance and only
        /// recolours them; a rect tagged by another instance is rejected. A fresh face does not
        /// take raycasts; SurfaceButton turns them back on.
        /// </summary>
        private Image Surface(RectTransform rect, Color fill, Color border, SurfaceShape shape, float pillHeight = 22f)
        {
            EnsureSkinAvailable();
            var updater = rect.GetComponent<SetupControlSkinUse>();
            if (updater != null && updater.Owner != this)
            {
                throw new InvalidOperationException("A styled surface already belongs to another controls instance.");
            }

            var face = rect.GetComponent<Image>();
            if (face == null)
            {
                face = Background(rect, fill);
                face.raycastTarget = false;
            }

            face.color = fill;
            Image rim;
            if (updater == null)
            {
                rim = Decoration(rect, "DSP border", border, ignoreLayout: true);
                Fill(rim.rectTransform);
                updater = rect.gameObject.AddComponent<SetupControlSkinUse>();
            }
            else
            {
                rim = updater.Rim;
                rim.color = border;
            }

            // Pill images scale their sliced corners by 22 / height, so a 26-high pill uses about
            // 0.85 and a 12-high thumb about 1.83. Heights below 1 count as 1.
            var pixelsPerUnitMultiplier = shape == SurfaceShape.Pill ? 22f / Mathf.Max(1f, pillHeight) : 1f;
            // The callback picks the fill and border sprites for the shape from a skin and
            // switches both images to sliced drawing.
            updater.Configure(this, rim, skin =>
            {
                (face.sprite, rim.sprite) = shape switch
                {
                    SurfaceShape.Chamfered => (skin.ChamferedFillSprite, skin.ChamferedFrameSprite),
                    SurfaceShape.Pill => (skin.PillSprite, skin.PillBorderSprite),
                    _ => (skin.FrameFillSprite, skin.FrameSprite),
                };
                face.type = rim.type = Image.Type.Sliced;
                face.pixelsPerUnitMultiplier = rim.pixelsPerUnitMultiplier = pixelsPerUnitMultiplier;
            });
            return face;
        }

        /// <summary>Returns a borrowed reference that must be released exactly once.</summary>
        internal DspSkin RetainSkin()
        {
            if (_disposed) return null;
            _skinUsers++;
            return Skin;
        }

        /// <summary>
        /// Releasing the last borrower destroys the skin; a later Skin access builds a new one.
        /// </summary>
        internal void ReleaseSkin()
        {
            if (--_skinUsers == 0) DestroySkin();
        }

        /// <summary>
        /// Repeated calls do nothing. After the first call, RetainSkin returns null and
        /// styled-surface builders throw.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            _disposed = true;
            DestroySkin();
        }

        private void DestroySkin()
        {
            _skin?.Dispose();
            _skin = null;
        }

        private enum SurfaceShape
        {
            Frame,
            Chamfered,
            Pill,
        }

        /// <summary>
        /// The object is kept inactive while the Button is added and configured, so its OnEnable
        /// runs only once the colours are final. The face is white so the button's colour tints
        /// show exactly as set. The border uses the accent at 0.85 alpha when active, 0.65 when
        /// primary only, and CardBorder otherwise.
        /// </summary>
        private Button SurfaceButton(RectTransform rect, Action pressed, bool primary, bool active, Color accent,
            bool dimmed = false, SurfaceShape shape = SurfaceShape.Chamfered, float pillHeight = 22f)
        {
            rect.gameObject.SetActive(false);
            var border = primary || active
                ? new Color(accent.r, accent.g, accent.b, active ? .85f : .65f)
                : DspTheme.CardBorder;
            var face = Surface(rect, Color.white, border, shape, pillHeight);
            face.raycastTarget = true;
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = face;
            button.navigation = NoNavigation;

            var tint = Color.Lerp(DspTheme.CardSelectedFill, accent, .20f);
            var colors = button.colors;
            colors.colorMultiplier = 1f;
            colors.fadeDuration = .08f;
            // Normal tint: an accent-blended fill when primary or active, WindowFill when dimmed,
            // and CardFill otherwise.
            colors.normalColor = primary || active ? tint : dimmed ? DspTheme.WindowFill : DspTheme.CardFill;
            colors.highlightedColor = primary || active ? Color.Lerp(tint, accent, .15f) : DspTheme.CardSelectedFill;
            colors.pressedColor = Color.Lerp(DspTheme.CardSelectedFill, accent, .32f);
            colors.selectedColor = colors.highlightedColor;
            colors.disabledColor = new Color(.040f, .080f, .114f, .77f);
            button.colors = colors;
            if (pressed != null) button.onClick.AddListener(() => pressed());
            rect.gameObject.SetActive(true);
            return button;
        }

        private Text ButtonLabel(Transform parent, string text, Color ink)
        {
            return FitLabel(Label(parent, text, 16, ink), 16, TextAnchor.MiddleCenter);
        }

        /// <summary>
        /// Best-fit label pinned to a fixed layout height.
        /// </summary>
        private Text SizedLabel(Transform parent, string text, int fontSize, Color ink, float height, TextAnchor alignment)
        {
            var caption = FitLabel(Label(parent, text, fontSize, ink), fontSize, alignment);
            Size(caption.rectTransform, height);
            return caption;
        }

        /// <summary>
        /// Lets the text shrink from the requested size down to 10 points before it is clipped.
        /// </summary>
        private static Text FitLabel(Text caption, int fontSize, TextAnchor alignment)
        {
            caption.alignment = alignment;
            caption.resizeTextForBestFit = true;
            caption.resizeTextMinSize = 10;
            caption.resizeTextMaxSize = fontSize;
            return caption;
        }

        /// <summary>
        /// Block height is 35 with a hint line and 22 without; the hint is a 13-point Muted line
        /// under the label.
        /// </summary>
        private void DetailBlock(Transform parent, string label, string detail)
        {
            var hasDetail = !string.IsNullOrEmpty(detail);
            var block = Column(parent, "Label and hint", 1f);
            Size(block, hasDetail ? ControlHeight + 5f : ControlHeight - 8f);
            SizedLabel(block, label, 16, DspTheme.Ink, 20f, TextAnchor.MiddleLeft);
            if (!hasDetail) return;
            SizedLabel(block, detail, 13, DspTheme.Muted, 14f, TextAnchor.MiddleLeft);
        }

        /// <summary>
        /// Creates left to right the minus button, the compact field at its fixed width, and the
        /// plus button, all 30 high.
        /// </summary>
        private void AddStepper(Transform parent, string text, int charLimit, float inputWidth,
            Action<string> onChanged, Action<string> onEndEdit, Action decrement, Action increment,
            bool canDecrement, bool canIncrement, out SetupInputField input, out Button less, out Button more)
        {
            less = StyledButton(parent, "−", decrement, ControlHeight, ControlHeight);
            less.interactable = canDecrement && decrement != null;
            input = CreateInput(parent, text, "", charLimit, onChanged, onEndEdit, compact: true);
            ControlSize(input.transform as RectTransform, ControlHeight, inputWidth);
            more = StyledButton(parent, "+", increment, ControlHeight, ControlHeight);
            more.interactable = canIncrement && increment != null;
        }

        /// <summary>
        /// The transparent root Image is the slider's only raycast target, since the track, fill
        /// and handle images do not take raycasts, so a click anywhere in the 30-high rect reaches
        /// the slider.
        /// </summary>
        private Slider MakeSlider(Transform parent, int min, int max, int value)
        {
            var rect = Node(parent, "DSP slider");
            var layout = rect.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = 50f;
            layout.preferredWidth = 110f;
            layout.flexibleWidth = 1f;
            layout.minHeight = layout.preferredHeight = ControlHeight;
            Background(rect, Color.clear);

            var track = Decoration(rect, "Slider track", DspTheme.WindowFill);
            CenterTrack(track.rectTransform, 6f);
            Frame(track.rectTransform, DspTheme.WindowFill, DspTheme.CardBorder);
            var fillArea = Node(rect, "Fill area");
            // The 4-high fill is inset 6 at each end inside the 6-high track, matching the 6-unit
            // inset of the handle area so the handle centre lines up with the fill's end.
            CenterTrack(fillArea, 4f, 6f);
            var fillImage = Decoration(fillArea, "Slider level", DspTheme.Cyan);
            Fill(fillImage.rectTransform);
            var handleArea = Node(rect, "Handle area");
            Fill(handleArea, 6f, 0f, 6f);
            var handle = Node(handleArea, "Slider handle");
            // The y size of -10 makes the handle 10 units shorter than the handle area, which
            // gives 5 units of space above and below it.
            handle.sizeDelta = new Vector2(12f, -10f);
            var handleImage = Frame(handle, DspTheme.Cyan, DspTheme.ActiveBorder, chamfered: true);

            var slider = rect.gameObject.AddComponent<Slider>();
            slider.targetGraphic = handleImage;
            slider.navigation = NoNavigation;
            slider.direction = Slider.Direction.LeftToRight;
            slider.fillRect = fillImage.rectTransform;
            slider.handleRect = handle;
            slider.minValue = min;
            slider.maxValue = max;
            slider.wholeNumbers = true;
            slider.SetValueWithoutNotify(value);
            // A single-value range disables the slider.
            slider.interactable = min < max;
            return slider;
        }

        /// <summary>
        /// Centres a horizontal strip of the given height vertically and insets it equally at both
        /// ends.
        /// </summary>
        private static void CenterTrack(RectTransform rect, float height, float inset = 0f)
        {
            rect.anchorMin = new Vector2(0f, .5f);
            rect.anchorMax = new Vector2(1f, .5f);
            rect.offsetMin = new Vector2(inset, -height * .5f);
            rect.offsetMax = new Vector2(-inset, height * .5f);
        }

        /// <summary>
        /// A weight column made of a caption, a 42-high bar track, a compact field and two step
        /// buttons. The field's text falls back to the clamped weight.
        /// </summary>
        private WeightCell MakeWeightCell(Transform parent, string label, int weight,
            string text, Action<string> changed, Action<string> ended)
        {
            weight = Mathf.Clamp(weight, 0, MaxWeight);
            var column = Column(parent, "Weight " + label, 3f);
            var layout = column.gameObject.AddComponent<LayoutElement>();
            layout.minWidth = layout.preferredWidth = 58f;
            layout.flexibleWidth = 1f;
            SizedLabel(column, label, 14, DspTheme.Muted, ControlHeight - 14f, TextAnchor.MiddleCenter);

            var track = Node(column, "Weight track");
            Size(track, 42f);
            Frame(track, DspTheme.WindowFill, DspTheme.CardBorder);
            var inset = Node(track, "Track inset");
            Fill(inset, 2f, 2f, 2f, 2f);
            var level = Decoration(inset, "Weight level", DspTheme.Cyan);
            var input = CreateInput(column, text ?? weight.ToString(CultureInfo.InvariantCulture), "",
                12, changed, ended, true);
            var cell = new WeightCell(input, level, weight);
            Size(input.transform as RectTransform, ControlHeight - 2f);

            var buttons = Row(column);
            var buttonLayout = buttons.GetComponent<HorizontalLayoutGroup>();
            buttonLayout.spacing = 2f;
            buttonLayout.childForceExpandWidth = true;
            Size(buttons, ControlHeight - 2f);
            StyledButton(buttons, "−", () => Step(-1), ControlHeight - 2f, ControlHeight - 2f);
            StyledButton(buttons, "+", () => Step(1), ControlHeight - 2f, ControlHeight - 2f);
            return cell;

            // Steps from the typed value if it parses in 0..1000, otherwise from the cell's
            // committed weight. Setting input.text fires the changed callback and so redraws the
            // bars. For example, "abc" with weight 40 and "+" writes "41". At "1000", "+" returns,
            // while "abc" with weight 0 and "−" still writes "0" to replace the invalid text.
            void Step(int direction)
            {
                var parsed = TryWeight(input.text, out var committed) ? committed : cell.Weight;
                var next = Mathf.Clamp(parsed + direction, 0, MaxWeight);
                if (next == parsed && TryWeight(input.text, out _)) return;
                input.text = next.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Digits only, no sign or spaces, within 0..1000.
        /// </summary>
        private static bool TryWeight(string text, out int parsed)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out parsed)
                && parsed >= 0 && parsed <= MaxWeight;
        }

        /// <summary>
        /// Non-interactive coloured image; with ignoreLayout set, the parent's layout group leaves
        /// its position to the caller.
        /// </summary>
        private static Image Decoration(Transform parent, string name, Color color, bool ignoreLayout = false)
        {
            var rect = Node(parent, name);
            var image = Background(rect, color);
            image.raycastTarget = false;
            if (ignoreLayout)
            {
                rect.gameObject.AddComponent<LayoutElement>().ignoreLayout = true;
            }

            return image;
        }

        /// <summary>
        /// Also pins the minimum width to a fixed width; the LayoutElement always exists here
        /// because Size adds one.
        /// </summary>
        private static void ControlSize(RectTransform rect, float height, float width)
        {
            Size(rect, height, width);
            if (width > 0f) rect.GetComponent<LayoutElement>().minWidth = width;
        }

        /// <summary>
        /// Vertical group that stretches children to full width but leaves their heights at their
        /// preferred values.
        /// </summary>
        internal static RectTransform Column(Transform parent, string name, float spacing = 8f)
        {
            var rect = Node(parent, name);
            var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = true;
            layout.childForceExpandHeight = false;
            return rect;
        }

        /// <summary>
        /// Horizontal group of left-aligned children at preferred widths and full row height. The
        /// default height is 34, and callers that call Size again reuse the same LayoutElement.
        /// </summary>
        internal static RectTransform Row(Transform parent)
        {
            var rect = Node(parent, "Row");
            var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = 8f;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlWidth = layout.childControlHeight = true;
            layout.childForceExpandWidth = false;
            layout.childForceExpandHeight = true;
            Size(rect, 34f);
            return rect;
        }

        /// <summary>
        /// Fixes the height. A width of 0 or less makes the element take spare width; a positive
        /// width is used as the preferred width with no stretching.
        /// </summary>
        internal static void Size(RectTransform rect, float height, float width = 0f)
        {
            var layout = rect.GetComponent<LayoutElement>() ?? rect.gameObject.AddComponent<LayoutElement>();
            layout.preferredHeight = height;
            layout.minHeight = height;
            layout.flexibleHeight = 0f;
            layout.flexibleWidth = width > 0f ? 0f : 1f;
            if (width > 0f) layout.preferredWidth = width;
        }

        /// <summary>
        /// The viewport is inset 27 on the right to clear the scrollbar at 6 to 17 from that edge,
        /// and RectMask2D clips content to it. The content column is pinned to the top and grown to
        /// its preferred height by the fitter, so only vertical scrolling is possible.
        /// </summary>
        internal static ScrollRect Scroll(Transform parent)
        {
            var scroll = Node(parent, "Scroll");
            Background(scroll, ScrollFill);
            var layout = scroll.gameObject.AddComponent<LayoutElement>();
            layout.minHeight = 72f;
            layout.flexibleHeight = 1f;

            var scrollRect = scroll.gameObject.AddComponent<ScrollRect>();
            var viewport = Node(scroll, "Viewport");
            Fill(viewport, 12f, 8f, 27f, 8f);
            viewport.gameObject.AddComponent<RectMask2D>();

            var content = Column(viewport, "Content", 8f);
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = Vector2.one;
            content.pivot = new Vector2(.5f, 1f);
            content.sizeDelta = Vector2.zero;
            content.anchoredPosition = Vector2.zero;
            var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            scrollRect.content = content;
            scrollRect.viewport = viewport;
            scrollRect.horizontal = false;
            scrollRect.verticalScrollbar = CreateVerticalScrollbar(scroll);
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
            scrollRect.scrollSensitivity = 35f;
            return scrollRect;
        }

        /// <summary>
        /// Rail along the right edge, inset 8 at top and bottom; the handle fills the slide area,
        /// and the scrollbar sets its size and position.
        /// </summary>
        private static Scrollbar CreateVerticalScrollbar(RectTransform parent)
        {
            var rail = Node(parent, "Scrollbar");
            rail.anchorMin = new Vector2(1f, 0f);
            rail.anchorMax = Vector2.one;
            rail.offsetMin = new Vector2(-17f, 8f);
            rail.offsetMax = new Vector2(-6f, -8f);
            Background(rail, RailFill);

            var slide = Node(rail, "Slide");
            Fill(slide, 1f, 2f, 1f, 2f);
            var handle = Node(slide, "Handle");
            Fill(handle);
            var grip = Background(handle, GripFill);
            var scrollbar = rail.gameObject.AddComponent<Scrollbar>();
            scrollbar.targetGraphic = grip;
            scrollbar.navigation = NoNavigation;
            scrollbar.handleRect = handle;
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            return scrollbar;
        }

        /// <summary>
        /// Culture-independent, so the text matches what the NumberStyles.None parsers above accept
        /// for non-negative values.
        /// </summary>
        internal static string FormatInvariant(int value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
