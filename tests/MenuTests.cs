/*
 * Drives the main menu through the host's text commands: `Game.Boot` loads the scene, `Game.Do`
 * sends clicks, moves, presses, waits and focus changes, and `Game.Show`, `Game.At` and
 * `Game.Text` read back the scene dump, element centres and label texts. The tests check the
 * menu's controls, track selection with its hover labels, the volume popout and how focus loss is
 * handled.
 */
using UnityEngine;
using Xunit;

// The engine stand-in is static: no two tests may run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The main menu, through the host's own scene and commands.
public class MenuTests
{
    /// <summary>
    /// Every test starts from a freshly booted menu.
    /// </summary>
    public MenuTests() => Game.Boot();

    [Fact]
    public void Menu_ShowsTracksSummaryPlayVolumeToggle_AndTheConcertGraphic()
    {
        string show = Game.Show();
        Assert.StartsWith("scene MainMenu\n", show);
        // The "interactable" suffix shows that the button accepts input.
        Assert.Matches(@"(?m)^button \S.*/Track - Break the line \(\d+, \d+\) interactable$", show);
        Assert.Matches(@"(?m)^button \S.*/Track - Scorcher \(\d+, \d+\) interactable$", show);
        Assert.Matches(@"(?m)^button \S.*/Audio volume control/Volume toggle \(\d+, \d+\) interactable$", show);
        Assert.Equal("BREAK THE LINE", Game.Text("Track - Break the line/Label"));
        Assert.Equal("SCORCHER", Game.Text("Track - Scorcher/Label"));
        // The summary shows the track at index 0, which is selected at boot.
        Assert.Equal("174 BPM  ·  2:12", Game.Text("Selected track summary"));
        Assert.Equal("NØM", Game.Text("Begin the ritual/Label"));
        // The backdrop quad and the perimeter spectrum's 2 × 48 + 2 × 28 bars: 4 + 152 × 4 vertices.
        Assert.Matches(@"(?m)^graphic \S.*/Resonance concert \(\d+, \d+\) vertices 612$", show);
        Assert.Empty(Engine.Errors);
    }

    [Fact]
    public void TrackButtons_SelectTheTrack_AndHoverRelabelsTracksAndPlay()
    {
        // After the click the pointer stays over the track, so its label shows the difficulty.
        Game.Do("click " + Game.At("Track - Scorcher"));
        Assert.Equal(1, The.prototype.SelectedTrackIndex);
        Assert.Equal("107 BPM  ·  2:24", Game.Text("Selected track summary"));
        Assert.Equal("EASIER", Game.Text("Track - Scorcher/Label"));

        Game.Do("click " + Game.At("Track - Break the line"));
        Assert.Equal(0, The.prototype.SelectedTrackIndex);
        Assert.Equal("174 BPM  ·  2:12", Game.Text("Selected track summary"));
        Assert.Equal("HARDER", Game.Text("Track - Break the line/Label"));

        // Hovering the play button relabels it and gives the track its name back.
        Game.Do("move " + Game.At("Begin the ritual"));
        Assert.Equal("PLAY", Game.Text("Begin the ritual/Label"));
        Assert.Equal("BREAK THE LINE", Game.Text("Track - Break the line/Label"));
        // Moving away from every control restores the play label.
        Game.Do("move 100 1000");
        Assert.Equal("NØM", Game.Text("Begin the ritual/Label"));
    }

    [Fact]
    public void VolumeToggle_OpensThePopout_TheSliderSetsTheVolume_AndThePopoutClosesAfter2sAway()
    {
        Assert.DoesNotContain("Master volume slider", Game.Show());
        Game.Do("click " + Game.At("Volume toggle"));
        Game.Do("wait 0.2");
        string[] centre = Game.At("Master volume slider").Split(' ');
        int x = int.Parse(centre[0]);
        // The press lands 100 px left of the centre, so the value is not 50% yet; dragging back to
        // the centre sets it.
        Game.Do($"move {x - 100} {centre[1]}");
        Game.Do("press");
        Assert.NotEqual("50%", Game.Text("Audio volume value"));
        Game.Do($"move {x} {centre[1]}");
        Game.Do("release");
        Assert.Equal("50%", Game.Text("Audio volume value"));
        Assert.Contains("audio menuLoop volume 0.36\n", Game.Show()); // music 0.72 × master 0.5

        // At 1.8 s away the popout is still open, and at 2.3 s it is closed.
        Game.Do("move 100 1000");
        Game.Do("wait 1.8");
        Assert.Contains("Master volume slider", Game.Show());
        Game.Do("wait 0.5");
        Assert.DoesNotContain("Master volume slider", Game.Show());
    }

    [Fact]
    public void FocusLossAndRegain_ReachOnApplicationFocus_WithoutError()
    {
        Game.Do("focus off");
        Cursor.visible = false; // as the system may leave it while the window is away
        Cursor.lockState = CursorLockMode.Locked;
        // Regaining focus makes the cursor visible and unlocked again.
        Game.Do("focus on");
        Assert.True(Cursor.visible);
        Assert.Equal(CursorLockMode.None, Cursor.lockState);
        Assert.StartsWith("scene MainMenu\n", Game.Show());
        Assert.Empty(Engine.Errors);
    }
}
