/*
 * Renders a full-rect UI backdrop whose look comes from a private material built on concertShader,
 * driven by state that callers advance through Present during play or PresentMenu otherwise. Each
 * advance moves a clock, decaying press and feed reactions, a smoothed energy and pulse, a sampled
 * audio spectrum and a ring of up to 24 in-flight spells. PrepareMaterial copies that state into
 * the sent* fields, and ApplyParameters writes them as shader properties on the owned material and
 * on whatever material is really used for rendering. OnPopulateMesh emits a background quad,
 * spectrum bars along the four edges and, in play mode, each spell's halo, core and trail, tagging
 * every quad with an effect code in uv1. Once BeginFinale or BeginFailure runs, ordinary updates
 * stop and only AdvanceEnding moves time until that ending's duration is used up.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteAlways]
[RequireComponent(typeof(CanvasRenderer))]
[DisallowMultipleComponent]
[AddComponentMenu("UI/Resonance Concert Graphic")]
public sealed class ResonanceConcertGraphic : MaskableGraphic
{
    /// <summary>
    /// Present maps SongTime from -3.6 up to 0 onto intro 0..1; for example SongTime -1.8 gives
    /// (-1.8 + 3.6) / 3.6 = 0.5.
    /// </summary>
    public const float IntroDuration = 3.6f;

    /// <summary>
    /// Length in seconds of each ending; previewFinale is also scaled by FinaleDuration into
    /// seconds.
    /// </summary>
    private const float FinaleDuration = 5.8f;
    private const float FailureDuration = 3.6f;
    /// <summary>
    /// Flight time of one spell; a spell that reaches this age is retired and restarts the feed
    /// reaction.
    /// </summary>
    private const float SpellDuration = 0.78f;
    /// <summary>
    /// Minimum clock gap between accepted presses. lastPressTime starts at minus this value, so a
    /// press at clock 0 already passes.
    /// </summary>
    private const float PressInterval = 0.055f;
    private const float SpectrumInterval = 0.05f;
    /// <summary>
    /// Per-second exponential rates: a reaction of 1 falls to e^-5, about 0.007, after one second
    /// of presented time.
    /// </summary>
    private const float ReactionDecay = 5f;
    private const float FeedDecay = 3.8f;
    /// <summary>
    /// Floor for rect sizes so that aspect and scale never divide by zero.
    /// </summary>
    private const float MinimumDimension = 1f;
    private const float TrailLength = 0.2f;
    /// <summary>
    /// Beat period used when there is no snapshot, giving a pulse peak every half second.
    /// </summary>
    private const float AmbientBeatSeconds = 0.5f;
    private const float StarRadius = 0.0095f;

    private const int SpellCapacity = 24;
    private const int TrailSegments = 10;
    /// <summary>
    /// Number of bins read by GetSpectrumData, which needs a power of two. Each bin spans
    /// sampleRate / 1024 Hz, e.g. 46.875 Hz at 48000 Hz.
    /// </summary>
    private const int SpectrumSize = 512;
    /// <summary>
    /// Logarithmically spaced bands that feed the edge bars.
    /// </summary>
    private const int SpectrumBands = 32;
    private const int HorizontalEdgeBars = 48;
    private const int VerticalEdgeBars = 28;
    /// <summary>
    /// Pixel sizes below are authored for a 1080-high rect and multiplied by rect.height / 1080.
    /// </summary>
    private const float ArtboardHeight = 1080f;
    private const float MinimumBarHeight = 8f;
    private const float MaximumBarHeight = 28f;
    private const float EdgeInset = 3f;
    private const float EdgeCornerMargin = 34f;
    private const float EdgeBarWidth = 4f;
    private const float SpectrumMinimumFrequency = 45f;
    private const float SpectrumMaximumFrequency = 12000f;
    private const float SpectrumGain = 36f;
    /// <summary>
    /// Subtracted from a band's peak before SpectrumGain, so very quiet bins give a target of zero.
    /// </summary>
    private const float SpectrumNoiseFloor = 2e-5f;
    /// <summary>
    /// Bars rise at SpectrumAttack and fall at SpectrumRelease, so peaks snap up and ease down.
    /// </summary>
    private const float SpectrumAttack = 22f;
    private const float SpectrumRelease = 5f;
    /// <summary>
    /// uv1.x tag for bar quads; spell halos and cores use 2, trails 1 and the background 0.
    /// </summary>
    private const float SpectrumEffectChannel = 3f;
    private const float SpectrumReducedMotion = 0.3f;
    private const float PreviewBandFrequency = 0.73f;
    private const float FallbackBandFrequency = 0.61f;
    private const float SpectrumBeatDecay = 7f;
    /// <summary>
    /// Energy uses bins 1 to 27 only, so it follows the low end of the spectrum.
    /// </summary>
    private const int EnergySampleBins = 28;
    private const float EnergySpectrumGain = 16f;
    /// <summary>
    /// Normalized point every spell flies to. ArtPoint measures y down from the top, so 0.47 sits
    /// just above the middle.
    /// </summary>
    private const float CoreX = 0.5f;
    private const float CoreY = 0.47f;
    /// <summary>
    /// Property IDs are looked up once and shared by all instances.
    /// </summary>
    private static readonly int IntroId = Shader.PropertyToID("_ConcertIntro");
    private static readonly int ReactionId = Shader.PropertyToID("_ConcertReaction");
    private static readonly int FeedId = Shader.PropertyToID("_ConcertFeed");
    private static readonly int ClockId = Shader.PropertyToID("_ConcertTime");
    private static readonly int EnergyId = Shader.PropertyToID("_ConcertEnergy");
    private static readonly int PulseId = Shader.PropertyToID("_ConcertPulse");
    private static readonly int AspectId = Shader.PropertyToID("_ConcertAspect");
    private static readonly int FinaleId = Shader.PropertyToID("_ConcertFinale");
    private static readonly int FailureId = Shader.PropertyToID("_ConcertFailure");
    private static readonly int MotionId = Shader.PropertyToID("_ConcertReducedMotion");
    private static readonly int BackgroundOnlyId = Shader.PropertyToID("_ConcertBackgroundOnly");
    /// <summary>
    /// Kind 4 draws gold, Kind 2 violet, and any other kind cyan.
    /// </summary>
    private static readonly Color CyanSpell = new Color(0.32f, 0.88f, 1f, 1f);
    private static readonly Color VioletSpell = new Color(0.68f, 0.49f, 1f, 1f);
    private static readonly Color GoldSpell = new Color(1f, 0.78f, 0.36f, 1f);

    /// <summary>
    /// With no shader there is no owned material and OnPopulateMesh leaves the mesh empty.
    /// </summary>
    [SerializeField]
    public Shader concertShader;

    [SerializeField]
    public bool backgroundOnly;

    /// <summary>
    /// The preview* fields matter only in edit mode with previewInEditor set, where PrepareMaterial
    /// sends them in place of live state.
    /// </summary>
    public bool previewInEditor = true;
    [Range(0f, 1f)]
    public float previewEnergy = 0.45f;
    public float previewTime = 12f;
    [Range(0f, 1f)]
    public float previewFinale;
    [SerializeField]
    [Range(0f, 1f)]
    public float previewIntro = 1f;
    [SerializeField]
    [Range(0f, 1f)]
    public float previewFailure;
    [SerializeField]
    [Range(0f, 1f)]
    public float previewReaction;
    /// <summary>
    /// Shrinks spell curve bend, trail alpha, bar heights and bar alpha, and is also sent to the
    /// shader as 0 or 1.
    /// </summary>
    public bool reducedMotion;

    /// <summary>
    /// reaction jumps to 1 on a press and decays; reactionAge and feedAge count seconds since the
    /// last press or landing.
    /// </summary>
    private float intro;
    private float reaction;
    private float reactionAge;
    private float feed;
    private float feedAge;
    private float lastPressTime = -PressInterval;
    /// <summary>
    /// Values computed once per PrepareMaterial, so every material that ApplyParameters touches
    /// gets identical numbers.
    /// </summary>
    private float sentIntro;
    private Vector4 sentReaction;
    private Vector4 sentFeed;
    /// <summary>
    /// Normalized press point, starting at the core until the first accepted press.
    /// </summary>
    private Vector2 pressPosition = new Vector2(CoreX, CoreY);
    /// <summary>
    /// Ring buffer of spells; nextSpell is the slot the next queued spell overwrites, active or
    /// not.
    /// </summary>
    private readonly Spell[] spells = new Spell[SpellCapacity];
    private readonly float[] spectrum = new float[SpectrumSize];
    private readonly float[] spectrumHeights = new float[SpectrumBands];
    private readonly float[] spectrumTargets = new float[SpectrumBands];
    /// <summary>
    /// Per-band bin ranges, first inclusive and last exclusive, rebuilt when the output sample rate
    /// changes.
    /// </summary>
    private readonly int[] spectrumFirstBins = new int[SpectrumBands];
    private readonly int[] spectrumLastBins = new int[SpectrumBands];
    /// <summary>
    /// Starts at zero, which never equals a rate of at least 1, so the first UpdateSpectrum builds
    /// the band table.
    /// </summary>
    private int spectrumSampleRate;
    /// <summary>
    /// Created at runtime with HideAndDontSave and kept out of serialization, so it is never
    /// written to the scene.
    /// </summary>
    [System.NonSerialized]
    private Material ownedMaterial;
    private AudioSource music;
    /// <summary>
    /// Null means no gameplay snapshot; UpdateSpectrum then falls back to the ambient beat.
    /// </summary>
    private RhythmCombatSnapshot latestState;
    private float energy = 0.3f;
    private Ending ending;
    /// <summary>
    /// Seconds since the current ending began, capped at its duration by AdvanceEnding.
    /// </summary>
    private float endingTime;
    private float clock;
    private float pulse;
    private float audioEnergy;
    private float spectrumTimer;
    private int nextSpell;
    /// <summary>
    /// Set by canvas or rect changes and consumed by Update, which rebuilds material parameters and
    /// mesh.
    /// </summary>
    private bool refreshRequested = true;
    private float sentClock;
    private float sentEnergy;
    private float sentFinale;
    private float sentFailure;
    private float sentPulse;
    private float sentAspect;
    private float sentMotion;

    private enum Ending
    {
        None,
        Finale,
        Failure
    }

    /// <summary>
    /// Rises from 0 to 1 over FailureDuration, e.g. 1.8 s gives 0.5; it is also sent to the shader
    /// and fades the edge bars.
    /// </summary>
    public float FailureProgress => ending == Ending.Failure ? Mathf.Clamp01(endingTime / FailureDuration) : 0f;
    /// <summary>
    /// Both flags turn false once endingTime reaches the duration, though the ending itself stays
    /// set.
    /// </summary>
    public bool IsFinaleAnimating => ending == Ending.Finale && endingTime < FinaleDuration;
    public bool IsFailureAnimating => ending == Ending.Failure && endingTime < FailureDuration;

    /// <summary>
    /// Start is the normalized launch point, Kind picks colour, bend and size, and Age drives
    /// progress along the curve.
    /// </summary>
    private struct Spell
    {
        public bool Active;
        public int Kind;
        public float Age;
        public Vector2 Start;
    }

    /// <summary>
    /// Clears the old spectrum so the previous source's bars and energy do not carry over. A null
    /// source is allowed: bars then use the beat fallback.
    /// </summary>
    public void BindMusic(AudioSource source)
    {
        music = source;
        spectrumTimer = 0f;
        audioEnergy = 0f;
        System.Array.Clear(spectrum, 0, spectrum.Length);
        System.Array.Clear(spectrumHeights, 0, spectrumHeights.Length);
        System.Array.Clear(spectrumTargets, 0, spectrumTargets.Length);
        SetVerticesDirty();
    }

    /// <summary>
    /// Returns every animated value to its starting state, including intro 0 and no snapshot, then
    /// pushes the cleared values to the material.
    /// </summary>
    public void ResetPresentation()
    {
        System.Array.Clear(spells, 0, spells.Length);
        ending = Ending.None;
        endingTime = 0f;
        clock = 0f;
        intro = 0f;
        reaction = feed = reactionAge = feedAge = 0f;
        lastPressTime = -PressInterval;
        energy = 0.3f;
        pulse = 0f;
        audioEnergy = 0f;
        spectrumTimer = 0f;
        nextSpell = 0;
        System.Array.Clear(spectrum, 0, spectrum.Length);
        System.Array.Clear(spectrumHeights, 0, spectrumHeights.Length);
        System.Array.Clear(spectrumTargets, 0, spectrumTargets.Length);
        latestState = null;
        RefreshPresentation();
        SetVerticesDirty();
    }

    /// <summary>
    /// The snapshot is stored before the pause check, so a paused state also blocks presses and
    /// queued spells, and nothing advances or refreshes while paused.
    /// </summary>
    public void Present(RhythmCombatSnapshot state, float deltaTime)
    {
        latestState = state;
        if (state == null || state.Paused)
        {
            return;
        }
        float step = SafeStep(deltaTime);

        // Once an ending has started, only the ending timeline moves and energy, pulse and spells
        // stay frozen.
        if (ending != Ending.None)
        {
            AdvanceEnding(step);
            return;
        }

        intro = Mathf.Clamp01((state.SongTime + IntroDuration) / IntroDuration);
        clock += step;
        AdvanceReactions(step);
        UpdateSpectrum(step);
        // Rest sections use a fixed 0.15. Otherwise e.g. intensity 1, flow 1 and audio energy 1
        // give 0.18 + 0.34 + 0.14 + 0.3 = 0.96, clamped to 1 at most.
        var target = state.IsRest
            ? 0.15f
            : Mathf.Clamp01(0.18f + state.SectionIntensity * 0.34f +
                            state.Flow * 0.14f + audioEnergy * 0.3f);
        // Frame-rate independent easing: after one second about 1 - e^-3, roughly 95%, of the gap
        // to the target is closed.
        energy = Mathf.Lerp(energy, target, 1f - Mathf.Exp(-step * 3f));
        // The pulse decays within each beat: 0.95 at phase 0 (0.22 in rests) and 0.95·e^-3.5,
        // about 0.029, at phase 0.5, never dropping below 45% of audio energy.
        pulse = Mathf.Max(Mathf.Exp(-Mathf.Repeat(state.BeatPhase, 1f) * 7f) *
                          (state.IsRest ? 0.22f : 0.95f),
                          audioEnergy * 0.45f);
        AdvanceSpells(step);
        RefreshPresentation();
    }

    /// <summary>
    /// Leaving gameplay cancels any ending and drops all spells once, marking the mesh dirty; the
    /// menu then shows a full intro, energy easing to 0.4 and a 0.5-peak ambient pulse.
    /// </summary>
    public void PresentMenu(float deltaTime)
    {
        float step = SafeStep(deltaTime);
        if (latestState != null || ending != Ending.None)
        {
            ending = Ending.None;
            endingTime = 0f;
            System.Array.Clear(spells, 0, spells.Length);
            SetVerticesDirty();
        }
        latestState = null;
        intro = 1f;
        clock += step;
        AdvanceReactions(step);
        UpdateSpectrum(step);
        energy = Mathf.Lerp(energy, 0.4f, 1f - Mathf.Exp(-step * 3f));
        pulse = Mathf.Exp(-Mathf.Repeat(clock / AmbientBeatSeconds, 1f) * 7f) * 0.5f;
        RefreshPresentation();
    }

    /// <summary>
    /// Ignored during an ending, while paused, for non-finite coordinates, or within 55 ms of
    /// presented clock time since the last accepted press. Clock moves only through the Present
    /// methods and AdvanceEnding.
    /// </summary>
    public void ReactToPress(float normalizedX, float normalizedY)
    {
        if (ending != Ending.None || (latestState != null && latestState.Paused))
        {
            return;
        }

        if (!IsFinite(normalizedX) || !IsFinite(normalizedY) || clock - lastPressTime < PressInterval)
        {
            return;
        }

        lastPressTime = clock;
        // Off-screen coordinates are clamped to the rect edge rather than rejected.
        pressPosition = new Vector2(Mathf.Clamp01(normalizedX), Mathf.Clamp01(normalizedY));
        reaction = 1f;
        reactionAge = 0f;
        RefreshPresentation();
    }

    /// <summary>
    /// Ages grow linearly while strengths fall exponentially, so the shader gets both how strong
    /// and how old each reaction is.
    /// </summary>
    private void AdvanceReactions(float step)
    {
        reactionAge += step;
        feedAge += step;
        reaction *= Mathf.Exp(-step * ReactionDecay);
        feed *= Mathf.Exp(-step * FeedDecay);
    }

    /// <summary>
    /// Writes the spell into the next ring slot; with all 24 slots busy the oldest queued spell is
    /// replaced. Spells age only inside Present, so in menus they stay still until PresentMenu
    /// clears them.
    /// </summary>
    public void QueueFeedingProjectile(int kind, float normalizedX, float normalizedY)
    {
        if (ending != Ending.None ||
            (latestState != null && latestState.Paused))
        {
            return;
        }

        if (!IsFinite(normalizedX) || !IsFinite(normalizedY))
        {
            return;
        }

        spells[nextSpell] = new Spell
        {
            Active = true,
            Kind = kind,
            Age = 0f,
            Start = new Vector2(Mathf.Clamp01(normalizedX), Mathf.Clamp01(normalizedY))
        };
        // Wraps after slot 23 back to 0.
        nextSpell = (nextSpell + 1) % SpellCapacity;
        SetVerticesDirty();
    }

    /// <summary>
    /// Same behaviour as QueueFeedingProjectile under a second name.
    /// </summary>
    public void QueueSpell(int kind, float normalizedX, float normalizedY)
    {
        QueueFeedingProjectile(kind, normalizedX, normalizedY);
    }

    /// <summary>
    /// The first ending wins: a later BeginFinale or BeginFailure is ignored. Clearing spells means
    /// no further landings can restart the feed reaction.
    /// </summary>
    public void BeginFinale()
    {
        if (ending != Ending.None)
        {
            return;
        }

        ending = Ending.Finale;
        endingTime = 0f;
        System.Array.Clear(spells, 0, spells.Length);
        SetVerticesDirty();
        RefreshPresentation();
    }

    public void BeginFailure()
    {
        if (ending != Ending.None)
        {
            return;
        }

        ending = Ending.Failure;
        endingTime = 0f;
        System.Array.Clear(spells, 0, spells.Length);
        SetVerticesDirty();
        RefreshPresentation();
    }

    /// <summary>
    /// Step is truncated to the time left, so over the whole ending the clock advances exactly by
    /// the duration; e.g. endingTime 5.7 with step 0.2 advances by 0.1. The pulse is held at zero.
    /// </summary>
    public void AdvanceEnding(float deltaTime)
    {
        if (ending == Ending.None || (latestState != null && latestState.Paused))
        {
            return;
        }

        float step = SafeStep(deltaTime);
        float total = ending == Ending.Finale ? FinaleDuration : FailureDuration;
        if (endingTime >= total)
        {
            return;
        }

        float actualStep = Mathf.Min(step, total - endingTime);
        endingTime = Mathf.Min(total, endingTime + actualStep);
        clock += actualStep;
        AdvanceReactions(actualStep);
        UpdateSpectrum(actualStep);
        pulse = 0f;
        RefreshPresentation();
        SetVerticesDirty();
    }

    /// <summary>
    /// raycastTarget is forced off so the backdrop never catches UI input. The pending-refresh flag
    /// is cleared because a refresh has just run.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();
        raycastTarget = false;
        EnableVertexChannels();
        RefreshPresentation();
        refreshRequested = false;
    }

    /// <summary>
    /// Disabling destroys the owned material; PrepareMaterial builds a new one once the component
    /// is active again.
    /// </summary>
    protected override void OnDisable()
    {
        base.OnDisable();
        ReleaseMaterial();
    }

    protected override void OnDestroy()
    {
        ReleaseMaterial();
        base.OnDestroy();
    }

    /// <summary>
    /// A new canvas may lack the TexCoord1 channel, without which the uv1 effect codes would not
    /// reach the shader.
    /// </summary>
    protected override void OnCanvasHierarchyChanged()
    {
        base.OnCanvasHierarchyChanged();
        EnableVertexChannels();
        refreshRequested = true;
    }

    protected override void OnRectTransformDimensionsChange()
    {
        base.OnRectTransformDimensionsChange();
        refreshRequested = true;
    }

    /// <summary>
    /// Runs in edit mode too because of ExecuteAlways. It returns early when nothing is pending and
    /// the material already uses concertShader, or when nothing is pending and no shader is set.
    /// </summary>
    private void Update()
    {
        if (!refreshRequested && ownedMaterial != null && ownedMaterial.shader == concertShader)
        {
            return;
        }

        if (!refreshRequested && concertShader == null)
        {
            return;
        }

        // Reached when a refresh was requested or the shader differs from the material's, e.g.
        // after assigning a new shader; material and mesh are both rebuilt.
        refreshRequested = false;
        RefreshPresentation();
        SetMaterialDirty();
        SetVerticesDirty();
    }

    /// <summary>
    /// Reading the material creates the owned one on demand, falling back to the base material when
    /// no shader is set.
    /// </summary>
    public override Material material
    {
        get
        {
            PrepareMaterial();
            return ownedMaterial != null ? ownedMaterial : base.material;
        }
        set => base.material = value;
    }

    /// <summary>
    /// The base method may return a stencil copy for masking; parameters are copied onto it so
    /// masked rendering shows the same values.
    /// </summary>
    public override Material GetModifiedMaterial(Material baseMaterial)
    {
        PrepareMaterial();
        Material source = ownedMaterial != null ? ownedMaterial : baseMaterial;
        Material material = base.GetModifiedMaterial(source);
        if (ownedMaterial != null && material != null)
        {
            ApplyParameters(material);
        }

        return material;
    }

    /// <summary>
    /// With no owned material the renderer gets zero materials, so nothing is drawn with a default
    /// material.
    /// </summary>
    protected override void UpdateMaterial()
    {
        if (!IsActive())
        {
            return;
        }

        PrepareMaterial();
        if (ownedMaterial == null)
        {
            canvasRenderer.materialCount = 0;
            return;
        }

        base.UpdateMaterial();
    }

    /// <summary>
    /// The mesh stays empty without a shader, or in edit mode with preview off.
    /// </summary>
    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        PrepareMaterial();
        if (concertShader == null || (!Application.isPlaying && !previewInEditor))
        {
            return;
        }

        // Background quad covering the whole rect, tagged with effect code 0 in uv1.
        Rect rect = GetPixelAdjustedRect();
        AddQuad(helper, new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMin, rect.yMax),
            new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMax, rect.yMin), color, Vector4.zero, false);
        AddPerimeterSpectrum(helper, rect);

        // Spells are only drawn while playing.
        if (!Application.isPlaying)
        {
            return;
        }

        // Spell sizes scale with rect height, floored at 1 so a collapsed rect still gives finite
        // sizes.
        float height = Mathf.Max(MinimumDimension, rect.height);
        for (int i = 0; i < SpellCapacity; i++)
        {
            Spell spell = spells[i];
            if (!spell.Active)
            {
                continue;
            }

            // raw is linear flight time; progress eases out, e.g. raw 0.5 gives 1 - 0.25 = 0.75 of
            // the curve.
            float raw = Mathf.Clamp01(spell.Age / SpellDuration);
            float progress = 1f - (1f - raw) * (1f - raw);
            // SmoothStep clamps its input, so visibility stays 1 until raw 0.88 and then fades to
            // 0 at landing.
            float visibility = 1f - Mathf.SmoothStep(0f, 1f, (raw - 0.88f) / 0.12f);
            Color spellColor = spell.Kind == 4 ? GoldSpell :
                spell.Kind == 2 ? VioletSpell : CyanSpell;
            spellColor *= color;
            Vector2 position = ArtPoint(rect, SpellPoint(spell, progress));
            float arrival = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.45f, 1f, raw));
            // About 1% of rect height, growing from 95% to 105% from 45% of the flight on. At 1080 px a
            // cyan core has a radius of about 10 px.
            float radius = height * StarRadius * (spell.Kind == 4 ? 1.12f : 1f) * Mathf.Lerp(0.95f, 1.05f, arrival);
            Color halo = spellColor;
            halo.a *= 0.24f;
            float haloRadius = radius * 1.35f;
            // uv1.x 2 marks spell quads, uv1.y carries visibility, and uv1.z is 4 for violet
            // spells and 5 for the rest.
            Vector4 effect = new Vector4(2f, visibility, spell.Kind == 2 ? 4f : 5f, 0f);
            AddQuad(helper, position + new Vector2(-haloRadius, -haloRadius),
                position + new Vector2(-haloRadius, haloRadius),
                position + new Vector2(haloRadius, haloRadius),
                position + new Vector2(haloRadius, -haloRadius), halo,
                effect, false);

            // The core is the spell colour pushed 28% toward white, drawn after the halo so it
            // sits on top.
            Color bright = Color.Lerp(spellColor, Color.white, 0.28f);
            AddQuad(helper, position + new Vector2(-radius, -radius),
                position + new Vector2(-radius, radius), position + new Vector2(radius, radius),
                position + new Vector2(radius, -radius), bright, effect, false);

            // Ten segments, each 0.1 of TrailLength (0.02 of progress), run back from the head.
            // Parts behind the start clamp to 0 and are skipped; e.g. at progress 0.1 segments 5
            // to 9 have zero length.
            for (int segment = 0; segment < TrailSegments; segment++)
            {
                float a = segment / (float)TrailSegments;
                float end = Mathf.Max(0f, progress - a * TrailLength);
                float start = Mathf.Max(0f, progress - (a + 0.1f) * TrailLength);
                if (end <= start)
                {
                    continue;
                }

                Vector2 startPoint = ArtPoint(rect, SpellPoint(spell, start));
                Vector2 endPoint = ArtPoint(rect, SpellPoint(spell, end));
                Vector2 direction = endPoint - startPoint;
                // Skips near-zero segments, whose normalized perpendicular would be undefined.
                if (direction.sqrMagnitude < 0.0001f)
                {
                    continue;
                }

                Vector2 side = new Vector2(-direction.y, direction.x).normalized;
                // Width tapers from full at the head to 30% at the tail, with violet trails
                // slightly wider.
                float width = height * (spell.Kind == 2 ? 0.0035f : 0.0028f) * (1f - a * 0.7f);
                float alpha = visibility * (1f - a) * (reducedMotion ? 0.24f : 0.5f);
                AddQuad(helper, startPoint - side * width, startPoint + side * width,
                    endPoint + side * width, endPoint - side * width, spellColor,
                    new Vector4(1f, alpha, 0f, 0f), true);
            }
        }

    }

    /// <summary>
    /// uv1 effect codes are lost unless the canvas passes TexCoord1 to shaders.
    /// </summary>
    private void EnableVertexChannels()
    {
        if (canvas != null)
        {
            canvas.additionalShaderChannels |= AdditionalCanvasShaderChannels.TexCoord1;
        }
    }

    /// <summary>
    /// materialForRendering can be a modified copy, e.g. for masking, which would otherwise keep
    /// stale values until the next material rebuild.
    /// </summary>
    private void RefreshPresentation()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        PrepareMaterial();
        if (ownedMaterial == null)
        {
            return;
        }

        Material renderMaterial = materialForRendering;
        if (renderMaterial != null && renderMaterial != ownedMaterial)
        {
            ApplyParameters(renderMaterial);
        }
    }

    /// <summary>
    /// Does nothing while inactive. A missing shader releases the owned material, and a changed
    /// shader replaces it.
    /// </summary>
    private void PrepareMaterial()
    {
        if (!isActiveAndEnabled)
        {
            return;
        }

        if (concertShader == null)
        {
            ReleaseMaterial();
            return;
        }

        if (ownedMaterial == null || ownedMaterial.shader != concertShader)
        {
            ReleaseMaterial();
            ownedMaterial = new Material(concertShader)
            {
                name = "Resonance Concert (Owned)",
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        // Assigning m_Material makes the base Graphic render with the owned material.
        m_Material = ownedMaterial;
        bool editorPreview = !Application.isPlaying && previewInEditor;
        sentClock = editorPreview ? Mathf.Max(0f, previewTime) : clock;
        sentEnergy = editorPreview ? Mathf.Clamp01(previewEnergy) : energy;
        sentPulse = editorPreview ? 0.2f : pulse;
        // -1 means no finale; otherwise seconds into it. In preview a fraction maps to seconds,
        // e.g. 0.5 gives 2.9.
        sentFinale = editorPreview
            ? (previewFinale > 0f ? Mathf.Clamp01(previewFinale) * FinaleDuration : -1f)
            : (ending == Ending.Finale ? endingTime : -1f);
        sentIntro = editorPreview ? Mathf.Clamp01(previewIntro) : intro;
        sentReaction = editorPreview ? new Vector4(0.5f, 0.68f, previewReaction, 0.12f)
            : new Vector4(pressPosition.x, pressPosition.y, reaction, reactionAge);
        sentFeed = editorPreview ? Vector4.zero : new Vector4(feed, feedAge, 0f, 0f);
        sentFailure = editorPreview ? Mathf.Clamp01(previewFailure) : FailureProgress;
        sentMotion = reducedMotion ? 1f : 0f;
        Rect rect = rectTransform.rect;
        // Uses the unadjusted rect size; e.g. 1920 by 1080 gives about 1.78.
        sentAspect = Mathf.Max(MinimumDimension, rect.width) / Mathf.Max(MinimumDimension, rect.height);
        ApplyParameters(ownedMaterial);
    }

    private void ApplyParameters(Material target)
    {
        target.SetFloat(ClockId, sentClock);
        target.SetFloat(EnergyId, sentEnergy);
        target.SetFloat(PulseId, sentPulse);
        target.SetFloat(AspectId, sentAspect);
        target.SetFloat(FinaleId, sentFinale);
        target.SetFloat(FailureId, sentFailure);
        target.SetFloat(MotionId, sentMotion);
        target.SetFloat(BackgroundOnlyId, backgroundOnly ? 1f : 0f);
        target.SetFloat(IntroId, sentIntro);
        target.SetVector(ReactionId, sentReaction);
        target.SetVector(FeedId, sentFeed);
    }

    /// <summary>
    /// References are cleared before destruction so nothing keeps pointing at a destroyed material.
    /// Any cached stencil copy is also removed.
    /// </summary>
    private void ReleaseMaterial()
    {
        if (ownedMaterial == null)
        {
            return;
        }

        Material material = ownedMaterial;
        ownedMaterial = null;
        if (m_Material == material)
        {
            m_Material = null;
        }

        StencilMaterial.Remove(m_MaskMaterial);
        m_MaskMaterial = null;

        // Destroy cannot be used outside play mode, so edit mode destroys immediately.
        if (Application.isPlaying)
        {
            Destroy(material);
        }
        else
        {
            DestroyImmediate(material);
        }
    }

    /// <summary>
    /// Recomputes only when the output rate changes. At 48000 Hz: bin width 46.875, top 12000,
    /// ratio about 267, and band 0 (45 to about 53.6 Hz) covers bin 1 only after clamping.
    /// </summary>
    private void EnsureSpectrumBands()
    {
        int sampleRate = Mathf.Max(1, AudioSettings.outputSampleRate);
        if (spectrumSampleRate == sampleRate)
        {
            return;
        }

        spectrumSampleRate = sampleRate;
        float binWidth = sampleRate / (float)(SpectrumSize * 2);
        float topFrequency = Mathf.Min(SpectrumMaximumFrequency, sampleRate * 0.5f);
        float ratio = Mathf.Max(1f, topFrequency / SpectrumMinimumFrequency);
        for (int band = 0; band < SpectrumBands; band++)
        {
            float start = SpectrumMinimumFrequency * Mathf.Pow(ratio, band / (float)SpectrumBands);
            float end = SpectrumMinimumFrequency * Mathf.Pow(ratio, (band + 1f) / SpectrumBands);
            spectrumFirstBins[band] = Mathf.Clamp(Mathf.FloorToInt(start / binWidth), 1, SpectrumSize - 1);
            // The last bin is kept above the first, so each band reads at least one bin, and the
            // top band ends at 12000 / 46.875 = 256.
            spectrumLastBins[band] = Mathf.Clamp(Mathf.CeilToInt(end / binWidth), spectrumFirstBins[band] + 1, SpectrumSize);
        }
    }

    /// <summary>
    /// Samples the music every 0.05 s of accumulated step, keeping the remainder so the rate does
    /// not drift. Bar heights ease every call.
    /// </summary>
    private void UpdateSpectrum(float step)
    {
        EnsureSpectrumBands();
        spectrumTimer += step;
        bool playing = music != null && music.isPlaying && !music.mute && music.volume > 0f;
        if (spectrumTimer >= SpectrumInterval)
        {
            spectrumTimer %= SpectrumInterval;
            if (playing)
            {
                music.GetSpectrumData(spectrum, 0, FFTWindow.BlackmanHarris);
            }
            float energyTotal = 0f;
            if (playing)
            {
                // Bin 0 is skipped and higher bins weigh less by 1 / sqrt(i), so energy leans on
                // the lowest bins.
                for (int i = 1; i < EnergySampleBins; i++)
                {
                    energyTotal += spectrum[i] / Mathf.Sqrt(i);
                }
            }

            // Each sample moves audio energy 55% toward the new value; with no playing source the
            // value eases toward 0.
            audioEnergy = Mathf.Lerp(audioEnergy,
                Mathf.Clamp01(energyTotal * EnergySpectrumGain), 0.55f);
            for (int band = 0; band < SpectrumBands; band++)
            {
                float peak = 0f;
                if (playing)
                {
                    for (int bin = spectrumFirstBins[band]; bin < spectrumLastBins[band]; bin++)
                    {
                        peak = Mathf.Max(peak, spectrum[bin]);
                    }
                }
                // The square root lifts quiet bands: a peak of 0.01 gives (0.01 - 0.00002) × 36,
                // about 0.36, then about 0.6.
                spectrumTargets[band] = Mathf.Sqrt(Mathf.Clamp01(
                    Mathf.Max(0f, peak - SpectrumNoiseFloor) * SpectrumGain));
            }
        }

        // Uses the snapshot's beat phase when there is one, otherwise the ambient half-second
        // beat.
        float beat = Mathf.Exp(-Mathf.Repeat(latestState != null ? latestState.BeatPhase :
            clock / AmbientBeatSeconds, 1f) * SpectrumBeatDecay);
        float restScale = latestState != null && latestState.IsRest ? 0.25f : 1f;
        bool changed = false;
        for (int i = 0; i < SpectrumBands; i++)
        {
            // Fixed per-band shape between 0.22 and 0.65 so bars still beat without audio, cut to
            // a quarter in rest sections.
            float wave = 0.5f + 0.5f * Mathf.Sin(i * FallbackBandFrequency);
            float fallback = restScale * beat * Mathf.Lerp(0.22f, 0.65f, wave);
            float target = Mathf.Max(playing ? spectrumTargets[i] : 0f, fallback);
            // Attack outruns release: at a 1/60 s step the blend is about 0.31 rising and 0.08
            // falling.
            float blend = 1f - Mathf.Exp(-step * (target > spectrumHeights[i] ? SpectrumAttack : SpectrumRelease));
            float height = Mathf.Lerp(spectrumHeights[i], target, blend);
            // The mesh is rebuilt only when some bar height actually moved.
            changed |= !Mathf.Approximately(height, spectrumHeights[i]);
            spectrumHeights[i] = height;
        }

        if (changed)
        {
            SetVerticesDirty();
        }
    }

    /// <summary>
    /// Edges run bottom, top, left, right. Bars mirror about each edge's middle, so band 0 sits
    /// near the corners and the top band at the center.
    /// </summary>
    private void AddPerimeterSpectrum(VertexHelper helper, Rect rect)
    {
        float scale = Mathf.Max(MinimumDimension, rect.height) / ArtboardHeight;
        bool editorPreview = !Application.isPlaying;
        // Bars fade in over the first quarter of the intro and fade out as failure progresses.
        float visibility = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sentIntro * 4f)) * (1f - sentFailure);
        float motion = reducedMotion ? SpectrumReducedMotion : 1f;
        for (int edge = 0; edge < 4; edge++)
        {
            bool horizontal = edge < 2;
            int count = horizontal ? HorizontalEdgeBars : VerticalEdgeBars;
            float edgeLength = horizontal ? rect.width : rect.height;
            // Corner margin is 34 px at 1080 scale but at most 20% of the edge, so short edges
            // keep room for bars.
            float endMargin = Mathf.Min(EdgeCornerMargin * scale, edgeLength * 0.2f);
            float slot = Mathf.Max(0f, edgeLength - endMargin * 2f) / count;
            Vector2 tangent = horizontal ? Vector2.right : Vector2.up;
            Vector2 inward = edge == 0 ? Vector2.up : edge == 1 ? Vector2.down : edge == 2 ? Vector2.right : Vector2.left;
            Vector2 origin = edge == 0 ? new Vector2(rect.xMin, rect.yMin) :
                edge == 1 ? new Vector2(rect.xMin, rect.yMax) :
                edge == 2 ? new Vector2(rect.xMin, rect.yMin) : new Vector2(rect.xMax, rect.yMin);

            for (int bar = 0; bar < count; bar++)
            {
                float placeT = (bar + 0.5f) / count;
                float mirror = 1f - Mathf.Abs(placeT * 2f - 1f);
                int band = Mathf.Min(SpectrumBands - 1, Mathf.FloorToInt(mirror * SpectrumBands));
                // Edit mode shows synthetic heights driven by previewTime and previewEnergy
                // instead of live audio.
                float value = editorPreview
                    ? Mathf.Clamp01((0.28f + 0.5f * (0.5f + 0.5f * Mathf.Sin(
                      band * PreviewBandFrequency + previewTime))) *
                      (0.5f + previewEnergy))
                    : spectrumHeights[band];
                value *= motion;
                // Heights run 8 to 28 px at 1080; at 540 px height the scale of 0.5 gives 4 to 14.
                float barHeight = Mathf.Lerp(MinimumBarHeight, MaximumBarHeight, value) * scale;
                // Half-width, with full width capped at 65% of the slot so neighbouring bars never
                // touch.
                Vector2 barTangent = tangent * Mathf.Min(EdgeBarWidth * scale, slot * 0.65f) * 0.5f;
                Vector2 start = origin + tangent * (endMargin + (bar + 0.5f) * slot) + inward * (EdgeInset * scale);
                Vector2 end = start + inward * barHeight;
                // Tint blends from violet near the corners to cyan at the middle of the edge.
                Color tint = Color.Lerp(VioletSpell, CyanSpell, mirror) * color;
                tint.a *= visibility * Mathf.Lerp(0.28f, 0.65f, value) * (reducedMotion ? 0.65f : 1f);
                AddQuad(helper, start - barTangent, end - barTangent, end + barTangent, start + barTangent,
                    tint, new Vector4(SpectrumEffectChannel, 1f, 0f, 0f), false);
            }
        }
    }

    /// <summary>
    /// Spells that reach SpellDuration retire and set the feed to 1; several landing in one step
    /// still give a single 1. Any active spell marks the mesh dirty.
    /// </summary>
    private void AdvanceSpells(float step)
    {
        bool changedProjectile = false;
        for (int i = 0; i < SpellCapacity; i++)
        {
            if (!spells[i].Active)
            {
                continue;
            }

            spells[i].Age += step;
            if (spells[i].Age >= SpellDuration)
            {
                spells[i].Active = false;
                feed = 1f;
                feedAge = 0f;
            }
            changedProjectile = true;
        }

        if (changedProjectile)
        {
            SetVerticesDirty();
        }
    }

    /// <summary>
    /// Quadratic Bezier from Start to the core, with the control point at the midpoint pushed
    /// sideways by amplitude times distance. The side flips with the start's half of the rect; at
    /// progress 0.5 the point is 0.25 start + 0.5 control + 0.25 target.
    /// </summary>
    private Vector2 SpellPoint(Spell spell, float progress)
    {
        Vector2 target = new Vector2(CoreX, CoreY);
        Vector2 delta = target - spell.Start;
        float amplitude = spell.Kind == 2 ? 0.52f : 0.18f;
        if (reducedMotion)
        {
            amplitude *= 0.3f;
        }
        float side = spell.Start.x < CoreX ? -1f : 1f;
        Vector2 control = (spell.Start + target) * 0.5f + new Vector2(-delta.y, delta.x) * (amplitude * side);
        float inverse = 1f - progress;
        return inverse * inverse * spell.Start + 2f * inverse * progress * control + progress * progress * target;
    }

    /// <summary>
    /// Normalized y is measured from the top, so y 0 maps to rect.yMax.
    /// </summary>
    private static Vector2 ArtPoint(Rect rect, Vector2 point)
    {
        return new Vector2(
            rect.xMin + point.x * rect.width,
            rect.yMax - point.y * rect.height);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }

    /// <summary>
    /// NaN, infinite and negative steps become 0, so time never runs backwards.
    /// </summary>
    private static float SafeStep(float value)
    {
        return IsFinite(value) ? Mathf.Max(0f, value) : 0f;
    }

    /// <summary>
    /// Vertices go a, b, c, d around the quad and form two triangles. uv0.x runs 0 to 1 along the
    /// quad; uv0.y runs 0 to 1, or -1 to 1 across a trail's width. uv1 carries the effect code.
    /// </summary>
    private static void AddQuad(VertexHelper helper, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint,
        Vector4 effect, bool trail)
    {
        int start = helper.currentVertCount;
        UIVertex vertex = UIVertex.simpleVert;
        vertex.color = tint;
        vertex.uv1 = effect;
        vertex.position = a;
        vertex.uv0 = trail ? new Vector4(0f, -1f, 0f, 0f) : new Vector4(0f, 0f, 0f, 0f);
        helper.AddVert(vertex);
        vertex.position = b;
        vertex.uv0 = new Vector4(0f, 1f, 0f, 0f);
        helper.AddVert(vertex);
        vertex.position = c;
        vertex.uv0 = new Vector4(1f, 1f, 0f, 0f);
        helper.AddVert(vertex);
        vertex.position = d;
        vertex.uv0 = trail ? new Vector4(1f, -1f, 0f, 0f) : new Vector4(1f, 0f, 0f, 0f);
        helper.AddVert(vertex);
        helper.AddTriangle(start, start + 1, start + 2);
        helper.AddTriangle(start + 2, start + 3, start);
    }
}
