/*
 * Replaces the one indexed theme draw inside PlanetGen.SetPlanetTheme with a call to SelectTheme,
 * which picks a surface theme for the body being generated. CreatePlanet puts the body contract
 * and generation flags into thread-static fields for the length of one PlanetGen.CreatePlanet
 * call. SelectTheme reads them back when the patched draw runs, and outside that window it returns
 * the native pick. Rocky bodies are steered toward volcanic, ocean or desert themes and then
 * weighted by size and stellar evolution. Gas bodies keep their native theme unless natural layout
 * forces a gas pick.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using TitanWorlds.Models;
using TitanWorlds.Generation;
using TitanWorlds.Validation;
using static System.Reflection.Emit.OpCodes;

namespace TitanWorlds.GameIntegration
{
    internal static class AstrophysicalThemePatches
    {
        /// <summary>
        /// Each field is thread-static, so generation on another thread sees its own values, or
        /// null and false when it has not entered CreatePlanet.
        /// </summary>
        [ThreadStatic]
        private static BodyContract _body;
        [ThreadStatic]
        private static bool _restoring;
        [ThreadStatic]
        private static StellarEvolution _evolution;
        [ThreadStatic]
        private static bool _naturalLayout;
        [ThreadStatic]
        private static bool _astrophysicalRules;

        internal static PlanetData CreatePlanet(GalaxyData galaxy, StarData star,
            GameDesc desc, int[] themeIds, BodyContract body, bool restoring, StellarEvolution evolution,
            bool naturalLayout = false, bool astrophysicalRules = true)
        {
            // The outer values are saved and restored in finally, so a nested CreatePlanet call,
            // or one that throws, hands back the caller's context unchanged.
            BodyContract previous = _body;
            bool previousRestoring = _restoring;
            StellarEvolution previousEvolution = _evolution;
            bool previousNaturalLayout = _naturalLayout;
            bool previousAstrophysicalRules = _astrophysicalRules;
            _body = body;
            _restoring = restoring;
            _evolution = evolution;
            _naturalLayout = naturalLayout;
            _astrophysicalRules = astrophysicalRules;
            try
            {
                // A moon passes its parent ordinal and moon slot, while a primary passes 0 and its
                // primary ordinal in the same two positions.
                return PlanetGen.CreatePlanet(galaxy, star, desc, themeIds, body.Index,
                    body.IsMoon ? body.ParentOrdinal : 0, body.OrbitIndex,
                    body.IsMoon ? body.MoonSlot : body.PrimaryOrdinal,
                    body.Gas, body.InfoSeed, body.GenSeed);
            }
            finally
            {
                _body = previous;
                _restoring = previousRestoring;
                _evolution = previousEvolution;
                _naturalLayout = previousNaturalLayout;
                _astrophysicalRules = previousAstrophysicalRules;
            }
        }

        internal static int Install(Harmony harmony)
        {
            PatchHelpers.Transpiler(harmony, typeof(PlanetGen), "SetPlanetTheme",
                typeof(AstrophysicalThemePatches), nameof(Transpile));
            return 1;
        }

        /// <summary>
        /// Every callvirt to List&lt;int&gt;.get_Item is rewritten. The list and index stay on the
        /// stack, the planet, theme id array and draw arguments are pushed after them, and
        /// SelectTheme is called. The copy constructor keeps the original call's labels, so
        /// branches into the draw land on the first new instruction.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> codes)
        {
            var select = PatchHelpers.DeclaredGetter(typeof(List<int>), "Item");
            var replacement = PatchHelpers.DeclaredMethod(typeof(AstrophysicalThemePatches), nameof(SelectTheme));
            int sites = 0;
            foreach (CodeInstruction instruction in codes)
            {
                if (instruction.opcode == Callvirt && Equals(instruction.operand, select))
                {
                    yield return new CodeInstruction(instruction)
                    {
                        opcode = Ldarg_0,
                        operand = null
                    };
                    yield return new CodeInstruction(Ldarg_1);
                    yield return new CodeInstruction(Ldarg_2);
                    yield return new CodeInstruction(Call, replacement);
                    sites++;
                }
                else
                {
                    yield return instruction;
                }
            }
            // This check runs only after the last instruction is yielded, so patching fails if
            // SetPlanetTheme held zero or several list reads.
            if (sites != 1)
            {
                throw new InvalidOperationException("PlanetGen.SetPlanetTheme must contain one theme draw.");
            }
        }

        internal static int SelectTheme(List<int> candidates, int nativeIndex, PlanetData planet,
            int[] themeIds, double draw)
        {
            BodyContract body = _body;
            if (body == null)
            {
                return candidates[nativeIndex];
            }
            // On restore the saved ThemeId is returned whatever the candidates are, so a reloaded
            // body keeps its stored theme.
            if (_restoring)
            {
                return body.ThemeId;
            }
            if (body.Gas)
            {
                int native = candidates[nativeIndex];
                // When natural layout gives a gas body a non-gas native pick, a gas theme is drawn
                // instead.
                if (!_naturalLayout || LDB.themes.Select(native).PlanetType == EPlanetType.Gas)
                {
                    return native;
                }
                return SelectRepeatedGiantTheme(planet, themeIds, draw);
            }
            // Birth planets, and all bodies when astrophysical rules are off, keep the game's own
            // pick.
            if (body.Birth || !_astrophysicalRules)
            {
                return candidates[nativeIndex];
            }

            // Size is radius relative to 200: a radius of 400 gives 2.0, and a radius of 100 gives
            // 0.5.
            double size = body.ActualRadius / 200.0;
            // Only moons in slots 0 to 2 around a gas parent count as cold for the volcanism roll.
            bool cold = body.IsMoon && body.MoonSlot <= 2 &&
                planet.orbitAroundPlanet?.type == EPlanetType.Gas;

            // Only desert or ice bodies at least 0.833333 of the habitable radius out may roll
            // volcanism. For example, a habitable radius of 1.2 puts the limit at about 1.0.
            if ((planet.type == EPlanetType.Desert || planet.type == EPlanetType.Ice) &&
                planet.sunDistance >= 0.833333f * planet.star.habitableRadius &&
                AstrophysicalThemeRules.SelectVolcanism(body.GenSeed, planet.id, size, cold))
            {
                var volcanic = new List<int>(2);
                foreach (int id in themeIds)
                {
                    // Themes 9 and 13 are the only volcanic options, and any already used by an
                    // earlier sibling is skipped. If both are taken, selection falls through to
                    // the ordinary path.
                    if ((id == 9 || id == 13) && !AlreadyUsed(planet, id))
                    {
                        volcanic.Add(id);
                    }
                }
                if (volcanic.Count != 0)
                {
                    return WeightedTheme(volcanic, size, draw);
                }
            }

            // When the native list offers theme 1, it is swapped for unused, non-birth ocean
            // themes whose temperature times bias is at least -0.1. If none qualify, unused desert
            // themes are used instead. If both lists are empty, the native candidates stay.
            if (candidates.Contains(1))
            {
                var ocean = new List<int>();
                foreach (int id in themeIds)
                {
                    ThemeProto proto = LDB.themes.Select(id);
                    if (proto.PlanetType == EPlanetType.Ocean &&
                        proto.Distribute != EThemeDistribute.Birth &&
                        proto.Temperature * planet.temperatureBias >= -0.1f &&
                        !AlreadyUsed(planet, id))
                    {
                        ocean.Add(id);
                    }
                }
                if (ocean.Count == 0)
                {
                    foreach (int id in themeIds)
                    {
                        if (LDB.themes.Select(id).PlanetType == EPlanetType.Desert &&
                            !AlreadyUsed(planet, id))
                        {
                            ocean.Add(id);
                        }
                    }
                }
                if (ocean.Count != 0)
                {
                    candidates = ocean;
                }
            }
            return WeightedTheme(ExposedCandidates(candidates, planet, themeIds), size, draw);
        }

        /// <summary>
        /// Gas themes qualify when their distribution is Default, or Interstellar outside star
        /// index 0. Those that pass the temperature check are preferred.
        /// </summary>
        private static int SelectRepeatedGiantTheme(PlanetData planet, int[] themeIds, double draw)
        {
            var native = new List<int>();
            var warmSafe = new List<int>();
            foreach (int id in themeIds)
            {
                ThemeProto proto = LDB.themes.Select(id);
                if (proto.PlanetType == EPlanetType.Gas &&
                    (proto.Distribute == EThemeDistribute.Default ||
                     (planet.star.index != 0 &&
                      proto.Distribute == EThemeDistribute.Interstellar)))
                {
                    native.Add(id);
                    if (proto.Temperature * planet.temperatureBias >= -0.1f)
                    {
                        warmSafe.Add(id);
                    }
                }
            }
            List<int> candidates = warmSafe.Count != 0 ? warmSafe : native;
            if (candidates.Count == 0)
            {
                throw new TitanWorldsGenerationException("Theme",
                    $"star {planet.star.id}, planet {planet.id}",
                    "The selected theme set does not contain a gas or ice giant allowed in this system.");
            }
            // The draw scales onto the list. With 3 candidates, a draw of 0.7 gives 2.1, so index
            // 2 is chosen, and the modulo keeps a draw of 1.0 in range.
            return candidates[(int)(draw * candidates.Count) % candidates.Count];
        }

        /// <summary>
        /// Unused exposed alternatives are appended only when the stellar evolution strips the
        /// environment. The list is copied before the first addition, so the list passed in is
        /// never changed.
        /// </summary>
        private static List<int> ExposedCandidates(List<int> candidates, PlanetData planet,
            int[] themeIds)
        {
            if (!StellarEvolutionRules.StripsEnvironment(_evolution))
            {
                return candidates;
            }
            List<int> expanded = null;
            foreach (int id in themeIds)
            {
                if (StellarEvolutionRules.IsExposedAlternative(id) &&
                    !candidates.Contains(id) && !AlreadyUsed(planet, id))
                {
                    (expanded ?? (expanded = new List<int>(candidates))).Add(id);
                }
            }
            return expanded ?? candidates;
        }

        private static bool AlreadyUsed(PlanetData planet, int themeId)
        {
            // Only planets before this one in star.planets are compared, so siblings with a higher
            // index do not count.
            for (int previous = 0; previous < planet.index; previous++)
            {
                if (planet.star.planets[previous].theme == themeId)
                {
                    return true;
                }
            }
            return false;
        }

        private static int WeightedTheme(List<int> candidates, double size, double draw)
        {
            if (candidates.Count == 1)
            {
                return candidates[0];
            }
            // Each weight is the size-and-wind weight times the stellar-evolution weight. A zero
            // total falls back to a uniform pick.
            Span<double> weights = stackalloc double[candidates.Count];
            double total = 0;
            for (int index = 0; index < candidates.Count; index++)
            {
                int id = candidates[index];
                ThemeProto theme = LDB.themes.Select(id);
                total += weights[index] = AstrophysicalThemeRules.ThemeWeight(id, theme.Wind, size) *
                    StellarEvolutionRules.ThemeWeight(_evolution, id);
            }
            if (total == 0)
            {
                return candidates[(int)(draw * candidates.Count)];
            }
            // The cursor walks the cumulative weights. With weights 1 and 3 and a draw of 0.5, the
            // cursor is 2, becomes 1 after the first weight, then -2 after the second, so the
            // second candidate is chosen.
            double cursor = draw * total;
            for (int index = 0; index < weights.Length; index++)
            {
                cursor -= weights[index];
                if (cursor < 0)
                {
                    return candidates[index];
                }
            }
            throw new InvalidOperationException("The weighted theme draw must select a candidate.");
        }
    }
}
