/*
 * Validates a generated galaxy snapshot and, when a contract is supplied, checks it against that
 * frozen layout. Validate always runs ValidateCore first. ValidateCore checks the input
 * (ValidateInput, then ValidateCombat), then walks every star and its planets: encoded ids, back
 * references, moon-to-parent links, themes, finite or positive physical values, gas arrays
 * (ValidateGas), astro records and graph nodes. It finishes with the birth star and birth planet.
 * ValidateExpanded then compares each regenerated body with its contract entry, and it relies on
 * ValidateCore having already proved that stars and planets are non-null and correctly sized.
 * Every check throws a TitanWorldsGenerationException at the first failure, carrying a stage, a
 * dotted data path and a reason.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Models;

namespace TitanWorlds.Validation
{
    public static class GalaxyValidator
    {
        /// <summary>
        /// Inclusive bounds for the generation input's algorithm version, enforced in
        /// ValidateInput.
        /// </summary>
        public const int MinimumAlgorithmVersion = 20200101;
        public const int MaximumAlgorithmVersion = 20591231;
        /// <summary>
        /// Astro ids encode star.Id * 100 plus a planet ordinal, so the largest possible id is 255
        /// * 100 + 99 = 25599, one below this bound.
        /// </summary>
        public const int MaximumAstroIdExclusive = 25600;
        public const int MaximumSupportedStars = 255;
        /// <summary>
        /// Capping a star at 99 planets keeps its ids inside its own block: star 3 uses 301 to 399
        /// and star 4 starts at 400.
        /// </summary>
        public const int MaximumPlanetsPerStar = 99;
        /// <summary>
        /// Works out to 255 * 99 = 25245 planets across the whole galaxy.
        /// </summary>
        public const int MaximumPlanets = MaximumSupportedStars * MaximumPlanetsPerStar;

        /// <summary>
        /// Runs only the core checks, with no contract comparison.
        /// </summary>
        public static void Validate(GalaxySnapshot galaxy)
        {
            Validate(galaxy, null);
        }

        /// <summary>
        /// The contract comparison runs only after the core checks return, because ValidateExpanded
        /// indexes stars and planets without its own null or length checks.
        /// </summary>
        public static void Validate(GalaxySnapshot galaxy, P2Contract contract)
        {
            ValidateCore(galaxy);
            if (contract != null) ValidateExpanded(galaxy, contract);
        }

        private static void ValidateCore(GalaxySnapshot galaxy)
        {
            // Require throws on a false condition, so a null galaxy never reaches the dereference
            // on the next line.
            Require(galaxy != null, "galaxy", "generation returned no galaxy.");
            Require(galaxy.SchemaVersion == 1, "schemaVersion", "unsupported snapshot schema.");
            // Input is validated before anything else, so the later reads of RequestedStarCount
            // and EffectiveThemeIds see valid values.
            ValidateInput(galaxy.Input);

            GenerationInput input = galaxy.Input;
            Require(galaxy.StarCount > 0, "starCount", "generation returned no stars.");
            // Generation may yield fewer stars than requested but never more.
            Require(galaxy.StarCount <= input.RequestedStarCount, "starCount",
                "actual star count exceeds the requested count.");
            Require(galaxy.StarCount <= MaximumSupportedStars, "starCount",
                "star count exceeds the vanilla astro-id capacity.");
            Require(galaxy.Stars != null && galaxy.Stars.Length == galaxy.StarCount, "stars",
                "star array length differs from the actual star count.");

            HashSet<int> planetIds = new HashSet<int>();
            // A null saved theme set means none was saved, and planets are then checked against
            // the effective ids instead. An empty saved set was already rejected in ValidateInput.
            HashSet<int> requestedThemes = input.RequestedThemeIds == null
                ? null : Set(input.RequestedThemeIds);
            HashSet<int> ldbThemes = Set(input.EffectiveThemeIds);
            // Holds the planet whose id equals BirthPlanetId. Planet ids are proven unique below,
            // so at most one planet can match.
            PlanetSnapshot birthCandidate = null;
            int totalPlanets = 0;

            for (int index = 0; index < galaxy.Stars.Length; index++)
            {
                StarSnapshot star = galaxy.Stars[index];
                string starPath = "stars[" + index + "]";
                Require(star != null, starPath, "null star slot.");
                // Ids are one-based and indices zero-based, so stars[0] must have Id 1 and Index
                // 0.
                Require(star.Id == index + 1 && star.Index == index, starPath + ".id/index",
                    "star IDs and array indices must be contiguous.");
                Require(star.GalaxyBackReferenceValid, starPath + ".galaxy",
                    "star.galaxy does not point at the generated galaxy.");
                Require(!string.IsNullOrEmpty(star.Type) && !string.IsNullOrEmpty(star.SpectralType), starPath + ".type",
                    "star classification is missing.");
                Finite(star.X, starPath + ".position.x"); Finite(star.Y, starPath + ".position.y"); Finite(star.Z, starPath + ".position.z");
                // Mass, radius and orbit scaler must be positive, while lifetime, age and the
                // other values only need to be finite, so zero or negative values pass for those.
                Positive(star.Mass, starPath + ".mass"); Finite(star.Lifetime, starPath + ".lifetime"); Finite(star.Age, starPath + ".age");
                Finite(star.Temperature, starPath + ".temperature"); Finite(star.Luminosity, starPath + ".luminosity"); Positive(star.Radius, starPath + ".radius");
                Finite(star.HabitableRadius, starPath + ".habitableRadius"); Finite(star.LightBalanceRadius, starPath + ".lightBalanceRadius");
                Finite(star.DysonRadius, starPath + ".dysonRadius"); Positive(star.OrbitScaler, starPath + ".orbitScaler");
                Finite(star.ResourceCoefficient, starPath + ".resourceCoefficient"); Finite(star.SafetyFactor, starPath + ".safetyFactor");
                Require(star.InitialHiveCount >= 0 && star.MaxHiveCount >= 0, starPath + ".hiveCounts",
                    "dark fog hive counts cannot be negative.");
                // The null test comes first, so the Length checks on the next lines never see a
                // null array.
                Require(star.Planets != null && star.Planets.Length == star.PlanetCount, starPath + ".planets",
                    "planet array length differs from the recorded planet count.");
                Require(star.Planets.Length > 0, starPath + ".planets", "a vanilla star must own at least one planet.");
                Require(star.Planets.Length <= MaximumPlanetsPerStar, starPath + ".planets",
                    "planet count overlaps the next star's encoded id block.");
                Require(star.AstroPresent, starPath + ".astro", "the star has no record in the galaxy astro buffer.");
                // The range test comes first; the lines after it then require the exact encoding,
                // for example star Id 7 needs AstroId and AstroRecordId both equal to 700.
                Require(star.AstroId > 0 && star.AstroId < MaximumAstroIdExclusive
                        && star.AstroRecordId > 0 && star.AstroRecordId < MaximumAstroIdExclusive,
                    starPath + ".astro.id", "star astro address exceeds a vanilla CPU/GPU buffer.");
                Require(star.AstroId == star.Id * 100, starPath + ".astroId",
                    "the star astro address does not match its encoded id.");
                Require(star.AstroRecordId == star.Id * 100, starPath + ".astro.id",
                    "the star astro record id does not match the encoded star id.");
                Require(star.AstroType == "Star", starPath + ".astro.type", "the star astro record is not a star.");
                Require(star.AstroParentId == 0, starPath + ".astro.parentId", "the star astro record must not have a parent.");
                Positive(star.AstroRadius, starPath + ".astro.radius");
                Require(star.GraphNodePresent, starPath + ".graphNode", "the star has no entry in the galaxy graph node array.");
                Require(star.GraphNodeIndex == index, starPath + ".graphNode.index", "the graph node index does not match the star index.");
                Finite(star.GraphNodeX, starPath + ".graphNode.position.x");
                Finite(star.GraphNodeY, starPath + ".graphNode.position.y");
                Finite(star.GraphNodeZ, starPath + ".graphNode.position.z");
                // Uses exact equality with no tolerance, so the graph node must carry the star's
                // coordinates unchanged.
                Require(star.GraphNodeX == star.X && star.GraphNodeY == star.Y && star.GraphNodeZ == star.Z,
                    starPath + ".graphNode.position", "the graph node position differs from the star position.");

                // Both sets are per star. Moon numbers are keyed by (parent planet id, number), so
                // two different parents may each have a moon numbered 1.
                HashSet<int> primaryNumbers = new HashSet<int>();
                HashSet<Tuple<int,int>> moonNumbers = new HashSet<Tuple<int,int>>();
                for (int pi = 0; pi < star.Planets.Length; pi++)
                {
                    PlanetSnapshot planet = star.Planets[pi];
                    totalPlanets++;
                    string planetPath = starPath + ".planets[" + pi + "]";
                    Require(planet != null, planetPath, "null planet slot.");
                    // Example: star 3 at pi 0 expects 301, and at pi 4 expects 305. The value is
                    // computed as long before it is compared.
                    long expectedId = (long)star.Id * 100 + pi + 1;
                    Require(planet.Id > 0 && planet.Id < MaximumAstroIdExclusive, planetPath + ".id",
                        "planet astro address exceeds a vanilla CPU/GPU buffer.");
                    Require(expectedId < MaximumAstroIdExclusive && planet.Id == expectedId, planetPath + ".id",
                        "planet id must encode the host star and the contiguous array index.");
                    Require(planet.Index == pi, planetPath + ".index", "planet index must match its host array index.");
                    // planetIds spans the whole galaxy, not just this star.
                    Require(planetIds.Add(planet.Id), planetPath + ".id", "duplicate planet id.");
                    Require(planet.HostStarId == star.Id, planetPath + ".hostStarId", "planet host differs from its containing star.");
                    Require(planet.HostStarBackReferenceValid, planetPath + ".hostStar", "planet.star does not point at the containing star.");
                    Require(planet.GalaxyBackReferenceValid, planetPath + ".galaxy", "planet.galaxy does not point at the generated galaxy.");
                    // OrbitAround 0 marks a primary planet; a positive value marks a moon and must
                    // equal the parent's Number.
                    Require(planet.Number > 0 && planet.OrbitIndex > 0 && planet.OrbitAround >= 0, planetPath + ".orbit",
                        "planet number/orbit index/orbit-around values are not usable.");
                    if (planet.OrbitAround == 0)
                    {
                        Require(planet.ParentPlanetId == 0, planetPath + ".parentPlanetId", "a primary planet must not have a moon parent.");
                        Require(planet.ParentPlanetReferenceNull, planetPath + ".orbitAroundPlanet",
                            "a primary planet has a live moon-parent reference.");
                        Require(primaryNumbers.Add(planet.Number), planetPath + ".number", "duplicate primary planet number.");
                    }
                    else
                    {
                        // Inverts the id encoding to find the parent's array slot: star 3 with
                        // ParentPlanetId 302 gives 302 - 300 - 1 = 1.
                        int parentIndex = planet.ParentPlanetId - star.Id * 100 - 1;
                        // Requiring parentIndex < pi before the array read means a moon whose
                        // parent is missing or comes later throws here rather than indexing out of
                        // range.
                        Require(parentIndex >= 0 && parentIndex < pi, planetPath + ".parentPlanetId",
                            "moon parent must exist earlier in the same star's planet array.");
                        PlanetSnapshot parent = star.Planets[parentIndex];
                        Require(parent.OrbitAround == 0, planetPath + ".orbitAround", "moon parent must itself be a primary planet.");
                        Require(parent.Number == planet.OrbitAround, planetPath + ".orbitAround",
                            "moon orbitAround must equal the parent planet number.");
                        Require(parent.Id < planet.Id, planetPath + ".parentPlanetId", "moon parent must precede the moon.");
                        // Tuple equality compares values, so the same (parent, number) pair is
                        // caught even though each Tuple is a new instance.
                        Require(moonNumbers.Add(new Tuple<int,int>(planet.ParentPlanetId, planet.Number)), planetPath + ".number",
                            "duplicate moon number for the same parent planet.");
                        Require(!planet.ParentPlanetReferenceNull, planetPath + ".orbitAroundPlanet",
                            "a moon has no live parent-planet reference.");
                        Require(planet.ParentPlanetBackReferenceValid, planetPath + ".orbitAroundPlanet",
                            "moon parent is not the earlier primary-planet instance in its host star array.");
                    }
                    Require(planet.ThemeResolvable, planetPath + ".theme", "planet theme is not present in the theme database.");
                    Require(planet.Theme > 0, planetPath + ".theme", "planet theme id is not positive.");
                    // A saved theme set takes precedence; only when none exists are themes checked
                    // against EffectiveThemeIds.
                    if (requestedThemes != null) Require(requestedThemes.Contains(planet.Theme), planetPath + ".theme",
                        "planet theme is outside the saved generation theme set.");
                    else Require(ldbThemes.Contains(planet.Theme), planetPath + ".theme",
                        "planet theme is outside the current LDB theme order used by the vanilla fallback.");

                    Require(!string.IsNullOrEmpty(planet.Type), planetPath + ".type", "planet classification is missing.");
                    Positive(planet.Radius, planetPath + ".radius"); Positive(planet.Scale, planetPath + ".scale");
                    Positive(planet.RealRadius, planetPath + ".realRadius");
                    // Precision and Segment are integers, so they are compared directly rather
                    // than through Positive.
                    Require(planet.Precision > 0 && planet.Segment > 0, planetPath + ".precision/segment", "planet raw/grid dimensions must be positive.");
                    Positive(planet.OrbitRadius, planetPath + ".orbitRadius");
                    Positive(planet.OrbitalPeriod, planetPath + ".orbitalPeriod");
                    Finite(planet.RotationPeriod, planetPath + ".rotationPeriod");
                    // Finite alone would allow zero, so zero is rejected separately while negative
                    // periods pass.
                    Require(planet.RotationPeriod != 0, planetPath + ".rotationPeriod", "rotation period cannot be zero; negative retrograde periods are valid.");
                    Finite(planet.OrbitInclination, planetPath + ".orbitInclination"); Finite(planet.OrbitLongitude, planetPath + ".orbitLongitude");
                    Finite(planet.OrbitPhase, planetPath + ".orbitPhase"); Finite(planet.Obliquity, planetPath + ".obliquity");
                    Finite(planet.RotationPhase, planetPath + ".rotationPhase"); Positive(planet.SunDistance, planetPath + ".sunDistance");
                    Finite(planet.ModX, planetPath + ".modX"); Finite(planet.ModY, planetPath + ".modY"); Finite(planet.WindStrength, planetPath + ".windStrength");
                    Finite(planet.Luminosity, planetPath + ".luminosity"); Finite(planet.WaterHeight, planetPath + ".waterHeight"); Finite(planet.GasTotalHeat, planetPath + ".gasTotalHeat");
                    // Planets with no gas arrays at all pass this check unchanged.
                    ValidateGas(planet, planetPath);
                    Require(planet.AstroPresent, planetPath + ".astro", "the planet has no record in the galaxy astro buffer.");
                    Require(planet.AstroRecordId > 0 && planet.AstroRecordId < MaximumAstroIdExclusive,
                        planetPath + ".astro.id", "planet astro record exceeds a vanilla CPU/GPU buffer.");
                    Require(planet.AstroRecordId == planet.Id, planetPath + ".astro.id",
                        "the planet astro record id does not match the planet id.");
                    Require(planet.AstroType == "Planet", planetPath + ".astro.type", "the planet astro record is not a planet.");
                    // The parent is the host star's block base, for example 300 for star 3.
                    Require(planet.AstroParentId == star.Id * 100, planetPath + ".astro.parentId",
                        "the planet astro parent must be its host star astro record.");
                    Positive(planet.AstroRadius, planetPath + ".astro.radius");
                    // Uses a relative tolerance of 1e-5 times max(1, |RealRadius|): RealRadius 200
                    // allows a difference of 0.002, and radii below 1 floor the tolerance at 1e-5.
                    Require(Math.Abs(planet.AstroRadius - planet.RealRadius)
                            <= 1e-5 * Math.Max(1.0, Math.Abs(planet.RealRadius)),
                        planetPath + ".astro.radius", "the planet astro radius differs from the planet real radius.");
                    if (planet.Id == galaxy.BirthPlanetId) birthCandidate = planet;
                }
            }

            // The per-star cap already bounds this total, but the total is still checked against
            // the 25245 limit.
            Require(totalPlanets <= MaximumPlanets, "planetCount", "total planet count exceeds the vanilla astro capacity.");
            Require(galaxy.BirthStarId >= 1 && galaxy.BirthStarId <= galaxy.StarCount, "birthStarId",
                "birth star is outside the generated star array.");
            // The bounds check above runs first, so this index is valid. Because star ids are
            // contiguous, requiring Index 0 means BirthStarId must be 1.
            Require(galaxy.Stars[galaxy.BirthStarId - 1].Index == 0, "birthStarId",
                "vanilla chooses the birth star from stars[0].");
            // A null candidate means no planet id matched BirthPlanetId, so the next line's
            // dereference is only reached when a match exists.
            Require(birthCandidate != null, "birthPlanetId", "the recorded birth planet is absent from the generated galaxy.");
            Require(birthCandidate.HostStarId == galaxy.BirthStarId, "birthPlanetId",
                "the birth planet does not belong to the birth star.");
        }

        /// <summary>
        /// Compares the regenerated galaxy with a frozen contract slot by slot. Star si pairs with
        /// contract.Stars[si], and planet bi pairs with Bodies[bi].
        /// </summary>
        private static void ValidateExpanded(GalaxySnapshot galaxy, P2Contract contract)
        {
            // Runs the contract's own structural check first, so the comparisons below start only
            // after it returns.
            contract.ValidateStructure();
            // Value-level comparisons of theme, size category, radius and orbit apply only when
            // the contract uses size multipliers.
            bool sizedRun = contract.UsesSizeMultipliers;
            Require(galaxy.StarCount == contract.Stars.Length, "p2.starCount",
                "the regenerated star count does not match the frozen contract.");
            // Counts every compared body, for the check against contract.TotalBodies at the end.
            int checkedBodies = 0;
            for (int si = 0; si < galaxy.Stars.Length; si++)
            {
                StarSnapshot star = galaxy.Stars[si];
                StarContract sc = contract.Stars[si];
                string starPath = "p2.stars[" + si + "]";
                Require(star.Seed == sc.Seed, starPath + ".seed", "regenerated star seed differs from the contract.");
                Require(star.Planets.Length == sc.Bodies.Length, starPath + ".bodies",
                    "regenerated body count differs from the contract.");
                // The inner-moon exception applies only to stars[0], and only when that star's
                // layout defers inner moons.
                bool starIsBirth = si == 0 && contract.LayoutFor(si).DefersInnerMoons;
                // Starts at -1 so the first ordered body passes with any non-negative sun
                // distance.
                double lastSun = -1d;
                for (int bi = 0; bi < sc.Bodies.Length; bi++)
                {
                    PlanetSnapshot planet = star.Planets[bi];
                    BodyContract body = sc.Bodies[bi];
                    string bodyPath = starPath + ".bodies[" + bi + "]";
                    checkedBodies++;
                    Require(planet.InfoSeed == body.InfoSeed && planet.Seed == body.GenSeed, bodyPath + ".seeds",
                        "regenerated body seeds differ from the contract.");
                    // The id is re-derived with the same encoding as the core check: star 2, bi 0
                    // gives 201.
                    Require(planet.Index == body.Index && planet.Id == star.Id * 100 + bi + 1, bodyPath + ".id",
                        "regenerated body identity differs from the contract.");
                    Require(planet.OrbitIndex == body.OrbitIndex, bodyPath + ".orbitIndex",
                        "regenerated main/moon orbit index differs from the contract.");
                    if (body.IsMoon)
                    {
                        Require(planet.OrbitAround == body.ParentOrdinal && planet.Number == body.MoonSlot,
                            bodyPath + ".parent", "regenerated moon parent/slot differs from the contract.");
                        // The expected parent id re-encodes the contract's ParentIndex: star 4
                        // with ParentIndex 2 gives 403.
                        Require(planet.ParentPlanetId == star.Id * 100 + body.ParentIndex + 1, bodyPath + ".parentPlanetId",
                            "regenerated moon parent identity differs from the contract.");
                    }
                    else
                    {
                        Require(planet.OrbitAround == 0 && planet.Number == body.PrimaryOrdinal, bodyPath + ".number",
                            "regenerated primary ordinal differs from the contract.");
                    }
                    // The frozen values are compared with exact equality, so any change in
                    // floating-point output fails.
                    if (sizedRun)
                    {
                        Require(planet.Theme == body.ThemeId, bodyPath + ".theme", "the regenerated theme differs from the frozen theme.");
                        // Wind strength is compared only when the contract also uses astrophysical
                        // rules.
                        if (contract.UsesAstrophysicalRules)
                            Require(planet.WindStrength == body.Surface.WindStrength,
                                bodyPath + ".windStrength", "the regenerated wind strength differs from the frozen surface contract.");
                        // The category comes from SizeChoices.Classify on the planet's type and
                        // gas items, and is compared with the frozen category.
                        Require(SizeChoices.Classify(planet.Type, planet.GasItems) == body.SizeCategory,
                            bodyPath + ".sizeCategory", "the regenerated size category differs from the frozen category.");
                        Require(planet.RealRadius == body.ActualRadius, bodyPath + ".realRadius",
                            "the regenerated effective radius differs from the frozen radius.");
                        Require(planet.OrbitRadius == body.OrbitRadiusAu && planet.OrbitalPeriod == body.OrbitalPeriodSeconds,
                            bodyPath + ".orbit", "the regenerated orbit differs from the frozen radius or period.");
                    }
                    if (body.Gas)
                    {
                        Require(planet.Type == "Gas", bodyPath + ".type", "a contracted gas giant is not a gas planet.");
                        // Gas giants must have base radius 80, a scale matching GasScale within
                        // 1e-6, and precision 64 with segment 2.
                        Require(Math.Abs(planet.Radius - 80.0) < 0.0001, bodyPath + ".radius", "gas-giant base radius differs from the audited 80.");
                        Require(Math.Abs(planet.Scale - body.GasScale) < 0.000001, bodyPath + ".scale", "gas-giant effective scale differs from the contract.");
                        Require(planet.Precision == 64 && planet.Segment == 2, bodyPath + ".precision/segment", "gas-giant sampling differs from the audited combination.");
                    }
                    else
                    {
                        Require(planet.Type != "Gas", bodyPath + ".type", "a contracted terrestrial body is a gas planet.");
                        // Relative tolerance of 1e-3 times max(1, Radius): a contracted radius of
                        // 300 allows a difference of 0.3.
                        Require(Math.Abs(planet.RealRadius - body.Radius) <= 1e-3 * Math.Max(1, body.Radius), bodyPath + ".realRadius", "terrestrial effective radius differs from the contract.");
                        // With gen-one terrain the base grid equals the body radius, giving scale
                        // 1. Otherwise it is fixed at 200, so Radius 300 needs scale 1.5 and
                        // precision 200.
                        int baseGrid = contract.UsesGenOneTerrain ? body.Radius : 200;
                        Require(Math.Abs(planet.Radius - baseGrid) < 0.0001 && Math.Abs(planet.Scale - (double)body.Radius / baseGrid) < 0.000001,
                            bodyPath + ".radius/scale", "the terrestrial radius/scale differs from the contracted base grid.");
                        Require(planet.Precision == baseGrid && planet.Segment == 5, bodyPath + ".precision/segment", "the terrestrial precision and segment differ from the contracted sampling.");
                    }
                    // On the birth star, a deferred moon of the first primary must copy its
                    // parent's exact sun distance. It is left out of the ordering check and does
                    // not update lastSun.
                    if (starIsBirth && body.IsMoon && body.ParentOrdinal == 1)
                        Require(planet.SunDistance == star.Planets[body.ParentIndex].SunDistance, bodyPath + ".sunDistance",
                            "the deferred inner moon must keep its parent's heliocentric distance.");
                    else
                    {
                        // All other bodies must have non-decreasing sun distances within 1e-6
                        // tolerance, and each updates lastSun.
                        Require(planet.SunDistance >= lastSun - 1e-6, bodyPath + ".sunDistance",
                            "planet order breaks the StarData.systemRadius last-body assumption.");
                        lastSun = planet.SunDistance;
                    }
                    // A contracted birth body must carry the contract's birth id and an effective
                    // radius of 200 within 0.0001.
                    if (body.Birth)
                    {
                        Require(planet.Id == contract.BirthPlanetId, bodyPath + ".birth", "the regenerated birth planet id differs from the contract.");
                        Require(Math.Abs(planet.RealRadius - 200.0) < 0.0001, bodyPath + ".birth.radius", "the birth world must keep the vanilla effective radius 200.");
                    }
                }
                // When the last body is an ordered one, this holds trivially. It matters when the
                // last body is a deferred moon, which must still lie at or beyond the farthest
                // ordered distance.
                if (starIsBirth)
                    Require(star.Planets[star.Planets.Length - 1].SunDistance >= lastSun - 1e-6,
                        starPath + ".bodies[" + (star.Planets.Length - 1) + "].sunDistance",
                        "the last body must still represent the outer StarData.systemRadius.");
            }
            // Catches a mismatch between the per-star body arrays and the contract's recorded
            // total.
            Require(checkedBodies == contract.TotalBodies, "p2.bodies", "the total regenerated body count differs from the frozen contract.");
            Require(galaxy.BirthPlanetId == contract.BirthPlanetId, "p2.birthPlanetId",
                "the vanilla birth-planet selection differs from the frozen contract.");
        }

        /// <summary>
        /// Checks the generation input in order: version range, seed, star count, resource
        /// multiplier, creation version, effective and saved theme ids, then combat values.
        /// </summary>
        private static void ValidateInput(GenerationInput input)
        {
            Require(input != null, "input", "generation input snapshot is missing.");
            Require(input.AlgorithmVersion >= MinimumAlgorithmVersion
                    && input.AlgorithmVersion <= MaximumAlgorithmVersion, "input.algorithmVersion",
                "generation algorithm version is outside the vanilla accepted range.");
            // Only int.MinValue is rejected; every other seed, negative ones included, passes.
            Require(input.Seed != int.MinValue, "input.seed", "int.MinValue cannot be negated by the vanilla random generator.");
            Require(input.RequestedStarCount > 0 && input.RequestedStarCount <= MaximumSupportedStars,
                "input.requestedStarCount", "requested star count is outside the vanilla astro-id capacity.");
            Finite(input.ResourceMultiplier, "input.resourceMultiplier");
            Require(input.ResourceMultiplier > 0, "input.resourceMultiplier", "resource multiplier must be positive.");
            Require(input.CreationVersion != null, "input.creationVersion", "creation version is missing.");
            Require(input.EffectiveThemeIds != null && input.EffectiveThemeIds.Length > 0,
                "input.effectiveThemeIds", "the current LDB theme order is empty.");
            HashSet<int> ldb = Set(input.EffectiveThemeIds);
            // Duplicates show up as a size difference: [1, 2, 2] builds a set of 2 against an
            // array length of 3.
            Require(ldb.Count == input.EffectiveThemeIds.Length, "input.effectiveThemeIds",
                "the current LDB theme order contains duplicate ids.");
            foreach (int theme in input.EffectiveThemeIds)
                Require(theme > 0, "input.effectiveThemeIds", "theme ids must be positive.");
            // A saved set is optional, but if present it must be non-empty and every id in it must
            // be positive and in the effective theme list.
            if (input.RequestedThemeIds != null)
            {
                Require(input.RequestedThemeIds.Length > 0, "input.requestedThemeIds",
                    "a saved theme set cannot be empty; vanilla would generate no theme candidates.");
                foreach (int theme in input.RequestedThemeIds)
                {
                    Require(theme > 0, "input.requestedThemeIds", "saved theme ids must be positive.");
                    Require(ldb.Contains(theme), "input.requestedThemeIds",
                        "saved theme id is not present in the current theme database.");
                }
            }
            // A null combat snapshot skips these checks entirely.
            ValidateCombat(input.Combat, "Validation", "value must be finite.");
        }

        /// <summary>
        /// Takes the stage and reason from the caller and throws through CheckFinite, because
        /// Require always reports the stage "Validation". Only finiteness is checked, so negative
        /// or zero values pass.
        /// </summary>
        internal static void ValidateCombat(CombatSnapshot combat, string stage, string reason)
        {
            if (combat == null) return;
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
        /// Rejects NaN and both infinities and reports the caller's stage, path and reason.
        /// </summary>
        private static void CheckFinite(double value, string stage, string path, string reason)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
                throw new TitanWorldsGenerationException(stage, path, reason);
        }

        /// <summary>
        /// Gas data is all-or-nothing. All three arrays null passes, any partial set fails, and
        /// present arrays must be equal in length and checked index by index.
        /// </summary>
        private static void ValidateGas(PlanetSnapshot p, string path)
        {
            if (p.GasItems == null && p.GasSpeeds == null && p.GasHeatValues == null) return;
            Require(p.GasItems != null && p.GasSpeeds != null && p.GasHeatValues != null, path + ".gas",
                "gas item/speed/heat arrays must either all exist or all be absent.");
            Require(p.GasItems.Length == p.GasSpeeds.Length && p.GasItems.Length == p.GasHeatValues.Length,
                path + ".gas", "gas item/speed/heat arrays differ in length.");
            HashSet<int> items = new HashSet<int>();
            for (int i = 0; i < p.GasItems.Length; i++)
            {
                // Positivity and uniqueness share one message. Because Add runs only when the id
                // is positive, non-positive ids never enter the set.
                Require(p.GasItems[i] > 0 && items.Add(p.GasItems[i]), path + ".gasItems",
                    "gas item ids must be positive and unique.");
                Finite(p.GasSpeeds[i], path + ".gasSpeeds[" + i + "]");
                Finite(p.GasHeatValues[i], path + ".gasHeatValues[" + i + "]");
                // Zero speeds and heat values are accepted; only negatives fail.
                Require(p.GasSpeeds[i] >= 0 && p.GasHeatValues[i] >= 0, path + ".gas",
                    "gas speed and heat values cannot be negative.");
            }
        }

        /// <summary>
        /// A null array yields an empty set, and duplicate values collapse into one entry.
        /// </summary>
        private static HashSet<int> Set(int[] values)
        {
            HashSet<int> result = new HashSet<int>();
            if (values != null) foreach (int value in values) result.Add(value);
            return result;
        }

        /// <summary>
        /// The path and reason strings are built by the caller even when the condition holds, and
        /// the stage is always "Validation".
        /// </summary>
        private static void Require(bool condition, string path, string reason)
        {
            if (!condition) throw new TitanWorldsGenerationException("Validation", path, reason);
        }

        /// <summary>
        /// Finiteness is checked first, so NaN or infinity reports "value must be finite" rather
        /// than the positivity message.
        /// </summary>
        private static void Positive(double value, string path)
        {
            Finite(value, path);
            Require(value > 0, path, "value must be positive.");
        }

        private static void Finite(double value, string path)
        {
            Require(!double.IsNaN(value) && !double.IsInfinity(value), path, "value must be finite.");
        }
    }

    /// <summary>
    /// Message example: "Titan Worlds Validation failed at stars[2].mass: value must be positive."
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

        /// <summary>
        /// The message is built from the raw arguments, while the properties substitute "Unknown",
        /// "?" or "unknown error" for null inputs.
        /// </summary>
        public TitanWorldsGenerationException(string stage, string dataPath, string reason, Exception inner)
            : base("Titan Worlds " + stage + " failed at " + dataPath + ": " + reason, inner)
        {
            Stage = stage ?? "Unknown";
            DataPath = dataPath ?? "?";
            Reason = reason ?? "unknown error";
        }
    }
}
