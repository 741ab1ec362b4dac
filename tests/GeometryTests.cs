using Xunit;

public class GeometryTests
{
    private static RhythmPathPoint[] Path(params float[] xy)
    {
        RhythmPathPoint[] path = new RhythmPathPoint[xy.Length / 2];
        for (int index = 0; index < path.Length; index++)
            path[index] = new RhythmPathPoint { x = xy[2 * index], y = xy[2 * index + 1] };
        return path;
    }

    // Start (0.2, 0.1), control (0.6, 0.9), end (1.0, 0.3).
    [Theory]
    [InlineData(-1f, 0.2f, 0.1f)]
    [InlineData(0.25f, 0.4f, 0.4125f)]
    [InlineData(0.5f, 0.6f, 0.55f)]
    [InlineData(2f, 1f, 0.3f)]
    public void PatternPoint_IsAQuadraticBezierWithProgressClamped(float progress, float x, float y)
    {
        RhythmPatternMath.Point(0.2f, 0.1f, 0.6f, 0.9f, 1f, 0.3f, progress, out float resultX, out float resultY);

        Assert.Equal(x, resultX, 5);
        Assert.Equal(y, resultY, 5);
    }

    // TargetRadius is 76.98 art pixels; x offsets count 1920 px per unit, y offsets 1080.
    [Theory]
    [InlineData(0.04f, 0f, true)]
    [InlineData(0.041f, 0f, false)]
    [InlineData(0f, 0.07f, true)]
    [InlineData(0f, -0.072f, false)]
    [InlineData(-0.03f, -0.045f, true)]
    [InlineData(0.03f, 0.05f, false)]
    public void Near_MeasuresInArtPixels(float dx, float dy, bool near)
    {
        Assert.Equal(near, RhythmPatternMath.Near(0.5f + dx, 0.5f + dy, 0.5f, 0.5f, RhythmPatternMath.TargetRadius));
    }

    [Fact]
    public void GetPath_SamplesACatmullRomCurveThroughEveryAuthoredPoint()
    {
        RhythmPathPoint[] sampled = RhythmSliderGeometry.GetPath(Path(0.1f, 0.2f, 0.5f, 0.8f, 0.9f, 0.3f));

        // 64 samples per segment plus the start.
        Assert.Equal(129, sampled.Length);
        Assert.Equal(0.1f, sampled[0].x, 5);
        Assert.Equal(0.2f, sampled[0].y, 5);
        // Halfway along the first segment, whose missing neighbour is the first point itself.
        Assert.Equal(0.275f, sampled[32].x, 5);
        Assert.Equal(0.53125f, sampled[32].y, 5);
        Assert.Equal(0.5f, sampled[64].x, 5);
        Assert.Equal(0.8f, sampled[64].y, 5);
        Assert.Equal(0.9f, sampled[128].x, 5);
        Assert.Equal(0.3f, sampled[128].y, 5);
    }

    [Fact]
    public void PathPoint_IsSpacedByArcLength()
    {
        // Collinear points with segments of unequal length: equal progress must cover equal
        // distance, so progress p sits at x = p.
        RhythmPathPoint[] path = Path(0f, 0.5f, 0.25f, 0.5f, 1f, 0.5f);

        foreach (float progress in new[] { 0.1f, 0.5f, 0.9f })
        {
            RhythmSliderGeometry.Point(path, progress, out float x, out float y);
            Assert.Equal(progress, x, 4);
            Assert.Equal(0.5f, y, 5);
        }

        // An L whose legs are both 768 art pixels is symmetric about the line through its corner
        // that swaps its ends, x_px + y_px = 768, so halfway along by pixel length lies on it.
        RhythmSliderGeometry.Point(Path(0.1f, 0.1f, 0.5f, 0.1f, 0.5f, 0.1f + 768f / 1080f), 0.5f, out float midX, out float midY);
        Assert.Equal(768f, (midX - 0.1f) * 1920f + (midY - 0.1f) * 1080f, 0);
    }

    [Fact]
    public void PathPoint_WithoutUsableLength_NeverDividesByZero()
    {
        Assert.Empty(RhythmSliderGeometry.GetPath(null));
        Assert.Empty(RhythmSliderGeometry.GetPath(Path(0.2f, 0.3f)));

        // No path: the enemy position.
        RhythmSliderGeometry.Point(Path(0.2f, 0.3f), 0.5f, out float x, out float y);
        Assert.Equal(0.5f, x);
        Assert.Equal(0.47f, y);

        // Two equal points (exact in binary, so every span is exactly 0): the point itself.
        RhythmSliderGeometry.Point(Path(0.5f, 0.25f, 0.5f, 0.25f), 0.5f, out x, out y);
        Assert.Equal(0.5f, x);
        Assert.Equal(0.25f, y);
    }

    // A straight path from x = 0 to x = 1, so the position along it is x.
    [Theory]
    [InlineData(0.3f, 0, 0.3f)]
    [InlineData(1.5f, 0, 1f)]
    [InlineData(0.6f, 1, 0.8f)]
    [InlineData(1f, 1, 0f)]
    [InlineData(0.6f, 5, 0.2f)]
    [InlineData(0.6f, -3, 0.6f)]
    public void SliderPoint_RunsOneToThreePassesWithOddPassesReversed(float progress, int repeats, float x)
    {
        RhythmSliderGeometry.SliderPoint(Path(0f, 0.5f, 1f, 0.5f), progress, repeats, out float resultX, out float resultY);

        Assert.Equal(x, resultX, 4);
        Assert.Equal(0.5f, resultY, 5);
    }
}
