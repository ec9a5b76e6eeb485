/*
 * Adds a visible editing state to Unity's InputField. Prepare runs once after the text component
 * is assigned: it styles the caret and adds a 3 px accent bar along the bottom edge. Selecting the
 * field or left-clicking it shows the editing fill and the bar, and ending the edit, deselecting
 * or disabling the field hides them. ShowFocus checks both graphics for null, so it does no harm
 * if it is called before Prepare.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TitanWorlds.UI;

/// <summary>Unity-native text editing that tints its background and shows an accent edge while it is being edited.</summary>
internal sealed class SetupInputField : InputField
{
    internal static readonly Color IdleFill = new(0.105f, 0.185f, 0.235f);
    private static readonly Color EditingFill = new(0.130f, 0.290f, 0.360f);
    private Image? _focusEdge;

    internal void Prepare(RectTransform rect)
    {
        if (textComponent.useMeshGenerator) textComponent.meshGenerator.EnableGeometryInfo();
        customCaretColor = true;
        caretColor = SetupControls.Accent;
        caretWidth = 2;

        var marker = SetupControls.Node(rect, "Editing indicator");
        marker.anchorMin = Vector2.zero;
        // The marker is anchored to the bottom edge across the full width; the offsets make it 3
        // px tall and inset 2 px at each side.
        marker.anchorMax = Vector2.right;
        marker.offsetMin = new Vector2(2, 0);
        marker.offsetMax = new Vector2(-2, 3);
        _focusEdge = SetupControls.Background(marker, SetupControls.Accent);
        _focusEdge.raycastTarget = false;
        // Ending an edit with Enter or a click elsewhere also clears the focus look, not only
        // deselection.
        onEndEdit.AddListener(_ => ShowFocus(false));
        ShowFocus(false);
    }

    public override void OnSelect(BaseEventData eventData)
    {
        base.OnSelect(eventData);
        if (!IsActive() || !IsInteractable()) return;
        ShowFocus(true);
        // A selection from navigation or code also starts editing, so the field does not need a
        // separate click.
        if (!isFocused) ActivateInputField();
    }

    public override void OnPointerClick(PointerEventData eventData)
    {
        base.OnPointerClick(eventData);
        if (eventData.button == PointerEventData.InputButton.Left && IsActive() && IsInteractable()) ShowFocus(true);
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

    private void ShowFocus(bool focused)
    {
        if (targetGraphic != null) targetGraphic.color = focused ? EditingFill : IdleFill;
        if (_focusEdge != null) _focusEdge.enabled = focused;
    }
}
