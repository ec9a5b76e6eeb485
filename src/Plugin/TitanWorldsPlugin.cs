/*
 * Entry point of the BepInEx plugin. Awake checks the static build identity, creates a hidden
 * persistent runtime object that shows notices, binds the config options and installs the Harmony
 * generation hooks. Any failure leaves IsActive false, and the game keeps its normal generation.
 * The game version is not known at startup, so it is checked later by TryVerifyRuntimeVersion and
 * EnsureReadyForGeneration, and a wrong major version disables the integration. The generation
 * hooks report through NoteSuccess and NoteFailure, which update the shared static counters under
 * CounterLock. OnDestroy removes the hooks and clears the static state, and all logging goes
 * through SafeLog, which never throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TitanWorlds.Compatibility;
using TitanWorlds.Diagnostics;
using TitanWorlds.GameIntegration;
using TitanWorlds.Models;
using TitanWorlds.Validation;
using UnityEngine;

namespace TitanWorlds.Plugin
{
    /// <summary>
    /// BepInEx registers the plugin under these three constants.
    /// </summary>
    [BepInPlugin(Guid, DisplayName, PluginVersion)]
    public sealed class TitanWorldsPlugin : BaseUnityPlugin
    {
        public const string Guid = "net.titanworlds.plugin";
        public const string DisplayName = "Titan Worlds";
        public const string PluginVersion = "1.0.0";

        /// <summary>
        /// Makes the counter increments and Last* updates in NoteSuccess and NoteFailure happen as
        /// one step, so reports on different threads cannot lose increments.
        /// </summary>
        private static readonly object CounterLock = new object();

        internal static TitanWorldsPlugin Instance;
        internal static ManualLogSource Log;
        /// <summary>
        /// Null until Awake's static check returns; the properties below then fall back to empty
        /// strings, false or -1.
        /// </summary>
        internal static BuildIdentity Identity;

        /// <summary>
        /// One-shot flags that make the pending-version warning and the unverified-build notice
        /// appear once each; Awake and OnDestroy reset them.
        /// </summary>
        private static bool _versionPendingLogged;
        private static bool _unverifiedBuildNotified;

        public static bool IsActive { get; private set; }
        public static string InstallationError { get; private set; }
        public static int InstalledPatchCount { get; private set; }

        public static bool StaticBuildVerified => Identity != null && Identity.StaticVerified;
        public static bool GameVersionVerified => Identity != null && Identity.GameVersionVerified;
        public static bool ExactBuildMatched => Identity != null && Identity.ExactBuildMatched;
        public static string AssemblySha256 => Identity?.AssemblySha256 ?? "";
        public static string AssemblyMvid => Identity?.AssemblyMvid ?? "";
        public static string UnityVersion => Identity?.UnityVersion ?? "";
        public static string GameVersion => Identity?.GameVersion ?? "";
        public static int GameBuild => Identity?.GameBuild ?? -1;
        public static string BepInExVersion => Identity?.BepInExVersion ?? "";

        public static int SuccessfulGenerations { get; private set; }
        public static int FailedGenerations { get; private set; }
        public static int SuccessfulNewGame { get; private set; }
        public static int SuccessfulLoad { get; private set; }
        public static int SuccessfulPreview { get; private set; }
        public static int SuccessfulVanilla { get; private set; }
        public static string LastContext { get; private set; }
        public static string LastDiagnosticPath { get; private set; }
        public static string LastFailureDiagnosticPath { get; private set; }
        public static string LastFailure { get; private set; }
        public static string LastSnapshotHash { get; private set; }
        public static int LastStarCount { get; private set; }
        public static int LastPlanetCount { get; private set; }
        public static bool LastGenerationExpanded { get; private set; }
        public static string LastContractSha256 { get; private set; }
        public static string LastInputFingerprint { get; private set; }
        public static string LastProfileName { get; private set; }
        public static string ConsumerPatchSummary { get; private set; }
        public static double LastGenerationDurationMs { get; private set; }
        public static string GeometryPatchSummary { get; private set; }
        /// <summary>
        /// When a binding failed and the entry is null, preview timing and moving star systems read
        /// false while off-equator collectors read true. With no plugin instance all three read
        /// false.
        /// </summary>
        internal static bool PreviewTimingEnabled { get { return Instance != null && (Instance._previewTiming?.Value ?? false); } }
        internal static bool MovingStarSystemsEnabled { get { return Instance != null && (Instance._movingStarSystems?.Value ?? false); } }
        internal static bool CollectorsOffEquatorAllowed { get { return Instance != null && (Instance._collectorsOffEquator?.Value ?? true); } }

        private ConfigEntry<bool> _previewTiming;
        private ConfigEntry<bool> _movingStarSystems;
        private ConfigEntry<bool> _collectorsOffEquator;

        private GameObject _runtime;

        private void Awake()
        {
            Instance = this;
            Log = Logger;
            // Resetting here lets a newly created plugin instance log and notify again.
            _versionPendingLogged = false;
            _unverifiedBuildNotified = false;
            try
            {
                Identity = GameBuildIdentity.CheckStatic();
                SafeLogInfo("TW_PLUGIN_START version=" + PluginVersion
                    + " assemblySha256=" + Identity.AssemblySha256
                    + " assemblyMvid=" + Identity.AssemblyMvid
                    + " unity=" + Identity.UnityVersion
                    + " gameVersion=" + (Identity.GameVersion ?? "(pending)"));
                // An in-memory assembly only triggers a warning; the static check has already
                // passed or failed on its own.
                if (Identity.VerifiedPreloaderAssembly)
                {
                    SafeLogWarning("TW_PRELOADER_ASSEMBLY Assembly-CSharp was loaded from memory (e.g., by a BepInEx preloader such as CommonAPI); checked on-disk Managed/Assembly-CSharp.dll SHA-256 and in-memory MVID.");
                }

                // The runtime object is created before the static check, so the disabled path
                // below can still enqueue its notice. DontDestroyOnLoad keeps it across scene
                // loads, and HideAndDontSave keeps it out of the hierarchy and out of saved
                // scenes.
                _runtime = new GameObject("TitanWorldsRuntime");
                UnityEngine.Object.DontDestroyOnLoad(_runtime);
                _runtime.hideFlags = HideFlags.HideAndDontSave;
                _runtime.AddComponent<TitanWorldsRuntime>();

                // Returning here leaves the options unbound, so the config getters fall back to
                // their null defaults.
                if (!Identity.StaticVerified)
                {
                    InstallationError = Identity.Reason;
                    IsActive = false;
                    SafeLogError("TW_PLUGIN_DISABLED " + InstallationError);
                    TitanWorldsRuntime.Enqueue("Titan Worlds is disabled because this Unity runtime or assembly is not supported (" + InstallationError + "). The original game keeps its normal generation path.");
                    return;
                }

                _previewTiming = BindOption("Diagnostics", "PreviewTiming", false,
                    "Log phase and frame timings for Titan Worlds galaxy previews.");
                _movingStarSystems = BindOption("Experimental", "EnableMovingStarSystems", false,
                    "Allow unvalidated moving-star worlds in Peace mode. Read the Master restrictions before starting.");
                _collectorsOffEquator = BindOption("Gameplay", "AllowCollectorsOffEquator", true,
                    "Allow orbital collectors at any latitude of a gas or ice giant. False restores the native equator-only rule.");

                string hookError;
                int patchCount;
                // The hooks are installed last, after the options exist, so a patched method that
                // reads the options finds them bound.
                if (!GenerationHooks.Install(out hookError, out patchCount))
                {
                    InstallationError = hookError;
                    IsActive = false;
                    InstalledPatchCount = 0;
                    SafeLogError("TW_PLUGIN_DISABLED patch installation failed: " + hookError);
                    TitanWorldsRuntime.Enqueue("Titan Worlds could not install its galaxy generation checks. The original game keeps its normal generation path. See the BepInEx log.");
                    return;
                }

                InstalledPatchCount = patchCount;
                IsActive = true;
                SafeLogInfo("TW_PLUGIN_ENABLED patches=" + patchCount);
            }
            catch (Exception ex)
            {
                // Covers any startup exception, including one from the identity check itself. No
                // notice is enqueued on this path, and even the error log is wrapped so Awake
                // cannot throw.
                InstallationError = ex.GetType().Name + ": " + ex.Message;
                IsActive = false;
                try { SafeLogError("TW_PLUGIN_DISABLED startup failed: " + ex); }
                catch { }
            }
        }

        /// <summary>
        /// If Bind throws, the entry already registered under the same section and key is returned;
        /// if there is none, null, which the config getters handle through their ?? fallbacks.
        /// </summary>
        private ConfigEntry<bool> BindOption(string section, string key, bool defaultValue, string description)
        {
            try { return Config.Bind(section, key, defaultValue, description); }
            catch (Exception ex)
            {
                SafeLogWarning("TW_CONFIG_BIND_FAILED [" + section + "] " + key + ": " + ex.GetType().Name + ": " + ex.Message);
                ConfigEntry<bool> existing;
                return Config.TryGetEntry(section, key, out existing) ? existing : null;
            }
        }

        /// <summary>
        /// Runs only when the integration is active and a plugin with that GUID is loaded. The
        /// detach helper receives that plugin's assembly and a callback that deactivates a
        /// GameObject, and a non-null return, the name of the silenced root, is logged.
        /// ReferenceEquals tests for a real null reference and bypasses Unity's overloaded
        /// equality. Every failure is logged as a warning, so quitting is never interrupted.
        /// </summary>
        internal static void BeforeNativeQuit()
        {
            try
            {
                PluginInfo uxAssist;
                if (!IsActive || !Chainloader.PluginInfos.TryGetValue("org.soardev.uxassist", out uxAssist))
                {
                    return;
                }

                string silenced = UxAssistStationTips.DetachForQuit(
                    ReferenceEquals(uxAssist.Instance, null) ? null : uxAssist.Instance.GetType().Assembly,
                    delegate(GameObject go) { go.SetActive(false); });
                if (silenced != null)
                {
                    SafeLogInfo("TW_UXASSIST_STATION_TIPS_QUIT root=" + silenced);
                }
            }
            catch (Exception ex)
            {
                SafeLogWarning("TW_UXASSIST_STATION_TIPS_QUIT_FAILED " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// The hooks are removed before the state is cleared, and Log is set to null last so the
        /// unload message is still written. After that, SafeLog drops messages silently.
        /// </summary>
        private void OnDestroy()
        {
            TryUninstallHooks();
            IsActive = false;
            _versionPendingLogged = false;
            _unverifiedBuildNotified = false;
            SafeLogInfo("TW_PLUGIN_UNLOADED");
            if (_runtime != null)
            {
                UnityEngine.Object.Destroy(_runtime);
            }
            TitanWorldsRuntime.ClearNotifications();
            Instance = null;
            Log = null;
        }

        /// <summary>
        /// An unpatch failure is only logged, so OnDestroy and DisableIntegration carry on with
        /// their cleanup.
        /// </summary>
        private static void TryUninstallHooks()
        {
            try { GenerationHooks.Uninstall(); }
            catch (Exception ex) { SafeLogWarning("TW_PLUGIN_UNPATCH_WARNING " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Throws to block a generation when the integration is inactive or the static identity is
        /// unverified. A game version that is already verified only triggers the one-time notice.
        /// Otherwise the runtime version is read now: a build of zero or less means the game has
        /// not set it yet, and generation is allowed with a single pending warning. A readable
        /// version that still fails verification throws.
        /// </summary>
        internal static void EnsureReadyForGeneration()
        {
            if (!IsActive)
            {
                throw new TitanWorldsGenerationException("Compatibility", "plugin", "Titan Worlds integration is not active.");
            }
            if (Identity == null || !Identity.StaticVerified)
            {
                throw new TitanWorldsGenerationException("Compatibility", "assembly", "the original assembly identity has not been verified.");
            }
            if (Identity.GameVersionVerified)
            {
                NotifyUnverifiedBuildIfNeeded();
                return;
            }

            // The return value is ignored; the outcome is read back from Identity's fields.
            GameBuildIdentity.TryReadRuntimeVersion(Identity);
            if (Identity.GameBuild <= 0)
            {
                if (!_versionPendingLogged)
                {
                    _versionPendingLogged = true;
                    SafeLogWarning("TW_VERSION_PENDING runtime game version is not initialized yet; major Unity/assembly identity is verified, deferring the game version check.");
                }
                return;
            }

            // Reaching this point with GameBuild > 0 means the version was readable, so an
            // unverified result is a real mismatch rather than a pending one.
            if (!Identity.GameVersionVerified)
            {
                throw new TitanWorldsGenerationException("Compatibility", "gameVersion",
                    Identity.Reason ?? ("unsupported major game version " + Identity.GameVersion + " (supported series: 0.10.*)."));
            }
            NotifyUnverifiedBuildIfNeeded();
        }

        /// <summary>
        /// Polling counterpart of EnsureReadyForGeneration that never throws. It does nothing once
        /// the version is verified or the plugin is inactive. A successful read logs an exact match
        /// or gives the one-time notice. A failed read with a known build disables the integration,
        /// while a build of zero or less is left for a later call.
        /// </summary>
        internal static void TryVerifyRuntimeVersion()
        {
            if (!IsActive || Identity == null || !Identity.StaticVerified || Identity.GameVersionVerified)
            {
                return;
            }

            if (GameBuildIdentity.TryReadRuntimeVersion(Identity))
            {
                if (Identity.ExactBuildMatched)
                {
                    SafeLogInfo("TW_GAME_VERSION_VERIFIED gameVersion=" + Identity.GameVersion + " build=" + Identity.GameBuild);
                }
                else
                {
                    NotifyUnverifiedBuildIfNeeded();
                }
            }
            else if (Identity.GameBuild > 0)
            {
                DisableIntegration(Identity.Reason ?? ("unsupported major game version " + Identity.GameVersion + " (supported series: 0.10.*)."));
            }
        }

        /// <summary>
        /// Only a statically verified build with an accepted game version but no exact build match
        /// gets the notice, and the flag limits it to once per plugin lifetime.
        /// </summary>
        private static void NotifyUnverifiedBuildIfNeeded()
        {
            if (Identity == null || !Identity.StaticVerified || !Identity.GameVersionVerified
                || Identity.ExactBuildMatched || _unverifiedBuildNotified)
            {
                return;
            }
            _unverifiedBuildNotified = true;
            SafeLogWarning("TW_UNVERIFIED_GAME_BUILD gameVersion=" + Identity.GameVersion
                + " build=" + Identity.GameBuild + " expected=0.10.35.29151"
                + " unity=" + Identity.UnityVersion + " assemblySha256=" + Identity.AssemblySha256
                + (string.IsNullOrEmpty(Identity.CompatibilityWarning) ? "" : " detail=" + Identity.CompatibilityWarning));
            bool chinese = false;
            // A language id of 2052 selects the chinese variant of the notice; if the lookup
            // throws, the flag stays false.
            try { chinese = Localization.CurrentLanguageLCID == 2052; }
            catch { }
            TitanWorldsRuntime.Enqueue(GameBuildIdentity.BuildUnverifiedBuildNotice(Identity, chinese));
        }

        /// <summary>
        /// Can be called more than once: when already inactive it only replaces InstallationError,
        /// and does not uninstall again or send a second notice.
        /// </summary>
        internal static void DisableIntegration(string reason)
        {
            if (!IsActive)
            {
                InstallationError = reason;
                return;
            }
            // IsActive is cleared before the unpatching, so EnsureReadyForGeneration rejects any
            // generation that starts meanwhile.
            IsActive = false;
            InstallationError = reason;
            TryUninstallHooks();
            InstalledPatchCount = 0;
            SafeLogError("TW_PLUGIN_DISABLED " + reason);
            TitanWorldsRuntime.Enqueue("Titan Worlds was disabled: " + reason + ". The original game keeps its normal generation path. See the BepInEx log.");
        }

        /// <summary>
        /// Builds a ';'-joined summary such as "A=widened;B=unpatched(missing)", where the detail
        /// in parentheses appears only for unapplied results that have one.
        /// </summary>
        internal static void SetConsumerPatchResults(List<CountConsumerPatches.Result> results)
        {
            StringBuilder builder = new StringBuilder();
            foreach (CountConsumerPatches.Result result in results)
            {
                if (builder.Length > 0) builder.Append(';');
                builder.Append(result.Name).Append('=').Append(result.Applied ? "widened" : "unpatched");
                if (!result.Applied && !string.IsNullOrEmpty(result.Detail)) builder.Append('(').Append(result.Detail).Append(')');
            }
            ConsumerPatchSummary = builder.ToString();
            SafeLogInfo("TW_CONSUMER_PATCHES " + ConsumerPatchSummary);
        }

        /// <summary>
        /// The result looks like "auxMethods=3;radiusReads=12;planeConsumers=2;planeCalls=5", with
        /// one ";warning=" entry appended per warning; a null list adds none.
        /// </summary>
        internal static void SetGeometryPatchResult(int methods, int replacements, List<string> warnings)
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("auxMethods=").Append(methods)
                .Append(";radiusReads=").Append(replacements)
                .Append(";planeConsumers=").Append(FoundationPlanePatches.InstalledMethods)
                .Append(";planeCalls=").Append(FoundationPlanePatches.ReplacedCalls);
            if (warnings != null) foreach (string warning in warnings) builder.Append(";warning=").Append(warning);
            GeometryPatchSummary = builder.ToString();
            SafeLogInfo("TW_GEOMETRY_PATCHES " + GeometryPatchSummary);
        }

        internal static void ClearPatchSummary()
        {
            ConsumerPatchSummary = null;
            GeometryPatchSummary = null;
        }

        /// <summary>
        /// The planets are counted before the lock is taken, so the locked section stays short.
        /// </summary>
        internal static void NoteSuccess(GenerationAttempt attempt, GalaxySnapshot snapshot, string snapshotHash, string diagnosticPath)
        {
            int planetCount = CountPlanets(snapshot);
            lock (CounterLock)
            {
                SuccessfulGenerations++;
                switch (attempt.Context)
                {
                    case "NewGame": SuccessfulNewGame++; break;
                    case "Load": SuccessfulLoad++; break;
                    case "Preview": SuccessfulPreview++; break;
                    // Any context other than the three named ones, including null, counts as
                    // vanilla.
                    default: SuccessfulVanilla++; break;
                }
                LastContext = attempt.Context;
                LastSnapshotHash = snapshotHash;
                LastStarCount = snapshot == null ? 0 : snapshot.StarCount;
                LastPlanetCount = planetCount;
                LastDiagnosticPath = diagnosticPath;
                LastGenerationExpanded = attempt.Expanded;
                // Without a contract the contract hash, fingerprint and profile fields are set to
                // null, so values from an earlier generation do not carry over.
                LastContractSha256 = attempt.Contract == null ? null : attempt.Contract.ContractSha256;
                LastInputFingerprint = attempt.Contract == null ? null : attempt.Contract.InputFingerprint;
                LastProfileName = attempt.Contract == null ? null : attempt.Contract.Profile.Name;
                LastGenerationDurationMs = attempt.DurationMs;
            }
            // Marked only after the counters are updated; LastFailure is left as it was by a
            // success.
            attempt.Completed = true;
            SafeLogInfo("TW_GENERATION_OK context=" + attempt.Context
                + " stars=" + (snapshot == null ? 0 : snapshot.StarCount)
                + " planets=" + planetCount
                + " snapshotHash=" + snapshotHash
                + " durationMs=" + attempt.DurationMs.ToString("F1", CultureInfo.InvariantCulture)
                + " diagnostic=" + (diagnosticPath ?? "(write failed)"));
        }

        /// <summary>
        /// A TitanWorldsGenerationException gives its own stage, data path and reason. Any other
        /// exception is reported as stage "Generation", path "?" and its message. The diagnostic
        /// file is written before the counters are updated, so LastFailureDiagnosticPath holds that
        /// write's result, and a failed write only adds a warning.
        /// </summary>
        internal static void NoteFailure(GenerationAttempt attempt, Exception exception)
        {
            TitanWorldsGenerationException typed = exception as TitanWorldsGenerationException;
            attempt.FailureStage = typed != null ? typed.Stage : "Generation";
            attempt.FailurePath = typed != null ? typed.DataPath : "?";
            attempt.FailureReason = typed != null ? typed.Reason : exception.Message;
            // Set on every failure, typed or not.
            attempt.FailureRestoreNeeded = true;

            string diagnostic = null;
            try
            {
                string diagnosticError;
                GenerationDiagnostics.TryWriteFailure(attempt, PluginVersion, Identity, exception, out diagnostic, out diagnosticError);
                if (!string.IsNullOrEmpty(diagnosticError)) SafeLogWarning("TW_DIAGNOSTICS_WARNING " + diagnosticError);
            }
            catch (Exception diagEx)
            {
                SafeLogWarning("TW_DIAGNOSTICS_ERROR " + diagEx.GetType().Name + ": " + diagEx.Message);
            }

            lock (CounterLock)
            {
                FailedGenerations++;
                LastContext = attempt.Context;
                LastFailure = attempt.FailureStage + " at " + attempt.FailurePath + ": " + attempt.FailureReason;
                LastFailureDiagnosticPath = diagnostic;
            }
            SafeLogError("TW_GENERATION_FAILED context=" + attempt.Context
                + " stage=" + attempt.FailureStage
                + " path=" + attempt.FailurePath
                + " reason=" + attempt.FailureReason
                + " diagnostic=" + (diagnostic ?? "(write failed)")
                + Environment.NewLine + exception);
            // The player notice is queued after the log line, so the log already has the full
            // exception when the notice appears.
            TitanWorldsRuntime.Enqueue(BuildFailureMessage(attempt, diagnostic));
        }

        private static string BuildFailureMessage(GenerationAttempt attempt, string diagnosticPath)
        {
            // Without a diagnostic file the notice points to the general log file.
            string location = diagnosticPath ?? GenerationDiagnostics.LogFilePath;
            string reason = (attempt.FailureReason ?? "Unknown error").Replace('\r', ' ').Replace('\n', ' ');
            // Line breaks are flattened into spaces and long reasons are cut: a 450-character
            // reason becomes its first 400 characters plus "...".
            if (reason.Length > 400) reason = reason.Substring(0, 400) + "...";
            string detail = "[" + attempt.FailureStage + "] " + attempt.FailurePath + ": " + reason;
            return "Titan Worlds blocked this galaxy generation because the generated data could not be verified. The game was not changed." + Environment.NewLine + detail + Environment.NewLine + "Details: " + location;
        }

        private static int CountPlanets(GalaxySnapshot snapshot)
        {
            // Null stars or null planet arrays are skipped, so a partial snapshot still gives a
            // count instead of throwing.
            if (snapshot == null || snapshot.Stars == null) return 0;
            int count = 0;
            foreach (StarSnapshot star in snapshot.Stars)
            {
                if (star != null && star.Planets != null) count += star.Planets.Length;
            }
            return count;
        }

        internal static void SafeLogInfo(string message) { SafeLog(LogLevel.Info, message); }
        internal static void SafeLogWarning(string message) { SafeLog(LogLevel.Warning, message); }
        internal static void SafeLogError(string message) { SafeLog(LogLevel.Error, message); }

        /// <summary>
        /// Drops messages before Awake and after OnDestroy, when Log is null, and swallows logger
        /// exceptions so callers inside catch blocks cannot fail a second time.
        /// </summary>
        private static void SafeLog(LogLevel level, string message)
        {
            try { if (Log != null) Log.Log(level, message); }
            catch { }
        }
    }
}
