/*
 * Draws a small rounded badge beside star-map name labels: a size-tier pill on planets, and a
 * member-count pill on stars whose system reports two or more members. Harmony postfixes on the
 * planet and star label lifecycle call the update methods on init and on each late update. They
 * hide the pill when a label is freed or closed. Badge state is kept per star map, with one skin
 * and one lazily built pill per name Text, and is destroyed when that map is freed or destroyed,
 * or all at once by DisposeAll. Each update first asks the pill's layout whether its inputs
 * changed, so unchanged labels cost only that check.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TitanWorlds.Models;
using TitanWorlds.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration
{
    internal static class StarmapBadgePatches
    {
        /// <summary>
        /// Keyed by map instance; entries are created on first use by For and removed only by
        /// Release or DisposeAll.
        /// </summary>
        private static readonly Dictionary<UIStarmap, MapBadges> Maps =
            new Dictionary<UIStarmap, MapBadges>();

        /// <summary>
        /// Returns how many hooks it registered; the constant 9 equals the patches made below and
        /// must be kept equal when one is added or removed.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var owner = typeof(StarmapBadgePatches);
            PatchHelpers.Postfix(harmony, typeof(UIStarmapPlanet), "_OnInit",
                owner, nameof(UpdatePlanet));
            PatchHelpers.Postfix(harmony, typeof(UIStarmapPlanet), "_OnLateUpdate",
                owner, nameof(UpdatePlanet));
            PatchHelpers.Postfix(harmony, typeof(UIStarmapPlanet), "_OnFree",
                owner, nameof(ResetPlanet));
            PatchHelpers.Postfix(harmony, typeof(UIStarmapStar), "_OnInit",
                owner, nameof(UpdateStar));
            // This hook is built by hand so its priority can be set; 0 is Harmony's lowest
            // priority, so this postfix runs after higher-priority postfixes on the star's late
            // update.
            var compass = PatchHelpers.Hook(owner, nameof(UpdateStar));
            compass.priority = 0;
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmapStar), "_OnLateUpdate"),
                postfix: compass);
            PatchHelpers.Postfix(harmony, typeof(UIStarmapStar), "_OnClose",
                owner, nameof(ResetStar));
            PatchHelpers.Postfix(harmony, typeof(UIStarmapStar), "_OnFree",
                owner, nameof(ResetStar));
            PatchHelpers.Postfix(harmony, typeof(UIStarmap), "_OnFree",
                owner, nameof(Release));
            PatchHelpers.Postfix(harmony, typeof(UIStarmap), "_OnDestroy",
                owner, nameof(Release));
            return 9;
        }

        /// <summary>
        /// Lazily creates the badge state for a map, so the first label update on a new map also
        /// builds its skin.
        /// </summary>
        private static MapBadges For(UIStarmap map)
        {
            if (!Maps.TryGetValue(map, out var badges))
            {
                badges = new MapBadges(map);
                Maps.Add(map, badges);
            }
            return badges;
        }

        /// <summary>
        /// Creates the map's badge state if needed, so callers get the same skin the badges draw
        /// with.
        /// </summary>
        internal static DspSkin SkinFor(UIStarmap map) => For(map).Skin;

        private static void UpdatePlanet(UIStarmapPlanet __instance)
        {
            var planet = __instance.planet;
            var name = __instance.nameText;
            // Labels without data or a map return before any badge state is created for them.
            if (planet == null || name == null || __instance.starmap == null)
                return;
            var badges = For(__instance.starmap);
            var pill = badges.For(name);
            // Whether the bubble button is showing; it feeds both the change check and the pill's
            // horizontal offset.
            bool bubble = __instance.bubbleBtn != null && __instance.bubbleBtn.gameObject.activeSelf;
            // When id, text, bubble state, font and language all match the last call, the pill is
            // left exactly as it is, which keeps this every-frame postfix cheap.
            if (!pill.Layout.Changed(planet.id, name.text, bubble, name.font,
                Localization.CurrentLanguageLCID)) return;
            if (!PlanetSizeBadgeLayout.TryFormat(planet.realRadius,
                planet.type == EPlanetType.Gas, planet.gasItems,
                out var label, out _, out _, out int tier))
            {
                // A planet whose size cannot be formatted has its pill hidden rather than left
                // showing an older label.
                pill.Hide();
                return;
            }
            DspTheme.SizeBadgeTierColors(tier, out var fill, out var border, out var ink);
            pill.Show(badges.Skin, name, bubble, label, fill, border, ink);
        }

        private static void UpdateStar(UIStarmapStar __instance)
        {
            var star = __instance.star;
            var name = __instance.nameText;
            if (star == null || name == null || __instance.starmap == null)
                return;
            var badges = For(__instance.starmap);
            var pill = badges.For(name);
            bool bubble = __instance.bubbleBtn != null && __instance.bubbleBtn.gameObject.activeSelf;
            int locale = Localization.CurrentLanguageLCID;
            if (!pill.Layout.Changed(star.id, name.text, bubble, name.font, locale)) return;
            // Single stars report 1 member, so any count below 2 hides the pill; a system
            // reporting 3 members gets a label built from 3.
            int count = StarmapFinderDataSource.GetMembers(star, out _);
            if (count < 2)
            {
                pill.Hide();
                return;
            }
            string label = StarmapBadgeLayout.StarLabel(count,
                name.font != null && name.font.HasCharacter('★'),
                locale == 2052);
            // Star pills use fixed colors instead of a tier palette.
            pill.Show(badges.Skin, name, bubble, label,
                new Color32(77, 52, 24, 248), new Color32(234, 180, 86, 255),
                new Color32(255, 226, 165, 255));
        }

        private static void ResetPlanet(UIStarmapPlanet __instance) =>
            Reset(__instance.starmap, __instance.nameText);

        private static void ResetStar(UIStarmapStar __instance) =>
            Reset(__instance.starmap, __instance.nameText);

        /// <summary>
        /// Hides the pill and resets its layout state but keeps it in the map's dictionary, so a
        /// later update of the same Text reuses its UI objects.
        /// </summary>
        private static void Reset(UIStarmap map, Text name)
        {
            if (map == null || name == null || !Maps.TryGetValue(map, out var badges) ||
                !badges.Pills.TryGetValue(name, out var pill)) return;
            pill.Hide();
            pill.Layout.Reset();
        }

        private static void Release(UIStarmap __instance)
        {
            // The entry is removed before disposing, so a later update on this map builds fresh
            // state instead of reaching destroyed objects.
            if (!Maps.TryGetValue(__instance, out var badges)) return;
            Maps.Remove(__instance);
            badges.Dispose();
        }

        internal static void DisposeAll()
        {
            foreach (var badges in Maps.Values)
                badges.Dispose();
            Maps.Clear();
        }

        private sealed class MapBadges
        {
            internal readonly DspSkin Skin;
            internal readonly Dictionary<Text, Pill> Pills = new Dictionary<Text, Pill>();

            /// <summary>
            /// The skin takes its look from the star prefab's name label, or from the player name
            /// label when no star prefab is set.
            /// </summary>
            internal MapBadges(UIStarmap map)
            {
                Skin = new DspSkin(null,
                    map.starUIPrefab != null ? map.starUIPrefab.nameText : map.playerNameText);
            }

            internal Pill For(Text name)
            {
                if (!Pills.TryGetValue(name, out var pill))
                    Pills.Add(name, pill = new Pill());
                return pill;
            }

            internal void Dispose()
            {
                foreach (var pill in Pills.Values)
                    pill.Dispose();
                Pills.Clear();
                Skin.Dispose();
            }
        }

        private sealed class Pill
        {
            internal StarmapBadgeLayout Layout;
            private RectTransform root;
            private Image face, rim;
            private Text caption;

            internal void Show(DspSkin skin, Text name, bool bubble, string label,
                Color fill, Color border, Color ink)
            {
                // UI objects are built once, on first show: a root parented to the name label and
                // anchored at its left-middle, with border and caption children filled over it
                // with zero insets.
                if (root == null)
                {
                    root = SetupControls.Node(name.transform, "Titan Worlds starmap badge");
                    root.pivot = root.anchorMin = root.anchorMax = new Vector2(0, .5f);
                    face = root.gameObject.AddComponent<Image>();
                    face.sprite = skin.PillSprite;
                    var rimNode = SetupControls.Node(root, "Border");
                    SetupControls.Fill(rimNode, 0, 0, 0, 0);
                    rim = rimNode.gameObject.AddComponent<Image>();
                    rim.sprite = skin.PillBorderSprite;
                    face.type = rim.type = Image.Type.Sliced;
                    // With raycasts off on both images and the caption, the badge never catches
                    // pointer events aimed at the label or map.
                    face.raycastTarget = rim.raycastTarget = false;
                    var captionNode = SetupControls.Node(root, "Caption");
                    SetupControls.Fill(captionNode, 0, 0, 0, 0);
                    caption = captionNode.gameObject.AddComponent<Text>();
                    caption.fontSize = 12;
                    caption.alignment = TextAnchor.MiddleCenter;
                    caption.horizontalOverflow = HorizontalWrapMode.Overflow;
                    caption.verticalOverflow = VerticalWrapMode.Overflow;
                    caption.raycastTarget = caption.supportRichText = false;
                }
                // Font and locale settings are copied on every show so the caption follows the
                // name label after a font or language change.
                caption.font = name.font;
                caption.layoutLocaleSettings = name.layoutLocaleSettings;
                caption.localeApplyCoef = name.localeApplyCoef;
                caption.useMeshGenerator = name.useMeshGenerator;
                caption.text = label;
                caption.color = ink;
                face.color = fill;
                rim.color = border;
                // Width is the caption's width rounded up plus 12, at least 27, and height is 19:
                // a 20.3-wide caption gives 33, a 10-wide one gives 27.
                root.sizeDelta = new Vector2(
                    Mathf.Max(27, Mathf.Ceil(caption.preferredWidth) + 12), 19);
                // With the anchor on the label's left edge, Offset places the pill from the
                // label's text width and the bubble state.
                root.anchoredPosition = new Vector2(
                    StarmapBadgeLayout.Offset(name.preferredWidth, bubble), 0);
                // Activation changes only when the state differs.
                if (!root.gameObject.activeSelf)
                    root.gameObject.SetActive(true);
            }

            internal void Hide()
            {
                if (root != null && root.gameObject.activeSelf)
                    root.gameObject.SetActive(false);
            }

            internal void Dispose()
            {
                Hide();
                // Destroying the root also removes its border and caption children.
                if (root != null)
                    UnityEngine.Object.Destroy(root.gameObject);
            }
        }
    }
}
