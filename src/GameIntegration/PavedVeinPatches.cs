/*
 * Lifts whole-planet veins on scaled rocky planets from the game's realRadius + 0.07 height to a
 * higher exposed radius, and keeps their hash addresses, colliders and miner marker models in
 * step. Install transpiles PlanetFactory.PlanetReformAll so that ExposedRadius replaces the inline
 * height and its GPU buffer upload goes through SyncVeins. It also postfixes Import so that a
 * loaded save with a particular modData marker gets its vein positions lifted. Both paths depend
 * on IsScaledRocky, which requires a scale above 1, a non-gas type and a non-null
 * P2Runtime.CurrentContract.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Whole-planet veins belong on a procedural surface, not the bedrock shell.
    /// PlanetReformAll also rebuilds visible and collider state for every vein.
    /// </summary>
    static class PavedVeinPatches
    {
        internal static void Install(Harmony harmony)
        {
            PatchHelpers.Transpiler(harmony, typeof(PlanetFactory), "PlanetReformAll",
                typeof(PavedVeinPatches), nameof(AlignWholePlanetVeins));
            PatchHelpers.Postfix(harmony, typeof(PlanetFactory), "Import",
                typeof(PavedVeinPatches), nameof(RestoreLegacyWholePlanetVeins));
        }

        /// <summary>
        /// Example: radius 200 and scale 2 give (200 + 0.2) * 2 - 0.13 = 400.27; planets that are
        /// not scaled rocky keep the game's own realRadius + 0.07.
        /// </summary>
        static float ExposedRadius(PlanetData planet)
        {
            return IsScaledRocky(planet) ? (planet.radius + 0.2f) * planet.scale - 0.13f : planet.realRadius + 0.07f;
        }

        static bool IsScaledRocky(PlanetData planet)
        {
            return planet.scale > 1f && planet.type != EPlanetType.Gas && P2Runtime.CurrentContract != null;
        }

        static IEnumerable<CodeInstruction> AlignWholePlanetVeins(IEnumerable<CodeInstruction> instructions)
        {
            // The transpiler matches the sequence of a realRadius getter call, ldc.r4 0.07 and
            // add. ExposedRadius consumes the same PlanetData reference the getter took, so the
            // stack stays balanced.
            var code = new List<CodeInstruction>(instructions);
            var realRadius = PatchHelpers.DeclaredGetter(typeof(PlanetData), nameof(PlanetData.realRadius));
            var syncGpu = PatchHelpers.DeclaredMethod(typeof(GPUInstancingManager), nameof(GPUInstancingManager.SyncAllGPUBuffer));
            int radiusEdits = 0, syncEdits = 0;

            for (int i = 0; i < code.Count; i++)
            {
                if (i + 2 < code.Count && code[i].Calls(realRadius) &&
                    PatchHelpers.IsFloat(code[i + 1], 0.07f) && code[i + 2].opcode == OpCodes.Add)
                {
                    // The opcode is forced to call because the getter may have been emitted as
                    // callvirt, and the replacement is static.
                    code[i].opcode = OpCodes.Call;
                    code[i].operand = PatchHelpers.DeclaredMethod(typeof(PavedVeinPatches), nameof(ExposedRadius));
                    // The constant and the add become nops in place instead of being removed, so
                    // list indices and any labels on them are kept.
                    code[i + 1].opcode = code[i + 2].opcode = OpCodes.Nop;
                    code[i + 1].operand = code[i + 2].operand = null;
                    radiusEdits++;
                }
                else if (code[i].Calls(syncGpu))
                {
                    // The original call consumed the GPUInstancingManager on the stack. Ldarg.0
                    // now pushes the factory (the instance running PlanetReformAll), and the
                    // inserted call to SyncVeins takes both; ++i steps past the inserted call so
                    // the loop does not rescan it.
                    code[i].opcode = OpCodes.Ldarg_0;
                    code[i].operand = null;
                    code.Insert(++i, new CodeInstruction(OpCodes.Call,
                        PatchHelpers.DeclaredMethod(typeof(PavedVeinPatches), nameof(SyncVeins))));
                    syncEdits++;
                }
            }

            // Exactly one edit of each kind is required, so a change in the game method's shape
            // aborts patching instead of leaving a partial edit.
            if (radiusEdits != 1 || syncEdits != 1)
                throw new InvalidOperationException("Expected one exposed vein height and one GPU upload in PlanetReformAll.");
            return code;
        }

        /// <summary>
        /// The game's own SyncAllGPUBuffer call always runs last, so a planet that is not scaled
        /// rocky gets only the original upload.
        /// </summary>
        static void SyncVeins(GPUInstancingManager gpu, PlanetFactory factory)
        {
            if (IsScaledRocky(factory.planet))
            {
                // Slot 0 is skipped, and a slot whose stored id differs from its index is treated
                // as free.
                for (int id = 1; id < factory.veinCursor; id++)
                {
                    ref VeinData vein = ref factory.veinPool[id];
                    if (vein.id != id) continue;
                    // The hash address is recomputed from the vein's current position.
                    vein.hashAddress = factory.hashSystemStatic.UpdateObjectHashAddress(
                        vein.hashAddress, id, vein.pos, EObjectType.Vein);
                    VeinProto proto = LDB.veins.Select((int)vein.type);
                    if (proto == null) continue;

                    AlignColliders(factory.planet.physics, ref vein, proto.prefabDesc.colliders);
                    // Markers are stacked along the outward normal at 0.1, 0.4, 0.6, 0.8 and 1.0
                    // above the vein, and a model id of 0 means that marker is absent.
                    if (vein.minerCount == 0) continue;
                    Vector3 outward = vein.pos.normalized;
                    if (vein.minerBaseModelId > 0) gpu.AlterModel(proto.MinerBaseModelIndex, vein.minerBaseModelId, vein.minerId0, vein.pos + outward * 0.1f, false);
                    if (vein.minerCircleModelId0 > 0) gpu.AlterModel(proto.MinerCircleModelIndex, vein.minerCircleModelId0, vein.minerId0, vein.pos + outward * 0.4f, false);
                    if (vein.minerCircleModelId1 > 0) gpu.AlterModel(proto.MinerCircleModelIndex, vein.minerCircleModelId1, vein.minerId1, vein.pos + outward * 0.6f, false);
                    if (vein.minerCircleModelId2 > 0) gpu.AlterModel(proto.MinerCircleModelIndex, vein.minerCircleModelId2, vein.minerId2, vein.pos + outward * 0.8f, false);
                    if (vein.minerCircleModelId3 > 0) gpu.AlterModel(proto.MinerCircleModelIndex, vein.minerCircleModelId3, vein.minerId3, vein.pos + outward, false);
                }
            }
            gpu.SyncAllGPUBuffer();
        }

        /// <summary>
        /// Walks the collider chain from vein.colliderId through link, pairing the head with the
        /// last prefab and moving each collider to the vein position plus the prefab offset rotated
        /// onto the surface normal.
        /// </summary>
        static void AlignColliders(PlanetPhysics physics, ref VeinData vein, ColliderData[] prefabs)
        {
            if (prefabs == null || vein.colliderId <= 0) return;
            Quaternion normalRotation = Quaternion.FromToRotation(Vector3.up, vein.pos.normalized);
            for (int i = prefabs.Length - 1, colliderId = vein.colliderId; i >= 0 && colliderId > 0; i--)
            {
                ref ColliderData collider = ref physics.GetColliderDataRef(colliderId);
                Vector3 target = vein.pos + normalRotation * prefabs[i].pos;
                // The high bits of a collider id (the id shifted right by 20) are compared with
                // the physics block of the target. If they differ, the collider is not moved: the
                // whole chain is removed and rebuilt from the prefabs, and the new head id is
                // stored on the vein.
                if (PlanetPhysics.HashPhysBlock(target) != (colliderId >> 20))
                {
                    physics.RemoveLinkedColliderData(vein.colliderId); vein.colliderId = 0;
                    foreach (ColliderData prefab in prefabs)
                        vein.colliderId = physics.AddColliderData(prefab.BindToObject(vein.id, vein.colliderId, EObjectType.Vein, vein.pos, normalRotation));
                    return;
                }
                collider.pos = target; colliderId = collider.link;
            }
        }

        /// <summary>
        /// Runs after Import and does nothing unless modData is non-empty and every byte in it is
        /// 0x33.
        /// </summary>
        static void RestoreLegacyWholePlanetVeins(PlanetFactory __instance)
        {
            PlanetData planet = __instance.planet;
            if (!IsScaledRocky(planet) || planet.modData == null || planet.modData.Length == 0) return;
            foreach (byte value in planet.modData)
                if (value != 0x33) return;
            float legacy = planet.realRadius + 0.07f, exposed = ExposedRadius(planet);
            for (int id = 1; id < __instance.veinCursor; id++)
            {
                ref VeinData vein = ref __instance.veinPool[id];
                // Only veins at the old height move. With realRadius 400 the old height is 400.07,
                // and a vein at magnitude 400.0705 lies within the 0.001 tolerance. A vein already
                // at the exposed radius is left alone, so running this again changes nothing.
                if (vein.id == id && Mathf.Abs(vein.pos.magnitude - legacy) <= 0.001f)
                {
                    vein.pos = vein.pos.normalized * exposed;
                    vein.hashAddress = __instance.hashSystemStatic.UpdateObjectHashAddress(
                        vein.hashAddress, id, vein.pos, EObjectType.Vein);
                }
            }
        }
    }
}
