/*
 * Converts new-game settings to and from a versioned JSON profile object. Serialize validates the
 * settings, refuses wide multi-star Master designs and the virtual-anchor choice, writes the
 * members, and stamps the schemaVersion chosen by ComputeSchemaVersion from the features in use.
 * Parse works the other way. It caps the input size, strips a leading byte-order mark and parses
 * the text. It then infers feature flags from schemaVersion and the members present, checks the
 * allowed member set and the mode against those flags, and reads the layout and master design.
 * Last, it confirms that their contents agree with the declared version. Every rejection is a
 * UserProfileFormatException carrying an error kind and, where known, the field path.
 */
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;
using TitanWorlds.Validation;
using System;
using System.Collections.Generic;

namespace TitanWorlds.Configuration
{
    /// <summary>JSON adapter for portable user profiles. It never accesses files or Unity state.</summary>
    public static class UserProfileJson
    {
        public const string Schema = "titanworlds-user-profile";
        /// <summary>
        /// Each version marks the newest feature a profile uses; Serialize emits exactly one of
        /// them, and Parse accepts 5 only to report it as retired.
        /// </summary>
        public const int SchemaVersion = 1, MasterSchemaVersion = 2, MultiplierSchemaVersion = 3;
        public const int MultiplierMasterSchemaVersion = 4, BarycentricMasterSchemaVersion = 5, CentralMasterSchemaVersion = 6;
        public const int GalacticMasterSchemaVersion = 7, VariedSurfaceMasterSchemaVersion = 8;
        public const int AstrophysicalSchemaVersion = 9;
        public const int NaturalLayoutSchemaVersion = 10;
        public const int RandomSizeSchemaVersion = 11;
        public const int OrderedSizeSchemaVersion = 12;
        public const int BirthSizeSchemaVersion = 13;
        /// <summary>
        /// Counted in characters of JSON text, including any byte-order mark; the store reads one
        /// character past this so oversized files still reach the TooLarge check.
        /// </summary>
        public const int MaximumLength = 16 * 1024;
        static readonly HashSet<string> Fields = new HashSet<string>(StringComparer.Ordinal) { "schema","schemaVersion","mode","expanded","seed","starCount","layout" };
        static readonly HashSet<string> MasterFields = new HashSet<string>(StringComparer.Ordinal) { "schema","schemaVersion","mode","expanded","seed","starCount","layout","master" };
        /// <summary>
        /// Used for versions 9 to 13, so these two optional members are allowed even when the
        /// profile is not in Master mode.
        /// </summary>
        static readonly HashSet<string> AstrophysicalFields = new HashSet<string>(MasterFields, StringComparer.Ordinal) { "astrophysicalRules", "variedSurface" };
        public static string Serialize(NewGameSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // Checked before Validate so that a wide multi-star design gets the specific
            // retired-design error first.
            if (settings.Mode == GenerationMode.Master
                && settings.Master?.Stars?.Length > 1 && !settings.Master.IsCentral)
                throw WideMasterRetired();
            settings.Validate();
            if (settings.VirtualAnchor)
                throw new TitanWorldsGenerationException("Profile", "virtualAnchor",
                    "The experimental virtual-anchor choice is selected for one new world. Turn it off before saving or exporting a user profile.");
            bool isMaster = settings.Mode == GenerationMode.Master;
            JsonValue value = JsonValue.Object().Add("schema", JsonValue.String(Schema))
                .Add("schemaVersion", JsonValue.Number(ComputeSchemaVersion(settings, isMaster)))
                .Add("mode", JsonValue.String(isMaster
                    ? "master" : settings.Mode == GenerationMode.Simple ? "simple" : "expert"))
                .Add("expanded", JsonValue.Bool(settings.Expanded))
                .Add("seed", JsonValue.Number(settings.Seed))
                .Add("starCount", JsonValue.Number(settings.StarCount))
                .Add("layout", settings.Layout.ToJson());
            if (isMaster) value.Add("master", MasterDesignJson.ToJson(settings.Master));
            // The rules flag is written whenever a value is set or a planetary layout exists; with
            // a planetary layout but no value, false is written.
            if (settings.AstrophysicalRules.HasValue || settings.Layout.PlanetaryLayout != null) {
                value.Add("astrophysicalRules",
                    JsonValue.Bool(settings.AstrophysicalRules.GetValueOrDefault()));
                // Only non-planetary Master profiles can carry variedSurface, because Parse
                // rejects the member for versions 10 to 13.
                if (settings.Layout.PlanetaryLayout == null
                    && settings.Master?.UsesVariedSurface == true && isMaster)
                    value.Add("variedSurface", JsonValue.Bool(true));
            }
            return value.ToJson(true);
        }

        /// <summary>
        /// Birth size outranks ordered sizes, which outrank random sizes. Example: a layout with
        /// both OrderParentSizes and RandomizeAllSizes set gets 12.
        /// </summary>
        static int PlanetarySchemaVersion(PlanetaryLayout layout)
        => layout.UsesBirthSize ? BirthSizeSchemaVersion
            : layout.OrderParentSizes ? OrderedSizeSchemaVersion
            : layout.RandomizeAllSizes ? RandomSizeSchemaVersion
            : NaturalLayoutSchemaVersion;

        /// <summary>
        /// Takes a double because JSON numbers arrive as doubles, so 10.0 matches but 10.5 does
        /// not.
        /// </summary>
        static bool IsNaturalSchemaVersion(double version)
            => version == NaturalLayoutSchemaVersion
            || version == RandomSizeSchemaVersion
            || version == OrderedSizeSchemaVersion || version == BirthSizeSchemaVersion;
        /// <summary>
        /// Tests run from newest feature to oldest, so the first match wins. Example: a central
        /// Master design without a planetary layout or rules value returns 6, even if it also uses
        /// size multipliers.
        /// </summary>
        static int ComputeSchemaVersion(NewGameSettings settings, bool isMaster)
        {
            if (settings.Layout.PlanetaryLayout != null)
                return PlanetarySchemaVersion(settings.Layout.PlanetaryLayout);
            if (settings.AstrophysicalRules.HasValue) return AstrophysicalSchemaVersion;
            if (isMaster) {
                if (settings.Master.UsesVariedSurface) return VariedSurfaceMasterSchemaVersion;
                if (settings.Master.UsesGalaxyMultiplicity) return GalacticMasterSchemaVersion;
                if (settings.Master.IsCentral) return CentralMasterSchemaVersion;
                return settings.Layout.UsesSizeMultipliers
                    ? MultiplierMasterSchemaVersion : MasterSchemaVersion;
            }
            return settings.Layout.UsesSizeMultipliers ? MultiplierSchemaVersion : SchemaVersion;
        }
        public static NewGameSettings Parse(string json)
        {
            // The length is checked before the byte-order mark is removed, so the mark counts
            // toward the limit.
            if (json != null && json.Length > MaximumLength) throw new UserProfileFormatException(UserProfileFormatError.TooLarge, "The configuration is too large. Copy a JSON export from Titan Worlds.", null);
            if (!string.IsNullOrEmpty(json) && json[0] == '\uFEFF') json = json.Substring(1);
            if (string.IsNullOrWhiteSpace(json)) throw new UserProfileFormatException(UserProfileFormatError.Empty, "No configuration JSON was found. Copy a JSON export from Titan Worlds.", null);
            JsonValue root;
            try {
                // Text whose root is an object with a natural-layout schemaVersion keeps this
                // first parse; anything else is parsed again with 5. If the first parse throws,
                // the input is reported as malformed without a second attempt.
                root = JsonValue.Parse(json, 9);
                JsonValue recognized;
                if (root.Type != JsonValue.Kind.Object
                    || !root.TryGet("schemaVersion", out recognized)
                    || recognized.Type != JsonValue.Kind.Number || !IsNaturalSchemaVersion(recognized.NumberValue))
                    root = JsonValue.Parse(json, 5);
            }
            catch (FormatException exception) { throw new UserProfileFormatException(UserProfileFormatError.MalformedJson, "The configuration JSON could not be read. Copy the complete JSON export and try again.", null, exception); }
            JsonValue schema;
            if (!root.TryGet("schema", out schema) || schema.Type != JsonValue.Kind.String || schema.AsString() != Schema) throw new UserProfileFormatException(UserProfileFormatError.WrongSchema, "The JSON is not a Titan Worlds user configuration. Copy a JSON export from Titan Worlds.", null);
            // Read turns a non-integer schemaVersion into InvalidField rather than
            // UnsupportedVersion.
            int version = Read(root, "schemaVersion", value => value.AsInt());
            bool natural = IsNaturalSchemaVersion(version);
            // Versions 9 to 13 all carry astrophysicalRules; only these look at the master member
            // to infer Master mode.
            bool astrophysical = natural || version == AstrophysicalSchemaVersion;
            JsonValue masterPayload = astrophysical && root.Has("master") ? root.Get("master") : null;
            // Older versions encode central and galactic designs in the version number, while
            // astrophysical versions mark them with members inside the master object.
            bool central = version == CentralMasterSchemaVersion
                || masterPayload?.Has("central") == true;
            bool variedSurface = version == VariedSurfaceMasterSchemaVersion
                || (!natural && astrophysical && root.Has("variedSurface") && Read(root,
                    "variedSurface", value => value.AsBool()));
            bool galactic = version == GalacticMasterSchemaVersion
                || version == VariedSurfaceMasterSchemaVersion
                || masterPayload?.Has("galactic") == true;
            bool retiredWide = version == BarycentricMasterSchemaVersion;
            // Example: version 4 has no master-specific member check but is still Master because
            // of its number.
            bool isMaster = masterPayload != null || galactic || central
                || retiredWide || version == MasterSchemaVersion
                || version == MultiplierMasterSchemaVersion;
            bool usesMultipliers = galactic || central
                || version == MultiplierSchemaVersion
                || version == MultiplierMasterSchemaVersion;
            // Catches every version no flag claims. Example: version 14 sets no flag and fails
            // here, while version 5 passes through isMaster and is rejected later as retired.
            if (!astrophysical && !isMaster && version != SchemaVersion && version != MultiplierSchemaVersion) throw UnsupportedVersion("schemaVersion");
            // Only extra members are rejected here; missing required ones fail later when Read
            // finds them absent.
            RequireKnownFields(root, astrophysical ? AstrophysicalFields : isMaster ? MasterFields : Fields, null);
            // variedSurface is only allowed when its value is true in a non-natural astrophysical
            // profile whose master design is galactic.
            if (astrophysical && root.Has("variedSurface")
                && (!variedSurface || !galactic)) throw InvalidField("variedSurface");
            GenerationMode mode;
            string name = Read(root, "mode", value => value.AsString());
            // A known mode that disagrees with the inferred Master flag is reported as a version
            // problem. Example: version 1 with mode "master" fails as UnsupportedVersion.
            if (name != "simple" && name != "expert" && name != "master") throw InvalidField("mode");
            if (name == "simple" && !isMaster) mode = GenerationMode.Simple;
            else if (name == "expert" && !isMaster) mode = GenerationMode.Expert;
            else if (name == "master" && isMaster) mode = GenerationMode.Master;
            else throw UnsupportedVersion("schemaVersion");
            // Runs after the mode check, so a version-5 file with a non-master mode reports
            // UnsupportedVersion instead.
            if (retiredWide) throw WideMasterRetired();
            // AstrophysicalRules stays null for versions before 9 and is required from 9 on.
            var settings = new NewGameSettings { Mode = mode,
                Expanded = Read(root, "expanded", value => value.AsBool()),
                Seed = Read(root, "seed", value => value.AsInt()),
                StarCount = Read(root, "starCount", value => value.AsInt()),
                AstrophysicalRules = astrophysical ? Read(root, "astrophysicalRules",
                    value => value.AsBool()) : (bool?)null,
                Layout = Read(root, "layout", ReadLayout) };
            // A planetary layout must appear exactly when the version is natural, and its features
            // must map to the same version. Example: version 10 with a birth-size layout computes
            // 13 and fails.
            if (natural != (settings.Layout.PlanetaryLayout != null)
                || (natural && version != PlanetarySchemaVersion(
                    settings.Layout.PlanetaryLayout)))
                throw UnsupportedVersion("layout.schemaVersion");
            if (isMaster) {
                // The inferred flags tell the master reader which design features to expect.
                settings.Master = Read(root, "master", value =>
                    MasterDesignJson.FromJson(value, central, galactic, variedSurface));
                // Repeats the serializer's rule, because a design can parse as non-central yet
                // list several stars.
                if (!settings.Master.IsCentral
                    && settings.Master.Stars.Length > 1) throw WideMasterRetired();
            }
            // Before version 9, multiplier use is part of the version number. Example: version 3
            // with a layout lacking multipliers fails.
            if (!astrophysical && usesMultipliers != settings.Layout.UsesSizeMultipliers)
                throw UnsupportedVersion("layout.generatorVersion");
            settings.Validate();
            return settings;
        }
        /// <summary>
        /// The layout's own schemaVersion picks the allowed member set: 2 selects multiplier
        /// fields, 4 selects natural fields, and any other value selects the legacy set.
        /// </summary>
        static P2Profile ReadLayout(JsonValue layout)
        {
            if (layout.Type != JsonValue.Kind.Object) throw InvalidField("layout");
            P2Profile profile;
            RequireKnownFields(layout, layout.Get("schemaVersion").AsInt() == 2 ? P2Profile.MultiplierJsonFields
                : layout.Get("schemaVersion").AsInt() == 4 ? P2Profile.NaturalJsonFields
                : P2Profile.LegacyJsonFields, "layout");
            try { profile = P2Profile.FromJson(layout); }
            // Preserve unknown layout-provenance codes as profile mismatch, not malformed JSON.
            catch (TitanWorldsGenerationException exception) when (exception.DataPath == "profile.schema" || exception.DataPath == "profile.schemaVersion" || exception.DataPath == "profile.layoutVersion" || exception.DataPath == "profile.generatorVersion") { throw UnsupportedVersion("layout." + exception.DataPath.Substring("profile.".Length)); }
            // Layouts without size multipliers must carry the gen-3 generator stamp.
            if (!profile.UsesSizeMultipliers && profile.GeneratorVersionStamp != "titanworlds-gen-3") throw UnsupportedVersion("layout.generatorVersion");
            return profile;
        }
        /// <summary>
        /// Errors already typed as profile errors by nested reads pass through unchanged, keeping
        /// their more precise field path.
        /// </summary>
        static T Read<T>(JsonValue obj, string field, Func<JsonValue,T> convert) { try { return convert(obj.Get(field)); } catch (FormatException exception) when (!(exception is UserProfileFormatException)) { throw InvalidField(field, exception); } }
        static UserProfileFormatException UnsupportedVersion(string field) { return new UserProfileFormatException(UserProfileFormatError.UnsupportedVersion, "This configuration version is unsupported. Check the Titan Worlds version that exported it.", field); }
        static UserProfileFormatException WideMasterRetired() { return new UserProfileFormatException(UserProfileFormatError.WideMasterRetired, "Wide multi-star new-game designs are retired. Choose a central multi-star template in Master mode.", "master"); }
        static UserProfileFormatException InvalidField(string field, Exception inner = null) { return new UserProfileFormatException(UserProfileFormatError.InvalidField, "The configuration field " + field + " is missing or invalid. Check the JSON export and try again.", field, inner); }
        /// <summary>
        /// The field argument names the object being checked, null for the root and "layout" for
        /// the layout, not the unknown member.
        /// </summary>
        static void RequireKnownFields(JsonValue obj, HashSet<string> fields, string field) { foreach (var member in obj.Members) if (!fields.Contains(member.Key)) throw new UserProfileFormatException(UserProfileFormatError.UnknownField, "The JSON contains fields this Titan Worlds version does not recognize. Check the exporting version.", field); }
    }
}
