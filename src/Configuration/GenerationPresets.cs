/*
 * Maps each GenerationPreset to a generation profile for a new game and, in reverse, finds which
 * preset a game's settings correspond to. Apply starts from a fresh P2Profile.CreateNewGeneration
 * every time, sets the preset's scalar overrides, and derives a planetary layout from the one
 * already in the settings through NaturalPreset, keeping that layout's size flags. Match rebuilds
 * each preset on a throwaway probe that starts from the settings' planetary layout and compares
 * the result field by field through SameProfile, SamePlanetaryLayout, SameWeights and
 * SameMoonPreference, returning the first equal preset in MatchOrder.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.Configuration
{
    public static class GenerationPresets
    {
        /// <summary>
        /// Replaces settings.Layout wholesale, so earlier profile values are dropped and only the
        /// previous planetary layout's flags and birth size carry over. An unknown preset throws
        /// before settings is modified.
        /// </summary>
        public static void Apply(NewGameSettings settings, GenerationPreset preset)
        {
            if (settings == null) throw new ArgumentNullException("settings");
            P2Profile profile = P2Profile.CreateNewGeneration();
            switch (preset)
            {
                // Vanilla and MorePlanets keep the CreateNewGeneration defaults; MorePlanets
                // differs only through its planetary layout.
                case GenerationPreset.Vanilla:
                    break;
                case GenerationPreset.MorePlanets:
                    break;
                case GenerationPreset.LargeWorlds:
                    profile.TerrestrialSizeSteps = 4;
                    break;
                case GenerationPreset.MoonRich:
                    profile.BodiesPerSystem = 18;
                    profile.MoonsPerSystem = 13;
                    break;
                case GenerationPreset.Mixed:
                    profile.BodiesPerSystem = 16;
                    profile.MoonsPerSystem = 8;
                    profile.GasGiantsPerSystem = 2;
                    profile.GiantSizeSteps = 3;
                    profile.TerrestrialSizeSteps = 3;
                    break;
                default:
                    throw new ArgumentOutOfRangeException("preset");
            }
            PlanetaryLayout source = settings.Layout?.PlanetaryLayout;
            // With no existing planetary layout, the profile keeps whatever layout
            // CreateNewGeneration gave it, and the master star is not touched.
            if (source != null)
            {
                profile.PlanetaryLayout = NaturalPreset(preset, source);
                // For Vanilla only, the first master star's layout is changed in place to 2 birth
                // size steps when it uses birth size; the other presets leave settings.Master as
                // it is.
                if (preset == GenerationPreset.Vanilla
                    && settings.Master?.Stars?.Length > 0
                    && settings.Master.Stars[0]?.Layout?.PlanetaryLayout is PlanetaryLayout master
                    && master.UsesBirthSize)
                {
                    master.BirthSizeSteps = 2;
                }
            }
            // Expanded is false only for Vanilla, and Match requires it to agree as well as the
            // profile.
            settings.Expanded = preset != GenerationPreset.Vanilla;
            settings.Layout = profile;
        }

        /// <summary>
        /// Returns null for null, virtual-anchor or master-mode settings, when no layout is set,
        /// and when no preset reproduces the current profile exactly.
        /// </summary>
        public static GenerationPreset? Match(NewGameSettings settings)
        {
            if (settings == null || settings.VirtualAnchor
                || settings.Mode == GenerationMode.Master || settings.Layout == null)
            {
                return null;
            }
            NewGameSettings probe = NewGameSettings.CreateNewGeneration();
            // The probe starts from the settings' planetary layout so NaturalPreset reads the same
            // flags. Each Apply then replaces probe.Layout, so from the second preset on the
            // source is the layout built by the previous Apply.
            probe.Layout.PlanetaryLayout = settings.Layout.PlanetaryLayout;
            foreach (GenerationPreset preset in MatchOrder)
            {
                Apply(probe, preset);
                if (settings.Expanded == probe.Expanded && SameProfile(settings.Layout, probe.Layout))
                    return preset;
            }
            return null;
        }

        /// <summary>
        /// Only these fields are compared; the profile name and any other members are ignored, so
        /// two differently named profiles with these values count as the same.
        /// </summary>
        private static bool SameProfile(P2Profile a, P2Profile b)
        {
            return a.BodiesPerSystem == b.BodiesPerSystem
                && a.GasGiantsPerSystem == b.GasGiantsPerSystem
                && a.GasGiantScale == b.GasGiantScale
                && a.MoonsPerSystem == b.MoonsPerSystem
                && a.MaxMoonsPerParent == b.MaxMoonsPerParent
                && a.TerrestrialRadius == b.TerrestrialRadius
                && a.MoonRadius == b.MoonRadius
                && a.BirthPlanetRadius == b.BirthPlanetRadius
                && a.GeneratorVersionStamp == b.GeneratorVersionStamp
                && a.TerrestrialSizeSteps == b.TerrestrialSizeSteps
                && a.GiantSizeSteps == b.GiantSizeSteps
                && SamePlanetaryLayout(a.PlanetaryLayout, b.PlanetaryLayout);
        }

        private static bool SamePlanetaryLayout(PlanetaryLayout a, PlanetaryLayout b)
        {
            if (a == null || b == null) return a == b;
            // Birth size steps count only when the settings-side layout a does not use birth size:
            // with a.UsesBirthSize true, 2 against 4 steps still matches. Two null layouts are
            // equal; one null is not.
            return a.VersionStamp == b.VersionStamp
                && (a.UsesBirthSize || a.BirthSizeSteps == b.BirthSizeSteps)
                && SameWeights(a.Primaries, b.Primaries)
                && SameWeights(a.Giants, b.Giants)
                && SameWeights(a.Moons, b.Moons)
                && SameWeights(a.RockySizes, b.RockySizes)
                && SameWeights(a.GiantSizes, b.GiantSizes)
                && SameMoonPreference(a.RockyMoons, b.RockyMoons)
                && SameMoonPreference(a.GiantMoons, b.GiantMoons);
        }

        private static bool SameWeights(WeightedCount a, WeightedCount b)
        {
            if (a == null || b == null) return a == b;
            if (a.Minimum != b.Minimum || a.Maximum != b.Maximum) return false;
            // Weight arrays, when present, must hold exactly one entry per value: the range 8..13
            // needs 13 - 8 + 1 = 6 weights.
            int count = b.Maximum - b.Minimum + 1;
            if ((a.Weights != null && a.Weights.Length != count)
                || (b.Weights != null && b.Weights.Length != count))
                return false;
            // Values are compared through Weight(value) across the range rather than by comparing
            // the arrays themselves.
            for (int value = a.Minimum; value <= a.Maximum; ++value)
                if (a.Weight(value) != b.Weight(value)) return false;
            return true;
        }

        private static bool SameMoonPreference(MoonPreference a, MoonPreference b)
        {
            if (a == null || b == null) return a == b;
            return a.Capacity == b.Capacity && a.Affinity == b.Affinity;
        }

        /// <summary>
        /// Always starts from CreatePeripheral with the source's three flags, so any weights not
        /// overridden below come from that base rather than from the source.
        /// </summary>
        private static PlanetaryLayout NaturalPreset(GenerationPreset preset, PlanetaryLayout source)
        {
            PlanetaryLayout layout = PlanetaryLayout.CreatePeripheral(
                source.RandomizeAllSizes,
                source.OrderParentSizes,
                source.UsesBirthSize);
            // Vanilla does not inherit the source's birth size steps; the other presets copy them
            // when the source uses birth size.
            if (source.UsesBirthSize && preset != GenerationPreset.Vanilla)
                layout.BirthSizeSteps = source.BirthSizeSteps;
            switch (preset)
            {
                case GenerationPreset.Vanilla:
                    break;
                case GenerationPreset.MorePlanets:
                    // Weights run from the minimum upward: 8..13 planets weighted 2,4,5,5,3,1, so
                    // 10 and 11 planets are the most likely.
                    layout.Primaries = new WeightedCount(8, 13, new int[] { 2, 4, 5, 5, 3, 1 });
                    break;
                case GenerationPreset.LargeWorlds:
                    layout.RockySizes = new WeightedCount(2, 10, new int[] { 1, 2, 4, 5, 6, 5, 4, 2, 1 });
                    layout.GiantSizes = new WeightedCount(3, 10, new int[] { 2, 4, 6, 5, 4, 3, 2, 1 });
                    break;
                case GenerationPreset.MoonRich:
                    // 8..16 moons, peaking at 12 with weight 5 out of a total of 25.
                    layout.Moons = new WeightedCount(8, 16, new int[] { 1, 2, 3, 4, 5, 4, 3, 2, 1 });
                    layout.RockyMoons = new MoonPreference(4, 2);
                    layout.GiantMoons = new MoonPreference(8, 6);
                    break;
                case GenerationPreset.Mixed:
                    // 0..3 giants with 1 giant most likely, 6 of a total weight of 12.
                    layout.Giants = new WeightedCount(0, 3, new int[] { 2, 6, 3, 1 });
                    layout.RockySizes = new WeightedCount(2, 10, new int[] { 6, 5, 5, 4, 3, 2, 2, 1, 1 });
                    layout.GiantSizes = new WeightedCount(2, 10, new int[] { 5, 5, 5, 4, 3, 2, 2, 1, 1 });
                    break;
            }
            return layout;
        }

        /// <summary>
        /// Match tries presets in this order and returns the first one whose rebuilt profile equals
        /// the settings.
        /// </summary>
        private static readonly GenerationPreset[] MatchOrder =
            new GenerationPreset[] {
                GenerationPreset.Vanilla,
                GenerationPreset.MorePlanets,
                GenerationPreset.LargeWorlds,
                GenerationPreset.MoonRich,
                GenerationPreset.Mixed
            };
    }
}
