/*
 * Fixed integer values for the named generation presets; Vanilla is 0, the enum's default value.
 */
using TitanWorlds.Generation;
using TitanWorlds.Models;

namespace TitanWorlds.Configuration
{
    /// <summary>
    /// Named generation presets.
    /// </summary>
    public enum GenerationPreset
    {
        Vanilla       = 0,
        MorePlanets   = 1,
        LargeWorlds   = 2,
        MoonRich      = 3,
        Mixed         = 4,
    }

}
