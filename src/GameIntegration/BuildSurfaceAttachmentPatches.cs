/*
 * Rewrites game methods through Harmony so that attachment raycasts, attachment and inserter
 * height limits, wreck ground checks, and belt and prebuild collider scaling use the raised build
 * plane from BuildSurfacePlane instead of the planet's stock radius or fixed factors.
 * BuildSurfacePlane.Install calls Install, which registers each transpiler. Two shared rewriters
 * do the work: ReplaceDatum swaps a planet realRadius read for LayerOrigin, and
 * ReplaceColliderFactor swaps a float literal for a call that computes a scale-aware factor. Each
 * rewriter counts its rewrites and throws when the count differs from the expected number, so an
 * unexpected method body fails the patch instead of being only partly rewritten.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    // Aligns placement validation with the build-stripe GPU meshes. Native
    // raycasts require 0.2 m above the authored surface and attach/wreck checks
    // tolerate 0.1 m above or 0.5 m below it; clear the coarser build-stripe
    // thickness on every side of all three decisions.
    internal static class BuildSurfaceAttachmentPatches
    {
        /// <summary>
        /// Stock collider factor for unraised planets. ColliderFactor returns it whenever the build
        /// plane is not raised, and AlignPrebuildCollider searches for it as a literal.
        /// </summary>
        private const float NativeColliderFactor = 1.00032f;

        internal static void Install(Harmony harmony)
        {
            // Adds LegacyFactoryBlueprintHeights.AfterCopy as a postfix to GenerateBlueprintData,
            // the same method that BuildSurfacePlane.AlignPlacement transpiles for placement
            // reads.
            PatchHelpers.Postfix(harmony, typeof(BlueprintUtils), "GenerateBlueprintData", typeof(LegacyFactoryBlueprintHeights), "AfterCopy");
            PatchHelpers.Transpiler(harmony, typeof(BuildTool_Addon), "UpdateRaycast", typeof(BuildSurfaceAttachmentPatches), "AlignAttachmentRaycast");
            PatchHelpers.Transpiler(harmony, typeof(BuildTool_Addon), "CheckBuildConditions", typeof(BuildSurfaceAttachmentPatches), "AlignAttachmentLimits");
            PatchHelpers.Transpiler(harmony, typeof(PlanetFactory), "KillEntityFinally", typeof(BuildSurfaceAttachmentPatches), "AlignWreckGroundLimit");
            // The burial-limit rewrite runs separately on each of these types'
            // CheckBuildConditions, so each of those methods must hold exactly one matching site
            // on its own.
            foreach (var method in new[] { typeof(BuildTool_Inserter), typeof(BuildTool_BlueprintPaste) })
            {
                PatchHelpers.Transpiler(harmony, method, "CheckBuildConditions", typeof(BuildSurfaceAttachmentPatches), "AlignInserterBurialLimit");
            }
            PatchHelpers.Transpiler(harmony, typeof(CargoTraffic), "AlterBeltRenderer", typeof(BuildSurfaceAttachmentPatches), "AlignBeltCollider");
            PatchHelpers.Transpiler(harmony, typeof(PlanetFactory), "PostRefreshPrebuildDisplay", typeof(BuildSurfaceAttachmentPatches), "AlignPrebuildCollider");
        }

        /// <summary>
        /// Patterns recognise a realRadius read by the planet instance loaded just before it. Tool
        /// methods load it from the BuildTool.planet field, and KillEntityFinally loads it through
        /// the PlanetFactory.planet getter.
        /// </summary>
        private static readonly MethodInfo RealRadius = PatchHelpers.DeclaredGetter(typeof(PlanetData), "realRadius");
        private static readonly FieldInfo ToolPlanet = PatchHelpers.DeclaredField(typeof(BuildTool), "planet");
        private static readonly MethodInfo FactoryPlanet = PatchHelpers.DeclaredGetter(typeof(PlanetFactory), "planet");

        private static IEnumerable<CodeInstruction> AlignAttachmentRaycast(
            IEnumerable<CodeInstruction> instructions)
        {
            // Matches planet.realRadius + 0.2f, the single raycast height in UpdateRaycast.
            return ReplaceDatum(instructions, (code, i) =>
                PatchHelpers.IsFloat(code[i + 1], 0.2f) && code[i + 2].opcode == OpCodes.Add, 1);
        }

        private static IEnumerable<CodeInstruction> AlignAttachmentLimits(
            IEnumerable<CodeInstruction> instructions)
        {
            // Because && binds tighter than ||, three forms qualify: realRadius + 0.2f, realRadius
            // followed directly by a subtraction, and realRadius followed by an addition when a
            // 0.5f constant sits four instructions earlier. Together they must total three sites.
            return ReplaceDatum(instructions, (code, i) =>
                PatchHelpers.IsFloat(code[i + 1], 0.2f) && code[i + 2].opcode == OpCodes.Add
                || code[i + 1].opcode == OpCodes.Sub
                || (code[i + 1].opcode == OpCodes.Add && PatchHelpers.IsFloat(code[i - 4], 0.5f)),
                3);
        }

        private static IEnumerable<CodeInstruction> AlignInserterBurialLimit(
            IEnumerable<CodeInstruction> instructions)
        {
            // Matches planet.realRadius - 0.1f.
            return ReplaceDatum(instructions, (code, i) =>
                PatchHelpers.IsFloat(code[i + 1], 0.1f) && code[i + 2].opcode == OpCodes.Sub, 1);
        }

        // KillEntityFinally uses already-corrected PlanetFactory.planet.
        private static IEnumerable<CodeInstruction> AlignWreckGroundLimit(
            IEnumerable<CodeInstruction> instructions)
        {
            // Matches realRadius + 0.2f + 0.1f. The i + 4 bound is checked here because
            // ReplaceDatum's loop only guarantees that code[i + 2] exists.
            return ReplaceDatum(instructions, (code, i) =>
                i + 4 < code.Count && PatchHelpers.IsFloat(code[i + 1], 0.2f)
                && code[i + 2].opcode == OpCodes.Add && PatchHelpers.IsFloat(code[i + 3], 0.1f)
                && code[i + 4].opcode == OpCodes.Add, 1, fromFactory: true);
        }

        /// <summary>
        /// The planet reference is already on the stack for the instance getter, so a static call
        /// to LayerOrigin(PlanetData) consumes it and leaves a float in the same place. Editing the
        /// instruction in place keeps any labels attached to it.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceDatum(
            IEnumerable<CodeInstruction> instructions,
            System.Func<List<CodeInstruction>, int, bool> matches, int expected,
            bool fromFactory = false)
        {
            var code = new List<CodeInstruction>(instructions);
            var datum = PatchHelpers.DeclaredMethod(typeof(BuildSurfacePlane), "LayerOrigin");
            int matched = 0;
            // Starting at 4 lets predicates read code[i - 4] without a bounds check.
            for (int i = 4; i + 2 < code.Count; i++)
            {
                bool planet = fromFactory
                    ? code[i - 1].Calls(FactoryPlanet)
                    : code[i - 1].LoadsField(ToolPlanet, false);
                if (!planet || !code[i].Calls(RealRadius) || !matches(code, i)) continue;
                code[i].opcode = OpCodes.Call;
                code[i].operand = datum;
                matched++;
            }
            // Zero or extra matches throw, failing this patch rather than leaving some sites on
            // the old radius.
            if (matched != expected)
                throw new System.InvalidOperationException(
                    $"Expected {expected} attachment build-plane site(s), found {matched}.");
            return code;
        }

        /// <summary>
        /// On a raised plane the excess over 1 shrinks with scale: scale 2 gives 1 + 0.00031995773
        /// / 2 ≈ 1.00016. Any unraised planet, including every planet at scale 1, keeps 1.00032.
        /// </summary>
        internal static float ColliderFactor(PlanetData planet)
        {
            if (BuildSurfacePlane.Offset(planet) <= 0f) return NativeColliderFactor;
            return 1f + 0.00031995773f / planet.scale;
        }

        /// <summary>
        /// Belts use half the factor. At native scale, 0.5 * 1.00032 = 0.50016, which is the
        /// literal AlignBeltCollider replaces.
        /// </summary>
        private static float BuiltColliderHalfFactor(CargoTraffic traffic)
            => 0.5f * ColliderFactor(traffic.planet);

        private static float PrebuildColliderFactor(PlanetFactory factory)
            => ColliderFactor(factory.planet);

        private static IEnumerable<CodeInstruction> AlignBeltCollider(
            IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceColliderFactor(instructions, 0.50016f,
                nameof(BuiltColliderHalfFactor), 3);
        }

        private static IEnumerable<CodeInstruction> AlignPrebuildCollider(
            IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceColliderFactor(instructions, NativeColliderFactor,
                nameof(PrebuildColliderFactor), 1);
        }

        // Old and corrected parameters are equal at scale 1; affect only Regular and Extreme.
        private static IEnumerable<CodeInstruction> ReplaceColliderFactor(
            IEnumerable<CodeInstruction> instructions, float factor, string helper, int expected)
        {
            // A site is the literal followed either by a float multiply or by a Vector3 * float
            // call. The literal becomes ldarg.0 plus a call to the helper, so the helper receives
            // argument 0 of the patched method as its CargoTraffic or PlanetFactory and pushes a
            // float where the literal was.
            var code = new List<CodeInstruction>(instructions);
            var replacement = PatchHelpers.DeclaredMethod(typeof(BuildSurfaceAttachmentPatches), helper);
            var multiply = PatchHelpers.DeclaredMethod(typeof(Vector3), "op_Multiply", typeof(Vector3), typeof(float));
            int matched = 0;
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (!PatchHelpers.IsFloat(code[i], factor)) continue;
                if (code[i + 1].opcode != OpCodes.Mul && !code[i + 1].Calls(multiply)) continue;
                code[i].opcode = OpCodes.Ldarg_0;
                code[i].operand = null;
                // Pre-increment inserts the call after the reused instruction, which keeps that
                // instruction's labels, and steps past the new call so it is not examined again.
                code.Insert(++i, new CodeInstruction(OpCodes.Call, replacement));
                matched++;
            }
            // Belts need three sites in AlterBeltRenderer and prebuilds need one in
            // PostRefreshPrebuildDisplay. Any other count throws.
            if (matched != expected)
                throw new System.InvalidOperationException(
                    $"Expected {expected} belt collider factor(s), found {matched}.");
            return code;
        }
    }
}
