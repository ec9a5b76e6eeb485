/*
 * Turns a GalaxySnapshot into one JSON string whose members are written in a fixed order, and
 * hashes such a string with SHA-256 as lowercase hex. WriteSnapshot walks the snapshot top-down
 * through a single DeterministicJsonWriter: the input block via WriteInput, then each star via
 * WriteStar, which writes each of its planets via WritePlanet. Null input, star or planet entries
 * still produce an empty object, and null star or planet lists produce an empty array, so no
 * position in the output is dropped. An optional pre-serialised fragment can be spliced in under
 * "p2", and WriteExpandedFragment builds one such fragment. Hash encodes the given text as strict
 * UTF-8 before hashing it.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TitanWorlds.Models;

namespace TitanWorlds.Diagnostics
{
    /// <summary>
    /// Canonical, UI-independent snapshot serialisation. Field order at each explicit object
    /// boundary is the serialized schema order.
    /// </summary>
    public static class SnapshotJson
    {
        /// <summary>
        /// Written as the first member of every snapshot, so changing this string changes every
        /// snapshot's text and therefore its hash.
        /// </summary>
        public const string Schema = "titanworlds-p1-snapshot-v1";
        private const string HexDigits = "0123456789abcdef";
        /// <summary>
        /// Used by Hash; with throwOnInvalidBytes set, text holding an unpaired surrogate fails to
        /// encode instead of having it silently replaced by U+FFFD before hashing.
        /// </summary>
        internal static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        internal static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);

        /// <summary>
        /// Writes the snapshot with no "p2" member, the same as passing a null fragment to the
        /// two-argument overload.
        /// </summary>
        public static string WriteSnapshot(GalaxySnapshot snapshot)
        {
            return WriteSnapshot(snapshot, (string)null);
        }

        /// <summary>
        /// Builds a standalone JSON object with mode fixed to "expanded", followed by the three
        /// given strings in this order; the result is one complete JSON value of the kind
        /// WriteSnapshot accepts as its p2Fragment.
        /// </summary>
        internal static string WriteExpandedFragment(
            string contractSha256,
            string inputFingerprint,
            string profileName)
        {
            DeterministicJsonWriter writer = new DeterministicJsonWriter(256, diagnosticsOnly: false);
            writer.BeginObject();
            writer.Property("mode", "expanded");
            writer.Property("contractSha256", contractSha256);
            writer.Property("inputFingerprint", inputFingerprint);
            writer.Property("profile", profileName);
            writer.EndObject();
            return writer.ToJson();
        }

        /// <summary>
        /// Member order here is schema, schemaVersion, input, starCount, birthStarId,
        /// birthPlanetId, stars, then the optional p2. Moving any writer call changes the JSON
        /// text, and so the hash, of otherwise identical galaxies.
        /// </summary>
        public static string WriteSnapshot(GalaxySnapshot snapshot, string p2Fragment)
        {
            // Only a null root throws; nulls deeper in the tree are written as empty objects or
            // empty arrays instead.
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            DeterministicJsonWriter writer = new DeterministicJsonWriter(diagnosticsOnly: false);
            writer.BeginObject();
            writer.Property("schema", Schema);
            writer.Property("schemaVersion", snapshot.SchemaVersion);
            writer.Name("input"); WriteInput(writer, snapshot.Input);
            writer.Property("starCount", snapshot.StarCount);
            writer.Property("birthStarId", snapshot.BirthStarId);
            writer.Property("birthPlanetId", snapshot.BirthPlanetId);
            // The stars member is always written; a null Stars list gives an empty array, the same
            // text as an empty list.
            writer.Name("stars"); writer.BeginArray();
            if (snapshot.Stars != null)
            {
                foreach (StarSnapshot star in snapshot.Stars) WriteStar(writer, star);
            }
            writer.EndArray();
            // The fragment is passed through RawValue as it stands, so the caller must supply one
            // complete JSON value; an empty string is not null and still adds the "p2" key.
            if (p2Fragment != null)
            {
                writer.Name("p2");
                writer.RawValue(p2Fragment);
            }
            writer.EndObject();
            return writer.ToJson();
        }

        /// <summary>
        /// Hashes the exact UTF-8 bytes of the given text, so any whitespace or member-order
        /// difference gives a different digest; compare snapshots only by hashing text produced by
        /// these writers.
        /// </summary>
        public static string Hash(string canonicalJson)
        {
            if (canonicalJson == null) throw new ArgumentNullException("canonicalJson");
            using (SHA256 sha = SHA256.Create())
            {
                byte[] data = StrictUtf8.GetBytes(canonicalJson);
                return ToHex(sha.ComputeHash(data));
            }
        }

        public static string WriteInputFragment(GenerationInput input)
        {
            // Emits just the input object, with the same members and order it has inside a full
            // snapshot.
            DeterministicJsonWriter writer = new DeterministicJsonWriter(512, diagnosticsOnly: false);
            WriteInput(writer, input);
            return writer.ToJson();
        }

        /// <summary>
        /// Same members and order as WriteInputFragment; only the writer's diagnosticsOnly flag
        /// differs.
        /// </summary>
        public static string WriteDiagnosticInputFragment(GenerationInput input)
        {
            DeterministicJsonWriter writer = new DeterministicJsonWriter(512, diagnosticsOnly: true);
            WriteInput(writer, input);
            return writer.ToJson();
        }

        /// <summary>
        /// Lowercase, two characters per byte, high nibble first: byte 0xA7 gives 0xA7 &gt;&gt; 4 =
        /// 10 -&gt; 'a' and 0xA7 &amp; 15 = 7 -&gt; '7', so "a7"; a 32-byte SHA-256 digest becomes
        /// 64 characters.
        /// </summary>
        public static string ToHex(byte[] bytes)
        {
            char[] chars = new char[bytes.Length * 2];
            for (int index = 0; index < bytes.Length; ++index)
            {
                int value = bytes[index];
                chars[index * 2] = HexDigits[value >> 4];
                chars[index * 2 + 1] = HexDigits[value & 15];
            }
            return new string(chars);
        }

        private static void WriteInput(DeterministicJsonWriter writer, GenerationInput input)
        {
            writer.BeginObject();
            // A null input still writes {}, so the input member is present in every snapshot.
            if (input == null) { writer.EndObject(); return; }
            writer.Property("algorithmVersion", input.AlgorithmVersion);
            writer.Property("seed", input.Seed);
            writer.Property("requestedStarCount", input.RequestedStarCount);
            writer.Property("resourceMultiplier", input.ResourceMultiplier);
            writer.IntArray("requestedThemeIds", input.RequestedThemeIds);
            writer.IntArray("effectiveThemeIds", input.EffectiveThemeIds);
            writer.PropertyOrNull("creationVersion", input.CreationVersion);
            writer.Property("starNameLcid", input.StarNameLcid);
            writer.Property("playerProto", input.PlayerProto);
            writer.Property("isPeaceMode", input.IsPeaceMode);
            writer.Property("isSandboxMode", input.IsSandboxMode);
            // combat is always an object; when Combat is null it is written as {} rather than null
            // or left out.
            writer.Name("combat"); writer.BeginObject();
            if (input.Combat != null)
            {
                writer.Property("aggressiveness", input.Combat.Aggressiveness);
                writer.Property("initialLevel", input.Combat.InitialLevel);
                writer.Property("initialGrowth", input.Combat.InitialGrowth);
                writer.Property("initialColonize", input.Combat.InitialColonize);
                writer.Property("maxDensity", input.Combat.MaxDensity);
                writer.Property("growthSpeedFactor", input.Combat.GrowthSpeedFactor);
                writer.Property("powerThreatFactor", input.Combat.PowerThreatFactor);
                writer.Property("battleThreatFactor", input.Combat.BattleThreatFactor);
                writer.Property("battleExpFactor", input.Combat.BattleExpFactor);
            }
            writer.EndObject();
            writer.EndObject();
        }

        private static void WriteStar(DeterministicJsonWriter writer, StarSnapshot star)
        {
            writer.BeginObject();
            // A null star still takes its slot as {}, so array positions keep matching the source
            // list.
            if (star == null) { writer.EndObject(); return; }
            writer.Property("id", star.Id);
            writer.Property("index", star.Index);
            writer.Property("seed", star.Seed);
            writer.PropertyOrNull("type", star.Type);
            writer.PropertyOrNull("spectralType", star.SpectralType);
            writer.Property("positionX", star.X);
            writer.Property("positionY", star.Y);
            writer.Property("positionZ", star.Z);
            writer.Property("mass", star.Mass);
            writer.Property("lifetime", star.Lifetime);
            writer.Property("age", star.Age);
            writer.Property("temperature", star.Temperature);
            writer.Property("luminosity", star.Luminosity);
            writer.Property("radius", star.Radius);
            writer.Property("habitableRadius", star.HabitableRadius);
            writer.Property("lightBalanceRadius", star.LightBalanceRadius);
            writer.Property("dysonRadius", star.DysonRadius);
            writer.Property("orbitScaler", star.OrbitScaler);
            writer.Property("resourceCoefficient", star.ResourceCoefficient);
            writer.Property("safetyFactor", star.SafetyFactor);
            writer.Property("initialHiveCount", star.InitialHiveCount);
            writer.Property("maxHiveCount", star.MaxHiveCount);
            writer.Property("planetCount", star.PlanetCount);
            writer.Property("galaxyBackReferenceValid", star.GalaxyBackReferenceValid);
            // astro and graphNode are written with every field whatever their present flag says,
            // so readers must check present rather than whether a key exists.
            writer.Name("astro"); writer.BeginObject();
            writer.Property("present", star.AstroPresent);
            writer.Property("recordId", star.AstroRecordId);
            writer.PropertyOrNull("type", star.AstroType);
            writer.Property("parentId", star.AstroParentId);
            writer.Property("radius", star.AstroRadius);
            writer.EndObject();
            writer.Name("graphNode"); writer.BeginObject();
            writer.Property("present", star.GraphNodePresent);
            writer.Property("index", star.GraphNodeIndex);
            writer.Property("positionX", star.GraphNodeX);
            writer.Property("positionY", star.GraphNodeY);
            writer.Property("positionZ", star.GraphNodeZ);
            writer.EndObject();
            // Planets are nested inside their star, not listed at the top level; a null Planets
            // list gives an empty array.
            writer.Name("planets"); writer.BeginArray();
            if (star.Planets != null)
            {
                foreach (PlanetSnapshot planet in star.Planets) WritePlanet(writer, planet);
            }
            writer.EndArray();
            writer.EndObject();
        }

        /// <summary>
        /// Writes one planet in fixed member order; a null entry becomes {}. The gas, astro and
        /// backReferences sub-objects are emitted for every non-null planet.
        /// </summary>
        private static void WritePlanet(DeterministicJsonWriter writer, PlanetSnapshot planet)
        {
            writer.BeginObject();
            if (planet == null) { writer.EndObject(); return; }
            writer.Property("id", planet.Id);
            writer.Property("index", planet.Index);
            writer.Property("seed", planet.Seed);
            writer.Property("infoSeed", planet.InfoSeed);
            writer.Property("hostStarId", planet.HostStarId);
            writer.Property("parentPlanetId", planet.ParentPlanetId);
            writer.Property("number", planet.Number);
            writer.Property("orbitAround", planet.OrbitAround);
            writer.Property("orbitIndex", planet.OrbitIndex);
            writer.PropertyOrNull("type", planet.Type);
            writer.PropertyOrNull("singularity", planet.Singularity);
            writer.Property("theme", planet.Theme);
            writer.Property("themeResolvable", planet.ThemeResolvable);
            writer.Property("algorithmId", planet.AlgorithmId);
            writer.Property("style", planet.Style);
            writer.Property("precision", planet.Precision);
            writer.Property("segment", planet.Segment);
            writer.Property("radius", planet.Radius);
            writer.Property("scale", planet.Scale);
            writer.Property("realRadius", planet.RealRadius);
            writer.Property("sunDistance", planet.SunDistance);
            writer.Property("orbitRadius", planet.OrbitRadius);
            writer.Property("orbitInclination", planet.OrbitInclination);
            writer.Property("orbitLongitude", planet.OrbitLongitude);
            writer.Property("orbitalPeriod", planet.OrbitalPeriod);
            writer.Property("orbitPhase", planet.OrbitPhase);
            writer.Property("obliquity", planet.Obliquity);
            writer.Property("rotationPeriod", planet.RotationPeriod);
            writer.Property("rotationPhase", planet.RotationPhase);
            writer.Property("modX", planet.ModX);
            writer.Property("modY", planet.ModY);
            writer.Property("windStrength", planet.WindStrength);
            writer.Property("luminosity", planet.Luminosity);
            writer.Property("waterHeight", planet.WaterHeight);
            writer.Property("waterItemId", planet.WaterItemId);
            writer.Property("gasTotalHeat", planet.GasTotalHeat);
            // Gas items, speeds and heats go out as three separate arrays under gas, in this
            // order.
            writer.Name("gas"); writer.BeginObject();
            writer.IntArray("items", planet.GasItems);
            writer.DoubleArray("speeds", planet.GasSpeeds);
            writer.DoubleArray("heats", planet.GasHeatValues);
            writer.EndObject();
            writer.Name("astro"); writer.BeginObject();
            writer.Property("present", planet.AstroPresent);
            writer.Property("recordId", planet.AstroRecordId);
            writer.PropertyOrNull("type", planet.AstroType);
            writer.Property("parentId", planet.AstroParentId);
            writer.Property("radius", planet.AstroRadius);
            writer.EndObject();
            // The back-reference checks are recorded as four booleans, with parentPlanetNull
            // written next to parentPlanet so both states appear.
            writer.Name("backReferences"); writer.BeginObject();
            writer.Property("hostStar", planet.HostStarBackReferenceValid);
            writer.Property("galaxy", planet.GalaxyBackReferenceValid);
            writer.Property("parentPlanetNull", planet.ParentPlanetReferenceNull);
            writer.Property("parentPlanet", planet.ParentPlanetBackReferenceValid);
            writer.EndObject();
            writer.EndObject();
        }

    }
}
