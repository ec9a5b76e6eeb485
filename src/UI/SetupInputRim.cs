/*
 * Draws a hollow rectangular frame in the graphic's colour, made of four quads inside the
 * pixel-adjusted rect. The horizontal strips cover the corners and the vertical strips fill only
 * the span between them.
 */
using UnityEngine;
using UnityEngine.UI;

namespace TitanWorlds.UI;

/// <summary>
/// A pointer-transparent border drawn above an owner-clipped input fill and
/// below its scissored text. Edge coordinates are clamped for narrow fields.
/// </summary>
sealed class SetupInputRim : MaskableGraphic
{
    protected override void OnPopulateMesh(VertexHelper mesh)
    {
        mesh.Clear();
        var r = GetPixelAdjustedRect();
        // The border is 1 unit wide but at most half the shorter side. For a rect 1.5 high the
        // width is 0.75, so the two horizontal strips meet exactly and the side strips become
        // empty.
        float width = Mathf.Min(1F, 0.5F * Mathf.Min(r.width, r.height));
        // A rect with zero or negative size draws nothing.
        if (width <= 0F) return;
        Color32 tint = color;

        void Strip(float left, float bottom, float right, float top)
        {
            // Empty or inverted strips are skipped, which keeps very narrow fields from producing
            // degenerate quads.
            if (left >= right || bottom >= top) return;
            int baseVertex = mesh.currentVertCount;
            mesh.AddVert(new Vector2(left, bottom), tint, Vector2.zero);
            mesh.AddVert(new Vector2(left, top), tint, Vector2.zero);
            mesh.AddVert(new Vector2(right, top), tint, Vector2.zero);
            mesh.AddVert(new Vector2(right, bottom), tint, Vector2.zero);
            mesh.AddTriangle(baseVertex, baseVertex + 1, baseVertex + 2);
            mesh.AddTriangle(baseVertex, baseVertex + 2, baseVertex + 3);
        }

        // The side strips start and stop at the horizontal strips' inner edges, so no corner is
        // drawn twice.
        Strip(r.xMin, r.yMin, r.xMax, r.yMin + width);
        Strip(r.xMin, r.yMax - width, r.xMax, r.yMax);
        Strip(r.xMin, r.yMin + width, r.xMin + width, r.yMax - width);
        Strip(r.xMax - width, r.yMin + width, r.xMax, r.yMax - width);
    }
}
