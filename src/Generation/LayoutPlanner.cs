/*
 * Plans one star's bodies as an ordered BodySpec array: primaries by ordinal, moons placed after
 * their parents, and exactly one birth moon on star 0. Profiles with a planetary layout are handed
 * to NaturalLayoutPlanner. Otherwise the profile fixes the counts. A varied profile derives a
 * layout seed from the star, draws rocky primary radii, then spreads moons over parents weighted
 * by those radii. A plain profile fills moon slots in a fixed order and gives every star the same
 * plan. Every random choice goes through Sample, which keys ContractFactory.MixSeed by a stream
 * constant so draws stay independent and reproducible. Validate checks a finished plan against the
 * profile and the ordering rules PlanStar produces.
 */
using System.Collections.Generic;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.Generation
{
    /// <summary>
    /// One planned body. Index is its plan position. A primary carries a 1-based PrimaryOrdinal and
    /// OrbitIndex. A moon's MoonSlot and OrbitIndex count from 1 under its parent, whose plan
    /// position is ParentIndex.
    /// </summary>
    public sealed class BodySpec
    {
        public int Index;
        public bool IsMoon;
        public bool Gas;
        public bool Birth;
        public int PrimaryOrdinal;
        public int MoonSlot;
        public int OrbitIndex;
        public int ParentOrdinal;
        public int ParentIndex;
        public int TerrestrialRadius;
        public int GasScale;
        public int SizeSteps;
    }

    public static class LayoutPlanner
    {
        /// <summary>
        /// Only this star index receives the birth world.
        /// </summary>
        public const int BirthStarIndex = 0;

        /// <summary>
        /// The first gas-giant ordinal, since IsGiant starts at 2; a reserved birth moon is placed
        /// under it.
        /// </summary>
        internal const int BirthGiantOrdinal = 2;

        /// <summary>
        /// Stream tags for MixSeed, one per kind of draw, so one layout seed yields unrelated
        /// choices.
        /// </summary>
        private const int LayoutSeedStream = 2;
        private const int MaximumPrimaryStream = 3;
        private const int SmallerPrimaryStream = 4;
        private const int PrimarySizeStream = 5;
        private const int MoonParentStream = 6;

        public static BodySpec[] PlanStar(
            int starIndex,
            P2Profile profile)
        {
            // Defaults the star seed to 0.
            return PlanStar(starIndex, starSeed: 0, profile);
        }

        public static BodySpec[] PlanStar(
            int starIndex,
            int starSeed,
            P2Profile profile)
        {
            return PlanStar(starIndex, starSeed, profile, galaxySeed: 0);
        }

        public static BodySpec[] PlanStar(
            int starIndex,
            int starSeed,
            P2Profile profile,
            int galaxySeed)
        {
            P2Profile.Validate(profile);
            // With a planetary layout, planning is handed off and nothing below runs.
            if (profile.PlanetaryLayout != null)
                return NaturalLayoutPlanner.PlanStar(
                    galaxySeed,
                    starIndex,
                    starSeed,
                    profile.PlanetaryLayout);
            int primaries = profile.PrimaryPlanetCount;
            int gasGiants = profile.GasGiantsPerSystem;
            bool varied = profile.UsesVariedSurface;
            // Only a varied profile on the birth star reserves the birth moon under the first gas
            // giant.
            bool reserveBirth = varied && starIndex == BirthStarIndex;
            int terrestrialRadius =
                profile.UsesSizeMultipliers
                    ? (int)SizeChoices.EffectiveRadius(
                        PlanetSizeCategory.Rocky,
                        profile.TerrestrialSizeSteps)
                    : profile.TerrestrialRadius;
            // With size multipliers, giants get a fixed scale of 10 and moons a radius of 200;
            // ContractFactory later rewrites rocky sizes through ResolveSize.
            int gasScale = profile.UsesSizeMultipliers
                ? 10
                : profile.GasGiantScale;
            int moonRadius = profile.UsesSizeMultipliers
                ? 200
                : profile.MoonRadius;
            // Star identity is part of the salt, so equal system indexes do
            // not copy one another's deliberately varied layout.
            int layoutSeed = varied
                ? ContractFactory.MixSeed(
                    starSeed,
                    starIndex,
                    LayoutSeedStream)
                : 0;
            // When the profile is not varied, no radii are drawn and the legacy moon split has no
            // randomness, so every star gets the same plan apart from the birth flag.
            int[] primaryRadii = varied
                ? PlanPrimaryRadii(profile, layoutSeed)
                : null;
            int[] perParent = varied
                ? AllocateWeightedMoons(
                    profile,
                    primaryRadii,
                    layoutSeed,
                    reserveBirth)
                : AllocateLegacyMoons(profile);
            // Sized from the profile; cursor hands out plan positions in creation order, which
            // Validate requires to match each Index.
            var plan = new BodySpec[profile.BodiesPerSystem];
            int cursor = 0;
            BodySpec birth = null;

            // Appends one ordinal's moons at the cursor. On the birth star, the first slot-1 moon
            // created becomes the birth world and takes the profile's birth radius, so creation
            // order decides which parent hosts it.
            void AddMoons(int ordinal, int parentIndex)
            {
                for (int slot = perParent[ordinal], local = 1; local <= slot;
                     local++)
                {
                    int bodyIndex = cursor++;
                    var moon = new BodySpec
                    {
                        Index = bodyIndex,
                        IsMoon = true,
                        Gas = false,
                        PrimaryOrdinal = ordinal,
                        ParentOrdinal = ordinal,
                        ParentIndex = parentIndex,
                        MoonSlot = local,
                        OrbitIndex = local,
                        TerrestrialRadius = moonRadius
                    };
                    if (starIndex == BirthStarIndex &&
                        birth == null && local == 1)
                    {
                        moon.Birth = true;
                        moon.TerrestrialRadius =
                            profile.BirthPlanetRadius;
                        birth = moon;
                    }
                    plan[bodyIndex] = moon;
                }
            }

            // Primaries are created in ordinal order. Rocky ones take their drawn radius when
            // varied; giants, and all primaries of a plain profile, take the shared radius.
            for (int ordinal = 1; ordinal <= primaries; ordinal++)
            {
                bool giant = IsGiant(ordinal, gasGiants);
                int primaryIndex = cursor++;
                plan[primaryIndex] = new BodySpec
                {
                    Index = primaryIndex,
                    IsMoon = false,
                    Gas = giant,
                    PrimaryOrdinal = ordinal,
                    OrbitIndex = ordinal,
                    TerrestrialRadius = varied && !giant
                        ? primaryRadii[ordinal]
                        : terrestrialRadius,
                    GasScale = gasScale
                };
                // With a reserved birth, ordinal 1's moons are held back until after ordinal 2's.
                // The reserved moon under the first giant is then created first and takes the
                // birth flag. Parent index 0 is ordinal 1, which is always placed first.
                if (!reserveBirth || ordinal != 1) AddMoons(ordinal, primaryIndex);
                if (reserveBirth && ordinal == 2)
                    AddMoons(BirthGiantOrdinal - 1, 0);
            }

            // Fails when the birth star received no moon at all.
            if (starIndex == BirthStarIndex && birth == null)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "profile.moons",
                    "the configured layout has no moon slot that can host the vanilla birth world.");
            return plan;
        }

        private static bool IsGiant(int ordinal, int gasGiants)
        {
            // Ordinals 2 through gasGiants + 1 are giants and ordinal 1 never is; e.g. 2 giants
            // makes ordinals 2 and 3 gas.
            return ordinal >= BirthGiantOrdinal &&
                ordinal <= gasGiants + 1;
        }

        private static int Sample(int seed, int index, int stream, int count)
        {
            // MixSeed returns 1..int.MaxValue, so the remainder lies in 0..count-1; count must be
            // positive.
            return ContractFactory.MixSeed(
                seed,
                index,
                stream) % count;
        }

        private static int[] PlanPrimaryRadii(
            P2Profile profile,
            int layoutSeed)
        {
            int primaries = profile.PrimaryPlanetCount;
            // Rocky primaries are counted from 0 in ordinal order; the one at maximumIndex always
            // gets the full TerrestrialSizeSteps.
            int rockyCount = primaries - profile.GasGiantsPerSystem;
            int rockySteps = profile.TerrestrialSizeSteps;
            const int minimumRockySteps = 2;
            int maximumIndex = Sample(
                layoutSeed,
                0,
                MaximumPrimaryStream,
                rockyCount);
            int allowedMinimum = -1;
            // With two or more rocky primaries and room below the cap, a second one loses the top
            // step, so at least one is strictly smaller than the largest. Drawing among rockyCount
            // − 1 and skipping past maximumIndex picks uniformly among the others: with 3 rocky
            // and maximumIndex 1, draws 0 and 1 give 0 and 2.
            if (rockyCount > 1 && rockySteps > minimumRockySteps)
            {
                allowedMinimum = Sample(
                    layoutSeed,
                    0,
                    SmallerPrimaryStream,
                    rockyCount - 1);
                if (allowedMinimum >= maximumIndex)
                    allowedMinimum++;
            }
            // Giants keep a radius in the array so moon allocation can weight them by size.
            int giantRadius = (int)SizeChoices.EffectiveRadius(
                PlanetSizeCategory.GasGiant,
                profile.GiantSizeSteps);
            // Indexed by ordinal; entry 0 is unused.
            var radii = new int[primaries + 1];
            int rockyOrdinal = 0;
            for (int ordinal = 1; ordinal <= primaries; ordinal++)
            {
                if (IsGiant(ordinal, profile.GasGiantsPerSystem))
                {
                    radii[ordinal] = giantRadius;
                    continue;
                }
                // Sizes start at 2 half steps: rockySteps − 1 choices reach the cap, and
                // rockySteps − 2 stop one below it. Example: with rockySteps 6, most rocky
                // primaries draw 2 to 6 and the reduced one 2 to 5.
                int choices = rockyOrdinal == allowedMinimum
                    ? rockySteps - minimumRockySteps
                    : rockySteps - minimumRockySteps + 1;
                int steps = rockyOrdinal == maximumIndex
                    ? rockySteps
                    : profile.UsesAstrophysicalRules
                        ? SampleAstrophysicalSize(
                            layoutSeed,
                            ordinal,
                            choices)
                        : minimumRockySteps + Sample(
                            layoutSeed,
                            ordinal,
                            PrimarySizeStream,
                            choices);
                radii[ordinal] = (int)SizeChoices.EffectiveRadius(
                    PlanetSizeCategory.Rocky,
                    steps);
                rockyOrdinal++;
            }
            return radii;
        }

        private static int SampleAstrophysicalSize(
            int seed,
            int ordinal,
            int choices)
        {
            // Only the first choices weights are summed, so the table's tail drops out, and
            // choices must not exceed its nine entries. Example: 3 choices give total 60, so draws
            // 0–20 give 2, 21–41 give 3 and 42–59 give 4.
            int total = 0;
            for (int choice = 0; choice < choices; choice++)
                total += AstrophysicalSizeWeights[choice];
            // Uses the same hash as the uniform path, reduced by a different total.
            int value = Sample(
                seed,
                ordinal,
                PrimarySizeStream,
                total);
            for (int choice = 0; choice < choices; choice++)
            {
                value -= AstrophysicalSizeWeights[choice];
                if (value < 0)
                    return 2 + choice;
            }
            throw new System.InvalidOperationException(
                "The rocky radius draw must select a weighted half step.");
        }

        private static int[] AllocateWeightedMoons(
            P2Profile profile,
            int[] radii,
            int layoutSeed,
            bool reserveBirth)
        {
            // Moon counts per ordinal; entry 0 is unused since ordinals start at 1.
            var assigned = new int[radii.Length];
            var weights = new int[radii.Length];
            int steps = 0;
            // The reserved birth moon counts as step 0 under the first giant, but does not count
            // as a duplicate.
            if (reserveBirth)
            {
                assigned[BirthGiantOrdinal] = 1;
                steps = 1;
            }
            bool duplicateUsed = false;
            for (int step = steps; step < profile.MoonsPerSystem; step++)
            {
                // On the last step, if no parent yet holds two moons, only parents that already
                // have one can be chosen. A profile allowing several moons per parent therefore
                // ends with at least one pair.
                bool duplicateOnly = profile.MaxMoonsPerParent > 1 &&
                    step > 0 && step == profile.MoonsPerSystem - 1 &&
                    !duplicateUsed;
                int total = 0;
                for (int ordinal = 1; ordinal < radii.Length; ordinal++)
                {
                    int current = assigned[ordinal];
                    int weight = 0;
                    // A parent's weight is its radius, doubled once it has a moon; full parents,
                    // and empty ones under duplicateOnly, weigh 0. Example: radii 200 and 800, the
                    // latter holding one moon, give weights 200 and 1600 for a total of 1800.
                    if (current < profile.MaxMoonsPerParent &&
                        (!duplicateOnly || current > 0))
                        weight = radii[ordinal] * (current == 0 ? 1 : 2);
                    weights[ordinal] = weight;
                    total += weight;
                }
                // Each step draws with its own index, so the steps are independent yet
                // reproducible.
                int selected = Sample(
                    layoutSeed,
                    step,
                    MoonParentStream,
                    total);
                for (int ordinal = 1; ordinal < radii.Length; ordinal++)
                {
                    selected -= weights[ordinal];
                    if (selected < 0)
                    {
                        // Records a duplicate once any parent's count goes past 1.
                        duplicateUsed = duplicateUsed |
                            ++assigned[ordinal] > 1;
                        break;
                    }
                }
            }
            return assigned;
        }

        private static int[] AllocateLegacyMoons(P2Profile profile)
        {
            // Fills slots in passes, one moon per parent per pass: giants first, then ordinal 1,
            // then the remaining rocky ordinals. Example: 4 primaries, 1 giant, 5 moons and a
            // maximum of 2. The first pass gives ordinals 2, 1, 3 and 4 one moon each, and the
            // second gives ordinal 2 its second.
            int primaries = profile.PrimaryPlanetCount;
            int gasGiants = profile.GasGiantsPerSystem;
            var perParent = new int[primaries + 1];
            int remaining = profile.MoonsPerSystem;
            for (int slotNumber = 1;
                 slotNumber <= profile.MaxMoonsPerParent && remaining > 0;
                 slotNumber++)
            {
                for (int ordinal = BirthGiantOrdinal;
                     ordinal <= 1 + gasGiants && remaining > 0;
                     remaining--, ordinal++)
                    perParent[ordinal]++;
                if (remaining > 0 && primaries >= 1)
                {
                    perParent[1]++;
                    remaining--;
                }
                for (int ordinal = 2 + gasGiants;
                     ordinal <= primaries && remaining > 0;
                     remaining--, ordinal++)
                    perParent[ordinal]++;
            }
            // Leftover moons mean the count exceeds primaries × MaxMoonsPerParent.
            if (remaining != 0)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "profile.moons",
                    "moon count exceeds the per-parent slot capacity.");
            return perParent;
        }

        /// <summary>
        /// Weights for rocky half steps 2 to 10 in order, summing to 100.
        /// </summary>
        private static readonly int[] AstrophysicalSizeWeights =
        {
            21, 21, 18, 15, 10, 6, 4, 3, 2
        };

        public static void Validate(BodySpec[] plan, P2Profile profile, int starIndex)
        {
            if (plan == null)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "plan",
                    "layout plan is missing.");
            // The length must equal BodiesPerSystem, matching the array PlanStar allocates.
            if (plan.Length != profile.BodiesPerSystem)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "plan.length",
                    "layout body count differs from the contract.");

            int primaries = 0;
            int gas = 0;
            int moons = 0;
            int births = 0;
            var orbitIndexes = new HashSet<int>();
            var moonSlots = new HashSet<(int, int)>();
            for (int i = 0; i < plan.Length; i++)
            {
                BodySpec body = plan[i];
                if (body == null)
                    throw new TitanWorldsGenerationException(
                        "Layout",
                        "plan[" + i + "]",
                        "null body spec.");
                // Each entry's Index must equal its position, the order PlanStar's cursor
                // produces.
                if (body.Index != i)
                    throw new TitanWorldsGenerationException(
                        "Layout",
                        "plan[" + i + "].index",
                        "body index must match its order.");
                if (body.OrbitIndex <= 0)
                    throw new TitanWorldsGenerationException(
                        "Layout",
                        "plan[" + i + "].orbitIndex",
                        "orbit index must be positive.");

                if (!body.IsMoon)
                {
                    primaries++;
                    if (body.Gas) gas++;
                    // Primaries need distinct main orbits. Each ordinal must also equal the count
                    // so far, so primaries appear as 1, 2, 3 in plan order.
                    if (!orbitIndexes.Add(body.OrbitIndex))
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].orbitIndex",
                            "duplicate main-orbit index.");
                    if (body.PrimaryOrdinal != primaries)
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].ordinal",
                            "primary ordinals must be consecutive and ordered.");
                }
                else
                {
                    moons++;
                    // A moon's parent must sit earlier in the plan, be a primary and carry the
                    // moon's ParentOrdinal. Each (parent ordinal, slot) pair may occur once, and
                    // slots run from 1 to MaxMoonsPerParent.
                    if (body.ParentIndex < 0 || body.ParentIndex >= i)
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].parent",
                            "a moon parent must be an earlier body in the same system.");
                    BodySpec parentBody = plan[body.ParentIndex];
                    if (parentBody == null || parentBody.IsMoon)
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].parent",
                            "a moon parent must be a primary planet.");
                    if (parentBody.PrimaryOrdinal != body.ParentOrdinal)
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].parent",
                            "moon parent ordinal is inconsistent.");
                    if (!moonSlots.Add((body.ParentOrdinal, body.MoonSlot)))
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].moonSlot",
                            "duplicate moon slot.");
                    if (body.MoonSlot <= 0 ||
                        body.MoonSlot > profile.MaxMoonsPerParent)
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].moonSlot",
                            "moon slot out of range.");
                }

                // Applies to every body, giants included.
                if (body.TerrestrialRadius <= 0)
                    throw new TitanWorldsGenerationException(
                        "Layout",
                        "plan[" + i + "].radius",
                        "radius must be positive.");

                if (body.Birth)
                {
                    births++;
                    if (starIndex != BirthStarIndex)
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].birth",
                            "only the birth star has a birth world.");
                    // The birth world must be a moon in local orbit 1 with exactly the profile's
                    // birth radius, which is what AddMoons assigns.
                    if (!body.IsMoon || body.OrbitIndex != 1 ||
                        body.TerrestrialRadius !=
                        profile.BirthPlanetRadius)
                        throw new TitanWorldsGenerationException(
                            "Layout",
                            "plan[" + i + "].birth",
                            "the birth world must be the vanilla-sized first ocean moon (local orbit 1).");
                }
            }

            // Totals must match the profile's primary, gas-giant and moon counts; the birth star
            // must hold exactly one birth world and every other star none.
            if (primaries != profile.PrimaryPlanetCount)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "plan.primaries",
                    "primary count differs from the contract.");
            if (gas != profile.GasGiantsPerSystem)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "plan.gasGiants",
                    "gas-giant count differs from the contract.");
            if (moons != profile.MoonsPerSystem)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "plan.moons",
                    "moon count differs from the contract.");
            if (starIndex == BirthStarIndex && births != 1)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "plan.birth",
                    "the birth star must contain exactly one birth world.");
            if (starIndex != BirthStarIndex && births != 0)
                throw new TitanWorldsGenerationException(
                    "Layout",
                    "plan.birth",
                    "only the birth star may contain the birth world.");
        }
    }
}
