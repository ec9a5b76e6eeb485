/*
 * Rewrites constants in blueprint, path-building and landing-capsule methods that assume a planet
 * of radius 200 with 200 grid segments, so they use the actual radius and segment count. Install
 * resolves each exact overload and attaches a transpiler. Each transpiler finds its constant by a
 * surrounding pattern that must occur exactly once, then loads a method argument instead or swaps
 * the constant for ldarg_0 plus a helper call. The helpers read the instance's planet and fall
 * back to 200 whenever the planet, radius or grid is missing or invalid.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    // Shared Earth-radius assumptions in planet blueprints; divisors come from the target's radius.
    internal static class RadiusConstantPatches
    {
        /// <summary>
        /// The standard radius, segment count and polar meridian width, matched in game IL and used
        /// as fallbacks.
        /// </summary>
        private const float VanillaRadius = 200;
        private const int VanillaSegment = 200;
        private const float VanillaMeridianWidth = 1.254f;
        private static readonly MethodInfo LatitudePerGrid = PatchHelpers.DeclaredMethod(
            typeof(BlueprintUtils), "GetLatitudeRadPerGrid", typeof(int));
        private static readonly MethodInfo LongitudeSegments = PatchHelpers.DeclaredMethod(
            typeof(BlueprintUtils), "GetLongitudeSegmentCount", typeof(Vector3), typeof(int));
        private static readonly MethodInfo Pow = PatchHelpers.DeclaredMethod(typeof(Mathf), "Pow",
            typeof(float), typeof(float));
        private static readonly MethodInfo Magnitude = PatchHelpers.DeclaredGetter(typeof(Vector3),
            "magnitude");
        private static readonly FieldInfo CapsuleTarget = PatchHelpers.DeclaredField(typeof(SpaceCapsule),
            "targetPlanet");

        internal static int Install(Harmony harmony)
        {
            var vectorAndInt = new[] { typeof(Vector3), typeof(int) };
            Install(harmony, typeof(BlueprintUtils), "GetNormalizedDir", vectorAndInt,
                "UseBlueprintSegment");
            Install(harmony, typeof(BlueprintUtils), "GetNormalizedPos", vectorAndInt,
                "UseBlueprintSegment");
            Install(harmony, typeof(BuildTool_Path), "GetGridWidth",
                new[] { typeof(Vector3), typeof(Vector3) }, "UsePathGridDimensions");
            Install(harmony, typeof(SpaceCapsule), "LateUpdate", Type.EmptyTypes,
                "UseCapsuleTargetRadius");
            return 4;
        }

        // Patch only the method whose parameter types match its IL layout and instance context.
        private static void Install(Harmony harmony, Type type, string name, Type[] parameters,
            string patch)
        {
            string signature = type.FullName + "." + name + "("
                + string.Join(", ", Array.ConvertAll(parameters, p => p.Name)) + ")";
            MethodInfo method;
            try
            {
                // DeclaredOnly and ExactBinding limit the lookup to an overload declared on the
                // type with exactly these parameter types. An ambiguous or missing match stops
                // installation, naming the signature.
                method = type.GetMethod(name,
                    BindingFlags.Instance | BindingFlags.Static
                    | BindingFlags.Public | BindingFlags.NonPublic
                    | BindingFlags.DeclaredOnly | BindingFlags.ExactBinding,
                    null, parameters, null);
            }
            catch (AmbiguousMatchException issue)
            {
                throw new InvalidOperationException("Ambiguous radius patch target " + signature
                    + ".", issue);
            }
            if (method == null)
            {
                throw new MissingMethodException("Missing radius patch target " + signature + ".");
            }
            try
            {
                harmony.Patch(method, transpiler: PatchHelpers.Hook(
                    typeof(RadiusConstantPatches), patch));
            }
            catch (Exception issue)
            {
                throw new InvalidOperationException("Radius patch failed for " + signature + ": "
                    + issue.GetBaseException().Message, issue);
            }
        }

        // Keep latitude tolerance and grid spacing proportional to the target radius.
        private static IEnumerable<CodeInstruction> UseBlueprintSegment(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            int segment = FindSingle(code, __originalMethod,
                "vanilla segment in the half-cell latitude tolerance", 0, 3, i =>
                PatchHelpers.IsInt(code[i], VanillaSegment) && code[i + 1].Calls(LatitudePerGrid)
                    && PatchHelpers.IsFloat(code[i + 2], 0.5f) && code[i + 3].opcode == OpCodes.Mul);
            // The 200 before GetLatitudeRadPerGrid(...) * 0.5 becomes argument 1, the int
            // parameter, so a segment of 400 gives half of GetLatitudeRadPerGrid(400). The same
            // instruction object keeps its labels.
            code[segment].opcode = OpCodes.Ldarg_1;
            code[segment].operand = null;
            return code;
        }

        // BuildTool_Path computes meridian width before it knows the hovered planet.
        private static IEnumerable<CodeInstruction> UsePathGridDimensions(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            // All four sites are located before any change. They are the early return of 1.254,
            // the 200 passed to GetLongitudeSegmentCount before a multiply by 5, the 200 between
            // Mathf.Pow(..., 0.5) and the multiply before the matched 1256.6371 load, and the
            // 1.254 factor in the final blend.
            int defaultWidth = FindSingle(code, __originalMethod, "polar meridian width", 0, 1, i =>
                PatchHelpers.IsFloat(code[i], VanillaMeridianWidth) && code[i + 1].opcode == OpCodes.Ret);
            int segment = FindSingle(code, __originalMethod, "longitude segment count", 0, 3, i =>
                PatchHelpers.IsInt(code[i], VanillaSegment) && code[i + 1].Calls(LongitudeSegments)
                    && code[i + 2].opcode == OpCodes.Ldc_I4_5 && code[i + 3].opcode == OpCodes.Mul);
            int radius = FindSingle(code, __originalMethod, "physical radius in the latitude circle width",
                2, 2, i => PatchHelpers.IsFloat(code[i - 2], 0.5f) && code[i - 1].Calls(Pow)
                    && PatchHelpers.IsFloat(code[i], VanillaRadius) && code[i + 1].opcode == OpCodes.Mul
                    && PatchHelpers.IsFloat(code[i + 2], 1256.6371f));
            int blendWidth = FindSingle(code, __originalMethod, "blended meridian width", 1, 3, i =>
                code[i - 1].opcode == OpCodes.Sub && PatchHelpers.IsFloat(code[i], VanillaMeridianWidth)
                    && code[i + 1].opcode == OpCodes.Mul && code[i + 2].opcode == OpCodes.Add
                    && code[i + 3].opcode == OpCodes.Ret);
            // Each replacement inserts one instruction after its site and shifts every later index
            // by one. Indices found beforehand stay valid only for sites rewritten before anything
            // earlier changes.
            ReplaceWithInstanceCall(code, blendWidth, "PathMeridianWidth");
            ReplaceWithInstanceCall(code, radius, "PathSurfaceRadius");
            ReplaceWithInstanceCall(code, segment, "PathGridSegment");
            ReplaceWithInstanceCall(code, defaultWidth, "PathMeridianWidth");
            return code;
        }

        private static IEnumerable<CodeInstruction> UseCapsuleTargetRadius(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            int site = FindSingle(code, __originalMethod,
                "magnitude minus the capsule's surface reference", 1, 2, i =>
                code[i - 1].Calls(Magnitude) && PatchHelpers.IsFloat(code[i], VanillaRadius + 1)
                    && code[i + 1].opcode == OpCodes.Sub && PatchHelpers.StoresLocal(code[i + 2]));
            // The 201 load becomes ldarg_0, ldfld targetPlanet, then the helper call. A radius-600
            // target thus gives 601 instead of 201.
            ReplaceWithInstanceCall(code, site, "CapsuleSurfaceReference");
            code.Insert(site + 1, new CodeInstruction(OpCodes.Ldfld, CapsuleTarget));
            return code;
        }

        /// <summary>
        /// Runs the matcher only where preceding instructions lie before and following after, so it
        /// can read i - preceding through i + following safely within bounds. Zero or several
        /// matches throw, naming the site.
        /// </summary>
        private static int FindSingle(List<CodeInstruction> code, MethodBase method, string site,
            int preceding, int following, Func<int, bool> matches)
        {
            int match = -1;
            for (int index = preceding; index < code.Count - following; index++)
            {
                if (!matches(index))
                {
                    continue;
                }
                if (match >= 0)
                {
                    throw new InvalidOperationException(method.DeclaringType.FullName + "."
                        + method.Name + ": ambiguous IL shape for " + site + ".");
                }
                match = index;
            }
            if (match < 0)
            {
                throw new InvalidOperationException(method.DeclaringType.FullName + "."
                    + method.Name + ": missing IL shape for " + site + ".");
            }
            return match;
        }

        /// <summary>
        /// Turns the constant load into ldarg_0 followed by a call to a helper that takes the
        /// instance and pushes one value, so the stack is unchanged. The instruction object and its
        /// labels are kept.
        /// </summary>
        private static void ReplaceWithInstanceCall(List<CodeInstruction> code, int index,
            string helper)
        {
            code[index].opcode = OpCodes.Ldarg_0;
            code[index].operand = null;
            code.Insert(index + 1, new CodeInstruction(OpCodes.Call,
                PatchHelpers.DeclaredMethod(typeof(RadiusConstantPatches), helper)));
        }

        internal static float CapsuleSurfaceReference(PlanetData target)
        {
            return SurfaceRadius(target) + 1;
        }

        private static float PathSurfaceRadius(BuildTool_Path tool)
        {
            return SurfaceRadius(tool.planet);
        }

        private static int PathGridSegment(BuildTool_Path tool)
        {
            // The active grid is used only when customGrids is present. A null planet, aux or
            // grid, or a non-positive segment, gives 200.
            var grid = tool.planet?.aux?.customGrids == null ? null : tool.planet.aux.activeGrid;
            int segment = grid?.segment ?? VanillaSegment;
            return segment > 0 ? segment : VanillaSegment;
        }

        /// <summary>
        /// Radius 400 with segment 200 gives 2.508, and the standard 200 and 200 keeps 1.254.
        /// </summary>
        private static float PathMeridianWidth(BuildTool_Path tool)
        {
            return VanillaMeridianWidth * (PathSurfaceRadius(tool) / PathGridSegment(tool));
        }

        /// <summary>
        /// A null planet, a non-positive or infinite radius, or NaN, which fails radius &gt; 0,
        /// gives 200.
        /// </summary>
        private static float SurfaceRadius(PlanetData planet)
        {
            float radius = planet?.realRadius ?? VanillaRadius;
            return radius > 0 && !float.IsInfinity(radius) ? radius : VanillaRadius;
        }
    }
}
