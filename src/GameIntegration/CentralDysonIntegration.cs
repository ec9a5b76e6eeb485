/*
 * Hooks the native Dyson sphere code so that a host star registered as a central multi-star system
 * uses its contract's values. Install patches the star's luminosity getter and the sphere's
 * initialization. After initialization, ApplySystem sets the orbit limits from OrbitLimits, the
 * gravity and the per-component energy. Install also patches the Dyson editor's late update so the
 * companion stars are drawn beside the native star. Editor overlays live in EditorViews, one per
 * editor instance; UpdateEditor builds them lazily, and ClearEditor tears one down whenever the
 * viewed star changes or the editor closes or is destroyed. DisposeAll tears them all down at
 * once.
 */
using System;
using System.Collections.Generic;
using GameModel = global::GameData;
using GenerationData = global::GalaxyData;
using HarmonyLib;
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Validation;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class CentralDysonIntegration
    {
        /// <summary>
        /// Gap kept between the highest allowed Dyson orbit and the sphere's avoid-orbit radius, in
        /// the sphere's radius units.
        /// </summary>
        internal const int PlanetOrbitClearance = 2200;
        /// <summary>
        /// Minimum width of the allowed orbit interval, and the least distance of the native
        /// default orbit above its lower bound.
        /// </summary>
        internal const int InitialSwarmClearance = 500;
        private const float EditorScale = 0.00025f;

        /// <summary>
        /// Applies six patches: three postfixes, plus the shared cleanup prefix on three editor
        /// methods. Returns that count.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Type type = typeof(CentralDysonIntegration);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(StarData), "get_dysonLumino"), postfix: PatchHelpers.Hook(type, nameof(FinishLuminosity)));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(DysonSphere), nameof(DysonSphere.Init), typeof(GameModel), typeof(StarData)), postfix: PatchHelpers.Hook(type, nameof(FinishInitialization)));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIDysonEditor), "_OnLateUpdate"), postfix: PatchHelpers.Hook(type, nameof(UpdateEditor)));
            HarmonyMethod cleanup = PatchHelpers.Hook(type, nameof(ClearEditor));
            // The overlay is removed before a star change, close or destroy runs, so old
            // companions never linger over a new view.
            foreach (string method in new[] { "OnViewStarChange", "_OnClose", "_OnDestroy" })
            {
                harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIDysonEditor), method), prefix: cleanup);
            }
            return 6;
        }

        /// <summary>
        /// Disposes every editor overlay, which restores each native primary's position, and then
        /// empties the map.
        /// </summary>
        internal static void DisposeAll()
        {
            foreach (EditorStars editor in EditorViews.Values) editor.Dispose();
            EditorViews.Clear();
        }

        /// <summary>
        /// Postfix on the luminosity getter. For a registered host, the native value is discarded
        /// and the contract's DysonLumino is returned; every other star keeps the native result.
        /// </summary>
        private static void FinishLuminosity(StarData __instance, ref float __result)
        {
            if (CentralMultiStarRuntime.TryGet(__instance, out CentralMultiStarSystem system)) __result = (float)system.Contract.DysonLumino;
        }

        /// <summary>
        /// Runs after native initialization, so defOrbitRadius and avoidOrbitRadius already hold
        /// native values when ApplySystem reads them. The unit energies come from the free-mode
        /// config.
        /// </summary>
        private static void FinishInitialization(DysonSphere __instance)
        {
            if (!CentralMultiStarRuntime.TryGet(__instance.starData, out CentralMultiStarSystem system)) return;
            ModeConfig config = Configs.freeMode;
            ApplySystem(__instance, system.Contract,
                config.solarSailEnergyPerTick, config.dysonNodeEnergyPerTick,
                config.dysonFrameEnergyPerTick, config.dysonShellEnergyPerTick);
        }

        /// <summary>
        /// Overwrites the sphere's orbit range, default orbit, gravity and per-component energy.
        /// The contract's Dyson luminosity is converted to a milli value once, and all four unit
        /// energies are scaled by that same value, so they stay in proportion to one another.
        /// </summary>
        internal static void ApplySystem(DysonSphere sphere, CentralMultiStarContract contract,
            long sailUnit, long nodeUnit, long frameUnit, long shellUnit)
        {
            (float minimum, float maximum, float native) = OrbitLimits(contract.MinimumDysonAu, contract.MaximumDysonAu, sphere.defOrbitRadius, sphere.avoidOrbitRadius);
            sphere.minOrbitRadius = minimum;
            sphere.maxOrbitRadius = maximum;
            sphere.defOrbitRadius = native;
            // Gravity follows the contract's total mass of all members, not the host's native
            // mass.
            sphere.gravity = (float)(8.664673273933044e+07 * contract.TotalMass) * 4f;
            int luminosityMilli = CentralDysonEnergy.ToLuminosityMilli((float)contract.DysonLumino);
            sphere.energyGenPerSail = CentralDysonEnergy.ScaleUnit(sailUnit, luminosityMilli);
            sphere.energyGenPerNode = CentralDysonEnergy.ScaleUnit(nodeUnit, luminosityMilli);
            sphere.energyGenPerFrame = CentralDysonEnergy.ScaleUnit(frameUnit, luminosityMilli);
            sphere.energyGenPerShell = CentralDysonEnergy.ScaleUnit(shellUnit, luminosityMilli);
        }

        /// <summary>
        /// Converts the AU bounds to sphere units at 40000 per AU, rounding inward. It throws when
        /// the lower bound is below 4000, when the upper bound is not at least the planet clearance
        /// below the avoid orbit (within 0.05), or when the interval is narrower than the swarm
        /// clearance. The negated comparisons also reject NaN. The native orbit always ends up
        /// between minimum + 500 and maximum. Example: 0.2 and 1.0 AU give 8000 and 40000, which
        /// needs avoidOrbit of about 42200 or more; a native default of 6000 is then raised to
        /// 8500, and one of 50000 is capped at 40000.
        /// </summary>
        internal static (float Minimum, float Maximum, float Native) OrbitLimits(double minimumAu, double maximumAu,
            float nativeDefault, float avoidOrbit)
        {
            double minimum = Math.Ceiling(minimumAu * 40000d);
            double maximum = Math.Floor(maximumAu * 40000d);
            if (!(minimum >= 4000d)
                || !(maximum <= avoidOrbit - PlanetOrbitClearance + .05)
                || !(maximum - minimum >= InitialSwarmClearance))
                throw new TitanWorldsGenerationException("Central multi-star", "dyson.radius",
                    "The frozen Dyson interval has no safe native starting layer and swarm orbit.");
            return ((float)minimum, (float)maximum,
                (float)Math.Max(minimum + InitialSwarmClearance, Math.Min(maximum, nativeDefault)));
        }

        /// <summary>
        /// Keyed by the editor instance. An entry stays even when its overlay failed to build, so
        /// UpdateEditor does not retry every frame until the viewed system changes.
        /// </summary>
        private static readonly Dictionary<UIDysonEditor, EditorStars> EditorViews = new Dictionary<UIDysonEditor, EditorStars>();

        /// <summary>
        /// Overlay for one editor. Slot 0 is the editor's own star renderer, which is moved but
        /// never destroyed; slots 1 and up are created objects with their own instance materials.
        /// </summary>
        private sealed class EditorStars : IDisposable
        {
            /// <summary>
            /// Instance materials owned by this overlay and destroyed in Dispose; slot 0 always
            /// stays null.
            /// </summary>
            private readonly Material[] _materials;

            internal CentralMultiStarSystem System { get; }
            internal Transform[] Transforms { get; }
            /// <summary>
            /// Filled by WritePositions once per tick; its length equals the length of Transforms.
            /// </summary>
            internal MasterVector[] Offsets { get; }
            /// <summary>
            /// Native local position of the primary renderer. It is the origin for all offsets and
            /// is restored on Dispose.
            /// </summary>
            internal Vector3 Center { get; }
            /// <summary>
            /// True only after every member object was built; UpdateEditor does nothing while it is
            /// false.
            /// </summary>
            internal bool Available { get; private set; }
            internal bool HasTick { get; set; }
            internal long LastTick { get; set; }

            internal EditorStars(UIDysonEditor editor, CentralMultiStarSystem system)
            {
                System = system;
                StarData[] stars = system.VisualMembers;
                Transforms = new Transform[stars.Length];
                Offsets = new MasterVector[stars.Length];
                _materials = new Material[stars.Length];
                Renderer primary = editor.starRenderer;
                Mesh mesh = primary == null ? null : primary.GetComponent<MeshFilter>()?.sharedMesh;
                // Without a mesh or the star materials nothing is built and Available stays false.
                // Transforms[0] also stays null, so Dispose leaves the native star untouched.
                if (mesh == null || editor.starMats == null) return;

                Transforms[0] = primary.transform;
                Center = primary.transform.localPosition;
                try
                {
                    for (int i = 1; i < stars.Length; i++)
                    {
                        Material material = editor.starMats.GetInstMaterial(stars[i]);
                        if (material == null) throw new InvalidOperationException("The native editor star material is unavailable.");
                        _materials[i] = material;
                        // Giant members get their noise tiling tripled and their chaos tiling
                        // divided by three, on their own instance material only.
                        if (stars[i].type == EStarType.GiantStar)
                        {
                            material.SetFloat("_NoiseTile", material.GetFloat("_NoiseTile") * 3);
                            material.SetFloat("_ChaosTile", material.GetFloat("_ChaosTile") / 3);
                        }

                        // Index 1 is named with B and index 2 with C.
                        GameObject gameObject = new GameObject("Titan Worlds Dyson member " + (char)('A' + i),
                            typeof(MeshFilter), typeof(MeshRenderer));
                        Transforms[i] = gameObject.transform;
                        gameObject.layer = primary.gameObject.layer;
                        // Shares the primary's parent, layer and rotation so the companions render
                        // in the same space; the scale follows each member's view radius.
                        gameObject.transform.SetParent(primary.transform.parent, false);
                        gameObject.transform.localRotation = primary.transform.localRotation;
                        gameObject.transform.localScale = stars[i].viewRadius * 0.0005f * Vector3.one;
                        gameObject.GetComponent<MeshFilter>().sharedMesh = mesh;
                        gameObject.GetComponent<MeshRenderer>().sharedMaterial = material;
                    }
                    Available = true;
                }
                catch (Exception exception)
                {
                    // Any failure rolls back the partly built objects and leaves Available false,
                    // so the editor keeps showing only the native star.
                    Dispose();
                    Plugin.TitanWorldsPlugin.SafeLogWarning("Central stellar display in the Dyson editor is unavailable: " + exception.Message);
                }
            }

            public void Dispose()
            {
                // UpdateEditor moved the primary, so its native position is put back before the
                // overlay goes.
                if (Transforms[0] != null) Transforms[0].localPosition = Center;
                for (int i = 1; i < Transforms.Length; i++)
                {
                    if (Transforms[i] != null)
                    {
                        // Deactivated first because Destroy only takes effect at the end of the
                        // frame.
                        Transforms[i].gameObject.SetActive(false);
                        UnityEngine.Object.Destroy(Transforms[i].gameObject);
                    }
                    if (_materials[i] != null) UnityEngine.Object.Destroy(_materials[i]);
                    Transforms[i] = null;
                    _materials[i] = null;
                }
                Available = false;
            }
        }

        /// <summary>
        /// Late-update postfix. It clears the overlay when the viewed star is not a registered
        /// host, and rebuilds it when the editor now shows another system. Otherwise it repositions
        /// every member, the native primary included, once per game tick.
        /// </summary>
        private static void UpdateEditor(UIDysonEditor __instance)
        {
            if (!CentralMultiStarRuntime.TryGet(__instance.selection?.viewStar, out CentralMultiStarSystem system))
            {
                ClearEditor(__instance);
                return;
            }
            if (!EditorViews.TryGetValue(__instance, out EditorStars editor) || editor.System != system)
            {
                ClearEditor(__instance);
                editor = new EditorStars(__instance, system);
                EditorViews.Add(__instance, editor);
            }
            if (!editor.Available) return;
            long tick = GameMain.gameTick;
            // Further late updates in the same tick keep the positions already written.
            if (editor.HasTick && editor.LastTick == tick) return;
            editor.LastTick = tick;
            editor.HasTick = true;
            system.Contract.WritePositions(tick, editor.Offsets);
            for (int i = 0; i < editor.Offsets.Length; i++)
            {
                // Each offset is scaled by a fixed factor and added to the primary's native
                // position, so member 0 also moves whenever its own offset is not zero.
                MasterVector offset = editor.Offsets[i] * 10.000000474974513;
                editor.Transforms[i].localPosition = editor.Center +
                    new Vector3((float)offset.X, (float)offset.Y, (float)offset.Z);
            }
        }

        /// <summary>
        /// No-op for an editor without an overlay. The entry is removed from the map before Dispose
        /// runs.
        /// </summary>
        private static void ClearEditor(UIDysonEditor __instance)
        {
            if (!EditorViews.TryGetValue(__instance, out EditorStars editor)) return;
            EditorViews.Remove(__instance);
            editor.Dispose();
        }
    }
}
