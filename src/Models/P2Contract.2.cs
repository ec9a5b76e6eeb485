/*
 * Defines the frozen save record: the input snapshot, the theme order, the layouts in use, and a
 * record for each star and each body. It also checks that a saved galaxy still matches the rules
 * it was created under. ValidateStructure first checks global consistency between the generator
 * version, the profile, the Master design and the central or galaxy-wide parts. It then walks
 * every star and body, counting primaries, giants, moons and birth worlds against that star's
 * layout from LayoutFor. Any failure throws a TitanWorldsGenerationException with a dotted path
 * such as stars[3].bodies[5].radius. allowPendingSizes relaxes the checks on values that are
 * filled in later, such as giant sizes, themes and orbits.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Validation;

namespace TitanWorlds.Models
{
    /// <summary>
    /// Frozen save contract generated before vanilla mutates the descriptor.
    /// All seeds and placement decisions used by the actual generation come from this object.
    /// </summary>
    public sealed class P2Contract
    {
        public const string SchemaName = "titanworlds-p2-contract";
        public const int SchemaVersion = 1;
        public const int MultiplierSchemaVersion = 2;
        public const int CombatSchemaVersion = 3;
        public const int AstrophysicalSchemaVersion = 4;
        public const int NaturalLayoutSchemaVersion = 5;
        public const string MasterSchemaName = "titanworlds-p4-contract";
        public const int MasterSchemaVersion = 1;
        public const int MovingMasterSchemaVersion = 2;
        public const int MultiplierMasterSchemaVersion = 3;
        public const int CentralMasterSchemaVersion = 5;
        public const int GalacticMasterSchemaVersion = 6;
        public const int CombatMasterSchemaVersion = 7;
        public const int AstrophysicalMasterSchemaVersion = 8;
        public const int NaturalMasterLayoutSchemaVersion = 9;
        /// <summary>
        /// The marker stored in a descriptor's galaxyAlgo and in Input.AlgorithmVersion;
        /// HasCustomMarker, DescriptorIsCustom and ValidateStructure all compare against it.
        /// </summary>
        public const int CustomGalaxyAlgorithm = 20260401;

        public P2Profile Profile;
        /// <summary>
        /// Used by LayoutFor for star 0. ValidateStructure requires it exactly when the contract
        /// uses a natural layout and has no Master design.
        /// </summary>
        internal P2Profile NaturalBirthProfile;
        public MasterDesign Master;
        /// <summary>
        /// Allowed only for a central Master design without galaxy-wide multiplicity; Galactic is
        /// allowed only with that multiplicity.
        /// </summary>
        internal CentralMultiStarContract Central;
        internal GalacticCentralContract Galactic;
        public GenerationInput Input;
        public int[] EffectiveThemeIds;
        /// <summary>
        /// Entry i must carry Index i, and stars[0] is always the birth star.
        /// </summary>
        public StarContract[] Stars;
        public int BirthStarId;
        /// <summary>
        /// Must equal 101 plus the index of the birth body in stars[0].
        /// </summary>
        public int BirthPlanetId;
        public string AssemblySha256;
        public string GameVersion;
        public string InputFingerprint;
        public string ContractSha256;
        /// <summary>
        /// When set, ValidateStructure requires Dark Fog, frozen combat settings and stationary
        /// hosts, and it checks each star's hive orbits.
        /// </summary>
        internal bool UsesCombatLayout;

        public bool HasCustomMarker => Input != null && Input.AlgorithmVersion == CustomGalaxyAlgorithm;
        internal bool HasCentralMultiStar => Master?.IsCentral == true;
        internal bool HasGalacticMultiplicity => Master?.UsesGalaxyMultiplicity == true;
        /// <summary>
        /// With galaxy-wide multiplicity, the birth system's central data comes from Galactic;
        /// otherwise it comes from Central.
        /// </summary>
        internal CentralMultiStarContract BirthCentral
            => HasGalacticMultiplicity ? Galactic?.BirthSystem : Central;
        /// <summary>
        /// False when Master or its Stars is null, because the lifted comparison with null yields
        /// false.
        /// </summary>
        internal bool HasMovingHierarchy => Master?.Stars?.Length > 1 && !Master.IsCentral;
        public bool UsesSizeMultipliers => P2Profile.IsMultiplierGenerator(GeneratorVersion);
        internal bool UsesGenOneTerrain => string.Equals(GeneratorVersion, "titanworlds-gen-1", StringComparison.Ordinal);
        internal bool UsesVariedSurface => string.Equals(GeneratorVersion, "titanworlds-master-varied-surface-1", StringComparison.Ordinal);
        internal bool UsesNaturalLayout => P2Profile.IsNaturalGenerator(GeneratorVersion);
        internal bool UsesAstrophysicalRules => P2Profile.IsAstrophysicalGenerator(GeneratorVersion);
        /// <summary>
        /// Refined surface covers every generator that uses area veins, plus gen-5.
        /// </summary>
        internal bool UsesAreaVeins => UsesVariedSurface || UsesAstrophysicalRules || UsesNaturalLayout;
        internal bool UsesRefinedSurface
            => UsesAreaVeins || string.Equals(GeneratorVersion, "titanworlds-gen-5", StringComparison.Ordinal);

        public static bool DescriptorIsCustom(GameDesc desc) => desc != null && desc.galaxyAlgo == CustomGalaxyAlgorithm;

        /// <summary>
        /// Sums body counts over the non-null stars; the result is zero when Stars is null.
        /// </summary>
        public int TotalBodies
        {
            get
            {
                var count = 0;
                if (Stars != null)
                    foreach (var star in Stars)
                        if (star != null) count += star.Bodies.Length;
                return count;
            }
        }

        /// <summary>
        /// Returns the accounting layout assigned to a concrete system.
        /// </summary>
        public P2Profile LayoutFor(int starIndex)
        {
            if (starIndex == 0 && NaturalBirthProfile != null) return NaturalBirthProfile;
            var hosts = Master?.Stars;
            if (HasCentralMultiStar && starIndex != 0)
                return Profile;
            if (hosts == null || starIndex < 0 || starIndex >= hosts.Length)
                return Profile;
            return hosts[starIndex].Layout;
        }

        public void ValidateStructure()
        {
            // The default is the strict form, in which no value may still be pending.
            ValidateStructure(false);
        }

        public void ValidateStructure(bool allowPendingSizes)
        {
            P2Profile.Validate(Profile);
            // Require throws on failure, so the reads of Input below only run once Input is known
            // to be present.
            Require(Input != null, "input", "contract descriptor snapshot is missing.");
            Require(Input.AlgorithmVersion == CustomGalaxyAlgorithm, "input.algorithmVersion", "the custom identity marker is missing.");
            Require(Input.Seed != int.MinValue, "input.seed", "invalid seed.");
            Require(Input.RequestedStarCount >= 20 && Input.RequestedStarCount <= 80,
                "input.starCount", "star count is outside the validated 20..80 range.");
            // The star count may fall below the requested count but must never exceed it.
            Require(Stars != null && Stars.Length > 0 && Stars.Length <= Input.RequestedStarCount,
                "stars", "the contract layout must cover 1..requested stars (vanilla may reduce the actual count).");
            Require(EffectiveThemeIds != null && EffectiveThemeIds.Length > 0,
                "effectiveThemeIds", "the creation-time theme order is missing.");
            Require(P2Profile.IsKnownGeneratorVersion(GeneratorVersion),
                "generatorVersion", "unsupported generator version.");
            // The contract uses the varied surface generator exactly when the Master design does;
            // with no Master design, it must not use it.
            Require(UsesVariedSurface == (Master?.UsesVariedSurface == true),
                "generatorVersion", "the varied surface generator must match the frozen Master template.");
            // Astrophysical rules must agree with the Master design and cannot be combined with a
            // moving hierarchy.
            Require(Master == null || (UsesAstrophysicalRules == Master.UsesAstrophysicalRules && (!UsesAstrophysicalRules || !HasMovingHierarchy)),
                "master", "the frozen Master layouts must use the selected surface generator.");
            // A multiplier contract needs the profile stamp to equal the generator version
            // exactly; a legacy contract only needs a profile that doesn't use multipliers.
            Require(UsesSizeMultipliers
                    ? Profile.GeneratorVersionStamp == GeneratorVersion
                    : !Profile.UsesSizeMultipliers,
                "profile.generatorVersion", "the profile size semantics differ from the contract generator.");
            Require((NaturalBirthProfile != null) == (UsesNaturalLayout && Master == null),
                "birthLayout", "Only non-Master planetary layout contracts require a separate birth layout.");
            Require((UsesNaturalLayout) == (Profile.PlanetaryLayout != null),
                "profile.planetaryLayout", "The planetary layout must match the frozen generator.");
            // A natural layout also validates the starting system's layout, with its birth-host
            // flags set.
            if (UsesNaturalLayout)
            {
                var birthProfile = LayoutFor(0);
                P2Profile.Validate(birthProfile);
                Require(birthProfile.GeneratorVersionStamp == GeneratorVersion,
                    "birthLayout.generatorVersion", "The starting system must use the same planetary generator.");
                birthProfile.PlanetaryLayout!.Validate(true, true);
            }
            Require(LayoutVersion == 1, "layoutVersion", "unsupported layout version.");
            Require(BirthStarId == 1, "birthStarId", "the vanilla birth star is stars[0].");
            if (Master != null)
            {
                Master.Validate();
                // Every Master host needs a generated star, so the galaxy may not have fewer stars
                // than the hierarchy.
                Require(Master.Stars.Length <= Stars.Length, "master.stars",
                    "the generated galaxy has fewer stars than the Master hierarchy.");
                Require(UsesSizeMultipliers || string.Equals(GeneratorVersion, "titanworlds-gen-3", StringComparison.Ordinal), "generatorVersion",
                    "the Master hierarchy requires a supported scaled-grid generator.");
            }
            // A central system needs multipliers, and either peace mode or a combat layout.
            // Pending mode may omit the central data, but every member must keep the frozen stamp.
            if (HasCentralMultiStar)
            {
                Require(UsesSizeMultipliers && (Input.IsPeaceMode || UsesCombatLayout),
                    "central", "Central systems require multiplier layouts and a compatible combat contract.");
                Require(allowPendingSizes || BirthCentral != null,
                    "central", "The frozen central system is missing.");
                foreach (var host in Master.Stars)
                    Require(host.Layout.GeneratorVersionStamp == GeneratorVersion,
                        "central.layout", "All members must retain the frozen generator version.");
            }
            // Central must stay null unless the design is central without galaxy-wide
            // multiplicity.
            if (!HasCentralMultiStar || HasGalacticMultiplicity)
                Require(Central == null, "central",
                    "A birth-only contract requires the legacy central Master schema.");
            if (HasGalacticMultiplicity)
            {
                Require(UsesSizeMultipliers, "galactic", "Galaxy-wide Master requires multiplier layouts.");
                Require(allowPendingSizes || Galactic != null, "galactic", "The frozen galaxy-wide systems are missing.");
            }
            else
            {
                Require(Galactic == null, "galactic", "A system census requires a galaxy-wide Master design.");
            }
            // A combat layout rules out peace mode and a moving hierarchy, and it needs frozen
            // combat settings.
            if (UsesCombatLayout)
                Require(!Input.IsPeaceMode && Input.Combat != null && !HasMovingHierarchy,
                    "hiveLayout", "A new combat layout requires Dark Fog, frozen combat settings and stationary hosts.");

            // planned accumulates what each star's layout calls for, while actual counts the
            // bodies walked; the two are compared after the loop.
            var actualBodies = 0;
            var plannedBodies = 0;
            for (var si = 0; si < Stars.Length; si++)
            {
                var star = Stars[si];
                var starPath = "stars[" + si + "]";
                Require(star != null, starPath, "star contract is missing.");
                Require(star.Index == si, starPath + ".index", "star contract index is out of order.");
                Require(star.Seed != int.MinValue, starPath + ".seed", "star seed is invalid.");
                // Strict mode always checks hive orbits, passing the 1-based star id si + 1.
                // Pending mode checks them only once they exist. Non-combat contracts must have
                // none.
                if (UsesCombatLayout && !allowPendingSizes)
                    TitanWorlds.Generation.CombatHiveOrbitPlanner.ValidateFrozen(si + 1, star.HiveOrbits);
                else if (UsesCombatLayout && star.HiveOrbits != null)
                    TitanWorlds.Generation.CombatHiveOrbitPlanner.ValidateFrozen(si + 1, star.HiveOrbits);
                else if (!UsesCombatLayout)
                    Require(star.HiveOrbits == null, starPath + ".hiveOrbits",
                        "Frozen hive slots require a combat layout.");
                var starProfile = LayoutFor(si);
                // With multipliers or a Master design, every star's layout must carry the exact
                // generator stamp; otherwise its layout just must not use multipliers.
                Require(UsesSizeMultipliers || Master != null
                        ? starProfile.GeneratorVersionStamp == GeneratorVersion
                        : !starProfile.UsesSizeMultipliers,
                    starPath + ".profile.generatorVersion", "all hosts must retain the contract's size semantics.");
                if (UsesNaturalLayout)
                {
                    // A natural layout allows a variable body count of 1 to 32 per system, so the
                    // planned count follows the actual one.
                    Require(star.Bodies != null && star.Bodies.Length >= 1 &&
                            star.Bodies.Length <= 32,
                        starPath + ".bodies", string.Format("Each system must contain 1..{0} bodies.", 32));
                    plannedBodies += star.Bodies.Length;
                }
                else
                {
                    // Fixed layouts plan exactly BodiesPerSystem bodies for every star.
                    plannedBodies += starProfile.BodiesPerSystem;
                    Require(star.Bodies != null && star.Bodies.Length == starProfile.BodiesPerSystem,
                        starPath + ".bodies", "each system must contain exactly the contract body count.");
                }

                // Per-star accumulators, reset for every star. The orbit set catches duplicate
                // primary orbits, and the moon set catches duplicate (parent ordinal, slot) pairs.
                var orbits = new HashSet<int>();
                var moons = new HashSet<ValueTuple<int, int>>();
                var birthPlanetI = 0;
                var primaryOrdinal = 0;
                var gasCount = 0;
                var moonCount = 0;
                var variedRockyCapCount = 0;
                var variedRockyUnderCap = 0;
                // The effective radius a rocky body has at the layout's upper size step; it is 0
                // when the varied surface is not in use.
                double variedRockyCapRadius = starProfile.UsesVariedSurface
                    ? SizeChoices.EffectiveRadius(PlanetSizeCategory.Rocky, starProfile.TerrestrialSizeSteps)
                    : 0;
                for (var bi = 0; bi < star.Bodies.Length; bi++)
                {
                    var body = star.Bodies[bi];
                    RequireBody(body != null, starPath, bi, "", "body contract is missing.");
                    RequireBody(body.Index == bi, starPath, bi, ".index", "body index is out of order.");
                    RequireBody(body.InfoSeed != int.MinValue && body.GenSeed != int.MinValue,
                        starPath, bi, ".seeds", "body seeds are invalid.");
                    // The upper radius bound is 1000 with multipliers and 400 for legacy sizes.
                    RequireBody(body.Radius > 0 && body.Radius <= (UsesSizeMultipliers ? 1000 : 400),
                        starPath, bi, ".radius", "body radius is outside the contracted size range.");

                    if (UsesSizeMultipliers)
                    {
                        ValidateMultiplierBody(body, starProfile, starPath, bi, allowPendingSizes);
                        // In pending mode the theme and surface checks wait until a theme has been
                        // assigned.
                        if (!allowPendingSizes || body.ThemeId != 0)
                        {
                            RequireBody(Array.IndexOf(EffectiveThemeIds, body.ThemeId) >= 0,
                                starPath, bi, ".themeId", "the final native theme is outside the frozen theme order.");
                            if (UsesAstrophysicalRules)
                            {
                                // An atmosphere is required only for a non-gas, non-birth body
                                // whose actual radius is above 200.
                                var requiresAtmosphere = !body.Gas && !body.Birth && body.ActualRadius > 200d;
                                RequireBody(body.Surface?.IsValid(requiresAtmosphere) == true,
                                    starPath, bi, ".surface", "invalid or missing frozen surface parameters.");
                            }
                        }
                    }

                    // The range applies to every body; for moons, the orbit index is also tied to
                    // the moon slot below.
                    RequireBody(body.OrbitIndex >= 1 && body.OrbitIndex <= 16,
                        starPath, bi, ".orbitIndex", "body orbit index is outside the audited table.");
                    if (!body.IsMoon)
                    {
                        // Primaries must be numbered 1, 2, 3 in array order with moons skipped;
                        // for example, [primary, moon, primary] must carry ordinals 1 and 2.
                        primaryOrdinal++;
                        RequireBody(body.PrimaryOrdinal == primaryOrdinal,
                            starPath, bi, ".primaryOrdinal", "primary ordinals must be consecutive and start at 1.");
                        // HashSet.Add returns false for an orbit index that is already taken.
                        RequireBody(orbits.Add(body.OrbitIndex),
                            starPath, bi, ".orbitIndex", "duplicate main-orbit index.");
                        // Under a natural layout, primary n sits in orbit n.
                        if (UsesNaturalLayout)
                            RequireBody(body.OrbitIndex == body.PrimaryOrdinal,
                                starPath, bi, ".orbitIndex", "Primary orbits must use consecutive native slots.");
                        if (body.Gas)
                        {
                            gasCount++;
                            RequireBody(!body.Birth, starPath, bi, ".birth", "a gas giant cannot be the birth world.");
                            if (!UsesSizeMultipliers)
                            {
                                // Legacy gas giants accept scales 9 to 11 only, and under a Master
                                // design the scale must equal the host's.
                                RequireBody(body.GasScale >= 9 && body.GasScale <= 11,
                                    starPath, bi, ".gasScale", "gas-giant scale is outside the legacy supported range.");
                                if (Master != null)
                                    RequireBody(body.GasScale == starProfile.GasGiantScale,
                                        starPath, bi, ".gasScale", "gas-giant scale differs from the assigned host layout.");
                            }
                        }
                        else
                        {
                            // Legacy rocky primaries must use the profile radius; the birth world
                            // is exempt because it is checked against BirthPlanetRadius.
                            RequireBody(UsesSizeMultipliers || body.Radius == starProfile.TerrestrialRadius || body.Birth,
                                starPath, bi, ".radius", "terrestrial radius differs from the profile.");
                            if (body.Birth)
                                RequireBody(body.Radius == starProfile.BirthPlanetRadius,
                                    starPath, bi, ".radius", "the birth world must keep the vanilla radius.");
                            else if (starProfile.UsesVariedSurface)
                            {
                                // Counts non-birth rocky primaries that reach the upper size and
                                // those that fall below it, for the check after the loop.
                                if (body.ActualRadius == variedRockyCapRadius) variedRockyCapCount++;
                                else variedRockyUnderCap++;
                            }
                        }
                    }
                    else
                    {
                        moonCount++;
                        RequireBody(!body.Gas, starPath, bi, ".gas", "a gas giant cannot be a moon.");
                        // The parent must come earlier in the array, so it has already been
                        // validated and can be indexed safely on the next line.
                        RequireBody(body.ParentOrdinal > 0 && body.ParentIndex >= 0 && body.ParentIndex < bi,
                            starPath, bi, ".parent", "a moon parent must be an earlier body.");
                        var parent = star.Bodies[body.ParentIndex];
                        RequireBody(!parent.IsMoon, starPath, bi, ".parent", "nested moons are not supported.");
                        RequireBody(parent.PrimaryOrdinal == body.ParentOrdinal,
                            starPath, bi, ".parent", "moon parent ordinal and index are inconsistent.");
                        // A slot may appear only once per parent ordinal.
                        RequireBody(moons.Add(new ValueTuple<int, int>(body.ParentOrdinal, body.MoonSlot)),
                            starPath, bi, ".moonSlot", "duplicate moon slot.");
                        if (UsesNaturalLayout)
                        {
                            var capacityPreference = parent.Gas
                                ? starProfile.PlanetaryLayout!.GiantMoons
                                : starProfile.PlanetaryLayout!.RockyMoons;
                            // Under a natural layout, the slot must fit the parent kind's capacity
                            // and equal the orbit index. The parent kind must also have a positive
                            // affinity, unless the moon is the birth world.
                            RequireBody(body.MoonSlot > 0 && body.MoonSlot <= capacityPreference.Capacity && body.OrbitIndex == body.MoonSlot && (capacityPreference.Affinity > 0 || body.Birth),
                                starPath, bi, ".moonSlot", "The frozen moon exceeds its parent's enabled satellite slots.");
                        }
                        else if (Master != null)
                            RequireBody(body.MoonSlot > 0 && body.MoonSlot <= starProfile.MaxMoonsPerParent &&
                                        body.OrbitIndex == body.MoonSlot,
                                starPath, bi, ".moonSlot", "moon slot or orbit index differs from the assigned host layout.");
                        // With deferred inner moons, slot n requires slot n-1 of the same parent
                        // to have appeared already, so each parent's moons come in slot order 1,
                        // 2, 3.
                        if (starProfile.DefersInnerMoons && body.MoonSlot > 1)
                            RequireBody(moons.Contains(new ValueTuple<int, int>(body.ParentOrdinal, body.MoonSlot - 1)),
                                starPath, bi, ".moonSlot", "moon slots must be consecutive and ordered within each parent.");
                        RequireBody(UsesSizeMultipliers || body.Radius == starProfile.MoonRadius || body.Birth,
                            starPath, bi, ".radius", "non-birth moons must keep the supported moon radius.");
                        if (body.Birth)
                            RequireBody(body.Radius == starProfile.BirthPlanetRadius,
                                starPath, bi, ".radius", "the birth world must keep the vanilla radius.");
                    }

                    if (body.Birth)
                    {
                        birthPlanetI++;
                        // With deferred inner moons, the birth world must be bodies[2]: the slot-1
                        // moon of the primary with ordinal 2, which must be a gas giant.
                        if (starProfile.DefersInnerMoons)
                            RequireBody(bi == 2 && body.IsMoon && body.ParentOrdinal == 2 && body.MoonSlot == 1 &&
                                        star.Bodies[body.ParentIndex].Gas,
                                starPath, bi, ".birth", "the first moon of the first giant must be the birth world.");
                    }
                    actualBodies++;
                }
                // A natural layout checks the counts against its configured ranges, with a flag
                // marking the birth system; fixed layouts require exact equality.
                if (UsesNaturalLayout)
                    Require(starProfile.PlanetaryLayout!.Allows(primaryOrdinal, gasCount, moonCount, si == 0),
                        starPath + ".bodies", "The frozen primary, giant and moon counts do not fit the configured ranges and capacities.");
                else
                {
                    Require(primaryOrdinal == starProfile.PrimaryPlanetCount,
                        starPath + ".primaries", "primary count differs from the profile.");
                    Require(gasCount == starProfile.GasGiantsPerSystem,
                        starPath + ".gasGiants", "gas-giant count differs from the profile.");
                    Require(moonCount == starProfile.MoonsPerSystem,
                        starPath + ".moons", "moon count differs from the profile.");
                }
                // At least one non-birth rocky primary must reach the upper size. If the layout
                // has more than two steps and more than one such primary, at least one must also
                // be smaller.
                if (starProfile.UsesVariedSurface)
                {
                    Require(variedRockyCapCount > 0,
                        starPath + ".primaries",
                        "one rocky primary must reach the selected upper size.");
                    if (starProfile.TerrestrialSizeSteps > 2 && variedRockyCapCount + variedRockyUnderCap > 1)
                        Require(variedRockyUnderCap > 0,
                            starPath + ".primaries",
                            "one rocky primary must be smaller than the upper size.");
                }
                if (UsesAstrophysicalRules && !allowPendingSizes)
                    TitanWorlds.Generation.StellarEvolutionRules.Validate(star, starPath);
                if (si == 0)
                {
                    // The birth star needs exactly one birth world. For example, a birth world at
                    // bodies[2] requires BirthPlanetId 103.
                    Require(birthPlanetI == 1, starPath + ".birth", "the birth star needs exactly one birth world.");
                    Require(BirthPlanetId == 101 + BirthBodyIndex(Stars[0]),
                        "birthPlanetId", "the recorded birth planet id does not match the contract layout.");
                }
                else
                    Require(birthPlanetI == 0, starPath + ".birth", "only the birth star owns the birth world.");
            }
            // The totals must agree across all stars once every star has been walked.
            Require(plannedBodies == actualBodies, "bodies", "total body count differs from the contract.");
            // The central and galaxy-wide parts run their own checks against the finished stars.
            Central?.ValidatePlanetLimits(Stars[0]);
            Galactic?.Validate(this);
        }

        /// <summary>
        /// Returns the index of the first birth body, or -1 when the star has none.
        /// </summary>
        public static int BirthBodyIndex(StarContract star)
        {
            for (var i = 0; i < star.Bodies.Length; i++)
                if (star.Bodies[i].Birth) return i;
            return -1;
        }

        /// <summary>
        /// In pending mode, a gas body with no category and a zero radius is skipped entirely.
        /// </summary>
        private static void ValidateMultiplierBody(BodyContract body, P2Profile layout,
            string starPath, int bodyIndex, bool allowPending)
        {
            if (allowPending && body.Gas && body.SizeCategory == PlanetSizeCategory.None &&
                body.ActualRadius == 0d)
                return;
            // The category must match the body's role, and giants can be neither the birth world
            // nor a moon.
            var isGiant = body.SizeCategory == PlanetSizeCategory.GasGiant ||
                          body.SizeCategory == PlanetSizeCategory.IceGiant;
            RequireBody(body.SizeCategory != PlanetSizeCategory.None &&
                        isGiant == body.Gas &&
                        (!isGiant || (!body.Birth && !body.IsMoon)),
                starPath, bodyIndex, ".sizeCategory",
                "the final category must match the native body role.");
            // The default half steps are the layout's giant steps for giants, 2 for birth worlds
            // and moons, and the terrestrial steps otherwise.
            var expectedHalfSteps = isGiant
                ? layout.GiantSizeSteps
                : body.Birth || body.IsMoon ? 2 : layout.TerrestrialSizeSteps;
            // A natural layout recovers the half steps from the actual radius and only requires
            // the layout's distribution to allow them; moons are included only when all sizes are
            // randomized.
            if (layout.UsesNaturalLayout && !body.Birth && (!body.IsMoon || layout.PlanetaryLayout!.RandomizeAllSizes))
            {
                var preference = isGiant ? layout.PlanetaryLayout!.GiantSizes : layout.PlanetaryLayout!.RockySizes;
                RequireBody(SizeChoices.TryGetHalfSteps(body.SizeCategory, body.ActualRadius, out expectedHalfSteps) &&
                            preference.Allows(expectedHalfSteps),
                    starPath, bodyIndex, ".actualRadius", "The effective radius is outside the frozen layout distribution.");
            }
            else if (layout.UsesVariedSurface && !isGiant && !body.Birth && !body.IsMoon)
            {
                // The varied surface lets a rocky primary use any half step up to the selected
                // maximum, and that actual step becomes the expected one.
                var requestedSteps = layout.TerrestrialSizeSteps;
                RequireBody(SizeChoices.TryGetHalfSteps(body.SizeCategory, body.ActualRadius, out var actualSteps) &&
                            actualSteps <= requestedSteps,
                    starPath, bodyIndex, ".actualRadius",
                    "the frozen rocky radius must be an allowed half-step up to the selected maximum.");
                expectedHalfSteps = actualSteps;
            }
            var radius = SizeChoices.EffectiveRadius(body.SizeCategory, expectedHalfSteps);
            // The stored Radius is 80 for giants and the truncated effective radius for rocky
            // bodies. GasScale is an int compared with radius/80, so a giant's effective radius
            // must be an exact multiple of 80.
            RequireBody(body.ActualRadius == radius &&
                        body.Radius == (isGiant ? 80 : (int)radius) &&
                        (!isGiant || body.GasScale == radius / 80d),
                starPath, bodyIndex, ".actualRadius",
                "the final effective radius differs from its category multiplier.");
            // In pending mode, a body whose theme, orbit radius and period are all still zero is
            // accepted as is.
            if (allowPending && body.ThemeId == 0 && body.OrbitRadiusAu == 0 && body.OrbitalPeriodSeconds == 0)
                return;
            RequireBody(body.ThemeId > 0, starPath, bodyIndex, ".themeId", "the final native theme is missing.");
            // The orbit radius must round-trip through float unchanged; NaN fails because
            // comparisons with NaN are false.
            RequireBody(body.OrbitRadiusAu > 0 && !double.IsInfinity(body.OrbitRadiusAu) &&
                        body.OrbitRadiusAu == (float)body.OrbitRadiusAu &&
                        body.OrbitalPeriodSeconds > 0 && !double.IsInfinity(body.OrbitalPeriodSeconds),
                starPath, bodyIndex, ".orbit",
                "the final native orbit must have finite positive radius and period.");
        }

        /// <summary>
        /// Builds paths such as stars[3].bodies[5].radius from the star path, the body index and
        /// the suffix.
        /// </summary>
        private static void RequireBody(bool condition, string starPath, int bodyIndex,
            string suffix, string reason)
        {
            if (!condition)
                throw new TitanWorldsGenerationException("Contract", starPath + ".bodies[" + bodyIndex + "]" + suffix, reason);
        }

        internal static void Require(bool condition, string path, string reason)
        {
            if (!condition) throw new TitanWorldsGenerationException("Contract", path, reason);
        }

        /// <summary>
        /// New contracts default to gen-3, and ValidateStructure accepts only layout version 1.
        /// </summary>
        public string GeneratorVersion = "titanworlds-gen-3";
        public int LayoutVersion = 1;

    }

    public sealed class StarContract
    {
        public int Index;
        public int Seed;
        public BodyContract[] Bodies;
        /// <summary>
        /// Must be null unless the contract uses a combat layout.
        /// </summary>
        internal TitanWorlds.Generation.CombatHiveOrbit[] HiveOrbits;
        internal StellarEvolution Evolution;
        internal StellarEvolution UnavailableReserves;
    }

    public sealed class BodyContract
    {
        public int Index;
        public bool IsMoon;
        public bool Gas;
        public bool Birth;
        public int PrimaryOrdinal;
        public int MoonSlot;
        public int OrbitIndex;
        /// <summary>
        /// ParentOrdinal is the parent's PrimaryOrdinal, while ParentIndex is its position in the
        /// star's Bodies array; the two must agree.
        /// </summary>
        public int ParentOrdinal;
        public int ParentIndex;
        /// <summary>
        /// The stored integer radius, as opposed to ActualRadius below, which multiplier generators
        /// check against the size category's effective radius.
        /// </summary>
        public int Radius;
        public int GasScale;
        public int InfoSeed;
        public int GenSeed;
        public PlanetSizeCategory SizeCategory;
        public double ActualRadius;
        public int ThemeId;
        public double OrbitRadiusAu;
        public double OrbitalPeriodSeconds;
        internal AstrophysicalSurface Surface;
        internal EvolutionVeinGoal[] EvolutionVeins;
    }
}
