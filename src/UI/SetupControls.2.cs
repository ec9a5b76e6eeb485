/*
 * Builds the setup window's controls in code. Every element starts as a Node, a RectTransform
 * child on its parent's layer, and then gets its components. Label copies font settings from a
 * host Text given at construction, so the instance methods Label, Button and Input need that
 * style, while the static helpers do not. Sizing is left to layout groups and the LayoutElement
 * set by Size: rows, buttons and inputs get a fixed 34 px height, columns stretch their children
 * across, and Scroll wires a viewport, a self-sizing content column and a scrollbar. Input pairs
 * with SetupInputField, whose Prepare runs only after the text component and placeholder are set.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TitanWorlds.UI;

/// <summary>
/// Small Unity UI factory for the setup window: labels, buttons, input fields, scroll views, and row and column layout groups.
/// </summary>
internal sealed class SetupControls
{
    private static readonly Color Ink = new(0.91f, 0.95f, 0.97f);
    private static readonly Color ButtonFill = new(0.14f, 0.24f, 0.31f);
    private static readonly Color SelectedFill = new(0.18f, 0.39f, 0.47f);
    private static readonly Color EmphasisFill = new(0.14f, 0.41f, 0.51f);
    internal static readonly Color Panel = new(0.065f, 0.105f, 0.14f);
    internal static readonly Color Muted = new(0.70f, 0.81f, 0.86f);
    internal static readonly Color Accent = new(0.55f, 0.83f, 0.89f);
    internal static readonly Color Warning = new(0.96f, 0.76f, 0.48f);

    private static readonly Color NormalTint = new(0.83f, 0.85f, 0.88f);
    private static readonly Color PressedTint = new(0.70f, 0.81f, 0.84f);
    private static readonly Color DisabledTint = new(0.54f, 0.60f, 0.66f, 0.55f);
    private static readonly Color SelectionTint = new(0.26f, 0.49f, 0.58f, 0.90f);
    private static readonly Color ScrollFill = new(0.042f, 0.075f, 0.102f);
    private static readonly Color RailFill = new(0.06f, 0.15f, 0.20f);
    private static readonly Color GripFill = new(0.30f, 0.52f, 0.63f);

    /// <summary>
    /// Every control gets this, so keyboard or gamepad navigation never moves the selection from
    /// one control to another.
    /// </summary>
    private static readonly Navigation NoNavigation = new() { mode = Navigation.Mode.None };

    /// <summary>
    /// Label reads this Text's settings, so it must be set before any Label, Button or Input call.
    /// </summary>
    private readonly Text _labelStyle;

    /// <summary>
    /// Uses the galaxy-select window's start button text as the style source, so the new labels
    /// match its font.
    /// </summary>
    internal SetupControls(UIGalaxySelect owner)
        : this(owner.startButtonText)
    {
    }

    internal SetupControls(Text labelStyle)
    {
        _labelStyle = labelStyle;
    }

    internal static RectTransform Node(Transform parent, string name)
    {
        // Matching the parent's layer keeps the node under the same camera culling as the rest of
        // the window.
        var go = new GameObject(name, typeof(RectTransform)) { layer = parent.gameObject.layer };
        var rect = (RectTransform)go.transform;
        // Passing false keeps the new node's local values, so it is placed in the parent's space
        // rather than kept at its world position.
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// Stretches the rect over its parent with insets. Right and top are given as positive inward
    /// distances and negated for offsetMax: Fill(r, 6, 1, 6, 1) leaves 6 px at the sides and 1 px
    /// at the top and bottom.
    /// </summary>
    internal static void Fill(RectTransform rect, float left = 0, float bottom = 0, float right = 0, float top = 0)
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

    internal Text Label(Transform parent, string text, int size = 17, Color? color = null)
    {
        var rect = Node(parent, "Label");
        var label = rect.gameObject.AddComponent<Text>();

        // Copy the host label's font and locale calibration; a newly created Text does not pick it up on its own.
        label.font = _labelStyle.font;
        label.layoutLocaleSettings = _labelStyle.layoutLocaleSettings;
        label.localeApplyCoef = _labelStyle.localeApplyCoef;
        label.useMeshGenerator = _labelStyle.useMeshGenerator;
        label.fontSize = size;
        label.text = text;
        label.color = color ?? Ink;
        // With rich text off, any tag-like text shows literally instead of being parsed.
        label.supportRichText = false;
        // Labels do not catch raycasts, so clicks reach the button or input underneath.
        label.raycastTarget = false;
        label.horizontalOverflow = HorizontalWrapMode.Wrap;
        label.verticalOverflow = VerticalWrapMode.Truncate;
        label.alignment = TextAnchor.MiddleLeft;
        return label;
    }

    internal Button Button(Transform parent, string text, Action pressed, float width = 0)
    {
        var root = Node(parent, "Button");
        var image = Background(root, ButtonFill);
        var button = root.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        button.navigation = NoNavigation;
        // ColorBlock is a struct, so it is copied, changed and assigned back; editing
        // button.colors in place would not take effect.
        var colors = button.colors;
        colors.highlightedColor = Color.white;
        // The multiplier brightens every state tint, and each tint multiplies the ButtonFill set
        // on the image.
        colors.colorMultiplier = 1.2f;
        colors.normalColor = NormalTint;
        colors.pressedColor = PressedTint;
        colors.selectedColor = Color.white;
        colors.disabledColor = DisabledTint;
        button.colors = colors;
        // The lambda calls pressed at click time, so a null action fails only when the button is
        // clicked.
        button.onClick.AddListener(() => pressed());

        var label = Label(root, text);
        label.alignment = TextAnchor.MiddleCenter;
        // Best fit shrinks long captions from 17 down to 12 instead of wrapping them out of the 34
        // px height.
        label.resizeTextForBestFit = true;
        label.resizeTextMinSize = 12;
        label.resizeTextMaxSize = 17;
        Fill(label.rectTransform, 6, 1, 6, 1);

        // A width of 0 leaves the button flexible, so it shares the row's leftover width.
        Size(root, 34, width);
        return button;
    }

    /// <summary>
    /// Marks one button of a choice group. The active button gets the selected fill and is disabled
    /// so it cannot be pressed again, and its disabled tint is set to white so it is not dimmed.
    /// Calling this with false restores the normal fill, tint and interactivity.
    /// </summary>
    internal static void Choice(Button button, bool active)
    {
        button.targetGraphic.color = active ? SelectedFill : ButtonFill;
        var colors = button.colors;
        colors.disabledColor = active ? Color.white : DisabledTint;
        button.colors = colors;
        button.interactable = !active;
    }

    internal static void Emphasize(Button button)
    {
        // Only the fill changes, so a later Choice call on the same button replaces it.
        button.targetGraphic.color = EmphasisFill;
    }

    internal InputField Input(Transform parent, string value, string hint, int characterLimit, Action<string> changed = null)
    {
        var root = Node(parent, "Input");
        var image = Background(root, SetupInputField.IdleFill);
        var input = root.gameObject.AddComponent<SetupInputField>();
        input.targetGraphic = image;
        input.navigation = NoNavigation;
        input.selectionColor = SelectionTint;
        // The text component must be assigned before Prepare, which reads it.
        input.textComponent = Label(root, "");
        Fill(input.textComponent.rectTransform, 8, 1, 8, 1);
        var placeholder = Label(root, hint, 16, Muted);
        Fill(placeholder.rectTransform, 8, 1, 8, 1);
        input.placeholder = placeholder;
        input.characterLimit = characterLimit;
        input.lineType = InputField.LineType.SingleLine;
        // The initial value is set without firing events, and the change listener is added
        // afterward, so changed sees only edits the user makes.
        input.SetTextWithoutNotify(value);
        input.Prepare(root);
        if (changed is not null) input.onValueChanged.AddListener(valueChanged => changed(valueChanged));
        Size(root, 34);
        return input;
    }

    internal static RectTransform Column(Transform parent, string name, float spacing = 8)
    {
        var rect = Node(parent, name);
        var layout = rect.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = spacing;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Children take the full width but keep their preferred heights, stacking from the top.
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return rect;
    }

    internal static RectTransform Row(Transform parent)
    {
        var rect = Node(parent, "Row");
        var layout = rect.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 8;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        // Children are not forced wider; those sized with Size and width 0 are flexible and share
        // the leftover space, while fixed-width buttons keep their width.
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = true;
        Size(rect, 34, 0);
        return rect;
    }

    internal static void Size(RectTransform rect, float height, float width = 0)
    {
        var layout = rect.GetComponent<LayoutElement>() ?? rect.gameObject.AddComponent<LayoutElement>();
        // Height is both preferred and minimum, with no flex, so layout groups neither shrink nor
        // grow it.
        layout.preferredHeight = height;
        layout.minHeight = height;
        layout.flexibleHeight = 0;
        // A positive width gives a fixed preferred width with no flex; otherwise the element takes
        // a share of the leftover width.
        layout.flexibleWidth = width > 0 ? 0 : 1;
        if (width > 0) layout.preferredWidth = width;
    }

    internal static ScrollRect Scroll(Transform parent)
    {
        var root = Node(parent, "Scroll");
        Background(root, ScrollFill);
        var rootLayout = root.gameObject.AddComponent<LayoutElement>();
        rootLayout.minHeight = 72;
        // With a 72 px minimum and flexible height, the scroll area fills whatever height is left
        // in its column.
        rootLayout.flexibleHeight = 1;

        var scroll = root.gameObject.AddComponent<ScrollRect>();
        var viewport = Node(root, "Viewport");

        // 27px right padding keeps the content clear of the 11px scrollbar.
        Fill(viewport, 12, 8, 27, 8);
        // RectMask2D clips the content to the viewport's rectangle.
        viewport.gameObject.AddComponent<RectMask2D>();

        var content = Column(viewport, "Content");
        // The content is anchored to the top edge and stretched across, with its pivot at the top,
        // so that as the fitter sets its height to the preferred size it grows downward from the
        // top.
        content.anchorMin = new Vector2(0, 1);
        content.anchorMax = Vector2.one;
        content.pivot = new Vector2(0.5f, 1);
        content.sizeDelta = Vector2.zero;
        content.anchoredPosition = Vector2.zero;
        var fitter = content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        scroll.content = content;
        scroll.viewport = viewport;
        scroll.horizontal = false;
        scroll.verticalScrollbar = CreateVerticalScrollbar(root);
        // AutoHide hides the scrollbar while the content fits in the viewport.
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 35;
        return scroll;
    }

    private static Scrollbar CreateVerticalScrollbar(RectTransform parent)
    {
        var root = Node(parent, "Scrollbar");
        root.anchorMin = new Vector2(1, 0);
        root.anchorMax = Vector2.one;
        // The scrollbar is 11 px wide, from 17 px to 6 px in from the right edge, and inset 8 px
        // at the top and bottom, inside the viewport's 27 px right padding.
        root.offsetMin = new Vector2(-17, 8);
        root.offsetMax = new Vector2(-6, -8);
        Background(root, RailFill);

        var slide = Node(root, "Slide");
        Fill(slide, 1, 2, 1, 2);
        var handle = Node(slide, "Handle");
        // The handle fills the slide; the Scrollbar then moves the handle's anchors along the
        // slide to show the position and size.
        Fill(handle);
        var grip = Background(handle, GripFill);
        var scrollbar = root.gameObject.AddComponent<Scrollbar>();
        scrollbar.targetGraphic = grip;
        scrollbar.navigation = NoNavigation;
        scrollbar.handleRect = handle;
        // BottomToTop puts value 1 at the top, matching ScrollRect's vertical normalized position.
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        return scrollbar;
    }
}
