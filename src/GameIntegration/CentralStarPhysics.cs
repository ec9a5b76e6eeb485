/*
 * Redirects the game's star-based sailing and detail code to the individual member stars of a
 * central multi-star system, by rewriting four native methods with Harmony transpilers. Each
 * transpiler finds a native read of the single star's radius, position or gravity and swaps it for
 * a call into a static helper. Each helper asks CentralMultiStarRuntime for member kinematics and
 * falls back to the native value when the star has none. Within one sail tick, SailFrame adjusts
 * the reference velocity first, SailAssist then changes velocity and records which member it used,
 * and SailPose reads that record to turn the ship. A transpiler whose expected instruction pattern
 * is missing throws instead of emitting partial code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    // Lets every gameplay consumer use whichever multi-star member is actually near.
    internal static class CentralStarPhysics
    {
        /// <summary>
        /// Ref accessor for the private uForce field, so SailAssist can add its gravity
        /// counterforce to the sail's accumulated force.
        /// </summary>
        private static AccessTools.FieldRef<PlayerMove_Sail, VectorLF3> _sailForce;
        /// <summary>
        /// Step length used by the assist maths: one sixtieth per tick.
        /// </summary>
        private const double Dt = 1.0 / 60.0;
        /// <summary>
        /// Altitude above a member's view radius where assist starts. AssistWeight ramps it to full
        /// over FlybyClearance below this.
        /// </summary>
        internal const double AssistStart = 1000.0;
        /// <summary>
        /// Altitude the radial part of TryOrbitAssist steers toward.
        /// </summary>
        internal const double AssistTarget = 300.0;
        /// <summary>
        /// Margins added to each member's view radius to give the hit and soft radii passed to
        /// SoftLimit in LimitMembers.
        /// </summary>
        internal const float HitMargin = 10f;
        internal const float SoftMargin = 80f;
        /// <summary>
        /// Added to the authored edge in FlybyRadius, and also the width of the AssistWeight ramp.
        /// </summary>
        internal const double FlybyClearance = 500.0;

        /// <summary>
        /// Handoff from SailAssist to SailPose. It is valid only while _assistTick equals the
        /// current game tick, and SailPose clears it after reading.
        /// </summary>
        private static long _assistTick = long.MinValue;
        private static int _assistMember = -1;
        private static double _assistWeight;
        /// <summary>
        /// One-entry cache for TryNearestBody, so DetailCenter and DetailRadius pick the same
        /// member within a tick.
        /// </summary>
        private static long _detailTick = long.MinValue;
        private static StarData _detailStar;
        private static CentralStarKinematics _detailMembers;
        private static VectorLF3 _detailPos;
        private static int _detailMember = -1;

        /// <summary>
        /// Applies all four transpilers and returns how many were installed. The field ref must be
        /// set before any patched GameTick runs SailAssist.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var self = typeof(CentralStarPhysics);
            _sailForce = AccessTools.FieldRefAccess<PlayerMove_Sail, VectorLF3>("uForce");
            harmony.Patch(PatchHelpers.DeclaredMethod(
                    typeof(PlayerController), nameof(PlayerController.ApplyGravity)),
                    transpiler: PatchHelpers.Hook(self, nameof(UseMemberGravity)));
            harmony.Patch(PatchHelpers.DeclaredMethod(
                    typeof(PlayerMove_Sail), nameof(PlayerMove_Sail.GameTick), typeof(long)),
                    transpiler: PatchHelpers.Hook(self, nameof(UseMemberSail)));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIGame), "_OnUpdate"),
                transpiler: PatchHelpers.Hook(self, nameof(UseMemberStarDetail)));
            harmony.Patch(PatchHelpers.DeclaredMethod(
                    typeof(GuideMissionStandardMode), nameof(GuideMissionStandardMode.CalculateCurve)),
                    transpiler: PatchHelpers.Hook(self, nameof(UseGroupFlyby)));
            return 4;
        }

        private static MethodInfo Own(string name)
        {
            return PatchHelpers.DeclaredMethod(typeof(CentralStarPhysics), name);
        }

        // Replace the native star gravity term with the combined gravity of the members.
        private static IEnumerable<CodeInstruction> UseMemberGravity(
            IEnumerable<CodeInstruction> instructions)
        {
            // The native code reads the star's physicsRadius twice, both times from the same
            // local, then multiplies a vector by a double and stores the gravity term. The call
            // inserted after that multiply consumes the native vector, the reloaded star local and
            // the controller (arg 0), and its result is stored in place of the native value.
            // Requiring the multiply to be the method's last one ensures only the gravity term is
            // replaced.
            var code = new List<CodeInstruction>(instructions);
            MethodInfo radius = PatchHelpers.DeclaredGetter(
                typeof(StarData), nameof(StarData.physicsRadius));
            MethodInfo multiply = PatchHelpers.DeclaredMethod(
                typeof(VectorLF3), "op_Multiply", typeof(VectorLF3), typeof(double));
            int[] radii = Indices(code, c => c.Calls(radius));
            Require(radii.Length == 2, "Expected the native clamp to read the star physics radius twice.");
            CodeInstruction load = code[radii[1] - 1];
            Require(PatchHelpers.LoadsLocal(load) && PatchHelpers.LoadsLocal(code[radii[0] - 1]) &&
                    PatchHelpers.LocalIndex(load) == PatchHelpers.LocalIndex(code[radii[0] - 1]),
                    "Expected both physics radius reads on the local star.");
            int gravity = code.FindIndex(radii[1], c => c.Calls(multiply));
            Require(gravity > 0 && PatchHelpers.StoresLocal(code[gravity + 1]) &&
                    Indices(code, c => c.Calls(multiply)).Last() == gravity,
                    "Expected one native star gravity term.");
            code.InsertRange(gravity + 1, new[] {
                new CodeInstruction(load.opcode, load.operand),
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Own(nameof(StarGravity))) });
            return code;
        }

        // Add the member frame before visual_uvel is stored, insert assist and pose after the
        // native star branches, and route the native star hard limits through the members.
        private static IEnumerable<CodeInstruction> UseMemberSail(
            IEnumerable<CodeInstruction> instructions)
        {
            // Insertions run from the highest index down (second pose branch, first pose branch,
            // then frame) so earlier indices stay valid. The in-place SoftLimit rewrites don't
            // shift any index.
            var code = new List<CodeInstruction>(instructions);
            MethodInfo localStar = PatchHelpers.DeclaredGetter(typeof(GameMain), nameof(GameMain.localStar));
            MethodInfo warping = PatchHelpers.DeclaredGetter(typeof(Player), nameof(Player.warping));
            MethodInfo subtract = PatchHelpers.DeclaredMethod(typeof(VectorLF3), "op_Subtraction",
                typeof(VectorLF3), typeof(VectorLF3));
            MethodInfo softLimit = PatchHelpers.DeclaredMethod(typeof(PlayerMove_Sail), "SoftLimit");
            MethodInfo viewRadius = PatchHelpers.DeclaredGetter(typeof(StarData), nameof(StarData.viewRadius));
            FieldInfo player = PatchHelpers.DeclaredField(typeof(PlayerAction), "player");
            FieldInfo visual = PatchHelpers.DeclaredField(typeof(PlayerMove_Sail), "visual_uvel");
            int[] starLoads = Indices(code, c => c.Calls(localStar));
            Require(starLoads.Length == 1 && PatchHelpers.StoresLocal(code[starLoads[0] + 1]),
                "Expected one cached local star.");
            int starLocal = PatchHelpers.LocalIndex(code[starLoads[0] + 1]);
            int[] limits = Indices(code, c => c.Calls(softLimit));
            // A SoftLimit call counts as a star limit when the up to 24 instructions before it
            // call viewRadius exactly twice. The other two calls must be left untouched.
            int[] starLimits = limits.Where(index => code.Skip(Math.Max(0, index - 24))
                    .Take(Math.Min(index, 24)).Count(c => c.Calls(viewRadius)) == 2).ToArray();
            Require((starLimits.Length == 1 || starLimits.Length == 2) &&
                    limits.Length == starLimits.Length + 2, "Expected one or two native star hard limits.");
            foreach (int index in starLimits) {
                // Turning the instance call into a static call keeps the stack layout, because
                // StarSoftLimit takes the sail first and then the same arguments as SoftLimit.
                code[index].opcode = OpCodes.Call;
                code[index].operand = Own(nameof(StarSoftLimit));
            }

            // Matches the pattern "load star local, branch, this.player.warping, branch", which
            // guards each native star block. Inserting after the load lets SailAssist and SailPose
            // replace the tested star. Returning null makes the branch skip the native block.
            int[] poses = Indices(code, (c, i) => i + 5 < code.Count &&
                    PatchHelpers.LoadsLocal(c) && PatchHelpers.LocalIndex(c) == starLocal &&
                    PatchHelpers.IsBranch(code[i + 1], false) && code[i + 2].opcode == OpCodes.Ldarg_0 &&
                    code[i + 3].LoadsField(player, false) && code[i + 4].Calls(warping) &&
                    PatchHelpers.IsBranch(code[i + 5], true));
            Require(poses.Length == 2 && poses[0] < poses[1] && poses[1] < starLimits[0],
                "Expected the native star orbit and pose branches.");

            // visual_uvel is stored as something minus a local. SailFrame is inserted before the
            // subtraction, and its result is duplicated: one copy updates the local, the other is
            // subtracted.
            int frame = code.FindIndex(c => c.StoresField(visual));
            Require(frame > 1 && frame < poses[0] && code[frame - 1].Calls(subtract) &&
                    PatchHelpers.LoadsLocal(code[frame - 2]),
                "Expected the native sail frame before the star branches.");
            code.InsertRange(poses[1] + 1, new[] {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Own(nameof(SailPose))) });
            code.InsertRange(poses[0] + 1, new[] {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Own(nameof(SailAssist))) });
            code.InsertRange(frame - 1, new[] {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Call, Own(nameof(SailFrame))),
                new CodeInstruction(OpCodes.Dup),
                StoreTo(code[frame - 2]) });
            return code;
        }

        // UIGame_StarDetail only opens if the player is inside the same physics radius used by
        // DE. Rewrite only those two native reads to the nearest visible member.
        private static IEnumerable<CodeInstruction> UseMemberStarDetail(
            IEnumerable<CodeInstruction> instructions)
        {
            // Replacing ldfld with a static call is stack-neutral: both pop the StarData and push
            // the value.
            var code = new List<CodeInstruction>(instructions);
            FieldInfo position = PatchHelpers.DeclaredField(typeof(StarData), nameof(StarData.uPosition));
            MethodInfo radius = PatchHelpers.DeclaredGetter(
                typeof(StarData), nameof(StarData.physicsRadius));
            int[] centers = Indices(code, c => c.LoadsField(position));
            int[] radii = Indices(code, c => c.Calls(radius));
            Require(centers.Length == 1 && radii.Length == 1 && centers[0] < radii[0],
                "Expected one native star detail distance check.");
            code[centers[0]].opcode = OpCodes.Call;
            code[centers[0]].operand = Own(nameof(DetailCenter));
            code[radii[0]].opcode = OpCodes.Call;
            code[radii[0]].operand = Own(nameof(DetailRadius));
            return code;
        }

        private static IEnumerable<CodeInstruction> UseGroupFlyby(
            IEnumerable<CodeInstruction> instructions)
        {
            // The opening flyby reads physicsRadius once. The static call takes the star left on
            // the stack.
            var code = new List<CodeInstruction>(instructions);
            MethodInfo radius = PatchHelpers.DeclaredGetter(
                typeof(StarData), nameof(StarData.physicsRadius));
            int[] radii = Indices(code, c => c.Calls(radius));
            Require(radii.Length == 1, "Expected one native opening flyby radius.");
            code[radii[0]].opcode = OpCodes.Call;
            code[radii[0]].operand = Own(nameof(FlybyRadius));
            return code;
        }

        /// <summary>
        /// For a member system, the radius is the authored edge scaled by 40000, plus the
        /// clearance, divided by 0.8, and never smaller than the native radius. For example,
        /// StellarEdgeAu 2 gives (80000 + 500) / 0.8 = 100625.
        /// </summary>
        internal static float FlybyRadius(StarData star)
        {
            CentralMultiStarSystem system;
            if (!CentralMultiStarRuntime.TryGet(star, out system)) return star.physicsRadius;
            double authored = system.Contract.StellarEdgeAu * 40000.0 + FlybyClearance;
            return Math.Max(star.physicsRadius, (float)(authored / 0.8));
        }

        /// <summary>
        /// Returns the members' combined gravity at the player's position, or the native term
        /// unchanged for ordinary stars.
        /// </summary>
        private static VectorLF3 StarGravity(
            VectorLF3 native, StarData star, PlayerController controller)
        {
            CentralStarKinematics members;
            return CentralMultiStarRuntime.TryGetMembers(star, out members)
                ? members.Gravity(controller.player.uPosition) : native;
        }

        /// <summary>
        /// Skipped on a planet, while warping, during the guide run, or without members. Otherwise
        /// it adds the nearest member's velocity scaled by AssistWeight, so at full weight the
        /// frame moves with that member.
        /// </summary>
        private static VectorLF3 SailFrame(VectorLF3 frame, PlayerMove_Sail sail)
        {
            Player player = sail.player;
            int member;
            double altitude;
            CentralStarKinematics members;
            if (GameMain.localPlanet != null || player.warping ||
                    sail.controller.gameData.guideRunning || !CentralMultiStarRuntime.TryGetMembers(
                        GameMain.localStar, out members)) return frame;
            member = members.Nearest(player.uPosition, members.ViewRadii, out altitude);
            double weight = AssistWeight(altitude);
            return weight <= 0.0 ? frame
                : frame + members.Velocities[member] * weight;
        }

        /// <summary>
        /// Resets the handoff state before any early exit, so SailPose never reuses an older
        /// result. For member systems it always returns null, which skips the native orbit block.
        /// </summary>
        private static StarData SailAssist(StarData star, PlayerMove_Sail sail)
        {
            CentralStarKinematics members;
            if (!CentralMultiStarRuntime.TryGetMembers(star, out members)) return star;
            _assistTick = GameMain.gameTick;
            _assistMember = -1;
            _assistWeight = 0.0;
            Player player = sail.player;
            if (player.warping) return null;
            VectorLF3 position = player.uPosition, velocity = player.uVelocity;
            int member = members.Nearest(position, members.ViewRadii, out _);
            // In dndMode gravity is zero, so the counterforce below is skipped and the velocity
            // change is zeroed.
            VectorLF3 gravityVector = PlayerMove_Sail.dndMode
                ? VectorLF3.zero : sail.controller.universalGravity;
            double gravity = gravityVector.magnitude;
            double weight;
            VectorLF3 change;
            if (!TryOrbitAssist(position, velocity, members.Positions[member],
                    members.Velocities[member], members.ViewRadii[member],
                    gravity, sail.input_aff_1, out weight, out change)) return null;
            _assistMember = member;
            _assistWeight = weight;
            GameData data = sail.controller.gameData;
            bool frozen = data.disableController || !player.isAlive;
            if (PlayerMove_Sail.dndMode) change = VectorLF3.zero;
            sail.UseSailEnergy(ref change, 1.5);
            // The velocity change is withheld while controls are disabled, the player is dead or
            // the guide runs, but the handoff is still recorded for SailPose.
            if (!frozen && !data.guideRunning) player.uVelocity += change;
            // remaining can only exceed 0.001 when gravity is non-zero, so the division below is
            // safe. With weight 1 and input_aff_2 0, the counter cancels gravity fully.
            double remaining = gravity * weight * (1.0 - sail.input_aff_2);
            if (remaining > 0.001f) {
                VectorLF3 counter = -gravityVector * (remaining / gravity);
                sail.UseSailEnergy(ref counter, Dt, 1.0);
                if (!data.guideRunning) _sailForce.Invoke(sail) = _sailForce.Invoke(sail) + counter;
            }
            return null;
        }

        /// <summary>
        /// Only runs after SailAssist in the same GameTick, because its branch comes later in the
        /// method. A mismatched tick yields weight 0.
        /// </summary>
        private static StarData SailPose(StarData star, PlayerMove_Sail sail)
        {
            CentralStarKinematics members;
            if (!CentralMultiStarRuntime.TryGetMembers(star, out members)) return star;
            int member = _assistMember;
            double weight = _assistTick == GameMain.gameTick ? _assistWeight : 0.0;
            _assistTick = long.MinValue; _assistMember = -1; _assistWeight = 0.0;
            Player player = sail.player;
            if (member < 0 || weight <= 0.0 || player.warping) return null;
            // Rotates the pose by how far the member-relative direction turns in one Dt step,
            // scaled down by the assist weight through Slerp.
            VectorLF3 before = player.uPosition - members.Positions[member];
            VectorLF3 after = before + (player.uVelocity - members.Velocities[member]) * Dt;
            Quaternion rotation = Quaternion.FromToRotation(
                (Vector3)before.normalized, (Vector3)after.normalized);
            rotation = Quaternion.Slerp(Quaternion.identity, rotation, (float)weight);
            if (sail.controller.gameData.disableController || !player.isAlive) return null;
            sail.sailPoser.targetURot = rotation * sail.sailPoser.targetURot;
            sail.sailPoser.targetURotWanted = rotation * sail.sailPoser.targetURotWanted;
            return null;
        }

        /// <summary>
        /// The native center and radii are ignored for member systems. The decision uses
        /// GameMain.localStar, the star the sail code itself cached.
        /// </summary>
        private static void StarSoftLimit(
            PlayerMove_Sail sail, VectorLF3 center, double hitRadius, double softRadius,
            float strength, ref VectorLF3 position, ref VectorLF3 velocity)
        {
            CentralStarKinematics members;
            if (CentralMultiStarRuntime.TryGetMembers(GameMain.localStar, out members))
                LimitMembers(sail, members, strength, ref position, ref velocity);
            else sail.SoftLimit(center, hitRadius, softRadius, strength, ref position, ref velocity);
        }

        /// <summary>
        /// The nearest member's position when the star has members, otherwise the native uPosition.
        /// </summary>
        private static VectorLF3 DetailCenter(StarData star)
        {
            CentralStarKinematics members;
            int member;
            return TryNearestBody(star, out members, out member) ? members.Positions[member] : star.uPosition;
        }

        private static float DetailRadius(StarData star)
        {
            CentralStarKinematics members;
            int member;
            return TryNearestBody(star, out members, out member)
                ? members.PhysicsRadii[member] : star.physicsRadius;
        }

        /// <summary>
        /// Nearest is measured against PhysicsRadii here, while sailing uses ViewRadii. The cache
        /// key includes position, so any player movement forces a new lookup. member is -1 when
        /// false is returned.
        /// </summary>
        private static bool TryNearestBody(
            StarData star, out CentralStarKinematics members, out int member)
        {
            member = -1;
            if (!CentralMultiStarRuntime.TryGetMembers(star, out members)) return false;
            long tick = GameMain.gameTick;
            VectorLF3 position = GameMain.mainPlayer.uPosition;
            if (_detailTick == tick && _detailStar == star && _detailMembers == members &&
                    _detailPos == position) { member = _detailMember; return true; }
            double ignored;
            member = members.Nearest(position, members.PhysicsRadii, out ignored);
            _detailTick = tick; _detailStar = star; _detailMembers = members;
            _detailPos = position; _detailMember = member;
            return true;
        }

        /// <summary>
        /// Zero at or above 1000, and also for NaN, because of the negated comparison. Below that
        /// it is (1000 - altitude) / 500, clamped: altitude 800 gives 0.4, and 500 or below gives
        /// 1.
        /// </summary>
        internal static double AssistWeight(double altitude)
        {
            return !(altitude < AssistStart)
                ? 0.0 : Maths.Clamp01((AssistStart - altitude) / FlybyClearance);
        }

        /// <summary>
        /// Works in the member's frame. It splits the relative velocity into radial and tangential
        /// parts and blends each toward a target, with blend = weight² × 0.08 × (1 - inputAffect)².
        /// It returns the world-velocity change that reaches the blended result. For weight 1 and
        /// no input, blend is 0.08.
        /// </summary>
        internal static bool TryOrbitAssist(
            VectorLF3 position, VectorLF3 velocity, VectorLF3 center, VectorLF3 centerVelocity,
            float viewRadius, double gravity, double inputAffect,
            out double weight, out VectorLF3 velocityChange)
        {
            weight = 0.0; velocityChange = VectorLF3.zero;
            VectorLF3 relativePosition = position - center;
            double distance = relativePosition.magnitude;
            double altitude = distance - viewRadius;
            // Returns false near the center so the division into the normal never uses a zero
            // distance.
            if (altitude >= AssistStart || distance < 0.000001) return false;
            VectorLF3 normal = relativePosition / distance;
            weight = AssistWeight(altitude);
            VectorLF3 relativeVelocity = velocity - centerVelocity;
            double native = 1.0 - inputAffect, blend = weight * weight * 0.08 * native * native;
            double radial = relativeVelocity.x * normal.x + relativeVelocity.y * normal.y +
                relativeVelocity.z * normal.z;
            VectorLF3 tangentVector = relativeVelocity - normal * radial;
            // curvature is the centripetal term tangent² / distance over one step, subtracted from
            // the radial velocity so an orbit doesn't drift outward.
            double tangent = tangentVector.magnitude, curvature = tangent * tangent / distance * Dt;
            double circularSpeed = Math.Sqrt(gravity * distance * 2.0);
            double targetSpeed = tangent * (1.0 - blend) + circularSpeed * blend;
            // Above 300 the target pulls inward at 1% of the excess, and below 300 it pushes
            // outward at 10% of the deficit. Altitude 800 gives -5, altitude 200 gives 10.
            double targetRadial = altitude > AssistTarget ? -(altitude - AssistTarget) * 0.01
                : (AssistTarget - altitude) * 0.1;
            double desiredRadial = radial * (1.0 - blend) + targetRadial * blend -
                curvature * weight * native;
            velocityChange = normal * desiredRadial + tangentVector.normalized * targetSpeed +
                centerVelocity - velocity;
            return true;
        }

        /// <summary>
        /// Applies SoftLimit once per member in that member's velocity frame. Position carries over
        /// between members. With view radius 2000, the hit radius is 2010 and the soft radius 2080.
        /// </summary>
        internal static void LimitMembers(
            PlayerMove_Sail sail, CentralStarKinematics members, float strength,
            ref VectorLF3 position, ref VectorLF3 velocity)
        {
            for (int i = 0; i < members.Count; i++) {
                VectorLF3 relative = velocity - members.Velocities[i];
                sail.SoftLimit(members.Positions[i], members.ViewRadii[i] + HitMargin,
                    members.ViewRadii[i] + SoftMargin, strength, ref position, ref relative);
                velocity = relative + members.Velocities[i];
            }
        }

        /// <summary>
        /// Collects every index whose instruction matches, in ascending order. The second overload
        /// also passes the index, so a pattern can look ahead.
        /// </summary>
        private static int[] Indices(List<CodeInstruction> code, Func<CodeInstruction, bool> match)
        {
            return Indices(code, (c, _) => match(c));
        }

        private static int[] Indices(
            List<CodeInstruction> code, Func<CodeInstruction, int, bool> match)
        {
            var found = new List<int>();
            for (int i = 0; i < code.Count; i++) if (match(code[i], i)) found.Add(i);
            return found.ToArray();
        }

        /// <summary>
        /// Builds the store matching a local load. Any other opcode, such as an address load,
        /// throws.
        /// </summary>
        private static CodeInstruction StoreTo(CodeInstruction load)
        {
            if (load.opcode == OpCodes.Ldloc_0) return new CodeInstruction(OpCodes.Stloc_0);
            if (load.opcode == OpCodes.Ldloc_1) return new CodeInstruction(OpCodes.Stloc_1);
            if (load.opcode == OpCodes.Ldloc_2) return new CodeInstruction(OpCodes.Stloc_2);
            if (load.opcode == OpCodes.Ldloc_3) return new CodeInstruction(OpCodes.Stloc_3);
            if (load.opcode == OpCodes.Ldloc_S) return new CodeInstruction(OpCodes.Stloc_S, load.operand);
            if (load.opcode == OpCodes.Ldloc) return new CodeInstruction(OpCodes.Stloc, load.operand);
            throw new InvalidOperationException("Expected a native local load.");
        }

        /// <summary>
        /// Aborts the transpiler with an InvalidOperationException that describes the missing
        /// native pattern.
        /// </summary>
        private static void Require(bool condition, string detail)
        {
            if (!condition) throw new InvalidOperationException(detail);
        }
    }
}
