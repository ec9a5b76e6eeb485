/*
 * Adds seeded rare ore clusters to rocky bodies around evolved stars, on top of the deposits the
 * game already generated. PrepareHost runs per star: on a fresh build it stores the evolution
 * flags and rolls per-body ore goals; on restore it only checks that the flags still match. Either
 * way it registers one plan per body, keyed by galaxy and planet id. Append later reads that plan
 * as each planet's raw data is built. It places missing clusters on dry, clear ground and adds
 * their nodes to the vein pool. All randomness comes from mixed seeds, so the same galaxy seed
 * always yields the same goals and positions.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using TitanWorlds.Generation;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    // Vanilla remains the sole resource generator; mature ecology only supplies validated clusters.
    internal static class CompanionRareVeinEnricher
    {
        /// <summary>
        /// Plan data frozen at registration, so that Append can work without the star contract.
        /// </summary>
        private readonly struct RegisteredPlan
        {
            /// <summary>
            /// Radius at registration; Append drops the plan if the planet's real radius no longer
            /// matches.
            /// </summary>
            internal readonly float Radius;
            /// <summary>
            /// Placement seed built from the galaxy seed, planet id, planet seed and star seed. Two
            /// planets with equal planet seeds still get different layouts because the id is mixed
            /// in.
            /// </summary>
            internal readonly int Seed;
            internal readonly float ResourceMultiplier;
            internal readonly EvolutionVeinGoal[] Goals;

            internal RegisteredPlan(PlanetData planet, P2Contract world, EvolutionVeinGoal[] goals)
            {
                Radius = planet.realRadius;
                Seed = ContractFactory.MixSeed(world.Input.Seed, planet.id,
                    ContractFactory.MixSeed(planet.seed, planet.star.seed, PlacementStream));
                ResourceMultiplier = (float)world.Input.ResourceMultiplier;
                Goals = goals;
            }
        }

        private const int AssignmentStream = 1381387825, PlacementStream = 1381387826,
            CandidateStream = 1381387827, PlacementAttempts = 96;
        private const float NativeNodeSpacing = 2.1f, NativeCenterSpacing = 29.399998f;
        private static readonly EVeinType[] DwarfOres =
            { EVeinType.Diamond, EVeinType.Fractal, EVeinType.Grat };
        private static readonly ConditionalWeakTable<GalaxyData,
            ConcurrentDictionary<int, RegisteredPlan>> Plans =
            new ConditionalWeakTable<GalaxyData, ConcurrentDictionary<int, RegisteredPlan>>();

        /// <summary>
        /// When restoring is true, the frozen host.Evolution must equal the flags rebuilt now, and
        /// the goals already in host.Bodies are reused unchanged. Only a fresh build writes flags
        /// and rolls new goals.
        /// </summary>
        internal static void PrepareHost(
            StarData star, StarContract host, P2Contract world,
            StellarEvolution flags, bool restoring)
        {
            string path = "stars[" + star.index + "].evolution";
            if (restoring)
                P2Contract.Require(flags == host.Evolution, path,
                    "The reconstructed stellar members differ from the frozen evolution.");
            else
            {
                host.Evolution = flags;
                FreezeGoals(star, host, world.Input.Seed);
            }

            // Bodies without goals get no plan, so Append returns early for them.
            foreach (var body in host.Bodies)
            {
                if (body.EvolutionVeins == null || body.EvolutionVeins.Length == 0) continue;
                PlanetData planet = star.planets[body.Index];
                // The table is weakly keyed, so a plan set lives only as long as its GalaxyData.
                // TryAdd keeps the first plan when a planet id is registered twice.
                Plans.GetValue(planet.galaxy,
                        _ => new ConcurrentDictionary<int, RegisteredPlan>())
                    .TryAdd(planet.id, new RegisteredPlan(planet, world, body.EvolutionVeins));
            }
        }

        /// <summary>
        /// Each body draws from its own generator, seeded from the host seed and the planet id. The
        /// roll for one body therefore does not depend on the others. Within a body, draws happen
        /// only on the branches taken, so reordering or adding a draw changes every later result.
        /// </summary>
        private static void FreezeGoals(StarData star, StarContract host, int galaxySeed)
        {
            bool remnant = (host.Evolution & StellarEvolution.Remnant) != 0;
            bool dwarf = (host.Evolution & StellarEvolution.WhiteDwarfCompanion) != 0;
            bool giant = (host.Evolution & StellarEvolution.GiantCompanion) != 0;
            if (!remnant && !dwarf && !giant) return;

            int hostSeed = ContractFactory.MixSeed(galaxySeed, star.id, star.seed);
            // Only remnant or white-dwarf hosts pick a reserve body. A giant-only host gets -1,
            // and its remnant and dwarf bits are all zero, so UnavailableReserves ends up empty.
            int reserve = remnant || dwarf ? SelectReserve(star, host.Bodies, hostSeed) : -1;
            if (reserve < 0)
                host.UnavailableReserves = host.Evolution &
                    (StellarEvolution.Remnant | StellarEvolution.WhiteDwarfCompanion);
            foreach (var body in host.Bodies)
            {
                // Gas bodies and the birth body never receive goals; SelectReserve skips the same
                // bodies.
                if (body.Gas || body.Birth) continue;
                PlanetData planet = star.planets[body.Index];
                DotNet35Random random = new DotNet35Random(
                    ContractFactory.MixSeed(hostSeed, planet.id, AssignmentStream));
                SortedDictionary<EVeinType, EvolutionVeinGoal> goals = new SortedDictionary<EVeinType, EvolutionVeinGoal>();
                // The reserve body always gets the remnant magnetic ore and at least one dwarf
                // ore, and those goals are flagged as guaranteed.
                bool guaranteed = body.Index == reserve;
                if (remnant)
                {
                    if (guaranteed || random.NextDouble() < 0.35)
                        Add(goals, EVeinType.Mag, random.Next(2, 6), guaranteed);
                    // The reserve body skips the chance of Grat here, but the dwarf branch can
                    // still give it Grat.
                    if (!guaranteed && random.NextDouble() < 0.4)
                        Add(goals, EVeinType.Grat, random.Next(2, 4));
                }
                if (dwarf && (guaranteed || random.NextDouble() < 0.35))
                {
                    int primary = random.Next(DwarfOres.Length);
                    Add(goals, DwarfOres[primary], random.Next(2, 4), guaranteed);
                    if (random.NextDouble() < 0.4)
                        Add(goals, DwarfOres[(primary + random.Next(1, DwarfOres.Length)) % DwarfOres.Length],
                            random.Next(2, 4), guaranteed);
                }
                // Giant goals ignore the reserve flag and are never guaranteed.
                if (giant && random.NextDouble() < 0.35)
                {
                    EVeinType frozen;
                    switch (random.Next(3))
                    {
                        case 0: frozen = planet.algoId == 7 ? EVeinType.Titanium : EVeinType.Bamboo; break;
                        case 1: frozen = EVeinType.Silicium; break;
                        default: frozen = EVeinType.Titanium; break;
                    }
                    Add(goals, frozen, random.Next(2, 5));
                }
                // A body that wins no roll keeps whatever EvolutionVeins it had before.
                if (goals.Count == 0) continue;
                body.EvolutionVeins = new EvolutionVeinGoal[goals.Count];
                // The SortedDictionary hands back goals in EVeinType order, so the stored array
                // has the same order on every run.
                goals.Values.CopyTo(body.EvolutionVeins, 0);
            }
        }

        /// <summary>
        /// Rank 0 is a dry planet, 1 a planet with liquid, 2 a dry moon and 3 a moon with liquid.
        /// Equal ranks are ordered by a seeded value and then by index, which keeps the choice
        /// stable but not always the lowest index.
        /// </summary>
        private static int SelectReserve(StarData star, BodyContract[] bodies, int hostSeed)
        {
            List<(int Index, int Rank, int Tie)> ranked = new List<(int, int, int)>();
            foreach (var body in bodies)
            {
                if (body.Gas || body.Birth) continue;
                PlanetData planet = star.planets[body.Index];
                int rank = (body.IsMoon ? 2 : 0) + (HasLiquid(planet) ? 1 : 0);
                ranked.Add((body.Index, rank, ContractFactory.MixSeed(hostSeed, planet.id, CandidateStream)));
            }
            ranked.Sort((first, second) =>
            {
                int comparison = first.Rank.CompareTo(second.Rank);
                if (comparison != 0) return comparison;
                comparison = first.Tie.CompareTo(second.Tie);
                return comparison == 0 ? first.Index.CompareTo(second.Index) : comparison;
            });
            foreach (var candidate in ranked)
            {
                PlanetData planet = star.planets[candidate.Index];
                // HasDryGround rebuilds terrain, so it only runs for bodies that have liquid. Dry
                // bodies return at once.
                if (!HasLiquid(planet) || HasDryGround(planet)) return candidate.Index;
                TitanWorldsPlugin.SafeLogInfo("TW_EVOLUTION_RESERVE_SKIP host=" + star.id +
                    " planet=" + planet.id + " reason=no-dry-ground");
            }
            TitanWorldsPlugin.SafeLogWarning("TW_EVOLUTION_RESERVE_MISSING host=" + star.id +
                " reason=no-eligible-dry-body");
            return -1;
        }

        /// <summary>
        /// Builds a throwaway unloaded copy of the planet's terrain. It finds a vertex whose stored
        /// height and sampled vein height are both above the liquid level. The copy is always
        /// released, even when regeneration throws.
        /// </summary>
        private static bool HasDryGround(PlanetData planet)
        {
            PlanetData sample = PlanetData.GetUnloadedCopy(planet);
            try
            {
                sample.RegenerateRawDataTerrainOnlyImmediately();
                PlanetRawData data = sample.data;
                float scale = sample.scale;
                for (int i = 0; i < data.heightData.Length; i++)
                {
                    if (IsDryHeight(sample, data.heightData[i] * 0.01f * scale) &&
                        IsDryHeight(sample, ReadWorldHeight(sample, data.vertices[i]))) return true;
                }
                return false;
            }
            finally { PlanetData.ReleaseCopy(sample); }
        }

        /// <summary>
        /// Returns the new count of cluster centers. It returns nativeCenters unchanged when the
        /// planet is loaded, has no plan, changed radius, or already has a saved vein pool. The
        /// centers array must hold at least 512 entries. Slots in use are those below
        /// nativeCenters; new ones are written after them.
        /// </summary>
        internal static int Append(PlanetData planet, Vector3[] centers, int nativeCenters)
        {
            if (planet?.galaxy == null || planet.factory != null ||
                !Plans.TryGetValue(planet.galaxy, out var localPlans) ||
                !localPlans.TryGetValue(planet.id, out RegisteredPlan plan) ||
                planet.realRadius != plan.Radius || SavedFactoryAlreadyOwnsVeins(planet))
                return nativeCenters;

            PlanetRawData data = planet.data;
            int nativeCursor = data.veinCursor;
            List<Vector3> occupiedNodes = new List<Vector3>(nativeCursor);
            // Slot 0 is skipped. A slot counts as a live vein only when its stored id equals its
            // index.
            for (int i = 1; i < nativeCursor; i++)
                if (data.veinPool[i].id == i) occupiedNodes.Add(data.veinPool[i].pos.normalized);

            Vector3[] sites = new Vector3[7];
            int count = nativeCenters;
            // Guaranteed goals are placed in a first pass, so they take free ground before
            // optional goals compete for it.
            foreach (bool mandatory in new[] { true, false })
            {
                foreach (EvolutionVeinGoal goal in plan.Goals)
                {
                    if (goal.Guaranteed != mandatory) continue;
                    // Clusters the game already made of this type count toward the goal. A goal of
                    // 3 Mag on a planet with 2 native Mag groups adds only 1.
                    int missing = goal.Clusters - CountNativeGroups(data.veinPool, nativeCursor, goal.Type);
                    var random = new DotNet35Random(
                        ContractFactory.MixSeed(plan.Seed, (byte)goal.Type, PlacementStream));
                    while (missing > 0 && count < 512 && TryPlace(planet, goal, centers, count,
                        occupiedNodes, sites, random, out Vector3 center, out int nodes))
                    {
                        // The index is incremented before CreateNode reads it, so the new nodes'
                        // group index is the 1-based number of this center.
                        centers[count++] = center;
                        for (int i = 0; i < nodes; i++)
                        {
                            data.AddVeinData(CreateNode(planet, goal.Type, (short)count,
                                sites[i], plan.ResourceMultiplier, random));
                            data.EraseVegetableAtPoint(sites[i]);
                            occupiedNodes.Add(sites[i].normalized);
                        }
                        missing--;
                    }
                    if (mandatory && missing > 0)
                        TitanWorldsPlugin.SafeLogWarning("TW_EVOLUTION_RESERVE_LIMIT host=" + planet.star.id +
                            " planet=" + planet.id + " type=" + goal.Type + " placed=" + (goal.Clusters - missing) +
                            " wanted=" + goal.Clusters + " centers=" + count);
                }
            }
            return count;
        }

        /// <summary>
        /// Checks the star's own planet array entry, because the instance being generated may be a
        /// separate copy. When that entry has a vein pool, its deposits come from the save.
        /// </summary>
        private static bool SavedFactoryAlreadyOwnsVeins(PlanetData planet)
        {
            PlanetData[] copies = planet.star?.planets;
            return copies != null && (uint)planet.index < (uint)copies.Length &&
                copies[planet.index]?.factory?.veinPool != null;
        }

        /// <summary>
        /// Counts distinct live groups of one type. The 513 flags cover group indices 1 to 512, the
        /// same cap as the center count; group indices outside that range are ignored.
        /// </summary>
        private static int CountNativeGroups(VeinData[] native, int cursor, EVeinType type)
        {
            Span<bool> seen = stackalloc bool[513];
            seen.Clear();
            int groups = 0;
            for (int i = 1; i < cursor; i++)
            {
                VeinData vein = native[i];
                if (vein.id != i || vein.type != type || vein.groupIndex <= 0 ||
                    vein.groupIndex >= seen.Length || seen[vein.groupIndex]) continue;
                seen[vein.groupIndex] = true;
                groups++;
            }
            return groups;
        }

        /// <summary>
        /// First tries random points spread evenly over the unit sphere. A uniform z with a uniform
        /// angle gives equal area. A candidate is accepted only if it keeps the native center
        /// spacing and forms at least 4 nodes. Guaranteed goals then fall back to scanning every
        /// mesh vertex from a random start. That scan uses only the node clearance and accepts any
        /// cluster that has a center node.
        /// </summary>
        private static bool TryPlace(PlanetData planet, EvolutionVeinGoal goal,
            Vector3[] centers, int count, List<Vector3> occupiedNodes,
            Vector3[] sites, DotNet35Random random,
            out Vector3 center, out int nodes)
        {
            float radius = planet.realRadius;
            // Spacings are divided by the real radius to become distances on the unit sphere. With
            // radius 200, the center spacing is 29.4/200 ≈ 0.147 and the node clearance is 4.2/200
            // = 0.021.
            float centerSeparation = NativeCenterSpacing / radius;
            float nodeClearance = NativeNodeSpacing * 2f / radius;
            for (int attempt = 0; attempt < PlacementAttempts; attempt++)
            {
                double z = random.NextDouble() * 2.0 - 1.0, angle = random.NextDouble() * Math.PI * 2.0,
                    span = Math.Sqrt(1.0 - z * z);
                center = new Vector3((float)(span * Math.Cos(angle)), (float)z, (float)(span * Math.Sin(angle)));
                if (!Clear(center, centers, count, centerSeparation) ||
                    !TryCluster(planet, goal.Type, center, nodeClearance,
                        occupiedNodes, sites, out nodes) || nodes < 4) continue;
                return true;
            }
            if (goal.Guaranteed)
            {
                PlanetRawData data = planet.data;
                int start = random.Next(data.vertices.Length);
                for (int step = 0; step < data.vertices.Length; step++)
                {
                    int index = (start + step) % data.vertices.Length;
                    if (!IsDryHeight(planet, data.heightData[index] * 0.01f * planet.scale)) continue;
                    center = data.vertices[index];
                    if (!Clear(center, centers, count, nodeClearance) ||
                        !TryCluster(planet, goal.Type, center, nodeClearance,
                            occupiedNodes, sites, out nodes)) continue;
                    return true;
                }
            }
            center = Vector3.zero;
            nodes = 0;
            return false;
        }

        private static bool Clear(Vector3 candidate, Vector3[] centers, int count, float separation)
        {
            float separation2 = separation * separation;
            for (int i = 0; i < count; i++)
                if ((candidate - centers[i]).sqrMagnitude < separation2) return false;
            return true;
        }

        /// <summary>
        /// Tries a center node, then six neighbours spaced 60 degrees apart on a ring of 2.352
        /// world units. Succeeds when the center node fits, even if no neighbour does. Written
        /// nodes are packed into sites from index 0, so nodes is the number of valid entries.
        /// </summary>
        private static bool TryCluster(PlanetData planet, EVeinType type, Vector3 center,
            float clearance, List<Vector3> occupied, Vector3[] sites, out int nodes)
        {
            nodes = 0;
            if (!TrySurface(planet, type, center, clearance, occupied, out sites[0])) return false;
            nodes = 1;
            // Crossing with up, or with right near the poles, gives a tangent vector that is never
            // parallel to the center.
            Vector3 axis = Vector3.Cross(Math.Abs(center.y) < 0.9f ? Vector3.up : Vector3.right, center)
                           .normalized * (2.352f / planet.realRadius);
            Vector3 orthogonal = Vector3.Cross(center, axis);
            for (int i = 0; i < 6; i++)
            {
                double angle = i * (Math.PI / 3.0);
                Vector3 direction = (center + axis * (float)Math.Cos(angle) +
                    orthogonal * (float)Math.Sin(angle)).normalized;
                if (TrySurface(planet, type, direction, clearance, occupied, out sites[nodes])) nodes++;
            }
            return true;
        }

        /// <summary>
        /// Direction must be a unit vector. The result is that direction scaled to the sampled
        /// surface height. The node must be dry and at least the clearance away from every occupied
        /// node. Silicium and Titanium must also pass the area-vein legality check.
        /// </summary>
        private static bool TrySurface(PlanetData planet, EVeinType type, Vector3 direction,
            float clearance, List<Vector3> occupied, out Vector3 position)
        {
            position = Vector3.zero;
            float height = ReadWorldHeight(planet, direction);
            if (!IsDryHeight(planet, height)) return false;
            if ((type == EVeinType.Silicium || type == EVeinType.Titanium) && !AreaVeinClusters.LegalCenter(
                planet.algoId, type, planet.algoId == 7
                    ? height : height / planet.scale, planet.radius, planet.scale)) return false;
            float separation2 = clearance * clearance;
            foreach (Vector3 existing in occupied)
                if ((direction - existing).sqrMagnitude < separation2) return false;
            position = direction * height;
            return true;
        }

        /// <summary>
        /// waterItemId values 0 and -2 mean no liquid.
        /// </summary>
        private static bool HasLiquid(PlanetData planet) =>
            planet.waterItemId != 0 && planet.waterItemId != -2;

        /// <summary>
        /// A NaN height fails the greater-than-zero test. On liquid worlds, the height must be at
        /// least the real radius and at least the real radius plus the water height.
        /// </summary>
        internal static bool IsDryHeight(PlanetData planet, float height) =>
            height > 0f && !float.IsInfinity(height) &&
            (!HasLiquid(planet) || height >= DryHeight(planet));

        private static float DryHeight(PlanetData planet) =>
            HasLiquid(planet) ? (float)Math.Max(planet.realRadius,
                planet.realRadius + planet.waterHeight) : 0f;

        private static float ReadWorldHeight(PlanetData planet, Vector3 direction) =>
            GeometryCompatibilityPatches.QueryBaseVeinHeight(planet.data, direction) * planet.scale;

        /// <summary>
        /// Each node rolls 85% to 115% of a base amount for its type, scaled by the star's resource
        /// coefficient and the world multiplier. At a multiplier of 0.1 or less, a coefficient
        /// above 1 is first raised to the power 0.8, and then every coefficient is cut to 70%. A
        /// coefficient of 2 becomes about 1.22. From 99.5 upward, the amount is fixed at
        /// 1,000,000,000.
        /// </summary>
        private static VeinData CreateNode(PlanetData planet, EVeinType type, short group,
            Vector3 position, float resourceMultiplier, DotNet35Random random)
        {
            int itemType = (byte)type;
            float resourceCoefficient = planet.star.resourceCoef;
            if (resourceMultiplier <= 0.1001f)
            {
                if (resourceCoefficient > 1f) resourceCoefficient = Mathf.Pow(resourceCoefficient, 0.8f);
                resourceCoefficient *= 0.7f;
            }
            int baseAmount = type == EVeinType.Silicium || type == EVeinType.Titanium ? 125000
                : type == EVeinType.Mag ? 45000 : 60000;
            // For a base of 60000, low is 51000 and high is 69001; the +1 extends the range so
            // 69000 can be drawn.
            int low = baseAmount * 85 / 100, high = baseAmount * 115 / 100 + 1;
            double amount = random.Next(low, high) * (double)resourceCoefficient * resourceMultiplier;
            return new VeinData
            {
                type = type, groupIndex = group, pos = position,
                amount = resourceMultiplier >= 99.5f ? 1000000000 :
                    (int)Math.Clamp(Math.Round(amount), 1, int.MaxValue),
                modelIndex = (short)random.Next(
                    PlanetModelingManager.veinModelIndexs[itemType],
                    PlanetModelingManager.veinModelIndexs[itemType] +
                    PlanetModelingManager.veinModelCounts[itemType]),
                productId = PlanetModelingManager.veinProducts[itemType],
            };
        }

        /// <summary>
        /// Merges a goal into one entry per type, keeping the larger cluster count and the
        /// guaranteed flag from either. For example, Mag 3 optional merged with Mag 5 required
        /// gives Mag 5 required.
        /// </summary>
        private static void Add(SortedDictionary<EVeinType, EvolutionVeinGoal> goals,
            EVeinType type, int count, bool required = false)
        {
            if (goals.TryGetValue(type, out var current))
            {
                count = Math.Max(count, current.Clusters);
                required |= current.Guaranteed;
            }
            goals[type] = new EvolutionVeinGoal(type, count, required);
        }
    }
}
