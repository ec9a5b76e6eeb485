/*
 * Widens fixed per-system limits inside game methods by rewriting their IL at patch time, and
 * turns the outcome of each rewrite into user-facing refusal messages. Install registers a Table
 * per target with WidenTranspiler, lets Harmony run Transform over the method, then reads how many
 * pattern sites the transpiler found. Any count other than the expected one leaves the method
 * unpatched and its Result marked not applied. The three block reasons are rebuilt from those
 * Results on every Install and cleared by Uninstall. CapacityBlockReason consults them before a
 * body capacity is admitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    internal static class CountConsumerPatches
    {
        /// <summary>
        /// Transform is public static and takes __originalMethod, so one transpiler serves every
        /// target and finds its own Table by the method being rewritten.
        /// </summary>
        private static readonly HarmonyMethod WidenHook = new HarmonyMethod(
            typeof(WidenTranspiler).GetMethod("Transform", BindingFlags.Static | BindingFlags.Public));

        private const string HarmonyId = "net.titanworlds.plugin.countconsumers";
        /// <summary>
        /// Replacement bounds: LastPlanetSlot is used where the native bound includes its last
        /// slot and ExclusiveLimit where it excludes it, so j < base + 10 becomes j < base + 33;
        /// both fit in a signed byte, which Transform relies on when it emits ldc.i4.s.
        /// </summary>
        private const int LastPlanetSlot = 32;
        private const int ExclusiveLimit = 33;
        /// <summary>
        /// Collider hash masks: 0x0F keeps four bits, matching the 15-body threshold in
        /// CapacityBlockReason, while the expanded mask 127 keeps seven.
        /// </summary>
        private const int LegacyColliderMask = 0x0F;
        private const int ExpandedColliderMask = (1 << 7) - 1;

        /// <summary>
        /// Non-null only between Install and Uninstall; Uninstall takes and clears it, so repeated
        /// calls unpatch only once.
        /// </summary>
        private static Harmony _harmony;
        /// <summary>
        /// Built by Install from the two collider-mask Results only, and read by
        /// CapacityBlockReason.
        /// </summary>
        private static string _colliderBlockReason;

        /// <summary>
        /// Non-null when any patch flagged RequiredForCombat failed, listing those failures.
        /// </summary>
        internal static string CombatBlockReason { get; private set; }

        /// <summary>
        /// Non-null when any patch at all failed, because natural layouts need every widened limit.
        /// </summary>
        internal static string NaturalLayoutBlockReason { get; private set; }

        /// <summary>
        /// Outcome of one Patch call: Matched keeps the site count Transform found even when the
        /// patch was rolled back, and Detail holds either the applied widening or the cause of
        /// failure.
        /// </summary>
        internal sealed class Result
        {
            public string Name;
            public int Expected;
            public int Matched;
            public bool Applied;
            public bool RequiredForCombat;
            public bool ColliderMask;
            public string Detail;
        }

        internal static List<Result> Install()
        {
            // Starting from Uninstall means a repeated Install begins with no patches and empty
            // tables.
            Uninstall();
            List<Result> results = new List<Result>();
            Harmony harmony = new Harmony(HarmonyId);
            _harmony = harmony;

            // After the method name come the expected site count, the native constant and its
            // replacement; the optional flags mark combat-required and collider-mask targets.
            // Every call adds exactly one Result, found or not.
            Patch(harmony, results, "StationComponent.InternalTickRemote", typeof(StationComponent), "InternalTickRemote", 2, 10, ExclusiveLimit);
            Patch(harmony, results, "DysonSphere.RocketGameTick", typeof(DysonSphere), "RocketGameTick", 1, 10, ExclusiveLimit);
            Patch(harmony, results, "DFRelayComponent.SetCarrierRealized", typeof(DFRelayComponent), "SetCarrierRealized", 1, 10, ExclusiveLimit, true);
            Patch(harmony, results, "UISpaceGuide.CheckVisible", typeof(UISpaceGuide), "CheckVisible", 1, 10, ExclusiveLimit);
            Patch(harmony, results, "GeneralProjectile.TickSkillLogic", typeof(GeneralProjectile), "TickSkillLogic", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "GeneralExpImpProjectile.TickSkillLogic", typeof(GeneralExpImpProjectile), "TickSkillLogic", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "SpaceLaserOneShot.TickSkillLogic", typeof(SpaceLaserOneShot), "TickSkillLogic", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "GameLogic.DysonSphereRocketParallel", typeof(GameLogic), "_dyson_sphere_rocket_parallel", 1, 10, ExclusiveLimit);
            Patch(harmony, results, "Bomb_EMCapsule.TickSkillLogic", typeof(Bomb_EMCapsule), "TickSkillLogic", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "Bomb_Explosive.TickSkillLogic", typeof(Bomb_Explosive), "TickSkillLogic", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "Bomb_Liquid.TickSkillLogic", typeof(Bomb_Liquid), "TickSkillLogic", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "GeneralMissile.TickSkillLogic", typeof(GeneralMissile), "TickSkillLogic", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "TrashSystem.Gravity", typeof(TrashSystem), "Gravity", 1, 8, LastPlanetSlot);
            Patch(harmony, results, "PlayerAction_Combat.CalculateBombCurvePoints", typeof(PlayerAction_Combat), "CalculateBombCurvePoints", 1, 8, LastPlanetSlot, true);
            Patch(harmony, results, "PlayerAction_Combat.CanAttackHatredTarget", typeof(PlayerAction_Combat), "CanAttackHatredTarget", 1, 8, ExclusiveLimit, true);
            Patch(harmony, results, "PlayerAction_Combat.SearchTarget", typeof(PlayerAction_Combat), "SearchTarget", 1, 8, ExclusiveLimit, true);
            Patch(harmony, results, "PlayerAction_Combat.SearchTargetManually", typeof(PlayerAction_Combat), "SearchTargetManually", 1, 8, ExclusiveLimit, true);
            Patch(harmony, results, "UISpaceGuide.OnLateUpdate", typeof(UISpaceGuide), "_OnLateUpdate", 2, 10, LastPlanetSlot);
            // Collider targets look for the constant followed by an and, rather than an
            // add-and-compare window, and their constant becomes a runtime call rather than a
            // fixed number.
            Patch(harmony, results, "SectorPhysics.HashPhysBlock", typeof(SectorPhysics), "HashPhysBlock", 1, LegacyColliderMask, ExpandedColliderMask, false, true);
            Patch(harmony, results, "SectorPhysics.PossibleAstroIdByHash", typeof(SectorPhysics), "PossibleAstroIdByHash", 1, LegacyColliderMask, ExpandedColliderMask, false, true);
            // Reasons are computed after all patches, so each one lists every failure in its
            // group.
            CombatBlockReason = DescribeCombatFailure(results);
            NaturalLayoutBlockReason = DescribeFailure(results, false,
                "Natural system layouts require these native capacity patches: ");
            _colliderBlockReason = DescribeFailure(results.FindAll(r => r.ColliderMask), false,
                "Systems with more than 15 bodies require both sector collider patches: ");
            return results;
        }

        internal static string DescribeCombatFailure(IEnumerable<Result> results)
        {
            return DescribeFailure(results, true,
                "Expanded Dark Fog requires these native scan patches: ");
        }

        /// <summary>
        /// Collects "Name (Detail)" for every unapplied Result, skipping non-combat ones when
        /// combatOnly is set, and returns null when nothing failed; two failures give prefix + "A
        /// (x), B (y).".
        /// </summary>
        private static string DescribeFailure(IEnumerable<Result> results, bool combatOnly, string prefix)
        {
            List<string> failures = new List<string>();
            foreach (Result result in results)
            {
                if (combatOnly && !result.RequiredForCombat) continue;
                if (!result.Applied) failures.Add(result.Name + " (" + result.Detail + ")");
            }
            return failures.Count == 0 ? null : prefix + string.Join(", ", failures) + ".";
        }

        internal static void Uninstall()
        {
            // The reasons are cleared before unpatching so no message outlives its patches, and
            // the finally empties the tables even if UnpatchSelf throws.
            Harmony harmony = _harmony;
            _harmony = null;
            CombatBlockReason = null;
            NaturalLayoutBlockReason = null;
            _colliderBlockReason = null;
            try
            {
                if (harmony != null) harmony.UnpatchSelf();
            }
            finally
            {
                WidenTranspiler.Clear();
            }
        }

        /// <summary>
        /// The Table is recorded before harmony.Patch because Transform looks it up during that
        /// call; the same Table object then carries Matched back here.
        /// </summary>
        private static void Patch(Harmony harmony, List<Result> results, string name, Type type, string method,
            int expected, int oldValue, int newValue, bool combat = false, bool colliderMask = false)
        {
            Result result = new Result { Name = name, Expected = expected, RequiredForCombat = combat, ColliderMask = colliderMask };
            results.Add(result);
            MethodInfo target = FindMethod(type, method);
            if (target == null)
            {
                result.Detail = "method not found";
                return;
            }
            WidenTranspiler.Record(target, expected, oldValue, newValue, colliderMask);
            WidenTranspiler.Table table = WidenTranspiler.GetTable(target);
            try
            {
                harmony.Patch(target, transpiler: WidenHook);
                result.Matched = table.Matched;
                // On a mismatch Transform returns the body unchanged, but Harmony has still
                // registered the patch, so it is removed explicitly.
                if (table.Matched != expected)
                {
                    result.Detail = "expected " + expected + " window pattern(s), found " + table.Matched;
                    harmony.Unpatch(target, HarmonyPatchType.All, HarmonyId);
                    return;
                }
                result.Applied = true;
                result.Detail = "widened " + oldValue + " -> " + newValue;
            }
            catch (Exception e)
            {
                // On an exception the Result stays not applied; removal is still attempted, and if
                // removal also fails that failure is appended to Detail rather than thrown.
                result.Matched = table.Matched;
                result.Detail = e.GetType().Name + ": " + e.Message;
                try
                {
                    harmony.Unpatch(target, HarmonyPatchType.All, HarmonyId);
                }
                catch (Exception unpatchError)
                {
                    result.Detail += "; could not remove patch: " + unpatchError.GetType().Name;
                }
            }
        }

        /// <summary>
        /// Returns the first method with that name declared on the type itself, public or not; with
        /// overloads, only the first one reflection lists is considered.
        /// </summary>
        private static MethodInfo FindMethod(Type type, string name)
        {
            MethodInfo[] methods = type.GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
            foreach (MethodInfo method in methods) if (method.Name == name) return method;
            return null;
        }

        /// <summary>
        /// Called from rewritten code in place of the 0x0F constant; with no current contract it
        /// returns the native mask, so hashing is unchanged.
        /// </summary>
        private static int ColliderSlotMask()
        {
            return P2Runtime.CurrentContract == null ? LegacyColliderMask : ExpandedColliderMask;
        }

        /// <summary>Single admission point for per-system body capacities.
        /// Returns a user-facing reason when the contract needs native
        /// patches that are not installed, else null.</summary>
        internal static string CapacityBlockReason(P2Contract contract)
        {
            // Natural layouts need every patch, so they get the all-failures reason.
            if (contract.UsesNaturalLayout) return NaturalLayoutBlockReason;
            // With both collider patches applied, any body count is admitted here.
            if (_colliderBlockReason == null) return null;
            // Otherwise only stars with more than 15 bodies are refused; for example, a layout of
            // 15 bodies passes even when the collider patches failed, but 16 does not.
            for (int i = 0; i < contract.Input.RequestedStarCount; i++)
            {
                if (contract.LayoutFor(i).BodiesPerSystem > LegacyColliderMask) return _colliderBlockReason;
            }
            return null;
        }

        /// <summary>
        /// Per-target rewrite settings shared between Patch and Transform; every access to Tables
        /// goes through Lock.
        /// </summary>
        private static class WidenTranspiler
        {
            private static readonly object Lock = new object();
            private static readonly Dictionary<int, Table> Tables = new Dictionary<int, Table>();

            /// <summary>
            /// Matched is written by Transform and read back by Patch.
            /// </summary>
            internal sealed class Table
            {
                public int Expected;
                public int OldValue;
                public int NewValue;
                public int Matched;
                public bool ColliderMask;
            }

            internal static void Record(MethodInfo target, int expected, int oldValue, int newValue, bool colliderMask)
            {
                lock (Lock)
                {
                    Table table = new Table { Expected = expected, OldValue = oldValue, NewValue = newValue, Matched = 0, ColliderMask = colliderMask };
                    // Keyed by metadata token; a second Record for the same target replaces the
                    // earlier table, with Matched reset to 0.
                    Tables[target.MetadataToken] = table;
                }
            }

            internal static Table GetTable(MethodInfo target)
            {
                lock (Lock)
                {
                    Table table;
                    return Tables.TryGetValue(target.MetadataToken, out table) ? table : null;
                }
            }

            internal static void Clear()
            {
                lock (Lock) Tables.Clear();
            }

            /// <summary>
            /// Finds every site where the native constant sits right before the expected operator,
            /// and rewrites them only if their count equals Expected; otherwise the list goes back
            /// untouched, so a partial rewrite never happens.
            /// </summary>
            public static IEnumerable<CodeInstruction> Transform(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
            {
                List<CodeInstruction> list = new List<CodeInstruction>(instructions);
                Table table = null;
                // A method with no recorded table is returned unchanged.
                if (__originalMethod != null) lock (Lock) Tables.TryGetValue(__originalMethod.MetadataToken, out table);
                if (table == null) return list;
                List<int> matches = new List<int>();
                // The bound i + 1 < Count keeps list[i + 1] in range, since each candidate needs a
                // following instruction.
                for (int i = 0; i + 1 < list.Count; i++)
                {
                    int value;
                    if (!TryConstant(list[i], out value) || value != table.OldValue) continue;
                    // Collider sites need the constant directly followed by and; window sites need
                    // it followed by add and then a blt or ble within eight instructions, e.g.
                    // ldloc j; ldloc base; ldc.i4.s 10; add; blt for j < base + 10.
                    if (table.ColliderMask
                        ? list[i + 1].opcode != OpCodes.And
                        : list[i + 1].opcode != OpCodes.Add || !HasComparisonBranchWithin(list, i + 2, 8))
                        continue;
                    matches.Add(i);
                }
                table.Matched = matches.Count;
                if (matches.Count != table.Expected) return list;
                foreach (int index in matches)
                {
                    if (table.ColliderMask)
                    {
                        // The call takes no arguments and pushes an int, so the following and
                        // consumes the runtime mask exactly as it consumed the constant.
                        list[index].opcode = OpCodes.Call;
                        list[index].operand = PatchHelpers.DeclaredMethod(
                            typeof(CountConsumerPatches), "ColliderSlotMask");
                        continue;
                    }
                    // The short form is always emitted: ldc.i4.8 becomes ldc.i4.s 32 and ldc.i4.s
                    // 10 becomes ldc.i4.s 33, which works only because the new values fit in a
                    // signed byte.
                    list[index].opcode = OpCodes.Ldc_I4_S;
                    list[index].operand = unchecked((sbyte)table.NewValue);
                }
                return list;
            }

            /// <summary>
            /// Only ldc.i4.8, ldc.i4.s and ldc.i4 are recognized; any other way of loading a number
            /// is never a candidate.
            /// </summary>
            private static bool TryConstant(CodeInstruction instruction, out int value)
            {
                value = 0;
                if (instruction.opcode == OpCodes.Ldc_I4_8) { value = 8; return true; }
                if (instruction.opcode == OpCodes.Ldc_I4_S) { value = unchecked((sbyte)instruction.operand); return true; }
                if (instruction.opcode == OpCodes.Ldc_I4) { value = (int)instruction.operand; return true; }
                return false;
            }

            /// <summary>
            /// Scans from start to start + window - 1, clipped to the end of the list, for a signed
            /// less-than or less-or-equal branch.
            /// </summary>
            private static bool HasComparisonBranchWithin(List<CodeInstruction> list, int start, int window)
            {
                int end = Math.Min(list.Count, start + window);
                for (int i = start; i < end; i++)
                {
                    OpCode code = list[i].opcode;
                    if (code == OpCodes.Blt || code == OpCodes.Blt_S || code == OpCodes.Ble || code == OpCodes.Ble_S) return true;
                }
                return false;
            }
        }
    }
}
