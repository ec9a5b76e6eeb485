/*
 * Makes drops and thrown bombs meet the ground of small rocky planets at their real surface by
 * rewriting the game's height checks with Harmony. Install registers transpilers on the drop and
 * bomb methods and one prefix on the capsule bomb. Each transpiler uses Find to locate a native
 * constant through an exact instruction pattern, then inserts loads and a call right after it. The
 * constant stays on the stack as the helper's first argument, so SurfaceThreshold, DropFloor or
 * BombAltitude receive it with the planet and return the adjusted value. Find and CheckLocal throw
 * when the pattern or the local slots differ, so install stops before any code is rewritten at the
 * wrong place.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TitanWorlds.Plugin;
using UnityEngine;

namespace TitanWorlds.GameIntegration {
	internal static class SurfaceContactPatches {
		/// <summary>
		/// Native constants are treated as this radius plus a margin; the margin is kept and the
		/// radius is swapped for the planet's own.
		/// </summary>
		private const double NativeRockRadius = 200.0;

		/// <summary>
		/// Returns the number of patches registered: Gravity, three drop spawns, the preview, three
		/// bomb ticks, the explosive impact and the capsule guard add up to 10, the same counts the
		/// log line reports.
		/// </summary>
		internal static int Install(Harmony harmony) {
			harmony.Patch(PatchHelpers.DeclaredMethod(typeof(TrashSystem), nameof(TrashSystem.Gravity), typeof(TrashData).MakeByRefType(), typeof(AstroData[]), typeof(double), typeof(int), typeof(double), typeof(int), typeof(PlanetRawData)),
				null, null, PatchHelpers.Hook(typeof(SurfaceContactPatches), nameof(AdaptFlight)), null, null);
			Trash(harmony, typeof(TrashSystem), nameof(TrashSystem.AddTrashOnPlanet), typeof(int), typeof(int), typeof(int), typeof(int), typeof(PlanetData));
			Trash(harmony, typeof(TrashSystem), nameof(TrashSystem.AddTrashFromGroundEnemy), typeof(int), typeof(int), typeof(int), typeof(int), typeof(PlanetFactory));
			Trash(harmony, typeof(TrashSystem), nameof(TrashSystem.AddTrash), typeof(int), typeof(int), typeof(int), typeof(int), typeof(int));
			harmony.Patch(PatchHelpers.DeclaredMethod(typeof(PlayerAction_Combat), nameof(PlayerAction_Combat.CalculateBombCurvePoints), typeof(VectorLF3).MakeByRefType(), typeof(VectorLF3).MakeByRefType(), typeof(long)),
				null, null, PatchHelpers.Hook(typeof(SurfaceContactPatches), nameof(AdaptFlight)), null, null);
			Type[] types = new Type[] { typeof(Bomb_Explosive), typeof(Bomb_EMCapsule), typeof(Bomb_Liquid) };
			foreach (Type type in types) {
				harmony.Patch(PatchHelpers.DeclaredMethod(type, nameof(Bomb_Explosive.TickSkillLogic), typeof(SkillSystem), typeof(long)),
					null, null, PatchHelpers.Hook(typeof(SurfaceContactPatches), nameof(AdaptFlight)), null, null);
			}
			harmony.Patch(PatchHelpers.DeclaredMethod(typeof(Bomb_Explosive), nameof(Bomb_Explosive.BombFactoryObjects), typeof(SkillSystem), typeof(float), typeof(SkillTarget).MakeByRefType(), typeof(Vector3).MakeByRefType()),
				null, null, PatchHelpers.Hook(typeof(SurfaceContactPatches), nameof(AdaptGroundImpact)), null, null);
			// Prefix only: when GuardCapsuleFactory returns false, Harmony skips the original
			// BombFactoryObjects.
			harmony.Patch(PatchHelpers.DeclaredMethod(typeof(Bomb_EMCapsule), nameof(Bomb_EMCapsule.BombFactoryObjects), typeof(SkillSystem), typeof(float), typeof(Vector3).MakeByRefType()),
				PatchHelpers.Hook(typeof(SurfaceContactPatches), nameof(GuardCapsuleFactory)), null);
			TitanWorldsPlugin.SafeLogInfo("TW_SURFACE_CONTACT_PATCHES trashSpawn=3 trashFlight=1 bombFlight=3 preview=1 explosiveImpact=1 capsuleFactoryGuard=1");
			return 10;
		}

		/// <summary>
		/// Keeps the native margin above the real radius, for example native 210 and radius 100
		/// give 100 + (210 - 200) = 110; gas giants, a null planet, zero, negative, NaN (it fails
		/// radius &gt; 0) and infinite radii return the native value.
		/// </summary>
		internal static double SurfaceThreshold(double nativeThreshold, double radius, PlanetData planet) {
			return !IsRocky(planet) || !(radius > 0.0) || double.IsInfinity(radius) ?
				nativeThreshold : radius + (nativeThreshold - NativeRockRadius);
		}

		/// <summary>
		/// With a known planet, only a rocky one allows ground contact; without one it falls back
		/// to the native comparison, shell at or below 600.
		/// </summary>
		internal static bool AllowsTerrainContact(double shell, PlanetData planet) {
			return planet != null ? IsRocky(planet) : shell <= 600.0;
		}

		/// <summary>
		/// Only rocky planets with a real radius strictly between 30 and 200 are shifted, for
		/// example floor 170 at radius 100 becomes 70; all others keep the native floor.
		/// </summary>
		internal static double DropFloor(double nativeFloor, PlanetData planet) {
			return IsRocky(planet) && planet.realRadius > 30f && planet.realRadius < NativeRockRadius ?
				SurfaceThreshold(nativeFloor, planet.realRadius, planet) : nativeFloor;
		}

		private static bool IsRocky(PlanetData planet) {
			return planet != null && planet.type != EPlanetType.Gas;
		}

		/// <summary>
		/// When the planet can't be found, the radius falls back to 200, but SurfaceThreshold
		/// returns the native value for a null planet anyway; for a rock of radius 120 a native 200
		/// becomes 120.
		/// </summary>
		internal static float BombAltitude(float nativeRadius, SkillSystem skills, int astroId) {
			PlanetData planet = Planet(skills?.sector?.galaxy, astroId);
			double nativeThreshold = nativeRadius;
			float? radius = planet?.realRadius;
			return (float)SurfaceThreshold(nativeThreshold, radius.GetValueOrDefault(
				(float)NativeRockRadius), planet);
		}

		/// <summary>
		/// Returns null for astro ids of zero or less and for a galaxy without a star list.
		/// </summary>
		private static PlanetData Planet(GalaxyData galaxy, int astroId) {
			return galaxy?.stars == null || astroId <= 0 ? null : galaxy.PlanetById(astroId);
		}

		/// <summary>
		/// The uint cast turns a negative id into a large value, so one comparison rejects both
		/// ends; the factory's planet must also carry the same id.
		/// </summary>
		internal static bool HasRockyFactory(SkillSystem skills, int astroId) {
			PlanetFactory[] factories = skills?.astroFactories;
			if (factories == null || (uint)astroId >= factories.Length) {
				return false;
			}
			PlanetData planet = factories[astroId]?.planet;
			return IsRocky(planet) && planet.id == astroId;
		}

		private static bool GuardCapsuleFactory(ref Bomb_EMCapsule __instance, SkillSystem skillSystem) {
			return HasRockyFactory(skillSystem, __instance.nearPlanetAstroId);
		}

		/// <summary>
		/// Finds the single 170.0 compared with a vector magnitude and feeds it through DropFloor;
		/// only how the planet is pushed differs between the three spawn methods.
		/// </summary>
		private static IEnumerable<CodeInstruction> AdaptTrashSpawn(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
			List<CodeInstruction> code = new List<CodeInstruction>(instructions);
			MethodInfo magnitude = PatchHelpers.DeclaredGetter(typeof(VectorLF3), nameof(VectorLF3.magnitude));
			int literal = Find(code, __originalMethod, "drop projection guard", 1, 1, i => code[i - 1].Calls(magnitude) &&
				PatchHelpers.IsDouble(code[i], 170.0) && IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S));
			CodeInstruction[] subject;
			switch (__originalMethod.Name) {
				case nameof(TrashSystem.AddTrashOnPlanet):
					// In AddTrashOnPlanet, argument 5 (after this and four ints) is the
					// PlanetData.
					subject = new CodeInstruction[] { new CodeInstruction(OpCodes.Ldarg_S, (byte)5) };
					break;
				case nameof(TrashSystem.AddTrashFromGroundEnemy):
					subject = new CodeInstruction[] { new CodeInstruction(OpCodes.Ldarg_S, (byte)5), new CodeInstruction(OpCodes.Callvirt, PatchHelpers.DeclaredGetter(typeof(PlanetFactory), nameof(PlanetFactory.planet))) };
					break;
				default:
					// AddTrash has no planet argument, so the planet must sit in local 1.
					CheckLocal(__originalMethod, 1, typeof(PlanetData));
					subject = new CodeInstruction[] { new CodeInstruction(OpCodes.Ldloc_1) };
					break;
			}
			AppendCall(code, literal, nameof(DropFloor), subject);
			return code;
		}

		/// <summary>
		/// Shared by Gravity, the bomb curve preview and the three bomb ticks; each owner keeps the
		/// astro id, radius and distance in different local slots, checked below before use.
		/// </summary>
		private static IEnumerable<CodeInstruction> AdaptFlight(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
			List<CodeInstruction> code = new List<CodeInstruction>(instructions);
			Type owner = __originalMethod.DeclaringType;
			bool drops = owner == typeof(TrashSystem), preview = owner == typeof(PlayerAction_Combat),
				explosive = owner == typeof(Bomb_Explosive);
			// The radius local always follows the astro id: drops use 6, 7 and 9, the preview 17,
			// 18 and 23, the explosive 109, 110 and 112, and the other bombs 94, 95 and 97.
			int astro = drops ? 6 : preview ? 17 : explosive ? 109 : 94, radius = astro + 1,
				distance = astro + (preview ? 6 : 3);
			// The preview already holds the planet in local 19; drops look it up through their
			// galaxy field, and bombs through the galaxy in local 3.
			CodeInstruction[] PlanetLoad() {
				if (preview) {
					return new CodeInstruction[] { Local(19) };
				}
				if (drops) {
					return new CodeInstruction[] {
						new CodeInstruction(OpCodes.Ldarg_0),
						new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(typeof(TrashSystem), "galaxy")),
						Local(astro), Call(nameof(Planet)) };
				}
				return new CodeInstruction[] {
					new CodeInstruction(OpCodes.Ldloc_3), Local(astro), Call(nameof(Planet)) };
			}
			// Radius first, then planet, matching SurfaceThreshold's parameters after the native
			// value.
			CodeInstruction[] ThresholdLoads() {
				List<CodeInstruction> thresholdLoads = new List<CodeInstruction> { Local(radius) };
				thresholdLoads.AddRange(PlanetLoad());
				return thresholdLoads.ToArray();
			}
			CheckLocal(__originalMethod, astro, typeof(int));
			CheckLocal(__originalMethod, radius, typeof(double));
			CheckLocal(__originalMethod, distance, typeof(double));
			if (preview) {
				CheckLocal(__originalMethod, 19, typeof(PlanetData));
			} else if (!drops) {
				CheckLocal(__originalMethod, 3, typeof(GalaxyData));
			}
			// This pattern holds two 800.0 literals, at nearPlanet and nearPlanet + 3; both are
			// adapted further down.
			int nearPlanet = Find(code, __originalMethod, "near-planet distance", 1, 4, i =>
				PatchHelpers.LoadsLocal(code[i - 1], distance) && PatchHelpers.IsDouble(code[i], 800.0) &&
				IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S) && PatchHelpers.IsDouble(code[i + 2], 10.0) &&
				PatchHelpers.IsDouble(code[i + 3], 800.0) && PatchHelpers.LoadsLocal(code[i + 4], distance));
			int terrain = Find(code, __originalMethod, "terrain sampling distance", 1, 1, i =>
				PatchHelpers.LoadsLocal(code[i - 1], distance) && PatchHelpers.IsDouble(code[i], 210.0) &&
				IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S));
			if (!preview) {
				// Drops jump on shell at or below 600 and bombs on shell above 600, so the
				// replacement uses brtrue and brfalse to keep the same meaning with
				// AllowsTerrainContact's result.
				int outcome = Find(code, __originalMethod, "solid surface outcome", 1, 1, i =>
					PatchHelpers.LoadsLocal(code[i - 1]) && PatchHelpers.IsDouble(code[i], 600.0) &&
					(drops ? IsBranch(code[i + 1], OpCodes.Ble_Un, OpCodes.Ble_Un_S) : IsBranch(code[i + 1], OpCodes.Bgt_Un, OpCodes.Bgt_Un_S)));
				List<CodeInstruction> loads = new List<CodeInstruction>(PlanetLoad());
				loads.Add(Call(nameof(AllowsTerrainContact)));
				// The local loaded before the literal stays on the stack as the shell argument;
				// after the replacement the native branch sits loads.Count places further on.
				ReplaceLiteral(code, outcome, loads);
				code[outcome + loads.Count].opcode = drops ? OpCodes.Brtrue : OpCodes.Brfalse;
			}
			if (drops) {
				if (!IsBranch(code[terrain - 2], OpCodes.Bne_Un, OpCodes.Bne_Un_S)) {
					throw new InvalidOperationException("TrashSystem.Gravity is missing the local planet terrain check.");
				}
				// The branches are widened to long forms because inserted code can push their
				// targets out of short-branch range.
				code[terrain - 2].opcode = OpCodes.Bne_Un;
				code[terrain + 1].opcode = OpCodes.Bge_Un;
				// Argument 7 is Gravity's PlanetRawData: when it is null, control takes the same
				// jump as a distance outside the terrain range.
				code.InsertRange(terrain + 2, new CodeInstruction[] {
					new CodeInstruction(OpCodes.Ldarg_S, (byte)7),
					new CodeInstruction(OpCodes.Brfalse, code[terrain + 1].operand) });
			}
			AppendCall(code, terrain, nameof(SurfaceThreshold), ThresholdLoads());
			// The later literal is patched first so nearPlanet still points at the first 800.0
			// when it is used.
			AppendCall(code, nearPlanet + 3, nameof(SurfaceThreshold), ThresholdLoads());
			AppendCall(code, nearPlanet, nameof(SurfaceThreshold), ThresholdLoads());
			// Only the bomb ticks have the ground band; the drops and the preview don't.
			if (!drops && !preview) {
				AdaptBombGroundBand(code, __originalMethod);
			}
			return code;
		}

		/// <summary>
		/// After the ground band, the 225 compared with argument 2 before a VegeData access is
		/// shifted by BombAltitude, for example to 145 on a rock of radius 120.
		/// </summary>
		private static IEnumerable<CodeInstruction> AdaptGroundImpact(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod) {
			List<CodeInstruction> code = new List<CodeInstruction>(instructions);
			AdaptBombGroundBand(code, __originalMethod);
			int literal = Find(code, __originalMethod, "vegetation blast height", 1, 4, i =>
				code[i - 1].opcode == OpCodes.Ldarg_2 && PatchHelpers.IsFloat(code[i], 225f) &&
				IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S) && code[i + 4].opcode == OpCodes.Ldelema &&
				Equals(code[i + 4].operand, typeof(VegeData)));
			AppendCall(code, literal, nameof(BombAltitude), BombTargetLoad(__originalMethod));
			return code;
		}

		/// <summary>
		/// Finds 200 minus blastRadius1, then the 250 test. A HasRockyFactory check inserted after
		/// the 250 branch jumps to that branch's target when no rocky factory exists. The three
		/// edits go from last to first, so indexes taken earlier stay valid.
		/// </summary>
		private static void AdaptBombGroundBand(List<CodeInstruction> code, MethodBase method) {
			FieldInfo blast = PatchHelpers.DeclaredField(method.DeclaringType, nameof(Bomb_Explosive.blastRadius1));
			int literal = Find(code, method, "ground direct-hit or impact band", 0, 7, i =>
				PatchHelpers.IsFloat(code[i], 200f) && code[i + 1].opcode == OpCodes.Ldarg_0 &&
				code[i + 2].LoadsField(blast) && code[i + 3].opcode == OpCodes.Sub &&
				IsBranch(code[i + 4], OpCodes.Ble_Un, OpCodes.Ble_Un_S) && PatchHelpers.IsFloat(code[i + 6], 250f) &&
				IsBranch(code[i + 7], OpCodes.Bge_Un, OpCodes.Bge_Un_S));
			List<CodeInstruction> rocky = new List<CodeInstruction>(BombTargetLoad(method));
			rocky.Add(Call(nameof(HasRockyFactory)));
			rocky.Add(new CodeInstruction(OpCodes.Brfalse, code[literal + 7].operand));
			code.InsertRange(literal + 8, rocky);
			AppendCall(code, literal + 6, nameof(BombAltitude), BombTargetLoad(method));
			AppendCall(code, literal, nameof(BombAltitude), BombTargetLoad(method));
		}

		/// <summary>
		/// Pushes the SkillSystem argument and this.nearPlanetAstroId, the last two arguments of
		/// BombAltitude and HasRockyFactory.
		/// </summary>
		private static CodeInstruction[] BombTargetLoad(MethodBase method) {
			return new CodeInstruction[] {
				new CodeInstruction(OpCodes.Ldarg_1),
				new CodeInstruction(OpCodes.Ldarg_0),
				new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(method.DeclaringType, nameof(Bomb_Explosive.nearPlanetAstroId))) };
		}

		private static bool IsBranch(CodeInstruction instruction, OpCode full, OpCode shortForm) {
			return instruction.opcode == full || instruction.opcode == shortForm;
		}

		/// <summary>
		/// The byte operand limits slots to 0 to 255, which covers every slot used here.
		/// </summary>
		private static CodeInstruction Local(int slot) {
			return new CodeInstruction(OpCodes.Ldloc_S, (byte)slot);
		}

		private static CodeInstruction Call(string name) {
			return new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(SurfaceContactPatches), name));
		}

		/// <summary>
		/// The literal stays in place as the helper's first argument, and the loads and call follow
		/// it.
		/// </summary>
		private static void AppendCall(List<CodeInstruction> code, int literal, string helper, CodeInstruction[] loads) {
			code.InsertRange(literal + 1, loads);
			code.Insert(literal + 1 + loads.Length, Call(helper));
		}

		/// <summary>
		/// The literal instruction is changed in place instead of being removed, so labels on it
		/// still lead to the new first load.
		/// </summary>
		private static void ReplaceLiteral(List<CodeInstruction> code, int literal, IList<CodeInstruction> loads) {
			code[literal].opcode = loads[0].opcode;
			code[literal].operand = loads[0].operand;
			for (int i = 1; i < loads.Count; i++) {
				code.Insert(literal + i, loads[i]);
			}
		}

		/// <summary>
		/// Throws when the slot is missing or holds another type, so a changed local layout stops
		/// the patch.
		/// </summary>
		private static void CheckLocal(MethodBase method, int index, Type expected) {
			IList<LocalVariableInfo> locals = method.GetMethodBody().LocalVariables;
			if (index >= locals.Count || locals[index].LocalType != expected) {
				throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + " has an unexpected local " + index + ".");
			}
		}

		/// <summary>
		/// The loop leaves before positions and after positions free at each end, so a matcher can
		/// read code[i - before] to code[i + after]. Exactly one match is accepted; none or several
		/// throw.
		/// </summary>
		private static int Find(List<CodeInstruction> code, MethodBase method, string site, int before, int after, Func<int, bool> match) {
			int found = -1;
			for (int i = before; i < code.Count - after; i++) {
				if (match(i)) {
					if (found >= 0) {
						throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + " has more than one native " + site + " anchor.");
					}
					found = i;
				}
			}
			if (found < 0) {
				throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + " is missing the native " + site + " anchor.");
			}
			return found;
		}

		/// <summary>
		/// Registers AdaptTrashSpawn on the method with the given signature.
		/// </summary>
		private static void Trash(Harmony harmony, Type type, string name, params Type[] arguments) {
			harmony.Patch(PatchHelpers.DeclaredMethod(type, name, arguments),
				null, null, PatchHelpers.Hook(typeof(SurfaceContactPatches), nameof(AdaptTrashSpawn)), null, null);
		}
	}
}
