/*
 * Converts new-game settings to and from the versioned user-profile JSON and refuses anything it
 * does not fully recognise. Serialize rejects retired wide multi-star designs and the
 * virtual-anchor choice, validates the settings, and writes the lowest schema version whose
 * features the settings actually use. Parse enforces a size limit and reads the schema version
 * first. From that version it decides which root fields are allowed, which mode is legal, whether
 * a master design follows and whether the layout must use size multipliers. It then validates the
 * rebuilt settings. Every failure is reported as a UserProfileFormatException carrying an error
 * kind and, where possible, the offending field.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;

namespace TitanWorlds.Configuration
{
    /// <summary>
    /// Serializes and strictly parses the only supported user-profile JSON form.
    /// </summary>
    public static class UserProfileJson
    {
        /// <summary>
        /// Files whose schema member differs from this string are rejected as WrongSchema before
        /// their version is examined.
        /// </summary>
        public const string Schema = "titanworlds-user-profile";
        public const int SchemaVersion = 1;
        public const int MasterSchemaVersion = 2;
        public const int MultiplierSchemaVersion = 3;
        public const int MultiplierMasterSchemaVersion = 4;
        public const int BarycentricMasterSchemaVersion = 5;
        public const int CentralMasterSchemaVersion = 6;
        public const int GalacticMasterSchemaVersion = 7;
        public const int VariedSurfaceMasterSchemaVersion = 8;
        public const int AstrophysicalSchemaVersion = 9;
        public const int NaturalLayoutSchemaVersion = 10;
        public const int RandomSizeSchemaVersion = 11;
        /// <summary>
        /// The limit counts characters, not bytes; UserProfileStore also derives its byte limit for
        /// files from this value.
        /// </summary>
        public const int MaximumLength = 16 * 1024;

        /// <summary>
        /// Root members allowed for versions 1 and 3, which carry no master design.
        /// </summary>
        private static readonly HashSet<string> Fields = new HashSet<string>(StringComparer.Ordinal)
        {
            "schema", "schemaVersion", "mode", "expanded", "seed", "starCount", "layout"
        };

        /// <summary>
        /// Root members allowed for the barycentric family (2, 4 to 8), which adds the master
        /// design.
        /// </summary>
        private static readonly HashSet<string> MasterFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "schema", "schemaVersion", "mode", "expanded", "seed", "starCount", "layout", "master"
        };

        // variedSurface is additive under the existing astrophysical identity so pre-catalogue explicit
        // astrophysical designs replay unchanged. Uniform designs keep their established bytes by omitting it.
        private static readonly HashSet<string> AstrophysicalFields =
            new HashSet<string>(MasterFields, StringComparer.Ordinal) { "astrophysicalRules", "variedSurface" };

        /// <summary>
        /// Throws an error instead of returning partial JSON, so every string returned here can be
        /// read back by Parse.
        /// </summary>
        public static string Serialize(NewGameSettings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            // The retirement check runs before Validate, so a wide multi-star master reports
            // WideMasterRetired rather than a generic validation failure.
            if (settings.Mode == GenerationMode.Master &&
                settings.Master?.Stars?.Length > 1 && !settings.Master.IsCentral)
                throw WideMasterRetired();
            settings.Validate();
            if (settings.VirtualAnchor)
            {
                throw new Validation.TitanWorldsGenerationException(
                    "Profile", "virtualAnchor",
                    "The experimental virtual-anchor choice is selected for one new world. " +
                    "Turn it off before saving or exporting a user profile.");
            }

            var isMaster = settings.Mode == GenerationMode.Master;
            var value = JsonValue.Object()
                .Add("schema", JsonValue.String(Schema))
                .Add("schemaVersion", JsonValue.Number(ComputeSchemaVersion(settings, isMaster)))
                .Add("mode", JsonValue.String(isMaster ? "master" : settings.Mode == GenerationMode.Simple ? "simple" : "expert"))
                .Add("expanded", JsonValue.Bool(settings.Expanded))
                .Add("seed", JsonValue.Number(settings.Seed))
                .Add("starCount", JsonValue.Number(settings.StarCount))
                .Add("layout", settings.Layout.ToJson());
            // Only master mode writes a master member, which matches the barycentric and
            // astrophysical field sets Parse requires for master mode.
            if (isMaster) value.Add("master", MasterDesignJson.ToJson(settings.Master));
            // A planetary-ensemble layout is its own identity and still reports no explicit field,
            // so its absence from the legacy layout members never forces the uniform form.
            if (settings.AstrophysicalRules.HasValue || settings.Layout.PlanetaryLayout != null)
            {
                // When only a planetary layout triggers this branch, a null AstrophysicalRules is
                // written as false, so it comes back from Parse as false rather than null.
                value.Add("astrophysicalRules", JsonValue.Bool(settings.AstrophysicalRules == true));
                // Parse accepts variedSurface only under version 9, so it is left out whenever a
                // planetary layout will select version 10 or 11.
                if (settings.Layout.PlanetaryLayout == null &&
                    settings.Master?.UsesVariedSurface == true && isMaster)
                    value.Add("variedSurface", JsonValue.Bool(true));
            }
            return value.ToJson(true);
        }

        /// <summary>
        /// Picks the first matching feature in priority order. For example, a planetary layout with
        /// RandomizeAllSizes gives 11 and one without gives 10; explicit astrophysical rules give
        /// 9; a master design using varied surface gives 8, galaxy multiplicity 7, central 6,
        /// otherwise 4 with size multipliers or 2 without; a non-master layout gives 3 with
        /// multipliers or 1 without.
        /// </summary>
        private static int ComputeSchemaVersion(NewGameSettings settings, bool isMaster)
        {
            if (settings.Layout.PlanetaryLayout != null)
                return settings.Layout.PlanetaryLayout.RandomizeAllSizes
                    ? RandomSizeSchemaVersion : NaturalLayoutSchemaVersion;
            if (settings.AstrophysicalRules.HasValue) return AstrophysicalSchemaVersion;
            if (isMaster)
            {
                // Settings.Master is dereferenced without a null check here, so master mode needs
                // a master design; Serialize calls Validate before this runs.
                if (settings.Master.UsesVariedSurface) return VariedSurfaceMasterSchemaVersion;
                if (settings.Master.UsesGalaxyMultiplicity) return GalacticMasterSchemaVersion;
                if (settings.Master.IsCentral) return CentralMasterSchemaVersion;
                return settings.Layout.UsesSizeMultipliers
                    ? MultiplierMasterSchemaVersion
                    : MasterSchemaVersion;
            }
            return settings.Layout.UsesSizeMultipliers ? MultiplierSchemaVersion : 1;
        }

        /// <summary>
        /// Checks run in a fixed order: size, emptiness, JSON syntax, schema identity, version,
        /// known fields, mode, then the individual fields. The first problem found decides which
        /// error kind the caller sees.
        /// </summary>
        public static NewGameSettings Parse(string json)
        {
            // The length check runs before the byte-order mark is removed, so a leading U+FEFF
            // counts toward the limit.
            if (json != null && json.Length > MaximumLength)
                throw new UserProfileFormatException(UserProfileFormatError.TooLarge,
                    "The configuration is too large. Copy a JSON export from Titan Worlds.");
            // Load decodes without byte-order-mark detection, so a BOM reaches this method as a
            // leading U+FEFF character and is dropped here.
            if (json != null && json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);
            if (string.IsNullOrWhiteSpace(json))
                throw new UserProfileFormatException(UserProfileFormatError.Empty,
                    "No configuration JSON was found. Copy a JSON export from Titan Worlds.");

            JsonValue root;
            try
            {
                // Parsing with the argument 9 is kept only when the root is an object whose
                // numeric schemaVersion is 10 or 11. Every other input is parsed again with 5, so
                // older versions never benefit from the larger argument.
                root = JsonValue.Parse(json, 9);
                if (root.Type != JsonValue.Kind.Object ||
                    !root.TryGet("schemaVersion", out var nativeVersion) ||
                    nativeVersion.Type != JsonValue.Kind.Number ||
                    (nativeVersion.NumberValue != NaturalLayoutSchemaVersion &&
                     nativeVersion.NumberValue != RandomSizeSchemaVersion))
                    root = JsonValue.Parse(json, 5);
            }
            catch (FormatException ex)
            {
                throw new UserProfileFormatException(UserProfileFormatError.MalformedJson,
                    "The configuration JSON could not be read. Copy the complete JSON export and try again.", null, ex);
            }
            if (!root.TryGet("schema", out var schema) || schema.Type != JsonValue.Kind.String ||
                schema.AsString() != Schema)
                throw new UserProfileFormatException(UserProfileFormatError.WrongSchema,
                    "The JSON is not a Titan Worlds user configuration. Copy a JSON export from Titan Worlds.");
            // A non-numeric version surfaces as InvalidField for schemaVersion through Read, not
            // as UnsupportedVersion.
            var schemaVersion = Read(root, "schemaVersion", value => value.AsInt());
            var isNaturalLayout = schemaVersion == NaturalLayoutSchemaVersion ||
                schemaVersion == RandomSizeSchemaVersion;
            var isAstrophysical = isNaturalLayout || schemaVersion == AstrophysicalSchemaVersion;
            // In the astrophysical versions (9 to 11) the version number no longer implies central
            // or galactic masters, so the presence of those members inside the master object
            // decides instead.
            var masterJson = isAstrophysical && root.Has("master") ? root.Get("master") : null;
            var isCentral = schemaVersion == CentralMasterSchemaVersion || masterJson?.Has("central") == true;
            var hasGalaxy = schemaVersion == GalacticMasterSchemaVersion ||
                schemaVersion == VariedSurfaceMasterSchemaVersion ||
                masterJson?.Has("galactic") == true;
            // For example, a version 9 file with variedSurface true sets this flag; in a version
            // 10 file the flag stays false, and the check below then rejects the member.
            var hasVariedSurface =
                schemaVersion == VariedSurfaceMasterSchemaVersion ||
                (!isNaturalLayout && isAstrophysical && root.Has("variedSurface") &&
                    Read(root, "variedSurface", value => value.AsBool()));
            var isBarycentricMaster = schemaVersion == BarycentricMasterSchemaVersion;
            // Any master object in an astrophysical file, or version 2, 4, 5, 6, 7 or 8, puts the
            // file in the master family. For example, version 4 is barycentric and multiplier
            // while version 2 is barycentric only.
            var isBarycentric = masterJson != null || hasGalaxy || isCentral || isBarycentricMaster ||
                schemaVersion == MasterSchemaVersion || schemaVersion == MultiplierMasterSchemaVersion;
            var isMultiplier = hasGalaxy || isCentral || schemaVersion == MultiplierSchemaVersion ||
                schemaVersion == MultiplierMasterSchemaVersion;
            // Versions that match no family, such as 0 or 12, stop here before any field is read.
            if (!isAstrophysical && !isBarycentric && schemaVersion != 1 && schemaVersion != MultiplierSchemaVersion)
                throw UnsupportedVersion("schemaVersion");
            RequireKnownFields(root, isAstrophysical ? AstrophysicalFields : isBarycentric ? MasterFields : Fields);
            // variedSurface is legal only as true in a version 9 file whose master object has a
            // galactic member, which is the only form Serialize writes.
            if (isAstrophysical && root.Has("variedSurface") &&
                (!hasVariedSurface || !hasGalaxy))
                throw InvalidField("variedSurface");

            // A recognised mode that does not fit the version family, such as simple in a version
            // 4 file, is reported as an unsupported version; only an unrecognised mode string is
            // an invalid field.
            var mode = Read(root, "mode", value => value.AsString()) switch
            {
                "simple" when !isBarycentric => GenerationMode.Simple,
                "expert" when !isBarycentric => GenerationMode.Expert,
                "master" when isBarycentric => GenerationMode.Master,
                "simple" => throw UnsupportedVersion("schemaVersion"),
                "expert" => throw UnsupportedVersion("schemaVersion"),
                "master" => throw UnsupportedVersion("schemaVersion"),
                _ => throw InvalidField("mode")
            };
            // This check runs after the mode switch, so a version 5 file with a simple mode
            // reports UnsupportedVersion instead of WideMasterRetired.
            if (isBarycentricMaster) throw WideMasterRetired();
            var settings = new NewGameSettings { Mode = mode };
            settings.Expanded = Read(root, "expanded", value => value.AsBool());
            settings.Seed = Read(root, "seed", value => value.AsInt());
            settings.StarCount = Read(root, "starCount", value => value.AsInt());
            settings.AstrophysicalRules = isAstrophysical
                ? Read(root, "astrophysicalRules", value => value.AsBool())
                : (bool?)null;
            settings.Layout = Read(root, "layout", ReadLayout);
            // Versions 10 and 11 require a planetary layout and every other version forbids one.
            // Within those two versions, RandomizeAllSizes must be true for 11 and false for 10.
            if (isNaturalLayout != (settings.Layout.PlanetaryLayout != null) ||
                (isNaturalLayout && settings.Layout.PlanetaryLayout.RandomizeAllSizes !=
                    (schemaVersion == RandomSizeSchemaVersion)))
                throw UnsupportedVersion("layout.schemaVersion");
            if (isBarycentric)
            {
                settings.Master = Read(root, "master", value => MasterDesignJson.FromJson(
                    value, isCentral, hasGalaxy, hasVariedSurface));
                // Astrophysical files carry no version that marks a design as central, so a
                // non-central multi-star master is refused here after reading.
                if (!settings.Master.IsCentral && settings.Master.Stars.Length > 1) throw WideMasterRetired();
            }
            // Before version 9, whether the layout uses size multipliers must match the version.
            // For example, a version 3 file whose layout has no multipliers is refused.
            if (!isAstrophysical && isMultiplier != settings.Layout.UsesSizeMultipliers)
                throw UnsupportedVersion("layout.generatorVersion");
            // Validate runs last, so the model's own rules are applied only to settings that have
            // already passed every format check.
            settings.Validate();
            return settings;
        }

        /// <summary>
        /// The layout's own schemaVersion picks the allowed member set: 4 uses the natural set, 2
        /// the multiplier set, and any other value the legacy set. Any FormatException raised in
        /// here that is not already a UserProfileFormatException reaches the caller as InvalidField
        /// for layout through Read.
        /// </summary>
        private static P2Profile ReadLayout(JsonValue layout)
        {
            if (layout.Type != JsonValue.Kind.Object)
                throw InvalidField("layout");
            string rejectedDataPath;
            HashSet<string> layoutFields;
            switch (layout.Get("schemaVersion").AsInt())
            {
                case 4:
                    layoutFields = P2Profile.NaturalJsonFields;
                    break;
                case 2:
                    layoutFields = P2Profile.MultiplierJsonFields;
                    break;
                default:
                    layoutFields = P2Profile.LegacyJsonFields;
                    break;
            }
            RequireKnownFields(layout, layoutFields, "layout");
            P2Profile parsedLayout;
            // The exception filter assigns rejectedDataPath while it tests it. Only schema or
            // version rejections are turned into UnsupportedVersion; for example,
            // profile.layoutVersion becomes layout.layoutVersion. Every other generation error
            // propagates unchanged.
            try { parsedLayout = P2Profile.FromJson(layout); }
            catch (Validation.TitanWorldsGenerationException exception) when (
                (rejectedDataPath = exception.DataPath) == "profile.schema" ||
                rejectedDataPath == "profile.schemaVersion" || rejectedDataPath == "profile.layoutVersion" ||
                rejectedDataPath == "profile.generatorVersion")
            {
                throw UnsupportedVersion("layout." + rejectedDataPath.Substring("profile.".Length));
            }
            // A layout without size multipliers is accepted only when its generator stamp is
            // exactly titanworlds-gen-3.
            if (!parsedLayout.UsesSizeMultipliers && parsedLayout.GeneratorVersionStamp != "titanworlds-gen-3")
                throw UnsupportedVersion("layout.generatorVersion");
            return parsedLayout;
        }

        /// <summary>
        /// Exceptions already of type UserProfileFormatException pass through unwrapped, so a
        /// specific kind raised by a nested reader is not hidden behind a generic InvalidField.
        /// </summary>
        private static T Read<T>(JsonValue obj, string field, Func<JsonValue, T> convert)
        {
            try { return convert(obj.Get(field)); }
            catch (FormatException ex) when (!(ex is UserProfileFormatException)) { throw InvalidField(field, ex); }
        }

        private static UserProfileFormatException UnsupportedVersion(string field) =>
            new UserProfileFormatException(UserProfileFormatError.UnsupportedVersion,
                "This configuration version is unsupported. Check the Titan Worlds version that exported it.", field);

        private static UserProfileFormatException WideMasterRetired() =>
            new UserProfileFormatException(UserProfileFormatError.WideMasterRetired,
                "Wide multi-star new-game designs are retired. Choose a central multi-star template in Master mode.",
                "master");

        private static UserProfileFormatException InvalidField(string field, Exception inner = null) =>
            new UserProfileFormatException(UserProfileFormatError.InvalidField,
                "The configuration field " + field + " is missing or invalid. Check the JSON export and try again.", field, inner);

        /// <summary>
        /// The field argument names the nested object in the error and is null at the root. The
        /// first unknown member found stops the parse.
        /// </summary>
        private static void RequireKnownFields(JsonValue obj, HashSet<string> fields, string field = null)
        {
            foreach (var pair in obj.Members)
                if (!fields.Contains(pair.Key))
                    throw new UserProfileFormatException(UserProfileFormatError.UnknownField,
                        "The JSON contains fields this Titan Worlds version does not recognize. Check the exporting version.", field);
        }
    }
}
