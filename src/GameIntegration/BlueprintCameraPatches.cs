/*
 * Keeps the blueprint camera and blueprint pick rays in proportion to a planet whose real radius
 * exceeds 200. Three GameCamera postfixes hold the blueprint poser's planet radius at
 * CameraRadius. Logic rescales both altitudes whenever that radius changes, while the reset and
 * globe-sync hooks scale the entry altitude from the 200 baseline. A shared transpiler sends the
 * copy and paste tools' ground raycast through GroundRaycast, and the 480 literal in
 * RaycastLogic.GameTick through CopyObjectPickDistance. Both lengthen reach by radius / 200 and
 * never shorten it.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using TitanWorlds.Models;
using HarmonyLib;
using UnityEngine;

using UI = UnityEngine.UI;
using RectTransform = UnityEngine.RectTransform;
using Object = UnityEngine.Object;
using Mathf = UnityEngine.Mathf;
using Quaternion = UnityEngine.Quaternion;
using Vector2 = UnityEngine.Vector2;
using Vector3 = UnityEngine.Vector3;
using Color32 = UnityEngine.Color32;
using RaycastHit = UnityEngine.RaycastHit;


namespace TitanWorlds.GameIntegration
{
    // Honour the camera entry altitude once, then let the vanilla globe
    // setting govern the ordinary zoom. Picks still scale through the sphere.
    internal static class BlueprintCameraPatches
    {
        private const float VanillaRadius = 200f;

        /// <summary>
        /// Resolves the Physics.Raycast overload taking ray, out hit, distance, mask and trigger
        /// mode. GroundRaycast has the same parameters plus a trailing tool, so it can replace this
        /// call in place.
        /// </summary>
        private static readonly System.Reflection.MethodInfo GroundCast =
            typeof(Physics).GetMethod("Raycast", new[]
            {
                typeof(Ray), typeof(RaycastHit).MakeByRefType(), typeof(float),
                typeof(int), typeof(QueryTriggerInteraction)
            });

        /// <summary>
        /// Adds three postfixes and transpiles three methods, and returns six.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Type type = typeof(BlueprintCameraPatches);
            Type camera = typeof(GameCamera);
            PatchHelpers.Postfix(harmony, camera, "Logic", type, nameof(RefreshRadius));
            PatchHelpers.Postfix(harmony, camera, "ResetBlueprintPoser", type, nameof(AfterReset));
            PatchHelpers.Postfix(harmony, camera, "SyncBlueprintModeByPlanetMode", type, nameof(AfterGlobeSync));

            HarmonyMethod pick = PatchHelpers.Hook(type, nameof(ExtendPickDistance));
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(BuildTool_BlueprintCopy), "UpdateRaycast"),
                transpiler: pick);
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(BuildTool_BlueprintPaste), "UpdateRaycast"),
                transpiler: pick);
            // The bookmark/error loop casts before reaching the tool-specific
            // body, so the same shared literal must be corrected here too.
            harmony.Patch(
                PatchHelpers.DeclaredMethod(typeof(RaycastLogic), "GameTick"),
                transpiler: pick);
            return 6;
        }

        /// <summary>
        /// Null, gas and planets of real radius 200 or less all use 200; larger planets use their
        /// real radius.
        /// </summary>
        internal static float CameraRadius(PlanetData planet)
        {
            return planet == null || planet.type == EPlanetType.Gas
                || planet.realRadius <= VanillaRadius
                ? VanillaRadius : planet.realRadius;
        }

        /// <summary>
        /// Runs after every camera Logic call. On a gas planet it leaves the poser radius as it
        /// stands.
        /// </summary>
        private static void RefreshRadius(GameCamera __instance)
        {
            PlanetData planet = GameMain.localPlanet;
            if ((planet == null || planet.type != EPlanetType.Gas) && __instance.blueprintPoser != null)
            {
                SyncRadius(__instance.blueprintPoser, CameraRadius(planet));
            }
        }

        internal static void SyncRadius(GraticulePoser poser, float radius)
        {
            // An unchanged radius returns early.
            if (poser.planetRadius == radius)
            {
                return;
            }
            // Both altitudes scale by the radius ratio, so the camera keeps its height relative to
            // the sphere: going from 200 to 400 turns an altitude of 100 into 200.
            float ratio = radius / poser.planetRadius;
            poser.altitude *= ratio;
            poser.altitudeWanted *= ratio;
            poser.planetRadius = radius;
        }

        private static void AfterReset(GameCamera __instance)
        {
            PlanetData planet = GameMain.localPlanet;
            // The entry altitude is scaled after a reset only when VFInput.readyToBuild is set.
            if ((planet == null || planet.type != EPlanetType.Gas) && VFInput.readyToBuild
                && __instance.blueprintPoser != null)
            {
                SetEntryAltitude(__instance.blueprintPoser, CameraRadius(planet), fromGlobe: false);
            }
        }

        private static void AfterGlobeSync(GameCamera __instance)
        {
            PlanetData planet = GameMain.localPlanet;
            if ((planet == null || planet.type != EPlanetType.Gas) && __instance.blueprintPoser != null)
            {
                SetEntryAltitude(__instance.blueprintPoser, CameraRadius(planet), fromGlobe: true);
            }
        }

        // A gas planet also runs the globe algorithm after reset. Leaving its
        // scaled planet radius behind would apply the hard-surface stop to the
        // gas-globe distance when the player switches back.
        internal static void SetEntryAltitude(GraticulePoser poser, float radius, bool fromGlobe)
        {
            // The radius is assigned first, and a 200 radius returns before any altitude changes.
            // Otherwise the ratio is measured against 200, not the poser's previous radius: radius
            // 500 gives 2.5, so an altitude of 40 becomes 100.
            poser.planetRadius = radius;
            if (radius == VanillaRadius)
            {
                return;
            }

            float ratio = radius / VanillaRadius;
            poser.altitude *= ratio;
            // After a globe sync, the wanted altitude is only clamped into the poser's range.
            // After a reset, it is scaled like the current altitude.
            poser.altitudeWanted = fromGlobe
                ? Mathf.Clamp(poser.altitudeWanted, poser.altitudeMin, poser.altitudeMax)
                : poser.altitudeWanted * ratio;
        }

        internal static float ScalePickDistance(float nativeDistance, float radius)
        {
            // The distance grows linearly with radius: 800 at radius 500 becomes 2000, and at 200
            // it is unchanged.
            return nativeDistance * (radius / VanillaRadius);
        }

        // Keep vanilla reach on Proximus while using true P2 surface range.
        internal static float EffectiveGroundPickDistance(float currentDistance, float radius)
        {
            // Math.Max keeps any longer distance the caller already passed.
            return Math.Max(currentDistance, ScalePickDistance(800f, radius));
        }

        // Objects use the 480 m baseline, scaled the same way as the ground.
        internal static float EffectiveObjectPickDistance(float currentDistance, float radius)
        {
            return Math.Max(currentDistance, ScalePickDistance(480f, radius));
        }

        private static bool GroundRaycast(
            Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction, BuildTool tool)
        {
            // Receives the arguments the original Raycast had on the stack, plus the tool. It
            // substitutes the effective ground distance for the tool's planet in place of
            // maxDistance.
            return Physics.Raycast(ray, out hitInfo,
                EffectiveGroundPickDistance(maxDistance, CameraRadius(tool.planet)),
                layerMask, queryTriggerInteraction);
        }

        // Apply the 480 m object baseline to blueprint copy previews.
        private static float CopyObjectPickDistance(float currentDistance, RaycastLogic raycast)
        {
            PlayerAction_Build build = GameMain.mainPlayer?.controller?.actionBuild;
            // Outside copy mode, or with no player build action, the literal is returned
            // unchanged.
            if (build == null || build.blueprintMode != EBlueprintMode.Copy)
            {
                return currentDistance;
            }

            PlanetData planet = raycast.planet;
            if (planet == null || planet.type != EPlanetType.Gas)
            {
                // A null planet takes this branch, and CameraRadius gives it 200, which leaves 480
                // as it was.
                return EffectiveObjectPickDistance(currentDistance, CameraRadius(planet));
            }

            // On a gas body, extend the reach only while that same body's
            // enlarged globe preview is active.
            return GasCopyObjectPickDistance(currentDistance, planet,
                GameMain.localPlanet, GameCamera.instance?.blueprintPoser?.planetRadius
                    ?? VanillaRadius);
        }

        /// <summary>
        /// Extends reach only when three conditions hold: the target is the local planet, the poser
        /// radius equals its real radius, and that radius exceeds 200. A missing camera makes the
        /// caller pass 200, which fails the last test.
        /// </summary>
        internal static float GasCopyObjectPickDistance(
            float currentDistance, PlanetData target, PlanetData local, float poserRadius)
        {
            // Only the target body's own preview needs this. If the player
            // has left it, the ordinary planet search will report the change.
            return target == local && target != null && poserRadius == target.realRadius
                && poserRadius > VanillaRadius
                    ? EffectiveObjectPickDistance(currentDistance, poserRadius)
                    : currentDistance;
        }

        private static IEnumerable<CodeInstruction> ExtendPickDistance(
            IEnumerable<CodeInstruction> instructions,
            System.Reflection.MethodBase __originalMethod)
        {
            // Copy's object targeting sits in RaycastLogic, while GameTick
            // also uses the same literal for bookmarks and error targets.
            bool sharedLogic = __originalMethod.DeclaringType == typeof(RaycastLogic);
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int literal = -1;
            // For RaycastLogic, the single 480 literal is followed by ldarg.0 and
            // CopyObjectPickDistance, so the literal becomes the first argument. Finding no such
            // literal, or more than one, throws.
            if (sharedLogic)
            {
                for (int i = 0; i + 3 < code.Count; i++)
                {
                    if (PatchHelpers.IsFloat(code[i], 480f))
                    {
                        if (literal >= 0)
                        {
                            throw new InvalidOperationException(
                                "Multiple blueprint pick distance literals in " + __originalMethod);
                        }
                        literal = i;
                    }
                }
                if (literal < 0)
                {
                    throw new InvalidOperationException(
                        "Missing blueprint pick distance literal in " + __originalMethod);
                }
                code.Insert(literal + 1, new CodeInstruction(OpCodes.Ldarg_0));
                code.Insert(literal + 2, new CodeInstruction(OpCodes.Call,
                    PatchHelpers.DeclaredMethod(typeof(BlueprintCameraPatches), nameof(CopyObjectPickDistance))));
                return code;
            }

            // For the tools, the transpiler looks for the one Raycast call whose result is stored
            // straight into castGround. Zero or several matches throw.
            System.Reflection.FieldInfo castGround = PatchHelpers.DeclaredField(__originalMethod.DeclaringType, "castGround");
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (code[i].Calls(GroundCast) && code[i + 1].StoresField(castGround))
                {
                    if (literal >= 0)
                    {
                        throw new InvalidOperationException(
                            "Multiple blueprint ground raycasts in " + __originalMethod);
                    }
                    literal = i;
                }
            }
            if (literal < 0)
            {
                throw new InvalidOperationException(
                    "Missing blueprint ground raycast in " + __originalMethod);
            }
            // The call becomes ldarg.0 and the new call follows it. The original five arguments
            // stay on the stack with the tool appended, and the bool result still lands in
            // castGround.
            code[literal].opcode = OpCodes.Ldarg_0;
            code[literal].operand = null;
            code.Insert(literal + 1, new CodeInstruction(OpCodes.Call,
                PatchHelpers.DeclaredMethod(typeof(BlueprintCameraPatches), nameof(GroundRaycast))));
            return code;
        }
    }
}
