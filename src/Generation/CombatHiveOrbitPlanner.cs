/*
 * Plans eight hive orbits around a host so that none sits within the clearance of an occupied body
 * band or too close to another hive. Plan first keeps the scaled stock radii that fit, then
 * FillEarliest tops up the list from the centre outward. If that fails, it discards the stock
 * picks and packs all eight from scratch. The sorted radii then receive a seeded inclination,
 * longitude and phase, plus a Kepler period from the host mass. ValidateFrozen checks the result
 * again, and every failure is a TitanWorldsGenerationException naming the host and slot.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Validation;

namespace TitanWorlds.Generation
{
    internal readonly struct CombatHiveOrbit
    {
        internal CombatHiveOrbit(float radiusAu, float inclinationDegrees, float longitudeDegrees,
            float phaseDegrees, double periodSeconds)
        {
            RadiusAu = radiusAu;
            InclinationDegrees = inclinationDegrees;
            LongitudeDegrees = longitudeDegrees;
            PhaseDegrees = phaseDegrees;
            PeriodSeconds = periodSeconds;
        }

        internal float RadiusAu { get; }
        internal float InclinationDegrees { get; }
        internal float LongitudeDegrees { get; }
        internal float PhaseDegrees { get; }
        internal double PeriodSeconds { get; }

        /// <summary>
        /// Exact field equality with no tolerance, so any float difference counts as a mismatch.
        /// </summary>
        internal bool Matches(CombatHiveOrbit other)
        {
            return RadiusAu == other.RadiusAu && InclinationDegrees == other.InclinationDegrees
                && LongitudeDegrees == other.LongitudeDegrees && PhaseDegrees == other.PhaseDegrees
                && PeriodSeconds == other.PeriodSeconds;
        }
    }

    internal readonly struct CombatRadialBand
    {
        internal CombatRadialBand(int astroId, double innerAu, double outerAu)
        {
            AstroId = astroId;
            InnerAu = innerAu;
            OuterAu = outerAu;
        }

        internal int AstroId { get; }
        internal double InnerAu { get; }
        internal double OuterAu { get; }

        /// <summary>
        /// Gives the distance from a radius to the band, which is negative inside it. Example: for
        /// band 2 to 3, 3.5 gives 0.5 and 2.5 gives -0.5.
        /// </summary>
        internal double AvailableAt(double radiusAu)
        {
            return Math.Max(InnerAu - radiusAu, radiusAu - OuterAu);
        }
    }

    /// <summary>Settled-orbit allocator for the eight native-shaped hives.</summary>
    internal static class CombatHiveOrbitPlanner
    {
        internal const string Version = "titanworlds-combat-hives-1";
        internal const int SlotCount = 8;
        internal const double NativeLocalReachAu = 45.0;
        internal const double HiveReserveAu = 0.25;
        internal const double TransitGapAu = 0.025;
        internal const double RoundingAu = 0.0001;
        /// <summary>
        /// 0.2751 equals HiveReserveAu + TransitGapAu + RoundingAu. RingSpacingAu is 2 × 0.25 +
        /// 0.025 + 0.0001 = 0.5251.
        /// </summary>
        internal const double BodyClearanceAu = 0.2751;
        internal const double RingSpacingAu = 0.5251;
        internal const double BoundaryReserveAu = 0.2626;
        internal const double OuterPlanetReserveAu = 4.2135;

        private const double NativeHiveGravity = 5.415420796208153E-06;
        private const int PhaseStream = 2068348503;

        internal static CombatHiveOrbit[] Plan(
            int hostId, int galaxySeed, int hostSeed, double mass, float orbitScale,
            double systemBoundaryAu, IReadOnlyList<CombatRadialBand> occupied, ReadOnlySpan<float> stockRadii)
        {
            // The positive checks sit inside the finite checks, so NaN, infinity, zero and
            // negatives are all rejected.
            if (!double.IsFinite(mass) || mass <= 0 || !float.IsFinite(orbitScale)
                || orbitScale <= 0f || !double.IsFinite(systemBoundaryAu) || systemBoundaryAu <= 0)
                throw Invalid(hostId, 0, "The settled host has invalid mass, scale or system boundary.");
            foreach (CombatRadialBand band in occupied)
                if (!double.IsFinite(band.InnerAu) || !double.IsFinite(band.OuterAu)
                    || band.InnerAu < 0 || band.OuterAu < band.InnerAu)
                    throw Invalid(hostId, 0,
                        $"Astro {band.AstroId} has an invalid settled envelope.");
            // Example: a boundary of 60 AU caps radii at 45 - 0.2626 = 44.7374, the same cap that
            // ValidateFrozen enforces.
            double maxRadius = Math.Min(systemBoundaryAu, NativeLocalReachAu) - BoundaryReserveAu;
            var radii = new List<float>(SlotCount);
            // Stock radii are tried in the given order, so earlier entries win a clash. A radius
            // is kept only if it is positive, inside the cap, and clear of every band and every
            // ring kept so far.
            foreach (float stock in stockRadii)
            {
                float radius = stock * orbitScale;
                if (radius > 0f && radius <= maxRadius && Clears(radius, occupied, radii))
                    radii.Add(radius);
                if (radii.Count == SlotCount) break;
            }
            // The first attempt keeps the stock picks. If they block the remaining slots, the list
            // is cleared and all eight are packed from the centre. The exception reports the
            // obstacle and the required radius from the second attempt.
            if (!FillEarliest(radii, occupied, maxRadius, out float required, out string obstacle))
            {
                radii.Clear();
                if (!FillEarliest(radii, occupied, maxRadius, out required, out obstacle))
                    throw Invalid(hostId, radii.Count,
                        FormattableString.Invariant(
                            $"After {obstacle} the next orbit needs {required:F4} AU. Available {maxRadius:F4} AU with a {TransitGapAu:F4} AU surface gap. Change the layout or seed."));
            }
            // Sorting is required because FillEarliest can add radii inside stock picks, and
            // ValidateFrozen checks spacing in ascending order.
            radii.Sort();
            // Mixes the galaxy seed, host ID and host seed, so each host gets its own repeatable
            // angles.
            int seed = ContractFactory.MixSeed(galaxySeed, hostId, unchecked(PhaseStream ^ hostSeed));
            var orbits = new CombatHiveOrbit[SlotCount];
            for (int i = 0; i < SlotCount; i++)
            {
                // This maps the slot's unit value to -1 to 1. Raising its magnitude to 0.7 pushes
                // values toward the poles: 0.5 becomes about 0.616, or 55.4°.
                double uniformInclination = Unit(seed, i, 0) * 2.0 - 1.0;
                double radiusAu = radii[i];
                // Kepler's third law, T = sqrt(4π²r³ / (G·M)), with the radius in AU and
                // NativeHiveGravity as G.
                double period = Math.Sqrt(
                    4.0 * Math.PI * Math.PI * radiusAu * radiusAu * radiusAu
                    / (NativeHiveGravity * mass));
                orbits[i] = new CombatHiveOrbit(
                    (float)radii[i],
                    (float)(Math.Sign(uniformInclination) * Math.Pow(Math.Abs(uniformInclination), 0.7) * 90.0),
                    (float)(Unit(seed, i, 1) * 360.0),
                    (float)(Unit(seed, i, 2) * 360.0), period);
            }
            ValidateFrozen(hostId, orbits);
            return orbits;
        }

        /// <summary>
        /// Channels 0, 1 and 2 give each slot separate values for inclination, longitude and phase.
        /// A mixed value of 1 maps to 0.
        /// </summary>
        private static double Unit(int seed, int slot, int channel)
        {
            return (ContractFactory.MixSeed(seed, slot, channel) - 1.0) / 2147483647.0;
        }

        private static bool Clears(float radius, IReadOnlyList<CombatRadialBand> occupied, List<float> radii)
        {
            foreach (CombatRadialBand band in occupied)
                if (band.AvailableAt(radius) < BodyClearanceAu) return false;
            foreach (float accepted in radii)
                if (Math.Abs((double)radius - accepted) < RingSpacingAu) return false;
            return true;
        }

        /// <summary>
        /// Walks a candidate radius outward from the first grid step. Each pass moves it to just
        /// past the farthest band or ring that blocks it. The candidate is accepted when nothing
        /// blocks, and the next one starts one ring spacing further out. On failure, obstacle names
        /// the last thing that pushed the candidate.
        /// </summary>
        private static bool FillEarliest(
            List<float> radii, IReadOnlyList<CombatRadialBand> occupied, double maxRadius,
            out float required, out string obstacle)
        {
            // One grid step of 1/40000 AU, the smallest positive radius allowed.
            required = RoundOutward(0.000025);
            int obstacleId = 0;
            float acceptedRing = -1f;
            while (radii.Count < SlotCount)
            {
                if (required > maxRadius)
                {
                    obstacle = acceptedRing >= 0f
                        ? FormattableString.Invariant($"the reserved hive ring at {acceptedRing:F4} AU")
                        : obstacleId != 0 ? "astro " + obstacleId : "the host centre";
                    return false;
                }
                double next = required;
                foreach (CombatRadialBand band in occupied)
                {
                    // Example: band 1.0 to 1.5 with candidate 1.3 fails clearance, so next becomes
                    // 1.5 + 0.2751 = 1.7751.
                    if (band.AvailableAt(required) < BodyClearanceAu && band.OuterAu + BodyClearanceAu > next)
                    {
                        next = band.OuterAu + BodyClearanceAu;
                        obstacleId = band.AstroId;
                        acceptedRing = -1f;
                    }
                }
                for (int i = 0; i < radii.Count; i++)
                {
                    if (Math.Abs((double)required - radii[i]) < RingSpacingAu && radii[i] + RingSpacingAu > next)
                    {
                        next = radii[i] + RingSpacingAu;
                        acceptedRing = radii[i];
                    }
                }
                // After a jump the loop tests the new position again, since it may fall inside
                // another band or ring.
                if (next > required) { required = RoundOutward(next); continue; }
                radii.Add(required);
                // Recorded so that a later overflow past maxRadius reports the last accepted ring
                // as the obstacle.
                acceptedRing = required;
                required = RoundOutward(required + RingSpacingAu);
            }
            obstacle = null;
            return true;
        }

        /// <summary>
        /// Rounds up to the 1/40000 AU grid. If the float conversion lands below the value, it
        /// takes the next step, so the result is never inward of the input. Example: 1.7751 × 40000
        /// = 71004 steps, which gives 1.7751.
        /// </summary>
        private static float RoundOutward(double value)
        {
            double steps = Math.Ceiling(value * 40000.0);
            float rounded = (float)(steps / 40000.0);
            return rounded >= value ? rounded : (float)((steps + 1.0) / 40000.0);
        }

        internal static void ValidateFrozen(int hostId, CombatHiveOrbit[] orbits)
        {
            if (orbits == null || orbits.Length != SlotCount)
                throw Invalid(hostId, 0, "A combat contract needs exactly eight native slots.");
            double previous = 0;
            for (int i = 0; i < SlotCount; i++)
            {
                CombatHiveOrbit orbit = orbits[i];
                // The negated comparisons also reject NaN. 44.7374 is NativeLocalReachAu minus
                // BoundaryReserveAu, and radii must rise by at least RingSpacingAu per slot.
                if (!(orbit.RadiusAu > 0f) || !(orbit.RadiusAu <= 44.7374)
                    || (i > 0 && orbit.RadiusAu - previous < RingSpacingAu)
                    || !(orbit.InclinationDegrees >= -90f && orbit.InclinationDegrees <= 90f)
                    || !(orbit.LongitudeDegrees >= 0f && orbit.LongitudeDegrees <= 360f)
                    || !(orbit.PhaseDegrees >= 0f && orbit.PhaseDegrees <= 360f)
                    || !double.IsFinite(orbit.PeriodSeconds) || orbit.PeriodSeconds <= 0)
                    throw Invalid(hostId, i, "The frozen orbit, phase or spacing is invalid.");
                previous = orbit.RadiusAu;
            }
        }

        internal static TitanWorldsGenerationException Invalid(int hostId, int slot, string reason)
        {
            // The slot index is shown one-based in the message.
            return new TitanWorldsGenerationException("Dark Fog layout",
                $"host {hostId}, hive slot {slot + 1}", reason);
        }
    }
}
