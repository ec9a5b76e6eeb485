/*
 * Plans the bodies of one star system from the galaxy seed, star index and star seed, in a fixed
 * order: the primary, giant and moon counts first, then which orbit slots hold giants, then a
 * weighted size for each primary, then how moons are spread over parents, and finally a flat
 * array. Every random choice goes through LayoutDraw, keyed by a stream and an ordinal, so the
 * same inputs always give the same layout. A choice of one kind never shifts another. The birth
 * star (index 0) always gets a giant at orbit 2 whose first moon is the permanent birth body.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Models;

namespace TitanWorlds.Generation;

/// <summary>Randomized whole-system planet layout before reusable themes are assigned.</summary>
internal static class NaturalLayoutPlanner
{
    /// <summary>
    /// Each kind of draw has its own stream id, so adding or skipping draws of one kind leaves the
    /// results of the others unchanged.
    /// </summary>
    private const int CountStream = 1;
    private const int GiantOrbitStream = 2;
    private const int RadiusStream = 3;
    private const int MoonParentStream = 4;
    private const int MoonRadiusStream = 5;
    private const ulong LayoutSalt = 6077412264653898073UL;

    /// <summary>
    /// Returns primaries plus moons specs, with each primary followed by its moons; per-orbit
    /// arrays below are indexed from 1 and slot 0 is unused.
    /// </summary>
    internal static BodySpec[] PlanStar(int galaxySeed, int starIndex, int starSeed, PlanetaryLayout layout)
    {
        bool birth = starIndex == 0;
        // Validate runs before any draw, so a rejected layout consumes no randomness.
        layout.Validate(birth, false);
        LayoutDraw random = new(galaxySeed, starIndex, starSeed);
        var (primaries, giants, moons) = PickCounts(layout, birth, random);
        bool[] isGiant = PickGiantOrbits(primaries, giants, birth, random);
        int[] sizes = new int[primaries + 1];
        int[] radii = new int[sizes.Length];
        for (int orbit = 1;orbit <= primaries;orbit++)
        {
            sizes[orbit] = PickSize(isGiant[orbit] ? layout.GiantSizes : layout.RockySizes, random, orbit);
            // The effective radius is kept beside the size step because moon parents are weighted
            // by it.
            radii[orbit] = (int)SizeChoices.EffectiveRadius(isGiant[orbit] ? PlanetSizeCategory.Giant : PlanetSizeCategory.Rocky, sizes[orbit]);
        }
        int[] satellites = PickMoonParents(layout, isGiant, radii, moons, birth, random);
        return EmitBodies(isGiant, sizes, radii, satellites, primaries + moons, birth, layout, random);
    }

    /// <remarks>
    /// A key-derived unbiased bucket gives every feasible combination its exact integer
    /// share. Unlike rolling a die for each object, the result cannot cluster at an end.
    /// </remarks>
    private static (int primaries, int giants, int moons) PickCounts(
        PlanetaryLayout layout, bool birth, LayoutDraw random)
    {
        // The choices are copied into a list because they are walked twice, once to total the
        // weights and once to pick.
        List<(int primaries, int giants, int moons, long weight)> choices =
            new(layout.FeasibleChoices(birth));
        long total = 0;
        foreach (var choice in choices)
        {
            total += choice.weight;
        }

        // Example: weights 3 and 1 give total 4; tickets 0 to 2 pick the first choice and ticket 3
        // picks the second.
        long ticket = random.Below(total, CountStream);
        foreach (var choice in choices)
        {
            ticket -= choice.weight;
            if (ticket < 0)
            {
                return (choice.primaries, choice.giants, choice.moons);
            }
        }
        throw new InvalidOperationException("The weighted planetary count draw has no feasible combination.");
    }

    /// <summary>
    /// Orbit n weighs n, so outer slots are likelier to be giants. Example: four primaries and one
    /// giant give total 10; ticket 0 picks orbit 1 and tickets 6 to 9 pick orbit 4. Each giant has
    /// its own ordinal key, and taken slots drop out of later totals. If there are more giants than
    /// free slots, the total reaches 0 and Below throws.
    /// </summary>
    private static bool[] PickGiantOrbits(
        int primaries, int giants, bool birth, LayoutDraw random)
    {
        bool[] isGiant = new bool[primaries + 1];
        int remaining = giants;
        if (birth)
        {
            // The birth star must have at least two primaries, as orbit 2 is indexed directly and
            // is always a giant.
            isGiant[2] = true;
            remaining--;
        }

        int first = birth ? 3 : 1;
        for (int ordinal = 0;ordinal < remaining;ordinal++)
        {
            int total = 0;
            for (int orbit = first;orbit <= primaries;orbit++)
            {
                if (!isGiant[orbit])
                {
                    total += orbit;
                }
            }

            long ticket = random.Below(total, GiantOrbitStream, ordinal);
            for (int orbit = first;orbit <= primaries;orbit++)
            {
                if (isGiant[orbit])
                {
                    continue;
                }
                ticket -= orbit;
                if (ticket < 0)
                {
                    isGiant[orbit] = true;
                    break;
                }
            }
        }

        return isGiant;
    }

    /// <summary>
    /// Returns the chosen size step from Minimum to Maximum inclusive, not a radius; the ordinal
    /// (orbit, or packed moon slot) keys each body separately.
    /// </summary>
    private static int PickSize(WeightedCount sizes, LayoutDraw random, int ordinal, int stream = RadiusStream)
    {
        int total = 0;
        for (int radius = sizes.Minimum;radius <= sizes.Maximum;radius++)
        {
            total += sizes.Weight(radius);
        }

        long ticket = random.Below(total, stream, ordinal);
        for (int radius = sizes.Minimum;radius <= sizes.Maximum;radius++)
        {
            ticket -= sizes.Weight(radius);
            if (ticket < 0)
            {
                return radius;
            }
        }
        throw new InvalidOperationException("The weighted radius draw has no allowed half step.");
    }

    /// <summary>
    /// Returns a moon count per orbit. For the birth star, moon ordinal 0 is pre-assigned to orbit
    /// 2, so drawing starts at ordinal 1.
    /// </summary>
    private static int[] PickMoonParents(
        PlanetaryLayout layout,
        bool[] isGiant,
        int[] radii,
        int moons,
        bool birth,
        LayoutDraw random)
    {
        int[] result = new int[isGiant.Length];
        int start = birth ? 1 : 0;
        if (birth)
        {
            result[2] = 1;
        }

        int[] weights = new int[isGiant.Length];
        // With a birth star of exactly two primaries, orbit 1 is excluded and every moon goes to
        // the giant at orbit 2.
        int first = birth && isGiant.Length == 3 ? 2 : 1;
        for (int ordinal = start;ordinal < moons;ordinal++)
        {
            int total = 0;
            for (int orbit = first;orbit < isGiant.Length;orbit++)
            {
                MoonPreference preference = isGiant[orbit] ? layout.GiantMoons : layout.RockyMoons;
                // A full parent weighs 0. Otherwise the weight is Affinity times radius, doubled
                // for a giant that already has a moon, so giant moons clump. Example: affinity 2,
                // radius 400, one moon gives 1600.
                int weight = result[orbit] >= preference.Capacity
                    ? 0
                    : preference.Affinity * radii[orbit] * (isGiant[orbit] && result[orbit] > 0 ? 2 : 1);
                // Every slot from first is rewritten each round, so no weight from an earlier
                // round survives into this draw.
                weights[orbit] = weight;
                total += weight;
            }

            long ticket = random.Below(total, MoonParentStream, ordinal);
            for (int orbit = first;orbit < weights.Length;orbit++)
            {
                ticket -= weights[orbit];
                if (ticket < 0)
                {
                    result[orbit]++;
                    break;
                }
            }
        }
        return result;
    }

    private static BodySpec[] EmitBodies(bool[] isGiant, int[] sizes, int[] radii,
        int[] satellites, int bodies, bool birth, PlanetaryLayout layout,
        LayoutDraw random)
    {
        BodySpec[] result = new BodySpec[bodies];
        int index = 0;

        // Moons get consecutive indexes straight after their parent, so ParentIndex points back to
        // the primary just written.
        void AddMoons(int parentOrbit, int parent)
        {
            for (int slot = 1;slot <= satellites[parentOrbit];slot++)
            {
                bool permanent = birth && parentOrbit == 2 && slot == 1;
                // The permanent birth moon always keeps size step 2. Packing the orbit above bit 8
                // keeps each orbit's moon keys distinct while slots stay below 256.
                int moonSize = layout.RandomizeAllSizes && !permanent
                    ? PickSize(layout.RockySizes, random, (parentOrbit << 8) | slot, MoonRadiusStream)
                    : 2;
                result[index] = new BodySpec
                {
                    Index = index,
                    IsMoon = true,
                    Birth = permanent,
                    PrimaryOrdinal = parentOrbit,
                    OrbitIndex = slot,
                    MoonSlot = slot,
                    ParentOrdinal = parentOrbit,
                    ParentIndex = parent,
                    SizeSteps = moonSize,
                    TerrestrialRadius = (int)SizeChoices.EffectiveRadius(
                        PlanetSizeCategory.Rocky, moonSize)
                };
                index++;
            }
        }

        for (int orbit = 1;orbit < sizes.Length;orbit++)
        {
            int parent = index;
            // Giants take a fixed terrestrial radius of 200 and a GasScale of their effective
            // radius divided by 80 with integer division, e.g. 480 gives 6.
            result[index++] = new BodySpec
            {
                Index = parent,
                Gas = isGiant[orbit],
                PrimaryOrdinal = orbit,
                OrbitIndex = orbit,
                SizeSteps = sizes[orbit],
                TerrestrialRadius = isGiant[orbit]
                    ? 200
                    : radii[orbit],
                GasScale = isGiant[orbit]
                    ? radii[orbit] / 80
                    : 0
            };
            // For the birth star, orbit 1's moons are held back and emitted after orbit 2 and its
            // moons, still parented to index 0.
            if (!birth || orbit != 1)
            {
                AddMoons(orbit, parent);
            }
            if (birth && orbit == 2)
            {
                AddMoons(1, 0);
            }
        }
        return result;
    }

    /// <summary>
    /// Stable keys owned by the layout planner. Count and orbit come from separate
    /// streams, and every half-step choice is salted by its own orbit and moon slot.
    /// </summary>
    private readonly struct LayoutDraw
    {
        private readonly ulong _seed;

        internal LayoutDraw(int galaxySeed, int starIndex, int starSeed)
        {
            // The galaxy seed fills the high 32 bits and the star seed the low 32; the star index
            // is mixed separately and folded in by xor.
            ulong mixed = ((ulong)(uint)galaxySeed << 32) | (uint)starSeed;
            _seed = Mix(mixed ^ LayoutSalt) ^ Mix((uint)starIndex + LayoutSalt);
        }

        /// <summary>
        /// Returns a value in 0..total-1 from the top 53 bits of the mixed key scaled into [0,1);
        /// the Min clamp guards against rounding up to total. Example: total 10 and fraction 0.37
        /// give 3. A total of 0 means nothing is eligible and throws.
        /// </summary>
        internal long Below(long total, int stream, int ordinal = 0)
        {
            if (total <= 0)
            {
                throw new InvalidOperationException("The layout draw has no eligible positive weights.");
            }
            // The stream fills the high 32 bits and the ordinal the low 32, so each (stream,
            // ordinal) pair reads an independent key.
            ulong key = ((ulong)(uint)stream << 32) | (uint)ordinal;
            double ticket = (Mix(_seed ^ key) >> 11) * (1d / (1UL << 53));
            return Math.Min(total - 1, (long)(ticket * total));
        }

        /// <summary>
        /// Scrambles all 64 bits with xor-shifts and multiplies so that nearby inputs give
        /// unrelated outputs.
        /// </summary>
        private static ulong Mix(ulong word)
        {
            word = (word ^ (word >> 30)) * 0xbf58476d1ce4e5b9UL;
            word = (word ^ (word >> 27)) * 0x94d049bb133111ebUL;
            return word ^ (word >> 31);
        }
    }
}
