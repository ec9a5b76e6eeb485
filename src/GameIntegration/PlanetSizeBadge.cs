/*
 * Adds a size pill beside the planet name in the detail header and keeps it placed as the header
 * changes. UpdateFor creates one badge per header on first use and refreshes it on every call.
 * Refresh gets the label, tooltips and tier colours from PlanetSizeBadgeLayout.TryFormat and
 * forces a re-layout. UpdateLayout runs then and in each LateUpdate, but measures again only when
 * the name text, menu visibility or header width changes, or a layout is pending. ApplyLayout may
 * narrow the name editor and remember its original offset; Restore undoes that, hides the pill and
 * closes the tooltip.
 */
using System;
using TitanWorlds;
using TitanWorlds.Preview;
using TitanWorlds.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TitanWorlds.GameIntegration
{
	/// <summary>
	/// Unity runs this component's callbacks, including LateUpdate, before those of default-order
	/// scripts.
	/// </summary>
	[DefaultExecutionOrder(-10)]
	internal sealed class PlanetSizeBadge : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
	{
		private const float Height = 22f;
		private const float HorizontalPadding = 16f;

		private UIPlanetDetail detail;
		private RectTransform header, host, visualRoot, limitedName;
		/// <summary>
		/// Meaningful only while limitedName is non-null; it is the editor's offsetMax saved before
		/// trimming.
		/// </summary>
		private Vector2 originalOffsetMax;
		private DspSkin skin;
		private Image face, rim;
		private Text caption;
		private UIButtonTip tip;
		/// <summary>
		/// A null tooltipEn marks a planet without a valid size, and UpdateLayout then does
		/// nothing.
		/// </summary>
		private string tooltipEn, tooltipZh, measuredName;
		private bool layoutPending;
		private bool lastMenuActive;
		private float lastHeaderWidth;
		/// <summary>
		/// Reused buffer for GetWorldCorners, so measuring allocates no arrays.
		/// </summary>
		private readonly Vector3[] corners = new Vector3[4];

		internal static void UpdateFor(UIPlanetDetail detail)
		{
			if (detail == null || detail.nameInput == null) return;
			RectTransform header = detail.nameInput.transform.parent as RectTransform;
			if (header == null) return;
			// Searching inactive children too means repeated calls reuse the one badge even while
			// it is disabled.
			PlanetSizeBadge badge = header.GetComponentInChildren<PlanetSizeBadge>(true);
			if (badge == null)
			{
				// No badge is created for a missing planet. An existing badge still refreshes and
				// hides itself.
				if (detail.planet == null) return;
				RectTransform node = SetupControls.Node(header, "Titan Worlds planet size");
				badge = node.gameObject.AddComponent<PlanetSizeBadge>();
				badge.Initialize(detail, header, node);
			}
			badge.Refresh();
		}

		private void Initialize(UIPlanetDetail owner, RectTransform parent, RectTransform rect)
		{
			detail = owner;
			header = parent;
			host = rect;
			// Anchoring at the header's bottom-left with a left-middle pivot makes
			// anchoredPosition the pill's left edge and vertical centre, measured from the
			// header's minimum corner.
			host.anchorMin = host.anchorMax = Vector2.zero;
			host.pivot = new Vector2(0f, 0.5f);

			visualRoot = SetupControls.Node(host, "Size pill");
			SetupControls.Fill(visualRoot, 0f, 0f, 0f, 0f);
			face = visualRoot.gameObject.AddComponent<Image>();
			// Only the face receives pointer events, which drive the tooltip; the rim and caption
			// let rays pass through.
			face.raycastTarget = true;
			RectTransform border = SetupControls.Node(visualRoot, "Border");
			SetupControls.Fill(border, 0f, 0f, 0f, 0f);
			rim = border.gameObject.AddComponent<Image>();
			rim.raycastTarget = false;
			skin = new DspSkin(null, detail.nameInput.textComponent);
			face.sprite = skin.PillSprite;
			rim.sprite = skin.PillBorderSprite;
			face.type = rim.type = Image.Type.Sliced;

			RectTransform textNode = SetupControls.Node(visualRoot, "Multiplier");
			SetupControls.Fill(textNode, 0f, 0f, 0f, 0f);
			caption = textNode.gameObject.AddComponent<Text>();
			caption.fontSize = 14;
			caption.alignment = TextAnchor.MiddleCenter;
			caption.horizontalOverflow = HorizontalWrapMode.Wrap;
			caption.verticalOverflow = VerticalWrapMode.Truncate;
			caption.truncateWithEllipsis = true;
			caption.supportRichText = false;
			caption.raycastTarget = false;
		}

		private void Refresh()
		{
			PlanetData planet = detail.planet;
			string label;
			int tier;
			if (planet == null || !PlanetSizeBadgeLayout.TryFormat(
				    planet.realRadius, planet.type == EPlanetType.Gas, planet.gasItems,
				    out label, out tooltipEn, out tooltipZh, out tier))
			{
				// Clearing the tooltips keeps UpdateLayout idle until a later Refresh succeeds.
				tooltipEn = tooltipZh = null;
				Restore();
				return;
			}
			caption.text = label;
			Color face, border, text;
			DspTheme.SizeBadgeTierColors(tier, out face, out border, out text);
			this.face.color = face;
			rim.color = border;
			caption.color = text;
			// Forces a re-measure even when name, menu and width are unchanged, because the label
			// width may differ.
			RequestLayout();
			UpdateLayout();
		}

		private void LateUpdate()
		{
			UpdateLayout();
		}

		private void UpdateLayout()
		{
			if (tooltipEn == null || detail == null) return;
			InputField input = detail.nameInput;
			// While the name is edited or hidden, the pill is removed and any trim undone, so the
			// editor has its full width.
			if (input == null || Editing(input) || !input.isActiveAndEnabled || !isActiveAndEnabled)
			{
				Restore();
				return;
			}
			// The editable name is rendered with UIInputField's overText,
			// while the InputField's own text is left as the actual editor.
			Text name = detail.nameUIInput != null && detail.nameUIInput.overText != null
				? detail.nameUIInput.overText : input.textComponent;
			Text style = input.textComponent != null ? input.textComponent : detail.typeText;
			if (name == null || style == null) { Restore(); return; }
			RectTransform menu = detail.menuButton != null ? detail.menuButton.transform as RectTransform : null;
			bool activeMenu = menu != null && menu.gameObject.activeInHierarchy;
			float width = header.rect.width;
			// Skips the layout when nothing it depends on has changed since the last pass.
			if (!layoutPending && measuredName == name.text && lastMenuActive == activeMenu
				&& lastHeaderWidth == width)
			{
				return;
			}
			measuredName = name.text;
			lastMenuActive = activeMenu;
			lastHeaderWidth = width;
			ApplyLayout(input, name, style, activeMenu ? menu : null);
			layoutPending = false;
		}

		private static bool Editing(InputField input)
		{
			// Also counts focus that has been requested but not yet applied.
			return input.isFocused || input.m_ShouldActivateNextUpdate;
		}

		private void ApplyLayout(
			InputField input, Text name, Text style, RectTransform activeMenu)
		{
			// Undoing the previous trim first means the saved original and the new trim are
			// measured from the untrimmed editor and never compound.
			RestoreNameWidth();
			visualRoot.gameObject.SetActive(true);
			caption.font = style.font;
			caption.layoutLocaleSettings = style.layoutLocaleSettings;
			caption.localeApplyCoef = style.localeApplyCoef;
			caption.useMeshGenerator = style.useMeshGenerator;
			// Example: preferred width 27.3 gives ceil 28 + 16 = 44; a width of 5 gives 21, raised
			// to the 32 minimum.
			float width = Mathf.Clamp(Mathf.Ceil(caption.preferredWidth) + HorizontalPadding, 32f, 96f);

			Rect nameBounds = BoundsInHeader(((Graphic)name).rectTransform);
			float nameLayoutWidth = ((Graphic)name).rectTransform.rect.width;
			// Scales the header-space width by the share of the text rect the text fills. A
			// 200-wide rect with 100 preferred gives 100. Overflowing text uses the full width,
			// and a zero-width rect gives 0.
			float nameWidth = nameLayoutWidth > 0f
				? nameBounds.width * Mathf.Clamp01(name.preferredWidth / nameLayoutWidth) : 0f;
			float centerY = nameBounds.center.y;
			Rect menuBounds = activeMenu != null ? BoundsInHeader(activeMenu) : default;
			// The menu button limits the pill only when it vertically overlaps the pill's 22-unit
			// row.
			bool menuRow = activeMenu != null && PlanetSizeBadgeLayout.MenuLimitsRow(
				centerY - Height / 2f, centerY + Height / 2f, menuBounds.yMin, menuBounds.yMax);
			Rect bounds = header.rect;
			float headerLeft = bounds.xMin + PlanetSizeBadgeLayout.EdgePadding;
			PlanetSizeBadgeLayout.ComputePosition(
				headerLeft, bounds.xMax, nameBounds.xMin, nameWidth, menuBounds.xMin,
				menuRow, width, out float badgeX, out float maxNameRight, out bool fits);
			// Hides the pill when fitting it would shrink the name to nothing or push it past the
			// header's left padding.
			if (!fits && maxNameRight <= Mathf.Max(nameBounds.xMin, headerLeft))
			{
				Restore();
				return;
			}

			if (!fits)
			{
				// Narrow the name editor so the pill does not overlap the title.
				RectTransform editor = input.transform as RectTransform;
				// Converts the allowed right edge from header space into the editor's local space;
				// trim is how far the editor reaches beyond it.
				Vector3 limitLocal = editor.InverseTransformPoint(header.TransformPoint(new Vector3(maxNameRight, centerY)));
				float trim = editor.rect.xMax - limitLocal.x;
				if (trim > 0f)
				{
					limitedName = editor;
					originalOffsetMax = editor.offsetMax;
					editor.offsetMax = originalOffsetMax - new Vector2(trim, 0f);
				}
			}
			host.sizeDelta = new Vector2(width, Height);
			host.anchoredPosition = new Vector2(badgeX - bounds.xMin, centerY - bounds.yMin);
			// An open tooltip follows the new size and whether the name is now trimmed.
			if (tip != null) UpdateTip();
		}

		/// <summary>
		/// Returns the axis-aligned box of the rect's four corners in header space, which also
		/// holds when the rect is rotated or scaled.
		/// </summary>
		private Rect BoundsInHeader(RectTransform rect)
		{
			rect.GetWorldCorners(corners);
			Vector2 min = header.InverseTransformPoint(corners[0]);
			Vector2 max = min;
			for (int i = 1; i < corners.Length; i++)
			{
				Vector2 point = header.InverseTransformPoint(corners[i]);
				min = Vector2.Min(min, point);
				max = Vector2.Max(max, point);
			}
			return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
		}

		private void RestoreNameWidth()
		{
			if (limitedName != null) limitedName.offsetMax = originalOffsetMax;
			limitedName = null;
		}

		private void Restore()
		{
			RestoreNameWidth();
			CloseTip();
			if (visualRoot != null && visualRoot.gameObject.activeSelf) visualRoot.gameObject.SetActive(false);
			// Marks the layout stale, so the next visible pass measures again.
			RequestLayout();
		}

		public void OnPointerEnter(PointerEventData eventData)
		{
			// At most one tooltip exists. None opens while the pill is hidden, the name is edited
			// or the prefab is unavailable.
			if (tip != null || !visualRoot.gameObject.activeInHierarchy || Editing(detail.nameInput)
				|| Configs.builtin == null || Configs.builtin.uiButtonTipPrefab == null)
			{
				return;
			}
			// Parenting to the badge ties the tooltip's lifetime and position to the pill.
			tip = Object.Instantiate(Configs.builtin.uiButtonTipPrefab, base.transform);
			tip.titleComp.supportRichText = false;
			tip.subTextComp.supportRichText = false;
			UpdateTip();
		}

		private void UpdateTip()
		{
			bool zh = Localization.CurrentLanguageLCID == 2052;
			float y = 6f;
			if (detail.baseInfoBtn != null && detail.baseInfoBtn.gameObject.activeInHierarchy)
			{
				RectTransform button = (RectTransform)detail.baseInfoBtn.transform;
				// Raises the tooltip by how far the base-info button's top exceeds the pill's top.
				// Example: 30 against 11 gives y = 6 + 19 = 25.
				y += Mathf.Max(0f, BoundsInHeader(button).yMax - BoundsInHeader(host).yMax);
			}
			// When the name is narrowed, the full planet name is shown as the tip title.
			string title = limitedName != null ? detail.planet.displayName : null;
			// Used when the name is not trimmed or the planet's display name is empty.
			if (string.IsNullOrEmpty(title)) title = zh ? "行星尺寸倍率" : "Planet size multiplier";
			tip.SetTip(false, "{0}", "{0}", 7, new Vector2(host.rect.width, y), 260, base.transform,
				title, zh ? tooltipZh : tooltipEn);
		}

		public void OnPointerExit(PointerEventData eventData)
		{
			CloseTip();
		}

		private void CloseTip()
		{
			if (tip == null) return;
			Destroy(tip.gameObject);
			tip = null;
		}

		private void RequestLayout()
		{
			layoutPending = true;
		}

		private void OnRectTransformDimensionsChange()
		{
			RequestLayout();
		}

		private void OnEnable()
		{
			Localization.OnLanguageChange += RequestLayout;
			RequestLayout();
		}

		private void OnDisable()
		{
			// Unsubscribing here pairs with OnEnable, so a disabled badge gets no language
			// callbacks.
			Localization.OnLanguageChange -= RequestLayout;
			Restore();
		}

		private void OnDestroy()
		{
			Restore();
			skin?.Dispose();
		}
	}

	/// <summary>
	/// Static formatting and placement math, kept apart from component state.
	/// </summary>
	internal static class PlanetSizeBadgeLayout
	{
		internal const float Gap = 6f, EdgePadding = 4f;

		// No radius value is modified here.
		internal static bool TryFormat(double realRadius, bool isGas, int[] gasItems,
			out string shortLabel, out string tooltipEn, out string tooltipZh, out int tier)
		{
			shortLabel = tooltipEn = tooltipZh = null;
			tier = 0;
			// On an invalid radius every output stays null or 0.
			if (!OrbitPreview.HasValidRadius(realRadius)) return false;
			var category = isGas ? Models.PlanetSizeCategory.GasGiant : Models.PlanetSizeCategory.Rocky;
			// Only a gas planet with exactly two gas items is reclassified; a classification error
			// keeps GasGiant.
			if (isGas && gasItems != null && gasItems.Length == 2)
			{
				try { category = Models.SizeChoices.Classify(true, gasItems); }
				catch (Validation.TitanWorldsGenerationException) { }
			}
			int baseline;
			string en, zh;
			switch (category)
			{
				case Models.PlanetSizeCategory.Rocky: baseline = 200; en = "Rocky world"; zh = "岩质星球"; break;
				case Models.PlanetSizeCategory.GasGiant: baseline = 800; en = "Gas giant"; zh = "气态巨星"; break;
				case Models.PlanetSizeCategory.IceGiant: baseline = 800; en = "Ice giant"; zh = "冰巨星"; break;
				default: baseline = 800; en = "Gas / ice giant"; zh = "气态／冰巨星"; break;
			}
			// Rounding comes before choosing the tier. Example: a rocky radius of 200.05 gives
			// 1.00025, rounded to 1.0, tier 0; 250 gives 1.25, tier 1; a gas radius of 3200 gives
			// 4.0, tier 2.
			double ratio = Math.Round(realRadius / baseline, 3);
			shortLabel = PreviewHighlights.FormatMultiplier(ratio, realRadius);
			tier = ratio >= 4 ? 2 : ratio > 1 ? 1 : 0;
			// The invariant culture keeps the decimal point fixed across locales: 212.5 prints as
			// "212.5" and 200 as "200".
			string radius = Math.Round(realRadius, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
			tooltipEn = en + " · " + shortLabel + " (effective radius " + radius + " m)";
			tooltipZh = zh + " · " + shortLabel + "（有效半径 " + radius + " m）";
			return true;
		}

		internal static bool MenuLimitsRow(
			float rowBottom, float rowTop, float menuBottom, float menuTop)
		{
			// Strict overlap: a row spanning 0–22 and a menu spanning 22–40 only touch, so the
			// menu is ignored.
			return Math.Max(rowBottom, menuBottom) < Math.Min(rowTop, menuTop);
		}

		// Prefer immediately after the full Name/Type pair. If that no longer
		// fits, fall back to a gap immediately left of the menu button, and let
		// the caller reserve the title's own end as the final option.
		internal static void ComputePosition(
			float headerLeft, float headerRight, float nameLeft, float namePreferredWidth,
			float menuLeft, bool menuActive, float badgeWidth, out float badgeX,
			out float maxNameRight, out bool fitsInline)
		{
			float badgeLimit = (menuActive ? Math.Min(headerRight, menuLeft) : headerRight) - Gap;
			float preferred = Math.Max(nameLeft, nameLeft + namePreferredWidth + Gap);
			float maxPosition = badgeLimit - badgeWidth;
			// Example: header 4–300, name at 10 with width 200, pill 44, no menu. Limit is 294,
			// preferred 216 and max 250, so it fits, with badgeX 216 and maxNameRight 210. At name
			// width 260, preferred 276 exceeds 250, so badgeX is 250 and the caller trims the name
			// to 244.
			fitsInline = preferred >= headerLeft && preferred <= maxPosition + 0.01f;
			// When the pill is wider than the free space, it is pinned at headerLeft.
			badgeX = Math.Max(headerLeft, Math.Min(preferred, maxPosition));
			maxNameRight = Math.Max(nameLeft, badgeX - Gap);
		}
	}
}
