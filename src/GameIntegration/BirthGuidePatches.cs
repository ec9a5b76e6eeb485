/*
 * Rewrites game methods so that an enlarged start planet keeps the opening guide camera, shoreline
 * plants and enemy relay landings in proportion. Install attaches three IL transpilers. AlignGuide
 * swaps the guide's fixed landing lift for BirthPointPatches.SurfaceDatumRadius and its 0.62
 * close-up blend for CloseupFraction, and routes the blended camera position through
 * ClearCloseupSightline. ScaleShoreline computes ShoreOffset once per call and uses it in place of
 * the 0.15 coastal margin, and ProjectRelay swaps the 200.2 relay constant for RelayRadius. Each
 * transpiler counts its matches and throws through RequireCount when the count differs from what
 * it expects.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using TitanWorlds.Models;
using HarmonyLib;
using UnityEngine;

using UI = UnityEngine.UI;
using RectTransform = UnityEngine.RectTransform;
using Object = UnityEngine.Object;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Color32 = UnityEngine.Color32;
using RaycastHit = UnityEngine.RaycastHit;


namespace TitanWorlds.GameIntegration
{
    // The birth guide was framed for the vanilla globe. Keep its path and zoom
    // angular by datum, and let terrain variety scale only the world itself.
    internal static class BirthGuidePatches
    {
        /// <summary>
        /// Patches five methods and returns that count: two guide methods share AlignGuide, two
        /// overloads of the relay landing check share ProjectRelay, and the vegetable generator
        /// gets ScaleShoreline.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Type type = typeof(BirthGuidePatches);
            HarmonyMethod align = PatchHelpers.Hook(type, nameof(AlignGuide));
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(GuideMissionStandardMode), "CreateSpaceCapsuleVegetable"),
                transpiler: align);
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(GuideMissionStandardMode), "GameTick"),
                transpiler: align);
            PatchHelpers.Transpiler(
                harmony,
                typeof(PlanetAlgorithm1),
                "GenerateVegetables",
                type,
                nameof(ScaleShoreline));
            HarmonyMethod relay = PatchHelpers.Hook(type, nameof(ProjectRelay));
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(EnemyDFHiveSystem),
                    "CheckRelayCoLandingCondition",
                    new[] { typeof(int), typeof(double), typeof(double), typeof(double) }),
                transpiler: relay);
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(EnemyDFHiveSystem),
                    "CheckRelayCoLandingCondition",
                    new[] { typeof(int), typeof(DFRelayComponent), typeof(bool) }),
                transpiler: relay);
            return 5;
        }

        internal static float CloseupFraction(PlanetData planet, float cameraRadius)
        {
            // Gas planets and planets at or below scale 1 keep the vanilla slerp fraction.
            if (planet.scale <= 1f || planet.type == EPlanetType.Gas)
            {
                return 0.62f;
            }
            double orbit = planet.realRadius + 8.0;
            // A camera at or inside 8 m above the real surface gets fraction 0, so the slerp
            // returns its first vector.
            if (cameraRadius <= orbit)
            {
                return 0f;
            }

            // Stop at the skimmed site. Vanilla's 0.62 blend still looks toward the
            // centre, so a tall local zone must not be treated as sufficient.
            double halfFov = Math.Acos(orbit / cameraRadius);
            // acos(orbit / cameraRadius) is the central angle from the camera to where its sight
            // line grazes the orbit shell. Mapping that angle to a fraction of a quarter turn and
            // taking 90% gives a value capped at 0.62. For realRadius 400 and cameraRadius 816,
            // acos(408 / 816) = π/3, so 0.667 × 0.9 = 0.6.
            return Math.Min(0.62f, (float)(halfFov * (2.0 / Math.PI) * 0.9));
        }

        /// <summary>
        /// Returns the camera unchanged unless the straight segment from the camera to closeupLPos
        /// passes within the real radius. In that case it keeps the camera's distance from the
        /// centre but rotates it toward the target until the segment only grazes a slightly raised
        /// sphere.
        /// </summary>
        internal static Vector3 ClearCloseupSightline(Vector3 camera, GuideMissionStandardMode guide)
        {
            PlanetData planet = ((CustomMission)guide).localPlanet;
            if (planet.scale <= 1f || planet.type == EPlanetType.Gas)
            {
                return camera;
            }

            Vector3 target = guide.closeupLPos;
            Vector3 ray = target - camera;
            if (ray.sqrMagnitude == 0f)
            {
                return camera;
            }

            // nearest is the segment parameter, clamped to 0..1, of the point closest to the
            // centre at the origin. centreMargin is how far that point sits inside the real
            // radius, and it is negative when the whole segment stays outside.
            float nearest = Mathf.Clamp01(-Vector3.Dot(camera, ray) / ray.sqrMagnitude);
            float centreMargin = planet.realRadius - (camera + nearest * ray).magnitude;
            if (centreMargin < 0f)
            {
                return camera;
            }

            float cameraRadius = camera.magnitude;
            float targetRadius = target.magnitude;
            Vector3 targetDirection = target.normalized;
            // If the camera or the target is at or below the real surface, no grazing line exists,
            // so the camera is placed straight above the target at its own radius.
            float minimumMargin = Math.Min(cameraRadius, targetRadius) - planet.realRadius;
            if (minimumMargin <= 0f)
            {
                return targetDirection * cameraRadius;
            }

            // Side with the short path; the convex surface outside it shortens
            // both sight lines. Two metres keeps the compromise away from ground.
            double allowance = Math.Min(minimumMargin * 0.5, Math.Min(2.0, centreMargin + 0.02));
            double cosMargin = planet.realRadius + allowance;
            // bend adds the two tangent angles to a sphere of radius realRadius + allowance, which
            // gives the widest central angle whose chord still clears that sphere. Take realRadius
            // 400, camera 500, target 410 and a full 2 m allowance: acos(402/500) ≈ 0.637 plus
            // acos(402/410) ≈ 0.198 gives about 0.835 rad.
            double bend = Math.Acos(cosMargin / cameraRadius) + Math.Acos(cosMargin / targetRadius);
            // side is the camera's component perpendicular to the target direction, so the result
            // stays in the camera–target plane on the camera's side.
            Vector3 side = Vector3.Cross(targetDirection, Vector3.Cross(camera, targetDirection));
            // When the camera is in line with the target, that component vanishes. A perpendicular
            // is then built from world up, or from world right when the target is near vertical.
            if (side.sqrMagnitude < 1e-8f)
            {
                side = Vector3.Cross(
                    targetDirection,
                    Math.Abs(targetDirection.y) < 0.9f ? Vector3.up : Vector3.right);
            }

            // The target direction is rotated by bend toward side and rescaled to cameraRadius, so
            // the camera keeps its distance from the centre.
            return ((float)Math.Cos(bend) * targetDirection
                + (float)Math.Sin(bend) * side.normalized).normalized * cameraRadius;
        }

        /// <summary>
        /// Returns the vanilla 0.15 coastal margin except on an enlarged birth planet from the
        /// birth-size generator whose recorded land relief is below 1. There the margin shrinks
        /// with relief: relief 0.4 gives 0.06.
        /// </summary>
        internal static float ShoreOffset(PlanetData planet)
        {
            if (planet.scale <= 1f || planet.galaxy?.birthPlanetId != planet.id
                || !P2Profile.IsBirthSizeGenerator(P2Runtime.ContractFor(planet.galaxy)?.GeneratorVersion)
                || !ScaledTerrainReliefPatches.TryGet(planet, out AstrophysicalSurface surface)
                || surface.TerrainLandRelief >= 1f)
            {
                return 0.15f;
            }

            return 0.15f * surface.TerrainLandRelief;
        }

        /// <summary>
        /// Returns the vanilla 200.2 unless the galaxy uses the birth-size generator and the astro
        /// id resolves to an enlarged non-gas planet. Then the result is the real radius plus the
        /// same 0.2 lift, about 500.2 for a 500 m planet.
        /// </summary>
        internal static double RelayRadius(EnemyDFHiveSystem hive, int astroId)
        {
            GalaxyData galaxy = hive.sector.galaxy;
            if (!P2Profile.IsBirthSizeGenerator(P2Runtime.ContractFor(galaxy)?.GeneratorVersion))
            {
                return 200.2;
            }

            PlanetData planet = galaxy.PlanetById(astroId);
            if (planet == null || planet.scale <= 1f || planet.type == EPlanetType.Gas)
            {
                return 200.2;
            }

            return planet.realRadius + 0.2;
        }

        // The native sequence is ground datum, 0.2 origin lift, then facing.
        private static IEnumerable<CodeInstruction> AlignGuide(
            IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var real = PatchHelpers.DeclaredGetter(typeof(PlanetData), "realRadius");
            var datum = PatchHelpers.DeclaredMethod(typeof(BirthPointPatches), nameof(BirthPointPatches.SurfaceDatumRadius));
            var planet = PatchHelpers.DeclaredField(typeof(CustomMission), "localPlanet");
            var slerp = PatchHelpers.DeclaredMethod(typeof(Vector3), nameof(Vector3.Slerp));
            var closeup = PatchHelpers.DeclaredMethod(typeof(BirthGuidePatches), nameof(CloseupFraction));
            var setCamera = PatchHelpers.DeclaredMethod(typeof(CameraPose), "set_position");
            var closeupCameraField = PatchHelpers.DeclaredField(typeof(GuideMissionStandardMode), "closeupLPos");
            var clearSight = PatchHelpers.DeclaredMethod(typeof(BirthGuidePatches), nameof(ClearCloseupSightline));
            int datums = 0, angles = 0, cameras = 0;
            // Scanning backwards means removals and insertions after i never shift instructions
            // still to be examined. Starting at Count - 3 keeps i + 2 in range.
            for (int i = code.Count - 3; i >= 1; i--)
            {
                if (code[i - 1].LoadsField(planet) && code[i].Calls(real)
                    && PatchHelpers.IsFloat(code[i + 1], 0.2f) && code[i + 2].opcode == OpCodes.Add)
                {
                    // The PlanetData already on the stack becomes SurfaceDatumRadius's argument,
                    // and the 0.2 and add are removed because the helper adds its own lift.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = datum;
                    code.RemoveRange(i + 1, 2);
                    datums++;
                    continue;
                }
                if (PatchHelpers.IsFloat(code[i], 0.62f) && code[i + 1].Calls(slerp) && PatchHelpers.LoadsLocal(code[i + 2], 37))
                {
                    // The load of local 37 right after the slerp is copied as the camera radius.
                    // The 0.62 constant becomes this.localPlanet, that local and a call to
                    // CloseupFraction, which leaves a float in the same stack slot.
                    var operand = new CodeInstruction(code[i + 2].opcode, code[i + 2].operand);
                    code[i].opcode = OpCodes.Ldarg_0;
                    code[i].operand = null;
                    code.InsertRange(i + 1, new[]
                    {
                        new CodeInstruction(OpCodes.Ldfld, planet),
                        operand,
                        new CodeInstruction(OpCodes.Call, closeup),
                    });
                    angles++;
                    continue;
                }
                // Matches the slerp of locals 42 and 28 that feeds CameraPose.set_position just
                // before closeupLPos is read.
                if (i >= 2 && i + 3 < code.Count && PatchHelpers.LoadsLocal(code[i - 2], 42)
                    && PatchHelpers.LoadsLocal(code[i - 1], 28) && code[i].Calls(slerp)
                    && code[i + 1].Calls(setCamera) && code[i + 2].IsLdarg(0)
                    && code[i + 3].LoadsField(closeupCameraField))
                {
                    // The looking angle wants the site from up close; the
                    // sight line must still clear the planet's centre.
                    code.InsertRange(i + 1, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_0),
                        new CodeInstruction(OpCodes.Call, clearSight),
                    });
                    cameras++;
                }
            }

            // GameTick must yield three landing datums, two close-up fractions and one camera
            // position. CreateSpaceCapsuleVegetable must yield only one datum.
            bool createMethod = __originalMethod.Name == "GameTick";
            RequireCount(__originalMethod, "landing datums", createMethod ? 3 : 1, datums);
            RequireCount(__originalMethod, "closeup angles", createMethod ? 2 : 0, angles);
            RequireCount(
                __originalMethod, "blended closeup camera positions",
                createMethod ? 1 : 0, cameras);
            return code;
        }

        private static IEnumerable<CodeInstruction> ScaleShoreline(
            IEnumerable<CodeInstruction> instructions,
            ILGenerator generator,
            System.Reflection.MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var data = PatchHelpers.DeclaredField(typeof(PlanetAlgorithm), "planet");
            var radius = PatchHelpers.DeclaredField(typeof(PlanetData), "radius");
            // A fresh float local holds the shore margin, so ShoreOffset runs once per call
            // however often the cutoff is evaluated.
            var offset = generator.DeclareLocal(typeof(float));
            int patched = 0;
            for (int i = 2; i + 1 < code.Count; i++)
            {
                // Only the planet.radius + 0.15 sum is touched: its constant becomes a load of the
                // local, and the add stays.
                if (code[i - 2].LoadsField(data) && code[i - 1].LoadsField(radius)
                    && PatchHelpers.IsFloat(code[i], 0.15f) && code[i + 1].opcode == OpCodes.Add)
                {
                    code[i].opcode = OpCodes.Ldloc;
                    code[i].operand = offset;
                    patched++;
                }
            }

            RequireCount(__originalMethod, "coastal vegetation cutoffs", 1, patched);
            // The prologue is inserted at index 0, so the local is stored before any original
            // instruction reads it.
            code.InsertRange(0, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, data),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(BirthGuidePatches), nameof(ShoreOffset))),
                new CodeInstruction(OpCodes.Stloc, offset),
            });
            return code;
        }

        private static IEnumerable<CodeInstruction> ProjectRelay(
            IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            var projected = PatchHelpers.DeclaredMethod(typeof(BirthGuidePatches), nameof(RelayRadius));
            int patched = 0;
            for (int i = 1; i + 2 < code.Count; i++)
            {
                // Matches stloc X, 200.2, ldloc X, div, which divides 200.2 by a just-stored
                // local. Only the numerator is replaced, with RelayRadius(this, first argument).
                if (PatchHelpers.IsDouble(code[i], 200.2) && PatchHelpers.StoresLocal(code[i - 1])
                    && PatchHelpers.LoadsLocal(code[i + 1], PatchHelpers.LocalIndex(code[i - 1]))
                    && code[i + 2].opcode == OpCodes.Div)
                {
                    code[i].opcode = OpCodes.Ldarg_0;
                    code[i].operand = null;
                    code.InsertRange(i + 1, new[]
                    {
                        new CodeInstruction(OpCodes.Ldarg_1),
                        new CodeInstruction(OpCodes.Call, projected),
                    });
                    patched++;
                }
            }

            RequireCount(__originalMethod, "relay projection radii", 1, patched);
            return code;
        }

        /// <summary>
        /// Throws with the method, the site kind and both counts, so IL that differs stops the
        /// patch instead of returning a partly rewritten body.
        /// </summary>
        private static void RequireCount(System.Reflection.MethodBase method, string sites, int expected, int found)
        {
            if (found != expected)
            {
                throw new InvalidOperationException(string.Format(
                    "{0}.{1}: expected {2} {3}, found {4}.",
                    method.DeclaringType.Name, method, expected, sites, found));
            }
        }
    }
}
