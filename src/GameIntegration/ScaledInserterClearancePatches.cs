/*
 * Widens the minimum spacing that the sorter and blueprint-paste build checks require between
 * sorters on enlarged planets. Install adds one transpiler to both CheckBuildConditions methods.
 * The transpiler finds the single distance expression sqrt(a*a + b*b) that is compared against a
 * minimum local, and it sends the squared sum through WorldClearanceSquared before the square root
 * is taken. That helper changes the value only when the minimum is 0.88 and the planet radius is
 * 200. In that case it stretches the first term by the planet's cell spacing scale.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class ScaledInserterClearancePatches
    {
        internal static void Install(Harmony harmony)
        {
            HarmonyMethod clearance = PatchHelpers.Hook(
                typeof(ScaledInserterClearancePatches), nameof(NormalizeMinimumClearance));
            foreach (System.Type type in new[] { typeof(BuildTool_Inserter), typeof(BuildTool_BlueprintPaste) })
                harmony.Patch(PatchHelpers.DeclaredMethod(type, "CheckBuildConditions"), transpiler: clearance);
        }

        /// <summary>
        /// Runs inside the patched method and receives the build tool as that method's own
        /// instance. A different minimum, a missing planet or a radius other than 200 returns the
        /// sum unchanged, so other distance checks pass through untouched.
        /// </summary>
        private static float WorldClearanceSquared(
            float nativeSquared, float angularCells, float nativeMinimum, BuildTool tool)
        {
            if (nativeMinimum != 0.88f)
                return nativeSquared;
            PlanetData planet = tool.planet;
            if (planet == null || planet.radius != 200f)
                return nativeSquared;
            return MixedClearanceSquared(
                nativeSquared, angularCells, nativeMinimum,
                RockyBuildGridPatches.CellSpacingScale(planet));
        }

        /// <summary>
        /// The squared sum is a*a + b*b with a = angularCells, so adding a*a*(scale*scale - 1)
        /// gives (scale*a)^2 + b^2 and stretches only the first axis. Example: a = 1, b = 1, scale
        /// = 2 gives 2 + 1*3 = 5, a distance of about 2.24 instead of 1.41. A NaN scale fails both
        /// range tests and, like any scale outside (1, 5], leaves the value unchanged.
        /// </summary>
        internal static float MixedClearanceSquared(
            float nativeSquared, float angularCells, float nativeMinimum, float scale)
        {
            if (nativeMinimum != 0.88f || !(scale > 1f) || !(scale <= 5f))
                return nativeSquared;
            return nativeSquared + angularCells * angularCells * (scale * scale - 1f);
        }

        /// <summary>
        /// Nop instructions are indexed out first so the pattern match ignores them. The scan runs
        /// backwards, so code inserted after a match only shifts positions the loop has already
        /// passed. Exactly one rewrite is required: zero or several matches throw, which stops the
        /// patch instead of leaving the check partly changed.
        /// </summary>
        private static IEnumerable<CodeInstruction> NormalizeMinimumClearance(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo nativeSqrt = PatchHelpers.DeclaredMethod(
                typeof(Mathf), nameof(Mathf.Sqrt), typeof(float));
            MethodInfo helper = PatchHelpers.DeclaredMethod(
                typeof(ScaledInserterClearancePatches), nameof(WorldClearanceSquared));
            List<int> effective = new List<int>(code.Count);
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Nop)
                    effective.Add(i);
            }

            int rewritten = 0;
            // Starting at Count - 3 keeps e + 2 inside the list, and stopping at 7 keeps e - 7 at
            // or above zero.
            for (int e = effective.Count - 3; e >= 7; e--)
            {
                int sqrt = effective[e];
                // Matches ldloc x, ldloc x, mul, ldloc y, ldloc y, mul, add, call Sqrt. The first
                // squared local is the one passed on as angularCells.
                if (!code[sqrt].Calls(nativeSqrt) || code[effective[e - 1]].opcode != OpCodes.Add
                    || code[effective[e - 2]].opcode != OpCodes.Mul
                    || code[effective[e - 5]].opcode != OpCodes.Mul
                    || !SameLocalLoad(code[effective[e - 7]], code[effective[e - 6]])
                    || !SameLocalLoad(code[effective[e - 4]], code[effective[e - 3]]))
                    continue;

                CodeInstruction minimum = code[effective[e + 1]];
                OpCode comparison = code[effective[e + 2]].opcode;
                if (!PatchHelpers.LoadsLocal(minimum)
                    || (comparison != OpCodes.Bge_Un && comparison != OpCodes.Bge_Un_S))
                    continue;

                CodeInstruction angular = code[effective[e - 7]];
                // The Sqrt call is rewritten in place into a second load of the first local, which
                // keeps any labels on it. The inserted code consumes the sum, angular cells,
                // minimum and the tool (argument 0), then takes the square root of the helper's
                // result. The original minimum load and bge.un then compare exactly as before.
                code[sqrt].opcode = angular.opcode;
                code[sqrt].operand = angular.operand;
                code.InsertRange(sqrt + 1, new[]
                {
                    new CodeInstruction(minimum.opcode, minimum.operand),
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Call, helper),
                    new CodeInstruction(OpCodes.Call, nativeSqrt)
                });
                rewritten++;
            }
            if (rewritten != 1)
                throw new System.InvalidOperationException(
                    "Expected one native inserter minimum-clearance expression.");
            return code;
        }

        /// <summary>
        /// True only when both instructions are local loads with the same opcode and operand,
        /// meaning the same local is being squared.
        /// </summary>
        private static bool SameLocalLoad(CodeInstruction a, CodeInstruction b)
        {
            return PatchHelpers.LoadsLocal(a) && a.opcode == b.opcode
                && object.Equals(a.operand, b.operand);
        }
    }
}
