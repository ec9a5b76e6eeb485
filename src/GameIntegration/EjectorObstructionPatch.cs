/*
 * Replaces the obstruction test in EjectorComponent.InternalUpdate with IsBlocked, which checks
 * the launch segment against every other planet of the star with a fixed clearance. Rewrite checks
 * that locals 7, 12 and 20 are VectorLF3. It then finds the automatic-orbit scan and, if present,
 * the manual-orbit scan by their loop index setup and loop bound. Each scan is collapsed into a
 * single call to IsBlocked whose result feeds the same local or branch as before. If the IL does
 * not match exactly, it throws instead of patching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using static TitanWorlds.GameIntegration.PatchHelpers;

namespace TitanWorlds.GameIntegration
{
    internal static class EjectorObstructionPatch
    {
        /// <summary>
        /// Returns the number of patches applied.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            // A raised priority makes this transpiler run before other transpilers of the method.
            var transpiler = Hook(typeof(EjectorObstructionPatch), "Rewrite");
            transpiler.priority = 500;
            harmony.Patch(DeclaredMethod(typeof(EjectorComponent), "InternalUpdate", typeof(float),
                                          typeof(long), typeof(DysonSwarm), typeof(AstroData[]),
                                          typeof(AnimData[]), typeof(int[])), transpiler: transpiler);
            return 1;
        }

        private static IEnumerable<CodeInstruction> Rewrite(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var planet = DeclaredField(typeof(EjectorComponent), "planetId");
            var state = DeclaredField(typeof(EjectorComponent), "targetState");
            var bulletCount = DeclaredField(typeof(EjectorComponent), "bulletCount");
            var autoOrbit = DeclaredField(typeof(EjectorComponent), "autoOrbit");
            var runtimeOrbitId = DeclaredField(typeof(EjectorComponent), "runtimeOrbitId");
            // Local 7 is passed as the segment start. Local 12 is the manual-orbit direction and
            // local 20 the automatic one, as DirectionsAndRadius loads them.
            var locals = __originalMethod.GetMethodBody().LocalVariables;
            foreach (var index in new[] { 7, 12, 20 })
                if (locals.Count <= index || locals[index].LocalType != typeof(VectorLF3))
                    throw MissingPattern();

            // The automatic-orbit scan must be present; its obstruction test is replaced below.
            if (!TryProjectBranch(24, out var autoEnd, out var setAuto) ||
                !LoadsLocal(code[setAuto], 23) || !StoresLocal(code[autoEnd - 1], 23) ||
                code[autoEnd - 2].opcode != OpCodes.Ldc_I4_0)
                throw MissingPattern();

            // The manual scan uses index slot 29. Its first targetState store must be preceded by
            // ldc.i4.0, stloc 3, one instruction and ldc.i4.2. The instruction before the scan
            // must be a branch.
            if (TryProjectBranch(29, out var manualStart, out var manualEnd))
            {
                int manualGate = code.FindIndex(manualStart, manualEnd - manualStart,
                    i => i.StoresField(state));
                if (manualGate < manualStart + 4 || !IsBranch(code[manualStart - 1], false) ||
                    code[manualGate - 4].opcode != OpCodes.Ldc_I4_0 ||
                    !StoresLocal(code[manualGate - 3], 3) || code[manualGate - 1].opcode != OpCodes.Ldc_I4_2)
                    throw MissingPattern();

                // The manual replacement calls IsBlocked and branches to the same target as the
                // branch before the scan when the result is false. Otherwise it runs copies of the
                // five instructions that clear local 3 and set targetState to 2. The copies carry
                // no labels.
                var manual = DirectionsAndRadius(12);
                manual.Add(new CodeInstruction(OpCodes.Brfalse, code[manualStart - 1].operand));
                for (int i = manualGate - 4; i <= manualGate; i++)
                    manual.Add(new CodeInstruction(code[i].opcode, code[i].operand));
                Replace(manualStart, manualEnd, manual);
            }
            // Without a manual-orbit scan the body must match the variant without a clearance test.
            else if (!FiringObstructionStripped(code, setAuto, bulletCount, autoOrbit, runtimeOrbitId))
                throw MissingPattern();

            // Replaces everything from the ldc.i4.0 before the automatic scan up to its end. The
            // result of IsBlocked is stored straight into local 23 by the original stloc opcode.
            var auto = DirectionsAndRadius(20);
            auto.Add(new CodeInstruction(code[autoEnd - 1].opcode, code[autoEnd - 1].operand));
            Replace(autoEnd - 2, setAuto, auto);
            return code;

            // Searches the whole body for the index setup (ldloc 4, ldc.i4.1, add, stloc slot) and
            // the loop bound (index compared with planetId + 2 by ble). Each may occur at most
            // once. The method returns false only if both are absent. If just one is found, the
            // start is too early, the order is wrong, or the range does not hold exactly one 120.0
            // constant, it throws.
            bool TryProjectBranch(int indexSlot, out int start, out int end)
            {
                start = end = -1;
                for (int i = 0; i + 5 < code.Count; i++)
                {
                    if (LoadsLocal(code[i], 4) && code[i + 1].opcode == OpCodes.Ldc_I4_1 &&
                        code[i + 2].opcode == OpCodes.Add && StoresLocal(code[i + 3], indexSlot))
                    {
                        if (start >= 0) throw MissingPattern();
                        start = i;
                    }
                    if (LoadsLocal(code[i], indexSlot) && code[i + 1].opcode == OpCodes.Ldarg_0 &&
                        code[i + 2].LoadsField(planet) && code[i + 3].opcode == OpCodes.Ldc_I4_2 &&
                        code[i + 4].opcode == OpCodes.Add &&
                        (code[i + 5].opcode == OpCodes.Ble || code[i + 5].opcode == OpCodes.Ble_S))
                    {
                        if (end >= 0) throw MissingPattern();
                        end = i + 6;
                    }
                }
                if (start < 0 && end < 0) return false;
                // The scan must be well formed and hold exactly one 120-unit clearance.
                if (start < 2 || end <= start || end >= code.Count ||
                    code.GetRange(start, end - start).FindAll(i => IsDouble(i, 120d)).Count != 1)
                    throw MissingPattern();
                return true;
            }

            // Pushes the arguments in IsBlocked's parameter order: the swarm's star (argument 3),
            // the astro array (argument 4), planetId, local 7, the direction local and targetDist.
            // It leaves one bool on the stack.
            List<CodeInstruction> DirectionsAndRadius(int directionSlot)
            {
                return new List<CodeInstruction>
                {
                    new CodeInstruction(OpCodes.Ldarg_3),
                    new CodeInstruction(OpCodes.Ldfld, DeclaredField(typeof(DysonSwarm), "starData")),
                    new CodeInstruction(OpCodes.Ldarg_S, (byte)4),
                    new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, planet),
                    new CodeInstruction(OpCodes.Ldloc_S, (byte)7),
                    new CodeInstruction(OpCodes.Ldloc_S, (byte)directionSlot),
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldfld, DeclaredField(typeof(EjectorComponent), "targetDist")),
                    new CodeInstruction(OpCodes.Call, DeclaredMethod(typeof(EjectorObstructionPatch), "IsBlocked"))
                };
            }

            // Reuses the first original instruction object, changing only its opcode and operand,
            // so labels and exception blocks that point at the removed range stay attached to the
            // replacement.
            void Replace(int start, int end, List<CodeInstruction> replacement)
            {
                var original = code[start];
                original.opcode = replacement[0].opcode;
                original.operand = replacement[0].operand;
                replacement[0] = original;
                code.RemoveRange(start, end - start);
                code.InsertRange(start, replacement);
            }

            InvalidOperationException MissingPattern() =>
                new InvalidOperationException("Unexpected ejector obstruction loops in " + __originalMethod);
        }

        // Accepts a body with no 120-unit clearance after the automatic scan: a single
        // bulletCount > 0 store before the autoOrbit branch, optionally followed by a
        // runtimeOrbitId branch.
        private static bool FiringObstructionStripped(List<CodeInstruction> code, int autoEnd,
            FieldInfo bulletCount, FieldInfo autoOrbit, FieldInfo runtimeOrbitId)
        {
            // Any 120.0 constant from setAuto onward means a clearance test is still present, so
            // the body is rejected.
            for (int i = autoEnd; i < code.Count; i++)
                if (IsDouble(code[i], 120d)) return false;
            int branch = -1;
            for (int i = autoEnd; i + 1 < code.Count; i++)
                if (code[i].opcode == OpCodes.Ldarg_0 && code[i + 1].LoadsField(autoOrbit)) { branch = i; break; }
            if (branch < 0) return false;
            int bullet = -1;
            // Exactly one bulletCount load must come before the autoOrbit branch. Nops are ignored
            // when matching the compare-and-store that follows it.
            for (int i = autoEnd; i + 1 < branch; i++)
                if (code[i].opcode == OpCodes.Ldarg_0 && code[i + 1].LoadsField(bulletCount))
                {
                    if (bullet >= 0) return false; bullet = i;
                }
            if (bullet < 0) return false;
            int Next(int from, int limit)
            {
                for (int i = from; i < limit; i++)
                    if (code[i].opcode != OpCodes.Nop) return i;
                return -1;
            }
            int compare = Next(bullet + 2, branch);
            if (compare < 0 || code[compare].opcode != OpCodes.Ldc_I4_0) return false;
            int gt = Next(compare + 1, branch);
            if (gt < 0 || code[gt].opcode != OpCodes.Cgt) return false;
            int store = Next(gt + 1, branch);
            if (store < 0 || !StoresLocal(code[store])) return false;
            var between = new List<CodeInstruction>(3);
            for (int i = store + 1; i < branch; i++)
                if (code[i].opcode != OpCodes.Nop) between.Add(code[i]);
            // After the store, only nothing or the ldarg.0, ldfld runtimeOrbitId and branch
            // sequence may come before the autoOrbit load.
            return between.Count == 0 || (between.Count == 3 && between[0].opcode == OpCodes.Ldarg_0 &&
                between[1].LoadsField(runtimeOrbitId) && IsBranch(between[2], true));
        }

        // True when the segment from start along direction * length passes within 120 units of
        // the surface of another planet of the launcher's star.
        internal static bool IsBlocked(StarData star, AstroData[] astros, int launcherId,
            VectorLF3 start, VectorLF3 direction, double length)
        {
            // The launcher must belong to this star by astroId / 100. A length that is not
            // positive or is NaN never blocks.
            if (star?.planets == null || launcherId / 100 != star.id || !(length > 0d)) return false;
            var scaled = direction * length;
            double lengthSq = scaled.sqrMagnitude;
            const double clearance = 120d;
            for (int i = 0; i < star.planetCount; i++)
            {
                var planet = star.planets[i];
                if (planet == null) continue;
                int id = planet.astroId;
                // Skips the launcher itself, planets of other stars, ids outside the astro array,
                // and bodies with a radius of 1 or less.
                if (id == launcherId || id / 100 != star.id || (uint)id >= (uint)astros.Length) continue;
                ref var target = ref astros[id];
                if (target.uRadius <= 1f) continue;
                double radius = target.uRadius + clearance;
                var relative = target.uPos - start;
                // The projection finds the closest point of the segment to the planet center,
                // clamped to the segment's ends. For example, a segment from the origin along x
                // with length 1000 and a planet at (500, 300, 0) with radius 200 gives t = 0.5 and
                // a distance of 300. That is within 320, so the segment is blocked. A planet at
                // (1500, 0, 0) gives t = 1 and a distance of 500, so it is clear.
                double projection = lengthSq > 0d
                    ? Math.Max(0d, Math.Min(1d, VectorLF3.Dot(relative, scaled) / lengthSq)) : 0d;
                if ((relative - scaled * projection).sqrMagnitude <= radius * radius) return true;
            }
            return false;
        }
    }
}
