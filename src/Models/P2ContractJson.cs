/*
 * Serializes a generated world contract to canonical JSON, hashes it, and parses it back with
 * strict checks. ToJson builds the document from the contract's flags and from the star, body,
 * hive and input writers. ComputeContractSha256 and ComputeInputFingerprint hash chosen parts of
 * that same output. FromJson works in reverse: from the schema name, schemaVersion,
 * generatorVersion and marker fields it works out which layout features the document must have,
 * rejects any mismatch, then reads stars and bodies using those flags. Several readers rewrite
 * what they parsed with the matching writer and compare the two texts, so only exactly what the
 * writers emit is accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using TitanWorlds.Diagnostics;
using TitanWorlds.Generation;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    /// <summary>
    /// Stateless; the field sets below are read-only after static initialization, and every method
    /// works only on its arguments.
    /// </summary>
    public static class P2ContractJson
    {
        // Master continuous planetary motion is deliberately opt-in.
        const string MotionVersion = "titanworlds-master-motion-1";
        /// <summary>
        /// Written as "hiveLayout" whenever UsesCombatLayout is set; FromJson accepts a combat
        /// layout only when that member equals this exact string.
        /// </summary>
        const string HiveLayoutVersion = "titanworlds-combat-hives-1";
        /// <summary>
        /// Top-level keys a Master ("p4") contract may carry. "central", "galactic" and
        /// "hiveLayout" are admitted separately in FromJson, and only when their flags are set.
        /// "birthLayout" is absent because FromJson rejects it for every Master contract.
        /// </summary>
        static readonly HashSet<string> MasterFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "schema", "schemaVersion", "generatorVersion", "layoutVersion",
            "profile", "input", "effectiveThemeIds", "birthStarId", "birthPlanetId",
            "assemblySha256", "gameVersion", "inputFingerprint", "stars", "master",
            "contractSha256", "motionVersion"
        };
        /// <summary>
        /// Keys every body object must and may have when size multipliers are off; BodyFromJson
        /// rejects any other key.
        /// </summary>
        static readonly HashSet<string> LegacyBodyFields = new HashSet<string>(StringComparer.Ordinal)
        {
            "index", "isMoon", "gas", "birth", "primaryOrdinal", "moonSlot",
            "orbitIndex", "parentOrdinal", "parentIndex", "radius",
            "gasScale", "infoSeed", "genSeed"
        };
        /// <summary>
        /// Starts as a copy of LegacyBodyFields, then adds the five keys that BodyJson writes only
        /// when size multipliers are on.
        /// </summary>
        static readonly HashSet<string> MultiplierBodyFields = new HashSet<string>(LegacyBodyFields,
            StringComparer.Ordinal)
        {
            "sizeCategory", "actualRadius", "themeId", "orbitRadiusAu",
            "orbitalPeriodSeconds"
        };

        /// <summary>
        /// Unlike ComputeContractSha256, this output includes the stored contractSha256 member, so
        /// it is the full form to save and reload.
        /// </summary>
        public static string ToCanonicalJson(P2Contract contract)
        {
            return ToJson(contract, true).ToJson(false);
        }

        /// <summary>
        /// Serializes and re-parses, so the caller gets exactly the tree that FromJson would see
        /// from the saved text.
        /// </summary>
        public static JsonValue FromRoundTrip(P2Contract contract)
        {
            return JsonValue.Parse(ToCanonicalJson(contract));
        }

        /// <summary>
        /// Hashes the document without the contractSha256 member, so the stored hash never feeds
        /// into its own value. Every other member, including inputFingerprint, assemblySha256 and
        /// gameVersion, does feed in.
        /// </summary>
        public static string ComputeContractSha256(P2Contract contract)
        {
            return Sha256(ToJson(contract, false).ToJson(false));
        }

        /// <summary>
        /// Hashes only input, profile, stars and the optional feature members. Schema names,
        /// versions, theme ids, birth ids, assembly and game versions, and both stored hashes are
        /// left out, so they can change without changing this fingerprint. Adding or reordering
        /// members here changes every fingerprint.
        /// </summary>
        public static string ComputeInputFingerprint(P2Contract contract)
        {
            var seed = JsonValue.Object();
            seed.Add("input", InputJson(contract.Input));
            seed.Add("profile", contract.Profile.ToJson());
            seed.Add("stars", StarsArrayJson(contract));
            AddMasterFields(seed, contract);
            return Sha256(seed.ToJson(false));
        }

        /// <summary>
        /// The first flag that matches decides, so the order of these checks is part of the format.
        /// For example, a natural-layout Master contract gets 9 even if it also uses combat hives.
        /// The same number can mean different layouts in the two schemas: 3 is a non-Master combat
        /// layout but a Master multiplier layout. FromJson tells them apart using the schema
        /// string.
        /// </summary>
        static int SchemaVersionOf(P2Contract c)
        {
            if (c.UsesNaturalLayout) return c.Master == null ? 5 : 9;
            if (c.UsesAstrophysicalRules) return c.Master == null ? 4 : 8;
            // Primary-star hive slots are a separate combat layout version, while
            // still using the ordinary contract graph.
            if (c.UsesCombatLayout) return c.Master == null ? 3 : 7;
            // Galactic and central layouts have a version only here; no master-null split is shown
            // for them.
            if (c.HasGalacticMultiplicity) return 6;
            if (c.HasCentralMultiStar) return 5;
            if (c.UsesSizeMultipliers) return c.Master == null ? 2 : 3;
            // Non-Master contracts with none of the flags above are version 1. Master contracts
            // are 1 when stationary and 2 when moving.
            if (c.Master == null) return 1;
            return c.HasMovingHierarchy ? 2 : 1;
        }

        static JsonValue StarsArrayJson(P2Contract c)
        {
            // Stars keep their array order. FromJson rebuilds the array in the same order, so
            // position is preserved across a round trip.
            var stars = new List<JsonValue>(c.Stars.Length);
            foreach (var star in c.Stars) stars.Add(StarJson(star, c));
            return JsonValue.Array(stars);
        }

        /// <summary>
        /// Members are added in a fixed order with fixed names, which keeps the text stable for
        /// hashing. Null strings are written as "" so a contract with unset versions still
        /// serializes and hashes the same way each time.
        /// </summary>
        static JsonValue ToJson(P2Contract c, bool includeContractHash)
        {
            var d = JsonValue.Object();
            // The schema name alone tells FromJson whether to expect a "master" member.
            d.Add("schema", JsonValue.String(c.Master == null
                ? "titanworlds-p2-contract" : "titanworlds-p4-contract"));
            d.Add("schemaVersion", JsonValue.Number(SchemaVersionOf(c)));
            d.Add("generatorVersion", JsonValue.String(c.GeneratorVersion));
            d.Add("layoutVersion", JsonValue.Number(c.LayoutVersion));
            d.Add("profile", c.Profile.ToJson());
            d.Add("input", InputJson(c.Input));
            d.Add("effectiveThemeIds", IntArray(c.EffectiveThemeIds));
            d.Add("birthStarId", JsonValue.Number(c.BirthStarId));
            d.Add("birthPlanetId", JsonValue.Number(c.BirthPlanetId));
            d.Add("assemblySha256", JsonValue.String(c.AssemblySha256 ?? ""));
            d.Add("gameVersion", JsonValue.String(c.GameVersion ?? ""));
            d.Add("inputFingerprint", JsonValue.String(c.InputFingerprint ?? ""));
            d.Add("stars", StarsArrayJson(c));
            AddMasterFields(d, c);
            if (includeContractHash)
                d.Add("contractSha256", JsonValue.String(c.ContractSha256 ?? ""));
            return d;
        }

        /// <summary>
        /// Shared by the full document and the input fingerprint, so any feature marker written
        /// here affects both hashes.
        /// </summary>
        static void AddMasterFields(JsonValue doc, P2Contract contract)
        {
            if (contract.NaturalBirthProfile != null)
                doc.Add("birthLayout", contract.NaturalBirthProfile.ToJson());
            if (contract.UsesCombatLayout)
                doc.Add("hiveLayout", JsonValue.String(HiveLayoutVersion));
            if (contract.Master != null)
                doc.Add("master", MasterDesignJson.ToJson(contract.Master));
            if (contract.HasMovingHierarchy)
                doc.Add("motionVersion", JsonValue.String(MotionVersion));
            // At most one of "galactic" and "central" is written; galactic wins if both flags are
            // set.
            if (contract.HasGalacticMultiplicity)
                doc.Add("galactic", contract.Galactic.ToJson());
            else if (contract.HasCentralMultiStar)
                doc.Add("central", contract.Central.ToJson());
        }

        /// <summary>
        /// Feature flags are decided before any payload is read. Each flag must agree with the
        /// generator version, with the marker members present, and finally with the parsed
        /// contract's own properties. Only then are the stars, bodies and central/galactic data
        /// read.
        /// </summary>
        public static P2Contract FromJson(JsonValue doc)
        {
            string schema = doc.Get("schema").AsString();
            bool master = schema == "titanworlds-p4-contract";
            if (!master && schema != "titanworlds-p2-contract")
                throw Invalid("schema", $"unsupported contract schema '{schema}'.");
            var version = doc.Get("schemaVersion").AsInt();
            // Version 4 in a Master document is refused outright, even though version 4 is the
            // astrophysical layout in a non-Master document.
            if (master && version == 4)
                throw Invalid("schemaVersion", "The unpublished shared Dyson design has been retired.");
            // v3/v7 are primary-star hive layouts; v4/v8 astrophysical; v5/v9 natural layout.
            bool natural = version == (master ? 9 : 5);
            bool rules = version == (master ? 8 : 4);
            // Combat hives are either their own version (3 or 7), or an add-on to the
            // astrophysical or natural versions, marked only by the presence of "hiveLayout".
            // Example: a non-Master version 4 document with "hiveLayout" sets both rules and
            // hives.
            bool hives = version == (master ? 7 : 3) || ((rules || natural) && doc.Has("hiveLayout"));
            // If hives is set, "hiveLayout" must exist and match the constant; if hives is not
            // set, the member must be absent.
            if (hives ? !(doc.Has("hiveLayout") && doc.Get("hiveLayout").AsString() == HiveLayoutVersion)
                : doc.Has("hiveLayout")) throw Invalid("hiveLayout", "missing, unsupported or unexpected combat hive layout.");
            var hierarchy = master ? doc.Get("master") : null;
            // The leading master test keeps hierarchy, which is null for non-Master documents,
            // from being dereferenced. For versions 7–9 the galactic and central flags come from
            // members inside the "master" object. Their payloads are read later from the top-level
            // members.
            bool galactic = master && (version == 6 || ((hives || rules || natural) && hierarchy.Has("galactic")));
            bool central = master && (version == 5 ||
                ((hives || rules || natural) && !galactic && hierarchy.Has("central")));
            string generatorVersion = doc.Get("generatorVersion").AsString();
            bool astroChain = P2Profile.IsAstrophysicalGenerator(generatorVersion);
            bool naturalChain = P2Profile.IsNaturalGenerator(generatorVersion);
            // The natural schema and a natural generator must go together. Likewise, the
            // astrophysical schema must go with exactly the "titanworlds-astro-1" generator.
            if (natural != naturalChain)
                throw Invalid("generatorVersion", "the planetary layout requires its matching contract schema.");
            if (rules != (generatorVersion == "titanworlds-astro-1"))
                throw Invalid("generatorVersion",
                    "the astrophysical generator requires its matching contract schema.");
            bool variedSurfaces = generatorVersion == "titanworlds-master-varied-surface-1";
            if (variedSurfaces && !galactic)
                throw Invalid("generatorVersion",
                    "the varied surface generator requires a galaxy-wide multi-star contract.");
            // Size multipliers are always on for astrophysical and natural contracts. For combat
            // contracts the generator version decides. Otherwise they are on for galactic or
            // central layouts and for multiplier versions 3 (Master) or 2 (non-Master).
            bool multipliers = astroChain || natural || (hives
                ? P2Profile.IsMultiplierGenerator(generatorVersion)
                : galactic || central ||
            (version == (master ? 3 : 2)));
            // Motion applies only to plain Master contracts. Example: Master version 3 with a
            // "motionVersion" member gives multipliers true and motion true; Master version 2 is
            // always moving.
            bool motion = master && !hives && !central && !galactic
                && (version == 2 || (multipliers && doc.Has("motionVersion")));
            // Any version not already claimed by hives, multipliers or motion must be 1.
            if (!hives && !multipliers && !motion && version != (master ? 1 : 1))
                throw Invalid("schemaVersion",
                    $"unsupported contract schema version {version}.");
            // A non-Master document must not carry any Master-only member.
            if (!master && (doc.Has("master") || doc.Has("motionVersion") ||
                    doc.Has("barycentricDyson") || doc.Has("central") || doc.Has("galactic")))
                throw Invalid("master",
                    "the P2 contract schema cannot contain a Master hierarchy or motion version.");
            // Only these two values are set before validation; the rest of the contract is filled
            // in after the Master checks pass.
            var result = new P2Contract { UsesCombatLayout = hives,
                GeneratorVersion = generatorVersion };
            // "birthLayout" must be present for non-Master natural contracts and absent for every
            // other kind.
            if (doc.Has("birthLayout") != (natural && !master))
                throw Invalid("birthLayout",
                    "only non-Master planetary layout contracts require a separate birth layout.");
            if (natural && !master)
                result.NaturalBirthProfile = P2Profile.FromJson(doc.Get("birthLayout"));
            if (master)
            {
                // For Master documents, every top-level key is checked against the allowed set
                // plus the flag-gated extras. This is how an unknown field is rejected before
                // anything else is parsed.
                foreach (var member in doc.Members)
                    if (!MasterFields.Contains(member.Key) &&
                        !(central && member.Key == "central") &&
                        !(galactic && member.Key == "galactic") &&
                        !(hives && member.Key == "hiveLayout"))
                        throw Invalid(member.Key, "the Master contract contains an unknown field.");
                // The variedSurfaces flag is passed on to the Master parser as well, after the
                // check above that tied it to galactic layouts.
                result.Master = MasterDesignJson.FromJson(hierarchy, central, galactic,
                    variedSurfaces);
                // Motion inferred from the document must match the hierarchy actually parsed, so a
                // moving hierarchy cannot be stored under a stationary version or the reverse.
                if (motion != result.HasMovingHierarchy)
                    throw Invalid("master.stars",
                        "moving hierarchies require the moving Master contract schema.");
                // The marker must be a string and equal MotionVersion exactly; a missing,
                // non-string or different value all fail the same way.
                if (motion && (!doc.TryGet("motionVersion", out JsonValue motionVersion)
                        || motionVersion.Type != JsonValue.Kind.String
                        || motionVersion.StringValue != MotionVersion))
                    throw Invalid("motionVersion", "unsupported or missing Master motion version.");
                if (!motion && doc.Has("motionVersion"))
                    throw Invalid("motionVersion",
                        "Stationary Master contracts cannot contain a wide-orbit motion version.");
            }
            // This compares the flag derived from the document with the value the contract
            // reports, so the schema and the generator must agree on size semantics.
            if (multipliers != result.UsesSizeMultipliers)
                throw Invalid("generatorVersion", "the contract schema and generator size semantics differ.");
            result.LayoutVersion = doc.Get("layoutVersion").AsInt();
            result.Profile = P2Profile.FromJson(doc.Get("profile"));
            result.Input = InputFromJson(doc.Get("input"));
            result.EffectiveThemeIds = IntArrayFrom(doc.Get("effectiveThemeIds"));
            // Input and contract now share one array reference, so changing one changes the other.
            result.Input.EffectiveThemeIds = result.EffectiveThemeIds;
            result.BirthStarId = doc.Get("birthStarId").AsInt();
            result.BirthPlanetId = doc.Get("birthPlanetId").AsInt();
            result.AssemblySha256 = doc.Get("assemblySha256").AsString();
            result.GameVersion = doc.Get("gameVersion").AsString();
            result.InputFingerprint = doc.Get("inputFingerprint").AsString();
            result.ContractSha256 = doc.Get("contractSha256").AsString();
            var stars = doc.Get("stars").AsArray();
            var parsed = new StarContract[stars.Count];
            for (int starIndex = 0; starIndex < stars.Count; starIndex++)
            {
                var star = stars[starIndex];
                var bodies = star.Get("bodies").AsArray();
                var parsedBodies = new BodyContract[bodies.Count];
                for (int i = 0; i < bodies.Count; i++)
                    parsedBodies[i] = BodyFromJson(bodies[i], multipliers, astroChain);
                var parsedStar = new StarContract
                {
                    Index = star.Get("index").AsInt(),
                    Seed = star.Get("seed").AsInt(),
                    Bodies = parsedBodies
                };
                if (hives)
                {
                    // The host id passed on is the star's index plus one. Example: the star with
                    // index 0 is validated as host 1.
                    parsedStar.HiveOrbits = ReadHiveSlots(star.Get("hiveOrbits"),
                        parsedStar.Index + 1);
                }
                else if (star.Has("hiveOrbits"))
                    throw Invalid("stars.hiveOrbits", "unexpected combat slots in an older contract.");
                if (astroChain)
                {
                    // Both stellar values are read as four-bit flag sets. They are present only
                    // for the astrophysical generator chain, and rejected otherwise.
                    parsedStar.Evolution = ReadEvolution(star.Get("evolution"), "stars.evolution");
                    parsedStar.UnavailableReserves = ReadEvolution(star.Get("unavailableReserves"), "stars.unavailableReserves");
                }
                else if (star.Has("evolution") || star.Has("unavailableReserves"))
                    throw Invalid("stars.evolution", "unexpected evolution parameters in an older contract.");
                parsed[starIndex] = parsedStar;
            }
            result.Stars = parsed;
            // Central and galactic data are read only after Stars is assigned. The galactic reader
            // receives the whole partly built contract and the central reader receives the parsed
            // Master and the input seed.
            if (central)
                result.Central = CentralMultiStarContract.FromJson(doc.Get("central"),
                    result.Master, result.Input.Seed, false, null, false);
            if (galactic)
                result.Galactic = GalacticCentralContract.FromJson(doc.Get("galactic"), result);
            // Structural validation runs only for multiplier or combat contracts; older contracts
            // are returned after field checks alone.
            if (result.UsesSizeMultipliers || hives) result.ValidateStructure();
            return result;
        }

        /// <summary>
        /// The key order here is what ReadHiveSlots and the canonical comparisons are checked
        /// against: index, seed, bodies, then evolution fields, then hiveOrbits.
        /// </summary>
        static JsonValue StarJson(StarContract star, P2Contract world)
        {
            var star_ = JsonValue.Object()
                .Add("index", JsonValue.Number(star.Index))
                .Add("seed", JsonValue.Number(star.Seed));
            var bodies = new List<JsonValue>(star.Bodies.Length);
            foreach (var body in star.Bodies) bodies.Add(BodyJson(body,
                world.UsesSizeMultipliers, world.UsesAstrophysicalRules));
            star_.Add("bodies", JsonValue.Array(bodies));
            if (world.UsesAstrophysicalRules)
            {
                // Flags are narrowed to byte; ReadEvolution accepts only the low four bits back.
                star_.Add("evolution", JsonValue.Number((byte)star.Evolution));
                star_.Add("unavailableReserves", JsonValue.Number((byte)star.UnavailableReserves));
            }
            if (world.UsesCombatLayout)
            {
                var slots = new List<JsonValue>(star.HiveOrbits.Length);
                foreach (var orbit in star.HiveOrbits) slots.Add(HiveOrbitJson(orbit));
                star_.Add("hiveOrbits", JsonValue.Array(slots));
            }
            return star_;
        }

        /// <summary>
        /// Also used as the reference form when reading slots, so any change here changes which
        /// saved slots are accepted.
        /// </summary>
        static JsonValue HiveOrbitJson(CombatHiveOrbit orbit)
        {
            return JsonValue.Object()
                .Add("radiusAu", JsonValue.Number(orbit.RadiusAu))
                .Add("inclinationDegrees", JsonValue.Number(orbit.InclinationDegrees))
                .Add("longitudeDegrees", JsonValue.Number(orbit.LongitudeDegrees))
                .Add("phaseDegrees", JsonValue.Number(orbit.PhaseDegrees))
                .Add("periodSeconds", JsonValue.Number(orbit.PeriodSeconds));
        }

        /// <summary>
        /// Requires exactly eight slots; seven or nine are rejected before any slot is read.
        /// </summary>
        static CombatHiveOrbit[] ReadHiveSlots(JsonValue document, int hostId)
        {
            var values = document.AsArray();
            if (values.Count != 8)
                throw Invalid("stars.hiveOrbits", "expected all eight hive orbit slots.");
            var orbits = new CombatHiveOrbit[values.Count];
            for (int i = 0; i < orbits.Length; i++)
            {
                var o = values[i];
                // Four angles and the radius are narrowed to float while the period stays double,
                // matching how the slot type stores them.
                orbits[i] = new CombatHiveOrbit((float)o.Get("radiusAu").AsDouble(),
                    (float)o.Get("inclinationDegrees").AsDouble(),
                    (float)o.Get("longitudeDegrees").AsDouble(),
                    (float)o.Get("phaseDegrees").AsDouble(),
                    o.Get("periodSeconds").AsDouble());
                // The parsed slot is written back and compared as text. A value that changes when
                // narrowed to float, or any extra or missing key, makes the texts differ.
                if (HiveOrbitJson(orbits[i]).ToJson(false) != o.ToJson(false))
                    throw Invalid($"stars.hiveOrbits[{i}]", "the hive slot is not a canonical native orbit.");
            }
            // After each slot passes on its own, the whole set of eight is checked against the
            // host star.
            CombatHiveOrbitPlanner.ValidateFrozen(hostId, orbits);
            return orbits;
        }

        static JsonValue InputJson(GenerationInput input)
        {
            var input_ = JsonValue.Object();
            input_.Add("algorithmVersion", JsonValue.Number(input.AlgorithmVersion));
            input_.Add("seed", JsonValue.Number(input.Seed));
            input_.Add("requestedStarCount", JsonValue.Number(input.RequestedStarCount));
            input_.Add("resourceMultiplier", JsonValue.Number(input.ResourceMultiplier));
            input_.Add("creationVersion", JsonValue.String(input.CreationVersion ?? ""));
            input_.Add("starNameLcid", JsonValue.Number(input.StarNameLcid));
            input_.Add("playerProto", JsonValue.Number(input.PlayerProto));
            input_.Add("isPeaceMode", JsonValue.Bool(input.IsPeaceMode));
            input_.Add("isSandboxMode", JsonValue.Bool(input.IsSandboxMode));
            input_.Add("requestedThemeIds", IntArray(input.RequestedThemeIds));
            // A null combat snapshot is written as an empty object. InputFromJson reads an object
            // without "aggressiveness" back as null, so null survives a round trip.
            var combat = input.Combat;
            var combat_ = JsonValue.Object();
            if (combat != null)
            {
                combat_.Add("aggressiveness", JsonValue.Number(combat.Aggressiveness));
                combat_.Add("initialLevel", JsonValue.Number(combat.InitialLevel));
                combat_.Add("initialGrowth", JsonValue.Number(combat.InitialGrowth));
                combat_.Add("initialColonize", JsonValue.Number(combat.InitialColonize));
                combat_.Add("maxDensity", JsonValue.Number(combat.MaxDensity));
                combat_.Add("growthSpeedFactor", JsonValue.Number(combat.GrowthSpeedFactor));
                combat_.Add("powerThreatFactor", JsonValue.Number(combat.PowerThreatFactor));
                combat_.Add("battleThreatFactor", JsonValue.Number(combat.BattleThreatFactor));
                combat_.Add("battleExpFactor", JsonValue.Number(combat.BattleExpFactor));
            }
            input_.Add("combat", combat_);
            return input_;
        }

        static GenerationInput InputFromJson(JsonValue o)
        {
            var input = new GenerationInput();
            input.AlgorithmVersion = o.Get("algorithmVersion").AsInt();
            input.Seed = o.Get("seed").AsInt();
            input.RequestedStarCount = o.Get("requestedStarCount").AsInt();
            input.ResourceMultiplier = o.Get("resourceMultiplier").AsDouble();
            input.CreationVersion = o.Get("creationVersion").AsString();
            input.StarNameLcid = o.Get("starNameLcid").AsInt();
            input.PlayerProto = o.Get("playerProto").AsInt();
            input.IsPeaceMode = o.Get("isPeaceMode").AsBool();
            input.IsSandboxMode = o.Get("isSandboxMode").AsBool();
            input.RequestedThemeIds = IntArrayFrom(o.Get("requestedThemeIds"));
            var c = o.Get("combat");
            // Only "aggressiveness" decides whether combat settings exist. Once it is present, all
            // nine fields are read.
            if (!c.Has("aggressiveness")) { input.Combat = null; return input; }
            var combat = new CombatSnapshot();
            combat.Aggressiveness = c.Get("aggressiveness").AsDouble();
            combat.InitialLevel = c.Get("initialLevel").AsDouble();
            combat.InitialGrowth = c.Get("initialGrowth").AsDouble();
            combat.InitialColonize = c.Get("initialColonize").AsDouble();
            combat.MaxDensity = c.Get("maxDensity").AsDouble();
            combat.GrowthSpeedFactor = c.Get("growthSpeedFactor").AsDouble();
            combat.PowerThreatFactor = c.Get("powerThreatFactor").AsDouble();
            combat.BattleThreatFactor = c.Get("battleThreatFactor").AsDouble();
            combat.BattleExpFactor = c.Get("battleExpFactor").AsDouble();
            input.Combat = combat;
            return input;
        }

        /// <summary>
        /// The thirteen legacy keys are always written. Multiplier and astrophysical keys are added
        /// only when their flags are set, matching the sets BodyFromJson allows.
        /// </summary>
        static JsonValue BodyJson(BodyContract b, bool multiplier, bool astrophysical)
        {
            var o = JsonValue.Object();
            o.Add("index", JsonValue.Number(b.Index));
            o.Add("isMoon", JsonValue.Bool(b.IsMoon));
            o.Add("gas", JsonValue.Bool(b.Gas));
            o.Add("birth", JsonValue.Bool(b.Birth));
            o.Add("primaryOrdinal", JsonValue.Number(b.PrimaryOrdinal));
            o.Add("moonSlot", JsonValue.Number(b.MoonSlot));
            o.Add("orbitIndex", JsonValue.Number(b.OrbitIndex));
            o.Add("parentOrdinal", JsonValue.Number(b.ParentOrdinal));
            o.Add("parentIndex", JsonValue.Number(b.ParentIndex));
            o.Add("radius", JsonValue.Number(b.Radius));
            o.Add("gasScale", JsonValue.Number(b.GasScale));
            o.Add("infoSeed", JsonValue.Number(b.InfoSeed));
            o.Add("genSeed", JsonValue.Number(b.GenSeed));
            if (multiplier)
            {
                o.Add("sizeCategory", JsonValue.String(SizeCategoryName(b.SizeCategory)));
                o.Add("actualRadius", JsonValue.Number(b.ActualRadius));
                o.Add("themeId", JsonValue.Number(b.ThemeId));
                o.Add("orbitRadiusAu", JsonValue.Number(b.OrbitRadiusAu));
                o.Add("orbitalPeriodSeconds", JsonValue.Number(b.OrbitalPeriodSeconds));
            }
            if (astrophysical)
                WriteAstrophysicalBody(o, b);
            return o;
        }

        // Explicit native API references are gathered only by this opt-in profile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void WriteAstrophysicalBody(JsonValue o, BodyContract body)
        {
            // A null EvolutionVeins list is written as an empty array. Reading it back yields an
            // empty array rather than null.
            o.Add("surface", SurfaceJson(body.Surface));
            var veins = JsonValue.Array();
            if (body.EvolutionVeins != null)
                foreach (var goal in body.EvolutionVeins) veins.Items.Add(VeinGoalJson(goal));
            o.Add("evolutionVeins", veins);
        }

        /// <summary>
        /// Also the reference form for ReadAstrophysicalBody's canonical comparison.
        /// </summary>
        static JsonValue SurfaceJson(AstrophysicalSurface surface)
        {
            return JsonValue.Object()
                .Add("windStrength", JsonValue.Number(surface.WindStrength))
                .Add("geothermalFactor", JsonValue.Number(surface.GeothermalFactor))
                .Add("terrainFrequency", JsonValue.Number(surface.TerrainFrequency))
                .Add("terrainLandRelief", JsonValue.Number(surface.TerrainLandRelief))
                .Add("terrainSeabedRelief", JsonValue.Number(surface.TerrainSeabedRelief));
        }

        /// <summary>
        /// Only bits 0–3 may be set. Example: 0xF is accepted, 0x10 is rejected, and -1 is rejected
        /// because its high bits are set.
        /// </summary>
        static StellarEvolution ReadEvolution(JsonValue value, string path)
        {
            int flags = value.AsInt();
            if ((flags & ~0xF) != 0)
                throw Invalid(path, "unknown stellar evolution flag.");
            return (StellarEvolution)flags;
        }

        static JsonValue VeinGoalJson(EvolutionVeinGoal goal)
        {
            return JsonValue.Object()
                .Add("type", JsonValue.Number((byte)goal.Type))
                .Add("clusters", JsonValue.Number(goal.Clusters))
                .Add("guaranteed", JsonValue.Bool(goal.Guaranteed));
        }

        /// <summary>
        /// Fields are read first and unknown keys are checked afterwards, so a missing required key
        /// and an extra key both end in an exception.
        /// </summary>
        static BodyContract BodyFromJson(JsonValue o, bool multiplier, bool astrophysical)
        {
            var b = new BodyContract();
            b.Index = o.Get("index").AsInt();
            b.IsMoon = o.Get("isMoon").AsBool();
            b.Gas = o.Get("gas").AsBool();
            b.Birth = o.Get("birth").AsBool();
            b.PrimaryOrdinal = o.Get("primaryOrdinal").AsInt();
            b.MoonSlot = o.Get("moonSlot").AsInt();
            b.OrbitIndex = o.Get("orbitIndex").AsInt();
            b.ParentOrdinal = o.Get("parentOrdinal").AsInt();
            b.ParentIndex = o.Get("parentIndex").AsInt();
            b.Radius = o.Get("radius").AsInt();
            b.GasScale = o.Get("gasScale").AsInt();
            b.InfoSeed = o.Get("infoSeed").AsInt();
            b.GenSeed = o.Get("genSeed").AsInt();
            if (multiplier)
            {
                b.SizeCategory = ParseSizeCategory(o.Get("sizeCategory").AsString());
                b.ActualRadius = o.Get("actualRadius").AsDouble();
                b.ThemeId = o.Get("themeId").AsInt();
                b.OrbitRadiusAu = o.Get("orbitRadiusAu").AsDouble();
                b.OrbitalPeriodSeconds = o.Get("orbitalPeriodSeconds").AsDouble();
            }
            if (astrophysical)
                ReadAstrophysicalBody(o, b);
            // Multiplier contracts allow the wider key set; astrophysical bodies additionally
            // allow "surface" and "evolutionVeins".
            var allowed = multiplier ? MultiplierBodyFields : LegacyBodyFields;
            foreach (var key in o.Members)
                if (!allowed.Contains(key.Key) && !(astrophysical && (key.Key == "surface"
                    || key.Key == "evolutionVeins")))
                    throw Invalid("body." + key.Key, "unknown body contract field.");
            return b;
        }

        // Explicit native API references are gathered only by this opt-in profile.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static void ReadAstrophysicalBody(JsonValue o, BodyContract body)
        {
            // The five surface values are narrowed to float. They must then serialize back to
            // exactly the input text, so non-float values and extra keys are rejected.
            var surface = o.Get("surface");
            body.Surface = new AstrophysicalSurface((float)surface.Get("windStrength").AsDouble(),
                (float)surface.Get("geothermalFactor").AsDouble(),
                (float)surface.Get("terrainFrequency").AsDouble(),
                (float)surface.Get("terrainLandRelief").AsDouble(),
                (float)surface.Get("terrainSeabedRelief").AsDouble());
            if (SurfaceJson(body.Surface).ToJson(false) != surface.ToJson(false))
                throw Invalid("body.surface", "expected canonical frozen float parameters.");
            var veins = o.Get("evolutionVeins").AsArray();
            // At most 14 goals per body; 15 or more is rejected before any goal is read.
            if (veins.Count >= 15)
                throw Invalid("body.evolutionVeins", "too many vein types.");
            body.EvolutionVeins = new EvolutionVeinGoal[veins.Count];
            for (int i = 0; i < veins.Count; i++)
            {
                var goal = veins[i];
                int type = goal.Get("type").AsInt();
                // Vein types must be 1 through 14; 0, negatives and 15 or above are rejected.
                if (type <= 0 || type >= 15)
                    throw Invalid("body.evolutionVeins.type", "unknown vein type.");
                var parsed = new EvolutionVeinGoal((EVeinType)type, goal.Get("clusters").AsInt(),
                    goal.Get("guaranteed").AsBool());
                // Comparing the rewritten goal with the input rejects extra keys and values that
                // do not keep their form when converted.
                if (VeinGoalJson(parsed).ToJson(false) != goal.ToJson(false))
                    throw Invalid("body.evolutionVeins", "expected canonical frozen vein fields.");
                body.EvolutionVeins[i] = parsed;
            }
        }

        /// <summary>
        /// The three known categories map to fixed names; any other value falls back to its enum
        /// name.
        /// </summary>
        static string SizeCategoryName(PlanetSizeCategory category)
        {
            switch (category)
            {
                case PlanetSizeCategory.Rocky: return "Rocky";
                case PlanetSizeCategory.GasGiant: return "GasGiant";
                case PlanetSizeCategory.IceGiant: return "IceGiant";
                default: return category.ToString();
            }
        }

        /// <summary>
        /// Only the three names written above are accepted, compared case-sensitively.
        /// </summary>
        static PlanetSizeCategory ParseSizeCategory(string category)
        {
            switch (category)
            {
                case "Rocky": return PlanetSizeCategory.Rocky;
                case "GasGiant": return PlanetSizeCategory.GasGiant;
                case "IceGiant": return PlanetSizeCategory.IceGiant;
                default: throw Invalid("body.sizeCategory",
                    "the final native size category is unsupported.");
            }
        }

        /// <summary>
        /// A null array is written as an empty JSON array.
        /// </summary>
        static JsonValue IntArray(int[] values)
        {
            if (values == null) return JsonValue.Array();
            var list = new List<JsonValue>(values.Length);
            foreach (int value in values) list.Add(JsonValue.Number(value));
            return JsonValue.Array(list);
        }

        static int[] IntArrayFrom(JsonValue value)
        {
            return value.AsIntArrayOrNull();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes of the text without a byte-order mark and returns them as hex.
        /// The result depends on the exact text, including member order and number formatting.
        /// </summary>
        public static string Sha256(string text)
        {
            using (var hash = SHA256.Create())
                return SnapshotJson.ToHex(hash.ComputeHash(SnapshotJson.Utf8NoBom.GetBytes(text)));
        }

        /// <summary>
        /// Returns the exception rather than throwing it, so callers write "throw Invalid(...)" and
        /// the compiler still sees that the branch ends.
        /// </summary>
        static TitanWorldsGenerationException Invalid(string path, string reason)
        {
            return new TitanWorldsGenerationException("Contract", path, reason);
        }
    }
}
