/*
 * Applies a named generation preset to new-game settings by building a fresh layout and replacing
 * settings.Layout wholesale. Apply takes only RandomizeAllSizes from the current planetary layout.
 * It has NaturalPreset build a peripheral planetary layout tuned for the preset, then overrides a
 * few system-wide counts. Every preset except Vanilla switches Expanded on.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.Configuration;

public static class GenerationPresets
{
    public static void Apply(NewGameSettings settings, GenerationPreset preset)
    {
        if (settings == null)
            throw new ArgumentNullException("settings");
        // Built before any change to settings, so earlier edits to the old layout, other than the
        // size-randomizing flag, are lost. If the old layout or its PlanetaryLayout is null, the
        // fresh layout keeps its own planetary layout.
        var layout = P2Profile.CreateNewGeneration();
        var natural = settings.Layout?.PlanetaryLayout;
        switch (preset)
        {
            case GenerationPreset.Vanilla:
            case GenerationPreset.MorePlanets:
                if (natural != null)
                    layout.PlanetaryLayout = NaturalPreset(preset, natural.RandomizeAllSizes);
                // Vanilla and MorePlanets share this branch; only the Expanded flag and the tuned
                // planetary layout tell them apart.
                settings.Expanded = preset != GenerationPreset.Vanilla;
                settings.Layout = layout;
                return;
            case GenerationPreset.LargeWorlds:
                if (natural != null)
                    layout.PlanetaryLayout = NaturalPreset(preset, natural.RandomizeAllSizes);
                layout.TerrestrialSizeSteps = 4;
                settings.Expanded = true;
                settings.Layout = layout;
                return;
            case GenerationPreset.MoonRich:
                if (natural != null)
                    layout.PlanetaryLayout = NaturalPreset(preset, natural.RandomizeAllSizes);
                layout.BodiesPerSystem = 18;
                layout.MoonsPerSystem = 13;
                settings.Expanded = true;
                settings.Layout = layout;
                return;
            case GenerationPreset.Mixed:
                if (natural != null)
                    layout.PlanetaryLayout = NaturalPreset(preset, natural.RandomizeAllSizes);
                layout.BodiesPerSystem = 16;
                layout.MoonsPerSystem = 8;
                layout.GasGiantsPerSystem = 2;
                layout.GiantSizeSteps = 3;
                layout.TerrestrialSizeSteps = 3;
                settings.Expanded = true;
                settings.Layout = layout;
                return;
            // An unknown preset throws before settings is touched, leaving it unchanged.
            default:
                throw new ArgumentOutOfRangeException("preset");
        }
    }

    /// <summary>
    /// Vanilla matches no case below, so it gets the peripheral layout untouched.
    /// </summary>
    private static PlanetaryLayout NaturalPreset(GenerationPreset preset, bool randomSizes)
    {
        var layout = PlanetaryLayout.CreatePeripheral(randomSizes);
        // Every WeightedCount here pairs its two bounds with one weight per integer between them
        // inclusive, for example 8 to 13 with six weights. Keep that pairing when editing a range.
        switch (preset)
        {
            case GenerationPreset.MorePlanets:
                layout.Primaries = new WeightedCount(8, 13, [2, 4, 5, 5, 3, 1]);
                break;
            case GenerationPreset.LargeWorlds:
                layout.RockySizes = new WeightedCount(2, 10, [1, 2, 4, 5, 6, 5, 4, 2, 1]);
                layout.GiantSizes = new WeightedCount(3, 10, [2, 4, 6, 5, 4, 3, 2, 1]);
                break;
            case GenerationPreset.MoonRich:
                layout.Moons = new WeightedCount(8, 16, [1, 2, 3, 4, 5, 4, 3, 2, 1]);
                layout.RockyMoons = new MoonPreference(4, 2);
                layout.GiantMoons = new MoonPreference(8, 6);
                break;
            case GenerationPreset.Mixed:
                layout.Giants = new WeightedCount(0, 3, [2, 6, 3, 1]);
                layout.RockySizes = new WeightedCount(2, 10, [6, 5, 5, 4, 3, 2, 2, 1, 1]);
                layout.GiantSizes = new WeightedCount(2, 10, [5, 5, 5, 4, 3, 2, 2, 1, 1]);
                break;
        }
        return layout;
    }
}
