/*
 * Rebuilds a star's planet list from a saved per-star contract, then settles orbits, refreshes
 * light levels and lays out enemy hive orbits. Build is the entry point: it creates each planet in
 * contract order, resizes it, settles all orbits once every planet exists, and then chooses hive
 * orbits from the settled positions. On a fresh world, derived values (size, surface, orbit
 * radius, period, hive orbits) are written back into the contract. When restoring, the same values
 * are regenerated and compared, or read back from the contract, and any mismatch throws. The
 * factory-capacity patches grow the factory array so that every body can own a factory.
 */
using System;
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Validation;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Shared by the generation paths below; keeps no state of its own, apart from reusing the
    /// StarGen static tables in BuildHiveOrbits.
    /// </summary>
    internal static class ExpandedSystemGenerator
    {
        /// <summary>
        /// Converts game distance units to AU; CenterDistanceAu, PlanetaryOuterLimit and
        /// CombatBands divide or multiply by it.
        /// </summary>
        private const double UnitsPerAu = 40000.0;

        /// <summary>
        /// The restoring flag switches each step from writing derived values into the contract to
        /// checking them against it; central is non-null when the star sits in a central multi-star
        /// system.
        /// </summary>
        internal static void Build(GalaxyData galaxy, StarData star, GameDesc gameDesc, StarContract contract,
            P2Contract world, bool restoring, CentralMultiStarContract central = null)
        {
            if (contract == null)
                throw new TitanWorldsGenerationException("Generation", "stars[" + star.index + "]",
                    "expanded star contract is missing.");
            if (star.seed != contract.Seed)
                throw new TitanWorldsGenerationException("Generation", "stars[" + star.index + "].seed",
                    "regenerated star seed differs from the frozen contract.");

            // The body count must fall between 1 and a capacity that depends on the layout mode,
            // so the planet array can never be empty.
            int count = contract.Bodies.Length;
            int capacity = world.UsesNaturalLayout
                ? 32
                : 18;
            if (count <= 0 || count > capacity)
                throw new TitanWorldsGenerationException("Generation", "stars[" + star.index + "].bodies",
                    "body count is outside the contract range.");

            star.planetCount = count;
            star.planets = new PlanetData[count];
            int[] themes = gameDesc.savedThemeIds;
            bool resizing = world.UsesSizeMultipliers;
            bool repairNonGenOneTerrain = restoring && world.UsesGenOneTerrain;
            P2Profile profile = world.LayoutFor(star.index);
            StellarEvolution evolution = world.UsesAstrophysicalRules
                ? StellarEvolutionRules.ForHost(star.type, central)
                : StellarEvolution.None;

            for (int i = 0; i < count; i++)
            {
                BodyContract body = contract.Bodies[i];
                // Each contract entry must sit at its own index, because later steps use
                // ParentIndex to look up star.planets by position.
                if (body == null || body.Index != i)
                    throw new TitanWorldsGenerationException("Generation",
                        "stars[" + star.index + "].bodies[" + i + "]", "body contract is missing or out of order.");

                int parentOrdinal = body.IsMoon ? body.ParentOrdinal : 0;
                int moonSlot = body.IsMoon ? body.MoonSlot : body.PrimaryOrdinal;
                PlanetData planet = world.UsesAstrophysicalRules || world.UsesNaturalLayout
                    ? AstrophysicalThemePatches.CreatePlanet(galaxy, star, gameDesc, themes, body, restoring, evolution,
                        world.UsesNaturalLayout, world.UsesAstrophysicalRules)
                    : PlanetGen.CreatePlanet(galaxy, star, gameDesc, themes, i, parentOrdinal, body.OrbitIndex,
                        moonSlot, body.Gas, body.InfoSeed, body.GenSeed);
                if (planet == null)
                    throw new TitanWorldsGenerationException("Generation",
                        "stars[" + star.index + "].bodies[" + i + "]", "the vanilla planet factory returned no planet.");

                // Resizing runs before ApplyExpandedPlanetSize, so the size recorded into the
                // contract is already in place when the planet's size is applied.
                if (resizing)
                    ResolveSize(star, planet, body, profile, restoring);

                SizePatches.ApplyExpandedPlanetSize(planet, body, resizing, repairNonGenOneTerrain);
                if (world.UsesAstrophysicalRules)
                {
                    // A fresh world freezes the surface from the generated wind strength; a
                    // restore reuses the frozen surface so wind matches the save.
                    if (!restoring)
                        body.Surface = AstrophysicalThemeRules.FreezeSurface(body, planet.windStrength);
                    planet.windStrength = body.Surface.WindStrength;
                    ScaledTerrainReliefPatches.Register(planet, body.Surface);
                }
                // Rocky planets larger than 200 get the scaled build grid and vein clusters; moons
                // qualify only when the layout randomizes every size.
                if (world.UsesRefinedSurface
                    && body.SizeCategory == PlanetSizeCategory.Rocky
                    && (!body.IsMoon || (profile.PlanetaryLayout?.RandomizeAllSizes == true))
                    && body.ActualRadius > 200.0)
                {
                    RockyBuildGridPatches.Register(planet, body.IsMoon);
                    ScaledVeinClusters.Register(planet, world.UsesAreaVeins);
                }
                star.planets[i] = planet;
            }

            // Runs after the loop because it needs the complete planet list of the host.
            if (world.UsesAstrophysicalRules)
                CompanionRareVeinEnricher.PrepareHost(star, contract, world, evolution, restoring);

            if (resizing)
            {
                // With a central multi-star contract, its planetary boundary in AU is converted to
                // game units; otherwise the star's physics radius is used.
                double defaultBoundaryAu = central == null
                    ? star.physicsRadius
                    : central.PlanetaryBoundaryAu * UnitsPerAu;
                // Only the natural layout caps orbits by the distance to neighbouring stars; other
                // layouts pass infinity, so no cap applies.
                double outerLimit = world.UsesNaturalLayout
                    ? PlanetaryOuterLimit(galaxy, star, world.UsesCombatLayout)
                    : double.PositiveInfinity;
                SettleOrbits(star, defaultBoundaryAu, contract.Bodies, restoring, outerLimit);
            }

            // Asteroid belt indices and radii are zeroed for every expanded system, whatever the
            // layout.
            star.asterBelt1OrbitIndex = 0f;
            star.asterBelt2OrbitIndex = 0f;
            star.asterBelt1Radius = 0f;
            star.asterBelt2Radius = 0f;

            // Hive orbits come last because both builders read the settled planet orbits and sun
            // distances.
            if (world.UsesCombatLayout)
                BuildCombatHiveOrbits(galaxy, star, contract, central, world.Input.Seed, restoring);
            else
                BuildHiveOrbits(star, gameDesc);
        }

        /// <summary>
        /// On restore this only verifies the planet against the contract; on a fresh world it
        /// resolves the size and records the theme chosen.
        /// </summary>
        private static void ResolveSize(StarData star, PlanetData planet, BodyContract body, P2Profile layout, bool restoring)
        {
            string where = string.Format("star {0}, planet {1}, theme {2}", star.id, planet.id, planet.theme);
            bool isGas = planet.type == EPlanetType.Gas;
            // Theme selection can yield a gas giant where the contract needs a rocky body, or the
            // reverse; this cannot be repaired here, so generation stops.
            if (isGas != body.Gas)
                throw new TitanWorldsGenerationException("Size", where,
                    "The native theme selection did not return the required planet type. Try another seed or theme set.");

            PlanetSizeCategory category = SizeChoices.Classify(isGas, planet.gasItems);
            if (restoring)
            {
                if (body.SizeCategory != category || body.ThemeId != planet.theme)
                    throw new TitanWorldsGenerationException("Persistence", where,
                        "The native theme or its size category differs from the frozen contract.");
                return;
            }

            ContractFactory.ResolveSize(body, layout, category);
            body.ThemeId = planet.theme;
        }

        /// <summary>
        /// Half the distance to the nearest other star, capped at 45 AU, minus a clearance that is
        /// larger in combat layouts, returned in game units. Example: nearest star 20 AU away in
        /// combat gives (10 − 4.2135) × 40000 = 231460 units.
        /// </summary>
        private static double PlanetaryOuterLimit(GalaxyData galaxy, StarData star, bool combat)
        {
            double nearestUnits = 45.0;
            foreach (StarData other in galaxy.stars)
            {
                if (!ReferenceEquals(star, other))
                    nearestUnits = Math.Min(nearestUnits, CenterDistanceAu(star, other) * 0.5);
            }

            double clearanceAu = combat
                ? 4.2135
                : 0.0251;
            return (nearestUnits - clearanceAu) * UnitsPerAu;
        }

        /// <summary>
        /// Hands every body's current radius to SizeOrbitPlanner, applies the settled radii, then
        /// rescales periods, rotations and luminosity to match.
        /// </summary>
        private static void SettleOrbits(StarData star, double stellarBoundary, BodyContract[] contract, bool restoring,
            double outerLimit)
        {
            SizeOrbitBody[] orbitBodies = new SizeOrbitBody[contract.Length];
            // Periods are captured before any radius changes, so the loop below can tell whether a
            // body's year, or its parent's, has changed.
            double[] parentPeriods = new double[contract.Length];
            for (int i = 0; i < contract.Length; i++)
            {
                BodyContract body = contract[i];
                PlanetData planet = star.planets[i];
                // The check after this line compares the float cast with the stored double and
                // throws when the saved radius has no exact float value; a fresh world stores the
                // float itself at the assignment of OrbitRadiusAu below, which keeps that check
                // passing.
                float currentRadius = restoring ? (float)body.OrbitRadiusAu : planet.orbitRadius;
                if (restoring && currentRadius != body.OrbitRadiusAu)
                    throw new TitanWorldsGenerationException("Persistence",
                        string.Format("star {0}, planet {1}", star.id, planet.id),
                        "The frozen orbit radius is not representable by the native planet record.");
                orbitBodies[i] = new SizeOrbitBody(
                    planet.id,
                    body.IsMoon ? body.ParentIndex : -1,
                    planet.realRadius,
                    currentRadius);
                parentPeriods[i] = planet.orbitalPeriod;
            }

            float[] settled = SizeOrbitPlanner.Settle(star.id, stellarBoundary, orbitBodies, restoring, outerLimit);
            for (int i = 0; i < contract.Length; i++)
            {
                BodyContract body = contract[i];
                PlanetData planet = star.planets[i];
                // A primary planet is its own parent here, so the period and distance lookups
                // below use its own record.
                int parentIndex = body.IsMoon ? body.ParentIndex : i;
                float oldRadius = planet.orbitRadius;
                float newRadius = settled[i];

                planet.orbitRadius = newRadius;
                if (restoring)
                {
                    planet.orbitalPeriod = body.OrbitalPeriodSeconds;
                }
                else
                {
                    if (newRadius != oldRadius)
                        planet.orbitalPeriod *= Math.Pow((double)newRadius / oldRadius, 1.5);
                    body.OrbitRadiusAu = newRadius;
                    body.OrbitalPeriodSeconds = planet.orbitalPeriod;
                }

                PlanetData parentPlanet = star.planets[parentIndex];
                double oldParentPeriod = parentPeriods[parentIndex];
                double newParentPeriod = parentPlanet.orbitalPeriod;
                // Rotation is rescaled only when the relevant year changed, which for a moon means
                // its parent's orbital period.
                if (oldParentPeriod != newParentPeriod)
                    planet.rotationPeriod = ResizeRotation(planet, oldParentPeriod, newParentPeriod, oldRadius);

                // The sun distance is the parent planet's orbit radius, so a moon shares its
                // parent's light level.
                if (planet.sunDistance != parentPlanet.orbitRadius)
                {
                    planet.sunDistance = parentPlanet.orbitRadius;
                    // Brightness above 1 is compressed by three rounds of ln(x)+1, then rounded to
                    // two decimals. Example: lightBalanceRadius 1 and distance 0.24 give 4^0.6 ≈
                    // 2.297 → 1.832 → 1.605 → 1.473 → 1.47.
                    float luminosity = Mathf.Pow(star.lightBalanceRadius / (planet.sunDistance + 0.01f), 0.6f);
                    if (luminosity > 1f)
                        for (int n = 0; n < 3; n++)
                            luminosity = Mathf.Log(luminosity) + 1f;
                    planet.luminosity = Mathf.Round(luminosity * 100f) / 100f;
                }
            }
        }

        /// <summary>
        /// Tidally locked bodies follow the new year directly, or half or a quarter of it. Other
        /// bodies keep their sidereal spin: the old year's term is removed from 1/|period| and the
        /// new year's term is added, keeping the sign for retrograde spin.
        /// </summary>
        private static double ResizeRotation(PlanetData planet, double sourceYear, double newYear, float sourceRadius)
        {
            if ((planet.singularity & EPlanetSingularity.TidalLocked) != 0)
                return newYear;
            if ((planet.singularity & EPlanetSingularity.TidalLocked2) != 0)
                return newYear * 0.5;
            if ((planet.singularity & EPlanetSingularity.TidalLocked4) != 0)
                return newYear * 0.25;

            // Example: rotation 1000 with years 10000 → 20000 and no radius change gives 1/(0.0009
            // + 0.00005) ≈ 1052.6.
            double inverse = 1.0 / Math.Abs(planet.rotationPeriod) - 1.0 / sourceYear;
            // For planets orbiting the star, planet.orbitRadius already holds the settled value,
            // so the spin term is divided by (new/old radius)^0.25.
            if (planet.orbitAround == 0)
                inverse /= Math.Pow(planet.orbitRadius / (double)sourceRadius, 0.25);
            return Math.Sign(planet.rotationPeriod) / (inverse + 1.0 / newYear);
        }

        /// <summary>
        /// Plans hive orbits from the galaxy and star seeds, so a restore can regenerate them and
        /// compare them with the frozen copy before using it.
        /// </summary>
        private static void BuildCombatHiveOrbits(GalaxyData galaxy, StarData star, StarContract contract,
            CentralMultiStarContract central, int galaxySeed, bool restoring)
        {
            // Same nearest-neighbour half-distance as PlanetaryOuterLimit, in AU and capped at 45,
            // but without subtracting a clearance.
            double nearestUnits = 45.0;
            for (int i = 0; i < galaxy.starCount; i++)
            {
                StarData other = galaxy.stars[i];
                if (!ReferenceEquals(star, other))
                    nearestUnits = Math.Min(nearestUnits, CenterDistanceAu(star, other) * 0.5);
            }

            CombatRadialBand[] occupied = CombatBands(star, central);
            CombatHiveOrbit[] visible = CombatHiveOrbitPlanner.Plan(
                star.id,
                galaxySeed,
                star.seed,
                central?.TotalMass ?? star.mass,
                star.orbitScaler,
                nearestUnits,
                occupied,
                StarGen.hiveOrbitRadius);
            // On restore the frozen orbits are validated, each regenerated orbit must match its
            // frozen counterpart, and the frozen values are the ones applied.
            if (restoring)
            {
                CombatHiveOrbitPlanner.ValidateFrozen(star.id, contract.HiveOrbits);
                for (int i = 0; i < visible.Length; i++)
                    if (!visible[i].Matches(contract.HiveOrbits[i]))
                        throw CombatHiveOrbitPlanner.Invalid(star.id, i,
                            "The regenerated orbit differs from the frozen combat contract.");
                visible = contract.HiveOrbits;
            }
            else
            {
                contract.HiveOrbits = visible;
            }

            // Eight slots are always allocated; entries are filled from the planned orbits in
            // order.
            star.hiveAstroOrbits = new AstroOrbitData[8];
            for (int i = 0; i < visible.Length; i++)
            {
                CombatHiveOrbit orbit = visible[i];
                star.hiveAstroOrbits[i] = CreateHiveOrbit(orbit.RadiusAu, orbit.InclinationDegrees,
                    orbit.LongitudeDegrees, orbit.PhaseDegrees, orbit.PeriodSeconds);
            }
        }

        /// <summary>
        /// Checks that every star's outermost hive slot keeps a minimum gap from each other star's
        /// occupied extent. It reads slot 7 of every star, so all hive orbits must already be
        /// built.
        /// </summary>
        internal static void ValidateCombatNeighbors(GalaxyData galaxy, P2Contract world)
        {
            if (!world.UsesCombatLayout)
                return;

            CombatRadialBand[] outer = new CombatRadialBand[galaxy.starCount];
            for (int i = 0; i < outer.Length; i++)
            {
                StarData star = galaxy.stars[i];
                CentralMultiStarSystem central;
                CentralMultiStarRuntime.TryGet(star, out central);
                CombatRadialBand[] bands = CombatBands(star, central?.Contract);
                // Keeps the band with the largest outer edge; bands[0] is the star itself, so
                // there is always a starting value.
                outer[i] = bands[0];
                foreach (CombatRadialBand band in bands)
                    if (band.OuterAu > outer[i].OuterAu)
                        outer[i] = band;
            }

            for (int host = 0; host < outer.Length; host++)
            {
                StarData star = galaxy.stars[host];
                const int slot = 7;
                const double minimumSeparationAu = 0.2751;
                double radius = star.hiveAstroOrbits[slot].orbitRadius;
                for (int other = 0; other < outer.Length; other++)
                {
                    if (host == other)
                        continue;
                    StarData otherStar = galaxy.stars[other];
                    double center = CenterDistanceAu(star, otherStar);
                    // The neighbour's own slot-7 orbit plus 0.25 AU competes with its outermost
                    // band as the boundary.
                    double otherOuter = otherStar.hiveAstroOrbits[slot].orbitRadius + 0.25;
                    double boundary = Math.Max(outer[other].OuterAu, otherOuter);
                    // Example: stars 10 AU apart, host slot radius 4 and neighbour boundary 5
                    // leave 1 AU, which passes the 0.2751 minimum.
                    double separation = center - radius - boundary;
                    if (separation < minimumSeparationAu)
                    {
                        // The message names whichever boundary was larger: the neighbour's hive
                        // slot or the astro that owns the widest band.
                        string owner = boundary == otherOuter
                            ? $"host {otherStar.id}'s outer hive slot"
                            : $"astro {outer[other].AstroId}";
                        throw CombatHiveOrbitPlanner.Invalid(star.id, slot,
                            FormattableString.Invariant($"The settled orbit and {owner} need {minimumSeparationAu:F4} AU, but have {separation:F4} AU. Reduce the occupied extent or change the seed."));
                    }
                }
            }
        }

        private static double CenterDistanceAu(StarData first, StarData second)
        {
            VectorLF3 delta = first.uPosition - second.uPosition;
            return delta.magnitude / UnitsPerAu;
        }

        /// <summary>
        /// Returns the star's band first, then one band per planet with no parent, spanning its
        /// orbit radius plus or minus its reach. The reach is the planet's own radius in AU, or the
        /// farthest moon orbit radius plus moon radius, whichever is larger. Owner records the
        /// astro id that sets that reach.
        /// </summary>
        internal static CombatRadialBand[] CombatBands(StarData host, CentralMultiStarContract central)
        {
            double[] orbitalRadius = new double[host.planetCount];
            int[] owner = new int[host.planetCount];
            int moons = 0;
            for (int i = 0; i < host.planetCount; i++)
            {
                PlanetData planet = host.planets[i];
                double actual = planet.realRadius / UnitsPerAu;
                PlanetData parent = planet.orbitAroundPlanet;
                if (parent == null)
                {
                    orbitalRadius[i] = actual;
                    owner[i] = planet.astroId;
                    moons++;
                }
                else if (planet.orbitRadius + actual > orbitalRadius[parent.index])
                {
                    orbitalRadius[parent.index] = planet.orbitRadius + actual;
                    owner[parent.index] = planet.astroId;
                }
            }

            // The division by UnitsPerAu binds before ??, so it applies only to the fallback; the
            // central contract's edge is already in AU.
            double stellarBoundary = central?.StellarEdgeAu
                ?? Math.Max(host.physicsRadius, host.acdiskRadius * 800.0)
                    / UnitsPerAu;
            var bands = new CombatRadialBand[moons + 1];
            bands[0] = new CombatRadialBand(host.astroId, 0.0, stellarBoundary);
            int next = 1;
            for (int i = 0; i < host.planetCount; i++)
            {
                PlanetData planet = host.planets[i];
                if (planet.orbitAroundPlanet == null)
                    bands[next++] = new CombatRadialBand(owner[i],
                        Math.Max(0.0, planet.orbitRadius - orbitalRadius[i]),
                        planet.orbitRadius + orbitalRadius[i]);
            }
            return bands;
        }

        /// <summary>
        /// The layout used when combat layout is off. Hive radii that are reserved by a planet's
        /// orbit index or lie within 0.16 of a planet's scaled sun distance are excluded. Each of
        /// the eight slots then draws one of the remaining radii at random, or falls back to
        /// PickBestHiveOrbitRadius.
        /// </summary>
        private static void BuildHiveOrbits(StarData star, GameDesc gameDesc)
        {
            // This is the shared static array from StarGen, reset to true before every use.
            bool[] available = StarGen.hiveOrbitCondition;
            for (int i = 0; i < available.Length; i++)
                available[i] = true;

            for (int i = 0; i < star.planetCount; i++)
            {
                PlanetData planet = star.planets[i];
                if (planet == null)
                    continue;

                // Moons reserve through their parent's orbit index.
                int orbitIndex = planet.orbitAroundPlanet == null
                    ? planet.orbitIndex
                    : planet.orbitAroundPlanet.orbitIndex;
                if (orbitIndex >= 1 && orbitIndex < StarGen.planet2HiveOrbitTable.Length)
                {
                    int reserved = StarGen.planet2HiveOrbitTable[orbitIndex];
                    if (reserved >= 0 && reserved < available.Length)
                        available[reserved] = false;
                }

                float radius = planet.sunDistance
                    / Mathf.Max(0.001f, star.orbitScaler);
                float tolerance = 0.16f;
                for (int orbit = 0; orbit < available.Length; orbit++)
                {
                    if (Mathf.Abs(StarGen.hiveOrbitRadius[orbit] - radius) < tolerance)
                        available[orbit] = false;
                }
            }

            // A seeded generator keeps the picks reproducible from the star seed alone.
            var random = new DotNet35Random(GlobalRandomSeed(star));
            star.hiveAstroOrbits = new AstroOrbitData[8];
            bool[] claimed = new bool[available.Length];
            int remaining = 0;
            for (int i = 0; i < available.Length; i++)
                if (available[i])
                    remaining++;

            for (int slot = 0; slot < star.hiveAstroOrbits.Length; slot++)
            {
                float radius = 0.3f;
                if (remaining > 0)
                {
                    // Draws the pick-th still-available orbit, so each remaining radius has equal
                    // chance; a claimed radius is not drawn twice.
                    int pick = random.Next(remaining);
                    for (int orbit = 0; orbit < available.Length; orbit++)
                    {
                        if (!available[orbit])
                            continue;
                        if (pick == 0)
                        {
                            radius = StarGen.hiveOrbitRadius[orbit];
                            available[orbit] = false;
                            claimed[orbit] = true;
                            remaining--;
                            break;
                        }
                        pick--;
                    }
                }
                else
                {
                    radius = PickBestHiveOrbitRadius(star, claimed, slot);
                }

                // Each slot always consumes exactly three draws here, so the angles depend only on
                // how many selection draws came before.
                double inclination = random.NextDouble() * 2.0 - 1.0;
                double longitude = random.NextDouble() * 360.0;
                double phase = random.NextDouble() * 360.0;
                // Signed power 0.7 pushes inclinations away from the plane: a draw of 0.5 becomes
                // 0.5^0.7 × 90 ≈ 55.4 degrees.
                inclination = Math.Sign(inclination) * Math.Pow(Math.Abs(inclination), 0.7) * 90.0;
                float actualRadius = radius * star.orbitScaler;
                // Saves with a build number of 20700 or higher use the scaled radius; older saves
                // use the unscaled radius with a different constant.
                double period = gameDesc.creationVersion.Build >= 20700
                    ? Math.Sqrt(4.0 * Math.PI * Math.PI * actualRadius * actualRadius * actualRadius
                        / (5.415420796208153e-06 * star.mass))
                    : Math.Sqrt(4.0 * Math.PI * Math.PI * radius * radius * radius
                        / (1.3538551990520382e-06 * star.mass));

                star.hiveAstroOrbits[slot] = CreateHiveOrbit(actualRadius, (float)inclination,
                    (float)longitude, (float)phase, period);
            }
        }

        /// <summary>
        /// Picks the unused hive radius farthest from every planet's scaled sun distance and marks
        /// it used. If all are used, it cycles by slot without marking.
        /// </summary>
        private static float PickBestHiveOrbitRadius(StarData star, bool[] used, int slot)
        {
            int best = -1;
            // Starting at MinValue lets the first unused candidate win even when the star has no
            // planets, where its nearest distance stays MaxValue.
            float bestDistance = float.MinValue;
            float scaler = Mathf.Max(0.001f, star.orbitScaler);
            for (int i = 0; i < StarGen.hiveOrbitRadius.Length; i++)
            {
                if (used[i])
                    continue;
                float candidate = StarGen.hiveOrbitRadius[i];
                float nearest = float.MaxValue;
                for (int p = 0; p < star.planetCount; p++)
                {
                    PlanetData planet = star.planets[p];
                    if (planet == null)
                        continue;
                    float distance = Mathf.Abs(candidate - planet.sunDistance / scaler);
                    if (distance < nearest)
                        nearest = distance;
                }
                if (nearest > bestDistance)
                {
                    bestDistance = nearest;
                    best = i;
                }
            }

            if (best < 0)
                best = slot % StarGen.hiveOrbitRadius.Length;
            else
                used[best] = true;
            return StarGen.hiveOrbitRadius[best];
        }

        private static AstroOrbitData CreateHiveOrbit(float radius, float inclination, float longitude,
            float phase, double period)
        {
            var orbit = new AstroOrbitData();
            orbit.orbitRadius = radius;
            orbit.orbitInclination = inclination;
            orbit.orbitLongitude = longitude;
            orbit.orbitPhase = phase;
            orbit.orbitalPeriod = period;
            // Rotates by longitude about the up axis after tilting by inclination about forward;
            // the orbit normal is that rotation applied to up.
            orbit.orbitRotation = Quaternion.AngleAxis(longitude, Vector3.up)
                * Quaternion.AngleAxis(inclination, Vector3.forward);
            orbit.orbitNormal = Maths.QRotateLF(orbit.orbitRotation, new VectorLF3(0f, 1f, 0f)).normalized;
            return orbit;
        }

        private static int GlobalRandomSeed(StarData star)
        {
            // Wrapping multiply-add, masked to a non-negative value; zero is replaced by 1.
            int globalSeed = unchecked(star.seed * -1640531535 + 2135587861) & int.MaxValue;
            return globalSeed == 0 ? 1 : globalSeed;
        }
    }

    /// <summary>
    /// Harmony prefix that grows the factory array before the game data it receives sets up its
    /// factories.
    /// </summary>
    internal static class FactoryCapacityInitPatch
    {
        public static void Prefix(GameData _gameData)
        {
            FactoryCapacityPatch.EnsureCapacity(_gameData);
        }
    }

    /// <summary>
    /// Harmony prefix that checks for a free slot before a factory is created for a planet that has
    /// none.
    /// </summary>
    internal static class FactoryIndexGuardPatch
    {
        public static void Prefix(GameData __instance, PlanetData planet)
        {
            FactoryCapacityPatch.GuardFactoryIndex(__instance, planet);
        }
    }

    internal static class FactoryCapacityPatch
    {
        /// <summary>
        /// The array only ever grows: required is the larger of the total planet count and six per
        /// star, and existing entries are copied over. Example: 10 stars with 40 planets need 60
        /// slots; with 80 planets, 80.
        /// </summary>
        internal static void EnsureCapacity(GameData gameData)
        {
            if (gameData == null || gameData.galaxy == null)
                return;

            int required = 0;
            if (gameData.galaxy.stars != null)
                foreach (StarData star in gameData.galaxy.stars)
                    if (star != null)
                        required += star.planetCount;

            int existing = gameData.factories == null ? 0 : gameData.factories.Length;
            int expectedMinimum = gameData.galaxy.starCount * 6;
            if (expectedMinimum > required)
                required = expectedMinimum;
            if (required <= existing)
                return;

            var replacement = new PlanetFactory[required];
            if (gameData.factories != null)
                Array.Copy(gameData.factories, replacement, existing);
            gameData.factories = replacement;
        }

        internal static void GuardFactoryIndex(GameData gameData, PlanetData planet)
        {
            // A planet that already has a factory needs no new slot, so the check is skipped.
            if (gameData == null || gameData.factories == null || (planet != null && planet.factory != null))
                return;
            if (gameData.factoryCount >= gameData.factories.Length)
                throw new TitanWorldsGenerationException("Capacity", "factories[" + gameData.factoryCount + "]",
                    "the factory array is full; the world contains more bodies than the capacity accounting allowed.");
        }
    }
}
