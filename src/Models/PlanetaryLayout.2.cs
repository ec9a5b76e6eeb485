/*
 * Describes a natural planetary layout as weighted integer ranges for primary, giant and moon
 * counts and for rocky and giant size steps, plus moon slots and affinities per parent kind.
 * WeightedCount and MoonPreference validate their own limits and round-trip through JSON objects
 * with an exact field set. PlanetaryLayout combines them. ValidateDimensions checks each part.
 * Validate and Allows look for count combinations with positive weight whose moons fit the
 * parents' capacity, with extra rules for the birth system. The version string decides whether all
 * sizes are randomized, and that flag selects the matching P2Profile generator stamp.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TitanWorlds.Diagnostics;

namespace TitanWorlds.Models
{
    public sealed class PlanetaryLayout
    {
        /// <summary>
        /// Limits for layouts, wider than the fixed-count limits in P2Profile of 9 primaries and 18
        /// bodies.
        /// </summary>
        public const int MaximumPrimaries = 16;
        public const int MaximumBodies = 32;
        public const int MaximumMoonsPerParent = 8;
        /// <summary>
        /// Written as the layout's version field; FromJson sets RandomizeAllSizes only for
        /// RandomSizeVersion.
        /// </summary>
        private const string LegacyVersion = "titanworlds-planetary-layout-1";
        private const string RandomSizeVersion = "titanworlds-planetary-layout-2";
        private const string Path = "planetaryLayout";

        internal bool RandomizeAllSizes { get; private set; }

        /// <summary>
        /// Maps the size flag and the astrophysical choice to one of the four natural P2Profile
        /// stamps. P2Profile.Validate rejects a stamp whose random-size family disagrees with this
        /// flag.
        /// </summary>
        internal string GeneratorVersion(bool astrophysical)
        {
            if (RandomizeAllSizes) return astrophysical
                    ? P2Profile.RandomSizeAstrophysicalGeneratorVersion
                    : P2Profile.RandomSizeGeneratorVersion;
            return astrophysical
                ? P2Profile.NaturalAstrophysicalGeneratorVersion
                : P2Profile.NaturalGeneratorVersion;
        }

        public WeightedCount Primaries;
        public WeightedCount Giants;
        public WeightedCount Moons;
        public WeightedCount RockySizes;
        public WeightedCount GiantSizes;
        public MoonPreference RockyMoons;
        public MoonPreference GiantMoons;

        /// <summary>
        /// Starts from the peripheral defaults and pins the counts at 9 primaries, 1 giant and 6
        /// moons. Traced through Fits for a birth system: 8 rocky candidates × 3 = 24 slots, plus 1
        /// giant × 6 = 30 slots, which covers 6 moons. With random sizes the weighted size ranges
        /// stay, since ValidateDimensions then requires at least two sizes each.
        /// </summary>
        public static PlanetaryLayout CreateBirth(bool randomizeAllSizes = true)
        {
            PlanetaryLayout layout = CreatePeripheral(randomizeAllSizes);
            layout.Primaries = new WeightedCount(9, 9);
            layout.Giants = new WeightedCount(1, 1);
            layout.Moons = new WeightedCount(6, 6);
            if (!randomizeAllSizes)
            {
                layout.RockySizes = new WeightedCount(2, 2);
                layout.GiantSizes = new WeightedCount(2, 2);
            }
            return layout;
        }

        /// <summary>
        /// Weighted ranges for non-birth systems. Every weight array has one entry per value, for
        /// example 11 entries for primaries 2..12.
        /// </summary>
        public static PlanetaryLayout CreatePeripheral(bool randomizeAllSizes = true)
        {
            return new PlanetaryLayout
            {
                RandomizeAllSizes = randomizeAllSizes,
                Primaries = new WeightedCount(2, 12, new[] { 2, 4, 7, 10, 12, 12, 10, 7, 4, 2, 1 }),
                Giants = new WeightedCount(0, 4, new[] { 14, 28, 14, 4, 1 }),
                Moons = new WeightedCount(0, 12, new[] { 4, 6, 9, 11, 13, 12, 10, 8, 6, 4, 3, 2, 1 }),
                RockySizes = new WeightedCount(2, 10, new[] { 38, 30, 20, 12, 7, 4, 2, 1, 1 }),
                GiantSizes = new WeightedCount(2, 10, new[] { 42, 28, 18, 10, 6, 3, 2, 1, 1 }),
                RockyMoons = new MoonPreference(3, 1),
                GiantMoons = new MoonPreference(6, 3)
            };
        }

        /// <summary>
        /// A deep copy: each part is cloned, and null parts stay null, so an incomplete layout can
        /// still be copied.
        /// </summary>
        public PlanetaryLayout Clone()
        {
            return new PlanetaryLayout
            {
                RandomizeAllSizes = RandomizeAllSizes,
                Primaries = Primaries?.Clone(),
                Giants = Giants?.Clone(),
                Moons = Moons?.Clone(),
                RockySizes = RockySizes?.Clone(),
                GiantSizes = GiantSizes?.Clone(),
                RockyMoons = RockyMoons?.Clone(),
                GiantMoons = GiantMoons?.Clone()
            };
        }

        /// <summary>
        /// Runs the per-part checks, optionally requires single-value ranges, then needs at least
        /// one feasible combination. Any() stops at the first yielded choice, so a feasible layout
        /// is never enumerated in full.
        /// </summary>
        public void Validate(bool birth, bool requireExact = false)
        {
            ValidateDimensions();
            // && binds tighter than ||, so the size ranges must be exact only when sizes are not
            // randomized.
            if (requireExact)
                P2Profile.Require(Primaries.Minimum == Primaries.Maximum
                    && Giants.Minimum == Giants.Maximum
                    && Moons.Minimum == Moons.Maximum
                    && (RandomizeAllSizes || RockySizes.Minimum == RockySizes.Maximum
                        && GiantSizes.Minimum == GiantSizes.Maximum), Path,
                    "Use exact counts for the starting system and the sizes supported by its layout version.");
            if (FeasibleChoices(birth).Any()) return;
            P2Profile.Require(false, Path, birth
                ? "No weighted combination can place a rocky inner planet, a giant at orbit 2 and the reserved birth moon."
                : "No weighted combination fits the primary count, giant count, moon capacities and total body limit.");
        }

        public bool Allows(int primaries, int giants, int moons, bool birth)
        {
            return Primaries.Allows(primaries) && Giants.Allows(giants) && Moons.Allows(moons)
                && Fits(primaries, giants, moons, birth);
        }

        /// <summary>
        /// Lazily walks every count in range. Giants never exceed primaries, and moons never exceed
        /// MaximumBodies − primaries, matching Fits. The product of three weights is at most 10^9
        /// and is computed in long. Example with the peripheral defaults: 2 primaries, 1 giant and
        /// 0 moons weigh 2 × 28 × 4 = 224.
        /// </summary>
        internal IEnumerable<(int Primaries, int Giants, int Moons, long Weight)> FeasibleChoices(bool birth)
        {
            for (int primaries = Primaries.Minimum; primaries <= Primaries.Maximum; primaries++)
                for (int giants = Giants.Minimum; giants <= Math.Min(Giants.Maximum, primaries); giants++)
                    for (int moons = Moons.Minimum;
                         moons <= Math.Min(Moons.Maximum, MaximumBodies - primaries);
                         moons++)
                    {
                        long weight = (long)Primaries.Weight(primaries) * Giants.Weight(giants)
                            * Moons.Weight(moons);
                        if (weight > 0 && Fits(primaries, giants, moons, birth))
                            yield return (primaries, giants, moons, weight);
                    }
        }

        /// <summary>
        /// Moons must fit into the rocky parents times the rocky capacity plus the giants times the
        /// giant capacity. Each kind counts only when its affinity is positive.
        /// </summary>
        private bool Fits(int primaries, int giants, int moons, bool birth)
        {
            if (giants > primaries || primaries + moons > MaximumBodies) return false;
            if (birth)
            {
                // A birth system needs a giant, at least one non-giant primary, at least one moon
                // and some giant moon slots.
                if (giants == 0 || giants == primaries || moons == 0
                    || GiantMoons.Capacity == 0) return false;
            }
            // With exactly two birth primaries, one rocky planet is withheld from moon slots: 2 −
            // 1 − 1 = 0 rocky candidates, so every moon must fit on the giant.
            int rockyCandidates = primaries - giants - (birth && primaries == 2 ? 1 : 0);
            int rockyCapacity = RockyMoons.Affinity > 0
                ? rockyCandidates * RockyMoons.Capacity : 0;
            // In a birth system with zero giant affinity, a single slot still remains for the
            // reserved moon.
            int giantCapacity = GiantMoons.Affinity > 0
                ? giants * GiantMoons.Capacity : birth ? 1 : 0;
            return moons <= rockyCapacity + giantCapacity;
        }

        private void ValidateDimensions()
        {
            // The null check comes first so that the part validations below never touch a missing
            // part. Moons are capped at 31 because at least one primary is required, which keeps
            // the total within 32.
            P2Profile.Require(Primaries != null && Giants != null && Moons != null
                && RockySizes != null && GiantSizes != null
                && RockyMoons != null && GiantMoons != null,
                Path, "The planetary layout is incomplete.");
            Primaries.Validate(1, MaximumPrimaries, Path + ".primaries");
            Giants.Validate(0, MaximumPrimaries, Path + ".giants");
            Moons.Validate(0, MaximumBodies - 1, Path + ".moons");
            RockySizes.Validate(2, 10, Path + ".rockySizes");
            GiantSizes.Validate(2, 10, Path + ".giantSizes");
            if (RandomizeAllSizes)
            {
                P2Profile.Require(RockySizes.HasMultipleValues(), Path + ".rockySizes",
                    "Enable at least two rocky sizes.");
                P2Profile.Require(GiantSizes.HasMultipleValues(), Path + ".giantSizes",
                    "Enable at least two giant sizes.");
            }
            RockyMoons.Validate(Path + ".rockyMoons");
            GiantMoons.Validate(Path + ".giantMoons");
        }

        public JsonValue ToJson()
        {
            // Validates the parts first, so an incomplete layout throws instead of writing nulls.
            ValidateDimensions();
            return JsonValue.Object()
                .Add("version", JsonValue.String(RandomizeAllSizes
                    ? RandomSizeVersion : LegacyVersion))
                .Add("primaries", Primaries.ToJson()).Add("giants", Giants.ToJson())
                .Add("moons", Moons.ToJson()).Add("rockySizes", RockySizes.ToJson())
                .Add("giantSizes", GiantSizes.ToJson()).Add("rockyMoons", RockyMoons.ToJson())
                .Add("giantMoons", GiantMoons.ToJson());
        }

        /// <summary>
        /// Derives RandomizeAllSizes from the version and checks dimensions only. Feasibility is
        /// left to Validate, which P2Profile.Validate calls.
        /// </summary>
        public static PlanetaryLayout FromJson(JsonValue doc)
        {
            RequireFields(doc, Path, "version", "primaries", "giants", "moons",
                "rockySizes", "giantSizes", "rockyMoons", "giantMoons");
            string version = doc.Get("version").AsString();
            P2Profile.Require(version == LegacyVersion || version == RandomSizeVersion,
                          Path + ".version", "Unknown planetary layout version.");
            PlanetaryLayout layout = new PlanetaryLayout
            {
                RandomizeAllSizes = version == RandomSizeVersion,
                Primaries = WeightedCount.FromJson(doc.Get("primaries"), Path + ".primaries"),
                Giants = WeightedCount.FromJson(doc.Get("giants"), Path + ".giants"),
                Moons = WeightedCount.FromJson(doc.Get("moons"), Path + ".moons"),
                RockySizes = WeightedCount.FromJson(doc.Get("rockySizes"), Path + ".rockySizes"),
                GiantSizes = WeightedCount.FromJson(doc.Get("giantSizes"), Path + ".giantSizes"),
                RockyMoons = MoonPreference.FromJson(doc.Get("rockyMoons"), Path + ".rockyMoons"),
                GiantMoons = MoonPreference.FromJson(doc.Get("giantMoons"), Path + ".giantMoons")
            };
            layout.ValidateDimensions();
            return layout;
        }

        internal static void RequireFields(JsonValue doc, string path, params string[] names)
        {
            // A matching member count plus the presence of every listed name means the object
            // holds exactly these fields. A missing name throws with that field's path, and an
            // extra member fails the count check.
            P2Profile.Require(doc != null && doc.Type == JsonValue.Kind.Object
                && doc.Members.Count == names.Length, path,
                "The planetary layout has missing or unknown fields.");
            foreach (string name in names)
                P2Profile.Require(doc.Has(name), path + "." + name,
                    "This planetary layout field is required.");
        }
    }
}
