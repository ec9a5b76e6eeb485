/*
 * Recomputes coating-machine shapes on rocky planets whose radius or build grid differs from
 * native. Install routes the single GetReshapeData call in the add-on build check, the blueprint
 * paste check and SpraycoaterComponent.Reshape through ShapeOnPlanet. In Reshape it also replaces
 * the fixed 200 projection radius with the planet's real one. A postfix on factory import, ordered
 * last, then runs Reshape again for every consistent coater on a scaled planet, so loaded saves
 * get the same shapes fresh builds do.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace TitanWorlds.GameIntegration
{
    internal static class ScaledSpraycoaterPatches
    {
        private const float NativeRadius = 200f;
        private const int NativeGridSegment = 200;

        internal static int Install(Harmony harmony)
        {
            Type owner = typeof(ScaledSpraycoaterPatches);
            HarmonyMethod shape = PatchHelpers.Hook(owner, "UseOwningShape");
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(BuildTool_Addon), "CheckBuildConditions"), transpiler: shape);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(BuildTool_BlueprintPaste), "CheckBuildConditions"), transpiler: shape);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(SpraycoaterComponent), "Reshape", new[] { typeof(PlanetFactory), typeof(AnimData[]) }), transpiler: shape);
            HarmonyMethod import = PatchHelpers.Hook(owner, "AfterFactoryImport");
            import.priority = Priority.Last;
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetFactory), "Import", new[] { typeof(int), typeof(GameData), typeof(System.IO.Stream), typeof(System.IO.BinaryReader) }), postfix: import);
            return 4;
        }

        /// <summary>
        /// Replaces GetReshapeData(position, rotation) with a helper that takes one more argument.
        /// In Reshape that argument is argument 1, the PlanetFactory, for FactoryShape; in the
        /// build tools it is argument 0, the tool, for BuildShape. Anything other than exactly one
        /// call throws.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseOwningShape(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo native = PatchHelpers.DeclaredMethod(typeof(SpraycoaterComponent), "GetReshapeData", new[] { typeof(Vector3), typeof(Quaternion) });
            int call = code.FindIndex(instruction => instruction.Calls(native));
            if (call < 0 || call != code.FindLastIndex(instruction => instruction.Calls(native)))
                throw new InvalidOperationException("Expected one native spraycoater shape calculation in " + __originalMethod.Name);
            bool factory = __originalMethod.DeclaringType == typeof(SpraycoaterComponent);
            code[call].opcode = factory ? OpCodes.Ldarg_1 : OpCodes.Ldarg_0;
            code[call].operand = null;
            MethodInfo helper = PatchHelpers.DeclaredMethod(typeof(ScaledSpraycoaterPatches), factory ? "FactoryShape" : "BuildShape");
            code.Insert(call + 1, new CodeInstruction(OpCodes.Call, helper));
            if (factory) UsePhysicalProjection(code);
            return code;
        }

        /// <summary>
        /// Scans backward from the third-last instruction so that i-1 and i+2 stay in bounds and
        /// insertions leave unvisited indices alone. A positive 200 multiplied straight into a
        /// Vector3 counts as a projection, and 200 or -200 between two 0 constants feeding new
        /// Vector3 counts as a pole radius. Each match becomes ProjectionRadius(argument 1),
        /// negated for -200, and the counts must be exactly 12 and 2.
        /// </summary>
        private static void UsePhysicalProjection(List<CodeInstruction> code)
        {
            MethodInfo multiply = PatchHelpers.DeclaredMethod(typeof(Vector3), "op_Multiply", new[] { typeof(Vector3), typeof(float) });
            ConstructorInfo compose = typeof(Vector3).GetConstructor(new[] { typeof(float), typeof(float), typeof(float) });
            MethodInfo radius = PatchHelpers.DeclaredMethod(typeof(ScaledSpraycoaterPatches), "ProjectionRadius");
            int projections = 0, poleRadii = 0;
            for (int i = code.Count - 3; i > 0; --i)
            {
                bool positive = PatchHelpers.IsFloat(code[i], NativeRadius);
                if (!positive && !PatchHelpers.IsFloat(code[i], -NativeRadius)) continue;
                if (positive && code[i + 1].Calls(multiply))
                {
                    ++projections;
                }
                else if (PatchHelpers.IsFloat(code[i - 1], 0f) && PatchHelpers.IsFloat(code[i + 1], 0f) &&
                         code[i + 2].opcode == OpCodes.Newobj && Equals(code[i + 2].operand, compose))
                    ++poleRadii;
                else continue;
                code[i].opcode = OpCodes.Ldarg_1;
                code[i].operand = null;
                code.Insert(i + 1, new CodeInstruction(OpCodes.Call, radius));
                if (!positive) code.Insert(i + 2, new CodeInstruction(OpCodes.Neg));
            }
            if (projections != 12 || poleRadii != 2)
                throw new InvalidOperationException("Expected twelve native spraycoater projections and two pole radii.");
        }

        private static Vector3 BuildShape(Vector3 position, Quaternion rotation, BuildTool tool)
        {
            return ShapeOnPlanet(position, rotation, tool.planet);
        }

        private static Vector3 FactoryShape(Vector3 position, Quaternion rotation, PlanetFactory factory)
        {
            return ShapeOnPlanet(position, rotation, factory.planet);
        }

        /// <summary>
        /// Falls back to 200 for a missing planet, a gas planet or a nonpositive radius.
        /// </summary>
        private static float ProjectionRadius(PlanetFactory factory)
        {
            PlanetData planet = factory.planet;
            return planet == null || planet.type == EPlanetType.Gas || planet.realRadius <= 0f
                ? NativeRadius : planet.realRadius;
        }

        /// <summary>
        /// A planet with radius 200 and grid segment 200 gets the game's own result. Otherwise, at
        /// a pole (x² + z² at most 1e-6) the shape is zero. axis is the normalized cross product of
        /// direction with the step toward the nearer pole. alignment is the building's forward
        /// projected on that axis, weighted by sqrt((1 + |y|) / 2). longitudeCells is the grid's
        /// longitude segment count at this latitude times 5.
        /// </summary>
        internal static Vector3 ShapeOnPlanet(Vector3 position, Quaternion rotation, PlanetData planet)
        {
            if (planet == null || planet.type == EPlanetType.Gas || planet.realRadius <= 0f)
                return SpraycoaterComponent.GetReshapeData(position, rotation);
            int segment = GridSegment(planet);
            if (planet.realRadius == NativeRadius && segment == NativeGridSegment)
                return SpraycoaterComponent.GetReshapeData(position, rotation);

            Vector3 direction = position.normalized;
            float polarDistance = direction.x * direction.x + direction.z * direction.z;
            if (polarDistance <= 1e-6f) return Vector3.zero;
            Vector3 axis = Vector3.Cross(direction, direction.y > 0f
                ? Vector3.up - direction : -Vector3.up - direction).normalized;
            float hemisphere = Mathf.Sqrt((1f + Mathf.Abs(direction.y)) * 0.5f);
            float alignment = Vector3.Dot(axis, Maths.Forward(rotation)) * hemisphere;
            int longitudeCells = PlanetGrid.DetermineLngSegmentCountFromRad(
                Mathf.Asin(direction.y), segment) * 5;
            return CalculateShape(planet.realRadius, segment, longitudeCells,
                Mathf.Sqrt(polarDistance), alignment);
        }

        /// <summary>
        /// gridPitch is the full circumference divided by segment × 5 cells. sideways is how far
        /// the latitude circle's cell width exceeds gridPitch, scaled by |alignment|. For example,
        /// radius 200 and segment 200 give gridPitch 2π·200/1000 ≈ 1.257; at the equator
        /// (horizontal 1) with 1000 longitude cells the two widths match and sideways is 0.
        /// </summary>
        internal static Vector3 CalculateShape(float radius, int segment,
            int longitudeCells, float horizontal, float alignment)
        {
            float gridPitch = 2f * Mathf.PI * radius / (segment * 5);
            float sideways = (2f * Mathf.PI * radius * horizontal / longitudeCells
                - gridPitch) * Mathf.Abs(alignment);
            float trigonometry = -Mathf.Sin(2f * Mathf.PI / longitudeCells * Mathf.PI * 0.25f)
                * alignment;
            return new Vector3(2.4f * trigonometry, (2.4f + sideways) * trigonometry, sideways);
        }

        /// <summary>
        /// Prefers the active grid, then the main grid. Without a positive segment it divides
        /// SegmentRadius(planet) by 4, adds 0.1, truncates and multiplies by 4; for example, 299.7
        /// becomes 74.925, then 75.025, then 75, then 300.
        /// </summary>
        private static int GridSegment(PlanetData planet)
        {
            PlanetGrid grid = planet.aux?.activeGrid ?? planet.aux?.mainGrid;
            return grid != null && grid.segment > 0 ? grid.segment
                : (int)(RockyBuildGridPatches.SegmentRadius(planet) / 4f + 0.1f) * 4;
        }

        /// <summary>
        /// Runs after all other Import postfixes and leaves gas planets and planets with native
        /// radius and native grid segment alone. A
        /// coater is reshaped only when its slot is live, its entity is in range, live and points
        /// back to it, and both belts pass HasBeltEntity; any inconsistent coater is skipped.
        /// </summary>
        private static void AfterFactoryImport(PlanetFactory __instance)
        {
            PlanetData planet = __instance.planet;
            if (planet == null || planet.type == EPlanetType.Gas ||
                (planet.realRadius == NativeRadius && GridSegment(planet) == NativeGridSegment)) return;
            CargoTraffic traffic = __instance.cargoTraffic;
            if (traffic?.spraycoaterPool == null) return;
            for (int id = 1; id < traffic.spraycoaterCursor; ++id)
            {
                ref SpraycoaterComponent coater = ref traffic.spraycoaterPool[id];
                int entity = coater.entityId;
                if (coater.id != id || entity <= 0 || entity >= __instance.entityCursor ||
                    __instance.entityPool[entity].id != entity ||
                    __instance.entityPool[entity].spraycoaterId != id ||
                    !HasBeltEntity(traffic, coater.cargoBeltId) ||
                    !HasBeltEntity(traffic, coater.incBeltId)) continue;
                // Reshape is itself patched above, so this call uses the planet's real radius.
                coater.Reshape(__instance, __instance.entityAnimPool);
            }
        }

        /// <summary>
        /// Belt id 0 means no belt and passes. Any other belt's slot must be live, and its entity
        /// must be live and point back to that belt.
        /// </summary>
        private static bool HasBeltEntity(CargoTraffic traffic, int beltId)
        {
            if (beltId == 0) return true;
            if (beltId < 0 || beltId >= traffic.beltCursor || traffic.beltPool[beltId].id != beltId) return false;
            PlanetFactory factory = traffic.factory;
            int entity = traffic.beltPool[beltId].entityId;
            return entity > 0 && entity < factory.entityCursor && factory.entityPool[entity].id == entity && factory.entityPool[entity].beltId == beltId;
        }
    }
}
