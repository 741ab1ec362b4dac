/*
 * Draws a full-screen black mask whose circular hole shrinks to a point before a scene load and
 * opens again in the next scene. The mask is built as a mesh on a 1920x1080 art board that is
 * mapped onto this graphic's rect. A static instance and static handoff fields carry the
 * destination centre, radius and menu flag across the load. TransitionToScene closes the iris and
 * sets revealOnSceneLoad, and the next scene's Awake then starts the incoming reveal. The
 * coroutines only change state fields and mark vertices dirty, and OnPopulateMesh reads direction,
 * closingIris and openingIris to choose between the iris geometry and a flat fading quad. Results
 * reveals are queued and start once no transition or incoming reveal is running.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Artboard iris-matte transition. A tinted focal border follows the iris hole
/// during handoffs, while black extends only through the surrounding region.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasRenderer))]
public sealed class SceneTransitionVignette : MaskableGraphic
{
    /// <summary>
    /// Number of polygon segments used for every iris and border ring.
    /// </summary>
    private const int SegmentCount = 80;
    /// <summary>
    /// Centres are normalized against this art board and radii are in its units. The default centre
    /// (0.5, 0.47) maps to (960, 507.6).
    /// </summary>
    private const float ArtWidth = 1920f;
    private const float ArtHeight = 1080f;
    private const float VoidRimBorderRadius = 119f;
    private const float FocalBorderWidth = 3f;
    /// <summary>
    /// Width in art units of the gradient from the clear hole to full black.
    /// </summary>
    private const float IrisEdgeSoftness = 30f;
    private const float DefaultIrisHoleRadius = 255f;
    private const float TransitionDuration = 0.72f;
    private const float IncomingBorderDuration = 0.30f;
    private const float IncomingBackgroundFadeDuration = 0.86f;
    private const float ResultsBlackHoldDuration = 0.12f;
    private const float ResultsOpenDuration = 0.72f;
    private const float FullBlackHoldDuration = 0.24f;
    private const float BlackOpacity = 1f;
    private static readonly Color FocalBorderTint = new Color(0.55f, 0.9f, 1f, 0.72f);

    private enum TransitionDirection { None, Close, Open }

    /// <summary>
    /// Set by the most recent Awake. OnDestroy clears it only if it still points to the object
    /// being destroyed.
    /// </summary>
    private static SceneTransitionVignette instance;
    /// <summary>
    /// These statics outlive the scene load and carry the handoff from the closing instance to the
    /// new one.
    /// </summary>
    private static bool revealOnSceneLoad;
    private static float incomingBorderRadius = VoidRimBorderRadius;
    private static Vector2 incomingCenter = new Vector2(0.5f, 0.47f);
    private static bool incomingMenuReveal;
    private static bool incomingMenuBackgroundReleased;

    private Vector2 center = new Vector2(0.5f, 0.47f);
    private TransitionDirection direction;
    private float progress;
    private float focalBorderRadius = VoidRimBorderRadius;
    private float irisHoleRadius = DefaultIrisHoleRadius;
    private float irisStartRadius = DefaultIrisHoleRadius;
    private float borderProgress;
    private bool closingIris;
    private bool openingIris;
    /// <summary>
    /// Buffers reused on every mesh rebuild so nothing is allocated per frame.
    /// </summary>
    private readonly Vector2[] irisInnerPoints = new Vector2[SegmentCount];
    private readonly Vector2[] irisEdgePoints = new Vector2[SegmentCount];
    private readonly Vector2[] irisOuterPoints = new Vector2[SegmentCount];
    /// <summary>
    /// Both are assigned at the start of OnPopulateMesh and are valid only for the helpers it
    /// calls.
    /// </summary>
    private Rect bounds;
    private VertexHelper mesh;
    private bool incomingRevealActive;
    private bool incomingBorderReady;
    private bool transitionRunning;
    private bool queuedResultsReveal;
    private Vector2 queuedResultsCenter;
    private float queuedResultsRadius;

    /// <summary>
    /// Returns at once when there is no instance. Otherwise it yields each frame until the incoming
    /// reveal, including the background fade, has finished.
    /// </summary>
    public static System.Collections.IEnumerator WaitForIncomingReveal()
    {
        while (instance != null && instance.incomingRevealActive)
            yield return null;
    }

    public static bool IsIncomingRevealActive => instance != null && instance.incomingRevealActive;

    /// <summary>
    /// Ends once the border ring has fully opened or the reveal has ended, whichever comes first.
    /// </summary>
    public static System.Collections.IEnumerator WaitForIncomingBorder()
    {
        while (instance != null && instance.incomingRevealActive && !instance.incomingBorderReady)
            yield return null;
    }

    /// <summary>
    /// A main-menu reveal holds at full border until this is called. TransitionToScene resets the
    /// flag, and so does the end of the reveal.
    /// </summary>
    public static void ReleaseIncomingMenuBackground() => incomingMenuBackgroundReleased = true;

    public static System.Collections.IEnumerator TransitionToScene(
        string sceneName,
        Vector2 sourceCenter,
        float sourceRadius,
        System.Action<float> fadeFocalControl,
        Vector2 destinationCenter,
        float destinationRadius)
    {
        // Without a vignette in the scene, the target scene is loaded with no animation.
        if (instance == null)
        {
            var fallbackLoad = SceneManager.LoadSceneAsync(sceneName);
            while (fallbackLoad != null && !fallbackLoad.isDone)
                yield return null;
            yield break;
        }
        SceneTransitionVignette current = instance;
        // Restarting mid-transition abandons every coroutine on this instance, including a running
        // results or incoming reveal.
        if (current.transitionRunning || current.incomingRevealActive) current.StopAllCoroutines();
        current.transitionRunning = true;
        current.center = ClampCenter(sourceCenter);
        current.irisStartRadius = Mathf.Max(1f, sourceRadius);
        current.irisHoleRadius = current.irisStartRadius;
        // Only this scene name makes the incoming reveal wait for ReleaseIncomingMenuBackground.
        incomingMenuReveal = sceneName == "MainMenu";
        incomingCenter = ClampCenter(destinationCenter);
        incomingBorderRadius = Mathf.Max(1f, destinationRadius);
        incomingMenuBackgroundReleased = false;
        current.direction = TransitionDirection.Close;
        current.closingIris = true;
        current.openingIris = false;
        current.focalBorderRadius = current.irisStartRadius;
        current.progress = 0f;
        current.borderProgress = 0f;
        fadeFocalControl?.Invoke(1f);
        // Blocks clicks on the UI underneath for the length of the transition.
        current.raycastTarget = true;
        current.SetVerticesDirty();
        yield return current.AnimateClose(TransitionDuration, fadeFocalControl, radialIris: true);
        // With closingIris off, OnPopulateMesh falls through to the flat quad at progress 1, which
        // is opaque black.
        current.closingIris = false;
        current.openingIris = false;
        current.SetVerticesDirty();
        yield return new WaitForSecondsRealtime(FullBlackHoldDuration);
        // Set before the load starts so that the new scene's Awake takes the reveal path.
        revealOnSceneLoad = true;
        var load = SceneManager.LoadSceneAsync(sceneName);
        while (load != null && !load.isDone) yield return null;
    }

    /// <summary>
    /// If a transition is running, the request stays queued. A later call overwrites the queued
    /// centre and radius.
    /// </summary>
    public static void RevealResults(Vector2 focalCenter, float focalRadius)
    {
        if (instance == null) return;
        instance.queuedResultsCenter = ClampCenter(focalCenter);
        instance.queuedResultsRadius = Mathf.Max(1f, focalRadius);
        instance.queuedResultsReveal = true;
        instance.TryStartQueuedResultsReveal();
    }

    private void TryStartQueuedResultsReveal()
    {
        // Deferred while any animation runs or while the object is inactive. The two animation
        // coroutines call this again when they finish.
        if (!queuedResultsReveal || transitionRunning || incomingRevealActive || !isActiveAndEnabled) return;
        queuedResultsReveal = false;
        StartCoroutine(AnimateResultsReveal(queuedResultsCenter, queuedResultsRadius));
    }

    protected override void Awake()
    {
        base.Awake();
        instance = this;
        color = Color.white;
        raycastTarget = false;
        if (revealOnSceneLoad)
        {
            revealOnSceneLoad = false;
            center = ClampCenter(incomingCenter);
            focalBorderRadius = incomingBorderRadius;
            direction = TransitionDirection.Open;
            closingIris = false;
            openingIris = true;
            // A zero hole starts the new scene fully black.
            irisHoleRadius = 0f;
            progress = 0f;
            borderProgress = 0f;
            incomingRevealActive = true;
            incomingBorderReady = false;
            raycastTarget = true;
            SetVerticesDirty();
            StartCoroutine(AnimateIncomingReveal());
        }
    }

    protected override void OnDestroy()
    {
        if (instance == this) instance = null;
        base.OnDestroy();
    }

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        // No transition means an empty mesh, so nothing is drawn.
        if (direction == TransitionDirection.None) return;
        bounds = GetPixelAdjustedRect();
        mesh = helper;
        if (direction == TransitionDirection.Close && closingIris)
        {
            AddBlackIris(irisHoleRadius, BlackOpacity);
            // The 3-unit border is skipped once the hole is smaller than its width. While closing,
            // its alpha is 0.72 × 0.28, fading toward 0 as progress rises.
            if (irisHoleRadius > 3f)
            {
                focalBorderRadius = irisHoleRadius;
                Color tint = FocalBorderTint;
                tint.a *= 0.28f * (1f - Mathf.Clamp01(progress));
                AddFocalBorder(tint);
            }
            return;
        }
        if (direction == TransitionDirection.Open && openingIris)
        {
            AddBlackIris(irisHoleRadius, BlackOpacity);
            if (irisHoleRadius > 3f)
            {
                focalBorderRadius = irisHoleRadius;
                Color tint = FocalBorderTint;
                tint.a *= borderProgress;
                AddFocalBorder(tint);
            }
            return;
        }
        // This branch runs when neither iris flag is set. Close fades the quad in with progress
        // and Open fades it out. Example: in the second phase of the incoming reveal the whole
        // screen, hole included, returns to opaque and then clears over 0.86 s.
        float blackAlpha = direction == TransitionDirection.Close
            ? Mathf.Clamp01(progress) * BlackOpacity
            : (1f - Mathf.Clamp01(progress)) * BlackOpacity;
        AddFullCanvasQuad(new Color(0f, 0f, 0f, blackAlpha));
        if (direction == TransitionDirection.Open && borderProgress > 0f)
        {
            Color tint = FocalBorderTint;
            tint.a *= borderProgress * (1f - Mathf.Clamp01(progress));
            AddFocalBorder(tint);
        }
    }

    /// <summary>
    /// Two phases. First the hole and border grow from 0 to the destination radius over 0.3 s;
    /// then, after the optional menu wait, the flat quad fades out.
    /// </summary>
    private System.Collections.IEnumerator AnimateIncomingReveal()
    {
        float elapsed = 0f;
        openingIris = true;
        while (elapsed < IncomingBorderDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            // SmoothStep eases both ends. At elapsed 0.15 s, t is 0.5, so the radius is half the
            // target.
            progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / IncomingBorderDuration));
            irisHoleRadius = incomingBorderRadius * progress;
            borderProgress = progress;
            SetVerticesDirty();
            yield return null;
        }
        progress = 1f;
        irisHoleRadius = incomingBorderRadius;
        borderProgress = 1f;
        SetVerticesDirty();
        incomingBorderReady = true;
        if (incomingMenuReveal)
        {
            while (!incomingMenuBackgroundReleased)
                yield return null;
        }
        // Switching off the iris flag moves OnPopulateMesh to the flat quad, beginning at progress
        // 0, which is opaque.
        openingIris = false;
        elapsed = 0f;
        progress = 0f;
        while (elapsed < IncomingBackgroundFadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            progress = Mathf.SmoothStep(
                0f,
                1f,
                Mathf.Clamp01(elapsed / IncomingBackgroundFadeDuration));
            SetVerticesDirty();
            yield return null;
        }
        progress = 1f;
        borderProgress = 0f;
        direction = TransitionDirection.None;
        incomingRevealActive = false;
        incomingBorderReady = false;
        incomingMenuReveal = false;
        incomingMenuBackgroundReleased = false;
        raycastTarget = false;
        SetVerticesDirty();
        // Runs any results reveal that was requested while this one was playing.
        TryStartQueuedResultsReveal();
    }

    /// <summary>
    /// Holds opaque black for 0.12 s, because Open without the iris flag at progress 0 draws a full
    /// quad. The hole then opens from 0 to the focal radius over 0.72 s with the border at full
    /// tint.
    /// </summary>
    private System.Collections.IEnumerator AnimateResultsReveal(Vector2 focalCenter, float focalRadius)
    {
        transitionRunning = true;
        center = ClampCenter(focalCenter);
        focalBorderRadius = focalRadius = Mathf.Max(1f, focalRadius);
        irisHoleRadius = 0f;
        openingIris = false;
        closingIris = false;
        direction = TransitionDirection.Open;
        progress = 0f;
        borderProgress = 0f;
        raycastTarget = true;
        SetVerticesDirty();
        yield return new WaitForSecondsRealtime(ResultsBlackHoldDuration);

        openingIris = true;
        borderProgress = 1f;
        SetVerticesDirty();
        float elapsed = 0f;
        while (elapsed < ResultsOpenDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / ResultsOpenDuration));
            irisHoleRadius = focalRadius * progress;
            SetVerticesDirty();
            yield return null;
        }
        irisHoleRadius = focalRadius;
        direction = TransitionDirection.None;
        openingIris = false;
        transitionRunning = false;
        raycastTarget = false;
        SetVerticesDirty();
        TryStartQueuedResultsReveal();
    }

    private System.Collections.IEnumerator AnimateClose(
        float duration,
        System.Action<float> fadeFocalControl = null,
        bool radialIris = false)
    {
        closingIris = radialIris;
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            if (radialIris)
            {
                irisHoleRadius = Mathf.Lerp(irisStartRadius, 0f, progress);
                // The focal control stays at 1 until progress reaches 0.15 and then eases to 0.
                // Example: progress 0.575 gives 0.5, and SmoothStep of 0.5 gives 0.5.
                float relaxationProgress = Mathf.InverseLerp(0.15f, 1f, progress);
                fadeFocalControl?.Invoke(1f - Mathf.SmoothStep(0f, 1f, relaxationProgress));
            }
            SetVerticesDirty();
            yield return null;
        }
        progress = 1f;
        irisHoleRadius = 0f;
        fadeFocalControl?.Invoke(0f);
        SetVerticesDirty();
    }

    private System.Collections.IEnumerator AnimateOpen(float duration)
    {
        float elapsed = 0f;
        while (elapsed < duration)
        {
            elapsed += Time.unscaledDeltaTime;
            progress = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(elapsed / duration));
            SetVerticesDirty();
            yield return null;
        }
        progress = 1f;
        borderProgress = 0f;
        direction = TransitionDirection.None;
        raycastTarget = false;
        SetVerticesDirty();
    }

    /// <summary>
    /// Builds three concentric rings: clear at the hole radius, black 30 units out, and black at
    /// the art-board edge. Bands between the rings give a soft inner edge and a solid surround.
    /// </summary>
    private void AddBlackIris(float holeRadius, float opacity)
    {
        Vector2 artCenter = new Vector2(center.x * ArtWidth, center.y * ArtHeight);
        Color clear = new Color(0f, 0f, 0f, 0f);
        Color darkness = new Color(0f, 0f, 0f, opacity);
        for (int segment = 0; segment < SegmentCount; segment++)
        {
            float angle = segment * Mathf.PI * 2f / SegmentCount;
            Vector2 direction = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
            float edgeRadius = holeRadius + IrisEdgeSoftness;
            float outerRadius = RayToArtboardEdge(artCenter, direction);
            irisInnerPoints[segment] = artCenter + direction * holeRadius;
            // Clamped so that the edge ring never passes the outer ring when the hole nears the
            // border.
            irisEdgePoints[segment] = artCenter + direction * Mathf.Min(edgeRadius, outerRadius);
            irisOuterPoints[segment] = artCenter + direction * outerRadius;
        }
        // First vertex indices of each ring are recorded before adding, so the triangles can
        // address each ring.
        int innerFirst = mesh.currentVertCount;
        foreach (Vector2 point in irisInnerPoints) AddArtVertex(point, clear);
        int edgeFirst = mesh.currentVertCount;
        foreach (Vector2 point in irisEdgePoints) AddArtVertex(point, darkness);
        int outerFirst = mesh.currentVertCount;
        foreach (Vector2 point in irisOuterPoints) AddArtVertex(point, darkness);
        for (int segment = 0; segment < SegmentCount; segment++)
        {
            // Wraps the last segment back to vertex 0 to close the ring.
            int next = (segment + 1) % SegmentCount;
            AddIrisBand(innerFirst + segment, innerFirst + next, edgeFirst + segment, edgeFirst + next);
            AddIrisBand(edgeFirst + segment, edgeFirst + next, outerFirst + segment, outerFirst + next);
        }
    }

    /// <summary>
    /// Distance along the ray to the nearer of the vertical or horizontal art-board borders.
    /// Example: from (960, 507.6) heading (1, 0), the horizontal distance is 960 and the vertical
    /// distance is infinite, so the result is 960.
    /// </summary>
    private static float RayToArtboardEdge(Vector2 artCenter, Vector2 direction)
    {
        float horizontal = direction.x > 0f
            ? (ArtWidth - artCenter.x) / direction.x
            : direction.x < 0f
                ? (0f - artCenter.x) / direction.x
                : float.PositiveInfinity;
        float vertical = direction.y > 0f
            ? (ArtHeight - artCenter.y) / direction.y
            : direction.y < 0f
                ? (0f - artCenter.y) / direction.y
                : float.PositiveInfinity;
        return Mathf.Max(0f, Mathf.Min(horizontal, vertical));
    }

    /// <summary>
    /// Two triangles per quad between matching segments of the two rings.
    /// </summary>
    private void AddIrisBand(int innerFirst, int innerNext, int outerFirst, int outerNext)
    {
        mesh.AddTriangle(innerFirst, outerFirst, outerNext);
        mesh.AddTriangle(innerFirst, outerNext, innerNext);
    }

    private int AddArtVertex(Vector2 artPoint, Color tint)
    {
        // Art y grows downward from the rect's top edge, so it is subtracted from yMax.
        Vector3 position = new Vector3(
            bounds.xMin + artPoint.x / ArtWidth * bounds.width,
            bounds.yMax - artPoint.y / ArtHeight * bounds.height,
            0f);
        // Multiplying by the graphic colour lets it tint all output; Awake sets it to white.
        AddQuadVertex(position, tint * color);
        return mesh.currentVertCount - 1;
    }

    private void AddFullCanvasQuad(Color tint)
    {
        Color output = tint * color;
        AddQuadVertex(new Vector3(bounds.xMin, bounds.yMin, 0f), output);
        AddQuadVertex(new Vector3(bounds.xMin, bounds.yMax, 0f), output);
        AddQuadVertex(new Vector3(bounds.xMax, bounds.yMax, 0f), output);
        AddQuadVertex(new Vector3(bounds.xMax, bounds.yMin, 0f), output);
        int first = mesh.currentVertCount - 4;
        mesh.AddTriangle(first, first + 1, first + 2);
        mesh.AddTriangle(first, first + 2, first + 3);
    }

    /// <summary>
    /// The ring is 3 units wide and centred on focalBorderRadius, using the same index layout as
    /// the iris bands.
    /// </summary>
    private void AddFocalBorder(Color tint)
    {
        Color output = tint * color;
        float innerRadius = focalBorderRadius - FocalBorderWidth * 0.5f;
        float outerRadius = focalBorderRadius + FocalBorderWidth * 0.5f;
        int innerFirst = mesh.currentVertCount;
        for (int segment = 0; segment < SegmentCount; segment++)
            AddQuadVertex(PolarPoint(innerRadius, segment / (float)SegmentCount), output);
        int outerFirst = mesh.currentVertCount;
        for (int segment = 0; segment < SegmentCount; segment++)
            AddQuadVertex(PolarPoint(outerRadius, segment / (float)SegmentCount), output);
        for (int segment = 0; segment < SegmentCount; segment++)
        {
            int next = (segment + 1) % SegmentCount;
            mesh.AddTriangle(innerFirst + segment, outerFirst + segment, outerFirst + next);
            mesh.AddTriangle(innerFirst + segment, outerFirst + next, innerFirst + next);
        }
    }

    /// <summary>
    /// Uses the same art-to-rect mapping as AddArtVertex, including the flipped y.
    /// </summary>
    private Vector2 PolarPoint(float radius, float normalizedAngle)
    {
        float angle = normalizedAngle * Mathf.PI * 2f;
        Vector2 artPoint = new Vector2(
            center.x * ArtWidth + Mathf.Cos(angle) * radius,
            center.y * ArtHeight + Mathf.Sin(angle) * radius);
        return new Vector2(
            bounds.xMin + artPoint.x / ArtWidth * bounds.width,
            bounds.yMax - artPoint.y / ArtHeight * bounds.height);
    }

    private void AddQuadVertex(Vector3 position, Color tint)
    {
        UIVertex vertex = UIVertex.simpleVert;
        vertex.position = position;
        vertex.color = tint;
        mesh.AddVert(vertex);
    }

    /// <summary>
    /// Keeps normalized centres on the art board, so the ray distances are never negative.
    /// </summary>
    private static Vector2 ClampCenter(Vector2 value) =>
        new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
}
