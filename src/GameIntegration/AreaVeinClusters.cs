/*
 * After the game places native ore veins on a planet, adds more solid vein clusters so that a
 * scaled planet's cluster count grows with its surface area. AfterNative snapshots the native pool
 * and may replay generation at scale 1 for a reference count. It then compacts the pool, reserves
 * companion rare-vein centers and applies the deposits that Build plans. Build turns existing
 * clusters into templates, records every occupied center and repeatedly asks TryPlace for
 * well-spaced spots, filling group indices above the reserved centers. Placement draws from a
 * random stream seeded by planet seed and id, so identical inputs give identical clusters.
 */
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;
using HarmonyLib;
using TitanWorlds.Plugin;
using TitanWorlds.Models;

namespace TitanWorlds.GameIntegration
{
    internal static class AreaVeinClusters
    {
        /// <summary>
        /// Upper bound on group indices: reserved centers plus added clusters never exceed it, and
        /// SolidGroupIndices ignores any group above it.
        /// </summary>
        internal const int CenterCapacity = 512;
        /// <summary>
        /// Minimum distance in meters between a new cluster's center and any occupied site, applied
        /// even when both extents are small.
        /// </summary>
        private const float NativeSolidCenterSpacing = 29.399998f;
        /// <summary>
        /// Extent given to the birth point on a scaled birth planet, keeping new clusters away from
        /// it.
        /// </summary>
        private const float BirthClearanceMeters = 24f;
        /// <summary>
        /// TryPlace stops after this many random directions or once CandidateChoices legal ones are
        /// found, whichever comes first.
        /// </summary>
        private const int PlacementAttempts = 96;
        private const int CandidateChoices = 6;

        internal static void AfterNative(PlanetData planet, Vector3[] centers, EVeinType[] types, int count)
        {
            // Planets outside area scaling get only companion rare veins.
            if (!ScaledVeinClusters.UsesAreaVeins(planet))
            {
                CompanionRareVeinEnricher.Append(planet, centers, count);
                return;
            }
            Stopwatch watch = Stopwatch.StartNew();
            PlanetRawData data = planet.data;
            // The native pool is copied here, so Build reads it as it was before CompactNativePool
            // runs.
            int nativeCursor = data.veinCursor;
            VeinData[] native = new VeinData[nativeCursor];
            Array.Copy(data.veinPool, native, nativeCursor);
            // Mag groups are counted and copied only when the planet has no scaled terrain relief
            // surface.
            bool expandMag = !ScaledTerrainReliefPatches.TryGet(planet, out AstrophysicalSurface surface);
            // A scale-1 replay is used only for algorithm 7 planets with Bamboo among the first
            // count types; otherwise Build takes the native counts as its reference.
            ReferenceCounts? reference = planet.algoId == 7 && Array.IndexOf(types, EVeinType.Bamboo, 0, count) >= 0
                ? ReplaySolidReference(planet, expandMag) : null;
            ScaledVeinClusters.CompactNativePool(planet);
            // Append returns how many leading center slots are reserved; added clusters take the
            // group indices that follow them.
            int reservedCenters = CompanionRareVeinEnricher.Append(planet, centers, count);
            // Algorithm 7 planets query the live height data; the others query the base vein
            // height, which TryPlace then multiplies by scale.
            Func<Vector3, float> queryHeight = planet.algoId == 7 ? data.QueryHeight
                : direction => GeometryCompatibilityPatches.QueryBaseVeinHeight(data, direction);
            Plan plan = Build(planet, native, data.veinPool, centers, reservedCenters, queryHeight, reference, expandMag);
            // Vegetation at each new deposit's position is erased right after that deposit is
            // added.
            foreach (VeinData deposit in plan.Deposits)
            {
                data.AddVeinData(deposit);
                data.EraseVegetableAtPoint(deposit.pos);
            }
            // actualSolid is native groups plus added clusters, and the count argument is reported
            // as nativeCenterSlots.
            TitanWorldsPlugin.SafeLogInfo(string.Format(CultureInfo.InvariantCulture,
                "TW_AREA_VEINS planet={0} seed={1} theme={2} scale={3} nativeSolid={4} referenceSolid={5} targetSolid={6} actualSolid={7} nativeCenterSlots={8} reservedCenters={9} cap={10} addedNodes={11} limit={12} appendMs={13:F2}",
                planet.id, planet.seed, planet.theme, planet.scale, plan.NativeSolid, plan.ReferenceSolid,
                plan.TargetSolid, plan.NativeSolid + plan.AddedClusters, count, reservedCenters, CenterCapacity,
                plan.Deposits.Count, plan.Limit, watch.Elapsed.TotalMilliseconds));
        }

        private static ReferenceCounts ReplaySolidReference(PlanetData planet, bool expandMag)
        {
            // The copy is set to scale 1 and gets fresh raw data that reuses the planet's height,
            // vertex and index-map arrays, so the vein algorithm runs as for an unscaled planet on
            // the same terrain without writing into the live vein pool. The copy is released even
            // if generation throws.
            PlanetData copy = PlanetData.GetUnloadedCopy(planet);
            try
            {
                copy.scale = 1f;
                PlanetRawData raw = planet.data;
                copy.data = new PlanetRawData(raw.precision) { heightData = raw.heightData, vertices = raw.vertices, indexMap = raw.indexMap };
                copy.aux = new PlanetAuxData(copy);
                PlanetModelingManager.Algorithm(copy).GenerateVeins();
                PlanetRawData scaled = copy.data;
                return CountGroups(scaled.veinPool, SolidGroupIndices(scaled.veinPool, scaled.veinCursor), expandMag);
            }
            finally { PlanetData.ReleaseCopy(copy); }
        }

        /// <summary>
        /// Only plans and never writes to the planet: it returns a Plan whose Deposits the caller
        /// applies, and whose Limit records why fewer clusters than needed were added.
        /// </summary>
        internal static Plan Build(PlanetData planet, VeinData[] native, VeinData[] compacted, Vector3[] centers,
            int reservedCenters, Func<Vector3, float> queryNativeHeight, ReferenceCounts? reference = null, bool expandMag = true)
        {
            float radius = planet.realRadius;
            List<int>[] groups = SolidGroupIndices(native, native.Length);
            ReferenceCounts nativeCounts = CountGroups(native, groups, expandMag);
            ReferenceCounts referenceCounts = reference ?? nativeCounts;
            int nativeSolid = nativeCounts.Solid;
            int referenceSolid = referenceCounts.Solid;
            // The target grows with area: a referenceSolid of 10 at scale 1.5 gives 10 × 2.25 =
            // 22.5, rounded away from zero to 23; with 14 native groups the deficit is 9.
            int targetSolid = (int)Math.Round((double)referenceSolid * planet.scale * planet.scale, MidpointRounding.AwayFromZero);
            int deficit = Math.Max(0, targetSolid - nativeSolid);
            // Reserved centers already hold the low group indices, so only the rest of the
            // CenterCapacity slots can be filled.
            int capacity = CenterCapacity - reservedCenters;
            if (deficit == 0 || capacity <= 0)
                return new Plan(nativeSolid, referenceSolid, targetSolid, deficit > 0 ? "center-capacity" : "none");

            List<ClusterTemplate> templates = new List<ClusterTemplate>(nativeSolid);
            List<OccupiedSite> sites = new List<OccupiedSite>(CenterCapacity);
            int occupiedTypes = 0;
            // On a scaled birth planet the birth point is kept clear. The types of groups 3
            // through reservedCenters are recorded, so the first two centers are not copied when
            // their type already appears among them.
            bool remoteBirth = planet.scale > 1f && planet.galaxy?.birthPlanetId == planet.id && planet.birthPoint.sqrMagnitude > 0f;
            if (remoteBirth)
            {
                sites.Add(new OccupiedSite(planet.birthPoint.normalized, BirthClearanceMeters));
                for (int sourceSlot = 3; sourceSlot <= reservedCenters; sourceSlot++)
                {
                    List<int> copied = groups[sourceSlot];
                    if (copied != null)
                        occupiedTypes |= 1 << (byte)native[copied[0]].type;
                }
            }
            // Each reserved center becomes an occupied site whose extent, in meters, is the chord
            // distance from the center to its farthest member, measured in the compacted pool. Its
            // group becomes a template only if its type is allowed, present in the reference and
            // not excluded by the birth rule.
            for (int centerIndex = 0; centerIndex < reservedCenters; centerIndex++)
            {
                Vector3 direction = centers[centerIndex].normalized;
                List<int> slots = groups[centerIndex + 1];
                float extent = 0f;
                if (slots != null)
                {
                    foreach (int slot in slots)
                        extent = Math.Max(extent, (compacted[slot].pos.normalized - direction).magnitude * radius);
                    EVeinType type = native[slots[0]].type;
                    int bit = 1 << (byte)type;
                    if ((expandMag || type != EVeinType.Mag) && ((referenceCounts.Types & bit) != 0)
                        && (centerIndex > 1 || (occupiedTypes & bit) == 0))
                        templates.Add(new ClusterTemplate(slots, native, direction, planet.scale, radius));
                }
                sites.Add(new OccupiedSite(direction, extent));
            }
            // Live oil veins are occupied sites too, with zero extent, so the minimum spacing
            // still keeps new clusters away from them.
            for (int slot = 1; slot < native.Length; slot++)
                if (native[slot].id == slot && native[slot].type == EVeinType.Oil)
                    sites.Add(new OccupiedSite(native[slot].pos.normalized, 0f));
            if (templates.Count == 0)
                return new Plan(nativeSolid, referenceSolid, targetSolid, "no-reference-templates");

            // Seeding from planet seed and id makes the shuffle and placement repeat for the same
            // planet; the mask keeps the seed non-negative.
            DotNet35Random random = new DotNet35Random((planet.seed * 397 ^ planet.id * 7919 ^ 668265261) & int.MaxValue);
            // A Fisher–Yates shuffle, so the round robin below does not always start from the
            // lowest center.
            for (int index = templates.Count - 1; index > 0; index--)
            {
                int other = random.Next(index + 1);
                (templates[index], templates[other]) = (templates[other], templates[index]);
            }
            Plan plan = new Plan(nativeSolid, referenceSolid, targetSolid, "none");
            int wanted = Math.Min(deficit, capacity);
            int unsuccessful = 0, cursor = 0;
            // Templates are tried round robin. unsuccessful counts consecutive failures and resets
            // on each success, so the loop ends once every template has failed in a row.
            while (plan.AddedClusters < wanted && unsuccessful < templates.Count)
            {
                ClusterTemplate template = templates[(cursor++) % templates.Count];
                if (!TryPlace(planet, template, sites, random, queryNativeHeight, out Vector3 center, out Vector3[] positions))
                {
                    unsuccessful++;
                    continue;
                }
                unsuccessful = 0;
                // With 5 reserved centers, the first added cluster gets group 6; because wanted is
                // at most capacity, the last group never exceeds CenterCapacity.
                short group = (short)(reservedCenters + ++plan.AddedClusters);
                for (int member = 0; member < positions.Length; member++)
                {
                    // Each member keeps the native vein's other fields; only id, group and
                    // position are replaced.
                    VeinData vein = native[template.Slots[member]];
                    vein.id = 0;
                    vein.groupIndex = group;
                    vein.pos = positions[member];
                    plan.Deposits.Add(vein);
                }
                // Recording the new center keeps later clusters spaced away from this one.
                sites.Add(new OccupiedSite(center, template.Extent));
            }
            // Limit names what stopped the loop: the capacity cap, placement failures, or both.
            if (plan.AddedClusters < wanted)
                plan.Limit = wanted < deficit ? "center-capacity+legal-terrain-or-spacing" : "legal-terrain-or-spacing";
            else if (wanted < deficit)
                plan.Limit = "center-capacity";
            return plan;
        }

        /// <summary>
        /// Samples up to PlacementAttempts directions, and among up to CandidateChoices legal ones
        /// keeps the one whose nearest occupied site is farthest away. Returns false, with
        /// positions null, when no direction passes the center, spacing and member-height checks.
        /// </summary>
        private static bool TryPlace(PlanetData planet, ClusterTemplate template, List<OccupiedSite> sites,
            DotNet35Random random, Func<Vector3, float> queryNativeHeight, out Vector3 center, out Vector3[] positions)
        {
            center = Vector3.zero;
            positions = null;
            float bestDistance = 0f;
            int accepted = 0;
            float radius = planet.realRadius;
            bool legacy = planet.algoId != 7;
            // Legacy heights are multiplied by planet scale before they become positions;
            // algorithm 7 heights are used as returned.
            float heightScale = legacy ? planet.scale : 1f;
            // This array is reused on every attempt, and the best candidate is copied out into
            // positions.
            Vector3[] candidate = new Vector3[template.Slots.Count];

            for (int attempt = 0; attempt < PlacementAttempts && accepted < CandidateChoices; attempt++)
            {
                // A uniform z in [-1, 1] combined with a uniform longitude gives a direction that
                // is uniform over the sphere.
                double z = random.NextDouble() * 2.0 - 1.0;
                double longitude = random.NextDouble() * Math.PI * 2.0;
                double ring = Math.Sqrt(1.0 - z * z);
                Vector3 nominal = new Vector3((float)(ring * Math.Cos(longitude)), (float)z, (float)(ring * Math.Sin(longitude)));
                float rawHeight = queryNativeHeight(nominal);
                if (!LegalCenter(planet.algoId, template.Type, rawHeight, planet.radius, planet.scale))
                    continue;
                float nearest = float.PositiveInfinity;
                foreach (OccupiedSite site in sites)
                {
                    float distanceSquared = (nominal - site.Direction).sqrMagnitude;
                    // Spacing is compared as chord length on the unit sphere. At radius 400 m with
                    // extents 10 and 12, max(29.4, 24.1) = 29.4 m becomes 0.0735, so any site with
                    // a squared distance below about 0.0054 rejects the direction.
                    float required = Math.Max(NativeSolidCenterSpacing, template.Extent + site.Extent + 2.1f) / radius;
                    if (distanceSquared < required * required)
                    {
                        // Zero marks a rejection; otherwise nearest ends as the squared distance
                        // to the closest site, or infinity when there are no sites.
                        nearest = 0f;
                        break;
                    }
                    nearest = Math.Min(nearest, distanceSquared);
                }
                if (nearest == 0f)
                    continue;
                Tangents(nominal, out Vector3 east, out Vector3 north);
                // A random rotation of the template frame, so copies of the same cluster are not
                // all oriented alike.
                double angle = random.NextDouble() * Math.PI * 2.0;
                float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
                Vector3 tangent = east * cos + north * sin;
                Vector3 bitangent = north * cos - east * sin;
                bool accepted_ = true;
                for (int member = 0; accepted_ && member < candidate.Length; member++)
                {
                    Vector2 offset = template.Offsets[member];
                    // Offsets are coordinates in the tangent plane, and normalizing projects each
                    // member back onto the sphere.
                    Vector3 direction = (nominal + tangent * offset.x + bitangent * offset.y).normalized;
                    float height = queryNativeHeight(direction);
                    // On legacy planets with a water item, a member below planet.radius is
                    // rejected.
                    if (!ValidHeight(height) || (legacy && planet.waterItemId != 0 && height < planet.radius))
                        accepted_ = false;
                    else candidate[member] = direction * (height * heightScale);
                }
                if (!accepted_)
                    continue;
                // Every legal candidate counts toward CandidateChoices, even when it is not kept.
                accepted++;
                // With no occupied sites, nearest is infinity for every candidate, so the first
                // one is kept.
                if (nearest <= bestDistance)
                    continue;
                bestDistance = nearest;
                center = nominal;
                if (positions == null)
                    positions = new Vector3[candidate.Length];
                Array.Copy(candidate, positions, candidate.Length);
            }
            return positions != null;
        }

        /// <summary>
        /// Oil, and heights that are non-positive, infinite or NaN, are never legal. Algorithm 7
        /// accepts any other type, though Bamboo only at least 4 m below rawRadius × scale. Other
        /// algorithms require a height of at least rawRadius and then apply bands at rawRadius +
        /// 0.7 (11 and 13) or rawRadius + 1.2 for Fireice (12). Under algorithm 11 with rawRadius
        /// 200, Iron at 200.5 passes, Silicium at 200.5 fails and Silicium at 201 passes.
        /// </summary>
        internal static bool LegalCenter(int algorithm, EVeinType type, float height, float rawRadius, float scale)
        {
            if (!ValidHeight(height) || type == EVeinType.Oil) return false;
            if (algorithm == 7)
                return type != EVeinType.Bamboo || height <= rawRadius * scale - 4f;
            if (height < rawRadius) return false;
            bool liquid = type == EVeinType.Iron || type == EVeinType.Copper;
            bool solid = type == EVeinType.Silicium || type == EVeinType.Titanium;
            if (algorithm == 11)
            {
                if (liquid && height > rawRadius + 0.7f || solid && height <= rawRadius + 0.7f)
                    return false;
            }
            if (algorithm == 12 && type == EVeinType.Fireice && height < rawRadius + 1.2f)
                return false;
            return algorithm != 13 || (!(liquid || solid) || height <= rawRadius + 0.7f);
        }

        /// <summary>
        /// NaN also fails, because every comparison with NaN is false.
        /// </summary>
        private static bool ValidHeight(float height) { return height > 0f && !float.IsInfinity(height); }

        private static void Tangents(Vector3 direction, out Vector3 tangent, out Vector3 bitangent)
        {
            // Near the poles the x axis is used instead, since crossing with up would give a
            // near-zero vector.
            Vector3 reference = Math.Abs(direction.y) < 0.9f ? Vector3.up : Vector3.right;
            tangent = Vector3.Cross(reference, direction).normalized;
            // For a unit direction, both inputs are orthogonal unit vectors, so the bitangent
            // needs no normalizing.
            bitangent = Vector3.Cross(direction, tangent);
        }

        /// <summary>
        /// Buckets live veins (slot id equals index, type strictly between None and Max, not Oil)
        /// by group index 1..CenterCapacity; index 0 and empty groups stay null.
        /// </summary>
        private static List<int>[] SolidGroupIndices(VeinData[] pool, int cursor)
        {
            List<int>[] groups = new List<int>[CenterCapacity + 1];
            for (int id = 1; id < cursor; id++)
            {
                VeinData vein = pool[id];
                if (vein.id == id && vein.type > EVeinType.None && vein.type < EVeinType.Max && vein.type != EVeinType.Oil
                    && vein.groupIndex > 0 && vein.groupIndex <= CenterCapacity)
                    (groups[vein.groupIndex] ?? (groups[vein.groupIndex] = new List<int>())).Add(id);
            }
            return groups;
        }

        /// <summary>
        /// Counts one for each non-null group and ORs in a bit for its first member's type; Mag
        /// groups are skipped when expandMag is false.
        /// </summary>
        private static ReferenceCounts CountGroups(VeinData[] pool, List<int>[] groups, bool expandMag)
        {
            int solid = 0, types = 0;
            foreach (List<int> slots in groups)
            {
                if (slots == null) continue;
                EVeinType type = pool[slots[0]].type;
                if (!expandMag && type == EVeinType.Mag) continue;
                solid++;
                types |= 1 << (byte)type;
            }
            return new ReferenceCounts(solid, types);
        }

        /// <summary>
        /// Limit and AddedClusters change while Build runs; the other fields are fixed at
        /// construction.
        /// </summary>
        internal sealed class Plan
        {
            internal readonly int NativeSolid, ReferenceSolid, TargetSolid;
            internal string Limit;
            internal int AddedClusters;
            internal readonly List<VeinData> Deposits = new List<VeinData>();
            internal Plan(int nativeSolid, int referenceSolid, int targetSolid, string limit)
            { NativeSolid = nativeSolid; ReferenceSolid = referenceSolid; TargetSolid = targetSolid; Limit = limit; }
        }

        internal readonly struct ReferenceCounts
        {
            internal readonly int Solid, Types;
            internal ReferenceCounts(int solid, int types) { Solid = solid; Types = types; }
        }

        private sealed class ClusterTemplate
        {
            internal readonly List<int> Slots;
            internal readonly EVeinType Type;
            internal readonly Vector2[] Offsets;
            internal readonly float Extent;
            /// <summary>
            /// Offsets are the members' coordinates in the center's tangent plane, divided by
            /// alignment (which projects them onto that plane) and by scale. Extent is the largest
            /// offset times radius, in meters: an offset of 0.05 at scale 2 with alignment near 1
            /// becomes 0.025, which is 10 m at radius 400.
            /// </summary>
            internal ClusterTemplate(List<int> slots, VeinData[] native, Vector3 center, float scale, float radius)
            {
                Slots = slots;
                Type = native[slots[0]].type;
                Offsets = new Vector2[slots.Count];
                Tangents(center, out Vector3 tangent, out Vector3 bitangent);
                for (int member = 0; member < slots.Count; member++)
                {
                    Vector3 direction = native[slots[member]].pos.normalized;
                    float alignment = Vector3.Dot(direction, center);
                    Offsets[member] = new Vector2(Vector3.Dot(direction, tangent), Vector3.Dot(direction, bitangent)) / (scale * alignment);
                    Extent = Math.Max(Extent, Offsets[member].magnitude * radius);
                }
            }
        }

        /// <summary>
        /// Direction is a unit vector; Extent is in meters and widens the spacing that TryPlace
        /// requires around this site.
        /// </summary>
        private readonly struct OccupiedSite
        {
            internal readonly Vector3 Direction;
            internal readonly float Extent;
            internal OccupiedSite(Vector3 direction, float extent) { Direction = direction; Extent = extent; }
        }
    }
}
