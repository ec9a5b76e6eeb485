/*
 * Turns a GalaxySnapshot into a read-only summary. FromSnapshot is the only way to build one: it
 * copies the flags and contracts, clones the master design, and walks every star's planets once.
 * On that walk it wraps each planet in an OrbitPreview, counts the bodies by kind, and buckets
 * them by rounded radius. The sorted buckets make Sizes come out ordered by radius, and
 * CategorySizes by category, then moon flag, then radius. Each star becomes a SystemPreview that
 * keeps its own counts and a tally of moons per parent.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Models;

namespace TitanWorlds.Preview;

/// <summary>
/// UI-independent summary of a galaxy snapshot: star and body counts, radius distributions, and per-system previews.
/// </summary>
public sealed class GalaxyPreview
{
    /// <summary>
    /// The preview keeps a private clone, and CopyMaster hands out a fresh clone on each call, so
    /// callers cannot change the stored design.
    /// </summary>
    private MasterDesign? _master;

    private GalaxyPreview() { }

    public int StarCount { get; private set; }

    public bool VirtualAnchor { get; private set; }

    public bool Expanded { get; private set; }

    public bool UsesAstrophysicalRules { get; private set; }

    public bool UsesNaturalLayout { get; private set; }

    /// <summary>
    /// Derived from the three counts that FromSnapshot fills, so it always equals the number of
    /// bodies walked.
    /// </summary>
    public int TotalBodies => TerrestrialPrimaries + GasGiants + Moons;

    public int TerrestrialPrimaries { get; private set; }

    public int GasGiants { get; private set; }

    /// <summary>Gas giants of the gas-giant size category, excluding ice giants.</summary>
    public int GasGiantBodies { get; private set; }

    public int IceGiantBodies { get; private set; }

    public int Moons { get; private set; }

    public IReadOnlyList<RadiusCount> Sizes { get; private set; }

    public IReadOnlyList<CategoryRadiusCount> CategorySizes { get; private set; }

    public IReadOnlyList<SystemPreview> Systems { get; private set; }

    public MasterDesign? CopyMaster() => _master?.Clone();

    internal string? MasterStartBlockReason { get; private set; }

    internal CentralMultiStarContract? Central { get; private set; }

    internal GalacticCentralContract? Galactic { get; private set; }

    internal int[]? MultiplicityCounts { get; private set; }

    internal int PhysicalStars { get; private set; }

    public static GalaxyPreview FromSnapshot(GalaxySnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));

        var preview = new GalaxyPreview
        {
            StarCount = snapshot.StarCount,
            _master = snapshot.Master?.Clone(),
            MasterStartBlockReason = snapshot.MasterStartBlockReason,
            Central = snapshot.Central,
            Galactic = snapshot.Galactic,
            VirtualAnchor = snapshot.VirtualAnchor,
            Expanded = snapshot.Expanded,
            UsesAstrophysicalRules = snapshot.AstrophysicalSystems is not null,
            UsesNaturalLayout = snapshot.UsesNaturalLayout,
        };
        // When the snapshot has no galactic contract, MultiplicityCounts stays null and
        // PhysicalStars stays 0.
        if (snapshot.Galactic is { } galactic) (preview.MultiplicityCounts, preview.PhysicalStars) = galactic.CountMembers();

        var sizeBuckets = new SortedDictionary<double, int>();
        var categoryBuckets = new SortedDictionary<(PlanetSizeCategory Category, bool IsMoon, double Radius), int>();
        // AstrophysicalSystems is read with the same index s, so when it is present it must have
        // at least as many entries as Stars.
        var systems = new SystemPreview[snapshot.Stars.Length];
        for (int s = 0; s < systems.Length; s++)
        {
            var source = snapshot.Stars[s];
            var bodies = new OrbitPreview[source.Planets.Length];
            for (int i = 0; i < bodies.Length; i++)
            {
                var body = new OrbitPreview(source.Planets[i], snapshot.BirthPlanetId);
                bodies[i] = body;
                // The moon test comes first, so a gas moon counts as a moon. A gas body in neither
                // giant category raises GasGiants but neither sub-count.
                if (body.IsMoon) preview.Moons++;
                else if (body.IsGas)
                {
                    preview.GasGiants++;
                    if (body.SizeCategory == PlanetSizeCategory.GasGiant) preview.GasGiantBodies++;
                    else if (body.SizeCategory == PlanetSizeCategory.IceGiant) preview.IceGiantBodies++;
                }
                else preview.TerrestrialPrimaries++;

                // Rounding to three decimals merges nearly equal radii: 1.0004 and 0.9996 both
                // become 1.0 and share one bucket.
                double rounded = Math.Round(body.Radius, 3);
                // If the key is missing, TryGetValue leaves count at 0, so a new radius starts at
                // 1.
                sizeBuckets.TryGetValue(rounded, out int count);
                sizeBuckets[rounded] = count + 1;
                // The tuple key orders by category, then by moon flag, then by radius, and the
                // list below keeps that order.
                var categoryKey = (body.SizeCategory, body.IsMoon, rounded);
                categoryBuckets.TryGetValue(categoryKey, out int categoryCount);
                categoryBuckets[categoryKey] = categoryCount + 1;
            }

            systems[s] = new SystemPreview(source.Id, source.SpectralType, bodies, snapshot.AstrophysicalSystems?[s]);
        }

        var counts = new List<RadiusCount>(sizeBuckets.Count);
        foreach (var pair in sizeBuckets) counts.Add(new RadiusCount(pair.Key, pair.Value));
        preview.Sizes = counts.AsReadOnly();
        var categoryCounts = new List<CategoryRadiusCount>(categoryBuckets.Count);
        foreach (var pair in categoryBuckets) categoryCounts.Add(new CategoryRadiusCount(pair.Key.Category, pair.Key.IsMoon, pair.Key.Radius, pair.Value));
        preview.CategorySizes = categoryCounts.AsReadOnly();
        preview.Systems = Array.AsReadOnly(systems);
        return preview;
    }
}

public sealed class RadiusCount
{
    internal RadiusCount(double radius, int count) { Radius = radius; Count = count; }
    public double Radius { get; }
    public int Count { get; }
}

public sealed class CategoryRadiusCount
{
    internal CategoryRadiusCount(PlanetSizeCategory category, bool isMoon, double radius, int count) { Category = category; IsMoon = isMoon; Radius = radius; Count = count; }
    public PlanetSizeCategory Category { get; }
    public bool IsMoon { get; }
    public double Radius { get; }
    public int Count { get; }
}

public sealed class SystemPreview
{
    private readonly Dictionary<int, int> _moonsByParent = new();

    internal SystemPreview(int starId, string spectrum, OrbitPreview[] bodies, StarContract? astrophysical = null)
    {
        StarId = starId;
        Spectrum = spectrum;
        Bodies = Array.AsReadOnly(bodies);
        Astrophysical = astrophysical;

        // Uses the same moon-first order as FromSnapshot, so these per-system counts add up to the
        // galaxy-wide totals.
        foreach (var body in bodies)
        {
            if (body.IsMoon)
            {
                Moons++;
                // Moons are tallied by ParentId for MoonsOf; the parent body itself is never
                // looked up.
                _moonsByParent.TryGetValue(body.ParentId, out int count);
                _moonsByParent[body.ParentId] = count + 1;
            }
            else if (body.IsGas) Giants++;
            else RockyPrimaries++;
        }
    }

    public int StarId { get; }

    public string Spectrum { get; }

    public IReadOnlyList<OrbitPreview> Bodies { get; }

    public int RockyPrimaries { get; }

    public int Giants { get; }

    public int Moons { get; }

    /// <summary>
    /// A parent with no moons, or an unknown id, gives 0 rather than throwing.
    /// </summary>
    public int MoonsOf(int parentId) => _moonsByParent.TryGetValue(parentId, out int count) ? count : 0;

    internal StarContract? Astrophysical { get; }
}
