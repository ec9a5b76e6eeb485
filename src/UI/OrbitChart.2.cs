/*
 * Draws a chart of star paths as a Unity UI mesh. SetPoints stores the trajectories and the four
 * radii, takes the largest absolute coordinate or radius as the extent, and marks the vertices
 * dirty so that Unity calls OnPopulateMesh. OnPopulateMesh clears and rebuilds the whole mesh each
 * time, scaling the extent to 45% of the rect's smaller side. Axes, circles, trajectories and
 * markers are all thin quads built by Line, so the chart is a single mesh of colored quads.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI;

/// <summary>
/// Star trajectories drawn about one shared center and scaled to the largest extent, with the critical, planet, and Dyson radii
/// drawn as circles. Each trajectory has its own hue and a marker at its starting point.
/// </summary>
internal sealed class OrbitChart : MaskableGraphic
{
    private static readonly Color[] Colors = { new(0.34f, 0.70f, 0.91f), new(0.94f, 0.62f, 0.32f), new(0.69f, 0.53f, 0.88f), new(0.40f, 0.79f, 0.56f) };

    /// <summary>
    /// The index wraps around the four colors, so it must not be negative; a fifth trajectory
    /// reuses the first hue.
    /// </summary>
    internal static Color ColorFor(int index) => Colors[index % Colors.Length];

    internal static readonly Color CriticalColor = new(0.88f, 0.48f, 0.52f);
    internal static readonly Color PlanetColor = new(0.80f, 0.86f, 0.98f);
    internal static readonly Color DysonColor = new(0.45f, 0.80f, 0.73f);
    private static readonly Color AxisColor = new(0.23f, 0.31f, 0.37f);

    private Vector2[][]? _points;
    private float _extent;
    private float _criticalRadius;
    private float _planetRadius;
    private float _minimumDysonRadius;
    private float _maximumDysonRadius;

    private const int CircleSegments = 96;
    private static readonly Vector2[] UnitCircle = BuildUnitCircle();

    internal void SetPoints(Vector2[][]? starTrajectories, float criticalRadius, float planetRadius, float minimumDysonRadius, float maximumDysonRadius)
    {
        _points = starTrajectories;
        _criticalRadius = criticalRadius;
        _planetRadius = planetRadius;
        _minimumDysonRadius = minimumDysonRadius;
        _maximumDysonRadius = maximumDysonRadius;

        // The extent starts from the radii so the circles fit even before any point is seen. Each
        // point raises it by its larger absolute coordinate, a box half-width rather than a
        // distance: for example, (3, -5) lifts an extent of 4 to 5.
        float extent = Mathf.Max(planetRadius, criticalRadius, maximumDysonRadius);
        if (starTrajectories is not null)
        {
            for (int b = 0; b < starTrajectories.Length; b++)
            {
                // Null inner arrays are skipped here and again when drawing.
                if (starTrajectories[b] is null) continue;
                foreach (var p in starTrajectories[b]) extent = Mathf.Max(extent, Mathf.Abs(p.x), Mathf.Abs(p.y));
            }
        }
        _extent = extent;
        // Only flags the mesh for rebuilding; the drawing itself happens in OnPopulateMesh.
        SetVerticesDirty();
    }

    /// <summary>Ratio-scaled star loops about one shared center.</summary>
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        // With no trajectories the mesh stays empty even if radii were set. The extent check also
        // keeps the division on the next lines from dividing by zero.
        if (_points is not { Length: > 0 } || _extent <= 0) return;
        var rect = rectTransform.rect;
        // Example: a 400×300 rect with an extent of 10 gives scale = 0.45 × 300 / 10 = 13.5 px per
        // unit, so the farthest point lands 135 px from the center and leaves a margin.
        float scale = 0.45f * Mathf.Min(rect.width, rect.height) / _extent;
        var center = rect.center;
        // The axes span the full rect at 1 px thick, since Line takes a half-width.
        Line(mesh, new Vector2(rect.xMin, center.y), new Vector2(rect.xMax, center.y), 0.5f, AxisColor);
        Line(mesh, new Vector2(center.x, rect.yMin), new Vector2(center.x, rect.yMax), 0.5f, AxisColor);

        Circle(mesh, center, _minimumDysonRadius * scale, DysonColor);
        Circle(mesh, center, _maximumDysonRadius * scale, DysonColor);
        Circle(mesh, center, _criticalRadius * scale, CriticalColor);
        Circle(mesh, center, _planetRadius * scale, PlanetColor);

        for (int b = 0; b < _points.Length; b++)
        {
            var orbit = _points[b];
            if (orbit is null || orbit.Length == 0) continue;
            var hue = Color.Lerp(ColorFor(b), Color.white, 0.37f);
            // Points use the same units as the radii and are scaled before being offset to the
            // rect center, so the trajectories and circles share one origin.
            var last = orbit[0] * scale + center;
            var start = last;
            for (int i = 1; i < orbit.Length; i++)
            {
                var next = orbit[i] * scale + center;
                Line(mesh, last, next, 1.1f, hue);
                last = next;
            }

            // The start marker is a bar 6.2 px long and 6.2 px thick, lightened a further 48%
            // toward white so it stands out from its own line.
            Line(mesh, start - Vector2.right * 3.1f, start + Vector2.right * 3.1f, 3.1f, Color.Lerp(hue, Color.white, 0.48f));
        }

        Line(mesh, center - Vector2.right * 4, center + Vector2.right * 4, 1.25f, PlanetColor);
        Line(mesh, center - Vector2.up * 4, center + Vector2.up * 4, 1.25f, PlanetColor);
    }

    private static Vector2[] BuildUnitCircle()
    {
        // One extra point is kept so the last point, at angle 2π, meets the first and closes the
        // loop without wrapping indices.
        var points = new Vector2[CircleSegments + 1];
        for (int i = 0; i <= CircleSegments; i++)
        {
            float angle = 2f * Mathf.PI * i / CircleSegments;
            points[i] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
        }
        return points;
    }

    /// <summary>
    /// A zero radius makes every segment degenerate, and Line skips those, so nothing is drawn.
    /// </summary>
    private static void Circle(VertexHelper mesh, Vector2 center, float radius, Color32 tint)
    {
        var last = center + UnitCircle[0] * radius;
        for (int i = 1; i <= CircleSegments; i++)
        {
            var next = center + UnitCircle[i] * radius;
            Line(mesh, last, next, 0.8f, tint);
            last = next;
        }
    }

    private static void Line(VertexHelper mesh, Vector2 start, Vector2 end, float halfWidth, Color32 tint)
    {
        var direction = end - start;
        // Very short segments are dropped so that a zero direction is never normalized into an
        // invalid normal.
        if (direction.sqrMagnitude < 0.0001f) return;
        // The perpendicular is scaled to halfWidth, so the drawn thickness is twice the argument.
        var normal = new Vector2(-direction.y, direction.x).normalized * halfWidth;
        // Indices are taken relative to the current count because the mesh collects quads from
        // many calls.
        int first = mesh.currentVertCount;
        mesh.AddVert(start - normal, tint, Vector2.zero);
        mesh.AddVert(start + normal, tint, Vector2.zero);
        mesh.AddVert(end + normal, tint, Vector2.zero);
        mesh.AddVert(end - normal, tint, Vector2.zero);
        // The quad is split into two triangles along the diagonal from first to first + 2.
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }
}
