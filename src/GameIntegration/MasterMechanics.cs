/*
 * Installs Harmony patches that switch off Dyson-sphere and interstellar-logistics features
 * wherever a moving group is involved, using MasterGalaxyAdapter's registration to decide.
 * Prefixes that return false skip the native method: the Dyson editor in any galaxy with a group,
 * Dyson facility builds on member-star planets, factory Dyson checks, and sail throws at a member
 * star. Remote pair matching is rewritten so that routes touching a member star count as banned,
 * and dispatch between such stations reports failure. The station-window postfix only explains the
 * restriction.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace TitanWorlds.GameIntegration
{
    // Native mechanics still assume one implicit primary. Until they have been
    // separately proven moving-star-safe, fail locally instead of moving pasted
    // buildings or hanging an unbounded dispatch retry among moving planets.
    internal static class MasterMechanics
    {
        /// <summary>
        /// Returns the number of patches applied: five prefixes, one transpiler, two dispatch
        /// prefixes and one postfix.
        /// </summary>
        internal static int Install(Harmony harmony)
        {
            Type owner = typeof(MasterMechanics);
            PatchHelpers.Prefix(harmony, typeof(UIGame), nameof(UIGame.OpenDysonEditor), owner, nameof(AllowDysonEditor));
            PatchHelpers.Prefix(harmony, typeof(BuildTool_Click), nameof(BuildTool_Click.CreatePrebuilds), owner, nameof(AllowClickBuild));
            PatchHelpers.Prefix(harmony, typeof(BuildTool_BlueprintPaste), nameof(BuildTool_BlueprintPaste.CreatePrebuilds), owner, nameof(AllowBlueprintBuild));
            PatchHelpers.Prefix(harmony, typeof(PlanetFactory), nameof(PlanetFactory.CheckDysonSphereConditionAfterConstruction), owner, nameof(AllowFactoryDyson));
            PatchHelpers.Prefix(harmony, typeof(PlayerMove_Sail), nameof(PlayerMove_Sail.ThrowSolarSailLogic_Sandbox), owner, nameof(AllowSailThrow));
            Type station = typeof(StationComponent);
            harmony.Patch(PatchHelpers.DeclaredMethod(station, nameof(StationComponent.RematchRemotePairs)), transpiler: PatchHelpers.Hook(owner, nameof(FilterRemotePairs)));
            PatchHelpers.Prefix(harmony, station, nameof(StationComponent.DispatchSupplyShip), owner, nameof(AllowRemoteDispatch));
            PatchHelpers.Prefix(harmony, station, nameof(StationComponent.DispatchDemandShip), owner, nameof(AllowRemoteDispatch));
            PatchHelpers.Postfix(harmony, typeof(UIStationWindow), "_OnOpen", owner, nameof(ExplainStationRestriction));
            return 9;
        }

        private static bool AllowDysonEditor(UIGame __instance)
        {
            // Any galaxy with a registered group blocks the editor, even when the player is near a
            // fixed star.
            if (!MasterGalaxyAdapter.TryGetMemberCount(__instance.gameData?.galaxy, out _)) return true;
            PatchHelpers.ShowGameTip("The Dyson editor is unavailable in experimental moving-star galaxies.", "实验移动恒星星系暂不可用戴森球编辑器。"); return false;
        }
        private static bool AllowClickBuild(BuildTool_Click __instance)
        {
            if (!MasterGalaxyAdapter.IsMovingHost(__instance.planet?.star)) return true;
            // A single Dyson facility among the previews skips CreatePrebuilds for the whole
            // batch.
            foreach (BuildPreview preview in __instance.buildPreviews) if (PatchHelpers.RequiresDysonFacility(preview)) return ExplainDysonBuildRestriction();
            return true;
        }
        private static bool AllowBlueprintBuild(BuildTool_BlueprintPaste __instance)
        {
            if (!MasterGalaxyAdapter.IsMovingHost(__instance.planet?.star)) return true;
            // Only the first bpCursor entries of bpPool are scanned.
            for (int i = 0; i < __instance.bpCursor; i++) if (PatchHelpers.RequiresDysonFacility(__instance.bpPool[i])) return ExplainDysonBuildRestriction();
            return true;
        }
        private static bool ExplainDysonBuildRestriction()
        {
            PatchHelpers.ShowGameTip("Dyson launchers and ray receivers are unavailable on planets orbiting moving stars.", "移动恒星所属行星暂不能建造电磁轨道弹射器、垂直发射井或射线接收站。");
            return false;
        }
        /// <summary>
        /// Returning false skips the native check for factories on planets of member stars.
        /// </summary>
        private static bool AllowFactoryDyson(PlanetFactory __instance) => !MasterGalaxyAdapter.IsMovingHost(__instance.planet?.star);
        private static bool AllowSailThrow(PlayerMove_Sail __instance)
        {
            if (!MasterGalaxyAdapter.IsMovingHost(GameMain.localStar)) return true;
            // The original is skipped for every call at a moving star; the tip appears only when
            // IsSandboxSailThrow is true.
            if (PatchHelpers.IsSandboxSailThrow(__instance)) PatchHelpers.ShowGameTip("Solar sails cannot be launched at a moving star.", "暂不能向移动恒星发射太阳帆。");
            return false;
        }

        /// <summary>
        /// Resolved by its exact signature, so the transpiler matches only the three-int overload.
        /// </summary>
        private static readonly MethodInfo RouteBan = AccessTools.DeclaredMethod(typeof(GalacticTransport), nameof(GalacticTransport.IsAstro2AstroBanExist), new[] { typeof(int), typeof(int), typeof(int) });

        /// <summary>
        /// Each call to the ban check becomes a static call to RouteBlocked. The transport instance
        /// and the three ints already on the stack become its arguments, so no other instruction
        /// changes.
        /// </summary>
        private static IEnumerable<CodeInstruction> FilterRemotePairs(IEnumerable<CodeInstruction> instructions)
        {
            var replaced = new List<CodeInstruction>(instructions);
            MethodInfo wrapper = PatchHelpers.DeclaredMethod(typeof(MasterMechanics), nameof(RouteBlocked));
            int changes = 0;
            foreach (CodeInstruction instruction in replaced)
            {
                if (instruction.Calls(RouteBan))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = wrapper;
                    changes++;
                }
            }
            // Any count other than four aborts patching instead of installing a partial guard.
            if (changes != 4) throw new InvalidOperationException("The remote dispatch guard expected four native route-ban checks, found " + changes + ".");
            return replaced;
        }

        /// <summary>
        /// A route touching a member star is reported as banned before the native check runs;
        /// otherwise the native answer is kept.
        /// </summary>
        private static bool RouteBlocked(GalacticTransport transport, int fromAstroId, int toAstroId, int itemId)
            => InvolvesMovingHost(transport.gameData?.galaxy, fromAstroId, toAstroId) || transport.IsAstro2AstroBanExist(fromAstroId, toAstroId, itemId);

        /// <summary>
        /// Skipping the original with __result false reports the dispatch as not sent whenever
        /// either station's planet belongs to a member star.
        /// </summary>
        private static bool AllowRemoteDispatch(StationComponent __instance, StationComponent other, ref bool __result)
        {
            if (other == null || !InvolvesMovingHost(GameMain.galaxy, __instance.planetId, other.planetId)) return true;
            __result = false; return false;
        }
        /// <summary>
        /// Returns false for galaxies without a group, so those keep native routing.
        /// </summary>
        private static bool InvolvesMovingHost(GalaxyData galaxy, int fromAstroId, int toAstroId) => MasterGalaxyAdapter.TryGetMemberCount(galaxy, out int count) && MasterRuntimePolicy.HasMovingEndpoint(count, fromAstroId, toAstroId);
        private static void ExplainStationRestriction() { if (MasterGalaxyAdapter.IsMovingHost(GameMain.localPlanet?.star)) PatchHelpers.ShowGameTip("Logistics vessels do not dispatch to or from moving stars. Local drones remain available.", "物流运输船暂不往返移动恒星。星球内物流无人机仍可工作。"); }
    }
}
