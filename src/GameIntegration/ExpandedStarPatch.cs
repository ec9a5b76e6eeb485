/*
 * Replaces vanilla planet creation for stars that have a P2Runtime star contract, preparing and
 * finishing multi-star state around ExpandedSystemGenerator. Foundation mod-plane lookups for
 * three surface precisions are remapped to expanded values.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class ExpandedStarPatch
    {
        public static bool Prefix(GalaxyData galaxy, StarData star, GameDesc gameDesc)
        {
            // Stars without a contract fall through to vanilla generation.
            StarContract contract = P2Runtime.StarContractFor(star.index, star.seed);
            if (contract == null) return true;
            var loadedWorld = P2Runtime.LoadedContract != null;
            // A loaded world's contract takes precedence over the one being built.
            P2Contract central = P2Runtime.LoadedContract ?? P2Runtime.BuildingContract;
            // Recorded so the CreateGalaxy finalizer can unregister this galaxy even when
            // generation throws before returning a result.
            CentralMultiStarRuntime.GenerationGalaxy = galaxy;
            CentralMultiStarSystem runtimeSystem = CentralMultiStarRuntime.Prepare(galaxy, star, gameDesc, central, loadedWorld);
            float naturalStarMass = star.mass;
            // While Build runs, the star's mass is the system's total mass if the runtime system
            // has a draw; finally restores the natural mass even when Build throws.
            if (runtimeSystem?.Draw != null) star.mass = runtimeSystem.Contract.TotalMass;
            try { ExpandedSystemGenerator.Build(galaxy, star, gameDesc, contract, central, loadedWorld, runtimeSystem?.Contract); }
            finally { star.mass = naturalStarMass; }
            CentralMultiStarRuntime.Finish(galaxy, runtimeSystem, contract, central, loadedWorld);
            // Returning false skips vanilla CreateStarPlanets.
            return false;
        }
    }

    internal static class FoundationPlanePatch
    {
        public static void Postfix(PlanetRawData __instance, int index, ref short __result)
        {
            if (__instance == null || __instance.modData == null) return;
            // Only these precisions are remapped; any other precision, or missing mod data, keeps
            // the vanilla value.
            if (__instance.precision != 100 &&
                __instance.precision != 260 &&
                __instance.precision != 320) return;
            __result = SizePatches.ExpandedModPlane(__instance, index);
        }
    }
}
