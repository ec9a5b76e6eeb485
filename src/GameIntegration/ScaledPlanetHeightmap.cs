/*
 * Lets the heightmap capture during planet modelling reach terrain on large planets. Install
 * patches ModelingPlanetMain so that its single Camera.RenderToCubemap call goes through
 * RenderHeightmap. That helper raises the camera's far clip for that one render when the planet's
 * highest terrain may lie beyond it. If patching fails, a warning naming the exception type is
 * recorded and modelling stays native.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
namespace TitanWorlds.GameIntegration
{
    internal static class ScaledPlanetHeightmap
    {
        internal static void Install(Harmony harmony, List<string> warnings)
        {
            try
            {
                harmony.Patch(AccessTools.DeclaredMethod(typeof(PlanetModelingManager), nameof(PlanetModelingManager.ModelingPlanetMain)), transpiler: new HarmonyMethod(typeof(ScaledPlanetHeightmap), nameof(ExtendCaptureRange)));
            }
            catch (Exception exception) { warnings.Add("expanded heightmap range patch skipped: " + exception.GetType().Name); }
        }

        /// <summary>
        /// The native call's arguments stay on the stack, and argument 0 of the patched method is
        /// pushed after them for the helper to receive as its PlanetData. Anything other than
        /// exactly one capture throws out of harmony.Patch, where Install's catch turns it into a
        /// warning.
        /// </summary>
        private static IEnumerable<CodeInstruction> ExtendCaptureRange(IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo native = AccessTools.DeclaredMethod(typeof(Camera), nameof(Camera.RenderToCubemap), new[] { typeof(RenderTexture), typeof(int) });
            MethodInfo replacement = AccessTools.DeclaredMethod(typeof(ScaledPlanetHeightmap), nameof(RenderHeightmap));
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int found = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (!code[i].Calls(native)) continue;
                code[i].opcode = OpCodes.Ldarg_0; code[i].operand = null;
                code.Insert(++i, new CodeInstruction(OpCodes.Call, replacement)); ++found;
            }
            if (found != 1) throw new InvalidOperationException("Expected one planet heightmap cubemap capture.");
            return code;
        }

        private static bool RenderHeightmap(Camera camera, RenderTexture texture, int faceMask, PlanetData planet)
        {
            // Only gas planets above scale 11 and rocky planets above scale 2 are adjusted; all
            // others render natively.
            bool largeGas = planet.type == EPlanetType.Gas ? planet.scale > 11f : planet.scale > 2f;
            if (!largeGas) return camera.RenderToCubemap(texture, faceMask);
            float nativeFar = camera.farClipPlane;
            float farClip = RequiredFarClip(nativeFar, planet.realRadius, planet.scale, planet.data?.heightData);
            if (farClip <= nativeFar) return camera.RenderToCubemap(texture, faceMask);
            // The far clip is changed only for this render and restored in finally, even if
            // rendering throws.
            camera.farClipPlane = farClip;
            try { return camera.RenderToCubemap(texture, faceMask); }
            finally { camera.farClipPlane = nativeFar; }
        }

        /// <summary>
        /// The top is the larger of the highest sample times 0.01 times scale and the radius plus
        /// 4.5 times scale; one is added, and the result never drops below the current far clip.
        /// For example, radius 400, scale 2 and a highest sample of 41000 give 820 against 409, so
        /// the result is 821. A null array counts as height 0.
        /// </summary>
        internal static float RequiredFarClip(float currentFarClip, float radius, float scale, ushort[] heightsCm)
        {
            int maximumHeight = 0;
            if (heightsCm != null) foreach (ushort height in heightsCm) maximumHeight = Math.Max(maximumHeight, height);
            float terrainTop = Math.Max(maximumHeight * 0.01f * scale, radius + 4.5f * scale);
            return Math.Max(currentFarClip, terrainTop + 1f);
        }
    }
}
