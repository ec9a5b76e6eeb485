/*
 * Moves the game's fixed ground-combat distances for mech units, ground enemies, base turrets and
 * local lasers so they sit above the real surface radius of the factory's planet rather than a
 * fixed 200. Each transpiler finds one exact instruction pattern around a native constant, using
 * FindUnique so that a missing or doubled pattern throws. After that constant, BindRadius inserts
 * a factory load and a call to RadiusOnFactory. That call turns the constant into the same height
 * above the actual surface. Install names each target with explicit parameter types so the right
 * overload is patched, and it reports how many methods it patched.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class ScaledGroundCombatPatches
    {
        private const float NativeSurfaceRadius = 200f;

        internal static int Install(Harmony harmony)
        {
            // For these instance methods argument 1 is the PlanetFactory, which is what the
            // inserted ldarg.1 loads.
            Type[] mech = { typeof(PlanetFactory), typeof(Mecha), typeof(PrefabDesc),
                typeof(CraftData).MakeByRefType(), typeof(CombatSettings).MakeByRefType(), typeof(CombatUpgradeData).MakeByRefType() };
            Type[] enemy = { typeof(PlanetFactory), typeof(EnemyData).MakeByRefType() };
            foreach (var site in new[] { "RunBehavior_Engage_AttackLaser_Ground",
                "RunBehavior_Engage_AttackPlasma_Ground", "RunBehavior_Engage_DefenseShield_Ground" })
            {
                Patch(harmony, typeof(UnitComponent), site, nameof(AdaptStoredEngagementBand), mech);
            }
            Patch(harmony, typeof(EnemyUnitComponent), "RunBehavior_Engage_GRanger", nameof(AdaptStoredEngagementBand), enemy);
            Patch(harmony, typeof(EnemyUnitComponent), "RunBehavior_Engage_GRaider", nameof(AdaptInlineEngagementBand), enemy);
            Patch(harmony, typeof(EnemyUnitComponent), "RunBehavior_Engage_GGuardian", nameof(AdaptInlineEngagementBand), enemy);
            Patch(harmony, typeof(DFGTurretComponent), "Aim", nameof(AdaptBaseTurretHorizon), new[] { typeof(PlanetFactory),
                typeof(DFGBaseComponent), typeof(EnemyBuilderComponent[]), typeof(EAggressiveLevel), typeof(int) });
            Patch(harmony, typeof(LocalLaserOneShot), "TickSkillLogic", nameof(AdaptLocalLaserHorizon),
                new[] { typeof(SkillSystem), typeof(PlanetFactory[]) });
            // Three mech sites, one ranger, two inline-band enemies, the turret and the local
            // laser make 8.
            return 8;
        }

        /// <summary>
        /// Keeps the constant's offset from 200 and moves it onto the real radius: on a radius-400
        /// rocky planet 225 becomes 425 and 197.6 becomes 397.6. A null factory or planet uses 200,
        /// so the result is unchanged. Gas giants, and radii that are zero, negative, NaN or
        /// infinite, also return the native value.
        /// </summary>
        internal static float RadiusOnFactory(float nativeRadius, PlanetFactory factory)
        {
            PlanetData planet = factory?.planet;
            float r = planet?.realRadius ?? NativeSurfaceRadius;
            return (planet == null || planet.type != EPlanetType.Gas) && r > 0f &&
                !float.IsInfinity(r) ? r + (nativeRadius - NativeSurfaceRadius) : nativeRadius;
        }

        private static IEnumerable<CodeInstruction> AdaptStoredEngagementBand(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            // Matches 225 and 212 each stored straight into a local, in that order, as the
            // engagement band's two bounds.
            int minimum = FindUnique(code, __originalMethod, "stored engagement band", 0, 3, i =>
                PatchHelpers.IsFloat(code[i], 225f) && PatchHelpers.StoresLocal(code[i + 1]) &&
                PatchHelpers.IsFloat(code[i + 2], 212f) && PatchHelpers.StoresLocal(code[i + 3]));
            // The later index is bound first because each binding inserts two instructions after
            // its index, which would otherwise shift the earlier one.
            BindRadius(code, minimum + 2, new CodeInstruction(OpCodes.Ldarg_1));
            BindRadius(code, minimum, new CodeInstruction(OpCodes.Ldarg_1));
            return code;
        }

        private static IEnumerable<CodeInstruction> AdaptInlineEngagementBand(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            bool guardian = __originalMethod.Name == "RunBehavior_Engage_GGuardian";
            // The guardian uses bounds 255 and 228, and the raider uses 206 and 202; the upper
            // bound sits on a ble.un branch and the lower bound on a bge.un branch.
            int maximum = FindThreshold(code, __originalMethod, guardian ? 255f : 206f, OpCodes.Ble_Un, OpCodes.Ble_Un_S);
            int minimum = FindThreshold(code, __originalMethod, guardian ? 228f : 202f, OpCodes.Bge_Un, OpCodes.Bge_Un_S);
            // Within each pattern the second constant is bound before the first, so the first
            // constant's index is still valid.
            foreach (int index in new[] { minimum + 2, minimum, maximum + 2, maximum })
                BindRadius(code, index, new CodeInstruction(OpCodes.Ldarg_1));
            return code;
        }

        /// <summary>
        /// Matches a clamp: two locals are added and compared with the bound, and when the branch
        /// is not taken the second local is set to the bound minus the first. Both copies of the
        /// bound constant are located at index i and i + 2.
        /// </summary>
        private static int FindThreshold(List<CodeInstruction> code, MethodBase method, float radius, OpCode normal, OpCode shortForm) =>
            FindUnique(code, method, "inline engagement bound " + radius, 3, 5, i =>
                PatchHelpers.LoadsLocal(code[i - 3]) && PatchHelpers.LoadsLocal(code[i - 2]) &&
                code[i - 1].opcode == OpCodes.Add && PatchHelpers.IsFloat(code[i], radius) &&
                (code[i + 1].opcode == normal || code[i + 1].opcode == shortForm) &&
                PatchHelpers.IsFloat(code[i + 2], radius) && PatchHelpers.LoadsLocal(code[i + 3], PatchHelpers.LocalIndex(code[i - 3])) &&
                code[i + 4].opcode == OpCodes.Sub && PatchHelpers.StoresLocal(code[i + 5], PatchHelpers.LocalIndex(code[i - 2])));

        private static IEnumerable<CodeInstruction> AdaptBaseTurretHorizon(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            MethodInfo ray = PatchHelpers.DeclaredMethod(typeof(Phys), "RayCastSphere", typeof(Vector3), typeof(Vector3), typeof(float), typeof(Vector3), typeof(float));
            MethodInfo zero = PatchHelpers.DeclaredGetter(typeof(Vector3), "zero");
            // Only the 197.6 sphere radius passed to the five-argument RayCastSphere is bound, so
            // on a radius-400 planet it becomes 397.6.
            int anchor = FindUnique(code, __originalMethod, "base turret horizon sphere", 2, 1, i =>
                PatchHelpers.IsFloat(code[i - 2], NativeSurfaceRadius) && code[i - 1].Calls(zero) &&
                PatchHelpers.IsFloat(code[i], 197.6f) && code[i + 1].Calls(ray));
            BindRadius(code, anchor, new CodeInstruction(OpCodes.Ldarg_1));
            return code;
        }

        private static IEnumerable<CodeInstruction> AdaptLocalLaserHorizon(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo factories = PatchHelpers.DeclaredField(typeof(SkillSystem), nameof(SkillSystem.astroFactories));
            FieldInfo astroId = PatchHelpers.DeclaredField(typeof(LocalLaserOneShot), "astroId");
            // Finds the local that stores skills.astroFactories[astroId], because this method's
            // arguments contain no single PlanetFactory to load.
            int factoryLocal = FindUnique(code, __originalMethod, "skill's astro factory local", 5, 0, i =>
                code[i - 5].opcode == OpCodes.Ldarg_1 && code[i - 4].LoadsField(factories) &&
                code[i - 3].opcode == OpCodes.Ldarg_0 && code[i - 2].LoadsField(astroId) &&
                code[i - 1].opcode == OpCodes.Ldelem_Ref && code[i].opcode == OpCodes.Stloc_S);
            // The 197.5 radius must sit between two ldloca.s loads and feed the by-ref
            // RayCastSphere overload that ends with an RCHCPU.
            int anchor = FindUnique(code, __originalMethod, "local laser horizon sphere", 1, 2, i =>
                code[i - 1].opcode == OpCodes.Ldloca_S && PatchHelpers.IsFloat(code[i], 197.5f) &&
                code[i + 1].opcode == OpCodes.Ldloca_S && code[i + 2].Calls(
                    PatchHelpers.DeclaredMethod(typeof(Phys), nameof(Phys.RayCastSphere), typeof(Vector3).MakeByRefType(),
                        typeof(Vector3).MakeByRefType(), typeof(float), typeof(Vector3).MakeByRefType(),
                        typeof(float), typeof(RCHCPU).MakeByRefType())));
            // Reuses the stored local's operand so the inserted load reads that same factory; on a
            // radius-400 planet 197.5 becomes 397.5.
            BindRadius(code, anchor, new CodeInstruction(OpCodes.Ldloc_S, code[factoryLocal].operand));
            return code;
        }

        /// <summary>
        /// The before and after margins keep the predicate's lookbehind and lookahead in range. A
        /// second match throws as ambiguous, and no match throws as missing, so exactly one index
        /// is returned.
        /// </summary>
        private static int FindUnique(List<CodeInstruction> code, MethodBase method, string site, int before, int after, Func<int, bool> matches)
        {
            int found = -1;
            for (int i = before; i < code.Count - after; i++)
            {
                if (!matches(i)) continue;
                if (found != -1) throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + ": ambiguous " + site);
                found = i;
            }
            return found == -1 ? throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + ": missing " + site) : found;
        }

        /// <summary>
        /// The constant stays on the stack, the factory is pushed on top, and RadiusOnFactory
        /// consumes both and leaves the scaled float in their place.
        /// </summary>
        private static void BindRadius(List<CodeInstruction> code, int index, CodeInstruction factoryLoad)
        {
            code.Insert(index + 1, factoryLoad);
            code.Insert(index + 2, new CodeInstruction(OpCodes.Call,
                PatchHelpers.DeclaredMethod(typeof(ScaledGroundCombatPatches), nameof(RadiusOnFactory))));
        }

        private static void Patch(Harmony harmony, Type type, string name, string transform, Type[] args)
        {
            harmony.Patch(PatchHelpers.DeclaredMethod(type, name, args),
                transpiler: PatchHelpers.Hook(typeof(ScaledGroundCombatPatches), transform));
        }
    }
}
