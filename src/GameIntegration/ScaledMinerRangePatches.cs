/*
 * Redirects the game's ore-range checks for mining machines on rocky planets whose radius is not
 * 200. Install rewrites the IL of four game methods. The click and blueprint build checks swap
 * their vein searches and range tests for helpers here, the outline gizmo swaps its range test,
 * and entity creation gains a step that prunes a pending build's stored vein ids. Every helper
 * first asks NonstandardRockRadius, and a result of 0 sends it back to the native call, so
 * normal-size and gas planets behave as before. On scaled planets, both veins and miner are
 * projected onto a sphere of the real radius before any distance is measured.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
namespace TitanWorlds.GameIntegration
{
    internal static class ScaledMinerRangePatches
    {
        /// <summary>
        /// Radius at which rocky planets need no correction; NonstandardRockRadius returns 0 for
        /// it.
        /// </summary>
        private const float NativeRockRadius = 200f;
        /// <summary>
        /// Index where a large miner's vein ids start in a prebuild's parameters;
        /// ValidatePendingBinding never reads or writes entries below it.
        /// </summary>
        private const int LargeMinerParameterOffset = 2 * 1024;

        /// <summary>
        /// Returns the number of patches applied. Each transpiler below throws when it can't find
        /// its expected IL, rather than patching the wrong place.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Type owner = typeof(ScaledMinerRangePatches);
            PatchHelpers.Transpiler(harmony, typeof(BuildTool_Click), "CheckBuildConditions", owner, "AdaptClick");
            PatchHelpers.Transpiler(harmony, typeof(BuildTool_BlueprintPaste), "CheckBuildConditions", owner, "AdaptBlueprint");
            PatchHelpers.Transpiler(harmony, typeof(PlayerControlGizmo), "OnOutlineDraw", owner, "AdaptOutline");
            PatchHelpers.Transpiler(harmony, typeof(PlanetFactory), "CreateEntityLogicComponents", owner, "AdaptCompletion");
            return 4;
        }

        /// <summary>
        /// Returns the planet's real radius when correction applies and 0 otherwise. A null factory
        /// or planet, a gas planet, a nonpositive radius, or a radius of exactly 200 all yield 0,
        /// while a rocky planet of radius 300 yields 300. Callers treat 0 as use-native.
        /// </summary>
        private static float NonstandardRockRadius(PlanetFactory factory)
        {
            PlanetData planet = factory?.planet;
            if (planet == null || planet.type == EPlanetType.Gas) return 0f;
            float radius = planet.realRadius;
            return radius > 0f && radius != NativeRockRadius ? radius : 0f;
        }

        /// <summary>
        /// Point behind the building where ore is gathered: 10 units back along forward for a large
        /// miner, 1.2 for a small one.
        /// </summary>
        private static Vector3 CollectionCenter(Pose pose, bool large)
        {
            return pose.position + pose.forward * (large ? -10f : -1.2f);
        }

        /// <summary>
        /// Pose is a struct passed by value, so moving its position onto the sphere leaves the
        /// caller's pose unchanged. The vein is projected onto the same sphere so terrain height
        /// doesn't skew the offset; for example, a vein at (0, 305, 0) on radius 300 is measured
        /// from (0, 300, 0).
        /// </summary>
        private static Vector3 ProjectedDelta(Vector3 vein, Pose pose, float radius, bool large)
        {
            pose.position = pose.position.normalized * radius;
            return vein.normalized * radius - CollectionCenter(pose, large);
        }

        /// <summary>
        /// Large miners pass when the offset is within 10 units, at most 7.75 along the backward
        /// axis and at most 6.25 sideways.
        /// </summary>
        internal static bool FitsProjectedVein(Vector3 vein, Pose pose, float radius, bool large)
        {
            Vector3 delta = ProjectedDelta(vein, pose, radius, large);
            if (large)
            {
                return delta.sqrMagnitude <= 100f &&
                       Mathf.Abs(Vector3.Dot(delta, -pose.forward)) <= 7.75f &&
                       Mathf.Abs(Vector3.Dot(delta, pose.right)) <= 6.25f;
            }
            // Small miners split the offset into a part along up and a flat remainder. The flat
            // part must be within 7.75 units (60.0625 squared) and point backward with a cosine of
            // at least 0.73, and the up part must be at most 2.
            Vector3 up = pose.up;
            float normal = Vector3.Dot(up, delta);
            delta -= up * normal;
            return delta.sqrMagnitude <= 60.0625f &&
                   Vector3.Dot(delta.normalized, -pose.forward) >= 0.73f &&
                   Mathf.Abs(normal) <= 2f;
        }

        /// <summary>
        /// Replaces MinerComponent.IsTargetVeinInRange in the click check. Vein miners on scaled
        /// planets use the projected test; everything else keeps the native one.
        /// </summary>
        private static bool PlacementRange(Vector3 vein, Pose pose, PrefabDesc desc, PlanetFactory factory)
        {
            float radius = NonstandardRockRadius(factory);
            return radius > 0f && desc.veinMiner
                ? FitsProjectedVein(vein, pose, radius, desc.isVeinCollector)
                : MinerComponent.IsTargetVeinInRange(vein, pose, desc);
        }

        /// <summary>
        /// Outline counterpart of PlacementRange. The caller's VeinData local arrives by reference
        /// so that oil veins can be rejected on scaled planets before the projected test runs.
        /// </summary>
        private static bool OutlineRange(Vector3 veinPosition, Pose pose, PrefabDesc desc, PlanetFactory factory, ref VeinData vein)
        {
            float radius = NonstandardRockRadius(factory);
            return radius > 0f && desc.veinMiner
                ? vein.type != EVeinType.Oil && FitsProjectedVein(veinPosition, pose, radius, desc.isVeinCollector)
                : MinerComponent.IsTargetVeinInRange(veinPosition, pose, desc);
        }

        /// <summary>
        /// Replaces the blueprint check's vein.pos minus center subtraction; on native planets it
        /// returns exactly that difference.
        /// </summary>
        private static Vector3 BlueprintDelta(Vector3 vein, Vector3 nativeCenter,
            Pose pose, PlanetFactory factory, bool large)
        {
            float radius = NonstandardRockRadius(factory);
            return radius > 0f ? ProjectedDelta(vein, pose, radius, large) : vein - nativeCenter;
        }

        /// <summary>
        /// Takes the native query's own arguments plus pose, preview and factory, and forwards them
        /// unchanged on native planets. On scaled planets it ignores colliders and nativeCenter and
        /// queries the planet's collider logic around the unprojected collection point. When the
        /// preview has a product filter, it compacts ids in place down to live non-oil veins of
        /// that product and returns the kept count. A missing physics object yields 0.
        /// </summary>
        private static int QueryCandidateVeins(NearColliderLogic colliders,
            Vector3 nativeCenter, float searchRadius, ref int[] ids,
            Pose pose, BuildPreview preview, PlanetFactory factory)
        {
            if (NonstandardRockRadius(factory) == 0f)
                return colliders.GetVeinsInAreaNonAlloc(nativeCenter, searchRadius, ref ids);

            NearColliderLogic projected = factory.planet.physics?.nearColliderLogic;
            if (projected == null) return 0;
            int count = projected.GetVeinsInAreaNonAlloc(CollectionCenter(pose, preview.desc.isVeinCollector),
                searchRadius, ref ids);
            if (preview.filterId == 0) return count;
            int kept = 0;
            for (int i = 0; i < count; ++i)
            {
                int id = ids[i];
                if (IsLiveSolidVein(factory.veinPool, factory.veinCursor, id, preview.filterId))
                    ids[kept++] = id;
            }
            return kept;
        }

        /// <summary>
        /// An id counts only if it lies inside the pool and below the cursor, its slot still holds
        /// that id, the vein is not oil and, when filterId is nonzero, its product matches.
        /// </summary>
        private static bool IsLiveSolidVein(VeinData[] pool, int cursor, int id, int filterId)
        {
            return id > 0 && id < cursor && id < pool.Length && pool[id].id == id &&
                   pool[id].type != EVeinType.Oil && (filterId == 0 || pool[id].productId == filterId);
        }

        /// <summary>
        /// Called from entity creation. It returns false to let the native vein loop run (native
        /// planet or not a vein miner). Otherwise it prunes the pending vein ids itself, writes how
        /// many remain to veinCount, and returns true so the caller skips the native loop.
        /// </summary>
        internal static bool ValidatePendingBinding(PlanetFactory factory, ref PrebuildData pending,
            PrefabDesc desc, ref int veinCount)
        {
            float radius = NonstandardRockRadius(factory);
            if (radius == 0f || !desc.veinMiner) return false;
            int offset = desc.isVeinCollector ? LargeMinerParameterOffset : 0;
            // Reads at most paramCount entries and never past the array; a null array gives 0 and
            // so takes the early exit.
            int available = Math.Min(pending.paramCount, pending.parameters?.Length ?? 0);
            if (available <= offset)
            {
                veinCount = 0;
                return true;
            }
            Pose pose = new Pose(pending.pos, pending.rot);
            // Compacts in place by moving survivors down toward offset. For example, offset 0 and
            // parameters [5, 9, 12] with 9 out of range become [5, 12, 0], with paramCount 2 and
            // veinCount 2.
            int write = offset;
            for (int read = offset; read < available; ++read)
            {
                int id = pending.parameters[read];
                if (IsLiveSolidVein(factory.veinPool, factory.veinCursor, id, pending.filterId) &&
                    FitsProjectedVein(factory.veinPool[id].pos, pose, radius, desc.isVeinCollector))
                    pending.parameters[write++] = id;
            }
            // Zeroes the vacated tail so no stale id remains past the new paramCount.
            Array.Clear(pending.parameters, write, available - write);
            pending.paramCount = write;
            veinCount = write - offset;
            return true;
        }

        /// <summary>
        /// In the click check, locals 15 and 10 must be the Pose and BuildPreview; both vein
        /// queries and both range calls are redirected.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdaptClick(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            BindQueries(code, __originalMethod, 15, 10);
            BindRangeCalls(code, __originalMethod, 2, "PlacementRange", ToolFactory());
            return code;
        }

        /// <summary>
        /// Here locals 20 and 15 hold the Pose and BuildPreview. Besides the queries, the two
        /// subtractions of local 34 or 44 from vein.pos become BlueprintDelta calls.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdaptBlueprint(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            BindQueries(code, __originalMethod, 20, 15);
            MethodInfo subtract = PatchHelpers.DeclaredMethod(typeof(Vector3), "op_Subtraction",
                new[] { typeof(Vector3), typeof(Vector3) });
            FieldInfo veinPosition = PatchHelpers.DeclaredField(typeof(VeinData), "pos");
            int[] centers = { 34, 44 };
            for (int i = 0; i < centers.Length; ++i)
            {
                int center = centers[i];
                int call = FindUnique(code, __originalMethod, "blueprint mineral displacement", index =>
                    index >= 2 && code[index].Calls(subtract) &&
                    PatchHelpers.LoadsLocal(code[index - 1], center) &&
                    code[index - 2].LoadsField(veinPosition));
                CodeInstruction[] tool = ToolFactory();
                // The pos and center already on the stack stay as the first two arguments. Local
                // 34 is passed as the large-miner case and local 44 as the small one.
                ReplaceCall(code, call, "BlueprintDelta", LoadLocal(20), tool[0], tool[1],
                    new CodeInstruction(center == 34 ? OpCodes.Ldc_I4_1 : OpCodes.Ldc_I4_0));
            }
            return code;
        }

        private static IEnumerable<CodeInstruction> AdaptOutline(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            // Checks that local 6 is the PlanetFactory and local 35 is a VeinData reference before
            // both are passed to OutlineRange, so a layout change throws instead of loading the
            // wrong data.
            ExpectLocal(__originalMethod, 6, typeof(PlanetFactory));
            ExpectLocal(__originalMethod, 35, typeof(VeinData).MakeByRefType());
            BindRangeCalls(code, __originalMethod, 1, "OutlineRange",
                LoadLocal(6), LoadLocal(35));
            return code;
        }

        /// <summary>
        /// Rewrites the vein-loop guard in entity creation so that ValidatePendingBinding decides
        /// first.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdaptCompletion(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            FieldInfo filter = PatchHelpers.DeclaredField(typeof(PrebuildData), "filterId");
            ExpectLocal(__originalMethod, 67, typeof(PrebuildData).MakeByRefType());
            ExpectLocal(__originalMethod, 72, typeof(int));
            // Confirms that local 68 is loaded from the pending build's filterId exactly once;
            // FindUnique throws on zero or several matches.
            FindUnique(code, __originalMethod, "prebuild mineral filter", i =>
                i > 0 && i + 1 < code.Count && PatchHelpers.LoadsLocal(code[i - 1], 67) &&
                code[i].LoadsField(filter) && PatchHelpers.StoresLocal(code[i + 1], 68));
            // The guard is a load of local 68 followed by a branch, directly ahead of local 73
            // plus local 72.
            int loop = FindUnique(code, __originalMethod, "prebuild mineral-loop guard", i =>
                i + 4 < code.Count && PatchHelpers.LoadsLocal(code[i], 68) &&
                PatchHelpers.IsBranch(code[i + 1], false) &&
                PatchHelpers.LoadsLocal(code[i + 2], 73) && PatchHelpers.LoadsLocal(code[i + 3], 72) &&
                code[i + 4].opcode == OpCodes.Add);
            // The guard's load is overwritten in place, so any label on it now lands on the new
            // sequence; a copy of the load is reinserted after the call.
            CodeInstruction addend = Copy(code[loop]);
            object label = code[loop + 1].operand;
            code[loop].opcode = OpCodes.Ldarg_0;
            code[loop].operand = null;
            // The new order is: this, the pending build by reference, argument 2 as desc, and the
            // address of local 72 as veinCount, then the call, then a jump to the guard's own
            // target on true. On false, the copied load of local 68 feeds the original branch
            // unchanged.
            code.InsertRange(loop + 1, new[]
            {
                LoadLocal(67), new CodeInstruction(OpCodes.Ldarg_2), new CodeInstruction(OpCodes.Ldloca_S, (byte)72),
                Call("ValidatePendingBinding"), new CodeInstruction(OpCodes.Brtrue, label), addend
            });
            return code;
        }

        /// <summary>
        /// Finds each native GetVeinsInAreaNonAlloc call by the search radius loaded two
        /// instructions earlier (18 or 12) and the address of BuildTool._tmp_ids just before it.
        /// Exactly one match per radius is required, and pose, preview and this.factory are
        /// appended for QueryCandidateVeins.
        /// </summary>
        private static void BindQueries(List<CodeInstruction> code, MethodBase original,
            int pose, int preview)
        {
            ExpectLocal(original, pose, typeof(Pose));
            ExpectLocal(original, preview, typeof(BuildPreview));
            MethodInfo near = PatchHelpers.DeclaredMethod(typeof(NearColliderLogic), "GetVeinsInAreaNonAlloc",
                new[] { typeof(Vector3), typeof(float), typeof(int[]).MakeByRefType() });
            FieldInfo scratch = PatchHelpers.DeclaredField(typeof(BuildTool), "_tmp_ids");
            float[] reaches = { 18f, 12f };
            for (int i = 0; i < reaches.Length; ++i)
            {
                float reach = reaches[i];
                int call = FindUnique(code, original, "native mineral candidate query", index =>
                    index >= 2 && code[index].Calls(near) && PatchHelpers.IsFloat(code[index - 2], reach) &&
                    code[index - 1].opcode == OpCodes.Ldsflda && Equals(code[index - 1].operand, scratch));
                CodeInstruction[] tool = ToolFactory();
                ReplaceCall(code, call, "QueryCandidateVeins",
                    LoadLocal(pose), LoadLocal(preview), tool[0], tool[1]);
            }
        }

        /// <summary>
        /// Walks backward so the instructions ReplaceCall inserts never shift calls still to be
        /// visited. The number replaced must equal expected, or the patch is refused.
        /// </summary>
        private static void BindRangeCalls(List<CodeInstruction> code, MethodBase original,
            int expected, string helper, params CodeInstruction[] owner)
        {
            MethodInfo native = PatchHelpers.DeclaredMethod(typeof(MinerComponent), "IsTargetVeinInRange",
                new[] { typeof(Vector3), typeof(Pose), typeof(PrefabDesc) });
            int found = 0;
            for (int i = code.Count - 1; i >= 0; --i)
            {
                if (!code[i].Calls(native)) continue;
                ReplaceCall(code, i, helper, owner);
                ++found;
            }
            if (found != expected)
                throw new InvalidOperationException(original + " unexpected native mineral range call count " + found);
        }

        /// <summary>
        /// Throws when the original method has too few locals or the slot's type differs.
        /// </summary>
        private static void ExpectLocal(MethodBase original, int local, Type type)
        {
            var locals = original.GetMethodBody().LocalVariables;
            if (local >= locals.Count || locals[local].LocalType != type)
                throw new InvalidOperationException(original + " unexpected mining local " + local);
        }

        /// <summary>
        /// Returns the single index where match holds, and throws when there is none or more than
        /// one.
        /// </summary>
        private static int FindUnique(List<CodeInstruction> code, MethodBase original, string site, Func<int, bool> match)
        {
            int found = -1;
            for (int i = 0; i < code.Count; ++i)
            {
                if (!match(i)) continue;
                if (found >= 0) throw new InvalidOperationException(original + " duplicate " + site);
                found = i;
            }
            if (found < 0) throw new InvalidOperationException(original + " missing " + site);
            return found;
        }

        /// <summary>
        /// Loads this.factory, which requires argument 0 to be a BuildTool.
        /// </summary>
        private static CodeInstruction[] ToolFactory()
        {
            return new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(typeof(BuildTool), "factory"))
            };
        }

        /// <summary>
        /// ldloc.s takes a one-byte index, so only slots 0 to 255 can be loaded this way.
        /// </summary>
        private static CodeInstruction LoadLocal(int slot)
        {
            return new CodeInstruction(OpCodes.Ldloc_S, (byte)slot);
        }

        /// <summary>
        /// Copies only the opcode and operand, without labels or exception blocks.
        /// </summary>
        private static CodeInstruction Copy(CodeInstruction instruction)
        {
            return new CodeInstruction(instruction.opcode, instruction.operand);
        }

        private static CodeInstruction Call(string method)
        {
            return new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(ScaledMinerRangePatches), method));
        }

        /// <summary>
        /// Turns the call at index into the first extra argument, inserts copies of the rest after
        /// it, then adds a call to helper. The values already pushed for the original call stay
        /// beneath them as the helper's leading parameters.
        /// </summary>
        private static void ReplaceCall(List<CodeInstruction> code, int index, string helper,
            params CodeInstruction[] arguments)
        {
            // Branch labels remain attached to the first argument.
            code[index].opcode = arguments[0].opcode;
            code[index].operand = arguments[0].operand;
            for (int i = 1; i < arguments.Length; ++i) code.Insert(index + i, Copy(arguments[i]));
            code.Insert(index + arguments.Length, Call(helper));
        }
    }
}
