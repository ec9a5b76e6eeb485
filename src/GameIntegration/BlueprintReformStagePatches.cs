/*
 * Clears the stage bits of a blueprint paste result when it sits at the sand-check stage but the
 * paste would change no terrain. That holds when there are no foundations, soil, automatic reform
 * grids, ruin removal or palette merge, and every previewed reform cell already matches the
 * planet. This applies only on rocky planets above radius 200. ResolveStage takes plain values and
 * arrays, so the decision does not depend on the tool instance.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    internal static class BlueprintReformStagePatches
    {
        internal static int Install(Harmony harmony)
        {
            PatchHelpers.Postfix(harmony, typeof(BuildTool_BlueprintPaste), "CalculateReformData",
                typeof(BlueprintReformStagePatches), nameof(SkipRedundantStage));
            return 1;
        }

        private static void SkipRedundantStage(BuildTool_BlueprintPaste __instance,
            HashSet<int> ___reformGridIds, Dictionary<int, byte> ___tmpRemovedDFGBaseRuinIds)
        {
            PlanetData planet = ((BuildTool)__instance).planet;
            // Gas planets, planets of radius 200 or less and blueprints without buildings keep the
            // native result.
            if (planet == null || planet.type == EPlanetType.Gas || planet.realRadius <= 200f ||
                (__instance.blueprint?.buildings?.Length ?? 0) <= 0)
            {
                return;
            }
            BPReformData data = __instance.blueprint.reformData;
            // A palette merge counts only when the palette is enabled and the blueprint carries
            // custom colors with a non-zero mask.
            bool mergingPalette = __instance.usePalette &&
                data?.customReformColors != null && data.customReformColorMask != 0;
            __instance.result = ResolveStage(__instance.result, __instance.estReformCount,
                __instance.estNeedSandCount, (___reformGridIds?.Count ?? 0) > 0,
                (___tmpRemovedDFGBaseRuinIds?.Count ?? 0) > 0, mergingPalette,
                __instance.previewReform, ((BuildTool)__instance).factory?.platformSystem?.reformData);
        }

        internal static EBlueprintPasteResult ResolveStage(EBlueprintPasteResult result,
            int foundations, int soil, bool automaticReform, bool removingRuin, bool mergingPalette,
            byte[] preview, byte[] current)
        {
            // Any pending work, a missing array or arrays of different lengths keep the result
            // unchanged.
            if ((result & EBlueprintPasteResult.Stage) != EBlueprintPasteResult.SandCheck ||
                foundations != 0 || soil != 0 ||
                automaticReform || removingRuin || mergingPalette ||
                preview == null || current == null || preview.Length == 0 ||
                preview.Length != current.Length)
            {
                return result;
            }
            for (int index = 0; index < preview.Length; index++)
            {
                byte value = preview[index];
                // Values of 0 and of 254 or above are skipped. Any other value must equal the
                // current cell: a preview of 3 against a current 3 passes, while a 5 against 3
                // keeps the stage.
                if (value > 0 && value < 254 && value != current[index])
                {
                    return result;
                }
            }
            // All Stage bits are removed and other flags are kept.
            return result & ~EBlueprintPasteResult.Stage;
        }
    }
}
