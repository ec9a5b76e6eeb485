/*
 * Input field whose focus shows through two visuals: its own fill colour and a border graphic on a
 * child node. Prepare must run once to style the caret and build that border. After that, select,
 * left click, deselect, end of edit and disable all switch fill and border between the editing and
 * idle colours through ShowFocus.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.UI;

sealed class SetupInputField : InputField
{
    internal static readonly Color IdleFill = new(0.069F, 0.130F, 0.173F);
    static readonly Color EditingFill = new(0.089F, 0.212F, 0.281F);

    SetupInputRim _focusEdge;

    internal void Prepare(RectTransform rect)
    {
        if (textComponent.useMeshGenerator)
            textComponent.meshGenerator.EnableGeometryInfo();
        customCaretColor = true;
        caretColor = DspTheme.Cyan;
        caretWidth = 2;
        var rim = SetupControls.Node(rect, "Input rim");
        SetupControls.Fill(rim, 0, 0, 0, 0);
        _focusEdge = rim.gameObject.AddComponent<SetupInputRim>();
        // The border ignores pointer hits, so clicks pass through it to the field underneath.
        _focusEdge.raycastTarget = false;
        // Restores the idle look when editing ends, even if no deselect event follows.
        onEndEdit.AddListener(_ => ShowFocus(false));
        ShowFocus(false);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        // InputField.OnSelect() raises the base event only after its own
        // activation test. The custom edge must use that same test; otherwise
        // a non-activating focus event dims the border and then abandons it.
        if (!IsActive() || !IsInteractable()) return;
        ShowFocus(true);
        // Starts editing on selection if the field is not already focused, so the caret appears
        // without a second click.
        if (!isFocused) ActivateInputField();
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        base.OnPointerClick(eventData);
        if (eventData.button == PointerEventData.InputButton.Left
            && IsActive() && IsInteractable())
            ShowFocus(true);
    }

    public override void OnDeselect(BaseEventData eventData)
    {
        base.OnDeselect(eventData);
        ShowFocus(false);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        ShowFocus(false);
    }

    /// <summary>
    /// The null checks let OnDeselect and OnDisable call this before Prepare has created the
    /// border.
    /// </summary>
    void ShowFocus(bool focused)
    {
        if (targetGraphic != null)
            targetGraphic.color = focused ? EditingFill : IdleFill;
        if (_focusEdge != null)
            _focusEdge.color = focused ? DspTheme.ActiveBorder : DspTheme.CardBorder;
    }
}
