/*
 * Pulls ore vein groups closer together on registered oversized rocky planets. Register records
 * each planet per galaxy with its area-vein flag and its orbitAround value. UsesCompactClusters
 * matches only while the planet has no factory and the same orbitAround, and UsesAreaVeins also
 * needs the flag. Install adds three patches to each GenerateVeins. The first transpiler routes
 * native vegetation erasure through a filter. The postfix compacts the pool for non-area planets
 * and erases vegetation at the final positions. The second transpiler passes the vein vectors to
 * AreaVeinClusters after the last scratch-list Clear.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Models;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;

namespace TitanWorlds.GameIntegration
{
    internal static class ScaledVeinClusters
    {
        /// <summary>
        /// Anchor stores orbitAround at registration time, and a later mismatch turns compaction
        /// off for that planet.
        /// </summary>
        private static readonly ConditionalWeakTable<GalaxyData, ConcurrentDictionary<int, (bool Area, int Anchor)>>
            RefinedPlanets = new ConditionalWeakTable<GalaxyData, ConcurrentDictionary<int, (bool, int)>>();

        internal static void Register(PlanetData planet, bool usesAreaVeins = false)
        {
            if (planet?.galaxy != null &&
                planet.type != EPlanetType.Gas &&
                planet.scale > 1f)
            {
                // TryAdd keeps the first registration for an id and ignores later ones.
                RefinedPlanets.GetOrCreateValue(planet.galaxy).TryAdd(planet.id, (usesAreaVeins, planet.orbitAround));
            }
        }

        internal static bool UsesCompactClusters(PlanetData planet)
        {
            return planet?.galaxy != null && planet.factory == null &&
                planet.type != EPlanetType.Gas &&
                planet.scale > 1f &&
                RefinedPlanets.TryGetValue(planet.galaxy, out var planets) &&
                planets.TryGetValue(planet.id, out var registration) &&
                registration.Anchor == planet.orbitAround;
        }

        internal static bool UsesAreaVeins(PlanetData planet)
        {
            // The registry is read again because UsesCompactClusters does not return the stored
            // flag.
            return UsesCompactClusters(planet) &&
                RefinedPlanets.TryGetValue(planet.galaxy, out var planets) &&
                planets.TryGetValue(planet.id, out var registration) && registration.Area;
        }

        internal static int Install(Harmony harmony)
        {
            var owner = typeof(ScaledVeinClusters);
            var erasureDeferral = PatchHelpers.Hook(owner, nameof(DeferVegetationErasure));
            var postfix = PatchHelpers.Hook(owner, nameof(AfterGenerateVeins));
            var areaPostfix = PatchHelpers.Hook(owner, nameof(AppendAreaAfterNative));
            var installed = new[]
            {
                typeof(PlanetAlgorithm),  typeof(PlanetAlgorithm7),
                typeof(PlanetAlgorithm11), typeof(PlanetAlgorithm12),
                typeof(PlanetAlgorithm13)
            };
            foreach (var algorithm in installed)
            {
                var method = PatchHelpers.DeclaredMethod(algorithm, "GenerateVeins");
                // The second Patch call adds another transpiler to the same method rather than
                // replacing the first.
                harmony.Patch(method, transpiler: erasureDeferral, postfix: postfix);
                harmony.Patch(method, transpiler: areaPostfix);
            }
            return installed.Length;
        }

        // Native vein generation erases a vein's vegetation immediately after
        // it appends that sample. The compact postfix moves the sample
        // afterward, so that erasure would clear the wrong spot. Suspend those
        // native calls until the complete pool is placed.
        private static IEnumerable<CodeInstruction> DeferVegetationErasure(
            IEnumerable<CodeInstruction> instructions)
        {
            // The members are looked up and checked first, so a changed native signature aborts
            // patching instead of emitting broken IL.
            var erase = typeof(PlanetRawData).GetMethod(
                "EraseVegetableAtPoint",
                new[] { typeof(Vector3) });
            var planetField = typeof(PlanetAlgorithm).GetField(
                "planet",
                BindingFlags.Instance |
                BindingFlags.Static |
                BindingFlags.NonPublic |
                BindingFlags.Public |
                BindingFlags.DeclaredOnly);
            if (erase == null || planetField?.FieldType != typeof(PlanetData))
            {
                throw new InvalidOperationException(
                    "Missing native vein-generation vegetation members.");
            }
            var replacement = PatchHelpers.DeclaredMethod(
                typeof(ScaledVeinClusters), nameof(EraseNativeVegetation));
            int replaced = 0;
            var result = new List<CodeInstruction>(instructions);
            for (int i = 0; i < result.Count; i++)
            {
                var instruction = result[i];
                if ((instruction.opcode != OpCodes.Call &&
                    instruction.opcode != OpCodes.Callvirt) ||
                    !Equals(instruction.operand, erase)) continue;

                // The call is rewritten in place. The data instance and position stay on the
                // stack, this.planet is pushed after them, and the filter takes all three. Reusing
                // the instruction keeps its labels.
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                result.InsertRange(i + 1, new[]
                {
                    new CodeInstruction(OpCodes.Ldfld, planetField),
                    new CodeInstruction(OpCodes.Call, replacement)
                });
                replaced++;
                // Skips the two instructions just inserted.
                i += 2;
            }
            // Exactly one erasure must be found, or patching aborts.
            if (replaced != 1)
                throw new InvalidOperationException(
                    "Expected one vegetation erasure in native vein generation.");
            return result;
        }

        private static void EraseNativeVegetation(
            PlanetRawData data, Vector3 position, PlanetData planet)
        {
            // Native erasure still runs for planets that are not compacted, or for data that is
            // not the planet's own. Otherwise CompactPool erases later at each live vein's final
            // position.
            if (!UsesCompactClusters(planet) || !ReferenceEquals(data, planet.data))
                data.EraseVegetableAtPoint(position);
        }

        private static void AfterGenerateVeins(PlanetData ___planet)
        {
            // Area-vein planets are not compacted here.
            if (!UsesCompactClusters(___planet) || UsesAreaVeins(___planet)) return;
            CompactNativePool(___planet);
        }

        internal static void CompactNativePool(PlanetData planet)
        {
            var data = planet.data;
            if (data?.veinPool == null) return;

            // The planet itself is passed only when it is the galaxy's birth planet, so its groups
            // 1 and 2 anchor at the birth resource points.
            CompactPool(
                data.veinPool,
                data.veinCursor,
                planet.scale,
                planet.realRadius,
                planet.waterItemId != 0,
                data.QueryHeight,
                data.EraseVegetableAtPoint,
                planet.galaxy?.birthPlanetId == planet.id ? planet : null);
        }

        private static IEnumerable<CodeInstruction> AppendAreaAfterNative(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var result = new List<CodeInstruction>(instructions);
            var clear = PatchHelpers.DeclaredMethod(typeof(List<Vector2>), "Clear");
            // The call is inserted after the last of exactly three Clear calls on a List<Vector2>,
            // and any other count aborts patching.
            int last = result.FindLastIndex(instruction => instruction.Calls(clear));
            if (last < 0 || result.FindAll(instruction => instruction.Calls(clear)).Count != 3)
                throw new InvalidOperationException(
                    "Expected the final scratch-list Clear inside native vein generation.");
            var declaringType = __originalMethod.DeclaringType;
            // This pushes planet, veinVectors, veinVectorTypes and veinVectorCount in that order.
            // The fields are resolved on the declaring type of each patched method.
            result.InsertRange(last + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(typeof(PlanetAlgorithm), "planet")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(declaringType, "veinVectors")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(declaringType, "veinVectorTypes")),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(declaringType, "veinVectorCount")),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(AreaVeinClusters), nameof(AreaVeinClusters.AfterNative)))
            });
            return result;
        }

        /// <summary>
        /// Groups live veins by groupIndex, compacts each group, then erases vegetation at every
        /// live position.
        /// </summary>
        internal static void CompactPool(
            VeinData[] pool,
            int cursor,
            float scale,
            float radius,
            bool hasWater,
            Func<Vector3, float> queryWorldHeight,
            Action<Vector3> eraseVegetation,
            PlanetData birth = null)
        {
            // The negated comparison also rejects a NaN scale.
            if (!(scale > 1f) || float.IsInfinity(scale)) return;
            var groups = new Dictionary<short, List<int>>();
            // Slot 0 is skipped. A vein counts only if its id equals its slot, it is not oil, and
            // its groupIndex is positive.
            for (int i = 1; i < cursor; i++)
            {
                ref var vein = ref pool[i];
                if (vein.id != i || vein.type == EVeinType.Oil || vein.groupIndex <= 0)
                    continue;
                if (!groups.TryGetValue(vein.groupIndex, out var group))
                    groups.Add(vein.groupIndex, group = new List<int>());
                group.Add(i);
            }

            foreach (var entry in groups)
            {
                var anchor = default(Vector3);
                if (birth != null)
                {
                    // Only groups 1 and 2 on the birth planet get an anchor. Every other group
                    // keeps the zero vector and compacts around its own mean.
                    if (entry.Key == 1) anchor = birth.birthResourcePoint0;
                    else if (entry.Key == 2) anchor = birth.birthResourcePoint1;
                }
                // fraction is 1/scale, so scale 4 gives 0.25. The pad is the normalized birth
                // point, or zero away from the birth planet.
                CompactGroup(pool, entry.Value, 1f / scale, radius,
                    hasWater, queryWorldHeight, anchor,
                    birth == null ? default(Vector3) : birth.birthPoint.normalized);
            }
            // Vegetation is erased at every live vein, oil included, whether or not its group
            // moved. This stands in for the native erasure that the transpiler deferred.
            for (int i = 1; i < cursor; i++)
                if (pool[i].id == i) eraseVegetation(pool[i].pos);
        }

        /// <summary>
        /// Shrinks each vein's offset from the group mean around an axis. It tries up to four
        /// layouts and commits the first in which every point passes the checks. If all four fail,
        /// the group stays unchanged.
        /// </summary>
        private static void CompactGroup(
            VeinData[] pool,
            List<int> group,
            float fraction,
            float radius,
            bool hasWater,
            Func<Vector3, float> queryWorldHeight,
            Vector3 anchor,
            Vector3 pad)
        {
            bool anchored = anchor.sqrMagnitude > 0f;
            // A single unanchored vein has nothing to pull toward.
            if (group.Count < 2 && !anchored) return;
            var unit = new Vector3[group.Count];
            var sum = Vector3.zero;
            for (int i = 0; i < unit.Length; i++)
            {
                unit[i] = pool[group[i]].pos.normalized;
                // A vein at the origin has no direction, so the whole group is left as it is.
                if (unit[i].sqrMagnitude == 0f) return;
                sum += unit[i];
            }
            // sum becomes the unit mean direction. If the veins cancel out, the group is left
            // unchanged.
            sum.Normalize();
            if (sum.sqrMagnitude == 0f) return;
            var axis = anchored ? anchor.normalized : sum;
            // This is the squared minimum separation from the pad on the unit sphere, 14 over the
            // radius. Radius 800 gives 0.0175, or about 0.000306 squared.
            float minimumSquared = 14f / radius * (14f / radius);
            var proposed = new Vector3[unit.Length];

            // Prefer matter starting beneath the birth point; otherwise keep
            // the native mean as the center of the compressed layout.
            for (int attempt = 0; attempt < 4; attempt++)
            {
                // Unanchored attempts move the blend toward 1: with fraction 0.25 they try 0.25,
                // 0.625, 0.8125 and 0.90625. Anchored attempts keep fraction and change the
                // offsets instead. Attempt 1 negates them, attempt 2 takes their cross product
                // with the axis, and attempt 3 does both.
                float blend = anchored ? fraction : 1f - (1f - fraction) / (1 << attempt);
                int i = 0;
                for (; i < unit.Length; i++)
                {
                    // Offsets are still measured from the mean when an anchor sets the axis, so
                    // the group's shape is carried over to the anchor.
                    var offset = unit[i] - sum;
                    if (anchored && attempt != 0)
                    {
                        if (attempt >= 2)
                            offset = Vector3.Cross(axis, offset);
                        if ((attempt & 1) != 0)
                            offset = -offset;
                    }
                    var direction = (axis + offset * blend).normalized;
                    // Anchored layouts reject any point closer than the minimum to the pad.
                    if (anchored &&
                        (direction - pad).sqrMagnitude < minimumSquared)
                        break;
                    float height = queryWorldHeight(direction);
                    // Rejects heights that are not positive, are NaN or are infinite, and on
                    // liquid planets any point below the radius.
                    if (!(height > 0f) || float.IsInfinity(height) || (hasWater && height < radius))
                        break;
                    // Each point is placed at the queried terrain height along its direction.
                    proposed[i] = direction * height;
                }
                // A single rejected point discards the whole attempt.
                if (i != unit.Length)
                    continue;

                // Only a layout in which every point passed is written back to the pool.
                for (i = 0; i < unit.Length; i++)
                    pool[group[i]].pos = proposed[i];
                return;
            }
        }
    }
}
