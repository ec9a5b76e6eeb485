/*
 * Rescales terrain generation on enlarged rocky planets in two stages. A transpiler reads a
 * per-planet sampling frequency once at method entry and multiplies every SimplexNoise coordinate
 * by it. A postfix then compresses the finished height map around a datum, using separate land and
 * seabed relief factors. Both stages find their settings through a per-galaxy surface table, which
 * Register must fill before terrain is generated. Planets without an entry sample at frequency 1
 * and keep their heights unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    internal static class ScaledTerrainReliefPatches
    {
        /// <summary>
        /// Keyed weakly by galaxy, so a discarded galaxy takes its surfaces with it; the inner
        /// dictionaries are concurrent, so registration and lookup need no external lock.
        /// </summary>
        private static readonly ConditionalWeakTable<GalaxyData, ConcurrentDictionary<int, AstrophysicalSurface>> Surfaces =
            new ConditionalWeakTable<GalaxyData, ConcurrentDictionary<int, AstrophysicalSurface>>();
        /// <summary>
        /// Order matters: ScaleSampling maps a patched method's declaring type to its index here
        /// and reads the same index of ExpectedSamples, so the two arrays must stay aligned.
        /// </summary>
        private static readonly Type[] TerrainAlgorithms =
        {
            typeof(PlanetAlgorithm0), typeof(PlanetAlgorithm1), typeof(PlanetAlgorithm2),
            typeof(PlanetAlgorithm3), typeof(PlanetAlgorithm4), typeof(PlanetAlgorithm5),
            typeof(PlanetAlgorithm6), typeof(PlanetAlgorithm7), typeof(PlanetAlgorithm8),
            typeof(PlanetAlgorithm9), typeof(PlanetAlgorithm10), typeof(PlanetAlgorithm11),
            typeof(PlanetAlgorithm12), typeof(PlanetAlgorithm13), typeof(PlanetAlgorithm14)
        };
        // Native SimplexNoise call count for each terrain algorithm above.
        private static readonly int[] ExpectedSamples = { 0, 3, 2, 4, 2, 8, 6, 3, 1, 6, 12, 3, 3, 1, 11 };

        internal static void Register(PlanetData planet, AstrophysicalSurface surface)
        {
            // Null surfaces and galaxy-less planets are ignored, so TryGet later reports nothing
            // for them.
            if (surface == null || planet.galaxy == null) return;
            var scaled = Surfaces.GetValue(planet.galaxy, _ => new ConcurrentDictionary<int, AstrophysicalSurface>());
            // TryAdd keeps the first surface registered for an id; a second Register for the same
            // planet in the same galaxy does nothing.
            scaled.TryAdd(planet.id, surface);
        }

        internal static bool TryGet(PlanetData planet, out AstrophysicalSurface surface)
        {
            surface = null;
            // Even a registered surface is ignored for gas planets and for scale at or below 1, so
            // stock-sized worlds take the native path in both patches.
            return planet?.galaxy != null && planet.type != EPlanetType.Gas && planet.scale > 1f &&
                Surfaces.TryGetValue(planet.galaxy, out ConcurrentDictionary<int, AstrophysicalSurface> scaled) &&
                scaled.TryGetValue(planet.id, out surface);
        }

        internal static int Install(Harmony harmony)
        {
            Type type = typeof(ScaledTerrainReliefPatches);
            HarmonyMethod sampling = PatchHelpers.Hook(type, nameof(ScaleSampling));
            HarmonyMethod terrain = PatchHelpers.Hook(type, nameof(AfterTerrain));
            foreach (Type algorithm in TerrainAlgorithms)
            {
                MethodInfo method = PatchHelpers.DeclaredMethod(algorithm, "GenerateTerrain", typeof(double), typeof(double));
                // The transpiler rewrites the body and the postfix runs after it, so AfterTerrain
                // damps a height map that was already sampled at the scaled frequency.
                harmony.Patch(method, postfix: terrain, transpiler: sampling);
            }
            return TerrainAlgorithms.Length;
        }

        private static IEnumerable<CodeInstruction> ScaleSampling(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            MethodBase __originalMethod)
        {
            Type type = typeof(ScaledTerrainReliefPatches);
            int algorithm = Array.IndexOf(TerrainAlgorithms, __originalMethod.DeclaringType);
            if (algorithm < 0) throw new InvalidOperationException("Unknown native terrain algorithm.");
            int expected = ExpectedSamples[algorithm];
            // An algorithm with no noise calls is returned untouched, without even the frequency
            // prologue.
            if (expected == 0) return instructions;

            LocalBuilder frequency = generator.DeclareLocal(typeof(double));
            // Prologue: load this.planet, compute its frequency once and store it in a new local,
            // so every replaced call reads the same value.
            List<CodeInstruction> ported = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(typeof(PlanetAlgorithm), "planet")),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(type, nameof(SamplingFrequency))),
                new CodeInstruction(OpCodes.Stloc, frequency)
            };
            int replaced = 0;
            foreach (CodeInstruction instruction in instructions)
            {
                // Only direct calls into SimplexNoise are rewritten; every other instruction
                // passes through unchanged.
                if (instruction.operand is MethodInfo method && method.DeclaringType == typeof(SimplexNoise) &&
                    (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt))
                {
                    string helper;
                    switch (method.Name)
                    {
                        // Only the three-coordinate Noise overload has a helper; any other
                        // overload falls to the default case and aborts the patch.
                        case nameof(SimplexNoise.Noise) when method.GetParameters().Length == 3:
                            helper = nameof(SampleNoise); break;
                        case nameof(SimplexNoise.Noise3DFBM):
                            helper = nameof(SampleFractal); break;
                        case nameof(SimplexNoise.Noise3DFBMInitialAmp):
                            helper = nameof(SampleFractalInitialAmplitude); break;
                        case nameof(SimplexNoise.RidgedNoise):
                            helper = nameof(SampleRidges); break;
                        default:
                            throw new InvalidOperationException("Unexpected native terrain noise method " + method.Name);
                    }
                    // The call instruction is copied before it becomes ldloc, so its labels and
                    // exception blocks survive and branches into the call still land. The noise
                    // arguments stay on the stack, and the frequency becomes the helper's extra
                    // last argument.
                    ported.Add(new CodeInstruction(instruction) { opcode = OpCodes.Ldloc, operand = frequency });
                    ported.Add(new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(type, helper)));
                    replaced++;
                }
                else
                {
                    ported.Add(instruction);
                }
            }
            // A mismatch means the native body differs from what the table describes, so patching
            // stops rather than scaling only some samples.
            if (replaced != expected)
                throw new InvalidOperationException($"Expected {expected} native terrain samples for algorithm {algorithm}, found {replaced}.");
            return ported;
        }

        private static double SamplingFrequency(PlanetData planet)
        {
            // Returns 1.0, the identity, when no eligible surface exists, so the rewritten methods
            // still reproduce native terrain there.
            return TryGet(planet, out AstrophysicalSurface surface) ? surface.TerrainFrequency : 1.0;
        }

        // Only the noise coordinates are scaled; all arithmetic afterwards
        // remains in the native method.
        private static double SampleNoise(SimplexNoise noise, double x, double y, double z, double frequency)
        {
            return noise.Noise(x * frequency, y * frequency, z * frequency);
        }

        private static double SampleFractal(SimplexNoise noise, double x, double y, double z,
            int octaves, double amplitude, double wavelength, double frequency)
        {
            return noise.Noise3DFBM(x * frequency, y * frequency, z * frequency, octaves, amplitude, wavelength);
        }

        private static double SampleFractalInitialAmplitude(SimplexNoise noise, double x, double y, double z,
            int octaves, double amplitude, double wavelength, double initialAmplitude, double frequency)
        {
            return noise.Noise3DFBMInitialAmp(x * frequency, y * frequency, z * frequency,
                octaves, amplitude, wavelength, initialAmplitude);
        }

        private static double SampleRidges(SimplexNoise noise, double x, double y, double z,
            int octaves, double amplitude, double wavelength, double initialAmplitude, double frequency)
        {
            return noise.RidgedNoise(x * frequency, y * frequency, z * frequency,
                octaves, amplitude, wavelength, initialAmplitude);
        }

        internal static void AfterTerrain(PlanetData ___planet)
        {
            if (!TryGet(___planet, out AstrophysicalSurface surface) || ___planet.data?.heightData == null) return;
            // A liquid whose id is neither 0 nor -2 and whose surface lies below the datum takes
            // the recessed path; every other planet is damped around a single anchor.
            if (___planet.waterItemId != 0 && ___planet.waterItemId != -2 && ___planet.waterHeight < 0f)
            {
                DampRecessedLiquidHeights(___planet.data.heightData, ___planet.radius, ___planet.waterHeight,
                    ___planet.scale, surface.TerrainLandRelief, surface.TerrainSeabedRelief);
                return;
            }

            // Stock empty seabeds are mapped around its fixed 200.2 scene
            // datum. Liquid seabeds are mapped around the actual water cut.
            double anchor = ___planet.waterItemId == 0
                ? 20020.0
                : (___planet.radius + ___planet.waterHeight / (double)___planet.scale) * 100.0;
            // Example: a dry planet anchors at 20020. With relief 0.5 on both sides, a height of
            // 20120 becomes 20070, and a height of 20000 becomes 20010.
            DampHeights(___planet.data.heightData, anchor,
                surface.TerrainLandRelief, surface.TerrainSeabedRelief);
        }

        // Liquid-bearing land may recede near the water cut but must retain
        // native crossing for any contour still above the datum.
        internal static void DampRecessedLiquidHeights(ushort[] heights, double radius, double waterHeight,
            double scale, double landRelief, double bedRelief)
        {
            // Heights fall into three bands. At or above landAnchor they are damped by land relief
            // and kept at or above datum. Between waterCut and landAnchor they are divided by
            // scale and clamped into bedLimit..mixedLimit. Below waterCut they are rebased onto
            // bedAnchor, damped by seabed relief and kept under bedLimit.
            double landAnchor = radius * 100.0;
            int datum = (int)Math.Ceiling(landAnchor);
            double waterCut = (radius + waterHeight) * 100.0;
            double bedAnchor = (radius + waterHeight / scale) * 100.0;
            int bedLimit = (int)Math.Ceiling(bedAnchor);
            // Example: radius 200, waterHeight -1 and scale 2 give landAnchor 20000, waterCut
            // 19900, bedAnchor 19950 and mixedLimit 19999. A height of 19950 becomes 19975, and
            // 19800 with seabed relief 0.5 becomes 19900.
            int mixedLimit = Math.Max(bedLimit, datum - 1);

            for (int i = 0; i < heights.Length; i++)
            {
                int ported;
                if (heights[i] >= landAnchor)
                {
                    ported = Math.Max((int)Math.Round(landAnchor + (heights[i] - landAnchor) * landRelief,
                        MidpointRounding.AwayFromZero), datum);
                }
                else if (heights[i] >= waterCut)
                {
                    int native = (int)Math.Round(landAnchor + (heights[i] - landAnchor) / scale,
                        MidpointRounding.AwayFromZero);
                    ported = Math.Min(mixedLimit, Math.Max(native, bedLimit));
                }
                else
                {
                    ported = Math.Min((int)Math.Round(bedAnchor + (heights[i] - waterCut) * bedRelief,
                        MidpointRounding.AwayFromZero), bedLimit - 1);
                }
                // Clamped to the ushort range before storing, so large relief factors cannot wrap.
                heights[i] = (ushort)Math.Min(ushort.MaxValue, Math.Max(0, ported));
            }
        }

        internal static void DampHeights(ushort[] heights, double anchorCm, double landRelief, double bedRelief)
        {
            // datum is the first whole height on the land side; an offset of exactly zero counts
            // as land.
            int datum = (int)Math.Ceiling(anchorCm);
            for (int i = 0; i < heights.Length; i++)
            {
                double offset = heights[i] - anchorCm;
                double ported = Math.Round(anchorCm + offset * (offset >= 0 ? landRelief : bedRelief),
                    MidpointRounding.AwayFromZero);
                // Heights keep their side of the datum so ceiling compares
                // against it are unaffected by the damping.
                int value = offset >= 0 ? Math.Max((int)ported, datum) : Math.Min((int)ported, datum - 1);
                heights[i] = (ushort)Math.Min(ushort.MaxValue, Math.Max(0, value));
            }
        }
    }
}
