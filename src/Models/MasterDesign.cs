/*
 * Describes a group of one to four stars as a binary tree of star leaves and orbit nodes, builds
 * default layouts, and checks and evaluates them. BuildHierarchy is the single gate. It validates
 * every star and orbit, links orbits to their children by ID, sums masses and reaches bottom-up
 * and returns the root. Clearance checks, central orbit fitting and position evaluation then walk
 * that root recursively. Central systems take generated masses, may widen separations on a clone
 * and derive periods from Kepler's law, while wide systems keep fixed periods and mass weights.
 * MasterDesignJson writes and reads the same fields, choosing field sets by mode, and leaves range
 * checks to BuildHierarchy.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using TitanWorlds.Diagnostics;
using TitanWorlds.Validation;

namespace TitanWorlds.Models;

/// <summary>One to four stars. With two to four members, they form a binary hierarchy whose
/// orbits are referenced by stable IDs. Central systems instead use compact orbits sized from
/// the generated stellar masses.</summary>
public sealed class MasterDesign
{
    public const int MinStars = 1, MaxStars = 4;
    /// <summary>
    /// Star IDs run 1 to 4 and orbit IDs 5 to 7, so both fit in one node table indexed by ID, and
    /// three orbits are enough to join four stars.
    /// </summary>
    public const int FirstOrbitId = 5, LastOrbitId = 7;
    public const double MinMassWeight = 0.5, MaxMassWeight = 2.0;
    public const double MinSeparationAu = 8.0, MaxSeparationAu = 100.0;
    public const double MinPeriodSeconds = 30000.0, MaxPeriodSeconds = 1200000.0;
    public const double MaxInclinationDegrees = 90.0, FullCircleDegrees = 360.0, MaxReachAu = 50.0;
    /// <summary>
    /// MinimumHostClearanceAu applies to wide systems. The central separation bounds limit compact
    /// systems that do not use galaxy-wide rules; galactic ones may go up to
    /// GalacticMaxSeparationAu.
    /// </summary>
    public const double MinimumHostClearanceAu = 0.25, CentralMinSeparationAu = 0.02, CentralMaxSeparationAu = 0.30;
    public const double GalacticMaxSeparationAu = 16.0;
    public const double CentralMinPeriodMultiplier = 1.0, CentralMaxPeriodMultiplier = 8.0;
    internal const double CentralMemberClearanceAu = 0.01;
    /// <summary>
    /// Gravity constant used by ResolvePeriods together with the generated masses and the
    /// separations.
    /// </summary>
    internal const double DspGravityConstant = 1.35385519905203820E-06;

    public MasterStar[] Stars;
    public MasterOrbit[] Orbits;
    /// <summary>
    /// Switches orbits from fixed periods to multipliers of a period derived from generated masses,
    /// and changes the accepted ranges, spectra and JSON fields.
    /// </summary>
    public bool IsCentral;
    public bool UsesGalaxyMultiplicity;
    public bool AutoFitCentralOrbits;
    internal bool UsesVariedSurface;
    /// <summary>
    /// Read from the first star's layout only; it is false when there are no stars or that layout
    /// is null.
    /// </summary>
    internal bool UsesAstrophysicalRules => Stars is not null && Stars.Length > 0
        && (Stars[0].Layout?.UsesAstrophysicalRules ?? false);

    /// <summary>
    /// Star IDs follow array order, and orbits always refer to stars by those IDs. For four unit
    /// weights, each 24 AU pair reaches 12 AU, and the 60 AU outer orbit reaches 12 + 60 × 2/4 = 42
    /// AU, under MaxReachAu.
    /// </summary>
    public static MasterDesign CreateTemplate(int starCount)
    {
        if (starCount is < MinStars or > MaxStars) throw new ArgumentOutOfRangeException(nameof(starCount));
        var design = new MasterDesign { Stars = new MasterStar[starCount], Orbits = new MasterOrbit[starCount - 1] };
        for (int index = 0; index < starCount; index++) design.Stars[index] = new MasterStar { Id = index + 1 };
        if (starCount >= 2) design.Orbits[0] = NewOrbit(5, 1, 2, 24.0, 120000.0);
        // Orbit 5 has mass 2 and reach 12, so with three stars, orbit 6 gives star 3 a reach of 60
        // × 2/3 = 40 AU.
        if (starCount == 3) design.Orbits[1] = NewOrbit(6, 5, 3, 60.0, 360000.0);
        if (starCount == 4) {
            design.Orbits[1] = NewOrbit(6, 3, 4, 24.0, 120000.0);
            design.Orbits[2] = NewOrbit(7, 5, 6, 60.0, 360000.0);
        }
        return design;
    }

    /// <summary>
    /// Each star and orbit is copied through its own Clone and null entries stay null, so
    /// validation and fitting can work on the copy.
    /// </summary>
    public MasterDesign Clone() => new() {
        Stars = Stars is null ? null : Array.ConvertAll(Stars, star => star?.Clone()),
        Orbits = Orbits is null ? null : Array.ConvertAll(Orbits, orbit => orbit?.Clone()),
        IsCentral = IsCentral,
        UsesGalaxyMultiplicity = UsesGalaxyMultiplicity,
        AutoFitCentralOrbits = AutoFitCentralOrbits,
        UsesVariedSurface = UsesVariedSurface
    };

    public static MasterDesign CreateNewTemplate(int starCount)
    {
        var design = CreateTemplate(starCount);
        // Every star gets its own freshly created generation profile.
        foreach (var star in design.Stars) star.Layout = P2Profile.CreateNewGeneration();
        return design;
    }

    public static MasterDesign CreateCentralTemplate(int starCount)
    {
        var design = CreateNewTemplate(starCount);
        if (starCount == 1) return design; // A single star stays a plain system.
        design.IsCentral = true;
        // Companions get M, K and M spectra while the first star keeps Vanilla, which
        // BuildHierarchy requires.
        design.Stars[1].Spectrum = MasterSpectrum.M;
        if (starCount >= 3) design.Stars[2].Spectrum = MasterSpectrum.K;
        if (starCount == 4) design.Stars[3].Spectrum = MasterSpectrum.M;
        // Both inner pairs are intentionally compact.
        foreach (var orbit in design.Orbits) {
            // An orbit is outer when one of its children is itself an orbit (ID 5 or more). With
            // three stars, orbit 5 gets 0.09 AU and orbit 6 gets 0.27 AU. That is exactly three
            // times the inner orbit, the minimum Measure accepts for central systems.
            bool outer = orbit.LeftId >= FirstOrbitId || orbit.RightId >= FirstOrbitId;
            orbit.SeparationAu = outer ? 0.27 : (starCount == 2 ? 0.10 : 0.09);
            // Central periods are derived later by ResolvePeriods, and BuildHierarchy demands zero
            // here.
            orbit.PeriodSeconds = 0.0;
        }
        return design;
    }

    public static MasterDesign CreateGalacticTemplate(int starCount)
    {
        var design = CreateCentralTemplate(starCount);
        design.UsesGalaxyMultiplicity = true;
        // Only multi-member designs become central, so a one-star galactic template keeps
        // automatic spacing off, as BuildHierarchy requires.
        design.AutoFitCentralOrbits = design.IsCentral;
        return design;
    }

    internal static MasterDesign CreateVariedSurfaceTemplate(int starCount)
    {
        var design = CreateGalacticTemplate(starCount);
        // The varied-surface flag is valid only on a galactic central design, so single stars skip
        // it; only the first star's layout takes the defaults.
        if (design.IsCentral) {
            design.UsesVariedSurface = true;
            ApplyVariedSurfaceDefaults(design.Stars[0].Layout);
        }
        return design;
    }

    internal static void ApplyVariedSurfaceDefaults(P2Profile layout)
    {
        layout.BodiesPerSystem = 15;
        layout.MoonsPerSystem = 6;
    }

    /// <summary>Validates without consuming random numbers or moving any object.</summary>
    public void Validate() => BuildHierarchy(null, UsesGalaxyMultiplicity);

    /// <summary>
    /// Works only for wide systems. It builds the hierarchy from mass weights and checks that there
    /// is one extent per star. It then returns the group's reach including host extents, and fails
    /// when any pair is closer than their extents plus MinimumHostClearanceAu.
    /// </summary>
    public double ValidateClearance(double[] hostExtentAu)
    {
        Require(!IsCentral, "master.stars", "This clearance check belongs to legacy wide systems.");
        HierarchyNode root = BuildHierarchy();
        ValidateExtents(hostExtentAu);
        return MeasureOccupiedReach(root, hostExtentAu, MinimumHostClearanceAu);
    }

    /// <summary>
    /// Works on a clone, so this design keeps its requested separations and zero periods; the
    /// clone's orbits come back through orbits with fitted separations and derived periods.
    /// Galactic designs build with adaptive checks and rely on FitCentralReach for spacing. Other
    /// central designs are already held to the three-times rule by Measure and only get the
    /// clearance check.
    /// </summary>
    internal OrbitEvaluator ResolveCentralOrbits(int seed, double[] masses, double[] stellarRadiiAu, out MasterOrbit[] orbits,
        out double criticalRadiusAu, out double outerEdgeAu, bool adaptOrbits = false, string hostLabel = null)
    {
        Require(IsCentral && masses is not null, "master.orbits", "Central orbits require the generated stellar masses.");
        MasterDesign design = Clone();
        HierarchyNode root = design.BuildHierarchy(masses, UsesGalaxyMultiplicity);
        design.ValidateExtents(stellarRadiiAu);
        outerEdgeAu = UsesGalaxyMultiplicity ? FitCentralReach(root, stellarRadiiAu, adaptOrbits, hostLabel ?? "Master system")
            : MeasureOccupiedReach(root, stellarRadiiAu, CentralMemberClearanceAu);
        // The lighter fraction is clamped at 0.10. For root masses 1 and 0.5, lighter = 0.333 and
        // the factor is 1.60 + 1.373 − 0.566 ≈ 2.41, so a 0.10 AU separation gives a critical
        // radius of about 0.24 AU.
        double lighter = Math.Max(0.10, Math.Min(root.Left.Mass, root.Right.Mass) / root.Mass);
        criticalRadiusAu = root.Orbit.SeparationAu
            * (1.60 + 4.12 * lighter - 5.09 * lighter * lighter);
        // Periods are derived after fitting because they depend on the final separations.
        ResolvePeriods(root);
        orbits = design.Orbits;
        return new OrbitEvaluator(root, seed);
    }

    /// <summary>
    /// Post-order walk: children are fitted first, so their reach and separation are final before
    /// the parent's minimum is computed. A node needs three times its widest child orbit or the
    /// children's reaches plus CentralMemberClearanceAu, whichever is larger; an inner orbit of
    /// 0.09 AU forces at least 0.27 AU. Automatic spacing raises a smaller request to that minimum,
    /// while manual spacing must already meet it. Either way the result must stay within
    /// GalacticMaxSeparationAu.
    /// </summary>
    private static double FitCentralReach(HierarchyNode node, double[] radii, bool automatic, string hostLabel)
    {
        if (node.Orbit is null) return radii[node.Id - 1];
        double left = FitCentralReach(node.Left, radii, automatic, hostLabel), right = FitCentralReach(node.Right, radii, automatic, hostLabel);
        double childOrbit = Math.Max(node.Left.Orbit?.SeparationAu ?? 0.0, node.Right.Orbit?.SeparationAu ?? 0.0);
        double needed = Math.Max(3.0 * childOrbit, left + right + CentralMemberClearanceAu);
        double requested = node.Orbit.SeparationAu;
        double actual = automatic ? Math.Max(requested, needed) : requested;
        // The 1e-12 tolerance lets a request that equals the minimum pass despite rounding.
        if (actual + 1e-12 < needed || actual > GalacticMaxSeparationAu)
            Require(false, $"{hostLabel}, {node.Path}.separationAu",
                string.Format(CultureInfo.InvariantCulture,
                    "Nodes {0} and {1} need {2:F4} AU; requested {3:F4} AU, available up to {4:F4} AU. Use at least {2:F4} AU or enable automatic spacing.",
                    node.Left.Id, node.Right.Id, needed, requested, GalacticMaxSeparationAu));
        // Writes into the orbit this node points to, which belongs to the clone made by
        // ResolveCentralOrbits.
        node.Orbit.SeparationAu = actual;
        return OccupiedReach(node, left, right);
    }
    /// <summary>
    /// Each child sits separation × (other mass / total) from the pair's barycenter; 0.1 AU with
    /// masses 1 and 0.5 puts them 0.033 and 0.067 AU out. Each side then adds its own reach to that
    /// distance.
    /// </summary>
    private static double OccupiedReach(HierarchyNode node, double left, double right) =>
        Math.Max(left + node.Orbit.SeparationAu * node.Right.Mass / node.Mass,
                 right + node.Orbit.SeparationAu * node.Left.Mass / node.Mass);
    /// <summary>
    /// Measures reach with the current separations and does not check or change them.
    /// </summary>
    private static double MeasureRadialReach(HierarchyNode node, double[] radii) =>
        node.Orbit is null ? radii[node.Id - 1]
            : OccupiedReach(node, MeasureRadialReach(node.Left, radii), MeasureRadialReach(node.Right, radii));
    /// <summary>
    /// Applies Kepler's third law to the node's total mass, T = 2π √(a³ / (G M)), scaled by the
    /// orbit's multiplier. It runs top-down over every orbit node and stops at leaves. Doubling the
    /// separation multiplies the period by about 2.83.
    /// </summary>
    private static void ResolvePeriods(HierarchyNode node)
    {
        if (node.Orbit is null) return;
        double separation = node.Orbit.SeparationAu;
        node.Orbit.PeriodSeconds = Math.Sqrt(4.0 * Math.PI * Math.PI * separation * separation * separation
            / (DspGravityConstant * node.Mass)) * node.Orbit.PeriodMultiplier;
        ResolvePeriods(node.Left);
        ResolvePeriods(node.Right);
    }
    /// <summary>
    /// Extents are indexed by star ID minus one, so there must be exactly one per star.
    /// </summary>
    private void ValidateExtents(double[] hostExtentAu)
    {
        Require(hostExtentAu is not null && hostExtentAu.Length == Stars.Length, "master.hostExtentAu",
            "Provide one occupied extent per host star.");
        for (int i = 0; i < hostExtentAu.Length; i++)
            Require(Finite(hostExtentAu[i]) && hostExtentAu[i] >= 0.0, $"master.stars[{i}].extentAu",
                "A generated host extent must be finite and nonnegative.");
    }

    /// <summary>Returns star positions in star-ID order.</summary>
    public MasterVector[] Evaluate(int seed, double seconds)
    {
        OrbitEvaluator orbits = PrepareOrbits(seed);
        MasterVector[] positions = new MasterVector[Stars.Length];
        orbits.WritePositions(seconds, positions);
        return positions;
    }

    /// <summary>Use when one frame needs several positions.</summary>
    internal OrbitEvaluator PrepareOrbits(int seed)
    {
        // Central designs are refused because their stored periods stay zero until
        // ResolveCentralOrbits derives them; that method returns their evaluator instead.
        Require(!IsCentral, "master.orbits", "Central orbits require the generated stellar masses.");
        return new OrbitEvaluator(Clone().BuildHierarchy(), seed);
    }

    /// <summary>
    /// Validates stars, then orbits, then links and measures the tree. Nodes live in one table
    /// indexed by ID, so an orbit's LeftId and RightId can name either a star or another orbit.
    /// Without evolvedMasses the mass weights serve as masses. adaptOrbits skips the separation
    /// rules in Measure for callers that fit separations afterwards. Any broken rule throws at its
    /// data path.
    /// </summary>
    private HierarchyNode BuildHierarchy(double[] evolvedMasses = null, bool adaptOrbits = false)
    {
        Require(Stars is not null && Stars.Length is >= MinStars and <= MaxStars, "master.stars", "Choose one to four stars.");
        Require(Orbits is not null && Orbits.Length == Stars.Length - 1, "master.orbits", "A binary hierarchy needs exactly one fewer orbits than stars.");
        Require(!IsCentral || Stars.Length >= 2, "master.stars", "Central systems have two to four members.");
        // A galactic design is central exactly when it has more than one star.
        Require(!UsesGalaxyMultiplicity || IsCentral == Stars.Length > 1, "master.stars", "A multi-member galactic template must use a fixed central system.");
        Require(!UsesVariedSurface || (UsesGalaxyMultiplicity && IsCentral), "master.surface", "Variable rocky sizes require a galaxy-wide multi-star template.");
        Require(!AutoFitCentralOrbits || (UsesGalaxyMultiplicity && IsCentral), "master.orbits", "Automatic central spacing requires a multi-member galactic template.");
        Require(evolvedMasses is null || (IsCentral && evolvedMasses.Length == Stars.Length), "master.stars", "Provide one generated mass per central member.");

        HierarchyNode[] nodes = new HierarchyNode[LastOrbitId + 1];
        for (int i = 0; i < Stars.Length; i++) {
            MasterStar star = Stars[i];
            string path = $"master.stars[{i}]";
            Require(star is not null, path, "Star is missing.");
            Require(star.Id == i + 1, $"{path}.id", "Star IDs must be ordered from 1 to the selected star count.");
            Require(InRange(star.MassWeight, MinMassWeight, MaxMassWeight), $"{path}.massWeight", "Mass weight must be from 0.5 to 2.");
            // The highest allowed spectrum depends on mode: every class for central designs and
            // M for wide ones. The comparisons use the enum's declared order.
            MasterSpectrum maxSpectrum = IsCentral ? MasterSpectrum.O : MasterSpectrum.M;
            Require(star.Spectrum >= MasterSpectrum.Vanilla && star.Spectrum <= maxSpectrum
                && (i != 0 || star.Spectrum == MasterSpectrum.Vanilla), $"{path}.spectrum",
                "The spectrum must be supported by this design revision and the first star keeps its native spectrum.");
            // A non-Vanilla stellar type is allowed only on a central companion that keeps the
            // Vanilla spectrum. That type may always be a white dwarf, and under galaxy-wide rules
            // it may be any type from RedGiant to BlueGiant in enum order.
            bool supportedCompanionType = IsCentral && i != 0 && star.Spectrum == MasterSpectrum.Vanilla
                && (star.StellarType == MasterStellarType.WhiteDwarf || (UsesGalaxyMultiplicity
                    && star.StellarType >= MasterStellarType.RedGiant && star.StellarType <= MasterStellarType.BlueGiant));
            Require(star.StellarType == MasterStellarType.Vanilla || supportedCompanionType, $"{path}.stellarType",
                "Choose a supported companion type. A special companion uses its native spectrum.");
            // Central masses come from generation, so the weight must stay exactly 1.0.
            Require(!IsCentral || star.MassWeight == 1.0, $"{path}.massWeight", "Central systems use the generated stellar masses.");
            ValidateLayout(star.Layout, path);
            double mass = evolvedMasses is null ? star.MassWeight : evolvedMasses[i];
            Require(Finite(mass) && mass > 0.0, $"{path}.mass", "Evolved mass must be finite and positive.");
            nodes[star.Id] = new HierarchyNode { Id = star.Id, Mass = mass };
        }

        for (int i = 0; i < Orbits.Length; i++) {
            MasterOrbit orbit = Orbits[i];
            string path = $"master.orbits[{i}]";
            Require(orbit is not null, path, "Orbit is missing.");
            // The null check rejects a repeated orbit ID, since star IDs never reach 5.
            Require(orbit.Id is >= FirstOrbitId and <= LastOrbitId && nodes[orbit.Id] is null, $"{path}.id",
                "Orbit IDs must be unique and from 5 to 7.");
            if (IsCentral) {
                double maxSeparation = UsesGalaxyMultiplicity ? GalacticMaxSeparationAu : CentralMaxSeparationAu;
                Require(InRange(orbit.SeparationAu, CentralMinSeparationAu, maxSeparation), $"{path}.separationAu",
                    $"Central orbit separation must be from 0.02 to {maxSeparation} AU.");
                // Central orbits carry a zero period and a multiplier; ResolvePeriods fills in the
                // period.
                Require(orbit.PeriodSeconds == 0.0 && InRange(orbit.PeriodMultiplier, CentralMinPeriodMultiplier, CentralMaxPeriodMultiplier),
                    $"{path}.periodMultiplier", "Choose a multiplier from 1 to 8 for the calculated period.");
            } else {
                Require(InRange(orbit.SeparationAu, MinSeparationAu, MaxSeparationAu), $"{path}.separationAu", "Orbit separation must be from 8 to 100 AU.");
                Require(InRange(orbit.PeriodSeconds, MinPeriodSeconds, MaxPeriodSeconds), $"{path}.periodSeconds", "Orbit period must be from 30,000 to 1,200,000 seconds.");
            }
            Require(InRange(orbit.InclinationDegrees, -MaxInclinationDegrees, MaxInclinationDegrees), $"{path}.inclinationDegrees", "Inclination must be from −90 to 90 degrees.");
            // 360 is rejected because it is the same angle as 0.
            Require(Finite(orbit.PhaseDegrees) && orbit.PhaseDegrees >= 0.0 && orbit.PhaseDegrees < FullCircleDegrees, $"{path}.phaseDegrees", "Phase must be at least 0 and less than 360 degrees.");
            nodes[orbit.Id] = new HierarchyNode { Id = orbit.Id, Orbit = orbit, Path = path };
        }

        // hasParent marks every node claimed as a child, so the root is the one node never
        // claimed.
        bool[] hasParent = new bool[nodes.Length];
        foreach (HierarchyNode node in nodes)
            if (node?.Orbit is not null) {
                node.Left = Child(nodes, hasParent, node.Orbit.LeftId, $"{node.Path}.leftId");
                node.Right = Child(nodes, hasParent, node.Orbit.RightId, $"{node.Path}.rightId");
            }
        HierarchyNode root = null;
        foreach (HierarchyNode node in nodes)
            if (node is not null && !hasParent[node.Id]) {
                // A second unclaimed node means there are two separate trees.
                Require(root is null, "master.orbits", "The hierarchy must have exactly one root.");
                root = node;
            }
        Require(root is not null, "master.orbits", "The hierarchy must have exactly one root.");
        // Measure counts the nodes reachable from the root. Each node has at most one parent and
        // the root has none, so a cycle or a detached subtree is never reached and the count falls
        // short.
        Require(Measure(root, IsCentral, adaptOrbits) == Stars.Length + Orbits.Length, "master.orbits", "Every star and orbit must belong to the same hierarchy without cycles.");
        // Reach is the farthest a star center can get from the root barycenter; for the four-star
        // template it is 42 AU.
        Require(root.Reach <= MaxReachAu, "master.orbits", "A star can move beyond 50 AU from the group barycenter.");
        return root;
    }

    private static void ValidateLayout(P2Profile layout, string path)
    {
        // Layout errors are rethrown with this star's path prefixed to their data path, keeping
        // the stage, the reason and the original as inner exception.
        try { P2Profile.Validate(layout); }
        catch (TitanWorldsGenerationException exception) { throw new TitanWorldsGenerationException(exception.Stage, $"{path}.{exception.DataPath}", exception.Reason, exception); }
        // A layout passes if it uses size multipliers or carries exactly this generator stamp.
        Require(layout.UsesSizeMultipliers || layout.GeneratorVersionStamp == "titanworlds-gen-3", $"{path}.profile.generatorVersion", "This star's layout requires a different version of Titan Worlds.");
    }

    /// <summary>
    /// Child IDs must fall within the table and name an existing star or orbit. A node may be
    /// claimed once, and the claim is recorded here.
    /// </summary>
    private static HierarchyNode Child(HierarchyNode[] nodes, bool[] hasParent, int id, string path)
    {
        Require(id > 0 && id < nodes.Length && nodes[id] is not null, path, "Select an existing star or orbit.");
        Require(!hasParent[id], path, "Each star or orbit can appear under only one parent.");
        hasParent[id] = true;
        return nodes[id];
    }

    /// <summary>
    /// Returns the number of nodes in the subtree and, bottom-up, sets each orbit node's summed
    /// mass and reach. Leaves keep reach 0, so for a star pair the envelope rule only needs a
    /// positive separation. Two unit pairs 24 AU apart reach 12 AU each, so their 60 AU outer orbit
    /// passes 60 &gt; 24 and 60 &gt; 12 + 12.
    /// </summary>
    private static int Measure(HierarchyNode node, bool central, bool adaptOrbits)
    {
        if (node.Orbit is null) return 1;
        int count = 1 + Measure(node.Left, central, adaptOrbits) + Measure(node.Right, central, adaptOrbits);
        double separation = node.Orbit.SeparationAu;
        double childLargestOrbit = Math.Max(node.Left.Orbit?.SeparationAu ?? 0.0, node.Right.Orbit?.SeparationAu ?? 0.0);
        // Central designs that are not being adapted need the outer separation to be at least
        // three times the widest inner one, with a 1e-12 tolerance for an exact multiple.
        if (central && !adaptOrbits)
            Require(separation + 1e-12 >= 3.0 * childLargestOrbit,
                $"{node.Path}.separationAu", "A central outer orbit needs at least three times its inner separation.");
        // && binds tighter than ||, so adaptOrbits waives both the wider-than-inner rule and the
        // envelope rule.
        Require(adaptOrbits || separation > childLargestOrbit
            && separation > node.Left.Reach + node.Right.Reach, $"{node.Path}.separationAu",
            "An outer orbit must be wider than its inner orbits and keep their envelopes apart.");
        node.Mass = node.Left.Mass + node.Right.Mass;
        // The mass-weighted child distances bound both star positions.
        node.Reach = Math.Max(node.Left.Reach + separation * node.Right.Mass / node.Mass,
                              node.Right.Reach + separation * node.Left.Mass / node.Mass);
        return count;
    }

    /// <summary>
    /// Works like OccupiedReach, but every pair must first be at least their extents plus clearance
    /// apart. With extents of 2 and 3 AU and 0.25 AU clearance, a pair needs 5.25 AU. For equal
    /// masses 24 AU apart it passes and reaches max(2 + 12, 3 + 12) = 15 AU.
    /// </summary>
    private static double MeasureOccupiedReach(HierarchyNode node, double[] hostExtentAu, double clearance)
    {
        if (node.Orbit is null) return hostExtentAu[node.Id - 1];
        double left = MeasureOccupiedReach(node.Left, hostExtentAu, clearance);
        double right = MeasureOccupiedReach(node.Right, hostExtentAu, clearance);
        double separation = node.Orbit.SeparationAu;
        double required = left + right + clearance;
        if (separation < required)
            Require(false, $"{node.Path}.separationAu", string.Format(CultureInfo.InvariantCulture,
                "Nodes {0} and {1} are {2:F3} AU apart, below the {3:F3} AU required by their occupied radii and {4:F2} AU clearance. Increase their separation.",
                node.Left.Id, node.Right.Id, separation, required, clearance));
        return Math.Max(left + separation * node.Right.Mass / node.Mass,
                        right + separation * node.Left.Mass / node.Mass);
    }

    /// <summary>
    /// Places the left child opposite the right along the separation vector, each weighted by the
    /// other child's mass, so the pair's barycenter stays at center. Leaves write their center into
    /// the slot for star ID minus one.
    /// </summary>
    private static void Evaluate(HierarchyNode node, MasterVector center, int seed, double seconds, Span<MasterVector> positions)
    {
        if (node.Orbit is null) { positions[node.Id - 1] = center; return; }
        MasterVector separation = ChildSeparation(node.Orbit, seed, seconds);
        Evaluate(node.Left, center - separation * (node.Right.Mass / node.Mass), seed, seconds, positions);
        Evaluate(node.Right, center + separation * (node.Left.Mass / node.Mass), seed, seconds, positions);
    }

    /// <summary>
    /// Follows the same placement as Evaluate but stops at the first leaf with the wanted ID,
    /// because || skips the right branch once the left finds it.
    /// </summary>
    private static bool TryPosition(HierarchyNode node, int starId, MasterVector center, int seed, double seconds,
        out MasterVector position)
    {
        if (node.Orbit is null) {
            position = center;
            return node.Id == starId;
        }
        MasterVector separation = ChildSeparation(node.Orbit, seed, seconds);
        return TryPosition(node.Left, starId, center - separation * (node.Right.Mass / node.Mass), seed, seconds, out position)
            || TryPosition(node.Right, starId, center + separation * (node.Left.Mass / node.Mass), seed, seconds, out position);
    }

    /// <summary>
    /// The phase is the elapsed fraction of the period plus the stored phase and the seeded offset,
    /// in turns, converted to radians. At 30,000 s into a 120,000 s period, with zero phase and
    /// offset, it is a quarter turn, so the whole separation goes into the tilted sine component.
    /// At 0 degrees inclination the orbit lies in the x–z plane, at 90 in the x–y plane.
    /// </summary>
    private static MasterVector ChildSeparation(MasterOrbit orbit, int seed, double seconds)
    {
        double phase = (seconds % orbit.PeriodSeconds / orbit.PeriodSeconds + (orbit.PhaseDegrees / FullCircleDegrees
            + PhaseOffset(seed, orbit.Id))) * (2.0 * Math.PI); // IDs give stable order-independent phases.
        double inclination = orbit.InclinationDegrees * (Math.PI / 180.0);
        double height = Math.Sin(phase) * orbit.SeparationAu;
        return new MasterVector(Math.Cos(phase) * orbit.SeparationAu, height * Math.Sin(inclination), height * Math.Cos(inclination));
    }
    /// <summary>
    /// Mixes the seed and orbit ID with multiplies and xor-shifts in 32-bit unchecked arithmetic,
    /// then divides by 2^32 to give a fraction in [0, 1). The same seed and ID always give the same
    /// offset.
    /// </summary>
    private static double PhaseOffset(int seed, int orbitId)
    {
        unchecked {
            uint value = (uint)seed ^ ((uint)orbitId * 0x9E3779B9u);
            value = (value ^ (value >> 16)) * 0x7FEB352Du;
            value = (value ^ (value >> 15)) * 0x846CA68Bu;
            value ^= value >> 16;
            return value / 4294967296.0;
        }
    }

    /// <summary>
    /// Leaves inclination and phase at their defaults.
    /// </summary>
    private static MasterOrbit NewOrbit(int id, int left, int right, double separation, double period) =>
        new() { Id = id, LeftId = left, RightId = right, SeparationAu = separation, PeriodSeconds = period };
    private static bool Finite(double value) => double.IsFinite(value);
    /// <summary>
    /// NaN and infinities fail the range check because Finite is tested first.
    /// </summary>
    private static bool InRange(double value, double min, double max) => Finite(value) && value >= min && value <= max;
    /// <summary>
    /// Every validation failure becomes a generation exception tagged with the Master design stage
    /// and the data path.
    /// </summary>
    private static void Require(bool condition, string path, string reason)
    { if (!condition) throw new TitanWorldsGenerationException("Master design", path, reason); }

    /// <summary>Evaluates one frame without duplicating the hierarchy model.</summary>
    internal sealed class OrbitEvaluator
    {
        private readonly HierarchyNode _root;
        private readonly int _seed;

        internal OrbitEvaluator(HierarchyNode root, int seed)
        {
            _root = root;
            _seed = seed;
        }

        internal void WritePositions(double seconds, Span<MasterVector> positions)
        {
            // The positions span needs a slot for every star ID, since leaves write at ID minus
            // one.
            Require(Finite(seconds) && seconds >= 0.0, "master.time", "Orbit time must be finite and nonnegative.");
            Evaluate(_root, default, _seed, seconds, positions);
        }

        /// <summary>
        /// Radii are indexed by star ID minus one.
        /// </summary>
        internal double MeasureReach(double[] radii) => MeasureRadialReach(_root, radii);
        internal MasterVector PositionAt(int starId, double seconds)
        {
            TryPosition(_root, starId, default, _seed, seconds, out MasterVector position);
            return position;
        }
    }

    /// <summary>
    /// Leaves are stars with IDs 1 to 4 and a null Orbit; inner nodes are orbits with IDs 5 to 7,
    /// both children set and a Path. Mass and Reach on inner nodes are filled in by Measure.
    /// </summary>
    internal sealed class HierarchyNode
    {
        public int Id;
        public string Path;
        public double Mass;   // Node mass, summed over descendant stars.
        public double Reach;  // Occupied center radius, including descendant stars.
        public MasterOrbit Orbit;
        public HierarchyNode Left, Right;
    }
}

/// <summary>
/// Reads and writes designs as JSON objects. Reading checks only structure, field names and enum
/// names, and leaves value ranges to the design's own validation.
/// </summary>
internal static class MasterDesignJson
{
    /// <summary>
    /// Field sets grow with mode: central adds the central flag, stellar types and period
    /// multipliers, and galactic adds its flag and the auto-fit switch.
    /// </summary>
    private static readonly string[] DesignFields = { "stars", "orbits" };
    private static readonly string[] CentralDesignFields = { "stars", "orbits", "central" };
    private static readonly string[] GalacticDesignFields = { "stars", "orbits", "central", "galactic", "autoFitOrbits" };
    private static readonly string[] StarFields = { "id", "massWeight", "spectrum", "layout" };
    private static readonly string[] CentralStarFields = { "id", "massWeight", "spectrum", "layout", "stellarType" };
    private static readonly string[] OrbitFields = { "id", "leftId", "rightId", "separationAu", "periodSeconds", "inclinationDegrees", "phaseDegrees" };
    private static readonly string[] CentralOrbitFields = { "id", "leftId", "rightId", "separationAu", "periodMultiplier", "inclinationDegrees", "phaseDegrees" };

    /// <summary>
    /// stellarType is written only for central designs, and each orbit writes either
    /// periodMultiplier or periodSeconds, matching what FromJson accepts in each mode.
    /// UsesVariedSurface is not written; FromJson takes it from its caller.
    /// </summary>
    internal static JsonValue ToJson(MasterDesign design)
    {
        var stars = new List<JsonValue>(design.Stars.Length);
        foreach (var star in design.Stars) {
            var value = JsonValue.Object().Add("id", JsonValue.Number(star.Id))
                .Add("massWeight", JsonValue.Number(star.MassWeight)).Add("spectrum", JsonValue.String(star.Spectrum.ToString()))
                .Add("layout", star.Layout.ToJson());
            if (design.IsCentral) value.Add("stellarType", JsonValue.String(star.StellarType.ToString()));
            stars.Add(value);
        }
        var orbits = new List<JsonValue>(design.Orbits.Length);
        foreach (var orbit in design.Orbits)
            orbits.Add(JsonValue.Object().Add("id", JsonValue.Number(orbit.Id)).Add("leftId", JsonValue.Number(orbit.LeftId))
                .Add("rightId", JsonValue.Number(orbit.RightId)).Add("separationAu", JsonValue.Number(orbit.SeparationAu))
                .Add(design.IsCentral ? "periodMultiplier" : "periodSeconds", JsonValue.Number(design.IsCentral ? orbit.PeriodMultiplier : orbit.PeriodSeconds))
                .Add("inclinationDegrees", JsonValue.Number(orbit.InclinationDegrees)).Add("phaseDegrees", JsonValue.Number(orbit.PhaseDegrees)));
        var container = JsonValue.Object().Add("stars", JsonValue.Array(stars)).Add("orbits", JsonValue.Array(orbits));
        if (design.IsCentral) container.Add("central", JsonValue.Bool(true));
        if (design.UsesGalaxyMultiplicity) container.Add("galactic", JsonValue.Bool(true)).Add("autoFitOrbits", JsonValue.Bool(design.AutoFitCentralOrbits));
        return container;
    }

    internal static MasterDesign FromJson(JsonValue doc) => FromJson(doc, false);
    /// <summary>
    /// In galactic mode, the presence of a central member decides whether the design is central and
    /// overrides the argument; otherwise the caller's flag picks the field set. A central flag that
    /// is present but false is rejected. Central designs need at least two stars here, and orbit
    /// counts are only capped; BuildHierarchy checks that they match.
    /// </summary>
    internal static MasterDesign FromJson(JsonValue doc, bool central, bool galactic = false, bool variedSurface = false)
    {
        if (galactic) {
            RequireFields(doc, GalacticDesignFields, "master");
            if (!doc.Get("galactic").AsBool()) throw new FormatException("master.galactic must mark the galaxy-wide rules.");
            central = doc.Has("central");
        } else    RequireFields(doc, central ? CentralDesignFields : DesignFields, "master");
        if (central && !doc.Get("central").AsBool()) throw new FormatException("master.central must mark a central system.");
        return new MasterDesign {
            Stars = ReadArray(doc.Get("stars"), central ? 2 : 1, MasterDesign.MaxStars, "master.stars",
                (value, path) => ReadStar(value, path, central)),
            Orbits = ReadArray(doc.Get("orbits"), 0, MasterDesign.MaxStars - 1, "master.orbits",
                (value, path) => ReadOrbit(value, path, central)),
            IsCentral = central,
            UsesGalaxyMultiplicity = galactic,
            AutoFitCentralOrbits = galactic && doc.Get("autoFitOrbits").AsBool(),
            UsesVariedSurface = variedSurface
        };
    }

    private static MasterStar ReadStar(JsonValue data, string path, bool central)
    {
        RequireFields(data, central ? CentralStarFields : StarFields, path);
        string spectrumName = data.Get("spectrum").AsString();
        // Enum.TryParse also accepts numeric text and combined names, so the value must be defined
        // and its name must equal the text exactly; "3" parses but fails the round-trip.
        if (!Enum.TryParse(spectrumName, out MasterSpectrum spectrum) || !Enum.IsDefined(typeof(MasterSpectrum), spectrum) || spectrum.ToString() != spectrumName)
            throw new FormatException(path + ".spectrum must name a supported stellar spectrum.");
        MasterStellarType stellarType = MasterStellarType.Vanilla;
        if (central) {
            string typeName = data.Get("stellarType").AsString();
            if (!Enum.TryParse(typeName, out stellarType) || !Enum.IsDefined(typeof(MasterStellarType), stellarType) || stellarType.ToString() != typeName)
                throw new FormatException(path + ".stellarType must name a supported stellar type.");
        }
        var layoutValue = data.Get("layout");
        P2Profile layout;
        try { layout = P2Profile.FromJson(layoutValue); }
        catch (TitanWorldsGenerationException exception) when (exception.Reason == "unknown profile field.") { throw new FormatException(path + ".layout contains an unknown field.", exception); }
        return new MasterStar {
            Id = data.Get("id").AsInt(),
            MassWeight = data.Get("massWeight").AsDouble(),
            Spectrum = spectrum,
            StellarType = stellarType,
            Layout = layout
        };
    }

    private static MasterOrbit ReadOrbit(JsonValue data, string path, bool central)
    {
        RequireFields(data, central ? CentralOrbitFields : OrbitFields, path);
        return new MasterOrbit {
            Id = data.Get("id").AsInt(), LeftId = data.Get("leftId").AsInt(), RightId = data.Get("rightId").AsInt(),
            SeparationAu = data.Get("separationAu").AsDouble(),
            PeriodSeconds = central ? 0.0 : data.Get("periodSeconds").AsDouble(),
            PeriodMultiplier = central ? data.Get("periodMultiplier").AsDouble() : MasterDesign.CentralMinPeriodMultiplier,
            InclinationDegrees = data.Get("inclinationDegrees").AsDouble(), PhaseDegrees = data.Get("phaseDegrees").AsDouble()
        };
    }

    /// <summary>
    /// Enforces the count range before reading and gives each element a path with its index, such
    /// as master.stars[2].
    /// </summary>
    private static T[] ReadArray<T>(JsonValue value, int minimum, int maximum, string path, Func<JsonValue, string, T> read)
    {
        var values = value.AsArray();
        if (values.Count < minimum || values.Count > maximum)
            throw new FormatException(path + " count must be between " + minimum + " and " + maximum + ".");
        T[] result = new T[values.Count];
        for (int i = 0; i < result.Length; i++) result[i] = read(values[i], path + "[" + i + "]");
        return result;
    }

    /// <summary>
    /// Rejects only non-objects and unknown names; a missing field is not reported here.
    /// </summary>
    private static void RequireFields(JsonValue value, string[] names, string path)
    {
        if (value.Type != JsonValue.Kind.Object) throw new FormatException(path + " must be a JSON object.");
        foreach (var member in value.Members)
            if (Array.IndexOf(names, member.Key) < 0) throw new FormatException(path + " contains an unknown field.");
    }
}
