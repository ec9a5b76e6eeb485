/*
 * Supplies per-planet rules keyed by the size multiplier: a weight for each surface theme, a
 * seeded volcanism roll, and surface factors frozen from the actual radius relative to the 200
 * rocky baseline. All three are deterministic for the same inputs.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.Generation
{
    internal static class AstrophysicalThemeRules
    {
        private const int VolcanismStream = 17;

        /// <summary>
        /// Three bands by size. At 1.0 or below, a few themes get boosted weights. Above 1.0 and
        /// below 3.0, theme 11 is excluded and every other theme weighs 1. From 3.0 up, zero wind
        /// removes every theme, and otherwise the table below applies.
        /// </summary>
        internal static double ThemeWeight(int themeId, float wind, double size)
        {
            if (size <= 1.0)
            {
                switch (themeId)
                {
                    case 11: return 2.5;
                    case 7: return 1.8;
                    case 10:
                    case 20: return 1.4;
                    default: return 1.0;
                }
            }
            if (size < 3.0) return themeId == 11 ? 0 : 1;
            if (wind == 0f) return 0.0;
            switch (themeId)
            {
                case 8:
                case 14:
                case 15:
                case 16:
                case 18:
                case 22: return 3.0;
                case 6:
                case 19:
                case 23:
                case 24: return 2.5;
                case 9:
                case 13: return 1.8;
                case 7:
                case 12: return 0.35;
                default: return 1.0;
            }
        }

        internal static bool SelectVolcanism(int seed, int planetId, double size, bool tidal)
        {
            // Tidal bodies get 0.22 at any size, and others get 0.18 from 3× up and 0 below.
            // Example: with 0.22, mixed values under about 472446402 pass, since 0.22 × 2147483648
            // ≈ 472446402.6.
            double chance = tidal ? 0.22 : size >= 3 ? 0.18 : 0;
            return ContractFactory.MixSeed(seed, planetId, VolcanismStream) / 2147483648.0 < chance;
        }

        internal static AstrophysicalSurface FreezeSurface(BodyContract body, float wind, bool birthSize = false)
        {
            // Example: radius 400 gives ratio 2, so wind × 1.15 is rounded to 2 decimals, then
            // 1.25, 2^0.4 ≈ 1.32, 2^-1.15 ≈ 0.45 and 0.5. Gas and baseline-size bodies keep all
            // factors at 1, and so does the birth world unless a birth-size generator sized it.
            if ((body.Birth && !birthSize) || body.Gas || body.ActualRadius <= 200.0)
                return new AstrophysicalSurface(wind, 1, 1, 1, 1);
            float ratio = (float)(body.ActualRadius / 200.0);
            return new AstrophysicalSurface(
                (float)Math.Round(wind * (1.0f + 0.15f * (ratio - 1)), 2, MidpointRounding.ToEven),
                1 + 0.25f * (ratio - 1), (float)Math.Pow(ratio, 0.4),
                (float)Math.Pow(ratio, -1.15), 1 / ratio);
        }
    }
}
