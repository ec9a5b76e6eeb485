/*
 * Builds each enlarged star system from its saved per-star contract and places its enemy hive
 * orbits. ExpandedSystemGenerator.Build checks the contract against the regenerated star, creates
 * and sizes every body, settles orbits, and then plans hive orbits either through the combat
 * planner or by picking free native hive slots. On a first build, computed values are written back
 * into the contract; when restoring, the same steps run and any difference from the frozen values
 * throws. ValidateCombatNeighbors then checks every star pair. FactoryCapacityPatch sizes the
 * factory array to the galaxy's body count, and FoundationBrushPatches rewrites the native terrain
 * brushes to scale with the world.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.GameIntegration
{

/// <summary>
/// Every check throws TitanWorldsGenerationException with a stage name and location, so a bad
/// contract stops generation instead of producing a different system.
/// </summary>
internal static class ExpandedSystemGenerator
{
    /// <summary>
    /// Fills star.planets from contract.Bodies in index order. The restoring flag switches the
    /// helpers from writing results into the contract to verifying results against it.
    /// </summary>
    internal static void Build(
        GalaxyData galaxy,
        StarData star,
        GameDesc gameDesc,
        StarContract contract,
        P2Contract world,
        bool restoring,
        CentralMultiStarContract central = null)
    {
        if (contract == null)
            throw new TitanWorldsGenerationException(
                "Generation",
                "stars[" + star.index + "]",
                "expanded star contract is missing.");
        // A seed mismatch means the contract was frozen for a different star, so every body seed
        // in it would describe another system.
        if (star.seed != contract.Seed)
            throw new TitanWorldsGenerationException(
                "Generation",
                "stars[" + star.index + "].seed",
                "regenerated star seed differs from the frozen contract.");

        int requestedCount = contract.Bodies.Length;
        // With natural layout, 20 bodies pass and 33 throw; otherwise anything above 18 throws,
        // and zero bodies always throws.
        int maximumCount = world.UsesNaturalLayout ? 32 : 18;
        if (requestedCount <= 0 || requestedCount > maximumCount)
            throw new TitanWorldsGenerationException(
                "Generation",
                "stars[" + star.index + "].bodies",
                "body count is outside the contract range.");

        star.planetCount = requestedCount;
        star.planets = new PlanetData[requestedCount];

        int[] themes = gameDesc.savedThemeIds;
        bool reconfigureGeneration = world.UsesSizeMultipliers;
        // Terrain is finished here only on restore, and only for worlds using gen-one terrain.
        bool finishTerrain = restoring && world.UsesGenOneTerrain;
        P2Profile layout = world.LayoutFor(star.index);
        // Evolution is computed once per host and shared by every body; a central multi-star
        // contract makes the whole central group the host.
        StellarEvolution evolution = world.UsesAstrophysicalRules
            ? StellarEvolutionRules.ForHost(star.type, central)
            : StellarEvolution.None;
        for (int index = 0; index < requestedCount; index++)
        {
            BodyContract body = contract.Bodies[index];
            // Bodies must be dense and ordered, with body i carrying Index i, because star.planets
            // and later ParentIndex lookups use array position.
            if (body == null || body.Index != index)
                throw new TitanWorldsGenerationException(
                    "Generation",
                    "stars[" + star.index + "].bodies[" + index + "]",
                    "body contract is missing or out of order.");

            // A primary passes parent ordinal 0 and its primary ordinal as slot; a moon passes its
            // parent ordinal and moon slot.
            int parentOrdinal = body.IsMoon ? body.ParentOrdinal : 0;
            int slot = body.IsMoon ? body.MoonSlot : body.PrimaryOrdinal;
            PlanetData planet = world.UsesAstrophysicalRules || world.UsesNaturalLayout
                ? AstrophysicalThemePatches.CreatePlanet(
                    galaxy,
                    star,
                    gameDesc,
                    themes,
                    body,
                    restoring,
                    evolution,
                    world.UsesNaturalLayout,
                    world.UsesAstrophysicalRules)
                : PlanetGen.CreatePlanet(
                    galaxy,
                    star,
                    gameDesc,
                    themes,
                    index,
                    parentOrdinal,
                    body.OrbitIndex,
                    slot,
                    body.Gas,
                    body.InfoSeed,
                    body.GenSeed);
            if (planet == null)
                throw new TitanWorldsGenerationException(
                    "Generation",
                    "stars[" + star.index + "].bodies[" + index + "]",
                    "the vanilla planet factory returned no planet.");

            // Size and theme are settled or verified first, so the size applied next matches the
            // contract.
            if (reconfigureGeneration)
                ResolveSize(star, planet, body, layout, restoring);
            SizePatches.ApplyExpandedPlanetSize(
                planet,
                body,
                reconfigureGeneration,
                finishTerrain);
            if (world.UsesAstrophysicalRules)
            {
                // On a first build the surface is frozen from the native wind strength; on restore
                // the saved surface is kept, so wind strength always comes from the contract.
                if (!restoring)
                    body.Surface = AstrophysicalThemeRules.FreezeSurface(
                        body,
                        planet.windStrength,
                        P2Profile.IsBirthSizeGenerator(world.GeneratorVersion));
                planet.windStrength = body.Surface.WindStrength;
                ScaledTerrainReliefPatches.Register(planet, body.Surface);
            }
            // Only rocky, non-birth bodies larger than radius 200 qualify; moons also qualify only
            // when the layout randomizes all sizes, and a missing PlanetaryLayout counts as false.
            if (world.UsesRefinedSurface
                && body.SizeCategory == PlanetSizeCategory.Rocky
                && !body.Birth
                && (!body.IsMoon || (layout.PlanetaryLayout?.RandomizeAllSizes ?? false))
                && body.ActualRadius > 200d)
            {
                RockyBuildGridPatches.Register(planet, body.IsMoon);
                ScaledVeinClusters.Register(planet, world.UsesAreaVeins);
            }
            // The planet is stored only after every per-body check has passed.
            star.planets[index] = planet;
        }

        // Runs after the loop because it works on the finished star.
        if (world.UsesAstrophysicalRules)
            CompanionRareVeinEnricher.PrepareHost(
                star,
                contract,
                world,
                evolution,
                restoring);

        if (reconfigureGeneration)
        {
            // A central multi-star boundary is given in AU and is converted at 40000 units per AU,
            // the factor CenterDistanceAu uses; a single star uses its physics radius.
            double stellarBoundary = central != null
                ? central.PlanetaryBoundaryAu * 40000d
                : star.physicsRadius;
            // Only natural layout caps the outermost orbit; other layouts pass infinity to the
            // planner.
            double outerLimit = world.UsesNaturalLayout
                ? PlanetaryOuterLimit(galaxy, star, world.UsesCombatLayout)
                : double.PositiveInfinity;
            SettleOrbits(
                star,
                stellarBoundary,
                contract.Bodies,
                restoring,
                outerLimit);
        }

        // Both asteroid belts are cleared before hive orbits are placed.
        star.asterBelt1OrbitIndex = 0f;
        star.asterBelt2OrbitIndex = 0f;
        star.asterBelt1Radius = 0f;
        star.asterBelt2Radius = 0f;
        if (world.UsesCombatLayout)
            BuildCombatHiveOrbits(
                galaxy,
                star,
                contract,
                central,
                world.Input.Seed,
                restoring);
        else
            BuildHiveOrbits(star, gameDesc);
    }

    /// <summary>
    /// Verifies that the native factory produced gas or rocky as the contract requires, then
    /// classifies the size from the planet's gas items. On restore, category and theme must equal
    /// the frozen ones; on a first build, the contract resolves its size from the category and
    /// records the theme.
    /// </summary>
    private static void ResolveSize(StarData star, PlanetData planet, BodyContract body,
        P2Profile layout, bool restoring)
    {
        string location = "star " + star.id + ", planet " + planet.id
            + ", theme " + planet.theme;
        bool isGas = planet.type == EPlanetType.Gas;
        if (isGas != body.Gas)
            throw new TitanWorldsGenerationException(
                "Size",
                location,
                "The native theme selection did not return the required planet "
                    + "type. Try another seed or theme set.");
        PlanetSizeCategory actual = SizeChoices.Classify(isGas, planet.gasItems);
        if (restoring)
        {
            if (body.SizeCategory != actual || body.ThemeId != planet.theme)
                throw new TitanWorldsGenerationException(
                    "Persistence",
                    location,
                    "The native theme or its size category differs from the "
                        + "frozen contract.");
        }
        else
        {
            ContractFactory.ResolveSize(body, layout, actual);
            body.ThemeId = planet.theme;
        }
    }

    /// <summary>
    /// Takes half the distance to the nearest other star in AU, capped at 45, subtracts a reserve
    /// for the outer slot and converts the result to units. For example, a nearest star 60 AU away
    /// gives 30; with combat layout that becomes (30 − 4.2135) × 40000 = 1,031,460. A galaxy with
    /// one star keeps the 45 AU cap.
    /// </summary>
    private static double PlanetaryOuterLimit(
        GalaxyData galaxy,
        StarData star,
        bool combat)
    {
        double limit = 45d;
        foreach (StarData other in galaxy.stars)
        {
            if (!ReferenceEquals(star, other))
                limit = Math.Min(limit, CenterDistanceAu(star, other) * 0.5);
        }
        double outerSlotAu = combat ? 4.2135 : 0.0251;
        return (limit - outerSlotAu) * 40000d;
    }

    /// <summary>
    /// Hands the planner one descriptor per body (id, parent index or −1 for primaries, real
    /// radius, current orbit radius) and applies the radius it returns for each body. Periods are
    /// then rescaled, and rotation, sun distance and luminosity are derived again.
    /// </summary>
    private static void SettleOrbits(StarData star, double stellarBoundary,
        BodyContract[] contract, bool restoring, double outerLimit)
    {
        SizeOrbitBody[] descriptors = new SizeOrbitBody[contract.Length];
        // Periods are captured before any body changes, so each body compares against its
        // reference body's pre-settle period even when that body was rewritten earlier in the
        // loop.
        double[] originalParentPeriods = new double[contract.Length];
        for (int index = 0; index < contract.Length; index++)
        {
            BodyContract body = contract[index];
            PlanetData planet = star.planets[index];
            float currentRadius = restoring ? (float)body.OrbitRadiusAu : planet.orbitRadius;
            // On restore the frozen double is cast to float; if the comparison fails, the value
            // cannot round-trip through the planet record and the build throws.
            if (restoring && currentRadius != body.OrbitRadiusAu)
                throw new TitanWorldsGenerationException(
                    "Persistence",
                    "star " + star.id + ", planet " + planet.id,
                    "The frozen orbit radius is not representable by the native planet record.");
            descriptors[index] = new SizeOrbitBody(
                planet.id,
                body.IsMoon ? body.ParentIndex : -1,
                planet.realRadius,
                currentRadius);
            originalParentPeriods[index] = planet.orbitalPeriod;
        }

        float[] radii = SizeOrbitPlanner.Settle(
            star.id,
            stellarBoundary,
            descriptors,
            restoring,
            outerLimit);

        for (int index = 0; index < contract.Length; index++)
        {
            BodyContract body = contract[index];
            PlanetData planet = star.planets[index];
            // A moon's reference body is its parent; a primary is its own reference, so it
            // compares its own old period with its new one.
            int orbitPeer = body.IsMoon ? body.ParentIndex : index;
            float original = planet.orbitRadius;
            float requested = radii[index];
            planet.orbitRadius = requested;
            if (restoring)
            {
                planet.orbitalPeriod = body.OrbitalPeriodSeconds;
            }
            else
            {
                // Kepler's third law: period grows with radius to the power 1.5. Doubling the
                // radius multiplies the period by about 2.83.
                if (requested != original)
                    planet.orbitalPeriod *= Math.Pow((double)requested / original, 1.5d);
                // The settled radius and period are frozen here, so a restore reproduces them
                // exactly.
                body.OrbitRadiusAu = requested;
                body.OrbitalPeriodSeconds = planet.orbitalPeriod;
            }
            PlanetData orbitPeerPlanet = star.planets[orbitPeer];

            double peerPeriod = originalParentPeriods[orbitPeer];
            if (peerPeriod != orbitPeerPlanet.orbitalPeriod)
            {
                // Moons can share a parent body.  Recalculating that parent individually
                // would compound the correction, so every orbiting body uses the parent's
                // original period as its reference.
                planet.rotationPeriod = ResizeRotation(
                    planet,
                    peerPeriod,
                    orbitPeerPlanet.orbitalPeriod,
                    original);
            }

            // A moon takes its parent's orbit radius as sun distance. Luminosity is
            // (lightBalanceRadius / distance)^0.6, and ratios above 1 are compressed by applying
            // ln(x)+1 three times. For example, 4 becomes 2.386, then 1.870, then 1.626, and is
            // stored as 1.63.
            if (planet.sunDistance != orbitPeerPlanet.orbitRadius)
            {
                planet.sunDistance = orbitPeerPlanet.orbitRadius;
                float ratio = Mathf.Pow(
                    star.lightBalanceRadius / (planet.sunDistance + 0.01f),
                    0.6f);
                if (ratio > 1f)
                {
                    for (int step = 0; step < 3; step++)
                        ratio = Mathf.Log(ratio) + 1f;
                }
                planet.luminosity = Mathf.Round(ratio * 100f) / 100f;
            }
        }
    }

    /// <summary>
    /// Tidally locked bodies rotate once per new year, or at 1/2 or 1/4 of it. Other bodies keep
    /// their spin relative to their orbit: the old orbital frequency is removed, primaries are
    /// slowed by (new radius / old radius)^0.25, the new orbital frequency is added, and the sign
    /// is kept. planet.orbitRadius is already the new radius here. For example, rotation 100 with a
    /// year going from 1000 to 2000 at the same radius gives 1/(0.009 + 0.0005) ≈ 105.3.
    /// </summary>
    private static double ResizeRotation(
        PlanetData planet,
        double sourceYear,
        double newYear,
        float sourceRadius)
    {
        if ((planet.singularity & EPlanetSingularity.TidalLocked) != 0)
            return newYear;
        if ((planet.singularity & EPlanetSingularity.TidalLocked2) != 0)
            return newYear * 0.5d;
        if ((planet.singularity & EPlanetSingularity.TidalLocked4) != 0)
            return newYear * 0.25d;
        double frequency = 1d / Math.Abs(planet.rotationPeriod) - 1d / sourceYear;
        if (planet.orbitAround == 0)
            frequency /= Math.Pow(planet.orbitRadius / (double)sourceRadius, 0.25d);
        return Math.Sign(planet.rotationPeriod) / (frequency + 1d / newYear);
    }

    /// <summary>
    /// Uses the same half-distance neighbour limit capped at 45 AU, and the central group's total
    /// mass when there is one. The planner gets the star's radial bands and the native hive radius
    /// table.
    /// </summary>
    private static void BuildCombatHiveOrbits(
        GalaxyData galaxy,
        StarData star,
        StarContract contract,
        CentralMultiStarContract central,
        int galaxySeed,
        bool restoring)
    {
        double neighbourLimit = 45d;
        for (int starIndex = 0; starIndex < galaxy.starCount; starIndex++)
        {
            StarData other = galaxy.stars[starIndex];
            if (!ReferenceEquals(star, other))
                neighbourLimit = Math.Min(neighbourLimit, CenterDistanceAu(star, other) * 0.5);
        }

        CombatHiveOrbit[] orbits = CombatHiveOrbitPlanner.Plan(
            star.id,
            galaxySeed,
            star.seed,
            central?.TotalMass ?? star.mass,
            star.orbitScaler,
            neighbourLimit,
            CombatBands(star, central),
            StarGen.hiveOrbitRadius);
        // On restore the frozen orbits are validated first and then compared one by one with the
        // regenerated ones; the first mismatch throws.
        if (restoring)
        {
            CombatHiveOrbitPlanner.ValidateFrozen(star.id, contract.HiveOrbits);
            for (int index = 0; index < orbits.Length; index++)
            {
                if (!orbits[index].Matches(contract.HiveOrbits[index]))
                    throw CombatHiveOrbitPlanner.Invalid(
                        star.id,
                        index,
                        "The regenerated orbit differs from the frozen combat contract.");
            }
            // After every orbit has matched, the frozen values are the ones applied.
            orbits = contract.HiveOrbits;
        }
        else
        {
            contract.HiveOrbits = orbits;
        }

        // Eight hive slots are allocated and filled from the planned orbits, with radii already in
        // AU.
        star.hiveAstroOrbits = new AstroOrbitData[8];
        for (int index = 0; index < orbits.Length; index++)
        {
            CombatHiveOrbit orbit = orbits[index];
            star.hiveAstroOrbits[index] = CreateHiveOrbit(
                orbit.RadiusAu,
                orbit.InclinationDegrees,
                orbit.LongitudeDegrees,
                orbit.PhaseDegrees,
                orbit.PeriodSeconds);
        }
    }

    /// <summary>
    /// Only the combat layout is checked. It reads every star's hive orbits and bands, so it can
    /// only run once all stars are built. Every ordered pair is visited, so each pair is checked in
    /// both directions.
    /// </summary>
    internal static void ValidateCombatNeighbors(
        GalaxyData galaxy,
        P2Contract world)
    {
        if (!world.UsesCombatLayout)
            return;
        // outer[i] ends up as the band of star i that reaches farthest out, starting from the
        // star's own band.
        CombatRadialBand[] outer = new CombatRadialBand[galaxy.starCount];
        for (int index = 0; index < outer.Length; index++)
        {
            StarData host = galaxy.stars[index];
            CentralMultiStarSystem central;
            CentralMultiStarRuntime.TryGet(host, out central);
            CombatRadialBand[] bands = CombatBands(host, central?.Contract);
            outer[index] = bands[0];
            foreach (CombatRadialBand band in bands)
            {
                if (band.OuterAu > outer[index].OuterAu)
                    outer[index] = band;
            }
        }

        // A neighbour's slot-7 orbit is widened by 0.25 AU, and the gap must be at least 0.2751
        // AU.
        const double protectedRadiusAu = 0.25;
        const double requiredMarginAu = 0.2751;
        for (int sourceIndex = 0; sourceIndex < outer.Length; sourceIndex++)
        {
            StarData source = galaxy.stars[sourceIndex];
            const int slot = 7;
            // Slot 7, the last of the eight hive orbits, gives the source's reach.
            double sourceRadius = source.hiveAstroOrbits[slot].orbitRadius;
            for (int neighbourIndex = 0; neighbourIndex < outer.Length; neighbourIndex++)
            {
                if (sourceIndex == neighbourIndex)
                    continue;
                StarData neighbour = galaxy.stars[neighbourIndex];
                double distanceToCenter = CenterDistanceAu(source, neighbour);
                double neighbourSlotRadius = neighbour.hiveAstroOrbits[slot].orbitRadius
                    + protectedRadiusAu;
                double neighbourOuter = Math.Max(
                    outer[neighbourIndex].OuterAu,
                    neighbourSlotRadius);
                // For example, centres 10 AU apart, a source slot radius of 4, and a neighbour
                // extent of max(3.5 band, 5 + 0.25) = 5.25 leave a margin of 0.75, which passes.
                double margin = distanceToCenter - sourceRadius - neighbourOuter;
                if (margin < requiredMarginAu)
                {
                    // The message names whichever of the two extents decided the neighbour's
                    // reach.
                    string neighbourLabel = neighbourOuter == neighbourSlotRadius
                        ? FormattableString.Invariant($"host {neighbour.id}'s outer hive slot")
                        : FormattableString.Invariant($"astro {outer[neighbourIndex].AstroId}");
                    throw CombatHiveOrbitPlanner.Invalid(
                        source.id,
                        slot,
                        FormattableString.Invariant(
                            $"The settled orbit and {neighbourLabel} need {requiredMarginAu:F4} AU, but have {margin:F4} AU. Reduce the occupied extent or change the seed."));
                }
            }
        }
    }

    private static double CenterDistanceAu(StarData first, StarData second)
    {
        // Positions are in units; dividing by 40000 gives AU.
        return (first.uPosition - second.uPosition).magnitude / 40000d;
    }

    /// <summary>
    /// Band 0 spans the star itself from 0 to its edge: the central group's StellarEdgeAu, or the
    /// larger of the physics radius and 800 × the accretion disk radius, converted to AU. Each root
    /// planet then gets a band of orbitRadius ± its extent, where the extent is its own radius or
    /// its farthest moon's orbit plus that moon's radius.
    /// </summary>
    internal static CombatRadialBand[] CombatBands(
        StarData host,
        CentralMultiStarContract central)
    {
        double[] planetOuter = new double[host.planetCount];
        int[] representingAstro = new int[host.planetCount];
        int planetaryRoots = 0;
        for (int index = 0; index < host.planetCount; index++)
        {
            PlanetData planet = host.planets[index];
            double radius = planet.realRadius / 40000d;
            PlanetData parent = planet.orbitAroundPlanet;
            // Visiting a parent resets its extent to its own radius, so a moon's reach counts only
            // if its parent comes earlier in the planets array.
            if (parent == null)
            {
                planetOuter[index] = radius;
                representingAstro[index] = planet.astroId;
                planetaryRoots++;
            }
            else if (planet.orbitRadius + radius > planetOuter[parent.index])
            {
                planetOuter[parent.index] = planet.orbitRadius + radius;
                representingAstro[parent.index] = planet.astroId;
            }
        }

        double sourceOuter = central?.StellarEdgeAu
            ?? Math.Max((double)host.physicsRadius, host.acdiskRadius * 800d) / 40000d;
        CombatRadialBand[] bands = new CombatRadialBand[planetaryRoots + 1];
        bands[0] = new CombatRadialBand(host.astroId, 0d, sourceOuter);
        int bandIndex = 1;
        for (int index = 0; index < host.planetCount; index++)
        {
            PlanetData planet = host.planets[index];
            if (planet.orbitAroundPlanet == null)
            {
                // The inner edge is clamped at 0 when a planet's extent exceeds its orbit radius.
                bands[bandIndex++] = new CombatRadialBand(
                    representingAstro[index],
                    Math.Max(0d, planet.orbitRadius - planetOuter[index]),
                    planet.orbitRadius + planetOuter[index]);
            }
        }
        return bands;
    }

    /// <summary>
    /// Blocks every hive slot that the native table maps from an occupied orbit index (a moon uses
    /// its parent's), and every slot within 0.16 AU of any body's sun distance. It then draws eight
    /// orbits with a seed taken from the star: one Next per orbit while slots remain, then three
    /// NextDouble calls. Changing that order changes every later orbit.
    /// </summary>
    private static void BuildHiveOrbits(StarData star, GameDesc gameDesc)
    {
        // This is the shared StarGen.hiveOrbitCondition array, reset to all true and then
        // overwritten for this star.
        bool[] available = StarGen.hiveOrbitCondition;
        for (int index = 0; index < available.Length; index++)
            available[index] = true;
        for (int planetIndex = 0; planetIndex < star.planetCount; planetIndex++)
        {
            PlanetData planet = star.planets[planetIndex];
            if (planet == null)
                continue;
            int orbitIndex = planet.orbitAroundPlanet == null
                ? planet.orbitIndex
                : planet.orbitAroundPlanet.orbitIndex;
            if (orbitIndex >= 1 && orbitIndex < StarGen.planet2HiveOrbitTable.Length)
            {
                int emptyOrbit = StarGen.planet2HiveOrbitTable[orbitIndex];
                if (emptyOrbit >= 0 && emptyOrbit < available.Length)
                    available[emptyOrbit] = false;
            }
            // Also reject hive radii within 0.16 AU of the planet radius.
            float radiusInAu = planet.sunDistance / Mathf.Max(0.001f, star.orbitScaler);
            const float clearance = 0.16f;
            for (int slot = 0; slot < available.Length; slot++)
            {
                if (Mathf.Abs(StarGen.hiveOrbitRadius[slot] - radiusInAu) < clearance)
                    available[slot] = false;
            }
        }

        DotNet35Random random = new DotNet35Random(GlobalRandomSeed(star));
        star.hiveAstroOrbits = new AstroOrbitData[8];
        bool[] used = new bool[available.Length];
        int unused = 0;
        for (int index = 0; index < available.Length; index++)
        {
            if (available[index])
                unused++;
        }
        for (int orbitIndex = 0; orbitIndex < star.hiveAstroOrbits.Length; orbitIndex++)
        {
            float radius = 0.3f;
            if (unused > 0)
            {
                // Picks the choice-th still-available slot. With slots 2, 5 and 6 available,
                // choice 1 selects slot 5.
                int choice = random.Next(unused);
                for (int slot = 0; slot < available.Length; slot++)
                {
                    if (!available[slot])
                        continue;
                    if (choice == 0)
                    {
                        radius = StarGen.hiveOrbitRadius[slot];
                        available[slot] = false;
                        used[slot] = true;
                        unused--;
                        break;
                    }
                    choice--;
                }
            }
            else
            {
                // Once every free slot is taken, the remaining orbits fall back to the unused slot
                // with the best clearance.
                radius = PickBestHiveOrbitRadius(star, used, orbitIndex);
            }
            double inclination = random.NextDouble() * 2d - 1d;
            double longitude = random.NextDouble() * 360d;
            double phase = random.NextDouble() * 360d;
            // Maps the uniform value in [−1, 1] through power 0.7, which pushes it toward the
            // poles, to ±90°. For example, 0.5 becomes 0.616, which gives 55.4°.
            inclination = Math.Sign(inclination) * Math.Pow(Math.Abs(inclination), 0.7d) * 90d;
            float semiMajorAxis = radius * star.orbitScaler;
            // The save's creation build selects the formula: older builds use the unscaled radius
            // with one constant, later ones use the scaled semi-major axis with another. Both have
            // the form T = √(4π²a³ / (k·M)).
            double period = gameDesc.creationVersion.Build < 20700
                ? Math.Sqrt(4d * Math.PI * Math.PI
                    * radius * radius * radius / (1.3538551990520382e-06d * star.mass))
                : Math.Sqrt(4d * Math.PI * Math.PI
                    * semiMajorAxis * semiMajorAxis * semiMajorAxis
                    / (5.415420796208153e-06d * star.mass));
            star.hiveAstroOrbits[orbitIndex] = CreateHiveOrbit(
                semiMajorAxis,
                (float)inclination,
                (float)longitude,
                (float)phase,
                period);
        }
    }

    /// <summary>
    /// Among unused slots, picks the one whose nearest body, by scaled sun distance, is farthest
    /// away, and marks it used. With no planets, clearance stays at MaxValue and the first unused
    /// slot wins; ties keep the lower index. If every slot is used, it falls back to slot mod table
    /// length without marking anything.
    /// </summary>
    private static float PickBestHiveOrbitRadius(StarData star, bool[] used, int slot)
    {
        int best = -1;
        float bestClearance = float.MinValue;
        float inverseScale = Mathf.Max(0.001f, star.orbitScaler);
        for (int index = 0; index < StarGen.hiveOrbitRadius.Length; index++)
        {
            if (used[index])
                continue;
            float radius = StarGen.hiveOrbitRadius[index];
            float clearance = float.MaxValue;
            for (int planetIndex = 0; planetIndex < star.planetCount; planetIndex++)
            {
                PlanetData planet = star.planets[planetIndex];
                if (planet == null)
                    continue;
                float planetRadius = planet.sunDistance / inverseScale;
                float distance = Mathf.Abs(radius - planetRadius);
                if (distance < clearance)
                    clearance = distance;
            }
            if (clearance > bestClearance)
            {
                bestClearance = clearance;
                best = index;
            }
        }

        if (best < 0)
        {
            best = slot % StarGen.hiveOrbitRadius.Length;
        }
        else
        {
            used[best] = true;
        }
        return StarGen.hiveOrbitRadius[best];
    }

    /// <summary>
    /// Rotation turns by longitude about the up axis after tilting by inclination about forward;
    /// the orbit normal is the rotated up vector, normalized.
    /// </summary>
    private static AstroOrbitData CreateHiveOrbit(
        float radius,
        float inclination,
        float longitude,
        float phase,
        double period)
    {
        AstroOrbitData orbit = new AstroOrbitData
        {
            orbitRadius = radius,
            orbitInclination = inclination,
            orbitLongitude = longitude,
            orbitPhase = phase,
            orbitalPeriod = period,
            orbitRotation = Quaternion.AngleAxis(longitude, Vector3.up)
                * Quaternion.AngleAxis(inclination, Vector3.forward),
        };
        orbit.orbitNormal = Maths.QRotateLF(
            orbit.orbitRotation,
            new VectorLF3(0f, 1f, 0f)).normalized;
        return orbit;
    }

    /// <summary>
    /// Mixes the star seed with an unsigned wrapping multiply-add and masks the result to
    /// non-negative; zero becomes 1, so the seed is always positive.
    /// </summary>
    private static int GlobalRandomSeed(StarData star)
    {
        int seed = unchecked((int)((uint)star.seed * 2654435761u + 2135587861u) & int.MaxValue);
        return seed != 0 ? seed : 1;
    }
}

internal static class FactoryCapacityPatch
{
    /// <summary>
    /// The required size is the total body count, but never less than six per star. The array only
    /// grows: existing factories keep their indexes and it never shrinks. For example, 10 stars
    /// with 120 bodies need 120 slots, and 10 stars with 40 bodies still get 60.
    /// </summary>
    internal static void EnsureCapacity(GameData gameData)
    {
        if (gameData == null || gameData.galaxy == null)
            return;
        int required = 0;
        if (gameData.galaxy.stars != null)
        {
            foreach (StarData star in gameData.galaxy.stars)
            {
                if (star != null)
                    required += star.planetCount;
            }
        }
        int current = gameData.factories == null ? 0 : gameData.factories.Length;
        int minimum = gameData.galaxy.starCount * 6;
        if (minimum > required)
            required = minimum;
        if (required <= current)
            return;
        PlanetFactory[] factories = new PlanetFactory[required];
        if (gameData.factories != null)
            Array.Copy(gameData.factories, factories, current);
        gameData.factories = factories;
    }

    /// <summary>
    /// Planets that already have a factory pass. Otherwise a full array throws a described capacity
    /// error instead of letting an index run past the end.
    /// </summary>
    internal static void GuardFactoryIndex(GameData gameData, PlanetData planet)
    {
        if (gameData == null || gameData.factories == null)
            return;
        if (planet != null && planet.factory != null)
            return;
        if (gameData.factoryCount >= gameData.factories.Length)
            throw new TitanWorldsGenerationException(
                "Capacity",
                "factories[" + gameData.factoryCount + "]",
                "the factory array is full; the world contains more bodies than the "
                    + "capacity accounting allowed.");
    }
}

internal static class FactoryCapacityInitPatch
{
    /// <summary>
    /// Harmony binds _gameData by parameter name, so the array is grown before the patched method
    /// uses it.
    /// </summary>
    public static void Prefix(GameData _gameData)
    {
        FactoryCapacityPatch.EnsureCapacity(_gameData);
    }
}

/// <summary>
/// Guarantees expanded planets never hit the native null factory / NRE path.
/// </summary>
internal static class FactoryIndexGuardPatch
{
    /// <summary>
    /// Harmony passes the patched GameData as __instance.
    /// </summary>
    public static void Prefix(GameData __instance, PlanetData planet)
    {
        FactoryCapacityPatch.GuardFactoryIndex(__instance, planet);
    }
}

/// <summary>
/// Scales the native terrain brush distances on expanded rocky worlds.
/// </summary>
internal static class FoundationBrushPatches
{
    /// <summary>
    /// Brush radii that are whole multiples of this value count as native cell-based radii.
    /// </summary>
    private const float RadiusPerCell = 0.990946f;

    /// <summary>
    /// These two methods identify the relief clamp: a Mathf.Min call whose previous instruction is
    /// Mathf.Abs and which has 9f three instructions earlier.
    /// </summary>
    private static readonly MethodInfo ClampRelief = PatchHelpers.DeclaredMethod(
        typeof(UnityEngine.Mathf),
        nameof(UnityEngine.Mathf.Min),
        new[] { typeof(float), typeof(float) });
    private static readonly MethodInfo Abs = PatchHelpers.DeclaredMethod(
        typeof(UnityEngine.Mathf),
        nameof(UnityEngine.Mathf.Abs),
        new[] { typeof(float) });
    /// <summary>
    /// Emitted IL calls these helpers at the start of each patched method.
    /// </summary>
    private static readonly MethodInfo BrushScaleMethod = PatchHelpers.DeclaredMethod(
        typeof(FoundationBrushPatches),
        nameof(BrushScale));
    private static readonly MethodInfo ReliefScaleMethod = PatchHelpers.DeclaredMethod(
        typeof(FoundationBrushPatches),
        nameof(ReliefScale));

    /// <summary>
    /// Every method gets the same transpiler, which chooses what to scale from the method's name.
    /// </summary>
    internal static void Install(Harmony harmony)
    {
        HarmonyMethod rewrite = PatchHelpers.Hook(
            typeof(FoundationBrushPatches),
            nameof(UseWorldBrushDistances));
        foreach (string methodName in new[]
        {
            "ComputeFlattenTerrainReform",
            "FlattenTerrainReform",
            "ComputeRestoreTerrainReform",
            "RestoreTerrainReform",
        })
        {
            harmony.Patch(
                PatchHelpers.DeclaredMethod(
                    typeof(PlanetFactory),
                    methodName),
                transpiler: rewrite);
        }
    }

    /// <summary>
    /// Scales by the rocky build-grid cell spacing; gas planets always get 1.
    /// </summary>
    private static float BrushScale(PlanetFactory factory, float radius)
    {
        PlanetData planet = factory.planet;
        return SquareBrushScale(
            radius,
            RockyBuildGridPatches.CellSpacingScale(planet),
            planet.type != EPlanetType.Gas);
    }

    /// <summary>
    /// Scales relief by the planet's scale; gas planets always get 1.
    /// </summary>
    private static float ReliefScale(PlanetFactory factory, float radius)
    {
        PlanetData planet = factory.planet;
        return SquareBrushScale(
            radius,
            planet.scale,
            planet.type != EPlanetType.Gas);
    }

    /// <summary>
    /// Returns scale only for a solid planet with scale above 1 and a radius that is a whole number
    /// of cells between 1 and 10 cells, within 0.0001; otherwise 1. The negated comparisons also
    /// return 1 for NaN. For example, radius 4.95473 is exactly 5 cells and scales, while radius 5
    /// is 5.0457 cells and returns 1.
    /// </summary>
    internal static float SquareBrushScale(
        float radius,
        float scale,
        bool solid)
    {
        // Native brushes are capped at 9.90946 units (~10 cells). The outer tolerance
        // rejects a mathematically non-native radius instead of changing its footprint.
        const float maximumRadius = 9.90946f;
        if (!solid || !(scale > 1f) || !(radius >= RadiusPerCell)
            || !(radius <= maximumRadius))
            return 1f;
        float cells = radius / RadiusPerCell;
        return System.Math.Abs(cells - System.Math.Round(cells)) < 0.0001d
            ? scale
            : 1f;
    }

    /// <summary>
    /// Prepends code that computes the scale locals and multiplies the radius and fade0 arguments,
    /// then copies the body and inserts a multiply after each recognised constant. Each pattern is
    /// counted, and a count that differs from what this method expects throws at patch time instead
    /// of mis-scaling in play.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<CodeInstruction>
        UseWorldBrushDistances(
            System.Collections.Generic.IEnumerable<CodeInstruction> instructions,
            MethodBase __originalMethod,
            ILGenerator generator)
    {
        var code = new System.Collections.Generic.List<CodeInstruction>(instructions);
        var parameters = __originalMethod.GetParameters();
        // Argument 0 is the instance, so parameter positions shift by one; FindIndex's −1 becomes
        // 0, which signals a missing name.
        int radius = 1 + System.Array.FindIndex(
            parameters,
            parameter => parameter.Name == "radius");
        int fade0 = 1 + System.Array.FindIndex(
            parameters,
            parameter => parameter.Name == "fade0");
        if (radius == 0 || fade0 == 0)
            throw new System.InvalidOperationException(
                "Native terrain brush signature changed.");

        // ComputeRestoreTerrainReform is both restore and relief, ComputeFlattenTerrainReform is
        // relief only, and the other two are neither. The expected relief count is 2, 1, 1 or 0
        // for RestoreTerrainReform.
        bool restore = __originalMethod.Name == "ComputeRestoreTerrainReform";
        bool relief = restore
            || __originalMethod.Name == "ComputeFlattenTerrainReform";
        int expectedRelief = __originalMethod.Name == "RestoreTerrainReform"
            ? 0
            : restore ? 2 : 1;
        var scale = generator.DeclareLocal(typeof(float));
        var reliefScale = expectedRelief > 0
            ? generator.DeclareLocal(typeof(float))
            : null;
        // Both scales are computed from the unscaled radius before it is overwritten.
        var replacement = new System.Collections.Generic.List<CodeInstruction>(
            code.Count + 20)
        {
            new CodeInstruction(OpCodes.Ldarg_0),
            LoadArg(radius),
            new CodeInstruction(OpCodes.Call, BrushScaleMethod),
            new CodeInstruction(OpCodes.Stloc, scale),
        };
        if (reliefScale != null)
        {
            replacement.Add(new CodeInstruction(OpCodes.Ldarg_0));
            replacement.Add(LoadArg(radius));
            replacement.Add(new CodeInstruction(OpCodes.Call, ReliefScaleMethod));
            replacement.Add(new CodeInstruction(OpCodes.Stloc, reliefScale));
        }
        replacement.Add(LoadArg(radius));
        replacement.Add(new CodeInstruction(OpCodes.Ldloc, scale));
        replacement.Add(new CodeInstruction(OpCodes.Mul));
        replacement.Add(StoreArg(radius));
        replacement.Add(LoadArg(fade0));
        replacement.Add(new CodeInstruction(OpCodes.Ldloc, scale));
        replacement.Add(new CodeInstruction(OpCodes.Mul));
        replacement.Add(StoreArg(fade0));

        int reliefPatches = 0;
        int centrePatches = 0;
        int insetPatches = 0;
        int reachPatches = 0;
        int fadePatches = 0;
        for (int index = 0; index < code.Count; index++)
        {
            CodeInstruction instruction = code[index];
            replacement.Add(instruction);
            if (index >= 3 && instruction.Calls(ClampRelief)
                && code[index - 1].Calls(Abs)
                && PatchHelpers.IsFloat(code[index - 3], 9f))
            {
                // The Min result is multiplied by the relief scale; when no relief scale exists,
                // matches are only counted and must total 0.
                if (reliefScale != null)
                    ScaleValue(replacement, reliefScale);
                reliefPatches++;
            }
            if (relief && PatchHelpers.IsFloat(instruction, 8f))
            {
                // The 8f constant is multiplied twice, so it grows by the square of the scale.
                ScaleValue(replacement, scale);
                ScaleValue(replacement, scale);
                centrePatches++;
            }
            // Outside relief methods, a 0.15f pushed right after conv.r4 is scaled once.
            if (!relief && index >= 1 && PatchHelpers.IsFloat(instruction, 0.15f)
                && code[index - 1].opcode == OpCodes.Conv_R4)
            {
                ScaleValue(replacement, scale);
                insetPatches++;
            }
            // In the restore methods, the 9f that feeds an add is scaled as the brush reach.
            if (restore && PatchHelpers.IsFloat(instruction, 9f)
                && index + 1 < code.Count && code[index + 1].opcode == OpCodes.Add)
            {
                ScaleValue(replacement, scale);
                reachPatches++;
            }
            // In the restore methods, the 1.5f that has 0.05f three instructions earlier is scaled
            // as the fade.
            if (restore && PatchHelpers.IsFloat(instruction, 1.5f) && index >= 3
                && PatchHelpers.IsFloat(code[index - 3], 0.05f))
            {
                ScaleValue(replacement, scale);
                fadePatches++;
            }
        }
        if (reliefPatches != expectedRelief || centrePatches != (relief ? 1 : 0)
            || insetPatches != (relief ? 0 : 1)
            || reachPatches != (restore ? 1 : 0)
            || fadePatches != (restore ? 1 : 0))
            throw new System.InvalidOperationException(
                __originalMethod.Name + " terrain distances differ from DSP 29151 "
                    + $"(relief={reliefPatches}, centre={centrePatches}, "
                    + $"inset={insetPatches}, restoreReach={reachPatches}, "
                    + $"restoreFade={fadePatches}).");
        return replacement;
    }

    private static CodeInstruction LoadArg(int index)
    {
        // Ldarg_S takes a byte, so argument indexes must stay within 0–255.
        return new CodeInstruction(OpCodes.Ldarg_S, (byte)index);
    }

    private static CodeInstruction StoreArg(int index)
    {
        return new CodeInstruction(OpCodes.Starg_S, (byte)index);
    }

    /// <summary>
    /// Multiplies the value just pushed on the stack by the given local.
    /// </summary>
    private static void ScaleValue(
        System.Collections.Generic.List<CodeInstruction> code,
        System.Reflection.Emit.LocalBuilder scale)
    {
        code.Add(new CodeInstruction(OpCodes.Ldloc, scale));
        code.Add(new CodeInstruction(OpCodes.Mul));
    }
}
}
