/*
 * Holds one star-system generation profile and decides from its generator version stamp which
 * rules apply to it. Fixed-count profiles keep body, giant and moon counts in their own fields,
 * plus either legacy radii or half-step size multipliers. Natural profiles instead carry a
 * PlanetaryLayout of weighted ranges and leave most checks to it. Validate applies the limits for
 * whichever mode the stamp selects and throws on the first failure. ToJson picks a schema version
 * from the same stamp and writes only that mode's fields. FromJson reverses this: it cross-checks
 * the schema and generator versions, rejects unknown fields and validates before returning.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Diagnostics;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    /// <summary>
    /// A mutable settings object whose public fields are set directly, so nothing is checked until
    /// Validate runs.
    /// </summary>
    public sealed class P2Profile
    {
        /// <summary>
        /// Schema versions 1 to 4 label the four serialized shapes: legacy radii, size multipliers,
        /// multipliers with astrophysical rules, and a frozen planetary layout. ToJson chooses
        /// among them and FromJson accepts only these four.
        /// </summary>
        public const int SchemaVersion = 1;
        public const int MultiplierSchemaVersion = 2;
        public const int AstrophysicalSchemaVersion = 3;
        public const int NaturalSchemaVersion = 4;
        public const string SchemaName = "titanworlds-p2-profile";
        /// <summary>
        /// Written on every save; FromJson rejects any other value.
        /// </summary>
        public const int LayoutVersion = 1;
        /// <summary>
        /// Stamps are compared by exact string equality in the IsMultiplierGenerator,
        /// IsNaturalGenerator, IsRandomSizeGenerator and IsAstrophysicalGenerator helpers. A new
        /// stamp is accepted only once it is listed there.
        /// </summary>
        public const string GeneratorVersion = "titanworlds-gen-4";
        public const string SurfaceGeneratorVersion = "titanworlds-gen-5";
        public const string MasterVariedSurfaceGeneratorVersion = "titanworlds-master-varied-surface-1";
        public const string AstrophysicalGeneratorVersion = "titanworlds-astro-1";
        public const string NaturalGeneratorVersion = "titanworlds-layout-1";
        public const string NaturalAstrophysicalGeneratorVersion = "titanworlds-layout-1-astro";
        public const string RandomSizeGeneratorVersion = "titanworlds-layout-2";
        public const string RandomSizeAstrophysicalGeneratorVersion = "titanworlds-layout-2-astro";
        public const string OrderedSizeGeneratorVersion = "titanworlds-layout-3";
        public const string OrderedSizeAstrophysicalGeneratorVersion = "titanworlds-layout-3-astro";
        public const string BirthSizeGeneratorVersion = "titanworlds-layout-4";
        public const string BirthSizeAstrophysicalGeneratorVersion = "titanworlds-layout-4-astro";
        public const string ScaledGeneratorVersion = "titanworlds-gen-3";
        public const string LegacyGeneratorVersion = "titanworlds-gen-1";
        /// <summary>
        /// When set, the layout replaces the fixed count fields, and Validate and ToJson skip those
        /// fields. Natural stamps require a layout, and outside that family only GeneratorVersion
        /// may carry one.
        /// </summary>
        public PlanetaryLayout PlanetaryLayout;
        /// <summary>
        /// These limits apply to fixed-count profiles only; a PlanetaryLayout uses its own, wider
        /// limits.
        /// </summary>
        public const int MinimumBodies = 10;
        public const int MaximumBodies = 18;
        public const int MinimumGasGiants = 1;
        public const int MaximumGasGiants = 2;
        public const int MinimumGasScale = 9;
        public const int MaximumGasScale = 11;
        public const int MaximumMoonsPerParent = 3;
        public const int MaximumPrimaries = 9;
        /// <summary>
        /// These flags are recomputed from GeneratorVersionStamp on every read, so changing the
        /// stamp changes which fields Validate, ToJson and FromJson use.
        /// </summary>
        public bool UsesSizeMultipliers { get { return IsMultiplierGenerator(GeneratorVersionStamp); } }
        internal bool UsesNaturalLayout { get { return IsNaturalGenerator(GeneratorVersionStamp); } }
        internal bool UsesAstrophysicalRules { get { return IsAstrophysicalGenerator(GeneratorVersionStamp); } }
        /// <summary>
        /// True only for the exact astrophysical stamp and the master varied-surface stamp, not for
        /// the natural astrophysical variants.
        /// </summary>
        internal bool UsesVariedSurface { get { return GeneratorVersionStamp == AstrophysicalGeneratorVersion ||
                                                       GeneratorVersionStamp == MasterVariedSurfaceGeneratorVersion; } }
        /// <summary>
        /// True for the two varied-surface stamps and for every natural or random-size stamp.
        /// </summary>
        internal bool DefersInnerMoons { get { return UsesVariedSurface || UsesNaturalLayout; } }

        public P2Profile Clone()
        {
            // MemberwiseClone copies every field but shares the layout by reference. The layout is
            // therefore replaced with its own deep copy, so edits to the clone's layout never
            // reach the original.
            P2Profile copy = (P2Profile)MemberwiseClone();
            copy.PlanetaryLayout = PlanetaryLayout == null ? null : PlanetaryLayout.Clone();
            return copy;
        }

        /// <summary>
        /// The default carries ScaledGeneratorVersion, which is not a multiplier stamp. It
        /// therefore validates under the legacy rules: scale 10, radius 200 and radius-100 moons.
        /// </summary>
        public static P2Profile CreateDefault() { return new P2Profile(); }
        /// <summary>
        /// GeneratorVersion is a multiplier stamp. MoonRadius 200 matches what FromJson assigns to
        /// multiplier profiles, where the legacy radius-100 check no longer applies.
        /// </summary>
        public static P2Profile CreateNewGeneration()
        {
            return new P2Profile
            {
                GeneratorVersionStamp = GeneratorVersion,
                MoonRadius = 200
            };
        }

        /// <summary>
        /// A new-generation profile holding a natural layout. It keeps the multiplier stamp that
        /// new-game settings require; the contract prepared from it takes the layout's stamp.
        /// </summary>
        public static P2Profile CreateNewGeneration(PlanetaryLayout layout)
        {
            P2Profile profile = CreateNewGeneration();
            profile.PlanetaryLayout = layout;
            return profile;
        }

        /// <summary>
        /// The families nest: every random-size stamp is natural and every natural stamp is a
        /// multiplier stamp. Known stamps are thus the multiplier family plus the scaled and legacy
        /// ones. A null value matches none of them.
        /// </summary>
        public static bool IsKnownGeneratorVersion(string value)
        {
            return IsMultiplierGenerator(value)
                || value == ScaledGeneratorVersion || value == LegacyGeneratorVersion;
        }

        internal static bool IsMultiplierGenerator(string value)
        {
            return value == GeneratorVersion || value == SurfaceGeneratorVersion
                 || value == MasterVariedSurfaceGeneratorVersion
                 || value == AstrophysicalGeneratorVersion
                 || IsNaturalGenerator(value);
        }

        internal static bool IsNaturalGenerator(string value)
        {
            return value == NaturalGeneratorVersion
                || value == NaturalAstrophysicalGeneratorVersion
                || IsRandomSizeGenerator(value);
        }

        internal static bool IsRandomSizeGenerator(string value)
        {
            return value == RandomSizeGeneratorVersion
                || value == RandomSizeAstrophysicalGeneratorVersion
                || IsOrderedSizeGenerator(value);
        }

        /// <summary>
        /// Ordered sizes (layout 3) keep random sizes, and birth sizes (layout 4) keep both.
        /// </summary>
        internal static bool IsOrderedSizeGenerator(string value)
        {
            return value == OrderedSizeGeneratorVersion
                || value == OrderedSizeAstrophysicalGeneratorVersion
                || IsBirthSizeGenerator(value);
        }

        internal static bool IsBirthSizeGenerator(string value)
        {
            return value == BirthSizeGeneratorVersion
                || value == BirthSizeAstrophysicalGeneratorVersion;
        }

        /// <summary>
        /// Astrophysical stamps cut across the families, with one plain multiplier variant, one
        /// natural variant and one random-size variant.
        /// </summary>
        internal static bool IsAstrophysicalGenerator(string value)
        {
            return value == AstrophysicalGeneratorVersion
                || value == NaturalAstrophysicalGeneratorVersion
                || value == RandomSizeAstrophysicalGeneratorVersion
                || value == OrderedSizeAstrophysicalGeneratorVersion
                || value == BirthSizeAstrophysicalGeneratorVersion;
        }

        /// <summary>
        /// A linear scan over the four legacy radii, used only when size multipliers are off.
        /// </summary>
        public bool IsSupportedTerrestrialRadius() { return Contains(SupportedTerrestrialRadii, TerrestrialRadius); }
        /// <summary>
        /// Derived rather than stored: with the defaults, 14 bodies minus 5 moons gives 9
        /// primaries. If moons exceed bodies the result is negative, and the giant check in
        /// Validate then fails.
        /// </summary>
        public int PrimaryPlanetCount { get { return BodiesPerSystem - MoonsPerSystem; } }

        /// <summary>
        /// Checks run in order and the first failing Require throws. The null and name checks must
        /// therefore stay ahead of any use of the profile or its name.
        /// </summary>
        public static void Validate(P2Profile p)
        {
            Require(p != null, "profile", "generation profile is missing.");
            Require(!string.IsNullOrEmpty(p.Name), "profile.name", "profile name is missing.");
            // SafeName also caps the length at 64 characters; the empty case has already been
            // rejected above.
            Require(SafeName(p.Name), "profile.name", "profile name must be [A-Za-z0-9_.-] and at most 64 characters.");
            Require(p.PlanetaryLayout != null || !p.UsesNaturalLayout,
                    "profile.planetaryLayout", "the planetary layout is missing.");
            if (p.PlanetaryLayout != null)
            {
                Require(p.UsesNaturalLayout || p.GeneratorVersionStamp == GeneratorVersion,
                        "profile.generatorVersion", "the planetary layout requires the matching generator.");
                // The equality binds tighter than the ||, so only natural stamps are tested. For
                // them, membership in the random-size family must equal RandomizeAllSizes. For
                // example, titanworlds-layout-2 with a layout read as
                // titanworlds-planetary-layout-1 fails.
                Require(!p.UsesNaturalLayout || IsRandomSizeGenerator(p.GeneratorVersionStamp)
                        == p.PlanetaryLayout.RandomizeAllSizes,
                        "profile.planetaryLayout.version",
                        "The frozen layout and generator must use the same size rules.");
                // Layout profiles stop here, and the body, giant and radius fields below are
                // ignored for them. Passing false applies the non-birth feasibility rules.
                p.PlanetaryLayout.Validate(false);
                return;
            }
            Require(p.BodiesPerSystem >= MinimumBodies && p.BodiesPerSystem <= MaximumBodies,
                    "profile.bodiesPerSystem", "total bodies per system must be 10..18.");
            Require(p.GasGiantsPerSystem >= MinimumGasGiants && p.GasGiantsPerSystem <= MaximumGasGiants,
                    "profile.gasGiantsPerSystem", "the supported gas-giant count is 1 or 2 per system.");
            // In multiplier mode, half-step size multipliers replace the fixed gas-giant scale.
            // The upper bound reuses MinimumBodies, whose value is 10.
            if (p.UsesSizeMultipliers)
            {
                Require(p.TerrestrialSizeSteps >= 2 && p.TerrestrialSizeSteps <= MinimumBodies,
                        "profile.terrestrialSizeSteps",
                        "choose a rocky-primary multiplier from 1× to 5× in half steps.");
                Require(p.GiantSizeSteps >= 2 && p.GiantSizeSteps <= MinimumBodies,
                        "profile.giantSizeSteps",
                        "choose a gas/ice giant multiplier from 1× to 5× in half steps.");
            }
            else
            {
                Require(p.GasGiantScale >= MinimumGasScale && p.GasGiantScale <= MaximumGasScale,
                        "profile.gasGiantScale", "supported gas-giant scales are 9, 10 (vanilla 800) and 11.");
            }
            Require(p.MoonsPerSystem > 0, "profile.moonsPerSystem", "at least one moon is required (the birth moon).");
            Require(p.MaxMoonsPerParent > 0 && p.MaxMoonsPerParent <= MaximumMoonsPerParent, "profile.maxMoonsPerParent", "supported moons per parent are 1..3.");
            // The legacy radii apply only without multipliers; multiplier profiles keep MoonRadius
            // at 200, which FromJson forces.
            if (!p.UsesSizeMultipliers)
            {
                Require(p.IsSupportedTerrestrialRadius(), "profile.terrestrialRadius", "legacy terrestrial radii are 200, 260, 320 and 400; 510 is disabled.");
                Require(p.MoonRadius == 100, "profile.moonRadius", "legacy generation requires radius-100 moons.");
            }
            // Applies in every non-layout mode. FromJson never reads this field for multiplier
            // profiles, so it keeps its default of 200 there.
            Require(p.BirthPlanetRadius == 200, "profile.birthPlanetRadius", "P2 keeps the birth world at radius 200; custom birth sizes are not validated.");
            int primaryPlanets = p.PrimaryPlanetCount;
            // With the defaults: 9 primaries is at least 1 giant + 1 = 2, 9 does not exceed 9, and
            // a capacity of 9 × 3 = 27 moons covers the 5 moons.
            Require(primaryPlanets >= p.GasGiantsPerSystem + 1, "profile.bodies", "total bodies must leave at least one terrestrial planet besides the configured gas giants.");
            Require(primaryPlanets <= MaximumPrimaries, "profile.primaries", "primary-planet count exceeds the audited nine main-orbit slots.");
            int maxMoons = primaryPlanets * p.MaxMoonsPerParent;
            Require(p.MoonsPerSystem <= maxMoons, "profile.moons", "moon count exceeds the configured per-parent capacity.");
        }

        /// <summary>
        /// Accepts ASCII letters, digits, underscore, hyphen and dot only, so non-ASCII letters
        /// fail. Callers must pass a non-null string.
        /// </summary>
        private static bool SafeName(string value)
        {
            if (value.Length == 0 || value.Length > 64) return false;
            foreach (char c in value)
                if (!(c >= 'A' && c <= 'Z') && !(c >= 'a' && c <= 'z') && !(c >= '0' && c <= '9')
                    && c != '_' && c != '-' && c != '.') return false;
            return true;
        }
        private static bool Contains(int[] values, int value)
        {
            foreach (int candidate in values) if (candidate == value) return true;
            return false;
        }
        /// <summary>
        /// PlanetaryLayout and its parts use this too; the path names the offending JSON field in
        /// the thrown error.
        /// </summary>
        internal static void Require(bool condition, string path, string reason)
        {
            if (!condition) throw new TitanWorldsGenerationException("Profile", path, reason);
        }

        /// <summary>
        /// Writes the header first, then either the nested layout or the flat fields of the current
        /// mode, never both. The schema version uses the precedence FromJson checks: a layout gives
        /// 4, else astrophysical gives 3, else multiplier gives 2, else 1. So the default profile
        /// writes 1 and CreateNewGeneration writes 2.
        /// </summary>
        public JsonValue ToJson()
        {
            JsonValue doc = JsonValue.Object();
            doc.Add("schema", JsonValue.String(SchemaName));
            doc.Add("schemaVersion", JsonValue.Number(
                PlanetaryLayout != null ?
                    NaturalSchemaVersion : UsesAstrophysicalRules
                        ? AstrophysicalSchemaVersion
                        : UsesSizeMultipliers
                            ? MultiplierSchemaVersion
                            : SchemaVersion));
            doc.Add("layoutVersion", JsonValue.Number(LayoutVersion));
            doc.Add("generatorVersion", JsonValue.String(GeneratorVersionStamp));
            // Only the exact astrophysical stamp writes this flag, matching
            // AstrophysicalJsonFields; natural astrophysical stamps carry their rules in the stamp
            // alone.
            if (GeneratorVersionStamp == AstrophysicalGeneratorVersion)
                doc.Add("astrophysicalRules", JsonValue.Bool(true));
            doc.Add("name", JsonValue.String(Name));
            if (PlanetaryLayout != null)
            {
                doc.Add("planetaryLayout", PlanetaryLayout.ToJson());
                return doc;
            }
            doc.Add("bodiesPerSystem", JsonValue.Number(BodiesPerSystem));
            doc.Add("gasGiantsPerSystem", JsonValue.Number(GasGiantsPerSystem));
            // Each field is written only in the mode that reads it back, so the output passes the
            // unknown-field check in FromJson.
            if (!UsesSizeMultipliers) doc.Add("gasGiantScale", JsonValue.Number(GasGiantScale));
            doc.Add("moonsPerSystem", JsonValue.Number(MoonsPerSystem));
            doc.Add("maxMoonsPerParent", JsonValue.Number(MaxMoonsPerParent));
            if (UsesSizeMultipliers)
            {
                doc.Add("terrestrialSizeSteps", JsonValue.Number(TerrestrialSizeSteps));
                doc.Add("giantSizeSteps", JsonValue.Number(GiantSizeSteps));
            }
            else
            {
                doc.Add("terrestrialRadius", JsonValue.Number(TerrestrialRadius));
                doc.Add("moonRadius", JsonValue.Number(MoonRadius));
                doc.Add("birthPlanetRadius", JsonValue.Number(BirthPlanetRadius));
            }
            return doc;
        }

        /// <summary>
        /// Header checks come first, each throwing with its own path. Only then is a new profile
        /// built, filled from the detected mode's fields and passed through Validate, so every
        /// returned profile has passed Validate.
        /// </summary>
        public static P2Profile FromJson(JsonValue value)
        {
            string schema = value.Get("schema").AsString();
            if (schema != SchemaName)
                throw new TitanWorldsGenerationException("Profile", "profile.schema", "unsupported profile schema '" + schema + "'.");
            int schemaVersion = value.Get("schemaVersion").AsInt();
            if (schemaVersion != SchemaVersion && schemaVersion != MultiplierSchemaVersion
                && schemaVersion != AstrophysicalSchemaVersion && schemaVersion != NaturalSchemaVersion)
                throw new TitanWorldsGenerationException("Profile", "profile.schemaVersion", "unsupported profile schema version " + schemaVersion + ".");
            int layoutVersion = value.Get("layoutVersion").AsInt();
            if (layoutVersion != LayoutVersion)
                throw new TitanWorldsGenerationException("Profile", "profile.layoutVersion", "unsupported profile layout version " + layoutVersion + ".");
            string generatorVersion = value.Get("generatorVersion").AsString();
            if (!IsKnownGeneratorVersion(generatorVersion))
                throw new TitanWorldsGenerationException("Profile", "profile.generatorVersion", "unsupported profile generator version '" + generatorVersion + "'.");
            bool astrophysical = generatorVersion == AstrophysicalGeneratorVersion;
            bool natural = schemaVersion == NaturalSchemaVersion;
            // A multiplier stamp needs a schema above 1, the plain astrophysical stamp needs
            // exactly 3, and a natural stamp needs 4. Schema 4 also admits GeneratorVersion.
            // Example: titanworlds-gen-3 with schema 2 fails the first test, and
            // titanworlds-layout-1 with schema 2 fails the third.
            if (IsMultiplierGenerator(generatorVersion) != (schemaVersion != SchemaVersion)
                || astrophysical != (schemaVersion == AstrophysicalSchemaVersion)
                || IsNaturalGenerator(generatorVersion) && !natural
                || natural && !IsNaturalGenerator(generatorVersion)
                    && generatorVersion != GeneratorVersion)
                throw new TitanWorldsGenerationException("Profile", "profile.schemaVersion", "the size semantics require their matching profile schema.");
            // The plain astrophysical stamp must also carry astrophysicalRules set to true.
            if (astrophysical && !value.Get("astrophysicalRules").AsBool())
                throw new TitanWorldsGenerationException("Profile", "profile.astrophysicalRules", "the frozen generator requires astrophysical rules.");
            P2Profile p = new P2Profile();
            p.GeneratorVersionStamp = generatorVersion;
            p.Name = value.Get("name").AsString();
            // Natural documents have their member names checked before the layout is parsed, and
            // every flat field is skipped.
            if (natural)
            {
                foreach (KeyValuePair<string, JsonValue> entry in value.Members)
                    Require(NaturalJsonFields.Contains(entry.Key),
                            "profile." + entry.Key, "unknown profile field.");
                p.PlanetaryLayout = PlanetaryLayout.FromJson(value.Get("planetaryLayout"));
                Validate(p);
                return p;
            }
            p.BodiesPerSystem = value.Get("bodiesPerSystem").AsInt();
            p.GasGiantsPerSystem = value.Get("gasGiantsPerSystem").AsInt();
            // UsesSizeMultipliers already reflects the stamp assigned above, which is why the
            // stamp is set before any size field is read.
            if (!p.UsesSizeMultipliers) p.GasGiantScale = value.Get("gasGiantScale").AsInt();
            p.MoonsPerSystem = value.Get("moonsPerSystem").AsInt();
            p.MaxMoonsPerParent = value.Get("maxMoonsPerParent").AsInt();
            if (p.UsesSizeMultipliers)
            {
                p.TerrestrialSizeSteps = value.Get("terrestrialSizeSteps").AsInt();
                p.GiantSizeSteps = value.Get("giantSizeSteps").AsInt();
                // Multiplier documents carry no moon radius, and 200 matches CreateNewGeneration.
                // BirthPlanetRadius also stays at its default of 200.
                p.MoonRadius = 200;
            }
            else
            {
                p.TerrestrialRadius = value.Get("terrestrialRadius").AsInt();
                p.MoonRadius = value.Get("moonRadius").AsInt();
                p.BirthPlanetRadius = value.Get("birthPlanetRadius").AsInt();
            }
            // Selects the allowed names for the mode; any other member throws, including
            // astrophysicalRules in a non-astrophysical document.
            HashSet<string> expectedFields = astrophysical
                ? AstrophysicalJsonFields
                : p.UsesSizeMultipliers ? MultiplierJsonFields : LegacyJsonFields;
            foreach (KeyValuePair<string, JsonValue> entry in value.Members)
                if (!expectedFields.Contains(entry.Key))
                    throw new TitanWorldsGenerationException("Profile",
                        "profile." + entry.Key, "unknown profile field.");
            Validate(p);
            return p;
        }

        /// <summary>
        /// Must pass SafeName, and is written to JSON unchanged.
        /// </summary>
        public string Name = "default";

        // Logical-system shape. The default birth system = 9 primary planets
        // (incl. 1 gas/ice giant) + 5 moons = 14 bodies total. Legacy planet
        // radii are 200, 260, 320 and 400.
        public int BodiesPerSystem = 14;   // total bodies (planets + moons)
        public int GasGiantsPerSystem = 1;
        public int GasGiantScale = 10;   // 800-equivalent
        public int MoonsPerSystem = 5;     // total moons
        public int MaxMoonsPerParent = 3;

        // Absolute PlanetRadius of each terrestrial primary planet.
        public int TerrestrialRadius = 200;
        public int MoonRadius = 100; // radius-100 or radius-200 height field
        public int BirthPlanetRadius = 200;
        /// <summary>
        /// The default stamp selects the legacy rules. Setting another stamp switches which of
        /// these fields are read, written and checked.
        /// </summary>
        public string GeneratorVersionStamp = ScaledGeneratorVersion;

        // Size multipliers in half steps: 2 = 1×, 10 = 5×.
        public int TerrestrialSizeSteps = 2;
        public int GiantSizeSteps = 2;
        public static readonly int[] SupportedTerrestrialRadii = { 200, 260, 320, 400 };
        /// <summary>
        /// Exact member sets per mode, compared ordinally so key case matters; FromJson rejects any
        /// member outside the chosen set.
        /// </summary>
        internal static readonly HashSet<string> LegacyJsonFields =
            new HashSet<string>(new[] { "schema", "schemaVersion", "layoutVersion", "generatorVersion",
                "name", "bodiesPerSystem", "gasGiantsPerSystem", "gasGiantScale", "moonsPerSystem",
                "maxMoonsPerParent", "terrestrialRadius", "moonRadius", "birthPlanetRadius" },
                StringComparer.Ordinal);
        internal static readonly HashSet<string> MultiplierJsonFields =
            new HashSet<string>(new[] { "schema", "schemaVersion", "layoutVersion", "generatorVersion",
                "name", "bodiesPerSystem", "gasGiantsPerSystem", "moonsPerSystem",
                "maxMoonsPerParent", "terrestrialSizeSteps", "giantSizeSteps" },
                StringComparer.Ordinal);
        /// <summary>
        /// The multiplier set plus astrophysicalRules.
        /// </summary>
        private static readonly HashSet<string> AstrophysicalJsonFields =
            new HashSet<string>(MultiplierJsonFields, StringComparer.Ordinal)
            { "astrophysicalRules" };
        /// <summary>
        /// Natural documents hold only the header, the name and the nested layout.
        /// </summary>
        internal static readonly HashSet<string> NaturalJsonFields =
            new HashSet<string>(new[] { "schema", "schemaVersion", "layoutVersion",
                "generatorVersion", "name", "planetaryLayout" }, StringComparer.Ordinal);
    }
}
