/*
 * Raises the surface that building snaps to and is checked against on enlarged 200 m non-gas
 * planets, by a height that grows with planet scale. Offset computes the rise, and LayerOrigin and
 * AuxLayerOrigin add it to the stock radii. Harmony transpilers redirect radius reads in grid
 * snapping and in a fixed table of placement methods to those helpers. Install is the entry point:
 * it patches snapping, then every method in PlacementSites, then hands on to
 * BuildSurfaceAttachmentPatches. Each transpiler checks its rewrite count against an expected
 * number and throws on a mismatch.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    // Build-plane origin = realRadius + 0.2 * (scale - 1) on scaled 200 m non-gas planets.
    internal static class BuildSurfacePlane
    {
        /// <summary>
        /// Offset scales this by the excess planet scale, and Radius adds it once more on top of
        /// LayerOrigin.
        /// </summary>
        private const float GroundClearance = 0.2f;

        /// <summary>
        /// Scale 3 gives 0.2 * (3 - 1) = 0.4 m. Scale 1 or lower, a gas planet, a radius other than
        /// exactly 200, a null planet or no current contract gives 0, so every helper below falls
        /// back to the stock radius. Because the test is written as !(scale &gt; 1f), a NaN scale
        /// also yields 0.
        /// </summary>
        internal static float Offset(PlanetData planet)
        {
            if (P2Runtime.CurrentContract == null || planet == null
                || planet.type == EPlanetType.Gas || planet.radius != 200f
                || !(planet.scale > 1f)) return 0f;
            return GroundClearance * (planet.scale - 1f);
        }

        internal static float Radius(PlanetData planet)
            => LayerOrigin(planet) + GroundClearance;

        /// <summary>
        /// Static with a PlanetData parameter, so a transpiler can substitute it for the instance
        /// realRadius getter without changing the stack.
        /// </summary>
        internal static float LayerOrigin(PlanetData planet)
            => planet.realRadius + Offset(planet);

        /// <summary>
        /// Grid counterpart of LayerOrigin, built on GeometryCompatibilityPatches.SurfaceRadius.
        /// AlignSnap uses it both for the planet.radius field and for existing SurfaceRadius calls.
        /// </summary>
        private static float AuxLayerOrigin(PlanetData planet)
            => GeometryCompatibilityPatches.SurfaceRadius(planet) + Offset(planet);

        private static readonly MethodInfo RealRadius = PatchHelpers.DeclaredGetter(typeof(PlanetData), "realRadius");
        private static readonly FieldInfo RawRadius = PatchHelpers.DeclaredField(typeof(PlanetData), "radius");
        private static readonly MethodInfo AuxRadius = PatchHelpers.DeclaredMethod(typeof(GeometryCompatibilityPatches), "SurfaceRadius");
        private static readonly FieldInfo ToolPlanet = PatchHelpers.DeclaredField(typeof(BuildTool), "planet");
        private static readonly FieldInfo PreviewStart = PatchHelpers.DeclaredField(typeof(BuildPreview), "lpos");
        private static readonly FieldInfo PreviewEnd = PatchHelpers.DeclaredField(typeof(BuildPreview), "lpos2");

        /// <summary>
        /// Maps each placement method to the number of realRadius reads AlignPlacement must rewrite
        /// in it. The keys also serve as the list of methods Install patches.
        /// </summary>
        private static readonly Dictionary<MethodBase, int> PlacementSites = new Dictionary<MethodBase, int>
        {
            { PatchHelpers.DeclaredMethod(typeof(BuildTool_Path), "DeterminePreviews"), 2 },
            { PatchHelpers.DeclaredMethod(typeof(BuildTool_Path), "CheckBuildConditions"), 7 },
            { PatchHelpers.DeclaredMethod(typeof(BlueprintUtils), "GenerateBlueprintData"), 2 },
            { PatchHelpers.DeclaredMethod(typeof(BlueprintUtils), "RefreshBuildPreview"), 2 },
            { PatchHelpers.DeclaredMethod(typeof(BuildTool_BlueprintCopy), "UpdateRaycast"), 2 },
            { PatchHelpers.DeclaredMethod(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions"), 6 },
            { PatchHelpers.DeclaredMethod(typeof(BuildTool_Click), "UpdateRaycast"), 1 },
            { PatchHelpers.DeclaredMethod(typeof(BuildTool_Click), "CheckBuildConditions"), 4 },
            { PatchHelpers.DeclaredMethod(typeof(UIBuildingGrid), "Update"), 1 },
        };

        internal static void Install(Harmony harmony)
        {
            // Both Snap overloads and SnapLineNonAlloc share one transpiler, which works out its
            // expected counts from the method name.
            var snap = PatchHelpers.Hook(typeof(BuildSurfacePlane), nameof(AlignSnap));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetAuxData), "Snap", typeof(Vector3), typeof(bool)),
                transpiler: snap);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetAuxData), "Snap", typeof(Vector3), typeof(bool), typeof(int)),
                transpiler: snap);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetAuxData), "SnapLineNonAlloc"),
                transpiler: snap);
            var align = PatchHelpers.Hook(typeof(BuildSurfacePlane), nameof(AlignPlacement));
            foreach (MethodBase method in PlacementSites.Keys)
                harmony.Patch(method, transpiler: align);
            // Attachment, wreck and collider patches are installed from here, so this Install is
            // the only entry point.
            BuildSurfaceAttachmentPatches.Install(harmony);
        }

        private static IEnumerable<CodeInstruction> AlignSnap(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var datum = PatchHelpers.DeclaredMethod(typeof(BuildSurfacePlane), nameof(AuxLayerOrigin));
            var realDatum = PatchHelpers.DeclaredMethod(typeof(BuildSurfacePlane), nameof(LayerOrigin));
            int patched = 0;
            int realPatched = 0;
            foreach (CodeInstruction instruction in code)
            {
                // The field load and the SurfaceRadius call both consume the PlanetData on the
                // stack and leave a float, so replacing either with a static call that takes
                // PlanetData keeps the stack shape.
                if (instruction.LoadsField(RawRadius, false) || instruction.Calls(AuxRadius))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = datum;
                    patched++;
                }
                else if (instruction.Calls(RealRadius))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = realDatum;
                    realPatched++;
                }
            }
            // SnapLineNonAlloc must have two grid reads and no realRadius read. Each Snap overload
            // must have three grid reads and one realRadius read.
            bool single = __originalMethod.Name == "SnapLineNonAlloc";
            if (patched != (single ? 2 : 3) || realPatched != (single ? 0 : 1))
                throw new InvalidOperationException(string.Format(
                    "Unexpected build-plane reads in {0}: grid={1}, surface={2}.",
                    __originalMethod, patched, realPatched));
            return code;
        }

        private static IEnumerable<CodeInstruction> AlignPlacement(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var datum = PatchHelpers.DeclaredMethod(typeof(BuildSurfacePlane), nameof(LayerOrigin));
            // In RefreshBuildPreview, only reads whose result is stored into BuildPreview.lpos or
            // lpos2 three instructions later count. In CheckBuildConditions outside
            // BuildTool_Path, only reads from the tool's planet field count, and only if the next
            // instruction is neither a call nor the 0.1f constant. That exclusion leaves the
            // realRadius - 0.1f site to AlignInserterBurialLimit.
            bool preview = __originalMethod.Name == "RefreshBuildPreview";
            bool check = __originalMethod.Name == "CheckBuildConditions"
                && __originalMethod.DeclaringType != typeof(BuildTool_Path);
            int matched = 0;
            // Starting at 1 keeps code[i - 1] in range, and the loop bound keeps code[i + 3] in
            // range.
            for (int i = 1; i + 3 < code.Count; i++)
            {
                if (!code[i].Calls(RealRadius)) continue;
                if (preview && !code[i + 3].StoresField(PreviewStart) && !code[i + 3].StoresField(PreviewEnd))
                    continue;
                if (check && !(code[i - 1].LoadsField(ToolPlanet, false)
                    && code[i + 1].opcode != OpCodes.Call
                    && !PatchHelpers.IsFloat(code[i + 1], 0.1f)))
                    continue;
                code[i].opcode = OpCodes.Call;
                code[i].operand = datum;
                matched++;
            }
            // The expected count comes from the same table Install iterated, so every patched
            // method has an entry.
            int expected = PlacementSites[__originalMethod];
            if (matched != expected)
                throw new InvalidOperationException(string.Format(
                    "Unexpected build-plane reads in {0}: expected {1}, found {2}.",
                    __originalMethod, expected, matched));
            return code;
        }
    }
}
