/*
 * Replaces the one native photovoltaic capacity call inside PowerSystem.GameTick with Refresh,
 * passing along a SolarFrame local declared in that method. The first panel reached in a GameTick
 * call prepares the frame once. It asks the multi-star runtime for the planet's system and writes
 * every member's offset for that tick. It then builds light rays whose inverse-square weights are
 * normalized. Each later panel in the same call blends its incidence over those rays, and a failed
 * or single-ray preparation leaves every panel on the native EnergyCap_PV result.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TitanWorlds.Models;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    // Multi-star safe solar collectors: exact equal independent shares of a native panel's
    // available capacity.
    internal static class CentralPhotovoltaicPatches
    {
        internal static int Install(Harmony harmony)
        {
            MethodInfo tick = PatchHelpers.DeclaredMethod(typeof(PowerSystem), "GameTick",
                typeof(long), typeof(bool), typeof(bool), typeof(int));
            // The injected SolarFrame local must start zeroed on every GameTick entry so that
            // Prepared begins false. Without InitLocals its contents would not be guaranteed
            // empty, so installation stops here.
            if (tick.GetMethodBody()?.InitLocals != true)
            {
                throw new InvalidOperationException(
                    "PowerSystem.GameTick must initialize its frame locals.");
            }
            harmony.Patch(tick, transpiler: PatchHelpers.Hook(
                typeof(CentralPhotovoltaicPatches), nameof(Transpile)));
            return 1;
        }

        /// <summary>
        /// Holds up to four rays in fixed fields so the whole frame can live as a value-type local.
        /// _count is 0 before preparation, -1 after a failed one, and the ray count after a
        /// successful one.
        /// </summary>
        internal struct SolarFrame
        {
            private struct Ray
            {
                internal Vector3 Direction;
                internal double Weight;

                /// <summary>
                /// The dot product of the ray direction with the panel's x, y and z fields, scaled
                /// and offset by fixed factors, then clamped to the range 0 to 1.
                /// </summary>
                internal float Incidence(ref PowerGeneratorComponent panel)
                {
                    return Mathf.Clamp01((Direction.x * panel.x +
                        Direction.y * panel.y + Direction.z * panel.z) *
                        2.5f + 0.8572445f);
                }
            }

            private int _count;
            private Ray _first, _second, _third, _fourth;

            internal bool Prepared { get { return _count != 0; } }

            internal void Prepare(PlanetData planet, long tick)
            {
                // Marking the frame as prepared before any early return means a planet without a
                // multi-star system is looked up only once per GameTick call.
                _count = -1;
                var system = CentralMultiStarRuntime.PhotovoltaicSystem(planet.star);
                if (system == null)
                {
                    return;
                }
                var members = system.Contract.Members;
                Span<MasterVector> offsets = stackalloc MasterVector[members.Length];
                system.Contract.WritePositions(tick, offsets);
                SetDirections(system.Host.uPosition - planet.uPosition,
                    planet.runtimeRotation, offsets, members);
            }

            // Each physical luminosity is independently inverse-square attenuated
            // from its own master-coordinate direction. Weights share the same
            // native single-star capacity; one ray deliberately delegates to native.
            internal void SetDirections(VectorLF3 hostMinusPlanet, Quaternion rotation,
                ReadOnlySpan<MasterVector> offsets, ReadOnlySpan<CentralStarMember> members)
            {
                _count = -1;
                bool frozen = true;
                double total = 0.0;
                Span<Ray> rays = stackalloc Ray[members.Length];
                for (int i = 0; i < rays.Length; i++)
                {
                    MasterVector offset = offsets[i];
                    frozen &= offset.X == 0.0 && offset.Y == 0.0 && offset.Z == 0.0;
                    double dx = hostMinusPlanet.x + offset.X * CentralStarKinematics.UnitsPerAu;
                    double dy = hostMinusPlanet.y + offset.Y * CentralStarKinematics.UnitsPerAu;
                    double dz = hostMinusPlanet.z + offset.Z * CentralStarKinematics.UnitsPerAu;
                    double square = dx * dx + dy * dy + dz * dz;
                    // A zero, NaN or infinite squared distance cannot be normalized, so the whole
                    // frame is abandoned with _count still -1 rather than dropping one star.
                    if (!(square > 0.0) || double.IsInfinity(square))
                    {
                        return;
                    }
                    double inverseDistance = 1.0 / Math.Sqrt(square);
                    Vector3 star = new Vector3((float)(dx * inverseDistance), (float)(dy * inverseDistance), (float)(dz * inverseDistance));
                    rays[i].Direction = Maths.QInvRotate(rotation, star);
                    // For example, luminosity 1 at squared distance 4 gives 0.25, and luminosity 2
                    // at squared distance 16 gives 0.125. After dividing by their 0.375 total, the
                    // weights become 2/3 and 1/3.
                    rays[i].Weight = members[i].Luminosity / square;
                    total += rays[i].Weight;
                }
                if (frozen || !(total > 0.0) || double.IsInfinity(total))
                {
                    return; // Preserve the exact native radiation path.
                }
                for (int i = 0; i < rays.Length; i++)
                {
                    rays[i].Weight /= total;
                }
                // The rays are copied into fields because the stackalloc buffer ends with this
                // call. Only the first four are kept.
                _first = rays[0];
                _second = rays[1];
                if (rays.Length > 2)
                {
                    _third = rays[2];
                }
                if (rays.Length > 3)
                {
                    _fourth = rays[3];
                }
                _count = rays.Length;
            }

            internal long Capacity(ref PowerGeneratorComponent panel,
                float sx, float sy, float sz, float luminosity)
            {
                if (_count < 2)
                {
                    return panel.EnergyCap_PV(sx, sy, sz, luminosity);
                }
                // Because the weights sum to 1, adding each extra ray's weighted difference from
                // the first ray equals the weighted average of all incidences. For example,
                // weights 0.75 and 0.25 with incidences 1.0 and 0.2 give 1.0 + 0.25 × (0.2 − 1.0)
                // = 0.8, which equals 0.75 × 1.0 + 0.25 × 0.2.
                double incidence = _first.Incidence(ref panel);
                double total = incidence + _second.Weight * (_second.Incidence(ref panel) - incidence);
                if (_count > 2)
                {
                    total += _third.Weight * (_third.Incidence(ref panel) - incidence);
                }
                if (_count > 3)
                {
                    total += _fourth.Weight * (_fourth.Incidence(ref panel) - incidence);
                }
                panel.currentStrength = Mathf.Clamp01((float)total) * luminosity;
                panel.capacityCurrentTick = (long)(panel.currentStrength * panel.genEnergyPerTick);
                return panel.capacityCurrentTick;
            }
        }

        internal static IEnumerable<CodeInstruction> Transpile(
            IEnumerable<CodeInstruction> instructions, ILGenerator generator)
        {
            MethodInfo stock = PatchHelpers.DeclaredMethod(typeof(PowerGeneratorComponent),
                "EnergyCap_PV", typeof(float), typeof(float), typeof(float), typeof(float));
            MethodInfo refresh = PatchHelpers.DeclaredMethod(
                typeof(CentralPhotovoltaicPatches), nameof(Refresh));
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int index = code.FindIndex(instruction => instruction.Calls(stock));
            // Zero matches or more than one match stop the patch, so the rewrite only ever touches
            // an unambiguous call site.
            if (index < 0 || code.FindLastIndex(instruction => instruction.Calls(stock)) != index)
            {
                throw new InvalidOperationException(
                    "Expected one native photovoltaic capacity call in PowerSystem.GameTick.");
            }
            LocalBuilder local = generator.DeclareLocal(typeof(SolarFrame));
            // This instruction is built as a copy of the original call, so that call's labels and
            // blocks move onto the first inserted instruction. The receiver and four floats are
            // already on the stack, and the frame address, this PowerSystem and the tick argument
            // follow in Refresh's parameter order.
            CodeInstruction passArguments = new CodeInstruction(code[index])
            {
                opcode = OpCodes.Ldloca,
                operand = local,
            };
            code[index] = new CodeInstruction(OpCodes.Call, refresh);
            code.InsertRange(index, new[]
            {
                    passArguments,
                    new CodeInstruction(OpCodes.Ldarg_0),
                    new CodeInstruction(OpCodes.Ldarg_1),
            });
            return code;
        }

        /// <summary>
        /// The frame is the GameTick local passed by reference, so preparation done for the first
        /// panel is reused by every later panel in the same call.
        /// </summary>
        internal static long Refresh(ref PowerGeneratorComponent panel,
            float sx, float sy, float sz, float luminosity,
            ref SolarFrame frame, PowerSystem power, long time)
        {
            if (!frame.Prepared)
            {
                frame.Prepare(power.factory.planet, time);
            }
            return frame.Capacity(ref panel, sx, sy, sz, luminosity);
        }
    }
}
