/*
 * Filters and sorts a flat list of charted bodies for a star-map finder. Each entry carries its
 * planet's and star's data. FilterAndSort counts all non-null entries by observation state, keeps
 * those passing every filter in the query, and orders them by the chosen sort with star and planet
 * IDs as tie-breakers. Entries hide vein data until observed and scanned, and gas data until
 * observed, so filters on those only match bodies the player has surveyed.
 */
using System;
using System.Collections.Generic;

namespace TitanWorlds.Models
{
    public sealed class StarmapFinderEntry
    {
        private readonly uint _veinTypeMask;
        private readonly uint _gasItemMask;

        public int StarId { get; init; }
        public int StarIndex { get; init; }
        public string StarName { get; init; }
        public string StarTypeName { get; init; }
        public string StarSpectrum { get; init; }
        public double StarLuminosity { get; init; }
        public double StarDysonLumino { get; init; }
        public double StarDistanceLy { get; init; }
        public StarmapStarFeatureFlags StarFeatures { get; init; }
        public bool IsVirtualAnchor { get; init; }

        public int PlanetId { get; init; }
        public string PlanetName { get; init; }
        public bool IsGas { get; init; }
        public bool IsIceGiant { get; init; }
        public bool IsMoon { get; init; }
        public bool IsBirth { get; init; }
        public int ParentPlanetId { get; init; }
        public string ParentPlanetName { get; init; }
        public int OrbitIndex { get; init; }
        public int DirectMoonCount { get; init; }
        public double RealRadius { get; init; }
        /// <summary>
        /// Null for a non-positive, NaN or infinite radius. Giants divide by the 800 gas baseline
        /// and rocky bodies by 200, so a rocky radius of 300 gives 1.5.
        /// </summary>
        public double? SizeMultiplier => RealRadius > 0 && !double.IsInfinity(RealRadius)
            ? RealRadius / (IsGas ? SizeChoices.GasGiantBaselineRadius : SizeChoices.RockyBaselineRadius)
            : null;
        /// <summary>
        /// Null unless the radius falls on an exact half step, within tolerance.
        /// </summary>
        public int? SizeHalfSteps => SizeChoices.TryGetHalfSteps(
            IsGas ? PlanetSizeCategory.GasGiant : PlanetSizeCategory.Rocky,
            RealRadius, out int h) ? h : null;
        /// <summary>
        /// A multiplier of 4 or more gives tier 2 and above 1 gives tier 1. A null multiplier fails
        /// both lifted comparisons and gives 0, as does exactly 1.0.
        /// </summary>
        public int SizeTier => SizeMultiplier >= 4 ? 2 : SizeMultiplier > 1 ? 1 : 0;
        public int ThemeId { get; init; }
        public string ThemeName { get; init; }
        public int WaterItemId { get; init; }

        public StarmapSingularityFlags Singularities { get; init; }
        public double WindStrength { get; init; }
        public double SolarLuminosity { get; init; }
        public bool Observed { get; init; }
        public bool Scanned { get; init; }

        public uint VeinTypeMask
        {
            get => Observed && Scanned ? _veinTypeMask : 0u;
            // Keeps bits 1 to 14 only, the same range the vein-type filter accepts.
            init => _veinTypeMask = value & 0x7FFEu;
        }

        public uint GasItemMask
        {
            get => Observed ? _gasItemMask : 0u;
            // Keeps the three bits that GasItemBit can produce.
            init => _gasItemMask = value & 7u;
        }

        /// <summary>
        /// Defaults to 1 for a single-star host. The kind filter treats 2 or more as multi-star.
        /// </summary>
        public int StarMemberCount { get; init; } = 1;
    }

    public sealed class StarmapFinderQuery
    {
        public string SearchText;
        public StarmapBodyKindFilter Kind;
        public int? MinSizeHalfSteps;
        public int? MinDirectMoons;
        public StarmapWaterFilter Water;
        public StarmapSingularityFlags RequiredSingularity;
        public bool AnyTidalLocked;
        public StarmapStarFeatureFlags RequiredStarFeature;
        public int? MinStarMembers;
        public int? RequiredVeinType;
        public uint RequiredGasMask;
        public bool OnlyObserved;
        public StarmapSortMode Sort;
    }

    public sealed class StarmapFinderResult
    {
        /// <summary>
        /// Matches is exposed through a read-only wrapper over the given list. The counts cover
        /// every non-null entry, not just the matches.
        /// </summary>
        internal StarmapFinderResult(List<StarmapFinderEntry> matches, int total, int unobserved, int unscanned) =>
            (Matches, TotalEntries, UnobservedCount, ObservedUnscannedCount) =
                (matches.AsReadOnly(), total, unobserved, unscanned);

        public IReadOnlyList<StarmapFinderEntry> Matches { get; }
        public int TotalEntries { get; }
        public int UnobservedCount { get; }
        public int ObservedUnscannedCount { get; }
    }

    public static class StarmapFinderEngine
    {
        /// <summary>
        /// Union used by the AnyTidalLocked filter, which passes if any one of the three tidal
        /// flags is set.
        /// </summary>
        public const StarmapSingularityFlags TidalLocks =
            StarmapSingularityFlags.TidalLocked1To1 |
            StarmapSingularityFlags.TidalLocked2 |
            StarmapSingularityFlags.TidalLocked4;

        public static StarmapSingularityFlags TryParseSingularityFlags(string singularityString)
        {
            var flags = StarmapSingularityFlags.None;
            if (string.IsNullOrEmpty(singularityString)) return flags;

            // Tokens are trimmed and matched case-sensitively, and unknown ones are ignored. For
            // example, "TidalLocked, LaySide" yields TidalLocked1To1 | LaySide.
            var tokens = singularityString.Split(',');
            for (int i = 0; i < tokens.Length; i++)
            {
                switch (tokens[i].Trim())
                {
                    case "TidalLocked": flags |= StarmapSingularityFlags.TidalLocked1To1; break;
                    case "TidalLocked2": flags |= StarmapSingularityFlags.TidalLocked2; break;
                    case "TidalLocked4": flags |= StarmapSingularityFlags.TidalLocked4; break;
                    case "LaySide": flags |= StarmapSingularityFlags.LaySide; break;
                    case "ClockwiseRotate": flags |= StarmapSingularityFlags.ClockwiseRotate; break;
                    case "MultipleSatellites": flags |= StarmapSingularityFlags.MultipleSatellites; break;
                }
            }
            return flags;
        }

        public static StarmapStarFeatureFlags ClassifyStar(string type, string spectrum)
        {
            // Giant stars outside the B, O, M and K spectra fall through to None. Only
            // main-sequence stars of spectrum O get OType.
            switch (type)
            {
                case "BlackHole": return StarmapStarFeatureFlags.BlackHole;
                case "NeutronStar": return StarmapStarFeatureFlags.NeutronStar;
                case "WhiteDwarf": return StarmapStarFeatureFlags.WhiteDwarf;
                case "GiantStar":
                    if (spectrum == "B" || spectrum == "O") return StarmapStarFeatureFlags.BlueGiant;
                    if (spectrum == "M" || spectrum == "K") return StarmapStarFeatureFlags.RedGiant;
                    break;
                case "MainSeqStar" when spectrum == "O":
                    return StarmapStarFeatureFlags.OType;
            }
            return StarmapStarFeatureFlags.None;
        }

        public static uint GasItemBit(int itemId)
        {
            // The same three item IDs that classify giants map to bits 1, 2 and 4.
            switch (itemId)
            {
                case 1120: return 1u;
                case 1121: return 2u;
                case 1011: return 4u;
            }
            return 0;
        }

        public static StarmapFinderResult FilterAndSort(
            IReadOnlyList<StarmapFinderEntry> entries,
            StarmapFinderQuery query)
        {
            // A null query becomes a default one and a null entry list is treated as empty.
            query ??= new StarmapFinderQuery();
            string search = query.SearchText?.Trim();
            var matches = new List<StarmapFinderEntry>();
            int total = 0, unobserved = 0, unscanned = 0;

            foreach (var entry in entries ?? Array.Empty<StarmapFinderEntry>())
            {
                // Null entries are skipped and left out of every count.
                if (entry == null) continue;
                total++;
                // The two counters are exclusive: an unobserved entry is never also counted as
                // unscanned.
                if (!entry.Observed) unobserved++;
                else if (!entry.Scanned) unscanned++;
                if (Matches(entry, query, search)) matches.Add(entry);
            }

            // The ID tie-breakers in Compare give a fixed order for distinct bodies, even though
            // List.Sort is not stable.
            matches.Sort((a, b) => Compare(a, b, query.Sort));
            return new StarmapFinderResult(matches, total, unobserved, unscanned);
        }

        private static bool Matches(
            StarmapFinderEntry entry,
            StarmapFinderQuery query,
            string search)
        {
            if (query.OnlyObserved && !entry.Observed) return false;
            if (query.RequiredVeinType is int veinType)
            {
                // A vein type outside 1 to 14 rejects every entry, as does an entry that is not
                // both observed and scanned.
                if (veinType < 1 || veinType > 14 || !entry.Observed || !entry.Scanned ||
                    (entry.VeinTypeMask & (1u << veinType)) == 0) return false;
            }
            // Every requested gas bit must be present, not just one of them.
            if (query.RequiredGasMask != 0 &&
                (!entry.Observed || (entry.GasItemMask & query.RequiredGasMask) != query.RequiredGasMask))
                return false;
            // An out-of-range minimum rejects all entries. Otherwise, MinSizeHalfSteps 5 requires
            // a multiplier of at least 2.5 minus a 1e-6 tolerance.
            if (query.MinSizeHalfSteps is int minSizeHalfSteps &&
                (minSizeHalfSteps < SizeChoices.MinimumHalfSteps ||
                 minSizeHalfSteps > SizeChoices.MaximumHalfSteps ||
                 !entry.SizeMultiplier.HasValue ||
                 entry.SizeMultiplier.Value < minSizeHalfSteps * 0.5 - 1e-6))
                return false;
            // Only minimums of 2 to 4 are accepted; any other value rejects every entry.
            if (query.MinStarMembers is int minMembers &&
                (minMembers < 2 || minMembers > 4 || entry.StarMemberCount < minMembers))
                return false;
            if (entry.DirectMoonCount < (query.MinDirectMoons ?? 0)) return false;
            // All required flag bits must be set. An empty requirement passes every entry.
            if ((entry.Singularities & query.RequiredSingularity) != query.RequiredSingularity) return false;
            if ((entry.StarFeatures & query.RequiredStarFeature) != query.RequiredStarFeature) return false;
            if (query.AnyTidalLocked && (entry.Singularities & TidalLocks) == 0) return false;
            if (!MatchesKind(entry, query.Kind) || !MatchesWater(entry, query.Water)) return false;

            // The trimmed search matches case-insensitively in any of four names. A blank or
            // whitespace-only search passes every entry.
            return string.IsNullOrEmpty(search) ||
                Contains(entry.PlanetName, search) ||
                Contains(entry.StarName, search) ||
                Contains(entry.ThemeName, search) ||
                Contains(entry.StarTypeName, search);
        }

        private static bool Contains(string value, string search) =>
            value?.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0;

        private static bool MatchesKind(
            StarmapFinderEntry entry,
            StarmapBodyKindFilter kind) =>
            kind switch
            {
                StarmapBodyKindFilter.All => true,
                StarmapBodyKindFilter.Rocky => !entry.IsGas,
                StarmapBodyKindFilter.RockyPrimary => !entry.IsGas && !entry.IsMoon,
                StarmapBodyKindFilter.RockyMoon => !entry.IsGas && entry.IsMoon,
                StarmapBodyKindFilter.GasGiant => entry.IsGas && !entry.IsIceGiant,
                StarmapBodyKindFilter.IceGiant => entry.IsGas && entry.IsIceGiant,
                StarmapBodyKindFilter.MultiStarHost => entry.StarMemberCount >= 2,
                _ => false
            };

        private static bool MatchesWater(
            StarmapFinderEntry entry,
            StarmapWaterFilter water)
        {
            if (water == StarmapWaterFilter.Any) return true;
            // Giants never match a specific liquid filter, including Dry.
            if (entry.IsGas) return false;
            return water switch
            {
                StarmapWaterFilter.Water => entry.WaterItemId == 1000,
                StarmapWaterFilter.SulfuricAcid => entry.WaterItemId == 1116,
                StarmapWaterFilter.Lava => entry.WaterItemId == -1,
                StarmapWaterFilter.Ice => entry.WaterItemId == -2,
                StarmapWaterFilter.Dry => entry.WaterItemId == 0,
                _ => false
            };
        }

        private static int Compare(
            StarmapFinderEntry a,
            StarmapFinderEntry b,
            StarmapSortMode mode)
        {
            int result = mode switch
            {
                StarmapSortMode.SizeDesc => Nullable.Compare(b.SizeMultiplier, a.SizeMultiplier),
                StarmapSortMode.DistanceAsc => a.StarDistanceLy.CompareTo(b.StarDistanceLy),
                StarmapSortMode.MoonsDesc => b.DirectMoonCount.CompareTo(a.DirectMoonCount),
                StarmapSortMode.LuminosityDesc => b.StarLuminosity.CompareTo(a.StarLuminosity),
                StarmapSortMode.NameAsc => StringComparer.OrdinalIgnoreCase.Compare(a.PlanetName, b.PlanetName),
                _ => throw new ArgumentOutOfRangeException(nameof(mode))
            };
            if (result != 0) return result;
            // Ties fall back to star ID, then planet ID.
            result = a.StarId.CompareTo(b.StarId);
            return result != 0 ? result : a.PlanetId.CompareTo(b.PlanetId);
        }
    }
}
