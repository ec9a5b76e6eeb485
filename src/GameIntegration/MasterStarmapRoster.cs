/*
 * Adds a row of host-star buttons to each open starmap and keeps it in step with the map every
 * frame. Harmony hooks on the starmap's late update, close and free call Refresh, Close and
 * Release, which share one Roster per starmap instance through the Rosters dictionary. Refresh
 * chooses a host star, checks it against the active galaxy with TryGetRoster, builds the Roster on
 * first use, then shows it. Close only hides the Roster, while Release and DisposeAll destroy it.
 * Clicking a button goes back through the starmap's own star click, so focus changes follow the
 * map's normal path.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TitanWorlds.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration
{
    // Shows one button per host star of the starting system on the starmap
    // while no route is being picked.
    internal static class MasterStarmapRoster
    {
        internal static int Install(Harmony harmony)
        {
            Type owner = typeof(MasterStarmapRoster);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmap), "_OnLateUpdate", Type.EmptyTypes), postfix: PatchHelpers.Hook(owner, nameof(Refresh)));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmap), "_OnClose", Type.EmptyTypes), postfix: PatchHelpers.Hook(owner, nameof(Close)));
            // Release runs as a prefix, so the roster's objects are torn down before the starmap's
            // own free logic runs.
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmap), "_OnFree", Type.EmptyTypes), prefix: PatchHelpers.Hook(owner, nameof(Release)));
            // The returned count matches the three Patch calls above and must be kept in step if
            // one is added or removed.
            return 3;
        }

        internal static void DisposeAll()
        {
            // Each roster destroys its root object before the dictionary is emptied, so no panel
            // outlives its entry.
            foreach (Roster roster in Rosters.Values) roster.Dispose();
            Rosters.Clear();
        }

        /// <summary>
        /// Keyed by starmap instance. Entries are created lazily in Refresh and removed only by
        /// Release or DisposeAll.
        /// </summary>
        private static readonly Dictionary<UIStarmap, Roster> Rosters = new Dictionary<UIStarmap, Roster>();

        private static void Refresh(UIStarmap __instance)
        {
            StarData host = __instance.focusStar?.star;
            // Fallback order: the focused star, then the viewed system, then the viewed star, then
            // the local star.
            if (host == null) host = __instance.viewStarSystem ?? __instance.viewStar ?? GameMain.localStar;
            // Any failing condition hides the panel instead of showing it: the map is inactive, a
            // route is being picked, or the host is not one of the galaxy's first count stars.
            if (!__instance.active || __instance.routeSelectMode != UIStarmap.RouteSelectMode.None || !TryGetRoster(host, GameMain.data?.galaxy, out int count))
            {
                Close(__instance);
                return;
            }
            Text textStyle = UIRoot.instance?.uiGame?.starDetail?.typeText;
            // Without a text style or a canvas this returns without hiding, so an existing roster
            // keeps its last state.
            if (textStyle == null || __instance.screenCanvas == null) return;
            if (!Rosters.TryGetValue(__instance, out Roster roster))
            {
                roster = new Roster(__instance, textStyle);
                Rosters.Add(__instance, roster);
            }
            roster.Show(host, count);
        }

        private static void Close(UIStarmap __instance)
        {
            if (Rosters.TryGetValue(__instance, out Roster roster)) roster.Hide();
        }

        private static void Release(UIStarmap __instance)
        {
            if (!Rosters.TryGetValue(__instance, out Roster roster)) return;
            Rosters.Remove(__instance);
            roster.Dispose();
        }

        internal static bool TryGetRoster(StarData host, GalaxyData activeGalaxy, out int count)
        {
            // The host must be in the active galaxy, its index must fall in [0, count), and the
            // galaxy's star at that index must be the host itself. With count 3, index 2 passes
            // and index 3 fails, which leaves count at 0.
            if (activeGalaxy != null && host != null && host.galaxy == activeGalaxy &&
                MasterGalaxyAdapter.TryGetMemberCount(activeGalaxy, out count) &&
                host.index >= 0 && host.index < count &&
                activeGalaxy.stars[host.index] == host)
                return true;
            count = 0;
            return false;
        }

        private sealed class Roster
        {
            private readonly UIStarmap _map;
            private readonly RectTransform _root;
            private readonly Text _title;
            /// <summary>
            /// Four fixed slots. Show writes slots 0 to count-1, so count must not exceed four.
            /// </summary>
            private readonly Button[] _buttons = new Button[4];
            private readonly Text[] _labels = new Text[4];
            /// <summary>
            /// Last name written to each button, so label text is reassigned only when a name
            /// changes.
            /// </summary>
            private readonly string[] _displayNames = new string[4];
            private GalaxyData _galaxy;
            /// <summary>
            /// -1 means nothing is shown. Hide resets it so the next Show cannot take its early
            /// return.
            /// </summary>
            private int _selectedIndex = -1;
            private int _language;

            internal Roster(UIStarmap map, Text style)
            {
                _map = map;
                _root = SetupControls.Node(map.screenCanvas.transform, "Titan Worlds starting-system hosts");
                _root.anchorMin = _root.anchorMax = new Vector2(0.5f, 1f);
                _root.pivot = new Vector2(0.5f, 1f);
                _root.anchoredPosition = new Vector2(0f, -18f);
                _root.sizeDelta = new Vector2(474f, 67f);
                // The background does not take raycasts, so only the buttons react to the pointer.
                SetupControls.Background(_root, SetupControls.Panel).raycastTarget = false;
                SetupControls controls = new SetupControls(style);
                RectTransform body = SetupControls.Column(_root, "Hosts", 3f);
                SetupControls.Fill(body, 8f, 6f, 8f, 5f);
                _title = controls.Label(body, "", 16, SetupControls.Accent);
                _title.alignment = TextAnchor.MiddleCenter;
                _title.verticalOverflow = VerticalWrapMode.Overflow;
                SetupControls.Size(_title.rectTransform, 18f, 0f);
                RectTransform row = SetupControls.Row(body);
                for (int i = 0; i < _buttons.Length; i++)
                {
                    // Copies the loop variable so each click handler captures its own slot.
                    // Without the copy, every handler would see the final value, 4.
                    int index = i;
                    _buttons[i] = controls.Button(row, "", () => Select(index), 108f);
                    _labels[i] = _buttons[i].GetComponentInChildren<Text>(true);
                }
            }

            internal void Show(StarData host, int count)
            {
                // Names are checked before the early return below, so a renamed star still
                // updates. Slot 1 becomes "B · " plus the name.
                for (int i = 0; i < count; i++)
                {
                    string name = host.galaxy.stars[i].displayName ?? string.Empty;
                    if (_displayNames[i] == name) continue;
                    _displayNames[i] = name;
                    _labels[i].text = ((char)('A' + i)) + " · " + name;
                }
                int language = Localization.CurrentLanguageLCID;
                // Skips the rebuild when the galaxy, the selected star, the language and the
                // visibility are all unchanged, which is the usual case on each late update.
                if (ReferenceEquals(_galaxy, host.galaxy) && _selectedIndex == host.index && _language == language && _root.gameObject.activeSelf) return;
                _galaxy = host.galaxy;
                _language = language;
                _root.gameObject.SetActive(true);
                string title = language == 2052
                    ? "出生星系 · " + count + " 颗恒星"
                    : "Starting system · " + count + " stars";
                if (_title.text != title) _title.text = title;
                for (int i = 0; i < _buttons.Length; i++)
                {
                    bool active = i < count;
                    _buttons[i].gameObject.SetActive(active);
                    if (!active) continue;
                    // Marks the button whose slot equals the host's index as the chosen one.
                    SetupControls.Choice(_buttons[i], i == host.index);
                    _buttons[i].interactable = true;
                }
                _selectedIndex = host.index;
            }

            internal void Hide()
            {
                if (_root != null) _root.gameObject.SetActive(false);
                _selectedIndex = -1;
            }

            internal void Dispose()
            {
                foreach (Button button in _buttons) if (button != null) button.onClick.RemoveAllListeners();
                Hide();
                _galaxy = null;
                if (_root != null) UnityEngine.Object.Destroy(_root.gameObject);
            }

            private void Select(int index)
            {
                UIStarmapStar[] stars = _map.starUIs;
                if (!_map.active || _map.routeSelectMode != UIStarmap.RouteSelectMode.None ||
                    stars == null || (uint)index >= (uint)stars.Length) return;
                UIStarmapStar button = stars[index];
                // Button slots are used directly as indices into the starmap's star list. The star
                // is clicked only if it is not already focused and still passes TryGetRoster
                // against the remembered galaxy.
                if (button != null && button != _map.focusStar &&
                    TryGetRoster(button.star, _galaxy, out _)) _map.OnStarClick(button);
            }
        }
    }
}
