/*
 * Lets blueprint pasting accept conveyor links on expanded rocky planets by measuring their length
 * partly in base grid units. A transpiler on CheckBuildConditions routes the squared link length
 * through LinkDistanceSquared before the native comparison with 5.3. That helper rescales only the
 * lateral part by the planet's cell spacing scale.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    // BuildTool_BlueprintPaste rejects a link longer than 5.3 units. On an
    // expanded rocky planet the lateral part of that distance is measured in
    // base grid units, so links across scaled grid cells keep the native limit.
    internal static class ScaledBlueprintBeltPatches
    {
        internal static void Install(Harmony harmony)
        {
            PatchHelpers.Transpiler(
                harmony, typeof(BuildTool_BlueprintPaste),
                nameof(BuildTool_BlueprintPaste.CheckBuildConditions),
                typeof(ScaledBlueprintBeltPatches),
                nameof(UseBaseGridDistance));
        }

        /// <summary>
        /// Matches one instruction pattern: the same preview local loaded at i-9 and i-6, its
        /// output's lpos and its own lpos, the sqrMagnitude call, the constant 5.3 and an unsigned
        /// branch. The constant becomes ldarg.0 (the tool), then the same preview local, a call to
        /// LinkDistanceSquared and a fresh 5.3. The helper therefore takes the squared length
        /// already on the stack as its first argument, and the branch compares its result. The
        /// index then skips the three inserted instructions.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseBaseGridDistance(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo magnitude = PatchHelpers.DeclaredGetter(
                typeof(Vector3), nameof(Vector3.sqrMagnitude));
            FieldInfo output = PatchHelpers.DeclaredField(
                typeof(BuildPreview), nameof(BuildPreview.output));
            FieldInfo lpos = PatchHelpers.DeclaredField(
                typeof(BuildPreview), nameof(BuildPreview.lpos));
            MethodInfo helper = PatchHelpers.DeclaredMethod(
                typeof(ScaledBlueprintBeltPatches), nameof(LinkDistanceSquared));
            int replacements = 0;
            for (int i = 9; i + 1 < list.Count; i++)
            {
                if (!PatchHelpers.IsFloat(list[i], 5.3f)
                    || !list[i - 1].Calls(magnitude)
                    || !list[i - 5].LoadsField(lpos, false)
                    || !list[i - 7].LoadsField(lpos, false)
                    || !list[i - 8].LoadsField(output, false)
                    || list[i - 9].opcode != OpCodes.Ldloc_S
                    || list[i - 6].opcode != OpCodes.Ldloc_S
                    || !object.Equals(list[i - 9].operand, list[i - 6].operand)
                    || (list[i + 1].opcode != OpCodes.Ble_Un_S
                        && list[i + 1].opcode != OpCodes.Ble_Un))
                {
                    continue;
                }

                list[i].opcode = OpCodes.Ldarg_0;
                list[i].operand = null;
                list.InsertRange(i + 1, new[] {
                    new CodeInstruction(list[i - 6].opcode, list[i - 6].operand),
                    new CodeInstruction(OpCodes.Call, helper),
                    new CodeInstruction(OpCodes.Ldc_R4, 5.3f)
                });
                replacements++;
                i += 3;
            }
            if (replacements != 1)
            {
                throw new InvalidOperationException(
                    $"Expected one blueprint belt length comparison, found {replacements}.");
            }

            return list;
        }

        /// <summary>
        /// Only 200 m rocky planets with scale above 1 are adjusted. The radial difference is the
        /// output's distance from the planet centre minus the source's.
        /// </summary>
        private static float LinkDistanceSquared(
            float worldSquared, BuildTool_BlueprintPaste tool,
            BuildPreview source)
        {
            PlanetData planet = tool.planet;
            if (planet == null || planet.type == EPlanetType.Gas
                || planet.radius != 200f
                || planet.scale <= 1f)
            {
                return worldSquared;
            }

            float scale = RockyBuildGridPatches.CellSpacingScale(planet);
            if (scale <= 1f)
            {
                return worldSquared;
            }

            return SquaredInBaseGridUnits(worldSquared,
                source.output.lpos.magnitude - source.lpos.magnitude, scale);
        }

        /// <summary>
        /// Example: worldSquared 25, radialDifference 1 and scale 2 give radial 1 and lateral 24,
        /// so the result is 1 + 24 / 4 = 7. Max keeps rounding from making lateral negative when a
        /// link is almost purely radial.
        /// </summary>
        internal static float SquaredInBaseGridUnits(
            float worldSquared, float radialDifference, float scale)
        {
            // The radial component keeps its world distance; the lateral
            // component is divided by the grid scale.
            if (scale <= 1f)
            {
                return worldSquared;
            }
            if (float.IsNaN(worldSquared) || float.IsInfinity(worldSquared)
                || float.IsNaN(radialDifference)
                || float.IsInfinity(radialDifference)
                || float.IsNaN(scale) || float.IsInfinity(scale))
            {
                // A non-finite distance never passes the length check.
                return float.PositiveInfinity;
            }

            float radial = radialDifference * radialDifference;
            float lateral = Math.Max(0f, worldSquared - radial);
            return radial + lateral / (scale * scale);
        }
    }
}
