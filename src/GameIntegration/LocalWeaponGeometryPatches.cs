/*
 * Installs two transpilers so that local ground weapons on scaled planets use a planet-dependent
 * radius instead of fixed constants. In the continuous laser's TickSkillLogic, the 198.5 radius
 * passed to Phys.RayCastSphere goes through LaserRadius, which finds the factory by astroId in the
 * skill system's astroFactories. In the projectile's TickSkillLogic, the 39006.25 comparison
 * threshold goes through ProjectileThreshold, using the factory the method already stored in a
 * local. Both defer to ScaledGroundCombatPatches.RadiusOnFactory, and each IL pattern must match
 * exactly once or install throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace TitanWorlds.GameIntegration
{
    internal static class LocalWeaponGeometryPatches
    {
        /// <summary>
        /// Returns the number of methods patched.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(LocalLaserContinuous), "TickSkillLogic",
                    typeof(SkillSystem), typeof(PlanetFactory[])),
                transpiler: PatchHelpers.Hook(typeof(LocalWeaponGeometryPatches), "ContinuousLaser"));
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(LocalGeneralProjectile), "TickSkillLogic",
                    typeof(SkillSystem)),
                transpiler: PatchHelpers.Hook(typeof(LocalWeaponGeometryPatches), "Projectile"));
            return 2;
        }

        private static IEnumerable<CodeInstruction> ContinuousLaser(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            System.Type vector3 = typeof(Vector3).MakeByRefType();
            MethodInfo sphere = PatchHelpers.DeclaredMethod(typeof(Phys), "RayCastSphere",
                vector3, vector3, typeof(float), vector3, typeof(float), typeof(RCHCPU).MakeByRefType());
            // The constant must sit between two ldloca.s loads and directly before the
            // RayCastSphere call, so only that call's radius argument is matched.
            int index = Unique(code, __originalMethod, i =>
                PatchHelpers.IsFloat(code[i], 198.5f) &&
                code[i - 1].opcode == OpCodes.Ldloca_S && code[i + 1].opcode == OpCodes.Ldloca_S &&
                code[i + 2].Calls(sphere));
            // Inserted right after the constant, these push the skill system (the first parameter)
            // and this.astroId. LaserRadius then takes the stock radius plus both, and its result
            // replaces the constant on the stack.
            code.InsertRange(index + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(
                    typeof(LocalLaserContinuous), "astroId")),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(
                    typeof(LocalWeaponGeometryPatches), "LaserRadius"))
            });
            return code;
        }

        private static IEnumerable<CodeInstruction> Projectile(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // Matches the constant only directly after an add and directly before a bge.un branch;
            // 39006.25 is 197.5 squared, which is the radius ProjectileThreshold squares.
            int threshold = Unique(code, __originalMethod, i =>
                PatchHelpers.IsFloat(code[i], 39006.25f) &&
                code[i - 1].opcode == OpCodes.Add &&
                (code[i + 1].opcode == OpCodes.Bge_Un || code[i + 1].opcode == OpCodes.Bge_Un_S));
            FieldInfo factories = PatchHelpers.DeclaredField(typeof(SkillSystem), "astroFactories");
            FieldInfo astro = PatchHelpers.DeclaredField(typeof(LocalGeneralProjectile), "astroId");
            // Finds the local that stores astroFactories[astroId]. load-3 must load
            // astroFactories, and the store must come before the threshold so the local is
            // assigned earlier in IL order.
            int load = Unique(code, __originalMethod, i =>
                code[i - 1].LoadsField(astro) && code[i].opcode == OpCodes.Ldelem_Ref &&
                PatchHelpers.StoresLocal(code[i + 1]));
            if (load < 3 || !code[load - 3].LoadsField(factories) || load >= threshold)
            {
                throw new InvalidOperationException(
                    "Unexpected projectile factory acquisition in " + __originalMethod);
            }
            // Loads that local after the constant, so ProjectileThreshold(stock, factory) replaces
            // it; the short ldloc form takes its index as a byte.
            code.InsertRange(threshold + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldloc_S, (byte)PatchHelpers.LocalIndex(code[load + 1])),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(
                    typeof(LocalWeaponGeometryPatches), "ProjectileThreshold"))
            });
            return code;
        }

        internal static float LaserRadius(
            float stockRadius, SkillSystem skillSystem, int astroId)
        {
            PlanetFactory[] factories = skillSystem.astroFactories;
            // The unsigned cast rejects a negative astroId; an out-of-range id or a missing array
            // passes a null factory to RadiusOnFactory.
            PlanetFactory factory = factories != null && (uint)astroId < (uint)factories.Length
                ? factories[astroId] : null;
            return ScaledGroundCombatPatches.RadiusOnFactory(stockRadius, factory);
        }

        internal static float ProjectileThreshold(float stockThreshold, PlanetFactory factory)
        {
            float radius = ScaledGroundCombatPatches.RadiusOnFactory(
                197.5f, factory);
            // An unchanged 197.5 keeps the stock threshold exactly; any other radius r yields r *
            // r, so 250 gives 62500.
            return radius == 197.5f
                ? stockThreshold : radius * radius;
        }

        private static int Unique(
            List<CodeInstruction> code, MethodBase target, Func<int, bool> matches)
        {
            int index = -1;
            // Starts at 1 and stops two before the end so that matchers can read code[i - 1]
            // through code[i + 2]. A second match, or no match, throws.
            for (int i = 1; i < code.Count - 2; i++)
            {
                if (!matches(i))
                {
                    continue;
                }
                if (index >= 0)
                {
                    throw new InvalidOperationException(
                        "Ambiguous local weapon geometry in " + target);
                }
                index = i;
            }
            if (index < 0)
            {
                throw new InvalidOperationException("Missing local weapon geometry in " + target);
            }
            return index;
        }
    }
}
