using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TheHitOrDie;
using UnityEngine;
using Xunit;

/// <summary>Drives the game only through the host's commands. It counts the frames each command
/// runs, so once the count-in shows, every frame's song time is known (1/60 s a frame).</summary>
public static class Game
{
    private static int frame, countIn;
    private static bool legacy;

    public static void Boot(bool legacy = false)
    {
        Game.legacy = legacy;
        PlayerPrefs.FilePath = Path.Combine(Path.GetTempPath(), "rhythm-tests-playerprefs.json");
        File.Delete(PlayerPrefs.FilePath);
        PlayerPrefs.Reload();
        Engine.Errors.Clear();
        Host.Boot(legacy);
        Do("move 100 1000");
    }

    public static string Do(string command)
    {
        string[] words = command.Split(' ');
        frame += words[0] == "show" ? 0 : words[0] == "click" ? 2
            : words[0] == "wait" ? (int)Math.Round(float.Parse(words[1], CultureInfo.InvariantCulture) * 60f) : 1;
        return Host.Execute(command);
    }

    public static void Wait(int frames) { if (frames > 0) Do("wait " + (frames / 60f).ToString(CultureInfo.InvariantCulture)); }
    public static string Show() => Host.Execute("show");

    /// <summary>The text of the shown node whose path ends with the name (line breaks as \n), or null.</summary>
    public static string Text(string name)
    {
        Match m = Regex.Match(Show(), "^text \\S.*/" + Regex.Escape(name) + " \"(.*)\"$", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    /// <summary>"x y": the screen centre of the shown control or graphic whose path ends with the name.</summary>
    public static string At(string name)
    {
        Match m = Regex.Match(Show(), "^(?:button|slider|graphic) \\S.*/" + Regex.Escape(name) + " \\((-?\\d+), (-?\\d+)\\)", RegexOptions.Multiline);
        Assert.True(m.Success, name + " is not shown");
        return m.Groups[1].Value + " " + m.Groups[2].Value;
    }

    /// <summary>The component on the live object of that name: for the state that `show` does not print.</summary>
    public static T Component<T>(string name) => Engine.Objects.First(o => o.name == name).GetComponent<T>();

    public static bool WaitFor(Func<string, bool> holds, float seconds)
    {
        for (int i = 0; !holds(Show()); i++, Do("wait 0.0167"))
            if (i >= seconds * 60f) return false;
        return true;
    }

    /// <summary>Runs frames until `show` holds the text (quoted) or is in the scene of that name.</summary>
    public static bool WaitFor(string text, float seconds)
        => WaitFor(s => s.Contains("\"" + text + "\"") || s.StartsWith("scene " + text + "\n"), seconds);

    public static void StartBattle(int track = 0, bool legacy = false)
    {
        Boot(legacy);
        if (track == 1) Do("click " + At("Track - Scorcher"));
        Do("click " + At("Begin the ritual"));
        AwaitCountIn();
    }

    /// <summary>Waits for the count-in's first caption, whose frame reads song time -3.6 + 1/60; in the older scenes
    /// (no captions, a 1.2 s count-in) for the clock's first track length, whose frame reads -1.2 + 1/60.</summary>
    public static void AwaitCountIn()
    {
        Assert.True(legacy ? WaitFor(s => Regex.IsMatch(s, "Track clock \"SONG 0:00 / [1-9]"), 6f) : WaitFor("THE COOKIE IS HUNGRY", 6f));
        countIn = frame;
    }

    public static float SongTime => (legacy ? -1.2f : -3.6f) + (frame - countIn + 1) / 60f;

    /// <summary>Runs frames so that the next frame is the first at or after song time t.</summary>
    public static void WaitUntil(float t) => Wait((int)Math.Ceiling((t - SongTime) * 60f - 0.001f) - 1);

    private static string ChartFile => Path.Combine(AppContext.BaseDirectory, "Resources", "BreakTheLineChart.json");

    /// <summary>Break The Line's chart beside the binaries as the session plays it (its constructor places and times the notes).</summary>
    public static RhythmSongChart Chart()
    {
        var chart = JsonSerializer.Deserialize<RhythmSongChart>(File.ReadAllText(ChartFile), new JsonSerializerOptions { IncludeFields = true });
        Assert.True(chart.IsValid());
        new RhythmCombatSession(chart);
        return chart;
    }

    /// <summary>Runs with Break The Line's chart edited (or removed, for null), restoring it after.</summary>
    public static void WithChart(Action<JsonNode> edit, Action run)
    {
        string original = File.ReadAllText(ChartFile);
        try
        {
            if (edit == null) File.Delete(ChartFile);
            else { JsonNode chart = JsonNode.Parse(original); edit(chart); File.WriteAllText(ChartFile, chart.ToJsonString()); }
            run();
        }
        finally { File.WriteAllText(ChartFile, original); }
    }

    public static string Screen(float x, float y) => FormattableString.Invariant($"{x * 1920f} {(1f - y) * 1080f}");
    public static string Cue(RhythmChartNote note) => Screen(note.x, note.y);

    /// <summary>Presses each cue on its time and follows each slider from head to tail.</summary>
    public static void AutoPlay(IEnumerable<RhythmChartNote> notes)
    {
        foreach (RhythmChartNote note in notes)
        {
            bool slider = note.kind == RhythmNoteKind.Slider;
            float x = note.x, y = note.y;
            if (slider) RhythmPatternMath.SliderPoint(note.path, 0f, note.repeats, out x, out y);
            WaitUntil(note.time - 1f / 60f);
            Do("move " + Screen(x, y));
            Do("press");
            while (slider && SongTime < note.time + note.duration)
            {
                RhythmPatternMath.SliderPoint(note.path, (SongTime + 1f / 60f - note.time) / note.duration, note.repeats, out x, out y);
                Do("move " + Screen(x, y));
            }
            Do("release");
        }
    }
}

// The battle, through the host's own scenes and commands.
public class BattleTests
{
    private static string Judgement => Game.Text("Object judgement - authoritative");
    private static string Combo => Game.Text("Combo - accuracy");
    private static string Score => Game.Text("Score");
    private static int Tempo => int.Parse(Game.Text("Ward").Substring("TEMPO".Length));
    private static string Stats => Game.Text("Run statistics");

    [Fact]
    public void Play_FadesTheMenu_LoadsTheBattle_CountsIn_AndRunsClockAndHud()
    {
        Game.Boot();
        Game.Do("click " + Game.At("Begin the ritual"));
        Assert.True(Game.WaitFor(s => s.Contains("audio menuLoop volume 0\n"), 2f));
        Assert.True(Game.WaitFor(s => Regex.IsMatch(s, "/Scene transition vignette \\(\\d+, \\d+\\) vertices [1-9]"), 2f));
        Assert.True(Game.WaitFor("SampleScene", 3f));
        Game.AwaitCountIn();
        Assert.True(Game.WaitFor("FEED THE VOID", 1.3f));
        Assert.True(Game.WaitFor("STAY ON BEAT", 1.3f));
        Game.WaitUntil(1.5f);
        Game.Do("wait 0.0167");
        string show = Game.Show();
        Assert.Contains("\"SONG 0:01 / 2:12\"", show);
        Assert.Contains("audio Break The Line volume", show);
        Assert.Matches(@"/Song progress \(\d+, \d+\) value 0\.01", show);
        Assert.Equal("TEMPO  100", Game.Text("Ward"));
        Assert.Equal("0×", Combo);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void Clicks_AreJudgedByTimingAndPlace_AndDriveScoreComboAccuracyAndTempo()
    {
        RhythmChartNote[] n = Game.Chart().notes;
        var numbers = new List<string>(); // each section's cues count from 1
        Game.StartBattle();
        Game.WaitUntil(n[0].time);
        numbers.Add(Game.Text("Number"));
        Game.Do("click " + Game.Cue(n[0]));
        Assert.Equal(("PERFECT", "1×", "0000302\\n<size=26>100.00%</size>", 100), (Judgement, Combo, Score, Tempo));

        Game.WaitUntil(n[1].time);
        numbers.Add(Game.Text("Number"));
        int tempo = Tempo;
        Game.Do("click " + Game.Screen(n[1].x + 0.2f, n[1].y)); // on time, off the cue
        Assert.True(Game.WaitFor("MISS", 0.5f));
        Assert.Equal(("0×", "0000302\\n<size=26>50.00%</size>"), (Combo, Score));
        Assert.True(Tempo <= tempo - 11);

        Game.WaitUntil(n[2].time + 0.3f);
        Game.Do("click " + Game.Cue(n[2])); // too late
        Assert.Equal(("MISS", "0×", "0000302\\n<size=26>33.33%</size>"), (Judgement, Combo, Score));

        Game.WaitUntil(n[3].time);
        numbers.Add(Game.Text("Number"));
        Assert.Equal(new[] { "1", "2", "1" }, numbers);
        tempo = Tempo;
        Game.Do("click " + Game.Cue(n[3]));
        Assert.Equal(("PERFECT", "1×", "0000604\\n<size=26>50.00%</size>"), (Judgement, Combo, Score));
        Assert.True(Tempo > tempo);

        Game.WaitUntil(n[4].time + 0.13f);
        Game.Do("click " + Game.Cue(n[4]));
        Assert.Equal(("ALRIGHT", "2×", "0000808\\n<size=26>53.33%</size>"), (Judgement, Combo, Score));
        Game.Do("wait 0.0167");
        Assert.Equal(FormattableString.Invariant($"{Math.Round(n[4].x * 1920f)} {Math.Round((1f - n[4].y) * 1080f)}"),
            Game.At("07 - Spatial runes and spell trajectories")); // its judgement ring, on the cue

        Game.WaitUntil(n[5].time - 0.19f);
        Game.Do("click " + Game.Cue(n[5]));
        Assert.Equal(("EW", "3×", "0000914\\n<size=26>50.00%</size>"), (Judgement, Combo, Score));
    }

    [Fact]
    public void Sliders_HeldOnThePath_CollectTicksRepeatAndTail_AndLeavingThePathBreaks()
    {
        RhythmChartNote[] n = Game.Chart().notes;
        Game.StartBattle();
        Game.AutoPlay(n.Take(15)); // 14 circles and a slider with a tick: 17 in a row
        Assert.Equal("17×", Combo);
        Game.AutoPlay(n.Skip(15).Take(1)); // head, 2 ticks, a repeat and the tail
        Assert.Equal("22×", Combo);
        Assert.Contains("100.00%", Score);

        Game.AutoPlay(n.Skip(16).Take(4));
        Assert.Equal(RhythmNoteKind.Slider, n[20].kind);
        int tempo = Tempo;
        Game.WaitUntil(n[20].time - 1f / 60f);
        Game.Do("move " + Game.Cue(n[20]));
        Game.Do("press");
        Assert.Equal("27×", Combo);
        Game.Do("move 960 100"); // off the path, still held
        Assert.True(Game.WaitFor("0×", 1f));
        Assert.True(Tempo < tempo);
        Assert.Equal("break", Judgement);
    }

    [Fact]
    public void Pause_ByEscapeButtonOrFocusLoss_ResumesAfter321WhereItStopped_AndReturnsToTheMenu()
    {
        Game.StartBattle(track: 1);
        Game.WaitUntil(1.5f);
        foreach (string pause in new[] { "key Escape", "click " + Game.At("Cathedral - battle/Pause"), "focus off" })
        {
            Game.Do(pause);
            if (pause == "focus off") Game.Do("focus on");
            string show = Game.Show();
            Assert.Contains("\"RESUME\"", show);
            Assert.DoesNotContain("audio Scorcher", show);
            Game.Do("wait 5");
            Game.Do("click " + Game.At("Resume"));
            foreach (string count in new[] { "3", "2", "1" })
                Assert.True(Game.WaitFor(s => s.Contains("/Resume countdown \"" + count + "\""), 1.1f), count);
            Assert.True(Game.WaitFor(s => s.Contains("audio Scorcher volume"), 1.1f));
            Assert.Equal("SONG 0:01 / 2:24", Game.Text("Track clock"));
        }
        Game.Do("key Escape");
        Game.Do("click " + Game.At("Pause - timing calibration/Return to menu"));
        Assert.True(Game.WaitFor("MainMenu", 8f));
        Game.Do("wait 1");
        Assert.Equal("107 BPM  ·  2:24", Game.Text("Selected track summary"));
        Assert.Equal(1, The.prototype.SelectedTrackIndex);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void Defeat_WithNoInput_PlaysTheFailureCaptions_ThenTheResults()
    {
        Game.StartBattle();
        Assert.True(Game.WaitFor("YOU ARE THE SNACK", 40f));
        Assert.True(Game.WaitFor("CONSUMED", 5f));
        Assert.True(Game.WaitFor("RUN COMPLETE", 5f));
        Game.Do("wait 1"); // the results reveal holds black, then opens the hole to the results circle
        Game.Component<GameUI>("Game").GetResultsTransitionFocal(out float radius);
        var vignette = Game.Component<SceneTransitionVignette>("Scene transition vignette");
        Assert.Equal(radius, (float)typeof(SceneTransitionVignette).GetField("irisHoleRadius",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(vignette));
        Assert.Matches(@"^<size=\d+>0000000</size>.*0\.00% accuracy.*Perfect  0.*Alright  0    Ew  0.*Miss  [1-9]", Stats);
    }

    [Fact]
    public void Win_SurvivingToTheChartsEnd_PlaysTheVictoryCaption_ThenTheResults()
    {
        RhythmSongChart chart = Game.Chart();
        Game.StartBattle();
        Game.AutoPlay(chart.notes);
        Assert.True(Game.WaitFor("THE COOKIE HAS BEEN FED", chart.duration - Game.SongTime + 1f));
        // The win schedules the TV shutdown sounds 3.4 s and 5.5 s ahead. Both are listed (as scheduled)
        // at once; the 1 s glitch still sounds 4.2 s on and is over by 4.5 s. The results play the victory cue.
        string won = Game.Show();
        Assert.Contains("audio tvShutdownGlitch ", won);
        Assert.Contains("audio tvShutdownFinalFlash ", won);
        Game.Do("wait 4.2");
        Assert.Contains("audio tvShutdownGlitch ", Game.Show());
        Game.Do("wait 0.3");
        Assert.DoesNotContain("audio tvShutdownGlitch ", Game.Show());
        Assert.True(Game.WaitFor("RUN COMPLETE", 10f));
        Assert.Contains("audio victoryResult ", Game.Show());
        Assert.Matches(@"100\.00% accuracy.*Ew  0.*Miss  0", Stats);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void Results_PlayAgainReloadsTheBattle_ReturnToMenuGoesBack()
    {
        Game.StartBattle();
        Assert.True(Game.WaitFor("RUN COMPLETE", 40f));
        Game.Do("wait 1"); // the results reveal holds the pointer for 0.84 s
        RhythmMagePrototype first = The.prototype;
        Game.Do("click " + Game.At("Play again"));
        Game.AwaitCountIn();
        Assert.True(first == null && The.prototype != null); // a new scene, not a restart in place
        Assert.DoesNotContain("RUN COMPLETE", Game.Show());

        Assert.True(Game.WaitFor("RUN COMPLETE", 40f));
        Game.Do("wait 1");
        Game.Do("click " + Game.At("Run complete/Return to menu"));
        Assert.True(Game.WaitFor("MainMenu", 8f));
        Game.Do("wait 1");
        Assert.Equal("NØM", Game.Text("Begin the ritual/Label"));
    }

    [Fact]
    public void SetupFailure_MissingChartOrMismatchedClip_ShowsTheResultsWithTheReason()
    {
        void PlayShows(string reason)
        {
            Game.Boot();
            Game.Do("click " + Game.At("Begin the ritual"));
            Assert.True(Game.WaitFor("RUN COMPLETE", 8f));
            Assert.Equal(reason, Game.Text("Results reason"));
        }
        Game.WithChart(null, () => PlayShows(
            "The soundtrack or its saved attack chart is missing. Restore both before starting the battle."));
        Game.WithChart(chart => { chart["duration"] = 140; chart["sections"].AsArray().Last()["end"] = 140; },
            () => PlayShows("The assigned recording does not match the Break The Line attack chart."));
    }

    [Fact]
    public void CookieClick_IsJudgedAsAPressAtTheCookiePoint()
    {
        // The first cue moved onto the cookie; the press lands off it, the release on the cookie.
        Game.WithChart(chart => { chart["notes"][0]["x"] = 0.5; chart["notes"][0]["y"] = 0.47; }, () =>
        {
            RhythmChartNote cue = Game.Chart().notes[0];
            Game.StartBattle();
            Game.WaitUntil(cue.time - 3f / 60f);
            Game.Do("move 300 300");
            Game.Do("press");
            Game.Do("move " + Game.Cue(cue));
            Game.Do("release");
            Game.Do("wait 0.0167"); // judged after this frame's render
            Assert.Equal(("PERFECT", "1×"), (Judgement, Combo));
            Assert.Empty(Engine.Errors);
        });
    }
}
