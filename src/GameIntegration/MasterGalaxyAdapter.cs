/*
 * Turns a designed star group into live motion inside a generated galaxy. CreateGroup first checks
 * that the generated star and planet records match the design and that every host's orbit envelope
 * clears its neighbours, then builds a MovingGroup that Attach registers against the galaxy. On
 * each pose update, a prefix publishes the member stars' current and next-tick positions before
 * the native UpdatePoses runs, and a postfix shifts planets by their host's motion and carries a
 * landed player along. Other patches query the weak table to ask whether a galaxy, star or planet
 * prediction belongs to a moving group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Validation;

namespace TitanWorlds.GameIntegration
{
    internal static class MasterGalaxyAdapter
    {
        /// <summary>
        /// Keyed weakly by galaxy, so an entry never keeps a freed galaxy alive; lookups simply
        /// miss for galaxies that were never attached.
        /// </summary>
        private static readonly ConditionalWeakTable<GalaxyData, MovingGroup> Groups = new();
        private const double PreviewEpochSeconds = 0d;
        /// <summary>
        /// One frame at 60 ticks per second; the positions computed for seconds + TickSeconds
        /// become the astro uPosNext values.
        /// </summary>
        private const double TickSeconds = 1d / 60d;

        /// <summary>
        /// Holds per-member buffers that are reused on every update; designed star i is always
        /// galaxy.stars[i], which CreateGroup checks before it builds a group.
        /// </summary>
        internal sealed class MovingGroup
        {
            private readonly MasterDesign.OrbitEvaluator _orbits;
            private readonly MasterVector _center;
            private readonly MasterVector[] _current;
            private readonly MasterVector[] _next;
            private readonly VectorLF3[] _frameTranslations;

            internal MovingGroup(P2Contract contract, VectorLF3 center)
            {
                // The orbits are prepared once from the input seed, so later queries for the same
                // time give the same layout.
                Contract = contract; _orbits = contract.Master.PrepareOrbits(contract.Input.Seed); _center = new(center.x, center.y, center.z);
                int count = contract.Master.Stars.Length; _current = new MasterVector[count]; _next = new MasterVector[count]; _frameTranslations = new VectorLF3[count];
            }

            internal int MemberCount => _current.Length;
            internal P2Contract Contract { get; }

            internal void PublishStars(GalaxyData galaxy, double seconds)
            {
                _orbits.WritePositions(seconds, _current); _orbits.WritePositions(seconds + TickSeconds, _next);
                for (int i = 0; i < MemberCount; i++)
                {
                    StarData star = galaxy.stars[i];
                    // The translation is taken before uPosition is overwritten, so it is the
                    // star's move since the last publish; FollowHostTranslation applies it to the
                    // player.
                    VectorLF3 next = ToUniverse(_current[i]); _frameTranslations[i] = next - star.uPosition;
                    star.uPosition = next; star.position = next / 2.4e6;
                    // graphNodes can still be null during Initialize, because the star graph is
                    // only built after the first publish.
                    if (galaxy.graphNodes != null) galaxy.graphNodes[i].pos = star.position;
                    // The astro entry is taken by ref so the writes land in the galaxy's array
                    // rather than in a copy of the struct.
                    ref AstroData astro = ref galaxy.astrosData[star.astroId]; astro.uPos = next; astro.uPosNext = ToUniverse(_next[i]);
                }
            }

            /// <summary>
            /// Must run after PublishStars and after galaxy.UpdatePoses for the same time. The
            /// delta is the host's motion over one tick (next-tick astro position minus current
            /// uPosition), and it is added to each planet's next position so the planet keeps pace
            /// with its host.
            /// </summary>
            internal void CompletePlanets(GalaxyData galaxy)
            {
                for (int i = 0; i < MemberCount; i++)
                {
                    StarData star = galaxy.stars[i];
                    VectorLF3 delta = galaxy.astrosData[star.astroId].uPosNext - star.uPosition;
                    // planet.id doubles as the planet's astro index, which ValidateHost checks.
                    foreach (PlanetData planet in star.planets) { planet.uPositionNext += delta; galaxy.astrosData[planet.id].uPosNext = planet.uPositionNext; }
                }
            }

            /// <summary>
            /// Shifts a native prediction by how far the host will have moved. Example: a host now
            /// at x=100 and designed to be at x=160 at the requested time turns a predicted x=130
            /// into 190.
            /// </summary>
            internal VectorLF3 TranslatePrediction(StarData host, double seconds, VectorLF3 nativePosition)
            {
                return nativePosition + (ToUniverse(_orbits.PositionAt(host.id, seconds)) - host.uPosition);
            }
            internal VectorLF3 FrameTranslation(int starIndex) => _frameTranslations[starIndex];
            private VectorLF3 ToUniverse(MasterVector offset) { MasterVector v = offset.FromAuRelativeTo(_center); return new(v.X, v.Y, v.Z); }
        }

        /// <summary>
        /// Uses the loaded contract if there is one, else the contract being built, then forces a
        /// main-sequence M star for designed M members; other ids keep the generator's choice.
        /// </summary>
        internal static void SelectSpectrum(int id, ref EStarType needtype, ref ESpectrType needSpectr)
        {
            if (!UsesMClass(P2Runtime.LoadedContract ?? P2Runtime.BuildingContract, id)) return;
            needtype = EStarType.MainSeqStar; needSpectr = ESpectrType.M;
        }
        /// <summary>
        /// Star ids are one-based, so id maps to Stars[id - 1]. Id 1 is never forced, and so are
        /// ids beyond the design and contracts without a moving hierarchy.
        /// </summary>
        internal static bool UsesMClass(P2Contract contract, int id) { var m = contract?.Master; return id >= 2 && contract?.HasMovingHierarchy == true && id <= m.Stars.Length && m.Stars[id - 1].Spectrum == MasterSpectrum.M; }
        /// <summary>
        /// Size multipliers trigger the envelope checks even without motion. With motion, the first
        /// Stars.Length stars are left to ValidateClearance, and only the remaining fixed hosts are
        /// checked pairwise.
        /// </summary>
        internal static MovingGroup CreateGroup(GalaxyData galaxy, P2Contract contract)
        {
            var m = contract?.Master; bool moving = contract?.HasMovingHierarchy ?? false;
            if (contract?.UsesSizeMultipliers == true) ValidateFixedHostEnvelopes(galaxy, moving ? m.Stars.Length : 0);
            if (!moving) return null;
            int count = m.Stars.Length;
            if (galaxy.starCount < count) throw Invalid("master.stars", "The generated galaxy has too few star records for this group.");
            var occupied = new double[count];
            for (int i = 0; i < count; i++)
            {
                StarData star = galaxy.stars[i];
                // Each member must sit at the slot with its designed id and belong to this galaxy,
                // because the group later indexes galaxy.stars by member position.
                if (star == null || star.id != m.Stars[i].Id || star.index != i || star.galaxy != galaxy) throw Invalid("master.stars", "A designed host does not match its generated star record.");
                if (m.Stars[i].Spectrum == MasterSpectrum.M && (star.type != EStarType.MainSeqStar || star.spectr != ESpectrType.M)) throw Invalid("master.stars", "The native generator did not produce the requested M-class star.");
                ValidateHost(galaxy, star); occupied[i] = OccupiedRadiusAu(star);
            }
            // The first designed star's generated position becomes the centre that ToUniverse
            // measures from.
            VectorLF3 center = galaxy.stars[0].uPosition;
            // The returned envelope radius, in AU, is the reach of the whole group that every
            // non-member star must clear.
            double envelope = m.ValidateClearance(occupied);
            for (int i = count; i < galaxy.starCount; i++)
            {
                // Dividing by 40000 gives the distance in the AU used by the occupied radii.
                StarData star = galaxy.stars[i]; double distance = (star.uPosition - center).magnitude / 40000d;
                RequireHostGap(distance, envelope, OccupiedRadiusAu(star), "the moving group barycenter and host " + star.id);
            }
            return new MovingGroup(contract, center);
        }
        /// <summary>
        /// Order matters: stars are published at the preview epoch, native poses are computed
        /// around them, planets are shifted, and only then is the star graph built from the moved
        /// positions.
        /// </summary>
        internal static void Initialize(GalaxyData galaxy, MovingGroup group)
        {
            group.PublishStars(galaxy, PreviewEpochSeconds);
            galaxy.UpdatePoses(PreviewEpochSeconds);
            group.CompletePlanets(galaxy);
            UniverseGen.CreateGalaxyStarGraph(galaxy);
        }
        /// <summary>
        /// ConditionalWeakTable.Add throws if the galaxy already has a group, so a galaxy must be
        /// detached before it is attached again.
        /// </summary>
        internal static void Attach(GalaxyData galaxy, MovingGroup group) => Groups.Add(galaxy, group);
        internal static void Detach(GalaxyData galaxy) { if (galaxy != null) Groups.Remove(galaxy); }
        internal static void BeforeFree(GalaxyData __instance) => Detach(__instance);
        internal static void Clear() => Groups.Clear();
        internal static bool TryGetMemberCount(GalaxyData galaxy, out int count) { count = 0; if (galaxy == null || !Groups.TryGetValue(galaxy, out var group)) return false; count = group.MemberCount; return true; }
        /// <summary>
        /// A registered galaxy matches only the exact contract instance its group was built from;
        /// an unregistered galaxy matches any contract without a moving hierarchy.
        /// </summary>
        internal static bool MatchesContract(GalaxyData galaxy, P2Contract contract) => galaxy != null && Groups.TryGetValue(galaxy, out var group) ? ReferenceEquals(group.Contract, contract) : !contract.HasMovingHierarchy;
        /// <summary>
        /// The unsigned cast rejects negative indexes in the same comparison, and the reference
        /// check fails for a star that is not the record at that slot.
        /// </summary>
        internal static bool IsMovingHost(StarData star) => star != null && TryGetMemberCount(star.galaxy, out int count) && (uint)star.index < (uint)count && ReferenceEquals(star.galaxy.stars[star.index], star);
        /// <summary>
        /// Harmony passes __state from this prefix to the postfix; it stays null for galaxies
        /// without a group, which makes AfterUpdatePoses do nothing.
        /// </summary>
        internal static void BeforeUpdatePoses(GalaxyData __instance, double time, out MovingGroup __state) { if (Groups.TryGetValue(__instance, out __state)) __state.PublishStars(__instance, time); }
        internal static void AfterUpdatePoses(GalaxyData __instance, MovingGroup __state)
        {
            if (__state == null) return; __state.CompletePlanets(__instance); FollowHostTranslation(__instance, __state);
        }
        internal static void AfterPredictUPose(PlanetData __instance, double time, ref VectorLF3 uPos)
        {
            // Only planets of member stars are adjusted; predictions for planets of fixed stars
            // pass through unchanged.
            StarData star = __instance.star; if (star?.galaxy == null || !Groups.TryGetValue(star.galaxy, out var group) || (uint)star.index >= (uint)group.MemberCount) return;
            uPos = group.TranslatePrediction(star, time, uPos);
        }

        private static void FollowHostTranslation(GalaxyData galaxy, MovingGroup group)
        {
            // Only the galaxy currently in play carries the player.
            GameData data = GameMain.data; if (data?.galaxy != galaxy) return;
            PlanetData local = data.localPlanet; Player player = data.mainPlayer;
            // The player is carried only while their planetId is a planet of a member star and
            // they are not sailing, warping or fast travelling.
            if (local == null || (uint)local.star.index >= (uint)group.MemberCount || player == null || player.planetId != local.id || player.sailing || player.warping || player.fastTravelling) return;
            // Adding the host's per-update translation keeps the player's offset from the star
            // unchanged.
            player.uPosition += group.FrameTranslation(local.star.index);
        }
        /// <summary>
        /// Returns the largest reach of a host in AU: the star's own radius or the outer edge of
        /// any planet's orbit. Moons are measured with their parent's orbit radius, and primaries
        /// with zero.
        /// </summary>
        private static double OccupiedRadiusAu(StarData star)
        {
            double maximum = star.physicsRadius / 40000d;
            foreach (PlanetData planet in star.planets)
            {
                var body = new SizeOrbitBody(planet.id, -1, planet.realRadius, planet.orbitRadius);
                maximum = Math.Max(maximum, SizeOrbitPlanner.OuterEdgeAu(body, planet.orbitAroundPlanet?.orbitRadius ?? 0f));
            }
            return maximum;
        }
        private static void ValidateFixedHostEnvelopes(GalaxyData galaxy, int movingCount)
        {
            var occupied = new double[galaxy.starCount];
            // Entries below movingCount stay zero and are never read.
            for (int i = movingCount; i < galaxy.starCount; i++) occupied[i] = OccupiedRadiusAu(galaxy.stars[i]);
            for (int i = movingCount; i < galaxy.starCount; i++)
            {
                StarData first = galaxy.stars[i];
                for (int j = i + 1; j < galaxy.starCount; j++)
                {
                    StarData second = galaxy.stars[j];
                    double distance = (second.uPosition - first.uPosition).magnitude / 40000d;
                    // A pre-filter with the same threshold as RequireHostGap, so only failing
                    // pairs reach it.
                    if (distance >= occupied[i] + occupied[j] + 0.25) continue;
                    RequireHostGap(distance, occupied[i], occupied[j], $"hosts {first.id} and {second.id}");
                }
            }
        }

        /// <summary>
        /// Example: extents of 1.2 and 0.8 need 2.25 AU, so a distance of 2.0 throws with "2.000
        /// AU, below the required 2.250 AU". Invariant culture keeps the decimal point fixed.
        /// </summary>
        private static void RequireHostGap(double distanceAu, double firstExtent, double secondExtent, string detail)
        {
            double required = firstExtent + secondExtent + 0.25;
            if (distanceAu >= required) return;
            throw Invalid("host orbit clearance", string.Format(CultureInfo.InvariantCulture,
                "The distance between {0} is {1:F3} AU, below the required {2:F3} AU. Reduce the system size or try another seed.",
                detail, distanceAu, required));
        }
        /// <summary>
        /// Checks the record layout the moving code relies on. The host entry must be a star, and
        /// the planet array must be non-empty and match planetCount. Planets must take consecutive
        /// astro ids after the host (h+1, h+2, ...) and have the host as their parent.
        /// </summary>
        private static void ValidateHost(GalaxyData galaxy, StarData star)
        {
            AstroData[] astros = galaxy.astrosData; int hostAstroId = star.astroId;
            if (astros == null || hostAstroId >= astros.Length || astros[hostAstroId].id != hostAstroId || astros[hostAstroId].type != EAstroType.Star || star.planets == null || star.planetCount != star.planets.Length || star.planetCount < 1)
                throw Invalid("master.stars", "A moving star has an invalid astro record or empty planet array.");
            for (int planetIndex = 0; planetIndex < star.planetCount; planetIndex++)
            {
                PlanetData planet = star.planets[planetIndex];
                int expectedAstroId = hostAstroId + planetIndex + 1;
                if (planet == null || planet.id != expectedAstroId || planet.index != planetIndex || expectedAstroId >= astros.Length || astros[expectedAstroId].id != expectedAstroId
                    || astros[expectedAstroId].type != EAstroType.Planet || astros[expectedAstroId].parentId != hostAstroId || planet.star != star || planet.galaxy != galaxy)
                    throw Invalid("master.host", "A planet's host does not match its galaxy record or astro ID.");
                // A primary has no parent and orbitAround 0. A moon's parent must be an earlier
                // primary of the same star, its number must equal the moon's orbitAround, and it
                // must be the object stored at its index; the uint cast also rejects negative
                // indexes.
                PlanetData parent = planet.orbitAroundPlanet;
                if (parent == null ? planet.orbitAround != 0 : (uint)parent.index >= (uint)planetIndex || parent.orbitAround != 0 || parent.number != planet.orbitAround || parent.star != star || !ReferenceEquals(star.planets[parent.index], parent))
                    throw Invalid("master.host", "A moon must refer to an earlier primary planet of the same star.");
            }
        }
        private static TitanWorldsGenerationException Invalid(string path, string reason) => new("Master design", path, reason);
    }
}
