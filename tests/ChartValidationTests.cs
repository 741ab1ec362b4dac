/*
 * Checks RhythmSongChart.IsValid by starting each case from one known-valid chart, applying a
 * single named edit to it and comparing the verdict with the expected one. TestCharts builds the
 * charts and notes. Valid builds a fresh baseline on every call. Edits maps each case name to a
 * mutation, and IsValidAfter applies it and asks for the verdict. Every theory row names an edit
 * key and the result IsValid must give. The legacy-note test also shows that IsValid can rewrite
 * notes in place.
 */
using System;
using System.Collections.Generic;
using Xunit;

/// <summary>Builds the small charts the tests play: every one passes RhythmSongChart.IsValid.</summary>
internal static class TestCharts
{
    /// <summary>One playable section over the whole song; 60 bpm, so a slider tick every second.</summary>
    public static RhythmSongChart Chart(float duration, params RhythmChartNote[] notes)
    {
        // The single section runs from 0 to the same duration written into the header, so the two
        // agree. Callers that need rests replace the sections array afterwards, as Valid does.
        return new RhythmSongChart
        {
            schemaVersion = RhythmSongChart.CurrentSchemaVersion,
            approachRate = RhythmSongChart.ApproachRate,
            overallDifficulty = RhythmSongChart.OverallDifficulty,
            circleSize = RhythmSongChart.CircleSize,
            sliderTickRate = RhythmSongChart.SliderTickRate,
            bpm = 60f,
            duration = duration,
            // Not one of the two song titles, so the session keeps the authored slider durations.
            title = "Test chart",
            artist = "Tests",
            notes = notes,
            sections = new[] { Section(0f, duration) }
        };
    }

    public static RhythmChartNote Circle(float time)
    {
        // This is the same point the legacy-note test expects IsValid to move a rewritten note to.
        return new RhythmChartNote { time = time, kind = RhythmNoteKind.HitCircle, x = 0.5f, y = 0.47f };
    }

    /// <summary>
    /// A path-less slider from (0.3, 0.5) to (0.7, 0.5) whose control point is the midpoint, so
    /// each pass is a straight line covered at constant speed.
    /// </summary>
    public static RhythmChartNote Slider(float time, float duration, int repeats)
    {
        // The path is left null here; the "no path" row shows that IsValid accepts a slider
        // without one.
        return new RhythmChartNote
        {
            time = time, kind = RhythmNoteKind.Slider, duration = duration, repeats = repeats,
            x = 0.3f, y = 0.5f, controlX = 0.5f, controlY = 0.5f, endX = 0.7f, endY = 0.5f
        };
    }

    public static RhythmChartSection Section(float start, float end, bool rest = false)
    {
        return new RhythmChartSection { start = start, end = end, rest = rest, name = rest ? "Rest" : "Play" };
    }

    public static RhythmChartBurst Burst(float start, float end)
    {
        return new RhythmChartBurst { start = start, end = end };
    }
}

public class ChartValidationTests
{
    /// <summary>
    /// 20 s. Notes: circle 1.0; slider 2.0 lasting 1.5 with one repeat and a path; circle 3.5,
    /// exactly where the slider ends; circle 13.0. Sections 0-10, rest 10-12, 12-20. Burst 4-6.
    /// </summary>
    private static RhythmSongChart Valid()
    {
        // The slider starts at 2.0 and lasts 1.5, so it ends at 3.5, exactly where notes[2]
        // starts. The baseline passes, so a note may begin at a slider's end. Moving that note to
        // 3.4 ("starts inside slider") fails.
        RhythmChartNote slider = TestCharts.Slider(2f, 1.5f, 1);
        // The path matches the slider's start and end and stays inside the unit square. Edits
        // break or remove it through notes[1].path.
        slider.path = new[] { new RhythmPathPoint { x = 0.3f, y = 0.5f }, new RhythmPathPoint { x = 0.7f, y = 0.5f } };
        // Edits index these notes by position: 0 is the circle at 1, 1 the slider, 2 the circle at
        // 3.5 and 3 the circle at 13. Reordering them here would retarget every note edit.
        RhythmSongChart chart = TestCharts.Chart(20f, TestCharts.Circle(1f), slider, TestCharts.Circle(3.5f), TestCharts.Circle(13f));
        // The rest runs 10 to 12, and notes[3] at 13 sits in the last playable section. The rest
        // edits move that note to probe the rest's edges.
        chart.sections = new[] { TestCharts.Section(0f, 10f), TestCharts.Section(10f, 12f, true), TestCharts.Section(12f, 20f) };
        // The burst at 4 to 6 falls after the slider and circle ending at 3.5 and before the rest,
        // so it touches no note.
        chart.bursts = new[] { TestCharts.Burst(4f, 6f) };
        return chart;
    }

    /// <summary>
    /// Converts an existing note in place and keeps its time and position. Example: notes[3] at 13
    /// with duration 7 ends at 20, the song's end, and fails; with 6.9 it ends at 19.9 and passes.
    /// </summary>
    private static void MakeSlider(RhythmChartNote note, float duration)
    {
        note.kind = RhythmNoteKind.Slider;
        note.duration = duration;
        // Repeats is set explicitly so the converted note does not carry whatever value the circle
        // held. The "repeats unset" row shows that -1 is rejected.
        note.repeats = 0;
    }

    /// <summary>
    /// Each key must match an InlineData string exactly. A misspelt key makes the lookup throw
    /// KeyNotFoundException, so the row fails instead of passing by accident. The edits assume the
    /// note, section and burst layout built by Valid.
    /// </summary>
    private static readonly Dictionary<string, Action<RhythmSongChart>> Edits = new Dictionary<string, Action<RhythmSongChart>>
    {
        // Header.
        ["schema 1"] = c => c.schemaVersion = 1,
        ["approach rate off by 0.00005"] = c => c.approachRate = 7.00005f,
        ["approach rate 7.001"] = c => c.approachRate = 7.001f,
        ["overall difficulty 4"] = c => c.overallDifficulty = 4f,
        ["circle size 4.001"] = c => c.circleSize = 4.001f,
        ["tick rate 2"] = c => c.sliderTickRate = 2f,
        ["bpm 0"] = c => c.bpm = 0f,
        ["bpm infinite"] = c => c.bpm = float.PositiveInfinity,
        ["duration NaN"] = c => c.duration = float.NaN,
        ["notes null"] = c => c.notes = null,
        ["notes empty"] = c => c.notes = new RhythmChartNote[0],
        ["sections null"] = c => c.sections = null,
        // Notes.
        ["same time as previous"] = c => c.notes[3].time = 3.5f,
        ["starts inside slider"] = c => c.notes[2].time = 3.4f,
        ["negative time"] = c => c.notes[0].time = -0.5f,
        ["time NaN"] = c => c.notes[0].time = float.NaN,
        ["at song end"] = c => c.notes[3].time = 20f,
        ["null note"] = c => c.notes[0] = null,
        ["kind 3"] = c => c.notes[0].kind = 3,
        ["x 1.01"] = c => c.notes[0].x = 1.01f,
        ["y -0.01"] = c => c.notes[0].y = -0.01f,
        ["x 0 y 1"] = c => { c.notes[0].x = 0f; c.notes[0].y = 1f; },
        // Sliders.
        ["slider duration 0"] = c => c.notes[1].duration = 0f,
        ["slider duration NaN"] = c => c.notes[1].duration = float.NaN,
        ["slider ends at song end"] = c => MakeSlider(c.notes[3], 7f),
        ["slider ends before song end"] = c => MakeSlider(c.notes[3], 6.9f),
        ["repeats unset"] = c => c.notes[1].repeats = -1,
        ["repeats 3"] = c => c.notes[1].repeats = 3,
        ["repeats 2"] = c => c.notes[1].repeats = 2,
        ["control x 1.5"] = c => c.notes[1].controlX = 1.5f,
        ["end y -0.1"] = c => c.notes[1].endY = -0.1f,
        ["path of one point"] = c => c.notes[1].path = new[] { new RhythmPathPoint { x = 0.3f, y = 0.5f } },
        ["path point outside"] = c => c.notes[1].path[1].x = 1.2f,
        ["path null point"] = c => c.notes[1].path[1] = null,
        ["no path"] = c => c.notes[1].path = null,
        // Sections.
        ["first starts at 0.02"] = c => c.sections[0].start = 0.02f,
        ["first starts at 0.05"] = c => c.sections[0].start = 0.05f,
        ["gap of 0.02"] = c => c.sections[1].start = 10.02f,
        ["gap of 0.05"] = c => c.sections[1].start = 10.05f,
        ["overlap of 0.1"] = c => c.sections[1].start = 9.9f,
        ["zero-length section"] = c => c.sections = new[] { c.sections[0], TestCharts.Section(10f, 10f), c.sections[1], c.sections[2] },
        ["section end NaN"] = c => c.sections[0].end = float.NaN,
        ["null section"] = c => c.sections[1] = null,
        ["last ends 0.02 early"] = c => c.sections[2].end = 19.98f,
        ["last ends 0.1 early"] = c => c.sections[2].end = 19.9f,
        ["last ends 0.05 late"] = c => c.sections[2].end = 20.05f,
        // Rests.
        ["note inside rest"] = c => c.notes[3].time = 11f,
        ["note at rest start"] = c => c.notes[3].time = 10f,
        ["note at rest end"] = c => c.notes[3].time = 12f,
        ["slider ends at rest start"] = c => { c.notes[3].time = 9f; MakeSlider(c.notes[3], 1f); },
        ["slider ends before rest"] = c => { c.notes[3].time = 9f; MakeSlider(c.notes[3], 0.9f); },
        // Bursts.
        ["no bursts"] = c => c.bursts = null,
        ["burst from 0"] = c => c.bursts[0] = TestCharts.Burst(0f, 0.5f),
        ["burst before 0"] = c => c.bursts[0] = TestCharts.Burst(-0.1f, 0.5f),
        ["burst starts on a note"] = c => c.bursts[0] = TestCharts.Burst(3.5f, 6f),
        ["burst starts after a note"] = c => c.bursts[0] = TestCharts.Burst(3.6f, 6f),
        ["burst ends on a note"] = c => c.bursts[0] = TestCharts.Burst(12f, 13f),
        ["burst ends before a note"] = c => c.bursts[0] = TestCharts.Burst(12f, 12.9f),
        ["burst touches rest start"] = c => c.bursts[0] = TestCharts.Burst(6f, 10f),
        ["burst inside rest"] = c => c.bursts[0] = TestCharts.Burst(11f, 11.5f),
        ["bursts overlap"] = c => c.bursts = new[] { c.bursts[0], TestCharts.Burst(5f, 7f) },
        ["bursts touch"] = c => c.bursts = new[] { c.bursts[0], TestCharts.Burst(6f, 7f) },
        ["empty burst"] = c => c.bursts[0] = TestCharts.Burst(4f, 4f),
        ["burst past song end"] = c => c.bursts[0] = TestCharts.Burst(14f, 20.5f),
        ["burst to song end"] = c => c.bursts[0] = TestCharts.Burst(14f, 20f),
        ["burst start NaN"] = c => c.bursts[0].start = float.NaN,
        ["null burst"] = c => c.bursts[0] = null,
    };

    private static bool IsValidAfter(string edit)
    {
        // A fresh chart per case keeps one edit from leaking into another. This matters because
        // IsValid can itself modify notes, as the legacy test shows.
        RhythmSongChart chart = Valid();
        Edits[edit](chart);
        return chart.IsValid();
    }

    [Fact]
    public void ValidChart_Passes()
    {
        // Every false result below means something only if the unedited baseline passes.
        Assert.True(Valid().IsValid());
    }

    [Theory]
    [InlineData("schema 1", false)]
    [InlineData("approach rate off by 0.00005", true)]
    [InlineData("approach rate 7.001", false)]
    [InlineData("overall difficulty 4", false)]
    [InlineData("circle size 4.001", false)]
    [InlineData("tick rate 2", false)]
    [InlineData("bpm 0", false)]
    [InlineData("bpm infinite", false)]
    [InlineData("duration NaN", false)]
    [InlineData("notes null", false)]
    [InlineData("notes empty", false)]
    [InlineData("sections null", false)]
    public void Header_NeedsTheDifficultyConstantsAndAllRequiredFields(string edit, bool valid)
    {
        // A 7.00005 approach rate passes but 7.001 fails, so the comparison tolerates a small
        // difference from the constant somewhere between those two offsets. The other header
        // fields must match or be finite and present.
        Assert.Equal(valid, IsValidAfter(edit));
    }

    [Theory]
    [InlineData("same time as previous", false)]
    [InlineData("starts inside slider", false)]
    [InlineData("negative time", false)]
    [InlineData("time NaN", false)]
    [InlineData("at song end", false)]
    [InlineData("null note", false)]
    [InlineData("kind 3", false)]
    [InlineData("x 1.01", false)]
    [InlineData("y -0.01", false)]
    [InlineData("x 0 y 1", true)]
    public void Notes_RiseStrictlyInsideTheSongAndNeverStartInsideASlider(string edit, bool valid)
    {
        // Setting notes[3] to 3.5, equal to notes[2], fails, so times must strictly increase. "x 0
        // y 1" passes, so coordinate bounds include 0 and 1. A note at the song's end (20) fails.
        Assert.Equal(valid, IsValidAfter(edit));
    }

    [Theory]
    [InlineData("slider duration 0", false)]
    [InlineData("slider duration NaN", false)]
    [InlineData("slider ends at song end", false)]
    [InlineData("slider ends before song end", true)]
    [InlineData("repeats unset", false)]
    [InlineData("repeats 3", false)]
    [InlineData("repeats 2", true)]
    [InlineData("control x 1.5", false)]
    [InlineData("end y -0.1", false)]
    [InlineData("path of one point", false)]
    [InlineData("path point outside", false)]
    [InlineData("path null point", false)]
    [InlineData("no path", true)]
    public void Sliders_NeedALengthRepeatsAndGeometryInsideTheUnitSquare(string edit, bool valid)
    {
        // Two repeats pass and three fail. A path of one point, a null path point or any
        // coordinate outside 0..1 fails, but no path at all passes.
        Assert.Equal(valid, IsValidAfter(edit));
    }

    [Theory]
    [InlineData("first starts at 0.02", true)]
    [InlineData("first starts at 0.05", false)]
    [InlineData("gap of 0.02", true)]
    [InlineData("gap of 0.05", false)]
    [InlineData("overlap of 0.1", false)]
    [InlineData("zero-length section", false)]
    [InlineData("section end NaN", false)]
    [InlineData("null section", false)]
    [InlineData("last ends 0.02 early", true)]
    [InlineData("last ends 0.1 early", false)]
    [InlineData("last ends 0.05 late", false)]
    public void Sections_TileTheSongWithin30Milliseconds(string edit, bool valid)
    {
        // Worked bounds: a first start at 0.02, a gap of 0.02 and a last end 0.02 early all pass.
        // The same errors at 0.05, and an early end of 0.1, fail. An overlap or a zero-length
        // section fails whatever its size.
        Assert.Equal(valid, IsValidAfter(edit));
    }

    [Theory]
    [InlineData("note inside rest", false)]
    [InlineData("note at rest start", false)]
    [InlineData("note at rest end", true)]
    [InlineData("slider ends at rest start", false)]
    [InlineData("slider ends before rest", true)]
    public void RestSections_HoldNoPartOfANote(string edit, bool valid)
    {
        // The rest behaves as half-open 10 to 12. A circle at 10 fails but one at 12 passes. A
        // slider from 9 lasting 1 ends at 10 and fails, while one lasting 0.9 ends at 9.9 and
        // passes. Unlike a note starting at a slider's end, a slider may not end on a rest's
        // start.
        Assert.Equal(valid, IsValidAfter(edit));
    }

    [Theory]
    [InlineData("no bursts", true)]
    [InlineData("burst from 0", true)]
    [InlineData("burst before 0", false)]
    [InlineData("burst starts on a note", false)]
    [InlineData("burst starts after a note", true)]
    [InlineData("burst ends on a note", false)]
    [InlineData("burst ends before a note", true)]
    [InlineData("burst touches rest start", true)]
    [InlineData("burst inside rest", false)]
    [InlineData("bursts overlap", false)]
    [InlineData("bursts touch", true)]
    [InlineData("empty burst", false)]
    [InlineData("burst past song end", false)]
    [InlineData("burst to song end", true)]
    [InlineData("burst start NaN", false)]
    [InlineData("null burst", false)]
    public void Bursts_AreOrderedAndOverlapNoNoteOrRest(string edit, bool valid)
    {
        // A burst may not start or end on a note time: starting at 3.5 or ending at 13 fails,
        // while 3.6 or 12.9 passes. It may touch the rest's start, the song's end or another
        // burst's end, but not overlap, enter a rest or be empty.
        Assert.Equal(valid, IsValidAfter(edit));
    }

    [Fact]
    public void LegacyNote_IsRewrittenAsAHitCircleAtTheEnemy()
    {
        // The fresh baseline is used so the rewrite is the only change under test.
        RhythmSongChart chart = Valid();
        RhythmChartNote note = chart.notes[0];
        note.kind = RhythmNoteKind.Legacy;
        // Outside the unit square: it passes only because the rewrite comes before the check.
        note.x = 5f;
        // Both coordinates lie outside the unit square, so without the rewrite the note would fail
        // the range check.
        note.y = -3f;

        // IsValid changes the same note object that the assertions below read back.
        Assert.True(chart.IsValid());
        Assert.Equal(RhythmNoteKind.HitCircle, note.kind);
        Assert.Equal(0.5f, note.x);
        // The rewritten position matches the one TestCharts.Circle uses.
        Assert.Equal(0.47f, note.y);
    }
}
