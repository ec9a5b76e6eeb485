/*
 * Pulls ore vein clusters together on enlarged rocky planets and sets planet size fields. Register
 * records, per galaxy, which planets qualify and whether they use area veins. Install patches
 * GenerateVeins so that the single native vegetation erasure is skipped for qualifying planets. A
 * postfix then compacts each vein group toward its center, and area veins go to AreaVeinClusters
 * right after the final scratch-list clear. Compaction erases vegetation at every final vein
 * position, which replaces the skipped native erasure. SizePatches sets radius, scale and mesh
 * precision for each body and computes foundation plane heights from packed modification data.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Models;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class ScaledVeinClusters
    {
        private static readonly ConditionalWeakTable<GalaxyData, ConcurrentDictionary<int, (bool, int)>> RefinedPlanets =
            new ConditionalWeakTable<GalaxyData, ConcurrentDictionary<int, (bool, int)>>();

        internal static void Register(PlanetData planet, bool usesAreaVeins = false)
        {
            // Only non-gas planets with scale above 1 are recorded, and TryAdd keeps the first
            // entry per id. The stored orbitAround lets lookups reject an entry once the planet's
            // orbit target no longer matches.
            if (planet?.galaxy != null && planet.type != EPlanetType.Gas && planet.scale > 1f)
                RefinedPlanets.GetOrCreateValue(planet.galaxy).TryAdd(planet.id,
                    (usesAreaVeins, planet.orbitAround));
        }

        internal static bool UsesCompactClusters(PlanetData planet)
        {
            // Compaction applies only while the planet has no factory, so a planet that holds a
            // factory keeps the veins it has.
            return planet?.galaxy != null && planet.factory == null && planet.type != EPlanetType.Gas && planet.scale > 1f &&
                RefinedPlanets.TryGetValue(planet.galaxy, out ConcurrentDictionary<int, (bool, int)> planets) &&
                planets.TryGetValue(planet.id, out (bool, int) value) && value.Item2 == planet.orbitAround;
        }

        internal static bool UsesAreaVeins(PlanetData planet)
        {
            // Also requires the compaction conditions, so area veins are reported only on planets
            // that would otherwise be compacted.
            return UsesCompactClusters(planet) &&
                RefinedPlanets.TryGetValue(planet.galaxy, out ConcurrentDictionary<int, (bool, int)> planets) &&
                planets.TryGetValue(planet.id, out (bool, int) value) && value.Item1;
        }

        internal static int Install(Harmony harmony)
        {
            Type type = typeof(ScaledVeinClusters);
            HarmonyMethod defer = PatchHelpers.Hook(type, nameof(DeferVegetationErasure));
            HarmonyMethod compact = PatchHelpers.Hook(type, nameof(AfterGenerateVeins));
            HarmonyMethod append = PatchHelpers.Hook(type, nameof(AppendAreaAfterNative));
            Type[] algorithms = { typeof(PlanetAlgorithm), typeof(PlanetAlgorithm7), typeof(PlanetAlgorithm11), typeof(PlanetAlgorithm12), typeof(PlanetAlgorithm13) };
            foreach (Type algorithm in algorithms)
            {
                MethodInfo method = PatchHelpers.DeclaredMethod(algorithm, "GenerateVeins");
                // The same method is patched twice: first with the erasure rewrite and compaction
                // postfix, then with the area-vein hook, and both transpilers are applied to it.
                harmony.Patch(method, transpiler: defer, postfix: compact);
                harmony.Patch(method, transpiler: append);
            }
            return algorithms.Length;
        }

        // The single native vegetation erasure in vein generation is routed
        // through a policy that skips compacted planets' own data.
        private static IEnumerable<CodeInstruction> DeferVegetationErasure(
            IEnumerable<CodeInstruction> instructions)
        {
            MethodInfo erase = typeof(PlanetRawData).GetMethod("EraseVegetableAtPoint",
                new[] { typeof(Vector3) });
            FieldInfo planetField = typeof(PlanetAlgorithm).GetField("planet",
                BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic |
                BindingFlags.DeclaredOnly);
            if (erase == null || planetField?.FieldType != typeof(PlanetData))
                throw new InvalidOperationException("Missing native vein-generation vegetation members.");
            MethodInfo policy = PatchHelpers.DeclaredMethod(typeof(ScaledVeinClusters), nameof(EraseNativeVegetation));
            int replaced = 0;
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            for (int index = 0; index < list.Count; index++)
            {
                CodeInstruction instruction = list[index];
                if ((instruction.opcode != OpCodes.Call && instruction.opcode != OpCodes.Callvirt) ||
                    !object.Equals(instruction.operand, erase)) continue;
                // The erase call is turned in place into ldarg.0, which keeps its labels. The
                // stack holding raw data and position then gains the planet, and the following
                // call becomes EraseNativeVegetation(data, position, planet).
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                list.InsertRange(index + 1, new[] { new CodeInstruction(OpCodes.Ldfld, planetField),
                    new CodeInstruction(OpCodes.Call, policy) });
                replaced++;
                // Skips the two instructions just inserted.
                index += 2;
            }
            // Any count other than one aborts patching.
            if (replaced != 1) throw new InvalidOperationException("Expected one vegetation erasure in native vein generation.");
            return list;
        }

        private static void EraseNativeVegetation(PlanetRawData data, Vector3 position, PlanetData planet)
        {
            // Vegetation is erased natively unless this planet is compacted and the call targets
            // its own raw data; for compacted planets, CompactPool erases at the final positions
            // instead.
            if (!UsesCompactClusters(planet) || data != planet.data) data.EraseVegetableAtPoint(position);
        }

        // Ordinary veins are compacted here; area veins are left to
        // AreaVeinClusters.
        private static void AfterGenerateVeins(PlanetData ___planet)
        {
            if (!UsesCompactClusters(___planet) || UsesAreaVeins(___planet)) return;
            CompactNativePool(___planet);
        }

        internal static void CompactNativePool(PlanetData planet)
        {
            PlanetRawData data = planet.data;
            if (data?.veinPool == null) return;
            // hasWater is true for any non-zero waterItemId, which makes compaction reject spots
            // lower than the planet's realRadius.
            CompactPool(data.veinPool, data.veinCursor, planet.scale, planet.realRadius,
                planet.waterItemId != 0, data.QueryHeight, data.EraseVegetableAtPoint);
        }

        // Native vein generation clears its scratch list three times; area
        // veins are appended immediately after the last clear.
        private static IEnumerable<CodeInstruction> AppendAreaAfterNative(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo clear = PatchHelpers.DeclaredMethod(typeof(List<Vector2>), "Clear");
            // The insert goes after the last of exactly three Clear calls. The injected call
            // receives the planet and this algorithm's veinVectors, veinVectorTypes and
            // veinVectorCount as they stand at that point.
            int insert = list.FindLastIndex(instruction => instruction.Calls(clear));
            if (insert < 0 || list.FindAll(instruction => instruction.Calls(clear)).Count != 3)
                throw new InvalidOperationException("Expected the final scratch-list Clear inside native vein generation.");
            Type algorithm = __originalMethod.DeclaringType;
            list.InsertRange(insert + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(typeof(PlanetAlgorithm), "planet")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(algorithm, "veinVectors")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(algorithm, "veinVectorTypes")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(algorithm, "veinVectorCount")),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(AreaVeinClusters), nameof(AreaVeinClusters.AfterNative)))
            });
            return list;
        }

        // Pure compaction core, independent of PlanetData.
        internal static void CompactPool(VeinData[] pool, int cursor, float scale, float radius,
            bool hasWater, Func<Vector3, float> queryWorldHeight, Action<Vector3> eraseVegetation)
        {
            // Scale at or below 1, NaN (which fails the comparison) or infinity leaves the pool
            // untouched.
            if (!(scale > 1f) || float.IsInfinity(scale)) return;
            var groups = new Dictionary<short, List<int>>();
            // Slot 0 is skipped, and a slot counts as a live vein only when its id equals its
            // index; oil and ungrouped veins are never moved.
            for (int i = 1; i < cursor; i++)
            {
                ref VeinData vein = ref pool[i];
                if (vein.id != i || vein.type == EVeinType.Oil || vein.groupIndex <= 0) continue;
                if (!groups.TryGetValue(vein.groupIndex, out List<int> members)) groups.Add(vein.groupIndex, members = new List<int>());
                members.Add(i);
            }
            foreach (List<int> members in groups.Values)
                CompactGroup(pool, members, 1f / scale, radius, hasWater, queryWorldHeight);
            // Erase vegetation at every final vein position.
            for (int i = 1; i < cursor; i++)
                if (pool[i].id == i) eraseVegetation(pool[i].pos);
        }

        private static void CompactGroup(VeinData[] pool, List<int> group, float fraction, float radius,
            bool hasWater, Func<Vector3, float> queryWorldHeight)
        {
            // A single vein has no spread to reduce.
            if (group.Count < 2) return;
            Vector3[] directions = new Vector3[group.Count];
            Vector3 center = Vector3.zero;
            for (int i = 0; i < directions.Length; i++)
            {
                directions[i] = pool[group[i]].pos.normalized;
                // A vein at the origin has no direction, and directions that cancel give a zero
                // center; either case leaves the group where it is.
                if (directions[i].sqrMagnitude == 0f) return;
                center += directions[i];
            }
            center.Normalize();
            if (center.sqrMagnitude == 0f) return;
            Vector3[] target = new Vector3[directions.Length];
            // Each rejected attempt halves the remaining compaction.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // requested scales each vein's offset from the center; with fraction 0.5, the four
                // attempts use 0.5, 0.75, 0.875 and 0.9375.
                float requested = 1f - (1f - fraction) / (1 << attempt);
                int i = 0;
                for (; i < directions.Length; i++)
                {
                    // Interpolating unit directions and renormalizing keeps the result a
                    // direction; the queried height then sets the vein's distance from the center.
                    Vector3 next = (center + (directions[i] - center) * requested).normalized;
                    float height = queryWorldHeight(next);
                    // A non-positive, NaN or infinite height, or one below radius on a water
                    // planet, rejects the whole attempt.
                    if (!(height > 0f) || float.IsInfinity(height) || hasWater && height < radius) break;
                    target[i] = next * height;
                }
                // Positions are written only when every vein passed, so a group moves as a unit
                // or, after four failed attempts, not at all.
                if (i == directions.Length)
                {
                    for (i = 0; i < directions.Length; i++) pool[group[i]].pos = target[i];
                    return;
                }
            }
        }
    }

    internal static class SizePatches
    {
        internal static void ApplyExpandedPlanetSize(
            PlanetData planet,
            BodyContract body,
            bool useSizeMultipliers,
            bool preserveGenOneTerrain = false)
        {
            // Each branch sets radius, scale, precision and segment together. Scale stretches the
            // generation radius to the body's size; for example, a target radius of 400 in the
            // last branch gives scale 2.
            if (body.Gas)
            {
                planet.type = EPlanetType.Gas;
                planet.radius = 80f;
                // Gas scale follows ActualRadius only when size multipliers are on; otherwise the
                // body's own GasScale is used.
                planet.scale = useSizeMultipliers
                    ? (float)(body.ActualRadius / planet.radius)
                    : body.GasScale;
                planet.precision = 64;
                planet.segment = 2;
            }
            else if (preserveGenOneTerrain)
            {
                // Native terrain: radius and precision follow the body, unscaled.
                planet.radius = body.Radius;
                // Scale 1 keeps this planet out of the terrain and vein patches, which act only
                // above 1.
                planet.scale = 1f;
                planet.precision = body.Radius;
                planet.segment = 5;
            }
            else
            {
                // Generate on a precision-200 sphere and scale it up to the
                // body's radius.
                planet.radius = 200f;
                planet.scale = (float)(
                    (useSizeMultipliers ? body.ActualRadius : body.Radius) / planet.radius);
                planet.precision = 200;
                planet.segment = 5;
            }

            // The galaxy's astro row for this planet, when present and in range, receives the
            // updated realRadius.
            AstroData[] rows = planet.star?.galaxy?.astrosData;
            if (rows != null && planet.id >= 0 && planet.id < rows.Length)
                rows[planet.id].uRadius = planet.realRadius;
        }

        // Foundation plane height in cm: precision * 100 + 20, plus 133 per
        // 2-bit modification level.
        internal static float FoundationPlaneCm(PlanetRawData data, int index)
        {
            if (data == null || data.modData == null) return 0f;
            // Example: precision 200 and level 2 give 20000 + 20 + 266 = 20286 cm; missing raw or
            // modification data yields 0.
            return data.precision * 100f + 20f + ModPlaneLevel(data.modData, index) * 133f;
        }
        internal static short ExpandedModPlane(PlanetRawData data, int index)
        {
            if (data == null) return 0;
            int foundation = data.precision * 100 + 20;
            // A precision of 328 or more already exceeds short, so the maximum is returned before
            // any levels are added.
            if (foundation > short.MaxValue) return short.MaxValue;
            // Saturate the short sum so raised levels never wrap negative.
            return (short)Math.Min(short.MaxValue, foundation + ModPlaneLevel(data.modData, index) * 133);
        }
        private static int ModPlaneLevel(byte[] modData, int index)
        {
            // Two cells share each byte: index >> 1 picks the byte and an odd index selects the
            // upper nibble. Then >> 2 & 3 keeps that nibble's top two bits, so even cells read
            // bits 2–3 and odd cells read bits 6–7.
            return (modData[index >> 1] >> ((index & 1) << 2)) >> 2 & 3;
        }
    }
}
