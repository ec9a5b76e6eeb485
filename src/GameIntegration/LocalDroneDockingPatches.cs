/*
 * Hooks the local drone renderer's GPU upload so that on rocky planets with radius above 200,
 * drone endpoint vectors are pushed outward before upload. Install adds a transpiler that replaces
 * the renderer's single ComputeBuffer.SetData call with a call to Upload, appending the renderer's
 * transport as an extra argument. Upload finds the planet through transport, runs
 * AdjustDockSamples on the staging array in place unless the planet is a gas giant, and then
 * performs the same SetData. AdjustDockSamples touches only drones whose t lies slightly outside
 * [0, maxt].
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Raises the docking arcs of local logistics drones on planets larger than
    /// the stock radius so they meet the raised stations. Gas giants are untouched.
    /// </summary>
    internal static class LocalDroneDockingPatches
    {
        private const float VanillaRadius = 200f;

        /// <summary>
        /// Returns the number of patches installed.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            PatchHelpers.Transpiler(harmony, typeof(LogisticDroneRenderer), "Update",
                typeof(LocalDroneDockingPatches), "AdjustStagingUpload");
            return 1;
        }

        /// <summary>Routes the local drone GPU upload through <see cref="Upload"/>,
        /// passing the renderer's transport along.</summary>
        private static IEnumerable<CodeInstruction> AdjustStagingUpload(
            IEnumerable<CodeInstruction> instructions)
        {
            // The method must contain exactly one Array.Copy call and exactly one matching
            // SetData(Array,int,int,int) call. Any other shape throws, so install fails instead of
            // patching the wrong code.
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo setData = PatchHelpers.DeclaredMethod(
                typeof(ComputeBuffer), "SetData",
                typeof(System.Array), typeof(int), typeof(int), typeof(int));
            MethodInfo copy = PatchHelpers.DeclaredMethod(
                typeof(System.Array), "Copy",
                typeof(System.Array), typeof(int),
                typeof(System.Array), typeof(int), typeof(int));
            System.Type owner = typeof(LogisticDroneRenderer);
            FieldInfo buffer = PatchHelpers.DeclaredField(owner, "dronesBuffer");
            FieldInfo staging = PatchHelpers.DeclaredField(owner, "dronesArr");
            FieldInfo count = PatchHelpers.DeclaredField(owner, "droneCount");
            FieldInfo transport = PatchHelpers.DeclaredField(owner, "transport");
            int upload = -1;
            int copyCount = 0;
            for (int i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(copy))
                {
                    copyCount++;
                }
                if (!code[i].Calls(setData))
                {
                    continue;
                }
                // Requires at least eight earlier instructions. i-7 must load dronesBuffer, i-5
                // dronesArr and i-1 droneCount, with i-4 and i-3 pushing 0; a second SetData call
                // also throws.
                if (upload != -1 || i < 8 ||
                    !code[i - 7].LoadsField(buffer) ||
                    !code[i - 5].LoadsField(staging) ||
                    code[i - 4].opcode != OpCodes.Ldc_I4_0 ||
                    code[i - 3].opcode != OpCodes.Ldc_I4_0 ||
                    !code[i - 1].LoadsField(count))
                {
                    throw new System.InvalidOperationException(
                        "Unexpected local drone renderer upload in DSP 29151.");
                }
                upload = i;
            }
            if (upload < 0 || copyCount != 1)
            {
                throw new System.InvalidOperationException(
                    "Missing native station snapshot or local drone GPU upload.");
            }
            // The call becomes ldarg.0, followed by the inserted ldfld transport, so the transport
            // joins buffer, array, 0, 0 and count on the stack. The inserted call then takes all
            // six as Upload's arguments.
            code[upload].opcode = OpCodes.Ldarg_0;
            code[upload].operand = null;
            code.Insert(upload + 1,
                new CodeInstruction(OpCodes.Ldfld, transport));
            code.Insert(upload + 2,
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(
                    typeof(LocalDroneDockingPatches), "Upload")));
            return code;
        }

        private static void Upload(
            ComputeBuffer buffer,
            DroneData[] staging,
            int managedStart,
            int gpuStart,
            int count,
            PlanetTransport transport)
        {
            // A null transport, factory or planet skips the adjustment, but the upload still
            // happens.
            PlanetData planet = transport?.factory?.planet;
            if (planet != null && planet.type != EPlanetType.Gas)
            {
                AdjustDockSamples(staging, managedStart, count, planet.realRadius);
            }
            buffer.SetData(staging, managedStart, gpuStart, count);
        }

        /// <summary>Pushes the endpoints of drones outside their arc peak outward
        /// in proportion to the planet's extra radius. Pure, so it is directly testable.</summary>
        internal static void AdjustDockSamples(
            DroneData[] staging, int start, int count, float planetRadius)
        {
            // Radii of 200 or less, infinity and NaN are left unchanged; the negated comparisons
            // make NaN fail as well.
            if (!(planetRadius > VanillaRadius) || !(planetRadius < float.PositiveInfinity))
            {
                return;
            }
            float delta = planetRadius - VanillaRadius;
            for (int i = start, end = start + count; i < end; i++)
            {
                ref DroneData drone = ref staging[i];
                float maxt = drone.maxt;
                // Only drones with a finite positive maxt and a nonzero direction are adjusted.
                if (!(maxt > 0 && maxt < float.PositiveInfinity) || drone.direction == 0)
                {
                    continue;
                }
                // drop is how far t lies outside [0, maxt]. Drones inside that range, or more than
                // about 1.5 outside it, are skipped. The cap keeps x = 0.4·drop^1.5 at or below
                // about 0.735, so 1 - x stays positive.
                float drop = drone.t < 0 ? -drone.t
                    : drone.t > maxt ? drone.t - maxt : 0f;
                if (drop <= 0 || drop > 1.50001f)
                {
                    continue;
                }
                // For example, radius 400 gives delta 200; with drop 1, x = 0.4 and fillScale =
                // 0.4 * 200 / 0.6 ≈ 133.3.
                float x = 0.4f * drop * Mathf.Sqrt(drop);
                float fillScale = x * delta / (1f - x);
                float beginScale = drone.begin.magnitude;
                float endScale = drone.end.magnitude;
                if (!(beginScale > 0 && beginScale < float.PositiveInfinity) ||
                    !(endScale > 0 && endScale < float.PositiveInfinity))
                {
                    continue;
                }
                // Multiplying a vector by 1 + fillScale / |v| lengthens it by exactly fillScale
                // along its own direction, so a begin of length 200 becomes about 333.3. Zero,
                // infinite and NaN lengths were skipped above so that this never divides by them.
                drone.begin *= 1f + fillScale / beginScale;
                drone.end *= 1f + fillScale / endScale;
            }
        }
    }
}
