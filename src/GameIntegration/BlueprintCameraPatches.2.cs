/*
 * Scales the blueprint camera and blueprint picking for rocky planets larger than the vanilla
 * radius of 200. Postfixes on GameCamera keep GraticulePoser.planetRadius equal to CameraRadius
 * and scale altitude by the same ratio. Transpilers lengthen pick ranges. The UpdateRaycast ground
 * raycasts in copy and paste tools go through GroundRaycast, and the 480 object-pick literal in
 * RaycastLogic.GameTick passes through CopyObjectPickDistance. Gas giants keep the vanilla camera
 * radius, and their object picks take a separate path.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using static System.Reflection.Emit.OpCodes;

namespace TitanWorlds.GameIntegration
{
    internal static class BlueprintCameraPatches
    {
        private const float VanillaRadius = 200f;
        /// <summary>
        /// This exact Raycast overload is what ExtendPickDistance matches, so GroundRaycast's
        /// parameter list mirrors it plus a trailing BuildTool.
        /// </summary>
        private static readonly MethodInfo GroundCast =
            typeof(Physics).GetMethod(
                nameof(Physics.Raycast),
                new Type[]
                {
                    typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float),
                    typeof(int), typeof(QueryTriggerInteraction)
                });

        internal static int Install(Harmony harmony)
        {
            var self = typeof(BlueprintCameraPatches);
            var cameraControl = typeof(GameCamera);
            PatchHelpers.Postfix(harmony, cameraControl, nameof(GameCamera.Logic), self,
                nameof(RefreshRadius));
            PatchHelpers.Postfix(harmony, cameraControl, nameof(GameCamera.ResetBlueprintPoser), self,
                nameof(AfterReset));
            PatchHelpers.Postfix(harmony, cameraControl, "SyncBlueprintModeByPlanetMode", self,
                nameof(AfterGlobeSync));
            var pickDistance = PatchHelpers.Hook(self, nameof(ExtendPickDistance));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(BuildTool_BlueprintCopy), "UpdateRaycast"),
                transpiler: pickDistance);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(BuildTool_BlueprintPaste), "UpdateRaycast"),
                transpiler: pickDistance);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(RaycastLogic), "GameTick"),
                transpiler: pickDistance);
            // The count is three postfixes plus three transpilers.
            return 6;
        }

        internal static float CameraRadius(PlanetData planet)
        {
            // For example, a rocky radius of 400 gives 400. A radius of 150, a gas planet or no
            // planet gives 200.
            return planet == null || planet.type == EPlanetType.Gas || planet.realRadius <= VanillaRadius ?
                VanillaRadius : planet.realRadius;
        }

        private static void RefreshRadius(GameCamera __instance)
        {
            PlanetData planet = GameMain.localPlanet;
            // This runs after every GameCamera.Logic call. A null local planet counts as not gas,
            // so the poser returns to 200.
            if (planet?.type != EPlanetType.Gas && __instance.blueprintPoser != null)
            {
                SyncRadius(__instance.blueprintPoser, CameraRadius(planet));
            }
        }

        internal static void SyncRadius(GraticulePoser poser, float radius)
        {
            if (poser.planetRadius == radius)
            {
                return;
            }
            // Altitude keeps its ratio to the radius. Going from 200 to 400 turns an altitude of
            // 50 into 100. The current planetRadius must be non-zero.
            float correction = radius / poser.planetRadius;
            poser.altitude *= correction;
            poser.altitudeWanted *= correction;
            poser.planetRadius = radius;
        }

        private static void AfterReset(GameCamera __instance)
        {
            if (GameMain.localPlanet?.type != EPlanetType.Gas &&
                VFInput.readyToBuild && __instance.blueprintPoser != null)
            {
                SetEntryAltitude(__instance.blueprintPoser, CameraRadius(GameMain.localPlanet), false);
            }
        }

        private static void AfterGlobeSync(GameCamera __instance)
        {
            if (GameMain.localPlanet?.type != EPlanetType.Gas && __instance.blueprintPoser != null)
            {
                SetEntryAltitude(__instance.blueprintPoser, CameraRadius(GameMain.localPlanet), true);
            }
        }

        /// <summary>
        /// The altitude is scaled from the vanilla radius rather than from the poser's current
        /// radius. When entering from the globe view, the wanted altitude is clamped to the poser's
        /// limits instead of scaled.
        /// </summary>
        internal static void SetEntryAltitude(GraticulePoser poser, float radius, bool fromGlobe)
        {
            poser.planetRadius = radius;
            if (radius == VanillaRadius)
            {
                return;
            }
            float correction = radius / VanillaRadius;
            poser.altitude *= correction;
            poser.altitudeWanted = fromGlobe ?
                Mathf.Clamp(poser.altitudeWanted, poser.altitudeMin, poser.altitudeMax) :
                poser.altitudeWanted * correction;
        }

        internal static float ScalePickDistance(float nativeDistance, float radius)
        {
            // For example, 800 at a radius of 500 becomes 2000.
            return nativeDistance * (radius / VanillaRadius);
        }

        internal static float EffectiveGroundPickDistance(float currentDistance, float radius)
        {
            return Math.Max(currentDistance, ScalePickDistance(800f, radius));
        }

        internal static float EffectiveObjectPickDistance(float currentDistance, float radius)
        {
            return Math.Max(currentDistance, ScalePickDistance(480f, radius));
        }

        private static bool GroundRaycast(Ray ray, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction, BuildTool tool)
        {
            float radius = CameraRadius(tool.planet);
            // Do not shorten vanilla's close-up reach.
            return Physics.Raycast(ray, out hitInfo,
                EffectiveGroundPickDistance(maxDistance, radius),
                layerMask, queryTriggerInteraction);
        }

        private static float CopyObjectPickDistance(float currentDistance, RaycastLogic raycast)
        {
            PlayerAction_Build action = GameMain.mainPlayer?.controller?.actionBuild;
            // Only copy mode is extended. Every other mode keeps the native distance.
            if (action == null || action.blueprintMode != EBlueprintMode.Copy)
            {
                return currentDistance;
            }
            PlanetData planet = raycast.planet;
            if (planet?.type != EPlanetType.Gas)
            {
                return EffectiveObjectPickDistance(currentDistance, CameraRadius(planet));
            }
            // On gas giants the distance grows only when the target is the local planet and the
            // poser already uses that planet's real radius above 200.
            return GasCopyObjectPickDistance(
                currentDistance, planet, GameMain.localPlanet,
                GameCamera.instance?.blueprintPoser?.planetRadius ?? VanillaRadius);
        }

        internal static float GasCopyObjectPickDistance(
            float currentDistance, PlanetData target, PlanetData local, float poserRadius)
        {
            // Any mismatch returns the native distance unchanged.
            if (target != local || target == null || poserRadius != target.realRadius ||
                poserRadius <= VanillaRadius)
            {
                return currentDistance;
            }
            return EffectiveObjectPickDistance(currentDistance, poserRadius);
        }

        private static IEnumerable<CodeInstruction> ExtendPickDistance(IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            // RaycastLogic.GameTick gets the object-distance rewrite, and both UpdateRaycast
            // methods get the ground-raycast rewrite.
            bool copyObjectPass = __originalMethod.DeclaringType == typeof(RaycastLogic);
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int rewrite = -1;
            if (copyObjectPass)
            {
                for (int index = 0; index + 3 < code.Count; index++)
                {
                    // Exactly one 480 literal may appear. The instance and the call inserted after
                    // it replace that value with the adjusted distance.
                    if (PatchHelpers.IsFloat(code[index], 480f))
                    {
                        if (rewrite >= 0)
                        {
                            throw new InvalidOperationException(
                                "Multiple blueprint pick distance literals in " + __originalMethod);
                        }
                        rewrite = index;
                    }
                }
                if (rewrite < 0)
                {
                    throw new InvalidOperationException(
                        "Missing blueprint pick distance literal in " + __originalMethod);
                }
                code.Insert(rewrite + 1, new CodeInstruction(Ldarg_0));
                code.Insert(rewrite + 2, new CodeInstruction(Call,
                    PatchHelpers.DeclaredMethod(typeof(BlueprintCameraPatches), nameof(CopyObjectPickDistance))));
                return code;
            }
            // The castGround store right after the call picks out the one ground raycast among any
            // others in the method.
            var castGround = PatchHelpers.DeclaredField(__originalMethod.DeclaringType, "castGround");
            for (int index = 0; index + 1 < code.Count; index++)
            {
                if (code[index].Calls(GroundCast) && code[index + 1].StoresField(castGround))
                {
                    if (rewrite >= 0)
                    {
                        throw new InvalidOperationException(
                            "Multiple blueprint ground raycasts in " + __originalMethod);
                    }
                    rewrite = index;
                }
            }
            if (rewrite < 0)
            {
                throw new InvalidOperationException("Missing blueprint ground raycast in " + __originalMethod);
            }
            // Stack is ray, hit, maxDistance, mask, trigger mode. Insert BuildTool last.
            code[rewrite].opcode = Ldarg_0;
            code[rewrite].operand = null;
            // GroundRaycast returns bool just like Raycast, so the following castGround store is
            // left as it was.
            code.Insert(rewrite + 1, new CodeInstruction(Call,
                PatchHelpers.DeclaredMethod(typeof(BlueprintCameraPatches), nameof(GroundRaycast))));
            return code;
        }
    }
}
