/*
 * Pushes belt-attached objects of a factory outward along their radial direction by a fixed
 * offset. It is given the object ids of belts that were raised. Built entities move when they are
 * belt addons, or inserters that pick from a raised belt, and their sign, power plug and turret
 * muzzle move with them. Inserters that drop onto a raised belt move only their second pose point.
 * Prebuilds follow the same rules using negated ids, and refreshHash receives each moved object
 * id.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TitanWorlds.GameIntegration;

internal static class LegacyBeltAttachments
{
    internal static void Restore(PlanetFactory factory, float offset, HashSet<int> movedBeltObjects, Action<int> refreshHash)
    {
        for (var entityId = 1; entityId < factory.entityCursor; entityId++)
        {
            ref var entity = ref factory.entityPool[entityId];
            if (entity.id != entityId) continue;
            bool addonOutput;
            Vector3 direction;
            if (entity.inserterId > 0)
            {
                ref var inserter = ref factory.factorySystem.inserterPool[entity.inserterId];
                ref var pose = ref factory.factorySystem.inserterPosePool[entity.inserterId];
                // An inserter counts as picking from a raised belt if either its recorded target
                // or its slot 1 connection is one.
                addonOutput = movedBeltObjects.Contains(inserter.pickTarget) ||
                    IsBeltConnection(factory, entityId, 1, movedBeltObjects);
                var input = movedBeltObjects.Contains(inserter.insertTarget) ||
                    IsBeltConnection(factory, entityId, 0, movedBeltObjects);
                // Only the drop end is lengthened here. The inserter entity itself moves below
                // only for the pick side.
                if (input) pose.pos2 += pose.pos2.normalized * offset;
            }
            else addonOutput = IsBeltAttachment(entity.modelIndex);
            if (!addonOutput) continue;
            direction = entity.pos.normalized * offset;
            entity.pos += direction;
            // The altitude is recomputed as the new distance from the planet center.
            entity.alt = entity.pos.magnitude;
            ref var sign = ref factory.entitySignPool[entityId];
            // An all-zero sign position is left at zero rather than offset.
            if (sign.x != 0f || sign.y != 0f || sign.z != 0f)
            {
                sign.x += direction.x; sign.y += direction.y; sign.z += direction.z;
            }
            if (entity.powerConId > 0)
            {
                ref var power = ref factory.powerSystem.consumerPool[entity.powerConId];
                power.plugPos += power.plugPos.normalized * offset;
                power.plugAlt = power.plugPos.magnitude;
            }
            if (entity.turretId > 0)
            {
                ref var turret = ref factory.defenseSystem.turrets.buffer[entity.turretId];
                var muzzle = PlanetFactory.PrefabDescByModelIndex[entity.modelIndex].turretMuzzleY;
                // Recomputed only after entity.pos has changed, because the muzzle position is
                // derived from the entity passed by ref.
                turret.muzzleWPos = turret.CalculateMuzzleWorldPosition(muzzle, ref entity);
            }
            refreshHash(entityId);
        }
        for (var prebuildId = 1; prebuildId < factory.prebuildCursor; prebuildId++)
        {
            ref var prebuild = ref factory.prebuildPool[prebuildId];
            if (prebuild.id != prebuildId) continue;
            var desc = Descriptor(prebuild.modelIndex);
            if (desc == null) continue;
            if (!desc.isInserter && desc.addonType != EAddonType.Belt) continue;
            // Prebuild connections are read through the negated id. A belt addon counts as both
            // input and output, so its pos2 moves together with pos.
            var output = desc.isInserter
                ? IsBeltConnection(factory, -prebuild.id, 1, movedBeltObjects)
                : desc.addonType == EAddonType.Belt;
            var input = desc.isInserter
                ? IsBeltConnection(factory, -prebuild.id, 0, movedBeltObjects)
                : output;
            if (input) prebuild.pos2 += prebuild.pos2.normalized * offset;
            if (!output) continue;
            prebuild.pos += prebuild.pos.normalized * offset;
            refreshHash(-prebuild.id);
        }
    }

    private static bool IsBeltConnection(PlanetFactory factory, int objectId, int slot, HashSet<int> moved)
    {
        int otherObject;
        bool isOutput;
        int otherSlot;
        factory.ReadObjectConn(objectId, slot, out isOutput, out otherObject, out otherSlot);
        // Only the connected object matters; the direction and slot read from the table are
        // ignored.
        return moved.Contains(otherObject);
    }

    private static bool IsBeltAttachment(int model)
    {
        var desc = Descriptor(model);
        return desc != null && desc.addonType == EAddonType.Belt;
    }

    private static PrefabDesc Descriptor(int model)
    {
        var table = PlanetFactory.PrefabDescByModelIndex;
        // The unsigned cast rejects negative and too-large indices in one comparison.
        return table != null && (uint)model < (uint)table.Length ? table[model] : null;
    }
}
