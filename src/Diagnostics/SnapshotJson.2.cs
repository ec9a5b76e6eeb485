/*
 * Turns a GalaxySnapshot or a GenerationInput into JSON text through DeterministicJsonWriter, and
 * computes a lowercase hex SHA-256 of such text. WriteSnapshot walks the snapshot header, then the
 * input, then each star and each of that star's planets. Keys are emitted in a fixed order set by
 * the statement order of WriteInput, WriteStar and WritePlanet, so key order never depends on the
 * data. Null parts are written as empty objects or arrays rather than skipped, which keeps the
 * overall shape stable. An already-built fragment, such as the one WriteExpandedFragment makes,
 * can be spliced in under the p2 key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using TitanWorlds.Models;

namespace TitanWorlds.Diagnostics
{
    public static class SnapshotJson
    {
        /// <summary>
        /// Written as the first property of every full snapshot, so changing it changes every hash
        /// computed over snapshot text.
        /// </summary>
        public const string Schema = "titanworlds-p1-snapshot-v1";
        /// <summary>
        /// Because throwOnInvalidBytes is set, GetBytes throws on a string holding an unpaired
        /// surrogate instead of substituting a replacement character, so Hash never digests altered
        /// text.
        /// </summary>
        internal static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, throwOnInvalidBytes: true);
        internal static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Indexed by a 4-bit value from 0 to 15 in ToHex, so the digits always come out lowercase.
        /// </summary>
        private const string HexDigits = "0123456789abcdef";

        /// <summary>
        /// Produces a snapshot with no p2 key at all.
        /// </summary>
        public static string WriteSnapshot(GalaxySnapshot snapshot) => WriteSnapshot(snapshot, null);

        /// <summary>
        /// Builds a flat four-key object with mode fixed to expanded, a complete JSON object string
        /// of the kind WriteSnapshot accepts as p2Fragment.
        /// </summary>
        internal static string WriteExpandedFragment(string contractSha256, string inputFingerprint, string profileName)
        {
            var writer = new DeterministicJsonWriter(256, false);
            writer.BeginObject();
            writer.Property("mode", "expanded");
            writer.Property("contractSha256", contractSha256);
            writer.Property("inputFingerprint", inputFingerprint);
            writer.Property("profile", profileName);
            writer.EndObject();
            return writer.ToJson();
        }

        public static string WriteSnapshot(GalaxySnapshot snapshot, string p2Fragment)
        {
            // Only the snapshot itself is checked. A null Input, a null Stars list or null entries
            // inside Stars are written further down as empty objects or an empty array.
            if (snapshot == null)
                throw new ArgumentNullException("snapshot");
            var writer = new DeterministicJsonWriter(false);
            writer.BeginObject();
            writer.Property("schema", Schema);
            writer.Property("schemaVersion", snapshot.SchemaVersion);
            // Name writes just the key, and WriteInput then supplies the whole object as its
            // value.
            writer.Name("input");
            WriteInput(writer, snapshot.Input);
            writer.Property("starCount", snapshot.StarCount);
            writer.Property("birthStarId", snapshot.BirthStarId);
            writer.Property("birthPlanetId", snapshot.BirthPlanetId);
            writer.Name("stars");
            writer.BeginArray();
            // A null star list still yields an empty stars array, so readers always find the key.
            if (snapshot.Stars != null)
            {
                foreach (var star in snapshot.Stars)
                    WriteStar(writer, star);
            }
            writer.EndArray();
            // With a null fragment the p2 key is left out altogether rather than written as null.
            // A non-null fragment goes to RawValue as given, with no check here that it is valid
            // JSON.
            if (p2Fragment != null)
            {
                writer.Name("p2");
                writer.RawValue(p2Fragment);
            }
            writer.EndObject();
            return writer.ToJson();
        }

        /// <summary>
        /// Hashes the exact UTF-8 bytes of the given text, so any change in whitespace or key order
        /// gives a different digest. The 32 digest bytes become 64 lowercase hex characters through
        /// ToHex.
        /// </summary>
        public static string Hash(string canonicalJson)
        {
            if (canonicalJson == null)
                throw new ArgumentNullException("canonicalJson");
            // A fresh SHA256 instance per call means no hashing object is shared between callers,
            // and it is disposed after the single use.
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = StrictUtf8.GetBytes(canonicalJson);
                return ToHex(sha.ComputeHash(bytes));
            }
        }

        /// <summary>
        /// Renders only the input object, using the same false flag as WriteSnapshot.
        /// </summary>
        public static string WriteInputFragment(GenerationInput input)
        {
            var writer = new DeterministicJsonWriter(512, false);
            WriteInput(writer, input);
            return writer.ToJson();
        }

        public static string WriteDiagnosticInputFragment(GenerationInput input)
        {
            // The true flag passed to the writer is the only difference from WriteInputFragment.
            var writer = new DeterministicJsonWriter(512, true);
            WriteInput(writer, input);
            return writer.ToJson();
        }

        /// <summary>
        /// Each byte becomes two characters, high nibble first. For 0xA7, value &gt;&gt; 4 is 10,
        /// giving 'a', and value &amp; 0x0F is 7, giving '7', so the pair is a7. An empty array
        /// yields an empty string, and a null array throws on bytes.Length.
        /// </summary>
        public static string ToHex(byte[] bytes)
        {
            var chars = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                byte value = bytes[i];
                chars[i * 2] = HexDigits[value >> 4];
                chars[i * 2 + 1] = HexDigits[value & 0x0F];
            }
            return new string(chars);
        }

        /// <summary>
        /// A null input yields an empty object with none of the keys. The combat object is written
        /// only when input is non-null, and a null Combat gives an empty combat object, so a
        /// missing input and a missing combat block look different in the output.
        /// </summary>
        private static void WriteInput(DeterministicJsonWriter writer, GenerationInput input)
        {
            writer.BeginObject();
            if (input != null)
            {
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
                writer.Name("combat");
                writer.BeginObject();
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
            }
            writer.EndObject();
        }

        /// <summary>
        /// A null entry in Stars becomes an empty object rather than being dropped, so positions in
        /// the array still line up with the list. For a non-null star, the astro and graphNode
        /// objects are always written with every field. Their present flags sit beside the values;
        /// they don't decide whether the values appear.
        /// </summary>
        private static void WriteStar(DeterministicJsonWriter writer, StarSnapshot star)
        {
            writer.BeginObject();
            if (star != null)
            {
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
                writer.Name("astro");
                writer.BeginObject();
                writer.Property("present", star.AstroPresent);
                writer.Property("recordId", star.AstroRecordId);
                writer.PropertyOrNull("type", star.AstroType);
                writer.Property("parentId", star.AstroParentId);
                writer.Property("radius", star.AstroRadius);
                writer.EndObject();
                writer.Name("graphNode");
                writer.BeginObject();
                writer.Property("present", star.GraphNodePresent);
                writer.Property("index", star.GraphNodeIndex);
                writer.Property("positionX", star.GraphNodeX);
                writer.Property("positionY", star.GraphNodeY);
                writer.Property("positionZ", star.GraphNodeZ);
                writer.EndObject();
                writer.Name("planets");
                writer.BeginArray();
                // A null planet list gives an empty planets array even when planetCount is
                // non-zero, since the two are written from separate fields.
                if (star.Planets != null)
                {
                    foreach (var planet in star.Planets)
                        WritePlanet(writer, planet);
                }
                writer.EndArray();
            }
            writer.EndObject();
        }

        /// <summary>
        /// As with stars, a null entry becomes an empty object. Gas items, speeds and heats go out
        /// as three separate arrays, so each array's length is whatever its source field holds;
        /// this method enforces no pairing between them.
        /// </summary>
        private static void WritePlanet(DeterministicJsonWriter writer, PlanetSnapshot planet)
        {
            writer.BeginObject();
            if (planet != null)
            {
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
                writer.Name("gas");
                writer.BeginObject();
                writer.IntArray("items", planet.GasItems);
                writer.DoubleArray("speeds", planet.GasSpeeds);
                writer.DoubleArray("heats", planet.GasHeatValues);
                writer.EndObject();
                writer.Name("astro");
                writer.BeginObject();
                writer.Property("present", planet.AstroPresent);
                writer.Property("recordId", planet.AstroRecordId);
                writer.PropertyOrNull("type", planet.AstroType);
                writer.Property("parentId", planet.AstroParentId);
                writer.Property("radius", planet.AstroRadius);
                writer.EndObject();
                // The four flags are copied as stored and are never checked here against the ids
                // written above.
                writer.Name("backReferences");
                writer.BeginObject();
                writer.Property("hostStar", planet.HostStarBackReferenceValid);
                writer.Property("galaxy", planet.GalaxyBackReferenceValid);
                writer.Property("parentPlanetNull", planet.ParentPlanetReferenceNull);
                writer.Property("parentPlanet", planet.ParentPlanetBackReferenceValid);
                writer.EndObject();
            }
            writer.EndObject();
        }
    }
}
