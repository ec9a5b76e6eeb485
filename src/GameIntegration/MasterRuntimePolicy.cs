/*
 * Decides whether a moving-star start may go ahead and tests logistics endpoints against the
 * member stars.
 */
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.GameIntegration
{
    internal static class MasterRuntimePolicy
    {
        internal const string ExperimentDisabled = "Enable Experimental / EnableMovingStarSystems in the Titan Worlds config.";
        internal const string PeaceRequired = "Moving star systems currently require Peace mode. Turn off Dark Fog before previewing for start.";
        /// <summary>
        /// A design without motion is never blocked. The experiment flag is checked before Peace
        /// mode, so it is the reason given when both fail.
        /// </summary>
        internal static string StartBlockReason(bool needsMotion, bool experimentEnabled, bool peace)
        {
            if (!needsMotion) return null;
            if (!experimentEnabled) return ExperimentDisabled;
            return peace ? null : PeaceRequired;
        }
        internal static void RequireAvailable(bool experimentEnabled, bool peace)
        {
            string reason = StartBlockReason(true, experimentEnabled, peace);
            if (reason != null) throw Invalid(reason);
        }
        internal static void RequirePeace(GenerationInput input)
        {
            if (input?.IsPeaceMode != true) throw Invalid(PeaceRequired);
        }
        internal static bool HasMovingEndpoint(int members, int fromAstroId, int toAstroId)
        {
            // Each astro id is divided by 100 and compared with 1..members. With 3 members, 205
            // gives 2 (moving) and 410 gives 4 (not moving); && binds tighter than ||, so either
            // endpoint alone suffices.
            int from = fromAstroId / 100, to = toAstroId / 100;
            return from >= 1 && from <= members || to >= 1 && to <= members;
        }
        private static TitanWorldsGenerationException Invalid(string reason) => new("Master runtime", "master", reason);
    }
}
