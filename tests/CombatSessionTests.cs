using System;
using System.Collections.Generic;
using TheHitOrDie;
using Xunit;
using static TestCharts;

public class CombatSessionTests
{
    private static RhythmCombatSession Session(params RhythmChartNote[] notes)
    {
        return new RhythmCombatSession(Chart(20f, notes));
    }

    private static RhythmCombatSnapshot Snap(RhythmCombatSession session)
    {
        RhythmCombatSnapshot snapshot = new RhythmCombatSnapshot();
        session.ReadSnapshot(snapshot);
        return snapshot;
    }

    /// <summary>A press inside the playfield at (x, y), stamped with audio time t.</summary>
    private static void Press(RhythmCombatSession session, float t, float x = 0.5f, float y = 0.47f)
    {
        session.PointerDownAt(x, y, false, true, t);
    }

    private static List<string> ImpactLabels(RhythmCombatSession session)
    {
        List<string> labels = new List<string>();
        session.Impact = (label, damage, hit) => labels.Add(label);
        return labels;
    }

    [Theory]
    [InlineData(0f, 300, "PERFECT")]
    [InlineData(0.1f, 300, "PERFECT")]
    [InlineData(-0.1f, 300, "PERFECT")]
    [InlineData(0.12f, 200, "ALRIGHT")]
    [InlineData(-0.16f, 200, "ALRIGHT")]
    [InlineData(0.2f, 100, "EW")]
    [InlineData(0.2145f, 100, "EW")]
    [InlineData(-0.2145f, 100, "EW")]
    public void Press_IsGradedByItsTimingError(float error, int grade, string label)
    {
        RhythmCombatSession session = Session(Circle(2f));
        List<string> labels = ImpactLabels(session);

        Press(session, 2f + error);

        Assert.Equal(grade, Snap(session).LastJudgement);
        Assert.Equal(new[] { label }, labels);
    }

    [Theory]
    [InlineData(-0.3f, "MISS")]
    [InlineData(-0.9f, "MISS")]
    [InlineData(-0.95f, "PERFECT")]
    public void EarlyPress_MissesTheNoteWithinTheApproachTimeAndIsIgnoredBeforeIt(float early, string outcome)
    {
        RhythmCombatSession session = Session(Circle(2f));
        List<string> labels = ImpactLabels(session);

        Press(session, 2f + early);
        // Only reaches the note if the early press left it in place.
        Press(session, 2f);

        Assert.Equal(new[] { outcome }, labels);
    }

    [Fact]
    public void EarlyPresses_OnASliderHead_JudgeItOnce()
    {
        RhythmCombatSession session = Session(Slider(2f, 1f, 0));
        List<string> labels = ImpactLabels(session);

        Press(session, 1.5f, 0.3f, 0.5f);
        Press(session, 1.6f, 0.3f, 0.5f);
        Press(session, 1.7f, 0.3f, 0.5f);

        Assert.Single(labels);
    }

    [Fact]
    public void LatePress_JudgesNothing_AndTickMissesTheCircleOnceTheEwWindowHasPassed()
    {
        RhythmCombatSession session = Session(Circle(2f), Circle(5f));
        List<string> labels = ImpactLabels(session);

        Press(session, 2.22f);
        session.Tick(2.2145f);
        Assert.Empty(labels);

        session.Tick(2.22f);
        Assert.Equal(new[] { "MISS" }, labels);
        Assert.Equal(RhythmCombatSession.MissWardDamage, Snap(session).LastHealthLoss, 3);
    }

    [Theory]
    [InlineData(false, 76f, 1)]
    [InlineData(false, 78f, 0)]
    [InlineData(true, 90f, 1)]
    [InlineData(true, 92f, 0)]
    public void Press_MustLandWithinTheCircleOrSliderHeadRadius_AndAMissedAimBlocksNothing(bool slider, float pixelsRight, int judged)
    {
        RhythmChartNote note = slider ? Slider(2f, 4f, 1) : Circle(2f);
        RhythmCombatSession session = Session(note);

        Press(session, 2f, note.x + pixelsRight / 1920f, note.y);
        Assert.Equal(judged, Snap(session).JudgementSerial);

        // A press on target with the same timestamp still lands when the first one missed.
        Press(session, 2f, note.x, note.y);
        Assert.Equal(300, Snap(session).LastJudgement);
    }

    /// <summary>Where the test slider's ball is at song time t: out to x = 0.7 and back.</summary>
    private static float SliderBallX(float t)
    {
        float scaled = Math.Clamp((t - 2f) / 4f, 0f, 1f) * 2f;
        return 0.3f + 0.4f * (scaled <= 1f ? scaled : 2f - scaled);
    }

    // The slider runs 2.0-6.0 s with one repeat. At 60 bpm it has ticks at 3.0 and 5.0, the repeat
    // at 4.0 (x = 0.7) and the tail at 6.0 (back at x = 0.3).
    [Theory]
    [InlineData("on path", 0.1f, "Head Tick Repeat Tick Tail", 0, 0f)]
    [InlineData("150 px off after the head", 0.1f, "Head Tick Repeat Tick Tail", 0, 0f)]
    [InlineData("far off", 0.1f, "Head", 4, 11f)]
    [InlineData("released", 0.1f, "Head", 4, 11f)]
    [InlineData("on path, frames of 0.5 s", 0.5f, "Head", 4, 11f)]
    [InlineData("no head, on path", 0.1f, "Tick Repeat Tick Tail", 1, 5f)]
    [InlineData("no head, 150 px off", 0.1f, "", 5, 11f)]
    public void Slider_EachPartNeedsThePointerHeldOnThePath(string mode, float step, string succeeded, int breaks, float lastLoss)
    {
        RhythmCombatSession session = Session(Slider(2f, 4f, 1));
        List<string> parts = new List<string>();
        session.SliderCheckpointSucceeded += kind => parts.Add(kind.ToString());
        List<string> labels = ImpactLabels(session);
        bool headPressed = !mode.StartsWith("no head");
        float offPath = mode == "far off" ? 0.4f : mode.Contains("150 px") ? 150f / 1080f : 0f;

        session.Tick(2f);
        if (headPressed)
            Press(session, 2f, 0.3f, 0.5f);
        int frames = (int)Math.Round(4f / step);
        for (int frame = 1; frame <= frames; frame++)
        {
            float t = 2f + frame * step;
            session.UpdatePointer(SliderBallX(t), 0.5f + offPath, mode != "released", false, true);
            session.Tick(t);
        }

        RhythmCombatSnapshot snapshot = Snap(session);
        Assert.Equal(succeeded, string.Join(" ", parts));
        Assert.Equal(breaks, labels.FindAll(label => label == "SLIDER BREAK").Count);
        // A missed tail costs the full miss damage, a missed head or tick 5.
        Assert.Equal(lastLoss, snapshot.LastHealthLoss, 3);
        Assert.Equal(breaks == 0 ? 1 : 0, snapshot.SlidersCompleted);
    }

    [Theory]
    [InlineData("circles 2 s apart", 2f)]
    [InlineData("circles 1 s apart", 3.8f)]
    [InlineData("circles 0.25 s apart", 4f)]
    [InlineData("one circle", 2f)]
    [InlineData("1 s slider, 2 repeats", 3.8f)]
    public void DrainRate_Is38PercentOfTheRecoveryPoolPerActiveSecond_ClampedTo2To4(string layout, float perSecond)
    {
        RhythmChartNote[] notes;
        switch (layout)
        {
            case "circles 2 s apart": notes = new[] { Circle(2f), Circle(4f) }; break;
            case "circles 1 s apart": notes = new[] { Circle(2f), Circle(3f) }; break;
            case "circles 0.25 s apart": notes = new[] { Circle(2f), Circle(2.25f) }; break;
            case "one circle": notes = new[] { Circle(2f) }; break;
            // Head, tail and two repeats (no tick fits): 4 x 2.5 = 10 over 1 s.
            default: notes = new[] { Slider(2f, 1f, 2) }; break;
        }

        Assert.Equal(perSecond, Snap(Session(notes)).HealthDrainPerSecond, 4);
    }

    [Fact]
    public void Drain_CountsOnlyNonRestSecondsFromTheFirstNoteToTheLast()
    {
        RhythmSongChart chart = Chart(20f, Circle(2f), Circle(12f));
        chart.sections = new[] { Section(0f, 5f), Section(5f, 8f, true), Section(8f, 20f) };
        // 2 per second: the pool of 10 spread over 7 active seconds is under the minimum.
        RhythmCombatSession session = new RhythmCombatSession(chart);

        Press(session, 2f);
        session.Tick(10f);
        // 2-5 and 8-10: 5 active seconds.
        Assert.Equal(90f, Snap(session).PlayerHealth, 3);

        session.Tick(19f);
        // 10-12 drains 4 more, the missed circle at 12 costs 11, nothing drains after it.
        Assert.Equal(75f, Snap(session).PlayerHealth, 3);
    }

    // Twelve circles, one a second from 1 s; each early press on target misses one for 11.
    [Theory]
    [InlineData(false, 10)]
    [InlineData(true, 9)]
    public void Session_FailsTheMomentTheGaugeRunsOut(bool drainLast, int misses)
    {
        RhythmChartNote[] notes = new RhythmChartNote[12];
        for (int index = 0; index < notes.Length; index++)
            notes[index] = Circle(index + 1f);
        RhythmCombatSession session = Session(notes);

        // Without drain, the tenth miss empties the gauge and the presses after it judge nothing.
        // With drainLast, nine misses leave 1, which drain from 1 s to 9.6 s takes.
        for (int index = 0; index < (drainLast ? 9 : notes.Length); index++)
            Press(session, index + 0.5f);
        if (drainLast)
            session.Tick(9.6f);

        Assert.True(session.IsFinished);
        Assert.False(session.Result.Won);
        Assert.Equal("Your tempo gauge ran out before the soundtrack ended.", session.Result.Reason);
        Assert.Equal(misses, session.Result.Misses);
        RhythmCombatSnapshot snapshot = Snap(session);
        Assert.Equal(misses, snapshot.JudgementSerial);
        Assert.Equal(0f, snapshot.PlayerHealth);
    }

    [Fact]
    public void Session_IsWonAtTheChartDuration_AfterFailingWhatIsLeft()
    {
        RhythmCombatSession session = Session(Circle(2f), Circle(19.9f));
        // With a 150 ms offset the circle at 19.9 is still open when the audio reaches 20.
        session.SetInputOffset(150f);
        Press(session, 2.15f);

        session.Tick(19.99f);
        Assert.False(session.IsFinished);

        session.Tick(20f);
        Assert.True(session.IsFinished);
        Assert.True(session.Result.Won);
        Assert.Equal("You survived the complete soundtrack.", session.Result.Reason);
        Assert.Equal(1, session.Result.PerfectHits);
        Assert.Equal(1, session.Result.Misses);
    }

    [Fact]
    public void Tick_IgnoresTimesThatDoNotMoveForward()
    {
        RhythmCombatSession session = Session(Circle(1f), Circle(12f));
        session.Tick(4f);
        // The circle at 1 was missed (11) and 3 s drained at 2 per second.
        Assert.Equal(83f, Snap(session).PlayerHealth, 3);

        session.Tick(3f);
        session.Tick(4f);
        session.Tick(float.NaN);
        session.Tick(float.PositiveInfinity);
        RhythmCombatSnapshot snapshot = Snap(session);
        Assert.Equal(4f, snapshot.SongTime);
        Assert.Equal(83f, snapshot.PlayerHealth, 3);
        Assert.Equal(1, snapshot.JudgementSerial);
        Assert.False(session.IsFinished);

        session.Tick(5f);
        Assert.Equal(81f, Snap(session).PlayerHealth, 3);
    }

    [Fact]
    public void SetInputOffset_ShiftsJudgingByAtMost150Milliseconds()
    {
        RhythmCombatSession session = Session(Circle(2f));
        session.SetInputOffset(200f);
        session.SetInputOffset(float.NaN);
        Assert.Equal(150f, Snap(session).InputOffsetMilliseconds, 3);

        // Judged time 2.15: the circle's Ew window is still open.
        session.Tick(2.3f);
        Press(session, 2.15f);
        RhythmCombatSnapshot snapshot = Snap(session);
        Assert.Equal(300, snapshot.LastJudgement);
        Assert.Equal(0f, snapshot.LastHitErrorMilliseconds, 2);

        session.SetInputOffset(-1000f);
        Assert.Equal(-150f, Snap(session).InputOffsetMilliseconds, 3);
    }
}
