/*
 * On planets where BuildSurfacePlane.Offset reports a raised surface, ConnGizmoRenderer.Draw is
 * rewritten so both belt dot draws pass a MaterialPropertyBlock instead of null. The block carries
 * the raised sphere radius in _Global_Planet_Radius. UseBeltClipPlane finds the two draws by the
 * material field loaded before each one, and ClipProperties supplies the block on every call.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using static System.Reflection.Emit.OpCodes;

namespace TitanWorlds.GameIntegration
{
    internal static class BeltPreviewGizmoPatches
    {
        private const string RadiusUniform = "_Global_Planet_Radius";

        /// <summary>
        /// One shared block is created on first use and its radius is overwritten on each call.
        /// Both draws in a frame therefore see the same value.
        /// </summary>
        private static MaterialPropertyBlock _properties;
        private static int _radiusId;

        internal static int Install(Harmony harmony)
        {
            PatchHelpers.Transpiler(harmony, typeof(ConnGizmoRenderer), "Draw",
                typeof(BeltPreviewGizmoPatches), nameof(UseBeltClipPlane));
            return 1;
        }

        private static IEnumerable<CodeInstruction> UseBeltClipPlane(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var type = typeof(ConnGizmoRenderer);
            var major = PatchHelpers.DeclaredField(type, "mat_0");
            var minor = PatchHelpers.DeclaredField(type, "mat_1");
            var draw = PatchHelpers.DeclaredMethod(typeof(Graphics), "DrawMeshInstancedIndirect",
                typeof(Mesh), typeof(int), typeof(Material), typeof(Bounds), typeof(ComputeBuffer), typeof(int),
                typeof(MaterialPropertyBlock), typeof(UnityEngine.Rendering.ShadowCastingMode), typeof(bool),
                typeof(int), typeof(Camera), typeof(UnityEngine.Rendering.LightProbeUsage));
            var provider = PatchHelpers.DeclaredMethod(typeof(BeltPreviewGizmoPatches), nameof(ClipProperties));
            var targets = new List<int>(2);
            FieldInfo lastMaterial = null;
            bool saw0 = false;
            bool saw1 = false;
            for (int index = 0; index < code.Count; index++)
            {
                // The last Material field loaded from the renderer tells which material each
                // DrawMeshInstancedIndirect uses. It is cleared after every draw, so an unrelated
                // draw does not inherit it.
                if (code[index].opcode == Ldfld && code[index].operand is FieldInfo field &&
                    field.DeclaringType == type && field.FieldType == typeof(Material))
                {
                    lastMaterial = field;
                }
                if (code[index].Calls(draw))
                {
                    if (Equals(lastMaterial, major) || Equals(lastMaterial, minor))
                    {
                        // Counting back from the call, index-2 is the camera argument and index-6
                        // is the properties argument. Both must be ldnull literals.
                        if (index < 6 || code[index - 6].opcode != Ldnull || code[index - 2].opcode != Ldnull)
                        {
                            throw new InvalidOperationException(
                                "Unexpected belt dot draw arguments in ConnGizmoRenderer.Draw.");
                        }
                        targets.Add(index - 6);
                        saw0 |= Equals(lastMaterial, major);
                        saw1 |= Equals(lastMaterial, minor);
                    }
                    lastMaterial = null;
                }
            }
            if (targets.Count != 2 || !saw0 || !saw1)
            {
                throw new InvalidOperationException(
                    "Expected one major and one minor belt dot draw in ConnGizmoRenderer.Draw.");
            }
            // Targets are handled from last to first, so inserting after a later one never shifts
            // an earlier index.
            for (int target = targets.Count - 1; target >= 0; target--)
            {
                int index = targets[target];
                // The ldnull is changed in place, keeping its labels, to load the renderer.
                // ClipProperties then leaves a block or null in the same argument slot.
                code[index].opcode = Ldarg_0;
                code[index].operand = null;
                code.Insert(index + 1, new CodeInstruction(Call, provider));
            }
            return code;
        }

        private static MaterialPropertyBlock ClipProperties(ConnGizmoRenderer renderer)
        {
            if (!TryGetClipRadius(renderer.factory?.planet, out float sphereRadius))
            {
                // With no raised plane, null is returned, so the draw behaves as it did before the
                // patch.
                return null;
            }
            if (_properties == null)
            {
                _properties = new MaterialPropertyBlock();
                _radiusId = Shader.PropertyToID(RadiusUniform);
            }
            _properties.SetFloat(_radiusId, sphereRadius);
            return _properties;
        }
        internal static bool TryGetClipRadius(PlanetData planet, out float radius)
        {
            float height = BuildSurfacePlane.Offset(planet);
            // For example, a real radius of 400 with an offset of 2 gives a clip radius of 402. A
            // zero or negative offset yields 0 and false.
            radius = height > 0f ? planet.realRadius + height : 0f;
            return height > 0f;
        }
    }
}
