/*
 * Settles orbit radii so that every body's surface clears its inner neighbour by SurfaceGap
 * runtime units. Moons are handled first: each parent's moons are pushed outward in input order
 * from the parent's surface, which gives every primary an envelope radius. Primaries are then
 * placed outward from the star surface using those envelopes. If the outermost envelope passes the
 * outer limit, a new layout is compressed toward its tightest packing, while restored orbits are
 * never moved and either pass the checks or throw.
 */
using System;
using System.Globalization;
using TitanWorlds.Validation;

namespace TitanWorlds.Generation
{
    /// <summary>
    /// ParentIndex is -1 for a primary. For a moon it is the index of an earlier primary in the
    /// same array. A moon's orbit is measured from its parent's centre, because it is checked
    /// against the parent's surface radius.
    /// </summary>
    internal readonly struct SizeOrbitBody
    {
        internal SizeOrbitBody(
            int id,
            int parentIndex,
            double surfaceRadius,
            float orbitRadiusAu)
        {
            Id = id;
            ParentIndex = parentIndex;
            SurfaceRadius = surfaceRadius;
            OrbitRadiusAu = orbitRadiusAu;
        }

        internal int Id { get; }
        internal int ParentIndex { get; }
        internal double SurfaceRadius { get; }
        internal float OrbitRadiusAu { get; }
    }

    internal static class SizeOrbitPlanner
    {
        /// <summary>The game's native length from AU-style orbit to runtime.</summary>
        internal const double UnitsPerAu = 40000d;
        /// <summary>Orbit clearance in runtime length units.</summary>
        internal const double SurfaceGap = 1000d;
        /// <summary>
        /// Runtime-unit slack used only when checking restored orbits.
        /// </summary>
        private const double LegacyRoundingTolerance = 0.01;

        /// <summary>
        /// Returns AU radii aligned with bodies. Moon radii stay relative to their parent. An
        /// infinite outerLimit, the default, never triggers fitting.
        /// </summary>
        internal static float[] Settle(
            int hostId,
            double starRadius,
            SizeOrbitBody[] bodies,
            bool restore,
            double outerLimit = double.PositiveInfinity)
        {
            // The negated comparison also rejects NaN.
            if (!(starRadius > 0d) || starRadius > float.MaxValue)
                throw new TitanWorldsGenerationException(
                    "Orbit clearance",
                    "star " + hostId,
                    "The stellar boundary must be finite, positive, and within the native radius range.");
            var result = new float[bodies.Length];
            var innerOuterEdge = new double[bodies.Length];
            var innerId = new int[bodies.Length];
            for (var index = 0; index < bodies.Length; index += 1)
            {
                var body = bodies[index];
                var parent = body.ParentIndex;
                // The negated comparisons also reject NaN. A parent must come earlier in the array
                // and must itself be a primary, so moons of moons are rejected.
                if (!(body.SurfaceRadius > 0d) || double.IsInfinity(body.SurfaceRadius) ||
                    !(body.OrbitRadiusAu > 0f) || float.IsInfinity(body.OrbitRadiusAu) ||
                    parent < -1 || parent >= index ||
                    (parent >= 0 && bodies[parent].ParentIndex != -1))
                    throw Invalid(
                        hostId,
                        body.Id,
                        "The generation input has an invalid size, orbit, or moon parent.");
                // A primary's envelope starts at its own surface radius and grows as each of its
                // moons is placed.
                if (parent == -1)
                {
                    innerOuterEdge[index] = body.SurfaceRadius;
                    innerId[index] = body.Id;
                    continue;
                }
                result[index] = Separate(
                    hostId,
                    body.Id,
                    body.SurfaceRadius,
                    body.OrbitRadiusAu,
                    innerOuterEdge[parent],
                    innerId[parent],
                    restore);
                // Example: a parent of radius 3000 and a moon of radius 500 at 0.1 AU (4000 units)
                // leave a gap of 500, below the minimum. The moon is moved to (3000 + 500 + 1000)
                // / 40000 = 0.1125 AU, and the envelope becomes 5000.
                innerOuterEdge[parent] =
                    result[index] * UnitsPerAu + body.SurfaceRadius;
                innerId[parent] = body.Id;
            }
            // The chain starts at the star surface. hostId * 100 identifies the star in error
            // messages.
            var previousEdge = starRadius;
            var previousId = hostId * 100;
            for (var index = 0; index < bodies.Length; index += 1)
            {
                var body = bodies[index];
                if (body.ParentIndex >= 0)
                    continue;
                result[index] = Separate(
                    hostId,
                    body.Id,
                    innerOuterEdge[index],
                    body.OrbitRadiusAu,
                    previousEdge,
                    previousId,
                    restore);
                // Each primary's envelope must clear the previous primary's envelope, and its own
                // envelope includes its moons.
                previousEdge = result[index] * UnitsPerAu + innerOuterEdge[index];
                previousId = body.Id;
            }
            // A new layout is scaled into the available span; restored
            // orbits fail instead.
            if (previousEdge > outerLimit)
            {
                if (restore)
                    throw OutsideLimit(hostId, previousId, previousEdge, outerLimit);
                FitPrimaryEnvelope(
                    hostId,
                    starRadius,
                    bodies,
                    innerOuterEdge,
                    result,
                    previousEdge,
                    outerLimit);
            }
            return result;
        }

        /// <summary>
        /// Compresses only primary orbits. Moons are relative and move with their parents. First
        /// the tightest packing is found; if even that passes the limit, it throws. Otherwise each
        /// primary's displacement above its packed minimum is scaled by one common factor. Separate
        /// is applied again in the second pass, because the minima were computed against packed
        /// predecessors and a scaled neighbour can still be too close.
        /// </summary>
        private static void FitPrimaryEnvelope(
            int hostId,
            double starRadius,
            SizeOrbitBody[] bodies,
            double[] radii,
            float[] orbits,
            double originalEdge,
            double limit)
        {
            var minimum = new float[bodies.Length];
            var edgeMinimum = starRadius;
            var currentId = hostId * 100;
            for (var index = 0; index < bodies.Length; index += 1)
            {
                if (bodies[index].ParentIndex >= 0)
                    continue;
                // float.Epsilon always fails the clearance test, so Separate returns the tightest
                // orbit that clears the packed predecessor.
                minimum[index] = Separate(
                    hostId,
                    bodies[index].Id,
                    radii[index],
                    float.Epsilon,
                    edgeMinimum,
                    currentId,
                    false);
                edgeMinimum = minimum[index] * UnitsPerAu + radii[index];
                currentId = bodies[index].Id;
            }
            if (edgeMinimum > limit)
                throw OutsideLimit(hostId, currentId, edgeMinimum, limit);
            // The denominator is positive: this runs only when the original edge exceeds the
            // limit, and the packed edge does not. Example: packed edge 100000, original 300000
            // and limit 200004 give a scale of 0.5, so a primary with a 1 AU minimum at 3 AU moves
            // to 2 AU. The 4 units keep a margin below the limit.
            var scale = Math.Max(0d, (limit - edgeMinimum - 4d) /
                (originalEdge - edgeMinimum));
            edgeMinimum = starRadius;
            currentId = hostId * 100;
            for (var index = 0; index < bodies.Length; index += 1)
            {
                var body = bodies[index];
                if (body.ParentIndex >= 0)
                    continue;
                // Preserve each planet's natural displacement above the
                // lower bound; do not collapse all outer planets onto that
                // minimum.
                var proposed = (float)(minimum[index] +
                    ((double)orbits[index] - minimum[index]) * scale);
                orbits[index] = Separate(
                    hostId,
                    body.Id,
                    radii[index],
                    proposed,
                    edgeMinimum,
                    currentId,
                    false);
                edgeMinimum = orbits[index] * UnitsPerAu + radii[index];
                currentId = body.Id;
            }
            if (edgeMinimum > limit)
                throw OutsideLimit(
                    hostId,
                    currentId,
                    edgeMinimum,
                    limit);
        }

        private static TitanWorldsGenerationException OutsideLimit(
            int hostId,
            int bodyId,
            double required,
            double limit)
        {
            return Invalid(
                hostId,
                bodyId,
                FormattableString.Invariant(
                    $"The outer orbit including its moons needs {required / UnitsPerAu:F3} AU, with {limit / UnitsPerAu:F3} AU available after navigation and hive clearance. Reduce the occupied layout or change the seed."));
        }

        /// <summary>
        /// Adds the parent's orbit, the body's own orbit and its surface radius, all in AU.
        /// </summary>
        internal static double OuterEdgeAu(
            SizeOrbitBody body,
            float parentOrbitRadiusAu)
        {
            return parentOrbitRadiusAu + body.OrbitRadiusAu +
                body.SurfaceRadius / UnitsPerAu;
        }

        /// <summary>
        /// Returns the given orbit when its clearance already reaches 1000 units. For a new layout
        /// it returns the smallest float orbit that clears. Restored orbits are never moved; they
        /// must pass the checks or the method throws.
        /// </summary>
        private static float Separate(
            int hostId,
            int bodyId,
            double surfaceRadius,
            float orbitRadiusAu,
            double innerOuterEdge,
            int innerId,
            bool restore)
        {
            var clearance = Clearance(orbitRadiusAu, surfaceRadius, innerOuterEdge);
            const double RadialMinimum = 1000d;
            if (clearance >= RadialMinimum)
                return orbitRadiusAu;
            // This is the distance from the centre that the body's centre needs: the inner edge,
            // plus the body's radius, plus the gap.
            var requiredFromCoordinateOrigin =
                innerOuterEdge + surfaceRadius + SurfaceGap;
            if (restore)
            {
                // Restoring never moves an orbit. Accept a coordinate only
                // when the generated AU round trip is the only thing that
                // removed the intended clearance. Real overlaps remain fatal.
                var roundedRequirement = (float)((requiredFromCoordinateOrigin +
                    LegacyRoundingTolerance) / UnitsPerAu);
                if (clearance >= RadialMinimum - LegacyRoundingTolerance ||
                    (clearance > 0d && orbitRadiusAu == roundedRequirement))
                    return orbitRadiusAu;
                throw Invalid(
                    hostId,
                    bodyId,
                    "The frozen orbit leaves " +
                    clearance.ToString("F2", CultureInfo.InvariantCulture) +
                    " " + string.Format("units to astro {0}. This orbit requires {1} units of radial surface clearance.", innerId, SurfaceGap));
            }
            // Converting to float can round just below the required distance. Stepping the bit
            // pattern up by one moves a positive finite float to the next larger representable
            // value, which restores the clearance.
            var adjusted = (float)(requiredFromCoordinateOrigin / UnitsPerAu);
            if (Clearance(adjusted, surfaceRadius, innerOuterEdge) < SurfaceGap)
                adjusted = BitConverter.Int32BitsToSingle(
                    BitConverter.SingleToInt32Bits(adjusted) + 1);
            if (!float.IsFinite(adjusted) ||
                Clearance(adjusted, surfaceRadius, innerOuterEdge) < SurfaceGap)
                throw Invalid(
                    hostId,
                    bodyId,
                    $"No native orbit radius clears astro {innerId} by {SurfaceGap:G} units.");
            return adjusted;
        }

        /// <summary>
        /// Negative results mean the surfaces overlap.
        /// </summary>
        private static double Clearance(
            float orbitRadiusAu,
            double surfaceRadius,
            double innerOuterEdge)
        {
            return orbitRadiusAu * UnitsPerAu - surfaceRadius - innerOuterEdge;
        }

        private static TitanWorldsGenerationException Invalid(
            int hostId,
            int bodyId,
            string reason)
        {
            return new TitanWorldsGenerationException(
                "Orbit clearance",
                $"star {hostId}, planet {bodyId}",
                reason);
        }
    }
}
