/*
 * Builds one star's body list in a fixed sequence of steps. It draws the planet, giant and moon
 * counts, chooses which orbits hold giants, and draws a size for each primary. For a birth system
 * it may then enlarge the orbit-2 giant. It decides how many moons each orbit gets and finally
 * writes one flat BodySpec array. The per-orbit arrays are indexed by orbit number from 1 to
 * primaries, and slot 0 is unused. All randomness comes from LayoutDraw, a stateless hash keyed by
 * stream and ordinal, so the same seeds always give the same layout whatever order the draws run
 * in.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Models;

namespace TitanWorlds.Generation
{
    internal static class NaturalLayoutPlanner
    {
        /// <summary>
        /// Each kind of draw has its own stream number, which Below hashes together with an
        /// ordinal. Giant draw 3 and the size draw for orbit 3 therefore use different keys and
        /// never share a value.
        /// </summary>
        private const int CountStream = 1;
        private const int GiantOrbitStream = 2;
        private const int RadiusStream = 3;
        private const int MoonParentStream = 4;
        private const int MoonRadiusStream = 5;
        private const ulong LayoutSalt = 6077412264653898073UL;

        internal static BodySpec[] PlanStar(
            int galaxySeed,
            int starIndex,
            int starSeed,
            PlanetaryLayout layout)
        {
            // Star index 0 is the birth system: orbit 2 is forced to be a giant, and the birth
            // body becomes that giant's first moon.
            var birth = starIndex == 0;
            layout.Validate(birth, false);
            var random = new LayoutDraw(galaxySeed, starIndex, starSeed);
            var (primaries, giants, moons) = PickCounts(layout, birth, random);
            var isGiant = PickGiantOrbits(primaries, giants, birth, random);
            // These arrays have primaries + 1 entries so that the array index equals the orbit
            // number.
            var sizes = new int[primaries + 1];
            var radii = new int[primaries + 1];
            for (var orbit = 1; orbit <= primaries; orbit++)
            {
                // Rocky and gas orbits use different size weightings but the same RadiusStream.
                // The draw ordinal is the orbit number, so resizing one orbit never shifts another
                // orbit's draw.
                var weights = isGiant[orbit] ? layout.GiantSizes : layout.RockySizes;
                sizes[orbit] = PickSize(weights, random, orbit);
                radii[orbit] = (int)SizeChoices.EffectiveRadius(
                    isGiant[orbit]
                        ? PlanetSizeCategory.GasGiant
                        : PlanetSizeCategory.Rocky,
                    sizes[orbit]);
            }
            // This runs after every primary has its size, because it compares the giant at orbit 2
            // with the size the birth moon is later given.
            if (birth && layout.UsesBirthSize)
                ApplyBirthGiantFloor(layout, sizes, radii);
            var satellites = PickMoonParents(
                layout,
                isGiant,
                radii,
                moons,
                birth,
                random);
            // The array length is primaries + moons. PickMoonParents places exactly moons moons,
            // counting the pre-placed birth moon, so every slot gets filled.
            var bodies = EmitBodies(
                isGiant,
                sizes,
                radii,
                satellites,
                primaries + moons,
                birth,
                layout,
                random);
            return bodies;
        }

        /// <summary>
        /// Makes the forced giant at orbit 2 at least as large as a rocky body of BirthSizeSteps,
        /// which is the size EmitBodies gives the birth moon. Allowed giant steps are scanned
        /// upward and the first one whose effective radius reaches the floor is taken. If no
        /// allowed step reaches the floor, the drawn size stays. Birth layouts must have at least
        /// two primaries, because index 2 is read directly.
        /// </summary>
        private static void ApplyBirthGiantFloor(
            PlanetaryLayout layout,
            int[] sizes,
            int[] radii)
        {
            var floor = (int)SizeChoices.EffectiveRadius(
                PlanetSizeCategory.Rocky,
                layout.BirthSizeSteps);
            if (radii[2] >= floor)
                return;
            for (var step = layout.GiantSizes.Minimum; step <= layout.GiantSizes.Maximum; step += 1)
            {
                if (!layout.GiantSizes.Allows(step))
                    continue;
                var radius = (int)SizeChoices.EffectiveRadius(
                    PlanetSizeCategory.GasGiant,
                    step);
                if (radius >= floor)
                {
                    sizes[2] = step;
                    radii[2] = radius;
                    return;
                }
            }
        }

        /// <summary>
        /// Picks a count combination by cumulative weight. For example, weights 3 and 1 give a
        /// total of 4: draws 0 to 2 pick the first choice and draw 3 picks the second. Choices with
        /// zero weight are never picked. If all weights are zero, Below throws.
        /// </summary>
        private static (int Primaries, int Giants, int Moons) PickCounts(
            PlanetaryLayout layout,
            bool birth,
            LayoutDraw random)
        {
            var choices = new List<(int Primaries, int Giants, int Moons, long Weight)>(
                layout.FeasibleChoices(birth));
            var total = 0L;
            foreach (var choice in choices)
                total += choice.Weight;
            var draw = random.Below(total, CountStream);
            foreach (var choice in choices)
            {
                draw -= choice.Weight;
                if (draw < 0)
                    return (choice.Primaries, choice.Giants, choice.Moons);
            }
            throw new InvalidOperationException(
                "The weighted planetary count draw has no feasible combination.");
        }

        /// <summary>
        /// Each giant beyond the forced one goes to a free orbit, drawn with a weight equal to the
        /// orbit number, so outer orbits are likelier. For example, with 4 primaries and no giants
        /// yet, the total is 10: draw 0 gives orbit 1, 1 to 2 give orbit 2, 3 to 5 give orbit 3,
        /// and 6 to 9 give orbit 4. In a birth system the giant at orbit 2 counts toward giants,
        /// and the draws start at orbit 3, so orbit 1 stays rocky.
        /// </summary>
        private static bool[] PickGiantOrbits(
            int primaries,
            int giants,
            bool birth,
            LayoutDraw random)
        {
            var isGiant = new bool[primaries + 1];
            var ordinary = giants;
            if (birth)
            {
                isGiant[2] = true;
                ordinary -= 1;
            }
            var firstOrbit = birth ? 3 : 1;
            for (var draw = 0; draw < ordinary; draw += 1)
            {
                var total = 0;
                for (var orbit = firstOrbit; orbit <= primaries; orbit += 1)
                {
                    if (!isGiant[orbit])
                        total += orbit;
                }
                // The draw number is the ordinal, so each placement has its own key. The total
                // shrinks as orbits fill; once no orbit is free it becomes 0 and Below throws.
                var local = random.Below(total, GiantOrbitStream, draw);
                for (var orbit = firstOrbit; orbit <= primaries; orbit += 1)
                {
                    if (isGiant[orbit])
                        continue;
                    local -= orbit;
                    if (local < 0)
                    {
                        isGiant[orbit] = true;
                        break;
                    }
                }
            }
            return isGiant;
        }

        /// <summary>
        /// Sums the weights over Minimum to Maximum inclusive, then walks the same range
        /// subtracting weights, so steps with zero weight are never returned. The ordinal is the
        /// orbit number for primaries or a packed parent and slot value for moons.
        /// </summary>
        private static int PickSize(WeightedCount sizes, LayoutDraw random, int ordinal, int stream = RadiusStream)
        {
            var total = 0;
            for (var step = sizes.Minimum; step <= sizes.Maximum; step += 1)
                total += sizes.Weight(step);
            var draw = random.Below(total, stream, ordinal);
            for (var step = sizes.Minimum; step <= sizes.Maximum; step += 1)
            {
                draw -= sizes.Weight(step);
                if (draw < 0)
                    return step;
            }
            throw new InvalidOperationException(
                "The weighted radius draw has no allowed half step.");
        }

        /// <summary>
        /// Returns a moon count per orbit. An orbit already at Capacity weighs 0. Otherwise its
        /// weight is Affinity times radius, doubled for a giant that already holds a moon, so moons
        /// tend to gather on giants. The birth moon is pre-placed on orbit 2, and the draws start
        /// after it. When a birth system has exactly two primaries, orbit 1 cannot receive moons.
        /// If every orbit is full, the total is 0 and Below throws.
        /// </summary>
        private static int[] PickMoonParents(
            PlanetaryLayout layout,
            bool[] isGiant,
            int[] radii,
            int moons,
            bool birth,
            LayoutDraw random)
        {
            var satellites = new int[isGiant.Length];
            var placed = birth ? 1 : 0;
            if (birth)
                satellites[2] = placed;
            var weights = new int[isGiant.Length];
            var firstParent = birth && isGiant.Length == 3 ? 2 : 1;
            for (var draw = placed; draw < moons; draw += 1)
            {
                var total = 0;
                for (var orbit = firstParent; orbit < isGiant.Length; orbit += 1)
                {
                    var preference = isGiant[orbit]
                        ? layout.GiantMoons
                        : layout.RockyMoons;
                    // Example: a rocky orbit of radius 120 with Affinity 3 weighs 360, while a
                    // giant of radius 500 with Affinity 1 and one moon already weighs 1000.
                    var weight = satellites[orbit] >= preference.Capacity
                        ? 0
                        : preference.Affinity
                            * radii[orbit]
                            * (isGiant[orbit] && satellites[orbit] > 0 ? 2 : 1);
                    weights[orbit] = weight;
                    total += weight;
                }
                var local = random.Below(total, MoonParentStream, draw);
                for (var orbit = firstParent; orbit < weights.Length; orbit += 1)
                {
                    local -= weights[orbit];
                    if (local >= 0)
                        continue;
                    satellites[orbit] += 1;
                    break;
                }
            }
            return satellites;
        }

        private static BodySpec[] EmitBodies(
            bool[] isGiant,
            int[] sizes,
            int[] radii,
            int[] satellites,
            int bodies,
            bool birth,
            PlanetaryLayout layout,
            LayoutDraw random)
        {
            var result = new BodySpec[bodies];
            var index = 0;
            // Writes every moon of one orbit at the shared running index, which both this helper
            // and the outer loop advance. The slot number is 1-based and is used for both
            // OrbitIndex and MoonSlot.
            void AddMoons(int parentOrbit, int parent)
            {
                for (var slot = 1; slot <= satellites[parentOrbit]; slot += 1)
                {
                    var birthMoon = birth && parentOrbit == 2 && slot == 1;
                    // Only the birth moon gets BirthSizeSteps. Other moons are drawn from
                    // RockySizes on MoonRadiusStream when RandomizeAllSizes is set, and otherwise
                    // use a fixed 2. The ordinal packs the orbit above the slot, so orbit 3, slot
                    // 2 gives 770.
                    var moonSteps = birthMoon
                        ? layout.BirthSizeSteps
                        : layout.RandomizeAllSizes
                        ? PickSize(
                            layout.RockySizes,
                            random,
                            (parentOrbit << 8) | slot,
                            MoonRadiusStream)
                        : 2;
                    result[index] = new BodySpec
                    {
                        Index = index,
                        IsMoon = true,
                        Birth = birthMoon,
                        PrimaryOrdinal = parentOrbit,
                        OrbitIndex = slot,
                        MoonSlot = slot,
                        ParentOrdinal = parentOrbit,
                        ParentIndex = parent,
                        SizeSteps = moonSteps,
                        TerrestrialRadius = (int)SizeChoices.EffectiveRadius(
                            PlanetSizeCategory.Rocky,
                            moonSteps)
                    };
                    index += 1;
                }
            }
            for (var orbit = 1; orbit < sizes.Length; orbit += 1)
            {
                // The primary's position is reserved before its moons are written, so its moons'
                // ParentIndex points back to it.
                var body = index;
                index += 1;
                // A giant's TerrestrialRadius is a fixed 200, while its drawn radius survives only
                // in GasScale. The integer division truncates, so a radius of 530 gives 6.
                result[body] = new BodySpec
                {
                    Index = body,
                    Gas = isGiant[orbit],
                    PrimaryOrdinal = orbit,
                    OrbitIndex = orbit,
                    SizeSteps = sizes[orbit],
                    TerrestrialRadius = isGiant[orbit] ? 200 : radii[orbit],
                    // Visual companion scale differs from mechanical radius.
                    GasScale = isGiant[orbit] ? radii[orbit] / 80 : 0
                };
                // In a birth system, orbit 1's moons are held back and written after orbit 2 and
                // its moons. They still reference index 0, orbit 1's body.
                if (!birth || orbit != 1)
                    AddMoons(orbit, body);
                if (birth && orbit == 2)
                    AddMoons(1, 0);
            }
            if (layout.OrderParentSizes)
                OrderParentAndMoonSizes(result);
            return result;
        }

        /// <summary>
        /// Swaps size values between bodies without moving them or changing parents. The first pass
        /// gives each rocky, non-birth primary the size of its largest non-birth moon when that
        /// moon is bigger, so the primary ends at least as large as each of its moons. The second
        /// pass finds a giant's moon whose radius exceeds the giant's limit and trades its size
        /// with a smaller body. Birth bodies are never touched.
        /// </summary>
        internal static void OrderParentAndMoonSizes(BodySpec[] bodies)
        {
            for (var index = 0; index < bodies.Length; index += 1)
            {
                var parent = bodies[index];
                if (parent.IsMoon || parent.Gas || parent.Birth)
                    continue;
                var heaviest = parent;
                foreach (var moon in bodies)
                {
                    if (moon.IsMoon && !moon.Birth &&
                        moon.ParentIndex == index &&
                        moon.SizeSteps > heaviest.SizeSteps)
                        heaviest = moon;
                }
                if (!ReferenceEquals(heaviest, parent))
                    SwapRocky(parent, heaviest);
            }
            foreach (var moon in bodies)
            {
                if (!moon.IsMoon || moon.Birth)
                    continue;
                var parent = bodies[moon.ParentIndex];
                // GasScale * 80 rebuilds the giant's radius rounded down to a multiple of 80. For
                // example, 530 becomes 480. Moons of rocky parents are skipped.
                var limit = parent.GasScale * 80;
                if (!parent.Gas || moon.TerrestrialRadius <= limit)
                    continue;
                // The preferred partner is the largest non-birth moon that fits this giant and
                // whose own giant can hold the oversized moon, so both fit after the swap. Failing
                // that, the largest rocky, non-birth primary within the limit is used. If neither
                // exists, the moon stays oversized.
                BodySpec replacement = null;
                foreach (var candidate in bodies)
                {
                    if (candidate.IsMoon && !candidate.Birth &&
                        candidate.TerrestrialRadius <= limit)
                    {
                        var owner = bodies[candidate.ParentIndex];
                        if (owner.Gas && owner.GasScale * 80 >= moon.TerrestrialRadius &&
                            (replacement == null ||
                             candidate.SizeSteps > replacement.SizeSteps))
                            replacement = candidate;
                    }
                }
                if (replacement == null)
                {
                    foreach (var candidate in bodies)
                    {
                        if (!candidate.IsMoon && !candidate.Gas && !candidate.Birth &&
                            candidate.TerrestrialRadius <= limit &&
                            (replacement == null ||
                             candidate.SizeSteps > replacement.SizeSteps))
                            replacement = candidate;
                    }
                }
                if (replacement != null)
                    SwapRocky(moon, replacement);
            }
        }

        /// <summary>
        /// Exchanges only SizeSteps and TerrestrialRadius. Index, parent and orbit fields stay with
        /// each body.
        /// </summary>
        private static void SwapRocky(
            BodySpec a,
            BodySpec b)
        {
            (a.SizeSteps, b.SizeSteps) = (b.SizeSteps, a.SizeSteps);
            (a.TerrestrialRadius, b.TerrestrialRadius) =
                (b.TerrestrialRadius, a.TerrestrialRadius);
        }

        /// <summary>
        /// Holds only a seed. Every value is a hash of the seed, a stream and an ordinal, so copies
        /// of the struct and repeated calls always return the same results.
        /// </summary>
        private readonly struct LayoutDraw
        {
            private readonly ulong _seed;

            internal LayoutDraw(int galaxySeed, int starIndex, int starSeed)
            {
                // galaxySeed fills the high 32 bits and starSeed the low 32 bits. starIndex is
                // mixed separately and XORed in, so the same seeds at another star index give a
                // different layout.
                var composed = ((ulong)(uint)galaxySeed << 32) | (uint)starSeed;
                _seed = Mix(composed ^ LayoutSalt) ^
                    Mix((uint)starIndex + LayoutSalt);
            }

            /// <summary>
            /// Returns a value from 0 to total - 1. The fraction comes from the high bits of the
            /// mixed word. Math.Min keeps floating-point rounding from producing total itself. A
            /// non-positive total throws, which is how an empty set of weighted choices surfaces.
            /// </summary>
            internal long Below(long total, int stream, int ordinal = 0)
            {
                if (total <= 0)
                    throw new InvalidOperationException(
                        "The layout draw has no eligible positive weights.");
                var word = ((ulong)(uint)stream << 32) | (uint)ordinal;
                var fraction = (Mix(_seed ^ word) >> 11) * 1.1102230246251565e-16;
                return Math.Min(total - 1, (long)(fraction * total));
            }

            /// <summary>
            /// Each shift-XOR-multiply round spreads every input bit across the whole word. The
            /// multiplications wrap modulo 2^64.
            /// </summary>
            private static ulong Mix(ulong word)
            {
                word = (word ^ (word >> 30)) * 0xBF58_476D_1CE4_E5B9UL;
                word = (word ^ (word >> 27)) * 0x94D0_49BB_1331_11EBUL;
                return word ^ (word >> 31);
            }
        }
    }
}
