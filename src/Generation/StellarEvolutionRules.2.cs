/*
 * Derives a host's evolution flags from its primary star and central companions. The flags
 * reweight planet themes, and Validate uses them to check saved per-star evolution data and
 * evolved ore goals. Giants and white dwarfs set Exposed, neutron stars and black holes set
 * Remnant, and both kinds strip environments. Companion flags also record which kind of evolved
 * companion is present. Each failed check reports its own path through P2Contract.Require.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using TitanWorlds.Models;

namespace TitanWorlds.Generation;

/// <summary>Evolved stellar history to land environment and reserve eligibility.</summary>
internal static class StellarEvolutionRules
{
    /// <summary>
    /// Known lists every flag a saved value may carry. Reserves lists the flags whose ore guarantee
    /// can be marked unavailable.
    /// </summary>
    private const StellarEvolution Known = StellarEvolution.Remnant | StellarEvolution.Exposed |
        StellarEvolution.WhiteDwarfCompanion | StellarEvolution.GiantCompanion;
    private const StellarEvolution Reserves = StellarEvolution.Remnant |
        StellarEvolution.WhiteDwarfCompanion;

    internal static StellarEvolution ForHost(EStarType primary, CentralMultiStarContract? central)
    {
        StellarEvolution flags = Exposure(primary);
        if (central == null)
        {
            return flags;
        }
        // Members[0] is skipped; the primary's type comes from the primary argument. A giant or
        // white dwarf companion also adds Exposed through Exposure, which Validate requires
        // alongside companion flags.
        for (int i = 1;i < central.Members.Length;i++)
        {
            EStarType type = central.Members[i].Type;
            flags |= Exposure(type);
            if (type == EStarType.WhiteDwarf)
            {
                flags |= StellarEvolution.WhiteDwarfCompanion;
            }
            if (type == EStarType.GiantStar)
            {
                flags |= StellarEvolution.GiantCompanion;
            }
        }
        return flags;
    }

    private static StellarEvolution Exposure(EStarType type)
    {
        return type switch
        {
            EStarType.GiantStar or EStarType.WhiteDwarf => StellarEvolution.Exposed,
            EStarType.NeutronStar or EStarType.BlackHole => StellarEvolution.Remnant,
            _ => StellarEvolution.None
        };
    }

    internal static bool StripsEnvironment(StellarEvolution flags)
    {
        return (flags & (StellarEvolution.Remnant | StellarEvolution.Exposed)) != 0;
    }

    internal static bool IsEcologicalWater(int theme)
    {
        return theme is 8 or 14 or 15 or 16 or 18 or 22;
    }

    internal static bool IsExposedAlternative(int theme)
    {
        return theme is 9 or 11 or 13 or 19 or 23 or 25;
    }

    /// <summary>
    /// Multiplier for a theme's draw weight. Hosts that do not strip the environment return 1 for
    /// every theme. Example: a remnant host gives theme 11 a weight of 5 and water themes 0.05; an
    /// exposed-only host gives 2 and 0.2.
    /// </summary>
    internal static double ThemeWeight(StellarEvolution flags, int theme)
    {
        if (!StripsEnvironment(flags))
        {
            return 1d;
        }
        bool remnant = (flags & StellarEvolution.Remnant) != 0;
        if (IsEcologicalWater(theme))
        {
            return remnant ? 0.05d : 0.2d;
        }
        return theme switch
        {
            9 or 13 => remnant ? 4d : 2.5d,
            19 or 23 or 25 => remnant ? 3d : 1.8d,
            11 => remnant ? 5d : 2d,
            _ => 1d
        };
    }

    [SuppressMessage("Maintainability", "CA1502:Avoid excessive complexity",
        Justification = "The stellar-evolution contract is checked field by field.")]
    internal static void Validate(StarContract star, string path)
    {
        StellarEvolution flags = star.Evolution;
        StellarEvolution reserves = star.UnavailableReserves;
        // The saved data must use only known flags and mark reserves unavailable only for
        // guarantee flags it has. Companion flags require Exposed.
        P2Contract.Require((flags & ~Known) == StellarEvolution.None && (reserves & ~(flags & Reserves)) == 0
            && ((flags & (StellarEvolution.WhiteDwarfCompanion |
                StellarEvolution.GiantCompanion)) == 0
                || (flags & StellarEvolution.Exposed) != 0),
            path + ".evolution", "This host has invalid frozen stellar evolution or reserve availability.");

        // remnantGuaranteed counts guaranteed Mag goals; whiteDwarfGuaranteed counts bodies
        // holding any other guaranteed goal.
        int remnantGuaranteed = 0;
        int whiteDwarfGuaranteed = 0;
        foreach (BodyContract body in star.Bodies)
        {
            EvolutionVeinGoal[]? goals = body.EvolutionVeins;
            if (goals == null || goals.Length == 0)
            {
                continue;
            }
            string bodyPath = path + ".bodies[" + body.Index + "].evolutionVeins";
            P2Contract.Require(!body.Gas && !body.Birth, bodyPath,
                "Only non-birth rocky bodies can host evolved minerals.");
            int primaryGuaranteedTypes = 0;
            EVeinType previous = EVeinType.None;
            foreach (EvolutionVeinGoal goal in goals)
            {
                StellarEvolution source = goal.Type switch
                {
                    EVeinType.Mag => StellarEvolution.Remnant,
                    EVeinType.Diamond or EVeinType.Fractal =>
                        StellarEvolution.WhiteDwarfCompanion,
                    EVeinType.Grat =>
                        StellarEvolution.Remnant | StellarEvolution.WhiteDwarfCompanion,
                    EVeinType.Silicium or EVeinType.Titanium or
                        EVeinType.Bamboo => StellarEvolution.GiantCompanion,
                    _ => StellarEvolution.None
                };
                // Strictly rising types keep goals sorted without duplicates. Clusters must be 2
                // to 5, and the host must carry a flag that sources the ore. Grat accepts either
                // Remnant or a white dwarf companion.
                P2Contract.Require(goal.Type > previous && goal.Clusters is >= 2 and <= 5
                    && (source & flags) != 0, bodyPath,
                    "The frozen ore type or cluster count is out of range.");
                previous = goal.Type;
                if (!goal.Guaranteed)
                {
                    continue;
                }
                if (goal.Type == EVeinType.Mag)
                {
                    remnantGuaranteed++;
                }
                else
                {
                    // A guaranteed non-Mag goal always counts toward the white dwarf guarantee,
                    // even Grat under a remnant host.
                    P2Contract.Require((goal.Type == EVeinType.Diamond ||
                        goal.Type == EVeinType.Fractal ||
                        goal.Type == EVeinType.Grat)
                        && (flags & StellarEvolution.WhiteDwarfCompanion) != 0, bodyPath,
                        "This ore does not have a system guarantee.");
                    primaryGuaranteedTypes++;
                }
            }
            P2Contract.Require(primaryGuaranteedTypes <= 2, bodyPath,
                "A white dwarf reserve can use at most two marker ore types.");
            if (primaryGuaranteedTypes > 0)
            {
                whiteDwarfGuaranteed++;
            }
        }
        // Takes the guarantee flags the host has, minus those marked unavailable. Example:
        // Remnant, Exposed and WhiteDwarfCompanion with WhiteDwarfCompanion unavailable require
        // exactly one guaranteed Mag goal and no white dwarf guarantee body.
        StellarEvolution guaranteedReserves = (StellarEvolution)((byte)(flags &
            (StellarEvolution.Remnant | StellarEvolution.WhiteDwarfCompanion)) & (byte)~(byte)reserves);
        P2Contract.Require(remnantGuaranteed == ((guaranteedReserves & StellarEvolution.Remnant) != 0 ? 1 : 0)
            && whiteDwarfGuaranteed == ((guaranteedReserves & StellarEvolution.WhiteDwarfCompanion) != 0 ? 1 : 0), path + ".evolution",
            "Each evolution guarantee must name exactly one rocky body when suitable land exists.");
    }
}
