/*
 * SetPoints takes the star trajectories and four reference radii, cleans the radii, derives the
 * world extent and marks the vertices dirty, so Unity calls OnPopulateMesh, which rebuilds the
 * whole mesh from those fields. The extent is mapped to 45% of the smaller side of the rect, so
 * all geometry scales with it. Drawing order decides what lies on top: the Dyson band, axes and
 * grid rings come first, then the reference rings, trajectories and center crosshair, and the
 * entry markers last. Until SetPoints supplies a non-empty trajectory array, the mesh stays empty.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI;

/// <summary>Canvas graphic for the orbit plot. It draws the reference rings and axes, each
/// trajectory as a triangle strip, and a marker at the first point of every trajectory.</summary>
internal sealed class OrbitChart : MaskableGraphic
{
    /// <summary>
    /// UnitCircle holds one more entry than this, repeating the first, so Annulus can always read
    /// part + 1.
    /// </summary>
    private const int CircleSegments = 96;
    /// <summary>
    /// ColorFor does not wrap, so callers outside OnPopulateMesh must pass 0..3; OnPopulateMesh
    /// takes the star index modulo the length.
    /// </summary>
    private static readonly Color[] Colors =
    {
        new Color(0.34f, 0.7f, 0.91f),
        new Color(0.94f, 0.62f, 0.32f),
        new Color(0.69f, 0.53f, 0.88f),
        new Color(0.40f, 0.79f, 0.56f),
    };

    private static readonly Color AxisColor = new Color(0.34f, 0.57f, 0.68f, 0.32f);
    private static readonly Color GridColor = new Color(0.34f, 0.57f, 0.68f, 0.22f);
    internal static readonly Color CriticalColor = new Color(0.88f, 0.48f, 0.52f);
    internal static readonly Color PlanetColor = new Color(0.80f, 0.86f, 0.98f);
    private static readonly Color MarkerShadow = new Color(0.02f, 0.06f, 0.09f, 0.95f);
    internal static readonly Color DysonColor = new Color(0.45f, 0.8f, 0.73f);
    private static readonly Vector2[] UnitCircle = BuildUnitCircle();

    /// <summary>
    /// One array per star. Null arrays and NaN or infinite points are tolerated and skipped when
    /// drawing.
    /// </summary>
    private Vector2[][] _points;
    /// <summary>
    /// World distance that maps to the plot radius.
    /// </summary>
    private double _extent;
    private float _criticalRadius;
    private float _planetRadius;
    private float _minimumDysonRadius;
    private float _maximumDysonRadius;

    internal double Extent => _extent;

    internal static Color ColorFor(int index) => Colors[index];

    internal void SetPoints(Vector2[][] starTrajectories, float criticalRadius, float planetRadius,
        float minimumDysonRadius, float maximumDysonRadius, bool fullSystem = false)
    {
        _points = starTrajectories;
        // Zero, negative, NaN or infinite radii become 0, and Ring then draws nothing for them.
        _criticalRadius = PositiveRadius(criticalRadius);
        _planetRadius = PositiveRadius(planetRadius);
        _minimumDysonRadius = PositiveRadius(minimumDysonRadius);
        _maximumDysonRadius = PositiveRadius(maximumDysonRadius);
        var referenceExtent = Math.Max(Math.Max(_planetRadius, _criticalRadius),
            Math.Max(_minimumDysonRadius, _maximumDysonRadius));
        var furthestPoint = 0d;
        // Distances are computed in double, so squaring large float coordinates cannot overflow.
        if (starTrajectories != null)
            foreach (var trajectory in starTrajectories)
                if (trajectory != null)
                    foreach (var point in trajectory)
                        if (IsFinite(point.x) && IsFinite(point.y))
                            furthestPoint = Math.Max(furthestPoint, Math.Sqrt((double)point.x * point.x + (double)point.y * point.y));
        // By default only the trajectories set the scale, and reference rings beyond it are
        // hidden. Example: furthest point 2 and planet radius 5 give an extent of 2 with no planet
        // ring. With fullSystem, or when every point sits at the origin, the extent becomes 5.
        _extent = fullSystem || furthestPoint <= 0d ? Math.Max(furthestPoint, referenceExtent) : furthestPoint;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        if (_points == null || _points.Length == 0 || _extent <= 0d) return;
        var rect = rectTransform.rect;
        // The 0.45 factor leaves a margin. For example, a 400 x 300 rect gives a plot radius of
        // 135, and an extent of 2 then gives a scale of 67.5 per world unit.
        var plotRadius = 0.45f * Mathf.Min(rect.width, rect.height);
        if (plotRadius <= 0f) return;
        var scale = plotRadius / _extent;
        var center = rect.center;

        // Dyson radii are clamped to the extent so the band stays inside the plot; it is filled
        // only when the outer edge lies beyond the inner one.
        var innerDys = (float)(Math.Min(_minimumDysonRadius, _extent) * scale);
        var outerDys = (float)(Math.Min(_maximumDysonRadius, _extent) * scale);
        if (innerDys > 0f && outerDys > innerDys)
            Annulus(mesh, center, innerDys, outerDys, WithAlpha(DysonColor, 0.09f), 1, 0);
        Line(mesh, new Vector2(rect.xMin, center.y), new Vector2(rect.xMax, center.y), 0.5f, AxisColor);
        Line(mesh, new Vector2(center.x, rect.yMin), new Vector2(center.x, rect.yMax), 0.5f, AxisColor);
        // Grid rings sit at 25%, 50% and 75% of the plot radius, whatever the extent.
        for (var frac = 1; frac <= 3; frac++)
            Ring(mesh, center, plotRadius * frac * 0.25f, 0.5f, GridColor);

        if (_minimumDysonRadius <= _extent) Ring(mesh, center, innerDys, 0.5f, WithAlpha(DysonColor, 0.75f));
        // The outer Dyson ring is skipped when clamping made it equal to the inner one, so the
        // ring is not drawn twice.
        if (_maximumDysonRadius <= _extent && outerDys != innerDys) Ring(mesh, center, outerDys, 0.5f, WithAlpha(DysonColor, 0.75f));
        if (_planetRadius <= _extent) Ring(mesh, center, (float)(_planetRadius * scale), 0.55f, WithAlpha(PlanetColor, 0.8f));
        // With dash 3 and gap 3 over 96 segments, the critical ring shows 16 dashes.
        if (_criticalRadius <= _extent) Ring(mesh, center, (float)(_criticalRadius * scale), 0.65f, CriticalColor, 3, 3);
        for (var star = 0; star < _points.Length; star++)
        {
            var trajectory = _points[star];
            if (trajectory == null || trajectory.Length == 0) continue;
            var tone = Color.Lerp(ColorFor(star % Colors.Length), Color.white, 0.15f);
            Path(mesh, trajectory, center, scale, WithAlpha(tone, 0.9f));
        }
        // Drawn after the trajectories so the center cross stays visible over them.
        Crosshair(mesh, center, Vector2.right, plotRadius);
        Crosshair(mesh, center, Vector2.up, plotRadius);

        // Markers get their own pass so every marker lies over every trajectory. A non-finite
        // first point gets no marker.
        for (var star = 0; star < _points.Length; star++)
        {
            var trajectory = _points[star];
            if (trajectory == null || trajectory.Length == 0) continue;
            var entry = trajectory[0];
            if (!IsFinite(entry.x) || !IsFinite(entry.y)) continue;
            var marker = Project(entry, center, scale);
            var color = ColorFor(star % Colors.Length);
            // Three stacked diamonds give a dark outline, a colored body and a pale core.
            Diamond(mesh, marker, 5f, MarkerShadow);
            Diamond(mesh, marker, 3.9f, Color.Lerp(color, Color.white, 0.24f));
            Diamond(mesh, marker, 1.5f, Color.Lerp(color, Color.white, 0.8f));
        }
    }

    private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

    private static float PositiveRadius(float value) => value > 0f && IsFinite(value) ? value : 0f;

    private static Color WithAlpha(Color tint, float alpha) => new Color(tint.r, tint.g, tint.b, alpha);

    private static Vector2 Project(Vector2 point, Vector2 center, double scale)
        => center + new Vector2((float)(point.x * scale), (float)(point.y * scale));

    private static Vector2[] BuildUnitCircle()
    {
        var circle = new Vector2[CircleSegments + 1];
        for (var part = 0; part < CircleSegments; part++)
        {
            // Segment angles start on the +x axis and run counterclockwise.
            var angle = Mathf.PI * 2f * part / CircleSegments;
            circle[part] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        circle[CircleSegments] = circle[0];
        return circle;
    }

    private static void Ring(VertexHelper mesh, Vector2 center, float radius, float halfWidth, Color tint, int dash = 1, int gap = 0)
    {
        if (radius <= 0f) return;
        // Caps the half-width at half the radius so the inner edge never crosses the center.
        // Example: radius 0.6 with half-width 0.65 gives a band from 0.3 to 0.9.
        halfWidth = Mathf.Min(halfWidth, radius * 0.5f);
        Annulus(mesh, center, radius - halfWidth, radius + halfWidth, tint, dash, gap);
    }

    private static void Annulus(VertexHelper mesh, Vector2 center, float inner, float outer, Color32 tint, int dash, int gap)
    {
        for (var part = 0; part < CircleSegments; part++)
        {
            // Keeps the first dash segments of each run of dash + gap. With the defaults 1 and 0,
            // every segment is drawn.
            if (part % (dash + gap) >= dash) continue;
            var a0 = UnitCircle[part];
            var a1 = UnitCircle[part + 1];
            Quad(mesh, center + a0 * outer, center + a0 * inner, center + a1 * inner, center + a1 * outer, tint);
        }
    }

    /// <summary>
    /// Builds each run as a strip of vertex pairs 0.7 units either side of the line, with mitred
    /// joins. A run breaks at non-finite points and at turns too sharp to mitre.
    /// </summary>
    private static void Path(VertexHelper mesh, Vector2[] trajectory, Vector2 center, double scale, Color32 tint)
    {
        Vector2 previous = default, incoming = default;
        var hasPoint = false;
        var lastPair = -1;

        // Closes a run with a pair at the last point, using the last segment's normal, then resets
        // so the next point starts a new run.
        void EndRun() { if (lastPair >= 0) AppendPair(previous, incoming * 0.7f); hasPoint = false; lastPair = -1; }
        void AppendPair(Vector2 pivot, Vector2 offset)
        {
            // Joins the new pair to the previous one with two triangles, forming one quad of the
            // strip.
            var first = mesh.currentVertCount;
            mesh.AddVert(pivot - offset, tint, Vector2.zero);
            mesh.AddVert(pivot + offset, tint, Vector2.zero);
            if (lastPair >= 0)
            {
                mesh.AddTriangle(lastPair, lastPair + 1, first + 1);
                mesh.AddTriangle(lastPair, first + 1, first);
            }
            lastPair = first;
        }

        foreach (var point in trajectory)
        {
            if (!IsFinite(point.x) || !IsFinite(point.y)) { EndRun(); continue; }
            var current = Project(point, center, scale);
            if (!hasPoint) { previous = current; hasPoint = true; continue; }
            var segment = current - previous;
            var segmentLength = segment.magnitude;
            // Projected points closer than 0.001 are skipped, which keeps the division below away
            // from near-zero lengths; previous stays put.
            if (segmentLength <= 0.001f) continue;

            var normal = new Vector2(-segment.y, segment.x) / segmentLength;
            var offset = normal * 0.7f;
            if (lastPair >= 0)
            {
                // The dot product equals 1 + cos of the turn angle, so scaling keeps the
                // perpendicular half-width at 0.7. A straight line gives 2 and a plain 0.7 offset;
                // a 90-degree turn gives 1 and an offset of about 0.99. Below 0.25, a turn of
                // roughly 139 degrees or more, the offset would grow too long, so the run is
                // closed at the corner and restarted there.
                var miter = incoming + normal;
                var miterLength = Vector2.Dot(miter, normal);
                if (miterLength > 0.25f) offset = miter * (0.7f / miterLength);
                else EndRun();
            }
            // Each pair sits at the start of its segment; EndRun adds the pair for the final
            // point.
            AppendPair(previous, offset);
            hasPoint = true;
            previous = current;
            incoming = normal;
        }
        EndRun();
    }

    private static void Crosshair(VertexHelper mesh, Vector2 center, Vector2 axis, float plotRadius)
    {
        // Ticks leave a gap at the center; on small plots both ends shrink with the plot radius.
        var inner = axis * Mathf.Min(2f, plotRadius * 0.2f);
        var outer = axis * Mathf.Min(7f, plotRadius * 0.7f);
        Line(mesh, center - outer, center - inner, 0.7f, PlanetColor);
        Line(mesh, center + inner, center + outer, 0.7f, PlanetColor);
    }

    private static void Diamond(VertexHelper mesh, Vector2 center, float radius, Color32 tint)
        => Quad(mesh, center - Vector2.up * radius, center - Vector2.right * radius,
            center + Vector2.up * radius, center + Vector2.right * radius, tint);

    private static void Line(VertexHelper mesh, Vector2 start, Vector2 end, float halfWidth, Color32 tint)
    {
        var delta = end - start;
        // A near-zero length has no usable direction to normalize, so nothing is drawn.
        if (delta.sqrMagnitude < 0.0001f) return;
        var offset = new Vector2(-delta.y, delta.x).normalized * halfWidth;
        Quad(mesh, start - offset, start + offset, end + offset, end - offset, tint);
    }

    private static void Quad(VertexHelper mesh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 tint)
    {
        // Splits a, b, c, d into triangles abc and acd, which needs the four points given in order
        // around the quad.
        var first = mesh.currentVertCount;
        mesh.AddVert(a, tint, Vector2.zero);
        mesh.AddVert(b, tint, Vector2.zero);
        mesh.AddVert(c, tint, Vector2.zero);
        mesh.AddVert(d, tint, Vector2.zero);
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }
}
