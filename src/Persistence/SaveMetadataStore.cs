/*
 * Keeps a JSON sidecar beside each custom save that records the save's SHA-256 and byte length
 * plus the serialized world contract and its hashes, and rechecks all of these on load.
 * SaveTransaction wraps a game save. Begin copies the existing main save, sidecar and optional mod
 * save to stamped backups. CommitMetadata then hashes the freshly written main file and writes the
 * sidecar atomically, or deletes a stale sidecar for a vanilla save. Any failure restores or
 * removes files through RollbackCore. RotateAutosaves shifts sidecars along the autosave slots and
 * reports anomalies as strings instead of throwing. VirtualAnchorMetadataStore pairs the main save
 * with a second, stricter schema.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using TitanWorlds.Diagnostics;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.Persistence
{
    /// <summary>
    /// Persistence sidecar. A custom world cannot be reconstructed from seed alone, so its contract is
    /// stored in a metadata file next to the main save; vanilla saves have no such file.
    /// </summary>
    public static class SaveMetadataStore
    {
        public const string SchemaName = "titanworlds-p2-savemeta";
        public const int SchemaVersion = 1;
        /// <summary>
        /// Schema version 2 is written for scaled-factory saves; Load accepts both 1 and 2 and
        /// marks version 1 as LegacyBuildPlane.
        /// </summary>
        internal const int ScaledBuildPlaneSchema = 2;
        public const string SidecarSuffix = ".twmeta";

        /// <summary>
        /// The sidecar name is the full save path plus the suffix, so a.dsv pairs with
        /// a.dsv.twmeta.
        /// </summary>
        public static string SidecarPath(string savePath)
        {
            return savePath + SidecarSuffix;
        }

        public static JsonValue ToJson(P2Contract contract, string mainSaveSha256, long mainSaveBytes, string pluginVersion)
        {
            return ToJson(contract, mainSaveSha256, mainSaveBytes, pluginVersion, SchemaVersion);
        }

        /// <summary>
        /// Before building JSON, this runs structure validation when a master exists or size
        /// multipliers are used, and applies RequirePeace to moving hierarchies. It also passes to
        /// P2Contract.Require whether the recomputed fingerprint and contract hash still equal the
        /// stored ones. That check keeps a sidecar from recording a contract edited after
        /// generation.
        /// </summary>
        static JsonValue ToJson(P2Contract contract, string mainSaveSha256, long mainSaveBytes,
            string pluginVersion, int schemaVersion)
        {
            if (contract.Master != null || contract.UsesSizeMultipliers) contract.ValidateStructure();
            if (contract.HasMovingHierarchy) MasterRuntimePolicy.RequirePeace(contract.Input);
            if (contract.HasMovingHierarchy || contract.UsesSizeMultipliers)
                P2Contract.Require(P2ContractJson.ComputeInputFingerprint(contract) == contract.InputFingerprint &&
                    P2ContractJson.ComputeContractSha256(contract) == contract.ContractSha256,
                    "contractSha256", "the world contract changed after generation.");
            JsonValue root = JsonValue.Object();
            root.Add("schema", JsonValue.String(SchemaName));
            root.Add("schemaVersion", JsonValue.Number(schemaVersion));
            root.Add("pluginVersion", JsonValue.String(pluginVersion ?? ""));
            // savedUtc uses the round-trip ISO 8601 format and is never read back by Load.
            root.Add("savedUtc", JsonValue.String(DateTime.UtcNow.ToString("o")));
            root.Add("mainSaveSha256", JsonValue.String(mainSaveSha256));
            root.Add("mainSaveBytes", JsonValue.Number(mainSaveBytes));
            root.Add("contractSha256", JsonValue.String(contract.ContractSha256));
            root.Add("inputFingerprint", JsonValue.String(contract.InputFingerprint));
            root.Add("contract", P2ContractJson.FromRoundTrip(contract));
            return root;
        }

        public static string Serialize(P2Contract contract, string mainSaveSha256, long mainSaveBytes, string pluginVersion)
        {
            return ToJson(contract, mainSaveSha256, mainSaveBytes, pluginVersion).ToJson(true);
        }

        internal static string SerializeScaledFactory(P2Contract contract, string mainSaveSha256,
            long mainSaveBytes, string pluginVersion)
        {
            return ToJson(contract, mainSaveSha256, mainSaveBytes, pluginVersion, ScaledBuildPlaneSchema)
                .ToJson(true);
        }

        /// <summary>
        /// Write-then-rename: a crash never leaves a truncated main-save-less sidecar.
        /// </summary>
        public static void WriteAtomic(string sidecarPath, string content)
        {
            // Content goes to the .tmp file first. File.Replace then swaps it in and keeps the
            // prior sidecar as .bak, while a first write simply renames the temp file into place.
            string temp = sidecarPath + ".tmp";
            string backup = sidecarPath + ".bak";
            File.WriteAllText(temp, content, SnapshotJson.Utf8NoBom);
            if (File.Exists(sidecarPath)) File.Replace(temp, sidecarPath, backup, true);
            else File.Move(temp, sidecarPath);
        }

        /// <summary>
        /// Reads and fully validates the sidecar against the main save. Returns an error message instead of
        /// throwing so the caller can fail closed with the mandatory notification.
        /// </summary>
        public static SidecarLoadResult Load(string savePath, string expectedMainSha256)
        {
            // Checks run from cheapest to costliest: file presence, read, parse, header schema and
            // hash, byte length, then contract validation and recomputed hashes. The first failure
            // sets Error and returns, leaving Contract null.
            SidecarLoadResult result = new SidecarLoadResult();
            string sidecarPath = SidecarPath(savePath);
            if (!File.Exists(savePath))
            {
                result.Error = "the main save file is missing.";
                return result;
            }
            if (!File.Exists(sidecarPath))
            {
                result.Error = "custom save metadata is missing; a custom world cannot be reconstructed " +
                    "from seed alone. Restore the matching " + Path.GetFileName(sidecarPath) +
                    " file next to the save, or load a backup.";
                return result;
            }
            string text;
            try { text = File.ReadAllText(sidecarPath, System.Text.Encoding.UTF8); }
            catch (Exception exception) { result.Error = "custom save metadata could not be read (" +
                exception.GetType().Name + ")."; return result; }
            JsonValue root;
            try { root = JsonValue.Parse(text); }
            catch (Exception exception) { result.Error = "custom save metadata is corrupt (" +
                exception.GetType().Name + ": " + exception.Message + ")."; return result; }
            // Header problems reach this block as a FormatException, from the object check or from
            // ReadHeaderField, and become a single header error message.
            try
            {
                if (root.Type != JsonValue.Kind.Object) throw new FormatException("a JSON object is required.");
                string schema = ReadHeaderField(root, "schema", value => value.AsString());
                if (schema != SchemaName)
                {
                    result.Error = "unsupported save metadata schema '" + schema + "'.";
                    return result;
                }
                int schemaVersion = ReadHeaderField(root, "schemaVersion", value => value.AsInt());
                if (schemaVersion != SchemaVersion && schemaVersion != ScaledBuildPlaneSchema)
                {
                    result.Error = "unsupported save metadata schema version " + schemaVersion + ".";
                    return result;
                }
                string recordedHash = ReadHeaderField(root, "mainSaveSha256", value => value.AsString());
                // LegacyBuildPlane is set before the hash comparison, so it reflects the schema
                // even when a mismatch error is returned.
                result.LegacyBuildPlane = schemaVersion == SchemaVersion;
                // A null expected hash skips this comparison; the byte-length check below still
                // applies.
                if (expectedMainSha256 != null && recordedHash != expectedMainSha256)
                {
                    result.Error = "save metadata does not belong to this save file (SHA-256 mismatch).";
                    return result;
                }
            }
            catch (FormatException exception)
            {
                result.Error = "save metadata header is invalid: " + exception.Message;
                return result;
            }
            try
            {
                long recordedBytes = root.Get("mainSaveBytes").AsLong();
                if (recordedBytes != new FileInfo(savePath).Length)
                {
                    result.Error = "save metadata does not belong to this save file (length mismatch).";
                    return result;
                }
                P2Contract contract = P2ContractJson.FromJson(root.Get("contract"));
                // Structure validation runs here only for contracts using neither size multipliers
                // nor combat layout, whereas ToJson validates whenever a master exists or
                // multipliers are used.
                if (!contract.UsesSizeMultipliers && !contract.UsesCombatLayout) contract.ValidateStructure();
                if (contract.HasMovingHierarchy) MasterRuntimePolicy.RequirePeace(contract.Input);
                string fingerprint = P2ContractJson.ComputeInputFingerprint(contract);
                // The recomputed fingerprint must equal the contract's own copy. For contracts
                // with a master or size multipliers, it must also equal the root-level copy. The
                // contract hash below is always checked against both copies.
                if (fingerprint != contract.InputFingerprint ||
                    ((contract.Master != null || contract.UsesSizeMultipliers) &&
                    fingerprint != root.Get("inputFingerprint").AsString()))
                {
                    result.Error = "save metadata input fingerprint does not match its contract.";
                    return result;
                }
                string contractHash = P2ContractJson.ComputeContractSha256(contract);
                if (contractHash != contract.ContractSha256 || contractHash != root.Get("contractSha256").AsString())
                {
                    result.Error = "save metadata contract hash does not match its contents.";
                    return result;
                }
                result.PluginVersion = root.Get("pluginVersion").AsString();
                result.Contract = contract;
                result.MainSaveBytes = recordedBytes;
                return result;
            }
            catch (TitanWorldsGenerationException exception)
            {
                result.Error = "save metadata contract is invalid at " + exception.DataPath + ": " + exception.Reason;
                return result;
            }
            catch (Exception exception)
            {
                result.Error = "save metadata contract is invalid (" + exception.GetType().Name + ": " + exception.Message + ").";
                return result;
            }
        }

        /// <summary>
        /// A missing field or bad format becomes a FormatException that names the field; exceptions
        /// of other types from the reader are not wrapped.
        /// </summary>
        static T ReadHeaderField<T>(JsonValue document, string field, Func<JsonValue, T> read)
        {
            JsonValue value;
            if (!document.TryGet(field, out value))
                throw new FormatException("required field '" + field + "' is missing.");
            try { return read(value); }
            catch (FormatException exception)
            {
                throw new FormatException("field '" + field + "' has the wrong format (" + exception.Message + ").", exception);
            }
        }

        /// <summary>
        /// Streams the file through SHA-256 and returns the digest as hex through
        /// SnapshotJson.ToHex; an unreadable file throws to the caller.
        /// </summary>
        public static string HashFile(string path)
        {
            using (SHA256 sha = SHA256.Create())
            using (FileStream stream = File.OpenRead(path))
                return SnapshotJson.ToHex(sha.ComputeHash(stream));
        }

        /// <summary>
        /// Rotates autosave slots and their metadata sidecars together. Returns human-readable anomalies
        /// for the load-time log.
        /// </summary>
        public static List<string> RotateAutosaves(string folder)
        {
            bool requiresMetadata = File.Exists(SidecarPath(Path.Combine(folder, "_autosave_tmp.dsv")));
            bool latestReady;
            return RotateAutosaves(folder, requiresMetadata, out latestReady);
        }

        /// <summary>
        /// A descriptor needs metadata when P2Contract reports it custom or its galaxyAlgo equals
        /// the fixed value compared here; otherwise a null descriptor needs none.
        /// </summary>
        internal static bool RequiresMetadata(GameDesc descriptor)
        {
            if (P2Contract.DescriptorIsCustom(descriptor)) return true;
            return descriptor != null && descriptor.galaxyAlgo == 20260501;
        }

        /// <summary>
        /// Sidecars shift one slot toward the end, tmp to 0, 0 to 1, 1 to 2 and 2 to 3, after the
        /// sidecar of _autosave_3 is deleted. Working from the end backward frees each destination
        /// before it is filled.
        /// </summary>
        internal static List<string> RotateAutosaves(string folder, bool requiresMetadata, out bool latestReady,
            Func<string, GameDesc> readHistoricalDescriptor = null,
            bool[] completedOperations = null)
        {
            List<string> anomalies = new List<string>();
            bool latestRotated = false;
            string[] slots = { "_autosave_tmp", "_autosave_0", "_autosave_1", "_autosave_2", "_autosave_3" };
            string finalMetadata = SidecarPath(Path.Combine(folder, slots[4] + ".dsv"));
            // With completedOperations given and its first entry false, only the moves whose index
            // is flagged true are replayed, and the final-slot delete runs only if entry 4 is set.
            // This mode returns latestReady false and skips verification.
            bool resumeMetadataRotation = completedOperations != null && !completedOperations[0];
            if (!resumeMetadataRotation || completedOperations[4])
            {
                if (File.Exists(finalMetadata))
                {
                    try { File.Delete(finalMetadata); }
                    catch (Exception exception)
                    {
                        // A sidecar that cannot be deleted is renamed aside with a unique suffix
                        // so it no longer sits at the final slot's path.
                        string retained = RetainPath(finalMetadata);
                        try
                        {
                            File.Move(finalMetadata, retained);
                            anomalies.Add("stale final-slot metadata retained as " + Path.GetFileName(retained) +
                                " after delete failed: " + exception.GetType().Name);
                        }
                        catch (Exception retainException)
                        {
                            anomalies.Add("stale final-slot metadata could not be deleted or retained: " +
                                Path.GetFileName(finalMetadata) + ": " + retainException.GetType().Name);
                        }
                    }
                }
            }
            for (int i = 3; i >= 0; i--)
            {
                if (resumeMetadataRotation && !completedOperations[i]) continue;
                string source = SidecarPath(Path.Combine(folder, slots[i] + ".dsv"));
                string destination = SidecarPath(Path.Combine(folder, slots[i + 1] + ".dsv"));
                if (!File.Exists(source)) continue;
                bool canMove = true;
                // An occupied destination is moved aside first; if that fails, the source stays in
                // place instead of overwriting it.
                if (File.Exists(destination))
                {
                    try
                    {
                        string retained = RetainPath(destination);
                        File.Move(destination, retained);
                        anomalies.Add("occupied destination metadata retained as " + Path.GetFileName(retained));
                    }
                    catch (Exception exception)
                    {
                        canMove = false;
                        anomalies.Add("could not retain occupied destination metadata " +
                            Path.GetFileName(destination) + ": " + exception.GetType().Name + "; source retained");
                    }
                }
                if (!canMove) continue;
                // latestRotated records that the temp autosave's sidecar actually reached
                // _autosave_0.
                try { File.Move(source, destination); if (i == 0) latestRotated = true; }
                catch (Exception exception)
                { anomalies.Add("move " + Path.GetFileName(source) + " failed; source metadata retained: " + exception.GetType().Name); }
            }
            if (resumeMetadataRotation)
            {
                latestReady = false;
                return anomalies;
            }
            // After rotation slots[1], _autosave_0, is the newest autosave. It is ready only when
            // its main file exists and its metadata presence matches requiresMetadata. For custom
            // saves its pair must also verify.
            string latestMain = Path.Combine(folder, slots[1] + ".dsv");
            latestReady = File.Exists(latestMain);
            if (!latestReady) anomalies.Add("latest autosave main file is missing: " + Path.GetFileName(latestMain));
            if (requiresMetadata && !latestRotated)
            {
                latestReady = false;
                anomalies.Add("the latest custom autosave is missing its newly written metadata");
            }
            if (!requiresMetadata && File.Exists(SidecarPath(latestMain)))
            {
                latestReady = false;
                anomalies.Add("unexpected custom metadata on the latest vanilla autosave");
            }
            // Every slot's pair is verified for the anomaly log. A descriptor reader is passed
            // only for _autosave_1 and later, so older main files without sidecars can be flagged
            // as custom autosaves missing metadata.
            for (int i = 0; i < slots.Length; i++)
            {
                bool verified = VerifyPair(Path.Combine(folder, slots[i] + ".dsv"), anomalies,
                    i >= 2 ? readHistoricalDescriptor : null);
                if (i == 1 && requiresMetadata) latestReady &= verified;
            }
            return anomalies;
        }

        /// <summary>
        /// Appends .retained, a UTC timestamp down to milliseconds and eight hex characters of a
        /// new GUID, keeping names apart even within one millisecond.
        /// </summary>
        static string RetainPath(string path)
        {
            string id = Guid.NewGuid().ToString("N").Substring(0, 8);
            return path + ".retained." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "." + id;
        }

        /// <summary>
        /// Returns true only when the sidecar's recorded byte length and SHA-256 both match the
        /// main file. A missing sidecar returns false, logging only what the optional descriptor
        /// check finds. Read or parse errors are logged as anomalies, never thrown.
        /// </summary>
        static bool VerifyPair(string mainPath, List<string> errors, Func<string, GameDesc> readHistoricalDescriptor)
        {
            string sidecar = SidecarPath(mainPath);
            if (!File.Exists(sidecar))
            {
                if (readHistoricalDescriptor != null && File.Exists(mainPath))
                    CheckHistoricalDescriptor(mainPath, errors, readHistoricalDescriptor);
                return false;
            }
            if (!File.Exists(mainPath))
            {
                errors.Add("autosave metadata without a main file retained: " + Path.GetFileName(sidecar));
                return false;
            }
            try
            {
                JsonValue root = JsonValue.Parse(File.ReadAllText(sidecar, System.Text.Encoding.UTF8));
                if (root.Get("mainSaveBytes").AsLong() == new FileInfo(mainPath).Length &&
                    root.Get("mainSaveSha256").AsString() == HashFile(mainPath))
                    return true;
                errors.Add("autosave pair mismatch retained and will be refused: " + Path.GetFileName(mainPath));
            }
            catch (Exception exception) { errors.Add("autosave pair verification failed and retained: " +
                Path.GetFileName(sidecar) + ": " + exception.GetType().Name); }
            return false;
        }

        /// <summary>
        /// A null descriptor and a thrown read both log as unreadable; a readable descriptor that
        /// needs no metadata adds nothing.
        /// </summary>
        static void CheckHistoricalDescriptor(string mainPath, List<string> errors,
            Func<string, GameDesc> readDescriptor)
        {
            try
            {
                string fileName = Path.GetFileNameWithoutExtension(mainPath);
                GameDesc descriptor = readDescriptor(fileName);
                if (descriptor == null)
                    errors.Add("could not read the historical autosave descriptor: " + Path.GetFileName(mainPath));
                else if (RequiresMetadata(descriptor))
                    errors.Add("historical custom autosave is missing its metadata: " +
                        Path.GetFileName(SidecarPath(mainPath)));
            }
            catch (Exception exception)
            {
                errors.Add("could not read the historical autosave descriptor: " + Path.GetFileName(mainPath) +
                    ": " + exception.Message);
            }
        }
    }

    public sealed class SidecarLoadResult
    {
        internal bool LegacyBuildPlane;
        public string Error;
        public P2Contract Contract;
        public string PluginVersion;
        public long MainSaveBytes;
    }

    /// <summary>
    /// Save-file transaction. The main save, its metadata and the optional mod save are copied before
    /// saving, so a failed metadata write restores the previous files and removes newly written ones,
    /// and a stale sidecar from an earlier custom save is removed for vanilla saves.
    /// </summary>
    public sealed class SaveTransaction
    {
        public readonly List<string> Messages = new List<string>();
        public string MainPath;
        public string SidecarPath;
        public string MainBackup;
        public string SidecarBackup;
        internal string ModSaveBackup;
        string _modSavePath;
        bool _hadModSave;
        public bool HadMain;
        public bool HadSidecar;
        public bool IsCustom;
        internal bool HasScaledFactory;
        public bool Prepared;
        public string PrepareError;
        public P2Contract Contract;
        public VirtualAnchorContract VirtualAnchorContract;
        public bool LastRollbackSucceeded;

        public static SaveTransaction Begin(string savePath, bool isCustom)
        { return Begin(savePath, isCustom, null); }

        /// <summary>
        /// A vanilla save with no existing sidecar needs no backups and is prepared at once.
        /// Otherwise each existing file is copied to its own path plus one shared stamp and a role
        /// suffix (.main, .meta, .moddsv). If any copy fails, the copies already made are deleted
        /// and Prepared stays false with PrepareError set.
        /// </summary>
        internal static SaveTransaction Begin(string savePath, bool isCustom, string modSavePath)
        {
            SaveTransaction transaction = new SaveTransaction();
            transaction.MainPath = savePath;
            transaction.SidecarPath = SaveMetadataStore.SidecarPath(savePath);
            transaction.IsCustom = isCustom;
            transaction.HadMain = File.Exists(savePath);
            transaction.HadSidecar = File.Exists(transaction.SidecarPath);
            if (!isCustom && !transaction.HadSidecar) { transaction.Prepared = true; return transaction; }
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(savePath));
                if (modSavePath != null)
                {
                    transaction._modSavePath = modSavePath;
                    transaction._hadModSave = File.Exists(modSavePath);
                }
                string stamp = ".twsavebak." + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "." +
                    Guid.NewGuid().ToString("N").Substring(0, 8);
                if (transaction.HadMain) transaction.MainBackup = CopyBackup(savePath, stamp + ".main");
                if (transaction.HadSidecar) transaction.SidecarBackup = CopyBackup(transaction.SidecarPath, stamp + ".meta");
                if (transaction._hadModSave)
                    transaction.ModSaveBackup = CopyBackup(transaction._modSavePath, stamp + ".moddsv");
                transaction.Prepared = true;
            }
            catch (Exception exception)
            {
                transaction.PrepareError = "pre-save backup failed: " + exception.GetType().Name + ": " +
                    exception.Message;
                transaction.Prepared = false;
                transaction.Cleanup();
            }
            return transaction;
        }

        static string CopyBackup(string path, string suffix)
        {
            string destination = path + suffix;
            // Overwrite is false, so a colliding backup name throws instead of replacing an
            // existing file.
            File.Copy(path, destination, false);
            return destination;
        }

        public bool Commit(P2Contract contract, string pluginVersion, out string error)
        {
            // The serializer runs after the main file is hashed and picks schema 2 when
            // HasScaledFactory is set. A null contract throws inside it and so triggers rollback.
            return CommitMetadata(delegate(string hash, long bytes)
            {
                if (contract == null) throw new InvalidOperationException("no frozen contract");
                return HasScaledFactory
                    ? SaveMetadataStore.SerializeScaledFactory(contract, hash, bytes, pluginVersion)
                    : SaveMetadataStore.Serialize(contract, hash, bytes, pluginVersion);
            }, out error);
        }

        public bool CommitMetadata(Func<string, long, string> serializeMetadata, out string error)
        {
            error = null;
            try
            {
                if (IsCustom)
                {
                    // Length and hash are taken from the main file as it is on disk, so this must
                    // run after the game has finished writing the save.
                    long bytes = new FileInfo(MainPath).Length;
                    string hash = SaveMetadataStore.HashFile(MainPath);
                    if (serializeMetadata == null) throw new InvalidOperationException("no metadata serializer");
                    string content = serializeMetadata(hash, bytes);
                    SaveMetadataStore.WriteAtomic(SidecarPath, content);
                    Messages.Add("TW_SAVE_METADATA_OK save=" + Path.GetFileName(MainPath) + " bytes=" + bytes);
                }
                else if (File.Exists(SidecarPath))
                {
                    // A stale sidecar from an earlier custom save must not claim this vanilla save.
                    File.Delete(SidecarPath);
                    Messages.Add("TW_SAVE_SIDECAR_REMOVED save=" + Path.GetFileName(MainPath));
                }
                // Success deletes the backups; on a caught failure, LastRollbackSucceeded reports
                // whether the earlier files were fully restored.
                LastRollbackSucceeded = true;
                Cleanup();
                return true;
            }
            catch (Exception exception)
            {
                error = exception.GetType().Name + ": " + exception.Message;
                LastRollbackSucceeded = RollbackCore();
                return false;
            }
        }

        public bool Rollback()
        {
            LastRollbackSucceeded = RollbackCore();
            return LastRollbackSucceeded;
        }

        /// <summary>
        /// The &amp;= operator still evaluates every restore after one fails. Backups are deleted
        /// only when all restores succeed; otherwise they are kept and their paths logged for
        /// manual recovery.
        /// </summary>
        bool RollbackCore()
        {
            bool ok = RestoreOrRemove(HadMain, MainBackup, MainPath, "main");
            ok &= RestoreOrRemove(HadSidecar, SidecarBackup, SidecarPath, "metadata");
            if (_modSavePath != null)
                ok &= RestoreOrRemove(_hadModSave, ModSaveBackup, _modSavePath, "DSPModSave");
            if (ok) Cleanup();
            else Messages.Add("TW_SAVE_BACKUPS_RETAINED main=" + (MainBackup ?? "(none)") +
                " meta=" + (SidecarBackup ?? "(none)") + " DSPModSave=" + (ModSaveBackup ?? "(none)"));
            return ok;
        }

        /// <summary>
        /// A file that existed before is restored by overwriting it from its backup. One that did
        /// not exist is deleted, so a newly created file does not survive a failed commit.
        /// </summary>
        bool RestoreOrRemove(bool hadOriginal, string backupPath, string targetPath, string label)
        {
            if (hadOriginal)
            {
                if (backupPath == null || !File.Exists(backupPath))
                {
                    Messages.Add("TW_SAVE_ROLLBACK_FAILED previous " + label + " backup is missing");
                    return false;
                }
                try { File.Copy(backupPath, targetPath, true); return true; }
                catch (Exception exception)
                { Messages.Add("TW_SAVE_ROLLBACK_FAILED " + label + " " + exception.GetType().Name + ": " + exception.Message); return false; }
            }
            try { if (File.Exists(targetPath)) File.Delete(targetPath); return true; }
            catch (Exception exception)
            { Messages.Add("TW_SAVE_ROLLBACK_FAILED remove-new-" + label + " " + exception.GetType().Name + ": " + exception.Message); return false; }
        }

        public void Cleanup()
        {
            TryDelete(MainBackup); TryDelete(SidecarBackup); TryDelete(ModSaveBackup);
        }

        /// <summary>
        /// Deletion errors are swallowed, so Cleanup never throws.
        /// </summary>
        void TryDelete(string path)
        {
            if (path == null) return;
            try { if (File.Exists(path)) File.Delete(path); } catch { }
        }
    }

    /// <summary>
    /// Virtual-anchor save metadata pair. The main save and this exact-input sidecar must match each other;
    /// a missing or mismatched sidecar refuses the load.
    /// </summary>
    public static class VirtualAnchorMetadataStore
    {
        public const string SchemaName = "titanworlds-p5-virtual-anchor-savemeta";
        public const int SchemaVersion = 1;
        /// <summary>
        /// MaximumLength caps the text length in Parse, while Load separately refuses files over
        /// 262144 bytes before reading them.
        /// </summary>
        public const int MaximumLength = 65536;

        public static string Serialize(VirtualAnchorContract contract, string mainHash, long mainBytes, string pluginVersion)
        {
            if (contract == null) throw new InvalidOperationException("no virtual-anchor contract");
            contract.Validate(true);
            JsonValue root = JsonValue.Object();
            root.Add("schema", JsonValue.String(SchemaName));
            root.Add("schemaVersion", JsonValue.Number(SchemaVersion));
            root.Add("pluginVersion", JsonValue.String(pluginVersion));
            root.Add("mainSaveSha256", JsonValue.String(mainHash));
            root.Add("mainSaveBytes", JsonValue.Number(mainBytes));
            root.Add("contract", contract.ToJson(true));
            return root.ToJson(true);
        }

        /// <summary>
        /// All header fields must be present and the schema and version must match exactly. The
        /// recorded hash and length must also equal the expected values before the contract is
        /// parsed. Each failure is raised as a Persistence generation exception.
        /// </summary>
        public static VirtualAnchorContract Parse(string raw, string expectedMainHash, long expectedMainBytes)
        {
            if (raw == null || raw.Length > MaximumLength) throw Invalid("the metadata is missing or too large.");
            JsonValue root = JsonValue.Parse(raw, 8);
            VirtualAnchorContract.RequireFields(root, "schema", "schemaVersion", "pluginVersion",
                "mainSaveSha256", "mainSaveBytes", "contract");
            if (root.Get("schema").AsString() != SchemaName || root.Get("schemaVersion").AsInt() != SchemaVersion)
                throw Invalid("unsupported virtual-anchor save metadata version.");
            if (root.Get("mainSaveSha256").AsString() != expectedMainHash || root.Get("mainSaveBytes").AsLong() != expectedMainBytes)
                throw Invalid("the virtual-anchor metadata does not belong to this exact main save.");
            root.Get("pluginVersion").AsString(); // Bounded informational diagnostic, not load authority.
            return VirtualAnchorContract.FromJson(root.Get("contract"));
        }

        /// <summary>
        /// Either file missing is refused with one message; the hash and length passed to Parse are
        /// computed from the main file on disk.
        /// </summary>
        public static VirtualAnchorContract Load(string mainPath)
        {
            string path = SaveMetadataStore.SidecarPath(mainPath);
            if (!File.Exists(mainPath) || !File.Exists(path)) throw Invalid("the virtual-anchor save requires its matching .twmeta file. Restore the pair from a backup.");
            FileInfo info = new FileInfo(path);
            if (info.Length > 262144) throw Invalid("the virtual-anchor metadata is too large.");
            return Parse(File.ReadAllText(path, System.Text.Encoding.UTF8),
                SaveMetadataStore.HashFile(mainPath), new FileInfo(mainPath).Length);
        }

        static TitanWorldsGenerationException Invalid(string reason)
        { return new TitanWorldsGenerationException("Persistence", "save", reason); }
    }
}
