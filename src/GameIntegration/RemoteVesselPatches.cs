/*
 * Routes interstellar cargo ships around the members of multi-star systems. After each galaxy
 * tick, member kinematics are refreshed. In InternalTickRemote, a transpiler resolves the ship's
 * source and destination systems into a VesselGroups local, makes the native endpoint scans start
 * one past each host entry, and offers member bodies as steering obstacles through SelectMember
 * and ReadObstacle. Each free-flight step is then clamped by LimitMovement against the position
 * saved before the advance. The two ETA methods and the departure check pick the home or other
 * body's radius from the ship's direction.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TitanWorlds.Plugin;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class RemoteVesselPatches
    {
        /// <summary>
        /// Local slot numbers in InternalTickRemote. Transpile checks each one's type before any
        /// anchor search relies on it.
        /// </summary>
        private const int HomeAstro = 11, Ship = 25, OtherAstro = 28,
            DepartureDistanceSquared = 41, NearDeparture = 42, Arriving = 43,
            SteeringCadence = 44, ReferenceFrameMotion = 46, StepDistance = 47,
            SteeringSpeed = 56, ObstacleId = 57, ObstacleDot = 58,
            ObstacleDistanceSquared = 59, SourceHost = 62, DestinationHost = 63,
            SourceIndex = 66, DestinationIndex = 72, SteeringObstacle = 94;

        internal static int Install(Harmony harmony)
        {
            Type station = typeof(StationComponent);
            MethodInfo estimate = PatchHelpers.DeclaredMethod(station, nameof(StationComponent.CalcRemoteSingleTripTime),
                typeof(AstroData[]), typeof(StationComponent), typeof(float), typeof(float), typeof(bool), typeof(int), typeof(int));
            MethodInfo tick = PatchHelpers.DeclaredMethod(typeof(GalaxyData), nameof(GalaxyData.GameTick), typeof(GameData), typeof(long), typeof(long));

            var transpiler = PatchHelpers.Hook(typeof(RemoteVesselPatches), nameof(Transpile));
            // Priority.Last runs this transpiler after other transpilers on the same method, so
            // the anchor patterns are matched against the IL those have already produced.
            transpiler.priority = Priority.Last;
            harmony.Patch(PatchHelpers.DeclaredMethod(station, nameof(StationComponent.InternalTickRemote),
                typeof(PlanetFactory), typeof(int), typeof(float), typeof(float), typeof(int), typeof(StationComponent[]), typeof(AstroData[]), typeof(VectorLF3).MakeByRefType(), typeof(Quaternion).MakeByRefType(), typeof(bool), typeof(int[])), transpiler: transpiler);
            harmony.Patch(tick, postfix: PatchHelpers.Hook(typeof(RemoteVesselPatches), nameof(PrepareMemberPoses)));

            var calculateDeparture = PatchHelpers.Hook(typeof(RemoteVesselPatches), nameof(UseEstimateDepartureRadius));
            harmony.Patch(estimate, transpiler: calculateDeparture);
            harmony.Patch(PatchHelpers.DeclaredMethod(station, nameof(StationComponent.CalcArrivalRemainingTime),
                typeof(AstroData[]), typeof(StationComponent), typeof(float), typeof(float), typeof(int)), transpiler: calculateDeparture);
            TitanWorldsPlugin.SafeLogInfo("TW_REMOTE_VESSEL_PATCHES departure=1 endpointScans=2 steeringSelection=1 sweptStep=1 etaMethods=2");
            // Four methods are patched: the tick transpiler, the galaxy postfix and the two ETA
            // transpilers.
            return 4;
        }

        /// <summary>
        /// In CalcRemoteSingleTripTime, home and other are locals 1 and 2, and argument 6 is passed
        /// as the direction. In CalcArrivalRemainingTime, they are locals 3 and 4, and the
        /// direction is read from the ShipData in local 1.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseEstimateDepartureRadius(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            bool singleTrip = __originalMethod.Name == nameof(StationComponent.CalcRemoteSingleTripTime);
            int homeSlot = singleTrip ? 1 : 3, otherSlot = homeSlot + 1;
            var locals = __originalMethod.GetMethodBody().LocalVariables;
            ExpectLocal(locals, homeSlot, typeof(AstroData)); ExpectLocal(locals, otherSlot, typeof(AstroData));
            if (!singleTrip) ExpectLocal(locals, 1, typeof(ShipData));

            FieldInfo uRadius = PatchHelpers.DeclaredField(typeof(AstroData), nameof(AstroData.uRadius));
            FieldInfo direction = PatchHelpers.DeclaredField(typeof(ShipData), nameof(ShipData.direction));
            var code = new List<CodeInstruction>(instructions); int replaced = 0;
            // Walks backward so that replacing two instructions with four or five does not shift
            // the positions still to be visited. Every uRadius read must be preceded by a load of
            // the home local, or patching throws.
            for (int i = code.Count - 2; i >= 0; i--)
            {
                if (!code[i + 1].LoadsField(uRadius, false)) continue;
                if (!PatchHelpers.LoadsLocal(code[i], homeSlot)) throw new InvalidOperationException("Unexpected source of ETA radius in " + __originalMethod);
                if (singleTrip)
                    Replace(code, i, 2, new CodeInstruction(OpCodes.Ldarg_S, (byte)6), Address(homeSlot), Address(otherSlot), Call(nameof(DepartureRadius)));
                else
                    Replace(code, i, 2, Address(1), new CodeInstruction(OpCodes.Ldfld, direction), Address(homeSlot), Address(otherSlot), Call(nameof(DepartureRadius)));
                replaced++;
            }
            // A different count means the method no longer has the expected shape, so patching is
            // aborted instead of changing only some reads.
            if (replaced != (singleTrip ? 1 : 4)) throw new InvalidOperationException("Unexpected number of ETA radius reads in " + __originalMethod + ": " + replaced);
            return code;
        }

        /// <summary>
        /// Checks local types, finds every anchor before editing, and then applies the edits from
        /// the latest position to the earliest. Each insertion therefore leaves the earlier indices
        /// pointing at their instructions, which relies on the anchors lying in that order in the
        /// method.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            var locals = __originalMethod.GetMethodBody().LocalVariables;
            ExpectLocal(locals, Ship, typeof(ShipData).MakeByRefType());
            foreach (int slot in new[] { HomeAstro, OtherAstro, SteeringObstacle }) ExpectLocal(locals, slot, typeof(AstroData).MakeByRefType());
            foreach (int slot in new[] { SteeringCadence, ObstacleId, SourceHost, DestinationHost, SourceIndex, DestinationIndex }) ExpectLocal(locals, slot, typeof(int));
            foreach (int slot in new[] { DepartureDistanceSquared, StepDistance, ObstacleDot, ObstacleDistanceSquared }) ExpectLocal(locals, slot, typeof(double));
            ExpectLocal(locals, ReferenceFrameMotion, typeof(VectorLF3)); ExpectLocal(locals, SteeringSpeed, typeof(float));

            var code = new List<CodeInstruction>(instructions);
            FieldInfo radius = PatchHelpers.DeclaredField(typeof(AstroData), nameof(AstroData.uRadius));
            // Matches home.uRadius * home.uRadius, converted to double and compared through the
            // 2.25 factor, ending in the NearDeparture store at offset 11. Tail 12 keeps i + 11 in
            // range.
            int departure = Find(code, 1, "departure radius squared", i => PatchHelpers.LoadsLocal(code[i - 1], DepartureDistanceSquared) &&
                PatchHelpers.LoadsLocal(code[i], HomeAstro) && code[i + 1].LoadsField(radius, false) &&
                PatchHelpers.LoadsLocal(code[i + 2], HomeAstro) && code[i + 3].LoadsField(radius, false) &&
                code[i + 4].opcode == OpCodes.Mul && code[i + 5].opcode == OpCodes.Conv_R8 &&
                PatchHelpers.IsDouble(code[i + 6], 2.25) && PatchHelpers.StoresLocal(code[i + 11], NearDeparture), 12);
            int sourceScan = ScanStart(code, SourceHost, SourceIndex);
            int destinationScan = ScanStart(code, DestinationHost, DestinationIndex);
            // The Ldelema that takes the chosen obstacle's address from the astro array into
            // SteeringObstacle. It is later swapped for ReadObstacle.
            int obstacleRead = Find(code, destinationScan, "selected obstacle read", i => PatchHelpers.LoadsLocal(code[i - 1], ObstacleId) && code[i].opcode == OpCodes.Ldelema && Equals(code[i].operand, typeof(AstroData)) && PatchHelpers.StoresLocal(code[i + 1], SteeringObstacle), 2);
            // The instruction right after the destination scan's loop-back branch, comparing
            // DestinationIndex with DestinationHost plus 10 or 33. SelectMember is inserted here,
            // so it runs once the native scans have chosen their obstacle.
            int selectedDecision = Find(code, destinationScan, "steering decision join", i =>
                PatchHelpers.LoadsLocal(code[i - 5], DestinationIndex) && PatchHelpers.LoadsLocal(code[i - 4], DestinationHost) &&
                (PatchHelpers.IsInt(code[i - 3], 10) || PatchHelpers.IsInt(code[i - 3], 33)) &&
                code[i - 2].opcode == OpCodes.Add && code[i - 1].opcode == OpCodes.Blt && PatchHelpers.IsFloat(code[i], 0f));
            FieldInfo position = PatchHelpers.DeclaredField(typeof(ShipData), nameof(ShipData.uPos));
            FieldInfo speed = PatchHelpers.DeclaredField(typeof(ShipData), nameof(ShipData.uSpeed));
            FieldInfo x = PatchHelpers.DeclaredField(typeof(VectorLF3), nameof(VectorLF3.x));
            FieldInfo y = PatchHelpers.DeclaredField(typeof(VectorLF3), nameof(VectorLF3.y));
            FieldInfo z = PatchHelpers.DeclaredField(typeof(VectorLF3), nameof(VectorLF3.z));
            // Matches the step distance stored from uSpeed and 1/60, then the in-place update of
            // uPos.x, y and z with ReferenceFrameMotion, ending at the Arriving load at offset 48.
            int advance = Find(code, obstacleRead, "free-flight position advance", i => PatchHelpers.LoadsLocal(code[i - 6], Ship) && code[i - 5].LoadsField(speed, false) &&
                PatchHelpers.IsDouble(code[i - 3], 1.0 / 60.0) && PatchHelpers.StoresLocal(code[i - 1], StepDistance) &&
                PatchHelpers.LoadsLocal(code[i], Ship) && code[i + 1].LoadsField(position, true) && PatchHelpers.LoadsLocal(code[i + 12], ReferenceFrameMotion) &&
                code[i + 15].StoresField(x) && code[i + 31].StoresField(y) &&
                code[i + 47].StoresField(z) && PatchHelpers.LoadsLocal(code[i + 48], Arriving), 49);
            // New locals: the resolved groups, the synthetic member obstacle that SelectMember
            // fills, and uPos saved before the advance for LimitMovement.
            var groups = generator.DeclareLocal(typeof(VesselGroups)); var obstacle = generator.DeclareLocal(typeof(AstroData));
            var previousPosition = generator.DeclareLocal(typeof(VectorLF3));

            // Placed before the Arriving load, after all three position components have been
            // written.
            Insert(code, advance + 48, Load(Ship), new CodeInstruction(OpCodes.Ldloc, previousPosition),
                new CodeInstruction(OpCodes.Ldloca, groups), Call(nameof(LimitMovement)));
            // Copies uPos by value before the step, so LimitMovement can measure the whole
            // movement from it.
            Insert(code, advance, Load(Ship), new CodeInstruction(OpCodes.Ldfld, position), new CodeInstruction(OpCodes.Stloc, previousPosition));
            // The array and ObstacleId are still on the stack. ReadObstacle returns either the
            // synthetic obstacle or the native array element by reference.
            Replace(code, obstacleRead, 1, new CodeInstruction(OpCodes.Ldloca, obstacle), Call(nameof(ReadObstacle)));
            // Passes the native best obstacle id, dot and squared distance by reference, so a
            // member body only wins when it is closer than the native choice.
            Insert(code, selectedDecision, new CodeInstruction(OpCodes.Ldloca, groups), Load(Ship), Load(SteeringCadence), Load(SteeringSpeed),
                Address(ObstacleId), Address(ObstacleDot), Address(ObstacleDistanceSquared), new CodeInstruction(OpCodes.Ldloca, obstacle), Call(nameof(SelectMember)));
            Insert(code, destinationScan, new CodeInstruction(OpCodes.Ldloca, groups), Call(nameof(FirstDestinationAstro)));
            Insert(code, sourceScan, new CodeInstruction(OpCodes.Ldloca, groups), Call(nameof(FirstSourceAstro)));
            // Inserted after the NearDeparture store, before the scans, so the groups are set
            // before any hook reads them. Argument 1 is the PlanetFactory.
            Insert(code, departure + 12, new CodeInstruction(OpCodes.Ldarg_1), Load(Ship), Call(nameof(ResolveGroups)), new CodeInstruction(OpCodes.Stloc, groups));
            // Replaces the five instructions of the radius product with a call that returns the
            // squared radius for the ship's direction. The existing Conv_R8 that follows converts
            // the result.
            Replace(code, departure, 5, Load(Ship), Load(HomeAstro), Load(OtherAstro), Call(nameof(DepartureRadiusSquared)));
            return code;
        }

        /// <summary>
        /// Returns the index just after the host load, where the call that adjusts the starting
        /// counter value is inserted.
        /// </summary>
        private static int ScanStart(List<CodeInstruction> code, int hostSlot, int counterSlot) => Find(code, 1, "endpoint scan initial index", i =>
            PatchHelpers.LoadsLocal(code[i], hostSlot) && PatchHelpers.StoresLocal(code[i + 1], counterSlot) &&
            code[i + 2].opcode == OpCodes.Br && code[i + 5].opcode == OpCodes.Ldelema, 6) + 1;

        /// <summary>
        /// Requires exactly one match between start and Count - tail. The tail keeps forward
        /// offsets inside the list, and a second match throws rather than guessing.
        /// </summary>
        private static int Find(List<CodeInstruction> code, int start, string anchor, Func<int, bool> match, int tail = 0)
        {
            int found = -1;
            for (int i = start; i < code.Count - tail; i++) if (match(i)) { if (found >= 0) throw new InvalidOperationException("Duplicate " + anchor + " in StationComponent.InternalTickRemote."); found = i; }
            if (found < 0) throw new InvalidOperationException("Missing " + anchor + " in StationComponent.InternalTickRemote.");
            return found;
        }

        private static void ExpectLocal(IList<LocalVariableInfo> locals, int slot, Type type)
        { if (slot >= locals.Count || locals[slot].LocalType != type) throw new InvalidOperationException("Expected remote vessel local " + slot + " to have type " + type + "."); }
        private static CodeInstruction Load(int slot) => new CodeInstruction(OpCodes.Ldloc_S, (byte)slot);
        private static CodeInstruction Address(int slot) => new CodeInstruction(OpCodes.Ldloca_S, (byte)slot);
        private static CodeInstruction Call(string name) => new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(RemoteVesselPatches), name));
        /// <summary>
        /// Keeps the original instruction object, which carries any labels and exception blocks, at
        /// the front with the first inserted opcode and operand. The original opcode and operand
        /// move into a new instruction placed after the inserted ones, so branches to that spot run
        /// the inserted code first.
        /// </summary>
        private static void Insert(List<CodeInstruction> code, int index, params CodeInstruction[] inserted)
        { var original = code[index]; code[index] = new CodeInstruction(original.opcode, original.operand); original.opcode = inserted[0].opcode; original.operand = inserted[0].operand; inserted[0] = original; code.InsertRange(index, inserted); }
        /// <summary>
        /// Removal starts at the copy of the first old instruction, so labels that were on it
        /// survive on the replacement.
        /// </summary>
        private static void Replace(List<CodeInstruction> code, int index, int count, params CodeInstruction[] inserted) { Insert(code, index, inserted); code.RemoveRange(index + inserted.Length, count); }

        internal static float DepartureRadiusSquared(ref ShipData ship, ref AstroData home, ref AstroData other)
        { float radius = DepartureRadius(ship.direction, ref home, ref other); return radius * radius; }

        /// <summary>
        /// A direction of zero or less uses the other body's radius, and a positive direction uses
        /// the home body's radius.
        /// </summary>
        internal static float DepartureRadius(int direction, ref AstroData home, ref AstroData other) =>
            direction <= 0 ? other.uRadius : home.uRadius;

        /// <summary>
        /// Advances every system's member kinematics to the current tick. SelectFromGroup and
        /// LimitMovement read those positions. A null system list or entry is skipped.
        /// </summary>
        private static void PrepareMemberPoses(GalaxyData __instance, long gameTick)
        {
            var systems = CentralMultiStarRuntime.SimulationSystems(__instance);
            if (systems == null) return;
            foreach (var system in systems) system?.Kinematics.Update(gameTick);
        }

        /// <summary>
        /// Returns all-null groups when no simulation systems exist, which makes every hook fall
        /// back to native behavior.
        /// </summary>
        private static VesselGroups ResolveGroups(PlanetFactory factory, ref ShipData ship)
        {
            var systems = CentralMultiStarRuntime.SimulationSystems(factory.planet.galaxy);
            // For example, planetA 305 gives index 2. An id below 100 gives -1, which becomes a
            // huge value after the uint cast and fails the bounds check.
            int source = ship.planetA / 100 - 1, destination = ship.planetB / 100 - 1;
            // The destination is left null when it equals the source, so the same system is not
            // scanned twice.
            return systems == null ? default : new VesselGroups
            { Source = (uint)source < (uint)systems.Length ? systems[source] : null,
              Destination = source != destination && (uint)destination < (uint)systems.Length ? systems[destination] : null };
        }

        /// <summary>
        /// Starting one past the host entry keeps the native scan from testing the host body. Its
        /// members are tested in SelectFromGroup instead.
        /// </summary>
        private static int FirstSourceAstro(int astroId, ref VesselGroups groups) => groups.Source == null ? astroId : astroId + 1;
        private static int FirstDestinationAstro(int astroId, ref VesselGroups groups) => groups.Destination == null ? astroId : astroId + 1;

        internal static void SelectMember(ref VesselGroups groups, ref ShipData ship, int cadence,
            float speed, ref int astroId, ref double dot, ref double distanceSquared, out AstroData selected)
        {
            selected = default;
            // Only runs when the cadence value is 1. Otherwise selected stays default and the
            // native choice stands.
            if (cadence != 1) return;
            float margin = 5000f + speed;
            SelectFromGroup(groups.Source, ref ship, margin, ref astroId, ref dot, ref distanceSquared, ref selected);
            SelectFromGroup(groups.Destination, ref ship, margin, ref astroId, ref dot, ref distanceSquared, ref selected);
        }

        /// <summary>
        /// Each member that passes the filters replaces the current best, and distanceSquared
        /// shrinks with it. The result is therefore the closest qualifying member across both
        /// groups, or none.
        /// </summary>
        private static void SelectFromGroup(CentralMultiStarSystem system, ref ShipData ship, float margin,
            ref int astroId, ref double dot, ref double distanceSquared, ref AstroData selected)
        {
            if (system == null) return;
            var kinematics = system.Kinematics;
            for (int member = 0; member < kinematics.Count; member++)
            {
                // Uses at least 1/2.5 of the occupied radius even when the physics radius is
                // smaller.
                float physicsRadius = (float)Math.Max(kinematics.PhysicsRadii[member], kinematics.OccupiedRadii[member] / 2.5);
                var offset = ship.uPos - kinematics.Positions[member];
                double candidate = offset.sqrMagnitude;
                // The offset points from the member to the ship, so towards is positive when the
                // velocity heads at the member.
                double towards = -VectorLF3.Dot((VectorLF3)ship.uVel, offset);
                float relevance = physicsRadius + margin;
                // Skips members at the ship's own position, members no closer than the current
                // best, members beyond radius plus margin, and members moving away and farther
                // than sqrt(7) radii. For example, with radius 1000 and speed 2000 the reach is
                // 8000; a receding ship at 3000 has 9e6 >= 7e6 and is skipped.
                if (candidate < 1e-16 || candidate >= distanceSquared || candidate >= relevance * relevance ||
                    (towards <= 0 && candidate >= physicsRadius * physicsRadius * 7f)) continue;
                // Reports the host's astroId, so ReadObstacle can recognize the synthetic obstacle
                // by its id. The dot is clamped to zero or more.
                astroId = system.Host.astroId; distanceSquared = candidate; dot = Math.Max(0d, towards);
                selected = new AstroData { id = astroId, type = EAstroType.Planet, uRadius = physicsRadius,
                    uPos = kinematics.Positions[member], uPosNext = kinematics.NextPositions[member],
                    uRot = Quaternion.identity, uRotNext = Quaternion.identity };
            }
        }

        private static ref AstroData ReadObstacle(AstroData[] astroPoses, int astroId, ref AstroData selected) =>
            ref selected.id == astroId ? ref selected : ref astroPoses[astroId];

        /// <summary>
        /// Repeats KeepOutside for both groups until neither reports a change. The number of rounds
        /// is capped at the total member count, because moving out of one member can place the ship
        /// inside another. The non-short-circuit | makes both groups run each round.
        /// </summary>
        internal static void LimitMovement(ref ShipData ship, VectorLF3 start, ref VesselGroups groups)
        {
            var source = groups.Source?.Kinematics;
            var destination = groups.Destination?.Kinematics;
            if (source == null && destination == null) return;
            var advanced = ship.uPos; int members = (source?.Count ?? 0) + (destination?.Count ?? 0);
            for (int step = 0; step < members; step++)
            {
                bool changed = (source != null && CentralDarkFogObstacles.KeepOutside(source, start, ref ship.uPos)) |
                               (destination != null && CentralDarkFogObstacles.KeepOutside(destination, start, ref ship.uPos));
                if (!changed) break;
            }
            // If the position was adjusted, uVel is set to a unit vector along the accepted
            // displacement from start. A near-zero displacement leaves uVel unchanged, which
            // avoids normalizing a zero vector.
            if (ship.uPos == advanced) return;
            var accepted = ship.uPos - start;
            if (accepted.sqrMagnitude > 1e-16) ship.uVel = (Vector3)accepted.normalized;
        }

        /// <summary>
        /// Either field may be null, and each hook treats null as "no system" and falls back to
        /// native behavior.
        /// </summary>
        internal struct VesselGroups { internal CentralMultiStarSystem Source, Destination; }
    }
}
