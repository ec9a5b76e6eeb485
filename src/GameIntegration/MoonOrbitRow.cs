/*
 * Places a moon's "orbits <planet>" label between the row heading and the radius value, shortening
 * the planet name when space runs out. Create adds an invisible hover area under the heading. Show
 * captures the label's native layout once and then lays it out. Changes in language or size only
 * set a flag, and LateUpdate re-runs the layout. Restore puts the native settings back and hides
 * the row, and pointer enter and exit create and destroy a tooltip holding the full text.
 */
using System;
using TitanWorlds.Models;
using TitanWorlds.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration
{
    // Fits a moon's orbit relationship label between the row heading and the
    // radius value, and shows the full text in a tooltip.
    internal sealed class MoonOrbitRow : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Pixels kept clear beside the heading and beside the radius.
        /// </summary>
        private const float Gap = 5f;

        private Text label;
        private Text heading;
        private Text radius;
        private PlanetData parent;
        private Localizer positionLocalizer;
        private bool layoutPending;
        /// <summary>
        /// The native fields are captured from the first label only and written back by Restore.
        /// </summary>
        private Vector2 nativeAnchorMin;
        private Vector2 nativeSize;
        private Vector2 nativePosition;
        private HorizontalWrapMode nativeWrap;
        private VerticalWrapMode nativeVerticalWrap;
        private bool nativeEllipsis;
        private string fullRelationship;
        /// <summary>
        /// Exists only while the pointer is over the row.
        /// </summary>
        private UIButtonTip tip;

        internal static MoonOrbitRow Create(Text heading, Text period)
        {
            GameObject go = new GameObject("Titan Worlds moon orbit",
                typeof(RectTransform), typeof(CanvasRenderer), typeof(Image))
            { layer = heading.gameObject.layer };
            RectTransform row = (RectTransform)go.transform;
            row.SetParent(heading.transform, false);
            row.anchorMin = new Vector2(0f, 1f);
            row.anchorMax = Vector2.one;
            row.pivot = new Vector2(0.5f, 1f);
            row.anchoredPosition = Vector2.zero;
            RectTransform periodRow = period == null ? null : period.transform.parent as RectTransform;
            // When the period row is a sibling of the heading, the row height is the vertical
            // distance between them. For example, heading y -40 and period row y -62 give 22.
            // Otherwise the heading's font size is used.
            float nativeHeight = periodRow != null && periodRow.parent == heading.transform.parent
                ? heading.rectTransform.anchoredPosition.y - periodRow.anchoredPosition.y
                : heading.fontSize;
            // Clamped to between 1 and the heading's own height.
            row.sizeDelta = new Vector2(0f, Mathf.Clamp(nativeHeight, 1f, heading.rectTransform.rect.height));
            go.GetComponent<Image>().color = Color.clear;
            return go.AddComponent<MoonOrbitRow>();
        }

        internal void Show(Text rowHeading, Text relationship, Text radiusValue, PlanetData orbitParent)
        {
            RectTransform labelRect = relationship.rectTransform;
            // Only the first call captures native state. Later calls keep that label until Restore
            // clears it.
            if (label == null)
            {
                label = relationship;
                nativeAnchorMin = labelRect.anchorMin;
                nativeSize = labelRect.sizeDelta;
                nativePosition = labelRect.anchoredPosition;
                nativeWrap = label.horizontalOverflow;
                nativeVerticalWrap = label.verticalOverflow;
                nativeEllipsis = label.truncateWithEllipsis;
                Localizer localizer = label.GetComponent<Localizer>();
                // A localizer with no string key, no posApplyTrans and an xParamKey set is turned
                // off while this row places the label. Restore turns it back on.
                if (localizer != null && localizer.enabled && string.IsNullOrEmpty(localizer.stringKey) &&
                    localizer.posApplyTrans == null && !string.IsNullOrEmpty(localizer.xParamKey))
                {
                    positionLocalizer = localizer;
                    localizer.enabled = false;
                }
            }
            heading = rowHeading;
            radius = radiusValue;
            parent = orbitParent;
            gameObject.SetActive(true);
            ApplyLayout();
        }

        private void ApplyLayout()
        {
            // The flag is cleared first, so a request raised during layout runs again on the next
            // frame.
            layoutPending = false;
            RectTransform labelRect = label.rectTransform;
            float available = AvailableWidth(heading.rectTransform.rect.width, heading.preferredWidth, radius.preferredWidth, out float left, out float right);
            // Stretches the label across the row and keeps its native vertical anchor.
            labelRect.anchorMin = new Vector2(0f, nativeAnchorMin.y);
            labelRect.offsetMin = new Vector2(left, labelRect.offsetMin.y);
            labelRect.offsetMax = new Vector2(-right, labelRect.offsetMax.y);
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Truncate;
            label.truncateWithEllipsis = true;
            string prefix = Localization.Translate("环绕空格");
            string planetName = parent.displayName;
            fullRelationship = prefix + planetName;
            label.text = fullRelationship;
            // With no room the label is blank, but the tooltip still gets the full text.
            if (available <= 0f) label.text = "";
            else if (label.preferredWidth > available)
            {
                // Matches the row's own relative separator; remains a no-op for absolute names.
                string systemPrefix = parent.star?.displayName;
                string connector = string.IsNullOrEmpty(systemPrefix) ? null : systemPrefix + Localization.Translate("星球名连接符");
                label.text = prefix + CompactName(planetName, parent.overrideName, connector);
            }
            if (tip != null) UpdateTip();
        }

        internal static float AvailableWidth(float rowWidth, float headingWidth, float radiusWidth,
            out float left, out float right)
        {
            // Example: row 300, radius 40.2 gives right = 41 + 5 = 46. Heading 80.5 gives left =
            // 81 + 5 = 86, leaving 168. With a row of 40, right is 40, left is 0 and the result is
            // 0.
            right = Mathf.Min(rowWidth, Mathf.Ceil(radiusWidth) + Gap);
            left = Mathf.Min(rowWidth - right, Mathf.Ceil(headingWidth) + Gap);
            return rowWidth - left - right;
        }

        // Remove only the generated prefix from a truncated row.
        internal static string CompactName(string name, string customName, string systemPrefix)
        {
            // Returns the name unchanged when it is custom, there is no prefix, it is not longer
            // than the prefix, or it does not start with it. With prefix "Alpha ", "Alpha II"
            // becomes "II", and a name equal to the prefix is kept whole.
            if (!string.IsNullOrEmpty(customName) || string.IsNullOrEmpty(systemPrefix) ||
                name == null || name.Length <= systemPrefix.Length ||
                !name.StartsWith(systemPrefix, StringComparison.Ordinal)) return name;
            return name.Substring(systemPrefix.Length);
        }

        internal void Restore()
        {
            if (label == null) return;
            RectTransform labelRect = label.rectTransform;
            labelRect.anchorMin = nativeAnchorMin;
            labelRect.sizeDelta = nativeSize;
            labelRect.anchoredPosition = nativePosition;
            label.horizontalOverflow = nativeWrap;
            label.verticalOverflow = nativeVerticalWrap;
            label.truncateWithEllipsis = nativeEllipsis;
            if (positionLocalizer != null) positionLocalizer.enabled = true;
            positionLocalizer = null;
            // Clearing label stops LateUpdate layout and makes the next Show capture native state
            // again.
            label = heading = radius = null;
            parent = null;
            fullRelationship = null;
            gameObject.SetActive(false);
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (label == null || tip != null) return;
            tip = Instantiate<UIButtonTip>(Configs.builtin.uiButtonTipPrefab, transform);
            // Rich text is turned off so the relationship text appears literally.
            tip.subTextComp.supportRichText = false;
            UpdateTip();
        }

        private void UpdateTip()
        {
            tip.SetTip(false, "轨道半径", "{0}", 4, new Vector2(-6f, 0f), 240,
                transform, "", fullRelationship);
        }

        public void OnPointerExit(PointerEventData eventData) => CloseTip();
        private void OnEnable() { Localization.OnLanguageChange += RequestLayout; RequestLayout(); }
        /// <summary>
        /// Unsubscribing here keeps hidden rows from reacting to language changes, and any open
        /// tooltip is destroyed.
        /// </summary>
        private void OnDisable() { Localization.OnLanguageChange -= RequestLayout; CloseTip(); }
        private void RequestLayout() => layoutPending = true;
        /// <summary>
        /// Several size changes in one frame are merged into a single ApplyLayout in LateUpdate.
        /// </summary>
        private void OnRectTransformDimensionsChange() => RequestLayout();

        private void LateUpdate()
        {
            if (layoutPending && label != null) ApplyLayout();
        }

        private void CloseTip()
        {
            if (tip == null) return;
            Destroy(tip.gameObject);
            tip = null;
        }
    }
}
