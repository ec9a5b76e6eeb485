/*
 * Limits instant reconstruction to the area the native code already searches. A transpiler
 * rewrites ConstructionModuleComponent.AutoReconstructAllInstantly so that each
 * ReconstructTargetFinally call goes through ReconstructWithinRange. That method gets the same
 * center and radius that feed the bucket search and skips prebuilds outside that sphere.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class ReconstructionRangePatches
    {
        internal static int Install(Harmony harmony)
        {
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(ConstructionModuleComponent), "AutoReconstructAllInstantly", typeof(PlanetFactory), typeof(Player)),
                transpiler: PatchHelpers.Hook(typeof(ReconstructionRangePatches), nameof(RequireServiceRange)));
            // One method is patched here.
            return 1;
        }

        /// <summary>
        /// Throws and aborts patching unless locals 1 and 2 are a Vector3 and a float, they are the
        /// last two arguments of the only bucket search, and exactly one reconstruct call follows
        /// that search.
        /// </summary>
        private static IEnumerable<CodeInstruction> RequireServiceRange(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var locals = __originalMethod.GetMethodBody().LocalVariables;
            var search = PatchHelpers.DeclaredMethod(typeof(HashSystem), nameof(HashSystem.GetBucketIdxesInArea), typeof(Vector3), typeof(float));
            var reconstruct = PatchHelpers.DeclaredMethod(typeof(PlanetFactory), nameof(PlanetFactory.ReconstructTargetFinally), typeof(int));
            int index = code.FindIndex(instruction => instruction.Calls(search)), execute = code.FindIndex(instruction => instruction.Calls(reconstruct));
            if (locals.Count < 3 || locals[1].LocalType != typeof(Vector3) || locals[2].LocalType != typeof(float) || index < 2 || index >= execute ||
                code.FindLastIndex(instruction => instruction.Calls(search)) != index || code.FindLastIndex(instruction => instruction.Calls(reconstruct)) != execute ||
                !PatchHelpers.LoadsLocal(code[index - 2], 1) || !PatchHelpers.LoadsLocal(code[index - 1], 2))
                throw new System.InvalidOperationException("Expected one native instant-reconstruction call and its service radius.");
            // The call instruction is reused rather than replaced, so any label on it still lands
            // on the new sequence. The stack changes from factory, prebuildId to factory,
            // prebuildId, center, radius, which ReconstructWithinRange consumes.
            code[execute].opcode = OpCodes.Ldloc_1; code[execute].operand = null;
            code.Insert(execute + 1, new CodeInstruction(OpCodes.Ldloc_2));
            code.Insert(execute + 2, new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(ReconstructionRangePatches), nameof(ReconstructWithinRange))));
            return code;
        }

        /// <summary>
        /// A negative range never matches. Squares avoid a square root: with range 10, center at
        /// the origin and target (6,8,0), 100 &lt;= 100, so the target passes.
        /// </summary>
        internal static bool WithinRange(Vector3 target, Vector3 center, float range) => range >= 0 && (target - center).sqrMagnitude <= range * range;

        private static void ReconstructWithinRange(PlanetFactory factory, int prebuildId, Vector3 center, float range)
        {
            if (WithinRange(factory.prebuildPool[prebuildId].pos, center, range))
                factory.ReconstructTargetFinally(prebuildId);
        }
    }
}
