/*
 * Rewrites the game's built-in dark-fog relay, bomb and lancer geometry so that it follows the
 * target planet's real radius instead of a fixed rocky radius. Install attaches three transpilers
 * to fixed lists of game methods. Each transpiler finds specific numeric constants in the method
 * body and swaps each one for a call to a small helper here. The helper reads the planet from the
 * relay, skill or unit state and returns the scaled value. Every helper falls back to the native
 * value when the planet is missing, is a gas giant or has no usable radius, so native-sized
 * planets behave exactly as before.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace TitanWorlds.GameIntegration
{
    /// <summary>Scales dark-fog formation and strike geometry to rocky bodies larger than the native 200-unit radius.</summary>
    internal static class ScaledDarkFogPatches
    {
        private const float NativeRockRadius = 200f;
        /// <summary>
        /// Added to the surface radius to get the relay hover radius; natively this is 200 + 70 =
        /// 270, which is the literal the relay and bomb transpilers look for.
        /// </summary>
        private const float RelayHoverHeight = 70f;
        /// <summary>
        /// Native cap on the integer scan in the landing checks; the landing transpiler matches
        /// this literal and LandingScanLimit returns it for native-sized planets.
        /// </summary>
        private const int NativeLandingScanLimit = 150;

        /// <summary>
        /// Returns the number of patched methods: the five relay sites, then 7 more (three bomb
        /// TickSkillLogic, one BombFactoryObjects and three lancer behaviours), then whatever
        /// ScaledLancerFacilityPatches.Install reports, so 12 plus that count.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            var relaySites = new[] { "SearchTargetPlaceProcess", "RelaySailLogic", "CarrierSailLogic", "CheckLandCondition", "EraseLandingObstacles" };
            var relayTranspiler = PatchHelpers.Hook(typeof(ScaledDarkFogPatches), nameof(AdaptRelayGeometry));
            foreach (string name in relaySites)
            {
                harmony.Patch(PatchHelpers.DeclaredMethod(typeof(DFRelayComponent), name),
                    transpiler: relayTranspiler);
            }

            var bombTranspiler = PatchHelpers.Hook(typeof(ScaledDarkFogPatches), nameof(AdaptBombGeometry));
            foreach (var bombType in new[] { typeof(Bomb_EMCapsule), typeof(Bomb_Explosive), typeof(Bomb_Liquid) })
            {
                harmony.Patch(PatchHelpers.DeclaredMethod(bombType, "TickSkillLogic"), transpiler: bombTranspiler);
            }
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(Bomb_EMCapsule), "BombFactoryObjects"), transpiler: bombTranspiler);

            var lancerTranspiler = PatchHelpers.Hook(typeof(ScaledDarkFogPatches), nameof(AdaptLancerTarget));
            foreach (string name in new[] { "ApproachToTargetPoint_SLancer", "Attack_SLancer", "RunBehavior_OrbitTarget_SLancer" })
            {
                harmony.Patch(PatchHelpers.DeclaredMethod(typeof(EnemyUnitComponent), name),
                    transpiler: lancerTranspiler);
            }
            return relaySites.Length + 7 + ScaledLancerFacilityPatches.Install(harmony);
        }

        /// <summary>
        /// Hover radius is the surface radius plus 70 and the carrier departure radius adds another
        /// 70; for a planet of radius 400 that gives 470 and 540, and for a native 200 it gives the
        /// game's 270 and 340.
        /// </summary>
        internal static float RelayHoverRadius(PlanetData planet) => RockyRadius(planet) + RelayHoverHeight;
        internal static double CarrierDepartureRadius(PlanetData planet) => RelayHoverRadius(planet) + RelayHoverHeight;
        /// <summary>
        /// Above the native radius the cap becomes int.MaxValue, which the patched comparison
        /// cannot exceed, so the landing scan is effectively uncapped.
        /// </summary>
        internal static int LandingScanLimit(PlanetData planet) =>
            RockyRadius(planet) > NativeRockRadius ? int.MaxValue : NativeLandingScanLimit;

        /// <summary>
        /// Replaces the literal 1 passed to SimpleHash.GenerateHashMask, so larger planets search
        /// with a span of 2.
        /// </summary>
        internal static int NaturalSearchCellSpan(PlanetData planet) =>
            RockyRadius(planet) > NativeRockRadius ? 2 : 1;

        /// <summary>
        /// Null planets, gas giants and radii that are zero, negative or NaN (the negated
        /// comparison catches NaN) all fall back to 200, so every helper then yields its native
        /// value.
        /// </summary>
        private static float RockyRadius(PlanetData planet) =>
            planet == null || planet.type == EPlanetType.Gas || !(planet.realRadius > 0f)
                ? NativeRockRadius : planet.realRadius;
        /// <summary>
        /// Returns null for a missing galaxy or star list, or for an astro id of zero or below, and
        /// the null then maps to the native radius.
        /// </summary>
        private static PlanetData TargetPlanet(GalaxyData galaxy, int astroId) =>
            galaxy?.stars == null || astroId <= 0 ? null : galaxy.PlanetById(astroId);
        private static float MarkerHoverRadius(DFRelayComponent relay) =>
            RelayHoverRadius(TargetPlanet(relay.hive?.galaxy, relay.dstMarkerAstroId));
        private static float TargetHoverRadius(DFRelayComponent relay) =>
            RelayHoverRadius(TargetPlanet(relay.hive?.galaxy, relay.targetAstroId));
        /// <summary>
        /// Widens the float result because CarrierSailLogic compares against a double constant.
        /// </summary>
        private static double TargetHoverRadiusDouble(DFRelayComponent relay) => TargetHoverRadius(relay);
        private static double TargetCarrierDepartureRadius(DFRelayComponent relay) =>
            CarrierDepartureRadius(TargetPlanet(relay.hive?.galaxy, relay.targetAstroId));
        private static int ExpandedLandingScanLimit(PlanetFactory factory) =>
            LandingScanLimit(factory.planet);
        private static int SearchCellSpan(DFRelayComponent relay) =>
            NaturalSearchCellSpan(TargetPlanet(relay.hive?.galaxy, relay.searchAstroId));

        /// <summary>
        /// The bomb transpiler feeds this the SkillSystem argument and the bomb's
        /// nearPlanetAstroId.
        /// </summary>
        private static float BombSurfaceRadius(SkillSystem skills, int astroId) =>
            RockyRadius(TargetPlanet(skills.sector.galaxy, astroId));
        private static float BombRelayRadius(SkillSystem skills, int astroId) =>
            BombSurfaceRadius(skills, astroId) + RelayHoverHeight;
        /// <summary>
        /// Adds 0.5 to the surface radius, matching the native literal 200.5 in the lancer methods;
        /// a radius-400 target gives 400.5.
        /// </summary>
        private static float AssaultSurfaceRadius(ref EnemyUnitComponent unit, EnemyDFHiveSystem hive) =>
            RockyRadius(TargetPlanet(hive.galaxy, unit.assaults.targetAstroId)) + 0.5f;
        private static double AssaultSurfaceRadiusDouble(ref EnemyUnitComponent unit, EnemyDFHiveSystem hive) =>
            AssaultSurfaceRadius(ref unit, hive);
        /// <summary>
        /// Uses the objectId of the unit's strongest hatred entry as the astro id, and returns a
        /// double because Attack_SLancer compares against 200.5d.
        /// </summary>
        private static double HatredSurfaceRadius(ref EnemyUnitComponent unit, EnemyDFHiveSystem hive) =>
            RockyRadius(TargetPlanet(hive.galaxy, unit.hatred.max.objectId)) + 0.5;

        /// <summary>
        /// Dispatches on the patched method's name because each relay method has different anchors;
        /// every Replace call states how many it expects and throws if the count differs.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdaptRelayGeometry(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            switch (__originalMethod.Name)
            {
                case "SearchTargetPlaceProcess":
                    MethodInfo hash = typeof(SimpleHash).GetMethod("GenerateHashMask");
                    // Only a literal 1 that is immediately passed to GenerateHashMask is replaced,
                    // so other 1s in the method stay untouched.
                    Replace(code, i => code[i].opcode == OpCodes.Ldc_I4_1 && code[i + 1].Calls(hash),
                        OpCodes.Ldarg_0, nameof(SearchCellSpan), 1, __originalMethod);
                    // The 270 is recognised by the ldarg.0 that follows it, which separates this
                    // use from other float literals.
                    Replace(code, i => PatchHelpers.IsFloat(code[i], 270f) && code[i + 1].opcode == OpCodes.Ldarg_0,
                        OpCodes.Ldarg_0, nameof(MarkerHoverRadius), 1, __originalMethod);
                    break;
                case "RelaySailLogic":
                    Replace(code, i => PatchHelpers.IsFloat(code[i], 270f) && code[i + 1].opcode == OpCodes.Sub,
                        OpCodes.Ldarg_0, nameof(TargetHoverRadius), 1, __originalMethod);
                    break;
                case "CarrierSailLogic":
                    // CarrierSailLogic holds two 270d anchors that are each followed by a
                    // subtraction, and both become the target hover radius.
                    Replace(code, i => PatchHelpers.IsDouble(code[i], 270d) && code[i + 1].opcode == OpCodes.Sub,
                        OpCodes.Ldarg_0, nameof(TargetHoverRadiusDouble), 2, __originalMethod);
                    // The 340d departure threshold is matched only where it feeds a ble.un branch,
                    // in either the long or the short form.
                    Replace(code, i => PatchHelpers.IsDouble(code[i], 340d) &&
                            (code[i + 1].opcode == OpCodes.Ble_Un || code[i + 1].opcode == OpCodes.Ble_Un_S),
                        OpCodes.Ldarg_0, nameof(TargetCarrierDepartureRadius), 1, __originalMethod);
                    break;
                case "CheckLandCondition":
                case "EraseLandingObstacles":
                    // Requires the add before the 150 and the bgt after it, so only the scan bound
                    // comparison is matched; ldarg.1 supplies the PlanetFactory to
                    // ExpandedLandingScanLimit.
                    Replace(code, i => i > 0 && code[i - 1].opcode == OpCodes.Add &&
                            PatchHelpers.IsInt(code[i], NativeLandingScanLimit) &&
                            (code[i + 1].opcode == OpCodes.Bgt || code[i + 1].opcode == OpCodes.Bgt_S),
                        OpCodes.Ldarg_1, nameof(ExpandedLandingScanLimit), 1, __originalMethod);
                    break;
                default:
                    // A method name outside the five listed in Install has no anchors defined, so
                    // the transpiler refuses it.
                    throw new InvalidOperationException("Unexpected relay target " + __originalMethod.Name);
            }
            return code;
        }

        private static IEnumerable<CodeInstruction> AdaptBombGeometry(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            // The extra arguments push the bomb's own nearPlanetAstroId field after the
            // SkillSystem argument, so the planet comes from the bomb and not from the skill
            // system.
            FieldInfo astroIdField = __originalMethod.DeclaringType.GetField("nearPlanetAstroId");
            var factoryLoad = new[]
            {
                new CodeInstruction(OpCodes.Ldarg_0),
                new CodeInstruction(OpCodes.Ldfld, astroIdField)
            };
            bool factoryBombType = __originalMethod.Name == "BombFactoryObjects";
            // Bomb_Explosive contains two 270f anchors and the other bomb types contain one; every
            // 270f in the body is replaced.
            int relayAnchors = __originalMethod.DeclaringType == typeof(Bomb_Explosive) ? 2 : 1;
            Replace(code, i => PatchHelpers.IsFloat(code[i], 270f),
                OpCodes.Ldarg_1, nameof(BombRelayRadius), relayAnchors, __originalMethod, factoryLoad);
            if (factoryBombType)
            {
                // BombFactoryObjects also compares against the bare surface radius of 200, so it
                // gets the unscaled surface helper as well.
                Replace(code, i => PatchHelpers.IsFloat(code[i], NativeRockRadius),
                    OpCodes.Ldarg_1, nameof(BombSurfaceRadius), 1, __originalMethod, factoryLoad);
            }
            return code;
        }

        private static IEnumerable<CodeInstruction> AdaptLancerTarget(
            IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            var code = new List<CodeInstruction>(instructions);
            bool approach = __originalMethod.Name == "ApproachToTargetPoint_SLancer";
            string replacement = approach ? nameof(AssaultSurfaceRadius)
                : __originalMethod.Name == "Attack_SLancer" ? nameof(HatredSurfaceRadius)
                : nameof(AssaultSurfaceRadiusDouble);
            // The approach method carries 200.5 as a float and the other two carry it as a double;
            // ldarg.0 passes the unit to the ref parameter and ldarg.2 supplies the hive.
            Replace(code, i => approach ? PatchHelpers.IsFloat(code[i], 200.5f)
                : PatchHelpers.IsDouble(code[i], 200.5d),
                OpCodes.Ldarg_0, replacement, 1, __originalMethod, new CodeInstruction(OpCodes.Ldarg_2));
            return code;
        }

        /// <summary>
        /// Reuses the matched instruction object by changing its opcode to the argument load, so
        /// any labels or blocks attached to the constant stay in place. It then inserts copies of
        /// the extra argument loads and the helper call right after it.
        /// </summary>
        private static void Replace(List<CodeInstruction> code, Func<int, bool> match,
            OpCode argument, string replacement, int expected, MethodBase nativeMethod,
            params CodeInstruction[] additionalArguments)
        {
            MethodInfo method = PatchHelpers.DeclaredMethod(typeof(ScaledDarkFogPatches), replacement);
            int found = 0;
            // Stops one short of the end so that match predicates may read code[i + 1].
            for (int i = 0; i + 1 < code.Count; i++)
            {
                if (!match(i)) continue;
                code[i].opcode = argument;
                code[i].operand = null;
                foreach (CodeInstruction extra in additionalArguments)
                {
                    // Pre-increment moves i onto each inserted instruction, so the scan resumes
                    // after the new call and never re-matches its own output.
                    code.Insert(++i, new CodeInstruction(extra.opcode, extra.operand));
                }
                code.Insert(++i, new CodeInstruction(OpCodes.Call, method));
                found++;
            }
            // A count mismatch throws, so a game build with a different body fails at install
            // instead of being only partly rewritten.
            if (found != expected)
            {
                throw new InvalidOperationException(nativeMethod.DeclaringType.Name + "." + nativeMethod.Name
                    + " expected " + expected + " native anchors for " + replacement + ", found " + found + ".");
            }
        }
    }
}
