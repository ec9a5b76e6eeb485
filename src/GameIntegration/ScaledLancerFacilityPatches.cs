/*
 * Replaces the bucket-based facility search in three lancer behaviours with an exact per-planet
 * index, and makes the turret altitude check use the planet's real radius. The facility transpiler
 * swaps the native spatial query for a call to SelectFacility. SelectFacility either runs the
 * native query and returns -1, or asks a LancerFacilityIndex cached per static hash system for one
 * entity id. Postfixes on entity add, entity remove and dispenser refresh keep an existing index
 * current, and Import drops the index so it is rebuilt on next use. Every transpiler anchor must
 * match exactly once or patching throws.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    internal static class ScaledLancerFacilityPatches
    {
        /// <summary>
        /// Entries are keyed weakly by the factory's static hash system, so the table keeps no hash
        /// system alive.
        /// </summary>
        private static readonly ConditionalWeakTable<HashSystem, LancerFacilityIndex> Indexes =
            new ConditionalWeakTable<HashSystem, LancerFacilityIndex>();
        /// <summary>
        /// Supplies an empty index the first time a hash system is looked up.
        /// </summary>
        private static readonly ConditionalWeakTable<HashSystem, LancerFacilityIndex>.CreateValueCallback CreateIndex =
            _ => new LancerFacilityIndex();

        /// <summary>
        /// Returns the number of patches applied: three lancer transpilers, one turret transpiler
        /// and four postfixes, so 3 + 5 = 8.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            string[] approach = { "ApproachToTargetPoint_SLancer", "Attack_SLancer", "RunBehavior_OrbitTarget_SLancer" };
            foreach (string method in approach)
                PatchHelpers.Transpiler(harmony, typeof(EnemyUnitComponent), method,
                    typeof(ScaledLancerFacilityPatches), nameof(UseExactFacilitySearch));
            PatchHelpers.Transpiler(harmony, typeof(TurretComponent), "CheckEnemyIsInAttackRange",
                typeof(ScaledLancerFacilityPatches), nameof(UseFactoryRadiusForLock));
            System.Type patch = typeof(ScaledLancerFacilityPatches);
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetFactory), nameof(PlanetFactory.AddEntityDataWithComponents), typeof(EntityData), typeof(int)),
                postfix: PatchHelpers.Hook(patch, nameof(AfterAdd)));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetFactory), nameof(PlanetFactory.RemoveEntityWithComponents), typeof(int), typeof(bool)),
                postfix: PatchHelpers.Hook(patch, nameof(AfterRemove)));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetTransport), nameof(PlanetTransport.RefreshDispenserOnStoragePrebuildBuild), typeof(int)),
                postfix: PatchHelpers.Hook(patch, nameof(AfterDispenserLift)));
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlanetFactory), nameof(PlanetFactory.Import), typeof(int), typeof(GameData), typeof(System.IO.Stream), typeof(System.IO.BinaryReader)),
                postfix: PatchHelpers.Hook(patch, nameof(AfterImport)));
            return approach.Length + 5;
        }

        private static IEnumerable<CodeInstruction> UseExactFacilitySearch(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod, ILGenerator generator)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            // The approach method queries with radius 150 and has no prototype guard. The other
            // two methods query with radius 50 and carry an extra protoId test that the inserted
            // jump must also bypass.
            bool approach = __originalMethod.Name == "ApproachToTargetPoint_SLancer";
            MethodInfo nativeQuery = PatchHelpers.DeclaredMethod(typeof(HashSystem), nameof(HashSystem.GetBucketIdxesInArea),
                typeof(Vector3), typeof(float));
            MethodInfo clearBuckets = PatchHelpers.DeclaredMethod(typeof(HashSystem), nameof(HashSystem.ClearActiveBuckets));
            FieldInfo entityPool = PatchHelpers.DeclaredField(typeof(PlanetFactory), nameof(PlanetFactory.entityPool));
            FieldInfo entityId = PatchHelpers.DeclaredField(typeof(EntityData), nameof(EntityData.id));
            FieldInfo protoId = PatchHelpers.DeclaredField(typeof(EntityData), nameof(EntityData.protoId));

            // There are four anchors. The first is the query call fed a constant radius, and the
            // second is the ClearActiveBuckets call after it. The third is the entityPool load
            // stored into a local; the instruction before it loads the factory local. The fourth
            // is the id comparison, whose neighbours load the entity reference local and the
            // candidate id local before a bne.un.
            int query = FindSingle(1, code.Count, i => code[i].Calls(nativeQuery)
                && PatchHelpers.IsFloat(code[i - 1], approach ? 150f : 50f), __originalMethod, "facility query");
            int cleanup = FindSingle(query + 1, code.Count, i => code[i].Calls(clearBuckets),
                __originalMethod, "bucket cleanup");
            int poolLoad = FindSingle(1, query, i => code[i].LoadsField(entityPool) && PatchHelpers.LoadsLocal(code[i - 1])
                && PatchHelpers.StoresLocal(code[i + 1]), __originalMethod, "factory entity pool");
            int branch = FindSingle(query + 1, cleanup - 3, i => code[i].LoadsField(entityId)
                && PatchHelpers.LoadsLocal(code[i - 1]) && PatchHelpers.LoadsLocal(code[i + 1])
                && IsBranch(code[i + 2], OpCodes.Bne_Un, OpCodes.Bne_Un_S), __originalMethod, "active entity guard");
            // Points at the first instruction past the id guard, where the per-entity body begins.
            int native = branch + 3;
            if (!approach)
            {
                // In the non-approach methods, the body must start with the same entity local, its
                // protoId, the constant 2024 and a ble. These four instructions are stepped over
                // so the jump lands after them.
                if (!PatchHelpers.LoadsLocal(code[native], PatchHelpers.LocalIndex(code[branch - 1]))
                    || !code[native + 1].LoadsField(protoId) || !PatchHelpers.IsInt(code[native + 2], 2024)
                    || !IsBranch(code[native + 3], OpCodes.Ble, OpCodes.Ble_S))
                    throw new System.InvalidOperationException(__originalMethod.Name + " did not match the native facility prototype guard.");
                native += 4;
            }

            // The labels are attached to existing instruction objects before insertion, so they
            // follow those instructions as indexes shift. empty marks the native continuation
            // after the query, body marks the per-entity work, and skip marks the code after
            // bucket cleanup.
            Label empty = generator.DefineLabel();
            Label body = generator.DefineLabel();
            Label skip = generator.DefineLabel();
            FieldInfo labels = PatchHelpers.DeclaredField(typeof(CodeInstruction), "labels");
            ((System.Collections.IList)labels.GetValue(code[query + 1])).Add(empty);
            ((System.Collections.IList)labels.GetValue(code[native])).Add(body);
            ((System.Collections.IList)labels.GetValue(code[cleanup + 1])).Add(skip);
            CodeInstruction count = code[branch + 1];
            CodeInstruction owner = code[branch - 1];
            // The query call becomes a load of the factory local. The stack then holds hash,
            // center, range and factory, and with argument 2 and the weapon flag added it matches
            // SelectFacility's parameters.
            code[query].opcode = code[poolLoad - 1].opcode;
            code[query].operand = code[poolLoad - 1].operand;
            // The result is stored in the candidate id local. A negative result jumps to the
            // native continuation, whose buckets SelectFacility has already filled. Zero jumps
            // past cleanup, because no bucket query ran. Any other id loads the address of that
            // entityPool element into the entity local and jumps into the body, as if the native
            // scan had found it.
            code.InsertRange(query + 1, new[]
            {
                new CodeInstruction(OpCodes.Ldarg_2),
                new CodeInstruction(approach ? OpCodes.Ldc_I4_0 : OpCodes.Ldc_I4_1),
                new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(
                    typeof(ScaledLancerFacilityPatches), nameof(SelectFacility))),
                StoreLocal(count), CopyOp(count),
                new CodeInstruction(OpCodes.Ldc_I4_0), new CodeInstruction(OpCodes.Blt, empty),
                CopyOp(count), new CodeInstruction(OpCodes.Brfalse, skip),
                new CodeInstruction(OpCodes.Ldloc_S, (byte)PatchHelpers.LocalIndex(code[poolLoad + 1])),
                CopyOp(count), new CodeInstruction(OpCodes.Ldelema, typeof(EntityData)),
                StoreLocal(owner), new CodeInstruction(OpCodes.Br, body)
            });
            return code;
        }

        /// <summary>
        /// Planets that are missing, are gas giants, or have a real radius of 200 or less run the
        /// native bucket query and return -1. Otherwise the static hash system's index, created
        /// empty on first use, picks an id from entityPool up to entityCursor within range, and
        /// advances the hive's rtseed by reference.
        /// </summary>
        private static int SelectFacility(HashSystem hash, Vector3 center, float range,
            PlanetFactory factory, EnemyDFHiveSystem hive, bool requireWeaponTarget)
        {
            PlanetData planet = factory.planet;
            if (planet == null || planet.type == EPlanetType.Gas || planet.realRadius <= 200f)
            {
                hash.GetBucketIdxesInArea(center, range);
                return -1;
            }
            return Indexes.GetValue(factory.hashSystemStatic, CreateIndex).Select(
                factory.entityPool, factory.entityCursor, center, range, requireWeaponTarget, ref hive.rtseed);
        }

        private static void AfterAdd(PlanetFactory __instance, int __result)
        {
            RefreshEntity(__instance, __result);
        }

        private static void AfterRemove(PlanetFactory __instance, int __0)
        {
            RefreshEntity(__instance, __0);
        }

        private static void RefreshEntity(PlanetFactory factory, int id)
        {
            // TryGetValue never creates an index, so a factory whose lancer search has not run yet
            // has no index to update.
            if (factory.hashSystemStatic != null && Indexes.TryGetValue(factory.hashSystemStatic, out LancerFacilityIndex index))
                index.Refresh(factory.entityPool, id);
        }

        private static void AfterDispenserLift(PlanetTransport __instance, int __0)
        {
            // Acts only for a negative id on a factory that exists. It reads connection slot 13 of
            // that object and refreshes the entity on the other end when that id is positive.
            if (__0 >= 0 || __instance.factory == null)
                return;
            __instance.factory.ReadObjectConn(__0, 13, out bool _, out int otherId, out int _);
            if (otherId > 0)
                RefreshEntity(__instance.factory, otherId);
        }

        /// <summary>
        /// Removing the entry makes the next SelectFacility call build a fresh index through
        /// CreateIndex.
        /// </summary>
        internal static void Invalidate(PlanetFactory factory)
        {
            if (factory?.hashSystemStatic != null)
                Indexes.Remove(factory.hashSystemStatic);
        }

        private static void AfterImport(PlanetFactory __instance)
        {
            // Any index cached before the import is discarded.
            Invalidate(__instance);
        }

        /// <summary>
        /// Finds the single constant 200 that is subtracted from a vector magnitude and replaces it
        /// with planet.realRadius from argument 1, read through two virtual getter calls. Example:
        /// a target at magnitude 320 over a planet of real radius 300 now has altitude 20 instead
        /// of 120. The constant is rewritten in place, so any labels on it survive.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseFactoryRadiusForLock(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo magnitude = PatchHelpers.DeclaredGetter(typeof(Vector3), nameof(Vector3.magnitude));
            int planetAltitude = FindSingle(1, code.Count - 1,
                i => PatchHelpers.IsFloat(code[i], 200f) && code[i - 1].Calls(magnitude)
                    && code[i + 1].opcode == OpCodes.Sub,
                __originalMethod, "sector target altitude");
            code[planetAltitude].opcode = OpCodes.Ldarg_1;
            code[planetAltitude].operand = null;
            code.Insert(planetAltitude + 1, new CodeInstruction(OpCodes.Callvirt,
                PatchHelpers.DeclaredGetter(typeof(PlanetFactory), nameof(PlanetFactory.planet))));
            code.Insert(planetAltitude + 2, new CodeInstruction(OpCodes.Callvirt,
                PatchHelpers.DeclaredGetter(typeof(PlanetData), nameof(PlanetData.realRadius))));
            return code;
        }

        /// <summary>
        /// Scans [begin, end) and returns the one matching index. No match, or more than one,
        /// throws with the method and anchor named. Callers start at 1, and end early where the
        /// predicate reads the following instructions.
        /// </summary>
        private static int FindSingle(int begin, int end, System.Func<int, bool> match,
            MethodBase native, string anchor)
        {
            int found = -1;
            for (int i = begin; i < end; i++)
            {
                if (!match(i))
                    continue;
                if (found >= 0)
                    throw new System.InvalidOperationException(native.Name + " has multiple native anchors for " + anchor + ".");
                found = i;
            }
            if (found < 0)
                throw new System.InvalidOperationException(native.Name + " did not match " + anchor + ".");
            return found;
        }

        private static bool IsBranch(CodeInstruction instruction, OpCode wide, OpCode shortForm)
        {
            return instruction.opcode == wide || instruction.opcode == shortForm;
        }

        /// <summary>
        /// Copies only the opcode and operand, so the source instruction's labels and blocks are
        /// not duplicated.
        /// </summary>
        private static CodeInstruction CopyOp(CodeInstruction instruction)
        {
            return new CodeInstruction(instruction.opcode, instruction.operand);
        }

        /// <summary>
        /// Ldloc_S maps to Stloc_S, and every other opcode maps to Stloc with the same operand.
        /// </summary>
        private static CodeInstruction StoreLocal(CodeInstruction load)
        {
            return new CodeInstruction(load.opcode == OpCodes.Ldloc_S ? OpCodes.Stloc_S : OpCodes.Stloc, load.operand);
        }
    }
}
