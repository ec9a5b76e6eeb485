/*
 * Patches UIEnemyBriefInfo._OnUpdate so the marker position, a normalized vector multiplied by a
 * fixed 201, takes its radius from AnchorRadius instead. The transpiler inserts the window and a
 * call after that constant, so the stock value becomes the first argument and the returned radius
 * feeds the multiply.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using static TitanWorlds.GameIntegration.PatchHelpers;

namespace TitanWorlds.GameIntegration
{
    internal static class EnemyPitAnchorPatch
    {
        internal static int Install(Harmony harmony)
        {
            Transpiler(harmony, typeof(UIEnemyBriefInfo), "_OnUpdate",
                typeof(EnemyPitAnchorPatch), "Rewrite");
            return 1;
        }

        private static IEnumerable<CodeInstruction> Rewrite(IEnumerable<CodeInstruction> instructions,
                                                             MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            var normalized = DeclaredGetter(typeof(Vector3), "normalized");
            var multiply = DeclaredMethod(typeof(Vector3), "op_Multiply", typeof(Vector3), typeof(float));
            // The 201 constant must occur exactly once, directly after the normalized getter and
            // directly before Vector3 * float. Otherwise the rewrite throws.
            var index = code.FindIndex(i => IsFloat(i, 201f));
            if (index < 1 || index >= code.Count - 1 || index != code.FindLastIndex(i =>
                    IsFloat(i, 201f)) ||
                !code[index - 1].Calls(normalized) || !code[index + 1].Calls(multiply))
                throw new InvalidOperationException("Unexpected drilling pit anchor in " +
                    __originalMethod);
            code.InsertRange(index + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call,
                    DeclaredMethod(typeof(EnemyPitAnchorPatch), "AnchorRadius"))
            });
            return code;
        }

        private static float AnchorRadius(float stockRadius, UIEnemyBriefInfo window)
        {
            // The factory is looked up by the enemy's astroId. A missing sector, skill system or
            // factory array, or an out-of-range id, passes a null factory to ResolveRadius.
            var factories = window.sector?.skillSystem?.astroFactories;
            int astroId = window.enemyInfo.astroId;
            var factory = factories != null && (uint)astroId < (uint)factories.Length
                ? factories[astroId] : null;
            return ResolveRadius(stockRadius, factory);
        }

        internal static float ResolveRadius(float stockRadius, PlanetFactory factory)
        {
            return ScaledGroundCombatPatches.RadiusOnFactory(stockRadius, factory);
        }
    }
}
