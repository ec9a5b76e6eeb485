/*
 * Tracks which generation mode is active and carries the contract for an expanded world, from
 * reading the descriptor through generation to publishing the world. ResolveDescriptor runs first.
 * For new or preview games it copies the chosen profile, master design and frozen settings into
 * static fields and writes the custom marker into the descriptor. BeginGeneration then snapshots
 * that selection, resets per-world state, and either sets up a contract to fill or loads and
 * verifies a saved one. StarContractFor is called once per star, and FinishGeneration seals or
 * rechecks the contract. A weak table ties finished galaxies to their contracts, and a
 * thread-static stack of load scopes remembers the save path and which world to republish when a
 * nested load ends.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using TitanWorlds.Compatibility;
using TitanWorlds.Configuration;
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Persistence;
using TitanWorlds.Plugin;
using TitanWorlds.Validation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration {
    internal static class P2Runtime {
        internal const string ModeVanilla = "Vanilla";
        internal const string ModeExpandedNew = "ExpandedNewGame";
        internal const string ModeExpandedPreview = "ExpandedPreview";
        internal const string ModeExpandedLoad = "ExpandedLoad";
        /// <summary>
        /// ResolveLoad sets LoadedContract and BeginGeneration sets BuildingContract; both are
        /// cleared by ResetPerGeneration. CurrentContract always follows the galaxy last passed to
        /// PublishWorld.
        /// </summary>
        internal static P2Contract LoadedContract, BuildingContract, CurrentContract;
        /// <summary>
        /// Each LoadScope captures this value when it is pushed, so PopLoadScope can put the
        /// earlier world back after a nested load.
        /// </summary>
        static GalaxyData _publishedGalaxy;
        internal static P2Profile SelectedProfile;
        /// <summary>
        /// ResolveNewOrPreviewDescriptor sets these two fields, and BeginGeneration consumes them
        /// before it resets them.
        /// </summary>
        static MasterDesign _selectedMaster;
        static FrozenNewGameSettings _selectedSettings;
        /// <summary>
        /// Holds the frozen settings through generation so FinishGeneration can compare the preview
        /// fingerprint after the selection fields have been reset.
        /// </summary>
        static FrozenNewGameSettings _generationSettings;
        static List<StarContract> _buildingStars;
        /// <summary>
        /// Entries are keyed by galaxy reference and do not keep a galaxy alive, so a dropped world
        /// loses its contract with it.
        /// </summary>
        static readonly ConditionalWeakTable<GalaxyData, P2Contract> WorldContracts = new ConditionalWeakTable<GalaxyData, P2Contract>();
        /// <summary>
        /// One node in a per-thread stack of save loads, linked through Previous, with the newest
        /// load on top.
        /// </summary>
        internal sealed class LoadScope {
            internal readonly string Path;
            internal readonly LoadScope Previous;
            internal P2Contract LegacyBuildPlane;
            internal GalaxyData WorldBeforeLoad;
            internal LoadScope(string path, LoadScope previous, GalaxyData publishedGalaxy) {
                Path = path; Previous = previous; WorldBeforeLoad = publishedGalaxy;
            }
        }
        /// <summary>
        /// Each thread has its own stack, so LoadSavePath is null on any thread that has not pushed
        /// a scope.
        /// </summary>
        [ThreadStatic] static LoadScope _loadScope;
        /// <summary>
        /// True only while the current load imported a legacy build-plane contract and that same
        /// contract is the published one.
        /// </summary>
        internal static bool ImportingLegacyBuildPlane => _loadScope?.LegacyBuildPlane != null
            && CurrentContract == _loadScope.LegacyBuildPlane;
        internal static string LoadSavePath => _loadScope?.Path;
        internal static bool IsExpanded { get { return Mode != ModeVanilla; } }
        /// <summary>
        /// Records the galaxy published at push time. The caller must pass the returned scope back
        /// to PopLoadScope.
        /// </summary>
        internal static LoadScope PushLoadScope(string path) {
            return _loadScope = new LoadScope(path, _loadScope, _publishedGalaxy);
        }
        /// <summary>
        /// A null scope or one that is not on top is ignored, so out-of-order pops do nothing. If
        /// an outer scope remains, the world published before this load is restored. When the stack
        /// empties, the newly loaded world stays published.
        /// </summary>
        internal static void PopLoadScope(LoadScope scope) {
            if (scope == null || _loadScope != scope) return;
            _loadScope = scope.Previous;
            if (_loadScope != null && _publishedGalaxy != scope.WorldBeforeLoad)
                PublishWorld(scope.WorldBeforeLoad);
        }
        /// <summary>
        /// Starts as vanilla, and every BeginGeneration resets it before choosing a path.
        /// </summary>
        internal static string Mode = ModeVanilla;

        // Step 1: classify the sentinel and choose the construction/parse path.
        internal static void ResolveDescriptor(GameDesc desc, string context) {
            if (desc == null) return;
            // A descriptor carrying this exact algorithm value is left untouched by every context.
            if (desc.galaxyAlgo == 20260501) return;
            // The marker is read before anything else because the new and preview path needs it to
            // decide whether a missing profile is an error.
            bool marked = P2Contract.DescriptorIsCustom(desc);
            if (context == "NewGame" || context == "Preview") {
                ResolveNewOrPreviewDescriptor(desc, context, marked);
                return;
            }
            // Outside new and preview, a marked descriptor is refused only in the "Vanilla"
            // context. Other contexts keep the marker so BeginGeneration can verify it.
            if (marked) {
        if (context == ModeVanilla) {
                    throw new TitanWorldsGenerationException("Persistence", "gameDesc.galaxyAlgo", "a Titan Worlds custom descriptor reached an unmanaged generation path; refusing to generate.");
                }
                return; // BeginGeneration will load and verify the contract
            }
            // Checking for a sidecar is possible only inside a load scope. An unmarked save with
            // metadata beside it is refused rather than opened as a vanilla world.
            if (context == "Load" && LoadSavePath != null && File.Exists(SaveMetadataStore.SidecarPath(LoadSavePath))) {
                throw new TitanWorldsGenerationException("Persistence", "save", "custom save metadata exists but the main save does not carry the Titan Worlds identity marker. Refusing to treat it as a vanilla save; restore the correct main save or remove the orphaned metadata.");
            }
        }

        /// <summary>
        /// Takes the selection from one of two sources: the settings frozen for this descriptor by
        /// the setup hooks, or the globally selected profile in ProfileStore. Checks run from the
        /// most specific to the most general, and the marker is written only when all of them pass.
        /// </summary>
        static void ResolveNewOrPreviewDescriptor(GameDesc desc, string context, bool marked) {
            P2Profile profile; string selectedError; bool selected;
            GalaxySetupHooks.Selection setup;
            // The frozen settings must still agree with the descriptor's seed and star count; for
            // example, a preview made for 64 stars rejects a descriptor asking for 48.
            if (GalaxySetupHooks.TryGetSelection(desc, out setup)) {
                if (desc.galaxySeed != setup.Settings.Seed || desc.starCount != setup.Settings.StarCount) {
                    throw new TitanWorldsGenerationException("Profile", "gameDesc", "the new-game descriptor no longer matches the previewed seed and star count.");
                }
                profile = setup.Settings.CopyLayout();
                _selectedMaster = setup.Settings.CopyMaster();
                _selectedSettings = setup.Settings;
                if (setup.Settings.RequiresMovingStars) {
                    throw new TitanWorldsGenerationException("Master design", "master.stars", "宽距多星已停用。已有宽距存档仍可读取。 Wide-separation multi-star designs are retired.");
                }
                // The game counts as expanded if the settings say so or a master design was
                // copied.
                selected = setup.Settings.Expanded || _selectedMaster != null;
                selectedError = null;
            } else {
                selected = ProfileStore.TryGetSelected(out profile, out selectedError);
                LegacyGlobalProfileSelection legacy;
                // While the global selection is suspended the method returns early and leaves the
                // descriptor unchanged. A pending legacy profile is logged and a message is
                // queued.
                if (selectedError == null && LegacyGlobalProfileSelection.SuspendGlobalSelection(
                        desc, profile, context, marked, out legacy)) {
                    if (legacy != null) {
                        TitanWorldsPlugin.SafeLogInfo("TW_LEGACY_PROFILE_PENDING name=" + legacy.Name);
                        TitanWorldsRuntime.Enqueue(legacy.Message(Localization.CurrentLanguageLCID == 2052));
                    }
                    return;
                }
            }
            // A selection error is reported before the not-selected case, so a broken profile
            // store is never mistaken for a vanilla game.
            if (selectedError != null) throw new TitanWorldsGenerationException("Profile", "selectedProfile", selectedError);
            if (!selected) {
                if (marked) throw new TitanWorldsGenerationException("Profile", "selectedProfile", "the descriptor is marked as a Titan Worlds world but no profile is selected. Select the profile again instead of silently generating a vanilla world.");
                return; // an unmarked vanilla game: no descriptor change
            }
            // The profile can change between the mark step and generation.
            P2Profile.Validate(profile);
            if (!profile.UsesSizeMultipliers) {
                throw new TitanWorldsGenerationException("Profile", "profile.generatorVersion", "For a new game, choose an effective-radius multiplier profile. Open Titan Worlds and save a new multiplier design under a different name. Existing saves keep their original sizes.");
            }
            // The value this method itself writes is also accepted, so resolving the same
            // descriptor twice does not fail.
            if (desc.galaxyAlgo != UniverseGen.algoVersion && desc.galaxyAlgo != 20260401) {
                throw new TitanWorldsGenerationException("Profile", "gameDesc.galaxyAlgo", "an expanded world must start from the vanilla generation algorithm descriptor.");
            }
            // Both bounds are inclusive: 20 and 80 pass, while 19 or 81 throw.
            if (desc.starCount < 20 || desc.starCount > 80) {
                throw new TitanWorldsGenerationException("Profile", "gameDesc.starCount", "expanded generation is limited to the validated 20..80 star range.");
            }
            // The profile and the marker are written last, so any failed check above leaves the
            // descriptor unmarked.
            SelectedProfile = profile;
            desc.galaxyAlgo = 20260401;
        }

        // Step 2: choose exactly one of New, Load, Preview, or Vanilla.
        internal static void BeginGeneration(GameDesc desc, GenerationInput input, string context) {
            // The selection may have been resolved by the preview/new-game path.
            P2Profile selected = SelectedProfile;
            // These are read before ResetPerGeneration clears them. Only the profile and settings
            // are put back; the master is passed straight to contract preparation.
            MasterDesign selectedMaster = _selectedMaster;
            FrozenNewGameSettings setup = _selectedSettings;
            ResetPerGeneration();
            SelectedProfile = selected; _generationSettings = setup;

            // Without the marker, every expanded field stays null after the reset and the game
            // generates normally.
            if (!P2Contract.DescriptorIsCustom(desc)) { Mode = ModeVanilla; return; } // vanilla path: native code runs unchanged
            // A load ignores any profile selected at runtime and rebuilds entirely from the save's
            // metadata.
            if (context == "Load") { ResolveLoad(input); return; }

            if (SelectedProfile == null) {
                throw new TitanWorldsGenerationException("Persistence", "contract", "the expanded descriptor has no selected profile to build from.");
            }
            // Astrophysical rules apply only when frozen settings exist and ask for them; the
            // globally selected profile path always passes false.
            P2Contract built = PrepareNewSurfaceContract(
                SelectedProfile, selectedMaster,
                setup != null && setup.UsesAstrophysicalRules);
            // The selection is replaced by the contract's stamped clone, so later reads see the
            // same profile that the contract records.
            SelectedProfile = built.Profile;
            built.Input = input;
            built.UsesCombatLayout = !input.IsPeaceMode;
            // Both consumer checks run before BuildingContract is assigned, so a refusal leaves no
            // half-built contract behind.
            RequireCombatConsumers(input.IsPeaceMode);
            RequireCapacityConsumers(built);
            built.EffectiveThemeIds = input.EffectiveThemeIds;
            built.AssemblySha256 = TitanWorldsPlugin.Identity == null ? "" : TitanWorldsPlugin.Identity.AssemblySha256;
            built.GameVersion = TitanWorldsPlugin.Identity == null ? "" : TitanWorldsPlugin.Identity.GameVersion;
            built.BirthStarId = 1;
            BuildingContract = built;
            // The star list is sized to the requested count. FinishGeneration rejects a list
            // longer than that count.
            _buildingStars = new List<StarContract>(input.RequestedStarCount);
            Mode = context == "Preview" ? ModeExpandedPreview : ModeExpandedNew;
        }

        /// <summary>
        /// The two-argument form never applies astrophysical rules.
        /// </summary>
        internal static P2Contract PrepareNewSurfaceContract(P2Profile profile, MasterDesign design) {
            return PrepareNewSurfaceContract(profile, design, false);
        }

        internal static P2Contract PrepareNewSurfaceContract(P2Profile profile, MasterDesign design,
                bool astrophysical) {
            // Stamps and layout edits are applied to the clones returned by Clone, never to the
            // arguments.
            P2Profile clone = profile.Clone();
            MasterDesign designClone = design == null ? null : design.Clone();
            P2Profile naturalClone = null;
            if (clone.UsesSizeMultipliers) {
                bool layout = clone.PlanetaryLayout != null;
                bool randomized = clone.PlanetaryLayout?.RandomizeAllSizes ?? false;
                // The version stamp is chosen in order of priority. A planetary layout wins and
                // reports its own version; otherwise astrophysical gives "titanworlds-astro-1";
                // otherwise a master with varied surface gives
                // "titanworlds-master-varied-surface-1"; otherwise the stamp is
                // "titanworlds-gen-5".
                clone.GeneratorVersionStamp = layout
                    ? clone.PlanetaryLayout.GeneratorVersion(astrophysical)
                    : astrophysical ? "titanworlds-astro-1"
                    : designClone != null && designClone.UsesVariedSurface
                        ? "titanworlds-master-varied-surface-1"
                        : "titanworlds-gen-5";
                // A layout without a master also gets a separate natural birth profile with the
                // same stamp and the outer layout's birth size. That profile copies the rocky and
                // giant size tables only when sizes are randomized.
                if (layout && designClone == null) {
                    naturalClone = P2Profile.CreateNewGeneration();
                    naturalClone.GeneratorVersionStamp = clone.GeneratorVersionStamp;
                    naturalClone.PlanetaryLayout = PlanetaryLayout.CreateBirth(clone.PlanetaryLayout);
                    if (randomized) {
                        naturalClone.PlanetaryLayout.RockySizes = clone.PlanetaryLayout.RockySizes.Clone();
                        naturalClone.PlanetaryLayout.GiantSizes = clone.PlanetaryLayout.GiantSizes.Clone();
                    }
                } else if (designClone != null) {
                    // Both flags are plain bools, so this drops varied surface when either
                    // astrophysical rules or a layout is in use.
                    if (astrophysical | layout) designClone.UsesVariedSurface = false;
                    foreach (MasterStar star in designClone.Stars) {
                        // A star that lacks a layout borrows a clone of star 0's layout. If star 0
                        // also lacks one, it gets a fresh birth layout in the first pass, and
                        // later stars then clone that layout.
                        if (layout && star.Layout.PlanetaryLayout == null) {
                            star.Layout.PlanetaryLayout = designClone.Stars[0].Layout.PlanetaryLayout?.Clone()
                                ?? PlanetaryLayout.CreateBirth(randomized);
                        }
                        star.Layout.GeneratorVersionStamp = clone.GeneratorVersionStamp;
                    }
                }
            }
            // A profile without size multipliers skips the block above and keeps whatever stamp
            // its clone already had.
            return new P2Contract {
                GeneratorVersion = clone.GeneratorVersionStamp,
                Profile = clone, Master = designClone, NaturalBirthProfile = naturalClone };
        }

        // Step 3: verify the exact identity marker, contract, input, and assembly.
        static void ResolveLoad(GenerationInput input) {
            // A non-null path means this thread has an active load scope, and the end of this
            // method relies on that.
            string path = LoadSavePath;
            if (path == null) {
                throw new TitanWorldsGenerationException("Persistence", "save", "custom save metadata cannot be resolved outside a save-load entry point.");
            }
            if (TitanWorldsPlugin.Identity == null || !TitanWorldsPlugin.Identity.StaticVerified) {
                throw new TitanWorldsGenerationException("Compatibility", "assembly", "the original assembly identity is not verified.");
            }
            // The main save's hash is passed to the metadata loader together with the save path.
            string hash = SaveMetadataStore.HashFile(path);
            SidecarLoadResult sidecar;
            P2Contract c;
            // Any exception from the loader becomes a generation error that names the exception
            // type and keeps the original as the inner exception.
            try { sidecar = SaveMetadataStore.Load(path, hash); }
            catch (Exception e) { throw new TitanWorldsGenerationException("Persistence", "save", "custom save metadata could not be verified (" + e.GetType().Name + ": " + e.Message + ").", e); }
            // The loader can also fail without throwing by returning an Error string.
            if (sidecar.Error != null) throw new TitanWorldsGenerationException("Persistence", "save", sidecar.Error);
            c = sidecar.Contract;
            RequireCombatConsumers(input.IsPeaceMode);
            RequireCapacityConsumers(c);
            // Only one runtime check runs: central multi-star takes precedence over the moving
            // hierarchy.
            if (c.HasCentralMultiStar) CentralMultiStarRuntime.RequireAvailable(input.IsPeaceMode, c.UsesCombatLayout);
            else if (c.HasMovingHierarchy) MasterRuntimePolicy.RequireAvailable(TitanWorldsPlugin.MovingStarSystemsEnabled, input.IsPeaceMode);
            // A "titanworlds-gen-1" contract is refused only when its terrestrial radius differs
            // from 200.
            if (c.Profile != null && c.Profile.TerrestrialRadius != 200 && c.GeneratorVersion == "titanworlds-gen-1") throw new TitanWorldsGenerationException("Persistence", "contract.generatorVersion", "this expanded save uses an older foundation-grid representation; recreate it with the current generator. Keep the old save only for diagnosis.");
            // The major-version gate runs only when both versions are non-empty. An empty stored
            // version skips it.
            if (!string.IsNullOrEmpty(c.GameVersion) && !string.IsNullOrEmpty(TitanWorldsPlugin.Identity.GameVersion) && !GameBuildIdentity.IsSameMajorGameVersion(c.GameVersion, TitanWorldsPlugin.Identity.GameVersion))
                throw new TitanWorldsGenerationException("Persistence", "contract.gameVersion",
                    "the save was created by major game version '" + c.GameVersion + "', which is incompatible with current version '" + TitanWorldsPlugin.Identity.GameVersion + "'.");
            // A different assembly hash or exact game version only produces a warning, and loading
            // continues.
            if (!string.Equals(c.AssemblySha256, TitanWorldsPlugin.Identity.AssemblySha256, StringComparison.OrdinalIgnoreCase) ||
                (!string.IsNullOrEmpty(c.GameVersion) && !string.Equals(c.GameVersion, TitanWorldsPlugin.Identity.GameVersion, StringComparison.OrdinalIgnoreCase)))
                TitanWorldsPlugin.SafeLogWarning("TW_SAVE_BUILD_DIFFERENT saveGameVersion=" + c.GameVersion +
                    " currentGameVersion=" + TitanWorldsPlugin.Identity.GameVersion +
                    " saveAssemblySha256=" + c.AssemblySha256 +
                    " currentAssemblySha256=" + TitanWorldsPlugin.Identity.AssemblySha256);
            VerifyDescriptorMatchesContract(input, c);
            // The legacy flag is kept on the current scope, which is what lets
            // ImportingLegacyBuildPlane recognise this contract later.
            LoadedContract = c; _loadScope.LegacyBuildPlane = sidecar.LegacyBuildPlane ? c : null; Mode = ModeExpandedLoad;
        }

        static void RequireCombatConsumers(bool peace) {
            // Peace mode has no combat consumers, so nothing needs to be checked.
            if (peace) return;
            string reason = CountConsumerPatches.CombatBlockReason;
            if (reason != null) throw new TitanWorldsGenerationException("Dark Fog", "expanded.planetConsumers", reason);
        }

        static void RequireCapacityConsumers(P2Contract contract) {
            string reason = CountConsumerPatches.CapacityBlockReason(contract);
            if (reason != null)
                throw new TitanWorldsGenerationException("Planetary layout",
                    "expanded.planetConsumers", reason);
        }

        /// <summary>
        /// Compares the creation-time input stored in the contract with the current descriptor's
        /// input. Each Mismatch throws at the first difference, so the order of checks decides
        /// which path is reported.
        /// </summary>
        internal static void VerifyDescriptorMatchesContract(GenerationInput input, P2Contract contract) {
            GenerationInput input2 = contract.Input;
            Mismatch(input2.Seed != input.Seed, "input.seed", "save descriptor seed differs from the contract.");
            Mismatch(input2.RequestedStarCount != input.RequestedStarCount, "input.starCount", "save descriptor star count differs from the contract.");
            Mismatch(input2.AlgorithmVersion != input.AlgorithmVersion, "input.algorithmVersion", "save descriptor algorithm marker differs from the contract.");
            Mismatch(input2.ResourceMultiplier != input.ResourceMultiplier, "input.resourceMultiplier", "save descriptor resource multiplier differs from the contract.");
            Mismatch(input2.StarNameLcid != input.StarNameLcid, "input.starNameLcid", "save descriptor name language differs from the contract.");
            Mismatch(input2.PlayerProto != input.PlayerProto, "input.playerProto", "save descriptor player prototype differs from the contract.");
            Mismatch(input2.IsPeaceMode != input.IsPeaceMode, "input.isPeaceMode", "save descriptor peace mode differs from the contract.");
            Mismatch(!SameThemes(input2.RequestedThemeIds, input.RequestedThemeIds), "input.requestedThemeIds", "save descriptor theme set differs from the contract.");
            // SameThemes is order-sensitive, so themes {1,2} against {2,1} fail here even though
            // they hold the same set.
            Mismatch(!SameThemes(input2.EffectiveThemeIds, input.EffectiveThemeIds), "input.effectiveThemeIds", "the current theme order differs from the creation-time theme order.");
            Mismatch(!string.Equals(input2.CreationVersion, input.CreationVersion, StringComparison.Ordinal), "input.creationVersion", "save descriptor creation version differs from the contract.");
            // A contract with combat settings never matches a descriptor without them, and the
            // reverse also fails.
            Mismatch((input2.Combat == null) != (input.Combat == null), "input.combat", "save descriptor combat settings differ from the contract.");
            if (input2.Combat != null && input.Combat != null) {
                Mismatch(input2.Combat.Aggressiveness != input.Combat.Aggressiveness ||
                    input2.Combat.InitialLevel != input.Combat.InitialLevel ||
                    input2.Combat.InitialGrowth != input.Combat.InitialGrowth ||
                    input2.Combat.InitialColonize != input.Combat.InitialColonize ||
                    input2.Combat.MaxDensity != input.Combat.MaxDensity ||
                    input2.Combat.GrowthSpeedFactor != input.Combat.GrowthSpeedFactor ||
                    input2.Combat.PowerThreatFactor != input.Combat.PowerThreatFactor ||
                    input2.Combat.BattleThreatFactor != input.Combat.BattleThreatFactor ||
                    input2.Combat.BattleExpFactor != input.Combat.BattleExpFactor, "input.combat", "save descriptor combat settings differ from the contract.");
            }
        }

        /// <summary>
        /// Rebuilds the input from a live descriptor and copies the game's current theme order,
        /// then runs the same comparison.
        /// </summary>
        internal static void VerifySaveDescriptor(GameDesc gameDesc, P2Contract contract) {
            GenerationInput input = VanillaSnapshotAdapter.CaptureInput(gameDesc);
            input.EffectiveThemeIds = ThemeProto.themeIds == null ? null : (int[])ThemeProto.themeIds.Clone();
            VerifyDescriptorMatchesContract(input, contract);
        }

        static void Mismatch(bool bad, string path, string reason) {
            if (bad) throw new TitanWorldsGenerationException("Persistence", path, reason);
        }

        /// <summary>
        /// Two null arrays are equal, but a null array and an empty one are not. Otherwise the
        /// arrays must match element by element in order.
        /// </summary>
        static bool SameThemes(int[] a, int[] b) {
            if (a == null && b == null) return true;
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// In load mode each star is looked up by index and its seed must match the saved one. In
        /// new or preview mode a star contract is created and appended in call order. In vanilla
        /// mode the result is null.
        /// </summary>
        internal static StarContract StarContractFor(int starIndex, int starSeed) {
            if (Mode == ModeExpandedLoad) {
                if (LoadedContract == null || starIndex < 0 || starIndex >= LoadedContract.Stars.Length) {
                    throw new TitanWorldsGenerationException("Persistence", "stars[" + starIndex + "]", "the frozen contract does not cover this star.");
                }
                StarContract c = LoadedContract.Stars[starIndex];
                if (c.Seed != starSeed) throw new TitanWorldsGenerationException("Persistence", "stars[" + starIndex + "].seed", "regenerated star seed differs from the frozen contract; the world cannot be reproduced.");
                return c;
            }
            if (Mode == ModeExpandedNew || Mode == ModeExpandedPreview) {
                if (BuildingContract == null) throw new TitanWorldsGenerationException("Persistence", "contract", "the expanded contract was not initialized.");
                StarContract c = ContractFactory.CreateStar(starIndex, starSeed, BuildingContract.LayoutFor(starIndex), BuildingContract.Input.Seed);
                // The list position follows call order, not starIndex, and FinishGeneration takes
                // the birth planet from element 0.
                _buildingStars.Add(c); return c;
            }
            return null;
        }

        // Step 4: validate and finalize the completed world's contract.
        internal static P2Contract FinishGeneration(GalaxyData galaxy) {
            // Vanilla worlds never get a contract.
            if (!IsExpanded) return null;
            // A loaded contract is only revalidated against the galaxy. Its stored hashes are left
            // as they are.
            if (Mode == ModeExpandedLoad) {
                LoadedContract.ValidateStructure();
                CentralMultiStarRuntime.ValidateGalaxy(galaxy, LoadedContract);
                ExpandedSystemGenerator.ValidateCombatNeighbors(galaxy, LoadedContract);
                return LoadedContract;
            }
            // Fewer stars than requested still pass if at least one exists. For example, with 64
            // requested, 60 stars pass, while 0 or 65 throw.
            if (_buildingStars == null || _buildingStars.Count == 0 || _buildingStars.Count > BuildingContract.Input.RequestedStarCount) {
                throw new TitanWorldsGenerationException("Persistence", "contract.stars", "the frozen contract did not cover the generated stars.");
            }
            BuildingContract.Stars = _buildingStars.ToArray();
            BuildingContract.BirthPlanetId = ContractFactory.BirthPlanetId(BuildingContract.Stars[0]);
            BuildingContract.ValidateStructure();
            CentralMultiStarRuntime.ValidateGalaxy(galaxy, BuildingContract);
            ExpandedSystemGenerator.ValidateCombatNeighbors(galaxy, BuildingContract);
            // The fingerprint is stored before the contract hash is computed.
            BuildingContract.InputFingerprint = P2ContractJson.ComputeInputFingerprint(BuildingContract);
            BuildingContract.ContractSha256 = P2ContractJson.ComputeContractSha256(BuildingContract);
            if (BuildingContract.HasCentralMultiStar || BuildingContract.HasGalacticMultiplicity
                || (BuildingContract.UsesNaturalLayout && _generationSettings != null)) {
                // Only a real new game must match the finalized preview; preview runs produce the
                // fingerprint instead. If no settings were captured, the left side is null and the
                // check fails for any non-null fingerprint.
                if (Mode == ModeExpandedNew) {
                    if (_generationSettings?.CentralPreviewFingerprint != BuildingContract.InputFingerprint) {
                        throw new TitanWorldsGenerationException("Generation", "profile.preview", "The generated systems differ from the finalized preview. Refresh the preview before starting.");
                    }
                }
            }
            return BuildingContract;
        }

        // Resets per-world generation state (contract/profile/master/settings). Called at the start of EVERY generation so
        // a prior Vanilla world can never leak its selection into a later one.
        internal static void ResetPerGeneration() {
            // The published galaxy, CurrentContract, the world table and load scopes are left
            // alone, so a world that is already running keeps its contract.
            Mode = ModeVanilla; LoadedContract = null; BuildingContract = null; _buildingStars = null;
            SelectedProfile = null; _selectedMaster = null; _selectedSettings = null; _generationSettings = null;
        }

        /// <summary>
        /// Only this thread's load scope stack is dropped, because the field is thread-static.
        /// </summary>
        internal static void Clear() {
            CurrentContract = null; _publishedGalaxy = null; WorldContracts.Clear();
            _loadScope = null;
            ResetPerGeneration();
        }

        internal static P2Contract ContractFor(GalaxyData galaxy) {
            if (galaxy == null) return null;
            P2Contract contract; return WorldContracts.TryGetValue(galaxy, out contract) ? contract : null;
        }

        /// <summary>
        /// GetValue adds the contract when the galaxy is new. Registering the same contract again
        /// is accepted, while a different one throws and the original stays in place.
        /// </summary>
        internal static void RegisterWorld(GalaxyData galaxy, P2Contract contract) {
            if (galaxy == null || contract == null) return;
            if (WorldContracts.GetValue(galaxy, key => contract) != contract)
                throw new InvalidOperationException("A different contract already owns this galaxy.");
        }

        /// <summary>
        /// Publishing null also clears CurrentContract, because ContractFor returns null for a null
        /// galaxy.
        /// </summary>
        internal static void PublishWorld(GalaxyData galaxy) {
            _publishedGalaxy = galaxy;
            CurrentContract = ContractFor(galaxy);
            CentralMultiStarRuntime.PublishSimulationHosts(galaxy, CurrentContract);
        }

        internal static void UnregisterWorld(GalaxyData galaxy) {
            if (galaxy == null) return;
            WorldContracts.Remove(galaxy);
            // Scopes that remembered this galaxy forget it, so a later PopLoadScope publishes null
            // instead of a removed world.
            for (LoadScope scope = _loadScope; scope != null; scope = scope.Previous)
                if (scope.WorldBeforeLoad == galaxy) scope.WorldBeforeLoad = null;
            if (_publishedGalaxy == galaxy) PublishWorld(null);
        }
    }
}
