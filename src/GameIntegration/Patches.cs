/*
 * Installs the plug-in's Harmony patches and runs each galaxy generation attempt from start to
 * cleanup. GenerationContext keeps a per-thread stack of contexts that the preview, new-game and
 * load flows push. CreateGalaxyPatch reads the top entry when generation starts to decide whether
 * the result may become the active world. Its prefix captures and validates input under a
 * process-wide guard, its postfix builds, validates and hashes a snapshot, and its finalizer
 * restores shared state, detaches failed worlds and releases the guard. The new-game, load and
 * preview patches detach or discard worlds that failed calls leave behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using TitanWorlds.Preview;
using TitanWorlds.Validation;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Per-call state passed from the CreateGalaxy prefix to its postfix and finalizer through
    /// Harmony's __state; one instance covers exactly one generation attempt.
    /// </summary>
    public sealed class GenerationAttempt
    {
        private static long _nextAttemptId;
        /// <summary>
        /// Ids come from a static counter that is incremented atomically, so every attempt gets a
        /// distinct id starting at 1, even across threads.
        /// </summary>
        public readonly long AttemptId = Interlocked.Increment(ref _nextAttemptId);
        public string Context;
        public DateTime StartedUtc;
        public float StartRealtime;
        public float OriginalGasCoef;
        /// <summary>
        /// Set only after this attempt has taken CreateGalaxyPatch's guard; the finalizer releases
        /// the guard and resets the shared runtimes only when this is true.
        /// </summary>
        public bool GuardOwned;
        /// <summary>
        /// The finalizer treats an attempt whose flag is still false as failed, even when no
        /// exception escaped.
        /// </summary>
        public bool Completed;
        public bool FailureRestoreNeeded;
        public GenerationInput Input;
        public GalaxySnapshot Snapshot;
        public string SnapshotJson;
        public string SnapshotHash;
        public string FailureStage;
        public string FailurePath;
        public string FailureReason;
        public double DurationMs;
        public bool Expanded;
        public P2Contract Contract;
        public VirtualAnchorContract VirtualAnchorContract;
        /// <summary>
        /// Non-null when the generation serves the setup panel's preview; such attempts store their
        /// snapshot there and skip attach, diagnostics and the success note.
        /// </summary>
        internal GalaxySetupHooks.Selection PanelPreview;
    }

    public static class GenerationContext
    {
        public const string Preview = "Preview";
        public const string NewGame = "NewGame";
        public const string Load = "Load";
        public const string Vanilla = "Vanilla";

        /// <summary>
        /// Each thread has its own stack, created on first push. An entry pairs a token with the
        /// context, the descriptor allowed to claim it, and whether it has already been claimed.
        /// </summary>
        [ThreadStatic]
        private static List<(int token, string context, object descriptor, bool published)> _stack;
        /// <summary>
        /// Shared by all threads and advanced with Interlocked, so tokens are unique process-wide
        /// even though each stack belongs to one thread.
        /// </summary>
        private static int _nextToken;

        /// <summary>
        /// Only new-game and load contexts produce a galaxy that may become the active world;
        /// preview and vanilla contexts never do.
        /// </summary>
        internal static bool PublishesActiveWorld(string context)
        {
            return context == NewGame || context == Load;
        }

        public static string Current
        {
            get
            {
                // Returns Vanilla when this thread never pushed or has popped everything.
                List<(int token, string context, object descriptor, bool published)> stack = _stack;
                return stack != null && stack.Count > 0 ? stack[stack.Count - 1].context : Vanilla;
            }
        }

        public static int Push(string context)
        {
            return Push(context, null);
        }

        internal static int Push(string context, object descriptor)
        {
            if (_stack == null) _stack = new List<(int token, string context, object descriptor, bool published)>(4);
            var token = Interlocked.Increment(ref _nextToken);
            // Zero is skipped after the counter wraps, so a token is never 0 and a default-valued
            // int never matches an entry in Pop.
            if (token == 0) token = Interlocked.Increment(ref _nextToken);
            _stack.Add((token, context, descriptor, false));
            return token;
        }

        /// <summary>
        /// Example: with NewGame pushed for descriptor D, the first CreateGalaxy(D) gets NewGame
        /// and marks the entry published. A second CreateGalaxy(D), or a call for another
        /// descriptor, gets Vanilla, so at most one generation per push can publish the active
        /// world.
        /// </summary>
        internal static string TakeForGeneration(object descriptor)
        {
            var stack = _stack;
            if (stack == null || stack.Count == 0) return Vanilla;
            var index = stack.Count - 1;
            var entry = stack[index];
            // Non-publishing contexts such as Preview apply to every nested generation and are
            // never used up.
            if (!PublishesActiveWorld(entry.context)) return entry.context;
            if (entry.published || entry.descriptor == null || !ReferenceEquals(entry.descriptor, descriptor)) return Vanilla;
            entry.published = true;
            // The list holds value tuples, so the changed copy must be written back or the
            // published flag would be lost.
            stack[index] = entry;
            return entry.context;
        }

        /// <summary>
        /// Removes the top entry only when its token matches; a stale or mismatched token leaves
        /// the stack as it is instead of removing another caller's entry.
        /// </summary>
        public static void Pop(int token)
        {
            var stack = _stack;
            if (stack != null && stack.Count > 0 && stack[stack.Count - 1].token == token) stack.RemoveAt(stack.Count - 1);
        }
    }

    internal static class GenerationHooks
    {
        /// <summary>
        /// Set only after every patch is installed; a non-null value means the integration is
        /// installed, and a second Install is refused.
        /// </summary>
        private static Harmony _harmony;

        internal static bool Install(out string error, out int installedPatchCount)
        {
            error = null;
            installedPatchCount = 0;
            if (_harmony != null)
            {
                error = "Titan Worlds integration is already installed.";
                return false;
            }

            var harmony = new Harmony("net.titanworlds.plugin");
            // Counts are added by hand for each group of direct patches, and each subsystem's
            // Install adds its own count when it returns one.
            var patchCount = 0;
            try
            {
                Type setupWindow = typeof(UIGalaxySelect);
                Type setupHooks = typeof(GalaxySetupHooks);
                // Each Patch call resolves its target by exact parameter types and throws if that
                // fails, which jumps to the catch below and undoes everything installed so far.
                Patch(harmony, typeof(UniverseGen), "CreateGalaxy", new[] { typeof(GameDesc) }, typeof(CreateGalaxyPatch), "Prefix", "Postfix", "Finalizer");
                ActiveGalaxyGeneration.Install(harmony);
                patchCount += 3;
                GameMainTeardownPatch.Install(harmony);
                Patch(harmony, typeof(DSPGame), "HandleMonoApplicationQuit", Type.EmptyTypes, typeof(TitanWorldsPlugin), "BeforeNativeQuit", null, null);
                patchCount += 3;
                // The prefix pushes the Preview context for the length of the starmap rebuild, and
                // the finalizer pops it even if the call throws.
                Patch(harmony, setupWindow, "SetStarmapGalaxy", Type.EmptyTypes, typeof(PreviewContextPatch), "Prefix", null, "Finalizer");
                patchCount += 1;
                Patch(harmony, setupWindow, "_OnOpen", Type.EmptyTypes, setupHooks, null, "Open", null);
                Patch(harmony, setupWindow, "_OnUpdate", Type.EmptyTypes, setupHooks, "Update", null, null);
                Patch(harmony, setupWindow, "_OnLateUpdate", Type.EmptyTypes, setupHooks, "AllowStarmapUpdate", null, null);
                Patch(harmony, setupWindow, "ApplySetting", Type.EmptyTypes, typeof(LegacyGlobalProfileSelectionPatch), "AllowNativeStart", null, null);
                Patch(harmony, setupWindow, "OnDarkFogToggleValueChanged", new[] { typeof(bool) }, setupHooks, null, "DarkFogChanged", null);
                Patch(harmony, typeof(UICombatSettingsDF), "ApplySettings", Type.EmptyTypes, setupHooks, null, "CombatParametersChanged", null);
                Patch(harmony, setupWindow, "_OnClose", Type.EmptyTypes, setupHooks, "Close", null, null);
                Patch(harmony, setupWindow, "_OnDestroy", Type.EmptyTypes, setupHooks, "Close", null, null);
                Patch(harmony, typeof(UIGoalSetting), "_OnClose", Type.EmptyTypes, setupHooks, null, "CloseGoal", null);
                // A finalizer, not a postfix, runs EndGoalDispatch, so it runs even when the
                // handler throws and every BeginGoalDispatch is paired.
                Patch(harmony, typeof(UIGoalSetting), "OnGoalButtonClick", new[] { typeof(int) }, setupHooks, "BeginGoalDispatch", null, "EndGoalDispatch");
                patchCount += 10;
                // Register these detail patches before optional movement/central hooks so the one working transpiler per
                // StarGen overload is also the patch installed by those systems.
                Patch(harmony, typeof(StarGen), "CreateStarPlanets", new[] { typeof(GalaxyData), typeof(StarData), typeof(GameDesc) },
                    typeof(ExpandedStarPatch), "Prefix", null, null);
                Patch(harmony, typeof(StarGen), "CreateStar", new[] { typeof(GalaxyData), typeof(VectorLF3), typeof(GameDesc), typeof(int), typeof(int), typeof(EStarType), typeof(ESpectrType) },
                    typeof(MasterGalaxyAdapter), "SelectSpectrum", null, null);
                Patch(harmony, typeof(GalaxyData), "UpdatePoses", new[] { typeof(double) },
                    typeof(MasterGalaxyAdapter), "BeforeUpdatePoses", "AfterUpdatePoses", null);
                Patch(harmony, typeof(PlanetData), "PredictUPose", new[] { typeof(double), typeof(VectorLF3).MakeByRefType(), typeof(Quaternion).MakeByRefType() },
                    typeof(MasterGalaxyAdapter), null, "AfterPredictUPose", null);
                Patch(harmony, typeof(GameData), "GetNearestStarPlanet", new[] { typeof(StarData).MakeByRefType(), typeof(PlanetData).MakeByRefType() },
                    typeof(MasterNavigation), null, "NearestPostfix", null);
                // GalaxyData.Free is bracketed: registrations are dropped before the native free
                // runs, and the multi-star runtime detaches after it.
                Patch(harmony, typeof(GalaxyData), "Free", Type.EmptyTypes,
                    PatchMethod(typeof(GenerationHooks), nameof(BeforeGalaxyFree)), PatchMethod(typeof(CentralMultiStarRuntime), nameof(CentralMultiStarRuntime.Detach)), null);
                patchCount += 6;
                patchCount += MasterMechanics.Install(harmony);
                patchCount += MasterStarmapRoster.Install(harmony);
                patchCount += StarmapBadgePatches.Install(harmony);
                patchCount += StarmapFinderPatches.Install(harmony);
                patchCount += CentralStarPresentation.Install(harmony);
                patchCount += CentralStarmapPresentation.Install(harmony);
                patchCount += CentralStarmapMembers.Install(harmony);
                patchCount += CentralStarPhysics.Install(harmony);
                patchCount += CentralPhotovoltaicPatches.Install(harmony);
                patchCount += CollectorLatitudePatches.Install(harmony);
                patchCount += DispenserPowerPatches.Install(harmony);
                patchCount += CourierNavigationPatches.Install(harmony);
                patchCount += LocalDroneDockingPatches.Install(harmony);
                patchCount += CentralDysonIntegration.Install(harmony);
                patchCount += EjectorObstructionPatch.Install(harmony);
                patchCount += VirtualAnchorMechanics.Install(harmony);
                patchCount += VirtualAnchorPresentation.Install(harmony);
                patchCount += ScaledDarkFogPatches.Install(harmony);
                patchCount += SurfaceContactPatches.Install(harmony);
                patchCount += ScaledGroundCombatPatches.Install(harmony);
                patchCount += LocalWeaponGeometryPatches.Install(harmony);
                patchCount += EnemyPitAnchorPatch.Install(harmony);
                patchCount += CentralDarkFogObstacles.Install(harmony);
                patchCount += PlayerFleetNavigationPatches.Install(harmony);
                patchCount += AstrophysicalThemePatches.Install(harmony);
                Patch(harmony, typeof(PlanetRawData), "GetModPlane", new[] { typeof(int) }, typeof(FoundationPlanePatch), null, "Postfix", null);
                Patch(harmony, typeof(ProductionStatistics), "Init", new[] { typeof(GameData) }, typeof(FactoryCapacityInitPatch), "Prefix", null, null);
                Patch(harmony, typeof(GameData), "GetOrCreateFactory", new[] { typeof(PlanetData) }, typeof(FactoryIndexGuardPatch), "Prefix", null, null);
                Patch(harmony, typeof(GameSave), "LoadCurrentGame", new[] { typeof(string) }, typeof(SaveLoadScopePatch), "Prefix", null, "Finalizer");
                InstallSaveWriteHooks(harmony);
                patchCount += 6;
                Type visualPatches = typeof(PlanetPresentationPatches);
                Patch(harmony, typeof(PlayerFootsteps), "PlayFootstepEffect", new[] { typeof(bool), typeof(float), typeof(bool) }, visualPatches, nameof(PlanetPresentationPatches.PlayFootstepEffect));
                Patch(harmony, typeof(PlanetSimulator), "SetPlanetData", new[] { typeof(PlanetData) }, visualPatches, null, nameof(PlanetPresentationPatches.SetPlanetData));
                Patch(harmony, typeof(UIPlanetDetail), "OnPlanetDataSet", Type.EmptyTypes, visualPatches, null, nameof(PlanetPresentationPatches.UpdateMoonParent));
                Patch(harmony, typeof(UIPlanetDetail), "OnAstroNameChange", new[] { typeof(int) }, visualPatches, null, nameof(PlanetPresentationPatches.RefreshMoonParent));
                patchCount += 4;
                patchCount += ScaledGasGridOverlay.Install(harmony);
                // Installed without the Harmony instance; its results are reported through
                // SetConsumerPatchResults and reverted by CountConsumerPatches.Uninstall in
                // Cleanup.
                var consumerResults = CountConsumerPatches.Install();
                patchCount += RemoteVesselPatches.Install(harmony);
                // Filled by the geometry, foundation-plane and heightmap installs, then reported
                // together through SetGeometryPatchResult.
                var compatibilityDiagnostics = new List<string>();
                GeometryCompatibilityPatches.Install(harmony, compatibilityDiagnostics);
                RockyBuildGridPatches.Install(harmony);
                patchCount += ScaledTerrainReliefPatches.Install(harmony);
                patchCount += GeothermalPatches.Install(harmony);
                patchCount += ScaledVeinClusters.Install(harmony);
                patchCount += ScaledMinerRangePatches.Install(harmony);
                patchCount += BirthPointPatches.Install(harmony);
                patchCount += BirthGuidePatches.Install(harmony);
                FoundationPlanePatches.Install(harmony, compatibilityDiagnostics);
                FoundationSurfacePatches.Install(harmony);
                BuildSurfacePlane.Install(harmony);
                PatchHelpers.Postfix(harmony, typeof(PlanetFactory), "Import", typeof(LegacyBeltPlane), "AfterImport");
                patchCount += BlueprintCameraPatches.Install(harmony);
                ScaledBlueprintBeltPatches.Install(harmony);
                patchCount += BeltPreviewGizmoPatches.Install(harmony);
                patchCount += BlueprintReformStagePatches.Install(harmony);
                ScaledInserterClearancePatches.Install(harmony);
                patchCount += ReconstructionRangePatches.Install(harmony);
                patchCount += ScaledSpraycoaterPatches.Install(harmony);
                ScaledPlanetHeightmap.Install(harmony, compatibilityDiagnostics);
                patchCount += RadiusConstantPatches.Install(harmony);
                // Results are published only after every install above has succeeded.
                TitanWorldsPlugin.SetConsumerPatchResults(consumerResults);
                TitanWorldsPlugin.SetGeometryPatchResult(GeometryCompatibilityPatches.InstalledMethodCount,
                    GeometryCompatibilityPatches.RadiusReplacementCount, compatibilityDiagnostics);
                installedPatchCount = patchCount;
                // Stored last, so a partial install never leaves _harmony set.
                _harmony = harmony;
                return true;
            }
            catch (Exception exception)
            {
                // Example: an outer exception whose base exception has a different message is
                // reported as "Outer: message (Root: root message)". The root is appended only
                // when it is a different object with a different message.
                error = exception.GetType().Name + ": " + exception.Message;
                Exception root = exception.GetBaseException();
                if (!ReferenceEquals(exception, root) && exception.Message != root.Message) error += " (" + root.GetType().Name + ": " + root.Message + ")";
                // Cleanup resets every runtime, not only this Harmony instance, and the failure
                // result counts no patches.
                Cleanup(harmony);
                return false;
            }
        }

        internal static void Uninstall()
        {
            // Exchange reads and clears the field in one step, so a repeated Uninstall passes null
            // and only repeats the runtime resets.
            Harmony harmony = Interlocked.Exchange(ref _harmony, null);
            Cleanup(harmony);
        }

        /// <summary>
        /// Prefix of GalaxyData.Free that drops this galaxy's registrations before native code
        /// releases it.
        /// </summary>
        private static void BeforeGalaxyFree(GalaxyData __instance)
        {
            P2Runtime.UnregisterWorld(__instance);
            MasterGalaxyAdapter.BeforeFree(__instance);
            VirtualAnchorRuntime.Detach(__instance);
        }

        /// <summary>
        /// Each step goes through TryCleanup, so a failing component is logged as a warning and the
        /// remaining steps still run; the patch summary is cleared last.
        /// </summary>
        private static void Cleanup(Harmony harmony)
        {
            if (harmony != null) TryCleanup(harmony.Id, harmony.UnpatchSelf);
            TryCleanup(nameof(CountConsumerPatches), CountConsumerPatches.Uninstall);
            TryCleanup(nameof(VirtualAnchorRuntime), VirtualAnchorRuntime.Clear);
            TryCleanup(nameof(MasterGalaxyAdapter), MasterGalaxyAdapter.Clear);
            TryCleanup(nameof(CentralMultiStarRuntime), CentralMultiStarRuntime.Clear);
            TryCleanup(nameof(P2Runtime), P2Runtime.Clear);
            TryCleanup(nameof(MasterStarmapRoster), MasterStarmapRoster.DisposeAll);
            TryCleanup(nameof(StarmapFinderPatches), StarmapFinderPatches.DisposeAll);
            TryCleanup(nameof(StarmapBadgePatches), StarmapBadgePatches.DisposeAll);
            TryCleanup(nameof(CentralStarPresentation), CentralStarPresentation.DisposeAll);
            TryCleanup(nameof(CentralStarmapPresentation), CentralStarmapPresentation.DisposeAll);
            TryCleanup(nameof(CentralStarmapMembers), CentralStarmapMembers.DisposeAll);
            TryCleanup(nameof(CentralDysonIntegration), CentralDysonIntegration.DisposeAll);
            TryCleanup(nameof(VirtualAnchorPresentation), VirtualAnchorPresentation.DisposeAll);
            TryCleanup(nameof(GalaxySetupHooks), GalaxySetupHooks.DisposeAll);
            TitanWorldsPlugin.ClearPatchSummary();
        }

        private static void TryCleanup(string component, Action cleanup)
        {
            try { cleanup(); }
            catch (Exception exception) { TitanWorldsPlugin.SafeLogWarning("TW_CLEANUP_FAILED " + component + ": " + exception.GetType().Name + ": " + exception.Message); }
        }

        /// <summary>
        /// AutoSave calls harmony.Patch directly because ObserveRotation goes in the transpiler
        /// slot, and the Patch helpers here always pass null for it.
        /// </summary>
        private static void InstallSaveWriteHooks(Harmony harmony)
        {
            Patch(harmony, typeof(GameSave), "SaveCurrentGame", new[] { typeof(string) }, typeof(SaveMetadataPatch), "Prefix", null, "Finalizer");
            Type autoSave = typeof(AutoSaveSidecarPatch);
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(GameSave), "AutoSave", Type.EmptyTypes),
                PatchHelpers.Hook(autoSave, "Prefix"),
                null,
                PatchHelpers.Hook(autoSave, "ObserveRotation"),
                PatchHelpers.Hook(autoSave, "Finalizer"));
        }

        /// <summary>
        /// Names are looked up on patchType, and a null name means no patch of that kind is
        /// installed.
        /// </summary>
        private static void Patch(Harmony harmony, Type targetType, string targetName, Type[] parameterTypes, Type patchType,
            string prefix = null, string postfix = null, string finalizer = null)
        {
            Patch(harmony, targetType, targetName, parameterTypes,
                prefix == null ? null : PatchMethod(patchType, prefix),
                postfix == null ? null : PatchMethod(patchType, postfix),
                finalizer == null ? null : PatchMethod(patchType, finalizer));
        }

        private static void Patch(Harmony harmony, Type targetType, string targetName, Type[] parameterTypes,
            HarmonyMethod prefix = null, HarmonyMethod postfix = null, HarmonyMethod finalizer = null)
        {
            harmony.Patch(Resolve(targetType, targetName, parameterTypes), prefix, postfix, null, finalizer);
        }

        /// <summary>
        /// Exact-signature lookup over public and non-public, instance and static members. A miss
        /// throws MissingMethodException naming the signature, for example
        /// "...CreateGalaxy(GameDesc)", which aborts Install.
        /// </summary>
        private static MethodInfo Resolve(Type type, string name, Type[] parameterTypes)
        {
            MethodInfo method = type.GetMethod(name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static,
                null, parameterTypes, null);
            return method ?? throw new MissingMethodException(type.FullName + "." + name + "(" +
                string.Join(", ", Array.ConvertAll(parameterTypes, t => t.Name)) + ")");
        }

        /// <summary>
        /// Patch methods must be static; a missing or non-static name throws and aborts Install.
        /// </summary>
        private static HarmonyMethod PatchMethod(Type patchClass, string name)
        {
            MethodInfo method = patchClass.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (method == null) throw new MissingMethodException(patchClass.FullName + "." + name);
            return new HarmonyMethod(method);
        }
    }

    /// <summary>
    /// Wraps UniverseGen.CreateGalaxy. The prefix, postfix and finalizer share one
    /// GenerationAttempt through __state, and a static guard allows only one generation at a time.
    /// </summary>
    internal static class CreateGalaxyPatch
    {
        /// <summary>
        /// 0 when free and 1 while an attempt owns generation; changed only through Interlocked by
        /// all threads.
        /// </summary>
        private static int _guard;

        public static bool Prefix(GameDesc gameDesc, out GenerationAttempt __state)
        {
            var attempt = new GenerationAttempt();
            __state = attempt;
            // For NewGame and Load, taking the context marks the entry published, so only this
            // call for this descriptor can publish the active world.
            attempt.Context = GenerationContext.TakeForGeneration(gameDesc);
            attempt.PanelPreview = GalaxySetupHooks.PanelPreviewFor(gameDesc, attempt.Context);
            attempt.StartedUtc = DateTime.UtcNow;
            attempt.StartRealtime = Time.realtimeSinceStartup;
            TitanWorldsPlugin.EnsureReadyForGeneration();
            // A concurrent attempt throws here with GuardOwned still false, so its finalizer
            // leaves the running attempt's guard and shared state untouched.
            if (Interlocked.CompareExchange(ref _guard, 1, 0) != 0)
                throw new TitanWorldsGenerationException("Concurrency", "generation",
                    "another vanilla galaxy generation is already running; concurrent generation is not supported.");
            attempt.GuardOwned = true;
            // Saved once the guard is owned, so the finalizer can restore the shared factor after
            // a failure or for a non-publishing context.
            attempt.OriginalGasCoef = PlanetGen.gasCoef;
            PreviewWork work = attempt.PanelPreview?.Work;
            var validationStart = work == null ? 0L : Stopwatch.GetTimestamp();
            // Descriptors are resolved before the input is captured, and validation runs before
            // either runtime's BeginGeneration, so invalid input throws before any generation
            // state is started.
            try
            {
                VirtualAnchorRuntime.ResolveDescriptor(gameDesc, attempt.Context);
                P2Runtime.ResolveDescriptor(gameDesc, attempt.Context);
                attempt.Input = VanillaSnapshotAdapter.CaptureInput(gameDesc);
                InputValidation.Validate(attempt.Input);
                P2Runtime.BeginGeneration(gameDesc, attempt.Input, attempt.Context);
                VirtualAnchorRuntime.BeginGeneration(gameDesc, attempt.Input, attempt.Context);
                attempt.Expanded = P2Runtime.IsExpanded;
            }
            finally
            {
                // Recorded in finally, so a failing validation still reports its duration to the
                // preview.
                if (work != null) work.ValidationTicks = Stopwatch.GetTimestamp() - validationStart;
            }
            work?.BeginTopology();
            // Always true: the vanilla generator still runs, and the expansion happens in
            // star-level patches such as ExpandedStarPatch.
            return true;
        }

        public static void Postfix(GalaxyData __result, GenerationAttempt __state)
        {
            // Without the attempt nothing links this result to its validated input, so the postfix
            // throws instead of publishing it.
            if (__state == null) throw new TitanWorldsGenerationException("Internal", "__state", "generation attempt state was lost.");
            PreviewWork previewWork = __state.PanelPreview?.Work;
            previewWork?.EndTopology();
            P2Contract contract;
            GalaxySnapshot snapshot;
            MasterGalaxyAdapter.MovingGroup group = null;
            var validationStart = previewWork == null ? 0L : Stopwatch.GetTimestamp();
            try
            {
                // A null contract means a non-expanded generation: the snapshot is marked not
                // expanded and the expanded JSON fragment is left out.
                contract = P2Runtime.FinishGeneration(__result);
                __state.Contract = contract;
                // The moving group is initialized now but attached to the galaxy only on the
                // non-preview path below.
                group = MasterGalaxyAdapter.CreateGroup(__result, contract);
                if (group != null) MasterGalaxyAdapter.Initialize(__result, group);
                snapshot = VanillaSnapshotAdapter.CaptureResult(__result, __state.Input);
                GalaxyValidator.Validate(snapshot, contract);
                snapshot.Master = contract != null ? contract.Master : null;
                snapshot.Central = contract?.BirthCentral;
                snapshot.Galactic = contract != null ? contract.Galactic : null;
                snapshot.Expanded = contract != null;
                snapshot.UsesNaturalLayout = contract == null ? false : contract.UsesNaturalLayout;
                if (contract?.UsesAstrophysicalRules == true) snapshot.AstrophysicalSystems = contract.Stars;
                // Central systems take their start-block reason from the multi-star runtime.
                // Otherwise the reason depends on whether a moving group exists, whether moving
                // systems are enabled, and peace mode.
                snapshot.MasterStartBlockReason = snapshot.Central != null
                    ? CentralMultiStarRuntime.StartBlockReason(__state.Input.IsPeaceMode, contract.UsesCombatLayout)
                    : MasterRuntimePolicy.StartBlockReason(group != null, TitanWorldsPlugin.MovingStarSystemsEnabled, __state.Input.IsPeaceMode);
                __state.VirtualAnchorContract = VirtualAnchorRuntime.FinishGeneration(__result, snapshot);
            }
            finally
            {
                if (previewWork != null) previewWork.ValidationTicks += Stopwatch.GetTimestamp() - validationStart;
            }
            if (__state.PanelPreview != null)
            {
                // Central and Galactic come only from the contract, so contract is non-null
                // whenever this condition holds.
                if (snapshot.Central != null || snapshot.Galactic != null || contract?.UsesNaturalLayout == true) __state.PanelPreview.Settings.CentralPreviewFingerprint = contract.InputFingerprint;
                __state.PanelPreview.Preview = snapshot;
                // Previews stop here with no attach, diagnostics or success note; Completed lets
                // the finalizer count the attempt as a success.
                __state.Completed = true;
                return;
            }
            if (group != null) MasterGalaxyAdapter.Attach(__result, group);
            string expanded = contract == null ? null
                : SnapshotJson.WriteExpandedFragment(contract.ContractSha256, contract.InputFingerprint, contract.Profile.Name);
            string json = SnapshotJson.WriteSnapshot(snapshot, expanded);
            string hash = SnapshotJson.Hash(json);
            // Realtime seconds since the prefix, scaled to milliseconds; for example, a start at
            // 10.0 s and now 10.25 s gives 250 ms.
            __state.DurationMs = (Time.realtimeSinceStartup - __state.StartRealtime) * 1000.0;
            __state.Snapshot = snapshot;
            __state.SnapshotJson = json;
            __state.SnapshotHash = hash;

            string diagnosticWarning;
            // A diagnostics write failure does not fail the generation: success is still noted,
            // with a null latest path, and a warning is logged.
            var diagnosticsWritten = GenerationDiagnostics.TryWriteSuccess(__state, snapshot, json, hash,
                "1.0.0", TitanWorldsPlugin.Identity, out diagnosticWarning);
            var latestPath = diagnosticsWritten ? GenerationDiagnostics.LatestGenerationPath : null;
            TitanWorldsPlugin.NoteSuccess(__state, snapshot, hash, latestPath);
            if (!diagnosticsWritten)
                TitanWorldsPlugin.SafeLogWarning("TW_DIAGNOSTICS_WARNING " + diagnosticWarning);
        }

        /// <summary>
        /// Runs on every exit, including exceptions from the prefix or postfix. It logs failures
        /// and undoes this attempt's shared state, then registers the world only for a successful
        /// publishing context.
        /// </summary>
        public static Exception Finalizer(Exception __exception, GenerationAttempt __state, GalaxyData __result)
        {
            // The prefix assigns the attempt before anything can throw, so a null state means
            // there is nothing of this patch to undo, and the exception passes through.
            if (__state == null) return __exception;
            // Failure covers both a thrown exception and a normal return that never marked the
            // attempt complete.
            var failed = __exception != null || !__state.Completed;
            // Ends the preview's topology timing here too, which covers exits where the postfix
            // never ran.
            __state.PanelPreview?.Work?.EndTopology();
            try
            {
                if (failed)
                {
                    Exception exception = __exception ?? new TitanWorldsGenerationException("Internal", "generation", "generation returned without completing P1 diagnostics.");
                    // Panel previews use the same descriptor-matched publication/cleanup discipline but never own
                    // diagnostics, runtime attach/save state, or the real loading screen's failure callback.
                    if (__state.PanelPreview == null) TitanWorldsPlugin.NoteFailure(__state, exception);
                }
            }
            catch (Exception ex)
            {
                TitanWorldsPlugin.SafeLogWarning("TW_DIAGNOSTICS_ERROR " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                // Only the attempt that actually published `galaxy.runtime` may clear it. A thrown non-P2 new game
                // must also restore its shared compatibility factor; preview, success, and non-published contexts
                // should never mutate or free the active galaxy.
                if (__state.GuardOwned)
                {
                    try
                    {
                        // Example: a successful NewGame keeps the gasCoef left by generation,
                        // while a Preview, or any failed attempt, gets back the value saved in the
                        // prefix.
                        if (failed || !GenerationContext.PublishesActiveWorld(__state.Context))
                            PlanetGen.gasCoef = __state.OriginalGasCoef;
                        if (failed)
                        {
                            MasterGalaxyAdapter.Detach(__result);
                            VirtualAnchorRuntime.Detach(__result);
                        }
                        if (failed || !GenerationContext.PublishesActiveWorld(__state.Context))
                            CentralMultiStarRuntime.Unregister(__result ?? CentralMultiStarRuntime.GenerationGalaxy);
                        // Panel previews use their own disposable GameData, so native Free is both safe and required
                        // to release the temporary GalaxyData.
                        if (failed && __state.PanelPreview != null && __result != null) __result.Free();
                    }
                    catch (Exception exception)
                    {
                        TitanWorldsPlugin.SafeLogWarning("TW_GENERATION_CLEANUP_FAILED " + exception.GetType().Name);
                    }
                    // These resets sit outside the inner try, so they still run after a logged
                    // cleanup failure; the guard is released last, once all shared state is reset.
                    CentralMultiStarRuntime.GenerationGalaxy = null;
                    P2Runtime.ResetPerGeneration();
                    VirtualAnchorRuntime.EndGeneration();
                    Interlocked.Exchange(ref _guard, 0);
                }
            }
            // Runs after the guard is released, and only for a successful new-game or load
            // attempt; it pairs with the UnregisterWorld calls made on Free and on failed new-game
            // or load calls.
            if (!failed && GenerationContext.PublishesActiveWorld(__state.Context)) P2Runtime.RegisterWorld(__result, __state.Contract);
            // Returning the incoming exception, or null, leaves the caller's outcome unchanged.
            return __exception;
        }
    }

    /// <summary>
    /// The prefix records the GameData and its current galaxy. On failure, the finalizer detaches
    /// whatever new galaxy the call left in place and discards the setup panel's selection.
    /// </summary>
    internal static class NewGameContextPatch
    {
        public static void Prefix(GameData __instance, out Entry __state)
        {
            __state = new Entry(__instance);
        }

        /// <summary>
        /// A false result or an exception counts as failure. The selection is discarded only for
        /// the active GameData, when a descriptor was passed.
        /// </summary>
        public static void Finalizer(GameData __instance, GameDesc _gameDesc, bool __result, Exception __exception, Entry __state)
        {
            try
            {
                if (!__result || __exception != null)
                {
                    DetachFailedWorld(__state);
                    if (__state.Owner != null && ReferenceEquals(__instance, GameMain.data) && _gameDesc != null)
                        GalaxySetupHooks.DiscardFailedSelection(_gameDesc);
                }
            }
            catch (Exception cleanupError) when (__exception != null)
            {
                TitanWorldsPlugin.SafeLogWarning("TW_NEW_GAME_CLEANUP_FAILED " + cleanupError);
            }
        }

        /// <summary>
        /// Example: if the current galaxy is the same object as Previous, the call never replaced
        /// the world, so nothing is detached; a GameData other than GameMain.data is also left
        /// alone.
        /// </summary>
        internal static void DetachFailedWorld(Entry entry)
        {
            GalaxyData failed = entry.Owner?.galaxy;
            if (failed == null || ReferenceEquals(failed, entry.Previous) || !ReferenceEquals(entry.Owner, GameMain.data)) return;
            P2Runtime.UnregisterWorld(failed);
            MasterGalaxyAdapter.Detach(failed);
            CentralMultiStarRuntime.Unregister(failed);
            VirtualAnchorRuntime.Detach(failed);
        }

        /// <summary>
        /// Captured before the original method runs, so Previous is the galaxy as it was before the
        /// call.
        /// </summary>
        internal readonly struct Entry
        {
            internal readonly GameData Owner;
            internal readonly GalaxyData Previous;
            internal Entry(GameData owner) { Owner = owner; Previous = owner.galaxy; }
        }
    }

    /// <summary>
    /// Uses the same tracking as the new-game patch, but with no bool result, so only an escaped
    /// exception counts as failure.
    /// </summary>
    internal static class LoadContextPatch
    {
        public static void Prefix(GameData __instance, out NewGameContextPatch.Entry __state)
        {
            __state = new NewGameContextPatch.Entry(__instance);
        }

        public static void Finalizer(Exception __exception, NewGameContextPatch.Entry __state)
        {
            try { if (__exception != null) NewGameContextPatch.DetachFailedWorld(__state); }
            catch (Exception cleanupError) when (__exception != null) { TitanWorldsPlugin.SafeLogWarning("TW_LOAD_CLEANUP_FAILED " + cleanupError); }
        }
    }

    /// <summary>
    /// Wraps the starmap rebuild in a Preview context, so CreateGalaxy calls made inside it never
    /// publish the active world.
    /// </summary>
    internal static class PreviewContextPatch
    {
        public static void Prefix(out int __state)
        {
            __state = GenerationContext.Push(GenerationContext.Preview);
        }

        /// <summary>
        /// Pop ignores a token that is not on top, so a mismatched token cannot remove another
        /// entry.
        /// </summary>
        public static void Finalizer(int __state)
        {
            GenerationContext.Pop(__state);
        }
    }
}
