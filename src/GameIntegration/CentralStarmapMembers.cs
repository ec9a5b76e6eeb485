/*
 * Draws the companion members of a central multi-star system on the star map as extra star objects
 * cloned from the host's prefab, and switches between one merged disc and separate discs as the
 * camera zooms. Each frame the UIStarmapStar prefix builds or refreshes a MapMembers group and
 * decides whether it is merged. The native star object is then moved to the primary member's
 * position, and the postfix shows, hides and updates the companions. Three static dictionaries
 * index the same groups so that position, raycast and hover lookups can find them, and Release and
 * Dispose keep those dictionaries in step. Fast-travel arrivals are pushed clear of the stars, and
 * camera framing widens to the group's reach.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace TitanWorlds.GameIntegration;

// The central focus remains the host StarData the player selected.  Its
// existing Harmony target drives the native star object; this type builds
// additional star objects for the companion members.
internal static class CentralStarmapMembers
{
    /// <summary>
    /// Converts game-space distances into map-space units for the view radius, the frozen edge and
    /// camera framing.
    /// </summary>
    const double MapScale = 0.00025;
    /// <summary>
    /// PreferHover compares this against a squared screen distance, so the effective hover radius
    /// is about 24.5 pixels (24.5² ≈ 600).
    /// </summary>
    const float HoverPixels = 600f;
    /// <summary>
    /// A split group merges below 3.0 displayed radii, but a merged group only splits once its
    /// extent reaches 3.6, so a zoom level near the threshold cannot flip the state every frame.
    /// </summary>
    internal const double MergeRatio = 3.0;
    internal const double SplitRatio = 3.6;
    /// <summary>
    /// These multiply the group radius to give the camera's minimum and maximum distance. FocusFar
    /// also sets the distance inside which a group is always split.
    /// </summary>
    internal const double FocusNear = 2.0;
    internal const double FocusFar = 3.5;
    /// <summary>
    /// Gap in game units kept between a fast-travel arrival point and the group's reach.
    /// </summary>
    internal const double ArrivalClearance = 500.0;

    /// <summary>
    /// All three maps point at the same MapMembers objects, keyed by host UI, by host star object
    /// (for MapPosition) and by each companion GameObject (for MapHit). Release removes the first
    /// two entries and Dispose removes the third.
    /// </summary>
    static readonly Dictionary<UIStarmapStar, MapMembers> Hosts = new Dictionary<UIStarmapStar, MapMembers>();
    static readonly Dictionary<UIStarmapStarObject, MapMembers> Primaries = new Dictionary<UIStarmapStarObject, MapMembers>();
    static readonly Dictionary<GameObject, MapMembers> HitOwners = new Dictionary<GameObject, MapMembers>();

    /// <summary>
    /// Returns the number of patched methods. Release is a postfix on close but a prefix on free,
    /// so the group is torn down before the native free code runs.
    /// </summary>
    internal static int Install(Harmony harmony)
    {
        var type = typeof(CentralStarmapMembers);
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmapStarObject), "_OnLateUpdate"), transpiler: PatchHelpers.Hook(type, nameof(UseMemberPosition)));
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmapStar), "_OnLateUpdate"), PatchHelpers.Hook(type, nameof(Prepare)), PatchHelpers.Hook(type, nameof(DrawCompanions)), PatchHelpers.Hook(type, nameof(MapLabelOcclusion)));
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmapStar), "_OnClose"), postfix: PatchHelpers.Hook(type, nameof(Release)));
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmapStar), "_OnFree"), PatchHelpers.Hook(type, nameof(Release)));
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmap), "MouseHoverCheck"), postfix: PatchHelpers.Hook(type, nameof(HoverCompanions)), transpiler: PatchHelpers.Hook(type, nameof(MapHoverHit)));
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(UIStarmap), "CalcRightClickFastTravelTarget", new[] { typeof(Vector3) }), postfix: PatchHelpers.Hook(type, nameof(KeepArrivalOutside)));
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(StarmapCamera), "SetViewTarget", new[] { typeof(PlanetData), typeof(StarData), typeof(EnemyDFHiveSystem), typeof(Player), typeof(VectorLF3), typeof(Quaternion), typeof(double), typeof(double), typeof(bool), typeof(bool) }), PatchHelpers.Hook(type, nameof(FrameGroup)));
        harmony.Patch(PatchHelpers.DeclaredMethod(typeof(StarmapCamera), "SetViewTarget", new[] { typeof(PlanetData), typeof(StarData), typeof(EnemyDFHiveSystem), typeof(Player), typeof(VectorLF3), typeof(double), typeof(double), typeof(bool), typeof(bool) }), PatchHelpers.Hook(type, nameof(FrameGroup)));
        return 8;
    }

    /// <summary>
    /// Disposes every group, then clears all three maps, including HitOwners entries that Dispose
    /// has already removed.
    /// </summary>
    internal static void DisposeAll()
    {
        foreach (var host in Hosts.Values) host.Dispose();
        Hosts.Clear();
        Primaries.Clear();
        HitOwners.Clear();
    }

    /// <summary>
    /// Replaces the single read of StarData.uPosition in the star object's late update with a call
    /// to MapPosition, so a split host is drawn at its primary member instead of at the system
    /// position.
    /// </summary>
    static IEnumerable<CodeInstruction> UseMemberPosition(IEnumerable<CodeInstruction> instructions)
    {
        var position = PatchHelpers.DeclaredField(typeof(StarData), nameof(StarData.uPosition));
        var mapPosition = PatchHelpers.DeclaredMethod(typeof(CentralStarmapMembers), nameof(MapPosition));
        var count = 0;
        foreach (var instruction in instructions)
        {
            if (instruction.LoadsField(position))
            {
                count++;
                // Reusing the ldfld instruction object keeps any labels that target it. The star
                // reference already on the stack becomes MapPosition's first argument, and ldarg_0
                // pushes the star object as the owner.
                instruction.opcode = OpCodes.Ldarg_0;
                instruction.operand = null;
                yield return instruction;
                yield return new CodeInstruction(OpCodes.Call, mapPosition);
            }
            else yield return instruction;
        }
        // If there were zero reads or several, positions would only be partly redirected, so the
        // patch fails instead.
        if (count != 1) throw new System.InvalidOperationException("Expected one native starmap star position read.");
    }

    static IEnumerable<CodeInstruction> MapLabelOcclusion(IEnumerable<CodeInstruction> instructions)
    {
        return MapRaycastHit(instructions);
    }

    static IEnumerable<CodeInstruction> MapHoverHit(IEnumerable<CodeInstruction> instructions)
    {
        return MapRaycastHit(instructions);
    }

    /// <summary>
    /// Finds the one place where a RaycastHit's collider GameObject is read and passes that
    /// GameObject through MapHit. A hit on a companion disc then counts as a hit on the host star
    /// object.
    /// </summary>
    static IEnumerable<CodeInstruction> MapRaycastHit(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        var collider = PatchHelpers.DeclaredGetter(typeof(RaycastHit), nameof(RaycastHit.collider));
        var gameObject = PatchHelpers.DeclaredGetter(typeof(Component), nameof(Component.gameObject));
        var anchors = new List<int>();
        for (var i = 0; i + 1 < list.Count; i++)
            if (list[i].Calls(collider) && list[i + 1].Calls(gameObject)) anchors.Add(i + 1);
        if (anchors.Count != 1) throw new System.InvalidOperationException("Expected one native starmap raycast hit object.");
        // The call goes right after the gameObject getter, so it consumes that GameObject and
        // leaves its replacement on the stack.
        list.Insert(anchors[0] + 1, new CodeInstruction(OpCodes.Call, PatchHelpers.DeclaredMethod(typeof(CentralStarmapMembers), nameof(MapHit))));
        return list;
    }

    static VectorLF3 MapPosition(StarData star, UIStarmapStarObject owner)
    {
        // Merged groups and unregistered owners keep the native position. The empty-map check
        // avoids a lookup for every ordinary star.
        if (!(Primaries.Count > 0) || owner is null || !Primaries.TryGetValue(owner, out var members) || members.Merged) return star.uPosition;
        // Member 0 is drawn by the host object and the companions draw members 1 onward, so the
        // host takes the first kinematic position.
        return members.System.Kinematics.Positions[0];
    }

    static GameObject MapHit(GameObject hit)
    {
        // Null hits, hits on other objects and hits on companions of merged groups pass through
        // unchanged.
        if (!(HitOwners.Count > 0) || hit == null || !HitOwners.TryGetValue(hit, out var members) || members.Merged) return hit;
        return members.HostObject.gameObject;
    }

    /// <summary>
    /// This prefix hands its group to DrawCompanions through __state. BeginFrame runs before the
    /// native late update, so MapPosition reads this frame's Merged value.
    /// </summary>
    static void Prepare(UIStarmapStar __instance, out MapMembers __state)
    {
        if (!CentralMultiStarRuntime.TryGet(__instance.star, out var system))
        {
            Release(__instance);
            __state = null;
            return;
        }
        // A new system instance for the same host, detected by ReferenceEquals, also forces a
        // rebuild.
        if (!Hosts.TryGetValue(__instance, out var members) || !ReferenceEquals(members.System, system))
        {
            // Release runs before Add so that Add never finds an existing key for this host.
            Release(__instance);
            members = new MapMembers(__instance, system);
            Hosts.Add(__instance, members);
            Primaries.Add(members.HostObject, members);
        }
        members.BeginFrame();
        __state = members;
    }

    static void DrawCompanions(MapMembers __state) => __state?.Draw();

    static void Release(UIStarmapStar __instance)
    {
        // Both maps lose the entry before Dispose, which removes the companions from HitOwners.
        if (Hosts.Count == 0 || !Hosts.TryGetValue(__instance, out var members)) return;
        Hosts.Remove(__instance);
        Primaries.Remove(members.HostObject);
        members.Dispose();
    }

    /// <summary>
    /// Runs after the native hover check and only when it found nothing. It picks the nearest
    /// visible companion and marks its host as the hovered star, so the native hover UI treats the
    /// whole group as one star.
    /// </summary>
    static void HoverCompanions(UIStarmap __instance, bool ___hoverOnMarkerIcon)
    {
        if (Hosts.Count == 0 || ___hoverOnMarkerIcon || UIStarmap.isChangingToMilkyWay || __instance.screenCamera == null) return;
        if (__instance.mouseHoverStar != null || __instance.mouseHoverPlanet != null || __instance.mouseHoverHive != null || __instance.mouseHoverEnemyId != 0) return;
        var mouse = Input.mousePosition;
        // Only x and y should count toward the distance; the depth from WorldToScreenPoint is kept
        // separately below.
        mouse.z = 0f;
        var bestDistance = HoverPixels;
        var bestDepth = float.PositiveInfinity;
        var bestHost = int.MaxValue;
        MapMembers hit = null;
        foreach (var members in Hosts.Values)
        {
            // Only split groups that belong to this star map have visible companions.
            if (members.Merged || !ReferenceEquals(members.HostUI.starmap, __instance) || members.Companions == null) continue;
            var hostId = members.System.Host.id;
            foreach (var member in members.Companions)
            {
                if (member == null || !member.gameObject.activeInHierarchy) continue;
                var position = __instance.screenCamera.WorldToScreenPoint(member.transform.localPosition);
                var depth = position.z;
                position.z = 0f;
                var distance = (position - mouse).sqrMagnitude;
                if (!PreferHover(distance, depth, hostId, bestDistance, bestDepth, bestHost)) continue;
                hit = members;
                bestDistance = distance;
                bestDepth = depth;
                bestHost = hostId;
            }
        }
        if (hit != null) __instance.mouseHoverStar = hit.HostUI;
    }

    /// <summary>
    /// Rejects points with depth below 0.1 and points outside the hover radius. It then prefers the
    /// smaller distance, then the smaller depth, then the lower host id, so ties resolve the same
    /// way whatever the dictionary order. Example: two companions at distance 400 with depths 5 and
    /// 3, and the one at depth 3 wins.
    /// </summary>
    internal static bool PreferHover(float distance, float depth, int hostId, float bestDistance, float bestDepth, int bestHostId) =>
        depth >= 0.1f && distance < HoverPixels &&
        (distance < bestDistance || (distance == bestDistance && (depth < bestDepth || (depth == bestDepth && hostId < bestHostId))));

    static void KeepArrivalOutside(UIStarmap __instance, bool __result, ref VectorLF3 ___fastTravelRightTarget,
        PlanetData ___fastTravelRightTargetPlanet, StarData ___fastTravelRightTargetStar)
    {
        // Only successful targets that are not planets are adjusted.
        if (!__result || ___fastTravelRightTargetPlanet != null) return;
        var star = ___fastTravelRightTargetStar ?? __instance.viewStarSystem;
        if (!CentralMultiStarRuntime.TryGetMembers(star, out var members)) return;
        var focusedStar = ___fastTravelRightTargetStar != null;
        // A targeted star aims for reach plus clearance, but never farther than the player's
        // current distance plus 5. Example: reach 2000 with the player at 10000 gives min(2500,
        // 10005) = 2500. A value of 0 keeps the native target unless it is blocked.
        var preferred = focusedStar ? System.Math.Min(members.ArrivalReach + ArrivalClearance, (GameMain.mainPlayer.uPosition - members.Center).magnitude + 5.0) : 0;
        ___fastTravelRightTarget = SafeArrival(members, ___fastTravelRightTarget, preferred);
    }

    /// <summary>
    /// Applies only when the camera frames a star alone. Example: ArrivalReach 40000 gives radius
    /// 10, so minDist is at least 20 and maxDist at least 35.
    /// </summary>
    static void FrameGroup(PlanetData planet, StarData star, EnemyDFHiveSystem hive, Player player, ref double minDist, ref double maxDist)
    {
        if (planet != null || hive != null || player != null || !CentralMultiStarRuntime.TryGetMembers(star, out var members)) return;
        var radius = members.ArrivalReach * MapScale;
        minDist = System.Math.Max(minDist, radius * FocusNear);
        maxDist = System.Math.Max(maxDist, radius * FocusFar);
    }

    /// <summary>
    /// Growth is the star radius, floored at 1, raised to the 0.15 power. It shifts the distance at
    /// which the disc starts to enlarge.
    /// </summary>
    internal static float DisplayedRadius(float distance, float starRadius, float viewRadius)
    {
        return DisplayedRadiusWithGrowth(distance, (float)System.Math.Pow(Mathf.Max(1f, starRadius), 0.15f), viewRadius);
    }

    static float DisplayedRadiusWithGrowth(float distance, float growth, float viewRadius)
    {
        // The floor keeps a zero view radius from dividing by zero.
        var distanceRatio = distance / Mathf.Max(1e-4f, viewRadius);
        // The ratio is clamped to at least 1. Example: growth 1, view radius 1, distance 320 gives
        // (320/160)^0.7 ≈ 1.62. Any distance under 160 leaves the view radius unchanged.
        var ratio = Mathf.Max(1f, (float)System.Math.Pow(distanceRatio / (160f / growth), .7));
        return ratio * viewRadius;
    }

    /// <summary>
    /// Example: displayed radius 1 and extent 3.3. A merged group stays merged (3.3 &lt; 3.6) and a
    /// split group stays split (3.3 ≥ 3.0).
    /// </summary>
    internal static bool ShouldMerge(bool merged, double extent, double displayedRadius)
    {
        // Keep the separate stellar discs visible until their extent is
        // comparable to the displayed radius.
        return extent < displayedRadius * (merged ? SplitRatio : MergeRatio);
    }

    /// <summary>
    /// Moves the target along the ray from the group center. It tries preferredDistance first when
    /// that is positive, and falls back to reach plus clearance when IsArrivalClear rejects the
    /// point.
    /// </summary>
    internal static VectorLF3 SafeArrival(CentralStarKinematics members, VectorLF3 target, double preferredDistance)
    {
        var offset = target - members.Center;
        var length = offset.magnitude;
        // A target at the center has no direction, so it falls back to +z.
        offset = length > 1e-6 ? offset / length : new VectorLF3(0f, 0f, 1f);
        if (preferredDistance > 0)
            target = members.Center + offset * preferredDistance;

        return members.IsArrivalClear(target, ArrivalClearance)
            ? target
            : members.Center + offset * (members.ArrivalReach + ArrivalClearance);
    }

    /// <summary>
    /// Per-host state: companion star objects, current merge state, and the map-space constants
    /// that BeginFrame uses.
    /// </summary>
    sealed class MapMembers
    {
        internal readonly UIStarmapStar HostUI;
        internal readonly UIStarmapStarObject HostObject;
        internal readonly CentralMultiStarSystem System;
        internal UIStarmapStarObject[] Companions { get; private set; }
        /// <summary>
        /// Starts merged so that no companions are created until the first split.
        /// </summary>
        internal bool Merged = true;
        readonly float _displayGrowth;
        readonly float _viewRadius;
        readonly double _frozenEdge;

        internal MapMembers(UIStarmapStar host, CentralMultiStarSystem system)
        {
            HostUI = host;
            HostObject = host.starObject;
            System = system;
            // Uses the same growth as DisplayedRadius, computed once because the host radius is
            // fixed per group.
            _displayGrowth = (float)global::System.Math.Pow(Mathf.Max(1f, system.Host.radius), .15f);
            _viewRadius = (float)(system.Host.viewRadius * MapScale);
            // StellarEdgeAu converted to map units, for the near-distance and early-merge tests in
            // BeginFrame.
            _frozenEdge = system.Contract.StellarEdgeAu * 40000.0 * MapScale;
        }

        /// <summary>
        /// Creation is lazy, on the first frame the group is split.
        /// </summary>
        void CreateCompanions()
        {
            // Member 0 is drawn by the host object, so a system of n members needs n − 1
            // companions.
            Companions = new UIStarmapStarObject[System.VisualMembers.Length - 1];
            var template = HostUI.objPrefab;
            try
            {
                for (var i = 0; i < Companions.Length; i++)
                {
                    var companion = Object.Instantiate(template, template.transform.parent);
                    Companions[i] = companion;
                    // Companion names start at B because the host is member A.
                    companion.gameObject.name = $"Titan Worlds central member {(char)('B' + i)}";
                    companion._Create();
                    companion._Init(System.VisualMembers[i + 1]);
                    companion._Open();
                    // Created inactive; Draw activates it only while the group is split.
                    companion.gameObject.SetActive(false);
                    HitOwners.Add(companion.gameObject, this);
                }
            }
            catch
            {
                // Dispose skips null slots, so a partly filled array is torn down before the
                // exception is rethrown.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Sets Merged for this frame and advances kinematics only when the positions are needed.
        /// </summary>
        internal void BeginFrame()
        {
            var kinematics = System.Kinematics;
            var map = HostUI.starmap;
            if (UIStarmap.isChangingToMilkyWay || map == null || map.screenCamera == null)
            {
                Merged = true;
                return;
            }
            // Distance in map space from the camera to the host, with the host placed relative to
            // the view target.
            var focused = ((Vector3)((System.Host.uPosition - map.viewTargetUPos) * MapScale) - map.screenCamera.transform.position).magnitude;
            var displayed = DisplayedRadiusWithGrowth(focused, _displayGrowth, _viewRadius);
            // Inside FocusFar times the frozen edge, the group always splits, whatever the
            // displayed radius.
            if (focused < _frozenEdge * FocusFar)
            {
                kinematics.Update(GameMain.gameTick);
                Merged = false;
                return;
            }

            // If even the frozen edge merges, the group merges without updating kinematics, which
            // saves that work.
            if (ShouldMerge(Merged, _frozenEdge, displayed))
            {
                Merged = true;
                return;
            }

            kinematics.Update(GameMain.gameTick);
            // Otherwise the live extent decides, with hysteresis based on the previous state.
            Merged = ShouldMerge(Merged, kinematics.Extent * MapScale, displayed);
        }

        internal void Draw()
        {
            // Companions show only when the group is split and the host disc is itself active.
            var split = !Merged && HostObject != null && HostObject.gameObject.activeInHierarchy;
            // A merged group that never split has nothing to hide.
            if (!split && Companions == null) return;
            if (split && Companions == null) CreateCompanions();
            // Companions copy the host spot material's render queue, so they sort the same way as
            // the host disc.
            var material = split && HostObject.spotObj != null ? HostObject.spotObj.sharedMaterial : null;
            foreach (var companion in Companions)
            {
                if (companion == null) continue;
                // Active state changes only on a transition.
                if (companion.gameObject.activeSelf != split) companion.gameObject.SetActive(split);
                if (!split) continue;
                companion._LateUpdate();
                if (material != null && companion.spotObj != null && companion.spotObj.sharedMaterial != null)
                    companion.spotObj.sharedMaterial.renderQueue = material.renderQueue;
            }
        }

        /// <summary>
        /// Does nothing when no companions exist, so calling it more than once is harmless.
        /// </summary>
        internal void Dispose()
        {
            if (Companions == null) return;
            foreach (var companion in Companions)
            {
                if (companion == null) continue;
                HitOwners.Remove(companion.gameObject);
                companion.gameObject.SetActive(false);
                // Objects that got through _Create use the native teardown. Others, left by a
                // failed creation, are destroyed directly.
                if (companion.created) companion._Destroy();
                else Object.Destroy(companion.gameObject);
            }
            // Cleared so that the next split creates a fresh set.
            Companions = null;
        }
    }
}
