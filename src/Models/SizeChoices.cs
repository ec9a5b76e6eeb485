/*
 * Converts between size choices counted in half steps and planet radii. A half-step count of 2 to
 * 10 becomes a 1× to 5× multiplier of a per-category baseline radius. It also works back from a
 * radius to its half-step count, within a small tolerance. Giants are told apart by their pair of
 * gas item IDs.
 */
using System;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    public static class SizeChoices
    {
        public const int MinimumHalfSteps = 2;
        public const int MaximumHalfSteps = 10;
        public const int RockyBaselineRadius = 200;
        public const int GasGiantBaselineRadius = 800;
        public const int IceGiantBaselineRadius = 800;

        /// <summary>
        /// Returns a new array on each call, so callers cannot change a shared copy.
        /// </summary>
        public static int[] SupportedHalfSteps => new[] { 2, 3, 4, 5, 6, 7, 8, 9, MaximumHalfSteps };
        public static double Multiplier(int halfSteps)
        {
            Validate(halfSteps);
            // Divides by 2, so 2 half steps give 1.0× and 7 give 3.5×.
            return halfSteps / 2.0;
        }
        public static double EffectiveRadius(PlanetSizeCategory category, int halfSteps)
        {
            double baseline = category switch
            {
                PlanetSizeCategory.Rocky => RockyBaselineRadius,
                PlanetSizeCategory.GasGiant => GasGiantBaselineRadius,
                PlanetSizeCategory.IceGiant => IceGiantBaselineRadius,
                _ => throw Invalid("sizeCategory", "the final native planet category has not been resolved.")
            };
            // For example, a rocky body at 5 half steps gets 200 × 2.5 = 500.
            return baseline * Multiplier(halfSteps);
        }
        public static void Validate(int halfSteps)
        {
            if (halfSteps < MinimumHalfSteps || halfSteps > MaximumHalfSteps)
                throw Invalid("sizeMultiplier", "choose 1× to 5× in half-step increments.");
        }
        public static bool TryGetHalfSteps(PlanetSizeCategory category, double radius, out int halfSteps)
        {
            halfSteps = 0;
            // Rejects None, undefined enum values, NaN and infinite radii, leaving halfSteps at 0.
            if (category == PlanetSizeCategory.Unknown || !Enum.IsDefined(typeof(PlanetSizeCategory), category) ||
                double.IsNaN(radius) || double.IsInfinity(radius)) return false;
            // The unit is the 1× radius. Each half step is tried against it with a 1e-6 tolerance,
            // so a gas giant of radius 1200 matches 800 × 1.5 and yields 3. A radius between steps
            // matches none and returns false.
            double unit = EffectiveRadius(category, MinimumHalfSteps);
            for (int i = MinimumHalfSteps; i <= MaximumHalfSteps; i++)
                if (Math.Abs(unit * (i / 2.0) - radius) <= 1e-6)
                { halfSteps = i; return true; }
            return false;
        }
        public static PlanetSizeCategory Classify(string type, int[] gasItems)
            => Classify(type == "Gas", gasItems);
        public static PlanetSizeCategory Classify(bool isGas, int[] gasItems)
        {
            if (!isGas) return PlanetSizeCategory.Rocky;
            // A giant must carry exactly two item IDs, and each must be one of the three known
            // IDs.
            if (gasItems == null || gasItems.Length != 2) throw Invalid("gasItems", "the native giant resource category requires its supported resource pair.");
            bool hasMethane = false, hasDeuterium = false, hasFireIce = false;
            foreach (var item in gasItems)
            {
                if (item == 1120) hasMethane = true;
                else if (item == 1121) hasDeuterium = true;
                else if (item == 1011) hasFireIce = true;
                else throw Invalid("gasItems", "the native giant resource category is unsupported.");
            }
            // Only the pair 1120 with 1011 gives IceGiant and 1120 with 1121 gives GasGiant. Any
            // other pair, including a repeated ID, throws.
            if (hasMethane && hasFireIce && !hasDeuterium) return PlanetSizeCategory.IceGiant;
            if (hasMethane && hasDeuterium && !hasFireIce) return PlanetSizeCategory.GasGiant;
            throw Invalid("gasItems", "the native giant resource category could not be resolved.");
        }
        private static TitanWorldsGenerationException Invalid(string path, string reason)
            => new TitanWorldsGenerationException("Size", path, reason);
    }
}
