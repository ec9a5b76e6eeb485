/*
 * Keeps the virtual anchor's star free of Dyson machinery and sunlight by patching native game
 * methods. Prefixes return false to skip the native method when the relevant star is an anchor,
 * and several first show a bilingual tip through ExplainRestriction. Postfixes on the light and
 * planet simulators run on every refresh. They zero the sun directions and sunset colours on the
 * star's light, on its planets' materials and in the global shader values, and a Lighting instance
 * records the prior values so they can be put back. One static owner, _globalLighting, records
 * which Lighting last wrote the globals, so that a change of star restores them before another
 * instance takes over.
 */
#nullable enable

using System;
using System.Runtime.CompilerServices;
using UnityEngine;

using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    internal static class VirtualAnchorMechanics
    {
        /// <summary>
        /// Registers 13 patches here and adds the count from VirtualAnchorDysonUi.Install, so it
        /// returns 17. PlanetSimulator gets the same RefreshPlanetLight postfix on two methods, so
        /// materials are suppressed again both after position updates and after LateRefresh.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var type = typeof(VirtualAnchorMechanics);
            PatchHelpers.Prefix(harmony, typeof(BuildTool_Click), nameof(BuildTool_Click.CreatePrebuilds), type, nameof(AllowClickBuild));
            PatchHelpers.Prefix(harmony, typeof(BuildTool_BlueprintPaste), nameof(BuildTool_BlueprintPaste.CreatePrebuilds), type, nameof(AllowBlueprintBuild));
            PatchHelpers.Prefix(harmony, typeof(PlanetFactory), nameof(PlanetFactory.CheckDysonSphereConditionAfterConstruction), type, nameof(AllowFactoryDyson));
            PatchHelpers.Prefix(harmony, typeof(GameData), nameof(GameData.CreateDysonSphere), type, nameof(AllowCreateDyson));
            PatchHelpers.Prefix(harmony, typeof(PowerSystem), nameof(PowerSystem.RequestDysonSpherePower), type, nameof(AllowDysonPowerRequest));
            PatchHelpers.Prefix(harmony, typeof(PlayerMove_Sail), nameof(PlayerMove_Sail.ThrowSolarSailLogic_Sandbox), type, nameof(AllowSailThrow));
            PatchHelpers.Prefix(harmony, typeof(UIGame), nameof(UIGame.OpenDysonEditor), type, nameof(AllowEditor));
            PatchHelpers.Prefix(harmony, typeof(DESelection), "SetViewStar", type, nameof(AllowEditorSelection));
            PatchHelpers.Postfix(harmony, typeof(StarSimulator), "LateUpdate", type, nameof(RefreshStarLight));
            PatchHelpers.Postfix(harmony, typeof(SunLightHandler), "LateUpdate", type, nameof(RefreshGlobalLight));
            PatchHelpers.Postfix(harmony, typeof(CutsceneExecutor), nameof(CutsceneExecutor.ForceLightDirection), type, nameof(RefreshCutsceneLight));
            PatchHelpers.Postfix(harmony, typeof(PlanetSimulator), nameof(PlanetSimulator.UpdateUniversalPosition), type, nameof(RefreshPlanetLight));
            PatchHelpers.Postfix(harmony, typeof(PlanetSimulator), "LateRefresh", type, nameof(RefreshPlanetLight));
            return 13 + VirtualAnchorDysonUi.Install(harmony);
        }

        /// <summary>
        /// The whole click placement is blocked if any single preview needs a Dyson facility. Only
        /// planets whose star IsAnchor accepts are checked; all other builds run natively.
        /// </summary>
        private static bool AllowClickBuild(BuildTool_Click __instance)
        {
            if (!VirtualAnchorRuntime.IsAnchor(__instance.planet?.star))
            {
                return true;
            }
            foreach (BuildPreview preview in __instance.buildPreviews)
            {
                if (PatchHelpers.RequiresDysonFacility(preview))
                {
                    return ExplainRestriction();
                }
            }
            return true;
        }

        private static bool AllowBlueprintBuild(BuildTool_BlueprintPaste __instance)
        {
            if (!VirtualAnchorRuntime.IsAnchor(__instance.planet?.star))
            {
                return true;
            }
            // Only the first bpCursor entries of bpPool are scanned, because that is how far the
            // pool is treated as filled.
            for (int i = 0; i < __instance.bpCursor; i++)
            {
                if (PatchHelpers.RequiresDysonFacility(__instance.bpPool[i]))
                {
                    return ExplainRestriction();
                }
            }
            return true;
        }

        /// <summary>
        /// Unlike the build prefixes, this shows no tip; it only skips the native check for
        /// factories whose planet orbits an anchor.
        /// </summary>
        private static bool AllowFactoryDyson(PlanetFactory __instance)
        {
            return !VirtualAnchorRuntime.IsAnchor(__instance.planet?.star);
        }

        private static bool AllowCreateDyson(GameData __instance, int starIndex, ref DysonSphere? __result)
        {
            StarData[]? stars = __instance.galaxy?.stars;
            // Casting to uint folds the negative check into the bounds check: -1 becomes
            // 4294967295, which is never below Length. A missing star array or an out-of-range
            // index falls through to the native method.
            if (stars == null || (uint)starIndex >= (uint)stars.Length ||
                !VirtualAnchorRuntime.IsAnchor(stars[starIndex]))
            {
                return true;
            }
            // Setting __result to null and returning false means callers receive no sphere for an
            // anchor star, and none is created.
            __result = null;
            ExplainRestriction();
            return false;
        }

        private static bool AllowDysonPowerRequest(PowerSystem __instance)
        {
            return !VirtualAnchorRuntime.IsAnchor(__instance.planet?.star);
        }

        private static bool AllowSailThrow(PlayerMove_Sail __instance)
        {
            // On an anchor star the native throw logic is always skipped, but the tip appears only
            // when IsSandboxSailThrow reports a throw attempt.
            if (!VirtualAnchorRuntime.IsAnchor(GameMain.localStar))
            {
                return true;
            }
            if (PatchHelpers.IsSandboxSailThrow(__instance))
            {
                ExplainRestriction();
            }
            return false;
        }

        private static bool AllowEditor(UIGame __instance)
        {
            GameData? data = __instance.gameData;
            // Uses the local star when there is one. Otherwise it uses the star that the rewritten
            // Dyson UI would default to, found through PreferredStarIndex. With starCount 0 the
            // star is null, and the anchor check decides on that null.
            StarData? star = data?.localStar ?? (data != null && data.galaxy?.starCount > 0
                ? data.galaxy.stars[VirtualAnchorDysonUi.PreferredStarIndex(data)]
                : null);
            // ExplainRestriction always returns false. This expression therefore yields true for a
            // non-anchor star, and for an anchor it shows the tip and yields false.
            // AllowEditorSelection uses the same idiom.
            return !VirtualAnchorRuntime.IsAnchor(star) || ExplainRestriction();
        }

        private static bool AllowEditorSelection(StarData starData)
        {
            return !VirtualAnchorRuntime.IsAnchor(starData) || ExplainRestriction();
        }

        /// <summary>
        /// Always returns false, so prefixes can return its result directly as "skip the native
        /// method".
        /// </summary>
        private static bool ExplainRestriction()
        {
            PatchHelpers.ShowGameTip(
                "The virtual-anchor region has no stellar energy. Dyson facilities, ray receivers and solar sails are unavailable here. Wind and fuel power remain available.",
                "虚拟锚点区域没有恒星能源。此处不可用戴森设施、射线接收站和太阳帆，风电与火电可继续使用。");
            return false;
        }

        /// <summary>
        /// Shader property IDs, filled once by EnsureShaderIds and read by Lighting and
        /// MaterialLight.
        /// </summary>
        private static int _globalSunDirId;
        private static int _globalSunsetColor0Id;
        private static int _globalSunsetColor1Id;
        private static int _globalSunsetColor2Id;
        private static int _sunDirId;
        private static int _localSunDirectionId;
        private static int _lightColorScreenId;
        private static int _color4Id;
        private static int _sky4Id;
        private static bool _shaderIdsInitialized;
        /// <summary>
        /// The Lighting instance whose saved values currently back the global sun shader
        /// properties; null when no anchor owns them.
        /// </summary>
        private static Lighting? _globalLighting;

        /// <summary>
        /// Must run before any ID is read, because the ID fields stay 0 until it does;
        /// SuppressMaterial and SuppressGlobals both call it first.
        /// </summary>
        private static void EnsureShaderIds()
        {
            if (_shaderIdsInitialized)
            {
                return;
            }
            _globalSunDirId = Shader.PropertyToID("_Global_SunDir");
            _globalSunsetColor0Id = Shader.PropertyToID("_Global_SunsetColor0");
            _globalSunsetColor1Id = Shader.PropertyToID("_Global_SunsetColor1");
            _globalSunsetColor2Id = Shader.PropertyToID("_Global_SunsetColor2");
            _sunDirId = Shader.PropertyToID("_SunDir");
            _localSunDirectionId = Shader.PropertyToID("_LocalSunDirection");
            _lightColorScreenId = Shader.PropertyToID("_LightColorScreen");
            _color4Id = Shader.PropertyToID("_Color4");
            _sky4Id = Shader.PropertyToID("_Sky4");
            _shaderIdsInitialized = true;
        }

        private static void RefreshStarLight(StarSimulator __instance)
        {
            // A null Lighting means there is nothing to dim for this star, and the native light is
            // left untouched.
            Lighting? lighting = VirtualAnchorRuntime.LightingFor(__instance.starData);
            if (lighting == null)
            {
                return;
            }
            lighting.SuppressSun(__instance.sunLight);
            RefreshGlobalLight();
        }

        /// <summary>
        /// Runs after the cutscene forces its light direction, so the globals and the local
        /// planet's materials are zeroed again on top of it.
        /// </summary>
        private static void RefreshCutsceneLight()
        {
            RefreshGlobalLight();
            PlanetData? localPlanet = GameMain.localPlanet;
            Lighting? lighting = VirtualAnchorRuntime.LightingFor(localPlanet?.star);
            if (localPlanet != null && lighting != null)
            {
                SuppressPlanetMaterials(localPlanet, lighting);
            }
        }

        private static void RefreshGlobalLight()
        {
            // When the local star changes to another anchor or to an ordinary star, the previous
            // owner's saved globals are restored first. Without that step, a new owner with
            // nothing saved would capture the zeros as the original values.
            Lighting? lighting = VirtualAnchorRuntime.LightingFor(GameMain.localStar);
            if (_globalLighting != null && !ReferenceEquals(_globalLighting, lighting))
            {
                Lighting.ReleaseGlobalLighting();
            }
            _globalLighting = lighting;
            lighting?.SuppressGlobals();
        }

        /// <summary>
        /// Covers the planet's own materials and both atmosphere materials on the simulator.
        /// RefreshGlobalLight runs last, so the globals are rewritten after any native update in
        /// this pass.
        /// </summary>
        private static void RefreshPlanetLight(PlanetSimulator __instance)
        {
            PlanetData? planet = __instance.planetData;
            Lighting? lighting = VirtualAnchorRuntime.LightingFor(planet?.star);
            if (planet == null || lighting == null)
            {
                return;
            }
            SuppressPlanetMaterials(planet, lighting);
            lighting.SuppressMaterial(__instance.atmoMat);
            lighting.SuppressMaterial(__instance.atmoMatLate);
            RefreshGlobalLight();
        }

        private static void SuppressPlanetMaterials(PlanetData planet, Lighting lighting)
        {
            lighting.SuppressMaterial(planet.terrainMaterial);
            lighting.SuppressMaterial(planet.reformMaterial0);
            lighting.SuppressMaterial(planet.reformMaterial1);
            lighting.SuppressMaterial(planet.oceanMaterial);
            lighting.SuppressMaterial(planet.nephogramMaterial);
            lighting.SuppressMaterial(planet.atmosMaterial);
            lighting.SuppressMaterial(planet.atmosMaterialLate);
        }

        /// <summary>
        /// Holds everything that one anchor's suppression changed: the sun Light and its enabled
        /// state, the four global shader values, and the original values of each material. The
        /// Suppress calls may repeat on every refresh, and Restore puts back only those values that
        /// still show the suppressed setting.
        /// </summary>
        internal sealed class Lighting
        {
            private Light? _sunLight;
            private bool _sunLightEnabled;
            private SavedProperty _sunDirection;
            private SavedProperty _sunset0;
            private SavedProperty _sunset1;
            private SavedProperty _sunset2;

            /// <summary>
            /// Keyed weakly by Material so that entries do not keep materials alive;
            /// GetOrCreateValue builds a MaterialLight the first time a material is seen.
            /// </summary>
            private readonly ConditionalWeakTable<Material, MaterialLight> _materials = new ConditionalWeakTable<Material, MaterialLight>();

            /// <summary>
            /// Remembers one original value across repeated rounds of suppression.
            /// </summary>
            private struct SavedProperty
            {
                private bool _saved;
                private Vector4 _value;

                internal void Capture(Vector4 current, Vector4 suppressed)
                {
                    // The first capture always records. Later captures record only when the
                    // current value differs from the suppressed one, which means native code wrote
                    // a new real value since the last suppression. Example: (1,0,0,0) is saved and
                    // zeroed; the next call reads zero and keeps (1,0,0,0); if the game then
                    // writes (0,1,0,0), that becomes the saved value.
                    if (!_saved || !current.Equals(suppressed))
                    {
                        _value = current;
                    }
                    _saved = true;
                }

                internal bool TryRestore(Vector4 current, Vector4 suppressed, out Vector4 value)
                {
                    value = _value;
                    // Restores only if the property still holds the suppressed value, so a value
                    // that native code set afterwards is not overwritten. _saved is cleared either
                    // way, so the next Capture records afresh.
                    bool restore = _saved && current.Equals(suppressed);
                    _saved = false;
                    return restore;
                }
            }

            internal void SuppressSun(Light? light)
            {
                if (light == null) return;
                // A different Light means the star simulator's light changed, so the old light
                // gets its state back before the new light's enabled flag is remembered.
                if (_sunLight != light)
                {
                    RestoreSun();
                    _sunLight = light;
                    _sunLightEnabled = light.enabled;
                }
                else if (light.enabled)
                {
                    // Native star simulators may legitimately re-enable their
                    // light while the suppression remains active; preserve
                    // that current state for the eventual restore.
                    _sunLightEnabled = true;
                }
                light.enabled = false;
            }

            internal void SuppressMaterial(Material? material)
            {
                if (material == null) return;
                EnsureShaderIds();
                _materials.GetOrCreateValue(material).Suppress(material);
            }

            internal void SuppressGlobals()
            {
                EnsureShaderIds();
                // Color.black is (0,0,0,1). Colours convert implicitly to Vector4 for
                // SavedProperty, so the suppressed colour is compared as that vector.
                Color clear = Color.black;
                // Capturing must happen before the writes below; in the reverse order, the saved
                // values would be the zeros just written.
                _sunDirection.Capture(Shader.GetGlobalVector(_globalSunDirId), Vector4.zero);
                _sunset0.Capture(Shader.GetGlobalColor(_globalSunsetColor0Id), clear);
                _sunset1.Capture(Shader.GetGlobalColor(_globalSunsetColor1Id), clear);
                _sunset2.Capture(Shader.GetGlobalColor(_globalSunsetColor2Id), clear);
                Shader.SetGlobalVector(_globalSunDirId, Vector4.zero);
                Shader.SetGlobalColor(_globalSunsetColor0Id, clear);
                Shader.SetGlobalColor(_globalSunsetColor1Id, clear);
                Shader.SetGlobalColor(_globalSunsetColor2Id, clear);
            }

            private void RestoreGlobals()
            {
                if (_sunDirection.TryRestore(Shader.GetGlobalVector(_globalSunDirId), Vector4.zero, out Vector4 sunDirection))
                {
                    Shader.SetGlobalVector(_globalSunDirId, sunDirection);
                }
                RestoreGlobalColor(_globalSunsetColor0Id, ref _sunset0);
                RestoreGlobalColor(_globalSunsetColor1Id, ref _sunset1);
                RestoreGlobalColor(_globalSunsetColor2Id, ref _sunset2);
            }

            private static void RestoreGlobalColor(int id, ref SavedProperty saved)
            {
                if (saved.TryRestore(Shader.GetGlobalColor(id), Color.black, out Vector4 value))
                {
                    Shader.SetGlobalColor(id, (Color)value);
                }
            }

            private void RestoreSun()
            {
                // Puts back the remembered state only while the light is still off; if native code
                // has turned it on in the meantime, it is left as it is.
                if (_sunLight != null && !_sunLight.enabled)
                {
                    _sunLight.enabled = _sunLightEnabled;
                }
                _sunLight = null;
            }

            internal void Restore()
            {
                // Gives up the global shader values first if this instance owns them, then
                // restores the sun light, then each material that is still alive.
                if (ReferenceEquals(_globalLighting, this))
                {
                    ReleaseGlobalLighting();
                }
                RestoreSun();
                foreach (var item in _materials)
                {
                    // Unity's null comparison also skips materials that were destroyed but not yet
                    // collected.
                    if (item.Key != null)
                    {
                        item.Value.Restore(item.Key);
                    }
                }
                // Clearing drops every record, so a later suppression captures fresh originals.
                _materials.Clear();
            }

            internal static void ReleaseGlobalLighting()
            {
                // Ownership is cleared before restoring, so the static field never points at an
                // instance whose globals have already been put back.
                Lighting? owner = _globalLighting;
                _globalLighting = null;
                if (owner == null)
                {
                    return;
                }
                owner.RestoreGlobals();
            }

            /// <summary>
            /// Saved originals for one material: two direction vectors and three colours.
            /// </summary>
            private sealed class MaterialLight
            {
                private SavedProperty _sun;
                private SavedProperty _localSun;
                private SavedProperty _screen;
                private SavedProperty _atmosphere;
                private SavedProperty _sky;

                internal void Suppress(Material material)
                {
                    SuppressVector(material, _sunDirId, ref _sun);
                    SuppressVector(material, _localSunDirectionId, ref _localSun);
                    SuppressColor(material, _lightColorScreenId, ref _screen);
                    SuppressColor(material, _color4Id, ref _atmosphere);
                    SuppressColor(material, _sky4Id, ref _sky);
                }

                internal void Restore(Material material)
                {
                    RestoreVector(material, _sunDirId, ref _sun);
                    RestoreVector(material, _localSunDirectionId, ref _localSun);
                    RestoreColor(material, _lightColorScreenId, ref _screen);
                    RestoreColor(material, _color4Id, ref _atmosphere);
                    RestoreColor(material, _sky4Id, ref _sky);
                }

                private static void SuppressVector(Material material, int id, ref SavedProperty saved)
                {
                    // Materials without the property are skipped here and again on restore, so one
                    // MaterialLight serves terrain, ocean and atmosphere shaders alike.
                    if (!material.HasProperty(id)) return;
                    saved.Capture(material.GetVector(id), Vector4.zero);
                    material.SetVector(id, Vector4.zero);
                }

                private static void SuppressColor(Material material, int id, ref SavedProperty saved)
                {
                    if (!material.HasProperty(id)) return;
                    saved.Capture(material.GetColor(id), Color.black);
                    material.SetColor(id, Color.black);
                }

                private static void RestoreVector(Material material, int id, ref SavedProperty saved)
                {
                    if (material.HasProperty(id) &&
                        saved.TryRestore(material.GetVector(id), Vector4.zero, out Vector4 value))
                    {
                        material.SetVector(id, value);
                    }
                }

                private static void RestoreColor(Material material, int id, ref SavedProperty saved)
                {
                    if (material.HasProperty(id) &&
                        saved.TryRestore(material.GetColor(id), Color.black, out Vector4 value))
                    {
                        material.SetColor(id, (Color)value);
                    }
                }
            }
        }
    }
}
