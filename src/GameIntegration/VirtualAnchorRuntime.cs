/*
 * Tracks galaxies whose first star is a placeholder home star, and checks each such galaxy against
 * a stored generation contract. ResolveDescriptor marks a new-game or preview descriptor by
 * rewriting its algorithm field when the frozen Simple selection asks for the anchor.
 * BeginGeneration sees that marker and arms the shared _enabled and _loaded fields; on Load it
 * first verifies the save's stored contract. FinishGeneration then reuses or creates the contract,
 * checks the regenerated galaxy against it, records the anchor planets' native luminosities in a
 * weak table and zeroes them. Query methods read that table, and Detach or Clear restore the saved
 * values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Diagnostics;
using TitanWorlds.Models;
using TitanWorlds.Persistence;
using TitanWorlds.Plugin;
using TitanWorlds.Validation;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Static state is process-wide, so BeginGeneration, FinishGeneration and EndGeneration must
    /// bracket a single generation at a time.
    /// </summary>
    internal static class VirtualAnchorRuntime
    {
        /// <summary>
        /// Keyed weakly by galaxy, so a galaxy that is no longer referenced drops its World without
        /// an explicit Detach; the World holds the only copy of the native luminosities.
        /// </summary>
        private static readonly ConditionalWeakTable<GalaxyData, World> Worlds = new ConditionalWeakTable<GalaxyData, World>();
        /// <summary>
        /// Written by BeginGeneration and read by FinishGeneration; true only when the descriptor
        /// carries the marker algorithm value.
        /// </summary>
        private static bool _enabled;
        /// <summary>
        /// Holds the contract read from the save during Load; it stays null for a new game, so
        /// FinishGeneration builds a fresh one.
        /// </summary>
        private static VirtualAnchorContract _loaded;

        internal static void ResolveDescriptor(GameDesc desc, string context)
        {
            if (desc == null)
            {
                return;
            }

            // A descriptor already marked (for example, one passed through here a second time)
            // must still match a frozen selection.
            bool marked = desc.galaxyAlgo == 20260501;
            if (context == "NewGame" || context == "Preview")
            {
                GalaxySetupHooks.Selection selection;
                // Without a frozen selection that enables the anchor, an unmarked descriptor
                // passes through unchanged, but a marked one is refused.
                if (!(GalaxySetupHooks.TryGetSelection(desc, out selection) && selection.Settings.VirtualAnchor))
                {
                    if (marked)
                    {
                        throw Invalid("gameDesc", "the marked virtual-anchor descriptor has no matching frozen selection.");
                    }
                    return;
                }

                FrozenNewGameSettings settings = selection.Settings;
                // The frozen values must still equal the descriptor; if the frozen seed was 1234
                // and the descriptor's seed changed since, this throws.
                if (settings.Mode != GenerationMode.Simple || settings.Expanded ||
                    settings.CopyMaster() != null || settings.Seed != desc.galaxySeed ||
                    settings.StarCount != desc.starCount)
                {
                    throw Invalid("gameDesc", "the virtual-anchor descriptor no longer matches the frozen Simple configuration.");
                }
                // Accepting an already-marked value keeps repeated calls on the same descriptor
                // from failing.
                if (desc.galaxyAlgo != UniverseGen.algoVersion && !marked)
                {
                    throw Invalid("gameDesc.galaxyAlgo", "a virtual anchor must start from the native generation algorithm.");
                }
                // The rewritten algorithm value is what BeginGeneration later tests to arm the
                // anchor.
                desc.galaxyAlgo = 20260501;
            }
            else if (marked && context != "Load")
            {
                // Only contexts other than NewGame, Preview and Load reach here; a marked Load
                // descriptor is left for BeginGeneration to verify.
                throw Invalid("gameDesc.galaxyAlgo", "a virtual-anchor save reached an unmanaged generation path; refusing to generate.");
            }
        }

        internal static void BeginGeneration(GameDesc desc, GenerationInput input, string context)
        {
            // Both fields are reset on every call, so a previous run's state cannot leak into this
            // one.
            _loaded = null;
            _enabled = desc != null && desc.galaxyAlgo == 20260501;
            if (!_enabled || context != "Load")
            {
                return;
            }
            // A null path means the call did not come from a save-load entry point.
            string path = P2Runtime.LoadSavePath;
            if (path == null)
            {
                throw Invalid("save", "the virtual-anchor metadata cannot be resolved outside a save-load entry point.");
            }

            VirtualAnchorContract contract;
            try
            {
                contract = VirtualAnchorMetadataStore.Load(path);
            }
            catch (Exception error)
            {
                // Any load or parse error becomes a Persistence-stage failure that keeps the inner
                // exception.
                throw new TitanWorldsGenerationException("Persistence", "save", "Virtual-anchor metadata could not be verified: " + error.Message, error);
            }
            var identity = TitanWorldsPlugin.Identity;
            // Hash comparisons below are only meaningful once the running assembly's identity is
            // statically verified.
            if (identity == null || !identity.StaticVerified)
            {
                throw Invalid("contract.identity", "the original assembly identity is not verified.");
            }
            // Only a different major version refuses the save, and only when both version strings
            // are present.
            if (!string.IsNullOrEmpty(contract.GameVersion) &&
                !string.IsNullOrEmpty(identity.GameVersion) &&
                !TitanWorlds.Compatibility.GameBuildIdentity.IsSameMajorGameVersion(contract.GameVersion, identity.GameVersion))
            {
                throw Invalid("contract.identity", "the virtual-anchor save was created by major game version '" +
                    contract.GameVersion + "', which is incompatible with current version '" + identity.GameVersion + "'.");
            }
            // A different assembly hash or exact version within the same major version is logged
            // as a warning and does not stop the load.
            if (!string.Equals(contract.AssemblySha256, identity.AssemblySha256, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(contract.GameVersion) &&
                 !string.Equals(contract.GameVersion, identity.GameVersion, StringComparison.Ordinal)))
            {
                TitanWorldsPlugin.SafeLogWarning("TW_VIRTUAL_ANCHOR_BUILD_DIFFERENT saveGameVersion=" +
                    contract.GameVersion + " currentGameVersion=" + identity.GameVersion + " saveAssemblySha256=" +
                    contract.AssemblySha256 + " currentAssemblySha256=" + identity.AssemblySha256);
            }
            if (!VirtualAnchorContract.SameGenerationInput(contract.Input, input))
            {
                // Setting _loaded only after every check passes lets FinishGeneration reuse the
                // saved contract.
                throw Invalid("contract.input", "the main-save generation settings differ from the immutable virtual-anchor contract.");
            }
            _loaded = contract;
        }

        /// <summary>
        /// Runs after native generation and returns null when the anchor is not armed; otherwise it
        /// returns the contract now bound to the galaxy.
        /// </summary>
        internal static VirtualAnchorContract FinishGeneration(GalaxyData galaxy, GalaxySnapshot nativeSnapshot)
        {
            if (!_enabled)
            {
                return null;
            }
            // Peace mode gets no hive hash and a non-combat contract; otherwise the hash is
            // computed here and stored in a combat contract.
            string nativeHiveHash = nativeSnapshot.Input.IsPeaceMode ? null : NativeHiveLayoutHash(galaxy);
            string assemblySha256 = TitanWorldsPlugin.Identity.AssemblySha256;
            string gameVersion = TitanWorldsPlugin.Identity.GameVersion;
            // On Load the saved contract is reused, so the regenerated galaxy is checked against
            // the save; on a new game the contract is built from this same snapshot.
            VirtualAnchorContract contract = _loaded ??
                (nativeHiveHash == null
                    ? VirtualAnchorContract.Create(nativeSnapshot, assemblySha256, gameVersion, true)
                    : VirtualAnchorContract.CreateCombat(nativeSnapshot, assemblySha256, gameVersion, nativeHiveHash));
            if (VirtualAnchorContract.ComputeNativeTopologySha256(nativeSnapshot, contract.Input) != contract.NativeTopologySha256 ||
                galaxy.birthPlanetId != contract.BirthPlanetId || galaxy.birthStarId != contract.AnchorStarId)
            {
                throw Invalid("contract.nativeTopologySha256", "native regeneration differs from the virtual-anchor save contract.");
            }
            // A null hash from peace mode only matches a stored hash that is also null.
            if (nativeHiveHash != contract.NativeHiveLayoutSha256)
            {
                throw Invalid("contract.nativeHiveLayoutSha256", "native hive slot regeneration differs from the combat virtual-anchor contract.");
            }
            StarData anchor = galaxy.stars[0];
            // The anchor must be star id 1 at index 0 and owned by this galaxy; TryGetAnchorWorld
            // relies on the same identity.
            if (anchor == null || anchor.id != 1 || anchor.index != 0 || !ReferenceEquals(anchor.galaxy, galaxy))
            {
                throw Invalid("anchor", "the native birth-star identity is inconsistent.");
            }

            // Planets refers to the star's own array, so later writes change the live planet
            // objects.
            var world = new World
            {
                Contract = contract,
                Anchor = anchor,
                Planets = anchor.planets,
                NativePlanetLuminosities = new float[anchor.planetCount]
            };
            // Luminosities are copied before any zeroing, so the recorded values are the native
            // ones.
            for (int i = 0; i < anchor.planetCount; i++)
            {
                world.NativePlanetLuminosities[i] = world.Planets[i].luminosity;
            }
            // ConditionalWeakTable.Add throws on a key that is already present, so a second call
            // for the same galaxy fails before darkening anything.
            Worlds.Add(galaxy, world);
            for (int i = 0; i < anchor.planetCount; i++)
            {
                // Zero is the exact value MatchesContract later requires on every anchor planet.
                world.Planets[i].luminosity = 0f;
            }
            nativeSnapshot.VirtualAnchor = true;
            return contract;
        }

        /// <summary>
        /// Builds a JSON array with one object per star, in galaxy order, holding the host id and
        /// eight rows of five orbit numbers, and hashes its compact form. A star with missing slots
        /// or a slot count other than eight throws.
        /// </summary>
        internal static string NativeHiveLayoutHash(GalaxyData galaxy)
        {
            var stars = JsonValue.Array();
            foreach (StarData star in galaxy.stars)
            {
                AstroOrbitData[] slots = star.hiveAstroOrbits;
                if (slots == null || slots.Length != 8)
                {
                    throw Invalid("hives[" + star.id + "]", "expected all eight native slots.");
                }
                var rows = JsonValue.Array();
                foreach (AstroOrbitData slot in slots)
                {
                    rows.Items.Add(JsonValue.Array(new List<JsonValue> {
                        JsonValue.Number(slot.orbitRadius), JsonValue.Number(slot.orbitInclination),
                        JsonValue.Number(slot.orbitLongitude), JsonValue.Number(slot.orbitPhase),
                        JsonValue.Number(slot.orbitalPeriod) }));
                }
                stars.Items.Add(JsonValue.Object().Add("host", JsonValue.Number(star.id)).Add("slots", rows));
            }
            return SnapshotJson.Hash(stars.ToJson(false));
        }

        internal static bool IsAnchor(StarData star)
        {
            World ignored;
            return TryGetAnchorWorld(star, out ignored);
        }

        internal static VirtualAnchorMechanics.Lighting LightingFor(StarData star)
        {
            World state;
            return TryGetAnchorWorld(star, out state) ? state.Lighting : null;
        }

        /// <summary>
        /// Identity checks come before the lookup: id 1, index 0, first star of its galaxy, and the
        /// same object recorded as the World's anchor, so a different star object with id 1 is not
        /// treated as the anchor.
        /// </summary>
        private static bool TryGetAnchorWorld(StarData star, out World state)
        {
            state = null;
            return star != null && star.id == 1 && star.index == 0 &&
                star.galaxy?.stars != null && star.galaxy.stars.Length > 0 &&
                ReferenceEquals(star.galaxy.stars[0], star) &&
                Worlds.TryGetValue(star.galaxy, out state) && ReferenceEquals(state.Anchor, star);
        }

        private static bool TryGetWorld(GalaxyData galaxy, out World state)
        {
            state = null;
            // Re-checks the anchor, so a registered galaxy whose first star was replaced no longer
            // yields its World; HasRegisteredWorld skips this check.
            return galaxy != null && Worlds.TryGetValue(galaxy, out state) && IsAnchor(state.Anchor);
        }

        internal static bool TryGetContract(GalaxyData galaxy, out VirtualAnchorContract contract)
        {
            World state;
            if (TryGetWorld(galaxy, out state))
            {
                contract = state.Contract;
                return true;
            }
            contract = null;
            return false;
        }

        internal static bool HasRegisteredWorld(GalaxyData galaxy)
        {
            World ignored;
            return galaxy != null && Worlds.TryGetValue(galaxy, out ignored);
        }

        /// <summary>
        /// Returns false on any mismatch, though contract.Validate may throw. It recomputes input
        /// from the current descriptor and themes, checks the hive hash for version 2 contracts,
        /// then hashes a snapshot with native luminosities put back.
        /// </summary>
        internal static bool MatchesContract(GameData data, out VirtualAnchorContract contract)
        {
            contract = null;
            World state;
            if (data?.gameDesc == null || !TryGetWorld(data.galaxy, out state))
            {
                return false;
            }
            contract = state.Contract;
            contract.Validate(true);
            GenerationInput input = VanillaSnapshotAdapter.CaptureInput(data.gameDesc);
            // Cloning keeps the captured input from sharing the global theme array.
            input.EffectiveThemeIds = ThemeProto.themeIds == null ? null : (int[])ThemeProto.themeIds.Clone();
            if (!VirtualAnchorContract.SameGenerationInput(contract.Input, input))
            {
                return false;
            }
            if (contract.Version == 2 && NativeHiveLayoutHash(data.galaxy) != contract.NativeHiveLayoutSha256)
            {
                return false;
            }
            GalaxySnapshot snapshot = VanillaSnapshotAdapter.CaptureResult(data.galaxy, contract.Input);
            // Star 0 is the anchor, whose planets were darkened in FinishGeneration.
            PlanetSnapshot[] planets = snapshot.Stars[0].Planets;
            if (planets.Length != state.NativePlanetLuminosities.Length)
            {
                return false;
            }
            for (int i = 0; i < planets.Length; i++)
            {
                // Each anchor planet must still be dark; a luminosity of 0.5 here returns false.
                // The recorded native value is then put in the snapshot so the hash covers the
                // native galaxy.
                if (planets[i].Luminosity != 0d)
                {
                    return false;
                }
                planets[i].Luminosity = state.NativePlanetLuminosities[i];
            }
            return VirtualAnchorContract.ComputeNativeTopologySha256(snapshot, null) == contract.NativeTopologySha256;
        }

        internal static void Detach(GalaxyData galaxy)
        {
            World state;
            if (galaxy == null || !Worlds.TryGetValue(galaxy, out state))
            {
                return;
            }
            // Removal happens before the restore, so the galaxy no longer counts as an anchor
            // galaxy while and after its values are put back.
            Worlds.Remove(galaxy);
            RestoreWorld(state);
        }

        internal static void Clear()
        {
            EndGeneration();
            UIPlanetDetail detail = UIRoot.instance?.uiGame?.planetDetail;
            // This is evaluated before the restore loop because IsAnchor needs the registration
            // that Worlds.Clear removes.
            bool refreshDetail = GameMain.isRunning && detail != null && detail.active && IsAnchor(detail.planet?.star);
            foreach (KeyValuePair<GalaxyData, World> pair in Worlds)
            {
                RestoreWorld(pair.Value);
            }
            Worlds.Clear();
            if (refreshDetail)
            {
                // Re-runs the panel's data-set handler by reflection so an open anchor-planet
                // panel redraws with restored values.
                PatchHelpers.DeclaredMethod(typeof(UIPlanetDetail), "OnPlanetDataSet", Type.EmptyTypes).Invoke(detail, null);
            }
        }

        /// <summary>
        /// Luminosities are restored first; a lighting restore failure is only logged, so Clear
        /// still reaches every other world.
        /// </summary>
        private static void RestoreWorld(World state)
        {
            for (int i = 0; i < state.NativePlanetLuminosities.Length; i++)
            {
                state.Planets[i].luminosity = state.NativePlanetLuminosities[i];
            }
            try
            {
                state.Lighting.Restore();
            }
            catch (Exception error)
            {
                TitanWorldsPlugin.SafeLogWarning("TW_ANCHOR_LIGHT_RESTORE_FAILED " + error.GetType().Name + ": " + error.Message);
            }
        }

        internal static void EndGeneration()
        {
            _enabled = false;
            _loaded = null;
        }

        /// <summary>
        /// Every failure raised here carries the "VirtualAnchor" stage, which BuildFailureJson
        /// falls back to when reporting.
        /// </summary>
        private static TitanWorldsGenerationException Invalid(string path, string reason)
        {
            return new TitanWorldsGenerationException("VirtualAnchor", path, reason);
        }

        private sealed class World
        {
            internal VirtualAnchorContract Contract;
            internal StarData Anchor;
            internal PlanetData[] Planets;
            internal float[] NativePlanetLuminosities;
            /// <summary>
            /// Each World owns its own Lighting instance, which LightingFor returns and
            /// RestoreWorld restores.
            /// </summary>
            internal readonly VirtualAnchorMechanics.Lighting Lighting = new VirtualAnchorMechanics.Lighting();
        }
    }
}
