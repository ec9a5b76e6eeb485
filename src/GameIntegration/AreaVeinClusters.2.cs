/*
 * Runs after native vein generation. For planets using area veins, it appends copies of native
 * solid clusters until the count reaches the reference count times planet.scale squared.
 * AfterNative first snapshots the native pool and may replay an unscaled reference for counting.
 * It then lets the pool be compacted and companion rare veins be appended, asks Build for a plan
 * and writes that plan's deposits. Build turns existing groups into rotatable templates and
 * occupied sites, then feeds planet-seeded shuffled templates round-robin to TryPlace, which keeps
 * the best-spaced sample whose every deposit lands on legal terrain.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using TitanWorlds.Models;
using TitanWorlds.Plugin;
using UnityEngine;

namespace TitanWorlds.GameIntegration
{
    /// <summary>
    /// Adds cluster-shaped copies of native solid vein groups after native generation so that
    /// a scaled planet reaches the solid cluster count of its reference.
    /// New clusters keep clear of occupied sites, and every deposit in a cluster copies its native template.
    /// </summary>
    static class AreaVeinClusters
    {
        /// <summary>
        /// Upper bound on group indices: SolidGroupIndices ignores groups outside 1..512, and Build
        /// allocates new clusters only into slots below this total.
        /// </summary>
        internal const int CenterCapacity = 512;

        /// <summary>
        /// Minimum world-space distance between a new cluster center and any occupied site, however
        /// small the two extents are.
        /// </summary>
        const float NativeSolidCenterSpacing = 29.399998f;
        /// <summary>
        /// TryPlace samples at most 96 directions and stops early after 6 fully legal candidates.
        /// </summary>
        const int PlacementAttempts = 96;
        const int CandidateChoices = 6;

        internal static void AfterNative(PlanetData planet, Vector3[] centers, EVeinType[] types, int count)
        {
            if (!ScaledVeinClusters.UsesAreaVeins(planet))
            {
                CompanionRareVeinEnricher.Append(planet, centers, count);
                return;
            }
            Stopwatch stopwatch = Stopwatch.StartNew();
            PlanetRawData data = planet.data;
            int cursor = data.veinCursor;
            // Build indexes this snapshot and the live pool with the same slots. The snapshot
            // supplies group membership and the vein data copied into deposits, so it is taken
            // before CompactNativePool runs.
            VeinData[] native = new VeinData[cursor];
            Array.Copy(data.veinPool, native, cursor);
            // Mag groups are counted and copied only when the planet has no scaled terrain relief
            // surface.
            bool expandMag = !ScaledTerrainReliefPatches.TryGet(planet, out AstrophysicalSurface surface);
            // An unscaled reference is replayed only for algorithm 7 planets that have Bamboo
            // among the native center types; otherwise Build treats the native counts as the
            // reference.
            ReferenceCounts? reference = planet.algoId == 7 && Array.IndexOf(types, EVeinType.Bamboo, 0, count) >= 0 ?
                ReplaySolidReference(planet, expandMag) : null;
            ScaledVeinClusters.CompactNativePool(planet);
            // The returned count is how many center slots are now taken; Build treats ids 1
            // through that count as existing centers.
            int reservedCenters = CompanionRareVeinEnricher.Append(planet, centers, count);
            Func<Vector3, float> nativeHeight = planet.algoId == 7 ? data.QueryHeight :
                direction => GeometryCompatibilityPatches.QueryBaseVeinHeight(data, direction);
            Plan plan = Build(planet, native, data.veinPool, centers, reservedCenters, nativeHeight, reference, expandMag);
            foreach (VeinData vein in plan.Deposits)
            {
                data.AddVeinData(vein);
                data.EraseVegetableAtPoint(vein.pos);
            }
            TitanWorldsPlugin.SafeLogInfo(FormattableString.Invariant(
                $"TW_AREA_VEINS planet={planet.id} seed={planet.seed} theme={planet.theme} scale={planet.scale} nativeSolid={plan.NativeSolid} referenceSolid={plan.ReferenceSolid} targetSolid={plan.TargetSolid} actualSolid={plan.NativeSolid + plan.AddedClusters} nativeCenterSlots={count} reservedCenters={reservedCenters} cap={CenterCapacity} addedNodes={plan.Deposits.Count} limit={plan.Limit} appendMs={stopwatch.Elapsed.TotalMilliseconds:F2}"));
        }

        /// <summary>
        /// Generates veins on an unloaded copy at scale 1, which shares the source's height, vertex
        /// and index arrays, then counts its solid groups. The copy is released in finally even if
        /// generation throws.
        /// </summary>
        static ReferenceCounts ReplaySolidReference(PlanetData planet, bool expandMag)
        {
            PlanetData reference = PlanetData.GetUnloadedCopy(planet);
            try
            {
                // The reference copy is generated at unscaled size.
                reference.scale = 1f;
                PlanetRawData sourceData = planet.data;
                reference.data = new PlanetRawData(sourceData.precision)
                {
                    heightData = sourceData.heightData,
                    vertices = sourceData.vertices,
                    indexMap = sourceData.indexMap
                };
                reference.aux = new PlanetAuxData(reference);
                PlanetModelingManager.Algorithm(reference).GenerateVeins();
                PlanetRawData referenceData = reference.data;
                return CountGroups(referenceData.veinPool,
                                   SolidGroupIndices(referenceData.veinPool, referenceData.veinCursor),
                                   expandMag);
            }
            finally { PlanetData.ReleaseCopy(reference); }
        }

        internal static Plan Build(PlanetData planet, VeinData[] native, VeinData[] compacted,
                                   Vector3[] centers, int reservedCenters,
                                   Func<Vector3, float> queryNativeHeight, ReferenceCounts? reference = null,
                                   bool expandMag = true)
        {
            float radius = planet.realRadius;
            List<int>[] groups = SolidGroupIndices(native, native.Length);
            ReferenceCounts nativeCounts = CountGroups(native, groups, expandMag);
            ReferenceCounts referenceCounts = reference ?? nativeCounts;
            int nativeSolid = nativeCounts.Solid;
            int referenceSolid = referenceCounts.Solid;
            // For example, referenceSolid 10 at scale 1.5 gives 10 × 2.25 = 22.5, which rounds
            // away from zero to 23. With 12 native clusters, extra is 11, and the number of free
            // center slots then caps it.
            int targetSolid = (int)Math.Round((double)referenceSolid * planet.scale * planet.scale, MidpointRounding.AwayFromZero);
            int extra = Math.Max(0, targetSolid - nativeSolid);
            int availableCenters = CenterCapacity - reservedCenters;
            // With nothing to add, or no free center slot, the plan carries no deposits and only
            // names the limit.
            if (extra == 0 || availableCenters <= 0)
                return new Plan(nativeSolid, referenceSolid, targetSolid, extra > 0 ? "center-capacity" : "none");

            List<ClusterTemplate> templates = new List<ClusterTemplate>(nativeSolid);
            List<OccupiedSite> occupied = new List<OccupiedSite>(CenterCapacity);
            // Every existing center becomes an occupied site, even one with no solid group, which
            // gets extent 0. A site's extent is its farthest member's chord distance from the
            // center, scaled to world units by the real radius.
            for (int id = 1; id <= reservedCenters; id++)
            {
                Vector3 direction = centers[id - 1].normalized;
                List<int> slots = groups[id];
                float extent = 0f;
                if (slots != null)
                {
                    foreach (int slot in slots)
                        extent = Math.Max(extent, (compacted[slot].pos.normalized - direction).magnitude * radius);
                    EVeinType type = native[slots[0]].type;
                    // Only types present in the reference type mask become templates, and Mag only
                    // when expandMag is set, so copies never add a type the reference lacks.
                    if ((expandMag || type != EVeinType.Mag) && (referenceCounts.Types & (1 << (byte)type)) != 0)
                        templates.Add(new ClusterTemplate(slots, native, direction, planet.scale, radius));
                }
                occupied.Add(new OccupiedSite(direction, extent));
            }
            // Lone native oil seeps take part in the clearance check without becoming templates.
            for (int slot = 1; slot < native.Length; slot++)
                if (native[slot].id == slot && native[slot].type == EVeinType.Oil)
                    occupied.Add(new OccupiedSite(native[slot].pos.normalized, 0f));
            // Without templates nothing can be copied, even when extra is positive.
            if (templates.Count == 0)
                return new Plan(nativeSolid, referenceSolid, targetSolid, "no-reference-templates");

            // The seed comes only from planet seed and id, masked non-negative, so the same planet
            // always gets the same shuffle and placements.
            DotNet35Random random = new DotNet35Random(
                (planet.seed * 397 ^ planet.id * 7919 ^ 0x27D4EB2D) & int.MaxValue);
            // A Fisher–Yates shuffle, so that round-robin placement does not always start from the
            // lowest group.
            for (int i = templates.Count - 1; i > 0; i--)
            {
                int swap = random.Next(i + 1);
                ClusterTemplate value = templates[i]; templates[i] = templates[swap]; templates[swap] = value;
            }
            Plan plan = new Plan(nativeSolid, referenceSolid, targetSolid, "none");
            int required = Math.Min(extra, availableCenters);
            int consecutiveFailures = 0, cursor = 0;
            // Each failure moves on to the next template and any success resets the counter, so
            // the loop ends when the requirement is met or when a full pass of templates has
            // failed in a row.
            while (plan.AddedClusters < required && consecutiveFailures < templates.Count)
            {
                ClusterTemplate template = templates[cursor++ % templates.Count];
                if (!TryPlace(planet, template, occupied, random, queryNativeHeight,
                              out Vector3 center, out Vector3[] positions))
                {
                    consecutiveFailures++;
                    continue;
                }
                consecutiveFailures = 0;
                // New groups take indices right after the reserved centers, so the first added
                // cluster gets reservedCenters + 1.
                short groupIndex = (short)(reservedCenters + ++plan.AddedClusters);
                for (int i = 0; i < positions.Length; i++)
                {
                    // Each copy keeps every field of its native template vein except id, group and
                    // position.
                    VeinData vein = native[template.Slots[i]];
                    vein.id = 0;
                    vein.groupIndex = groupIndex;
                    vein.pos = positions[i];
                    plan.Deposits.Add(vein);
                }
                // Recording the new cluster as occupied keeps later placements clear of it.
                occupied.Add(new OccupiedSite(center, template.Extent));
            }
            // Limit records why the target was missed: too few legal or well-spaced sites, the
            // center cap, or both.
            if (plan.AddedClusters < required)
                plan.Limit = required < extra ? "center-capacity+legal-terrain-or-spacing" : "legal-terrain-or-spacing";
            else if (required < extra) plan.Limit = "center-capacity";
            return plan;
        }

        /// <summary>
        /// Returns the legal sample with the largest squared distance to its nearest occupied site;
        /// positions stays null when no sample qualifies.
        /// </summary>
        static bool TryPlace(PlanetData planet, ClusterTemplate template, List<OccupiedSite> sites,
                             DotNet35Random random, Func<Vector3, float> queryNativeHeight, out Vector3 center,
                             out Vector3[] positions)
        {
            center = Vector3.zero; positions = null;
            float bestSeparation = 0f;
            int legalCandidates = 0;
            float radius = planet.realRadius;
            // Outside algorithm 7, heights are treated as unscaled. Centers are compared with the
            // raw radius, and written positions multiply the height by planet.scale.
            bool serverAwareElevation = planet.algoId != 7;
            float elevationScale = serverAwareElevation ? planet.scale : 1f;
            Vector3[] candidate = new Vector3[template.Slots.Count];
            for (int attempt = 0; attempt < PlacementAttempts && legalCandidates < CandidateChoices; attempt++)
            {
                // A uniform z in [-1, 1] combined with a uniform angle spreads directions evenly
                // over the unit sphere.
                double z = random.NextDouble() * 2.0 - 1.0;
                double phi = random.NextDouble() * 2.0 * Math.PI;
                double ringRadius = Math.Sqrt(1.0 - z * z);
                Vector3 direction = new Vector3((float)(ringRadius * Math.Cos(phi)), (float)z,
                                                (float)(ringRadius * Math.Sin(phi)));
                float rawHeight = queryNativeHeight(direction);
                if (!LegalCenter(planet.algoId, template.Type, rawHeight, planet.radius, planet.scale)) continue;
                float separation = float.PositiveInfinity;
                foreach (OccupiedSite site in sites)
                {
                    // The needed gap is the larger of the fixed spacing and both extents plus 2.1,
                    // divided by the radius to get a unit-sphere chord. For example, radius 400
                    // and a gap of 29.4 give 0.0735, so any site within a squared chord of about
                    // 0.0054 rejects the sample.
                    float required = Math.Max(NativeSolidCenterSpacing, template.Extent + site.Extent + 2.1f);
                    float distance = (direction - site.Direction).sqrMagnitude;
                    if (distance < (required / radius) * (required / radius)) { separation = 0f; break; }
                    separation = Math.Min(separation, distance);
                }
                // A rejected sample leaves separation at 0. With no sites, separation stays
                // infinite and the sample is accepted.
                if (separation == 0f) continue;
                Tangents(direction, out Vector3 tangent, out Vector3 bitangent);
                // A random rotation within the tangent plane orients the template; axis and cross
                // stay orthonormal because tangent and bitangent are.
                double rotation = random.NextDouble() * 2.0 * Math.PI;
                float axisX = (float)Math.Cos(rotation), axisY = (float)Math.Sin(rotation);
                Vector3 axis = tangent * axisX + bitangent * axisY;
                Vector3 cross = bitangent * axisX - tangent * axisY;
                int slot = 0;
                for (; slot < candidate.Length; slot++)
                {
                    Vector2 offset = template.Offsets[slot];
                    // Offsets lie on the tangent plane at distance 1, so adding them to the center
                    // and normalizing reverses the template's projection.
                    Vector3 point = (direction + axis * offset.x + cross * offset.y).normalized;
                    float height = queryNativeHeight(point);
                    // Every deposit needs a valid height. Where the algorithm is not 7 and the
                    // planet has water, no deposit may lie below the raw radius.
                    if (!ValidHeight(height) || serverAwareElevation && planet.waterItemId != 0 && height < planet.radius) break;
                    candidate[slot] = point * (height * elevationScale);
                }
                // A single illegal deposit discards the whole sample.
                if (slot != candidate.Length) continue;
                legalCandidates++;
                // Keep the admissible sample that lies farthest from its nearest occupied site.
                if (separation <= bestSeparation) continue;
                bestSeparation = separation; center = direction;
                if (positions == null) positions = new Vector3[candidate.Length];
                Array.Copy(candidate, positions, candidate.Length);
            }
            return positions != null;
        }

        /// <summary>
        /// Oil is never a center. Algorithm 7 limits only Bamboo, to at most 4 below the scaled
        /// radius. Other algorithms need a height of at least the raw radius, and algorithms 11, 12
        /// and 13 add type-specific bands around the raw radius + 0.7 or + 1.2.
        /// </summary>
        internal static bool LegalCenter(int algorithm, EVeinType type, float height, float rawRadius, float scale)
        {
            if (!ValidHeight(height) || type == EVeinType.Oil) return false;
            if (algorithm == 7) return type != EVeinType.Bamboo || height <= rawRadius * scale - 4f;
            if (height < rawRadius) return false;
            bool crude = type == EVeinType.Iron || type == EVeinType.Copper;
            bool stone = type == EVeinType.Silicium || type == EVeinType.Titanium;
            if (algorithm == 11 && (crude && height > rawRadius + .7f || stone && height <= rawRadius + .7f)) return false;
            if (algorithm == 12 && type == EVeinType.Fireice && height < rawRadius + 1.2f) return false;
            return algorithm != 13 || !(crude || stone) || height <= rawRadius + .7f;
        }
        /// <summary>
        /// NaN fails as well, because height &gt; 0f is false for NaN.
        /// </summary>
        static bool ValidHeight(float height) => height > 0f && !float.IsInfinity(height);

        static void Tangents(Vector3 direction, out Vector3 tangent, out Vector3 bitangent)
        {
            // Falls back to the x axis near the poles so that the cross product never degenerates;
            // direction must be a unit vector for bitangent to be a unit vector.
            Vector3 seed = Math.Abs(direction.y) < .9f ? Vector3.up : Vector3.right;
            tangent = Vector3.Cross(seed, direction).normalized;
            bitangent = Vector3.Cross(direction, tangent);
        }

        /// <summary>
        /// Buckets live solid veins by group index. It skips entries whose id differs from their
        /// slot, oil, types outside the enum range and groups outside 1..512. Slots are added in
        /// ascending order, so members[0] is the lowest slot.
        /// </summary>
        static List<int>[] SolidGroupIndices(VeinData[] pool, int cursor)
        {
            List<int>[] groups = new List<int>[CenterCapacity + 1];
            for (int id = 1; id < cursor; id++)
            {
                VeinData vein = pool[id];
                if (vein.id != id || vein.type <= EVeinType.None || vein.type >= EVeinType.Max ||
                    vein.type == EVeinType.Oil || vein.groupIndex <= 0 || vein.groupIndex > CenterCapacity) continue;
                (groups[vein.groupIndex] ?? (groups[vein.groupIndex] = new List<int>())).Add(id);
            }
            return groups;
        }

        /// <summary>
        /// Counts non-empty groups by the type of their first member and sets one bit per type;
        /// when expandMag is false, Mag groups are left out of both.
        /// </summary>
        static ReferenceCounts CountGroups(VeinData[] pool, List<int>[] groups, bool expandMag)
        {
            int count = 0; int types = 0;
            foreach (List<int> members in groups)
            {
                if (members == null) continue;
                EVeinType type = pool[members[0]].type;
                if (!expandMag && type == EVeinType.Mag) continue;
                count++; types |= 1 << (byte)type;
            }
            return new ReferenceCounts(count, types);
        }
        /// <summary>
        /// Build updates AddedClusters and Limit while it places clusters.
        /// </summary>
        internal sealed class Plan
        {
            internal readonly int NativeSolid, ReferenceSolid, TargetSolid;
            internal string Limit;
            internal int AddedClusters;
            internal readonly List<VeinData> Deposits = new List<VeinData>();
            internal Plan(int nativeSolid, int referenceSolid, int targetSolid, string limit)
                => (NativeSolid, ReferenceSolid, TargetSolid, Limit) =
                    (nativeSolid, referenceSolid, targetSolid, limit);
        }

        internal readonly struct ReferenceCounts
        {
            internal readonly int Solid, Types;
            internal ReferenceCounts(int solid, int types) => (Solid, Types) = (solid, types);
        }

        /// <summary>
        /// Holds each member's tangent-plane offset from the group center divided by planet.scale,
        /// and Extent as the farthest offset in world units.
        /// </summary>
        sealed class ClusterTemplate
        {
            internal readonly List<int> Slots;
            internal readonly EVeinType Type;
            internal readonly Vector2[] Offsets;
            internal readonly float Extent;
            internal ClusterTemplate(List<int> slots, VeinData[] native, Vector3 center, float scale, float radius)
            {
                Slots = slots; Type = native[slots[0]].type; Offsets = new Vector2[slots.Count];
                Tangents(center, out Vector3 tangent, out Vector3 bitangent);
                for (int i = 0; i < slots.Count; i++)
                {
                    Vector3 value = native[slots[i]].pos.normalized;
                    float cosine = Vector3.Dot(value, center);
                    // Dividing by the cosine projects each member onto the tangent plane at the
                    // center. For example, a member 0.02 across with a cosine near 1 at scale 2
                    // gives an offset of 0.01, and with radius 400 an extent of 4.
                    Offsets[i] = new Vector2(Vector3.Dot(value, tangent),
                                             Vector3.Dot(value, bitangent)) / (scale * cosine);
                    Extent = Math.Max(Extent, Offsets[i].magnitude * radius);
                }
            }
        }
        /// <summary>
        /// A unit direction plus a clearance radius in world units.
        /// </summary>
        readonly struct OccupiedSite { internal readonly Vector3 Direction; internal readonly float Extent;
            internal OccupiedSite(Vector3 direction, float extent) => (Direction, Extent) = (direction, extent); }
    }
}
