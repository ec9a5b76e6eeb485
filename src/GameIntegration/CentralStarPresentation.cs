/*
 * Shows a multi-star system as several stars around the host's StarSimulator while the player is
 * in that system. Each universe keeps one SceneMembers record in Scenes. The GameTick prefix
 * builds or drops that record based on the local star and advances the system's kinematics, and
 * the postfix places the companion simulators. The game-end, shut and universe-creation hooks
 * dispose the record. Transpilers in StarSimulator route position, luminosity, local-star and
 * light-direction reads through helpers that look up the record, so only the host simulator of a
 * live scene and its companions see changed values; the host's directional light is re-aimed after
 * each position update and restored on dispose.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class CentralStarPresentation
    {
        /// <summary>
        /// Keyed by universe instance, so there is at most one scene per universe. Every lookup
        /// helper returns native values when the dictionary is empty or has no entry for the
        /// universe.
        /// </summary>
        private static readonly Dictionary<UniverseSimulator, SceneMembers> Scenes = new Dictionary<UniverseSimulator, SceneMembers>();

        /// <summary>
        /// Registers the lifecycle hooks, the per-tick prefix and postfix, and three transpilers.
        /// Returns 7, matching the seven Patch calls. Each transpiler throws when the native code
        /// shape differs, so a mismatch surfaces during installation rather than as wrong
        /// rendering.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var proxy = typeof(CentralStarPresentation);
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(UniverseSimulator), "OnGameEnd"),
                postfix: PatchHelpers.Hook(proxy, "RemoveMembers"));
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(UniverseSimulator), "OnGameShut"),
                prefix: PatchHelpers.Hook(proxy, "RemoveMembers"));
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(GameMain), "CreateUniverseSimulator"),
                prefix: PatchHelpers.Hook(proxy, "RemovePreviousUniverse"));
            // Harmony passes the prefix's out __state to the postfix of the same call, so
            // DrawCompanions receives the scene UpdateMemberPositions chose for this tick, or null
            // when it hid everything.
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(UniverseSimulator), "GameTick", typeof(double)),
                prefix: PatchHelpers.Hook(proxy, "UpdateMemberPositions"),
                postfix: PatchHelpers.Hook(proxy, "DrawCompanions"));

            var companionNear = PatchHelpers.DeclaredMethod(
                typeof(StarSimulator),
                "UpdateUniversalPosition",
                typeof(Vector3),
                typeof(VectorLF3),
                typeof(Vector3),
                typeof(Quaternion));
            harmony.Patch(
                companionNear,
                postfix: PatchHelpers.Hook(proxy, "AlignCenterLight"),
                transpiler: PatchHelpers.Hook(proxy, "UseMemberAppearance"));
            // The same method gets a second transpiler, which rewrites the localStar read
            // independently of the field reads that UseMemberAppearance replaces.
            harmony.Patch(
                companionNear,
                transpiler: PatchHelpers.Hook(proxy, "UseCompanionNearAppearance"));
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(StarSimulator), "LateUpdate"),
                transpiler: PatchHelpers.Hook(proxy, "UseCenterSunDirection"));
            return 7;
        }

        internal static void DisposeAll()
        {
            foreach (var scene in Scenes.Values)
            {
                scene.Dispose();
            }

            Scenes.Clear();
        }

        /// <summary>
        /// Builds one hidden StarSimulator per companion from the universe's star prefab, then
        /// shows them and registers the scene. Slot 0 of VisualMembers is left to the existing host
        /// simulator, so a system with three visual members yields two companions at Companions[0]
        /// and Companions[1].
        /// </summary>
        private static SceneMembers CreateMembers(UniverseSimulator universe, CentralMultiStarSystem system)
        {
            var scene = new SceneMembers(system, universe.starSimulators[system.Host.index]);
            try
            {
                for (var index = 1; index < system.VisualMembers.Length; index++)
                {
                    var original = universe.starPrefab;
                    var member = UnityEngine.Object.Instantiate(original, universe.transform);
                    // Stored before any further setup, so if a later step throws, Dispose can
                    // still find and destroy this instance.
                    scene.Companions[index - 1] = member;
                    member.gameObject.SetActive(false);
                    member.universeSimulator = universe;
                    member.SetStarData(system.VisualMembers[index]);
                    if (member.neutronStar != null)
                    {
                        member.neutronStar.galaxyData = universe.galaxyData;
                    }
                    // Only the host simulator's light stays enabled; AlignCenterLight re-aims that
                    // one.
                    member.sunLight.enabled = false;
                    member.gameObject.layer = 24;
                }

                scene.ShowCompanions();
                // Added only after every companion exists. Add throws on a duplicate key, so
                // callers remove any prior scene for the universe first.
                Scenes.Add(universe, scene);
                return scene;
            }
            catch
            {
                // Dispose skips the null slots left by a partial build.
                scene.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Runs before a new universe simulator is created, so the old simulator's companions are
        /// destroyed while it is still reachable through GameMain.
        /// </summary>
        private static void RemovePreviousUniverse()
        {
            var universe = GameMain.universeSimulator;
            if (universe != null)
            {
                RemoveMembers(universe);
            }
        }

        /// <summary>
        /// __instance binds to the patched UniverseSimulator; the method is also called directly
        /// with a universe. A missing entry returns at once, so a second end or shut call does
        /// nothing.
        /// </summary>
        private static void RemoveMembers(UniverseSimulator __instance)
        {
            if (Scenes.Count == 0 ||
                !Scenes.TryGetValue(__instance, out var scene))
            {
                return;
            }

            // Removed before disposing, so the entry is gone even if Dispose throws.
            Scenes.Remove(__instance);
            scene.Dispose();
        }

        /// <summary>
        /// Decides each tick whether this universe shows companions. The scene is torn down and
        /// null is passed on if any of these holds: the local star is not in this galaxy, the
        /// starmap is open, or the local star has no multi-star record.
        /// </summary>
        private static void UpdateMemberPositions(
            UniverseSimulator __instance,
            out SceneMembers __state)
        {
            var local = GameMain.localStar;
            CentralMultiStarSystem system = null;
            var hideAndRestore =
                !ReferenceEquals(local?.galaxy, __instance.galaxyData) ||
                (UIRoot.instance?.uiGame?.starmap?.active ?? false) ||
                !CentralMultiStarRuntime.TryGet(local, out system);
            if (hideAndRestore)
            {
                RemoveMembers(__instance);
                __state = null;
                return;
            }

            // Advanced before the scene is used, so Positions[0], which the host's patched
            // position read returns, reflects the current game tick.
            system.Kinematics.Update(GameMain.gameTick);
            // A scene built for a different system is discarded and rebuilt, for example when the
            // local star changes to another multi-star system.
            if (!Scenes.TryGetValue(__instance, out var scene) ||
                !ReferenceEquals(scene.System, system))
            {
                RemoveMembers(__instance);
                scene = CreateMembers(__instance, system);
            }

            scene.RefreshNames();
            __state = scene;
        }

        /// <summary>
        /// Places each companion with the same UpdateUniversalPosition call, using the main
        /// player's positions and the main camera. TryGetHost is false for companions, so
        /// AlignCenterLight leaves them alone, while ReadVisualLocalStar treats each one as the
        /// local star.
        /// </summary>
        private static void DrawCompanions(SceneMembers __state)
        {
            if (__state == null)
            {
                return;
            }

            var player = GameMain.mainPlayer;
            var camera = GameCamera.main.transform;
            foreach (var companion in __state.Companions)
            {
                companion.UpdateUniversalPosition(
                    player.position,
                    player.uPosition,
                    camera.position,
                    camera.rotation);
            }
        }

        /// <summary>
        /// Replaces the single GameMain.localStar getter call with ReadVisualLocalStar(this). The
        /// getter takes no arguments and pushes a StarData; the replacement pushes this and calls a
        /// method that returns StarData, so the stack stays balanced.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseCompanionNearAppearance(
            IEnumerable<CodeInstruction> instructions)
        {
            var local = PatchHelpers.DeclaredGetter(typeof(GameMain), "localStar");
            var reader = PatchHelpers.DeclaredMethod(
                typeof(CentralStarPresentation),
                nameof(ReadVisualLocalStar),
                typeof(StarSimulator));
            var changed = 0;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(local))
                {
                    changed++;
                    yield return SimulatorArgument(instruction);
                    yield return new CodeInstruction(OpCodes.Call, reader);
                    continue;
                }

                yield return instruction;
            }

            // Zero or several matches means the native method differs from the expected shape, so
            // patching fails instead of guessing.
            if (changed != 1)
            {
                throw new InvalidOperationException(
                    "Expected one native local-star appearance test.");
            }
        }

        /// <summary>
        /// Turns each ldfld of StarData.uPosition or StarData.luminosity into a reader call. The
        /// ldfld becomes ldarg.0, and the reader then pops the StarData still on the stack together
        /// with this. Exactly one read of each field is required.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseMemberAppearance(
            IEnumerable<CodeInstruction> instructions)
        {
            var position = PatchHelpers.DeclaredField(typeof(StarData), "uPosition");
            var luminosity = PatchHelpers.DeclaredField(typeof(StarData), "luminosity");
            var positionReader = PatchHelpers.DeclaredMethod(
                typeof(CentralStarPresentation),
                nameof(ReadVisualPosition),
                typeof(StarData),
                typeof(StarSimulator));
            var luminosityReader = PatchHelpers.DeclaredMethod(
                typeof(CentralStarPresentation),
                nameof(ReadVisualLuminosity),
                typeof(StarData),
                typeof(StarSimulator));
            var positions = 0;
            var luminosities = 0;

            foreach (var instruction in instructions)
            {
                if (instruction.LoadsField(position))
                {
                    positions++;
                    yield return SimulatorArgument(instruction);
                    yield return new CodeInstruction(OpCodes.Call, positionReader);
                }
                else if (instruction.LoadsField(luminosity))
                {
                    luminosities++;
                    yield return SimulatorArgument(instruction);
                    yield return new CodeInstruction(OpCodes.Call, luminosityReader);
                }
                else
                {
                    yield return instruction;
                }
            }

            if (positions != 1 || luminosities != 1)
            {
                throw new InvalidOperationException("Unexpected native star appearance reads.");
            }
        }

        /// <summary>
        /// Only the first Transform.forward getter is replaced. The second passes through but is
        /// still counted, and any total other than two fails. The getter pops a Transform and
        /// pushes a Vector3, which ReadCenterDirection matches after the inserted this.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseCenterSunDirection(
            IEnumerable<CodeInstruction> instructions)
        {
            var forward = PatchHelpers.DeclaredGetter(typeof(Transform), "forward");
            var centerReader = PatchHelpers.DeclaredMethod(
                typeof(CentralStarPresentation),
                nameof(ReadCenterDirection),
                typeof(Transform),
                typeof(StarSimulator));
            var count = 0;

            foreach (var instruction in instructions)
            {
                // ++count runs only for forward calls because && short-circuits, so other
                // instructions never advance the count.
                if (instruction.Calls(forward) && ++count == 1)
                {
                    yield return SimulatorArgument(instruction);
                    yield return new CodeInstruction(OpCodes.Call, centerReader);
                    continue;
                }

                yield return instruction;
            }

            if (count != 2)
            {
                throw new InvalidOperationException(
                    "Unexpected natural and studio sunlight reads.");
            }
        }

        /// <summary>
        /// Rewrites the matched instruction in place to ldarg.0, the patched instance method's
        /// StarSimulator, so its labels and exception blocks stay attached. The caller then appends
        /// the reader call.
        /// </summary>
        private static CodeInstruction SimulatorArgument(CodeInstruction instruction)
        {
            instruction.opcode = OpCodes.Ldarg_0;
            instruction.operand = null;
            return instruction;
        }

        /// <summary>
        /// True only for the Primary simulator of its universe's registered scene. Companions and
        /// simulators of other universes fall through to native values.
        /// </summary>
        private static bool TryGetHost(StarSimulator simulator, out SceneMembers scene)
        {
            scene = null;
            return Scenes.Count > 0 &&
                   simulator.universeSimulator != null &&
                   Scenes.TryGetValue(simulator.universeSimulator, out scene) &&
                   ReferenceEquals(scene.Primary, simulator);
        }

        /// <summary>
        /// The host simulator is drawn at the kinematic position of visual member 0 instead of the
        /// star's stored uPosition.
        /// </summary>
        private static VectorLF3 ReadVisualPosition(StarData star, StarSimulator simulator)
        {
            return TryGetHost(simulator, out var scene)
                ? scene.System.Kinematics.Positions[0]
                : star.uPosition;
        }

        /// <summary>
        /// The host star on the host simulator gets VisualLuminosity(true). Any other star with a
        /// multi-star record gets VisualLuminosity(false). Every other star keeps its native
        /// luminosity.
        /// </summary>
        private static float ReadVisualLuminosity(StarData star, StarSimulator simulator)
        {
            if (TryGetHost(simulator, out var scene) &&
                ReferenceEquals(scene.System.Host, star))
            {
                return scene.System.VisualLuminosity(true);
            }

            return CentralMultiStarRuntime.TryGet(star, out var system)
                ? system.VisualLuminosity(false)
                : star.luminosity;
        }

        /// <summary>
        /// A companion reports its own StarData as the local star, so the native local-star
        /// comparison treats each companion like the star being visited. Every other simulator, the
        /// host included, sees GameMain.localStar.
        /// </summary>
        private static StarData ReadVisualLocalStar(StarSimulator simulator)
        {
            if (Scenes.Count > 0 &&
                simulator.universeSimulator != null &&
                Scenes.TryGetValue(simulator.universeSimulator, out var scene))
            {
                foreach (var member in scene.Companions)
                {
                    if (ReferenceEquals(member, simulator))
                    {
                        return simulator.starData;
                    }
                }
            }

            return GameMain.localStar;
        }

        /// <summary>
        /// Returns the native forward until AlignCenterLight has stored a nonzero direction, and
        /// again after RestoreLight clears it.
        /// </summary>
        private static Vector3 ReadCenterDirection(Transform nativeTransform, StarSimulator simulator)
        {
            return TryGetHost(simulator, out var scene) &&
                   scene.CenterDirection.sqrMagnitude > 0f
                ? scene.CenterDirection
                : nativeTransform.forward;
        }

        /// <summary>
        /// Postfix on the host's position update. It aims the host's directional light at the host
        /// star as seen from the player, or from the local planet when there is one.
        /// </summary>
        private static void AlignCenterLight(
            StarSimulator __instance,
            VectorLF3 playerUPos,
            Vector3 cameraPos)
        {
            if (!TryGetHost(__instance, out var scene))
            {
                return;
            }

            var planet = GameMain.localPlanet;
            // Off a planet, the vector runs from the player's universe position to the host. On a
            // planet, it runs from the planet to the host and is rotated into the planet's local
            // frame by the inverse of the planet's runtime rotation.
            var local = scene.System.Host.uPosition - playerUPos;
            if (planet != null)
            {
                local = Maths.QInvRotateLF(
                    planet.runtimeRotation,
                    scene.System.Host.uPosition - planet.uPosition);
            }

            // On a planet, the game's own local sun direction sets the light's aim, while local
            // still decides where the light sits.
            var direction = planet != null
                ? planet.runtimeLocalSunDirection.normalized
                : ((Vector3)local).normalized;
            scene.CenterDirection = direction;
            // A zero direction is still stored, so ReadCenterDirection falls back to the native
            // forward and the light stays where it was.
            if (direction.sqrMagnitude <= 0f)
            {
                return;
            }

            // Maps the host's local offset to a position in the universe's visual space relative
            // to the camera; the second output is discarded.
            UniverseSimulator.VirtualMapping(
                local.x,
                local.y,
                local.z,
                cameraPos,
                out var virtualPosition,
                out _,
                10000.0);
            var universe = __instance.universeSimulator.transform;
            var light = scene.LightTransform;
            // Placed one unit back from the mapped point along direction and facing along
            // -direction, then converted from universe-local to world space.
            light.position = universe.TransformPoint(virtualPosition - direction);
            light.forward = universe.TransformDirection(-direction);
        }

        /// <summary>
        /// Owns one universe's companions and the native state changed on the host, so Dispose can
        /// restore the host and destroy everything that was created.
        /// </summary>
        private sealed class SceneMembers
        {
            internal readonly CentralMultiStarSystem System;
            internal readonly StarSimulator Primary;
            internal readonly StarSimulator[] Companions;
            internal readonly Transform LightTransform;
            private readonly Material[] _blackDiskMaterials;
            private readonly Vector3 _lightLocalPosition;
            private readonly Quaternion _lightLocalRotation;
            private string _hostName;
            /// <summary>
            /// Zero means no usable direction, in which case ReadCenterDirection uses the native
            /// forward.
            /// </summary>
            internal Vector3 CenterDirection;

            internal SceneMembers(CentralMultiStarSystem system, StarSimulator primary)
            {
                System = system;
                Primary = primary;
                Companions = new StarSimulator[system.VisualMembers.Length - 1];
                _blackDiskMaterials = new Material[Companions.Length];
                // The light must be a direct child of the host, so its local position and rotation
                // can be captured here and restored by RestoreLight after AlignCenterLight moves
                // it.
                LightTransform = primary.sunLight.transform;
                if (LightTransform.parent != primary.transform)
                {
                    throw new InvalidOperationException(
                        "Expected the native Star Proto directional light child.");
                }

                _lightLocalPosition = LightTransform.localPosition;
                _lightLocalRotation = LightTransform.localRotation;
                // When visual member 0 is not the host star, the host's neutron star component is
                // given member 0's data; Dispose points it back at Host.
                if (primary.neutronStar != null &&
                    !ReferenceEquals(system.VisualMembers[0], system.Host))
                {
                    primary.neutronStar.starData = system.VisualMembers[0];
                }
            }

            /// <summary>
            /// Renames only when the host's display name has changed since the last call. A host
            /// named Alpha with two companions yields Alpha A, Alpha B and Alpha C, because index 0
            /// maps to 'B'.
            /// </summary>
            internal void RefreshNames()
            {
                var host = System.Host.displayName;
                if (_hostName == host)
                {
                    return;
                }

                _hostName = host;
                Primary.gameObject.name = host + " A";
                for (var index = 0; index < Companions.Length; index++)
                {
                    Companions[index].gameObject.name =
                        host + " " + (char)('B' + index);
                }
            }

            /// <summary>
            /// Activates all companions together after they were built inactive. It also records
            /// each black hole's shared material so Dispose can destroy that material along with
            /// the companion.
            /// </summary>
            internal void ShowCompanions()
            {
                for (var index = 0; index < Companions.Length; index++)
                {
                    var companion = Companions[index];
                    companion.gameObject.SetActive(true);
                    if (companion.blackHole != null &&
                        companion.blackHole.blackRenderer != null)
                    {
                        _blackDiskMaterials[index] =
                            companion.blackHole.blackRenderer.sharedMaterial;
                    }
                }
            }

            /// <summary>
            /// Clears CenterDirection first, so later light reads fall back even if the light is
            /// gone. The Unity null test also returns here for a destroyed transform.
            /// </summary>
            private void RestoreLight()
            {
                CenterDirection = default;
                if (LightTransform == null)
                {
                    return;
                }

                LightTransform.localPosition = _lightLocalPosition;
                LightTransform.localRotation = _lightLocalRotation;
            }

            /// <summary>
            /// Undoes what the constructor and CreateMembers changed: the light, name and
            /// neutron-star data on the host, then each companion that was built.
            /// </summary>
            internal void Dispose()
            {
                RestoreLight();
                // Unity's null test is also true for a destroyed object, so a destroyed host is
                // skipped.
                if (Primary != null)
                {
                    Primary.gameObject.name = System.Host.displayName;
                    if (Primary.neutronStar != null)
                    {
                        Primary.neutronStar.starData = System.Host;
                    }
                }

                for (var index = 0; index < Companions.Length; index++)
                {
                    var companion = Companions[index];
                    if (companion == null)
                    {
                        continue;
                    }

                    // Deactivated first because Unity's Destroy takes effect later in the frame;
                    // this hides the companion immediately.
                    companion.gameObject.SetActive(false);
                    if (_blackDiskMaterials[index] != null)
                    {
                        UnityEngine.Object.Destroy(_blackDiskMaterials[index]);
                    }
                    UnityEngine.Object.Destroy(companion.gameObject);
                }
            }
        }
    }
}
