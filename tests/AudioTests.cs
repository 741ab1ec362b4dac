/*
 * Checks the game's audio by booting the host's scenes, sending commands in 1/60 s frames and
 * parsing the show text. Where show does not print enough, it reads the live AudioSource and
 * Slider components. The expected volumes are products of the volume settings, and the expected
 * times follow from fixed waits. Seconds turns a source's sample position into seconds, so the
 * tests can check where music resumes.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TheHitOrDie;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The audio, through the host's scenes. `show` lists each playing source by its clip, named after the
// RhythmAudioManager field (1 s long; the menu loop 60 s), with its volume and any defeat filters.
public class AudioTests
{
    /// <summary>
    /// The leading newline and the trailing " volume " tie the match to a whole clip name at the
    /// start of a line. A clip whose name merely contains another therefore does not count.
    /// </summary>
    private static bool Plays(string clip) => Game.Show().Contains("\naudio " + clip + " volume ");

    private static float Volume(string clip)
        => float.Parse(Regex.Match(Game.Show(), "audio " + clip + " volume ([\\d.]+)").Groups[1].Value, CultureInfo.InvariantCulture);

    /// <summary>
    /// Sample position over sample rate: 22050 samples of a 44100 Hz clip read as 0.5 s.
    /// </summary>
    private static float Seconds(AudioSource source) => source.timeSamples / (float)source.clip.frequency;

    [Fact]
    public void MenuLoop_FadesOutForTheHoveredTracksPreview_AndComesBackWhereItWas()
    {
        Game.Boot();
        Game.Do("wait 2");
        Assert.Contains("audio menuLoop volume 0.72\n", Game.Show()); // master 1 × music 0.72
        AudioSource menu = Game.Component<AudioSource>("Menu music");
        float left = Seconds(menu);
        Game.Do("move " + Game.At("Track - Scorcher"));
        Game.Do("wait 0.2");
        // At 0.2 s into the fade, the loop is between silent and full, and the preview has not
        // started yet.
        Assert.InRange(Volume("menuLoop"), 0.01f, 0.7f);
        Assert.False(Plays("Scorcher"));
        Assert.True(Game.WaitFor(s => s.Contains("audio Scorcher volume 0.72\n") && !s.Contains("audio menuLoop"), 1f));
        // Moving the pointer to the corner leaves the track. Within 1 s the preview must stop and
        // the loop must be back at full volume.
        Game.Do("move 100 1000");
        Assert.True(Game.WaitFor(s => s.Contains("audio menuLoop volume 0.72\n") && !s.Contains("audio Scorcher"), 1f));
        // It went on from where the preview took over (0.35 s of fade later), not from its start.
        Assert.InRange(Seconds(menu), left + 0.5f, left + 1f);
    }

    [Fact]
    public void MasterVolume_ScalesWhatPlays_AndASecondStartReadsItBack()
    {
        Game.Boot();
        Game.Do("click " + Game.At("Volume toggle"));
        Game.Do("wait 1.1"); // the toggle's own sounds end
        Game.Do("click " + Game.At("Master volume slider")); // on its centre: 50%
        Assert.Contains("audio uiClick volume 0.35\n", Game.Show()); // master 0.5 × UI 0.7

        // Game.Boot would delete the settings file. Reloading PlayerPrefs and calling Host.Boot
        // directly keeps the 50% saved by the slider click.
        PlayerPrefs.Reload(); // a second start reads the settings file again
        Host.Boot(false);
        Game.Do("click " + Game.At("Volume toggle"));
        Game.Do("wait 0.2");
        Assert.Equal("50%", Game.Text("Audio volume value"));
        Assert.Contains("audio menuLoop volume 0.36\n", Game.Show()); // master 0.5 × music 0.72
        Game.Do("click " + Game.At("Begin the ritual"));
        Game.AwaitCountIn();
        string show = Game.Show();
        Assert.Contains("audio Break The Line volume 0.259\n", show); // 0.5 × 0.72, ducked to 72% in a run
        Assert.Contains("audio countIn volume 0.9\n", show); // 0.5 × effects gain 1.8
    }

    [Fact]
    public void UiSounds_HoverAndClickOnButtonsAndSlider_BackOnReturnToMenu_PauseAndResume()
    {
        Game.Boot();
        Game.Do("move " + Game.At("Track - Scorcher"));
        Assert.True(Plays("uiHover"));
        Game.Do("click " + Game.At("Track - Scorcher"));
        Assert.True(Plays("songSelect"));
        Game.Do("click " + Game.At("Volume toggle"));
        Assert.True(Plays("uiClick"));
        Game.Do("wait 1.1");
        Game.Do("move " + Game.At("Master volume slider"));
        Assert.True(Plays("uiHover"));
        Game.Do("click " + Game.At("Master volume slider"));
        Assert.True(Plays("uiClick"));
        // Set on the live component because show does not print the direction. This checks that a
        // right-to-left slider inverts the clicked position.
        Game.Component<Slider>("Master volume slider").direction = Slider.Direction.RightToLeft;
        Game.Do("click 1560 880"); // 100 of its 280 px of travel left of its centre
        // The click sits 100/280 ≈ 0.357 of the travel left of 0.5, so t ≈ 0.143. Right to left
        // then gives 1 − 0.143 ≈ 0.857, shown as 86%.
        Assert.Equal("86%", Game.Text("Audio volume value"));

        Game.Do("click " + Game.At("Begin the ritual"));
        Game.AwaitCountIn();
        Game.Do("key Escape");
        Assert.True(Plays("pause"));
        Game.Do("click " + Game.At("Resume"));
        Game.Do("wait 3.1"); // the 3-2-1 countdown
        Assert.True(Plays("resume"));
        Game.Do("key Escape");
        // Clips last 1 s, so after 1.1 s the pause sound has ended before the return is clicked.
        Game.Do("wait 1.1");
        Game.Do("click " + Game.At("Pause - timing calibration/Return to menu"));
        Assert.True(Plays("uiBack"));
        Assert.True(Game.WaitFor("MainMenu", 8f));
        Game.Do("wait 0.0167");
        Assert.True(Plays("uiBack")); // queued for the menu's start
    }

    [Fact]
    public void RunSounds_CuesJudgementsSliderPartsAndTracking_AndEffectsPauseWithTheGame()
    {
        RhythmChartNote[] n = Game.Chart().notes;
        Game.StartBattle();
        Assert.True(Plays("countIn"));
        // WaitUntil(0) stops one frame short of song time 0, so songStart is not yet listed. The
        // next frame is the first at or after zero, and it starts songStart.
        Game.WaitUntil(0f);
        Assert.False(Plays("songStart"));
        Game.Do("wait 0.0167");
        Assert.True(Plays("songStart"));

        Game.WaitUntil(n[0].time);
        Game.Do("click " + Game.Cue(n[0]));
        Assert.True(Plays("perfect"));
        Game.WaitUntil(n[1].time + 0.13f);
        Game.Do("click " + Game.Cue(n[1]));
        Assert.True(Plays("alright"));
        Game.WaitUntil(n[2].time - 0.19f);
        Game.Do("click " + Game.Cue(n[2]));
        Assert.True(Plays("ew"));
        Game.WaitUntil(n[3].time); // not clicked: a miss that breaks a combo of 3
        Assert.True(Game.WaitFor(s => s.Contains("audio comboBreak volume"), 0.5f));
        // A miss that breaks a combo plays comboBreak in place of miss.
        Assert.False(Plays("miss"));
        Game.WaitUntil(n[4].time); // not clicked, no combo to break
        Assert.True(Game.WaitFor(s => s.Contains("audio miss volume"), 0.5f));

        Game.AutoPlay(n.Skip(5).Take(2)); // a circle, then a slider's head, tick and tail, within 1 s
        Assert.True(Plays("sliderHead") && Plays("sliderTickOrRepeat") && Plays("sliderTail"));
        Game.AutoPlay(n.Skip(7).Take(8));
        // Progress 0 along the slider's path is its head, where the press must land.
        RhythmPatternMath.SliderPoint(n[15].path, 0f, n[15].repeats, out float x, out float y);
        Game.WaitUntil(n[15].time - 1f / 60f);
        Game.Do("move " + Game.Screen(x, y));
        Game.Do("press");
        Assert.True(Plays("sliderTrackingLoop"));
        Game.Do("move 960 100"); // off the path, still held
        Assert.True(Game.WaitFor(s => s.Contains("audio sliderBreak volume"), 1f));
        Assert.False(Plays("sliderTrackingLoop"));
        Game.Do("release");

        Game.Do("key Escape");
        Assert.False(Plays("sliderBreak"));
        Game.Do("wait 1");
        Game.Do("click " + Game.At("Resume"));
        Game.Do("wait 3.1");
        Assert.True(Plays("sliderBreak")); // held through the pause, going on after it
    }

    [Fact]
    public void Defeat_SweepsTheMusicThroughLowPassAndDistortion_PlaysTheImpact_ThenTheFailureCue()
    {
        Game.StartBattle();
        // Captures the music's low-pass cutoff in Hz and its distortion level, which are listed
        // after its volume once the defeat begins.
        const string Filtered = "audio Break The Line volume [\\d.]+ low-pass (\\d+) Hz distortion ([\\d.]+)";
        Assert.True(Game.WaitFor(s => Regex.IsMatch(s, Filtered), 30f));
        Match start = Regex.Match(Game.Show(), Filtered);
        Assert.False(Plays("defeatImpact"));
        Game.Do("wait 1.6");
        Match later = Regex.Match(Game.Show(), Filtered);
        Assert.True(Plays("defeatImpact")); // 1.18 s in
        // Over the 1.6 s, the cutoff must fall by more than 5000 Hz and the distortion must rise
        // by more than 0.2, so both filters sweep during the wait.
        Assert.True(int.Parse(later.Groups[1].Value) < int.Parse(start.Groups[1].Value) - 5000);
        Assert.True(float.Parse(later.Groups[2].Value, CultureInfo.InvariantCulture) > float.Parse(start.Groups[2].Value, CultureInfo.InvariantCulture) + 0.2f);
        Assert.True(Game.WaitFor("RUN COMPLETE", 5f));
        Assert.True(Plays("failureResult"));
        Assert.False(Plays("Break The Line"));
    }

    [Fact]
    public void Music_StartsWhenSongTimeReachesZero_AndPausesKeepItInStep()
    {
        Game.StartBattle();
        AudioSource music = Game.Component<AudioSource>("Game");
        // GetSongTime is non-public, so it is called through reflection on the live prototype.
        MethodInfo songTime = typeof(RhythmMagePrototype).GetMethod("GetSongTime", BindingFlags.Instance | BindingFlags.NonPublic);
        float SongTime() => (float)songTime.Invoke(The.prototype, null);
        // The music's position must equal the song time within 1 ms. Negative song time counts as
        // position 0, before the music starts.
        void InStep() => Assert.InRange(Seconds(music) - Math.Max(0f, SongTime()), -0.001f, 0.001f);

        Game.Do("wait 0.5");
        InStep(); // scheduled, silent through the count-in
        Game.Do("key Escape"); // and paused there, scheduled again on resume
        Game.Do("wait 1");
        Game.Do("click " + Game.At("Resume"));
        Game.Do("wait 3.1");
        // Checks every frame until song time reaches 0.5, covering the frames both before zero and
        // after it.
        for (; SongTime() < 0.5f; Game.Do("wait 0.0167")) InStep(); // silent before zero, then along with it

        Game.Do("key Escape");
        Game.Do("wait 1");
        InStep();
        Game.Do("click " + Game.At("Resume"));
        Game.Do("wait 3.1");
        InStep();
        Game.Do("wait 1");
        InStep();
    }
}
