/*
 * Keeps a paused choice about a legacy global size profile for each new-game descriptor and blocks
 * game start until the player decides. SuspendGlobalSelection registers a selection on the first
 * Preview of a profile without size multipliers and reports whether the old global selection stays
 * suspended; ForDescriptor looks that selection up later. The start check first consults
 * GalaxySetupHooks, then AllowsNativeStart. That passes after Ignore, or while a panel start runs
 * between BeginPanelStart and EndPanelStart; otherwise a localized message is queued and the start
 * is refused.
 */
using System.Runtime.CompilerServices;
using TitanWorlds.Models;
using TitanWorlds.Plugin;

namespace TitanWorlds.GameIntegration
{
    /// <summary>Pauses already-generated legacy global descriptors until the player chooses.</summary>
    internal sealed class LegacyGlobalProfileSelection
    {
        /// <summary>
        /// Keyed weakly by descriptor object, so an entry goes away with its descriptor and never
        /// keeps it alive.
        /// </summary>
        private static readonly ConditionalWeakTable<object, LegacyGlobalProfileSelection> Pending =
            new ConditionalWeakTable<object, LegacyGlobalProfileSelection>();
        /// <summary>
        /// Together with Name, decides whether a later call refers to the same paused profile.
        /// </summary>
        private readonly string _generator;
        /// <summary>
        /// Set only by Ignore and never cleared on an existing selection.
        /// </summary>
        private bool _ignored;
        /// <summary>
        /// True only between BeginPanelStart and EndPanelStart.
        /// </summary>
        private bool _panelStarting;

        private LegacyGlobalProfileSelection(P2Profile profile)
        {
            Name = profile.Name; _generator = profile.GeneratorVersionStamp;
        }

        internal string Name { get; }
        internal bool NeedsChoice { get { return !_ignored; } }

        internal static LegacyGlobalProfileSelection ForDescriptor(object descriptor)
        {
            LegacyGlobalProfileSelection selection;
            return descriptor != null && Pending.TryGetValue(descriptor, out selection) ? selection : null;
        }

        /// <summary>Registers a pending choice once per previewed legacy profile; returns whether global selection stays suspended.</summary>
        internal static bool SuspendGlobalSelection(
            object descriptor,
            P2Profile profile,
            string context,
            bool marked,
            out LegacyGlobalProfileSelection newlyPending)
        {
            // A marked call leaves any pending entry as it is and never suspends.
            newlyPending = null;
            if (marked)
            {
                return false;
            }
            LegacyGlobalProfileSelection selection = ForDescriptor(descriptor);
            // A missing profile, or one that already uses size multipliers, needs no choice, so
            // any pending entry is dropped.
            if (profile == null || profile.UsesSizeMultipliers)
            {
                if (selection != null)
                {
                    Pending.Remove(descriptor);
                }
                return false;
            }
            // For the same name and generator stamp, no new entry is made. An ignored selection
            // keeps suspending in any context; an unignored one suspends only in Preview.
            if (selection != null && selection.Name == profile.Name &&
                selection._generator == profile.GeneratorVersionStamp)
            {
                return selection._ignored || context == "Preview";
            }
            // A new or different profile is registered only from Preview; other contexts return
            // false without touching the table.
            if (context != "Preview")
            {
                return false;
            }
            if (selection != null)
            {
                // The old entry is removed first because ConditionalWeakTable.Add throws when the
                // key is already present.
                Pending.Remove(descriptor);
            }
            newlyPending = new LegacyGlobalProfileSelection(profile);
            Pending.Add(descriptor, newlyPending);
            return true;
        }

        internal void Ignore() { _ignored = true; }

        internal static bool HasPanelOverride(FrozenNewGameSettings settings)
        {
            return settings.Mode == GenerationMode.Master || settings.VirtualAnchor ||
                (settings.Expanded && settings.UsesSizeMultipliers);
        }

        /// <summary>
        /// A panel start passes once the choice is made, or when the settings themselves override
        /// the legacy profile.
        /// </summary>
        internal bool AllowsPanelStart(FrozenNewGameSettings settings)
        {
            return !NeedsChoice || HasPanelOverride(settings);
        }

        internal void BeginPanelStart() { _panelStarting = true; }
        internal void EndPanelStart() { _panelStarting = false; }
        /// <summary>
        /// Also true between BeginPanelStart and EndPanelStart, so a native start check made during
        /// a panel start passes. EndPanelStart must follow, or this bypass stays on.
        /// </summary>
        internal bool AllowsNativeStart { get { return !NeedsChoice || _panelStarting; } }

        internal string Message(bool zh)
        {
            if (!zh)
            {
                return "Legacy global profile '" + Name +
                    "' is paused. Open Titan Worlds and choose a multiplier preset or Ignore old selection for this game.";
            }
            return "旧版全局配置「" + Name + "」已暂停。请打开 Titan Worlds，选择倍率预设，或点击「仅本局忽略旧选择」。";
        }
    }

    internal static class LegacyGlobalProfileSelectionPatch
    {
        internal static LegacyGlobalProfileSelection ForSelector(UIGalaxySelect selector)
        {
            return LegacyGlobalProfileSelection.ForDescriptor(selector.GoalSetting.gameDesc);
        }

        internal static bool AllowNativeStart(UIGalaxySelect __instance)
        {
            if (!GalaxySetupHooks.AllowNativeStart(__instance)) { return false; }
            LegacyGlobalProfileSelection selection = ForSelector(__instance);
            // The choice is not enforced while the combat UI is active or when no selection is
            // pending for the selector's descriptor.
            if (__instance.uiCombat.active || selection == null || selection.AllowsNativeStart)
            {
                return true;
            }
            // LCID 2052 selects the Chinese message; the start is refused after the message is
            // queued.
            TitanWorldsRuntime.Enqueue(selection.Message(Localization.CurrentLanguageLCID == 2052));
            return false;
        }
    }
}
