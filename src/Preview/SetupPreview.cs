/*
 * Turns a frozen GalaxySnapshot into a preview that callers only read. FromSnapshot walks each
 * star and its bodies once to build per-body OrbitPreview records, per-star SystemPreview tallies,
 * galaxy-wide type counts and two radius histograms. It then hands the finished systems to
 * PreviewHighlights, which makes a second pass to pick the birth system, the largest rocky bodies,
 * the parent with the most moons and the range of primary counts outside the birth system.
 * Astrophysical contracts are paired with stars and bodies by array position, not by id. The
 * remaining small classes just carry values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TitanWorlds.Models;

namespace TitanWorlds.Preview;

/// <summary>
/// Galaxy summary tabulated from a frozen proposed snapshot.
/// </summary>
public sealed class GalaxyPreview
{
    /// <summary>
    /// Holds the result of Clone on the snapshot's master. CopyMaster returns another Clone on each
    /// call, or null when the snapshot had no master.
    /// </summary>
    MasterDesign _master;

    /// <summary>
    /// The private constructor leaves FromSnapshot as the only way to build a preview.
    /// </summary>
    GalaxyPreview() { }

    public int StarCount { get; private set; }
    public bool VirtualAnchor { get; private set; }
    public bool Expanded { get; private set; }
    public bool UsesAstrophysicalRules { get; private set; }
    public bool UsesNaturalLayout { get; private set; }
    /// <summary>
    /// A gas moon counts once, under Moons. GasGiantBodies and IceGiantBodies are subsets of
    /// GasGiants and are not added again.
    /// </summary>
    public int TotalBodies => TerrestrialPrimaries + GasGiants + Moons;
    public int TerrestrialPrimaries { get; private set; }
    public int GasGiants { get; private set; }
    /// <summary>
    /// A gas primary with no gas items is classed Unknown and falls into neither subset, so
    /// GasGiantBodies plus IceGiantBodies can be less than GasGiants.
    /// </summary>
    public int GasGiantBodies { get; private set; }
    public int IceGiantBodies { get; private set; }
    public int Moons { get; private set; }
    public IReadOnlyList<RadiusCount> Sizes { get; private set; }
    public IReadOnlyList<CategoryRadiusCount> CategorySizes { get; private set; }
    public IReadOnlyList<SystemPreview> Systems { get; private set; }
    public PreviewHighlights Highlights { get; private set; }

    /// <summary>Clone the frozen Designer draft, not the Birth System.</summary>
    public MasterDesign CopyMaster() => _master?.Clone();

    internal string MasterStartBlockReason { get; private set; }
    internal CentralMultiStarContract Central { get; private set; }
    internal GalacticCentralContract Galactic { get; private set; }
    /// <summary>Multiplicity-count buckets by member = 2..7 (assigned systems only).</summary>
    internal int[] MultiplicityCounts { get; private set; }
    internal int PhysicalStars { get; private set; }

    /// <summary>
    /// Throws only on a null snapshot. Null Stars or Planets arrays are treated as empty, and null
    /// entries are skipped.
    /// </summary>
    public static GalaxyPreview FromSnapshot(GalaxySnapshot snapshot)
    {
        if (snapshot is null) throw new ArgumentNullException(nameof(snapshot));

        // UsesAstrophysicalRules is true whenever the contract array exists, even if it is shorter
        // than Stars.
        var preview = new GalaxyPreview
        {
            StarCount = snapshot.StarCount,
            _master = snapshot.Master?.Clone(),
            MasterStartBlockReason = snapshot.MasterStartBlockReason,
            Central = snapshot.Central,
            Galactic = snapshot.Galactic,
            VirtualAnchor = snapshot.VirtualAnchor,
            Expanded = snapshot.Expanded,
            UsesAstrophysicalRules = snapshot.AstrophysicalSystems != null,
            UsesNaturalLayout = snapshot.UsesNaturalLayout
        };
        // Same source as §5's total, so a partial galaxy cannot emit two
        // different truths: only assigned members count toward buckets 2..7.
        if (snapshot.Galactic != null)
            (preview.MultiplicityCounts, preview.PhysicalStars) =
                snapshot.Galactic.CountMembers();
        // Radii are rounded to three decimals so that near-equal values share a bucket: 0.9996 and
        // 1.00049 both land in 1.0. SortedDictionary makes Sizes come out in ascending radius
        // order.
        var radii = new SortedDictionary<double, int>();
        // Keys sort by category, then primaries before moons (false before true), then radius, and
        // CategorySizes keeps that order.
        var categories = new SortedDictionary<
            (PlanetSizeCategory Category, bool IsMoon, double Radius),
            int>();
        var stars = snapshot.Stars ?? Array.Empty<StarSnapshot>();
        // Distances are measured from the first array entry, whichever star that is. If that entry
        // is null, every DistanceLy stays 0.
        StarSnapshot origin = stars.Length > 0 ? stars[0] : null;
        var systems = new List<SystemPreview>(stars.Length);

        // The index s, not the star id, selects the astrophysical contract. Skipping a null star
        // still advances s, so later stars stay aligned with their own contracts.
        for (var s = 0; s < stars.Length; s++)
        {
            StarSnapshot star = stars[s];
            if (star is null) continue;
            // A contract array shorter than Stars leaves the later stars with a null contract.
            StarContract astro = snapshot.AstrophysicalSystems != null &&
                                 s < snapshot.AstrophysicalSystems.Length
                ? snapshot.AstrophysicalSystems[s] : null;

            var planets = star.Planets ?? Array.Empty<PlanetSnapshot>();
            var orbits = new List<OrbitPreview>(planets.Length);
            for (var p = 0; p < planets.Length; p++)
            {
                PlanetSnapshot planet = planets[p];
                if (planet is null) continue;
                // The frozen body is the radius truth: matched by design order.
                BodyContract frozen = astro?.Bodies != null && p < astro.Bodies.Length
                    ? astro.Bodies[p] : null;
                var orbit = new OrbitPreview(planet, snapshot.BirthPlanetId, frozen);
                orbits.Add(orbit);
                // Moons are checked before gas, so a gas moon adds to Moons and not to GasGiants.
                if (orbit.IsMoon) preview.Moons++;
                else if (orbit.IsGas)
                {
                    preview.GasGiants++;
                    if (orbit.SizeCategory == PlanetSizeCategory.GasGiant)
                        preview.GasGiantBodies++;
                    else if (orbit.SizeCategory == PlanetSizeCategory.IceGiant)
                        preview.IceGiantBodies++;
                }
                else preview.TerrestrialPrimaries++;

                // Both histograms share the same rounded radius, so their bucket boundaries agree.
                double rounded = Math.Round(orbit.Radius, 3);
                radii.TryGetValue(rounded, out int count);
                radii[rounded] = count + 1;
                var key = (orbit.SizeCategory, orbit.IsMoon, rounded);
                categories.TryGetValue(key, out int categoryCount);
                categories[key] = categoryCount + 1;
            }

            // A star counts as one member unless MemberFeatures overwrites it. That call happens
            // when Galactic data exists, or for star id 1 when only Central data exists.
            int members = 1;
            StarmapStarFeatureFlags features = StarmapFinderEngine.ClassifyStar(
                star.Type, star.SpectralType);
            // Galaxy preview reads only the RESOLVED record (Systems[sysId]).
            if (snapshot.Galactic != null ||
                (star.Id == 1 && snapshot.Central != null))
                features |= MemberFeatures(snapshot, star.Id, out members);
            systems.Add(new SystemPreview(star, origin, orbits, astro, features, members));
        }

        // Each list is filled through a cast and then replaced by its read-only wrapper, so the
        // public property never exposes a mutable List.
        preview.Sizes = new List<RadiusCount>(radii.Count);
        foreach (var entry in radii)
            ((List<RadiusCount>)preview.Sizes).Add(
                new RadiusCount(entry.Key, entry.Value));
        preview.Sizes = ((List<RadiusCount>)preview.Sizes).AsReadOnly();
        preview.CategorySizes = new List<CategoryRadiusCount>(categories.Count);
        foreach (var entry in categories)
            ((List<CategoryRadiusCount>)preview.CategorySizes).Add(
                new CategoryRadiusCount(
                    entry.Key.Category, entry.Key.IsMoon, entry.Key.Radius, entry.Value));
        preview.CategorySizes =
            ((List<CategoryRadiusCount>)preview.CategorySizes).AsReadOnly();
        preview.Systems = systems.AsReadOnly();
        // Highlights are built last because they need the completed Systems list.
        preview.Highlights = new PreviewHighlights(preview.Systems, snapshot.BirthStarId);
        return preview;
    }

    /// <summary>The member record of a physical index id. Central truth for 1; Galactic otherwise.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static StarmapStarFeatureFlags MemberFeatures(GalaxySnapshot snapshot, int starId,
        out int members)
    {
        // A Galactic record is looked up only for ids 1 through Systems.Length. Star 1 falls back
        // to snapshot.Central when no resolved record or no resolved Central exists. The member
        // count takes the resolved Count, else the length of the central member array, else 1. The
        // flags OR together the classification of each central member, and no members means no
        // added flags.
        GalacticSystemContract resolved = snapshot.Galactic != null &&
            starId > 0 && starId <= snapshot.Galactic.Systems.Length
            ? snapshot.Galactic.ForHost(starId) : null;
        CentralMultiStarContract central = resolved?.Central ??
            (starId == 1 ? snapshot.Central : null);
        CentralStarMember[] starMembers = central?.Members;
        members = resolved?.Count ?? starMembers?.Length ?? 1;
        var flags = StarmapStarFeatureFlags.None;
        if (starMembers != null)
            foreach (var member in starMembers)
                flags |= StarmapFinderEngine.ClassifyStar(
                    member.Type.ToString(), member.Spectr.ToString());
        return flags;
    }
}

/// <summary>
/// One histogram bucket: a radius rounded to three decimals and the number of bodies that share it.
/// </summary>
public sealed class RadiusCount
{
    internal RadiusCount(double radius, int count)
    {
        Radius = radius;
        Count = count;
    }

    public double Radius { get; }
    public int Count { get; }
}

public sealed class CategoryRadiusCount
{
    internal CategoryRadiusCount(
        PlanetSizeCategory category,
        bool isMoon,
        double radius,
        int count)
    {
        Category = category;
        IsMoon = isMoon;
        Radius = radius;
        Count = count;
    }

    public PlanetSizeCategory Category { get; }
    public bool IsMoon { get; }
    public double Radius { get; }
    public int Count { get; }
}

public sealed class SystemPreview
{
    /// <summary>
    /// Counts moons by their ParentId, so MoonsOf answers in constant time for any parent.
    /// </summary>
    readonly Dictionary<int, int> _moonsByParent = new();

    internal SystemPreview(
        StarSnapshot star,
        StarSnapshot origin,
        List<OrbitPreview> bodies,
        StarContract astrophysical,
        StarmapStarFeatureFlags features,
        int memberCount)
    {
        StarId = star.Id;
        StarType = star.Type ?? string.Empty;
        Spectrum = star.SpectralType ?? string.Empty;
        Luminosity = star.Luminosity;
        // For star offsets (3, 4, 0) from the origin, the distance is 5. The origin star itself
        // gets 0, as does every star when there is no origin.
        if (origin != null)
        {
            double dx = star.X - origin.X, dy = star.Y - origin.Y, dz = star.Z - origin.Z;
            DistanceLy = Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        MemberCount = memberCount;
        StarFeatures = features;
        Bodies = bodies.AsReadOnly();
        Astrophysical = astrophysical;
        // Moons are tested first, so a gas moon counts in Moons and in its parent's tally but
        // never in Giants.
        foreach (OrbitPreview orbit in bodies)
        {
            if (orbit.IsMoon)
            {
                Moons++;
                _moonsByParent.TryGetValue(orbit.ParentId, out int count);
                _moonsByParent[orbit.ParentId] = count + 1;
            }
            else if (orbit.IsGas) Giants++;
            else RockyPrimaries++;
        }
    }

    public int StarId { get; }
    public string StarType { get; }
    public string Spectrum { get; }
    public double Luminosity { get; }
    public double DistanceLy { get; }
    public int MemberCount { get; }
    public StarmapStarFeatureFlags StarFeatures { get; }
    public IReadOnlyList<OrbitPreview> Bodies { get; }
    public int RockyPrimaries { get; }
    public int Giants { get; }
    public int Moons { get; }
    /// <summary>
    /// Returns 0 for ids with no moons, including ids that are not in this system.
    /// </summary>
    public int MoonsOf(int parentId)
    {
        return _moonsByParent.TryGetValue(parentId, out int count) ? count : 0;
    }

    internal StarContract Astrophysical { get; }
}

public sealed class OrbitPreview
{
    internal OrbitPreview(PlanetSnapshot body, int birthPlanetId, BodyContract frozen)
    {
        Id = body.Id;
        OrbitIndex = body.OrbitIndex;
        ParentId = body.ParentPlanetId;
        PlanetType = body.Type ?? string.Empty;
        ThemeId = body.Theme;
        Singularity = body.Singularity ?? string.Empty;
        SingularityFlags = StarmapFinderEngine.TryParseSingularityFlags(Singularity);
        SolarLuminosity = body.Luminosity;
        WaterItemId = body.WaterItemId;
        HasRareReserve = frozen != null && HasGuaranteedReserve(frozen);
        // Gas is detected by an exact, case-sensitive match on the body type string.
        IsGas = string.Equals(PlanetType, "Gas", StringComparison.Ordinal);
        // Moon status comes from OrbitAround, while ParentId comes from ParentPlanetId. Moon
        // tallies group by ParentId.
        IsMoon = body.OrbitAround > 0;
        // Requiring a positive birth id keeps a body with id 0 from matching an absent birth
        // planet.
        IsBirth = birthPlanetId > 0 && body.Id == birthPlanetId;
        Radius = body.RealRadius;
        // A gas body without gas items is Unknown and never reaches Classify.
        SizeCategory = IsGas && (body.GasItems == null || body.GasItems.Length == 0)
            ? PlanetSizeCategory.Unknown : SizeChoices.Classify(body.Type, body.GasItems);
        // SizeMultiplier is the radius divided by EffectiveRadius for the category, rounded to
        // three decimals: if EffectiveRadius returned 200, a radius of 250 gives 1.25. It stays
        // null for an invalid radius or an Unknown category.
        if (HasValidRadius(Radius) && SizeCategory != PlanetSizeCategory.Unknown)
            SizeMultiplier = Math.Round(
                Radius / SizeChoices.EffectiveRadius(SizeCategory, 2), 3);
        OrbitRadius = body.OrbitRadius;
        Inclination = body.OrbitInclination;
        WindStrength = body.WindStrength;
    }

    public int Id { get; }
    public int OrbitIndex { get; }
    public int ParentId { get; }
    public bool IsGas { get; }
    public bool IsMoon { get; }
    public bool IsBirth { get; }
    public double Radius { get; }
    public PlanetSizeCategory SizeCategory { get; }
    public double? SizeMultiplier { get; }
    public double OrbitRadius { get; }
    public double Inclination { get; }
    public double WindStrength { get; }

    /// <summary>The exact body type, not the size category.</summary>
    public string PlanetType { get; }
    /// <summary>Biome theme id.</summary>
    public int ThemeId { get; }
    public StarmapSingularityFlags SingularityFlags { get; }
    /// <summary>The raw Singularity enum string (empty for none).</summary>
    public string Singularity { get; }
    public double SolarLuminosity { get; }
    public int WaterItemId { get; }
    /// <summary>True when the frozen body carries a guaranteed compiled Evolution goal.</summary>
    public bool HasRareReserve { get; }

    /// <summary>
    /// Returns true as soon as any vein goal is Guaranteed. A null list gives false.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static bool HasGuaranteedReserve(BodyContract body)
    {
        if (body.EvolutionVeins != null)
            foreach (EvolutionVeinGoal goal in body.EvolutionVeins)
                if (goal.Guaranteed) return true;
        return false;
    }
    /// <summary>
    /// Accepts only positive finite values. Zero, negatives, NaN and infinities all fail.
    /// </summary>
    internal static bool HasValidRadius(double radius)
    {
        return radius > 0D && !double.IsNaN(radius) && !double.IsInfinity(radius);
    }
}

public sealed class PreviewHighlights
{
    internal PreviewHighlights(
        IReadOnlyList<SystemPreview> systems,
        int snapshotBirthStarId)
    {
        // The birth system is resolved first, so the loop below can leave it out of the primary
        // range. When none is found, birthStar is null and every system counts as peripheral.
        SystemPreview birth = FindBirthSystem(systems, snapshotBirthStarId);
        int? birthStar = birth?.StarId;
        HasBirthSystem = birth != null;
        BirthStarId = birthStar ?? 0;
        var galaxyRocky = new RockySelection();
        var birthRocky = new RockySelection();
        // The minimum and maximum track only non-birth systems. hasPrimarySystem lets the first
        // such system seed both values.
        int minPrimaries = 0, maxPrimaries = 0, maxPrimariesStarId = 0;
        bool hasPrimarySystem = false;
        MoonParentHighlight mostMoons = null;

        foreach (SystemPreview system in systems)
        {
            int starId = system.StarId;
            bool isBirthSystem = starId == birthStar;
            if (!isBirthSystem)
            {
                // Primaries = terrestrial + gas; moons have their own axis.
                int primaries = system.RockyPrimaries + system.Giants;
                if (!hasPrimarySystem || primaries < minPrimaries)
                    minPrimaries = primaries;
                // A tie on the maximum goes to the lower star id: if stars 5 and 3 both have 4
                // primaries, 3 is kept.
                if (!hasPrimarySystem || primaries > maxPrimaries ||
                    (primaries == maxPrimaries && starId < maxPrimariesStarId))
                {
                    maxPrimaries = primaries;
                    maxPrimariesStarId = starId;
                }
                hasPrimarySystem = true;
            }

            // Rocky selection looks at every body in Bodies, moons included, whenever its size
            // category is Rocky.
            foreach (OrbitPreview body in system.Bodies)
            {
                if (body.SizeCategory == PlanetSizeCategory.Rocky)
                {
                    galaxyRocky.Consider(starId, body, birthStar);
                    if (isBirthSystem) birthRocky.Consider(starId, body, birthStar);
                }

                // A tie in moon count goes to ComesFirst, which prefers the birth system, then the
                // lower star id, then the lower body id.
                int moons = system.MoonsOf(body.Id);
                if (moons > 0 && (mostMoons is null ||
                    moons > mostMoons.MoonCount ||
                    (moons == mostMoons.MoonCount &&
                     ComesFirst(birthStar, starId, body.Id, mostMoons.StarId,
                         mostMoons.BodyId))))
                    mostMoons = new MoonParentHighlight(starId, body, moons);
            }
        }

        GalaxyLargestRocky = galaxyRocky.Largest;
        BirthLargestRocky = birthRocky.Largest;
        // The two highlights count as the same body only when both star id and body id match.
        BirthAndGalaxyLargestSame = BirthLargestRocky != null &&
            GalaxyLargestRocky != null &&
            BirthLargestRocky.StarId == GalaxyLargestRocky.StarId &&
            BirthLargestRocky.BodyId == GalaxyLargestRocky.BodyId;
        HasUnknownRockySize = galaxyRocky.HasUnknownSize;
        BirthHasUnknownRockySize = birthRocky.HasUnknownSize;
        GalaxyRockyCount = galaxyRocky.Count;
        BirthRockyCount = birthRocky.Count;
        GalaxyOneXRockyCount = galaxyRocky.OneXCount;
        BirthOneXRockyCount = birthRocky.OneXCount;
        GalaxyLargestRockyTieCount = galaxyRocky.LargestTieCount;
        BirthLargestRockyTieCount = birthRocky.LargestTieCount;
        MostMoonsParent = mostMoons;
        PeripheralPrimaryRange = new PrimaryRangeHighlight(
            hasPrimarySystem, minPrimaries, maxPrimaries, maxPrimariesStarId);
        // BirthSummary stays null when no birth system was found.
        if (birth != null)
            BirthSummary = new SystemBirthSummary(birth, BirthRockyCount, BirthLargestRocky);
    }

    public bool HasBirthSystem { get; }
    public int BirthStarId { get; }
    public RockyHighlight BirthLargestRocky { get; }
    public RockyHighlight GalaxyLargestRocky { get; }
    public bool BirthAndGalaxyLargestSame { get; }
    public bool HasUnknownRockySize { get; }
    public bool BirthHasUnknownRockySize { get; }
    public int BirthRockyCount { get; }
    public int GalaxyRockyCount { get; }
    public int BirthOneXRockyCount { get; }
    public int GalaxyOneXRockyCount { get; }
    public int BirthLargestRockyTieCount { get; }
    public int GalaxyLargestRockyTieCount { get; }
    public MoonParentHighlight MostMoonsParent { get; }
    public PrimaryRangeHighlight PeripheralPrimaryRange { get; }
    public SystemBirthSummary BirthSummary { get; }

    /// <summary>
    /// Formats with up to three decimals in invariant culture and drops trailing zeros, so 2.0
    /// becomes "2×" and 1.25 becomes "1.25×". A missing, non-positive or non-finite radius or
    /// multiplier gives a dash.
    /// </summary>
    public static string FormatMultiplier(double? multiplier, double radius)
    {
        return OrbitPreview.HasValidRadius(radius) &&
               multiplier.HasValue &&
               OrbitPreview.HasValidRadius(multiplier.Value)
            ? multiplier.Value.ToString("0.###", CultureInfo.InvariantCulture) + "×"
            : "—";
    }

    /// <summary>
    /// The first system holding a body marked IsBirth wins at once. Failing that, it returns the
    /// last system whose id equals the snapshot's birth star id, or null if no system matches
    /// either way.
    /// </summary>
    static SystemPreview FindBirthSystem(
        IReadOnlyList<SystemPreview> systems,
        int snapshotBirthStarId)
    {
        SystemPreview snapshotBirthSystem = null;
        foreach (SystemPreview system in systems)
        {
            foreach (OrbitPreview body in system.Bodies)
                if (body.IsBirth) return system; // the planet, not the star, is the truth
            if (snapshotBirthStarId > 0 && system.StarId == snapshotBirthStarId)
                snapshotBirthSystem = system;
        }
        return snapshotBirthSystem;
    }

    /// <summary>
    /// An entry in the birth system beats one outside it. Within one star the lower body id wins,
    /// otherwise the lower star id. With no birth star, both sides are non-birth and only the ids
    /// decide.
    /// </summary>
    static bool ComesFirst(int? birthStarId, int starId, int bodyId,
        int otherStarId, int otherBodyId)
    {
        bool isBirth = starId == birthStarId;
        bool otherIsBirth = otherStarId == birthStarId;
        if (isBirth != otherIsBirth) return isBirth;
        if (starId == otherStarId) return bodyId < otherBodyId;
        return starId < otherStarId;
    }

    sealed class RockySelection
    {
        /// <summary>
        /// This value is meaningful only while Largest has a known size.
        /// </summary>
        double _largestRoundedRadius;

        public RockyHighlight Largest { get; private set; }
        public bool HasUnknownSize { get; private set; }
        public int Count { get; private set; }
        public int OneXCount { get; private set; }
        public int LargestTieCount { get; private set; }

        public void Consider(int starId, OrbitPreview body, int? birthStarId)
        {
            // Bodies of unknown size still add to Count.
            Count++;
            // A rock of unknown size stays countable, but cannot outrank a
            // rock whose size is known.
            if (body.SizeMultiplier is null || !OrbitPreview.HasValidRadius(body.Radius))
            {
                HasUnknownSize = true;
                // An unknown-size body can replace only nothing or another unknown-size body. A
                // known-size Largest is never replaced this way.
                if (Largest == null || (!Largest.SizeKnown &&
                    ComesFirst(birthStarId, starId, body.Id,
                        Largest.StarId, Largest.BodyId)))
                    Largest = new RockyHighlight(starId, body, sizeKnown: false);
                return;
            }
            // The multiplier is already rounded, so 1.0004 counts as 1×.
            if (body.SizeMultiplier == 1D) OneXCount++;

            // Rank by the rounded physical radius, not by the fitted multiplier.
            double rounded = Math.Round(body.Radius, 3);
            // The first known size replaces an unknown Largest whatever its radius and resets the
            // tie count. LargestTieCount stays 0 while only unknown sizes have been seen.
            if (Largest == null || !Largest.SizeKnown || rounded > _largestRoundedRadius)
            {
                _largestRoundedRadius = rounded;
                LargestTieCount = 1;
                Largest = new RockyHighlight(starId, body, sizeKnown: true);
            }
            else if (rounded == _largestRoundedRadius)
            {
                // Radii of 1.2 and 1.2004 both round to 1.2 and count as a tie of 2, and the
                // reported body is the one ComesFirst prefers.
                LargestTieCount++;
                if (ComesFirst(birthStarId, starId, body.Id,
                    Largest.StarId, Largest.BodyId))
                    Largest = new RockyHighlight(starId, body, sizeKnown: true);
            }
        }
    }
}

public sealed class RockyHighlight
{
    internal RockyHighlight(int starId, OrbitPreview body, bool sizeKnown)
    {
        StarId = starId;
        BodyId = body.Id;
        IsMoon = body.IsMoon;
        SizeCategory = body.SizeCategory;
        SizeKnown = sizeKnown;
        Radius = body.Radius;
        SizeMultiplier = body.SizeMultiplier;
    }

    public int StarId { get; }
    public int BodyId { get; }
    public bool IsMoon { get; }
    public PlanetSizeCategory SizeCategory { get; }
    public bool SizeKnown { get; }
    public double Radius { get; }
    public double? SizeMultiplier { get; }
}

public sealed class MoonParentHighlight
{
    internal MoonParentHighlight(int starId, OrbitPreview body, int moonCount)
    {
        StarId = starId;
        BodyId = body.Id;
        MoonCount = moonCount;
        SizeCategory = body.SizeCategory;
        IsMoon = body.IsMoon;
        Radius = body.Radius;
        SizeMultiplier = body.SizeMultiplier;
        // Uses the same known-size test that RockySelection applies.
        SizeKnown = SizeMultiplier.HasValue && OrbitPreview.HasValidRadius(Radius);
    }

    public int StarId { get; }
    public int BodyId { get; }
    public int MoonCount { get; }
    public PlanetSizeCategory SizeCategory { get; }
    public bool IsMoon { get; }
    public bool SizeKnown { get; }
    public double Radius { get; }
    public double? SizeMultiplier { get; }
}

public sealed class PrimaryRangeHighlight
{
    /// <summary>
    /// When hasPeripheralSystems is false, the minimum, maximum and star id are all 0.
    /// </summary>
    internal PrimaryRangeHighlight(
        bool hasPeripheralSystems,
        int minPrimaries,
        int maxPrimaries,
        int maxPrimariesStarId)
    {
        HasPeripheralSystems = hasPeripheralSystems;
        MinPrimaries = minPrimaries;
        MaxPrimaries = maxPrimaries;
        MaxPrimariesStarId = maxPrimariesStarId;
    }

    public bool HasPeripheralSystems { get; }
    public int MinPrimaries { get; }
    public int MaxPrimaries { get; }
    public int MaxPrimariesStarId { get; }
}

public sealed class SystemBirthSummary
{
    /// <summary>
    /// PrimaryCount excludes moons. RockyCount comes from the Rocky size selection, which includes
    /// rocky moons and leaves out rocky-type bodies whose category is not Rocky, so it can differ
    /// from RockyPrimaries.
    /// </summary>
    internal SystemBirthSummary(SystemPreview system, int rockyCount, RockyHighlight largestRocky)
    {
        StarId = system.StarId;
        PrimaryCount = system.RockyPrimaries + system.Giants;
        MoonCount = system.Moons;
        RockyCount = rockyCount;
        LargestRocky = largestRocky;
    }

    public int StarId { get; }
    public int PrimaryCount { get; }
    public int MoonCount { get; }
    public int RockyCount { get; }
    public RockyHighlight LargestRocky { get; }
}

public sealed class PreviewRequest
{
    /// <summary>
    /// Pairs frozen settings with a ReadyAt value. This class only stores the two.
    /// </summary>
    internal PreviewRequest(FrozenNewGameSettings settings, double readyAt)
    {
        Settings = settings;
        ReadyAt = readyAt;
    }

    public FrozenNewGameSettings Settings { get; }
    internal double ReadyAt { get; }
}
