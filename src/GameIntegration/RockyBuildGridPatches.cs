/*
 * Lets a rocky planet with an effective radius of 300 to 1000 m keep the native 200 m envelope
 * while its build grid, blueprint longitude counts, path widths, angular floor and foundation
 * import follow a refined grid. Register records each planet's dimensions once, in a weak table
 * keyed by the planet object. Every patched native path then asks SegmentRadius, HasRefinedSegment
 * or CellSpacingScale against that table, so a planet that was never registered falls through to
 * native behaviour. Install must run before any grid is built, because the constructor transpilers
 * are what make PlanetAuxData and PlatformSystem size their grids from the refined radius. The
 * save patches scope loads and refuse saves whose world no longer matches its frozen contract.
 * They wrap each allowed save in a transaction that the finalizer commits or rolls back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Validation;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class RockyBuildGridPatches
    {
        // An expanded planet keeps the native 200 m envelope while using an
        // effective radius from 200 m to 1000 m; its build grid uses the
        // effective radius clamped at 500 m.
        private const int MinimumRadius = 200;
        private const int MaximumRadius = 1000;
        private const int MaximumNativeGridRadius = 500;
        private const int RadiusStep = 100;
        private const int ColorCount = 16;
        private const float NativeAngularSpanMinimum = 0.0031415927f;
        /// <summary>
        /// Keyed weakly by the PlanetData object, so an entry lasts exactly as long as that
        /// instance. The GetValue call in Register is the only place entries are created.
        /// </summary>
        private static readonly ConditionalWeakTable<PlanetData, GridDimensions>
            Refined = new ConditionalWeakTable<PlanetData, GridDimensions>();

        /// <summary>
        /// Immutable once built. GridRadius is EffectiveRadius capped at 500, so a 300 m planet
        /// gets a 300 grid and an 800 m planet gets a 500 grid.
        /// </summary>
        private sealed class GridDimensions
        {
            internal readonly float EffectiveRadius;
            internal readonly float GridRadius;

            internal GridDimensions(float effectiveRadius)
            {
                EffectiveRadius = effectiveRadius;
                GridRadius = effectiveRadius > MaximumNativeGridRadius
                    ? MaximumNativeGridRadius : effectiveRadius;
            }
        }

        /// <summary>
        /// Registers only non-moon planets; moons are registered only through the area-vein path in
        /// TryGetSegmentRadius.
        /// </summary>
        internal static void Register(PlanetData planet)
        {
            Register(planet, false);
        }

        internal static void Register(PlanetData planet, bool allowMoon)
        {
            // Quietly ignores anything that is not an expanded rocky planet: null, gas giants,
            // moons unless allowed, planets whose native radius is not 200, and planets whose
            // effective radius is still the native 200 m.
            if (planet == null || planet.type == EPlanetType.Gas
                || (planet.orbitAround != 0 && !allowMoon)
                || planet.radius != MinimumRadius
                || planet.realRadius == MinimumRadius)
            {
                return;
            }

            float radius = planet.realRadius;
            // The negated comparisons also reject NaN. Only 300, 400 and so on up to 1000 pass, so
            // 250 or 1100 throws rather than producing a partial grid.
            if (!(radius > MinimumRadius) || !(radius <= MaximumRadius)
                || radius % RadiusStep != 0f)
            {
                throw Failure(
                    planet,
                    "An expanded rocky build grid requires an exact supported effective radius.",
                    null);
            }

            // Install the dimensions in the original terrain generation
            // lifetime. Later load/unload transitions can replace planet.aux,
            // but cannot make the same planet data produce a different grid.
            GridDimensions dimensions = Refined.GetValue(
                planet,
                _ => new GridDimensions(radius));
            // GetValue returns an existing entry unchanged, so registering again with the same
            // radius does nothing. A planet whose realRadius moved after its first registration
            // throws instead of switching grids.
            if (dimensions.EffectiveRadius != radius)
            {
                throw Failure(
                    planet,
                    "The planet's settled building grid radius changed.",
                    null);
            }
        }

        /// <summary>
        /// True only after Register stored dimensions; unlike TryGetSegmentRadius, this never
        /// registers on demand.
        /// </summary>
        internal static bool UsesRefinedGrid(PlanetData planet)
        {
            GridDimensions dimensions;
            return planet != null && Refined.TryGetValue(planet, out dimensions);
        }

        // Native grid constructors round the planet radius down to a multiple
        // of four. Refined planets supply their clamped grid radius; every
        // other planet keeps the native radius.
        internal static float SegmentRadius(PlanetData planet)
        {
            float refined;
            // Called from constructor IL in place of the radius field load, with the planet
            // reference already on the stack as its argument. For a 500 grid, the native
            // expression (int)(500 / 4 + 0.1) * 4 still yields 500.
            return TryGetSegmentRadius(planet, out refined)
                ? refined : planet.radius;
        }

        /// <summary>
        /// Returns the capped grid radius, registering area-vein planets (moons included) on first
        /// use; every other planet yields false and 0.
        /// </summary>
        private static bool TryGetSegmentRadius(
            PlanetData planet, out float gridRadius)
        {
            if (planet != null)
            {
                GridDimensions dimensions;
                if (!Refined.TryGetValue(planet, out dimensions)
                    && ScaledVeinClusters.UsesAreaVeins(planet))
                {
                    // Area veins may reach native consumers before the normal
                    // 200 m terrain path has registered its grid dimensions.
                    Register(planet, true);
                    // Register may have returned early, so this lookup can still miss and the
                    // method then reports false.
                    Refined.TryGetValue(planet, out dimensions);
                }

                if (dimensions != null)
                {
                    gridRadius = dimensions.GridRadius;
                    return true;
                }
            }

            gridRadius = 0f;
            return false;
        }

        // World distance covered by one grid cell relative to the grid
        // radius; a 1000 m planet on a 500 m grid has cells twice as wide.
        internal static float CellSpacingScale(PlanetData planet)
        {
            if (planet != null && planet.type != EPlanetType.Gas)
            {
                GridDimensions dimensions;
                // Refined planets give effective over grid radius, 800 / 500 = 1.6 and 300 / 300 =
                // 1. Unregistered rocky planets fall back to planet.scale, and null or gas planets
                // to 1.
                return Refined.TryGetValue(planet, out dimensions)
                    ? dimensions.EffectiveRadius / dimensions.GridRadius
                    : planet.scale;
            }

            return 1f;
        }

        internal static void Install(Harmony harmony)
        {
            Type patch = typeof(RockyBuildGridPatches);

            // All three grid constructors contain the same floor-to-four radius expression. A
            // missing overload throws here, so the mod never runs with some grids refined and
            // others native.
            var constructors = new[] {
                typeof(PlanetAuxData).GetConstructor(
                    new[] { typeof(PlanetData) }),
                typeof(PlatformSystem).GetConstructor(
                    new[] { typeof(PlanetData) }),
                typeof(PlatformSystem).GetConstructor(
                    new[] { typeof(PlanetData), typeof(bool) })
            };

            var gridRadiusHook = PatchHelpers.Hook(
                patch, "UseVersionedGridRadius");
            foreach (ConstructorInfo constructor in constructors)
            {
                if (constructor == null)
                {
                    throw new MissingMethodException(
                        "A native planetary grid constructor was not found.");
                }

                harmony.Patch(constructor,
                    transpiler: gridRadiusHook);
            }

            // The import prefix checks the saved foundation lattice before the native reader
            // consumes it.
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(PlatformSystem), "Import", typeof(System.IO.BinaryReader)),
                prefix: PatchHelpers.Hook(patch, "BeforePlatformImport"));

            // Both GetLongitudeSegmentCount overloads take a latitude form plus a segment count;
            // only the first parameter type and the prefix differ.
            void PatchBlueprintLongitude(Type latitude, string prefix)
            {
                harmony.Patch(
                    PatchHelpers.DeclaredMethod(
                        typeof(BlueprintUtils), "GetLongitudeSegmentCount",
                        latitude, typeof(int)),
                    prefix: PatchHelpers.Hook(patch, prefix));
            }
            PatchBlueprintLongitude(typeof(float), "BeforeBlueprintLatitude");
            PatchBlueprintLongitude(typeof(Vector3), "BeforeBlueprintDirection");

            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(BuildTool_Path), "GetGridWidth", typeof(Vector3), typeof(Vector3)),
                prefix: PatchHelpers.Hook(patch, "BeforePathWidth"));

            // Replaces the fixed angular floor in CalcLocalGridSize with one scaled to the active
            // refined segment.
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(PlanetGrid), "CalcLocalGridSize", typeof(Vector3), typeof(Vector3)),
                transpiler: PatchHelpers.Hook(patch, "UseVersionedAngularMinimum"));
        }

        /// <summary>
        /// Matches the native sequence radius / 4 + 0.1, truncated to int and multiplied by 4, and
        /// swaps only its field load for a call to SegmentRadius. The static call consumes the same
        /// planet reference the field load did, so the stack stays balanced and the native rounding
        /// still applies. The loop bound keeps all eight matched instructions in range.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseVersionedGridRadius(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            FieldInfo radius = PatchHelpers.DeclaredField(typeof(PlanetData), "radius");
            MethodInfo provider = PatchHelpers.DeclaredMethod(
                typeof(RockyBuildGridPatches), "SegmentRadius");
            int replacements = 0;
            for (int i = 0; i + 7 < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Ldfld
                    || !object.Equals(list[i].operand, radius)
                    || !PatchHelpers.IsFloat(list[i + 1], 4f)
                    || list[i + 2].opcode != OpCodes.Div
                    || !PatchHelpers.IsFloat(list[i + 3], 0.1f)
                    || list[i + 4].opcode != OpCodes.Add
                    || list[i + 5].opcode != OpCodes.Conv_I4
                    || list[i + 6].opcode != OpCodes.Ldc_I4_4
                    || list[i + 7].opcode != OpCodes.Mul)
                {
                    continue;
                }

                list[i].opcode = OpCodes.Call;
                list[i].operand = provider;
                replacements++;
            }

            // Exactly one match is required per constructor. Zero or several means the native code
            // no longer has the expected shape, and patching fails loudly instead of guessing.
            if (replacements != 1)
            {
                throw new InvalidOperationException(
                    "Expected one native floor-to-four planetary grid radius.");
            }
            return list;
        }

        /// <summary>
        /// Harmony prefix with positional parameters: latitude in radians, segment count and the
        /// result. It computes the count itself and skips the native method only when the local
        /// planet is refined and the requested segment equals its grid radius; any other segment
        /// runs natively.
        /// </summary>
        private static bool BeforeBlueprintLatitude(
            float __0, int __1, ref int __result)
        {
            if (!HasRefinedSegment(GameMain.localPlanet, __1))
            {
                return true;
            }

            __result = PlanetGrid.DetermineLngSegmentCountFromRad(__0, __1);
            return false;
        }

        /// <summary>
        /// Same as the latitude form, but first converts the direction to a latitude with
        /// BlueprintUtils.GetLatitudeRad.
        /// </summary>
        private static bool BeforeBlueprintDirection(
            Vector3 __0, int __1, ref int __result)
        {
            if (!HasRefinedSegment(GameMain.localPlanet, __1))
            {
                return true;
            }

            __result = PlanetGrid.DetermineLngSegmentCountFromRad(
                BlueprintUtils.GetLatitudeRad(__0), __1);
            return false;
        }

        /// <summary>
        /// A segment counts as refined only when it equals the truncated grid radius, for example
        /// segment 500 on an 800 m planet; a native 200 segment on that planet does not match.
        /// </summary>
        private static bool HasRefinedSegment(PlanetData planet, int segment)
        {
            float radius;
            return TryGetSegmentRadius(planet, out radius)
                && segment == (int)radius;
        }

        /// <summary>
        /// Needs an active grid on the planet's aux data. Without one, or on a native segment, the
        /// original width calculation runs.
        /// </summary>
        private static bool BeforePathWidth(
            BuildTool_Path __instance, Vector3 __0, Vector3 __1, ref float __result)
        {
            PlanetData planet = __instance.planet;
            PlanetGrid grid = planet != null ? planet.aux?.activeGrid : null;
            if (grid == null || !HasRefinedSegment(planet, grid.segment))
            {
                return true;
            }

            __result = RefinedPathWidth(
                planet.realRadius, grid.segment, __0, __1);
            return false;
        }

        /// <summary>
        /// Blends two arc lengths by direction. cell is the north-south arc of one fifth of a
        /// segment; radius 1000 with segment 500 gives 6283.19 / 2500, about 2.51. longitude points
        /// east-west with a length equal to the cosine of latitude, so a length near 0 means a
        /// pole, where only cell is returned. alignment runs from 0 for north-south travel to 1 for
        /// east-west travel, and the result moves linearly toward the east-west arc of one fifth of
        /// a longitude segment at that latitude.
        /// </summary>
        internal static float RefinedPathWidth(
            float radius, int segment, Vector3 position, Vector3 forward)
        {
            float cell = radius * 2f * Mathf.PI / (segment * 5);
            Vector3 normal = position.normalized;
            Vector3 longitude = Vector3.Cross(normal, Vector3.up);
            float poleMagnitude = longitude.magnitude;
            if (poleMagnitude <= 0.001f)
            {
                return cell;
            }

            float alignment = Mathf.Clamp01(
                Mathf.Abs(Vector3.Dot(longitude / poleMagnitude, forward)));
            int orthogonalSegments = PlanetGrid.DetermineLngSegmentCountFromRad(
                Mathf.Asin(normal.y), segment);
            float orthogonalArc =
                radius * poleMagnitude * 2f * Mathf.PI / (orthogonalSegments * 5);
            return cell + alignment * (orthogonalArc - cell);
        }

        /// <summary>
        /// Used by the patched CalcLocalGridSize; any grid other than the local planet's active
        /// refined grid keeps the native floor. 0.62831855 / 200 equals the native floor, and
        /// segment 500 gives about 0.00126.
        /// </summary>
        private static float LocalAngularMinimum(PlanetGrid grid)
        {
            PlanetData planet = GameMain.localPlanet;
            if (!HasRefinedSegment(planet, grid.segment)
                || planet.aux?.activeGrid != grid)
            {
                return NativeAngularSpanMinimum;
            }

            // Scale the native angular floor (its value at segment 200) to
            // the active segment.
            return 0.62831855f / grid.segment;
        }

        /// <summary>
        /// Replaces the single float constant with ldarg.0 followed by a call to
        /// LocalAngularMinimum. Argument 0 of CalcLocalGridSize is passed as the grid, and the
        /// call's result takes the constant's place on the stack. The pre-increment steps past the
        /// inserted call so it is not rescanned.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseVersionedAngularMinimum(
            IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = new List<CodeInstruction>(instructions);
            MethodInfo provider = PatchHelpers.DeclaredMethod(
                typeof(RockyBuildGridPatches), "LocalAngularMinimum");
            int replacements = 0;
            for (int i = 0; i < list.Count; i++)
            {
                if (!PatchHelpers.IsFloat(list[i], NativeAngularSpanMinimum))
                {
                    continue;
                }

                list[i].opcode = OpCodes.Ldarg_0;
                list[i].operand = null;
                list.Insert(++i, new CodeInstruction(OpCodes.Call, provider));
                replacements++;
            }
            // As with the radius transpiler, any count other than one aborts patching.
            if (replacements != 1)
            {
                throw new InvalidOperationException(
                    "Expected one native grid angular width floor.");
            }
            return list;
        }

        /// <summary>
        /// Runs only for refined planets. Format problems, including a truncated stream whose
        /// EndOfStreamException is an IOException, become a grid generation failure naming the
        /// planet; other exceptions pass through unchanged.
        /// </summary>
        private static void BeforePlatformImport(
            PlatformSystem __instance, System.IO.BinaryReader r)
        {
            PlanetData planet = __instance.planet;
            if (!UsesRefinedGrid(planet))
            {
                return;
            }

            try
            {
                VerifyPlatformPayload(
                    r, __instance.maxReformCount, __instance.reformOffsets);
            }
            catch (Exception exception)
                when (exception is System.IO.IOException
                      || exception is System.IO.InvalidDataException)
            {
                throw Failure(
                    planet,
                    "The saved foundation lattice differs from the generated refined grid.",
                    exception);
            }
        }

        /// <summary>
        /// Reads ahead without consuming: the position is saved and restored in finally, so the
        /// native Import starts from the same byte whether verification passes or throws. Expected
        /// layout: version 1, then a tile count of 0 or cellCount followed by that many bytes, then
        /// the offset count and offsets equal to the generated ones, then a palette count of 16
        /// with enough bytes left.
        /// </summary>
        internal static void VerifyPlatformPayload(
            System.IO.BinaryReader reader, int cellCount, int[] offsets)
        {
            System.IO.Stream stream = reader.BaseStream;
            // The generated lattice must be complete: at least two offsets, the last equal to the
            // cell count.
            if (cellCount <= 0 || offsets == null || offsets.Length < 2
                || offsets[offsets.Length - 1] != cellCount)
            {
                throw new System.IO.InvalidDataException(
                    "Expected a complete generated foundation lattice.");
            }
            // Without seeking, the read-ahead could not be undone.
            if (!stream.CanSeek)
            {
                throw new System.IO.InvalidDataException(
                    "Expected a seekable foundation payload.");
            }

            long restore = stream.Position;
            try
            {
                if (reader.ReadInt32() != 1)
                {
                    throw new System.IO.InvalidDataException(
                        "Unsupported native foundation payload version.");
                }

                int payloadCount = reader.ReadInt32();
                // A count of 0 is accepted as an empty foundation; any other count must match the
                // generated cells exactly.
                if (payloadCount < 0 || (payloadCount != 0 && payloadCount != cellCount))
                {
                    throw new System.IO.InvalidDataException(
                        "Unexpected foundation tile count.");
                }
                // Skips payloadCount bytes to reach the offset table.
                stream.Seek(payloadCount, System.IO.SeekOrigin.Current);

                if (reader.ReadInt32() != offsets.Length)
                {
                    throw new System.IO.InvalidDataException(
                        "Unexpected number of latitude offsets.");
                }
                foreach (int offset in offsets)
                {
                    if (reader.ReadInt32() != offset)
                    {
                        throw new System.IO.InvalidDataException(
                            "Unexpected foundation latitude offset.");
                    }
                }

                // ColorCount * 16 = 256 bytes must remain; they are checked against the stream
                // length without being read.
                if (reader.ReadInt32() != ColorCount
                    || stream.Length - stream.Position < ColorCount * 16)
                {
                    throw new System.IO.InvalidDataException(
                        "Incomplete native foundation palette.");
                }
            }
            finally
            {
                stream.Position = restore;
            }
        }

        /// <summary>
        /// Reads planet.id, so callers must pass a non-null planet; Register returns before a null
        /// could reach it.
        /// </summary>
        private static TitanWorldsGenerationException Failure(
            PlanetData planet, string reason, Exception inner = null)
        {
            return new TitanWorldsGenerationException(
                "Grid",
                string.Format("planet[{0}].buildGrid", planet.id),
                reason,
                inner);
        }
    }

    // Scopes the load of a named save; the finalizer pops the scope even
    // when loading fails.
    internal static class SaveLoadScopePatch
    {
        /// <summary>
        /// Pushes a scope for the resolved save path, or null for a null name. The returned scope
        /// reaches the finalizer through Harmony's __state.
        /// </summary>
        public static void Prefix(string saveName, out P2Runtime.LoadScope __state)
        {
            __state = P2Runtime.PushLoadScope(
                saveName == null ? null : GameSave.SavePath(saveName));
        }

        public static void Finalizer(P2Runtime.LoadScope __state)
        {
            P2Runtime.PopLoadScope(__state);
        }
    }

    /// <summary>
    /// Harmony prefix and finalizer around saving. The prefix either lets the save run without a
    /// transaction, blocks it by returning false, or starts a SaveTransaction. The finalizer then
    /// commits or rolls back that transaction according to the save's result.
    /// </summary>
    internal static class SaveMetadataPatch
    {
        /// <summary>
        /// The galaxyAlgo value that marks a descriptor as a virtual-anchor world.
        /// </summary>
        private const int VirtualAnchorGalaxyAlgorithm = 20260501;

        public static bool Prefix(string saveName, out TitanWorlds.Persistence.SaveTransaction __state)
        {
            __state = null;
            var data = GameMain.data;
            // With no game data there is nothing to check, so the native save runs untouched.
            if (data == null) return true;
            var expanded = P2Runtime.ContractFor(data.galaxy);
            bool anchor = VirtualAnchorRuntime.HasRegisteredWorld(data.galaxy);
            // The marker is checked before any other branch, so a mismatched world is refused
            // before a transaction exists.
            if (!MarkerMatchesRegisteredWorld(data.gameDesc, expanded, anchor))
            {
                return BlockSave("TW_SAVE_BLOCKED the active world's identity marker changed.",
                    "Titan Worlds blocked this save because its galaxy marker changed. Reload the matching save and metadata pair.");
            }

            if (data.gameDesc == null) return true;
            // For virtual-anchor worlds, any mismatch or exception from the contract check blocks
            // the save. The matching contract is attached to the transaction for the metadata
            // commit in Finish.
            if (data.gameDesc.galaxyAlgo == VirtualAnchorGalaxyAlgorithm)
            {
                TitanWorlds.Models.VirtualAnchorContract expectedAnchor;
                try
                {
                    if (!VirtualAnchorRuntime.MatchesContract(data, out expectedAnchor))
                        throw new System.InvalidOperationException(
                            "the active native topology or descriptor differs from the frozen virtual-anchor contract");
                }
                catch (System.Exception exception)
                {
                    return BlockSave("TW_SAVE_BLOCKED virtual anchor: " + exception.Message,
                        "Titan Worlds blocked this save because its virtual-anchor contract no longer matches the running world. The previous save was left untouched; reload the matching save and metadata pair.");
                }
                if (!TryBeginTransaction(saveName, true, out __state,
                    "Titan Worlds could not prepare a safe virtual-anchor save. The previous save is unchanged; check disk space and permissions.")) return false;
                __state.VirtualAnchorContract = expectedAnchor;
                return true;
            }

            if (TitanWorlds.Models.P2Contract.DescriptorIsCustom(data.gameDesc))
            {
                // Never save a custom world whose frozen contract cannot be
                // found or no longer matches the running world.
                if (expanded == null || expanded.Stars == null)
                {
                    return BlockSave("TW_SAVE_BLOCKED the expanded world has no frozen generation contract.",
                        "Titan Worlds blocked this save because the world's generation contract is no longer available in this session. Restarting the game and loading the world again restores it; the previous save was left untouched.");
                }
                // Both the master galaxy adapter and the central multi-star runtime must confirm
                // the topology; either one failing blocks the save.
                if (!MasterGalaxyAdapter.MatchesContract(data.galaxy, expanded)
                    || !CentralMultiStarRuntime.MatchesContract(data.galaxy, expanded))
                {
                    return BlockSave("TW_SAVE_BLOCKED the loaded world topology no longer matches the contract.",
                        "Titan Worlds blocked this save because the running world no longer matches the frozen contract; the previous save was left untouched.");
                }
                // And check the live descriptor against that same contract.
                try
                {
                    // A generation exception contributes its data path and reason to both
                    // messages; any other exception reports only its type and message.
                    P2Runtime.VerifySaveDescriptor(data.gameDesc, expanded);
                }
                catch (TitanWorlds.Validation.TitanWorldsGenerationException exception)
                {
                    return BlockSave(
                        "TW_SAVE_BLOCKED the loaded descriptor no longer matches the contract (" +
                        exception.DataPath + ": " + exception.Reason + ").",
                        "Titan Worlds blocked this save because the running world settings (" +
                        exception.DataPath +
                        ") no longer match the frozen contract; the previous save was left untouched.");
                }
                catch (System.Exception exception)
                {
                    return BlockSave(
                        "TW_SAVE_BLOCKED descriptor verification failed (" +
                        exception.GetType().Name + ": " + exception.Message + ").",
                        "Titan Worlds blocked this save because the running descriptor could not be verified against the frozen contract; the previous save was left untouched.");
                }
                // Custom worlds attach the contract and whether a scaled factory exists, for use
                // when Finish commits.
                if (!TryBeginTransaction(saveName, true, out __state,
                    "Titan Worlds could not prepare a safe save (the previous save is unchanged). Check disk space/permissions and the BepInEx log.")) return false;
                __state.Contract = expanded;
                __state.HasScaledFactory = LegacyBeltPlane.HasScaledFactory(data);
                return true;
            }

            // A stale sidecar must not be inherited by a native save.
            string sidecar = TitanWorlds.Persistence.SaveMetadataStore.SidecarPath(GameSave.SavePath(saveName));
            // A native save with no sidecar needs no transaction. With one, a transaction with
            // customWorld false is begun, and failing to prepare it blocks the save.
            if (!System.IO.File.Exists(sidecar)) return true;
            return TryBeginTransaction(saveName, false, out __state,
                "Titan Worlds could not safely overwrite a save that has custom metadata. The previous save is unchanged; back it up and check the BepInEx log.");
        }

        // A registered virtual-anchor world must still carry the virtual-anchor
        // marker; an expanded contract with a native descriptor never matches.
        internal static bool MarkerMatchesRegisteredWorld(
            GameDesc descriptor, TitanWorlds.Models.P2Contract expanded, bool anchor)
        {
            // With no expanded contract, or with a custom descriptor, this is true unless an
            // anchor world is registered and the descriptor lacks the anchor galaxyAlgo (a null
            // descriptor then fails). An expanded contract paired with a non-custom descriptor is
            // always false.
            if (expanded == null || TitanWorlds.Models.P2Contract.DescriptorIsCustom(descriptor))
                return !anchor || (descriptor != null
                    && descriptor.galaxyAlgo == VirtualAnchorGalaxyAlgorithm);

            return false;
        }

        /// <summary>
        /// Returning false from a Harmony prefix skips the native save; the log line goes to the
        /// plugin log and the text is queued for the player.
        /// </summary>
        private static bool BlockSave(string logMessage, string uiMessage)
        {
            TitanWorlds.Plugin.TitanWorldsPlugin.SafeLogError(logMessage);
            TitanWorlds.Plugin.TitanWorldsRuntime.Enqueue(uiMessage);
            return false;
        }

        // DSPModSave_Main.ModSavePath's mangling, replicated for the snapshot.
        internal static string ModSavePath(string folder, string saveName)
        {
            return System.IO.Path.Combine(folder, CommonUtils.ValidFileName(saveName) + ".moddsv");
        }

        private static bool TryBeginTransaction(string saveName, bool customWorld,
            out TitanWorlds.Persistence.SaveTransaction transaction,
            string failUiMessage)
        {
            // The companion mod save file is snapshotted with the main save
            // when that plugin is installed.
            string modSave = BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("crecheng.DSPModSave")
                ? ModSavePath(GameConfig.gameSaveFolder, saveName) : null;
            transaction = TitanWorlds.Persistence.SaveTransaction.Begin(
                GameSave.SavePath(saveName), customWorld, modSave);
            // On failure, the prepare error is logged, failUiMessage is queued, and the caller
            // receives a null transaction and false.
            if (transaction.Prepared) return true;
            TitanWorlds.Plugin.TitanWorldsPlugin.SafeLogError("TW_SAVE_BLOCKED " + transaction.PrepareError);
            TitanWorlds.Plugin.TitanWorldsRuntime.Enqueue(failUiMessage);
            transaction = null;
            return false;
        }

        /// <summary>
        /// Saves that never began a transaction are left alone. __state is cleared before Finish so
        /// the transaction is handled once, and a thrown exception counts as a failed save so it
        /// rolls back.
        /// </summary>
        public static void Finalizer(Exception __exception, ref bool __result,
            ref TitanWorlds.Persistence.SaveTransaction __state)
        {
            if (__state == null) return;
            var transaction = __state;
            __state = null;
            if (__exception != null) __result = false;
            Finish(transaction, ref __result);
        }

        private static void Finish(TitanWorlds.Persistence.SaveTransaction transaction, ref bool __result)
        {
            // A failed save rolls back every snapshot; rollback messages are logged as errors, and
            // the player is warned only if restoring failed.
            if (!__result)
            {
                bool restored = transaction.Rollback();
                foreach (string message in transaction.Messages)
                    TitanWorlds.Plugin.TitanWorldsPlugin.SafeLogError(message);
                if (!restored)
                {
                    TitanWorlds.Plugin.TitanWorldsRuntime.Enqueue(
                        "Titan Worlds could not restore the previous save after a failed write. Backups were retained next to the save; do not overwrite it and check the BepInEx log.");
                }
                return;
            }

            string failure;
            // Virtual-anchor saves serialise their own contract with the hash and bytes the
            // transaction supplies; every other save commits transaction.Contract.
            bool committed = transaction.VirtualAnchorContract != null
                ? transaction.CommitMetadata((hash, bytes) => TitanWorlds.Persistence
                    .VirtualAnchorMetadataStore.Serialize(transaction.VirtualAnchorContract,
                        hash, bytes, "1.0.0"),
                    out failure)
                : transaction.Commit(transaction.Contract,
                    "1.0.0", out failure);

            foreach (string message in transaction.Messages)
                TitanWorlds.Plugin.TitanWorldsPlugin.SafeLogInfo(message);

            if (!committed)
            {
                // The live world's descriptor/artifacts are not committed to
                // disk, so Game.Save must report failure rather than present
                // this as a successful save.
                __result = false;
                // The message depends on whether the commit's own rollback restored the previous
                // save; if not, all three backup paths are logged.
                if (transaction.LastRollbackSucceeded)
                {
                    TitanWorlds.Plugin.TitanWorldsPlugin.SafeLogError(
                        "TW_SAVE_FAILED metadata commit failed; previous save restored: " + failure);
                    TitanWorlds.Plugin.TitanWorldsRuntime.Enqueue(
                        "Titan Worlds could not write the save metadata, so this save was reported as failed and the previous save was restored. Check disk space/permissions.");
                }
                else
                {
                    TitanWorlds.Plugin.TitanWorldsPlugin.SafeLogError(
                        "TW_SAVE_FAILED metadata commit failed and rollback FAILED: " + failure +
                        " backups retained: " + (transaction.MainBackup ?? "(none)") + " / " +
                        (transaction.SidecarBackup ?? "(none)") + " / " + (transaction.ModSaveBackup ?? "(none)"));
                    TitanWorlds.Plugin.TitanWorldsRuntime.Enqueue(
                        "Titan Worlds could not write the save metadata AND could not restore the previous save. Backups were retained next to the save; do not overwrite it and check the log.");
                }
            }
        }
    }
}
