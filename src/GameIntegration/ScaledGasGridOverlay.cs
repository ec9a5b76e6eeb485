/*
 * Widens the build-grid depth window on large gas giants by scaling the grid material's _ZMin and
 * _ZMax shader values with the planet radius. A prefix and a postfix wrap UIBuildingGrid.Update.
 * The postfix saves the values Update left, then writes scaled ones. The prefix writes the saved
 * values back before the next Update. As a result the game always starts each frame from its own
 * values, and the scaling is applied fresh each time instead of compounding.
 */
using System;
using System.Runtime.CompilerServices;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Scales the build-grid depth window on gas giants beyond the native 800-unit radius.
    /// </summary>
    internal static class ScaledGasGridOverlay
    {
        /// <summary>
        /// Upper radius limit for scaling; giants above this keep the native window.
        /// </summary>
        private const float MaxGiantRadius = 4000f;
        /// <summary>
        /// Keyed weakly by grid instance, so a saved window is released together with its grid.
        /// </summary>
        private static readonly ConditionalWeakTable<UIBuildingGrid, NativeDepthWindow> DepthWindows =
            new ConditionalWeakTable<UIBuildingGrid, NativeDepthWindow>();
        private static bool _shaderIdsInitialized;
        private static int _depthMinId;
        private static int _depthMaxId;

        /// <summary>
        /// Resolves the shader property ids once and caches them for both hooks.
        /// </summary>
        private static void EnsureShaderIds()
        {
            if (_shaderIdsInitialized) return;
            _depthMinId = Shader.PropertyToID("_ZMin");
            _depthMaxId = Shader.PropertyToID("_ZMax");
            _shaderIdsInitialized = true;
        }

        private sealed class NativeDepthWindow
        {
            internal Material Material;
            internal float Minimum;
            internal float Maximum;
        }

        internal static int Install(Harmony harmony)
        {
            MethodInfo update = typeof(UIBuildingGrid).GetMethod("Update",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            // The field is named so that Harmony can inject it into the postfix as the ___material
            // parameter.
            FieldInfo materialField = typeof(UIBuildingGrid).GetField("material",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                BindingFlags.Static | BindingFlags.DeclaredOnly);
            // A missing parameterless void Update or a non-Material field throws here, so install
            // stops instead of patching a changed class.
            if (update == null || update.ReturnType != typeof(void) ||
                materialField?.FieldType != typeof(Material))
            {
                throw new MissingMethodException("UIBuildingGrid.Update / material have changed.");
            }
            harmony.Patch(update,
                prefix: PatchHelpers.Hook(typeof(ScaledGasGridOverlay), nameof(RestoreNativeWindow)),
                postfix: PatchHelpers.Hook(typeof(ScaledGasGridOverlay), nameof(ApplyGasWindow)));
            return 1;
        }

        private static void RestoreNativeWindow(UIBuildingGrid __instance)
        {
            // Nothing was saved when the postfix skipped the last frame.
            if (!DepthWindows.TryGetValue(__instance, out NativeDepthWindow window)) return;
            if (window.Material != null)
            {
                EnsureShaderIds();
                window.Material.SetFloat(_depthMinId, window.Minimum);
                window.Material.SetFloat(_depthMaxId, window.Maximum);
            }
            // Clearing the material means the saved values are written back only once, even if a
            // later postfix does not save again.
            window.Material = null;
        }

        private static void ApplyGasWindow(UIBuildingGrid __instance, Material ___material)
        {
            PlanetData planet = GameMain.localPlanet;
            // Scales only on the local gas giant with a radius in (800, 4000], with the grid
            // renderer enabled and the player in build mode.
            if (planet == null || planet.type != EPlanetType.Gas ||
                planet.realRadius <= 800f || planet.realRadius > MaxGiantRadius ||
                __instance.gridRnd == null || !__instance.gridRnd.enabled ||
                ___material == null || GameMain.mainPlayer?.controller?.cmd.type != ECommand.Build)
            {
                return;
            }
            var descriptor = GameMain.data?.gameDesc;
            if (!P2Contract.DescriptorIsCustom(descriptor)) return;

            EnsureShaderIds();
            if (!___material.HasProperty(_depthMinId) || !___material.HasProperty(_depthMaxId)) return;
            // These are read after the prefix restored any earlier scaling, so they are the values
            // Update itself left.
            float nativeMinimum = ___material.GetFloat(_depthMinId);
            float nativeMaximum = ___material.GetFloat(_depthMaxId);
            if (!TryScaleWindow(planet.realRadius, nativeMinimum, nativeMaximum,
                out float scaledMinimum, out float scaledMaximum))
            {
                return;
            }

            NativeDepthWindow window = DepthWindows.GetOrCreateValue(__instance);
            window.Material = ___material;
            window.Minimum = nativeMinimum;
            window.Maximum = nativeMaximum;
            ___material.SetFloat(_depthMinId, scaledMinimum);
            ___material.SetFloat(_depthMaxId, scaledMaximum);
        }

        /// <summary>
        /// On failure both outputs keep the given values. For example, radius 1600 gives ratio 2,
        /// so a window of -10..10 becomes -20..20.
        /// </summary>
        internal static bool TryScaleWindow(float radius, float minimum, float maximum,
            out float scaledMinimum, out float scaledMaximum)
        {
            scaledMinimum = minimum;
            scaledMaximum = maximum;
            // The negated comparisons also reject NaN; the window must straddle zero.
            if (!(radius > 800f) || !(radius <= MaxGiantRadius) ||
                !(minimum < 0f) || !(maximum > 0f)) return false;
            float ratio = radius / 800f;
            float scaledLower = minimum * ratio;
            float scaledUpper = maximum * ratio;
            // Very large inputs can overflow to infinity, and those are rejected instead of
            // written.
            if (float.IsInfinity(scaledLower) || float.IsInfinity(scaledUpper)) return false;
            scaledMinimum = scaledLower;
            scaledMaximum = scaledUpper;
            return true;
        }
    }
}
