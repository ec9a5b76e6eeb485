/*
 * Rescales native terrain generation on registered oversized rocky planets. Callers record each
 * planet's surface parameters with Register, keyed by galaxy and planet id. Install patches each
 * listed algorithm's GenerateTerrain twice. A transpiler routes its simplex noise calls through
 * wrappers that multiply the sample coordinates by the planet's frequency. A postfix then
 * compresses the finished height map around a reference level. Both read the registry through
 * TryGet, so Register must run before generation. Unregistered planets, gas giants and planets at
 * scale 1 or below get frequency 1 and keep their native heights.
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
        /// The weak table lets a discarded GalaxyData and its dictionary be collected together, and
        /// the concurrent dictionary allows registration and lookup from several threads.
        /// </summary>
        private static readonly ConditionalWeakTable<GalaxyData,
            ConcurrentDictionary<int, AstrophysicalSurface>> Surfaces =
            new ConditionalWeakTable<GalaxyData,
                ConcurrentDictionary<int, AstrophysicalSurface>>();

        /// <summary>
        /// An algorithm's index here selects its entry in ExpectedSamples, so both arrays must keep
        /// the same order and length.
        /// </summary>
        private static readonly Type[] TerrainAlgorithms =
        {
            typeof(PlanetAlgorithm0),  typeof(PlanetAlgorithm1),
            typeof(PlanetAlgorithm2),  typeof(PlanetAlgorithm3),
            typeof(PlanetAlgorithm4),  typeof(PlanetAlgorithm5),
            typeof(PlanetAlgorithm6),  typeof(PlanetAlgorithm7),
            typeof(PlanetAlgorithm8),  typeof(PlanetAlgorithm9),
            typeof(PlanetAlgorithm10), typeof(PlanetAlgorithm11),
            typeof(PlanetAlgorithm12), typeof(PlanetAlgorithm13),
            typeof(PlanetAlgorithm14)
        };

        /// <summary>
        /// Gives the number of SimplexNoise calls the transpiler must find in each algorithm's
        /// GenerateTerrain. A 0 leaves that algorithm's sampling native, and any other mismatch
        /// aborts patching.
        /// </summary>
        private static readonly int[] ExpectedSamples =
        {
            0, 3, 2, 4, 2, 8, 6, 3, 1, 6, 12, 3, 3, 1, 11
        };

        internal static void Register(PlanetData planet, AstrophysicalSurface surface)
        {
            // Without a galaxy there is no key, so the planet keeps native terrain.
            if (surface == null || planet.galaxy == null) return;
            // TryAdd keeps the first surface registered for an id and ignores later ones for the
            // same planet.
            Surfaces.GetValue(planet.galaxy, _ =>
                new ConcurrentDictionary<int, AstrophysicalSurface>()).TryAdd(planet.id, surface);
        }

        internal static bool TryGet(PlanetData planet, out AstrophysicalSurface surface)
        {
            surface = null;
            // Every condition must hold. Any failure returns false with surface null, and callers
            // fall back to native behaviour.
            return planet?.galaxy != null &&
                planet.type != EPlanetType.Gas &&
                planet.scale > 1 &&
                Surfaces.TryGetValue(planet.galaxy, out var byId) &&
                byId.TryGetValue(planet.id, out surface);
        }

        internal static int Install(Harmony harmony)
        {
            var type = typeof(ScaledTerrainReliefPatches);
            var transpiler = PatchHelpers.Hook(type, nameof(ScaleSampling));
            var postfix = PatchHelpers.Hook(type, nameof(AfterTerrain));
            // Each algorithm gets both the sampling transpiler and the height postfix.
            foreach (var algorithm in TerrainAlgorithms)
            {
                var method = PatchHelpers.DeclaredMethod(
                    algorithm, "GenerateTerrain", typeof(double), typeof(double));
                harmony.Patch(method, transpiler: transpiler, postfix: postfix);
            }
            return TerrainAlgorithms.Length;
        }

        private static IEnumerable<CodeInstruction> ScaleSampling(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            MethodBase __originalMethod)
        {
            var owner = typeof(ScaledTerrainReliefPatches);
            // Harmony passes in the method being patched, and its declaring type picks the
            // expected sample count.
            int algorithmIndex = Array.IndexOf(TerrainAlgorithms, __originalMethod.DeclaringType);
            if (algorithmIndex < 0)
                throw new InvalidOperationException("Unknown native terrain algorithm.");

            int expected = ExpectedSamples[algorithmIndex];
            // Algorithm 0 expects no samples, so its IL is returned unchanged and no local is
            // declared.
            if (expected == 0) return instructions;

            var frequency = generator.DeclareLocal(typeof(double));
            // This prologue loads this.planet, calls SamplingFrequency and stores the result in a
            // new local. The frequency is therefore computed once per call, and every rewritten
            // noise call reuses it.
            var result = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld,
                    PatchHelpers.DeclaredField(typeof(PlanetAlgorithm), "planet")),
                new CodeInstruction(OpCodes.Call,
                    PatchHelpers.DeclaredMethod(owner, nameof(SamplingFrequency))),
                new CodeInstruction(OpCodes.Stloc, frequency)
            };

            int replaced = 0;
            foreach (var instruction in instructions)
            {
                // Only calls to methods declared on SimplexNoise are rewritten, and every other
                // instruction passes through as it is.
                var source = instruction.operand as MethodInfo;
                if (source != null && source.DeclaringType == typeof(SimplexNoise) &&
                    (instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt))
                {
                    string wrapperName;
                    switch (source.Name)
                    {
                        // Only the three-argument Noise overload is scaled. Other Noise overloads
                        // fall to the default case and abort patching.
                        case nameof(SimplexNoise.Noise) when source.GetParameters().Length == 3:
                            wrapperName = nameof(SampleNoise);
                            break;
                        case nameof(SimplexNoise.Noise3DFBM):
                            wrapperName = nameof(SampleFractal);
                            break;
                        case nameof(SimplexNoise.Noise3DFBMInitialAmp):
                            wrapperName = nameof(SampleFractalInitialAmplitude);
                            break;
                        case nameof(SimplexNoise.RidgedNoise):
                            wrapperName = nameof(SampleRidges);
                            break;
                        default:
                            throw new InvalidOperationException(
                                $"Unexpected native terrain noise method {source.Name}");
                    }
                    // Copying the original instruction keeps its labels and blocks, so branches
                    // that targeted the call still land here. The call becomes a load of the
                    // frequency, and the wrapper takes that value as its extra last argument,
                    // above the arguments the native code already pushed.
                    result.Add(new CodeInstruction(instruction) { opcode = OpCodes.Ldloc, operand = frequency });
                    result.Add(new CodeInstruction(OpCodes.Call,
                        PatchHelpers.DeclaredMethod(owner, wrapperName)));
                    replaced++;
                }
                else
                {
                    result.Add(instruction);
                }
            }

            // A mismatch means the native method no longer has the expected shape. Patching then
            // aborts instead of scaling only some of the samples.
            if (replaced != expected)
            {
                throw new InvalidOperationException(
                    $"Expected {expected} native terrain samples for algorithm {algorithmIndex}, found {replaced}.");
            }
            return result;
        }

        private static double SamplingFrequency(PlanetData planet)
        {
            // Frequency 1 leaves the coordinates unchanged for planets that TryGet rejects.
            return TryGet(planet, out var surface) ? surface.TerrainFrequency : 1;
        }

        /// <summary>
        /// The wrappers take the noise instance first and the frequency last, which matches the
        /// stack left by the original call plus the pushed local. Only coordinates are scaled:
        /// frequency 0.5 samples point (100, 0, 0) at (50, 0, 0), which stretches features to twice
        /// their size.
        /// </summary>
        private static double SampleNoise(SimplexNoise noise, double x, double y, double z, double frequency)
        {
            return noise.Noise(x * frequency, y * frequency, z * frequency);
        }

        private static double SampleFractal(SimplexNoise noise, double x, double y, double z,
            int octaves, double amplitude, double wavelength, double frequency)
        {
            return noise.Noise3DFBM(
                x * frequency, y * frequency, z * frequency, octaves, amplitude, wavelength);
        }

        private static double SampleFractalInitialAmplitude(SimplexNoise noise, double x, double y, double z,
            int octaves, double amplitude, double wavelength, double initialAmplitude, double frequency)
        {
            return noise.Noise3DFBMInitialAmp(
                x * frequency, y * frequency, z * frequency,
                octaves, amplitude, wavelength, initialAmplitude);
        }

        private static double SampleRidges(SimplexNoise noise, double x, double y, double z,
            int octaves, double amplitude, double wavelength, double initialAmplitude, double frequency)
        {
            return noise.RidgedNoise(
                x * frequency, y * frequency, z * frequency,
                octaves, amplitude, wavelength, initialAmplitude);
        }

        /// <summary>
        /// Harmony fills the triple-underscore parameter from the patched instance's planet field.
        /// </summary>
        internal static void AfterTerrain(PlanetData ___planet)
        {
            if (!TryGet(___planet, out var surface) || ___planet.data?.heightData == null) return;
            // A liquid planet (waterItemId neither 0 nor -2) whose water height is negative takes
            // the three-band recessed path instead of a single anchor.
            if (___planet.waterItemId != 0 && ___planet.waterItemId != -2 && ___planet.waterHeight < 0)
            {
                DampRecessedLiquidHeights(
                    ___planet.data.heightData, ___planet.radius, ___planet.waterHeight,
                    ___planet.scale, surface.TerrainLandRelief, surface.TerrainSeabedRelief);
                return;
            }
            // The anchor is in centimetres. It is 20020 for dry planets, and otherwise the radius
            // plus the water height divided by scale, times 100. For example, radius 200,
            // waterHeight 4 and scale 4 give (200 + 1) × 100 = 20100.
            double anchor = ___planet.waterItemId == 0
                ? 20020
                : (___planet.radius + ___planet.waterHeight / (double)___planet.scale) * 100;
            DampHeights(___planet.data.heightData, anchor,
                surface.TerrainLandRelief, surface.TerrainSeabedRelief);
        }

        // EntryCalculator can move a submerged matter-surface entry to sea
        // level. The native renderer recovers the submerged bed only when the
        // entry depth survives its logarithmic underwater map, so keep this
        // occupied range native for that geometrically valid configuration.
        internal static void DampRecessedLiquidHeights(
            ushort[] heights, double radius, double waterHeight, double scale,
            double landRelief, double bedRelief)
        {
            double baseCm = radius * 100;
            int landLimit = (int)Math.Ceiling(baseCm);
            // waterCm uses the unscaled water height, while matterSurface divides it by scale. For
            // example, radius 200, waterHeight -8 and scale 4 give waterCm 19200 and matterSurface
            // 198 (19800 cm).
            double waterCm = (radius + waterHeight) * 100;
            double matterSurface = radius + waterHeight / scale;
            int surfaceLimit = (int)Math.Ceiling(matterSurface * 100);
            // bedLimit keeps the middle band below landLimit but never under surfaceLimit. With
            // landLimit 20000 and surfaceLimit 19800, it is 19999.
            int bedLimit = Math.Max(surfaceLimit, landLimit - 1);
            for (int i = 0; i < heights.Length; i++)
            {
                ushort original = heights[i];
                int value;
                // Land is scaled away from the base by landRelief and floored at landLimit, so it
                // cannot drop into a liquid band.
                if (original >= baseCm)
                {
                    value = (int)Math.Round(baseCm + (original - baseCm) * landRelief,
                        MidpointRounding.AwayFromZero);
                    value = Math.Max(value, landLimit);
                }
                else if (original >= waterCm)
                {
                    // The band between the unscaled water line and the base is compressed by
                    // 1/scale, then clamped between surfaceLimit and bedLimit. For example, 19600
                    // at scale 4 gives 20000 - 100 = 19900.
                    int native = (int)Math.Round(baseCm + (original - baseCm) / scale,
                        MidpointRounding.AwayFromZero);
                    value = Math.Min(bedLimit, Math.Max(native, surfaceLimit));
                }
                else
                {
                    // Depth below the unscaled water line is re-anchored at the matter surface and
                    // scaled by bedRelief, with a cap one below surfaceLimit. For example, 19000
                    // with bedRelief 0.5 gives 19800 - 100 = 19700.
                    value = (int)Math.Round(matterSurface * 100 + (original - waterCm) * bedRelief,
                        MidpointRounding.AwayFromZero);
                    value = Math.Min(value, surfaceLimit - 1);
                }
                // Each result is clamped to the ushort range before it is stored.
                heights[i] = (ushort)Math.Min(ushort.MaxValue, Math.Max(0, value));
            }
        }

        /// <summary>
        /// Scales each height's distance from the anchor, by landRelief above it and bedRelief
        /// below it. Land is then kept at or above ceil(anchor), and bed at or below one less. For
        /// example, with anchor 20020 and both reliefs 0.5, 20420 becomes 20220 and 20000 becomes
        /// 20010.
        /// </summary>
        internal static void DampHeights(
            ushort[] heights, double anchorCm, double landRelief, double bedRelief)
        {
            int integerAnchor = (int)Math.Ceiling(anchorCm);
            for (int i = 0; i < heights.Length; i++)
            {
                double delta = heights[i] - anchorCm;
                double slope = delta >= 0 ? landRelief : bedRelief;
                int value = (int)Math.Round(
                    anchorCm + delta * slope, MidpointRounding.AwayFromZero);
                // The side comes from the original delta, so rounding cannot move a point across
                // the anchor.
                int integer = delta >= 0
                    ? Math.Max(value, integerAnchor)
                    : Math.Min(value, integerAnchor - 1);
                heights[i] = (ushort)Math.Min(ushort.MaxValue, Math.Max(0, integer));
            }
        }
    }
}
