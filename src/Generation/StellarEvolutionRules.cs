/*
 * Derives a host's evolution flags from its primary and companion star types, and turns those
 * flags into weights for planet themes. It also checks a star contract's stored evolution flags,
 * reserve availability and per-body evolution veins against the reserve rules. ForHost and
 * Validate agree on one rule: companion role flags only occur together with Exposed, because a
 * giant or white-dwarf companion always contributes Exposed as well.
 */
using TitanWorlds.Models;

namespace TitanWorlds.Generation
{
    /// <summary>
    /// Host exposure follows the lifecycle state of the primary star.
    /// Companion identities only add to it; a main-sequence primary
    /// without companions stays unexposed.
    /// </summary>
    internal static class StellarEvolutionRules
    {
        /// <summary>All defined evolution flags.</summary>
        private const StellarEvolution Known =
            StellarEvolution.Remnant |
            StellarEvolution.Exposed |
            StellarEvolution.WhiteDwarfCompanion |
            StellarEvolution.GiantCompanion;
        /// <summary>
        /// Flags that carry a guaranteed ore reserve. UnavailableReserves may switch these off, and
        /// no other flags.
        /// </summary>
        private const StellarEvolution Reserves =
            StellarEvolution.Remnant |
            StellarEvolution.WhiteDwarfCompanion;

        /// <summary>
        /// Primary star exposure combined with the exposure and role flags
        /// of every companion member.
        /// </summary>
        internal static StellarEvolution ForHost(
            EStarType primary,
            CentralMultiStarContract central)
        {
            var flags = Exposure(primary);
            if (central is null)
                return flags;
            // Member 0 is never read; the primary's type arrives as a separate argument. Example:
            // a neutron-star primary with a giant companion yields Remnant, Exposed and
            // GiantCompanion.
            for (var index = 1; index < central.Members.Length; index += 1)
            {
                var type = central.Members[index].Type;
                flags |= Exposure(type);
                if (type == EStarType.WhiteDwarf)
                    flags |= StellarEvolution.WhiteDwarfCompanion;
                if (type == EStarType.GiantStar)
                    flags |= StellarEvolution.GiantCompanion;
            }
            return flags;
        }

        private static StellarEvolution Exposure(EStarType type)
        {
            return type switch
            {
                EStarType.GiantStar or EStarType.WhiteDwarf
                    => StellarEvolution.Exposed,
                EStarType.NeutronStar or EStarType.BlackHole
                    => StellarEvolution.Remnant,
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
        /// Non-stripped hosts weight every theme 1. On stripped hosts, water themes are cut and the
        /// same six themes IsExposedAlternative lists are boosted, and more strongly around
        /// remnants. Example: an Exposed host without Remnant weights theme 11 at 2 and theme 8 at
        /// 0.2.
        /// </summary>
        internal static double ThemeWeight(StellarEvolution flags, int theme)
        {
            if (!StripsEnvironment(flags))
                return 1d;
            var remnant = (flags & StellarEvolution.Remnant) != 0;
            if (IsEcologicalWater(theme))
                return remnant ? 0.05d : 0.2d;
            return theme switch
            {
                9 or 13 => remnant ? 4d : 2.5d,
                19 or 23 or 25 => remnant ? 3d : 1.8d,
                11 => remnant ? 5d : 2d,
                _ => 1d
            };
        }

        internal static void Validate(StarContract star, string path)
        {
            // Three rules apply. Only known flags may be set. Unavailable reserves must be a
            // subset of the host's reserve flags. Companion flags require Exposed.
            P2Contract.Require(
                (star.Evolution & Known) == star.Evolution &&
                    (star.UnavailableReserves & ~(star.Evolution & Reserves)) == 0 &&
                    ((star.Evolution &
                        (StellarEvolution.WhiteDwarfCompanion |
                         StellarEvolution.GiantCompanion)) == 0 ||
                     (star.Evolution & StellarEvolution.Exposed) != 0),
                path + ".evolution",
                "This host has invalid frozen stellar evolution or reserve availability.");
            var remnants = 0;
            var whiteDwarfVein = 0;
            foreach (var body in star.Bodies)
            {
                var oreGoals = body.EvolutionVeins;
                // Bodies whose vein list is null or empty are skipped.
                if (oreGoals is not { Length: > 0 })
                    continue;
                var veinPath = path + ".bodies[" + body.Index + "].evolutionVeins";
                P2Contract.Require(
                    !body.Gas && !body.Birth,
                    veinPath,
                    "Only non-birth rocky bodies can host evolved minerals.");
                var vein = 0;
                var previousOreType = EVeinType.None;
                foreach (var goal in oreGoals)
                {
                    // Ore types outside this table map to None, which fails the flag test below.
                    // Grat passes with either Remnant or WhiteDwarfCompanion.
                    var requiredFlags = goal.Type switch
                    {
                        EVeinType.Mag => StellarEvolution.Remnant,
                        EVeinType.Diamond or EVeinType.Fractal
                            => StellarEvolution.WhiteDwarfCompanion,
                        EVeinType.Grat
                            => StellarEvolution.Remnant | StellarEvolution.WhiteDwarfCompanion,
                        EVeinType.Silicium or EVeinType.Titanium
                        or EVeinType.Bamboo
                            => StellarEvolution.GiantCompanion,
                        _ => StellarEvolution.None,
                    };
                    // Strictly ascending types also rule out duplicates within one body. Cluster
                    // counts must be 2 to 5.
                    P2Contract.Require(
                        goal.Type > previousOreType &&
                            goal.Clusters is >= 2 and <= 5 &&
                            (requiredFlags & star.Evolution) != 0,
                        veinPath,
                        "The frozen ore type or cluster count is out of range.");
                    previousOreType = goal.Type;
                    if (!goal.Guaranteed)
                        continue;
                    // Guaranteed Mag entries are counted as entries, but ascending order allows at
                    // most one per body, so the count equals the number of bodies.
                    if (goal.Type == EVeinType.Mag)
                        remnants += 1;
                    else
                    {
                        // Grat needs WhiteDwarfCompanion to be guaranteed, even though Remnant
                        // alone allows it unguaranteed. Other guaranteed types fail here.
                        P2Contract.Require(
                            (goal.Type == EVeinType.Diamond ||
                             goal.Type == EVeinType.Fractal ||
                             goal.Type == EVeinType.Grat) &&
                                (star.Evolution &
                                    StellarEvolution.WhiteDwarfCompanion) != 0,
                            veinPath,
                            "This ore does not have a system guarantee.");
                        vein += 1;
                    }
                }
                P2Contract.Require(
                    vein <= 2,
                    veinPath,
                    "A white dwarf reserve can use at most two marker ore types.");
                // A body counts once toward the white-dwarf total, whether it has one or two
                // marker ores.
                if (vein > 0)
                    whiteDwarfVein += 1;
            }
            // Each available reserve needs exactly one body, and an unavailable or absent one
            // needs none. Example: Remnant, Exposed and WhiteDwarfCompanion with
            // WhiteDwarfCompanion unavailable require one guaranteed Mag body and no white-dwarf
            // marker body.
            var expectedFlags = star.Evolution & Reserves & ~star.UnavailableReserves;
            P2Contract.Require(
                remnants ==
                    ((expectedFlags & StellarEvolution.Remnant) != 0 ? 1 : 0) &&
                    whiteDwarfVein ==
                    ((expectedFlags & StellarEvolution.WhiteDwarfCompanion) != 0 ? 1 : 0),
                path + ".evolution",
                "Each evolution guarantee must name exactly one rocky body when suitable land exists.");
        }
    }
}
