/*
 * Draws a rhythm slider's track as a custom UI mesh. SetPath compares each incoming cue with
 * cached state and marks vertices dirty only when progress, geometry or repeat flags change.
 * Geometry changes go through BuildPath, which scales the normalized path to 1920x1080 reference
 * units and accumulates arc-length distances. OnPopulateMesh then emits seven-vertex cross
 * sections along the part of the track still ahead of the ball and stitches each to the previous
 * one. It also adds rounded caps at unconsumed ends and an arrow at the next reversal, and Add
 * maps every point into the RectTransform with y pointing down.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class RhythmSliderTrackGraphic : MaskableGraphic
{
    private const int CapSegments = 32;
    private const int MaximumRepeats = 32;
    private const int CrossSectionVertexCount = 7;
    private const int CrossSectionBandCount = 6;
    private const float MinimumScale = 0.001f;
    private const float MinimumSegmentLength = 0.01f;
    private const float BorderWidth = 2.5f;
    private const float FeatherPixels = 1.25f;
    private const float TraversalFadePixels = 30f;
    private const float ArrowLength = 32f;
    private const float ArrowHalfWidth = 16f;
    private const float FillOpacity = 0.15f;
    private const float EdgeOpacity = 0.96f;
    private static readonly Color LaneNavy = new Color(0.025f, 0.045f, 0.12f, 1f);
    private static readonly Color PaleNeon = new Color(0.84f, 0.96f, 1f, 1f);

    // Retained for Unity serialization compatibility; rendering does not use textures.
    public Sprite stripSprite;

    /// <summary>
    /// Full track thickness in 1920x1080 reference units; half goes to each side of the path, and
    /// zero or less suppresses the mesh.
    /// </summary>
    public float width = 153.96751f;
    public float repeatLength = 128f;
    private RhythmPathPoint[] source;
    private Vector2[] points;
    private float[] distances;
    private int repeatCount;
    /// <summary>
    /// Fixed buffer sized to the repeat cap; only the first repeatCount entries carry state and the
    /// rest stay false.
    /// </summary>
    private readonly bool[] repeatCollected = new bool[MaximumRepeats];
    private Vector2 head;
    private Vector2 control;
    private Vector2 tail;
    /// <summary>
    /// Sentinel start value so the first cue seen counts as a new cue, unless its Id happens to
    /// equal int.MinValue.
    /// </summary>
    private int cueId = int.MinValue;
    /// <summary>
    /// Overall ball progress in 0..1 across every pass over the path, reversals included.
    /// </summary>
    private float globalProgress;
    private bool traversalStarted;
    private Color tint = Color.cyan;
    private float revealAlpha = 1f;
    /// <summary>
    /// Rect captured per mesh build; Add uses it to map reference units into local space.
    /// </summary>
    private Rect bounds;
    /// <summary>
    /// Only meaningful during OnPopulateMesh, which stores the helper here so the drawing helpers
    /// can append vertices and triangles to it.
    /// </summary>
    private VertexHelper mesh;

    public void SetEnergy(float value)
    {
    }

    public void SetTint(Color value)
    {
        if (tint == value) return;
        tint = value;
        SetVerticesDirty();
    }

    public void SetReveal(float alpha)
    {
        alpha = Mathf.Clamp01(alpha);
        // Approximate comparison avoids a rebuild for tiny float changes; reaching zero makes
        // OnPopulateMesh emit nothing.
        if (Mathf.Approximately(revealAlpha, alpha)) return;
        revealAlpha = alpha;
        SetVerticesDirty();
    }

    public void SetPath(RhythmCueView cue)
    {
        if (cue == null) return;
        // Clamped to the size of repeatCollected so the copy loops below cannot overrun it.
        int newRepeatCount = Mathf.Clamp(cue.Repeats, 0, MaximumRepeats);
        var newHead = new Vector2(cue.X, cue.Y);
        var newControl = new Vector2(cue.ControlX, cue.ControlY);
        var newTail = new Vector2(cue.EndX, cue.EndY);
        bool cueChanged = cueId != cue.Id;
        float clampedProgress = Mathf.Clamp01(cue.Progress);
        // Progress and start state only change which part of the track is drawn, so they trigger a
        // redraw without rebuilding the path.
        if (cueChanged || traversalStarted != cue.Started ||
            !Mathf.Approximately(globalProgress, clampedProgress))
        {
            traversalStarted = cue.Started;
            globalProgress = clampedProgress;
            SetVerticesDirty();
        }
        // The path array is compared by reference, so a different array rebuilds even with equal
        // contents, while the endpoint and control vectors are compared by value.
        bool geometryChanged = cueChanged || source != cue.Path ||
            head != newHead || control != newControl || tail != newTail;
        bool repeatCountChanged = cueChanged || repeatCount != newRepeatCount;

        if (geometryChanged)
        {
            // Cached values are updated before BuildPath so the next call compares against this
            // cue.
            cueId = cue.Id;
            source = cue.Path;
            head = newHead;
            control = newControl;
            tail = newTail;
            BuildPath(cue);
        }
        if (repeatCountChanged)
        {
            repeatCount = newRepeatCount;
            // A new count or cue invalidates all old flags; entries missing from the cue's array
            // stay false.
            Array.Clear(repeatCollected, 0, repeatCollected.Length);
            for (int i = 0;
                i < repeatCount && cue.RepeatCollected != null && i < cue.RepeatCollected.Length;
                i++)
                repeatCollected[i] = cue.RepeatCollected[i];
            SetVerticesDirty();
        }
        else if (repeatCount > 0 && cue.RepeatCollected != null)
        {
            // Same count: flags are updated in place, and a redraw happens only if one flipped.
            // Indices past the cue's array count as not collected.
            bool repeatStateChanged = false;
            for (int i = 0; i < repeatCount; i++)
            {
                bool collected = i < cue.RepeatCollected.Length && cue.RepeatCollected[i];
                if (repeatCollected[i] == collected) continue;
                repeatCollected[i] = collected;
                repeatStateChanged = true;
            }
            if (repeatStateChanged) SetVerticesDirty();
        }
    }

    protected override void Awake()
    {
        base.Awake();
        // The track is decorative, so it is excluded from UI raycasts and does not block input
        // behind it.
        raycastTarget = false;
        stripSprite = null;
    }

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        bounds = new Rect();
        mesh = helper;
        // A missing or too-short path, non-positive width or full transparency leaves the mesh
        // empty.
        if (points == null || points.Length < 2 || width <= 0f || revealAlpha <= 0f)
            return;
        bounds = rectTransform.rect;
        if (bounds.width <= 0f || bounds.height <= 0f)
            return;

        float halfWidth = width * 0.5f;
        float borderWidth = Mathf.Min(BorderWidth, halfWidth);
        // Feather is FeatherPixels on screen, in reference units: 1.25 when the rect is 1920 wide, 2.5 at 960.
        float feather = FeatherPixels * 1920f / bounds.width;
        // The edge colour leans toward the pale neon and the fill toward dark navy, and both
        // alphas are scaled by revealAlpha.
        var lineColor = Color.Lerp(tint, PaleNeon, 0.58f);
        lineColor.a = EdgeOpacity * revealAlpha;
        var fillColor = Color.Lerp(LaneNavy, tint, 0.16f);
        fillColor.a = FillOpacity * revealAlpha;
        var clear = WithAlpha(lineColor, 0f);

        bool forwardTraversal = true;
        float rangeStart = 0f, rangeEnd = 1f, ballPathProgress = 0f;
        // Trimming starts only once the ball has moved; before that the whole track from 0 to 1 is
        // drawn.
        bool useRange = traversalStarted && globalProgress > 0f;
        if (useRange)
        {
            // Each repeat adds one pass: even passes run start to end and odd passes run back.
            // With repeatCount 2 there are 3 passes, and globalProgress 0.5 gives pass 1 with
            // local 0.5. That is a backward pass with the ball at 0.5, so only 0..0.5 remains.
            // Progress 1 is pinned to the last pass at local 1.
            int intervals = Mathf.Max(1, repeatCount + 1);
            int interval = globalProgress >= 1f ? intervals - 1
                : Mathf.Min(intervals - 1, Mathf.FloorToInt(globalProgress * intervals));
            float local = globalProgress >= 1f ? 1f : globalProgress * intervals - interval;
            forwardTraversal = interval % 2 == 0;
            ballPathProgress = forwardTraversal ? local : 1f - local;
            // The drawn range is the part still ahead of the ball: from the ball to the end going
            // forward, from the start to the ball going back.
            rangeStart = forwardTraversal ? ballPathProgress : 0f;
            rangeEnd = forwardTraversal ? 1f : ballPathProgress;
        }
        // The last cumulative distance is the full path length in reference units.
        float totalPathLength = distances != null && distances.Length > 1
            ? distances[distances.Length - 1] : 0f;
        float rangeStartDistance = rangeStart * totalPathLength;
        float rangeEndDistance = rangeEnd * totalPathLength;
        // Range ends usually fall between polyline vertices, so they are sampled, and the
        // endpoints of the segment containing them give their direction.
        GetPathNeighbors(rangeStartDistance, out var startBefore, out var startAfter);
        var start = SamplePath(rangeStart);
        AddPathSection(start, startBefore, startAfter, rangeStart, ballPathProgress,
            forwardTraversal, useRange, totalPathLength,
            halfWidth, lineColor, fillColor, feather, clear);
        for (int i = 1; i < points.Length - 1; i++)
        {
            // Strict comparisons skip vertices at or outside the range ends, which already have
            // sampled sections.
            if (distances[i] <= rangeStartDistance || distances[i] >= rangeEndDistance)
                continue;
            float pathProgress = distances[i] / totalPathLength;
            AddPathSection(points[i], points[i - 1], points[i + 1], pathProgress, ballPathProgress,
                forwardTraversal, useRange, totalPathLength,
                halfWidth, lineColor, fillColor, feather, clear);
        }
        GetPathNeighbors(rangeEndDistance, out var endBefore, out var endAfter);
        var end = SamplePath(rangeEnd);
        AddPathSection(end, endBefore, endAfter, rangeEnd, ballPathProgress,
            forwardTraversal, useRange, totalPathLength,
            halfWidth, lineColor, fillColor, feather, clear);

        // The end the ball is heading toward keeps its rounded cap; the other end is the cut at
        // the ball and gets none.
        bool drawFullStartCap = !useRange || !forwardTraversal;
        bool drawFullEndCap = !useRange || forwardTraversal;
        if (drawFullStartCap)
            DrawCap(points[0], (points[1] - points[0]).normalized, true,
                halfWidth, borderWidth, feather, fillColor, lineColor, clear);
        if (drawFullEndCap)
            DrawCap(points[points.Length - 1], (points[points.Length - 1] - points[points.Length - 2]).normalized, false,
                halfWidth, borderWidth, feather, fillColor, lineColor, clear);

        if (repeatCount > 0 && globalProgress < 1f)
        {
            // intervalIndex is the number of the next reversal, since pass k ends with reversal
            // k+1. With 2 repeats, progress 0.5 is in pass 1, so reversal 2 at the path start gets
            // the arrow; from 2/3 on no reversal remains.
            int intervals = repeatCount + 1;
            int intervalIndex = traversalStarted
                ? Mathf.FloorToInt(globalProgress * intervals) + 1 : 1;
            if (intervalIndex <= repeatCount) DrawReverseArrow(intervalIndex);
        }
    }

    /// <summary>
    /// Appends one cross section across the path at point, oriented by its neighbours, and joins it
    /// to the section appended just before it.
    /// </summary>
    private void AddPathSection(Vector2 point, Vector2 before, Vector2 after,
        float pathProgress, float ballPathProgress, bool forwardTraversal,
        bool consumeTrack, float totalLength,
        float halfWidth, Color edge, Color fill, float feather, Color clear)
    {
        var incoming = (point - before).normalized;
        var outgoing = (after - point).normalized;
        // The outgoing direction is preferred. When after coincides with point it falls back to
        // incoming, and if both are degenerate the section is skipped.
        var tangent = outgoing.sqrMagnitude > MinimumScale ? outgoing : incoming;
        if (tangent.sqrMagnitude <= MinimumScale) return;
        float outerHalf = halfWidth;
        float borderWidth = Mathf.Min(BorderWidth, outerHalf);
        float innerHalf = outerHalf - borderWidth;
        var normal = new Vector2(-tangent.y, tangent.x);
        float trailingAlpha = 1f;
        if (consumeTrack)
        {
            // consumedDistance is how far ahead of the ball this section lies, and alpha eases
            // from 0 at the ball to 1 at 30 units ahead. Example: path length 1000, ball at 0.4,
            // section at 0.415 gives 15 units, which clamps to 0.5 and SmoothSteps to 0.5.
            float consumedDistance = forwardTraversal
                ? (pathProgress - ballPathProgress) * totalLength
                : (ballPathProgress - pathProgress) * totalLength;
            trailingAlpha = Mathf.SmoothStep(0f, 1f,
                Mathf.Clamp01(consumedDistance / TraversalFadePixels));
        }
        Color currentEdge = WithAlpha(edge, trailingAlpha);
        Color currentFill = WithAlpha(fill, trailingAlpha);
        Color currentClear = WithAlpha(clear, trailingAlpha);
        // Recorded before adding so ConnectSections can pair this section with the one seven
        // vertices earlier.
        int currentStart = mesh.currentVertCount;

        // Outer feather, outer edge, top border, top fill, bottom fill, bottom border, outer feather.
        Add(point - normal * (outerHalf + feather), currentClear);
        Add(point - normal * outerHalf, currentEdge);
        // Two vertices at the same spot, one with the edge colour and one with the fill colour,
        // give a hard step between border and fill instead of a gradient.
        Add(point - normal * innerHalf, currentEdge);
        Add(point - normal * innerHalf, currentFill);
        Add(point + normal * innerHalf, currentFill);
        Add(point + normal * outerHalf, currentEdge);
        Add(point + normal * (outerHalf + feather), currentClear);
        // The previous seven vertices are taken to be the prior section, so sections must be
        // appended back to back, with caps and arrows added afterward. The first section has
        // nothing to join.
        if (mesh.currentVertCount > CrossSectionVertexCount) ConnectSections(currentStart - CrossSectionVertexCount, currentStart);
    }

    /// <summary>
    /// Converts 0..1 progress to the point at that arc length by interpolating inside the segment
    /// found by FindUpperSample.
    /// </summary>
    private Vector2 SamplePath(float progress)
    {
        if (points == null || points.Length < 2) return Vector2.zero;
        float targetDistance = Mathf.Clamp01(progress) * distances[distances.Length - 1];
        int upper = FindUpperSample(targetDistance);
        int lower = upper - 1;
        float length = distances[upper] - distances[lower];
        // A segment shorter than MinimumScale returns its upper point to avoid dividing by near
        // zero.
        float segmentProgress = length <= MinimumScale
            ? 1f : (targetDistance - distances[lower]) / length;
        return Vector2.Lerp(points[lower], points[upper], segmentProgress);
    }

    /// <summary>
    /// Returns the endpoints of the segment holding the given distance, used as direction
    /// neighbours for sampled sections.
    /// </summary>
    private void GetPathNeighbors(float distance, out Vector2 before, out Vector2 after)
    {
        int upper = FindUpperSample(distance);
        before = points[upper - 1];
        after = points[upper];
    }

    /// <summary>
    /// Binary search over indices 1..Length-1 for the first vertex whose distance reaches the
    /// target, clamped to the last vertex; starting at 1 keeps upper-1 valid. With distances 0, 10,
    /// 25, a target of 12 gives 2 and a target of 0 gives 1.
    /// </summary>
    private int FindUpperSample(float targetDistance)
    {
        int lower = 1, upper = points.Length - 1;
        while (lower < upper)
        {
            int middle = (lower + upper) / 2;
            if (distances[middle] < targetDistance) lower = middle + 1;
            else upper = middle;
        }
        return lower;
    }

    private void BuildPath(RhythmCueView cue)
    {
        // Fewer than two normalized points clear the path so the track disappears.
        var sourcePath = RhythmSliderGeometry.GetPath(cue.Path);
        if (sourcePath == null || sourcePath.Length < 2)
        {
            points = Array.Empty<Vector2>();
            distances = Array.Empty<float>();
            SetVerticesDirty();
            return;
        }
        // Arrays are reused when the point count matches, avoiding a new allocation per path.
        if (points == null || points.Length != sourcePath.Length)
            points = new Vector2[sourcePath.Length];
        if (distances == null || distances.Length != sourcePath.Length)
            distances = new float[sourcePath.Length];
        for (int i = 0; i < sourcePath.Length; i++)
        {
            // Normalized x and y are scaled to 1920x1080 reference units so distances and widths
            // share one scale; Add maps them back into the rect.
            points[i] = new Vector2(sourcePath[i].x * 1920f, sourcePath[i].y * 1080f);
            distances[i] = i == 0 ? 0f : distances[i - 1] + Vector2.Distance(points[i - 1], points[i]);
        }
        // A path whose total length is at most MinimumSegmentLength is dropped, so OnPopulateMesh
        // returns early instead of dividing by that length.
        if (distances[distances.Length - 1] <= MinimumSegmentLength)
        {
            points = Array.Empty<Vector2>();
            distances = Array.Empty<float>();
        }
        SetVerticesDirty();
    }

    private float FindPathProgress(Vector2 target, float expectedProgress, bool searchEntirePath)
    {
        if (points == null || points.Length < 2) return expectedProgress;
        float totalLength = distances[distances.Length - 1];
        if (totalLength <= MinimumSegmentLength) return expectedProgress;
        float bestDistance = float.MaxValue;
        float bestProgress = expectedProgress;
        int expectedSegment = FindUpperSample(Mathf.Clamp01(expectedProgress) * totalLength) - 1;
        int first = searchEntirePath ? 0 : Mathf.Max(0, expectedSegment - 2);
        int last = searchEntirePath ? points.Length - 2 : Mathf.Min(points.Length - 2, expectedSegment + 2);
        for (int i = first; i <= last; i++)
        {
            var start = points[i];
            var direction = points[i + 1] - start;
            float lengthSquared = direction.sqrMagnitude;
            float amount = lengthSquared <= MinimumScale
                ? 0f : Mathf.Clamp01(Vector2.Dot(target - start, direction) / lengthSquared);
            var closest = start + direction * amount;
            float distanceSquared = (target - closest).sqrMagnitude;
            if (distanceSquared >= bestDistance) continue;
            bestDistance = distanceSquared;
            bestProgress = Mathf.Lerp(distances[i], distances[i + 1], amount) / totalLength;
        }
        return bestProgress;
    }

    /// <summary>
    /// Draws a half disc of 33 spokes sweeping from one side of the path through the outward
    /// direction to the other, made of a fill fan, a border ring and a feather. Each spoke adds
    /// four vertices: fill and edge at the inner radius, edge at the outer radius, and clear past
    /// the feather. Spoke i therefore starts at first + 1 + 4i, after the centre vertex.
    /// </summary>
    private void DrawCap(Vector2 center, Vector2 tangent, bool atStart,
        float radius, float border, float feather, Color fill, Color edge, Color clear)
    {
        if (tangent.sqrMagnitude <= MinimumScale) return;
        var outward = atStart ? -tangent : tangent;
        var normal = new Vector2(-outward.y, outward.x);
        int first = mesh.currentVertCount;
        Add(center, fill);
        for (int i = 0; i <= CapSegments; i++)
        {
            float angle = -Mathf.PI * 0.5f + Mathf.PI * i / CapSegments;
            var direction = outward * Mathf.Cos(angle) + normal * Mathf.Sin(angle);
            Add(center + direction * Mathf.Max(0f, radius - border), fill);
            Add(center + direction * Mathf.Max(0f, radius - border), edge);
            Add(center + direction * radius, edge);
            Add(center + direction * (radius + feather), clear);
            if (i == 0) continue;
            int previous = first + 1 + (i - 1) * 4;
            int current = previous + 4;
            mesh.AddTriangle(first, previous, current);
            // Band 0 is a zero-width strip between coincident fill and edge vertices, band 1 is
            // the border and band 2 the feather fade.
            for (int band = 0; band < 3; band++)
                ConnectPair(previous + band, current + band);
        }
    }

    /// <summary>
    /// Odd reversal numbers happen at the path end and even ones at the start. The tip sits on that
    /// endpoint and the base lies 32 units beyond it, outside the path, so the 32-unit-wide
    /// triangle points back into the track.
    /// </summary>
    private void DrawReverseArrow(int repeat)
    {
        if (points == null || points.Length < 2) return;
        bool atEnd = (repeat & 1) != 0;
        var end = atEnd ? points[points.Length - 1] : points[0];
        var tangent = atEnd
            ? (points[points.Length - 1] - points[points.Length - 2]).normalized
            : (points[1] - points[0]).normalized;
        if (tangent.sqrMagnitude <= MinimumScale) return;
        var backward = atEnd ? -tangent : tangent;
        var tip = end;
        var baseCenter = end - backward * ArrowLength;
        var normal = new Vector2(-backward.y, backward.x) * ArrowHalfWidth;
        var color = WithAlpha(Color.Lerp(tint, PaleNeon, 0.5f), revealAlpha);
        DrawTriangle(tip, baseCenter + normal, baseCenter - normal, color);
    }

    private void DrawTriangle(Vector2 tip, Vector2 leftBase, Vector2 rightBase, Color fill)
    {
        int first = mesh.currentVertCount;
        Add(tip, fill);
        Add(leftBase, fill);
        Add(rightBase, fill);
        mesh.AddTriangle(first, first + 1, first + 2);
    }

    /// <summary>
    /// Maps reference units into the rect: x 0..1920 spans xMin..xMax and y 0..1080 runs from yMax
    /// down to yMin, so (960, 540) lands at the rect centre. Vertex colour is multiplied by the
    /// Graphic's color.
    /// </summary>
    private void Add(Vector2 point, Color vertexColor)
    {
        var vertex = UIVertex.simpleVert;
        vertex.position = new Vector3(
            bounds.xMin + point.x / 1920f * bounds.width,
            bounds.yMax - point.y / 1080f * bounds.height,
            0f);
        vertex.color = vertexColor * color;
        mesh.AddVert(vertex);
    }

    private void ConnectSections(int previousStart, int currentStart)
    {
        // Skips the join if either section is not fully present in the mesh.
        if (previousStart < 0 || previousStart + CrossSectionVertexCount > mesh.currentVertCount
            || currentStart + CrossSectionVertexCount > mesh.currentVertCount)
            return;
        for (int band = 0; band < CrossSectionBandCount; band++)
            ConnectPair(previousStart + band, currentStart + band);
    }

    /// <summary>
    /// Builds a quad from two triangles between vertices previous, previous+1 on one strip and
    /// current, current+1 on the next.
    /// </summary>
    private void ConnectPair(int previous, int current)
    {
        mesh.AddTriangle(previous, current, current + 1);
        mesh.AddTriangle(previous, current + 1, previous + 1);
    }

    /// <summary>
    /// Scales the existing alpha rather than replacing it, so already faded colours fade further.
    /// </summary>
    private static Color WithAlpha(Color value, float alpha)
    {
        value.a *= alpha;
        return value;
    }
}
