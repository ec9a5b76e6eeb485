/*
 * Holds the weighted ranges that set how many primaries, giants and moons a system gets and how
 * large rocky and giant bodies are. It also holds a version stamp that turns later layout
 * behaviours on. Factory methods fill in peripheral defaults or fixed starting-system counts and
 * choose the stamp through ResolveVersion. Validate checks each range, then needs at least one
 * weighted combination from FeasibleChoices that passes Fits. ToJson and FromJson round-trip the
 * layout with an exact field set per version, and both run ValidateDimensions, so an incomplete or
 * out-of-range layout is neither written nor loaded.
 */
using System;
using TitanWorlds.Diagnostics;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    /// <summary>How many orbiting/satellite bodies to create in each system.</summary>
    public sealed class PlanetaryLayout
    {
        public const int MaximumPrimaries = 16;
        /// <summary>
        /// Cap on primaries plus moons in one system. Fits and FeasibleChoices enforce it, and
        /// Moons is validated to at most one less because a system has at least one primary.
        /// </summary>
        public const int MaximumBodies = 32;
        public const int MaximumMoonsPerParent = 8;
        /// <summary>
        /// Version stamps in increasing order. The properties below nest them, so each later stamp
        /// keeps every behaviour of the earlier ones.
        /// </summary>
        private const string LegacyVersion = "titanworlds-planetary-layout-1";
        private const string RandomSizeVersion = "titanworlds-planetary-layout-2";
        private const string OrderedSizeVersion = "titanworlds-planetary-layout-3";
        public const string BirthSizeVersion = "titanworlds-planetary-layout-4";
        private const string Path = "planetaryLayout";
        /// <summary>
        /// These are public and may be null on a layout built directly. ValidateDimensions rejects
        /// a layout while any of them is missing.
        /// </summary>
        public WeightedCount Primaries, Giants, Moons, RockySizes, GiantSizes;
        public MoonPreference RockyMoons, GiantMoons;
        /// <summary>
        /// Default of 2 is the only value accepted below the birth-size version. With that version
        /// ValidateDimensions allows 2 to 10.
        /// </summary>
        public int BirthSizeSteps = 2;
        internal string VersionStamp { get; private set; } = BirthSizeVersion;
        /// <summary>
        /// Version 4 makes all three flags true, version 3 sets OrderParentSizes and
        /// RandomizeAllSizes, version 2 sets only RandomizeAllSizes, and the legacy stamp sets
        /// none.
        /// </summary>
        internal bool UsesBirthSize => string.Equals(VersionStamp, BirthSizeVersion, StringComparison.Ordinal);
        internal bool OrderParentSizes => UsesBirthSize || VersionStamp == OrderedSizeVersion;
        internal bool RandomizeAllSizes => OrderParentSizes || VersionStamp == RandomSizeVersion;
        /// <summary>
        /// Maps the stamp to a generator tag, testing the most featureful flag first because the
        /// flags nest. The astrophysical variant only adds the "-astro" suffix.
        /// </summary>
        internal string GeneratorVersion(bool astrophysical)
        {
            if (UsesBirthSize) return astrophysical ? "titanworlds-layout-4-astro" : "titanworlds-layout-4";
            if (OrderParentSizes) return astrophysical ? "titanworlds-layout-3-astro" : "titanworlds-layout-3";
            if (RandomizeAllSizes) return astrophysical ? "titanworlds-layout-2-astro" : "titanworlds-layout-2";
            return astrophysical ? "titanworlds-layout-1-astro" : "titanworlds-layout-1";
        }
        /// <summary>
        /// A call with no arguments binds here rather than to the optional-parameter overload, so
        /// it yields the birth-size version.
        /// </summary>
        public static PlanetaryLayout CreateBirth()
            => CreateBirth(true, true, true);

        /// <summary>
        /// Never enables birth size. For example, CreateBirth(true) leaves orderParentSizes null,
        /// so ordering follows randomizeAllSizes and the stamp is the ordered-size version 3.
        /// </summary>
        public static PlanetaryLayout CreateBirth(
            bool randomizeAllSizes = true,
            bool? orderParentSizes = null)
            => CreateBirth(randomizeAllSizes, orderParentSizes, false);

        public static PlanetaryLayout CreateBirth(
            bool randomizeAllSizes,
            bool? orderParentSizes,
            bool usesBirthSize)
        {
            // Starts from peripheral defaults, then pins the three counts to single values: 9
            // primaries, 1 giant and 6 moons. Moon preferences and size weights stay as the
            // peripheral ones.
            var l = CreatePeripheral(randomizeAllSizes, orderParentSizes, usesBirthSize); l.Primaries = new WeightedCount(9, 9); l.Giants = new WeightedCount(1, 1); l.Moons = new WeightedCount(6, 6);
            // Legacy layouts do not randomize sizes, so both size ranges are pinned to the single
            // value 2.
            if (!randomizeAllSizes) { l.RockySizes = new WeightedCount(2, 2); l.GiantSizes = new WeightedCount(2, 2); }
            return l;
        }
        /// <summary>
        /// Rebuilds starting-system defaults under the source's version flags and birth size. The
        /// source's counts, sizes and moon preferences are not copied.
        /// </summary>
        internal static PlanetaryLayout CreateBirth(PlanetaryLayout source)
        {
            var l = CreateBirth(source.RandomizeAllSizes, source.OrderParentSizes, source.UsesBirthSize);
            l.BirthSizeSteps = source.BirthSizeSteps;
            return l;
        }
        public static PlanetaryLayout CreatePeripheral()
            => CreatePeripheral(true, true, true);

        public static PlanetaryLayout CreatePeripheral(
            bool randomizeAllSizes = true,
            bool? orderParentSizes = null)
            => CreatePeripheral(randomizeAllSizes, orderParentSizes, false);

        public static PlanetaryLayout CreatePeripheral(
            bool randomizeAllSizes,
            bool? orderParentSizes,
            bool usesBirthSize)
        {
            var l = new PlanetaryLayout();
            // A null orderParentSizes takes the value of randomizeAllSizes. For example,
            // CreatePeripheral(false) resolves to the legacy stamp and CreatePeripheral(true,
            // false) to the random-size stamp.
            l.VersionStamp = ResolveVersion(
                randomizeAllSizes,
                orderParentSizes ?? randomizeAllSizes,
                usesBirthSize);
            l.Primaries = new WeightedCount(2, 12, new[] { 2, 4, 7, 10, 12, 12, 10, 7, 4, 2, 1 });
            l.Giants = new WeightedCount(0, 4, new[] { 14, 28, 14, 4, 1 });
            l.Moons = new WeightedCount(0, 12, new[] { 4, 6, 9, 11, 13, 12, 10, 8, 6, 4, 3, 2, 1 });
            l.RockySizes = new WeightedCount(2, 10, new[] { 38, 30, 20, 12, 7, 4, 2, 1, 1 });
            l.GiantSizes = new WeightedCount(2, 10, new[] { 42, 28, 18, 10, 6, 3, 2, 1, 1 });
            l.RockyMoons = new MoonPreference(3, 1);
            l.GiantMoons = new MoonPreference(6, 3);
            return l;
        }

        private static string ResolveVersion(
            bool randomize,
            bool order,
            bool useBirthSize)
        {
            // Enforces the nesting of features: ordering needs randomized sizes, and birth size
            // needs ordering. The combinations true/false/true and false/true/any are rejected
            // here.
            P2Profile.Require(!order || randomize, "planetaryLayout.version",
                "Parent size ordering requires independently drawn rocky sizes.");
            P2Profile.Require(!useBirthSize || order, "planetaryLayout.version",
                "Birth size selection requires ordered parent sizes.");
            // Birth size outranks the other flags. Without ordering, the randomize flag alone
            // picks between version 2 and the legacy stamp.
            if (useBirthSize) return BirthSizeVersion;
            if (!order) return randomize ? RandomSizeVersion : LegacyVersion;
            return OrderedSizeVersion;
        }

        /// <summary>
        /// Null-conditional copies let a partly filled layout be cloned. VersionStamp can be set
        /// here because the initializer runs inside the class.
        /// </summary>
        public PlanetaryLayout Clone() => new PlanetaryLayout
        {
            VersionStamp = VersionStamp,
            BirthSizeSteps = BirthSizeSteps,
            Primaries = Primaries?.Clone(),
            Giants = Giants?.Clone(),
            Moons = Moons?.Clone(),
            RockySizes = RockySizes?.Clone(),
            GiantSizes = GiantSizes?.Clone(),
            RockyMoons = RockyMoons?.Clone(),
            GiantMoons = GiantMoons?.Clone()
        };

        public void Validate(bool birth, bool requireExact = false)
        {
            ValidateDimensions();
            // For a starting system each count range must be a single value. The size ranges must
            // also be single values unless the version randomizes sizes.
            if (requireExact) P2Profile.Require(Primaries.Minimum == Primaries.Maximum && Giants.Minimum == Giants.Maximum && Moons.Minimum == Moons.Maximum
                && (RandomizeAllSizes || (RockySizes.Minimum == RockySizes.Maximum && GiantSizes.Minimum == GiantSizes.Maximum)),
                Path, "Use exact counts for the starting system and the sizes supported by its layout version.");
            // FeasibleChoices is lazy, so this stops at the first feasible combination instead of
            // enumerating them all. Falling through means none exists.
            foreach (var _ in FeasibleChoices(birth)) return;
            P2Profile.Require(false, Path, birth
                ? "No weighted combination can place a rocky inner planet, a giant at orbit 2 and the reserved birth moon."
                : "No weighted combination fits the primary count, giant count, moon capacities and total body limit.");
        }
        public bool Allows(int primaries, int giants, int moons, bool birth)
            => Primaries.Allows(primaries) && Giants.Allows(giants) && Moons.Allows(moons) && Fits(primaries, giants, moons, birth);

        internal System.Collections.Generic.IEnumerable<(int Primaries, int Giants, int Moons, long Weight)> FeasibleChoices(bool birth)
        {
            // Giants are capped at the primary count and moons at MaximumBodies minus primaries.
            // For example, with 12 primaries moons go up to at most 20.
            for (var p = Primaries.Minimum; p <= Primaries.Maximum; p++)
                for (var g = Giants.Minimum; g <= Math.Min(Giants.Maximum, p); g++)
                    for (var m = Moons.Minimum; m <= Math.Min(Moons.Maximum, MaximumBodies - p); m++)
                    {
                        // The product is computed as long so three int weights cannot overflow. A
                        // zero weight for any count drops the combination.
                        var weight = (long)Primaries.Weight(p) * Giants.Weight(g) * Moons.Weight(m);
                        if (weight > 0 && Fits(p, g, m, birth)) yield return (p, g, m, weight);
                    }
        }
        private bool Fits(int primaries, int giants, int moons, bool birth)
        {
            if (giants > primaries || primaries + moons > MaximumBodies) return false;
            // A starting system needs at least one giant, at least one rocky primary, at least one
            // moon and a giant moon capacity above zero.
            if (birth && (giants == 0 || giants == primaries || moons == 0 || GiantMoons.Capacity == 0)) return false;
            // With two primaries in a starting system, one rocky primary is taken out of the rocky
            // moon capacity. For example, 2 primaries with 1 giant leaves 0 rocky bodies able to
            // host moons.
            var rocky = primaries - giants - (birth && primaries == 2 ? 1 : 0);
            var rockyCapacity = RockyMoons.Affinity > 0 ? rocky * RockyMoons.Capacity : 0;
            // A preference with zero affinity adds no capacity. Giants still give a starting
            // system capacity 1 for the reserved birth moon, so 9 primaries, 1 giant and 6 moons
            // need rocky capacity for 5.
            var giantCapacity = GiantMoons.Affinity > 0 ? giants * GiantMoons.Capacity : birth ? 1 : 0;
            return moons <= rockyCapacity + giantCapacity;
        }
        private void ValidateDimensions()
        {
            // Accepts 2 to 10 when the version uses birth size, and only 2 otherwise.
            P2Profile.Require(BirthSizeSteps >= 2 && BirthSizeSteps <= (UsesBirthSize ? 10 : 2),
                "planetaryLayout.birthSizeSteps",
                UsesBirthSize
                    ? "Choose a birth size from 1× to 5× in half steps."
                    : "This layout version requires a 1× birth world.");
            // Checked before the member validations below, which dereference every member.
            P2Profile.Require(Primaries != null && Giants != null && Moons != null && RockySizes != null && GiantSizes != null && RockyMoons != null && GiantMoons != null, Path, "The planetary layout is incomplete.");
            Primaries.Validate(1, MaximumPrimaries, "planetaryLayout.primaries");
            Giants.Validate(0, MaximumPrimaries, "planetaryLayout.giants");
            // Upper bound of 31 leaves room for at least one primary within MaximumBodies.
            Moons.Validate(0, MaximumBodies - 1, "planetaryLayout.moons");
            RockySizes.Validate(2, 10, "planetaryLayout.rockySizes");
            GiantSizes.Validate(2, 10, "planetaryLayout.giantSizes");
            if (RandomizeAllSizes)
            {
                // Randomized sizes need at least two rocky sizes to draw from. Giant sizes need
                // two only when parent sizes are not ordered.
                P2Profile.Require(RockySizes.HasMultipleValues(),
                    "planetaryLayout.rockySizes",
                    "Enable at least two rocky sizes.");
                P2Profile.Require(OrderParentSizes || GiantSizes.HasMultipleValues(),
                    "planetaryLayout.giantSizes",
                    "Enable at least two giant sizes.");
            }
            RockyMoons.Validate("planetaryLayout.rockyMoons");
            GiantMoons.Validate("planetaryLayout.giantMoons");
        }
        public JsonValue ToJson()
        {
            ValidateDimensions();
            var layout = JsonValue.Object()
                .Add("version", JsonValue.String(VersionStamp))
                .Add("primaries", Primaries.ToJson())
                .Add("giants", Giants.ToJson())
                .Add("moons", Moons.ToJson())
                .Add("rockySizes", RockySizes.ToJson())
                .Add("giantSizes", GiantSizes.ToJson())
                .Add("rockyMoons", RockyMoons.ToJson())
                .Add("giantMoons", GiantMoons.ToJson());
            // Written only for the birth-size version, matching the exact field list FromJson
            // demands for each version.
            if (UsesBirthSize) layout.Add("birthSizeSteps", JsonValue.Number(BirthSizeSteps));
            return layout;
        }
        public static PlanetaryLayout FromJson(JsonValue doc)
        {
            P2Profile.Require(doc != null && doc.Has("version"), "planetaryLayout.version", "The planetary layout version is required.");
            string version = doc.Get("version").AsString();
            // Version 4 requires birthSizeSteps. Older stamps must lack it, because RequireFields
            // also demands an exact member count, so a version-3 document carrying it has 9
            // members against 8 names and is rejected.
            if (version == BirthSizeVersion)
                RequireFields(doc, Path, "version", "primaries", "giants", "moons", "rockySizes", "giantSizes", "rockyMoons", "giantMoons", "birthSizeSteps");
            else
            {
                P2Profile.Require(version == LegacyVersion || version == RandomSizeVersion || version == OrderedSizeVersion, "planetaryLayout.version", "Unknown planetary layout version.");
                RequireFields(doc, Path, "version", "primaries", "giants", "moons", "rockySizes", "giantSizes", "rockyMoons", "giantMoons");
            }
            // Older stamps get the fixed birth size of 2 that ValidateDimensions requires for
            // them.
            var layout = new PlanetaryLayout { VersionStamp = version }; layout.BirthSizeSteps = version == BirthSizeVersion ? doc.Get("birthSizeSteps").AsInt() : 2;
            layout.Primaries = WeightedCount.FromJson(doc.Get("primaries"), "planetaryLayout.primaries");
            layout.Giants = WeightedCount.FromJson(doc.Get("giants"), "planetaryLayout.giants");
            layout.Moons = WeightedCount.FromJson(doc.Get("moons"), "planetaryLayout.moons");
            layout.RockySizes = WeightedCount.FromJson(doc.Get("rockySizes"), "planetaryLayout.rockySizes");
            layout.GiantSizes = WeightedCount.FromJson(doc.Get("giantSizes"), "planetaryLayout.giantSizes");
            layout.RockyMoons = MoonPreference.FromJson(doc.Get("rockyMoons"), "planetaryLayout.rockyMoons");
            layout.GiantMoons = MoonPreference.FromJson(doc.Get("giantMoons"), "planetaryLayout.giantMoons");
            layout.ValidateDimensions();
            return layout;
        }
        internal static void RequireFields(JsonValue doc, string path, params string[] names)
        {
            // The member count must equal the number of names, and each name must be present.
            // Together these reject both missing and unknown fields.
            P2Profile.Require(doc != null && doc.Type == JsonValue.Kind.Object && doc.Members.Count == names.Length, path, "The planetary layout has missing or unknown fields.");
            foreach (var n in names) P2Profile.Require(doc.Has(n), $"{path}.{n}", "This planetary layout field is required.");
        }
    }

    /// <summary>
    /// An inclusive range from Minimum to Maximum. When Weights is present it holds one entry per
    /// value, at index value − Minimum; when it is null, every value in range weighs 1.
    /// </summary>
    public sealed class WeightedCount
    {
        public const int MaximumWeight = 1000;
        public int Minimum;
        public int Maximum;
        public int[] Weights;

        public WeightedCount(int minimum, int maximum, int[] weights = null)
        {
            Minimum = minimum;
            Maximum = maximum;
            Weights = weights;
        }

        public WeightedCount Clone()
        {
            return new WeightedCount(Minimum, Maximum, (int[])Weights?.Clone());
        }

        /// <summary>
        /// A value is allowed only when it lies in range and has a weight above zero, so a zero
        /// weight switches a single value off.
        /// </summary>
        public bool Allows(int value) { return Weight(value) > 0; }

        /// <summary>
        /// Relies on Validate having matched the array length to the range. Example: with Minimum 0
        /// and weights {14, 28, 14, 4, 1}, Weight(1) is 28 and Weight(5) is 0.
        /// </summary>
        internal int Weight(int value)
        {
            if (value < Minimum || value > Maximum) return 0;
            return Weights == null ? 1 : Weights[value - Minimum];
        }

        /// <summary>
        /// Returns as soon as a second allowed value is found. A range such as 2..2, or one whose
        /// other weights are all zero, returns false.
        /// </summary>
        internal bool HasMultipleValues()
        {
            int choices = 0;
            for (int value = Minimum; value <= Maximum; value++)
                if (Allows(value) && ++choices == 2) return true;
            return false;
        }

        /// <summary>
        /// Checks order and bounds first, then the array length, then each weight. The total must
        /// be positive so that at least one value can be drawn. Example: minimum 2 and maximum 10
        /// need 9 weights.
        /// </summary>
        internal void Validate(int lower, int upper, string path)
        {
            P2Profile.Require(Minimum >= lower && Maximum >= Minimum && Maximum <= upper, path,
                string.Format("Choose an ordered range within {0}..{1}.", lower, upper));
            if (Weights == null) return;
            P2Profile.Require(Weights.Length == Maximum - Minimum + 1, path + ".weights",
                "Supply one weight per value in the selected range.");
            int total = 0;
            foreach (int weight in Weights)
            {
                P2Profile.Require(weight >= 0 && weight <= MaximumWeight, path + ".weights",
                    string.Format("Each weight must be from 0 to {0}.", MaximumWeight));
                total += weight;
            }
            P2Profile.Require(total > 0, path + ".weights",
                "At least one value must have positive weight.");
        }

        internal JsonValue ToJson()
        {
            // Null weights are written as JSON null and read back by AsIntArrayOrNull, so the
            // uniform case survives a round trip.
            JsonValue weights = Weights == null ? JsonValue.Null() : JsonValue.Array();
            if (Weights != null) foreach (int weight in Weights) weights.Items.Add(JsonValue.Number(weight));
            return JsonValue.Object().Add("minimum", JsonValue.Number(Minimum))
                .Add("maximum", JsonValue.Number(Maximum)).Add("weights", weights);
        }

        /// <summary>
        /// RequireFields rejects missing or extra members before any value is read.
        /// </summary>
        internal static WeightedCount FromJson(JsonValue doc, string path)
        {
            PlanetaryLayout.RequireFields(doc, path, "minimum", "maximum", "weights");
            return new WeightedCount(doc.Get("minimum").AsInt(), doc.Get("maximum").AsInt(),
                doc.Get("weights").AsIntArrayOrNull());
        }
    }

    /// <summary>
    /// Capacity is the number of moon slots per parent, from 0 to 8. In Fits only whether Affinity
    /// is above zero matters, and zero removes that parent kind's slots.
    /// </summary>
    public sealed class MoonPreference
    {
        public int Capacity;
        public int Affinity;

        public MoonPreference(int capacity, int affinity)
        {
            Capacity = capacity;
            Affinity = affinity;
        }

        public MoonPreference Clone() { return new MoonPreference(Capacity, Affinity); }

        internal void Validate(string path)
        {
            P2Profile.Require(Capacity >= 0 && Capacity <= PlanetaryLayout.MaximumMoonsPerParent,
                path + ".capacity", string.Format("Allow 0..{0} moon slots per parent.",
                    PlanetaryLayout.MaximumMoonsPerParent));
            P2Profile.Require(Affinity >= 0 && Affinity <= WeightedCount.MaximumWeight, path + ".affinity",
                string.Format("Choose an affinity from 0 to {0}.", WeightedCount.MaximumWeight));
        }

        internal JsonValue ToJson()
        {
            return JsonValue.Object().Add("capacity", JsonValue.Number(Capacity))
                .Add("affinity", JsonValue.Number(Affinity));
        }

        internal static MoonPreference FromJson(JsonValue doc, string path)
        {
            PlanetaryLayout.RequireFields(doc, path, "capacity", "affinity");
            return new MoonPreference(doc.Get("capacity").AsInt(), doc.Get("affinity").AsInt());
        }
    }
}
