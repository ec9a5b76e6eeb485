/*
 * Writes JSON diagnostic reports for galaxy generation into a fixed folder under the BepInEx root,
 * each run overwriting the previous one. A success report holds the build identity, a result
 * summary and the caller's full snapshot JSON. A failure report holds the stage, data path,
 * reason, error, input and a partial count. Both go through TryWriteAtomic, which writes a
 * temporary file and swaps it into place under one lock so readers see a whole file. The public
 * writers catch their errors and return false with a warning.
 */
using System;
using System.Globalization;
using System.IO;
using TitanWorlds.Compatibility;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.Diagnostics
{
    public static class GenerationDiagnostics
    {
        /// <summary>
        /// These schema strings go into every report so that readers can tell the success and
        /// failure formats apart.
        /// </summary>
        public const string GenerationSchema = "titanworlds-p1-generation-v1";
        public const string FailureSchema = "titanworlds-p1-failure-v1";
        /// <summary>
        /// Copied verbatim into each success report to record which descriptor fields the input
        /// covers.
        /// </summary>
        public const string InputCompleteness = "algorithmVersion,seed,requestedStarCount,resourceMultiplier,requestedThemeIds,effectiveThemeIds,creationVersion,starNameLcid,playerProto,isPeaceMode,isSandboxMode,combatSettings and call context; these are the GameDesc fields that reach UniverseGen.CreateGalaxy and the saved theme set.";

        public static string DirectoryPath
        {
            // Every report path is built from this folder, so TryWriteAtomic creates it on demand.
            get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "TitanWorlds", "diagnostics"); }
        }

        public static string LatestGenerationPath
        {
            get { return Path.Combine(DirectoryPath, "latest-generation.json"); }
        }

        public static string LatestFailurePath
        {
            get { return Path.Combine(DirectoryPath, "latest-failure.json"); }
        }

        public static string LogFilePath
        {
            get { return Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"); }
        }

        /// <summary>
        /// Returns false with a warning when the attempt or snapshot is null, or when building
        /// fails. The caller supplies the snapshot JSON and hash; the JSON is embedded raw, so it
        /// must already be valid JSON.
        /// </summary>
        public static bool TryWriteSuccess(GenerationAttempt attempt, GalaxySnapshot snapshot, string snapshotJson,
            string snapshotHash, string pluginVersion, BuildIdentity identity, out string warning)
        {
            warning = null;
            if (attempt == null || snapshot == null)
            {
                warning = "success diagnostic requested without an attempt/snapshot.";
                return false;
            }
            try
            {
                var writer = new DeterministicJsonWriter(false);
                writer.BeginObject();
                writer.Property("schema", GenerationSchema);
                writer.Property("marker", "TW_GENERATION_OK");
                writer.Property("attemptId", attempt.AttemptId);
                writer.Property("pluginVersion", pluginVersion);
                // The round-trip "o" format with invariant culture gives an ISO 8601 UTC timestamp
                // regardless of locale.
                writer.Property("timestampUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
                writer.Property("durationMs", attempt.DurationMs);
                writer.Property("context", attempt.Context);
                writer.Name("identity");
                WriteIdentity(writer, identity);
                writer.Property("inputCompleteness", InputCompleteness);
                writer.Name("result");
                writer.BeginObject();
                writer.Property("starCount", snapshot.StarCount);
                // Summed across all stars by TotalPlanets, which treats missing stars or planet
                // arrays as zero.
                writer.Property("planetCount", TotalPlanets(snapshot));
                writer.Property("birthStarId", snapshot.BirthStarId);
                writer.Property("birthPlanetId", snapshot.BirthPlanetId);
                writer.EndObject();
                writer.Property("snapshotHash", snapshotHash);
                writer.Name("snapshot");
                // RawValue inserts the text unescaped, so the report stays parseable only if
                // snapshotJson is valid.
                writer.RawValue(snapshotJson);
                writer.EndObject();
                return TryWriteAtomic(LatestGenerationPath, writer.ToJson(), out warning);
            }
            catch (Exception error)
            {
                warning = "success diagnostic could not be built: " + error.GetType().Name + ": " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// A null attempt is replaced by an empty one so the defaults below apply. Each field
        /// prefers the attempt, then the typed exception, then a default; with no attempt stage and
        /// a plain exception, the stage is "Generation".
        /// </summary>
        public static string BuildFailureJson(GenerationAttempt attempt, string pluginVersion,
            BuildIdentity identity, Exception failure, out string warning)
        {
            warning = null;
            if (attempt == null)
            {
                attempt = new GenerationAttempt();
            }
            TitanWorldsGenerationException typed = failure as TitanWorldsGenerationException;
            string stage = attempt.FailureStage ?? typed?.Stage ?? "Generation";
            string dataPath = attempt.FailurePath ?? typed?.DataPath ?? "?";
            // For a plain exception with no attempt reason, the reason becomes the exception's
            // message, else "unknown failure".
            string reason = attempt.FailureReason ?? typed?.Reason ?? failure?.Message ?? "unknown failure";
            // The JSON literal null is emitted when there is no input or serialization fails; that
            // failure is recorded in the report's own warning field.
            string inputJson = "null";
            if (attempt.Input != null)
            {
                try
                {
                    inputJson = SnapshotJson.WriteDiagnosticInputFragment(attempt.Input);
                }
                catch (Exception error)
                {
                    warning = "input diagnostic serialization failed: " + error.GetType().Name + ": " + error.Message;
                }
            }
            var writer = new DeterministicJsonWriter(true);
            writer.BeginObject();
            writer.Property("schema", FailureSchema);
            writer.Property("marker", "TW_GENERATION_FAILED");
            writer.Property("attemptId", attempt.AttemptId);
            writer.Property("pluginVersion", pluginVersion);
            writer.Property("timestampUtc", DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture));
            writer.Property("durationMs", attempt.DurationMs);
            writer.Property("context", attempt.Context ?? "Unknown");
            writer.Name("identity");
            WriteIdentity(writer, identity);
            writer.Property("stage", stage);
            writer.Property("dataPath", dataPath);
            writer.Property("reason", reason);
            writer.Property("errorType", failure == null ? "Unknown" : failure.GetType().Name);
            writer.Property("errorMessage", failure == null ? "unknown failure" : failure.Message);
            // Written as null when input serialization succeeded.
            writer.PropertyOrNull("inputSerializationWarning", warning);
            writer.Name("input");
            writer.RawValue(inputJson);
            writer.Name("partialResult");
            // A partial result records only star and planet counts, never the snapshot itself.
            if (attempt.Snapshot == null)
            {
                writer.Null();
            }
            else
            {
                writer.BeginObject();
                writer.Property("starCount", attempt.Snapshot.StarCount);
                writer.Property("planetCount", TotalPlanets(attempt.Snapshot));
                writer.EndObject();
            }
            writer.EndObject();
            return writer.ToJson();
        }

        /// <summary>
        /// The path is set only when the file was written. Build and write warnings are joined with
        /// "; " so neither is lost.
        /// </summary>
        public static bool TryWriteFailure(GenerationAttempt attempt, string pluginVersion, BuildIdentity identity,
            Exception failure, out string path, out string warning)
        {
            path = null;
            warning = null;
            try
            {
                string buildWarning;
                string json = BuildFailureJson(attempt, pluginVersion, identity, failure, out buildWarning);
                string writeWarning;
                bool written = TryWriteAtomic(LatestFailurePath, json, out writeWarning);
                warning = string.IsNullOrEmpty(buildWarning) ? writeWarning
                    : string.IsNullOrEmpty(writeWarning) ? buildWarning : buildWarning + "; " + writeWarning;
                if (written)
                {
                    path = LatestFailurePath;
                }
                return written;
            }
            catch (Exception error)
            {
                warning = "failure diagnostic could not be written: " + error.GetType().Name + ": " + error.Message;
                return false;
            }
        }

        /// <summary>
        /// A null identity still produces an empty object, so the "identity" key is always present.
        /// </summary>
        private static void WriteIdentity(DeterministicJsonWriter writer, BuildIdentity identity)
        {
            writer.BeginObject();
            if (identity != null)
            {
                writer.PropertyOrNull("assemblySha256", identity.AssemblySha256);
                writer.PropertyOrNull("assemblyMvid", identity.AssemblyMvid);
                writer.PropertyOrNull("unityVersion", identity.UnityVersion);
                writer.PropertyOrNull("gameVersion", identity.GameVersion);
                writer.Property("gameBuild", identity.GameBuild);
                writer.PropertyOrNull("bepInExVersion", identity.BepInExVersion);
                writer.Property("staticVerified", identity.StaticVerified);
                writer.Property("gameVersionVerified", identity.GameVersionVerified);
                writer.Property("exactBuildMatched", identity.ExactBuildMatched);
            }
            writer.EndObject();
        }

        /// <summary>
        /// The lock serializes writers because each target shares one fixed ".tmp" name.
        /// File.Replace swaps over an existing file, while File.Move is used when none exists
        /// because Move throws if the target is present.
        /// </summary>
        private static bool TryWriteAtomic(string path, string json, out string warning)
        {
            lock (WriteLock)
            {
                warning = null;
                string temp = path + ".tmp";
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(temp, json, SnapshotJson.Utf8NoBom);
                    if (File.Exists(path))
                    {
                        File.Replace(temp, path, null);
                    }
                    else
                    {
                        File.Move(temp, path);
                    }
                    return true;
                }
                catch (Exception error)
                {
                    warning = "diagnostic write failed for " + path + ": " + error.GetType().Name + ": " + error.Message;
                    try
                    {
                        // Deleting the temporary file keeps a half-written report from lingering
                        // beside the target.
                        if (File.Exists(temp))
                        {
                            File.Delete(temp);
                        }
                    }
                    catch
                    {
                        // A second warning would obscure the original diagnostic failure.
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns 0 for a null snapshot or star array and skips null stars or planet arrays.
        /// </summary>
        private static int TotalPlanets(GalaxySnapshot snapshot)
        {
            if (snapshot == null || snapshot.Stars == null)
            {
                return 0;
            }
            int count = 0;
            foreach (StarSnapshot star in snapshot.Stars)
            {
                if (star != null && star.Planets != null)
                {
                    count += star.Planets.Length;
                }
            }
            return count;
        }

        /// <summary>
        /// One lock covers both report paths, so a success write and a failure write never run at
        /// the same time.
        /// </summary>
        private static readonly object WriteLock = new object();
    }
}
