/*
 * Maps a planet size choice, counted in half-steps from 2 to 10, to a multiplier of steps / 2 and
 * to a radius built on a per-category baseline, and maps a stored radius back to its step count.
 * The category comes from Classify, which makes every non-gas body rocky and splits giants by
 * their two-item resource pair. EffectiveRadius needs both a resolved category and a valid step
 * count. Every rejection is a TitanWorldsGenerationException tagged "Size" with the offending
 * path.
 */
using System;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    /// <summary>The deliberately small validated size vocabulary for P2B.</summary>
    ///
    /// <remarks>
    /// Native planet radii are floating-point product sizes rather than exact results from
    /// multiplying the native constant by the external multiplier. These public constants
    /// describe the vanilla values before the external multiplier.
    /// </remarks>
    public static class SizeChoices
    {
        /// <summary>
        /// Half-steps 2 to 10 give multipliers 1.0 to 5.0 in 0.5 steps, which matches the "1× to
        /// 5×" wording in Validate's message.
        /// </summary>
        public const int MinimumHalfSteps = 2;
        public const int MaximumHalfSteps = 10;
        public const int RockyBaselineRadius = 200;
        /// <summary>Shared by both dedicated giant branches; resources decide the native
        /// renderer and sub-branch classification separately.</summary>
        public const int GasGiantBaselineRadius = 800;
        public const int IceGiantBaselineRadius = 800;

        /// <summary>
        /// Builds a new array on each read, so a caller that edits it cannot change what later
        /// callers see.
        /// </summary>
        public static int[] SupportedHalfSteps
        {
            get { return new[] { 2, 3, 4, 5, 6, 7, 8, 9, MaximumHalfSteps }; }
        }

        /// <summary>Half-step count converted to a fractional multiplier, for example 6 → 3.0.</summary>
        public static double Multiplier(int halfSteps)
        {
            // Validate throws before the division, so an out-of-range count never produces a
            // multiplier.
            Validate(halfSteps);
            return halfSteps / 2.0;
        }

        /// <summary>
        /// Example: Rocky at 6 half-steps gives 200 × 3.0 = 600, and GasGiant at 5 gives 800 × 2.5
        /// = 2000. Unknown or any undefined category throws instead.
        /// </summary>
        public static double EffectiveRadius(PlanetSizeCategory category, int halfSteps)
        {
            double baseline;
            switch (category)
            {
                case PlanetSizeCategory.Rocky: baseline = RockyBaselineRadius; break;
                case PlanetSizeCategory.GasGiant: baseline = GasGiantBaselineRadius; break;
                case PlanetSizeCategory.IceGiant: baseline = IceGiantBaselineRadius; break;
                default: throw Invalid("sizeCategory", "the final native planet category has not been resolved.");
            }
            return baseline * Multiplier(halfSteps);
        }

        public static void Validate(int halfSteps)
        {
            if (halfSteps < MinimumHalfSteps || halfSteps > MaximumHalfSteps)
                throw Invalid("sizeMultiplier", "choose 1× to 5× in half-step increments.");
        }

        /// <summary>
        /// Returns false instead of throwing for an unresolved category or a non-finite radius, and
        /// also when no step count matches. In those cases halfSteps stays 0.
        /// </summary>
        public static bool TryGetHalfSteps(
            PlanetSizeCategory category, double radius, out int halfSteps)
        {
            halfSteps = 0;
            if (category == PlanetSizeCategory.Unknown
                || !Enum.IsDefined(typeof(PlanetSizeCategory), category)
                || double.IsNaN(radius) || double.IsInfinity(radius)) return false;
            // Two half-steps is the 1× multiplier, so this is the plain category baseline. Each
            // loop pass multiplies it by steps / 2 the same way EffectiveRadius does.
            double baseline = EffectiveRadius(category, MinimumHalfSteps);
            for (int steps = MinimumHalfSteps; steps <= MaximumHalfSteps; steps++)
            {
                double expected = baseline * (steps / 2.0);
                // An absolute tolerance of 1e-06 absorbs floating-point drift in the stored
                // radius. Example: a rocky 700 matches at steps = 7, while 650 matches nothing and
                // returns false.
                if (Math.Abs(expected - radius) <= 1e-06)
                {
                    halfSteps = steps;
                    return true;
                }
            }
            return false;
        }

        public static PlanetSizeCategory Classify(string type, int[] gasItems)
        {
            // The ordinal string comparison makes only the exact text "Gas" a giant. Null and any
            // other spelling fall through to Rocky.
            return Classify(type == "Gas", gasItems);
        }

        public static PlanetSizeCategory Classify(bool isGas, int[] gasItems)
        {
            if (!isGas) return PlanetSizeCategory.Rocky;
            // Giants must carry exactly two resource items, and a null array throws here instead
            // of being read as rocky.
            if (gasItems == null || gasItems.Length != 2)
                throw Invalid("gasItems", "the native giant resource category requires its supported resource pair.");
            bool hasHydrogen = false, hasDeuterium = false, hasMethane = false;
            // Any item outside the three accepted IDs throws at once. A repeated ID such as {1120,
            // 1120} sets only one flag and ends at the final throw.
            foreach (int item in gasItems)
            {
                if (item == 1120) hasHydrogen = true;
                else if (item == 1121) hasDeuterium = true;
                else if (item == 1011) hasMethane = true;
                else throw Invalid("gasItems", "the native giant resource category is unsupported.");
            }
            // 1120 with 1011 gives IceGiant, and 1120 with 1121 gives GasGiant. The only remaining
            // distinct pair, 1121 with 1011, is rejected below.
            if (hasHydrogen && hasMethane && !hasDeuterium) return PlanetSizeCategory.IceGiant;
            if (hasHydrogen && hasDeuterium && !hasMethane) return PlanetSizeCategory.GasGiant;
            throw Invalid("gasItems", "the native giant resource category could not be resolved.");
        }

        private static TitanWorldsGenerationException Invalid(string path, string reason)
        {
            return new TitanWorldsGenerationException("Size", path, reason);
        }
    }
}
