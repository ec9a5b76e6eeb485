/*
 * Redirects every call to PlanetRawData.GetModPlane(int) inside three planet-height methods to
 * SizePatches.FoundationPlaneCm by rewriting their IL with a Harmony transpiler. Install resolves
 * the getter, the helper and the transpiler by reflection, stores the first two in static fields,
 * resets a shared counter and then patches each target. Replace runs inside each Patch call and
 * adds the number of swapped call sites to that counter, which Install copies into ReplacedCalls
 * once every target is done. Every problem is reported through the warnings list instead of being
 * thrown.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace TitanWorlds.GameIntegration
{
    internal static class FoundationPlanePatches
    {
        private static MethodInfo _getPlane;
        private static MethodInfo _helper;
        /// <summary>
        /// Running total of swapped call sites across the Replace runs of one Install; it is reset
        /// before patching and read only after the loop.
        /// </summary>
        private static int _replacedCalls;
        /// <summary>
        /// Counts only targets whose Patch call returned without throwing.
        /// </summary>
        internal static int InstalledMethods { get; private set; }
        internal static int ReplacedCalls { get; private set; }

        internal static void Install(Harmony harmony, List<string> warnings)
        {
            MethodInfo getter = typeof(PlanetRawData).GetMethod("GetModPlane", new[] { typeof(int) });
            MethodInfo helper = typeof(SizePatches).GetMethod("FoundationPlaneCm",
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public
                | BindingFlags.DeclaredOnly | BindingFlags.Instance);
            MethodInfo replace = typeof(FoundationPlanePatches).GetMethod(nameof(Replace),
                BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public
                | BindingFlags.DeclaredOnly | BindingFlags.Instance);
            // If any of the three members is missing, nothing is patched and both counters keep
            // their previous values.
            if (getter == null || helper == null || replace == null)
            { warnings.Add("foundation plane redirect could not resolve its methods"); return; }
            // The fields must be set before patching, because Replace reads them while Harmony
            // applies each transpiler.
            _getPlane = getter; _helper = helper; _replacedCalls = 0;
            HarmonyMethod transpiler = new HarmonyMethod(replace);
            MethodInfo[] targets =
            {
                typeof(PlanetRawData).GetMethod("QueryModifiedHeight", new[] { typeof(UnityEngine.Vector3) }),
                typeof(PlanetData).GetMethod("UpdateDirtyMeshVertices",
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(int) }, null),
                typeof(PlanetModelingManager).GetMethod("ModelingPlanetMain",
                    BindingFlags.Static | BindingFlags.NonPublic, null, new[] { typeof(PlanetData) }, null)
            };
            int installed = 0;
            foreach (MethodInfo method in targets)
            {
                // A missing target is skipped, so the remaining ones are still patched.
                if (method == null) { warnings.Add("foundation plane consumer was not found"); continue; }
                try { harmony.Patch(method, transpiler: transpiler); installed++; }
                catch (Exception exception)
                { warnings.Add("foundation plane patch skipped " + method.Name + ": " + exception.GetType().Name); }
            }
            ReplacedCalls = _replacedCalls; InstalledMethods = installed;
            // The three targets are expected to contribute at least one call each; for example, if
            // one target fails to patch and the other two swap one call each, ReplacedCalls is 2
            // and a warning is added.
            if (ReplacedCalls < 3) warnings.Add("foundation plane redirect replaced only " + ReplacedCalls + " call(s)");
        }

        private static IEnumerable<CodeInstruction> Replace(IEnumerable<CodeInstruction> instructions)
        {
            // Falls back to its own lookup when the static fields are unset.
            MethodInfo getter = _getPlane ?? typeof(PlanetRawData).GetMethod("GetModPlane", new[] { typeof(int) });
            MethodInfo helper = _helper ?? PatchHelpers.DeclaredMethod(typeof(SizePatches), "FoundationPlaneCm");
            var code = new List<CodeInstruction>(instructions);
            int count = 0;
            for (int i = 0; i < code.Count; i++)
            {
                // Only instructions whose operand is exactly the GetModPlane method are
                // considered, and then only when they are call instructions.
                if (!Equals(code[i].operand, getter)) continue;
                if (code[i].opcode != OpCodes.Call && code[i].opcode != OpCodes.Callvirt) continue;
                // The values pushed for the original call stay on the stack, so the static helper
                // receives them as its arguments; Callvirt is turned into a plain Call for that
                // direct static call.
                code[i].opcode = OpCodes.Call;
                code[i].operand = helper;
                count++;
            }
            _replacedCalls += count;
            return code;
        }
    }
}
