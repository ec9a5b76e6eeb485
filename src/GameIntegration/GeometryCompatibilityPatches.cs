/*
 * Scales heights, vein positions, aux radius reads and the landing and fly-to-walk checks of
 * enlarged rocky planets by a per-planet factor. The PlanetAuxData constructor postfix registers
 * each rocky planet's scale against its raw data, and the QueryHeight and QueryModifiedHeight
 * postfixes multiply every result by that scale. Callers that need the unscaled layer use
 * QueryBaseVeinHeight or QueryBaseModifiedHeight. These mark the instance in a thread-static so
 * the matching postfix skips it. Transpilers send vein legality to the base layer while scaling
 * inserted veins, and they reduce the game's own landing multiplier by the scale the postfix has
 * already applied. Install must run before any of these paths are used.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Models;
using UnityEngine;

namespace TitanWorlds.GameIntegration;

internal static class GeometryCompatibilityPatches
{
    /// <summary>
    /// Keyed weakly, so a registration does not keep its PlanetRawData alive and never needs
    /// removing. Data that was never registered reads as scale 1.
    /// </summary>
    private static readonly ConditionalWeakTable<PlanetRawData, ScaleBox> Scales = new ConditionalWeakTable<PlanetRawData, ScaleBox>();
    /// <summary>
    /// Holds, per thread, the instance whose QueryHeight call must return the unscaled value. It is
    /// null when no base query is in progress.
    /// </summary>
    [ThreadStatic] private static PlanetRawData baseVeinHeightQuery;
    /// <summary>
    /// Plays the same role for QueryModifiedHeight.
    /// </summary>
    [ThreadStatic] private static PlanetRawData baseModifiedHeightQuery;
    /// <summary>
    /// Cached by Install before patching, so ReplaceRadius can find the field and its replacement
    /// while it runs inside each Harmony Patch call.
    /// </summary>
    private static FieldInfo _radiusField;
    private static MethodInfo _surfaceRadius;
    /// <summary>
    /// Adds up over every ReplaceRadius run during one Install. Install zeroes it first and then
    /// publishes it as RadiusReplacementCount.
    /// </summary>
    private static int _replacedRadiusCount;

    private sealed class ScaleBox { public float Scale; }

    internal static int InstalledMethodCount { get; private set; }
    internal static int RadiusReplacementCount { get; private set; }

    /// <summary>
    /// A non-positive scale is stored as 1. A second call for the same data overwrites the stored
    /// factor.
    /// </summary>
    internal static void Register(PlanetRawData data, float scale)
    {
        if (data == null) return;
        Scales.GetValue(data, _ => new ScaleBox()).Scale = scale <= 0f ? 1f : scale;
    }

    internal static float ScaleOf(PlanetRawData data) =>
        data != null && Scales.TryGetValue(data, out var box) ? box.Scale : 1f;

    /// <summary>
    /// Replaces every PlanetData.radius read inside PlanetAuxData. Gas planets keep radius and all
    /// others use realRadius. Its only argument is the PlanetData, so the static call consumes the
    /// same stack value the field load did.
    /// </summary>
    public static float SurfaceRadius(PlanetData planet) =>
        planet == null ? 0f : (planet.type == EPlanetType.Gas ? planet.radius : planet.realRadius);

    /// <summary>
    /// If the radius field is missing, nothing at all is patched. The aux-method loop catches
    /// failures for each method separately. The later patches do not, so a transpiler that meets an
    /// unexpected method shape throws out of Install.
    /// </summary>
    internal static void Install(Harmony harmony, List<string> warnings)
    {
        var radiusField = typeof(PlanetData).GetField(nameof(PlanetData.radius), BindingFlags.Instance | BindingFlags.Public);
        if (radiusField == null) { warnings.Add("PlanetData.radius field not found; radius-400 aux placement is not adapted"); return; }
        var selfType = typeof(GeometryCompatibilityPatches);
        _radiusField = radiusField;
        _surfaceRadius = PatchHelpers.DeclaredMethod(selfType, nameof(SurfaceRadius));
        // Reset before patching because the transpiler adds to it while each Patch call runs.
        _replacedRadiusCount = 0;
        var replaceRadius = PatchHelpers.Hook(selfType, nameof(ReplaceRadius));
        var installedMethods = 0;
        // Every declared instance method, public or not, gets the radius transpiler. Abstract and
        // open generic methods are skipped because they have no body to rewrite.
        foreach (var method in typeof(PlanetAuxData).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        {
            if (method.IsAbstract || method.ContainsGenericParameters) continue;
            try { harmony.Patch(method, null, null, replaceRadius); installedMethods++; }
            catch (Exception ex) { warnings.Add($"aux geometry patch skipped {method.Name}: {ex.GetType().Name}"); }
        }
        InstalledMethodCount = installedMethods;
        RadiusReplacementCount = _replacedRadiusCount;
        // A method can patch without error yet contain no radius read, so a total of zero is
        // reported on its own.
        if (_replacedRadiusCount == 0) warnings.Add("no PlanetAuxData radius reads were replaced");
        var auxCtor = typeof(PlanetAuxData).GetConstructor(new[] { typeof(PlanetData) });
        // If the one-argument constructor is missing, no scale is ever registered and all heights
        // stay at factor 1.
        if (auxCtor != null) harmony.Patch(auxCtor, postfix: PatchHelpers.Hook(selfType, nameof(AuxCtorPostfix)));
        var queryHeight = typeof(PlanetRawData).GetMethod(nameof(PlanetRawData.QueryHeight), new[] { typeof(Vector3) });
        var queryModifiedHeight = typeof(PlanetRawData).GetMethod(nameof(PlanetRawData.QueryModifiedHeight), new[] { typeof(Vector3) });
        // Vein legality must stay in the vanilla scale-1 vein-height layer, while
        // the materialized object remains scaled. Keep the modified terrain heights
        // in planet-local units beneath landing.
        if (queryHeight != null)
        {
            harmony.Patch(queryHeight, postfix: PatchHelpers.Hook(selfType, nameof(RawHeightPostfix)));
            var useBaseHeights = PatchHelpers.Hook(selfType, nameof(UseBaseVeinHeights));
            // Each listed algorithm type must declare GenerateVeins with the expected calls, or
            // the transpiler throws.
            foreach (var type in new[] { typeof(PlanetAlgorithm), typeof(PlanetAlgorithm11), typeof(PlanetAlgorithm12), typeof(PlanetAlgorithm13) })
                harmony.Patch(PatchHelpers.DeclaredMethod(type, nameof(PlanetAlgorithm.GenerateVeins)), transpiler: useBaseHeights);
        }
        if (queryModifiedHeight != null)
        {
            harmony.Patch(queryModifiedHeight, postfix: PatchHelpers.Hook(selfType, nameof(HeightPostfix)));
            // Landing and the walk switch are rewritten only when QueryModifiedHeight is scaled,
            // because both compensate for that postfix.
            PatchHelpers.Transpiler(harmony, typeof(PlayerController), nameof(PlayerController.UpdatePhysicsDirect), selfType, nameof(UseWorldLandingHeight));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlayerMove_Fly), nameof(PlayerMove_Fly.GameTick), typeof(long)),
                transpiler: PatchHelpers.Hook(selfType, nameof(UseTerrainWalkThreshold)));
        }
    }

    /// <summary>
    /// Harmony supplies the constructor's argument through this parameter name. Gas planets are
    /// never registered, so their raw data always reads scale 1.
    /// </summary>
    private static void AuxCtorPostfix(PlanetData _planet)
    {
        if (_planet != null && _planet.type != EPlanetType.Gas) Register(_planet.data, _planet.scale);
    }

    private static void HeightPostfix(PlanetRawData __instance, ref float __result)
    {
        // Scaling is skipped only for the instance that QueryBaseModifiedHeight marked on this
        // thread. Example: with scale 2, a native height of 201 becomes 402.
        if (ReferenceEquals(baseModifiedHeightQuery, __instance)) return;
        var scale = ScaleOf(__instance);
        if (scale != 1f) __result *= scale;
    }

    private static void RawHeightPostfix(PlanetRawData __instance, ref float __result)
    {
        // Same rule for QueryHeight, which QueryBaseVeinHeight bypasses.
        if (ReferenceEquals(baseVeinHeightQuery, __instance)) return;
        var scale = ScaleOf(__instance);
        if (scale != 1f) __result *= scale;
    }

    /// <summary>
    /// Returns 1 for heights in base units and the planet's factor otherwise.
    /// </summary>
    internal static float HeightScaleForUnits(float scale, bool baseUnits) => baseUnits ? 1f : scale;

    internal static float QueryBaseModifiedHeight(PlanetRawData data, Vector3 position)
    {
        // The previous marker is restored in finally, so nested base queries and exceptions leave
        // the outer state intact. Only the one marked instance is unscaled; a query on other raw
        // data during this call is still scaled.
        var previous = baseModifiedHeightQuery;
        try
        {
            baseModifiedHeightQuery = data;
            return data.QueryModifiedHeight(position);
        }
        finally { baseModifiedHeightQuery = previous; }
    }

    internal static float QueryBaseVeinHeight(PlanetRawData data, Vector3 position)
    {
        var previous = baseVeinHeightQuery;
        try
        {
            baseVeinHeightQuery = data;
            return data.QueryHeight(position);
        }
        finally { baseVeinHeightQuery = previous; }
    }

    /// <summary>
    /// Takes the place of the AddVeinData call, so the receiver and vein already on the stack
    /// become its two arguments. The position is multiplied before insertion. With scale 2, a vein
    /// at distance 200 from the center is stored at 400, even though its legality was judged on
    /// unscaled heights.
    /// </summary>
    private static int AddWorldVein(PlanetRawData data, VeinData vein)
    {
        var scale = ScaleOf(data);
        if (scale != 1f) vein.pos *= scale;
        return data.AddVeinData(vein);
    }

    private static IEnumerable<CodeInstruction> UseBaseVeinHeights(IEnumerable<CodeInstruction> instructions)
    {
        var queryHeight = AccessTools.DeclaredMethod(typeof(PlanetRawData), nameof(PlanetRawData.QueryHeight), new[] { typeof(Vector3) });
        var addVein = AccessTools.DeclaredMethod(typeof(PlanetRawData), nameof(PlanetRawData.AddVeinData), new[] { typeof(VeinData) });
        var baseQuery = AccessTools.DeclaredMethod(typeof(GeometryCompatibilityPatches), nameof(QueryBaseVeinHeight));
        var worldAdd = AccessTools.DeclaredMethod(typeof(GeometryCompatibilityPatches), nameof(AddWorldVein));
        var list = new List<CodeInstruction>(instructions);
        var queries = 0; var inserts = 0;
        foreach (var instruction in list)
        {
            // Both call and callvirt sites become static calls that take their arguments in the
            // same order.
            if (instruction.Calls(queryHeight))
            {
                instruction.opcode = OpCodes.Call; instruction.operand = baseQuery; queries++;
            }
            else if (instruction.Calls(addVein))
            {
                instruction.opcode = OpCodes.Call; instruction.operand = worldAdd; inserts++;
            }
        }
        // Throwing makes Harmony reject the patch rather than run GenerateVeins with only some of
        // its queries redirected.
        if (queries != 2 || inserts != 1) throw new InvalidOperationException("Expected two vein height queries and one raw-pool insertion.");
        return list;
    }

    /// <summary>
    /// Example: a planet of scale 2 whose raw data is registered at 2 gives 1, so the game's height
    /// times this is scaled 2x once rather than 4x. For unregistered data, the full planet scale
    /// remains.
    /// </summary>
    private static float LandingHeightScale(PlanetData planet) =>
        RemainingHeightScale(planet.scale, ScaleOf(planet.data));

    internal static float RemainingHeightScale(float planetScale, float queryScale) => planetScale / queryScale;

    private static float WalkTransitionAltitude(PlayerMove_Fly fly)
    {
        var planet = fly.player.planetData;
        var nativeAltitude = fly.currentAltitude;
        // Below 3 the native value already passes the threshold it is compared with. Gas planets
        // and planets that are not enlarged keep vanilla behaviour.
        if (nativeAltitude < 3f || planet?.data == null ||
            planet.type == EPlanetType.Gas || ScaleOf(planet.data) <= 1f)
            return nativeAltitude;
        // This query goes through HeightPostfix, so the terrain height is in the same scaled units
        // as realRadius.
        var terrain = planet.data.QueryModifiedHeight(fly.player.position);
        return WalkAltitudeAboveTerrain(nativeAltitude, planet.realRadius, terrain);
    }

    /// <summary>
    /// Only terrain above the radius lowers the altitude; terrain below it changes nothing.
    /// Example: native 10, radius 400 and terrain 408 give 2, which falls under the threshold.
    /// </summary>
    internal static float WalkAltitudeAboveTerrain(float nativeAltitude, float radius, float terrainHeight) =>
        nativeAltitude - Math.Max(0f, terrainHeight - radius);

    private static IEnumerable<CodeInstruction> UseTerrainWalkThreshold(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        var altitudeField = AccessTools.Field(typeof(PlayerMove_Fly), nameof(PlayerMove_Fly.currentAltitude));
        var terrainAltitude = AccessTools.DeclaredMethod(typeof(GeometryCompatibilityPatches), nameof(WalkTransitionAltitude));
        var changed = 0;
        for (var index = 0; index + 1 < list.Count; index++)
        {
            // Matches the field load only when the constant 3f comes straight after it. The static
            // call takes the PlayerMove_Fly that the ldfld would have consumed.
            if (list[index].opcode != OpCodes.Ldfld || !Equals(list[index].operand, altitudeField) ||
                list[index + 1].opcode != OpCodes.Ldc_R4 || !Equals(list[index + 1].operand, 3f)) continue;
            list[index].opcode = OpCodes.Call;
            list[index].operand = terrainAltitude;
            changed++;
        }
        // No match or several matches both abort the patch rather than rewrite the wrong
        // comparison.
        if (changed != 1) throw new InvalidOperationException("Expected one Fly-to-Walk altitude comparison.");
        return list;
    }

    private static IEnumerable<CodeInstruction> UseWorldLandingHeight(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        var query = AccessTools.DeclaredMethod(typeof(PlanetRawData), nameof(PlanetRawData.QueryModifiedHeight), new[] { typeof(Vector3) });
        var gameData = AccessTools.Field(typeof(PlayerController), nameof(PlayerController.gameData));
        var localPlanet = AccessTools.PropertyGetter(typeof(GameData), nameof(GameData.localPlanet));
        var scale = AccessTools.Field(typeof(PlanetData), nameof(PlanetData.scale));
        var replacement = AccessTools.DeclaredMethod(typeof(GeometryCompatibilityPatches), nameof(LandingHeightScale));
        var changed = 0;
        for (var index = 0; index + 5 < list.Count; index++)
        {
            // Looks for the QueryModifiedHeight result, then a load of
            // this.gameData.localPlanet.scale, then a multiply. Only the scale load is swapped, so
            // the PlanetData stays on the stack as LandingHeightScale's argument.
            if (!list[index].Calls(query) || list[index + 1].opcode != OpCodes.Ldarg_0 ||
                list[index + 2].opcode != OpCodes.Ldfld || !Equals(list[index + 2].operand, gameData) ||
                !list[index + 3].Calls(localPlanet) || list[index + 4].opcode != OpCodes.Ldfld ||
                !Equals(list[index + 4].operand, scale) || list[index + 5].opcode != OpCodes.Mul) continue;
            list[index + 4].opcode = OpCodes.Call;
            list[index + 4].operand = replacement;
            changed++;
        }
        if (changed != 1) throw new InvalidOperationException("Expected one explicit terrain height scale in UpdatePhysicsDirect.");
        return list;
    }

    private static IEnumerable<CodeInstruction> ReplaceRadius(IEnumerable<CodeInstruction> instructions)
    {
        // These fallbacks cover a run that happens before Install has cached the members.
        var field = _radiusField ?? typeof(PlanetData).GetField(nameof(PlanetData.radius), BindingFlags.Instance | BindingFlags.Public);
        var replacement = _surfaceRadius ?? PatchHelpers.DeclaredMethod(typeof(GeometryCompatibilityPatches), nameof(SurfaceRadius));
        var list = new List<CodeInstruction>(instructions);
        if (field == null) return list;
        int changed = 0;
        for (var index = 0; index < list.Count; index++)
        {
            // Every PlanetData.radius load in the patched method is replaced, whatever PlanetData
            // it reads from.
            if (list[index].opcode == OpCodes.Ldfld && Equals(list[index].operand, field))
            {
                list[index] = new CodeInstruction(OpCodes.Call, replacement);
                changed++;
            }
        }
        _replacedRadiusCount += changed;
        return list;
    }
}
