/*
 * Hooks the star map UI and camera so each map gets a search drawer that opens, closes and keeps
 * input from reaching the map. It also rewrites game IL so debris and bomb surface checks follow
 * each rocky planet's radius instead of a fixed one. StarmapFinderPatches keeps one drawer per
 * UIStarmap: it is created on open, driven each frame by the update postfix, and disposed when the
 * map is freed or destroyed; the hover and camera hooks ask it whether the pointer is over the
 * drawer. SurfaceContactPatches finds exact instruction patterns around native constants, checks
 * local slot types, and splices in calls to its own helpers. A missing, repeated or differently
 * typed anchor throws during patching.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TitanWorlds.GameIntegration
{
    internal static class StarmapFinderPatches
    {
        /// <summary>
        /// One drawer per map instance. Entries are added only by OpenMap and removed only by
        /// ReleaseMap or DisposeAll, so a missing entry means the map has no drawer.
        /// </summary>
        private static readonly Dictionary<UIStarmap, StarmapFinderDrawer> Drawers =
            new Dictionary<UIStarmap, StarmapFinderDrawer>();
        /// <summary>
        /// Bound once to the map's UpdateCursorView method, so AllowMapHover can invoke it each
        /// frame without a reflective call.
        /// </summary>
        private static readonly Action<UIStarmap> UpdateCursorView = (Action<UIStarmap>)
            PatchHelpers.DeclaredMethod(typeof(UIStarmap), "UpdateCursorView").CreateDelegate(typeof(Action<UIStarmap>));

        /// <summary>
        /// Returns 9, the number of game methods patched here: eight map methods plus
        /// CameraControl. The camera hook pairs a prefix with a finalizer, so the saved mouse axis
        /// is restored even when CameraControl throws.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Type map = typeof(UIStarmap), patches = typeof(StarmapFinderPatches);
            PatchHelpers.Postfix(harmony, map, "_OnOpen", patches, "OpenMap");
            PatchHelpers.Postfix(harmony, map, "_OnUpdate", patches, "UpdateMap");
            PatchHelpers.Prefix(harmony, map, "_OnClose", patches, "CloseDrawer");
            PatchHelpers.Prefix(harmony, map, "FadeOut", patches, "ReleaseFocus");
            PatchHelpers.Prefix(harmony, map, "ChangingToMilkyWay", patches, "ReleaseFocus");
            PatchHelpers.Prefix(harmony, map, "_OnFree", patches, "ReleaseMap");
            PatchHelpers.Prefix(harmony, map, "_OnDestroy", patches, "ReleaseMap");
            PatchHelpers.Prefix(harmony, map, "MouseHoverCheck", patches, "AllowMapHover");
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(StarmapCamera), "CameraControl"),
                prefix: PatchHelpers.Hook(patches, "BeforeCameraControl"), finalizer: PatchHelpers.Hook(patches, "AfterCameraControl"));
            return 9;
        }

        /// <summary>
        /// Creates the drawer on the first open only. Later opens of the same map reuse it, because
        /// closing never removes the entry.
        /// </summary>
        private static void OpenMap(UIStarmap __instance)
        {
            if (!Drawers.ContainsKey(__instance))
            {
                Drawers.Add(__instance, new StarmapFinderDrawer(__instance, StarmapBadgePatches.SkinFor(__instance)));
            }
        }

        /// <summary>
        /// Runs after each map update. Ctrl+F opens and focuses the drawer unless the game reports
        /// text input. Escape works in two stages: while the search box is focused, a press only
        /// drops focus; a later escape the game still reports closes the drawer. Both paths consume
        /// escape, so the map doesn't react to it as well.
        /// </summary>
        private static void UpdateMap(UIStarmap __instance)
        {
            StarmapFinderDrawer drawer;
            if (!__instance.isFullOpened || !__instance.starmapScreenUI.activeInHierarchy || !Drawers.TryGetValue(__instance, out drawer))
            {
                return;
            }
            if (Input.GetKeyDown(KeyCode.F) && !VFInput.inputing && (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)))
            {
                drawer.OpenAndFocus();
            }
            if (!drawer.IsOpen)
            {
                return;
            }
            EventSystem events = EventSystem.current;
            // Either the field's own focus flag or the event system's selection counts as the
            // search box being active.
            if (Input.GetKeyDown(KeyCode.Escape) && (drawer.Search.isFocused || events != null && events.currentSelectedGameObject == drawer.Search.gameObject))
            {
                ReleaseFocus(__instance);
                VFInput.UseEscape();
            }
            else if (VFInput.escape)
            {
                drawer.Close();
                VFInput.UseEscape();
            }
            else
            {
                drawer.Tick();
            }
        }

        /// <summary>
        /// Prefix for FadeOut and ChangingToMilkyWay. It clears the UI selection even when no
        /// drawer is open, so typed keys go back to the game.
        /// </summary>
        private static void ReleaseFocus(UIStarmap __instance)
        {
            StarmapFinderDrawer drawer;
            if (Drawers.TryGetValue(__instance, out drawer) && drawer.IsOpen)
            {
                drawer.Search.DeactivateInputField(true);
            }
            EventSystem.current?.SetSelectedGameObject(null);
        }

        /// <summary>
        /// Prefix for _OnClose. With no drawer it still clears the UI selection, so no field stays
        /// focused after the map closes.
        /// </summary>
        private static void CloseDrawer(UIStarmap __instance)
        {
            StarmapFinderDrawer drawer;
            if (Drawers.TryGetValue(__instance, out drawer))
            {
                drawer.Close();
            }
            else
            {
                EventSystem.current?.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// True only when this map has a drawer and the current mouse position lies inside it. Used
        /// by both the hover hook and the camera hook.
        /// </summary>
        internal static bool OverFinder(UIStarmap map)
        {
            StarmapFinderDrawer drawer;
            return Drawers.TryGetValue(map, out drawer) && drawer.ContainsPointer(Input.mousePosition);
        }

        /// <summary>
        /// Prefix for MouseHoverCheck; returning false skips the game's hover test while the
        /// pointer is over the drawer. The hover fields are cleared and the cursor refreshed first,
        /// otherwise the last star or planet under the drawer would stay highlighted.
        /// </summary>
        private static bool AllowMapHover(UIStarmap __instance)
        {
            if (!OverFinder(__instance))
            {
                return true;
            }
            __instance.mouseHoverStar = null;
            __instance.mouseHoverPlanet = null;
            __instance.mouseHoverHive = null;
            __instance.mouseHoverEnemyId = 0;
            UpdateCursorView(__instance);
            return false;
        }

        /// <summary>
        /// While a rotate or roll button is held over the drawer, the mouse delta is saved in
        /// __state and zeroed, so CameraControl sees no movement. Otherwise __state stays null.
        /// </summary>
        private static void BeforeCameraControl(StarmapCamera __instance, out Vector2? __state)
        {
            __state = null;
            if ((VFInput._cameraRTSRotateButton.pressing || VFInput._cameraRTSRollButton.pressing) && OverFinder(__instance.uiStarmap))
            {
                __state = VFInput.mouseMoveAxis;
                VFInput.SetMouseMoveAxisDirect(Vector2.zero);
            }
        }

        /// <summary>
        /// Puts the saved delta back after CameraControl, so later readers of the mouse axis this
        /// frame see the real value. A null state means nothing was changed.
        /// </summary>
        private static void AfterCameraControl(Vector2? __state)
        {
            if (__state.HasValue)
            {
                VFInput.SetMouseMoveAxisDirect(__state.Value);
            }
        }

        /// <summary>
        /// Removes the entry before disposing, so later hooks on this map no longer find a drawer.
        /// </summary>
        private static void ReleaseMap(UIStarmap __instance)
        {
            StarmapFinderDrawer drawer;
            if (Drawers.TryGetValue(__instance, out drawer))
            {
                Drawers.Remove(__instance);
                drawer.Dispose();
            }
        }

        /// <summary>
        /// Disposes every drawer, then clears the table in one step; removing entries inside the
        /// foreach would break the enumeration.
        /// </summary>
        internal static void DisposeAll()
        {
            foreach (StarmapFinderDrawer drawer in Drawers.Values)
            {
                drawer.Dispose();
            }
            Drawers.Clear();
        }
    }

    internal static class SurfaceContactPatches
    {
        /// <summary>
        /// The planet radius the native constants assume. Each helper keeps a constant's offset
        /// from this value.
        /// </summary>
        private const double NativeRockRadius = 200d;

        /// <summary>
        /// Returns 10, the count of game methods patched: four trash methods, the bomb preview,
        /// three bomb tick methods, the explosive's factory impact and the capsule's factory guard.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Patch(harmony, typeof(TrashSystem), "Gravity", "AdaptFlight", typeof(TrashData).MakeByRefType(), typeof(AstroData[]), typeof(double), typeof(int), typeof(double), typeof(int), typeof(PlanetRawData));
            Patch(harmony, typeof(TrashSystem), "AddTrashOnPlanet", "AdaptTrashSpawn", typeof(int), typeof(int), typeof(int), typeof(int), typeof(PlanetData));
            Patch(harmony, typeof(TrashSystem), "AddTrashFromGroundEnemy", "AdaptTrashSpawn", typeof(int), typeof(int), typeof(int), typeof(int), typeof(PlanetFactory));
            Patch(harmony, typeof(TrashSystem), "AddTrash", "AdaptTrashSpawn", typeof(int), typeof(int), typeof(int), typeof(int), typeof(int));
            Patch(harmony, typeof(PlayerAction_Combat), "CalculateBombCurvePoints", "AdaptFlight", typeof(VectorLF3).MakeByRefType(), typeof(VectorLF3).MakeByRefType(), typeof(long));
            foreach (Type bombType in new[] { typeof(Bomb_Explosive), typeof(Bomb_EMCapsule), typeof(Bomb_Liquid) })
            {
                Patch(harmony, bombType, "TickSkillLogic", "AdaptFlight", typeof(SkillSystem), typeof(long));
            }
            Patch(harmony, typeof(Bomb_Explosive), "BombFactoryObjects", "AdaptGroundImpact", typeof(SkillSystem), typeof(float), typeof(SkillTarget).MakeByRefType(), typeof(Vector3).MakeByRefType());
            harmony.Patch(PatchHelpers.DeclaredMethod(typeof(Bomb_EMCapsule), "BombFactoryObjects", typeof(SkillSystem), typeof(float), typeof(Vector3).MakeByRefType()),
                prefix: PatchHelpers.Hook(typeof(SurfaceContactPatches), "GuardCapsuleFactory"));
            TitanWorlds.Plugin.TitanWorldsPlugin.SafeLogInfo("TW_SURFACE_CONTACT_PATCHES trashSpawn=3 trashFlight=1 bombFlight=3 preview=1 explosiveImpact=1 capsuleFactoryGuard=1");
            return 10;
        }

        /// <summary>
        /// Keeps the native height above the surface but measures it from the planet's radius.
        /// Example: native 210 on a rocky planet of radius 500 gives 500 + (210 - 200) = 510. Gas
        /// planets, null planets, and radii that are zero, negative, infinite or NaN return the
        /// native value.
        /// </summary>
        internal static double SurfaceThreshold(double nativeThreshold, double radius, PlanetData planet)
        {
            return IsRocky(planet) && radius > 0d && !double.IsInfinity(radius)
                ? radius + (nativeThreshold - NativeRockRadius)
                : nativeThreshold;
        }

        /// <summary>
        /// Replaces the native shell &lt;= 600 test. With a known planet, only its type decides.
        /// Without one, the native comparison is used, so behaviour doesn't change when no planet
        /// is found.
        /// </summary>
        internal static bool AllowsTerrainContact(double shell, PlanetData planet)
        {
            return planet != null ? IsRocky(planet) : shell <= 600d;
        }

        /// <summary>
        /// Lowers the floor only for rocky planets with radius between 30 and 200. Example: native
        /// 170 at radius 100 becomes 70. All other planets keep the native floor.
        /// </summary>
        internal static double DropFloor(double nativeFloor, PlanetData planet)
        {
            return IsRocky(planet) && planet.realRadius > 30f && planet.realRadius < NativeRockRadius ? SurfaceThreshold(nativeFloor, planet.realRadius, planet) : nativeFloor;
        }

        private static bool IsRocky(PlanetData planet) { return planet != null && planet.type != EPlanetType.Gas; }

        /// <summary>
        /// When no planet is found, it passes 200 and a null planet, and SurfaceThreshold then
        /// returns nativeRadius unchanged.
        /// </summary>
        internal static float BombAltitude(float nativeRadius, SkillSystem skills, int astroId)
        {
            PlanetData planet = Planet(skills?.sector?.galaxy, astroId);
            return (float)SurfaceThreshold(nativeRadius, planet?.realRadius ?? NativeRockRadius, planet);
        }

        /// <summary>
        /// Returns null when the galaxy or its stars are missing or the id isn't positive.
        /// </summary>
        private static PlanetData Planet(GalaxyData galaxy, int astroId)
        {
            return galaxy?.stars != null && astroId > 0 ? galaxy.PlanetById(astroId) : null;
        }

        /// <summary>
        /// The uint casts reject negative ids and ids past the end in one comparison. The factory's
        /// planet must also be rocky, and its id must equal the slot index.
        /// </summary>
        internal static bool HasRockyFactory(SkillSystem skills, int astroId)
        {
            PlanetFactory[] factories = skills?.astroFactories;
            if (factories == null || (uint)astroId >= (uint)factories.Length)
            {
                return false;
            }
            PlanetData planet = factories[astroId]?.planet;
            return IsRocky(planet) && planet.id == astroId;
        }

        /// <summary>
        /// Returning false skips the capsule's factory effect unless its near planet has a rocky
        /// factory.
        /// </summary>
        private static bool GuardCapsuleFactory(ref Bomb_EMCapsule __instance, SkillSystem skillSystem)
        {
            return HasRockyFactory(skillSystem, __instance.nearPlanetAstroId);
        }

        /// <summary>
        /// Replaces the 170 drop constant before its bge.un with DropFloor(170, planet). Each spawn
        /// method supplies the planet differently: argument 5 directly, the planet property of
        /// argument 5, or local 1 after checking that it holds a PlanetData.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdaptTrashSpawn(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            MethodInfo magnitude = PatchHelpers.DeclaredGetter(typeof(VectorLF3), "magnitude");
            int altitude = Find(code, __originalMethod, "drop projection guard", 1, 1, i => code[i - 1].Calls(magnitude) && PatchHelpers.IsDouble(code[i], 170d) && IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S));
            CodeInstruction[] load;
            switch (__originalMethod.Name)
            {
                case "AddTrashOnPlanet": load = new[] { new CodeInstruction(OpCodes.Ldarg_S, (byte)5) }; break;
                case "AddTrashFromGroundEnemy": load = new[] { new CodeInstruction(OpCodes.Ldarg_S, (byte)5), new CodeInstruction(OpCodes.Callvirt, PatchHelpers.DeclaredGetter(typeof(PlanetFactory), "planet")) }; break;
                default: CheckLocal(__originalMethod, 1, typeof(PlanetData)); load = new[] { new CodeInstruction(OpCodes.Ldloc_1) }; break;
            }
            AppendCall(code, altitude, "DropFloor", load);
            return code;
        }

        /// <summary>
        /// Local slots are chosen by declaring type: trash gravity 6, preview 17, explosive 109,
        /// other bombs 94. The radius slot is one later; distance is three later, or six for the
        /// preview. Example: trash gravity uses 6, 7 and 9.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdaptFlight(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            bool drops = __originalMethod.DeclaringType == typeof(TrashSystem);
            bool preview = __originalMethod.DeclaringType == typeof(PlayerAction_Combat);
            bool explosive = __originalMethod.DeclaringType == typeof(Bomb_Explosive);
            int astro = drops ? 6 : preview ? 17 : explosive ? 109 : 94;
            int radius = astro + 1;
            int distance = astro + (preview ? 6 : 3);
            CheckLocal(__originalMethod, astro, typeof(int));
            CheckLocal(__originalMethod, radius, typeof(double));
            CheckLocal(__originalMethod, distance, typeof(double));
            if (preview) { CheckLocal(__originalMethod, 19, typeof(PlanetData)); }
            else if (!drops) { CheckLocal(__originalMethod, 3, typeof(GalaxyData)); }

            // The match is the first 800 of a pattern that loads 800 again three instructions
            // later; both copies are rewritten below.
            int near = Find(code, __originalMethod, "near-planet distance", 1, 4, i => PatchHelpers.LoadsLocal(code[i - 1], distance) && PatchHelpers.IsDouble(code[i], 800d) && IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S) && PatchHelpers.IsDouble(code[i + 2], 10d) && PatchHelpers.IsDouble(code[i + 3], 800d) && PatchHelpers.LoadsLocal(code[i + 4], distance));
            int terrain = Find(code, __originalMethod, "terrain sampling distance", 1, 1, i => PatchHelpers.LoadsLocal(code[i - 1], distance) && PatchHelpers.IsDouble(code[i], 210d) && IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S));
            if (!preview)
            {
                // The 600 shell test branches opposite ways: trash uses ble.un (jump when at most
                // 600), so brtrue replaces it; bombs use bgt.un (jump when above), so brfalse
                // replaces it. With no planet, AllowsTerrainContact returns shell <= 600, keeping
                // the native jump in both cases.
                int solid = Find(code, __originalMethod, "solid surface outcome", 1, 1, i => PatchHelpers.LoadsLocal(code[i - 1]) && PatchHelpers.IsDouble(code[i], 600d) && (drops ? IsBranch(code[i + 1], OpCodes.Ble_Un, OpCodes.Ble_Un_S) : IsBranch(code[i + 1], OpCodes.Bgt_Un, OpCodes.Bgt_Un_S)));
                List<CodeInstruction> support = new List<CodeInstruction>(ContactPlanetLoads(drops, preview, astro)) { Call("AllowsTerrainContact") };
                ReplaceLiteral(code, solid, support);
                // ReplaceLiteral adds Count - 1 instructions, so the original branch now sits at
                // solid + support.Count.
                code[solid + support.Count].opcode = drops ? OpCodes.Brtrue : OpCodes.Brfalse;
            }
            if (drops)
            {
                // The branches are widened to long form because the inserted code could push
                // targets beyond short-branch range. A null PlanetRawData in argument slot 7 then
                // skips terrain sampling by jumping where the distance test would.
                if (!IsBranch(code[terrain - 2], OpCodes.Bne_Un, OpCodes.Bne_Un_S))
                {
                    throw new InvalidOperationException("TrashSystem.Gravity is missing the local planet terrain check.");
                }
                code[terrain - 2].opcode = OpCodes.Bne_Un;
                code[terrain + 1].opcode = OpCodes.Bge_Un;
                code.InsertRange(terrain + 2, new[] { new CodeInstruction(OpCodes.Ldarg_S, (byte)7), new CodeInstruction(OpCodes.Brfalse, code[terrain + 1].operand) });
            }
            AppendCall(code, terrain, "SurfaceThreshold", ThresholdLoads(radius, ContactPlanetLoads(drops, preview, astro)));
            // Near + 3 is edited before near, so the insertion at the later index doesn't shift
            // the earlier one.
            AppendCall(code, near + 3, "SurfaceThreshold", ThresholdLoads(radius, ContactPlanetLoads(drops, preview, astro)));
            AppendCall(code, near, "SurfaceThreshold", ThresholdLoads(radius, ContactPlanetLoads(drops, preview, astro)));
            if (!drops && !preview)
            {
                AdaptBombGroundBand(code, __originalMethod);
            }
            return code;
        }

        /// <summary>
        /// After the shared ground band is adjusted, the 225 vegetation blast height becomes
        /// BombAltitude(225, ...); for example, 325 on a rocky planet of radius 300.
        /// </summary>
        private static IEnumerable<CodeInstruction> AdaptGroundImpact(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            AdaptBombGroundBand(code, __originalMethod);
            int blast = Find(code, __originalMethod, "vegetation blast height", 1, 4, i => code[i - 1].opcode == OpCodes.Ldarg_2 && PatchHelpers.IsFloat(code[i], 225f) && IsBranch(code[i + 1], OpCodes.Bge_Un, OpCodes.Bge_Un_S) && code[i + 4].opcode == OpCodes.Ldelema && Equals(code[i + 4].operand, typeof(VegeData)));
            AppendCall(code, blast, "BombAltitude", BombTargetLoad(__originalMethod));
            return code;
        }

        /// <summary>
        /// Matches the native band, from 200 minus blastRadius1 up to 250, and makes both bounds
        /// follow the planet; on radius 300 they become 300 minus blastRadius1 and 350. A
        /// HasRockyFactory check goes after the upper branch and jumps to the same exit, so the
        /// band applies only over a rocky factory. Edits run from the highest index down.
        /// </summary>
        private static void AdaptBombGroundBand(List<CodeInstruction> code, MethodBase method)
        {
            FieldInfo blast = PatchHelpers.DeclaredField(method.DeclaringType, "blastRadius1");
            int band = Find(code, method, "ground direct-hit or impact band", 0, 7, i => PatchHelpers.IsFloat(code[i], (float)NativeRockRadius) && code[i + 1].opcode == OpCodes.Ldarg_0 && code[i + 2].LoadsField(blast) && code[i + 3].opcode == OpCodes.Sub && IsBranch(code[i + 4], OpCodes.Ble_Un, OpCodes.Ble_Un_S) && PatchHelpers.IsFloat(code[i + 6], 250f) && IsBranch(code[i + 7], OpCodes.Bge_Un, OpCodes.Bge_Un_S));
            List<CodeInstruction> rock = new List<CodeInstruction>(BombTargetLoad(method)) { Call("HasRockyFactory"), new CodeInstruction(OpCodes.Brfalse, code[band + 7].operand) };
            code.InsertRange(band + 8, rock);
            AppendCall(code, band + 6, "BombAltitude", BombTargetLoad(method));
            AppendCall(code, band, "BombAltitude", BombTargetLoad(method));
        }

        /// <summary>
        /// Pushes the SkillSystem argument and the bomb's nearPlanetAstroId, the last two arguments
        /// of BombAltitude and HasRockyFactory.
        /// </summary>
        private static CodeInstruction[] BombTargetLoad(MethodBase method)
        {
            return new[] { new CodeInstruction(OpCodes.Ldarg_1), new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(method.DeclaringType, "nearPlanetAstroId")) };
        }

        private static bool IsBranch(CodeInstruction instruction, OpCode full, OpCode shortForm)
        {
            return instruction.opcode == full || instruction.opcode == shortForm;
        }

        private static CodeInstruction Local(int slot) { return new CodeInstruction(OpCodes.Ldloc_S, (byte)slot); }
        private static CodeInstruction Call(string name) { return new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(SurfaceContactPatches), name)); }

        /// <summary>
        /// Inserts the extra arguments and the call right after the literal. The literal becomes
        /// the helper's first argument, and the helper's result takes its place on the stack before
        /// the following branch.
        /// </summary>
        private static void AppendCall(List<CodeInstruction> code, int literal, string helper, CodeInstruction[] loads)
        {
            code.InsertRange(literal + 1, loads);
            code.Insert(literal + 1 + loads.Length, Call(helper));
        }

        /// <summary>
        /// Turns the literal instruction into the first load instead of replacing the object, so
        /// labels or blocks attached to it still apply. The remaining loads follow it.
        /// </summary>
        private static void ReplaceLiteral(List<CodeInstruction> code, int literal, IList<CodeInstruction> loads)
        {
            code[literal].opcode = loads[0].opcode;
            code[literal].operand = loads[0].operand;
            for (int index = 1; index < loads.Count; index++)
            {
                code.Insert(literal + index, loads[index]);
            }
        }

        /// <summary>
        /// Throws when the slot doesn't exist or holds another type, which stops the patch before
        /// any edited IL reads the wrong local.
        /// </summary>
        private static void CheckLocal(MethodBase method, int index, Type expected)
        {
            IList<LocalVariableInfo> locals = method.GetMethodBody().LocalVariables;
            if (index >= locals.Count || locals[index].LocalType != expected)
            {
                throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + " has an unexpected local " + index + ".");
            }
        }

        /// <summary>
        /// Scans only indices with at least before instructions ahead and after instructions
        /// behind, so match can read those neighbours. Exactly one match is required; none or
        /// several throws.
        /// </summary>
        private static int Find(List<CodeInstruction> code, MethodBase method, string site, int before, int after, Func<int, bool> match)
        {
            int found = -1;
            for (int index = before; index < code.Count - after; index++)
            {
                if (match(index))
                {
                    if (found >= 0)
                    {
                        throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + " has more than one native " + site + " anchor.");
                    }
                    found = index;
                }
            }
            if (found < 0)
            {
                throw new InvalidOperationException(method.DeclaringType.Name + "." + method.Name + " is missing the native " + site + " anchor.");
            }
            return found;
        }

        private static void Patch(Harmony harmony, Type type, string name, string transform, params Type[] args)
        {
            harmony.Patch(PatchHelpers.DeclaredMethod(type, name, args), transpiler: PatchHelpers.Hook(typeof(SurfaceContactPatches), transform));
        }

        /// <summary>
        /// Builds the IL that pushes the PlanetData for contact checks: local 19 for the preview,
        /// or Planet(galaxy, astro) using TrashSystem.galaxy for trash and local 3 for bombs.
        /// </summary>
        private static CodeInstruction[] ContactPlanetLoads(bool drops, bool preview, int astro)
        {
            if (preview)
            {
                return new[] { Local(19) };
            }
            if (drops)
            {
                return new[] { new CodeInstruction(OpCodes.Ldarg_0), new CodeInstruction(OpCodes.Ldfld, PatchHelpers.DeclaredField(typeof(TrashSystem), "galaxy")), Local(astro), Call("Planet") };
            }
            return new[] { new CodeInstruction(OpCodes.Ldloc_3), Local(astro), Call("Planet") };
        }

        /// <summary>
        /// Arguments follow the literal in SurfaceThreshold order: the radius local first, then the
        /// planet.
        /// </summary>
        private static CodeInstruction[] ThresholdLoads(int radius, CodeInstruction[] planet)
        {
            List<CodeInstruction> loads = new List<CodeInstruction> { Local(radius) };
            loads.AddRange(planet);
            return loads.ToArray();
        }
    }
}
