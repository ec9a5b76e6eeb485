/*
 * Keeps player delivery couriers moving sensibly and keeps their orders when dispenser power is
 * boosted, by splicing calls into two native dispenser methods. AdjustFlight routes each courier's
 * computed position through PlayerStep just before it is stored, and AdjustRematch asks
 * RetainOrder whether a rematch should leave an order in place. Both transpilers check an exact
 * instruction shape and throw if it differs. Both helpers keep native behaviour whenever the
 * multiplier is at most 1.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class CourierNavigationPatches
    {
        /// <summary>
        /// Returns the number of transpilers it registers.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            PatchHelpers.Transpiler(harmony, typeof(DispenserComponent), "InternalTick", typeof(CourierNavigationPatches), "AdjustFlight");
            PatchHelpers.Transpiler(harmony, typeof(DispenserComponent), "OnRematchPairs", typeof(CourierNavigationPatches), "AdjustRematch");
            return 2;
        }

        /// <summary>
        /// Requires exactly one call to Vector3.normalized, followed by add, a Vector3-by-float
        /// multiply and a Vector3 stobj, and then a load of workCourierDatas indexed by a local;
        /// that index local, at start + 9, is reused to find the courier.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdjustFlight(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var normalized = PatchHelpers.DeclaredGetter(typeof(Vector3), "normalized");
            int start = code.FindIndex(i => i.Calls(normalized));
            if (start < 0 || start != code.FindLastIndex(i => i.Calls(normalized)) || start + 9 >= code.Count
                || code[start + 3].opcode != OpCodes.Add
                || !code[start + 4].Calls(PatchHelpers.DeclaredMethod(typeof(Vector3), "op_Multiply", typeof(Vector3), typeof(float)))
                || code[start + 5].opcode != OpCodes.Stobj || !object.Equals(code[start + 5].operand, typeof(Vector3))
                || !code[start + 8].LoadsField(PatchHelpers.DeclaredField(typeof(DispenserComponent), "workCourierDatas"))
                || !PatchHelpers.LoadsLocal(code[start + 9]))
            {
                throw new InvalidOperationException("Unrecognized player courier endpoint projection.");
            }
            var item = code[start + 9];
            // Inserted before the stobj while the native result is still on the stack, so it
            // becomes PlayerStep's first argument, followed by the courier's begin, argument 4 as
            // target, argument 7 as speed and argument 1 as factory; stobj then stores the
            // returned vector.
            code.InsertRange(start + 5, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, code[start + 8].operand),
                new CodeInstruction(item.opcode, item.operand),
                new CodeInstruction(OpCodes.Ldelema, typeof(CourierData)),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(typeof(CourierData), "begin")),
                new CodeInstruction(OpCodes.Ldarg_S, (byte)4), new CodeInstruction(OpCodes.Ldarg_S, (byte)7),
                new CodeInstruction(OpCodes.Ldarg_1),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(
                    typeof(CourierNavigationPatches), "PlayerStep", typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(PlanetFactory)))
            });
            return code;
        }

        /// <summary>
        /// Moves from previous toward target along an arc around the origin instead of returning
        /// the native result, but only when the two points are more than 90 degrees apart and the
        /// multiplier exceeds 1.
        /// </summary>
        internal static Vector3 PlayerStep(Vector3 native, Vector3 previous, Vector3 target, float speed, PlanetFactory factory)
        {
            if (Vector3.Dot(previous, target) >= 0f || DispenserPowerPatches.Multiplier(factory.planet) <= 1.0)
                return native; // keep native order/result/timing for generic couriers

            // u and v are unit directions, and side is the part of v perpendicular to u, whose
            // length is the sine of the angle between them.
            VectorLF3 p = previous, t = target, u = p / p.magnitude, v = t / t.magnitude;
            double cos = System.Math.Max(-1.0, System.Math.Min(1.0, VectorLF3.Dot(u, v)));
            VectorLF3 side = v - u * cos;
            double sin = side.magnitude, angle = System.Math.Atan2(sin, cos), d0 = p.magnitude, d1 = t.magnitude;
            // Path length combines the arc (angle times the larger of d0 and the mean radius) with
            // the radial change; e.g. previous (100,0,0) and target (-100,100,0) give angle 2.356,
            // arc about 284 and gap 41.4, about 287 in all, so speed 600 (step 10) gives scale
            // about 0.035.
            double path = angle * System.Math.Max(d0, (d0 + d1) * 0.5), radialGap = d1 - d0, step = speed / 60.0;
            // A non-positive step leaves the courier where it was.
            if (step <= 0) return previous;
            double scale = System.Math.Min(1.0, step / System.Math.Sqrt(path * path + radialGap * radialGap));
            // A step at least as long as the remaining path lands exactly on target.
            if (scale >= 1.0) return target;
            // For nearly opposite points, side has no usable direction, so any axis perpendicular
            // to u is used: the y axis unless u lies close to it, then the x axis.
            if (sin < 1e-8)
            {
                var axis = System.Math.Abs(u.y) < 0.9 ? new VectorLF3(0f, 1f, 0f) : new VectorLF3(1f, 0f, 0f);
                side = axis - u * VectorLF3.Dot(axis, u); sin = side.magnitude;
            }
            double a = angle * scale;
            // Rotates u through a fraction scale of the angle and interpolates the radius by the
            // same fraction.
            var around = (Vector3)((u * System.Math.Cos(a) + side * (System.Math.Sin(a) / sin)) * (d0 + radialGap * scale));
            var delta = (VectorLF3)around - p;
            // An arc point within one step of previous is used as it is; otherwise the move is cut
            // back along delta to step, less a tiny margin proportional to d0 + step that absorbs
            // float rounding in the final Vector3 conversion.
            if (delta.sqrMagnitude <= step * step) return around;
            double allowed = System.Math.Max(0.0, step - (d0 + step) * 5.960464477539063e-8);
            return (Vector3)(p + delta * (allowed / delta.magnitude));
        }

        /// <summary>
        /// Requires the single -100 constant to be preceded by ldarg.3 and, further back, by a load
        /// of otherId from an order indexed by a local, and followed by a bge; the call goes in
        /// ahead of that comparison.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdjustRematch(IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            int sentinel = code.FindIndex(i => PatchHelpers.IsInt(i, -100));
            if (sentinel < 7 || sentinel != code.FindLastIndex(i => PatchHelpers.IsInt(i, -100))
                || code[sentinel - 1].opcode != OpCodes.Ldarg_3
                || (code[sentinel + 1].opcode != OpCodes.Bge && code[sentinel + 1].opcode != OpCodes.Bge_S)
                || !code[sentinel - 3].LoadsField(PatchHelpers.DeclaredField(typeof(DeliveryLogisticOrder), "otherId"))
                || !PatchHelpers.LoadsLocal(code[sentinel - 5]))
            {
                throw new InvalidOperationException("Unrecognized player courier rematch branch.");
            }
            var local = code[sentinel - 5];
            // When RetainOrder returns true, the code jumps to the bge's target, the path the
            // native code takes when argument 3 is at least -100, so the comparison is skipped.
            code.InsertRange(sentinel - 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_3),
                new CodeInstruction(local.opcode, local.operand),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(CourierNavigationPatches), "RetainOrder")),
                new CodeInstruction(OpCodes.Brtrue, code[sentinel + 1].operand)
            });
            return code;
        }

        internal static bool RetainOrder(DispenserComponent dispenser, PlanetFactory factory, int keyId, int index)
        {
            // Applies only to key -10000 with player delivery enabled and a boosted multiplier;
            // every other case keeps the native rematch.
            if (keyId != -10000 || !factory.transport.playerDeliveryEnabled
                || DispenserPowerPatches.Multiplier(factory.planet) <= 1.0) return false;
            ref CourierData courier = ref dispenser.workCourierDatas[index];
            ref DeliveryLogisticOrder order = ref dispenser.orders[index];
            // The courier must be outbound, and the order's otherId must be negative and equal to
            // the courier's endId, with a positive item id shared by both.
            if (courier.direction <= 0f || order.otherId >= 0 || order.otherId != courier.endId
                || order.itemId <= 0 || order.itemId != courier.itemId) return false;
            // A negative otherId encodes a package grid, so -1 is grid 0 and -5 is grid 4; the
            // unsigned compare also rejects a negative index.
            int cargo = -(order.otherId + 1);
            if ((uint)cargo >= (uint)dispenser.deliveryPackage.grids.Length || dispenser.deliveryPackage.grids[cargo].itemId != order.itemId) return false;
            // An exporting courier carries items, so its order must show them as otherOrdered with
            // nothing in thisOrdered; an importing one needs a positive thisOrdered mirrored as a
            // negative otherOrdered.
            bool exported = courier.itemCount > 0;
            if (exported ? (order.otherOrdered != courier.itemCount || order.thisOrdered != 0)
                : (order.thisOrdered <= 0 || order.otherOrdered != -order.thisOrdered)) return false;
            // Keep the accepted courier, but never keep an unpaired package.
            for (int i = 0; i < dispenser.playerPairCount; i++)
            {
                // Only the first playerPairCount pairs are checked, and the direction must match:
                // this dispenser supplies the package for an export and demands from it for an
                // import.
                ref SupplyDemandPair pair = ref dispenser.pairs[i];
                if (exported ? (pair.supplyId == dispenser.id && pair.demandId == order.otherId)
                    : (pair.demandId == dispenser.id && pair.supplyId == order.otherId)) return true;
            }
            return false;
        }
    }
}
