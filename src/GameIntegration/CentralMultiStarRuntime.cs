/*
 * Keeps the central multi-star systems of each galaxy and builds them during generation. Prepare
 * makes the companion StarData members and their contract for a host: either the single central
 * system at index 0, or, in galactic mode, any host whose draw has more than one star. Finish then
 * sets the planet limits, stores or checks the frozen contract, and registers the system by host
 * id in a table weakly keyed by galaxy. PublishSimulationHosts copies that registry into an
 * id-indexed snapshot that simulation lookups read without locking. ValidateGalaxy checks the
 * registered systems against the world contract and keeps the system envelopes apart.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using GenerationData = global::GalaxyData;
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Validation;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// One registered system: the real host star, a copy of the host plus detached companions as
    /// visual members, the settled contract, its kinematics and, in galactic mode, the draw it came
    /// from.
    /// </summary>
    internal sealed class CentralMultiStarSystem
    {
        internal StarData Host { get; }
        internal StarData[] VisualMembers { get; }
        internal CentralMultiStarContract Contract { get; }
        internal CentralStarKinematics Kinematics { get; }
        internal GalacticSystemContract Draw { get; }
        /// <summary>
        /// With members shown, this is the first member copy's own luminosity; otherwise it is the
        /// contract's total over all members.
        /// </summary>
        internal float VisualLuminosity(bool showMembers) => showMembers ? VisualMembers[0].luminosity : Contract.TotalLuminosity;

        internal CentralMultiStarSystem(StarData host, StarData[] visualMembers, CentralMultiStarContract contract,
            GalacticSystemContract draw = null)
        {
            Host = host;
            VisualMembers = visualMembers;
            Contract = contract;
            Draw = draw;
            // Created last, so the instance it receives already has all other properties set.
            Kinematics = new CentralStarKinematics(this);
        }
    }

    internal static class CentralMultiStarRuntime
    {
        /// <summary>
        /// Immutable snapshot for one galaxy: Hosts[id - 1] holds the system whose host has that
        /// id, and is null for every other star.
        /// </summary>
        private sealed class SimulationHosts
        {
            internal readonly GalaxyData Galaxy;
            internal readonly CentralMultiStarSystem[] Hosts;
            internal readonly bool UseMemberPhotovoltaics;

            internal SimulationHosts(GalaxyData galaxy,
                Dictionary<int, CentralMultiStarSystem> systems, bool useMemberPhotovoltaics)
            {
                Galaxy = galaxy;
                UseMemberPhotovoltaics = useMemberPhotovoltaics;
                Hosts = new CentralMultiStarSystem[galaxy.starCount];
                foreach (KeyValuePair<int, CentralMultiStarSystem> pair in systems)
                    Hosts[pair.Key - 1] = pair.Value;
            }
        }

        /// <summary>
        /// Weak keys let a galaxy be collected without an Unregister, and its systems go with it.
        /// The inner map is keyed by host id.
        /// </summary>
        private static readonly ConditionalWeakTable<GalaxyData,
            Dictionary<int, CentralMultiStarSystem>> Systems = new ConditionalWeakTable<GalaxyData, Dictionary<int, CentralMultiStarSystem>>();
        /// <summary>
        /// Base of the seed stream for companion candidates; the attempt number is added to it, so
        /// each retry mixes a different stream.
        /// </summary>
        private const int CompanionSeedStream = unchecked((int)0xBB67AE85U);
        private const int MaximumSeedAttempts = 128;
        /// <summary>
        /// Replaced as a whole with volatile or compare-exchange writes. Readers take a single read
        /// into a local and use only that.
        /// </summary>
        private static SimulationHosts _simulationHosts;

        internal static GalaxyData GenerationGalaxy;

        internal const string LegacyPeaceRequired = "This older central multi-star contract requires Peace mode. Turn off Dark Fog to continue.";

        /// <summary>
        /// Publishes null when there is no galaxy or it has no systems. Member photovoltaics follow
        /// UsesAstrophysicalRules and default to false when no world is given.
        /// </summary>
        internal static void PublishSimulationHosts(GalaxyData galaxy, P2Contract world)
        {
            SimulationHosts hosts = null;
            if (galaxy != null && Systems.TryGetValue(galaxy, out Dictionary<int, CentralMultiStarSystem> systems)
                && systems.Count != 0)
            {
                hosts = new SimulationHosts(galaxy, systems, world?.UsesAstrophysicalRules ?? false);
            }
            Volatile.Write(ref _simulationHosts, hosts);
        }

        internal static CentralMultiStarSystem PhotovoltaicSystem(StarData star)
        {
            SimulationHosts hosts = Volatile.Read(ref _simulationHosts);
            // Null unless member photovoltaics are on and the star belongs to the published
            // galaxy.
            if (hosts?.UseMemberPhotovoltaics != true || star == null || !ReferenceEquals(star.galaxy, hosts.Galaxy)) return null;
            int index = star.id - 1;
            // The unsigned comparison also rejects negative indexes. For example, a detached
            // companion with id 0 gives index -1, which becomes 4294967295 and returns null.
            if ((uint)index >= (uint)hosts.Hosts.Length) return null;
            CentralMultiStarSystem system = hosts.Hosts[index];
            // Requires the very host object, so another StarData with the same id never matches.
            return system != null && ReferenceEquals(system.Host, star) ? system : null;
        }

        internal static CentralMultiStarSystem[] SimulationSystems(GalaxyData galaxy)
        {
            SimulationHosts hosts = Volatile.Read(ref _simulationHosts);
            // Returns the snapshot's own array, or null for any other galaxy.
            return hosts != null && ReferenceEquals(galaxy, hosts.Galaxy) ? hosts.Hosts : null;
        }

        internal static bool TryGet(GalaxyData galaxy, int hostId, out CentralMultiStarSystem system)
        {
            system = null;
            return galaxy != null && Systems.TryGetValue(galaxy, out var systems) && systems.TryGetValue(hostId, out system);
        }

        internal static bool TryGet(StarData star, out CentralMultiStarSystem system)
        {
            // Besides the id lookup, the registered host must be this exact object, so member
            // copies and companions never resolve as hosts.
            if (star != null && TryGet(star.galaxy, star.id, out system) && ReferenceEquals(system.Host, star)) return true;
            system = null;
            return false;
        }

        internal static IEnumerable<CentralMultiStarSystem> Enumerate(GalaxyData galaxy)
        {
            // Yields an empty sequence for a null or unregistered galaxy.
            return galaxy != null && Systems.TryGetValue(galaxy, out var systems) ? (IEnumerable<CentralMultiStarSystem>)systems.Values : Array.Empty<CentralMultiStarSystem>();
        }

        internal static bool TryGetMembers(StarData star, out CentralStarKinematics members)
        {
            members = null;
            if (!TryGet(star, out CentralMultiStarSystem system)) return false;
            members = system.Kinematics;
            // Advances the kinematics to the current game tick before handing them out.
            members.Update(GameMain.gameTick);
            return true;
        }

        internal static void Detach(GalaxyData __instance)
        {
            if (__instance == null) return;
            SimulationHosts hosts = Volatile.Read(ref _simulationHosts);
            // CompareExchange clears the snapshot only if it is still the one just read, so a
            // snapshot published for another galaxy in between survives.
            if (hosts != null && ReferenceEquals(hosts.Galaxy, __instance)) Interlocked.CompareExchange(ref _simulationHosts, null, hosts);
            Systems.Remove(__instance);
        }
        internal static void Unregister(GalaxyData galaxy) => Detach(galaxy);
        /// <summary>
        /// Drops the generation galaxy, the snapshot and every registered galaxy.
        /// </summary>
        internal static void Clear() { GenerationGalaxy = null; Volatile.Write(ref _simulationHosts, null); Systems.Clear(); }

        /// <summary>
        /// Checks that the registry holds exactly the contract's central systems, each registered
        /// with the same contract object. Example: three galactic systems, two of them with Central
        /// set, need both of those found by host id and a registry count of two. With neither mode
        /// active, the registry must be empty. A null galaxy never matches.
        /// </summary>
        internal static bool MatchesContract(GalaxyData galaxy, P2Contract world)
        {
            if (galaxy == null) return false;
            Systems.TryGetValue(galaxy, out var runtimeSystems);
            int central = 0;
            if (world.HasGalacticMultiplicity)
            {
                foreach (GalacticSystemContract system in world.Galactic.Systems)
                {
                    if (system.Central == null) continue;
                    central++;
                    if (!TryGet(galaxy, system.HostId, out CentralMultiStarSystem actual) ||
                        !ReferenceEquals(actual.Contract, system.Central)) return false;
                }
            }
            else if (world.HasCentralMultiStar)
            {
                central = 1;
                // Single-central mode always registers under host id 1.
                if (!TryGet(galaxy, 1, out CentralMultiStarSystem actual) || !ReferenceEquals(actual.Contract, world.Central)) return false;
            }
            return (runtimeSystems?.Count ?? 0) == central;
        }

        /// <summary>
        /// Applies to galactic mode only; galaxy stars, galactic systems and world stars are
        /// matched by index. Each host gets an envelope radius in AU. It is the larger of the
        /// stellar edge and the outermost extent of any body. The stellar edge is the contract's
        /// for central systems, and otherwise the physics radius at 40000 units per AU. A moon's
        /// extent adds its parent's orbit radius.
        /// </summary>
        internal static void ValidateGalaxy(GalaxyData galaxy, P2Contract world)
        {
            if (!world.HasGalacticMultiplicity) return;
            P2Contract.Require(galaxy.starCount == world.Input.RequestedStarCount &&
                MatchesContract(galaxy, world), "galactic.systems",
                "The generated logical count or registered groups differ from the world contract.");
            const double margin = 0.025;
            double[] radii = new double[galaxy.starCount];
            for (int index = 0; index < radii.Length; index++)
            {
                StarData star = galaxy.stars[index];
                GalacticSystemContract system = world.Galactic.Systems[index];
                double radius = system.Central?.StellarEdgeAu ?? star.physicsRadius / 40000d;
                var bodies = world.Stars[index].Bodies;
                foreach (BodyContract body in bodies)
                {
                    double parent = body.IsMoon ? bodies[body.ParentIndex].OrbitRadiusAu : 0;
                    radius = Math.Max(radius, parent + body.OrbitRadiusAu +
                        body.ActualRadius / 40000d);
                }
                radii[index] = radius;
                // Only multi-star systems must fit, margin included, inside 45 AU.
                if (system.Count > 1)
                {
                    double requiredEnvelope = radius + margin;
                    double maximumEnvelope = 45d;
                    P2Contract.Require(requiredEnvelope < maximumEnvelope,
                        system.Path, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "The stellar and planetary envelope needs {0:F3} AU; native local flight supports {1:F3} AU. Reduce the orbital separation or planet sizes.",
                        requiredEnvelope, maximumEnvelope));
                }
            }
            // Pairs of two single stars are skipped. For any pair with a multi-star side, the
            // distance must be strictly greater than both envelopes plus the margin. Example:
            // envelopes of 10 and 5 AU need more than 15.025 AU, so at 15 AU the message asks for
            // 0.025 AU less.
            for (int first = 0; first < radii.Length; first++)
                for (int second = first + 1; second < radii.Length; second++)
                    if (world.Galactic.Systems[first].Count != 1 || world.Galactic.Systems[second].Count != 1)
                    {
                        double distance = (galaxy.stars[first].uPosition - galaxy.stars[second].uPosition).magnitude /
                            40000d;
                        double needed = radii[first] + radii[second] + margin;
                        P2Contract.Require(distance > needed, world.Galactic.Systems[first].Path,
                            string.Format(System.Globalization.CultureInfo.InvariantCulture,
                            "Host {0} and host {1} need {2:F3} AU including their planets; only {3:F3} AU is available. Reduce the system envelope by at least {4:F3} AU.",
                            first + 1, second + 1, needed, distance, needed - distance));
                    }
        }

        /// <summary>
        /// Null means the start is allowed, in peace mode or with a combat layout; otherwise the
        /// legacy message is returned.
        /// </summary>
        internal static string StartBlockReason(bool isPeaceMode, bool combatLayout = false)
        {
            return isPeaceMode || combatLayout ? null : LegacyPeaceRequired;
        }

        internal static void RequireAvailable(bool isPeaceMode, bool combatLayout = false)
        {
            string reason = StartBlockReason(isPeaceMode, combatLayout);
            if (reason != null) throw new TitanWorldsGenerationException("Central multi-star", "master.central", reason);
        }

        /// <summary>
        /// Returns null when no central system is needed. Outside galactic mode only the star at
        /// index 0 gets one; its mass is replaced by the contract total and its geometry is set
        /// from the contract.
        /// </summary>
        internal static CentralMultiStarSystem Prepare(GalaxyData galaxy, StarData host, GameDesc desc, P2Contract world, bool restoring = false)
        {
            if (world.HasGalacticMultiplicity) return PrepareGalactic(galaxy, host, desc, world, restoring);
            if (!world.HasCentralMultiStar || host.index != 0) return null;
            MasterDesign master = world.Master;
            StarData[] members = new StarData[master.Stars.Length];
            // Slot 0 is a detached copy of the host, not the host itself.
            members[0] = CopyVisualPrimary(host);
            for (int index = 1; index < members.Length; index++)
                members[index] = GenerateMember(galaxy, host, desc, master.Stars[index], world.Input.Seed);

            CentralMultiStarContract contract = new CentralMultiStarContract(master, world.Input.Seed,
                Array.ConvertAll(members, star => new CentralStarMember(star)));
            host.mass = contract.TotalMass;
            ApplyHostGeometry(host, contract);
            return new CentralMultiStarSystem(host, members, contract);
        }

        /// <summary>
        /// Galactic path. On restore, the draw takes the frozen pairing attempt and must reproduce
        /// the frozen draw. A draw of one star is recorded (only when new) and yields no system.
        /// Otherwise each attempt builds the design, copies the primary, makes companions from
        /// per-member seeds and settles the contract. Only generation exceptions are caught and
        /// retried; any other exception propagates.
        /// </summary>
        private static CentralMultiStarSystem PrepareGalactic(GalaxyData galaxy, StarData host, GameDesc desc, P2Contract world, bool restoring)
        {
            // A new generation creates the galactic contract when none exists; restoring uses the
            // one already present.
            if (!restoring && world.Galactic == null)
                world.Galactic = new GalacticCentralContract(world.Master.Stars.Length, galaxy.starCount,
                    world.UsesAstrophysicalRules);
            GalacticSystemContract draw = GalacticSystemContract.Sample(host, world);
            if (restoring)
            {
                GalacticSystemContract frozen = world.Galactic.ForHost(host.id);
                draw.PairingAttempt = frozen.PairingAttempt;
                P2Contract.Require(draw.HasSameDraw(frozen), draw.Path, "The regenerated primary or initial draw differs from the frozen system.");
            }
            if (draw.Count == 1)
            {
                if (!restoring) world.Galactic.Add(draw);
                return null;
            }

            int firstAttempt = draw.PairingAttempt;
            // With refitting allowed and not restoring, attempts run from the drawn one up to 23;
            // otherwise only the drawn attempt is tried. Example: a first attempt of 3 with
            // refitting allowed tries 3 through 23.
            int lastAttempt = draw.MayRefitPairing && !restoring ? 24 : firstAttempt + 1;
            TitanWorldsGenerationException lastFailure = null;
            for (int attempt = firstAttempt; attempt < lastAttempt; attempt++)
            {
                draw.PairingAttempt = attempt;
                try
                {
                    MasterDesign master = draw.CreateDesign(world);
                    StarData[] members = new StarData[draw.Count];
                    members[0] = CentralStarFactory.CopyPrimary(host);
                    for (int orbitalIndex = 1; orbitalIndex < members.Length; orbitalIndex++)
                        members[orbitalIndex] = CentralStarFactory.GenerateCompanion(galaxy, host, desc,
                            master.Stars[orbitalIndex], draw.StellarSeed(orbitalIndex));
                    CentralMultiStarContract contract = new CentralMultiStarContract(master, draw.PhaseSeed,
                        Array.ConvertAll(members, star => new CentralStarMember(star)), draw.AutoFit(world),
                        draw.Path, !draw.IsBirth);
                    ApplyHostGeometry(host, contract);
                    return new CentralMultiStarSystem(host, members, contract, draw);
                }
                catch (TitanWorldsGenerationException failure) { lastFailure = failure; }
            }
            // Once every attempt has failed, the last failure is rethrown with the host id, name
            // and star count added.
            string selection = draw.IsBirth ? "selected" : "drew";
            throw new TitanWorldsGenerationException(lastFailure.Stage, lastFailure.DataPath,
                "Host " + host.id + " (" + host.displayName + ") " + selection + " " + draw.Count + " stars. " + lastFailure.Reason, lastFailure);
        }

        /// <summary>
        /// Replaces the host's native light balance, habitable radius and orbit scaler with the
        /// contract's values.
        /// </summary>
        private static void ApplyHostGeometry(StarData host, CentralMultiStarContract contract)
        {
            host.lightBalanceRadius = contract.LightBalanceRadius;
            host.habitableRadius = contract.HabitableRadius;
            host.orbitScaler = contract.OrbitScaler;
        }

        /// <summary>
        /// Runs once per host after Prepare returned a system. Dictionary.Add throws if the host id
        /// is already registered for this galaxy.
        /// </summary>
        internal static void Finish(GalaxyData galaxy, CentralMultiStarSystem system, StarContract planets, P2Contract world, bool restoring)
        {
            if (system == null) return;
            system.Contract.SetPlanetLimits(planets);
            if (restoring)
            {
                CentralMultiStarContract frozen = system.Draw == null ? world.Central : world.Galactic.ForHost(system.Host.id).Central;
                // Restore compares the compact JSON of the frozen and rebuilt contracts, so any
                // changed member or settled boundary fails.
                P2Contract.Require(frozen != null && frozen.ToJson().ToJson(false) == system.Contract.ToJson().ToJson(false),
                    system.Draw?.Path ?? "central", "The native members or settled boundaries differ from the frozen central system.");
                // The frozen contract object replaces the rebuilt one, so the reference checks in
                // MatchesContract see the world's own object.
                system = new CentralMultiStarSystem(system.Host, system.VisualMembers, frozen, system.Draw);
            }
            else if (system.Draw == null) world.Central = system.Contract;
            else
            {
                system.Draw.Central = system.Contract;
                world.Galactic.Add(system.Draw);
            }
            // Taken from the contract that gets registered, which is the frozen one on restore.
            system.Host.dysonRadius = system.Contract.DefaultDysonRadius;
            Systems.GetOrCreateValue(galaxy).Add(system.Host.id, system);
        }

        /// <summary>
        /// A detached copy: galaxy, id and index keep their defaults, so it never resolves as a
        /// host in TryGet. The name gets the suffix A.
        /// </summary>
        private static StarData CopyVisualPrimary(StarData star)
        {
            return new StarData
            {
                seed = star.seed,
                type = star.type,
                spectr = star.spectr,
                mass = star.mass,
                radius = star.radius,
                luminosity = star.luminosity,
                temperature = star.temperature,
                color = star.color,
                age = star.age,
                level = star.level,
                classFactor = star.classFactor,
                lifetime = star.lifetime,
                acdiskRadius = star.acdiskRadius,
                lightBalanceRadius = star.lightBalanceRadius,
                habitableRadius = star.habitableRadius,
                orbitScaler = star.orbitScaler,
                dysonRadius = star.dysonRadius,
                name = star.displayName + " A"
            };
        }

        /// <summary>
        /// Tries up to 128 seeds, mixed from the world seed, the member id and the attempt, until
        /// the native generator yields the requested type. That is either a white dwarf, or a
        /// main-sequence star from M to F that matches the requested spectrum unless X was
        /// requested. Throws once all seeds fail.
        /// </summary>
        private static StarData GenerateMember(GalaxyData galaxy, StarData host, GameDesc desc, MasterStar spec, int seed)
        {
            bool whiteDwarf = spec.StellarType == MasterStellarType.WhiteDwarf;
            ESpectrType requested = RequestedSpectrum(spec.Spectrum);
            double seventyPercent100Pc = requested == ESpectrType.G ? .27 : requested == ESpectrType.K ? .10 : .47;
            // Example: with 64 stars, G gives an anchor of 1 + round(63 × 0.27) = 18, K gives 7,
            // and every other request gives 31.
            int nativeAnchor = 1 + (int)Math.Round((galaxy.starCount - 1) * seventyPercent100Pc);
            for (int attempt = 0; attempt < MaximumSeedAttempts; attempt++)
            {
                int stellarSeed = ContractFactory.MixSeed(seed, spec.Id, CompanionSeedStream + attempt);
                // Only an M request is passed to the generator as M; every other request passes X
                // and is filtered below.
                StarData candidate = StarGen.CreateStar(galaxy, host.position, desc, nativeAnchor, stellarSeed,
                    whiteDwarf ? EStarType.WhiteDwarf : EStarType.MainSeqStar,
                    requested == ESpectrType.M ? ESpectrType.M : ESpectrType.X);
                if (whiteDwarf ? candidate.type == EStarType.WhiteDwarf : candidate.type == EStarType.MainSeqStar
                    && candidate.spectr >= ESpectrType.M && candidate.spectr <= ESpectrType.F
                    && (requested == ESpectrType.X || candidate.spectr == requested))
                {
                    // Member id 2 is named with B. The candidate is then detached: id 0 and index
                    // -1 keep it from being found as a galaxy star or host.
                    candidate.name = host.displayName + " " + (char)('A' + spec.Id - 1);
                    candidate.galaxy = null;
                    candidate.index = -1;
                    candidate.id = 0;
                    return candidate;
                }
            }
            throw new TitanWorldsGenerationException("Central multi-star", "master.stars[" + (spec.Id - 1) + "]",
                "The native generator could not find the requested companion spectrum. Choose another seed or spectrum.");
        }

        /// <summary>
        /// Any other value maps to X, which accepts every main-sequence spectrum from M to F.
        /// </summary>
        private static ESpectrType RequestedSpectrum(MasterSpectrum value)
        {
            switch (value)
            {
                case MasterSpectrum.M: return ESpectrType.M;
                case MasterSpectrum.K: return ESpectrType.K;
                case MasterSpectrum.G: return ESpectrType.G;
                case MasterSpectrum.F: return ESpectrType.F;
                default: return ESpectrType.X;
            }
        }
    }
}
