/*
 * Adjusts geothermal strength on enlarged rocky planets. A transpiler sends the three terrain
 * probes in PowerSystem.CalculateGeothermalStrength to QueryMagmaHeight. A postfix then multiplies
 * the finished strength by the planet's GeothermalFactor whenever ScaledTerrainReliefPatches has a
 * tensor for that planet.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration;

internal static class GeothermalPatches
{
    private const float VanillaMagmaLevel = 197.5f;

    internal static int Install(Harmony harmony)
    {
        var calibration = PatchHelpers.DeclaredMethod(typeof(PowerSystem), nameof(PowerSystem.CalculateGeothermalStrength),
            typeof(Vector3), typeof(Quaternion), typeof(int));
        harmony.Patch(calibration,
            postfix: PatchHelpers.Hook(typeof(GeothermalPatches), nameof(ApplyInteriorHeat)),
            transpiler: PatchHelpers.Hook(typeof(GeothermalPatches), nameof(UseMagmaDepth)));
        return 1;
    }

    private static IEnumerable<CodeInstruction> UseMagmaDepth(IEnumerable<CodeInstruction> instructions)
    {
        var query = PatchHelpers.DeclaredMethod(typeof(PlanetRawData), nameof(PlanetRawData.QueryModifiedHeight), typeof(Vector3));
        var helper = PatchHelpers.DeclaredMethod(typeof(GeothermalPatches), nameof(QueryMagmaHeight));
        var planetField = PatchHelpers.DeclaredField(typeof(PowerSystem), "planet");
        var result = new List<CodeInstruction>();
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.Calls(query))
            {
                // The copy keeps the original call's labels and exception blocks, so branches into
                // this call site still land on the first new instruction. Data and position stay
                // on the stack, ahead of the planet argument added here.
                result.Add(new CodeInstruction(instruction) { opcode = OpCodes.Ldarg_0, operand = null });
                result.Add(new CodeInstruction(OpCodes.Ldfld, planetField));
                result.Add(new CodeInstruction(OpCodes.Call, helper));
                replacements++;
            }
            else result.Add(instruction);
        }
        // Any other probe count throws, so Harmony never applies a partial rewrite.
        if (replacements != 3) throw new InvalidOperationException("Expected three geothermal probes of native modified terrain.");
        return result;
    }

    internal static float QueryMagmaHeight(PlanetRawData data, Vector3 position, PlanetData planet)
    {
        if (planet.scale <= 1f || planet.type == EPlanetType.Gas)
            return data.QueryModifiedHeight(position);
        // The unscaled base height, bypassing the height postfix.
        var terrain = GeometryCompatibilityPatches.QueryBaseModifiedHeight(data, position);
        if (!ScaledTerrainReliefPatches.TryGet(planet, out _)) return terrain;
        // Measures how far the scaled surface sits below the waterline and subtracts that from the
        // fixed level. Example: realRadius 800, waterHeight 0, base terrain 398 and scale 2 give
        // an offset of 800 - 796 = 4, so the result is 193.5.
        var nativeOffset = (planet.realRadius + planet.waterHeight) - terrain * planet.scale;
        return VanillaMagmaLevel - nativeOffset;
    }

    private static void ApplyInteriorHeat(PowerSystem __instance, ref float __result)
    {
        if (ScaledTerrainReliefPatches.TryGet(__instance.planet, out var tensor))
            __result *= tensor.GeothermalFactor;
    }
}
