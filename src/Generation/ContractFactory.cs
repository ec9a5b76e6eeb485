/*
 * Turns a star's layout plan into per-body contracts with radii, gas scales and two derived seeds
 * each, and resolves final sizes as half steps. CreateStar asks LayoutPlanner for the bodies and
 * derives a plan seed. It then passes that seed and each body's position through MixSeed. When the
 * profile uses size multipliers, rocky bodies are resolved at once. Gas bodies keep their planned
 * scale until a caller hands ResolveSize a gas category. ResolveSize reads the planned Radius or
 * GasScale and then rewrites Radius, ActualRadius and GasScale in place.
 */
using System;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.Generation
{
    public static class ContractFactory
    {
        /// <summary>
        /// Stream tags for MixSeed, so the same plan seed and body position give independent info
        /// and generation seeds.
        /// </summary>
        public const int InfoSeedStream = 0;
        public const int GenSeedStream = 1;

        /// <summary>
        /// Every gas body keeps this Radius and carries its size in GasScale, which ResolveSize
        /// reads back as GasScale × 80.
        /// </summary>
        private const int GasRadius = 80;

        public static StarContract CreateStar(
            int starIndex,
            int starSeed,
            P2Profile profile)
        {
            // Delegates with galaxy seed 0.
            return CreateStar(starIndex, starSeed, profile, 0);
        }

        public static StarContract CreateStar(
            int starIndex,
            int starSeed,
            P2Profile profile,
            int galaxySeed)
        {
            BodySpec[] plan = LayoutPlanner.PlanStar(
                starIndex,
                starSeed,
                profile,
                galaxySeed);
            bool naturalLayout = profile.PlanetaryLayout != null;
            // With a planetary layout the plan seed folds in the galaxy seed and star index, so
            // two stars sharing a starSeed still get different body seeds; otherwise starSeed is
            // used directly.
            int planSeed = naturalLayout
                ? MixSeed(MixSeed(galaxySeed, starIndex, 913), starSeed, 914)
                : starSeed;
            var contracts = new BodyContract[plan.Length];
            for (int i = 0; i < plan.Length; i++)
            {
                BodySpec spec = plan[i];
                // Gas bodies take GasRadius; natural layouts turn SizeSteps into a rocky radius,
                // and other layouts use the planned terrestrial radius. Natural gas giants get
                // GasScale = SizeSteps × 5, e.g. 4 steps give 20.
                var body = new BodyContract
                {
                    Index = spec.Index,
                    IsMoon = spec.IsMoon,
                    Gas = spec.Gas,
                    Birth = spec.Birth,
                    PrimaryOrdinal = spec.PrimaryOrdinal,
                    MoonSlot = spec.MoonSlot,
                    OrbitIndex = spec.OrbitIndex,
                    ParentOrdinal = spec.ParentOrdinal,
                    ParentIndex = spec.ParentIndex,
                    Radius = spec.Gas
                        ? GasRadius
                        : naturalLayout
                            ? (int)SizeChoices.EffectiveRadius(
                                PlanetSizeCategory.Rocky,
                                spec.SizeSteps)
                            : spec.TerrestrialRadius,
                    GasScale = naturalLayout && spec.Gas
                        ? spec.SizeSteps * 5
                        : spec.GasScale,
                    InfoSeed = MixSeed(planSeed, i, InfoSeedStream),
                    GenSeed = MixSeed(planSeed, i, GenSeedStream)
                };
                // Only rocky bodies are resolved here; gas bodies wait for a caller to choose
                // GasGiant or IceGiant.
                if (profile.UsesSizeMultipliers && !body.Gas)
                    ResolveSize(body, profile, PlanetSizeCategory.Rocky);
                contracts[i] = body;
            }

            return new StarContract
            {
                Index = starIndex,
                Seed = starSeed,
                Bodies = contracts
            };
        }

        public static void ResolveSize(
            BodyContract body,
            P2Profile profile,
            PlanetSizeCategory category)
        {
            // Rejects a missing body or profile and any profile without size multipliers.
            if (body == null || profile == null || !profile.UsesSizeMultipliers)
                throw new TitanWorldsGenerationException(
                    "Size",
                    "body",
                    "the multiplier body/profile is missing.");
            bool gas = category == PlanetSizeCategory.GasGiant ||
                category == PlanetSizeCategory.IceGiant;
            // The category must agree with body.Gas, and a gas category is refused for moons and
            // the birth world.
            if (category == PlanetSizeCategory.Unknown ||
                gas != body.Gas || (gas && (body.IsMoon || body.Birth)))
                throw new TitanWorldsGenerationException(
                    "Size",
                    "body.sizeCategory",
                    "the final native category differs from the body role.");
            // Default half steps are the profile's giant or terrestrial size, fixed at 2 for the
            // birth world and for moons. A birth-size layout gives the birth world its chosen
            // size instead.
            int steps = gas
                ? profile.GiantSizeSteps
                : body.Birth || body.IsMoon
                    ? 2
                    : profile.TerrestrialSizeSteps;
            if (body.Birth && P2Profile.IsBirthSizeGenerator(profile.GeneratorVersionStamp))
                steps = profile.PlanetaryLayout.BirthSizeSteps;
            // Natural layouts recover the half step from the planned radius and require the
            // configured distribution to allow it. Moons take this path only when
            // RandomizeAllSizes is set, and the birth world never does. Example: GasScale 20 gives
            // a planned radius of 1600.
            if (profile.PlanetaryLayout != null && !body.Birth &&
                (!body.IsMoon || profile.PlanetaryLayout.RandomizeAllSizes))
            {
                double plannedRadius = gas
                    ? body.GasScale * (double)GasRadius
                    : body.Radius;
                WeightedCount sizes = gas
                    ? profile.PlanetaryLayout.GiantSizes
                    : profile.PlanetaryLayout.RockySizes;
                if (!SizeChoices.TryGetHalfSteps(
                        category,
                        plannedRadius,
                        out steps) ||
                    !sizes.Allows(steps))
                    throw new TitanWorldsGenerationException(
                        "Size",
                        "body.radius",
                        "The planned radius is outside the configured distribution.");
            }
            else if (profile.UsesVariedSurface && !gas &&
                !body.Birth && !body.IsMoon)
            {
                // Varied surfaces keep the sampled rocky size but refuse one above
                // TerrestrialSizeSteps, the cap LayoutPlanner drew under.
                if (!SizeChoices.TryGetHalfSteps(
                        category,
                        body.Radius,
                        out int sampledSteps) || sampledSteps > steps)
                    throw new TitanWorldsGenerationException(
                        "Size",
                        "body.radius",
                        "The planned rocky radius is outside the selected size range.");
                steps = sampledSteps;
            }
            // Gas bodies keep Radius 80 and get GasScale as ActualRadius / 80, truncated; rocky
            // bodies take the truncated ActualRadius and GasScale 0.
            body.SizeCategory = category;
            body.ActualRadius = SizeChoices.EffectiveRadius(category, steps);
            body.Radius = gas ? GasRadius : (int)body.ActualRadius;
            body.GasScale = gas ? (int)(body.ActualRadius / (double)GasRadius) : 0;
        }

        public static int MixSeed(int starSeed, int index, int stream)
        {
            // Unchecked lets the multiplies wrap on overflow; the mask and the zero-to-1 swap keep
            // the result within 1..int.MaxValue.
            unchecked
            {
                int x = starSeed * (int)0x9E3779B1U +
                    index * unchecked((int)0x85EBCA77U) +
                    stream * unchecked((int)0xC2B2AE3DU);
                x = (x ^ ((int)((uint)x >> 15))) * unchecked((int)0x2C1B3C6DU);
                x = (x ^ ((int)((uint)x >> 12))) * unchecked((int)0x297A2D39U);
                int value = (x ^ ((int)((uint)x >> 15))) & int.MaxValue;
                return value == 0 ? 1 : value;
            }
        }

        public static int BirthPlanetId(StarContract birthStar)
        {
            // A negative index means the star has no birth body.
            int birthIndex = P2Contract.BirthBodyIndex(birthStar);
            if (birthIndex < 0)
            {
                throw new TitanWorldsGenerationException(
                    "Contract",
                    "birth",
                    "the birth star layout has no birth body.");
            }
            // The body index offset by 101, e.g. index 3 gives 104.
            return 101 + birthIndex;
        }
    }
}
