/*
 * Draws a ring of bars around the rect's centre, with bar lengths following the menu music's
 * spectrum. EnsureBuffers works out each bar's direction and which spectrum bins it reads, and
 * redoes this when the bar count or output sample rate changes. Update samples the spectrum and
 * smooths each height toward its bin peak, marking the mesh dirty only on change. OnPopulateMesh
 * then draws one quad per bar.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Draws a bounded circular spectrum around a UI RectTransform.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(CanvasRenderer))]
public sealed class MenuSpectrumGraphic : MaskableGraphic
{
    private const int SpectrumSize = 512;
    private const int MinimumBars = 32;
    private const int MaximumBars = 128;
    private const float FullCircle = Mathf.PI * 2f;
    private const float MinimumFrequency = 45f;
    private const float MaximumFrequency = 12000f;
    private const float DefaultInnerRadius = 230f;
    private const float DefaultOuterRadius = 330f;
    private const float DefaultIdleHeight = 3f;
    private const float MinimumDeltaTime = 0.0001f;

    [SerializeField]
    private RhythmAudioManager audioManager;

    [Range(MinimumBars, MaximumBars)]
    [SerializeField]
    private int barCount = 96;
    [SerializeField]
    private float innerRadius = DefaultInnerRadius;
    [SerializeField]
    private float outerRadius = DefaultOuterRadius;
    [SerializeField]
    private float idleHeight = DefaultIdleHeight;
    [SerializeField]
    private float barWidth = 4.5f;
    [SerializeField]
    private float spectrumGain = 36f;
    [SerializeField]
    private float noiseFloor = 0.00002f;
    [SerializeField]
    private float attackSpeed = 20f;
    [SerializeField]
    private float releaseSpeed = 5f;
    [SerializeField]
    private Color innerColor = new Color(0.58f, 0.48f, 0.9f, 0.32f);
    [SerializeField]
    private Color outerColor = new Color(0.94f, 0.83f, 1f, 0.84f);

    /// <summary>
    /// Filled by GetSpectrumData on each active frame; its length is a power of two, as that call
    /// requires.
    /// </summary>
    private readonly float[] spectrum = new float[SpectrumSize];
    /// <summary>
    /// Smoothed per-bar heights, kept in 0..1 because targets are clamped and Lerp stays between
    /// them; indexed like directions, firstBins and lastBins.
    /// </summary>
    private float[] heights;
    private Vector2[] directions;
    private int[] firstBins;
    private int[] lastBins;
    private int cachedSampleRate;

    protected override void OnEnable()
    {
        base.OnEnable();
        // Excludes the ring from UI raycasts so it never blocks pointer events to anything beneath
        // it.
        raycastTarget = false;
        EnsureBuffers();
        SetVerticesDirty();
    }

    /// <summary>
    /// Reallocating resets every height to 0, so bars drop to idle whenever barCount or the output
    /// sample rate changes.
    /// </summary>
    private void EnsureBuffers()
    {
        int sampleRate = AudioSettings.outputSampleRate;
        if (heights != null && heights.Length == barCount && cachedSampleRate == sampleRate)
        {
            return;
        }

        heights = new float[barCount];
        directions = new Vector2[barCount];
        firstBins = new int[barCount];
        lastBins = new int[barCount];
        cachedSampleRate = sampleRate;

        // Each bin spans sampleRate / 1024 Hz; at 48000 Hz that is 46.875 Hz.
        float binWidth = Mathf.Max(1f, sampleRate) / (SpectrumSize * 2f);
        int halfBarCount = Mathf.Max(1, barCount / 2);
        for (int index = 0; index < barCount; index++)
        {
            // Bar 0 points straight up, and later bars follow counter-clockwise.
            float angle = FullCircle * index / barCount + Mathf.PI * 0.5f;
            directions[index] = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));

            // A reflected logarithmic frequency layout gives low and high frequencies to every side.
            float mirrored = index < halfBarCount ? index : barCount - index - 1;
            float frequencyRatio = MaximumFrequency / MinimumFrequency;
            // With 96 bars (half 48), bars i and 95 - i share a band: bar 0 covers 45 to about
            // 50.6 Hz, and bars 47 and 48, near the bottom, cover about 10.7 kHz to 12 kHz.
            float first = Mathf.Pow(frequencyRatio, mirrored / halfBarCount) * MinimumFrequency;
            float last = Mathf.Pow(frequencyRatio, (mirrored + 1f) / halfBarCount) * MinimumFrequency;
            // Bin 0 is never read, and the exclusive end is at least one past the start, so every
            // bar reads one bin or more; at 48000 Hz, bar 0 reads only bin 1.
            firstBins[index] = Mathf.Clamp(Mathf.FloorToInt(first / binWidth), 1, SpectrumSize - 1);
            lastBins[index] = Mathf.Clamp(Mathf.CeilToInt(last / binWidth), firstBins[index] + 1, SpectrumSize);
        }
    }

    private void Update()
    {
        EnsureBuffers();
        AudioSource source = audioManager != null ? audioManager.MenuMusicSource : null;
        // With no playing, audible source, every target is 0, so bars fall back to idle at
        // releaseSpeed.
        bool active = Application.isPlaying && source != null && source.isPlaying && !source.mute && source.volume > 0f;
        if (active)
        {
            source.GetSpectrumData(spectrum, 0, FFTWindow.BlackmanHarris);
        }

        // Unscaled time keeps bars moving while Time.timeScale is 0; the floor keeps the smoothing
        // step above zero.
        float deltaTime = Mathf.Max(MinimumDeltaTime, Time.unscaledDeltaTime);
        bool dirty = false;
        for (int index = 0; index < barCount; index++)
        {
            float current = 0f;
            if (active)
            {
                for (int bin = firstBins[index]; bin < lastBins[index]; bin++)
                {
                    current = Mathf.Max(current, spectrum[bin]);
                }
            }
            // Subtracts the floor, applies gain, clamps to 0..1 and takes the square root to lift
            // quiet bands: a peak of 0.01 gives about 0.36, then 0.6.
            current = Mathf.Sqrt(Mathf.Clamp01(Mathf.Max(0f, current - noiseFloor) * spectrumGain));
            float speed = current > heights[index] ? attackSpeed : releaseSpeed;
            // Frame-rate-independent step: at 60 fps it closes about 28% of the gap when rising
            // (speed 20) and 8% when falling (speed 5).
            float amount = 1f - Mathf.Exp(-speed * deltaTime);
            float smoothed = Mathf.Lerp(heights[index], current, amount);
            if (smoothed < noiseFloor)
            {
                smoothed = 0f;
            }

            // The mesh is rebuilt only when some height moved, so a settled silent ring causes no
            // rebuilds.
            dirty |= !Mathf.Approximately(smoothed, heights[index]);
            heights[index] = smoothed;
        }

        if (dirty)
        {
            SetVerticesDirty();
        }
    }

    protected override void OnPopulateMesh(VertexHelper helper)
    {
        helper.Clear();
        EnsureBuffers();

        // With defaults, 330 - 230 - 3 = 97 units of travel: a silent bar is 3 units long and a
        // full one reaches outerRadius.
        float usableHeight = Mathf.Max(0f, outerRadius - innerRadius - idleHeight);
        Vector2 center = rectTransform.rect.center;
        for (int index = 0; index < barCount; index++)
        {
            Vector2 direction = directions[index];
            Vector2 tangent = new Vector2(-direction.y, direction.x) * (barWidth * 0.5f);
            Vector2 start = center + direction * innerRadius;
            Vector2 end = center + direction * (innerRadius + idleHeight + heights[index] * usableHeight);
            // Both ends are tinted by the Graphic's color, and the tip shifts from innerColor
            // toward outerColor as the bar grows.
            Color bottom = innerColor * color;
            Color top = Color.Lerp(innerColor, outerColor, heights[index]) * color;

            // Four corners per bar, joined as two triangles indexed from this bar's first vertex.
            int vertexOffset = helper.currentVertCount;
            helper.AddVert(start - tangent, bottom, Vector2.zero);
            helper.AddVert(start + tangent, bottom, Vector2.zero);
            helper.AddVert(end + tangent, top, Vector2.zero);
            helper.AddVert(end - tangent, top, Vector2.zero);
            helper.AddTriangle(vertexOffset, vertexOffset + 1, vertexOffset + 2);
            helper.AddTriangle(vertexOffset + 2, vertexOffset + 3, vertexOffset);
        }
    }
}
