/*
 * Presents rhythm combat on a UI canvas. Each Present call takes a snapshot, ages the last
 * judgement ring, and binds pooled note views to the snapshot's cues, while OnPopulateMesh
 * rebuilds one feathered ring mesh from the stored grade, position and age. A new judgement is
 * detected by a changed serial, and the first snapshot after a reset only records a baseline.
 * Normalized positions are scaled to a 1920 by 1080 reference space and then mapped into the rect.
 * A separate sprite animator picks an action or looping idle frame for an Image and tints it.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI renderer for the rhythm combat band. It drives the pooled RhythmNoteView instances
/// and draws a fading ring where a cue was judged.
/// </summary>
[RequireComponent(typeof(CanvasRenderer))]
public sealed class ArcaneRhythmGraphic : MaskableGraphic
{
    /// <summary>
    /// PresentNoteViews logs a warning once if fewer than six non-null entries are present.
    /// </summary>
    public RhythmNoteView[] noteViews = Array.Empty<RhythmNoteView>();
    public bool abstractPresentation;

    private static readonly Color Cyan = new Color(0.20f, 0.86f, 1.00f, 1f);
    private static readonly Color Violet = new Color(0.66f, 0.40f, 1.00f, 1f);
    private static readonly Color Amber = new Color(0.96f, 0.78f, 0.48f, 1f);
    private RhythmCueView[] cues = Array.Empty<RhythmCueView>();
    private const int JudgementSegments = 48;
    private const float JudgementLifetime = 0.38f;
    private const float JudgementRingWidth = 2.5f;
    private const float JudgementStartRadius = 11f;
    private const float JudgementEndRadius = 19f;
    private const float MinimumArtScale = 0.001f;
    /// <summary>
    /// Keeps the pool warning to one log until ResetEffects clears it.
    /// </summary>
    private bool warnedMissingPool;
    private bool activeCues;
    private bool hasEventSerialBaseline;
    private int lastJudgementSerial;
    private int judgementGrade;
    private Vector2 judgementPosition;
    /// <summary>
    /// Starting at the lifetime means no ring is drawn until a judgement resets the age to zero.
    /// </summary>
    private float judgementAge = JudgementLifetime;
    private Rect bounds;
    /// <summary>
    /// Captured in OnPopulateMesh so AddRing and AddVertex can append to the helper; it is only
    /// meaningful during that call.
    /// </summary>
    private VertexHelper mesh;

    protected override void Awake()
    {
        base.Awake();
        raycastTarget = false;
        color = Color.white;
    }

    /// <summary>No-op; the graphic does not track a cast origin.</summary>
    public void SetBossCastOrigin(Vector2 origin) { }

    public static Color PhraseColor(int phrase)
    {
        // Even phrases are cyan and odd phrases violet, so phrase 3 gives violet.
        return (phrase & 1) == 0 ? Cyan : Violet;
    }

    /// <summary>
    /// Clears bindings and graphic events for a new battle.
    /// </summary>
    public void ResetEffects()
    {
        cues = Array.Empty<RhythmCueView>();
        activeCues = false;
        if (noteViews != null)
            foreach (RhythmNoteView noteView in noteViews)
                if (noteView != null)
                    noteView.Hide();
        judgementAge = JudgementLifetime;
        judgementGrade = 0;
        judgementPosition = Vector2.zero;
        // The next Present then adopts the current serial instead of replaying a judgement from
        // before the reset.
        hasEventSerialBaseline = false;
        warnedMissingPool = false;
        SetVerticesDirty();
    }

    /// <summary>Present cue presses and judgement rings from rhythm snapshots.</summary>
    public void Present(RhythmCombatSnapshot state, float deltaTime)
    {
        // A paused snapshot or a non-positive deltaTime freezes the views and the ring, and no
        // judgement is consumed.
        if (state == null || state.Paused || deltaTime <= 0f)
            return;
        if (judgementAge < JudgementLifetime)
            judgementAge += deltaTime;
        cues = state.Cues ?? Array.Empty<RhythmCueView>();
        // When the enemy is neither alive nor sealing, PresentNoteViews hides every view.
        activeCues = state.EnemyAlive || state.IsSealing;
        if (!hasEventSerialBaseline)
        {
            // Only the baseline is recorded here, so a judgement already present in the first
            // snapshot draws no ring.
            lastJudgementSerial = state.JudgementSerial;
            hasEventSerialBaseline = true;
        }
        else
        {
            ProcessJudgement(state);
        }
        PresentNoteViews(new Vector2(state.PointerX, state.PointerY), deltaTime);
        SetVerticesDirty();
    }

    /// <summary>No-op; spells are not presented by this graphic.</summary>
    public void QueueSpell(int kind, Vector2 origin, Vector2 normalizedTarget) { }

    /// <summary>No-op; misses are not presented by this graphic.</summary>
    public void ShowMiss(float normalizedX, float normalizedY) { }

    public void BeginDefeat()
    {
        ResetEffects();
    }

    public void AdvanceTransientEffects(float deltaTime)
    {
    }

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        // A grade of 0 (none since reset) or an expired age yields an empty mesh.
        if (judgementGrade <= 0 || judgementAge >= JudgementLifetime)
            return;
        mesh = helper;
        bounds = rectTransform.rect;
        float normalized = Mathf.Clamp01(judgementAge / JudgementLifetime);
        // Smoothstep easing: at normalized 0.25, eased is 0.15625, giving a radius of 11 + 8 ×
        // 0.15625 = 12.25 with alpha scaled by 0.75.
        float eased = normalized * normalized * (3f - 2f * normalized);
        float radius = Mathf.Lerp(JudgementStartRadius, JudgementEndRadius, eased);
        // Any grade other than 300 or 200 (100 or 50 after ProcessJudgement's filter) is amber.
        Color tint = judgementGrade == 300 ? Cyan : judgementGrade == 200 ? Violet : Amber;
        tint.a *= 1f - normalized;
        AddRing(judgementPosition, radius, JudgementRingWidth, tint);
    }

    /// <summary>Unit opacity for a cue's reveal ramp.</summary>
    public static float CueOpacity(RhythmCueView cue)
    {
        return RhythmNoteView.CueRevealProgress(cue);
    }

    /// <summary>
    /// The first pass hides any view whose bound cue is absent from the snapshot. The second pass
    /// gives each cue the view already bound to its id, or else the first unbound available view.
    /// </summary>
    private void PresentNoteViews(Vector2 normalizedPointer, float deltaTime)
    {
        int availableViews = 0;
        if (noteViews != null)
        {
            foreach (RhythmNoteView noteView in noteViews)
            {
                if (noteView == null)
                    continue;
                availableViews++;
                bool mapped = false;
                // With activeCues false, mapped stays false, so every view is hidden.
                if (activeCues && noteView.IsBound)
                    foreach (RhythmCueView cue in cues)
                        if (cue != null && cue.Id == noteView.CueId)
                        {
                            mapped = true;
                            break;
                        }
                if (!mapped)
                    noteView.Hide();
            }
            if (activeCues)
                foreach (RhythmCueView cue in cues)
                {
                    if (cue == null)
                        continue;
                    RhythmNoteView owner = null;
                    RhythmNoteView available = null;
                    foreach (RhythmNoteView noteView in noteViews)
                    {
                        if (noteView == null)
                            continue;
                        if (noteView.IsBound && noteView.CueId == cue.Id)
                        {
                            owner = noteView;
                            break;
                        }
                        // Only the first free view is kept as a fallback, and the loop keeps
                        // searching because a view already bound to this cue takes precedence.
                        if (!noteView.IsBound && noteView.IsAvailable && available == null)
                            available = noteView;
                    }
                    if (owner == null)
                        owner = available;
                    // With the pool exhausted, this cue is not shown this frame.
                    if (owner == null)
                        WarnMissingPool();
                    else
                        owner.Present(cue, normalizedPointer, 0f, deltaTime);
                }
        }
        // This counts non-null views even when no cues are active, so a short pool is reported
        // early.
        if (availableViews < 6)
            WarnMissingPool();
    }

    private void ProcessJudgement(RhythmCombatSnapshot state)
    {
        if (state.JudgementSerial == lastJudgementSerial)
            return;
        // The serial is stored before the grade check, so a change carrying an unrecognized grade
        // is consumed and never retried.
        lastJudgementSerial = state.JudgementSerial;
        int grade = state.LastJudgement;
        if (grade != 300 && grade != 200 && grade != 100 && grade != 50)
            return;
        judgementGrade = grade;
        judgementPosition = Pixels(state.JudgementX, state.JudgementY);
        judgementAge = 0f;
    }

    private void WarnMissingPool()
    {
        if (warnedMissingPool)
            return;
        warnedMissingPool = true;
        Debug.LogWarning("ArcaneRhythmGraphic needs six authored RhythmNoteView references in noteViews. Wire Battle/Rhythm note pool/Note 01..06; no runtime target objects or fallback target mesh will be created.", this);
    }

    private void AddRing(Vector2 center, float radius, float ringWidth, Color tint)
    {
        // This skips the fully faded ring at the end of its lifetime.
        if (tint.a <= 0f || radius <= 0f || ringWidth <= 0f)
            return;
        // Triangle indices are offset from the vertices already in the mesh.
        int baseVertex = mesh.currentVertCount;
        // The inner radius is clamped at zero. Radius 11 with width 2.5 gives inner 9.75 and outer
        // 12.25.
        float innerRadius = Mathf.Max(0f, radius - ringWidth * 0.5f);
        float outerRadius = radius + ringWidth * 0.5f;
        float feather = EdgeFeatherPixels();
        Color transparent = tint;
        transparent.a = 0f;
        // Using <= produces 49 columns, and the last one repeats angle 2π to close the seam
        // without wrapping indices.
        for (int segment = 0; segment <= JudgementSegments; segment++)
        {
            float theta = segment * Mathf.PI * 2f / JudgementSegments;
            Vector2 direction = new Vector2(Mathf.Cos(theta), Mathf.Sin(theta));
            // Four vertices per angle (transparent, opaque, opaque, transparent) form a solid band
            // between two feathered edges.
            AddVertex(center + direction * Mathf.Max(0f, innerRadius - feather), transparent);
            AddVertex(center + direction * innerRadius, tint);
            AddVertex(center + direction * outerRadius, tint);
            AddVertex(center + direction * (outerRadius + feather), transparent);
            if (segment != 0)
            {
                int previous = baseVertex + (segment - 1) * 4;
                int current = baseVertex + segment * 4;
                // Each of the three bands between adjacent columns gets two triangles, giving 48 ×
                // 3 × 2 = 288 triangles in all.
                for (int offset = 0; offset < 3; offset++)
                {
                    mesh.AddTriangle(previous + offset, current + offset, current + offset + 1);
                    mesh.AddTriangle(previous + offset, current + offset + 1, previous + offset + 1);
                }
            }
        }
    }

    private float EdgeFeatherPixels()
    {
        // 1.25 pixels on screen, in reference units: 1.25 at a rect width of 1920, 2.5 at 960. The
        // scale never drops below MinimumArtScale.
        float safeScale = bounds.width / 1920f;
        // At a rect width of 0.5, this gives 1.25 / (0.5 / 1920) = 4800 units.
        return 1.25f / Mathf.Max(MinimumArtScale, safeScale);
    }

    private int AddVertex(Vector2 point, Color tint)
    {
        UIVertex vertex = UIVertex.simpleVert;
        // x runs from the left edge and y down from the top, so the reference point (960, 540)
        // maps to the rect centre.
        vertex.position = new Vector3(bounds.xMin + point.x / 1920f * bounds.width, bounds.yMax - point.y / 1080f * bounds.height, 0f);
        // This is multiplied by the graphic's colour, which Awake sets to white.
        vertex.color = tint * color;
        mesh.AddVert(vertex);
        return mesh.currentVertCount - 1;
    }

    private static Vector2 Pixels(float x, float y)
    {
        // For example, (0.5, 0.25) becomes (960, 270).
        return new Vector2(x * 1920f, y * 1080f);
    }
}

/// <summary>
/// Plays sprite frames on an Image: idle frames loop, action frames play once over the
/// action progress.
/// </summary>
[RequireComponent(typeof(Image))]
public sealed class ArcaneSpriteAnimator : MonoBehaviour
{
    public Sprite[] IdleFrames = Array.Empty<Sprite>();
    public Sprite[] ActionFrames = Array.Empty<Sprite>();
    public float IdleFramesPerSecond = 2.4f;
    /// <summary>
    /// Fetched lazily on the first Present call.
    /// </summary>
    private Image target;

    /// <summary>Shows the action frame for a non-negative progress, otherwise the looping idle frame.</summary>
    public void Present(float phase, float actionProgress, float hit, float opacity = 1f)
    {
        if (target == null)
            target = GetComponent<Image>();
        if (target == null)
            return;
        // Action frames are used only for a non-negative progress and a non-empty action array.
        Sprite[] frames = actionProgress >= 0f && ActionFrames != null && ActionFrames.Length > 0 ? ActionFrames : IdleFrames;
        if (frames == null || frames.Length == 0)
            return;
        int index;
        if (actionProgress >= 0f && ActionFrames != null && ActionFrames.Length > 0)
        {
            // With four frames, a progress of 0.6 gives floor(2.4) = 2, and a progress of 1 would
            // give 4, which is clamped to 3.
            index = Mathf.Clamp(Mathf.FloorToInt(Mathf.Clamp01(actionProgress) * frames.Length), 0, frames.Length - 1);
        }
        else
        {
            // Repeat wraps the frame count: phase 2 at 2.4 frames per second with three frames
            // gives 4.8, which wraps to 1.8 and index 1.
            index = Mathf.FloorToInt(Mathf.Repeat(phase * IdleFramesPerSecond, frames.Length));
        }
        target.sprite = frames[index];
        // A hit of 0 stays white and a hit of 1 reaches a pale blue.
        Color tint = Color.Lerp(Color.white, new Color(0.78f, 0.90f, 1f, 1f), Mathf.Clamp01(hit));
        tint.a = Mathf.Clamp01(opacity);
        target.color = tint;
    }
}
