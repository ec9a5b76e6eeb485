/*
 * Checks a generated galaxy snapshot and throws a TitanWorldsGenerationException at the first
 * broken rule, carrying a dotted data path such as stars[2].planets[0].id and a reason. Validate
 * always runs the core pass first. It checks the input settings, then walks every star and its
 * planets in array order: id encoding, moon-to-parent links, themes, gas arrays, astro and graph
 * records, and finite or positive numbers. It ends with the birth star and birth planet. When a
 * contract is supplied, a second pass compares each regenerated star and body with the frozen
 * contract entry at the same index. Duplicate tracking and counts live in local sets and counters
 * created inside each call.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Models;

namespace TitanWorlds.Validation
{
    /// <summary>
    /// Every check goes through Require, Finite or Positive, so a failed check throws immediately
    /// and later checks in the same call never run; callers only ever see the first problem.
    /// </summary>
    public static class GalaxyValidator
    {
        /// <summary>
        /// Inclusive bounds for input.AlgorithmVersion, compared as plain integers in
        /// ValidateInput.
        /// </summary>
        public const int MinimumAlgorithmVersion = 20200101;
        public const int MaximumAlgorithmVersion = 20591231;
        /// <summary>
        /// Star astro ids are Id * 100 and planet ids Id * 100 + index + 1, so with at most 255
        /// stars the largest possible id is 255 * 100 + 99 = 25599, just under this exclusive
        /// bound.
        /// </summary>
        public const int MaximumAstroIdExclusive = 25600;
        public const int MaximumSupportedStars = 255;
        /// <summary>
        /// Planet ids use the two low decimal digits of the encoding; a 100th planet of star 3
        /// would get 300 + 99 + 1 = 400, which is star 4's astro id.
        /// </summary>
        public const int MaximumPlanetsPerStar = 99;
        /// <summary>
        /// Equals 255 stars times 99 planets, the most the id encoding can address.
        /// </summary>
        public const int MaximumPlanets = 25245;
        /// <summary>
        /// Core checks only; equivalent to passing a null contract.
        /// </summary>
        public static void Validate(GalaxySnapshot galaxy)
        {
            Validate(galaxy, null);
        }

        /// <summary>
        /// The core pass runs first, so the contract comparison can index stars, planets and
        /// parents knowing they are non-null and consistently numbered.
        /// </summary>
        public static void Validate(GalaxySnapshot galaxy, P2Contract contract)
        {
            ValidateCore(galaxy);
            if (contract != null)
            {
                ValidateExpanded(galaxy, contract);
            }
        }

        private static void ValidateCore(GalaxySnapshot galaxy)
        {
            Require(galaxy != null, "galaxy", "generation returned no galaxy.");
            Require(galaxy.SchemaVersion == 1, "schemaVersion", "unsupported snapshot schema.");
            ValidateInput(galaxy.Input);
            GenerationInput input = galaxy.Input;
            Require(galaxy.StarCount > 0, "starCount", "generation returned no stars.");
            // The generator may return fewer stars than requested but never more.
            Require(galaxy.StarCount <= input.RequestedStarCount, "starCount", "actual star count exceeds the requested count.");
            Require(galaxy.StarCount <= MaximumSupportedStars, "starCount", "star count exceeds the vanilla astro-id capacity.");
            // The array must match StarCount exactly so the loop below covers every reported star
            // and nothing else.
            Require(galaxy.Stars != null && galaxy.Stars.Length == galaxy.StarCount, "stars", "star array length differs from the actual star count.");
            HashSet<int> planetIds = new HashSet<int>();
            // A null RequestedThemeIds means no saved theme set; requestedThemes then stays null
            // and planet themes are checked against the effective set instead.
            HashSet<int> requestedThemes = input.RequestedThemeIds == null ? null : Set(input.RequestedThemeIds);
            HashSet<int> effectiveThemes = Set(input.EffectiveThemeIds);
            PlanetSnapshot birthPlanet = null;
            // Counts planets across all stars for the total limit checked after the loop.
            int planetCount = 0;
            for (int starIndex = 0; starIndex < galaxy.Stars.Length; starIndex++)
            {
                StarSnapshot star = galaxy.Stars[starIndex];
                string starPath = "stars[" + starIndex + "]";
                Require(star != null, starPath, "null star slot.");
                // Example: the star at array position 2 must have Id 3 and Index 2; the id
                // arithmetic for planets, parents and the birth star depends on this.
                Require(star.Id == starIndex + 1 && star.Index == starIndex, starPath + ".id/index", "star IDs and array indices must be contiguous.");
                Require(star.GalaxyBackReferenceValid, starPath + ".galaxy", "star.galaxy does not point at the generated galaxy.");
                Require(!string.IsNullOrEmpty(star.Type) && !string.IsNullOrEmpty(star.SpectralType), starPath + ".type", "star classification is missing.");
                Finite(star.X, starPath + ".position.x");
                Finite(star.Y, starPath + ".position.y");
                Finite(star.Z, starPath + ".position.z");
                Positive(star.Mass, starPath + ".mass");
                Finite(star.Lifetime, starPath + ".lifetime");
                Finite(star.Age, starPath + ".age");
                Finite(star.Temperature, starPath + ".temperature");
                Finite(star.Luminosity, starPath + ".luminosity");
                Positive(star.Radius, starPath + ".radius");
                Finite(star.HabitableRadius, starPath + ".habitableRadius");
                Finite(star.LightBalanceRadius, starPath + ".lightBalanceRadius");
                Finite(star.DysonRadius, starPath + ".dysonRadius");
                Positive(star.OrbitScaler, starPath + ".orbitScaler");
                Finite(star.ResourceCoefficient, starPath + ".resourceCoefficient");
                Finite(star.SafetyFactor, starPath + ".safetyFactor");
                Require(star.InitialHiveCount >= 0 && star.MaxHiveCount >= 0, starPath + ".hiveCounts", "dark fog hive counts cannot be negative.");
                Require(star.Planets != null && star.Planets.Length == star.PlanetCount, starPath + ".planets", "planet array length differs from the recorded planet count.");
                Require(star.Planets.Length != 0, starPath + ".planets", "a vanilla star must own at least one planet.");
                Require(star.Planets.Length <= MaximumPlanetsPerStar, starPath + ".planets", "planet count overlaps the next star's encoded id block.");
                Require(star.AstroPresent, starPath + ".astro", "the star has no record in the galaxy astro buffer.");
                Require(star.AstroId > 0 && star.AstroId < MaximumAstroIdExclusive && star.AstroRecordId > 0 && star.AstroRecordId < MaximumAstroIdExclusive, starPath + ".astro.id", "star astro address exceeds a vanilla CPU/GPU buffer.");
                // Example: star Id 7 must have astro id 700.
                Require(star.AstroId == star.Id * 100, starPath + ".astroId", "the star astro address does not match its encoded id.");
                Require(star.AstroRecordId == star.Id * 100, starPath + ".astro.id", "the star astro record id does not match the encoded star id.");
                Require(star.AstroType == "Star", starPath + ".astro.type", "the star astro record is not a star.");
                Require(star.AstroParentId == 0, starPath + ".astro.parentId", "the star astro record must not have a parent.");
                Positive(star.AstroRadius, starPath + ".astro.radius");
                Require(star.GraphNodePresent, starPath + ".graphNode", "the star has no entry in the galaxy graph node array.");
                // Graph nodes are indexed like the star array, so the node index equals array
                // position, not Id.
                Require(star.GraphNodeIndex == starIndex, starPath + ".graphNode.index", "the graph node index does not match the star index.");
                Finite(star.GraphNodeX, starPath + ".graphNode.position.x");
                Finite(star.GraphNodeY, starPath + ".graphNode.position.y");
                Finite(star.GraphNodeZ, starPath + ".graphNode.position.z");
                Require(star.GraphNodeX == star.X && star.GraphNodeY == star.Y && star.GraphNodeZ == star.Z, starPath + ".graphNode.position", "the graph node position differs from the star position.");
                // Both sets are created fresh for each star, so primary numbers and moon numbers
                // only need to be unique within one star system.
                HashSet<int> primaryNumbers = new HashSet<int>();
                HashSet<(int, int)> moonNumbers = new HashSet<(int, int)>();
                for (int planetIndex = 0; planetIndex < star.Planets.Length; planetIndex++)
                {
                    PlanetSnapshot planet = star.Planets[planetIndex];
                    planetCount++;
                    string planetPath = starPath + ".planets[" + planetIndex + "]";
                    Require(planet != null, planetPath, "null planet slot.");
                    // Computed in long arithmetic; example: star 3 at array position 0 expects
                    // 301, position 4 expects 305.
                    long expectedId = star.Id * 100L + planetIndex + 1;
                    Require(planet.Id > 0 && planet.Id < MaximumAstroIdExclusive, planetPath + ".id", "planet astro address exceeds a vanilla CPU/GPU buffer.");
                    // Also rejects a layout whose expected id would reach 25600 even when
                    // planet.Id itself is in range.
                    Require(expectedId < MaximumAstroIdExclusive && planet.Id == expectedId, planetPath + ".id", "planet id must encode the host star and the contiguous array index.");
                    Require(planet.Index == planetIndex, planetPath + ".index", "planet index must match its host array index.");
                    // planetIds spans the whole galaxy, so the same id appearing under two stars
                    // is caught here.
                    Require(planetIds.Add(planet.Id), planetPath + ".id", "duplicate planet id.");
                    Require(planet.HostStarId == star.Id, planetPath + ".hostStarId", "planet host differs from its containing star.");
                    Require(planet.HostStarBackReferenceValid, planetPath + ".hostStar", "planet.star does not point at the containing star.");
                    Require(planet.GalaxyBackReferenceValid, planetPath + ".galaxy", "planet.galaxy does not point at the generated galaxy.");
                    // OrbitAround 0 marks a primary planet; a positive value marks a moon and
                    // names the Number of the primary it circles.
                    Require(planet.Number > 0 && planet.OrbitIndex > 0 && planet.OrbitAround >= 0, planetPath + ".orbit", "planet number/orbit index/orbit-around values are not usable.");
                    if (planet.OrbitAround == 0)
                    {
                        Require(planet.ParentPlanetId == 0, planetPath + ".parentPlanetId", "a primary planet must not have a moon parent.");
                        Require(planet.ParentPlanetReferenceNull, planetPath + ".orbitAroundPlanet", "a primary planet has a live moon-parent reference.");
                        Require(primaryNumbers.Add(planet.Number), planetPath + ".number", "duplicate primary planet number.");
                    }
                    else
                    {
                        // Reverses the id encoding: for star 3 a ParentPlanetId of 302 gives
                        // parentIndex 1. A parent id of 0 gives -301, and one from star 4 such as
                        // 402 gives 101; the next check rejects both before the array is indexed.
                        int parentIndex = planet.ParentPlanetId - star.Id * 100 - 1;
                        Require(parentIndex >= 0 && parentIndex < planetIndex, planetPath + ".parentPlanetId", "moon parent must exist earlier in the same star's planet array.");
                        PlanetSnapshot parent = star.Planets[parentIndex];
                        // The parent lies earlier in the array, so it has already passed its own
                        // checks; requiring it to be primary rules out moons of moons.
                        Require(parent.OrbitAround == 0, planetPath + ".orbitAround", "moon parent must itself be a primary planet.");
                        Require(parent.Number == planet.OrbitAround, planetPath + ".orbitAround", "moon orbitAround must equal the parent planet number.");
                        Require(parent.Id < planet.Id, planetPath + ".parentPlanetId", "moon parent must precede the moon.");
                        // Keyed by parent id and moon number, so two moons may share a Number when
                        // they orbit different primaries.
                        Require(moonNumbers.Add((planet.ParentPlanetId, planet.Number)), planetPath + ".number", "duplicate moon number for the same parent planet.");
                        Require(!planet.ParentPlanetReferenceNull, planetPath + ".orbitAroundPlanet", "a moon has no live parent-planet reference.");
                        Require(planet.ParentPlanetBackReferenceValid, planetPath + ".orbitAroundPlanet", "moon parent is not the earlier primary-planet instance in its host star array.");
                    }
                    Require(planet.ThemeResolvable, planetPath + ".theme", "planet theme is not present in the theme database.");
                    Require(planet.Theme > 0, planetPath + ".theme", "planet theme id is not positive.");
                    // A saved theme set takes precedence over the effective theme order.
                    if (requestedThemes != null)
                    {
                        Require(requestedThemes.Contains(planet.Theme), planetPath + ".theme", "planet theme is outside the saved generation theme set.");
                    }
                    else
                    {
                        Require(effectiveThemes.Contains(planet.Theme), planetPath + ".theme", "planet theme is outside the current LDB theme order used by the vanilla fallback.");
                    }
                    Require(!string.IsNullOrEmpty(planet.Type), planetPath + ".type", "planet classification is missing.");
                    Positive(planet.Radius, planetPath + ".radius");
                    Positive(planet.Scale, planetPath + ".scale");
                    Positive(planet.RealRadius, planetPath + ".realRadius");
                    Require(planet.Precision > 0 && planet.Segment > 0, planetPath + ".precision/segment", "planet raw/grid dimensions must be positive.");
                    Positive(planet.OrbitRadius, planetPath + ".orbitRadius");
                    Positive(planet.OrbitalPeriod, planetPath + ".orbitalPeriod");
                    Finite(planet.RotationPeriod, planetPath + ".rotationPeriod");
                    Require(planet.RotationPeriod != 0d, planetPath + ".rotationPeriod", "rotation period cannot be zero; negative retrograde periods are valid.");
                    Finite(planet.OrbitInclination, planetPath + ".orbitInclination");
                    Finite(planet.OrbitLongitude, planetPath + ".orbitLongitude");
                    Finite(planet.OrbitPhase, planetPath + ".orbitPhase");
                    Finite(planet.Obliquity, planetPath + ".obliquity");
                    Finite(planet.RotationPhase, planetPath + ".rotationPhase");
                    // Positive distances here let the contract pass start its ordering check from
                    // -1.
                    Positive(planet.SunDistance, planetPath + ".sunDistance");
                    Finite(planet.ModX, planetPath + ".modX");
                    Finite(planet.ModY, planetPath + ".modY");
                    Finite(planet.WindStrength, planetPath + ".windStrength");
                    Finite(planet.Luminosity, planetPath + ".luminosity");
                    Finite(planet.WaterHeight, planetPath + ".waterHeight");
                    Finite(planet.GasTotalHeat, planetPath + ".gasTotalHeat");
                    ValidateGas(planet, planetPath);
                    Require(planet.AstroPresent, planetPath + ".astro", "the planet has no record in the galaxy astro buffer.");
                    Require(planet.AstroRecordId > 0 && planet.AstroRecordId < MaximumAstroIdExclusive, planetPath + ".astro.id", "planet astro record exceeds a vanilla CPU/GPU buffer.");
                    Require(planet.AstroRecordId == planet.Id, planetPath + ".astro.id", "the planet astro record id does not match the planet id.");
                    Require(planet.AstroType == "Planet", planetPath + ".astro.type", "the planet astro record is not a planet.");
                    // Every planet's astro parent is the star record, moons included; the
                    // moon-to-primary link is checked through ParentPlanetId instead.
                    Require(planet.AstroParentId == star.Id * 100, planetPath + ".astro.parentId", "the planet astro parent must be its host star astro record.");
                    Positive(planet.AstroRadius, planetPath + ".astro.radius");
                    // Relative tolerance with a floor of 1: a RealRadius of 200 allows a
                    // difference of 0.002, while any radius below 1 allows 1e-05.
                    Require(Math.Abs(planet.AstroRadius - planet.RealRadius) <= 1e-05 * Math.Max(1d, Math.Abs(planet.RealRadius)), planetPath + ".astro.radius", "the planet astro radius differs from the planet real radius.");
                    // If BirthPlanetId matches no planet, birthPlanet stays null and the check
                    // after the loop fails.
                    if (planet.Id == galaxy.BirthPlanetId)
                    {
                        birthPlanet = planet;
                    }
                }
            }
            // Checked after the walk because it needs the sum over all stars.
            Require(planetCount <= MaximumPlanets, "planetCount", "total planet count exceeds the vanilla astro capacity.");
            // Bounds-checks BirthStarId before the next line uses it as an array index.
            Require(galaxy.BirthStarId >= 1 && galaxy.BirthStarId <= galaxy.StarCount, "birthStarId", "birth star is outside the generated star array.");
            // Star Index was already forced to equal array position, so this only passes when
            // BirthStarId is 1.
            Require(galaxy.Stars[galaxy.BirthStarId - 1].Index == 0, "birthStarId", "vanilla chooses the birth star from stars[0].");
            Require(birthPlanet != null, "birthPlanetId", "the recorded birth planet is absent from the generated galaxy.");
            Require(birthPlanet.HostStarId == galaxy.BirthStarId, "birthPlanetId", "the birth planet does not belong to the birth star.");
        }

        // Bind a regenerated galaxy to a frozen P2 contract.
        private static void ValidateExpanded(GalaxySnapshot galaxy, P2Contract contract)
        {
            // Called before any contract array is indexed below.
            contract.ValidateStructure();
            // sized gates the theme, size, radius and orbit comparisons; gen2 chooses the
            // birth-world radius checked near the end of the body loop.
            bool sized = contract.UsesSizeMultipliers;
            bool gen2 = P2Profile.IsBirthSizeGenerator(contract.GeneratorVersion);
            // The loop indexes contract.Stars by galaxy star index, and the inner loop indexes
            // both body arrays by bodyIndex, so both counts must match first.
            Require(galaxy.StarCount == contract.Stars.Length, "p2.starCount", "the regenerated star count does not match the frozen contract.");
            int bodyCount = 0;
            for (int starIndex = 0; starIndex < galaxy.Stars.Length; starIndex++)
            {
                StarSnapshot star = galaxy.Stars[starIndex];
                StarContract expected = contract.Stars[starIndex];
                string starPath = "p2.stars[" + starIndex + "]";
                Require(star.Seed == expected.Seed, starPath + ".seed", "regenerated star seed differs from the contract.");
                Require(star.Planets.Length == expected.Bodies.Length, starPath + ".bodies", "regenerated body count differs from the contract.");
                // The guarded system deferred its inner moons, so those moons keep their
                // parent's heliocentric distance and reorder. This is the only star exempt
                // from the monotonic-distance binding; its outermost body is still checked.
                bool deferredInner = starIndex == 0 && contract.LayoutFor(starIndex).DefersInnerMoons;
                // Starts below any valid distance; core checks already forced SunDistance
                // positive, so the first ordered body always passes.
                double previousDistance = -1;
                for (int bodyIndex = 0; bodyIndex < expected.Bodies.Length; bodyIndex++)
                {
                    PlanetSnapshot body = star.Planets[bodyIndex];
                    BodyContract item = expected.Bodies[bodyIndex];
                    string bodyPath = starPath + ".bodies[" + bodyIndex + "]";
                    bodyCount++;
                    Require(body.InfoSeed == item.InfoSeed && body.Seed == item.GenSeed, bodyPath + ".seeds", "regenerated body seeds differ from the contract.");
                    // Same encoding as the core pass: the body at position 1 of star 4 must have
                    // Id 402.
                    Require(body.Index == item.Index && body.Id == star.Id * 100 + bodyIndex + 1, bodyPath + ".id", "regenerated body identity differs from the contract.");
                    Require(body.OrbitIndex == item.OrbitIndex, bodyPath + ".orbitIndex", "regenerated main/moon orbit index differs from the contract.");
                    if (item.IsMoon)
                    {
                        // For moons, the contract's parent ordinal, moon slot and parent array
                        // index must all agree with the regenerated body.
                        Require(body.OrbitAround == item.ParentOrdinal && body.Number == item.MoonSlot, bodyPath + ".parent", "regenerated moon parent/slot differs from the contract.");
                        Require(body.ParentPlanetId == star.Id * 100 + item.ParentIndex + 1, bodyPath + ".parentPlanetId", "regenerated moon parent identity differs from the contract.");
                    }
                    else
                    {
                        Require(body.OrbitAround == 0 && body.Number == item.PrimaryOrdinal, bodyPath + ".number", "regenerated primary ordinal differs from the contract.");
                    }
                    // Without size multipliers, theme, size category, effective radius and orbit
                    // are not compared.
                    if (sized)
                    {
                        Require(body.Theme == item.ThemeId, bodyPath + ".theme", "the regenerated theme differs from the frozen theme.");
                        if (contract.UsesAstrophysicalRules)
                        {
                            Require(body.WindStrength == item.Surface.WindStrength, bodyPath + ".windStrength", "the regenerated wind strength differs from the frozen surface contract.");
                        }
                        Require(SizeChoices.Classify(body.Type, body.GasItems) == item.SizeCategory, bodyPath + ".sizeCategory", "the regenerated size category differs from the frozen category.");
                        // Compared with == and no tolerance, so any difference in the regenerated
                        // value fails.
                        Require(body.RealRadius == item.ActualRadius, bodyPath + ".realRadius", "the regenerated effective radius differs from the frozen radius.");
                        Require(body.OrbitRadius == item.OrbitRadiusAu && body.OrbitalPeriod == item.OrbitalPeriodSeconds, bodyPath + ".orbit", "the regenerated orbit differs from the frozen radius or period.");
                    }
                    if (item.Gas)
                    {
                        Require(body.Type == "Gas", bodyPath + ".type", "a contracted gas giant is not a gas planet.");
                        // The base radius is fixed at 80; the contract's GasScale is compared
                        // separately against Scale.
                        Require(Math.Abs(body.Radius - 80d) < 0.0001, bodyPath + ".radius", "gas-giant base radius differs from the audited 80.");
                        Require(Math.Abs(body.Scale - item.GasScale) < 1e-06, bodyPath + ".scale", "gas-giant effective scale differs from the contract.");
                        Require(body.Precision == 64 && body.Segment == 2, bodyPath + ".precision/segment", "gas-giant sampling differs from the audited combination.");
                    }
                    else
                    {
                        Require(body.Type != "Gas", bodyPath + ".type", "a contracted terrestrial body is a gas planet.");
                        // Tolerance is 0.1% with a floor of 1: a contracted radius of 200 allows
                        // 0.2, and a radius below 1 allows 0.001.
                        Require(Math.Abs(body.RealRadius - item.Radius) <= 0.001 * Math.Max(1d, item.Radius), bodyPath + ".realRadius", "terrestrial effective radius differs from the contract.");
                        int baseRadius = contract.UsesGenOneTerrain ? item.Radius : 200;
                        // Example: contracted radius 100 with UsesGenOneTerrain false gives base
                        // 200, scale 0.5 and precision 200; with it true, base 100, scale 1 and
                        // precision 100.
                        Require(Math.Abs(body.Radius - baseRadius) < 0.0001 && Math.Abs(body.Scale - item.Radius / (double)baseRadius) < 1e-06, bodyPath + ".radius/scale", "the terrestrial radius/scale differs from the contracted base grid.");
                        Require(body.Precision == baseRadius && body.Segment == 5, bodyPath + ".precision/segment", "the terrestrial precision and segment differ from the contracted sampling.");
                    }
                    // Only moons of the first primary in star 0 take this branch, and only when
                    // its layout defers inner moons; they skip the ordering check and leave
                    // previousDistance untouched.
                    if (deferredInner && item.IsMoon && item.ParentOrdinal == 1)
                    {
                        Require(body.SunDistance == star.Planets[item.ParentIndex].SunDistance, bodyPath + ".sunDistance", "the deferred inner moon must keep its parent's heliocentric distance.");
                    }
                    else
                    {
                        // The 1e-06 slack absorbs rounding; otherwise each ordered body must be at
                        // least as far from the star as the one before it.
                        Require(body.SunDistance >= previousDistance - 1e-06, bodyPath + ".sunDistance", "planet order breaks the StarData.systemRadius last-body assumption.");
                        previousDistance = body.SunDistance;
                    }
                    if (item.Birth)
                    {
                        Require(body.Id == contract.BirthPlanetId, bodyPath + ".birth", "the regenerated birth planet id differs from the contract.");
                        // Birth-size generators use the contracted ActualRadius; other generator
                        // versions expect the fixed 200.
                        double birthRadius = gen2 ? item.ActualRadius : 200d;
                        Require(Math.Abs(body.RealRadius - birthRadius) < 0.0001, bodyPath + ".birth.radius", "the birth world's effective radius differs from the contracted birth size.");
                    }
                }
                // If the last body was ordered, this repeats its earlier check and passes. If it
                // is a deferred moon, it must still be at least as far as the farthest ordered
                // body.
                if (deferredInner)
                {
                    int lastIndex = star.Planets.Length - 1;
                    Require(star.Planets[lastIndex].SunDistance >= previousDistance - 1e-06, starPath + ".bodies[" + lastIndex + "].sunDistance", "the last body must still represent the outer StarData.systemRadius.");
                }
            }
            // bodyCount sums the per-star body arrays just walked, tying them to the contract's
            // own total.
            Require(bodyCount == contract.TotalBodies, "p2.bodies", "the total regenerated body count differs from the frozen contract.");
            Require(galaxy.BirthPlanetId == contract.BirthPlanetId, "p2.birthPlanetId", "the vanilla birth-planet selection differs from the frozen contract.");
        }

        private static void ValidateInput(GenerationInput input)
        {
            Require(input != null, "input", "generation input snapshot is missing.");
            Require(input.AlgorithmVersion >= MinimumAlgorithmVersion && input.AlgorithmVersion <= MaximumAlgorithmVersion, "input.algorithmVersion", "generation algorithm version is outside the vanilla accepted range.");
            // Negating int.MinValue overflows back to int.MinValue in two's-complement int
            // arithmetic, so it is the one seed excluded.
            Require(input.Seed != int.MinValue, "input.seed", "int.MinValue cannot be negated by the vanilla random generator.");
            Require(input.RequestedStarCount > 0 && input.RequestedStarCount <= MaximumSupportedStars, "input.requestedStarCount", "requested star count is outside the vanilla astro-id capacity.");
            Finite(input.ResourceMultiplier, "input.resourceMultiplier");
            Require(input.ResourceMultiplier > 0d, "input.resourceMultiplier", "resource multiplier must be positive.");
            Require(input.CreationVersion != null, "input.creationVersion", "creation version is missing.");
            // The effective order must be non-empty because, with no saved set, it is the only
            // source of allowed planet themes.
            Require(input.EffectiveThemeIds != null && input.EffectiveThemeIds.Length != 0, "input.effectiveThemeIds", "the current LDB theme order is empty.");
            HashSet<int> effective = Set(input.EffectiveThemeIds);
            // Set collapses duplicates, so a shorter set reveals them: ids {3, 5, 3} give Count 2
            // against Length 3.
            Require(effective.Count == input.EffectiveThemeIds.Length, "input.effectiveThemeIds", "the current LDB theme order contains duplicate ids.");
            foreach (int themeId in input.EffectiveThemeIds)
            {
                Require(themeId > 0, "input.effectiveThemeIds", "theme ids must be positive.");
            }
            // Null means no saved set; a present set must be non-empty and a subset of the
            // effective themes.
            if (input.RequestedThemeIds != null)
            {
                Require(input.RequestedThemeIds.Length != 0, "input.requestedThemeIds", "a saved theme set cannot be empty; vanilla would generate no theme candidates.");
                foreach (int themeId in input.RequestedThemeIds)
                {
                    Require(themeId > 0, "input.requestedThemeIds", "saved theme ids must be positive.");
                    Require(effective.Contains(themeId), "input.requestedThemeIds", "saved theme id is not present in the current theme database.");
                }
            }
            // Uses the same stage and reason as Finite, so non-finite combat values report like
            // every other field.
            ValidateCombat(input.Combat, "Validation", "value must be finite.");
        }

        internal static void ValidateCombat(CombatSnapshot combat, string stage, string reason)
        {
            // Missing combat settings are accepted with no checks.
            if (combat == null)
            {
                return;
            }
            CheckFinite(combat.Aggressiveness, stage, "input.combat.aggressiveness", reason);
            CheckFinite(combat.InitialLevel, stage, "input.combat.initialLevel", reason);
            CheckFinite(combat.InitialGrowth, stage, "input.combat.initialGrowth", reason);
            CheckFinite(combat.InitialColonize, stage, "input.combat.initialColonize", reason);
            CheckFinite(combat.MaxDensity, stage, "input.combat.maxDensity", reason);
            CheckFinite(combat.GrowthSpeedFactor, stage, "input.combat.growthSpeedFactor", reason);
            CheckFinite(combat.PowerThreatFactor, stage, "input.combat.powerThreatFactor", reason);
            CheckFinite(combat.BattleThreatFactor, stage, "input.combat.battleThreatFactor", reason);
            CheckFinite(combat.BattleExpFactor, stage, "input.combat.battleExpFactor", reason);
        }

        /// <summary>
        /// Same finiteness test as Finite, but the exception takes the caller's stage.
        /// </summary>
        private static void CheckFinite(double value, string stage, string path, string reason)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                throw new TitanWorldsGenerationException(stage, path, reason);
            }
        }

        private static void ValidateGas(PlanetSnapshot planet, string path)
        {
            // A planet with no gas data has all three arrays null; any other mix of null and
            // non-null fails on the next check.
            if (planet.GasItems == null && planet.GasSpeeds == null && planet.GasHeatValues == null)
            {
                return;
            }
            Require(planet.GasItems != null && planet.GasSpeeds != null && planet.GasHeatValues != null, path + ".gas", "gas item/speed/heat arrays must either all exist or all be absent.");
            // Parallel arrays: index i of each describes the same gas item.
            Require(planet.GasItems.Length == planet.GasSpeeds.Length && planet.GasItems.Length == planet.GasHeatValues.Length, path + ".gas", "gas item/speed/heat arrays differ in length.");
            HashSet<int> items = new HashSet<int>();
            for (int i = 0; i < planet.GasItems.Length; i++)
            {
                // HashSet.Add returns false for a repeat, so ids {7, 7} fail on the second entry.
                Require(planet.GasItems[i] > 0 && items.Add(planet.GasItems[i]), path + ".gasItems", "gas item ids must be positive and unique.");
                Finite(planet.GasSpeeds[i], path + ".gasSpeeds[" + i + "]");
                Finite(planet.GasHeatValues[i], path + ".gasHeatValues[" + i + "]");
                // Zero speeds and heat values are allowed.
                Require(planet.GasSpeeds[i] >= 0d && planet.GasHeatValues[i] >= 0d, path + ".gas", "gas speed and heat values cannot be negative.");
            }
        }

        /// <summary>
        /// Null input yields an empty set rather than null; duplicates collapse, which
        /// ValidateInput relies on to detect them.
        /// </summary>
        private static HashSet<int> Set(int[] values)
        {
            HashSet<int> result = new HashSet<int>();
            if (values != null)
            {
                foreach (int value in values)
                {
                    result.Add(value);
                }
            }
            return result;
        }

        /// <summary>
        /// Throws with stage Validation on the first false condition; nothing is collected or
        /// retried.
        /// </summary>
        private static void Require(bool condition, string path, string reason)
        {
            if (!condition)
            {
                throw new TitanWorldsGenerationException("Validation", path, reason);
            }
        }

        /// <summary>
        /// Finite runs first, so NaN or infinity reports as not finite rather than not positive.
        /// </summary>
        private static void Positive(double value, string path)
        {
            Finite(value, path);
            Require(value > 0d, path, "value must be positive.");
        }

        private static void Finite(double value, string path)
        {
            Require(!double.IsNaN(value) && !double.IsInfinity(value), path, "value must be finite.");
        }
    }

    /// <summary>
    /// Keeps stage, data path and reason as separate properties and also in the message. Stage
    /// Validation, path stars[0].mass and reason value must be positive produce Titan Worlds
    /// Validation failed at stars[0].mass: value must be positive.
    /// </summary>
    public sealed class TitanWorldsGenerationException : InvalidOperationException
    {
        public string Stage { get; private set; }

        public string DataPath { get; private set; }

        public string Reason { get; private set; }

        public TitanWorldsGenerationException(string stage, string dataPath, string reason)
            : this(stage, dataPath, reason, null)
        {
        }

        public TitanWorldsGenerationException(string stage, string dataPath, string reason, Exception inner)
            : base("Titan Worlds " + stage + " failed at " + dataPath + ": " + reason, inner)
        {
            // Null arguments become placeholders in the properties, but the message was already
            // built from the raw arguments, where a null concatenates as an empty string.
            Stage = stage ?? "Unknown";
            DataPath = dataPath ?? "?";
            Reason = reason ?? "unknown error";
        }
    }
}
