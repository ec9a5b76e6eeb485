/*
 * Builds a new-game descriptor carrying the frozen galaxy algorithm, seed and star count, and
 * compares combat setups between descriptors.
 */
using System.Runtime.CompilerServices;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    // Copies the selected game configuration with the frozen galaxy settings;
    // combat settings are reset when combat is off.
    internal static class NewGameDescriptor
    {
        internal static bool SameCombatSetup(GameDesc frozen, GameDesc current) =>
            frozen.isCombatMode == current.isCombatMode &&
            (!current.isCombatMode || frozen.combatSettings == current.combatSettings);

        internal static GameDesc Freeze(GameDesc original, FrozenNewGameSettings settings, int algorithm)
        {
            GameDesc frozen = new GameDesc();
            // All writes go to the new descriptor, so the shown code never changes original.
            original.CopyTo(frozen);
            frozen.galaxyAlgo = settings.VirtualAnchor ? 20260501 : algorithm;
            frozen.galaxySeed = settings.Seed;
            frozen.starCount = settings.StarCount;
            // Resets combat settings for non-combat games, which SameCombatSetup ignores anyway.
            if (!frozen.isCombatMode) frozen.combatSettings.SetDefault();
            return frozen;
        }
    }
}
