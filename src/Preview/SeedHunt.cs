/*
 * Searches successive seeds for a galaxy preview that meets user conditions. SeedHuntSession hands
 * out one seed at a time, counting up from the seed after the start and wrapping from 99,999,999
 * to 0. It refuses another seed until RecordOutcome reports the outstanding one. RecordOutcome
 * checks each successful preview with SeedHuntEvaluator against a private copy of the criteria.
 * The hunt ends on the first match, when attempts reach MaxAttempts, or on Cancel.
 */
using System;
using TitanWorlds.Models;

namespace TitanWorlds.Preview
{
    /// <summary>User-selected conditions for the seed search.</summary>
    public sealed class SeedHuntCriteria
    {
        /// <summary>
        /// With BirthSystem, every other system is skipped entirely, including for the rocky count.
        /// </summary>
        public SeedHuntScope Scope = SeedHuntScope.Galaxy;
        /// <summary>
        /// Threshold in halves of a size multiplier: 5 requires SizeMultiplier &gt;= 2.5. Null
        /// accepts any body in the rocky size category, and Validate allows 3 to 10.
        /// </summary>
        public int? MinRockyHalfSteps;
        /// <summary>
        /// Compared with the rocky count over every system in scope, whether or not its star
        /// matches; excluded birth bodies are left out. The default of 1 alone does not turn on
        /// rocky selection.
        /// </summary>
        public int MinRockyCount = 1;
        public bool ExcludeBirthBody;
        public int? MinDirectMoons;
        public SeedHuntThemeFilter Theme = SeedHuntThemeFilter.Any;
        public SeedHuntSingularityFilter Singularity = SeedHuntSingularityFilter.Any;
        public SeedHuntStarFilter StarFeature = SeedHuntStarFilter.Any;
        public bool RequireRareReserve;
        /// <summary>
        /// Validate allows 10 to 2000. The session ends once this many seeds have been recorded.
        /// </summary>
        public int MaxAttempts = 200;

        internal bool SelectRocky
        {
            // True only when a size threshold is set or more than one rocky body is required.
            get { return MinRockyHalfSteps.HasValue || MinRockyCount > 1; }
        }

        internal bool SelectBody
        {
            // False means there is no body-level condition, so the evaluator picks a star without
            // a body.
            get
            {
                return SelectRocky || MinDirectMoons.HasValue
                    || Theme != SeedHuntThemeFilter.Any
                    || Singularity != SeedHuntSingularityFilter.Any
                    || RequireRareReserve;
            }
        }

        public bool HasAnyCondition
        {
            get { return SelectBody || StarFeature != SeedHuntStarFilter.Any; }
        }

        public SeedHuntCriteria Clone()
        {
            // Every field is a value type, so the shallow copy is independent of the original.
            return (SeedHuntCriteria)MemberwiseClone();
        }

        public void Validate()
        {
            if (!Enum.IsDefined(typeof(SeedHuntScope), Scope))
                throw new ArgumentOutOfRangeException(nameof(Scope));
            if (!Enum.IsDefined(typeof(SeedHuntThemeFilter), Theme))
                throw new ArgumentOutOfRangeException(nameof(Theme));
            if (!Enum.IsDefined(typeof(SeedHuntSingularityFilter), Singularity))
                throw new ArgumentOutOfRangeException(nameof(Singularity));
            if (!Enum.IsDefined(typeof(SeedHuntStarFilter), StarFeature))
                throw new ArgumentOutOfRangeException(nameof(StarFeature));
            // Lifted comparisons with null are false, so unset nullable limits pass.
            if (MinRockyHalfSteps < 3 || MinRockyHalfSteps > 10)
                throw new ArgumentOutOfRangeException(nameof(MinRockyHalfSteps));
            if (MinRockyCount < 1)
                throw new ArgumentOutOfRangeException(nameof(MinRockyCount));
            if (MinDirectMoons < 2 || MinDirectMoons > 8)
                throw new ArgumentOutOfRangeException(nameof(MinDirectMoons));
            if (MaxAttempts < 10 || MaxAttempts > 2000)
                throw new ArgumentOutOfRangeException(nameof(MaxAttempts));
        }
    }

    /// <summary>First matching map entity for one candidate seed.</summary>
    public sealed class SeedHuntMatch
    {
        internal SeedHuntMatch(int? star, int? body, int rockyCount)
        {
            TargetStarId = star;
            TargetBodyId = body;
            MatchingRockyCount = rockyCount;
        }

        /// <summary>
        /// Depends on the star alone. TargetBodyId stays null when no body condition is set.
        /// </summary>
        public bool Matched { get { return TargetStarId.HasValue; } }
        public int? TargetStarId { get; }
        public int? TargetBodyId { get; }
        public int MatchingRockyCount { get; }
    }

    public static class SeedHuntEvaluator
    {
        public static SeedHuntMatch Evaluate(
            GalaxyPreview preview, SeedHuntCriteria criteria)
        {
            // Missing preview data or missing criteria yield an unmatched result without throwing,
            // but invalid criteria still throw from Validate.
            if (preview?.Systems == null || preview.Highlights == null || criteria == null)
                return new SeedHuntMatch(null, null, 0);
            criteria.Validate();

            // With no birth system, birth is null and isBirth is false for every system, so
            // BirthSystem scope matches nothing.
            int? birth = preview.Highlights.HasBirthSystem
                ? preview.Highlights.BirthStarId
                : (int?)null;
            int? targetStar = null;
            int? targetBody = null;
            int birthSystemRocky = 0;
            foreach (SystemPreview system in preview.Systems)
            {
                bool isBirth = system.StarId == birth;
                if (criteria.Scope == SeedHuntScope.BirthSystem && !isBirth)
                    continue;
                bool starMatches = MatchesStar(system, criteria.StarFeature);
                // Holds the lowest Id among this system's bodies that pass all body conditions,
                // not only the rocky ones.
                int? rocky = null;
                foreach (OrbitPreview body in system.Bodies)
                {
                    if (criteria.ExcludeBirthBody && body.IsBirth)
                        continue;
                    bool isRocky = body.SizeCategory == PlanetSizeCategory.Rocky
                        && (!criteria.MinRockyHalfSteps.HasValue
                            || body.SizeMultiplier >= 0.5 * criteria.MinRockyHalfSteps.Value);
                    // Counted before the star filter and the other body filters, so bodies in
                    // non-matching systems still count.
                    if (isRocky)
                        birthSystemRocky++;
                    // When SelectBody is false, the loop only counts rocky bodies. An unset
                    // MinDirectMoons becomes 0, which any moon count meets.
                    if (!starMatches || !criteria.SelectBody
                        || criteria.SelectRocky && !isRocky
                        || criteria.RequireRareReserve && !body.HasRareReserve
                        || system.MoonsOf(body.Id) < criteria.MinDirectMoons.GetValueOrDefault()
                        || !MatchesTheme(body, criteria.Theme)
                        || !MatchesSingularity(body.SingularityFlags, criteria.Singularity))
                    {
                        continue;
                    }
                    if (!rocky.HasValue || body.Id < rocky.Value)
                        rocky = body.Id;
                }
                if (!starMatches)
                    continue;
                // When body conditions are set, a star needs at least one qualifying body.
                if (criteria.SelectBody && !rocky.HasValue)
                    continue;
                // The first candidate is taken. Later, the birth system replaces a non-birth
                // choice, a non-birth system never replaces the birth system, and otherwise the
                // lower StarId wins. Example: with non-birth 7 chosen, non-birth 3 replaces it,
                // then birth 12 replaces 3, and non-birth 1 after that does not.
                if (targetStar == null
                    || (isBirth != (targetStar == birth)
                        ? isBirth
                        : system.StarId < targetStar.Value))
                {
                    targetStar = system.StarId;
                    targetBody = rocky;
                }
            }

            // The count gate runs after the scan and discards any chosen star while still
            // reporting the count. For example, MinRockyCount 3 with 2 counted gives an unmatched
            // result with MatchingRockyCount 2.
            if (criteria.SelectRocky && birthSystemRocky < criteria.MinRockyCount)
                return new SeedHuntMatch(null, null, birthSystemRocky);
            return new SeedHuntMatch(targetStar, targetBody, birthSystemRocky);
        }

        private static bool MatchesStar(SystemPreview system, SeedHuntStarFilter filter)
        {
            // Member-count filters test MemberCount, and feature filters test one flag bit.
            switch (filter)
            {
                case SeedHuntStarFilter.Any:
                    return true;
                case SeedHuntStarFilter.MultiStar2Plus:
                    return system.MemberCount >= 2;
                case SeedHuntStarFilter.MultiStar3Plus:
                    return system.MemberCount >= 3;
                case SeedHuntStarFilter.MultiStar4:
                    return system.MemberCount == 4;
                default:
                    StarmapStarFeatureFlags flag;
                    switch (filter)
                    {
                        case SeedHuntStarFilter.BlackHole: flag = StarmapStarFeatureFlags.BlackHole; break;
                        case SeedHuntStarFilter.NeutronStar: flag = StarmapStarFeatureFlags.NeutronStar; break;
                        case SeedHuntStarFilter.WhiteDwarf: flag = StarmapStarFeatureFlags.WhiteDwarf; break;
                        case SeedHuntStarFilter.BlueGiant: flag = StarmapStarFeatureFlags.BlueGiant; break;
                        case SeedHuntStarFilter.RedGiant: flag = StarmapStarFeatureFlags.RedGiant; break;
                        case SeedHuntStarFilter.OType: flag = StarmapStarFeatureFlags.OType; break;
                        // An unmapped filter masks with None, so the test below is false and no
                        // star matches.
                        default: flag = StarmapStarFeatureFlags.None; break;
                    }
                    return (system.StarFeatures & flag) != 0;
            }
        }

        private static bool MatchesTheme(OrbitPreview body, SeedHuntThemeFilter filter)
        {
            if (filter == SeedHuntThemeFilter.Any)
                return true;
            // Gas bodies never match a specific theme.
            if (body.IsGas)
                return false;
            switch (filter)
            {
                // Each theme accepts the body when either its type or theme test or its water item
                // test holds. Desert and Barren have only one test.
                case SeedHuntThemeFilter.Ocean:
                    return body.PlanetType == "Ocean" || body.WaterItemId == 1000;
                case SeedHuntThemeFilter.Lava:
                    return body.ThemeId == 9 || body.WaterItemId == -1;
                case SeedHuntThemeFilter.SulfuricAcid:
                    return body.ThemeId == 13 || body.WaterItemId == 1116;
                case SeedHuntThemeFilter.Ice:
                    return body.PlanetType == "Ice" || body.WaterItemId == -2;
                case SeedHuntThemeFilter.Desert:
                    return body.PlanetType == "Desert";
                case SeedHuntThemeFilter.Barren:
                    return body.ThemeId == 11;
                default:
                    return false;
            }
        }

        private static bool MatchesSingularity(
            StarmapSingularityFlags flags, SeedHuntSingularityFilter filter)
        {
            if (filter == SeedHuntSingularityFilter.Any)
                return true;
            StarmapSingularityFlags wanted;
            switch (filter)
            {
                case SeedHuntSingularityFilter.TidalLocked1To1:
                    wanted = StarmapSingularityFlags.TidalLocked1To1;
                    break;
                case SeedHuntSingularityFilter.AnyTidalLocked:
                    // Any one of the three tidal-lock bits satisfies this filter.
                    wanted = StarmapSingularityFlags.TidalLocked1To1
                        | StarmapSingularityFlags.TidalLocked2
                        | StarmapSingularityFlags.TidalLocked4;
                    break;
                case SeedHuntSingularityFilter.LaySide:
                    wanted = StarmapSingularityFlags.LaySide;
                    break;
                case SeedHuntSingularityFilter.ReverseRotation:
                    wanted = StarmapSingularityFlags.ClockwiseRotate;
                    break;
                default:
                    // An unmapped filter masks with None and matches no body.
                    wanted = StarmapSingularityFlags.None;
                    break;
            }
            return (flags & wanted) != 0;
        }
    }

    /// <summary>
    /// Deterministic one-seed-at-a-time seed iterator.
    /// </summary>
    public sealed class SeedHuntSession
    {
        /// <summary>
        /// A private copy made in Start, so edits to the caller's criteria during a hunt have no
        /// effect.
        /// </summary>
        private SeedHuntCriteria _criteria;
        private int _nextSeed;
        /// <summary>
        /// The seed handed out and not yet recorded. At most one exists at a time.
        /// </summary>
        private int? _pending;

        public bool IsRunning { get; private set; }
        public bool Matched { get { return MatchedSeed.HasValue; } }
        public bool Exhausted { get; private set; }
        public bool Cancelled { get; private set; }
        public int Attempts { get; private set; }
        public int SkippedFailures { get; private set; }
        public int MaxAttempts { get { return _criteria?.MaxAttempts ?? 0; } }
        public int? MatchedSeed { get; private set; }
        public SeedHuntMatch Match { get; private set; }

        /// <summary>
        /// Start may be called at any time. It resets every counter and clears the pending seed, so
        /// an outcome for the earlier hunt's outstanding seed is ignored unless that seed value is
        /// handed out again.
        /// </summary>
        public void Start(int startSeed, SeedHuntCriteria criteria)
        {
            if (startSeed < 0 || startSeed > 99999999)
                throw new ArgumentOutOfRangeException(nameof(startSeed));
            if (criteria == null)
                throw new ArgumentNullException(nameof(criteria));
            criteria.Validate();

            _criteria = criteria.Clone();
            // The start seed itself is not tried: a start of 500 first yields 501, and 99,999,999
            // yields 0.
            _nextSeed = Successor(startSeed);
            _pending = null;
            Attempts = SkippedFailures = 0;
            Cancelled = Exhausted = false;
            MatchedSeed = null;
            Match = null;
            IsRunning = true;
        }

        public bool TryDequeueNextSeed(out int seed)
        {
            seed = 0;
            // Only one seed may be outstanding, and the caller must report it through
            // RecordOutcome before the next is given.
            if (!IsRunning || _pending.HasValue)
                return false;
            seed = _nextSeed;
            _pending = seed;
            _nextSeed = Successor(seed);
            return true;
        }

        public void RecordOutcome(int seed, GalaxyPreview preview, bool failed)
        {
            // Cancel stops future dispatch, but a request already running may
            // finish later. Only the pending seed may advance the search.
            if (!IsRunning || seed != _pending.GetValueOrDefault() || !_pending.HasValue)
                return;
            // Clearing the pending seed lets TryDequeueNextSeed hand out the next one. The
            // HasValue test above keeps seed 0 from being accepted when nothing is pending, since
            // GetValueOrDefault gives 0.
            _pending = null;
            Attempts++;
            // Failed or missing previews still count as attempts, so a run of failures can exhaust
            // the hunt.
            if (failed || preview == null)
            {
                SkippedFailures++;
            }
            else
            {
                // A match ends the hunt before the limit is checked, so a match on the last
                // attempt reports Matched, not Exhausted.
                SeedHuntMatch match = SeedHuntEvaluator.Evaluate(preview, _criteria);
                if (match.Matched)
                {
                    Match = match;
                    MatchedSeed = seed;
                    IsRunning = false;
                    return;
                }
            }
            // Attempts rises by one per accepted outcome and Validate keeps MaxAttempts at 10 or
            // more, so equality is reached without a match. For example, MaxAttempts 200 from
            // start 500 tries 501 through 700.
            if (Attempts == MaxAttempts)
            {
                IsRunning = false;
                Exhausted = true;
            }
        }

        public void Cancel()
        {
            // A finished, matched or exhausted session keeps its flags; Cancelled is set only on a
            // running hunt.
            if (!IsRunning)
                return;
            IsRunning = false;
            Cancelled = true;
            _pending = null;
        }

        private static int Successor(int seed)
        {
            // Seeds stay in 0 to 99,999,999, and seed + 1 cannot overflow for seeds in that range.
            return (seed + 1) % 100000000;
        }
    }
}
