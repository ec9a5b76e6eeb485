/*
 * Overrides the game's choice of nearest star and planet while the player is among a moving group.
 * NearestPostfix runs only when the native choice is already a member star and the player is
 * off-planet, not warping and not guided. It feeds every member and its planets into a
 * MasterNavigationSearch, and Resolve then picks the star and planet to report.
 */
namespace TitanWorlds.GameIntegration
{
    internal static class MasterNavigation
    {
        internal static void NearestPostfix(GameData __instance, ref StarData nearestStar, ref PlanetData nearestPlanet)
        {
            GalaxyData galaxy = __instance.galaxy; Player player = __instance.mainPlayer; if (player == null || !MasterGalaxyAdapter.TryGetMemberCount(galaxy, out int count) || DSPGame.IsMenuDemo) return;
            StarData current = __instance.localStar;
            // This check passes only with a non-null native star, which guarantees that
            // nearestStar.id can be read below.
            if (!MasterNavigationSearch.ShouldSearch(nearestStar != null && nearestStar.index >= 0 && nearestStar.index < count && ReferenceEquals(galaxy.stars[nearestStar.index], nearestStar), __instance.localPlanet != null, player.warping, __instance.guideRunning)) return;
            MasterNavigationSearch search = default;
            VectorLF3 position = player.uPosition;
            for (int starIndex = 0; starIndex < count; starIndex++)
            {
                StarData star = galaxy.stars[starIndex];
                search.ConsiderHost(star.id, (position - star.uPosition).magnitude);
                for (int planetIndex = 0; planetIndex < star.planetCount; planetIndex++)
                {
                    PlanetData planet = star.planets[planetIndex];
                    // Distance is measured to the planet's surface, so a large planet counts as
                    // nearer than its centre distance alone suggests.
                    double gap = (position - planet.uPosition).magnitude - planet.realRadius;
                    search.ConsiderPlanet(star.id, planet.id, gap);
                }
            }
            int localHost = current?.id ?? 0;
            double localHostDistance = current == null ? double.PositiveInfinity : (position - current.uPosition).magnitude;
            // A different member star replaces the local one only when it is more than 10000
            // closer: with the local star at 50000, a star at 35000 takes over but one at 45000
            // does not.
            const double handoffMargin = 10000d;
            MasterNavigationChoice choice = search.Resolve(localHost, nearestStar.id, localHostDistance, handoffMargin);
            nearestStar = galaxy.StarById(choice.StarId);
            // A planet id of 0 means no planet qualified or the chosen star is not the local one.
            nearestPlanet = choice.PlanetId == 0 ? null : galaxy.PlanetById(choice.PlanetId);
        }
    }

    internal readonly struct MasterNavigationChoice
    {
        internal MasterNavigationChoice(int starId, int planetId) { StarId = starId; PlanetId = planetId; }
        internal int StarId { get; }
        internal int PlanetId { get; }
    }

    internal struct MasterNavigationSearch
    {
        /// <summary>
        /// A planet becomes a candidate only when its surface gap is under 900; later planets must
        /// then beat the current best.
        /// </summary>
        private const double PlanetEntryDistance = 900d;
        private int _closestHostId, _planetHostId, _planetId;
        private double _closestHostDistance, _planetGap;
        internal static bool ShouldSearch(bool nativeHostInGroup, bool hasLocalPlanet, bool warping, bool guideRunning) => nativeHostInGroup && !hasLocalPlanet && !warping && !guideRunning;
        internal void ConsiderHost(int starId, double distance) { if (IsPreferred(starId, distance, _closestHostId, _closestHostId == 0 ? double.PositiveInfinity : _closestHostDistance)) { _closestHostId = starId; _closestHostDistance = distance; } }
        internal void ConsiderPlanet(int hostId, int planetId, double surfaceGap) { if (IsPreferred(planetId, surfaceGap, _planetId, _planetId == 0 ? PlanetEntryDistance : _planetGap)) { _planetHostId = hostId; _planetId = planetId; _planetGap = surfaceGap; } }
        internal MasterNavigationChoice Resolve(int localStarId, int nativeHostId, double localStarDistance, double handoffMargin)
        {
            int host = _planetHostId != 0 ? _planetHostId : nativeHostId;
            // With no planet in range and the native host equal to the local star, the closest
            // member takes over once it beats the local distance by the margin.
            if (_planetHostId == 0 && nativeHostId == localStarId && _closestHostId != 0 && _closestHostDistance + handoffMargin < localStarDistance) host = _closestHostId;
            // A planet is reported only when the chosen host is the local star.
            return new(host, host == localStarId ? _planetId : 0);
        }
        /// <summary>
        /// Ties go to the lower id, but only once a candidate exists, so a first value exactly
        /// equal to the starting threshold is rejected.
        /// </summary>
        private static bool IsPreferred(int id, double distance, int previousId, double previousDistance) => distance < previousDistance || (distance == previousDistance && previousId != 0 && id < previousId);
    }
}
