/*
 * Turns proposed orbit radii into radii that leave at least SurfaceGap units between neighbouring
 * surfaces, working in game units at 40,000 per AU. Settle first walks each parent's moons outward
 * from the parent's surface, growing that parent's outer edge to cover its outermost moon. It then
 * spaces the primaries outward from the star's surface using those grown edges. When generating, a
 * system beyond outerLimit is compressed toward its tightest packing. When restoring, orbits are
 * only checked, and any that fail throw instead of moving.
 */
using System;
using TitanWorlds.Validation;

namespace TitanWorlds.Generation;

/// <summary>One Planet Generator body in rotation order within its local orbit.</summary>
internal readonly struct SizeOrbitBody
{
    /// <summary>
    /// ParentIndex is an index into the body array, -1 for a primary; a moon's OrbitRadiusAu is
    /// measured from its parent's centre.
    /// </summary>
    internal SizeOrbitBody(int id, int parentIndex, double surfaceRadius, float orbitRadiusAu)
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

/// <summary>
/// Converts gameplay surface spacing to native centre-to-centre orbit radii.
/// A moon orbits its parent, whose companions sit in the primary's orbit.
/// </summary>
internal static class SizeOrbitPlanner
{
    internal const double UnitsPerAu = 40_000d;
    internal const double SurfaceGap = 1_000d;
    private const double LegacyRoundingTolerance = 0.01;

    /// <summary>
    /// A parent must come before its moons, and a moon cannot be a parent. The returned radii are
    /// in the input order.
    /// </summary>
    internal static float[] Settle(int hostId, double starRadius, SizeOrbitBody[] bodies,
        bool restore, double outerLimit = double.PositiveInfinity)
    {
        if (!(starRadius > 0) || starRadius > float.MaxValue)
        {
            throw new TitanWorldsGenerationException(
                "Orbit clearance", $"star {hostId}",
                "The stellar boundary must be finite, positive, and within the native radius range.");
        }

        int count = bodies.Length;
        float[] orbits = new float[count];
        double[] parentOuter = new double[count];
        int[] parentId = new int[count];
        for (int i = 0;i < count;i++)
        {
            SizeOrbitBody body = bodies[i];
            int parent = body.ParentIndex;
            // Writing the tests as !(x > 0) also rejects NaN.
            if (!(body.SurfaceRadius > 0) || double.IsInfinity(body.SurfaceRadius)
                || !(body.OrbitRadiusAu > 0) || float.IsInfinity(body.OrbitRadiusAu)
                || parent < -1 || parent >= i || (parent >= 0 && bodies[parent].ParentIndex != -1))
            {
                throw Invalid(hostId, body.Id, "The generation input has an invalid size, orbit, or moon parent.");
            }
            if (parent == -1)
            {
                // A primary's envelope starts at its own surface; the id only names the innermost
                // neighbour in error messages.
                parentOuter[i] = body.SurfaceRadius;
                parentId[i] = body.Id;
            }
            else
            {
                orbits[i] = Separate(hostId, body.Id, body.SurfaceRadius, body.OrbitRadiusAu,
                    parentOuter[parent], parentId[parent], restore);
                // The envelope becomes this moon's far edge, so the next moon must clear it.
                // Example: parent radius 200, moon radius 100, proposed 0.02 AU (800 units) clears
                // only 500, so the moon moves to 1300 units (0.0325 AU) and the envelope becomes
                // 1400.
                parentOuter[parent] = orbits[i] * UnitsPerAu + body.SurfaceRadius;
                parentId[parent] = body.Id;
            }
        }

        double innerOuter = starRadius;
        // The star is named by its host id times 100 in error messages.
        int innerId = hostId * 100;
        for (int i = 0;i < count;i++)
        {
            SizeOrbitBody body = bodies[i];
            if (body.ParentIndex < 0)
            {
                orbits[i] = Separate(hostId, body.Id, parentOuter[i], body.OrbitRadiusAu,
                    innerOuter, innerId, restore);
                // The edge passed outward includes this primary's moons through its envelope.
                innerOuter = orbits[i] * UnitsPerAu + parentOuter[i];
                innerId = body.Id;
            }
        }
        // outerLimit defaults to infinity, so this limit applies only when a caller passes one.
        if (innerOuter > outerLimit)
        {
            if (restore)
            {
                throw OutsideLimit(hostId, innerId, innerOuter, outerLimit);
            }
            FitPrimaryEnvelope(hostId, starRadius, bodies, parentOuter, orbits,
                innerOuter, outerLimit);
        }
        return orbits;
    }

    /// <summary>
    /// radii holds the envelopes from Settle. A float.Epsilon proposal makes Separate return each
    /// primary's tightest orbit; if even that packing passes the limit, it throws.
    /// </summary>
    private static void FitPrimaryEnvelope(int hostId, double starRadius,
        SizeOrbitBody[] bodies, double[] radii, float[] orbits, double originalEdge, double limit)
    {
        float[] contractedOrbits = new float[bodies.Length];
        double innerOuter = starRadius;
        int innerId = hostId * 100;
        for (int i = 0;i < bodies.Length;i++)
        {
            if (bodies[i].ParentIndex < 0)
            {
                contractedOrbits[i] = Separate(hostId, bodies[i].Id, radii[i],
                    float.Epsilon, innerOuter, innerId, restore: false);
                innerOuter = contractedOrbits[i] * UnitsPerAu + radii[i];
                innerId = bodies[i].Id;
            }
        }
        if (innerOuter > limit)
        {
            throw OutsideLimit(hostId, innerId, innerOuter, limit);
        }

        double available = limit - innerOuter - 4d;
        double required = originalEdge - innerOuter;
        // Example: packed edge 100,000, original 300,000, limit 200,000 give scale 99,996 /
        // 200,000, about 0.5, so each orbit moves about halfway from its packed value to its
        // proposal.
        double scale = Math.Max(0d, available / required);

        innerOuter = starRadius;
        innerId = hostId * 100;
        for (int i = 0;i < bodies.Length;i++)
        {
            if (bodies[i].ParentIndex < 0)
            {
                float minimum = contractedOrbits[i];
                float compressed = (float)(minimum + ((double)orbits[i] - minimum) * scale);
                // Separate runs again because inner primaries may have moved outward, which can
                // raise the minimum for this one.
                orbits[i] = Separate(hostId, bodies[i].Id, radii[i], compressed,
                    innerOuter, innerId, restore: false);
                innerOuter = orbits[i] * UnitsPerAu + radii[i];
                innerId = bodies[i].Id;
            }
        }
        if (innerOuter > limit)
        {
            throw OutsideLimit(hostId, innerId, innerOuter, limit);
        }
    }

    private static TitanWorldsGenerationException OutsideLimit(int hostId, int bodyId,
        double required, double limit)
    {
        return Invalid(hostId, bodyId,
            FormattableString.Invariant($"The outer orbit including its moons needs {required / UnitsPerAu:F3} AU, with {limit / UnitsPerAu:F3} AU available after navigation and hive clearance. Reduce the occupied layout or change the seed."));
    }

    /// <summary>Outer edge of an orbit body, including a moon at the parent's orbit.</summary>
    internal static double OuterEdgeAu(SizeOrbitBody body, float parentOrbitRadiusAu)
    {
        // Example: parent at 1 AU, moon at 0.05 AU, moon radius 2000 units gives 1.1 AU.
        return (double)parentOrbitRadiusAu + body.OrbitRadiusAu + body.SurfaceRadius / UnitsPerAu;
    }

    private static float Separate(int hostId, int bodyId, double surfaceRadius,
        float orbitRadiusAu, double innerOuterEdge, int innerId, bool restore)
    {
        // A proposal that already clears by SurfaceGap is returned unchanged.
        double clearance = Clearance(orbitRadiusAu, surfaceRadius, innerOuterEdge);
        if (clearance >= SurfaceGap)
        {
            return orbitRadiusAu;
        }

        double exactRequired = innerOuterEdge + surfaceRadius + SurfaceGap;
        if (restore)
        {
            float saved = (float)((exactRequired + LegacyRoundingTolerance) / UnitsPerAu);
            // The legacy generator centred each moon on its predecessor plus its radius.
            // This saved exact value was accepted and copies were used on real clients.
            if (clearance >= 999.99 || (clearance > 0 && orbitRadiusAu == saved))
            {
                return orbitRadiusAu;
            }
            throw Invalid(hostId, bodyId, "The frozen orbit leaves " + clearance.ToString(
                "F2", System.Globalization.CultureInfo.InvariantCulture) +
                $" units to astro {innerId}. This orbit requires {SurfaceGap} units of radial surface clearance.");
        }

        // Rounding to float can land just inside the gap; one step up in the bit pattern gives the
        // next larger positive float.
        float adjusted = (float)(exactRequired / UnitsPerAu);
        if (Clearance(adjusted, surfaceRadius, innerOuterEdge) < SurfaceGap)
        {
            adjusted = BitConverter.Int32BitsToSingle(BitConverter.SingleToInt32Bits(adjusted) + 1);
        }
        if (!float.IsFinite(adjusted) || !(Clearance(adjusted, surfaceRadius, innerOuterEdge) >= SurfaceGap))
        {
            throw Invalid(hostId, bodyId,
                $"No native orbit radius clears astro {innerId} by {SurfaceGap} units.");
        }
        return adjusted;
    }

    private static double Clearance(float orbitRadiusAu, double surfaceRadius, double innerOuterEdge)
    {
        return orbitRadiusAu * UnitsPerAu - surfaceRadius - innerOuterEdge;
    }

    private static TitanWorldsGenerationException Invalid(int hostId, int bodyId, string reason)
    {
        return new TitanWorldsGenerationException(
            "Orbit clearance", $"star {hostId}, planet {bodyId}", reason);
    }
}
