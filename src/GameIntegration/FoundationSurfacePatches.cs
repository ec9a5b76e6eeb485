/*
 * Rewrites the IL of planet modelling, terrain flattening and blueprint paste methods so that
 * foundation heights follow the planet's raw radius field and scale instead of the realRadius
 * getter. Install applies three transpilers through PatchHelpers.Transpiler and also installs the
 * brush and paved-vein patches. AlignOverlay replaces the reform overlay sphere radius,
 * UseRawHeightUnits swaps radius reads and the plane-level rounding, and BlueprintStackHeight
 * replaces a fixed stacking height with BuildSurfacePlane.Radius. Each transpiler counts its
 * pattern matches and throws through RequireMatches when the count differs from the expected one,
 * so a changed game method fails to patch rather than being left partly rewritten.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class FoundationSurfacePatches
    {
        internal static void Install(Harmony harmony)
        {
            // The planet modelling method only gets the overlay sphere fix.
            Patch(harmony, typeof(PlanetModelingManager), "ModelingPlanetMain", nameof(AlignOverlay));
            foreach (string name in new[] {
                nameof(PlanetFactory.EndFlattenTerrain), nameof(PlanetFactory.FlattenTerrain), nameof(PlanetFactory.FlattenTerrainOffline),
                nameof(PlanetFactory.ComputeFlattenTerrainReform), nameof(PlanetFactory.FlattenTerrainReform),
                nameof(PlanetFactory.ComputeRestoreTerrainReform) })
                Patch(harmony, typeof(PlanetFactory), name, nameof(UseRawHeightUnits));
            FoundationBrushPatches.Install(harmony);
            PavedVeinPatches.Install(harmony);
            foreach (string name in new[] {
                nameof(BuildTool_BlueprintPaste.DetermineReforms), nameof(BuildTool_BlueprintPaste.TryComputeFlattenTerrainReformOnOrigin),
                nameof(BuildTool_BlueprintPaste.TryComputeFlattenTerrainReform), nameof(BuildTool_BlueprintPaste.ComputeFlattenTerrainReform) })
                Patch(harmony, typeof(BuildTool_BlueprintPaste), name, nameof(UseRawHeightUnits));
            Patch(harmony, typeof(BuildTool_BlueprintPaste), nameof(BuildTool_BlueprintPaste.CheckBuildConditions), nameof(BlueprintStackHeight));
        }

        private static void Patch(Harmony harmony, Type type, string name, string transpiler)
        {
            PatchHelpers.Transpiler(harmony, type, name, typeof(FoundationSurfacePatches), transpiler);
        }

        private static float OverlayRadius(PlanetData planet)
        {
            return ReformOverlayRadius(planet.radius, planet.scale);
        }

        /// <summary>
        /// Adds the same 0.2 + 0.025 offset that the game adds to the real radius, but to the raw
        /// radius, and then multiplies by scale. For example, radius 200 and scale 2 give (200 +
        /// 0.225) * 2 = 400.45.
        /// </summary>
        internal static float ReformOverlayRadius(float radius, float scale)
        {
            return (radius + 0.2f + 0.025f) * scale;
        }

        /// <summary>
        /// Turns a world-space height into a foundation plane index. It undoes the scale, subtracts
        /// the 0.2 offset and the raw radius, and counts steps of 1.3333333. For example, height
        /// 201.5333333 with scale 1 and radius 200 gives 1.3333333 / 1.3333333 = 1.
        /// </summary>
        private static int ReformPlaneLevel(float worldHeight, PlanetData planet)
        {
            return Mathf.RoundToInt((worldHeight / planet.scale - 0.2f - planet.radius) / 1.3333333f);
        }

        private static IEnumerable<CodeInstruction> AlignOverlay(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo replacement = PatchHelpers.DeclaredMethod(typeof(FoundationSurfacePatches), nameof(OverlayRadius));
            int matches = 0;
            for (int i = 0; i + 6 < code.Count; i++)
            {
                // The pattern is realRadius + 0.2 + 0.025, then * 2. The getter call becomes a
                // call to OverlayRadius, which takes the same PlanetData from the stack and
                // already includes both offsets. The four offset instructions are blanked, and the
                // final * 2 stays in place.
                if (code[i].Calls(WorldRadius) && PatchHelpers.IsFloat(code[i + 1], 0.2f) && code[i + 2].opcode == OpCodes.Add && PatchHelpers.IsFloat(code[i + 3], 0.025f) && code[i + 4].opcode == OpCodes.Add && PatchHelpers.IsFloat(code[i + 5], 2f) && code[i + 6].opcode == OpCodes.Mul)
                {
                    code[i].opcode = OpCodes.Call; code[i].operand = replacement;
                    for (int n = 1; n <= 4; n++) Nop(code[i + n]);
                    matches++;
                }
            }
            // Exactly one overlay sphere site is allowed; zero or two throw and abort the patch.
            RequireMatches(matches, 1, "Terrain Reform sphere");
            return code;
        }

        /// <summary>
        /// Receives the patched method from Harmony so it can tell PlanetFactory targets (which
        /// reach the planet through a getter) from BuildTool targets (which use a field). It can
        /// also pick the expected count: 1 for the first four names listed, 3 for
        /// ComputeRestoreTerrainReform and 2 for every other target.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseRawHeightUnits(IEnumerable<CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            bool factoryMethod = __originalMethod.DeclaringType == typeof(PlanetFactory);
            int expectedRadius = __originalMethod.Name == nameof(PlanetFactory.EndFlattenTerrain)
                || __originalMethod.Name == nameof(PlanetFactory.FlattenTerrain)
                || __originalMethod.Name == nameof(PlanetFactory.FlattenTerrainOffline)
                || __originalMethod.Name == nameof(BuildTool_BlueprintPaste.DetermineReforms) ? 1
                : __originalMethod.Name == nameof(PlanetFactory.ComputeRestoreTerrainReform) ? 3 : 2;
            int matches = 0;
            int levelMatches = 0;
            for (int i = 0; i + 2 < code.Count; i++)
            {
                // realRadius * 100 becomes radius * 100. Reading the field consumes the same
                // PlanetData that the getter consumed, so the stack shape is unchanged.
                if (code[i].Calls(WorldRadius) && PatchHelpers.IsFloat(code[i + 1], 100f) && code[i + 2].opcode == OpCodes.Mul)
                { code[i].opcode = OpCodes.Ldfld; code[i].operand = RawRadius; matches++; continue; }
                // The other two patterns both start with a local being loaded, and that local is
                // then replaced.
                if (!PatchHelpers.LoadsLocal(code[i])) continue;
                // Matches local + 0.2, then * 100, then RoundToInt.
                bool plusOne = i + 5 < code.Count && PatchHelpers.IsFloat(code[i + 1], 0.2f) && code[i + 2].opcode == OpCodes.Add && PatchHelpers.IsFloat(code[i + 3], 100f) && code[i + 4].opcode == OpCodes.Mul && code[i + 5].Calls(RoundToInt);
                // Matches an unsigned short array element converted to float, then minus local *
                // 100, then + 20; the array load is checked two instructions back.
                bool nineRadii = i >= 2 && i + 5 < code.Count && code[i - 2].opcode == OpCodes.Ldelem_U2 && code[i - 1].opcode == OpCodes.Conv_R4 && PatchHelpers.IsFloat(code[i + 1], 100f) && code[i + 2].opcode == OpCodes.Mul && code[i + 3].opcode == OpCodes.Sub && PatchHelpers.IsFloat(code[i + 4], 20f) && code[i + 5].opcode == OpCodes.Add;
                if (!plusOne && !nineRadii) continue;
                // The local load becomes this.planet.radius. The load instruction is reused, which
                // keeps any labels on it, and two more instructions are inserted after it.
                code[i].opcode = OpCodes.Ldarg_0; code[i].operand = null;
                code.InsertRange(i + 1, new[] {
                    factoryMethod ? new CodeInstruction(OpCodes.Call, FactoryPlanet) : new CodeInstruction(OpCodes.Ldfld, ToolPlanet),
                    new CodeInstruction(OpCodes.Ldfld, RawRadius) });
                // Skips the two inserted instructions so they are not scanned again.
                matches++; i += 2;
            }
            // Counts all three radius patterns together against the per-method expectation.
            RequireMatches(matches, expectedRadius, __originalMethod.Name);
            if (__originalMethod.Name == nameof(PlanetFactory.FlattenTerrain)
                || __originalMethod.Name == nameof(PlanetFactory.FlattenTerrainOffline)
                || __originalMethod.Name == nameof(PlanetFactory.FlattenTerrainReform))
            {
                MethodInfo replacement = PatchHelpers.DeclaredMethod(typeof(FoundationSurfacePatches), nameof(ReformPlaneLevel));
                for (int i = 0; i + 8 < code.Count; i++)
                {
                    // The pattern is the value already on the stack, minus 0.2, minus
                    // this.planet.realRadius, divided by 1.3333333, then rounded.
                    if (!PatchHelpers.IsFloat(code[i], 0.2f) || code[i + 1].opcode != OpCodes.Sub || code[i + 2].opcode != OpCodes.Ldarg_0
                        || !code[i + 3].Calls(FactoryPlanet) || !code[i + 4].Calls(WorldRadius) || code[i + 5].opcode != OpCodes.Sub
                        || !PatchHelpers.IsFloat(code[i + 6], 1.3333333f) || code[i + 7].opcode != OpCodes.Div || !code[i + 8].Calls(RoundToInt))
                        continue;
                    // Only ldarg.0 and the planet getter survive, so the stack holds the height
                    // and the PlanetData, which match ReformPlaneLevel's parameters; the rounding
                    // call becomes ReformPlaneLevel, which does the scale-aware arithmetic.
                    Nop(code[i]); Nop(code[i + 1]);
                    for (int n = 4; n <= 7; n++) Nop(code[i + n]);
                    code[i + 8].opcode = OpCodes.Call; code[i + 8].operand = replacement;
                    levelMatches++;
                }
                RequireMatches(levelMatches, 1, __originalMethod.Name + " raw plane level");
            }
            return code;
        }

        private static IEnumerable<CodeInstruction> BlueprintStackHeight(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo radius = PatchHelpers.DeclaredMethod(typeof(BuildSurfacePlane), nameof(BuildSurfacePlane.Radius));
            int matches = 0;
            for (int i = 0; i < code.Count; i++)
            {
                // Each 200.2 constant becomes BuildSurfacePlane.Radius(this.planet), so the
                // stacking height follows the current planet; exactly one site is required.
                if (!PatchHelpers.IsFloat(code[i], 200.2f)) continue;
                code[i].opcode = OpCodes.Ldarg_0; code[i].operand = null;
                code.InsertRange(i + 1, new[] { new CodeInstruction(OpCodes.Ldfld, ToolPlanet), new CodeInstruction(OpCodes.Call, radius) });
                matches++; i += 2;
            }
            RequireMatches(matches, 1, "blueprint stack height");
            return code;
        }

        /// <summary>
        /// Blanks an instruction in place instead of removing it, so list indices and any labels
        /// attached to it stay valid.
        /// </summary>
        private static void Nop(CodeInstruction instruction) { instruction.opcode = OpCodes.Nop; instruction.operand = null; }

        /// <summary>
        /// Throwing inside a transpiler makes Harmony's patch of that method fail.
        /// </summary>
        private static void RequireMatches(int actual, int expected, string target)
        {
            if (actual != expected) throw new InvalidOperationException(target + " expected " + expected + " foundation IL sites, found " + actual + ".");
        }

        /// <summary>
        /// Resolved once when the class is first used, and shared by every transpiler above.
        /// </summary>
        private static readonly MethodInfo WorldRadius = PatchHelpers.DeclaredGetter(typeof(PlanetData), nameof(PlanetData.realRadius));
        private static readonly MethodInfo FactoryPlanet = PatchHelpers.DeclaredGetter(typeof(PlanetFactory), nameof(PlanetFactory.planet));
        private static readonly FieldInfo ToolPlanet = PatchHelpers.DeclaredField(typeof(BuildTool), nameof(BuildTool.planet));
        private static readonly MethodInfo RoundToInt = PatchHelpers.DeclaredMethod(typeof(Mathf), nameof(Mathf.RoundToInt), typeof(float));
        private static readonly FieldInfo RawRadius = PatchHelpers.DeclaredField(typeof(PlanetData), nameof(PlanetData.radius));
    }
}
