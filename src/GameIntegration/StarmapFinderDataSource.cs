/*
 * Builds one searchable entry for each planet it reaches in the galaxy, each carrying its star's
 * details, and records the game context that result depended on. Capture snapshots the galaxy,
 * local planet and star, factory count, observation level, sandbox flag, a distance origin and
 * which stars lay within six light-years of the player. ContextChanged compares the live game
 * against that snapshot to tell when results are stale. Capture also collects stars with visible
 * but unsurveyed planets, which RequestScanObserved then submits, so Capture must run first.
 * GetMembers is shared with the badge code to count the members of multi-star systems.
 */
using System;
using System.Collections.Generic;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    internal sealed class StarmapFinderDataSource
    {
        /// <summary>
        /// Visible in sandbox or at level 4 and up; below that by nearness: level 1 needs the local
        /// planet or a factory, level 2 the local star, level 3 a star closer than 1.44e7, 6
        /// light-years at the 2,400,000-per-light-year scale used below. Example: level 3 at 1.2e7
        /// gives true; level 2 at that distance, away from the local star, gives false.
        /// </summary>
        internal static bool IsPlanetObserved(int level, bool sandbox,
            bool localPlanet, bool hasFactory, bool localStar,
            double starDistanceFromPlayer)
        {
            return sandbox || level >= 4 || (level >= 1 && (localPlanet || hasFactory)) ||
                (level >= 2 && localStar) ||
                (level >= 3 && starDistanceFromPlayer < 1.44e7);
        }

        private readonly List<StarData> scanCandidates = new List<StarData>();
        private readonly HashSet<int> veinHashes = new HashSet<int>();
        /// <summary>
        /// Buffers reused by VeinMask across planets instead of allocating per call.
        /// </summary>
        private long[] veinAmounts = new long[64];
        /// <summary>
        /// Per star index, whether the star lay within 1.44e7 of the player at capture;
        /// ContextChanged compares against it.
        /// </summary>
        private bool[] withinSixLy = Array.Empty<bool>();
        private GalaxyData capturedGalaxy;
        private PlanetData capturedLocalPlanet;
        private StarData capturedLocalStar;
        private int capturedFactoryCount;
        private VectorLF3 capturedOrigin;

        internal int ObservationLevel { get; private set; }
        internal bool Sandbox { get; private set; }

        internal IReadOnlyList<StarmapFinderEntry> Capture()
        {
            // Candidates and context are recorded before the null check, so even an empty result
            // leaves a snapshot for ContextChanged.
            scanCandidates.Clear();
            var galaxy = GameMain.galaxy;
            capturedGalaxy = galaxy;
            capturedLocalPlanet = GameMain.localPlanet;
            capturedLocalStar = GameMain.localStar;
            capturedFactoryCount = GameMain.data?.factoryCount ?? 0;
            ObservationLevel = GameMain.history?.universeObserveLevel ?? 0;
            Sandbox = GameMain.sandboxToolsEnabled;
            if (galaxy?.stars == null) return Array.Empty<StarmapFinderEntry>();
            var player = GameMain.mainPlayer?.uPosition;
            // Light-year distances are measured from the local star, else the player, else the
            // birth star, else the zero vector.
            capturedOrigin = capturedLocalStar?.uPosition ??
                player ?? galaxy.StarById(galaxy.birthStarId)?.uPosition ??
                VectorLF3.zero;
            // Reallocated only when the star count changes; otherwise slots are overwritten as
            // stars are visited.
            if (withinSixLy.Length != galaxy.stars.Length)
                withinSixLy = new bool[galaxy.stars.Length];
            var entries = new List<StarmapFinderEntry>(galaxy.starCount * 8);
            foreach (var star in galaxy.stars)
            {
                if (star?.planets == null) continue;
                // With no player the distance is infinite, so the six-light-year flag is false and
                // the level-3 rule never marks a planet visible.
                double distance = player.HasValue ?
                    (star.uPosition - player.Value).magnitude : double.PositiveInfinity;
                withinSixLy[star.index] = distance < 1.44e7;
                double starDistanceLy = (star.uPosition - capturedOrigin).magnitude / 2_400_000.0;
                bool virtualAnchor = VirtualAnchorRuntime.IsAnchor(star);
                string starName = virtualAnchor ?
                    VirtualAnchorPresentation.AnchorName() : star.displayName;
                string starType = virtualAnchor ?
                    VirtualAnchorPresentation.AnchorType() : star.typeString;
                string spectrum = star.spectr.ToString();
                int memberCount = GetMembers(star, out var members);
                // A virtual anchor adds no type of its own and takes its features only from its
                // members, while other stars combine their own with their members'.
                var features = virtualAnchor ?
                    StarmapStarFeatureFlags.None : Classify(star);
                if (members != null)
                    for (int m = 0; m < memberCount; m++)
                        features |= Classify(members[m]);
                // Moons per planet, indexed by the parent's index; the uint cast rejects negative
                // and too-large indices in one comparison, e.g. index -1 becomes 4294967295 and is
                // skipped.
                var childCounts = new int[star.planets.Length];
                foreach (var child in star.planets)
                {
                    var parent = child?.orbitAroundPlanet;
                    if (parent != null && (uint)parent.index < (uint)childCounts.Length)
                        childCounts[parent.index]++;
                }
                bool mayNeedSurvey = false;
                foreach (var planet in star.planets)
                {
                    if (planet == null) continue;
                    bool factory = planet.factory != null;
                    bool observed = IsPlanetObserved(ObservationLevel, Sandbox,
                        planet == capturedLocalPlanet, factory, star == capturedLocalStar, distance);
                    // A planet with a factory counts as surveyed even if its scanned flag is
                    // false.
                    bool scanned = planet.scanned || factory;
                    // The star becomes a survey candidate if any of its planets is visible but
                    // unsurveyed.
                    mayNeedSurvey |= observed && !scanned;
                    bool gas = planet.type == EPlanetType.Gas;
                    // The vein mask is filled only for visible, surveyed, non-gas planets, and the
                    // gas mask for any visible gas giant; others get 0.
                    entries.Add(new StarmapFinderEntry {
                        StarId = star.id,
                        StarIndex = star.index,
                        StarName = starName,
                        StarTypeName = starType,
                        StarSpectrum = spectrum,
                        StarLuminosity = star.luminosity,
                        StarDysonLumino = star.dysonLumino,
                        StarDistanceLy = starDistanceLy,
                        StarMemberCount = memberCount,
                        StarFeatures = features,
                        IsVirtualAnchor = virtualAnchor,
                        PlanetId = planet.id,
                        PlanetName = planet.displayName,
                        IsGas = gas,
                        IsIceGiant = gas && IsIceGiant(planet.gasItems),
                        IsMoon = planet.orbitAround > 0,
                        IsBirth = planet.id == galaxy.birthPlanetId,
                        ParentPlanetId = planet.orbitAroundPlanet?.id ?? 0,
                        ParentPlanetName = planet.orbitAroundPlanet?.displayName,
                        OrbitIndex = planet.orbitIndex,
                        DirectMoonCount = childCounts[planet.index],
                        RealRadius = planet.realRadius,
                        ThemeId = planet.theme, ThemeName = planet.typeString,
                        WaterItemId = planet.waterItemId, Singularities = (StarmapSingularityFlags)planet.singularity,
                        WindStrength = planet.windStrength,
                        SolarLuminosity = planet.luminosity,
                        Observed = observed, Scanned = scanned,
                        VeinTypeMask = observed && scanned && !gas ? VeinMask(planet) : 0,
                        GasItemMask = observed && gas ? GasMask(planet.gasItems) : 0
                    });
                }
                if (mayNeedSurvey) scanCandidates.Add(star);
            }
            return entries;
        }

        internal bool ContextChanged()
        {
            // Any change in the recorded references or settings makes the snapshot stale.
            if (GameMain.galaxy != capturedGalaxy ||
                GameMain.localPlanet != capturedLocalPlanet ||
                GameMain.localStar != capturedLocalStar ||
                GameMain.sandboxToolsEnabled != Sandbox ||
                (GameMain.history?.universeObserveLevel ?? 0) != ObservationLevel ||
                (GameMain.data?.factoryCount ?? 0) != capturedFactoryCount)
                return true;
            var player = GameMain.mainPlayer?.uPosition;
            if (!player.HasValue || capturedGalaxy?.stars == null) return false;
            // Without a local star, the origin is the player's position at capture, or the birth
            // star, so moving 120000 or more from it makes the recorded distances stale.
            if (capturedLocalStar == null &&
                (player.Value - capturedOrigin).magnitude >= 120000)
                return true;
            // Only at level 3 outside sandbox does visibility depend on distance, so only then can
            // crossing the six-light-year ring change results.
            if (Sandbox || ObservationLevel != 3) return false;
            foreach (var star in capturedGalaxy.stars)
                if (star?.planets != null &&
                    ((star.uPosition - player.Value).magnitude < 1.44e7) != withinSixLy[star.index])
                    return true;
            return false;
        }

        internal void RequestScanObserved()
        {
            // Stars from a galaxy other than the current one are skipped, since the list stays as
            // it is until the next Capture.
            foreach (var star in scanCandidates)
                if (star.galaxy == GameMain.galaxy)
                    PlanetModelingManager.RequestScanStar(star);
        }

        /// <summary>
        /// Returns the member count and an array to read members from; for a moving host the array
        /// is the whole star list, so callers must stop at the returned count, not its length. A
        /// star with neither kind of members gives 1 and null.
        /// </summary>
        internal static int GetMembers(StarData star, out StarData[] members)
        {
            if (CentralMultiStarRuntime.TryGet(star, out var central))
            {
                members = central.VisualMembers;
                return members.Length;
            }
            if (MasterGalaxyAdapter.IsMovingHost(star) &&
                MasterGalaxyAdapter.TryGetMemberCount(star.galaxy, out int memberCount))
            {
                members = star.galaxy.stars;
                return memberCount;
            }
            members = null;
            return 1;
        }

        private static StarmapStarFeatureFlags Classify(StarData star) =>
            StarmapFinderEngine.ClassifyStar(star.type.ToString(), star.spectr.ToString());

        /// <summary>
        /// True only for exactly two gas items, 1011 and 1120, in either order.
        /// </summary>
        private static bool IsIceGiant(int[] items) => items != null && items.Length == 2 &&
            ((items[0] == 1011 && items[1] == 1120) ||
             (items[0] == 1120 && items[1] == 1011));

        private static uint GasMask(int[] items)
        {
            uint mask = 0;
            // A null list gives 0.
            if (items != null) foreach (int item in items)
                mask |= StarmapFinderEngine.GasItemBit(item);
            return mask;
        }

        private uint VeinMask(PlanetData planet)
        {
            // Fills the reused amount buffer with the planet's vein totals; ref lets the call
            // replace the array.
            planet.SummarizeVeinAmountsByFilter(ref veinAmounts, veinHashes, 0);
            uint mask = 0;
            // Only slots 1 to 14 are read, each setting bit 1 << slot, so bit 0 is never set;
            // amounts in slots 1 and 6 give 2 | 64 = 66.
            for (int product = 1; product <= 14; product++)
                if (veinAmounts[product] > 0) mask |= (uint)(1 << product);
            return mask;
        }
    }
}
