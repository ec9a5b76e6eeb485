// Stand-in for the game's factory, logistics, combat and simulation types (Assembly-CSharp); not the game's code.
using System;
using System.Collections.Generic;
using UnityEngine;

public struct EntityData
{
    public int dispenserId;
    public int inserterId;
    public int powerConId;
    public int turretId;
    public int id;
    public int protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public float alt;
    public int beltId;
    public int spraycoaterId;
    public int hashAddress;
    public int entityId;
    public SimpleHash simpleHash;
}
public struct PrebuildData
{
    public int id;
    public short protoId;
    public short modelIndex;
    public Vector3 pos;
    public Quaternion rot;
    public Vector3 pos2;
    public int filterId;
    public int paramCount;
    public int[] parameters;
    public int hashAddress;
    public SimpleHash hash;
}
public struct CraftData
{
    public int id;
    public int astroId;
    public int owner;
    public VectorLF3 pos;
    public Quaternion rot;
    public Vector3 vel;
}
public struct ShipData
{
    public int planetA;
    public int planetB;
    public int direction;
    public float uSpeed;
    public VectorLF3 uPos;
    public Vector3 uVel;
}
public struct EnemyData
{
    public int id;
    public int astroId;
    public VectorLF3 pos;
    public Quaternion rot;
    public Vector3 vel;
}
public struct DroneData
{
    public Vector3 begin;
    public Vector3 end;
    public int direction;
    public float t;
    public float maxt;
}
public struct ColliderData
{
    public int id;
    public int link;
    public Vector3 pos;
    public ColliderData BindToObject(int objId, int oldColliderId, EObjectType objType, Vector3 pos, Quaternion rot) { ColliderData data = this; data.pos = pos; data.link = oldColliderId; return data; }
}
public struct PowerGeneratorComponent
{
    public float x;
    public float y;
    public float z;
    public long genEnergyPerTick;
    public float currentStrength;
    public long capacityCurrentTick;
    public int id;
    public bool photovoltaic;
    /// <summary>Stand-in: a panel's output follows how squarely it faces the sun direction and the star's luminosity.</summary>
    public long EnergyCap_PV(float sx, float sy, float sz, float luminosity)
    {
        float facing = Mathf.Clamp01((sx * x + sy * y + sz * z) / Mathf.Max(1e-6f, Mathf.Sqrt(x * x + y * y + z * z)));
        currentStrength = facing * luminosity;
        return capacityCurrentTick = (long)(currentStrength * genEnergyPerTick);
    }
}
public struct EnemyUnitComponent
{
    public EnemyUnitAssault assaults;
    public EnemyUnitHatred hatred;
    public int facilityId;
    /// <summary>
    /// Stand-in: a lancer approaching its target planet picks the first facility within 150 of its
    /// landing point and stays at least 200.5 from the planet's centre.
    /// </summary>
    public void ApproachToTargetPoint_SLancer(SpaceSector sector, EnemyDFHiveSystem hive, ref EnemyData enemy)
    {
        VectorLF3 target = sector.galaxyAstros[assaults.targetAstroId].uPos;
        VectorLF3 offset = enemy.pos - target;
        float floor = 200.5f;
        if (offset.magnitude < floor) enemy.pos = target + offset.normalized * floor;
        PlanetFactory factory = sector.skillSystem.astroFactories[assaults.targetAstroId];
        if (factory == null) return;
        EntityData[] pool = factory.entityPool;
        HashSystem hash = factory.hashSystemStatic;
        Vector3 landing = (Vector3)offset.normalized * floor;
        hash.GetBucketIdxesInArea(landing, 150f);
        for (int k = 0; k < hash.activeCount; k++)
        {
            int id = hash.activeIds[k];
            ref EntityData entity = ref pool[id];
            if (entity.id != id) continue;
            facilityId = id;
            break;
        }
        hash.ClearActiveBuckets();
    }
    /// <summary>
    /// Stand-in: an attacking lancer turns back when closer than 200.5 to its hated target's
    /// centre, and picks the first built facility (proto above 2024) within 50 of itself.
    /// </summary>
    public void Attack_SLancer(SpaceSector sector, EnemyDFHiveSystem hive, ref EnemyData enemy)
    {
        VectorLF3 target = sector.galaxyAstros[hatred.max.objectId].uPos;
        double distance = (enemy.pos - target).magnitude;
        if (distance < 200.5) enemy.vel = -enemy.vel;
        PlanetFactory factory = sector.skillSystem.astroFactories[hatred.max.objectId];
        if (factory == null) return;
        EntityData[] pool = factory.entityPool;
        HashSystem hash = factory.hashSystemStatic;
        hash.GetBucketIdxesInArea((Vector3)(enemy.pos - target), 50f);
        for (int k = 0; k < hash.activeCount; k++)
        {
            int id = hash.activeIds[k];
            ref EntityData entity = ref pool[id];
            if (entity.id != id) continue;
            if (entity.protoId > 2024)
            {
                facilityId = id;
                break;
            }
        }
        hash.ClearActiveBuckets();
    }
    /// <summary>
    /// Stand-in: an orbiting lancer is held 200.5 from its target's centre and picks the first
    /// built facility (proto above 2024) within 50 of itself.
    /// </summary>
    public void RunBehavior_OrbitTarget_SLancer(SpaceSector sector, EnemyDFHiveSystem hive, ref EnemyData enemy)
    {
        VectorLF3 target = sector.galaxyAstros[assaults.targetAstroId].uPos;
        VectorLF3 offset = enemy.pos - target;
        double floor = 200.5;
        if (offset.magnitude < floor) enemy.pos = target + offset.normalized * floor;
        PlanetFactory factory = sector.skillSystem.astroFactories[assaults.targetAstroId];
        if (factory == null) return;
        EntityData[] pool = factory.entityPool;
        HashSystem hash = factory.hashSystemStatic;
        hash.GetBucketIdxesInArea((Vector3)offset, 50f);
        for (int k = 0; k < hash.activeCount; k++)
        {
            int id = hash.activeIds[k];
            ref EntityData entity = ref pool[id];
            if (entity.id != id) continue;
            if (entity.protoId > 2024)
            {
                facilityId = id;
                break;
            }
        }
        hash.ClearActiveBuckets();
    }
    /// <summary>Stand-in: a ground ranger hovers between 212 and 225 from its planet's centre while engaging.</summary>
    public void RunBehavior_Engage_GRanger(PlanetFactory factory, ref EnemyData enemy)
    {
        float maximum = 225f;
        float minimum = 212f;
        double height = enemy.pos.magnitude;
        if (height > maximum) enemy.pos = enemy.pos.normalized * maximum;
        else if (height < minimum) enemy.pos = enemy.pos.normalized * minimum;
    }
    /// <summary>Stand-in: a ground raider's height (ground plus lift) is held between 202 and 206.</summary>
    public void RunBehavior_Engage_GRaider(PlanetFactory factory, ref EnemyData enemy)
    {
        float ground = (float)enemy.pos.magnitude;
        float lift = enemy.vel.y;
        if (ground + lift > 206f) lift = 206f - ground;
        if (ground + lift < 202f) lift = 202f - ground;
        enemy.vel.y = lift;
    }
    /// <summary>Stand-in: a ground guardian's height (ground plus lift) is held between 228 and 255.</summary>
    public void RunBehavior_Engage_GGuardian(PlanetFactory factory, ref EnemyData enemy)
    {
        float ground = (float)enemy.pos.magnitude;
        float lift = enemy.vel.y;
        if (ground + lift > 255f) lift = 255f - ground;
        if (ground + lift < 228f) lift = 228f - ground;
        enemy.vel.y = lift;
    }
    /// <summary>Stand-in: the target is visible unless one of the star's astros (other than the ignored one) lies across the line to it.</summary>
    public bool CheckVisible(StarData star, SpaceSector sector, ref VectorLF3 targetUPos, ref VectorLF3 selfUPos, int ignoreAstroId)
    {
        VectorLF3 direction = targetUPos - selfUPos;
        double length = direction.magnitude;
        int starAstroId = star.astroId;
        for (int astro = starAstroId; astro < starAstroId + 100 && astro < sector.galaxyAstros.Length; astro++)
        {
            if (astro == ignoreAstroId) continue;
            float radius = sector.galaxyAstros[astro].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 offset = sector.galaxyAstros[astro].uPos - selfUPos;
            double along = VectorLF3.Dot(offset, direction) / length;
            if (along > 0.0 && along < length && (offset - direction * (along / length)).magnitude < radius) return false;
        }
        return true;
    }
    /// <summary>
    /// Stand-in: an engaging space lancer is pushed away from the star's astros it comes within
    /// 1000 of, then moves one tick. Its locals sit in the game method's slots (position 8, velocity
    /// 10, force 28-30, star 41, first astro 42, astro 44), which the plug-in's transpiler checks;
    /// the spare slots hold nothing.
    /// </summary>
    public void RunBehavior_Engage_SLancer(SpaceSector sector, EnemyDFHiveSystem hive, ref EnemyData enemy)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        ref VectorLF3 localPosition = ref enemy.pos;
        int spare9 = 0;
        Vector3 velocity = enemy.vel;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        float forceX = 0f;
        float forceY = 0f;
        float forceZ = 0f;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        StarData star = hive.starData;
        int firstAstro = star.astroId;
        int spare43 = 0;
        int astro = 0;
        for (astro = firstAstro; astro < firstAstro + 100 && astro < sector.galaxyAstros.Length; astro++)
        {
            float radius = sector.galaxyAstros[astro].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 away = localPosition - sector.galaxyAstros[astro].uPos;
            double gap = away.magnitude - radius;
            if (gap >= 1000.0) continue;
            VectorLF3 push = away.normalized * ((1000.0 - gap) * 0.001);
            forceX += (float)push.x;
            forceY += (float)push.y;
            forceZ += (float)push.z;
        }
        velocity = velocity + new Vector3(forceX, forceY, forceZ);
        localPosition.x = localPosition.x + velocity.x * (1d / 60d);
        localPosition.y = localPosition.y + velocity.y * (1d / 60d);
        ref double z = ref localPosition.z;
        z = z + velocity.z * (1d / 60d);
        float speedX = velocity.x;
        enemy.vel = new Vector3(speedX, velocity.y, velocity.z);
        enemy.astroId += spare0 + spare9 + spare43;
    }
    /// <summary>
    /// Stand-in: a space unit heads back to its hive, steering around the nearest astro ahead within a lookahead
    /// margin. Its locals sit in the game method's slots (start 0, velocity 2, star 5, position 6,
    /// heading 11, host id 14, nearest 25, margin 29, candidate 30, obstacle 36), which the
    /// plug-in's transpilers check; the spare slots hold nothing.
    /// </summary>
    public void SeekToHive_Space(SpaceSector sector, EnemyDFHiveSystem hive, ref EnemyData enemy, PrefabDesc desc)
    {
        VectorLF3 start = enemy.pos;
        int spare1 = 0;
        ref Vector3 velocity = ref enemy.vel;
        int spare3 = 0;
        int spare4 = 0;
        StarData star = hive.starData;
        VectorLF3 position = enemy.pos;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        Vector3 heading = velocity.normalized;
        int spare12 = 0;
        int spare13 = 0;
        int hostId = star.astroId;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int nearest = -1;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        float margin = 0f;
        int candidate = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        ref AstroData obstacle = ref sector.galaxyAstros[hostId];
        double speed = velocity.magnitude;
        margin = 5000f * (float)speed;
        double nearestDistance = double.MaxValue;
        for (candidate = hostId + 1; candidate < sector.galaxyAstros.Length && candidate < hostId + 100; candidate++)
        {
            float radius = sector.galaxyAstros[candidate].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 offset = sector.galaxyAstros[candidate].uPos - position;
            double along = VectorLF3.Dot(offset, (VectorLF3)heading);
            if (along > 0.0 && along < margin + radius && along < nearestDistance) { nearest = candidate; nearestDistance = along; }
        }
        if (nearest > 0)
        {
            obstacle = ref sector.galaxyAstros[nearest];
            heading = (heading + (Vector3)(position - obstacle.uPos).normalized).normalized;
            velocity = (Vector3)heading * (float)speed;
        }
        position.x = position.x + velocity.x * (1d / 60d);
        position.y = position.y + velocity.y * (1d / 60d);
        position.z = position.z + velocity.z * (1d / 60d);
        double moved = (start - position).magnitude;
        enemy.pos = position;
        enemy.astroId = moved > 0.0 ? enemy.astroId : enemy.astroId + spare1 + spare3 + spare4;
    }
    /// <summary>
    /// Stand-in: a space unit heads for its target point, steering around the nearest astro ahead within a lookahead
    /// margin. Its locals sit in the game method's slots (start 0, velocity 2, star 5, position 6,
    /// heading 12, host id 15, nearest 31, margin 35, candidate 36, obstacle 42), which the
    /// plug-in's transpilers check; the spare slots hold nothing.
    /// </summary>
    public void SeekToTargetPoint_Space(SpaceSector sector, EnemyDFHiveSystem hive, ref EnemyData enemy, PrefabDesc desc)
    {
        VectorLF3 start = enemy.pos;
        int spare1 = 0;
        ref Vector3 velocity = ref enemy.vel;
        int spare3 = 0;
        int spare4 = 0;
        StarData star = hive.starData;
        VectorLF3 position = enemy.pos;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        VectorLF3 heading = ((VectorLF3)velocity).normalized;
        int spare13 = 0;
        int spare14 = 0;
        int hostId = star.astroId;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int nearest = -1;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        float margin = 0f;
        int candidate = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        ref AstroData obstacle = ref sector.galaxyAstros[hostId];
        double speed = velocity.magnitude;
        margin = 5000f * (float)speed;
        double nearestDistance = double.MaxValue;
        for (candidate = hostId + 1; candidate < sector.galaxyAstros.Length && candidate < hostId + 100; candidate++)
        {
            float radius = sector.galaxyAstros[candidate].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 offset = sector.galaxyAstros[candidate].uPos - position;
            double along = VectorLF3.Dot(offset, heading);
            if (along > 0.0 && along < margin + radius && along < nearestDistance) { nearest = candidate; nearestDistance = along; }
        }
        if (nearest > 0)
        {
            obstacle = ref sector.galaxyAstros[nearest];
            heading = (heading + (position - obstacle.uPos).normalized).normalized;
            velocity = (Vector3)heading * (float)speed;
        }
        position.x = position.x + velocity.x * (1d / 60d);
        position.y = position.y + velocity.y * (1d / 60d);
        position.z = position.z + velocity.z * (1d / 60d);
        double moved = (start - position).magnitude;
        enemy.pos = position;
        enemy.astroId = moved > 0.0 ? enemy.astroId : enemy.astroId + spare1 + spare3 + spare4;
    }
}
public class DFRelayComponent
{
    public EnemyDFHiveSystem hive;
    public int targetAstroId;
    public int searchAstroId;
    public int dstMarkerAstroId;
    public DFCarrierData[] carriers = new DFCarrierData[1];
    public Vector3 searchPoint;
    public uint searchMask;
    public float searchHover;
    /// <summary>Stand-in: a relay looking for a landing place hashes the cell around its search point and hovers 270 units above it.</summary>
    public void SearchTargetPlaceProcess()
    {
        searchMask = SimpleHash.GenerateHashMask(searchPoint.x, searchPoint.y, searchPoint.z, 1);
        searchHover = 270f + searchPoint.magnitude;
    }
    /// <summary>
    /// Stand-in: the relay's carrier sails from the relay toward the target astro, steering around
    /// the nearest astro ahead, and docks once within 340 units of the target's hover height. Its
    /// locals sit in the game method's slots (carrier 7, position 26, step start 29, heading 33,
    /// step 34, host id 37, nearest 49, margin 53, candidate 54, obstacle 60), which the plug-in's
    /// transpilers check; the spare slots hold nothing.
    /// </summary>
    public void CarrierSailLogic(long time, AstroData[] astroPoses, AstroData[] galaxyAstros)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        ref DFCarrierData carrier = ref carriers[0];
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        VectorLF3 position = carrier.upos;
        int spare27 = 0;
        int spare28 = 0;
        double remaining = 0.0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        Vector3 heading = Vector3.forward;
        VectorLF3 step = VectorLF3.zero;
        int spare35 = 0;
        int spare36 = 0;
        int hostId = hive.starData.astroId;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        int spare42 = 0;
        int spare43 = 0;
        int spare44 = 0;
        int spare45 = 0;
        int spare46 = 0;
        int spare47 = 0;
        int spare48 = 0;
        int nearest = -1;
        int spare50 = 0;
        int spare51 = 0;
        double speed = time % 2 == 0 ? 1.0 : 0.5;
        float margin = 0f;
        int candidate = 0;
        int spare55 = 0;
        int spare56 = 0;
        int spare57 = 0;
        int spare58 = 0;
        int spare59 = 0;
        ref AstroData obstacle = ref astroPoses[hostId];
        VectorLF3 toTarget = galaxyAstros[targetAstroId].uPos - position;
        remaining = toTarget.magnitude;
        heading = (Vector3)toTarget.normalized;
        margin = 5000f * (float)speed;
        double nearestDistance = double.MaxValue;
        for (candidate = hostId + 1; candidate < astroPoses.Length && candidate < hostId + 100; candidate++)
        {
            float radius = astroPoses[candidate].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 offset = astroPoses[candidate].uPos - position;
            double along = VectorLF3.Dot(offset, (VectorLF3)heading);
            if (along > 0.0 && along < margin + radius && along < nearestDistance) { nearest = candidate; nearestDistance = along; }
        }
        if (nearest > 0)
        {
            obstacle = ref astroPoses[nearest];
            heading = (heading + (Vector3)(position - obstacle.uPos).normalized).normalized;
        }
        double hoverGap = remaining - 270.0;
        step = (VectorLF3)heading * Math.Min(hoverGap, 60.0 * speed);
        carrier.upos.x = position.x + step.x;
        carrier.upos.y = position.y + step.y;
        carrier.upos.z = position.z + step.z;
        if (remaining > 6.0 && remaining - 270.0 > 340.0) carrier.astroId = 0;
        else carrier.astroId = targetAstroId;
        anim = spare0 + spare27 + spare35 + spare50;
    }
    public int anim;
    /// <summary>
    /// Stand-in: a carrier realized at a star is placed at its stored point, pushed out of any of
    /// the star's astros it would sit inside. Its point sits in slot 12 and the scanned astro in
    /// slot 24, as in the game's method, which the plug-in's transpiler checks.
    /// </summary>
    public void SetCarrierRealized(bool realized, SpaceSector sector, int starAstroId, AstroData[] astroPoses)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        ref DFCarrierData carrier = ref carriers[0];
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        VectorLF3 point = carrier.upos;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int astro = 0;
        if (!realized) return;
        for (astro = starAstroId; astro < astroPoses.Length && astro < starAstroId + 10; astro++)
        {
            float radius = astroPoses[astro].uRadius;
            VectorLF3 offset = point - astroPoses[astro].uPos;
            if (radius > 0f && offset.magnitude < radius) point = astroPoses[astro].uPos + offset.normalized * radius;
        }
        carrier.upos = point;
        anim = spare0 + spare11 + spare23;
    }
    /// <summary>Stand-in: landing needs no vegetation within 5 units of the landing point among the first 150 scanned.</summary>
    public bool CheckLandCondition(PlanetFactory factory, Vector3 landPos)
    {
        int scanned = 0;
        for (int i = 1; i < factory.vegePool.Length; i++)
        {
            if (scanned + 1 > 150) break;
            scanned++;
            if (factory.vegePool[i].id != 0 && (factory.vegePool[i].pos - landPos).sqrMagnitude < 25f) return false;
        }
        return true;
    }
    /// <summary>Stand-in: landing clears vegetation within 5 units of the landing point among the first 150 scanned.</summary>
    public void EraseLandingObstacles(PlanetFactory factory, Vector3 landPos)
    {
        int scanned = 0;
        for (int i = 1; i < factory.vegePool.Length; i++)
        {
            if (scanned + 1 > 150) break;
            scanned++;
            if (factory.vegePool[i].id != 0 && (factory.vegePool[i].pos - landPos).sqrMagnitude < 25f) factory.vegePool[i] = default;
        }
    }
    /// <summary>
    /// Stand-in: a relay sails toward its target, steering around the nearest astro ahead within a
    /// lookahead margin, and slows to hover 270 units out. Its locals sit in the game method's
    /// slots (host id 2, position 11, heading 15, nearest 23, margin 27, candidate 41, obstacle
    /// 47), which the plug-in's transpilers check; the spare slots hold nothing.
    /// </summary>
    public void RelaySailLogic(SpaceSector sector, AstroData[] astroPoses, AstroData[] galaxyAstros, ref EnemyData enemy, ref AnimData anim, bool keyFrame)
    {
        int spare0 = 0;
        int spare1 = 0;
        int hostId = hive.starData.astroId;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        VectorLF3 position = enemy.pos;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        VectorLF3 heading = ((VectorLF3)enemy.vel).normalized;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int nearest = -1;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        float margin = 0f;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int candidate = 0;
        int spare42 = 0;
        int spare43 = 0;
        int spare44 = 0;
        int spare45 = 0;
        int spare46 = 0;
        ref AstroData obstacle = ref astroPoses[hostId];
        float speed = keyFrame ? 1f : 0.5f;
        margin = 5000f * speed;
        double nearestDistance = double.MaxValue;
        for (candidate = hostId + 1; candidate < astroPoses.Length && candidate < hostId + 100; candidate++)
        {
            float radius = astroPoses[candidate].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 offset = astroPoses[candidate].uPos - position;
            double along = VectorLF3.Dot(offset, heading);
            if (along > 0.0 && along < margin + radius && along < nearestDistance) { nearest = candidate; nearestDistance = along; }
        }
        if (nearest > 0)
        {
            obstacle = ref astroPoses[nearest];
            heading = (heading + (position - obstacle.uPos).normalized).normalized;
        }
        float toTarget = (float)(galaxyAstros[targetAstroId].uPos - position).magnitude;
        float hover = toTarget - 270f;
        position = position + heading * Math.Min(hover, enemy.vel.magnitude) * speed;
        Quaternion rotation = Quaternion.LookRotation((Vector3)heading);
        sector.InverseTransformToAstro_ref(hostId, ref position, ref rotation, ref enemy.pos, ref enemy.rot);
        anim.time += spare0 + spare1;
    }
}
public class DispenserComponent
{
    public long energyMax;
    public long energyPerTick;
    public int id;
    public int pcId;
    public int entityId;
    public DeliveryPackage deliveryPackage;
    public DeliveryLogisticOrder[] orders = new DeliveryLogisticOrder[0];
    public SupplyDemandPair[] pairs;
    public int playerPairCount;
    public CourierData[] workCourierDatas = new CourierData[0];
    public int workCourierCount;
    /// <summary>
    /// Stand-in: each outbound courier heads for the player's position on the surface (argument 4)
    /// and flies courierSpeed per tick (argument 7); t is the distance flown, maxt the path length.
    /// </summary>
    public void InternalTick(PlanetFactory factory, EntityData[] entityPool, PowerConsumerComponent[] consumerPool, Vector3 playerPos, long gameTick, float power, float courierSpeed)
    {
        float radius = factory.planet.realRadius;
        for (int i = 0; i < workCourierCount; i++)
        {
            if (workCourierDatas[i].direction <= 0f) continue;
            ref Vector3 end = ref workCourierDatas[i].end;
            end = playerPos.normalized * (radius + 2f);
            float t = courierSpeed + workCourierDatas[i].t;
            workCourierDatas[i].t = t < workCourierDatas[i].maxt ? t : workCourierDatas[i].maxt;
        }
    }
    /// <summary>Stand-in: a rematch for a special key (below -100) drops the orders that still name another party.</summary>
    public void OnRematchPairs(PlanetFactory factory, DispenserComponent[] dispenserPool, int keyId, int courierCarries)
    {
        for (int i = 0; i < orders.Length; i++)
            if (orders[i].otherId != 0 && keyId < -100)
                orders[i] = default;
    }
}
public class StationComponent
{
    public int id;
    public int planetId;
    public ShipData[] workShipDatas = new ShipData[0];
    public int workShipCount;
    /// <summary>Stand-in: time left for a working ship, its remaining path measured beyond its home body's radius.</summary>
    public float CalcArrivalRemainingTime(AstroData[] astroPoses, StationComponent otherStation, float shipSailSpeed, float shipWarpSpeed, int index)
    {
        double remaining = 0.0;
        ShipData ship = workShipDatas[index];
        double speed = Math.Max(1.0, ship.uSpeed > shipSailSpeed ? shipWarpSpeed : shipSailSpeed);
        AstroData home = astroPoses[ship.planetA];
        AstroData other = astroPoses[ship.planetB];
        remaining = (ship.uPos - other.uPos).magnitude - home.uRadius;
        if (remaining < home.uRadius) remaining = home.uRadius;
        return (float)((remaining + home.uRadius) / speed);
    }
    /// <summary>Stand-in: one-way trip time to another station, the path measured from the home body's surface.</summary>
    public float CalcRemoteSingleTripTime(AstroData[] astroPoses, StationComponent otherStation, float shipSailSpeed, float shipWarpSpeed, bool warp, int direction, int carries)
    {
        double distance = 0.0;
        AstroData home = astroPoses[planetId];
        AstroData other = astroPoses[otherStation.planetId];
        distance = (home.uPos - other.uPos).magnitude - home.uRadius;
        double speed = Math.Max(1.0, warp ? shipWarpSpeed : shipSailSpeed);
        return (float)(distance / speed);
    }
    public int gid;
    public DroneData[] workDroneDatas = new DroneData[0];
    public int workDroneCount;
    public GalacticTransport galacticTransport;
    public int[] supplyItems = new int[0];
    public int[] demandItems = new int[0];
    public SupplyDemandPair[] remotePairs = new SupplyDemandPair[0];
    public bool DispatchDemandShip(StationComponent other) { return other != null && other.planetId != planetId; }
    public bool DispatchSupplyShip(StationComponent other) { return other != null && other.planetId != planetId; }
    /// <summary>
    /// Stand-in: each working ship flies from its home body toward the other station's body,
    /// moving with its home body's frame, steering around the nearest body ahead near either end.
    /// Its locals sit in the game method's slots (home 11, ship 25, other 28, departure distance
    /// 41, near departure 42, arriving 43, cadence 44, frame motion 46, step 47, steering speed
    /// 56, obstacle 57-59, hosts 62-63, scan indices 66 and 72, steering obstacle 94), which the
    /// plug-in's transpilers check; the spare slots hold nothing.
    /// </summary>
    public void InternalTickRemote(PlanetFactory factory, int timeGene, float shipSailSpeed, float shipWarpSpeed, int shipCarries, StationComponent[] gStationPool, AstroData[] astroPoses, ref VectorLF3 relativePos, ref Quaternion relativeRot, bool starmap, int[] consumeRegister)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        ref AstroData home = ref astroPoses[0];
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        ref ShipData ship = ref workShipDatas.Length > 0 ? ref workShipDatas[0] : ref emptyShip;
        int spare26 = 0;
        int spare27 = 0;
        ref AstroData other = ref astroPoses[0];
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        double departureDistanceSquared = 0.0;
        bool nearDeparture = false;
        bool arriving = false;
        int cadence = 0;
        int spare45 = 0;
        VectorLF3 frameMotion = VectorLF3.zero;
        double stepDistance = 0.0;
        int spare48 = 0;
        int spare49 = 0;
        int spare50 = 0;
        int spare51 = 0;
        int spare52 = 0;
        int spare53 = 0;
        int spare54 = 0;
        int spare55 = 0;
        float steeringSpeed = 0f;
        int obstacleId = 0;
        double obstacleDot = 0.0;
        double obstacleDistanceSquared = 0.0;
        int spare60 = 0;
        int spare61 = 0;
        int sourceHost = 0;
        int destinationHost = 0;
        int spare64 = 0;
        int spare65 = 0;
        int sourceIndex = 0;
        int spare67 = 0;
        int spare68 = 0;
        int spare69 = 0;
        int spare70 = 0;
        int spare71 = 0;
        int destinationIndex = 0;
        int spare73 = 0;
        int spare74 = 0;
        int spare75 = 0;
        int spare76 = 0;
        int spare77 = 0;
        int spare78 = 0;
        int spare79 = 0;
        int spare80 = 0;
        int spare81 = 0;
        int spare82 = 0;
        int spare83 = 0;
        int spare84 = 0;
        int spare85 = 0;
        int spare86 = 0;
        int spare87 = 0;
        int spare88 = 0;
        int spare89 = 0;
        int spare90 = 0;
        int spare91 = 0;
        int spare92 = 0;
        int spare93 = 0;
        ref AstroData steeringObstacle = ref astroPoses[0];
        double slack = shipCarries > 0 ? 0.0 : 1.0;
        for (int s = 0; s < workShipCount; s++)
        {
            ship = ref workShipDatas[s];
            home = ref astroPoses[ship.planetA];
            other = ref astroPoses[ship.planetB];
            cadence = (timeGene + s) % 8;
            steeringSpeed = ship.uSpeed;
            frameMotion = (home.uPosNext - home.uPos) * 0.0;
            departureDistanceSquared = (ship.uPos - home.uPos).sqrMagnitude;
            nearDeparture = departureDistanceSquared < home.uRadius * home.uRadius * 2.25 + slack;
            arriving = (ship.uPos - other.uPos).sqrMagnitude < other.uRadius * other.uRadius * 4.0;
            obstacleId = 0;
            obstacleDot = 0.0;
            obstacleDistanceSquared = double.MaxValue;
            sourceHost = ship.planetA / 100 * 100;
            destinationHost = ship.planetB / 100 * 100;
            for (sourceIndex = sourceHost; sourceIndex < sourceHost + 10; sourceIndex++)
            {
                if (astroPoses[sourceIndex].uRadius > 0f && sourceIndex != ship.planetA)
                {
                    VectorLF3 toAstro = astroPoses[sourceIndex].uPos - ship.uPos;
                    double along = VectorLF3.Dot(toAstro, (VectorLF3)ship.uVel) / Math.Max(1e-6, ship.uVel.magnitude);
                    double distanceSquared = toAstro.sqrMagnitude;
                    double lateralSquared = distanceSquared - along * along;
                    double clearance = astroPoses[sourceIndex].uRadius + 200.0 + steeringSpeed * 0.5;
                    bool inPath = along > 0.0 && lateralSquared < clearance * clearance;
                    if (inPath && distanceSquared < obstacleDistanceSquared) { obstacleId = sourceIndex; obstacleDot = along; obstacleDistanceSquared = distanceSquared; }
                }
            }
            for (destinationIndex = destinationHost; destinationIndex < destinationHost + 10; destinationIndex++)
            {
                if (astroPoses[destinationIndex].uRadius > 0f && destinationIndex != ship.planetB)
                {
                    VectorLF3 toAstro = astroPoses[destinationIndex].uPos - ship.uPos;
                    double along = VectorLF3.Dot(toAstro, (VectorLF3)ship.uVel) / Math.Max(1e-6, ship.uVel.magnitude);
                    double distanceSquared = toAstro.sqrMagnitude;
                    double lateralSquared = distanceSquared - along * along;
                    double clearance = astroPoses[destinationIndex].uRadius + 200.0 + steeringSpeed * 0.5;
                    bool inPath = along > 0.0 && lateralSquared < clearance * clearance;
                    if (inPath && distanceSquared < obstacleDistanceSquared) { obstacleId = destinationIndex; obstacleDot = along; obstacleDistanceSquared = distanceSquared; }
                }
            }
            float turn = 0f;
            if (obstacleId > 0 && !nearDeparture && !arriving && cadence == 0)
            {
                steeringObstacle = ref astroPoses[obstacleId];
                turn = (float)(steeringObstacle.uRadius / Math.Sqrt(obstacleDistanceSquared));
                ship.uVel = ship.uVel + (Vector3)(ship.uPos - steeringObstacle.uPos).normalized * turn * steeringSpeed;
            }
            stepDistance = ship.uSpeed * (1.0 / 60.0);
            ship.uPos.x = ship.uPos.x + ship.uVel.x * stepDistance + frameMotion.x;
            ship.uPos.y = ship.uPos.y + ship.uVel.y * stepDistance + frameMotion.y;
            ship.uPos.z = ship.uPos.z + ship.uVel.z * stepDistance + frameMotion.z;
            if (arriving) ship.direction = -ship.direction;
        }
        cadence += spare0 + spare26 + spare45 + spare60 + spare64;
    }
    private ShipData emptyShip;
    /// <summary>Stand-in: pairs supplies and demands of one item with each other station over routes banned in neither direction.</summary>
    public void RematchRemotePairs(StationComponent[] gStationPool)
    {
        var pairs = new List<SupplyDemandPair>();
        foreach (StationComponent other in gStationPool)
        {
            if (other == null || other == this) continue;
            foreach (int item in supplyItems)
                if (Array.IndexOf(other.demandItems, item) >= 0 && !galacticTransport.IsAstro2AstroBanExist(planetId, other.planetId, item)
                    && !galacticTransport.IsAstro2AstroBanExist(other.planetId, planetId, item))
                    pairs.Add(new SupplyDemandPair { supplyId = gid, demandId = other.gid });
            foreach (int item in demandItems)
                if (Array.IndexOf(other.supplyItems, item) >= 0 && !galacticTransport.IsAstro2AstroBanExist(other.planetId, planetId, item)
                    && !galacticTransport.IsAstro2AstroBanExist(planetId, other.planetId, item))
                    pairs.Add(new SupplyDemandPair { supplyId = other.gid, demandId = gid });
        }
        remotePairs = pairs.ToArray();
    }
}
public class PlanetFactory
{
    public PlanetData planet { get; set; }
    public int index;
    public EntityData[] entityPool = new EntityData[1];
    public int entityCursor = 1;
    public int entityCount;
    public AnimData[] entityAnimPool = new AnimData[1];
    public SignData[] entitySignPool = new SignData[1];
    public PrebuildData[] prebuildPool = new PrebuildData[1];
    public int prebuildCursor = 1;
    public int prebuildCount;
    public VeinData[] veinPool = new VeinData[1];
    public VegeData[] vegePool = new VegeData[1];
    public int veinCursor = 1;
    public HashSystem hashSystemStatic = new HashSystem();
    public CargoTraffic cargoTraffic;
    public FactorySystem factorySystem;
    public PowerSystem powerSystem;
    public PlanetTransport transport;
    public DefenseSystem defenseSystem;
    public PlatformSystem platformSystem;
    public static PrefabDesc[] PrefabDescByModelIndex = new PrefabDesc[0];
    public void Import(int index, GameData data, System.IO.Stream s, System.IO.BinaryReader r) { }
    public GPUInstancingManager gpuiManager;
    public Vector3 lastWreckPos;
    public Vector3 lastPrebuildColliderSize;
    /// <summary>Stand-in: a destroyed entity leaves its wreck resting just above the foundation plane (0.2 over the surface, plus 0.1).</summary>
    public void KillEntityFinally(Player player, int entityId, ref CombatStat stat)
    {
        Vector3 pos = entityPool[entityId].pos;
        float ground = planet.realRadius + 0.2f + 0.1f;
        lastWreckPos = pos.magnitude < ground ? pos.normalized * ground : pos;
        entityPool[entityId] = default;
    }
    /// <summary>Stand-in: a prebuild's collider is its model's size scaled by 1.00032.</summary>
    public void PostRefreshPrebuildDisplay(int prebuildId)
    {
        lastPrebuildColliderSize = Vector3.one * 1.00032f;
    }
    /// <summary>Stand-in: paving the whole planet sets every vein just above the new ground (0.07 over the radius) and uploads the vein instances again.</summary>
    public void PlanetReformAll(int type, int color)
    {
        float height = planet.realRadius + 0.07f;
        for (int i = 1; i < veinCursor; i++)
            if (veinPool[i].id == i) veinPool[i].pos = veinPool[i].pos.normalized * height;
        gpuiManager?.SyncAllGPUBuffer();
    }
    public int lastMinerVeinCount;
    /// <summary>
    /// Stand-in: a miner built from a prebuild keeps the vein ids listed in its parameters (after
    /// two leading ones for large miners); a product filter drops the veins of other products.
    /// The prebuild reference sits in slot 67, the filter in 68, the vein count in 72 and the
    /// first vein parameter in 73, as in the game's method, which the plug-in's transpiler checks;
    /// the spare slots hold nothing.
    /// </summary>
    public void CreateEntityLogicComponents(int entityId, PrefabDesc desc, int prebuildId)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        int spare42 = 0;
        int spare43 = 0;
        int spare44 = 0;
        int spare45 = 0;
        int spare46 = 0;
        int spare47 = 0;
        int spare48 = 0;
        int spare49 = 0;
        int spare50 = 0;
        int spare51 = 0;
        int spare52 = 0;
        int spare53 = 0;
        int spare54 = 0;
        int spare55 = 0;
        int spare56 = 0;
        int spare57 = 0;
        int spare58 = 0;
        int spare59 = 0;
        int spare60 = 0;
        int spare61 = 0;
        int spare62 = 0;
        int spare63 = 0;
        int spare64 = 0;
        int spare65 = 0;
        int spare66 = 0;
        ref PrebuildData pending = ref prebuildPool[prebuildId];
        int filterId = pending.filterId;
        int spare69 = 0;
        int spare70 = 0;
        int spare71 = 0;
        int veinCount = 0;
        int start = 0;
        if (desc == null || !desc.veinMiner || pending.parameters == null) return;
        start = desc.isVeinCollector ? 2 : 0;
        veinCount = Math.Max(0, pending.paramCount - start);
        if (filterId != 0)
        {
            int end = start + veinCount;
            for (int i = start; i < end; i++)
                if (veinPool[pending.parameters[i]].productId != filterId) pending.parameters[i] = 0;
        }
        lastMinerVeinCount = veinCount + spare0 + spare69;
    }
    public int AddEntityDataWithComponents(EntityData entity, int prebuildId) { return 0; }
    public void RemoveEntityWithComponents(int id, bool cascade) { }
    public int reconstructedCount;
    public void ReconstructTargetFinally(int id) { prebuildPool[id].id = 0; reconstructedCount++; }
    public void ReadObjectConn(int objId, int slot, out bool isOutput, out int otherObjId, out int otherSlot) { isOutput = false; otherObjId = 0; otherSlot = 0; }
    public void CheckDysonSphereConditionAfterConstruction() { }
    /// <summary>
    /// Stand-in terrain reform: heights are stored in centimetres (radius * 100); a foundation
    /// stands 0.2 above the radius and its planes come in steps of 1.3333333. Each method levels,
    /// counts or restores the height samples within reach of a point.
    /// </summary>
    public int FlattenTerrain(Vector3 pos, float reach)
    {
        PlanetRawData data = planet.data;
        ushort level = (ushort)(planet.realRadius * 100f);
        int changed = 0;
        for (int i = 0; i < data.dataLength; i++)
            if ((data.vertices[i] * planet.realRadius - pos).sqrMagnitude < reach * reach && data.heightData[i] != level) { data.heightData[i] = level; changed++; }
        lastReformPlane = Mathf.RoundToInt((pos.magnitude - 0.2f - planet.realRadius) / 1.3333333f);
        return changed;
    }
    public int FlattenTerrainOffline(Vector3 pos, float reach)
    {
        PlanetRawData data = planet.data;
        ushort level = (ushort)(planet.realRadius * 100f);
        int changed = 0;
        for (int i = 0; i < data.dataLength; i++)
            if ((data.vertices[i] * planet.realRadius - pos).sqrMagnitude < reach * reach) { data.heightData[i] = level; changed++; }
        lastReformPlane = Mathf.RoundToInt((pos.magnitude - 0.2f - planet.realRadius) / 1.3333333f);
        return changed;
    }
    public void EndFlattenTerrain()
    {
        PlanetRawData data = planet.data;
        int floor = (int)(planet.realRadius * 100f);
        for (int i = 0; i < data.dataLength; i++)
            if (data.heightData[i] < floor) data.heightData[i] = (ushort)floor;
    }
    /// <summary>Stand-in: sand needed to level the brush (radius plus fade) to the foundation height; relief is capped at 9 and the inner 8 counts fully.</summary>
    public int ComputeFlattenTerrainReform(Vector3 center, float radius, float fade0)
    {
        PlanetRawData data = planet.data;
        float planetRadius = planet.realRadius;
        float scale = planet.realRadius * 100f;
        int target = Mathf.RoundToInt((planetRadius + 0.2f) * 100f);
        int sand = 0;
        for (int i = 0; i < data.dataLength; i++)
        {
            float distance = (data.vertices[i] * (scale / 100f) - center).magnitude;
            if (distance > radius + fade0) continue;
            float excess = data.heightData[i] * 0.01f - planetRadius;
            float relief = Mathf.Min(9f, Mathf.Abs(excess));
            float weight = distance < 8f ? 1f : 0.5f;
            sand += (int)(relief * weight * 100f) + Math.Abs(data.heightData[i] - target) * 0;
        }
        return sand;
    }
    /// <summary>Stand-in: levels the brush to the foundation height, a fade band of 0.15 per cell around it, and returns the sand used.</summary>
    public int FlattenTerrainReform(Vector3 center, float radius, float fade0)
    {
        PlanetRawData data = planet.data;
        float planetRadius = planet.realRadius;
        float scale = planet.realRadius * 100f;
        int target = Mathf.RoundToInt((planetRadius + 0.2f) * 100f);
        int fadeCells = (int)fade0;
        float inset = (float)fadeCells * 0.15f;
        int sand = 0;
        for (int i = 0; i < data.dataLength; i++)
        {
            float distance = (data.vertices[i] * (scale / 100f) - center).magnitude;
            if (distance > radius + fade0 - inset) continue;
            float excess = data.heightData[i] * 0.01f - planetRadius;
            float relief = Mathf.Min(9f, Mathf.Abs(excess));
            sand += (int)(relief * 100f);
            data.heightData[i] = (ushort)target;
        }
        lastReformPlane = Mathf.RoundToInt((center.magnitude - 0.2f - planet.realRadius) / 1.3333333f);
        return sand;
    }
    /// <summary>Stand-in: sand returned by restoring the brush (reach plus 9) to the natural ground; relief capped at 9 either side, the inner 8 counts fully.</summary>
    public int ComputeRestoreTerrainReform(Vector3 center, float radius, float fade0)
    {
        PlanetRawData data = planet.data;
        float planetRadius = planet.realRadius;
        float scale = planet.realRadius * 100f;
        int target = Mathf.RoundToInt((planetRadius + 0.2f) * 100f);
        float reach = radius + 9f;
        float sand = 0f;
        for (int i = 0; i < data.dataLength; i++)
        {
            float distance = (data.vertices[i] * (scale / 100f) - center).magnitude;
            if (distance > reach) continue;
            float above = target * 0.01f - planetRadius;
            float below = Mathf.Max(0f, (float)data.heightData[i] - planetRadius * 100f + 20f) * 0.01f;
            float raised = Mathf.Min(9f, Mathf.Abs(above));
            float natural = Mathf.Min(9f, Mathf.Abs(below));
            float fade = 0.05f * fade0 + 1.5f;
            float weight = distance < 8f ? 1f : 1f / fade;
            sand += (raised + natural) * weight;
        }
        return (int)sand;
    }
    /// <summary>Stand-in: restores the brush to the natural ground level, a fade band of 0.15 per cell around it.</summary>
    public void RestoreTerrainReform(Vector3 center, float radius, float fade0)
    {
        PlanetRawData data = planet.data;
        int fadeCells = (int)fade0;
        float inset = (float)fadeCells * 0.15f;
        for (int i = 0; i < data.dataLength; i++)
            if ((data.vertices[i] * planet.radius - center).magnitude <= radius + fade0 - inset && data.heightData[i] > planet.radius * 100f)
                data.heightData[i] = (ushort)(planet.radius * 100f);
    }
    public int lastReformPlane;
}
public class PlanetTransport
{
    public PlanetFactory factory;
    public StationComponent[] stationPool = new StationComponent[1];
    public DispenserComponent[] dispenserPool = new DispenserComponent[1];
    public int dispenserCursor = 1;
    public bool playerDeliveryEnabled;
    /// <summary>Stand-in: a new dispenser takes its capacity and charge from its prefab.</summary>
    public int NewDispenserComponent(int entityId, int pcId, PrefabDesc desc)
    {
        if (dispenserCursor >= dispenserPool.Length) Array.Resize(ref dispenserPool, dispenserPool.Length * 2);
        int id = dispenserCursor++;
        dispenserPool[id] = new DispenserComponent { id = id, entityId = entityId, pcId = pcId, energyMax = desc.workEnergyPerTick * 60, energyPerTick = desc.workEnergyPerTick };
        return id;
    }
    public void RefreshDispenserOnStoragePrebuildBuild(int storageId) { }
}
public class PlanetPhysics
{
    public NearColliderLogic nearColliderLogic;
    public int AddColliderData(ColliderData data) { return 0; }
    public ref ColliderData GetColliderDataRef(int id) { return ref _colliders[0]; }
    public void RemoveLinkedColliderData(int id) { }
    public static int HashPhysBlock(Vector3 pos) { return 0; }
    private ColliderData[] _colliders = new ColliderData[1];
}
public class PlanetGrid
{
    public int segment;
    public static int DetermineLngSegmentCountFromRad(float latRad, int segment) { return Math.Max(1, (int)(segment * Math.Cos(latRad) + 0.5)); }
    /// <summary>Stand-in: the grid cell size around a point, its angular width never below a tenth of a milliradian times pi.</summary>
    public Vector3 CalcLocalGridSize(Vector3 pos, Vector3 dir)
    {
        float span = (float)(Math.PI * 2.0 / segment);
        float angular = Mathf.Max(span * Mathf.Abs(Vector3.Dot(pos.normalized, dir.normalized)), 0.0031415927f);
        return new Vector3(angular, span, angular) * pos.magnitude;
    }
}
/// <summary>Stand-in: the foundation lattice; one reform cell per grid point of the planet's four-aligned segment.</summary>
public class PlatformSystem
{
    public PlanetData planet;
    public int segment;
    public int maxReformCount;
    public int[] reformOffsets;
    public byte[] reformData;
    public PlatformSystem(PlanetData planet)
    {
        this.planet = planet;
        segment = (int)(planet.radius / 4f + 0.1f) * 4;
        Allocate(false);
    }
    public PlatformSystem(PlanetData planet, bool import)
    {
        this.planet = planet;
        segment = (int)(planet.radius / 4f + 0.1f) * 4;
        Allocate(import);
    }
    private void Allocate(bool import)
    {
        maxReformCount = segment * segment * 4;
        reformOffsets = new int[segment / 2 + 1];
        reformData = import ? new byte[0] : new byte[maxReformCount];
    }
    public void Import(System.IO.BinaryReader r)
    {
        int count = r.ReadInt32();
        reformData = r.ReadBytes(count);
    }
}
public class PowerSystem
{
    public PlanetData planet;
    public PlanetFactory factory;
    public PowerConsumerComponent[] consumerPool = new PowerConsumerComponent[1];
    public PowerGeneratorComponent[] genPool = new PowerGeneratorComponent[1];
    public int genCursor = 1;
    /// <summary>Stand-in: each tick every photovoltaic panel takes its capacity from the planet's sun direction.</summary>
    public void GameTick(long time, bool isActive, bool isMultithreadMode, int threadOrdinal)
    {
        Vector3 sun = factory.planet.runtimeLocalSunDirection;
        float luminosity = factory.planet.star != null ? factory.planet.star.luminosity : 1f;
        for (int i = 1; i < genCursor; i++)
            if (genPool[i].id == i && genPool[i].photovoltaic)
                genPool[i].EnergyCap_PV(sun.x, sun.y, sun.z, luminosity);
    }
    /// <summary>Stand-in: a geothermal plant is stronger the deeper three probes under and beside it find the ground below the magma level (195).</summary>
    public float CalculateGeothermalStrength(Vector3 pos, Quaternion rot, int protoId)
    {
        PlanetRawData data = planet.data;
        Vector3 side = rot * Vector3.right * 2f;
        float centre = data.QueryModifiedHeight(pos);
        float left = data.QueryModifiedHeight(pos - side);
        float right = data.QueryModifiedHeight(pos + side);
        float depth = 195f - Mathf.Min(centre, Mathf.Min(left, right));
        return Mathf.Clamp01(depth / 5f);
    }
    public void RequestDysonSpherePower() { }
}
public class CargoTraffic
{
    public PlanetFactory factory;
    public PlanetData planet;
    public Vector3[] beltColliderSizes = new Vector3[1];
    /// <summary>Stand-in: a belt's collider is half its segment long, wide and high (0.50016 of each).</summary>
    public void AlterBeltRenderer(int beltId, Vector3 segment, float width, float height)
    {
        if (beltId >= beltColliderSizes.Length) Array.Resize(ref beltColliderSizes, beltId + 1);
        beltColliderSizes[beltId] = new Vector3(width * 0.50016f, height * 0.50016f, 0f) + Vector3.forward * segment.magnitude * 0.50016f;
    }
    public BeltComponent[] beltPool = new BeltComponent[1];
    public int beltCursor = 1;
    public CargoPath[] pathPool = new CargoPath[1];
    public int pathCursor = 1;
    public SpraycoaterComponent[] spraycoaterPool = new SpraycoaterComponent[1];
    public int spraycoaterCursor = 1;
}
public class GalacticTransport
{
    public GameData gameData;
    public HashSet<(int, int, int)> bans = new HashSet<(int, int, int)>();
    public bool IsAstro2AstroBanExist(int fromAstroId, int toAstroId, int itemId) { return bans.Contains((fromAstroId, toAstroId, itemId)); }
}
public class EnemyDFHiveSystem
{
    public GalaxyData galaxy;
    public SpaceSector sector;
    public StarData starData;
    public int rtseed;
    /// <summary>Stand-in: a relay may land where the point, projected onto the planet's 200.2 shell, has ground reaching that shell's 0.2 margin.</summary>
    public bool CheckRelayCoLandingCondition(int astroId, double x, double y, double z)
    {
        double length = Math.Sqrt(x * x + y * y + z * z);
        double shell = 200.2 / length;
        return RelayLands(astroId, length, new Vector3((float)(x * shell), (float)(y * shell), (float)(z * shell)));
    }
    /// <summary>Stand-in: the relay's search point, projected onto the 200.2 shell, must have ground reaching that shell's 0.2 margin.</summary>
    public bool CheckRelayCoLandingCondition(int astroId, DFRelayComponent relay, bool strict)
    {
        double length = relay.searchPoint.magnitude;
        double shell = 200.2 / length;
        return RelayLands(astroId, length, relay.searchPoint * (float)shell);
    }
    private bool RelayLands(int astroId, double length, Vector3 point)
    {
        PlanetData planet = sector?.galaxy?.PlanetById(astroId);
        if (planet?.data == null || length <= 0) return false;
        return planet.data.QueryHeight(point.normalized) >= point.magnitude - 0.2f;
    }
}
public class SkillSystem
{
    public SpaceSector sector;
    public PlanetFactory[] astroFactories;
}
public class DysonSphere
{
    public StarData starData;
    public int rocketTargets;
    /// <summary>Stand-in: rockets fly from the star's planets (its first ten astros) to the sphere.</summary>
    public void RocketGameTick(AstroData[] astros)
    {
        int starAstro = starData.astroId;
        rocketTargets = 0;
        for (int j = starAstro + 1; j < starAstro + 10; j++)
            if (astros[j].uRadius > 0f) rocketTargets++;
    }
    public float minOrbitRadius;
    public float maxOrbitRadius;
    public float defOrbitRadius;
    public float avoidOrbitRadius;
    public float gravity;
    public long energyGenPerSail;
    public long energyGenPerNode;
    public long energyGenPerFrame;
    public long energyGenPerShell;
    /// <summary>Stand-in: a sphere's orbit range lies outside the star's physics radius, it avoids the innermost planet's orbit and its yields follow the star's dyson luminosity.</summary>
    public void Init(GameData data, StarData star)
    {
        starData = star;
        minOrbitRadius = star.physicsRadius * 1.5f;
        maxOrbitRadius = star.physicsRadius * 40f;
        defOrbitRadius = (minOrbitRadius + maxOrbitRadius) * 0.5f;
        avoidOrbitRadius = float.MaxValue;
        foreach (PlanetData planet in star.planets)
            if (planet.orbitAroundPlanet == null) avoidOrbitRadius = Math.Min(avoidOrbitRadius, planet.orbitRadius * 40000f);
        energyGenPerSail = (long)(400 * star.dysonLumino);
        energyGenPerNode = (long)(1500 * star.dysonLumino);
        energyGenPerFrame = (long)(1500 * star.dysonLumino);
        energyGenPerShell = (long)(300 * star.dysonLumino);
    }
}
public class UniverseSimulator : MonoBehaviour
{
    public GalaxyData galaxyData;
    public StarSimulator starPrefab;
    public StarSimulator[] starSimulators = new StarSimulator[0];
    public void OnGameEnd() { foreach (StarSimulator star in starSimulators) if (star != null) star.gameObject.SetActive(false); }
    public void OnGameShut() { foreach (StarSimulator star in starSimulators) if (star != null) Destroy(star.gameObject); starSimulators = new StarSimulator[0]; }
    /// <summary>Stand-in: each tick places every star relative to the player.</summary>
    public void GameTick(double time)
    {
        Player player = GameMain.mainPlayer;
        VectorLF3 playerUPos = player != null ? player.uPosition : VectorLF3.zero;
        foreach (StarSimulator star in starSimulators)
            if (star != null) star.UpdateUniversalPosition(Vector3.zero, playerUPos, Vector3.zero, Quaternion.identity);
    }
    public static void VirtualMapping(double x, double y, double z, Vector3 center, out Vector3 pos, out double scale, double factor) { pos = new Vector3((float)(x / factor), (float)(y / factor), (float)(z / factor)) - center; scale = 1.0 / factor; }
}
public class StarSimulator : MonoBehaviour
{
    public StarData starData;
    public UniverseSimulator universeSimulator;
    public Light sunLight;
    public Renderer sunFlare;
    public BlackHoleSimulator blackHole;
    public NeutronStarSimulator neutronStar;
    public void SetStarData(StarData star) { starData = star; }
    public float runtimeLuminosity;
    /// <summary>Stand-in: places the star relative to the player and sets its brightness; the local star shines at full strength.</summary>
    public void UpdateUniversalPosition(Vector3 playerLPos, VectorLF3 playerUPos, Vector3 cameraPos, Quaternion cameraRot)
    {
        VectorLF3 offset = starData.uPosition - playerUPos;
        float luminosity = starData.luminosity;
        if (starData != GameMain.localStar) luminosity *= 0.5f;
        runtimeLuminosity = luminosity;
        transform.position = (Vector3)(offset * 0.00025) - cameraPos;
    }
    /// <summary>Stand-in: publishes the sun direction of the natural light and of the star itself.</summary>
    private void LateUpdate()
    {
        Vector3 natural = sunLight != null ? sunLight.transform.forward : Vector3.forward;
        Vector3 studio = transform.forward;
        Shader.SetGlobalVector("_Global_SunDir", new Vector4(natural.x, natural.y, natural.z, 0f));
        Shader.SetGlobalVector("_Global_StudioSunDir", new Vector4(studio.x, studio.y, studio.z, 0f));
    }
}
public class PlanetSimulator : MonoBehaviour
{
    public PlanetData planetData;
    public Material atmoMat;
    public Material atmoMatLate;
    public Vector4 atmoMatRadiusParam;
    public Vector3 sunDirection;
    public void SetPlanetData(PlanetData planet) { planetData = planet; }
    /// <summary>Stand-in: places the planet relative to the player and points its light away from its star.</summary>
    public void UpdateUniversalPosition(Vector3 playerLPos, VectorLF3 playerUPos, Vector3 cameraPos)
    {
        transform.position = (Vector3)((planetData.uPosition - playerUPos) * 0.00025) - cameraPos;
        LateRefresh();
    }
    public void LateRefresh()
    {
        VectorLF3 star = planetData.star != null ? planetData.star.uPosition : VectorLF3.zero;
        sunDirection = (Vector3)(planetData.uPosition - star).normalized;
    }
}
public class Player
{
    public int inhandItemId;
    public PlayerNavigation navigation;
    public int planetId;
    public PlanetData planetData;
    public PlayerController controller { get; set; }
    public bool isAlive = true;
    public bool sailing;
    public bool warping { get; set; }
    public bool fastTravelling;
    public VectorLF3 uPosition;
    public VectorLF3 uVelocity;
    public Vector3 position;
    public int inhandItemCount;
}
public class PlayerController
{
    public CommandState cmd;
    public Player player;
    public GameData gameData;
    public VectorLF3 universalGravity;
    public PlayerAction_Build actionBuild;
    /// <summary>Stand-in: the local star pulls the player, never harder than at its physics radius; no pull in dnd mode.</summary>
    public void ApplyGravity()
    {
        StarData star = gameData?.localStar;
        if (star == null) { universalGravity = VectorLF3.zero; return; }
        VectorLF3 offset = star.uPosition - player.uPosition;
        double distance = offset.magnitude;
        double clamped = distance < star.physicsRadius ? star.physicsRadius : distance;
        VectorLF3 gravity = offset.normalized * (star.mass * 1000.0 / (clamped * clamped));
        if (PlayerMove_Sail.dndMode) gravity = VectorLF3.zero;
        universalGravity = gravity;
    }
    public float groundHeight;
    /// <summary>Stand-in: the ground under the player is the planet's terrain height, scaled with the planet.</summary>
    public void UpdatePhysicsDirect()
    {
        PlanetData planet = gameData?.localPlanet;
        if (planet?.data == null || player == null) return;
        groundHeight = planet.data.QueryModifiedHeight(player.position) * gameData.localPlanet.scale;
    }
}
public class PlayerMove_Sail : PlayerAction
{
    public static bool dndMode;
    public PlayerController controller;
    public VectorLF3 uForce;
    public VectorLF3 visual_uvel;
    public double input_aff_1;
    public double input_aff_2;
    public SailPoser sailPoser;
    /// <summary>
    /// Stand-in: one sailing tick. The visual velocity is taken against the frame, planets and the
    /// local star hold the player off their surfaces, and near the local star (not warping) the
    /// sail is pulled toward its orbit and turned to face it.
    /// </summary>
    public void GameTick(long timei)
    {
        if (!player.sailing) return;
        VectorLF3 frame = VectorLF3.zero;
        StarData star = GameMain.localStar;
        visual_uvel = player.uVelocity - frame;
        VectorLF3 position = player.uPosition;
        VectorLF3 velocity = player.uVelocity + uForce;
        uForce = VectorLF3.zero;
        PlanetData planet = GameMain.localPlanet;
        if (planet != null)
        {
            SoftLimit(planet.uPosition, planet.realRadius, planet.realRadius + 100.0, 1f, ref position, ref velocity);
            if (planet.orbitAroundPlanet != null)
                SoftLimit(planet.orbitAroundPlanet.uPosition, planet.orbitAroundPlanet.realRadius, planet.orbitAroundPlanet.realRadius + 100.0, 1f, ref position, ref velocity);
        }
        if (star != null && !player.warping)
            velocity = velocity + (star.uPosition - position).normalized * (input_aff_1 * 0.01);
        if (star != null && !player.warping)
            sailPoser?.FaceTowards(star.uPosition - position);
        if (star != null)
            SoftLimit(star.uPosition, star.viewRadius, star.viewRadius * 1.5, 1f, ref position, ref velocity);
        player.uPosition = position + velocity * 0.016666666666666666;
        player.uVelocity = velocity;
    }
    /// <summary>Stand-in: inside softRadius the velocity is pushed outward; inside hitRadius the position is put back on it.</summary>
    public void SoftLimit(VectorLF3 center, double hitRadius, double softRadius, float strength, ref VectorLF3 position, ref VectorLF3 velocity)
    {
        VectorLF3 offset = position - center;
        double distance = offset.magnitude;
        if (distance >= softRadius || distance <= 0.0) return;
        VectorLF3 outward = offset / distance;
        if (distance < hitRadius) position = center + outward * hitRadius;
        velocity = velocity + outward * ((softRadius - distance) / softRadius * strength);
    }
    public void UseSailEnergy(ref VectorLF3 change, double ratio) { }
    public void UseSailEnergy(ref VectorLF3 change, double dt, double ratio) { }
    public void ThrowSolarSailLogic_Sandbox() { }
}
public class PlayerMove_Fly
{
    public Player player;
    public float currentAltitude;
    public bool walking;
    /// <summary>Stand-in: flying low over ground (under 3 above it) switches to walking.</summary>
    public void GameTick(long timei)
    {
        if (player == null) return;
        if (currentAltitude < 3f) walking = true;
    }
}
public class RaycastLogic
{
    public PlanetData planet;
    public Ray ray;
    public bool hitSomething;
    public Vector3 hitPoint;
    /// <summary>Stand-in: each tick the pointer ray picks what it meets within 480.</summary>
    public void GameTick()
    {
        float pickDistance = 480f;
        hitSomething = Physics.Raycast(ray, out RaycastHit hit, pickDistance, -1, QueryTriggerInteraction.Collide);
        hitPoint = hitSomething ? hit.point : ray.origin + ray.direction * pickDistance;
    }
}
public class NearColliderLogic
{
    public PlanetData planet;
    public int GetVeinsInAreaNonAlloc(Vector3 center, float radius, ref int[] veinIds) { return 0; }
}
public class GraticulePoser
{
    public float planetRadius = 200f;
    public float altitude;
    public float altitudeWanted;
    public float altitudeMin;
    public float altitudeMax;
}
public enum EBuildCondition { Ok = 0, NeedResource = 11, OutOfReach = 17, NeedEquator = 38 }
public class BuildPreview
{
    public EBuildCondition condition;
    public PrefabDesc desc;
    public int filterId;
    public Vector3 lpos;
    public Quaternion lrot = Quaternion.identity;
    public Vector3 lpos2;
    public BuildPreview output;
}
public class BuildTool
{
    public PlanetData planet;
    public PlanetFactory factory;
    public Vector3 cursorTarget;
    public static int[] _tmp_ids = new int[1024];
    /// <summary>Stand-in: orbital collectors on a giant must sit within a tenth of its radius of the equator.</summary>
    protected static bool NeedsEquator(BuildPreview preview, PlanetData planet) => preview.desc != null && preview.desc.isCollectStation && planet != null && planet.type == EPlanetType.Gas;
}
public class BuildTool_Click : BuildTool
{
    public Vector3 castGroundPos;
    public bool castGround;
    /// <summary>Stand-in: the click cursor hits the planet's surface sphere along the camera ray.</summary>
    public void UpdateRaycast(Ray ray)
    {
        float surface = planet.realRadius;
        castGround = Phys.RayCastSphere(ray.origin, ray.direction, 1000f, Vector3.zero, surface);
        castGroundPos = ray.origin.normalized * surface;
    }
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    public void CreatePrebuilds() { }
    /// <summary>
    /// Stand-in: orbital collectors on a giant must sit within a tenth of its radius of the
    /// equator, and a miner needs a vein in reach (query radius 18 for large miners, 12 for small
    /// ones). The preview sits in slot 10 and its pose in slot 15, as in the game's method, which
    /// the plug-in's transpilers check; the spare slots hold nothing.
    /// </summary>
    public bool CheckBuildConditions()
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        BuildPreview preview = null;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        Pose pose = default;
        float radius = planet != null ? planet.realRadius : 200f;
        bool ok = true;
        NearColliderLogic colliders = planet?.physics?.nearColliderLogic;
        for (int p = 0; p < buildPreviews.Count; p++)
        {
            preview = buildPreviews[p];
            preview.condition = EBuildCondition.Ok;
            float ground = planet.realRadius;
            float height = preview.lpos.magnitude - planet.realRadius;
            if (height > planet.realRadius * 0.5f || ground <= 0f)
            {
                preview.condition = EBuildCondition.OutOfReach;
                ok = false;
            }
            pose = new Pose(preview.lpos, preview.lrot);
            if (NeedsEquator(preview, planet) && Mathf.Abs(cursorTarget.y) > radius * 0.1f)
            {
                preview.condition = EBuildCondition.NeedEquator;
                ok = false;
            }
            if (preview.desc == null || !preview.desc.veinMiner || colliders == null) continue;
            Vector3 center = pose.position + pose.forward * (preview.desc.isVeinCollector ? 6f : 2f);
            int count = preview.desc.isVeinCollector
                ? colliders.GetVeinsInAreaNonAlloc(center, 18f, ref _tmp_ids)
                : colliders.GetVeinsInAreaNonAlloc(center, 12f, ref _tmp_ids);
            bool firstInRange = count > 0 && MinerComponent.IsTargetVeinInRange(factory.veinPool[_tmp_ids[0]].pos, pose, preview.desc);
            int inRange = firstInRange ? 1 : 0;
            for (int k = 1; k < count; k++)
                if (MinerComponent.IsTargetVeinInRange(factory.veinPool[_tmp_ids[k]].pos, pose, preview.desc)) inRange++;
            if (inRange == 0)
            {
                preview.condition = EBuildCondition.NeedResource;
                ok = false;
            }
        }
        return ok && spare0 == 0;
    }
}
public class BuildTool_Path : BuildTool
{
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    public Vector3 startPos;
    /// <summary>Stand-in: a belt path from its start to the cursor, one preview per unit step along the surface.</summary>
    public void DeterminePreviews()
    {
        buildPreviews.Clear();
        Vector3 from = startPos.normalized * planet.realRadius;
        Vector3 to = cursorTarget.normalized * planet.realRadius;
        int steps = Mathf.Max(1, Mathf.CeilToInt((to - from).magnitude));
        for (int i = 0; i <= steps; i++) buildPreviews.Add(new BuildPreview { lpos = Vector3.Lerp(from, to, i / (float)steps) });
    }
    /// <summary>Stand-in: each path preview must lie within 20 of the surface, not above 40 of it and at most 3 from its neighbour.</summary>
    public bool CheckBuildConditions()
    {
        bool ok = true;
        float surface = planet.realRadius;
        float floor = planet.realRadius - 20f;
        float ceiling = planet.realRadius + 40f;
        for (int i = 0; i < buildPreviews.Count; i++)
        {
            BuildPreview preview = buildPreviews[i];
            float height = preview.lpos.magnitude;
            preview.condition = EBuildCondition.Ok;
            if (height < floor || height > ceiling || Mathf.Abs(height - planet.realRadius) > 20f) { preview.condition = EBuildCondition.OutOfReach; ok = false; }
            if (i > 0 && (preview.lpos.normalized * planet.realRadius - buildPreviews[i - 1].lpos.normalized * planet.realRadius).magnitude > 3f) { preview.condition = EBuildCondition.OutOfReach; ok = false; }
            if (surface <= 0f || planet.realRadius <= 0f) ok = false;
        }
        return ok;
    }
    /// <summary>Stand-in: the width of a grid cell where a path runs: the latitude circle's circumference over its cells, blending into the polar meridian width (1.254) near the pole.</summary>
    public float GetGridWidth(Vector3 begin, Vector3 end)
    {
        Vector3 dir = ((begin + end) * 0.5f).normalized;
        float lat = Mathf.Abs(dir.y);
        if (lat > 0.999f) return 1.254f;
        int lngSegments = BlueprintUtils.GetLongitudeSegmentCount(dir, 200) * 5;
        float circle = Mathf.Pow(1f - lat * lat, 0.5f) * 200f / 1256.6371f;
        float keep = Mathf.Clamp01((0.999f - lat) * 10f);
        float width = circle * 6.2831855f * 200f / Mathf.Max(1, lngSegments) * keep;
        return width + (1f - keep) * 1.254f;
    }
}
public class BuildTool_Addon : BuildTool
{
    public BuildPreview addonPreview = new BuildPreview();
    public Vector3 castGroundPos;
    /// <summary>Stand-in: an add-on's cursor sits on the foundation plane, 0.2 above the surface.</summary>
    public void UpdateRaycast(Ray ray)
    {
        castGroundPos = ray.origin.normalized * (planet.realRadius + 0.2f);
    }
    /// <summary>Stand-in: an add-on must sit on or above the foundation plane (0.2 above the surface) and not far above the surface.</summary>
    public bool CheckBuildConditions()
    {
        float height = addonPreview.lpos.magnitude;
        float lower = planet.realRadius + 0.2f;
        float depth = height - planet.realRadius;
        float ceiling = depth * 0.5f + planet.realRadius;
        Vector3 shape = SpraycoaterComponent.GetReshapeData(addonPreview.lpos, addonPreview.lrot);
        if (shape.sqrMagnitude < 1e-6f) addonPreview.condition = EBuildCondition.OutOfReach;
        addonPreview.condition = height < lower - 0.01f || height > ceiling + 40f ? EBuildCondition.OutOfReach : EBuildCondition.Ok;
        return addonPreview.condition == EBuildCondition.Ok;
    }
    public int[] defaultParams = new int[4];
    /// <summary>Stand-in: a hand-placed add-on starts with its prefab's charge power.</summary>
    public void SetDefaultParams(int itemId)
    {
        PrefabDesc desc = LDB.items.Select(itemId)?.prefabDesc;
        if (desc == null) return;
        defaultParams[2] = (int)desc.workEnergyPerTick;
    }
}
public class BuildTool_BlueprintPaste : BuildTool
{
    public BlueprintData blueprint;
    public BuildPreview[] bpPool = new BuildPreview[0];
    public int bpCursor;
    public byte[] previewReform;
    public int estReformCount;
    public int estNeedSandCount;
    public EBlueprintPasteResult result;
    private HashSet<int> reformGridIds = new HashSet<int>();
    private Dictionary<int, byte> tmpRemovedDFGBaseRuinIds = new Dictionary<int, byte>();
    /// <summary>Stand-in: the paste needs a reform stage when its foundations change the ground or need sand.</summary>
    public void CalculateReformData()
    {
        reformGridIds.Clear();
        DetermineReforms();
        for (int i = 0; i < estReformCount; i++) reformGridIds.Add(i);
        result = estReformCount > 0 || estNeedSandCount > 0 ? EBlueprintPasteResult.Stage : EBlueprintPasteResult.Success;
    }
    public bool castGround;
    public Vector3 castGroundPos;
    /// <summary>Stand-in: the paste cursor is where the camera ray meets the ground, at most 400 away.</summary>
    public void UpdateRaycast(Ray ray)
    {
        RaycastHit hit;
        castGround = Physics.Raycast(ray, out hit, 400f, 1 << 8, QueryTriggerInteraction.Collide);
        if (castGround) castGroundPos = hit.point;
    }
    /// <summary>
    /// Stand-in: as the click tool, for each pasted building; a miner's veins are measured from
    /// its large (slot 34) or small (slot 44) collection centre. The preview sits in slot 15 and
    /// its pose in slot 20, as in the game's method, which the plug-in's transpilers check; the
    /// spare slots hold nothing.
    /// </summary>
    public bool CheckBuildConditions()
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        BuildPreview preview = null;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        Pose pose = default;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        Vector3 largeCenter = Vector3.zero;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        int spare42 = 0;
        int spare43 = 0;
        Vector3 smallCenter = Vector3.zero;
        float radius = planet != null ? planet.realRadius : 200f;
        bool ok = true;
        NearColliderLogic colliders = planet?.physics?.nearColliderLogic;
        for (int i = 0; i < bpCursor; i++)
        {
            preview = bpPool[i];
            preview.condition = EBuildCondition.Ok;
            float ground = planet.realRadius;
            float height = preview.lpos.magnitude - planet.realRadius;
            float top = planet.realRadius + 40f;
            float bottom = planet.realRadius - 20f;
            Vector3 shape = preview.desc != null && preview.desc.isSpraycoater ? SpraycoaterComponent.GetReshapeData(preview.lpos, preview.lrot) : preview.lpos;
            if (shape.sqrMagnitude < 1e-6f)
            {
                preview.condition = EBuildCondition.OutOfReach;
                ok = false;
            }
            float dx = preview.lpos2.x - preview.lpos.x;
            float dz = preview.lpos2.z - preview.lpos.z;
            float minimum = preview.desc != null && preview.desc.isInserter ? 1.5f : 0f;
            if (Mathf.Sqrt(dx * dx + dz * dz) < minimum)
            {
                preview.condition = EBuildCondition.OutOfReach;
                ok = false;
            }
            if (preview.output != null && (preview.output.lpos - preview.lpos).sqrMagnitude > 5.3f)
            {
                preview.condition = EBuildCondition.OutOfReach;
                ok = false;
            }
            if (preview.desc != null && preview.desc.isInserter && preview.lpos.magnitude < planet.realRadius - 0.1f)
            {
                preview.condition = EBuildCondition.OutOfReach;
                ok = false;
            }
            if (height > planet.realRadius * 0.5f || ground <= 0f || preview.lpos.magnitude > top || preview.lpos.magnitude < bottom)
            {
                preview.condition = EBuildCondition.OutOfReach;
                ok = false;
            }
            pose = new Pose(preview.lpos, preview.lrot);
            if (NeedsEquator(preview, planet) && Mathf.Abs(cursorTarget.y) > radius * 0.1f)
            {
                preview.condition = EBuildCondition.NeedEquator;
                ok = false;
            }
            float stackHeight = preview.lpos.magnitude - 200.2f;
            if (stackHeight > 40f)
            {
                preview.condition = EBuildCondition.OutOfReach;
                ok = false;
            }
            if (preview.desc == null || !preview.desc.veinMiner || colliders == null) continue;
            largeCenter = pose.position + pose.forward * 6f;
            smallCenter = pose.position + pose.forward * 2f;
            int count = preview.desc.isVeinCollector
                ? colliders.GetVeinsInAreaNonAlloc(largeCenter, 18f, ref _tmp_ids)
                : colliders.GetVeinsInAreaNonAlloc(smallCenter, 12f, ref _tmp_ids);
            int inRange = 0;
            for (int k = 0; k < count; k++)
            {
                Vector3 offset = preview.desc.isVeinCollector
                    ? factory.veinPool[_tmp_ids[k]].pos - largeCenter
                    : factory.veinPool[_tmp_ids[k]].pos - smallCenter;
                if (offset.sqrMagnitude <= (preview.desc.isVeinCollector ? 324f : 144f)) inRange++;
            }
            if (inRange == 0)
            {
                preview.condition = EBuildCondition.NeedResource;
                ok = false;
            }
        }
        return ok && spare0 == 0;
    }
    public bool usePalette;
    public void CreatePrebuilds() { }
    /// <summary>Stand-in: the pasted blueprint's foundations level the ground to 0.2 above the radius (heights in centimetres).</summary>
    public int DetermineReforms()
    {
        int level = (int)(planet.realRadius * 100f);
        estReformCount = 0;
        for (int i = 0; i < bpCursor; i++) if (bpPool[i].desc != null && bpPool[i].lpos.magnitude * 100f > level) estReformCount++;
        return estReformCount;
    }
    public int ComputeFlattenTerrainReform(Vector3 pos, float reach)
    {
        float radius = planet.realRadius;
        return FlattenCost(pos, reach, planet.realRadius * 100f, Mathf.RoundToInt((radius + 0.2f) * 100f));
    }
    public bool TryComputeFlattenTerrainReform(Vector3 pos, float reach)
    {
        float radius = planet.realRadius;
        estNeedSandCount = FlattenCost(pos, reach, planet.realRadius * 100f, Mathf.RoundToInt((radius + 0.2f) * 100f));
        return estNeedSandCount >= 0;
    }
    public bool TryComputeFlattenTerrainReformOnOrigin(Vector3 pos, float reach)
    {
        float radius = planet.realRadius;
        estNeedSandCount = FlattenCost(Vector3.zero + pos, reach, planet.realRadius * 100f, Mathf.RoundToInt((radius + 0.2f) * 100f));
        return estNeedSandCount >= 0;
    }
    private int FlattenCost(Vector3 pos, float reach, float scale, int target)
    {
        PlanetRawData data = planet.data;
        int sand = 0;
        for (int i = 0; i < data.dataLength; i++)
            if ((data.vertices[i] * (scale / 100f) - pos).sqrMagnitude < reach * reach) sand += Math.Abs(data.heightData[i] - target);
        return sand;
    }
}
public enum EBlueprintPasteResult { Success, Stage, SandCheck }
public class BlueprintData
{
    public BlueprintBuilding[] buildings = new BlueprintBuilding[0];
    public BPReformData reformData;
    public float[] heights = new float[0];
}
public struct Bomb_EMCapsule
{
    public int nearPlanetAstroId;
    public VectorLF3 uPos;
    public VectorLF3 uVel;
    public float blastRadius1;
    public bool exploded;
    public bool grounded;
    public bool burst;
    public int life;
    public int hits;
    /// <summary>
    /// Stand-in: an EM capsule. The bomb falls toward the nearest planet; near it (800) drag
    /// grows, under 210 it samples the ground, a solid (shell at most 600) planet stops it, and it
    /// bursts in the ground band (200 less its blast radius to 250). Its locals sit in the game
    /// method's slots (galaxy 3, astro 94, radius 95, distance 97), which the plug-in's transpilers
    /// check; the spare slots hold nothing.
    /// </summary>
    public void TickSkillLogic(SkillSystem skillSystem, long time)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        GalaxyData galaxy = skillSystem.sector.galaxy;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        int spare42 = 0;
        int spare43 = 0;
        int spare44 = 0;
        int spare45 = 0;
        int spare46 = 0;
        int spare47 = 0;
        int spare48 = 0;
        int spare49 = 0;
        int spare50 = 0;
        int spare51 = 0;
        int spare52 = 0;
        int spare53 = 0;
        int spare54 = 0;
        int spare55 = 0;
        int spare56 = 0;
        int spare57 = 0;
        int spare58 = 0;
        int spare59 = 0;
        int spare60 = 0;
        int spare61 = 0;
        int spare62 = 0;
        int spare63 = 0;
        int spare64 = 0;
        int spare65 = 0;
        int spare66 = 0;
        int spare67 = 0;
        int spare68 = 0;
        int spare69 = 0;
        int spare70 = 0;
        int spare71 = 0;
        int spare72 = 0;
        int spare73 = 0;
        int spare74 = 0;
        int spare75 = 0;
        int spare76 = 0;
        int spare77 = 0;
        int spare78 = 0;
        int spare79 = 0;
        int spare80 = 0;
        int spare81 = 0;
        int spare82 = 0;
        int spare83 = 0;
        int spare84 = 0;
        int spare85 = 0;
        int spare86 = 0;
        int spare87 = 0;
        int spare88 = 0;
        int spare89 = 0;
        int spare90 = 0;
        int spare91 = 0;
        int spare92 = 0;
        int spare93 = 0;
        int astro = nearPlanetAstroId;
        double radius = 0.0;
        int spare96 = 0;
        double distance = 0.0;
        {
            // The bomb falls toward the nearest of its star's first eight planets.
            int starAstro = astro / 100 * 100;
            double best = double.MaxValue;
            for (int j = starAstro + 1; j <= starAstro + 8; j++)
            {
                PlanetData candidate = galaxy.PlanetById(j);
                if (candidate == null) continue;
                double gap = (uPos - candidate.uPosition).sqrMagnitude;
                if (gap < best) { best = gap; astro = j; }
            }
            nearPlanetAstroId = astro;
        }
        PlanetData planet = galaxy.PlanetById(astro);
        radius = planet != null ? planet.realRadius : 0.0;
        VectorLF3 center = planet != null ? planet.uPosition : VectorLF3.zero;
        distance = (uPos - center).magnitude;
        double shell = planet != null && planet.type == EPlanetType.Gas ? 800.0 : radius;
        double drag = 0.0;
        if (distance < 800.0) drag = 10.0 * (800.0 - distance);
        uVel = uVel * (1.0 - drag * 1e-6);
        if (distance < 210.0) grounded = true;
        if (shell <= 600.0) { if (grounded) uVel = VectorLF3.zero; }
        float altitude = (float)distance;
        if (!exploded && altitude < 270f) exploded = true;
        if (altitude > 200f - blastRadius1 && altitude < 250f) burst = true;
        uPos = uPos + uVel * (1.0 / 60.0);
        life -= spare0 + spare96;
    }
    /// <summary>Stand-in: the capsule's field reaches the planet's objects between its surface (200) and 270 units out.</summary>
    public void BombFactoryObjects(SkillSystem skillSystem, float radius, ref Vector3 center)
    {
        PlanetFactory factory = skillSystem.astroFactories?[nearPlanetAstroId];
        if (factory == null) return;
        float surface = 200f;
        float ceiling = 270f;
        hits = 0;
        for (int i = 1; i < factory.entityCursor; i++)
        {
            float height = factory.entityPool[i].pos.magnitude;
            if (factory.entityPool[i].id == i && height >= surface - 5f && height <= ceiling && (factory.entityPool[i].pos - center).magnitude <= radius) hits++;
        }
    }
}
public class StarGraphNode
{
    public int index;
    public VectorLF3 pos;
    public List<StarGraphNode> conns = new List<StarGraphNode>();
}
public enum EObjectType { Entity, Prebuild, Vein, Vegetable }
public enum EMinerType { None, Water, Vein, Oil }
public enum EAddonType { None, Belt, Storage }
public enum ECommand { None, Build }
public enum EBlueprintMode { None, Copy, Paste }
public enum EAggressiveLevel { Dummy, Passive, Torpid, Normal, Sharp, Rampage }
public enum ESpaceGuideType { None, Star, Planet }
public struct AnimData { public float time; public uint state; }
public struct SignData { public uint signType; public uint iconId0; public float x; public float y; public float z; }
public struct TrashData { public VectorLF3 uPos; public VectorLF3 uVel; public int nearPlanetId; public int itemId; public int count; public int life; public bool landed; }
public struct VegeData { public int id; public Vector3 pos; }
public struct SkillTarget { public int id; public int astroId; }
public struct CourierData { public Vector3 begin; public Vector3 end; public float t; public float maxt; public int direction; public int endId; public int itemId; public int itemCount; }
public struct DeliveryLogisticOrder { public int otherId; public int itemId; public int thisOrdered; public int otherOrdered; }
public struct CombatStat { public int hp; public int hpMax; }
public struct SupplyDemandPair { public int supplyId; public int demandId; }
public struct DFCarrierData { public VectorLF3 upos; public int astroId; }
public struct RCHCPU { public Vector3 point; public float dist; }
public struct CombatUpgradeData { public float kineticDamageScale; }
public struct PowerConsumerComponent { public int id; public long workEnergyPerTick; public Vector3 plugPos; public float plugAlt; }
public struct SpraycoaterComponent { public int id; public int entityId; public int incommingBeltId; public int outgoingBeltId; public int cargoBeltId; public int incBeltId; public static Vector3 GetReshapeData(Vector3 pos, Quaternion rot) => pos + rot * Vector3.forward; public Vector3[] shapePoints; public Vector3 poleAnchor;
    /// <summary>Stand-in: lays the coater's twelve belt contact points on the 200 sphere around its reshaped centre; at a pole the anchor is the pole itself.</summary>
    public void Reshape(PlanetFactory factory, AnimData[] animPool)
    {
        if (shapePoints == null) shapePoints = new Vector3[12];
        EntityData entity = factory.entityPool[entityId];
        Vector3 centre = GetReshapeData(entity.pos, entity.rot);
        Vector3 right = entity.rot * Vector3.right;
        Vector3 forward = entity.rot * Vector3.forward;
        poleAnchor = centre.y >= 0f ? new Vector3(0f, 200f, 0f) : new Vector3(0f, -200f, 0f);
        shapePoints[0] = (centre + right * -1.5f + forward * -1f).normalized * 200f;
        shapePoints[1] = (centre + right * -0.5f + forward * -1f).normalized * 200f;
        shapePoints[2] = (centre + right * 0.5f + forward * -1f).normalized * 200f;
        shapePoints[3] = (centre + right * 1.5f + forward * -1f).normalized * 200f;
        shapePoints[4] = (centre + right * -1.5f + forward * 0f).normalized * 200f;
        shapePoints[5] = (centre + right * -0.5f + forward * 0f).normalized * 200f;
        shapePoints[6] = (centre + right * 0.5f + forward * 0f).normalized * 200f;
        shapePoints[7] = (centre + right * 1.5f + forward * 0f).normalized * 200f;
        shapePoints[8] = (centre + right * -1.5f + forward * 1f).normalized * 200f;
        shapePoints[9] = (centre + right * -0.5f + forward * 1f).normalized * 200f;
        shapePoints[10] = (centre + right * 0.5f + forward * 1f).normalized * 200f;
        shapePoints[11] = (centre + right * 1.5f + forward * 1f).normalized * 200f;
    } }
public struct MinerComponent { public int id; public static bool IsTargetVeinInRange(Vector3 veinPos, Pose pose, PrefabDesc desc) { return (veinPos - pose.position).sqrMagnitude <= 100f; } }
public struct EjectorComponent
{
    public int id;
    public int planetId;
    public int orbitId;
    public int runtimeOrbitId;
    public bool autoOrbit;
    public int bulletCount;
    public int targetState;
    public double targetDist;
    public Vector3 localPosN;
    public int time;
    public int chargeSpend;
    /// <summary>
    /// Stand-in: aims along the planet's up direction at the chosen orbit and checks that the
    /// launch segment keeps 120 units clear of the star's other planets; a blocked or empty
    /// launcher holds fire.
    /// </summary>
    public void InternalUpdate(float power, long tick, DysonSwarm swarm, AstroData[] astroPoses, AnimData[] animPool, int[] consumeRegister)
    {
        float speed = power * 0.5f + 0.5f;
        int orbit = autoOrbit ? runtimeOrbitId : orbitId;
        SailOrbit[] orbits = swarm.orbits;
        bool ready = orbit > 0 && orbit < orbits.Length;
        int starAstroId = planetId / 100 * 100;
        AstroData planetPose = astroPoses[planetId];
        AstroData starPose = astroPoses[starAstroId];
        VectorLF3 start = planetPose.uPos + Maths.QRotateLF(planetPose.uRot, (VectorLF3)localPosN);
        VectorLF3 up = Maths.QRotateLF(planetPose.uRot, (VectorLF3)localPosN.normalized);
        double orbitRadius = ready ? orbits[orbit].radius : 0.0;
        VectorLF3 orbitCenter = starPose.uPos;
        double height = Math.Sqrt(VectorLF3.Dot(start - orbitCenter, start - orbitCenter));
        VectorLF3 manualDirection = up;
        double manualDist = orbitRadius - height;
        double manualCos = height > 0.0 ? VectorLF3.Dot(manualDirection, start - orbitCenter) / height : 1.0;
        VectorLF3 toCenter = orbitCenter - start;
        double reach = toCenter.magnitude + orbitRadius;
        double sin = Math.Sqrt(Math.Max(0.0, 1.0 - manualCos * manualCos));
        double slack = reach - manualDist;
        int sailCount = ready ? orbits[orbit].count : 0;
        VectorLF3 autoDirection = up + toCenter.normalized * sin;
        double autoDist = manualDist + slack * sin;
        double clearance = 0.0;
        bool blocked = false;
        for (int j = starAstroId + 1; j <= planetId + 2; j++)
        {
            if (j == planetId || j >= astroPoses.Length || astroPoses[j].uRadius <= 0f) continue;
            VectorLF3 toPlanet = astroPoses[j].uPos - start;
            double along = VectorLF3.Dot(toPlanet, autoDirection);
            if (along > 0.0 && along < autoDist && (toPlanet - autoDirection * along).magnitude < astroPoses[j].uRadius + 120.0)
                blocked = true;
        }
        if (blocked) targetState = 0;
        {
            bool loaded = bulletCount > 0;
            if (autoOrbit)
                targetState = ready && loaded && !blocked ? 1 : 0;
            else
                targetState = ready && loaded && manualDist > clearance ? 1 : 0;
        }
        targetDist = autoOrbit ? autoDist : manualDist;
        if (targetState == 1 && tick % 60 == 0 && sailCount >= 0) { bulletCount--; time = (int)(speed * 100f); chargeSpend += (int)(reach + height); }
    }
}
public struct TurretComponent { public int id; public Vector3 muzzleWPos;
    /// <summary>Stand-in: a turret locks an enemy in range that is less than its range above the planet's surface.</summary>
    public bool CheckEnemyIsInAttackRange(PlanetFactory factory, Vector3 enemyPos, float range)
    {
        Vector3 local = enemyPos;
        float altitude = local.magnitude - 200f;
        return altitude < range && (local - muzzleWPos).sqrMagnitude <= range * range;
    } public Vector3 CalculateMuzzleWorldPosition(float muzzleY, ref EntityData entity) => entity.pos + entity.rot * new Vector3(0f, muzzleY, 0f); }
public struct UnitComponent
{
    public int id;
    public int craftId;
    public bool canFire;
    /// <summary>Stand-in: a unit may fire while its craft is near its star (within 100000).</summary>
    public void UpdateFireCondition(ref CraftData craft, SpaceSector sector, long time)
    {
        canFire = craft.astroId > 0 && craft.pos.magnitude < 100000.0;
    }
    /// <summary>Stand-in: the craft belongs to the planet it orbits or else to its star.</summary>
    public void DetermineCraftAstroId(SpaceSector sector, ref CraftData craft)
    {
        int orbiting = FleetComponent.DetermineOrbitingAstro(sector, ref craft);
        if (orbiting > 0) craft.astroId = orbiting;
    }
    /// <summary>Stand-in: a unit heading for a target inside an astro aims for a point just outside it.</summary>
    public bool GetAstroAvoidanceTargetPos(SpaceSector sector, float speed, int targetAstroId, ref VectorLF3 targetUPos, ref CraftData craft)
    {
        if (targetAstroId <= 0 || targetAstroId >= sector.galaxyAstros.Length) return false;
        VectorLF3 away = targetUPos - sector.galaxyAstros[targetAstroId].uPos;
        double radius = sector.galaxyAstros[targetAstroId].uRadius + speed;
        if (away.magnitude >= radius) return false;
        targetUPos = sector.galaxyAstros[targetAstroId].uPos + away.normalized * radius;
        return true;
    }
    /// <summary>Stand-in: the target is hidden when a planet of the star lies across the line from the craft.</summary>
    public bool IsPlanetaryOcclusion(SpaceSector sector, int starAstroId, ref VectorLF3 targetUPos, ref CraftData craft)
    {
        VectorLF3 direction = targetUPos - craft.pos;
        double length = direction.magnitude;
        for (int astro = starAstroId + 1; astro < starAstroId + 100 && astro < sector.galaxyAstros.Length; astro++)
        {
            float radius = sector.galaxyAstros[astro].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 offset = sector.galaxyAstros[astro].uPos - craft.pos;
            double along = VectorLF3.Dot(offset, direction) / length;
            if (along > 0.0 && along < length && (offset - direction * (along / length)).magnitude < radius) return true;
        }
        return false;
    }
    /// <summary>Stand-in: a laser drone hovers between 212 and 225 from the planet's centre while engaging.</summary>
    public void RunBehavior_Engage_AttackLaser_Ground(PlanetFactory factory, Mecha mecha, PrefabDesc desc, ref CraftData craft, ref CombatSettings settings, ref CombatUpgradeData upgrades)
    {
        float maximum = 225f;
        float minimum = 212f;
        float height = (float)craft.pos.magnitude;
        if (height > maximum) craft.pos = craft.pos.normalized * maximum;
        else if (height < minimum) craft.pos = craft.pos.normalized * minimum;
    }
    /// <summary>Stand-in: a plasma drone hovers between 212 and 225 from the planet's centre while engaging.</summary>
    public void RunBehavior_Engage_AttackPlasma_Ground(PlanetFactory factory, Mecha mecha, PrefabDesc desc, ref CraftData craft, ref CombatSettings settings, ref CombatUpgradeData upgrades)
    {
        float maximum = 225f;
        float minimum = 212f;
        float height = (float)craft.pos.magnitude;
        if (height > maximum) craft.pos = craft.pos.normalized * maximum;
        else if (height < minimum) craft.pos = craft.pos.normalized * minimum;
    }
    /// <summary>Stand-in: a shield drone hovers between 212 and 225 from the planet's centre while engaging.</summary>
    public void RunBehavior_Engage_DefenseShield_Ground(PlanetFactory factory, Mecha mecha, PrefabDesc desc, ref CraftData craft, ref CombatSettings settings, ref CombatUpgradeData upgrades)
    {
        float maximum = 225f;
        float minimum = 212f;
        float height = (float)craft.pos.magnitude;
        if (height > maximum) craft.pos = craft.pos.normalized * maximum;
        else if (height < minimum) craft.pos = craft.pos.normalized * minimum;
    }
}
public struct FleetComponent
{
    public int id;
    /// <summary>Stand-in: a fleet orbits the nearest planet of its star when within 400 of its surface; otherwise it stays with the star.</summary>
    public static int DetermineOrbitingAstro(SpaceSector sector, ref CraftData craft)
    {
        StarData star = sector.galaxy.StarById(craft.astroId / 100);
        if (star == null || star.planetCount == 0) return 0;
        int starAstroId = star.astroId;
        PlanetData planet;
        double distance = 0.0;
        planet = sector.GetNearestPlanet(starAstroId, ref distance, ref craft.pos, true);
        if (distance < planet.realRadius + 400f) return planet.astroId;
        return starAstroId;
    }
}
public struct DFTinderComponent
{
    public int id;
    public int targetHiveAstroId;
    public float progress;
    /// <summary>
    /// Stand-in: a tinder sails toward its target hive, steering around the nearest astro ahead
    /// within a lookahead margin, and is done on arrival. Its locals sit in the game method's slots
    /// (heading 9, position 10, arrived 15, star 19, nearest 31, margin 35, candidate 36, obstacle
    /// 42), which the plug-in's transpilers check; the spare slots hold nothing.
    /// </summary>
    public void TinderSailLogic(SpaceSector sector, AstroData[] astroPoses, AstroData[] galaxyAstros, ref EnemyData enemy, ref AnimData anim)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        Vector3 heading = enemy.vel.normalized;
        VectorLF3 position = enemy.pos;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        bool arrived = false;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        StarData star = sector.galaxy.StarById(enemy.astroId / 100);
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int nearest = -1;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        float margin = 0f;
        int candidate = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        ref AstroData obstacle = ref astroPoses[0];
        float speed = enemy.vel.magnitude;
        margin = 5000f * speed;
        int hostId = star.astroId;
        double nearestDistance = double.MaxValue;
        for (candidate = hostId + 1; candidate < astroPoses.Length && candidate < hostId + 100; candidate++)
        {
            float radius = astroPoses[candidate].uRadius;
            if (radius <= 0f) continue;
            VectorLF3 offset = astroPoses[candidate].uPos - position;
            double along = VectorLF3.Dot(offset, (VectorLF3)heading);
            if (along > 0.0 && along < margin + radius && along < nearestDistance) { nearest = candidate; nearestDistance = along; }
        }
        if (nearest > 0)
        {
            obstacle = ref astroPoses[nearest];
            heading = (heading + (Vector3)(position - obstacle.uPos).normalized).normalized;
        }
        VectorLF3 toTarget = galaxyAstros[targetHiveAstroId].uPos - position;
        arrived = toTarget.magnitude < speed;
        enemy.pos.x = position.x + heading.x * speed;
        enemy.pos.y = position.y + heading.y * speed;
        enemy.pos.z = position.z + heading.z * speed;
        if (arrived) progress = 1f;
        anim.time += spare0;
    }
}
public struct DFGTurretComponent
{
    public int id;
    public Vector3 muzzle;
    public Vector3 aimDirection;
    public bool blocked;
    /// <summary>Stand-in: a base turret's aim is blocked when the 200-long ray meets the ground sphere (197.6).</summary>
    public void Aim(PlanetFactory factory, DFGBaseComponent baseComponent, EnemyBuilderComponent[] builders, EAggressiveLevel level, int targetId)
    {
        blocked = Phys.RayCastSphere(muzzle, aimDirection, 200f, Vector3.zero, 197.6f);
    }
}
public struct EnemyBuilderComponent { public int id; }
public class DFGBaseComponent { }
public class ConstructionModuleComponent
{
    public float reconstructRange = 40f;
    /// <summary>Stand-in: rebuilds at once every prebuild (negative hash id) within the module's range of the player.</summary>
    public void AutoReconstructAllInstantly(PlanetFactory factory, Player player)
    {
        HashSystem hash = factory.hashSystemStatic;
        Vector3 center = player.position;
        float range = reconstructRange;
        hash.GetBucketIdxesInArea(center, range);
        for (int k = 0; k < hash.activeCount; k++)
        {
            int id = hash.activeIds[k];
            if (id < 0 && -id < factory.prebuildCursor) factory.ReconstructTargetFinally(-id);
        }
        hash.ClearActiveBuckets();
    }
}
public class CargoPath { public int id; public int pathLength; public Vector3[] pointPos = new Vector3[0]; public void PresentCargos() { } }
public class BlueprintBuilding { public int index; public int areaIndex; public int modelIndex; public float localOffset_z; public float localOffset_z2; }
public class BPReformData
{
    public int customReformColorMask;
    public Color32[] customReformColors;
}
public class BuildingParameters
{
    public int[] parameters = new int[4];
    /// <summary>Stand-in: pasting copies the charge power (parameter 2) onto the object's dispenser.</summary>
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        DispenserComponent dispenser = factory.transport.dispenserPool[factory.entityPool[objectId].dispenserId];
        if (dispenser == null) return false;
        factory.powerSystem.consumerPool[dispenser.pcId].workEnergyPerTick = parameters[2];
        return true;
    }
    /// <summary>Stand-in: a built prebuild's parameters give its dispenser its charge power (parameter 2).</summary>
    public static void ApplyPrebuildParametersToEntity(int entityId, int recipeId, int filterId, int[] parameters, string paramsString, PlanetFactory factory)
    {
        DispenserComponent dispenser = factory.transport.dispenserPool[factory.entityPool[entityId].dispenserId];
        if (dispenser == null || parameters == null || parameters.Length < 3) return;
        factory.powerSystem.consumerPool[dispenser.pcId].workEnergyPerTick = parameters[2];
    }
}
public class BlueprintUtils
{
    /// <summary>Stand-in: copies the listed objects into a blueprint, each kept as its height above the planet's surface.</summary>
    public static bool GenerateBlueprintData(BlueprintData _blueprintData, PlanetData _planet, int[] _objIds, int _objCount)
    {
        PlanetFactory factory = _planet.factory;
        if (factory == null || _objCount <= 0) return false;
        float surface = _planet.realRadius;
        _blueprintData.heights = new float[_objCount];
        _blueprintData.buildings = new BlueprintBuilding[_objCount];
        for (int i = 0; i < _objCount; i++)
        {
            EntityData entity = factory.entityPool[_objIds[i]];
            _blueprintData.heights[i] = entity.pos.magnitude - _planet.realRadius;
            _blueprintData.buildings[i] = new BlueprintBuilding { index = i, modelIndex = entity.modelIndex, localOffset_z = entity.pos.magnitude - surface };
        }
        return true;
    }
    /// <summary>Stand-in: a pasted building's ends are placed on the surface along their directions.</summary>
    public static void RefreshBuildPreview(PlanetData planet, BuildPreview preview, Vector3 direction, Vector3 direction2)
    {
        preview.lpos = planet.realRadius * direction;
        preview.lpos2 = planet.realRadius * direction2;
    }
    public static float GetLatitudeRad(Vector3 pos) => (float)Math.Asin(Mathf.Clamp(pos.normalized.y, -1f, 1f));
    public static float GetLatitudeRadPerGrid(int segment) => (float)(Math.PI * 2.0 / segment);
    public static int GetLongitudeSegmentCount(float latRad, int segment) => PlanetGrid.DetermineLngSegmentCountFromRad(latRad, segment);
    /// <summary>Stand-in: a direction snapped to the blueprint grid of a segment count, latitudes within half a cell of the equator kept on it.</summary>
    public static Vector3 GetNormalizedDir(Vector3 dir, int segment)
    {
        float lat = GetLatitudeRad(dir);
        float tolerance = GetLatitudeRadPerGrid(200) * 0.5f;
        float step = GetLatitudeRadPerGrid(segment);
        float snapped = Mathf.Abs(lat) < tolerance ? 0f : Mathf.Round(lat / step) * step;
        float lng = Mathf.Atan2(dir.x, dir.z);
        return new Vector3(Mathf.Cos(snapped) * Mathf.Sin(lng), Mathf.Sin(snapped), Mathf.Cos(snapped) * Mathf.Cos(lng));
    }
    public static Vector3 GetNormalizedPos(Vector3 pos, int segment)
    {
        float lat = GetLatitudeRad(pos);
        float tolerance = GetLatitudeRadPerGrid(200) * 0.5f;
        float step = GetLatitudeRadPerGrid(segment);
        float snapped = Mathf.Abs(lat) < tolerance ? 0f : Mathf.Round(lat / step) * step;
        float lng = Mathf.Atan2(pos.x, pos.z);
        return new Vector3(Mathf.Cos(snapped) * Mathf.Sin(lng), Mathf.Sin(snapped), Mathf.Cos(snapped) * Mathf.Cos(lng)) * pos.magnitude;
    }
    public static int GetLongitudeSegmentCount(Vector3 direction, int segment) => GetLongitudeSegmentCount(GetLatitudeRad(direction), segment);
}
public class TrashSystem
{
    public GalaxyData galaxy;
    public TrashData[] trashPool = new TrashData[1];
    public int trashCursor = 1;
    /// <summary>
    /// Stand-in: one piece of trash falls toward its planet; near it (800) drag grows, on the local
    /// planet under 210 it samples the terrain, and on a solid planet (shell over 600 is gas) it
    /// comes to rest. Its locals sit in the game method's slots (astro 6, radius 7, distance 9),
    /// which the plug-in's transpiler checks; the spare slots hold nothing.
    /// </summary>
    public void Gravity(ref TrashData trash, AstroData[] astroPoses, double dt, int localPlanetId, double localRadius, int localAstroId, PlanetRawData localRaw)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int astro = trash.nearPlanetId;
        {
            // Trash falls toward the nearest of its star's first eight planets.
            int starAstro = astro / 100 * 100;
            double best = double.MaxValue;
            for (int j = starAstro + 1; j <= starAstro + 8 && j < astroPoses.Length; j++)
            {
                if (astroPoses[j].uRadius <= 0f) continue;
                double gap = (trash.uPos - astroPoses[j].uPos).sqrMagnitude;
                if (gap < best) { best = gap; astro = j; }
            }
            trash.nearPlanetId = astro;
        }
        double radius = astro > 0 && astro < astroPoses.Length ? astroPoses[astro].uRadius : 0.0;
        int spare8 = 0;
        double distance = 0.0;
        VectorLF3 center = astro > 0 && astro < astroPoses.Length ? astroPoses[astro].uPos : VectorLF3.zero;
        distance = (trash.uPos - center).magnitude;
        double shell = galaxy?.PlanetById(astro)?.type == EPlanetType.Gas ? 800.0 : radius;
        double drag = 0.0;
        if (distance < 800.0) drag = 10.0 * (800.0 - distance);
        trash.uVel = trash.uVel * (1.0 - drag * 1e-6 * dt);
        if (trash.nearPlanetId == localPlanetId && distance < 210.0) trash.landed = localRaw != null;
        if (shell > 600.0) trash.landed = false;
        else if (trash.landed) trash.uVel = VectorLF3.zero;
        trash.uPos = trash.uPos + trash.uVel * dt;
        trash.life -= spare0 + spare8;
    }
    /// <summary>Stand-in: trash dropped on a planet is only kept when it lands below 170 from the centre.</summary>
    public int AddTrashOnPlanet(int itemId, int count, int inc, int objId, PlanetData planet)
    {
        VectorLF3 drop = planet.uPosition;
        if (drop.magnitude < 170.0) return 0;
        return NewTrash(itemId, count, planet.id);
    }
    /// <summary>Stand-in: trash left by a ground enemy, kept like trash dropped on its factory's planet.</summary>
    public int AddTrashFromGroundEnemy(int itemId, int count, int inc, int enemyId, PlanetFactory factory)
    {
        VectorLF3 drop = factory.planet.uPosition;
        if (drop.magnitude < 170.0) return 0;
        return NewTrash(itemId, count, factory.planet.id);
    }
    /// <summary>Stand-in: trash thrown by the player near the local planet.</summary>
    public int AddTrash(int itemId, int count, int inc, int objId, int life)
    {
        int astro = GameMain.localPlanet != null ? GameMain.localPlanet.id : 0;
        PlanetData planet = GameMain.localPlanet;
        VectorLF3 drop = planet != null ? planet.uPosition : VectorLF3.zero;
        if (drop.magnitude < 170.0) return 0;
        return NewTrash(itemId, count, astro);
    }
    private int NewTrash(int itemId, int count, int astroId)
    {
        if (trashCursor >= trashPool.Length) Array.Resize(ref trashPool, trashPool.Length * 2);
        trashPool[trashCursor] = new TrashData { nearPlanetId = astroId, itemId = itemId, count = count };
        return trashCursor++;
    }
}
public class SectorPhysics
{
    /// <summary>Stand-in: a physics block's hash packs the astro slot (low 4 bits) with the block index.</summary>
    public int HashPhysBlock(int astroId, int block) => block << 4 | astroId % 100 & 0x0F;
    public int PossibleAstroIdByHash(int starAstroId, int hash) => starAstroId + (hash & 0x0F);
}
public class PlayerAction { public Player player; }
public class PlayerAction_Build : PlayerAction
{
    public EBlueprintMode blueprintMode;
}
public class PlayerAction_Combat : PlayerAction
{
    public int targetAstroId;
    /// <summary>Stand-in: a hated target can be attacked when it is on one of the local star's astros (the next eight).</summary>
    public bool CanAttackHatredTarget(int astroId)
    {
        int starAstro = player.planetId / 100 * 100;
        for (int j = starAstro; j < starAstro + 8; j++) if (j == astroId) return true;
        return false;
    }
    /// <summary>Stand-in: the automatic target is the first of the local star's astros (the next eight) holding one.</summary>
    public int SearchTarget(AstroData[] astros)
    {
        int starAstro = player.planetId / 100 * 100;
        for (int j = starAstro; j < starAstro + 8; j++) if (astros[j].uRadius > 0f && j != player.planetId) return targetAstroId = j;
        return targetAstroId = 0;
    }
    public int SearchTargetManually(AstroData[] astros, VectorLF3 aim)
    {
        int starAstro = player.planetId / 100 * 100;
        double best = double.MaxValue;
        targetAstroId = 0;
        for (int j = starAstro; j < starAstro + 8; j++)
        {
            if (astros[j].uRadius <= 0f) continue;
            double distance = (astros[j].uPos - aim).sqrMagnitude;
            if (distance < best) { best = distance; targetAstroId = j; }
        }
        return targetAstroId;
    }
    public int previewSteps;
    /// <summary>
    /// Stand-in: the bomb throw preview integrates the throw like a falling bomb (drag near 800, ground
    /// sampling under 210) until it lands. Its locals sit in the game method's slots (astro 17,
    /// radius 18, planet 19, distance 23), which the plug-in's transpiler checks; the spare slots
    /// hold nothing.
    /// </summary>
    public void CalculateBombCurvePoints(ref VectorLF3 start, ref VectorLF3 velocity, long time)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int astro = player.planetId;
        {
            // The throw aims at the nearest of the star's first eight planets to its start.
            int starAstro = astro / 100 * 100;
            double best = double.MaxValue;
            for (int j = starAstro + 1; j <= starAstro + 8; j++)
            {
                PlanetData candidate = GameMain.galaxy?.PlanetById(j);
                if (candidate == null) continue;
                double gap = (start - candidate.uPosition).sqrMagnitude;
                if (gap < best) { best = gap; astro = j; }
            }
        }
        double radius = 0.0;
        PlanetData planet = GameMain.galaxy?.PlanetById(astro);
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        double distance = 0.0;
        radius = planet != null ? planet.realRadius : 0.0;
        VectorLF3 center = planet != null ? planet.uPosition : VectorLF3.zero;
        VectorLF3 point = start;
        VectorLF3 vel = velocity;
        bool landed = false;
        for (previewSteps = 0; previewSteps < 300 && !landed; previewSteps++)
        {
            distance = (point - center).magnitude;
            double drag = 0.0;
            if (distance < 800.0) drag = 10.0 * (800.0 - distance);
            vel = vel * (1.0 - drag * 1e-6);
            if (distance < 210.0) landed = true;
            else point = point + vel * (1.0 / 60.0);
        }
        start = point;
        previewSteps += spare0 + spare20;
    }
}
public class Mecha { }
public struct Bomb_Explosive
{
    public int nearPlanetAstroId;
    public VectorLF3 uPos;
    public VectorLF3 uVel;
    public float blastRadius1;
    public bool exploded;
    public bool grounded;
    public bool burst;
    public int life;
    public int vegeHits;
    /// <summary>
    /// Stand-in: an explosive bomb; it also burns out above 270 past its blast radius. The bomb falls toward the nearest planet; near it (800) drag
    /// grows, under 210 it samples the ground, a solid (shell at most 600) planet stops it, and it
    /// bursts in the ground band (200 less its blast radius to 250). Its locals sit in the game
    /// method's slots (galaxy 3, astro 109, radius 110, distance 112), which the plug-in's transpilers
    /// check; the spare slots hold nothing.
    /// </summary>
    public void TickSkillLogic(SkillSystem skillSystem, long time)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        GalaxyData galaxy = skillSystem.sector.galaxy;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        int spare42 = 0;
        int spare43 = 0;
        int spare44 = 0;
        int spare45 = 0;
        int spare46 = 0;
        int spare47 = 0;
        int spare48 = 0;
        int spare49 = 0;
        int spare50 = 0;
        int spare51 = 0;
        int spare52 = 0;
        int spare53 = 0;
        int spare54 = 0;
        int spare55 = 0;
        int spare56 = 0;
        int spare57 = 0;
        int spare58 = 0;
        int spare59 = 0;
        int spare60 = 0;
        int spare61 = 0;
        int spare62 = 0;
        int spare63 = 0;
        int spare64 = 0;
        int spare65 = 0;
        int spare66 = 0;
        int spare67 = 0;
        int spare68 = 0;
        int spare69 = 0;
        int spare70 = 0;
        int spare71 = 0;
        int spare72 = 0;
        int spare73 = 0;
        int spare74 = 0;
        int spare75 = 0;
        int spare76 = 0;
        int spare77 = 0;
        int spare78 = 0;
        int spare79 = 0;
        int spare80 = 0;
        int spare81 = 0;
        int spare82 = 0;
        int spare83 = 0;
        int spare84 = 0;
        int spare85 = 0;
        int spare86 = 0;
        int spare87 = 0;
        int spare88 = 0;
        int spare89 = 0;
        int spare90 = 0;
        int spare91 = 0;
        int spare92 = 0;
        int spare93 = 0;
        int spare94 = 0;
        int spare95 = 0;
        int spare96 = 0;
        int spare97 = 0;
        int spare98 = 0;
        int spare99 = 0;
        int spare100 = 0;
        int spare101 = 0;
        int spare102 = 0;
        int spare103 = 0;
        int spare104 = 0;
        int spare105 = 0;
        int spare106 = 0;
        int spare107 = 0;
        int spare108 = 0;
        int astro = nearPlanetAstroId;
        double radius = 0.0;
        int spare111 = 0;
        double distance = 0.0;
        {
            // The bomb falls toward the nearest of its star's first eight planets.
            int starAstro = astro / 100 * 100;
            double best = double.MaxValue;
            for (int j = starAstro + 1; j <= starAstro + 8; j++)
            {
                PlanetData candidate = galaxy.PlanetById(j);
                if (candidate == null) continue;
                double gap = (uPos - candidate.uPosition).sqrMagnitude;
                if (gap < best) { best = gap; astro = j; }
            }
            nearPlanetAstroId = astro;
        }
        PlanetData planet = galaxy.PlanetById(astro);
        radius = planet != null ? planet.realRadius : 0.0;
        VectorLF3 center = planet != null ? planet.uPosition : VectorLF3.zero;
        distance = (uPos - center).magnitude;
        double shell = planet != null && planet.type == EPlanetType.Gas ? 800.0 : radius;
        double drag = 0.0;
        if (distance < 800.0) drag = 10.0 * (800.0 - distance);
        uVel = uVel * (1.0 - drag * 1e-6);
        if (distance < 210.0) grounded = true;
        if (shell <= 600.0) { if (grounded) uVel = VectorLF3.zero; }
        float altitude = (float)distance;
        if (!exploded && altitude < 270f) exploded = true;
        if (altitude > 270f + blastRadius1) life -= 1;
        if (altitude > 200f - blastRadius1 && altitude < 250f) burst = true;
        uPos = uPos + uVel * (1.0 / 60.0);
        life -= spare0 + spare111;
    }
    /// <summary>
    /// Stand-in: an explosive hitting the ground band (200 less its blast radius to 250) clears the
    /// vegetation around the impact when it went off below 225.
    /// </summary>
    public void BombFactoryObjects(SkillSystem skillSystem, float height, ref SkillTarget target, ref Vector3 impact)
    {
        PlanetFactory factory = skillSystem.astroFactories?[nearPlanetAstroId];
        if (factory == null) return;
        float altitude = impact.magnitude;
        VegeData[] vegePool = factory.vegePool;
        vegeHits = 0;
        if (altitude > 200f - blastRadius1 && altitude < 250f)
        {
            for (int k = 1; k < vegePool.Length; k++)
            {
                if (height < 225f)
                {
                    ref VegeData vege = ref vegePool[k];
                    if (vege.id != 0 && (vege.pos - impact).sqrMagnitude < blastRadius1 * blastRadius1) { vege = default; vegeHits++; }
                }
            }
        }
    }
}
public struct Bomb_Liquid
{
    public int nearPlanetAstroId;
    public VectorLF3 uPos;
    public VectorLF3 uVel;
    public float blastRadius1;
    public bool exploded;
    public bool grounded;
    public bool burst;
    public int life;
    /// <summary>
    /// Stand-in: a liquid bomb. The bomb falls toward the nearest planet; near it (800) drag
    /// grows, under 210 it samples the ground, a solid (shell at most 600) planet stops it, and it
    /// bursts in the ground band (200 less its blast radius to 250). Its locals sit in the game
    /// method's slots (galaxy 3, astro 94, radius 95, distance 97), which the plug-in's transpilers
    /// check; the spare slots hold nothing.
    /// </summary>
    public void TickSkillLogic(SkillSystem skillSystem, long time)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        GalaxyData galaxy = skillSystem.sector.galaxy;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        int spare35 = 0;
        int spare36 = 0;
        int spare37 = 0;
        int spare38 = 0;
        int spare39 = 0;
        int spare40 = 0;
        int spare41 = 0;
        int spare42 = 0;
        int spare43 = 0;
        int spare44 = 0;
        int spare45 = 0;
        int spare46 = 0;
        int spare47 = 0;
        int spare48 = 0;
        int spare49 = 0;
        int spare50 = 0;
        int spare51 = 0;
        int spare52 = 0;
        int spare53 = 0;
        int spare54 = 0;
        int spare55 = 0;
        int spare56 = 0;
        int spare57 = 0;
        int spare58 = 0;
        int spare59 = 0;
        int spare60 = 0;
        int spare61 = 0;
        int spare62 = 0;
        int spare63 = 0;
        int spare64 = 0;
        int spare65 = 0;
        int spare66 = 0;
        int spare67 = 0;
        int spare68 = 0;
        int spare69 = 0;
        int spare70 = 0;
        int spare71 = 0;
        int spare72 = 0;
        int spare73 = 0;
        int spare74 = 0;
        int spare75 = 0;
        int spare76 = 0;
        int spare77 = 0;
        int spare78 = 0;
        int spare79 = 0;
        int spare80 = 0;
        int spare81 = 0;
        int spare82 = 0;
        int spare83 = 0;
        int spare84 = 0;
        int spare85 = 0;
        int spare86 = 0;
        int spare87 = 0;
        int spare88 = 0;
        int spare89 = 0;
        int spare90 = 0;
        int spare91 = 0;
        int spare92 = 0;
        int spare93 = 0;
        int astro = nearPlanetAstroId;
        double radius = 0.0;
        int spare96 = 0;
        double distance = 0.0;
        {
            // The bomb falls toward the nearest of its star's first eight planets.
            int starAstro = astro / 100 * 100;
            double best = double.MaxValue;
            for (int j = starAstro + 1; j <= starAstro + 8; j++)
            {
                PlanetData candidate = galaxy.PlanetById(j);
                if (candidate == null) continue;
                double gap = (uPos - candidate.uPosition).sqrMagnitude;
                if (gap < best) { best = gap; astro = j; }
            }
            nearPlanetAstroId = astro;
        }
        PlanetData planet = galaxy.PlanetById(astro);
        radius = planet != null ? planet.realRadius : 0.0;
        VectorLF3 center = planet != null ? planet.uPosition : VectorLF3.zero;
        distance = (uPos - center).magnitude;
        double shell = planet != null && planet.type == EPlanetType.Gas ? 800.0 : radius;
        double drag = 0.0;
        if (distance < 800.0) drag = 10.0 * (800.0 - distance);
        uVel = uVel * (1.0 - drag * 1e-6);
        if (distance < 210.0) grounded = true;
        if (shell <= 600.0) { if (grounded) uVel = VectorLF3.zero; }
        float altitude = (float)distance;
        if (!exploded && altitude < 270f) exploded = true;
        if (altitude > 200f - blastRadius1 && altitude < 250f) burst = true;
        uPos = uPos + uVel * (1.0 / 60.0);
        life -= spare0 + spare96;
    }
}
public class GeneralProjectile
{
    public int nearPlanetAstroId;
    public VectorLF3 uPos;
    /// <summary>Stand-in: a projectile tracks the nearest of its star's first eight planets.</summary>
    public void TickSkillLogic(SkillSystem skillSystem)
    {
        AstroData[] astros = skillSystem.sector.galaxyAstros;
        int starAstro = nearPlanetAstroId / 100 * 100;
        double best = double.MaxValue;
        for (int j = starAstro + 1; j <= starAstro + 8; j++)
        {
            if (astros[j].uRadius <= 0f) continue;
            double distance = (uPos - astros[j].uPos).sqrMagnitude;
            if (distance < best) { best = distance; nearPlanetAstroId = j; }
        }
    }
}
public class GeneralMissile
{
    public int nearPlanetAstroId;
    public VectorLF3 uPos;
    /// <summary>Stand-in: a missile tracks the nearest of its star's first eight planets.</summary>
    public void TickSkillLogic(SkillSystem skillSystem)
    {
        AstroData[] astros = skillSystem.sector.galaxyAstros;
        int starAstro = nearPlanetAstroId / 100 * 100;
        double best = double.MaxValue;
        for (int j = starAstro + 1; j <= starAstro + 8; j++)
        {
            if (astros[j].uRadius <= 0f) continue;
            double distance = (uPos - astros[j].uPos).sqrMagnitude;
            if (distance < best) { best = distance; nearPlanetAstroId = j; }
        }
    }
}
public class GeneralExpImpProjectile
{
    public int nearPlanetAstroId;
    public VectorLF3 uPos;
    /// <summary>Stand-in: an explosive projectile tracks the nearest of its star's first eight planets.</summary>
    public void TickSkillLogic(SkillSystem skillSystem)
    {
        AstroData[] astros = skillSystem.sector.galaxyAstros;
        int starAstro = nearPlanetAstroId / 100 * 100;
        double best = double.MaxValue;
        for (int j = starAstro + 1; j <= starAstro + 8; j++)
        {
            if (astros[j].uRadius <= 0f) continue;
            double distance = (uPos - astros[j].uPos).sqrMagnitude;
            if (distance < best) { best = distance; nearPlanetAstroId = j; }
        }
    }
}
public class LocalGeneralProjectile
{
    public int astroId;
    public Vector3 pos;
    public Vector3 vel;
    public bool hitGround;
    /// <summary>Stand-in: a projectile over a planet flies on until it drops inside the ground sphere (197.5, squared 39006.25).</summary>
    public void TickSkillLogic(SkillSystem skillSystem)
    {
        PlanetFactory factory = skillSystem.astroFactories[astroId];
        if (factory == null) return;
        pos = pos + vel * (1f / 60f);
        if (pos.x * pos.x + pos.y * pos.y + pos.z * pos.z < 39006.25f) hitGround = true;
    }
}
public class LocalLaserOneShot
{
    public int astroId;
    public Vector3 beginPos;
    public Vector3 endPos;
    public bool hitGround;
    /// <summary>Stand-in: a one-shot laser on a planet stops where it meets the ground sphere (197.5).</summary>
    public void TickSkillLogic(SkillSystem skillSystem, PlanetFactory[] factories)
    {
        int spare0 = 0, spare1 = 0, spare2 = 0, spare3 = 0;
        PlanetFactory factory = skillSystem.astroFactories[astroId];
        if (factory == null) return;
        Vector3 origin = beginPos;
        Vector3 direction = (endPos - beginPos).normalized;
        Vector3 center = Vector3.zero;
        RCHCPU hit = default;
        hitGround = Phys.RayCastSphere(ref origin, ref direction, (endPos - beginPos).magnitude, ref center, 197.5f, ref hit);
        if (hitGround) endPos = hit.point;
        spare0 += spare1 + spare2 + spare3;
    }
}
public class LocalLaserContinuous
{
    public int astroId;
    public Vector3 beginPos;
    public Vector3 endPos;
    public bool hitGround;
    /// <summary>Stand-in: a continuous laser on a planet stops where it meets the ground sphere (198.5).</summary>
    public void TickSkillLogic(SkillSystem skillSystem, PlanetFactory[] factories)
    {
        Vector3 origin = beginPos;
        Vector3 direction = (endPos - beginPos).normalized;
        Vector3 center = Vector3.zero;
        RCHCPU hit = default;
        hitGround = Phys.RayCastSphere(ref origin, ref direction, (endPos - beginPos).magnitude, ref center, 198.5f, ref hit);
        if (hitGround) endPos = hit.point;
    }
}
public class SpaceLaserOneShot
{
    public int nearPlanetAstroId;
    public VectorLF3 uPos;
    /// <summary>Stand-in: a space laser shot tracks the nearest of its star's first eight planets.</summary>
    public void TickSkillLogic(SkillSystem skillSystem)
    {
        AstroData[] astros = skillSystem.sector.galaxyAstros;
        int starAstro = nearPlanetAstroId / 100 * 100;
        double best = double.MaxValue;
        for (int j = starAstro + 1; j <= starAstro + 8; j++)
        {
            if (astros[j].uRadius <= 0f) continue;
            double distance = (uPos - astros[j].uPos).sqrMagnitude;
            if (distance < best) { best = distance; nearPlanetAstroId = j; }
        }
    }
}
public class DysonSwarm { public StarData starData; public SailOrbit[] orbits = new SailOrbit[1]; }
public struct SailOrbit { public float radius; public int count; }
public class CombatSpaceSystem
{
    public SpaceSector spaceSector;
    public UnitComponent[] units = new UnitComponent[1];
    public int unitCursor = 1;
    public CraftData[] crafts = new CraftData[1];
    /// <summary>
    /// Stand-in: each tick every space unit checks whether it may fire, its craft moves one tick
    /// and takes the astro it now belongs to. The craft reference sits in slot 25, as in the game's
    /// method, which the plug-in's transpiler checks; the spare slots hold nothing.
    /// </summary>
    public void GameTick(long time)
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        int spare6 = 0;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        ref UnitComponent unit = ref units[0];
        int i = 0;
        ref CraftData craft = ref crafts[0];
        for (i = 1; i < unitCursor; i++)
        {
            unit = ref units[i];
            craft = ref crafts[unit.craftId];
            unit.UpdateFireCondition(ref craft, spaceSector, time);
            craft.pos = craft.pos + (VectorLF3)craft.vel * (1.0 / 60.0);
            unit.DetermineCraftAstroId(spaceSector, ref craft);
        }
        unitCursor += spare0;
    }
}
public class GameLogic
{
    public GameData data;
    public int rocketsTicked;
    /// <summary>Stand-in: the parallel rocket tick visits the spheres of the stars ahead of each rocket's star (the next ten).</summary>
    public void _dyson_sphere_rocket_parallel(int starIndex)
    {
        for (int j = starIndex; j < starIndex + 10 && j < data.dysonSpheres.Length; j++)
            if (data.dysonSpheres[j] != null) rocketsTicked++;
    }
}
public class SpaceCapsule : MonoBehaviour
{
    public PlanetData targetPlanet;
    public bool landed;
    /// <summary>Stand-in: the landing capsule has landed once it is within 201 of its planet's centre.</summary>
    private void LateUpdate()
    {
        if (targetPlanet == null) return;
        Vector3 offset = transform.position;
        float altitude = offset.magnitude - 201f;
        landed = altitude <= 0f;
    }
}
public class LogisticDroneRenderer
{
    public PlanetTransport transport;
    public DroneData[] dronesArr = new DroneData[0];
    public int droneCount;
    public ComputeBuffer dronesBuffer;
    /// <summary>Stand-in: gathers the working drones of the planet's stations and uploads them for drawing.</summary>
    public void Update()
    {
        droneCount = 0;
        if (transport == null) return;
        foreach (StationComponent station in transport.stationPool)
        {
            if (station == null || station.workDroneCount == 0) continue;
            if (droneCount + station.workDroneCount > dronesArr.Length) Array.Resize(ref dronesArr, droneCount + station.workDroneCount);
            Array.Copy(station.workDroneDatas, 0, dronesArr, droneCount, station.workDroneCount);
            droneCount += station.workDroneCount;
        }
        if (dronesBuffer == null || dronesBuffer.count < dronesArr.Length) dronesBuffer = new ComputeBuffer(Math.Max(1, dronesArr.Length), 64);
        dronesBuffer.SetData(dronesArr, 0, 0, droneCount);
    }
}
public class PlayerFootsteps : MonoBehaviour
{
    public Player player;
    public int played;
    public void PlayFootstepEffect(bool water, float volume, bool sprint) { if (player != null && volume > 0f) played++; }
}
public class PlayerControlGizmo : MonoBehaviour
{
    public BuildPreview preview;
    public PlanetFactory factory;
    public int outlined;
    /// <summary>
    /// Stand-in: outlines the veins in reach of the miner being placed. The factory sits in slot 6
    /// and the vein reference in slot 35, as in the game's method, which the plug-in's transpiler
    /// checks; the spare slots hold nothing.
    /// </summary>
    public void OnOutlineDraw()
    {
        int spare0 = 0;
        int spare1 = 0;
        int spare2 = 0;
        int spare3 = 0;
        int spare4 = 0;
        int spare5 = 0;
        PlanetFactory planetFactory = factory;
        int spare7 = 0;
        int spare8 = 0;
        int spare9 = 0;
        int spare10 = 0;
        int spare11 = 0;
        int spare12 = 0;
        int spare13 = 0;
        int spare14 = 0;
        int spare15 = 0;
        int spare16 = 0;
        int spare17 = 0;
        int spare18 = 0;
        int spare19 = 0;
        int spare20 = 0;
        int spare21 = 0;
        int spare22 = 0;
        int spare23 = 0;
        int spare24 = 0;
        int spare25 = 0;
        int spare26 = 0;
        int spare27 = 0;
        int spare28 = 0;
        int spare29 = 0;
        int spare30 = 0;
        int spare31 = 0;
        int spare32 = 0;
        int spare33 = 0;
        int spare34 = 0;
        ref VeinData vein = ref planetFactory.veinPool[0];
        outlined = 0;
        if (preview?.desc == null || !preview.desc.veinMiner) return;
        Pose pose = new Pose(preview.lpos, preview.lrot);
        for (int i = 1; i < planetFactory.veinCursor; i++)
        {
            vein = ref planetFactory.veinPool[i];
            if (vein.id == i && MinerComponent.IsTargetVeinInRange(vein.pos, pose, preview.desc)) outlined++;
        }
        outlined += spare0;
    }
}
public class ProductionStatistics
{
    public GameData gameData;
    public int[] factoryStatPool = new int[0];
    public void Init(GameData _gameData) { gameData = _gameData; factoryStatPool = new int[_gameData.factories.Length]; }
}
public class SunLightHandler : MonoBehaviour
{
    public Light sunlight;
    /// <summary>Stand-in: the sunlight points from the local star toward the player.</summary>
    private void LateUpdate()
    {
        StarData star = GameMain.localStar;
        Player player = GameMain.mainPlayer;
        if (star != null && player != null && sunlight != null) sunlight.transform.forward = (Vector3)(player.uPosition - star.uPosition).normalized;
    }
}
public class CutsceneExecutor
{
    public void ForceLightDirection() { }
}
public class CustomMission { public PlanetData localPlanet; }
public class DESelection
{
    public StarData viewStar;
    public void SetViewStar(StarData starData) { viewStar = starData; }
}
public class BuildTool_Inserter : BuildTool
{
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
    /// <summary>Stand-in: an inserter's ends may not be buried more than 0.1 below the surface.</summary>
    public bool CheckBuildConditions()
    {
        bool ok = true;
        foreach (BuildPreview preview in buildPreviews)
        {
            preview.condition = EBuildCondition.Ok;
            if (preview.lpos.magnitude < planet.realRadius - 0.1f) { preview.condition = EBuildCondition.OutOfReach; ok = false; }
            float dx = preview.lpos2.x - preview.lpos.x;
            float dz = preview.lpos2.z - preview.lpos.z;
            float minimum = 1.5f;
            if (Mathf.Sqrt(dx * dx + dz * dz) < minimum) { preview.condition = EBuildCondition.OutOfReach; ok = false; }
        }
        return ok;
    }
}
public class BuildTool_BlueprintCopy : BuildTool
{
    public Vector3 castGroundPos;
    public bool castGround;
    /// <summary>Stand-in: the copy cursor is where the camera ray meets the ground, at most 400 away, else on the surface under the camera.</summary>
    public void UpdateRaycast(Ray ray)
    {
        RaycastHit hit;
        castGround = Physics.Raycast(ray, out hit, 400f, 1 << 8, QueryTriggerInteraction.Collide);
        float surface = planet.realRadius;
        castGroundPos = castGround ? hit.point : ray.origin + ray.direction * (ray.origin.magnitude - planet.realRadius);
        if (castGroundPos.magnitude < surface) castGroundPos = castGroundPos.normalized * surface;
    }
}
public static class Maths
{
    public static double Clamp01(double v) => v < 0 ? 0 : v > 1 ? 1 : v;
    public static Vector3 Forward(Quaternion q) => q * Vector3.forward;
    public static Vector3 QInvRotate(Quaternion q, Vector3 v) => Quaternion.Inverse(q) * v;
    public static VectorLF3 QRotateLF(Quaternion q, VectorLF3 v) => (VectorLF3)(q * (Vector3)v);
    public static VectorLF3 QInvRotateLF(Quaternion q, VectorLF3 v) => (VectorLF3)(Quaternion.Inverse(q) * (Vector3)v);
    public static void QRotateLF_ref(ref Quaternion q, ref VectorLF3 v, ref VectorLF3 result) { result = QRotateLF(q, v); }
    public static void QInvRotateLF_refout(ref Quaternion q, ref VectorLF3 v, ref VectorLF3 result) { result = QInvRotateLF(q, v); }
}
public static class Phys
{
    public static bool RayCastSphere(Vector3 origin, Vector3 dir, float length, Vector3 center, float radius) { RCHCPU hit = default; return RayCastSphere(ref origin, ref dir, length, ref center, radius, ref hit); }
    public static bool RayCastSphere(ref Vector3 origin, ref Vector3 dir, float length, ref Vector3 center, float radius, ref RCHCPU hit) { Vector3 o = origin - center; float b = Vector3.Dot(o, dir); float c = o.sqrMagnitude - radius * radius; float d = b * b - c; if (d < 0f) return false; float t = -b - Mathf.Sqrt(d); return t >= 0f && t <= length; }
}
public static class RandomTable
{
    public static int Integer(ref int seed, int range) { seed = (int)((uint)(seed * 1103515245 + 12345) & 0x7fffffff); return range <= 0 ? 0 : seed % range; }
}
public struct SimpleHash
{
    public uint bits;
    public void InitHashBits(float x, float y, float z) { bits = (uint)(Math.Floor(x) * 73856093d) ^ (uint)(Math.Floor(y) * 19349663d) ^ (uint)(Math.Floor(z) * 83492791d); }
    public static uint GenerateHashMask(float x, float y, float z, int radius) { return 0u; }
}
public static class CommonUtils { public static string ValidFileName(string name) { foreach (char c in System.IO.Path.GetInvalidFileNameChars()) name = name.Replace(c, '_'); return name; } }
public struct EnemyUnitAssault { public int targetAstroId; }
public struct EnemyUnitHatred { public HatredTarget max; }
public struct HatredTarget { public int objectId; }
public class DeliveryPackage { public DeliveryGrid[] grids = new DeliveryGrid[0]; }
public struct DeliveryGrid { public int itemId; public int count; }
public struct BeltComponent { public int id; public int entityId; }
public class FactorySystem { public InserterComponent[] inserterPool = new InserterComponent[1]; public InserterPoseData[] inserterPosePool = new InserterPoseData[1]; }
public struct InserterComponent { public int id; public int entityId; public int pickTarget; public int insertTarget; }
public class DefenseSystem { public DataPool<TurretComponent> turrets = new DataPool<TurretComponent>(); }
public class DataPool<T> where T : struct { public T[] buffer = new T[1]; public int cursor = 1; }
public class BlackHoleSimulator : MonoBehaviour { public Renderer blackRenderer; }
public class NeutronStarSimulator : MonoBehaviour { public StarData starData; public GalaxyData galaxyData; }
public class SailPoser { public Quaternion targetURot = Quaternion.identity; public Quaternion targetURotWanted = Quaternion.identity; public void FaceTowards(VectorLF3 direction) { targetURotWanted = Quaternion.LookRotation((Vector3)direction); } }
public class AmbientDesc { }
public class PlayerNavigation { public int indicatorAstroId; }
public struct CommandState { public ECommand type; }
public struct InserterPoseData { public Vector3 pos; public Quaternion rot; public Vector3 pos2; public Quaternion rot2; }
public class CameraPose { public Vector3 position { get; set; } public Quaternion rotation { get; set; } }
