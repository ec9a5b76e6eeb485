/*
 * Steers player crafts clear of a star's moving members, which
 * CentralMultiStarRuntime.TryGetMembers supplies, and picks fleet orbit planets by surface
 * clearance. Install adds one rewrite of orbit selection, two prefixes that take over the
 * avoidance and occlusion checks when the craft's star has members, and a rewrite of GameTick that
 * brackets each unit's local movement. In that rewrite, BeginUnitStep runs after the
 * fire-condition update and stores a UnitStep in an added local. LimitUnitStep then runs before
 * the astro-id recheck and pushes the moved craft back outside members. Every IL rewrite checks
 * the exact instruction shape first and throws rather than patch an unexpected layout.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    // Player fleets are directed orders, not the construction autopilot. Their static destination
    // is still taken across all star systems, while automatic target selection stays inside the
    // occupied star. Live units are clamped by their shared speed-aware avoidance state.
    internal static class PlayerFleetNavigationPatches
    {
        /// <summary>
        /// Patches four game methods and returns that count. The by-ref CraftData and VectorLF3
        /// types select the overloads whose craft and position parameters are passed by ref.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var craftRef = typeof(CraftData).MakeByRefType();
            var posRef = typeof(VectorLF3).MakeByRefType();
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(FleetComponent), "DetermineOrbitingAstro",
                    typeof(SpaceSector), craftRef),
                transpiler: Hook("RewriteOrbitSelection"));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UnitComponent), "GetAstroAvoidanceTargetPos",
                    typeof(SpaceSector), typeof(float), typeof(int), posRef, craftRef),
                prefix: Hook("CentralAvoidance"));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UnitComponent), "IsPlanetaryOcclusion",
                    typeof(SpaceSector), typeof(int), posRef, craftRef),
                prefix: Hook("CentralOcclusion"));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(CombatSpaceSystem), "GameTick", typeof(long)),
                transpiler: Hook("RewriteUnitStep"));
            return 4;
        }

        private static HarmonyMethod Hook(string name)
        {
            return PatchHelpers.Hook(typeof(PlayerFleetNavigationPatches), name);
        }

        private static MethodInfo Own(string name)
        {
            return PatchHelpers.DeclaredMethod(typeof(PlayerFleetNavigationPatches), name);
        }

        // When no point is assigned, the fleet descends toward one planet in the craft's own star.
        private static IEnumerable<CodeInstruction> RewriteOrbitSelection(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            var nearestPlanet = PatchHelpers.DeclaredMethod(typeof(SpaceSector), "GetNearestPlanet",
                typeof(int), typeof(double).MakeByRefType(), typeof(VectorLF3).MakeByRefType(), typeof(bool));
            var craftPos = PatchHelpers.DeclaredField(typeof(CraftData), "pos");
            var planetRadius = PatchHelpers.DeclaredGetter(typeof(PlanetData), "realRadius");
            var planetAstroId = PatchHelpers.DeclaredGetter(typeof(PlanetData), "astroId");
            // The unique GetNearestPlanet call anchors the match. Its argument loads start six
            // instructions earlier: sector, local 1, an unchecked slot, the craft, its pos address
            // and true. The eleven instructions after it store the planet in local 2, compare
            // local 3 with realRadius + 400, branch away when not closer, and return the planet's
            // astroId.
            var site = FindUnique(code, __originalMethod, nearestPlanet);
            int arguments = site - 6;
            int end = site + 12;
            if (arguments < 0 || end >= code.Count
                || code[arguments].opcode != OpCodes.Ldarg_0
                || !PatchHelpers.LoadsLocal(code[arguments + 1], 1)
                || code[arguments + 3].opcode != OpCodes.Ldarg_1
                || !code[arguments + 4].LoadsField(craftPos, true)
                || code[arguments + 5].opcode != OpCodes.Ldc_I4_1
                || !PatchHelpers.StoresLocal(code[site + 1], 2)
                || !PatchHelpers.LoadsLocal(code[site + 2], 3)
                || !PatchHelpers.LoadsLocal(code[site + 3], 2)
                || !code[site + 4].Calls(planetRadius)
                || !PatchHelpers.IsFloat(code[site + 5], 400f)
                || code[site + 6].opcode != OpCodes.Add
                || code[site + 7].opcode != OpCodes.Conv_R8
                || (code[site + 8].opcode != OpCodes.Bge_Un_S && code[site + 8].opcode != OpCodes.Bge_Un)
                || !PatchHelpers.LoadsLocal(code[site + 9], 2)
                || !code[site + 10].Calls(planetAstroId)
                || code[site + 11].opcode != OpCodes.Ret)
            {
                // The dump shows at most 19 instructions from the argument start, clamped so a
                // short method still reports.
                throw new InvalidOperationException("Unexpected fleet automatic orbit selection in "
                    + __originalMethod + ": " + string.Join(" | ", code.GetRange(Math.Max(0, arguments),
                    Math.Min(19, code.Count - Math.Max(0, arguments)))));
            }

            // The replacement loads the same sector, local 1, craft and pos address and calls
            // SelectPlanetForFleet. It returns a nonzero astroId at once, and on 0 it jumps to the
            // label the removed bge used, so the path after the planet test runs as before.
            var astroId = generator.DeclareLocal(typeof(int));
            var replacement = new[]
            {
                code[arguments],
                code[arguments + 1],
                code[arguments + 3],
                code[arguments + 4],
                new CodeInstruction(OpCodes.Call, Own("SelectPlanetForFleet")),
                new CodeInstruction(OpCodes.Stloc, astroId),
                new CodeInstruction(OpCodes.Ldloc, astroId),
                new CodeInstruction(OpCodes.Brfalse, code[site + 8].operand),
                new CodeInstruction(OpCodes.Ldloc, astroId),
                new CodeInstruction(OpCodes.Ret)
            };
            // Removes the 18 instructions from the argument start through the ret. The first of
            // them is reused at the head of the replacement, so any label on it still leads into
            // the new code.
            code.RemoveRange(arguments, end - arguments);
            code.InsertRange(arguments, replacement);
            return code;
        }

        /// <summary>
        /// Converts the pos, held relative to the star's astro frame, into the frame of
        /// planet.uPosition, then searches that star. Dividing a star astro id by 100 gives its
        /// star id, so 300 gives star 3.
        /// </summary>
        private static int SelectPlanetForFleet(SpaceSector sector, int starAstroId,
            ref VectorLF3 localPosition)
        {
            var position = VectorLF3.zero;
            sector.TransformFromAstro_ref(starAstroId, ref position, ref localPosition);
            return SelectOrbitPlanet(sector.galaxy.StarById(starAstroId / 100), position);
        }

        /// <summary>
        /// Picks, among planets whose surface is less than 400 away, the one with the smallest
        /// clearance (centre distance minus realRadius); ties go to the lower astroId, and 0 means
        /// none qualified. For example, a radius-200 planet at distance 450 (clearance 250) loses
        /// to a radius-600 planet at distance 800 (clearance 200). Clearance is negative inside a
        /// planet.
        /// </summary>
        internal static int SelectOrbitPlanet(StarData star, VectorLF3 position)
        {
            int best = 0;
            double bestClearance = 400d;
            for (int p = 0; p < star.planetCount; p++)
            {
                var planet = star.planets[p];
                float radius = planet.realRadius;
                double squared = (position - planet.uPosition).sqrMagnitude;
                double required = radius + 400d;
                if (squared >= required * required)
                {
                    continue;
                }
                double clearance = Math.Sqrt(squared) - radius;
                int astroId = planet.astroId;
                if (clearance < bestClearance || (clearance == bestClearance && astroId < best))
                {
                    bestClearance = clearance;
                    best = astroId;
                }
            }
            return best;
        }

        /// <summary>
        /// Returning true lets the game's own check run when the craft's star has no members.
        /// Otherwise __result and targetUPos are computed here, and returning false skips the game
        /// method.
        /// </summary>
        private static bool CentralAvoidance(SpaceSector sector, float speed, int targetAstroId,
            ref VectorLF3 targetUPos, ref CraftData craft, ref bool __result)
        {
            var host = CentralHost(sector, craft.astroId);
            CentralStarKinematics members;
            if (!CentralMultiStarRuntime.TryGetMembers(host, out members))
            {
                return true;
            }
            var start = VectorLF3.zero;
            sector.TransformFromAstro_ref(craft.astroId, ref start, ref craft.pos);
            UnityEngine.Vector3 unused = default(UnityEngine.Vector3), targetVelocity = default(UnityEngine.Vector3);
            sector.galaxyAstros[targetAstroId].VelocityU(ref unused, ref targetVelocity);
            // The path is the remaining offset to the target plus the craft's velocity relative to
            // the target astro, so a target moving with the craft adds nothing.
            var path = targetUPos - start + (VectorLF3)(craft.vel - targetVelocity);
            // Preserve the desired arrival offset, but let the shared clamp choose its direction.
            __result = TrySteer(host, members, sector.galaxyAstros, start, path, speed,
                targetAstroId, ref targetUPos);
            return false;
        }

        // A straight path is replaced by a relative-velocity detour around the first moving member
        // whose expanded cylinder or sphere lies ahead. The outward top becomes a route when needed.
        internal static bool TrySteer(StarData host, CentralStarKinematics members,
            AstroData[] astros, VectorLF3 start, VectorLF3 path, float speed,
            int targetAstroId, ref VectorLF3 target)
        {
            // Members are kept 150 beyond their radius and step sideways by their diameter plus
            // 200. Planets use 50 and 100, or 20 and 70 when the planet is the target, so arrival
            // stays possible.
            const double StopMargin = 200;
            const double TopHeight = 150;
            double length = path.magnitude;
            if (length < 1e-34)
            {
                return false;
            }
            var direction = path / length;
            // Obstacles whose centres lie farther than their radius plus 5000 plus speed are
            // ignored.
            double look = 5000f + speed;
            double closest = double.MaxValue;
            var detour = VectorLF3.zero;
            for (int p = 0; p < host.planetCount; p++)
            {
                ref var planet = ref astros[host.astroId + p + 1];
                float radius = planet.uRadius;
                if (radius < 1f)
                {
                    continue;
                }
                bool isTarget = targetAstroId == host.astroId + p + 1;
                CheckSteeringObstacle(planet.uPos - start, direction, length, radius + look,
                    radius + (isTarget ? 20 : 50), 2 * radius + (isTarget ? 70 : 100),
                    ref closest, ref detour);
            }
            for (int m = 0; m < members.Count; m++)
            {
                double radius = Math.Max(members.PhysicsRadii[m], members.OccupiedRadii[m]);
                double aheadLength = Math.Min(length, radius + look);
                // Re-expresses the look-ahead in the member's moving frame. The craft covers
                // aheadLength in aheadLength / speed, with speed floored at 1, while the member
                // moves Velocities[m] times that. For example, speed 1000 and aheadLength 2000
                // give time 2, so a member moving 300 along x shifts the segment by -600 in x.
                double time = aheadLength / Math.Max(1f, speed);
                var relative = direction * aheadLength - members.Velocities[m] * time;
                double relativeLength = relative.magnitude;
                if (relativeLength < 1e-34)
                {
                    continue;
                }
                CheckSteeringObstacle(members.Positions[m] - start, relative / relativeLength,
                    relativeLength, radius + look, radius + TopHeight, 2 * radius + StopMargin,
                    ref closest, ref detour);
            }
            if (closest == double.MaxValue)
            {
                return false;
            }
            // The detour keeps the path's length but takes the detour's direction, aiming sideways
            // of the nearest blocker.
            target = start + detour.normalized * length;
            return true;
        }

        /// <summary>
        /// Tests one sphere of radius exclusion against the segment from the origin along
        /// direction. If it is the nearest hit so far within reach, it updates closest and detour.
        /// The detour goes to the point on the line to the centre that stops exclusion short of it,
        /// then moves steering away from the centre's side. For example, direction (1,0,0), offset
        /// (1000,100,0), exclusion 250 and steering 500 give exit about (751,75,0) and detour about
        /// (751,-425,0).
        /// </summary>
        private static void CheckSteeringObstacle(VectorLF3 offset, VectorLF3 direction,
            double length, double reach, double exclusion, double steering,
            ref double closest, ref VectorLF3 detour)
        {
            double coordinate = VectorLF3.Dot(offset, direction);
            double squared = offset.sqrMagnitude;
            if (coordinate >= length || coordinate < 0
                || squared - coordinate * coordinate >= exclusion * exclusion)
            {
                return;
            }
            double distance = Math.Sqrt(squared);
            if (distance > reach || distance >= closest)
            {
                return;
            }
            closest = distance;
            // Inside the exclusion the scale is negative, so exit points away from the centre. A
            // centre at the start backs off along the path.
            var exit = distance > 1e-34
                ? offset * ((distance - exclusion) / distance)
                : -direction * exclusion;
            var side = direction * VectorLF3.Dot(exit, direction) - exit;
            // A centre on the line leaves no sideways part, so a perpendicular is built from world
            // up, or from z when direction is nearly vertical.
            if (side.sqrMagnitude < 1e-20)
            {
                var reference = Math.Abs(direction.y) < 0.9 ? new VectorLF3(0, 1, 0)
                    : new VectorLF3(0, 0, 1);
                side = reference - direction * VectorLF3.Dot(reference, direction);
            }
            detour = exit + side.normalized * steering;
        }

        // Segment-vs-fixed-member fallback for every status path outside GameTick's Update step.
        private static bool CentralOcclusion(SpaceSector sector, int starAstroId,
            ref VectorLF3 targetUPos, ref CraftData craft, ref bool __result)
        {
            var host = CentralHost(sector, starAstroId);
            CentralStarKinematics members;
            if (!CentralMultiStarRuntime.TryGetMembers(host, out members))
            {
                return true;
            }
            var start = VectorLF3.zero;
            sector.TransformFromAstro_ref(starAstroId, ref start, ref craft.pos);
            __result = IsOccluded(host, members, sector.galaxyAstros, start, targetUPos);
            return false;
        }

        /// <summary>
        /// Reports whether the segment meets any member, treated as a stationary sphere of its
        /// larger radius, or any host planet by uRadius. A zero-length segment can only be blocked
        /// by members.
        /// </summary>
        internal static bool IsOccluded(StarData host, CentralStarKinematics members,
            AstroData[] astros, VectorLF3 start, VectorLF3 target)
        {
            for (int member = 0; member < members.Count; member++)
            {
                var position = members.Positions[member];
                if (CentralDarkFogObstacles.IntersectsStep(start, target, position, position,
                    Math.Max(members.PhysicsRadii[member], members.OccupiedRadii[member])))
                {
                    return true;
                }
            }
            var path = target - start;
            double distance = path.magnitude;
            if (distance == 0)
            {
                return false;
            }
            path /= distance;
            for (int p = 0; p < host.planetCount; p++)
            {
                ref var planet = ref astros[host.astroId + p + 1];
                float radius = planet.uRadius;
                if (radius < 1f)
                {
                    break;
                }
                var center = planet.uPos - start;
                double step = VectorLF3.Dot(center, path);
                // A hit needs the centre's projection to fall inside the segment and the
                // perpendicular distance to be below the radius.
                if (step >= 0 && step < distance && center.sqrMagnitude - step * step < radius * radius)
                {
                    return true;
                }
            }
            return false;
        }

        // AstroPose orbits are computed on the CPU and never update craft.pos; limiting the local
        // axial diameter at its next position covers both constant and real ballistic acceleration.
        private readonly struct UnitStep
        {
            internal readonly CentralStarKinematics Members;
            internal readonly int AstroId;
            internal readonly VectorLF3 Start, LocalStart;
            internal UnitStep(CentralStarKinematics members, int astroId,
                VectorLF3 start, VectorLF3 localStart)
            {
                Members = members;
                AstroId = astroId;
                Start = start;
                LocalStart = localStart;
            }
        }

        /// <summary>
        /// Snapshots the craft before the game moves it: its astro frame, its position in the
        /// shared frame and its frame-local position. A default result, with null Members, means
        /// there is nothing to limit.
        /// </summary>
        private static PlayerFleetNavigationPatches.UnitStep BeginUnitStep(
            SpaceSector sector, ref CraftData craft)
        {
            CentralStarKinematics members;
            if (!CentralMultiStarRuntime.TryGetMembers(
                CentralHost(sector, craft.astroId), out members))
            {
                return default(UnitStep);
            }
            var start = VectorLF3.zero;
            sector.TransformFromAstro_ref(craft.astroId, ref start, ref craft.pos);
            return new UnitStep(members, craft.astroId, start, craft.pos);
        }

        /// <summary>
        /// Skips crafts with no snapshot, crafts whose astro frame changed during the step, and
        /// crafts with owner at or below zero. The moved local position is mapped through the
        /// frame's next pose (uRotNext, uPosNext). When KeepOutside returns false, the craft is
        /// left as the game moved it.
        /// </summary>
        private static void LimitUnitStep(SpaceSector sector, ref CraftData craft,
            PlayerFleetNavigationPatches.UnitStep step)
        {
            if (step.Members == null || craft.astroId != step.AstroId || craft.owner <= 0)
            {
                return;
            }
            ref var localFrame = ref sector.galaxyAstros[step.AstroId];
            var target = VectorLF3.zero;
            Maths.QRotateLF_ref(ref localFrame.uRotNext, ref craft.pos, ref target);
            target += localFrame.uPosNext;
            if (!CentralDarkFogObstacles.KeepOutside(step.Members, step.Start, ref target))
            {
                return;
            }
            // The point goes back through the inverse of the same next pose. Velocity is the
            // corrected local displacement times 60, so a 2-unit step gives 120.
            target -= localFrame.uPosNext;
            Maths.QInvRotateLF_refout(ref localFrame.uRotNext, ref target, ref craft.pos);
            craft.vel = (UnityEngine.Vector3)((craft.pos - step.LocalStart) * 60);
        }

        /// <summary>
        /// Returns a star only when astroId is a galaxy astro and a multiple of 100; a planet frame
        /// such as 301 gives null.
        /// </summary>
        private static StarData CentralHost(SpaceSector sector, int astroId)
        {
            return SpaceSector.IsGalaxyAstro(astroId) && astroId % 100 == 0
                ? sector.galaxy.StarById(astroId / 100) : null;
        }

        /// <summary>
        /// Brackets each unit's local movement inside GameTick. BeginUnitStep goes right after the
        /// unique UpdateFireCondition call, and LimitUnitStep goes before the four-instruction
        /// argument setup of the unique DetermineCraftAstroId call. Local 25 must be the by-ref
        /// CraftData feeding both, so both hooks see the same craft.
        /// </summary>
        private static IEnumerable<CodeInstruction> RewriteUnitStep(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod,
            ILGenerator generator)
        {
            var code = new List<CodeInstruction>(instructions);
            var updateFire = PatchHelpers.DeclaredMethod(typeof(UnitComponent), "UpdateFireCondition");
            var determineAstroId = PatchHelpers.DeclaredMethod(typeof(UnitComponent), "DetermineCraftAstroId");
            var spaceSector = PatchHelpers.DeclaredField(typeof(CombatSpaceSystem), "spaceSector");
            int afterUpdateFire = FindUnique(code, __originalMethod, updateFire) + 1;
            int localUpdate = FindUnique(code, __originalMethod, determineAstroId) - 4;
            if (localUpdate <= afterUpdateFire
                || __originalMethod.GetMethodBody().LocalVariables[25].LocalType
                    != typeof(CraftData).MakeByRefType()
                || !PatchHelpers.LoadsLocal(code[afterUpdateFire - 5], 25)
                || code[localUpdate + 1].opcode != OpCodes.Ldarg_0
                || !code[localUpdate + 2].LoadsField(spaceSector, false)
                || !PatchHelpers.LoadsLocal(code[localUpdate + 3], 25))
            {
                throw new InvalidOperationException("Unexpected player unit tick positions in " + __originalMethod);
            }

            var step = generator.DeclareLocal(typeof(PlayerFleetNavigationPatches.UnitStep));
            // The later site is patched first so the earlier index afterUpdateFire is not shifted.
            Insert(code, localUpdate, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, spaceSector),
                new CodeInstruction(OpCodes.Ldloc_S, (byte)25),
                new CodeInstruction(OpCodes.Ldloc, step),
                new CodeInstruction(OpCodes.Call, Own("LimitUnitStep"))
            });
            Insert(code, afterUpdateFire, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, spaceSector),
                new CodeInstruction(OpCodes.Ldloc_S, (byte)25),
                new CodeInstruction(OpCodes.Call, Own("BeginUnitStep")),
                new CodeInstruction(OpCodes.Stloc, step)
            });
            return code;
        }

        /// <summary>
        /// Throws when the call is absent or repeated, since a repeat would make the site
        /// ambiguous.
        /// </summary>
        private static int FindUnique(List<CodeInstruction> code, MethodBase target, MethodInfo call)
        {
            int index = code.FindIndex(instruction => instruction.Calls(call));
            if (index < 0 || index != code.FindLastIndex(instruction => instruction.Calls(call)))
            {
                throw new InvalidOperationException("Expected one " + call.Name + " call in " + target);
            }
            return index;
        }

        /// <summary>
        /// Inserts before code[index] but keeps that object first. It takes insertion[0]'s opcode
        /// and operand, and a fresh copy of the displaced instruction follows the block. Branches
        /// that targeted that point therefore also run the inserted code.
        /// </summary>
        private static void Insert(List<CodeInstruction> code, int index, CodeInstruction[] insertion)
        {
            var moved = code[index];
            code[index] = new CodeInstruction(moved.opcode, moved.operand);
            moved.opcode = insertion[0].opcode;
            moved.operand = insertion[0].operand;
            insertion[0] = moved;
            code.InsertRange(index, insertion);
        }
    }
}
