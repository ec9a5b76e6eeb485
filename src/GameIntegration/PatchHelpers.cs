/*
 * Resolves game and patch members by reflection, looking only at members declared directly on the
 * given type, and throws MissingMethodException or MissingFieldException when a lookup comes back
 * empty, so a missing member fails at install time. Prefix, Postfix and Transpiler find both the
 * target and the hook this way and hand them to Harmony.Patch. The instruction predicates let
 * transpilers match constant loads, local loads and stores by slot, and true or false branches. A
 * few game-state checks and a localized tip popup complete the helpers.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Target-based Harmony helpers. Every error means a required game member
    /// could not be resolved.
    /// </summary>
    static class PatchHelpers
    {
        /// <summary>
        /// DeclaredOnly excludes inherited members, so a name defined only on a base class is not
        /// found and the lookup throws; Static and Instance together let one set of flags cover
        /// both kinds.
        /// </summary>
        internal const BindingFlags DeclaredFlags =
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static |
            BindingFlags.Instance | BindingFlags.DeclaredOnly;

        /// <summary>
        /// Picks one overload by its exact parameter types; a call with only a type and a name
        /// binds to the two-argument overload below, not to this one with an empty array.
        /// </summary>
        internal static MethodInfo DeclaredMethod(Type type, string name, params Type[] parameterTypes)
        {
            return type.GetMethod(name, DeclaredFlags, null, parameterTypes, null)
                ?? throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Matches by name alone, so GetMethod throws AmbiguousMatchException when the type
        /// declares several overloads of that name; overloaded targets need the typed form above.
        /// </summary>
        internal static MethodInfo DeclaredMethod(Type type, string name)
        {
            return type.GetMethod(name, DeclaredFlags)
                ?? throw new MissingMethodException(type.FullName, name);
        }

        internal static MethodInfo DeclaredGetter(Type type, string propertyName)
        {
            // GetGetMethod(true) also returns a non-public getter; a missing property and a
            // property without a getter both give null and are reported under the accessor name
            // "get_" plus the property name.
            MethodInfo getter = type.GetProperty(propertyName, DeclaredFlags)?.GetGetMethod(true);
            if (getter == null)
                throw new MissingMethodException(type.FullName, "get_" + propertyName);
            return getter;
        }

        internal static FieldInfo DeclaredField(Type type, string fieldName)
        {
            return type.GetField(fieldName, DeclaredFlags)
                ?? throw new MissingFieldException(type.FullName, fieldName);
        }

        internal static HarmonyMethod Hook(Type patchType, string methodName)
        {
            return new HarmonyMethod(DeclaredMethod(patchType, methodName));
        }

        /// <summary>
        /// The target is resolved by name only, so the overload rule above applies; Prefix, Postfix
        /// and Transpiler differ only in which Harmony slot receives the hook.
        /// </summary>
        internal static void Prefix(
            Harmony harmony, Type targetType, string targetMethod, Type patchType, string patchMethod)
        {
            harmony.Patch(DeclaredMethod(targetType, targetMethod),
                prefix: Hook(patchType, patchMethod));
        }

        internal static void Postfix(
            Harmony harmony, Type targetType, string targetMethod, Type patchType, string patchMethod)
        {
            harmony.Patch(DeclaredMethod(targetType, targetMethod),
                postfix: Hook(patchType, patchMethod));
        }

        internal static void Transpiler(
            Harmony harmony, Type targetType, string targetMethod, Type patchType, string patchMethod)
        {
            harmony.Patch(DeclaredMethod(targetType, targetMethod),
                transpiler: Hook(patchType, patchMethod));
        }

        /// <summary>
        /// Equality is exact: IsFloat(x, 0.07f) matches only an ldc.r4 whose operand is that same
        /// single-precision value, not a nearby float or an ldc.r8.
        /// </summary>
        internal static bool IsFloat(CodeInstruction instruction, float value)
        {
            return instruction.opcode == OpCodes.Ldc_R4
                && instruction.operand is float actual && actual == value;
        }

        internal static bool IsDouble(CodeInstruction instruction, double value)
        {
            return instruction.opcode == OpCodes.Ldc_R8
                && instruction.operand is double actual && actual == value;
        }

        /// <summary>
        /// Only the ldc.i4 form with an int operand and the ldc.i4.s form with an sbyte operand are
        /// recognized; single-opcode forms such as ldc.i4.5 return false.
        /// </summary>
        internal static bool IsInt(CodeInstruction instruction, int value)
        {
            return instruction.opcode == OpCodes.Ldc_I4
                && instruction.operand is int actual && actual == value
                || instruction.opcode == OpCodes.Ldc_I4_S
                && instruction.operand is sbyte shortActual && shortActual == value;
        }

        /// <summary>
        /// Address loads such as ldloca are not counted as loads.
        /// </summary>
        internal static bool LoadsLocal(CodeInstruction code)
        {
            return code.opcode == OpCodes.Ldloc_0 || code.opcode == OpCodes.Ldloc_1
                || code.opcode == OpCodes.Ldloc_2 || code.opcode == OpCodes.Ldloc_3
                || code.opcode == OpCodes.Ldloc_S || code.opcode == OpCodes.Ldloc;
        }

        internal static bool StoresLocal(CodeInstruction code)
        {
            return code.opcode == OpCodes.Stloc_0 || code.opcode == OpCodes.Stloc_1
                || code.opcode == OpCodes.Stloc_2 || code.opcode == OpCodes.Stloc_3
                || code.opcode == OpCodes.Stloc_S || code.opcode == OpCodes.Stloc;
        }

        /// <summary>
        /// The four short opcodes carry the slot in the opcode itself, and the other forms carry it
        /// in the operand as a LocalBuilder, a LocalVariableInfo or a raw integer of several
        /// widths; anything else yields -1, which never equals a real slot.
        /// </summary>
        internal static int LocalIndex(CodeInstruction code)
        {
            if (code.opcode == OpCodes.Ldloc_0 || code.opcode == OpCodes.Stloc_0)
                return 0;
            if (code.opcode == OpCodes.Ldloc_1 || code.opcode == OpCodes.Stloc_1)
                return 1;
            if (code.opcode == OpCodes.Ldloc_2 || code.opcode == OpCodes.Stloc_2)
                return 2;
            if (code.opcode == OpCodes.Ldloc_3 || code.opcode == OpCodes.Stloc_3)
                return 3;
            object operand = code.operand;
            if (operand is LocalBuilder localBuilder)
                return localBuilder.LocalIndex;
            if (operand is LocalVariableInfo localVariableInfo)
                return localVariableInfo.LocalIndex;
            if (operand is byte b)
                return b;
            if (operand is sbyte sb)
                return sb;
            if (operand is short s)
                return s;
            if (operand is ushort us)
                return us;
            if (operand is int i)
                return i;
            return -1;
        }

        /// <summary>
        /// For example, ldloc.s with the byte operand 4 matches slot 4, but ldloc.2 does not.
        /// </summary>
        internal static bool LoadsLocal(CodeInstruction instruction, int slot)
        {
            return LoadsLocal(instruction) && LocalIndex(instruction) == slot;
        }

        internal static bool StoresLocal(CodeInstruction instruction, int slot)
        {
            return StoresLocal(instruction) && LocalIndex(instruction) == slot;
        }

        /// <summary>
        /// Other conditional branches such as beq or blt never match, whichever value whenTrue has.
        /// </summary>
        internal static bool IsBranch(CodeInstruction code, bool whenTrue)
        {
            return whenTrue
                ? code.opcode == OpCodes.Brtrue || code.opcode == OpCodes.Brtrue_S
                : code.opcode == OpCodes.Brfalse || code.opcode == OpCodes.Brfalse_S;
        }

        /// <summary>
        /// Returns false when the preview or its desc is null, and true when any one of the three
        /// desc flags is set.
        /// </summary>
        internal static bool RequiresDysonFacility(BuildPreview preview)
        {
            return preview?.desc != null &&
                (preview.desc.isEjector || preview.desc.isSilo || preview.desc.gammaRayReceiver);
        }

        internal static bool IsSandboxSailThrow(PlayerMove_Sail sail)
        {
            // All five conditions must hold. A null player makes the lifted comparison with 1501
            // false, so the following access to sail.player is never reached.
            return GameMain.sandboxToolsEnabled
                && GameMain.localPlanet == null
                && sail.player?.inhandItemId == 1501
                && sail.player.inhandItemCount > 0
                && VFInput.rtsConfirm.onDown;
        }

        internal static void ShowGameTip(string english, string chinese)
        {
            // The comparison with true treats any null in the UI chain as inactive, so no tip
            // appears then; the Chinese text is chosen only when the LCID equals 2052.
            if (UIRoot.instance?.uiGame?.active == true)
                UIRealtimeTip.Popup(Localization.CurrentLanguageLCID == 2052 ? chinese : english);
        }
    }
}
