/*
 * Draws a rhythm-game hit circle or slider as procedural mesh geometry on one UI graphic, with a
 * helper that turns authored slider points into a spline you can look up by distance travelled.
 * Each frame, Present takes a cue snapshot and decides which parts are visible: head, approach
 * ring, tail, ball, follow circle, ticks, track and sequence number. It then positions the child
 * Images' rectangles in normalized board space. Those Images keep their GameObjects active, but
 * their sprites are cleared and the components disabled. OnPopulateMesh reads their world corners
 * and emits feathered discs and rings in their place. Bind and Hide move the reusable view between
 * cues, and the mesh is marked dirty only when a shape's kind, tint, visibility or placement
 * changes beyond a small threshold.
 */
using System;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Samples a uniform Catmull-Rom spline through the authored points and looks up positions by
/// travelled distance, so equal progress steps cover equal lengths along the curve.
/// </summary>
public static class RhythmSliderGeometry
{
    /// <summary>
    /// Each authored segment becomes 64 straight pieces. A path of n points yields (n-1)*64+1
    /// samples, so 3 points give 129.
    /// </summary>
    private const int SamplesPerSegment = 64;

    /// <summary>
    /// Sampled positions paired with running lengths: Distances[i] is the length from Points[0] to
    /// Points[i], so the last entry is the whole path length.
    /// </summary>
    private sealed class CachedPath
    {
        public RhythmPathPoint[] Points = null!;
        public float[] Distances = null!;
    }

    /// <summary>
    /// Keyed by array identity, so each authored array is sampled once and its entry goes away with
    /// the array. Replacing elements inside the same array does not rebuild the cached samples.
    /// </summary>
    private static readonly ConditionalWeakTable<RhythmPathPoint[], CachedPath> Paths = new ConditionalWeakTable<RhythmPathPoint[], CachedPath>();

    public static RhythmPathPoint[] GetPath(RhythmPathPoint[] authored)
    {
        // With fewer than two points there is no segment to sample, so callers get an empty array.
        if (authored == null || authored.Length < 2) return Array.Empty<RhythmPathPoint>();
        return Paths.GetValue(authored, Build).Points;
    }

    public static void SliderPoint(RhythmPathPoint[] authored, float progress, int repeats, out float x, out float y)
    {
        // The pass count is repeats+1 clamped to 1..3. Progress is split evenly across the passes,
        // and odd passes run backwards. Example: repeats 1 and progress 0.6 give index 1 and local
        // 0.2, which is reversed to 0.8.
        int cycles = Math.Max(1, Math.Min(3, repeats + 1));
        float bounded = Math.Max(0f, Math.Min(1f, progress));
        // At exactly 1 the floor would land one pass past the end, so the last pass is chosen
        // explicitly and held at its far end.
        int index = bounded >= 1f ? cycles - 1 : (int)Math.Floor(bounded * cycles);
        float local = bounded >= 1f ? 1f : bounded * cycles - index;
        if ((index & 1) != 0) local = 1f - local;
        Point(authored, local, out x, out y);
    }

    public static void Point(RhythmPathPoint[] authored, float progress, out float x, out float y)
    {
        // These defaults are returned unchanged when the path has fewer than two points.
        x = 0.5f;
        y = 0.47f;
        if (authored == null || authored.Length < 2) return;
        CachedPath path = Paths.GetValue(authored, Build);
        // Progress is clamped and scaled by the total length, so target is a distance along the
        // path, not a spline parameter.
        float target = Math.Max(0f, Math.Min(1f, progress)) * path.Distances[path.Distances.Length - 1];
        // Binary search for the first sample whose running distance reaches the target. Starting
        // low at 1 keeps low-1 a valid start for the bracketing piece; a target of 0 resolves to
        // sample 1.
        int low = 1;
        int high = path.Points.Length - 1;
        while (low < high)
        {
            int middle = (low + high) / 2;
            if (path.Distances[middle] < target) low = middle + 1;
            else high = middle;
        }

        float span = path.Distances[low] - path.Distances[low - 1];
        // Coincident samples give a near-zero span, and snapping to the later point avoids
        // dividing by it. A path whose points all coincide returns its second sample.
        float local = span <= 0.001f ? 1f : (target - path.Distances[low - 1]) / span;
        RhythmPathPoint first = path.Points[low - 1];
        RhythmPathPoint second = path.Points[low];
        x = first.x + (second.x - first.x) * local;
        y = first.y + (second.y - first.y) * local;
    }

    /// <summary>
    /// Evaluates each segment between authored points p1 and p2 using the neighbours p0 and p3. At
    /// the ends the missing neighbour is replaced by the end point itself, so the curve starts and
    /// finishes on the first and last authored points.
    /// </summary>
    private static CachedPath Build(RhythmPathPoint[] authored)
    {
        int sampleCount = (authored.Length - 1) * SamplesPerSegment;
        RhythmPathPoint[] points = new RhythmPathPoint[sampleCount + 1];
        float[] distances = new float[sampleCount + 1];
        // Sample 0 is a new point built from the first authored one, and its running distance is
        // zero.
        points[0] = Copy(authored[0]);
        distances[0] = 0f;
        int sample = 1;
        for (int segment = 0; segment < authored.Length - 1; segment++)
        {
            RhythmPathPoint p0 = authored[Math.Max(0, segment - 1)];
            RhythmPathPoint p1 = authored[segment];
            RhythmPathPoint p2 = authored[segment + 1];
            RhythmPathPoint p3 = authored[Math.Min(authored.Length - 1, segment + 2)];
            // Steps start at 1 because t=0 would repeat the previous segment's last sample.
            for (int step = 1; step <= SamplesPerSegment; step++)
            {
                float t = step / (float)SamplesPerSegment;
                float t2 = t * t, t3 = t2 * t;
                // Uniform Catmull-Rom polynomial. It yields p1 at t=0 and p2 at t=1, so every
                // authored point lies on the sampled path.
                RhythmPathPoint next = new RhythmPathPoint
                {
                    x = 0.5f * (2f * p1.x + (-p0.x + p2.x) * t + (2f * p0.x - 5f * p1.x + 4f * p2.x - p3.x) * t2 + (-p0.x + 3f * p1.x - 3f * p2.x + p3.x) * t3),
                    y = 0.5f * (2f * p1.y + (-p0.y + p2.y) * t + (2f * p0.y - 5f * p1.y + 4f * p2.y - p3.y) * t2 + (-p0.y + 3f * p1.y - 3f * p2.y + p3.y) * t3)
                };
                points[sample] = next;
                // Chord lengths between consecutive samples accumulate into the arc length; 64
                // pieces per segment keep this close to the curve's true length.
                distances[sample] = distances[sample - 1] + Distance(points[sample - 1], next);
                sample++;
            }
        }

        return new CachedPath { Points = points, Distances = distances };
    }

    private static RhythmPathPoint Copy(RhythmPathPoint point) { return new RhythmPathPoint { x = point.x, y = point.y }; }
    private static float Distance(RhythmPathPoint first, RhythmPathPoint last)
    {
        // Normalized coordinates are scaled to a 1920 by 1080 reference so horizontal and vertical
        // steps are measured in comparable pixels rather than counting a unit of x the same as a
        // unit of y.
        float dx = (last.x - first.x) * 1920f, dy = (last.y - first.y) * 1080f;
        return (float)Math.Sqrt(dx * dx + dy * dy);
    }
}

/// <summary>
/// One graphic whose mesh holds every shape of one cue; the child Images act only as placement
/// rectangles.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class RhythmNoteView : MaskableGraphic
{
    private const int UnboundId = int.MinValue;
    private const int CircleSlotCount = 6; // Head base/overlay, approach, tail, slider ball, follow circle.
    private const int ShapeSegmentCount = 64;
    /// <summary>
    /// Per angle, a ring emits inner feather, inner edge, outer edge and outer feather vertices.
    /// </summary>
    private const int RingVerticesPerStep = 4;
    private const int MaximumVisibleTicks = 5;
    private const float ApproachRadiusMultiplier = 3f;
    private const float ApproachRingFadeSeconds = 0.035f;
    private const float BallRadiusMultiplier = 0.75f;
    private const float NumberMinimumFontSize = 24f;
    private const float NumberMaximumFontSize = 58f;
    private const float SliderHeadFadeProgress = 0.12f;
    private const float ReverseIndicatorClearancePixels = 46f;
    private const float TickRadiusMultiplier = 0.075f;
    private const float ShapeLineWidthPixels = 2f;
    private const float TickLineWidthPixels = 1.35f;
    private const float EdgeFeatherPixels = 1.25f;
    /// <summary>
    /// A squared threshold of 0.25 canvas units. Position and size changes below it are ignored by
    /// Place, so the mesh is not rebuilt.
    /// </summary>
    private const float DirtyPositionThresholdSquared = 0.0625f;

    private static readonly Color Violet = new Color(0.66f, 0.40f, 1.00f, 1f);
    private static readonly Color Cyan = new Color(0.20f, 0.86f, 1.00f, 1f);
    private static readonly Color White = new Color(0.97f, 0.99f, 1f, 1f);
    private enum ShapeKind : int { Disc, Ring, TickRing }
    /// <summary>
    /// The drawn kind, tint and visibility for one Image. The corners array is a reusable buffer
    /// for GetWorldCorners, so drawing does not allocate per frame.
    /// </summary>
    private struct ShapeSlot { public Image image; public ShapeKind kind; public Color tint; public bool visible; public Vector3[] corners; }

    public RhythmSliderTrackGraphic trackBack;
    public RhythmSliderTrackGraphic trackFill;
    public Image headBase;
    public Image headOverlay;
    [Tooltip("Legacy serialized compatibility only. Runtime rendering always uses procedural geometry.")]
    public bool headSpriteIncludesOverlay;
    public TMP_Text number;
    public Image approachRing;
    public Image tail;
    public Image sliderBall;
    public Image followCircle;
    public Image parryIcon;
    public Image[] ticks = Array.Empty<Image>();
    [Header("Legacy decoration references (always hidden)")]
    public Image energyHalo;
    public Image runeOrbit;
    public Image innerRing;
    public Image ballEnergy;
    public Image parryBadge;

    /// <summary>
    /// Slots 0 to 5 are the fixed circle parts in SetupProceduralImages order, and slots from 6 on
    /// hold the ticks. The array is allocated once, so its size follows ticks.Length at first use.
    /// </summary>
    private ShapeSlot[] shapes;
    private int boundId = UnboundId;
    private RectTransform board;
    private Image numberBackground;
    /// <summary>
    /// The last sequence number written to the label. Bind resets it so a new cue always rewrites
    /// the text.
    /// </summary>
    private int shownSequence = UnboundId;
    private bool numberPrepared;
    public bool IsBound { get { return boundId != UnboundId; } }
    public bool IsDefeatFalling { get { return false; } }
    /// <summary>
    /// A view is free for a new cue exactly when no cue id is bound.
    /// </summary>
    public bool IsAvailable { get { return !IsBound; } }
    public int CueId { get { return boundId; } }

    protected override void Awake()
    {
        // Ensures a CanvasRenderer exists before the base Graphic initializes.
        if (GetComponent<CanvasRenderer>() == null) gameObject.AddComponent<CanvasRenderer>();
        base.Awake();
        raycastTarget = false;
        color = Color.white;
        // The view's own rect is the board that all normalized positions map into.
        board = (RectTransform)transform;
        EnsureProceduralImages();
        PrepareNumber();
        HideLegacyDecoration();
    }

    /// <summary>
    /// Resets per-cue state and turns every shape off. The next Present turns the needed ones back
    /// on, so a reused view never shows the previous cue's parts.
    /// </summary>
    public void Bind(int cueId)
    {
        EnsureProceduralImages();
        boundId = cueId;
        shownSequence = UnboundId;
        if (!gameObject.activeSelf) gameObject.SetActive(true);
        SetupProceduralImages();
        HideLegacyDecoration();
        for (int i = 0; i < shapes.Length; i++) SetShape(shapes[i].image, shapes[i].kind, shapes[i].tint, false);
    }

    public bool BeginDefeatFall(float restoredAlpha) { return false; }
    public bool AdvanceDefeatFall(float deltaTime) { return false; }

    /// <summary>
    /// Unbinds and deactivates the object. Shapes are marked hidden first, so a later Bind starts
    /// from an empty mesh.
    /// </summary>
    public void Hide()
    {
        EnsureProceduralImages();
        boundId = UnboundId;
        for (int i = 0; i < shapes.Length; i++) SetShape(shapes[i].image, shapes[i].kind, shapes[i].tint, false);
        // The number is not a shape slot, so it is hidden separately.
        if (number != null && number.gameObject.activeSelf) number.gameObject.SetActive(false);
        if (gameObject.activeSelf) gameObject.SetActive(false);
    }

    public void Present(RhythmCueView cue) { Present(cue, new Vector2(-1f, -1f), 0f, 0f); }

    public void Present(RhythmCueView cue, Vector2 normalizedPointer, float visualTime, float deltaTime)
    {
        EnsureProceduralImages();
        PrepareNumber();
        if (cue == null) { Hide(); return; }
        // A different cue id causes a rebind, which clears visibility and the cached number.
        if (boundId != cue.Id) Bind(cue.Id);
        if (board == null) board = (RectTransform)transform;

        bool slider = cue.Kind == RhythmNoteKind.Slider;
        bool sliderActive = slider && cue.Started;
        // Once progress reaches 1 the slider counts as returned: its head, tail, ball, follow
        // circle, ticks and track are all hidden.
        bool sliderReturned = sliderActive && cue.Progress >= 1f;
        float reveal = CueRevealProgress(cue);
        // Even phrase numbers use cyan and odd ones violet, so neighbouring phrases alternate
        // colour.
        Color markerColor = (cue.Phrase & 1) == 0 ? Cyan : Violet;
        Vector2 headPoint = Point(cue, 0f);
        // The ball and follow circle track current progress, while the head stays at the path
        // start.
        Vector2 point = slider ? SliderPoint(cue) : headPoint;
        // While a slider is active, the head fades out over the first 12% of progress with
        // smoothstep easing. Progress 0.06 gives 1 - smoothstep(0.5) = 0.5; otherwise the head
        // stays fully visible.
        float headVisibility = sliderActive ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(cue.Progress / SliderHeadFadeProgress)) : 1f;
        bool headShown = !sliderReturned && (!sliderActive || headVisibility > 0f);
        ConfigureTrack(cue, slider && !sliderReturned, markerColor, reveal);

        // The dark fill is pulled 18% toward the marker colour but keeps its own alpha, and is
        // then faded with the head.
        Color headFill = Color.Lerp(DarkHeadFill, markerColor, 0.18f);
        headFill.a = DarkHeadFill.a;
        Show(headBase, ShapeKind.Disc, headShown, headPoint, RhythmPatternMath.TargetRadius, WithAlpha(headFill, headVisibility * reveal));
        Show(headOverlay, ShapeKind.Ring, headShown, headPoint, RhythmPatternMath.TargetRadius, WithAlpha(markerColor, headVisibility * reveal));
        if (number != null)
        {
            bool numberVisible = headShown;
            if (number.gameObject.activeSelf != numberVisible) number.gameObject.SetActive(numberVisible);
            if (numberVisible)
            {
                Place(number.rectTransform, headPoint, 50.80928f);
                // The text is only rebuilt when the sequence number changes, which avoids a text
                // relayout every frame.
                if (shownSequence != cue.Sequence)
                {
                    number.text = cue.Sequence.ToString();
                    shownSequence = cue.Sequence;
                }

                number.color = WithAlpha(White, headVisibility * reveal);
                number.alignment = TextAlignmentOptions.Center;
                number.textWrappingMode = TextWrappingModes.NoWrap;
                number.enableAutoSizing = true;
                // Font limits scale with the smaller of the board's width/1920 and height/1080
                // ratios, so the label shrinks with the board without distorting.
                float layoutScale = Mathf.Min(board.rect.width / 1920f, board.rect.height / 1080f);
                number.fontSizeMin = NumberMinimumFontSize * layoutScale;
                number.fontSizeMax = NumberMaximumFontSize * layoutScale;
                number.fontStyle = FontStyles.Bold;
                number.raycastTarget = false;
                // Moves the label to the end of its parent's children, since later siblings draw
                // over earlier ones in Unity UI. This keeps the number above the shapes.
                if (number.transform.GetSiblingIndex() != number.transform.parent.childCount - 1) number.transform.SetAsLastSibling();
            }
        }

        float approach = Mathf.Clamp01(cue.Approach);
        // The ring shrinks from three times the target radius at approach 0 to the target radius
        // at approach 1.
        float ringRadius = Mathf.Lerp(RhythmPatternMath.TargetRadius * ApproachRadiusMultiplier, RhythmPatternMath.TargetRadius, approach);
        // Opacity stays at 1 until 1-approach falls below about 0.039, then drops to 0. Approach
        // 0.98 gives 0.02*0.9/0.035, about 0.51.
        float ringOpacity = Mathf.Clamp01(((1f - approach) * 0.9f) / ApproachRingFadeSeconds);
        Show(approachRing, ShapeKind.Ring, !cue.Started && approach < 1f, headPoint, ringRadius, WithAlpha(markerColor, reveal * ringOpacity));

        Vector2 endPoint = slider ? Point(cue, 1f) : headPoint;
        // The tail ring at the path end stays hidden while the next reversal is due there; see
        // IsTailAtUpcomingReversal.
        Show(tail, ShapeKind.Ring, slider && !sliderReturned && !IsTailAtUpcomingReversal(cue), endPoint, RhythmPatternMath.TargetRadius, WithAlpha(markerColor, 0.78f * reveal));
        // The ball uses the full marker colour because an active slider already has reveal 1.
        Show(sliderBall, ShapeKind.Disc, sliderActive && !sliderReturned, point, RhythmPatternMath.TargetRadius * BallRadiusMultiplier, markerColor);
        // A non-positive follow radius from the cue falls back to the shared default.
        float followRadius = cue.FollowRadius > 0f ? cue.FollowRadius : RhythmPatternMath.FollowRadius;
        // The follow ring is brighter while the cue reports tracking.
        Show(followCircle, ShapeKind.Ring, sliderActive && !sliderReturned, point, followRadius, WithAlpha(White, cue.Tracking ? 0.96f : 0.74f));
        PresentSliderTicks(cue, slider && !sliderReturned);

        HideImage(parryIcon);
        HideLegacyDecoration();
    }

    /// <summary>
    /// Fades a cue in over the first 0.46666667 of approach with smoothstep; started and null cues
    /// are fully revealed. Approach 0.2333 scales to 0.5 and yields 0.5.
    /// </summary>
    public static float CueRevealProgress(RhythmCueView cue)
    {
        if (cue == null || cue.Started) return 1f;
        const float revealDuration = 0.46666667f;
        return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(cue.Approach / revealDuration));
    }

    /// <summary>
    /// Rebuilds the whole mesh from the slot list. Each visible slot whose Image is active in the
    /// hierarchy is drawn from that Image's current rectangle, converted into this graphic's local
    /// space.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        Rect rect = base.rectTransform.rect;
        // Line widths and feathering are set against a 1920-wide reference and scaled by this
        // graphic's width.
        float scale = rect.width / 1920f;
        float edgeFeather = EdgeFeatherPixels * scale;

        for (int index = 0; index < shapes.Length; index++)
        {
            ShapeSlot slot = shapes[index];
            if (!slot.visible || slot.image == null || !slot.image.gameObject.activeInHierarchy) continue;
            Vector3[] corners = slot.corners;
            // Corners arrive bottom-left, top-left, top-right, bottom-right, matching the indices
            // used next.
            slot.image.rectTransform.GetWorldCorners(corners);
            Vector2 bottomLeft = ToLocal(corners[0]), topLeft = ToLocal(corners[1]), topRight = ToLocal(corners[2]), bottomRight = ToLocal(corners[3]);
            Vector2 center = (bottomLeft + topRight) * 0.5f;
            Vector2 leftMidpoint = (bottomLeft + topLeft) * 0.5f;
            Vector2 rightMidpoint = (bottomRight + topRight) * 0.5f;
            Vector2 bottomMidpoint = (bottomLeft + bottomRight) * 0.5f;
            Vector2 topMidpoint = (topLeft + topRight) * 0.5f;
            Vector2 xAxis = (rightMidpoint - leftMidpoint).normalized; // Preserves rotation if a container turns the circle.
            Vector2 yAxis = (topMidpoint - bottomMidpoint).normalized;
            // The radii are half the rectangle's width and height, so a non-square rect produces
            // an ellipse.
            float radiusX = Vector2.Distance(center, rightMidpoint);
            float radiusY = Vector2.Distance(center, topMidpoint);
            if (slot.kind == ShapeKind.Disc) AddDisc(helper, center, xAxis, yAxis, radiusX, radiusY, edgeFeather, slot.tint);
            else
            {
                // Ticks use a thinner stroke than the other rings.
                float lineWidth = (slot.kind == ShapeKind.TickRing ? TickLineWidthPixels : ShapeLineWidthPixels) * scale;
                AddRing(helper, center, xAxis, yAxis, radiusX, radiusY, lineWidth, edgeFeather, slot.tint);
            }
        }
    }

    /// <summary>
    /// Awake, Bind, Hide and Present call this first, so slot data exists whichever of them runs
    /// first.
    /// </summary>
    private void EnsureProceduralImages()
    {
        if (shapes != null) return;
        shapes = new ShapeSlot[CircleSlotCount + (ticks == null ? 0 : ticks.Length)];
        if (board == null) board = (RectTransform)transform;
        SetupProceduralImages();
    }

    /// <summary>
    /// Reassigns slot images from the serialized fields. Each Image's GameObject is left active but
    /// the component is disabled with no sprite: OnPopulateMesh needs activeInHierarchy to read the
    /// rectangle, while the Image itself must not draw.
    /// </summary>
    private void SetupProceduralImages()
    {
        if (board == null) board = (RectTransform)transform;
        SetSlotImage(0, headBase, ShapeKind.Disc);
        SetSlotImage(1, headOverlay, ShapeKind.Ring);
        SetSlotImage(2, approachRing, ShapeKind.Ring);
        SetSlotImage(3, tail, ShapeKind.Ring);
        SetSlotImage(4, sliderBall, ShapeKind.Disc);
        SetSlotImage(5, followCircle, ShapeKind.Ring);
        if (ticks != null) for (int i = 0; i < ticks.Length; i++) SetSlotImage(CircleSlotCount + i, ticks[i], ShapeKind.TickRing);
        for (int i = 0; i < shapes.Length; i++)
        {
            Image image = shapes[i].image;
            if (image == null) continue;
            if (!image.gameObject.activeSelf) image.gameObject.SetActive(true);
            image.sprite = null; image.overrideSprite = null; image.enabled = false; image.raycastTarget = false;
        }

        DisableSpriteImages(parryIcon, ticks);
    }

    /// <summary>
    /// ShapeSlot is a struct, so the slot is copied, edited and written back. Visibility and tint
    /// already stored in the slot are kept.
    /// </summary>
    private void SetSlotImage(int index, Image image, ShapeKind kind)
    {
        ShapeSlot slot = shapes[index];
        slot.image = image;
        slot.kind = kind;
        if (slot.corners == null) slot.corners = new Vector3[4];
        shapes[index] = slot;
    }

    /// <summary>
    /// Uses trackBack when present, otherwise trackFill; when both exist the fill is disabled so
    /// only one strip draws. Strip sprites are cleared and the colour set to white so tint and
    /// reveal govern the look. The path is only pushed while the track is visible.
    /// </summary>
    private void ConfigureTrack(RhythmCueView cue, bool visible, Color tint, float revealOpacity)
    {
        RhythmSliderTrackGraphic track = trackBack != null ? trackBack : trackFill;
        if (trackBack != null && trackFill != null) trackFill.enabled = false;
        if (track == null) return;
        if (trackFill != null) trackFill.stripSprite = null;
        track.stripSprite = null; track.color = Color.white; track.SetTint(tint); track.SetReveal(revealOpacity);
        if (track.gameObject.activeSelf != visible) track.gameObject.SetActive(visible);
        track.enabled = visible;
        if (visible) track.SetPath(cue);
    }

    /// <summary>
    /// Runs once per view. Any Image on the number's own object is hidden, so only the text shows.
    /// </summary>
    private void PrepareNumber()
    {
        if (numberPrepared) return;
        numberPrepared = true;
        if (number == null) return;
        numberBackground = number.GetComponent<Image>();
        if (numberBackground != null) HideImage(numberBackground);
        number.raycastTarget = false;
    }

    /// <summary>
    /// Only visible shapes are moved; hidden ones keep their last rectangle.
    /// </summary>
    private void Show(Image image, ShapeKind kind, bool visible, Vector2 point, float radius, Color tint)
    {
        if (image == null) return;
        if (visible) Place(image.rectTransform, point, radius);
        SetShape(image, kind, tint, visible);
    }

    /// <summary>
    /// Finds the slot that owns this Image and marks the mesh dirty only when kind, visibility or
    /// tint differ. An Image not held in any slot is ignored.
    /// </summary>
    private void SetShape(Image image, ShapeKind kind, Color tint, bool visible)
    {
        if (image == null) return;
        for (int i = 0; i < shapes.Length; i++)
        {
            if (shapes[i].image != image) continue;
            ShapeSlot slot = shapes[i];
            if (slot.kind == kind && slot.visible == visible && slot.tint == tint) return;
            slot.kind = kind; slot.visible = visible; slot.tint = tint;
            shapes[i] = slot;
            SetVerticesDirty();
            return;
        }
    }

    /// <summary>
    /// Converts a normalized board position, with y measured down from the top edge, into the
    /// target's parent space. The rect is sized to a diameter in 1920x1080 reference pixels, scaled
    /// per axis to the board: radius 50 on a 960x540 board gives a 50 by 50 rect.
    /// </summary>
    private void Place(RectTransform target, Vector2 normalized, float radius)
    {
        Rect rect = board.rect;
        Vector3 canvasPoint = board.TransformPoint(new Vector3(rect.xMin + normalized.x * rect.width, rect.yMax - normalized.y * rect.height));
        Vector3 rootPoint = target.parent.InverseTransformPoint(canvasPoint);
        Vector3 existingPosition = target.localPosition;
        Vector2 existingSize = target.rect.size;
        Vector3 newPosition = new Vector3(rootPoint.x, rootPoint.y, existingPosition.z);
        float layoutWidth = radius * 2f;
        Vector2 newSize = new Vector2(layoutWidth * rect.width / 1920f, layoutWidth * rect.height / 1080f);
        // Changes within 0.25 units in both position and size are skipped, so tiny jitter does not
        // rebuild the mesh.
        if ((target.localPosition - newPosition).sqrMagnitude <= DirtyPositionThresholdSquared && (existingSize - newSize).sqrMagnitude <= DirtyPositionThresholdSquared) return;
        target.localPosition = newPosition;
        target.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, newSize.x);
        target.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, newSize.y);
        SetVerticesDirty();
    }

    private Vector2 ToLocal(Vector3 worldPoint)
    {
        Vector3 point = base.rectTransform.InverseTransformPoint(worldPoint);
        return new Vector2(point.x, point.y);
    }

    /// <summary>
    /// Shows at most five tick markers, and only for ticks the ball has not yet passed.
    /// </summary>
    private void PresentSliderTicks(RhythmCueView cue, bool visible)
    {
        if (ticks == null) return;
        // Usable tick data is bounded by both the reported count and the array length.
        int available = cue.TickProgress == null ? 0 : Math.Min(cue.TickCount, cue.TickProgress.Length);
        int count = Math.Min(Math.Min(ticks.Length, MaximumVisibleTicks), available);
        if (!visible || count == 0) { HideTicks(); return; }
        for (int i = 0; i < ticks.Length; i++)
        {
            if (ticks[i] == null) continue;
            if (i >= count) { SetShape(ticks[i], ShapeKind.TickRing, White, false); continue; }
            // When more ticks exist than markers, each marker takes an evenly spaced centre: 12
            // ticks over 5 markers pick indices 1, 3, 6, 8 and 10.
            int metadataIndex = available <= count ? i : Mathf.Clamp(Mathf.FloorToInt((i + 0.5f) * available / count), 0, available - 1);
            float tickProgress = cue.TickProgress[metadataIndex];
            // Before the slider starts, every tick is unreached. Afterwards a tick counts as
            // reached once progress comes within 0.0001 of it.
            bool unreached = !cue.Started || tickProgress > cue.Progress + 0.0001f;
            // Ticks close to the next turn are hidden to keep the reversal point clear.
            bool nearReverse = IsNearUpcomingReversal(cue, tickProgress);
            if (!unreached || nearReverse) { SetShape(ticks[i], ShapeKind.TickRing, White, false); continue; }
            // Tick positions go through the same repeat-aware Point used for the ball, drawn at
            // 0.075 of the target radius.
            Show(ticks[i], ShapeKind.TickRing, true, Point(cue, tickProgress), RhythmPatternMath.TargetRadius * TickRadiusMultiplier, WithAlpha(White, 0.9f * CueRevealProgress(cue)));
        }
    }

    private void HideTicks()
    {
        if (ticks == null) return;
        foreach (Image tick in ticks) SetShape(tick, ShapeKind.TickRing, White, false);
    }

    /// <summary>
    /// Trace with repeats 2: before start, upcoming is 1, and backward and finalIsEnd are both
    /// true, so the tail is hidden. Once progress passes 2/3, upcoming is 3, which exceeds repeats,
    /// and the tail returns. With odd repeats finalIsEnd is false, so this never hides the tail.
    /// </summary>
    private bool IsTailAtUpcomingReversal(RhythmCueView cue)
    {
        if (cue.Repeats <= 0) return false;
        int upcoming = UpcomingRepeatIndex(cue);
        bool backward = (upcoming & 1) != 0;
        bool finalIsEnd = (cue.Repeats & 1) == 0;
        return upcoming <= cue.Repeats && backward && finalIsEnd;
    }

    /// <summary>
    /// Estimates the pixel distance from a tick to the next reversal as progress gap times pass
    /// count times one pass's length. With a 600 px path, repeats 1, the turn at 0.5 and a tick at
    /// 0.53, that is 0.03*2*600 = 36 px; this is under 46, so the tick is hidden.
    /// </summary>
    private bool IsNearUpcomingReversal(RhythmCueView cue, float progress)
    {
        if (cue.Repeats <= 0 || cue.RepeatProgress == null) return false;
        int repeatIndex = UpcomingRepeatIndex(cue);
        // Index 0, or one beyond RepeatProgress, means there is no stored turn to test against.
        if (repeatIndex <= 0 || repeatIndex > cue.RepeatProgress.Length) return false;
        CacheTickPathLength(cue);
        if (tickPathLengthPixels <= 0.001f) return false;
        float reverseProgress = cue.RepeatProgress[repeatIndex - 1];
        return Mathf.Abs(progress - reverseProgress) * (cue.Repeats + 1) * tickPathLengthPixels < ReverseIndicatorClearancePixels;
    }

    /// <summary>
    /// Returns the 1-based index of the pass boundary ahead. It is 1 before starting and
    /// floor(progress*passes)+1 afterwards, so progress 1 yields passes+1.
    /// </summary>
    private int UpcomingRepeatIndex(RhythmCueView cue)
    {
        if (!cue.Started) return 1;
        int cycles = cue.Repeats + 1;
        return Mathf.FloorToInt(Mathf.Clamp01(cue.Progress) * cycles) + 1;
    }

    /// <summary>
    /// The cached length is keyed by cue id and path array reference, and is recomputed only when
    /// either changes.
    /// </summary>
    private int tickPathCueId = int.MinValue;
    private RhythmPathPoint[] tickPathSource;
    private float tickPathLengthPixels;

    /// <summary>
    /// Sums the chord lengths of the sampled spline in 1920x1080 reference pixels. Paths under two
    /// points give 0, which turns off the reversal check.
    /// </summary>
    private void CacheTickPathLength(RhythmCueView cue)
    {
        if (tickPathCueId == cue.Id && tickPathSource == cue.Path) return;
        tickPathCueId = cue.Id; tickPathSource = cue.Path; tickPathLengthPixels = 0f;
        RhythmPathPoint[] path = RhythmSliderGeometry.GetPath(cue.Path);
        for (int i = 1; i < path.Length; i++)
        {
            float dx = (path[i].x - path[i - 1].x) * 1920f, dy = (path[i].y - path[i - 1].y) * 1080f;
            tickPathLengthPixels += Mathf.Sqrt(dx * dx + dy * dy);
        }
    }

    private void HideLegacyDecoration()
    {
        HideImage(energyHalo); HideImage(runeOrbit); HideImage(innerRing); HideImage(ballEnergy); HideImage(parryBadge);
    }

    private static void DisableSpriteImages(Image first, Image[] many)
    {
        HideImage(first);
        if (many == null) return;
        foreach (Image image in many) HideImage(image);
    }

    private static void HideImage(Image image)
    {
        if (image == null) return;
        image.sprite = null; image.overrideSprite = null; image.enabled = false; image.raycastTarget = false;
    }

    /// <summary>
    /// Non-sliders sit at their fixed position. Sliders with an authored path go through
    /// RhythmPatternMath.SliderPoint. Otherwise the start, control and end points are used, with
    /// the same ping-pong folding of repeats into a local 0..1 parameter but no upper cap on
    /// passes.
    /// </summary>
    private static Vector2 Point(RhythmCueView cue, float progress)
    {
        if (cue.Kind != RhythmNoteKind.Slider) return new Vector2(cue.X, cue.Y);
        float x, y;
        if (cue.Path != null && cue.Path.Length >= 2)
        {
            RhythmPatternMath.SliderPoint(cue.Path, Mathf.Clamp01(progress), cue.Repeats, out x, out y);
            return new Vector2(x, y);
        }

        int cycles = Mathf.Max(1, cue.Repeats + 1);
        float bounded = Mathf.Clamp01(progress);
        // The Min keeps the index inside the last pass, and exactly 1 maps to that pass's far end.
        int index = bounded >= 1f ? cycles - 1 : Mathf.Min(cycles - 1, Mathf.FloorToInt(bounded * cycles));
        float local = bounded >= 1f ? 1f : bounded * cycles - index;
        if ((index & 1) != 0) local = 1f - local;
        RhythmPatternMath.Point(cue.X, cue.Y, cue.ControlX, cue.ControlY, cue.EndX, cue.EndY, local, out x, out y);
        return new Vector2(x, y);
    }

    private static Vector2 SliderPoint(RhythmCueView cue) { return Point(cue, cue.Progress); }

    /// <summary>
    /// Emits a centre vertex plus, per angle, a solid edge vertex and a transparent one a feather
    /// further out. Triangles fan from the centre, and a strip of quads fades the rim. Steps run
    /// 0..64 inclusive, so the last pair repeats the first angle and closes the loop, giving 131
    /// vertices.
    /// </summary>
    private static void AddDisc(VertexHelper helper, Vector2 center, Vector2 axisX, Vector2 axisY, float radiusX, float radiusY, float feather, Color tint)
    {
        int start = helper.currentVertCount;
        AddVertex(helper, center, tint);
        Color outer = WithAlpha(tint, 0f);
        for (int step = 0; step <= ShapeSegmentCount; step++)
        {
            float angle = step * Mathf.PI * 2f / ShapeSegmentCount;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            AddVertex(helper, center + axisX * (cos * radiusX) + axisY * (sin * radiusY), tint);
            AddVertex(helper, center + axisX * (cos * (radiusX + feather)) + axisY * (sin * (radiusY + feather)), outer);
            if (step == 0) continue;
            // The previous step's edge pair and this step's pair, offset by one for the centre
            // vertex.
            int inner = start + 1 + (step - 1) * 2, next = inner + 2;
            helper.AddTriangle(start, inner, next); helper.AddTriangle(inner, inner + 1, next + 1); helper.AddTriangle(inner, next + 1, next);
        }
    }

    /// <summary>
    /// Four radial vertices per angle form three bands: fade-in, solid stroke and fade-out. The
    /// fractions are relative to the smaller radius; radius 50, width 2 and feather 1.25 give inner
    /// 0.96, inner feather 0.935 and outer feather 1.025.
    /// </summary>
    private static void AddRing(VertexHelper helper, Vector2 center, Vector2 axisX, Vector2 axisY, float radiusX, float radiusY, float lineWidth, float feather, Color tint)
    {
        int start = helper.currentVertCount;
        // The floor of 0.001 avoids dividing by zero for a collapsed rect.
        float normalizedRadius = Mathf.Max(0.001f, Mathf.Min(radiusX, radiusY));
        // The clamp stops a stroke wider than the radius from going negative, so such a stroke
        // becomes a filled disc.
        float inner = Mathf.Clamp01(1f - lineWidth / normalizedRadius);
        float innerFeather = Mathf.Max(0f, inner - feather / normalizedRadius);
        float outerFeather = 1f + feather / normalizedRadius;
        Color transparent = WithAlpha(tint, 0f);
        for (int step = 0; step <= ShapeSegmentCount; step++)
        {
            float angle = step * Mathf.PI * 2f / ShapeSegmentCount;
            float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
            AddVertex(helper, center + axisX * (radiusX * innerFeather * cos) + axisY * (radiusY * innerFeather * sin), transparent);
            AddVertex(helper, center + axisX * (radiusX * inner * cos) + axisY * (radiusY * inner * sin), tint);
            AddVertex(helper, center + axisX * (radiusX * cos) + axisY * (radiusY * sin), tint);
            AddVertex(helper, center + axisX * (radiusX * outerFeather * cos) + axisY * (radiusY * outerFeather * sin), transparent);
            if (step == 0) continue;
            // Each band between adjacent angles is two triangles.
            int previous = start + (step - 1) * RingVerticesPerStep, current = start + step * RingVerticesPerStep;
            for (int band = 0; band < RingVerticesPerStep - 1; band++)
            {
                helper.AddTriangle(previous + band, current + band, current + band + 1);
                helper.AddTriangle(previous + band, current + band + 1, previous + band + 1);
            }
        }
    }

    private static void AddVertex(VertexHelper helper, Vector2 point, Color tint)
    {
        UIVertex vertex = UIVertex.simpleVert;
        vertex.position = new Vector3(point.x, point.y, 0f);
        vertex.color = tint;
        helper.AddVert(vertex);
    }

    /// <summary>
    /// Multiplies rather than replaces alpha, so a tint's own transparency, such as the head
    /// fill's, is preserved.
    /// </summary>
    private static Color WithAlpha(Color tint, float alpha) { tint.a *= alpha; return tint; }

    private static readonly Color DarkHeadFill = new Color(0.035f, 0.055f, 0.14f, 0.84f);
}
