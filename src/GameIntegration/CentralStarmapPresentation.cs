/*
 * Shows a card listing the members of a central multi-star system, once over the star map and once
 * inside the star detail panel, through postfixes on native update and close methods. Each refresh
 * picks a star, checks that it belongs to the current galaxy and has a central system, then reuses
 * or rebuilds the card under the current parent and refreshes it. Any other case hides the card.
 * Cards take their text style from a native Text, rebuild their text only when the system, name or
 * language changes, and reflow row heights to fit.
 */
using System.Text;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TitanWorlds.UI;

namespace TitanWorlds.GameIntegration;

// Member cards follow the native map and star detail updates.  Visible text
// follows the active language.
internal static class CentralStarmapPresentation
{
    /// <summary>
    /// One card per view. A card survives Hide and is rebuilt only when its parent changes.
    /// </summary>
    static MemberCard _map, _detail;

    /// <summary>
    /// Returns the number of patched methods. The local Patch helper always targets the
    /// parameterless overload.
    /// </summary>
    internal static int Install(Harmony harmony)
    {
        var type = typeof(CentralStarmapPresentation);
        Patch(typeof(UIStarmap), "_OnLateUpdate", nameof(RefreshMap));
        Patch(typeof(UIStarmap), "_OnClose", nameof(HideMap));
        Patch(typeof(UIStarDetail), "_OnUpdate", nameof(RefreshDetail));
        Patch(typeof(UIStarDetail), "_OnClose", nameof(HideDetail));
        return 4;

        void Patch(System.Type original, string name, string postfix)
        {
            harmony.Patch(PatchHelpers.DeclaredMethod(original, name, System.Type.EmptyTypes), postfix: PatchHelpers.Hook(type, postfix));
        }
    }

    internal static void DisposeAll()
    {
        _map?.Dispose();
        _detail?.Dispose();
        _map = null;
        _detail = null;
    }

    static void RefreshMap(UIStarmap __instance)
    {
        // Star priority: focused star, then viewed system, then viewed star, then the local star.
        var star = __instance.focusStar?.star ?? __instance.viewStarSystem ?? __instance.viewStar ?? GameMain.localStar;
        if (!__instance.active || __instance.routeSelectMode != UIStarmap.RouteSelectMode.None ||
            !TryGetSystem(star, out var system))
        { HideMap(); return; }
        var style = UIRoot.instance?.uiGame?.starDetail?.typeText;
        // With no style source or canvas this returns without hiding, so the card keeps its
        // previous state.
        if (style == null || __instance.screenCanvas == null) return;
        Show(ref _map, __instance.screenCanvas.transform, style, system, false);
    }

    static void RefreshDetail(UIStarDetail __instance)
    {
        // Shown only while the base-info tab is highlighted.
        if (!__instance.active || __instance.baseInfoBtn?.highlighted != true || !TryGetSystem(__instance.star, out var system))
        { HideDetail(); return; }
        if (__instance.typeText == null || __instance.rectTrans == null) return;
        Show(ref _detail, __instance.rectTrans, __instance.typeText, system, true);
    }

    static bool TryGetSystem(StarData star, out CentralMultiStarSystem system)
    {
        system = null;
        // Rejects a star whose galaxy is not the current game galaxy before looking up its system.
        return star != null && star.galaxy == GameMain.data?.galaxy && CentralMultiStarRuntime.TryGet(star, out system);
    }

    static void Show(ref MemberCard card, Transform parent, Text style, CentralMultiStarSystem system, bool inStarDetails)
    {
        // A card whose parent has been replaced is destroyed and rebuilt under the new parent.
        if (card == null || !card.IsUnder(parent))
        {
            card?.Dispose();
            card = new MemberCard(parent, style, inStarDetails);
        }
        card.Show(system);
    }

    static void HideMap() => _map?.Hide();
    static void HideDetail() => _detail?.Hide();

    // Both cards share a single dynamic-height row layout rather than fixed
    // label geometry.
    sealed class MemberCard
    {
        const float RowMinimumHeight = 23f;
        const float TextPadding = 4f;
        const float CardPadding = 7f;

        readonly RectTransform _root;
        readonly Text[] _rows;
        readonly bool _inStarDetails;
        CentralMultiStarSystem _system;
        string _name;
        int _language;

        internal MemberCard(Transform parent, Text style, bool inStarDetails)
        {
            _inStarDetails = inStarDetails;
            // Detail card: pivot top-right at the parent's top-left, so it sits 8 px to the left
            // of the panel. Map card: centered, 18 px below the canvas top.
            _root = SetupControls.Node(parent, inStarDetails ? "Titan Worlds central members detail" : "Titan Worlds central members");
            if (inStarDetails)
            {
                _root.anchorMin = _root.anchorMax = new Vector2(0f, 1f);
                _root.pivot = new Vector2(1f, 1f);
                _root.anchoredPosition = new Vector2(-8f, -6f);
                _root.sizeDelta = new Vector2(338f, 0f);
            }
            else
            {
                _root.anchorMin = _root.anchorMax = new Vector2(.5f, 1f);
                _root.pivot = new Vector2(.5f, 1f);
                _root.anchoredPosition = new Vector2(0f, -18f);
                _root.sizeDelta = new Vector2(492f, 0f);
            }
            SetupControls.Background(_root, SetupControls.Panel).raycastTarget = false;
            // Detail mode needs a header, up to four member rows and a luminosity row. Map mode
            // needs a header and one summary line.
            _rows = new Text[inStarDetails ? 6 : 2];
            var controls = new SetupControls(style);
            for (var i = 0; i < _rows.Length; i++)
            {
                var row = _rows[i] = controls.Label(_root, "", i == 0 ? 16 : 15, i == 0 ? SetupControls.Accent : SetupControls.Muted);
                // The header may overflow vertically instead of being clipped.
                if (i == 0) row.verticalOverflow = VerticalWrapMode.Overflow;
                row.alignment = inStarDetails ? TextAnchor.MiddleLeft : TextAnchor.MiddleCenter;
                var rt = row.rectTransform;
                rt.anchorMin = new Vector2(0f, 1f);
                rt.anchorMax = Vector2.one;
                // Fixed initial layout; FitRows replaces it on every text change.
                rt.offsetMin = new Vector2(10f, -CardPadding - ((i + 1) * RowMinimumHeight));
                rt.offsetMax = new Vector2(-10f, -CardPadding - (i * RowMinimumHeight));
            }
        }

        internal bool IsUnder(Transform parent) => _root != null && _root.parent == parent;

        internal void Show(CentralMultiStarSystem system)
        {
            // Reactivated on every call, even when the cached text is reused.
            if (!_root.gameObject.activeSelf) _root.gameObject.SetActive(true);
            var n = system.Host.displayName;
            var language = Localization.CurrentLanguageLCID;
            // The text is rebuilt only when the system reference, display name or language
            // changes.
            if (ReferenceEquals(_system, system) && _name == n && _language == language) return;
            _system = system;
            _name = n;
            _language = language;
            // LCID 0x804 selects the Chinese strings.
            var zh = language == 0x804;
            var stars = system.VisualMembers.Length;
            _rows[0].text = zh ? $"中心 {stars} 星" : $"Central system · {stars} stars";
            // Example: 3 stars in detail mode fill rows 1–3 with members and row 4 with
            // luminosity, so 5 rows show and row 5 is hidden.
            var shown = _inStarDetails ? stars + 2 : 2;
            if (_inStarDetails)
            {
                for (var i = 0; i < stars; i++)
                {
                    var s = system.VisualMembers[i];
                    // Member letters start at A here because the host is listed too. With six
                    // rows, detail mode requires at most four members.
                    _rows[i + 1].text = $"{n} {(char)('A' + i)} · {s.typeString}  {s.mass:0.00} M";
                }
                _rows[stars + 1].text = $"{(zh ? "合计光度" : "Total luminosity")} {system.Contract.TotalLuminosity:0.000} L";
            }
            else
            {
                var text = new StringBuilder(96);
                for (var i = 0; i < stars; i++)
                {
                    if (i > 0) text.Append("   ·   ");
                    text.Append((char)('A' + i)).Append(' ').Append(system.VisualMembers[i].typeString);
                }
                _rows[1].text = text.ToString();
            }
            FitRows(shown);
        }

        /// <summary>
        /// Stacks the shown rows from the top and deactivates the rest. Each row takes max(23,
        /// ceil(preferredHeight) + 4). Example: two short rows give y = 7 + 23 + 23 = 53 and a card
        /// height of 60.
        /// </summary>
        void FitRows(int shownRows)
        {
            var y = CardPadding;
            for (var i = 0; i < _rows.Length; i++)
            {
                var row = _rows[i];
                var shown = i < shownRows;
                row.gameObject.SetActive(shown);
                if (!shown) continue;
                var height = Mathf.Max(RowMinimumHeight, Mathf.Ceil(row.preferredHeight) + TextPadding);
                row.rectTransform.offsetMax = new Vector2(-10f, -y);
                y += height;
                row.rectTransform.offsetMin = new Vector2(10f, -y);
            }
            _root.sizeDelta = new Vector2(_root.sizeDelta.x, y + CardPadding);
        }

        /// <summary>
        /// Hide only deactivates, so the next Show reuses the card and its cached text.
        /// </summary>
        internal void Hide() { if (_root != null && _root.gameObject.activeSelf) _root.gameObject.SetActive(false); }
        internal void Dispose() { if (_root != null) Object.Destroy(_root.gameObject); }
    }
}
