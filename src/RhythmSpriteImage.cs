/*
 * Extends the UI Image so it still draws when no sprite is assigned. With a sprite or override
 * sprite the stock Image mesh is used. Otherwise OnPopulateMesh builds the shape chosen by
 * fallbackShape from triangle fans (Fill, Shield) and two-colour strips between radii (Band,
 * Ring), centred on the rect and sized to its shorter side. Most edges fade to transparent over
 * about one screen pixel, measured by FeatherInLocalUnits from the current canvas scale.
 */
using UnityEngine;
using UnityEngine.UI;

[AddComponentMenu("UI/Rhythm Sprite Image")]
public sealed class RhythmSpriteImage : Image
{
    public enum FallbackShape
    {
        Disc,
        Ring,
        Diamond,
        ArcaneDisc,
        ArcaneSeal,
        SoftHalo,
        ArcaneOrb,
        Shield,
        BorderedDisc,
    }

    private const int CircleSegments = 128;
    private const int DiamondSegments = 4;
    private const float FeatherPixels = 1f;
    private const float MinimumScale = 0.001f;
    private const float FullTurn = Mathf.PI * 2f;
    private const float ShieldShoulder = 0.72f;
    private const float ShieldTop = 0.8f;
    private const float ShieldWaist = 0.56f;
    private const float ShieldWaistHeight = 0.12f;
    private static readonly Color PaleRim = new Color(0.96f, 0.98f, 1f, 1f);

    public FallbackShape fallbackShape;
    /// <summary>
    /// Thickness in local units of the Ring outline and of the rim on BorderedDisc and ArcaneOrb;
    /// negative values are treated as zero.
    /// </summary>
    public float ringWidth = 4f;

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        // Imported artwork is drawn by Unity's native sprite renderer.
        if (sprite != null || overrideSprite != null)
        {
            base.OnPopulateMesh(helper);
            return;
        }

        helper.Clear();
        var rect = rectTransform.rect;
        var center = rect.center;
        float feather = FeatherInLocalUnits();
        // The radius leaves room for the feather inside the rect: a 100x60 rect with a 0.5 feather
        // gives 29.5.
        float outer = Mathf.Max(0f, Mathf.Min(rect.width, rect.height) * 0.5f - feather);
        if (outer <= 0f) return;

        // These two shapes have no fallback geometry and leave the mesh empty.
        if (fallbackShape == FallbackShape.ArcaneSeal ||
            fallbackShape == FallbackShape.SoftHalo)
            return;

        if (fallbackShape == FallbackShape.Ring)
        {
            Ring(helper, center, outer, Mathf.Max(0f, ringWidth), feather, color);
            return;
        }
        if (fallbackShape == FallbackShape.Shield)
        {
            Shield(helper, center, outer, color);
            return;
        }
        if (fallbackShape == FallbackShape.BorderedDisc ||
            fallbackShape == FallbackShape.ArcaneOrb)
        {
            float lineWidth = Mathf.Max(0f, ringWidth);
            float inner = Mathf.Max(0f, outer - lineWidth);
            // The rim keeps its own RGB but inherits the image's alpha.
            var white = PaleRim;
            white.a *= color.a;
            Fill(helper, center, inner, color, CircleSegments);
            Band(helper, center, inner, outer, white, white, CircleSegments);
            Band(helper, center, outer, outer + feather, white, Clear(white), CircleSegments);
            return;
        }

        // Diamond reuses the circle code with four spokes; because Direction starts at the top,
        // its corners are top, left, bottom and right.
        int segments = fallbackShape == FallbackShape.Diamond
            ? DiamondSegments : CircleSegments;
        Fill(helper, center, outer, color, segments);
        Band(helper, center, outer, outer + feather, color, Clear(color), segments);
    }

    private static void Shield(VertexHelper helper, Vector2 center, float radius, Color tint)
    {
        // Unit outline, top edge at 0.8 and point at -1, scaled by radius and filled as a fan from
        // the centre; this shape gets no feather.
        var profile = new[]
        {
            new Vector2(-ShieldShoulder, ShieldTop),
            new Vector2(ShieldShoulder, ShieldTop),
            new Vector2(ShieldWaist, -ShieldWaistHeight),
            new Vector2(0f, -1f),
            new Vector2(-ShieldWaist, -ShieldWaistHeight),
        };
        int start = helper.currentVertCount;
        Add(helper, center, tint);
        foreach (var vertex in profile) Add(helper, center + vertex * radius, tint);
        for (int i = 0; i < profile.Length; i++)
            helper.AddTriangle(start, start + 1 + i, start + 1 + ((i + 1) % profile.Length));
    }

    /// <summary>
    /// Fan with segments+1 rim vertices; the last repeats the first angle to close the loop.
    /// </summary>
    private static void Fill(VertexHelper helper, Vector2 center, float radius,
        Color tint, int segments)
    {
        int start = helper.currentVertCount;
        Add(helper, center, tint);
        for (int i = 0; i <= segments; i++)
        {
            Add(helper, center + Direction(i, segments) * radius, tint);
            if (i > 0) helper.AddTriangle(start, start + i, start + i + 1);
        }
    }

    /// <summary>
    /// Strip of inner/outer vertex pairs whose colour can differ across the band, which is how
    /// feathers fade.
    /// </summary>
    private static void Band(VertexHelper helper, Vector2 center, float inner, float outer,
        Color inside, Color outside, int segments = CircleSegments)
    {
        int start = helper.currentVertCount;
        for (int i = 0; i <= segments; i++)
        {
            var direction = Direction(i, segments);
            Add(helper, center + direction * inner, inside);
            Add(helper, center + direction * outer, outside);
            if (i > 0) Connect(helper, start + (i - 1) * 2, start + i * 2);
        }
    }

    /// <summary>
    /// Solid annulus feathered on both sides: it fades in below inner, is solid from inner to
    /// outer, and fades out above outer.
    /// </summary>
    private static void Ring(VertexHelper helper, Vector2 center,
        float outer, float width, float feather, Color tint)
    {
        float inner = Mathf.Max(0f, outer - width);
        var clear = Clear(tint);
        Band(helper, center, Mathf.Max(0f, inner - feather), inner,
            clear, tint, CircleSegments);
        Band(helper, center, inner, outer, tint, tint, CircleSegments);
        Band(helper, center, outer, outer + feather, tint, clear, CircleSegments);
    }

    private float FeatherInLocalUnits()
    {
        // Overlay canvases convert with a null camera, other render modes with the canvas world
        // camera.
        var eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
            ? canvas.worldCamera : null;
        var origin = RectTransformUtility.WorldToScreenPoint(
            eventCamera, rectTransform.TransformPoint(Vector3.zero));
        var unit = RectTransformUtility.WorldToScreenPoint(
            eventCamera, rectTransform.TransformPoint(Vector3.right));
        // Measures the screen distance covered by one local unit along x and divides one pixel by
        // it, so 2 pixels per unit gives 0.5. The floor avoids division by zero when the rect
        // collapses.
        return FeatherPixels / Mathf.Max(MinimumScale, Vector2.Distance(origin, unit));
    }
    private static Color Clear(Color tint) { tint.a = 0f; return tint; }

    /// <summary>
    /// Angles start at the top (90 degrees) and advance counterclockwise; an index equal to
    /// segments returns to the start.
    /// </summary>
    private static Vector2 Direction(int index, int segments)
    {
        float angle = Mathf.PI * 0.5f + index * FullTurn / segments;
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
    }

    private static void Add(VertexHelper helper, Vector2 position, Color tint)
    {
        var vertex = UIVertex.simpleVert;
        vertex.position = position;
        vertex.color = tint;
        helper.AddVert(vertex);
    }

    private static void Connect(VertexHelper helper, int previous, int current)
    {
        helper.AddTriangle(previous, current, current + 1);
        helper.AddTriangle(previous, current + 1, previous + 1);
    }
}
