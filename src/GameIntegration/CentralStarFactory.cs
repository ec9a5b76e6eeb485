/*
 * Builds the StarData objects for a central multi-star system: a renamed copy of the host serves
 * as member A, and the native star generator produces the companions. Companion generation retries
 * seeds that depend only on the generation seed, the member Id and the attempt number. It keeps
 * the first star that satisfies the MasterStar specification and strips the galaxy placement from
 * it.
 */
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.GameIntegration
{
    internal static class CentralStarFactory
    {
        /// <summary>
        /// This value is the base added to the attempt counter when each retry's seed is mixed, so
        /// every attempt gets a different but repeatable seed.
        /// </summary>
        private const int NativeMemberAttempt = unchecked((int)3144134277);
        private const int MaximumSeedAttempts = 256;

        internal static StarData CopyPrimary(StarData star)
        {
            return new StarData
            {
                seed = star.seed,
                type = star.type,
                spectr = star.spectr,
                mass = star.mass,
                radius = star.radius,
                luminosity = star.luminosity,
                temperature = star.temperature,
                color = star.color,
                age = star.age,
                level = star.level,
                classFactor = star.classFactor,
                lifetime = star.lifetime,
                resourceCoef = star.resourceCoef,
                acdiskRadius = star.acdiskRadius,
                lightBalanceRadius = star.lightBalanceRadius,
                habitableRadius = star.habitableRadius,
                orbitScaler = star.orbitScaler,
                dysonRadius = star.dysonRadius,
                uPosition = star.uPosition,
                position = star.position,
                name = star.displayName + " A",
            };
        }

        internal static StarData GenerateCompanion(
            GalaxyData galaxy, StarData host, GameDesc desc,
            MasterStar spec, int generationSeed)
        {
            EStarType type = CentralStarMember.RequestedType(spec.StellarType);
            // A Spectrum of 0 maps to X. Any other value is shifted down by one to index
            // ESpectrType.
            ESpectrType spectrum = spec.Spectrum == 0 ? ESpectrType.X : (ESpectrType)((int)spec.Spectrum - 1);
            double level = SamplingLevel(spectrum);
            // The sampling level picks the star id as a fraction of the galaxy. With 64 stars and
            // spectrum G (0.27), id = 1 + round(63 × 0.27) = 1 + 17 = 18.
            int id = 1 + (int)System.Math.Round((galaxy.starCount - 1) * level);
            // Only M and O pass through as the generator's fallback spectrum; every other request
            // falls back to X.
            ESpectrType fallback = spectrum == ESpectrType.M || spectrum == ESpectrType.O ? spectrum : ESpectrType.X;
            for (int attempt = 0; attempt < MaximumSeedAttempts; attempt++)
            {
                int seed = ContractFactory.MixSeed(generationSeed, spec.Id, NativeMemberAttempt + attempt);
                StarData star = StarGen.CreateStar(galaxy, host.position, desc, id, seed, type, fallback);
                if (new CentralStarMember(star).Matches(spec))
                {
                    // The member letter comes from the Id, so Id 2 gives "B".
                    star.name = host.displayName + " " + (char)('A' + spec.Id - 1);
                    // The companion is left with no galaxy, an index of -1 and an id of 0.
                    star.galaxy = null;
                    star.index = -1;
                    star.id = 0;
                    return star;
                }
            }
            throw new TitanWorldsGenerationException("Central multi-star",
                string.Format("star {0}, member {1}", host.id, (char)('A' + spec.Id - 1)),
                string.Format("The native generator exhausted its deterministic attempts for {0}, {1}. ",
                    spec.StellarType, spec.Spectrum) + "Try a different galaxy seed or member choice.");
        }

        private static double SamplingLevel(ESpectrType spectrum)
        {
            switch (spectrum)
            {
                case ESpectrType.K: return 0.1;
                case ESpectrType.G: return 0.27;
                case ESpectrType.F: return 0.47;
                case ESpectrType.A: return 0.55;
                case ESpectrType.B: return 0.68;
                case ESpectrType.O: return 0.9;
                default: return 0.15;
            }
        }
    }
}
