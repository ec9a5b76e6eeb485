/*
 * Samples, per host star, how many stars its system has and what kind each companion is. It uses
 * stateless hash draws, so a result depends only on galaxy seed, host id, stream, ordinal and
 * salt. PrimaryBin sorts the host into a weight row, and SampleCount draws from that row cut to
 * the allowed maximum. The two SampleCompanion overloads draw a companion kind: one from a single
 * table, the coeval one from a table picked by the host's type, spectrum and mass under its own
 * salt. Address and Mix turn each input tuple into a word, and DrawBelow maps it without bias into
 * a range.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.Generation
{
    internal static class GalacticMultiplicity
    {
        internal const string Version = "titanworlds-multiplicity-1";
        internal const string CoevalVersion = "titanworlds-multiplicity-2";
        /// <summary>
        /// Stream tags packed into each draw address, so count, type and other draws for one host
        /// do not repeat one another.
        /// </summary>
        internal const int CountStream = 1;
        internal const int TypeStream = 2;
        internal const int PhaseStream = 3;
        internal const int StellarStream = 4;
        internal const int GeometryStream = 5;

        /// <summary>
        /// One row per bin, picked by the bin's integer value; column k weights the outcome k + 1,
        /// for outcomes 1 to 4.
        /// </summary>
        private static readonly int[][] CountsByBin = new[]
        {
            new[] {402, 95, 22, 1},
            new[] {56, 33, 8, 3},
            new[] {4100, 3700, 1700, 500},
            new[] {2400, 3600, 2665, 1335},
            new[] {1600, 3200, 3093, 2107},
            new[] {6, 21, 35, 38}
        };

        /// <summary>
        /// Companion kinds with weights summing to 10000, the bound the single-table draw uses. The
        /// coeval tables below reuse these positions, so entries must keep their order.
        /// </summary>
        private static readonly (
            MasterStellarType Type,
            MasterSpectrum Spectrum,
            int Weight)[] CompanionTypes =
        {
            (MasterStellarType.Vanilla, MasterSpectrum.M, 6000),
            (MasterStellarType.Vanilla, MasterSpectrum.K, 2050),
            (MasterStellarType.Vanilla, MasterSpectrum.G, 1050),
            (MasterStellarType.Vanilla, MasterSpectrum.F, 520),
            (MasterStellarType.Vanilla, MasterSpectrum.A, 160),
            (MasterStellarType.Vanilla, MasterSpectrum.B, 45),
            (MasterStellarType.Vanilla, MasterSpectrum.O, 5),
            (MasterStellarType.WhiteDwarf, MasterSpectrum.Vanilla, 150),
            (MasterStellarType.RedGiant, MasterSpectrum.Vanilla, 13),
            (MasterStellarType.Giant, MasterSpectrum.Vanilla, 5),
            (MasterStellarType.NeutronStar, MasterSpectrum.Vanilla, 1),
            (MasterStellarType.BlackHole, MasterSpectrum.Vanilla, 1)
        };

        internal static PrimaryMultiplicityBin PrimaryBin(
            EStarType type,
            ESpectrType spectr,
            float mass)
        {
            // Anything off the main sequence counts as solar type; main-sequence M hosts are
            // binned by spectrum alone and the rest by mass, e.g. mass 7 falls in MidB.
            if (type != EStarType.MainSeqStar)
                return PrimaryMultiplicityBin.SolarType;
            if (spectr == ESpectrType.M)
                return PrimaryMultiplicityBin.NearbyMDwarf;
            if (mass < 1.6f)
                return PrimaryMultiplicityBin.SolarType;
            if (mass < 5f)
                return PrimaryMultiplicityBin.ALateB;
            if (mass < 9f)
                return PrimaryMultiplicityBin.MidB;
            if (mass < 16f)
                return PrimaryMultiplicityBin.EarlyB;
            return PrimaryMultiplicityBin.OType;
        }

        internal static ReadOnlySpan<int> RawWeights(
            PrimaryMultiplicityBin bin)
        {
            // Returns a view of the stored row, so every bin value must be a valid row index.
            return CountsByBin[(int)bin];
        }

        internal static int SampleCount(
            int galaxySeed,
            int hostId,
            EStarType type,
            ESpectrType spectr,
            float mass,
            int maximum)
        {
            // Only 1 to 4 is accepted; a maximum of 1 returns 1 without drawing.
            if (maximum < 1 || maximum > 4)
                throw new ArgumentOutOfRangeException(nameof(maximum));
            if (maximum == 1)
                return 1;
            ReadOnlySpan<int> weights = RawWeights(PrimaryBin(
                type,
                spectr,
                mass));
            // Only the first maximum weights are summed, so higher outcomes drop out and the rest
            // rescale. Example: row {56, 33, 8, 3} with maximum 2 gives total 89, so draws 0–55
            // give 1 and 56–88 give 2.
            int total = 0;
            for (int count = 0; count < maximum; count++)
                total += weights[count];
            int selected = DrawBelow(
                galaxySeed,
                hostId,
                CountStream,
                ordinal: 0,
                total);
            // Cumulative walk: weights are subtracted until the draw goes negative, which always
            // happens because the draw is below their sum.
            for (int count = 0; count < maximum; count++)
            {
                selected -= weights[count];
                if (selected < 0)
                    return count + 1;
            }
            throw new InvalidOperationException(
                "Multiplicity weights did not cover the sampled value.");
        }

        internal static (
            MasterStellarType Type,
            MasterSpectrum Spectrum) SampleCompanion(
                int galaxySeed,
                int hostId,
                int ordinal)
        {
            // Ordinal separates successive companions of one host; this draw uses the default
            // salt, unlike the coeval overload.
            int selected = DrawBelow(
                galaxySeed,
                hostId,
                TypeStream,
                ordinal,
                10000);
            foreach ((MasterStellarType type,
                      MasterSpectrum spectrum,
                      int weight) in CompanionTypes)
            {
                selected -= weight;
                if (selected < 0)
                    return (type, spectrum);
            }
            throw new InvalidOperationException(
                "Companion type weights did not cover the sampled value.");
        }

        internal static int DeriveSeed(
            int galaxySeed,
            int hostId,
            int stream,
            int ordinal = 0)
        {
            ulong address = Address(galaxySeed, hostId, stream, ordinal);
            // Masked to non-negative; unlike ContractFactory.MixSeed, this can return 0.
            return ((int)(Mix(address) & int.MaxValue));
        }

        private static int DrawBelow(
            int galaxySeed,
            int hostId,
            int stream,
            int ordinal,
            int total,
            ulong salt = VersionSalt)
        {
            ulong unsignedTotal = (ulong)total;
            // This is 2^64 mod total. Rejecting words below it leaves a count of accepted words
            // divisible by total, so word % total is uniform. For total 10000 the limit is 1616,
            // so retries are very rare.
            ulong rejectionLimit = (0UL - unsignedTotal) % unsignedTotal;
            ulong counter = Address(galaxySeed, hostId, stream, ordinal, salt);
            ulong word = Mix(counter);
            // Counter-mode rejection keeps the modulus unbiased without making
            // the value depend on a stateful continuation point.
            while (word < rejectionLimit)
            {
                // Each retry steps the counter by a fixed increment, so the same inputs always
                // retrace the same sequence.
                counter += DrawIncrement;
                word = Mix(counter);
            }
            return (int)(word % unsignedTotal);
        }

        internal static int CoevalTypeSeed(
            int galaxySeed,
            int hostId,
            int ordinal)
        {
            // Uses the same address as the coeval companion draw, so this seed is the low 31 bits
            // of that draw's first candidate word rather than an independent value.
            return (int)(Mix(Address(
                galaxySeed,
                hostId,
                TypeStream,
                ordinal,
                CoevalTypeSalt)) & int.MaxValue);
        }

        internal static (
            MasterStellarType Type,
            MasterSpectrum Spectrum) SampleCompanion(
                int galaxySeed,
                int hostId,
                int ordinal,
                EStarType type,
                ESpectrType spectrum,
                float mass)
        {
            int[] weights;
            // Giants and white dwarfs share one table, and neutron stars and black holes another.
            // Every other type is graded by spectrum: O, B or a mass of at least 4 takes the
            // massive table before A is checked.
            switch (type)
            {
                case EStarType.GiantStar:
                case EStarType.WhiteDwarf:
                    weights = Exposed;
                    break;
                case EStarType.NeutronStar:
                case EStarType.BlackHole:
                    weights = Remnant;
                    break;
                default:
                    weights = spectrum == ESpectrType.O ||
                        spectrum == ESpectrType.B || mass >= 4f
                        ? MassiveEarly
                        : spectrum == ESpectrType.A
                            ? Early
                            : SolarAndLate;
                    break;
            }
            // CoevalTypeSalt makes this draw differ from the other overload's for the same host
            // and ordinal.
            int selected = DrawBelow(
                galaxySeed,
                hostId,
                TypeStream,
                ordinal,
                10000,
                CoevalTypeSalt);
            // Weights are read by position and mapped to the CompanionTypes entry at the same
            // index.
            for (int index = 0; index < weights.Length; index++)
            {
                selected -= weights[index];
                if (selected < 0)
                    return (
                        CompanionTypes[index].Type,
                        CompanionTypes[index].Spectrum);
            }
            throw new InvalidOperationException(
                "Coeval companion weights did not cover the sampled value.");
        }

        /// <summary>
        /// Each coeval table lists weights in CompanionTypes order and sums to 10000; a zero, as
        /// for white dwarfs in MassiveEarly, makes that kind unreachable.
        /// </summary>
        private static readonly int[] SolarAndLate =
        {
            5000, 2350, 1400, 650, 160, 25, 5,
            350, 48, 10, 1, 1
        };
        private static readonly int[] Early =
        {
            1200, 800, 1000, 2200, 2850, 1300, 100,
            10, 260, 240, 30, 10
        };
        private static readonly int[] MassiveEarly =
        {
            800, 400, 600, 1000, 2250, 3000, 1000,
            0, 350, 500, 65, 35
        };
        private static readonly int[] Exposed =
        {
            3400, 1800, 1300, 700, 300, 90, 10,
            1650, 400, 200, 100, 50
        };
        private static readonly int[] Remnant =
        {
            2700, 1350, 1050, 650, 350, 180, 20,
            2200, 550, 350, 400, 200
        };

        private static ulong Address(
            int galaxySeed,
            int hostId,
            int stream,
            int ordinal,
            ulong salt = VersionSalt)
        {
            // Casting through uint keeps a negative seed or id from sign-extending into the other
            // half of the word.
            ulong host = ((ulong)(uint)galaxySeed << 32) |
                (uint)hostId;
            ulong draw = ((ulong)(uint)stream << 32) |
                (uint)ordinal;
            // The host word is salted and mixed before stream and ordinal are XORed in, so a
            // different salt changes every draw of every host.
            return Mix(host + salt) ^ draw;
        }

        private static ulong Mix(ulong word)
        {
            // SplitMix64 finalizer.
            unchecked
            {
                // Each xor-shift and odd multiply is invertible, so distinct words map to distinct
                // outputs.
                word = (word ^ (word >> 30)) * 0xBF58476D1CE4E5B9UL;
                word = (word ^ (word >> 27)) * 0x94D049BB133111EBUL;
                return word ^ (word >> 31);
            }
        }

        private const ulong DrawIncrement = 0x9E3779B97F4A7C15UL;
        /// <summary>
        /// The two salts differ by one, but Mix spreads that difference across the host word, which
        /// keeps the two families of draws apart.
        /// </summary>
        private const ulong VersionSalt = 6077411250907924785UL;
        private const ulong CoevalTypeSalt = 6077411250907924786UL;
    }
}
