/*
 * Lets collectors be placed at any latitude when the plugin option allows it, by transpiling
 * CheckBuildConditions in both the click and blueprint-paste build tools. The transpiler finds the
 * one store of the equator condition into BuildPreview.condition, walks back to the cursor-target
 * y read that feeds it, and routes that value through CollectorAxisOffset, which returns zero
 * while the option is on.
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
    internal static class CollectorLatitudePatches
    {
        /// <summary>
        /// Installs the same transpiler on both tools and returns 2, matching the two Patch calls.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var proxy = typeof(CollectorLatitudePatches);
            var transpiler = PatchHelpers.Hook(proxy, nameof(UseAnyLatitude));
            harmony.Patch(
                Find(typeof(BuildTool_Click)),
                transpiler: transpiler);
            harmony.Patch(
                Find(typeof(BuildTool_BlueprintPaste)),
                transpiler: transpiler);
            return 2;
        }

        private static MethodInfo Find(Type tool)
        {
            return PatchHelpers.DeclaredMethod(
                tool,
                "CheckBuildConditions",
                Type.EmptyTypes);
        }

        /// <summary>
        /// Receives the cursor y that was just read by the patched code. The option is checked on
        /// every call, so a y of 150 becomes 0 while off-equator placement is allowed and stays 150
        /// otherwise.
        /// </summary>
        internal static float CollectorAxisOffset(float y)
        {
            return TitanWorldsPlugin.CollectorsOffEquatorAllowed ? 0f : y;
        }

        private static IEnumerable<CodeInstruction> UseAnyLatitude(
            IEnumerable<CodeInstruction> instructions)
        {
            var code = new List<CodeInstruction>(instructions);
            var condition = PatchHelpers.DeclaredField(typeof(BuildPreview), "condition");
            var y = PatchHelpers.DeclaredField(typeof(Vector3), "y");
            // Matched as an int constant loaded immediately before a store into
            // BuildPreview.condition; exactly one such pair must exist.
            const int zero = 38;
            var store = -1;
            var stores = 0;
            for (var index = 0; index + 1 < code.Count; index++)
            {
                if (PatchHelpers.IsInt(code[index], zero) &&
                    code[index + 1].StoresField(condition))
                {
                    store = index;
                    stores++;
                }
            }

            if (stores != 1)
            {
                throw new InvalidOperationException(
                    "Expected one native collector equator condition.");
            }

            var load = -1;
            // Looks at most 12 instructions back from that store, and index > 0 keeps index - 1 in
            // range. The first y load found decides the result: unless it is cursorTarget.y with
            // the float constant 0.1f three instructions later, the search stops without a match.
            for (var index = store - 1; index > 0 && index >= store - 12; index--)
            {
                if (!code[index].LoadsField(y))
                {
                    continue;
                }

                if (code[index - 1].opcode != OpCodes.Ldflda ||
                    !(code[index - 1].operand is FieldInfo field) ||
                    field.Name != "cursorTarget" ||
                    index + 3 >= code.Count ||
                    !PatchHelpers.IsFloat(code[index + 3], 0.1f))
                {
                    break;
                }

                load = index;
                break;
            }

            if (load < 0)
            {
                throw new InvalidOperationException(
                    "Expected the native cursor latitude read before the equator condition.");
            }

            // Inserted right after the y load, the call consumes that float and pushes its
            // replacement, so the stack shape is unchanged and the following instructions use the
            // returned value.
            code.Insert(
                load + 1,
                new CodeInstruction(
                    OpCodes.Call,
                    PatchHelpers.DeclaredMethod(
                        typeof(CollectorLatitudePatches),
                        nameof(CollectorAxisOffset))));
            return code;
        }
    }
}
