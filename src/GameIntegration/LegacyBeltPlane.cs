/*
 * Moves belt geometry of a factory upward by the planet's build-plane offset, and raises copied
 * blueprint buildings to match. LegacyBeltPlane.AfterImport acts on an imported factory only while
 * the legacy-import flag is set and the planet's offset is positive. Restore then lifts belt
 * entities, belt prebuilds and cargo path points along their radial directions, rehashes each
 * moved object, passes the changed ids to LegacyBeltAttachments and invalidates lancer facility
 * data. LegacyFactoryBlueprintHeights.AfterCopy runs after a blueprint copy and adds the missing
 * height to buildings that still rest on the old plane, either directly or through a stack of
 * multi-level machines. Throughout, positive ids name entities and negative ids name prebuilds.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Plugin;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    /// <summary>Lifts belts, their attachments and cargo paths of imported legacy factories onto the raised build plane.</summary>
    internal static class LegacyBeltPlane
    {
        /// <summary>
        /// Returns true if any factory holding entities or prebuilds sits on a planet with a
        /// positive plane offset; empty factories are ignored even on scaled planets.
        /// </summary>
        internal static bool HasScaledFactory(GameData data)
        {
            for (int i = 0; i < data.factoryCount; i++)
            {
                PlanetFactory factory = data.factories[i];
                if ((factory.entityCount > 0 || factory.prebuildCount > 0) && BuildSurfacePlane.Offset(factory.planet) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Acts only while the legacy build-plane import flag is set; a zero or negative offset
        /// means the plane is unchanged, so nothing is moved.
        /// </summary>
        internal static void AfterImport(PlanetFactory __instance)
        {
            if (!P2Runtime.ImportingLegacyBuildPlane)
            {
                return;
            }

            float offset = BuildSurfacePlane.Offset(__instance.planet);
            if (offset <= 0)
            {
                return;
            }

            Restore(__instance, offset);
        }

        internal static void Restore(PlanetFactory factory, float offset)
        {
            // Collects the id of every moved object, with entities as positive ids and prebuilds
            // as negative ids, so the attachment pass and the final log see the same set.
            HashSet<int> changed = new HashSet<int>();
            // Recomputes the hash bits and the static hash-system address from the object's new
            // position, so position lookups stop finding it at its old spot. The sign of the id
            // selects the entity pool or the prebuild pool.
            Action<int> rehashObject = delegate(int objectId)
            {
                if (objectId > 0)
                {
                    ref EntityData entity = ref factory.entityPool[objectId];
                    entity.simpleHash.InitHashBits(entity.pos.x, entity.pos.y, entity.pos.z);
                    entity.hashAddress = factory.hashSystemStatic.UpdateObjectHashAddress(
                        entity.hashAddress, objectId, entity.pos, EObjectType.Entity);
                    return;
                }

                int prebuildId = -objectId;
                ref PrebuildData prebuild = ref factory.prebuildPool[prebuildId];
                prebuild.hash.InitHashBits(prebuild.pos.x, prebuild.pos.y, prebuild.pos.z);
                prebuild.hashAddress = factory.hashSystemStatic.UpdateObjectHashAddress(
                    prebuild.hashAddress, prebuildId, prebuild.pos, EObjectType.Prebuild);
            };

            // Index 0 is skipped, and so are slots whose id differs from their index and entities
            // that are not belts.
            for (int i = 1; i < factory.entityCursor; i++)
            {
                ref EntityData entity = ref factory.entityPool[i];
                if (entity.id != i || entity.beltId <= 0)
                {
                    continue;
                }

                // Each belt moves along its own radial direction, so its radius grows by exactly
                // offset. For example, a belt at radius 200.2 with offset 0.5 ends at 200.7, and
                // alt is set to that same value.
                Vector3 delta = entity.pos.normalized * offset;
                entity.pos += delta;
                entity.alt = entity.pos.magnitude;

                ref SignData signData = ref factory.entitySignPool[i];
                // A sign whose coordinates are all zero is not moved; any other sign gets the same
                // delta as its belt, so it keeps its position relative to the belt.
                if (signData.x != 0f || signData.y != 0f || signData.z != 0f)
                {
                    signData.x += delta.x;
                    signData.y += delta.y;
                    signData.z += delta.z;
                }
                changed.Add(i);
                rehashObject(i);
            }

            for (int i = 1; i < factory.prebuildCursor; i++)
            {
                ref PrebuildData prebuild = ref factory.prebuildPool[i];
                // Only live belt prebuilds are lifted, and pos and pos2 are each pushed out along
                // their own radial direction.
                if (prebuild.id != i || !PlanetFactory.PrefabDescByModelIndex[prebuild.modelIndex].isBelt)
                {
                    continue;
                }
                prebuild.pos += prebuild.pos.normalized * offset;
                prebuild.pos2 += prebuild.pos2.normalized * offset;
                changed.Add(-i);
                rehashObject(-i);
            }

            CargoTraffic traffic = factory.cargoTraffic;
            // Cargo path points are raised by the same radial offset as the belts, and
            // PresentCargos is called only after every point of that path has moved.
            for (int i = 1; i < traffic.pathCursor; i++)
            {
                CargoPath path = traffic.pathPool[i];
                if (path == null || path.id != i)
                {
                    continue;
                }
                for (int point = 0; point < path.pathLength; point++)
                {
                    path.pointPos[point] += path.pointPos[point].normalized * offset;
                }
                path.PresentCargos();
            }
            // Attachments get the same offset, the changed-id set and the rehash delegate, so they
            // are rehashed the same way as the belts.
            LegacyBeltAttachments.Restore(factory, offset, changed, rehashObject);

            // Invalidation and logging happen only if something moved; the logged count is the
            // size of the changed set after the attachment pass.
            if (changed.Count > 0)
            {
                ScaledLancerFacilityPatches.Invalidate(factory);
                TitanWorldsPlugin.SafeLogInfo(string.Format(
                    "TW_BELT_PLANE_RESTORED planet={0} belts={1} offset={2}",
                    factory.planet.id,
                    changed.Count,
                    offset));
            }
        }
    }

    /// <summary>
    /// Adds the missing layer remainder to copied blueprint buildings that stood on the old
    /// build plane. Belts and any unrecognised footprint are left untouched.
    /// </summary>
    internal static class LegacyFactoryBlueprintHeights
    {
        /// <summary>
        /// Divisor that turns the plane offset into the amount added to localOffset_z and
        /// localOffset_z2.
        /// </summary>
        private const float LayerHeight = 1.3333333f;

        internal static void AfterCopy(
            BlueprintData _blueprintData,
            PlanetData _planet,
            int[] _objIds,
            int _objCount)
        {
            // Returns unchanged unless the plane is raised and there is exactly one building per
            // copied object id, because buildings[i] is paired with _objIds[i] by position.
            float offset = BuildSurfacePlane.Offset(_planet);
            BlueprintBuilding[] buildings = _blueprintData == null ? null : _blueprintData.buildings;
            if (offset <= 0 || buildings == null || buildings.Length != _objCount || _objCount == 0)
            {
                return;
            }

            PlanetFactory factory = _planet.factory;
            // Radius of the old build plane. A building counts as standing on it when its distance
            // from the planet centre is within 0.001 of this value.
            float oldPlane = _planet.realRadius + 0.2f;
            // For example, an offset of 0.4 gives 0.4 / 1.3333333 = 0.3.
            float missing = offset / LayerHeight;
            for (int i = 0; i < buildings.Length; i++)
            {
                BlueprintBuilding building = buildings[i];
                // Skips null entries, entries whose index differs from their slot and entries with
                // a negative areaIndex.
                if (building == null || building.index != i || building.areaIndex < 0)
                {
                    continue;
                }

                int objectId = _objIds[i];
                bool onOldMachine;
                // The two ends of an inserter are judged separately. The end read from connection
                // slot 1 decides localOffset_z, and the end from slot 0 decides localOffset_z2, so
                // only an end attached to an old-plane machine is raised.
                if (PlanetFactory.PrefabDescByModelIndex[building.modelIndex].isInserter)
                {
                    int feedTarget;
                    int outputTarget;
                    bool unusedCache;
                    int unusedSlot;
                    factory.ReadObjectConn(objectId, 1, out unusedCache, out feedTarget, out unusedSlot);
                    factory.ReadObjectConn(objectId, 0, out unusedCache, out outputTarget, out unusedSlot);
                    if (OnOldMachineBase(factory, feedTarget, oldPlane))
                    {
                        building.localOffset_z += missing;
                    }
                    if (OnOldMachineBase(factory, outputTarget, oldPlane))
                    {
                        building.localOffset_z2 += missing;
                    }
                    continue;
                }
                // Any other building is raised at both offsets when it, or the bottom of the
                // multi-level stack under it, rests on the old plane.
                onOldMachine = OnOldMachineBase(
                    factory,
                    objectId,
                    oldPlane);
                if (onOldMachine)
                {
                    building.localOffset_z += missing;
                    building.localOffset_z2 += missing;
                }
            }
        }

        /// <summary>
        /// Walks down a stack of multi-level machines starting at id, returning true at the first
        /// one on the old plane. It returns false for belts, inserters, add-ons, miners, oil miners
        /// and geothermal buildings, for an unstacked machine off the plane, and whenever a link
        /// down the stack fails.
        /// </summary>
        private static bool OnOldMachineBase(PlanetFactory factory, int id, float oldPlane)
        {
            // The guard caps the walk at 256 levels; the loop also ends with false once TryPose
            // finds no live object for id.
            for (int guard = 0; guard < 256 && TryPose(factory, id, out PrefabDesc desc, out Vector3 pos, out Quaternion rot); guard++)
            {
                if (desc.isBelt || desc.isInserter || desc.addonType != EAddonType.None || desc.oilMiner ||
                    desc.minerType != EMinerType.None || desc.geothermal)
                {
                    return false;
                }
                if (Math.Abs(pos.magnitude - oldPlane) < 0.001f)
                {
                    return true;
                }
                if (!desc.multiLevel)
                {
                    return false;
                }
                bool isOutput;
                int lowerTarget;
                int lowerSlot;
                // Slot 14 must be an input whose peer is slot 15 of a live multi-level object, and
                // this machine must sit within 0.001 of that object's lap joint rotated by its
                // rotation. Otherwise the stack link is rejected.
                factory.ReadObjectConn(id, 14, out isOutput, out lowerTarget, out lowerSlot);
                if (isOutput || lowerSlot != 15 ||
                    !TryPose(factory, lowerTarget, out PrefabDesc lowerDesc, out Vector3 lowerPos, out Quaternion lowerRot) ||
                    !lowerDesc.multiLevel ||
                    (pos - (lowerPos + lowerRot * lowerDesc.lapJoint)).sqrMagnitude > 0.000001f)
                {
                    return false;
                }
                // Continues the walk one level lower.
                id = lowerTarget;
            }
            return false;
        }

        /// <summary>
        /// Resolves a live entity (positive id) or prebuild (negative id) to its prefab, position
        /// and rotation. Id 0, out-of-range ids, freed slots and unknown model indices return false
        /// with default outputs.
        /// </summary>
        private static bool TryPose(
            PlanetFactory factory,
            int id,
            out PrefabDesc desc,
            out Vector3 pos,
            out Quaternion rot)
        {
            desc = null;
            pos = default(Vector3);
            rot = default(Quaternion);
            int modelIndex;
            if (id > 0 && id < factory.entityCursor && factory.entityPool[id].id == id)
            {
                ref EntityData entity = ref factory.entityPool[id];
                pos = entity.pos;
                rot = entity.rot;
                modelIndex = entity.modelIndex;
            }
            else if (id < 0 && (-id) < factory.prebuildCursor && factory.prebuildPool[-id].id == -id)
            {
                ref PrebuildData prebuild = ref factory.prebuildPool[-id];
                pos = prebuild.pos;
                rot = prebuild.rot;
                modelIndex = prebuild.modelIndex;
            }
            else
            {
                return false;
            }

            PrefabDesc[] prefabs = PlanetFactory.PrefabDescByModelIndex;
            // The unsigned cast makes a negative modelIndex fail the same bound check as an index
            // past the end.
            if (prefabs == null || (uint)modelIndex >= (uint)prefabs.Length)
            {
                return false;
            }
            desc = prefabs[modelIndex];
            return desc != null;
        }
    }
}
