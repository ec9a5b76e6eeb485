/*
 * Rewrites PlanetData.GenBirthPoints so that start-site selection on an enlarged birth planet
 * scales with that planet. One forward pass over the IL replaces the two realRadius + 0.2 height
 * tests with BirthDatumRadius and DryThreshold. It also routes each matched 0.1, 0.06 and 0.03
 * angular step through AngularOffset, and follows the in-place update of a local's y component
 * with BoundCopperOffset. The four scaling helpers return vanilla values unless EnlargedBirth
 * holds, and the pass throws unless each site count is exact.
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
    // Select and hold the vanilla altitude, then move every threshold with the
    // terrain that was actually generated. Copper keeps a 16-34 m travel range.
    internal static class BirthPointPatches
    {
        /// <summary>
        /// Patches one method and returns that count.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(PlanetData),
                    "GenBirthPoints",
                    new[] { typeof(PlanetRawData), typeof(int) }),
                transpiler: PatchHelpers.Hook(
                    typeof(BirthPointPatches),
                    nameof(ScaleBirthSites)));
            return 1;
        }

        private static bool EnlargedBirth(PlanetData planet)
        {
            // A null galaxy makes the lifted comparison false, so such a planet does not count as
            // enlarged.
            return planet.scale > 1f && planet.type != EPlanetType.Gas
                && planet.galaxy?.birthPlanetId == planet.id;
        }

        // Use the same calibrated landed datum in both pass-one height checks.
        internal static float SurfaceDatumRadius(PlanetData planet)
        {
            // On non-gas planets the 0.2 lift grows with scale: scale 2.5 gives realRadius + 0.5.
            // Unlike the other helpers, this one does not require the birth planet.
            return planet.realRadius + (planet.type != EPlanetType.Gas && planet.scale > 1f
                ? 0.2f * planet.scale : 0.2f);
        }

        // The vanilla offset finds an old max and then lifts it by 0.20 m. For
        // enlarged landed starts use the spawn datum.
        internal static float BirthDatumRadius(PlanetData planet)
        {
            return EnlargedBirth(planet) ? SurfaceDatumRadius(planet) : planet.realRadius + 0.2f;
        }

        // Keep the usual deepest-water test, but never let an enlarged P2's
        // old 0.2 m mean sea level become a 20 m dry spawn threshold.
        internal static float DryThreshold(PlanetData planet)
        {
            if (!EnlargedBirth(planet))
            {
                return planet.realRadius + 0.2f;
            }

            float relief = ScaledTerrainReliefPatches.TryGet(planet, out var surface)
                ? surface.TerrainLandRelief : 1f;
            // Relief defaults to 1 when no surface is recorded. The lift is 0.2 × scale × relief
            // minus 0.01 × scale, floored at 0.05. Scale 2 with relief 0.5 gives 0.18, while scale
            // 4 with relief 0.05 computes 0 and is raised to 0.05.
            return planet.realRadius + Math.Max(
                0.05f, 0.2f * planet.scale * relief - 0.01f * planet.scale);
        }

        // Preserve a zero jitter/move and only perturb ordinary angular probes.
        internal static float AngularOffset(float offset, PlanetData planet)
        {
            if (!EnlargedBirth(planet))
            {
                return offset;
            }

            // Each offset other than exactly 0.03 is divided by scale, so 0.1 at scale 2 becomes
            // 0.05. The 0.03 probe step is also divided but floored at 0.008, so scale 5 gives
            // 0.008 rather than 0.006.
            if (offset != 0.03f)
            {
                return offset / planet.scale;
            }

            return Math.Max(0.008f, offset / planet.scale);
        }

        // Preserve the vanilla 16-34 m Copper range, relative to the enlarged
        // radius, and retain the direction chosen by the game's random probe.
        internal static void BoundCopperOffset(ref Vector2 offset, PlanetData planet)
        {
            if (!EnlargedBirth(planet))
            {
                return;
            }

            // offset is angular, so multiplying it by the real radius gives metres along the
            // surface.
            float travel = offset.magnitude * planet.realRadius;
            if (travel <= 1e-5f)
            {
                // A vanishing offset has no direction to keep, so it is replaced by the 16 m
                // minimum along x.
                offset = new Vector2(16f / planet.realRadius, 0f);
                return;
            }
            if (travel < 16f || travel > 34f)
            {
                // Rescaling keeps the direction. On a 500 m radius, an offset of length 0.01 is 5
                // m; it is multiplied by 16 / 5 to become 0.032, which is 16 m.
                offset *= Mathf.Clamp(travel, 16f, 34f) / travel;
            }
        }

        private static IEnumerable<CodeInstruction> ScaleBirthSites(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            Type type = typeof(BirthPointPatches);
            var real = PatchHelpers.DeclaredGetter(typeof(PlanetData), "realRadius");
            var angle = PatchHelpers.DeclaredMethod(type, nameof(AngularOffset));
            var vectorScale = PatchHelpers.DeclaredMethod(
                typeof(Vector2), "op_Multiply", new[] { typeof(Vector2), typeof(float) });
            var surfaceScale = PatchHelpers.DeclaredMethod(
                typeof(Vector3), "op_Multiply", new[] { typeof(Vector3), typeof(float) });
            var yField = PatchHelpers.DeclaredField(typeof(Vector2), "y");
            int gasDatum = 0, gasDry = 0, centre = 0, jitter = 0, probes = 0, copper = 0;

            for (int i = 0; i < code.Count; i++)
            {
                // The get_realRadius, 0.2, add sequence is classified by the next instruction. A
                // following 1.45 marks the datum test, a following store marks the dry threshold,
                // and any other follower is left alone.
                if (i + 3 < code.Count && code[i].Calls(real)
                    && PatchHelpers.IsFloat(code[i + 1], 0.2f)
                    && code[i + 2].opcode == OpCodes.Add)
                {
                    string replacement;
                    if (PatchHelpers.IsFloat(code[i + 3], 1.45f))
                    {
                        replacement = nameof(BirthDatumRadius);
                        gasDatum++;
                    }
                    else if (PatchHelpers.StoresLocal(code[i + 3]))
                    {
                        replacement = nameof(DryThreshold);
                        gasDry++;
                    }
                    else
                    {
                        continue;
                    }

                    // The getter call becomes a static call on the same PlanetData. The constant
                    // and the add turn into nops, so the list keeps its length.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = PatchHelpers.DeclaredMethod(type, replacement);
                    for (int remove = 1; remove <= 2; remove++)
                    {
                        code[i + remove].opcode = OpCodes.Nop;
                        code[i + remove].operand = null;
                    }
                    continue;
                }

                if (code[i].opcode == OpCodes.Ldc_R4 && i + 1 < code.Count)
                {
                    if (PatchHelpers.IsFloat(code[i], 0.1f) && code[i + 1].Calls(vectorScale))
                    {
                        centre++;
                    }
                    else if (PatchHelpers.IsFloat(code[i], 0.06f) && code[i + 1].opcode == OpCodes.Mul)
                    {
                        jitter++;
                    }
                    else if (PatchHelpers.IsFloat(code[i], 0.03f) && code[i + 1].Calls(surfaceScale))
                    {
                        probes++;
                    }
                    else
                    {
                        continue;
                    }

                    // ldarg.0 and AngularOffset are placed after the literal, so the literal
                    // becomes the first argument and this planet the second. ++i steps past the
                    // inserted pair.
                    code.Insert(++i, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(++i, new CodeInstruction(OpCodes.Call, angle));
                    continue;
                }

                // Recognises a compound update of a local Vector2's y (ldloca.s, ldflda y, …, add,
                // stind.r4). Afterwards it passes that local by reference to BoundCopperOffset,
                // together with this planet.
                if (i >= 6 && code[i].opcode == OpCodes.Stind_R4
                    && code[i - 1].opcode == OpCodes.Add
                    && code[i - 5].opcode == OpCodes.Ldflda
                    && Equals(code[i - 5].operand, yField)
                    && code[i - 6].opcode == OpCodes.Ldloca_S)
                {
                    object localAddress = code[i - 6].operand;
                    code.Insert(++i, new CodeInstruction(OpCodes.Ldloca_S, localAddress));
                    code.Insert(++i, new CodeInstruction(OpCodes.Ldarg_0));
                    code.Insert(++i, new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(type, nameof(BoundCopperOffset))));
                    copper++;
                }
            }

            // Each site needs an exact count, and any mismatch throws instead of returning a
            // partly scaled method.
            if (gasDatum != 1 || gasDry != 1 || centre != 1 || jitter != 2 || probes != 8 || copper != 1)
            {
                throw new InvalidOperationException(string.Format(
                    "Unexpected GenBirthPoints sites: datum={0}, dry={1}, center={2}, jitter={3}, probes={4}, copper={5}.",
                    gasDatum, gasDry, centre, jitter, probes, copper));
            }
            return code;
        }
    }
}
