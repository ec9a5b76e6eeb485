/*
 * Hooks the game's new-game galaxy selection screen so a GalaxySetupPanel can preview generated
 * galaxies and pass the previewed descriptor on to the goal selection screen. Open attaches a
 * Setup to each UIGalaxySelect in Panels. The panel calls back into Preview, which generates a
 * throwaway galaxy under a "Preview" generation context, and into Start, which accepts only the
 * exact frozen settings that were last previewed. Selections ties each GameDesc to the settings
 * chosen for it so that generation code can find them by descriptor. GoalHandoffs swaps the goal
 * screen's descriptor for the previewed one and restores it on close. GameMainTeardownPatch makes
 * game shutdown skip a missing player or uninitialized history and publishes a null world when the
 * current game data is destroyed.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using TitanWorlds.Preview;
using TitanWorlds.UI;

namespace TitanWorlds.GameIntegration
{
    internal static class GalaxySetupHooks
    {
        /// <summary>
        /// Keyed by descriptor reference, and entries do not keep a descriptor alive.
        /// </summary>
        private static readonly ConditionalWeakTable<GameDesc, Selection> Selections = new ConditionalWeakTable<GameDesc, Selection>();
        /// <summary>
        /// Holds its screens strongly, so entries go away only through Close or DisposeAll.
        /// </summary>
        private static readonly Dictionary<UIGalaxySelect, Setup> Panels = new Dictionary<UIGalaxySelect, Setup>();
        private static readonly ConditionalWeakTable<UIGoalSetting, GoalDescriptorHandoff<GameDesc>> GoalHandoffs =
            new ConditionalWeakTable<UIGoalSetting, GoalDescriptorHandoff<GameDesc>>();
        /// <summary>
        /// The selection screen's private descriptor, read by reflection in ReadDescriptor.
        /// </summary>
        private static readonly FieldInfo NativeDescriptor = typeof(UIGalaxySelect).GetField("gameDesc", BindingFlags.NonPublic | BindingFlags.Instance);

        private sealed class Setup
        {
            internal GalaxySetupPanel Panel;
            /// <summary>
            /// Set together by a successful Preview and cleared together by ForgetPreview; Start
            /// requires both.
            /// </summary>
            internal FrozenNewGameSettings Previewed;
            internal GameDesc PreviewDescriptor;
            /// <summary>
            /// True only while Start runs ApplySetting, so AllowNativeStart lets that native start
            /// through.
            /// </summary>
            internal bool Starting;
            internal void ForgetPreview() { Previewed = null; PreviewDescriptor = null; }
        }

        internal sealed class Selection
        {
            internal readonly FrozenNewGameSettings Settings;
            internal readonly PreviewWork Work;
            /// <summary>
            /// Filled by generation code during Preview; if it is still null afterwards, Preview
            /// fails.
            /// </summary>
            internal GalaxySnapshot Preview;
            internal Selection(FrozenNewGameSettings settings, PreviewWork work = null)
            { Settings = settings; Work = work; }
        }

        internal static bool TryGetSelection(GameDesc descriptor, out Selection selection)
        { return Selections.TryGetValue(descriptor, out selection); }

        /// <summary>
        /// Returns a selection only for the "Preview" generation context, so other generation runs
        /// ignore a preview registration.
        /// </summary>
        internal static Selection PanelPreviewFor(GameDesc descriptor, string context)
        {
            Selection selection;
            return descriptor != null && context == "Preview"
                && Selections.TryGetValue(descriptor, out selection) ? selection : null;
        }

        internal static void Open(UIGalaxySelect __instance)
        {
            // Dropping any existing setup first keeps Panels.Add from throwing on a duplicate key
            // when the screen opens twice.
            Close(__instance);
            try
            {
                Setup setup = new Setup();
                // The callbacks capture this setup, and it is registered only after the panel is
                // built, so a constructor failure leaves nothing in Panels.
                setup.Panel = new GalaxySetupPanel(
                    __instance,
                    () => InitialSettings(ReadDescriptor(__instance)),
                    (settings, work) => Preview(__instance, setup, settings, work),
                    settings => Start(__instance, setup, settings));
                Panels.Add(__instance, setup);
            }
            catch (Exception exception) { TitanWorldsPlugin.SafeLogWarning("TW_SETUP_OPEN_FAILED " + exception); }
        }

        internal static bool Update(UIGalaxySelect __instance)
        {
            Setup setup;
            if (!Panels.TryGetValue(__instance, out setup)) return true;
            // Returns true, letting the native update run, when no panel is attached; otherwise it
            // returns the negation of Tick. A Tick failure closes the setup and returns false.
            try { return !setup.Panel.Tick(); }
            catch (Exception exception)
            { Close(__instance); TitanWorldsPlugin.SafeLogWarning("TW_SETUP_UPDATE_FAILED " + exception); return false; }
        }

        internal static bool AllowNativeStart(UIGalaxySelect __instance)
        {
            Setup setup;
            // The native start runs when no panel is attached, during Start's own ApplySetting, or
            // when both the panel and the goal screen are closed.
            return !Panels.TryGetValue(__instance, out setup)
                || setup.Starting
                || (!setup.Panel.IsOpen && !__instance.GoalSetting.active);
        }

        internal static bool AllowStarmapUpdate(UIGalaxySelect __instance)
        {
            Setup setup;
            return !Panels.TryGetValue(__instance, out setup) || !setup.Panel.IsOpen;
        }

        internal static void DarkFogChanged(UIGalaxySelect __instance)
        {
            Setup setup;
            if (!Panels.TryGetValue(__instance, out setup)) return;
            // A changed combat setup makes the stored preview descriptor stale, so the preview is
            // forgotten and a new one is required before starting.
            setup.ForgetPreview();
            setup.Panel.RefreshAfterDarkFogChange();
        }

        internal static void CombatParametersChanged(UICombatSettingsDF __instance)
        {
            foreach (KeyValuePair<UIGalaxySelect, Setup> panel in Panels)
            {
                UIGalaxySelect select = panel.Key;
                GameDesc descriptor = panel.Value.PreviewDescriptor;
                // Acts only on the screen that owns this combat panel and has a preview whose
                // combat setup no longer matches the live descriptor.
                if (select.uiCombat == __instance && descriptor != null && !NewGameDescriptor.SameCombatSetup(descriptor, ReadDescriptor(select)))
                { DarkFogChanged(select); break; }
            }
        }

        internal static void Close(UIGalaxySelect __instance)
        {
            Setup setup;
            if (!Panels.TryGetValue(__instance, out setup)) return;
            // Removed before disposal so that a failed Dispose still leaves no entry behind.
            Panels.Remove(__instance);
            // The inner finally disposes the panel even when restoring the goal screen throws; the
            // outer catch logs either failure.
            try { try { CloseGoal(__instance.GoalSetting); } finally { setup.Panel.Dispose(); } }
            catch (Exception exception) { TitanWorldsPlugin.SafeLogWarning("TW_SETUP_CLOSE_FAILED " + exception); }
        }

        internal static void DisposeAll()
        {
            // Iterates over a copy because Close removes entries from Panels.
            foreach (UIGalaxySelect owner in new List<UIGalaxySelect>(Panels.Keys))
                Close(owner);
            Selections.Clear();
        }

        /// <summary>
        /// Puts the goal screen's own descriptor back. A handoff that was never dispatched also
        /// drops its Selection, while a dispatched one keeps it for the game being started.
        /// </summary>
        internal static void CloseGoal(UIGoalSetting __instance)
        {
            GoalDescriptorHandoff<GameDesc> handoff;
            if (__instance == null || !GoalHandoffs.TryGetValue(__instance, out handoff)) { return; }
            GoalHandoffs.Remove(__instance);
            __instance.gameDesc = handoff.Restore(__instance.gameDesc);
            if (!handoff.Dispatched) Selections.Remove(handoff.Descriptor);
        }

        internal static bool BeginGoalDispatch(UIGoalSetting __instance, out GoalDescriptorHandoff<GameDesc> __state)
        {
            __state = null;
            GoalDescriptorHandoff<GameDesc> handoff;
            if (!GoalHandoffs.TryGetValue(__instance, out handoff)) { return true; }
            // With a handoff present, dispatch is blocked unless both screens are active and the
            // handoff accepts the current descriptor; the accepted handoff travels to
            // EndGoalDispatch through the state value.
            if (!__instance.active || !__instance.galaxySelect.active || !handoff.TryDispatch(__instance.gameDesc)) { return false; }
            __state = handoff;
            return true;
        }

        internal static void EndGoalDispatch(Exception __exception, GoalDescriptorHandoff<GameDesc> __state)
        {
            // Only a dispatch that threw is reported back to the handoff.
            if (__exception != null) { __state?.DispatchFailed(); }
        }

        internal static void DiscardFailedSelection(GameDesc descriptor)
        {
            if (descriptor != null)
                Selections.Remove(descriptor);
        }

        private static GameDesc ReadDescriptor(UIGalaxySelect owner) { return (GameDesc)NativeDescriptor.GetValue(owner); }
        private static NewGameSettings InitialSettings(GameDesc desc)
        {
            // Starts from natural generation and copies only the seed and star count from the
            // screen's descriptor.
            NewGameSettings settings = NewGameSettings.CreateNaturalGeneration();
            settings.Seed = desc.galaxySeed;
            settings.StarCount = desc.starCount;
            return settings;
        }

        private static GalaxySnapshot Preview(UIGalaxySelect owner, Setup setup,
            FrozenNewGameSettings settings, PreviewWork work)
        {
            // Cleared first, so a failed preview never leaves an older preview that Start could
            // accept.
            setup.ForgetPreview();
            GameDesc actual = NewGameDescriptor.Freeze(ReadDescriptor(owner), settings, UniverseGen.algoVersion);
            GameDesc scratch = new GameDesc();
            // Generation runs on a scratch copy, so the frozen descriptor that Start will use is
            // not touched by the preview.
            actual.CopyTo(scratch); scratch.galaxySeed = actual.galaxySeed;
            // Registering the scratch copy lets generation code find these settings and work and
            // store its snapshot in selection.Preview.
            Selection selection = new Selection(settings, work); Selections.Add(scratch, selection);
            int token = GenerationContext.Push("Preview");
            try
            {
                // The generated galaxy is freed at once; only the snapshot recorded during
                // generation is kept.
                UniverseGen.CreateGalaxy(scratch).Free();
                if (selection.Preview == null)
                    throw new InvalidOperationException("The preview could not be validated.");
                setup.Previewed = settings; setup.PreviewDescriptor = actual;
                return selection.Preview;
            }
            finally { GenerationContext.Pop(token); Selections.Remove(scratch); }
        }

        private static bool Start(UIGalaxySelect owner, Setup setup, FrozenNewGameSettings settings)
        {
            // Reference equality requires the very object that was last previewed, so equal but
            // newer settings are refused.
            if (!ReferenceEquals(settings, setup.Previewed) || setup.PreviewDescriptor == null || !owner.active
                || owner.uiCombat.active || owner.GoalSetting.active)
                throw new InvalidOperationException("Preview the current settings before starting a new game.");
            GameDesc descriptor = setup.PreviewDescriptor;
            GameDesc currentDescriptor = ReadDescriptor(owner);
            // If the combat setup changed after the preview, the preview is dropped and false is
            // returned instead of starting.
            if (!NewGameDescriptor.SameCombatSetup(descriptor, currentDescriptor))
            {
                DarkFogChanged(owner);
                return false;
            }
            if (settings.RequiresMovingStars)
                MasterRuntimePolicy.RequireAvailable(TitanWorldsPlugin.MovingStarSystemsEnabled, descriptor.isPeaceMode);
            // Starting must be true before ApplySetting so that AllowNativeStart lets the native
            // start through.
            setup.Starting = true; UIGoalSetting goal = owner.GoalSetting;
            // If any step fails, the descriptor's Selection is removed, an opened goal screen is
            // closed and the exception is rethrown; Starting is reset in every case.
            try
            {
                owner.ApplySetting();
                if (!goal.active) throw new InvalidOperationException("The game could not open the goal selection screen.");
                // The handoff remembers the goal screen's own descriptor so that CloseGoal can
                // restore it.
                GoalDescriptorHandoff<GameDesc> handoff = new GoalDescriptorHandoff<GameDesc>(goal.gameDesc, descriptor);
                Selections.Add(descriptor, new Selection(settings));
                GoalHandoffs.Add(goal, handoff); goal.gameDesc = descriptor;
            }
            catch { Selections.Remove(descriptor); if (goal.active) goal._Close(); throw; }
            finally { setup.Starting = false; }
            // A successful start uses up the preview, so starting again needs a new one.
            setup.ForgetPreview();
            return true;
        }
    }

    internal static class GameMainTeardownPatch
    {
        internal static void Install(Harmony harmony)
        {
            Type owner = typeof(GameMainTeardownPatch);
            MethodInfo gameDestroy = AccessTools.DeclaredMethod(typeof(GameMain), "OnDestroy", Type.EmptyTypes);
            MethodInfo dataDestroy = AccessTools.DeclaredMethod(typeof(GameData), "Destroy", Type.EmptyTypes);
            if (gameDestroy == null || dataDestroy == null)
                throw new InvalidOperationException("The verified game teardown methods were not found.");
            // Both calls to mainPlayer.controller in GameMain.OnDestroy go through
            // ControllerOrNull.
            harmony.Patch(gameDestroy, transpiler: new HarmonyMethod(owner, nameof(GuardPlayerController)));
            harmony.Patch(dataDestroy,
                postfix: new HarmonyMethod(owner, nameof(AfterGameDataDestroy)),
                transpiler: new HarmonyMethod(owner, nameof(GuardHistoryUnregister)));
        }

        internal static void AfterGameDataDestroy(GameData __instance)
        {
            // Publishes a null world when the destroyed data is the current game data or no
            // current data remains.
            if (GameMain.data == null || ReferenceEquals(__instance, GameMain.data))
                P2Runtime.PublishWorld(null);
        }

        private static IEnumerable<CodeInstruction> GuardPlayerController(IEnumerable<CodeInstruction> instructions)
        {
            return ReplaceCalls(instructions,
                AccessTools.PropertyGetter(typeof(Player), "controller"), OpCodes.Call,
                AccessTools.PropertyGetter(typeof(GameMain), "mainPlayer"),
                nameof(ControllerOrNull), 2, "GameMain.OnDestroy");
        }

        private static IEnumerable<CodeInstruction> GuardHistoryUnregister(IEnumerable<CodeInstruction> instructions)
        {
            // The single history.UnregEvents call in GameData.Destroy goes through
            // UnregisterInitializedHistory.
            return ReplaceCalls(instructions,
                AccessTools.DeclaredMethod(typeof(GameHistoryData), "UnregEvents", Type.EmptyTypes), OpCodes.Ldfld,
                AccessTools.DeclaredField(typeof(GameData), "history"),
                nameof(UnregisterInitializedHistory), 1, "GameData.Destroy");
        }

        /// <summary>
        /// Each callvirt of target must be directly preceded by the exact receiver load, otherwise
        /// it throws. The call is replaced by a static helper that takes the receiver as its
        /// argument, and the total must equal expectedCount.
        /// </summary>
        private static IEnumerable<CodeInstruction> ReplaceCalls(
            IEnumerable<CodeInstruction> instructions,
            MethodInfo target,
            OpCode receiverOpcode,
            MemberInfo receiver,
            string helperName,
            int expectedCount,
            string source)
        {
            MethodInfo replacement = AccessTools.DeclaredMethod(typeof(GameMainTeardownPatch), helperName);
            if (target == null || receiver == null || replacement == null)
                throw new InvalidOperationException("Could not resolve the verified teardown calls for " + source + ".");
            List<CodeInstruction> code = new List<CodeInstruction>(instructions);
            int count = 0;
            // Starts at 1 because each match looks one instruction back.
            for (int i = 1; i < code.Count; i++)
            {
                if (code[i].opcode != OpCodes.Callvirt || !Equals(target, code[i].operand)) continue;
                CodeInstruction source_instruction = code[i - 1];
                if (source_instruction.opcode != receiverOpcode || !Equals(receiver, source_instruction.operand))
                    throw new InvalidOperationException(source + " teardown receiver changed.");
                // The receiver is still on the stack, so the static helper takes it as its only
                // argument.
                code[i].opcode = OpCodes.Call; code[i].operand = replacement; count++;
            }
            if (count != expectedCount)
                throw new InvalidOperationException(
                    source + " teardown signature changed: expected " + expectedCount +
                    " guarded calls, found " + count + ".");
            return code;
        }

        /// <summary>
        /// Returns null instead of reading the controller when there is no player.
        /// </summary>
        internal static PlayerController ControllerOrNull(Player player) { return player?.controller; }

        internal static void UnregisterInitializedHistory(GameHistoryData history)
        {
            // Unregisters only when the history is present and linked to its game data.
            if (history?.gameData != null) { history.UnregEvents(); }
        }
    }
}
