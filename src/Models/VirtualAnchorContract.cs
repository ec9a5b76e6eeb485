/*
 * Builds, writes out, reads back and checks an immutable record of the native galaxy settings and
 * topology that a custom galaxy is anchored to. Create copies the snapshot's input and hashes the
 * native topology. It sets schema version 1, or version 2 when a hive layout hash is supplied,
 * then hashes the contract's own JSON minus its hash field and runs Validate. FromJson reverses
 * ToJson with a strict field set and also ends in Validate, which recomputes that hash, so any
 * altered field is rejected. CopyInput deep-copies the settings and refuses non-finite numbers
 * before they reach the JSON writer.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Diagnostics;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    internal readonly struct EvolutionVeinGoal
    {
        /// <summary>
        /// Plain immutable triple of vein type, cluster count and a flag that defaults to false.
        /// </summary>
        internal readonly EVeinType Type; internal readonly int Clusters; internal readonly bool Guaranteed;
        internal EvolutionVeinGoal(EVeinType type, int clusters, bool guaranteed = false) { Type = type; Clusters = clusters; Guaranteed = guaranteed; }
    }

    /// <summary>Immutable integrity contract for the stationary vanilla-geometry anchor.</summary>
    public sealed class VirtualAnchorContract
    {
        /// <summary>
        /// Validate demands the custom marker in Input. The native value is written into a copy
        /// only when the topology hash is computed.
        /// </summary>
        public const int CustomGalaxyAlgorithm = 20260501;
        public const int NativeGalaxyAlgorithm = 20200403;
        public const string SchemaName = "titanworlds-p5-virtual-anchor-contract";
        public const int SchemaVersion = 1;
        public const string RuntimeVersion = "stationary-virtual-anchor-1";
        public const int CombatSchemaVersion = 2;
        public const string CombatRuntimeVersion = "stationary-virtual-anchor-combat-1";

        /// <summary>
        /// The setter is private, so the version can only come from Create or FromJson. Version
        /// selects both the validation branch and the JSON field set.
        /// </summary>
        public int Version { get; private set; } = SchemaVersion;
        public GenerationInput Input;
        /// <summary>
        /// Validate accepts only 1, and Create requires the snapshot's birth star to equal it.
        /// </summary>
        public int AnchorStarId = 1;
        public int BirthPlanetId;
        public string AssemblySha256;
        public string GameVersion;
        public string NativeTopologySha256;
        public string ContractSha256;
        /// <summary>
        /// Null for version 1 and a 64-character lowercase hex hash for version 2. It is written to
        /// and read from JSON only for version 2.
        /// </summary>
        public string NativeHiveLayoutSha256 { get; private set; }

        public static VirtualAnchorContract Create(
            GalaxySnapshot nativeSnapshot, string assemblySha256, string gameVersion, bool requirePeace = true)
            => Create(nativeSnapshot, assemblySha256, gameVersion, requirePeace, null);

        /// <summary>
        /// The hash is checked up front, so a combat contract never exists without it. Passing a
        /// non-null hash makes Create choose CombatSchemaVersion.
        /// </summary>
        internal static VirtualAnchorContract CreateCombat(
            GalaxySnapshot nativeSnapshot, string assemblySha256, string gameVersion, string hiveLayoutSha256)
        {
            if (!IsHash(hiveLayoutSha256)) throw Invalid("hives", "the frozen native hive slot hash is required.");
            return Create(nativeSnapshot, assemblySha256, gameVersion, true, hiveLayoutSha256);
        }

        private static VirtualAnchorContract Create(
            GalaxySnapshot nativeSnapshot, string assemblySha256, string gameVersion, bool requirePeace, string hiveLayoutSha256)
        {
            if (nativeSnapshot == null) throw Invalid("galaxy", "the native generation snapshot is missing.");
            // Input is copied rather than shared, so later edits to the snapshot's input cannot
            // alter the hashed contract.
            var contract = new VirtualAnchorContract
            {
                Input = CopyInput(nativeSnapshot.Input),
                BirthPlanetId = nativeSnapshot.BirthPlanetId,
                AssemblySha256 = assemblySha256,
                GameVersion = gameVersion,
                NativeTopologySha256 = ComputeNativeTopologySha256(nativeSnapshot),
                Version = hiveLayoutSha256 == null ? SchemaVersion : CombatSchemaVersion,
                NativeHiveLayoutSha256 = hiveLayoutSha256
            };
            if (nativeSnapshot.BirthStarId != contract.AnchorStarId)
                throw Invalid("birthStarId", "the virtual anchor must retain the native birth host.");
            // The hash has to be computed after every field is set, because Validate recomputes it
            // and compares the two.
            contract.ContractSha256 = contract.ComputeContractSha256();
            contract.Validate(requirePeace);
            return contract;
        }

        /// <summary>Validates identity and recomputes its immutable hash.</summary>
        public void Validate(bool requirePeace = true)
        {
            if (Input == null || Input.AlgorithmVersion != CustomGalaxyAlgorithm)
                throw Invalid("input.algorithmVersion", "the virtual-anchor identity marker is missing.");
            // Example: a seed of 100000000 or a star count of 19 or 81 is rejected, while 0 to
            // 99999999 and 20 to 80 pass.
            if (Input.Seed < 0 || Input.Seed > 99999999
                || Input.RequestedStarCount < 20
                || Input.RequestedStarCount > 80)
                throw Invalid("input", "the virtual-anchor seed or star count is outside the supported range.");
            // Version 1 needs Peace mode only when requirePeace is true. Any other version must be
            // 2 with Peace off, combat settings present and a hive hash. An unknown version also
            // lands in the throw below.
            if (Version == SchemaVersion)
            {
                if (requirePeace && !Input.IsPeaceMode)
                    throw Invalid("input.isPeaceMode", "the original virtual-anchor contract requires Peace mode.");
            }
            else if (Version != CombatSchemaVersion || Input.IsPeaceMode
                     || Input.Combat == null || !IsHash(NativeHiveLayoutSha256))
            {
                throw Invalid("hives", "a combat virtual anchor requires Dark Fog, its original settings and the frozen native slots.");
            }
            // The negated comparison rejects NaN as well as zero and negative multipliers.
            if (!(Input.ResourceMultiplier > 0) || double.IsInfinity(Input.ResourceMultiplier)
                || Input.CreationVersion == null || Input.EffectiveThemeIds == null
                || Input.EffectiveThemeIds.Length == 0)
                throw Invalid("input", "the original generation settings or theme order are missing or invalid.");
            // Effective themes must be positive and unique. Requested themes may repeat but must
            // be positive. A null requested list is skipped, while an empty one still throws in
            // CheckThemes.
            CheckThemes(Input.EffectiveThemeIds, false);
            if (Input.RequestedThemeIds != null) CheckThemes(Input.RequestedThemeIds, true);
            // Birth planet IDs are accepted only from 101 to 199.
            if (AnchorStarId != 1 || BirthPlanetId <= 100 || BirthPlanetId >= 200)
                throw Invalid("anchorStarId", "the virtual anchor must keep the native birth star and planet IDs.");
            if (!IsHash(AssemblySha256) || string.IsNullOrEmpty(GameVersion) || !IsHash(NativeTopologySha256))
                throw Invalid("identity", "the exact game identity and native topology hash are required.");
            // The returned text is discarded. The call only runs the input through the writer that
            // the hash also uses, before the hash comparison.
            SnapshotJson.WriteInputFragment(Input);
            // The hash field itself is excluded from the hashed JSON, so changing any other field,
            // including the version, makes the recomputed value differ.
            if (!IsHash(ContractSha256) || ComputeContractSha256() != ContractSha256)
                throw Invalid("contractSha256", "the immutable virtual-anchor contract changed.");
        }
        private static void CheckThemes(int[] ids, bool requested)
        {
            // The duplicate check is skipped for requested lists. A negative or zero ID always
            // fails.
            if (ids.Length == 0) throw Invalid("input.themes", "the generation theme set is empty.");
            var seen = new HashSet<int>();
            foreach (int id in ids)
                if (id <= 0 || (!requested && !seen.Add(id)))
                    throw Invalid("input.themes", "the generation theme order is invalid.");
        }

        /// <summary>
        /// ToJson(false) leaves out contractSha256, so the hash never covers itself.
        /// </summary>
        public string ComputeContractSha256()
            => SnapshotJson.Hash(ToJson(false).ToJson(false));

        /// <summary>
        /// Fields are added in a fixed order, so the same contract always gives the same JSON and
        /// the same hash. The hive hash appears only for version 2.
        /// </summary>
        public JsonValue ToJson(bool includeHash = true)
        {
            JsonValue root = JsonValue.Object();
            root.Add("schema", JsonValue.String(SchemaName));
            root.Add("schemaVersion", JsonValue.Number(Version));
            root.Add("runtimeVersion", JsonValue.String(
                Version == CombatSchemaVersion ? CombatRuntimeVersion : RuntimeVersion));
            root.Add("anchorStarId", JsonValue.Number(AnchorStarId));
            root.Add("birthPlanetId", JsonValue.Number(BirthPlanetId));
            root.Add("assemblySha256", JsonValue.String(AssemblySha256));
            root.Add("gameVersion", JsonValue.String(GameVersion));
            root.Add("nativeTopologySha256", JsonValue.String(NativeTopologySha256));
            if (Version == CombatSchemaVersion)
                root.Add("nativeHiveLayoutSha256", JsonValue.String(NativeHiveLayoutSha256));
            // The input is embedded by parsing the same fragment text that SameGenerationInput
            // compares.
            root.Add("input", JsonValue.Parse(SnapshotJson.WriteInputFragment(Input)));
            if (includeHash) root.Add("contractSha256", JsonValue.String(ContractSha256));
            return root;
        }

        public static VirtualAnchorContract FromJson(JsonValue doc)
        {
            // The version is read first because it decides whether nativeHiveLayoutSha256 belongs
            // to the required field set.
            int version = doc.Get("schemaVersion").AsInt();
            bool combat = version == CombatSchemaVersion;
            var fields = new List<string> { "schema", "schemaVersion", "runtimeVersion", "anchorStarId",
                "birthPlanetId", "assemblySha256", "gameVersion", "nativeTopologySha256", "input", "contractSha256" };
            if (combat) fields.Add("nativeHiveLayoutSha256");
            // The field set must match exactly, so an extra, duplicate or missing key throws
            // before any value is read.
            RequireFields(doc, fields.ToArray());
            // The schema name must match, the version must be 1 or 2, and the runtime string must
            // be the one paired with that version.
            if (doc.Get("schema").AsString() != SchemaName
                || ((version != SchemaVersion && !combat)
                    || doc.Get("runtimeVersion").AsString() != (combat ? CombatRuntimeVersion : RuntimeVersion)))
                throw Invalid("schema", "unsupported virtual-anchor contract version.");
            var contract = new VirtualAnchorContract { Version = version };
            // A version-1 document has no hive field, so the hash stays null, matching what Create
            // sets.
            contract.NativeHiveLayoutSha256 = combat ? doc.Get("nativeHiveLayoutSha256").AsString() : null;
            contract.AnchorStarId = doc.Get("anchorStarId").AsInt();
            contract.BirthPlanetId = doc.Get("birthPlanetId").AsInt();
            contract.AssemblySha256 = doc.Get("assemblySha256").AsString();
            contract.GameVersion = doc.Get("gameVersion").AsString();
            contract.NativeTopologySha256 = doc.Get("nativeTopologySha256").AsString();
            contract.ContractSha256 = doc.Get("contractSha256").AsString();
            contract.Input = ReadInput(doc.Get("input"));
            // Validate(true) means a loaded version-1 contract must be in Peace mode, and the
            // stored hash must equal the recomputed one.
            contract.Validate(true);
            return contract;
        }

        /// <summary>Hash of the retained ordinary top-level topology.</summary>
        public static string ComputeNativeTopologySha256(GalaxySnapshot snapshot, GenerationInput frozenInput = null)
        {
            var input = CopyInput(frozenInput ?? snapshot.Input);
            input.AlgorithmVersion = NativeGalaxyAlgorithm;
            return SnapshotJson.Hash(SnapshotJson.WriteSnapshot(new GalaxySnapshot
            {
                SchemaVersion = snapshot.SchemaVersion,
                Input = input,
                StarCount = snapshot.StarCount,
                BirthStarId = snapshot.BirthStarId,
                BirthPlanetId = snapshot.BirthPlanetId,
                Stars = snapshot.Stars
            }));
        }

        /// <summary>Same settings as the old contract, ignoring only the sandbox flag.</summary>
        public static bool SameGenerationInput(GenerationInput expected, GenerationInput actual)
        {
            // A null on either side counts as different settings.
            if (expected == null || actual == null) return false;
            var copy = CopyInput(actual);
            // The sandbox flag of the copy is overwritten with the expected value, so that flag
            // alone may differ. Every other setting must produce an identical canonical fragment.
            copy.IsSandboxMode = expected.IsSandboxMode;
            return SnapshotJson.WriteInputFragment(expected) == SnapshotJson.WriteInputFragment(copy);
        }

        public static GenerationInput CopyInput(GenerationInput input)
        {
            // Theme arrays are cloned, and null arrays stay null. A null CreationVersion throws
            // FormatException, and a non-finite multiplier throws InvalidOperationException.
            if (input == null) throw Invalid("input", "the generation input is missing.");
            var copy = new GenerationInput
            {
                AlgorithmVersion = input.AlgorithmVersion, Seed = input.Seed,
                RequestedStarCount = input.RequestedStarCount,
                ResourceMultiplier = RequireFinite(input.ResourceMultiplier),
                RequestedThemeIds = (int[])input.RequestedThemeIds?.Clone(),
                EffectiveThemeIds = (int[])input.EffectiveThemeIds?.Clone(),
                CreationVersion = input.CreationVersion ?? throw new FormatException("JSON string expected"),
                StarNameLcid = input.StarNameLcid, PlayerProto = input.PlayerProto,
                IsPeaceMode = input.IsPeaceMode, IsSandboxMode = input.IsSandboxMode
            };
            // Combat settings are deep-copied only when present, and each value must be finite.
            if (input.Combat != null)
                copy.Combat = new CombatSnapshot
                {
                    Aggressiveness = RequireFinite(input.Combat.Aggressiveness),
                    InitialLevel = RequireFinite(input.Combat.InitialLevel),
                    InitialGrowth = RequireFinite(input.Combat.InitialGrowth),
                    InitialColonize = RequireFinite(input.Combat.InitialColonize),
                    MaxDensity = RequireFinite(input.Combat.MaxDensity),
                    GrowthSpeedFactor = RequireFinite(input.Combat.GrowthSpeedFactor),
                    PowerThreatFactor = RequireFinite(input.Combat.PowerThreatFactor),
                    BattleThreatFactor = RequireFinite(input.Combat.BattleThreatFactor),
                    BattleExpFactor = RequireFinite(input.Combat.BattleExpFactor)
                };
            return copy;
        }

        private static double RequireFinite(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new InvalidOperationException("Non-finite numbers cannot be written as canonical JSON.");
            return value;
        }

        /// <summary>
        /// "combat" is always required. ReadInput treats an empty object as no combat settings.
        /// </summary>
        private static readonly string[] InputFields = { "algorithmVersion", "seed",
            "requestedStarCount", "resourceMultiplier", "requestedThemeIds", "effectiveThemeIds",
            "creationVersion", "starNameLcid", "playerProto", "isPeaceMode", "isSandboxMode", "combat" };
        private static readonly string[] CombatFields = {
            "aggressiveness", "initialLevel", "initialGrowth", "initialColonize", "maxDensity",
            "growthSpeedFactor", "powerThreatFactor", "battleThreatFactor", "battleExpFactor" };

        private static GenerationInput ReadInput(JsonValue doc)
        {
            // The field set must be exact, as for the outer document.
            RequireFields(doc, InputFields);
            var input = new GenerationInput
            {
                AlgorithmVersion = doc.Get("algorithmVersion").AsInt(),
                Seed = doc.Get("seed").AsInt(),
                RequestedStarCount = doc.Get("requestedStarCount").AsInt(),
                ResourceMultiplier = doc.Get("resourceMultiplier").AsDouble(),
                RequestedThemeIds = ReadIds(doc.Get("requestedThemeIds")),
                EffectiveThemeIds = ReadIds(doc.Get("effectiveThemeIds")),
                CreationVersion = doc.Get("creationVersion").AsString(),
                StarNameLcid = doc.Get("starNameLcid").AsInt(),
                PlayerProto = doc.Get("playerProto").AsInt(),
                IsPeaceMode = doc.Get("isPeaceMode").AsBool(),
                IsSandboxMode = doc.Get("isSandboxMode").AsBool()
            };
            var combat = doc.Get("combat");
            // Combat must be an object. An empty one leaves Input.Combat null, and a non-empty one
            // must hold exactly the nine combat fields.
            if (combat.Type != JsonValue.Kind.Object) throw Invalid("input.combat", "combat settings must be an object.");
            if (combat.Members.Count == 0) return input;
            RequireFields(combat, CombatFields);
            input.Combat = new CombatSnapshot
            {
                Aggressiveness = combat.Get("aggressiveness").AsDouble(),
                InitialLevel = combat.Get("initialLevel").AsDouble(),
                InitialGrowth = combat.Get("initialGrowth").AsDouble(),
                InitialColonize = combat.Get("initialColonize").AsDouble(),
                MaxDensity = combat.Get("maxDensity").AsDouble(),
                GrowthSpeedFactor = combat.Get("growthSpeedFactor").AsDouble(),
                PowerThreatFactor = combat.Get("powerThreatFactor").AsDouble(),
                BattleThreatFactor = combat.Get("battleThreatFactor").AsDouble(),
                BattleExpFactor = combat.Get("battleExpFactor").AsDouble()
            };
            return input;
        }

        private static int[] ReadIds(JsonValue value) => value.AsIntArrayOrNull();

        /// <summary>
        /// HashSet.Remove returns false both for an unknown key and for a key already seen, so both
        /// throw. Keys left over after the loop are missing fields. Matching is ordinal and
        /// case-sensitive.
        /// </summary>
        internal static void RequireFields(JsonValue doc, params string[] names)
        {
            if (doc.Type != JsonValue.Kind.Object) throw Invalid("json", "a JSON object is required.");
            var expected = new HashSet<string>(names, StringComparer.Ordinal);
            foreach (var member in doc.Members)
                if (!expected.Remove(member.Key)) throw Invalid(member.Key, "unknown or duplicate virtual-anchor field.");
            if (expected.Count != 0) throw Invalid("json", "a required virtual-anchor field is missing.");
        }
        /// <summary>
        /// Accepts exactly 64 characters of lowercase hex. Uppercase letters or any other length
        /// fail.
        /// </summary>
        private static bool IsHash(string value)
        {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
        private static TitanWorldsGenerationException Invalid(string path, string reason)
        {
            return new TitanWorldsGenerationException("VirtualAnchor", path, reason);
        }
    }
}
