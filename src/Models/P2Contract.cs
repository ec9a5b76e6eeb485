/*
 * Holds the frozen record of a custom galaxy and checks it for internal consistency before use.
 * GeneratorVersion drives the many Uses* properties, which decide which rule set applies.
 * LayoutFor chooses the P2Profile that governs each star, from the natural birth profile, a Master
 * host's layout or the shared Profile. ValidateStructure first checks the contract-wide fields,
 * then the Master, central, galactic and combat parts, then walks every star and body, calling
 * ValidateMultiplierBody for multiplier generators. Every failure throws a
 * TitanWorldsGenerationException tagged "Contract", with a path such as
 * "stars[3].bodies[7].radius".
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Generation;
using TitanWorlds.Validation;


namespace TitanWorlds.Models
{
    /// <summary>Frozen sidecar representation of the P2.0 generation contract.</summary>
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
        /// Marker value stored in Input.AlgorithmVersion and in a GameDesc's galaxyAlgo;
        /// HasCustomMarker and DescriptorIsCustom compare against it, and ValidateStructure rejects
        /// any input that lacks it.
        /// </summary>
        public const int CustomGalaxyAlgorithm = 20260401;
        /// <summary>
        /// Every Uses* property below is derived from this stamp, so changing it changes which
        /// size, surface and layout rules the validation applies.
        /// </summary>
        public string GeneratorVersion = "titanworlds-gen-3";
        public int LayoutVersion = 1;
        public P2Profile Profile;

        /// <summary>
        /// When set, LayoutFor(0) returns it ahead of every other layout; ValidateStructure
        /// requires it exactly when the generator uses the natural layout and there is no Master
        /// design.
        /// </summary>
        internal P2Profile NaturalBirthProfile;

        public MasterDesign Master;
        internal CentralMultiStarContract Central;
        internal GalacticCentralContract Galactic;
        public GenerationInput Input;
        public int[] EffectiveThemeIds;
        public StarContract[] Stars;
        public int BirthStarId;
        public int BirthPlanetId;
        public string AssemblySha256;
        public string GameVersion;
        public string InputFingerprint;
        public string ContractSha256;
        internal bool UsesCombatLayout;

        public bool HasCustomMarker { get { return Input != null && Input.AlgorithmVersion == CustomGalaxyAlgorithm; } }
        internal bool HasCentralMultiStar { get { return Master != null && Master.IsCentral; } }
        internal bool HasGalacticMultiplicity { get { return Master != null && Master.UsesGalaxyMultiplicity; } }
        /// <summary>
        /// In the galaxy-wide case this is the birth system inside Galactic, or null when Galactic
        /// is missing; otherwise it is the legacy Central contract.
        /// </summary>
        internal CentralMultiStarContract BirthCentral
        {
            get { return HasGalacticMultiplicity ? Galactic?.BirthSystem : Central; }
        }
        internal bool HasMovingHierarchy
        {
            get { return Master != null && Master.Stars != null && Master.Stars.Length > 1 && !Master.IsCentral; }
        }

        public bool UsesSizeMultipliers { get { return P2Profile.IsMultiplierGenerator(GeneratorVersion); } }
        internal bool UsesGenOneTerrain { get { return GeneratorVersion == "titanworlds-gen-1"; } }
        internal bool UsesVariedSurface { get { return GeneratorVersion == "titanworlds-master-varied-surface-1"; } }
        internal bool UsesNaturalLayout { get { return P2Profile.IsNaturalGenerator(GeneratorVersion); } }
        internal bool UsesAstrophysicalRules { get { return P2Profile.IsAstrophysicalGenerator(GeneratorVersion); } }
        internal bool UsesAreaVeins { get { return UsesVariedSurface || UsesAstrophysicalRules || UsesNaturalLayout; } }
        /// <summary>
        /// The properties form a chain: the varied-surface, astrophysical and natural generators
        /// all imply area veins, and area veins or "titanworlds-gen-5" imply a refined surface.
        /// </summary>
        internal bool UsesRefinedSurface { get { return UsesAreaVeins || GeneratorVersion == "titanworlds-gen-5"; } }

        public static bool DescriptorIsCustom(GameDesc desc)
        {
            return desc != null && desc.galaxyAlgo == CustomGalaxyAlgorithm;
        }

        /// <summary>
        /// Null star entries are skipped, so the total covers only the stars that are present.
        /// </summary>
        public int TotalBodies
        {
            get
            {
                int total = 0;
                if (Stars != null)
                    foreach (StarContract star in Stars)
                        if (star != null) total += star.Bodies.Length;
                return total;
            }
        }

        /// <summary>The birth star and each Master host owns its own stable layout.</summary>
        public P2Profile LayoutFor(int starIndex)
        {
            // Index 0 prefers the natural birth profile. A central design sends every other index
            // to Profile, and indices outside the Master host list also fall back to Profile. For
            // example, with three non-central hosts, index 2 gives stars[2].Layout, while 5 or -1
            // gives Profile, because the uint cast turns -1 into a huge value.
            if (starIndex == 0 && NaturalBirthProfile != null) return NaturalBirthProfile;
            MasterStar[] stars = Master == null ? null : Master.Stars;
            if (HasCentralMultiStar && starIndex != 0) return Profile;
            if (stars == null || (uint)starIndex >= (uint)stars.Length) return Profile;
            return stars[starIndex].Layout;
        }

        public void ValidateStructure()
        {
            ValidateStructure(false);
        }

        /// <summary>
        /// allowPendingSizes lets a partly built contract pass: themes, orbits, giant sizes, hive
        /// orbits, central and galactic systems and stellar-evolution checks may still be empty.
        /// Everything else is still enforced.
        /// </summary>
        public void ValidateStructure(bool allowPendingSizes)
        {
            P2Profile.Validate(Profile);
            // Require throws on failure, so the Input dereferences in the following lines only run
            // once Input is known to be non-null.
            Require(Input != null, "input", "contract descriptor snapshot is missing.");
            Require(Input.AlgorithmVersion == CustomGalaxyAlgorithm, "input.algorithmVersion", "the custom identity marker is missing.");
            Require(Input.Seed != int.MinValue, "input.seed", "invalid seed.");
            Require(Input.RequestedStarCount >= 20 && Input.RequestedStarCount <= 80, "input.starCount", "star count is outside the validated 20..80 range.");
            // The layout may hold fewer stars than requested, but never more and never zero.
            Require(Stars != null && Stars.Length > 0 && Stars.Length <= Input.RequestedStarCount, "stars", "the contract layout must cover 1..requested stars (vanilla may reduce the actual count).");
            Require(EffectiveThemeIds != null && EffectiveThemeIds.Length > 0, "effectiveThemeIds", "the creation-time theme order is missing.");
            Require(P2Profile.IsKnownGeneratorVersion(GeneratorVersion), "generatorVersion", "unsupported generator version.");
            Require(UsesVariedSurface == (Master != null && Master.UsesVariedSurface),
                "generatorVersion", "the varied surface generator must match the frozen Master template.");
            // Because && binds tighter than ||, a contract without a Master passes; otherwise the
            // astrophysical flag must match the Master's, and astrophysical rules rule out a
            // moving hierarchy.
            Require(Master == null || UsesAstrophysicalRules == Master.UsesAstrophysicalRules && (!UsesAstrophysicalRules || !HasMovingHierarchy),
                "master", "the frozen Master layouts must use the selected surface generator.");
            Require(UsesSizeMultipliers ? Profile.GeneratorVersionStamp == GeneratorVersion : !Profile.UsesSizeMultipliers,
                "profile.generatorVersion", "the profile size semantics differ from the contract generator.");
            // This parses as (NaturalBirthProfile != null) == (...), so the birth profile must be
            // present exactly when the natural layout is used without a Master.
            Require(NaturalBirthProfile != null == (UsesNaturalLayout && Master == null),
                "birthLayout", "Only non-Master planetary layout contracts require a separate birth layout.");
            Require(UsesNaturalLayout == (Profile.PlanetaryLayout != null),
                "profile.planetaryLayout", "The planetary layout must match the frozen generator.");
            if (UsesNaturalLayout)
            {
                // LayoutFor(0) may be the separate birth profile or a Master host's layout; either
                // must carry the contract's generator and agree with the outer layout on the birth
                // size.
                P2Profile.Validate(LayoutFor(0));
                P2Profile birth = LayoutFor(0);
                Require(birth.GeneratorVersionStamp == GeneratorVersion,
                    "birthLayout.generatorVersion", "The starting system must use the same planetary generator.");
                birth.PlanetaryLayout.Validate(true, true);
                Require(birth.PlanetaryLayout.BirthSizeSteps == Profile.PlanetaryLayout.BirthSizeSteps,
                    "birthLayout.birthSizeSteps", "The starting system and outer layout must agree on the birth size.");
            }
            Require(LayoutVersion == 1, "layoutVersion", "unsupported layout version.");
            // Star ids here are one-based, so id 1 is the element at index 0 of Stars.
            Require(BirthStarId == 1, "birthStarId", "the vanilla birth star is stars[0].");
            if (Master != null)
            {
                Master.Validate();
                Require(Master.Stars.Length <= Stars.Length, "master.stars", "the generated galaxy has fewer stars than the Master hierarchy.");
                Require(UsesSizeMultipliers || GeneratorVersion == "titanworlds-gen-3",
                    "generatorVersion", "the Master hierarchy requires a supported scaled-grid generator.");
            }
            // Central systems require a multiplier generator and either peace mode or a combat
            // layout, and every member must keep the frozen generator stamp.
            if (HasCentralMultiStar)
            {
                Require(UsesSizeMultipliers && (Input.IsPeaceMode || UsesCombatLayout),
                    "central", "Central systems require multiplier layouts and a compatible combat contract.");
                Require(allowPendingSizes || BirthCentral != null, "central", "The frozen central system is missing.");
                foreach (MasterStar star in Master.Stars)
                    Require(star.Layout.GeneratorVersionStamp == GeneratorVersion, "central.layout",
                        "All members must retain the frozen generator version.");
            }
            // The legacy Central object may exist only for a central Master design that is not
            // galaxy-wide.
            if (!HasCentralMultiStar || HasGalacticMultiplicity)
                Require(Central == null, "central", "A birth-only contract requires the legacy central Master schema.");
            if (HasGalacticMultiplicity)
            {
                Require(UsesSizeMultipliers, "galactic", "Galaxy-wide Master requires multiplier layouts.");
                Require(allowPendingSizes || Galactic != null, "galactic", "The frozen galaxy-wide systems are missing.");
            }
            else
            {
                Require(Galactic == null, "galactic", "A system census requires a galaxy-wide Master design.");
            }
            // A combat layout needs combat mode (not peace mode), frozen combat settings and
            // stationary hosts.
            if (UsesCombatLayout)
                Require(!Input.IsPeaceMode && Input.Combat != null && !HasMovingHierarchy,
                    "hiveLayout", "A new combat layout requires Dark Fog, frozen combat settings and stationary hosts.");
            int bodyCount = 0;
            int expectedTotal = 0;
            // These two flags depend only on the generator, so they are computed once, outside the
            // star loop.
            bool ordered = P2Profile.IsOrderedSizeGenerator(GeneratorVersion);
            bool continuousGiants = P2Profile.IsBirthSizeGenerator(GeneratorVersion);
            for (int i = 0; i < Stars.Length; i++)
            {
                StarContract star = Stars[i];
                string starPath = "stars[" + i + "]";
                Require(star != null, starPath, "star contract is missing.");
                Require(star.Index == i, starPath + ".index", "star contract index is out of order.");
                Require(star.Seed != int.MinValue, starPath + ".seed", "star seed is invalid.");
                // Hive orbits are validated against the one-based star id i + 1; a pending
                // contract may leave them null, and a contract without combat must leave them
                // null.
                if (UsesCombatLayout && (!allowPendingSizes || star.HiveOrbits != null))
                    CombatHiveOrbitPlanner.ValidateFrozen(i + 1, star.HiveOrbits);
                else
                    Require(star.HiveOrbits == null, starPath + ".hiveOrbits", "Frozen hive slots require a combat layout.");
                P2Profile layout = LayoutFor(i);
                // The ternary's condition is the whole "UsesSizeMultipliers || Master != null"
                // expression: in that case each host's stamp must equal GeneratorVersion, and
                // otherwise the host layout must not use size multipliers.
                Require(UsesSizeMultipliers || Master != null
                    ? layout.GeneratorVersionStamp == GeneratorVersion
                    : !layout.UsesSizeMultipliers,
                    starPath + ".profile.generatorVersion", "all hosts must retain the contract's size semantics.");
                if (UsesNaturalLayout)
                {
                    // Natural layouts allow a variable count of 1..32 bodies per star, so the
                    // expected total is added from the actual array length; other layouts add the
                    // layout's fixed count, which must then match.
                    Require(star.Bodies != null && star.Bodies.Length >= 1 && star.Bodies.Length <= 32,
                        starPath + ".bodies", string.Format("Each system must contain 1..{0} bodies.", 32));
                    expectedTotal += star.Bodies.Length;
                }
                else
                {
                    expectedTotal += layout.BodiesPerSystem;
                    Require(star.Bodies != null && star.Bodies.Length == layout.BodiesPerSystem,
                        starPath + ".bodies", "each system must contain exactly the contract body count.");
                }
                // These sets and counters are rebuilt for each star, because orbit indices and
                // moon slots only need to be unique within one system.
                HashSet<int> primaryOrbits = new HashSet<int>();
                HashSet<ValueTuple<int, int>> moonSlots = new HashSet<ValueTuple<int, int>>();
                int birthWorlds = 0, primaries = 0, gasGiants = 0, moons = 0;
                int reviewedRockyWorlds = 0, otherRockyWorlds = 0;
                // This is the largest rocky radius allowed by the host's terrestrial steps;
                // non-birth rocky primaries are counted by whether they reach it.
                double reviewedRockyRadius = layout.UsesVariedSurface ?
                    SizeChoices.EffectiveRadius(PlanetSizeCategory.Rocky, layout.TerrestrialSizeSteps) : 0d;
                for (int j = 0; j < star.Bodies.Length; j++)
                {
                    BodyContract body = star.Bodies[j];
                    RequireBody(body != null, starPath, j, string.Empty, "body contract is missing.");
                    RequireBody(body.Index == j, starPath, j, ".index", "body index is out of order.");
                    RequireBody(body.InfoSeed != int.MinValue && body.GenSeed != int.MinValue, starPath, j, ".seeds", "body seeds are invalid.");
                    // Multiplier generators allow radii up to 1000, while legacy generators stop
                    // at 400.
                    RequireBody(body.Radius > 0 && body.Radius <= (UsesSizeMultipliers ? 1000 : 400), starPath, j, ".radius", "body radius is outside the contracted size range.");
                    if (UsesSizeMultipliers)
                    {
                        ValidateMultiplierBody(body, layout, starPath, j, allowPendingSizes);
                        // The theme and surface checks are skipped only when the contract is
                        // pending and the theme is still 0.
                        if (!allowPendingSizes || body.ThemeId != 0)
                        {
                            RequireBody(Array.IndexOf(EffectiveThemeIds, body.ThemeId) >= 0, starPath, j, ".themeId", "the final native theme is outside the frozen theme order.");
                            if (UsesAstrophysicalRules)
                            {
                                // A body counts as rocky for the surface check when it is not gas
                                // and its effective radius is above 200. A birth body counts only
                                // under a birth-size generator, so a birth world of radius 250
                                // under any other generator is checked as not rocky.
                                bool rocky = !body.Gas && (continuousGiants || !body.Birth) &&
                                    body.ActualRadius > 200d;
                                RequireBody(body.Surface != null && body.Surface.IsValid(rocky),
                                    starPath, j, ".surface", "invalid or missing frozen surface parameters.");
                            }
                        }
                    }
                    RequireBody(body.OrbitIndex >= 1 && body.OrbitIndex <= 16, starPath, j, ".orbitIndex", "body orbit index is outside the audited table.");
                    if (!body.IsMoon)
                    {
                        primaries++;
                        // Ordinals count only primaries in array order, so for bodies [primary,
                        // moon, primary] the primaries must carry 1 and 2.
                        RequireBody(body.PrimaryOrdinal == primaries, starPath, j, ".primaryOrdinal", "primary ordinals must be consecutive and start at 1.");
                        RequireBody(primaryOrbits.Add(body.OrbitIndex), starPath, j, ".orbitIndex", "duplicate main-orbit index.");
                        if (UsesNaturalLayout)
                            RequireBody(body.OrbitIndex == body.PrimaryOrdinal, starPath, j, ".orbitIndex",
                                "Primary orbits must use consecutive native slots.");
                        if (body.Gas)
                        {
                            gasGiants++;
                            RequireBody(!body.Birth, starPath, j, ".birth", "a gas giant cannot be the birth world.");
                            if (!UsesSizeMultipliers)
                            {
                                // Legacy giants must use a scale of 9 to 11, and under a Master
                                // design they must also equal the host's GasGiantScale.
                                RequireBody(body.GasScale >= 9 && body.GasScale <= 11, starPath, j, ".gasScale", "gas-giant scale is outside the legacy supported range.");
                                if (Master != null) RequireBody(body.GasScale == layout.GasGiantScale, starPath, j, ".gasScale", "gas-giant scale differs from the assigned host layout.");
                            }
                        }
                        else
                        {
                            // Multiplier generators skip this check, because their radii are
                            // verified by ValidateMultiplierBody.
                            RequireBody(UsesSizeMultipliers || body.Radius == layout.TerrestrialRadius || body.Birth,
                                starPath, j, ".radius", "terrestrial radius differs from the profile.");
                            if (!body.Birth && layout.UsesVariedSurface)
                            {
                                if (body.ActualRadius == reviewedRockyRadius)
                                    reviewedRockyWorlds++;
                                else
                                    otherRockyWorlds++;
                            }
                        }
                    }
                    else
                    {
                        moons++;
                        RequireBody(!body.Gas, starPath, j, ".gas", "a gas giant cannot be a moon.");
                        // Requiring ParentIndex < j keeps the parent lookup below in range and
                        // ensures the parent has already passed its own checks.
                        RequireBody(body.ParentOrdinal > 0 && body.ParentIndex >= 0 && body.ParentIndex < j,
                            starPath, j, ".parent", "a moon parent must be an earlier body.");
                        BodyContract parent = star.Bodies[body.ParentIndex];
                        RequireBody(!parent.IsMoon, starPath, j, ".parent", "nested moons are not supported.");
                        // Ordered-size generators keep a moon no larger than a rocky parent; gas
                        // parents, and zero radii that are still pending, are not compared.
                        if (ordered && !parent.Gas && parent.ActualRadius > 0d && body.ActualRadius > 0d)
                            RequireBody(body.ActualRadius <= parent.ActualRadius,
                                starPath, j, ".actualRadius", "A moon cannot exceed its rocky parent's effective radius.");
                        RequireBody(parent.PrimaryOrdinal == body.ParentOrdinal, starPath, j, ".parent", "moon parent ordinal and index are inconsistent.");
                        // A moon slot is keyed by the pair (parent ordinal, slot), so two parents
                        // can both use slot 1 but one parent cannot use it twice.
                        RequireBody(moonSlots.Add(new ValueTuple<int, int>(body.ParentOrdinal, body.MoonSlot)), starPath, j, ".moonSlot", "duplicate moon slot.");
                        if (UsesNaturalLayout)
                        {
                            // The slot must fit the capacity of the parent type's moon preference
                            // and equal the orbit index, and a preference with zero affinity
                            // admits only the birth moon.
                            MoonPreference preference = parent.Gas ? layout.PlanetaryLayout.GiantMoons :
                                layout.PlanetaryLayout.RockyMoons;
                            RequireBody(body.MoonSlot > 0 && body.MoonSlot <= preference.Capacity && body.OrbitIndex == body.MoonSlot &&
                                (preference.Affinity > 0 || body.Birth), starPath, j, ".moonSlot",
                                "The frozen moon exceeds its parent's enabled satellite slots.");
                        }
                        else if (Master != null)
                            RequireBody(body.MoonSlot > 0 && body.MoonSlot <= layout.MaxMoonsPerParent && body.OrbitIndex == body.MoonSlot,
                                starPath, j, ".moonSlot", "moon slot or orbit index differs from the assigned host layout.");
                        // With deferred inner moons, slot n requires slot n - 1 of the same parent
                        // to appear earlier, so a parent's slots 2 then 1 fail while 1 then 2
                        // pass.
                        if (layout.DefersInnerMoons && body.MoonSlot > 1)
                            RequireBody(moonSlots.Contains(new ValueTuple<int, int>(body.ParentOrdinal, body.MoonSlot - 1)),
                                starPath, j, ".moonSlot", "moon slots must be consecutive and ordered within each parent.");
                        RequireBody(UsesSizeMultipliers || body.Radius == layout.MoonRadius || body.Birth,
                            starPath, j, ".radius", "non-birth moons must keep the supported moon radius.");
                    }
                    if (body.Birth)
                    {
                        if (!UsesSizeMultipliers)
                            RequireBody(body.Radius == layout.BirthPlanetRadius, starPath, j, ".radius", "the birth world must keep the vanilla radius.");
                        birthWorlds++;
                        // The birth world must then be body 2, moon slot 1 of primary ordinal 2,
                        // and that parent must be a gas giant.
                        if (layout.DefersInnerMoons)
                            RequireBody(j == 2 && body.IsMoon && body.ParentOrdinal == 2 && body.MoonSlot == 1
                                && star.Bodies[body.ParentIndex].Gas, starPath, j, ".birth", "the first moon of the first giant must be the birth world.");
                    }
                    bodyCount++;
                }
                if (UsesNaturalLayout)
                    Require(layout.PlanetaryLayout.Allows(primaries, gasGiants, moons, i == 0),
                        starPath + ".bodies", "The frozen primary, giant and moon counts do not fit the configured ranges and capacities.");
                else
                {
                Require(primaries == layout.PrimaryPlanetCount, starPath + ".primaries", "primary count differs from the profile.");
                Require(gasGiants == layout.GasGiantsPerSystem, starPath + ".gasGiants", "gas-giant count differs from the profile.");
                Require(moons == layout.MoonsPerSystem, starPath + ".moons", "moon count differs from the profile.");
                }
                // Varied surfaces need at least one rocky primary at the upper size and, when more
                // than two size steps exist and there are at least two such worlds, at least one
                // below it.
                if (layout.UsesVariedSurface)
                {
                    Require(reviewedRockyWorlds > 0, starPath + ".primaries",
                        "one rocky primary must reach the selected upper size.");
                    if (layout.TerrestrialSizeSteps > 2 && reviewedRockyWorlds + otherRockyWorlds > 1)
                        Require(otherRockyWorlds > 0, starPath + ".primaries",
                            "one rocky primary must be smaller than the upper size.");
                }
                if (UsesAstrophysicalRules && !allowPendingSizes)
                    StellarEvolutionRules.Validate(star, starPath);
                if (i == 0)
                {
                    Require(birthWorlds == 1, starPath + ".birth", "the birth star needs exactly one birth world.");
                    // Planet ids start at 101 for body 0, so a birth world at index 2 must be
                    // recorded as 103.
                    Require(BirthPlanetId == 101 + BirthBodyIndex(Stars[0]), "birthPlanetId", "the recorded birth planet id does not match the contract layout.");
                }
                else
                {
                    Require(birthWorlds == 0, starPath + ".birth", "only the birth star owns the birth world.");
                }
            }
            // Each star's own count was already checked, so this compares the whole-galaxy sum
            // against the per-star expectations.
            Require(bodyCount == expectedTotal, "bodies", "total body count differs from the contract.");
            if (Central != null) Central.ValidatePlanetLimits(Stars[0]);
            if (Galactic != null) Galactic.Validate(this);
        }

        /// <summary>
        /// Returns the index of the first birth body, or -1 if the star has none.
        /// </summary>
        public static int BirthBodyIndex(StarContract star)
        {
            for (int i = 0; i < star.Bodies.Length; i++)
                if (star.Bodies[i].Birth) return i;
            return -1;
        }

        /// <summary>
        /// Works out the half-step count the body should have, derives the expected effective
        /// radius from SizeChoices, and compares the body's radius and scale with it. When
        /// allowPending is set, an unsized gas body returns early, and the theme and orbit checks
        /// are skipped while all three of those values are still zero.
        /// </summary>
        private static void ValidateMultiplierBody(BodyContract body, P2Profile layout, string starPath, int bodyIndex, bool allowPending)
        {
            if (allowPending && body.Gas && body.SizeCategory == PlanetSizeCategory.Unknown && body.ActualRadius == 0d)
                return;
            bool giant = body.SizeCategory == PlanetSizeCategory.GasGiant ||
                body.SizeCategory == PlanetSizeCategory.IceGiant;
            RequireBody(body.SizeCategory != PlanetSizeCategory.Unknown && giant == body.Gas &&
                (!giant || (!body.Birth && !body.IsMoon)), starPath, bodyIndex,
                ".sizeCategory", "the final category must match the native body role.");
            // Giants start from the layout's giant steps, birth worlds and moons from 2, and other
            // rocky worlds from the terrestrial steps; the branches below can replace that
            // default.
            int steps = giant ? layout.GiantSizeSteps : body.Birth || body.IsMoon ?
                2 : layout.TerrestrialSizeSteps;
            double actual;
            if (body.Birth && P2Profile.IsBirthSizeGenerator(layout.GeneratorVersionStamp))
                steps = layout.PlanetaryLayout.BirthSizeSteps;
            else if (layout.UsesNaturalLayout && !body.Birth &&
                (!body.IsMoon || layout.PlanetaryLayout.RandomizeAllSizes))
            {
                WeightedCount distribution = giant ? layout.PlanetaryLayout.GiantSizes : layout.PlanetaryLayout.RockySizes;
                // Natural layouts read the steps back from the stored radius and accept them only
                // if the frozen size distribution allows that count.
                RequireBody(SizeChoices.TryGetHalfSteps(body.SizeCategory, body.ActualRadius, out steps) &&
                    distribution.Allows(steps), starPath, bodyIndex, ".actualRadius",
                    "The effective radius is outside the frozen layout distribution.");
            }
            else if (layout.UsesVariedSurface && !giant && !body.Birth && !body.IsMoon)
            {
                int generatedSteps;
                // Varied surfaces accept any half-step up to the layout maximum, and the recovered
                // value then becomes the expected step count.
                RequireBody(SizeChoices.TryGetHalfSteps(body.SizeCategory, body.ActualRadius, out generatedSteps) &&
                    generatedSteps <= steps, starPath, bodyIndex, ".actualRadius",
                    "the frozen rocky radius must be an allowed half-step up to the selected maximum.");
                steps = generatedSteps;
            }
            actual = SizeChoices.EffectiveRadius(body.SizeCategory, steps);
            // Giants keep a stored Radius of 80 and carry their size in GasScale, so an effective
            // radius of 240 needs a GasScale of 3; rocky worlds store the truncated effective
            // radius.
            bool scaleMatches = body.Radius == (giant ? 80 : (int)actual) &&
                (!giant || body.GasScale == actual / 80d);
            RequireBody(body.ActualRadius == actual && scaleMatches, starPath, bodyIndex,
                ".actualRadius", "the final effective radius differs from its category multiplier.");
            if (allowPending && body.ThemeId == 0 && body.OrbitRadiusAu == 0d && body.OrbitalPeriodSeconds == 0d)
                return;
            RequireBody(body.ThemeId > 0, starPath, bodyIndex, ".themeId", "the final native theme is missing.");
            // The float round-trip requires the orbit radius to be exactly representable as a
            // float, and a NaN fails the > 0 comparisons.
            RequireBody(body.OrbitRadiusAu > 0d && !double.IsInfinity(body.OrbitRadiusAu) &&
                body.OrbitRadiusAu == (float)body.OrbitRadiusAu && body.OrbitalPeriodSeconds > 0d &&
                !double.IsInfinity(body.OrbitalPeriodSeconds),
                starPath, bodyIndex, ".orbit", "the final native orbit must have finite positive radius and period.");
        }

        /// <summary>
        /// Builds paths such as "stars[3].bodies[7].radius", so the suffix must begin with a dot,
        /// or be empty for the body itself.
        /// </summary>
        private static void RequireBody(bool condition, string starPath, int bodyIndex, string suffix, string reason)
        {
            if (!condition)
                throw new TitanWorldsGenerationException("Contract",
                    starPath + ".bodies[" + bodyIndex + "]" + suffix, reason);
        }

        internal static void Require(bool condition, string path, string reason)
        {
            if (!condition) throw new TitanWorldsGenerationException("Contract", path, reason);
        }
    }

    /// <summary>
    /// Index must equal the star's position in the contract's Stars array, and Bodies must list
    /// primaries and moons in the order the validation walks them.
    /// </summary>
    public sealed class StarContract
    {
        public int Index;
        public int Seed;
        public BodyContract[] Bodies;
        internal CombatHiveOrbit[] HiveOrbits;
        internal StellarEvolution Evolution;
        internal StellarEvolution UnavailableReserves;
    }

    /// <summary>
    /// PrimaryOrdinal counts primaries from 1. A moon names its parent both by ParentOrdinal and by
    /// ParentIndex into the same Bodies array, and the two must agree. Radius is the stored integer
    /// size, while ActualRadius is the effective radius checked under multiplier generators.
    /// </summary>
    public sealed class BodyContract
    {
        public int Index;
        public bool IsMoon;
        public bool Gas;
        public bool Birth;
        public int PrimaryOrdinal;
        public int MoonSlot;
        public int OrbitIndex;
        public int ParentOrdinal;
        public int ParentIndex;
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
