/*
 * Rewrites four terrain reform methods of PlanetFactory so that brush distances grow with the
 * planet's scale. A transpiler prepends code that computes a distance scale, and for three of the
 * four methods a relief scale, from the factory and brush radius. It multiplies the radius and
 * fade0 arguments by the distance scale, then appends a multiply after specific constants in the
 * method body. Each method must contain exactly the expected number of matching constants, or
 * installation throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class FoundationBrushPatches
    {
        /// <summary>
        /// One brush cell's radius; SquareBrushScale treats radii that are whole multiples of it as
        /// cell-aligned.
        /// </summary>
        private const float RadiusPerCell = 0.990946f;
        private static readonly MethodInfo ClampRelief = PatchHelpers.DeclaredMethod(typeof(Mathf), nameof(Mathf.Min),
            typeof(float), typeof(float));
        private static readonly MethodInfo Abs = PatchHelpers.DeclaredMethod(typeof(Mathf), nameof(Mathf.Abs),
            typeof(float));
        private static readonly MethodInfo BrushScaleMethod = PatchHelpers.DeclaredMethod(
            typeof(FoundationBrushPatches), nameof(BrushScale));
        private static readonly MethodInfo ReliefScaleMethod = PatchHelpers.DeclaredMethod(
            typeof(FoundationBrushPatches), nameof(ReliefScale));

        internal static void Install(Harmony harmony)
        {
            var transpiler = PatchHelpers.Hook(typeof(FoundationBrushPatches), nameof(UseWorldBrushDistances));
            foreach (string name in new[]
            {
                "ComputeFlattenTerrainReform",
                "FlattenTerrainReform",
                "ComputeRestoreTerrainReform",
                "RestoreTerrainReform"
            })
            {
                harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetFactory), name),
                    transpiler: transpiler);
            }
        }

        private static float BrushScale(PlanetFactory factory, float radius)
        {
            PlanetData planet = factory.planet;
            // Distance scaling follows the rocky build grid's cell spacing, while ReliefScale uses
            // the planet's own scale.
            return SquareBrushScale(radius, RockyBuildGridPatches.CellSpacingScale(planet),
                planet.type != EPlanetType.Gas);
        }

        private static float ReliefScale(PlanetFactory factory, float radius)
        {
            PlanetData planet = factory.planet;
            return SquareBrushScale(radius, planet.scale, planet.type != EPlanetType.Gas);
        }

        /// <summary>
        /// Returns the scale only for solid planets larger than 1 whose radius is 1 to 10 whole
        /// cells; the upper bound is ten times RadiusPerCell. Example: radius 2.972838 is exactly 3
        /// cells and gets the scale, while radius 1.5 is about 1.514 cells and gets 1.
        /// </summary>
        internal static float SquareBrushScale(float radius, float scale, bool solid)
        {
            if (!solid || !(scale > 1f) || !(radius >= RadiusPerCell) || !(radius <= 9.90946f))
                return 1f;

            float cells = radius / RadiusPerCell;
            if (!(Math.Abs(cells - Math.Round(cells)) < 0.0001))
                return 1f;
            return scale;
        }

        private static IEnumerable<CodeInstruction> UseWorldBrushDistances(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            ParameterInfo[] parameters = __originalMethod.GetParameters();
            // Argument indices are shifted by one because argument 0 is the factory instance;
            // FindIndex returns −1 when a name is missing, which makes the index 0.
            int radius = 1 + Array.FindIndex(parameters, parameter => parameter.Name == "radius");
            int fade0 = 1 + Array.FindIndex(parameters, parameter => parameter.Name == "fade0");
            if (radius == 0 || fade0 == 0)
                throw new InvalidOperationException("Native terrain brush signature changed.");

            bool computesRestore = __originalMethod.Name == "ComputeRestoreTerrainReform";
            bool usesCentre = computesRestore || __originalMethod.Name == "ComputeFlattenTerrainReform";
            // RestoreTerrainReform expects no relief clamp, so it gets no relief local and no
            // relief multiplies.
            int expectedRelief = __originalMethod.Name == "RestoreTerrainReform" ? 0
                : computesRestore ? 2 : 1;
            LocalBuilder distanceScale = generator.DeclareLocal(typeof(float));
            LocalBuilder reliefScale = expectedRelief > 0 ? generator.DeclareLocal(typeof(float)) : null;
            var patched = new List<CodeInstruction>(code.Count + 20);
            // The scales are computed once at entry from the unscaled radius, before radius itself
            // is overwritten.
            patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
            patched.Add(LoadArg(radius));
            patched.Add(new CodeInstruction(OpCodes.Call, BrushScaleMethod));
            patched.Add(new CodeInstruction(OpCodes.Stloc, distanceScale));
            if (reliefScale != null)
            {
                patched.Add(new CodeInstruction(OpCodes.Ldarg_0));
                patched.Add(LoadArg(radius));
                patched.Add(new CodeInstruction(OpCodes.Call, ReliefScaleMethod));
                patched.Add(new CodeInstruction(OpCodes.Stloc, reliefScale));
            }

            patched.Add(LoadArg(radius));
            patched.Add(new CodeInstruction(OpCodes.Ldloc, distanceScale));
            patched.Add(new CodeInstruction(OpCodes.Mul));
            patched.Add(StoreArg(radius));
            patched.Add(LoadArg(fade0));
            patched.Add(new CodeInstruction(OpCodes.Ldloc, distanceScale));
            patched.Add(new CodeInstruction(OpCodes.Mul));
            patched.Add(StoreArg(fade0));

            int reliefs = 0;
            int centres = 0;
            int inset = 0;
            int restoreReach = 0;
            int restoreFade = 0;
            for (int i = 0; i < code.Count; i++)
            {
                CodeInstruction instruction = code[i];
                patched.Add(instruction);
                // Matches Mathf.Min directly after Mathf.Abs, where the 9f constant sits three
                // instructions back; the relief scale is applied to the clamp's result.
                if (i >= 3 && instruction.Calls(ClampRelief) && code[i - 1].Calls(Abs)
                    && PatchHelpers.IsFloat(code[i - 3], 9f))
                {
                    if (reliefScale != null)
                        ScaleValue(patched, reliefScale);
                    reliefs++;
                }

                // The 8f constant is multiplied twice, by the square of the scale: with scale 2 it
                // becomes 32.
                if (usesCentre && PatchHelpers.IsFloat(instruction, 8f))
                {
                    ScaleValue(patched, distanceScale);
                    ScaleValue(patched, distanceScale);
                    centres++;
                }

                // Only in the non-compute methods, a 0.15f inset that directly follows a float
                // conversion is scaled.
                if (!usesCentre && i >= 1 && PatchHelpers.IsFloat(instruction, 0.15f)
                    && code[i - 1].opcode == OpCodes.Conv_R4)
                {
                    ScaleValue(patched, distanceScale);
                    inset++;
                }

                if (computesRestore && PatchHelpers.IsFloat(instruction, 9f) && i + 1 < code.Count
                    && code[i + 1].opcode == OpCodes.Add)
                {
                    ScaleValue(patched, distanceScale);
                    restoreReach++;
                }

                if (computesRestore && PatchHelpers.IsFloat(instruction, 1.5f) && i >= 3
                    && PatchHelpers.IsFloat(code[i - 3], 0.05f))
                {
                    ScaleValue(patched, distanceScale);
                    restoreFade++;
                }
            }

            // Exact counts make installation fail loudly when the target method's body no longer
            // has the expected shape.
            if (reliefs != expectedRelief || centres != (usesCentre ? 1 : 0)
                || inset != (usesCentre ? 0 : 1)
                || restoreReach != (computesRestore ? 1 : 0)
                || restoreFade != (computesRestore ? 1 : 0))
                throw new InvalidOperationException(__originalMethod.Name
                    + " terrain distances differ from DSP 29151 "
                    + $"(relief={reliefs}, centre={centres}, inset={inset}, "
                    + $"restoreReach={restoreReach}, restoreFade={restoreFade}).");
            return patched;
        }

        private static CodeInstruction LoadArg(int index)
        {
            // The short argument forms hold the index in one byte, which the small parameter lists
            // here fit.
            return new CodeInstruction(OpCodes.Ldarg_S, (byte)index);
        }

        private static CodeInstruction StoreArg(int index)
        {
            return new CodeInstruction(OpCodes.Starg_S, (byte)index);
        }

        /// <summary>
        /// Multiplies whatever value is on the stack by the given local.
        /// </summary>
        private static void ScaleValue(List<CodeInstruction> code, LocalBuilder scale)
        {
            code.Add(new CodeInstruction(OpCodes.Ldloc, scale));
            code.Add(new CodeInstruction(OpCodes.Mul));
        }
    }
}
