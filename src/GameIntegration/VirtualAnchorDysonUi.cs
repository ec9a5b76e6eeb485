/*
 * Rewrites the hard-coded star index 0 in the native Dyson UI so that, when star 0 is a virtual
 * anchor, the combo boxes, view-star update and Dyson editor start on the first ordinary star.
 * Install patches four native methods with one transpiler, UseOrdinaryFallback. The transpiler
 * swaps each matching constant 0 for a call to PreferredStarIndex and checks that exactly the
 * expected number of sites changed. PreferredStarIndex reads the live galaxy every time it runs,
 * so the choice follows whichever game is currently loaded.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    internal static class VirtualAnchorDysonUi
    {
        /// <summary>
        /// Looks up each method by exact name with no parameters and throws MissingMethodException
        /// if one is absent, so a renamed native method stops installation instead of being
        /// silently left unpatched. Returns 4, the number of methods patched, which
        /// VirtualAnchorMechanics.Install adds to its own count.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            MethodInfo[] methods = new MethodInfo[3];
            string[] methodNames =
            [
                "ResetDysonComboBox",
                "RefreshDysonComboBox",
                "UpdateViewStar"
            ];
            for (int i = 0; i < methodNames.Length; i++)
            {
                methods[i] = AccessTools.DeclaredMethod(
                    typeof(UIDETopFunction),
                    methodNames[i],
                    Type.EmptyTypes) ?? throw new MissingMethodException(
                        typeof(UIDETopFunction).FullName,
                        methodNames[i]);
                harmony.Patch(
                    methods[i],
                    transpiler: new HarmonyMethod(
                        typeof(VirtualAnchorDysonUi),
                        nameof(UseOrdinaryFallback)));
            }

            MethodInfo openEditor = typeof(UIDysonEditor).GetMethod(
                "_OnOpen",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null) ?? throw new MissingMethodException(
                    typeof(UIDysonEditor).FullName,
                    "_OnOpen");

            harmony.Patch(
                openEditor,
                transpiler: new HarmonyMethod(
                    typeof(VirtualAnchorDysonUi),
                    nameof(UseOrdinaryFallback)));
            return 4;
        }

        /// <summary>
        /// Harmony supplies the original method's IL and its MethodBase. Replacing ldc.i4.0 with a
        /// call to a parameterless static int method leaves the evaluation stack unchanged, because
        /// both push one int32, so the surrounding branches and code stay valid.
        /// </summary>
        private static IEnumerable<CodeInstruction> UseOrdinaryFallback(
            IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            // These reflection handles are compared with Equals against instruction operands; all
            // four must resolve or no rewrite site can be recognised.
            MethodInfo createDysonSphere = typeof(GameData).GetMethod(
                nameof(GameData.CreateDysonSphere),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly,
                null,
                [typeof(int)],
                null);
            FieldInfo dysonSpheres = typeof(GameData).GetField(
                nameof(GameData.dysonSpheres),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            FieldInfo gameDataStars = typeof(GalaxyData).GetField(
                nameof(GalaxyData.stars),
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            MethodInfo preferredStarIndex = typeof(VirtualAnchorDysonUi).GetMethod(
                nameof(PreferredStarIndex),
                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.DeclaredOnly,
                null,
                Type.EmptyTypes,
                null);
            if (createDysonSphere == null || dysonSpheres == null || gameDataStars == null ||
                preferredStarIndex == null)
            {
                throw new MissingMemberException(
                    "The verified native Dyson UI fallback members were not found.");
            }

            int replacements = 0;
            // Starting at 1 and stopping before the last instruction keeps both neighbours, code[i
            // - 1] and code[i + 1], in range.
            for (int i = 1; i + 1 < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Ldc_I4_0)
                {
                    continue;
                }
                // Two shapes qualify. In the first, 0 is the argument of CreateDysonSphere(int).
                // In the second, 0 is an array index used right after loading
                // GameData.dysonSpheres or GalaxyData.stars, as in stars[0]. Every other literal 0
                // is left alone.
                bool dysonIndex = code[i + 1].opcode == OpCodes.Callvirt &&
                    createDysonSphere.Equals(code[i + 1].operand);
                bool starIndex = code[i + 1].opcode == OpCodes.Ldelem_Ref &&
                    code[i - 1].opcode == OpCodes.Ldfld &&
                    (dysonSpheres.Equals(code[i - 1].operand) ||
                     gameDataStars.Equals(code[i - 1].operand));
                if (!dysonIndex && !starIndex)
                {
                    continue;
                }
                // The instruction is changed in place rather than replaced, so any labels and
                // exception blocks attached to it stay attached.
                code[i].opcode = OpCodes.Call;
                code[i].operand = preferredStarIndex;
                replacements++;
            }

            // The expected number of sites is 1 in UIDysonEditor._OnOpen, 2 in UpdateViewStar and
            // 3 in each combo-box method. Any other count means the native code no longer matches,
            // and the throw stops the patch instead of letting a partial rewrite through.
            int expected = __originalMethod.DeclaringType == typeof(UIDysonEditor)
                ? 1
                : __originalMethod.Name == nameof(UIDETopFunction.UpdateViewStar)
                    ? 2
                    : 3;
            if (replacements != expected)
            {
                throw new InvalidOperationException(
                    __originalMethod.Name + " default Dyson indices changed. Expected " +
                    expected + ", found " + replacements + ".");
            }

            return code;
        }

        /// <summary>
        /// This is the parameterless overload that the rewritten IL calls; it reads GameMain.data
        /// at the moment the native method runs.
        /// </summary>
        internal static int PreferredStarIndex()
        {
            return PreferredStarIndex(GameMain.data);
        }

        /// <summary>
        /// Returns 0 when there are no stars or when star 0 is not an anchor, so ordinary galaxies
        /// keep native behaviour. Otherwise it returns the first non-null, non-anchor index: for
        /// stars [anchor, null, ordinary] the result is 2. A galaxy that holds only anchors throws,
        /// since no index would be valid.
        /// </summary>
        internal static int PreferredStarIndex(GameData? data)
        {
            StarData[]? stars = data?.galaxy?.stars;
            if (stars == null || stars.Length == 0 || !VirtualAnchorRuntime.IsAnchor(stars[0]))
            {
                return 0;
            }
            for (int i = 1; i < stars.Length; i++)
            {
                StarData? candidate = stars[i];
                if (candidate != null && !VirtualAnchorRuntime.IsAnchor(candidate))
                {
                    return i;
                }
            }
            throw new InvalidOperationException(
                "The virtual-anchor galaxy has no ordinary star for native Dyson UI bookkeeping.");
        }
    }
}
