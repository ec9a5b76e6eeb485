/*
 * Hides the visuals of any star that VirtualAnchorRuntime.IsAnchor reports as the anchor and shows
 * a small diamond marker and localized anchor text in its place, across the 3D world, the star
 * map, the preview map, space guides, the star detail panel, cursor text and the planet globe.
 * Install attaches Harmony postfixes and one transpiler. On each game refresh these look up or
 * create a per-object state in weak tables, apply the anchor look, or put back the saved native
 * values when the object stops showing the anchor. Every state goes through Track into a weak
 * list, so DisposeAll can restore them all and then clear the tables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Plugin;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration
{
    /// <summary>Presents the pure rogue anchor as a stationary marker in native game surfaces.</summary>
    internal static class VirtualAnchorPresentation
    {
        private const string AnchorNameEn = "Rogue system";
        private const string AnchorNameZh = "流浪系统";
        private const string AnchorLabelEn = "Rogue system · virtual anchor";
        private const string AnchorLabelZh = "流浪系统 · 虚拟锚点";
        private const string AnchorTypeEn = "Stationary virtual anchor";
        private const string AnchorTypeZh = "静止虚拟锚点";
        private const string StartingWorldAnchorEn = "Starting world\nRogue system · virtual anchor";
        private const string StartingWorldAnchorZh = "即将登陆\n流浪系统 · 虚拟锚点";
        private const string RogueSuffixEn = " · Rogue system";
        private const string RogueSuffixZh = " · 流浪系统";
        /// <summary>
        /// Color given to every outline bar of every diamond marker.
        /// </summary>
        private static readonly Color AnchorColor = new Color(0.6f, 0.79f, 0.87f, 0.94f);
        /// <summary>
        /// Reflection handle to UIVirtualStarmap's private starPool list, which ResetPreviewMap
        /// reads to get the preview nodes.
        /// </summary>
        private static readonly FieldInfo VirtualNodes = AccessTools.Field(typeof(UIVirtualStarmap), "starPool");
        /// <summary>
        /// The weak tables below map game objects to the state that remembers their native values;
        /// an entry goes away with its key object and never keeps that object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Renderer, RendererState> RendererStates = new ConditionalWeakTable<Renderer, RendererState>();
        private static readonly ConditionalWeakTable<StarSimulator, WorldState> WorldStates = new ConditionalWeakTable<StarSimulator, WorldState>();
        private static readonly ConditionalWeakTable<object, Diamond> Markers = new ConditionalWeakTable<object, Diamond>();
        private static readonly ConditionalWeakTable<UIVirtualStarmap, PreviewMapState> PreviewMaps = new ConditionalWeakTable<UIVirtualStarmap, PreviewMapState>();
        private static readonly ConditionalWeakTable<UIStarDetail, DetailState> Details = new ConditionalWeakTable<UIStarDetail, DetailState>();
        private static readonly ConditionalWeakTable<Text, LabelState> Labels = new ConditionalWeakTable<Text, LabelState>();
        private static readonly ConditionalWeakTable<UIVirtualStarmap.StarNode, PreviewLabelState> PreviewLabels = new ConditionalWeakTable<UIVirtualStarmap.StarNode, PreviewLabelState>();
        private static readonly ConditionalWeakTable<UISpaceGuideEntry, GuideState> GuideEntries = new ConditionalWeakTable<UISpaceGuideEntry, GuideState>();
        /// <summary>
        /// Weak references to every state made through Track; DisposeAll walks this list to restore
        /// whatever is still alive. A count of zero also lets the refresh hooks skip work, since
        /// nothing can have been changed yet.
        /// </summary>
        private static readonly List<WeakReference<IRestore>> Restores = new List<WeakReference<IRestore>>();

        internal static int Install(Harmony harmony)
        {
            var present = typeof(VirtualAnchorPresentation);
            PatchHelpers.Postfix(harmony, typeof(StarSimulator), nameof(StarSimulator.SetStarData), present, nameof(RefreshWorldStar));
            PatchHelpers.Postfix(harmony, typeof(StarSimulator), nameof(StarSimulator.UpdateUniversalPosition), present, nameof(RefreshWorldStar));
            PatchHelpers.Postfix(harmony, typeof(StarSimulator), "LateUpdate", present, nameof(RefreshWorldStar));
            PatchHelpers.Postfix(harmony, typeof(UIStarmapStarObject), "_OnLateUpdate", present, nameof(RefreshMapObject));
            PatchHelpers.Postfix(harmony, typeof(UIStarmapStar), "_OnLateUpdate", present, nameof(RefreshMapLabel));
            PatchHelpers.Postfix(harmony, typeof(UIStarmapStar), "_OnClose", present, nameof(CloseMapLabel));
            PatchHelpers.Postfix(harmony, typeof(UIVirtualStarmap), "OnGalaxyDataReset", present, nameof(ResetPreviewMap));
            PatchHelpers.Postfix(harmony, typeof(UIVirtualStarmap), "_OnLateUpdate", present, nameof(RefreshPreviewMap));
            PatchHelpers.Postfix(harmony, typeof(UISpaceGuideEntry), "OnObjectChange", present, nameof(RefreshGuide));
            PatchHelpers.Postfix(harmony, typeof(UISpaceGuideEntry), "_OnLateUpdate", present, nameof(RefreshGuide));
            PatchHelpers.Postfix(harmony, typeof(UIStarDetail), nameof(UIStarDetail.OnStarDataSet), present, nameof(RefreshDetail));
            PatchHelpers.Postfix(harmony, typeof(UIStarDetail), "RefreshDynamicProperties", present, nameof(RefreshDetail));
            // The same transpiler is reused for both UIStarmap methods and for
            // UISailIndicator.DetermineVisible.
            var transpiler = PatchHelpers.Hook(present, nameof(AnchorCursorLabels));
            foreach (var method in new[] { "UpdateCursorView", "SandboxRightClickFastTravelLogic" })
            {
                harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmap), method), transpiler: transpiler);
            }
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UISailIndicator), "DetermineVisible"), transpiler: transpiler);
            PatchHelpers.Postfix(harmony, typeof(UIPlanetGlobe), "_OnUpdate", present, nameof(RefreshGlobeLabel));
            PatchHelpers.Postfix(harmony, typeof(UIPlanetGlobe), nameof(UIPlanetGlobe.OnAstroNameChange), present, nameof(RefreshGlobeLabel));
            return 17;
        }

        /// <summary>
        /// Rewrites each call to the StarData.displayName and typeString getters into a static call
        /// to DisplayStarName or DisplayStarType. The StarData instance already on the stack
        /// becomes the static method's only argument, so no other instruction has to change.
        /// </summary>
        private static IEnumerable<CodeInstruction> AnchorCursorLabels(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            var name = PatchHelpers.DeclaredGetter(typeof(StarData), nameof(StarData.displayName));
            var type = PatchHelpers.DeclaredGetter(typeof(StarData), nameof(StarData.typeString));
            var displayName = PatchHelpers.DeclaredMethod(typeof(VirtualAnchorPresentation), nameof(DisplayStarName));
            var displayType = PatchHelpers.DeclaredMethod(typeof(VirtualAnchorPresentation), nameof(DisplayStarType));
            int names = 0;
            int types = 0;
            var result = new List<CodeInstruction>(instructions);
            foreach (var instruction in result)
            {
                if (instruction.Calls(name))
                {
                    // A plain call replaces the original getter call; the instance receiver turns
                    // into the first parameter.
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = displayName;
                    names++;
                }
                else if (instruction.Calls(type))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = displayType;
                    types++;
                }
            }
            // UpdateCursorView must contain exactly 3 name getters and 1 type getter, and the
            // other patched methods 1 name and 0 type. Any other count throws, so the patch fails
            // instead of leaving a partly rewritten method.
            bool startInfo = __originalMethod.Name == "UpdateCursorView";
            if (names != (startInfo ? 3 : 1) || types != (startInfo ? 1 : 0))
            {
                throw new InvalidOperationException("The verified navigation text getters changed in " + __originalMethod.Name + ": names=" + names + ", types=" + types + ".");
            }
            return result;
        }

        /// <summary>
        /// Called from the rewritten IL in place of the displayName getter; it gives the anchor
        /// name only for the anchor star.
        /// </summary>
        private static string DisplayStarName(StarData star)
        {
            return VirtualAnchorRuntime.IsAnchor(star) ? AnchorName() : star.displayName;
        }

        private static string DisplayStarType(StarData star)
        {
            return VirtualAnchorRuntime.IsAnchor(star) ? AnchorType() : star.typeString;
        }

        /// <summary>
        /// Registers a new state for DisposeAll. Once the list holds more than 256 references, the
        /// ones whose targets have been collected are dropped before the new one is added, which
        /// keeps the list from growing without limit.
        /// </summary>
        private static T Track<T>(T item) where T : class, IRestore
        {
            if (Restores.Count > 256)
            {
                Restores.RemoveAll(reference => !reference.TryGetTarget(out var _));
            }
            Restores.Add(new WeakReference<IRestore>(item));
            return item;
        }

        /// <summary>
        /// Returns the state remembered for a renderer, creating and tracking one on first use, and
        /// returns null for a null or destroyed renderer.
        /// </summary>
        private static RendererState GetOrCreateRendererState(Renderer renderer)
        {
            if (renderer == null)
            {
                return null;
            }
            if (!RendererStates.TryGetValue(renderer, out var state))
            {
                state = Track(new RendererState { Renderer = renderer });
                RendererStates.Add(renderer, state);
            }
            return state;
        }

        /// <summary>
        /// Hides or shows a renderer through its remembered state. A request to show a renderer
        /// that was never hidden returns early without creating any state.
        /// </summary>
        private static void HideRenderer(Renderer renderer, bool hidden)
        {
            if (renderer == null || (!hidden && Restores.Count == 0))
            {
                return;
            }
            if (!RendererStates.TryGetValue(renderer, out var state))
            {
                if (!hidden)
                {
                    return;
                }
                state = Track(new RendererState { Renderer = renderer });
                RendererStates.Add(renderer, state);
            }
            state.Hide(hidden);
        }

        /// <summary>
        /// Only deactivates an existing marker and never creates one; a marker whose object was
        /// destroyed is skipped because its Rect compares equal to null.
        /// </summary>
        private static void HideMarker(object owner)
        {
            if (Markers.TryGetValue(owner, out var marker) && marker.Rect != null && marker.Rect.gameObject.activeSelf)
            {
                marker.Rect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Runs after the simulator's data, position and late update. The first time the star is
        /// the anchor, it collects every child renderer, inactive ones included, into one
        /// WorldState; later calls reuse that array to hide or restore.
        /// </summary>
        private static void RefreshWorldStar(StarSimulator __instance)
        {
            bool hidden = VirtualAnchorRuntime.IsAnchor(__instance.starData);
            if (!hidden && Restores.Count == 0)
            {
                return;
            }
            if (!WorldStates.TryGetValue(__instance, out var state))
            {
                if (!hidden)
                {
                    return;
                }
                var renderers = __instance.GetComponentsInChildren<Renderer>(true);
                var states = new RendererState[renderers.Length];
                for (int index = 0; index < renderers.Length; index++)
                {
                    states[index] = GetOrCreateRendererState(renderers[index]);
                }
                state = Track(new WorldState { Simulator = __instance, Renderers = states });
                WorldStates.Add(__instance, state);
            }
            state.Apply(hidden);
        }

        /// <summary>
        /// Hides the star map's spot, mass and black renderers for the anchor, and puts them back
        /// once the object shows another star.
        /// </summary>
        private static void RefreshMapObject(UIStarmapStarObject __instance)
        {
            bool hidden = VirtualAnchorRuntime.IsAnchor(__instance.star);
            if (!hidden && Restores.Count == 0)
            {
                return;
            }
            HideRenderer(__instance.spotObj, hidden);
            HideRenderer(__instance.massObj, hidden);
            HideRenderer(__instance.blackObj, hidden);
        }

        /// <summary>
        /// For the anchor star it sets the name text to the anchor label and places the diamond at
        /// the star's projected coordinate. The diamond is shown only while the star is projected
        /// and its object is active in the hierarchy. For any other star the marker is hidden and
        /// the native label restored.
        /// </summary>
        private static void RefreshMapLabel(UIStarmapStar __instance)
        {
            if (!VirtualAnchorRuntime.IsAnchor(__instance.star))
            {
                if (Restores.Count > 0)
                {
                    HideMarker(__instance);
                }
                RestoreLabel(__instance.nameText);
                return;
            }
            SetLabel(__instance.nameText, AnchorLabel());
            var marker = GetMarker(__instance, __instance.nameText);
            marker.Rect.anchoredPosition = __instance.projectedCoord;
            // Comparing activeSelf first avoids calling SetActive again on every frame.
            bool visible = __instance.projected && __instance.gameObject.activeInHierarchy;
            if (marker.Rect.gameObject.activeSelf != visible)
            {
                marker.Rect.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// On close, the diamond is hidden and the label restored, so a reused map star does not
        /// keep the anchor look.
        /// </summary>
        private static void CloseMapLabel(UIStarmapStar __instance)
        {
            if (Restores.Count > 0)
            {
                HideMarker(__instance);
            }
            RestoreLabel(__instance.nameText);
        }

        /// <summary>
        /// Returns the owner's diamond, or builds a new one if there is none or Unity destroyed the
        /// old one. The stale entry has to be removed first, because ConditionalWeakTable.Add
        /// throws on a key it already holds.
        /// </summary>
        private static Diamond GetMarker(object owner, Text reference)
        {
            if (Markers.TryGetValue(owner, out var marker) && marker.Rect != null)
            {
                return marker;
            }
            Markers.Remove(owner);
            // A 12x12 rect under the reference text's parent, sharing its anchors and turned 45
            // degrees, so the square outline built below shows as a diamond.
            var rect = new GameObject("Titan Worlds virtual-anchor diamond", typeof(RectTransform)).transform as RectTransform;
            rect.SetParent(reference.transform.parent, false);
            rect.anchorMin = reference.rectTransform.anchorMin;
            rect.anchorMax = reference.rectTransform.anchorMax;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(12f, 12f);
            rect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            // Four bars outline the square. Indices 0 and 1 are the 12x2 bottom and top edges at y
            // -6 and +6; indices 2 and 3 are the 2x12 left and right edges at x -6 and +6.
            for (int index = 0; index < 4; index++)
            {
                var branch = new GameObject("Outline", typeof(RectTransform), typeof(Image));
                var branchRect = branch.transform as RectTransform;
                branchRect.SetParent(rect, false);
                bool horizontal = index < 2;
                branchRect.sizeDelta = horizontal ? new Vector2(12f, 2f) : new Vector2(2f, 12f);
                branchRect.anchoredPosition = horizontal ? new Vector2(0f, index == 0 ? -6f : 6f) : new Vector2(index == 2 ? -6f : 6f, 0f);
                var image = branch.GetComponent<Image>();
                image.color = AnchorColor;
                // The bars do not catch raycasts, so clicks still reach the map elements under
                // them.
                image.raycastTarget = false;
            }
            marker = Track(new Diamond { Rect = rect });
            Markers.Add(owner, marker);
            return marker;
        }

        /// <summary>
        /// On a galaxy reset it replaces the preview state with the node list read from starPool,
        /// then refreshes at once so the new nodes get the anchor look before the next late update.
        /// </summary>
        private static void ResetPreviewMap(UIVirtualStarmap __instance)
        {
            PreviewMaps.Remove(__instance);
            PreviewMaps.Add(__instance, new PreviewMapState { Nodes = (List<UIVirtualStarmap.StarNode>)VirtualNodes.GetValue(__instance) });
            RefreshPreviewMap(__instance);
        }

        /// <summary>
        /// Does nothing until ResetPreviewMap has stored a node list. Node 0 is treated as the
        /// birth star.
        /// </summary>
        private static void RefreshPreviewMap(UIVirtualStarmap __instance)
        {
            if (!PreviewMaps.TryGetValue(__instance, out var state) || state.Nodes == null)
            {
                return;
            }
            // The birth point is hidden only when node 0 is active and is the anchor.
            bool birth = state.Nodes.Count > 0 && state.Nodes[0].active && VirtualAnchorRuntime.IsAnchor(state.Nodes[0].starData);
            HideRenderer(__instance.starPointBirth, birth);
            // The selection point is hidden only when it is active and sits on node 0: its squared
            // distance must be under 1e-8, that is within 0.0001 units.
            bool selection = birth && __instance.starPointSelection.gameObject.activeInHierarchy &&
                             (__instance.starPointSelection.transform.localPosition - (Vector3)state.Nodes[0].starData.position).sqrMagnitude < 0.00000001f;
            HideRenderer(__instance.starPointSelection, selection);
            foreach (var node in state.Nodes)
            {
                bool hidden = node.active && VirtualAnchorRuntime.IsAnchor(node.starData);
                HideRenderer(node.pointRenderer, hidden);
                // For a node that is not the anchor, the marker is hidden and the preview text and
                // name label are restored.
                if (!hidden)
                {
                    if (Restores.Count > 0)
                    {
                        HideMarker(node);
                    }
                    if (PreviewLabels.TryGetValue(node, out var restore))
                    {
                        restore.Restore();
                    }
                    continue;
                }
                // For the anchor node, the starting-world anchor text is written into textContent
                // first, and the same string then goes to nameText through SetLabel. That call
                // saves the native text and width, and then widens the label to fit the text.
                PreviewLabels.GetValue(node, owner => Track(new PreviewLabelState { Node = owner })).Set(
                    Localization.CurrentLanguageLCID == 2052 ? StartingWorldAnchorZh : StartingWorldAnchorEn);
                SetLabel(node.nameText, node.textContent);
                var marker = GetMarker(node, node.nameText);
                // The diamond sits 18 units left of and 6 below the name text's anchored position.
                marker.Rect.anchoredPosition = node.nameText.rectTransform.anchoredPosition - new Vector2(18f, 6f);
                bool visible = __instance.gameObject.activeInHierarchy && node.nameText.gameObject.activeInHierarchy;
                if (marker.Rect.gameObject.activeSelf != visible)
                {
                    marker.Rect.gameObject.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// Star guides for the anchor show the anchor label with the circle icon. Planet guides
        /// around the anchor keep the planet name, and the rogue suffix is added only when the
        /// entry radius is not above zero. Any other guide that was changed earlier gets restored.
        /// </summary>
        private static void RefreshGuide(UISpaceGuideEntry __instance)
        {
            if (__instance.guideType == ESpaceGuideType.Star && VirtualAnchorRuntime.IsAnchor(__instance.parent.galaxy?.StarById(__instance.objId)))
            {
                GuideLabel(__instance, AnchorLabel(), true);
            }
            else if (__instance.guideType == ESpaceGuideType.Planet)
            {
                var planet = __instance.parent.galaxy?.PlanetById(__instance.objId);
                if (planet != null && VirtualAnchorRuntime.IsAnchor(planet.star))
                {
                    // A null planet display name becomes an empty string, so the length and prefix
                    // checks below still work.
                    string label = planet.displayName ?? "";
                    if (__instance.radius > 0f)
                    {
                        GuideLabel(__instance, label);
                    }
                    else
                    {
                        string suffix = Localization.CurrentLanguageLCID == 2052 ? RogueSuffixZh : RogueSuffixEn;
                        var current = __instance.nameText.text;
                        // Set is skipped when the text already reads exactly label plus suffix, so
                        // no state is created for it. For example, a 2-character name with the
                        // 15-character English suffix has to be 17 characters long, start with the
                        // name and end with the suffix.
                        if (current == null || current.Length != label.Length + suffix.Length || !current.StartsWith(label, StringComparison.Ordinal) ||
                            !current.EndsWith(suffix, StringComparison.Ordinal))
                        {
                            GuideLabel(__instance, label + suffix);
                        }
                    }
                }
                else if (GuideEntries.TryGetValue(__instance, out var restore))
                {
                    restore.Restore();
                }
            }
            else if (GuideEntries.TryGetValue(__instance, out var restore))
            {
                restore.Restore();
            }
        }

        /// <summary>
        /// Creates and tracks the entry's GuideState the first time, then applies the label, and
        /// the circle icon if asked for.
        /// </summary>
        private static void GuideLabel(UISpaceGuideEntry entry, string label, bool circle = false)
        {
            GuideEntries.GetValue(entry, owner => Track(new GuideState { Entry = owner })).Set(label, circle);
        }

        /// <summary>
        /// Applies the anchor view while the panel shows the anchor. When the panel moves to
        /// another star, Leave gives back only the name field's interactability and the icon; the
        /// saved texts are written back only by Restore.
        /// </summary>
        private static void RefreshDetail(UIStarDetail __instance)
        {
            bool hidden = VirtualAnchorRuntime.IsAnchor(__instance.star);
            if (!hidden && Restores.Count == 0)
            {
                return;
            }
            if (!Details.TryGetValue(__instance, out var state))
            {
                if (!hidden)
                {
                    return;
                }
                state = Track(new DetailState { Detail = __instance });
                Details.Add(__instance, state);
            }
            if (hidden)
            {
                state.Apply();
            }
            else
            {
                state.Leave();
            }
        }

        /// <summary>
        /// Leaves the globe alone while its name field is missing or focused, so text being edited
        /// is never overwritten. The anchor name is shown only in space at the anchor star, when
        /// there is no local planet, and without resizing the label.
        /// </summary>
        private static void RefreshGlobeLabel(UIPlanetGlobe __instance)
        {
            if (__instance.nameInput == null || __instance.nameInput.isFocused || __instance.nameInputTruncateText == null)
            {
                return;
            }
            if (GameMain.localPlanet != null || !VirtualAnchorRuntime.IsAnchor(GameMain.localStar))
            {
                RestoreLabel(__instance.nameInputTruncateText);
                return;
            }
            SetLabel(__instance.nameInputTruncateText, AnchorName(), false);
        }

        /// <summary>
        /// Gets or creates the text's LabelState and applies the label; GuideState reads the
        /// returned state to measure the new width.
        /// </summary>
        private static LabelState SetLabel(Text text, string label, bool resize = true)
        {
            var state = Labels.GetValue(text, owner => Track(new LabelState { Label = owner }));
            state.Set(label, resize);
            return state;
        }

        /// <summary>
        /// Does nothing for a null text or a text that was never relabeled.
        /// </summary>
        private static void RestoreLabel(Text text)
        {
            if (text != null && Labels.TryGetValue(text, out var state))
            {
                state.Restore();
            }
        }

        internal static string AnchorName()
        {
            // The Chinese text is chosen only when the current LCID equals 2052; every other
            // language gets English.
            return Localization.CurrentLanguageLCID == 2052 ? AnchorNameZh : AnchorNameEn;
        }

        private static string AnchorLabel()
        {
            return Localization.CurrentLanguageLCID == 2052 ? AnchorLabelZh : AnchorLabelEn;
        }

        internal static string AnchorType()
        {
            return Localization.CurrentLanguageLCID == 2052 ? AnchorTypeZh : AnchorTypeEn;
        }

        /// <summary>
        /// Restores every live state and logs any failure with a warning without stopping the loop,
        /// so one broken object cannot block the rest. Every table is then emptied, so later
        /// refreshes start from native values.
        /// </summary>
        internal static void DisposeAll()
        {
            foreach (var reference in Restores)
            {
                if (!reference.TryGetTarget(out var restore))
                {
                    continue;
                }
                try
                {
                    restore.Restore();
                }
                catch (Exception ex)
                {
                    TitanWorldsPlugin.SafeLogWarning("TW_ANCHOR_PRESENTATION_RESTORE_FAILED " + ex.Message);
                }
            }
            Restores.Clear();
            RendererStates.Clear();
            WorldStates.Clear();
            Markers.Clear();
            PreviewMaps.Clear();
            Details.Clear();
            Labels.Clear();
            PreviewLabels.Clear();
            GuideEntries.Clear();
        }

        /// <summary>
        /// Remembers a renderer's native enabled flag across repeated hide requests.
        /// </summary>
        private sealed class RendererState : IRestore
        {
            internal Renderer Renderer;
            private bool _hidden;
            private bool _enabled;
            internal void Hide(bool hidden)
            {
                if (Renderer == null)
                {
                    return;
                }
                if (hidden)
                {
                    // The native flag is saved only on the change from shown to hidden; otherwise
                    // a second hide would save the already disabled value.
                    if (!_hidden)
                    {
                        _enabled = Renderer.enabled;
                    }
                    _hidden = true;
                    if (Renderer.enabled)
                    {
                        Renderer.enabled = false;
                    }
                }
                else
                {
                    Restore();
                }
            }
            /// <summary>
            /// Writes the saved flag back only while hidden, and it also serves as the un-hide path
            /// in Hide.
            /// </summary>
            public void Restore()
            {
                if (_hidden && Renderer != null)
                {
                    Renderer.enabled = _enabled;
                }
                _hidden = false;
            }
        }

        /// <summary>
        /// Hides the star's renderers and its sun flare together; the flare's own enabled flag is
        /// saved the same way as a renderer's.
        /// </summary>
        private sealed class WorldState : IRestore
        {
            internal StarSimulator Simulator;
            internal RendererState[] Renderers;
            private bool _hidden;
            private bool _flareEnabled;
            internal void Apply(bool hidden)
            {
                foreach (var renderer in Renderers)
                {
                    renderer?.Hide(hidden);
                }
                if (Simulator == null || Simulator.sunFlare == null)
                {
                    return;
                }
                if (hidden)
                {
                    if (!_hidden)
                    {
                        _flareEnabled = Simulator.sunFlare.enabled;
                    }
                    _hidden = true;
                    if (Simulator.sunFlare.enabled)
                    {
                        Simulator.sunFlare.enabled = false;
                    }
                }
                else
                {
                    Restore();
                }
            }
            /// <summary>
            /// Puts the flare back first and then shows every renderer, which also lets DisposeAll
            /// undo a star that is still the anchor.
            /// </summary>
            public void Restore()
            {
                if (_hidden && Simulator != null && Simulator.sunFlare != null)
                {
                    Simulator.sunFlare.enabled = _flareEnabled;
                }
                _hidden = false;
                foreach (var renderer in Renderers)
                {
                    renderer?.Hide(false);
                }
            }
        }

        /// <summary>
        /// Restoring a diamond destroys its GameObject, and its outline children go with it.
        /// </summary>
        private sealed class Diamond : IRestore
        {
            internal RectTransform Rect;
            public void Restore()
            {
                if (Rect != null)
                {
                    UnityEngine.Object.Destroy(Rect.gameObject);
                }
            }
        }

        private sealed class PreviewMapState
        {
            internal List<UIVirtualStarmap.StarNode> Nodes;
        }

        /// <summary>
        /// Tracks one Text. It remembers the native text and size, and the text it last applied.
        /// </summary>
        private sealed class LabelState : IRestore
        {
            internal Text Label;
            private string _nativeText;
            private string _applied;
            private Vector2 _nativeSize;
            internal void Set(string label, bool resize)
            {
                if (Label.text == label)
                {
                    return;
                }
                // If the current text is not the one applied last, the game has written a new
                // native value, so that value is saved again as the one to restore.
                if (_applied == null || Label.text != _applied)
                {
                    _nativeText = Label.text;
                    _nativeSize = Label.rectTransform.sizeDelta;
                }
                _applied = label;
                Label.text = label;
                if (resize)
                {
                    // When resize is on, the width is set to the text's preferred width and the
                    // height stays as it was.
                    Label.rectTransform.sizeDelta = new Vector2(Label.preferredWidth, Label.rectTransform.sizeDelta.y);
                }
            }
            /// <summary>
            /// Puts the native values back only if the text still shows what was applied, so text
            /// the game has since written is left as it is.
            /// </summary>
            public void Restore()
            {
                if (_applied != null && Label != null && Label.text == _applied)
                {
                    Label.text = _nativeText;
                    Label.rectTransform.sizeDelta = _nativeSize;
                }
                _applied = null;
            }
        }

        /// <summary>
        /// Same save-on-change rule as LabelState, but for a preview node's textContent string.
        /// </summary>
        private sealed class PreviewLabelState : IRestore
        {
            internal UIVirtualStarmap.StarNode Node;
            private string _nativeText;
            private string _applied;
            internal void Set(string label)
            {
                if (_applied == null || Node.textContent != _applied)
                {
                    _nativeText = Node.textContent;
                }
                Node.textContent = _applied = label;
            }
            public void Restore()
            {
                if (_applied != null && Node.textContent == _applied)
                {
                    Node.textContent = _nativeText;
                }
                _applied = null;
                // The node's nameText was set through SetLabel as well, so it is restored too.
                VirtualAnchorPresentation.RestoreLabel(Node.nameText);
            }
        }

        /// <summary>
        /// Remembers a guide entry's native pin and indicator positions and its mark sprite while
        /// the anchor label is shown.
        /// </summary>
        private sealed class GuideState : IRestore
        {
            internal UISpaceGuideEntry Entry;
            private string _applied;
            private Sprite _nativeIcon;
            private Vector2 _pin;
            private Vector2 _indicator;
            private bool _replacedIcon;
            internal void Set(string label, bool circle)
            {
                if (Entry.nameText.text != label)
                {
                    if (_applied == null || Entry.nameText.text != _applied)
                    {
                        _pin = Entry.pinRectTrans.anchoredPosition;
                        _indicator = Entry.indicatorRectTrans.anchoredPosition;
                    }
                    _applied = label;
                    var state = VirtualAnchorPresentation.SetLabel(Entry.nameText, label, false);
                    float width = state.Label.preferredWidth;
                    // Lays the entry out from the new text width. For a width of 100, the label
                    // becomes 142x80, the pin moves to x 80 and the indicator to x 100.
                    state.Label.rectTransform.sizeDelta = new Vector2(width + 42f, 80f);
                    Entry.pinRectTrans.anchoredPosition = new Vector2(width * 0.4f + 40f, 0f);
                    Entry.indicatorRectTrans.anchoredPosition = new Vector2(width * 0.4f + 60f, 0f);
                }
                // The native sprite is saved each time it is swapped out for the circle sprite,
                // and put back on Restore only if the circle is still showing.
                if (circle && Entry.markIcon.sprite != Entry.circleSprite)
                {
                    _nativeIcon = Entry.markIcon.sprite;
                    _replacedIcon = true;
                    Entry.markIcon.sprite = Entry.circleSprite;
                }
            }
            public void Restore()
            {
                if (Entry == null)
                {
                    return;
                }
                // The pin and indicator positions go back only while the label text is still the
                // applied one.
                if (_applied != null && Entry.nameText != null && Entry.nameText.text == _applied)
                {
                    Entry.pinRectTrans.anchoredPosition = _pin;
                    Entry.indicatorRectTrans.anchoredPosition = _indicator;
                }
                VirtualAnchorPresentation.RestoreLabel(Entry.nameText);
                if (_replacedIcon && Entry.markIcon != null && Entry.markIcon.sprite == Entry.circleSprite)
                {
                    Entry.markIcon.sprite = _nativeIcon;
                }
                _applied = null;
                _replacedIcon = false;
            }
        }

        /// <summary>
        /// Saves the star detail panel's native name, type, six property values, icon state and
        /// name-field interactability the first time it is applied. It then shows the anchor name
        /// and type, a dash in each value, and a diamond over the icon.
        /// </summary>
        private sealed class DetailState : IRestore
        {
            internal UIStarDetail Detail;
            private string _name;
            private string _type;
            private string[] _values;
            private Text[] _targets;
            private Image _icon;
            private bool _iconEnabled;
            private Diamond _iconMarker;
            internal bool Applied;
            internal bool Interactable;
            /// <summary>
            /// The six value texts are gathered once and reused. Their order must match the _values
            /// snapshot, because Restore writes the values back by index.
            /// </summary>
            private Text[] Values => _targets ?? (_targets = new[] { Detail.massValueText, Detail.spectrValueText, Detail.radiusValueText, Detail.luminoValueText, Detail.temperatureValueText, Detail.ageValueText });
            internal void Apply()
            {
                // The snapshot is taken only on the first Apply after a Leave or Restore, so
                // repeated refreshes never save the anchor texts as native ones.
                if (!Applied)
                {
                    Interactable = Detail.nameInput.interactable;
                    _name = Detail.nameInput.text;
                    _type = Detail.typeText.text;
                    _icon = Detail.rectTrans.Find("icon")?.GetComponent<Image>();
                    if (_icon != null)
                    {
                        _iconEnabled = _icon.enabled;
                    }
                    var values = Values;
                    _values = new string[values.Length];
                    for (int index = 0; index < values.Length; index++)
                    {
                        _values[index] = values[index].text;
                    }
                }
                Applied = true;
                Detail.nameInput.interactable = false;
                Detail.nameInput.text = VirtualAnchorPresentation.AnchorName();
                Detail.typeText.text = VirtualAnchorPresentation.AnchorType();
                foreach (var value in Values)
                {
                    value.text = "—";
                }
                if (_icon != null)
                {
                    _icon.enabled = false;
                    // The marker is keyed on this state object and parented under the type text's
                    // parent, then re-anchored to match the icon.
                    _iconMarker = VirtualAnchorPresentation.GetMarker(this, Detail.typeText);
                    var icon = _icon.rectTransform;
                    _iconMarker.Rect.anchorMin = icon.anchorMin;
                    _iconMarker.Rect.anchorMax = icon.anchorMax;
                    // The marker is moved from the icon's pivot to its center: for pivot (0,1) and
                    // a 40x40 rect, the offset is (20,-20). The scale of 1.25 makes the 12-unit
                    // diamond 15 units across.
                    _iconMarker.Rect.anchoredPosition = icon.anchoredPosition + Vector2.Scale(new Vector2(0.5f, 0.5f) - icon.pivot, icon.rect.size);
                    _iconMarker.Rect.localScale = Vector3.one * 1.25f;
                    _iconMarker.Rect.gameObject.SetActive(true);
                }
            }
            /// <summary>
            /// RestoreIcon is called before Applied is cleared, because it re-enables the icon only
            /// while Applied is still true.
            /// </summary>
            internal void Leave()
            {
                if (Applied && Detail != null)
                {
                    Detail.nameInput.interactable = Interactable;
                }
                RestoreIcon();
                Applied = false;
            }
            public void Restore()
            {
                if (Applied && Detail != null)
                {
                    Detail.nameInput.interactable = Interactable;
                    Detail.nameInput.text = _name;
                    Detail.typeText.text = _type;
                    var values = Values;
                    for (int index = 0; index < values.Length; index++)
                    {
                        values[index].text = _values[index];
                    }
                }
                RestoreIcon();
                Applied = false;
            }
            /// <summary>
            /// It re-enables the native icon only while the view is applied, and it hides the
            /// diamond rather than destroying it, so the next Apply can reuse it through GetMarker.
            /// </summary>
            private void RestoreIcon()
            {
                if (Applied && _icon != null)
                {
                    _icon.enabled = _iconEnabled;
                }
                if (_iconMarker?.Rect != null)
                {
                    _iconMarker.Rect.gameObject.SetActive(false);
                }
            }
        }

        private interface IRestore
        {
            void Restore();
        }
    }
}
